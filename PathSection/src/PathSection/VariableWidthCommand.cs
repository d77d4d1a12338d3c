/*
 * Builds a variable-width surface set from one path, one or more section curves and guide curves,
 * then writes it to the document after an optional interactive preview. The command asks for the
 * path, the sections and the guides in that order, and records each chosen object id so that later
 * picks cannot reuse it. VariableSectionSetBuilder builds the reference section first and fixes
 * direction and height axis from that result. It then builds each other section with those
 * settings and checks that all models agree. In interactive mode the user can change options and
 * rebuild, and a failed rebuild keeps the last good preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using PathSection.Geometry;

namespace PathSection
{
    /// <summary>
    /// Builds one model per section, so that every section of a set shares path direction, height
    /// axis and placement.
    /// </summary>
    internal static class VariableSectionSetBuilder
    {
        internal static VariableSectionSetResult Build(
            RhinoDoc doc,
            Curve path,
            IReadOnlyList<Curve> sections,
            IReadOnlyList<Curve> guides,
            Curve firstLimit,
            Curve secondLimit,
            ModelOptions options,
            Point3d? anchor,
            bool scripted)
        {
            // Input rules are 1 to 32 sections, at least one guide and a non-null path; the
            // section count is checked first.
            if (sections == null || sections.Count < 1 || sections.Count > 32)
            {
                throw new ArgumentException("变量面需要 1 至 32 个剖面。");
            }
            if (guides == null || guides.Count == 0)
            {
                throw new ArgumentException("变量面至少需要一条主视图控制线。");
            }
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            // With one section there is no set to align, so it is built directly with the caller's
            // options and without the section list.
            if (sections.Count == 1)
            {
                return new VariableSectionSetResult(
                    new ModelResult[] { CloudModelClient.Build(doc, path, sections[0], options, doc.ModelAbsoluteTolerance, anchor, guides, firstLimit, secondLimit, scripted) });
            }

            // The reference section is built first with the caller's options and anchor, and its
            // result then fixes the options for the rest.
            int reference = ReferenceIndex(sections, anchor);
            ModelResult[] models = new ModelResult[sections.Count];
            try
            {
                ModelResult first = models[reference] = CloudModelClient.Build(
                    doc,
                    path,
                    sections[reference],
                    options,
                    doc.ModelAbsoluteTolerance,
                    anchor,
                    guides,
                    firstLimit,
                    secondLimit,
                    scripted,
                    sections);
                // If either limit is given, SharedOptions does not take the path ends from
                // auxiliary segments.
                ModelOptions shared = SharedOptions(
                    path,
                    first,
                    options,
                    firstLimit != null || secondLimit != null,
                    doc.ModelAbsoluteTolerance);
                for (int index = 0; index < sections.Count; index++)
                {
                    if (index == reference)
                    {
                        continue;
                    }
                    // The other sections use the shared options and the reference's SectionAnchor
                    // instead of the caller's anchor, so every section is placed against the same
                    // point.
                    models[index] = CloudModelClient.Build(
                        doc,
                        path,
                        sections[index],
                        shared,
                        doc.ModelAbsoluteTolerance,
                        first.SectionAnchor,
                        guides,
                        firstLimit,
                        secondLimit,
                        scripted,
                        sections);
                    ModelResult model = models[index];
                    // Each model must match the reference in account owner and document serial,
                    // place both anchors within the model tolerance, and have a SectionHeight
                    // within 1e-8.
                    if (model.AccountOwner != first.AccountOwner
                        || model.DocumentSerial != first.DocumentSerial
                        || model.PathAnchor.DistanceTo(first.PathAnchor) > doc.ModelAbsoluteTolerance
                        || model.SectionAnchor.DistanceTo(first.SectionAnchor) > doc.ModelAbsoluteTolerance
                        || (model.SectionHeight - first.SectionHeight).Length > 1e-8)
                    {
                        throw new InvalidOperationException("整套变量面剖面的账号、图纸或定位不一致，请重新生成。");
                    }
                }
                return new VariableSectionSetResult(models);
            }
            catch
            {
                // Any failure, including a mismatch, disposes every model built so far; slots not
                // yet built are null and skipped.
                foreach (ModelResult model in models)
                {
                    model?.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Returns 0 when there is no anchor; otherwise returns the index of the section whose
        /// closest point lies nearest the anchor. Sections whose closest-point search fails are
        /// skipped, and a tie keeps the earlier index because the comparison is strict.
        /// </summary>
        private static int ReferenceIndex(IReadOnlyList<Curve> sections, Point3d? anchor)
        {
            if (!anchor.HasValue)
            {
                return 0;
            }
            int best = 0;
            double distance = Double.PositiveInfinity;
            for (int index = 0; index < sections.Count; index++)
            {
                if (!sections[index].ClosestPoint(anchor.Value, out double parameter))
                {
                    continue;
                }
                double candidate = sections[index].PointAt(parameter).DistanceTo(anchor.Value);
                if (candidate < distance)
                {
                    distance = candidate;
                    best = index;
                }
            }
            return best;
        }

        private static ModelOptions SharedOptions(
            Curve path,
            ModelResult reference,
            ModelOptions options,
            bool explicitLimits,
            double tolerance)
        {
            // Works on a copy so the caller's options keep their values. Automatic direction is
            // turned off so that the settings taken from the reference apply unchanged.
            ModelOptions shared = options.Copy();
            shared.AutomaticDirection = false;
            Point3d pathStart = path.PointAtStart;
            Point3d pathEnd = path.PointAtEnd;
            // With auxiliary cuts and no explicit limits, the first and last segments are treated
            // as the auxiliary lines. The ends compared below are then the inner ends of the
            // second and second-to-last segments, and fewer than three segments leave no body
            // between them.
            if (options.AuxiliaryCuts && !explicitLimits)
            {
                Curve[] exact = CurveSegments.Exact(path, tolerance);
                try
                {
                    if (exact.Length < 3)
                    {
                        throw new InvalidOperationException("首尾辅助路径无效。");
                    }
                    pathStart = exact[1].PointAtStart;
                    pathEnd = exact[exact.Length - 2].PointAtEnd;
                }
                finally
                {
                    // The segments are needed only for these two points and are disposed even when
                    // the count check throws.
                    foreach (Curve segment in exact)
                    {
                        segment.Dispose();
                    }
                }
            }
            // The path is reversed when the reference path anchor lies nearer the end than the
            // start, so the other sections follow the direction the reference resolved.
            shared.ReversePath = reference.PathAnchor.DistanceTo(pathEnd) < reference.PathAnchor.DistanceTo(pathStart);
            Vector3d[] axes = { Vector3d.XAxis, -Vector3d.XAxis, Vector3d.YAxis, -Vector3d.YAxis };
            // Maps the reference height vector to 1 to 4 for +X, -X, +Y and -Y, the same order as
            // the height list in Run, where 0 is Auto. For example, (0,-1,0) matches index 3 and
            // gives 4. A vector that matches no axis gives -1 + 1 = 0 and is refused.
            shared.HeightAxis = Array.FindIndex(axes, axis => (axis - reference.SectionHeight).Length < 1e-8) + 1;
            if (shared.HeightAxis == 0)
            {
                throw new InvalidOperationException("整套变量面高度方向无效。");
            }
            return shared;
        }
    }

    /// <summary>
    /// The Guid attribute gives the command a fixed id.
    /// </summary>
    [System.Runtime.InteropServices.Guid("FE06F994-2D58-4412-82AD-A7117398C61E")]
    public sealed class VariableWidthCommand : Command
    {
        public override string EnglishName => "LPSWVariable";
        private static LocalizeStringPair Text(string english, string chinese) =>
            new LocalizeStringPair(english, chinese);

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Starts from the stored settings; Run copies them before changing anything.
            return Run(doc, mode, SettingsStore.Load());
        }

        internal static Result Run(RhinoDoc doc, RunMode mode, ModelOptions settings)
        {
            // This is a working copy, and this command always joins its output whatever the stored
            // settings say.
            ModelOptions options = settings.Copy();
            options.JoinOutput = true;
            // Holds the ids of objects already chosen as path, section or guide. The later pickers
            // filter these out, so one object cannot fill two roles.
            HashSet<Guid> used = new HashSet<Guid>();
            List<Curve> guides = new List<Curve>();
            using (FixedSectionInput sections = new FixedSectionInput())
            using (ModelPreview model = new ModelPreview())
            using (SelectionHighlight highlight = new SelectionHighlight())
            {
                LpswPathSelection path = null;
                VariableSectionSetResult result = null;
                try
                {
                    // Sign-in may prompt only in interactive mode, and failing it cancels the
                    // command.
                    if (!MemberAccountCommand.EnsureSignedIn(mode == RunMode.Interactive))
                    {
                        return Result.Cancel;
                    }
                    Point3d? anchor;
                    using (GetObject getPath = new GetObject())
                    {
                        getPath.SetCommandPrompt("选择完整基准路径（开启裁切时自动识别连接两端的辅助线，不限颜色），回车确认");
                        getPath.GeometryFilter = ObjectType.Curve;
			            getPath.SubObjectSelect = false;
                        getPath.EnablePreSelect(false, true);
                        OptionToggle cuts = new OptionToggle(options.AuxiliaryCuts, Text("WholePath", "整条路径"), Text("Auxiliary", "首尾辅助线"));
                        getPath.AddOptionToggle(Text("Cuts", "裁切方式"), ref cuts);
                        GetResult pathResult;
                        // Changing the cuts toggle returns Option, so the prompt repeats with the
                        // new toggle value until objects are picked or the prompt ends another
                        // way.
                        do
                        {
                            pathResult = getPath.GetMultiple(1, 0);
                            options.AuxiliaryCuts = cuts.CurrentValue;
                        }
                        while (pathResult == GetResult.Option);
                        if (pathResult != GetResult.Object)
                        {
                            return getPath.CommandResult();
                        }
                        // The cuts choice is passed on because it decides whether auxiliary lines
                        // at the path ends are looked for.
                        path = LpswPathSelection.Read(doc, getPath, used, options.AuxiliaryCuts);
                    }
                    if (path.Resolve(options, highlight, false) != Result.Success)
                    {
                        return Result.Cancel;
                    }
                    path.Show(highlight, options.AuxiliaryCuts, null, null);
                    using (GetObject getSections = new GetObject())
                    {
                        getSections.SetCommandPrompt("选择一个或多个完整剖面（选全各剖面线段，回车确认）");
                        getSections.GeometryFilter = ObjectType.Curve;
			            getSections.SubObjectSelect = false;
                        getSections.EnablePreSelect(false, true);
                        getSections.SetCustomGeometryFilter((item, geometry, component) => !used.Contains(item.Id));
                        if (getSections.GetMultiple(1, 0) != GetResult.Object)
                        {
                            return getSections.CommandResult();
                        }
                        List<ObjRef> sectionRefs = new List<ObjRef>();
                        for (int index = 0; index < getSections.ObjectCount; index++)
                        {
                            sectionRefs.Add(getSections.Object(index));
                        }
                        // The curve references move into the outer input, and the temporary list
                        // is emptied before it is disposed, so the outer input keeps them for the
                        // rest of the command.
                        using (FixedSectionInput selected = FixedSectionSelection.Read(doc, sectionRefs, used, doc.ModelAbsoluteTolerance))
                        {
                            sections.Curves.AddRange(selected.Curves);
                            selected.Curves.Clear();
                        }
                    }
                    path.Show(highlight, options.AuxiliaryCuts, sections.Curves, null);
                    using (GetObject getGuides = new GetObject())
                    {
                        getGuides.SetCommandPrompt("选择与剖面折弯对应的主视图线（按这些线变化宽度；不选基准路径或端部封线）");
                        getGuides.GeometryFilter = ObjectType.Curve;
			            getGuides.SubObjectSelect = false;
                        getGuides.EnablePreSelect(false, true);
                        getGuides.SetCustomGeometryFilter((item, geometry, component) => !used.Contains(item.Id));
                        // The range is 0 to 1e11, and as the prompt says, 0 turns the start
                        // association limit off.
                        OptionDouble association = new OptionDouble(options.AssociationMaxError, 0, 1e11);
                        getGuides.AddOptionDouble(Text("AssociationError", "关联误差"), ref association, "起端关联误差上限，0 关闭；不限制沿路径变宽");
                        GetResult guideResult;
                        do
                        {
                            guideResult = getGuides.GetMultiple(1, 0);
                            options.AssociationMaxError = association.CurrentValue;
                        }
                        while (guideResult == GetResult.Option);
                        if (guideResult != GetResult.Object)
                        {
                            return getGuides.CommandResult();
                        }
                        for (int index = 0; index < getGuides.ObjectCount; index++)
                        {
                            // Guides are copies owned by this command and disposed in the outer
                            // finally block; an unreadable curve ends the command with Failure.
                            Curve guide = getGuides.Object(index).Curve()?.DuplicateCurve();
                            if (guide == null)
                            {
                                throw new ArgumentException("选中的控制线无效。");
                            }
                            guides.Add(guide);
                            used.Add(getGuides.Object(index).ObjectId);
                        }
                    }
                    path.Show(highlight, options.AuxiliaryCuts, sections.Curves, guides);
                    // The first build always uses the automatic anchor, and a picked anchor can
                    // only be set in the preview loop.
                    anchor = null;
                    try
                    {
                        result = Build(doc, path, sections.Curves, guides, options, anchor, mode == RunMode.Scripted);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation passes to the outer handler, which returns Cancel.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("变量面关联失败：{0}", ex.Message);
                        // In interactive mode a failed first build is not fatal. The result stays
                        // null, and the loop below asks for new settings, with Enter disabled
                        // until a build succeeds.
                        if (mode != RunMode.Interactive)
                        {
                            return Result.Failure;
                        }
                    }
                    if (mode == RunMode.Interactive)
                    {
                        while (true)
                        {
                            // Each pass shows the current models, or turns the preview off while
                            // there is no result.
                            model.Models = result?.Models;
                            model.Enabled = result != null;
                            doc.Views.Redraw();
                            if (result != null)
                            {
                                foreach (ModelResult item in result.Models)
                                {
                                    foreach (string line in item.WidthAssociations)
                                    {
                                        RhinoApp.WriteLine(line);
                                    }
                                }
                                RhinoApp.WriteLine("变量面预览：{0} 个剖面，共 {1} 个面。", sections.Curves.Count, result.FaceCount);
                            }
                            // Edits go to copies of the options and the path, and replace the
                            // current ones only after a rebuild succeeds; the path copy is
                            // disposed at the end of each pass.
                            ModelOptions candidateOptions = options.Copy();
                            using (LpswPathSelection candidatePath = path.Copy())
                            using (GetOption getOption = new GetOption())
                            {
                                getOption.SetCommandPrompt(result == null ? "调整辅助线、对应点、方向或裁切方式后重试；Esc 取消" : "回车写入变量面；可重选首尾辅助线、调整对应点和方向；Esc 取消");
                                getOption.AcceptNothing(result != null);
                                OptionToggle cuts = new OptionToggle(candidateOptions.AuxiliaryCuts, Text("WholePath", "整条路径"), Text("Auxiliary", "首尾辅助线"));
                                OptionToggle reverse = new OptionToggle(candidateOptions.ReversePath, Text("Normal", "正向"), Text("Reversed", "反向"));
                                OptionToggle flip = new OptionToggle(candidateOptions.FlipSide, Text("Normal", "默认侧"), Text("Flipped", "另一侧"));
                                getOption.AddOptionToggle(Text("Cuts", "裁切方式"), ref cuts);
                                getOption.AddOptionToggle(Text("Reverse", "路径方向"), ref reverse);
                                getOption.AddOptionToggle(Text("Side", "剖面侧向"), ref flip);
                                int heightIndex = getOption.AddOptionList(Text("HeightAxis", "高度方向"), new[]
                                {
                                    Text("Auto", "自动"),
                                    Text("PositiveX", "X正向"),
                                    Text("NegativeX", "X负向"),
                                    Text("PositiveY", "Y正向"),
                                    Text("NegativeY", "Y负向")
                                }, candidateOptions.HeightAxis);
                                int anchorIndex = getOption.AddOption(Text("Anchor", "剖面对应点"));
                                int autoAnchorIndex = getOption.AddOption(Text("AutoAnchor", "自动对应点"));
                                int endLimitsIndex = getOption.AddOption(Text("EndLimits", "重选首尾辅助线"));
                                int reselectPathIndex = getOption.AddOption(Text("Path", "重选路径"));
                                OptionDouble elevation = new OptionDouble(candidateOptions.Elevation);
                                OptionDouble offsetX = new OptionDouble(candidateOptions.OffsetX);
                                OptionDouble offsetY = new OptionDouble(candidateOptions.OffsetY);
                                OptionDouble errorOption = new OptionDouble(candidateOptions.AssociationMaxError, 0, 1e11);
                                getOption.AddOptionDouble(Text("AssociationError", "关联误差"), ref errorOption);
                                getOption.AddOptionDouble(Text("Elevation", "标高"), ref elevation);
                                getOption.AddOptionDouble(Text("MoveX", "X向移动"), ref offsetX);
                                getOption.AddOptionDouble(Text("MoveY", "Y向移动"), ref offsetY);
                                GetResult choice = getOption.Get();
                                // Enter is accepted only while a preview exists, so leaving the
                                // loop this way always leaves result non-null.
                                if (choice == GetResult.Nothing && result != null)
                                {
                                    break;
                                }
                                if (choice != GetResult.Option)
                                {
                                    return Result.Cancel;
                                }
                                Point3d? candidateAnchor = anchor;
                                if (getOption.OptionIndex() == anchorIndex)
                                {
                                    using (GetPoint point = new GetPoint())
                                    {
                                        point.SetCommandPrompt("在所选剖面上选择对应点");
                                        // The point is held to the curve only when there is one
                                        // section. With several sections, the pick is projected
                                        // onto each and the nearest projection is kept.
                                        if (sections.Curves.Count == 1)
                                        {
                                            point.Constrain(sections.Curves[0], false);
                                        }
                                        if (point.Get() != GetResult.Point)
                                        {
                                            continue;
                                        }
                                        double distance = Double.PositiveInfinity;
                                        Point3d picked = Point3d.Unset;
                                        foreach (Curve section in sections.Curves)
                                        {
                                            if (!section.ClosestPoint(point.Point(), out double parameter))
                                            {
                                                continue;
                                            }
                                            Point3d projected = section.PointAt(parameter);
                                            double candidate = projected.DistanceTo(point.Point());
                                            if (candidate < distance)
                                            {
                                                distance = candidate;
                                                picked = projected;
                                            }
                                        }
                                        // A pick farther than ten times the model tolerance from
                                        // every section is refused, e.g. beyond 0.01 with a
                                        // tolerance of 0.001; continue keeps the previous preview.
                                        if (distance > doc.ModelAbsoluteTolerance * 10)
                                        {
                                            RhinoApp.WriteLine("对应点须在所选剖面上，已保留上次预览。");
                                            continue;
                                        }
                                        candidateAnchor = picked;
                                    }
                                }
                                if (getOption.OptionIndex() == autoAnchorIndex)
                                {
                                    candidateAnchor = null;
                                }
                                // Every toggle and number value is copied on each pass, whichever
                                // option was chosen; the height axis changes only when its own
                                // list was picked.
                                candidateOptions.AuxiliaryCuts = cuts.CurrentValue;
                                candidateOptions.ReversePath = reverse.CurrentValue;
                                candidateOptions.FlipSide = flip.CurrentValue;
                                candidateOptions.Elevation = elevation.CurrentValue;
                                candidateOptions.OffsetX = offsetX.CurrentValue;
                                candidateOptions.OffsetY = offsetY.CurrentValue;
                                candidateOptions.AssociationMaxError = errorOption.CurrentValue;
                                if (getOption.OptionIndex() == heightIndex)
                                {
                                    candidateOptions.HeightAxis = getOption.Option().CurrentListOptionIndex;
                                }
                                // The preview is hidden during the rebuild, and the top of the
                                // loop turns it back on when a result exists.
                                model.Enabled = false;
                                try
                                {
                                    if (getOption.OptionIndex() == reselectPathIndex
                                        && candidatePath.Reselect(highlight, candidateOptions.AuxiliaryCuts) != Result.Success)
                                    {
                                        continue;
                                    }
                                    // The last argument is true only when the EndLimits option was
                                    // chosen.
                                    if (candidatePath.Resolve(candidateOptions, highlight, getOption.OptionIndex() == endLimitsIndex) != Result.Success)
                                    {
                                        continue;
                                    }
                                    // Rebuilds from the preview loop are never flagged as
                                    // scripted.
                                    VariableSectionSetResult candidate = Build(doc, candidatePath, sections.Curves, guides, candidateOptions, candidateAnchor, false);
                                    // The preview takes the new models before the old result is
                                    // disposed, so it never draws disposed breps. The path,
                                    // options and anchor are committed only at this point.
                                    model.Models = candidate.Models;
                                    result?.Dispose();
                                    result = candidate;
                                    path.Adopt(candidatePath);
                                    options = candidateOptions;
                                    anchor = candidateAnchor;
                                }
                                catch (OperationCanceledException)
                                {
                                    return Result.Cancel;
                                }
                                catch (Exception ex)
                                {
                                    RhinoApp.WriteLine("无法使用该设置，保留上次预览：{0}", ex.Message);
                                }
                                finally
                                {
                                    // Redraws the highlight from the committed options, whether or
                                    // not the rebuild worked.
                                    path.Show(highlight, options.AuxiliaryCuts, sections.Curves, guides);
                                }
                            }
                        }
                    }
                    model.Enabled = false;
                    // The result is non-null here, because a failed first build returns in
                    // scripted mode and the loop exits only with a preview. One section is written
                    // with Add and a set with AddSet.
                    Guid[] created = sections.Curves.Count == 1 ? ModelWriter.Add(doc, result.Models[0]) : ModelWriter.AddSet(doc, result.Models);
                    RhinoApp.WriteLine("已生成 {0} 个多重曲面，共 {1} 个面。原始曲线已保留。", created.Length, result.FaceCount);
                    return Result.Success;
                }
                catch (OperationCanceledException)
                {
                    return Result.Cancel;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("变量面建模失败：{0}", ex.Message);
                    return Result.Failure;
                }
                finally
                {
                    // Runs on every exit, including cancel. It stores the last accepted options,
                    // then releases the preview, result, path and guides.
                    SettingsStore.Remember(options);
                    model.Enabled = false;
                    model.Models = null;
                    result?.Dispose();
                    highlight.Clear();
                    path?.Dispose();
                    foreach (Curve guide in guides)
                    {
                        guide.Dispose();
                    }
                    doc.Views.Redraw();
                }
            }
        }

        /// <summary>
        /// Passes the auxiliary limits only when cuts are on; otherwise both are null and the
        /// builder uses the model path alone.
        /// </summary>
        private static VariableSectionSetResult Build(
            RhinoDoc doc,
            LpswPathSelection path,
            IReadOnlyList<Curve> sections,
            IReadOnlyList<Curve> guides,
            ModelOptions options,
            Point3d? anchor,
            bool scripted)
        {
            return VariableSectionSetBuilder.Build(doc, path.ModelPath(options.AuxiliaryCuts), sections, guides,
                options.AuxiliaryCuts ? path.First : null, options.AuxiliaryCuts ? path.Second : null,
                options, anchor, scripted);
        }
    }
}
