/*
 * Builds a multi-profile transition plate by sending one "plan" request to the cloud calculation
 * and turning the returned plan into a local display result. Build first checks that profiles,
 * anchors, positions and any height directions line up by index. It then packs them into an
 * LpswInput and runs the remote call through CloudModelClient.Wait with a cancellation token. The
 * callback accepts only a transition plan with at least as many sections as profiles. After the
 * wait, the account owner and document serial are checked again, and the input is re-stamped as
 * "validate" and serialized onto the result.
 */
using System;
using System.Linq;
using CadCore.Contracts;
using Newtonsoft.Json.Linq;
using PathSection.Geometry;
using Rhino;
using Rhino.Geometry;

namespace PathSection
{
    /// <summary>参与施工过渡板命令的纯云端计算入口。</summary>
    internal static class CloudTransitionClient
    {
        /// <summary>调用过渡板专用计算并保留用户确认的服务端输入。</summary>
        /// <remarks>
        /// 这里直接提交用户确认后的多剖面输入；响应若不是多剖面渐变布局，
        /// 则立即作为不受支持的输入失败，不在本地拼出近似板。
        /// </remarks>
        /// <returns>带权威清理输入与账号归属的本地展示结果。</returns>
        internal static ModelResult Build(
            RhinoDoc document,
            Curve path,
            Curve[] profiles,
            Point3d[] anchors,
            double[] positions,
            ModelOptions options,
            bool scripted,
            Curve firstLimit = null,
            Curve secondLimit = null,
            int[] heightDirections = null)
        {
            // At least two profiles are required, and every profile needs an anchor and a station
            // position at the same index; for example, three profiles with two positions fail here
            // before any request is sent.
            if (profiles == null || anchors == null || positions == null
                || profiles.Length != anchors.Length
                || profiles.Length != positions.Length
                || profiles.Length < 2)
            {
                throw new ArgumentException("剖面、自动对应点与站位数量不一致。");
            }
            // Height directions are optional; when the array is null, every transition section
            // sends 0 as its direction.
            if (heightDirections != null && heightDirections.Length != profiles.Length)
            {
                throw new ArgumentException("逐剖面高度方向数量不一致。");
            }

            // Captured before the long request so the check after the wait can tell that another
            // document was opened in the meantime.
            uint documentSerial = document.RuntimeSerialNumber;
            // The first profile and anchor are sent twice, as the top-level Section/SectionAnchor
            // and as the first TransitionSections entry; auxiliary cuts are requested only when
            // both limit curves are given, and the limits are exported without the model
            // tolerance.
            LpswInput input = new LpswInput
            {
                Stage = "plan",
                Mode = "transition",
                TransitionWorkflowVersion = 3,
                Tolerance = document.ModelAbsoluteTolerance,
                Path = NativeModelAdapter.Export(path, document.ModelAbsoluteTolerance),
                Section = NativeModelAdapter.Export(profiles[0], document.ModelAbsoluteTolerance),
                SectionAnchor = NativeModelAdapter.Data(anchors[0]),
                FirstLimit = firstLimit == null
                    ? null
                    : NativeModelAdapter.Export(firstLimit, false),
                SecondLimit = secondLimit == null
                    ? null
                    : NativeModelAdapter.Export(secondLimit, false),
                Options = new LpswOptions
                {
                    AuxiliaryCuts = firstLimit != null && secondLimit != null,
                    AutomaticDirection = false,
                    FlipSide = options.FlipSide,
                    HeightAxis = options.HeightAxis,
                    Elevation = options.Elevation,
                    OffsetX = options.OffsetX,
                    OffsetY = options.OffsetY
                },
                TransitionSections = profiles.Select(
                    (p, j) => new LpswTransitionSection
                    {
                        Position = positions[j],
                        Anchor = NativeModelAdapter.Data(anchors[j]),
                        Section = NativeModelAdapter.Export(
                            p, document.ModelAbsoluteTolerance),
                        HeightDirection = heightDirections?[j] ?? 0
                    }).ToArray()
            };
            // Written inside the callback from the response, then compared with the current
            // account after the wait returns.
            string owner = null;
            ModelResult result = CloudModelClient.Wait(
                document,
                token =>
                {
                    var response = MemberAccountClient.Calculate(input, token);
                    owner = response.Owner;
                    token.ThrowIfCancellationRequested();
                    // Any response that is not a transition-mode plan, or that has fewer sections
                    // than profiles sent, is treated as unsupported rather than approximated
                    // locally.
                    if (response.Plan?.Mode != "transition"
                        || response.Plan.Stage != "plan"
                        || response.Plan.Transition?.Sections == null
                        || response.Plan.Transition.Sections.Length
                           < profiles.Length)
                    {
                        throw new InvalidOperationException(
                            "当前计算版本不支持多剖面渐变板，请更新配套程序。");
                    }
                    ModelResult mesh = NativeModelAdapter.Construct(
                        response.Plan, null);
                    // If cancellation arrives after construction, the mesh would have no owner
                    // once the exception is thrown, so it is disposed first.
                    if (token.IsCancellationRequested)
                    {
                        mesh.Dispose();
                        token.ThrowIfCancellationRequested();
                    }
                    return mesh;
                },
                scripted);

            try
            {
                // 长请求结束后，账号或图纸可能已经切换；不能把旧计算写入新图。
                if (MemberAccountClient.CurrentOwner != owner
                    || document.RuntimeSerialNumber != documentSerial)
                {
                    throw new InvalidOperationException(
                        "账号或图纸已变化，请重新生成。");
                }
                // The stage is switched only after the plan request has been sent, so the
                // serialized copy stored on the result asks for validation of the same input.
                input.Stage = "validate";
                result.ValidationInput = MemberAccountClient.Json()
                                            .Serialize(input);
                result.AccountOwner = owner;
                result.DocumentSerial = documentSerial;
                result.Scripted = scripted;
                return result;
            }
            catch
            {
                // On any failure here, including an owner or document mismatch, the result is
                // disposed before rethrowing, so the caller never receives it.
                result.Dispose();
                throw;
            }
        }
    }
}
