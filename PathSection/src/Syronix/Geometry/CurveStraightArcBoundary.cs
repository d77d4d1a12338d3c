/*
 * Finds parameters on a Rhino curve where a straight part meets an arc, or where two arcs with
 * different centres or radii meet, and returns them sorted by parameter. Find runs FindOpen on the
 * curve, and for a closed curve that is not a single arc it runs FindOpen again on a copy whose
 * seam is moved to half length, then maps those hits back by closest point and drops
 * near-duplicates. FindOpen starts from FindExact's boundaries at G2 breaks and adds fitted
 * boundaries from FittedCurveBoundary.Find inside smooth segments. Breaks supplies the segment
 * parameters for both, and the cancel action is invoked before each search and per segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Syronix.Geometry
{
    /// <summary>
    /// 一个直弧边界。Parameter 是能合理一次性分割的位置；SearchInterval 是
    /// 这条边界允许被同一个面核验器重新识别的原始参数范围。
    /// </summary>
    internal sealed class CurveStraightArcBoundary
    {
        public double Parameter { get; }
        public Interval SearchInterval { get; }
        /// <summary>
        /// False for boundaries made by FindExact; shifted-pass copies keep the candidate's value.
        /// </summary>
        public bool Inferred { get; }
        /// <summary>
        /// For exact boundaries, the summed lengths of the two segments meeting at the break.
        /// </summary>
        public double SupportLength { get; }
        public double FitError { get; }
        public Vector3d StraightDirection { get; }
        /// <summary>
        /// True when both sides are arcs; AddUnique merges by interval overlap only between
        /// boundaries with equal flags.
        /// </summary>
        public bool ArcToArc { get; }

        public CurveStraightArcBoundary(double parameter,
                                        Interval searchInterval,
                                        bool inferred,
                                        double supportLength,
                                        double fitError,
                                        Vector3d straightDirection = default,
                                        bool arcToArc = false)
        {
            Parameter = parameter;
            SearchInterval = searchInterval;
            Inferred = inferred;
            SupportLength = supportLength;
            FitError = fitError;
            StraightDirection = straightDirection;
            ArcToArc = arcToArc;
        }

        /// <summary>
        /// 返回曲线上的直弧边界，按参数排序。闭合曲线另复制一条并把缝合点移到
        /// 长度中点重新查找，使原始缝合处成为内部位置，再把结果映射回原曲线。
        /// </summary>
        public static List<CurveStraightArcBoundary> Find(
            Curve curve,
            double tolerance,
            double angleTolerance,
            Action cancel,
            double? maximumFitDeviation = null)
        {
            cancel?.Invoke();
            var result = FindOpen(curve, tolerance, angleTolerance, cancel, maximumFitDeviation);

            // A closed curve that is a single arc, such as a full circle, gets no seam-shifted
            // pass.
            if (curve.IsClosed && !curve.TryGetArc(out _, tolerance))
            {
                // The copy is disposed after the pass, and only the copy's seam is changed.
                using (var shifted = curve.DuplicateCurve())
                {
                    // Moving the seam to the half-length point puts a boundary at the original
                    // seam in the copy's interior. If either call fails, only the first-pass
                    // results are returned.
                    if (curve.NormalizedLengthParameter(0.5, out double seamParameter) &&
                        shifted.ChangeClosedCurveSeam(seamParameter))
                    {
                        foreach (var candidate in FindOpen(shifted,
                                                           tolerance,
                                                           angleTolerance,
                                                           cancel,
                                                           maximumFitDeviation))
                        {
                            // The candidate is dropped unless its parameter and both interval ends
                            // project back onto the original curve.
                            if (curve.ClosestPoint(shifted.PointAt(candidate.Parameter), out double mapped) &&
                                curve.ClosestPoint(shifted.PointAt(candidate.SearchInterval.T0), out double lower) &&
                                curve.ClosestPoint(shifted.PointAt(candidate.SearchInterval.T1), out double upper))
                            {
                                // If lower > upper, the interval wraps the original seam, so the
                                // side holding mapped is kept: with domain [0,10], lower 9 and
                                // upper 1, mapped 9.5 gives [9,10] and mapped 0.5 gives [0,1].
                                var searchInterval = lower <= upper
                                    ? new Interval(lower, upper)
                                    : mapped >= lower
                                        ? new Interval(lower, curve.Domain.T1)
                                        : new Interval(curve.Domain.T0, upper);

                                AddUnique(new CurveStraightArcBoundary(
                                    mapped,
                                    searchInterval,
                                    candidate.Inferred,
                                    candidate.SupportLength,
                                    candidate.FitError,
                                    candidate.StraightDirection,
                                    candidate.ArcToArc));
                            }
                        }
                    }
                }
            }

            // Sorting is needed because shifted-pass results are appended after the first pass.
            return result
                .OrderBy(b => b.Parameter)
                .ToList();

            // Rejects a candidate within 2×tolerance in space of any kept boundary, or one with
            // the same ArcToArc flag whose parameter and search interval mutually contain each
            // other. Exact boundaries have zero-width intervals, so for them mutual containment
            // needs equal parameters.
            void AddUnique(CurveStraightArcBoundary candidate)
            {
                if (result.Any(b =>
                    curve.PointAt(b.Parameter).DistanceTo(curve.PointAt(candidate.Parameter)) <= tolerance * 2.0 ||
                    (b.ArcToArc == candidate.ArcToArc &&
                     b.SearchInterval.IncludesParameter(candidate.Parameter) &&
                     candidate.SearchInterval.IncludesParameter(b.Parameter))))
                {
                    return;
                }

                result.Add(candidate);
            }
        }

        /// <summary>
        /// Exact boundaries come first. A fitted boundary is added only if its search interval
        /// holds no existing boundary and its point is more than 2×tolerance from every existing
        /// one.
        /// </summary>
        private static List<CurveStraightArcBoundary> FindOpen(
            Curve curve,
            double tolerance,
            double angleTolerance,
            Action cancel,
            double? maximumFitDeviation)
        {
            var result = FindExact(curve, tolerance);
            var segmentBreaks = Breaks(curve);
            for (int i = 1; i < segmentBreaks.Count; i++)
            {
                cancel?.Invoke();
                using (var segment = curve.Trim(segmentBreaks[i - 1], segmentBreaks[i]))
                {
                    // Segments that are null, linear or a single arc are skipped here; any
                    // boundary at their ends comes only from FindExact.
                    if (segment is null || segment.IsLinear(tolerance) ||
                        segment.TryGetArc(out _, tolerance))
                    {
                        continue;
                    }

                    foreach (var inferred in FittedCurveBoundary.Find(
                                 segment,
                                 tolerance,
                                 angleTolerance,
                                 cancel,
                                 null,
                                 maximumFitDeviation))
                    {
                        if (!result.Any(b => inferred.SearchInterval.IncludesParameter(b.Parameter) ||
                                             curve.PointAt(b.Parameter).DistanceTo(
                                                 curve.PointAt(inferred.Parameter)) <= tolerance * 2.0))
                        {
                            result.Add(inferred);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 仅返回精确直线段与精确圆弧段之间、或圆心半径不同的相邻圆弧之间的边界；
        /// 不使用采样拟合。
        /// </summary>
        public static List<CurveStraightArcBoundary> FindExact(Curve curve, double tolerance)
        {
            var result = new List<CurveStraightArcBoundary>();
            var segmentBreaks = Breaks(curve);
            // Segments left at 0 here are classified near the shared break in the second loop.
            var kinds = new int[segmentBreaks.Count - 1]; // 0 unknown, 1 line, 2 arc
            // Lengths stay 0 for null trims and are summed into SupportLength.
            var lengths = new double[kinds.Length];
            var circles = new Circle[kinds.Length];
            for (int i = 0; i < kinds.Length; i++)
            {
                using (var segment = curve.Trim(segmentBreaks[i], segmentBreaks[i + 1]))
                {
                    if (segment is null) { continue; }
                    lengths[i] = segment.GetLength();
                    // A segment no longer than tolerance stays unknown, and ClassifyPart also
                    // rejects it because its pieces are under 20×tolerance.
                    if (lengths[i] <= tolerance) { continue; }
                    // Linearity is tested before arcs, so a straight segment is never classed as
                    // an arc.
                    if (segment.IsLinear(tolerance)) { kinds[i] = 1; continue; }
                    if (segment.TryGetArc(out Arc arc, tolerance))
                    {
                        kinds[i] = 2;
                        circles[i] = new Circle(arc.Plane, arc.Radius);
                    }
                }
            }

            // With tolerance 0.01, centres 0.01 apart and radii differing by 0.005 give 0.015 ≤
            // 0.02, so both arcs count as one circle and no boundary is made.
            bool ArcsCompatible(Circle a, Circle c) =>
                a.Center.DistanceTo(c.Center) + Math.Abs(a.Radius - c.Radius) <= tolerance * 2.0;

            // Break i is shared by segment i-1, which ends there, and segment i, which starts
            // there.
            for (int i = 1; i < kinds.Length; i++)
            {
                var a = kinds[i - 1]; var b = kinds[i];
                var ca = circles[i - 1]; var cb = circles[i];
                // Unknown segments are judged only near the break: the previous one by its end,
                // the next one by its start.
                if (a == 0) { a = ClassifyPart(segmentBreaks[i - 1], segmentBreaks[i], false, out ca); }
                if (b == 0) { b = ClassifyPart(segmentBreaks[i], segmentBreaks[i + 1], true, out cb); }
                if (a == 0 || b == 0) { continue; }
                bool arcToArc = a == 2 && b == 2;
                if (arcToArc && ArcsCompatible(ca, cb)) { continue; }
                // Line-to-line breaks are skipped even if the direction changes; only line–arc,
                // arc–line and incompatible arc–arc breaks remain.
                if (a == 1 && b == 1) { continue; }
                // An exact boundary has a zero-width search interval at the break and fit error 0.
                result.Add(new CurveStraightArcBoundary(
                    segmentBreaks[i], new Interval(segmentBreaks[i], segmentBreaks[i]), false,
                    lengths[i - 1] + lengths[i], 0.0, default, arcToArc));
            }

            return result;

            // Tries pieces at the chosen end covering 40%, then 25%, then 15% of the length; for
            // start=false and 0.4 the piece runs from the 60% point to `to`. The first piece of at
            // least 20×tolerance that is linear or an arc decides the kind.
            int ClassifyPart(double from, double to, bool start, out Circle circle)
            {
                circle = default;
                using (var segment = curve.Trim(from, to))
                {
                    if (segment is null) { return 0; }

                    foreach (double parameter in new[] { .4, .25, .15 })
                    {
                        if (segment.NormalizedLengthParameter(start ? parameter : 1 - parameter,
                                                              out double edge))
                        {
                            using (var local = segment.Trim(start ? from : edge, start ? edge : to))
                            {
                                if (local is null || local.GetLength() < tolerance * 20.0) { continue; }
                                if (local.IsLinear(tolerance)) { return 1; }
                                if (local.TryGetArc(out var arc, tolerance))
                                {
                                    circle = new Circle(arc.Plane, arc.Radius);
                                    return 2;
                                }
                            }
                        }
                    }
                }
                // 0 means no piece fitted, so the break gets no boundary.
                return 0;
            }
        }

        /// <summary>
        /// Returns the domain start, each interior G2 discontinuity in increasing order, then the
        /// domain end, so n segments give n+1 entries.
        /// </summary>
        private static List<double> Breaks(Curve curve)
        {
            var breaks = new List<double> { curve.Domain.T0 };
            double parameter = curve.Domain.T0;
            // The loop stops when no discontinuity remains, when next does not advance, or when it
            // reaches the domain end.
            while (curve.GetNextDiscontinuity(Continuity.G2_continuous, parameter, curve.Domain.T1, out double next) &&
                   next > parameter && next < curve.Domain.T1)
            {
                breaks.Add(next);
                parameter = next;
                // More than 1024 entries throws rather than continuing.
                if (breaks.Count > 1024)
                {
                    throw new InvalidOperationException("曲线分段数量过多，无法可靠识别直弧交界。");
                }
            }

            breaks.Add(curve.Domain.T1);
            return breaks;
        }
    }
}
