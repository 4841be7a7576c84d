/*
 * Turns chosen outline sides and guide curves into a displacement field that moves a line
 * pattern's rows onto them, then maps points between mapping space and design space with that
 * field. Build turns every input into a key string and returns a cached flow, or else runs
 * BuildCore. There, Sides and Corners split the outline into numbered sides, each follow point
 * picks its Nearest side, FamilyFor picks that side's line family, and resampled points become
 * weighted samples asking the family-normal offset to shift. The samples, a stiffness operator and
 * spacing terms form a symmetric banded system with two unknowns per grid node, which BandMatrix
 * factors by Cholesky; the factor is cached under a key that leaves out the shifts, and a fold
 * check then scales the result down if needed. ToDesign and ToMapping read the node displacements
 * by bilinear interpolation; both caches are static and locked, Draft is per thread, and LastTimes
 * and LastFactorKey hold whichever build finished last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A smooth displacement field over a face outline that bends the pattern's lines so that
    /// followed outline sides and guide curves sit on a row of their line family. The field is
    /// solved on a regular grid as a banded least-squares system and added to the identity.
    /// </summary>
    public sealed class EdgeFlow
    {
        /// <summary>How strongly a guide's weight fades towards its open ends (10^-fade at the end).</summary>
        public static double GuideEndFade = 6;
        /// <summary>The grid cells per side while Draft is set (otherwise 64).</summary>
        public static int DraftCells = 32;
        /// <summary>How much the across spacing of guided lines is held.</summary>
        public static double KeepSpacing = 1;

        /// <summary>Built flows by key, newest first (at most 8).</summary>
        private static readonly List<(string key, EdgeFlow flow)> _cache = new List<(string, EdgeFlow)>();
        /// <summary>Factored matrices by key, newest first (at most 4).</summary>
        private static readonly List<(string key, BandMatrix M)> _factors = new List<(string, BandMatrix)>();

        /// <summary>
        /// Turn angle, in degrees, above which a single vertex is a corner; Corners also uses it to
        /// tell sharp runs of vertices from smooth bends.
        /// </summary>
        public const double CornerDeg = 30;
        /// <summary>
        /// Each thread has its own value; Build reads it to pick DraftCells or 64 cells per side.
        /// </summary>
        [ThreadStatic]
        public static bool Draft;
        /// <summary>
        /// Timing text of the last build that reached the end of the fold check, one
        /// label-and-milliseconds item per stage; all threads share it, so concurrent builds
        /// overwrite each other.
        /// </summary>
        public static string LastTimes;
        /// <summary>
        /// Factor key of the last solve, whether its factor was built fresh or taken from the
        /// cache.
        /// </summary>
        public static string LastFactorKey;

        /// <summary>
        /// Grid origin: the position of node (0, 0), the lower-left corner of the grid including
        /// its margin.
        /// </summary>
        private double _x0;
        private double _y0;
        /// <summary>
        /// Node spacing, the same in x and y.
        /// </summary>
        private double _h;
        /// <summary>
        /// Node counts; node (ix, iy) is stored at iy * _nx + ix in _dx and _dy.
        /// </summary>
        private int _nx;
        private int _ny;
        /// <summary>
        /// Unscaled displacement of each node; Eval multiplies it by _scale when reading.
        /// </summary>
        private double[] _dx;
        private double[] _dy;
        /// <summary>
        /// Above zero, x wraps with this period, and column _nx - 1 neighbours column 0.
        /// </summary>
        private double _period;
        /// <summary>
        /// Centre of the cell with the smallest Jacobian in the last MinJacobian pass; during a
        /// bisection, that pass is the one at its last trial scale.
        /// </summary>
        public Vec2 WorstAt;

        /// <summary>The sides whose pattern was followed.</summary>
        public List<OutlineSide> Followed { get; } = new List<OutlineSide>();
        /// <summary>
        /// Factor in [0, 1] applied to every displacement read; the fold check lowers it from 1
        /// when the full field would fold.
        /// </summary>
        double _scale = 1;

        /// <summary>
        /// Longest node displacement times Scale, taken over the whole grid including its margin;
        /// it stays 0 when the fold check is skipped.
        /// </summary>
        public double MaxShift { get; private set; }
        public double Scale => _scale;
        /// <summary>
        /// User-facing text that joins the widened reach, the reduced scale and any missed follow
        /// points with " · "; null when none of these applies.
        /// </summary>
        public string Note { get; private set; }

        /// <summary>The four bilinear base weights at a cell offset (fx, fy).</summary>
        internal static double[] Blend(double fx, double fy)
        {
            // The weights sum to 1; for fx = 0.25 and fy = 0.5 they are 0.375, 0.125, 0.375,
            // 0.125, in the order in which Nodes returns the cell corners.
            return new double[]
            {
                (1 - fx) * (1 - fy), fx * (1 - fy), (1 - fx) * fy, fx * fy
            }; // bl, br, tl, tr in grid order
        }

        /// <summary>The sides of all outline loops: the runs between corners that start on a real
        /// edge, numbered from 1.</summary>
        public static List<OutlineSide> Sides(FaceOutline outline)
        {
            var sides = new List<OutlineSide>();
            // A null or empty outline has no sides.
            if (outline == null || outline.IsEmpty) return sides;
            for (int li = 0; li < outline.Loops.Count; li++)
            {
                var p = outline.Loops[li];
                var real = outline.Real[li];
                int n = p.Length;
                // A loop needs at least two points to hold a segment.
                if (n < 2) continue;
                var cor = Corners(p, real);
                // With no corner there is no point to split at, so the loop is either one whole
                // side or none.
                if (cor.Count == 0)
                {
                    // A whole closed real loop with no corner anywhere is one side.
                    if (real.All(r => r))
                        sides.Add(Make(li, p.Concat(new[] { p[0] }).ToArray()));
                    continue;
                }
                for (int i = 0; i < cor.Count; i++)
                {
                    // Each side runs from one corner to the next, and the last corner pairs with
                    // the first. Every change of the real flag is a corner, so all vertices from a
                    // up to the one before b share real[a], and one test drops the runs along
                    // non-real stretches.
                    int a = cor[i], b = cor[(i + 1) % cor.Count];
                    if (!real[a]) continue;
                    var run = new List<Vec2>();
                    // Walks forward with wrap-around and keeps both corner points; with a single
                    // corner, a equals b and the walk closes the whole loop in n + 1 points.
                    for (int j = a; ; j = (j + 1) % n)
                    {
                        run.Add(p[j]);
                        if (run.Count > 1 && j == b) break;
                        if (run.Count > n + 1) break; // degenerate: every point is a corner
                    }
                    if (run.Count >= 2) sides.Add(Make(li, run.ToArray()));
                }
            }
            // On a periodic outline the same side can appear on both sides of the seam; midpoints
            // are wrapped into one period and rounded to hundredths, and the first side with each
            // key is kept.
            if (outline.Period > 0) // keep one side per wrapped midpoint
            {
                var seen = new HashSet<(long, long)>();
                sides = sides.Where(s =>
                {
                    var k = outline.Wrap(s.Mid);
                    return seen.Add(((long)Math.Round(k.X * 100), (long)Math.Round(k.Y * 100)));
                }).ToList();
            }
            // Total side length per loop orders the loops. The centre is the mean of the loop's
            // side points, where a corner point shared by two sides counts twice.
            var loopLen = sides.GroupBy(s => s.Loop).ToDictionary(g => g.Key, g => g.Sum(s => s.Length));
            var centre = sides.GroupBy(s => s.Loop).ToDictionary(g => g.Key, g =>
            {
                var all = g.SelectMany(s => s.Points).ToList();
                return new Vec2(all.Average(q => q.X), all.Average(q => q.Y));
            });
            // Angle of a side's midpoint about its loop centre, measured from +Y turning towards
            // +X: an offset of (0, 1) gives 0 and (1, 0) gives π/2.
            double Theta(OutlineSide s)
            {
                var d = s.Mid - centre[s.Loop];
                return Math.Atan2(d.X, d.Y);
            }
            // Each loop's start: the side whose midpoint has the largest Y.
            var start = sides.GroupBy(s => s.Loop).ToDictionary(g => g.Key, g => Theta(g.OrderByDescending(s => s.Mid.Y).First()));
            // Theta relative to the loop's start side, moved into [0, 2π); the small tolerance
            // keeps the start side itself at about 0 rather than 2π.
            double Angle(OutlineSide s)
            {
                var t = Theta(s) - start[s.Loop];
                while (t < -1e-9) t += 2 * Math.PI;
                return t;
            }
            // Loops with the longest sides first; ties keep loop then angular order.
            sides = sides.OrderByDescending(s => loopLen[s.Loop])
                .ThenBy(s => s.Loop).ThenBy(Angle).ToList();
            // Numbers follow the final order and are written into the factor key, so a change in
            // side order changes which cached factor is reused.
            for (int i = 0; i < sides.Count; i++) sides[i].Number = i + 1;
            return sides;
        }

        /// <summary>The corner indices of a closed loop: vertices where the real flag changes,
        /// vertices turning more than CornerDeg, and the ends or the sharpest vertex of each run
        /// of strongly bent vertices.</summary>
        internal static List<int> Corners(Vec2[] p, bool[] real)
        {
            // Every change of the real flag is a corner, whatever the geometry; loops of fewer
            // than three points have no turning to measure.
            int n = p.Length;
            var corners = new SortedSet<int>();
            for (int i = 0; i < n; i++)
                if (real[(i - 1 + n) % n] != real[i]) corners.Add(i);
            if (n < 3) return corners.ToList();

            // turn[i] is the signed turning angle at vertex i in (−π, π], taken from the cross and
            // dot products of the incoming and outgoing edges. seg[i] is the edge from i to i + 1,
            // and area2 is twice the signed shoelace area.
            var turn = new double[n];
            var seg = new double[n];
            double length = 0, area2 = 0;
            for (int i = 0; i < n; i++)
            {
                var before = p[i] - p[(i - 1 + n) % n];
                var after = p[(i + 1) % n] - p[i];
                turn[i] = Math.Atan2(before.X * after.Y - before.Y * after.X, before.X * after.X + before.Y * after.Y);
                seg[i] = after.Length;
                length += seg[i];
                area2 += p[i].X * p[(i + 1) % n].Y - p[(i + 1) % n].X * p[i].Y;
            }
            // Twice the area divided by the perimeter equals R for a circle of radius R. A vertex
            // therefore counts as bent when it curves tighter than 0.8 of this equivalent radius,
            // so curvature alone marks no vertex of a circular loop as bent.
            double radius = Math.Abs(area2) / Math.Max(1e-9, length);
            double minRadius = 0.8 * radius;
            // Window for summing turns: 1 % of the perimeter, held between 0.5 and 5. A perimeter
            // of 200 gives 2, and a perimeter of 1000 gives 5.
            double span = Math.Max(0.5, Math.Min(5, 0.01 * length));
            double sharp = CornerDeg * Math.PI / 180;

            var bent = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Adds the turns of neighbours whose edges fit within span / 2 behind and ahead.
                // covered records the length actually spanned, so a lone vertex with long edges
                // has covered 0 and only the angle test applies to it.
                double sum = turn[i];
                double covered = 0, back = 0, ahead = 0;
                for (int k = 1; k < n; k++)
                {
                    back += seg[(i - k + n) % n];
                    if (back > span / 2) break;
                    sum += turn[(i - k + n) % n];
                    covered = back;
                }
                double behind = covered;
                for (int k = 1; k < n; k++)
                {
                    ahead += seg[(i + k - 1) % n];
                    if (ahead > span / 2) break;
                    sum += turn[(i + k) % n];
                    covered = behind + ahead;
                }
                // && binds tighter than ||: a vertex is bent when the absolute summed turn exceeds
                // CornerDeg, or when the turn per covered length exceeds 1 / minRadius.
                bent[i] = Math.Abs(sum) > sharp || covered > 1e-9 && Math.Abs(sum) / covered > 1 / minRadius;
            }

            // A single vertex turning more than CornerDeg is always a corner.
            for (int i = 0; i < n; i++)
                if (Math.Abs(turn[i]) > sharp) corners.Add(i);
            // When nearly the whole loop is bent and no vertex is sharp, the loop is one tight
            // smooth curve, and only the flag and sharp corners are kept.
            if (bent.Count(x => x) > 0.9 * n && !turn.Any(t => Math.Abs(t) > sharp))
                return corners.ToList();

            // Starting at an unbent vertex keeps each run of bent vertices whole across the index
            // wrap; an all-bent loop has no such start and stops here.
            int first = Array.FindIndex(bent, x => !x);
            if (first < 0) return corners.ToList();
            // The inner loop moves k past a whole run; the outer k++ then steps over the unbent
            // vertex that ended it.
            for (int k = 0; k < n; k++)
            {
                if (!bent[(first + k) % n]) continue;
                var run = new List<int>();
                for (; k < n && bent[(first + k) % n]; k++) run.Add((first + k) % n);
                // A run turning at least 150°, such as a rounded end, gets both of its ends as
                // corners. A run turning 60° to 150° with no sharp vertex, such as a rounded
                // corner, gets its sharpest vertex. Flatter runs add nothing.
                double total = Math.Abs(run.Sum(j => turn[j]));
                if (total >= 5 * Math.PI / 6)
                {
                    corners.Add(run[0]);
                    corners.Add(run[run.Count - 1]);
                }
                else if (total >= Math.PI / 3 && !run.Any(j => Math.Abs(turn[j]) > sharp))
                {
                    corners.Add(run.OrderByDescending(j => Math.Abs(turn[j])).First());
                }
            }
            return corners.ToList();
        }

        /// <summary>
        /// Builds a side record with its polyline length and the point halfway along it by arc
        /// length; for example, points (0,0), (4,0), (4,6) have length 10 and midpoint (4,1).
        /// </summary>
        private static OutlineSide Make(int loop, Vec2[] pts)
        {
            double length = 0;
            for (int i = 1; i < pts.Length; i++) length += (pts[i] - pts[i - 1]).Length;
            var mid = pts[0];
            double half = length / 2, walked = 0;
            for (int i = 1; i < pts.Length; i++)
            {
                double step = (pts[i] - pts[i - 1]).Length;
                if (walked + step >= half)
                {
                    // A zero-length step, which occurs where points repeat, would divide by zero,
                    // so the first point of that step is taken instead.
                    mid = Vec2.Lerp(pts[i - 1], pts[i], step < 1e-12 ? 0 : (half - walked) / step);
                    break;
                }
                walked += step;
            }
            return new OutlineSide { Loop = loop, Points = pts, Mid = mid, Length = length };
        }

        /// <summary>
        /// Measures p against every segment of every side; the closest side wins, and ties keep the
        /// earlier side. With no usable segment it returns null, and distance stays infinite.
        /// </summary>
        public static OutlineSide Nearest(IList<OutlineSide> sides, Vec2 p, out double distance)
        {
            distance = double.PositiveInfinity;
            OutlineSide best = null;
            foreach (var side in sides)
            {
                for (int i = 1; i < side.Points.Length; i++)
                {
                    double d = SegDist(p, side.Points[i - 1], side.Points[i]);
                    if (d < distance)
                    {
                        distance = d;
                        best = side;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// How far a picked point may lie from a side: 10 % of the larger outline extent, but at
        /// least 5. A 200-wide outline gives 20, and a 30-wide one gives 5.
        /// </summary>
        public static double PickReach(FaceOutline outline)
        {
            return Math.Max(5, 0.1 * Math.Max(outline.Max.X - outline.Min.X, outline.Max.Y - outline.Min.Y));
        }

        /// <summary>
        /// Projects p onto the segment and clamps the parameter to [0, 1], so the nearer end is
        /// used beyond the segment; a zero-length segment measures the distance to a.
        /// </summary>
        private static double SegDist(Vec2 p, Vec2 a, Vec2 b)
        {
            var ab = b - a;
            double len2 = ab.X * ab.X + ab.Y * ab.Y;
            double t = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((p - a).X * ab.X + (p - a).Y * ab.Y) / len2));
            return (p - (a + ab * t)).Length;
        }

        /// <summary>The line family a side bends: the one at the chosen angle, or in Auto the one
        /// running most nearly along the side.</summary>
        public static LineFamily FamilyFor(OutlineSide side, EdgeLines lines, IList<LineFamily> families)
        {
            if (families == null || families.Count == 0) return null;
            // A fixed angle picks the family whose LocalAngle is nearest to it modulo 180°; ties
            // keep the first family.
            if (lines != EdgeLines.Auto)
            {
                double want;
                switch (lines)
                {
                    case EdgeLines.Along120: want = 120; break;
                    case EdgeLines.Along90: want = 90; break;
                    case EdgeLines.Along60: want = 60; break;
                    case EdgeLines.Along45: want = 45; break;
                    case EdgeLines.Along0: want = 0; break;
                    default: want = 135; break;
                }
                double Off(double angle)
                {
                    // Folds the difference into [0, 180) and then down to at most 90°: LocalAngle
                    // 170 against 0 gives 10, and −30 against 45 gives 75.
                    double diff = Math.Abs(((angle - want) % 180 + 180) % 180);
                    return Math.Min(diff, 180 - diff);
                }
                return families.OrderBy(f => Off(f.LocalAngle)).First();
            }
            // Auto uses the side's chord as its direction. A closed side, whose chord is nearly
            // zero, uses the chord to its middle point instead, or the x axis if it has only two
            // points.
            var dir = side.Points[side.Points.Length - 1] - side.Points[0];
            if (dir.Length < 1e-9)
                dir = side.Points.Length > 2 ? side.Points[side.Points.Length / 2] - side.Points[0] : new Vec2(1, 0);
            dir = dir.Normalized();
            // The family whose Dir has the largest absolute dot product with the side direction,
            // ignoring sign, is the one whose lines run most nearly along the side.
            return families.OrderByDescending(f => Math.Abs(f.Dir.X * dir.X + f.Dir.Y * dir.Y)).First();
        }

        public static EdgeFlow Build(FaceOutline outline, IList<FollowEdge> edges, IList<LineFamily> families, double reach, bool snap, IList<FlowGuide> guides = null)
        {
            int cells = Draft ? DraftCells : 64;
            // The key holds the inputs' content, the outline by object identity, the guides and
            // the cell count. An equal outline in a new object therefore misses the cache, and
            // draft and full flows never share an entry.
            string key = Key(outline, edges, families, reach, snap) + GuideKey(guides) + "|" + cells;
            lock (_cache)
            {
                // A hit returns the stored flow, including a stored null, without moving it
                // forward, so eviction always drops the oldest insertion.
                int hit = _cache.FindIndex(c => c.key == key);
                if (hit >= 0) return _cache[hit].flow;
            }
            // The build runs outside the lock, so lookups by other threads go on meanwhile.
            var flow = BuildCore(outline, edges, families, reach, snap, cells, true, guides);
            lock (_cache)
            {
                _cache.Insert(0, (key, flow));
                if (_cache.Count > 8) _cache.RemoveAt(_cache.Count - 1);
            }
            return flow;
        }

        private static string GuideKey(IList<FlowGuide> guides)
        {
            if (guides == null || guides.Count == 0) return "";
            // Round-trip ("R") formatting gives each distinct double its own text. GuideEndFade is
            // included because it changes the guide weights and can be set at any time.
            var sb = new StringBuilder("|guides:").Append(GuideEndFade.ToString("R")).Append(':')
                .Append(KeepSpacing.ToString("R")).Append(':');
            foreach (var g in guides)
            {
                sb.Append(g.Influence.ToString("R")).Append(',').Append(g.Reach.ToString("R")).Append(',');
                foreach (var p in g.Points)
                    sb.Append(p.X.ToString("R")).Append('/').Append(p.Y.ToString("R")).Append(',');
                sb.Append(';');
            }
            return sb.ToString();
        }

        private static string Key(FaceOutline outline, IList<FollowEdge> edges, IList<LineFamily> families, double reach, bool snap)
        {
            var sb = new StringBuilder();
            // RuntimeHelpers.GetHashCode gives the object's identity hash, so the outline's
            // geometry is not in the text, while edge points and family parameters are written out
            // in full.
            sb.Append(RuntimeHelpers.GetHashCode(outline)).Append('|').Append(outline?.Period).Append('|')
                .Append(reach.ToString("R")).Append('|').Append(snap).Append('|');
            foreach (var e in edges ?? new FollowEdge[0])
            {
                sb.Append(e.Enabled).Append(',').Append(e.Influence.ToString("R")).Append(',').Append(e.Lines).Append(',');
                foreach (var p in e.Points())
                    sb.Append(p.X.ToString("R")).Append('/').Append(p.Y.ToString("R")).Append(',');
                sb.Append(';');
            }
            foreach (var f in families ?? new LineFamily[0])
            {
                sb.Append(f.Normal.X.ToString("R")).Append(',').Append(f.Normal.Y.ToString("R")).Append(',')
                    .Append(f.Spacing.ToString("R")).Append(',').Append(f.Ref.ToString("R")).Append(',')
                    .Append(f.Snappable).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when there is nothing to bend, when no sample lands or when the
        /// factorisation fails; with foldCheck false it returns the raw field at scale 1.
        /// </summary>
        private static EdgeFlow BuildCore(FaceOutline outline, IList<FollowEdge> edges, IList<LineFamily> families, double reach, bool snap, int cells, bool foldCheck, IList<FlowGuide> guides = null)
        {
            // A guide is used only if it has at least two points and a nonzero influence.
            guides = guides?.Where(g => g.Points != null && g.Points.Length >= 2 && g.Influence != 0).ToList() ?? new List<FlowGuide>();
            var sw = Stopwatch.StartNew();
            var times = new StringBuilder();
            // Each call appends the time since the previous call and restarts the watch, so every
            // label carries the time of the stage that just ended.
            void Mark(string what)
            {
                times.Append(string.Format("{0} {1:0} ms, ", what, sw.Elapsed.TotalMilliseconds));
                sw.Restart();
            }
            var flow = new EdgeFlow();
            var active = edges?.Where(e => e.Enabled && e.Influence != 0).ToList() ?? new List<FollowEdge>();
            // && binds tighter than ||: the result is null without an outline, without any
            // families, or with neither an active edge nor a guide.
            if (outline == null || outline.IsEmpty || active.Count == 0 && guides.Count == 0 || families == null || families.Count == 0)
                return null;
            var sides = active.Count > 0 ? Sides(outline) : new List<OutlineSide>();
            if (sides.Count == 0 && guides.Count == 0) return null;

            double size = Math.Max(outline.Max.X - outline.Min.X, outline.Max.Y - outline.Min.Y);
            // A non-positive reach defaults to half the larger extent. Guides raise it to their
            // largest reach, where a non-positive guide reach means the full extent, and with
            // guides only their reach replaces it. For example, with edges, extent 100, reach 0
            // and guide reaches 0 and 30, the reach becomes 100.
            if (reach <= 0) reach = size / 2;
            if (guides.Count > 0)
            {
                double guideReach = guides.Max(g => g.Reach <= 0 ? size : g.Reach);
                reach = active.Count > 0 ? Math.Max(reach, guideReach) : guideReach;
            }
            // The widest line spacing sets the margin and the width of the fold-check band.
            double spacing = families.Max(f => f.Spacing);

            // The grid
            flow._period = outline.Period;
            // The grid reaches past the outline on all sides by a quarter of its extent or two
            // spacings, whichever is larger; a periodic x range instead covers exactly one period.
            double margin = Math.Max(0.25 * size, 2 * spacing);
            double xa, xb;
            if (flow._period > 0)
            {
                xa = outline.PeriodStart;
                xb = outline.PeriodStart + outline.Period;
            }
            else
            {
                xa = outline.Min.X - margin;
                xb = outline.Max.X + margin;
            }
            double ya = outline.Min.Y - margin;
            double yb = outline.Max.Y + margin;
            // Node spacing is the larger grid range divided by the cell count, but at least 0.2.
            // For example, a 100 × 60 outline with spacing 5 has margin 25 and ranges 150 × 110,
            // giving h = 150 / 64 ≈ 2.34, nx = 65 and ny = 48.
            double h = Math.Max(0.2, Math.Max(xb - xa, yb - ya) / cells);
            int nx = flow._period > 0 ? Math.Max(8, (int)Math.Round((xb - xa) / h)) : (int)Math.Ceiling((xb - xa) / h) + 1;
            // For a period, the column count is rounded (at least 8) and h is reset so that
            // exactly nx cells tile the period; node nx would be node 0 again.
            if (flow._period > 0) h = (xb - xa) / nx;
            int ny = (int)Math.Ceiling((yb - ya) / h) + 1;
            flow._x0 = xa;
            flow._y0 = ya;
            flow._h = h;
            flow._nx = nx;
            flow._ny = ny;

            // Samples along followed sides and guides: each asks its family's normal offset to move by shift.
            var samples = new List<(int cell, double fx, double fy, Vec2 normal, double shift, double weight)>();
            // The factor key holds everything that shapes the matrix (the grid, the reach, which
            // sides use which normals, the guide points) but not the shifts. A change of influence
            // or snap target therefore reuses the factored matrix and only solves again.
            var keyText = new StringBuilder();
            keyText.Append(RuntimeHelpers.GetHashCode(outline)).Append('|').Append(xa.ToString("R")).Append('|')
                .Append(ya.ToString("R")).Append('|').Append(h.ToString("R")).Append('|').Append(nx).Append('x').Append(ny)
                .Append('|').Append(flow._period.ToString("R")).Append('|').Append(reach.ToString("R")).Append('|');
            int missed = 0;
            // Every point of every active edge picks its nearest side; a side picked by several
            // points is added to Followed and sampled once for each point.
            foreach (var (edge, at) in active.SelectMany(e => e.Points().Select(pt => (e, pt))))
            {
                var side = Nearest(sides, at, out double dist);
                // A point farther than PickReach from every side is counted and reported in Note
                // instead of being followed.
                if (side == null || dist > PickReach(outline))
                {
                    missed++;
                    continue;
                }
                var fam = FamilyFor(side, edge.Lines, families);
                if (fam == null) continue;
                flow.Followed.Add(side);
                keyText.Append(side.Number).Append(':').Append(fam.Normal.X.ToString("0.#########")).Append(',')
                    .Append(fam.Normal.Y.ToString("0.#########")).Append(';');
                // Sampling every half cell puts about two or more samples in each cell the side
                // crosses.
                var pts = Resample(side.Points, h / 2);
                // mean is the side's average offset across its family's lines. With snap it moves
                // to the nearest row Ref + k · Spacing; otherwise the side is only straightened
                // onto its mean. For example, Ref 0, Spacing 5 and mean 12.4 give target 10, and
                // at influence 50 a point at offset 13 asks for a shift of 0.5 · (10 − 13) = −1.5.
                double mean = pts.Average(q => fam.Normal.X * q.X + fam.Normal.Y * q.Y);
                double target = snap && fam.Snappable && fam.Spacing > 0
                    ? fam.Ref + fam.Spacing * Math.Round((mean - fam.Ref) / fam.Spacing)
                    : mean;
                // Influence is a percentage clamped to [0, 1]. A negative value gives zero shift
                // but still adds matrix terms, which hold the side in place.
                double influence = Math.Max(0, Math.Min(1, edge.Influence / 100));
                foreach (var q in pts)
                {
                    // Cell always succeeds and clamps points outside the grid onto its border
                    // cells.
                    if (flow.Cell(q, out int ci, out double fx, out double fy))
                        samples.Add((ci, fx, fy, fam.Normal, influence * (target - (fam.Normal.X * q.X + fam.Normal.Y * q.Y)), 1.0));
                }
            }

            // Distinct guide normals, counting parallel and antiparallel ones once, receive the
            // spacing terms below.
            var normals = new List<Vec2>();
            double maxGuideShift = 0;
            foreach (var guide in guides)
            {
                // A guide always uses the family whose lines run most nearly along it.
                var fam = FamilyFor(new OutlineSide { Number = -1, Points = guide.Points }, EdgeLines.Auto, families);
                if (fam == null) continue;
                keyText.Append("g:").Append(GuideEndFade.ToString("R")).Append('/')
                    .Append(KeepSpacing.ToString("R")).Append('/')
                    .Append(fam.Normal.X.ToString("0.#########")).Append(',')
                    .Append(fam.Normal.Y.ToString("0.#########")).Append(':');
                foreach (var q in guide.Points)
                    keyText.Append(q.X.ToString("R")).Append('/').Append(q.Y.ToString("R")).Append(',');
                keyText.Append(';');
                if (!normals.Any(o => Math.Abs(o.X * fam.Normal.X + o.Y * fam.Normal.Y) > 0.999))
                    normals.Add(fam.Normal);

                var pts = Resample(guide.Points, h / 2);
                double mean = pts.Average(q => fam.Normal.X * q.X + fam.Normal.Y * q.Y);
                // Guide rows are counted from Ref − RowShift, while followed sides use Ref.
                double origin = fam.Ref - fam.RowShift;
                double target = snap && fam.Snappable && fam.Spacing > 0
                    ? origin + fam.Spacing * Math.Round((mean - origin) / fam.Spacing)
                    : mean;
                double influence = Math.Max(0, Math.Min(1, guide.Influence / 100));
                // Cumulative arc length of the resampled guide; a guide that ends where it starts
                // is closed and never fades.
                var along = new double[pts.Count];
                for (int i = 1; i < pts.Count; i++) along[i] = along[i - 1] + (pts[i] - pts[i - 1]).Length;
                double total = along[along.Length - 1];
                bool closed = (pts[0] - pts[pts.Count - 1]).Length < 1e-9;
                // Fade length is 1.5 spacings or 6 cells, whichever is larger, but at most a third
                // of the guide.
                double fade = Math.Min(total / 3, Math.Max(1.5 * fam.Spacing, 6 * h));
                for (int i = 0; i < pts.Count; i++)
                {
                    var q = pts[i];
                    if (!flow.Cell(q, out int ci, out double fx, out double fy)) continue;
                    double shift = influence * (target - (fam.Normal.X * q.X + fam.Normal.Y * q.Y));
                    // t rises from 0 at either end to 1 one fade length inward, and weight =
                    // 10^(−GuideEndFade · (1 − t)). With fade 12 and GuideEndFade 6, a point 3
                    // from an end has t = 0.25 and weight 10^−4.5.
                    double t = closed || fade <= 0 ? 1 : Math.Min(1, Math.Min(along[i], total - along[i]) / fade);
                    double weight = Math.Pow(10, -GuideEndFade * (1 - t));
                    // Only points with weight above 0.03 count towards the largest shift, so
                    // nearly faded ends do not widen the reach.
                    if (weight > 0.03) maxGuideShift = Math.Max(maxGuideShift, Math.Abs(shift));
                    samples.Add((ci, fx, fy, fam.Normal, shift, weight));
                }
            }
            // Without a sample there is no constraint and no field.
            if (samples.Count == 0) return null;
            // The bending must spread over at least 2.5 times the largest guide shift. For
            // example, a shift of 8 with reach 15 widens the reach to 20, and Note records why.
            if (maxGuideShift > 0 && reach < 2.5 * maxGuideShift)
            {
                flow.Note = string.Format("Position: follow — the bending spreads {0:0.#} mm, not {1:0.#} mm (the curve leaves its row by {2:0.#} mm: less would fold the pattern)", 2.5 * maxGuideShift, reach, maxGuideShift);
                reach = 2.5 * maxGuideShift;
                keyText.Append("r:").Append(reach.ToString("R")).Append(';');
            }

            // Stiffness: squared Laplacian, Laplacian and anchor, scaled by the reach in cells.
            int count = nx * ny;
            // Stiffness is bi-Laplacian + membrane · Laplacian + anchor · identity. With anchor =
            // 1 / reachCells⁴, the field decays over about reachCells cells. For example, reach 20
            // at h 2.5 gives 8 cells, anchor 1/4096 and membrane 1/64.
            double reachCells = reach / h;
            double anchor = 1 / (reachCells * reachCells * reachCells * reachCells);
            double membrane = 1 / (reachCells * reachCells);
            // Guides raise the anchor to at least 3 · KeepSpacing / reachCells², which ties the
            // field harder to zero away from its samples.
            if (guides.Count > 0) anchor = Math.Max(anchor, 3 * KeepSpacing / (reachCells * reachCells));

            // Four-neighbour graph: x wraps when periodic, y never does, and border nodes simply
            // have fewer neighbours.
            var neighbours = new List<int>[count];
            for (int iy = 0; iy < ny; iy++)
            {
                for (int ix = 0; ix < nx; ix++)
                {
                    int c = iy * nx + ix;
                    var list = neighbours[c] = new List<int>(4);
                    if (ix > 0) list.Add(c - 1);
                    else if (flow._period > 0) list.Add(c + nx - 1);
                    if (ix < nx - 1) list.Add(c + 1);
                    else if (flow._period > 0) list.Add(c - nx + 1);
                    if (iy > 0) list.Add(c - nx);
                    if (iy < ny - 1) list.Add(c + nx);
                }
            }

            // The four nodes of a sample's cell, in Blend order. The right column wraps when
            // periodic, and both indices are clamped, so a grid one row or one column wide repeats
            // nodes.
            int[] Nodes(int i)
            {
                int cx = i % nx, cy = i / nx;
                int rx = flow._period > 0 ? (cx + 1) % nx : Math.Min(cx + 1, nx - 1);
                int uy = Math.Min(cy + 1, ny - 1);
                return new[] { cy * nx + cx, cy * nx + rx, uy * nx + cx, uy * nx + rx };
            }
            var rows = samples.Select(k => (nodes: Nodes(k.cell), blend: Blend(k.fx, k.fy), normal: k.normal, shift: k.shift, weight: k.weight)).ToArray();
            Mark("sides + samples");

            // Unknown ordering that keeps the band narrow.
            var order = new int[count];
            bool periodic = flow._period > 0;
            // Interleave puts the first half of the columns on even positions and the second half,
            // reversed, on odd ones, so the wrapped neighbours 0 and nx − 1 sit side by side. For
            // nx = 8 the columns run 0, 7, 1, 6, 2, 5, 3, 4, and no neighbours are more than two
            // positions apart.
            int Interleave(int ix) => ix >= (nx + 1) / 2 ? 2 * (nx - 1 - ix) + 1 : 2 * ix;
            int band;
            // Periodic grids use interleaved columns when their band 4 · ny + 2 is narrower than
            // row order's. Plain grids with fewer rows than columns use column order with band 2 ·
            // ny + 2, and all other grids keep row order with band 2 · nx + 2.
            if (periodic && 4 * ny + 2 < 2 * nx + 2)
            {
                for (int iy = 0; iy < ny; iy++)
                    for (int ix = 0; ix < nx; ix++)
                        order[iy * nx + ix] = Interleave(ix) * ny + iy;
                band = 4 * ny + 2;
            }
            else if (!periodic && ny < nx)
            {
                for (int iy = 0; iy < ny; iy++)
                    for (int ix = 0; ix < nx; ix++)
                        order[iy * nx + ix] = ix * ny + iy;
                band = 2 * ny + 2;
            }
            else
            {
                for (int i = 0; i < count; i++) order[i] = i;
                band = 2 * nx + 2;
            }
            // There are two unknowns per node; the band in unknowns is twice the node band plus
            // one, because a node's y unknown lies one place past its x unknown.
            int dim = 2 * count;
            int width = 2 * band + 1;
            string factorKey = keyText.ToString();

            BandMatrix matrix;
            // A cached factor with the same key skips assembly and factorisation; FirstOrDefault
            // on the tuple list yields a null M when nothing matches.
            lock (_factors) matrix = _factors.FirstOrDefault(f => f.key == factorKey).M;
            bool fresh = matrix == null;
            if (fresh) matrix = new BandMatrix(dim, width);

            for (int i = 0; i < count && fresh; i++)
            {
                var lap = new Dictionary<int, double>();
                lap[i] = neighbours[i].Count;
                foreach (int j in neighbours[i])
                    lap[j] = (lap.TryGetValue(j, out var had) ? had : 0) - 1;
                var biLap = new Dictionary<int, double>();
                foreach (var entry in lap)
                {
                    void Spread(int j, double v)
                    {
                        biLap[j] = (biLap.TryGetValue(j, out var old) ? old : 0) + entry.Value * v;
                    }
                    Spread(entry.Key, neighbours[entry.Key].Count);
                    foreach (int j in neighbours[entry.Key]) Spread(j, -1);
                }
                foreach (var term in biLap)
                {
                    double v = term.Value + membrane * (lap.TryGetValue(term.Key, out var l) ? l : 0) + (term.Key == i ? anchor : 0);
                    // The same scalar operator acts on the x and y displacements separately, with
                    // no coupling between them; only the lower-triangle adds are kept.
                    for (int d = 0; d < 2; d++)
                        matrix.Add(2 * order[i] + d, 2 * order[term.Key] + d, v);
                }
            }

            // Spacing terms, for each grid triangle (node, right neighbour, upper neighbour) and
            // each guide normal n. The weights −(n.x + n.y), n.x, n.y form h times the derivative
            // along n of the displacement's n-component, and the n·nᵀ blocks penalise its square,
            // so the lines of that family keep their spacing.
            if (fresh && normals.Count > 0)
            {
                for (int iy = 0; iy + 1 < ny; iy++)
                {
                    // A plain grid stops one column early; a periodic grid wraps the right
                    // neighbour to column 0.
                    for (int ix = 0; ix < nx - (!periodic ? 1 : 0); ix++)
                    {
                        int c0 = iy * nx + ix;
                        int c1 = iy * nx + (ix + 1) % nx;
                        int c2 = c0 + nx;
                        foreach (var nrm in normals)
                        {
                            int[] corner = { c0, c1, c2 };
                            double[] wts = { -(nrm.X + nrm.Y), nrm.X, nrm.Y };
                            for (int a = 0; a < 3; a++)
                            {
                                for (int b = 0; b < 3; b++)
                                {
                                    double v = KeepSpacing * wts[a] * wts[b];
                                    if (v == 0) continue;
                                    int ra = order[corner[a]];
                                    int rb = order[corner[b]];
                                    matrix.Add(2 * ra, 2 * rb, v * nrm.X * nrm.X);
                                    matrix.Add(2 * ra, 2 * rb + 1, v * nrm.X * nrm.Y);
                                    matrix.Add(2 * ra + 1, 2 * rb, v * nrm.Y * nrm.X);
                                    matrix.Add(2 * ra + 1, 2 * rb + 1, v * nrm.Y * nrm.Y);
                                }
                            }
                        }
                    }
                }
            }

            // Each sample is a least-squares row n · (Σ blend_a · d_a) = shift with weight 2000 ·
            // weight. Its right-hand side is always added, and its matrix part only when the
            // factor is new. Only the normal component is constrained, so lines may slide along
            // themselves.
            var rhs = new double[dim];
            foreach (var row in rows)
            {
                for (int a = 0; a < 4; a++)
                {
                    int ra = order[row.nodes[a]];
                    rhs[2 * ra] += 2000 * row.weight * row.blend[a] * row.shift * row.normal.X;
                    rhs[2 * ra + 1] += 2000 * row.weight * row.blend[a] * row.shift * row.normal.Y;
                    for (int b = 0; b < 4 && fresh; b++)
                    {
                        double v = 2000 * row.weight * row.blend[a] * row.blend[b];
                        int rb = order[row.nodes[b]];
                        matrix.Add(2 * ra, 2 * rb, v * row.normal.X * row.normal.X);
                        matrix.Add(2 * ra, 2 * rb + 1, v * row.normal.X * row.normal.Y);
                        matrix.Add(2 * ra + 1, 2 * rb, v * row.normal.Y * row.normal.X);
                        matrix.Add(2 * ra + 1, 2 * rb + 1, v * row.normal.Y * row.normal.Y);
                    }
                }
            }

            if (fresh)
            {
                Mark("assemble");
                // Cholesky fails only on a non-positive pivot; the partly overwritten matrix is
                // then dropped rather than cached, and the build yields null.
                if (!matrix.Factor()) return null;
                lock (_factors)
                {
                    // The four newest factors are kept; reusing a factor does not move it forward.
                    _factors.Insert(0, (factorKey, matrix));
                    if (_factors.Count > 4) _factors.RemoveAt(_factors.Count - 1);
                }
            }
            Mark(fresh ? "factor" : "factor kept");
            LastFactorKey = factorKey;
            // Solve only reads the factor, so a cached factor serves many right-hand sides.
            var solution = matrix.Solve(rhs);
            Mark("solve");
            flow._dx = new double[count];
            flow._dy = new double[count];
            // Maps the solution from solve positions back to grid indices.
            for (int i = 0; i < count; i++)
            {
                flow._dx[i] = solution[2 * order[i]];
                flow._dy[i] = solution[2 * order[i] + 1];
            }
            // Without the fold check, Scale stays 1, MaxShift stays 0 and LastTimes is unchanged.
            if (!foldCheck) return flow;

            // Fold check: the smallest Jacobian over cells inside or near the outline.
            var watch = new bool[count];
            for (int iy = 0; iy + 1 < ny; iy++)
            {
                for (int ix = 0; ix < nx - (!periodic ? 1 : 0); ix++)
                {
                    var centre = new Vec2(xa + (ix + 0.5) * h, ya + (iy + 0.5) * h);
                    watch[iy * nx + ix] = outline.Contains(centre) || outline.DistanceToEdge(centre, spacing) < spacing;
                }
            }
            // Smallest determinant of the map x + s · d over the watched cells, using derivatives
            // averaged over each cell's two edges in each direction. It is +∞ when no cell is
            // watched, and then no reduction takes place.
            double MinJacobian(double s)
            {
                double worst = double.PositiveInfinity;
                for (int cy = 0; cy + 1 < ny; cy++)
                {
                    for (int cx = 0; cx < nx - (!periodic ? 1 : 0); cx++)
                    {
                        if (!watch[cy * nx + cx]) continue;
                        int bl = cy * nx + cx;
                        int br = cy * nx + (cx + 1) % nx;
                        int tl = bl + nx;
                        int tr = br + nx;
                        double dxx = (flow._dx[br] - flow._dx[bl] + flow._dx[tr] - flow._dx[tl]) / (2 * h);
                        double dxy = (flow._dx[tl] - flow._dx[bl] + flow._dx[tr] - flow._dx[br]) / (2 * h);
                        double dyx = (flow._dy[br] - flow._dy[bl] + flow._dy[tr] - flow._dy[tl]) / (2 * h);
                        double dyy = (flow._dy[tl] - flow._dy[bl] + flow._dy[tr] - flow._dy[br]) / (2 * h);
                        double det = (1 + s * dxx) * (1 + s * dyy) - s * dxy * s * dyx;
                        if (det < worst)
                        {
                            worst = det;
                            flow.WorstAt = new Vec2(xa + (cx + 0.5) * h, ya + (cy + 0.5) * h);
                        }
                    }
                }
                return worst;
            }
            // Below 0.25 the field is scaled down. Thirty halvings narrow the scale to about 1e-9,
            // and lo always holds a scale that passed; lo = 0, the identity with determinant 1,
            // passes too. For example, a field whose only nonzero derivative is dxx = −0.8 gives
            // 0.2 at full scale and lo ≈ 0.9375, where 1 − 0.8 · 0.9375 = 0.25.
            if (MinJacobian(1) < 0.25)
            {
                double lo = 0, hi = 1;
                for (int it = 0; it < 30; it++)
                {
                    double mid = (lo + hi) / 2;
                    if (MinJacobian(mid) >= 0.25) lo = mid;
                    else hi = mid;
                }
                flow._scale = lo;
                flow.Note = (flow.Note != null ? flow.Note + " · " : "") + string.Format("the bending was reduced to {0:0} % so the pattern does not fold (lower an influence, or raise the reach)", lo * 100);
            }
            Mark("fold check");
            LastTimes = times.ToString();
            flow.MaxShift = flow._scale * Enumerable.Range(0, count).Max(i => Math.Sqrt(flow._dx[i] * flow._dx[i] + flow._dy[i] * flow._dy[i]));
            if (missed > 0)
                flow.Note = (flow.Note != null ? flow.Note + " · " : "") + string.Format("{0} follow edge(s) found no side near their point (pick the side again)", missed);
            return flow;
        }

        /// <summary>
        /// Keeps every input point and splits each segment into equal parts no longer than step. A
        /// 5-long segment with step 2 gets three parts of about 1.67, and a repeated point yields
        /// one duplicate.
        /// </summary>
        private static List<Vec2> Resample(Vec2[] pts, double step)
        {
            var result = new List<Vec2> { pts[0] };
            for (int i = 1; i < pts.Length; i++)
            {
                var from = pts[i - 1];
                var d = pts[i] - from;
                int parts = Math.Max(1, (int)Math.Ceiling(d.Length / step));
                for (int k = 1; k <= parts; k++)
                    result.Add(from + d * ((double)k / parts));
            }
            return result;
        }

        /// <summary>
        /// Finds the grid coordinates of p in cells. When periodic, x wraps modulo _nx; otherwise
        /// both axes clamp, so points outside the grid take the border value. iy stops at _ny − 2
        /// so the cell has an upper row. With _x0 = 0 and _h = 2, x = 5 gives column 2 and fx =
        /// 0.5. It always returns true.
        /// </summary>
        private bool Cell(Vec2 p, out int index, out double fx, out double fy)
        {
            double gx = (p.X - _x0) / _h;
            double gy = (p.Y - _y0) / _h;
            if (_period > 0)
            {
                // C# % keeps the sign of the dividend, so a negative remainder is moved up: gx =
                // −1 with 8 columns becomes 7.
                gx %= _nx;
                if (gx < 0) gx += _nx;
            }
            else
            {
                gx = Math.Max(0, Math.Min(_nx - 1 - 1e-9, gx));
            }
            gy = Math.Max(0, Math.Min(_ny - 1 - 1e-9, gy));
            int ix = Math.Min((int)gx, _nx - 1);
            int iy = Math.Min((int)gy, _ny - 2);
            if (_ny < 2) iy = 0;
            fx = gx - ix;
            fy = gy - iy;
            index = iy * _nx + ix;
            return true;
        }

        /// <summary>
        /// Bilinear value of the node displacements at p, with its x and y derivatives (the exact
        /// derivatives of that bilinear patch), all multiplied by _scale.
        /// </summary>
        private void Eval(Vec2 p, out Vec2 d, out Vec2 ddx, out Vec2 ddy)
        {
            Cell(p, out int i, out double fx, out double fy);
            int ix = i % _nx;
            int iy = i / _nx;
            int r = iy * _nx + (_period > 0 ? (ix + 1) % _nx : Math.Min(ix + 1, _nx - 1));
            int u = Math.Min(iy + 1, _ny - 1) * _nx + ix;
            // r already holds a full index; r % _nx recovers its column for the upper row.
            int ru = Math.Min(iy + 1, _ny - 1) * _nx + r % _nx;
            double Bi(double[] v) => v[i] * (1 - fx) * (1 - fy) + v[r] * fx * (1 - fy) + v[u] * (1 - fx) * fy + v[ru] * fx * fy;
            double Gx(double[] v) => ((v[r] - v[i]) * (1 - fy) + (v[ru] - v[u]) * fy) / _h;
            double Gy(double[] v) => ((v[u] - v[i]) * (1 - fx) + (v[ru] - v[r]) * fx) / _h;
            d = new Vec2(Bi(_dx), Bi(_dy)) * _scale;
            ddx = new Vec2(Gx(_dx), Gx(_dy)) * _scale;
            ddy = new Vec2(Gy(_dx), Gy(_dy)) * _scale;
        }

        /// <summary>
        /// Moves a mapping point to design space by adding the scaled displacement found at that
        /// mapping point.
        /// </summary>
        public Vec2 ToDesign(Vec2 m)
        {
            Eval(m, out var d, out _, out _);
            return m + d;
        }

        /// <summary>The mapping point whose design point is d (Newton iteration on ToDesign).</summary>
        public Vec2 ToMapping(Vec2 d)
        {
            // Starts from d − D(d), the first-order inverse, then takes Newton steps on m + D(m) −
            // d = 0. Each step solves the 2 × 2 Jacobian [[1 + ∂Dx/∂x, ∂Dx/∂y], [∂Dy/∂x, 1 +
            // ∂Dy/∂y]] by Cramer's rule.
            Eval(d, out var first, out _, out _);
            var m = d - first;
            for (int it = 0; it < 30; it++)
            {
                Eval(m, out var shift, out var gx, out var gy);
                var res = m + shift - d;
                // Stops once the residual is below 1e-10; otherwise, after 30 steps, the last
                // estimate is returned even if it has not converged.
                if (res.Length < 1e-10) break;
                double a = 1 + gx.X;
                double b = gy.X;
                double c = gx.Y;
                double e = 1 + gy.Y;
                double det = a * e - b * c;
                // A nearly singular Jacobian falls back to a plain fixed-point step.
                if (Math.Abs(det) < 1e-9)
                    m -= res;
                else
                    m -= new Vec2((e * res.X - b * res.Y) / det, (-c * res.X + a * res.Y) / det);
            }
            return m;
        }

        /// <summary>A symmetric band matrix (lower half stored by row) with an in-place Cholesky
        /// factorisation.</summary>
        private sealed class BandMatrix
        {
            /// <summary>
            /// Row i stores the entries (i, i − off) for off = 0 … _bw at _a[i · (_bw + 1) + off],
            /// so a row's diagonal comes first. The size is computed as a long because n · (bw + 1)
            /// can exceed the int range.
            /// </summary>
            private readonly int _n;
            private readonly int _bw;
            private readonly double[] _a;

            public BandMatrix(int n, int bw)
            {
                _n = n;
                _bw = bw;
                _a = new double[(long)n * (bw + 1)];
            }

            public void Add(int i, int j, double v)
            {
                // Upper-triangle adds are ignored; callers add both halves of each symmetric pair,
                // so each stored entry is added once.
                if (j > i) return;
                int off = i - j;
                // An entry beyond the band means the unknown ordering placed coupled nodes too far
                // apart.
                if (off > _bw) throw new InvalidOperationException("Follow edges: the grid's band is too narrow.");
                _a[(long)i * (_bw + 1) + off] += v;
            }

            private double this[int i, int j]
            {
                get => _a[(long)i * (_bw + 1) + (i - j)];
                set => _a[(long)i * (_bw + 1) + (i - j)] = value;
            }

            /// <summary>
            /// Row-oriented Cholesky A = L Lᵀ that overwrites the stored lower half. L[row, col] =
            /// (A[row, col] − Σ L[row, k] L[col, k]) / L[col, col], summed over the shared columns
            /// k in the band, and the diagonal takes the square root.
            /// </summary>
            public bool Factor()
            {
                var a = _a;
                int stride = _bw + 1;
                // When int indices would overflow, the same algorithm runs with long indices
                // instead.
                if ((long)_n * stride > int.MaxValue) return FactorLarge();
                for (int row = 0; row < _n; row++)
                {
                    int first = Math.Max(0, row - _bw);
                    int rowBase = row * stride;
                    for (int col = first; col <= row; col++)
                    {
                        int colBase = col * stride;
                        double sum = a[rowBase + (row - col)];
                        int from = Math.Max(first, col - _bw);
                        int len = col - from;
                        // Both indices start at column col − 1 and move towards lower columns,
                        // since offsets grow as columns fall; len counts the columns that both
                        // rows hold.
                        int ri = rowBase + (row - col) + 1;
                        int ci = colBase + 1;
                        // The dot product is split into four accumulators over consecutive
                        // columns, so its rounding can differ slightly from FactorLarge's single
                        // running sum.
                        double s0 = 0, s1 = 0, s2 = 0, s3 = 0;
                        int k = 0;
                        for (; k + 4 <= len; k += 4)
                        {
                            s0 += a[ri + k] * a[ci + k];
                            s1 += a[ri + k + 1] * a[ci + k + 1];
                            s2 += a[ri + k + 2] * a[ci + k + 2];
                            s3 += a[ri + k + 3] * a[ci + k + 3];
                        }
                        for (; k < len; k++) s0 += a[ri + k] * a[ci + k];
                        sum -= s0 + s1 + (s2 + s3);
                        if (col < row)
                        {
                            a[rowBase + (row - col)] = sum / a[colBase];
                        }
                        else
                        {
                            // A non-positive pivot means the matrix is not positive definite; the
                            // factor is abandoned, with the rows done so far already overwritten.
                            if (sum <= 1e-300) return false;
                            a[rowBase] = Math.Sqrt(sum);
                        }
                    }
                }
                return true;
            }

            private bool FactorLarge()
            {
                for (int row = 0; row < _n; row++)
                {
                    int first = Math.Max(0, row - _bw);
                    for (int col = first; col <= row; col++)
                    {
                        double sum = this[row, col];
                        int from = Math.Max(first, col - _bw);
                        long rowBase = (long)row * (_bw + 1);
                        long colBase = (long)col * (_bw + 1);
                        for (int k = from; k < col; k++)
                            sum -= _a[rowBase + (row - k)] * _a[colBase + (col - k)];
                        if (col < row)
                        {
                            this[row, col] = sum / this[col, col];
                        }
                        else
                        {
                            if (sum <= 1e-300) return false;
                            this[row, row] = Math.Sqrt(sum);
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Forward substitution with L, then back substitution with Lᵀ, read as L[k, i] for k
            /// below i within the band. b is copied, and the factor is only read.
            /// </summary>
            public double[] Solve(double[] b)
            {
                var x = (double[])b.Clone();
                for (int i = 0; i < _n; i++)
                {
                    double sum = x[i];
                    for (int k = Math.Max(0, i - _bw); k < i; k++) sum -= this[i, k] * x[k];
                    x[i] = sum / this[i, i];
                }
                for (int i = _n - 1; i >= 0; i--)
                {
                    double sum = x[i];
                    for (int k = i + 1; k <= Math.Min(_n - 1, i + _bw); k++) sum -= this[k, i] * x[k];
                    x[i] = sum / this[i, i];
                }
                return x;
            }
        }
    }
}
