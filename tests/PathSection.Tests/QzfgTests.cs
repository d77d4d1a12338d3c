/*
 * Tests QZFG, which splits planar faces where straight and arc boundary pieces meet and joins the
 * pieces into one polysurface per source. CurveStraightArcBoundary.FindExact finds junctions on a
 * boundary curve. PlanarFaceBoundaries turns them into lines across a face and trims those lines
 * to it. QzfgSplitter.SplitAndJoin splits and rejoins with a tolerance and a fit deviation, and
 * QzfgTarget.Commit writes a result back only if the source is still as it was. Most cases use the
 * stadium shape, whose two straight-to-arc seams lie at x = 0 and x = 100.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Syronix.Geometry;
using Syronix.Settings;
using Syronix.UI;
using Xunit;
using static PathSection.Tests.Shapes;

namespace PathSection.Tests
{
    public class QzfgTests
    {
        private static readonly string First = Id(1), Second = Id(2);

        public QzfgTests() => Harness.Open(null);

        private static Brep Geometry(string id) => (Brep)RhinoDoc.ActiveDoc.Objects.FindId(Guid.Parse(id)).Geometry;

        /// <summary>
        /// True when the point lies within 1e-6 of an edge shared by two faces.
        /// </summary>
        private static bool OnInteriorEdge(Brep brep, Point3d point) =>
            brep.Edges.Any(e => e.Valence == EdgeAdjacency.Interior && e.ClosestPoint(point, out var t) && e.PointAt(t).DistanceTo(point) < 1e-6);

        [Fact]
        public void QzfgSplitsEachPickedFaceAtItsJunctionsAndKeepsItsId()
        {
            // Two stadiums, the second shifted 100 in Y, both picked in one run.
            var output = Harness.Run("QZFG " + First + " " + Second + " _Enter _Enter", Document((First, Stadium()), (Second, Stadium(100))));
            // Each stadium yields two junction lines, at x = 0 and x = 100, so 4 across 2 faces.
            Assert.Contains("已在 2 个子面内识别 4 处分段交界，分割后接合为 2 个多重曲面。", output);
            Assert.Contains("逐面曲直分割完成：2 个源对象生成 2 个多重曲面", output);
            Assert.Equal(2, RhinoDoc.ActiveDoc.Objects.Count());
            foreach (var (id, y) in new[] { (First, 0.0), (Second, 100.0) })
            {
                var brep = Geometry(id);
                // Each stadium becomes its two half discs and the middle rectangle.
                Assert.Equal(3, brep.Faces.Count);
                // (0, y+20) and (100, y+20) are the midpoints of the two cut lines.
                Assert.True(OnInteriorEdge(brep, P(0, y + 20)) && OnInteriorEdge(brep, P(100, y + 20)));
                // Splitting keeps the area: 100 × 40 + π × 20² = 4000 + 400π.
                Assert.Equal(4000 + Math.PI * 400, brep.GetArea(), 6);
            }
        }

        [Fact]
        public void QzfgWritesNothingForAPlainRectangle()
        {
            // A boundary of straight sides only has no straight-to-arc junction.
            var output = Harness.Run("QZFG " + First + " _Enter _Enter", Document((First, Face(P(0, 0), P(100, 0), P(100, 40), P(0, 40)))));
            Assert.Contains("当前设置下没有需要新增的分割线，可调整拟合偏差后重新识别。", output);
            Assert.Contains("命令结束：Nothing", output);
            Assert.Equal(1, Geometry(First).Faces.Count);
        }

        [Fact]
        public void FitDeviationRefusesZeroAndIsKeptPerUnitSystem()
        {
            // FitDeviation 0 is refused and 0.5 is accepted, after which recognition runs again.
            var output = Harness.Run("QZFG " + First + " _Enter FitDeviation 0 0.5 _Cancel", Document((First, Stadium())));
            Assert.Contains("数值必须大于 0。", output);
            // Two recognition lines: one from the first pass and one after 0.5 is set.
            Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("已在 1 个子面内识别 2 处分段交界")));
            Assert.Equal(0.5, QzfgPreferences.Load(UnitSystem.Millimeters));
            // The stored 0.5 appears in the next prompt. Choosing Automatic removes it.
            Assert.Contains("( FitDeviation=0.5 )", Harness.Run("QZFG " + First + " _Enter FitDeviation Automatic _Cancel"));
            Assert.Null(QzfgPreferences.Load(UnitSystem.Millimeters));
        }

        [Fact]
        public void ExactJunctionsAreFoundBetweenLinesAndArcsAndBetweenDifferentCircles()
        {
            // A 10-long line ending at (0,-10), then a quarter arc of radius 10 around the origin.
            var lineArc = new PolyCurve();
            lineArc.Append(new LineCurve(P(-10, -10), P(0, -10)));
            lineArc.Append(new ArcCurve(Arc(P(0, 0), 10, -Math.PI / 2, 0)));
            var boundary = Assert.Single(CurveStraightArcBoundary.FindExact(lineArc, 0.001));
            Assert.False(boundary.ArcToArc || boundary.Inferred);
            // SupportLength adds both neighbouring spans: 10 + 10·π/2 = 10 + 5π.
            Assert.Equal(10 + 5 * Math.PI, boundary.SupportLength, 9);
            // The junction parameter lands on the line-to-arc joint.
            Assert.Equal(P(0, -10), lineArc.PointAt(boundary.Parameter));

            var arcArc = new PolyCurve();
            // A radius-10 arc ending at (10,0) meets a radius-20 arc centred at (-10,0) that
            // starts there: same point, different circles.
            arcArc.Append(new ArcCurve(Arc(P(0, 0), 10, -Math.PI / 2, 0)));
            arcArc.Append(new ArcCurve(Arc(P(-10, 0), 20, 0, Math.PI / 4)));
            Assert.True(Assert.Single(CurveStraightArcBoundary.FindExact(arcArc, 0.001)).ArcToArc);

            // Arcs whose circles differ by less than twice the tolerance count as one.
            var compatible = new PolyCurve();
            compatible.Append(new ArcCurve(Arc(P(0, 0), 10, -Math.PI / 2, 0)));
            // The centre moves by 0.0004 and the radius grows by 0.0004, which keeps the start at
            // (10,0).
            compatible.Append(new ArcCurve(Arc(P(-0.0004, 0), 10.0004, 0, Math.PI / 2)));
            Assert.Empty(CurveStraightArcBoundary.FindExact(compatible, 0.001));
        }

        [Fact]
        public void PlanarBoundariesGiveOneLineAcrossPerJunctionAndTrimToTheFace()
        {
            var stadium = Stadium();
            // One line per stadium end, identified by their midpoints at x = 0 and x = 100.
            var lines = PlanarFaceBoundaries.Find(stadium.Faces[0], 0.001, 0.01, null, null);
            Assert.Equal(new[] { 0.0, 100.0 }, lines.Select(b => Math.Round(b.Line.PointAt(0.5).X, 9)).OrderBy(x => x));
            // Either line, trimmed to the face, spans the stadium's 40-unit width.
            var cut = Assert.Single(PlanarFaceBoundaries.Trim(stadium.Faces[0], lines[0].Line, 0.001));
            Assert.Equal(40, cut.GetLength(), 9);

            // A U: a 30 × 30 square with a 10-wide slot running from y = 5 up to the top.
            var u = Face(P(0, 0), P(30, 0), P(30, 30), P(20, 30), P(20, 5), P(10, 5), P(10, 30), P(0, 30));
            // The line at y = 15 crosses both arms, so trimming gives two pieces: x 0..10 and
            // 20..30.
            var pieces = PlanarFaceBoundaries.Trim(u.Faces[0], new Line(P(-10, 15), P(40, 15)), 0.001);
            Assert.Equal(new[] { 10.0, 10.0 }, pieces.Select(p => Math.Round(p.GetLength(), 9)));
        }

        [Fact]
        public void SplitAndJoinChecksItsResultAndRefusesWhatItCannotSplit()
        {
            // An empty reason goes with a successful result.
            var result = QzfgSplitter.SplitAndJoin(Stadium(), 0.001, 0.01, null, out var reason);
            Assert.Equal("", reason);
            var piece = Assert.Single(result.Pieces);
            // One joined piece with 3 faces, from 1 split face and 2 boundaries.
            Assert.Equal((3, 1, 2), (piece.Faces.Count, result.SplitFaceCount, result.BoundaryCount));
            // Every cut must end up as a seam between two faces.
            Assert.All(result.Cuts, c => Assert.True(OnInteriorEdge(piece, c.PointAtNormalizedLength(0.5))));

            Assert.Null(QzfgSplitter.SplitAndJoin(Face(P(0, 0), P(100, 0), P(100, 40), P(0, 40)), 0.001, 0.01, null, out reason));
            Assert.Equal("各子面均无需要新增分割的曲直交界，原对象保持不变。", reason);
            // A tolerance of 0 is refused.
            Assert.Null(QzfgSplitter.SplitAndJoin(Stadium(), 0, 0.01, null, out reason));
            Assert.Equal("模型公差无效。", reason);
            // The trailing 0 is the fit deviation, which is refused.
            Assert.Null(QzfgSplitter.SplitAndJoin(Stadium(), 0.001, 0.01, null, out reason, 0));
            Assert.Equal("拟合偏差必须为大于零的有限数值。", reason);
        }

        [Fact]
        public void CommitRefusesASourceChangedSinceThePreviewAndKeepsTheModel()
        {
            var doc = Harness.Open(Document((First, Stadium())));
            var source = doc.Objects.FindId(Guid.Parse(First));
            var original = Geometry(First).DuplicateBrep();
            // The target pairs the document object with its geometry as it was then and the split
            // result.
            var target = new QzfgTarget(source, original, QzfgSplitter.SplitAndJoin(original.DuplicateBrep(), 0.001, 0.01, null, out _));
            var changed = Stadium(5);
            // Edits the source after the target was built, as an edit during preview would.
            doc.Objects.Replace(Guid.Parse(First), changed);
            Assert.False(QzfgTarget.Commit(doc, new[] { target }, out var reason));
            Assert.Equal("源对象在预览期间已改变，请重新运行曲直分割。原模型已保留。", reason);
            // The edited geometry stays and no split object is added.
            Assert.True(GeometryBase.GeometryEquals(changed, Geometry(First)));
            Assert.Single(doc.Objects);
        }
    }
}
