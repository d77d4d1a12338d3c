/*
 * An immutable 3D vector with the arithmetic FlangeWidthMath needs: sums, differences, scaling,
 * dot and cross products, length and unit direction.
 */
namespace Syronix.Geometry {
    internal readonly struct Position3 {
        public readonly double X, Y, Z;
        public Position3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Length { get { return System.Math.Sqrt(Dot(this, this)); } }
        /// <summary>
        /// The zero vector's Unit is the zero vector, not NaN, so callers test Length before
        /// relying on a direction.
        /// </summary>
        public Position3 Unit { get { return Length > 0 ? this / Length : new Position3(0, 0, 0); } }
        public static Position3 operator +(Position3 a, Position3 b) { return new Position3(a.X+b.X, a.Y+b.Y, a.Z+b.Z); }
        public static Position3 operator -(Position3 a, Position3 b) { return new Position3(a.X-b.X, a.Y-b.Y, a.Z-b.Z); }
        public static Position3 operator *(Position3 a, double b) { return new Position3(a.X*b, a.Y*b, a.Z*b); }
        public static Position3 operator /(Position3 a, double b) { return new Position3(a.X/b, a.Y/b, a.Z/b); }
        public static double Dot(Position3 a, Position3 b) { return a.X*b.X + a.Y*b.Y + a.Z*b.Z; }
        /// <summary>
        /// Right-handed cross product: Cross((1,0,0), (0,1,0)) = (0,0,1).
        /// </summary>
        public static Position3 Cross(Position3 a, Position3 b) { return new Position3(a.Y*b.Z-a.Z*b.Y, a.Z*b.X-a.X*b.Z, a.X*b.Y-a.Y*b.X); }
    }
}
