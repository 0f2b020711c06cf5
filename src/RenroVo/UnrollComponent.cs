/*
 * Grasshopper component that flattens one Brep with Rhino's Unroller and can carry one curve
 * along. It solves only after its on-canvas compute button is clicked. A click calls
 * TriggerCompute, which bumps a request counter and expires the solution. BeforeSolveInstance arms
 * the pass only when that counter is ahead of the last solved id, SolveInstance runs SolveCore
 * only when armed, and AfterSolveInstance records the id and disarms. Any other recompute, such as
 * an input change, leaves the pass unarmed and only adds a remark. The nested attributes class
 * lays out, highlights and draws the button and routes clicks to the component.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;
using Grasshopper.Kernel.Attributes;

namespace RenroVo
{
    public class UnrollComponent : GH_Component
    {
        /// <summary>
        /// These three fields form the click-to-solve gate shared by the solve hooks and the
        /// button.
        /// </summary>
        private long _computeRequestId;
        private bool _passArmed;
        private long _solvedRequestId = -1L;

        internal void TriggerCompute()
        {
            _computeRequestId++;
            ExpireSolution(true);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Armed when a click arrived since the last solve: with the counter at 3 and the
            // solved id at 2 the pass runs, and afterwards both are 3.
            _passArmed = _solvedRequestId < _computeRequestId;
        }

        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();
            // Disarming after the whole solution, not inside SolveInstance, keeps every
            // SolveInstance call of one armed pass running.
            if (_passArmed)
            {
                _solvedRequestId = _computeRequestId;
                _passArmed = false;
            }
        }

        public UnrollComponent()
          : base("摊平曲面", "Unroll", "摊平曲面或者多重曲面，附着于预展开面上须跟随展开的曲线,使用方法见穿云箭GH\"plugin-docs.example\"", "DRARITRA", "穿云箭")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface", "S", "输入预展开的曲面", GH_ParamAccess.item);
            pManager.AddCurveParameter("Curve", "C", "附着于预展开面上须跟随展开的曲线", GH_ParamAccess.item);
            // With the curve optional, GetData(1) returns false when nothing is connected, which
            // SolveCore uses to decide whether to add following geometry.
            Params.Input[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("UnRolled Surface", "Us", "展开后的曲面", GH_ParamAccess.list);
            pManager.AddCurveParameter("UnRolled Curve", "Uc", "摊平的结果匹配的曲线，若输入单独不能映射出结果，输出为空。", GH_ParamAccess.list);
        }

        public override void CreateAttributes()
        {
            m_attributes = new UnrollAttributes(this);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // In an unarmed pass the outputs are left unset.
            if (!_passArmed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "等待计算：点击组件上的「计 算」按钮开始求解。");
                return;
            }
            SolveCore(DA);
        }

        private void SolveCore(IGH_DataAccess DA)
        {
            if (!QuateTia.GH_PluginLicenseManager.IsLicensed()) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。"); return; }
            Brep surface = null;
            Curve crv = null;
            if (!DA.GetData(0, ref surface))
                return;
            bool hasCurve = DA.GetData(1, ref crv);

            Unroller unroller = new Unroller(surface);
            if (hasCurve)
                unroller.AddFollowingGeometry(crv);
            // 返回展开后的曲面；out 依次为展开后的跟随曲线、点和文本标注
            Brep[] unrolledSrf = unroller.PerformUnroll(out Curve[] unrolledCurves, out Point3d[] points, out TextDot[] labels);

            // When the unroll gives no surfaces, neither output is set.
            if (unrolledSrf != null)
            {
                DA.SetDataList(0, unrolledSrf);
                // 若没有展开出跟随曲线，unrolledCurves 将为 null，此时不输出曲线
                if (unrolledCurves != null)
                    DA.SetDataList(1, unrolledCurves);
            }
        }

        // 带「计算」按钮的组件外观：只有按下按钮时才开始求解
        private class UnrollAttributes : GH_ComponentAttributes
        {
            private readonly UnrollComponent _owner;
            private RectangleF _btnRect;
            private bool _hover;

            public UnrollAttributes(UnrollComponent owner) : base(owner) { _owner = owner; }

            protected override void Layout()
            {
                base.Layout();
                // ComputeButton.Layout returns the enlarged component bounds and the button
                // rectangle; both are stored, and the rectangle is used for hit testing and
                // drawing.
                var lay = ComputeButton.Layout(Bounds);
                Bounds = lay.Item1;
                _btnRect = lay.Item2;
            }

            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // Only a left-button release inside the button starts a compute; other clicks go
                // to the default handling.
                if (e.Button == MouseButtons.Left && _btnRect.Contains(e.CanvasLocation))
                {
                    _owner.TriggerCompute();
                    return GH_ObjectResponse.Handled;
                }
                return base.RespondToMouseUp(sender, e);
            }

            public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                bool h = _btnRect.Contains(e.CanvasLocation);
                // The canvas is redrawn only when the hover state changes, not on every mouse
                // move.
                if (h != _hover) { _hover = h; sender.Invalidate(); }
                return base.RespondToMouseMove(sender, e);
            }

            public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // A double-click on the button is consumed here rather than passed to the base
                // handler.
                if (_btnRect.Contains(e.CanvasLocation))
                    return GH_ObjectResponse.Handled;
                return base.RespondToMouseDoubleClick(sender, e);
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);
                // The button is drawn once, on the Objects channel only, on top of the component
                // body, instead of on every channel.
                if (channel != GH_CanvasChannel.Objects) return;
                ComputeButton.Render(graphics, _btnRect, _hover);
            }
        }

        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.draritra_tp;
        public override Guid ComponentGuid => new Guid("9EE99A2D-388F-4602-AD42-9770FCA4C4E5");
    }
}
