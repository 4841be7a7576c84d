/*
 * The turn and mirror that orient a laid-out face map: a point is mirrored across the vertical
 * axis first (x becomes -x) when Mirror is set, then turned counter-clockwise by the angle.
 * FromSamples works the frame out from surface directions so a chosen model axis points up in the
 * map and the map reads as seen from outside; FromUp turns a given map direction up;
 * LongestHorizontal lays the outline's longest straight side along x.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public sealed class MappingFrame
    {
        readonly double _cos, _sin;

        /// <param name="angle">The turn in radians, counter-clockwise.</param>
        public MappingFrame(double angle, bool mirror)
        {
            // Folded into (-π, π] so equal turns compare equal.
            angle = Math.IEEERemainder(angle, 2 * Math.PI);
            AngleDeg = angle * 180.0 / Math.PI;
            Mirror = mirror;
            _cos = Math.Cos(angle);
            _sin = Math.Sin(angle);
        }

        public static MappingFrame Identity { get; } = new MappingFrame(0, false);

        public double AngleDeg { get; }
        public bool Mirror { get; }
        public bool IsIdentity => !Mirror && Math.Abs(AngleDeg) < 1e-12;

        public Vec2 Apply(Vec2 p)
        {
            double x = Mirror ? -p.X : p.X;
            return new Vec2(x * _cos - p.Y * _sin, x * _sin + p.Y * _cos);
        }

        public Vec2 Inverse(Vec2 p)
        {
            double x = p.X * _cos + p.Y * _sin, y = -p.X * _sin + p.Y * _cos;
            return new Vec2(Mirror ? -x : x, y);
        }

        /// <summary>A framed copy of the outline, with the same edge flags; null stays null.</summary>
        public FaceOutline Apply(FaceOutline outline)
        {
            if (outline == null) return null;
            return new FaceOutline(outline.Loops.Select(l => l.Select(p => Apply(p)).ToArray()).ToList(), outline.Real);
        }

        /// <summary>
        /// From samples of the 3D directions in which the map's x and y grow and the outward
        /// normal there: mirrored when x and y turn clockwise seen from outside, and turned so the
        /// up axis, taken into each sample's tangent plane, points along +y. Samples where up
        /// lies within about 6° of the normal give no direction; usable is false when none does.
        /// </summary>
        public static MappingFrame FromSamples(IList<(Vec3 Tangent, Vec3 Across, Vec3 Outward)> samples, Vec3 up, out bool usable)
        {
            double hand = 0;
            foreach (var s in samples) hand += s.Tangent.Cross(s.Across).Dot(s.Outward);
            bool mirror = hand < 0;
            double sx = 0, sy = 0;
            foreach (var s in samples)
            {
                Vec3 n = s.Tangent.Cross(s.Across);
                double nl = n.Length;
                if (nl < 1e-30) continue;
                n = n * (1 / nl);
                Vec3 inPlane = up - n * up.Dot(n);
                if (inPlane.Length < 0.1 * up.Length) continue;
                // The map direction (a, b) with a·Tangent + b·Across = inPlane, by least squares.
                double tt = s.Tangent.Dot(s.Tangent), ta = s.Tangent.Dot(s.Across), aa = s.Across.Dot(s.Across);
                double rt = inPlane.Dot(s.Tangent), ra = inPlane.Dot(s.Across);
                double det = tt * aa - ta * ta;
                if (Math.Abs(det) < 1e-30) continue;
                sx += (rt * aa - ra * ta) / det;
                sy += (ra * tt - rt * ta) / det;
            }
            usable = Math.Sqrt(sx * sx + sy * sy) > 1e-12;
            if (!usable) return new MappingFrame(0, mirror);
            return FromUp(new Vec2(sx, sy), mirror);
        }

        /// <summary>The frame that, with the given mirror, turns this map direction to +y.</summary>
        public static MappingFrame FromUp(Vec2 axis, bool mirror)
        {
            double x = mirror ? -axis.X : axis.X;
            return new MappingFrame(Math.PI / 2 - Math.Atan2(axis.Y, x), mirror);
        }

        /// <summary>
        /// The frame that lays the longest straight side of the outline's first loop along x:
        /// neighbouring edges that turn by less than 10° count as one side.
        /// </summary>
        public static MappingFrame LongestHorizontal(FaceOutline outline, bool mirror)
        {
            if (outline == null || outline.Loops.Count == 0) return new MappingFrame(0, mirror);
            Vec2[] loop = outline.Loops[0];
            int n = loop.Length;
            double cosLimit = Math.Cos(10 * Math.PI / 180);
            // Starts the walk at a corner, so a side that runs through the loop's first point
            // stays one.
            int start = 0;
            for (int i = 0; i < n; i++)
                if (Turn(loop, i) < cosLimit) { start = i; break; }
            Vec2 best = new Vec2(1, 0);
            double bestLength = -1;
            Vec2 from = loop[start];
            for (int k = 1; k <= n; k++)
            {
                int i = (start + k) % n;
                if (k < n && Turn(loop, i) >= cosLimit) continue;
                Vec2 side = loop[i] - from;
                if (side.Length > bestLength) { bestLength = side.Length; best = side; }
                from = loop[i];
            }
            double x = mirror ? -best.X : best.X;
            double angle = -Math.Atan2(best.Y, x);
            // Either way along the side will do: the smaller turn is taken.
            if (angle > Math.PI / 2) angle -= Math.PI;
            if (angle < -Math.PI / 2) angle += Math.PI;
            return new MappingFrame(angle, mirror);
        }

        // The cosine of the turn at point i of a closed loop; 1 where an edge has no length.
        static double Turn(Vec2[] loop, int i)
        {
            int n = loop.Length;
            Vec2 a = loop[i] - loop[(i - 1 + n) % n], b = loop[(i + 1) % n] - loop[i];
            double la = a.Length, lb = b.Length;
            if (la < 1e-12 || lb < 1e-12) return 1;
            return (a.X * b.X + a.Y * b.Y) / (la * lb);
        }
    }
}
