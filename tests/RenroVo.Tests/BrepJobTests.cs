/*
 * These xUnit tests drive Grasshopper brep components through the Host helper. Each test builds
 * geometry, calls Host.Solve with inputs in parameter order, reads outputs by index through
 * Host.Out, and checks areas, volumes, bounding boxes and message strings. xUnit creates a new
 * instance per test, so the constructor grants the licence and installs a fresh active RhinoDoc
 * before every test. The shape helpers Rect, Closed, Line and Face come from CurveJobTests through
 * the static using. Later Host.Solve calls on the same component re-solve it with new inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static RenroVo.Tests.CurveJobTests;

namespace RenroVo.Tests
{
    /// <summary>Geometry jobs on breps, on the stand-in's planar-face model.</summary>
    public class BrepJobTests
    {
        public BrepJobTests() { Host.PassLicence(); RhinoDoc.ActiveDoc = new RhinoDoc(); }

        /// <summary>
        /// Casts an output object to Brep, so a non-brep output fails the test with an
        /// InvalidCastException.
        /// </summary>
        static double Area(object brep) => ((Brep)brep).GetArea();
        /// <summary>
        /// Capped extrusion of a w×d rectangle at the origin, giving a closed box of volume w·d·h;
        /// Box(100, 100, 10) has volume 100000.
        /// </summary>
        static Brep Box(double w, double d, double h) => Extrusion.Create(Rect(0, 0, w, d), h, true).ToBrep();
        /// <summary>
        /// Area of a regular 64-gon inscribed in a circle of radius r, 64 · ½r² · sin(2π/64); round
        /// holes of width 10 are expected to remove Gon64(5) each.
        /// </summary>
        static double Gon64(double r) => 32 * r * r * Math.Sin(2 * Math.PI / 64);

        [Fact]
        public void OffsetSurfaceMovesAlongTheNormalBothWaysAndCloses()
        {
            // Area 10 × 20 = 200, so each offset copy must keep area 200.
            var srf = new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 20));
            // The three booleans are, in order, offset both ways, retrim to the original boundary,
            // and make a solid, as the later calls in this file show.
            var c = Host.Solve(new OffsetSurfaceComponent(), srf, 2.0, true, false, false);
            var both = Host.Out(c, 0).Cast<Brep>().ToList();
            // The copy along the positive normal comes first (Z = 2), then the negative one (Z =
            // −2).
            Assert.Equal(new[] { 2.0, -2.0 }, both.Select(b => b.GetBoundingBox(true).Min.Z));
            Assert.All(both, b => Assert.Equal(200, b.GetArea(), 9));
            Assert.Equal("偏移成功：生成 2 个曲面", Host.Out(c, 1).Single());

            Host.Solve(c, srf, 2.0, false, false, true);
            var solid = (Brep)Host.Out(c, 0).Single();
            Assert.True(solid.IsSolid);
            // 200 area × 2 thickness = 400, so the solid spans from the surface to its offset.
            Assert.Equal(400, VolumeMassProperties.Compute(solid).Volume, 9);
            Assert.Equal("偏移成功：生成 1 个曲面，已生成实体", Host.Out(c, 1).Single());
        }

        [Fact]
        public void RetrimOffsetKeepsTheOriginalBoundary()
        {
            // A 10×10 square with the corner triangle (0,5)-(5,10)-(0,10) cut off: 100 − 12.5 =
            // 87.5.
            var trimmed = Brep.CreatePlanarBreps(new[] { Closed(0, 0, 10, 0, 10, 10, 5, 10, 0, 5) }, 0.001)[0];
            var c = Host.Solve(new OffsetSurfaceComponent(), trimmed, 3.0, false, true, false);
            var result = (Brep)Host.Out(c, 0).Single();
            Assert.Equal(87.5, result.GetArea(), 9);
            Assert.Equal(3.0, result.GetBoundingBox(true).Max.Z, 9);
            // Without retrim the offset takes the full 10×10 underlying surface, so the area is
            // 100 rather than 87.5.
            Host.Solve(c, trimmed, 3.0, false, false, false);
            Assert.Equal(100, Area(Host.Out(c, 0).Single()), 9);
        }

        [Fact]
        public void PanelPerforationTrimsAThinPanel()
        {
            var panel = Face(0, 0, 100, 100);
            // Two points lie well inside; (500,500) is off the panel and fails as "no matching
            // point"; (2,50) is 2 from an edge, so a width-10 hole crosses the boundary and the
            // cut fails.
            var points = new List<Point3d> { new Point3d(30, 30, 0), new Point3d(70, 70, 0), new Point3d(500, 500, 0), new Point3d(2, 50, 0) };
            var c = Host.Solve(new PanelPerforationComponent(), panel, 0, points, 10.0);
            var cut = (Brep)Host.Out(c, 0).Single();
            Assert.Single(cut.Faces);
            // Two round holes of radius 5, each cut as a 64-gon.
            Assert.Equal(10000 - 2 * Gon64(5), cut.GetArea(), 6);
            // Output 3 is the nominal circular area 2·π·5² = 50π, not the 64-gon area actually
            // removed.
            Assert.Equal(new object[] { 2, 2, 2 * Math.PI * 25 }, new[] { 1, 2, 3 }.Select(i => Host.Out(c, i).Single()));
            // Status lines are numbered from 1 in input order, one per point.
            Assert.Equal(new object[] { "#1 成功", "#2 成功", "#3 失败: 无法找到对应点", "#4 失败: 切割操作失败" }, Host.Out(c, 4));
            Assert.Equal(new[] { "2 个孔位打孔失败" }, Host.Messages(c, GH_RuntimeMessageLevel.Warning));
            // The input panel keeps its area, so the cut works on a copy.
            Assert.Equal(10000, panel.GetArea(), 9);

            // A 100×100 face standing in the XZ plane at Y = 0.
            var upright = Brep.CreatePlanarBreps(new[] { new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 0, 100), new Point3d(0, 0, 100), new Point3d(0, 0, 0) }) }, 0.001)[0];
            // Type 2 uses the final curve as the hole shape; the 8×8 square is placed on the
            // upright face's plane and removes 64.
            Host.Solve(c, upright, 2, new List<Point3d> { new Point3d(50, 0, 50) }, 10.0, 0.0, 0.0, 0.0, 0.01, true, Rect(0, 0, 8, 8));
            Assert.Equal(new object[] { "#1 成功" }, Host.Out(c, 4));
            Assert.Equal(10000 - 64, Area(Host.Out(c, 0).Single()), 6);
        }

        [Fact]
        public void PanelPerforationCutsASolidPanelByBooleanDifference()
        {
            var panel = Box(100, 100, 10);
            var top = new List<Point3d> { new Point3d(50, 50, 10) };
            // Type 1 with width 10, length 30 and angle 90 turns the slot so that its 30 length
            // runs along Y, as the rim check below shows.
            var c = Host.Solve(new PanelPerforationComponent(), panel, 1, top, 10.0, 30.0, 90.0);
            var cut = (Brep)Host.Out(c, 0).Single();
            Assert.True(cut.IsSolid);
            // Filleting a 30×10 rectangle's corners with radius 5 gives the stadium slot: 20×10 +
            // π·5².
            var slot = AreaMassProperties.Compute(Curve.CreateFilletCornersCurve(Rect(-15, -5, 30, 10), 5, 0.001, 0.01)).Area;
            // The slot goes through the full thickness of 10, so the volume drops by 10 × slot
            // area.
            Assert.Equal(100000 - 10 * slot, VolumeMassProperties.Compute(cut).Volume, 6);
            Assert.Equal(20 * 10 + Math.PI * 25, (double)Host.Out(c, 3).Single(), 9);
            // Edge endpoints on the top face away from the outer rim belong only to the hole
            // outline, and their box measures the slot.
            var rim = new BoundingBox(cut.Edges.SelectMany(e => new[] { e.PointAtStart, e.PointAtEnd })
                .Where(p => p.Z > 9.99 && p.X > 1 && p.X < 99 && p.Y > 1 && p.Y < 99));
            Assert.Equal(new[] { 10.0, 30.0 }, new[] { rim.Diagonal.X, rim.Diagonal.Y }.Select(v => Math.Round(v, 6)));

            // A custom 8×8 shape through a 10-thick solid removes 640 and reports area 64.
            Host.Solve(c, panel, 2, top, 10.0, 0.0, 0.0, 0.0, 0.01, true, Rect(0, 0, 8, 8));
            Assert.Equal(64.0, Host.Out(c, 3).Single());
            Assert.Equal(100000 - 640, VolumeMassProperties.Compute((Brep)Host.Out(c, 0).Single()).Volume, 6);

            Host.Solve(c, panel, 0, top, 0.0);
            Assert.Equal(new[] { "孔宽度必须大于0" }, Host.Messages(c, GH_RuntimeMessageLevel.Error));
            // A null point list gives a warning, and output 0 passes the input panel through as
            // the same object.
            Host.Solve(c, panel, 0, new object[] { null }, 10.0);
            Assert.Equal(new[] { "没有孔位输入" }, Host.Messages(c, GH_RuntimeMessageLevel.Warning));
            Assert.Same(panel, Host.Out(c, 0).Single());
        }

        /// <summary>
        /// Duplicates the brep, rotates it about the axis (1,2,3) through the origin, then
        /// translates it; matrix products apply right to left, so the rotation happens first and
        /// the result is a congruent copy.
        /// </summary>
        static Brep Turned(Brep b, double angle, double dx)
        {
            var t = b.DuplicateBrep();
            t.Transform(Transform.Translation(dx, 3, 1) * Transform.Rotation(angle, new Vector3d(1, 2, 3), new Point3d(0, 0, 0)));
            return t;
        }

        [Fact]
        public void SurfaceClassifierGroupsCongruentBrepsAndKeepsMirrorsApart()
        {
            var l = Extrusion.Create(Closed(0, 0, 10, 0, 10, 4, 3, 4, 3, 12, 0, 12), 3, true).ToBrep();
            // Negating X is a reflection with determinant −1, so the mirror has the same shape but
            // is not reachable by rotation.
            var mirror = l.DuplicateBrep(); mirror.Transform(new Transform { [0, 0] = -1, [1, 1] = 1, [2, 2] = 1, [3, 3] = 1 });
            // Every dimension is doubled, so the shape is similar but not congruent.
            var bigger = Extrusion.Create(Closed(0, 0, 20, 0, 20, 8, 6, 8, 6, 24, 0, 24), 6, true).ToBrep();
            var input = new List<Brep> { l, mirror, Turned(l, 1.0, 50), bigger, Turned(mirror, 2.0, -40) };
            var c = Host.Solve(new SurfaceClassifierComponent(), input);
            // Group ids follow first appearance: the L and its turned copy share 0, the mirror and
            // its turned copy share 1, and the larger brep gets 2.
            Assert.Equal(new object[] { 0, 1, 0, 2, 1 }, Host.Out(c, 1));
            // Output 0 is a tree with one branch per group; branch 0 must hold the first and third
            // inputs.
            var tree = c.Params.Output[0].VolatileData;
            Assert.Equal(new[] { input[0], input[2] }, tree.Branch(new GH_Path(0)).Cast<Brep>());
            Assert.Equal(new object[] { "Group 0: 2 surfaces", "Group 1: 2 surfaces", "Group 2: 1 surfaces" }, Host.Out(c, 2));
            // With these extra inputs every brep lands in its own group.
            Host.Solve(c, input, 0.01, 20, true);
            Assert.Equal(new object[] { 0, 1, 2, 3, 4 }, Host.Out(c, 1));
        }

        [Fact]
        public void UnrollLaysThePrismSidesFlatWithTheCurve()
        {
            // An uncapped extrusion gives four side faces of total area (10+6+10+6)·5 = 160.
            var sides = Extrusion.Create(Rect(0, 0, 10, 6), 5, false).ToBrep();
            // The curve lies on the side face at X = 10.
            var onSide = Line(new Point3d(10, 1, 1), new Point3d(10, 5, 4));
            var c = Host.Solve(new UnrollComponent(), sides, onSide);
            var flat = (Brep)Host.Out(c, 0).Single();
            Assert.Equal(4, flat.Faces.Count);
            Assert.Equal(sides.GetArea(), flat.GetArea(), 9);
            Assert.All(flat.Faces.SelectMany(f => new[] { f.GetBoundingBox(true).Min.Z, f.GetBoundingBox(true).Max.Z }), z => Assert.Equal(0, z, 9));
            var box = flat.GetBoundingBox(true);
            // The flat strip is 32 long (the perimeter) and 5 high; Math.Max drops tiny negatives,
            // and sorting descending ignores which axis the strip runs along.
            Assert.Equal(new[] { 32.0, 5.0 }, new[] { box.Diagonal.X, box.Diagonal.Y }.Select(v => Math.Round(Math.Max(v, 0), 9)).OrderByDescending(v => v));
            var curve = (Curve)Host.Out(c, 1).Single();
            Assert.Equal(onSide.GetLength(), curve.GetLength(), 9);
            Assert.Equal(0, curve.PointAtEnd.Z, 9);

            // With a null curve nothing is unrolled until the button is clicked, and the button
            // shows its idle colour before the click.
            Host.Solve(c, sides, null);
            Assert.Empty(Host.Out(c, 0));
            Assert.Equal(System.Drawing.Color.FromArgb(60, 110, 190), Host.ButtonColour(c));
            Host.ClickButton(c);
            Assert.Single(Host.Out(c, 0));
            Assert.Empty(Host.Out(c, 1));
        }
    }
}
