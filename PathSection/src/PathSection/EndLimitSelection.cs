/*
 * Runs the prompt loop for fixing the path's end helper lines. The user picks two helper curves or
 * chooses an option. Picks are limited to curves with at least one straight piece the selection
 * accepts. Options can turn end cutting off, switch to whole-rail mode and ask again, or retry the
 * automatic or path-end readings. Each successful exit sets AuxiliaryCuts and highlights the
 * limits. TrySelected accepts a pick only when exactly one pairing of straight pieces from the two
 * objects succeeds.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;

namespace PathSection;

internal static class EndLimitSelection
{
    /// <summary>
    /// Pairs each option's English name with its localized name.
    /// </summary>
    private static LocalizeStringPair Text(string english, string chinese) =>
        new(english, chinese);

    internal static Result Run(RhinoDoc doc, LpswPathSelection selection,
        ModelOptions options, SelectionHighlight highlight)
    {
        // Failures and the whole-rail option loop back to a fresh prompt; only success or
        // cancellation returns.
        while (true)
        {
            using var picker = new GetObject();
            picker.SetCommandPrompt("补选首尾两条辅助直线（顺序不限）；或重新识别端线、不裁切端部");
            picker.GeometryFilter = ObjectType.Curve;
            picker.SubObjectSelect = true;
            // Preselected objects are not used, so the two helpers are always picked here.
            picker.EnablePreSelect(false, true);
            int pathEndsOption = picker.AddOption(Text(
                "PathEnds", "首末段作辅助线"));
            int wholeRailOption = picker.AddOption(Text(
                "WholeRail", "整条作为主体"));
            int wholePathOption = picker.AddOption(Text(
                "WholePath", "不裁切端部"));
            int autoOption = picker.AddOption(Text(
                "AutoLimits", "重新识别端线"));
            // The helper pieces are only tested here, so they are disposed once the test is done.
            picker.SetCustomGeometryFilter((item, geometry, component) =>
            {
                if (geometry is not Curve curve || !curve.IsValid)
                    return false;
                Curve[] lines = EndLimitFinder.HelperSegments(curve, doc.ModelAbsoluteTolerance);
                try
                {
                    return lines.Any(line =>
                        selection.CanSelect(item.Id, line));
                }
                finally { foreach (var line in lines) line.Dispose(); }
            });
            var result = picker.GetMultiple(2, 2);
            if (result == GetResult.Option)
            {
                if (picker.OptionIndex() == wholePathOption)
                {
                    // With cuts off, the path is used as drawn and no limits are recorded.
                    options.AuxiliaryCuts = false;
                    return Result.Success;
                }
                if (picker.OptionIndex() == wholeRailOption)
                {
                    selection.UseWholeRail();
                    RhinoApp.WriteLine("已指定整条所选路径为主体，请选择两条独立辅助线。");
                    // Loops so the user now picks the two independent helpers.
                    continue;
                }
                if (picker.OptionIndex() == autoOption)
                {
                    if (!selection.TryIndependentLimits(out var found))
                    { RhinoApp.WriteLine(found); continue; }
                    options.AuxiliaryCuts = true;
                    ModelSelectionFeedback.ShowEndLimits(doc, selection.First!, selection.Second!, highlight);
                    RhinoApp.WriteLine(found);
                    return Result.Success;
                }
                if (picker.OptionIndex() == pathEndsOption)
                {
                    if (!selection.TryPathEnds(out var found))
                    { RhinoApp.WriteLine(found); continue; }
                    options.AuxiliaryCuts = true;
                    ModelSelectionFeedback.ShowEndLimits(doc, selection.First!, selection.Second!, highlight);
                    RhinoApp.WriteLine(found);
                    return Result.Success;
                }
                // Unrecognized option indices just repeat the prompt.
                continue;
            }
            // Any non-object, non-option result leaves. An otherwise successful command state is
            // reported as Cancel because no limits were chosen.
            if (result != GetResult.Object)
                return picker.CommandResult() == Result.Success
                    ? Result.Cancel : picker.CommandResult();
            if (!TrySelected(doc, selection, picker.Object(0), picker.Object(1),
                out string error))
            { RhinoApp.WriteLine(error); continue; }
            options.AuxiliaryCuts = true;
            ModelSelectionFeedback.ShowEndLimits(doc, selection.First!,
                selection.Second!, highlight);
            return Result.Success;
        }
    }

    /// <summary>
    /// Tries every pairing of pieces near each pick point on its own copy of the selection. Each
    /// success replaces and disposes the previous one. Zero or several successes fail; exactly one
    /// is adopted into the selection. The winning copy is disposed after adoption on every path.
    /// </summary>
    internal static bool TrySelected(RhinoDoc doc, LpswPathSelection selection,
        ObjRef first, ObjRef second, out string error)
    {
        Curve[] firstLines = EndLimitFinder.HelperSegments(first.Curve(), doc.ModelAbsoluteTolerance);
        Curve[] secondLines = EndLimitFinder.HelperSegments(second.Curve(), doc.ModelAbsoluteTolerance);
        LpswPathSelection? determined = null;
        int count = 0;
        try
        {
            foreach (var one in Prefer(firstLines, first, doc))
            foreach (var two in Prefer(secondLines, second, doc))
            {
                if (!selection.CanSelect(first.ObjectId, one) ||
                    !selection.CanSelect(second.ObjectId, two)) continue;
                var candidate = selection.Copy();
                if (!candidate.TrySetLimits(one, two,
                    new[] { first.ObjectId, second.ObjectId }, out _, false))
                { candidate.Dispose(); continue; }
                count++;
                determined?.Dispose();
                determined = candidate;
            }
            using (determined)
            {
                if (count != 1)
                { error = "所选对象中辅助直线未能唯一确定，请点选首尾具体直线段。"; return false; }
                selection.Adopt(determined);
                error = "已确定首尾辅助直线段。";
                return true;
            }
        }
        finally
        {
            foreach (var line in firstLines) line.Dispose();
            foreach (var line in secondLines) line.Dispose();
        }
    }

    /// <summary>
    /// Keeps pieces within tolerance of the nearest distance to the pick point. Example: distances
    /// 0.2, 0.2005 and 3 with tolerance 0.001 keep the first two. Without a valid pick point, or
    /// with one piece or none, all pieces are kept.
    /// </summary>
    private static Curve[] Prefer(Curve[] lines, ObjRef reference, RhinoDoc doc)
    {
        Point3d point = reference.SelectionPoint();
        if (!point.IsValid || lines.Length <= 1) return lines;
        double nearest = lines.Min(line =>
            line.ClosestPoint(point, out double t) ?
                line.PointAt(t).DistanceTo(point) : double.MaxValue);
        double tolerance = doc.ModelAbsoluteTolerance;
        return lines.Where(line =>
            (line.ClosestPoint(point, out double t) ?
                line.PointAt(t).DistanceTo(point) : double.MaxValue) <=
            nearest + tolerance).ToArray();
    }
}
