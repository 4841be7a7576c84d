using System;

namespace AdvancedSurfaceTools
{

    // Quantized world point: 1e-7 resolution, stable across coordinates sourced from
    // different doubles representing the same point.
    // Ordering PointKeys gives an X, then Y, then Z point order.
    public readonly struct PointKey : IEquatable<PointKey>
    {
        public readonly long X, Y, Z;
        /// <summary>
        /// Rounding to 1e-7 units merges coordinates that differ only by floating noise, but two
        /// values either side of a rounding boundary still give different keys.
        /// </summary>
        public PointKey(Vec3 v)
        {
            X = (long)Math.Round(v.X * 1e7);
            Y = (long)Math.Round(v.Y * 1e7);
            Z = (long)Math.Round(v.Z * 1e7);
        }
        public bool Equals(PointKey o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object o) => o is PointKey k && Equals(k);
        public override int GetHashCode()
        {
            unchecked
            {
                // The multiply, xor-shift steps mix all three coordinates, so nearby lattice
                // points hash far apart.
                ulong h = (ulong)X * 0x9E3779B97F4A7C15UL;
                h = (h ^ (h >> 29)) + (ulong)Y * 0xBF58476D1CE4E5B9UL;
                h = (h ^ (h >> 31)) + (ulong)Z * 0x94D049BB133111EBUL;
                return (int)(h ^ (h >> 32));
            }
        }
        int CompareTo(PointKey o)
        {
            // X decides first, then Y, then Z; this lexicographic order is what the < and >
            // operators use.
            if (X != o.X) return X.CompareTo(o.X);
            if (Y != o.Y) return Y.CompareTo(o.Y);
            return Z.CompareTo(o.Z);
        }
        public static bool operator <(PointKey a, PointKey b) => a.CompareTo(b) < 0;
        public static bool operator >(PointKey a, PointKey b) => a.CompareTo(b) > 0;
    }
}
