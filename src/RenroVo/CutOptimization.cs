/*
 * Plans how to cut a demand of lengths and quantities from stock bars by greedy longest-first
 * packing. It solves either one fixed stock length or every candidate length in a stepped range,
 * and in range mode keeps the candidate with the best utilization. Solving is gated by two
 * counters: the canvas button bumps _computeRequestId and expires the solution, and each
 * SolveInstance pass records that id as solved, so later passes caused only by input changes stop
 * at the gate. Every pass stores what SolveCore returned as _lastPanelData and pushes it to the
 * result panel if that panel is open. ShowPanel replays the same snapshot when the panel is
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino.Geometry;
using QuateTia;


namespace RenroVo
{
    public class CutOptimization : GH_Component
    {
        /// <summary>
        /// Created lazily by ShowPanel and rebuilt once the user has closed and disposed it;
        /// PushToPanel skips it while it is null or disposed.
        /// </summary>
        private CutOptimizationPanel _panel;

        // 节流：任何输入变动都会触发整个组件的自动重算，
        // 这会让"切割长度"这种频繁变化的滑块输入每动一下就整体求解一次（含范围优选 200 次求解），卡顿明显。
        // 改为按钮驱动：除第一次自动求解外，后续只有点击组件上的「计算」按钮时才重算。
        private long _computeRequestId;     // 累加器：每点一次"计算"就 +1
        private CutPanelData _lastPanelData; // 上次求解快照，组件重算后推送到面板
        // 已处理的计算请求 id。输入变动会通过父类 ExpireSolution 自动调度 SolveInstance；
        // 统一在 SolveCore 入口处检查：自上次求解以来若没有新的按钮请求就是伪触发，直接早返回。
        private long _solvedRequestId = -1;

        public CutOptimization()
          : base("Cut Optimization", "CutOpt",
              "线材套裁", "DRARITRA", "wellenia")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs 0 to 3 are required by SolveCore and end the pass if missing; inputs 4 to 6
            // only matter in range mode, which input 5 switches on when it is above zero.
            pManager.AddNumberParameter("标准长度", "L", "固定长度模式：材料的标准长度（毫米）。接入最大长度后此参数被忽略", GH_ParamAccess.item, 6000);
            pManager.AddNumberParameter("锯切损耗", "S", "锯切导致的材料损耗（毫米）", GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("切割长度", "L", "需要切割的长度（毫米）", GH_ParamAccess.list);
            pManager.AddIntegerParameter("数量", "Q", "每种长度的数量", GH_ParamAccess.list);
            pManager.AddNumberParameter("最小长度", "Lmin", "范围优选模式：最小候选原料长度（毫米）", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("最大长度", "Lmax", "范围优选模式：最大候选原料长度（毫米），大于 0 时启用范围优选", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("步长", "D", "范围优选模式：候选长度递增步长（毫米）", GH_ParamAccess.item, 1000);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Both branches of SolveCore fill output indices 0 to 5 in the same order; a pass that
            // returns early sets none of them.
            pManager.AddIntegerParameter("所需材料总数", "B", "所需材料总数（范围优选模式为最优方案的根数）", GH_ParamAccess.item);
            pManager.AddNumberParameter("利用率", "U", "材料利用率百分比（范围优选模式为最优方案的利用率）", GH_ParamAccess.item);
            pManager.AddTextParameter("切割组合", "C", "每根材料的切割组合及剩余长度", GH_ParamAccess.list);
            pManager.AddTextParameter("综合套裁情况", "S", "综合套裁情况及切割组合", GH_ParamAccess.item);
            pManager.AddNumberParameter("最优长度", "BL", "选定的原料长度：范围优选模式为利用率最高的候选长度，固定长度模式等于标准长度", GH_ParamAccess.item);
            pManager.AddTextParameter("方案对比", "CP", "各候选长度的方案对比（按利用率从高到低），格式：长度mm | 利用率 | 根数", GH_ParamAccess.list);
        }

        /// <summary>
        /// 由组件属性区的「计算」按钮触发：使下一次 SolveInstance 真正求解。
        /// 通过 ExpireSolution(true) 立即重新求解。
        /// </summary>
        internal void TriggerCompute()
        {
            // Incrementing past _solvedRequestId is the only way the SolveCore gate opens again
            // after the first automatic pass.
            _computeRequestId++;
            ExpireSolution(true);
        }

        public override void CreateAttributes()
        {
            // Replaces the default attributes so the component draws the compute button and routes
            // clicks on it.
            m_attributes = new CutOptAttributes(this);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            Menu_AppendItem(menu, "显示结果面板", delegate (Object sender, EventArgs e)
            {
                ShowPanel();
            });
        }

        // 双击组件 / 菜单“显示结果面板”时调用：保证面板存在后立即把最近一次
        // 求解快照推上去，避免用户看到的是空面板、还要自己点一下计算。
        internal void ShowPanel()
        {
            // A closed form is disposed, so a fresh one is built instead of reusing it.
            if (_panel == null || _panel.IsDisposed)
            {
                _panel = new CutOptimizationPanel(this);
            }
            // With an owner the panel stays above the Rhino main window; without one it is shown
            // as a free top-level window.
            var owner = TryGetRhinoOwner();
            if (owner != null)
                _panel.Show(owner);
            else
                _panel.Show();
            _panel.Activate();
            // Passes null when no successful solve has been stored yet.
            _panel.UpdateResult(_lastPanelData);
        }

        // 将 Rhino.RhinoApp.MainWindow 的原生句柄包装成 IWin32Window，让结果面板成为 Rhino 主窗口的
        // owned window。无父窗口时返回 null 回退到无父 Show。
        private static IWin32Window TryGetRhinoOwner()
        {
            try
            {
                // Reads the static MainWindow property and then its Handle by reflection; if
                // either property is absent, the ?. chain yields null and the method falls through
                // to return null.
                var mw = typeof(Rhino.RhinoApp).GetProperty("MainWindow")?.GetValue(null);
                var handleProp = mw?.GetType().GetProperty("Handle");
                object h = handleProp?.GetValue(mw);
                if (h is IntPtr ptr && ptr != IntPtr.Zero)
                {
                    return new HandleWindow(ptr);
                }
            }
            catch
            {
                // 读取 Rhino 主窗口句柄失败时回退到无父窗口显示，不影响组件求解。
            }
            return null;
        }

        /// <summary>
        /// Minimal IWin32Window adapter so a raw window handle can be passed to Form.Show as the
        /// owner.
        /// </summary>
        private sealed class HandleWindow : IWin32Window
        {
            private readonly IntPtr _handle;
            public HandleWindow(IntPtr handle) { _handle = handle; }
            public IntPtr Handle => _handle;
        }


        /// <summary>
        /// 把 SolveCore 的返回值投递到已打开的结果面板；求解失败时投递 null。
        /// </summary>
        private void PushToPanel(CutPanelData data)
        {
            try
            {
                if (_panel == null || _panel.IsDisposed)
                    return;
                _panel.UpdateResult(data);
            }
            catch
            {
                // Panel 容错：异常情况下不影响组件求解链路。
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            CutPanelData res = null;
            try
            {
                res = SolveCore(DA);
            }
            finally
            {
                // The finally block runs even if SolveCore throws, so the request is still marked
                // handled; otherwise a failing solve would leave the gate open and every input
                // change would rerun the full solve.
                _solvedRequestId = _computeRequestId;
                // Early returns from SolveCore, including the gate's own, also end up here, so on
                // those passes the stored snapshot and the open panel are set to null.
                _lastPanelData = res;
                PushToPanel(res);
            }
        }

        private CutPanelData SolveCore(IGH_DataAccess DA)
        {
            // On the first pass _solvedRequestId is -1 and the request id is 0, so one solve runs
            // automatically; afterwards the two stay equal until TriggerCompute increments the
            // request id.
            if (_solvedRequestId >= _computeRequestId)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "等待计算：点击组件上的「计 算」按钮开始求解。");
                return null;
            }

            // 激活校验先于参数读取：未激活时给出「插件未激活」而非「输入未就绪」。
            if (!GH_PluginLicenseManager.IsLicensed())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。");
                return null;
            }


            double standardLength = 0;
            double sawLoss = 0;
            double minLength = 0;
            double maxLength = 0;
            double step = 0;
            List<double> cutLengths = new List<double>();
            List<int> cutQuantities = new List<int>();

            // Any missing required input ends the pass with a warning before any output is
            // written.
            if (!DA.GetData(0, ref standardLength)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "输入未就绪：标准长度缺失。"); return null; }
            if (!DA.GetData(1, ref sawLoss)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "输入未就绪：锯切损耗缺失。"); return null; }

            if (!DA.GetDataList(2, cutLengths)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "输入未就绪：切割长度缺失。"); return null; }
            if (!DA.GetDataList(3, cutQuantities)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "输入未就绪：数量缺失。"); return null; }
            // Return values are ignored here; if a read fails the variable keeps its initial 0,
            // which for Lmax leaves range mode off.
            DA.GetData(4, ref minLength);
            DA.GetData(5, ref maxLength);
            DA.GetData(6, ref step);

            // Lengths and quantities are paired by index, so both lists must have the same count.
            if (cutLengths.Count != cutQuantities.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "切割长度和数量的输入项目数不对应，请检查输入。");
                return null;
            }

            // 展开切割列表（所有候选长度共享同一套切割需求）
            List<double> cuts = new List<double>();
            // Example: lengths [3000, 1500] with quantities [2, 3] expand to [3000, 3000, 1500,
            // 1500, 1500]; a zero or negative quantity adds nothing.
            for (int i = 0; i < cutLengths.Count; i++)
            {
                for (int j = 0; j < cutQuantities[i]; j++)
                {
                    cuts.Add(cutLengths[i]);
                }
            }

            // 范围优选模式：最大长度 > 0 时按步长遍历 [Lmin, Lmax]，对每个长度求解并选利用率最高的方案
            bool rangeMode = maxLength > 0;

            List<string> stockCandidateLines = new List<string>();
            List<CutComparisonInfo> comparisonInfo = new List<CutComparisonInfo>();

            if (rangeMode)
            {
                // Checked before the candidate count below, because a zero or negative step cannot
                // produce a finite ascending list of lengths.
                if (step <= 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "步长必须大于 0。");
                    return null;
                }

                if (maxLength < minLength)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "最大长度小于最小长度，已自动交换。");
                    double tmp = maxLength;
                    maxLength = minLength;
                    minLength = tmp;
                }

                // Counts both endpoints: Lmin 3000, Lmax 6000, step 1000 gives floor(3 + 1e-9) + 1
                // = 4 candidates, 3000, 4000, 5000 and 6000. The 1e-9 keeps a quotient such as
                // 2.9999999999 from dropping the last candidate, and a step that does not divide
                // the range stops below Lmax.
                int steps = (int)Math.Floor((maxLength - minLength) / step + 1e-9) + 1;
                // Caps the work at 200 SolveForStock runs per click.
                if (steps > 200)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"候选长度达 {steps} 个（超过 200 上限），请增大步长或缩小范围。");
                    return null;
                }

                List<double> candidates = new List<double>();
                for (int i = 0; i < steps; i++)
                {
                    candidates.Add(minLength + i * step);
                }

                var feasible = new List<(double L, CutPlan plan)>();
                // Lengths too short for the longest piece plus saw loss return null and are
                // dropped, so the comparison lists hold only feasible lengths.
                foreach (double L in candidates)
                {
                    var plan = SolveForStock(L, sawLoss, cuts);
                    if (plan != null) feasible.Add((L, plan));
                }

                if (feasible.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"所有候选长度都无法容纳最大切割长度 {cuts.Max():0.###} mm，请扩大范围或提高最小长度。");
                    return null;
                }

                // 同利用率（round 到 1 位小数视作同一档）时优先选根数少的方案；再相同则选更短长度
                var sortedByUtil = feasible
                    .OrderByDescending(x => Math.Round(x.plan.UtilizationPct, 1))
                    .ThenBy(x => x.plan.Bars)
                    .ThenBy(x => x.L)
                    .ToList();

                // Example of the tie rule: 92.34% at 6000 mm and 92.28% at 5000 mm both round to
                // 92.3, so the one needing fewer bars comes first; the unrounded value is still
                // what gets reported.
                var bestPlan = sortedByUtil[0].plan;

                for (int i = 0; i < sortedByUtil.Count; i++)
                {
                    // Follows the sort order, so the first line and the Best flag both mark the
                    // chosen length; utilization is shown to one decimal here but two in fixed
                    // mode.
                    stockCandidateLines.Add($"{FormatLength(sortedByUtil[i].L)}mm | 利用率 {sortedByUtil[i].plan.UtilizationPct:F1}% | {sortedByUtil[i].plan.Bars}根");
                    comparisonInfo.Add(new CutComparisonInfo
                    {
                        Length = sortedByUtil[i].L,
                        Utilization = sortedByUtil[i].plan.UtilizationPct,
                        Bars = sortedByUtil[i].plan.Bars,
                        Best = (i == 0),
                        TotalWasteMm = sortedByUtil[i].plan.TotalWaste,
                        Combos = sortedByUtil[i].plan.Combos,
                        SummaryText = sortedByUtil[i].plan.OverallSummary,
                    });
                }

                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"范围优选：{feasible.Count}/{candidates.Count} 种候选长度可行，选定 {FormatLength(bestPlan.StockLength)} mm（利用率 {bestPlan.UtilizationPct:F1}%，{bestPlan.Bars}根）。");

                // Only the text output and panel summary get the chosen length prefixed;
                // CombinationLines stay as SolveForStock built them.
                var summary = bestPlan.OverallSummary;
                summary = "优选原料长度: " + FormatLength(bestPlan.StockLength) + " mm\n" + summary;

                // 输出值：最优方案
                DA.SetData(0, bestPlan.Bars);
                DA.SetData(1, bestPlan.UtilizationPct);
                DA.SetDataList(2, bestPlan.CombinationLines);
                DA.SetData(3, summary);
                DA.SetData(4, bestPlan.StockLength);
                DA.SetDataList(5, stockCandidateLines);

                return new CutPanelData
                {
                    RangeMode = true,
                    StockLength = bestPlan.StockLength,
                    AvgUtilization = bestPlan.UtilizationPct,
                    Bars = bestPlan.Bars,
                    TotalWasteMm = bestPlan.TotalWaste,
                    Combos = bestPlan.Combos,
                    Comparison = comparisonInfo,
                    SummaryText = summary,
                };
            }
            else
            {
                // 固定长度模式：先验证切割长度 ≤ 标准长度
                for (int i = 0; i < cutLengths.Count; i++)
                {
                    // Compares without saw loss; a piece that fits alone but not with its kerf
                    // passes here and is caught when SolveForStock returns null below.
                    if (cutLengths[i] > standardLength)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"切割长度 {cutLengths[i]} mm 超过了标准长度 {standardLength} mm。");
                        return null;
                    }
                }

                var plan = SolveForStock(standardLength, sawLoss, cuts);
                if (plan == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "切割长度超过标准长度，无法套裁。");
                    return null;
                }

                // Fixed mode still fills the comparison output and panel list with its single
                // plan, marked Best, so both modes produce the same shape of data.
                stockCandidateLines.Add($"{FormatLength(plan.StockLength)}mm | 利用率 {plan.UtilizationPct:F2}% | {plan.Bars}根");
                comparisonInfo.Add(new CutComparisonInfo
                {
                    Length = plan.StockLength,
                    Utilization = plan.UtilizationPct,
                    Bars = plan.Bars,
                    Best = true,
                    TotalWasteMm = plan.TotalWaste,
                    Combos = plan.Combos,
                    SummaryText = plan.OverallSummary,
                });

                DA.SetData(0, plan.Bars);
                DA.SetData(1, plan.UtilizationPct);
                DA.SetDataList(2, plan.CombinationLines);
                DA.SetData(3, plan.OverallSummary);
                DA.SetData(4, plan.StockLength);
                DA.SetDataList(5, stockCandidateLines);

                return new CutPanelData
                {
                    RangeMode = false,
                    StockLength = plan.StockLength,
                    AvgUtilization = plan.UtilizationPct,
                    Bars = plan.Bars,
                    TotalWasteMm = plan.TotalWaste,
                    Combos = plan.Combos,
                    Comparison = comparisonInfo,
                    SummaryText = plan.OverallSummary,
                };
            }
        }

        // 单个候选长度的求解结果；SolveForStock 按长度降序逐根贪心填充
        private class CutPlan
        {
            public double StockLength;
            public int Bars;
            public double UtilizationPct;
            public double TotalWaste;
            public List<string> CombinationLines;
            public List<CutComboInfo> Combos;
            public string OverallSummary;
        }

        /// <summary>
        /// Each pass opens a new bar and walks the remaining pieces longest-first, taking every
        /// piece whose length plus saw loss still fits and charging the saw loss for every piece,
        /// including the last one. Example: stock 6000, saw 5, pieces 2500, 2500, 2000, 1000. Bar 1
        /// takes both 2500s, leaving 990; bar 2 takes 2000 and 1000, leaving 2995. Utilization is
        /// (5010 + 3005) / 12000 = 66.8%.
        /// </summary>
        private static CutPlan SolveForStock(double stockLength, double sawLoss, List<double> cuts)
        {
            // 候选长度装不下最大切割长度（含锯切损耗）时视为不可行
            foreach (double c in cuts)
                if (c + sawLoss > stockLength) return null;

            // The feasibility check above also guarantees that each new bar takes at least the
            // largest remaining piece, so the while loop always shrinks the list and ends.
            var cutsSorted = new List<double>(cuts.OrderByDescending(x => x));
            // Bars with the same pieces and the same remainder share one key and are counted
            // together; comboOrder keeps the order in which each combination first appeared.
            var comboMap = new Dictionary<string, CutComboInfo>();
            var comboOrder = new List<string>();
            int stockCount = 0;
            double totalUsed = 0;
            double totalWaste = 0;

            while (cutsSorted.Count > 0)
            {
                double remainingLength = stockLength;
                var combo = new List<string>();
                var pickedPieces = new List<double>();

                for (int i = 0; i < cutsSorted.Count; i++)
                {
                    double cutLength = cutsSorted[i];
                    if (cutLength + sawLoss <= remainingLength)
                    {
                        combo.Add($"{cutLength} mm");
                        pickedPieces.Add(cutLength);
                        remainingLength -= cutLength + sawLoss;
                        cutsSorted.RemoveAt(i);
                        i--; // 移除当前元素后回退索引
                    }
                }

                // The key embeds the formatted remaining length, so two bars with equal pieces
                // merge only when their remainders print identically.
                string comboKey = string.Join(" + ", combo) + $" | 剩余: {remainingLength} mm";
                if (comboMap.TryGetValue(comboKey, out var existingCombo))
                {
                    existingCombo.Count += 1;
                }
                else
                {
                    comboMap[comboKey] = new CutComboInfo
                    {
                        Pieces = new List<double>(pickedPieces),
                        Remaining = remainingLength,
                        BarUtilization = (stockLength - remainingLength) / stockLength * 100,
                        Count = 1,
                    };
                    comboOrder.Add(comboKey);
                }

                stockCount += 1;
                // Used length includes saw loss, so utilization counts kerf as consumed material
                // while totalWaste counts only the leftover offcut.
                totalUsed += stockLength - remainingLength;
                totalWaste += remainingLength;
            }

            // With an empty demand stockCount is 0, so this evaluates 0 / 0 and yields NaN.
            double totalUtil = totalUsed / (stockCount * stockLength) * 100;

            // Each line is the combination key followed by how many bars use that combination.
            var combinations = comboOrder.Select(k => $"{k} × {comboMap[k].Count}支").ToList();
            var combos = comboOrder.Select(k => comboMap[k]).ToList();

            var summary = $"所需材料总数: {stockCount}根, 总利用率: {totalUtil:F2}%\n切割组合:\n"
                + string.Join("\n", comboOrder.Select(k => $"{k} × {comboMap[k].Count}支"));

            return new CutPlan
            {
                StockLength = stockLength,
                Bars = stockCount,
                UtilizationPct = totalUtil,
                TotalWaste = totalWaste,
                CombinationLines = combinations,
                Combos = combos,
                OverallSummary = summary,
            };
        }

        /// <summary>
        /// Whole numbers print without decimals (6000.0 becomes 6000); other values keep up to
        /// three decimals (1234.56789 becomes 1234.568).
        /// </summary>
        private static string FormatLength(double value)
        {
            if (Math.Abs(value - Math.Round(value)) < 1e-9)
            {
                return ((long)Math.Round(value)).ToString();
            }
            return value.ToString("0.###");
        }

        // 把按钮 + 状态共同挂在属性类上。
        // - Layout：借助 ComputeButton.Layout 构建按钮矩形并扩展 Bounds；
        // - 单击按钮触发计算，双击按钮以外区域打开结果面板。
        private class CutOptAttributes : GH_ComponentAttributes
        {
            private readonly CutOptimization _owner;
            /// <summary>
            /// Canvas-space rectangle of the compute button, set on every Layout and used for hit
            /// tests and drawing.
            /// </summary>
            private RectangleF _btnRect;
            /// <summary>
            /// Tracked so the canvas is redrawn only when the pointer crosses the button edge, not
            /// on every move.
            /// </summary>
            private bool _hover;

            public CutOptAttributes(CutOptimization owner) : base(owner)
            {
                _owner = owner;
            }

            protected override void Layout()
            {
                base.Layout();
                // ComputeButton.Layout returns the enlarged component bounds and the button
                // rectangle; both are taken after base.Layout has computed Bounds.
                var layout = ComputeButton.Layout(Bounds);
                Bounds = layout.Item1;
                _btnRect = layout.Item2;
            }

            /// <summary>
            /// 鼠标弹起时若落在小按钮上，触发计算；其它位置交给 base 处理。
            /// </summary>
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // Only a left-button release inside the button starts a solve; returning Handled
                // keeps the base class from also processing that release.
                if (e.Button == System.Windows.Forms.MouseButtons.Left && _btnRect.Contains(e.CanvasLocation))
                {
                    _owner.TriggerCompute();
                    return GH_ObjectResponse.Handled;
                }
                return base.RespondToMouseUp(sender, e);
            }

            /// <summary>
            /// 鼠标悬浮状态变化时刷新画布，让按钮的 hover 配色同步更新。
            /// </summary>
            public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                bool nowHover = _btnRect.Contains(e.CanvasLocation);
                if (nowHover != _hover)
                {
                    _hover = nowHover;
                    // Repaints the canvas so Render draws the button with the new hover state.
                    sender.Invalidate();
                }
                return base.RespondToMouseMove(sender, e);
            }

            /// <summary>
            /// 双击按钮区：什么都不做但吞掉事件；双击其它位置：打开结果面板。
            /// </summary>
            public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                if (_btnRect.Contains(e.CanvasLocation))
                {
                    // Without this branch, a double-click on the button would also open the result
                    // panel.
                    return GH_ObjectResponse.Handled;
                }
                _owner.ShowPanel();
                return GH_ObjectResponse.Handled;
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);
                // The button is drawn only on the objects channel, so it is painted once per frame
                // on top of the component body.
                if (channel != GH_CanvasChannel.Objects) return;
                ComputeButton.Render(graphics, _btnRect, _hover);
            }
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d8fcbdee-43c4-4c83-a6a5-8bca1c5c1b2d");


        protected override System.Drawing.Bitmap Icon => SELTETEC.Properties.Resources.draritra_xtc;

    }
}
