/*
 * Splits a planar curve into checked segments, and holds the breps and placement data of one built
 * model. Exact requires the curve to lie on the world XY plane at zero height. It refuses
 * near-zero or disconnected segments and merges straight runs that continue in the same direction.
 * The caller owns the returned curves and must dispose them. ModelResult carries the built pieces
 * with their anchors, height direction and association text, and disposing it disposes every brep
 * in Pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace PathSection.Geometry
{
    public static class CurveSegments
    {
        public static Curve[] Exact(Curve curve, double tolerance)
        {
            if (curve == null || !curve.IsValid)
            {
                throw new ArgumentException("输入曲线无效。");
            }
            // The bounding box must sit within tolerance of Z = 0, so a curve that lies flat but
            // at another elevation is also refused.
            BoundingBox box = curve.GetBoundingBox(true);
            if (Math.Abs(box.Min.Z) > tolerance || Math.Abs(box.Max.Z) > tolerance)
            {
                throw new ArgumentException("路径和剖面必须位于世界 XY 平面。");
            }
            Curve[] split = curve.DuplicateSegments();
            // A curve that yields no separate segments falls back to one copy of the whole curve,
            // so the loop always has at least one curve.
            if (split == null || split.Length == 0)
            {
                Curve whole = curve.DuplicateCurve();
                split = new[] { whole };
            }
            List<Curve> logical = new List<Curve>();
            foreach (Curve part in split)
            {
                // A segment no longer than a hundredth of the tolerance is refused; with a
                // tolerance of 0.01 that limit is 0.0001.
                if (part.GetLength() <= tolerance * 0.01)
                {
                    foreach (Curve piece in split.Concat(logical)) piece.Dispose();
                    throw new ArgumentException("曲线包含过短的线段。");
                }
                // The end of the last kept segment must meet the start of the next within
                // tolerance.
                if (logical.Count > 0 && logical[logical.Count - 1].PointAtEnd.DistanceTo(part.PointAtStart) > tolerance)
                {
                    foreach (Curve piece in split.Concat(logical)) piece.Dispose();
                    throw new ArgumentException("曲线分段不连续。");
                }
                // Two straight segments that meet almost exactly and run the same way become one
                // line, e.g. (0,0)-(1,0) and (1,0)-(3,0) become (0,0)-(3,0); both source segments
                // are then disposed.
                if (logical.Count > 0
                    && logical[logical.Count - 1].IsLinear(1e-10)
                    && part.IsLinear(1e-10)
                    && Vector3d.VectorAngle(logical[logical.Count - 1].TangentAtEnd, part.TangentAtStart) < 1e-10
                    && logical[logical.Count - 1].PointAtEnd.DistanceTo(part.PointAtStart) < 1e-8)
                {
                    Curve previous = logical[logical.Count - 1];
                    logical[logical.Count - 1] = new LineCurve(previous.PointAtStart, part.PointAtEnd);
                    previous.Dispose();
                    part.Dispose();
                    continue;
                }
                logical.Add(part);
            }
            return logical.ToArray();
        }
    }

    public sealed class ModelResult : IDisposable
    {
        /// <summary>
        /// VariableSectionSetBuilder compares the account owner and document serial across a set,
        /// and maps SectionHeight to one of four axes.
        /// </summary>
        internal string ValidationInput { get; set; }
        internal string AccountOwner { get; set; }
        internal uint DocumentSerial { get; set; }
        internal bool Scripted { get; set; }
        public Brep[] Pieces { get; internal set; }
        public Point3d PathAnchor { get; internal set; }
        public Point3d SectionAnchor { get; internal set; }
        public Vector3d SectionHeight { get; internal set; }
        public string[] WidthAssociations { get; internal set; } = Array.Empty<string>();
        public int PathSpanCount { get; internal set; }
        public int SectionSpanCount { get; internal set; }
        public int FaceCount => Pieces.Sum(b => b.Faces.Count);

        public void Dispose()
        {
            if (Pieces != null)
            {
                foreach (Brep brep in Pieces)
                {
                    brep.Dispose();
                }
            }
        }
    }
}
