using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Layout of an unwrap flat from its outlines: cutting a parameter-space loop into
    /// runs, and nesting outline loops into faces with their holes.</summary>
    public static class UnwrapLayout
    {
        /// <summary>True when two non-adjacent segments of the loop cross in their interiors.
        /// Touches at vertices and collinear overlaps do not count.</summary>
        public static bool SelfCrossing(Vec2[] loop)
        {
            int n = loop.Length;
            // With fewer than four vertices every segment pair is adjacent, so no crossing is
            // possible.
            if (n < 4) return false;
            for (int i = 0; i < n; i++)
            {
                Vec2 p1 = loop[i], p2 = loop[(i + 1) % n];
                double minx = Math.Min(p1.X, p2.X), maxx = Math.Max(p1.X, p2.X);
                double miny = Math.Min(p1.Y, p2.Y), maxy = Math.Max(p1.Y, p2.Y);
                for (int j = i + 2; j < n; j++)
                {
                    // The first and last segments share vertex 0, so testing them would only find
                    // that shared point.
                    if (i == 0 && j == n - 1) continue; // the loop closes at its first vertex
                    Vec2 q3 = loop[j], q4 = loop[(j + 1) % n];
                    // Bounding-box rejection skips the orientation tests for segment pairs that
                    // cannot meet.
                    if (Math.Max(q3.X, q4.X) < minx || Math.Min(q3.X, q4.X) > maxx
                        || Math.Max(q3.Y, q4.Y) < miny || Math.Min(q3.Y, q4.Y) > maxy) continue;
                    double d1 = Side(q3, q4, p1), d2 = Side(q3, q4, p2);
                    double d3 = Side(p1, p2, q3), d4 = Side(p1, p2, q4);
                    // Strictly negative products on both sides mean each segment has its ends on
                    // opposite sides of the other; a zero, from a touching vertex or collinear
                    // overlap, is not counted.
                    if (d1 * d2 < 0 && d3 * d4 < 0) return true;
                }
            }
            return false;
        }

        private static double Side(Vec2 p, Vec2 q, Vec2 r) =>
            (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);

        /// <summary>The outline as flat regions: each outer loop counter-clockwise, its holes
        /// clockwise, nested by depth (even = outer).</summary>
        public static List<(Vec2[] Outer, List<Vec2[]> Holes)> Regions(FaceOutline outline)
        {
            // Degenerate loops with under three points or near-zero area are dropped before
            // nesting, so they never become outers or holes.
            var loops = outline.Loops
                .Where(l => l.Length >= 3 && Math.Abs(Area(l)) > 1e-9).ToList();
            // A loop inside an odd number of other loops is a hole.
            var depth = loops.Select((l, i) => loops.Where((o, j) => j != i
                                                               && Inside(o, Probe(l))).Count()).ToList();
            var regions = new List<(Vec2[] Outer, List<Vec2[]> Holes)>();
            for (int i = 0; i < loops.Count; i++)
            {
                // Loops at odd depth are holes and are only attached to an outer below.
                if (depth[i] % 2 != 0) continue;
                // Outers are made counter-clockwise and holes clockwise whatever winding they came
                // in with.
                Vec2[] outer = Area(loops[i]) >= 0 ? loops[i] : loops[i].Reverse().ToArray();
                var holes = new List<Vec2[]>();
                for (int h = 0; h < loops.Count; h++)
                    if (depth[h] == depth[i] + 1 && Inside(loops[i], Probe(loops[h])))
                        holes.Add(Area(loops[h]) <= 0 ? loops[h] : loops[h].Reverse().ToArray());
                regions.Add((outer, holes));
            }
            return regions;
        }

        /// <summary>A loop cut into runs at the vertices where its direction bends by more than
        /// <paramref name="cornerDeg"/>. With no such corner the loop is split at its first and its
        /// middle vertex; with one, a second cut is added opposite it.</summary>
        public static List<Vec2[]> Runs(Vec2[] loop, double cornerDeg = 25.0)
        {
            List<Vec2> l = Dedup(loop);
            int n = l.Count;
            var corner = new List<int>();
            double cosC = Math.Cos(cornerDeg * Math.PI / 180.0);
            for (int i = 0; i < n; i++)
            {
                Vec2 a = l[i] - l[(i - 1 + n) % n], b = l[(i + 1) % n] - l[i];
                if (a.Length < 1e-12 || b.Length < 1e-12) continue;
                // The cosine of the turn between incoming and outgoing edges below cos(cornerDeg)
                // marks a bend sharper than cornerDeg; at 25° that threshold is about 0.906.
                if ((a.X * b.X + a.Y * b.Y) / (a.Length * b.Length) < cosC) corner.Add(i);
            }
            // With no corner, the loop is cut at vertex 0 and halfway, for example vertices 0 and
            // 5 of a ten-point circle, giving two runs.
            if (corner.Count == 0) corner.AddRange(new[] { 0, n / 2 });
            // A single corner gets a partner half the loop away so the result always has at least
            // two runs.
            if (corner.Count == 1) corner.Add((corner[0] + n / 2) % n);
            var runs = new List<Vec2[]>();
            for (int k = 0; k < corner.Count; k++)
            {
                int from = corner[k], to = corner[(k + 1) % corner.Count];
                var r = new List<Vec2> { l[from] };
                for (int i = (from + 1) % n; ; i = (i + 1) % n)
                {
                    // Each run repeats the end vertex of the previous one, so adjacent runs share
                    // their joint.
                    r.Add(l[i]);
                    if (i == to) break;
                }
                runs.Add(r.ToArray());
            }
            return runs;
        }

        private static List<Vec2> Dedup(Vec2[] loop)
        {
            var l = new List<Vec2>();
            foreach (var p in loop) if (l.Count == 0 || (p - l[l.Count - 1]).Length > 1e-9) l.Add(p);
            while (l.Count > 1 && (l[0] - l[l.Count - 1]).Length <= 1e-9) l.RemoveAt(l.Count - 1);
            return l;
        }

        /// <summary>Shoelace area: counter-clockwise positive.</summary>
        public static double Area(Vec2[] l)
        {
            double a = 0;
            for (int i = 0; i < l.Length; i++)
                a += l[i].X * l[(i + 1) % l.Length].Y - l[(i + 1) % l.Length].X * l[i].Y;
            return a / 2;
        }

        // A point just inside the loop, next to the middle of its longest side.
        private static Vec2 Probe(Vec2[] l)
        {
            int best = 0;
            for (int i = 1; i < l.Length; i++)
                if ((l[(i + 1) % l.Length] - l[i]).Length >
                    (l[(best + 1) % l.Length] - l[best]).Length) best = i;
            Vec2 a = l[best], b = l[(best + 1) % l.Length];
            Vec2 d = b - a;
            // The probe is offset 1e-6 to the left of the longest side, which is inside for a
            // counter-clockwise loop; line 291 flips it for clockwise loops.
            Vec2 ortho = new Vec2(-d.Y, d.X) * (1e-6 / Math.Max(1e-12, d.Length));
            Vec2 mid = (a + b) * 0.5;
            return Area(l) >= 0 ? mid + ortho : mid - ortho;
        }

        private static bool Inside(Vec2[] l, Vec2 p)
        {
            bool inside = false;
            for (int i = 0, j = l.Length - 1; i < l.Length; j = i++)
                if ((l[i].Y > p.Y) != (l[j].Y > p.Y)
                    && p.X < (l[j].X - l[i].X) * (p.Y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X)
                    inside = !inside;
            return inside;
        }
    }
}
