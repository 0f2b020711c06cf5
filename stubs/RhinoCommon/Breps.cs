// Stand-in for RhinoCommon: breps as sets of planar polygon faces, meshes, text and mass properties.
// Not Rhino: a plain model that lets the plug-in's own code run outside Rhino.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>A planar face: an outer loop and holes; its plane's x-axis runs along its first edge.</summary>
    public class BrepFace : Surface
    {
        internal List<Point3d> Outer;
        internal List<List<Point3d>> Holes;
        internal BrepFace(IEnumerable<Point3d> outer, IEnumerable<List<Point3d>> holes)
        {
            Outer = Open(outer); Holes = (holes ?? new List<Point3d>[0]).Select(Open).ToList();
            Vector3d x = Outer[1] - Outer[0];
            Frame = new Plane(Outer[0], x, Vector3d.CrossProduct(new PolylineCurve(Outer).AreaVector(), x));
            var l = Outer.Select(Frame.Local).ToList();
            U = new Interval(l.Min(p => p.X), l.Max(p => p.X)); V = new Interval(l.Min(p => p.Y), l.Max(p => p.Y));
            Frame = new Plane(Frame.PointAt(0, 0), Frame.XAxis, Frame.YAxis);
        }
        static List<Point3d> Open(IEnumerable<Point3d> loop)
        {
            var l = loop.ToList();
            if (l.Count > 1 && l[0].DistanceTo(l[l.Count - 1]) < 1e-9) l.RemoveAt(l.Count - 1);
            return l;
        }
        internal IEnumerable<List<Point3d>> Loops => new[] { Outer }.Concat(Holes);
        internal override List<Point3d> Outline => Outer;
        public override bool IsValid => Outer.Count >= 3 && Area > 0;
        internal double Area => new PolylineCurve(Outer).AreaVector().Length - Holes.Sum(h => new PolylineCurve(h).AreaVector().Length);
        /// <summary>Inside the outer loop and outside every hole; a point on a loop counts as on the face.</summary>
        internal bool Contains(Point3d local, double tol)
        {
            double t = Math.Max(tol, 1e-6);
            if (Math.Abs(local.Z) > t) return false;
            var loops = Loops.Select(l => l.Select(Frame.Local).ToList()).ToList();
            if (loops.Any(l => OnLoop(l, local, t))) return true;
            return Inside(loops[0], local) && !loops.Skip(1).Any(h => Inside(h, local));
        }
        /// <summary>The loop and the point in plane coordinates.</summary>
        static bool OnLoop(List<Point3d> l, Point3d local, double tol)
        {
            for (int i = 0; i < l.Count; i++)
            {
                Point3d a = l[i], b = l[(i + 1) % l.Count];
                Vector3d ab = new Vector3d(b.X - a.X, b.Y - a.Y, 0), ap = new Vector3d(local.X - a.X, local.Y - a.Y, 0);
                double f = ab.SquareLength == 0 ? 0 : Math.Max(0, Math.Min(1, ap * ab / ab.SquareLength));
                if ((ap - ab * f).Length <= tol) return true;
            }
            return false;
        }
        static bool Inside(List<Point3d> l, Point3d local)
        {
            bool c = false;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                if ((l[i].Y > local.Y) != (l[j].Y > local.Y) && local.X < (l[j].X - l[i].X) * (local.Y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X) c = !c;
            return c;
        }
        internal BrepFace Copy(Transform? x = null) =>
            new BrepFace(Outer.Select(p => x?.Apply(p) ?? p), Holes.Select(h => h.Select(p => x?.Apply(p) ?? p).ToList()));
        public override Brep ToBrep() => DuplicateFace(false);
        public Surface UnderlyingSurface() => new Surface(Frame, U, V);
        public Brep DuplicateFace(bool duplicateMeshes) => new Brep(new[] { Copy() });

        /// <summary>Each closed curve lying inside the face becomes a hole, and its inside a face of its own.</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance)
        {
            var cut = curves.Where(c => c.IsClosed && c.Pts.All(p => Contains(Frame.Local(p), tolerance))).ToList();
            if (cut.Count == 0) return null;
            var faces = new List<BrepFace> { new BrepFace(Outer, Holes.Concat(cut.Select(c => c.Pts))) };
            faces.AddRange(cut.Select(c => new BrepFace(c.Pts, null)));
            return new Brep(faces);
        }
    }

    public class BrepEdge : Curve
    {
        internal BrepEdge(Point3d a, Point3d b, int valence) : base(new[] { a, b }) { Valence = valence == 1 ? EdgeAdjacency.Naked : valence == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold; }
        public EdgeAdjacency Valence { get; }
        public Curve EdgeCurve => DuplicateCurve();
    }

    public class BrepVertex { internal BrepVertex(Point3d p) { Location = p; } public Point3d Location { get; } }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        internal readonly List<BrepFace> Items;
        internal BrepFaceList(List<BrepFace> items) { Items = items; }
        public int Count => Items.Count;
        public BrepFace this[int index] => Items[index];
        public bool SplitKinkyFaces() => false;   // a planar face has no kinks
        public IEnumerator<BrepFace> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly List<BrepEdge> items;
        internal BrepEdgeList(List<BrepEdge> items) { this.items = items; }
        public int Count => items.Count;
        public IEnumerator<BrepEdge> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        readonly List<BrepVertex> items;
        internal BrepVertexList(List<BrepVertex> items) { this.items = items; }
        public IEnumerator<BrepVertex> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Brep : GeometryBase
    {
        internal const double Tol = 1e-6;
        internal Brep(IEnumerable<BrepFace> faces)
        {
            Faces = new BrepFaceList(faces.ToList());
        }
        public BrepFaceList Faces { get; private set; }
        internal override IEnumerable<Point3d> Points => Faces.SelectMany(f => f.Outer);
        public override bool IsValid => Faces.Count > 0 && Faces.All(f => f.IsValid);

        internal static string Key(Point3d p) => $"{Math.Round(p.X / Tol)},{Math.Round(p.Y / Tol)},{Math.Round(p.Z / Tol)}";
        internal IEnumerable<(Point3d a, Point3d b)> Segments =>
            Faces.SelectMany(f => f.Loops).SelectMany(l => l.Select((p, i) => (p, l[(i + 1) % l.Count])));
        public BrepEdgeList Edges => new BrepEdgeList(Segments
            .GroupBy(s => string.Join("|", new[] { Key(s.a), Key(s.b) }.OrderBy(k => k)))
            .Select(g => new BrepEdge(g.First().a, g.First().b, g.Count())).ToList());
        public BrepVertexList Vertices => new BrepVertexList(Faces.SelectMany(f => f.Loops).SelectMany(l => l)
            .GroupBy(Key).Select(g => new BrepVertex(g.First())).ToList());
        public bool IsSolid => Faces.Count > 0 && Edges.All(e => e.Valence == EdgeAdjacency.Interior);

        public override bool Transform(Transform xform) { Faces = new BrepFaceList(Faces.Select(f => f.Copy(xform)).ToList()); return true; }
        public override GeometryBase Duplicate() => DuplicateBrep();
        public Brep DuplicateBrep() => new Brep(Faces.Select(f => f.Copy()));
        public void Append(Brep other) { Faces = new BrepFaceList(Faces.Concat(other.Faces).Select(f => f.Copy()).ToList()); }
        public double GetArea() => Faces.Sum(f => f.Area);
        /// <summary>
        /// Does nothing in this stub, whereas Rhino's Compact shrinks the brep's internal arrays
        /// and drops unreferenced elements; the face list here stays as it was.
        /// </summary>
        public void Compact() { }

        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance) =>
            inputLoops.Where(c => c != null && c.IsClosed && c.TryGetPlane(out _, tolerance)).Select(c => new Brep(new[] { new BrepFace(c.Pts, null) })).ToArray();

        /// <summary>Puts a face in each closed naked loop that is planar.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var naked = Edges.Where(e => e.Valence == EdgeAdjacency.Naked).Select(e => (Curve)e).ToList();
            var caps = Curve.JoinCurves(naked, Math.Max(tolerance, Tol)).Where(c => c.IsClosed && c.TryGetPlane(out _, tolerance)).ToList();
            if (caps.Count == 0) return null;
            return new Brep(Faces.Select(f => f.Copy()).Concat(caps.Select(c => new BrepFace(c.Pts, null))));
        }

        /// <summary>Merges the faces into breps of faces that share an edge.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            // The tolerance argument is unused: two groups join only when an edge's ends match
            // vertices after rounding to Tol, whereas Rhino joins edges that lie within the given
            // tolerance.
            var groups = brepsToJoin.Where(b => b != null).Select(b => b.Faces.Select(f => f.Copy()).ToList()).ToList();
            for (bool merged = true; merged;)
            {
                merged = false;
                for (int i = 0; i < groups.Count && !merged; i++)
                    for (int j = i + 1; j < groups.Count && !merged; j++)
                    {
                        var keys = new HashSet<string>(new Brep(groups[i]).Vertices.Select(v => Key(v.Location)));
                        if (new Brep(groups[j]).Edges.Any(e => keys.Contains(Key(e.PointAtStart)) && keys.Contains(Key(e.PointAtEnd))))
                        { groups[i].AddRange(groups[j]); groups.RemoveAt(j); merged = true; }
                    }
            }
            return groups.Select(g => new Brep(g)).ToArray();
        }

        /// <summary>Straight loft: joins polylines of equal point count with quads.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // start, end, loftType and closed are ignored: every loft is straight quads between
            // matching points, and curves with differing point counts give an empty array, whereas
            // Rhino lofts any curves and honours the loft type.
            var list = curves.ToList();
            if (list.Count < 2 || list.Any(c => c.Pts.Count != list[0].Pts.Count)) return new Brep[0];
            var faces = new List<BrepFace>();
            for (int k = 0; k + 1 < list.Count; k++)
                for (int i = 0; i + 1 < list[k].Pts.Count; i++)
                {
                    var q = new[] { list[k].Pts[i], list[k].Pts[i + 1], list[k + 1].Pts[i + 1], list[k + 1].Pts[i] };
                    if (new PolylineCurve(q).AreaVector().Length > 1e-12) faces.Add(new BrepFace(q, null));
                }
            return faces.Count == 0 ? new Brep[0] : new[] { new Brep(faces) };
        }

        /// <summary>Carries the shape along the rail: a copy at each rail vertex, turned with the rail, lofted straight.</summary>
        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance)
        {
            // closed and tolerance are ignored, and only the rail's vertices place sections,
            // whereas Rhino sweeps along the rail's true shape.
            if (rail == null || shape == null || rail.Pts.Count < 2) return new Brep[0];
            var sections = new List<Curve>();
            Plane prev = new Plane(rail.PointAtStart, rail.TangentAtStart);
            var local = shape.Pts.Select(p => prev.Local(p)).ToList();
            for (int i = 0; i < rail.Pts.Count; i++)
            {
                Vector3d t = i == 0 ? rail.TangentAtStart : i == rail.Pts.Count - 1 ? rail.TangentAtEnd
                    : Curve.Unit(Curve.Unit(rail.Pts[i] - rail.Pts[i - 1]) + Curve.Unit(rail.Pts[i + 1] - rail.Pts[i]));
                var axis = Vector3d.CrossProduct(prev.ZAxis, t);
                var cur = new Plane(prev);
                if (axis.Length > 1e-12) cur.Rotate(Vector3d.VectorAngle(prev.ZAxis, t), axis);
                cur.Origin = rail.Pts[i];
                sections.Add(new PolylineCurve(local.Select(l => cur.PointAt(l.X, l.Y) + cur.ZAxis * l.Z)));
                prev = cur;
            }
            return CreateFromLoft(sections, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
        }

        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            // Only closed cutters lying wholly inside a face cut it, and open or crossing curves
            // are dropped, whereas Rhino splits along any cutter that crosses the brep.
            var cut = cutters.ToList();
            var pieces = Faces.Select(f => f.Split(cut, intersectionTolerance)).ToList();
            if (pieces.All(p => p == null)) return new Brep[0];
            return pieces.SelectMany((p, i) => p == null ? new[] { Faces[i].Copy() } : p.Faces.Select(f => f.Copy()))
                .Select(f => new Brep(new[] { f })).ToArray();
        }

        /// <summary>
        /// Never merges anything and always returns false here, whereas Rhino merges adjacent
        /// coplanar faces and reports whether any were merged.
        /// </summary>
        public bool MergeCoplanarFaces(double tolerance, double angleTolerance) => false;

        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = new ComponentIndex(ComponentIndexType.InvalidType, -1); s = t = 0; normal = Vector3d.Unset;
            double best = double.MaxValue;
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                var l = f.Frame.Local(testPoint);
                // A face is tried only when the point projects inside it, so a point whose nearest
                // spot is on an edge outside every face's projection gives false, whereas Rhino
                // would return that edge point.
                if (!f.Contains(new Point3d(l.X, l.Y, 0), 0)) continue;
                double d = Math.Abs(l.Z);
                if (d < best && (maximumDistance <= 0 || d <= maximumDistance))
                { best = d; closestPoint = f.PointAt(l.X, l.Y); ci = new ComponentIndex(ComponentIndexType.BrepFace, i); s = l.X; t = l.Y; normal = f.Frame.ZAxis; }
            }
            return best < double.MaxValue;
        }

        /// <summary>Puts a hole in each face that the cutter prism pierces, joined by the prism's wall.</summary>
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            // Works only when the cutter came from Extrusion.ToBrep and pierces exactly two faces;
            // anything else gives an empty array, whereas Rhino subtracts general closed breps.
            var prism = secondBrep as ExtrusionBrep;
            if (prism == null) return new Brep[0];
            var faces = new List<BrepFace>(); var holes = new List<List<Point3d>>();
            foreach (var f in firstBrep.Faces)
            {
                double dn = prism.Direction * f.Frame.ZAxis;
                if (Math.Abs(dn) < 1e-9) { faces.Add(f.Copy()); continue; }
                var hole = prism.Profile.Select(p => p + prism.Direction * (-f.Frame.DistanceTo(p) / dn)).ToList();
                var t = hole.Select(p => (p - prism.Profile[0]) * prism.Direction / (prism.Direction * prism.Direction)).ToList();
                if (t.Any(x => x < -1e-9 || x > 1 + 1e-9) || !hole.All(p => f.Contains(f.Frame.Local(p), tolerance))) { faces.Add(f.Copy()); continue; }
                faces.Add(new BrepFace(f.Outer, f.Holes.Concat(new[] { hole })));
                holes.Add(hole);
            }
            if (holes.Count != 2) return new Brep[0];
            faces.AddRange(CreateFromLoft(holes.Select(h => (Curve)new PolylineCurve(h.Concat(new[] { h[0] }))), Point3d.Unset, Point3d.Unset, LoftType.Straight, false)[0].Faces.Select(f => f.Copy()));
            return new[] { new Brep(faces) };
        }
    }

    internal class ExtrusionBrep : Brep
    {
        internal List<Point3d> Profile; internal Vector3d Direction;
        internal ExtrusionBrep(IEnumerable<BrepFace> faces, List<Point3d> profile, Vector3d direction) : base(faces) { Profile = profile; Direction = direction; }
    }

    /// <summary>A straight prism over a closed planar curve.</summary>
    public class Extrusion : Surface
    {
        Curve profile; double height; bool cap;
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.IsClosed || !planarCurve.TryGetPlane(out _, 1e-6)) return null;
            return new Extrusion { profile = planarCurve.DuplicateCurve(), height = height, cap = cap };
        }
        public override Brep ToBrep()
        {
            profile.TryGetPlane(out var plane, 1e-6);
            var dir = plane.ZAxis * height;
            var top = profile.DuplicateCurve(); top.Transform(Geometry.Transform.Translation(dir));
            var faces = CreateSides(top);
            if (cap) { faces.Add(new BrepFace(profile.Pts, null)); faces.Add(new BrepFace(top.Pts, null)); }
            return new ExtrusionBrep(faces, profile.Pts.Take(profile.Pts.Count - 1).ToList(), dir);
        }
        List<BrepFace> CreateSides(Curve top) => Brep.CreateFromLoft(new[] { profile, top }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false)[0].Faces.Select(f => f.Copy()).ToList();
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        internal override IEnumerable<Point3d> Points => Vertices.Items;
        internal double Area => Faces.Items.Sum(f => new PolylineCurve(f.Select(i => Vertices.Items[i])).AreaVector().Length);
    }
    public class MeshVertexList { internal List<Point3d> Items = new List<Point3d>(); public int Add(double x, double y, double z) { Items.Add(new Point3d(x, y, z)); return Items.Count - 1; } }
    public class MeshFaceList
    {
        internal List<int[]> Items = new List<int[]>();
        public int AddFace(int a, int b, int c) { Items.Add(new[] { a, b, c }); return Items.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { Items.Add(new[] { a, b, c, d }); return Items.Count - 1; }
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; }
        public Point3d Point { get; private set; }
        public int FontHeight { get; set; }
        internal override IEnumerable<Point3d> Points => new[] { Point };
        public override bool Transform(Transform xform) { Point = xform.Apply(Point); return true; }
    }

    public class TextEntity : GeometryBase
    {
        public string PlainText { get; private set; }
        public Plane Plane { get; private set; }
        public double TextHeight { get; set; } = 1;
        public Rhino.DocObjects.TextJustification Justification { get; set; }
        internal override IEnumerable<Point3d> Points => new[] { Plane.Origin };
        /// <summary>
        /// The style, wrapping, width and rotation arguments are ignored, so the text lies
        /// unrotated on the given plane, whereas Rhino applies the dimension style and turns the
        /// text by rotationRadians.
        /// </summary>
        public static TextEntity Create(string text, Plane plane, Rhino.DocObjects.DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians) =>
            new TextEntity { PlainText = text, Plane = plane };
        public override bool Transform(Transform xform)
        {
            var o = xform.Apply(Plane.Origin);
            Plane = new Plane(o, xform.Apply(Plane.Origin + Plane.XAxis) - o, xform.Apply(Plane.Origin + Plane.YAxis) - o);
            return true;
        }

        /// <summary>The glyph outlines from GraphicsPath.AddString, flattened and scaled to the text height.</summary>
        public Curve[] CreateCurves(Rhino.DocObjects.DimensionStyle dimstyle, bool allowOpen, double smallCapsScale, double spacing)
        {
            using (var path = new GraphicsPath())
            {
                // Always uses the generic sans-serif font, and the dimension style, allowOpen,
                // small-caps scale and spacing arguments have no effect, unlike Rhino, which takes
                // the font and its settings from the style.
                path.AddString(PlainText ?? "", FontFamily.GenericSansSerif, 0, 100f, new PointF(0, 0), StringFormat.GenericTypographic);
                path.Flatten();
                var b = path.GetBounds();
                double s = TextHeight / 100.0;
                bool mid = (Justification & Rhino.DocObjects.TextJustification.Center) != 0;
                double cx = mid ? b.X + b.Width / 2 : 0, cy = mid ? b.Y + b.Height / 2 : b.Bottom;
                var result = new List<Curve>(); var cur = new List<Point3d>();
                var pts = path.PathPoints; var types = path.PathTypes;
                var plane = Plane;
                for (int i = 0; i < pts.Length; i++)
                {
                    if ((types[i] & 0x7) == 0 && cur.Count > 0) { result.Add(Close(cur)); cur = new List<Point3d>(); }
                    cur.Add(plane.PointAt((pts[i].X - cx) * s, -(pts[i].Y - cy) * s));
                    if ((types[i] & 0x80) != 0) { result.Add(Close(cur)); cur = new List<Point3d>(); }
                }
                if (cur.Count > 1) result.Add(Close(cur));
                return result.ToArray();
            }
        }
        static Curve Close(List<Point3d> pts) { if (pts[0] != pts[pts.Count - 1]) pts.Add(pts[0]); return new PolylineCurve(pts); }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out var plane, 1e-6)) return null;
            var l = closedPlanarCurve.Pts.Select(plane.Local).ToList();
            double a = 0, cx = 0, cy = 0;
            for (int i = 0; i + 1 < l.Count; i++)
            {
                double c = l[i].X * l[i + 1].Y - l[i + 1].X * l[i].Y;
                a += c; cx += (l[i].X + l[i + 1].X) * c; cy += (l[i].Y + l[i + 1].Y) * c;
            }
            if (Math.Abs(a) < 1e-15) return null;
            return new AreaMassProperties { Area = Math.Abs(a) / 2, Centroid = plane.PointAt(cx / (3 * a), cy / (3 * a)) };
        }
        public static AreaMassProperties Compute(Brep brep) => brep == null ? null : Sum(brep.Faces.Select(f => Compute((Surface)f)));
        /// <summary>
        /// The centroid here is the bounding-box centre rather than the area centroid Rhino
        /// computes, and the two differ for any lopsided mesh.
        /// </summary>
        public static AreaMassProperties Compute(Mesh mesh) => mesh == null ? null : new AreaMassProperties { Area = mesh.Area, Centroid = mesh.GetBoundingBox(true).Center };
        public static AreaMassProperties Compute(Surface surface)
        {
            if (surface is BrepFace f)
                return Sum(new[] { Compute(new PolylineCurve(f.Outer.Concat(new[] { f.Outer[0] }))) }
                    .Concat(f.Holes.Select(h => Negate(Compute(new PolylineCurve(h.Concat(new[] { h[0] })))))));
            return surface == null ? null : Compute(surface.ToBrep());
        }
        static AreaMassProperties Negate(AreaMassProperties p) => p == null ? null : new AreaMassProperties { Area = -p.Area, Centroid = p.Centroid };
        static AreaMassProperties Sum(IEnumerable<AreaMassProperties> parts)
        {
            var list = parts.Where(p => p != null).ToList();
            double a = list.Sum(p => p.Area);
            if (list.Count == 0 || Math.Abs(a) < 1e-15) return null;
            var c = list.Aggregate(new Point3d(0, 0, 0), (s, p) => s + p.Centroid * (p.Area / a));
            return new AreaMassProperties { Area = a, Centroid = c };
        }
    }

    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        /// <summary>
        /// Divergence theorem over the faces of a closed brep: the faces are first turned to agree
        /// across their shared edges, then each adds its area times its height over the origin.
        /// </summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            var faces = brep.Faces.Items;
            var normal = faces.Select(f => Curve.Unit(new PolylineCurve(f.Outer).AreaVector())).ToList();
            // Each loop's edges as the face runs them: a hole runs against its outer loop.
            var uses = new Dictionary<string, List<(int face, bool forward)>>();
            for (int i = 0; i < faces.Count; i++)
                foreach (var loop in faces[i].Loops)
                {
                    bool along = loop == faces[i].Outer || new PolylineCurve(loop).AreaVector() * normal[i] < 0;
                    for (int k = 0; k < loop.Count; k++)
                    {
                        Point3d a = loop[k], b = loop[(k + 1) % loop.Count];
                        string ka = Brep.Key(a), kb = Brep.Key(b);
                        string key = string.CompareOrdinal(ka, kb) < 0 ? ka + "|" + kb : kb + "|" + ka;
                        if (!uses.TryGetValue(key, out var list)) uses[key] = list = new List<(int, bool)>();
                        list.Add((i, (string.CompareOrdinal(ka, kb) < 0) == along));
                    }
                }
            var sign = new int[faces.Count];
            var queue = new Queue<int>();
            sign[0] = 1; queue.Enqueue(0);
            while (queue.Count > 0)
            {
                int f = queue.Dequeue();
                foreach (var list in uses.Values.Where(l => l.Any(u => u.face == f)))
                {
                    var mine = list.First(u => u.face == f);
                    foreach (var other in list.Where(u => u.face != f && sign[u.face] == 0))
                    {
                        // Neighbours run a shared edge in opposite directions.
                        sign[other.face] = mine.forward == other.forward ? -sign[f] : sign[f];
                        queue.Enqueue(other.face);
                    }
                }
            }
            double v = 0;
            for (int i = 0; i < faces.Count; i++)
                v += sign[i] * faces[i].Area * (normal[i] * faces[i].Outer[0].AsVector) / 3.0;
            return new VolumeMassProperties { Volume = Math.Abs(v) };
        }
    }
}
