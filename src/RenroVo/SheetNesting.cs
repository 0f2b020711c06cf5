/*
 * Lays closed outlines from the world XY plane onto rectangular sheets, with the heavy work on a
 * background task started by a button drawn on the component. SolveCore works as a state machine
 * keyed on _clickId. A click with no output yet checks the inputs, turns the outlines into
 * polylines on the UI thread, stores a NestJob and starts RunJob. The running core reports
 * progress through OnCoreProgress, which posts to the UI thread. When the job ends, RunJob expires
 * the solution, and the next SolveCore passes the finished job to WriteOutputs. WriteOutputs emits
 * transformed copies of the source curves, sheet frames, statistics and part labels built by
 * CreateLabel or CreateLabelOutlines.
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
using Instances = Grasshopper.Instances;

namespace RenroVo
{
    /// <summary>
    /// 板材套裁 GH 组件：将封闭平面图形自动排布到矩形板料上，
    /// 输出每张板的排样图、用板数量与材料利用率。排样核心见 <see cref="SheetNestingCore"/>。
    /// </summary>
    public class SheetNesting : GH_Component
    {
        /// <summary>
        /// Only registers the display name, nickname, description, category and subcategory; all
        /// run state lives in the fields below.
        /// </summary>
        public SheetNesting()
          : base("板材套裁", "SheetNest",
              "板材套裁：将封闭平面图形（零件轮廓）自动排布到矩形板料上，输出每张板的排样图、用板数量与材料利用率，使用方法见穿云箭GH\"nesting-docs.example\"",
                "DRARITRA", "穿云箭")
        {
        }

        /// <summary>
        /// SolveCore reads these eleven inputs by position 0 to 10, so reordering them here must be
        /// matched there.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("图形", "P", "零件轮廓：世界 XY 平面上的闭合曲线（内部嵌套的孔洞轮廓自动识别剔除）", GH_ParamAccess.list);
            pManager.AddIntegerParameter("数量", "Q", "每种零件的数量（与图形逐项对应；只接一个值则全体相同）", GH_ParamAccess.list, 1);
            pManager.AddNumberParameter("板宽", "W", "板料宽度 mm", GH_ParamAccess.item, 1220);
            pManager.AddNumberParameter("板长", "H", "板料长度 mm", GH_ParamAccess.item, 2440);
            pManager.AddNumberParameter("间隙", "G", "零件之间的最小间距 mm", GH_ParamAccess.item, 2);
            pManager.AddNumberParameter("边距", "M", "零件到板边的最小距离 mm", GH_ParamAccess.item, 0);
            // SolveCore turns this mode into an orientation count: 0 gives 1, 1 gives 4, 2 gives
            // 24, doubled when flipping is allowed.
            pManager.AddIntegerParameter("旋转", "R", "允许旋转：0=禁止 1=90°步进 2=自由(15°步进)", GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter("翻转", "F", "允许镜像翻转放置", GH_ParamAccess.item, true);
            pManager.AddIntegerParameter("时限", "T", "优化时限秒（0=只跑确定性基线，结果可复现）", GH_ParamAccess.item, 60);
            pManager.AddBooleanParameter("编号", "B", "在排样布局中输出零件编号（1 起始编号对应图形 P 的顺序）", GH_ParamAccess.item, true);
            pManager.AddIntegerParameter("样式", "Y", "编号样式：0=标注文字 1=面朝相机文字点 2=文字轮廓线（编号 B 关闭时无效）", GH_ParamAccess.item, 0);
            // Either way every part ends up with quantity 1 when nothing is connected: a missing
            // list is replaced by ones, and a single default value is repeated for every curve.
            Params.Input[1].Optional = true; // 数量可缺省=全部 1
        }
        /// <summary>
        /// WriteOutputs fills these eight outputs by position 0 to 7, and both tree outputs and the
        /// label tree share one branch path per sheet index.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("排样结果", "S", "每张板的排样零件曲线（分支 {0;i} 对应各板；板沿 X 向并排，间隔 100mm；圆弧保持原样不碎化）", GH_ParamAccess.tree);
            pManager.AddCurveParameter("板材框", "BK", "板料轮廓矩形（与排样结果分支对应）", GH_ParamAccess.list);
            pManager.AddIntegerParameter("用板数量", "N", "使用的板料数量", GH_ParamAccess.item);
            pManager.AddNumberParameter("利用率", "U", "总材料利用率 %（零件真实面积 / 板料总面积）", GH_ParamAccess.item);
            pManager.AddNumberParameter("每板利用率", "UL", "每张板的利用率 %", GH_ParamAccess.list);
            pManager.AddIntegerParameter("零件索引", "I", "排样结果的零件来源索引（对应图形 P 的原始顺序，分支与排样结果对应，可据此按零件着色/追溯）", GH_ParamAccess.tree);
            pManager.AddTextParameter("综合统计", "SUM", "综合套裁情况（可复制）", GH_ParamAccess.item);
            pManager.AddGeometryParameter("编号", "BH", "零件编号（位于每个排好的零件形心；样式 Y 决定形式：0=标注文字、1=面朝相机文字点、2=文字轮廓线；文字高度随零件尺寸缩放，轮廓线可随排样图一起烘焙/激光刻印；编号 B 关闭时为空）", GH_ParamAccess.tree);
        }

        // 按钮触发：点击自增 _clickId 并重排；后台任务拷贝输入只读后台算，完成回到 UI 线程写 Out，
        // 计算期间画布不冻结、可移动该组件；再次点击取消上一任务并重算。
        private long _clickId;
        /// <summary>
        /// The one job that is in flight or waiting to be shown. It is replaced or cleared only in
        /// SolveCore and in the UI-thread callbacks, which compare it by reference to spot stale
        /// jobs.
        /// </summary>
        private NestJob _job;
        /// <summary>
        /// Drives the button drawing: set when a job starts, cleared when its results are written
        /// or it is dropped.
        /// </summary>
        private bool _uiBusy;
        /// <summary>
        /// Last reported percent, written only inside UI-thread callbacks so the button renders a
        /// consistent value.
        /// </summary>
        private double _uiPct;
        /// <summary>
        /// Tick count of the last posted progress refresh, used by the 80 ms throttle in
        /// OnCoreProgress.
        /// </summary>
        private int _lastUiRefreshMs;
        /// <summary>
        /// Last click id already handled, by output or by an aborting message. _clickId starts at
        /// 0, so the first solve (-1 &lt; 0) computes once on its own; after that, solves with no
        /// new click stop at the wait message.
        /// </summary>
        private long _shownId = -1;

        /// <summary>
        /// Raising _clickId makes the old job stale and puts _shownId behind, so the forced
        /// re-solve starts a fresh job.
        /// </summary>
        internal void TriggerCompute()
        {
            _clickId++;
            ExpireSolution(true);
        }
        /// <summary>
        /// Read by the attributes to pick between the progress bar and the normal button.
        /// </summary>
        internal bool IsBusy { get { return _uiBusy; } }
        internal double ProgressPct { get { return _uiPct; } }

        /// <summary>
        /// Replaces the default attributes with ones that add the compute button under the
        /// component.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new SheetNestAttributes(this);
        }

        /// <summary>
        /// Grasshopper calls this on every expiry, including the ones RunJob requests after a job
        /// finishes.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            SolveCore(DA);
        }

        private void SolveCore(IGH_DataAccess DA)
        {
            // The current click's job is still running: leave all outputs empty this pass and only
            // refresh the status text.
            if (_job != null && _job.Id == _clickId && !_job.Done)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "排样进行中，完成后自动输出（再次点击可取消重算）。");
                Message = string.Format("排样中 {0:0}%", _uiPct);
                return;
            }
            // The current click's job has finished: take it, clear the busy state, write its
            // results and record the click as shown.
            if (_job != null && _job.Id == _clickId && _job.Done)
            {
                var doneJob = _job;
                _job = null;
                _uiBusy = false;
                WriteOutputs(DA, doneJob);
                _shownId = doneJob.Id;
                return;
            }
            // Any job still held here belongs to an older click. Flagging it lets the core stop
            // through input.Cancelled, and clearing _job makes its later completion callback find
            // no match.
            if (_job != null) { _job.Cancelled = true; _job = null; _uiBusy = false; }
            // Without a new click nothing is recomputed, even when inputs change, because each
            // early return below also sets _shownId = _clickId.
            if (_shownId >= _clickId)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "等待计算：点击组件上的「计 算」按钮开始排样。");
                return;
            }
            // Licensing gate; on failure the click counts as handled, so the error is not retried
            // until the next click.
            if (!QuateTia.GH_PluginLicenseManager.IsLicensed())
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "插件未激活，请激活插件后使用。"); _shownId = _clickId; return; }
            var curves = new List<Curve>();
            if (!DA.GetDataList(0, curves) || curves.Count == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "没有输入图形。"); _shownId = _clickId; return; }
            var quantities = new List<int>();
            // A single quantity is broadcast to every curve; any other count that differs from the
            // curve count stops with an error.
            if (DA.GetDataList(1, quantities))
            {
                if (quantities.Count != curves.Count)
                {
                    if (quantities.Count == 1)
                        quantities = Enumerable.Repeat(quantities[0], curves.Count).ToList();
                    else
                    { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "数量 Q 与图形 P 数量不一致（应逐项对应，或只接一个值让全体相同）。"); _shownId = _clickId; return; }
                }
            }
            else
                quantities = Enumerable.Repeat(1, curves.Count).ToList();

            // Defaults match the registered defaults and stay in place when a GetData call reads
            // nothing.
            double sheetW = 1220, sheetH = 2440, gap = 2, margin = 0;
            int rotate = 1, timeLimit = 60;
            bool mirror = true, labels = true;
            int labelStyle = 0;
            DA.GetData(2, ref sheetW);
            DA.GetData(3, ref sheetH);
            DA.GetData(4, ref gap);
            DA.GetData(5, ref margin);
            DA.GetData(6, ref rotate);
            DA.GetData(7, ref mirror);
            DA.GetData(8, ref timeLimit);
            DA.GetData(9, ref labels);
            DA.GetData(10, ref labelStyle);
            // Out-of-range styles are clamped, for example 5 becomes 2 and -1 becomes 0.
            if (labelStyle < 0 || labelStyle > 2)
            {
                labelStyle = Math.Max(0, Math.Min(2, labelStyle));
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "编号样式应为 0/1/2，已收敛到有效值。");
            }

            // 参数校验（防御畸形输入，避免排样静默失败或计算爆炸）
            if (sheetW <= 0 || sheetH <= 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "板宽/板长必须大于 0。"); _shownId = _clickId; return; }
            // Negative spacing is raised to 0 with a remark; the upper caps just below are applied
            // silently.
            if (gap < 0 || margin < 0)
            {
                gap = Math.Max(0, gap); margin = Math.Max(0, margin);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "间隙/边距不能为负，已按 0 处理。");
            }
            // 极大 gap 会使零件退化/跳过，这里收敛到合理上限
            if (gap > 100) gap = 100;
            // Margin is capped at 500, just as gap was capped at 100 on the line before.
            if (margin > 500) margin = 500;
            if (rotate < 0 || rotate > 2)
            {
                rotate = Math.Max(0, Math.Min(2, rotate));
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "旋转参数应为 0/1/2，已收敛到有效值。");
            }
            // Negative quantities count as zero in this total, which is checked against both 0 and
            // the 1000-part limit.
            int totalQ = quantities.Sum(q => Math.Max(0, q));
            if (totalQ == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "数量全为 0，没有需要排样的零件。"); _shownId = _clickId; return; }
            if (totalQ > 1000)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "零件总数超过 1000，请减少数量（排样计算量为实例数的平方级）。"); _shownId = _clickId; return; }
            // 旋转朝向数：禁止=1、90°步进=4、自由15°=24
            int rot = rotate == 1 ? 4 : (rotate == 0 ? 1 : 24);
            // Example: free rotation with flipping gives 24 × 2 = 48 orientations, and 300 parts ×
            // 48 = 14400 passes 12000, so only a remark is added and solving goes on.
            int orientations = rot * (mirror ? 2 : 1);
            if (totalQ * orientations > 12000)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "零件数×朝向较多，求解偏慢；建议旋转改用 90°步进 或关闭翻转。");
            // 轮廓离散（在 UI 线程完成）
            double chordTol = Math.Min(0.5, Math.Max(0.05, gap / 4.0));
            // chordTol above is a quarter of the gap held to [0.05, 0.5]: gap 2 gives 0.5, gap 1
            // gives 0.25, gap 0.1 gives 0.05. Quantities here are later replaced by the list that
            // follows the valid curves.
            var input = new NestInput
            {
                SheetW = sheetW, SheetH = sheetH, Gap = gap, Margin = margin,
                Rotate = rotate, Mirror = mirror, TimeLimitSec = timeLimit,
                Quantities = quantities
            };
            // validToOrig maps each accepted polyline index to its original curve index; centroids
            // and labelHeights run parallel to the polylines and are indexed by the core's
            // SourceIndex.
            var validToOrig = new List<int>();
            var centroids = new List<Point3d>();
            var labelHeights = new List<double>();
            for (int i = 0; i < curves.Count; i++)
            {
                Curve c = curves[i];
                double area;
                Point3d centroid;
                Polyline poly = Discretize(c, chordTol, i, out area, out centroid);
                if (poly == null) continue;
                input.Polylines.Add(poly); input.Areas.Add(area);
                validToOrig.Add(i); centroids.Add(centroid);
                Box bb;
                c.GetBoundingBox(Plane.WorldXY, out bb);
                // Label height is one fifth of the shorter bounding-box side, held to [2, 50]: a
                // 100×40 part gets 8, a 600×400 part gets 50.
                labelHeights.Add(Math.Max(2, Math.Min(50, Math.Min(bb.X.Length, bb.Y.Length) / 5)));
            }
            if (input.Polylines.Count == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "没有有效的零件轮廓（需为世界 XY 平面上的闭合曲线）。"); _shownId = _clickId; return; }
            // The core reads quantities by polyline index, so they follow the valid curves only,
            // and the requested total counts only those.
            input.Quantities = validToOrig.Select(i => quantities[i]).ToList();
            // Example: quantities [3,5,2] with curve 1 rejected become [3,2], so the total is 5.
            totalQ = input.Quantities.Sum(q => Math.Max(0, q));

            // The job snapshots every setting and duplicates the curves, nulls included, so
            // original indices still line up. Later edits upstream do not reach a running job.
            var job = new NestJob
            {
                Id = _clickId, Input = input,
                Curves = curves.Select(c => c == null ? null : c.DuplicateCurve()).ToList(),
                ValidToOrig = validToOrig, Centroids = centroids, LabelHeights = labelHeights, Labels = labels, LabelStyle = labelStyle,
                SheetW = sheetW, SheetH = sheetH, Gap = gap, Margin = margin,
                Rotate = rotate, Mirror = mirror, TimeLimit = timeLimit, TotalInstances = totalQ,
                Cancelled = false, Done = false, Result = null, Percent = 0
            };
            // Both closures capture this job rather than _job, so cancelling and progress stay
            // tied to their own run.
            input.Cancelled = () => job.Cancelled;
            input.Progress = p => OnCoreProgress(job, p);

            _job = job;
            _uiBusy = true;
            _uiPct = 0;
            Message = "排样中 0%";
            InvalidateCanvas();
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "排样任务已启动（后台计算，画布不会卡顿；再次点击可取消重算）。");
            // Fire-and-forget: this solve leaves the outputs empty, and the finished job is shown
            // by a later solve.
            System.Threading.Tasks.Task.Run(() => RunJob(job));
        }

        /// <summary>
        /// Runs on a thread-pool thread. An exception becomes a result holding one warning, and
        /// Done is set in finally, so the UI always gets a result before being called back.
        /// </summary>
        private void RunJob(NestJob job)
        {
            try
            {
                job.Result = SheetNestingCore.Nest(job.Input);
            }
            catch (Exception ex)
            {
                job.Result = new NestResult();
                job.Result.Warnings.Add("排样计算异常：" + ex.Message);
            }
            finally { job.Done = true; }
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    // Stale jobs are ignored. A matching job that is not cancelled triggers a
                    // re-solve, which reaches the Done branch of SolveCore because the ids match.
                    if (!object.ReferenceEquals(_job, job)) return;
                    if (job.Cancelled) { _job = null; _uiBusy = false; InvalidateCanvas(); return; }
                    ExpireSolution(true);  // 完成 → 重跑 SolveInstance 输出结果
                }
                catch { }
            }));
        }

        /// <summary>
        /// Every report is stored on the job, but UI updates are throttled. Below 100%, a report
        /// within 80 ms of the last posted one is dropped; 100% is always posted.
        /// </summary>
        private void OnCoreProgress(NestJob job, NestProgress p)
        {
            job.Percent = (int)p.Percent;
            int now = Environment.TickCount;
            if (p.Percent < 100 && now - _lastUiRefreshMs < 80) return; // 节流：80ms 内不重复刷新
            _lastUiRefreshMs = now;
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // Reports from a replaced job are dropped on the UI thread, so they cannot
                // overwrite the new job's percent.
                if (!object.ReferenceEquals(_job, job)) return;
                _uiPct = p.Percent;
                Message = p.Percent >= 100 ? "整理结果…" : string.Format("排样中 {0:0}%", p.Percent);
                InvalidateCanvas();
            }));
        }

        /// <summary>
        /// Repaints the active canvas if there is one; errors are swallowed, since this runs from
        /// callbacks.
        /// </summary>
        private static void InvalidateCanvas()
        {
            try
            {
                var cv = Grasshopper.Instances.ActiveCanvas;
                if (cv != null) cv.Invalidate();
            }
            catch { }
        }

        /// <summary>
        /// Warnings from the core come first, then the outputs. The no-sheet case still sets all
        /// eight outputs to empty so no old data lingers downstream.
        /// </summary>
        private void WriteOutputs(IGH_DataAccess DA, NestJob job)
        {
            var res = job.Result ?? new NestResult();
            foreach (var w in res.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            if (res.Sheets == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "没有可排样的零件。");
                DA.SetDataTree(0, new DataTree<Curve>());
                DA.SetDataList(1, new List<Curve>());
                DA.SetData(2, 0);
                DA.SetData(3, 0.0);
                DA.SetDataList(4, new List<double>());
                DA.SetDataTree(5, new DataTree<int>());
                DA.SetData(6, "板材套裁：无有效零件");
                DA.SetDataTree(7, new DataTree<GeometryBase>());
                Message = "";
                return;
            }
            // A timeout and a finished run with restarts give different remarks; a run with no
            // restarts adds neither.
            if (res.TimedOut)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, string.Format("已达到优化时限 {0}s（完成 {1} 次重排，用时 {2:0.0}s），结果非全局最优。",
                                      job.TimeLimit, res.Restarts, res.ElapsedSeconds));
            else if (res.Restarts > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, string.Format("时限内完成 {0} 次重排（用时 {1:0.0}s）。", res.Restarts, res.ElapsedSeconds));
            if (res.UnplaceableSourceIndices.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, string.Format("{0} 个图形超出板料可用范围未排入（详见警告）。", res.UnplaceableSourceIndices.Count));

            // Sheet frames are spaced by width plus 100: for width 1220 they start at x = 0, 1320,
            // 2640.
            double step = job.SheetW + 100.0;
            var treeCurves = new DataTree<Curve>();
            var treeSrc = new DataTree<int>();
            var treeLabels = new DataTree<GeometryBase>();
            // Padding width comes from the count of all input curves, rejected ones included: with
            // 120 curves, curve index 7 is labelled "008".
            int digits = job.Curves.Count.ToString().Length;
            foreach (var pl in res.Placements)
            {
                // SourceIndex points into the accepted polylines and is mapped back to the
                // original index for the curve copy, the index output and the label text.
                int src = pl.SourceIndex;
                int orig = job.ValidToOrig[src];
                // The original curve is copied and moved with the placement transform, so arcs
                // stay arcs instead of the discretized polyline.
                Curve outCurve = job.Curves[orig].DuplicateCurve();
                outCurve.Transform(pl.Xform);

                var path = new GH_Path(pl.SheetIndex);
                treeCurves.Add(outCurve, path);
                treeSrc.Add(orig, path);

                if (job.Labels && src < job.Centroids.Count)
                {
                    string text = (orig + 1).ToString().PadLeft(digits, '0');
                    // Only the text dot uses the moved centroid directly; the other styles pass
                    // the untransformed centroid and the transform to their helpers.
                    Point3d wc = job.Centroids[src]; wc.Transform(pl.Xform);
                    switch (job.LabelStyle)
                    {
                        case 1: // 面朝相机
                            treeLabels.Add(new TextDot(text, wc) { FontHeight = 16 }, path);
                            break;
                        case 2: // 文字轮廓
                            foreach (Curve lc in CreateLabelOutlines(text, job.Centroids[src], job.LabelHeights[src], pl.Xform))
                                treeLabels.Add(lc, path);
                            break;
                        default: // 标注文字
                            TextEntity te = CreateLabel(text, job.Centroids[src], job.LabelHeights[src], pl.Xform);
                            if (te != null) treeLabels.Add(te, path);
                            break;
                    }
                }
            }

            DA.SetDataTree(0, treeCurves);
            DA.SetDataTree(5, treeSrc);
            DA.SetDataTree(7, treeLabels);

            // One rectangle per used sheet, each offset by i × step along X with height SheetH.
            var boards = new List<Curve>();
            for (int i = 0; i < res.Sheets; i++)
            {
                double ox = i * step;
                boards.Add(new Rectangle3d(Plane.WorldXY, new Interval(ox, ox + job.SheetW), new Interval(0, job.SheetH)).ToNurbsCurve());
            }
            DA.SetDataList(1, boards);
            DA.SetData(2, res.Sheets);
            // Utilisation values are rounded to 2 decimals for output, while the status text shows
            // 1 decimal, for example "3板 78.4%".
            DA.SetData(3, Math.Round(res.UtilPct, 2));
            DA.SetDataList(4, res.SheetUtils.Select(u => Math.Round(u, 2)));
            DA.SetData(6, BuildSummary(res, job));
            Message = string.Format("{0}板 {1:0.0}%", res.Sheets, res.UtilPct);
        }

        /// <summary>单个编号的轮廓线描边（样式 2）：把 Rhino TextEntity 拆成线条曲线，
        /// 随排样图一起输出/刻印（CNC/激光）；烘焙后即成矢量文字。
        /// 拆分优先允许开放曲线，失败再试仅闭合曲线。
        /// </summary>
        private static IEnumerable<Curve> CreateLabelOutlines(string text, Point3d centroid, double height, Transform xform)
        {
            // The text is built at the untransformed centroid, broken into curves, and then each
            // curve gets the placement transform, so the glyphs turn and flip with the part.
            // Tolerance is height/100 with a floor of 0.01: height 8 gives 0.08.
            TextEntity te = CreateLabel(text, centroid, height, Transform.Identity);
            if (te == null) yield break;
            var doc = RhinoDoc.ActiveDoc;
            var style = doc != null ? doc.DimStyles.Current : new DimensionStyle();
            double tol = Math.Max(0.01, height / 100.0);
            Curve[] curves = null;
            try { curves = te.CreateCurves(style, true, 1.0, tol); }
            catch { /* 失败则降级 */ }
            if (curves == null || curves.Length == 0)
                try { curves = te.CreateCurves(style, false, 1.0, tol); }
                catch { /* 无法拆分则输出空 */ }
            // Being an iterator, this body runs only while WriteOutputs enumerates it; invalid
            // pieces are skipped.
            if (curves == null) yield break;
            foreach (var c in curves)
            {
                if (c == null || !c.IsValid) continue;
                c.Transform(xform);
                yield return c;
            }
        }
        /// <summary>编号文字 TextEntity（样式 0/2 用）：Middle+Center，高度 height，平放 XY。</summary>
        private static TextEntity CreateLabel(string text, Point3d centroid, double height, Transform xform)
        {
            // The position comes from the transformed centroid, but the plane always has a world Z
            // normal and default axes, so this text stays flat and upright and does not rotate
            // with the part. Any exception gives null, which callers skip.
            try
            {
                var p = centroid; p.Transform(xform);
                var doc = RhinoDoc.ActiveDoc;
                var style = doc != null ? doc.DimStyles.Current : new DimensionStyle();
                var te = TextEntity.Create(text,
                    new Plane(p, Vector3d.ZAxis), style, false, 0, 0);
                if (te == null) return null;
                te.TextHeight = height;
                te.Justification = TextJustification.Middle | TextJustification.Center;
                return te;
            }
            catch { return null; }
        }

        #region 辅助方法

        /// <summary>轮廓离散为多段线并计算面积与形心；不合格返回 null（写入警告）。</summary>
        private Polyline Discretize(Curve c, double chordTol, int idx, out double area, out Point3d centroid)
        {
            // Null, open and clearly non-XY curves are rejected with a warning. A curve for which
            // TryGetPlane finds no plane passes the plane check.
            area = 0;
            centroid = Point3d.Unset;
            if (c == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, string.Format("图形 {0} 为空，已跳过。", idx)); return null; }
            if (!c.IsClosed) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, string.Format("图形 {0} 不是闭合曲线，已跳过。", idx)); return null; }
            // 后续零件排样平面限定为世界 XY（用 X/Y 平面投影求面）；明显非 XY 平面的直接跳过
            Plane pl;
            // With a plane found within 0.1, its normal must have |Z| within 0.01 of 1, so both
            // up- and down-facing XY curves are accepted.
            if (c.TryGetPlane(out pl, 0.1) && Math.Abs(Math.Abs(pl.Normal.Z) - 1.0) > 0.01)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, string.Format("图形 {0} 不在世界 XY 平面上（忽略 Z 轴竖置/倾斜图形），已跳过。", idx)); return null; }

            Polyline poly;
            // Curves that already are polylines keep their vertices; others are approximated with
            // the chord tolerance derived from the gap.
            if (!c.TryGetPolyline(out poly))
            {
                var pc = c.ToPolyline(chordTol, 0.1, 0.01, 0.0);
                if (pc == null || !pc.TryGetPolyline(out poly))
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, string.Format("图形 {0} 无法离散为多段线，已跳过。", idx)); return null; }
            }
            // The repeated closing point is removed, so a closed square's 5 points become 4
            // distinct vertices.
            if (poly.Count > 1 && poly[0] == poly[poly.Count - 1]) poly.RemoveAt(poly.Count - 1);
            if (poly.Count < 3) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, string.Format("图形 {0} 退化，已跳过。", idx)); return null; }

            // 面积/形心用原始曲线（比离散多边形更准）
            var amp = AreaMassProperties.Compute(c);
            // If the area computation fails, area stays 0 and the centroid falls back to the
            // polyline's bounding-box centre.
            area = amp != null ? amp.Area : 0.0;
            if (amp != null) centroid = amp.Centroid;
            else if (poly.BoundingBox.IsValid) centroid = poly.BoundingBox.Center;
            return poly;
        }

        /// <summary>
        /// Whole numbers print without decimals and others with up to three: 1220 gives "1220", 2.5
        /// gives "2.5", 0.12345 gives "0.123".
        /// </summary>
        private static string Fmt(double v)
        {
            return Math.Abs(v - Math.Round(v)) < 1e-9 ? ((long)Math.Round(v)).ToString() : v.ToString("0.###");
        }

        /// <summary>
        /// Builds one line of fields joined by ｜. The part field shows placed/requested with the
        /// count of parts too large for a sheet only when not all were placed.
        /// </summary>
        private static string BuildSummary(NestResult r, NestJob job)
        {
            string rot = job.Rotate == 0 ? "禁止" : (job.Rotate == 1 ? "90°步进" : "自由15°");
            string part = r.Placements.Count == job.TotalInstances
                ? string.Format("零件 {0} 件", r.Placements.Count)
                : string.Format("零件 {0}/{1} 件（{2} 件超板未排入）", r.Placements.Count, job.TotalInstances, r.UnplaceableSourceIndices.Count);
            return string.Format("板料 {0}×{1}mm × {2} 张 ｜ {3} ｜ 利用率 {4:0.0}% ｜ ",
                                 Fmt(job.SheetW), Fmt(job.SheetH), r.Sheets, part, r.UtilPct) +
                   string.Format("间隙 {0}mm 边距 {1}mm ｜ 旋转 {2} 翻转{3} ｜ 重排 {4} 次",
                                 Fmt(job.Gap), Fmt(job.Margin), rot, job.Mirror ? "开" : "关", r.Restarts) +
                   (r.TimedOut ? "（达时限）" : "");
        }

        #endregion

        /// <summary>
        /// The fixed id ties saved definitions to this component; changing it would make existing
        /// files lose it.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("0d376c12-272f-4776-a284-93f8ae5747bf"); }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return SELTETEC.Properties.Resources.draritra_bctc; }
        }

        /// <summary>点击按钮驱动的排样任务。</summary>
        private sealed class NestJob
        {
            /// <summary>
            /// Click id this job was started for; SolveCore compares it with _clickId to tell
            /// current results from stale ones.
            /// </summary>
            public long Id;
            public NestInput Input;
            public List<Curve> Curves;                // 输入曲线副本（烘焙用，UI 线程独占读）
            /// <summary>
            /// Same mapping as validToOrig in SolveCore; Centroids and LabelHeights are indexed the
            /// same way.
            /// </summary>
            public List<int> ValidToOrig;
            public List<Point3d> Centroids;
            public List<double> LabelHeights;
            public bool Labels;                       // 输出编号
            public int LabelStyle;                    // 0=标注文字 1=面朝相机 2=轮廓
            public double SheetW, SheetH, Gap, Margin;
            public int Rotate, TimeLimit;
            public bool Mirror;
            public int TotalInstances;                // 输入零件总数（含超板未排入）
            /// <summary>
            /// The volatile fields are written by the worker or by the UI thread and read by the
            /// other.
            /// </summary>
            public volatile int Percent;              // 0..100
            public volatile bool Cancelled;           // 取消时间接停算
            public volatile bool Done;
            public NestResult Result;                 // 非 UI 产出；UI 线程烘焙
        }

        /// <summary>板材套裁组件属性：画布按钮（计 算）。</summary>
        private class SheetNestAttributes : GH_ComponentAttributes
        {
            /// <summary>
            /// The component this button drives, through TriggerCompute, IsBusy and ProgressPct.
            /// </summary>
            private readonly SheetNesting _owner;
            private RectangleF _btnRect;
            private bool _hover;

            public SheetNestAttributes(SheetNesting owner) : base(owner) { _owner = owner; }

            /// <summary>
            /// ComputeButton.Layout returns the enlarged component bounds and the button rectangle,
            /// in that order.
            /// </summary>
            protected override void Layout()
            {
                base.Layout();
                var lay = ComputeButton.Layout(Bounds);
                Bounds = lay.Item1;
                _btnRect = lay.Item2;
            }
            /// <summary>
            /// A left click released inside the button starts a new run, even while one is busy,
            /// and the previous job is cancelled.
            /// </summary>
            public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                if (e.Button == MouseButtons.Left && _btnRect.Contains(e.CanvasLocation))
                { _owner.TriggerCompute(); return GH_ObjectResponse.Handled; }
                return base.RespondToMouseUp(sender, e);
            }
            public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // Hover is off while busy, and the canvas repaints only when the hover state
                // changes.
                bool h = !_owner.IsBusy && _btnRect.Contains(e.CanvasLocation);
                if (h != _hover) { _hover = h; sender.Invalidate(); }
                return base.RespondToMouseMove(sender, e);
            }
            public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // 双击按钮不打开属性面板（避免误开/重复点击）
                if (_btnRect.Contains(e.CanvasLocation)) return GH_ObjectResponse.Handled;
                return base.RespondToMouseDoubleClick(sender, e);
            }
            /// <summary>
            /// The button is drawn over the base component only on the Objects channel, as a
            /// progress bar while a job is running.
            /// </summary>
            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                base.Render(canvas, graphics, channel);
                if (channel != GH_CanvasChannel.Objects) return;
                if (_owner.IsBusy) ComputeButton.RenderProgress(graphics, _btnRect, _owner.ProgressPct);
                else ComputeButton.Render(graphics, _btnRect, _hover);
            }
        }
    }
}
