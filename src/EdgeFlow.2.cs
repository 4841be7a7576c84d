using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace AdvancedSurfaceTools
{
    // Bends the pattern so its lines follow picked sides of the face outline: a smooth shift field is solved on a
    // square grid covering the outline and evaluated bilinearly.
    public sealed class EdgeFlow
    {
        double _x0, _y0, _h;
        int _nx, _ny;
        double[] _dx, _dy;
        double _period;

        // The outline's sides, split at its corners and numbered in a stable order.
        public static List<OutlineSide> Sides(FaceOutline outline)
        {
            var list = new List<OutlineSide>();
            if (outline == null || outline.IsEmpty) return list;

            for (int m = 0; m < outline.Loops.Count; m++)
            {
                var p = outline.Loops[m];
                var real = outline.Real[m];
                int n = p.Length;
                if (n < 2) continue;

                var corners = Corners(p, real);
                // With no corners the loop is a single side only when every segment is real
                // boundary; a loop that has any trimmed piece but no corner yields no side at all.
                if (corners.Count == 0)
                {
                    // a closed boundary with no corner at all (a circle): the whole loop is one side
                    if (real.All(r => r)) list.Add(Make(m, p.Concat(new[] { p[0] }).ToArray()));
                    continue;
                }
                for (int i = 0; i < corners.Count; i++)
                {
                    int a = corners[i], b = corners[(i + 1) % corners.Count];
                    // The piece from corner a is skipped when the segment leaving a is a trim, so
                    // trimmed pieces never become sides.
                    if (!real[a]) continue;                           // the short piece between two trims
                    var pts = new List<Vec2>();
                    // The walk wraps around the loop from a to b. When a equals b (a single
                    // corner) it goes all the way round and closes back at the start.
                    for (int j = a; ; j = (j + 1) % n)
                    {
                        pts.Add(p[j]);
                        if (pts.Count > 1 && j == b) break;          // reached the next corner
                        // This guards against an endless walk. After n+1 points the walk has
                        // passed every vertex once.
                        if (pts.Count > n + 1) break;
                    }
                    if (pts.Count >= 2) list.Add(Make(m, pts.ToArray()));
                }
            }
            // On a periodic body the same side can be found in more than one period: keep it once.
            if (outline.Period > 0)
            {
                // Midpoints are wrapped into one period and rounded to hundredths, so two copies
                // of a side count as one when they agree to 0.01 in both coordinates. The first
                // copy in list order is kept.
                var seen = new HashSet<(long, long)>();
                list = list.Where(s =>
                {
                    var p = outline.Wrap(s.Mid);
                    return seen.Add(((long)Math.Round(p.X * 100), (long)Math.Round(p.Y * 100)));
                }).ToList();
            }
            // Sides are numbered around each loop, starting from the side with the highest midpoint.
            var centre = list.GroupBy(s => s.Loop)
                             .ToDictionary(g => g.Key, g => new Vec2(
                                 g.SelectMany(s => s.Points).Average(q => q.X),
                                 g.SelectMany(s => s.Points).Average(q => q.Y)));                         // average of the loop's points
            // The start angle of each loop is taken at its side with the highest midpoint.
            // Atan2(X, Y) measures the angle from the +Y axis, so that side sits near angle 0 and
            // later sides follow clockwise.
            var start = list.GroupBy(s => s.Loop).ToDictionary(g => g.Key, g => Jet(g.First(s => s.Mid.Y == g.Max(t => t.Mid.Y))));
            double Jet(OutlineSide s) { var o = s.Mid - centre[s.Loop]; return Math.Atan2(o.X, o.Y); }
            // The angle is shifted into [0, 2π) from the loop's start. The -1e-9 tolerance keeps
            // the start side itself at 0 instead of near 2π.
            double Start(OutlineSide s) { var d = Jet(s) - start[s.Loop]; while (d < -1e-9) d += 2 * Math.PI; return d; }
            var loopLen = list.GroupBy(s => s.Loop).ToDictionary(g => g.Key, g => g.Sum(s => s.Length));
            // Numbering therefore runs longest loop first, then by loop index, then round the loop
            // from the top side. Numbers start at 1.
            list = list.OrderByDescending(s => loopLen[s.Loop])     // longest loop first
                       .ThenBy(s => s.Loop).ThenBy(Start)
                       .ToList();
            for (int i = 0; i < list.Count; i++) list[i].Number = i + 1;
            return list;
        }

        /// <summary>The boundary corners: the ends of trimmed-off pieces, sharp turns, and the ends or middle of runs
        /// where the outline bends strongly over a short length.</summary>
        internal static List<int> Corners(Vec2[] p, bool[] real)
        {
            int n = p.Length;
            var corner = new SortedSet<int>();

            // A corner is placed wherever the real/trim flag changes between consecutive vertices.
            // With a wrap at index 0, this happens before the n<3 early return, so even two-point
            // loops get these corners.
            for (int i = 0; i < n; i++) if (real[(i - 1 + n) % n] != real[i]) corner.Add(i);   // ends of a trimmed-off piece
            if (n < 3) return corner.ToList();

            // the turn at each vertex, the length of each segment, the perimeter and twice the enclosed area
            var turn = new double[n];
            var len = new double[n];
            double total = 0, area = 0;
            for (int i = 0; i < n; i++)
            {
                var a = p[i] - p[(i - 1 + n) % n]; var b = p[(i + 1) % n] - p[i];
                // This is the signed turn angle at vertex i, in (-π, π], from the cross and dot
                // products of the incoming and outgoing segments. Positive means a left turn.
                turn[i] = Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y);
                len[i] = b.Length; total += len[i];
                // This is the shoelace term, so after the loop area holds twice the signed
                // enclosed area.
                area += p[i].X * p[(i + 1) % n].Y - p[(i + 1) % n].X * p[i].Y;
            }
            double sharp = Math.PI / 6;                                  // corner: a 30 degree turn
            // thin is 0.8 × |2·area| / perimeter, a width-like scale. For a 10×10 square it is
            // 0.8×200/40 = 4. The window win is 1% of the perimeter, clamped to [0.5, 5]; a 40
            // perimeter gives 0.5.
            double thin = 0.8 * Math.Abs(area) / Math.Max(1e-9, total), win = Math.Max(0.5, Math.Min(5, 0.01 * total));

            // The turn accumulated over a short window centred on each vertex, and whether it is strong for its length.
            var smooth = new bool[n];
            for (int i = 0; i < n; i++)
            {
                double a = turn[i], dist = 0, back = 0, ahead = 0;
                // The turn is summed backwards while the accumulated segment length stays within
                // half the window, and dist records how far back the summed turns reach.
                for (int k = 1; k < n; k++) { back += len[(i - k + n) % n]; if (back > win / 2) break; a += turn[(i - k + n) % n]; dist = back; }
                double distBack = dist;
                for (int k = 1; k < n; k++) { ahead += len[(i + k - 1) % n]; if (ahead > win / 2) break; a += turn[(i + k) % n]; dist = distBack + ahead; }
                // A vertex is in a bending run if the windowed turn exceeds 30°, or if its
                // curvature (turn per length) exceeds 1/thin, so bends that are tight for the
                // shape's width count.
                smooth[i] = Math.Abs(a) > sharp || (dist > 1e-9 && Math.Abs(a) / dist > 1 / thin);
            }

            for (int i = 0; i < n; i++) if (Math.Abs(turn[i]) > sharp) corner.Add(i);

            // nearly all of the outline bends and nothing turns sharply: no further corners
            if (smooth.Count(s => s) > 0.9 * n && !turn.Any(t => Math.Abs(t) > sharp)) return corner.ToList();

            // Start from a vertex that is not in a bending run, so no run is split in two.
            int start = Array.FindIndex(smooth, s => !s);
            // Every vertex is in a bending run and some vertex is sharp, so the sharp corners
            // found above are kept and runs are not analysed.
            if (start < 0) return corner.ToList();
            for (int k = 0; k < n; k++)
            {
                int i = (start + k) % n;
                if (!smooth[i]) continue;
                var idx = new List<int>();
                // This inner loop advances the shared k past the run, so the outer loop resumes
                // after it. Because start is not smooth, no run straddles the wrap.
                for (; k < n && smooth[(start + k) % n]; k++) idx.Add((start + k) % n);
                double t = Math.Abs(idx.Sum(j => turn[j]));
                // 5π/6 is 150°. A run that turns this far in total gets corners at both ends, and
                // one that turns at least 60° with no sharp vertex gets a corner at its sharpest
                // vertex.
                if (t >= 5 * Math.PI / 6) { corner.Add(idx[0]); corner.Add(idx[idx.Count - 1]); }          // a wide turn: both ends of the run
                else if (t >= Math.PI / 3 && !idx.Any(j => Math.Abs(turn[j]) > sharp))                       // a moderate rounded turn: its sharpest vertex
                    corner.Add(idx.OrderByDescending(j => Math.Abs(turn[j])).First());
            }
            return corner.ToList();
        }

        static OutlineSide Make(int loop, Vec2[] pts)
        {
            double total = 0; for (int i = 1; i < pts.Length; i++) total += (pts[i] - pts[i - 1]).Length;
            var mid = pts[0]; double half = total / 2, reached = 0;
            for (int i = 1; i < pts.Length; i++)
            {
                double seg = (pts[i] - pts[i - 1]).Length;
                // The midpoint is the point at half the arc length, not the middle vertex. A
                // zero-length segment takes its start point, so there is no division by zero.
                if (reached + seg >= half) { mid = Vec2.Lerp(pts[i - 1], pts[i], seg < 1e-12 ? 0 : (half - reached) / seg); break; }
                reached += seg;
            }
            return new OutlineSide { Loop = loop, Points = pts, Mid = mid, Length = total };
        }

        // The side whose curve the point is nearest to - not nearest the midpoint, so a ring is found at a point on it.
        public static OutlineSide Nearest(IList<OutlineSide> sides, Vec2 p, out double distance)
        {
            // An empty side list returns null with the distance left at infinity.
            distance = double.PositiveInfinity; OutlineSide best = null;
            foreach (var s in sides)
                for (int i = 1; i < s.Points.Length; i++)
                {
                    double d = SegDist(p, s.Points[i - 1], s.Points[i]);
                    if (d < distance) { distance = d; best = s; }
                }
            return best;
        }

        // How far from a side a pick may be: at least 5, or a tenth of the outline's larger extent.
        public static double PickReach(FaceOutline outline)
        {
            return Math.Max(5.0, 0.1 * Math.Max(outline.Max.X - outline.Min.X, outline.Max.Y - outline.Min.Y));
        }

        static double SegDist(Vec2 p, Vec2 a, Vec2 b)
        {
            var ab = b - a; double l2 = ab.X * ab.X + ab.Y * ab.Y;
            // The projection parameter is clamped to [0,1] so the distance is to the segment, not
            // the infinite line. A degenerate segment measures to a.
            double t = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((p - a).X * ab.X + (p - a).Y * ab.Y) / l2));
            return (p - (a + ab * t)).Length;
        }

        // The line family a side is to follow: for an explicit angle the family whose local angle is closest to it,
        // otherwise the family whose direction runs most nearly along the side.
        public static LineFamily FamilyFor(OutlineSide side, EdgeLines lines, IList<LineFamily> families)
        {
            if (families == null || families.Count == 0) return null;
            if (lines != EdgeLines.Nominal)
            {
                // Any value other than the named angles maps to 135.
                int want = lines == EdgeLines.Along0 ? 0 : lines == EdgeLines.Along45 ? 45 : lines == EdgeLines.Along60 ? 60 : lines == EdgeLines.Along90 ? 90 : lines == EdgeLines.Along120 ? 120 : 135;
                // angular distance between line directions, modulo 180 degrees
                double H(double a) { double d = Math.Abs((a - want) % 180 + 180) % 180; return Math.Min(d, 180 - d); }
                return families.OrderBy(f => H(f.LocalAngle)).First();
            }
            var dir = side.Points[side.Points.Length - 1] - side.Points[0];
            // A closed side has equal ends. It falls back to the chord to its middle point, or to
            // +X if it has only two points.
            if (dir.Length < 1e-9) dir = side.Points.Length > 2 ? side.Points[side.Points.Length / 2] - side.Points[0] : new Vec2(1, 0);
            dir = dir.Normalized();
            // The absolute dot product ignores the sign of direction, so a family parallel to the
            // side scores 1 either way.
            return families.OrderByDescending(f => Math.Abs(f.Dir.X * dir.X + f.Dir.Y * dir.Y)).First();
        }

        public double MaxShift { get; private set; }

        /// <summary>
        /// The fold check may lower this below 1. Eval multiplies the shift and its derivatives by
        /// it.
        /// </summary>
        double _scale = 1;                          // applied at evaluation
        public double Scale { get { return _scale; } }

        public string Note { get; private set; }

        public List<OutlineSide> Followed { get; } = new List<OutlineSide>();

        // Where the fold check found the smallest Jacobian determinant.
        public Vec2 WorstAt;

        public const double CornerDeg = 30;
        /// <summary>
        /// These are static, so builds on different threads overwrite each other's values.
        /// </summary>
        public static string LastTimes, LastFactorKey;

        /// <summary>The most recently built flows, keyed by everything that went into them.</summary>
        static readonly List<(string Key, EdgeFlow Flow)> _cache = new List<(string, EdgeFlow)>();

        /// <summary>Factored matrices, keyed by the grid, the reach and the followed sides, so a change that only
        /// affects the right-hand side skips the factoring.</summary>
        static readonly List<(string Key, BandMatrix Matrix)> _factors = new List<(string Key, BandMatrix Matrix)>();

        public static EdgeFlow Build(FaceOutline outline, IList<FollowEdge> edges, IList<LineFamily> families, double reach, bool snap)
        {
            // The key identifies the outline by object identity, not by content, so an equal but
            // distinct outline misses the cache.
            var key = Key(outline, edges, families, reach, snap);
            lock (_cache)
            {
                int i = _cache.FindIndex(c => c.Key == key);
                // A cached hit returns the same instance, so callers share it, including its
                // Followed list. It may also be null when the build failed.
                if (i >= 0) return _cache[i].Flow;
            }
            var flow = BuildCore(outline, edges, families, reach, snap, 64, true);
            lock (_cache)
            {
                // Most recent entries go first and at most 8 are kept. Two threads can both miss
                // the cache and insert the same key; lookups take the first match.
                _cache.Insert(0, (key, flow));
                if (_cache.Count > 8) _cache.RemoveAt(_cache.Count - 1);
            }
            return flow;
        }

        static string Key(FaceOutline outline, IList<FollowEdge> edges, IList<LineFamily> families, double reach, bool snap)
        {
            var b = new StringBuilder();
            b.Append(RuntimeHelpers.GetHashCode(outline)).Append('|').Append(outline?.Period).Append('|').Append(reach.ToString("R")).Append('|').Append(snap).Append('|');
            // The "R" format round-trips doubles, so any change in a point, influence or spacing
            // yields a different key.
            foreach (var e in edges ?? new FollowEdge[0]) { b.Append(e.Enabled).Append(',').Append(e.Influence.ToString("R")).Append(',').Append(e.Lines).Append(','); foreach (var p in e.Points()) b.Append(p.X.ToString("R")).Append('/').Append(p.Y.ToString("R")).Append(','); b.Append(';'); }
            foreach (var f in families ?? new LineFamily[0]) b.Append(f.Normal.X.ToString("R")).Append(',').Append(f.Normal.Y.ToString("R")).Append(',').Append(f.Spacing.ToString("R")).Append(',').Append(f.Ref.ToString("R")).Append(',').Append(f.Snappable).Append(';');
            return b.ToString();
        }

        static EdgeFlow BuildCore(FaceOutline outline, IList<FollowEdge> edges, IList<LineFamily> families, double reach, bool snap, int cells, bool foldCheck)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var times = new StringBuilder();
            void Split(string what) { times.Append($"{what} {sw.Elapsed.TotalMilliseconds:0} ms, "); sw.Restart(); }
            var flow = new EdgeFlow();
            // Edges with zero influence are dropped. A negative influence survives here but is
            // clamped to 0 below, so it contributes samples with zero target.
            var wanted = (edges ?? new FollowEdge[0]).Where(e => e.Enabled && e.Influence != 0).ToList();
            if (outline == null || outline.IsEmpty || wanted.Count == 0 || families == null || families.Count == 0) return null;
            var sides = Sides(outline);
            if (sides.Count == 0) return null;

            double bw = outline.Max.X - outline.Min.X, bh = outline.Max.Y - outline.Min.Y, extent = Math.Max(bw, bh);
            // A reach of zero or less defaults to half the larger extent of the outline.
            if (reach <= 0) reach = extent / 2;
            double pitch = families.Max(f => f.Spacing);

            // The grid covers the outline plus a margin; on a periodic body it spans exactly one period across.
            flow._period = outline.Period;
            // The margin lets the field relax back to zero away from the outline. It is a quarter
            // of the extent, but at least two pattern pitches.
            double margin = Math.Max(0.25 * extent, 2 * pitch);
            double xa, xb;
            if (flow._period > 0)
            {
                xa = outline.PeriodStart; xb = outline.PeriodStart + outline.Period;
            }
            else { xa = outline.Min.X - margin; xb = outline.Max.X + margin; }
            double ya = outline.Min.Y - margin, yb = outline.Max.Y + margin;

            // Square cells; on a periodic body the column count is rounded so the cells tile the period exactly.
            flow._x0 = xa; flow._y0 = ya; flow._h = Math.Max(0.2, Math.Max(xb - xa, yb - ya) / cells);
            flow._nx = flow._period > 0
                ? Math.Max(8, (int)Math.Round((xb - xa) / flow._h))
                : (int)Math.Ceiling((xb - xa) / flow._h) + 1;
            // Rounding the column count changes h, so the row count must be computed after it.
            // Otherwise cells would not be square.
            if (flow._period > 0) flow._h = (xb - xa) / flow._nx;     // cells are square, so spacing h in both
            flow._ny = (int)Math.Ceiling((yb - ya) / flow._h) + 1;

            // The samples along each followed side: their cell, the position inside it, the line normal and the wanted shift.
            var key = new List<(int Cell, double Fx, double Fy, Vec2 Normal, double Target)>();
            var fk = new StringBuilder();
            // The factor key repeats the grid geometry and reach, then gets each followed side and
            // family normal appended. The right-hand side (targets, influence, snap) stays out of
            // it, so those changes reuse the factorisation.
            fk.Append(RuntimeHelpers.GetHashCode(outline)).Append('|').Append(xa.ToString("R")).Append('|').Append(ya.ToString("R")).Append('|').Append(flow._h.ToString("R")).Append('|').Append(flow._nx).Append('x').Append(flow._ny).Append('|').Append(flow._period.ToString("R")).Append('|').Append(reach.ToString("R")).Append('|');
            int missed = 0;
            foreach (var (fe, at) in wanted.SelectMany(e => e.Points().Select(at => (e, at))))
            {
                var side = Nearest(sides, at, out double gap);
                // A pick farther than PickReach from every side is counted and reported in Note
                // rather than failing the build.
                if (side == null || gap > PickReach(outline)) { missed++; continue; }       // no side near the picked point
                var fam = FamilyFor(side, fe.Lines, families);
                if (fam == null) continue;
                // A side may be added more than once if several picks land on it.
                flow.Followed.Add(side);
                fk.Append(side.Number).Append(':').Append(fam.Normal.X.ToString("0.#########")).Append(',').Append(fam.Normal.Y.ToString("0.#########")).Append(';');
                // Sampling at half a cell guarantees every cell the side crosses gets a sample.
                var pts = Resample(side.Points, flow._h / 2);
                double coord = pts.Average(q => fam.Normal.X * q.X + fam.Normal.Y * q.Y);
                // The target line is the side's mean offset along the normal. With snap it is
                // rounded to the nearest pattern line. For Ref 0, Spacing 5 and coord 12.4, the
                // target is 10.
                double target = snap && fam.Snappable && fam.Spacing > 0 ? fam.Ref + fam.Spacing * Math.Round((coord - fam.Ref) / fam.Spacing) : coord;

                // each sample is pulled along the family's normal onto the side's mean line (or the snapped line),
                // scaled by the edge's influence
                double cf = Math.Max(0, Math.Min(1, fe.Influence / 100));
                foreach (var q in pts)
                {
                    if (!flow.Cell(q, out int cell, out double fx, out double fy)) continue;
                    // Each sample's target is the signed normal distance to the target line,
                    // scaled by the influence fraction in [0,1].
                    key.Add((cell, fx, fy, fam.Normal, cf * (target - (fam.Normal.X * q.X + fam.Normal.Y * q.Y))));
                }
            }
            if (key.Count == 0) return null;
            int cells2 = flow._nx * flow._ny;
            double reachC = reach / flow._h;
            // The weights are scaled to cell units. A reach of 10 cells gives bendW 1e-4 and
            // strainW 1e-2, so a larger reach lets the shift spread farther.
            double bendW = 1.0 / (reachC * reachC * reachC * reachC), strainW = 1.0 / (reachC * reachC);
            var nbrs = new List<int>[cells2];
            for (int iy = 0; iy < flow._ny; iy++)
                for (int ix = 0; ix < flow._nx; ix++)
                {
                    int i = iy * flow._nx + ix;
                    var l = nbrs[i] = new List<int>(4);
                    // On a periodic grid, column 0 and column nx-1 are neighbours. Without a
                    // period, edge nodes simply have fewer neighbours.
                    if (ix > 0) l.Add(i - 1); else if (flow._period > 0) l.Add(i + flow._nx - 1);
                    if (ix < flow._nx - 1) l.Add(i + 1); else if (flow._period > 0) l.Add(i - flow._nx + 1);
                    if (iy > 0) l.Add(i - flow._nx);
                    if (iy < flow._ny - 1) l.Add(i + flow._nx);
                }
            // each sample's four surrounding grid points and their bilinear weights
            var keys = key.Select(k => { var (i0, fa, fb, n, t) = k; return (Cells(i0), Weights(fa, fb), n, t); }).ToArray();
            Split("sides + samples");

            // The unknowns are renumbered to keep the matrix band narrow: on a periodic strip the columns are interleaved
            // from both ends (0 2 4 ... 5 3 1) so the wrap-around neighbours stay close, and a wide flat grid is
            // numbered column by column.
            var per = new int[cells2];
            // This interleaving is used only when its band (4·ny+2) beats row-major numbering
            // (2·nx+2). The width chosen below must agree with this branch, or Add throws.
            if (flow._period > 0 && (4 * flow._ny + 2) < (2 * flow._nx + 2))
            {
                for (int iy = 0; iy < flow._ny; iy++)
                    for (int ix = 0; ix < flow._nx; ix++)
                    {
                        // The left half takes even slots and the right half takes odd slots from
                        // the far end. With nx = 6, columns 0..5 get slots 0 2 4 5 3 1.
                        int t = ix < (flow._nx + 1) / 2 ? 2 * ix : 2 * (flow._nx - 1 - ix) + 1;
                        per[iy * flow._nx + ix] = t * flow._ny + iy;
                    }
            }
            else if (flow._period <= 0 && flow._ny < flow._nx)
            {
                for (int iy = 0; iy < flow._ny; iy++)
                    for (int ix = 0; ix < flow._nx; ix++)
                        per[iy * flow._nx + ix] = ix * flow._ny + iy;
            }
            else for (int i = 0; i < cells2; i++) per[i] = i;
            int width = (flow._period > 0 && 4 * flow._ny + 2 < 2 * flow._nx + 2) || (flow._period <= 0 && flow._ny < flow._nx)
                ? (flow._period > 0 ? 4 * flow._ny + 2 : 2 * flow._ny + 2)
                : 2 * flow._nx + 2;
            // There are two unknowns (dx, dy) per node, interleaved, so the scalar band is twice
            // the node band plus one for the paired component.
            int dim = 2 * cells2, bw2 = 2 * width + 1;
            var fkey = fk.ToString();
            // A kept factorisation is reused when the grid, reach and followed sides are the same.
            BandMatrix M;
            lock (_factors)
            {
                // A miss yields a default tuple, whose Matrix is null.
                M = _factors.FirstOrDefault(f => f.Key == fkey).Matrix;
            }
            bool fresh = M == null;
            // When a factor is reused, assembly of the matrix is skipped entirely. Only rhs is
            // rebuilt, so the system matrix must depend only on what fkey records.
            if (fresh) M = new BandMatrix(dim, bw2);
            // bending (the squared grid Laplacian), stretching (the Laplacian) and a small pull towards zero
            for (int i = 0; i < cells2 && fresh; i++)
            {
                // a is row i of the graph Laplacian, with degree on the diagonal and -1 per
                // neighbour. On a 2-column periodic grid the same neighbour appears twice, giving
                // -2.
                var a = new Dictionary<int, double> { [i] = nbrs[i].Count };
                foreach (int j in nbrs[i]) a[j] = a.TryGetValue(j, out double w) ? w - 1 : -1;
                var ll = new Dictionary<int, double>();
                void Add(int j, double v) { ll[j] = ll.TryGetValue(j, out double w) ? w + v : v; }
                foreach (var kv in a)
                {
                    // ll is row i of the Laplacian squared, the bending term, built by applying
                    // the Laplacian again to each entry of a.
                    Add(kv.Key, kv.Value * nbrs[kv.Key].Count);
                    foreach (int k in nbrs[kv.Key]) Add(k, -kv.Value);
                }
                foreach (var kv in ll)
                {
                    // bendW on the diagonal is the small pull towards zero, which keeps nodes with
                    // no samples determined and the matrix positive definite.
                    double aj = a.TryGetValue(kv.Key, out double w) ? w : 0, A = kv.Value + strainW * aj + (kv.Key == i ? bendW : 0);
                    // The same scalar stencil applies to dx and dy separately. They couple only
                    // through the sample terms below.
                    for (int c = 0; c < 2; c++) M.Add(2 * per[i] + c, 2 * per[kv.Key] + c, A);
                }
            }
            var rhs = new double[dim];
            foreach (var (cl, fe, nrm, t) in keys)
            {
                for (int k = 0; k < 4; k++)
                {
                    int i = per[cl[k]];
                    // 2000 weights the sample fit against smoothness. Samples act only along the
                    // normal, so the tangential shift is left to the smoothing terms.
                    double wk = 2000 * fe[k] * t;
                    rhs[2 * i] += wk * nrm.X;
                    rhs[2 * i + 1] += wk * nrm.Y;
                    // The sample's matrix terms are added only on a fresh build. A reused factor
                    // already holds them, which is why the followed sides and normals are in fkey.
                    for (int j = 0; j < 4 && fresh; j++)
                    {
                        double wkj = 2000 * fe[k] * fe[j];
                        int jj = per[cl[j]];
                        M.Add(2 * i, 2 * jj, wkj * nrm.X * nrm.X);
                        M.Add(2 * i, 2 * jj + 1, wkj * nrm.X * nrm.Y);
                        M.Add(2 * i + 1, 2 * jj, wkj * nrm.Y * nrm.X);
                        M.Add(2 * i + 1, 2 * jj + 1, wkj * nrm.Y * nrm.Y);
                    }
                }
            }
            if (fresh)
            {
                // A failed factorisation returns null and is not cached.
                if (!M.Factor()) return null;
                // At most four factorisations are kept, newest first.
                lock (_factors) { _factors.Insert(0, (fkey, M)); if (_factors.Count > 4) _factors.RemoveAt(_factors.Count - 1); }
            }
            Split(fresh ? "assemble + factor" : "factor kept");
            LastFactorKey = fkey;
            var sol = M.Solve(rhs);
            Split("solve");
            flow._dx = new double[cells2]; flow._dy = new double[cells2];
            // The solution is permuted back from band order to grid order.
            for (int i = 0; i < cells2; i++) { flow._dx[i] = sol[2 * per[i]]; flow._dy[i] = sol[2 * per[i] + 1]; }
            if (!foldCheck) { return flow; }
            // The fold check looks only at cells inside the outline or within a line spacing of its edge.
            var watch = new bool[cells2];
            for (int iy = 0; iy + 1 < flow._ny; iy++)
                for (int ix = 0; ix + (flow._period > 0 ? 0 : 1) < flow._nx; ix++)
                {
                    var c = new Vec2(flow._x0 + (ix + 0.5) * flow._h, flow._y0 + (iy + 0.5) * flow._h);
                    watch[iy * flow._nx + ix] = outline.Contains(c) || outline.DistanceToEdge(c, pitch) < pitch;
                }
            // the smallest Jacobian determinant of the mapping with the field scaled by s
            double M1(double s)
            {
                double worst = double.PositiveInfinity;
                for (int iy = 0; iy + 1 < flow._ny; iy++)
                    for (int ix = 0; ix + (flow._period > 0 ? 0 : 1) < flow._nx; ix++)
                    {
                        if (!watch[iy * flow._nx + ix]) continue;
                        int i = iy * flow._nx + ix, j = iy * flow._nx + (ix + 1) % flow._nx, k = i + flow._nx, l = j + flow._nx;
                        // These are central-difference estimates over each cell of d(dx)/dx,
                        // d(dx)/dy, d(dy)/dx and d(dy)/dy, named ud, vd, xd, yd.
                        double ud = (flow._dx[j] - flow._dx[i] + flow._dx[l] - flow._dx[k]) / (2 * flow._h);
                        double vd = (flow._dx[k] - flow._dx[i] + flow._dx[l] - flow._dx[j]) / (2 * flow._h);
                        double xd = (flow._dy[j] - flow._dy[i] + flow._dy[l] - flow._dy[k]) / (2 * flow._h);
                        double yd = (flow._dy[k] - flow._dy[i] + flow._dy[l] - flow._dy[j]) / (2 * flow._h);
                        // This is the determinant of the identity plus s times the displacement
                        // gradient. Zero or less means the mapping folds there.
                        double Ni = (1 + s * ud) * (1 + s * yd) - s * vd * s * xd;
                        if (Ni < worst) { worst = Ni; flow.WorstAt = new Vec2(xa + (ix + 0.5) * flow._h, ya + (iy + 0.5) * flow._h); }
                    }
                // With no watched cell the check passes.
                return double.IsInfinity(worst) ? 1 : worst;
            }
            if (M1(1) < MinM)
            {
                double lo = 0, hi = 1;
                // The bisection is over s in [0,1]. It keeps lo as the largest tested scale whose
                // worst determinant stays at or above MinM, and 30 halvings give about 1e-9
                // precision.
                for (int it = 0; it < 30; it++) { double m = (lo + hi) / 2; if (M1(m) >= MinM) lo = m; else hi = m; }
                flow._scale = lo;
                flow.Note = $"the bending was reduced to {lo * 100:0} % so the pattern does not fold (lower an influence, or raise the reach)";
            }
            Split("fold check");
            LastTimes = times.ToString();
            // WorstAt holds the cell found in the last M1 call, at the final bisection scale and
            // not necessarily at lo.
            flow.MaxShift = flow._scale * Enumerable.Max(Enumerable.Range(0, cells2), i => Math.Sqrt(flow._dx[i] * flow._dx[i] + flow._dy[i] * flow._dy[i]));
            if (missed > 0) flow.Note = (flow.Note != null ? flow.Note + " · " : "") + $"{missed} follow edge(s) found no side near their point (pick the side again)";
            return flow;

            int[] Cells(int i)
            {
                int ix = i % flow._nx, iy = i / flow._nx;
                // On the top row or the last non-periodic column the neighbour is clamped to
                // itself, so the weights collapse onto existing nodes.
                int jx = flow._period > 0 ? (ix + 1) % flow._nx : Math.Min(ix + 1, flow._nx - 1), jy = Math.Min(iy + 1, flow._ny - 1);
                return new[] { iy * flow._nx + ix, iy * flow._nx + jx, jy * flow._nx + ix, jy * flow._nx + jx };
            }
        }

        // The polyline with extra points inserted so no step is longer than the given one.
        static List<Vec2> Resample(Vec2[] pts, double step)
        {
            var list = new List<Vec2> { pts[0] };
            for (int i = 1; i < pts.Length; i++)
            {
                var a = pts[i - 1]; var d = pts[i] - a;
                // Each segment is split into equal steps no longer than step. A 5-long segment
                // with step 2 gets 3 steps of 5/3.
                int count = Math.Max(1, (int)Math.Ceiling(d.Length / step));
                for (int k = 1; k <= count; k++) list.Add(a + d * ((double)k / count));
            }
            return list;
        }

        // The grid cell holding a point and the point's position inside it, clamped to the grid (wrapped across on a periodic body).
        bool Cell(Vec2 p, out int index, out double fx, out double fy)
        {
            double u = (p.X - _x0) / _h, v = (p.Y - _y0) / _h;
            // The periodic wrap uses modulo nx in cell units, so x values outside the period map
            // back inside it.
            if (_period > 0) { u %= _nx; if (u < 0) u += _nx; }
            else u = Math.Max(0, Math.Min(_nx - 1 - 1e-9, u));
            v = Math.Max(0, Math.Min(_ny - 1 - 1e-9, v));
            // The row is capped at ny-2 so the cell always has a row above it, and fy may reach
            // just below 1.
            int ix = Math.Min((int)u, _nx - 1), iy = Math.Min((int)v, _ny - 2);
            if (_ny < 2) iy = 0;
            fx = u - ix; fy = v - iy;
            index = iy * _nx + ix;
            // Points outside are clamped, never rejected, so this always returns true.
            return true;
        }

        // the weights by which the four surrounding grid points lend themselves to a point in a cell
        internal static double[] Weights(double fx, double fy) => new[] { (1 - fx) * (1 - fy), fx * (1 - fy), (1 - fx) * fy, fx * fy };

        sealed class BandMatrix
        {
            readonly int _n, _bw;
            /// <summary>
            /// Only the lower triangle is stored, with row i holding its diagonal and bw entries to
            /// the left. Add ignores upper entries, so callers rely on symmetry.
            /// </summary>
            readonly double[] _a;                  // (i, j) tril at i*(bw+1)+(i-j)
            public BandMatrix(int n, int bw) { _n = n; _bw = bw; _a = new double[(long)n * (bw + 1)]; }
            public void Add(int i, int j, double v) { if (j > i) return; int d = i - j; if (d > _bw) throw new InvalidOperationException("Follow edges: the grid's band is too narrow."); _a[(long)i * (_bw + 1) + d] += v; }
            double this[int i, int j] { get => _a[(long)i * (_bw + 1) + i - j]; set => _a[(long)i * (_bw + 1) + i - j] = value; }
            /// <summary>Cholesky factorisation in place. False if the matrix is not positive definite.</summary>
            public bool Factor()
            {
                for (int i = 0; i < _n; i++)
                {
                    int j0 = Math.Max(0, i - _bw);
                    for (int j = j0; j <= i; j++)
                    {
                        double s = this[i, j];
                        int k0 = Math.Max(j0, j - _bw);
                        long ri = (long)i * (_bw + 1), rj = (long)j * (_bw + 1);
                        // This is the dot product of rows i and j of L over their common band,
                        // from the row-major band layout.
                        for (int k = k0; k < j; k++) s -= _a[ri + i - k] * _a[rj + j - k];
                        if (j < i) this[i, j] = s / this[j, j];
                        else { if (s <= 1e-300) return false; this[i, i] = Math.Sqrt(s); }
                    }
                }
                return true;
            }
            public double[] Solve(double[] b)
            {
                var x = (double[])b.Clone();
                // This is forward substitution with L.
                for (int i = 0; i < _n; i++) { double s = x[i]; for (int k = Math.Max(0, i - _bw); k < i; k++) s -= this[i, k] * x[k]; x[i] = s / this[i, i]; }
                // This is back substitution with Lᵀ, reading L by its columns.
                for (int i = _n - 1; i >= 0; i--) { double s = x[i]; for (int k = i + 1; k <= Math.Min(_n - 1, i + _bw); k++) s -= this[k, i] * x[k]; x[i] = s / this[i, i]; }
                return x;
            }
        }

        // the smallest allowed Jacobian determinant before the bend is scaled down
        const double MinM = 0.25;

        // Bilinear evaluation of the scaled shift field and its derivatives, wrapping across on a periodic body.
        void Eval(Vec2 p, out Vec2 d, out Vec2 ddx, out Vec2 ddy)
        {
            Cell(p, out int i, out double fx, out double fy);
            int ix = i % _nx, iy = i / _nx;
            int r = iy * _nx + (_period > 0 ? (ix + 1) % _nx : Math.Min(ix + 1, _nx - 1));
            int u = Math.Min(iy + 1, _ny - 1) * _nx + ix;
            int ru = Math.Min(iy + 1, _ny - 1) * _nx + r % _nx;
            double Bi(double[] v) => v[i] * (1 - fx) * (1 - fy) + v[r] * fx * (1 - fy) + v[u] * (1 - fx) * fy + v[ru] * fx * fy;
            double Gx(double[] v) => ((v[r] - v[i]) * (1 - fy) + (v[ru] - v[u]) * fy) / _h;
            double Gy(double[] v) => ((v[u] - v[i]) * (1 - fx) + (v[ru] - v[r]) * fx) / _h;
            // The shift and its gradient are scaled together, so ToMapping's Newton step uses the
            // Jacobian of the scaled map.
            d = new Vec2(Bi(_dx), Bi(_dy)) * _scale;
            ddx = new Vec2(Gx(_dx), Gx(_dy)) * _scale;
            ddy = new Vec2(Gy(_dx), Gy(_dy)) * _scale;
        }

        public Vec2 ToDesign(Vec2 m) { Eval(m, out Vec2 d, out _, out _); return m + d; }

        /// <summary>Maps a design point back to the mapping, by Newton on the solved field (it is near the identity, so this converges in a few steps).</summary>
        public Vec2 ToMapping(Vec2 d)
        {
            Eval(d, out Vec2 d0, out _, out _);
            // The first guess subtracts the shift found at the design point itself. This is exact
            // when the field is constant.
            var m = d - d0;
            for (int it = 0; it < 30; it++)
            {
                Eval(m, out Vec2 dd, out var j1, out var j2);
                var e = m + dd - d;
                if (e.Length < 1e-10) break;
                // Newton step: solve the 2x2 Jacobian system for the correction
                double pa = 1 + j1.X, pb = j2.X, pc = j1.Y, pd = 1 + j2.Y;
                double det = pa * pd - pb * pc;
                // Near a fold the Jacobian is singular, so a plain fixed-point step is taken
                // instead.
                if (Math.Abs(det) < 1e-9) { m = m - e; continue; }
                var delta = new Vec2((pd * e.X - pb * e.Y) / det, (-pc * e.X + pa * e.Y) / det);
                m = m - delta;
            }
            return m;
        }
    }
}
