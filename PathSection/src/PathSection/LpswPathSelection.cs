/*
 * Holds a user-picked open path curve for modelling, and resolves two helper lines that cap its
 * start and end. Static Read builds an instance from the selected objects. TryAutomatic,
 * TryPathEnds, TryIndependentLimits or a manual EndLimitSelection run then supply the two limits.
 * All of these go through TrySetLimits, which may strip helper spans off the path ends to form
 * Rail. Every caller shares the Excluded id set, which this class updates as path and limit
 * objects change. The instance owns its curves, so callers must Dispose it. Copy and Adopt move
 * whole states between instances when the user reselects in preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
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
    internal sealed class LpswPathSelection : IDisposable
    {
        readonly RhinoDoc document;
        readonly HashSet<Guid> pathIds;
        /// <summary>
        /// When set, TrySetLimits keeps every span of Original in Rail instead of stripping
        /// terminal helper spans.
        /// </summary>
        bool wholeRail;
        /// <summary>
        /// Record whether the first or last exact span of Original was removed from Rail as a
        /// helper, so later limit changes strip it again.
        /// </summary>
        bool firstSpanIsHelper, lastSpanIsHelper;

        internal Curve Original { get; private set; }
        /// <summary>
        /// Original, or Original minus its helper end spans, oriented in Original's direction; used
        /// when cuts are enabled.
        /// </summary>
        internal Curve Rail { get; private set; }
        internal Curve First { get; private set; }
        internal Curve Second { get; private set; }
        internal HashSet<Guid> Excluded { get; }
        internal bool HasLimits { get { return First != null && Second != null; } }
        /// <summary>
        /// Object ids of the current limit lines; kept in Excluded while in use and released when
        /// replaced.
        /// </summary>
        readonly HashSet<Guid> limitIds = new HashSet<Guid>();

        internal LpswPathSelection(RhinoDoc doc, Curve path, IEnumerable<Guid> sources,
                                   HashSet<Guid> excluded)
        {
            document = doc;
            // The sources enumerable is copied, but the excluded set is stored by reference, so
            // the path ids added below also mark the caller's set.
            pathIds = new HashSet<Guid>(sources);
            Excluded = excluded;
            // The instance keeps its own duplicates, so the caller may dispose path after
            // construction.
            Original = path.DuplicateCurve();
            Rail = path.DuplicateCurve();
            Excluded.UnionWith(pathIds);
        }

        internal static LpswPathSelection Read(RhinoDoc doc, GetObject get,
                                               HashSet<Guid> excluded, bool helperMode = true)
        {
            var refs = new List<ObjRef>();
            for (int i = 0; i < get.ObjectCount; i++) refs.Add(get.Object(i));
            return Read(doc, refs, excluded, helperMode);
        }

        internal static LpswPathSelection Read(RhinoDoc doc, IEnumerable<ObjRef> selected,
                                               HashSet<Guid> excluded)
        {
            return Read(doc, selected, excluded, true);
        }

        static LpswPathSelection Read(RhinoDoc doc, IEnumerable<ObjRef> selected,
                                      HashSet<Guid> excluded, bool helperMode)
        {
            // Null references are dropped before either reading strategy runs.
            var refs = selected.Where(r => r != null).ToArray();
            LpswPathSelection picked;
            // In helper mode, SelectedHelperRoles gets the first chance to interpret the
            // selection; only if it declines are the picks joined into one path.
            if (helperMode && SelectedHelperRoles.TryRead(doc, refs, excluded, out picked)) return picked;
            int count;
            HashSet<Guid> sources;
            using (var path = CurveChain.Combine(doc, refs, excluded,
                                                 doc.ModelAbsoluteTolerance, false, "路径",
                                                 out count, out sources, true))
            {
                if (path.IsClosed) throw new ArgumentException("路径必须为开放曲线。");
                if (count > 1) RhinoApp.WriteLine("路径由 {0} 段组成，已连接成一条曲线。", count);
                // The combined curve is disposed when the using block ends; the constructor has
                // already duplicated it.
                return new LpswPathSelection(doc, path, sources, excluded);
            }
        }

        internal LpswPathSelection Copy()
        {
            // The copy gets its own Excluded set, so the constructor's UnionWith does not touch
            // this instance's set.
            var copy = new LpswPathSelection(document, Original, pathIds,
                new HashSet<Guid>(Excluded))
            {
                wholeRail = wholeRail,
                firstSpanIsHelper = firstSpanIsHelper,
                lastSpanIsHelper = lastSpanIsHelper
            };
            // The constructor set Rail from Original, so that duplicate is disposed and replaced
            // with this instance's possibly trimmed Rail.
            copy.Rail.Dispose();
            copy.Rail = Rail.DuplicateCurve();
            copy.First = First?.DuplicateCurve();
            copy.Second = Second?.DuplicateCurve();
            copy.limitIds.UnionWith(limitIds);
            return copy;
        }

        internal void Adopt(LpswPathSelection next)
        {
            // Duplicates are taken before disposing the current curves, so adopting from an
            // instance that shares nothing stays valid even if next is disposed afterwards.
            var original = next.Original.DuplicateCurve();
            var rail = next.Rail.DuplicateCurve();
            var first = next.First?.DuplicateCurve();
            var second = next.Second?.DuplicateCurve();
            Original.Dispose(); Rail.Dispose(); First?.Dispose(); Second?.Dispose();
            Original = original; Rail = rail; First = first; Second = second;
            wholeRail = next.wholeRail;
            firstSpanIsHelper = next.firstSpanIsHelper;
            lastSpanIsHelper = next.lastSpanIsHelper;
            pathIds.Clear(); pathIds.UnionWith(next.pathIds);
            Excluded.Clear(); Excluded.UnionWith(next.Excluded);
            limitIds.Clear(); limitIds.UnionWith(next.limitIds);
        }

        /// <summary>
        /// 在预览状态下重新选择主体路径。
        /// </summary>
        internal Result Reselect(SelectionHighlight highlight, bool helperMode = true)
        {
            // Current path and limit ids are released from the filter so the user may pick the
            // same curves again; other excluded objects stay blocked.
            var excluded = new HashSet<Guid>(Excluded);
            excluded.ExceptWith(pathIds);
            excluded.ExceptWith(limitIds);
            using (var get = new GetObject())
            {
                get.SetCommandPrompt("重新选择完整主体路径（自动识别连接两端的辅助线），回车确认；Esc 保留原预览");
                get.GeometryFilter = ObjectType.Curve;
                get.SubObjectSelect = false;
                get.EnablePreSelect(false, true);
                get.SetCustomGeometryFilter(delegate(RhinoObject item, GeometryBase geometry,
                    ComponentIndex component) { return !excluded.Contains(item.Id); });
                // GetMultiple(1, 0) asks for at least one curve with no upper bound; anything
                // other than an object pick, including Esc, leaves the preview untouched.
                if (get.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;
                using (var next = Read(document, get, excluded, helperMode))
                {
                    // The freshly read selection replaces this state; the temporary instance is
                    // then disposed by the using block.
                    Adopt(next);
                    Show(highlight, false);
                    return Result.Success;
                }
            }
        }

        internal Curve ModelPath(bool cuts)
        {
            return cuts ? Rail : Original;
        }

        internal void Reverse()
        {
            // Swapping the limits and span flags keeps First at Rail's start and the stripped-span
            // records matching the new direction.
            Original.Reverse(); Rail.Reverse();
            (First, Second) = (Second, First);
            (firstSpanIsHelper, lastSpanIsHelper) = (lastSpanIsHelper, firstSpanIsHelper);
        }

        internal Curve FixedPath(bool cuts)
        {
            // Without cuts, the caller receives a fresh copy it must dispose.
            if (!cuts) return Original.DuplicateCurve();
            if (!HasLimits) throw new ArgumentException("请先选择首尾两条辅助直线。");
            return EndLimitFinder.WithLimits(Rail, First, Second);
        }

        internal bool TryAutomatic(out string message)
        {
            // Limits already chosen are kept as they are, and the method reports success without
            // searching.
            if (HasLimits) { message = "已保留所选首尾辅助线，可在预览中重选。"; return true; }
            Curve path, firstEnd, secondEnd;
            // If the path itself has terminal helper spans, external lines are probed too; finding
            // an external pair as well makes the choice ambiguous, so the user is asked to decide.
            if (!wholeRail && EndLimitFinder.TryGetPathEnds(
                    Original, document.ModelAbsoluteTolerance, out path, out firstEnd,
                    out secondEnd, true))
            {
                using (path) using (firstEnd) using (secondEnd)
                {
                    Curve first, second;
                    Guid[] ids;
                    string ignored;
                    bool guessConnected;
                    bool externalGuess = EndLimitFinder.TryFind(
                        document, Original, Excluded, out first, out second, out ids,
                        out ignored, out guessConnected);
                    // Only the success flag of the probe matters here; the found curves are
                    // released at once.
                    first?.Dispose(); second?.Dispose();
                    if (externalGuess) { message = "首末段与外接线均可能是辅助线，请选择首末段作辅助线，或指定整条作为主体。"; return false; }
                    return TryPathEnds(out message, true);
                }
            }
            return TryIndependentLimits(out message);
        }

        internal bool TryIndependentLimits(out string message)
        {
            return TryIndependentLimits(out message, out _);
        }

        bool TryIndependentLimits(out string message, out bool connected)
        {
            // Once limits exist on a trimmed rail, the search runs along Rail; otherwise it runs
            // along the untrimmed Original.
            Curve axis = HasLimits && !wholeRail ? Rail : Original;
            Curve first, second;
            Guid[] ids;
            if (EndLimitFinder.TryFind(document, axis, Excluded, out first, out second, out ids,
                                       out message, out connected))
            {
                using (first) using (second)
                {
                    // keepWhole is true when no limits exist yet or the whole rail is in use, so
                    // externally found lines never strip path spans on first use.
                    bool accepted = TrySetLimits(first, second, ids, out message,
                                                 !HasLimits || wholeRail);
                    if (accepted) message = "已自动识别首尾辅助线（橙色高亮），可在预览中重选。";
                    return accepted;
                }
            }
            return false;
        }

        internal Result Resolve(ModelOptions options, SelectionHighlight highlight,
                                bool manual = false)
        {
            // Without auxiliary cuts and without a manual request there is nothing to resolve.
            if (!options.AuxiliaryCuts && !manual) return Result.Success;
            string message;
            if (!manual && TryAutomatic(out message))
            {
                ModelSelectionFeedback.ShowEndLimits(document, First, Second, highlight);
                RhinoApp.WriteLine(message);
                return Result.Success;
            }
            if (!manual) RhinoApp.WriteLine("连接路径两端的辅助线未能唯一确定，请补选两条辅助直线。");
            // Manual mode skips the automatic search and goes straight to interactive selection.
            return EndLimitSelection.Run(document, this, options, highlight);
        }

        internal bool CanSelect(Guid id, Curve curve)
        {
            // Objects not excluded, and the current limit lines, stay pickable so a limit can be
            // chosen again.
            if (!Excluded.Contains(id) || limitIds.Contains(id)) return true;
            if (!pathIds.Contains(id)) return false;
            // An excluded path object may still be picked as a limit only if it is the first or
            // last exact span of a multi-span path; the spans are disposed in the finally block.
            Curve[] spans = CurveSegments.Exact(Original, document.ModelAbsoluteTolerance);
            try
            {
                return spans.Length > 1 && (MatchesTerminal(curve, spans[0]) ||
                    MatchesTerminal(curve, spans[spans.Length - 1]));
            }
            finally { foreach (var span in spans) span.Dispose(); }
        }

        bool MatchesTerminal(Curve helper, Curve span)
        {
            double tolerance = document.ModelAbsoluteTolerance;
            // Endpoints must match within tolerance in either direction, so a helper drawn
            // reversed still counts.
            bool ordered =
                (helper.PointAtStart.DistanceTo(span.PointAtStart) <= tolerance &&
                 helper.PointAtEnd.DistanceTo(span.PointAtEnd) <= tolerance) ||
                (helper.PointAtStart.DistanceTo(span.PointAtEnd) <= tolerance &&
                 helper.PointAtEnd.DistanceTo(span.PointAtStart) <= tolerance);
            // Linearity uses a tighter tolerance; with a model tolerance of 0.01, the span must be
            // straight within 0.001.
            return span.IsLinear(tolerance * 0.1) && ordered;
        }

        internal void UseWholeRail() { wholeRail = true; }

        internal bool TryPathEnds(out string message)
        {
            return TryPathEnds(out message, false);
        }

        bool TryPathEnds(out string message, bool automatic)
        {
            Curve axis, first, second;
            if (!EndLimitFinder.TryGetPathEnds(Original, document.ModelAbsoluteTolerance,
                    out axis, out first, out second, automatic))
            {
                message = "所选路径没有可用的首末辅助直线，请手选两条端线。";
                return false;
            }
            using (axis) using (first) using (second)
            {
                // wholeRail is cleared so TrySetLimits may strip the path's own helper spans, and
                // it is restored if they are rejected.
                bool wasWhole = wholeRail;
                wholeRail = false;
                // The limits come from the path itself, so no extra object ids become limit ids.
                if (TrySetLimits(first, second, new Guid[0], out message)) {
                    message = "已使用路径中的首尾辅助线（橙色高亮），可在预览中重选。";
                    return true;
                }
                wholeRail = wasWhole;
                return false;
            }
        }

        internal bool TrySetLimits(Curve first, Curve second, IEnumerable<Guid> sources,
                                   out string message, bool keepWhole = false)
        {
            double tolerance = document.ModelAbsoluteTolerance;
            Curve[] whole = CurveSegments.Exact(Original, tolerance);
            Curve rail = null;
            // Ordered checks that a touches the start of the candidate rail and s touches its end;
            // it reads rail only after rail has been assigned.
            bool Ordered(Curve a, Curve s) {
                return EndLimitFinder.TouchesEnd(a, rail.PointAtStart, tolerance) &&
                       EndLimitFinder.TouchesEnd(s, rail.PointAtEnd, tolerance);
            }
            try
            {
                int index = 0;
                int count = whole.Length;
                bool preserveFirst = false, preserveLast = false;
                if (!wholeRail && !keepWhole && count > 1)
                {
                    // Example: with five spans and the first span matching a helper, index becomes
                    // 1 and count 4; if the last also matches, count becomes 3, and spans 1 to 3
                    // are joined.
                    if (firstSpanIsHelper || MatchesTerminal(first, whole[0]) ||
                        MatchesTerminal(second, whole[0]))
                    { index++; count--; preserveFirst = true; }
                    // The count > 1 guard stops a two-span path from losing both spans; after the
                    // first strip, one span remains and is kept.
                    if (count > 1 && (
                        lastSpanIsHelper || MatchesTerminal(first, whole[whole.Length - 1]) ||
                        MatchesTerminal(second, whole[whole.Length - 1])))
                    { count--; preserveLast = true; }
                }
                var joined = Curve.JoinCurves(whole.Skip(index).Take(count), tolerance);
                // The remaining spans must join into exactly one curve; otherwise the attempt
                // fails and any pieces are disposed.
                if (joined == null || joined.Length != 1)
                {
                    if (joined != null) foreach (var c in joined) c.Dispose();
                    message = "辅助线不能从路径首尾分离成一条完整主体路径。"; return false;
                }
                rail = joined[0];
                // The join may come back reversed, so the rail is flipped to start near the first
                // kept span, which keeps Original's direction.
                if (rail.PointAtStart.DistanceTo(whole[index].PointAtStart) >
                    rail.PointAtEnd.DistanceTo(whole[index].PointAtStart)) rail.Reverse();
                if (!Ordered(first, second) && !Ordered(second, first))
                {
                    if (firstSpanIsHelper || lastSpanIsHelper)
                    {
                        // If helper spans had been stripped before but the new lines do not fit
                        // that rail, the full Original is tried as the rail instead, and no spans
                        // count as stripped.
                        if (!wholeRail && !keepWhole) { rail.Dispose(); rail = Original.DuplicateCurve(); preserveFirst = preserveLast = false; }
                    }
                }
                if (!Ordered(first, second))
                {
                    // Lines given in the wrong order are swapped; this swap affects only the local
                    // variables.
                    if (Ordered(second, first)) { var swap = second; second = first; first = swap; }
                    else { message = "两条辅助线须分别经过主体路径首尾，请重新选择。"; return false; }
                }
                if (EndLimitFinder.SameLine(first, second, tolerance)) { message = "首尾须使用两条不同的辅助直线。"; return false; }
                var adoptedFirst = first.DuplicateCurve();
                var adoptedSecond = second.DuplicateCurve();
                Rail.Dispose(); First?.Dispose(); Second?.Dispose();
                // Setting rail to null hands ownership to the Rail property, so the finally block
                // does not dispose the adopted curve.
                Rail = rail; rail = null; First = adoptedFirst; Second = adoptedSecond;
                firstSpanIsHelper = preserveFirst; lastSpanIsHelper = preserveLast;
                // Previous limit objects are released from Excluded unless they are also part of
                // the path, which must stay excluded.
                foreach (Guid id in limitIds)
                    if (!pathIds.Contains(id)) Excluded.Remove(id);
                limitIds.Clear(); limitIds.UnionWith(sources);
                Excluded.UnionWith(limitIds);
                message = "已确定首尾两条辅助线（橙色高亮），可在预览中重选。";
                return true;
            }
            finally
            {
                // This disposes the candidate rail only on failure paths, along with every exact
                // span.
                rail?.Dispose();
                foreach (var span in whole) span.Dispose();
            }
        }

        internal void Show(SelectionHighlight highlight, bool cuts,
                           IEnumerable<Curve> sections = null, IEnumerable<Curve> guides = null)
        {
            // The highlight is rebuilt from scratch each time. The rail and end limits are shown
            // only when cuts are on; otherwise the untrimmed path is shown.
            highlight.Clear();
            ModelSelectionFeedback.ShowPath(document, ModelPath(cuts), highlight);
            if (sections != null) ModelSelectionFeedback.ShowSections(document, sections, highlight);
            // Guide curves are drawn in magenta, separate from the path, section and limit
            // colours.
            if (guides != null) foreach (Curve g in guides) highlight.Add(g, Color.Magenta);
            ModelSelectionFeedback.ShowEndLimits(document, cuts ? First : null, cuts ? Second : null, highlight);
        }

        public void Dispose()
        {
            // The instance releases the four curves it owns; Excluded and the id sets belong to no
            // disposal.
            Original.Dispose(); Rail.Dispose(); First?.Dispose(); Second?.Dispose();
        }
    }
}
