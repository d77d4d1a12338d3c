/*
 * Tests the LPSW geometry on shapes drawn in the world XY plane. CurveSegments.Exact reduces a
 * path to exact line and arc spans. EndLimitFinder finds the helper lines that mark the path's
 * ends, either as straight end spans of the path itself or as separate document objects crossing
 * the ends. LpswPathSelection combines both for a picked object, and NativeModelAdapter turns the
 * spans into line and arc records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PathSection.Geometry;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;
using static PathSection.Tests.Shapes;

namespace PathSection.Tests
{
    /// <summary>The LPSW code that runs after the sign-in check: path reading, end helpers and export.</summary>
    public class LpswTests
    {
        /// <summary>
        /// Fixed ids for the path, one helper per end, and an extra crossing line.
        /// </summary>
        private static readonly string Path = Id(1), StartHelper = Id(2), EndHelper = Id(3), Extra = Id(4);

        /// <summary>A path whose first and last spans are straight helpers across its ends.</summary>
        private static Curve HelperPath() => new PolylineCurve(new[] { P(0, -10), P(0, 0), P(50, 0), P(100, 0), P(100, -10) });

        [Fact]
        public void ExactSegmentsMergeCollinearPiecesAndRefuseOffPlaneOrBrokenCurves()
        {
            // Two collinear 10-long lines, then a quarter arc of radius 10 that starts at (20,0)
            // tangent to them.
            var path = new PolyCurve();
            path.Append(new LineCurve(P(0, 0), P(10, 0)));
            path.Append(new LineCurve(P(10, 0), P(20, 0)));
            path.Append(new ArcCurve(Arc(P(20, 10), 10, -Math.PI / 2, 0)));
            var spans = CurveSegments.Exact(path, 0.001);
            // The two lines merge into one 20-long span and the arc stays an arc, giving 2 spans.
            Assert.Equal(2, spans.Length);
            Assert.Equal(20, spans[0].GetLength(), 9);
            Assert.True(spans[1].TryGetArc(out _));

            // Lies in the plane z = 5: parallel to XY but off it, so it must still be refused.
            var raised = new LineCurve(P(0, 0, 5), P(10, 0, 5));
            Assert.Equal("路径和剖面必须位于世界 XY 平面。", Assert.Throws<ArgumentException>(() => CurveSegments.Exact(raised, 0.001)).Message);
            // The JSON polycurve jumps from (10,0) to (11,0) between its segments, far beyond the
            // 0.001 tolerance.
            var broken = (Curve)CommonObject.FromJSON("{\"type\":\"polycurve\",\"segments\":[{\"type\":\"line\",\"from\":[0,0,0],\"to\":[10,0,0]},{\"type\":\"line\",\"from\":[11,0,0],\"to\":[20,0,0]}]}");
            Assert.Equal("曲线分段不连续。", Assert.Throws<ArgumentException>(() => CurveSegments.Exact(broken, 0.001)).Message);
        }

        [Fact]
        public void PathEndsSplitOffStraightHelperSpans()
        {
            // The two vertical end spans of HelperPath come back as helpers, and what lies between
            // them becomes the rail.
            Assert.True(EndLimitFinder.TryGetPathEnds(HelperPath(), 0.001, out var rail, out var first, out var second, true));
            Assert.Equal((P(0, 0), P(100, 0)), (rail.PointAtStart, rail.PointAtEnd));
            Assert.Equal(P(0, -10), first.PointAtStart);
            Assert.Equal(P(100, -10), second.PointAtEnd);
            // A bent path whose end spans continue smoothly carries no helpers of its own.
            var smooth = new PolyCurve();
            smooth.Append(new LineCurve(P(0, 0), P(10, 0)));
            smooth.Append(new ArcCurve(Arc(P(10, 10), 10, -Math.PI / 2, 0)));
            smooth.Append(new LineCurve(P(20, 10), P(20, 30)));
            Assert.False(EndLimitFinder.TryGetPathEnds(smooth, 0.001, out _, out _, out _, true));
        }

        [Fact]
        public void HelperLinesAreFoundOnlyWhenEachEndHasExactlyOne()
        {
            // The rail is the path's middle run, from (0,0) to (100,0).
            var rail = new LineCurve(P(0, 0), P(100, 0));
            // A line running on from the path's end is not across it, so it is no candidate.
            var helpers = new List<(string, GeometryBase)>
            {
                (Path, rail), (StartHelper, new LineCurve(P(0, -5), P(0, 5))), (EndHelper, new LineCurve(P(100, -5), P(100, 5))), (Id(5), new LineCurve(P(100, 0), P(120, 0)))
            };
            // Each helper is a 10-long vertical line centred on one end of the rail.
            var doc = Harness.Open(Document(helpers.ToArray()));
            // The path's own id is excluded so that it cannot count as a helper for itself.
            var excluded = new HashSet<Guid> { Guid.Parse(Path) };
            Assert.True(EndLimitFinder.TryFind(doc, rail, excluded, out var first, out var second, out var ids, out _));
            Assert.Equal(P(0, -5), first.PointAtStart);
            Assert.Equal(P(100, -5), second.PointAtStart);
            // Ids come back with the start helper first, then the end helper.
            Assert.Equal(new[] { Guid.Parse(StartHelper), Guid.Parse(EndHelper) }, ids);

            // Only the path and the start helper are present, so the end has no candidate and the
            // message reports each end's state.
            doc = Harness.Open(Document(helpers.Take(2).ToArray()));
            Assert.False(EndLimitFinder.TryFind(doc, rail, excluded, out _, out _, out _, out var message));
            Assert.Contains("路径起端：已找到；末端：未找到", message);

            // The diagonal from (-5,-5) to (5,5) also crosses the rail's start at (0,0), which
            // gives that end two candidates.
            helpers.Add((Extra, new LineCurve(P(-5, -5), P(5, 5))));
            doc = Harness.Open(Document(helpers.ToArray()));
            Assert.False(EndLimitFinder.TryFind(doc, rail, excluded, out _, out _, out _, out message));
            Assert.Contains("路径起端：有多条候选", message);
        }

        [Fact]
        public void APathReadWithHelperEndSpansUsesThemAsLimits()
        {
            var doc = Harness.Open(Document((Path, HelperPath())));
            var excluded = new HashSet<Guid>();
            // Read records the picked path's id in the caller's excluded set, as the next
            // assertion checks.
            using (var selection = LpswPathSelection.Read(doc, new[] { new ObjRef(doc.Objects.FindId(Guid.Parse(Path))) }, excluded))
            {
                Assert.Contains(Guid.Parse(Path), excluded);
                // The path carries its own helper end spans, so no separate helper objects are
                // needed.
                Assert.True(selection.TryAutomatic(out var message));
                Assert.Equal("已使用路径中的首尾辅助线（橙色高亮），可在预览中重选。", message);
                Assert.True(selection.HasLimits);
                // The rail leaves out the two 10-long helper spans: 100, not 120.
                Assert.Equal(100, selection.Rail.GetLength(), 9);
            }
        }

        [Fact]
        public void ExportWritesLineAndArcSpans()
        {
            var path = new PolyCurve();
            path.Append(new LineCurve(P(0, 0), P(10, 0)));
            path.Append(new ArcCurve(Arc(P(10, 10), 10, -Math.PI / 2, 0)));
            // A 10-long line, then a quarter arc of radius 10 centred at (10,10), from (10,0) to
            // (20,10).
            var segments = NativeModelAdapter.Export(path, 0.001);
            Assert.Equal(new[] { "line", "arc" }, segments.Select(s => s.Kind));
            Assert.Equal(10, segments[0].Length, 9);
            Assert.Equal(10, segments[1].Radius, 9);
            // Angles are radians from +X about the arc's centre, so the start at (10,0) is −π/2.
            Assert.Equal(-Math.PI / 2, segments[1].StartAngle, 9);
            Assert.Equal((20.0, 10.0), (segments[1].B.X, segments[1].B.Y));
            // Each segment also carries its geometry as JSON that reads back into a curve.
            Assert.True(CommonObject.FromJSON(segments[1].GeometryJson) is Curve arc && arc.TryGetArc(out _));
        }
    }
}
