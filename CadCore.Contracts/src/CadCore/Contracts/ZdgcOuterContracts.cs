/*
 * Request and result shapes for outer-contour extraction per component. Each input component
 * carries an id, an optional split error and two curve arrays, Segments and Pieces. Each result
 * component reports, under the same ComponentId type, a DCEL success flag with its outer ids and a
 * named fallback path with its own ids. DCEL and fallback messages are kept in separate arrays.
 */
namespace CadCore.Contracts
{
    // 单个长相表面加工通过本外围合同提交 DCEL 最大外轮廓；完整实体仍由插件本机保留。
    public sealed class ZdgcOuterInput
    {
        public bool Debug { get; set; }
        public ZdgcOuterComponent[] Components { get; set; }
    }
    public sealed class ZdgcOuterComponent
    {
        public int ComponentId { get; set; }
        /// <summary>
        /// A plain string, separate from the curve arrays; this type does not enforce that either
        /// array is empty when it is set.
        /// </summary>
        public string SplitError { get; set; }
        public ZdgcOuterCurve[] Segments { get; set; }
        public ZdgcOuterCurve[] Pieces { get; set; }
    }
    public sealed class ZdgcOuterCurve
    {
        public int Id { get; set; }
        public string Kind { get; set; }
        public ComputePoint Start { get; set; }
        public ComputePoint End { get; set; }
        public ComputePoint Center { get; set; }
        /// <summary>
        /// Center, Normal, Radius and TotalAngle sit on every curve alongside Kind; nothing here
        /// requires them for any particular kind.
        /// </summary>
        public ComputePoint Normal { get; set; }
        public double Radius { get; set; }
        public double TotalAngle { get; set; }
        public ComputePoint BoundsMin { get; set; }
        public ComputePoint BoundsMax { get; set; }
        public ComputePoint[] Samples { get; set; }
    }
    public sealed class ZdgcOuterResult
    {
        public ZdgcOuterComponentResult[] Components { get; set; }
    }
    public sealed class ZdgcOuterComponentResult
    {
        public int ComponentId { get; set; }
        public bool DcelOk { get; set; }
        /// <summary>
        /// Outer ids are ints, the same type as ZdgcOuterCurve.Id.
        /// </summary>
        public int[] DcelOuterIds { get; set; }
        public string FallbackPath { get; set; }
        public int[] FallbackOuterIds { get; set; }
        public string[] DcelMessages { get; set; }
        public string[] FallbackMessages { get; set; }
    }
}
