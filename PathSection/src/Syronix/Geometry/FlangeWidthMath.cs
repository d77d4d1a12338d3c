/*
 * Measures the width of a flat strip between a root line and a parallel outer line, taken across
 * the root, and rejects the width if any boundary point lies outside that band. TryStraightStrip
 * builds the crossing direction from a normal and a straight root segment, then hands the
 * measuring to TryProjectedStrip. The two predicates screen values for being positive and finite
 * and widths for fitting under a limit.
 */
using System;
using System.Collections.Generic;

namespace Syronix.Geometry {
    internal static class FlangeWidthMath {
        public static bool IsPositiveFinite(double value) { return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Width must exceed tolerance and may overshoot the limit by at most tolerance; with limit
        /// 10 and tolerance 0.01, 10.005 passes and 10.02 fails.
        /// </summary>
        public static bool IsWithinLimit(double width, double limit, double tolerance) { return IsPositiveFinite(width) && IsPositiveFinite(limit) && width > tolerance && width <= limit + tolerance; }

        public static bool TryStraightStrip(Position3 normal, Position3 rootStart, Position3 rootEnd, Position3 outerStart,
            Position3 outerEnd, IReadOnlyList<Position3> boundary, double tolerance, out double width) {
            width = 0;
            Position3 root = rootEnd - rootStart;
            if (root.Length <= tolerance || (outerEnd - outerStart).Length <= tolerance)
                return false;
            // Crossing the normal with the root direction gives a direction in the strip's plane,
            // square to the root; near-zero length means the normal and the root are parallel.
            Position3 direction = Position3.Cross(normal.Unit, root.Unit);
            if (direction.Length < 1e-8) return false;
            return TryProjectedStrip(rootStart, direction.Unit, new[] { rootStart, rootEnd },
                new[] { outerStart, outerEnd }, boundary, tolerance, out width);
        }

        public static bool TryProjectedStrip(Position3 origin, Position3 direction, IReadOnlyList<Position3> root,
            IReadOnlyList<Position3> outer, IReadOnlyList<Position3> boundary, double tolerance, out double width) {
            width = 0;
            if (direction.Length < 1e-8 || root.Count < 2 || outer.Count < 2 || boundary.Count < 3) return false;
            direction = direction.Unit;
            foreach (Position3 point in root)
                if (Math.Abs(Position3.Dot(point - origin, direction)) > tolerance) return false;
            double first = Position3.Dot(outer[0] - origin, direction);
            if (!IsPositiveFinite(Math.Abs(first)) || Math.Abs(first) <= tolerance) return false;
            foreach (Position3 point in outer)
                if (Math.Abs(Position3.Dot(point - origin, direction) - first) > tolerance) return false;
            // The sign puts the outer line at +width; first = -4 gives sign -1 and width 4, so
            // boundary projections must fall in [-tolerance, 4 + tolerance].
            double sign = Math.Sign(first);
            width = Math.Abs(first);
            foreach (Position3 point in boundary) {
                double value = sign * Position3.Dot(point - origin, direction);
                // A single boundary point outside the band resets width to 0 and fails the whole
                // strip.
                if (double.IsNaN(value) || double.IsInfinity(value) || value < -tolerance || value > width + tolerance) { width = 0; return false; }
            }
            return true;
        }
    }
}
