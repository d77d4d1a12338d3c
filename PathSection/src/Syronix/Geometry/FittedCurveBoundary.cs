/*
 * Finds the parameters on a planar curve where a straight part meets an arc, or where two arcs of
 * different circles meet, by fitting line and circle supports to samples of the curve. The curve
 * is sampled twice: once by uniform division, and once adaptively where the tangent or curvature
 * changes. Each pass grows supports, reduces them to a non-overlapping chain, filters and merges
 * the lines, then tests each adjacent pair containing an arc for a tangent meeting point inside
 * the gap between them. Adaptive boundaries are added only where the uniform pass found none
 * nearby, and the result is sorted by parameter. The cancel callback returns nothing, so it can
 * stop the work only by throwing.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syronix.Geometry
{
    /// <summary>
    /// Holds no state: all working data lives in locals of FindSampled and is captured by its local
    /// functions.
    /// </summary>
    internal static class FittedCurveBoundary
    {
        /// <summary>
        /// Returns boundaries ordered by curve parameter. The list is empty when the curve is
        /// non-planar, linear, a single arc, or has too few samples. When maximumFitDeviation is
        /// given, it replaces the computed pair allowances and also rejects pairs whose supports
        /// deviate by more than it.
        /// </summary>
        public static List<CurveStraightArcBoundary> Find(
            Curve curve,
            double tolerance,
            double angleTolerance,
            Action cancel = null,
            Action<string> diagnostic = null,
            double? maximumFitDeviation = null)
        {
            // NaN fails the maximum > 0 test and is rejected like zero, negative and infinite
            // values; null means allowances are derived from tolerance and the support errors.
            if (maximumFitDeviation is double maximum &&
                (!(maximum > 0) || double.IsInfinity(maximum)))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumFitDeviation),
                    "拟合偏差必须为大于零的有限数值。");
            }

            // The uniform pass runs first, so its boundaries take precedence; the list it returns
            // is extended in place.
            var results = FindSampled(
                curve, tolerance, angleTolerance, false,
                cancel, diagnostic, maximumFitDeviation);
            foreach (var boundary in FindSampled(
                curve, tolerance, angleTolerance, true,
                cancel, diagnostic, maximumFitDeviation))
            {
                // An adaptive boundary is dropped when either search interval contains the other
                // boundary's parameter, or when their curve points lie within twice the tolerance,
                // so a corner found by both passes is reported once.
                if (!results.Any(b =>
                    b.SearchInterval.IncludesParameter(boundary.Parameter) ||
                    boundary.SearchInterval.IncludesParameter(b.Parameter) ||
                    curve.PointAt(b.Parameter).DistanceTo(curve.PointAt(boundary.Parameter)) <=
                        tolerance * 2))
                {
                    results.Add(boundary);
                }
            }

            // Adaptive additions are appended after the uniform results, so a final sort restores
            // parameter order.
            return results.OrderBy(b => b.Parameter).ToList();
        }

        /// <summary>
        /// Runs one detection pass over a fixed set of samples: fit supports, reduce them to an
        /// ordered non-overlapping chain, then turn each qualifying adjacent pair into at most one
        /// boundary. adaptive switches the sampling and several acceptance tests.
        /// </summary>
        private static List<CurveStraightArcBoundary> FindSampled(
            Curve curve,
            double tolerance,
            double angleTolerance,
            bool adaptive,
            Action cancel,
            Action<string> diagnostic,
            double? maximumFitDeviation)
        {
            var results = new List<CurveStraightArcBoundary>();
            // A curve that is already a single line or arc has no internal change of primitive to
            // find, and the fitting below assumes one plane.
            if (!curve.TryGetPlane(out _, tolerance) ||
                curve.IsLinear(tolerance) ||
                curve.TryGetArc(out _, tolerance))
            {
                diagnostic?.Invoke("whole section is non-planar or already primitive");
                return results;
            }

            // Both passes start from the same 256-segment uniform division; the adaptive one adds
            // span points and refinements, so its samples are unevenly spaced.
            var parameters = adaptive
                ? SampleParameters(curve, tolerance, cancel)
                : curve.DivideByCount(256, true);
            // The 16-sample arc window below needs at least 17 samples to be tried even once.
            if (parameters == null || parameters.Length < 17) return results;

            var points = parameters.Select(curve.PointAt).ToArray();
            var tangents = parameters.Select(curve.TangentAt).ToArray();
            var lengths = new double[parameters.Length];
            var arcLength = curve.GetLength() / (parameters.Length - 1);
            for (var i = 1; i < lengths.Length; i++)
            {
                // Uniform division steps are treated as equal in arc length, so the cumulative
                // length at sample i is i times the average step. Adaptive samples need the length
                // of each piece summed instead.
                lengths[i] = adaptive
                    ? lengths[i - 1] + curve.GetLength(new Interval(parameters[i - 1], parameters[i]))
                    : i * arcLength;
            }
            // Clamps the angle to at most two degrees and at least 1e-5 radians; for example, an
            // angleTolerance of 0.1 rad becomes about 0.0349 rad. This angle gates tangent
            // agreement in Fit and the parallel test between lines.
            var angle = Math.Max(1e-5, Math.Min(angleTolerance, 2.0 * Math.PI / 180.0));
            var supports = new List<Support>();

            // Arcs are searched first with 16-sample windows, then lines with 6-sample windows;
            // each window advances by three samples.
            foreach (var line in new[] { false, true })
            {
                var width = line ? 6 : 16;
                for (var start = 0; start + width < points.Length; start += 3)
                {
                    cancel?.Invoke();
                    var end = start + width;
                    // A window already inside a grown support of the same kind would only regrow
                    // that support, so it is skipped.
                    if (supports.Any(s => s.IsLine == line && s.Start <= start && s.End >= end))
                        continue;
                    var support = Fit(start, end, line);

                    // An adaptive arc window that does not fit is doubled
                    // until it fits or reaches the last sample.
                    if (adaptive && !line)
                    {
                        // This helps because an adaptive arc fit also rejects windows whose
                        // sagitta is under four tolerances, which a wider window on the same
                        // gentle arc can exceed.
                        var maximumWidth = width * 2;
                        while (support == null)
                        {
                            var endLimit = Math.Min(start + maximumWidth, points.Length - 1);
                            support = Fit(start, endLimit, false);
                            if (endLimit == points.Length - 1) break;
                            maximumWidth *= 2;
                        }
                    }
                    if (support == null) continue;

                    // Grows the support one sample at a time on each side, alternating, until
                    // neither side extends without the fit failing. Each step refits the whole
                    // range, so Error and the primitive belong to the final range.
                    var extendedStart = true;
                    var extendedEnd = true;
                    while (extendedStart || extendedEnd)
                    {
                        extendedStart = support.Start > 0;
                        if (extendedStart)
                        {
                            var extended = Fit(support.Start - 1, support.End, line);
                            if (extended != null) support = extended;
                            else extendedStart = false;
                        }
                        extendedEnd = support.End + 1 < points.Length;
                        if (extendedEnd)
                        {
                            var extended = Fit(support.Start, support.End + 1, line);
                            if (extended != null) support = extended;
                            else extendedEnd = false;
                        }
                        if (!extendedStart && !extendedEnd) break;
                        cancel?.Invoke();
                    }
                    supports.Add(support);
                }
            }

            // Candidates are taken arcs first, then lines touching the first or last sample, then
            // longest first, so earlier candidates claim their samples.
            var nonOverlapping = new List<Support>();
            foreach (var support in supports.OrderBy(s => s.IsLine)
                                            .ThenByDescending(s => s.IsLine && (s.Start == 0 || s.End == points.Length - 1))
                                            .ThenByDescending(s => s.Length))
            {
                if (!adaptive)
                {
                    // The uniform pass keeps a candidate only if it shares at most one endpoint
                    // sample with a kept support; touching ranges give an overlap of zero and are
                    // allowed.
                    if (!nonOverlapping.Any(s => Math.Min(s.End, support.End) - Math.Max(s.Start, support.Start) > 0))
                        nonOverlapping.Add(support);
                    continue;
                }

                // The adaptive pass instead cuts the kept ranges out of the candidate. For
                // example, candidate 10..60 with kept range 30..40 leaves 10..30 and 40..60, and
                // the pieces keep the shared endpoint samples.
                var segments = new List<Tuple<int, int>> { Tuple.Create(support.Start, support.End) };
                foreach (var existing in nonOverlapping)
                {
                    var next = new List<Tuple<int, int>>();
                    foreach (var segment in segments)
                    {
                        if (existing.End <= segment.Item1 || existing.Start >= segment.Item2)
                        {
                            next.Add(segment); continue;
                        }
                        if (existing.Start > segment.Item1) next.Add(Tuple.Create(segment.Item1, existing.Start));
                        if (existing.End < segment.Item2) next.Add(Tuple.Create(existing.End, segment.Item2));
                    }
                    segments = next;
                }
                foreach (var segment in segments)
                {
                    var width = support.IsLine ? 6 : 16;
                    // Pieces shorter than the window of their kind are discarded. A piece equal to
                    // the whole candidate reuses it; other pieces are refitted and dropped if the
                    // refit fails.
                    if (segment.Item2 - segment.Item1 < width) continue;
                    var piece = segment.Item1 == support.Start && segment.Item2 == support.End
                        ? support
                        : Fit(segment.Item1, segment.Item2, support.IsLine);
                    if (piece != null) nonOverlapping.Add(piece);
                }
            }
            // From here on the chain is ordered by start sample, which the neighbour logic below
            // relies on.
            nonOverlapping = nonOverlapping.OrderBy(s => s.Start).ToList();

            // Keep every arc.  A line that is not tangent to its neighbouring
            // arcs is dropped when an adjacent, longer, parallel line is.
            var selectedSupports = new List<Support>();
            for (var index = 0; index < nonOverlapping.Count; index++)
            {
                cancel?.Invoke();
                var support = nonOverlapping[index];
                if (!support.IsLine)
                {
                    selectedSupports.Add(support);
                    continue;
                }

                // before and after are the nearest arcs on each side of this line, skipping any
                // lines in between; either may be null.
                var before = nonOverlapping.Take(index).LastOrDefault(s => !s.IsLine);
                var after = nonOverlapping.Skip(index + 1).FirstOrDefault(s => !s.IsLine);

                // A line counts as bridgeable when its middle is nearly straight relative to the
                // radius of one of those arcs, as tested by IsTangentialSupport.
                bool IsBridgeableBetweenArcs(Support other)
                {
                    return before != null && IsTangentialSupport(other, before.Circle.Radius) ||
                           after != null && IsTangentialSupport(other, after.Circle.Radius);
                }

                // The absolute dot product treats opposite directions as parallel. The rival must
                // be strictly longer, so of two equal lines neither removes the other.
                bool IsBridgedCornerAlternative(Support other)
                {
                    return other.Length > support.Length &&
                        Math.Abs(other.Line.UnitTangent * support.Line.UnitTangent) >= Math.Cos(angle) &&
                        IsBridgeableBetweenArcs(other);
                }

                if (IsBridgeableBetweenArcs(support))
                {
                    selectedSupports.Add(support);
                    continue;
                }

                // Only the unbroken runs of lines directly next to this one are checked; an arc
                // ends each run.
                var runBefore = new List<Support>();
                for (var left = index - 1; left >= 0 && nonOverlapping[left].IsLine; left--)
                {
                    runBefore.Add(nonOverlapping[left]);
                }
                var runAfter = new List<Support>();
                for (var right = index + 1; right < nonOverlapping.Count && nonOverlapping[right].IsLine; right++)
                {
                    runAfter.Add(nonOverlapping[right]);
                }
                if (runBefore.Concat(runAfter).Any(IsBridgedCornerAlternative))
                {
                    continue;
                }

                selectedSupports.Add(support);
            }
            nonOverlapping = selectedSupports;

            // Remove true duplicates/facet remnants only: neighbouring
            // collinear lines are merged into one.
            var mergeIndex = 1;
            // Adjacent lines that are parallel within the angle, each passing within ten
            // tolerances of the other's nearer end sample, are reduced to one. A line touching a
            // curve end wins, otherwise the longer one. The index stays put so the kept line can
            // absorb the next one too.
            while (mergeIndex < nonOverlapping.Count)
            {
                var left = nonOverlapping[mergeIndex - 1];
                var right = nonOverlapping[mergeIndex];
                if (left.IsLine && right.IsLine &&
                    Math.Abs(left.Line.UnitTangent * right.Line.UnitTangent) >= Math.Cos(angle) &&
                    left.Line.DistanceTo(points[right.Start], false) <= tolerance * 10.0 &&
                    right.Line.DistanceTo(points[left.End], false) <= tolerance * 10.0)
                {
                    var leftTouchesEnd = left.Start == 0 || left.End == points.Length - 1;
                    var rightTouchesEnd = right.Start == 0 || right.End == points.Length - 1;
                    var combined = leftTouchesEnd ? left :
                                   rightTouchesEnd ? right :
                                   left.Length >= right.Length ? left : right;
                    nonOverlapping[mergeIndex - 1] = combined;
                    nonOverlapping.RemoveAt(mergeIndex);
                }
                else
                {
                    mergeIndex++;
                }
            }
            foreach (var support in nonOverlapping)
            {
                diagnostic?.Invoke($"SUPPORT line={support.IsLine} {support.Start}..{support.End} length={support.Length:R} error={support.Error:R} radius={support.Circle.Radius:R}");
            }

            // Each adjacent pair in the chain is tested for a boundary; line-line pairs never
            // produce one.
            for (var index = 1; index < nonOverlapping.Count; index++)
            {
                var left = nonOverlapping[index - 1];
                var right = nonOverlapping[index];
                if (left.IsLine && right.IsLine) continue;
                if (maximumFitDeviation.HasValue &&
                    Math.Max(left.Error, right.Error) > maximumFitDeviation.Value)
                {
                    continue;
                }

                var arcToArc = !left.IsLine && !right.IsLine;
                var spanStart = left.End;
                var spanEnd = right.Start;
                if (spanStart == spanEnd)
                {
                    // Keep this as the smallest possible core, but
                    // one step below/above the equal support ranges so
                    // the adaptive outward fringe below cannot be empty.
                    spanStart = Math.Max(left.Start, spanStart - 1);
                    spanEnd = Math.Min(right.End, spanEnd + 1);
                }
                // interval and length describe the samples between the two supports; interval is
                // rebuilt after the gap is widened.
                var interval = new Interval(parameters[spanStart], parameters[spanEnd]);
                var length = lengths[spanEnd] - lengths[spanStart];
                if (arcToArc)
                {
                    // An arc-arc gap longer than the shorter arc is too wide to be taken as a
                    // single meeting point.
                    if (length > Math.Min(left.Length, right.Length)) continue;
                    var first = left.Circle;
                    var second = right.Circle;
                    var centerDistance = first.Center.DistanceTo(second.Center);
                    var radiusDifference = Math.Abs(first.Radius - second.Radius);
                    diagnostic?.Invoke($"ARC PAIR centers={first.Center}/{second.Center} centerDistance={centerDistance:R} radiusDifference={radiusDifference:R}");
                    // Nearly identical circles are one arc split in two, not a boundary. The
                    // uniform pass treats radii within 5% and centres within the larger radius as
                    // identical; the adaptive pass requires the two differences to sum to under
                    // two tolerances.
                    if ((!adaptive && radiusDifference < Math.Max(first.Radius, second.Radius) * 0.05 &&
                         centerDistance < Math.Max(first.Radius, second.Radius)) ||
                        (adaptive && radiusDifference + centerDistance <= tolerance * 2.0))
                    {
                        continue;
                    }

                    var direction = second.Center - first.Center;
                    // Coincident centres give no direction, so concentric circles are skipped.
                    if (!direction.Unitize()) continue;
                    // For example, tolerance 0.01 with support errors 0.002 and 0.003 gives
                    // max(0.1, 0.01 + 0.02) = 0.1.
                    var pairAllowance = maximumFitDeviation ?? Math.Max(
                        tolerance * 10,
                        tolerance + 4 * (left.Error + right.Error));

                    bool outwardPrimitive;
                    Point3d firstPoint;
                    Point3d secondPoint;
                    // There are two tangency cases. A centre distance equal to the radius
                    // difference means internal contact, with the contact point on the far side
                    // along direction, or the opposite side when the second circle is larger. A
                    // distance equal to the radius sum means external contact between the centres.
                    // outwardPrimitive marks the internal case, and the two points coincide when
                    // the circles fit exactly.
                    if (Math.Abs(centerDistance - radiusDifference) <= pairAllowance)
                    {
                        outwardPrimitive = true;
                        var sign = first.Radius > second.Radius ? 1 : -1;
                        firstPoint = first.Center + direction * (sign * first.Radius);
                        secondPoint = second.Center + direction * (sign * second.Radius);
                    }
                    else if (Math.Abs(centerDistance - first.Radius - second.Radius) <= pairAllowance)
                    {
                        outwardPrimitive = false;
                        firstPoint = first.Center + direction * first.Radius;
                        secondPoint = second.Center - direction * second.Radius;
                    }
                    else
                    {
                        continue;
                    }
                    // Internal contact bends the same way, so curvature changes by the difference;
                    // external contact reverses the bending, so it changes by the sum. Radii 10
                    // and 5 give 0.1 and 0.3.
                    var curvatureJump = outwardPrimitive
                        ? Math.Abs(1.0 / first.Radius - 1.0 / second.Radius)
                        : 1.0 / first.Radius + 1.0 / second.Radius;
                    // Equal radii in internal contact give a zero jump. Both arcs must also hold
                    // near-constant curvature relative to that jump.
                    if (curvatureJump <= 0 ||
                        !PrimitiveLocallyRepresentsArc(left, curvatureJump) ||
                        !PrimitiveLocallyRepresentsArc(right, curvatureJump))
                    {
                        continue;
                    }

                    // A curvature step k moves the curve about k·s²/2 away over a distance s, so
                    // the meeting point can hide within sqrt(2d/k) of where it appears. With d =
                    // 0.02 and k = 0.1, this is about 0.63.
                    var locationUncertainty = Math.Sqrt(
                        2.0 * (tolerance + left.Error + right.Error) / curvatureJump);
                    if (adaptive)
                    {
                        WidenFringes(left, right, locationUncertainty, ref spanStart, ref spanEnd);
                    }
                    else
                    {
                        // The uniform pass converts that distance into at least one sample; for
                        // example, 0.63 with a step of 0.1 gives 7. The shift into each support is
                        // capped at a fifth of its sample count, and is at least one.
                        var sampleFringe = (int)Math.Min(
                            parameters.Length - 1,
                            Math.Max(1, Math.Ceiling(locationUncertainty / arcLength)));
                        spanStart = Math.Min(spanStart,
                            left.End - Math.Min(sampleFringe, Math.Max(1, (left.End - left.Start) / 5)));
                        spanEnd = Math.Max(spanEnd,
                            right.Start + Math.Min(sampleFringe, Math.Max(1, (right.End - right.Start) / 5)));
                    }
                    interval = new Interval(parameters[spanStart], parameters[spanEnd]);

                    // The candidate is the midpoint of the two contact points, and its closest
                    // curve parameter must fall inside the widened gap.
                    var pairCandidate = (firstPoint + secondPoint) * 0.5;
                    if (!curve.ClosestPoint(pairCandidate, out var arcArcParameter) ||
                        !interval.IncludesParameter(arcArcParameter)) continue;
                    // The error is the worst of three measures: the mismatch between the contact
                    // points, the curve's distance from the candidate, and each gap sample's
                    // distance to the nearer circle.
                    var arcArcError = Math.Max(
                        firstPoint.DistanceTo(secondPoint),
                        curve.PointAt(arcArcParameter).DistanceTo(pairCandidate));
                    for (var sample = spanStart; sample <= spanEnd; sample++)
                    {
                        // Require every sample in the gap to lie close
                        // to one of the two hypothesized circles.
                        arcArcError = Math.Max(
                            arcArcError,
                            Math.Min(points[sample].DistanceTo(first.ClosestPoint(points[sample])),
                                     points[sample].DistanceTo(second.ClosestPoint(points[sample]))));
                    }
                    diagnostic?.Invoke($"ARC-ARC t={arcArcParameter:R} point={pairCandidate} gap={interval} error={arcArcError:R} allowance={pairAllowance:R}");
                    if (arcArcError <= pairAllowance)
                    {
                        results.Add(new CurveStraightArcBoundary(
                            arcArcParameter, interval, true,
                            left.Length + right.Length, arcArcError,
                            curve.TangentAt(arcArcParameter), arcToArc: true));
                    }
                    continue;
                }

                // The line and the arc can come in either order along the curve.
                var lineSupport = left.IsLine ? left : right;
                var arcSupport = left.IsLine ? right : left;
                // Supports shorter than twenty tolerances are skipped; the uniform pass also needs
                // the arc to be at least half the line's length.
                if (lineSupport.Length < tolerance * 20 ||
                    arcSupport.Length < tolerance * 20) continue;
                if (!adaptive && arcSupport.Length < lineSupport.Length * 0.5) continue;
                if (adaptive)
                {
                    // The adaptive pass requires the arc to hold its curvature within 2%, taking
                    // the jump as the arc's full curvature 1/r. It also requires the middle of the
                    // line to be nearly straight against that radius.
                    if (!PrimitiveLocallyRepresentsArc(arcSupport, 1.0 / arcSupport.Circle.Radius) ||
                        !IsTangentialSupport(lineSupport, arcSupport.Circle.Radius))
                    {
                        continue;
                    }
                    // Uses the same fringe formula as arc-arc with a curvature jump of 1/r,
                    // written here as sqrt(2d·r).
                    WidenFringes(left, right,
                        Math.Sqrt(2.0 * (tolerance + lineSupport.Error + arcSupport.Error) * arcSupport.Circle.Radius),
                        ref spanStart, ref spanEnd);
                    interval = new Interval(parameters[spanStart], parameters[spanEnd]);
                }
                // touch is the foot of the perpendicular from the arc centre onto the infinite
                // line, which would be the tangent point if the line were exactly tangent.
                // candidate is the circle point nearest to touch.
                var touch = lineSupport.Line.ClosestPoint(arcSupport.Circle.Center, false);
                var candidate = arcSupport.Circle.ClosestPoint(touch);
                if (!candidate.IsValid || !curve.ClosestPoint(candidate, out var arcParameter)) continue;
                diagnostic?.Invoke($"TANGENT {candidate} parameter={arcParameter:R} gap={interval}");
                // Rejects candidates outside the gap, and gaps longer than four line lengths or
                // one arc length.
                if (!interval.IncludesParameter(arcParameter) ||
                    length > lineSupport.Length * 4 ||
                    length > arcSupport.Length) continue;

                // The base allowance grows with the line error, scaled by how long the gap is
                // compared with the line. For example, tolerance 0.01, arc error 0.002, line error
                // 0.003 and a gap equal to the line length give max(0.1, 0.01 + 0.002 + 0.024) =
                // 0.1.
                var allowance = Math.Max(
                    tolerance * 10,
                    tolerance + arcSupport.Error + 4 * lineSupport.Error * (1 + length / lineSupport.Length));
                var transitionUncertainty = tolerance * 10 + lineSupport.Error + arcSupport.Error;
                // The looser bound of ten tolerances plus both errors is used when it is larger:
                // always in the adaptive pass, and in the uniform pass only for a tangential line
                // and a constant-curvature arc.
                if (transitionUncertainty > allowance &&
                    (adaptive || IsTangentialSupport(lineSupport, arcSupport.Circle.Radius) &&
                        PrimitiveLocallyRepresentsArc(arcSupport, 1.0 / arcSupport.Circle.Radius)))
                {
                    allowance = transitionUncertainty;
                }
                if (maximumFitDeviation.HasValue)
                {
                    allowance = maximumFitDeviation.Value;
                }
                // Starts from how far the line misses being tangent, which is the distance between
                // the circle and the point of the line closest to the centre.
                var transitionError = Math.Abs(
                    arcSupport.Circle.Center.DistanceTo(touch) - arcSupport.Circle.Radius);
                for (var sample = spanStart; sample <= spanEnd; sample++)
                {
                    transitionError = Math.Max(
                        transitionError,
                        Math.Min(lineSupport.Line.DistanceTo(points[sample], false),
                                 points[sample].DistanceTo(arcSupport.Circle.ClosestPoint(points[sample]))));
                }
                // Finally, the curve point at the found parameter must stay near the candidate.
                transitionError = Math.Max(
                    transitionError,
                    curve.PointAt(arcParameter).DistanceTo(candidate));

                diagnostic?.Invoke($"TRANSITION error={transitionError:R} allowance={allowance:R}");
                if (transitionError > allowance) continue;
                results.Add(new CurveStraightArcBoundary(
                    arcParameter, interval, true,
                    lineSupport.Length + arcSupport.Length, transitionError,
                    lineSupport.Line.UnitTangent, arcToArc: false));
            }
            return results;

            // Fits one primitive to samples start..end inclusive and returns null when any check
            // fails. Length comes from the cumulative lengths, and Error is the largest sample
            // distance.
            Support Fit(int start, int end, bool line)
            {
                var slice = points.Skip(start).Take(end - start + 1).ToArray();
                var support = new Support { Start = start, End = end, IsLine = line, Length = lengths[end] - lengths[start] };
                if (line)
                {
                    if (!Line.TryFitLineToPoints(slice, out support.Line)) return null;
                    // The fitted support must also preserve the curve's
                    // travel direction.
                    var orientedTangent = support.Line.UnitTangent;
                    // A fitted line has an arbitrary direction, so it is flipped to run from the
                    // start sample toward the end sample.
                    if (orientedTangent * (points[end] - points[start]) < 0)
                    {
                        support.Line.Flip();
                        orientedTangent = -orientedTangent;
                    }
                    for (var index = start; index <= end; index++)
                    {
                        support.Error = Math.Max(support.Error, support.Line.DistanceTo(points[index], false));
                        // There is no absolute value here, so a sample whose tangent points
                        // backwards, or turns by more than the angle, rejects the line.
                        if (support.Error > tolerance || orientedTangent * tangents[index] < Math.Cos(angle)) return null;
                    }
                    return support;
                }
                if (!Circle.TryFitCircleToPoints(slice, out support.Circle) || !support.Circle.IsValid) return null;
                // turning is the angle swept by the arc, capped at π.
                var turning = Math.Min(Math.PI, support.Length / support.Circle.Radius);
                // The adaptive pass rejects arcs whose sagitta r(1 − cos(θ/2)) is below four
                // tolerances; r = 100 and θ = 0.2 give about 0.5. The uniform pass requires at
                // least max(6·angle, 0.1) of turning, about 0.21 rad at the two-degree angle.
                if (adaptive
                    ? support.Circle.Radius * (1 - Math.Cos(turning * 0.5)) < tolerance * 4
                    : turning < Math.Max(angle * 6, 0.1)) return null;
                for (var index = start; index <= end; index++)
                {
                    support.Error = Math.Max(support.Error,
                        points[index].DistanceTo(support.Circle.ClosestPoint(points[index])));
                    var radial = points[index] - support.Circle.Center;
                    var circleTangent = Vector3d.CrossProduct(support.Circle.Normal, radial);
                    // The tangent check uses an absolute value because the circle's orientation is
                    // arbitrary.
                    if (!circleTangent.Unitize() || support.Error > tolerance ||
                        Math.Abs(circleTangent * tangents[index]) < Math.Cos(angle)) return null;
                }
                if (adaptive)
                {
                    // Ignores a fifth of the samples, at least two, at each end, where curvature
                    // may already be changing, and requires curvature·radius to be within 2% of
                    // one elsewhere.
                    var locality = Math.Max(2, (end - start) / 5);
                    for (var index = start + locality; index <= end - locality; index++)
                    {
                        if (Math.Abs(curve.CurvatureAt(parameters[index]).Length * support.Circle.Radius - 1) > 0.02)
                            return null;
                    }
                }
                return support;
            }

            // Widen the gap outwards by at most one fifth of each
            // support's own length.
            void WidenFringes(Support first, Support second, double fringe, ref int start, ref int end)
            {
                // Fringes are measured in arc length from the support's own end or start sample,
                // not from the current gap edge.
                var firstAvailable = Math.Min(fringe, first.Length / 5);
                var secondAvailable = Math.Min(fringe, second.Length / 5);
                while (start > first.Start &&
                       lengths[first.End] - lengths[start - 1] <= firstAvailable) start--;
                while (end < second.End &&
                       lengths[end + 1] - lengths[second.Start] <= secondAvailable) end++;
            }

            // Checks that a support's interior curvature stays close to its circle's curvature,
            // with a limit that tightens for small curvature jumps.
            bool PrimitiveLocallyRepresentsArc(Support support, double curvatureJump)
            {
                // The uniform pass requires at least 0.25 rad of turning; the adaptive pass uses
                // the four-tolerance sagitta test from Fit.
                if (!adaptive && support.Length / support.Circle.Radius < 0.25) return false;
                var turning = Math.Min(Math.PI, support.Length / support.Circle.Radius);
                if (adaptive && support.Circle.Radius * (1 - Math.Cos(turning * 0.5)) < tolerance * 4)
                {
                    return false;
                }
                var locality = Math.Max(2, (support.End - support.Start) / 5);
                var target = 1.0 / support.Circle.Radius;
                var variation = 0.0;
                for (var index = support.Start + locality; index <= support.End - locality; index++)
                {
                    variation = Math.Max(variation,
                        Math.Abs(curve.CurvatureAt(parameters[index]).Length - target) / target);
                }
                // The limit is the smaller of 2% and a tenth of the jump relative to the arc's
                // curvature; r = 10 with a jump of 0.01 gives 0.01. An empty interior leaves
                // variation at 0, which passes.
                var limit = Math.Min(0.02, curvatureJump / target * 0.1);
                diagnostic?.Invoke(
                    $"ARC CURVATURE support={support.Start}..{support.End} variation={variation:R} limit={limit:R}");
                return variation <= limit;
            }

            // True when every sample in the middle 60% of the line, by length, has curvature under
            // 2% of 1/radius, and at least three such samples exist; samples near the ends are
            // ignored.
            bool IsTangentialSupport(Support support, double radius)
            {
                var span = 0;
                for (var index = support.Start; index <= support.End; index++)
                {
                    var position = lengths[index] - lengths[support.Start];
                    if (position < support.Length * 0.2 || position > support.Length * 0.8) continue;
                    span++;
                    if (curve.CurvatureAt(parameters[index]).Length * radius > 0.02) return false;
                }
                return span >= 3;
            }
        }

        /// <summary>
        /// Returns sorted sample parameters: a uniform division plus span ends and midpoints,
        /// refined where the tangent turns or the curvature varies. Returns an empty array when the
        /// division fails.
        /// </summary>
        private static double[] SampleParameters(Curve curve, double tolerance, Action cancel)
        {
            var uniform = curve.DivideByCount(256, true);
            if (uniform == null) return Array.Empty<double>();
            // The sorted set orders the merged parameters and drops exact duplicates.
            var parameters = new SortedSet<double>(uniform);

            // Span boundaries and midpoints are sampled too.
            if (curve.SpanCount <= 1024)
            {
                // Runs only for at most 1024 spans, which bounds the extra samples to 3072.
                for (var span = 0; span < curve.SpanCount; span++)
                {
                    var domain = curve.SpanDomain(span);
                    parameters.Add(domain.T0);
                    parameters.Add(domain.Mid);
                    parameters.Add(domain.T1);
                }
            }

            var samples = new List<double>();
            // Recursively bisects one interval and records the start of each leaf, so leaves
            // arrive in order and each interval's end is supplied by the next interval.
            void Refine(double start, double end, int depth)
            {
                cancel?.Invoke();
                var middle = (start + end) * 0.5;
                var startTangent = curve.TangentAt(start);
                var endTangent = curve.TangentAt(end);
                var startCurvature = curve.CurvatureAt(start).Length;
                var endCurvature = curve.CurvatureAt(end).Length;
                var middleCurvature = curve.CurvatureAt(middle).Length;
                var maximumCurvature = Math.Max(middleCurvature,
                    Math.Max(startCurvature, endCurvature));
                var minimumCurvature = Math.Min(middleCurvature,
                    Math.Min(startCurvature, endCurvature));
                var distance = curve.PointAt(start).DistanceTo(curve.PointAt(end));
                // Refine where the tangent turns or the curvature varies
                // materially relative to its local maximum.
                var materialCurvature = maximumCurvature - minimumCurvature >
                    maximumCurvature * 0.25 &&
                    maximumCurvature * distance > 0.002;
                // Splits only below depth 6 (up to 64 leaves per interval), while fewer than 4096
                // leaves are recorded, and when the chord exceeds four tolerances. For example,
                // curvatures 0.1 and 0.06 vary materially once the chord exceeds 0.02.
                if (depth < 6 && samples.Count < 4096 &&
                    distance > tolerance * 4 &&
                    (startTangent * endTangent < Math.Cos(2.0 * Math.PI / 180.0) ||
                     materialCurvature))
                {
                    Refine(start, middle, depth + 1);
                    Refine(middle, end, depth + 1);
                    return;
                }
                samples.Add(start);
            }

            var ordered = parameters.ToArray();
            for (var index = 1; index < ordered.Length; index++)
            {
                Refine(ordered[index - 1], ordered[index], 0);
            }
            // The last parameter closes the final interval, which Refine never records.
            samples.Add(ordered[ordered.Length - 1]);
            return samples.ToArray();
        }

        /// <summary>
        /// A fitted line or circle over the sample range Start..End; only the primitive matching
        /// IsLine is set.
        /// </summary>
        private sealed class Support
        {
            public int Start;
            public int End;
            public bool IsLine;
            public Line Line;
            public Circle Circle;
            /// <summary>
            /// The largest distance of any sample in the range from the primitive.
            /// </summary>
            public double Error;
            /// <summary>
            /// The arc length along the curve between samples Start and End.
            /// </summary>
            public double Length;
        }
    }
}
