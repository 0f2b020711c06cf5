/*
 * Sweeps a width-by-height rectangle along a single curve to make a rectangular tube, optionally
 * capped into a closed solid. SolveInstance checks the sizes, then orients a copy of the curve so
 * that it starts at the end nearer the input plane's origin. It builds the rectangle in the
 * curve's perpendicular frame at that start and sweeps it along the curve. Only the first brep
 * from the sweep is output.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace RenroVo
{
    public class RectangularTubeComponent : GH_Component
    {
        public RectangularTubeComponent() : base(
            "曲线生成矩形管",
            "RectTube",
            "通过曲线生成矩形管",
            "CYJ",
            "穿云箭"
        )
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("曲线", "C", "生成矩形管的曲线", GH_ParamAccess.item);
            pManager.AddNumberParameter("宽度", "W", "矩形管的宽度", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("高度", "H", "矩形管的高度", GH_ParamAccess.item, 1.0);
            pManager.AddPlaneParameter("平面", "P", "起点或终点的工作平面", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddBooleanParameter("封盖端面", "Cap", "是否封盖矩形管的端面", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("矩形管", "T", "生成的矩形管", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
                    if (!QuateTia.GH_PluginLicenseManager.IsLicensed())
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。");
            return;
        }

            Curve curve = null;
            double width = 1.0;
            double height = 1.0;
            Plane startPlane = Plane.WorldXY;
            bool capped = true;

            // Every input must arrive; if one is missing, the solve ends with no output and no
            // message.
            if (!DA.GetData(0, ref curve)) return;
            if (!DA.GetData(1, ref width)) return;
            if (!DA.GetData(2, ref height)) return;
            if (!DA.GetData(3, ref startPlane)) return;
            if (!DA.GetData(4, ref capped)) return;

            if (curve == null)
                return;

            if (width <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "宽度必须大于零。");
                return;
            }

            if (height <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "高度必须大于零。");
                return;
            }

            // 复制曲线
            Curve tempCurve = curve.DuplicateCurve();

            // 确保曲线的起点或终点接近 startPlane 的原点
            if (startPlane.Origin.DistanceTo(tempCurve.PointAtEnd) < startPlane.Origin.DistanceTo(tempCurve.PointAtStart))
            {
                tempCurve.Reverse();
            }

            // 计算曲线起点处的垂直平面
            if (!tempCurve.PerpendicularFrameAt(tempCurve.Domain.Min, out Plane perpPlane))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "无法计算曲线起点的垂直平面。");
                return;
            }

            // 将扫掠截面的原点放到曲线起点（startPlane 只决定从哪一端开始）
            perpPlane.Origin = tempCurve.PointAtStart;

            // 创建矩形截面
            // The section lies in the perpendicular frame, whose X and Y set the width and height
            // directions, so it stands square to the curve.
            Rectangle3d rect = new Rectangle3d(
                perpPlane,
                new Interval(-width / 2.0, width / 2.0),
                new Interval(-height / 2.0, height / 2.0)
            );
            Curve sweepShape = rect.ToNurbsCurve();

            // 执行扫掠操作
            Brep[] tubes = Brep.CreateFromSweep(tempCurve, sweepShape, true, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

            // A null or empty result means the sweep failed, and nothing is output.
            if (tubes == null || tubes.Length == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "无法生成矩形管。");
                return;
            }

            // 如果需要封盖
            if (capped)
            {
                // Both open ends are planar, so capping the planar holes closes them and joins the
                // caps to the walls, which makes the tube a closed solid.
                Brep closedTube = tubes[0].CapPlanarHoles(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                // If capping returns null, the open tube is output instead.
                if (closedTube != null)
                {
                    tubes[0] = closedTube;
                }
            }

            DA.SetData(0, tubes[0]);
        }

        public override Guid ComponentGuid => new Guid("4A52D5D6-9A2A-4E52-939E-4A8D689C4E97");
        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.cyj_jxg;
    }
}
