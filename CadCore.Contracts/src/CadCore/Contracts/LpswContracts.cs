/*
 * Property-only data carriers with no logic of their own. LpswPlan is the root: it holds LpswTrack
 * and LpswSurface arrays, an optional LpswTransitionPlan and a variable profile. LpswPlane, an
 * origin plus a normal, is reused as the StartCut and EndCut of tracks, surfaces and the
 * transition plan. Every property is settable, so nothing is checked when a value is assigned.
 */
using System;

namespace CadCore.Contracts
{
    public sealed class LpswPlan
    {
        /// <summary>
        /// A newly constructed plan starts at 1, so a plan that never sets Version still reports 1.
        /// </summary>
        public int Version { get; set; } = 1;
        public string Stage { get; set; }
        public string Mode { get; set; }
        public double Tolerance { get; set; }
        public LpswPoint PathAnchor { get; set; }
        public LpswPoint SectionAnchor { get; set; }
        public LpswPoint SectionHeight { get; set; }
        public int PathSpanCount { get; set; }
        public int SectionSpanCount { get; set; }
        public LpswPoint Translation { get; set; }
        public LpswTrack[] Tracks { get; set; }
        public LpswSurface[] Surfaces { get; set; }
        /// <summary>
        /// Defaults to an empty array instead of null, so a newly constructed plan can be
        /// enumerated without a null check.
        /// </summary>
        public string[] WidthAssociations { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Jagged array: each inner array has its own length, and the lengths need not match.
        /// </summary>
        public LpswNurbs[][] LiftedTracks { get; set; }
        /// <summary>
        /// Jagged int pairs; nothing in this type enforces that each inner array has two entries.
        /// </summary>
        public int[][] DisjointPairs { get; set; }
        public LpswTransitionPlan Transition { get; set; }
        /// <summary>
        /// A separate version number from Version, which is kept for the variable-profile fields.
        /// </summary>
        public int VariableWorkflowVersion { get; set; }
        public LpswSegment[] VariableProfile { get; set; }
    }

    public sealed class LpswPlane
    {
        public LpswPoint Origin { get; set; }
        public LpswPoint Normal { get; set; }
    }

    public sealed class LpswTransitionPlan
    {
        public LpswSegment[] Rail { get; set; }
        public LpswPlacedSection[] Sections { get; set; }
        /// <summary>
        /// This workflow version belongs to the transition plan only and is independent of
        /// LpswPlan.Version.
        /// </summary>
        public int WorkflowVersion { get; set; }
        public LpswPlane StartCut { get; set; }
        public LpswPlane EndCut { get; set; }
    }

    public sealed class LpswPlacedSection
    {
        public double Position { get; set; }
        public LpswSegment[] Section { get; set; }
        /// <summary>
        /// Plain double array; its length is not fixed by this type.
        /// </summary>
        public double[] Placement { get; set; }
    }

    public sealed class LpswTrack
    {
        public LpswSegment[] Source { get; set; }
        public double Offset { get; set; }
        public double Side { get; set; }
        public double Height { get; set; }
        public LpswPlane StartCut { get; set; }
        public LpswPlane EndCut { get; set; }
    }

    public sealed class LpswSurface
    {
        public LpswSegment Rail { get; set; }
        public LpswSegment Profile { get; set; }
        public double ExtendBefore { get; set; }
        public double ExtendAfter { get; set; }
        /// <summary>
        /// Plain double array, like LpswPlacedSection.Placement; its length is not checked here.
        /// </summary>
        public double[] Placement { get; set; }
        public LpswPlane StartCut { get; set; }
        public LpswPlane EndCut { get; set; }
    }
}
