/*
 * Puts a notched face back into its multi-face Brep by copying every other face as one sub-Brep
 * and joining it with the new face. The join is then split into connected parts, which are
 * accepted only if each is valid and manifold, the face count equals the source's, and the total
 * area matches within a tolerance. A single-face source just returns a copy of the notched face.
 * On success the parts come back largest area first in a NotchObjectResult that owns and disposes
 * them; on failure no result is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Syronix.Geometry {
    /// <summary>
    /// Owns Parts; Dispose releases every Brep in it.
    /// </summary>
    internal sealed class NotchObjectResult : IDisposable {
        public Brep[] Parts { get; }
        public NotchObjectResult(Brep[] parts) { Parts = parts; }
        public void Dispose() { foreach (Brep part in Parts) part.Dispose(); }
    }

    internal static class NotchObjectBuilder {
        public static bool TryBuild(Brep source, int faceIndex, Brep notchedFace, double tolerance,
            out NotchObjectResult result, out string error) {
            result = null; error = "";
            if (source == null || !source.IsValid || !source.IsManifold || faceIndex < 0 || faceIndex >= source.Faces.Count) {
                error = "源曲面无效，或无法确定点选的子面。";
                return false;
            }
            if (notchedFace == null || !notchedFace.IsValid || notchedFace.Faces.Count != 1) {
                error = "开口后的子面无效，原对象未改变。";
                return false;
            }
            if (source.Faces.Count == 1) {
                result = new NotchObjectResult(new[] { notchedFace.DuplicateBrep() });
                return true;
            }
            Brep[] joined = Array.Empty<Brep>();
            var parts = new List<Brep>();
            try {
                // Indices of every face except the one being replaced.
                int[] unchanged = Enumerable.Range(0, source.Faces.Count).Where(i => i != faceIndex).ToArray();
                using (Brep residual = source.DuplicateSubBrep(unchanged)) {
                    if (residual == null || !residual.IsValid) {
                        error = "无法完整保留多重曲面的其余面。";
                        return false;
                    }
                    joined = Brep.JoinBreps(new[] { residual, notchedFace }, tolerance);
                    if (joined == null || joined.Length == 0) { error = "无法将开口后的子面接回多重曲面。"; return false; }
                    foreach (Brep candidate in joined) {
                        if (candidate == null || !candidate.IsValid || !candidate.IsManifold) {
                            error = "连接后的多重曲面无效，原对象未改变。";
                            return false;
                        }
                        // A join can hold disconnected pieces, so each candidate is split into its
                        // connected components; if none come back, a copy of the candidate is
                        // used.
                        Brep[] components = candidate.GetConnectedComponents();
                        if (components == null || components.Length == 0) parts.Add(candidate.DuplicateBrep());
                        else parts.AddRange(components);
                    }
                    // One face replaced one face, so the parts together must have exactly as many
                    // faces as the source.
                    if (parts.Any(p => !p.IsValid || !p.IsManifold) || parts.Sum(p => p.Faces.Count) != source.Faces.Count) {
                        error = "处理后的面数不一致，未写入模型。";
                        return false;
                    }
                    double before = residual.GetArea() + notchedFace.GetArea();
                    double after = parts.Sum(p => p.GetArea());
                    double seamLength = residual.Edges.Sum(e => e.GetLength()) + notchedFace.Edges.Sum(e => e.GetLength());
                    // The area tolerance is the larger of 1e-8 of the area and seam length ×
                    // tolerance; area 1000 with total edge length 200 and tolerance 0.01 gives
                    // max(1e-5, 2) = 2.
                    double areaTolerance = Math.Max(before * 1e-8, seamLength * tolerance);
                    if (!FlangeWidthMath.IsPositiveFinite(before) || !FlangeWidthMath.IsPositiveFinite(after) ||
                        Math.Abs(after - before) > areaTolerance) {
                        error = "连接前后曲面面积不一致，未写入模型。";
                        return false;
                    }
                    result = new NotchObjectResult(parts.OrderByDescending(p => p.GetArea()).ToArray());
                    // Clearing the list keeps the finally block from disposing the parts being
                    // returned.
                    parts.Clear();
                    return true;
                }
            } finally {
                foreach (Brep part in parts) part.Dispose();
                // The joined Breps are released on every path, success included.
                if (joined != null) foreach (Brep part in joined) part?.Dispose();
            }
        }
    }
}
