/*
 * Splits the outer boundary of a one-face Brep into polygon sides at tangent breaks, so that
 * callers can find a corner and walk along a side next to it. TryCreate works on a copy of the
 * input. It splits the outer loop at G1 discontinuities, joins the seam when the seam is smooth,
 * and then checks that there are at least three sides that chain end to start. A PolygonFace owns
 * its Brep copy and side curves, and QzfgResult owns its pieces and cuts; both release them in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace Syronix.Geometry
{
    internal sealed class PolygonFace : IDisposable
    {
        public Brep Brep { get; }
        public BrepFace Face { get { return Brep.Faces[0]; } }
        public Curve[] Sides { get; }
        public Point3d[] Corners { get; }

        private PolygonFace(Brep brep, Curve[] sides)
        {
            Brep = brep;
            Sides = sides;
            // Corner i is where side i starts and where side i-1 ends, counting around the loop.
            Corners = sides.Select(c => c.PointAtStart).ToArray();
        }

        public static bool TryCreate(Brep source, double tolerance, double angleTolerance,
            out PolygonFace result, out string error)
        {
            result = null;
            error = "";

            if (source == null || !source.IsValid || source.Faces.Count != 1)
            {
                error = "所选面无效，无法读取曲面边界。";
                return false;
            }

            // Working on a copy means the catch block and Dispose never free the caller's Brep.
            var brep = source.DuplicateBrep();
            var sides = new List<Curve>();

            try
            {
                using (var loop = brep.Faces[0].OuterLoop?.To3dCurve())
                {
                    if (loop == null || !loop.IsClosed)
                        throw new InvalidOperationException("曲面没有完整的外边界。");

                    // Tangent discontinuities along the outer loop mark the corners.
                    var parameters = new List<double> { loop.Domain.T0 };
                    // The test next > start stops the loop if no further break is found or the
                    // parameter does not move forward; the seam at T1 is handled further down.
                    for (double start = loop.Domain.T0;
                         loop.GetNextDiscontinuity(Continuity.G1_continuous, start, loop.Domain.T1, out double next)
                         && next > start && next < loop.Domain.T1;
                         start = next)
                        parameters.Add(next);

                    // Only T0 in the list means the boundary has no break at all, so no sides can
                    // be formed.
                    if (parameters.Count == 1)
                        throw new InvalidOperationException("曲面的外边界没有可识别的角。");
                    sides.AddRange(loop.Split(parameters) ?? throw new InvalidOperationException("无法分解曲面边界。"));

                    // The loop's seam is not a corner when the last and first sides meet smoothly.
                    if (sides.Count > 1 && SmoothJunction(sides[sides.Count - 1], sides[0], tolerance, angleTolerance))
                    {
                        // The joined curve runs from the start of the last side, across the seam,
                        // to the end of the first side. Example: a square whose seam lies mid-edge
                        // splits into 5 pieces, and this join brings it back to 4.
                        var joined = Curve.JoinCurves(new[] { sides[sides.Count - 1], sides[0] }, tolerance, joinCollinear: true);
                        if (joined.Length != 1)
                        {
                            foreach (var curve in joined) curve.Dispose();
                            throw new InvalidOperationException("无法合并边界的平滑接缝。");
                        }

                        // The original pieces are freed only after the join succeeds, so the catch
                        // block never frees a curve twice.
                        sides[sides.Count - 1].Dispose();
                        sides[0].Dispose();
                        sides.RemoveAt(sides.Count - 1);
                        sides[0] = joined[0];
                    }

                    if (sides.Count < 3)
                        throw new InvalidOperationException(
                            "外边界识别到 " + sides.Count + " 条边；开缺口需要至少三个可识别的角。");

                    for (var index = 0; index < sides.Count; index++)
                    {
                        // Each side must be longer than 2×tolerance, and its end must meet the
                        // next side's start; the modulo wraps the last side back to side 0.
                        if (sides[index].GetLength() <= tolerance * 2
                            || sides[index].PointAtEnd.DistanceTo(sides[(index + 1) % sides.Count].PointAtStart) > tolerance)
                        {
                            throw new InvalidOperationException("曲面存在过短边或不连续的边界。");
                        }
                    }

                    result = new PolygonFace(brep, sides.ToArray());
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Partly built sides and the copy are released here, and result stays null.
                foreach (var side in sides) side.Dispose();
                brep.Dispose();
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The endpoints must touch, and the dot product of the unit tangents must be at least
        /// cos(angleTolerance), with the angle in radians. A zero tangent fails Unitize, so that
        /// junction counts as a corner.
        /// </summary>
        private static bool SmoothJunction(Curve a, Curve b, double tolerance, double angleTolerance)
        {
            if (a.PointAtEnd.DistanceTo(b.PointAtStart) > tolerance) return false;
            var ta = a.TangentAtEnd;
            var tb = b.TangentAtStart;
            return ta.Unitize() && tb.Unitize() && ta * tb >= Math.Cos(angleTolerance);
        }

        public Curve SideLeavingCorner(int corner, bool next)
        {
            if (corner < 0 || corner >= Corners.Length) throw new ArgumentOutOfRangeException("corner");
            // For 4 sides, corner 0 with next false picks index (0+4-1)%4 = 3. After reversing,
            // that side runs from corner 0 to corner 3. The caller owns the duplicate.
            var curve = Sides[next ? corner : (corner + Sides.Length - 1) % Sides.Length].DuplicateCurve();
            if (!next) curve.Reverse();
            return curve;
        }

        public int NearestCorner(Point3d point)
        {
            var result = 0;
            // On equal distances the lower index is kept.
            for (var i = 1; i < Corners.Length; i++)
            {
                if (Corners[i].DistanceToSquared(point) < Corners[result].DistanceToSquared(point))
                    result = i;
            }
            return result;
        }

        public void Dispose()
        {
            foreach (var side in Sides) side.Dispose();
            Brep.Dispose();
        }
    }

    /// <summary>
    /// Holds the output Breps and cut curves together with three counts, and disposes of the Breps
    /// and curves as one unit.
    /// </summary>
    internal sealed class QzfgResult : IDisposable
    {
        public Brep[] Pieces { get; }
        public List<Curve> Cuts { get; }
        public int SplitFaceCount { get; }
        public int BoundaryCount { get; }
        public int InferredCount { get; }

        public QzfgResult(Brep[] pieces, List<Curve> cuts, int splitFaceCount, int boundaryCount, int inferredCount)
        {
            Pieces = pieces; Cuts = cuts; SplitFaceCount = splitFaceCount;
            BoundaryCount = boundaryCount; InferredCount = inferredCount;
        }

        public void Dispose()
        {
            foreach (var piece in Pieces) piece.Dispose();
            foreach (var cut in Cuts) cut.Dispose();
        }
    }
}
