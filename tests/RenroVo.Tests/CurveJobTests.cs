/*
 * These tests run Grasshopper components for curve work: stacking faces, image-driven perforation,
 * profile and tube sweeps, and sheet nesting. The static shape helpers here are also used by
 * BrepJobTests. Each test solves a component through Host and checks outputs by index. The nesting
 * tests go through Nest, which waits for the background job by polling the component's Message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace RenroVo.Tests
{
    /// <summary>Geometry jobs on curves and transforms, on the stand-in's polyline model.</summary>
    public class CurveJobTests
    {
        public CurveJobTests() { Host.PassLicence(); RhinoDoc.ActiveDoc = new RhinoDoc(); }

        /// <summary>
        /// Takes flat x,y pairs at Z = 0 and repeats the first point to close the polyline; an odd
        /// count throws on xy[i + 1].
        /// </summary>
        internal static Curve Closed(params double[] xy)
        {
            var pts = new List<Point3d>();
            for (int i = 0; i < xy.Length; i += 2) pts.Add(new Point3d(xy[i], xy[i + 1], 0));
            pts.Add(pts[0]);
            return new PolylineCurve(pts);
        }
        /// <summary>
        /// Counter-clockwise rectangle starting at corner (x, y).
        /// </summary>
        internal static Curve Rect(double x, double y, double w, double h) => Closed(x, y, x + w, y, x + w, y + h, x, y + h);
        internal static Curve Line(Point3d a, Point3d b) => new PolylineCurve(new[] { a, b });
        /// <summary>
        /// Planar brep from the rectangle at tolerance 0.001, taking the first result.
        /// </summary>
        internal static Brep Face(double x, double y, double w, double h) => Brep.CreatePlanarBreps(new[] { Rect(x, y, w, h) }, 0.001)[0];

        [Fact]
        public void OrganiseStacksUpwardCentredOnTheWidestCentre()
        {
            // Heights are 10, 20 and 5; centre X values are 5, 120 and −48.
            var input = new List<Brep> { Face(0, 7, 10, 10), Face(100, -3, 40, 20), Face(-50, 2, 4, 5) };
            var c = Host.Solve(new OrganizeSurfacesComponent(), input, 5.0);
            var boxes = Host.Out(c, 0).Cast<Brep>().Select(b => b.GetBoundingBox(true)).ToList();
            // Stacked in input order from Y = 0 with gap 5: 0, then 10 + 5 = 15, then 15 + 20 + 5
            // = 40.
            Assert.Equal(new[] { 0.0, 15, 40 }, boxes.Select(b => Math.Round(b.Min.Y, 9)));
            // All faces end centred at X = 120, the largest of the input centres.
            Assert.All(boxes, b => Assert.Equal(120.0, b.Center.X, 9));
            // The input faces are not moved; the component works on copies.
            Assert.Equal(7.0, input[0].GetBoundingBox(true).Min.Y);
            var left = Host.Out(Host.Solve(c, new List<Brep> { Face(-35, 0, 10, 10), Face(-105, 0, 20, 5) }, 1.0), 0)
                .Cast<Brep>().Select(b => b.GetBoundingBox(true)).ToList();
            // Heights of 10 and a gap of 1 give Y = 0 and 11; the centre is −30, the larger of the
            // two input centres −30 and −95.
            Assert.Equal(new[] { 0.0, 11 }, left.Select(b => Math.Round(b.Min.Y, 9)));
            Assert.All(left, b => Assert.Equal(-30.0, b.Center.X, 9));
            var one = Face(0, 0, 1, 1);
            // A single face is returned as the same object.
            Assert.Same(one, Host.Out(Host.Solve(c, new[] { one }, 5.0), 0).Single());
        }

        /// <summary>
        /// Paints a w×h bitmap, saves it as a PNG under a unique temp name and returns the path;
        /// the caller deletes it.
        /// </summary>
        static string Image(Action<Graphics> paint, int w = 40, int h = 20)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(w, h))
            using (var g = Graphics.FromImage(bmp)) { paint(g); bmp.Save(path); }
            return path;
        }

        [Fact]
        public void ImagePerforationPicksAPatternPerSampleByBrightness()
        {
            // In the 40×20 image the left 20×20 is black and the right half is white.
            string path = Image(g => { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 0, 0, 20, 20); });
            var small = new Circle(new Plane(new Point3d(5, 5, 3), Vector3d.ZAxis), 1).ToNurbsCurve();
            var large = new Circle(new Plane(new Point3d(-5, 9, 7), Vector3d.ZAxis), 2).ToNurbsCurve();
            var patterns = new List<GeometryBase> { small, large };
            // With spacing 10 the shapes sit only at X = 20 and 30, the white half, and each is
            // the larger 4-wide circle moved from its own centre onto the sample point at Z = 0.
            var c = Host.Solve(new PerforatedPanelComponent(), path, patterns, 10, false, -1, -1, 0.0, 0);
            var shapes = Host.Out(c, 0).Cast<Curve>().ToList();
            Assert.Equal(4, Host.Out(c, 1).Single());
            Assert.Equal(new[] { "20,0,0", "30,0,0", "20,10,0", "30,10,0" }, shapes.Select(s => Round(s.GetBoundingBox(true).Center)));
            Assert.All(shapes, s => Assert.Equal(4.0, s.GetBoundingBox(true).Diagonal.X, 6));

            // With the flag set and last input 3, three of the white-half samples remain, all
            // using the 2-wide small circle.
            Host.Solve(c, path, patterns, 10, true, -1, -1, 0.0, 3);
            shapes = Host.Out(c, 0).Cast<Curve>().ToList();
            Assert.Equal(new[] { "20,0,0", "30,0,0", "20,10,0" }, shapes.Select(s => Round(s.GetBoundingBox(true).Center)));
            Assert.All(shapes, s => Assert.Equal(2.0, s.GetBoundingBox(true).Diagonal.X, 6));

            // A 20×20 target differs from the 40×20 aspect ratio, so a distortion warning is
            // raised and 2 shapes result.
            Host.Solve(c, path, patterns, 10, false, 20, 20, 0.0, 0);
            Assert.StartsWith("图片已变形，未等比缩放。原始尺寸: 40x20", Host.Messages(c, GH_RuntimeMessageLevel.Warning).Single());
            Assert.Equal(2, Host.Out(c, 1).Single());

            Host.Solve(c, path, patterns, 0);
            Assert.Equal(new[] { "孔间距必须大于0" }, Host.Messages(c, GH_RuntimeMessageLevel.Error));
            // A list holding only null counts as no pattern and gives an error.
            Host.Solve(c, path, new object[] { null }, 10);
            Assert.Equal(new[] { "模具图案不能为空" }, Host.Messages(c, GH_RuntimeMessageLevel.Error));
            File.Delete(path);
        }

        /// <summary>
        /// Rounds to 6 decimals so that floating-point noise does not break the string comparison
        /// of centres.
        /// </summary>
        static string Round(Point3d p) => $"{Math.Round(p.X, 6)},{Math.Round(p.Y, 6)},{Math.Round(p.Z, 6)}";

        [Fact]
        public void ProfileSweepMakesCappedSolidsAlongEachPath()
        {
            // A 2×2 square centred on the origin: area 4, perimeter 8.
            var profile = Rect(-1, -1, 2, 2);
            var paths = new[] { Line(new Point3d(0, 0, 0), new Point3d(0, 0, 10)), Line(new Point3d(5, 0, 0), new Point3d(5, 0, 4)) };
            foreach (bool perpendicular in new[] { true, false })
            {
                var c = Host.Solve(new ProfileSweepComponent(), profile, paths, true, perpendicular);
                var breps = Host.Out(c, 0).Cast<Brep>().ToList();
                // Both paths are straight and normal to the profile, so both modes give 4 × 10 =
                // 40 and 4 × 4 = 16.
                Assert.Equal(new[] { 40.0, 16.0 }, breps.Select(b => Math.Round(VolumeMassProperties.Compute(b).Volume, 9)));
                // 14.0 equals the path lengths 10 + 4, and 4.0 and 8.0 match the profile's area
                // and perimeter.
                Assert.Equal(new object[] { 14.0, 4.0, 8.0 }, new[] { 1, 2, 3 }.Select(i => Host.Out(c, i).Single()));
            }
            var open = Host.Solve(new ProfileSweepComponent(), new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0) }), paths);
            Assert.Equal(new[] { "截面轮廓必须是封闭曲线。" }, Host.Messages(open, GH_RuntimeMessageLevel.Error));
            var none = Host.Solve(new ProfileSweepComponent(), profile, new object[] { null });
            Assert.Equal(new[] { "路径列表为空，请输入至少一条路径曲线。" }, Host.Messages(none, GH_RuntimeMessageLevel.Warning));
            Assert.Equal(0.0, Host.Out(none, 2).Single());
        }

        [Fact]
        public void RectangularTubeSweepsTheRectangleFromTheNearEnd()
        {
            // A 10-long path running down from Z = 10, width 2, height 4, capped.
            var c = Host.Solve(new RectangularTubeComponent(), Line(new Point3d(0, 0, 10), new Point3d(0, 0, 0)), 2.0, 4.0, Plane.WorldXY, true);
            var tube = (Brep)Host.Out(c, 0).Single();
            Assert.True(tube.IsSolid);
            // Side area is perimeter 12 × length 10 = 120, plus two 2×4 caps = 16.
            Assert.Equal(12 * 10 + 16, tube.GetArea(), 9);
            Assert.Equal(0.0, tube.GetBoundingBox(true).Min.Z, 9);
            // Max X 1 and max Y 2 put the rectangle centred on the path, with width along X and
            // height along Y.
            Assert.Equal(1.0, tube.GetBoundingBox(true).Max.X, 9);
            Assert.Equal(2.0, tube.GetBoundingBox(true).Max.Y, 9);
            Host.Solve(c, Line(new Point3d(0, 0, 0), new Point3d(0, 0, 10)), 2.0, 4.0, Plane.WorldXY, false);
            Assert.Equal(120.0, ((Brep)Host.Out(c, 0).Single()).GetArea(), 9);
            // Along X the section is still 2×4, so the volume is 2 · 4 · 10 = 80.
            Host.Solve(c, Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), 2.0, 4.0, Plane.WorldXY, true);
            Assert.Equal(80.0, VolumeMassProperties.Compute((Brep)Host.Out(c, 0).Single()).Volume, 9);
            Host.Solve(c, Line(new Point3d(0, 0, 0), new Point3d(0, 0, 10)), 0.0, 4.0);
            Assert.Equal(new[] { "宽度必须大于零。" }, Host.Messages(c, GH_RuntimeMessageLevel.Error));
        }

        /// <summary>
        /// Solves, then sleeps in 20 ms steps while Message starts with either in-progress prefix,
        /// failing the test after 20 s.
        /// </summary>
        static SheetNesting Nest(SheetNesting c, params object[] inputs)
        {
            Host.Solve(c, inputs);
            var sw = Stopwatch.StartNew();
            while ((c.Message ?? "").StartsWith("排样中") || (c.Message ?? "").StartsWith("整理结果"))
            {
                Assert.True(sw.ElapsedMilliseconds < 20000);
                Thread.Sleep(20);
            }
            return c;
        }

        [Fact]
        public void SheetNestingPlacesPartsInTheBackgroundAndLabelsThem()
        {
            var parts = new[] { Rect(0, 0, 100, 50), Closed(500, 500, 560, 500, 530, 540) };
            // Quantities 3 and 2 of a 100×50 rectangle (area 5000) and a triangle (60·40/2 = 1200)
            // give 5 parts on a 1220×2440 sheet.
            var c = Nest(new SheetNesting(), parts, new[] { 3, 2 }, 1220.0, 2440.0, 2.0, 0.0, 1, true, 0, true, 0);
            Assert.Equal(1, Host.Out(c, 2).Single());
            // Branch 0 of output 0 holds the curves placed on the first sheet.
            var placed = c.Params.Output[0].VolatileData.Branch(new GH_Path(0)).Cast<Curve>().ToList();
            Assert.Equal(5, placed.Count);
            Assert.All(placed, p => { var b = p.GetBoundingBox(true); Assert.True(b.Min.X >= -1e-6 && b.Max.X <= 1220 + 1e-6 && b.Min.Y >= -1e-6 && b.Max.Y <= 2440 + 1e-6); });
            // Output 5 gives the input index of each placed part, sorted here because the
            // placement order is free.
            Assert.Equal(new object[] { 0, 0, 0, 1, 1 }, Host.Out(c, 5).OrderBy(i => i));
            // (3·5000 + 2·1200) / (1220·2440) · 100 = 0.5845…, rounded to 0.58.
            Assert.Equal(Math.Round((3 * 5000 + 2 * 1200) / (1220.0 * 2440) * 100, 2), Host.Out(c, 3).Single());
            Assert.StartsWith("板料 1220×2440mm × 1 张 ｜ 零件 5 件", (string)Host.Out(c, 6).Single());
            Assert.Equal(5, Host.Out(c, 7).OfType<TextEntity>().Count());
            Assert.Equal("1板", c.Message.Substring(0, 2));
            var board = (Curve)Host.Out(c, 1).Single();
            Assert.Equal(new Point3d(1220, 2440, 0), board.GetBoundingBox(true).Max);

            // With only parts and quantities, no sheets are output and a single remark is raised;
            // clicking the button and waiting then produces the 5 labels.
            Assert.Empty(Host.Out(Host.Solve(c, parts, new[] { 3, 2 }), 2));
            Assert.Single(Host.Messages(c, GH_RuntimeMessageLevel.Remark));
            Host.ClickButton(c);
            Nest(c);
            Assert.Equal(5, Host.Out(c, 7).OfType<TextEntity>().Count());

            // A single quantity applies to every part, giving 4 parts; label mode 1 gives one
            // TextDot each.
            var dots = Nest(new SheetNesting(), parts, new[] { 2 }, 1220.0, 2440.0, 2.0, 0.0, 1, true, 0, true, 1);
            Assert.Equal(4, Host.Out(dots, 7).OfType<TextDot>().Count());
            var outlines = Nest(new SheetNesting(), parts, new[] { 1 }, 1220.0, 2440.0, 2.0, 0.0, 1, true, 0, true, 2);
            Assert.True(Host.Out(outlines, 7).OfType<Curve>().Count() >= 2);
        }

        [Fact]
        public void SheetNestingInputRulesSkipAndReport()
        {
            var parts = new[] { Rect(0, 0, 100, 50), Rect(0, 0, 10, 10) };
            var c = Nest(new SheetNesting(), parts, new[] { 1, 2, 3 });
            Assert.Equal(new[] { "数量 Q 与图形 P 数量不一致（应逐项对应，或只接一个值让全体相同）。" }, Host.Messages(c, GH_RuntimeMessageLevel.Error));

            var open = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0) });
            var upright = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 0, 10), new Point3d(0, 0, 0) });
            // The cast makes the Curve[] a single input; otherwise array covariance would pass it
            // as the params array and spread the curves over separate inputs.
            c = Nest(new SheetNesting(), (object)new Curve[] { open, upright });
            Assert.Equal(new[] { "图形 0 不是闭合曲线，已跳过。", "图形 1 不在世界 XY 平面上（忽略 Z 轴竖置/倾斜图形），已跳过。", "没有有效的零件轮廓（需为世界 XY 平面上的闭合曲线）。" },
                Host.Messages(c, GH_RuntimeMessageLevel.Warning));
            c = Nest(new SheetNesting(), new Curve[] { open, Rect(0, 0, 100, 50), Rect(0, 0, 10, 10) }, new[] { 5, 1, 3 });
            // Indices refer to the original inputs: the skipped open curve keeps 0, so one copy of
            // 1 and three of 2 remain.
            Assert.Equal(new object[] { 1, 2, 2, 2 }, Host.Out(c, 5).OrderBy(i => i));

            // The 10×10 square sits inside the first rectangle and counts as a hole; 3000 exceeds
            // both sheet sides, so that part fits in no orientation.
            c = Nest(new SheetNesting(), new Curve[] { Rect(0, 0, 100, 50), Rect(20, 10, 10, 10), Rect(0, 0, 3000, 10) }, new[] { 1 }, 1220.0, 2440.0, 2.0, 0.0, 1, true, 0);
            Assert.Equal(new[] { "图形 1 位于图形 0 内部，判定为孔洞，不参与排样。", "图形 2 在所有允许朝向下都超出板料可用范围，已跳过。", "1 个图形超出板料可用范围未排入（详见警告）。" },
                Host.Messages(c, GH_RuntimeMessageLevel.Warning));
            Assert.Equal(new object[] { 0 }, Host.Out(c, 5));
        }

        [Fact]
        public void NestingCoreKeepsTheGapAndMapsEachPartOntoItsSheet()
        {
            // Gap 10 fits 2 columns (500+10+500 = 1010 ≤ 1220) by 4 rows (4·500 + 3·10 = 2030 ≤
            // 2440), 8 per sheet, so 9 squares need 2 sheets.
            var square = new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(500, 0, 0), new Point3d(500, 500, 0), new Point3d(0, 500, 0) });
            var input = new NestInput { SheetW = 1220, SheetH = 2440, Gap = 10, TimeLimitSec = 0, Quantities = { 9 } };
            input.Polylines.Add(square); input.Areas.Add(250000);
            var r = SheetNestingCore.Nest(input);
            Assert.Equal(2, r.Sheets);
            Assert.Equal(0, r.Restarts);
            Assert.Equal(9 * 250000 / (2 * 1220.0 * 2440) * 100, r.UtilPct, 6);
            var boxes = r.Placements.Select(pl =>
            {
                // Point3d is a struct, so the lambda transforms a copy and the shared square stays
                // unchanged.
                var pts = square.Select(p => { p.Transform(pl.Xform); return p; }).ToList();
                var box = new BoundingBox(pts);
                // The bounding area stays 250000, so each placement keeps the square axis-aligned
                // and full size.
                Assert.Equal(250000, box.Diagonal.X * box.Diagonal.Y, 3);
                return (pl.SheetIndex, box);
            }).ToList();
            // Sheet k is offset by k·1320 in X, the sheet width 1220 plus 100, and each part must
            // stay within its own sheet.
            Assert.All(boxes, b => Assert.True(b.box.Min.X >= b.SheetIndex * 1320 - 1e-6 && b.box.Max.X <= b.SheetIndex * 1320 + 1220 + 1e-6 && b.box.Min.Y >= -1e-6 && b.box.Max.Y <= 2440 + 1e-6));
            // Every pair on one sheet must be at least the gap of 10 apart in X or in Y, within
            // 1e-3.
            foreach (var a in boxes)
                foreach (var b in boxes.Where(b => b.SheetIndex == a.SheetIndex && !ReferenceEquals(b.box, a.box) && b.box.Min != a.box.Min))
                    Assert.True(Math.Max(b.box.Min.X - a.box.Max.X, a.box.Min.X - b.box.Max.X) >= 10 - 1e-3
                             || Math.Max(b.box.Min.Y - a.box.Max.Y, a.box.Min.Y - b.box.Max.Y) >= 10 - 1e-3);
        }
    }
}
