/*
 * Sums the surface area of objects on user-chosen layers in the active Rhino document. Layer
 * choice lives in _layerChecks, a map from layer name to checked state that the right-click menu
 * edits and SolveInstance reads. RefreshLayers rebuilds that map from the document's current
 * layers and keeps earlier choices. It runs on the first solve, while input R is true, and when
 * the menu opens after "刷新图层列表". New layers start unchecked, so the per-layer outputs stay empty
 * until a layer is checked. Toggling checkboxes only edits the map, and results change after the
 * next solve, for example one started by the "计算" item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using QuateTia;

using System.Windows.Forms;

namespace RenroVo
{
    /// <summary>
    /// 图层面积统计器
    /// 功能：
    /// 1. 列出当前 Rhino 文档中的所有图层。
    /// 2. 计算每个图层上所有构件的总面积（仅针对 Brep/Surface/Mesh 等表面对象）。
    /// 3. 输出：图层名称、图层颜色（以 Color 类型输出），该图层上物体的总面积、以及总构件数量。
    /// </summary>
    public class LayerAreaStatisticsComponent : GH_Component
    {
        // 保存每个图层的选中状态，key 为图层名称，value 为是否选择
        private Dictionary<string, bool> _layerChecks = new Dictionary<string, bool>();
        // 标志：第一次运行或需要刷新图层时设为 true
        private bool _needRefreshLayers = true;

        public LayerAreaStatisticsComponent()
            : base("图层面积统计",
                   "LayerArea",
                   "统计选定图层上的构件面积及图层信息",
                   "CYJ", "穿云箭")
        {
        }

        /// <summary>
        /// While R stays true, RefreshLayers runs on every solve.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // 输入一个布尔值，用于强制刷新图层列表（也可通过右键菜单刷新）
            pManager.AddBooleanParameter("刷新", "R", "设为 True 刷新图层列表和统计数据", GH_ParamAccess.item, false);
        }

        /// <summary>
        /// Outputs 0 to 3 are parallel lists, where the same index describes the same layer. Output
        /// 4 is a single total, and output 5 lists every named layer whether checked or not.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // 输出选中图层的名称、颜色（Color 类型）和面积，以及构件数量
            pManager.AddTextParameter("图层名称", "LN", "选中图层的名称列表", GH_ParamAccess.list);
            // 修改图层颜色输出为 Color 类型
            pManager.AddColourParameter("图层颜色", "LC", "选中图层的颜色", GH_ParamAccess.list);
            pManager.AddNumberParameter("面积", "A", "每个图层上构件的总面积", GH_ParamAccess.list);
            pManager.AddIntegerParameter("构件数量", "C", "每个图层上的构件数量", GH_ParamAccess.list);
            pManager.AddNumberParameter("总面积", "TA", "所有选中图层的构件总面积", GH_ParamAccess.item);
            pManager.AddTextParameter("所有图层", "ALL", "文档中所有图层名称（供参考）", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Without a licence the component posts an error and leaves all outputs empty.
            if (!GH_PluginLicenseManager.IsLicensed())
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。");
                return;
            }

            bool refresh = false;
            // The return value is ignored, so R falls back to false when nothing is supplied.
            DA.GetData(0, ref refresh);

            // 获取当前活动文档
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "没有打开的 Rhino 文档。");
                return;
            }

            // 如果第一次运行或输入了刷新信号，则重新获取图层列表
            if (_needRefreshLayers == true || refresh == true)
            {
                // Besides adding new layers as unchecked, refreshing drops names that are no
                // longer in the document.
                RefreshLayers(doc);
                _needRefreshLayers = false;
            }

            // 获取所有图层（过滤掉空名称），以输出所有图层名称（供参考）
            List<string> allLayers = doc.Layers.Where(l => !l.IsDeleted).Select(l => l.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();

            // 根据菜单中保存的选中状态生成选中的图层列表
            var selectedLayers = _layerChecks
                .Where(kv => kv.Value)
                .Select(kv => kv.Key)
                .ToHashSet();

            // 准备输出数据列表（添加图层颜色列表）
            List<string> outLayerNames = new List<string>();
            List<Color> outLayerColors = new List<Color>();
            List<double> outAreas = new List<double>();
            List<int> outCounts = new List<int>();
            double totalArea = 0.0;

            // 遍历文档中所有图层，对选中的图层进行统计
            foreach (var layer in doc.Layers)
            {
                // Layers are matched by Name. Two layers with the same Name share one checked
                // state, and when it is checked each produces its own entry.
                if (layer.IsDeleted || string.IsNullOrEmpty(layer.Name) || !selectedLayers.Contains(layer.Name))
                    continue;

                // 查找当前图层上的所有对象
                RhinoObject[] objs = doc.Objects.FindByLayer(layer);

                double layerArea = 0.0;
                int count = 0;
                foreach (RhinoObject obj in objs)
                {
                    // 仅对有几何数据的对象进行面积统计
                    if (obj.Geometry != null)
                    {
                        // Area starts at 0 so that types with no branch below add nothing.
                        double area = 0.0;

                        // 根据不同的几何类型计算面积
                        if (obj.Geometry is Brep brep)
                        {
                            // When Compute returns null the area stays 0, but the object is still
                            // counted below.
                            var amp = AreaMassProperties.Compute(brep);
                            if (amp != null)
                            {
                                area = amp.Area;
                            }
                        }
                        else if (obj.Geometry is Mesh mesh)
                        {
                            var amp = AreaMassProperties.Compute(mesh);
                            if (amp != null)
                            {
                                area = amp.Area;
                            }
                        }
                        else if (obj.Geometry is Surface surf)
                        {
                            // Extrusion derives from Surface, so extrusions get their area here.
                            var amp = AreaMassProperties.Compute(surf);
                            if (amp != null)
                            {
                                area = amp.Area;
                            }
                        }
                        else if (obj.Geometry is Curve curve)
                        {
                            // 一般不统计曲线
                            area = 0.0;
                        }

                        layerArea += area;
                        count++;
                    }
                }

                // 保存当前图层的统计结果
                outLayerNames.Add(layer.Name);
                outLayerColors.Add(layer.Color);  // 保存 Color 对象
                // Each layer's area is rounded to 6 decimals, while totalArea adds the unrounded
                // values.
                outAreas.Add(Math.Round(layerArea, 6));
                outCounts.Add(count);
                totalArea += layerArea;
            }

            // 输出数据
            DA.SetDataList(0, outLayerNames);      // 图层名称列表
            DA.SetDataList(1, outLayerColors);     // 图层颜色列表（Color 类型）
            DA.SetDataList(2, outAreas);           // 每个图层的面积列表
            DA.SetDataList(3, outCounts);          // 每个图层的构件数量列表
            // The total is rounded only once at the end, so it can differ in the last digits from
            // the sum of the rounded per-layer areas.
            DA.SetData(4, Math.Round(totalArea, 6)); // 总面积
            DA.SetDataList(5, allLayers);          // 所有图层（供参考）
        }

        /// <summary>
        /// 刷新当前文档中的所有图层，同时保留已有的选中状态。
        /// </summary>
        private void RefreshLayers(RhinoDoc doc)
        {
            // Uses the same filter as the displayed list, which excludes deleted layers and empty
            // names.
            List<string> allLayers = doc.Layers.Where(l => !l.IsDeleted).Select(l => l.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();

            // 保留原有菜单选中状态
            var oldChecks = new Dictionary<string, bool>(_layerChecks);
            // The map is cleared after copying it, so only layers present now remain as keys.
            _layerChecks.Clear();
            foreach (var ln in allLayers)
            {
                // Example: old {A:true, B:false} with the document now holding A and C gives
                // {A:true, C:false}.
                bool check = oldChecks.TryGetValue(ln, out bool state) ? state : false;
                _layerChecks[ln] = check;
            }
        }

        /// <summary>
        /// 在原生右键菜单末尾追加自定义项。此方法在菜单打开时自动调用。
        /// 使用 CheckOnClick + CheckedChanged 事件保证在操作时菜单自动保持打开。
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // 拦截菜单关闭，点击 CheckBox 不会导致菜单关闭
            menu.Closing += (s, e) =>
            {
                // Cancelling closes caused by an item click keeps the menu open after any item
                // click, including the command items below.
                if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                {
                    e.Cancel = true;
                }
            };

            // *** 第 1 部分：添加简单的控制项 ***
            Menu_AppendSeparator(menu);

            // (1) 全选 & 全部取消
            Menu_AppendItem(menu, "全选", (s, e) =>
            {
                // Updates both the map and the checkboxes already shown in the open menu.
                SetAllLayers(menu, true);
            }, true);
            Menu_AppendItem(menu, "全部取消", (s, e) =>
            {
                SetAllLayers(menu, false);
            }, true);

            // (2) 刷新图层列表
            Menu_AppendItem(menu, "刷新图层列表", (s, e) =>
            {
                // Only the flag is set here. The checkbox list in the open menu is not rebuilt,
                // and the refresh happens on the next solve or the next menu opening.
                _needRefreshLayers = true;
            }, true);

            // (3) 手动执行计算
            Menu_AppendItem(menu, "计算", (s, e) =>
            {
                // Toggling checkboxes does not trigger a solve, so this recompute is what applies
                // new choices to the outputs.
                ExpireSolution(true);
            }, true);

            Menu_AppendSeparator(menu);

            // *** 第 2 部分：根据当前文档中的图层动态在菜单中加入 CheckBox ***
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                // 若需要刷新则刷新图层列表
                if (_needRefreshLayers)
                    RefreshLayers(doc);
                // The flag is cleared whether or not a refresh was done.
                _needRefreshLayers = false;

                foreach (var layer in doc.Layers)
                {
                    if (layer.IsDeleted || string.IsNullOrEmpty(layer.Name))
                        continue;

                    string layerName = layer.Name;

                    // 如果 _layerChecks 里尚未包含此图层，那么初始化为 false
                    if (!_layerChecks.ContainsKey(layerName))
                        _layerChecks[layerName] = false;

                    // A layer's checkbox starts from its stored state in the map.
                    var item = new ToolStripMenuItem(layerName)
                    {
                        Checked = _layerChecks[layerName],
                        CheckOnClick = true // 点击切换勾选状态，不关闭菜单
                    };

                    // 改用 CheckedChanged 事件更新状态
                    item.CheckedChanged += (s, e) => { _layerChecks[layerName] = item.Checked; };

                    menu.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// 批量设置所有菜单项的 CheckBox 状态。
        /// </summary>
        private void SetAllLayers(ToolStripDropDown menu, bool check)
        {
            // 更新字典状态
            foreach (var key in new List<string>(_layerChecks.Keys))
            {
                // The keys are copied first so that writing values does not disturb an enumeration
                // over _layerChecks.Keys.
                _layerChecks[key] = check;
            }
            // 同步并刷新菜单的显示状态
            foreach (var item in menu.Items)
            {
                // Checkboxes are found by matching their text to map keys. The command items are
                // skipped unless a layer happens to share their text.
                if (item is ToolStripMenuItem menuItem && _layerChecks.ContainsKey(menuItem.Text))
                {
                    menuItem.Checked = check;
                }
            }
        }

        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.cyj_larea;

        public override Guid ComponentGuid => new Guid("3d97b602-9102-401d-b70d-42bc61de683c");
    }
}
