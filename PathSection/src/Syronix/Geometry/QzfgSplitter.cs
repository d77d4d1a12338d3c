/*
 * Splits each face of a valid manifold Brep along straight lines where curved and straight regions
 * meet, and can then rejoin the pieces. Split visits faces planar first and gathers candidate
 * lines per face: PlanarFaceBoundaries for planar faces, and FindCandidates with VerifySection for
 * curved ones. It drops candidates that Covers finds on existing edges or earlier cuts, trims the
 * rest into cut curves and splits the face, checking area and that each cut became paired edges.
 * SplitAndJoin runs Split, joins its pieces and checks face count, area and that every cut became
 * exactly one interior edge. Any failed check returns null with a reason. Geometry is disposed in
 * finally blocks unless ownership has passed into a QzfgResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Syronix.Geometry
{
    internal static class QzfgSplitter
    {
        /// <summary>
        /// Returns null with a reason whenever splitting or any join check fails; on success the
        /// result owns the joined Breps and copies of the cut curves.
        /// </summary>
        public static QzfgResult SplitAndJoin(
            Brep original,
            double tolerance,
            double angleTolerance,
            Action cancel,
            out string reason,
            double? maximumFitDeviation = null)
        {
            // The split result is disposed when this block ends, whether or not joining succeeds,
            // so anything kept from it must be copied first.
            using (var split = Split(original, tolerance, angleTolerance, cancel, out reason, maximumFitDeviation))
            {
                if (split == null)
                    return null;

                Brep[] joined = null;
                var ownedCuts = new List<Curve>();
                try
                {
                    cancel?.Invoke();
                    joined = Brep.JoinBreps(split.Pieces, tolerance);
                    // The total face count must stay the same, so joining may neither merge nor
                    // drop faces; for example, pieces of 2, 1 and 1 faces must join into Breps
                    // that total 4 faces.
                    if (joined == null || joined.Length == 0 ||
                        joined.Any(p => !p.IsValid || !p.IsManifold) ||
                        joined.Sum(p => p.Faces.Count) != split.Pieces.Sum(p => p.Faces.Count))
                    {
                        reason = "分割后未能完整接合并保留分面，原对象已保留。";
                        return null;
                    }

                    // Fails only if the area change exceeds the tight bound and the original has a
                    // curved face, the change exceeds the looser bound, or the naked boundary
                    // changed. With tolerance 0.01 and area 100000, the tight bound is 0.01 and
                    // the loose one 0.1, so an all-planar change of 0.05 passes if the boundary
                    // loops match.
                    double before = original.GetArea();
                    double actual = Math.Abs(joined.Sum(p => p.GetArea()) - before);
                    if (actual > AreaTolerance(before, tolerance) &&
                        (!original.Faces.All(f => f.IsPlanar(tolerance)) ||
                         actual > Math.Max(tolerance * tolerance * 10.0, before * 1e-6) ||
                         !SameBoundary(original, joined, tolerance, cancel)))
                    {
                        reason = "接合结果未通过面积守恒检查，原对象已保留。";
                        return null;
                    }

                    // Interior edges are the ones shared by two faces, which is what a rejoined
                    // cut should become.
                    var outputEdges = joined
                        .SelectMany(p => p.Edges.Where(e => e.Valence == EdgeAdjacency.Interior))
                        .ToArray();
                    foreach (var cut in split.Cuts)
                    {
                        // Each cut is sampled at its quarter points. Each sample must lie within
                        // 2×tolerance of exactly one interior edge: none means the cut stayed an
                        // open seam, more than one means edges overlap there.
                        foreach (double fraction in new[] { 0.25, 0.5, 0.75 })
                        {
                            cancel?.Invoke();
                            var point = cut.PointAtNormalizedLength(fraction);
                            if (outputEdges.Count(e => OnCurve(e, point, tolerance * 2.0)) != 1)
                            {
                                reason = "部分分割边未能接合为内部边界，原对象已保留。";
                                return null;
                            }
                        }
                    }

                    // Duplicated because the cuts in split are disposed by the enclosing using.
                    foreach (var cut in split.Cuts)
                        ownedCuts.Add(cut.DuplicateCurve());
                    cancel?.Invoke();
                    var result = new QzfgResult(
                        joined,
                        ownedCuts,
                        split.SplitFaceCount,
                        split.BoundaryCount,
                        split.InferredCount);
                    // Resetting both locals hands ownership to the result, so the finally block
                    // does not dispose geometry the result now holds.
                    joined = null;
                    ownedCuts = new List<Curve>();
                    return result;
                }
                finally
                {
                    if (joined != null)
                        foreach (var brep in joined)
                            brep.Dispose();

                    foreach (var curve in ownedCuts)
                        curve.Dispose();
                }
            }
        }

        /// <summary>
        /// Checks inputs, then processes faces one at a time on one-face copies. The first failing
        /// face aborts the whole call with a reason that names that face's index, counted from one.
        /// </summary>
        public static QzfgResult Split(
            Brep original,
            double tolerance,
            double angleTolerance,
            Action cancel,
            out string reason,
            double? maximumFitDeviation = null)
        {
            reason = "";
            // NaN fails every comparison, so it is tested explicitly; tolerance <= 0 alone would
            // let it through.
            if (double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance <= 0.0 ||
                double.IsNaN(angleTolerance) || double.IsInfinity(angleTolerance) || angleTolerance <= 0.0)
            {
                reason = "模型公差无效。";
                return null;
            }
            // Writing !(x > 0.0) rejects NaN as well as zero and negatives.
            if (maximumFitDeviation.HasValue && (!(maximumFitDeviation.Value > 0.0) || double.IsInfinity(maximumFitDeviation.Value)))
            {
                reason = "拟合偏差必须为大于零的有限数值。";
                return null;
            }
            if (!original.IsValid || !original.IsManifold)
            {
                reason = "曲面无效或不是流形，未执行分割。";
                return null;
            }

            var pieces = new List<Brep>();
            var cuts = new List<Curve>();
            int splitFaceCount = 0, boundaryCount = 0, inferredCount = 0;
            try
            {
                // Planar faces come before curved ones. OrderBy is stable, so faces keep their
                // index order within each group, and that order sets the order of pieces.
                foreach (var face in original.Faces.OrderBy(f => f.IsPlanar(tolerance) ? 0 : 1))
                {
                    cancel?.Invoke();
                    // Each face is worked on as its own single-face Brep, and source is that
                    // copy's only face.
                    using (var single = face.DuplicateFace(false))
                    {
                    var source = single.Faces[0];
                        var faceCuts = new List<Curve>();
                        try
                        {
                        // Planar candidates get Direction -1 and a PlanarLine, so Covers never
                        // skips them and they are trimmed as lines, not iso-curves. Only Inferred,
                        // SupportLength and FitError from the planar result feed the ordering
                        // below.
                        var candidates = face.IsPlanar(tolerance)
                            ? PlanarFaceBoundaries.Find(face, tolerance, angleTolerance, cancel, maximumFitDeviation)
                                .Select(b => new Candidate
                                {
                                    Direction = -1,
                                    PlanarLine = b.Line,
                                    Point = b.Line.PointAt(0.5),
                                    Transverse = b.Line.UnitTangent,
                                    Boundary = new CurveStraightArcBoundary(0, new Interval(0, 0), b.Inferred, b.SupportLength, b.FitError, new Vector3d(), false)
                                })
                                .ToList()
                            : FindCandidates(source, tolerance, angleTolerance, cancel, maximumFitDeviation);
                        int faceAccepted = 0, faceInferred = 0;
                        // Measured boundaries come before inferred ones, then longer support and
                        // then smaller fit error. Stronger candidates place their cuts first, and
                        // weaker ones that fall on those cuts are then skipped by Covers.
                        foreach (var candidate in candidates
                            .OrderBy(c => c.Boundary.Inferred)
                            .ThenByDescending(c => c.Boundary.SupportLength)
                            .ThenBy(c => c.Boundary.FitError))
                        {
                            cancel?.Invoke();
                            // Coverage is tested against the face's own edges plus cuts already
                            // accepted on this face.
                            if (Covers(
                                source,
                                single.Edges.OfType<Curve>().Concat(faceCuts),
                                candidate,
                                tolerance,
                                angleTolerance))
                                continue;

                            int created = 0;
                            IEnumerable<Curve> trimmed;
                            if (candidate.PlanarLine.HasValue)
                                trimmed = PlanarFaceBoundaries.Trim(source, candidate.PlanarLine.Value, tolerance);
                            else
                                trimmed = source.TrimAwareIsoCurve(1 - candidate.Direction, candidate.Boundary.Parameter) ?? Array.Empty<Curve>();
                            foreach (var cut in trimmed)
                            {
                                // A trimmed piece is kept if it is valid, straight and longer than
                                // 2×tolerance. It is dropped when all three quarter points lie on
                                // existing edges, meaning it repeats an edge; pieces only partly
                                // on an edge are kept.
                                if (cut.IsValid && cut.IsLinear(tolerance) && cut.GetLength() > tolerance * 2.0 &&
                                    !new[] { 0.25, 0.5, 0.75 }.All(f =>
                                        single.Edges.Any(e => OnCurve(e, cut.PointAtNormalizedLength(f), tolerance * 2.0))))
                                {
                                    faceCuts.Add(cut);
                                    created++;
                                }
                                else cut.Dispose();
                            }
                            // A candidate counts as accepted only if at least one of its trimmed
                            // pieces survived.
                            if (created > 0)
                            {
                                faceAccepted++;
                                if (candidate.Boundary.Inferred) faceInferred++;
                            }
                        }
                        // The face is copied unchanged into pieces. continue leaves the using
                        // block, and the empty faceCuts leaves nothing for the finally block to
                        // dispose.
                        if (faceCuts.Count == 0)
                        {
                            pieces.Add(single.DuplicateBrep());
                            continue;
                        }

                        var split = source.Split(faceCuts, tolerance);
                        try
                        {
                            // A split that yields fewer than two faces did not cut anything, so it
                            // is treated as a failure.
                            if (split == null || !split.IsValid || !split.IsManifold || split.Faces.Count < 2)
                            {
                                reason = string.Format("第 {0} 个子面未能完成分割，原对象已保留。", face.FaceIndex + 1);
                                return null;
                            }
                            // The same two-level area rule as in SplitAndJoin, applied to this
                            // face alone.
                            double before = single.GetArea();
                            double actual = Math.Abs(split.GetArea() - before);
                            if (actual > AreaTolerance(before, tolerance) &&
                                (!face.IsPlanar(tolerance) ||
                                 actual > Math.Max(tolerance * tolerance * 10.0, before * 1e-6) ||
                                 !SameBoundary(single, new[] { split }, tolerance, cancel)))
                            {
                                reason = string.Format("第 {0} 个子面未通过面积守恒检查，原对象已保留。", face.FaceIndex + 1);
                                return null;
                            }

                            // Only naked edges of the pieces just added are gathered, so edges of
                            // other faces cannot satisfy the check below.
                            int first = pieces.Count;
                            foreach (var splitFace in split.Faces)
                                pieces.Add(splitFace.DuplicateFace(false));
                            var added = pieces.Skip(first).SelectMany(p => p.Edges.Where(e => e.Valence == EdgeAdjacency.Naked)).ToArray();
                            foreach (var cut in faceCuts)
                            {
                                foreach (double f in new[] { 0.25, 0.5, 0.75 })
                                {
                                    cancel?.Invoke();
                                    var point = cut.PointAtNormalizedLength(f);
                                    // Each quarter point must lie on exactly two naked edges, one
                                    // on each side of the new seam.
                                    if (added.Count(e => OnCurve(e, point, tolerance * 2.0)) != 2)
                                    {
                                        reason = string.Format("第 {0} 个子面的交界未形成成对分割边，原对象已保留。", face.FaceIndex + 1);
                                        return null;
                                    }
                                }
                            }
                            // Counters and cuts are updated only after every check has passed.
                            // faceCuts is cleared so the inner finally does not dispose cuts now
                            // held in cuts.
                            splitFaceCount++;
                            boundaryCount += faceAccepted;
                            inferredCount += faceInferred;
                            cuts.AddRange(faceCuts);
                            faceCuts.Clear();
                        }
                        finally
                        {
                            split?.Dispose();
                        }
                        }
                        finally
                        {
                            foreach (var cut in faceCuts)
                                cut.Dispose();
                        }
                    }
                }
                // No face needed a cut, so null is returned even though nothing failed; the
                // finally block disposes the copied pieces.
                if (splitFaceCount == 0)
                {
                    reason = "各子面均无需要新增分割的曲直交界，原对象保持不变。";
                    return null;
                }
                cancel?.Invoke();
                var result = new QzfgResult(pieces.ToArray(), cuts, splitFaceCount, boundaryCount, inferredCount);
                // Clearing and replacing the lists hands ownership to the result before the
                // finally block runs.
                pieces.Clear();
                cuts = new List<Curve>();
                return result;
            }
            finally
            {
                foreach (var piece in pieces)
                    piece.Dispose();
                foreach (var cut in cuts)
                    cut.Dispose();
            }
        }

        /// <summary>
        /// Direction is 0 or 1 for the iso direction a curved boundary was found in, and -1 for
        /// planar lines. Across is the parameter of the scanned iso-curve. Transverse holds the
        /// cut's line direction, which Covers compares against existing straight curves.
        /// </summary>
        private sealed class Candidate
        {
            public int Direction;
            public double Across;
            public CurveStraightArcBoundary Boundary;
            public Point3d Point;
            public Vector3d Transverse;
            public Line? PlanarLine;
        }

        /// <summary>
        /// Scans the mid iso-curve in each direction for curve-to-straight transitions. A
        /// transition is kept only if the crossing iso-curve at its parameter is a straight line
        /// and VerifySection finds a matching transition on that line's plane at 20% and 80%
        /// across.
        /// </summary>
        private static List<Candidate> FindCandidates(
            BrepFace face,
            double tolerance,
            double angleTolerance,
            Action cancel,
            double? maximumFitDeviation)
        {
            var candidates = new List<Candidate>();
            for (int direction = 0; direction < 2; direction++)
            {
                cancel?.Invoke();
                double across = face.Domain(1 - direction).Mid;
                using (var iso = face.IsoCurve(direction, across))
                {
                // An iso-curve that is wholly a line or wholly an arc has no transition to find.
                if (iso == null || iso.IsLinear(tolerance) || iso.TryGetArc(out _, tolerance)) continue;
                foreach (var boundary in CurveStraightArcBoundary.Find(iso, tolerance, angleTolerance, cancel, maximumFitDeviation))
                {
                    var point = iso.PointAt(boundary.Parameter);
                    var transverseSeed = boundary.Inferred ? boundary.StraightDirection : iso.TangentAt(boundary.Parameter);
                    using (var placed = face.IsoCurve(1 - direction, boundary.Parameter))
                    {
                        if (placed == null || !placed.IsLinear(tolerance)) continue;
                        var straight = placed.PointAtEnd - placed.PointAtStart;
                        if (!straight.Unitize()) continue;
                        // This removes the part of the seed along the line. For example, seed
                        // (1,1,0) and line (0,1,0) give (1,0,0). A seed parallel to the line
                        // leaves a zero vector, Unitize fails and the candidate is skipped. The
                        // plane with this normal contains the line.
                        var transverse = transverseSeed - transverseSeed * straight * straight;
                        if (!transverse.Unitize()) continue;
                        if (!VerifySection(face, direction, boundary, new Plane(point, transverse), tolerance, angleTolerance, cancel, maximumFitDeviation)) continue;
                        candidates.Add(new Candidate { Direction = direction, Across = across, Boundary = boundary, Point = point, Transverse = straight });
                    }
                }
                }
            }
            return candidates;
        }

        /// <summary>
        /// Needs a transition of the same kind (Inferred and ArcToArc equal) on both sampled
        /// sections, lying on the plane within tolerance, or within 10×tolerance for inferred ones.
        /// Either section lacking one rejects the candidate.
        /// </summary>
        private static bool VerifySection(
            BrepFace face,
            int direction,
            CurveStraightArcBoundary boundary,
            Plane plane,
            double tolerance,
            double angleTolerance,
            Action cancel,
            double? maximumFitDeviation)
        {
            foreach (double fraction in new[] { 0.2, 0.8 })
            {
                using (var section = face.IsoCurve(direction, face.Domain(1 - direction).ParameterAt(fraction)))
                {
                if (!CurveStraightArcBoundary.Find(section, tolerance, angleTolerance, cancel, maximumFitDeviation)
                    .Any(m => m.Inferred == boundary.Inferred && m.ArcToArc == boundary.ArcToArc &&
                              Math.Abs(plane.DistanceTo(section.PointAt(m.Parameter))) <= (boundary.Inferred ? tolerance * 10.0 : tolerance)))
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Planar candidates are never covered here, so only the edge check in Split can drop their
        /// cuts. A curve covers a candidate only if it is straight and within the angle limit of
        /// Transverse. It must also pass through the candidate point within 2×tolerance or, for
        /// inferred boundaries, cross the base iso-curve inside the boundary's search interval.
        /// </summary>
        private static bool Covers(
            BrepFace face,
            IEnumerable<Curve> curves,
            Candidate candidate,
            double tolerance,
            double angleTolerance)
        {
            if (candidate.Direction < 0) return false;
            foreach (var c in curves)
            {
                if (!c.IsLinear(tolerance)) continue;
                // The angle is capped at 2 degrees and floored at 1e-5 radians. With
                // angleTolerance 0.1 radians the cap applies, so |cos| must be at least about
                // 0.99939.
                if (Math.Abs(c.TangentAt(c.Domain.Mid) * candidate.Transverse) <
                    Math.Cos(Math.Max(1e-5, Math.Min(angleTolerance, 2.0 * Math.PI / 180.0))))
                    continue;
                if (OnCurve(c, candidate.Point, tolerance * 2.0)) return true;
                if (!candidate.Boundary.Inferred) continue;
                using (var baseIso = face.IsoCurve(candidate.Direction, candidate.Across))
                {
                    var inter = Intersection.CurveCurve(baseIso, c, tolerance, tolerance);
                    if (inter != null && inter.Any(h => h.IsPoint &&
                        candidate.Boundary.SearchInterval.IncludesParameter(h.ParameterA))) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// If the closest-point search fails, the point counts as not on the curve.
        /// </summary>
        private static bool OnCurve(Curve curve, Point3d point, double tolerance)
        {
            if (!curve.ClosestPoint(point, out double t)) return false;
            return curve.PointAt(t).DistanceTo(point) <= tolerance;
        }

        /// <summary>
        /// For example, tolerance 0.01 and area 1000 give max(0.001, 0.0001) = 0.001.
        /// </summary>
        private static double AreaTolerance(double area, double tolerance)
        {
            return Math.Max(tolerance * tolerance * 10.0, area * 1e-7);
        }

        /// <summary>
        /// Joins the naked edges of each side into loops and requires equal loop counts and a
        /// one-to-one match, each pair within tolerance at most. Matching is greedy, first unused
        /// match wins. A Brep with no naked edges yields no loops and so returns false.
        /// </summary>
        private static bool SameBoundary(Brep before, IEnumerable<Brep> after, double tolerance, Action cancel)
        {
            var oldEdges = before.DuplicateNakedEdgeCurves(true, true);
            var newEdges = after.SelectMany(b => b.DuplicateNakedEdgeCurves(true, true)).ToArray();
            Curve[] oldLoops = Array.Empty<Curve>(), newLoops = Array.Empty<Curve>();
            try
            {
                oldLoops = Curve.JoinCurves(oldEdges, tolerance) ?? Array.Empty<Curve>();
                newLoops = Curve.JoinCurves(newEdges, tolerance) ?? Array.Empty<Curve>();
                if (oldLoops.Length == 0 || oldLoops.Length != newLoops.Length) return false;
                var used = new HashSet<int>();
                foreach (var oldLoop in oldLoops)
                {
                    cancel?.Invoke();
                    int match = -1;
                    for (int i = 0; i < newLoops.Length; i++)
                        if (!used.Contains(i) && Curve.GetDistancesBetweenCurves(oldLoop, newLoops[i], tolerance * 0.01,
                                out double maximum, out _, out _, out _, out _, out _) && maximum <= tolerance)
                        { match = i; break; }
                    if (match < 0) return false;
                    used.Add(match);
                }
                return true;
            }
            finally
            {
                // Every edge and loop curve made here is disposed, whatever the outcome.
                foreach (var curve in oldEdges.Concat(newEdges).Concat(oldLoops).Concat(newLoops))
                    curve.Dispose();
            }
        }
    }
}
