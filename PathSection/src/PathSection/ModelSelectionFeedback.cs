/*
 * Holds the options for building section models, draws preview models in the viewport, and shows
 * the highlight for a selected path, its sections and its end limits. The end-limit lookup takes a
 * pair of end curves embedded in the path if there is one, and otherwise searches the document.
 * Curves that are duplicated or found are disposed on any failure after they are created.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Runtime;

namespace PathSection
{
    public sealed class ModelOptions
    {
        public bool AuxiliaryCuts { get; set; } = true;
        public bool AutomaticDirection { get; set; } = true;
        public bool ReversePath { get; set; }
        public bool FlipSide { get; set; }
        public bool JoinOutput { get; set; } = true;
        public int HeightAxis { get; set; }
        public double Elevation { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double AssociationMaxError { get; set; }

        /// <summary>
        /// Every property is a bool, int or double, so the memberwise copy is fully independent of
        /// the original.
        /// </summary>
        public ModelOptions Copy() => (ModelOptions)MemberwiseClone();
    }

    internal sealed class ModelPreview : DisplayConduit, IDisposable
    {
        private readonly DisplayMaterial material = new DisplayMaterial(
            System.Drawing.Color.FromArgb(60, 165, 205)) { Transparency = 0.25 };

        internal PathSection.Geometry.ModelResult Model { get; set; }
        internal IReadOnlyList<PathSection.Geometry.ModelResult> Models { get; set; }

        /// <summary>
        /// A non-null Models list wins, even when it is empty; otherwise the single Model is shown,
        /// or nothing.
        /// </summary>
        private IEnumerable<PathSection.Geometry.ModelResult> DisplayModels
        {
            get
            {
                var models = Models;
                if (models == null)
                {
                    if (Model != null)
                        return new[] { Model };
                    models = Array.Empty<PathSection.Geometry.ModelResult>();
                }
                return models;
            }
        }

        [Obfuscation(Feature = "-rename", Exclude = false)]
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Adds each piece's bounding box so that the viewport does not clip the preview.
            foreach (var model in DisplayModels)
            foreach (var piece in model.Pieces)
                e.IncludeBoundingBox(piece.GetBoundingBox(true));
        }

        [Obfuscation(Feature = "-rename", Exclude = false)]
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (var model in DisplayModels)
            {
                foreach (var piece in model.Pieces)
                {
                    // Each piece is drawn shaded with the translucent material, then outlined in
                    // wireframe; both anchors of every model are marked.
                    e.Display.DrawBrepShaded(piece, material);
                    e.Display.DrawBrepWires(piece, System.Drawing.Color.DarkCyan, 1);
                }
                e.Display.DrawPoint(model.PathAnchor, PointStyle.RoundSimple, 6, System.Drawing.Color.OrangeRed);
                e.Display.DrawPoint(model.SectionAnchor, PointStyle.RoundSimple, 6, System.Drawing.Color.OrangeRed);
            }
        }

        /// <summary>
        /// Disables the conduit before disposing the material, so it is not drawn after disposal.
        /// </summary>
        public void Dispose()
        {
            Enabled = false;
            Model = null;
            Models = null;
            material.Dispose();
        }
    }

    internal static class ModelSelectionFeedback
    {
        internal static void ShowPath(RhinoDoc doc, Curve path, SelectionHighlight highlight)
        {
            highlight.Add(path, SelectionHighlight.PathColor);
            highlight.Show();
            doc.Views.Redraw();
        }

        internal static void ShowSections(RhinoDoc doc, IEnumerable<Curve> sections, SelectionHighlight highlight)
        {
            foreach (var section in sections)
                highlight.Add(section, SelectionHighlight.SectionColor);
            highlight.Show();
            doc.Views.Redraw();
        }

        internal static void ShowEndLimits(RhinoDoc doc, Curve first, Curve second, SelectionHighlight highlight)
        {
            highlight.SetEndLimits(first, second);
            doc.Views.Redraw();
        }

        /// <summary>
        /// Returns true with two end curves that the caller must dispose. Embedded curves are
        /// duplicated, so the caller's copies stay its own, and ids stays empty in that case. If
        /// highlighting throws, the curves are disposed and the exception is rethrown.
        /// </summary>
        internal static bool TryAutomaticEndLimits(
            RhinoDoc doc,
            Curve path,
            Curve embeddedFirst,
            Curve embeddedSecond,
            ICollection<Guid> excluded,
            SelectionHighlight highlight,
            out Curve first,
            out Curve second,
            out Guid[] ids,
            out string message)
        {
            first = null;
            second = null;
            ids = Array.Empty<Guid>();

            if (embeddedFirst != null && embeddedSecond != null)
            {
                first = embeddedFirst.DuplicateCurve();
                // If duplicating the second curve fails, the first duplicate is released before
                // the exception is rethrown.
                try { second = embeddedSecond.DuplicateCurve(); }
                catch { first.Dispose(); first = null; throw; }
                message = "已使用路径中的首尾辅助线（橙色高亮），无需重复选择。";
            }
            else if (!EndLimitFinder.TryFind(doc, path, excluded, out first, out second, out ids, out message))
            {
                return false;
            }

            try
            {
                ShowEndLimits(doc, first, second, highlight);
                return true;
            }
            catch
            {
                first.Dispose();
                second.Dispose();
                first = second = null;
                throw;
            }
        }

        internal static void ShowFixedPath(
            RhinoDoc doc,
            Curve path,
            ModelOptions options,
            ICollection<Guid> excluded,
            SelectionHighlight highlight)
        {
            ShowPath(doc, path, highlight);
            // With auxiliary cuts off, the end-limit highlight is set to nulls and no search runs.
            if (!options.AuxiliaryCuts)
            {
                ShowEndLimits(doc, null, null, highlight);
                return;
            }

            EndLimitFinder.TryGetPathEnds(
                path,
                doc.ModelAbsoluteTolerance,
                out var rail,
                out var embeddedFirst,
                out var embeddedSecond,
                true);
            // The rail and the embedded curves may be null; a using block over null simply skips
            // disposal.
            using (rail)
            using (embeddedFirst)
            using (embeddedSecond)
            {
                // The path's rail is searched when one was extracted, and the raw path otherwise.
                if (TryAutomaticEndLimits(
                    doc,
                    rail ?? path,
                    embeddedFirst,
                    embeddedSecond,
                    excluded,
                    highlight,
                    out var automaticFirst,
                    out var automaticSecond,
                    out _,
                    out var automaticMessage))
                {
                    // After highlighting, the returned curves are disposed here and their ids
                    // discarded; only the message is reported.
                    using (automaticFirst)
                    using (automaticSecond)
                        RhinoApp.WriteLine(automaticMessage);
                    return;
                }

                // When no unique pair is found, the end limits are set to nulls and the reason is
                // printed.
                ShowEndLimits(doc, null, null, highlight);
                RhinoApp.WriteLine("首尾辅助线暂未唯一识别，选择剖面后将重新检查：{0}", automaticMessage);
            }
        }
    }
}
