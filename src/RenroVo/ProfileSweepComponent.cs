/*
 * Builds solid profile members by carrying one closed cross-section curve along each of several
 * path curves. It reports the combined path length together with the section's area and perimeter.
 * SolveInstance validates the section and then handles each valid path in one of two ways. By
 * default it sweeps the section along the path; with perpendicular mode off, it places two rotated
 * copies of the section at the path ends and lofts straight between them. Open results are capped
 * when requested, and a path that yields nothing adds a warning while the remaining paths
 * continue.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace RenroVo
{
    /// <summary>
    /// 型材扫掠组件 — 将截面轮廓沿路径扫掠生成型材实体
    /// 支持：立柱（垂直扫掠）、横梁（水平长条）、扣盖等
    /// </summary>
    public class ProfileSweepComponent : GH_Component
    {
        public ProfileSweepComponent() : base(
            "型材扫掠",
            "ProfSweep",
            "沿路径扫掠型材截面，生成铝型材实体（立柱/横梁/扣盖等）",
            "CYJ",
            "穿云箭")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("截面轮廓", "P", "封闭的型材截面轮廓曲线（如立柱、横梁截面）", GH_ParamAccess.item);
            pManager.AddCurveParameter("路径曲线", "C", "型材的路径曲线（可多条）", GH_ParamAccess.list);
            pManager.AddBooleanParameter("封盖端面", "Cap", "是否封盖型材两端", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("路径垂直", "PF", "截面是否始终保持与路径垂直（扫掠用）。关闭时用放样模式", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("型材实体", "B", "生成的型材实体", GH_ParamAccess.list);
            pManager.AddNumberParameter("总长度", "L", "所有路径的总长度（mm）", GH_ParamAccess.item);
            pManager.AddNumberParameter("截面面积", "A", "型材截面面积（mm²）", GH_ParamAccess.item);
            pManager.AddNumberParameter("截面周长", "CP", "型材截面周长（mm）", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!QuateTia.GH_PluginLicenseManager.IsLicensed())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。");
                return;
            }

            Curve profileCurve = null;
            List<Curve> pathCurves = new List<Curve>();
            bool capEnds = true;
            bool perpendicular = true;

            if (!DA.GetData(0, ref profileCurve)) return;
            if (!DA.GetDataList(1, pathCurves)) return;
            // The results of these two reads are ignored, so a missing cap or mode value keeps the
            // default set above.
            DA.GetData(2, ref capEnds);
            DA.GetData(3, ref perpendicular);

            if (profileCurve == null || !profileCurve.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "截面轮廓无效。");
                return;
            }

            if (!profileCurve.IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "截面轮廓必须是封闭曲线。");
                return;
            }

            // An empty path list still writes every output, so downstream components receive an
            // empty list and zeros rather than no data.
            if (pathCurves == null || pathCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "路径列表为空，请输入至少一条路径曲线。");
                DA.SetDataList(0, new List<Brep>());
                DA.SetData(1, 0.0);
                DA.SetData(2, 0.0);
                DA.SetData(3, 0.0);
                return;
            }

            // 计算截面面积和周长
            double area = AreaMassProperties.Compute(profileCurve)?.Area ?? 0;
            double profilePerimeter = profileCurve.GetLength();

            // 生成型材
            var breps = new List<Brep>();
            double totalLength = 0;

            foreach (var pathCurve in pathCurves)
            {
                // Null or invalid paths are skipped without a warning and add nothing to the
                // total. For example, valid paths of 1000 and 500 plus one invalid path give a
                // total of 1500.
                if (pathCurve == null || !pathCurve.IsValid) continue;

                totalLength += pathCurve.GetLength();

                Brep[] created;
                if (perpendicular)
                {
                    // 沿路径扫掠 — 截面自动与路径垂直
                    created = Brep.CreateFromSweep(pathCurve, profileCurve, true, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                }
                else
                {
                    // 放样模式 — 截面保持平行
                    var startCurve = profileCurve.DuplicateCurve();
                    var endCurve = profileCurve.DuplicateCurve();

                    // 将起始截面调整到路径起点方向
                    var bbox = profileCurve.GetBoundingBox(true);
                    var center = bbox.Center;

                    // 计算路径起点和终点的切向
                    var startTangent = pathCurve.TangentAtStart;
                    var endTangent = pathCurve.TangentAtEnd;
                    startTangent.Unitize();
                    endTangent.Unitize();

                    // 使用Z轴作为截面参考方向
                    var profileAxis = Vector3d.ZAxis; // 截面默认朝向Z方向
                    var angle1 = Vector3d.VectorAngle(profileAxis, startTangent);
                    var crossProduct1 = Vector3d.CrossProduct(profileAxis, startTangent);

                    // A near-zero cross product means the tangent already lies along Z and there
                    // is no rotation axis, so the copy is left as drawn.
                    if (crossProduct1.Length > RhinoMath.ZeroTolerance)
                    {
                        crossProduct1.Unitize();
                        var rot1 = Transform.Rotation(angle1, crossProduct1, center);
                        startCurve.Transform(rot1);
                    }

                    var angle2 = Vector3d.VectorAngle(profileAxis, endTangent);
                    var crossProduct2 = Vector3d.CrossProduct(profileAxis, endTangent);
                    if (crossProduct2.Length > RhinoMath.ZeroTolerance)
                    {
                        crossProduct2.Unitize();
                        var rot2 = Transform.Rotation(angle2, crossProduct2, center);
                        endCurve.Transform(rot2);
                    }

                    // 移到路径端点位置
                    var move1 = Transform.Translation(pathCurve.PointAtStart - center);
                    var move2 = Transform.Translation(pathCurve.PointAtEnd - center);
                    startCurve.Transform(move1);
                    endCurve.Transform(move2);

                    // A straight loft between only two sections gives a ruled member that joins
                    // the rotated end sections. It does not follow any bend the path has between
                    // its ends.
                    created = Brep.CreateFromLoft(
                        new List<Curve> { startCurve, endCurve },
                        Point3d.Unset, Point3d.Unset,
                        LoftType.Straight, false);
                }

                if (created != null && created.Length > 0)
                {
                    // Only the first brep from the sweep or loft is kept.
                    var brep = created[0];
                    // Capping is tried only on open results. The capped brep replaces the original
                    // only if it comes back valid, so a failed cap still outputs the open shell.
                    if (capEnds && !brep.IsSolid)
                    {
                        var capped = brep.CapPlanarHoles(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                        if (capped != null && capped.IsValid)
                            brep = capped;
                    }
                    breps.Add(brep);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"路径长度 {pathCurve.GetLength():F1}mm 的型材生成失败，可能截面过大或路径曲率过小。");
                }
            }

            DA.SetDataList(0, breps);
            DA.SetData(1, totalLength);
            DA.SetData(2, area);
            DA.SetData(3, profilePerimeter);
        }

        public override Guid ComponentGuid => new Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567890");
        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.cyj_pxsm;
    }
}
