/*
 * Splits a selection of curves into independent section profiles and builds one combined profile
 * per group. Each selected curve is duplicated only to test connectivity. Pieces whose ends meet
 * within a widened tolerance are flood-filled into a group, while closed or multi-segment curves
 * stay alone. The original document objects of each group are passed to CurveChain.Combine, and
 * the result is added to the returned FixedSectionInput. The selected ids are then recorded in
 * excluded. The duplicates are disposed on every exit, and on failure the partial result is
 * disposed as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
namespace PathSection
{
    internal static class FixedSectionSelection
    {
        internal static FixedSectionInput Read(
            RhinoDoc doc,
            IEnumerable<ObjRef> selected,
            ICollection<Guid> excluded,
            double tolerance)
        {
            List<Curve> pieces = new List<Curve>();
            List<Guid> ids = new List<Guid>();
            HashSet<Guid> seenIds = new HashSet<Guid>();
            FixedSectionInput sections = new FixedSectionInput();
            try
            {
                foreach (ObjRef item in selected)
                {
                    // Null references and repeated object ids are skipped, so a curve picked twice
                    // counts once toward the 4096 limit.
                    if (item == null || !seenIds.Add(item.ObjectId)) continue;
                    if (pieces.Count >= 4096) throw new ArgumentException(
                        "所选剖面线段超过 4096 条，请分批生成。");
                    Curve source = item.Curve();
                    Curve piece = source == null ? null : source.DuplicateCurve();
                    // An invalid duplicate is disposed before throwing because it has not yet been
                    // added to pieces, so the finally block would not release it.
                    if (piece == null || !piece.IsValid)
                    {
                        if (piece != null) piece.Dispose();
                        throw new ArgumentException("所选剖面包含无效曲线，请检查选择。");
                    }
                    pieces.Add(piece);
                    ids.Add(item.ObjectId);
                }
                if (pieces.Count == 0) throw new ArgumentException("没有选中有效剖面。");

                // Endpoints match at ten times the model tolerance, with a floor of 1e-6. For a
                // tolerance of 0.001, ends up to 0.01 apart are joined.
                double joinTolerance = Math.Max(tolerance * 10.0, 0.000001);
                // A closed curve, or one with several segments, counts as a finished section. It
                // is never grouped with another piece, either as the current member or as a
                // candidate.
                bool[] complete = pieces.Select(IsWholeSection).ToArray();
                HashSet<int> remaining = new HashSet<int>(Enumerable.Range(0, pieces.Count));
                // Each unclaimed piece seeds a group. The inner loop walks the growing group list,
                // so pieces touching any member are pulled in transitively.
                for (int seed = 0; seed < pieces.Count; seed++)
                {
                    if (!remaining.Remove(seed)) continue;
                    List<int> group = new List<int> { seed };
                    for (int i = 0; i < group.Count; i++)
                    {
                        Curve current = pieces[group[i]];
                        if (complete[group[i]]) continue;
                        // remaining is copied because matched candidates are removed from it
                        // inside the loop.
                        foreach (int candidate in remaining.ToArray())
                        {
                            Curve other = pieces[candidate];
                            if (complete[candidate] ||
                                (current.PointAtStart.DistanceTo(other.PointAtStart) > joinTolerance &&
                                 current.PointAtStart.DistanceTo(other.PointAtEnd) > joinTolerance &&
                                 current.PointAtEnd.DistanceTo(other.PointAtStart) > joinTolerance &&
                                 current.PointAtEnd.DistanceTo(other.PointAtEnd) > joinTolerance))
                            {
                                continue;
                            }
                            remaining.Remove(candidate);
                            group.Add(candidate);
                        }
                    }
                    // The check runs before a group is added, so 32 groups are allowed and the
                    // 33rd fails.
                    if (sections.Curves.Count >= 32)
                        throw new ArgumentException("一次最多生成 32 个独立剖面，请分批选择。");
                    // Sorting restores selection order within the group.
                    group.Sort();
                    if (group.Count > 1)
                    {
                        Point3d[] ends = group.SelectMany(i => new[]
                        {
                            pieces[i].PointAtStart, pieces[i].PointAtEnd
                        }).ToArray();
                        // An endpoint shared by more than two ends, itself included, marks a
                        // branch. For example, three open pieces meeting at one point give a count
                        // of 3 and are rejected because the chain would be ambiguous.
                        foreach (Point3d end in ends)
                            if (ends.Count(other => other.DistanceTo(end) <= joinTolerance) > 2)
                                throw new ArgumentException(
                                    "所选剖面存在端点分叉，无法确定各剖面；请分别选择完整剖面。");
                    }
                    // Fresh references to the original document objects are built instead of
                    // passing the duplicates, and they are disposed after the combine call even if
                    // it throws.
                    ObjRef[] refs = group.Select(i =>
                        new ObjRef(doc.Objects.FindId(ids[i]))).ToArray();
                    try
                    {
                        int ignored;
                        HashSet<Guid> consumed;
                        sections.Curves.Add(CurveChain.Combine(doc, refs, excluded, tolerance,
                            false, "剖面", out ignored, out consumed, false));
                    }
                    finally
                    {
                        foreach (ObjRef item in refs) item.Dispose();
                    }
                }
                // Ids are added to excluded, without duplicates, only after every group has
                // combined.
                foreach (Guid id in ids)
                    if (!excluded.Contains(id)) excluded.Add(id);
                return sections;
            }
            catch
            {
                // On any failure, profiles that were already combined are released before the
                // exception propagates.
                sections.Dispose();
                throw;
            }
            finally
            {
                foreach (Curve curve in pieces) curve.Dispose();
            }
        }

        /// <summary>
        /// Returns true for closed curves, or for curves whose DuplicateSegments yields more than
        /// one segment. The temporary segments are always disposed.
        /// </summary>
        private static bool IsWholeSection(Curve curve)
        {
            if (curve.IsClosed) return true;
            Curve[] segments = curve.DuplicateSegments();
            try { return segments != null && segments.Length > 1; }
            finally
            {
                if (segments != null)
                    foreach (Curve segment in segments) segment.Dispose();
            }
        }
    }
}
