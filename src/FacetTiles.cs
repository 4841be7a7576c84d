/*
 * Groups points into square tiles of a lattice inferred from the points of the most common kind.
 * Each point gets a tile class and a key for its position inside that tile. Every point is written
 * in lattice coordinates against the basis d1, p1, measured from the first point of that kind.
 * These coordinates are then floored into tiles of bins by bins cells. Null is returned when the
 * points are too few, the kind too sparse, or no two independent offsets exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static class FacetTiles
    {
        public static (int cls, long key)[] Assign(IList<Vec2> centres, IList<long> kinds, double cellsPerTile)
        {
            int n = centres.Count;
            if (n < 8) return null;
            var byKind = Enumerable.Range(0, n).GroupBy(i => kinds[i])
                .OrderByDescending(g => g.Count()).First().ToList();
            // The most common kind needs at least a quarter of the points and never fewer than
            // eight; for example, 40 points need 10.
            if (byKind.Count < Math.Max(8, n / 4)) return null;
            // The shortest neighbour offsets from a sample of the points locate the
            // lattice: d1 is the shortest offset, p1 the shortest one that is not
            // nearly parallel to it.  Both are turned to the positive side.
            var sample = byKind.Count <= 60 ? byKind
                : Enumerable.Range(0, 60).Select(k => byKind[(int)((long)k * byKind.Count / 60)]).ToList();
            var offsets = new List<Vec2>();
            foreach (int i in sample)
            {
                var d = byKind.Where(j => j != i).Select(j => centres[j] - centres[i]).ToList();
                // Six nearest same-kind neighbours per sampled point.
                var best = d.OrderBy(v => v.Length).Take(6).ToList();
                offsets.AddRange(best);
            }
            if (offsets.Count == 0) return null;
            double d1len = offsets.Min(d => d.Length);
            if (d1len < 1e-9) return null;
            Vec2 Arrange(Vec2 d) => d.X < -1e-9 * d1len || (Math.Abs(d.X) <= 1e-9 * d1len && d.Y < 0) ? d * -1 : d;
            Vec2 d1 = Arrange(offsets.OrderBy(d => d.Length).First());
            var others = offsets.OrderBy(d => d.Length).Where(d => Math.Abs(d1.X * d.Y - d1.Y * d.X) > 0.3 * d1.Length * d.Length).ToList();
            if (others.Count == 0) return null;
            Vec2 p1 = Arrange(others[0]);
            double det = d1.X * p1.Y - d1.Y * p1.X;
            if (Math.Abs(det) < 1e-12) return null;   // d1, p1 not linearly independent
            // For example, cellsPerTile 9 gives 3 cells per tile side, and 2 gives round(1.41)=1,
            // which is raised to 2.
            int bins = Math.Max(2, (int)Math.Round(Math.Sqrt(Math.Max(1.0, cellsPerTile))));
            Vec2 origin = centres[byKind[0]];
            var result = new (int cls, long key)[n];
            var cls_of = new Dictionary<(long, long), int>();
            for (int i = 0; i < n; i++)
            {
                Vec2 v = centres[i] - origin;
                // By Cramer's rule v = p*d1 + q*p1. The 0.123 shift keeps exact lattice nodes off
                // tile boundaries, where floor would be sensitive to rounding noise.
                double p = (v.X * p1.Y - v.Y * p1.X) / det + 0.123;
                double q = (d1.X * v.Y - d1.Y * v.X) / det + 0.123;
                long tx = (long)Math.Floor(p / bins), ty = (long)Math.Floor(q / bins);
                // Tile classes are numbered 0, 1, 2 in order of first appearance.
                if (!cls_of.TryGetValue((tx, ty), out int cls)) cls_of[(tx, ty)] = cls = cls_of.Count;
                // Local position in thousandths of a cell; for example, p=4.5 with bins 3 gives
                // tx=1 and local_x=1500.
                long local_x = (long)Math.Round((p - tx * bins) * 1000);
                long local_y = (long)Math.Round((q - ty * bins) * 1000);
                result[i] = (cls, local_y * 1000003L + local_x);
            }
            return result;
        }
    }
}
