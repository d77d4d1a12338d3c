/*
 * Turns one or more user-selected curves into a single curve, and can grow a single pick along
 * touching curves in the document that share its draw colour. Combine duplicates each distinct,
 * valid selected curve. When growth is allowed and exactly one piece with a known colour was
 * picked, Grow repeatedly adds a neighbour at an open end, but only when exactly one candidate
 * touches that end. A fork, or a chain that closes into a loop, reverts to the picked piece.
 * Pieces are joined within ten times the tolerance, with a floor of 1e-6. Working duplicates are
 * disposed in finally blocks, so only the returned curve passes to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input.Custom;

namespace PathSection
{
    internal static class CurveChain
    {
        /// <summary>
        /// Short form with no document and no growth, so the result is the plain join of the
        /// selection; the consumed ids are discarded.
        /// </summary>
        internal static Curve Combine(GetObject getObject, double tolerance, string label, out int pieceCount)
        {
            return Combine(null, getObject, null, tolerance, false, label, out pieceCount, out _);
        }

        /// <summary>
        /// Copies the picked object references out of the GetObject in pick order, then hands them
        /// to the main overload.
        /// </summary>
        internal static Curve Combine(
            RhinoDoc doc,
            GetObject getObject,
            ICollection<Guid> excludeIds,
            double tolerance,
            bool growNeighbours,
            string label,
            out int pieceCount,
            out HashSet<Guid> consumedIds,
            bool preserveDirection = false)
        {
            List<ObjRef> selected = new List<ObjRef>();
            for (int i = 0; i < getObject.ObjectCount; i++)
            {
                selected.Add(getObject.Object(i));
            }
            return Combine(
                doc,
                selected,
                excludeIds,
                tolerance,
                growNeighbours,
                label,
                out pieceCount,
                out consumedIds,
                preserveDirection);
        }

        /// <summary>
        /// The returned curve belongs to the caller; pieceCount counts pieces before joining, and
        /// consumedIds lists the document objects that went into the result.
        /// </summary>
        internal static Curve Combine(
            RhinoDoc doc,
            IEnumerable<ObjRef> selected,
            ICollection<Guid> excludeIds,
            double tolerance,
            bool growNeighbours,
            string label,
            out int pieceCount,
            out HashSet<Guid> consumedIds,
            bool preserveDirection = false)
        {
            List<Curve> pieces = new List<Curve>();
            consumedIds = new HashSet<Guid>();
            HashSet<Guid> used = new HashSet<Guid>();
            // The colour role is taken from the first valid piece only and is later used to filter
            // candidates during growth.
            CurveRole role = default;
            bool hasRole = false;

            try
            {
                foreach (ObjRef objRef in selected)
                {
                    // Picking the same object twice counts it once, because ids already added are
                    // skipped.
                    if (objRef is null || used.Contains(objRef.ObjectId))
                    {
                        continue;
                    }
                    // A duplicate is used so that disposing working pieces never touches the
                    // document's own geometry.
                    Curve piece = objRef.Curve()?.DuplicateCurve();
                    if (piece is null || !piece.IsValid)
                    {
                        piece?.Dispose();
                        continue;
                    }
                    pieces.Add(piece);
                    used.Add(objRef.ObjectId);
                    consumedIds.Add(objRef.ObjectId);
                    if (!hasRole)
                    {
                        role = CurveRole.From(doc, objRef.Object());
                        hasRole = true;
                    }
                }

                if (pieces.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"{label}没有选中有效的曲线。");
                }

                // Growth runs only with a document, exactly one valid piece, and a pick whose draw
                // colour could be resolved.
                if (growNeighbours && doc is not null
                    && pieces.Count == 1 && hasRole && role.CanGrow)
                {
                    Grow(doc, pieces, used, excludeIds, role, tolerance, out bool ambiguous);
                    // Grow adds every neighbour it took to the shared used set, so those ids are
                    // copied into consumedIds here.
                    foreach (Guid id in used)
                    {
                        consumedIds.Add(id);
                    }
                    // 自动延伸不能把一条曲线悄悄替换成另一条。遇到岔路或
                    // 环线时回到用户刚选中的那一段。
                    if (ambiguous
                        || (pieces.Count > 1
                            && OpenEnds(pieces,
                                Math.Max(tolerance * 10.0, 1e-6)).Count == 0))
                    {
                        // Walking down from the last index to 1 disposes every grown neighbour and
                        // keeps index 0, which is the piece the user picked; consumedIds is then
                        // rebuilt from the selection alone.
                        for (int extra = pieces.Count - 1; extra > 0; extra--)
                        {
                            pieces[extra].Dispose();
                            pieces.RemoveAt(extra);
                        }
                        consumedIds.Clear();
                        foreach (ObjRef objRef in selected)
                        {
                            if (objRef is not null)
                            {
                                consumedIds.Add(objRef.ObjectId);
                            }
                        }
                        RhinoApp.WriteLine(
                            ambiguous
                                ? "相邻同色路径存在分叉，已保留所选路径；如需包含其他段，请显式多选。"
                                : "相邻同色线形成闭环，已保留所选路径；如需包含其他段，请显式多选。");
                    }
                }

                // This is counted before joining; for example, one pick grown by two neighbours
                // reports 3 even though a single curve is returned.
                pieceCount = pieces.Count;
                if (pieces.Count == 1)
                {
                    Curve single = pieces[0];
                    pieces.Clear();   // 所有权转交调用者
                    return single;
                }

                // Worked example: a tolerance of 0.001 joins within 0.01, while a tolerance of 0
                // still joins within 1e-6.
                double joinTolerance = Math.Max(tolerance * 10.0, 1e-6);
                Curve[] joined = Curve.JoinCurves(pieces, joinTolerance);
                if (joined is null || joined.Length == 0)
                {
                    throw new InvalidOperationException(
                        $"{label}无法识别成一条曲线。");
                }
                // More than one joined curve means a gap or fork; joined curves are disposed
                // unless they are one of the original pieces, which the finally block disposes, so
                // no curve is disposed twice.
                if (joined.Length > 1)
                {
                    DisposeJoinedExceptOriginals(joined, pieces);
                    throw new InvalidOperationException(
                        $"{label}共 {pieces.Count} 段，只能认成 "
                        + $"{joined.Length} 段：请检查是否有断口或分叉。");
                }
                Curve result = joined[0];
                if (growNeighbours || preserveDirection)
                {
                    // 连接结果的方向与第一段保持一致。只翻转方向，不改几何。
                    Curve first = pieces[0];
                    // The midpoint of the first piece is projected onto the joined curve and the
                    // two tangents are compared by dot product; tangents (1,0,0) and (-1,0,0) give
                    // -1, so the result is reversed.
                    double firstParameter = first.Domain.Mid;
                    if (result.ClosestPoint(
                            first.PointAt(firstParameter), out double parameter)
                        && result.TangentAt(parameter)
                           * first.TangentAt(firstParameter) < 0.0)
                    {
                        result.Reverse();
                    }
                }
                pieces.Remove(result);   // 避免 finally 时把结果自己释放掉
                return result;
            }
            finally
            {
                // Runs on success and on every exception, so any piece still in the list is
                // released.
                foreach (Curve piece in pieces)
                {
                    piece.Dispose();
                }
            }
        }

        /// <summary>
        /// Before adding anything, any open end touched by two or more candidates marks the pick as
        /// ambiguous. A dry-run walk that would close a loop also marks it ambiguous. Otherwise
        /// each round takes the first open end that has exactly one neighbour, adds that neighbour
        /// and starts again. Usedids is the caller's set and is mutated here.
        /// </summary>
        private static void Grow(
            RhinoDoc doc,
            List<Curve> pieces,
            HashSet<Guid> usedIds,
            ICollection<Guid> excludeIds,
            CurveRole role,
            double tolerance,
            out bool ambiguous)
        {
            ambiguous = false;
            double endpointTolerance = Math.Max(tolerance * 10.0, 1e-6);
            // A copy is made so the caller's exclusion list is never modified; helper lines
            // rejected by ReserveEndHelpers are added to this copy.
            HashSet<Guid> excluded = excludeIds is null
                ? new HashSet<Guid>()
                : new HashSet<Guid>(excludeIds);
            excluded.UnionWith(usedIds);

            foreach (Point3d openEnd in OpenEnds(pieces, endpointTolerance))
            {
                List<Neighbour> candidates = FindNeighbours(
                    doc, usedIds, excluded, role, openEnd, endpointTolerance);
                bool shared = candidates.Count > 1;
                DisposeCandidates(candidates);
                if (shared)
                {
                    ambiguous = true;
                    return;
                }
            }
            if (ClosesSameRoleChain(
                    doc, pieces[0], usedIds, excluded, role, endpointTolerance))
            {
                ambiguous = true;
                return;
            }
            // Transverse helper lines are rejected before the first round, and again at the start
            // of each round, because every added piece brings new open ends.
            ReserveEndHelpers(
                doc, pieces, usedIds, excluded, role, endpointTolerance, tolerance);

            const int maximumPieces = 256;
            for (int added = 0; added < maximumPieces; added++)
            {
                ReserveEndHelpers(
                    doc, pieces, usedIds, excluded, role, endpointTolerance, tolerance);
                List<Point3d> ends = OpenEnds(pieces, endpointTolerance);

                bool extended = false;
                foreach (Point3d end in ends)
                {
                    List<Neighbour> neighbours = FindNeighbours(
                        doc, usedIds, excluded, role, end, endpointTolerance);
                    if (neighbours.Count > 1)
                    {
                        ambiguous = true;
                        DisposeCandidates(neighbours);
                        return;
                    }
                    if (neighbours.Count == 1)
                    {
                        Neighbour neighbour = neighbours[0];
                        // The neighbour's duplicate now belongs to pieces, and Combine either
                        // returns it or disposes it.
                        pieces.Add(neighbour.Curve);
                        usedIds.Add(neighbour.Id);
                        extended = true;
                        break;
                    }
                }
                // No open end has a single candidate, which is the normal end of growth.
                if (!extended)
                {
                    return;
                }
            }
            // Reached only after 256 neighbours have been added without running out of candidates.
            throw new InvalidOperationException(
                "相邻路径超过自动识别上限，请显式选择需要的路径段。");
        }

        /// <summary>
        /// Closed pieces contribute no ends. An endpoint counts as open only when no other
        /// endpoint, of any piece, lies within tolerance. For example, A (0,0)-(1,0) and B
        /// (1,0)-(2,0) leave the open ends (0,0) and (2,0). The check compares every pair of
        /// endpoints.
        /// </summary>
        private static List<Point3d> OpenEnds(
            List<Curve> pieces, double tolerance)
        {
            List<Point3d> ends = new List<Point3d>(pieces.Count * 2);
            foreach (Curve piece in pieces)
            {
                if (!piece.IsClosed)
                {
                    ends.Add(piece.PointAtStart);
                    ends.Add(piece.PointAtEnd);
                }
            }
            List<Point3d> openEnds = new List<Point3d>();
            for (int i = 0; i < ends.Count; i++)
            {
                bool shared = false;
                for (int j = 0; j < ends.Count; j++)
                {
                    if (i != j && ends[i].DistanceTo(ends[j]) <= tolerance)
                    {
                        shared = true;
                        break;
                    }
                }
                if (!shared)
                {
                    openEnds.Add(ends[i]);
                }
            }
            return openEnds;
        }

        /// <summary>
        /// Simulates growth on its own duplicate of the seed with a private used set. It returns
        /// true only when the chain reaches zero open ends. A fork, a dead end or 256 additions all
        /// return false.
        /// </summary>
        private static bool ClosesSameRoleChain(
            RhinoDoc doc,
            Curve seed,
            HashSet<Guid> seedIds,
            HashSet<Guid> excluded,
            CurveRole role,
            double tolerance)
        {
            // A duplicate is used so that disposing the trial chain in the finally block leaves
            // the real first piece intact.
            List<Curve> chain = new List<Curve> { seed.DuplicateCurve() };
            HashSet<Guid> used = new HashSet<Guid>(seedIds);
            try
            {
                const int maximumPieces = 256;
                for (int count = 0; count < maximumPieces; count++)
                {
                    List<Point3d> openEnds = OpenEnds(chain, tolerance);
                    if (openEnds.Count == 0)
                    {
                        return true;
                    }
                    bool extended = false;
                    foreach (Point3d end in openEnds)
                    {
                        List<Neighbour> candidates = FindNeighbours(
                            doc, used, excluded, role, end, tolerance);
                        if (candidates.Count > 1)
                        {
                            DisposeCandidates(candidates);
                            return false;
                        }
                        if (candidates.Count == 1)
                        {
                            chain.Add(candidates[0].Curve);
                            used.Add(candidates[0].Id);
                            extended = true;
                            break;
                        }
                    }
                    if (!extended)
                    {
                        return false;
                    }
                }
                return false;
            }
            finally
            {
                foreach (Curve curve in chain)
                {
                    curve.Dispose();
                }
            }
        }

        /// <summary>
        /// Scans open, straight, selectable curves that are not already used or excluded. A line
        /// that EndLimitFinder.IsTransverse reports as crossing a piece at one of its open ends is
        /// added to the shared excluded set, so FindNeighbours can no longer pick it. It is spared
        /// only if it has the same colour, one of its endpoints touches that end, and its far
        /// endpoint has at least one further neighbour.
        /// </summary>
        private static void ReserveEndHelpers(
            RhinoDoc doc,
            List<Curve> pieces,
            HashSet<Guid> usedIds,
            HashSet<Guid> excluded,
            CurveRole role,
            double endpointTolerance,
            double tolerance)
        {
            foreach (RhinoObject rhinoObject in doc.Objects)
            {
                if (rhinoObject is not CurveObject curveObject
                    || usedIds.Contains(rhinoObject.Id)
                    || excluded.Contains(rhinoObject.Id)
                    || !rhinoObject.IsSelectable(true, true, false, false))
                {
                    continue;
                }
                Curve candidate = curveObject.CurveGeometry;
                if (candidate is null || !candidate.IsValid
                    || candidate.IsClosed || !candidate.IsLinear(tolerance * 0.1))
                {
                    continue;
                }

                // 与开放端横向相交的直线默认排除；只有同色、端点相接且远端
                // 仍能继续延伸的直线才保留为候选。
                foreach (Point3d end in OpenEnds(pieces, endpointTolerance))
                {
                    foreach (Curve piece in pieces)
                    {
                        // The tangent is taken at whichever end of this piece lies at the open
                        // point; pieces that do not end there give Unset and are skipped.
                        Vector3d tangent =
                            piece.PointAtStart.DistanceTo(end) <= endpointTolerance
                                ? piece.TangentAtStart
                                : piece.PointAtEnd.DistanceTo(end) <= endpointTolerance
                                    ? piece.TangentAtEnd
                                    : Vector3d.Unset;
                        if (!tangent.IsValid
                            || !EndLimitFinder.IsTransverse(
                                candidate, end, tangent, tolerance))
                        {
                            continue;
                        }
                        bool promoted = false;
                        if (role.Matches(CurveRole.From(doc, rhinoObject))
                            && Math.Min(
                                candidate.PointAtStart.DistanceTo(end),
                                candidate.PointAtEnd.DistanceTo(end))
                               <= endpointTolerance)
                        {
                            // The far endpoint is the one farther from the open end; for an end at
                            // (0,0) and a line (0,0)-(0,5), the far point is (0,5).
                            Point3d far = candidate.PointAtStart.DistanceTo(end)
                                          < candidate.PointAtEnd.DistanceTo(end)
                                ? candidate.PointAtEnd
                                : candidate.PointAtStart;
                            // The candidate itself is marked used so that the walk from its far
                            // end cannot find the candidate again.
                            HashSet<Guid> walkUsed = new HashSet<Guid>(usedIds)
                            {
                                rhinoObject.Id
                            };
                            List<Neighbour> next = FindNeighbours(
                                doc, walkUsed, excluded, role, far,
                                endpointTolerance);
                            promoted = next.Count > 0;
                            DisposeCandidates(next);
                        }
                        if (!promoted)
                        {
                            excluded.Add(rhinoObject.Id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns duplicates that the caller must either take ownership of or release with
        /// DisposeCandidates. A candidate must be selectable, match the colour, be open and longer
        /// than a tenth of the tolerance, lie flat on the world XY plane, and have one endpoint
        /// within tolerance of the point.
        /// </summary>
        private static List<Neighbour> FindNeighbours(
            RhinoDoc doc,
            HashSet<Guid> usedIds,
            ICollection<Guid> excludeIds,
            CurveRole role,
            Point3d point,
            double tolerance)
        {
            List<Neighbour> candidates = new List<Neighbour>();
            foreach (RhinoObject rhinoObject in doc.Objects)
            {
                if (rhinoObject is not CurveObject curveObject
                    || usedIds.Contains(rhinoObject.Id)
                    || (excludeIds is not null && excludeIds.Contains(rhinoObject.Id))
                    || !rhinoObject.IsSelectable(true, true, false, false)
                    || !role.Matches(CurveRole.From(doc, curveObject)))
                {
                    continue;
                }
                Curve curve = curveObject.CurveGeometry;
                if (curve is null || !curve.IsValid || curve.IsClosed
                    || curve.GetLength() <= tolerance * 0.1)
                {
                    continue;
                }

                BoundingBox bbox = curve.GetBoundingBox(false);
                // Both bounding-box Z limits must be within tolerance of zero; with a tolerance of
                // 0.01, a curve at z=5 is skipped.
                if (Math.Abs(bbox.Min.Z) > tolerance
                    || Math.Abs(bbox.Max.Z) > tolerance)
                {
                    continue;
                }
                if (curve.PointAtStart.DistanceTo(point) > tolerance
                    && curve.PointAtEnd.DistanceTo(point) > tolerance)
                {
                    continue;
                }
                candidates.Add(new Neighbour(rhinoObject.Id, curve.DuplicateCurve()));
            }
            return candidates;
        }

        private static void DisposeCandidates(List<Neighbour> candidates)
        {
            foreach (Neighbour candidate in candidates)
            {
                candidate.Curve.Dispose();
            }
        }

        /// <summary>
        /// Membership is tested with List.Contains, so any curve the join returned that is one of
        /// the inputs is left for Combine's finally block.
        /// </summary>
        private static void DisposeJoinedExceptOriginals(
            Curve[] joined, List<Curve> originals)
        {
            foreach (Curve curve in joined)
            {
                if (!originals.Contains(curve))
                {
                    curve.Dispose();
                }
            }
        }

        /// <summary>
        /// Pairs a document object id with an owned duplicate of its geometry.
        /// </summary>
        private readonly struct Neighbour
        {
            internal readonly Guid Id;
            internal readonly Curve Curve;

            internal Neighbour(Guid id, Curve curve)
            {
                Id = id;
                Curve = curve;
            }
        }

        /// <summary>
        /// Identifies a curve's role by its resolved draw colour; growth is allowed only when that
        /// colour is not Color.Empty.
        /// </summary>
        private readonly struct CurveRole
        {
            private CurveRole(Color color, bool canGrow)
            {
                Color = color;
                CanGrow = canGrow;
            }
            private Color Color { get; }
            internal bool CanGrow { get; }

            internal bool Matches(CurveRole other)
            {
                // ToArgb compares only the colour value; the Color equality operator also compares
                // names, so a named red would not equal FromArgb(255,0,0) under it.
                return Color.ToArgb() == other.Color.ToArgb();
            }

            internal static CurveRole From(RhinoDoc doc, RhinoObject rhinoObject)
            {
                if (rhinoObject is null)
                {
                    return new CurveRole(Color.Empty, false);
                }
                Color color = Color.Empty;
                try
                {
                    // DrawColor resolves the colour the object is displayed with; if it throws,
                    // the object's own colour attribute is used instead.
                    color = rhinoObject.Attributes.DrawColor(doc);
                }
                catch
                {
                    color = rhinoObject.Attributes.ObjectColor;
                }
                return new CurveRole(color, color != Color.Empty);
            }
        }
    }
}
