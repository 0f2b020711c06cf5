/*
 * Packs closed 2D outlines onto rectangular sheets and returns one transform per placed copy. Nest
 * converts millimetres to integer micrometres, and BuildParts cleans each outline with a Clipper
 * union and drops outlines judged to be holes. It also precomputes each allowed rotation and
 * mirror as an integer path plus a clearance polygon grown by half the gap. Copies are expanded by
 * quantity, then NestOnce places them greedily bottom-left: FindBest tries each orientation at
 * anchors from Candidates, and Feasible rejects any clearance overlap. Four fixed orderings run
 * first, then seeded random shuffles until time, cancellation, the restart cap or an area-based
 * sheet bound stops them. BuildOutput maps the pass that Better ranks best to NestPlacement
 * transforms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Clipper2Lib;
using Rhino.Geometry;

namespace RenroVo
{
    // ---------------------------------------------------------------
    // SheetNestingCore: clean -> hole detection -> orientations
    // (rotation + optional mirror) -> ClipperOffset clearance
    // -> greedy placement over sheets with randomized restarts.
    // ---------------------------------------------------------------

    public class NestInput
    {
        // 每个零件一条闭合边界
        public List<Polyline> Polylines = new List<Polyline>();
        // 可选：每条边界的面积 mm²（缺省时按多段线计算）
        public List<double> Areas = new List<double>();
        /// <summary>
        /// Indexed by source polyline index; Nest treats a missing entry as 1 and a negative one as
        /// 0.
        /// </summary>
        public List<int> Quantities = new List<int>();
        public double SheetW = 1220.0;
        public double SheetH = 2440.0;
        /// <summary>
        /// Applied on all four sides, so the usable width is SheetW minus twice Margin.
        /// </summary>
        public double Margin;
        /// <summary>
        /// Each part's clearance polygon is grown outward by half of Gap, so two clearances that do
        /// not overlap keep their parts about Gap apart.
        /// </summary>
        public double Gap = 2.0;
        // 0 = no rotation, 1 = 0/90/180/270, 2+ = full 0..360 on a 15 deg grid
        public int Rotate = 1;
        /// <summary>
        /// When true, every angle is also tried with the outline flipped in Y, doubling the
        /// orientation count.
        /// </summary>
        public bool Mirror = true;
        // Wall-clock seconds for the randomized-restart optimization loop
        public double TimeLimitSec = 60.0;
        // Cooperative progress + cancellation
        public Action<NestProgress> Progress;
        /// <summary>
        /// Polled between passes; Nest treats an exception thrown here as not cancelled.
        /// </summary>
        public Func<bool> Cancelled;
    }

    public class NestPlacement
    {
        public int SourceIndex;    // 原始多段线 polylines 下标
        public int OrientationIndex; // orients 下标（调试用）
        public int SheetIndex;     // 主板号（0 起）
        public double X;           // 落板坐标 X
        public double Y;           // 落板坐标 Y
        /// <summary>
        /// Maps the original polyline coordinates into the layout, where sheet k sits at an X
        /// offset of k times (SheetW + 100).
        /// </summary>
        public Transform Xform;    // 平移 × 朝向变换 × 归一化
    }

    public class NestResult
    {
        public int Sheets;
        /// <summary>
        /// Total real area of placed parts divided by Sheets times the full SheetW × SheetH area,
        /// margins included.
        /// </summary>
        public double UtilPct;
        public List<NestPlacement> Placements = new List<NestPlacement>();
        public List<double> SheetUtils = new List<double>();
        /// <summary>
        /// Only parts too large for the usable area in every orientation land here; degenerate or
        /// hole outlines get just a warning.
        /// </summary>
        public List<int> UnplaceableSourceIndices = new List<int>();
        public List<string> Warnings = new List<string>();

        // 性能
        public bool TimedOut;
        /// <summary>
        /// Counts random-shuffle passes only, not the four baseline orderings.
        /// </summary>
        public int Restarts;
        public double ElapsedSeconds;
    }

    public sealed class NestProgress
    {
        public string Phase;
        /// <summary>
        /// With a positive time budget, baseline passes cover 0–15 and restarts cover 15–100,
        /// scaled by elapsed time over budget.
        /// </summary>
        public double Percent;   // 0..100
        /// <summary>
        /// Baseline passes plus restarts, so it reads 4 + Restarts once the baseline is done.
        /// </summary>
        public int Passes;       // 完成的排样轮数
        public int BestSheets;
        public double BestUtil;  // 0..100
    }

    // -- internal model -------------------------------------------------

    internal class NestOrient
    {
        /// <summary>
        /// Part size in micrometres; the part box always starts at (0,0) in its local frame.
        /// </summary>
        public long W, H;     // 零件 AABB（不含间隙）
        /// <summary>
        /// Lower-left corner of the clearance box relative to the part box; with gap 2000 µm it is
        /// about (-1000, -1000).
        /// </summary>
        public long COx, COy; // Clearance AABB (做热点起算)
        public long CW, CH;
        /// <summary>
        /// Stored in the same local frame as the part path, before any translation onto a sheet.
        /// </summary>
        public Clipper2Lib.Paths64 Clearance; // 保守 = 零件 + 间隙/2
        public Transform Local;               // 板内相对归一化坐标的变换（镜像 + 旋转 + 包围盒归零）
        public double MmW, MmH;               // 用户单位尺寸
    }

    internal class NestPart
    {
        public int SourceIndex;      // 原始多段线下标
        public double RealArea;      // 真实几何面积（与是否排样无关）
        public Transform Normalize;  // 原始坐标 -> 归一化坐标
        public List<NestOrient> Orients = new List<NestOrient>();
        // 排序键（取首个朝向）
        public double SortArea;
        public double SortW;
        public double SortH;
        public double SortPerim;
    }

    internal class NestPass
    {
        public int Sheets;
        public double UtilPct;
        /// <summary>
        /// Micrometres; measures part boxes, not clearance, and Better uses it only when sheet
        /// counts tie.
        /// </summary>
        public long LastMaxY;   // pass 中最后一张板的最大 Y，作为第二排序键
        /// <summary>
        /// These lists run in parallel: index i in each describes one placed copy.
        /// </summary>
        public List<int> Part = new List<int>();      // 零件下标
        public List<int> Orient = new List<int>();    // 朝向下标
        public List<int> Sheet = new List<int>();     // 板号
        public List<long> Px = new List<long>();      // 平移 X（整数 Clipper 坐标）
        public List<long> Py = new List<long>();      // 平移 Y
    }

    internal sealed class NestPlaced
    {
        /// <summary>
        /// Already translated to its sheet position; T is the minimum Y and B the maximum Y of its
        /// bounds.
        /// </summary>
        public Paths64 Clearance;
        public long L, T, R, B; // Clearance AABB
    }

    // -- core -----------------------------------------------------------

    public static class SheetNestingCore
    {
        // ---- 常量 ----
        private const double Scale = 1000.0;        // 1 mm → µm
        /// <summary>
        /// 1 mm² is 1,000,000 µm², so this rejects cleaned outlines under 0.1 mm².
        /// </summary>
        private const long MinAreaUm2 = 100000L;    // 清洗后面积阈值（0.1 mm²）
        /// <summary>
        /// Largest allowed deviation when rounded offset corners are flattened into segments.
        /// </summary>
        private const long ArcTolUm = 25L;          // Clipper 弧容差（µm）= 25 µm ≈ 0.025 mm
        private const int MaxRestarts = 200;        // 永远不需要这么多，兜底
        /// <summary>
        /// TimeLimitSec is clamped into 0..120 seconds.
        /// </summary>
        private const double MaxSeconds = 120.0;    // 单次求解时间硬顶
        /// <summary>
        /// A restart that improves the best pass and reaches this utilisation ends the loop early.
        /// </summary>
        private const double EarlyStopUtil = 99.5;  // 同样板数下的提前收手阈值

        public static NestResult Nest(NestInput input)
        {
            NestResult r = new NestResult();
            // Null input or no polylines yields an empty result with no warnings.
            if (input == null || input.Polylines.Count == 0) return r;

            // -- 坐标域：mm → µm 整数 --
            long sheetW = (long)Math.Round(Math.Max(1.0, input.SheetW) * Scale);
            long sheetH = (long)Math.Round(Math.Max(1.0, input.SheetH) * Scale);
            long margin = (long)Math.Round(Math.Max(0.0, input.Margin) * Scale);
            long gap = (long)Math.Round(Math.Max(0.0, input.Gap) * Scale);
            long availW = sheetW - 2 * margin;
            long availH = sheetH - 2 * margin;
            if (availW <= 0 || availH <= 0)
            {
                r.Warnings.Add("边距过大：板料可用范围为空。");
                return r;
            }
            // Fires only for a gap of exactly 1 µm, the one positive value whose integer half is
            // zero.
            if (gap > 0 && (gap / 2) == 0)
                r.Warnings.Add("间隙小于 0.002mm，实际按 0 处理。");

            // -- 1. 零件准备 --
            List<NestPart> parts = BuildParts(input, gap, r);
            if (parts.Count == 0) return r;
            // 剔除任何朝向都装不进可用区的零件
            List<NestPart> fitParts = new List<NestPart>();
            foreach (NestPart p in parts)
            {
                // Fit is tested on the part box without clearance, matching the bounds check in
                // FindBest.
                if (p.Orients.Any(o => o.W <= availW && o.H <= availH))
                    fitParts.Add(p);
                else
                {
                    r.UnplaceableSourceIndices.Add(p.SourceIndex);
                    r.Warnings.Add(string.Format(
                        "图形 {0} 在所有允许朝向下都超出板料可用范围，已跳过。", p.SourceIndex));
                }
            }
            if (fitParts.Count == 0) return r;

            // -- 2. 展开实例 --
            int[] qty = new int[fitParts.Count];
            int total = 0;
            int truncated = 0;
            for (int i = 0; i < fitParts.Count; i++)
            {
                int want = fitParts[i].SourceIndex < input.Quantities.Count
                    ? input.Quantities[fitParts[i].SourceIndex] : 1;
                if (want < 0) want = 0;
                qty[i] = want;
                total += want;
            }
            // Quantities are kept in fitParts order until 1000 copies are used; quantities 600 and
            // 600 become 600 and 400, with 200 cut.
            if (total > 1000)
            {
                // 性能上限：超出部分截断并警告。
                int remain = 1000;
                for (int i = 0; i < qty.Length; i++)
                {
                    int kept = Math.Min(qty[i], remain);
                    truncated += (qty[i] - kept);
                    qty[i] = kept;
                    remain -= kept;
                }
                r.Warnings.Add("零件总数超过 1000，已截断（排样计算量为实例数的平方级）。");
            }
            // Each entry is a fitParts index, repeated once per requested copy.
            var instances = new List<int>(); // 元素 = parts 下标
            for (int i = 0; i < fitParts.Count; i++)
                for (int dup = 0; dup < qty[i]; dup++)
                    instances.Add(i);
            if (instances.Count == 0) return r;

            // Uses the raw input sizes, not the clamped micrometre ones, and includes the margins.
            double sheetArea = input.SheetW * input.SheetH; // mm²
            double totalReal = 0;
            for (int i = 0; i < fitParts.Count; i++)
                totalReal += fitParts[i].RealArea * qty[i];
            // Fewest sheets the real area could fit on: 5.3 sheets' worth gives 6; the 1e-9 keeps
            // an exact 3.0 from rounding up to 4, and the result is never below 1.
            int lowerBound = Math.Max(1, (int)Math.Ceiling(totalReal / sheetArea - 1e-9));

            // -- 3. 优化循环（受时间预算约束的随机重启）--
            Stopwatch sw = Stopwatch.StartNew();
            // Starting one second back keeps the throttle from holding back the first report.
            long lastReportMs = -1000;
            string lastPhase = null;
            NestPass best = null;

            // 进度回调最小间隔 100ms（同一阶段内）。
            Action<string, double, int, bool> report = (phase, pct, passes, force) =>
            {
                if (input.Progress == null) return;
                long nowMs = sw.ElapsedMilliseconds;
                // Throttling applies only within one phase; a phase change or force always gets
                // through.
                if (!force && nowMs - lastReportMs < 100 && phase == lastPhase) return;
                lastReportMs = nowMs;
                lastPhase = phase;
                NestProgress p = new NestProgress
                {
                    Phase = phase,
                    Percent = Math.Max(0.0, Math.Min(100.0, pct)),
                    Passes = passes
                };
                if (best != null)
                {
                    p.BestSheets = best.Sheets;
                    p.BestUtil = best.UtilPct;
                }
                try { input.Progress(p); } catch { /* 进度回调异常不能打断求解 */ }
            };

            Func<bool> cancelled = () =>
            {
                try { return input.Cancelled != null && input.Cancelled(); }
                catch { return false; }
            };

            report("准备", 0.0, 0, true);

            // A zero budget means only the four baseline passes run, and their progress spans
            // 0–100.
            double budget = Math.Min(Math.Max(0.0, input.TimeLimitSec), MaxSeconds);
            double basePct = budget > 0 ? 15.0 : 100.0;
            // Keys are negated to get descending order; ties fall back to the fitParts index, so
            // copies of one part stay together.
            var okeys = new List<List<int>>
            {
                Order(instances, fitParts, p => -p.SortArea), // area desc
                Order(instances, fitParts, p => -p.SortH),    // height desc
                Order(instances, fitParts, p => -p.SortW),    // width desc
                Order(instances, fitParts, p => -p.SortPerim) // perimeter desc
            };
            for (int i = 0; i < okeys.Count; i++)
            {
                // The first ordering always runs, even when cancelled, so a baseline pass exists.
                if (i > 0 && cancelled()) break;
                NestPass pass = NestOnce(okeys[i], fitParts, sheetW, sheetH, margin, sheetArea);
                if (best == null || Better(pass, best)) best = pass;
                report("基线", (i + 1) / (double)okeys.Count * basePct, i + 1, false);
            }
            if (best == null) return r;

            r.Restarts = 0;
            bool earlyStop = false;
            // Restarts run only with a positive budget, a baseline above the lower bound, more
            // than three copies and no cancellation.
            if (budget > 0 && best.Sheets > lowerBound && instances.Count > 3 && !cancelled())
            {
                // The fixed seed repeats the same shuffle sequence, but how many restarts fit
                // depends on elapsed time.
                var rng = new Random(12345);
                while (!cancelled() && sw.Elapsed.TotalSeconds < budget && r.Restarts < MaxRestarts)
                {
                    NestPass pass = NestOnce(Shuffle(instances, rng), fitParts, sheetW, sheetH, margin, sheetArea);
                    r.Restarts++;

                    if (Better(pass, best))
                    {
                        best = pass;
                        // Reaching the area lower bound cannot be beaten on sheet count, so the
                        // loop stops.
                        if (best.Sheets <= lowerBound || best.UtilPct >= EarlyStopUtil)
                        {
                            earlyStop = true;
                            break;
                        }
                    }
                    // Elapsed time can pass the budget slightly here; report clamps the percent to
                    // 100.
                    report("优化", basePct + (100.0 - basePct) * sw.Elapsed.TotalSeconds / budget,
                        4 + r.Restarts, false);
                }
            }

            // TimedOut 必须反映"时间不够导致少排一张可优化"，而不是任何非空重启。
            r.TimedOut = !earlyStop && budget > 0 && best.Sheets > lowerBound
                         && sw.Elapsed.TotalSeconds >= budget && !cancelled();
            // Stopping on the restart cap or on cancellation leaves TimedOut false.
            r.ElapsedSeconds = sw.Elapsed.TotalSeconds;
            report("完成", 100.0, 4 + r.Restarts, true);

            // -- 4. 输出映射 --
            BuildOutput(best, fitParts, input, sheetArea, r);

            return r;
        }

        // ------------------------------------------------------------
        // 1. 零件准备：清洗 / 孔洞判定 / 角度与镜像枚举 / 保守间隙
        // ------------------------------------------------------------
        private static List<NestPart> BuildParts(NestInput input, long gap, NestResult result)
        {
            int n = input.Polylines.Count;
            // 1. 清洗为 Clipper 路径并评估
            bool[] usable = new bool[n];
            Paths64[] cPaths = new Paths64[n];
            long[][] bbox = new long[n][];   // [minX,minY,maxX,maxY] µm
            Transform[] normalize = new Transform[n];
            List<double[]>[] normPts = new List<double[]>[n];
            double[] realArea = new double[n];
            for (int i = 0; i < n; i++)
            {
                Polyline pl = input.Polylines[i];
                if (pl == null || pl.Count < 3)
                {
                    result.Warnings.Add(string.Format("图形 {0} 退化（少于 3 个顶点），已跳过。", i));
                    continue;
                }
                Polyline work = new Polyline();
                foreach (Point3d pt in pl) work.Add(pt);
                // A closing point equal to the first is dropped, so a closed triangle given as
                // four points keeps three.
                if (work.Count > 1 && work[0] == work[work.Count - 1])
                    work.RemoveAt(work.Count - 1);
                if (work.Count < 3)
                {
                    result.Warnings.Add(string.Format("图形 {0} 退化，已跳过。", i));
                    continue;
                }

                // A supplied area overrides the shoelace area but only feeds utilisation; geometry
                // still comes from the polyline.
                double realAreaMm2 = i < input.Areas.Count ? input.Areas[i] : PolylineArea(work);
                if (realAreaMm2 < 1e-9)
                {
                    result.Warnings.Add(string.Format("图形 {0} 面积为零，已跳过。", i));
                    continue;
                }

                Paths64 sub = new Paths64();
                Path64 path = new Path64();
                foreach (Point3d p in work)
                    path.Add(new Point64((long)Math.Round(p.X * Scale), (long)Math.Round(p.Y * Scale)));
                sub.Add(path);
                // A NonZero union resolves self-intersections and may return several paths; the
                // hole test below reads only the first.
                Paths64 solution = Clipper.Union(sub, FillRule.NonZero);
                if (solution.Count == 0)
                {
                    result.Warnings.Add(string.Format("图形 {0} 自交或退化，清洗后为空，已跳过。", i));
                    continue;
                }
                BoundsOf(solution, out long minX, out long minY, out long maxX, out long maxY);
                // Checks the cleaned area in µm² against MinAreaUm2, along with a non-zero width
                // and height.
                if (maxX - minX <= 0 || maxY - minY <= 0 || Math.Abs(Clipper.Area(solution)) < MinAreaUm2)
                {
                    result.Warnings.Add(string.Format("图形 {0} 面积过小，已跳过。", i));
                    continue;
                }

                usable[i] = true;
                cPaths[i] = solution;
                bbox[i] = new[] { minX, minY, maxX, maxY };
                realArea[i] = realAreaMm2;

                // 归一化后的原始坐标点集（mm），供朝向枚举使用：
                // 归一化到左下原点、镜像作用于归一化点、一次旋转后再取包围盒
                Point3d pre = work.BoundingBox.Min;
                normalize[i] = Transform.Translation(-pre.X, -pre.Y, 0);
                var pts = new List<double[]>(work.Count);
                foreach (Point3d p in work)
                    pts.Add(new[] { p.X - pre.X, p.Y - pre.Y });
                normPts[i] = pts;
            }

            // 2. 孔洞判定：bbox(A) 严格位于 bbox(B) 内，且 A 的首点不在 B 的外轮廓之外
            bool[] isHole = new bool[n];
            // Outline A counts as a hole if its box lies strictly inside B's box and the first
            // vertex of A's first cleaned path is inside or on B's first path; one such B is
            // enough.
            for (int a = 0; a < n; a++)
            {
                if (!usable[a]) continue;
                for (int b = 0; b < n; b++)
                {
                    if (a == b || !usable[b]) continue;
                    if (bbox[a][0] > bbox[b][0] && bbox[a][2] < bbox[b][2] &&
                        bbox[a][1] > bbox[b][1] && bbox[a][3] < bbox[b][3] &&
                        Clipper.PointInPolygon(cPaths[a][0][0], cPaths[b][0]) != PointInPolygonResult.IsOutside)
                    {
                        isHole[a] = true;
                        result.Warnings.Add(string.Format(
                            "图形 {0} 位于图形 {1} 内部，判定为孔洞，不参与排样。", a, b));
                        break;
                    }
                }
            }

            // 3. 允许的角度与镜像
            double[] angles = input.Rotate == 0
                ? new[] { 0.0 }
                : input.Rotate == 1
                    ? new[] { 0.0, 90.0, 180.0, 270.0 }
                    : Enumerable.Range(0, 24).Select(k => k * 15.0).ToArray(); // 全 0–360°，15° 网格
            int mirrorPasses = input.Mirror ? 2 : 1;

            // 4. 构建朝向
            var parts = new List<NestPart>();
            for (int src = 0; src < n; src++)
            {
                if (!usable[src] || isHole[src]) continue;
                List<double[]> pts = normPts[src];
                var part = new NestPart { SourceIndex = src, RealArea = realArea[src], Normalize = normalize[src] };

                // Unmirrored angles come first, then mirrored ones; Rotate 1 with Mirror gives
                // eight orientations, index 4 being mirrored 0°.
                for (int m = 0; m < mirrorPasses; m++)
                {
                    bool mir = m == 1;
                    foreach (double ang in angles)
                    {
                        NestOrient o = BuildOrientation(pts, mir, ang, gap);
                        if (o != null) part.Orients.Add(o);
                    }
                }
                if (part.Orients.Count == 0)
                {
                    result.Warnings.Add(string.Format("图形 {0} 无法生成有效朝向，已跳过。", src));
                    continue;
                }
                NestOrient o0 = part.Orients[0];
                part.SortW = o0.MmW;
                part.SortH = o0.MmH;
                part.SortArea = o0.MmW * o0.MmH;
                part.SortPerim = 2.0 * (o0.MmW + o0.MmH);
                parts.Add(part);
            }
            return parts;
        }

        // 归一化点集 → 旋转（可选镜像）+ 整数化 + 包围盒归零 + 保守间隙
        private static NestOrient BuildOrientation(List<double[]> normPts, bool mirror, double angleDeg, long gap)
        {
            double rad = angleDeg * Math.PI / 180.0;
            double cs = Math.Cos(rad), sn = Math.Sin(rad);

            double rotMinX = double.MaxValue, rotMinY = double.MaxValue;
            var rotated = new List<double[]>(normPts.Count);
            foreach (double[] pt in normPts)
            {
                double px = pt[0];
                // Y is flipped before rotating, the same order Local composes MirrorY and
                // RotationZ.
                double py = mirror ? -pt[1] : pt[1];
                double rx = px * cs - py * sn;
                double ry = px * sn + py * cs;
                if (rx < rotMinX) rotMinX = rx;
                if (ry < rotMinY) rotMinY = ry;
                rotated.Add(new[] { rx, ry });
            }

            // 平移到第一象限原点后取整
            Path64 path = new Path64();
            // The point that set rotMinX or rotMinY maps exactly to zero, so the part box starts
            // at the origin.
            foreach (var rp in rotated)
                path.Add(new Point64(
                    (long)Math.Round((rp[0] - rotMinX) * Scale),
                    (long)Math.Round((rp[1] - rotMinY) * Scale)));
            BoundsOf(new Paths64 { path }, out long minX, out long minY, out long maxX, out long maxY);
            if (maxX - minX <= 0 || maxY - minY <= 0) return null; // 退化（归一化已避免单点，保险起见保留）

            if (minX != 0 || minY != 0)
            {
                // 包围盒归零：让零件 AABB 的左下角正好落在 (0,0)
                Path64 shifted = new Path64();
                foreach (Point64 p in path)
                    shifted.Add(new Point64(p.X - minX, p.Y - minY));
                path = shifted;
            }

            long w = maxX - minX, h = maxY - minY;
            Paths64 clearance;
            if (gap > 0)
            {
                // Round 连接，向外膨胀 gap/2
                var co = new ClipperOffset(miterLimit: 2.0, arcTolerance: ArcTolUm);
                co.AddPath(path, JoinType.Round, EndType.Polygon);
                clearance = new Paths64();
                // The offset amount is half the gap in micrometres: gap 2000 grows the outline by
                // 1000 on every side with rounded corners.
                co.Execute(gap / 2.0, clearance);
                if (clearance.Count == 0) return null;
            }
            else
            {
                // With no gap the clearance is the part polygon itself, so parts may touch but not
                // overlap.
                clearance = new Paths64 { new Path64(path) };
            }
            // With gap 2000 this gives COx near -1000 and CW near W + 2000, which Candidates and
            // Feasible use.
            BoundsOf(clearance, out long cMinX, out long cMinY, out long cMaxX, out long cMaxY);

            // 板内相对归一化坐标的变换：镜像（绕归一化原点）→ 旋转 → 包围盒归零
            Transform local = mirror ? MirrorY() : Transform.Identity;
            local = RotationZ(rad) * local;
            local = Transform.Translation(-rotMinX, -rotMinY, 0) * local;

            return new NestOrient
            {
                W = w, H = h,
                COx = cMinX, COy = cMinY, CW = cMaxX - cMinX, CH = cMaxY - cMinY,
                Clearance = clearance,
                Local = local,
                MmW = w / Scale, MmH = h / Scale
            };
        }

        // ------------------------------------------------------------
        // 2. 优化循环：排序 / 随机重启
        // ------------------------------------------------------------
        private static List<int> Order(List<int> instances, List<NestPart> parts, Func<NestPart, double> key)
        {
            // Ties are broken by fitParts index, so these orderings do not vary between runs.
            return instances.OrderBy(k => key(parts[k])).ThenBy(k => k).ToList();
        }

        /// <summary>
        /// Fisher–Yates shuffle on a copy; the instances list passed in is left unchanged.
        /// </summary>
        private static List<int> Shuffle(List<int> list, Random rng)
        {
            var a = new List<int>(list);
            for (int i = a.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int t = a[i]; a[i] = a[j]; a[j] = t;
            }
            return a;
        }

        /// <summary>
        /// Fewer sheets wins, then a lower top edge on the last sheet; exact ties keep the existing
        /// best, and UtilPct is never compared.
        /// </summary>
        private static bool Better(NestPass a, NestPass b)
        {
            if (a.Sheets != b.Sheets) return a.Sheets < b.Sheets;
            return a.LastMaxY < b.LastMaxY;
        }

        /// <summary>
        /// Only the current sheet's placements are kept, so once a new sheet starts, earlier sheets
        /// are never filled again.
        /// </summary>
        private static NestPass NestOnce(List<int> order, List<NestPart> parts,
            long sheetW, long sheetH, long margin, double sheetArea)
        {
            var pass = new NestPass();
            var placed = new List<NestPlaced>();    // 当前主板上已放零件（Clearance 域）
            int curSheet = 0;
            double util = 0;

            foreach (int pi in order)
            {
                NestPart part = parts[pi];
                var best = FindBest(part, placed, sheetW, sheetH, margin);
                if (best.Item1 < 0)
                {
                    // 放不下：开新主板
                    curSheet++;
                    placed.Clear();
                    best = FindBest(part, placed, sheetW, sheetH, margin);
                    // On an empty sheet the (margin, margin) anchor is tried, so this fails only
                    // if no orientation fits the usable area; the copy is then dropped from the
                    // pass.
                    if (best.Item1 < 0)
                    {
                        // 兜底：回退板号并跳过
                        curSheet--;
                        continue;
                    }
                }

                int orientIdx = best.Item1;
                CommitPlacement(pass, pi, part, orientIdx, curSheet, best.Item2, best.Item3, placed);
                util += part.RealArea;
            }

            // Sheet count is the highest sheet index used plus one, and zero when nothing was
            // placed.
            pass.Sheets = pass.Sheet.Count == 0 ? 0 : pass.Sheet.Max() + 1;
            // Parts totalling 1,488,400 mm² on one 1220 × 2440 sheet (2,976,800 mm²) give 50%.
            if (pass.Sheets > 0) pass.UtilPct = util / (pass.Sheets * sheetArea) * 100.0;

            // 第二排序键：最后一张主板上零件的最大 Y
            long maxY = 0;
            for (int i = 0; i < pass.Sheet.Count; i++)
            {
                if (pass.Sheet[i] != pass.Sheets - 1) continue;
                NestOrient o = parts[pass.Part[i]].Orients[pass.Orient[i]];
                // Uses the part height, not the clearance box, to find the top edge.
                long y = pass.Py[i] + o.H;
                if (y > maxY) maxY = y;
            }
            pass.LastMaxY = maxY;
            return pass;
        }

        // 返回 (orientIndex, x, y)；orientIndex = -1 表示当前主板塞不进去
        private static Tuple<int, long, long> FindBest(NestPart part, List<NestPlaced> placed,
            long sheetW, long sheetH, long margin)
        {
            long availW = sheetW - 2 * margin;
            long availH = sheetH - 2 * margin;
            int bestOri = -1;
            long bestX = 0, bestY = 0;

            for (int oi = 0; oi < part.Orients.Count; oi++)
            {
                NestOrient o = part.Orients[oi];
                // Skips orientations larger than the usable area before any anchors are built.
                if (o.W > availW || o.H > availH) continue;

                // 热点：板料边距角点，以及新零件 Clearance 角贴在已放零件 Clearance 角上的位置
                var cand = new List<KeyValuePair<long, long>>(Candidates(o, placed, margin, availW, availH));
                cand.Sort((a, b) => a.Value != b.Value ? a.Value.CompareTo(b.Value) : a.Key.CompareTo(b.Key));

                foreach (var top in cand)
                {
                    long px = top.Key, py = top.Value;
                    // Anchors can land below the margin or go negative because clearance offsets
                    // are subtracted, so they are dropped here.
                    if (px < margin || py < margin) continue;
                    // Bounds use the part size, not clearance, so a clearance band may extend into
                    // the margin or past the sheet edge.
                    if (px + o.W > sheetW - margin || py + o.H > sheetH - margin) continue;
                    if (!Feasible(o, px, py, placed)) continue;

                    // 每个朝向只取按 (Y, X) 升序的首个可行热点，再与当前最优比较
                    if (bestOri < 0 || py < bestY || (py == bestY && px < bestX))
                    {
                        bestOri = oi; bestX = px; bestY = py;
                    }
                    break;
                }
            }
            return new Tuple<int, long, long>(bestOri, bestX, bestY);
        }

        // 候选锚点（已去重）
        private static IEnumerable<KeyValuePair<long, long>> Candidates(NestOrient o,
            List<NestPlaced> placed, long margin, long availW, long availH)
        {
            // The method is a lazy iterator; FindBest copies its output into a list before sorting
            // it.
            var seen = new HashSet<KeyValuePair<long, long>>();
            seen.Add(new KeyValuePair<long, long>(margin, margin));
            yield return new KeyValuePair<long, long>(margin, margin);

            long[] kXs = { o.COx, o.COx + o.CW };
            long[] kYs = { o.COy, o.COy + o.CH };
            foreach (NestPlaced c in placed)
            {
                long[] cXs = { c.L, c.R };
                long[] cYs = { c.T, c.B };
                for (int i = 0; i < 4; i++)
                {
                    // i & 1 picks L or R and i >> 1 picks T or B, covering the four corners.
                    long cx = cXs[i & 1];
                    long cy = cYs[i >> 1];
                    for (int k = 0; k < 4; k++)
                    {
                        // With a placed R of 51000 and COx of -1000, k = 0 gives px 52000, putting
                        // the new clearance's left edge at 51000.
                        long px = cx - kXs[k & 1];
                        long py = cy - kYs[k >> 1];
                        // Anchors beyond the usable area's far side (margin + usable width or
                        // height) are dropped early; anchors below the margin or whose part
                        // crosses the far edge are still rejected by FindBest.
                        if (px > margin + availW || py > margin + availH) continue;
                        var key = new KeyValuePair<long, long>(px, py);
                        if (seen.Add(key)) yield return key;
                    }
                }
            }
        }

        // 保守切割检查：候选 A 的 Clearance（平移到 (x,y)）与邻近 B 的 Clearance 比较
        private static bool Feasible(NestOrient o, long x, long y, List<NestPlaced> placed)
        {
            long aL = x + o.COx, aT = y + o.COy, aR = aL + o.CW, aB = aT + o.CH;
            List<NestPlaced> near = null;
            foreach (NestPlaced b in placed)
            {
                // Strict inequalities mean boxes that only share an edge skip the polygon test.
                if (b.L < aR && b.R > aL && b.T < aB && b.B > aT)   // AABB 快速探针
                {
                    if (near == null) near = new List<NestPlaced>();
                    near.Add(b);
                }
            }
            if (near == null) return true;

            Paths64 ca = new Paths64();
            foreach (Path64 path in o.Clearance)
                ca.Add(Clipper.TranslatePath(path, x, y));
            Paths64 cb = new Paths64();
            foreach (NestPlaced b in near)
                cb.AddRange(b.Clearance);
            Paths64 cut = Clipper.Intersect(ca, cb, FillRule.NonZero);
            // Any intersection path means overlap, so the anchor is rejected.
            return cut.Count == 0; // 不允许任何交叠区域
        }

        /// <summary>
        /// Stores the clearance already translated so later Feasible calls need not move it, and
        /// appends to every pass list together to keep them aligned.
        /// </summary>
        private static void CommitPlacement(NestPass pass, int pi, NestPart part, int orient,
            int sheet, long x, long y, List<NestPlaced> placed)
        {
            NestOrient o = part.Orients[orient];
            Paths64 clr = new Paths64();
            foreach (Path64 path in o.Clearance)
                clr.Add(Clipper.TranslatePath(path, x, y));
            var rec = new NestPlaced
            {
                Clearance = clr,
                L = x + o.COx, T = y + o.COy,
                R = x + o.COx + o.CW, B = y + o.COy + o.CH
            };
            placed.Add(rec);
            pass.Part.Add(pi);
            pass.Orient.Add(orient);
            pass.Sheet.Add(sheet);
            pass.Px.Add(x);
            pass.Py.Add(y);
        }

        // ------------------------------------------------------------
        // 4. 输出映射：最优通 → NestPlacement（Xform = 平移 × 朝向变换 × 归一化）
        // ------------------------------------------------------------
        private static void BuildOutput(NestPass best, List<NestPart> parts, NestInput input,
            double sheetArea, NestResult result)
        {
            // Sheets are laid side by side along X with a 100 mm gap: sheet 2 on a 1220 mm sheet
            // shifts by 2640 mm.
            double offset = input.SheetW + 100.0;
            var sheetAreas = new double[best.Sheets > 0 ? best.Sheets : 0];

            for (int i = 0; i < best.Part.Count; i++)
            {
                NestPart part = parts[best.Part[i]];
                NestOrient o = part.Orients[best.Orient[i]];
                double x = best.Px[i] / Scale;
                double y = best.Py[i] / Scale;
                // Applied right to left: move the source to its normalised origin, apply the
                // orientation, then shift onto the sheet, where Px already includes the margin.
                Transform xform = Transform.Translation(best.Sheet[i] * offset + x, y, 0) * o.Local * part.Normalize;

                result.Placements.Add(new NestPlacement
                {
                    SourceIndex = part.SourceIndex,
                    OrientationIndex = best.Orient[i],
                    SheetIndex = best.Sheet[i],
                    X = x,
                    Y = y,
                    Xform = xform
                });
                if (best.Sheet[i] >= 0 && best.Sheet[i] < sheetAreas.Length)
                    sheetAreas[best.Sheet[i]] += part.RealArea;
            }

            result.Sheets = best.Sheets;
            for (int s = 0; s < sheetAreas.Length; s++)
                result.SheetUtils.Add(sheetAreas[s] / sheetArea * 100.0);
            result.UtilPct = best.UtilPct;
        }

        // ------------------------------------------------------------
        // 几何工具
        // ------------------------------------------------------------
        private static Transform Identity()
        {
            return new Transform { [0, 0] = 1, [1, 1] = 1, [2, 2] = 1, [3, 3] = 1 };
        }

        /// <summary>
        /// Counter-clockwise about the origin, the same formula as the rx and ry lines in
        /// BuildOrientation.
        /// </summary>
        private static Transform RotationZ(double rad)
        {
            Transform t = Identity();
            double c = Math.Cos(rad), s = Math.Sin(rad);
            t[0, 0] = c; t[0, 1] = -s;
            t[1, 0] = s; t[1, 1] = c;
            return t;
        }

        /// <summary>
        /// Negates Y, matching the mirror step that flips the Y of the normalised points.
        /// </summary>
        private static Transform MirrorY()
        {
            Transform t = Identity();
            t[1, 1] = -1;
            return t;
        }

        /// <summary>
        /// Shoelace formula with wrap-around, made absolute so winding direction does not matter;
        /// the unit square gives a sum of 2 and an area of 1.
        /// </summary>
        private static double PolylineArea(Polyline pl)
        {
            double a = 0;
            for (int i = 0; i < pl.Count; i++)
            {
                Point3d p = pl[i], q = pl[(i + 1) % pl.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return Math.Abs(a) / 2.0;
        }

        /// <summary>
        /// In this Y-up use, t ends up as the minimum Y and b as the maximum Y.
        /// </summary>
        private static void BoundsOf(Paths64 paths, out long l, out long t, out long r, out long b)
        {
            // 取包围盒并规范为 l <= r、t <= b
            Rect64 rc = Clipper.GetBounds(paths);
            l = Math.Min(rc.left, rc.right);
            r = Math.Max(rc.left, rc.right);
            t = Math.Min(rc.top, rc.bottom);
            b = Math.Max(rc.top, rc.bottom);
        }
    }
}
