/*
 * Builds Gray-Scott reaction-diffusion patterns and caches them. Field takes the pattern's recipe
 * and turns the sheet size and feature size into a grid. Each axis is capped at MaxGrid cells,
 * with a repeat count returned for tiling. Field then looks for a matching entry in a small cache
 * under Gate. On a miss it runs GrayScott outside the lock and stores the result. GrayScott seeds
 * the grid, steps it with double buffers processed row-parallel, and rescales v to 0..1.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Reaction growth: a Gray-Scott field on a doubly periodic grid, stored as the added
    /// substance v in [0,1], cached per pattern, grid size, stretch and seed, the newest six kept.
    /// </summary>
    public static class Growth
    {
        public const int MaxGrid = 256;

        private static readonly object Gate = new object();
        /// <summary>
        /// Shared by all callers and guarded by Gate; kept in insertion order, so index 0 is the
        /// oldest entry.
        /// </summary>
        private static readonly List<(string Key, GrowthField Field)> Kept = new List<(string Key, GrowthField Field)>();

        /// <summary>
        /// Start sets the seeding: 0 means one seed disc per 90 cells, a positive value one disc
        /// per Start cells, and a negative value random noise over the whole grid with no discs.
        /// </summary>
        public static (double Feed, double Kill, double CellsPerFeature, int Steps, int Start) Recipe(GrowthKind kind)
        {
            switch (kind)
            {
                case GrowthKind.Spots: return (0.0367, 0.0649, 19, 5000, 0);
                case GrowthKind.Coral: return (0.0545, 0.0620, 22, 4000, 0);
                case GrowthKind.Net: return (0.0390, 0.0580, 18, 6000, 30);
                case GrowthKind.Worms: return (0.0460, 0.0630, 17.5, 5000, 0);
                default: return (0.0290, 0.0570, 18, 4000, 0);
            }
        }

        /// <summary>
        /// Grid cells across one feature for the pattern at the given stretch (clamped to 0.25 .. 4):
        /// the recipe's cells per feature scaled by sqrt(2 / (1 + stretch^2)).
        /// </summary>
        public static double CellsAcross(GrowthKind kind, double stretch)
        {
            stretch = Math.Max(0.25, Math.Min(4, stretch));
            // Example: Spots at stretch 1 keeps 19 cells; at stretch 2 the factor is sqrt(2/5),
            // about 0.632, giving about 12.0 cells.
            return Recipe(kind).CellsPerFeature * Math.Sqrt(2 / (1 + stretch * stretch));
        }

        public static GrowthField Field(GrowthKind kind, double width, double height, double feature, double stretch, int seed,
                                        out int repeatX, out int repeatY)
        {
            var (feed, kill, cells, steps, start) = Recipe(kind);
            stretch = Math.Max(0.25, Math.Min(4, stretch));
            // Grid size from the sheet and feature size; past MaxGrid cells the periodic field
            // is repeated to fill the rest
            double across = CellsAcross(kind, stretch) / Math.Max(1e-9, feature);
            double gw = Math.Max(2 * cells, width * across), gh = Math.Max(2 * cells, height * across);
            // Example: Spots, stretch 1, width 100, feature 5 gives 3.8 cells per unit and gw =
            // 380, so repeatX = 2 and nx = 190.
            repeatX = Math.Max(1, (int)Math.Ceiling(gw / MaxGrid));
            repeatY = Math.Max(1, (int)Math.Ceiling(gh / MaxGrid));
            int nx = Math.Max(16, (int)Math.Round(gw / repeatX));
            int ny = Math.Max(16, (int)Math.Round(gh / repeatY));
            // The R format keeps every bit of stretch in the key, and the invariant culture keeps
            // the decimal separator fixed.
            var key = FormattableString.Invariant($"{kind}|{nx}|{ny}|{stretch:R}|{seed}");
            lock (Gate)
            {
                int at = Kept.FindIndex(k => k.Key == key);
                // The cached field itself is returned, so every caller with this key shares one V
                // array.
                if (at >= 0) return Kept[at].Field;
            }
            var v = GrayScott(nx, ny, feed, kill, stretch, (uint)seed, steps, start);
            var field = new GrowthField { Nx = nx, Ny = ny, V = v, CellsPerFeature = cells };
            lock (Gate)
            {
                Kept.Add((key, field));
                // A hit does not move its entry, so the entry dropped is the oldest added, not the
                // least used.
                if (Kept.Count > 6) Kept.RemoveAt(0);
            }
            return field;
        }

        /// <summary>Gray-Scott with the 9 point diffusion stencil; stretch > 1 stretches the pattern horizontally.</summary>
        public static float[] GrayScott(int nx, int ny, double feed, double kill, double stretch, uint seed, int steps, int start = 0)
        {
            var u = new float[nx * ny];
            var v = new float[nx * ny];
            var un = new float[nx * ny];
            var vn = new float[nx * ny];
            for (int i = 0; i < nx * ny; i++) u[i] = 1;

            uint st = seed * 2654435761u + 12345;
            // A 32-bit xorshift generator, so one seed always reproduces the same pattern.
            uint Next() { st ^= st << 13; st ^= st >> 17; st ^= st << 5; return st; }
            // Example: a 190 by 190 grid with start 0 gets 36100 / 90 = 401 seed discs; at least 3
            // are placed.
            int seeds = start < 0 ? 0 : Math.Max(3, (nx * ny) / (start > 0 ? start : 90));
            if (start < 0)
                for (int i = 0; i < nx * ny; i++) { u[i] = 0.3f + 0.4f * (Next() % 1000) / 1000f; v[i] = 0.1f + 0.3f * (Next() % 1000) / 1000f; }
            for (int s = 0; s < seeds; s++)
            {
                int cx = (int)(Next() % (uint)nx), cy = (int)(Next() % (uint)ny);
                int r = 2 + (int)(Next() % 3);
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        if (dx * dx + dy * dy > r * r) continue;
                        // The double modulo wraps negative offsets. With cx = 0, dx = -2 and nx =
                        // 190 it gives 188.
                        int xx = ((cx + dx) % nx + nx) % nx, yy = ((cy + dy) % ny + ny) % ny;
                        u[yy * nx + xx] = 0.5f; v[yy * nx + xx] = 0.25f;
                    }
            }

            // stencil weights, 0.4 split between the sides by the stretch and 0.2 between the corners
            double h2 = stretch * stretch;
            // At stretch 1 this gives wx = wy = 0.2, wd = 0.05 and wc = -1. At stretch 2 it gives
            // wx = 0.32 and wy = 0.08. The weights always sum to zero, so a uniform field has no
            // diffusion.
            float wx = (float)(0.4 * h2 / (1 + h2)), wy = (float)(0.4 / (1 + h2)), wd = 0.05f;
            float wc = -(2 * wx + 2 * wy + 4 * wd);
            float f = (float)feed, fk = (float)(feed + kill);
            var xm = new int[nx]; var xp = new int[nx];
            for (int x = 0; x < nx; x++) { xm[x] = (x + nx - 1) % nx; xp[x] = (x + 1) % nx; }

            for (int step = 0; step < steps; step++)
            {
                // Reads come only from us and vs and writes go only to un and vn, so rows can run
                // in parallel without seeing this step's new values.
                var us = u; var vs = v;
                Parallel.For(0, ny, y =>
                {
                    // ry and by are the offsets of the rows above and below, wrapped at the grid
                    // edges like the columns in xm and xp.
                    int row = y * nx, ry = (y + ny - 1) % ny * nx, by = (y + 1) % ny * nx;
                    for (int x = 0; x < nx; x++)
                    {
                        int l = xm[x], ri = xp[x];
                        float c = us[row + x], d = vs[row + x];
                        float lu = wc * c + wx * (us[row + l] + us[row + ri]) + wy * (us[ry + x] + us[by + x]) + wd * (us[ry + l] + us[ry + ri] + us[by + l] + us[by + ri]);
                        float lv = wc * d + wx * (vs[row + l] + vs[row + ri]) + wy * (vs[ry + x] + vs[by + x]) + wd * (vs[ry + l] + vs[ry + ri] + vs[by + l] + vs[by + ri]);
                        float uvv = c * d * d;
                        float un2 = c + lu - uvv + f * (1 - c);
                        float vn2 = d + 0.5f * lv + uvv - fk * d;   // v diffuses at half the rate of u
                        un[row + x] = un2;
                        // Values below 1e-12, including negatives, are stored as zero.
                        vn[row + x] = vn2 < 1e-12f ? 0 : vn2;
                    }
                });
                (u, un) = (un, u);
                (v, vn) = (vn, v);
            }

            // the added substance, 0 (empty) .. 1 (full)
            float vmin = float.MaxValue, vmax = float.MinValue;
            for (int i = 0; i < nx * ny; i++)
            {
                if (v[i] < vmin) vmin = v[i];
                if (v[i] > vmax) vmax = v[i];
            }
            // A uniform v would give a zero span. The floor makes it map to all zeros instead of
            // dividing by zero.
            float span = Math.Max(1e-6f, vmax - vmin);
            var norm = new float[nx * ny];
            for (int i = 0; i < nx * ny; i++) norm[i] = (v[i] - vmin) / span;
            return norm;
        }
    }
}
