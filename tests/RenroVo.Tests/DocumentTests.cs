/*
 * Tests the components that read the Rhino document. xUnit makes a new instance per test, so each
 * test gets a fresh active document with three coloured layers added in the order wall, slab,
 * lines. Each test then adds geometry with chosen attributes and drives the components through
 * Host, their context menus and their canvas button.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static RenroVo.Tests.CurveJobTests;

namespace RenroVo.Tests
{
    /// <summary>The jobs that read the Rhino document, on a document filled with Rhino's own calls.</summary>
    public class DocumentTests
    {
        readonly RhinoDoc doc = new RhinoDoc();
        readonly int wall, slab, lines;

        public DocumentTests()
        {
            // Components read the active document, so this must be set before any solve.
            RhinoDoc.ActiveDoc = doc;
            Host.PassLicence();
            wall = doc.Layers.Add("墙", Color.Red);
            slab = doc.Layers.Add("板", Color.Blue);
            lines = doc.Layers.Add("线", Color.Green);
        }

        static Mesh Triangle(double a, double b)
        {
            var m = new Mesh();
            m.Vertices.Add(0, 0, 0); m.Vertices.Add(a, 0, 0); m.Vertices.Add(0, b, 0);
            m.Faces.AddFace(0, 1, 2);
            return m;
        }

        /// <summary>
        /// ObjectColor is always gold but shows only where the colour source is ColorFromObject, as
        /// in the third query below.
        /// </summary>
        void Add(GeometryBase g, int layer, string name = null, int material = -1, ObjectColorSource source = ObjectColorSource.ColorFromLayer) =>
            doc.Objects.Add(g, new ObjectAttributes { LayerIndex = layer, Name = name, MaterialIndex = material, ColorSource = source, ObjectColor = Color.Gold });

        static ToolStripDropDown Menu(GH_Component c) { var m = new ToolStripDropDown(); c.AppendMenuItems(m); return m; }
        static void Click(ToolStripDropDown menu, string text) => menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick();

        [Fact]
        public void ObjectAttributesComeFromTheNearestObjectWithinTolerance()
        {
            int steel = doc.Materials.Add(new Material { Name = "钢", DiffuseColor = Color.Silver });
            Add(Face(0, 0, 10, 10), wall, "远", steel, ObjectColorSource.ColorFromMaterial);
            Add(Face(2, 0, 10, 10), slab, "近", -1, ObjectColorSource.ColorFromLayer);
            Add(Face(3, 0, 10, 10), wall, "物", -1, ObjectColorSource.ColorFromObject);
            // The nearest object within tolerance 10 wins: offset 1.6 is 0.4 from the face at 2,
            // against 1.4 and 1.6 from the others, so the result is slab's blue and no material.
            var c = Host.Solve(new GetObjectAttributesComponent(), Face(1.6, 0, 10, 10), 10.0);
            Assert.Equal(new object[] { "近", "板", Color.Blue, "无材质" }, Enumerable.Range(0, 4).Select(i => Host.Out(c, i).Single()));
            Host.Solve(c, Face(0.2, 0, 10, 10), 10.0);
            Assert.Equal(new object[] { "远", "墙", Color.Silver, "钢" }, Enumerable.Range(0, 4).Select(i => Host.Out(c, i).Single()));
            Host.Solve(c, Face(3.4, 0, 10, 10), 10.0);
            Assert.Equal(Color.Gold, Host.Out(c, 2).Single());
            // Nothing lies within 10 of offset 50, which gives a warning and empty outputs.
            Host.Solve(c, Face(50, 0, 10, 10), 10.0);
            Assert.Equal(new[] { "未找到对应的 Rhino 对象!" }, Host.Messages(c, GH_RuntimeMessageLevel.Warning));
            Assert.Empty(Host.Out(c, 0));
        }

        [Fact]
        public void LayerAreaSumsTheCheckedLayersFromTheMenu()
        {
            Add(Face(0, 0, 10, 20), wall);
            Add(Triangle(4, 5), wall);
            Add(new PlaneSurface(Plane.WorldXY, new Interval(0, 3), new Interval(0, 2)), wall);
            Add(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(5, 0, 0) }), wall);
            Add(Face(0, 0, 1, 1), slab);
            Add(Triangle(0.0008, 0.001), lines);
            Add(Triangle(0.0008, 0.001), slab);
            // With no layer checked there are no rows and the total is 0.
            var c = Host.Solve(new LayerAreaStatisticsComponent());
            Assert.Empty(Host.Out(c, 0));
            Assert.Equal(0.0, Host.Out(c, 4).Single());
            var menu = Menu(c);
            Assert.Equal(new[] { "全选", "全部取消", "刷新图层列表", "计算", "墙", "板", "线" }, menu.Items.OfType<ToolStripMenuItem>().Select(i => i.Text));
            Click(menu, "线"); Click(menu, "墙");
            Click(menu, "计算");
            // Rows follow layer order, not click order.
            Assert.Equal(new object[] { "墙", "线" }, Host.Out(c, 0));
            Assert.Equal(new object[] { Color.Red, Color.Green }, Host.Out(c, 1));
            // Wall: the triangle 4 × 5 / 2 = 10 and the 3 × 2 surface = 6 leave 200 for the face,
            // 216 in all; the curve adds no area but is counted, so 4 objects. The 4e-7 triangle
            // on lines shows as 0.
            Assert.Equal(new object[] { 216.0, 0.0 }, Host.Out(c, 2));
            Assert.Equal(new object[] { 4, 1 }, Host.Out(c, 3));
            Assert.Equal(new object[] { "墙", "板", "线" }, Host.Out(c, 5));

            Click(menu, "墙"); Click(menu, "板"); Click(menu, "计算");
            Assert.Equal(new object[] { 1.0, 0.0 }, Host.Out(c, 2));
            // Slab's face and 4e-7 triangle show as 1.0 and lines' 4e-7 as 0.0, yet the total
            // shows 1.000001, consistent with summing 1.0000008 unrounded and rounding to six
            // places.
            Assert.Equal(1.000001, Host.Out(c, 4).Single());
        }

        [Fact]
        public void LayerChecksSurviveARefreshAndNewLayersStartUnchecked()
        {
            var c = Host.Solve(new LayerAreaStatisticsComponent());
            Click(Menu(c), "板");
            doc.Layers.Add("新", Color.Black);
            var menu = Menu(c);
            // Refresh keeps the check on slab and adds the new layer unchecked.
            Click(menu, "刷新图层列表");
            menu = Menu(c);
            Assert.Equal(new[] { "板" }, menu.Items.OfType<ToolStripMenuItem>().Where(i => i.Checked).Select(i => i.Text));
            Assert.Contains("新", menu.Items.OfType<ToolStripMenuItem>().Select(i => i.Text));
            Click(menu, "全选");
            Assert.Equal(4, menu.Items.OfType<ToolStripMenuItem>().Count(i => i.Checked));

            // A checked layer deleted from the document drops out of the rows and the layer list
            // at the next computation.
            doc.Layers.Delete(slab, true);
            Click(Menu(c), "计算");
            Assert.Equal(new object[] { "墙", "线", "新" }, Host.Out(c, 0));
            Assert.Equal(new object[] { "墙", "线", "新" }, Host.Out(c, 5));
        }

        [Fact]
        public void LayerCurveLengthsComputeOnTheButton()
        {
            Add(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(3, 4, 0) }), lines);
            Add(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0) }), lines);
            Add(Face(0, 0, 10, 10), lines);
            Add(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(0, 0, 1.0000004) }), wall);
            var c = Host.Solve(new LayerCurveStatisticsComponent());
            var menu = Menu(c);
            Assert.DoesNotContain("计算", menu.Items.OfType<ToolStripMenuItem>().Select(i => i.Text));
            Click(menu, "线"); Click(menu, "墙"); Click(menu, "板");
            // Expiring without the button leaves outputs empty with one remark.
            c.ExpireSolution(true);
            Assert.Empty(Host.Out(c, 0));
            Assert.Single(Host.Messages(c, GH_RuntimeMessageLevel.Remark));

            Host.ClickButton(c);
            Assert.Equal(new object[] { "墙", "板", "线" }, Host.Out(c, 0));
            // Lines has a 5 and a 2 polyline, 7; its face is not counted. Wall's 1.0000004 line
            // shows as 1.0, and the total as 8.0.
            Assert.Equal(new object[] { 1.0, 0.0, 7.0 }, Host.Out(c, 2));
            var tree = c.Params.Output[3].VolatileData;
            // Per-curve lengths branch by row index; slab has no curves, so there is no branch 1.
            Assert.Equal(new[] { new GH_Path(0), new GH_Path(2) }, tree.Paths);
            Assert.Equal(new[] { 5.0, 2.0 }, tree.Branch(new GH_Path(2)).Cast<double>());
            Assert.Equal(new object[] { 1, 0, 2 }, Host.Out(c, 4));
            Assert.Equal(8.0, Host.Out(c, 5).Single());

            doc.Layers.Delete(slab, true);
            // After slab is deleted the next press drops it from rows, output 6 and the menu.
            Host.ClickButton(c);
            Assert.Equal(new object[] { "墙", "线" }, Host.Out(c, 0));
            Assert.Equal(new object[] { "墙", "线" }, Host.Out(c, 6));
            Assert.DoesNotContain("板", Menu(c).Items.OfType<ToolStripMenuItem>().Select(i => i.Text));
        }
    }
}
