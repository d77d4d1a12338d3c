/*
 * Draws highlighted curves in Rhino viewports, each stroked in its own colour over a darker, wider
 * outline. Curves and colours sit in parallel lists that must stay index-aligned. End-limit curves
 * are duplicated into them and owned by the conduit, while curves passed to Add stay the caller's.
 * The visible flag hides drawing without disabling the conduit, which lets Flash blink.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace PathSection
{
    internal sealed class SelectionHighlight : DisplayConduit, IDisposable
    {
        internal static readonly Color PathColor = Color.FromArgb(255, 255, 64);
        internal static readonly Color SectionColor = Color.FromArgb(80, 255, 140);
        private static readonly Color OutlineColor = Color.FromArgb(255, 25, 25, 25);
        /// <summary>
        /// curves[i] is drawn with colors[i]; Clear empties the lists but disposes only the
        /// end-limit copies.
        /// </summary>
        private readonly List<Curve> curves = new List<Curve>();
        private readonly List<Color> colors = new List<Color>();
        /// <summary>
        /// Duplicates owned by this conduit and also present in curves.
        /// </summary>
        private readonly List<Curve> endLimits = new List<Curve>();
        private bool visible = true;
        private bool disposed;

        internal bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }

        internal int Count { get { return curves.Count; } }

        internal SelectionHighlight()
        {
            Enabled = false;
        }

        internal void Show()
        {
            // With no curves, Show leaves the conduit disabled and visible unchanged.
            if (curves.Count == 0) return;
            visible = true;
            Enabled = true;
        }

        internal void Add(Curve curve, Color color)
        {
            if (curve == null || !curve.IsValid)
                return;
            curves.Add(curve);
            colors.Add(color);
        }

        internal void Clear()
        {
            ClearEndLimits();
            curves.Clear();
            colors.Clear();
        }

        internal void SetEndLimits(Curve first, Curve second)
        {
            // All copies are made before the old limits are touched, so a failure keeps the
            // previous limits and disposes partial copies before rethrowing.
            var copies = new List<Curve>();
            try
            {
                foreach (var limit in new[] { first, second })
                    if (limit != null && limit.IsValid)
                        copies.Add(limit.DuplicateCurve());
            }
            catch
            {
                foreach (var copy in copies)
                    copy.Dispose();
                throw;
            }
            ClearEndLimits();
            foreach (var limit in copies)
            {
                endLimits.Add(limit);
                Add(limit, Color.Orange);
            }
            Show();
        }

        private void ClearEndLimits()
        {
            foreach (var limit in endLimits)
            {
                // The colour at the same index is removed too, so the two lists stay aligned.
                int index = curves.IndexOf(limit);
                if (index >= 0)
                {
                    curves.RemoveAt(index);
                    colors.RemoveAt(index);
                }
                limit.Dispose();
            }
            endLimits.Clear();
        }

        internal void Flash(RhinoDoc doc, int pulses = 2, int onMilliseconds = 140, int offMilliseconds = 70)
        {
            if (doc == null || curves.Count == 0) return;
            // Blocks the calling thread for pulses × (on + off) ms; the defaults give 2 × (140 +
            // 70) = 420 ms.
            for (int i = 0; i < pulses; i++)
            {
                visible = true;
                doc.Views.Redraw();
                System.Threading.Thread.Sleep(onMilliseconds);
                visible = false;
                doc.Views.Redraw();
                System.Threading.Thread.Sleep(offMilliseconds);
            }
            // Ends visible whatever the pulse count, including zero.
            visible = true;
            doc.Views.Redraw();
        }

        [System.Reflection.Obfuscation(Feature = "-rename", Exclude = false)]
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Bounds are included even while hidden, so the view does not clip the curves when
            // they reappear.
            for (int i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                if (curve != null && curve.IsValid) e.IncludeBoundingBox(curve.GetBoundingBox(true));
            }
        }

        [System.Reflection.Obfuscation(Feature = "-rename", Exclude = false)]
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!visible || disposed) return;
            for (int i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                if (curve != null && curve.IsValid)
                {
                    // The 5-pixel dark stroke under the 3-pixel coloured stroke leaves a 1-pixel
                    // outline on each side.
                    e.Display.DrawCurve(curve, OutlineColor, 5);
                    e.Display.DrawCurve(curve, colors[i], 3);
                }
            }
        }

        public void Dispose()
        {
            // Once disposed is set, PostDrawObjects draws nothing even if the conduit were drawn
            // again.
            disposed = true;
            visible = false;
            Enabled = false;
            Clear();
        }
    }
}
