/*
 * Splits the selected surfaces, polysurfaces and extrusions. Each selection is snapshotted as a
 * working Brep plus a duplicate of its original geometry. A loop runs QzfgSplitter.SplitAndJoin on
 * fresh copies, previews all cuts and lets the user change the fit deviation, repeating until
 * Enter commits. Before each pass and before the commit, the document units and tolerances must be
 * unchanged, and every source must still exist with equal geometry, unlocked and not a reference.
 * Esc sets a flag that CheckCancelled turns into OperationCanceledException, and the finally block
 * disposes every target and source on all exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Syronix.Geometry;
using Syronix.Settings;
using Syronix.UI;

namespace Syronix.Commands
{
    /// <summary>
    /// Splits selected surfaces, polysurfaces and extrusions into segments.
    /// All cuts are previewed before they are committed together.
    /// </summary>
    public sealed class QzfgCommand : Command
    {
        public override string EnglishName
        {
            get { return "QZFG"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Captured by both the Esc handler and CheckCancelled, so cancellation is only noticed
            // where CheckCancelled is called.
            bool cancelled = false;
            EventHandler cancelHandler = (_, _) => cancelled = true;
            RhinoApp.EscapeKeyPressed += cancelHandler;

            // RhinoApp.Wait processes pending events so a pressed Esc can set the flag. The
            // function is also passed to the splitter, which lets long splits be interrupted.
            void CheckCancelled()
            {
                RhinoApp.Wait();
                if (cancelled)
                    throw new OperationCanceledException();
            }

            // These are declared outside the try so that the finally block can dispose whatever
            // was collected before a failure.
            List<Source> sources = new List<Source>();
            List<QzfgTarget> targets = new List<QzfgTarget>();
            try
            {
                using (var get = new GetObject())
                {
                    get.SetCommandPrompt("曲直分割：选择曲面或多重曲面，回车先识别平面连接面，再逐面分割");
                    get.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion;
                    get.SubObjectSelect = false;
                    get.GroupSelect = false;
                    get.EnablePreSelect(true, true);
                    // Locked and reference objects are rejected here, matching the check later
                    // made by RequireUnchanged.
                    get.SetCustomGeometryFilter(
                        (obj, geometry, component) => !obj.IsReference && !obj.IsLocked);

                    // At least one object is required, with no upper limit.
                    get.GetMultiple(1, 0);
                    if (get.CommandResult() != Result.Success)
                        return get.CommandResult();

                    // The same object can be reported more than once, so ids are used to keep a
                    // single Source per object.
                    var selectedObjects = new HashSet<Guid>();
                    for (int i = 0; i < get.ObjectCount; i++)
                    {
                        CheckCancelled();

                        using (var r = get.Object(i))
                        {
                            var source = r.Object();
                            if (source == null || !selectedObjects.Add(source.Id)) continue;

                            // A Brep is duplicated, while an extrusion or a surface is converted.
                            // Any other geometry leaves null, and the object is skipped.
                            Brep original = (source.Geometry as Brep)?.DuplicateBrep()
                                            ?? (source.Geometry as Extrusion)?.ToBrep()
                                            ?? (source.Geometry as Surface)?.ToBrep();
                            if (original == null) continue;
                            try
                            {
                                sources.Add(new Source(source, original));
                                // Ownership passes to the list once Add succeeds, so the finally
                                // block disposes the Brep only if Add threw.
                                original = null;
                            }
                            finally
                            {
                                original?.Dispose();
                            }
                        }
                    }
                }

                // Nothing is returned when every selected item was skipped.
                if (sources.Count == 0) return Result.Nothing;
                doc.Objects.UnselectAll();

                UnitSystem units = doc.ModelUnitSystem;
                double tolerance = doc.ModelAbsoluteTolerance;
                double angleTolerance = doc.ModelAngleToleranceRadians;
                // Stored per unit system; null means automatic.
                double? fitDeviation = QzfgPreferences.Load(units);

                bool commit;
                // Each pass rebuilds every target from scratch. A fit-deviation change leaves
                // commit false and repeats the pass, and Enter ends the loop.
                do
                {
                    CheckCancelled();
                    RequireStableUnits(doc, units, tolerance, angleTolerance);

                    // Results from the previous pass are disposed before they are recomputed.
                    foreach (var stale in targets) stale.Dispose();
                    targets.Clear();

                    for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
                    {
                        CheckCancelled();

                        var source = sources[sourceIndex];
                        // Checked before and after the split, so an edit made during a long split
                        // is caught. The second call supplies the live object for the target.
                        source.RequireUnchanged(doc);

                        // Operate on a copy so every source keeps its own split result.
                        var previewBrep = source.Original.DuplicateBrep();
                        QzfgResult previewResult = null;
                        try
                        {
                            try
                            {
                                string reason;
                                // When the result is null, reason explains why, and the message
                                // uses a one-based object number.
                                previewResult = QzfgSplitter.SplitAndJoin(
                                    previewBrep, tolerance, angleTolerance, CheckCancelled, out reason, fitDeviation);
                                if (previewResult == null)
                                    RhinoApp.WriteLine("对象 {0}：{1}", sourceIndex + 1, reason);
                            }
                            catch (OperationCanceledException)
                            {
                                // Rethrown so Esc aborts the whole command instead of only
                                // skipping this source.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Any other failure skips just this source, and the remaining
                                // sources are still processed.
                                RhinoApp.WriteLine("对象 {0} 未分割：{1}", sourceIndex + 1, ex.Message);
                            }

                            var liveSource = source.RequireUnchanged(doc);
                            if (previewResult == null)
                                continue;
                            targets.Add(new QzfgTarget(liveSource, previewBrep, previewResult));
                            // Ownership of the Brep and result passes to the target, so the
                            // finally block must not dispose them.
                            previewBrep = null;
                            previewResult = null;
                        }
                        finally
                        {
                            previewResult?.Dispose();
                            previewBrep?.Dispose();
                        }
                    }

                    RequireStableUnits(doc, units, tolerance, angleTolerance);

                    commit = false;
                    // One preview shows the cuts of all targets and is disposed at the end of each
                    // pass.
                    using (var preview = new QzfgPreview(targets.SelectMany(t => t.Result.Cuts)))
                    using (var go = new GetOption())
                    {
                        preview.Enabled = true;
                        doc.Views.Redraw();

                        int inferred = targets.Sum(t => t.Result.InferredCount);
                        if (targets.Count > 0)
                            RhinoApp.WriteLine("已在 {1} 个子面内识别 {0} 处分段交界，分割后接合为 {2} 个多重曲面。",
                                targets.Sum(t => t.Result.BoundaryCount),
                                targets.Sum(t => t.Result.SplitFaceCount),
                                targets.Sum(t => t.Result.Pieces.Length));
                        else
                            RhinoApp.WriteLine("当前设置下没有需要新增的分割线，可调整拟合偏差后重新识别。");
                        if (inferred > 0)
                            RhinoApp.WriteLine("其中 {0} 处为拟合轮廓的推算交界；分割后保留原曲面形状。", inferred);
                        go.SetCommandPrompt(targets.Count > 0
                            ? "检查蓝色分割线，可调整拟合偏差；回车分割并接合，Esc 取消"
                            : "可调整拟合偏差；回车结束，Esc 取消");
                        // Enter returns GetResult.Nothing and sets commit. With no targets, the
                        // command then ends at the target-count check with Nothing.
                        go.AcceptNothing(true);
                        var automatic = new LocalizeStringPair("Automatic", "自动");
                        // The option shows the English label in invariant G8 form and the local
                        // label in current-culture G8.
                        var current = fitDeviation.HasValue
                            ? new LocalizeStringPair(fitDeviation.Value.ToString("G8", System.Globalization.CultureInfo.InvariantCulture),
                                fitDeviation.Value.ToString("G8"))
                            : automatic;
                        go.AddOption(new LocalizeStringPair("FitDeviation", "拟合偏差"), current);

                        while (true)
                        {
                            GetResult result = go.Get();
                            if (result == GetResult.Nothing) { commit = true; break; }
                            // Any result other than an option, including Esc, cancels the command
                            // before anything is written.
                            if (result != GetResult.Option) return Result.Cancel;

                            Result deviationResult = ConfigureFitDeviation(doc, fitDeviation, out double? requested);
                            if (deviationResult != Result.Success) return deviationResult;
                            // An unchanged value, including automatic to automatic, prompts again
                            // without splitting again.
                            if (requested == fitDeviation) continue;

                            RequireStableUnits(doc, units, tolerance, angleTolerance);
                            // Saved before the next pass, so the new value persists even if that
                            // pass is cancelled.
                            QzfgPreferences.Save(units, requested);
                            fitDeviation = requested;
                            break;
                        }
                    }
                } while (!commit);

                if (targets.Count == 0)
                    return Result.Nothing;

                CheckCancelled();
                RequireStableUnits(doc, units, tolerance, angleTolerance);
                // Every source is checked, including sources whose split produced no target.
                foreach (var source in sources) source.RequireUnchanged(doc);

                // All targets are committed in one call, which reports failure through error.
                if (!QzfgTarget.Commit(doc, targets, out string error))
                {
                    RhinoApp.WriteLine("曲直分割未完成：{0}", error);
                    return Result.Failure;
                }

                RhinoApp.WriteLine("逐面曲直分割完成：{0} 个源对象生成 {1} 个多重曲面，保留内部分割边界，可用 Undo 撤销。",
                                   targets.Count, targets.Sum(t => t.Result.Pieces.Length));
                return Result.Success;
            }
            catch (OperationCanceledException)
            {
                RhinoApp.WriteLine("已取消曲直分割，原模型未改变。");
                return Result.Cancel;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("曲直分割未完成：{0}", ex.Message);
                return Result.Failure;
            }
            finally
            {
                RhinoApp.EscapeKeyPressed -= cancelHandler;
                foreach (var target in targets) target.Dispose();
                foreach (var source in sources) source.Dispose();
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Owns the working Brep and a duplicate of the object's geometry taken at selection time,
        /// and disposes both.
        /// </summary>
        private sealed class Source : IDisposable
        {
            private readonly Guid _id;
            private readonly GeometryBase _geometry;

            public Brep Original { get; }

            public Source(RhinoObject source, Brep original)
            {
                _id = source.Id;
                _geometry = source.Geometry.Duplicate();
                Original = original;
            }

            /// <summary>
            /// Finds the object by id and compares its current geometry with the snapshot using
            /// GeometryEquals. Deletion, locking, reference status or any geometry edit throws.
            /// </summary>
            public RhinoObject RequireUnchanged(RhinoDoc doc)
            {
                var current = doc.Objects.FindId(_id);
                if (current == null || current.IsLocked || current.IsReference ||
                    !GeometryBase.GeometryEquals(current.Geometry, _geometry))
                    throw new InvalidOperationException("源对象在预览期间已改变或不可编辑，请重新运行曲直分割。");
                return current;
            }

            public void Dispose()
            {
                Original.Dispose();
                _geometry.Dispose();
            }
        }

        /// <summary>
        /// Uses exact equality, so any edit to the units, the absolute tolerance or the angle
        /// tolerance during the command aborts it.
        /// </summary>
        private void RequireStableUnits(
            RhinoDoc doc,
            UnitSystem units,
            double tolerance,
            double angleTolerance)
        {
            if (doc.ModelUnitSystem != units ||
                doc.ModelAbsoluteTolerance != tolerance ||
                doc.ModelAngleToleranceRadians != angleTolerance)
                throw new InvalidOperationException("文件单位或公差在预览期间已改变，请重新运行曲直分割。");
        }

        private static Result ConfigureFitDeviation(RhinoDoc doc, double? current, out double? value)
        {
            // Starts from the current value, so Enter with no input keeps the current setting.
            value = current;
            using (var get = new GetNumber())
            {
                string unit = Localization.UnitSystemName(doc.ModelUnitSystem, false, true, true);
                get.SetCommandPrompt("输入拟合偏差上限（单位：" + unit + "），或选择自动；回车保留当前设置");
                // Zero is excluded by the strict lower limit, and the explicit check below also
                // rejects infinity.
                get.SetLowerLimit(0.0, true);
                get.SetUpperLimit(double.MaxValue, false);
                get.AcceptNothing(true);
                get.AddOption(new LocalizeStringPair("Automatic", "自动"));

                while (true)
                {
                    GetResult result = get.Get();
                    if (result == GetResult.Cancel) return Result.Cancel;
                    if (result == GetResult.Nothing) return Result.Success;
                    if (result == GetResult.Option)
                    {
                        // The Automatic option clears the value, which means automatic fitting.
                        value = null;
                        return Result.Success;
                    }
                    // Any other getter result is returned as the getter's command result.
                    if (result != GetResult.Number) return get.CommandResult();

                    double requested = get.Number();
                    if (requested > 0.0 && !double.IsInfinity(requested))
                    {
                        value = requested;
                        return Result.Success;
                    }
                    // An invalid number prints this message and the prompt repeats.
                    RhinoApp.WriteLine("拟合偏差必须为大于零的有限数值。");
                }
            }
        }
    }
}
