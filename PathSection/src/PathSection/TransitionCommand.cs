/*
 * Runs an interactive or scripted Rhino command that builds a transition plate from one path and 2
 * to 32 cross-section profiles, then adds the result to the document. Run picks the path, then the
 * profiles; TransitionProfileSelection places each profile at a normalized arc-length station
 * along the path and picks a matching anchor point on it. Build hands the path, profiles, anchors,
 * stations and per-profile height directions to CloudTransitionClient.Build. In interactive mode,
 * a loop rebuilds the preview for each option change and keeps the last good model until the user
 * presses Enter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;

using PathSection.Geometry;

namespace PathSection
{
  [System.Runtime.InteropServices.Guid("13b0f171-1bfa-461b-94fc-0b03c6ae372b")]
  public sealed class TransitionCommand : Command
  {
    /// <summary>
    /// The command name typed at the Rhino command line; it differs from the class name.
    /// </summary>
    public override string EnglishName { get { return "LPSWTransition"; } }

    /// <summary>
    /// Pairs an English label with a Chinese one so option names can follow the UI language.
    /// </summary>
    private static LocalizeStringPair Text(string english, string chinese)
    {
      return new LocalizeStringPair(english, chinese);
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      return Run(doc, mode, SettingsStore.Load());
    }

    /// <summary>
    /// Works on a copy of the settings, so changes made in this run never alter the loaded
    /// settings. The used set is shared by the path reader and the profile resolver. The second
    /// pick rejects any object id already in it.
    /// </summary>
    internal static Result Run(RhinoDoc doc, RunMode mode, ModelOptions settings)
    {
      ModelOptions options = settings.Copy();
      HashSet<Guid> used = new HashSet<Guid>();
      List<Curve> profiles = new List<Curve>();
      List<Point3d> anchors = new List<Point3d>();
      List<double> positions = new List<double>();
      using (SelectionHighlight highlight = new SelectionHighlight())
      using (ModelPreview preview = new ModelPreview())
      {
        LpswPathSelection path = null;
        ModelResult model = null;
        try
        {
          // Stops with Cancel whenever the sign-in check fails; the prompt is only allowed in
          // interactive runs.
          if (!MemberAccountCommand.EnsureSignedIn(mode == RunMode.Interactive)) return Result.Cancel;
          using (GetObject go = new GetObject())
          {
            go.SetCommandPrompt("多剖面渐变板：选择完整开放路径（开启裁切时自动识别连接两端的辅助线，不限颜色），回车确认");
            go.GeometryFilter = ObjectType.Curve;
            go.SubObjectSelect = false;
            go.EnablePreSelect(false, true);
            OptionToggle reverse = new OptionToggle(false, Text("AsDrawn", "原曲线方向"), Text("Reversed", "反向"));
            go.AddOptionToggle(Text("Reverse", "路径方向"), ref reverse);
            OptionToggle cuts = new OptionToggle(options.AuxiliaryCuts, Text("FullPath", "整条路径"), Text("AutoLimits", "识别首尾辅助线"));
            go.AddOptionToggle(Text("EndCuts", "首尾裁切"), ref cuts);
            GetResult result;
            // Clicking an option returns GetResult.Option rather than objects, so the prompt
            // repeats until objects are picked or the pick ends some other way.
            do
            {
              result = go.GetMultiple(1, 0);
              options.AuxiliaryCuts = cuts.CurrentValue;
            } while (result == GetResult.Option);
            if (result != GetResult.Object) return go.CommandResult();
            path = LpswPathSelection.Read(doc, go, used, options.AuxiliaryCuts);
            // Reversing comes after reading, so every later step sees the path in the chosen
            // direction.
            if (reverse.CurrentValue) path.Reverse();
          }
          if (path.Resolve(options, highlight, false) != Result.Success) return Result.Cancel;
          path.Show(highlight, options.AuxiliaryCuts, null, null);
          using (GetObject picks = new GetObject())
          {
            picks.SetCommandPrompt("选择起始、终止及中间完整剖面的全部曲线，回车确认；完整多段对象各自独立");
            picks.GeometryFilter = ObjectType.Curve;
            picks.SubObjectSelect = false;
            picks.EnablePreSelect(false, true);
            picks.SetCustomGeometryFilter((item, geometry, component) => !used.Contains(item.Id));
            // Requires at least two profile curves and accepts up to 4096;
            // TransitionProfileSelection later limits the number of resolved profiles to 32.
            if (picks.GetMultiple(2, 4096) != GetResult.Object) return picks.CommandResult();
            List<ObjRef> refs = new List<ObjRef>();
            for (int index = 0; index < picks.ObjectCount; index++) refs.Add(picks.Object(index));
            List<TransitionProfileInput> inputs = TransitionProfileSelection.Resolve(doc, refs, path.ModelPath(options.AuxiliaryCuts), used, doc.ModelAbsoluteTolerance);
            // Each input hands its curve over through TakeCurve, so the finally block only
            // disposes curves that were never taken, for example after a failure partway through.
            try
            {
              foreach (TransitionProfileInput input in inputs)
              {
                profiles.Add(input.TakeCurve());
                anchors.Add(input.Anchor);
                positions.Add(input.Position);
              }
            }
            finally { foreach (TransitionProfileInput input in inputs) input.Dispose(); }
          }
          path.Show(highlight, options.AuxiliaryCuts, profiles, null);
          // All entries start at 0, which is the Auto choice in the per-profile height list.
          int[] directions = new int[profiles.Count];
          int currentProfile = 0;
          // A failed first build is only reported in interactive mode, leaving model null. The
          // loop then refuses Enter until a later option change builds a model.
          try { model = Build(doc, path, profiles, anchors, positions, directions, options, mode == RunMode.Scripted); }
          catch (OperationCanceledException) { throw; }
          catch (Exception ex) { RhinoApp.WriteLine("渐变板预览失败：{0}", ex.Message); if (mode != RunMode.Interactive) return Result.Failure; }
          if (mode == RunMode.Interactive)
          {
            while (true)
            {
              preview.Model = model;
              preview.Enabled = model != null;
              doc.Views.Redraw();
              if (model != null) RhinoApp.WriteLine("多剖面渐变板预览：{0} 个剖面，{1} 个面。", profiles.Count, model.FaceCount);
              // Each pass works on copies of the path, options, anchors and directions. They are
              // committed only after a successful Build, so a failed trial leaves the accepted
              // state unchanged.
              using (LpswPathSelection currentPath = path.Copy())
              {
              ModelOptions trial = options.Copy();
              Point3d[] trialAnchors = anchors.ToArray();
              int[] trialDirections = (int[])directions.Clone();
              using (GetOption go = new GetOption())
              {
                go.AcceptNothing(model != null);
                go.SetCommandPrompt(model == null ? "调整辅助线、高度方向或侧向后重试；Esc 取消" : "回车写入渐变板；可重选辅助线或调整剖面和放置位置");
                // The initial value comes from the committed options, not from the trial copy.
                int axisOption = go.AddOptionList(Text("HeightAxis", "高度方向"), new[]
                  { Text("Auto", "自动"), Text("PositiveX", "X正向"), Text("NegativeX", "X负向"), Text("PositiveY", "Y正向"), Text("NegativeY", "Y负向") }, options.HeightAxis);
                OptionToggle sideOption = new OptionToggle(trial.FlipSide, Text("Normal", "默认侧"), Text("Flipped", "另一侧"));
                go.AddOptionToggle(Text("Side", "剖面侧向"), ref sideOption);
                OptionToggle cuts = new OptionToggle(trial.AuxiliaryCuts, Text("FullPath", "整条路径"), Text("AutoLimits", "识别首尾辅助线"));
                go.AddOptionToggle(Text("EndCuts", "首尾裁切"), ref cuts);
                OptionDouble elevation = new OptionDouble(trial.Elevation);
                OptionDouble moveX = new OptionDouble(trial.OffsetX);
                OptionDouble moveY = new OptionDouble(trial.OffsetY);
                go.AddOptionDouble(Text("Elevation", "标高"), ref elevation);
                go.AddOptionDouble(Text("MoveX", "X向移动"), ref moveX);
                go.AddOptionDouble(Text("MoveY", "Y向移动"), ref moveY);
                int profileOption = go.AddOptionList(Text("Profile", "调整剖面"),
                  Enumerable.Range(1, profiles.Count).Select(i => Text("Profile" + i, "剖面" + i)).ToArray(), currentProfile);
                int profileDirectionOption = go.AddOptionList(Text("ProfileHeight", "当前剖面高度"),
                  new[] { Text("Auto", "自动对应"), Text("AsDrawn", "按原图"), Text("Reflected", "翻转") }, directions[currentProfile]);
                int profileAnchorOption = go.AddOption(Text("ProfileAnchor", "当前剖面对应点"));
                int selectLimits = go.AddOption(Text("SelectLimits", "重选辅助线"));
                int selectEndLimits = go.AddOption(Text("EndLimits", "重选首尾辅助线"));
                int selectPath = go.AddOption(Text("Path", "重选路径"));
                GetResult result = go.Get();
                // Enter accepts the preview only when a model exists; AcceptNothing is off
                // otherwise.
                if (result == GetResult.Nothing && model != null) break;
                if (result != GetResult.Option) return Result.Cancel;
                // Switching the current profile only changes which profile the direction and
                // anchor options affect, so it skips the rebuild.
                if (go.OptionIndex() == profileOption)
                {
                  currentProfile = go.Option().CurrentListOptionIndex;
                  continue;
                }
                if (go.OptionIndex() == axisOption) trial.HeightAxis = go.Option().CurrentListOptionIndex;
                if (go.OptionIndex() == profileDirectionOption) trialDirections[currentProfile] = go.Option().CurrentListOptionIndex;
                if (go.OptionIndex() == profileAnchorOption)
                {
                  using (GetPoint gp = new GetPoint())
                  {
                    gp.SetCommandPrompt("在当前剖面选择对应折点；各剖面须选择同一折点次序");
                    double position;
                    // The picked point must lie within ten times the model tolerance of the
                    // current profile; with a tolerance of 0.001 that means 0.01. Otherwise the
                    // pick is ignored and nothing is rebuilt.
                    if (gp.Get() != GetResult.Point || !profiles[currentProfile].ClosestPoint(gp.Point(), out position)
                      || profiles[currentProfile].PointAt(position).DistanceTo(gp.Point()) > doc.ModelAbsoluteTolerance * 10) continue;
                    trialAnchors[currentProfile] = profiles[currentProfile].PointAt(position);
                  }
                }
                trial.AuxiliaryCuts = cuts.CurrentValue;
                trial.FlipSide = sideOption.CurrentValue;
                trial.Elevation = elevation.CurrentValue;
                trial.OffsetX = moveX.CurrentValue;
                trial.OffsetY = moveY.CurrentValue;
                // The preview stays hidden while the trial builds; the next loop pass turns it
                // back on if a model exists.
                preview.Enabled = false;
                try
                {
                  // Either limit-reselect option sets the remap flag passed to Resolve; both are
                  // handled the same way here.
                  bool remapStations = go.OptionIndex() == selectLimits || go.OptionIndex() == selectEndLimits;
                  if (go.OptionIndex() == selectPath && currentPath.Reselect(highlight, trial.AuxiliaryCuts) != Result.Success) continue;
                  if (currentPath.Resolve(trial, highlight, remapStations) != Result.Success) continue;
                  // Stations are reprojected against the last committed path, so unchanged path
                  // geometry keeps the stored positions.
                  double[] trialPositions = Reproject(currentPath.ModelPath(trial.AuxiliaryCuts), profiles, positions, path.ModelPath(options.AuxiliaryCuts), doc.ModelAbsoluteTolerance);
                  ModelResult replacement = Build(doc, currentPath, profiles, trialAnchors, trialPositions, trialDirections, trial, false);
                  // The preview points at the replacement before the old model is disposed, so it
                  // never draws a disposed model.
                  preview.Model = replacement;
                  model?.Dispose();
                  model = replacement;
                  path.Adopt(currentPath);
                  options = trial;
                  anchors = trialAnchors.ToList();
                  positions = trialPositions.ToList();
                  directions = trialDirections;
                }
                catch (OperationCanceledException) { return Result.Cancel; }
                catch (Exception ex) { RhinoApp.WriteLine("无法使用该设置，保留上次预览：{0}", ex.Message); }
                finally { path.Show(highlight, options.AuxiliaryCuts, profiles, null); }
              }
              }
            }
          }
          preview.Enabled = false;
          // Only reached with a model: the interactive loop exits only when one exists, and a
          // failed non-interactive build has already returned.
          ModelWriter.Add(doc, model);
          RhinoApp.WriteLine("已生成多剖面渐变板，原始路径和剖面已保留。");
          return Result.Success;
        }
        catch (OperationCanceledException) { return Result.Cancel; }
        catch (Exception ex) { RhinoApp.WriteLine("多剖面渐变板失败：{0}", ex.Message); return Result.Failure; }
        finally
        {
          // Cleanup runs on every exit path. The model and path are disposed even after a
          // successful write, and all taken profile curves are released.
          preview.Enabled = false; preview.Model = null;
          model?.Dispose();
          highlight.Clear();
          path?.Dispose();
          foreach (Curve curve in profiles) curve.Dispose();
          doc.Views.Redraw();
        }
      }
    }

    /// <summary>
    /// The two end limit curves are passed only when end cuts are on; otherwise both are null.
    /// </summary>
    private static ModelResult Build(RhinoDoc doc, LpswPathSelection path, IReadOnlyList<Curve> profiles,
      IReadOnlyList<Point3d> anchors, IReadOnlyList<double> positions, int[] directions, ModelOptions options, bool scripted)
    {
      return CloudTransitionClient.Build(doc, path.ModelPath(options.AuxiliaryCuts), profiles.ToArray(), anchors.ToArray(), positions.ToArray(),
        options, scripted,
        options.AuxiliaryCuts ? path.First : null, options.AuxiliaryCuts ? path.Second : null, directions);
    }

    /// <summary>
    /// Returns the stored positions unchanged when the new path's start, end and length each stay
    /// within tolerance of the previous path. Otherwise the first and last stations stay at their
    /// values, and each interior profile is re-stationed by projecting its bounding-box center onto
    /// the new path. For example, on a path of length 100, a center that projects 30 units from the
    /// start gives 0.3.
    /// </summary>
    private static double[] Reproject(Curve next, IReadOnlyList<Curve> profiles, IReadOnlyList<double> positions, Curve previous, double tolerance)
    {
      double[] updated = positions.ToArray();
      if (next.PointAtStart.DistanceTo(previous.PointAtStart) <= tolerance
        && next.PointAtEnd.DistanceTo(previous.PointAtEnd) <= tolerance
        && Math.Abs(next.GetLength() - previous.GetLength()) <= tolerance) return updated;
      for (int index = 1; index < profiles.Count - 1; index++)
      {
        double parameter;
        if (!next.ClosestPoint(profiles[index].GetBoundingBox(true).Center, out parameter)) throw new ArgumentException("无法确定重选后的中间剖面站位。");
        updated[index] = next.GetLength(new Interval(next.Domain.T0, parameter)) / next.GetLength();
      }
      // Adjacent stations must be more than one tolerance apart in length units and in increasing
      // order; otherwise the trial is rejected.
      for (int index = 1; index < updated.Length; index++)
        if ((updated[index] - updated[index - 1]) * next.GetLength() <= tolerance) throw new ArgumentException("重选后的剖面站位重合或次序改变，已保留原预览。");
      return updated;
    }
  }

  /// <summary>
  /// Owns one profile curve until TakeCurve hands it over; Dispose releases the curve only if it is
  /// still owned.
  /// </summary>
  internal sealed class TransitionProfileInput : IDisposable
  {
    private Curve curve;
    internal TransitionProfileInput(Curve curve, Point3d anchor, double position) { this.curve = curve; Anchor = anchor; Position = position; }
    internal Curve Curve { get { return curve; } }
    internal Point3d Anchor { get; }
    internal double Position { get; }
    internal Curve TakeCurve() { Curve result = curve; curve = null; return result; }
    public void Dispose() { curve?.Dispose(); curve = null; }
  }

  internal static class TransitionProfileSelection
  {
    private const int MaximumProfiles = 32;
    /// <summary>
    /// Stations each profile by projecting its bounding-box center onto the path and expressing the
    /// arc length to that point as a fraction of the whole length. Profiles are then sorted by
    /// station. The first is snapped to 0 and the last to 1. For example, 0.02, 0.5 and 0.99 become
    /// 0, 0.5 and 1.
    /// </summary>
    internal static List<TransitionProfileInput> Resolve(RhinoDoc doc, IEnumerable<ObjRef> selection, Curve path, ICollection<Guid> excludeIds, double tolerance)
    {
      if (doc == null || selection == null || path == null || !path.IsValid || tolerance <= 0) throw new ArgumentException("渐变路径或剖面选择无效。");
      using (FixedSectionInput input = FixedSectionSelection.Read(doc, selection, excludeIds, tolerance))
      {
        List<TransitionProfileInput> result = new List<TransitionProfileInput>();
        try
        {
          if (input.Curves.Count < 2 || input.Curves.Count > MaximumProfiles) throw new ArgumentException("请选择 2 至 32 个完整剖面的全部曲线。");
          double pathLength = path.GetLength();
          if (pathLength <= tolerance) throw new ArgumentException("渐变路径长度不足，无法自动确定剖面站位。");
          // The chord direction of the whole path is used only to break ties when choosing
          // anchors.
          Vector3d direction = PathFrame(path);
          foreach (Curve source in input.Curves)
          {
            Curve profile = source.DuplicateCurve();
            try
            {
              BoundingBox bounds = profile.GetBoundingBox(true);
              double parameter = ClosestParameter(path, bounds.Center);
              Point3d station = path.PointAt(parameter), profileAnchor = FindAnchor(profile, station, direction, LocalTangent(path, parameter, direction), tolerance);
              double position = path.GetLength(new Interval(path.Domain.T0, parameter)) / pathLength;
              result.Add(new TransitionProfileInput(profile, profileAnchor, position));
              // Clearing the local reference stops the finally block from disposing a curve that
              // the result list now owns.
              profile = null;
            }
            finally { profile?.Dispose(); }
          }
          result = result.OrderBy(item => item.Position).ToList();
          // Catches profiles that project to nearly the same station, where their order would be
          // ambiguous.
          for (int index = 1; index < result.Count; index++)
            if ((result[index].Position - result[index - 1].Position) * pathLength <= tolerance)
              throw new ArgumentException("有多个剖面投影到同一路径站位，无法确定先后顺序；请将剖面沿路径方向错开后重试。");
          List<TransitionProfileInput> normalized = new List<TransitionProfileInput>(result.Count);
          try
          {
            for (int index = 0; index < result.Count; index++)
            {
              TransitionProfileInput item = result[index];
              normalized.Add(new TransitionProfileInput(item.TakeCurve(), item.Anchor, index == 0 ? 0 : index == result.Count - 1 ? 1 : item.Position));
            }
            // Checked again because snapping the ends to 0 and 1 can bring an interior station
            // within tolerance of an end.
            for (int index = 1; index < normalized.Count; index++)
              if ((normalized[index].Position - normalized[index - 1].Position) * pathLength <= tolerance)
                throw new ArgumentException("中间剖面站位与首尾剖面重合；请检查剖面在图纸中的路径方向位置。");
            // The curves have already moved into the normalized list, so the old entries hold null
            // curves.
            result.Clear();
            return normalized;
          }
          catch { foreach (TransitionProfileInput item in normalized) item.Dispose(); throw; }
        }
        catch { foreach (TransitionProfileInput item in result) item.Dispose(); throw; }
      }
    }

    /// <summary>
    /// The lateral direction is Z crossed with the local tangent, so a vertical tangent cannot be
    /// used. For a closed profile, the seam is moved to the chosen vertex and the anchor is the new
    /// start point. For an open profile, the end with the larger lateral offset from the
    /// bounding-box center is chosen first. If the offsets tie, the end nearer the station wins,
    /// then the end lower along the path axis. The curve is reversed so that end comes first. The
    /// anchor is the end of the first straight segment, which is the first bend point.
    /// </summary>
    private static Point3d FindAnchor(Curve profile, Point3d stationPoint, Vector3d axis, Vector3d tangent, double tolerance)
    {
      Vector3d lateral = Vector3d.CrossProduct(Vector3d.ZAxis, tangent);
      if (!lateral.Unitize()) throw new ArgumentException("路径局部方向无效，无法自动确定剖面对应点。");
      Point3d anchor;
      if (profile.IsClosed)
      {
        Curve[] spans = CurveSegments.Exact(profile, tolerance);
        try
        {
          Point3d selected = ChooseAnchorVertex(spans.Select(span => span.PointAtStart).ToArray(), stationPoint, axis, lateral, tolerance);
          double parameter;
          // Changes the seam on the duplicate passed in, so the returned profile starts at the
          // anchor.
          if (!profile.ClosestPoint(selected, out parameter) || !profile.ChangeClosedCurveSeam(parameter))
            throw new ArgumentException("闭合剖面的接缝无法自动定位，请检查轮廓。");
          anchor = profile.PointAtStart;
        }
        finally { foreach (Curve span in spans) span.Dispose(); }
      }
      else
      {
        Point3d start = profile.PointAtStart, end = profile.PointAtEnd;
        double startLateral = (start - profile.GetBoundingBox(true).Center) * lateral;
        double endLateral = (end - profile.GetBoundingBox(true).Center) * lateral;
        Point3d selected;
        if (Math.Abs(startLateral - endLateral) > tolerance) selected = startLateral > endLateral ? start : end;
        else
        {
          double startDistance = start.DistanceTo(stationPoint), endDistance = end.DistanceTo(stationPoint);
          if (Math.Abs(startDistance - endDistance) > tolerance) selected = startDistance < endDistance ? start : end;
          else selected = (start - Point3d.Origin) * axis <= (end - Point3d.Origin) * axis ? start : end;
        }
        if (profile.PointAtEnd.DistanceTo(selected) < profile.PointAtStart.DistanceTo(selected)) profile.Reverse();
        Curve[] spans = CurveSegments.Exact(profile, tolerance);
        try
        {
          if (spans.Length == 0) throw new ArgumentException("开放剖面没有有效的线段，无法自动建立对应关系。");
          // Each segment must be straight within a tenth of the tolerance; any curved segment
          // rejects the profile.
          if (spans.Any(span => !span.IsLinear(tolerance * 0.1))) throw new ArgumentException("多剖面渐变目前要求各剖面由直线折弯段组成。");
          anchor = spans[0].PointAtEnd;
        }
        finally { foreach (Curve span in spans) span.Dispose(); }
      }
      return anchor;
    }

    /// <summary>
    /// Keeps the vertex furthest along the lateral direction. Within a tolerance tie, it prefers
    /// the vertex nearer the station point, then the one with the smaller coordinate along the
    /// axis. Each vertex is compared only with the current best.
    /// </summary>
    private static Point3d ChooseAnchorVertex(Point3d[] vertices, Point3d stationPoint, Vector3d axis, Vector3d lateral, double tolerance)
    {
      if (vertices == null || vertices.Length < 2) throw new ArgumentException("闭合剖面没有足够的折点，无法自动建立对应关系。");
      Point3d selected = vertices[0];
      foreach (Point3d vertex in vertices.Skip(1))
      {
        double vertexLateral = (vertex - Point3d.Origin) * lateral, selectedLateral = (selected - Point3d.Origin) * lateral;
        if (vertexLateral > selectedLateral + tolerance
          || (Math.Abs(vertexLateral - selectedLateral) <= tolerance
            && (vertex.DistanceTo(stationPoint) < selected.DistanceTo(stationPoint) - tolerance
              || (Math.Abs(vertex.DistanceTo(stationPoint) - selected.DistanceTo(stationPoint)) <= tolerance
                && (vertex - Point3d.Origin) * axis < (selected - Point3d.Origin) * axis)))) selected = vertex;
      }
      return selected;
    }

    /// <summary>
    /// Uses the start-to-end chord; when the ends coincide, as on a closed path, the start tangent
    /// is used instead.
    /// </summary>
    private static Vector3d PathFrame(Curve path)
    {
      Vector3d frame = path.PointAtEnd - path.PointAtStart;
      if (!frame.Unitize()) frame = path.TangentAtStart;
      if (!frame.Unitize()) throw new ArgumentException("路径方向无法确定。");
      return frame;
    }

    /// <summary>
    /// Falls back to the path chord direction where the tangent has zero length.
    /// </summary>
    private static Vector3d LocalTangent(Curve path, double parameter, Vector3d axis)
    {
      Vector3d tangent = path.TangentAt(parameter);
      if (!tangent.Unitize()) tangent = axis;
      return tangent;
    }

    private static double ClosestParameter(Curve path, Point3d point)
    {
      double parameter;
      if (!path.ClosestPoint(point, out parameter)) throw new ArgumentException("剖面位置无法投影到所选路径。");
      return parameter;
    }

  }

  /// <summary>
  /// Holds several models as one result; FaceCount adds up their face counts, and Dispose skips
  /// null entries.
  /// </summary>
  internal sealed class VariableSectionSetResult : IDisposable
  {
    internal readonly ModelResult[] Models;
    internal VariableSectionSetResult(ModelResult[] models) { Models = models; }
    internal int FaceCount { get { return Models.Sum(model => model.FaceCount); } }
    public void Dispose() { foreach (ModelResult model in Models) model?.Dispose(); }
  }
}
