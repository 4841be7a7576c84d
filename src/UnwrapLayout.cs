/*
 * Works on flat loops of Vec2 points and makes no CAD calls. SelfCrossing checks a boundary.
 * Regions sorts loops into pieces with their holes by counting how many other loops contain a
 * point just inside each one. Runs, RunsExact and RunsThrough cut a closed loop into open runs at
 * sharp turns, at given corners and where points jump. Dedup, Area, Probe and Inside are the
 * shared helpers: Area's sign gives a loop's direction, Probe uses that sign to step inside, and
 * Inside is an even-odd test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The pattern's own geometry: the boundary the faces laid out together, touching faces one
    /// piece (even when joints sit on the seam — the seam cuts remain in the outline), a face
    /// kept apart one piece, and the square/round decisions — geometry, no API.
    /// </summary>
    public static class UnwrapLayout
    {
        /// <summary>True when any two edges of the loop cross each other — a self-crossing boundary.</summary>
        public static bool SelfCrossing(Vec2[] loop)
        {
            int n = loop.Length;
            // With fewer than four points every pair of edges shares a corner, so no pair can
            // cross properly.
            if (n < 4) return false;
            for (int i = 0; i < n; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % n];
                double minX = Math.Min(a.X, b.X), maxX = Math.Max(a.X, b.X), minY = Math.Min(a.Y, b.Y), maxY = Math.Max(a.Y, b.Y);
                // Starting at i + 2 skips the edge right after i, which shares a point with it.
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1) continue; // the loop closes back at its start: those two edges share a corner
                    var c = loop[j]; var d = loop[(j + 1) % n];
                    // Edges whose bounding boxes don't overlap can't cross, so the sign tests are
                    // skipped for them.
                    if (Math.Max(c.X, d.X) < minX || Math.Min(c.X, d.X) > maxX || Math.Max(c.Y, d.Y) < minY || Math.Min(c.Y, d.Y) > maxY) continue;
                    // For the bow-tie (0,0),(1,1),(1,0),(0,1), the edges (0,0)-(1,1) and
                    // (1,0)-(0,1) get signs 1 and -1 on both tests, so the loop crosses itself.
                    double d1 = Side(c, d, a), d2 = Side(c, d, b), d3 = Side(a, b, c), d4 = Side(a, b, d);
                    if (d1 * d2 < 0 && d3 * d4 < 0) return true; // a proper crossing only: a mere touch does not count
                }
            }
            return false;
        }

        /// <summary>
        /// Twice the signed area of triangle p, q, r. It is positive when r lies to the left of
        /// p→q; for example, (0,0),(1,0),(0,1) gives 1.
        /// </summary>
        static double Side(Vec2 p, Vec2 q, Vec2 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);

        /// <summary>
        /// The outline as separate pieces: each loop at even nesting depth is an outer boundary,
        /// and the loops directly inside it are its holes.
        /// </summary>
        public static List<(Vec2[] outer, List<Vec2[]> holes)> Regions(FaceOutline outline)
        {
            // Loops with under three points or next to no area are dropped before depths are
            // counted, so they neither become pieces nor change another loop's depth.
            var loops = outline.Loops.Where(l => l.Length >= 3 && Math.Abs(Area(l)) > 1e-9).ToList();
            // Nesting depth per loop (how many other loops contain it), its own material where even (outside), a hole where odd.
            var depth = loops.Select((l, i) => loops.Where((o, j) => j != i && Inside(o, Probe(l))).Count()).ToList();
            var regions = new List<(Vec2[] outer, List<Vec2[]> holes)>();
            for (int i = 0; i < loops.Count; i++)
            {
                if (depth[i] % 2 != 0) continue; // a hole, filled with the material around it
                var outer = Area(loops[i]) >= 0 ? loops[i] : loops[i].Reverse().ToArray(); // positive area: the way a sheet's outline runs
                // Only loops exactly one level deeper that lie inside this outer become its holes.
                // With an outer at depth 0, a hole at 1 and an island in that hole at 2, the
                // island becomes a piece of its own.
                var holes = new List<Vec2[]>();
                for (int j = 0; j < loops.Count; j++)
                    if (depth[j] == depth[i] + 1 && Inside(loops[i], Probe(loops[j])))
                        holes.Add(Area(loops[j]) <= 0 ? loops[j] : loops[j].Reverse().ToArray()); // holes run the other way round: clockwise here
                regions.Add((outer, holes));
            }
            return regions;
        }

        /// <summary>
        /// One closed loop cut into runs: pieces between the points where the loop turns more than
        /// <paramref name="cornerDeg"/> at once. A loop with no corner at all is cut in two, and a
        /// loop with a single corner is also cut halfway round from it.
        /// </summary>
        public static List<Vec2[]> Runs(Vec2[] loop, double cornerDeg = 25)
        {
            // A corner is where the direction turns more than cornerDeg from one segment to the next.
            var pts = Dedup(loop);
            int n = pts.Count;
            var corners = new List<int>();
            // The cosine of the limit angle, compared with the cosine of each turn. At 25° it is
            // about 0.906, so a square's 90° turns (cosine 0) all count, and so do a ten-sided
            // loop's 36° turns (about 0.809).
            var limit = Math.Cos(cornerDeg * Math.PI / 180);
            for (int i = 0; i < n; i++)
            {
                var a = pts[i] - pts[(i - 1 + n) % n];
                var b = pts[(i + 1) % n] - pts[i];
                // Guards the division below against a zero-length segment.
                if (a.Length < 1e-12 || b.Length < 1e-12) continue;
                if ((a.X * b.X + a.Y * b.Y) / (a.Length * b.Length) < limit) corners.Add(i);
            }

            // Corners are found in loop order, so the runs follow the loop's direction. With no
            // corner, a loop of 8 points is cut at 0 and 4 into two runs of 5 points each.
            if (corners.Count == 0) corners.AddRange(new[] { 0, n / 2 });
            // A single corner at 3 on 10 points adds 8, half the loop away.
            if (corners.Count == 1) corners.Add((corners[0] + n / 2) % n);

            var runs = new List<Vec2[]>();
            for (int k = 0; k < corners.Count; k++)
            {
                int from = corners[k], to = corners[(k + 1) % corners.Count];
                var run = new List<Vec2> { pts[from] };
                // Wraps modulo n from one corner to the next, both ends included, so consecutive
                // runs share their corner point.
                for (int i = (from + 1) % n; ; i = (i + 1) % n)
                {
                    run.Add(pts[i]);
                    if (i == to) break;
                }
                runs.Add(run.ToArray());
            }
            return runs;
        }

        /// <summary>An open run cut wherever it turns more than <paramref name="cornerDeg"/> at one point.</summary>
        static IEnumerable<Vec2[]> SplitAtCorners(Vec2[] run, double cornerDeg = 25)
        {
            // Only interior points are tested, since an open run's ends have no turn; each piece
            // keeps its cut point, which also starts the next piece.
            var limit = Math.Cos(cornerDeg * Math.PI / 180);
            int start = 0;
            for (int i = 1; i < run.Length - 1; i++)
            {
                var a = run[i] - run[i - 1];
                var b = run[i + 1] - run[i];
                if (a.Length < 1e-12 || b.Length < 1e-12) continue;
                if ((a.X * b.X + a.Y * b.Y) / (a.Length * b.Length) >= limit) continue;
                yield return run.Skip(start).Take(i - start + 1).ToArray();
                start = i;
            }
            // With no cut, the same array comes back, not a copy.
            yield return start == 0 ? run : run.Skip(start).ToArray();
        }

        /// <summary>
        /// <see cref="Runs"/> with the loop's given <paramref name="corners"/> as cuts too: the loop is
        /// cut at those corners, each piece also where it turns sharply, and every run that is no
        /// exact line or arc further cut where its points jump.
        /// </summary>
        public static List<Vec2[]> RunsExact(Vec2[] loop, IList<Vec2> corners)
        {
            // The plain runs stay the answer unless the given corners split the loop into more
            // than one part.
            var runs = Runs(loop);
            if (corners != null && corners.Count > 0)
            {
                const double SameAt = 1e-6;
                // The first point is repeated at the end so that the closing segment back to it is
                // split too.
                var closed = loop.Concat(new[] { loop[0] }).ToArray();
                var parts = ExactRuns.SplitAt(new[] { closed }, corners, SameAt);
                if (parts.Count > 1)
                {
                    // The loop's start is no corner: the last piece and the first are one.
                    var back = parts[parts.Count - 1].Concat(parts[0].Skip(1)).ToArray();
                    // Parts A (start to first corner), B and C (last corner to start) become B and
                    // C+A, with the shared start point kept once by Skip(1).
                    parts.RemoveAt(parts.Count - 1);
                    parts.RemoveAt(0);
                    parts.Add(back);
                    // Each part is then cut at its own sharp turns, at SplitAtCorners' default of
                    // 25°.
                    runs = parts.SelectMany(p => SplitAtCorners(p)).ToList();
                }
            }

            // An exact line or arc stays one piece; anything else is cut where its points jump.
            var result = new List<Vec2[]>();
            foreach (var run in ExactRuns.SplitAt(runs, corners, 1e-6))
            {
                // Points are lifted to z = 0 for PointRuns and brought back by dropping Z; 3 is
                // the jump passed to SplitAtJumps, the same as RunsThrough's default.
                if (ExactRuns.Shape(run).Kind != RunKind.Curve) result.Add(run);
                else result.AddRange(PointRuns.SplitAtJumps(run.Select(p => new Vec3(p.X, p.Y, 0)).ToList(), 3).Select(piece => piece.Select(p => new Vec2(p.X, p.Y)).ToArray()));
            }
            return result;
        }

        /// <summary>
        /// The loop's sides, a pen lift wherever one bends more sharply than <paramref name="cornerDeg"/> or
        /// breaks more than <paramref name="jump"/> — the same cuts <see cref="Runs"/> makes, each run then
        /// cut where its points jump.
        /// </summary>
        public static List<Vec2[]> RunsThrough(Vec2[] loop, double cornerDeg = 25, double jump = 3)
            => Runs(loop, cornerDeg).SelectMany(run => PointRuns.SplitAtJumps(run.Select(p => new Vec3(p.X, p.Y, 0)).ToList(), jump))
                .Select(piece => piece.Select(p => new Vec2(p.X, p.Y)).ToArray()).ToList();

        /// <summary>Whether a side stays with the loop's points, as <see cref="PointRuns.FollowsPoints"/> judges it.</summary>
        public static bool FollowsPoints(Vec2[] run)
            => PointRuns.FollowsPoints(run.Select(p => new Vec3(p.X, p.Y, 0)).ToList());

        /// <summary>The loop's points, with the duplicates and the closing repeat of the first one left out.</summary>
        static List<Vec2> Dedup(Vec2[] loop)
        {
            // Consecutive points within 1e-9 collapse to the first one. Trailing points equal to
            // the first are then dropped, so a loop given closed or open ends up open.
            var pts = new List<Vec2>();
            foreach (var p in loop)
                if (pts.Count == 0 || (p - pts[pts.Count - 1]).Length > 1e-9) pts.Add(p);
            while (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length <= 1e-9) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        /// <summary>The loop's area — positive one way around, negative the other.</summary>
        public static double Area(Vec2[] l)
        {
            // Shoelace sum: the unit square (0,0),(1,0),(1,1),(0,1) gives 2, halved to +1, so
            // counter-clockwise is positive.
            double a = 0;
            for (int i = 0; i < l.Length; i++)
                a += l[i].X * l[(i + 1) % l.Length].Y - l[(i + 1) % l.Length].X * l[i].Y;
            return a / 2;
        }

        /// <summary>A point on the loop, nudged a hair inside it — at the middle of its longest edge, so tiny segments don't mislead the test.</summary>
        static Vec2 Probe(Vec2[] l)
        {
            // Picks the longest edge, the closing one included, because the index wraps modulo the
            // length.
            int i = 0;
            for (int k = 1; k < l.Length; k++)
                if ((l[(k + 1) % l.Length] - l[k]).Length > (l[(i + 1) % l.Length] - l[i]).Length) i = k;
            var a = l[i]; var b = l[(i + 1) % l.Length];
            var d = b - a;
            // (-d.Y, d.X) points to the left of the edge, which is inside for a positive-area loop
            // and outside otherwise, hence the sign choice below; the step is 1e-6 long.
            var nudge = new Vec2(-d.Y, d.X) * (1e-6 / Math.Max(1e-12, d.Length));
            var mid = (a + b) * 0.5;
            return Area(l) >= 0 ? mid + nudge : mid - nudge;
        }

        static bool Inside(Vec2[] l, Vec2 p)
        {
            // Even-odd ray test towards +X. The division runs only when the edge straddles p.Y, so
            // its two ends never have equal Y.
            bool inside = false;
            for (int i = 0, j = l.Length - 1; i < l.Length; j = i++)
                if ((l[i].Y > p.Y) != (l[j].Y > p.Y) && p.X < (l[j].X - l[i].X) * (p.Y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X) inside = !inside;
            return inside;
        }
    }
}
