using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Planar geometry for relief cuts: closed loops from drawn pieces, regions
    /// with holes grouped by depth, and the paths and pieces derived from them.
    /// </summary>
    public static class Relief2D
    {
        private const int Decimals = 4;
        private const double CloseArc = 0.0005;
        /// Default area below which a hole counts as a small gap.
        public const double DefaultGapArea = 0.1;

        /// <summary>
        /// The points as a closed path, with Catmull-Rom curves over the stretches
        /// whose turns are gentle and straight segments elsewhere.
        /// </summary>
        public static Vec2[] Smooth(Vec2[] raw, bool curves = true)
        {
            return SmoothSteps(raw, curves).SelectMany(step => step.pts).ToArray();
        }

        /// <summary>Same smoothing, but cut at the straight steps: each straight step is a
        /// two-point piece flagged true, each run of curved steps one piece flagged false.</summary>
        public static List<(Vec2[] pts, bool sweep)> SmoothPieces(Vec2[] raw)
        {
            var steps = SmoothSteps(raw, true);
            var pieces = new List<(Vec2[], bool)>();
            int count = steps.Count;
            if (count < 3) return pieces;
            // This finds the first straight step. Pieces start there, so no curved run is split
            // across the wrap.
            int c = steps.FindIndex(st => !st.sweep);
            if (c < 0)
            {
                // With no straight step, the whole ring is one curved piece, closed by repeating
                // its first point.
                var barePts = steps.SelectMany(st => st.pts).ToList();
                barePts.Add(barePts[0]);
                pieces.Add((barePts.ToArray(), false));
                return pieces;
            }
            // walking onwards from the first straight step
            int t = 0;
            while (t < count)
            {
                int a = (c + t) % count;
                // A straight piece ends where the next step begins, so the pieces meet end to end.
                Vec2 cornerEnd = steps[(a + 1) % count].pts[0];
                if (!steps[a].sweep)
                {
                    pieces.Add((new[] { steps[a].pts[0], cornerEnd }, true));
                    t++;
                    continue;
                }
                var pts = new List<Vec2>();
                int len = t;
                // len counts steps from c and stops at count, so the run never wraps past the
                // starting step.
                while (len < count && steps[(c + len) % count].sweep)
                {
                    pts.AddRange(steps[(c + len) % count].pts);
                    len++;
                }
                // A curved run closes on the first point of the step after it.
                pts.Add(steps[(c + len) % count].pts[0]);
                pieces.Add((pts.ToArray(), false));
                t = len;
            }
            return pieces;
        }

        /// <summary>The points, without repeats and thinned, cut into one step per segment:
        /// the points sampled along it and whether it is curved (both its ends gentle and
        /// it no spike).</summary>
        private static List<(List<Vec2> pts, bool sweep)> SmoothSteps(Vec2[] raw, bool curves)
        {
            var pts = new List<Vec2>();
            var steps = new List<(List<Vec2>, bool)>();
            foreach (var p in raw)
            {
                // Points within 1e-4 of the previous kept point are repeats and are dropped.
                if (pts.Count > 0 && (p - pts[pts.Count - 1]).Length <= 1e-4) continue;
                pts.Add(p);
            }
            // A last point that repeats the first is dropped, since the loop is closed implicitly.
            if (pts.Count > 2 && (pts[0] - pts[pts.Count - 1]).Length <= 1e-4) pts.RemoveAt(pts.Count - 1);

            // points that add nothing to the shape are dropped: near-reversals and
            // points lying close to the line through their neighbours
            bool pruned = true;
            // Pruning stops at three points, so a loop never shrinks below a triangle.
            while (pruned && pts.Count > 3)
            {
                pruned = false;
                for (int i = 0; i < pts.Count && pts.Count > 3; i++)
                {
                    Vec2 prv = pts[(i - 1 + pts.Count) % pts.Count], cur = pts[i], nxt = pts[(i + 1) % pts.Count];
                    Vec2 a = cur - prv, b = nxt - cur;
                    double turn = Math.Abs(Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y));
                    Vec2 ac = nxt - prv;
                    double offLine = ac.Length > 1e-9 ? Math.Abs(ac.X * (cur - prv).Y - ac.Y * (cur - prv).X) / ac.Length : 0;
                    // turning back by more than 170°, or within 0.005 of the neighbours'
                    // line while still going forward
                    if (turn > 170 * Math.PI / 180 || (offLine < 0.005 && a.X * b.X + a.Y * b.Y > 0)) { pts.RemoveAt(i); pruned = true; i--; }
                }
            }

            int n = pts.Count;
            // Fewer than three points cannot form a curve. Each point becomes its own straight
            // step.
            if (n < 3)
            {
                foreach (var p in pts) steps.Add((new List<Vec2> { p }, false));
                return steps;
            }
            // turning angle across each point, measured at the bend itself: 0° in the
            // middle of a straight piece, ~180° across a spike's top
            double AngleAt(int i)
            {
                Vec2 a = pts[(i - 1 + n) % n], p = pts[i], b = pts[(i + 1) % n];
                Vec2 u = p - a, v = b - p;
                return Math.Abs(Math.Atan2(u.X * v.Y - u.Y * v.X, u.X * v.X + u.Y * v.Y));
            }
            var gentle = Enumerable.Range(0, n).Select(i => AngleAt(i) < 30 * Math.PI / 180).ToArray();
            // a spike is a segment more than three times as long as the shorter of its neighbours
            var len = Enumerable.Range(0, n).Select(i => (pts[(i + 1) % n] - pts[i]).Length).ToArray();
            var spike = Enumerable.Range(0, n).Select(i => len[i] > 3 * Math.Min(len[(i - 1 + n) % n], len[(i + 1) % n])).ToArray();
            for (int i = 0; i < n; i++)
            {
                var ring = new List<Vec2>();
                Vec2 before = pts[(i - 1 + n) % n];
                Vec2 p0 = pts[i];
                Vec2 p1 = pts[(i + 1) % n];
                Vec2 after = pts[(i + 2) % n];
                // Samples are about 0.25 apart. For example, a segment of length 1 gives 4
                // samples. The end point s = 1 is left to the next step.
                int sub = Math.Max(1, (int)Math.Ceiling(len[i] / 0.25));
                bool sweep = curves && gentle[i] && gentle[(i + 1) % n] && !spike[i];
                bool leftSpike = spike[(i - 1 + n) % n], rightSpike = spike[(i + 1) % n];
                // Away from spikes, the tangents are half the chord between the neighbours, as in
                // Catmull-Rom. Next to a spike, the tangent follows the spike's direction, scaled
                // by this segment's length over the spike's.
                Vec2 m0 = leftSpike ? (p0 - before) * (len[i] / len[(i - 1 + n) % n]) : (p1 - before) * 0.5;
                Vec2 m1 = rightSpike ? (after - p1) * (len[i] / len[(i + 1) % n]) : (after - p0) * 0.5;
                for (int sIdx = 0; sIdx < sub; sIdx++)
                {
                    double s = (double)sIdx / sub;
                    if (!sweep) { ring.Add(p0 + (p1 - p0) * s); continue; }
                    double s2 = s * s, s3 = s2 * s;
                    // This is the uniform Catmull-Rom polynomial. It passes through p0 at s = 0
                    // and p1 at s = 1.
                    if (!leftSpike && !rightSpike)
                        ring.Add((p0 * 2.0 + (p1 - before) * s
                            + (before * 2.0 - p0 * 5.0 + p1 * 4.0 - after) * s2
                            + (p0 * 3.0 - before - p1 * 3.0 + after) * s3) * 0.5);
                    else // next to a spike, a Hermite segment with tangents scaled
                         // down to this segment's length
                        ring.Add(p0 * (2.0 * s3 - 3.0 * s2 + 1.0) + m0 * (s3 - 2.0 * s2 + s)
                            + p1 * (3.0 * s2 - 2.0 * s3) + m1 * (s3 - s2));
                }
                steps.Add((ring, sweep));
            }
            return steps;
        }

        public static List<ReliefRegion> Regions(IEnumerable<ComposedShape> kept, out int open)
        {
            return Regions(kept, out open, out _, DefaultGapArea);
        }

        /// <summary>
        /// The kept shapes filled and joined per depth into regions with holes. Slivers
        /// are dropped and counted in tiny; holes that are slivers, or small gaps not
        /// inside a filled loop of the same depth, are removed.
        /// </summary>
        public static List<ReliefRegion> Regions(IEnumerable<ComposedShape> kept, out int open, out int tiny, double gapArea = DefaultGapArea)
        {
            open = 0;
            tiny = 0;
            var regions = new List<ReliefRegion>();
            var byDepth = new Dictionary<double, Clipper2Lib.PathsD>();
            var solids = new Dictionary<double, List<Vec2[]>>();
            var shapes = new Dictionary<double, List<Clipper2Lib.PathsD>>();
            foreach (var shape in kept)
            {
                var filled = Filled(shape.Pieces, out int shapeOpen);
                open += shapeOpen;
                if (filled.Count == 0) continue;
                // Rounding to 6 decimals makes depths that differ only by floating noise share one
                // key.
                double depth = Math.Round(shape.Depth, 6);
                if (!byDepth.TryGetValue(depth, out var paths))
                {
                    byDepth[depth] = paths = new Clipper2Lib.PathsD();
                    solids[depth] = new List<Vec2[]>();
                    shapes[depth] = new List<Clipper2Lib.PathsD>();
                }
                paths.AddRange(filled);
                // Clipper gives positive area to the outer loops, so only those count as solid.
                // Holes are left out.
                solids[depth].AddRange(filled.Where(q => Clipper2Lib.Clipper.Area(q) > 0)
                    .Select(q => q.Select(v => new Vec2(v.x, v.y)).ToArray()));
                shapes[depth].Add(filled);
            }
            foreach (var entry in byDepth)
            {
                var tree = new Clipper2Lib.PolyTreeD();
                var cl = new Clipper2Lib.ClipperD(Decimals);
                cl.AddSubject(entry.Value);
                cl.Execute(Clipper2Lib.ClipType.Union, Clipper2Lib.FillRule.NonZero, tree);
                var found = FromTree(tree);
                // r is half of MergeClose. With the default 0.2, gaps up to about 0.2 close and
                // neighbours are kept 0.2 away.
                var merged = MergeClose > 0 ? CloseMerged(found, shapes[entry.Key], MergeClose / 2) : null;
                if (merged != null)
                {
                    tree = new Clipper2Lib.PolyTreeD();
                    var clMerged = new Clipper2Lib.ClipperD(Decimals);
                    clMerged.AddSubject(merged);
                    // The merged regions are unioned again, so joined pieces that now overlap
                    // become single regions.
                    clMerged.Execute(Clipper2Lib.ClipType.Union, Clipper2Lib.FillRule.NonZero, tree);
                    found = FromTree(tree);
                }
                var solid = solids[entry.Key];
                foreach (var region in found)
                {
                    if (IsSliver(region.Outer)) { tiny++; continue; }
                    // && binds tighter than ||. A sliver hole is always removed. A small gap is
                    // removed only when its inner point lies in no filled loop of this depth, so a
                    // gap that sits inside another drawn shape is kept.
                    region.Holes.RemoveAll(h => IsSliver(h) || IsSmallGap(h, gapArea) && !solid.Any(e => Inside(PointIn(h), e)));
                    region.Depth = entry.Key;
                    // A region that is one band alone keeps its centre line, for a stripe's own tool.
                    var bands = kept.Where(k => Math.Round(k.Depth, 6) == entry.Key).SelectMany(k => k.Pieces)
                        .Where(q => q.Band && q.Spine != null && q.Spine.Length >= 2 && Inside(q.Spine[q.Spine.Length / 2], region.Outer)).ToList();
                    if (bands.Count == 1 && Math.Abs(SignedArea(region.Outer)) <= 1.05 * Math.Abs(SignedArea(bands[0].Points)))
                    { region.Spine = bands[0].Spine; region.HalfWidth = bands[0].HalfWidth; }
                    regions.Add(region);
                }
            }
            return regions;
        }

        /// <summary>
        /// The parts of a region where the field reaches the level, traced on a grid
        /// of the given step over the region's bounding box padded by one step. Areas
        /// in butNot, grown by gap, are left out; taken receives what is kept.
        /// </summary>
        public static List<ReliefRegion> Where(ReliefRegion r, Func<Vec2, double?> field, double level, double step, Clipper2Lib.PathsD butNot, double gap, out Clipper2Lib.PathsD taken)
        {
            taken = new Clipper2Lib.PathsD();
            double x0 = r.Outer.Min(p => p.X) - step, y0 = r.Outer.Min(p => p.Y) - step;
            double x1 = r.Outer.Max(p => p.X) + step, y1 = r.Outer.Max(p => p.Y) + step;
            int cx = Math.Max(1, (int)Math.Ceiling((x1 - x0) / step));
            // At least one cell each way, so a region with no width still gets a grid of one cell.
            int cy = Math.Max(1, (int)Math.Ceiling((y1 - y0) / step));

            double?[,] f = new double?[cx + 1, cy + 1];
            for (int i = 0; i <= cx; i++)
                for (int j = 0; j <= cy; j++)
                    f[i, j] = field(new Vec2(x0 + i * step, y0 + j * step));
            // points the field gives no value for take the mean of their known
            // neighbours, in two passes
            for (int pass = 0; pass < 2; pass++)
            {
                // Each pass reads only the previous pass's values, so a point filled in this pass
                // does not feed its neighbours until the next pass. Gaps more than two points from
                // any known value stay empty.
                var filled = (double?[,])f.Clone();
                for (int i = 0; i <= cx; i++)
                    for (int j = 0; j <= cy; j++)
                    {
                        if (f[i, j] != null) continue;
                        double sum = 0; int count = 0;
                        for (int a = -1; a <= 1; a++)
                            for (int b = -1; b <= 1; b++)
                            {
                                int i2 = i + a, j2 = j + b;
                                if (i2 < 0 || j2 < 0 || i2 > cx || j2 > cy || f[i2, j2] == null) continue;
                                sum += f[i2, j2].Value; count++;
                            }
                        if (count > 0) filled[i, j] = sum / count;
                    }
                f = filled;
            }
            var v = new double[cx + 1, cy + 1];
            for (int i = 0; i <= cx; i++)
                for (int j = 0; j <= cy; j++)
                    // points still without a value lie below the level
                    v[i, j] = (f[i, j] ?? level - 1) - level;

            // each cell not wholly below the level is split into two triangles, each
            // clipped to its part at or above the level
            var cells = new Clipper2Lib.PathsD();
            (Vec2 pos, double val) CellPoint(int i, int j) =>
                (new Vec2(x0 + i * step, y0 + j * step), v[i, j]);
            void EmitCell((Vec2 pos, double val) a, (Vec2 pos, double val) b, (Vec2 pos, double val) c)
            {
                var ps = new[] { a, b, c };
                var tri = new Clipper2Lib.PathD();
                for (int k = 0; k < 3; k++)
                {
                    var cur = ps[k];
                    var from = ps[(k + 1) % 3];
                    if (cur.val >= 0) tri.Add(new Clipper2Lib.PointD(cur.pos.X, cur.pos.Y));
                    if ((cur.val >= 0) != (from.val >= 0))
                    {
                        // This is the linear zero crossing along the edge. The two signs differ,
                        // so the denominator is never zero. For example, cur 0.3 and from -0.1
                        // give tt 0.75.
                        double tt = cur.val / (cur.val - from.val);
                        tri.Add(new Clipper2Lib.PointD(cur.pos.X + (from.pos.X - cur.pos.X) * tt,
                            cur.pos.Y + (from.pos.Y - cur.pos.Y) * tt));
                    }
                }
                if (tri.Count >= 3) cells.Add(tri);
            }
            for (int i = 0; i < cx; i++)
                for (int j = 0; j < cy; j++)
                {
                    // A cell whose four corners all lie below the level adds nothing and is
                    // skipped.
                    if (v[i, j] < 0 && v[i + 1, j] < 0 && v[i + 1, j + 1] < 0 && v[i, j + 1] < 0) continue;
                    EmitCell(CellPoint(i, j), CellPoint(i + 1, j), CellPoint(i + 1, j + 1));
                    // The second triangle shares the diagonal from (i, j) to (i+1, j+1), so the
                    // two triangles tile the cell.
                    EmitCell(CellPoint(i, j), CellPoint(i + 1, j + 1), CellPoint(i, j + 1));
                }

            if (cells.Count == 0) return new List<ReliefRegion>();
            Clipper2Lib.PathsD strip = Union(cells, FillRule.NonZero);
            Clipper2Lib.PathsD outline = new Clipper2Lib.PathsD();
            outline.Add(new Clipper2Lib.PathD(r.Outer.Select(q => new Clipper2Lib.PointD(q.X, q.Y))));
            outline.AddRange(r.Holes.Select(h => new Clipper2Lib.PathD(h.Select(q => new Clipper2Lib.PointD(q.X, q.Y)))));
            Clipper2Lib.PathsD kept;
            {
                var cl = new Clipper2Lib.ClipperD(Decimals);
                cl.AddSubject(outline);
                cl.AddClip(strip);
                var dst = new Clipper2Lib.PathsD();
                // Even-odd makes the region's holes cut out of its outer loop before the level
                // strip is intersected.
                cl.Execute(Clipper2Lib.ClipType.Intersection, Clipper2Lib.FillRule.EvenOdd, dst);
                kept = dst;
            }
            // the areas already taken, grown by gap, are kept out of this one
            if (butNot != null && butNot.Count > 0 && kept.Count > 0)
            {
                // Round joins with a miter limit of 2 and 4 decimals, the same precision as the
                // other clips.
                var gapped = gap > 0 ? Clipper.InflatePaths(butNot, gap, Clipper2Lib.JoinType.Round, Clipper2Lib.EndType.Polygon, 2.0, 4) : butNot;
                var cl = new Clipper2Lib.ClipperD(Decimals); cl.AddSubject(kept); cl.AddClip(gapped);
                var fit = new Clipper2Lib.PathsD();
                cl.Execute(Clipper2Lib.ClipType.Difference, Clipper2Lib.FillRule.NonZero, fit);
                kept = fit;
            }
            taken = kept;
            var tree = new Clipper2Lib.PolyTreeD();
            {
                var cl = new Clipper2Lib.ClipperD(Decimals);
                cl.AddSubject(kept);
                cl.Execute(Clipper2Lib.ClipType.Union, Clipper2Lib.FillRule.NonZero, tree);
            }
            var regions = FromTree(tree);
            var d = new List<ReliefRegion>();
            foreach (var q in regions)
            {
                if (IsSliver(q.Outer)) continue;
                q.Holes.RemoveAll(IsSliver);
                q.Depth = r.Depth;
                d.Add(q);
            }
            return d;
        }
        public static double MergeClose = 0.2;
        /// <summary>Plies closer than this count as touching: the shapes they belong to move together around the period.</summary>
        public static double JoinGap = 0.2;
        /// <summary>
        /// The levels a region spans when it takes the whole relief: from the faces (Min) to the
        /// top (Max); a region's own Min and Max start there. A region short of that range stands
        /// its Max less Thickness high.
        /// </summary>
        public const double Min = 0, Max = 1, Thickness = 0;

        /// <summary>
        /// A region holding two or more filled loops, all of them from round shapes
        /// (a single convex loop), is closed over the gaps between them: grown by r
        /// and shrunk back, minus what its neighbours grown by 2r reach outside it.
        /// Null when no region was joined.
        /// </summary>
        private static Clipper2Lib.PathsD CloseMerged(List<ReliefRegion> regions, List<Clipper2Lib.PathsD> shapes, double r)
        {
            int n = regions.Count;
            var box = regions.Select(q => (
                q.Outer.Min(p => p.X), q.Outer.Min(p => p.Y),
                q.Outer.Max(p => p.X), q.Outer.Max(p => p.Y))).ToArray();
            var loops = new int[n];
            var plain = Enumerable.Repeat(true, n).ToArray();
            foreach (var s in shapes)
            {
                // A round shape is a single loop that is convex.
                bool ball = s.Count == 1 && IsConvex(s[0]);
                foreach (var loop in s.Where(l => Clipper2Lib.Clipper.Area(l) > 0))
                {
                    var p = PointIn(loop.Select(v => new Vec2(v.x, v.y)).ToArray());
                    for (int i = 0; i < n; i++)
                        if (p.X >= box[i].Item1 && p.X <= box[i].Item3 && p.Y >= box[i].Item2 && p.Y <= box[i].Item4
                            && Inside(p, regions[i].Outer) && !regions[i].Holes.Any(h => Inside(p, h)))
                        {
                            loops[i]++;
                            // Each loop is counted only in the first region that holds it. A loop
                            // from a shape that is not round marks its region as not plain, and a
                            // plain region is the only kind that gets merged.
                            if (ball) break;
                            plain[i] = false; break;
                        }
                }
            }
            // No region with two or more round loops means there is nothing to merge.
            if (!Enumerable.Range(0, n).Any(i => loops[i] >= 2 && plain[i])) return null;
            Clipper2Lib.PathsD PathsOf(ReliefRegion q)
            {
                var d = new Clipper2Lib.PathsD();
                d.Add(new Clipper2Lib.PathD(q.Outer.Select(v => new Clipper2Lib.PointD(v.X, v.Y))));
                d.AddRange(q.Holes.Select(h => new Clipper2Lib.PathD(h.Select(v => new Clipper2Lib.PointD(v.X, v.Y)))));
                return d;
            }
            Clipper2Lib.PathsD Minus(Clipper2Lib.PathsD y, Clipper2Lib.PathsD z)
            {
                var dd = new Clipper2Lib.PathsD();
                var cl = new Clipper2Lib.ClipperD(Decimals);
                cl.AddSubject(y); cl.AddClip(z);
                cl.Execute(Clipper2Lib.ClipType.Difference, Clipper2Lib.FillRule.NonZero, dd);
                return dd;
            }
            var result = new Clipper2Lib.PathsD();
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                var path = PathsOf(regions[i]);
                if (loops[i] < 2 || !plain[i]) { result.AddRange(path); continue; }
                // Growing by r and shrinking back by r fills gaps narrower than about 2r between
                // loops. It leaves the outer shape nearly unchanged.
                var bridged = Grown(Grown(path, r), -r);
                var others = new Clipper2Lib.PathsD();
                // The box test is only a prefilter. Neighbours farther than 4r cannot reach this
                // region once grown by 2r.
                double pad = 4 * r;
                for (int j = 0; j < n; j++)
                    if (j != i && box[j].Item1 <= box[i].Item3 + pad && box[j].Item3 >= box[i].Item1 - pad
                        && box[j].Item2 <= box[i].Item4 + pad && box[j].Item4 >= box[i].Item2 - pad)
                        others.AddRange(PathsOf(regions[j]));
                if (others.Count > 0)
                {
                    // This is the part of the neighbours grown by 2r that lies outside this
                    // region. Taking it away from the bridge keeps the closed region from
                    // spreading toward its neighbours.
                    var crossing = Minus(Grown(others, 2 * r), path);
                    if (crossing.Count > 0) bridged = Minus(bridged, crossing);
                }
                // a join that Tidy leaves nothing of keeps the region as it was
                bridged = Tidy(bridged);
                if (bridged.Count == 0) result.AddRange(path);
                else { result.AddRange(bridged); any = true; }
            }
            return any ? result : null;
        }

        // Offset by delta with round joins, computed at a fixed 1e-4 resolution
        internal static Clipper2Lib.PathsD Grown(Clipper2Lib.PathsD paths, double delta)
        {
            // Points are scaled by 1e4 to integers, matching the 4 decimals used elsewhere.
            // Coordinates must stay within the Int64 range after scaling.
            var p64 = new Clipper2Lib.Paths64(paths.Select(p => new Clipper2Lib.Path64(
                p.Select(q => new Clipper2Lib.Point64(Math.Round(q.x * 1e4), Math.Round(q.y * 1e4))))));
            // Miter limit 2 and arc tolerance 5 units, which is 0.0005 in model units.
            var co = new Clipper2Lib.ClipperOffset(2.0, 5.0);
            co.AddPaths(p64, Clipper2Lib.JoinType.Round, Clipper2Lib.EndType.Polygon);
            var dst = new Clipper2Lib.Paths64();
            co.Execute(delta * 1e4, dst);
            return new Clipper2Lib.PathsD(dst.Select(p => new Clipper2Lib.PathD(
                p.Select(q => new Clipper2Lib.PointD(q.X / 1e4, q.Y / 1e4)))));
        }

        // a loop none of whose points lies more than 0.0003 to the left of the chord
        // between its neighbours
        private static bool IsConvex(Clipper2Lib.PathD loop)
        {
            int n = loop.Count;
            if (n < 3) return false;
            for (int i = 0; i < n; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % n]; var c = loop[(i + 2) % n];
                double ex = c.x - a.x, ey = c.y - a.y, len = Math.Sqrt(ex * ex + ey * ey);
                if (len < 1e-9) continue;
                // The cross product over the chord length is the signed distance of the middle
                // point from the chord a–c.
                if ((ex * (b.y - a.y) - ey * (b.x - a.x)) / len > 3e-4) return false;
            }
            return true;
        }

        // repeated points go, and so do spikes: a turn of 120° or more next to an
        // edge shorter than 0.02; loops left with fewer than three points are dropped
        private static Clipper2Lib.PathsD Tidy(Clipper2Lib.PathsD paths)
        {
            var clean = new Clipper2Lib.PathsD();
            foreach (var path in paths)
            {
                var q = new Clipper2Lib.PathD();
                foreach (var v in path)
                    if (q.Count == 0 || Math.Abs(v.x - q[q.Count - 1].x) > 1e-3 || Math.Abs(v.y - q[q.Count - 1].y) > 1e-3) q.Add(v);
                // Trailing points that repeat the first one are removed, leaving the loop
                // implicitly closed.
                while (q.Count > 1 && Math.Abs(q[0].x - q[q.Count - 1].x) <= 1e-3 && Math.Abs(q[0].y - q[q.Count - 1].y) <= 1e-3)
                    q.RemoveAt(q.Count - 1);
                bool removed = true;
                while (removed && q.Count > 3)
                {
                    removed = false;
                    for (int i = 0; i < q.Count && q.Count > 3; i++)
                    {
                        var a = q[(i - 1 + q.Count) % q.Count];
                        var c = q[i];
                        var b = q[(i + 1) % q.Count];
                        double ax = c.x - a.x, ay = c.y - a.y, dx = b.x - c.x, dy = b.y - c.y;
                        double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(dx * dx + dy * dy);
                        bool close = Math.Min(la, lb) < 0.02;
                        double turn = Math.Abs(Math.Atan2(ax * dy - ay * dx, ax * dx + ay * dy));
                        // Turns under 120° are kept. A sharp turn is removed only next to a short
                        // edge.
                        if (!close || turn < 2 * Math.PI / 3) continue;
                        q.RemoveAt(i--); removed = true;
                    }
                }
                if (q.Count >= 3) clean.Add(q);
            }
            return clean;
        }

        /// <summary>
        /// Regions wider along X than 0.4·around are cut across X into pieces about
        /// around/3 wide; narrower ones pass whole.
        /// </summary>
        public static List<ReliefRegion> AroundPieces(List<ReliefRegion> regions, double around)
        {
            if (around <= 0) return regions;
            var output = new List<ReliefRegion>();
            foreach (var r in regions)
            {
                double minX = r.Outer.Min(p => p.X), maxX = r.Outer.Max(p => p.X);
                // narrow regions go through whole
                if (maxX - minX <= 0.4 * around) { output.Add(r); continue; }
                // For example, around 6 and width 10 give ceil(10 / 2), which is 5 pieces.
                output.AddRange(Pieces(r, (int)Math.Ceiling((maxX - minX) / (around / 3)), true));
            }
            return output;
        }

        /// <summary>
        /// Cut the region into n pieces along an axis by clipping it against n bands,
        /// with a lap where two pieces meet and a margin of 1 past the outer ends.
        /// </summary>
        public static List<ReliefRegion> Pieces(ReliefRegion r, int n, bool alongX, double lap = 0.5)
        {
            var output = new List<ReliefRegion>();
            double min = alongX ? r.Outer.Min(p => p.X) : r.Outer.Min(p => p.Y);
            double max = alongX ? r.Outer.Max(p => p.X) : r.Outer.Max(p => p.Y);
            n = Math.Max(1, n);
            double p2 = (max - min) / n;

            var subject = new Clipper2Lib.PathsD();
            subject.Add(new Clipper2Lib.PathD(r.Outer.Select(q => new Clipper2Lib.PointD(q.X, q.Y))));
            subject.AddRange(r.Holes.Select(h => new Clipper2Lib.PathD(h.Select(q => new Clipper2Lib.PointD(q.X, q.Y)))));

            for (int i = 0; i < n; i++)
            {
                // Inner bands reach lap past each cut, and the outer ends reach 1 past the
                // extents. For example, min 0, max 9, n 3 and lap 0.5 give the bands [-1, 3.5],
                // [2.5, 6.5] and [5.5, 10].
                double a = min + i * p2 - (i > 0 ? lap : 1.0);
                double b = min + (i + 1) * p2 + (i < n - 1 ? lap : 1.0);

                // the cutter: a band from a to b across the axis
                Clipper2Lib.PathsD cutter;
                if (!alongX)
                    cutter = new Clipper2Lib.PathsD { new Clipper2Lib.PathD { new Clipper2Lib.PointD(-1e7, a), new Clipper2Lib.PointD(1e7, a), new Clipper2Lib.PointD(1e7, b), new Clipper2Lib.PointD(-1e7, b) } };
                else
                    cutter = new Clipper2Lib.PathsD { new Clipper2Lib.PathD { new Clipper2Lib.PointD(a, -1e7), new Clipper2Lib.PointD(b, -1e7), new Clipper2Lib.PointD(b, 1e7), new Clipper2Lib.PointD(a, 1e7) } };

                var cl = new Clipper2Lib.ClipperD(Decimals);
                cl.AddSubject(subject);
                cl.AddClip(cutter);
                var tree = new Clipper2Lib.PolyTreeD();
                // Even-odd lets the holes in the subject cut through each band.
                cl.Execute(Clipper2Lib.ClipType.Intersection, Clipper2Lib.FillRule.EvenOdd, tree);

                foreach (var r2 in FromTree(tree))
                {
                    if (IsSliver(r2.Outer)) continue;
                    r2.Holes.RemoveAll(IsSliver);
                    r2.Depth = r.Depth;
                    output.Add(r2);
                }
            }
            return output;
        }

        /// <summary>
        /// The region joined with a copy of itself shifted along X by period − 0.02;
        /// the biggest resulting region, or the region itself when there is none.
        /// </summary>
        public static ReliefRegion Twice(ReliefRegion r, double period)
        {
            var paths = new Clipper2Lib.PathsD();
            // The copy is shifted 0.02 short of a full period, so a region spanning a whole period
            // overlaps its copy and joins it.
            foreach (double shift in new[] { 0, period - 0.02 })
            {
                paths.Add(new Clipper2Lib.PathD(r.Outer.Select(q => new Clipper2Lib.PointD(q.X + shift, q.Y))));
                paths.AddRange(r.Holes.Select(h => new Clipper2Lib.PathD(h.Select(q => new Clipper2Lib.PointD(q.X + shift, q.Y)))));
            }
            var tree = new Clipper2Lib.PolyTreeD();
            var cl = new Clipper2Lib.ClipperD(Decimals);
            cl.AddSubject(paths);
            cl.Execute(Clipper2Lib.ClipType.Union, Clipper2Lib.FillRule.NonZero, tree);
            // FromTree also returns islands inside holes, so the largest outer loop by absolute
            // area is taken.
            var biggest = FromTree(tree).OrderByDescending(q => Math.Abs(SignedArea(q.Outer))).FirstOrDefault();
            if (biggest == null) return r;
            biggest.Depth = r.Depth;
            return biggest;
        }

        /// <summary>
        /// The pieces' closed loops filled — even-odd for plain pieces, non-zero for
        /// NonZero pieces — and joined into one set. open counts the chains that did not close.
        /// </summary>
        public static Clipper2Lib.PathsD Filled(IEnumerable<Piece2D> pieces, out int open)
        {
            var list = pieces.ToList();
            var solid = Loops(list.Where(p => !p.NonZero), out int o1);
            var xor = Loops(list.Where(p => p.NonZero), out int o2);
            open = o1 + o2;

            Clipper2Lib.PathsD Paths(List<Vec2[]> loops) => new Clipper2Lib.PathsD(loops.Select(l => new Clipper2Lib.PathD(l.Select(q => new Clipper2Lib.PointD(q.X, q.Y)))));

            var filled = new Clipper2Lib.PathsD();
            if (solid.Count > 0) filled.AddRange(Union(Paths(solid), Clipper2Lib.FillRule.EvenOdd));
            if (xor.Count > 0) filled.AddRange(Union(Paths(xor), Clipper2Lib.FillRule.NonZero));
            // The even-odd and non-zero results are unioned once more, so overlaps between the two
            // sets become one fill.
            if (solid.Count > 0 && xor.Count > 0) filled = Union(filled, Clipper2Lib.FillRule.NonZero);
            return filled;
        }

        private static Clipper2Lib.PathsD Union(Clipper2Lib.PathsD paths, Clipper2Lib.FillRule rule)
        {
            var cl = new Clipper2Lib.ClipperD(Decimals);
            cl.AddSubject(paths);
            var dst = new Clipper2Lib.PathsD();
            cl.Execute(Clipper2Lib.ClipType.Union, rule, dst);
            return dst;
        }

        /// <summary>Outer parts of a clipper tree — alternating nesting starts at its children.</summary>
        private static List<ReliefRegion> FromTree(Clipper2Lib.PolyPathD node)
        {
            var d = new List<ReliefRegion>();
            for (int i = 0; i < node.Count; i++)
            {
                var child = node[i];
                // Degenerate loops of fewer than three points are skipped, along with their
                // children.
                if (child.Polygon == null || child.Polygon.Count < 3) continue;
                var r = new ReliefRegion { Outer = child.Polygon.Select(q => new Vec2(q.x, q.y)).ToArray() };
                for (int j = 0; j < child.Count; j++)
                {
                    var cc = child[j];
                    if (cc.Polygon != null && cc.Polygon.Count >= 3)
                        r.Holes.Add(cc.Polygon.Select(q => new Vec2(q.x, q.y)).ToArray());
                    // Loops nested inside a hole are islands and become regions of their own.
                    d.AddRange(FromTree(cc));
                }
                d.Add(r);
            }
            return d;
        }

        /// <summary>
        /// A loop too small to keep: fewer than three points, an area under 0.02, or a
        /// mean width (twice the area over the perimeter) under 0.05.
        /// </summary>
        public static bool IsSliver(Vec2[] loop)
        {
            if (loop == null || loop.Length < 3) return true;
            double a = 0, p = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                var q = loop[i]; var q2 = loop[(i + 1) % loop.Length];
                a += q.X * q2.Y - q2.X * q.Y;
                p += (q2 - q).Length;
            }
            double ar = Math.Abs(a) / 2;
            // For example, a 1 × 1 square has width 2 × 1 / 4, which is 0.5, and is kept. A 0.1 ×
            // 0.2 loop has area 0.02 but width 0.067, and is kept. A 0.05 × 2 loop has width under
            // 0.05 and is dropped.
            return ar < 0.02 || p <= 0 || 2 * ar / p < 0.05;
        }

        /// <summary>
        /// A hole whose area is under gapArea, or whose mean width (twice the area over
        /// the perimeter) is under DefaultGapArea.
        /// </summary>
        public static bool IsSmallGap(Vec2[] loop, double gapArea = DefaultGapArea)
        {
            double a = 0, p = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                var q = loop[i]; var q2 = loop[(i + 1) % loop.Length];
                a += q.X * q2.Y - q2.X * q.Y;
                p += (q2 - q).Length;
            }
            double ar = Math.Abs(a) / 2;
            // The width test always uses DefaultGapArea, whatever gapArea is passed.
            return ar < gapArea || p <= 0 || 2 * ar / p < DefaultGapArea;
        }

        /// <summary>
        /// Open chains of the kept shapes whose both ends lie on the face's edge (or on
        /// the period seam), within tol.
        /// </summary>
        public static List<Vec2[]> EdgeToEdge(IEnumerable<ComposedShape> kept, FaceOutline outline, double tol = 0.2)
        {
            // Without an outline, every point counts as on the edge, so every open chain with two
            // distinct points is returned.
            bool OnEdge(Vec2 p) => outline == null || outline.IsEmpty
                || outline.DistanceToEdge(p, 1.0) <= tol
                || (outline.Period > 0 && Math.Min(Math.Abs(p.X - outline.PeriodStart),
                    Math.Abs(p.X - outline.PeriodStart - outline.Period)) <= tol);
            var d = new List<Vec2[]>();
            foreach (var chain in OpenChains(kept))
            {
                var pts = new List<Vec2>();
                // Consecutive points within 1e-4 of each other are merged before the ends are
                // tested.
                foreach (var p in chain) { if (pts.Count == 0 || (p - pts[pts.Count - 1]).Length > 1e-4) pts.Add(p); }
                if (pts.Count < 2) continue;
                if (OnEdge(pts[0]) && OnEdge(pts[pts.Count - 1])) d.Add(pts.ToArray());
            }
            return d;
        }

        /// <summary>
        /// The curve, shortened by trim at each end, widened into a band of half on
        /// either side with square ends; null when the curve is no longer than two trims.
        /// </summary>
        public static Vec2[] Band(Vec2[] curve, double half, double trim)
        {
            var along = new double[curve.Length];
            for (int i = 1; i < curve.Length; i++) along[i] = along[i - 1] + (curve[i] - curve[i - 1]).Length;
            double total = along[curve.Length - 1];
            // The curve must be longer than both trims together. For example, total 1.0 and trim
            // 0.5 give null.
            if (total <= 2 * trim + 1e-6) return null;
            Vec2 At(double s)
            {
                int i = 1;
                while (i < curve.Length - 1 && along[i] < s) i++;
                // Repeated points along the curve would give a zero-length span. t falls back to 0
                // there, and it is clamped to [0, 1] past the ends.
                double t = along[i] - along[i - 1] > 1e-12 ? (s - along[i - 1]) / (along[i] - along[i - 1]) : 0;
                return curve[i - 1] + (curve[i] - curve[i - 1]) * Math.Max(0, Math.Min(1, t));
            }
            var spine = new List<Vec2> { At(trim) };
            foreach (var (p, s) in curve.Zip(along, (p, s) => (p, s)))
                if (s > trim && s < total - trim) spine.Add(p);
            spine.Add(At(total - trim));
            var a = new List<Vec2>(); var b = new List<Vec2>();
            for (int i = 0; i < spine.Count; i++)
            {
                // A central difference gives the direction, one-sided at the two ends.
                var d = spine[Math.Min(i + 1, spine.Count - 1)] - spine[Math.Max(i - 1, 0)];
                double l = d.Length;
                // A point with no direction is skipped on both sides alike, so a and b keep the
                // same length.
                if (l < 1e-12) continue;
                var n = new Vec2(-d.Y / l, d.X / l);
                a.Add(spine[i] + n * half); b.Add(spine[i] - n * half);
            }
            // b is reversed so the band runs out along one side and back along the other as one
            // loop.
            b.Reverse();
            return a.Concat(b).ToArray();
        }

        /// <summary>
        /// Loops at even nesting depth become regions; loops at odd depth become holes
        /// of the smallest loop around them.
        /// </summary>
        public static List<ReliefRegion> Nest(List<Vec2[]> loops)
        {
            int n = loops.Count;
            var area = loops.Select(l => Math.Abs(SignedArea(l))).ToArray();
            var depth = new int[n];
            var parent = new int[n];
            for (int i = 0; i < n; i++)
            {
                parent[i] = -1;
                var p0 = loops[i][0];
                for (int j = 0; j < n; j++)
                {
                    // Only a strictly larger loop can contain this one. Loops of equal area never
                    // nest.
                    if (i == j || area[j] <= area[i]) continue;
                    // Containment is judged by the first point alone, which assumes the loops do
                    // not cross.
                    if (!Inside(p0, loops[j])) continue;
                    depth[i]++;
                    if (parent[i] < 0 || area[j] < area[parent[i]]) parent[i] = j;
                }
            }
            var outers = new Dictionary<int, ReliefRegion>();
            for (int i = 0; i < n; i++) if (depth[i] % 2 == 0) outers[i] = new ReliefRegion { Outer = loops[i] };
            for (int i = 0; i < n; i++)
                if (depth[i] % 2 == 1 && parent[i] >= 0 && outers.TryGetValue(parent[i], out var o))
                    o.Holes.Add(loops[i]);
            return outers.Values.ToList();
        }

        public static double SignedArea(Vec2[] l)
        {
            double a = 0;
            // This is the shoelace sum over the edges j→i. It is positive for counter-clockwise
            // loops.
            for (int i = 0, j = l.Length - 1; i < l.Length; j = i++) a += (l[j].X - l[i].X) * (l[j].Y + l[i].Y);
            return a / 2;
        }

        public static bool Inside(Vec2 p, Vec2[] poly)
        {
            bool c = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // The edge straddles p.Y here, so the division is never by zero.
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    c = !c;
            }
            return c;
        }

        private static Vec2 PointIn(Vec2[] loop)
        {
            // The vertex mean is tried first. If it falls outside a concave loop, an offset of
            // 1e-3 from each edge's midpoint is tried on either side.
            var c = new Vec2(loop.Average(q => q.X), loop.Average(q => q.Y));
            if (Inside(c, loop)) return c;
            for (int i = 0; i < loop.Length; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % loop.Length];
                var e = b - a;
                if (e.Length < 1e-9) continue;
                var mid = (a + b) * 0.5;
                var n = new Vec2(-e.Y, e.X) * (1e-3 / e.Length);
                if (Inside(mid + n, loop)) return mid + n;
                if (Inside(mid - n, loop)) return mid - n;
            }
            // When nothing tested falls inside, the mean is returned even though it lies outside
            // the loop.
            return c;
        }

        /// <summary>
        /// Build closed loops from pieces whose ends land within 0.01 of each other.
        /// Chains that do not close are counted in `open` and added to openChains when given.
        /// </summary>
        public static List<Vec2[]> Loops(IEnumerable<Piece2D> pieces, out int open, List<Vec2[]> openChains = null)
        {
            const double tol = 0.01;
            open = 0;
            var loops = new List<Vec2[]>();
            var queue = new List<List<Vec2>>();
            foreach (var p in pieces)
            {
                if (p.Points == null || p.Points.Length < 2) continue;
                // A closed piece needs three points to form a loop. Shorter ones join the open
                // chains.
                if (p.Closed && p.Points.Length >= 3) loops.Add(p.Points);
                else queue.Add(p.Points.ToList());
            }
            while (queue.Count > 0)
            {
                var chain = queue[0];
                queue.RemoveAt(0);
                bool grewLoop = true;
                // Pieces are attached at either end, reversed when needed, until the chain closes
                // within tol or nothing more fits.
                while (grewLoop && (chain[0] - chain[chain.Count - 1]).Length > tol)
                {
                    grewLoop = false;
                    for (int i = 0; i < queue.Count; i++)
                    {
                        var c = queue[i];
                        var tail = chain[chain.Count - 1];
                        var head = chain[0];
                        // Skip(1) and Take(Count − 1) drop the shared end point so it appears only
                        // once.
                        if ((c[0] - tail).Length <= tol) chain.AddRange(c.Skip(1));
                        else if ((c[c.Count - 1] - tail).Length <= tol) chain.AddRange(c.Reverse<Vec2>().Skip(1));
                        else if ((c[c.Count - 1] - head).Length <= tol) chain.InsertRange(0, c.Take(c.Count - 1));
                        else if ((c[0] - head).Length <= tol) chain.InsertRange(0, c.Reverse<Vec2>().Take(c.Count - 1));
                        else continue;
                        queue.RemoveAt(i);
                        grewLoop = true;
                        break;
                    }
                }
                // Four points are needed because the closing point repeats the start, leaving at
                // least three after it is removed.
                if (chain.Count >= 4 && (chain[0] - chain[chain.Count - 1]).Length <= tol)
                {
                    chain.RemoveAt(chain.Count - 1);
                    loops.Add(chain.ToArray());
                }
                else
                {
                    open++;
                    openChains?.Add(chain.ToArray());
                }
            }
            return loops;
        }

        /// <summary>The chains of each kept shape that did not close into loops.</summary>
        public static List<Vec2[]> OpenChains(IEnumerable<ComposedShape> kept)
        {
            var list = new List<Vec2[]>();
            foreach (var s in kept) Loops(s.Pieces, out _, list);
            return list;
        }
    }
}
