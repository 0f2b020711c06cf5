/*
 * Cuts round, slot or custom-profile holes into a Brep panel at a list of points. For each point,
 * the hole is placed on the nearest face of the panel as it stands after the earlier holes. That
 * point's normal and a local plane orient a profile. The profile is extruded into a cutter that
 * spans the hit point along the normal. Closed (solid) panels are cut with a Boolean difference.
 * Open panels first try to split only the hit face and rejoin the faces, then fall back to a
 * Boolean. Outputs are the final panel, success and failure counts, the summed nominal hole area,
 * and a text line per point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;
using QuateTia;

namespace RenroVo
{
    /// <summary>
    /// 板材打孔组件 - 在板材上打圆孔、条形孔或自定义孔
    /// </summary>
    public class PanelPerforationComponent : GH_Component
    {
        public PanelPerforationComponent()
          : base("板材打孔", "Perforate",
              "在板材上打圆孔、条形孔或自定义孔型",
              "CYJ", "穿云箭")
        {
        }

        public override Guid ComponentGuid => new Guid("A2B3C4D5-E6F7-8901-ABCD-EF2345678901");
        protected override Bitmap Icon => SELTETEC.Properties.Resources.cyj_dk;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("板材", "P", "需要打孔的板材（Brep）", GH_ParamAccess.item);
            pManager.AddIntegerParameter("孔型", "T", "孔型：0=圆孔，1=条形孔，2=自定义", GH_ParamAccess.item, 0);
            pManager.AddPointParameter("孔位", "L", "孔的中心位置列表", GH_ParamAccess.list);
            pManager.AddNumberParameter("孔直径/宽度", "W", "孔直径或宽度（mm）", GH_ParamAccess.item, 50.0);
            pManager.AddNumberParameter("孔长度", "H", "条形孔长度（mm）", GH_ParamAccess.item, 100.0);
            pManager.AddNumberParameter("条形孔角度", "A", "仅对条形孔生效，单位°，绕孔位局部法向旋转，0=局部X方向", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("穿透长度", "D", "穿透长度（mm），默认自动计算", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("容差", "TOL", "运算容差（mm），默认0.01", GH_ParamAccess.item, 0.01);
            pManager.AddBooleanParameter("高质量", "HQ", "高质量几何模式（更少碎面，优先保留解析边）", GH_ParamAccess.item, true);
            pManager.AddCurveParameter("自定义孔型", "C", "自定义孔型曲线（闭合）", GH_ParamAccess.item);
            // Only the custom profile may be left unconnected; customProfile then stays null and
            // type 2 holes fail at cutter creation.
            pManager[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("打孔板材", "R", "打孔后的板材", GH_ParamAccess.item);
            pManager.AddIntegerParameter("成功", "OK", "成功打孔数量", GH_ParamAccess.item);
            pManager.AddIntegerParameter("失败", "FAIL", "失败数量", GH_ParamAccess.item);
            pManager.AddNumberParameter("面积", "A", "开孔总面积（mm²）", GH_ParamAccess.item);
            pManager.AddTextParameter("详情", "D", "每个孔的处理结果", GH_ParamAccess.list);
        }

        /// <summary>
        /// Each hole is applied to currentPanel, which replaces itself after every successful cut,
        /// so later points are located on the already-perforated geometry.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!GH_PluginLicenseManager.IsLicensed())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活");
                return;
            }

            Brep panel = null;
            int holeType = 0;
            var points = new List<Point3d>();
            double width = 50.0, length = 100.0, angle = 0.0, depth = 0.0, tol = 0.01;
            bool highQuality = true;
            Curve customProfile = null;

            if (!DA.GetData(0, ref panel)) return;
            DA.GetData(1, ref holeType);
            // Without the panel or the point list the component returns with no outputs. The other
            // inputs fall back to the defaults set above.
            if (!DA.GetDataList(2, points)) return;
            DA.GetData(3, ref width);
            DA.GetData(4, ref length);
            DA.GetData(5, ref angle);
            DA.GetData(6, ref depth);
            DA.GetData(7, ref tol);
            DA.GetData(8, ref highQuality);
            DA.GetData(9, ref customProfile);

            // An invalid or missing panel and an empty point list both pass the panel through
            // unchanged with a warning. A non-positive width stops with an error and sets no
            // output.
            if (panel == null || !panel.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "板材无效或为空");
                DA.SetData(0, panel);
                return;
            }

            if (points.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "没有孔位输入");
                DA.SetData(0, panel);
                return;
            }

            if (width <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "孔宽度必须大于0");
                return;
            }

            // The cutting strategy is chosen once from the input panel and is not re-checked after
            // each hole.
            bool isSolid = panel.IsSolid;
            BoundingBox panelBBox = panel.GetBoundingBox(true);
            // With no depth given, the cutter is twice the bounding-box diagonal long. Half of it,
            // one full diagonal, reaches past any point of the panel on either side of the hit
            // point.
            double actualDepth = depth > 0 ? depth : panelBBox.Diagonal.Length * 2.0;

            // Work is done on a copy so the input Brep is never modified.
            Brep currentPanel = panel.DuplicateBrep();
            int successCount = 0;
            int failureCount = 0;
            double totalHoleArea = 0.0;
            var details = new List<string>();

            // A failing point is counted, described, and skipped; it never stops the remaining
            // points.
            for (int i = 0; i < points.Count; i++)
            {
                Point3d testPt = points[i];

                // 1. 查找孔位
                if (!FindClosestPointAndNormal(currentPanel, testPt, tol,
                    out Point3d closestPt, out Vector3d normal, out int faceIndex, out Plane localPlane))
                {
                    failureCount++;
                    details.Add($"#{i + 1} 失败: 无法找到对应点");
                    continue;
                }

                // 2. 计算孔面积
                double holeArea = CalculateHoleArea(holeType, width, length, customProfile);

                // 3. 创建切割体
                Brep cutter = CreateCutter(holeType, closestPt, localPlane, width, length, angle,
                    actualDepth, customProfile, highQuality);

                // Null covers a non-positive depth, an unknown hole type, an open or missing
                // custom curve, and any extrusion failure.
                if (cutter == null)
                {
                    failureCount++;
                    details.Add($"#{i + 1} 失败: 无法创建切割体");
                    continue;
                }

                // 4. 执行切割（根据板材类型选择策略）
                bool cutSuccess = false;

                if (isSolid)
                {
                    // 实体板材：使用布尔差集
                    cutSuccess = PerformBooleanCut(ref currentPanel, cutter, tol, highQuality);
                }
                else
                {
                    // 薄板：重点优先 Trim，失败再 BooleanDifference
                    cutSuccess = PerformTrimCut(ref currentPanel, faceIndex, closestPt, localPlane,
                        holeType, width, length, angle, tol, customProfile);

                    // The Boolean fallback runs only when the face split and rejoin failed.
                    if (!cutSuccess)
                    {
                        // A copy is kept so a Boolean result that fragments the panel can be
                        // undone.
                        Brep backup = currentPanel.DuplicateBrep();
                        int backupFaces = backup.Faces.Count;

                        cutSuccess = PerformBooleanCut(ref currentPanel, cutter, tol, highQuality);
                        // The result is rejected if it adds more than two faces. For example, with
                        // 6 faces before, 9 after is rolled back and 8 is kept.
                        if (cutSuccess && currentPanel.Faces.Count > backupFaces + 2)
                        {
                            currentPanel = backup;
                            cutSuccess = false;
                        }
                    }
                }

                // 5. 统计结果
                if (cutSuccess)
                {
                    // The hole area is added only for successful cuts. It is the nominal profile
                    // area from CalculateHoleArea, not an area measured on the cut panel.
                    successCount++;
                    totalHoleArea += holeArea;
                    details.Add($"#{i + 1} 成功");
                }
                else
                {
                    failureCount++;
                    details.Add($"#{i + 1} 失败: 切割操作失败");
                }
            }

            // 输出结果
            DA.SetData(0, currentPanel);
            // Every input point ends up counted in exactly one of the success and failure totals,
            // and details has one line per point in input order.
            DA.SetData(1, successCount);
            DA.SetData(2, failureCount);
            DA.SetData(3, totalHoleArea);
            DA.SetDataList(4, details);

            if (failureCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{failureCount} 个孔位打孔失败");
        }

        /// <summary>
        /// 查找最近点和法向量（增强版：确保局部平面有效）
        /// </summary>
        private bool FindClosestPointAndNormal(Brep brep, Point3d testPt, double tol,
            out Point3d closestPt, out Vector3d normal, out int faceIndex, out Plane localPlane)
        {
            // The out values are set to Unset and -1 first, so every early return leaves them
            // defined.
            closestPt = Point3d.Unset;
            normal = Vector3d.Unset;
            faceIndex = -1;
            localPlane = Plane.Unset;

            // The tolerance is passed as the maximum search distance, so a point farther than tol
            // from the panel is not found and counts as a failure.
            if (!brep.ClosestPoint(testPt, out closestPt, out ComponentIndex ci,
                out double u, out double v, tol, out Vector3d n))
            {
                return false;
            }

            normal = n;
            // A zero normal is replaced by world Z so later cross products still have an axis to
            // work with.
            if (!normal.Unitize())
                normal = Vector3d.ZAxis;

            // Only hits on a face interior produce a face index; hits reported on an edge or
            // vertex leave faceIndex at -1, and the method returns false.
            if (ci.ComponentIndexType == ComponentIndexType.BrepFace)
            {
                faceIndex = ci.Index;
                BrepFace face = brep.Faces[faceIndex];

                // The U direction is a central difference in parameter space, stepping 0.001
                // either side of the projected parameters.
                if (face.ClosestPoint(closestPt, out double uu, out double vv))
                {
                    // 计算 U/V 方向
                    Vector3d uDir = face.PointAt(uu + 0.001, vv) - face.PointAt(uu - 0.001, vv);

                    // Where the surface is degenerate in U, the X axis falls back to normal × Z,
                    // and then normal × X if the normal is parallel to Z.
                    if (uDir.SquareLength < RhinoMath.ZeroTolerance)
                        uDir = Vector3d.CrossProduct(normal, Vector3d.ZAxis);

                    if (uDir.SquareLength < RhinoMath.ZeroTolerance)
                        uDir = Vector3d.CrossProduct(normal, Vector3d.XAxis);

                    uDir.Unitize();
                    // V is built from the normal and U, so the plane's Z axis follows the surface
                    // normal even where U and V on the surface are not orthogonal.
                    Vector3d vDir = Vector3d.CrossProduct(normal, uDir);

                    if (!vDir.Unitize())
                    {
                        vDir = Vector3d.CrossProduct(normal, Vector3d.YAxis);
                        vDir.Unitize();
                    }

                    // Plane normalises and orthogonalises the two axes it is given, so the X axis
                    // is U and the normal is U × V.
                    localPlane = new Plane(closestPt, uDir, vDir);
                }
                else
                {
                    localPlane = new Plane(closestPt, normal);
                }
            }

            // The method succeeds only when both a face index and a valid plane were obtained.
            return faceIndex >= 0 && localPlane.IsValid;
        }

        /// <summary>
        /// 计算孔的实际面积
        /// </summary>
        private double CalculateHoleArea(int type, double w, double l, Curve custom)
        {
            // An unknown type yields 0 here and also fails later in CreateHoleProfile, so it never
            // adds to the total.
            switch (type)
            {
                case 0: // 圆孔
                    return Math.PI * (w / 2.0) * (w / 2.0);

                case 1: // 条形孔
                    // A slot is a rectangle of (length − width) × width plus two half circles. For
                    // example, w = 50 and l = 100 gives 2500 + 1963.5 ≈ 4463.5. A slot no longer
                    // than its width counts as a circle.
                    double rectArea = Math.Max(0, l - w) * w;
                    double circleArea = Math.PI * (w / 2.0) * (w / 2.0);
                    return rectArea + circleArea;

                case 2: // 自定义孔型
                    // A custom curve is measured as given, before it is rotated or moved into
                    // place.
                    if (custom == null || !custom.IsClosed) return 0;
                    var amp = AreaMassProperties.Compute(custom);
                    return amp?.Area ?? 0;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// 创建切割体（统一标准化）
        /// </summary>
        private Brep CreateCutter(int holeType, Point3d center, Plane localPlane,
            double width, double length, double rotationAngle,
            double depth, Curve custom, bool highQuality)
        {
            // A non-positive depth yields no cutter.
            if (depth <= 0.0)
                return null;

            // 沿法向量方向拉伸，居中
            Vector3d normalDir = localPlane.Normal;
            if (!normalDir.Unitize())
                normalDir = Vector3d.ZAxis;

            // The profile plane sits half the depth behind the hit point, so an extrusion of the
            // full depth along the normal spans depth/2 on each side of the surface.
            Point3d localCenter = center - normalDir * (depth * 0.5);

            // The plane is copied so the caller's localPlane keeps its origin.
            Plane extrusionPlane = new Plane(localPlane);
            extrusionPlane.Origin = localCenter;

            // The profile is built on the shifted plane, so its centre lies on the normal line
            // through the hit point.
            Curve profile = CreateHoleProfile(holeType, extrusionPlane, width, length, rotationAngle, custom);
            if (profile == null || !profile.IsClosed)
                return null;

            try
            {
                // The extrusion is capped, giving a closed solid that Boolean difference can
                // subtract.
                Extrusion ext = Extrusion.Create(profile, depth, true);
                Brep cutter = ext?.ToBrep();

                if (cutter == null || !cutter.IsValid)
                    return null;

                // SplitKinkyFaces runs only when high quality is off.
                if (!highQuality)
                    cutter.Faces.SplitKinkyFaces();

                // Compact runs on every cutter, whichever quality setting is used.
                cutter.Compact();
                return cutter;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 创建孔型轮廓
        /// </summary>
        private Curve CreateHoleProfile(int holeType, Plane plane,
            double width, double length, double rotationAngle, Curve custom)
        {
            // The plane is copied so rotating it does not change the caller's plane.
            Plane localPlane = new Plane(plane);

            // 统一旋转语义：仅对条形孔生效，ROT 为绕孔位局部法向旋转
            if (holeType == 1 && Math.Abs(rotationAngle) > 1e-3)
            {
                // The angle is read in degrees and turns the slot's long axis, the plane X, about
                // the plane normal. Angles below 0.001° are ignored.
                double rad = rotationAngle * Math.PI / 180.0;
                localPlane.Rotate(rad, localPlane.Normal);
            }

            switch (holeType)
            {
                case 0: // 圆孔
                    Circle circle = new Circle(localPlane, width / 2.0);
                    return circle.ToNurbsCurve();

                case 1: // 条形孔
                    return CreateSlotProfile(localPlane, width, length);

                case 2: // 自定义孔型
                    if (custom == null || !custom.IsClosed)
                        return null;

                    // The caller's curve is duplicated so the input geometry is not moved.
                    Curve copy = custom.DuplicateCurve();
                    BoundingBox bbox = copy.GetBoundingBox(true);
                    Point3d curveCenter = bbox.Center;

                    // A planar profile is first turned so its normal is the hole normal, so one
                    // drawn in another plane lies on the panel and is cut along the hole axis.
                    if (copy.TryGetPlane(out Plane curvePlane, 0.001))
                        copy.Transform(Transform.Rotation(curvePlane.Normal, localPlane.Normal, curveCenter));

                    // After the rotation, the curve's bounding-box centre is moved onto the plane
                    // origin. A non-planar curve is only translated.
                    Transform translate = Transform.Translation(localPlane.Origin - curveCenter);
                    copy.Transform(translate);

                    return copy;

                default:
                    return null;
            }
        }

        /// <summary>
        /// 创建条形孔轮廓
        /// </summary>
        private Curve CreateSlotProfile(Plane plane, double width, double length)
        {
            // Width is the slot's short side and the diameter of its round ends.
            double halfW = width / 2.0;

            if (halfW <= RhinoMath.ZeroTolerance)
                return null;

            // 条形孔长度不大于宽度时退化为圆孔
            if (length <= width + RhinoMath.ZeroTolerance)
            {
                // For example, w = 50 with l ≤ 50 gives a circle of radius 25 in the same plane.
                Circle circle = new Circle(plane, halfW);
                return circle.ToNurbsCurve();
            }

            // The long side runs along the plane X axis and the short side along Y, both centred
            // on the origin. For example, w = 50 and l = 100 gives X −50..50 and Y −25..25.
            Rectangle3d rect = new Rectangle3d(
                plane,
                new Interval(-length / 2.0, length / 2.0),
                new Interval(-width / 2.0, width / 2.0)
            );

            Curve rectCurve = rect.ToNurbsCurve();
            if (rectCurve == null || !rectCurve.IsValid)
                return null;

            // 倒圆角成条形孔
            Curve rounded = Curve.CreateFilletCornersCurve(
                rectCurve,
                halfW,
                0.001,
                RhinoMath.ToRadians(1.0)
            );

            // With a fillet radius of half the width, the two short sides become semicircles. An
            // open result is closed within 0.001 if possible.
            if (rounded != null)
            {
                if (!rounded.IsClosed)
                    rounded.MakeClosed(0.001);

                if (rounded.IsClosed && rounded.IsValid)
                    return rounded;
            }

            // If filleting fails, the sharp rectangle is used, so the cut hole has square ends.
            return rectCurve;
        }

        /// <summary>
        /// 执行布尔差集切割（多容差重试）
        /// </summary>
        private bool PerformBooleanCut(ref Brep panel, Brep cutter, double tol, bool highQuality)
        {
            // The caller's tolerance is tried first, then fixed tolerances from 0.001 to 1.0. The
            // first tolerance that gives a usable result wins.
            double[] tolerances = { tol, 0.001, 0.01, 0.1, 1.0 };

            foreach (double t in tolerances)
            {
                try
                {
                    // Exceptions at any tolerance are swallowed, and the loop moves on to the next
                    // value.
                    Brep[] result = Brep.CreateBooleanDifference(panel, cutter, t);

                    if (result != null && result.Length > 0)
                    {
                        // Only the first piece of the difference is kept; any further pieces are
                        // dropped.
                        Brep cleanBrep = result[0].DuplicateBrep();

                        if (!highQuality)
                        {
                            cleanBrep.Faces.SplitKinkyFaces();
                            cleanBrep.MergeCoplanarFaces(t, t);
                        }

                        cleanBrep.Compact();

                        // panel is replaced only on success; on failure the caller's Brep
                        // reference is left as it was.
                        if (cleanBrep.IsValid && cleanBrep.Faces.Count > 0)
                        {
                            panel = cleanBrep;
                            return true;
                        }
                    }
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// 执行Trim切割（只改指定面）
        /// </summary>
        private bool PerformTrimCut(ref Brep panel, int faceIndex, Point3d center, Plane localPlane,
            int holeType, double width, double length, double rotationAngle, double tol, Curve custom)
        {
            // A face index left over from a panel with a different face count is rejected here.
            if (faceIndex < 0 || faceIndex >= panel.Faces.Count)
                return false;

            BrepFace face = panel.Faces[faceIndex];

            if (!face.ClosestPoint(center, out double u, out double v))
                return false;

            // The normal is read at the face, and the hit point's plane normal is used only when
            // that fails.
            Vector3d normal = face.NormalAt(u, v);
            if (!normal.Unitize())
                normal = localPlane.Normal;

            // 稳定孔型局部坐标轴：尽量跟随曲面局部UV，并与normal正交
            Vector3d xAxis = localPlane.XAxis;
            // The hit point's X axis is kept unless it is degenerate or within about 11° of the
            // normal (|dot| > 0.98). In that case the face frame's X axis is used, or normal × Z
            // if no frame exists.
            if (!xAxis.Unitize() || Math.Abs(xAxis * normal) > 0.98)
            {
                if (!face.FrameAt(u, v, out Plane facePlane))
                    xAxis = Vector3d.CrossProduct(normal, Vector3d.ZAxis);
                else
                    xAxis = facePlane.XAxis;
            }

            if (!xAxis.Unitize())
                xAxis = Vector3d.CrossProduct(normal, Vector3d.XAxis);

            // Y is the normal crossed with X, so the hole plane's normal matches the face normal
            // here.
            Vector3d yAxis = Vector3d.CrossProduct(normal, xAxis);
            if (!yAxis.Unitize())
                yAxis = Vector3d.CrossProduct(normal, Vector3d.YAxis);

            // This plane goes through the same CreateHoleProfile as the cutter, so angle, slot and
            // custom rules are shared by both cut paths.
            Plane localHolePlane = new Plane(center, xAxis, yAxis);

            // 在曲面局部坐标系下生成孔型轮廓（孔型统一入口）
            Curve profileCurve = CreateHoleProfile(holeType, localHolePlane, width, length, rotationAngle, custom);
            if (profileCurve == null)
                return false;

            // 将孔型投影到板材曲面
            Curve[] pulled = ProjectCurveToFace(profileCurve, face, normal, tol);
            // Without a curve on the face, the split cannot proceed and the caller falls back to
            // the Boolean.
            if (pulled == null || pulled.Length == 0)
                return false;

            // Pulled pieces are joined into closed loops where possible; if joining returns null
            // the raw pieces are used.
            Curve[] joinedPulled = Curve.JoinCurves(pulled, tol);
            if (joinedPulled == null)
                joinedPulled = pulled;

            // 用投影后的闭合轮廓裁切面（多容差重试）
            Brep split = null;
            // The split is retried with the listed tolerances and stops at the first one that
            // actually divides the face.
            double[] splitTols = { tol, 0.001, 0.01, 0.1 };

            foreach (double t in splitTols)
            {
                try
                {
                    split = face.Split(joinedPulled, t);
                    if (split != null && split.Faces.Count > 1)
                        break;
                }
                catch { }
            }

            // A split that gives no more than one face means the hole did not cut the face.
            if (split == null || split.Faces.Count <= 1)
                return false;

            // 找到最大子面
            BrepFace bestFace = split.Faces
                .OrderByDescending(f =>
                {
                    try { return AreaMassProperties.Compute(f)?.Area ?? 0.0; }
                    catch { return 0.0; }
                })
                .FirstOrDefault();

            // The largest-area piece is kept as the face with the hole. This holds as long as the
            // hole is smaller than the remaining face.
            if (bestFace == null)
                return false;

            // The kept piece is duplicated as a standalone Brep so it can be joined with copies of
            // the other faces.
            Brep replaceFace = bestFace.DuplicateFace(false);
            if (replaceFace == null)
                return false;

            // 重组板材（只切一次，重拼其他面）
            List<Brep> faces = new List<Brep>();

            // Every other face of the panel is copied unchanged. Faces that fail to copy or are
            // invalid are left out.
            for (int i = 0; i < panel.Faces.Count; i++)
            {
                if (i != faceIndex)
                {
                    try
                    {
                        Brep f = panel.Faces[i].DuplicateFace(false);
                        if (f != null && f.IsValid)
                            faces.Add(f);
                    }
                    catch { }
                }
            }

            // The trimmed face is added last, after all the unchanged faces.
            faces.Add(replaceFace);

            // 拼接表面
            double[] joinTols = { tol, 0.001, 0.01, 0.1, 1.0 };

            // The faces are joined at rising tolerances until a valid result appears.
            foreach (double t in joinTols)
            {
                try
                {
                    Brep[] joined = Brep.JoinBreps(faces, t);

                    if (joined != null && joined.Length > 0)
                    {
                        // If the join leaves several pieces, the one with the most faces becomes
                        // the new panel and the rest are dropped.
                        Brep rebuilt = joined.OrderByDescending(b => b.Faces.Count).First();

                        try
                        {
                            // Cleanup errors are ignored; the validity check below still decides
                            // whether the rebuilt panel is used.
                            rebuilt.Faces.SplitKinkyFaces();
                            rebuilt.MergeCoplanarFaces(t, t);
                            rebuilt.Compact();
                        }
                        catch { }

                        // On every failure path the ref panel is left unchanged, so the caller can
                        // fall back to the Boolean cut.
                        if (rebuilt.IsValid && rebuilt.Faces.Count > 0)
                        {
                            panel = rebuilt;
                            return true;
                        }
                    }
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// 把2D孔线投影到曲面面
        /// </summary>
        private Curve[] ProjectCurveToFace(Curve curve, BrepFace face, Vector3d normal, double tol)
        {
            // 优先 PullToBrepFace
            Curve[] curves = Curve.PullToBrepFace(curve, face, tol);
            // PullToBrepFace is tried first; the projections below run only if it returns nothing.
            if (curves != null && curves.Length > 0)
                return curves;
            
            // 退化兜底：尝试多个方向
            Vector3d[] directions = new Vector3d[]
            {
                normal,
                -normal,
                Vector3d.ZAxis,
                -Vector3d.ZAxis,
                Vector3d.XAxis,
                -Vector3d.XAxis,
                Vector3d.YAxis,
                -Vector3d.YAxis
            };

            // Directions are tried in order: both normal directions, then both directions along
            // each world axis. The first projection that yields curves is returned.
            foreach (var dir in directions)
            {
                // Only a zero-length direction is skipped, since the normal arrives unitised and
                // the axes have length 1.
                if (dir.Length < 0.1)
                    continue;

                try
                {
                    // ProjectToBrep needs Brep arguments, so the face is copied into a single-face
                    // Brep.
                    Brep faceBrep = face.DuplicateFace(false);
                    curves = Curve.ProjectToBrep(curve, new Brep[] { faceBrep }, dir, tol);
                    
                    if (curves != null && curves.Length > 0)
                        return curves;
                }
                catch { }
            }

            // Null here makes PerformTrimCut fail, which sends the caller to the Boolean fallback.
            return null;
        }
    }
}
