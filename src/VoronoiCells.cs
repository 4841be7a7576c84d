/*
 * Builds Voronoi cell tilings from seed points on a flat parameter plane. Generate, Sunflower,
 * Graded and OfPoints each lay out seeds tagged with indices (I, J) and pass them to FromSeeds.
 * FromSeeds buckets the seeds, clips a large square around each seed by neighbouring bisectors
 * through Clip, and rebuilds every corner with Circumcentre. It then fuses near-coincident corners
 * across all cells in CollapseShortEdges. Disc supplies jitter that is repeatable for the same
 * column, row and seed, NearestPoints measures spacing for OfPoints, and Inset separately shrinks
 * and rounds one finished cell's corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // Voronoi cell tilings on a flat parameter plane. Each cell is the exact intersection of the half-planes closer to its
    // seed than to the neighbouring seeds, so the cells tile with no holes or overlaps, and the seams are perpendicular
    // bisectors.
    public static class VoronoiCells
    {
        // Ratio of the cell size to the sunflower spiral's radial scale.
        public const double VogelFactor = 1.68;

        // A hexagonal lattice of seeds, each jittered within a disc of up to 0.45 of the cell size; with around > 0 the
        // jitter repeats every that many columns, so the pattern closes around a cylinder.
        public static List<VoronoiCell> Generate(double size, double randomness, int seed, double x0, double x1, double y0,
            double y1, int around = 0)
        {
            // Vertical distance between hexagonal rows; for size 10 it is about 8.66.
            double rowH = size * Math.Sqrt(3) / 2;
            // Randomness is clamped to [0, 1], so for size 10 the jitter radius never exceeds 4.5.
            double amp = 0.45 * size * Math.Max(0, Math.Min(1, randomness));
            // Rows and columns extend beyond the bounds so that seeds just outside still cut the
            // border cells. With x0 = 0, x1 = 100 and size 10, i runs from -3 to 13.
            int j0 = (int)Math.Floor(y0 / rowH) - 2, j1 = (int)Math.Ceiling(y1 / rowH) + 2;
            int i0 = (int)Math.Floor(x0 / size) - 3, i1 = (int)Math.Ceiling(x1 / size) + 3;
            // The cast to long makes the product form in 64 bits, so a huge range reaches the
            // limit check instead of wrapping.
            long candidates = (long)(i1 - i0 + 1) * (j1 - j0 + 1);
            if (candidates > 400_000)
                throw new InvalidOperationException($"Too many Voronoi cells ({candidates:N0}): increase the cell size.");
            var seeds = new List<(Vec2 p, int i, int j)>();
            for (int j = j0; j <= j1; j++)
            {
                // C# % keeps the sign of the dividend (-1 % 2 is -1), so the extra +2 and % 2 make
                // negative rows alternate like positive ones.
                double rx = ((j % 2 + 2) % 2) == 1 ? size / 2 : 0;     // the lattice just offsets every other row
                for (int i = i0; i <= i1; i++)
                {
                    var c = new Vec2(i * size + rx, j * rowH);
                    // With around = 12, column -3 maps to 9, so both draw the same jitter.
                    int col = around > 0 ? ((i % around) + around) % around : i;
                    // The jitter depends only on column, row and seed, so equal inputs always
                    // reproduce the same layout.
                    var d = Disc(col, j, seed);
                    seeds.Add((c + new Vec2(d.Item1, d.Item2) * amp, i, j));
                }
            }
            // Size serves both as the bucket width and as the reach for neighbour search in
            // FromSeeds.
            return FromSeeds(seeds, size, x0, x1, y0, y1);
        }

        // Vogel's spiral: seed n sits at radius c·√(n+½) and at n times the golden angle.
        public static List<VoronoiCell> Sunflower(double size, double reach)
        {
            // For size 1.68 the radial scale c is 1.
            double c = size / VogelFactor;
            // Inverts r = c·√n to cover reach plus three cells. For reach 10 and size 1.68, (10 +
            // 5.04)² ≈ 226.2 gives 227 seeds.
            int count = (int)Math.Ceiling(Math.Pow((reach + 3 * size) / c, 2));
            if (count > 400_000)
                throw new InvalidOperationException($"Too many sunflower cells ({count:N0}): increase the cell size.");
            var seeds = new List<(Vec2 p, int i, int j)>(count);
            for (int n = 0; n < count; n++)
            {
                // Radius squared grows by c² per seed, so each seed claims an annulus of equal
                // area π·c².
                double r = c * Math.Sqrt(n + 0.5), a = n * GoldenAngle;
                seeds.Add((new Vec2(r * Math.Cos(a), r * Math.Sin(a)), n, 0));
            }
            // The bounds are a square of half-width reach centred on the origin, where the spiral
            // starts.
            return FromSeeds(seeds, size, -reach, reach, -reach, reach);
        }

        // Rows of seeds whose spacing follows spacing(y): each row sits a hexagonal row height (taken at the midpoint) from
        // the last, odd rows are offset by half a step, and with a period each row holds a whole number of cells around it.
        public static List<VoronoiCell> Graded(Func<double, double> spacing, double randomness, int seed, double x0, double x1,
            double y0, double y1, double period = 0, Vec2 origin = default(Vec2))
        {
            // The floor keeps a zero or negative spacing from producing zero-length steps, which
            // would never leave the row loop.
            double flo(double y) => Math.Max(0.001, spacing(y));
            // Here amp is only a fraction; each row scales it by its own spacing.
            double amp = 0.45 * Math.Max(0, Math.Min(1, randomness));
            double rowFactor = Math.Sqrt(3) / 2;
            var lines = new List<(int i, double y, double h)> { (0, origin.Y, flo(origin.Y)) };
            // The first pass walks upward (sign 1); sign then drops to -1 for the downward pass
            // and to -3, which ends the loop.
            for (int sign = 1; sign >= -1; sign -= 2)
            {
                // Both passes start from the origin row, which was added once before the loop.
                double f = origin.Y;
                for (int i = sign; ; i += sign)
                {
                    double lh = flo(f);
                    // The step uses the spacing halfway along the step, estimated from the current
                    // row's spacing. With a constant spacing of 10, each step is about 8.66.
                    f += sign * flo(f + sign * lh * rowFactor / 2) * rowFactor;
                    // A row is added only while it lies within three of its own spacings past the
                    // bound on the side being walked.
                    if (sign > 0 ? f > y1 + 3 * flo(f) : f < y0 - 3 * flo(f)) break;
                    if (lines.Count > 100_000) throw new InvalidOperationException("Too many Voronoi rows: increase the cell size.");
                    lines.Add((i, f, flo(f)));
                }
            }
            // rows more than three spacings outside the bounds can't reach them
            lines.RemoveAll(r => r.y < y0 - 3 * r.h || r.y > y1 + 3 * r.h);
            if (lines.Count == 0) return new List<VoronoiCell>();
            // The widest row spacing sets the bucket size and margin, so narrow rows still find
            // neighbours from wide ones.
            double reach = lines.Max(r => r.h);
            var seeds = new List<(Vec2 p, int i, int j)>();
            foreach (var ln in lines)
            {
                // With period 100 and spacing 9, round(11.1) gives 11 cells around, so the step
                // becomes 9.09. At least 3 cells are always used.
                int period_ = period > 0 ? Math.Max(3, (int)Math.Round(period / ln.h)) : 0;
                double step = period_ > 0 ? period / period_ : ln.h;
                double off = (ln.i & 1) != 0 ? step / 2 : 0;            // odd rows sit half a step over
                // The column range covers the bounds plus three reaches, measured from origin.X
                // and the row's offset.
                int a0 = (int)Math.Floor((x0 - 3 * reach - origin.X - off) / step);
                int a1 = (int)Math.Ceiling((x1 + 3 * reach - origin.X - off) / step);
                if (seeds.Count + (a1 - a0 + 1) > 400_000)
                    throw new InvalidOperationException("Too many Voronoi cells: increase the cell size.");
                for (int a = a0; a <= a1; a++)
                {
                    // Wrapped columns repeat their jitter every period_ cells, so the ends of the
                    // period match.
                    int col = period_ > 0 ? ((a % period_) + period_) % period_ : a;
                    var d = Disc(col, ln.i, seed);
                    // Jitter scales with the row's own spacing, so small cells get proportionally
                    // small jitter.
                    seeds.Add((new Vec2(origin.X + off + a * step + d.Item1 * amp * ln.h,
                                        ln.y + d.Item2 * amp * ln.h), col, ln.i));
                }
            }
            // The collapse threshold is 6% of the spacing at the edge midpoint, so it follows the
            // grading.
            return FromSeeds(seeds, reach, x0, x1, y0, y1, t => 0.06 * flo(t.Y));
        }

        // One cell per point (NaN points are skipped; with a period, X wraps into [periodStart, periodStart + period)).
        // A point closer than 2% of the median spacing to an earlier one is dropped. open counts the kept points inside
        // the bounds that got no cell of their own.
        public static List<VoronoiCell> OfPoints(IList<Vec2> points, double x0, double x1, double y0, double y1, double period,
            double periodStart, out int open)
        {
            // J = 2 marks mirror seeds. Originals use J = 0 and periodic copies use ±1.
            const int frame = 2;
            open = 0;
            var kept0 = new List<(Vec2 p, int k)>();
            for (int k = 0; k < points.Count; k++)
            {
                var p = points[k];
                if (double.IsNaN(p.X) || double.IsNaN(p.Y)) continue;
                // With periodStart 0 and period 10, X = -3 gives ((-3 % 10) + 10) % 10 = 7.
                if (period > 0) p = new Vec2(periodStart + ((p.X - periodStart) % period + period) % period, p.Y);
                kept0.Add((p, k));
            }
            // Fewer than three usable points cannot enclose any cell, so every one counts as open.
            if (kept0.Count < 3) { open = kept0.Count; return new List<VoronoiCell>(); }

            // Periodic copies on both sides let the spacing measure see neighbours across the
            // seam.
            var src = new List<(Vec2 p, int k, int c)>();
            foreach (var (p, k) in kept0)
            {
                src.Add((p, k, 0));
                if (period > 0)
                {
                    src.Add((new Vec2(p.X + period, p.Y), k, 1));
                    src.Add((new Vec2(p.X - period, p.Y), k, -1));
                }
            }
            // The bucket size is the mean spacing estimated from the bounded area divided by the
            // point count.
            var near = new NearestPoints(src.Select(z => z.p).ToList(),
                Math.Sqrt(Math.Max(1e-9, (x1 - x0) * (y1 - y0)) / Math.Max(1, src.Count)));
            // Each point's distance to its nearest other point; skipZero excludes the point
            // itself, and zero or infinite results are discarded.
            var cap = kept0.Select(a => near.Distance(a.p, true))
                .Where(d => d > 1e-9 && !double.IsInfinity(d)).OrderBy(d => d).ToList();
            if (cap.Count == 0) { open = kept0.Count; return new List<VoronoiCell>(); }
            double typical = cap[cap.Count / 2];     // the median spacing
            double merge = 0.02 * typical;           // two generators this close aren't worth the thinnest triangle between them
            var kept = new List<(Vec2 p, int k)>();
            var grid = new Dictionary<(long, long), List<Vec2>>();
            foreach (var a in kept0)
            {
                // Buckets are merge wide, so any point closer than merge lies in the 3×3 block
                // around this one.
                long gi = (long)Math.Floor(a.p.X / merge), gj = (long)Math.Floor(a.p.Y / merge);
                bool dup = false;
                for (long di = -1; di <= 1 && !dup; di++)
                    for (long dj = -1; dj <= 1 && !dup; dj++)
                        if (grid.TryGetValue((gi + di, gj + dj), out var list))
                            foreach (var b in list)
                            {
                                var dd = b - a.p;
                                // IEEERemainder folds dx into [-period/2, period/2], so with
                                // period 10 a gap of 9.99 counts as 0.01 across the seam.
                                if (period > 0) dd = new Vec2(Math.IEEERemainder(dd.X, period), dd.Y);
                                if (dd.Length < merge) { dup = true; break; }
                            }
                // The earlier point wins, so input order decides which index survives a merge.
                if (dup) continue;
                if (!grid.TryGetValue((gi, gj), out var cell)) grid[(gi, gj)] = cell = new List<Vec2>();
                cell.Add(a.p);
                kept.Add(a);
            }
            // Drops a point near the far end of the period when a kept point near periodStart sits
            // within merge of its image one period back.
            if (period > 0) kept = kept.Where(a => a.p.X <= periodStart + period - merge
                || !kept.Any(b => b.p.X < periodStart + merge && (b.p - new Vec2(a.p.X - period, a.p.Y)).Length < merge)).ToList();

            // mirror images of every generator across the padded bounds close the outer cells; a periodic surface is only
            // mirrored in Y, since its X ends are already images of each other.
            var all = new List<(Vec2 p, int k, int c)>();
            // Periodic copies are rebuilt from the deduplicated points only.
            foreach (var (p, k) in kept)
            {
                all.Add((p, k, 0));
                if (period > 0)
                {
                    all.Add((new Vec2(p.X + period, p.Y), k, 1));
                    all.Add((new Vec2(p.X - period, p.Y), k, -1));
                }
            }
            // The box encloses both the bounds and every point, with one typical spacing to spare.
            double gx0 = Math.Min(x0, kept.Min(a => a.p.X)) - typical, gx1 = Math.Max(x1, kept.Max(a => a.p.X)) + typical;
            double gy0 = Math.Min(y0, kept.Min(a => a.p.Y)) - typical, gy1 = Math.Max(y1, kept.Max(a => a.p.Y)) + typical;
            // n0 is fixed before the loop, so mirrors are never mirrored again.
            int n0 = all.Count;
            for (int i = 0; i < n0; i++)
            {
                var p = all[i].p;
                // A point and its reflection across a box line share that line as their bisector,
                // so outer cells close exactly on the box.
                all.Add((new Vec2(p.X, 2 * gy0 - p.Y), -1, frame));
                all.Add((new Vec2(p.X, 2 * gy1 - p.Y), -1, frame));
                if (period <= 0)
                {
                    all.Add((new Vec2(2 * gx0 - p.X, p.Y), -1, frame));
                    all.Add((new Vec2(2 * gx1 - p.X, p.Y), -1, frame));
                }
            }
            // the collapse length and the search reach both follow the local spacing
            var allNear = new NearestPoints(all.Select(a => a.p).ToList(), typical);
            // The collapse length is 12% of the distance from the edge midpoint to the nearest
            // seed, capped at 12% of the typical spacing.
            double bump(Vec2 q) => 0.12 * Math.Min(typical, allNear.Distance(q, false));
            // Each seed searches at least one typical spacing, or twice its nearest-neighbour
            // distance where points are sparse.
            var cells = FromSeeds(all, typical, gx0, gx1, gy0, gy1, bump, p => Math.Max(typical, 2 * allNear.Distance(p, true)));

            // kept points inside the bounds that got no cell of their own are the open count
            var made = new HashSet<int>(cells.Where(c => c.J == 0).Select(c => c.I));
            open = kept.Count(a => a.p.X >= x0 && a.p.X <= x1 && a.p.Y >= y0 && a.p.Y <= y1 && !made.Contains(a.k));
            // Mirror cells are removed, but cells of periodic copies (J ±1) stay.
            return cells.Where(c => c.J != frame).ToList();
        }

        // Spatial hash over a set of candidate seeds, so that a near-neighbour query only looks at the buckets it must.
        sealed class NearestPoints
        {
            readonly List<Vec2> _pts;
            readonly double _step;
            /// <summary>
            /// These are the bucket-key extents of all points, used to bound how many rings a query
            /// may scan.
            /// </summary>
            readonly long _x0, _x1, _y0, _y1;
            readonly Dictionary<(long, long), List<int>> _buckets = new Dictionary<(long, long), List<int>>();

            public NearestPoints(List<Vec2> pts, double step)
            {
                _pts = pts;
                // The floor keeps the key division finite when the spacing estimate is zero.
                _step = Math.Max(1e-6, step);
                _x0 = _y0 = long.MaxValue;
                _x1 = _y1 = long.MinValue;
                for (int k = 0; k < pts.Count; k++)
                {
                    var key = Key(pts[k]);
                    if (!_buckets.TryGetValue(key, out var list)) _buckets[key] = list = new List<int>();
                    list.Add(k);
                    _x0 = Math.Min(_x0, key.Item1); _x1 = Math.Max(_x1, key.Item1);
                    _y0 = Math.Min(_y0, key.Item2); _y1 = Math.Max(_y1, key.Item2);
                }
            }

            (long, long) Key(Vec2 p) => ((long)Math.Floor(p.X / _step), (long)Math.Floor(p.Y / _step));

            /// <summary>
            /// Returns the distance from p to the nearest stored point, scanning square rings of
            /// buckets outward; it returns infinity when none qualifies.
            /// </summary>
            public double Distance(Vec2 p, bool skipZero)
            {
                var key = Key(p);
                long qi = key.Item1, qj = key.Item2;
                // The ring that reaches the farthest occupied bucket, so the scan always ends even
                // when nothing is found.
                long limit = Math.Max(Math.Max(Math.Abs(qi - _x0), Math.Abs(qi - _x1)),
                                      Math.Max(Math.Abs(qj - _y0), Math.Abs(qj - _y1))) + 1;
                double best = double.PositiveInfinity;
                void Look(long i, long j)
                {
                    if (!_buckets.TryGetValue((i, j), out var list)) return;
                    foreach (var k in list)
                    {
                        double d = (_pts[k] - p).Length;
                        if (skipZero && d < 1e-12) continue;
                        if (d < best) best = d;
                    }
                }
                Look(qi, qj);
                for (long ring = 1; ring <= limit; ring++)
                {
                    // Ring r lies at least (r-1)·step away. With step 1 and best 2.5, rings 1 to 3
                    // are scanned and ring 4 stops because 3 > 2.5.
                    if ((ring - 1) * _step > best) break;       // no unvisited ring can hold anything nearer
                    // The top and bottom rows cover the full ring width, and the side columns skip
                    // their corners so no bucket is visited twice.
                    for (long di = -ring; di <= ring; di++)
                    {
                        Look(qi + di, qj - ring);
                        Look(qi + di, qj + ring);
                    }
                    for (long dj = -ring + 1; dj <= ring - 1; dj++)
                    {
                        Look(qi - ring, qj + dj);
                        Look(qi + ring, qj + dj);
                    }
                }
                return best;
            }
        }

        // The shared recipe: each cell is clipped by the perpendicular bisector of every seed whose half-plane could still
        // reach it (out to twice the distance already cut off, which is where an unseen seed can start to matter), then
        // kept only if the whole polygon is enclosed: an edge left over from the starting square means the cell is open.
        public static List<VoronoiCell> FromSeeds(List<(Vec2 p, int i, int j)> seeds, double size, double x0, double x1, double y0,
            double y1, Func<Vec2, double> collapse = null, Func<Vec2, double> local = null)
        {
            // Without a collapse function, edges shorter than 6% of size are fused.
            Func<Vec2, double> min = collapse ?? (_ => 0.06 * size);

            var grid = new Dictionary<(int, int), List<int>>();
            (int, int) BucketOf(Vec2 p) => ((int)Math.Floor(p.X / size), (int)Math.Floor(p.Y / size));
            for (int k = 0; k < seeds.Count; k++)
            {
                var b = BucketOf(seeds[k].p);
                if (!grid.TryGetValue(b, out var list)) grid[b] = list = new List<int>();
                list.Add(k);
            }
            var cells = new List<VoronoiCell>();
            for (int i = 0; i < seeds.Count; i++)
            {
                var s = seeds[i];
                // With a local function, the reach grows to the local need but never below size.
                double reach = local == null ? size : Math.Max(size, local(s.p));
                // Seeds more than reach beyond the bounds cannot shape a visible cell.
                if (s.p.X < x0 - reach || s.p.X > x1 + reach || s.p.Y < y0 - reach || s.p.Y > y1 + reach) continue;
                var home = BucketOf(s.p);

                List<(Vec2 p, int owner)> poly = null;
                bool unbounded = false;
                // With a local reach, a cell still open after clipping is retried with the reach doubled, up to three times.
                for (int growth = 0; ; growth++)
                {
                    // Without local, three buckets of width size cover the reach; otherwise the
                    // ring scales with reach, capped at 400 buckets.
                    int ring = local == null ? 3 : Math.Min(400, (int)Math.Ceiling(3 * reach / size));
                    var near_ = new List<int>();
                    for (int di = -ring; di <= ring; di++)
                        for (int dj = -ring; dj <= ring; dj++)
                            if (grid.TryGetValue((home.Item1 + di, home.Item2 + dj), out var list))
                                foreach (int m in list) if (m != i) near_.Add(m);
                    // The starting square is much larger than the cell. Its edges carry owner -1,
                    // which later marks a cell as open.
                    double pad = 4 * reach;
                    poly = new List<(Vec2 p, int owner)>
                    {
                        (s.p + new Vec2(-pad, -pad), -1), (s.p + new Vec2(pad, -pad), -1),
                        (s.p + new Vec2(pad, pad), -1), (s.p + new Vec2(-pad, pad), -1),
                    };
                    double reach_ = double.MaxValue;       // how far this seed's half-planes have already cut in
                    // A seed at distance d has its bisector d/2 away, so once the farthest corner
                    // is at 5, seeds beyond 10 cannot cut and the loop stops.
                    foreach (int m in near_.OrderBy(m => (seeds[m].p - s.p).Length))
                    {
                        if ((seeds[m].p - s.p).Length > 2 * reach_) break;
                        poly = Clip(poly, s.p, seeds[m].p, m);
                        if (poly.Count < 3) break;         // the cell collapsed to a sliver
                        // Tracks the farthest corner after each cut, which shrinks the distance
                        // beyond which seeds are skipped.
                        reach_ = poly.Max(c => (c.p - s.p).Length);
                    }
                    if (local == null || growth >= 3 || poly.Count < 3) break;
                    if (poly.All(c => c.owner >= 0)) break;     // enclosed: no open edges left
                    // Only the reach grows; the seed list is rebuilt from the wider ring on the
                    // next pass.
                    reach *= 2;
                }
                if (poly.Count < 3) continue;
                unbounded = poly.Any(c => c.owner < 0);
                if (unbounded) continue;

                // Vertex k ends the edge owned by vertex k-1 and starts the one it owns. The
                // corner is therefore where the bisectors of seeds i, a and b meet, so
                // neighbouring cells compute it from identical inputs.
                var corners = new Vec2[poly.Count];
                bool ok = true;
                for (int k = 0; k < poly.Count; k++)
                {
                    int a = poly[(k - 1 + poly.Count) % poly.Count].owner, b = poly[k].owner;
                    var c = Circumcentre(i, a, b, seeds);
                    // Three collinear seeds have no common point, so the cell is dropped rather
                    // than given a wrong corner.
                    if (c == null) { ok = false; break; }
                    corners[k] = c.Value;
                }
                if (!ok) continue;
                cells.Add(new VoronoiCell { Seed = s.p, I = s.i, J = s.j, Corners = Dedup(corners) });
            }

            // Collapsing runs over all cells together, so every cell sharing a fused corner moves
            // it the same way.
            CollapseShortEdges(cells, min);
            // Cells whose corners fused below three are dropped.
            return cells.Where(c => c.Corners.Length >= 3).ToList();
        }

        // Corners the exact diagram made only a sliver apart fuse into one, and the cells that shared them share the new
        // corner, so the surface still tiles with no slits.
        static void CollapseShortEdges(List<VoronoiCell> cells, Func<Vec2, double> min)
        {
            // Corners are keyed by exact coordinates; sharing works because neighbouring cells
            // compute bit-identical corners.
            var id = new Dictionary<(double, double), int>();
            var pos = new List<Vec2>();
            int Id(Vec2 p)
            {
                var k = (p.X, p.Y);
                if (!id.TryGetValue(k, out int v)) { id[k] = v = pos.Count; pos.Add(p); }
                return v;
            }
            foreach (var cell in cells) foreach (var c in cell.Corners) Id(c);
            var parent = Enumerable.Range(0, pos.Count).ToArray();
            // Union-find with path halving over corner ids.
            int Root(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            bool any = false;
            foreach (var cell in cells)
                for (int k = 0; k < cell.Corners.Length; k++)
                {
                    var c = cell.Corners[k];
                    var o = cell.Corners[(k + 1) % cell.Corners.Length];
                    // Both ends of an edge shorter than the local threshold join one group.
                    if ((c - o).Length < min((c + o) * 0.5)) { parent[Root(Id(c))] = Root(Id(o)); any = true; }
                }
            if (!any) return;
            // Each group's representative is the mean of its members.
            var acc = new Dictionary<int, (double x, double y, int n)>();
            for (int k = 0; k < pos.Count; k++)
            {
                int r = Root(k);
                acc.TryGetValue(r, out var a);
                acc[r] = (a.x + pos[k].X, a.y + pos[k].Y, a.n + 1);
            }
            var rep = acc.ToDictionary(kv => kv.Key, kv => new Vec2(kv.Value.x / kv.Value.n, kv.Value.y / kv.Value.n));
            foreach (var cell in cells)
                cell.Corners = Dedup(cell.Corners.Select(p => rep[Root(id[(p.X, p.Y)])]).ToArray());
        }

        // Keeps the part of the polygon on the seed's own side of the bisector with o; the new edge is tagged with o's index.
        static List<(Vec2 p, int owner)> Clip(List<(Vec2 p, int owner)> poly, Vec2 s, Vec2 o, int tag)
        {
            var mid = (s + o) * 0.5;
            // Points on the bisector have side 0 and are kept.
            var n = o - s;                                  // the kept side has side <= 0: towards the own seed
            Func<Vec2, double> side = p => (p.X - mid.X) * n.X + (p.Y - mid.Y) * n.Y;
            var outPoly = new List<(Vec2, int)>();
            for (int k = 0; k < poly.Count; k++)
            {
                var (p, cur) = poly[k];
                var q = poly[(k + 1) % poly.Count].p;
                double sp = side(p), sq = side(q);
                // A vertex keeps its edge's owner. The exit crossing starts the new bisector edge,
                // so it takes tag. The entry crossing continues the old edge with its original
                // owner.
                bool inP = sp <= 0, inQ = sq <= 0;
                if (inP && inQ) outPoly.Add((p, cur));
                else if (inP) { outPoly.Add((p, cur)); outPoly.Add((p + (q - p) * (sp / (sp - sq)), tag)); }
                else if (inQ) outPoly.Add((p + (q - p) * (sp / (sp - sq)), cur));
            }
            return outPoly;
        }

        static Vec2? Circumcentre(int a, int b, int c, List<(Vec2 p, int i, int j)> seeds)
        {
            int[] idx = { a, b, c };
            Array.Sort(idx);                                // every seed computes the same corner
            var p0 = seeds[idx[0]].p; var p1 = seeds[idx[1]].p; var p2 = seeds[idx[2]].p;
            // The coordinates are relative to p0, which keeps the numbers small and the result
            // precise.
            double ax = p1.X - p0.X, ay = p1.Y - p0.Y, bx = p2.X - p0.X, by = p2.Y - p0.Y;
            double dDen = 2 * (ax * by - ay * bx);
            if (Math.Abs(dDen) < 1e-18) return null;        // collinear
            double aa = ax * ax + ay * ay, bb = bx * bx + by * by;
            // Standard circumcentre formula: the point equidistant from all three seeds, shifted
            // back by p0.
            return new Vec2(p0.X + (by * aa - ay * bb) / dDen, p0.Y + (ax * bb - bx * aa) / dDen);
        }

        // Drops consecutive near-duplicate corners, also the last one when it repeats the first.
        static Vec2[] Dedup(Vec2[] corners)
        {
            var list = new List<Vec2>();
            foreach (var p in corners)
                if (list.Count == 0 || (list[list.Count - 1] - p).Length > 1e-9) list.Add(p);
            while (list.Count > 1 && (list[0] - list[list.Count - 1]).Length <= 1e-9) list.RemoveAt(list.Count - 1);
            return list.ToArray();
        }

        /// <summary>
        /// Maps (i, j, seed) to a repeatable point in the unit disc. The same triple always gives
        /// the same offset.
        /// </summary>
        static (double, double) Disc(int i, int j, int seed)
        {
            ulong h = (uint)i * 11400714819323198485UL ^ (uint)j * 14029467366897019727UL ^ (uint)seed * 1609587929392839161UL;
            double Next()
            {
                h += 11400714819323198485UL;
                ulong z = h;
                z = (z ^ (z >> 30)) * 13787848793156543929UL;
                z = (z ^ (z >> 27)) * 10723151780598845931UL;
                // The top 53 bits scaled by 2⁻⁵³ give a value in [0, 1).
                return ((z ^ (z >> 31)) >> 11) * (1.0 / (1UL << 53));
            }
            // The square-root radius spreads points evenly by area, not crowded at the centre.
            double a = 2 * Math.PI * Next(), r = Math.Sqrt(Next());
            return (r * Math.Cos(a), r * Math.Sin(a));
        }

        /// <summary>
        /// Moves every edge inward by inset, then rounds each corner with an arc of up to radius,
        /// and returns an empty array when the inset swallows the cell.
        /// </summary>
        public static Vec2[] Inset(Vec2[] corners, double inset, double radius, int arcSegments = 6)
        {
            var w = new List<Vec2>(corners);
            if (inset > 0)
            {
                var edges = new List<(Vec2 p, Vec2 n)>();
                for (int k = 0; k < corners.Length; k++)
                {
                    var p0 = corners[k]; var d = corners[(k + 1) % corners.Length] - p0;
                    double dLen = d.Length;
                    if (dLen < 1e-12) continue;
                    // For counterclockwise corners, as FromSeeds produces from its
                    // counterclockwise start square, (-d.Y, d.X) is the inward normal.
                    edges.Add((p0 + new Vec2(-d.Y / dLen, d.X / dLen) * inset, new Vec2(-d.Y / dLen, d.X / dLen)));
                }
                foreach (var (p, n) in edges)
                {
                    var kept = new List<Vec2>();
                    for (int k = 0; k < w.Count; k++)
                    {
                        var a = w[k]; var b = w[(k + 1) % w.Count];
                        double sa = (a - p).X * n.X + (a - p).Y * n.Y;
                        double sb = (b - p).X * n.X + (b - p).Y * n.Y;
                        if (sa >= 0) kept.Add(a);
                        if (sa >= 0 != sb >= 0) kept.Add(a + (b - a) * (sa / (sa - sb)));
                    }
                    w = kept;
                    if (w.Count < 3) return new Vec2[0];
                }
            }
            if (radius <= 0) return w.ToArray();

            var outPoly = new List<Vec2>();
            int n0 = w.Count;
            for (int k = 0; k < n0; k++)
            {
                var prev = w[(k - 1 + n0) % n0]; var v = w[k]; var next = w[(k + 1) % n0];
                var pd = prev - v; var nd = next - v;
                double pLen = pd.Length, nLen = nd.Length;
                if (pLen < 1e-12 || nLen < 1e-12) { outPoly.Add(v); continue; }
                pd *= 1 / pLen; nd *= 1 / nLen;
                // Angle is half the interior angle. A square corner gives 45°, so the arc touches
                // each edge at radius from the corner.
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, pd.X * nd.X + pd.Y * nd.Y))) / 2;
                if (angle < 1e-6 || angle > Math.PI / 2 - 1e-6) { outPoly.Add(v); continue; }
                double tanD = radius / Math.Tan(angle);
                double cap = Math.Min(pLen, nLen) * 0.5;
                double r = radius;
                // The arc may use at most half the shorter adjacent edge; past that, the radius
                // shrinks to fit.
                if (tanD > cap) { tanD = cap; r = tanD * Math.Tan(angle); }
                var a = v + pd * tanD; var b = v + nd * tanD;
                // The arc centre lies on the corner's bisector, r / sin(angle) from the vertex.
                var c = v + ((pd + nd) * (1 / (pd + nd).Length)) * (r / Math.Sin(angle));
                double a0 = Math.Atan2(a.Y - c.Y, a.X - c.X);
                // IEEERemainder folds the sweep into [-π, π], so the arc takes the short way from
                // a to b.
                double sweep = Math.IEEERemainder(Math.Atan2(b.Y - c.Y, b.X - c.X) - a0, 2 * Math.PI);
                const double arcRes = Math.PI / 12;
                // Each corner gets at least arcSegments segments, or one per 15° of sweep if that
                // is more.
                int segs = Math.Max(arcSegments, (int)Math.Ceiling(Math.Abs(sweep) / arcRes - 1e-9));
                for (int i = 0; i <= segs; i++)
                {
                    double ang = a0 + sweep * i / segs;
                    outPoly.Add(c + new Vec2(r * Math.Cos(ang), r * Math.Sin(ang)));
                }
            }
            return outPoly.ToArray();
        }

        // 2π·(2−φ), the golden angle.
        public static readonly double GoldenAngle = Math.PI * (3 - Math.Sqrt(5));
    }
}
