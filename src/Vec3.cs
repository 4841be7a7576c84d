/* Vec3: the 3D point and direction value used by the surface, body and feature code. */
using System;

namespace AdvancedSurfaceTools
{
    public struct Vec3
    {
        public double X, Y, Z;

        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vec3 Zero => default;
        public static Vec3 UnitX => new Vec3(1, 0, 0);
        public static Vec3 UnitY => new Vec3(0, 1, 0);
        public static Vec3 UnitZ => new Vec3(0, 0, 1);

        /// <summary>Three coordinates of <paramref name="a"/> from index <paramref name="i"/> on.</summary>
        public static Vec3 FromArray(double[] a, int i) => new Vec3(a[i], a[i + 1], a[i + 2]);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public double[] ToArray() => new[] { X, Y, Z };

        public double Dot(Vec3 b) => X * b.X + Y * b.Y + Z * b.Z;

        public Vec3 Cross(Vec3 b) => new Vec3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

        /// <summary>The unit vector along this one; a zero vector stays zero.</summary>
        public Vec3 Normalized()
        {
            double l = Length;
            return l > 0 ? new Vec3(X / l, Y / l, Z / l) : this;
        }

        /// <summary>Distance between two points.</summary>
        public static double Distance01(Vec3 a, Vec3 b) => (a - b).Length;

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.X, -a.Y, -a.Z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.X * s, a.Y * s, a.Z * s);
        public static Vec3 operator *(double s, Vec3 a) => new Vec3(a.X * s, a.Y * s, a.Z * s);
        public static Vec3 operator /(Vec3 a, double s) => new Vec3(a.X / s, a.Y / s, a.Z / s);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
