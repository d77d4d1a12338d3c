/*
 * Builds planar test shapes, at z = 0 unless a height is given, and serialises them into the JSON
 * documents the tests load. Each document entry pairs an id with its geometry.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino.FileIO;
using Rhino.Geometry;

namespace PathSection.Tests
{
    /// <summary>Planar test shapes and documents holding them.</summary>
    internal static class Shapes
    {
        /// <summary>
        /// z defaults to 0, so shapes lie in world XY.
        /// </summary>
        internal static Point3d P(double x, double y, double z = 0) => new Point3d(x, y, z);

        /// <summary>A closed polyline through the points, back to the first.</summary>
        internal static Curve Loop(params Point3d[] points) => new PolylineCurve(points.Concat(new[] { points[0] }));

        /// <summary>
        /// Takes the first brep from a planar fill at tolerance 1e-6.
        /// </summary>
        internal static Brep Face(params Point3d[] points) => Brep.CreatePlanarBreps(Loop(points), 1e-6)[0];

        /// <summary>
        /// Single() throws unless the faces join into exactly one brep at 0.001.
        /// </summary>
        internal static Brep Join(params Brep[] faces) => Brep.JoinBreps(faces, 0.001).Single();

        /// <summary>
        /// Angles are radians from +X, in a plane parallel to world XY through the centre.
        /// </summary>
        internal static Arc Arc(Point3d center, double radius, double start, double end) =>
            new Arc(new Circle(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius), new Interval(start, end));

        /// <summary>A 100 × 40 rectangle from the origin with half-circle ends.</summary>
        internal static Brep Stadium(double y = 0)
        {
            // Counter-clockwise: bottom edge, right half circle from −π/2 to π/2, top edge, then
            // left half circle from π/2 to 3π/2.
            var loop = new PolyCurve();
            loop.Append(new LineCurve(P(0, y), P(100, y)));
            loop.Append(new ArcCurve(Arc(P(100, y + 20), 20, -Math.PI / 2, Math.PI / 2)));
            loop.Append(new LineCurve(P(100, y + 40), P(0, y + 40)));
            loop.Append(new ArcCurve(Arc(P(0, y + 20), 20, Math.PI / 2, 3 * Math.PI / 2)));
            return Brep.CreatePlanarBreps(loop, 1e-6)[0];
        }

        /// <summary>
        /// Each pair becomes an object with an id and the geometry's own JSON form.
        /// </summary>
        internal static string Document(params (string Id, GeometryBase Geometry)[] objects) =>
            new JArray(objects.Select(o => new JObject
            {
                ["id"] = o.Id,
                ["geometry"] = JObject.Parse(o.Geometry.ToJSON(new SerializationOptions()))
            })).ToString();

        /// <summary>
        /// Repeats the digit in GUID layout, e.g. Id(1) gives 11111111-1111-1111-1111-111111111111.
        /// Only digits 0 to 9 give a string Guid.Parse accepts.
        /// </summary>
        internal static string Id(int digit) => string.Join("-", new[] { 8, 4, 4, 4, 12 }.Select(n => new string((char)('0' + digit), n)));
    }
}
