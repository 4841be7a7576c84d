using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Voronoi cell layouts: hexagonal-lattice seeds with disc jitter, golden-angle
    /// (sunflower) spirals, and graded rows whose spacing varies with y.
    ///
    /// Each cell is the clipped intersection of the half-planes nearer its seed than
    /// each neighbouring seed.
    /// </summary>
    public static class VoronoiCells
    {
        /// <summary>
        /// Sunflower spacing divisor: seed j lies at radius
        /// cellSize / VogelFactor * sqrt(j + 0.5) from the centre.
        /// </summary>
        public const double VogelFactor = 1.68;
        /// <summary>
        /// This is about 2.39996 radians, matching the angle used in Sunflower.
        /// </summary>
        public static readonly double GoldenAngle = Math.PI * (3.0 - Math.Sqrt(5.0));

        /// <summary>
        /// Hexagonal-lattice seeds (offset triangular cells) jittered within discs of
        /// radius 0.45 * randomness * size, clipped to the rectangle [x0,x1] x [y0,y1].
        /// If <b>around</b> &gt; 0 the jitter repeats every <b>around</b> columns, so that
        /// the pattern tiles around the circumference without a seam step.
        /// </summary>
        public static List<VoronoiCell> Generate(double size, double randomness, int seed, double x0, double x1, double y0, double y1,
                                          int around = 0)
        {
            double h = size * Math.Sqrt(3.0) / 2.0;
            double r = 0.45 * size * Math.Max(0.0, Math.Min(1.0, randomness));
            int j0 = (int)Math.Floor(y0 / h) - 2, j1 = (int)Math.Ceiling(y1 / h) + 2;
            int i0 = (int)Math.Floor(x0 / size) - 3, i1 = (int)Math.Ceiling(x1 / size) + 3;
            // The product is taken in long so a tiny cell size cannot overflow int before the
            // limit check.
            long count = (long)(i1 - i0 + 1) * (j1 - j0 + 1);
            if (count > 400000) throw new InvalidOperationException(
                $"Too many Voronoi cells ({count:N0}): increase the cell size.");

            var seeds = new List<(Vec2, int, int)>();
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    // The double remainder makes negative rows alternate correctly: j = -1 gives
                    // -1 % 2 = -1, then (-1 + 2) % 2 = 1, so the row is offset by size/2.
                    var grid = new Vec2(i * size + (((j % 2) + 2) % 2 == 1 ? size / 2.0 : 0.0), j * h);
                    // Wrapping i into [0, around) gives columns i and i + around the same jitter.
                    // Example: around = 8 maps i = -1 and i = 7 to the same hash input.
                    var d = Disc(around > 0 ? ((i % around) + around) % around : i, j, seed);
                    seeds.Add((grid + new Vec2(d.Item1, d.Item2) * r, i, j));
                }
            return FromSeeds(seeds, size, x0, x1, y0, y1);
        }

        /// <summary>
        /// Sunflower (golden-angle / Vogel) spirals: seed j at radius
        /// h * sqrt(j + 0.5) from the centre, with h = cellSize / VogelFactor, angle
        /// j * 2.399963 radians.  There are ceil(((reach + 3 * cellSize) / h)^2) seeds,
        /// enough to cover a disc of the given reach with a 3-cell margin.
        /// </summary>
        public static List<VoronoiCell> Sunflower(double size, double reach)
        {
            double h = size / VogelFactor;
            // Example: size = 1.68 and reach = 10 give h = 1 and (10 + 5.04)^2 ≈ 226.2, so 227
            // seeds.
            int count = (int)Math.Ceiling(Math.Pow((reach + 3 * size) / h, 2));
            if (count > 400000) throw new InvalidOperationException(
                $"Too many sunflower cells ({count:N0}): increase the cell size.");
            var seeds = new List<(Vec2, int, int)>(count);
            for (int j = 0; j < count; j++)
            {
                double rad = h * Math.Sqrt(j + 0.5), ang = j * GoldenAngle;
                seeds.Add((new Vec2(rad * Math.Cos(ang), rad * Math.Sin(ang)), j, 0));
            }
            return FromSeeds(seeds, size, -reach, reach, -reach, reach);
        }

        /// <summary>
        /// Offset rows of seeds whose spacing follows <b>spacing</b>(y), stepped up and
        /// down from <b>origin</b>.  If <b>period</b> &gt; 0 each row holds a whole number
        /// of seeds (at least 3) per period, and the jitter repeats with it.
        /// </summary>
        public static List<VoronoiCell> Graded(Func<double, double> spacing, double randomness, int seed, double x0, double x1, double y0, double y1,
                                               double period = 0.0, Vec2 origin = default(Vec2))
        {
            // Spacing is clamped to at least 0.001. Zero or negative values would stop y from
            // advancing and the row loop would not end.
            Func<double, double> step = y => Math.Max(0.001, spacing(y));
            double r = 0.45 * Math.Max(0.0, Math.Min(1.0, randomness));
            double rowFactor = Math.Sqrt(3.0) / 2.0;
            var rows = new List<(int Index, double Y, double Size)> { (0, origin.Y, step(origin.Y)) };
            for (int dir = 1; dir >= -1; dir -= 2)
            {
                double y = origin.Y;
                int row = dir;
                while (true)
                {
                    double here = step(y);
                    // The step uses the spacing half a row ahead of y, which follows spacing
                    // changes more closely than the value at y alone. The row pitch is spacing *
                    // sqrt(3)/2, as in a hexagonal lattice.
                    y += dir * step(y + dir * here * rowFactor / 2.0) * rowFactor;
                    if (dir > 0 ? y > y1 + 3 * step(y) : y < y0 - 3 * step(y)) break;
                    if (rows.Count > 100000) throw new InvalidOperationException(
                        "Too many Voronoi rows: increase the cell size.");
                    rows.Add((row, y, step(y)));
                    row += dir;
                }
            }
            // The walk stops only one row past the margin, and the origin row is always added, so
            // rows outside [y0, y1] widened by 3 local cells are removed here.
            rows.RemoveAll(w => w.Y < y0 - 3 * w.Size || w.Y > y1 + 3 * w.Size);
            if (rows.Count == 0) return new List<VoronoiCell>();

            double maxSize = rows.Max(w => w.Size);
            var seeds = new List<(Vec2, int, int)>();
            foreach (var w in rows)
            {
                // A whole number of seeds fits each period. Example: period = 10 and spacing = 3
                // give ring = 3 and pitch = 10/3. The jitter index ti then repeats every ring
                // columns.
                int ring = period > 0 ? Math.Max(3, (int)Math.Round(period / w.Size)) : 0;
                double pitch = ring > 0 ? period / ring : w.Size;
                // The & 1 test also works for negative rows, because -1 & 1 = 1.
                double offset = (w.Index & 1) != 0 ? pitch / 2.0 : 0.0;
                int i0 = (int)Math.Floor((x0 - 3 * maxSize - origin.X - offset) / pitch);
                int i1 = (int)Math.Ceiling((x1 + 3 * maxSize - origin.X - offset) / pitch);
                if ((long)seeds.Count + (i1 - i0 + 1) > 400000) throw new InvalidOperationException(
                    "Too many Voronoi cells: increase the cell size.");
                for (int i = i0; i <= i1; i++)
                {
                    int ti = ring > 0 ? ((i % ring) + ring) % ring : i;
                    var d = Disc(ti, w.Index, seed);
                    seeds.Add((new Vec2(origin.X + offset + i * pitch + d.Item1 * r * w.Size, w.Y + d.Item2 * r * w.Size), ti, w.Index));
                }
            }
            // FromSeeds receives the largest row spacing, so its fixed 3-bucket search covers the
            // widest rows. The collapse tolerance follows the local spacing.
            return FromSeeds(seeds, maxSize, x0, x1, y0, y1, p => 0.06 * step(p.Y));
        }

        public static List<VoronoiCell> FromSeeds(List<(Vec2, int, int)> seeds, double size,
                                    double x0, double x1, double y0, double y1,
                                    Func<Vec2, double> collapse = null,
                                    Func<Vec2, double> local = null)
        {
            // size is the seed LATTICE spacing; local(p), when supplied, is the desired
            // CELL size at p: searches then gather over a wider horizon.

            // Spatial index for neighbour queries
            var grid = new Dictionary<(int, int), List<int>>();
            // Math.Floor, unlike an int cast, keeps negative coordinates in the correct bucket.
            Func<Vec2, (int, int)> key = p => ((int)Math.Floor(p.X / size), (int)Math.Floor(p.Y / size));
            for (int s = 0; s < seeds.Count; s++)
            {
                (int, int) k = key(seeds[s].Item1);
                List<int> bucket;
                if (!grid.TryGetValue(k, out bucket)) grid[k] = bucket = new List<int>();
                bucket.Add(s);
            }

            var cells = new List<VoronoiCell>();
            for (int si = 0; si < seeds.Count; si++)
            {
                var s = seeds[si];
                double cSize = local == null ? size : Math.Max(size, local(s.Item1));   // widen where a cell is wanted larger
                if (s.Item1.X < x0 - cSize || s.Item1.X > x1 + cSize || s.Item1.Y < y0 - cSize || s.Item1.Y > y1 + cSize) continue;
                (int, int) k = key(s.Item1);
                List<(Vec2, int)> poly;
                for (int attempt = 0; ; attempt++)
                {
                    // With local sizes, the bucket radius scales with cSize / size and is capped
                    // at 400 buckets each way to bound the search.
                    int nb = local == null ? 3 : Math.Min(400, (int)Math.Ceiling(3 * cSize / size));
                    var cand = new List<int>();
                    for (int di = -nb; di <= nb; di++)
                        for (int dj = -nb; dj <= nb; dj++)
                        {
                            List<int> bucket;
                            if (grid.TryGetValue((k.Item1 + di, k.Item2 + dj), out bucket))
                                foreach (int o in bucket) if (o != si) cand.Add(o);
                        }
                    // A square start around the seed; its corners carry -1.
                    poly = new List<(Vec2, int)>
                    {
                        (s.Item1 + new Vec2(-4 * cSize, -4 * cSize), -1),
                        (s.Item1 + new Vec2(4 * cSize, -4 * cSize), -1),
                        (s.Item1 + new Vec2(4 * cSize, 4 * cSize), -1),
                        (s.Item1 + new Vec2(-4 * cSize, 4 * cSize), -1),
                    };
                    // Sort by distance and stop once past twice the farthest corner distance.
                    double diam = double.MaxValue;
                    foreach (int o in cand.OrderBy(o => (seeds[o].Item1 - s.Item1).Length))
                    {
                        // A seed farther than twice the farthest corner has a bisector beyond
                        // every corner, so it cannot cut the polygon. Candidates are sorted by
                        // distance, so every later one is out of reach too.
                        if ((seeds[o].Item1 - s.Item1).Length > 2 * diam) break;
                        poly = Clip(poly, s.Item1, seeds[o].Item1, o);
                        if (poly.Count < 3) break;
                        diam = poly.Max(c => (c.Item1 - s.Item1).Length);
                    }
                    if (local == null || attempt >= 3 || poly.Count < 3) break;
                    // Widening only helps while a start-square corner survives. Up to three
                    // doublings are tried, so the net can grow to 8x the local size.
                    if (poly.All(c => c.Item2 >= 0)) break;                 // no corner left from the start square
                    cSize *= 2.0;                                           // redo with a wider net
                }
                // A corner still tagged -1 belongs to the start square, meaning the cell was not
                // closed by neighbours within the search. Such cells are dropped rather than kept
                // with the artificial box.
                if (poly.Count < 3 || poly.Any(c => c.Item2 < 0)) continue;   // touches the outer placeholder: invalid, drop

                var corners = new Vec2[poly.Count];
                bool valid = true;
                for (int c = 0; c < poly.Count; c++)
                {
                    // The corner between the edge tagged prev and the edge tagged cur lies on both
                    // bisectors. It is therefore the circumcentre of this seed and those two
                    // seeds. The clipped intersection point is recomputed this way so neighbouring
                    // cells produce identical coordinates.
                    int prev = poly[(c - 1 + poly.Count) % poly.Count].Item2, cur = poly[c].Item2;
                    Vec2? cc = Circumcentre(si, prev, cur, seeds);
                    if (cc == null) { valid = false; break; }
                    corners[c] = cc.Value;
                }
                if (!valid) continue;
                cells.Add(new VoronoiCell { Seed = s.Item1, I = s.Item2, J = s.Item3, Corners = Dedup(corners) });
            }
            // The default tolerance merges corners closer than 6% of the lattice spacing.
            CollapseShortEdges(cells, collapse ?? (a => 0.06 * size));
            return cells.Where(c => c.Corners.Length >= 3).ToList();
        }

        /// <summary>
        /// Edges shorter than the local tolerance are removed by merging their end
        /// corners; each merged cluster is replaced by the mean of its corners.
        /// </summary>
        static void CollapseShortEdges(List<VoronoiCell> cells, Func<Vec2, double> min)
        {
            // Union-vertex pass: merge the ends of every edge shorter than the local tolerance.
            var id = new Dictionary<(double, double), int>();
            var pos = new List<Vec2>();
            Func<Vec2, int> intern = p =>
            {
                var k = (p.X, p.Y); int d;
                if (!id.TryGetValue(k, out d)) { id[k] = d = pos.Count; pos.Add(p); }
                return d;
            };
            // Corners are matched by exact coordinates. This only merges shared corners because
            // Circumcentre sorts its seed indices and so returns bit-identical values for every
            // cell around a vertex.
            foreach (var c in cells) foreach (var p in c.Corners) intern(p);
            var parent = Enumerable.Range(0, pos.Count).ToArray();
            // This is union-find with recursive path compression. Each short edge joins its two
            // end corners, so chains of short edges collapse into one cluster.
            Func<int, int> find = null; find = x => parent[x] == x ? x : (parent[x] = find(parent[x]));
            bool any = false;
            foreach (var c in cells)
                for (int i = 0; i < c.Corners.Length; i++)
                {
                    var a = c.Corners[i]; var b = c.Corners[(i + 1) % c.Corners.Length];
                    if ((a - b).Length < min((a + b) * 0.5)) { parent[find(intern(a))] = find(intern(b)); any = true; }
                }
            if (!any) return;
            var sums = new Dictionary<int, (double, double, int)>();
            for (int i = 0; i < pos.Count; i++)
            {
                int c = find(i); (double, double, int) s;
                // On a miss, s stays the zero tuple, so the first corner starts the cluster's
                // sums.
                sums.TryGetValue(c, out s);
                sums[c] = (s.Item1 + pos[i].X, s.Item2 + pos[i].Y, s.Item3 + 1);
            }
            var rep = sums.ToDictionary(kv => kv.Key, kv => new Vec2(kv.Value.Item1 / kv.Value.Item3, kv.Value.Item2 / kv.Value.Item3));
            Func<Vec2, Vec2> rep2 = p => rep[find(id[(p.X, p.Y)])];
            // After moving corners to cluster means, neighbouring corners can coincide. Dedup
            // removes them, and cells left with fewer than 3 corners are filtered out by the
            // caller.
            foreach (var c in cells) c.Corners = Dedup(c.Corners.Select(rep2).ToArray());
        }

        /// <summary>
        /// Clip a polygon (CCW, each corner carrying the index of the seed across the
        /// edge to the FOLLOWING corner, -1 for the initial clip box) with the
        /// half-plane nearer to the cell's own seed <b>s</b> than to <b>o</b>, tagging
        /// new corners with <b>tag</b>.
        /// </summary>
        static List<(Vec2, int)> Clip(List<(Vec2, int)> poly, Vec2 s, Vec2 o, int tag)
        {
            // Corner tags are kept on clipping, so each corner records which seed's bisector
            // bounds the edge leaving it. A corner lying exactly on the bisector counts as inside.
            Vec2 mid = (s + o) * 0.5, n = o - s;          // keep {p : (p - mid) . n <= 0}
            Func<Vec2, double> side = p => (p.X - mid.X) * n.X + (p.Y - mid.Y) * n.Y;
            var outp = new List<(Vec2, int)>();
            for (int i = 0; i < poly.Count; i++)
            {
                // Despite its name, prev is the following corner. Each step handles the edge from
                // cur to that corner, which matches the tag convention.
                var cur = poly[i]; var prev = poly[(i + 1) % poly.Count].Item1;
                double dc = side(cur.Item1), dp = side(prev);
                bool ic = dc <= 0, ip = dp <= 0;
                if (ic && ip) outp.Add(cur);
                else if (ic && !ip) { outp.Add(cur); outp.Add((cur.Item1 + (prev - cur.Item1) * (dc / (dc - dp)), tag)); }
                else if (!ic && ip) outp.Add((cur.Item1 + (prev - cur.Item1) * (dc / (dc - dp)), cur.Item2));
            }
            return outp;
        }

        static Vec2? Circumcentre(int a, int b, int c, List<(Vec2, int, int)> seeds)
        {
            // Sort so A < B < C; vertices of cells sharing a site set come out
            // bit-identical.
            var t = new[] { a, b, c };
            Array.Sort(t);
            Vec2 A = seeds[t[0]].Item1, B = seeds[t[1]].Item1, C = seeds[t[2]].Item1;
            double bx = B.X - A.X, by = B.Y - A.Y, cx = C.X - A.X, cy = C.Y - A.Y;
            double d = 2 * (bx * cy - by * cx);
            if (Math.Abs(d) < 1e-18) return null;
            double l2 = bx * bx + by * by, w2 = cx * cx + cy * cy;
            return new Vec2(A.X + (cy * l2 - by * w2) / d, A.Y + (bx * w2 - cx * l2) / d);
        }

        static Vec2[] Dedup(Vec2[] corners)
        {
            // Drop consecutive corners that coincide, including a last corner that
            // repeats the first.
            var keep = new List<Vec2>();
            foreach (var c in corners)
                if (keep.Count == 0 || (keep[keep.Count - 1] - c).Length > 1e-9) keep.Add(c);
            while (keep.Count > 1 && (keep[0] - keep[keep.Count - 1]).Length <= 1e-9) keep.RemoveAt(keep.Count - 1);
            return keep.ToArray();
        }

        /// <summary>Uniform jitter in the unit disc, deterministic hash.</summary>
        static (double, double) Disc(int i, int j, int seed)
        {
            // The (uint) casts make negative indices hash deterministically. The same (i, j, seed)
            // always gives the same jitter.
            ulong h = (uint)i * 0x9e3779b97f4a7c15UL ^ (uint)j * 0xd1b54a32d192ed03UL ^ (uint)seed * 0x165667b19e3779f1UL;
            Func<double> next = () =>
            {
                h += 0x9e3779b97f4a7c15UL; ulong z = h;
                z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
                z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
                z = z ^ (z >> 31);
                // The top 53 bits are scaled into [0, 1), matching the precision of a double.
                return (z >> 11) * (1.0 / (1UL << 53));
            };
            // Taking the square root of the radius sample spreads points uniformly by area instead
            // of clustering them at the centre.
            double t = 2 * Math.PI * next(), rad = Math.Sqrt(next());
            return (rad * Math.Cos(t), rad * Math.Sin(t));
        }

        /// <summary>
        /// Inward offset of a cell polygon by <b>inset</b>, plus a fillet of
        /// <b>radius</b> at every corner that is neither straight nor degenerate.
        /// </summary>
        public static Vec2[] Inset(Vec2[] corners, double inset, double radius, int arcSegments = 6)
        {
            var poly = corners.ToList();
            if (inset > 0)
            {
                var edges = new List<(Vec2, Vec2)>();
                for (int i = 0; i < corners.Length; i++)
                {
                    var a = corners[i];
                    var d = corners[(i + 1) % corners.Length] - a;
                    double len = d.Length;
                    if (len < 1e-12) continue;
                    // This is the left normal of each edge, which points inward only for
                    // counter-clockwise corners.
                    var inward = new Vec2(-d.Y / len, d.X / len);
                    edges.Add((a + inward * inset, inward));
                }
                foreach (var e in edges)
                {
                    Vec2 pt = e.Item1, inward = e.Item2;
                    var outp = new List<Vec2>();
                    for (int i = 0; i < poly.Count; i++)
                    {
                        var a = poly[i];
                        var b = poly[(i + 1) % poly.Count];
                        double da = (a.X - pt.X) * inward.X + (a.Y - pt.Y) * inward.Y;
                        double db = (b.X - pt.X) * inward.X + (b.Y - pt.Y) * inward.Y;
                        if (da >= 0) outp.Add(a);
                        // The crossing point is interpolated where the signed distance changes
                        // sign. Corners on the offset line itself are kept.
                        if ((da >= 0) != (db >= 0)) outp.Add(a + (b - a) * (da / (da - db)));
                    }
                    poly = outp;
                    // An inset larger than the cell can consume it entirely, which yields an empty
                    // array.
                    if (poly.Count < 3) return new Vec2[0];
                }
            }
            if (radius <= 0) return poly.ToArray();
            var rounded = new List<Vec2>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var prev = poly[(i - 1 + n) % n];
                var cur = poly[i];
                var next = poly[(i + 1) % n];
                var u = prev - cur;
                var v = next - cur;
                double lu = u.Length, lv = v.Length;
                if (lu < 1e-12 || lv < 1e-12) { rounded.Add(cur); continue; }
                u *= 1.0 / lu; v *= 1.0 / lv;
                double dot = Math.Max(-1.0, Math.Min(1.0, u.X * v.X + u.Y * v.Y));
                double half = Math.Acos(dot) / 2.0;
                // Nearly straight corners and near-reversals are left sharp. Their tangent length
                // would be near infinite or near zero.
                if (half < 1e-6 || half > Math.PI / 2 - 1e-6) { rounded.Add(cur); continue; }   // ~straight or degenerate
                double tangentLen = radius / Math.Tan(half);
                double maxT = Math.Min(lu, lv) * 0.5;
                double r = radius;
                // Tangent points may use at most half of the shorter adjacent edge, so
                // neighbouring fillets never overlap. The radius shrinks to fit.
                if (tangentLen > maxT) { tangentLen = maxT; r = tangentLen * Math.Tan(half); }
                var t1 = cur + u * tangentLen;
                var t2 = cur + v * tangentLen;
                var bis = u + v;
                bis *= 1.0 / bis.Length;
                // The arc centre lies on the bisector at distance r / sin(half), so the arc
                // touches both edges.
                var centre = cur + bis * (r / Math.Sin(half));
                double a1 = Math.Atan2(t1.Y - centre.Y, t1.X - centre.X);
                double a2 = Math.Atan2(t2.Y - centre.Y, t2.X - centre.X);
                double sweep = Math.IEEERemainder(a2 - a1, 2 * Math.PI);   // shortest arc, signed
                // The arc gets at least arcSegments pieces, and at least one piece per 15 degrees
                // of sweep.
                int segs = Math.Max(arcSegments, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 12) - 1e-9));
                for (int k = 0; k <= segs; k++)
                {
                    double a = a1 + sweep * k / segs;
                    rounded.Add(centre + new Vec2(r * Math.Cos(a), r * Math.Sin(a)));
                }
            }
            return rounded.ToArray();
        }
    }
}
