/*
 * Offsets one input surface and returns either the offset surfaces or a closed solid built from
 * them. SolveInstance reads the inputs and chooses one of two paths. SimpleOffset offsets the
 * surface as given. RetrimOffset offsets the first face's untrimmed surface and cuts it back with
 * the original's projected naked edges. Each call yields at most one Brep, so the list holds the D
 * offset and then the -D offset, skipping any that fail. For a solid, CreateSolidFromTwoBreps
 * lofts straight sides between matching edge loops, joins them and caps planar holes if the result
 * is still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using QuateTia;

namespace RenroVo
{
    public class OffsetSurfaceComponent : GH_Component
    {
        public OffsetSurfaceComponent()
            : base("偏移曲面", "OffsetSrf", 
                   "偏移曲面：支持双向偏移、生成实体、重新裁剪偏移。\n\n"
                   + "模式说明：\n"
                   + "• 普通偏移：直接偏移曲面，简单快速\n"
                   + "• 重新裁剪：偏移后用原始边界重新裁剪，保持原始UV范围\n"
                   + "• 生成实体：用原始曲面和偏移曲面 + 侧边放样封成实体",
                   "DRARITRA", "穿云箭")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddSurfaceParameter("曲面", "S", "输入的曲面（单面 Brep 或 Surface）", GH_ParamAccess.item);
            // The sign follows the surface normal; a distance of zero disables the second offset
            // in double-sided mode.
            pManager.AddNumberParameter("偏移距离", "D", "偏移距离（正值沿法线方向，负值反向）", GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("双向偏移", "B", "是否同时生成正向和反向偏移曲面", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("重新裁剪", "R", "偏移后是否用原始边界曲线重新裁剪偏移曲面", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("生成实体", "C", "用原始曲面和偏移曲面封成实体（双向偏移时用两个偏移面）", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("结果", "R", "偏移后的曲面或生成的实体", GH_ParamAccess.list);
            pManager.AddTextParameter("信息", "I", "操作信息", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!GH_PluginLicenseManager.IsLicensed())
            {
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。");
                return;
            }

            Surface surface = null;
            double distance = 1.0;
            bool doubleSided = false;
            bool reTrim = false;
            bool makeSolid = false;

            
            // With no surface supplied, return without setting any output.
            if (!DA.GetData(0, ref surface)) return;
            DA.GetData(1, ref distance);
            DA.GetData(2, ref doubleSided);
            DA.GetData(3, ref reTrim);
            DA.GetData(4, ref makeSolid);

            if (surface == null || !surface.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "输入曲面无效。");
                return;
            }

            // The original as a Brep supplies RetrimOffset's boundaries and one side of the
            // single-sided solid.
            Brep originalBrep = surface.ToBrep();
            var resultSurfaces = new List<Brep>();
            string resultInfo = "";

            try
            {
                var offsetBreps = new List<Brep>();

                
                if (reTrim)
                {
                    offsetBreps = RetrimOffset(originalBrep, distance);
                    // The 1e-10 guard skips a second offset at distance zero, where -D equals D
                    // and would add an identical copy.
                    if (doubleSided && Math.Abs(distance) > 1e-10)
                    {
                        var reverseOffsets = RetrimOffset(originalBrep, -distance);
                        offsetBreps.AddRange(reverseOffsets);
                    }
                }
                else
                {
                    // If the D offset fails but -D succeeds, the list holds only the -D offset, at
                    // index 0.
                    var offset1 = SimpleOffset(surface, distance);
                    if (offset1 != null) offsetBreps.Add(offset1);

                    if (doubleSided && Math.Abs(distance) > 1e-10)
                    {
                        var offset2 = SimpleOffset(surface, -distance);
                        if (offset2 != null) offsetBreps.Add(offset2);
                    }
                }

                if (offsetBreps.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "偏移失败，可能是曲率半径小于偏移距离。");
                    DA.SetDataList(0, resultSurfaces);
                    DA.SetData(1, "偏移失败");
                    return;
                }

                resultInfo = $"偏移成功：生成 {offsetBreps.Count} 个曲面";

                
                if (makeSolid)
                {
                    Brep solid = null;

                    // Double-sided with both offsets: the solid lies between the two offsets,
                    // spanning from -D to +D around the original, which is left out; with D = 1
                    // that is 2 units along the normal. With a single offset, the original and
                    // that offset bound the solid.
                    if (doubleSided && offsetBreps.Count >= 2)
                    {
                        
                        solid = CreateSolidFromTwoBreps(offsetBreps[0], offsetBreps[1]);
                    }
                    else if (offsetBreps.Count >= 1)
                    {
                        
                        solid = CreateSolidFromTwoBreps(originalBrep, offsetBreps[0]);
                    }

                    // A valid result replaces the offset surfaces entirely; an open result is
                    // still returned, and only the message differs.
                    if (solid != null && solid.IsValid)
                    {
                        resultSurfaces.Add(solid);
                        resultInfo += solid.IsSolid ? "，已生成实体" : "，实体未完全封闭";
                    }
                    else
                    {
                        // Fall back to returning the offset surfaces, with a warning.
                        resultSurfaces.AddRange(offsetBreps);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "实体创建失败，返回偏移曲面。");
                        resultInfo += "，实体创建失败";
                    }
                }
                else
                {
                    resultSurfaces.AddRange(offsetBreps);
                }
            }
            catch (Exception ex)
            {
                // Outputs are still set below with whatever was collected before the exception,
                // and resultInfo may be empty.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"偏移操作异常: {ex.Message}");
            }

            DA.SetDataList(0, resultSurfaces);
            DA.SetData(1, resultInfo);
        }

        
        
        
        private Brep SimpleOffset(Surface surface, double distance)
        {
            try
            {
                // Uses the active document's absolute tolerance; an exception becomes a warning
                // and a null result, which SolveInstance treats as a failed offset.
                var offsetSurface = surface.Offset(distance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (offsetSurface != null && offsetSurface.IsValid)
                {
                    return offsetSurface.ToBrep();
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "偏移异常: " + ex.Message);
            }
            return null;
        }

        
        
        
        private List<Brep> RetrimOffset(Brep originalBrep, double distance)
        {
            var result = new List<Brep>();
            
            // An empty Brep gives an empty list, which SolveInstance counts as a failed offset.
            if (originalBrep.Faces.Count == 0) return result;

            // Only the first face is used, and its untrimmed underlying surface is offset, so
            // trims are lost until the split below cuts the offset back.
            var originalFace = originalBrep.Faces[0];
            var originalSurface = originalFace.UnderlyingSurface();
            Surface offsetSurface = null;
            try
            {
                // Exceptions are swallowed; the null check below turns them into an empty result.
                offsetSurface = originalSurface.Offset(distance, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            }
            catch
            {
            }
            
            if (offsetSurface == null || !offsetSurface.IsValid)
                return result;

            
            var offsetBrep = offsetSurface.ToBrep();
            
            // Without naked edges there is nothing to trim with, so the untrimmed offset is
            // returned.
            var originalBoundaries = GetOuterBoundaryCurves(originalBrep);
            if (originalBoundaries == null || originalBoundaries.Length == 0)
            {
                result.Add(offsetBrep);
                return result;
            }

            
            var projectedCurves = new List<Curve>();
            // Directions are tried in this order for each boundary; the first one whose projection
            // hits the offset wins, and only its first resulting curve is kept.
            var projectDirs = new[] { Vector3d.ZAxis, -Vector3d.ZAxis, Vector3d.XAxis, -Vector3d.XAxis, Vector3d.YAxis, -Vector3d.YAxis };

            foreach (var boundary in originalBoundaries)
            {
                Curve projected = null;
                foreach (var dir in projectDirs)
                {
                    var projResult = Curve.ProjectToBrep(boundary, offsetBrep, dir, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                    if (projResult != null && projResult.Length > 0)
                    {
                        projected = projResult[0];
                        break;
                    }
                }
                // A boundary that misses in all six directions is dropped, so the split may use
                // fewer curves than there are loops.
                if (projected != null)
                    projectedCurves.Add(projected);
            }

            
            if (projectedCurves.Count > 0)
            {
                // Split by the projected curves and keep the largest-area piece as the trimmed
                // region; if the split yields nothing, the untrimmed offset is returned.
                var trimmedBreps = offsetBrep.Split(projectedCurves, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (trimmedBreps != null && trimmedBreps.Length > 0)
                {
                    var largest = trimmedBreps.OrderByDescending(b => b.GetArea()).First();
                    result.Add(largest);
                    return result;
                }
            }

            result.Add(offsetBrep);
            return result;
        }

        
        
        
        private Curve[] GetOuterBoundaryCurves(Brep brep)
        {
            var curves = new List<Curve>();

            // Collects every naked edge as a duplicate curve, hole boundaries included.
            foreach (var edge in brep.Edges)
            {
                if (edge.Valence == EdgeAdjacency.Naked && edge.EdgeCurve != null)
                {
                    curves.Add(edge.EdgeCurve.DuplicateCurve());
                }
            }

            // Join into loops when there are several pieces; if joining yields nothing, the loose
            // edge copies are returned.
            if (curves.Count > 1)
            {
                var joined = Curve.JoinCurves(curves, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (joined != null && joined.Length > 0)
                {
                    return joined;
                }
            }
            return curves.ToArray();
        }

        
        
        
        private Brep CreateSolidFromTwoBreps(Brep brep1, Brep brep2)
        {
            try
            {
                // Loops are paired by index across the two results, so the sides match only when
                // both Breps list their loops in the same order. For a plain four-sided face and
                // its offset, each side joins into one loop, giving one straight loft ring that
                // closes the gap.
                var boundary1 = GetNakedEdgeCurves(brep1);
                var boundary2 = GetNakedEdgeCurves(brep2);

                if (boundary1.Length == 0 || boundary2.Length == 0)
                    return null;

                var surfaces = new List<Brep> { brep1, brep2 };

                
                // Extra loops on either side are ignored; a loft that throws or returns nothing is
                // skipped.
                int count = Math.Min(boundary1.Length, boundary2.Length);
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        var loft = Brep.CreateFromLoft(new[] { boundary1[i], boundary2[i] },
                            Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
                        if (loft != null && loft.Length > 0)
                        {
                            surfaces.Add(loft[0]);
                        }
                    }
                    catch { }
                }

                // Fewer than three means no side loft succeeded, so nothing can close the two
                // faces.
                if (surfaces.Count < 3)
                    return null;

                
                var joined = Brep.JoinBreps(surfaces, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (joined == null || joined.Length == 0)
                    return null;

                // Only the first joined piece is kept; if the sides did not join, the other pieces
                // are discarded.
                var result = joined[0];
                
                // Capping is tried only on an open result and used only if it yields a closed
                // solid; otherwise the open join is returned.
                if (!result.IsSolid)
                {
                    var capped = result.CapPlanarHoles(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                    if (capped != null && capped.IsSolid)
                        return capped;
                }

                return result;
            }
            catch
            {
                // Any exception gives null, which SolveInstance reports as a failed solid.
                return null;
            }
        }

        /// <summary>
        /// Collects and joins edges the same way as GetOuterBoundaryCurves: all naked edges, joined
        /// into loops when possible.
        /// </summary>
        private Curve[] GetNakedEdgeCurves(Brep brep)
        {
            var curves = new List<Curve>();

            foreach (var edge in brep.Edges)
            {
                if (edge.Valence == EdgeAdjacency.Naked && edge.EdgeCurve != null)
                {
                    curves.Add(edge.EdgeCurve.DuplicateCurve());
                }
            }

            if (curves.Count > 1)
            {
                var joined = Curve.JoinCurves(curves, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (joined != null && joined.Length > 0)
                {
                    return joined;
                }
            }
            return curves.ToArray();
        }

        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.draritra_qmpy;
        /// <summary>
        /// Identifies this component in saved definitions, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F9A9D7A1-85B4-4E89-8996-6C8C4B82E19A");
    }
}
