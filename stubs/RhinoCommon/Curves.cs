// Stand-in for Rhino's RhinoCommon.dll (Rhino, a CAD system, cannot be had here): curves. Lines,
// arcs, polylines and poly-curves of them are real; NURBS curves are plain and return what Rhino
// returns on failure.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino.FileIO;
using Rhino.Geometry.Collections;

namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        /// <summary>
        /// Always true for any object that does not override it, whereas RhinoCommon checks the
        /// underlying geometry.
        /// </summary>
        public virtual bool IsValid => true;
        /// <summary>
        /// Does nothing in this stub; in RhinoCommon, Dispose frees the native object behind the
        /// managed one.
        /// </summary>
        public void Dispose() { }
        /// <summary>
        /// The options argument is ignored and the text is this stub's own segment JSON built by
        /// Write, not the JSON that RhinoCommon writes; an object that is not GeometryBase gives
        /// null.
        /// </summary>
        public string ToJSON(SerializationOptions options) => (this as Geometry.GeometryBase)?.Write()?.ToString(Newtonsoft.Json.Formatting.None);
        public static CommonObject FromJSON(string json)
        {
            try { return Geometry.GeometryBase.ReadGeometry(JObject.Parse(json)); }
            catch (Exception) { return null; }
        }
    }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Runtime.CommonObject
    {
        internal GeometryBase() { }
        /// <summary>
        /// The base version returns null, while RhinoCommon's Duplicate returns a copy for any
        /// geometry; only Curve overrides it here.
        /// </summary>
        public virtual GeometryBase Duplicate() => null;
        internal abstract IEnumerable<Point3d> Samples();
        internal virtual JObject Write() => null;
        /// <summary>
        /// The base version changes nothing and returns false, while RhinoCommon applies the
        /// transform to every geometry type; only Curve overrides it here.
        /// </summary>
        public virtual bool Transform(Transform xform) => false;
        /// <summary>
        /// The accurate flag is ignored: the box always comes from sampled points, with arc
        /// extremes added for curves.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Samples());
        public BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(Samples().Select(p => xform.Apply(p)));

        public static bool GeometryEquals(GeometryBase first, GeometryBase second) =>
            first != null && second != null && first.GetType() == second.GetType() && JToken.DeepEquals(first.Write(), second.Write());

        internal static JArray Json(Point3d p) => new JArray(p.X, p.Y, p.Z);
        internal static Point3d Point(JToken t) => new Point3d((double)t[0], (double)t[1], (double)t[2]);
        internal static Vector3d Vector(JToken t) => new Vector3d((double)t[0], (double)t[1], (double)t[2]);

        internal static GeometryBase ReadGeometry(JObject json)
        {
            switch ((string)json["type"])
            {
                case "brep": return Brep.Read(json);
                default: return Curve.Read(json);
            }
        }
    }

    /// <summary>One line or arc piece of a curve, parameterised on [0, 1].</summary>
    internal sealed class Segment
    {
        internal readonly Line Line;
        internal readonly Arc Arc;
        internal readonly bool IsArc;

        internal Segment(Line line) { Line = line; }
        internal Segment(Arc arc) { Arc = arc; IsArc = true; }

        private double Angle(double s) => Arc.StartAngle + s * Arc.Angle;
        internal Point3d At(double s) => IsArc ? Arc.PointAt(Angle(s)) : Line.PointAt(s);
        internal Vector3d Tangent(double s) => IsArc ? Arc.TangentAt(Angle(s)) : Line.UnitTangent;
        internal Vector3d Curvature(double s) => IsArc ? (Arc.Center - At(s)) / (Arc.Radius * Arc.Radius) : Vector3d.Zero;
        internal double Length => IsArc ? Arc.Length : Line.Length;
        internal Point3d Start => At(0);
        internal Point3d End => At(1);

        internal Segment Sub(double s0, double s1) =>
            IsArc ? new Segment(new Arc(new Circle(Arc.Plane, Arc.Radius), new Interval(Angle(s0), Angle(s1)))) : new Segment(new Line(At(s0), At(s1)));

        internal Segment Reversed()
        {
            if (!IsArc) return new Segment(new Line(Line.To, Line.From));
            var plane = new Plane(Arc.Plane.Origin, Arc.Plane.XAxis, -Arc.Plane.YAxis);
            return new Segment(new Arc(new Circle(plane, Arc.Radius), new Interval(-Arc.EndAngle, -Arc.StartAngle)));
        }

        internal double Closest(Point3d p)
        {
            if (!IsArc) return Math.Max(0, Math.Min(1, Line.ClosestParameter(p)));
            double a = new Circle(Arc.Plane, Arc.Radius).AngleOf(p);
            double start = Arc.StartAngle;
            while (a < start) a += 2 * Math.PI;
            while (a >= start + 2 * Math.PI) a -= 2 * Math.PI;
            double s = (a - start) / Arc.Angle;
            if (s <= 1) return s;
            return p.DistanceTo(At(0)) < p.DistanceTo(At(1)) ? 0 : 1;
        }

        internal Segment Transformed(Transform x)
        {
            if (!IsArc) return new Segment(new Line(x.Apply(Line.From), x.Apply(Line.To)));
            var plane = Arc.Plane;
            var o = x.Apply(plane.Origin);
            var scale = (x.Apply(plane.Origin + plane.XAxis) - o).Length;
            plane.Transform(x);
            return new Segment(new Arc(new Circle(plane, Arc.Radius * scale), new Interval(Arc.StartAngle, Arc.EndAngle)));
        }

        internal IEnumerable<Point3d> Samples()
        {
            int n = IsArc ? 64 : 1;
            for (int i = 0; i <= n; i++) yield return At((double)i / n);
        }

        /// <summary>The points of an arc farthest along each world axis, for exact bounding boxes.</summary>
        internal IEnumerable<Point3d> Extremes()
        {
            if (!IsArc) yield break;
            var x = Arc.Plane.XAxis; var y = Arc.Plane.YAxis;
            foreach (var (cx, cy) in new[] { (x.X, y.X), (x.Y, y.Y), (x.Z, y.Z) })
                foreach (var angle in new[] { Math.Atan2(cy, cx), Math.Atan2(cy, cx) + Math.PI })
                {
                    double a = angle;
                    while (a < Arc.StartAngle) a += 2 * Math.PI;
                    while (a > Arc.StartAngle + 2 * Math.PI) a -= 2 * Math.PI;
                    if (a <= Arc.EndAngle) yield return Arc.PointAt(a);
                }
        }

        internal JObject Write() => IsArc
            ? new JObject { ["type"] = "arc", ["center"] = GeometryBase.Json(Arc.Center), ["xaxis"] = GeometryBase.Json(Arc.Plane.XAxis.AsPoint()), ["yaxis"] = GeometryBase.Json(Arc.Plane.YAxis.AsPoint()), ["radius"] = Arc.Radius, ["start"] = Arc.StartAngle, ["end"] = Arc.EndAngle }
            : new JObject { ["type"] = "line", ["from"] = GeometryBase.Json(Line.From), ["to"] = GeometryBase.Json(Line.To) };

        internal static Segment Read(JObject json) => (string)json["type"] == "arc"
            ? new Segment(new Arc(new Circle(new Plane(GeometryBase.Point(json["center"]), GeometryBase.Vector(json["xaxis"]), GeometryBase.Vector(json["yaxis"])), (double)json["radius"]), new Interval((double)json["start"], (double)json["end"])))
            : new Segment(new Line(GeometryBase.Point(json["from"]), GeometryBase.Point(json["to"])));
    }

    internal static class VectorPoint
    {
        internal static Point3d AsPoint(this Vector3d v) => new Point3d(v.X, v.Y, v.Z);
    }

    public class Curve : GeometryBase
    {
        /// <summary>The pieces, and the curve parameter at each piece's start and at the end.</summary>
        internal List<Segment> Segments = new List<Segment>();
        internal List<double> Breaks = new List<double> { 0 };

        internal Curve() { }

        internal void Set(IEnumerable<Segment> segments, IList<double> breaks = null)
        {
            Segments = segments.ToList();
            if (breaks != null) { Breaks = breaks.ToList(); return; }
            Breaks = new List<double> { 0 };
            foreach (var s in Segments) Breaks.Add(Breaks[Breaks.Count - 1] + s.Length);
        }

        /// <summary>A curve of the same kind holding these pieces.</summary>
        internal virtual Curve Make(IEnumerable<Segment> segments)
        {
            var list = segments.ToList();
            Curve made = list.Count == 1 ? (list[0].IsArc ? new ArcCurve() : (Curve)new LineCurve()) : new PolyCurve();
            made.Set(list);
            return made;
        }

        public override bool IsValid => Segments.Count > 0 && Segments.All(s => s.Length > 0);
        public override GeometryBase Duplicate() => DuplicateCurve();
        internal override IEnumerable<Point3d> Samples() => Segments.SelectMany(s => s.Samples().Concat(s.Extremes()));

        public Interval Domain
        {
            get => new Interval(Breaks[0], Breaks[Breaks.Count - 1]);
            set
            {
                var old = Domain;
                Breaks = Breaks.Select(b => value.ParameterAt(old.NormalizedParameterAt(b))).ToList();
            }
        }

        /// <summary>The curve parameter at s of piece i.</summary>
        internal double ParameterOf(int i, double s) => Breaks[i] + s * (Breaks[i + 1] - Breaks[i]);

        public int SpanCount => Segments.Count;
        public Interval SpanDomain(int spanIndex) => new Interval(Breaks[spanIndex], Breaks[spanIndex + 1]);

        private int Locate(double t, out double s)
        {
            int i = 0;
            while (i < Segments.Count - 1 && t > Breaks[i + 1]) i++;
            double length = Breaks[i + 1] - Breaks[i];
            s = length == 0 ? 0 : (t - Breaks[i]) / length;
            return i;
        }

        public Point3d PointAt(double t) { if (Segments.Count == 0) return Point3d.Unset; int i = Locate(t, out var s); return Segments[i].At(s); }
        public Vector3d TangentAt(double t) { if (Segments.Count == 0) return Vector3d.Unset; int i = Locate(t, out var s); return Segments[i].Tangent(s); }
        public Vector3d CurvatureAt(double t) { if (Segments.Count == 0) return Vector3d.Unset; int i = Locate(t, out var s); return Segments[i].Curvature(s); }
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);
        public bool IsClosed => Segments.Count > 0 && (Segments.Count > 1 || Segments[0].IsArc) && PointAtStart.DistanceTo(PointAtEnd) < 1e-8;

        public double GetLength() => Segments.Sum(s => s.Length);
        public double GetLength(Interval subdomain) { var part = Trim(subdomain.T0, subdomain.T1); return part?.GetLength() ?? 0; }

        public bool LengthParameter(double segmentLength, out double t)
        {
            t = Domain.T0;
            if (Segments.Count == 0 || segmentLength < -1e-12 || segmentLength > GetLength() + 1e-9) return false;
            double walked = 0;
            for (int i = 0; i < Segments.Count; i++)
            {
                double length = Segments[i].Length;
                if (walked + length >= segmentLength || i == Segments.Count - 1)
                {
                    double s = length == 0 ? 0 : Math.Max(0, Math.Min(1, (segmentLength - walked) / length));
                    t = Breaks[i] + s * (Breaks[i + 1] - Breaks[i]);
                    return true;
                }
                walked += length;
            }
            return false;
        }

        public bool NormalizedLengthParameter(double s, out double t) => LengthParameter(s * GetLength(), out t);
        public Point3d PointAtNormalizedLength(double length) => NormalizedLengthParameter(length, out var t) ? PointAt(t) : Point3d.Unset;

        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || Segments.Count == 0) return null;
            var result = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? segmentCount : segmentCount - 1); i++)
                if (NormalizedLengthParameter((double)i / segmentCount, out var t)) result.Add(t);
            return result.ToArray();
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = 0;
            if (Segments.Count == 0) return false;
            double best = double.MaxValue;
            for (int i = 0; i < Segments.Count; i++)
            {
                double s = Segments[i].Closest(testPoint);
                double d = Segments[i].At(s).DistanceTo(testPoint);
                if (d < best - 1e-12) { best = d; t = Breaks[i] + s * (Breaks[i + 1] - Breaks[i]); }
            }
            return true;
        }

        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = t1;
            for (int i = 1; i < Segments.Count; i++)
            {
                if (Breaks[i] <= t0 || Breaks[i] >= t1) continue;
                if (Discontinuous(Segments[i - 1], Segments[i], continuityType)) { t = Breaks[i]; return true; }
            }
            return false;
        }

        private static bool Discontinuous(Segment a, Segment b, Continuity type)
        {
            if (Vector3d.VectorAngle(a.Tangent(1), b.Tangent(0)) > 1e-6) return true;
            if (type != Continuity.G2_continuous && type != Continuity.C2_continuous) return false;
            return (a.Curvature(1) - b.Curvature(0)).Length > 1e-6;
        }

        public bool IsLinear(double tolerance)
        {
            if (Segments.Count == 0 || IsClosed) return false;
            var line = new Line(PointAtStart, PointAtEnd);
            if (line.Length <= tolerance) return false;
            return Samples().All(p => line.DistanceTo(p, false) <= tolerance);
        }

        public bool TryGetArc(out Arc arc) => TryGetArc(out arc, 1e-9);

        public bool TryGetArc(out Arc arc, double tolerance)
        {
            arc = default;
            if (Segments.Count == 0 || Segments.Any(s => !s.IsArc)) return false;
            var first = Segments[0].Arc;
            double total = 0;
            foreach (var s in Segments)
            {
                if (s.Arc.Center.DistanceTo(first.Center) > tolerance || Math.Abs(s.Arc.Radius - first.Radius) > tolerance || (s.Arc.Plane.Normal - first.Plane.Normal).Length > 1e-6)
                    return false;
                total += s.Arc.Angle;
            }
            arc = new Arc(new Circle(first.Plane, first.Radius), new Interval(first.StartAngle, first.StartAngle + total));
            return true;
        }

        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = default;
            var points = Samples().ToList();
            if (points.Count < 2) return false;
            var origin = points[0];
            Vector3d normal = Vector3d.Zero;
            foreach (var s in Segments.Where(s => s.IsArc)) { normal = s.Arc.Plane.Normal; break; }
            if (normal.Length == 0)
            {
                var far = points.OrderByDescending(p => p.DistanceTo(origin)).First();
                var axis = far - origin;
                foreach (var p in points)
                {
                    var n = Vector3d.CrossProduct(axis, p - origin);
                    if (n.Length > normal.Length) normal = n;
                }
                // A straight curve lies in many planes; the one holding world Z (or X) is given.
                if (normal.Length <= 1e-12 * Math.Max(1, axis.SquareLength))
                {
                    if (!axis.Unitize()) return false;
                    normal = Vector3d.CrossProduct(axis, Math.Abs(axis.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis);
                }
            }
            normal.Unitize();
            var candidate = new Plane(origin, normal);
            if (points.Any(p => Math.Abs(candidate.DistanceTo(p)) > tolerance)) return false;
            plane = candidate;
            return true;
        }

        public Curve DuplicateCurve()
        {
            var copy = (Curve)Activator.CreateInstance(GetType(), true);
            copy.Set(Segments, Breaks);
            return copy;
        }

        public Curve[] DuplicateSegments() =>
            this is PolyCurve || this is PolylineCurve ? Segments.Select(s => Make(new[] { s })).ToArray() : new Curve[0];

        /// <summary>
        /// Always null in this stub; RhinoCommon returns a NURBS form of lines, arcs and
        /// poly-curves.
        /// </summary>
        public NurbsCurve ToNurbsCurve() => null;

        public bool Reverse()
        {
            if (Segments.Count == 0) return false;
            var domain = Domain;
            Segments = Segments.Select(s => s.Reversed()).Reverse().ToList();
            Breaks = Breaks.Select(b => domain.T0 + domain.T1 - b).Reverse().ToList();
            return true;
        }

        public bool ChangeClosedCurveSeam(double t)
        {
            if (!IsClosed || !Domain.IncludesParameter(t)) return false;
            double length = GetLength(new Interval(Domain.T0, t));
            var after = Trim(t, Domain.T1);
            var before = Trim(Domain.T0, t);
            var pieces = new List<Segment>();
            if (after != null) pieces.AddRange(after.Segments);
            if (before != null) pieces.AddRange(before.Segments);
            var domain = Domain;
            Set(pieces);
            Domain = new Interval(t, t + domain.Length);
            return length >= 0;
        }

        /// <summary>The pieces between two parameters, t0 before t1.</summary>
        private List<Segment> Between(double t0, double t1)
        {
            var result = new List<Segment>();
            int i0 = Locate(t0, out var s0), i1 = Locate(t1, out var s1);
            if (i0 == i1)
            {
                if (s1 - s0 > 1e-12) result.Add(Segments[i0].Sub(s0, s1));
                return result;
            }
            if (s0 < 1 - 1e-12) result.Add(Segments[i0].Sub(s0, 1));
            for (int i = i0 + 1; i < i1; i++) result.Add(Segments[i]);
            if (i1 > i0 && s1 > 1e-12) result.Add(Segments[i1].Sub(0, s1));
            return result;
        }

        public Curve Trim(double t0, double t1)
        {
            var domain = Domain;
            List<Segment> pieces;
            if (t0 < t1) pieces = Between(Math.Max(t0, domain.T0), Math.Min(t1, domain.T1));
            else if (IsClosed && t0 > t1) { pieces = Between(t0, domain.T1); pieces.AddRange(Between(domain.T0, t1)); }
            else return null;
            if (pieces.Count == 0) return null;
            var result = Make(pieces);
            if (!IsClosed || t0 < t1) result.Domain = new Interval(t0, t1);
            return result;
        }

        public Curve[] Split(IEnumerable<double> t)
        {
            var domain = Domain;
            bool closed = IsClosed;
            // On a closed curve a parameter at either end of the domain splits at the seam.
            var cuts = t.Select(v => closed && Math.Abs(v - domain.T1) <= 1e-12 ? domain.T0 : v)
                .Where(v => closed ? v >= domain.T0 - 1e-12 && v < domain.T1 : v > domain.T0 + 1e-12 && v < domain.T1 - 1e-12)
                .Select(v => Math.Max(v, domain.T0)).Distinct().OrderBy(v => v).ToList();
            if (cuts.Count == 0 || (closed && cuts.Count == 1 && cuts[0] == domain.T0)) return new Curve[0];
            var result = new List<Curve>();
            if (closed)
            {
                for (int i = 0; i < cuts.Count - 1; i++) result.Add(Trim(cuts[i], cuts[i + 1]));
                result.Add(Trim(cuts[cuts.Count - 1], cuts[0]));
            }
            else
            {
                var all = new[] { domain.T0 }.Concat(cuts).Concat(new[] { domain.T1 }).ToList();
                for (int i = 0; i < all.Count - 1; i++) result.Add(Trim(all[i], all[i + 1]));
            }
            return result.Where(c => c != null).ToArray();
        }

        public Curve Extend(double t0, double t1)
        {
            var domain = Domain;
            if (IsClosed || Segments.Count == 0 || t0 > domain.T0 || t1 < domain.T1) return t0 >= domain.T0 && t1 <= domain.T1 ? Trim(t0, t1) : null;
            var pieces = Segments.ToList();
            pieces[0] = Stretch(pieces[0], (domain.T0 - t0) / (Breaks[1] - Breaks[0]), true);
            int last = pieces.Count - 1;
            pieces[last] = Stretch(pieces[last], (t1 - domain.T1) / (Breaks[last + 1] - Breaks[last]), false);
            var result = Make(pieces);
            return result;
        }

        /// <summary>A piece lengthened by a share of itself along its own line or circle.</summary>
        private static Segment Stretch(Segment piece, double share, bool start)
        {
            if (share <= 0) return piece;
            return start ? piece.Sub(-share, 1) : piece.Sub(0, 1 + share);
        }

        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (IsClosed || Segments.Count == 0 || length < 0) return null;
            var pieces = Segments.ToList();
            if (side == CurveEnd.Start || side == CurveEnd.Both)
            {
                var first = pieces[0];
                if (style == CurveExtensionStyle.Line || !first.IsArc)
                    pieces.Insert(0, new Segment(new Line(first.Start - first.Tangent(0) * length, first.Start)));
                else pieces[0] = Stretch(first, length / first.Length, true);
            }
            if (side == CurveEnd.End || side == CurveEnd.Both)
            {
                var last = pieces[pieces.Count - 1];
                if (style == CurveExtensionStyle.Line || !last.IsArc)
                    pieces.Add(new Segment(new Line(last.End, last.End + last.Tangent(1) * length)));
                else pieces[pieces.Count - 1] = Stretch(last, length / last.Length, false);
            }
            return Make(Merge(pieces));
        }

        /// <summary>Joins neighbouring collinear lines and co-circular arcs into one piece.</summary>
        internal static List<Segment> Merge(IEnumerable<Segment> pieces)
        {
            var result = new List<Segment>();
            foreach (var piece in pieces)
            {
                if (result.Count > 0)
                {
                    var last = result[result.Count - 1];
                    if (!last.IsArc && !piece.IsArc && Vector3d.VectorAngle(last.Line.Direction, piece.Line.Direction) < 1e-9)
                    {
                        result[result.Count - 1] = new Segment(new Line(last.Line.From, piece.Line.To));
                        continue;
                    }
                    if (last.IsArc && piece.IsArc && last.Arc.Center.DistanceTo(piece.Arc.Center) < 1e-9 && Math.Abs(last.Arc.Radius - piece.Arc.Radius) < 1e-9
                        && (last.Arc.Plane.Normal - piece.Arc.Plane.Normal).Length < 1e-9 && last.End.DistanceTo(piece.Start) < 1e-9)
                    {
                        var arc = last.Arc;
                        result[result.Count - 1] = new Segment(new Arc(new Circle(arc.Plane, arc.Radius), new Interval(arc.StartAngle, arc.StartAngle + arc.Angle + piece.Arc.Angle)));
                        continue;
                    }
                }
                result.Add(piece);
            }
            return result;
        }

        /// <summary>
        /// Always null here, as are the two OffsetOnSurface overloads below; RhinoCommon computes
        /// the offset curves and gives null only when the offset fails.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle) => null;
        public Curve[] OffsetOnSurface(BrepFace face, Point2d throughPoint, double fittingTolerance) => null;
        public Curve[] OffsetOnSurface(Surface surface, Point2d throughPoint, double fittingTolerance) => null;

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool joinCollinear)
        {
            var open = inputCurves.Where(c => c != null && c.Segments.Count > 0).Select(c => c.Segments.ToList()).ToList();
            var result = new List<Curve>();
            while (open.Count > 0)
            {
                var chain = open[0];
                open.RemoveAt(0);
                bool grown = true;
                while (grown && chain[0].Start.DistanceTo(chain[chain.Count - 1].End) > joinTolerance)
                {
                    grown = false;
                    for (int i = 0; i < open.Count && !grown; i++)
                    {
                        var other = open[i];
                        var end = chain[chain.Count - 1].End;
                        var start = chain[0].Start;
                        if (other[0].Start.DistanceTo(end) <= joinTolerance) chain.AddRange(other);
                        else if (other[other.Count - 1].End.DistanceTo(end) <= joinTolerance) chain.AddRange(other.Select(s => s.Reversed()).Reverse());
                        else if (other[other.Count - 1].End.DistanceTo(start) <= joinTolerance) chain.InsertRange(0, other);
                        else if (other[0].Start.DistanceTo(start) <= joinTolerance) chain.InsertRange(0, other.Select(s => s.Reversed()).Reverse());
                        else continue;
                        open.RemoveAt(i);
                        grown = true;
                    }
                }
                var pieces = joinCollinear ? Merge(chain) : chain;
                var joined = pieces.Count == 1 ? (pieces[0].IsArc ? new ArcCurve() : (Curve)new LineCurve()) : new PolyCurve();
                joined.Set(pieces);
                result.Add(joined);
            }
            return result.ToArray();
        }

        public static bool GetDistancesBetweenCurves(Curve curveA, Curve curveB, double tolerance, out double maxDistance, out double maxDistanceParameterA, out double maxDistanceParameterB, out double minDistance, out double minDistanceParameterA, out double minDistanceParameterB)
        {
            maxDistance = maxDistanceParameterA = maxDistanceParameterB = 0;
            minDistance = double.MaxValue;
            minDistanceParameterA = minDistanceParameterB = 0;
            if (curveA == null || curveB == null || curveA.Segments.Count == 0 || curveB.Segments.Count == 0) return false;
            // The tolerance argument is ignored: distances are estimated only from the 257 points
            // that DivideByCount(256, true) gives on each curve and their closest points on the
            // other curve, whereas RhinoCommon works to the given tolerance.
            foreach (var (from, to, swap) in new[] { (curveA, curveB, false), (curveB, curveA, true) })
            {
                foreach (var t in from.DivideByCount(256, true))
                {
                    var p = from.PointAt(t);
                    to.ClosestPoint(p, out var u);
                    double d = to.PointAt(u).DistanceTo(p);
                    if (d > maxDistance) { maxDistance = d; maxDistanceParameterA = swap ? u : t; maxDistanceParameterB = swap ? t : u; }
                    if (d < minDistance) { minDistance = d; minDistanceParameterA = swap ? u : t; minDistanceParameterB = swap ? t : u; }
                }
            }
            return true;
        }

        public override bool Transform(Transform xform)
        {
            Segments = Segments.Select(s => s.Transformed(xform)).ToList();
            return true;
        }

        internal override JObject Write() => Segments.Count == 1 && !(this is PolyCurve) && !(this is PolylineCurve)
            ? Segments[0].Write()
            : new JObject { ["type"] = this is PolylineCurve ? "polyline" : "polycurve", ["segments"] = new JArray(Segments.Select(s => s.Write())) };

        internal static Curve Read(JObject json)
        {
            Curve curve;
            switch ((string)json["type"])
            {
                case "line": curve = new LineCurve(); break;
                case "arc": curve = new ArcCurve(); break;
                case "polyline":
                    if (json["points"] != null) return new PolylineCurve(json["points"].Select(Point));
                    curve = new PolylineCurve(); break;
                case "polycurve": curve = new PolyCurve(); break;
                default: return null;
            }
            curve.Set(json["segments"] is JArray list ? list.Select(s => Segment.Read((JObject)s)) : new[] { Segment.Read(json) });
            return curve;
        }
    }

    public class LineCurve : Curve
    {
        internal LineCurve() { }
        public LineCurve(Point3d from, Point3d to) { Set(new[] { new Segment(new Line(from, to)) }); }
        internal override Curve Make(IEnumerable<Segment> segments) { var c = new LineCurve(); c.Set(segments); return c; }
    }

    public class ArcCurve : Curve
    {
        internal ArcCurve() { }
        public ArcCurve(Arc arc) { Set(new[] { new Segment(arc) }); }
    }

    public class PolylineCurve : Curve
    {
        internal PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            var pieces = new List<Segment>();
            for (int i = 1; i < list.Count; i++) pieces.Add(new Segment(new Line(list[i - 1], list[i])));
            Set(pieces, Enumerable.Range(0, Math.Max(1, list.Count)).Select(i => (double)i).ToList());
        }
        internal override Curve Make(IEnumerable<Segment> segments)
        {
            var list = segments.ToList();
            if (list.Count == 1) { var line = new LineCurve(); line.Set(list); return line; }
            var c = new PolylineCurve(); c.Set(list); return c;
        }
    }

    public class PolyCurve : Curve
    {
        public PolyCurve() { Breaks = new List<double> { 0 }; }
        public int SegmentCount => Segments.Count;
        public Interval SegmentDomain(int segmentIndex) => SpanDomain(segmentIndex);
        public bool Append(Curve curve)
        {
            if (curve == null || curve.Segments.Count == 0) return false;
            if (Segments.Count > 0 && Segments[Segments.Count - 1].End.DistanceTo(curve.PointAtStart) > 1e-6) return false;
            Segments.AddRange(curve.Segments);
            foreach (var s in curve.Segments) Breaks.Add(Breaks[Breaks.Count - 1] + s.Length);
            return true;
        }
        internal override Curve Make(IEnumerable<Segment> segments) { var c = new PolyCurve(); c.Set(segments); return c; }
    }

    /// <summary>Plain: NURBS curves are not modelled, so every query fails the way Rhino does.</summary>
    public class NurbsCurve : Curve
    {
        /// <summary>
        /// The dimension, rational and pointCount arguments are ignored, so Points and Knots stay
        /// empty; in RhinoCommon the new curve has pointCount control points and order + pointCount
        /// - 2 knots.
        /// </summary>
        public NurbsCurve(int dimension, bool rational, int order, int pointCount) { Order = order; }
        public int Degree => Order - 1;
        public int Order { get; }
        public NurbsCurveKnotList Knots { get; } = new NurbsCurveKnotList();
        public NurbsCurvePointList Points { get; } = new NurbsCurvePointList();
        /// <summary>
        /// Always false here; RhinoCommon raises the degree when desiredDegree is higher than the
        /// current one.
        /// </summary>
        public bool IncreaseDegree(int desiredDegree) => false;
        /// <summary>
        /// Always null; RhinoCommon returns the Bezier form of the given span.
        /// </summary>
        public BezierCurve ConvertSpanToBezier(int spanIndex) => null;
        public override bool IsValid => false;
    }

    public class BezierCurve : IDisposable
    {
        internal BezierCurve() { }
        /// <summary>
        /// Always null; RhinoCommon returns the NURBS form of the Bezier curve.
        /// </summary>
        public NurbsCurve ToNurbsCurve() => null;
        public void Dispose() { }
    }

    public class CurveProxy : Curve
    {
        internal CurveProxy() { }
    }
}

namespace Rhino.Geometry.Collections
{
    public class NurbsCurveKnotList : IEnumerable<double>
    {
        internal NurbsCurveKnotList() { }
        public int Count => 0;
        /// <summary>
        /// Any index throws, since this list is always empty; in RhinoCommon the indexer reads and
        /// writes the knot at that index.
        /// </summary>
        public double this[int index] { get => throw new IndexOutOfRangeException(); set => throw new IndexOutOfRangeException(); }
        public bool InsertKnot(double value) => false;
        public IEnumerator<double> GetEnumerator() => Enumerable.Empty<double>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        internal NurbsCurvePointList() { }
        public int Count => 0;
        public ControlPoint this[int index] => throw new IndexOutOfRangeException();
        /// <summary>
        /// Always false and nothing is stored; RhinoCommon sets the control point and its weight at
        /// that index.
        /// </summary>
        public bool SetPoint(int index, Point3d point, double weight) => false;
        public IEnumerator<ControlPoint> GetEnumerator() => Enumerable.Empty<ControlPoint>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
