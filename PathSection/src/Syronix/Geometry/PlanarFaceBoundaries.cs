using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Syronix.Geometry
{
    /// <summary>A straight cut line across a planar face through one straight/arc junction.</summary>
    internal sealed class PlanarFaceBoundary
    {
        public Line Line { get; }
        public bool Inferred { get; }
        public double SupportLength { get; }
        public double FitError { get; }

        public PlanarFaceBoundary(Line line, bool inferred, double supportLength, double fitError)
        {
            Line = line;
            Inferred = inferred;
            SupportLength = supportLength;
            FitError = fitError;
        }
    }

    /// <summary>
    /// The planar counterpart of QzfgSplitter.FindCandidates: the straight/arc junctions of a
    /// planar face's outer boundary, each giving one straight line across the face.
    /// </summary>
    internal static class PlanarFaceBoundaries
    {
        /// <summary>
        /// Each junction of the outer loop gives a line through it, perpendicular to the boundary
        /// there and long enough to cross the whole face. Lines that coincide within tolerance
        /// count once, keeping exact before inferred, then the longer support, then the smaller
        /// fit error.
        /// </summary>
        public static List<PlanarFaceBoundary> Find(BrepFace face, double tolerance, double angleTolerance,
            Action cancel, double? maximumFitDeviation)
        {
            var result = new List<PlanarFaceBoundary>();
            if (!face.TryGetPlane(out Plane plane, tolerance)) return result;
            using (var loop = face.OuterLoop.To3dCurve())
            {
                if (loop == null) return result;
                var box = loop.GetBoundingBox(true);
                double reach = box.Min.DistanceTo(box.Max) + tolerance;
                var ordered = CurveStraightArcBoundary.Find(loop, tolerance, angleTolerance, cancel, maximumFitDeviation)
                    .OrderBy(b => b.Inferred)
                    .ThenByDescending(b => b.SupportLength)
                    .ThenBy(b => b.FitError);
                foreach (var boundary in ordered)
                {
                    cancel?.Invoke();
                    var point = loop.PointAt(boundary.Parameter);
                    var along = boundary.Inferred ? boundary.StraightDirection : loop.TangentAt(boundary.Parameter);
                    var across = Vector3d.CrossProduct(plane.Normal, along);
                    if (!across.Unitize()) continue;
                    var line = new Line(point - across * reach, point + across * reach);
                    if (result.Any(kept => Coincide(kept.Line, line, tolerance))) continue;
                    result.Add(new PlanarFaceBoundary(line, boundary.Inferred, boundary.SupportLength, boundary.FitError));
                }
            }
            return result;
        }

        private static bool Coincide(Line a, Line b, double tolerance)
        {
            return a.DistanceTo(b.From, false) <= tolerance && a.DistanceTo(b.To, false) <= tolerance;
        }

        /// <summary>
        /// The pieces of the line that lie inside the face, between its crossings with the outer
        /// loop. The caller owns the returned curves.
        /// </summary>
        public static List<Curve> Trim(BrepFace face, Line line, double tolerance)
        {
            var pieces = new List<Curve>();
            using (var loop = face.OuterLoop.To3dCurve())
            using (var cutter = new LineCurve(line.From, line.To))
            {
                var events = Intersection.CurveCurve(cutter, loop, tolerance, tolerance);
                if (events == null) return pieces;
                var stations = events.Where(e => e.IsPoint).Select(e => e.ParameterA).OrderBy(t => t).ToList();
                for (int i = 0; i + 1 < stations.Count; i++)
                {
                    var from = cutter.PointAt(stations[i]);
                    var to = cutter.PointAt(stations[i + 1]);
                    if (from.DistanceTo(to) <= tolerance) continue;
                    // Only a span whose middle lies on the face is inside it; spans across a notch
                    // of the outline fall outside.
                    var middle = from + (to - from) * 0.5;
                    if (!face.ClosestPoint(middle, out double u, out double v) ||
                        face.IsPointOnFace(u, v, tolerance) != PointFaceRelation.Interior) continue;
                    pieces.Add(new LineCurve(from, to));
                }
            }
            return pieces;
        }
    }
}
