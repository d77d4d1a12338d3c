/*
 * Runs the LPSW command. It loads the stored options, and a sign-in check must pass before any
 * prompt appears. The user first picks the path curves, and options on that prompt can hand the
 * run to the variable-face or transition command instead. It then highlights the path and asks for
 * the section curves, refusing any curve already used. The path, the sections, the highlight and
 * the options all go to FixedSectionSetCommand.Run. Every exit clears the highlight, disposes the
 * path and redraws the views, and the options are remembered unless another command took over.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace PathSection
{
    [Guid("e8039e3b-590f-499e-a820-ef390a6778dd")]
    public sealed class ModelingCommand : Command
    {
        public override string EnglishName => "LPSW";
        public override string LocalName => "LPSW";

        private static LocalizeStringPair Text(string english, string chinese)
        {
            return new LocalizeStringPair(english, chinese);
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var options = SettingsStore.Load();
            // Joined output is switched on for this run whatever was stored. Because the options
            // are remembered at the end, the stored value becomes true as well.
            options.JoinOutput = true;
            // Set just before handing off to another command, so the outer finally skips
            // SettingsStore.Remember for this run.
            var launchOtherCommand = false;
            // Owned here and disposed in the outer finally. FixedSectionSetCommand receives this
            // same object, not the copy made below.
            LpswPathSelection reusablePath = null;
            using (var highlight = new SelectionHighlight())
            using (var fixedSection = new FixedSectionInput())
            try
            {
                if (!MemberAccountCommand.EnsureSignedIn(mode == RunMode.Interactive))
                    return Result.Cancel;
                // Passed to both Read calls. The section prompt's filter rejects any id in it, so
                // a curve taken for the path cannot be picked again as a section.
                var used = new HashSet<Guid>();
                using (var path = new GetObject())
                {
                    path.SetCommandPrompt("选择完整主体路径（开启裁切时自动识别连接两端的辅助线，不限颜色），回车确认");
                    path.GeometryFilter = ObjectType.Curve;
                    path.SubObjectSelect = false;

                    var cuts = new OptionToggle(options.AuxiliaryCuts, Text("WholePath", "整条路径"), Text("Auxiliary", "首尾辅助线"));
                    path.AddOptionToggle(Text("Cuts", "裁切方式"), ref cuts);
                    var variableIndex = path.AddOption(Text("Variable", "变量面"));
                    var transitionIndex = path.AddOption(Text("Transition", "多剖面渐变板"));
                    GetResult result;
                    // Clicking an option makes GetMultiple return GetResult.Option, so the loop
                    // asks again. The toggle is copied into options after each answer, so a
                    // cancelled prompt still keeps the last choice, which the finally then
                    // remembers.
                    for (;;)
                    {
                        result = path.GetMultiple(1, 0);
                        options.AuxiliaryCuts = cuts.CurrentValue;
                        if (result != GetResult.Option)
                            break;
                        if (path.OptionIndex() == variableIndex)
                        {
                            launchOtherCommand = true;
                            return VariableWidthCommand.Run(doc, mode, options);
                        }
                        if (path.OptionIndex() == transitionIndex)
                        {
                            launchOtherCommand = true;
                            return TransitionCommand.Run(doc, mode, options);
                        }
                    }
                    if (result != GetResult.Object)
                        return path.CommandResult();
                    reusablePath = LpswPathSelection.Read(doc, path, used, options.AuxiliaryCuts);
                }

                // Automatic detection and the highlight work on this copy, which the inner finally
                // disposes, while reusablePath goes on to FixedSectionSetCommand unchanged.
                var originalPath = reusablePath.Copy();
                try
                {
                    if (options.AuxiliaryCuts && originalPath.TryAutomatic(out var automaticMessage))
                        RhinoApp.WriteLine(automaticMessage);
                    originalPath.Show(highlight, options.AuxiliaryCuts);
                    if (mode == RunMode.Interactive)
                        highlight.Flash(doc, 2, 140, 70);
                    using (var pick = new GetObject())
                    {
                        pick.SetCommandPrompt("选择一个或整套剖面（选全各剖面线段，回车确认；整套保留原有间距）");
                        pick.GeometryFilter = ObjectType.Curve;
                        pick.SubObjectSelect = false;
                        // Objects selected before the command starts are not accepted here, so the
                        // section curves must be picked at this prompt.
                        pick.EnablePreSelect(false, true);
                        pick.SetCustomGeometryFilter((item, geometry, component) =>
                            !used.Contains(item.Id));
                        if (pick.GetMultiple(1, 0) != GetResult.Object)
                            return pick.CommandResult();

                        var sectionReferences = new List<ObjRef>();
                        for (var i = 0; i < pick.ObjectCount; i++)
                            sectionReferences.Add(pick.Object(i));
                        using (var setSelection = FixedSectionSelection.Read(
                            doc,
                            sectionReferences,
                            used,
                            doc.ModelAbsoluteTolerance))
                        {
                            // The curves move into fixedSection, whose using block outlives the
                            // run call. Clearing the list leaves setSelection holding none of them
                            // when its using block ends.
                            fixedSection.Curves.AddRange(setSelection.Curves);
                            setSelection.Curves.Clear();
                        }
                    }
                    // Options are passed by ref, so changes made by the set command are the ones
                    // the finally remembers.
                    return FixedSectionSetCommand.Run(
                        doc,
                        mode,
                        reusablePath,
                        fixedSection.Curves,
                        highlight,
                        ref options);
                }
                finally
                {
                    originalPath?.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation thrown anywhere in the run ends the command as Cancel and prints
                // no failure message.
                return Result.Cancel;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("路剖三维失败：{0}", ex.Message);
                return Result.Failure;
            }
            finally
            {
                // This also runs after a hand-off to another command has returned, so the
                // highlight is cleared and the views redrawn on every exit.
                highlight.Clear();
                reusablePath?.Dispose();
                doc.Views.Redraw();
                if (!launchOtherCommand) SettingsStore.Remember(options);
            }
        }
    }
}
