/*
 * Counts curve lengths on Rhino layers that the user ticks in the component's context menu, and
 * solves only when the button drawn on the component is clicked. The attributes class lays out and
 * draws that button and sends a left click to TriggerCompute, which bumps a request counter and
 * expires the solution. SolveInstance compares that counter with the last solved one and otherwise
 * just leaves a remark. The ticked state lives in _layerChecks, keyed by layer name; RefreshLayers
 * rebuilds it from the document, the menu items write it, and SolveCore reads it to choose which
 * layers to measure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using QuateTia;

namespace RenroVo
{
    public class LayerCurveStatisticsComponent : GH_Component
    {
        /// <summary>
        /// Ticked state per layer name. Keys are plain Name values, so layers that share a name
        /// share one entry and are measured or skipped together.
        /// </summary>
        private Dictionary<string, bool> _layerChecks = new Dictionary<string, bool>();
        /// <summary>
        /// Starts true so the first computed solve or menu opening fills _layerChecks from the
        /// document; cleared once that refresh has run.
        /// </summary>
        private bool _needRefreshLayers = true;
        /// <summary>
        /// Bumped on every button click; SolveInstance does the real work only while this is ahead
        /// of _solvedRequestId.
        /// </summary>
        private long _computeRequestId;
        /// <summary>
        /// Starts at -1, so the first solution after loading computes once (0 &gt; -1); after that,
        /// ordinary expirations such as an input change hit the waiting branch until the button is
        /// clicked again.
        /// </summary>
        private long _solvedRequestId = -1;

        internal void TriggerCompute()
        {
            // Increment before expiring so the solve that ExpireSolution(true) starts sees a
            // pending request.
            _computeRequestId++;
            ExpireSolution(true);
        }

        public override void CreateAttributes()
        {
            m_attributes = new LayerCurveAttributes(this);
        }

        private sealed class LayerCurveAttributes : GH_ComponentAttributes
        {
            private readonly LayerCurveStatisticsComponent _owner;
            private RectangleF _btnRect = RectangleF.Empty;
            private bool _hover;

            public LayerCurveAttributes(LayerCurveStatisticsComponent owner)
                : base(owner)
            {
                _owner = owner;
            }

            protected override void Layout()
            {
                base.Layout();
                // ComputeButton.Layout takes the base bounds and returns the component bounds to
                // use plus the button rectangle; storing the rectangle lets hit tests and
                // rendering share it.
                Tuple<RectangleF, RectangleF> r = ComputeButton.Layout(Bounds);
                Bounds = r.Item1;
                _btnRect = r.Item2;
            }

            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // Only a left release inside the button starts a solve; every other click goes to
                // the default handling, such as selection and dragging.
                if (e.Button == MouseButtons.Left && _btnRect.Contains(e.CanvasLocation))
                {
                    _owner.TriggerCompute();
                    return GH_ObjectResponse.Handled;
                }
                return base.RespondToMouseUp(sender, e);
            }

            public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                bool isHover = _btnRect.Contains(e.CanvasLocation);
                // Invalidate only when the hover state flips, so moving within or outside the
                // button does not redraw the canvas on every event.
                if (isHover != _hover)
                {
                    _hover = isHover;
                    sender.Invalidate();
                }
                return base.RespondToMouseMove(sender, e);
            }

            public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // Swallow double clicks on the button so the base handler does not also act on
                // them.
                if (_btnRect.Contains(e.CanvasLocation)) return GH_ObjectResponse.Handled;
                return base.RespondToMouseDoubleClick(sender, e);
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);
                // Draw the button after the base component, and only on the objects channel, so it
                // is painted once per render.
                if (channel != GH_CanvasChannel.Objects) return;
                ComputeButton.Render(graphics, _btnRect, _hover);
            }
        }
        
        public LayerCurveStatisticsComponent()
            : base("图层曲线统计", "LayerCurve", "统计选定图层上的曲线长度及图层信息", "DRARITRA", "穿云箭")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Defaults to false; a True value forces RefreshLayers on every computed solve.
            pManager.AddBooleanParameter("刷新", "R", "设为 True 刷新图层列表和统计数据", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Output order must match the indices used with DA.SetData in SolveCore: 0 names, 1
            // colours, 2 layer lengths, 3 per-curve tree, 4 counts, 5 total, 6 all layer names.
            pManager.AddTextParameter("图层名称", "LN", "选中图层的名称列表", GH_ParamAccess.list);
            pManager.AddColourParameter("图层颜色", "LC", "选中图层的颜色", GH_ParamAccess.list);
            pManager.AddNumberParameter("长度", "L", "每个图层上曲线的总长度", GH_ParamAccess.list);
            pManager.AddNumberParameter("每条线长度", "EL", "每个图层上每条曲线的长度（按图层分树，分支与图层名称列表逐项对应，分支内按文档对象顺序）", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("曲线数量", "C", "每个图层上的曲线数量", GH_ParamAccess.list);
            pManager.AddNumberParameter("总长度", "TL", "所有选中图层的曲线总长度", GH_ParamAccess.item);
            pManager.AddTextParameter("所有图层", "ALL", "文档中所有图层名称（供参考）", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Waiting branch: no output is set, so the component stays empty until the button
            // raises _computeRequestId.
            if (_solvedRequestId >= _computeRequestId)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "等待计算：点击组件上的「计 算」按钮开始求解。");
                return;
            }

            try
            {
                SolveCore(DA);
            }
            finally
            {
                // Mark the request solved even if SolveCore throws, so the next automatic
                // recompute waits for a click instead of retrying.
                _solvedRequestId = _computeRequestId;
            }
        }

        private void SolveCore(IGH_DataAccess DA)
        {
            if (!GH_PluginLicenseManager.IsLicensed())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。");
                return;
            }

            bool refresh = false;
            DA.GetData(0, ref refresh);

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "没有打开的 Rhino 文档。");
                return;
            }
            
            // Refresh on the first computed solve or when R is True. A refresh keeps the ticks of
            // names that still exist and drops names no longer in the document.
            if (_needRefreshLayers || refresh)
            {
                RefreshLayers(doc);
                _needRefreshLayers = false;
            }
            
            // Reference list for output 6: every live, named layer in layer table order, ticked or
            // not.
            List<string> allLayerNames = doc.Layers
                .Where(l => !l.IsDeleted)
                .Select(l => l.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();
            
            HashSet<string> selectedLayers = _layerChecks
                .Where(kv => kv.Value)
                .Select(kv => kv.Key)
                .ToHashSet();
            
            List<string> layerNames = new List<string>();
            List<Color> layerColors = new List<Color>();
            List<double> lengths = new List<double>();
            DataTree<double> eachCurveLengths = new DataTree<double>();
            List<int> counts = new List<int>();
            double totalLength = 0;
            
            // Walk the layer table rather than the ticked set so outputs follow document layer
            // order; every live layer whose name is ticked is measured, including several layers
            // with the same name.
            foreach (Layer layer in doc.Layers)
            {
                if (layer.IsDeleted || string.IsNullOrEmpty(layer.Name))
                    continue;

                if (!selectedLayers.Contains(layer.Name))
                    continue;
                
                RhinoObject[] objects = doc.Objects.FindByLayer(layer);
                double layerLength = 0;
                int curveCount = 0;

                // The branch index is the position this layer will take in layerNames, giving
                // paths {0}, {1}, ... that line up with outputs 0, 1, 2 and 4. Only adding a curve
                // creates a branch, so a ticked layer with no curves has none: layers A (2
                // curves), B (0), C (1) give {0} with two items and {2} with one.
                GH_Path layerBranch = new GH_Path(layerNames.Count);

                foreach (RhinoObject obj in objects)
                {
                    GeometryBase geo = obj.Geometry;
                    if (geo == null) continue;

                    // Only objects whose geometry is a Curve count; other geometry on the layer
                    // adds neither length nor count.
                    if (geo is Curve curve)
                    {
                        // Raw lengths are summed and rounded only for output, so a layer length is
                        // the rounded raw sum, not the sum of the rounded items. Three curves of
                        // 0.0000004 each output 0 apiece but give a layer length of 0.000001.
                        double len = curve.GetLength();
                        eachCurveLengths.Add(Math.Round(len, 6), layerBranch);
                        layerLength += len;
                        curveCount++;
                    }
                }
                
                layerNames.Add(layer.Name);
                layerColors.Add(layer.Color);
                lengths.Add(Math.Round(layerLength, 6));
                counts.Add(curveCount);
                totalLength += layerLength;
            }
            
            DA.SetDataList(0, layerNames);
            DA.SetDataList(1, layerColors);
            DA.SetDataList(2, lengths);
            DA.SetDataTree(3, eachCurveLengths);
            DA.SetDataList(4, counts);
            DA.SetData(5, Math.Round(totalLength, 6));
            DA.SetDataList(6, allLayerNames);
        }
        
        private void RefreshLayers(RhinoDoc doc)
        {
            // Uses the same filter as allLayerNames in SolveCore: live layers with a non-empty
            // name.
            List<string> layerNames = doc.Layers.Where(l => !l.IsDeleted).Select(l => l.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();
            // Copy before clearing so earlier ticks carry over: names still present keep their
            // state, new names start unticked and vanished names drop out.
            Dictionary<string, bool> oldChecks = new Dictionary<string, bool>(_layerChecks);
            _layerChecks.Clear();

            foreach (string name in layerNames)
            {
                _layerChecks[name] = oldChecks.TryGetValue(name, out bool val) ? val : false;
            }
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // Cancel closing when an item is clicked so several layers can be ticked in one
            // opening; any other close reason still closes the menu.
            menu.Closing += (s, e) =>
            {
                if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                    e.Cancel = true;
            };

            GH_DocumentObject.Menu_AppendSeparator(menu);

            GH_DocumentObject.Menu_AppendItem(menu, "全选", (s, e) =>
            {
                SetAllLayers(menu, true);
            }, true);

            GH_DocumentObject.Menu_AppendItem(menu, "全部取消", (s, e) =>
            {
                SetAllLayers(menu, false);
            }, true);
            
            // Only sets the flag; the refresh happens the next time the menu is built or a
            // computed solve runs.
            GH_DocumentObject.Menu_AppendItem(menu, "刷新图层列表", (s, e) =>
            {
                _needRefreshLayers = true;
            }, true);

            GH_DocumentObject.Menu_AppendSeparator(menu);
            
            // Build one checkable item per live, named layer in layer table order, first
            // refreshing the ticked set if a refresh is pending.
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                if (_needRefreshLayers)
                {
                    RefreshLayers(doc);
                }
                _needRefreshLayers = false;
                
                foreach (Layer layer in doc.Layers)
                {
                    if (layer.IsDeleted || string.IsNullOrEmpty(layer.Name))
                        continue;

                    string layerName = layer.Name;

                    // Layers created after the last refresh get an unticked entry, so the indexer
                    // below and the CheckedChanged handler always find a key.
                    if (!_layerChecks.ContainsKey(layerName))
                        _layerChecks[layerName] = false;

                    var item = new ToolStripMenuItem(layerName)
                    {
                        Checked = _layerChecks[layerName],
                        CheckOnClick = true
                    };

                    // Writes straight into _layerChecks without expiring the solution, so new
                    // ticks take effect on the next button click.
                    item.CheckedChanged += (s, e) =>
                    {
                        _layerChecks[layerName] = item.Checked;
                    };

                    menu.Items.Add(item);
                }
            }
        }

        private void SetAllLayers(ToolStripDropDown menu, bool check)
        {
            // Copy the keys first so the loop does not change the dictionary while enumerating it.
            var keys = new List<string>(_layerChecks.Keys);
            foreach (string key in keys)
            {
                _layerChecks[key] = check;
            }

            // Update the visible items whose text is a layer key; setting Checked raises their
            // CheckedChanged handlers, which write the same value back.
            foreach (ToolStripItem item in menu.Items)
            {
                if (item is ToolStripMenuItem mi && _layerChecks.ContainsKey(mi.Text))
                {
                    mi.Checked = check;
                }
            }
        }

        protected override Bitmap Icon => SELTETEC.Properties.Resources.draritra_lcurve;

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this GUID, so it must not
        /// change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7A2F1C9E-4B6D-4E3A-8F12-9C5D7E8A3B1F");
    }
}
