using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Visibility of points from infinity: a grid over the footprint of the mesh, each cell
    /// holding the triangles whose footprint touches it, built once per pull direction. A
    /// query is then one cell and a handful of triangle tests instead of the whole mesh.
    /// </summary>
    public sealed class PullShadow
    {
        private readonly double[] _tri;
        private readonly Dictionary<long, Bins> _bins = new Dictionary<long, Bins>();

        /// <summary>
        /// Hits closer than this along the pull are ignored, so that a point lying on a
        /// surface is not taken as covered by that surface itself.
        /// </summary>
        public double Skip = 1e-6;

        public PullShadow(double[] triangles)
        {
            _tri = triangles;
        }

        private Bins For(Vec3 d)
        {
            // Quantized to 1e-5 so that nearly equal pull vectors share one grid.
            long key = ((long)Math.Round(d.X * 1e5) * 1000003L + (long)Math.Round(d.Y * 1e5)) * 1000003L
                       + (long)Math.Round(d.Z * 1e5);
            if (_bins.TryGetValue(key, out var b))
                return b;
            // Grids are cached per direction and never evicted, so the triangle array must not
            // change after the first query.
            b = new Bins { D = d };
            // Any axis not nearly parallel to the pull gives a perpendicular; X and Y then span
            // the plane across the pull.
            b.X = d.Cross(Math.Abs(d.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY).Normalized();
            b.Y = d.Cross(b.X);
            // The array holds nine numbers per triangle, three corners of x, y, z; a trailing
            // partial triangle is ignored.
            int n = _tri.Length / 9;
            var u = new double[n * 3];
            var v = new double[n * 3];
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            for (int i = 0; i < n * 3; i++)
            {
                var p = new Vec3(_tri[3 * i], _tri[3 * i + 1], _tri[3 * i + 2]);
                u[i] = p.Dot(b.X);
                v[i] = p.Dot(b.Y);
                minU = Math.Min(minU, u[i]);
                maxU = Math.Max(maxU, u[i]);
                minV = Math.Min(minV, v[i]);
                maxV = Math.Max(maxV, v[i]);
            }

            // The floor keeps the cell size above zero when every corner projects to one point.
            double span = Math.Max(1e-9, Math.Max(maxU - minU, maxV - minV));
            // About one cell per two triangles, at most 256 cells a side; 20000 triangles give
            // sqrt(10000) = 100 cells a side.
            int target = Math.Max(1, Math.Min(256, (int)Math.Sqrt(Math.Max(1, n) / 2.0)));
            b.Cell = span / target;
            b.MinX = minU;
            b.MinY = minV;
            b.Nx = Math.Max(1, (int)Math.Ceiling((maxU - minU) / b.Cell));
            b.Ny = Math.Max(1, (int)Math.Ceiling((maxV - minV) / b.Cell));
            b.Cells = new List<int>[b.Nx * b.Ny];
            for (int t = 0; t < n; t++)
            {
                double a = Math.Min(u[3 * t], Math.Min(u[3 * t + 1], u[3 * t + 2]));
                double c = Math.Max(u[3 * t], Math.Max(u[3 * t + 1], u[3 * t + 2]));
                double lo = Math.Min(v[3 * t], Math.Min(v[3 * t + 1], v[3 * t + 2]));
                double hi = Math.Max(v[3 * t], Math.Max(v[3 * t + 1], v[3 * t + 2]));
                // Each triangle goes into every cell its footprint's bounding box touches, so a
                // cell may list triangles that miss it.
                int i0 = Clamp((int)((a - minU) / b.Cell), b.Nx), i1 = Clamp((int)((c - minU) / b.Cell), b.Nx);
                int j0 = Clamp((int)((lo - minV) / b.Cell), b.Ny), j1 = Clamp((int)((hi - minV) / b.Cell), b.Ny);
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                        (b.Cells[j * b.Nx + i] ?? (b.Cells[j * b.Nx + i] = new List<int>())).Add(t);
            }
            _bins[key] = b;
            return b;
        }

        private static int Clamp(int i, int n)
        {
            return i < 0 ? 0 : (i >= n ? n - 1 : i);
        }

        /// <summary>True when a ray from the point along the pull meets a triangle.</summary>
        public bool Blocked(Vec3 from, Vec3 pull) => Distance(from, pull) < double.MaxValue;

        /// <summary>The distance, along the pull, to the first surface the ray meets; MaxValue when nothing is met.</summary>
        public double Distance(Vec3 from, Vec3 pull)
        {
            var d = pull.Normalized();
            var b = For(d);
            double u = from.Dot(b.X), v = from.Dot(b.Y);
            // Points outside the mesh's footprint, or in empty cells, cannot be covered.
            int i = (int)((u - b.MinX) / b.Cell), j = (int)((v - b.MinY) / b.Cell);
            if (i < 0 || j < 0 || i >= b.Nx || j >= b.Ny)
                return double.MaxValue;
            var cell = b.Cells[j * b.Nx + i];
            if (cell is null)
                return double.MaxValue;

            double best = double.MaxValue;
            foreach (int t in cell)
            {
                var a = new Vec3(_tri[9 * t], _tri[9 * t + 1], _tri[9 * t + 2]);
                var e1 = new Vec3(_tri[9 * t + 3], _tri[9 * t + 4], _tri[9 * t + 5]) - a;
                var e2 = new Vec3(_tri[9 * t + 6], _tri[9 * t + 7], _tri[9 * t + 8]) - a;
                // Möller–Trumbore ray test against each triangle listed in the cell.
                var p = d.Cross(e2);
                double det = e1.Dot(p);
                // Only triangles whose winding gives a positive determinant against the pull
                // count; back-facing and edge-on ones are passed over.
                if (det < 1e-18)
                    continue;
                var r = from - a;
                double bu = r.Dot(p) / det;
                if (bu < 0.0 || bu > 1.0)
                    continue;
                var q = r.Cross(e1);
                double bv = d.Dot(q) / det;
                if (bv < 0.0 || bu + bv > 1.0)
                    continue;
                double s = e2.Dot(q) / det;
                // Distances within Skip, or behind the point, are not counted as hits.
                if (s > Skip && s < best)
                    best = s;
            }
            return best;
        }

        private sealed class Bins
        {
            public Vec3 X, Y, D;
            public double MinX, MinY, Cell;
            public int Nx, Ny;
            public List<int>[] Cells;
        }
    }
}
