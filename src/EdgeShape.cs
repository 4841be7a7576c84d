/*
 * The exact shape of a face's edge where the model knows it: a straight line between two vertices,
 * or a circle by its centre, axis and radius. Closest gives the nearest point of the shape.
 */
using System;

namespace AdvancedSurfaceTools
{
    public sealed class EdgeShape
    {
        Vec3 _a, _b;          // a line's ends, or a circle's centre and unit axis
        double _radius;       // 0 for a line

        public static EdgeShape Line(Vec3 start, Vec3 end)
        {
            return new EdgeShape { _a = start, _b = end };
        }

        public static EdgeShape Round(Vec3 centre, Vec3 axis, double radius)
        {
            return new EdgeShape { _a = centre, _b = axis.Normalized(), _radius = radius };
        }

        public Vec3 Closest(Vec3 p)
        {
            if (_radius <= 0)
            {
                Vec3 d = _b - _a;
                double len2 = d.Dot(d);
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, (p - _a).Dot(d) / len2)) : 0;
                return _a + d * t;
            }
            // Into the circle's plane, then out to the radius; the centre itself has no nearest
            // point and keeps its place.
            Vec3 r = p - _a;
            r = r - _b * r.Dot(_b);
            double l = r.Length;
            return l < 1e-15 ? p : _a + r * (_radius / l);
        }
    }
}
