/* Vec2: the 2D point and direction value used by the sketch, pattern and layout code. */
using System;

namespace AdvancedSurfaceTools
{
    public struct Vec2
    {
        public double X, Y;

        public Vec2(double x, double y) { X = x; Y = y; }

        public static Vec2 Zero => default;

        public double Length => Math.Sqrt(X * X + Y * Y);

        /// <summary>The unit vector along this one; a zero vector stays zero.</summary>
        public Vec2 Normalized()
        {
            double l = Length;
            return l > 0 ? new Vec2(X / l, Y / l) : this;
        }

        /// <summary>Turned counter-clockwise by <paramref name="radians"/>.</summary>
        public Vec2 Rotated(double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            return new Vec2(X * c - Y * s, X * s + Y * c);
        }

        public static Vec2 Lerp(Vec2 a, Vec2 b, double t) => new Vec2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.X, -a.Y);
        public static Vec2 operator *(Vec2 a, double s) => new Vec2(a.X * s, a.Y * s);
        public static Vec2 operator *(double s, Vec2 a) => new Vec2(a.X * s, a.Y * s);
        public static Vec2 operator /(Vec2 a, double s) => new Vec2(a.X / s, a.Y / s);

        public override string ToString() => $"({X}, {Y})";
    }
}
