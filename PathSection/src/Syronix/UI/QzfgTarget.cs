/*
 * Previews and commits the split of Rhino objects into several Brep pieces. QzfgPreview draws
 * candidate curves over the viewport until it is disposed. Each QzfgTarget snapshots its source
 * object's id, attributes and geometry when it is built. Commit uses that snapshot both to refuse
 * objects changed during the preview and to restore them if writing fails, adding new pieces first
 * and replacing sources afterwards.
 */
using PathSection;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace Syronix.UI
{
    internal sealed class QzfgPreview : DisplayConduit, IDisposable
    {
        private readonly Curve[] _curves;

        public QzfgPreview(IEnumerable<Curve> curves)
        {
            _curves = curves.ToArray();
        }

        /// <summary>
        /// Draws every curve in deep sky blue at width 3 on top of the scene on each redraw while
        /// the conduit is enabled.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            foreach (var curve in _curves)
                e.Display.DrawCurve(curve, Color.DeepSkyBlue, 3);
        }

        /// <summary>
        /// Disposal only disables the conduit; the curves are not disposed here.
        /// </summary>
        public void Dispose()
        {
            Enabled = false;
        }
    }

    internal sealed class QzfgTarget : IDisposable
    {
        private readonly GeometryBase _sourceGeometry;

        public Guid ObjectId { get; }
        public Rhino.DocObjects.ObjectAttributes Attributes { get; }
        public Brep Original { get; }
        public Syronix.Geometry.QzfgResult Result { get; }

        /// <summary>
        /// Attributes and geometry are duplicated, so later edits to the document object do not
        /// change the snapshot. Original and result are released in Dispose.
        /// </summary>
        public QzfgTarget(Rhino.DocObjects.RhinoObject source, Brep original, Syronix.Geometry.QzfgResult result)
        {
            ObjectId = source.Id;
            Attributes = source.Attributes.Duplicate();
            Original = original;
            Result = result;
            _sourceGeometry = source.Geometry.Duplicate();
        }

        /// <summary>
        /// Returns true and selects the sources and new pieces when every target is written.
        /// Otherwise it returns false, with reason holding the error message plus a note on whether
        /// the rollback fully succeeded. For a target with 3 pieces, pieces 1 and 2 become new
        /// objects and piece 0 replaces the source.
        /// </summary>
        public static bool Commit(RhinoDoc doc, IReadOnlyList<QzfgTarget> targets, out string reason)
        {
            reason = "";
            var added = new List<Guid>();
            var replaced = new List<QzfgTarget>();
            try
            {
                foreach (var target in targets)
                {
                    var fresh = doc.Objects.FindId(target.ObjectId);
                    if (fresh == null || fresh.IsLocked || fresh.IsReference)
                        throw new InvalidOperationException("源对象已不可编辑。");
                    // Comparing the live geometry with the snapshot detects edits made while the
                    // preview was shown.
                    if (!GeometryBase.GeometryEquals(fresh.Geometry, target._sourceGeometry))
                        throw new InvalidOperationException("源对象在预览期间已改变，请重新运行曲直分割。");

                    for (int i = 1; i < target.Result.Pieces.Length; i++)
                    {
                        using (var attributes = target.Attributes.Duplicate())
                        {
                            // Each later tile is a new Rhino object. Never
                            // replace an attribute ObjectId onto another tile.
                            attributes.ObjectId = Guid.Empty;
                            Guid id = doc.Objects.AddBrep(target.Result.Pieces[i], attributes);
                            if (id == Guid.Empty)
                                throw new InvalidOperationException("无法写入分割结果。");
                            added.Add(id);
                        }
                    }
                }

                // Replacement starts only after new pieces were added for every target. An empty
                // Pieces array fails here and triggers the rollback.
                foreach (var target in targets)
                {
                    if (!doc.Objects.Replace(target.ObjectId, target.Result.Pieces[0]))
                        throw new InvalidOperationException("无法替换源对象。");
                    replaced.Add(target);
                }
            }
            catch (Exception ex)
            {
                bool reverted = true;
                // Replaced sources get their snapshot geometry back in reverse order, then added
                // pieces are deleted; reverted becomes false if any single step fails.
                for (int i = replaced.Count - 1; i >= 0; i--)
                    reverted &= doc.Objects.Replace(replaced[i].ObjectId, replaced[i]._sourceGeometry, false);
                foreach (Guid id in added)
                    reverted &= doc.Objects.Delete(id, true);
                reason = ex.Message + (reverted ? "原模型已保留。" : "请执行 Undo 撤销本次命令。");
                return false;
            }

            foreach (var target in targets)
                doc.Objects.Select(target.ObjectId);
            foreach (Guid id in added)
                doc.Objects.Select(id);
            return true;
        }

        /// <summary>
        /// Releases the result, the original Brep and both snapshots, so call it only once Commit
        /// no longer needs them.
        /// </summary>
        public void Dispose()
        {
            Result.Dispose();
            Original.Dispose();
            Attributes.Dispose();
            _sourceGeometry.Dispose();
        }
    }
}
