/*
 * Answers how far a point lies from a set of 2D segments, and turns that distance into a 0-to-1
 * fade. The constructor hashes each segment into square cells one width wide, placing it in every
 * cell its bounding box touches. Distance then scans only the 3×3 cells around the query point, so
 * its result is capped at the width. With a period, segments are stored at three shifts and
 * queries are wrapped into one period. The static Chains and Unshared helpers work on plain
 * segment lists and share no state with an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Distance to the nearest seam segment, queried from a spatial hash. Seams with several
    /// parts hash in one pass.</summary>
    public sealed class RimFade
    {
        private readonly double _width;
        private readonly double _period;
        private readonly double _start;
        /// <summary>
        /// Maps a cell key to the segments whose bounding box overlaps that cell; one segment can
        /// sit in many cells and, with a period, three times over.
        /// </summary>
        private readonly Dictionary<(long, long), List<(Vec2, Vec2)>> _bins = new Dictionary<(long, long), List<(Vec2, Vec2)>>();

        public double Width { get { return _width; } }
        public int Segments { get; }
        public RimFade(IEnumerable<(Vec2 A, Vec2 B)> segments, double width,
            double periodStart = 0, double period = 0)
        {
            _width = Math.Max(1e-6, width);
            _period = period;
            _start = periodStart;
            foreach (var s in segments)
            {
                Segments++;
                // A pattern period puts the area one period over as well, and the rim of a sketch
                // can be one period short of the seam: hash the same segment at the shifts too.
                foreach (double shift in period > 0 ? new[] { 0, period, -period } : new[] { 0.0 })
                    Add(new Vec2(s.A.X + shift, s.A.Y), new Vec2(s.B.X + shift, s.B.Y));
            }
        }
        private (long, long) Bin(double x, double y)
        {
            // Floor, not a cast, gives negative coordinates their own cells: with width 2, x =
            // -0.5 lands in cell -1 rather than sharing cell 0 with x = 0.5.
            return ((long)Math.Floor(x / _width), (long)Math.Floor(y / _width));
        }
        private void Add(Vec2 a, Vec2 b)
        {
            // Covering the whole bounding box means any point within width of the segment has its
            // nearest point in a cell next to the query cell, which Distance relies on.
            var (ax, ay) = Bin(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
            var (bx, by) = Bin(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            for (long x = ax; x <= bx; x++)
                for (long y = ay; y <= by; y++)
                {
                    if (!_bins.TryGetValue((x, y), out var list)) _bins[(x, y)] = list = new List<(Vec2, Vec2)>();
                    list.Add((a, b));
                }
        }
        public double Distance(Vec2 m)
        {
            // Wraps x into [start, start + period): with start 0 and period 10, x = 23 becomes 3
            // and x = -4 becomes 6.
            if (_period > 0) m = new Vec2(m.X - Math.Floor((m.X - _start) / _period) * _period, m.Y);
            var (cx, cy) = Bin(m.X, m.Y);
            // Starting at width squared caps the answer: when no segment is closer, Distance
            // returns exactly the width.
            double best = _width * _width;
            for (long x = cx - 1; x <= cx + 1; x++)
                for (long y = cy - 1; y <= cy + 1; y++)
                {
                    if (!_bins.TryGetValue((x, y), out var list)) continue;
                    foreach (var (a, b) in list)
                    {
                        double dx = b.X - a.X, dy = b.Y - a.Y;
                        double len2 = dx * dx + dy * dy;
                        // Projects m onto the segment, clamped to its ends; a segment of near-zero
                        // length is treated as its point A.
                        double t = len2 < 1e-24 ? 0 : Math.Max(0.0, Math.Min(1.0, ((m.X - a.X) * dx + (m.Y - a.Y) * dy) / len2));
                        double px = m.X - (a.X + t * dx), py = m.Y - (a.Y + t * dy);
                        double d = px * px + py * py;
                        if (d < best) best = d;
                    }
                }
            return Math.Sqrt(best);
        }
        /// <summary>0 at the seam, 1 at <see cref="Width"/> and beyond; smooth in between.</summary>
        public double Factor(Vec2 m)
        {
            // The fade is a smoothstep of distance over width: t = 0.25 gives 0.0625 × 2.5 =
            // 0.15625, and t = 0.5 gives 0.5.
            double t = Distance(m) / _width;
            if (t >= 1) return 1;
            if (t <= 0) return 0;
            return t * t * (3 - 2 * t);
        }

        /// <summary>Chains the segments head-to-tail, splitting the ends that did not meet.</summary>
        public static List<Vec2[]> Chains(IEnumerable<(Vec2 A, Vec2 B)> segments)
        {
            // A segment whose two ends share a key (coordinates rounded to thousandths) cannot
            // link anything and is dropped.
            var segs = segments.Where(s => GridKey(s.A) != GridKey(s.B)).ToList();
            // Maps a key to the indices of the segments ending there; a count of exactly two marks
            // a point where a chain passes through.
            var ends = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < segs.Count; i++)
            {
                foreach (var e in new[] { GridKey(segs[i].A), GridKey(segs[i].B) })
                {
                    if (!ends.TryGetValue(e, out var list)) ends[e] = list = new List<int>();
                    list.Add(i);
                }
            }
            var used = new bool[segs.Count];
            var result = new List<Vec2[]>();
            // An open chain starts at an end; a pure loop (no end) is followed from anywhere.
            foreach (bool joinedOnly in new[] { true, false })
            {
                for (int start = 0; start < segs.Count; start++)
                {
                    if (used[start]) continue;
                    foreach (bool flip in new[] { true, false })
                    {
                        var first = flip ? segs[start].A : segs[start].B;
                        if (used[start]) break;
                        var p0 = GridKey(first);
                        if (joinedOnly && ends[p0].Count == 2) continue;
                        var chain = new List<Vec2> { first, flip ? segs[start].B : segs[start].A };
                        used[start] = true;
                        for (; ends[GridKey(chain[chain.Count - 1])].Count == 2;)
                        {
                            var loops = ends[GridKey(chain[chain.Count - 1])];
                            int next = loops.FirstOrDefault(j => !used[j]);
                            if (used[next] || !loops.Contains(next)) break;
                            used[next] = true;
                            // Appends whichever end of the next segment is not the shared point,
                            // so segments stored in either direction chain correctly.
                            chain.Add(GridKey(segs[next].A) == GridKey(chain[chain.Count - 1]) ? segs[next].B : segs[next].A);
                        }
                        result.Add(chain.ToArray());
                    }
                }
            }
            return result;
        }

        /// <summary>The segments that occur only once. Each segment is keyed by its <i>mapped</i>
        /// position, so copies one period apart meet.</summary>
        public static List<(Vec2 A, Vec2 B)> Unshared(IEnumerable<(Vec2 A, Vec2 B)> segments,
            double periodStart = 0, double period = 0)
        {
            (long, long) Key(Vec2 p)
            {
                double u = p.X;
                if (period > 0)
                {
                    // Maps x into one period; a value within 5e-7 below the period end snaps to
                    // the start, so with start 0 and period 10, x = 9.9999999 keys the same as x =
                    // 0.
                    u -= Math.Floor((u - periodStart) / period) * period;
                    if (period - (u - periodStart) < 5e-7) u = periodStart;
                }
                return ((long)Math.Round(u * 1e6), (long)Math.Round(p.Y * 1e6));
            }
            var seen = new Dictionary<((long, long), (long, long)), (Vec2 A, Vec2 B, int N)>();
            foreach (var s in segments)
            {
                var a = Key(s.A);
                var b = Key(s.B);
                if (a == b) continue;
                // Ordering the two keys makes a segment and its reverse share one entry.
                var k = a.CompareTo(b) < 0 ? (a, b) : (b, a);
                // Keeps the first copy's unmapped coordinates, with a count of how many copies
                // were seen.
                seen[k] = seen.TryGetValue(k, out var old) ? (old.A, old.B, old.N + 1) : (s.A, s.B, 1);
            }
            return seen.Values.Where(x => x.N == 1).Select(x => (x.A, x.B)).ToList();
        }

        internal static (long, long) GridKey(Vec2 p) { return ((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000)); }
    }
}
