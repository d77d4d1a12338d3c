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
        public double SweepTolerance { get; set; }
        public double AngleToleranceRadians { get; set; }
        public bool GlobalShapeBlending { get; set; }
        public int MiterType { get; set; }
        public bool ClosedSweep { get; set; }
        public void SetToRoadlikeTop() { }
        public Brep[] PerformSweep(Curve rail, IEnumerable<Curve> crossSections, IEnumerable<double> crossSectionParameters) => new Brep[0];
    }

    /// <summary>Plain: sweeps are not modelled and give no result.</summary>
    public class SweepTwoRail
    {
        public SweepTwoRail() { }
        public double SweepTolerance { get; set; }
        public double AngleToleranceRadians { get; set; }
        public bool MaintainHeight { get; set; }
        public bool ClosedSweep { get; set; }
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
        internal override IEnumerable<Point3d> Samples() => Data.Loop.Segments.SelectMany(s => s.Samples());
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
        public Surface UnderlyingSurface() => this;
        public Curve[] TrimAwareIsoCurve(int direction, double constantParameter) => new Curve[0];
        public PointFaceRelation IsPointOnFace(double u, double v) => IsPointOnFace(u, v, 1e-6);
        public PointFaceRelation IsPointOnFace(double u, double v, double tolerance) => Data.Relation(PointAt(u, v), tolerance);
        public Brep Split(IEnumerable<Curve> curves, double tolerance) => Brep.SplitFace(this, curves, tolerance);
    }

    public class BrepLoop : GeometryBase
    {
        private readonly BrepFace face;
        internal BrepLoop(BrepFace face) { this.face = face; }
        internal override IEnumerable<Point3d> Samples() => face.Data.Loop.Segments.SelectMany(s => s.Samples());
        public Curve To3dCurve() => face.Data.Loop.DuplicateCurve();
    }

    public class BrepEdge : CurveProxy
    {
        internal BrepEdge(Segment segment, EdgeAdjacency valence) { Set(new[] { segment }); Valence = valence; }
        public EdgeAdjacency Valence { get; }
    }

    public class Brep : GeometryBase
    {
        internal readonly List<PlanarFace> Data;

        internal Brep(IEnumerable<PlanarFace> faces) { Data = faces.ToList(); }

        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(this);
        public override bool IsValid => Data.Count > 0 && Data.All(f => f.Loop.IsClosed && f.Area > 0);
        public bool IsManifold => Edges.Edges.All(e => e.Valence != EdgeAdjacency.NonManifold);
        internal override IEnumerable<Point3d> Samples() => Data.SelectMany(f => f.Loop.Segments.SelectMany(s => s.Samples()));
        public override GeometryBase Duplicate() => DuplicateBrep();
        public Brep DuplicateBrep() => new Brep(Data.Select(f => f.Copy()));
        public Brep DuplicateSubBrep(IEnumerable<int> faceIndices) => new Brep(faceIndices.Select(i => Data[i].Copy()));
        public double GetArea() => Data.Sum(f => f.Area);
        public Brep[] Trim(Plane cutter, double intersectionTolerance) => new Brep[0];
        public Brep[] GetConnectedComponents() => new[] { DuplicateBrep() };
        public Curve[] DuplicateNakedEdgeCurves(bool nakedOuter, bool nakedInner) => new Curve[0];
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

        public static Brep[] CreateFromSweep(Curve rail, Curve shape, bool closed, double tolerance) => new Brep[0];
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance) => new[] { new Brep(brepsToJoin.SelectMany(b => b.Data.Select(f => f.Copy()))) };
        internal static Brep SplitFace(BrepFace face, IEnumerable<Curve> curves, double tolerance) => null;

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
        public bool SplitKinkyFaces(double kinkTolerance, bool compact) => true;
        public IEnumerator<BrepFace> GetEnumerator() => Enumerable.Range(0, Count).Select(i => this[i]).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        internal BrepEdgeList(Brep brep)
        {
            Edges = brep.Data.SelectMany(f => f.Loop.Segments).Select(s => new BrepEdge(s, EdgeAdjacency.Naked)).ToList();
        }
        internal List<BrepEdge> Edges { get; }
        public IEnumerator<BrepEdge> GetEnumerator() => Edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsSurfaceKnotList
    {
        internal NurbsSurfaceKnotList() { }
        public int Count => 0;
        public double this[int index] { set => throw new IndexOutOfRangeException(); }
    }

    public class NurbsSurfacePointList
    {
        internal NurbsSurfacePointList() { }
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

        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance) => null;
        public static CurveIntersections CurveSelf(Curve curve, double tolerance) => null;
        public static CurveIntersections CurvePlane(Curve curve, Plane plane, double tolerance) => null;
    }
}
