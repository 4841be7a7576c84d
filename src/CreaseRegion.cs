/*
 * Stores one region's creases and answers distance-to-nearest-crease queries that are capped at a
 * given value. Index2 must run before Distance. It can add shifted crease copies, groups the
 * creases into chains and buckets them into grid cells. Distance scans only the grid cells within
 * the cap, keeps the hard minimum, and can blend each chain's minimum into a smooth minimum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public sealed class CreaseRegion
    {
        public int Index;
        public readonly List<int> Pieces = new List<int>();
        public readonly List<(Vec2 A, Vec2 B)> Creases = new List<(Vec2, Vec2)>();
        /// <summary>
        /// Maps a grid cell to the indices of creases whose bounding box overlaps that cell.
        /// </summary>
        private Dictionary<(int, int), List<int>> _grid;
        private double _cell;
        /// <summary>
        /// Holds the chain id of each crease, indexed like Creases. _chains counts the ids.
        /// </summary>
        private int[] _chain;
        private int _chains;

        internal void Index2(double cell, double period = 0)
        {
            // period>0 → add a ±period copy of every crease so queries near the
            // cylindrical seam also see the creases on the other side.
            var key = (Func<Vec2, (long, long)>)(ai => ((long)Math.Round(ai.X * 1e5), (long)Math.Round(ai.Y * 1e5)));
            // The cell size is floored at 0.25, so a tiny cell cannot inflate the grid or the
            // query radius.
            _cell = Math.Max(0.25, cell);
            // n1 is captured first, so only the original creases are shifted. For example, 3
            // creases with period 10 become 9.
            if (period > 0)
                for (int n1 = Creases.Count, i1 = 0; i1 < n1; i1++)
                    foreach (double sh in new[] { -period, period })
                        Creases.Add((Creases[i1].A + new Vec2(sh, 0), Creases[i1].B + new Vec2(sh, 0)));
            // chains = maximal runs of creases joined through degree-2 endpoints.
            var adj = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < Creases.Count; i++)
                foreach (Vec2 p in new[] { Creases[i].A, Creases[i].B })
                { if (!adj.TryGetValue(key(p), out var l)) adj[key(p)] = l = new List<int>(); l.Add(i); }
            _chain = Enumerable.Repeat(-1, Creases.Count).ToArray(); _chains = 0;
            for (int i = 0; i < Creases.Count; i++)
                if (_chain[i] < 0)
                {
                    var st = new Stack<int>(); st.Push(i); _chain[i] = _chains;
                    while (st.Count > 0)
                    {
                        int c = st.Pop();
                        foreach (Vec2 p in new[] { Creases[c].A, Creases[c].B })
                        {
                            var nb = adj[key(p)];
                            // A free end (count 1) stops the walk as well, so a chain only grows
                            // through endpoints that exactly two creases share.
                            if (nb.Count != 2) continue;   // junction: stop
                            foreach (int o in nb) if (_chain[o] < 0) { _chain[o] = _chains; st.Push(o); }
                        }
                    }
                    _chains++;
                }
            _grid = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < Creases.Count; i++)
            {
                var (a, b) = Creases[i];
                // A crease is added to every cell of its bounding box. With cell 1, a crease from
                // (0.5,2.2) to (2.1,0.3) spans gx 0..2 and gy 0..2, so it lands in 9 cells.
                int gx0 = (int)Math.Floor(Math.Min(a.X, b.X) / _cell), gx1 = (int)Math.Floor(Math.Max(a.X, b.X) / _cell);
                int gy0 = (int)Math.Floor(Math.Min(a.Y, b.Y) / _cell), gy1 = (int)Math.Floor(Math.Max(a.Y, b.Y) / _cell);
                for (int gx = gx0; gx <= gx1; gx++) for (int gy = gy0; gy <= gy1; gy++)
                    { var k = (gx, gy); if (!_grid.TryGetValue(k, out var l)) _grid[k] = l = new List<int>(); l.Add(i); }
            }
        }

        public double Distance(Vec2 p, double cap, double soft = 0)
        {
            if (Creases.Count == 0) return cap;
            // The radius covers every cell that can hold a point within cap of p. Cap 2.5 with
            // cell 1 gives r 3, a 7×7 block. A crease may be measured repeatedly, which is
            // harmless for a minimum.
            int r = (int)Math.Ceiling(cap / _cell);
            int gx = (int)Math.Floor(p.X / _cell), gy = (int)Math.Floor(p.Y / _cell);
            var near = new Dictionary<int, double>();   // chain → min dist
            double dHard = cap;
            for (int dx = -r; dx <= r; dx++) for (int dy = -r; dy <= r; dy++)
            {
                if (!_grid.TryGetValue((gx + dx, gy + dy), out var list)) continue;
                foreach (int i in list)
                {
                    var (a, b) = Creases[i];
                    double d = CreaseNetwork.SegmentDistance(p, a, b);
                    if (d >= cap) continue;
                    dHard = Math.Min(dHard, d);
                    if (!near.TryGetValue(_chain[i], out var prev) || d < prev) near[_chain[i]] = d;
                }
            }
            // If nothing lies within cap, dHard is still cap.
            if (soft <= 0 || near.Count == 0) return dHard;
            // Smooth-min across chains. Each chain contributes
            // exp(-d/soft)-exp(-cap/soft), which goes to 0 at the cap.
            double floor = Math.Exp(-cap / soft); double sum = 0;
            foreach (double d in near.Values) sum += Math.Exp(-d / soft) - floor;
            // Nearby chains lower the result below the hard minimum. With soft 1, a large cap and
            // two chains both at distance 1, the result is about 1 − ln 2 ≈ 0.31.
            return sum > 0 ? Math.Min(cap, -soft * Math.Log(sum)) : cap;
        }
    }
}
