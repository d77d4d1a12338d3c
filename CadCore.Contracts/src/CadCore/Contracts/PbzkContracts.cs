/*
 * Request and result shapes for one batch of profiles. PbzkInput holds the profiles, per-side
 * settings and shared numeric parameters. PbzkResult returns one PbzkProfileResult per entry, each
 * carrying its ItemId, an Ok flag with an Error text, and four separate arrays of PbzkSegment.
 * There are no methods, so no value is validated here.
 */
namespace CadCore.Contracts
{
    public sealed class PbzkInput
    {
        public PbzkProfileInput[] Profiles { get; set; }
        /// <summary>
        /// Each PbzkSideSettings combines an Enabled switch, a Width and a Slot flag.
        /// </summary>
        public PbzkSideSettings[] Sides { get; set; }
        public double Thickness { get; set; }
        public double ReverseSlotWidth { get; set; }
        public double Coefficient { get; set; }
        public double SlotCoefficient { get; set; }
        public int CornerWrapWorkflowVersion { get; set; }
        /// <summary>
        /// Unlike the other numeric fields, which start at 0, CornerGap starts at 1 in a newly
        /// constructed input.
        /// </summary>
        public double CornerGap { get; set; } = 1;
        public bool LongWrapShort { get; set; }
        public double PrimaryReduction { get; set; }
    }

    public sealed class PbzkSideSettings
    {
        public bool Enabled { get; set; }
        public double Width { get; set; }
        public bool Slot { get; set; }
    }

    public sealed class PbzkProfileInput
    {
        public string ItemId { get; set; }
        public ComputePoint[] Vertices { get; set; }
        /// <summary>
        /// Bulges sits beside Vertices as a separate array; this type does not enforce that the two
        /// lengths match.
        /// </summary>
        public double[] Bulges { get; set; }
    }

    public sealed class PbzkSegment
    {
        public ComputePoint A { get; set; }
        public ComputePoint B { get; set; }
        public double Bulge { get; set; }
    }

    public sealed class PbzkProfileResult
    {
        public string ItemId { get; set; }
        public bool Ok { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Side numbers are plain ints with no range enforced here.
        /// </summary>
        public int[] Sides { get; set; }
        public PbzkSegment[] BendSegments { get; set; }
        public PbzkSegment[] SlotSegments { get; set; }
        public PbzkSegment[] ExpandSegments { get; set; }
        public PbzkSegment[] ReverseSlotSegments { get; set; }
    }

    public sealed class PbzkResult
    {
        /// <summary>
        /// Reports a workflow version on the result alongside the one named the same way on
        /// PbzkInput.
        /// </summary>
        public int CornerWrapWorkflowVersion { get; set; }
        public PbzkProfileResult[] Profiles { get; set; }
    }
}
