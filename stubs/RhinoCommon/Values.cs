// Stand-in for RhinoCommon (Rhino 3D's geometry library): the value types, as real math.
// Not Rhino: a plain model that lets the plug-in's own code run outside Rhino.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double UnsetValue = -1.23432101234321e+308;
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
    }
}

namespace Rhino.Runtime
{
    public class CommonObject
    {
        /// <summary>
        /// Every type that does not override this reports true, whereas Rhino checks the object's
        /// own data.
        /// </summary>
        public virtual bool IsValid => true;
    }
}

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        /// <summary>
        /// Only X is compared with the unset value, so a point whose Y or Z is unset, NaN or
        /// infinite still counts as valid, unlike Rhino, which checks all three coordinates.
        /// </summary>
        public bool IsValid => X != RhinoMath.UnsetValue;
        public double DistanceTo(Point3d other) => (this - other).Length;
        public void Transform(Transform xform) { this = xform.Apply(this); }
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => $"{X},{Y},{Z}";
        internal Vector3d AsVector => new Vector3d(X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public double Length => Math.Sqrt(SquareLength);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool Unitize()
        {
            double l = Length;
            if (l <= RhinoMath.ZeroTolerance || !IsValid) return false;
            this = this * (1.0 / l);
            return true;
        }
        /// <summary>
        /// As with Point3d, only X is tested, whereas Rhino checks all three components.
        /// </summary>
        public bool IsValid => X != RhinoMath.UnsetValue;
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            return Math.Acos(Math.Max(-1, Math.Min(1, a * b)));
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; }
        public double T1 { get; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        internal double ParameterAt(double f) => T0 + f * (T1 - T0);
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Vector3d x = xDirection; x.Unitize();
            Vector3d z = Vector3d.CrossProduct(xDirection, yDirection); z.Unitize();
            Vector3d y = Vector3d.CrossProduct(z, x); y.Unitize();
            Origin = origin; XAxis = x; YAxis = y; ZAxis = z;
        }
        public Plane(Point3d origin, Vector3d normal)
        {
            Vector3d z = normal; z.Unitize();
            Vector3d x = Math.Abs(z.Z) > 0.9 ? Vector3d.CrossProduct(Vector3d.YAxis, z) : Vector3d.CrossProduct(Vector3d.ZAxis, z);
            if (Math.Abs(z.Z - 1) < 1e-12) x = Vector3d.XAxis;
            x.Unitize();
            Origin = origin; XAxis = x; YAxis = Vector3d.CrossProduct(z, x); ZAxis = z;
        }
        public Plane(Plane other) { this = other; }
        public static Plane WorldXY => new Plane(new Point3d(0, 0, 0), Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; private set; }
        public Vector3d YAxis { get; private set; }
        public Vector3d ZAxis { get; private set; }
        public Vector3d Normal => ZAxis;
        /// <summary>
        /// Only the origin's X, the X axis's X and the length of the Z axis are tested, whereas
        /// Rhino also requires all three axes to be unit length and at right angles to each other.
        /// </summary>
        public bool IsValid => Origin.IsValid && XAxis.IsValid && Math.Abs(ZAxis.Length - 1) < 1e-9;
        public bool Rotate(double angle, Vector3d rotationAxis)
        {
            var r = Transform.Rotation(angle, rotationAxis, Origin);
            XAxis = r.ApplyVector(XAxis); YAxis = r.ApplyVector(YAxis); ZAxis = r.ApplyVector(ZAxis);
            return true;
        }
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        /// <summary>Plane coordinates (u, v, height) of a world point.</summary>
        public Point3d Local(Point3d p) { var d = p - Origin; return new Point3d(d * XAxis, d * YAxis, d * ZAxis); }
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
    }

    public struct Transform
    {
        private double[] m;
        public double this[int row, int column]
        {
            get => m == null ? 0 : m[row * 4 + column];
            set { var c = m == null ? new double[16] : (double[])m.Clone(); c[row * 4 + column] = value; m = c; }
        }
        public static Transform Identity => new Transform { [0, 0] = 1, [1, 1] = 1, [2, 2] = 1, [3, 3] = 1 };
        public static Transform Translation(double dx, double dy, double dz) { var t = Identity; t[0, 3] = dx; t[1, 3] = dy; t[2, 3] = dz; return t; }
        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
        public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
        {
            axis.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
            var r = Identity;
            r[0, 0] = c + x * x * k; r[0, 1] = x * y * k - z * s; r[0, 2] = x * z * k + y * s;
            r[1, 0] = y * x * k + z * s; r[1, 1] = c + y * y * k; r[1, 2] = y * z * k - x * s;
            r[2, 0] = z * x * k - y * s; r[2, 1] = z * y * k + x * s; r[2, 2] = c + z * z * k;
            return Translation(center.AsVector) * r * Translation(-center.AsVector);
        }
        /// <summary>The smallest turn about the centre that takes one direction onto the other; opposite directions turn half a circle about a perpendicular axis.</summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            startDirection.Unitize(); endDirection.Unitize();
            var axis = Vector3d.CrossProduct(startDirection, endDirection);
            double angle = Math.Atan2(axis.Length, startDirection * endDirection);
            if (axis.Length < 1e-12) axis = new Plane(rotationCenter, startDirection).XAxis;
            return Rotation(angle, axis, rotationCenter);
        }
        /// <summary>Maps plane a onto plane b.</summary>
        public static Transform PlaneToPlane(Plane a, Plane b)
        {
            var t = Identity;
            Vector3d[] ax = { a.XAxis, a.YAxis, a.ZAxis }, bx = { b.XAxis, b.YAxis, b.ZAxis };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    t[i, j] = bx[0].Get(i) * ax[0].Get(j) + bx[1].Get(i) * ax[1].Get(j) + bx[2].Get(i) * ax[2].Get(j);
            var o = t.ApplyVector(a.Origin.AsVector);
            t[0, 3] = b.Origin.X - o.X; t[1, 3] = b.Origin.Y - o.Y; t[2, 3] = b.Origin.Z - o.Z;
            return t;
        }
        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform { [3, 3] = 0 };
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i, j] = s;
                }
            return r;
        }
        internal Point3d Apply(Point3d p)
        {
            double w = this[3, 0] * p.X + this[3, 1] * p.Y + this[3, 2] * p.Z + this[3, 3];
            if (w == 0) w = 1;
            return new Point3d((this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3]) / w,
                               (this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3]) / w,
                               (this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]) / w);
        }
        internal Vector3d ApplyVector(Vector3d v) =>
            new Vector3d(this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
                         this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
                         this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);
    }

    internal static class VectorExt
    {
        internal static double Get(this Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;
    }

    public struct BoundingBox
    {
        public BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            IsValid = list.Count > 0;
            Min = IsValid ? new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)) : Point3d.Unset;
            Max = IsValid ? new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)) : Point3d.Unset;
        }
        public Point3d Min { get; }
        public Point3d Max { get; }
        public bool IsValid { get; }
        public Point3d Center => (Min + Max) * 0.5;
        public Vector3d Diagonal => Max - Min;
    }

    public struct Box
    {
        public Box(Plane plane, Interval x, Interval y, Interval z) { Plane = plane; X = x; Y = y; Z = z; }
        public Plane Plane { get; }
        public Interval X { get; }
        public Interval Y { get; }
        public Interval Z { get; }
    }

    public enum ComponentIndexType { InvalidType = 0, BrepVertex = 1, BrepEdge = 2, BrepFace = 3 }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
    }

    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3 }
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }
}
