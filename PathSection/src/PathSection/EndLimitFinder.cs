/*
 * Finds the two straight helper lines that cap a path's ends and builds the path that runs between
 * them. Helpers come from one of two places. TryFind scans the document's curve objects for flat
 * lines that cross each path end, merging lines that lie on the same infinite line. TryGetPathEnds
 * instead reads the path's own straight first and last spans as the helpers. FixedPath tries both:
 * if both succeed it refuses to guess, otherwise it extends the path by the found lines or keeps
 * it as drawn. Every curve handed out is a fresh copy that the caller must dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using PathSection.Geometry;

namespace PathSection;

internal static class EndLimitFinder
{
    internal static Curve? FixedPath(RhinoDoc document, Curve path,
        ICollection<Guid> excluded)
    {
        return FixedPath(document, path, excluded, null);
    }

    /// <summary>
    /// The callback gets the two limit lines just before they are disposed, so a receiver that
    /// keeps them must duplicate them.
    /// </summary>
    internal static Curve? FixedPath(RhinoDoc document, Curve path,
        ICollection<Guid> excluded, Action<Curve, Curve>? resolvedLimits)
    {
        // The automatic check rejects paths whose straight end spans meet the rest tangentially,
        // so an ordinary bent path is not read as carrying its own helpers.
        bool strictGeometry = TryGetPathEnds(path, document.ModelAbsoluteTolerance,
            out Curve? geometryRail, out Curve? geometryFirst,
            out Curve? geometrySecond, automatic: true);
        using (geometryRail)
        using (geometryFirst)
        using (geometrySecond)
        {
        bool found = TryFind(document, path, excluded, out Curve? foundFirst,
            out Curve? foundSecond, out _, out string reason, out _);
        // Both readings succeeding is ambiguous, so this throws. The found lines are disposed here
        // because the using blocks below have not yet taken them.
        if (strictGeometry && found)
        {
            foundFirst?.Dispose();
            foundSecond?.Dispose();
            throw new ArgumentException("首末段和外接线均可能是辅助线，请明确首末段或整条路径的角色。");
        }
        if (found)
        {
            using (foundFirst)
            using (foundSecond)
            {
                resolvedLimits?.Invoke(foundFirst!, foundSecond!);
                // Found lines lie outside the path, so the path is lengthened to reach them.
                return WithLimits(path, foundFirst!, foundSecond!);
            }
        }
        if (strictGeometry)
        {
            resolvedLimits?.Invoke(geometryFirst!, geometrySecond!);
            // The helpers are already the path's end spans, so the path needs no extension.
            return path.DuplicateCurve();
        }
        // Neither reading worked; TryFind's message says which end failed.
        throw new ArgumentException(reason);
        }
    }

    /// <summary>
    /// Each end gains a segment from the path end to the helper endpoint farther from it. Example:
    /// first helper (0,0)–(0,10) and path start (0,1) give distances 1 and 9, so the start segment
    /// runs (0,10)→(0,1). The result is start segment, path, finish segment; if any append fails,
    /// the partial polycurve is disposed and an exception is thrown.
    /// </summary>
    internal static Curve WithLimits(Curve path, Curve first, Curve second)
    {
        Point3d Far(Curve line, Point3d end) =>
            line.PointAtStart.DistanceTo(end) > line.PointAtEnd.DistanceTo(end)
                ? line.PointAtStart : line.PointAtEnd;
        using LineCurve start = new(Far(first, path.PointAtStart), path.PointAtStart);
        using LineCurve finish = new(path.PointAtEnd, Far(second, path.PointAtEnd));
        PolyCurve result = new();
        if (!result.Append(start) || !result.Append(path) || !result.Append(finish))
        {
            result.Dispose();
            throw new ArgumentException("首尾辅助线无法连接所选路径，请检查端部线位置。");
        }
        return result;
    }

    /// <summary>
    /// The line must be valid, open, straight to a tenth of the tolerance and longer than the
    /// tolerance. Its bounding box must sit within tolerance of z = 0, and its closest point must
    /// be within max(10×tolerance, 1e-6) of the end. With tolerance 0.01, that reach is 0.1.
    /// </summary>
    internal static bool TouchesEnd(Curve line, Point3d end, double tolerance)
    {
        if (line is null || !line.IsValid || line.IsClosed ||
            !line.IsLinear(tolerance * 0.1) || line.GetLength() <= tolerance)
            return false;
        var box = line.GetBoundingBox(true);
        return Math.Abs(box.Min.Z) <= tolerance &&
               Math.Abs(box.Max.Z) <= tolerance &&
               line.ClosestPoint(end, out double t) &&
               line.PointAt(t).DistanceTo(end) <= Math.Max(tolerance * 10, 1e-6);
    }

    internal static bool IsTransverse(Curve line, Point3d end, Vector3d tangent,
        double tolerance)
    {
        if (!TouchesEnd(line, end, tolerance))
            return false;
        Vector3d direction = line.PointAtEnd - line.PointAtStart;
        // Crossing the line direction with Z gives its in-plane normal, and the dot with the unit
        // tangent is the sine of the angle between line and path. At least 0.05 means the line is
        // roughly 2.9° or more off parallel.
        return direction.Unitize() && tangent.Unitize() &&
               Math.Abs(Vector3d.CrossProduct(direction, Vector3d.ZAxis) * tangent) >=
               0.05;
    }

    internal static bool TryGetPathEnds(Curve path, double tolerance,
        out Curve? rail, out Curve? first, out Curve? second)
    {
        return TryGetPathEnds(path, tolerance, out rail, out first, out second,
            automatic: false);
    }

    /// <summary>
    /// Success requires at least three exact segments, with straight first and last ones and inner
    /// ones that join into a single rail. The rail and the two end copies then belong to the
    /// caller.
    /// </summary>
    internal static bool TryGetPathEnds(Curve path, double tolerance,
        out Curve? rail, out Curve? first, out Curve? second, bool automatic)
    {
        // True when two joint tangents point the same way within 1e-8 after unitizing, i.e. the
        // joint is smooth.
        bool Continues(Vector3d before, Vector3d after)
        {
            if (!before.Unitize() || !after.Unitize()) return false;
            return (before - after).Length <= 1e-8;
        }
        // Cleared first so every false return leaves all outputs null.
        rail = first = second = null;
        if (path is null || !path.IsValid || path.IsClosed) return false;
        Curve[] parts = CurveSegments.Exact(path, tolerance);
        try
        {
            if (parts.Length < 3 || !parts[0].IsLinear(tolerance * .1) ||
                !parts[parts.Length - 1].IsLinear(tolerance * .1)) return false;
            if (automatic && (Continues(parts[0].TangentAtEnd,
                parts[1].TangentAtStart) || Continues(
                parts[parts.Length - 2].TangentAtEnd, parts[parts.Length - 1].TangentAtStart)))
            {
                // An ordinary bent path is not terminal limits just because its
                // first and last spans are straight. Terminal helpers are
                // discontinuous only with their adjacent modelled path part.
                return false;
            }
            // The inner spans are passed without copying; they are the same curves, which the
            // finally block disposes after the join.
            Curve[]? joined = Curve.JoinCurves(parts.Skip(1).Take(parts.Length - 2), tolerance);
            if (joined is null) return false;
            // More than one joined piece means the inner spans are not one connected rail; the
            // pieces are released before failing.
            if (joined.Length != 1)
            {
                foreach (var item in joined) item.Dispose();
                return false;
            }
            rail = joined[0]; first = parts[0].DuplicateCurve();
            second = parts[parts.Length - 1].DuplicateCurve();
            return true;
        }
        finally { foreach (var item in parts) item.Dispose(); }
    }

    /// <summary>
    /// Returns an empty array for any curve not lying within tolerance of z = 0. Otherwise it
    /// splits the curve into its segments, falling back to a copy of the whole curve when splitting
    /// yields nothing. It keeps only open, straight segments longer than the tolerance and disposes
    /// the rest. The caller owns what is returned.
    /// </summary>
    internal static Curve[] HelperSegments(Curve curve, double tolerance)
    {
        if (curve is null || !curve.IsValid)
            return Array.Empty<Curve>();
        var box = curve.GetBoundingBox(true);
        if (Math.Abs(box.Min.Z) > tolerance || Math.Abs(box.Max.Z) > tolerance)
            return Array.Empty<Curve>();
        var pieces = curve.DuplicateSegments();
        if (pieces is null || pieces.Length == 0)
            pieces = new[] { curve.DuplicateCurve() };
        var lines = new List<Curve>();
        foreach (var piece in pieces)
        {
            if (!piece.IsClosed && piece.IsLinear(tolerance * 0.1) &&
                piece.GetLength() > tolerance)
                lines.Add(piece);
            else
                piece.Dispose();
        }
        return lines.ToArray();
    }

    internal static bool TryFind(RhinoDoc document, Curve path,
        ICollection<Guid> excluded, out Curve? first, out Curve? second,
        out Guid[] sourceIds, out string message)
    {
        return TryFind(document, path, excluded, out first, out second, out sourceIds,
            out message, out _);
    }

    /// <summary>
    /// Gathers straight pieces of selectable curve objects not in the excluded set, skipping pieces
    /// that coincide with a straight span of the path itself. Success needs exactly one distinct
    /// line across each end (see IsTransverse), and the two must differ. hasCandidates reports
    /// whether any such line touched either end.
    /// </summary>
    internal static bool TryFind(RhinoDoc document, Curve path,
        ICollection<Guid> excluded, out Curve? first, out Curve? second,
        out Guid[] sourceIds, out string message, out bool hasCandidates)
    {
        first = second = null;
        sourceIds = Array.Empty<Guid>();
        double tolerance = document.ModelAbsoluteTolerance;
        var candidates = new List<Candidate>();
        var spans = CurveSegments.Exact(path, tolerance);
        try
        {
            // A candidate whose endpoints match a straight path span's endpoints, in either
            // direction, is that span itself and is not a helper.
            bool OnPath(Curve curve)
            {
                return spans.Any(span =>
                    span.IsLinear(tolerance * .1) && (
                    (curve.PointAtStart.DistanceTo(span.PointAtStart) <= tolerance &&
                     curve.PointAtEnd.DistanceTo(span.PointAtEnd) <= tolerance) ||
                    (curve.PointAtStart.DistanceTo(span.PointAtEnd) <= tolerance &&
                     curve.PointAtEnd.DistanceTo(span.PointAtStart) <= tolerance)));
            }
            foreach (RhinoObject item in document.Objects)
            {
                // Already-selected objects still qualify, but objects the layer state makes
                // unselectable are skipped.
                if (item is not CurveObject curveObject || excluded.Contains(item.Id) ||
                    !item.IsSelectable(true, true, false, false))
                    continue;
                foreach (Curve line in HelperSegments(curveObject.CurveGeometry, tolerance))
                {
                    // Pieces not kept are disposed at once; kept ones are owned by candidates and
                    // released in the second finally.
                    if (OnPath(line)) { line.Dispose(); continue; }
                    var candidate = new Candidate { Curve = line };
                    candidate.Ids.Add(item.Id);
                    candidates.Add(candidate);
                }
            }
        }
        finally { foreach (Curve span in spans) span.Dispose(); }

        try
        {
            var startMatches = AtEnd(candidates, path.PointAtStart,
                path.TangentAtStart, tolerance);
            var endMatches = AtEnd(candidates, path.PointAtEnd, path.TangentAtEnd,
                tolerance);
            hasCandidates = startMatches.Count != 0 || endMatches.Count != 0;
            // Each end needs exactly one merged match. For one start match and two end matches,
            // the message reports the start as found and the end as having several candidates.
            if (startMatches.Count != 1 || endMatches.Count != 1)
            {
                string Describe(int count) => count switch
                {
                    1 => "已找到", 0 => "未找到", _ => "有多条候选"
                };
                message = $"首尾辅助线未能唯一识别（路径起端：{Describe(startMatches.Count)}；末端：{Describe(endMatches.Count)}），请补选两条辅助直线。";
                return false;
            }
            // One line crossing both ends, as across a U-shaped path, cannot serve as both limits.
            if (SameLine(startMatches[0].Curve, endMatches[0].Curve, tolerance))
            {
                message = "路径两端对应到同一条线，请补选两条不同的首尾辅助线。";
                return false;
            }
            // Copies are returned because every candidate curve, including those referenced by the
            // matches, is disposed in the finally block.
            first = startMatches[0].Curve.DuplicateCurve();
            second = endMatches[0].Curve.DuplicateCurve();
            // Ids of all collinear pieces merged into each match are combined, with duplicates
            // removed.
            sourceIds = startMatches[0].Ids.Concat(endMatches[0].Ids).Distinct().ToArray();
            message = "已自动识别首尾辅助线（橙色高亮），无需手选；可在预览中重选。";
            return true;
        }
        finally { foreach (var item in candidates) item.Curve.Dispose(); }
    }

    /// <summary>
    /// A representative line plus the ids of every document object that contributed a piece on the
    /// same line.
    /// </summary>
    private sealed class Candidate
    {
        internal Curve Curve = null!;
        internal readonly HashSet<Guid> Ids = new();
    }

    /// <summary>
    /// Transverse lines touching the endpoint are grouped by SameLine. Each group keeps its longest
    /// piece as the representative and gathers all source ids. The representatives are the
    /// candidate curves themselves, not copies.
    /// </summary>
    private static List<Candidate> AtEnd(IEnumerable<Candidate> objects,
        Point3d endpoint, Vector3d tangent, double tolerance)
    {
        var matches = new List<Candidate>();
        foreach (var item in objects)
        {
            Curve curve = item.Curve;
            if (!IsTransverse(curve, endpoint, tangent, tolerance))
                continue;
            var existing = matches.FirstOrDefault(
                c => SameLine(c.Curve, curve, tolerance));
            if (existing is null)
            {
                existing = new Candidate { Curve = curve };
                matches.Add(existing);
            }
            else if (curve.GetLength() > existing.Curve.GetLength())
            {
                existing.Curve = curve;
            }
            existing.Ids.UnionWith(item.Ids);
        }
        return matches;
    }

    /// <summary>
    /// Checks the infinite lines, not the segments: the directions must be parallel within 1e-9,
    /// and b's start must lie within tolerance of a's line. Example: (0,0)–(10,0) and
    /// (20,0.005)–(30,0.005) with tolerance 0.01 count as the same line.
    /// </summary>
    internal static bool SameLine(Curve a, Curve b, double tolerance)
    {
        Vector3d du = a.PointAtEnd - a.PointAtStart;
        Vector3d dv = b.PointAtEnd - b.PointAtStart;
        du.Unitize(); dv.Unitize();
        return Vector3d.CrossProduct(du, dv).Length <= 1e-9 &&
               Vector3d.CrossProduct(b.PointAtStart - a.PointAtStart,
                   du).Length <= tolerance;
    }
}
