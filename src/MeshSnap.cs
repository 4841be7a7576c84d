/*
 * Snaps points, given as barycentric weights inside a mesh triangle, onto the exact surface of
 * that triangle's face, and measures vertex-to-vertex lengths along that surface. Every corner is
 * projected once through a shared cache keyed by face and rounded position. Seed blends the three
 * cached corner parameters with the weights. Snap and the length walk start Newton from that
 * blend, or from a grid search when the corners cover too much of the domain. Snap and the private
 * foot search reject answers whose residual is not perpendicular to the surface, so a point lying
 * off the face reports failure instead of an edge point.
 */
using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Projects mesh vertices onto exact NURBS surfaces so everything downstream of the triangle mesh —
    /// projected border curves, fitted sidewalls, tessellation — is computed against the CAD geometry
    /// instead of a reconstruction of it.
    /// </summary>
    public sealed class MeshSnap
    {
        /// <summary>
        /// Indexed by face number; holds the surface references the constructor's list had at
        /// construction, so later edits to that list do not reach it.
        /// </summary>
        private readonly NurbsSurface[] _surfaces;

        // A vertex shared by several faces or triangles would otherwise be projected once per use.
        // Project each (face, position) pair once and keep the answer. The position is quantised to
        // 1e-8 so that copies of a vertex differing only by float rounding share one entry.
        private readonly Dictionary<(int face, long x, long y, long z), (double u, double v)> _vertexUv
            = new Dictionary<(int, long, long, long), (double, double)>();

        /// <summary>
        /// A null entry acts like a missing face in Seed, Snap and the length walk, but VertexUv
        /// dereferences it directly.
        /// </summary>
        public MeshSnap(IList<NurbsSurface> surfaces)
        {
            _surfaces = new NurbsSurface[surfaces.Count];
            surfaces.CopyTo(_surfaces, 0);
        }

        /// <summary>
        /// Returns null for any out-of-range index instead of throwing; this is how Seed, Along and
        /// Snap turn an unknown face into false, the plain chord or a null result.
        /// </summary>
        public NurbsSurface Surface(int face)
            => face >= 0 && face < _surfaces.Length ? _surfaces[face] : null;

        /// <summary>
        /// The exact parameters of a mesh vertex, found once.
        ///
        /// Projecting the vertex once pins its parameters to a single answer; every triangle then
        /// seeds from that shared pair and the faces keep one boundary.
        /// </summary>
        public (double u, double v) VertexUv(int face, Vec3 p)
        {
            // Example: X = 1.2345678912 scales to 123456789.12 and rounds to 123456789, the same
            // key as X = 1.2345678908; copies that straddle a rounding midpoint still get two
            // entries.
            var key = (face, (long)Math.Round(p.X * 1e8), (long)Math.Round(p.Y * 1e8), (long)Math.Round(p.Z * 1e8));
            lock (_vertexUv)
                if (_vertexUv.TryGetValue(key, out var hit)) return hit;
            // The projection runs outside the lock, so two threads asking for the same new key may
            // both project, and the later write replaces the earlier one. Unlike Surface, an
            // out-of-range face throws here.
            _surfaces[face].Project(p, out var u, out var v);
            lock (_vertexUv) _vertexUv[key] = (u, v);
            return (u, v);
        }

        /// <summary>
        /// Seed parameters for the triangle interior, taken from its corners directly.
        /// Returns false when the corners are not a small parameter patch, in which case the
        /// caller falls back to a grid search.
        /// </summary>
        public bool Seed(int face, Vec3 a, Vec3 b, Vec3 c,
                         double w0, double w1, double w2, out double u, out double v)
        {
            // Every false return leaves the outputs at (0, 0).
            u = v = 0;
            var ns = Surface(face);
            if (ns == null) return false;

            // All three corners go through the cache, so a vertex shared by neighbouring triangles
            // yields identical parameters in each of them.
            var (ua, va) = VertexUv(face, a);
            var (ub, vb) = VertexUv(face, b);
            var (uc, vc) = VertexUv(face, c);

            // Reject corners spread over more than a quarter of the parameter range.
            double spanU = Math.Max(ua, Math.Max(ub, uc)) - Math.Min(ua, Math.Min(ub, uc));
            double spanV = Math.Max(va, Math.Max(vb, vc)) - Math.Min(va, Math.Min(vb, vc));
            // Example: on a [0,1] × [0,2] domain, corner u values 0.1, 0.2 and 0.5 span 0.4, which
            // exceeds 0.25, so this returns false; the v limit there would be 0.5.
            if (spanU > 0.25 * (ns.UMax - ns.UMin) || spanV > 0.25 * (ns.VMax - ns.VMin)) return false;

            // The weights are used as given, not normalised. Example: thirds with corner u values
            // 0.1, 0.2 and 0.3 give u = 0.2.
            u = ua * w0 + ub * w1 + uc * w2;
            v = va * w0 + vb * w1 + vc * w2;
            return true;
        }

        /// <summary>
        /// Length of ab measured along the surface, not through the air.
        ///
        /// The chord between two vertices is shorter than the distance along the surface. This
        /// projects the chord midpoint onto the surface, recurses while the two legs still differ
        /// noticeably from the chord, and Simpson-corrects the result.
        /// </summary>
        public double SurfaceLength(Vec3 a, Vec3 b, int face) => Along(face, a, b, 0);

        private double Along(int face, Vec3 a, Vec3 b, int depth)
        {
            double chord = (b - a).Length;
            var ns = Surface(face);
            // A zero-length edge, or an unknown face, returns the straight chord.
            if (chord < 1e-12 || ns == null) return chord;

            // Seed from the vertices, not the midpoint; fall back to a grid search.
            double u, v;
            // Passing b twice with weights (0.5, 0.5, 0) blends only a and b, giving the parameter
            // midpoint of the two vertices; the repeated corner does not widen the span test.
            if (!Seed(face, a, b, b, 0.5, 0.5, 0.0, out u, out v))
                ns.Project((a + b) * 0.5, out u, out v);
            Vec3 m;
            // If the foot fails, or lands further from the chord midpoint than the chord is long,
            // the result is NaN. NaN carries through every enclosing sum, so the whole edge length
            // becomes NaN.
            if (!Foot(ns, (a + b) * 0.5, ref u, ref v, out m)
                || (m - (a + b) * 0.5).Length > chord) return double.NaN;

            // Subdivide while the two legs exceed the chord by more than a relative tolerance.
            double kept = (m - a).Length + (b - m).Length;
            // The depth cap stops at 16 pieces. Example: chord 10 with legs summing to 10.05 has
            // an excess of 0.05, above 0.01, so the edge splits at m.
            if (kept - chord > 1e-3 * chord && depth < 4)
                return Along(face, a, m, depth + 1) + Along(face, m, b, depth + 1);

            // Example: chord 1 and legs 1.0006 give (4.0024 − 1) / 3 = 1.0008, which adds a third
            // of the legs' excess over the chord.
            return (4 * kept - chord) / 3;
        }

        /// <summary>
        /// Newton projection that only settles where the surface actually comes near the point.
        ///
        /// NurbsSurface.ProjectFrom clamps its iterate into the knot range, so a query off the end of
        /// the surface converges AT the boundary and returns the nearest edge point. The reject has to
        /// live here: the residual must be close to perpendicular to both tangents.
        /// </summary>
        private static bool Foot(NurbsSurface ns, Vec3 p, ref double u, ref double v, out Vec3 foot)
        {
            // Unlike Derivatives, this stencil is never clipped, so tangents near an edge still
            // straddle the parameter.
            double eu = ns.UMax - ns.UMin, ev = ns.VMax - ns.VMin;
            // Half-stencil for the central-difference tangents below.
            double du = eu * 1e-6, dv = ev * 1e-6;
            Vec3 tu, tv, r;
            tu = tv = r = default(Vec3);
            // Each pass solves the 2 × 2 normal equations [A B; B C]·step = [tu·r, tv·r]. It stops
            // on a singular matrix, on a step below 1e-12 of the range, or after 30 passes.
            for (int it = 0; it < 30; it++)
            {
                tu = (ns.Point(u + du, v) - ns.Point(u - du, v)) * (1 / (2 * du));
                tv = (ns.Point(u, v + dv) - ns.Point(u, v - dv)) * (1 / (2 * dv));
                r = ns.Point(u, v) - p;
                double A = tu.Dot(tu), B = tu.Dot(tv), C = tv.Dot(tv), D = A * C - B * B;
                if (Math.Abs(D) < 1e-30) break;
                double rt = tu.Dot(r), rv = tv.Dot(r);
                // The iterate may step up to a tenth of the range past the knot span.
                double su = Math.Max(ns.UMin - 0.1 * eu, Math.Min(ns.UMax + 0.1 * eu, u - (C * rt - B * rv) / D));
                double sv = Math.Max(ns.VMin - 0.1 * ev, Math.Min(ns.VMax + 0.1 * ev, v - (A * rv - B * rt) / D));
                bool step = Math.Abs(su - u) < eu * 1e-12 && Math.Abs(sv - v) < ev * 1e-12;
                u = su; v = sv;
                if (step) break;
            }
            // tu and tv remain from the last pass, taken before the final update; after
            // convergence that update is negligible.
            foot = ns.Point(u, v);
            r = foot - p;
            double alen = tu.Length, blen = tv.Length;
            // A collapsed tangent makes the perpendicularity test meaningless.
            if (alen < 1e-6 * blen || blen < 1e-6 * alen) return false;
            // Accepts when the residual's component along each unit tangent is at most 1e-10 +
            // 1e-6·|r|. Example: for |r| = 0.01 that allows about 1e-8, so an edge point whose
            // residual has a tangential part of 0.005 fails.
            return Math.Max(Math.Abs(r.Dot(tu)) / alen, Math.Abs(r.Dot(tv)) / blen) <= 1e-10 + 1e-6 * r.Length;
        }

        /// <summary>Closest point on the surface, or null if the parameter patch collapsed.</summary>
        public Vec3? Snap(int face, Vec3 a, Vec3 b, Vec3 c,
                          double w0, double w1, double w2, out double distance)
            => Snap(face, a, b, c, w0, w1, w2, out distance, out _, out _);

        /// <summary>
        /// Blends the corners into p, projects p and returns the surface point with its distance
        /// and parameters. Null means an unknown face, a collapsed tangent away from the surface,
        /// or a residual with a tangential part.
        /// </summary>
        public Vec3? Snap(int face, Vec3 a, Vec3 b, Vec3 c,
                          double w0, double w1, double w2,
                          out double distance, out double u, out double v)
        {
            // On an unknown face, distance stays at MaxValue. The later rejections keep the
            // measured distance and parameters.
            distance = double.MaxValue;
            u = v = 0;
            var ns = Surface(face);
            if (ns == null) return null;

            // Seed from the corners directly; fall back to a grid search.
            var p = a * w0 + b * w1 + c * w2;
            // When Seed succeeds, only the clamped Newton of ProjectFrom runs; otherwise Project's
            // 17 × 17 grid search chooses the start.
            if (!Seed(face, a, b, c, w0, w1, w2, out u, out v))
                ns.Project(p, out u, out v);
            else
                ns.ProjectFrom(p, ref u, ref v);

            var q = ns.Point(u, v);
            distance = (q - p).Length;

            // A robust projection has to be able to say "not here" or the caller's fallback is
            // unreachable. Two ways to go wrong:
            //   • Off the face: Newton runs to the edge of the parameter box and reports the nearest
            //     edge point as the answer.
            //   • Parameter collapse: one tangent vanishes and the perpendicularity test passes for
            //     any point.
            ns.Derivatives(u, v, out var du, out var dv);
            double la = du.Length, lb = dv.Length;
            // The collapsed-tangent test is skipped once p already lies within 1e-7 of the
            // surface.
            if (distance > 1e-7 && (la < 1e-6 * lb || lb < 1e-6 * la)) return null;

            var r = q - p;
            var n = du.Cross(dv).Normalized();
            // Removing the normal part of r leaves its tangential part, which must not exceed 1e-6
            // in model units.
            if ((r - n * r.Dot(n)).Length > 1e-6) return null;

            return q;
        }
    }
}
