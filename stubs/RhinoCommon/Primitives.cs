// Stand-in for Rhino's RhinoCommon.dll (Rhino, a CAD system, cannot be had here): the value types of
// Rhino.Geometry that the plug-in calls, with real arithmetic.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Coordinates are read-only here; RhinoCommon's Point3d has settable X, Y and Z.
    /// </summary>
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
        /// <summary>
        /// Only X is tested against the unset value here, so a point whose Y or Z alone is unset
        /// still counts as valid; RhinoCommon tests all three coordinates.
        /// </summary>
        public bool IsValid => X > -1e308 && !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z) && !double.IsInfinity(X) && !double.IsInfinity(Y) && !double.IsInfinity(Z);
        public double DistanceTo(Point3d other) => Math.Sqrt(DistanceToSquared(other));
        public double DistanceToSquared(Point3d other) => (X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator *(Point3d a, double s) => new Point3d(a.X * s, a.Y * s, a.Z * s);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    /// <summary>
    /// X and Y are internal and read-only here, while RhinoCommon's Point2d exposes them publicly
    /// with setters.
    /// </summary>
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        internal double X { get; }
        internal double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// Only Z has a public setter here; RhinoCommon lets callers set X, Y and Z alike.
        /// </summary>
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(SquareLength);
        public double SquareLength => X * X + Y * Y + Z * Z;
        /// <summary>
        /// NaN is checked on every component, but size and infinity only on X, so an infinite Y or
        /// Z still passes here; RhinoCommon checks each component the same way.
        /// </summary>
        public bool IsValid => !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z) && Math.Abs(X) < 1e300;
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d Unset => new Vector3d(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);
        public bool Unitize()
        {
            double length = Length;
            if (!(length > 1e-300) || !IsValid) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return double.NaN;
            return Math.Acos(Math.Max(-1, Math.Min(1, a * b)));
        }
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; }
        public double T1 { get; }
        public double Length => T1 - T0;
        public double Mid => (T0 + T1) / 2;
        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
        /// <summary>
        /// Internal here, while RhinoCommon makes NormalizedParameterAt public.
        /// </summary>
        internal double NormalizedParameterAt(double t) => Length == 0 ? 0 : (t - T0) / (T1 - T0);
        public bool IncludesParameter(double t) => t >= Math.Min(T0, T1) && t <= Math.Max(T0, T1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        /// <summary>
        /// From and To have private setters here, while RhinoCommon lets callers set both ends.
        /// </summary>
        public Point3d From { get; private set; }
        public Point3d To { get; private set; }
        /// <summary>
        /// Length, Direction and ClosestParameter are internal here, while RhinoCommon makes them
        /// public.
        /// </summary>
        internal double Length => From.DistanceTo(To);
        internal Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var v = Direction; v.Unitize(); return v; } }
        public Point3d PointAt(double t) => From + Direction * t;
        internal double ClosestParameter(Point3d p)
        {
            var d = Direction;
            double l = d.SquareLength;
            return l == 0 ? 0 : ((p - From) * d) / l;
        }
        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(testPoint);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }
        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment) => ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);
        public void Flip() { var f = From; From = To; To = f; }
        public static bool TryFitLineToPoints(IEnumerable<Point3d> points, out Line fitLine)
        {
            fitLine = default;
            var list = points?.ToList() ?? new List<Point3d>();
            if (list.Count < 2) return false;
            var c = new Point3d(list.Average(p => p.X), list.Average(p => p.Y), list.Average(p => p.Z));
            // Principal direction of the covariance by power iteration.
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (var p in list)
            {
                var d = p - c;
                xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z; yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z;
            }
            var v = list[list.Count - 1] - list[0];
            if (!v.Unitize()) return false;
            for (int i = 0; i < 100; i++)
            {
                var n = new Vector3d(xx * v.X + xy * v.Y + xz * v.Z, xy * v.X + yy * v.Y + yz * v.Z, xz * v.X + yz * v.Y + zz * v.Z);
                if (!n.Unitize()) break;
                v = n;
            }
            double lo = list.Min(p => (p - c) * v), hi = list.Max(p => (p - c) * v);
            fitLine = new Line(c + v * lo, c + v * hi);
            return hi - lo > 0;
        }
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            normal.Unitize();
            var a = Math.Abs(normal.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
            var x = a - normal * (a * normal);
            x.Unitize();
            Origin = origin; ZAxis = normal; XAxis = x; YAxis = Vector3d.CrossProduct(normal, x);
        }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            xDirection.Unitize();
            var y = yDirection - xDirection * (yDirection * xDirection);
            y.Unitize();
            Origin = origin; XAxis = xDirection; YAxis = y; ZAxis = Vector3d.CrossProduct(xDirection, y);
        }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public Point3d Origin { get; private set; }
        public Vector3d XAxis { get; private set; }
        public Vector3d YAxis { get; private set; }
        /// <summary>
        /// ZAxis and IsValid are internal here, while RhinoCommon makes them public.
        /// </summary>
        internal Vector3d ZAxis { get; private set; }
        public Vector3d Normal => ZAxis;
        internal bool IsValid => XAxis.Length > 0.5 && YAxis.Length > 0.5;
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;
        internal Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        internal void Coordinates(Point3d p, out double u, out double v) { var d = p - Origin; u = d * XAxis; v = d * YAxis; }
        public bool Transform(Transform xform)
        {
            var o = xform.Apply(Origin);
            var x = xform.Apply(Origin + XAxis) - o;
            var y = xform.Apply(Origin + YAxis) - o;
            if (x.Length == 0 || y.Length == 0) return false;
            this = new Plane(o, x, y);
            return true;
        }
    }

    public struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        /// <summary>
        /// Internal here, while RhinoCommon exposes a circle's plane publicly.
        /// </summary>
        internal Plane Plane { get; }
        public double Radius { get; }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public bool IsValid => Radius > 0 && Plane.IsValid;
        internal Point3d PointAt(double angle) => Plane.Origin + Plane.XAxis * (Radius * Math.Cos(angle)) + Plane.YAxis * (Radius * Math.Sin(angle));
        internal double AngleOf(Point3d p)
        {
            Plane.Coordinates(p, out var u, out var v);
            double a = Math.Atan2(v, u);
            return a < 0 ? a + 2 * Math.PI : a;
        }
        public Point3d ClosestPoint(Point3d testPoint) => PointAt(AngleOf(testPoint));
        public static bool TryFitCircleToPoints(IEnumerable<Point3d> points, out Circle circle)
        {
            circle = default;
            var list = points?.ToList() ?? new List<Point3d>();
            if (list.Count < 3) return false;
            var a = list[0]; var b = list[list.Count / 2]; var c = list[list.Count - 1];
            var normal = Vector3d.CrossProduct(b - a, c - a);
            if (!normal.Unitize()) return false;
            var plane = new Plane(a, normal);
            // Algebraic least-squares circle in the plane of the first, middle and last point.
            double suu = 0, suv = 0, svv = 0, su = 0, sv = 0, r1 = 0, r2 = 0, r3 = 0;
            int n = list.Count;
            foreach (var p in list)
            {
                plane.Coordinates(p, out var u, out var v);
                double w = u * u + v * v;
                suu += u * u; suv += u * v; svv += v * v; su += u; sv += v;
                r1 += u * w; r2 += v * w; r3 += w;
            }
            // Solve [suu suv su; suv svv sv; su sv n] [A B C] = [r1 r2 r3]
            var m = new double[,] { { suu, suv, su, r1 }, { suv, svv, sv, r2 }, { su, sv, n, r3 } };
            for (int i = 0; i < 3; i++)
            {
                int pivot = i;
                for (int k = i + 1; k < 3; k++) if (Math.Abs(m[k, i]) > Math.Abs(m[pivot, i])) pivot = k;
                if (Math.Abs(m[pivot, i]) < 1e-14) return false;
                for (int j = 0; j < 4; j++) { var t = m[i, j]; m[i, j] = m[pivot, j]; m[pivot, j] = t; }
                for (int k = 0; k < 3; k++)
                {
                    if (k == i) continue;
                    double f = m[k, i] / m[i, i];
                    for (int j = 0; j < 4; j++) m[k, j] -= f * m[i, j];
                }
            }
            double A = m[0, 3] / m[0, 0], B = m[1, 3] / m[1, 1], C = m[2, 3] / m[2, 2];
            double cu = A / 2, cv = B / 2, r = Math.Sqrt(C + cu * cu + cv * cv);
            if (double.IsNaN(r) || r <= 0) return false;
            circle = new Circle(new Plane(plane.PointAt(cu, cv), plane.XAxis, plane.YAxis), r);
            return true;
        }
    }

    public struct Arc
    {
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; StartAngle = angleIntervalRadians.T0; EndAngle = angleIntervalRadians.T1; }
        public Plane Plane { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public Point3d Center => Plane.Origin;
        public double Angle => EndAngle - StartAngle;
        /// <summary>
        /// Internal here, while RhinoCommon makes an arc's Length public.
        /// </summary>
        internal double Length => Math.Abs(Angle) * Radius;
        public Point3d StartPoint => PointAt(StartAngle);
        public Point3d PointAt(double t) => new Circle(Plane, Radius).PointAt(t);
        public Vector3d TangentAt(double t) => Plane.YAxis * Math.Cos(t) - Plane.XAxis * Math.Sin(t);
    }

    public struct BoundingBox
    {
        internal BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) { Min = Point3d.Unset; Max = Point3d.Unset; return; }
            Min = new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }
        public Point3d Min { get; }
        public Point3d Max { get; }
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d[] GetCorners()
        {
            var a = Min; var b = Max;
            return new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z)
            };
        }
    }

    public struct Transform
    {
        /// <summary>
        /// Once the array exists, copies of a Transform share it, so setting an element through one
        /// copy changes the other; RhinoCommon's Transform holds its sixteen values directly, and
        /// each copy is independent.
        /// </summary>
        private double[] m;
        private double[] M => m ??= new double[16];
        public double this[int row, int column] { get => M[row * 4 + column]; set => M[row * 4 + column] = value; }
        public static Transform Identity { get { var t = new Transform(); t[0, 0] = t[1, 1] = t[2, 2] = t[3, 3] = 1; return t; } }
        public bool IsValid => m != null && m.All(v => !double.IsNaN(v) && !double.IsInfinity(v));
        public static Transform Translation(double dx, double dy, double dz) { var t = Identity; t[0, 3] = dx; t[1, 3] = dy; t[2, 3] = dz; return t; }
        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis; a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1 - c;
            var r = Identity;
            r[0, 0] = c + a.X * a.X * k; r[0, 1] = a.X * a.Y * k - a.Z * s; r[0, 2] = a.X * a.Z * k + a.Y * s;
            r[1, 0] = a.Y * a.X * k + a.Z * s; r[1, 1] = c + a.Y * a.Y * k; r[1, 2] = a.Y * a.Z * k - a.X * s;
            r[2, 0] = a.Z * a.X * k - a.Y * s; r[2, 1] = a.Z * a.Y * k + a.X * s; r[2, 2] = c + a.Z * a.Z * k;
            return Multiply(Multiply(Translation((Vector3d)rotationCenter), r), Translation(-(Vector3d)rotationCenter));
        }
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            // Coordinates in plane0 become the same coordinates in plane1.
            var toLocal = Identity;
            var axes0 = new[] { plane0.XAxis, plane0.YAxis, plane0.ZAxis };
            for (int i = 0; i < 3; i++) { toLocal[i, 0] = axes0[i].X; toLocal[i, 1] = axes0[i].Y; toLocal[i, 2] = axes0[i].Z; }
            var fromLocal = Identity;
            var axes1 = new[] { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            for (int i = 0; i < 3; i++) { fromLocal[0, i] = axes1[i].X; fromLocal[1, i] = axes1[i].Y; fromLocal[2, i] = axes1[i].Z; }
            return Multiply(Multiply(Multiply(Translation((Vector3d)plane1.Origin), fromLocal), toLocal), Translation(-(Vector3d)plane0.Origin));
        }
        public static Transform PlanarProjection(Plane plane)
        {
            var n = plane.ZAxis; n.Unitize();
            var t = Identity;
            var nn = new[] { n.X, n.Y, n.Z };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    t[i, j] = (i == j ? 1 : 0) - nn[i] * nn[j];
            double d = (Vector3d)plane.Origin * n;
            for (int i = 0; i < 3; i++) t[i, 3] = d * nn[i];
            return t;
        }
        /// <summary>
        /// Internal here; RhinoCommon offers transform products through the * operator.
        /// </summary>
        internal static Transform Multiply(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i, j] = s;
                }
            return r;
        }
        /// <summary>
        /// Internal here; RhinoCommon applies a transform to a point through the * operator or the
        /// point's own methods.
        /// </summary>
        internal Point3d Apply(Point3d p)
        {
            var t = this;
            double w = t[3, 0] * p.X + t[3, 1] * p.Y + t[3, 2] * p.Z + t[3, 3];
            if (w == 0) w = 1;
            return new Point3d((t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3]) / w,
                (t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3]) / w,
                (t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3]) / w);
        }
    }

    public struct ControlPoint
    {
        /// <summary>
        /// Internal here, while RhinoCommon lets callers construct control points.
        /// </summary>
        internal ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
        public Point3d Location { get; }
        public double Weight { get; }
    }

    public enum ComponentIndexType { InvalidType, BrepVertex, BrepEdge, BrepFace, BrepLoop }

    public struct ComponentIndex
    {
        /// <summary>
        /// Internal here, as is Unset below, while RhinoCommon makes both public.
        /// </summary>
        internal ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
        internal static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
    }

    public enum Continuity { None, C0_continuous, C1_continuous, C2_continuous, G1_continuous, G2_continuous }
    public enum CurveEnd { None, Start, End, Both }
    public enum CurveExtensionStyle { Line, Arc, Smooth }
    public enum CurveOffsetCornerStyle { None, Sharp, Round, Smooth, Chamfer }
    public enum EdgeAdjacency { None, Naked, Interior, NonManifold }
    public enum PointFaceRelation { Exterior, Interior, Boundary }
}
