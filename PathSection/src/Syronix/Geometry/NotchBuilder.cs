/*
 * Cuts a notch out of one corner of a face and keeps the rest. It measures a long and a short
 * distance from the corner along its two sides, runs a line from each point parallel to the other
 * side until the two lines meet, and splits the face along that two-segment cut. Planar faces with
 * straight sides use exact lines; other faces use Rhino's OffsetOnSurface, with a retry on an
 * extended copy of the surface. Each candidate cut goes through TrySplit, which keeps the piece
 * without the corner only if every other corner lands on it.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Intersect = Rhino.Geometry.Intersect;

namespace Syronix.Geometry {
    /// <summary>
    /// Owns the kept Brep and the cut curve; Dispose releases both, so a caller that keeps a result
    /// must dispose it once.
    /// </summary>
    internal sealed class NotchResult : IDisposable {
        public Brep Remaining { get; }
        public Curve CutBoundary { get; }
        public Point3d LongPoint { get; }
        public Point3d ShortPoint { get; }
        public Point3d InnerCorner { get; }
        public NotchResult(Brep remaining, Curve boundary, Point3d longPoint, Point3d shortPoint, Point3d innerCorner) {
            Remaining = remaining; CutBoundary = boundary; LongPoint = longPoint; ShortPoint = shortPoint; InnerCorner = innerCorner;
        }
        public void Dispose() { Remaining.Dispose(); CutBoundary.Dispose(); }
    }

    internal static class NotchBuilder {
        /// <summary>
        /// Returns false with a message in error and a null result on any failure; nextIsLong picks
        /// which side leaving the corner takes longCut.
        /// </summary>
        public static bool TryBuild(PolygonFace surface, int corner, bool nextIsLong, double longCut, double shortCut,
            double tolerance, out NotchResult result, out string error) {
            result = null; error = "";
            if (corner < 0 || corner >= surface.Corners.Length) { error = "无法确定所选角，请重新点选曲面的角。"; return false; }
            using (Curve first = surface.SideLeavingCorner(corner, nextIsLong))
            using (Curve adjacent = surface.SideLeavingCorner(corner, !nextIsLong)) {
                // Each distance must satisfy tolerance < value < side length - tolerance; with
                // side 100 and tolerance 0.01, 99.99 fails and 99.98 passes.
                if (!ValidDistance(longCut, first.GetLength(), tolerance) || !ValidDistance(shortCut, adjacent.GetLength(), tolerance)) {
                    error = "扣除尺寸必须大于模型绝对公差，并小于对应边的实际长度。";
                    return false;
                }
                if (!first.LengthParameter(longCut, out double longParameter) || !adjacent.LengthParameter(shortCut, out double shortParameter)) {
                    error = "无法沿边界量取指定的曲线长度。";
                    return false;
                }
                Point3d longAnchor = first.PointAt(longParameter);
                Point3d shortAnchor = adjacent.PointAt(shortParameter);
                // A planar face with two straight sides takes the exact line construction and
                // skips surface offsets.
                if (surface.Face.TryGetPlane(out Plane planePart, tolerance) && first.IsLinear(tolerance) && adjacent.IsLinear(tolerance))
                    return TryPlanarStraight(surface, corner, first, adjacent, longAnchor, shortAnchor, tolerance, out result, out error);

                // The UV of each anchor on the face seeds the offset that must pass through it.
                if (!surface.Face.ClosestPoint(longAnchor, out double firstU, out double firstV) ||
                    !surface.Face.ClosestPoint(shortAnchor, out double secondU, out double secondV)) {
                    error = "无法定位尺寸点在原曲面上的位置。";
                    return false;
                }
                Curve[] firstOffsets = Array.Empty<Curve>(), secondOffsets = Array.Empty<Curve>();
                var results = new List<NotchResult>();
                string localError = "两条曲面偏移线没有形成有效的角缺口。";
                try {
                    // The line through the long anchor runs parallel to the other side, so
                    // adjacent is offset through longAnchor and first through shortAnchor.
                    firstOffsets = OffsetThroughPoint(adjacent, surface.Face, longAnchor, new Point2d(firstU, firstV), tolerance);
                    secondOffsets = OffsetThroughPoint(first, surface.Face, shortAnchor, new Point2d(secondU, secondV), tolerance);
                    if (firstOffsets.Length == 0 || secondOffsets.Length == 0) {
                        error = "Rhino 无法在该曲面上生成经过尺寸点的偏移线，请检查曲面或减小尺寸。";
                        return false;
                    }
                    // Every pairing of offset curves that really pass through their anchors is
                    // intersected; each point crossing is a candidate inner corner.
                    foreach (Curve firstOffset in firstOffsets) {
                        if (!AnchorParameter(firstOffset, longAnchor, tolerance, out double firstAnchorParameter))
                            continue;
                        foreach (Curve secondOffset in secondOffsets) {
                            if (!AnchorParameter(secondOffset, shortAnchor, tolerance, out double secondAnchorParameter))
                                continue;
                            using (Intersect.CurveIntersections hits = Intersect.Intersection.CurveCurve(firstOffset, secondOffset, tolerance, tolerance)) {
                                if (hits == null) continue;
                                foreach (Intersect.IntersectionEvent hit in hits) {
                                    // Crossings at either anchor are skipped, and so are crossings
                                    // within 2×tolerance of an already accepted inner corner, so
                                    // the same corner found by several offset pieces counts once.
                                    if (!hit.IsPoint || hit.PointA.DistanceTo(longAnchor) <= tolerance ||
                                        hit.PointB.DistanceTo(shortAnchor) <= tolerance ||
                                        results.Exists(r => r.InnerCorner.DistanceTo(hit.PointA) <= tolerance * 2)) continue;
                                    // toCorner runs from the long anchor to the crossing and
                                    // fromCorner from the crossing to the short anchor, so the
                                    // joined cut goes longAnchor, inner corner, shortAnchor, as
                                    // the planar polyline does.
                                    using (Curve toCorner = TrimDirected(firstOffset, firstAnchorParameter, hit.ParameterA))
                                    using (Curve fromCorner = TrimDirected(secondOffset, hit.ParameterB, secondAnchorParameter)) {
                                        if (toCorner == null || fromCorner == null) continue;
                                        Curve[] segments = Curve.JoinCurves(new[] { toCorner, fromCorner }, tolerance * 2, true);
                                        try {
                                            // A pair that does not join into exactly one open
                                            // curve is not a usable cut.
                                            if (segments.Length != 1 || segments[0].IsClosed) continue;
                                            Brep split;
                                            if (!TrySplit(surface, corner, segments[0], tolerance, out split, out localError))
                                                continue;
                                            // The cut is duplicated because segments are disposed
                                            // in the finally just below.
                                            results.Add(new NotchResult(split, segments[0].DuplicateCurve(), longAnchor, shortAnchor, hit.PointA));
                                        } finally { foreach (Curve segment in segments) segment.Dispose(); }
                                    }
                                }
                            }
                        }
                    }
                    if (results.Count == 0) { error = localError; return false; }
                    // Several valid notches are rejected instead of picking one, since no rule
                    // here chooses between them.
                    if (results.Count != 1) { error = "曲面偏移产生了多个有效缺口，无法唯一确定结果；请调整尺寸或检查曲面。"; return false; }
                    // Clearing the list keeps the finally block from disposing the result being
                    // returned.
                    result = results[0]; results.Clear(); return true;
                } catch (Exception ex) { error = "曲面开缺口失败：" + ex.Message; return false; }
                finally {
                    foreach (Curve curve in firstOffsets) curve.Dispose();
                    foreach (Curve curve in secondOffsets) curve.Dispose();
                    foreach (NotchResult item in results) item.Dispose();
                }
            }
        }

        /// <summary>
        /// The line from longAnchor along the short side's direction meets the line from
        /// shortAnchor along the long side's direction at the inner corner. If both sides start at
        /// a corner at (0,0), with the long side toward (10,0), the short side toward (0,5),
        /// longCut 4 and shortCut 2, the lines from (4,0) and (0,2) meet at (4,2) with parameters 2
        /// and 4. Both parameters must exceed tolerance, so the crossing lies ahead of each anchor.
        /// </summary>
        static bool TryPlanarStraight(PolygonFace source, int corner, Curve longEdge, Curve shortEdge, Point3d longAnchor,
            Point3d shortAnchor, double tolerance, out NotchResult result, out string error) {
            result = null; error = "相邻边的平面偏移线无法形成有效缺口。";
            Vector3d longDirection = longEdge.PointAtEnd - longEdge.PointAtStart;
            Vector3d shortDirection = shortEdge.PointAtEnd - shortEdge.PointAtStart;
            // Unitize fails on a zero-length side, which gives no direction to follow.
            if (!longDirection.Unitize() || !shortDirection.Unitize()) return false;
            var firstLine = new Line(longAnchor, longAnchor + shortDirection);
            var secondLine = new Line(shortAnchor, shortAnchor + longDirection);
            // Passing false treats both as infinite lines, so the crossing is found past either
            // end.
            if (!Intersect.Intersection.LineLine(firstLine, secondLine, out double firstParameter, out double secondParameter, tolerance, false)
                || firstParameter <= tolerance || secondParameter <= tolerance) return false;
            Point3d inner = firstLine.PointAt(firstParameter);
            // The polyline is disposed on leaving; the result keeps a duplicate.
            using (var segment = new PolylineCurve(new[] { longAnchor, inner, shortAnchor })) {
                Brep split;
                if (!TrySplit(source, corner, segment, tolerance, out split, out error)) return false;
                result = new NotchResult(split, segment.DuplicateCurve(), longAnchor, shortAnchor, inner);
                return true;
            }
        }

        static bool ValidDistance(double value, double length, double tolerance) {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value > tolerance && value < length - tolerance;
        }

        /// <summary>
        /// First offsets the edge on the trimmed face; if no offset passes through the anchor, it
        /// pulls the edge back to UV space. It then extends a copy of the untrimmed surface by 25%,
        /// and then by 100%, of its domain in each open direction, extends the UV curve's start by
        /// the same fraction, pushes it back up and offsets it on the larger surface. Returns an
        /// empty array when every attempt misses; the caller owns whatever curves come back.
        /// </summary>
        static Curve[] OffsetThroughPoint(Curve edge, BrepFace face, Point3d anchor, Point2d uv, double tolerance) {
            Curve[] offsets = edge.OffsetOnSurface(face, uv, tolerance) ?? Array.Empty<Curve>();
            if (HasAnchor(offsets, anchor, tolerance)) return offsets;
            // Offsets that miss the anchor are disposed before the retry replaces them.
            foreach (Curve stale in offsets) stale.Dispose();

            Surface underlying = face.UnderlyingSurface();
            try {
                using (Curve pullback = underlying.Pullback(edge, tolerance * 0.25)) {
                    if (pullback == null) return Array.Empty<Curve>();
                    foreach (double fraction in new[] { 0.25, 1.0 }) {
                        using (Surface trimmed = (Surface)underlying.Duplicate()) {
                            bool extended = false;
                            for (int direction = 0; direction < 2; direction++) {
                                // Closed directions are left alone; only open ones are extended.
                                if (trimmed.IsClosed(direction)) continue;
                                Interval domain = trimmed.Domain(direction);
                                extended |= trimmed.Extend(direction, new Interval(domain.T0 - fraction * domain.Length,
                                    domain.T1 + fraction * domain.Length));
                            }
                            if (!extended) continue;
                            Interval pullbackDomain = pullback.Domain;
                            // Only the start of the pullback is lengthened; its end stays at T1.
                            using (Curve extendedCurve = pullback.Extend(pullbackDomain.T0 - fraction * pullbackDomain.Length, pullbackDomain.T1)) {
                                if (extendedCurve == null) continue;
                                BoundingBox bbox = extendedCurve.GetBoundingBox(true);
                                // The extended UV curve's bounding box, whose X and Y are u and v,
                                // must fit inside the extended domain before it is pushed up.
                                if (!bbox.IsValid || !trimmed.IsValid || !trimmed.Domain(0).IncludesParameter(bbox.Min.X) ||
                                    !trimmed.Domain(0).IncludesParameter(bbox.Max.X) || !trimmed.Domain(1).IncludesParameter(bbox.Min.Y) ||
                                    !trimmed.Domain(1).IncludesParameter(bbox.Max.Y)) continue;
                                using (Curve moved = trimmed.Pushup(extendedCurve, tolerance * 0.25)) {
                                    if (moved == null || !trimmed.ClosestPoint(anchor, out double u, out double v)) continue;
                                    offsets = moved.OffsetOnSurface(trimmed, new Point2d(u, v), tolerance) ?? Array.Empty<Curve>();
                                    if (HasAnchor(offsets, anchor, tolerance)) return offsets;
                                    foreach (Curve stale in offsets) stale.Dispose();
                                }
                            }
                        }
                    }
                    return Array.Empty<Curve>();
                }
            } finally { underlying?.Dispose(); }
        }

        static bool HasAnchor(Curve[] curves, Point3d anchor, double tolerance) {
            foreach (Curve curve in curves)
                if (AnchorParameter(curve, anchor, tolerance, out _)) return true;
            return false;
        }

        /// <summary>
        /// Finds the closest curve parameter to the anchor and accepts it only within 2×tolerance.
        /// </summary>
        static bool AnchorParameter(Curve curve, Point3d anchor, double tolerance, out double parameter) {
            return curve.ClosestPoint(anchor, out parameter) && curve.PointAt(parameter).DistanceTo(anchor) <= tolerance * 2;
        }

        /// <summary>
        /// Returns the piece between start and end, oriented from start to end by reversing when
        /// end &lt; start. Returns null when the two differ by less than 1e-12 times the domain
        /// length (never less than 1e-12).
        /// </summary>
        static Curve TrimDirected(Curve curve, double start, double end) {
            if (Math.Abs(end - start) < 1e-12 * Math.Max(1, curve.Domain.Length)) return null;
            Curve trimmed = curve.Trim(Math.Min(start, end), Math.Max(start, end));
            if (trimmed != null && end < start) trimmed.Reverse();
            return trimmed;
        }

        /// <summary>
        /// Accepts a cut only if it lies on the face, does not cross itself and splits the face
        /// into exactly two faces. Exactly one of these may hold the chosen corner, and every other
        /// corner must sit on the remaining face and not on the notch. On success remaining is an
        /// owned single-face copy of the kept piece.
        /// </summary>
        static bool TrySplit(PolygonFace source, int corner, Curve cut, double tolerance, out Brep remaining, out string error) {
            remaining = null; error = "偏移切线没有将原曲面分成一个角缺口和一个剩余曲面。";
            // Samples 33 points, from 0 to 1 in steps of 1/32 of the cut's length, each within
            // 2×tolerance of the face.
            for (int i = 0; i <= 32; i++)
                if (!OnFace(source.Face, cut.PointAtNormalizedLength(i / 32.0), tolerance * 2)) return false;
            using (var intersections = Intersect.Intersection.CurveSelf(cut, tolerance))
                if (intersections != null && intersections.Count > 0) return false;
            using (Brep split = source.Face.Split(new[] { cut }, tolerance)) {
                if (split == null || !split.IsValid || split.Faces.Count != 2) return false;
                int notchFace = -1;
                // If both faces hold the corner, the cut is ambiguous and rejected.
                for (int i = 0; i < split.Faces.Count; i++)
                    if (OnFace(split.Faces[i], source.Corners[corner], tolerance * 2)) {
                        if (notchFace != -1) return false;
                        notchFace = i;
                    }
                if (notchFace < 0) return false;
                var remainingFace = split.Faces[1 - notchFace];
                var notchBoundaryFace = split.Faces[notchFace];
                // A corner that lands on the notch, or off the kept face, means the cut has passed
                // beyond that corner.
                for (int i = 0; i < source.Corners.Length; i++) {
                    if (i == corner) continue;
                    if (!OnFace(remainingFace, source.Corners[i], tolerance * 2) ||
                        OnFace(notchBoundaryFace, source.Corners[i], tolerance * 2)) {
                        error = "当前尺寸的切线会越过其他角，请减小扣除尺寸。";
                        return false;
                    }
                }
                // The kept face is copied out as its own Brep, because the split Brep is disposed
                // when this block ends.
                Brep face = remainingFace.DuplicateFace(false);
                if (!face.IsValid) { face.Dispose(); return false; }
                remaining = face;
                return true;
            }
        }

        /// <summary>
        /// Finds a point's closest point on the face, requires it within tolerance, and counts the
        /// point unless its UV falls outside the trims, so points on the boundary count.
        /// </summary>
        internal static bool OnFace(BrepFace face, Point3d point, double tolerance) {
            return face.ClosestPoint(point, out double u, out double v) &&
                   face.PointAt(u, v).DistanceTo(point) <= tolerance &&
                   face.IsPointOnFace(u, v, tolerance) != PointFaceRelation.Exterior;
        }
    }
}
