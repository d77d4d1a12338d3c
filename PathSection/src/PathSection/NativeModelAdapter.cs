/*
 * Turns LpswPlan data into a single joined Brep returned in a ModelResult, and turns Rhino curves
 * back into LpswSegment data. Construct dispatches on plan.Mode. "transition" goes to
 * ConstructTransition. "fixed" sweeps each placed profile along its rail and clips it to cut
 * planes. "variable" runs in two stages: Prepare builds offset and end-trimmed boundary tracks
 * that the caller exports and later hands back, and Construct with stage "finish" fills strips
 * between consecutive tracks. Most methods append every Rhino object they create to a shared owned
 * list, which the top-level finally block disposes; a returned model is removed from that list
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadCore.Contracts;
using PathSection.Geometry;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace PathSection
{
    internal static class NativeModelAdapter
    {
        /// <summary>
        /// Carries the offset boundary tracks from Prepare to the later "finish" call of Construct.
        /// Tracks points at curves held in Owned, so the tracks must not be read after Dispose.
        /// </summary>
        internal sealed class Prepared : IDisposable
        {
            /// <summary>
            /// Every curve created while preparing, including intermediate chains and replaced
            /// spans, is added here so that one Dispose call releases them all.
            /// </summary>
            internal readonly List<IDisposable> Owned = new List<IDisposable>();
            /// <summary>
            /// One array of span curves per plan track, in plan order; Construct uses consecutive
            /// entries as the two sides of each strip.
            /// </summary>
            internal Curve[][] Tracks;
            /// <summary>
            /// Exports every span with nurbs set to true, so each exported segment also carries
            /// NURBS data of degree at least 3.
            /// </summary>
            internal LpswSegment[][] Export()
            {
                return Tracks.Select(t => t.Select(c => NativeModelAdapter.Export(c, true)).ToArray()).ToArray();
            }
            public void Dispose()
            {
                // Clearing after disposal keeps a second Dispose call from disposing the same
                // objects again.
                foreach (var o in Owned) o.Dispose();
                Owned.Clear();
            }
        }

        /// <summary>
        /// Trims the chained spans so they run exactly from the start plane to the end plane. A
        /// span is extended first when the chain does not reach a plane. The first and last spans
        /// are extended only as far as their own plane. The trimmed chain is split again into exact
        /// spans. Throws when the planes do not bound a forward range of the chain.
        /// </summary>
        private static Curve[] RestrictEnds(Curve[] source, Plane start, Plane end, double height, double tolerance, List<IDisposable> owned)
        {
            // Shallow copy of the array, so replacing the first or last entry below does not
            // change the caller's array.
            var spans = (Curve[])source.Clone();
            var curve = NativeChain(spans, tolerance);
            owned.Add(curve);
            // Null means the chain neither touches nor crosses the start plane, so only the first
            // span is lengthened to reach it.
            var low = BoundaryParameter(curve, start, true, tolerance);
            if (!low.HasValue)
            {
                spans[0] = ExtendToBoundary(spans[0], start, true, tolerance);
                owned.Add(spans[0]);
                // Re-chaining after each replacement gives the parameter searches below a curve
                // that includes the extended span. The superseded chain stays in owned and is
                // disposed later.
                curve = NativeChain(spans, tolerance); owned.Add(curve);
            }
            var high = BoundaryParameter(curve, end, false, tolerance);
            if (!high.HasValue)
            {
                spans[spans.Length - 1] = ExtendToBoundary(spans[spans.Length - 1], end, false, tolerance);
                owned.Add(spans[spans.Length - 1]);
                curve = NativeChain(spans, tolerance); owned.Add(curve);
            }
            // Both parameters are recomputed on the final chain, because each re-chain produces a
            // new curve whose parameters differ from those of the curve the earlier low value came
            // from.
            low = BoundaryParameter(curve, start, true, tolerance);
            high = BoundaryParameter(curve, end, false, tolerance);
            // A high parameter at or before the low one means the end plane cuts the chain ahead
            // of the start plane, which leaves no forward range to keep.
            if (!low.HasValue || !high.HasValue || high.Value <= low.Value)
                throw new ArgumentException("首尾辅助线无法形成有效的建模范围，请检查路径方向和限制线位置。");
            using (var trimmed = curve.Trim(low.Value, high.Value))
            {
                if (trimmed == null || !trimmed.IsValid) throw new InvalidOperationException("折边无法裁齐到首尾辅助线。");
                // The trimmed chain is lowered by height before splitting and each resulting span
                // is raised by the same amount afterwards, so the returned spans keep the
                // elevation of the input tracks.
                trimmed.Transform(Transform.Translation(0, 0, -height));
                var result = ExactSpans(trimmed, tolerance, owned);
                foreach (var item in result) item.Transform(Transform.Translation(0, 0, height));
                return result;
            }
        }

        /// <summary>
        /// Returns the chain parameter where the plane bounds the curve, or null when there is
        /// none. An endpoint already within tolerance of the plane returns that end of the domain.
        /// Otherwise the start side takes the smallest crossing and the end side the largest, with
        /// overlap ends counted as crossings. Example: domain [0,3] with crossings at 0.4 and 2.1
        /// gives 0.4 for the start and 2.1 for the end.
        /// </summary>
        private static double? BoundaryParameter(Curve curve, Plane plane, bool start, double tolerance)
        {
            var point = start ? curve.PointAtStart : curve.PointAtEnd;
            if (Math.Abs(plane.DistanceTo(point)) <= tolerance) return start ? curve.Domain.T0 : curve.Domain.T1;
            using (var events = Intersection.CurvePlane(curve, plane, tolerance))
            {
                var values = new List<double>();
                if (events != null) foreach (var e in events)
                    {
                        if (e.IsPoint) values.Add(e.ParameterA);
                        if (e.IsOverlap) { values.Add(e.OverlapA.T0); values.Add(e.OverlapA.T1); }
                    }
                return values.Count == 0 ? (double?)null : (start ? values.Min() : values.Max());
            }
        }

        /// <summary>
        /// Builds a new span that reaches the plane from one end. Free-form spans get a straight
        /// tangent extension, arcs get a longer angular range on the same circle, and straight
        /// spans are rebuilt from the line's intersection point. Throws when the plane is parallel
        /// to the span or lies on the wrong side.
        /// </summary>
        private static Curve ExtendToBoundary(Curve curve, Plane plane, bool start, double tolerance)
        {
            // The 1e-9 tests send only free-form spans into this branch; lines and arcs are
            // handled exactly below.
            if (!curve.IsLinear(1e-9) && !curve.TryGetArc(out Arc arc, 1e-9))
            {
                Point3d point = start ? curve.PointAtStart : curve.PointAtEnd;
                // The tangent is negated at the start so direction always points away from the
                // span. Speed is how fast the signed plane distance changes per unit travelled
                // along it.
                Vector3d direction = start ? -curve.TangentAtStart : curve.TangentAtEnd;
                double speed = plane.Normal * direction;
                if (Math.Abs(speed) < 1e-10) throw new ArgumentException("自由曲线端部与首尾辅助线平行，无法裁齐。");
                // Distance along the tangent ray to the plane. Example: a point at signed distance
                // -2 moving along the normal at speed 1 gives distance 2. A zero or negative
                // result means the plane lies behind that end, so no forward extension can reach
                // it.
                double distance = -plane.DistanceTo(point) / speed;
                if (distance <= 0) throw new ArgumentException("首尾辅助线未包围自由曲线边界。");
                // Extends 20 tolerances past the computed hit, so the later plane intersection
                // finds a real crossing rather than a touch at the end.
                var extended = curve.Extend(start ? CurveEnd.Start : CurveEnd.End, distance + tolerance * 20, CurveExtensionStyle.Line);
                if (extended == null || !extended.IsValid) { extended?.Dispose(); throw new ArgumentException("自由曲线无法延伸到首尾辅助线。"); }
                return extended;
            }
            if (curve.TryGetArc(out arc))
            {
                // A circle point at angle θ has signed distance d(C) + a·cosθ + b·sinθ = d(C) +
                // m·cos(θ − phase). Setting this to zero gives cos(θ − phase) = target, so the
                // crossing angles are phase ± acos(target).
                double a = arc.Radius * (plane.Normal * arc.Plane.XAxis), b = arc.Radius * (plane.Normal * arc.Plane.YAxis);
                double magnitude = Math.Sqrt(a * a + b * b);
                double target = -plane.DistanceTo(arc.Center) / magnitude;
                // |target| beyond 1, allowing tolerance over the radius, means the whole circle
                // stays on one side of the plane.
                if (Math.Abs(target) > 1 + tolerance / magnitude) throw new ArgumentException("圆弧无法延伸到首尾辅助线，请检查端部边界。");
                double phase = Math.Atan2(b, a);
                // The clamp absorbs small overshoots of |target| past 1 that the tolerance check
                // above allowed.
                double delta = Math.Acos(Math.Max(-1, Math.Min(1, target)));
                var candidates = new List<double>();
                // Each root is copied over five turns so that some copy lies on each side of the
                // arc's current start and end angles.
                foreach (var turn in new[] { phase - delta, phase + delta })
                    for (int i = -2; i <= 2; i++) candidates.Add(turn + i * 2 * Math.PI);
                double a0 = arc.StartAngle, a1 = arc.EndAngle;
                // Picks the nearest crossing before the start angle, or after the end angle.
                // Example: phase 0, delta π/3 and an arc from 0 to π/2 give a new start of −π/3.
                // With no candidate, the infinite default makes the span check below throw.
                if (start) a0 = candidates.Where(angle => angle <= a0).DefaultIfEmpty(double.NegativeInfinity).Max();
                else a1 = candidates.Where(angle => angle >= a1).DefaultIfEmpty(double.PositiveInfinity).Min();
                // A full turn or more cannot be expressed as an arc, so such an extension is
                // rejected.
                if (a1 - a0 >= 2 * Math.PI - 1.0e-9) throw new ArgumentException("端部限制使圆弧延伸超过一周，请检查限制线。");
                return new ArcCurve(new Arc(new Circle(arc.Plane, arc.Radius), new Interval(a0, a1)));
            }
            // Straight span: points are start + t·d0, so t = 0 is the start and t = 1 the end. The
            // signed plane distance changes by s per unit of t.
            Vector3d d0 = curve.PointAtEnd - curve.PointAtStart;
            double s = plane.Normal * d0;
            if (Math.Abs(s) <= tolerance) throw new ArgumentException("折边与首尾辅助线平行，无法裁齐。");
            // Parameter on the infinite line where it meets the plane. Example: the start is at
            // signed distance -1 and s = 4, giving t = 0.25.
            double t = -plane.DistanceTo(curve.PointAtStart) / s;
            // The start plane must lie at or before the start (t ≤ 0) and the end plane at or
            // after the end (t ≥ 1). The t = 0.25 example lies inside the span and is rejected.
            if (start ? t > 0 : t < 1) throw new ArgumentException("首尾辅助线未包围对应边界，请检查端部线位置。");
            Point3d intersection = curve.PointAtStart + t * d0;
            return start ? new LineCurve(intersection, curve.PointAtEnd) : new LineCurve(curve.PointAtStart, intersection);
        }

        /// <summary>
        /// Splits source with CurveSegments.Exact and normalises each piece. Pieces that are
        /// straight or circular within a tenth of the tolerance become exact LineCurve or ArcCurve
        /// objects; others are duplicated. Every piece gets the domain [0,1]. Both the split pieces
        /// and the rebuilt curves go into owned.
        /// </summary>
        private static Curve[] ExactSpans(Curve source, double tolerance, List<IDisposable> owned)
        {
            var result = CurveSegments.Exact(source, tolerance); owned.AddRange(result);
            var exact = new Curve[result.Length];
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i].IsLinear(tolerance * .1)) exact[i] = new LineCurve(result[i].PointAtStart, result[i].PointAtEnd);
                else if (result[i].TryGetArc(out var arc, tolerance * .1)) exact[i] = new ArcCurve(arc);
                else exact[i] = result[i].DuplicateCurve();
                exact[i].Domain = new Interval(0, 1); owned.Add(exact[i]);
            }
            return exact;
        }

        /// <summary>
        /// Offsets each span on its own and keeps the result when consecutive offset spans still
        /// meet. Otherwise the whole chain is offset once with sharp corners, split into exact
        /// spans and raised by height.
        /// </summary>
        private static Curve[] OffsetTrack(Curve[] source, double offset, double side, double height, double tolerance, List<IDisposable> owned)
        {
            var result = source.Select(c => { var o = OffsetExact(c, offset, side, height, tolerance); owned.Add(o); return o; }).ToArray();
            // Skip(1) makes c the span at index i + 1 while result[i] is the span before it, so
            // this asks whether any junction opened a gap larger than tolerance.
            if (!result.Skip(1).Where((c, i) => result[i].PointAtEnd.DistanceTo(c.PointAtStart) > tolerance).Any()) return result;
            using (var native = NativeChain(source, tolerance))
            {
                // A single offset of the chain closes gaps at tangent breaks by extending
                // neighbouring spans to sharp corners. Exactly one valid curve is accepted.
                var whole = native.Offset(Plane.WorldXY, side * offset, tolerance, CurveOffsetCornerStyle.Sharp);
                if (whole != null) owned.AddRange(whole);
                if (whole == null || whole.Length != 1 || !whole[0].IsValid)
                    throw new ArgumentException("折边偏移后无法连续连接，请为该折边补充主视图控制线。");
                result = ExactSpans(whole[0], tolerance, owned);
                // The chain offset is taken in the chain's own elevation, so height is added here
                // the same way OffsetExact adds it per span.
                foreach (var item in result) item.Transform(Transform.Translation(0, 0, height));
                return result;
            }
        }

        /// <summary>
        /// Offsets one span sideways in plan by offset times side and lifts it by height. Lines
        /// stay lines and arcs stay arcs on the same centre and angles. Free-form spans use the
        /// native offset. The result always has the domain [0,1].
        /// </summary>
        private static Curve OffsetExact(Curve source, double offset, double side, double height, double tolerance)
        {
            Curve result;
            if (!source.IsLinear(1e-9) && !source.TryGetArc(out _, 1e-9))
            {
                if (Math.Abs(offset) < 1e-12)
                    result = source.DuplicateCurve();
                else
                {
                    // A free-form offset must give exactly one open, valid curve. Breaks, loops
                    // and multiple solutions are rejected after disposing every piece.
                    var results = source.Offset(Plane.WorldXY, side * offset, tolerance, CurveOffsetCornerStyle.Sharp);
                    if (results == null || results.Length != 1 || !results[0].IsValid || results[0].IsClosed)
                    {
                        if (results != null) foreach (var r in results) r?.Dispose();
                        throw new ArgumentException("自由曲线偏移产生断开、闭环或多解，请补充对应控制线。");
                    }
                    result = results[0];
                    // The native offset may run backwards, so it is reversed to keep the source
                    // direction, which later chaining relies on.
                    if (result.TangentAtStart * source.TangentAtStart < 0) result.Reverse();
                }
            }
            else if (source.TryGetArc(out Arc arc))
            {
                Vector3d dir = (arc.StartPoint - arc.Center) / arc.Radius;
                // Outward is the plan normal to the right of travel when side is 1. For an arc
                // turning counterclockwise about +Z it equals the radial direction, because (Z ×
                // d) × Z = d.
                Vector3d outward = side * Vector3d.CrossProduct(source.TangentAtStart, Vector3d.ZAxis);
                // The radius changes by offset times the cosine between the radial direction and
                // outward. Example: a counterclockwise arc of radius 10 with side 1 and offset 2
                // gets radius 12. The clockwise case gets 8.
                double radius = arc.Radius + offset * (dir * outward);
                if (radius <= tolerance) throw new ArgumentException("折边偏距使圆弧半径收缩为零，请检查剖面和控制线。");
                // Keeps the plane and start and end angles of the source arc, so the offset arc
                // spans the same angular range.
                result = new ArcCurve(new Arc(new Circle(arc.Plane, radius), new Interval(arc.StartAngle, arc.EndAngle)));
            }
            else
            {
                Vector3d offsetDir = side * Vector3d.CrossProduct(source.TangentAtStart, Vector3d.ZAxis);
                result = new LineCurve(source.PointAtStart + offset * offsetDir, source.PointAtEnd + offset * offsetDir);
            }
            result.Domain = new Interval(0, 1);
            // A failed lift disposes the new curve before throwing, because this method has no
            // owned list.
            if (!result.Transform(Transform.Translation(0, 0, height)))
            {
                result.Dispose();
                throw new InvalidOperationException("剖面边界定位失败。");
            }
            return result;
        }

        /// <summary>
        /// True when both chains have the same span count and each index pairs a straight span with
        /// a straight span and a curved span with a curved span.
        /// </summary>
        private static bool Compatible(Curve[] first, Curve[] second)
        {
            return first.Length == second.Length && !first.Where((c, i) => c.IsLinear(1e-9) != second[i].IsLinear(1e-9)).Any();
        }

        /// <summary>
        /// Appends spans in order into a new PolyCurve. Throws on a gap larger than tolerance
        /// between one span's end and the next span's start, or when Append refuses a span. The
        /// PolyCurve is disposed on any failure.
        /// </summary>
        private static Curve NativeChain(Curve[] spans, double tolerance)
        {
            var result = new PolyCurve();
            try
            {
                for (int i = 0; i < spans.Length; i++)
                {
                    if (i > 0 && spans[i - 1].PointAtEnd.DistanceTo(spans[i].PointAtStart) > tolerance)
                        throw new ArgumentException("折边偏移后在控制线尖角处断开，请补充该折边的连续控制线。");
                    if (!result.Append(spans[i]))
                        throw new InvalidOperationException("原始直段、圆弧无法连接。");
                }
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Builds the faces between two boundary chains for a strip with a straight profile.
        /// Mismatched or free-form spans first try a planar fill of the closed outline, then the
        /// topology and matched-rail methods. Compatible chains get one ruled surface per span
        /// pair. Anything else gets one ruled surface or a planar fill over the whole chains.
        /// Results are added to owned.
        /// </summary>
        private static List<Brep> BuildStrip(Curve[] first, Curve[] second, Curve wholeFirst, Curve wholeSecond, int number, double tolerance, List<IDisposable> owned)
        {
            var breps = new List<Brep>();
            // When both helper methods return null, control falls through to the compatible and
            // whole-chain cases below.
            if (UnmatchedPlanSpans(first, second, tolerance) || Enumerable.Concat(first, second).Any(c => !c.IsLinear(1e-9) && !c.TryGetArc(out _, 1e-9)))
            {
                using (var reverse = wholeSecond.DuplicateCurve())
                {
                    reverse.Reverse();
                    // The outline runs along the first chain, across its end, back along the
                    // reversed second chain and across the starts, so each piece begins where the
                    // previous one ends.
                    using (var lower = new LineCurve(wholeFirst.PointAtEnd, wholeSecond.PointAtEnd))
                    using (var upper = new LineCurve(wholeSecond.PointAtStart, wholeFirst.PointAtStart))
                    using (var closed = NativeChain(new Curve[] { wholeFirst, lower, reverse, upper }, tolerance))
                    {
                        // A planar outline is filled as one flat face. Only non-planar outlines
                        // need the rail-matching methods.
                        if (!closed.TryGetPlane(out Plane plane, tolerance * .1))
                        {
                            // The topology alignment only classifies lines and arcs, so it is
                            // skipped when either chain holds a free-form span.
                            if (!Enumerable.Concat(first, second).Any(c => !c.IsLinear(1e-9) && !c.TryGetArc(out _, 1e-9)))
                            {
                                var topologyStrip = TopologyRailStrip(first, second, number, tolerance, owned);
                                if (topologyStrip != null) return topologyStrip;
                            }
                            var fanStrip = MatchedRailStrip(first, second, number, tolerance, owned);
                            if (fanStrip != null) return fanStrip;
                        }
                        else
                        {
                            var fill = Brep.CreatePlanarBreps(closed, tolerance);
                            if (fill != null) owned.AddRange(fill);
                            if (fill == null || fill.Length != 1 || !fill[0].IsValid)
                                throw new InvalidOperationException($"第 {number} 个剖面段的平面边界无法闭合，请检查控制线。");
                            return fill.ToList();
                        }
                    }
                }
            }
            // Equal counts with matching line and curve kinds let each span pair form its own
            // ruled surface, so corners in the chains stay as face edges.
            if (Compatible(first, second))
            {
                for (int i = 0; i < first.Length; i++)
                {
                    using (var surface = NurbsSurface.CreateRuledSurface(first[i], second[i]))
                    {
                        if (surface == null) throw new InvalidOperationException("变量面生成失败。");
                        var brep = surface.ToBrep();
                        if (brep == null || !brep.IsValid)
                        {
                            brep?.Dispose();
                            throw new InvalidOperationException("生成了无效的变量面。");
                        }
                        owned.Add(brep);
                        breps.Add(brep);
                    }
                }
                return breps;
            }

            // Same outline as above, but built with explicit try/finally blocks. Each temporary
            // curve is disposed whether the method returns a surface or throws.
            var reverseSecond = wholeSecond.DuplicateCurve();
            try
            {
                reverseSecond.Reverse();
                var lower = new LineCurve(wholeFirst.PointAtEnd, wholeSecond.PointAtEnd);
                try
                {
                    var upper = new LineCurve(wholeSecond.PointAtStart, wholeFirst.PointAtStart);
                    try
                    {
                        var closed = NativeChain(new Curve[] { wholeFirst, lower, reverseSecond, upper }, tolerance);
                        try
                        {
                            // A non-planar outline gets one ruled surface between the whole
                            // chains. A planar outline gets a single planar fill.
                            if (!closed.TryGetPlane(out Plane plane, tolerance * .1))
                            {
                                using (var surface = NurbsSurface.CreateRuledSurface(wholeFirst, wholeSecond))
                                {
                                    var brep = surface?.ToBrep();
                                    if (brep == null || !brep.IsValid) { brep?.Dispose(); throw new InvalidOperationException($"第 {number} 个剖面段无法按对应边界生成曲面。"); }
                                    owned.Add(brep); breps.Add(brep); return breps;
                                }
                            }
                            var fill = Brep.CreatePlanarBreps(closed, tolerance);
                            if (fill != null) owned.AddRange(fill);
                            if (fill == null || fill.Length != 1 || !fill[0].IsValid)
                                throw new InvalidOperationException($"第 {number} 个剖面段的平面边界无法闭合，请检查控制线。");
                            breps.Add(fill[0]);
                            return breps;
                        }
                        finally
                        {
                            closed.Dispose();
                        }
                    }
                    finally
                    {
                        upper.Dispose();
                    }
                }
                finally
                {
                    lower.Dispose();
                }
            }
            finally
            {
                reverseSecond.Dispose();
            }
        }

        /// <summary>
        /// Lengthens a rail by before at its start and after at its end. Lines move each end along
        /// its tangent. Arcs widen their angular range by length over radius; example: radius 10
        /// and before 5 add 0.5 rad. Free-form rails use smooth extension. Arcs that would reach a
        /// full turn are rejected.
        /// </summary>
        private static Curve Extend(Curve source, double before, double after, double tolerance)
        {
            if (source.IsLinear(1e-9)) return new LineCurve(source.PointAtStart - before * source.TangentAtStart, source.PointAtEnd + after * source.TangentAtEnd);
            if (source.TryGetArc(out Arc arc, 1e-9))
            {
                var domain = new Interval(arc.StartAngle - before / arc.Radius, arc.EndAngle + after / arc.Radius);
                if (domain.Length >= 2 * Math.PI - 1.0e-8)
                    throw new ArgumentException("圆弧延伸超过一周，请缩小剖面或拆分路径。");
                return new ArcCurve(new Arc(new Circle(arc.Plane, arc.Radius), domain));
            }
            // The start extension is an intermediate curve, disposed by the using block once the
            // end extension is built from it.
            var start = source.Extend(CurveEnd.Start, before, CurveExtensionStyle.Smooth);
            if (start == null) throw new InvalidOperationException("路径起点延伸失败。");
            using (start)
            {
                var extended = start.Extend(CurveEnd.End, after, CurveExtensionStyle.Smooth);
                if (extended == null || !extended.IsValid) { extended?.Dispose(); throw new InvalidOperationException("路径终点延伸失败。"); }
                return extended;
            }
        }

        /// <summary>
        /// Makes one surface by moving profile along rail. Straight rails extrude along the rail
        /// chord. Arc rails revolve about the arc axis from angle 0 through the arc angle, so the
        /// profile must already sit at the arc start. Other rails use the native one-rail sweep,
        /// which must give exactly one valid Brep.
        /// </summary>
        private static Brep Sweep(Curve rail, Curve profile, double tolerance)
        {
            if (rail.IsLinear(1e-9))
            {
                // When the extrusion or revolution returns null, control continues to the next
                // case instead of failing.
                using (var surface = Surface.CreateExtrusion(profile, rail.PointAtEnd - rail.PointAtStart))
                    if (surface != null) return surface.ToBrep();
            }
            if (rail.TryGetArc(out Arc arc, 1e-9))
            {
                using (RevSurface radial = RevSurface.Create(profile, new Line(arc.Center, arc.Center + arc.Plane.Normal), 0, arc.Angle))
                    if (radial != null) return radial.ToBrep();
            }
            var results = Brep.CreateFromSweep(rail, profile, false, tolerance);
            if (results == null || results.Length != 1 || !results[0].IsValid)
            {
                if (results != null) foreach (var b in results) b.Dispose();
                throw new InvalidOperationException("该路径段扫掠失败。");
            }
            return results[0];
        }

        /// <summary>
        /// Trims with the plane and accepts only a single valid piece; every piece is disposed
        /// before throwing.
        /// </summary>
        private static Brep Clip(Brep source, Plane plane, double tolerance)
        {
            var result = source.Trim(plane, tolerance);
            if (result == null || result.Length != 1 || !result[0].IsValid)
            {
                if (result != null) foreach (var b in result) b.Dispose();
                throw new InvalidOperationException("路径连接处裁切失败，请检查曲线及模型容差。");
            }
            return result[0];
        }

        /// <summary>
        /// Fallback trim that cuts the Brep face by face and joins the kept pieces. A face the
        /// plane does not cut is kept whole when it lies at or behind the plane. It is dropped when
        /// it lies ahead of the plane, and the method throws when it straddles the plane without
        /// being cut.
        /// </summary>
        private static Brep[] TrimSectionFaces(Brep source, Plane plane, double tolerance)
        {
            var faces = new List<Brep>();
            try
            {
                // Mapping the plane onto WorldXY makes the bounding box Z values signed distances
                // from the plane.
                var ucs = Transform.PlaneToPlane(plane, Plane.WorldXY);
                foreach (var face in source.Faces)
                {
                    using (var single = face.DuplicateFace(false))
                    {
                        var cut = single.Trim(plane, tolerance);
                        if (cut != null && cut.Length > 0)
                        {
                            if (cut.Any(p => p == null || !p.IsValid)) { foreach (var p in cut) p?.Dispose(); throw new InvalidOperationException("路径连接处裁切失败，请检查曲线及模型容差。"); }
                            faces.AddRange(cut);
                        }
                        else
                        {
                            var bbox = single.GetBoundingBox(ucs);
                            if (!bbox.IsValid) throw new InvalidOperationException("路径连接处裁切失败，请检查曲线及模型容差。");
                            // Max.Z at or below tolerance means the face lies wholly on the kept
                            // side. Min.Z below −tolerance with Max.Z above tolerance means the
                            // face crosses a plane that the trim failed to cut.
                            if (bbox.Max.Z <= tolerance) faces.Add(single.DuplicateBrep());
                            else if (bbox.Min.Z < -tolerance) throw new InvalidOperationException("路径连接处裁切失败，请检查曲线及模型容差。");
                        }
                    }
                }
                // The separate pieces are disposed in the finally block after the join, so only
                // the joined results leave this method.
                return faces.Count == 0 ? Array.Empty<Brep>() : Brep.JoinBreps(faces, tolerance * 2.0);
            }
            finally { foreach (var face in faces) face.Dispose(); }
        }

        /// <summary>
        /// Cuts source with plane and returns the piece nearest keepPoint. A failed trim is retried
        /// in local coordinates, then face by face. Example: trimming at a start cut that leaves
        /// two pieces keeps the piece containing the rail midpoint passed in. Every other candidate
        /// is disposed; the caller owns the returned Brep.
        /// </summary>
        private static Brep ClipNearest(Brep source, Plane plane, Point3d keepPoint, double tolerance)
        {
            var candidates = source.Trim(plane, tolerance);
            if (candidates == null || candidates.Length == 0 || candidates.Any(p => p == null || !p.IsValid))
            {
                if (candidates != null) foreach (var p in candidates) p?.Dispose();
                candidates = TrimInLocalCoordinates(source, plane, tolerance);
                if (candidates == null || candidates.Length == 0)
                    candidates = TrimSectionFaces(source, plane, tolerance);
            }
            Brep keep = null;
            try
            {
                // The retries may also fail, so the candidates are checked again before any
                // distance is measured.
                if (candidates == null || candidates.Length == 0 || candidates.Any(p => p == null || !p.IsValid)) throw new InvalidOperationException("路径连接处裁切失败，请检查曲线及模型容差。");
                double best = double.PositiveInfinity;
                foreach (var candidate in candidates)
                {
                    var cp = candidate.ClosestPoint(keepPoint);
                    if (!cp.IsValid) throw new InvalidOperationException("无法确定裁切后保留的曲面。");
                    double d = cp.DistanceTo(keepPoint);
                    // Strictly smaller distances win, so of equally near candidates the earlier
                    // one is kept.
                    if (d < best) { best = d; keep = candidate; }
                }
                return keep;
            }
            catch { keep = null; throw; }
            finally { if (candidates != null) foreach (var candidate in candidates) if (candidate != null && candidate != keep) candidate.Dispose(); }
        }

        /// <summary>
        /// Moves a copy of the Brep and the plane so that the plane origin sits at the world
        /// origin, trims there, then moves each piece back. Returns null on any failure, so
        /// ClipNearest can try its face-by-face fallback.
        /// </summary>
        private static Brep[] TrimInLocalCoordinates(Brep source, Plane plane, double tolerance)
        {
            using (Brep local = source.DuplicateBrep())
            {
                Plane localPlane = plane;
                // The same translation is applied to the Brep and the plane, so their relative
                // position does not change.
                var to = Transform.Translation(Point3d.Origin - plane.Origin);
                if (!local.Transform(to) || !localPlane.Transform(to)) return null;
                var cut = local.Trim(localPlane, tolerance);
                if (cut == null) return null;
                var back = Transform.Translation(plane.Origin - Point3d.Origin);
                if (cut.Any(p => p == null || !p.IsValid) || cut.Any(p => !p.Transform(back) || !p.IsValid))
                {
                    foreach (var p in cut) p?.Dispose();
                    return null;
                }
                return cut;
            }
        }

        /// <summary>
        /// Joins with twice the model tolerance and requires exactly one valid result; the message
        /// becomes the exception text.
        /// </summary>
        private static Brep Join(IEnumerable<Brep> source, double tolerance, string message)
        {
            var joined = Brep.JoinBreps(source, tolerance * 2.0);
            if (joined == null || joined.Length != 1 || !joined[0].IsValid)
            {
                if (joined != null) foreach (var b in joined) b.Dispose();
                throw new InvalidOperationException(message);
            }
            return joined[0];
        }

        internal static LpswPoint Data(Point3d p)
        {
            return new LpswPoint { X = p.X, Y = p.Y, Z = p.Z };
        }

        internal static LpswPoint Data(Vector3d p)
        {
            return new LpswPoint { X = p.X, Y = p.Y, Z = p.Z };
        }

        private static Point3d Point(LpswPoint p)
        {
            return new Point3d(p.X, p.Y, p.Z);
        }

        private static Vector3d Vector(LpswPoint p)
        {
            return new Vector3d(p.X, p.Y, p.Z);
        }

        private static Plane ToPlane(LpswPlane p)
        {
            // The plane is built from origin and normal only, so its in-plane axes come from
            // Plane's own constructor; callers use only distances and normals.
            return new Plane(Point(p.Origin), Vector(p.Normal));
        }

        /// <summary>
        /// Describes one curve as an LpswSegment: endpoints, end tangents, tight bounding box,
        /// length and JSON geometry. Kind is "arc" when the curve is an arc within 1e-9, then
        /// "line" when straight, otherwise "native". With nurbs set, a NURBS form of degree at
        /// least 3 is attached as well.
        /// </summary>
        internal static LpswSegment Export(Curve curve, bool nurbs = false)
        {
            var box = curve.GetBoundingBox(true);
            var result = new LpswSegment
            {
                A = Data(curve.PointAtStart), B = Data(curve.PointAtEnd), TangentA = Data(curve.TangentAtStart), TangentB = Data(curve.TangentAtEnd),
                Min = Data(box.Min), Max = Data(box.Max), Length = curve.GetLength(), GeometryJson = curve.ToJSON(new Rhino.FileIO.SerializationOptions())
            };
            // Arcs also record centre, plane axes, radius and angles, which Create uses to rebuild
            // the exact circle.
            if (curve.TryGetArc(out Arc arc, 1e-9))
            {
                result.Kind = "arc"; result.Center = Data(arc.Center); result.AxisX = Data(arc.Plane.XAxis); result.AxisY = Data(arc.Plane.YAxis);
                result.Radius = arc.Radius; result.StartAngle = arc.StartAngle; result.EndAngle = arc.EndAngle;
            }
            else result.Kind = curve.IsLinear(1e-9) ? "line" : "native";
            if (nurbs)
            {
                using (var rational = curve.ToNurbsCurve())
                {
                    // The degree is raised to 3 when lower, so every exported NURBS has degree 3
                    // or more. A failed raise throws.
                    if (rational.Degree < 3 && !rational.IncreaseDegree(3)) throw new InvalidOperationException("原生边界无法转换为有理曲线。");
                    // Knots use Rhino's count of control points plus degree minus 1, which
                    // Create(LpswNurbs) checks on the way back in.
                    result.Nurbs = new LpswNurbs { Degree = rational.Degree, Knots = rational.Knots.ToArray(), Points = rational.Points.Select(p => Data(p.Location)).ToArray(), Weights = rational.Points.Select(p => p.Weight).ToArray() };
                }
            }
            return result;
        }

        internal static LpswSegment[] Export(Curve curve, double tolerance)
        {
            // Splits the curve into exact pieces and exports each without NURBS data; the
            // temporary pieces are disposed afterwards.
            var source = CurveSegments.Exact(curve, tolerance);
            try { return source.Select(s => Export(s)).ToArray(); }
            finally { foreach (var item in source) item.Dispose(); }
        }

        internal static void AddNativeNurbs(LpswSegment segment)
        {
            // Line and arc segments are rebuilt exactly from their numbers, so only native
            // segments need NURBS data added.
            if (segment.Kind != "native") return;
            using (var source = Create(segment)) segment.Nurbs = Export(source, true).Nurbs;
        }

        /// <summary>
        /// Rebuilds a curve from an LpswSegment. Lines come from A and B, arcs from centre, axes,
        /// radius and angles, and native curves from the stored JSON. Every result gets the domain
        /// [0,1].
        /// </summary>
        private static Curve Create(LpswSegment s)
        {
            Curve result;
            if (s.Kind == "line")
                result = new LineCurve(Point(s.A), Point(s.B));
            else if (s.Kind == "arc")
                result = new ArcCurve(new Arc(new Circle(new Plane(Point(s.Center), Vector(s.AxisX), Vector(s.AxisY)), s.Radius), new Interval(s.StartAngle, s.EndAngle)));
            else
            {
                result = Rhino.Runtime.CommonObject.FromJSON(s.GeometryJson) as Curve;
                if (result == null) throw new InvalidOperationException("返回的原生曲线无效。");
                // A JSON curve whose start lies closer to B than to A is reversed so it runs from
                // A to B like the other kinds. Example: a stored curve starting at B is flipped to
                // start at A.
                if (result.PointAtStart.DistanceTo(Point(s.B)) < result.PointAtStart.DistanceTo(Point(s.A))) result.Reverse();
            }
            result.Domain = new Interval(0, 1);
            return result;
        }

        private static Curve Create(LpswNurbs n)
        {
            // Accepts at most 512 control points, one weight per point and Rhino's knot count.
            // Example: degree 3 with 4 points needs 6 knots.
            if (n?.Points == null || n.Points.Length > 512 || n.Weights?.Length != n.Points.Length || n.Knots?.Length != n.Points.Length + n.Degree - 1)
                throw new InvalidOperationException("返回的有理曲线无效。");
            // Three dimensions, rational, order degree + 1; weights are set per point below.
            var result = new NurbsCurve(3, true, n.Degree + 1, n.Points.Length);
            try
            {
                for (int i = 0; i < n.Points.Length; i++) if (!result.Points.SetPoint(i, Point(n.Points[i]), n.Weights[i])) throw new InvalidOperationException("有理曲线控制点无效。");
                for (int i = 0; i < n.Knots.Length; i++) result.Knots[i] = n.Knots[i];
                if (!result.IsValid) throw new InvalidOperationException("返回的有理曲线无效。");
                return result;
            }
            catch { result.Dispose(); throw; }
        }

        internal static Prepared Prepare(LpswPlan plan)
        {
            // Prepare serves only the first stage of a version 1 "variable" plan and accepts at
            // most 257 tracks.
            if (plan?.Version != 1 || plan.Stage != "plan" || plan.Mode != "variable" || plan.Tracks?.Length > 257 || plan.Tracks == null)
                throw new InvalidOperationException("建模方案无效。");
            // The Prepared object collects every created curve, so the catch below can dispose
            // them all when any track fails.
            var owned = new Prepared();
            try
            {
                owned.Tracks = plan.Tracks.Select(t => {
                    // Source spans are rebuilt from the plan segments, then offset sideways and
                    // lifted by the track height.
                    var source = t.Source.Select(Create).ToArray(); owned.Owned.AddRange(source);
                    var result = OffsetTrack(source, t.Offset, t.Side, t.Height, plan.Tolerance, owned.Owned);
                    // End trimming runs only when both cut planes are given; a track with only one
                    // cut keeps its full offset length.
                    if (t.StartCut != null && t.EndCut != null) result = RestrictEnds(result, ToPlane(t.StartCut), ToPlane(t.EndCut), t.Height, plan.Tolerance, owned.Owned);
                    return result;
                }).ToArray();
                return owned;
            }
            catch { owned.Dispose(); throw; }
        }

        internal static ModelResult Construct(LpswPlan plan, Prepared prepared = null)
        {
            // Tolerance must be positive and a number, because every geometric test below scales
            // from it.
            if (plan?.Version != 1 || plan.Tolerance <= 0 || double.IsNaN(plan.Tolerance)) throw new InvalidOperationException("建模方案无效。");
            if (plan.Mode == "transition") return ConstructTransition(plan);
            var owned = new List<IDisposable>();
            var spans = new List<Brep>();
            try
            {
                if (plan.Mode == "fixed")
                {
                    // Surfaces form a grid stored row by row, with one row per path span holding
                    // SectionSpanCount entries. Example: 3 path spans and 4 section spans need 12
                    // surfaces, and path span 1 uses entries 4 to 7.
                    if (plan.Surfaces == null || plan.Surfaces.Length > 65536 || plan.PathSpanCount <= 0 || plan.SectionSpanCount <= 0 || (long)plan.PathSpanCount * plan.SectionSpanCount != plan.Surfaces.Length)
                        throw new InvalidOperationException("建面数量无效。");
                    for (int path = 0; path < plan.PathSpanCount; path++)
                    {
                        var faces = new List<Brep>();
                        int row = path * plan.SectionSpanCount;
                        for (int section = 0; section < plan.SectionSpanCount; section++)
                        {
                            var s = plan.Surfaces[row + section];
                            using (var rail = Create(s.Rail))
                            using (var extended = Extend(rail, s.ExtendBefore, s.ExtendAfter, plan.Tolerance))
                            using (var profile = Create(s.Profile))
                            {
                                if (s.Placement == null || s.Placement.Length != 16) throw new InvalidOperationException("建面位置无效。");
                                var placement = Transform.Identity;
                                // The 16 placement numbers fill the 4×4 transform row by row.
                                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) placement[r, c] = s.Placement[r * 4 + c];
                                if (!profile.Transform(placement)) throw new InvalidOperationException("剖面定位失败。");
                                // On a radial-sector arc rail the faces are revolved directly
                                // rather than swept over the extended rail and clipped.
                                if (IsRadialSector(rail, ToPlane(s.StartCut), ToPlane(s.EndCut), plan.Tolerance))
                                {
                                    rail.TryGetArc(out Arc arc);
                                    // The rotation angle equals the angle Extend adds before the
                                    // arc start, ExtendBefore over the radius. The faces are then
                                    // revolved over the rail's own arc and not over the extended
                                    // one.
                                    profile.Transform(Transform.Rotation(s.ExtendBefore / arc.Radius, arc.Plane.Normal, arc.Center));
                                    // continue skips the sweep; the using block still disposes the
                                    // rail, the extended rail and the profile.
                                    faces.AddRange(RadialSectorFaces(rail, profile, plan.Tolerance, owned)); continue;
                                }
                                // Sweeps along the extended rail, so the surface runs past both
                                // cut planes and the clipping below has material to remove.
                                var brep = Sweep(extended, profile, plan.Tolerance);
                                owned.Add(brep); faces.Add(brep);
                            }
                        }
                        // The first surface of the row supplies the rail, the cut planes and the
                        // keep point used for the whole row.
                        var p = plan.Surfaces[row];
                        var whole = Create(p.Rail);
                        try
                        {
                            // Radial-sector rows already end on their cut planes, so their faces
                            // are added unjoined and unclipped. The finally block still disposes
                            // whole.
                            if (IsRadialSector(whole, ToPlane(p.StartCut), ToPlane(p.EndCut), plan.Tolerance)) { spans.AddRange(faces); continue; }
                            // The rail midpoint picks which side of each cut plane survives.
                            var keep = whole.PointAtNormalizedLength(.5);
                            var joined = Join(faces, plan.Tolerance, "剖面无法连接为完整曲面，请检查剖面。");
                            try
                            {
                                var cut = ClipNearest(joined, ToPlane(p.StartCut), keep, plan.Tolerance);
                                // The intermediate piece from the start cut is disposed once the
                                // end cut has produced the kept Brep.
                                try { var trimmed = ClipNearest(cut, ToPlane(p.EndCut), keep, plan.Tolerance); owned.Add(trimmed); spans.Add(trimmed); }
                                finally { cut.Dispose(); }
                            }
                            finally { joined.Dispose(); }
                        }
                        finally { whole.Dispose(); }
                    }
                }
                else if (plan.Mode == "variable" && plan.Stage == "finish" && prepared != null)
                {
                    // Lifted tracks arrive one per prepared track. A null entry keeps the prepared
                    // curves for that track.
                    if (plan.LiftedTracks?.Length != prepared.Tracks.Length) throw new InvalidOperationException("建模边界数量不匹配。");
                    var borders = new Curve[prepared.Tracks.Length][];
                    var whole = new Curve[borders.Length];
                    for (int i = 0; i < borders.Length; i++)
                    {
                        borders[i] = prepared.Tracks[i];
                        if (plan.LiftedTracks[i] != null)
                        {
                            // A replacement track must have the same span count as the prepared
                            // track it replaces.
                            if (plan.LiftedTracks[i].Length != borders[i].Length) throw new InvalidOperationException("建模边界分段不匹配。");
                            borders[i] = plan.LiftedTracks[i].Select(Create).ToArray(); owned.AddRange(borders[i]);
                        }
                        whole[i] = NativeChain(borders[i], plan.Tolerance); owned.Add(whole[i]);
                        // A boundary that crosses itself is rejected before any strip is built
                        // between it and its neighbour.
                        using (var self = Intersection.CurveSelf(whole[i], plan.Tolerance))
                            if (self != null && self.Count > 0) throw new InvalidOperationException("主视图边界或折边自交，请检查控制线。");
                    }
                    var pairs = plan.DisjointPairs ?? Array.Empty<int[]>();
                    for (int p = 0; p < pairs.Length; p++)
                    {
                        var pair = pairs[p];
                        // Each pair names two boundary indices that must not meet. Any
                        // intersection event between them within tolerance rejects the plan.
                        if (pair.Length != 2 || pair.Any(j => j < 0 || j >= whole.Length)) throw new InvalidOperationException("边界校验方案无效。");
                        using (var events = Intersection.CurveCurve(whole[pair[0]], whole[pair[1]], plan.Tolerance, plan.Tolerance))
                            if (events != null && events.Count > 0) throw new InvalidOperationException("主视图边界或折边在三维中相交，请检查控制线。");
                    }
                    Curve[] profileFunctions = null;
                    if (plan.VariableWorkflowVersion >= 2)
                    {
                        // Workflow version 2 and later send one profile per gap between tracks, so
                        // there are one fewer profiles than boundaries.
                        if (plan.VariableProfile?.Length != borders.Length - 1 || plan.Tracks?.Length != borders.Length) throw new InvalidOperationException("圆弧变量面回执缺少剖面，请更新配套程序。");
                        if (plan.VariableProfile.Any(s => s == null || (s.Kind != "line" && s.Kind != "arc"))) throw new InvalidOperationException("变量面剖面只支持直线和圆弧。");
                        profileFunctions = plan.VariableProfile.Select(Create).ToArray(); owned.AddRange(profileFunctions);
                    }
                    for (int i = 0; i < borders.Length - 1; i++)
                    {
                        var profileFunction = profileFunctions?[i];
                        // An arc profile uses the curved-profile builders,
                        // NativeCurvedProfileStrip in version 3 and BuildCurvedProfileStrip
                        // otherwise. A straight profile, or no profile before version 2, uses
                        // BuildStrip.
                        if (profileFunction != null && profileFunction.TryGetArc(out _))
                            spans.AddRange(plan.VariableWorkflowVersion == 3 ? NativeCurvedProfileStrip(whole[i], whole[i + 1], profileFunction, Vector(plan.SectionHeight), plan.Tracks[i].Side, i + 1, plan.Tolerance, owned) : BuildCurvedProfileStrip(borders[i], borders[i + 1], whole[i], whole[i + 1], profileFunction, Vector(plan.SectionHeight), plan.Tracks[i].Side, i + 1, plan.Tolerance, owned));
                        else spans.AddRange(BuildStrip(borders[i], borders[i + 1], whole[i], whole[i + 1], i + 1, plan.Tolerance, owned));
                    }
                }
                else throw new InvalidOperationException("建模阶段无效。");
                // All faces must join into exactly one Brep, which is then flipped, checked for
                // manifold form and moved by the plan translation.
                var model = Join(spans, plan.Tolerance, "模型无法连接为一个多重曲面，请检查边界。");
                owned.Add(model); model.Flip();
                if (!model.IsManifold || !model.Transform(Transform.Translation(Vector(plan.Translation)))) throw new InvalidOperationException("生成的模型无效。");
                var result = new ModelResult
                {
                    Pieces = new[] { model },
                    PathAnchor = Point(plan.PathAnchor), SectionAnchor = Point(plan.SectionAnchor), SectionHeight = Vector(plan.SectionHeight),
                    PathSpanCount = plan.PathSpanCount, SectionSpanCount = plan.SectionSpanCount, WidthAssociations = plan.WidthAssociations ?? Array.Empty<string>()
                };
                // Removing the model from owned keeps the finally block from disposing the Brep
                // handed back in the result.
                owned.Remove(model);
                return result;
            }
            finally
            {
                foreach (var item in owned) item.Dispose();
            }
        }

        /// <summary>
        /// True when the rail is an arc of at most half a turn and both cut planes pass within a
        /// hundredth of the tolerance of its centre. The start plane must face back along the start
        /// tangent and the end plane forward along the end tangent, with cosines within 1e-10 of
        /// ±1.
        /// </summary>
        private static bool IsRadialSector(Curve rail, Plane start, Plane end, double tolerance)
        {
            return rail.TryGetArc(out var arc, 1.0e-9) && arc.Angle <= Math.PI + 1.0e-10 &&
                Math.Abs(start.DistanceTo(arc.Center)) <= tolerance * .01 && Math.Abs(end.DistanceTo(arc.Center)) <= tolerance * .01 &&
                start.Normal * rail.TangentAtStart < -.9999999999 && end.Normal * rail.TangentAtEnd > .9999999999;
        }

        /// <summary>
        /// Revolves the parts of profile that lie outward of the rail's centre through the arc
        /// angle. The profile is split where it crosses the plane through the centre facing the arc
        /// start's radial direction. Pieces whose midpoint is at or behind that plane are skipped.
        /// Example: a profile crossing once gives two pieces and only the outer one is revolved.
        /// </summary>
        private static List<Brep> RadialSectorFaces(Curve rail, Curve profile, double tolerance, List<IDisposable> owned)
        {
            rail.TryGetArc(out Arc arc);
            var normal = arc.StartPoint - arc.Center; normal.Unitize();
            var plane = new Plane(arc.Center, normal);
            using (var events = Intersection.CurvePlane(profile, plane, tolerance * .001))
            {
                // Only interior crossings are used. Parameters within 1e-10 of a domain end are
                // dropped so the split never makes zero-length pieces.
                var cuts = events == null ? Array.Empty<double>() : events.Where(h => h.IsPoint).Select(h => h.ParameterA)
                    .Where(t => t > profile.Domain.T0 + 1e-10 * profile.Domain.Length && t < profile.Domain.T1 - 1e-10 * profile.Domain.Length).Distinct().OrderBy(t => t).ToArray();
                var pieces = cuts.Length == 0 ? new[] { profile.DuplicateCurve() } : profile.Split(cuts);
                // Split must return exactly one more piece than cut points, otherwise the outer
                // part cannot be identified reliably.
                if (pieces == null || pieces.Length != cuts.Length + 1) throw new InvalidOperationException("剖面在圆弧中心处无法准确分段。");
                var result = new List<Brep>();
                try
                {
                    foreach (var curve in pieces)
                    {
                        if (plane.DistanceTo(curve.PointAt(curve.Domain.Mid)) <= 0) continue;
                        // The axis runs through the arc centre along its plane normal, so
                        // revolving from 0 through arc.Angle sweeps the same sector as the rail.
                        using (var revolved = RevSurface.Create(curve, new Line(arc.Center, arc.Center + arc.Plane.Normal), 0, arc.Angle))
                        {
                            var face = revolved?.ToBrep();
                            if (face == null || !face.IsValid) { face?.Dispose(); throw new InvalidOperationException("圆弧路径无法保留裁切后的完整剖面。"); }
                            owned.Add(face); result.Add(face);
                        }
                    }
                    return result;
                }
                finally
                {
                    foreach (var curve in pieces) curve.Dispose();
                }
            }
        }

        private static ModelResult ConstructTransition(LpswPlan plan)
        {
            // A transition plan needs a rail of at most 256 spans and at least two sections. At
            // most 802 sections are allowed for workflow version 3 and 288 otherwise, and the
            // version must lie between 0 and 3.
            if (plan.Stage != "plan" || plan.Transition?.Rail == null || (plan.Transition.Sections?.Length ?? 0) < 2 || plan.Transition.Sections.Length > (plan.Transition.WorkflowVersion == 3 ? 802 : 288) || plan.Transition.Rail.Length > 256 || plan.Transition.WorkflowVersion < 0 || plan.Transition.WorkflowVersion > 3)
                throw new InvalidOperationException("多剖面渐变板方案无效。");
            var owned = new List<IDisposable>();
            // Rebuilds segments into one chained curve. Both the pieces and the chain go into
            // owned so the final finally block releases them.
            Curve Chain(LpswSegment[] spans)
            {
                var source = spans.Select(Create).ToArray(); owned.AddRange(source);
                var chain = NativeChain(source, plan.Tolerance); owned.Add(chain); return chain;
            }
            try
            {
                var rail = Chain(plan.Transition.Rail);
                using (var self = Intersection.CurveSelf(rail, plan.Tolerance))
                    if (self != null && self.Count > 0) throw new InvalidOperationException("所选渐变路径自交，请拆分后生成。");
                var profiles = new List<Curve>(); var parameters = new List<double>();
                foreach (var entry in plan.Transition.Sections)
                {
                    // Each section must have exactly SectionSpanCount spans and 16 placement
                    // numbers, so that the segments of neighbouring sections can be paired.
                    if (entry.Section?.Length != plan.SectionSpanCount || entry.Placement?.Length != 16) throw new InvalidOperationException("渐变剖面对应关系无效。");
                    var profile = Chain(entry.Section);
                    var placement = Transform.Identity;
                    for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) placement[r, c] = entry.Placement[r * 4 + c];
                    if (!placement.IsValid || !profile.Transform(placement)) throw new InvalidOperationException("渐变剖面定位失败。");
                    using (var self = Intersection.CurveSelf(profile, plan.Tolerance)) if (self != null && self.Count > 0) throw new InvalidOperationException("所选渐变剖面自交，请检查折点顺序。");
                    // Position is a fraction of rail length; the resulting rail parameter marks
                    // where the section stands.
                    if (!rail.NormalizedLengthParameter(entry.Position, out var t)) throw new InvalidOperationException("渐变剖面站位无法定位。");
                    parameters.Add(t); profiles.Add(profile);
                }
                // One-rail sweep settings used for every non-straight span between neighbouring
                // stations.
                var sweeper = new SweepOneRail { SweepTolerance = plan.Tolerance, AngleToleranceRadians = 1.0e-3, GlobalShapeBlending = true, MiterType = 1, ClosedSweep = false };
                sweeper.SetToRoadlikeTop();
                var breps = new List<Brep>();
                for (int s = 1; s < profiles.Count; s++)
                {
                    // Each band runs between two neighbouring stations, in the order the sections
                    // are listed.
                    using (var span = rail.Trim(parameters[s - 1], parameters[s]))
                    {
                        if (span == null) throw new InvalidOperationException("渐变站位之间的路径无效。");
                        Brep[] swept;
                        // On a straight band, segment i of the lower section is joined to segment
                        // i of the upper section by a ruled surface.
                        if (span.IsLinear(plan.Tolerance * .1))
                        {
                            var lowerSpans = profiles[s - 1].DuplicateSegments();
                            var upperSpans = profiles[s].DuplicateSegments();
                            owned.AddRange(lowerSpans); owned.AddRange(upperSpans);
                            var fans = new List<Brep>();
                            for (int i = 0; i < lowerSpans.Length; i++)
                            {
                                using (var ruled = NurbsSurface.CreateRuledSurface(lowerSpans[i], upperSpans[i]))
                                {
                                    var fan = ruled?.ToBrep();
                                    if (fan == null) throw new InvalidOperationException("渐变折边无法形成曲面。");
                                    owned.Add(fan); fans.Add(fan);
                                }
                            }
                            swept = fans.ToArray();
                        }
                        else swept = sweeper.PerformSweep(span, new[] { profiles[s - 1], profiles[s] }, new[] { span.Domain.T0, span.Domain.T1 });
                        if (swept == null || swept.Length == 0)
                            throw new InvalidOperationException("剖面无法沿路径形成连续渐变板，请检查对应点和折弯顺序。");
                        // Ruled fans were already added to owned above; the check keeps the same
                        // Brep from being added twice.
                        foreach (var brep in swept) if (!owned.Contains(brep)) owned.Add(brep);
                        breps.AddRange(swept);
                    }
                }
                if (breps.Any(b => !b.IsValid || !b.IsManifold)) throw new InvalidOperationException("渐变板生成了无效曲面。");
                var output = Join(breps, plan.Tolerance, "渐变板无法连接为一个多重曲面，请检查转角与剖面。");
                owned.Add(output);
                // Kinky faces are split so that creases left by the sweep become face edges.
                output.Faces.SplitKinkyFaces(0.001, true);
                if (!output.IsValid || !output.IsManifold) throw new InvalidOperationException("渐变板连接结果无效。");
                if (plan.Transition.WorkflowVersion == 3) ValidateTransitionBands(output, rail, profiles, parameters, plan.Tolerance);
                // Every section segment is sampled at nine evenly spaced parameters, and each
                // sample must lie within five tolerances of the result.
                foreach (var profile in profiles) foreach (var span in profile.DuplicateSegments()) using (span)
                        for (int i = 0; i <= 8; i++)
                        {
                            var p = span.PointAt(span.Domain.ParameterAt(i / 8.0)); var cp = output.ClosestPoint(p);
                            if (!cp.IsValid || cp.DistanceTo(p) > plan.Tolerance * 5.0) throw new InvalidOperationException("渐变结果未通过指定剖面，请检查转角处站位及剖面对应点。");
                        }
                // Before version 2 the result is always flipped. From version 2 its orientation is
                // set from a reference model below.
                if (plan.Transition.WorkflowVersion < 2) output.Flip();
                if (plan.Transition.WorkflowVersion >= 2)
                {
                    if (plan.Surfaces?.Length != plan.SectionSpanCount) throw new InvalidOperationException("渐变板缺少剖面方向参照，请更新配套程序。");
                    // Builds a one-row fixed model from plan.Surfaces with zero translation, so it
                    // sits in the same space as the untranslated output and its normals can be
                    // compared point by point.
                    using (var referencePiece = Construct(new LpswPlan { Version = plan.Version, Stage = "plan", Mode = "fixed", Tolerance = plan.Tolerance, PathSpanCount = 1, SectionSpanCount = plan.SectionSpanCount, Surfaces = plan.Surfaces, PathAnchor = plan.PathAnchor, SectionAnchor = plan.SectionAnchor, SectionHeight = plan.SectionHeight, Translation = new LpswPoint() }))
                    {
                        if (!rail.ClosestPoint(Point(plan.PathAnchor), out double referenceParameter)) throw new InvalidOperationException("渐变板首剖面参照站位无效。");
                        // The station whose rail parameter is nearest the path anchor's closest
                        // rail parameter supplies the reference section.
                        int profileIndex = Enumerable.Range(0, parameters.Count).OrderBy(i => Math.Abs(parameters[i] - referenceParameter)).First();
                        var referenceLines = profiles[profileIndex].DuplicateSegments(); owned.AddRange(referenceLines);
                        double agreement = 0;
                        foreach (var line in referenceLines)
                        {
                            var p = line.PointAtNormalizedLength(.5);
                            // Segments where either surface has no face within five tolerances of
                            // the sample point are skipped.
                            if (!TryTransitionNormal(referencePiece.Pieces[0], p, plan.Tolerance, out var reference) || !TryTransitionNormal(output, p, plan.Tolerance, out var actual)) continue;
                            double value = actual * reference;
                            // Keeps the dot product with the largest magnitude, so one clear
                            // sample decides the orientation. Once that value is within about 1e-9
                            // of ±1 the loop stops.
                            if (Math.Abs(value) > Math.Abs(agreement)) agreement = value;
                            if (Math.Abs(agreement) > .999999999) break;
                        }
                        if (Math.Abs(agreement) < 1e-12) throw new InvalidOperationException("渐变板正反方向无法确定，请检查首剖面。");
                        // A negative agreement means the output faces the opposite way from the
                        // fixed reference, so it is flipped.
                        if (agreement < 0) output.Flip();
                    }
                }
                if (plan.Transition.WorkflowVersion == 3 && (plan.Transition.StartCut != null || plan.Transition.EndCut != null))
                {
                    // Version 3 clips only when both cut planes are present; one plane alone is
                    // rejected.
                    if (plan.Transition.StartCut == null || plan.Transition.EndCut == null) throw new InvalidOperationException("渐变板首尾裁切方案不完整。");
                    var keep = rail.PointAtNormalizedLength(.5);
                    using (var fromStart = ClipNearest(output, ToPlane(plan.Transition.StartCut), keep, plan.Tolerance))
                    {
                        // The Brep before clipping stays in owned and the clipped result is added
                        // too, so both are disposed unless the latter is returned.
                        output = ClipNearest(fromStart, ToPlane(plan.Transition.EndCut), keep, plan.Tolerance);
                        owned.Add(output);
                        if (!output.IsValid || !output.IsManifold) throw new InvalidOperationException("渐变板首尾裁切结果无效。");
                    }
                }
                // The translation is applied last, after all checks against the plan's
                // untranslated coordinates.
                if (!output.Transform(Transform.Translation(Vector(plan.Translation)))) throw new InvalidOperationException("渐变板放置失败。");
                var result = new ModelResult
                {
                    Pieces = new[] { output }, PathAnchor = Point(plan.PathAnchor), SectionAnchor = Point(plan.SectionAnchor), SectionHeight = Vector(plan.SectionHeight),
                    PathSpanCount = plan.PathSpanCount, SectionSpanCount = plan.SectionSpanCount, WidthAssociations = plan.WidthAssociations ?? Array.Empty<string>()
                };
                owned.Remove(output);
                return result;
            }
            finally { foreach (var item in owned) item.Dispose(); }
        }

        /// <summary>
        /// Checks each band between neighbouring stations at 25, 50 and 75 percent of its rail
        /// length. Five points per segment of both sections are expressed in a frame of side,
        /// tangent and Z at their own station. These coordinates are blended linearly by the ratio,
        /// rebuilt in the frame at the sample, and must lie within five tolerances of the output.
        /// Example: a point 2 units sideways at the start and 4 at the end is expected 3 units
        /// sideways at mid-band.
        /// </summary>
        private static void ValidateTransitionBands(Brep output, Curve rail, List<Curve> sections, List<double> parameters, double tolerance)
        {
            for (int band = 1; band < sections.Count; band++)
            {
                using (var span = rail.Trim(parameters[band - 1], parameters[band]))
                {
                    if (span == null) throw new InvalidOperationException("渐变站间校验路径无效。");
                    var lower = sections[band - 1].DuplicateSegments();
                    var upper = sections[band].DuplicateSegments();
                    try
                    {
                        if (lower.Length != upper.Length) throw new InvalidOperationException("渐变站间折边数量不一致。");
                        // Side directions are tangent × Z, unnormalised, at the band's start and
                        // end.
                        var leftDir = Vector3d.CrossProduct(span.TangentAtStart, Vector3d.ZAxis);
                        var rightDir = Vector3d.CrossProduct(span.TangentAtEnd, Vector3d.ZAxis);
                        foreach (var ratio in new[] { .25, .5, .75 })
                        {
                            if (!span.NormalizedLengthParameter(ratio, out var t)) throw new InvalidOperationException("渐变站间采样失败。");
                            var tangent = span.TangentAt(t);
                            var sideDir = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);
                            for (int line = 0; line < lower.Length; line++)
                                for (int i = 0; i <= 4; i++)
                                {
                                    var a = lower[line].PointAt(lower[line].Domain.ParameterAt(i / 4.0)) - span.PointAtStart;
                                    var b = upper[line].PointAt(upper[line].Domain.ParameterAt(i / 4.0)) - span.PointAtEnd;
                                    // Side, along-rail and vertical components are each blended
                                    // separately, then placed around the rail point at the sample.
                                    var expected = span.PointAt(t) + sideDir * ((a * leftDir) * (1 - ratio) + (b * rightDir) * ratio)
                                        + tangent * ((a * span.TangentAtStart) * (1 - ratio) + (b * span.TangentAtEnd) * ratio) + Vector3d.ZAxis * (a.Z * (1 - ratio) + b.Z * ratio);
                                    var cp = output.ClosestPoint(expected);
                                    if (!cp.IsValid || cp.DistanceTo(expected) > tolerance * 5.0) throw new InvalidOperationException("渐变板站间宽度或高度未通过校验，请增加中间剖面或拆分路径。");
                                }
                        }
                    }
                    finally { foreach (var line in lower) line.Dispose(); foreach (var line in upper) line.Dispose(); }
                }
            }
        }

        /// <summary>
        /// Finds the nearest point on any face, skipping points outside a trimmed face, and returns
        /// the face normal there. Succeeds only when that point lies within five tolerances and the
        /// normal can be made unit length.
        /// </summary>
        private static bool TryTransitionNormal(Brep brep, Point3d point, double tolerance, out Vector3d normal)
        {
            double distance = double.PositiveInfinity; normal = Vector3d.Unset;
            foreach (var face in brep.Faces)
                if (face.ClosestPoint(point, out double u, out double v) && face.IsPointOnFace(u, v) != PointFaceRelation.Exterior)
                {
                    double candidate = face.PointAt(u, v).DistanceTo(point);
                    if (candidate < distance) { distance = candidate; normal = face.NormalAt(u, v); }
                }
            return distance <= tolerance * 5 && normal.Unitize();
        }

        /// <summary>
        /// Pairs two boundary chains whose plan views differ only at rounded corners. A tangent arc
        /// on one chain facing a sharp corner on the other becomes a corner fan, and parallel
        /// straight spans become normal faces. Returns false when the chains do not fit that
        /// pattern or contain no such corner.
        /// </summary>
        private static bool TryBuildCornerArcStrip(Curve[] first, Curve[] second, Curve profile, Vector3d height, double side, int number, double tolerance, List<IDisposable> owned, out List<Brep> faces)
        {
            // Plan straightness is tested at a hundredth of the tolerance, much tighter than the
            // joint gap test.
            bool Line(Curve w) => w.IsLinear(tolerance * .01);
            bool SameDirection(Curve a, Curve x) => a.TangentAtStart * x.TangentAtStart > .99999999 && a.TangentAtEnd * x.TangentAtEnd > .99999999;
            bool Connected(Curve[] chain)
            {
                for (int i = 1; i < chain.Length; i++) if (chain[i - 1].PointAtEnd.DistanceTo(chain[i].PointAtStart) > tolerance) return false;
                return true;
            }
            // True when the arc meets both neighbouring lines with tangents agreeing within 1e-8
            // in cosine.
            bool TangentCorner(Curve before, Curve arc, Curve after) => before.TangentAtEnd * arc.TangentAtStart > .99999999 && arc.TangentAtEnd * after.TangentAtStart > .99999999;
            faces = null;
            var ties = new List<(int Left, int Right, int Kind)>();
            var left = new Curve[first.Length];
            var right = new Curve[second.Length];
            try
            {
                // Matching is done on copies projected to the XY plane; the faces are later built
                // from the original 3D spans.
                for (int i = 0; i < first.Length; i++) { left[i] = first[i].DuplicateCurve(); if (!left[i].Transform(Transform.PlanarProjection(Plane.WorldXY))) return false; }
                for (int i = 0; i < second.Length; i++) { right[i] = second[i].DuplicateCurve(); if (!right[i].Transform(Transform.PlanarProjection(Plane.WorldXY))) return false; }
                if (!Connected(left) || !Connected(right)) return false;
                int a = 0, b = 0, cornerCount = 0;
                while (a < first.Length && b < second.Length)
                {
                    // Kind 0 pairs two parallel lines and moves both indices forward.
                    if (Line(left[a]) && Line(right[b]) && SameDirection(left[a], right[b])) ties.Add((a++, b++, 0));
                    else if (a > 0 && b > 0 && a + 1 < first.Length && left[a].TryGetArc(out _, tolerance * .01) && Line(left[a - 1]) && Line(left[a + 1]) && Line(right[b - 1]) && Line(right[b]) &&
                        TangentCorner(left[a - 1], left[a], left[a + 1]) && SameDirection(left[a - 1], right[b - 1]) && SameDirection(left[a + 1], right[b])) { ties.Add((a++, b, 1)); cornerCount++; continue; }
                    else if (a > 0 && b > 0 && b + 1 < second.Length && right[b].TryGetArc(out _, tolerance * .01) && Line(right[b - 1]) && Line(right[b + 1]) && Line(left[a - 1]) && Line(left[a]) &&
                        TangentCorner(right[b - 1], right[b], right[b + 1]) && SameDirection(right[b - 1], left[a - 1]) && SameDirection(right[b + 1], left[a])) { ties.Add((a, b++, 2)); cornerCount++; continue; }
                    else return false;
                }
                // Both chains must be used up and at least one corner found; otherwise the general
                // builders handle the strip.
                if (a != first.Length || b != second.Length || cornerCount == 0) return false;
                faces = new List<Brep>();
                for (int i = 0; i < ties.Count; i++)
                {
                    var tie = ties[i];
                    // A straight face next to a corner fan is built with the miter flag on that
                    // side, so its end section follows the boundary tangent instead of the
                    // averaged direction.
                    if (tie.Kind == 0) faces.Add(BuildCurvedProfileFace(first[tie.Left], second[tie.Right], profile, height, side,
                        left[tie.Left].TangentAtStart + right[tie.Right].TangentAtStart, left[tie.Left].TangentAtEnd + right[tie.Right].TangentAtEnd, number, tolerance, owned,
                        i > 0 && ties[i - 1].Kind != 0, i + 1 < ties.Count && ties[i + 1].Kind != 0));
                    else
                    {
                        // Point is the start of the opposite chain's current line, the sharp
                        // corner the arc wraps around, because that line begins where the previous
                        // one ends.
                        bool arcFirst = tie.Kind == 1; var boundary = arcFirst ? first[tie.Left] : second[tie.Right];
                        (arcFirst ? left[tie.Left] : right[tie.Right]).TryGetArc(out Arc arc, tolerance * .01); var point = (arcFirst ? second : first)[arcFirst ? tie.Right : tie.Left].PointAtStart;
                        var fan = BuildCornerArcFan(boundary, arc, point, arcFirst, profile, height, side, tolerance); owned.Add(fan); faces.Add(fan);
                    }
                }
                return true;
            }
            finally
            {
                foreach (var curve in left) curve?.Dispose();
                foreach (var curve in right) curve?.Dispose();
            }
        }

        /// <summary>
        /// Builds a corner surface swept in u along the arc boundary's NURBS and in v along the arc
        /// profile's NURBS. In each column the profile's lateral fraction runs between the boundary
        /// control point and the corner point, and its height offset is added in Z. The width sign
        /// is checked at the arc ends and at every half-turn of the corner direction inside the
        /// arc.
        /// </summary>
        private static Brep BuildCornerArcFan(Curve boundary, Arc support, Point3d point, bool arcFirst, Curve profile, Vector3d height, double side, double tolerance)
        {
            // Only the plan direction of the height vector is used; width is its horizontal
            // perpendicular.
            height.Z = 0; if (!height.Unitize()) throw new ArgumentException("变量面剖面高度方向无效。");
            Vector3d width = Vector3d.CrossProduct(Vector3d.ZAxis, height), d = profile.PointAtEnd - profile.PointAtStart;
            // w and h are the profile chord's width and height components; control points are
            // scaled by w.
            double w = d * width, h = d * height;
            if (Math.Abs(w) <= tolerance) throw new ArgumentException("圆弧转角剖面宽度收缩为零。");
            using (var b = boundary.ToNurbsCurve()) using (var p = profile.ToNurbsCurve())
            {
                // g is the cosine between the arc's radial direction at its start and the outward
                // direction, giving +1 or −1 depending on which way the arc turns relative to
                // side.
                double g = (support.StartPoint - support.Center) / support.Radius * (side * Vector3d.CrossProduct(support.TangentAt(support.StartAngle), Vector3d.ZAxis));
                // d0 joins centre and corner in the direction set by arcFirst, flattened to plan,
                // and baseAngle is its angle in the arc's plane.
                Vector3d d0 = arcFirst ? point - support.Center : support.Center - point; d0.Z = 0;
                double baseAngle = Math.Atan2(d0 * support.Plane.YAxis, d0 * support.Plane.XAxis);
                // 圆弧端点和变量面横向零点都会改变轮廓走向；只采样相邻节点不能证明两段程函数不会在中间倒向。
                var checks = new List<double> { support.StartAngle, support.EndAngle };
                // Adds every angle baseAngle + kπ inside the arc. Example: baseAngle 0.3 on an arc
                // from 0 to π/2 gives k = 0 only and adds 0.3.
                for (int k = (int)Math.Ceiling((support.StartAngle - baseAngle) / Math.PI); k <= (int)Math.Floor((support.EndAngle - baseAngle) / Math.PI); k++) checks.Add(baseAngle + k * Math.PI);
                foreach (double angle in checks)
                {
                    var dir = (support.PointAt(angle) - support.Center) / support.Radius;
                    // The width rate must stay above tolerance over |w| and be finite at each
                    // checked angle; otherwise the surface width would flip or shrink to nothing.
                    double speed = g * (d0 * dir + (arcFirst ? -support.Radius : support.Radius)) / w;
                    if (speed * Math.Abs(w) <= tolerance || double.IsNaN(speed) || double.IsInfinity(speed))
                        throw new ArgumentException("圆弧转角变量面宽度发生倒向或收缩为零，请检查控制线。");
                }
                // A rational degree-3-space surface whose u orders and counts come from the
                // boundary and whose v orders and counts come from the profile; the knots are
                // copied unchanged.
                var surface = NurbsSurface.Create(3, true, b.Order, p.Order, b.Points.Count, p.Points.Count);
                try
                {
                    for (int i = 0; i < b.Knots.Count; i++) surface.KnotsU[i] = b.Knots[i];
                    for (int i = 0; i < p.Knots.Count; i++) surface.KnotsV[i] = p.Knots[i];
                    for (int i = 0; i < b.Points.Count; i++)
                    {
                        var pb = b.Points[i];
                        Point3d primary = arcFirst ? pb.Location : point, opposite = arcFirst ? point : pb.Location;
                        for (int j = 0; j < p.Points.Count; j++)
                        {
                            var pp = p.Points[j];
                            Vector3d dv = pp.Location - profile.PointAtStart;
                            // s is the lateral fraction of the profile point, 0 at its start and 1
                            // at its end. v removes the share of h already covered by the
                            // rail-to-corner blend, so both profile ends land with zero extra
                            // height.
                            double s = dv * width / w, v = dv * height - s * h;
                            var location = primary + s * (opposite - primary) + Vector3d.ZAxis * v;
                            double weight = pb.Weight * pp.Weight;
                            // Homogeneous coordinates: the point is premultiplied by the product
                            // of the boundary and profile weights.
                            if (!surface.Points.SetPoint(i, j, location.X * weight, location.Y * weight, location.Z * weight, weight)) throw new InvalidOperationException("圆弧转角曲面定位失败。");
                        }
                    }
                    var brep = surface.ToBrep();
                    if (brep == null || !brep.IsValid || !brep.IsManifold)
                    {
                        brep?.Dispose();
                        throw new InvalidOperationException("圆弧转角无法生成连续曲面。");
                    }
                    return brep;
                }
                finally
                {
                    // Only the Brep leaves this method; the caller adds it to owned.
                    surface?.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds faces between two boundary chains for an arc profile. Incompatible chains try the
        /// rounded-corner pattern first. Compatible chains get one face per span pair with end
        /// directions averaged over the neighbouring spans. Anything else gets one face over the
        /// whole chains.
        /// </summary>
        private static List<Brep> BuildCurvedProfileStrip(Curve[] first, Curve[] second, Curve wholeFirst, Curve wholeSecond, Curve profileSpan, Vector3d sectionHeight, double side, int number, double tolerance, List<IDisposable> owned)
        {
            if (!profileSpan.TryGetArc(out var profileArc)) throw new ArgumentException("变量面剖面只支持直线和圆弧。");
            var breps = new List<Brep>();
            if (!Compatible(first, second) && TryBuildCornerArcStrip(first, second, profileSpan, sectionHeight, side, number, tolerance, owned, out var cornerFaces))
                return cornerFaces;
            if (Compatible(first, second))
            {
                for (int i = 0; i < first.Length; i++)
                {
                    // End directions sum both boundaries' tangents, plus the neighbouring spans'
                    // tangents at shared joints, so adjoining faces get the same direction at
                    // their common end.
                    var start = first[i].TangentAtStart + second[i].TangentAtStart;
                    var end = first[i].TangentAtEnd + second[i].TangentAtEnd;
                    if (i > 0) start += first[i - 1].TangentAtEnd + second[i - 1].TangentAtEnd;
                    if (i + 1 < first.Length) end += first[i + 1].TangentAtStart + second[i + 1].TangentAtStart;
                    // A miter flag is set at any joint where the first boundary turns in plan, so
                    // that end uses the boundary tangent itself.
                    breps.Add(BuildCurvedProfileFace(first[i], second[i], profileSpan, sectionHeight, side, start, end, number, tolerance, owned,
                        i > 0 && PlanCorner(first[i - 1].TangentAtEnd, first[i].TangentAtStart), i + 1 < first.Length && PlanCorner(first[i].TangentAtEnd, first[i + 1].TangentAtStart)));
                }
            }
            else breps.Add(BuildCurvedProfileFace(wholeFirst, wholeSecond, profileSpan, sectionHeight, side, wholeFirst.TangentAtStart + wholeSecond.TangentAtStart, wholeFirst.TangentAtEnd + wholeSecond.TangentAtEnd, number, tolerance, owned));
            return breps;
        }

        /// <summary>
        /// True when the two plan tangents differ beyond a cosine of 0.99999999. Example: a 90°
        /// turn gives 0 and counts as a corner. A vertical tangent cannot be unitized and gives
        /// false.
        /// </summary>
        private static bool PlanCorner(Vector3d a, Vector3d b) { a.Z = 0; b.Z = 0; return a.Unitize() && b.Unitize() && a * b < .99999999; }

        private static Brep BuildCurvedProfileFace(Curve first, Curve second, Curve profileSpan, Vector3d sectionHeight, double side, Vector3d startDirection, Vector3d endDirection, int number, double tolerance, List<IDisposable> owned, bool startMiter = false, bool endMiter = false)
        {
            // Only the plan part of the section height is used; width is the perpendicular
            // obtained by crossing with Z.
            var heightAxis = new Vector3d(sectionHeight.X, sectionHeight.Y, 0); if (!heightAxis.Unitize()) throw new ArgumentException("变量面剖面高度方向无效。");
            var widthAxis = Vector3d.CrossProduct(Vector3d.ZAxis, heightAxis);
            // Places a copy of the arc profile so its start lands on targetA and its end on
            // targetB. Lateral and vertical directions are chosen so the mapped chord equals
            // targetB − targetA. Example: profile width 2 and depth 1 with target offset (4,0,3)
            // give lateral (2,0,1), and the profile end lands at targetA + (4,0,3).
            Curve CrossSectionAtPoints(Point3d targetA, Point3d targetB, Vector3d railTangent, bool miter)
            {
                Vector3d xyTangent = railTangent; xyTangent.Z = 0; if (!xyTangent.Unitize()) throw new ArgumentException("变量面路径端部方向无效。");
                Vector3d fallbackWidth = side * Vector3d.CrossProduct(xyTangent, Vector3d.ZAxis);
                Point3d origin = profileSpan.PointAtStart;
                Vector3d delta = profileSpan.PointAtEnd - origin;
                double width = delta * widthAxis, depth = delta * heightAxis;
                Vector3d targetDelta = targetB - targetA, horizontal = new Vector3d(targetDelta.X, targetDelta.Y, 0), widthDirection = fallbackWidth;
                if (Math.Abs(width) > tolerance)
                {
                    // The plan gap between the targets must point the same way as side times
                    // tangent × Z once divided by the profile width sign; otherwise the section
                    // would be mirrored.
                    if (horizontal.Length <= tolerance || horizontal * fallbackWidth / width <= 0) throw new ArgumentException("圆弧变量面宽度发生倒向或收缩为零，请检查控制线。");
                    widthDirection = horizontal / width; widthDirection.Unitize();
                }
                if (delta.SquareLength <= tolerance * tolerance || targetDelta.Length <= tolerance) throw new ArgumentException("圆弧剖面端点重合或变量面收缩为零，请拆分圆弧后生成。");
                railTangent.Z = 0;
                if (!railTangent.Unitize()) throw new ArgumentException("变量面路径端部方向无效。");
                Vector3d lateral = Math.Abs(width) > tolerance ? (targetDelta - Vector3d.ZAxis * depth) / width : widthDirection;
                Vector3d vertical = Vector3d.ZAxis;
                // For a profile with no width, the depth alone has to reach targetB, so the
                // vertical axis is bent toward the target offset.
                if (Math.Abs(width) <= tolerance && Math.Abs(depth) > tolerance) vertical = targetDelta / depth;
                var source = profileSpan.ToNurbsCurve();
                try
                {
                    for (int i = 0; i < source.Points.Count; i++)
                    {
                        var from = source.Points[i]; Vector3d v = from.Location - origin;
                        var to = targetA + lateral * (v * widthAxis) + vertical * (v * heightAxis);
                        if (!source.Points.SetPoint(i, to, from.Weight)) throw new InvalidOperationException("圆弧剖面定位失败。");
                    }
                    if (!source.IsValid) throw new InvalidOperationException("圆弧剖面定位后无效。");
                    return source;
                }
                catch { source.Dispose(); throw; }
            }

            // Width is already horizontal and unit length here; Unitize only confirms it is not
            // zero.
            if (!widthAxis.Unitize()) throw new ArgumentException("变量面剖面宽度方向无效。");
            // The constant-section and straight-plan builders are tried first; they return null or
            // false when their shape rules do not fit.
            var constantSection = ConstantCurvedProfileFace(first, second, profileSpan, widthAxis, heightAxis, side, startDirection, endDirection, tolerance);
            if (constantSection != null)
            {
                owned.Add(constantSection);
                return constantSection;
            }
            if (TryBuildStraightPlanArcFace(first, second, profileSpan, widthAxis, heightAxis, side, tolerance, out var repaired))
            {
                owned.Add(repaired); return repaired;
            }
            // Mitered ends use the first boundary's own tangent; other ends use the averaged
            // direction passed in.
            using (var start = CrossSectionAtPoints(first.PointAtStart, second.PointAtStart, startMiter ? first.TangentAtStart : startDirection, startMiter))
            using (var end = CrossSectionAtPoints(first.PointAtEnd, second.PointAtEnd, endMiter ? first.TangentAtEnd : endDirection, endMiter))
            {
                // Each placed section must start on the first boundary and end on the second
                // within tolerance before it is used to sweep.
                if (start.PointAtStart.DistanceTo(first.PointAtStart) > tolerance || start.PointAtEnd.DistanceTo(second.PointAtStart) > tolerance ||
                    end.PointAtStart.DistanceTo(first.PointAtEnd) > tolerance || end.PointAtEnd.DistanceTo(second.PointAtEnd) > tolerance)
                    throw new InvalidOperationException($"第 {number} 个圆弧剖面边界无法与变量控制线对应。");
                // At a mitered corner between two straight boundaries, a ruled surface between the
                // two end sections is used instead of a two-rail sweep.
                if ((startMiter || endMiter) && first.IsLinear(tolerance * .01) && second.IsLinear(tolerance * .01))
                {
                    using (var corner = NurbsSurface.CreateRuledSurface(start, end))
                    {
                        var brep = corner?.ToBrep();
                        if (brep == null || !brep.IsValid) { brep?.Dispose(); throw new InvalidOperationException("圆弧变量面生成失败。"); }
                        owned.Add(brep); return brep;
                    }
                }
                var sweep = new SweepTwoRail { SweepTolerance = tolerance, AngleToleranceRadians = 1.0e-6, MaintainHeight = false, ClosedSweep = false };
                // The two-rail sweep must give one valid manifold Brep. All of its results go into
                // owned first, so rejected pieces are still disposed.
                var swept = sweep.PerformSweep(first, second, new[] { start, end });
                if (swept != null) owned.AddRange(swept);
                if (swept == null || swept.Length != 1 || !swept[0].IsValid || !swept[0].IsManifold)
                    throw new InvalidOperationException($"第 {number} 个圆弧剖面无法沿所选边界生成连续曲面。");
                return swept[0];
            }
        }

        /// <summary>
        /// Returns null unless both rails are level and offset vertically by the profile height.
        /// They must also be parallel lines exactly w apart sideways, or concentric arcs whose
        /// radii differ by w along the outward direction. When they fit, the profile is swept along
        /// the extended first rail and clipped by planes at each rail end.
        /// </summary>
        private static Brep ConstantCurvedProfileFace(Curve first, Curve second, Curve profile, Vector3d widthAxis, Vector3d heightAxis, double side, Vector3d startDirection, Vector3d endDirection, double tolerance)
        {
            Vector3d section = profile.PointAtEnd - profile.PointAtStart;
            double w = section * widthAxis, h = section * heightAxis;
            double elevation = tolerance;
            // The elevation test uses the tolerance unchanged, so small slopes are rejected here
            // and handled by the later builders.
            if (Math.Abs(first.PointAtStart.Z - first.PointAtEnd.Z) > elevation || Math.Abs(second.PointAtStart.Z - second.PointAtEnd.Z) > elevation || Math.Abs(second.PointAtStart.Z - first.PointAtStart.Z - h) > elevation) return null;

            Vector3d tangent = first.TangentAtStart, outward = side * Vector3d.CrossProduct(tangent, Vector3d.ZAxis);

            if (first.IsLinear(elevation) && second.IsLinear(elevation))
            {
                // The lines must run the same way within about 1e-10 in cosine, with a sideways
                // gap equal to w at both ends.
                if (first.TangentAtStart * second.TangentAtStart < .9999999999 || Math.Abs((second.PointAtStart - first.PointAtStart) * outward - w) > elevation || Math.Abs((second.PointAtEnd - first.PointAtEnd) * outward - w) > elevation) return null;
            }
            else if (first.TryGetArc(out Arc firstArc, elevation) && second.TryGetArc(out Arc secondArc, elevation))
            {
                Vector3d centers = secondArc.Center - firstArc.Center; centers.Z = 0;
                Vector3d dir = (firstArc.StartPoint - firstArc.Center) / firstArc.Radius;
                // Centres must coincide in plan, normals must agree and the radius difference
                // projected on outward must equal w.
                if (centers.Length > elevation || firstArc.Plane.Normal * secondArc.Plane.Normal < .9999999999 || Math.Abs((secondArc.Radius - firstArc.Radius) * (dir * outward) - w) > elevation) return null;
            }
            else return null;
            // StartCut and EndCut only read the rails and directions, so they can run before the
            // extent values below are computed.
            var startCut = StartCut(); var endCut = EndCut();
            var bounds = profile.GetBoundingBox(true);
            // Lateral extents of the profile's bounding box corners along width, measured from the
            // profile start. Reach is the larger magnitude.
            double[] lateral = bounds.GetCorners().Select(p => (p - profile.PointAtStart) * widthAxis).ToArray();
            double minimum = lateral.Min(), maximum = lateral.Max(), reach = Math.Max(Math.Abs(minimum), Math.Abs(maximum));
            double before = 0, after = 0;
            // Plane through the first rail's start, perpendicular in plan to the chord across to
            // the second rail. Its normal points back against the travel direction.
            Plane StartCut()
            {
                Vector3d c = second.PointAtStart - first.PointAtStart; c.Z = 0;
                Vector3d x = c.Length > tolerance ? Vector3d.CrossProduct(c, Vector3d.ZAxis) : startDirection; x.Z = 0;
                if (!x.Unitize()) throw new ArgumentException("圆弧变量面端部裁切方向无效。");
                // x is turned to agree with the rail tangent, so the start plane's normal −x faces
                // backwards.
                Vector3d along = first.TangentAtStart; if (x * along < 0) x = -x;
                // When x is perpendicular to an arc rail's tangent, its sign comes from the arc
                // centre instead: at the start x is made to point toward the centre.
                if (Math.Abs(x * along) < 1e-8 && first.TryGetArc(out Arc arc, tolerance)) { double s = x * (arc.Center - first.PointAtStart); if (s < 0) x = -x; }
                return new Plane(first.PointAtStart, -x);
            }
            Plane EndCut()
            {
                Vector3d c = second.PointAtEnd - first.PointAtEnd; c.Z = 0;
                Vector3d x = c.Length > tolerance ? Vector3d.CrossProduct(c, Vector3d.ZAxis) : endDirection; x.Z = 0;
                if (!x.Unitize()) throw new ArgumentException("圆弧变量面端部裁切方向无效。");
                Vector3d along = first.TangentAtEnd; if (x * along < 0) x = -x;
                // Mirror of the start rule: at the end, x is made not to point toward the centre.
                if (Math.Abs(x * along) < 1e-8 && first.TryGetArc(out Arc arc, tolerance)) { double s = x * (arc.Center - first.PointAtEnd); if (s > 0) x = -x; }
                return new Plane(first.PointAtEnd, x);
            }
            double Overrun(Plane cut, Vector3d direction)
            {
                double speed = Math.Abs(cut.Normal * direction);
                // Below a cosine of 0.05 the plane is too close to the rail direction for a
                // bounded extension.
                if (speed < .05) throw new ArgumentException("圆弧变量面端部限制与路径过于平行。");
                return reach * Math.Abs(cut.Normal * Vector3d.CrossProduct(direction, Vector3d.ZAxis)) / speed + tolerance * 20;
            }
            if (first.TryGetArc(out Arc support, tolerance))
            {
                // rate is ±1 and gives the radii of the profile's innermost and outermost points.
                // Example: radius 10, rate 1, lateral range −2 to 3 give radii 8 and 13.
                double rate = (support.StartPoint - support.Center) / support.Radius * outward;
                var radii = new[] { support.Radius + rate * minimum, support.Radius + rate * maximum };
                if (radii.Min() <= tolerance) throw new ArgumentException("圆弧剖面超出路径旋转轴，请调整剖面或控制线。");
                // Arc length to extend the rail at one end, so circles of both extreme radii reach
                // the cut plane. A point at angle φ from the end projects onto direction as
                // r·m·cos(φ − angle), and setting that to offset gives the turn. The larger result
                // over both radii is used, never below 0.
                double Reach(bool start)
                {
                    Plane cut = start ? startCut : endCut;
                    // At the start the plane normal faces backwards, so direction is flipped to
                    // point along the rail at both ends.
                    Vector3d direction = start ? -cut.Normal : cut.Normal;
                    Vector3d radial = ((start ? first.PointAtStart : first.PointAtEnd) - support.Center) / support.Radius;
                    Vector3d along = start ? first.TangentAtStart : first.TangentAtEnd;
                    double dotRadial = direction * radial, dotTangent = direction * along;
                    double magnitude = Math.Sqrt(dotRadial * dotRadial + dotTangent * dotTangent);
                    double angle = Math.Atan2(dotTangent, dotRadial);
                    // When direction is exactly opposite the radial direction at the start, Atan2
                    // of a zero tangent term could return −π, so π is chosen explicitly.
                    if (start && dotRadial < 0 && Math.Abs(dotTangent) < 1e-8) angle = Math.PI;
                    double offset = (cut.Origin - support.Center) * direction;
                    double required = 0;
                    foreach (double radius in radii)
                    {
                        double projected = radius * magnitude - Math.Abs(offset);
                        // The allowed miss scales with coordinate size (2e-15 times the summed
                        // distances from the origin) and is never below a millionth of the
                        // tolerance, so rounding at large coordinates is not taken as a miss.
                        double geometryTolerance = Math.Max(tolerance * 1e-6, ((support.Center - Point3d.Origin).Length + (cut.Origin - Point3d.Origin).Length + radius) * 2e-15);
                        if (projected < -geometryTolerance) throw new ArgumentException("圆弧剖面无法到达端部辅助平面，请调整剖面侧向或辅助线。");
                        // holdback shifts the target offset by up to 20 tolerances, at most half
                        // the margin, and is zero when the margin is at most two tolerances.
                        double holdback = projected > tolerance * 2 ? Math.Min(tolerance * 20, projected * .5) : 0;
                        double argument = (offset + (start ? -holdback : holdback)) / (radius * magnitude);
                        // Of the two roots angle ± acos(argument), the smaller one is used; the
                        // sign flip at the start turns it into a length before the start.
                        double turn = angle - Math.Acos(Math.Max(-1, Math.Min(1, argument)));
                        required = Math.Max(required, (start ? -turn : turn) * support.Radius);
                    }
                    return required;
                }
                before = Reach(true);
                after = Reach(false);
            }
            else
            {
                before = Overrun(startCut, first.TangentAtStart);
                after = Overrun(endCut, first.TangentAtEnd);
            }
            using (var extended = Extend(first, before, after, tolerance))
            using (var source = profile.ToNurbsCurve())
            {
                // Outward is recomputed from the extended rail's start tangent, because the
                // profile is placed at that new start.
                outward = side * Vector3d.CrossProduct(extended.TangentAtStart, Vector3d.ZAxis);
                for (int i = 0; i < source.Points.Count; i++)
                {
                    var point = source.Points[i];
                    Vector3d d = point.Location - profile.PointAtStart;
                    // The profile is placed at the extended start with its width along outward and
                    // its height along Z, which matches how the rails were checked above.
                    if (!source.Points.SetPoint(i, extended.PointAtStart + outward * (d * widthAxis) + Vector3d.ZAxis * (d * heightAxis), point.Weight))
                        throw new InvalidOperationException("圆弧剖面定位失败。");
                }
                if (IsRadialSector(first, startCut, endCut, tolerance))
                {
                    first.TryGetArc(out Arc radialArc);
                    // Rotates the profile from the extended start back to the true arc start, so
                    // the revolved faces cover only the rail's own arc.
                    source.Transform(Transform.Rotation(before / radialArc.Radius, radialArc.Plane.Normal, radialArc.Center));
                    var radialPieces = new List<IDisposable>();
                    // The revolved pieces are joined into one Brep and then disposed, since only
                    // the joined result is returned.
                    try { return Join(RadialSectorFaces(first, source, tolerance, radialPieces), tolerance, "圆弧剖面无法沿径向端部形成连续曲面。"); }
                    finally { foreach (var item in radialPieces) item.Dispose(); }
                }
                // The swept surface runs past both cut planes; both clips keep the part nearest
                // the first rail's midpoint.
                var swept = Sweep(extended, source, tolerance);
                try
                {
                    var keep = first.PointAtNormalizedLength(.5);
                    var trimmedStart = ClipNearest(swept, startCut, keep, tolerance);
                    try { return ClipNearest(trimmedStart, endCut, keep, tolerance); }
                    finally { trimmedStart.Dispose(); }
                }
                finally { swept.Dispose(); }
            }
        }

        /// <summary>
        /// Builds an exact NURBS surface when both rails are straight in plan and run the same way,
        /// even if their elevation curves. The two rails are made compatible in degree and knots,
        /// and each pair of control points then frames one row of profile control points. Returns
        /// false when compatibility cannot be reached. Throws when the width flips sign or the
        /// surface is invalid.
        /// </summary>
        private static bool TryBuildStraightPlanArcFace(Curve first, Curve second, Curve profile, Vector3d width, Vector3d height, double side, double tolerance, out Brep result)
        {
            result = null;
            Vector3d d0, d1;
            using (var plan0 = first.DuplicateCurve()) using (var plan1 = second.DuplicateCurve())
            {
                if (!plan0.Transform(Transform.PlanarProjection(Plane.WorldXY)) || !plan1.Transform(Transform.PlanarProjection(Plane.WorldXY)) ||
                    !plan0.IsLinear(tolerance * .01) || !plan1.IsLinear(tolerance * .01)) return false;
                d0 = plan0.PointAtEnd - plan0.PointAtStart; d1 = plan1.PointAtEnd - plan1.PointAtStart;
            }
            // Plan directions must not be zero and must point into the same half-plane (positive
            // dot product).
            if (!d0.Unitize() || !d1.Unitize() || d0 * d1 <= 0) return false;
            Vector3d direction = side * Vector3d.CrossProduct(d0, Vector3d.ZAxis); Vector3d delta = profile.PointAtEnd - profile.PointAtStart;
            double w = delta * width, h = delta * height; if (Math.Abs(w) <= tolerance) return false;
            // The sideways gap at both ends, measured along side times the plan normal, must share
            // the sign of the profile width.
            foreach (bool start in new[] { true, false })
                if (((start ? (second.PointAtStart - first.PointAtStart) : (second.PointAtEnd - first.PointAtEnd)) * direction) / w <= 0)
                    throw new ArgumentException("圆弧变量面宽度发生倒向或收缩为零，请检查控制线。");
            using (var primary = first.ToNurbsCurve()) using (var opposite = second.ToNurbsCurve())
            using (var section = profile.ToNurbsCurve())
            {
                // Both domains are set to [0,1] so their knot values can be compared directly.
                primary.Domain = new Interval(0, 1); opposite.Domain = new Interval(0, 1);
                int degree = Math.Max(primary.Degree, opposite.Degree);
                if ((primary.Degree < degree && !primary.IncreaseDegree(degree)) || (opposite.Degree < degree && !opposite.IncreaseDegree(degree))) return false;
                double[] knots = primary.Knots.Concat(opposite.Knots).Where(t => t > 0 && t < 1).Distinct().OrderBy(t => t).ToArray();
                for (int i = 0; i < knots.Length; i++)
                {
                    double knot = knots[i];
                    // The curve with fewer copies of a knot receives insertions up to the other's
                    // count. Example: knot 0.5 once in primary and twice in opposite means one
                    // insertion into primary.
                    int need = primary.Knots.Count(t => t == knot), have = opposite.Knots.Count(t => t == knot);
                    for (int j = need; j < have; j++) if (!primary.Knots.InsertKnot(knot)) return false;
                    for (int j = have; j < need; j++) if (!opposite.Knots.InsertKnot(knot)) return false;
                }
                if (primary.Points.Count != opposite.Points.Count || primary.Knots.Count != opposite.Knots.Count || primary.Knots.Where((t, i) => Math.Abs(t - opposite.Knots[i]) > 1e-12).Any()) return false;
                // Paired control points blend correctly only when the weights differ by a constant
                // factor. Example: weights 1,2,1 against 0.5,1,0.5 give ratio 2 and pass.
                double densityRatio = primary.Points[0].Weight / opposite.Points[0].Weight;
                for (int i = 0; i < primary.Points.Count; i++) if (Math.Abs(primary.Points[i].Weight - densityRatio * opposite.Points[i].Weight) > 1e-12 * Math.Max(1, Math.Abs(primary.Points[i].Weight))) return false;
                var surface = NurbsSurface.Create(3, true, primary.Order, section.Order, primary.Points.Count, section.Points.Count);
                try
                {
                    for (int i = 0; i < primary.Knots.Count; i++) surface.KnotsU[i] = primary.Knots[i];
                    for (int i = 0; i < section.Knots.Count; i++) surface.KnotsV[i] = section.Knots[i];
                    for (int i = 0; i < primary.Points.Count; i++)
                    {
                        var a = primary.Points[i];
                        var b = opposite.Points[i];
                        Vector3d lateral = b.Location - a.Location;
                        for (int j = 0; j < section.Points.Count; j++)
                        {
                            var point = section.Points[j];
                            Vector3d v = point.Location - profile.PointAtStart;
                            // Same lateral-fraction and height mapping as the corner fan, so both
                            // profile ends land on the rails with no extra height.
                            double s = v * width / w;
                            double vertical = v * height - s * h;
                            var geometric = a.Location + s * lateral + Vector3d.ZAxis * vertical;
                            double weight = a.Weight * point.Weight;
                            if (!surface.Points.SetPoint(i, j, geometric.X * weight, geometric.Y * weight, geometric.Z * weight, weight))
                                throw new InvalidOperationException("圆弧变量面直段定位失败。");
                        }
                    }
                    result = surface.ToBrep();
                    if (result == null || !result.IsValid || !result.IsManifold)
                    {
                        result?.Dispose(); result = null;
                        throw new InvalidOperationException("圆弧变量面直段无法生成连续曲面。");
                    }
                    return true;
                }
                finally { surface?.Dispose(); }
            }
        }

        /// <summary>
        /// Builds an arc-profile strip between two free-form boundaries by finding for each
        /// parameter t on the first a matching v on the second. Matching rational patches are built
        /// between them and refined where the patches stray from the exact profile. Up to 8 passes
        /// and 257 knots are allowed before it throws.
        /// </summary>
        private static List<Brep> NativeCurvedProfileStrip(Curve first, Curve second, Curve profile, Vector3d sectionHeight, double side, int number, double tolerance, List<IDisposable> owned)
        {
            using (var a = first.DuplicateCurve()) using (var b = second.DuplicateCurve())
            {
                // Working on duplicates with the domain [0,1] makes t and v comparable fractions
                // without changing the callers' curves.
                a.Domain = new Interval(0, 1); b.Domain = new Interval(0, 1);
                var height = new Vector3d(sectionHeight.X, sectionHeight.Y, 0);
                height.Unitize();
                var width = Vector3d.CrossProduct(Vector3d.ZAxis, height);

                Vector3d di = profile.PointAtEnd - profile.PointAtStart;
                double w = di * width, h = di * height;
                if (Math.Abs(w) <= tolerance)
                    throw new ArgumentException("自由曲线路径的圆弧剖面须有非零横向跨度，请拆分剖面后生成。");

                // U is the chord between the two rail points dotted with the summed plan tangents,
                // unnormalised; the matching condition is built from it.
                double U(double t, double v)
                {
                    var ta = a.TangentAt(t); var tb = b.TangentAt(v);
                    Vector3d o = ta + tb; o.Z = 0;
                    return (b.PointAt(v) - a.PointAt(t)) * o;
                }

                var begin = U(0, 0);
                var end = U(1, 1);
                double Patch(double t)
                {
                    if (t == 0 || t == 1) return t;
                    // The target blends U's end values by the average of t and v. Example: t = v =
                    // 0.5 targets the mean of begin and end.
                    double Residual(double v) => U(t, v) - (1 - (t + v) * .5) * begin - (t + v) * .5 * end;
                    var roots = new List<double>();
                    // The v range is scanned in 64 intervals. Sign changes are narrowed by 50
                    // bisections, and samples already within 1e-5 tolerances of zero are taken as
                    // roots.
                    for (int i = 0; i < 64; i++)
                    {
                        double low = i / 64.0, high = (i + 1) / 64.0;
                        double lowValue = Residual(low), highValue = Residual(high);
                        if (Math.Abs(lowValue) < tolerance * 1.0e-5) roots.Add(low);
                        if (lowValue * highValue < 0)
                        {
                            for (int iteration = 0; iteration < 50; iteration++)
                            {
                                double middle = (low + high) * .5;
                                if (Residual(low) * Residual(middle) <= 0) high = middle;
                                else low = middle;
                            }
                            roots.Add((low + high) * .5);
                        }
                        if (Math.Abs(highValue) < tolerance * 1.0e-5) roots.Add(high);
                    }
                    if (roots.Count == 0)
                        throw new ArgumentException("自由曲线之间没有连续的横向截面对应，请检查控制线。");
                    // Among several roots, the one whose second-rail point lies closest to the
                    // first-rail point is used.
                    return roots.OrderBy(v => a.PointAt(t).DistanceToSquared(b.PointAt(v))).First();
                }

                // The chord between matched points, taken along side times the plan normal of the
                // averaged tangent and divided by w, must stay positive, so the strip never folds
                // or shrinks to nothing.
                void RequireWidth(double t, double v)
                {
                    var ta = a.TangentAt(t); var tb = b.TangentAt(v);
                    Vector3d direction = ta + tb; direction.Z = 0; direction.Unitize();
                    double signedWidth = (b.PointAt(v) - a.PointAt(t)) * (side * Vector3d.CrossProduct(direction, Vector3d.ZAxis)) / w;
                    if (signedWidth <= 0)
                        throw new ArgumentException("自由曲线圆弧变量面宽度倒向或收缩为零。");
                }

                var knots = new SortedDictionary<double, double>();
                // Starts with nine evenly spaced t values and their matches.
                for (int i = 0; i <= 8; i++) knots[i / 8.0] = Patch(i / 8.0);
                List<Brep> result = null;
                try
                {
                    const int maximumSpans = 256, maximumFaces = 65536;
                    for (int pass = 0; pass < 8; pass++)
                    {
                        var parameters = knots.Keys.ToArray();
                        // Matched v values must rise strictly with t; any repeat or reversal would
                        // tie two sections to the same point.
                        if (knots.Values.Zip(knots.Values.Skip(1), (x, y) => y <= x).Any(v => v))
                            throw new ArgumentException("自由曲线的截面对应顺序颠倒，请检查控制线。");
                        result = new List<Brep>();
                        for (int segment = 1; segment < parameters.Length; segment++)
                        {
                            double t0 = parameters[segment - 1], t1 = parameters[segment];
                            RequireWidth(t0, knots[t0]); RequireWidth(t1, knots[t1]);
                            using (var p = a.Trim(t0, t1)) using (var q = b.Trim(knots[t0], knots[t1]))
                            {
                                // Each knot interval contributes its own set of rational patches
                                // between the trimmed rail pieces.
                                result.AddRange(RationalProfilePatches(p, q, profile, width, height, w, h));
                                if (result.Count > maximumFaces)
                                    throw new ArgumentException("自由曲线圆弧截面面片过多，请拆分路径。");
                            }
                        }
                        if (result.Count == 0 || result.Any(face => !face.IsValid || !face.IsManifold))
                            throw new InvalidOperationException($"第 {number} 个圆弧剖面无法沿自由曲线生成连续曲面。");
                        var refinements = new List<(double T, double V)>();
                        // Checks the quarter, half and three-quarter points of every interval
                        // against the patches just built.
                        foreach (double t in parameters.Zip(parameters.Skip(1), (x, y) => new[] { x + (y - x) * .25, (x + y) * .5, x + (y - x) * .75 }).SelectMany(v => v))
                        {
                            double v = Patch(t); RequireWidth(t, v);
                            Point3d p = a.PointAt(t), q = b.PointAt(v);
                            bool NativeError(double f)
                            {
                                // The expected profile point uses the same lateral and height
                                // mapping as RationalProfilePatches.
                                Point3d expected = ZToward(p, q, profile.PointAt(profile.Domain.ParameterAt(f)));
                                return result.Min(face => expected.DistanceTo(face.ClosestPoint(expected))) > tolerance * 0.1;
                            }
                            // Any of seven profile fractions farther than a tenth of the tolerance
                            // from the patches adds that t as a new knot.
                            if ((new[] { .125, .25, .375, .5, .625, .75, .875 }).Any(NativeError)) refinements.Add((t, v));
                        }
                        if (refinements.Count == 0)
                        {
                            owned.AddRange(result);
                            // Converged: the patches move to owned, and result is cleared so the
                            // finally block does not dispose them.
                            var done = result; result = null; return done;
                        }
                        foreach (var item in result) item.Dispose();
                        result = null; foreach (var item in refinements) knots[item.T] = item.V;
                        // More than 257 knots ends refinement; the statement after the loop then
                        // throws, as it does when eight passes end without converging.
                        if (knots.Count > maximumSpans + 1) break;
                    }
                    throw new InvalidOperationException("自由曲线圆弧截面超过建模精度预算，请拆分路径。");
                }
                finally { if (result != null) foreach (var face in result) face?.Dispose(); }

                // At a lateral fraction of 1 this gives p + (q − p − Z·h) + Z·h = q, so the
                // profile end lands exactly on the second rail.
                Point3d ZToward(Point3d p, Point3d q, Point3d original)
                {
                    Vector3d relative = original - profile.PointAtStart;
                    return p + (q - p - Vector3d.ZAxis * h) * (relative * width / w) + Vector3d.ZAxis * (relative * height);
                }
            }
        }

        /// <summary>
        /// Builds exact rational patches blending a first rail piece into a second one across the
        /// profile. Both rails are cut at the union of their knots, and each span is turned into a
        /// Bézier piece. The two rational pieces are then put over the common denominator wA·wB so
        /// the straight-line blend between them stays exact.
        /// </summary>
        private static List<Brep> RationalProfilePatches(Curve first, Curve second, Curve profile, Vector3d width, Vector3d height, double w, double h)
        {
            using (var lineA = first.ToNurbsCurve()) using (var lineB = second.ToNurbsCurve())
            {
                lineA.Domain = new Interval(0, 1); lineB.Domain = new Interval(0, 1);
                // Knots are interior values from both curves plus 0 and 1, so every interval is a
                // single polynomial span of each rail.
                double[] knots = lineA.Knots.Concat(lineB.Knots).Where(t => t > 0 && t < 1)
                    .Append(0).Append(1).Distinct().OrderBy(t => t).ToArray();
                using (var section = profile.ToNurbsCurve())
                {
                    var result = new List<Brep>();
                    try
                    {
                        for (int i = 1; i < knots.Length; i++)
                        {
                            using (var a = lineA.Trim(knots[i - 1], knots[i])) using (var b = lineB.Trim(knots[i - 1], knots[i]))
                            using (var na0 = a.ToNurbsCurve()) using (var nb0 = b.ToNurbsCurve())
                            using (var bez0 = na0.ConvertSpanToBezier(0)) using (var bez1 = nb0.ConvertSpanToBezier(0))
                            using (var na = bez0.ToNurbsCurve()) using (var nb = bez1.ToNurbsCurve())
                            {
                                // The common denominator has degree degreeA + degreeB, so each
                                // patch uses that degree in u.
                                int degreeA = na.Degree, degreeB = nb.Degree, bilinear = degreeA + degreeB;
                                using (var linear = NurbsSurface.Create(3, true, bilinear + 1, section.Order, bilinear + 1, section.Points.Count))
                                {
                                    // Bézier knots: bilinear zeros followed by bilinear ones.
                                    for (int c = 0; c < linear.KnotsU.Count; c++) linear.KnotsU[c] = c < bilinear ? 0 : 1;
                                    for (int c = 0; c < section.Knots.Count; c++) linear.KnotsV[c] = section.Knots[c];
                                    for (int column = 0; column <= bilinear; column++)
                                    {
                                        double denominator = 0;
                                        Vector3d weightedA = Vector3d.Zero, weightedB = Vector3d.Zero;
                                        // Products of Bernstein terms satisfy B(dA,ia)·B(dB,ib) =
                                        // C(dA,ia)·C(dB,ib)/C(n,ia+ib)·B(n,ia+ib). Each column
                                        // collects all pairs whose indices sum to it.
                                        for (int ia = Math.Max(0, column - degreeB); ia <= Math.Min(degreeA, column); ia++)
                                        {
                                            int ib = column - ia;
                                            var pa = na.Points[ia]; var pb = nb.Points[ib];
                                            double coefficient = Choose(degreeA, ia) * Choose(degreeB, ib) / Choose(bilinear, column) * pa.Weight * pb.Weight;
                                            denominator += coefficient;
                                            weightedA += coefficient * (Vector3d)pa.Location;
                                            weightedB += coefficient * (Vector3d)pb.Location;
                                        }
                                        for (int row = 0; row < section.Points.Count; row++)
                                        {
                                            var sectionPoint = section.Points[row];
                                            Vector3d dv = sectionPoint.Location - profile.PointAtStart;
                                            double s = dv * width / w;
                                            double vertical = dv * height - s * h;
                                            // Blends the two numerators by the lateral fraction
                                            // and adds the height offset scaled by the
                                            // denominator, then premultiplies by the section
                                            // weight.
                                            Vector3d point = ((1 - s) * weightedA + s * weightedB + Vector3d.ZAxis * (denominator * vertical))
                                                * sectionPoint.Weight;
                                            double weight = denominator * sectionPoint.Weight;
                                            if (!linear.Points.SetPoint(column, row, point.X, point.Y, point.Z, weight))
                                                throw new InvalidOperationException("自由曲线有理曲面控制点无效。");
                                        }
                                    }
                                    var brep = linear.ToBrep();
                                    if (brep == null || !brep.IsValid) { brep?.Dispose(); throw new InvalidOperationException("自由曲线有理曲面无效。"); }
                                    result.Add(brep);
                                }
                            }
                        }
                        return result;
                    }
                    catch { foreach (var face in result) face.Dispose(); throw; }
                }
            }

            // Binomial coefficient built term by term. Example: Choose(4,2) goes 3, then 6.
            double Choose(int n, int k)
            {
                double value = 1;
                for (int i = 1; i <= k; i++) value = value * (n - k + i) / i;
                return value;
            }
        }

        /// <summary>
        /// True when the chains differ in span count, or some index pairs a plan-straight span with
        /// a plan-curved one. Both tests are done on XY projections, so a span curved only in
        /// elevation counts as straight.
        /// </summary>
        private static bool UnmatchedPlanSpans(Curve[] first, Curve[] second, double tolerance)
        {
            if (first.Length != second.Length) return true;
            for (int i = 0; i < first.Length; i++)
                using (var start = first[i].DuplicateCurve()) using (var end = second[i].DuplicateCurve())
                {
                    if (!start.Transform(Transform.PlanarProjection(Plane.WorldXY)) || !end.Transform(Transform.PlanarProjection(Plane.WorldXY)))
                        throw new InvalidOperationException("变量面边界无法投影到主视图。");
                    if (start.IsLinear(tolerance * .01) != end.IsLinear(tolerance * .01)) return true;
                }
            return false;
        }

        private static List<Brep> MatchedRailStrip(Curve[] first, Curve[] second, int number, double tolerance, List<IDisposable> owned)
        {
            // Parameters at every PolyCurve segment start plus the domain end, or just the two
            // domain ends for any other curve.
            double[] Breaks(Curve curve) => curve is PolyCurve polyline ? Enumerable.Range(0, polyline.SegmentCount).Select(i => polyline.SegmentDomain(i).T0).Append(curve.Domain.T1).ToArray() : new[] { curve.Domain.T0, curve.Domain.T1 };
            // Finds the target parameter matching t on source. Between fixed end matches the chord
            // residual is compared with the linear blend of its values at those ends; without them
            // the residual must simply be zero. Each target interval between cuts is scanned in 16
            // steps and refined by bisection. The root nearest the source point wins, or the
            // better end when none is found.
            double Match(Curve source, double t, Curve target, double[] cuts, double low, double high, double begin = double.NaN, double finish = double.NaN)
            {
                Point3d p = source.PointAt(t);
                double Residual(double u, double v)
                {
                    // Tangent parameters are clamped just inside the segment, so a parameter
                    // sitting on a corner takes its tangent from the segment's own side; positions
                    // still use the unclamped values.
                    double su = double.IsNaN(begin) ? u : Math.Max(begin + (finish - begin) * 1e-9, Math.Min(finish - (finish - begin) * 1e-9, u));
                    double sv = double.IsNaN(begin) ? v : Math.Max(low + (high - low) * 1e-9, Math.Min(high - (high - low) * 1e-9, v));
                    Vector3d ta = source.TangentAt(su); ta.Z = 0; ta.Unitize();
                    Vector3d tb = target.TangentAt(sv); tb.Z = 0; tb.Unitize();
                    return (target.PointAt(v) - source.PointAt(u)) * (ta + tb);
                }
                double leftResidual = double.IsNaN(begin) ? 0 : Residual(begin, low);
                double rightResidual = double.IsNaN(finish) ? 0 : Residual(finish, high);
                double Offset(double v)
                {
                    double ratio = double.IsNaN(begin) ? 0 : ((t - begin) / (finish - begin) + (v - low) / (high - low)) * .5;
                    return Residual(t, v) - (1 - ratio) * leftResidual - ratio * rightResidual;
                }
                var roots = new List<double>();
                for (int i = 1; i < cuts.Length; i++)
                {
                    double lower = Math.Max(low, cuts[i - 1]), upper = Math.Min(high, cuts[i]);
                    if (upper <= lower) continue;
                    for (int k = 0; k < 16; k++)
                    {
                        double x0 = lower + (upper - lower) * k / 16.0, x1 = lower + (upper - lower) * (k + 1) / 16.0;
                        double y0 = Offset(x0), y1 = Offset(x1);
                        if (Math.Abs(y0) < tolerance * 1.0e-4) roots.Add(x0);
                        if (y0 * y1 < 0)
                        {
                            double left = x0, right = x1;
                            for (int iteration = 0; iteration < 50; iteration++)
                            {
                                double middle = (left + right) * .5;
                                if (Offset(left) * Offset(middle) <= 0) right = middle;
                                else left = middle;
                            }
                            roots.Add((left + right) * .5);
                        }
                        if (Math.Abs(y1) < tolerance * 1.0e-4) roots.Add(x1);
                    }
                }
                if (roots.Count == 0) return Math.Abs(Offset(low)) < Math.Abs(Offset(high)) ? low : high;
                return roots.OrderBy(v => target.PointAt(v).DistanceToSquared(p)).First();
            }
            // Both chains get the domain [0,1]. Every interior break on one chain is matched onto
            // the other, which gives the correspondence knots that each refined ruled surface runs
            // between.
            var source0 = NativeChain(first, tolerance);
            try
            {
                var source1 = NativeChain(second, tolerance);
                try
                {
                    source0.Domain = new Interval(0, 1); source1.Domain = new Interval(0, 1);
                    using (var plan0 = source0.DuplicateCurve()) using (var plan1 = source1.DuplicateCurve())
                    {
                        if (!plan0.Transform(Transform.PlanarProjection(Plane.WorldXY)) || !plan1.Transform(Transform.PlanarProjection(Plane.WorldXY)))
                            throw new InvalidOperationException("变量面边界无法投影到主视图。");
                        var cuts0 = Breaks(source0); var cuts1 = Breaks(source1);
                        var knots = new List<(double T, double V)> { (0, 0), (1, 1) };
                        // Skip and Take drop the first and last breaks, since the chain ends are
                        // already paired as (0,0) and (1,1).
                        foreach (double t in cuts0.Skip(1).Take(cuts0.Length - 2)) knots.Add((t, Match(plan0, t, plan1, cuts1, 0, 1)));
                        foreach (double v in cuts1.Skip(1).Take(cuts1.Length - 2)) knots.Add((Match(plan1, v, plan0, cuts0, 0, 1), v));
                        knots = knots.OrderBy(v => v.T).ThenBy(v => v.V).ToList();
                        for (int i = knots.Count - 1; i > 0; i--) if (Math.Abs(knots[i].T - knots[i - 1].T) < 1.0e-10 && Math.Abs(knots[i].V - knots[i - 1].V) < 1.0e-10) knots.RemoveAt(i);
                        // Null sends BuildStrip to its other cases when the correspondences do not
                        // rise strictly on both chains.
                        if (knots.Zip(knots.Skip(1), (x, y) => y.T - x.T <= 1.0e-10 || y.V - x.V <= 1.0e-10).Any(v => v)) return null;
                        var breps = new List<Brep>();
                        for (int segment = 1; segment < knots.Count; segment++)
                        {
                            var item0 = knots[segment - 1]; var item1 = knots[segment];
                            if (item1.T - item0.T <= 1.0e-10 || item1.V - item0.V <= 1.0e-10)
                                throw new InvalidOperationException($"第 {number} 个剖面段的主视图边界无法按连续截面对应，请检查转角和端部限制。");
                            // Each segment between neighbouring correspondences is refined on its
                            // own, starting from its two end matches.
                            var segmentKnots = new SortedDictionary<double, double> { { item0.T, item0.V }, { item1.T, item1.V } };
                            Brep[] lastSwept = null;
                            bool converged = false;
                            for (int pass = 0; pass < 8; pass++)
                            {
                                var refinements = new List<(double T, double V)>();
                                var parameters = segmentKnots.Keys.ToArray();
                                foreach (double t in parameters.Zip(parameters.Skip(1), (x, y) => new[] { x + (y - x) * .25, (x + y) * .5, x + (y - x) * .75 }).SelectMany(v => v))
                                {
                                    double v = Match(plan0, t, plan1, cuts1, item0.V, item1.V, item0.T, item1.T);
                                    if (v <= item0.V + 1.0e-12 || v >= item1.V - 1.0e-12) throw new InvalidOperationException($"第 {number} 个剖面段的截面对应收缩为零，请检查控制线和端部限制。");
                                    bool Error(double f)
                                    {
                                        var p = source0.PointAt(t) + f * (source1.PointAt(v) - source0.PointAt(t));
                                        return lastSwept.Min(face => face.ClosestPoint(p).DistanceTo(p)) > tolerance * .1;
                                    }
                                    // In the first pass no surface exists yet, so all three
                                    // samples of the interval become knots and the first surface
                                    // uses five correspondences.
                                    if (lastSwept == null || new[] { .25, .5, .75 }.Any(Error)) refinements.Add((t, v));
                                }
                                if (lastSwept != null && refinements.Count == 0) { converged = true; break; }
                                if (lastSwept != null) foreach (var face in lastSwept) face.Dispose();
                                lastSwept = null;
                                foreach (var item in refinements) segmentKnots[item.T] = item.V;
                                // More than 257 knots ends refinement without convergence, which
                                // the check after the loop turns into an exception.
                                if (segmentKnots.Count > 257) break;
                                var local = segmentKnots.ToArray(); var line0 = new PolyCurve(); var line1 = new PolyCurve();
                                try
                                {
                                    for (int line = 1; line < local.Length; line++)
                                    {
                                        using (var partA = source0.Trim(local[line - 1].Key, local[line].Key)) using (var partB = source1.Trim(local[line - 1].Value, local[line].Value))
                                        {
                                            if (partA == null || partB == null || local[line].Value <= local[line - 1].Value) throw new InvalidOperationException($"第 {number} 个剖面段的边界对应顺序颠倒，请检查控制线。");
                                            // Giving piece k of both rails the domain [k−1, k]
                                            // makes the two PolyCurves share breakpoints, so the
                                            // ruled surface pairs matching pieces.
                                            partA.Domain = new Interval(line - 1, line); partB.Domain = new Interval(line - 1, line);
                                            if (!line0.Append(partA) || !line1.Append(partB)) throw new InvalidOperationException("变量面原生边界无法同步参数。");
                                        }
                                    }
                                    // The ruled surface is rebuilt from scratch each pass and
                                    // tested against the next pass's samples.
                                    using (var ruled = NurbsSurface.CreateRuledSurface(line0, line1)) lastSwept = ruled == null ? null : new[] { ruled.ToBrep() };
                                    if (lastSwept == null || lastSwept.Length == 0 || lastSwept.Any(f => f == null || !f.IsValid || !f.IsManifold))
                                    {
                                        if (lastSwept != null) foreach (var face in lastSwept) face?.Dispose();
                                        throw new InvalidOperationException($"第 {number} 个剖面段无法沿对应的原生边界生成连续曲面。");
                                    }
                                }
                                finally { line0.Dispose(); line1.Dispose(); }
                            }
                            if (lastSwept == null || !converged)
                            {
                                if (lastSwept != null) foreach (var face in lastSwept) face.Dispose();
                                throw new InvalidOperationException("变量面边界对应超过建模精度预算。");
                            }
                            owned.AddRange(lastSwept); breps.AddRange(lastSwept);
                        }
                        return breps;
                    }
                }
                finally { source1.Dispose(); }
            }
            finally { source0.Dispose(); }
        }

        /// <summary>
        /// Aligns the two plan chains with dynamic programming and builds faces step by step. A
        /// step pairs spans of the same kind, or fans one span to a corner vertex of the other
        /// chain. Returns null when the best alignment is not unique or lacks a mix of paired
        /// spans, fans and arcs.
        /// </summary>
        private static List<Brep> TopologyRailStrip(Curve[] first, Curve[] second, int number, double tolerance, List<IDisposable> owned)
        {
            // Duplicates are projected to plan for matching; faces are built from the original 3D
            // spans at the same indices.
            var source0 = first.Select(c => c.DuplicateCurve()).ToArray();
            var source1 = second.Select(c => c.DuplicateCurve()).ToArray();
            try
            {
                foreach (var curve in source0.Concat(source1)) if (!curve.Transform(Transform.PlanarProjection(Plane.WorldXY))) return null;
                int SpanType(Curve c) => c.IsLinear(tolerance * .01) ? 1 : c.TryGetArc(out _, tolerance * .01) ? 2 : 0;
                bool IsArc(Curve c) => !c.IsLinear(tolerance * .01) && c.TryGetArc(out _, tolerance * .01);
                // A corner is either chain end or a joint whose tangents differ beyond a cosine of
                // 0.99999999; fans may only attach there.
                bool Corner(Curve[] chain, int index) => index == 0 || index == chain.Length || chain[index - 1].TangentAtEnd * chain[index].TangentAtStart < .99999999;

                int rows = source0.Length + 1, cols = source1.Length + 1;
                var costs = new double[rows, cols]; var ways = new int[rows, cols]; var choices = new int[rows, cols];
                // Filling from the ends backwards means both successors of a cell are known before
                // the cell itself.
                for (int i = source0.Length; i >= 0; i--) for (int j = source1.Length; j >= 0; j--)
                {
                    // The finish cell has cost 0 and one way, and every path is counted from it.
                    if (i == source0.Length && j == source1.Length) { ways[i, j] = 1; continue; }
                    double best = double.PositiveInfinity; int choice = 0; int count = 0;
                    void Try(double cost, int step, int i1, int j1)
                    {
                        // A successor with no ways cannot reach the finish, so it is ignored.
                        if (double.IsInfinity(cost) || ways[i1, j1] == 0) return;
                        cost += costs[i1, j1];
                        // Ties within 1e-10 add their ways, capped at 2, because the method only
                        // needs to know whether the best path is unique.
                        if (cost < best - 1.0e-10) { best = cost; choice = step; count = ways[i1, j1]; }
                        else if (Math.Abs(cost - best) <= 1.0e-10) count = Math.Min(2, count + ways[i1, j1]);
                    }
                    double Match(int x, int y)
                    {
                        int type = SpanType(source0[x]);
                        if (type == 0 || type != SpanType(source1[y])) return double.PositiveInfinity;
                        double start = source0[x].TangentAtStart * source1[y].TangentAtStart, end = source0[x].TangentAtEnd * source1[y].TangentAtEnd;
                        // Paired spans must agree in direction at both ends, with cosine above
                        // 0.25.
                        if (start <= .25 || end <= .25) return double.PositiveInfinity;
                        if (type == 2)
                        {
                            source0[x].TryGetArc(out Arc firstArc, tolerance * .01); source1[y].TryGetArc(out Arc secondArc, tolerance * .01);
                            // Paired arcs must share plane orientation and each must span at most
                            // half a turn.
                            if (firstArc.Plane.Normal * secondArc.Plane.Normal < .99999999 || firstArc.Angle > Math.PI || secondArc.Angle > Math.PI) return double.PositiveInfinity;
                        }
                        return (2 - start - end) * .25;
                    }
                    if (i < source0.Length && j < source1.Length) Try(Match(i, j), 1, i + 1, j + 1);
                    if (i < source0.Length && Corner(source1, j)) Try(3, 2, i + 1, j);
                    if (j < source1.Length && Corner(source0, i)) Try(3, 3, i, j + 1);
                    costs[i, j] = best; choices[i, j] = choice; ways[i, j] = count;
                }
                // A count other than 1 at the start cell means no path or more than one best path.
                if (ways[0, 0] != 1) return null;
                var steps = new List<(int A, int B, int Kind)>();
                for (int i = 0, j = 0; i < source0.Length || j < source1.Length;)
                {
                    int kind = choices[i, j]; steps.Add((i, j, kind));
                    if (kind == 1) { i++; j++; }
                    else if (kind == 2) i++;
                    else if (kind == 3) j++;
                    else return null;
                }
                // Null sends BuildStrip on to MatchedRailStrip.
                if (!steps.Any(s => s.Kind != 1) || !steps.Any(s => s.Kind == 1) || !source0.Concat(source1).Any(IsArc)) return null; // 直线拼接仍按原逻辑处理。
                bool ArcStep((int A, int B, int Kind) s) => s.Kind == 1 && SpanType(source0[s.A]) == 2;
                bool ArcEndFan((int A, int B, int Kind) s) => (s.Kind == 2 && SpanType(source0[s.A]) == 2 && (s.B == 0 || s.B == source1.Length)) || (s.Kind == 3 && SpanType(source1[s.B]) == 2 && (s.A == 0 || s.A == source0.Length));
                // An alignment whose only arcs are fanned at chain ends, with no paired arcs, is
                // rejected.
                if (!steps.Any(ArcStep) && steps.Any(ArcEndFan)) return null;
                var faces = new List<Brep>();
                foreach (var step in steps)
                {
                    if (step.Kind == 1)
                    {
                        // Paired arcs first try the concentric split; any other pairing falls back
                        // to MatchedRailStrip on just those two spans.
                        if (SpanType(source0[step.A]) == 2 && ConcentricRailPair(first[step.A], second[step.B], source0[step.A], source1[step.B], tolerance, owned, out var concentric))
                        { faces.AddRange(concentric); continue; }
                        var part = MatchedRailStrip(new[] { first[step.A] }, new[] { second[step.B] }, number, tolerance, owned);
                        if (part == null) throw new InvalidOperationException($"第 {number} 个剖面段的圆弧边界无法连续对应。");
                        faces.AddRange(part); continue;
                    }
                    bool arcFirst = step.Kind == 2; var boundary = arcFirst ? first[step.A] : second[step.B];
                    var oppositeBoundary = arcFirst ? second : first; int index = arcFirst ? step.B : step.A;
                    // When the index is past the opposite chain's end, the fan closes to that
                    // chain's final point.
                    var point = index == oppositeBoundary.Length ? oppositeBoundary.Last().PointAtEnd : oppositeBoundary[index].PointAtStart;
                    AddRailFan(boundary, point, arcFirst, tolerance, owned, faces);
                }
                return faces;
            }
            finally { foreach (var curve in source0.Concat(source1)) curve.Dispose(); }
        }

        /// <summary>
        /// Adds a three-sided surface from a boundary span to one point. Each boundary control
        /// point is paired with the point in a degree-1 v direction, so one whole side collapses.
        /// Nothing is added when the boundary is straight and the point lies on its line.
        /// </summary>
        private static void AddRailFan(Curve boundary, Point3d point, bool firstSpan, double tolerance, List<IDisposable> owned, List<Brep> result)
        {
            if (boundary.IsLinear(tolerance * .01) && new Line(boundary.PointAtStart, boundary.PointAtEnd).DistanceTo(point, false) <= tolerance * .01) return;
            using (var rail = boundary.ToNurbsCurve())
            using (var surface = NurbsSurface.Create(3, true, rail.Order, 2, rail.Points.Count, 2))
            {
                // u copies the boundary's knots and v uses the single span [0,1].
                for (int i = 0; i < rail.Knots.Count; i++) surface.KnotsU[i] = rail.Knots[i];
                surface.KnotsV[0] = 0; surface.KnotsV[1] = 1;
                for (int i = 0; i < rail.Points.Count; i++) for (int j = 0; j < 2; j++)
                {
                    // With firstSpan set, the boundary sits at v = 0 and the point at v = 1;
                    // otherwise they swap, which sets the face direction.
                    var source = rail.Points[i]; var location = (j == 0) == firstSpan ? source.Location : point;
                    if (!surface.Points.SetPoint(i, j, location.X * source.Weight, location.Y * source.Weight, location.Z * source.Weight, source.Weight))
                        throw new InvalidOperationException("尖角过渡面定位失败。");
                }
                var fan = surface.ToBrep();
                if (fan == null || !fan.IsValid || !fan.IsManifold) { fan?.Dispose(); throw new InvalidOperationException("尖角处无法生成连续的三边过渡面。"); }
                owned.Add(fan); result.Add(fan);
            }
        }

        /// <summary>
        /// Splits two plan-concentric arc rails into their shared angular range and the leftovers.
        /// The shared range is matched as a rail strip; each leftover becomes a fan to the other
        /// rail's start or end point. Returns false when centres differ or the arcs do not overlap.
        /// </summary>
        private static bool ConcentricRailPair(Curve first, Curve second, Curve flatFirst, Curve flatSecond, double tolerance, List<IDisposable> owned, out List<Brep> result)
        {
            // Turns an angle measured from the arc start into a parameter on the projected curve,
            // returning the domain ends directly near 0 and the full angle.
            double Parameter(Curve flat, Arc arc, double angle)
            {
                if (angle <= 1e-10) return flat.Domain.T0;
                if (angle >= arc.Angle - 1e-10) return flat.Domain.T1;
                if (!flat.ClosestPoint(arc.PointAt(arc.StartAngle + angle), out double t)) throw new InvalidOperationException("圆弧对应点无法定位。");
                return t;
            }
            result = null;
            if (!flatFirst.TryGetArc(out var a, tolerance * .01) || !flatSecond.TryGetArc(out var b, tolerance * .01) || a.Center.DistanceTo(b.Center) > tolerance * .01) return false;
            var d = (a.StartPoint - a.Center) / a.Radius;
            var e = (b.StartPoint - b.Center) / b.Radius;
            // 同一平面两个圆弧的 x 轴之差不是固定值；此处按实际绕行方向求差。
            double start = Math.Atan2(Vector3d.CrossProduct(d, e) * a.Plane.Normal, d * e);
            // Overlap in the first arc's angles. Example: the first arc spans 1.2 rad and the
            // second starts 0.3 rad later, giving 0.3 to 1.2.
            double begin = Math.Max(0, start), finish = Math.Min(a.Angle, start + b.Angle);
            if (finish - begin <= 1e-9) return false;
            double a0 = Parameter(flatFirst, a, begin), a1 = Parameter(flatFirst, a, finish);
            // The second rail's angles are shifted by start, so both ranges map to the same
            // physical overlap.
            double b0 = Parameter(flatSecond, b, begin - start), b1 = Parameter(flatSecond, b, finish - start);
            var patches = new List<Brep>();
            // Pieces shorter than 1e-10 of the domain are skipped, so a rail that begins exactly
            // at the overlap gets no fan.
            void FanPart(Curve curve, double low, double high, Point3d point, bool firstSpan)
            {
                if (high - low <= curve.Domain.Length * 1e-10) return;
                using (var piece = curve.Trim(low, high))
                {
                    if (piece == null) throw new InvalidOperationException("圆弧尖角处无法准确分段。");
                    AddRailFan(piece, point, firstSpan, tolerance, owned, patches);
                }
            }
            result = patches;
            // Parameters found on the projected copies are used on the 3D rails, since projection
            // does not change a curve's parameters.
            FanPart(first, first.Domain.T0, a0, second.PointAtStart, true);
            FanPart(second, second.Domain.T0, b0, first.PointAtStart, false);
            using (var pair0 = first.Trim(a0, a1)) using (var pair1 = second.Trim(b0, b1))
            {
                // Strip number 0 is passed because this strip is a sub-piece of a larger one.
                var strip = MatchedRailStrip(new[] { pair0 }, new[] { pair1 }, 0, tolerance, owned);
                if (strip == null) throw new InvalidOperationException("同心圆弧无法连续对应。");
                result.AddRange(strip);
            }
            FanPart(first, a1, first.Domain.T1, second.PointAtEnd, true);
            FanPart(second, b1, second.Domain.T1, first.PointAtEnd, false);
            return true;
        }
    }
}
