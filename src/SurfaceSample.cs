using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>A grid of points on a face — evaluated once, then sampled, so the later analyses on
    /// the same face don't each have to evaluate the surface again.</summary>
    public sealed class SurfaceSample
    {
        /// <summary>
        /// Parallel arrays indexed j * Nx + i; _ok marks the grid positions where the surface gave
        /// a point.
        /// </summary>
        private readonly Vec3[] _p, _n;
        private readonly bool[] _ok;
        // the quantities computed from the geometry, kept so they aren't recomputed per point
        private readonly Dictionary<string, float[]> _derived = new Dictionary<string, float[]>();

        /// <summary>From a function giving point and normal at each grid position.</summary>
        public SurfaceSample(Vec2 min, double step, int nx, int ny, bool wraps, Func<Vec2, (Vec3, Vec3)?> at)
        {
            // Grid position (i, j) maps to uv Min + (i, j) * Step. With Min (0, 0), Step 0.5 and i
            // = 3, j = 2 that is uv (1.5, 1).
            Min = min; Step = step; Nx = nx; Ny = ny; Wraps = wraps;
            _p = new Vec3[nx * ny];
            _n = new Vec3[nx * ny];
            _ok = new bool[nx * ny];
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    var v = at(new Vec2(min.X + i * step, min.Y + j * step));
                    // A position with no point keeps _ok false; every derived value there becomes
                    // NaN.
                    if (v == null) continue;
                    int k = j * nx + i;
                    _p[k] = v.Value.Item1; _n[k] = v.Value.Item2; _ok[k] = true;
                }
        }

        /// <summary>From points only: every point's normal, from the finite differences between the
        /// points next to it.</summary>
        public static SurfaceSample FromPoints(Vec2 min, double step, int nx, int ny, bool wraps,
                                               Func<Vec2, Vec3?> point)
        {
            var pts = new Vec3?[nx * ny];
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                    pts[j * nx + i] = point(new Vec2(min.X + i * step, min.Y + j * step));

            // A wrapped index folds into range; for example -1 with nx = 10 becomes 9. No folding
            // happens in v, so P returns null off the grid's top and bottom.
            Vec3? P(int i, int j)
            {
                if (wraps)
                    i = ((i % nx) + nx) % nx;   // around a revolution the edges are the same points
                return i < 0 || j < 0 || i >= nx || j >= ny ? (Vec3?)null : pts[j * nx + i];
            }
            // Uses a central difference when both neighbours exist, or a one-sided difference at
            // an edge or gap. It is null only when both neighbours are missing.
            Vec3? DU(int i, int j, int di, int dj)
            {
                var a = P(i - di, j - dj);
                var b = P(i + di, j + dj);
                var c = P(i, j);
                return a != null && b != null ? b.Value - a.Value
                     : b != null ? b.Value - c.Value
                     : a != null ? c.Value - a.Value : (Vec3?)null;
            }
            return new SurfaceSample(min, step, nx, ny, wraps, m =>
            {
                // The callback receives grid coordinates, so rounding back to indices recovers the
                // exact i and j.
                int i = (int)Math.Round((m.X - min.X) / step), j = (int)Math.Round((m.Y - min.Y) / step);
                var p = P(i, j);
                if (p == null) return null;
                var du = DU(i, j, 1, 0);
                var dv = DU(i, j, 0, 1);
                if (du == null || dv == null) return null;
                var normal = du.Value.Cross(dv.Value);
                double len = normal.Length;
                // A degenerate normal, with parallel or zero tangents, counts as no sample.
                return len < 1e-12 ? ((Vec3, Vec3)?)null : (p.Value, normal * (1 / len));
            });
        }

        public readonly Vec2 Min;
        public readonly double Step;
        public readonly int Nx, Ny;
        /// <summary>Around a revolution: the last column neighbours the first.</summary>
        public readonly bool Wraps;
        public int Count => _ok.Count(x => x);

        /// <summary>The normal of whichever sampled point is closest.</summary>
        public Vec3? NormalNear(Vec2 m)
        {
            var i = Index((int)Math.Round((m.X - Min.X) / Step), (int)Math.Round((m.Y - Min.Y) / Step));
            return i >= 0 && _ok[i] ? _n[i] : (Vec3?)null;
        }

        /// <summary>Point the other way — for faces whose outward side is the wrong way.</summary>
        public void Flip()
        {
            lock (_derived)
            {
                for (int k = 0; k < _n.Length; k++)
                    _n[k] = -_n[k];
                // Cached values built from the old normals (curvature, draft) would be stale, so the
                // whole cache is cleared.
                _derived.Clear();
            }
        }

        private int Index(int i, int j)
        {
            if (Wraps)
                i = ((i % Nx) + Nx) % Nx;
            return i < 0 || j < 0 || i >= Nx || j >= Ny ? -1 : j * Nx + i;
        }

        /// <summary>
        /// Computes a quantity once per key over the whole grid and caches it. The lock keeps
        /// concurrent callers from building the same array twice.
        /// </summary>
        private float[] Derived(string key, Func<int, int, double> f)
        {
            lock (_derived)
            {
                if (_derived.TryGetValue(key, out var v)) return v;
                v = new float[Nx * Ny];
                for (int j = 0; j < Ny; j++)
                    for (int i = 0; i < Nx; i++)
                        v[j * Nx + i] = _ok[j * Nx + i] ? (float)f(i, j) : float.NaN;
                _derived[key] = v;
                return v;
            }
        }

        /// <summary>
        /// Bilinear interpolation over the four surrounding grid points. It returns NaN only when
        /// none of them has a value.
        /// </summary>
        private double Sample(float[] v, Vec2 p, double period, double periodStart)
        {
            if (Wraps && period > 0)
            {
                // Brings u back into [periodStart, periodStart + period). For example, with period
                // 360 and start 0, u = -10 becomes 350.
                var d = (p.X - periodStart) % period;
                if (d < 0) d += period;
                p = new Vec2(periodStart + d, p.Y);
            }
            double fx = (p.X - Min.X) / Step, fy = (p.Y - Min.Y) / Step;
            int i0 = (int)Math.Floor(fx), j0 = (int)Math.Floor(fy);
            double tx = fx - i0, ty = fy - j0;
            double sum = 0, w = 0;
            for (int dj = 0; dj <= 1; dj++)
                for (int di = 0; di <= 1; di++)
                {
                    int k = Index(i0 + di, j0 + dj);
                    if (k < 0 || float.IsNaN(v[k])) continue;
                    double ww = (di == 0 ? 1 - tx : tx) * (dj == 0 ? 1 - ty : ty);
                    sum += ww * v[k];
                    w += ww;
                }
            // A partly covered cell still interpolates from the points it has.
            return w > 1e-9 ? sum / w : double.NaN;
        }

        // quantities computed from the geometry
        /// <summary>The largest curvature (1/m) at p — the max over neighbour pairs, so a face edge
        /// keeps its curvature instead of reading flat.</summary>
        public double Curvature(Vec2 p, double period, double periodStart) => Sample(Derived("curv", (i, j) =>
        {
            double best = double.NaN;
            int here = Index(i, j);
            foreach (var (di, dj) in new[] { (1, 0), (0, 1), (1, 1), (1, -1) })
            {
                int a = Index(i - di, j - dj), b = Index(i + di, j + dj);
                // A missing neighbour is replaced by the centre point, so an edge uses a one-sided
                // difference. It is skipped only if both are missing.
                int pa = a >= 0 && _ok[a] ? a : here, pb = b >= 0 && _ok[b] ? b : here;
                if (pa == pb) continue;
                var t = _p[pb] - _p[pa];
                double len = t.Length;
                if (len < 1e-9) continue;
                // The normal change along the unit tangent, divided by the spacing, gives 1/mm;
                // multiplying by 1000 gives 1/m. An R 50 mm face reads 20.
                double kk = Math.Abs(((_n[pb] - _n[pa]).Dot(t * (1 / len))) / len) * 1000;
                if (double.IsNaN(best) || kk > best) best = kk;
            }
            return best;
        }), p, period, periodStart);

        /// <summary>Degrees against the pull axis at p (90 = facing it, 0 = a vertical wall).</summary>
        public double Draft(Vec2 p, Vec3 pull, double period, double periodStart)
        {
            var d = pull * (1 / Math.Max(1e-12, pull.Length));
            // The cache key includes the normalized direction, so each pull axis gets its own
            // array. The dot product is clamped to [-1, 1] so Asin never returns NaN from
            // rounding.
            return Sample(Derived($"draft{d.X:R},{d.Y:R},{d.Z:R}", (i, j) =>
                Math.Asin(Math.Max(-1, Math.Min(1, _n[Index(i, j)].Dot(d)))) * 180 / Math.PI), p, period, periodStart);
        }

        /// <summary>Distance along the axis at p, in model mm.</summary>
        public double Height(Vec2 p, Vec3 axis, double period, double periodStart)
        {
            // The axis is normalized so the height is in mm whatever the length of the input
            // vector; Max guards against a zero vector.
            var a = axis * (1 / Math.Max(1e-12, axis.Length));
            return Sample(Derived($"h{a.X:R},{a.Y:R},{a.Z:R}", (i, j) => _p[Index(i, j)].Dot(a)),
                          p, period, periodStart);
        }

        /// <summary>Distance from p to the point, in model mm.</summary>
        public double Distance(Vec2 p, Vec3 point, double period, double periodStart) =>
            Sample(Derived($"d{point.X:R},{point.Y:R},{point.Z:R}",
                (i, j) => (_p[Index(i, j)] - point).Length), p, period, periodStart);
    }
}
