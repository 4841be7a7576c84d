/*
 * Traces the boundary of a region on the unit square given only an inside test. Loops samples the
 * test on a grid and runs marching squares over cells one step wider than the grid, so the region
 * is closed off at the square's sides. It links the crossed edges into cycles, places each
 * crossing by bisection, and splits the rings into outer rings and holes by nesting depth. Runs
 * then cuts a ring into open pieces at sharp turns and at side changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static class BorderClip
    {
        public struct Point
        {
            public double S;
            public double T;
            public bool OnSide;

            public override string ToString()
            {
                return string.Format("({0:0.###}, {1:0.###}{2})", S, T, OnSide ? " side" : "");
            }
        }

        /// <summary>
        /// Returns outer rings only. holes counts the rings enclosed by an odd number of others,
        /// and those rings go to holeLoops when it is given. If no sample is inside, the result is
        /// empty.
        /// </summary>
        public static List<List<Point>> Loops(Func<double, double, bool> inside, int g, out int holes, List<List<Point>> holeLoops = null)
        {
            Func<int, int, int, int, (int, int, int, int)> E = (int i0, int j0, int i1, int j1) =>
                i0 < i1 || (i0 == i1 && j0 < j1) ? (i0, j0, i1, j1) : (i1, j1, i0, j0);

            holes = 0;
            var m = new bool[g + 1, g + 1];
            int nIn = 0;
            for (int j = 0; j <= g; j++)
                for (int k = 0; k <= g; k++)
                {
                    m[j, k] = inside(j / (double)g, k / (double)g);
                    if (m[j, k])
                        nIn++;
                }

            var loops = new List<List<Point>>();
            if (nIn == 0)
                return loops;

            var cache = new Dictionary<(int, int, int, int), Point>();
            var adj = new Dictionary<(int, int, int, int), List<(int, int, int, int)>>();

            // Nodes beyond 0..g count as outside, so a region touching the square's edge still
            // yields closed contours.
            bool In(int si, int ti) => si >= 0 && ti >= 0 && si <= g && ti <= g && m[si, ti];

            // Places the crossing on an edge with one inside endpoint, computing each edge once
            // and caching it under the same normalised key as E.
            Point Cross(int a1, int a2, int a3, int a4)
            {
                var key = a1 < a3 || (a1 == a3 && a2 < a4) ? (a1, a2, a3, a4) : (a3, a4, a1, a2);
                if (cache.TryGetValue(key, out var cached))
                    return cached;

                bool firstIn = In(a1, a2);
                int sx = firstIn ? a1 : a3, su = firstIn ? a2 : a4;
                int nx = firstIn ? a3 : a1, nu = firstIn ? a4 : a2;

                Point p;
                // When the outside end is off the grid, the crossing is the inside node itself,
                // which lies on a side of the square.
                if (nx < 0 || nu < 0 || nx > g || nu > g)
                {
                    p = new Point { S = sx / (double)g, T = su / (double)g, OnSide = true };
                }
                else
                {
                    double sS = sx / (double)g, sT = su / (double)g;
                    double nS = nx / (double)g, nT = nu / (double)g;
                    // Twelve halvings narrow the bracket to 1/4096 of a grid step, with sS kept
                    // inside and nS outside.
                    for (int it = 0; it < 12; it++)
                    {
                        double mS = (sS + nS) / 2, mT = (sT + nT) / 2;
                        if (inside(mS, mT))
                        {
                            sS = mS;
                            sT = mT;
                        }
                        else
                        {
                            nS = mS;
                            nT = mT;
                        }
                    }
                    double outS = (sS + nS) / 2, outT = (sT + nT) / 2;
                    // The point is on a side only when the edge runs along S=0, S=1, T=0 or T=1.
                    // The coordinate that is constant along the edge is snapped exactly, so
                    // SideOf's exact comparisons hold.
                    bool onSide = (sx == nx && (sx == 0 || sx == g)) || (su == nu && (su == 0 || su == g));
                    if (sx == nx)
                        outS = sx / (double)g;
                    if (su == nu)
                        outT = su / (double)g;
                    p = new Point { S = outS, T = outT, OnSide = onSide };
                }
                cache[key] = p;
                return p;
            }

            void Link((int, int, int, int) a, (int, int, int, int) b)
            {
                if (!adj.TryGetValue(a, out var la))
                    adj[a] = la = new List<(int, int, int, int)>();
                if (!adj.TryGetValue(b, out var lb))
                    adj[b] = lb = new List<(int, int, int, int)>();
                la.Add(b);
                lb.Add(a);
            }

            // Cells run from -1 to g so each crossed edge lies in two visited cells and gets two
            // links, giving every node in adj two neighbours and the walk closed cycles.
            for (int ci = -1; ci <= g; ci++)
            {
                for (int cj = -1; cj <= g; cj++)
                {
                    bool a = In(ci, cj), b = In(ci + 1, cj), c = In(ci + 1, cj + 1), d = In(ci, cj + 1);
                    (int, int, int, int)[] p =
                    {
                        E(ci, cj, ci + 1, cj), E(ci + 1, cj, ci + 1, cj + 1),
                        E(ci, cj + 1, ci + 1, cj + 1), E(ci, cj, ci, cj + 1)
                    };
                    bool[] cross = { a != b, b != c, c != d, d != a };
                    int k = cross.Count(x => x);
                    if (k == 2)
                    {
                        var on = Enumerable.Range(0, 4).Where(q => cross[q]).ToArray();
                        Link(p[on[0]], p[on[1]]);
                    }
                    else if (k == 4)
                    {
                        // Alternating corners are ambiguous, so the cell centre decides. If it
                        // matches corner a, a and c join through the middle and the segments cut
                        // off b and d. Otherwise they cut off a and c.
                        bool cIn = ci >= 0 && cj >= 0 && ci < g && cj < g && inside((ci + 0.5) / g, (cj + 0.5) / g);
                        bool cornerIn = a;
                        if (cIn == cornerIn)
                        {
                            Link(p[0], p[1]);
                            Link(p[2], p[3]);
                        }
                        else
                        {
                            Link(p[3], p[0]);
                            Link(p[1], p[2]);
                        }
                    }
                }
            }

            var visited = new HashSet<(int, int, int, int)>();
            var rawLoops = new List<List<Point>>();
            // Walks each unvisited cycle, stepping to the neighbour that is not the previous edge,
            // until it returns to the start or meets a visited edge.
            foreach (var start in adj.Keys)
            {
                if (visited.Contains(start))
                    continue;
                var loop = new List<Point>();
                var prev = start;
                var cur = start;
                visited.Add(start);
                for (int step = 0; step < adj.Count + 2; step++)
                {
                    var pt = Cross(cur.Item1, cur.Item2, cur.Item3, cur.Item4);
                    // Different edges can give the same point, such as two off-grid edges of one
                    // border node. Points within 1e-12 in |ΔS|+|ΔT| of the previous point are
                    // therefore dropped.
                    if (loop.Count == 0 || Math.Abs(loop[loop.Count - 1].S - pt.S) + Math.Abs(loop[loop.Count - 1].T - pt.T) > 1e-12)
                        loop.Add(pt);
                    var nbrs = adj[cur];
                    var next = nbrs[0].Equals(prev) && nbrs.Count > 1 ? nbrs[1] : nbrs[0];
                    if (next.Equals(start) || !visited.Add(next))
                        break;
                    prev = cur;
                    cur = next;
                }
                if (loop.Count > 1 && Math.Abs(loop[0].S - loop[loop.Count - 1].S) + Math.Abs(loop[0].T - loop[loop.Count - 1].T) < 1e-12)
                    loop.RemoveAt(loop.Count - 1);
                if (loop.Count >= 3)
                    rawLoops.Add(loop);
            }

            // Each ring is tested by its first point. Inside an even number of other rings means
            // an outer boundary, and odd means a hole. Holes are not matched to the ring around
            // them.
            foreach (var ring in rawLoops)
            {
                int around = rawLoops.Count(o => !ReferenceEquals(o, ring) && Contains(o, ring[0]));
                if (around % 2 == 0)
                    loops.Add(ring);
                else
                {
                    holes++;
                    holeLoops?.Add(ring);
                }
            }
            return loops;
        }

        private static bool Contains(List<Point> poly, Point p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if (poly[i].T > p.T != poly[j].T > p.T && p.S < (poly[j].S - poly[i].S) * (p.T - poly[i].T) / (poly[j].T - poly[i].T) + poly[i].S)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Splits a closed ring at bend vertices into open runs. Each run includes both of its bend
        /// points, so neighbouring runs share an end.
        /// </summary>
        public static List<List<Point>> Runs(List<Point> loop, double cornerDeg = 30)
        {
            int n = loop.Count;
            var bends = new List<int>();
            // A vertex bends when its turn exceeds cornerDeg. With 30 the limit is about 0.866, so
            // a 90° turn (cosine 0) bends and a 20° turn (about 0.94) does not.
            double cosLimit = Math.Cos(cornerDeg * Math.PI / 180);

            for (int i = 0; i < n; i++)
            {
                var a = loop[(i - 1 + n) % n];
                var c = loop[i];
                var b = loop[(i + 1) % n];

                double ux = c.S - a.S, uy = c.T - a.T;
                double vx = b.S - c.S, vy = b.T - c.T;
                double lu = Math.Sqrt(ux * ux + uy * uy), lv = Math.Sqrt(vx * vx + vy * vy);
                bool sharp = lu > 0 && lv > 0 && (ux * vx + uy * vy) / (lu * lv) < cosLimit;
                // Also bends where the ring steps onto, off or between sides, since SideOf gives
                // -1 off a side.
                bool onCorner = SideOf(a, c) != SideOf(c, b);

                if (sharp || onCorner)
                    bends.Add(i);
            }

            // With no bends the ring is halved at 0 and n/2. A single bend gets a partner halfway
            // round.
            if (bends.Count == 0)
                bends.AddRange(new[] { 0, n / 2 });
            if (bends.Count == 1)
                bends.Add((bends[0] + n / 2) % n);

            var runs = new List<List<Point>>();
            for (int k = 0; k < bends.Count; k++)
            {
                int from = bends[k];
                int to = (bends[(k + 1) % bends.Count] - from + n) % n;
                if (to == 0)
                    to = n;
                var run = new List<Point>();
                for (int j = 0; j <= to; j++)
                    run.Add(loop[(from + j) % n]);
                if (run.Count >= 2)
                    runs.Add(run);
            }
            return runs;
        }

        /// <summary>
        /// Gives the side both points share (0: S=0, 1: S=1, 2: T=0, 3: T=1), or -1 if either point
        /// is off the sides or they share none.
        /// </summary>
        private static int SideOf(Point a, Point b)
        {
            if (!a.OnSide || !b.OnSide)
                return -1;
            if (a.S == 0 && b.S == 0) return 0;
            if (a.S == 1 && b.S == 1) return 1;
            if (a.T == 0 && b.T == 0) return 2;
            if (a.T == 1 && b.T == 1) return 3;
            return -1;
        }
    }
}
