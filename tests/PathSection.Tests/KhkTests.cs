/*
 * Exercises the KHK corner-notch command end to end through typed macros, and also its building
 * blocks called directly. PolygonFace reads a planar face's outer boundary into sides and corners,
 * NotchBuilder cuts a rectangular notch at one corner, and NotchObjectBuilder puts a notched
 * sub-face back into its polysurface. The command tests load a document with a flat rectangle and
 * a two-face fold, then check the printed messages, corner counts and areas. Each refusal case
 * checks both the message and that the source object kept its geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Syronix.Geometry;
using Xunit;
using static PathSection.Tests.Shapes;

namespace PathSection.Tests
{
    public class KhkTests
    {
        /// <summary>
        /// Fixed GUID strings, so macros can name objects by id and the tests can look them up
        /// again after the command replaces their geometry.
        /// </summary>
        private static readonly string Rectangle = Id(1), Fold = Id(2);

        /// <summary>
        /// xUnit creates a new instance for every test, so the harness document is reopened before
        /// each one.
        /// </summary>
        public KhkTests() => Harness.Open(null);

        /// <summary>
        /// The cast throws if the id is gone or the object is no longer a Brep.
        /// </summary>
        private static Brep Geometry(string id) => (Brep)RhinoDoc.ActiveDoc.Objects.FindId(Guid.Parse(id)).Geometry;

        /// <summary>
        /// The start point of each outer-loop segment, so one point per corner.
        /// </summary>
        private static Point3d[] Corners(BrepFace face) =>
            face.OuterLoop.To3dCurve().DuplicateSegments().Select(s => s.PointAtStart).ToArray();

        /// <summary>
        /// The rectangle spans 0..100 by 0..60 (area 6000). The fold is a 100 × 60 floor at y
        /// 100..160, joined to a 100 × 50 wall standing on its far edge at y = 160 (area 5000).
        /// </summary>
        private static string Document() => Shapes.Document(
            (Rectangle, Face(P(0, 0), P(100, 0), P(100, 60), P(0, 60))),
            (Fold, Join(Face(P(0, 100), P(100, 100), P(100, 160), P(0, 160)), Face(P(0, 160), P(100, 160), P(100, 160, 50), P(0, 160, 50)))));

        [Fact]
        public void KhkNotchesTheCornerAndReplacesTheSource()
        {
            // (1,1,0) picks the corner at the origin. The 100-long side along X is the long edge,
            // so 20 is cut along X and 10 along Y.
            var output = Harness.Run("KHK LongCut=20 ShortCut=10 Original=Delete _Enter " + Rectangle + " 1,1,0", Document());
            Assert.Contains("长边（黄色）长度 100，短边（青色）长度 60", output);
            Assert.Contains("开缺口完成：长边扣 20，短边扣 10，原面已替换。", output);
            var face = Assert.Single(Geometry(Rectangle).Faces);
            // A notch swaps one corner for three: 4 − 1 + 3 = 6.
            Assert.Equal(6, Corners(face).Length);
            Assert.Contains(P(20, 10), Corners(face));
            // 6000 − 20 × 10 = 5800.
            Assert.Equal(5800, Geometry(Rectangle).GetArea(), 6);
            // There are still two objects: with Original=Delete the notched face takes the
            // source's place under the same id.
            Assert.Equal(2, RhinoDoc.ActiveDoc.Objects.Count());
        }

        [Fact]
        public void KhkJoinsANotchedSubFaceBackOrKeepsTheSource()
        {
            // Fold/1 picks the wall sub-face. (0,160,50) is its top corner, where the 100 edge is
            // long and the 50 edge is short.
            var output = Harness.Run("KHK LongCut=20 ShortCut=10 Original=Delete _Enter " + Fold + "/1 0,160,50", Document());
            Assert.Contains("开缺口完成", output);
            // The notched wall is joined back to the floor, so the object keeps two faces and
            // loses 200 of area.
            Assert.Equal(2, Geometry(Fold).Faces.Count);
            Assert.Equal(6000 + 5000 - 200, Geometry(Fold).GetArea(), 6);

            // Original=Keep adds the notched result as a third object and leaves the source at its
            // full 6000.
            Harness.Run("KHK Original=Keep _Enter " + Rectangle + " 100,60,0", Document());
            Assert.Equal(3, RhinoDoc.ActiveDoc.Objects.Count());
            Assert.Equal(6000, Geometry(Rectangle).GetArea(), 6);
        }

        [Fact]
        public void KhkAsksWhichEqualEdgeIsLongAndRefusesThePickAtTheCorner()
        {
            // A 60 × 60 square has no longer edge, so the command must ask which edge is long.
            var document = Shapes.Document((Rectangle, Face(P(0, 0), P(60, 0), P(60, 60), P(0, 60))));
            // The second (0,0,0) answers the edge question at the corner itself, which is refused.
            // (30,1,0) then lies next to the bottom edge, making that edge the long one.
            var output = Harness.Run("KHK LongCut=20 ShortCut=10 Original=Delete _Enter " + Rectangle + " 0,0,0 0,0,0 30,1,0", document);
            Assert.Contains("两条相邻边等长，请点选作为长边的那条边", output);
            Assert.Contains("此处无法区分两条边，请靠近其中一条边点选。", output);
            // With the bottom edge long, the 20 cut runs along X, which puts the inner corner at
            // (20,10).
            Assert.Contains(P(20, 10), Corners(Geometry(Rectangle).Faces[0]));
        }

        [Fact]
        public void KhkRefusesACutNotShorterThanItsEdgeAndLeavesTheDocument()
        {
            Harness.Open(Document());
            var before = Geometry(Rectangle).DuplicateBrep();
            // LongCut=100 equals the long edge's length, so it fails the strictly-shorter rule.
            var output = Harness.Run("KHK LongCut=100 ShortCut=10 _Enter " + Rectangle + " 0,0,0");
            Assert.Contains("扣除尺寸必须大于模型绝对公差，并小于对应边的实际长度。", output);
            // The source is compared against a copy taken before the run.
            Assert.True(GeometryBase.GeometryEquals(before, Geometry(Rectangle)));
        }

        [Fact]
        public void KhkRefusesToWriteOverASourceChangedMeanwhile()
        {
            var doc = Harness.Open(Document());
            // One answer per prompt: options, then the object id, then the corner.
            var answers = new Queue<string>(new[] { "LongCut=20 ShortCut=10 Original=Delete _Enter", Rectangle, "0,0,0" });
            var output = Harness.Capture(() =>
            {
                RhinoHost.Host.SetInput(() =>
                {
                    // The source is edited while the corner is being picked.
                    if (answers.Count == 1) doc.Objects.Replace(Guid.Parse(Rectangle), Geometry(Rectangle).DuplicateBrep());
                    return answers.Count > 0 ? answers.Dequeue() : null;
                });
                RhinoApp.RunScript("KHK", false);
            });
            // The replacement is an identical copy. The refusal therefore comes from the object
            // being replaced, not from a change of shape.
            Assert.Contains("开口未写入：源对象已改变，请重新运行 KHK。", output);
            Assert.Equal(6000, Geometry(Rectangle).GetArea(), 6);
        }

        [Fact]
        public void PolygonFaceMergesASmoothSeamAndNeedsThreeCorners()
        {
            // The loop starts at (50,0), in the middle of the bottom side, which puts a seam there
            // that PolygonFace has to merge.
            var seamMidSide = Brep.CreatePlanarBreps(new PolylineCurve(new[] { P(50, 0), P(100, 0), P(100, 60), P(0, 60), P(0, 0), P(50, 0) }), 1e-6)[0];
            Assert.True(PolygonFace.TryCreate(seamMidSide, 0.001, 0.01, out var face, out _));
            Assert.Equal(4, face.Sides.Length);
            // The merged bottom side runs from (0,0) through the seam to (100,0), with its full
            // length of 100.
            Assert.Contains(face.Sides, s => s.PointAtStart.DistanceTo(P(0, 0)) < 1e-9 && Math.Abs(s.GetLength() - 100) < 1e-9);

            // A D shape: a straight side from (0,40) down to (0,0), then a half circle of radius
            // 20 back up to (0,40). That leaves only two corners.
            var d = new PolyCurve();
            d.Append(new LineCurve(P(0, 40), P(0, 0)));
            d.Append(new ArcCurve(Arc(P(0, 20), 20, -Math.PI / 2, Math.PI / 2)));
            Assert.False(PolygonFace.TryCreate(Brep.CreatePlanarBreps(d, 1e-6)[0], 0.001, 0.01, out _, out var error));
            Assert.Equal("外边界识别到 2 条边；开缺口需要至少三个可识别的角。", error);
        }

        [Fact]
        public void PlanarNotchRefusesACutThatRunsOverAnotherCorner()
        {
            // Corner 0 is the origin. The notch there gives the same 5800 and inner corner (20,10)
            // as the command test.
            Assert.True(PolygonFace.TryCreate(Face(P(0, 0), P(100, 0), P(100, 60), P(0, 60)), 0.001, 0.01, out var rectangle, out _));
            Assert.True(NotchBuilder.TryBuild(rectangle, 0, true, 20, 10, 0.001, out var notch, out _));
            Assert.Equal(5800, notch.Remaining.GetArea(), 6);
            Assert.Equal(P(20, 10), notch.InnerCorner);

            // The inner corner of a 20 × 25 notch at the origin is the reflex corner (25, 20).
            Assert.True(PolygonFace.TryCreate(Face(P(0, 0), P(40, 0), P(25, 20), P(40, 60), P(0, 60)), 0.001, 0.01, out var dented, out _));
            // This must fail, where the rectangle succeeded.
            Assert.False(NotchBuilder.TryBuild(dented, 0, false, 20, 25, 0.001, out _, out var error));
            Assert.Equal("当前尺寸的切线会越过其他角，请减小扣除尺寸。", error);
        }

        [Fact]
        public void NotchObjectBuilderJoinsBackAndRefusesBadResults()
        {
            // The floor lies in XY, the wall stands 50 high on the floor's edge at y = 60, and the
            // side stands 50 high on the edge at x = 0.
            var floor = Face(P(0, 0), P(100, 0), P(100, 60), P(0, 60));
            var wall = Face(P(0, 60), P(100, 60), P(100, 60, 50), P(0, 60, 50));
            var side = Face(P(0, 0), P(0, 60), P(0, 60, 50), P(0, 0, 50));
            // The wall with a 20 × 10 piece removed at its lower corner by x = 0. It still shares
            // the run from (20,60) to (100,60) with the floor.
            var notchedWall = Face(P(20, 60), P(100, 60), P(100, 60, 50), P(0, 60, 50), P(0, 60, 10), P(20, 60, 10));
            Assert.True(NotchObjectBuilder.TryBuild(Join(floor, wall), 1, notchedWall, 0.001, out var result, out _));
            var part = Assert.Single(result.Parts);
            Assert.Equal(2, part.Faces.Count);
            Assert.Equal(6000 + 5000 - 200, part.GetArea(), 6);

            // Offering a joined two-face brep as the replacement sub-face is refused with the
            // sub-face error.
            Assert.False(NotchObjectBuilder.TryBuild(Join(floor, wall), 1, Join(floor, wall), 0.001, out _, out var error));
            Assert.Equal("开口后的子面无效，原对象未改变。", error);
            // A face put back on an edge two faces already share leaves the polysurface non-manifold.
            var hanging = Face(P(0, 60), P(100, 60), P(100, 60, -50), P(0, 60, -50));
            Assert.False(NotchObjectBuilder.TryBuild(Join(floor, wall, side), 2, hanging, 0.001, out _, out error));
            Assert.Equal("连接后的多重曲面无效，原对象未改变。", error);
        }
    }
}
