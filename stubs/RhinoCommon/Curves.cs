// Stand-in for RhinoCommon: geometry base, curves (every curve is a polyline) and planar surfaces.
// Not Rhino: a plain model that lets the plug-in's own code run outside Rhino.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Rhino.Runtime;

namespace Rhino.Geometry
{
    public class GeometryBase : CommonObject
    {
        public GeometryBase() { }
        protected GeometryBase(SerializationInfo info, StreamingContext context) { }
        internal virtual IEnumerable<Point3d> Points => Enumerable.Empty<Point3d>();
        /// <summary>
        /// The accurate flag is ignored, so the box always spans the stored points exactly, whereas
        /// Rhino may return a looser box when accurate is false.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points);
        public BoundingBox GetBoundingBox(Plane plane, out Box worldBox)
        {
            var bb = new BoundingBox(Points.Select(plane.Local));
            worldBox = new Box(plane, new Interval(bb.Min.X, bb.Max.X), new Interval(bb.Min.Y, bb.Max.Y), new Interval(bb.Min.Z, bb.Max.Z));
            return bb;
        }
        /// <summary>
        /// Any type that does not override this returns false and stays unchanged, whereas Rhino
        /// transforms every kind of geometry.
        /// </summary>
        public virtual bool Transform(Transform xform) => false;
        public virtual GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();
    }

    public class Curve : GeometryBase
    {
        internal List<Point3d> Pts;
        internal Curve(IEnumerable<Point3d> points) { Pts = points.ToList(); }
        internal override IEnumerable<Point3d> Points => Pts;
        public override bool IsValid => Pts.Count > 1 && GetLength() > 0;
        public override bool Transform(Transform xform) { Pts = Pts.Select(xform.Apply).ToList(); return true; }
        public override GeometryBase Duplicate() => DuplicateCurve();
        public Curve DuplicateCurve() => new PolylineCurve(Pts);
        public Point3d PointAtStart => Pts[0];
        public Point3d PointAtEnd => Pts[Pts.Count - 1];
        public Vector3d TangentAtStart => Unit(Pts[1] - Pts[0]);
        public Vector3d TangentAtEnd => Unit(Pts[Pts.Count - 1] - Pts[Pts.Count - 2]);
        public Interval Domain => new Interval(0, Pts.Count - 1);
        public bool IsClosed => Pts.Count > 3 && Pts[0].DistanceTo(Pts[Pts.Count - 1]) < 1e-9;
        public bool Reverse() { Pts.Reverse(); return true; }
        public double GetLength() { double l = 0; for (int i = 1; i < Pts.Count; i++) l += Pts[i].DistanceTo(Pts[i - 1]); return l; }
        internal static Vector3d Unit(Vector3d v) { v.Unitize(); return v; }

        public bool PerpendicularFrameAt(double t, out Plane plane)
        {
            int i = Math.Max(0, Math.Min(Pts.Count - 2, (int)Math.Floor(t)));
            var p = Pts[i] + (Pts[i + 1] - Pts[i]) * (t - i);
            plane = new Plane(p, Pts[i + 1] - Pts[i]);
            return true;
        }

        /// <summary>
        /// The tolerance is ignored, and a copy of the start point is appended, so this always
        /// returns true; Rhino instead moves the end point onto the start, and fails when the gap
        /// is larger than a positive tolerance.
        /// </summary>
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            Pts.Add(Pts[0]);
            return true;
        }

        /// <summary>Newell normal of the point loop: its length is twice the enclosed area.</summary>
        internal Vector3d AreaVector()
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < Pts.Count; i++)
            {
                Point3d a = Pts[i], b = Pts[(i + 1) % Pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new Vector3d(x, y, z) * 0.5;
        }

        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var n = AreaVector();
            if (n.Length < 1e-12)
            {
                var d = Pts.Select(p => p - Pts[0]).FirstOrDefault(v => v.Length > 1e-9);
                var c = Pts.Select(p => Vector3d.CrossProduct(d, p - Pts[0])).FirstOrDefault(v => v.Length > 1e-9);
                if (c.Length < 1e-9) return false;
                n = c;
            }
            var pl = new Plane(Pts[0], n);
            if (Pts.Any(p => Math.Abs(pl.DistanceTo(p)) > Math.Max(tolerance, 1e-9))) return false;
            plane = pl;
            return true;
        }

        public bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(Pts); return true; }
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) => new PolylineCurve(Pts);

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var open = inputCurves.Where(c => c != null).Select(c => new List<Point3d>(c.Pts)).ToList();
            var result = new List<Curve>();
            while (open.Count > 0)
            {
                var chain = open[0]; open.RemoveAt(0);
                for (bool grew = true; grew && !(chain.Count > 3 && chain[0].DistanceTo(chain[chain.Count - 1]) <= joinTolerance);)
                {
                    grew = false;
                    for (int i = 0; i < open.Count && !grew; i++)
                    {
                        var c = open[i];
                        if (chain[chain.Count - 1].DistanceTo(c[c.Count - 1]) <= joinTolerance || chain[0].DistanceTo(c[0]) <= joinTolerance) c.Reverse();
                        if (chain[chain.Count - 1].DistanceTo(c[0]) <= joinTolerance) { chain.AddRange(c.Skip(1)); grew = true; }
                        else if (chain[0].DistanceTo(c[c.Count - 1]) <= joinTolerance) { chain.InsertRange(0, c.Take(c.Count - 1)); grew = true; }
                        if (grew) open.RemoveAt(i);
                    }
                }
                if (chain.Count > 3 && chain[0].DistanceTo(chain[chain.Count - 1]) <= joinTolerance) chain[chain.Count - 1] = chain[0];
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }

        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance) => ProjectToBrep(curve, new[] { brep }, direction, tolerance);

        /// <summary>Each point moves along the direction onto the plane of the first face it lands inside.</summary>
        public static Curve[] ProjectToBrep(Curve curve, IEnumerable<Brep> breps, Vector3d direction, double tolerance)
        {
            var result = new List<Curve>();
            foreach (var face in breps.SelectMany(b => b.Faces))
            {
                double dn = direction * face.Frame.ZAxis;
                if (Math.Abs(dn) < 1e-12) continue;
                var pts = curve.Pts.Select(p => p + direction * (-face.Frame.DistanceTo(p) / dn)).ToList();
                // A projection is kept only when every projected point falls inside one face, so a
                // curve that crosses a face border gives nothing here, whereas Rhino returns the
                // parts that land on the faces.
                if (pts.All(p => face.Contains(face.Frame.Local(p), tolerance))) result.Add(new PolylineCurve(pts));
            }
            return result.ToArray();
        }

        public static Curve[] PullToBrepFace(Curve curve, BrepFace face, double tolerance)
        {
            var pts = curve.Pts.Select(p => face.Frame.PointAt(face.Frame.Local(p).X, face.Frame.Local(p).Y)).ToList();
            return pts.All(p => face.Contains(face.Frame.Local(p), tolerance)) ? new Curve[] { new PolylineCurve(pts) } : new Curve[0];
        }

        /// <summary>Rounds each corner of a closed polyline with an arc of 8 segments.</summary>
        public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance)
        {
            var ring = curve.IsClosed ? curve.Pts.Take(curve.Pts.Count - 1).ToList() : curve.Pts;
            if (!curve.IsClosed || ring.Count < 3) return null;
            var pts = new List<Point3d>();
            for (int i = 0; i < ring.Count; i++)
            {
                Point3d prev = ring[(i + ring.Count - 1) % ring.Count], p = ring[i], next = ring[(i + 1) % ring.Count];
                Vector3d a = Unit(prev - p), b = Unit(next - p);
                double half = Vector3d.VectorAngle(a, b) / 2, d = radius / Math.Tan(half);
                if (d > (prev - p).Length / 2 + 1e-9 || d > (next - p).Length / 2 + 1e-9) return null;
                var bis = Unit(a + b);
                var center = p + bis * (radius / Math.Sin(half));
                Point3d s = p + a * d, e = p + b * d;
                Vector3d vs = s - center, ve = e - center, n = Vector3d.CrossProduct(vs, ve);
                double sweep = Vector3d.VectorAngle(vs, ve);
                for (int k = 0; k <= 8; k++)
                {
                    var q = Rhino.Geometry.Transform.Rotation(sweep * k / 8, n, center).Apply(s);
                    if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(q) > 1e-9) pts.Add(q);
                }
            }
            if (pts[pts.Count - 1].DistanceTo(pts[0]) <= 1e-9) pts.RemoveAt(pts.Count - 1);
            pts.Add(pts[0]);
            return new PolylineCurve(pts);
        }
    }

    public class PolylineCurve : Curve { public PolylineCurve(IEnumerable<Point3d> points) : base(points) { } }
    public class NurbsCurve : Curve { internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { } }

    public class Polyline : IEnumerable<Point3d>
    {
        private readonly List<Point3d> pts;
        public Polyline() { pts = new List<Point3d>(); }
        public Polyline(IEnumerable<Point3d> points) { pts = points.ToList(); }
        public int Count => pts.Count;
        public Point3d this[int index] => pts[index];
        public void Add(Point3d item) => pts.Add(item);
        public void RemoveAt(int index) => pts.RemoveAt(index);
        public BoundingBox BoundingBox => new BoundingBox(pts);
        public IEnumerator<Point3d> GetEnumerator() => pts.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => pts.GetEnumerator();
    }

    public struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Plane Plane { get; }
        public double Radius { get; }
        public NurbsCurve ToNurbsCurve()
        {
            var plane = Plane; double r = Radius;
            // The circle comes out as a closed polygon of 64 equal chords, whereas Rhino returns
            // an exact rational curve of degree 2.
            var pts = Enumerable.Range(0, 64).Select(i => plane.PointAt(r * Math.Cos(i * Math.PI / 32), r * Math.Sin(i * Math.PI / 32))).ToList();
            pts.Add(pts[0]);
            return new NurbsCurve(pts);
        }
    }

    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }
        public Plane Plane { get; }
        public Interval X { get; }
        public Interval Y { get; }
        public NurbsCurve ToNurbsCurve()
        {
            var p = Plane;
            return new NurbsCurve(new[] { p.PointAt(X.T0, Y.T0), p.PointAt(X.T1, Y.T0), p.PointAt(X.T1, Y.T1), p.PointAt(X.T0, Y.T1), p.PointAt(X.T0, Y.T0) });
        }
    }

    /// <summary>A planar surface: a plane with a rectangle of (u, v) on it.</summary>
    public class Surface : GeometryBase
    {
        internal Plane Frame;
        internal Interval U, V;
        internal Surface() { }
        internal Surface(Plane frame, Interval u, Interval v) { Frame = frame; U = u; V = v; }
        internal virtual List<Point3d> Outline => new List<Point3d> { Frame.PointAt(U.T0, V.T0), Frame.PointAt(U.T1, V.T0), Frame.PointAt(U.T1, V.T1), Frame.PointAt(U.T0, V.T1) };
        internal override IEnumerable<Point3d> Points => Outline;
        public override bool IsValid => U.Length != 0 && V.Length != 0;
        /// <summary>
        /// Only the frame moves: the Plane constructor rescales its axes to unit length and U and V
        /// stay as they were, so a scaling or shearing transform leaves the size unchanged here,
        /// unlike Rhino.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            var o = xform.Apply(Frame.Origin);
            var f = new Plane(o, xform.Apply(Frame.Origin + Frame.XAxis) - o, xform.Apply(Frame.Origin + Frame.YAxis) - o);
            Frame = f;
            return true;
        }
        /// <summary>
        /// The copy is a plain Surface even when this is a PlaneSurface, whereas Rhino's duplicate
        /// keeps the original type.
        /// </summary>
        public override GeometryBase Duplicate() => new Surface(Frame, U, V);
        public virtual Brep ToBrep() => new Brep(new[] { new BrepFace(Outline, null) });
        public Surface Offset(double distance, double tolerance)
        {
            var f = Frame; f.Origin = f.Origin + f.ZAxis * distance;
            return new Surface(f, U, V);
        }
        public Interval Domain(int direction) => direction == 0 ? U : V;
        public Point3d PointAt(double u, double v) => Frame.PointAt(u, v);
        public Vector3d NormalAt(double u, double v) => Frame.ZAxis;
        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var l = Frame.Local(testPoint);
            u = Math.Max(U.Min, Math.Min(U.Max, l.X)); v = Math.Max(V.Min, Math.Min(V.Max, l.Y));
            return true;
        }
        public bool FrameAt(double u, double v, out Plane frame) { frame = Frame; frame.Origin = PointAt(u, v); return true; }
    }
}

namespace Rhino.Geometry
{
    public class PlaneSurface : Surface
    {
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) : base(plane, xExtents, yExtents) { }
    }
}
