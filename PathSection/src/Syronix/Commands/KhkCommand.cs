/*
 * Runs an interactive Rhino command that cuts a notch at one corner of a polygonal face picked
 * from a surface or polysurface. RunCommand wraps Run, which loads the cut sizes, asks for a face,
 * copies its brep, wraps the face as a PolygonFace, then asks for a corner and, if the two sides
 * leaving it are equal within tolerance, which side counts as long. NotchBuilder computes the
 * remaining face, NotchObjectBuilder rebuilds the brep parts, and Commit writes them to the
 * document. The source object's id and runtime serial number are captured at pick time and
 * rechecked in Commit, so a changed object aborts the write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Syronix.Geometry;
using Syronix.Settings;

namespace Syronix.Commands
{
    public sealed class KhkCommand : Command
    {
        public override string EnglishName => "KHK";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Any exception thrown from Run is caught here, its message printed, and Failure
            // returned, so no exception leaves the command.
            try
            {
                return Run(doc);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("开缺口失败：{0}", ex.Message);
                return Result.Failure;
            }
        }

        private static Result Run(RhinoDoc doc)
        {
            // Options are gathered before selection; if the user cancels there, that result is
            // returned and no face is requested.
            var configure = ConfigureParameters(out var longCut, out var shortCut, out var keepOriginal);
            if (configure != Result.Success) return configure;
            using var pick = new GetObject();
            pick.SetCommandPrompt("直接点击需要开缺口的多边形曲面（可选多重曲面中的面）");
            pick.GeometryFilter = ObjectType.Surface;
            pick.GeometryAttributeFilter = GeometryAttributeFilter.SubSurface | GeometryAttributeFilter.TopSurface;
            pick.SubObjectSelect = true;
            pick.BottomObjectPreference = true;
            pick.OneByOnePostSelect = true;
            pick.GroupSelect = false;
            pick.ReferenceObjectSelect = false;
            pick.EnablePreSelect(true, true);
            // Rejects reference objects, locked objects and objects whose geometry is not a Brep,
            // Extrusion or Surface. It accepts a face or surface sub-geometry, and accepts a whole
            // Brep only if it has a single face or the component index names an existing face.
            pick.SetCustomGeometryFilter((obj, geom, comp) =>
            {
                if (obj.IsReference || obj.IsLocked || (!(obj.Geometry is Brep) && !(obj.Geometry is Extrusion) && !(obj.Geometry is Surface))) return false;
                if (geom is BrepFace || geom is Surface) return true;
                return geom is Brep b && (b.Faces.Count == 1 || (comp.ComponentIndexType == ComponentIndexType.BrepFace && comp.Index >= 0 && comp.Index < b.Faces.Count));
            });
            pick.Get();
            if (pick.CommandResult() != Result.Success) return pick.CommandResult();
            using var objRef = pick.Object(0);
            RhinoObject? sourceObject = objRef.Object();
            BrepFace? pickedFace = objRef.Face();
            if (sourceObject == null || pickedFace == null)
            {
                RhinoApp.WriteLine("请直接点选需要开口的曲面或多重曲面子面。");
                return Result.Failure;
            }
            var sourceId = sourceObject.Id;
            var sourceSerial = sourceObject.RuntimeSerialNumber;
            var indexInfo = objRef.GeometryComponentIndex;
            // Prefers the face index from the pick's component index and falls back to the face's
            // own index, for example when a single-face brep was picked whole.
            var faceIndex = indexInfo.ComponentIndexType == ComponentIndexType.BrepFace ? indexInfo.Index : pickedFace.FaceIndex;
            // An Extrusion object's geometry is not a Brep, so its face's owning brep is used
            // instead.
            var sourceBrep = sourceObject.Geometry as Brep ?? pickedFace.Brep;
            if (!sourceBrep.IsValid || !sourceBrep.IsManifold || faceIndex < 0 || faceIndex >= sourceBrep.Faces.Count)
            {
                RhinoApp.WriteLine("无法确定有效多重曲面中的目标面。");
                return Result.Failure;
            }
            // All edits happen on this copy, so the document stays untouched until Commit.
            // faceIndex addresses the same face in the copy.
            using var updatedSource = sourceBrep.DuplicateBrep();
            using var singleFace = updatedSource.Faces[faceIndex].DuplicateFace(false);
            if (!PolygonFace.TryCreate(singleFace, doc.ModelAbsoluteTolerance, doc.ModelAngleToleranceRadians, out var face, out var message))
            {
                RhinoApp.WriteLine(message);
                return Result.Failure;
            }
            using var faceHandle = face;
            var pickResult = PickCorner(face, out var cornerIndex);
            if (pickResult != Result.Success) return pickResult;
            var leavingNext = face.SideLeavingCorner(cornerIndex, true);
            var leavingPrevious = face.SideLeavingCorner(cornerIndex, false);
            using var nextHandle = leavingNext;
            using var previousHandle = leavingPrevious;
            var nextLength = leavingNext.GetLength();
            var previousLength = leavingPrevious.GetLength();
            // The longer side leaving the corner becomes the long edge: sides of 120 and 80 give
            // nextIsLong true, longLength 120 and shortLength 80. When the two lengths differ by
            // no more than the tolerance, the user chooses instead.
            var nextIsLong = nextLength > previousLength;
            if (Math.Abs(nextLength - previousLength) <= doc.ModelAbsoluteTolerance)
            {
                pickResult = PickLongEdge(face, cornerIndex, leavingNext, leavingPrevious, doc.ModelAbsoluteTolerance, out nextIsLong);
                if (pickResult != Result.Success) return pickResult;
            }
            var longLength = nextIsLong ? nextLength : previousLength;
            var shortLength = nextIsLong ? previousLength : nextLength;
            // Gold marks the long edge and cyan the short one. The highlight stays visible until
            // it is disabled after a successful commit or disposed when Run exits.
            using var highlight = new EdgeHighlight(face.Corners[cornerIndex], nextIsLong ? leavingNext : leavingPrevious, nextIsLong ? leavingPrevious : leavingNext) { Enabled = true };
            doc.Views.Redraw();
            RhinoApp.WriteLine("长边（黄色）长度 {0:G8}，短边（青色）长度 {1:G8}；尺寸沿边量取，单位：{2}。",
                longLength, shortLength, doc.ModelUnitSystem);
            if (!NotchBuilder.TryBuild(face, cornerIndex, nextIsLong, longCut, shortCut,
                doc.ModelAbsoluteTolerance, out var built, out message))
            {
                RhinoApp.WriteLine(message);
                return Result.Failure;
            }
            using var notchResult = built;
            if (!NotchObjectBuilder.TryBuild(updatedSource, faceIndex, notchResult.Remaining,
                doc.ModelAbsoluteTolerance, out var finished, out message))
            {
                RhinoApp.WriteLine(message);
                return Result.Failure;
            }
            using var result = finished;
            // Commit prints its own failure message and rolls back, so this line only has to
            // return Failure.
            if (!Commit(doc, sourceId, sourceSerial, result, keepOriginal, out var newIds)) return Result.Failure;
            highlight.Enabled = false;
            doc.Objects.UnselectAll();
            foreach (var id in newIds) doc.Objects.Select(id);
            doc.Views.Redraw();
            RhinoApp.WriteLine("开缺口完成：长边扣 {0:G8}，短边扣 {1:G8}，原面{2}。", longCut, shortCut,
                keepOriginal ? "保留" : "已替换");
            return Result.Success;
        }

        /// <summary>
        /// Writes the rebuilt parts and returns the ids to select. On any failure it deletes
        /// whatever it has added and returns false with an empty id array.
        /// </summary>
        private static bool Commit(RhinoDoc doc, Guid sourceId, uint sourceSerial,
            NotchObjectResult result, bool keepOriginal, out Guid[] resultIds)
        {
            resultIds = Array.Empty<Guid>();
            var added = new List<Guid>();
            try
            {
                var source = doc.Objects.FindId(sourceId);
                if (source == null || source.RuntimeSerialNumber != sourceSerial || source.IsLocked || source.IsReference)
                    throw new InvalidOperationException("源对象已改变，请重新运行 KHK。");
                // When the original is not kept, Parts[0] later replaces the source, so adding
                // starts at index 1. With three parts, keeping adds three new objects, while
                // replacing adds two and then replaces the source.
                for (var i = keepOriginal ? 0 : 1; i < result.Parts.Length; i++)
                {
                    using var attributes = source.Attributes.Duplicate();
                    // Attributes are copied so the new parts match the source's properties. The id
                    // is cleared so AddBrep assigns a fresh id instead of reusing the source's.
                    attributes.ObjectId = Guid.Empty;
                    var id = doc.Objects.AddBrep(result.Parts[i], attributes);
                    if (id == Guid.Empty) throw new InvalidOperationException("无法写入开口后的曲面。");
                    added.Add(id);
                }
                if (keepOriginal)
                {
                    resultIds = added.ToArray();
                }
                else
                {
                    resultIds = new Guid[added.Count + 1];
                    // Replace keeps the source's id, so that id leads the list of objects to
                    // select.
                    resultIds[0] = sourceId;
                    added.CopyTo(resultIds, 1);
                    // The source is looked up again after the additions and validated before
                    // Replace.
                    source = doc.Objects.FindId(sourceId);
                    if (source == null || source.RuntimeSerialNumber != sourceSerial || source.IsLocked || source.IsReference)
                        throw new InvalidOperationException("源对象已改变，请重新运行 KHK。");
                    if (!doc.Objects.Replace(sourceId, result.Parts[0]))
                        throw new InvalidOperationException("无法替换原曲面或多重曲面。");
                }
                return true;
            }
            catch (Exception ex)
            {
                resultIds = Array.Empty<Guid>();
                var cleanup = true;
                // Every added object is deleted. cleanup turns false if any delete fails, and the
                // message then tells the user to run Undo. Replace is the last step, so a failed
                // replace leaves the source untouched.
                foreach (var id in added) cleanup &= doc.Objects.Delete(id, true);
                RhinoApp.WriteLine("开口未写入：{0}{1}", ex.Message,
                    cleanup ? "" : "新增对象回退失败，请执行 Undo。");
                return false;
            }
        }

        private static Result PickCorner(PolygonFace face, out int corner)
        {
            using var get = new GetPoint();
            get.SetCommandPrompt("在曲面上点选要开缺口的角（高亮最近的角）");
            get.Constrain(face.Brep, -1, 0, false);
            // Snapping to corners is only a convenience, because the result is always the corner
            // nearest the picked point.
            get.AddSnapPoints(face.Corners);
            get.DynamicDraw += (_, e) =>
            {
                var near = face.NearestCorner(e.CurrentPoint);
                for (var i = 0; i < face.Corners.Length; i++)
                {
                    var color = i == near ? Color.OrangeRed : Color.Gold;
                    e.Display.DrawPoint(face.Corners[i], PointStyle.ControlPoint, i == near ? 9 : 6, color);
                    // Corner labels are shown 1-based while the indices stay 0-based.
                    e.Display.Draw2dText((i + 1).ToString(), color, face.Corners[i], false, 18);
                }
            };
            get.Get();
            // corner is -1 when the pick did not succeed, and Run returns before using it in that
            // case.
            corner = get.CommandResult() == Result.Success ? face.NearestCorner(get.Point()) : -1;
            return get.CommandResult();
        }

        private static Result PickLongEdge(PolygonFace face, int corner, Curve next, Curve previous,
            double tolerance, out bool nextIsLong)
        {
            nextIsLong = false;
            using var get = new GetPoint();
            get.SetCommandPrompt("两条相邻边等长，请点选作为长边的那条边（避开公共角点）");
            get.Constrain(face.Brep, -1, 0, false);
            get.DynamicDraw += (_, e) =>
            {
                // The preview colours the side nearer the cursor gold, showing which side would
                // become the long edge.
                var selectNext = Distance(next, e.CurrentPoint) < Distance(previous, e.CurrentPoint);
                e.Display.DrawCurve(next, selectNext ? Color.Gold : Color.Cyan, 3);
                e.Display.DrawCurve(previous, selectNext ? Color.Cyan : Color.Gold, 3);
            };
            while (true)
            {
                get.Get();
                if (get.CommandResult() != Result.Success) return get.CommandResult();
                var nextDistance = Distance(next, get.Point());
                var previousDistance = Distance(previous, get.Point());
                // Points within tolerance of the shared corner, or about equally far from both
                // sides, cannot separate the edges. The loop re-prompts until it gets a clear pick
                // or the user cancels.
                if (get.Point().DistanceTo(face.Corners[corner]) <= tolerance || Math.Abs(nextDistance - previousDistance) <= tolerance)
                {
                    RhinoApp.WriteLine("此处无法区分两条边，请靠近其中一条边点选。");
                    continue;
                }
                nextIsLong = nextDistance < previousDistance;
                return Result.Success;
            }
        }

        private static double Distance(Curve curve, Point3d point)
        {
            // A failed closest-point search yields MaxValue, so that curve always loses the
            // distance comparison.
            return curve.ClosestPoint(point, out var t) ? curve.PointAt(t).DistanceTo(point) : double.MaxValue;
        }

        private static Result ConfigureParameters(out double longCut, out double shortCut, out bool keepOriginal)
        {
            // The stored values become the prompt defaults. A lower bound of double.Epsilon allows
            // only positive cut sizes.
            KhkPreferences.Load(out longCut, out shortCut, out keepOriginal);
            var longOption = new OptionDouble(longCut, double.Epsilon, double.MaxValue);
            var shortOption = new OptionDouble(shortCut, double.Epsilon, double.MaxValue);
            var originalOption = new OptionToggle(keepOriginal, new LocalizeStringPair("Delete", "删除"), new LocalizeStringPair("Keep", "保留"));
            using var get = new GetOption();
            get.SetCommandPrompt("开缺口：设置参数，回车开始选择曲面");
            get.AcceptNothing(true);
            get.AddOptionDouble(new LocalizeStringPair("LongCut", "长边扣除"), ref longOption, "输入长边扣除尺寸");
            get.AddOptionDouble(new LocalizeStringPair("ShortCut", "短边扣除"), ref shortOption, "输入短边扣除尺寸");
            get.AddOptionToggle(new LocalizeStringPair("Original", "原面"), ref originalOption);
            while (true)
            {
                var result = get.Get();
                // Any result other than an option change or Enter, such as a cancel, ends the
                // command with that result.
                if (result != GetResult.Option && result != GetResult.Nothing) return get.CommandResult();
                longCut = longOption.CurrentValue;
                shortCut = shortOption.CurrentValue;
                keepOriginal = originalOption.CurrentValue;
                // Values are saved after every option change, so edits persist even if the user
                // cancels later.
                KhkPreferences.Save(longCut, shortCut, keepOriginal);
                // Pressing Enter confirms the current values and moves on to face selection.
                if (result == GetResult.Nothing) return Result.Success;
            }
        }

        /// <summary>
        /// Display conduit that draws the chosen corner, long edge and short edge while it is
        /// enabled. It holds the curves by reference, so Run keeps them alive in its own
        /// using-blocks.
        /// </summary>
        private sealed class EdgeHighlight : DisplayConduit, IDisposable
        {
            private readonly Point3d _corner;
            private readonly Curve _longEdge;
            private readonly Curve _shortEdge;

            public EdgeHighlight(Point3d corner, Curve longEdge, Curve shortEdge)
            {
                _corner = corner;
                _longEdge = longEdge;
                _shortEdge = shortEdge;
            }

            /// <summary>
            /// Drawing after objects keeps the highlight on top of the shaded surfaces.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                e.Display.DrawCurve(_longEdge, Color.Gold, 4);
                e.Display.DrawCurve(_shortEdge, Color.Cyan, 4);
                e.Display.DrawPoint(_corner, PointStyle.ControlPoint, 8, Color.OrangeRed);
            }

            /// <summary>
            /// Lets using-blocks disable the conduit and redraw, removing the highlight from the
            /// viewport.
            /// </summary>
            public void Dispose()
            {
                Enabled = false;
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }
    }
}
