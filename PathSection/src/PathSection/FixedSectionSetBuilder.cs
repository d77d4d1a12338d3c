/*
 * Builds a set of up to 32 section models that share one sweep path, and runs the interactive
 * command around that set. One reference model is built first, at the section nearest the chosen
 * anchor. Options are then fixed from that result, and every other section is built against the
 * reference's section anchor. The set is rejected if any model disagrees with the reference in
 * account, document or placement. The command resolves the path and shows a preview. In
 * interactive mode it loops over option changes, rebuilding on a copied path and committing
 * settings, path and anchor only when a rebuild succeeds, before writing the models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using PathSection.Geometry;
namespace PathSection
{
    /// <summary>
    /// Owns the models of one section set, and disposing it disposes every non-null model.
    /// </summary>
    internal sealed class FixedSectionSetResult : IDisposable
    {
        internal readonly ModelResult[] Models;

        internal FixedSectionSetResult(ModelResult[] models)
        {
            Models = models;
        }

        /// <summary>
        /// Sums FaceCount over all models. The preview prompt and the final report both use this
        /// total.
        /// </summary>
        internal int FaceCount
        {
            get { return Models.Sum(model => model.FaceCount); }
        }

        public void Dispose()
        {
            foreach (ModelResult model in Models) if (model != null) model.Dispose();
        }
    }

    internal static class FixedSectionSetBuilder
    {
        /// <summary>
        /// Validates the section count and keeps a FixedPathInput alive for the whole build. The
        /// returned result must be disposed by the caller, and any models already built are
        /// disposed if a later step throws.
        /// </summary>
        internal static FixedSectionSetResult Build(
            Rhino.RhinoDoc doc,
            Curve path,
            IReadOnlyList<Curve> sections,
            ModelOptions options,
            ICollection<Guid> excluded,
            Point3d? anchor,
            bool scripted,
            SelectionHighlight highlight = null,
            LpswPathSelection selection = null)
        {
            if (sections == null || sections.Count < 1 || sections.Count > 32)
                throw new ArgumentException("生成需要 1 至 32 个剖面。");
            using (FixedPathInput input = new FixedPathInput(doc, path, options, excluded, selection))
            {
                int referenceIndex = ReferenceIndex(sections, anchor);
                ModelResult[] models = new ModelResult[sections.Count];
                try
                {
                    // The reference is built first with the caller's anchor, which may be null.
                    // Its result fixes the path direction, height axis and section anchor for all
                    // other sections.
                    models[referenceIndex] = CloudModelClient.Build(doc, input.Path,
                        sections[referenceIndex], options, doc.ModelAbsoluteTolerance,
                        anchor, null, null, null, scripted);
                    ModelOptions shared = SharedOptions(
                        input.Path, models[referenceIndex], options, doc.ModelAbsoluteTolerance);
                    for (int i = 0; i < sections.Count; i++)
                    {
                        if (i == referenceIndex) continue;
                        // The other sections reuse the shared options and the reference's
                        // SectionAnchor, so each one is positioned against the same point.
                        models[i] = CloudModelClient.Build(doc, input.Path, sections[i],
                            shared, doc.ModelAbsoluteTolerance,
                            models[referenceIndex].SectionAnchor, null, null, null, scripted);
                        // Every model must match the reference in AccountOwner and DocumentSerial.
                        // Its path and section anchors must lie within model tolerance of the
                        // reference's, and its SectionHeight vector must differ by less than 1e-8.
                        if (models[i].AccountOwner != models[referenceIndex].AccountOwner ||
                            models[i].DocumentSerial != models[referenceIndex].DocumentSerial ||
                            models[i].PathAnchor.DistanceTo(models[referenceIndex].PathAnchor) >
                                doc.ModelAbsoluteTolerance ||
                            models[i].SectionAnchor.DistanceTo(
                                models[referenceIndex].SectionAnchor) > doc.ModelAbsoluteTolerance ||
                            (models[i].SectionHeight - models[referenceIndex].SectionHeight).Length > 0.00000001)
                        {
                            throw new InvalidOperationException(
                                "整套剖面的账号、图纸或定位不一致，请重新生成。");
                        }
                    }
                    // The highlight is updated only after all models pass the consistency check.
                    input.UpdateHighlight(highlight);
                    return new FixedSectionSetResult(models);
                }
                catch
                {
                    foreach (ModelResult model in models) if (model != null) model.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the section whose closest point lies nearest the anchor. With no anchor, or when
        /// ClosestPoint fails for every section, section 0 is used, and the strict comparison keeps
        /// the earliest index on ties.
        /// </summary>
        private static int ReferenceIndex(IReadOnlyList<Curve> sections, Point3d? anchor)
        {
            if (!anchor.HasValue) return 0;
            int best = 0;
            double bestDistance = double.PositiveInfinity;
            for (int i = 0; i < sections.Count; i++)
            {
                double t;
                if (!sections[i].ClosestPoint(anchor.Value, out t)) continue;
                double distance = sections[i].PointAt(t).DistanceTo(anchor.Value);
                if (distance < bestDistance) { bestDistance = distance; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Copies the options and pins the direction and height axis taken from the reference
        /// result, so the other sections build with the same orientation.
        /// </summary>
        internal static ModelOptions SharedOptions(Curve input, ModelResult reference,
            ModelOptions options, double tolerance)
        {
            ModelOptions shared = options.Copy();
            // Automatic direction is switched off because the direction is set below from the
            // reference's path anchor.
            shared.AutomaticDirection = false;
            Point3d startAnchor = input.PointAtStart;
            Point3d endAnchor = input.PointAtEnd;
            // With auxiliary cuts, the first and last exact segments are left out. The anchors
            // move to the start of the second segment and the end of the second-to-last, and fewer
            // than three segments throws.
            if (options.AuxiliaryCuts)
            {
                Curve[] segments = CurveSegments.Exact(input, tolerance);
                try
                {
                    if (segments.Length < 3)
                        throw new InvalidOperationException("首尾辅助路径无效。");
                    startAnchor = segments[1].PointAtStart;
                    endAnchor = segments[segments.Length - 2].PointAtEnd;
                }
                finally
                {
                    foreach (Curve segment in segments) segment.Dispose();
                }
            }
            // The path is reversed when the reference's PathAnchor lies closer to the end anchor
            // than to the start anchor.
            shared.ReversePath = reference.PathAnchor.DistanceTo(endAnchor) <
                reference.PathAnchor.DistanceTo(startAnchor);
            Vector3d[] axes = new Vector3d[] {
                Vector3d.XAxis, -Vector3d.XAxis, Vector3d.YAxis, -Vector3d.YAxis
            };
            // Maps the reference height vector to option values 1 to 4 (+X, −X, +Y, −Y), matching
            // the command's HeightAxis list where 0 is Auto. For −Y, FindIndex gives 3, so
            // HeightAxis is 4. An unmatched vector gives −1 + 1 = 0 and throws.
            shared.HeightAxis = Array.FindIndex(axes,
                axis => (axis - reference.SectionHeight).Length < 0.00000001) + 1;
            if (shared.HeightAxis == 0)
                throw new InvalidOperationException("整套剖面的高度方向无效。");
            return shared;
        }
    }

    internal static class FixedSectionSetCommand
    {
        private static LocalizeStringPair Text(string english, string chinese)
        {
            return new LocalizeStringPair(english, chinese);
        }

        /// <summary>
        /// options is passed by ref and is replaced each time a rebuild succeeds, so the caller
        /// sees the last committed settings even after a later cancel. The preview set is disposed
        /// and the highlight cleared on every exit.
        /// </summary>
        internal static Rhino.Commands.Result Run(Rhino.RhinoDoc doc,
            Rhino.Commands.RunMode mode, LpswPathSelection path,
            IReadOnlyList<Curve> sections, SelectionHighlight highlight, ref ModelOptions options)
        {
            FixedSectionSetResult preview = null;
            using (ModelPreview display = new ModelPreview())
            {
                try
                {
                    // An empty section list fails before any path resolution.
                    if (sections.Count == 0) return Rhino.Commands.Result.Failure;
                    if (path.Resolve(options, highlight) != Rhino.Commands.Result.Success)
                        return Rhino.Commands.Result.Cancel;
                    path.Show(highlight, options.AuxiliaryCuts, sections);
                    if (sections.Count > 1)
                        Rhino.RhinoApp.WriteLine("已识别 {0} 个剖面，共用一条路径；保留整套剖面的原有间距和相对位置。",
                            sections.Count);
                    // The anchor starts unset, so the first build uses section 0 as the reference.
                    Point3d? anchor = null;
                    // Cancellation goes to the outer handler. Any other failure returns Failure
                    // outside interactive mode, while in interactive mode the loop below starts
                    // with no preview.
                    try { preview = Build(doc, path, sections, options,
                        anchor, mode == Rhino.Commands.RunMode.Scripted); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) {
                        Rhino.RhinoApp.WriteLine("预览失败：{0}", ex.Message);
                        if (mode != Rhino.Commands.RunMode.Interactive)
                            return Rhino.Commands.Result.Failure;
                    }
                    if (mode == Rhino.Commands.RunMode.Interactive)
                    {
                        // Each pass shows the current preview, if any, and asks for one option.
                        // The loop ends only by Enter with a preview or by a return.
                        while (true)
                        {
                            display.Models = preview == null ? null : preview.Models;
                            display.Enabled = preview != null;
                            doc.Views.Redraw();
                            if (preview != null)
                                Rhino.RhinoApp.WriteLine("预览：{0} 个剖面，共 {1} 个面。",
                                    sections.Count, preview.FaceCount);
                            // Edits go to copies of the settings and the path, so a failed rebuild
                            // leaves the committed state untouched.
                            ModelOptions settings = options.Copy();
                            using (LpswPathSelection candidatePath = path.Copy())
                            using (GetOption getter = new GetOption())
                            {
                                getter.SetCommandPrompt(preview == null
                                    ? "调整辅助线、对应点、方向或裁切方式后重试；Esc 取消"
                                    : "回车写入模型；可重选首尾辅助线、调整对应点和方向；Esc 取消");
                                // Enter is accepted only when there is a preview to write.
                                getter.AcceptNothing(preview != null);
                                OptionToggle auxiliary = new OptionToggle(settings.AuxiliaryCuts,
                                    Text("WholePath", "整条路径"), Text("Auxiliary", "首尾辅助线"));
                                OptionToggle reverse = new OptionToggle(settings.ReversePath,
                                    Text("Normal", "正向"), Text("Reversed", "反向"));
                                OptionToggle flip = new OptionToggle(settings.FlipSide,
                                    Text("Normal", "默认侧"), Text("Flipped", "另一侧"));
                                getter.AddOptionToggle(Text("Cuts", "裁切方式"), ref auxiliary);
                                getter.AddOptionToggle(Text("Reverse", "路径方向"), ref reverse);
                                getter.AddOptionToggle(Text("Side", "剖面侧向"), ref flip);
                                int heightIndex = getter.AddOptionList(Text("HeightAxis", "高度方向"), new[] {
                                    Text("Auto", "自动"), Text("PositiveX", "X正向"), Text("NegativeX", "X负向"),
                                    Text("PositiveY", "Y正向"), Text("NegativeY", "Y负向")
                                }, settings.HeightAxis);
                                OptionDouble elevation = new OptionDouble(settings.Elevation);
                                OptionDouble offsetX = new OptionDouble(settings.OffsetX);
                                OptionDouble offsetY = new OptionDouble(settings.OffsetY);
                                getter.AddOptionDouble(Text("Elevation", "标高"), ref elevation);
                                getter.AddOptionDouble(Text("MoveX", "X向移动"), ref offsetX);
                                getter.AddOptionDouble(Text("MoveY", "Y向移动"), ref offsetY);
                                int anchorIndex = getter.AddOption(Text("Anchor", "剖面对应点"));
                                int autoAnchorIndex = getter.AddOption(Text("AutoAnchor", "自动对应点"));
                                int limitIndex = getter.AddOption(Text("EndLimits", "重选首尾辅助线"));
                                int pathIndex = getter.AddOption(Text("Path", "重选路径"));
                                Rhino.Input.GetResult makeResult = getter.Get();
                                // Any result other than Enter with a preview, or an option pick,
                                // cancels the command, for example Esc.
                                if (makeResult == Rhino.Input.GetResult.Nothing && preview != null) break;
                                if (makeResult != Rhino.Input.GetResult.Option)
                                    return Rhino.Commands.Result.Cancel;
                                Point3d? candidateAnchor = anchor;
                                if (getter.OptionIndex() == anchorIndex)
                                {
                                    using (GetPoint picker = new GetPoint())
                                    {
                                        picker.SetCommandPrompt("在所选剖面上选择对应点");
                                        // With a single section the pick is constrained to that
                                        // curve. With several, the picked point is snapped
                                        // afterwards to the nearest section.
                                        if (sections.Count == 1) picker.Constrain(sections[0], false);
                                        if (picker.Get() != Rhino.Input.GetResult.Point) continue;
                                        double bestDistance = double.PositiveInfinity;
                                        Point3d snapped = Point3d.Unset;
                                        foreach (Curve section in sections)
                                        {
                                            double parameter;
                                            if (!section.ClosestPoint(picker.Point(), out parameter)) continue;
                                            Point3d candidate = section.PointAt(parameter);
                                            double distance = candidate.DistanceTo(picker.Point());
                                            if (distance < bestDistance)
                                            {
                                                bestDistance = distance;
                                                snapped = candidate;
                                            }
                                        }
                                        // A point farther than ten times the model tolerance from
                                        // every section is refused, and the loop continues with
                                        // the previous preview.
                                        if (bestDistance > doc.ModelAbsoluteTolerance * 10.0)
                                        {
                                            Rhino.RhinoApp.WriteLine("对应点须在所选剖面上，已保留上次预览。");
                                            continue;
                                        }
                                        candidateAnchor = snapped;
                                    }
                                }
                                // AutoAnchor clears the anchor, so the next build falls back to
                                // section 0 as the reference.
                                if (getter.OptionIndex() == autoAnchorIndex) candidateAnchor = null;
                                // Toggle and number values are copied on every pass because
                                // picking any of them updates its CurrentValue. The list index is
                                // read only when the list itself was the chosen option.
                                settings.AuxiliaryCuts = auxiliary.CurrentValue;
                                settings.ReversePath = reverse.CurrentValue;
                                settings.FlipSide = flip.CurrentValue;
                                settings.Elevation = elevation.CurrentValue;
                                settings.OffsetX = offsetX.CurrentValue;
                                settings.OffsetY = offsetY.CurrentValue;
                                if (getter.OptionIndex() == heightIndex)
                                    settings.HeightAxis = getter.Option().CurrentListOptionIndex;
                                // The old preview is hidden while the rebuild runs.
                                display.Enabled = false;
                                try
                                {
                                    // Path and EndLimits act on the copied path, and a failed
                                    // reselect or resolve skips the rebuild. The rebuild inside
                                    // this loop is never run as scripted.
                                    if (getter.OptionIndex() == pathIndex && candidatePath.Reselect(
                                        highlight, settings.AuxiliaryCuts) != Rhino.Commands.Result.Success)
                                        continue;
                                    if (candidatePath.Resolve(settings, highlight,
                                        getter.OptionIndex() == limitIndex) != Rhino.Commands.Result.Success)
                                        continue;
                                    FixedSectionSetResult result = Build(
                                        doc, candidatePath, sections,
                                        settings, candidateAnchor, false);
                                    // The new models are shown and the old preview is disposed.
                                    // Only then are the path, settings and anchor adopted as the
                                    // committed state.
                                    display.Models = result.Models;
                                    if (preview != null) preview.Dispose();
                                    preview = result;
                                    path.Adopt(candidatePath);
                                    options = settings;
                                    anchor = candidateAnchor;
                                }
                                catch (OperationCanceledException) { return Rhino.Commands.Result.Cancel; }
                                catch (Exception ex) {
                                    Rhino.RhinoApp.WriteLine("无法使用该设置，保留上次预览：{0}", ex.Message);
                                }
                                finally { path.Show(highlight, options.AuxiliaryCuts, sections); }
                            }
                        }
                    }
                    // Preview is non-null here. A failed first build has already returned outside
                    // interactive mode, and the interactive loop exits only when a preview exists.
                    display.Enabled = false;
                    // A single section is written with ModelWriter.Add, and a set of sections with
                    // AddSet.
                    Guid[] ids = sections.Count == 1
                        ? ModelWriter.Add(doc, preview.Models[0])
                        : ModelWriter.AddSet(doc, preview.Models);
                    Rhino.RhinoApp.WriteLine("已生成 {0} 个多重曲面，共 {1} 个面。输入曲线已保留。",
                        ids.Length, preview.FaceCount);
                    // A failure to save the settings is only reported, because the models are
                    // already in the document.
                    try { SettingsStore.Save(options); }
                    catch (Exception saveEx) { Rhino.RhinoApp.WriteLine("模型已生成，设置保存失败：{0}", saveEx.Message); }
                    return Rhino.Commands.Result.Success;
                }
                catch (OperationCanceledException)
                {
                    return Rhino.Commands.Result.Cancel;
                }
                catch (Exception ex)
                {
                    Rhino.RhinoApp.WriteLine("常规建模失败：{0}", ex.Message);
                    return Rhino.Commands.Result.Failure;
                }
                finally
                {
                    // This cleanup also runs after a successful write, so the preview set is
                    // disposed once the models have been added.
                    display.Enabled = false;
                    display.Models = null;
                    if (preview != null) preview.Dispose();
                    highlight.Clear();
                    doc.Views.Redraw();
                }
            }
        }

        /// <summary>
        /// Passes the selection's original curve and excluded ids to the builder, with the
        /// selection itself as the path source and no highlight.
        /// </summary>
        private static FixedSectionSetResult Build(Rhino.RhinoDoc doc, LpswPathSelection path,
            IReadOnlyList<Curve> sections, ModelOptions options, Point3d? anchor, bool scripted)
        {
            return FixedSectionSetBuilder.Build(doc, path.Original, sections, options,
                path.Excluded, anchor, scripted, null, path);
        }
    }
}
