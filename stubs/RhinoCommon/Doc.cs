// Stand-in for RhinoCommon: the Rhino document (layers, objects, materials, dimension styles).
// Not Rhino: a plain model that lets the plug-in's own code run outside Rhino.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        /// <summary>Null until a host sets one.</summary>
        public static RhinoDoc ActiveDoc { get; set; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public LayerTable Layers { get; }
        public ObjectTable Objects { get; }
        public MaterialTable Materials { get; } = new MaterialTable();
        public DimStyleTable DimStyles { get; } = new DimStyleTable();
        public RhinoDoc() { Layers = new LayerTable(); Objects = new ObjectTable(this); }
    }

    public static class RhinoApp
    {
        /// <summary>Runs the call at once: the stand-in has no UI thread of its own.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => method.DynamicInvoke(args);
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }

    public class ObjectAttributes
    {
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public Color DrawColor(RhinoDoc document)
        {
            switch (ColorSource)
            {
                case ObjectColorSource.ColorFromObject: return ObjectColor;
                case ObjectColorSource.ColorFromMaterial:
                    if (MaterialIndex >= 0 && MaterialIndex < document.Materials.Count) return document.Materials[MaterialIndex].DiffuseColor;
                    break;
            }
            return document.Layers[LayerIndex].Color;
        }
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes) { Geometry = geometry; Attributes = attributes; Id = Guid.NewGuid(); }
        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public string Name => Attributes.Name;
    }

    public class Layer
    {
        public string Name { get; set; }
        public Color Color { get; set; } = Color.Black;
        public int Index { get; internal set; }
        /// <summary>A deleted layer stays in the table, as in Rhino.</summary>
        public bool IsDeleted { get; internal set; }
    }

    public class Material
    {
        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.White;
    }

    public class DimensionStyle { }

    [Flags]
    public enum TextJustification { None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144 }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> layers = new List<Layer>();
        public int Count => layers.Count;
        public Layer this[int index] => layers[index];
        /// <summary>
        /// Any name is accepted, even one already in the table, and a new index is always returned,
        /// whereas Rhino refuses a top-level name that is already in use and returns -1.
        /// </summary>
        public int Add(string layerName, Color layerColor)
        {
            layers.Add(new Layer { Name = layerName, Color = layerColor, Index = layers.Count });
            return layers.Count - 1;
        }
        public bool Delete(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= layers.Count || layers[layerIndex].IsDeleted) return false;
            layers[layerIndex].IsDeleted = true;
            return true;
        }
        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }
        /// <summary>
        /// Nothing is checked, so geometry that is not valid still gets a new id, whereas Rhino
        /// does not add it and returns Guid.Empty.
        /// </summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var o = new RhinoObject(geometry, attributes ?? new ObjectAttributes());
            objects.Add(o);
            return o.Id;
        }
        public RhinoObject[] FindByLayer(Layer layer) => objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable
    {
        readonly List<Material> materials = new List<Material>();
        public int Count => materials.Count;
        public Material this[int index] => materials[index];
        public int Add(Material material) { materials.Add(material); return materials.Count - 1; }
    }

    public class DimStyleTable
    {
        public DimensionStyle Current { get; } = new DimensionStyle();
    }
}

namespace Rhino.Geometry
{
    /// <summary>
    /// Unfolds a brep of planar faces into world XY: the first face is laid on XY, and each
    /// neighbour across an interior edge is turned about that edge into its parent's plane, on the
    /// far side of it. A following curve moves with the face it lies on.
    /// </summary>
    public class Unroller
    {
        readonly Brep brep;
        readonly List<Curve> following = new List<Curve>();
        public Unroller(Brep brep) { this.brep = brep; }
        public int AddFollowingGeometry(Curve curve) { following.Add(curve); return following.Count - 1; }

        public Brep[] PerformUnroll(out Curve[] unrolledCurves, out Point3d[] unrolledPoints, out TextDot[] unrolledDots)
        {
            // The point and dot arrays always come back empty, because only curves can be added to
            // follow here, whereas Rhino's unroller also accepts points and text dots.
            unrolledPoints = new Point3d[0]; unrolledDots = new TextDot[0]; unrolledCurves = new Curve[0];
            if (brep == null || brep.Faces.Count == 0) return null;
            var faces = brep.Faces.Items;
            var xf = new Transform?[faces.Count];
            xf[0] = Transform.PlaneToPlane(faces[0].Frame, Plane.WorldXY);
            var queue = new Queue<int>(); queue.Enqueue(0);
            while (queue.Count > 0)
            {
                int p = queue.Dequeue();
                for (int c = 0; c < faces.Count; c++)
                {
                    if (xf[c] != null || !SharedEdge(faces[p], faces[c], out Point3d a, out Point3d b)) continue;
                    xf[c] = xf[p].Value * Hinge(faces[p], faces[c], a, b);
                    queue.Enqueue(c);
                }
            }
            var placed = Enumerable.Range(0, faces.Count).Where(i => xf[i] != null).ToList();
            var flat = new Brep(placed.Select(i => faces[i].Copy(xf[i])));
            unrolledCurves = following.Select(curve =>
            {
                int f = placed.FirstOrDefault(i => curve.Pts.All(q => faces[i].Contains(faces[i].Frame.Local(q), 1e-6)));
                if (!curve.Pts.All(q => faces[f].Contains(faces[f].Frame.Local(q), 1e-6))) return null;
                var copy = curve.DuplicateCurve(); copy.Transform(xf[f].Value); return copy;
            }).Where(c => c != null).ToArray();
            return new[] { flat };
        }

        static bool SharedEdge(BrepFace f, BrepFace g, out Point3d a, out Point3d b)
        {
            a = b = Point3d.Unset;
            if (ReferenceEquals(f, g)) return false;
            foreach (var loop in f.Loops)
                for (int i = 0; i < loop.Count; i++)
                {
                    Point3d p = loop[i], q = loop[(i + 1) % loop.Count];
                    foreach (var other in g.Loops)
                        for (int j = 0; j < other.Count; j++)
                        {
                            Point3d r = other[j], s = other[(j + 1) % other.Count];
                            if ((p.DistanceTo(r) < 1e-6 && q.DistanceTo(s) < 1e-6) || (p.DistanceTo(s) < 1e-6 && q.DistanceTo(r) < 1e-6)) { a = p; b = q; return true; }
                        }
                }
            return false;
        }

        /// <summary>The turn about edge ab that lays the child face into the parent's plane, away from the parent.</summary>
        static Transform Hinge(BrepFace parent, BrepFace child, Point3d a, Point3d b)
        {
            Vector3d e = b - a, np = parent.Frame.ZAxis, nc = child.Frame.ZAxis;
            e.Unitize();
            var side = Vector3d.CrossProduct(np, e);
            Point3d pc = parent.GetBoundingBox(true).Center, cc = new BoundingBox(child.Outer).Center;
            Transform best = Transform.Identity; double bestSide = double.MaxValue;
            foreach (var target in new[] { np, -np })
            {
                double angle = Math.Atan2(Vector3d.CrossProduct(nc, target) * e, nc * target);
                var r = Transform.Rotation(angle, e, a);
                double s = ((r.Apply(cc) - a) * side) * ((pc - a) * side);
                if (s < bestSide) { bestSide = s; best = r; }
            }
            return best;
        }
    }
}
