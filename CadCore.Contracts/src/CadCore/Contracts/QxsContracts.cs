/*
 * Request and result shapes for group processing. QxsInput carries groups, rows, shared numbers,
 * flange options and several nullable parameters. Null in these nullable parameters can be told
 * apart from 0. QxsResult returns QxsGroupResult entries with faces, segments, seal data, detached
 * flanges and nullable workflow-version numbers. The only behaviour is QxsFlangeOptions.Copy;
 * everything else is plain settable properties.
 */
namespace CadCore.Contracts
{
    public sealed class QxsInput
    {
        /// <summary>
        /// Groups and Rows are separate arrays; nothing in this type ties their lengths together.
        /// </summary>
        public QxsGroup[] Groups { get; set; }
        public QxsRow[] Rows { get; set; }
        public double Thickness { get; set; }
        public double NegativeHalfGap { get; set; }
        public bool SideSlot { get; set; }
        public double SideCoefficient { get; set; }
        public QxsFlangeOptions FlangeOptions { get; set; }
        // 旧合同使用同一法兰系数；普通腹板新字段缺省时保持原有行为
        public double? NormalSideCoefficient { get; set; }
        /// <summary>
        /// Each of these nullable fields reads as null when it is absent, which is distinct from an
        /// explicit 0.
        /// </summary>
        public double? SlotMiterDepth { get; set; }
        public double? ArcNeutralRadiusLimit { get; set; }
        public double? ArcFlangeMinRadius { get; set; }
        public int? ArcFlangeWorkflowVersion { get; set; }
        public int? ArcCornerWrapVersion { get; set; }
    }
    public sealed class QxsRow
    {
        public bool LeftAdd { get; set; }
        public bool RightAdd { get; set; }
        // 法兰选择属于非中性面；旧路径在右侧高度为空时继续继承左侧附加布尔值。
        public bool LeftAddExplicit { get; set; }
        public bool RightAddExplicit { get; set; }
        public bool LeftSeal { get; set; }
        public bool RightSeal { get; set; }
        public double? LeftHeight { get; set; }
        public double? RightHeight { get; set; }
        public bool Slot { get; set; }
        /// <summary>
        /// A plain int; no sign or range is enforced here.
        /// </summary>
        public int BendDirSign { get; set; }
        /// <summary>
        /// Null here is distinguishable from an angle of 0.
        /// </summary>
        public double? BendAngle { get; set; }
        public double Coefficient { get; set; }
        // 两条独立圆弧执行字段；旧折弯字段和普通坐标保持不变
        public double? ArcRadius { get; set; }
        /// <summary>
        /// Both direction fields are plain ints that default to 0, not nullable like ArcRadius.
        /// </summary>
        public int ArcNeutralDirection { get; set; }
        public int ArcSweepDirection { get; set; }
    }
    public sealed class QxsGroup
    {
        public string ItemId { get; set; }
        public string Mode { get; set; }
        public double Width { get; set; }
        public double[] Lengths { get; set; }
        /// <summary>
        /// Jagged array: each face is its own point array, and faces may differ in vertex count.
        /// </summary>
        public ComputePoint[][] Faces { get; set; }
        /// <summary>
        /// QxsSealChoice shares FaceA, FaceB, Left, AFrom and ATo with QxsSealDetection, but its
        /// range bounds are nullable.
        /// </summary>
        public QxsSealChoice[] SealChoices { get; set; }
        /// <summary>
        /// QxsRegionChoice shares Left and TargetFaces with QxsSealRegion but names a single
        /// SourceFace.
        /// </summary>
        public QxsRegionChoice[] RegionChoices { get; set; }
    }
    public sealed class ComputeSegment
    {
        public ComputePoint A { get; set; }
        public ComputePoint B { get; set; }
        public string Layer { get; set; }
    }
    public sealed class QxsFaceResult
    {
        public ComputePoint[] Vertices { get; set; }
        /// <summary>
        /// Seam values are plain ints with no range enforced here.
        /// </summary>
        public int TopSeam { get; set; }
        public int BottomSeam { get; set; }
        // 旋转几何提交复用法兰合同的旋转值域；缺省省略保持展开/旧默认行为逐位真兼容
        public double RotationRadians { get; set; }
        /// <summary>
        /// Both origins are plain point references with no default value.
        /// </summary>
        public ComputePoint RotationOrigin { get; set; }
        public ComputePoint TargetOrigin { get; set; }
    }
    public sealed class QxsGroupResult
    {
        public string ItemId { get; set; }
        public QxsFaceResult[] Faces { get; set; }
        public ComputeSegment[] Segments { get; set; }
        /// <summary>
        /// Nullable, mirroring the same-named field on QxsInput.
        /// </summary>
        public double? SlotMiterDepth { get; set; }
        public QxsFlangeMeasure[] FlangeMeasures { get; set; }
        public string[] Notices { get; set; }
        public QxsSealDetection[] SealDetections { get; set; }
        /// <summary>
        /// Each version field is a nullable int, so null can be told apart from version 0.
        /// </summary>
        public int? SealWorkflowVersion { get; set; }
        public int? RetreatWorkflowVersion { get; set; }
        public int? CornerWrapWorkflowVersion { get; set; }
        public int? OpenAngleReliefVersion { get; set; }
        public QxsSealRegion[] SealRegions { get; set; }
        public int? ArcDevelopmentVersion { get; set; }
        public int? ArcCornerWrapVersion { get; set; }
        /// <summary>
        /// Plain double array; its length is not tied to Faces by this type.
        /// </summary>
        public double[] SurfaceLengths { get; set; }
        public QxsDetachedFlange[] DetachedFlanges { get; set; }
    }
    /// <summary>
    /// 圆弧法兰单轮廓结果。每条边必须按 DWG 前端原位置重算：
    /// 直边重贴面轮廓相邻直边，折弯边重贴面轮廓折弯边，圆弧边保持本轮廓原半径和圆心；
    /// 若圆弧两端连到另一轮廓，这些连接必须完整保存在本结果里。
    /// 旁板坐标必须带有法兰最终 UCS OCS 到 WCS 的变换，Z 保持法兰原高。
    /// </summary>
    public sealed class QxsDetachedFlange
    {
        public int FaceIndex { get; set; }
        public bool Left { get; set; }
        public double RootRadius { get; set; }
        public double OuterRadius { get; set; }
        public double SweepRadians { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Vertices and Bulges are separate arrays, as in PbzkProfileInput; their lengths are not
        /// checked against each other.
        /// </summary>
        public ComputePoint[] Vertices { get; set; }
        public double[] Bulges { get; set; }
    }
    public sealed class QxsFlangeOptions
    {
        public int WorkflowVersion { get; set; }
        public bool DetectionOnly { get; set; }
        /// <summary>
        /// A newly constructed instance starts with AutoSmallFaces, ClearanceEnabled, AutoCover and
        /// FlangeRetreat true, Gap 2, CoverHeight 50 and CornerGap 1. All other members start at
        /// false, 0 or null.
        /// </summary>
        public bool AutoSmallFaces { get; set; } = true;
        public int Mode { get; set; }
        public int MainFace { get; set; }
        public int WidthBasis { get; set; }
        public bool ClearanceEnabled { get; set; } = true;
        public double Gap { get; set; } = 2;
        public bool AutoCover { get; set; } = true;
        public double CoverHeight { get; set; } = 50;
        public bool WrapCorners { get; set; }
        public double CornerGap { get; set; } = 1;
        public bool FlangeRetreat { get; set; } = true;
        public double PrimaryReduction { get; set; }
        public int? RetreatWorkflowVersion { get; set; }
        public double FlangeGap { get; set; }
        public int? CornerWrapWorkflowVersion { get; set; }
        public bool LongWrapShort { get; set; }
        public double OpenAngleReliefThreshold { get; set; }
        /// <summary>
        /// MemberwiseClone gives a shallow copy. Every member here is a value type or a nullable
        /// value type, so changing the copy leaves the original untouched.
        /// </summary>
        public QxsFlangeOptions Copy() { return (QxsFlangeOptions)MemberwiseClone(); }
    }
    public sealed class QxsSealDetection
    {
        public int FaceA { get; set; }
        public int FaceB { get; set; }
        public bool Left { get; set; }
        public double ClearWidth { get; set; }
        /// <summary>
        /// AFrom and ATo, and likewise BFrom and BTo, give paired ranges for FaceA and FaceB.
        /// </summary>
        public double AFrom { get; set; }
        public double ATo { get; set; }
        public double BFrom { get; set; }
        public double BTo { get; set; }
        public double HeightA { get; set; }
        public double HeightB { get; set; }
    }
    public sealed class QxsSealChoice
    {
        public int FaceA { get; set; }
        public int FaceB { get; set; }
        public bool Left { get; set; }
        public double? AFrom { get; set; }
        public double? ATo { get; set; }
        /// <summary>
        /// A plain int; its allowed values are not enforced here.
        /// </summary>
        public int Selection { get; set; }
    }
    public sealed class QxsRegionChoice
    {
        public bool Left { get; set; }
        public int[] TargetFaces { get; set; }
        public int SourceFace { get; set; }
    }
    public sealed class QxsSealRegion
    {
        public bool Left { get; set; }
        public int[] TargetFaces { get; set; }
        /// <summary>
        /// Three separate face-index arrays plus a WholeProfile flag; nothing here enforces any
        /// overlap between them.
        /// </summary>
        public int[] CandidateFaces { get; set; }
        public int[] SourceFaces { get; set; }
        public bool WholeProfile { get; set; }
    }
    public sealed class QxsFlangeMeasure
    {
        public int FaceIndex { get; set; }
        public bool Left { get; set; }
        /// <summary>
        /// Each measure pairs a point on the face with an outer point for one face and side.
        /// </summary>
        public ComputePoint FacePoint { get; set; }
        public ComputePoint OuterPoint { get; set; }
    }
    public sealed class QxsResult
    {
        public QxsGroupResult[] Groups { get; set; }
    }
}
