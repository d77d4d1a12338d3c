/*
 * Reads a selection of curves as one open body path plus linear helper curves that mark where it
 * ends, and produces a single LpswPathSelection. TryRead first tries TryComposite, which takes one
 * open segment as the rail and treats every other segment as a connected helper outline. Failing
 * that, TryRead handles a two-curve selection, or joins the non-helper segments into a rail
 * between a pair of non-collinear lines. Every route splits curves with CurveSegments.Exact and
 * accepts only a single unambiguous candidate. It disposes the segments and rejected candidates,
 * and on success merges the candidate's exclusions into the caller's excluded set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace PathSection
{
    internal static class SelectedHelperRoles
    {
        /// <summary>
        /// Returns false with result null for fewer than two references, too few or too many
        /// segments, or zero or several interpretations; an ArgumentException thrown by
        /// TryComposite for an ambiguous composite reading is not caught and reaches the caller.
        /// </summary>
        internal static bool TryRead(RhinoDoc doc, ObjRef[] references, HashSet<Guid> excluded, out LpswPathSelection result)
        {
            result = null;
            if (references.Length < 2)
                return false;
            // connection is the gap allowed when joining segments or clearing helper endpoints:
            // ten times the model tolerance, floored at 1e-6, so a tolerance of 0.001 gives 0.01
            // and 1e-8 gives 1e-6.
            double tolerance = doc.ModelAbsoluteTolerance, connection = Math.Max(tolerance * 10.0, 1e-6);
            if (TryComposite(doc, references, excluded, out result))
                return true;
            var pieces = new List<Piece>(); var candidates = new List<LpswPathSelection>();
            try
            {
                // Grouping by ObjectId keeps only the first reference to each object, so picking a
                // curve twice adds no duplicate pieces; one object can still yield several pieces,
                // one per segment.
                foreach (var reference in references.GroupBy(r => r.ObjectId).Select(g => g.First()))
                {
                    var curve = reference.Curve();
                    if (curve != null && curve.IsValid)
                        foreach (var item in PathSection.Geometry.CurveSegments.Exact(curve, tolerance))
                            pieces.Add(new Piece { Source = reference.ObjectId, Curve = item });
                }
                // More than 128 segments is rejected before the pairwise helper search below,
                // which tests up to n(n-1)/2 pairs.
                if (pieces.Count < 2 || pieces.Count > 128)
                    return false;
                if (pieces.Count == 2)
                {
                    // With exactly two pieces, each linear piece is tried as the helper and the
                    // other as the body; if both are lines, both may qualify, which gives two
                    // candidates and a false return.
                    foreach (var helper in pieces.Where(p => p.Curve.IsLinear(tolerance * 0.1)))
                    {
                        // A point counts only if it meets the helper and lies more than connection
                        // from both helper endpoints, so it lands on the helper's interior rather
                        // than joining it end to end.
                        Func<Point3d, bool> touches = point => EndLimitFinder.TouchesEnd(helper.Curve, point, tolerance) && point.DistanceTo(helper.Curve.PointAtStart) > connection && point.DistanceTo(helper.Curve.PointAtEnd) > connection;
                        var body = pieces.First(p => !ReferenceEquals(p, helper));
                        // The open body must have exactly one end on the helper's interior,
                        // because both ends or neither fail the != test; no limits are set on this
                        // candidate.
                        if (!body.Curve.IsClosed && touches(body.Curve.PointAtStart) != touches(body.Curve.PointAtEnd))
                            candidates.Add(new LpswPathSelection(doc, body.Curve, new[] { body.Source }, new HashSet<Guid>(excluded)));
                    }
                    if (candidates.Count != 1)
                        return false;
                    // Clearing the list hands the chosen candidate to the caller, so the finally
                    // block below does not dispose it.
                    result = candidates[0]; candidates.Clear();
                    // Each candidate was built with its own copy of excluded, so only the accepted
                    // one adds entries to the caller's set.
                    excluded.UnionWith(result.Excluded);
                    return true;
                }
                // If every piece is open and they all join into one curve, the selection is a
                // plain path with no helper ends and is rejected; the joined curves are disposed
                // either way.
                if (pieces.All(p => !p.Curve.IsClosed))
                {
                    var whole = Curve.JoinCurves(pieces.Select(p => p.Curve), connection);
                    try { if (whole != null && whole.Length == 1) return false; }
                    finally { if (whole != null) foreach (var item in whole) item.Dispose(); }
                }
                var helpers = pieces.Where(p => p.Curve.IsLinear(tolerance * 0.1)).ToArray();
                // Every pair of linear pieces is tried as start and end helpers; a pair on one
                // line cannot bound both ends and is skipped.
                for (int a = 0; a < helpers.Length; a++)
                for (int b = a + 1; b < helpers.Length; b++)
                {
                    var first = helpers[a]; var second = helpers[b];
                    if (EndLimitFinder.SameLine(first.Curve, second.Curve, tolerance))
                        continue;
                    // All other pieces, including any extra lines, form the body and must join
                    // into one open rail.
                    var body = pieces.Where(p => !ReferenceEquals(p, first) && !ReferenceEquals(p, second)).ToArray();
                    bool TouchesAny(Curve line, Point3d point) { return EndLimitFinder.TouchesEnd(line, point, tolerance) && point.DistanceTo(line.PointAtStart) > connection && point.DistanceTo(line.PointAtEnd) > connection; }
                    var joined = Curve.JoinCurves(body.Select(p => p.Curve), connection);
                    if (joined == null)
                        continue;
                    try
                    {
                        if (joined.Length != 1 || joined[0].IsClosed) continue;
                        // The joined rail may run either way, so it is reversed when its tangent
                        // opposes the first body piece's tangent at that piece's midpoint, which
                        // keeps the rail in that piece's direction.
                        var rail = joined[0]; if (rail.ClosestPoint(body[0].Curve.PointAt(body[0].Curve.Domain.Mid), out double mid) && rail.TangentAt(mid) * body[0].Curve.TangentAt(body[0].Curve.Domain.Mid) < 0.0)
                            rail.Reverse();
                        // firstStart means first meets the rail start and second its end, and
                        // secondStart is the reverse; when both hold, first is taken as the start.
                        bool firstStart = EndLimitFinder.TouchesEnd(first.Curve, rail.PointAtStart, tolerance) && EndLimitFinder.TouchesEnd(second.Curve, rail.PointAtEnd, tolerance);
                        bool secondStart = EndLimitFinder.TouchesEnd(second.Curve, rail.PointAtStart, tolerance) && EndLimitFinder.TouchesEnd(first.Curve, rail.PointAtEnd, tolerance);
                        if (!firstStart && !secondStart)
                            continue;
                        var start = firstStart ? first : second; var end = firstStart ? second : first;
                        // At least one rail end must land on its helper's interior; a rail that
                        // only meets both helpers end to end is skipped.
                        if (!TouchesAny(start.Curve, rail.PointAtStart) && !TouchesAny(end.Curve, rail.PointAtEnd))
                            continue;
                        var candidate = new LpswPathSelection(doc, rail, body.Select(p => p.Source), new HashSet<Guid>(excluded));
                        // TrySetLimits decides whether the two helpers really limit the rail, with
                        // both helper sources passed to it; a rejected candidate is disposed at
                        // once.
                        if (candidate.TrySetLimits(start.Curve, end.Curve, new[] { first.Source, second.Source }, out _, true))
                            candidates.Add(candidate);
                        else
                            candidate.Dispose();
                    }
                    finally { foreach (var item in joined) item.Dispose(); }
                }
                if (candidates.Count != 1)
                    return false;
                result = candidates[0]; candidates.Clear();
                excluded.UnionWith(result.Excluded);
                return true;
            }
            finally
            {
                // The segment pieces created here are always disposed; candidates still in the
                // list are the ones not handed to the caller.
                foreach (var piece in pieces) piece.Curve.Dispose();
                foreach (var item in candidates) item.Dispose();
            }
        }

        /// <summary>
        /// Handles four or more segments where one open segment is the body and all the others form
        /// one connected helper outline whose lines touch the body's ends; it throws instead of
        /// returning false when several segments qualify.
        /// </summary>
        private static bool TryComposite(RhinoDoc doc, ObjRef[] references, HashSet<Guid> excluded, out LpswPathSelection result)
        {
            result = null;
            double tolerance = doc.ModelAbsoluteTolerance, connection = Math.Max(tolerance * 10.0, 1e-6);
            var pieces = new List<Piece>(); var candidates = new List<LpswPathSelection>();
            try
            {
                foreach (var reference in references.GroupBy(r => r.ObjectId).Select(g => g.First()))
                {
                    var curve = reference.Curve();
                    if (curve != null && curve.IsValid) foreach (var item in PathSection.Geometry.CurveSegments.Exact(curve, tolerance)) pieces.Add(new Piece { Source = reference.ObjectId, Curve = item });
                }
                if (pieces.Count < 4 || pieces.Count > 128)
                    return false;
                var whole = Curve.JoinCurves(pieces.Select(p => p.Curve), connection);
                // A selection that joins into one closed loop is rejected as a profile, not a path
                // with helpers.
                try { if (whole != null && whole.Length == 1 && whole[0].IsClosed) return false; }
                finally { if (whole != null) foreach (var item in whole) item.Dispose(); }
                // Each open segment is tried alone as the rail, so a body made of several segments
                // cannot be found by this route.
                foreach (var body in pieces)
                {
                    var rail = body.Curve;
                    if (rail.IsClosed)
                        continue;
                    var helpers = pieces.Where(p => !ReferenceEquals(p, body)).ToArray();
                    var linear = helpers.Where(p => p.Curve.IsLinear(tolerance * 0.1)).ToArray();
                    var start = linear.Where(p => EndLimitFinder.TouchesEnd(p.Curve, rail.PointAtStart, tolerance)).ToArray();
                    var end = linear.Where(p => EndLimitFinder.TouchesEnd(p.Curve, rail.PointAtEnd, tolerance)).ToArray();
                    // All linear helpers touching one end must lie on one line, and the two ends
                    // need different lines. For example, a start touching two collinear pieces and
                    // an end touching one other line passes.
                    if (start.Length == 0 || end.Length == 0 || start.Any(p => !EndLimitFinder.SameLine(p.Curve, start[0].Curve, tolerance)) || end.Any(p => !EndLimitFinder.SameLine(p.Curve, end[0].Curve, tolerance))
                        || EndLimitFinder.SameLine(start[0].Curve, end[0].Curve, tolerance))
                        continue;
                    // Near tests whether point lies within connection of the closest point on c.
                    Func<Curve, Point3d, bool> Near = (c, point) => { double t; return c.ClosestPoint(point, out t) && c.PointAt(t).DistanceTo(point) <= connection; };
                    // Flood fill: starting from the two end lines, each pass absorbs any helper
                    // whose endpoint is near a chain curve, or that passes near a chain curve's
                    // endpoint, until a pass adds nothing.
                    var chain = new List<Curve> { start[0].Curve, end[0].Curve };
                    var remaining = helpers.Select(p => p.Curve).ToList();
                    bool moved = true;
                    while (moved)
                    {
                        moved = false;
                        foreach (var span in remaining.ToArray())
                            if (chain.Any(c => Near(c, span.PointAtStart) || Near(c, span.PointAtEnd) || Near(span, c.PointAtStart) || Near(span, c.PointAtEnd)))
                            {
                                chain.Add(span); remaining.Remove(span); moved = true;
                            }
                    }
                    // A helper that is never reached is disconnected from the end lines, so this
                    // rail is rejected; the end lines themselves are in remaining but are absorbed
                    // at once.
                    if (remaining.Count != 0)
                        continue;
                    var candidate = new LpswPathSelection(doc, rail, new[] { body.Source }, new HashSet<Guid>(excluded));
                    // All other segments' sources go to TrySetLimits, so the whole helper outline
                    // is tied to the limits, not just the two end lines.
                    if (candidate.TrySetLimits(start[0].Curve, end[0].Curve, helpers.Select(p => p.Source), out _, true))
                        candidates.Add(candidate);
                    else
                        candidate.Dispose();
                }
                // Several qualifying rails make the roles ambiguous, and the error asks the user
                // to select only the complete body path; returning false instead would let TryRead
                // try its other readings.
                if (candidates.Count > 1)
                    throw new ArgumentException("所选路径和辅助轮廓存在多种角色解释，请只选择完整主体路径，再识别首尾辅助线。");
                if (candidates.Count != 1)
                    return false;
                result = candidates[0]; candidates.Clear();
                excluded.UnionWith(result.Excluded);
                return true;
            }
            finally
            {
                foreach (var piece in pieces) piece.Curve.Dispose();
                foreach (var item in candidates) item.Dispose();
            }
        }

        /// <summary>
        /// Pairs one segment curve with the id of its source object; several pieces share a Source
        /// when an object splits into segments.
        /// </summary>
        private sealed class Piece
        {
            internal Guid Source;
            internal Curve Curve;
        }
    }
}
