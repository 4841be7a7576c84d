using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Maps points of planar mesh triangles onto the modelled faces. Each triangle vertex is projected
    /// into face parameter space once (cached by face and position), and a point inside a triangle is
    /// seeded with the barycentric blend of its vertices' parameters before it is refined onto the surface.
    /// </summary>
    public sealed class MeshSnap
    {
        private readonly NurbsSurface[] _surfaces;
        /// <summary>
        /// Key is (face, x, y, z) with coordinates scaled by 1e8 and rounded, so positions closer
        /// than about 5e-9 share one entry and the same vertex on two faces gets two entries.
        /// </summary>
        private readonly Dictionary<(int, long, long, long), (double, double)> _vertexUv =
            new Dictionary<(int, long, long, long), (double, double)>();

        public MeshSnap(IList<NurbsSurface> surfaces)
        {
            _surfaces = new NurbsSurface[surfaces.Count];
            surfaces.CopyTo(_surfaces, 0);
        }

        public NurbsSurface Surface(int face) => face >= 0 && face < _surfaces.Length ? _surfaces[face] : null;

        /// <summary>
        /// Project a vertex into face parameter space, **keyed by face and position** (rounded to 1e-8),
        /// so that every triangle sharing the vertex sees the same (u, v).
        /// </summary>
        public (double, double) VertexUv(int face, Vec3 p)
        {
            // Rounding by 1e8 makes coordinates that differ only by float noise below 5e-9
            // collapse to the same key, e.g. 1.000000001 and 1.0000000012 both map to 100000000.
            var key = (face, (long)Math.Round(p.X * 1e8), (long)Math.Round(p.Y * 1e8), (long)Math.Round(p.Z * 1e8));
            // The dictionary is only touched under this lock; the projection itself runs unlocked,
            // so two threads may both project the same vertex and the later write wins.
            lock (_vertexUv)
            {
                if (_vertexUv.TryGetValue(key, out var cached)) return cached;
            }

            _surfaces[face].Project(p, out double u, out double v);
            lock (_vertexUv) _vertexUv[key] = (u, v);
            return (u, v);
        }

        /// <summary>
        /// Parameter-space image of a barycentric point of a triangle, or false when the vertex parameters
        /// spread over more than a quarter of the parameter range (e.g. across a periodic seam).
        /// </summary>
        public bool Seed(int face, Vec3 a, Vec3 b, Vec3 c, double w0, double w1, double w2, out double u, out double v)
        {
            u = v = 0;
            var s = Surface(face);
            if (s == null) return false;

            var ua = VertexUv(face, a);
            var ub = VertexUv(face, b);
            var uc = VertexUv(face, c);
            double du = Math.Max(ua.Item1, Math.Max(ub.Item1, uc.Item1)) - Math.Min(ua.Item1, Math.Min(ub.Item1, uc.Item1));
            double dv = Math.Max(ua.Item2, Math.Max(ub.Item2, uc.Item2)) - Math.Min(ua.Item2, Math.Min(ub.Item2, uc.Item2));
            // A spread wider than a quarter of the range makes the linear blend of parameters
            // unreliable, e.g. u values 0.02 and 0.98 on a range of 1 would blend into the middle
            // of the face.
            if (du > 0.25 * (s.UMax - s.UMin) || dv > 0.25 * (s.VMax - s.VMin)) return false;

            // The weights are used as given; the blend is only a point inside the vertex
            // parameters when they are non-negative and sum to 1.
            u = ua.Item1 * w0 + ub.Item1 * w1 + uc.Item1 * w2;
            v = ua.Item2 * w0 + ub.Item2 * w1 + uc.Item2 * w2;
            return true;
        }

        /// <summary>Snap a barycentric point of a triangle onto the face's surface, or null when the
        /// result is unreliable.</summary>
        public Vec3? Snap(int face, Vec3 a, Vec3 b, Vec3 c, double w0, double w1, double w2, out double distance)
            => Snap(face, a, b, c, w0, w1, w2, out distance, out _, out _);

        public Vec3? Snap(int face, Vec3 a, Vec3 b, Vec3 c, double w0, double w1, double w2, out double distance, out double u, out double v)
        {
            distance = double.MaxValue;
            u = v = 0;
            var s = Surface(face);
            if (s == null) return null;

            var p = a * w0 + b * w1 + c * w2;
            // Without a usable seed the full scan-based projection is used; a seed allows only the
            // cheaper local refinement.
            if (!Seed(face, a, b, c, w0, w1, w2, out u, out v)) s.Project(p, out u, out v);
            else s.ProjectFrom(p, ref u, ref v);
            var q = s.Point(u, v);
            distance = (q - p).Length;

            // A foot on a degenerate surface point (one tangent vanishing relative to the other) is
            // rejected unless it already coincides with the point.
            s.Derivatives(u, v, out var du, out var dv);
            var lenU = du.Length;
            var lenV = dv.Length;
            const double MinTangent = 1e-6;
            const double GeometricTol = 1e-7;
            // A degenerate foot that lies within 1e-7 of the point is still accepted, since the
            // point is already on the surface there.
            if (distance > GeometricTol && (lenU < MinTangent * lenV || lenV < MinTangent * lenU)) return null;

            // The offset from the point to its foot must lie along the surface normal; a tangential
            // residual means the projection did not reach a true closest point.
            var d = p - q;
            var n = du.Cross(dv).Normalized();
            // The tangential part of the offset is the offset minus its projection on the normal;
            // more than 1e-6 of it means the descent stopped short of a closest point.
            if ((d - n * d.Dot(n)).Length > 1e-6) return null;

            return q;
        }
    }
}
