/*
 * Input and output shapes for grouping contour segments into parts. The input lists segments, each
 * with an int Id, a Kind string, endpoints, a midpoint, bounds and a length, together with two
 * center ratios. The result lists parts, each with a center, an orientation flag and edges. Each
 * edge names a segment through an int SegmentId and carries side, reversal and gap values.
 */
namespace CadCore.Contracts
{
    public sealed class PljmContourInput
    {
        public PljmContourSegment[] Segments { get; set; }
        /// <summary>
        /// Both ratios are plain doubles with no range enforced here.
        /// </summary>
        public double CenterXRatio { get; set; }
        public double CenterYRatio { get; set; }
    }
    public sealed class PljmContourSegment
    {
        public int Id { get; set; }
        public string Kind { get; set; }
        public ComputePoint Start { get; set; }
        public ComputePoint End { get; set; }
        public ComputePoint Midpoint { get; set; }
        public ComputePoint BoundsMin { get; set; }
        public ComputePoint BoundsMax { get; set; }
        public double Length { get; set; }
    }
    public sealed class PljmContourResult
    {
        public PljmContourPart[] Parts { get; set; }
    }
    public sealed class PljmContourPart
    {
        public int PartId { get; set; }
        public ComputePoint Center { get; set; }
        /// <summary>
        /// A plain bool; nothing in this type derives it from the edges.
        /// </summary>
        public bool CcwOriented { get; set; }
        public PljmContourEdge[] Edges { get; set; }
    }
    public sealed class PljmContourEdge
    {
        public int SegmentId { get; set; }
        public int Side { get; set; }
        public bool Reversed { get; set; }
        public bool ClassificationReversed { get; set; }
        /// <summary>
        /// StartGap and EndGap are independent doubles, one for each end of the edge.
        /// </summary>
        public double StartGap { get; set; }
        public double EndGap { get; set; }
    }
}
