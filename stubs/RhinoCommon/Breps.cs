// Stand-in for Rhino's RhinoCommon.dll (Rhino, a CAD system, cannot be had here): surfaces and
// polysurfaces. Planar faces bounded by one closed loop of lines and arcs are real; curved, NURBS,
// swept and revolved surfaces are plain and return what Rhino returns on failure.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Surface : GeometryBase
    {
        internal Surface() { }
        internal override IEnumerable<Point3d> Samples() => Enumerable.Empty<Point3d>();
        public override bool IsValid => false;
        public virtual Interval Domain(int direction) => new Interval(0, 0);
        public virtual bool IsClosed(int direction) => false;
        public virtual bool IsPlanar(double tolerance) => false;
        public virtual bool TryGetPlane(out Plane plane, double tolerance) { plane = default; return false; }
        public virtual bool Extend(int direction, Interval interval) => false;
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v) { u = v = 0; return false; }
        public virtual Point3d PointAt(double u, double v) => Point3d.Unset;
        public virtual Vector3d NormalAt(double u, double v) => Vector3d.Unset;
        public Curve IsoCurve(int direction, double constantParameter) => null;
        public Curve Pullback(Curve curve3d, double tolerance) => null;
        public Curve Pushup(Curve curve2d, double tolerance) => null;
        public virtual Brep ToBrep() => null;
        public static Surface CreateExtrusion(Curve profile, Vector3d direction) => null;
    }

    public class SurfaceProxy : Surface
    {
        internal SurfaceProxy() { }
    }

    /// <summary>Plain: not modelled.</summary>
    public class Extrusion : Surface { internal Extrusion() { } }

    /// <summary>Plain: not modelled.</summary>
    public class RevSurface : Surface
    {
        internal RevSurface() { }
        public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians) => null;
    }

    /// <summary>Plain: not modelled.</summary>
    public class NurbsSurface : Surface
    {
        internal NurbsSurface() { }
        public static NurbsSurface Create(int dimension, bool isRational, int order0, int order1, int controlPointCount0, int controlPointCount1) => null;
        public static NurbsSurface CreateRuledSurface(Curve curveA, Curve curveB) => null;
        public NurbsSurfaceKnotList KnotsU { get; } = new NurbsSurfaceKnotList();
        public NurbsSurfaceKnotList KnotsV { get; } = new NurbsSurfaceKnotList();
        public NurbsSurfacePointList Points { get; } = new NurbsSurfacePointList();
    }

    /// <summary>Plain: sweeps are not modelled and give no result.</summary>
    public class SweepOneRail
    {
        public SweepOneRail() { }
        public double SweepTolerance { internal get; set; }
        public double AngleToleranceRadians { internal get; set; }
        public bool GlobalShapeBlending { internal get; set; }
        public int MiterType { internal get; set; }
        public bool ClosedSweep { internal get; set; }
        /// <summary>
        /// Does nothing in this stub, where RhinoCommon sets the sweep to keep a road-like top.
        /// </summary>
        public void SetToRoadlikeTop() { }
        public Brep[] PerformSweep(Curve rail, IEnumerable<Curve> crossSections, IEnumerable<double> crossSectionParameters) => new Brep[0];
    }

    /// <summary>Plain: sweeps are not modelled and give no result.</summary>
    public class SweepTwoRail
    {
        public SweepTwoRail() { }
        public double SweepTolerance { internal get; set; }
        public double AngleToleranceRadians { internal get; set; }
        public bool MaintainHeight { internal get; set; }
        public bool ClosedSweep { internal get; set; }
        public Brep[] PerformSweep(Curve rail1, Curve rail2, IEnumerable<Curve> crossSections) => new Brep[0];
    }

    /// <summary>A planar face: its plane and its closed outer loop, running counter-clockwise about the plane's normal.</summary>
    internal sealed class PlanarFace
    {
        internal PlanarFace(Plane plane, Curve loop) { Plane = plane; Loop = loop; }
        internal Plane Plane { get; }
        internal Curve Loop { get; }

        internal PlanarFace Copy() => new PlanarFace(Plane, Loop.DuplicateCurve());

        /// <summary>The loop's signed area in the plane; arcs add their circular segment exactly.</summary>
        internal static double SignedArea(Plane plane, Curve loop)
        {
            double area = 0;
            foreach (var s in loop.Segments)
            {
                plane.Coordinates(s.Start, out var x0, out var y0);
                plane.Coordinates(s.End, out var x1, out var y1);
                area += (x0 * y1 - x1 * y0) / 2;
                if (s.IsArc)
                {
                    double theta = s.Arc.Angle, r = s.Arc.Radius;
                    double segment = r * r * (theta - Math.Sin(theta)) / 2;
                    area += s.Arc.Plane.Normal * plane.Normal > 0 ? segment : -segment;
                }
            }
            return area;
        }

        internal double Area => Math.Abs(SignedArea(Plane, Loop));

        /// <summary>Winding test in the plane, on a dense outline; boundary points within tolerance count as boundary.</summary>
        internal PointFaceRelation Relation(Point3d p, double tolerance)
        {
            Loop.ClosestPoint(p, out var t);
            if (Loop.PointAt(t).DistanceTo(p) <= tolerance) return PointFaceRelation.Boundary;
            Plane.Coordinates(p, out var px, out var py);
            var outline = Loop.Segments.SelectMany(s => s.Samples()).Select(q => { Plane.Coordinates(q, out var x, out var y); return (x, y); }).ToList();
            bool inside = false;
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            {
                var a = outline[i]; var b = outline[j];
                if ((a.y > py) != (b.y > py) && px < (b.x - a.x) * (py - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside ? PointFaceRelation.Interior : PointFaceRelation.Exterior;
        }
    }

    public class BrepFace : SurfaceProxy
    {
        internal BrepFace(Brep brep, int index) { Brep = brep; FaceIndex = index; }
        public Brep Brep { get; }
        public int FaceIndex { get; }
        internal PlanarFace Data => Brep.Data[FaceIndex];
        public override bool IsValid => true;
        internal override IEnumerable<Point3d> Samples() => Data.Loop.Samples();
        public BrepLoop OuterLoop => new BrepLoop(this);

        public override Interval Domain(int direction)
        {
            var coordinates = Samples().Select(p => { Data.Plane.Coordinates(p, out var u, out var v); return direction == 0 ? u : v; }).ToList();
            return new Interval(coordinates.Min(), coordinates.Max());
        }

        public override bool IsPlanar(double tolerance) => true;
        public override bool TryGetPlane(out Plane plane, double tolerance) { plane = Data.Plane; return true; }
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) { Data.Plane.Coordinates(testPoint, out u, out v); return true; }
        public override Point3d PointAt(double u, double v) => Data.Plane.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => Data.Plane.Normal;
        public override Brep ToBrep() => DuplicateFace(false);
        public Brep DuplicateFace(bool duplicateMeshes) => new Brep(new[] { Data.Copy() });
        /// <summary>
        /// Gives the face itself here, trims included. RhinoCommon gives the untrimmed surface
        /// under the face.
        /// </summary>
        public Surface UnderlyingSurface() => this;
        /// <summary>
        /// Always empty in this stub, where RhinoCommon gives the iso curve pieces that lie inside
        /// the face's trims.
        /// </summary>
        public Curve[] TrimAwareIsoCurve(int direction, double constantParameter) => new Curve[0];
        public PointFaceRelation IsPointOnFace(double u, double v) => IsPointOnFace(u, v, 1e-6);
        public PointFaceRelation IsPointOnFace(double u, double v, double tolerance) => Data.Relation(PointAt(u, v), tolerance);
        public Brep Split(IEnumerable<Curve> curves, double tolerance) => Brep.SplitFace(this, curves, tolerance);
    }

    public class BrepLoop : GeometryBase
    {
        private readonly BrepFace face;
        internal BrepLoop(BrepFace face) { this.face = face; }
        internal override IEnumerable<Point3d> Samples() => face.Data.Loop.Samples();
        public Curve To3dCurve() => face.Data.Loop.DuplicateCurve();
    }

    public class BrepEdge : CurveProxy
    {
        internal BrepEdge(Segment segment, EdgeAdjacency valence, List<int> faces) { Set(new[] { segment }); Valence = valence; Faces = faces; }
        public EdgeAdjacency Valence { get; }
        internal List<int> Faces { get; }
    }

    public class Brep : GeometryBase
    {
        internal readonly List<PlanarFace> Data;

        internal Brep(IEnumerable<PlanarFace> faces) { Data = faces.ToList(); }

        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(this);
        public override bool IsValid => Data.Count > 0 && Data.All(f => f.Loop.IsClosed && f.Area > 0);
        public bool IsManifold => Edges.Edges.All(e => e.Valence != EdgeAdjacency.NonManifold);
        internal override IEnumerable<Point3d> Samples() => Data.SelectMany(f => f.Loop.Samples());
        public override GeometryBase Duplicate() => DuplicateBrep();
        public Brep DuplicateBrep() => new Brep(Data.Select(f => f.Copy()));
        public Brep DuplicateSubBrep(IEnumerable<int> faceIndices) => new Brep(faceIndices.Select(i => Data[i].Copy()));
        public double GetArea() => Data.Sum(f => f.Area);
        /// <summary>
        /// Always an empty array in this stub, where RhinoCommon gives the parts of the polysurface
        /// left after trimming by the plane.
        /// </summary>
        public Brep[] Trim(Plane cutter, double intersectionTolerance) => new Brep[0];
        /// <summary>Faces joined through shared edges, each group as its own polysurface.</summary>
        public Brep[] GetConnectedComponents()
        {
            var group = Enumerable.Range(0, Data.Count).ToArray();
            int Root(int i) => group[i] == i ? i : group[i] = Root(group[i]);
            foreach (var edge in Edges.Edges)
                foreach (var face in edge.Faces.Skip(1))
                    group[Root(face)] = Root(edge.Faces[0]);
            return Enumerable.Range(0, Data.Count).GroupBy(Root).Select(g => DuplicateSubBrep(g)).ToArray();
        }

        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner) =>
            nakedOuter ? Edges.Edges.Where(e => e.Valence == EdgeAdjacency.Naked).Select(e => (Curve)e.Make(e.Segments)).ToArray() : new Curve[0];
        /// <summary>
        /// Does nothing here, where RhinoCommon reverses the normals of the polysurface's faces.
        /// </summary>
        public void Flip() { }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            var best = Point3d.Unset;
            foreach (var face in Faces)
            {
                face.ClosestPoint(testPoint, out var u, out var v);
                var p = face.IsPointOnFace(u, v) != PointFaceRelation.Exterior ? face.PointAt(u, v) : ClosestOnLoop(face.Data.Loop, testPoint);
                if (!best.IsValid || p.DistanceTo(testPoint) < best.DistanceTo(testPoint)) best = p;
            }
            return best;
        }

        private static Point3d ClosestOnLoop(Curve loop, Point3d p) { loop.ClosestPoint(p, out var t); return loop.PointAt(t); }

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            if (inputLoop == null || !inputLoop.IsClosed || !inputLoop.TryGetPlane(out var plane, tolerance)) return null;
            var loop = inputLoop.DuplicateCurve();
            // The face normal follows the loop's direction, counter-clockwise about it.
            if (PlanarFace.SignedArea(plane, loop) < 0) plane = new Plane(plane.Origin, plane.XAxis, -plane.YAxis);
            var face = new PlanarFace(plane, loop);
            return face.Area > tolerance * tolerance ? new[] { new Brep(new[] { face }) } : null;
        }

        /// <summary>
        /// Always empty in this stub, where RhinoCommon sweeps the shape along the rail.
        /// </summary>
        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance) => new Brep[0];
        /// <summary>Every face of the input, grouped into polysurfaces by the edges they share.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance) =>
            new Brep(brepsToJoin.Where(b => b != null).SelectMany(b => b.Data.Select(f => f.Copy()))).GetConnectedComponents();

        /// <summary>
        /// Splits a planar face by curves that run across it from boundary to boundary, one after
        /// another: each cut divides the piece that holds its middle. Null when a cut does not.
        /// </summary>
        internal static Brep SplitFace(BrepFace face, IEnumerable<Curve> curves, double tolerance)
        {
            var pieces = new List<PlanarFace> { face.Data.Copy() };
            foreach (var cut in curves)
            {
                if (cut == null || cut.Segments.Count == 0 || cut.IsClosed) return null;
                var middle = cut.PointAtNormalizedLength(0.5);
                int index = pieces.FindIndex(f => f.Relation(middle, tolerance) == PointFaceRelation.Interior);
                if (index < 0) return null;
                var piece = pieces[index];
                var loop = piece.Loop;
                if (!loop.ClosestPoint(cut.PointAtStart, out double t0) || !loop.ClosestPoint(cut.PointAtEnd, out double t1)
                    || loop.PointAt(t0).DistanceTo(cut.PointAtStart) > tolerance || loop.PointAt(t1).DistanceTo(cut.PointAtEnd) > tolerance
                    || loop.PointAt(t0).DistanceTo(loop.PointAt(t1)) <= tolerance)
                    return null;
                var forward = loop.Trim(t0, t1);
                var backward = loop.Trim(t1, t0);
                if (forward == null || backward == null) return null;
                var reversed = cut.DuplicateCurve();
                reversed.Reverse();
                var first = new PolyCurve();
                first.Set(forward.Segments.Concat(reversed.Segments));
                var second = new PolyCurve();
                second.Set(backward.Segments.Concat(cut.Segments));
                pieces[index] = new PlanarFace(piece.Plane, first);
                pieces.Insert(index + 1, new PlanarFace(piece.Plane, second));
            }
            var split = new Brep(pieces);
            return split.IsValid ? split : null;
        }

        internal override JObject Write() => new JObject { ["type"] = "brep", ["faces"] = new JArray(Data.Select(f => f.Loop.Write())) };

        internal static Brep Read(JObject json)
        {
            var faces = new List<PlanarFace>();
            foreach (JObject loop in json["faces"])
            {
                var made = CreatePlanarBreps(Curve.Read(loop), 1e-6);
                if (made == null) return null;
                faces.AddRange(made[0].Data);
            }
            return new Brep(faces);
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Data.Count; i++)
            {
                var loop = Data[i].Loop.DuplicateCurve();
                loop.Transform(xform);
                var plane = Data[i].Plane;
                plane.Transform(xform);
                Data[i] = new PlanarFace(plane, loop);
            }
            return true;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly Brep brep;
        internal BrepFaceList(Brep brep) { this.brep = brep; }
        public int Count => brep.Data.Count;
        public BrepFace this[int index] => new BrepFace(brep, index);
        /// <summary>
        /// Returns true without splitting anything, where RhinoCommon splits faces at their kinks.
        /// </summary>
        public bool SplitKinkyFaces(double kinkTolerance, bool compact) => true;
        public IEnumerator<BrepFace> GetEnumerator() => Enumerable.Range(0, Count).Select(i => this[i]).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        private const double Tolerance = 1e-6;

        /// <summary>
        /// The faces' loop pieces, cut where another face's corner lies on them; a piece that two
        /// faces share is one interior edge.
        /// </summary>
        internal BrepEdgeList(Brep brep)
        {
            var corners = brep.Data.Select(f => f.Loop.Segments.Select(s => s.Start).ToList()).ToList();
            var found = new List<(Segment Piece, List<int> Faces)>();
            for (int f = 0; f < brep.Data.Count; f++)
            {
                foreach (var segment in brep.Data[f].Loop.Segments)
                {
                    var cuts = corners.Where((c, g) => g != f).SelectMany(c => c)
                        .Select(p => (Point: p, S: segment.Closest(p)))
                        .Where(c => c.S > 1e-9 && c.S < 1 - 1e-9 && segment.At(c.S).DistanceTo(c.Point) <= Tolerance)
                        .Select(c => c.S).OrderBy(x => x).ToList();
                    var stations = new[] { 0.0 }.Concat(cuts).Concat(new[] { 1.0 }).ToList();
                    for (int k = 0; k + 1 < stations.Count; k++)
                    {
                        var piece = segment.Sub(stations[k], stations[k + 1]);
                        if (piece.Length <= Tolerance) continue;
                        int same = found.FindIndex(e => Same(e.Piece, piece));
                        if (same < 0) found.Add((piece, new List<int> { f }));
                        else found[same].Faces.Add(f);
                    }
                }
            }
            Edges = found.Select(e => new BrepEdge(e.Piece, e.Faces.Count == 1 ? EdgeAdjacency.Naked
                : e.Faces.Count == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold, e.Faces)).ToList();
        }

        private static bool Same(Segment a, Segment b) =>
            ((a.Start.DistanceTo(b.Start) <= Tolerance && a.End.DistanceTo(b.End) <= Tolerance) || (a.Start.DistanceTo(b.End) <= Tolerance && a.End.DistanceTo(b.Start) <= Tolerance))
            && a.At(0.5).DistanceTo(b.At(0.5)) <= Tolerance;

        internal List<BrepEdge> Edges { get; }
        public IEnumerator<BrepEdge> GetEnumerator() => Edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsSurfaceKnotList
    {
        internal NurbsSurfaceKnotList() { }
        public int Count => 0;
        /// <summary>
        /// Count is 0 here, so every set throws. In RhinoCommon the list holds the surface's knots
        /// and accepts in-range indices.
        /// </summary>
        public double this[int index] { set => throw new IndexOutOfRangeException(); }
    }

    public class NurbsSurfacePointList
    {
        internal NurbsSurfacePointList() { }
        /// <summary>
        /// Always false and stores nothing here, where RhinoCommon sets the control point when the
        /// indices are in range.
        /// </summary>
        public bool SetPoint(int u, int v, double x, double y, double z, double weight) => false;
    }
}

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        internal IntersectionEvent() { }
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointB { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>, IDisposable
    {
        private readonly List<IntersectionEvent> events;
        internal CurveIntersections(IEnumerable<IntersectionEvent> events) { this.events = events.ToList(); }
        public int Count => events.Count;
        public void Dispose() { }
        public IEnumerator<IntersectionEvent> GetEnumerator() => events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
        {
            a = b = 0;
            var u = lineA.Direction; var v = lineB.Direction; var w = lineA.From - lineB.From;
            double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w;
            double d = uu * vv - uv * uv;
            if (uu == 0 || vv == 0 || Math.Abs(d) <= 1e-12 * uu * vv) return false;
            a = (uv * vw - vv * uw) / d;
            b = (uu * vw - uv * uw) / d;
            if (finiteSegments)
            {
                a = Math.Max(0, Math.Min(1, a));
                b = Math.Max(0, Math.Min(1, b));
                if (tolerance > 0 && lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) > tolerance) return false;
            }
            return true;
        }

        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            if (curveA == null || curveB == null || curveA.Segments.Count == 0 || curveB.Segments.Count == 0) return null;
            var events = new List<IntersectionEvent>();
            for (int i = 0; i < curveA.Segments.Count; i++)
                for (int j = 0; j < curveB.Segments.Count; j++)
                    Meet(curveA, i, curveB, j, tolerance, events);
            return new CurveIntersections(events.OrderBy(e => e.ParameterA));
        }

        public static CurveIntersections CurveSelf(Curve curve, double tolerance)
        {
            if (curve == null || curve.Segments.Count == 0) return null;
            var events = new List<IntersectionEvent>();
            int n = curve.Segments.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    var found = new List<IntersectionEvent>();
                    Meet(curve, i, curve, j, tolerance, found);
                    // Neighbouring pieces always share their joint; only another meeting counts.
                    bool neighbours = j == i + 1 || (curve.IsClosed && i == 0 && j == n - 1);
                    foreach (var e in found)
                        if (e.IsOverlap || !neighbours || Math.Min(e.PointA.DistanceTo(curve.Segments[i].Start), e.PointA.DistanceTo(curve.Segments[i].End)) > tolerance)
                            events.Add(e);
                }
            return new CurveIntersections(events);
        }

        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance)
        {
            if (curve == null || curve.Segments.Count == 0) return null;
            var events = new List<IntersectionEvent>();
            for (int i = 0; i < curve.Segments.Count; i++)
            {
                var segment = curve.Segments[i];
                var samples = Enumerable.Range(0, 257).Select(k => k / 256.0).ToArray();
                if (samples.All(s => Math.Abs(plane.DistanceTo(segment.At(s))) <= tolerance))
                {
                    events.Add(new IntersectionEvent { IsOverlap = true, PointA = segment.Start, PointB = segment.Start, ParameterA = curve.ParameterOf(i, 0), OverlapA = new Interval(curve.ParameterOf(i, 0), curve.ParameterOf(i, 1)) });
                    continue;
                }
                for (int k = 0; k < samples.Length - 1; k++)
                {
                    double s0 = samples[k], s1 = samples[k + 1];
                    double d0 = plane.DistanceTo(segment.At(s0)), d1 = plane.DistanceTo(segment.At(s1));
                    if (d0 == 0 || d0 * d1 < 0 || (k == samples.Length - 2 && d1 == 0))
                    {
                        // Bisection to the crossing.
                        double lo = s0, hi = s1;
                        if (d0 == 0) hi = lo;
                        else if (d1 == 0) lo = hi;
                        for (int step = 0; step < 60 && hi - lo > 1e-15; step++)
                        {
                            double mid = (lo + hi) / 2;
                            if (plane.DistanceTo(segment.At(mid)) * d0 > 0) lo = mid; else hi = mid;
                        }
                        var point = segment.At((lo + hi) / 2);
                        Add(events, new IntersectionEvent { PointA = point, PointB = point, ParameterA = curve.ParameterOf(i, (lo + hi) / 2) }, tolerance);
                    }
                }
            }
            return new CurveIntersections(events.OrderBy(e => e.ParameterA));
        }

        private static void Add(List<IntersectionEvent> events, IntersectionEvent found, double tolerance)
        {
            if (found.IsPoint && events.Any(e => e.IsPoint && e.PointA.DistanceTo(found.PointA) <= tolerance)) return;
            events.Add(found);
        }

        /// <summary>Where piece i of a meets piece j of b: points, or the shared span of two overlapping lines.</summary>
        private static void Meet(Curve a, int i, Curve b, int j, double tolerance, List<IntersectionEvent> events)
        {
            var sa = a.Segments[i];
            var sb = b.Segments[j];
            var candidates = new List<Point3d>();
            if (!sa.IsArc && !sb.IsArc)
            {
                if (LineLine(sa.Line, sb.Line, out double ta, out double tb, 0, false))
                    candidates.Add(sa.Line.PointAt(ta));
                else if (sb.Line.DistanceTo(sa.Line.From, false) <= tolerance)
                {
                    // Parallel and on one line: the span both cover.
                    double u0 = sa.Line.ClosestParameter(sb.Line.From), u1 = sa.Line.ClosestParameter(sb.Line.To);
                    double lo = Math.Max(0, Math.Min(u0, u1)), hi = Math.Min(1, Math.Max(u0, u1));
                    if (hi - lo > tolerance / Math.Max(sa.Length, 1e-300))
                    {
                        events.Add(new IntersectionEvent
                        {
                            IsOverlap = true, PointA = sa.At(lo), PointB = sa.At(lo), ParameterA = a.ParameterOf(i, lo), ParameterB = b.ParameterOf(j, sb.Closest(sa.At(lo))),
                            OverlapA = new Interval(a.ParameterOf(i, lo), a.ParameterOf(i, hi))
                        });
                        return;
                    }
                    if (hi - lo >= -1e-9) candidates.Add(sa.At(Math.Max(0, Math.Min(1, (lo + hi) / 2))));
                }
            }
            else if (sa.IsArc && sb.IsArc) candidates.AddRange(CircleCircle(sa.Arc, sb.Arc));
            else
            {
                var arc = sa.IsArc ? sa.Arc : sb.Arc;
                var line = sa.IsArc ? sb.Line : sa.Line;
                candidates.AddRange(LineCircle(line, arc));
            }
            // Pieces meeting at an end are found at the ends too.
            foreach (var end in new[] { sa.Start, sa.End })
                if (sb.At(sb.Closest(end)).DistanceTo(end) <= tolerance) candidates.Add(end);
            foreach (var end in new[] { sb.Start, sb.End })
                if (sa.At(sa.Closest(end)).DistanceTo(end) <= tolerance) candidates.Add(end);
            foreach (var p in candidates)
            {
                double ua = sa.Closest(p), ub = sb.Closest(p);
                var pa = sa.At(ua);
                var pb = sb.At(ub);
                if (pa.DistanceTo(p) > tolerance || pb.DistanceTo(p) > tolerance) continue;
                Add(events, new IntersectionEvent { PointA = pa, PointB = pb, ParameterA = a.ParameterOf(i, ua), ParameterB = b.ParameterOf(j, ub) }, tolerance);
            }
        }

        private static IEnumerable<Point3d> LineCircle(Line line, Arc arc)
        {
            var plane = arc.Plane;
            plane.Coordinates(line.From, out double x0, out double y0);
            plane.Coordinates(line.To, out double x1, out double y1);
            double dx = x1 - x0, dy = y1 - y0;
            double qa = dx * dx + dy * dy, qb = 2 * (x0 * dx + y0 * dy), qc = x0 * x0 + y0 * y0 - arc.Radius * arc.Radius;
            double disc = qb * qb - 4 * qa * qc;
            if (qa == 0) yield break;
            if (disc < 0 && disc > -1e-9 * qb * qb) disc = 0;
            if (disc < 0) yield break;
            foreach (double t in new[] { (-qb - Math.Sqrt(disc)) / (2 * qa), (-qb + Math.Sqrt(disc)) / (2 * qa) })
                yield return line.PointAt(t);
        }

        private static IEnumerable<Point3d> CircleCircle(Arc a, Arc b)
        {
            var plane = a.Plane;
            plane.Coordinates(b.Center, out double cx, out double cy);
            double d = Math.Sqrt(cx * cx + cy * cy);
            if (d == 0 || d > a.Radius + b.Radius + 1e-9 || d < Math.Abs(a.Radius - b.Radius) - 1e-9) yield break;
            double along = (a.Radius * a.Radius - b.Radius * b.Radius + d * d) / (2 * d);
            double h = Math.Sqrt(Math.Max(0, a.Radius * a.Radius - along * along));
            double ux = cx / d, uy = cy / d;
            yield return plane.PointAt(along * ux - h * uy, along * uy + h * ux);
            yield return plane.PointAt(along * ux + h * uy, along * uy - h * ux);
        }
    }
}
