using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // ------------------------------------------------------------
    //  A crease layout in the parameter plane of a face.
    //
    //  The curves are cut where they cross or touch, and the faces of the
    //  resulting planar graph are grouped into regions.  Where an open curve
    //  ends, a seam carries it on in a straight line to whatever it meets,
    //  and faces split by seams are joined back into one region.
    // ------------------------------------------------------------
    public sealed class CreaseNetwork
    {
        public readonly List<CreasePiece> Pieces = new List<CreasePiece>();
        public readonly List<CreaseRegion> Regions = new List<CreaseRegion>();
        public readonly List<string> Warnings = new List<string>();

        public Vec2 Min, Max;

        const double Eps = 1e-6;

        public const double SoftRadius = 0;
        public const double LinearBlend = 0.3;

        public double Period;             // >0  -> cylindrical: the layout repeats every Period
        public int Seams;

        public static CreaseNetwork Build(IList<(Vec2[] pts, bool closed)> curves,
            Vec2 min, Vec2 max, double step = 0.5, double distanceCell = 2.0,
            double period = 0.0, IList<(Vec2[] pts, bool closed)> cutLines = null)
        {
            // On a cylinder the strip is exactly one period wide, whatever max.X was passed.
            if (period > 0) max = new Vec2(min.X + period, max.Y);
            var net = new CreaseNetwork { Min = min, Max = max, Period = period };

            // 1. every curve is cut where it leaves the boundary; cut lines go in as cut edges
            var segs = new List<(Vec2 a, Vec2 b, CreaseEdge kind)>();
            foreach (var (c, kind) in curves.Select(x => (x, CreaseEdge.Crease))
                .Concat((cutLines ?? new List<(Vec2[] pts, bool closed)>()).Select(x => (x, CreaseEdge.Cut))))
            {
                var p = c.pts;
                if (p == null || p.Length < 2) continue;
                int n = c.closed ? p.Length : p.Length - 1;

                // a cylinder is periodic in X: the layout is overlaid with every copy
                // of itself that drifts onto the strip
                int q0 = 0, q1 = 0;
                if (period > 0)
                {
                    double minX = p.Min(q => q.X), maxX = p.Max(q => q.X);
                    // Copies shifted by e*period for e in [q0, q1] cover every shift that can
                    // bring part of the curve onto [min.X, max.X]. Example: period 10, curve X in
                    // [12, 14], strip [0, 10] gives q0 = floor(-14/10) = -2 and q1 = ceil(-2/10) =
                    // 0.
                    q0 = (int)Math.Floor((min.X - maxX) / period);
                    q1 = (int)Math.Ceiling((max.X - minX) / period);
                }

                for (int e = q0; e <= q1; e++)
                {
                    var off = new Vec2(e * period, 0);
                    for (int i = 0; i < n; i++)
                        AddClipped(segs, p[i] + off, p[(i + 1) % p.Length] + off, min, max, step, kind);
                }
            }

            // the bounding frame joins the graph, hanging off any curve that meets it
            var corner = new[] { min, new Vec2(max.X, min.Y), max, new Vec2(min.X, max.Y) };
            for (int i = 0; i < 4; i++)
                AddSplit(segs, corner[i], corner[(i + 1) % 4], CreaseEdge.Frame, step);

            // 2. an open layout is closed off by seams, in up to eight passes,
            //    and the graph is cut afresh around them
            Graph graph = null;
            for (int pass = 0; pass < 8; pass++)
            {
                graph = Graph.Build(segs, step, period > 0 ? (min.X, max.X) : ((double, double)?)null);
                var seams = graph.SeamsNeeded(min, max);
                if (seams.Count == 0) break;
                foreach (var s in seams) AddSplit(segs, s.a, s.b, CreaseEdge.Seam, step);
                net.Seams += seams.Count;
                if (pass == 7) net.Warnings.Add("some curves could not be joined by seams");
            }

            graph.Pieces(net);
            foreach (var r in net.Regions) r.Index2(distanceCell, period);
            return net;
        }

        // which region a point falls in, -1 if it lies in no piece
        public int RegionAt(Vec2 p)
        {
            foreach (var piece in Pieces)
                if (piece.Contains(p)) return piece.Region;
            // Pieces are tested in order and the first piece that contains p wins.
            return -1;
        }

        // which piece a point falls in, -1 if it lies in none; the first piece that contains p wins
        public int PieceAt(Vec2 p)
        {
            for (int i = 0; i < Pieces.Count; i++)
                if (Pieces[i].Contains(p)) return i;
            return -1;
        }

        // Height of the surface at p, from its distance to the region's creases
        // measured in widths.
        //
        // inside   -> creaseOffset on the crease, rising to surfaceOffset one
        //             width in, following the profile
        // outside  -> falls away from creaseOffset at the profile's slope
        public double Height(int region, Vec2 p, bool inside,
            double creaseOffset, double surfaceOffset, double width, GeoProfile profile)
        {
            if (region < 0) return surfaceOffset;

            width = Math.Max(0.01, width);
            // d is the distance to the nearest crease in widths. Example: width 2 at distance 1
            // gives d = 0.5.
            double d = Regions[region].Distance(p, 2 * width, 0 * width) / width; // distance from curve, in widths

            if (inside)
                return creaseOffset + (surfaceOffset - creaseOffset)
                    * Profile(profile, Math.Max(0, Math.Min(1, d)));

            // Outside, the height carries on linearly past the crease with the profile's slope.
            // Profiles whose slope is 0 stay flat at creaseOffset.
            return creaseOffset - (surfaceOffset - creaseOffset) * Slope(profile) * d;
        }

        static double Profile(GeoProfile p, double t)
        {
            switch (p)
            {
                case GeoProfile.Round:  return 1 - (1 - t) * (1 - t);
                case GeoProfile.Hollow: return t * t;
                case GeoProfile.Smooth: return t * t * (3 - 2 * t);
                default: // Linear
                    // Below 0.7 this rises linearly, reaching 1.4/1.7 at t = 0.7; above it, a
                    // curve reaches 1 at t = 1.
                    return t > 0.7 ? 1 - (1 - t) * (1 - t) / (0.3 * 1.7) : t * 2 / 1.7;
            }
        }
        static double Slope(GeoProfile p)
        {
            switch (p)
            {
                case GeoProfile.Round:  return 2.0;
                // 1/0.85 equals 2/1.7, the slope of the linear part.
                case GeoProfile.Linear: return 1.0 / 0.85;   // the slope of its linear rise
                default:                return 0.0;
            }
        }

        // ---------------------------------------------------------
        //  intersection graph
        // ---------------------------------------------------------
        sealed class Graph
        {
            readonly List<Vec2> _v = new List<Vec2>();
            readonly Dictionary<(long, long), int> _keys = new Dictionary<(long, long), int>();
            readonly Dictionary<(int, int), CreaseEdge> _edges = new Dictionary<(int, int), CreaseEdge>();
            List<int>[] _around;
            double _merge = 1e-5;
            (double left, double right)? _wrap;       // the seam of a cylinder, which a line may run along

            int Vertex(Vec2 p)
            {
                // Vertices are merged through a grid of cells _merge wide; the 3x3 neighbourhood
                // search finds a match lying just across a cell border. Only the first vertex in a
                // cell is keyed, so a later one in an occupied cell overwrites the key and the
                // earlier vertex can only be found by exact cell lookup from its neighbours.
                long kx = (long)Math.Round(p.X / _merge), ky = (long)Math.Round(p.Y / _merge);
                for (long x = kx - 1; x <= kx + 1; x++)
                    for (long y = ky - 1; y <= ky + 1; y++)
                        if (_keys.TryGetValue((x, y), out int k)
                            && (_v[k] - p).Length <= _merge) return k;
                _v.Add(p);
                _keys[(kx, ky)] = _v.Count - 1;
                return _v.Count - 1;
            }

            void Edge(int a, int b, CreaseEdge kind)
            {
                if (a == b) return;
                // where two edges lie one on the other, a real curve outranks the frame,
                // and a crease outranks a seam, so a region always gets a proper crease
                if (_edges.TryGetValue((a, b), out var old) && old <= kind) return;
                _edges[(a, b)] = kind;
                _edges[(b, a)] = kind;
            }

            bool OnLeft(Vec2 p) { return _wrap.HasValue && p.X == _wrap.Value.left; }
            bool OnRight(Vec2 p) { return _wrap.HasValue && p.X == _wrap.Value.right; }

            public static Graph Build(
                List<(Vec2 a, Vec2 b, CreaseEdge kind)> segs, double step, (double left, double right)? wrap = null)
            {
                var g = new Graph { _merge = 1e-5, _wrap = wrap };

                // 1. cut every segment where it crosses another
                //    a uniform grid keeps this close to linear
                double cell = Math.Max(step * 2, 1e-3);
                var grid = new Dictionary<(int, int), List<int>>();
                for (int i = 0; i < segs.Count; i++)
                {
                    var (a, b, _) = segs[i];
                    // The box is widened by Eps so segments that only touch at a cell border still
                    // share a cell.
                    int x0 = (int)Math.Floor((Math.Min(a.X, b.X) - Eps) / cell), x1 = (int)Math.Floor((Math.Max(a.X, b.X) + Eps) / cell);
                    int y0 = (int)Math.Floor((Math.Min(a.Y, b.Y) - Eps) / cell), y1 = (int)Math.Floor((Math.Max(a.Y, b.Y) + Eps) / cell);
                    for (int x = x0; x <= x1; x++)
                        for (int y = y0; y <= y1; y++)
                        {
                            if (!grid.TryGetValue((x, y), out var l)) grid[(x, y)] = l = new List<int>();
                            l.Add(i);
                        }
                }

                var cuts = new List<double>[segs.Count];
                for (int i = 0; i < segs.Count; i++) cuts[i] = new List<double> { 0, 1 };

                var tested = new HashSet<long>();
                foreach (var bucket in grid.Values)
                    for (int p = 0; p < bucket.Count; p++)
                        for (int q = p + 1; q < bucket.Count; q++)
                        {
                            int i = bucket[p], j = bucket[q];
                            // A pair can share many cells; the key encodes (i, j) with i < j so
                            // each pair is tested once.
                            long key = i < j ? (long)i * segs.Count + j : (long)j * segs.Count + i;
                            if (!tested.Add(key)) continue;

                            var (a1, a2, _) = segs[i];
                            var (b1, b2, _) = segs[j];
                            if (Intersect(a1, a2, b1, b2, out double ti, out double tj))
                            {
                                cuts[i].Add(ti);
                                cuts[j].Add(tj);
                            }
                            else Overlap(a1, a2, b1, b2, cuts[i], cuts[j]);
                        }

                // 2. rebuild each segment as pieces and link the joints
                for (int i = 0; i < segs.Count; i++)
                {
                    var (a, b, kind) = segs[i];
                    // Each list always holds 0 and 1, so every segment keeps its own endpoints as
                    // vertices.
                    var ts = cuts[i].Distinct().OrderBy(t => t).ToList();
                    int prev = g.Vertex(Vec2.Lerp(a, b, ts[0]));
                    for (int k = 1; k < ts.Count; k++)
                    {
                        int cur = g.Vertex(Vec2.Lerp(a, b, ts[k]));
                        g.Edge(prev, cur, kind);
                        prev = cur;
                    }
                }

                // Snapping has to run after all vertices exist and before angles are sorted, since
                // it moves vertices and so changes their angles.
                if (wrap != null) g.SnapWrap();

                // 3. order the edges around each vertex
                g._around = new List<int>[g._v.Count];
                for (int i = 0; i < g._v.Count; i++) g._around[i] = new List<int>();
                foreach (var k in g._edges.Keys) g._around[k.Item1].Add(k.Item2);
                for (int i = 0; i < g._v.Count; i++)
                {
                    var o = g._v[i];
                    g._around[i].Sort((x, y) =>
                        Math.Atan2(g._v[x].Y - o.Y, g._v[x].X - o.X)
                            .CompareTo(Math.Atan2(g._v[y].Y - o.Y, g._v[y].X - o.X)));
                }

                return g;
            }

            // ----------------------------------------------------------
            //  Vertices within Eps of either side of the wrap are put on it exactly,
            //  and each one on the right side takes the Y of a vertex on the left
            //  side within 1e-5 of it, so the two sides pair up.
            void SnapWrap()
            {
                var (xl, xr) = _wrap.Value;
                double eps = Eps;
                var left = new List<int>();
                for (int i = 0; i < _v.Count; i++)
                {
                    if (Math.Abs(_v[i].X - xl) < eps) { _v[i] = new Vec2(xl, _v[i].Y); left.Add(i); }
                    else if (Math.Abs(_v[i].X - xr) < eps) _v[i] = new Vec2(xr, _v[i].Y);
                }
                var ys = left.Select(i => _v[i].Y).OrderBy(y => y).ToArray();
                for (int i = 0; i < _v.Count; i++)
                {
                    if (_v[i].X != xr) continue;
                    // BinarySearch gives the complement of the insertion point on a miss, and both
                    // neighbours are tried.
                    int j = Array.BinarySearch(ys, _v[i].Y);
                    if (j < 0) j = ~j;
                    foreach (int k in new[] { j - 1, j })
                        if (k >= 0 && k < ys.Length && Math.Abs(ys[k] - _v[i].Y) < 1e-5)
                        { _v[i] = new Vec2(xr, ys[k]); break; }
                }
            }

            static bool Intersect(Vec2 p, Vec2 p2, Vec2 q, Vec2 q2, out double t, out double u)
            {
                t = u = 0;
                var r = p2 - p; var s = q2 - q;
                double denom = r.X * s.Y - r.Y * s.X;
                // Parallel or collinear pairs give no single crossing; those are left to Overlap.
                if (Math.Abs(denom) < 1e-14) return false;

                var pq = q - p;
                t = (pq.X * s.Y - pq.Y * s.X) / denom;
                u = (pq.X * r.Y - pq.Y * r.X) / denom;
                // Ends that meet within a tiny tolerance still count as crossing;
                // the parameters are then clamped onto the segments.
                double te = 1e-7 / Math.Max(1e-9, r.Length), ue = 1e-7 / Math.Max(1e-9, s.Length);
                // The tolerance is 1e-7 in length, turned into parameter units by each segment's
                // length.
                if (t < -te || t > 1 + te || u < -ue || u > 1 + ue) return false;
                t = Math.Max(0, Math.Min(1, t));
                u = Math.Max(0, Math.Min(1, u));
                return true;
            }

            // Two collinear segments that overlap: each is cut where an end of the
            // other falls strictly inside it.
            static void Overlap(Vec2 p, Vec2 p2, Vec2 q, Vec2 q2, List<double> tp, List<double> tq)
            {
                void On(Vec2 e, Vec2 f, double l2, Vec2 x, List<double> into)
                {
                    double t = ((x - e).X * f.X + (x - e).Y * f.Y) / l2;
                    // Ends that lie at or very close to 0 or 1 are skipped, since those cuts are
                    // already in the list.
                    if (t > 1e-9 && t < 1 - 1e-9) into.Add(t);
                }
                var a = p2 - p; var b = q2 - q;
                double la = a.Length, lb = b.Length;
                if (la < 1e-12 || lb < 1e-12) return;
                // A cross product near zero relative to la*lb means the directions are parallel.
                if (Math.Abs(a.X * b.Y - a.Y * b.X) > 1e-9 * la * lb) return;           // first test: they are parallel
                // This is the distance from q to p's line; parallel segments further apart than
                // this are not on one line.
                if (Math.Abs(((q - p).X * a.Y - (q - p).Y * a.X) / la) > 1e-7) return;  // second: collinear, not parallel
                On(p, a, la * la, q, tp); On(p, a, la * la, q2, tp);
                On(q, b, lb * lb, p, tq); On(q, b, lb * lb, p2, tq);
            }

            // next edge clockwise from (a,b) around b, so faces are walked anticlockwise
            int Next(int a, int b)
            {
                var around = _around[b];
                int i = around.IndexOf(a);
                // Neighbours are sorted by ascending angle, so stepping back one index turns
                // clockwise; the modulo wraps index 0 round to the last entry. A vertex with one
                // neighbour returns that same neighbour, so a free end turns the walk back along
                // its edge.
                return around[(i - 1 + around.Count) % around.Count];
            }

            List<List<int>> Loops()
            {
                var used = new HashSet<(int, int)>();
                var loops = new List<List<int>>();
                foreach (var key in _edges.Keys)
                {
                    if (used.Contains(key)) continue;
                    var loop = new List<int>();
                    int a = key.Item1, b = key.Item2;
                    // The guard bounds the walk at the number of directed edges plus two, so a
                    // walk that never returns to its starting half-edge still stops; its loop is
                    // then kept as it stands.
                    for (int guard = 0; guard < _edges.Count + 2; guard++)
                    {
                        used.Add((a, b));
                        loop.Add(a);
                        int c = Next(a, b);
                        a = b; b = c;
                        if (a == key.Item1 && b == key.Item2) break;
                    }
                    loops.Add(loop);
                }
                return loops;
            }

            Vec2[] Points(List<int> loop) { return loop.Select(i => _v[i]).ToArray(); }

            // An open layout leaves regions without a closed outline.  A seam
            // from each free end, carried on in a straight line until it meets
            // something, closes them off.
            public List<(Vec2 a, Vec2 b)> SeamsNeeded(Vec2 min, Vec2 max)
            {
                var seams = new List<(Vec2, Vec2)>();

                // every free end is carried on in its own direction
                for (int i = 0; i < _v.Count; i++)
                    if (_around[i].Count == 1)
                    {
                        var o = _v[i];
                        var dir = (o - _v[_around[i][0]]).Normalized();
                        AddRay(seams, o, dir, i);
                    }
                // Free ends are joined first; floating parts are only looked at once no free end
                // is left, because the loops are not meaningful while dangling edges remain.
                if (seams.Count > 0) return seams;

                foreach (var loop in Loops())
                {
                    // Anticlockwise faces have positive area, so the one clockwise loop around
                    // each connected part, its outer boundary, has negative area. Such a loop with
                    // no frame edge is a part floating free inside its face.
                    if (Area(Points(loop)) >= 0) continue;   // only negative loops are missing material

                    if (loop.Any(i => _around[i].Any(j => _edges[(i, j)] == CreaseEdge.Frame))) continue;

                    // a loop that touches no frame: reach out from its ends, along x
                    int lo = loop.OrderBy(i => _v[i].X).First();
                    int hi = loop.OrderBy(i => -_v[i].X).First();
                    AddRay(seams, _v[lo], new Vec2(-1, 0), lo);
                    AddRay(seams, _v[hi], new Vec2(1, 0), hi);
                    // Only one floating part is handled per pass; the caller rebuilds the graph
                    // and asks again, up to eight passes in all.
                    break;
                }
                return seams;
            }

            void AddRay(List<(Vec2, Vec2)> seams, Vec2 o, Vec2 dir, int from)
            {
                var hit = Ray(o, dir, from);
                if (hit == null) return;                             // hemmed in on every side

                var end = hit.Value;
                // On a cylinder, an end within Eps of either side of the wrap is put
                // on it exactly.
                if (_wrap.HasValue)
                {
                    var (wl, wr) = _wrap.Value;
                    if (Math.Abs(end.X - wl) < Eps) end = new Vec2(wl, end.Y);
                    else if (Math.Abs(end.X - wr) < Eps) end = new Vec2(wr, end.Y);
                }
                seams.Add((o, end));

                // A seam that ends on the wrap is continued from the other side of it.
                if (!_wrap.HasValue) return;
                var (left, right) = _wrap.Value;
                if (end.X != left && end.X != right) return;

                var other = new Vec2(end.X == left ? right : left, end.Y);
                var more = Ray(other, dir, -1);
                // A ray from the other side starts on the wrap, so from -1 excludes no vertex; a
                // hit closer than Eps is the start itself and is dropped.
                if (more != null && (more.Value - other).Length > Eps) seams.Add((other, more.Value));
            }

            // a ray from o going in dir, stopping at whatever it meets first
            Vec2? Ray(Vec2 o, Vec2 dir, int from)
            {
                double best = double.MaxValue;
                foreach (var key in _edges.Keys)
                {
                    if (key.Item1 > key.Item2) continue;                     // each segment once
                    // Edges touching the free end are skipped, or the ray would hit its own edge
                    // at distance zero.
                    if (key.Item1 == from || key.Item2 == from) continue;
                    var p0 = _v[key.Item1]; var p1 = _v[key.Item2];
                    var e = p1 - p0;
                    double d = dir.X * e.Y - dir.Y * e.X;
                    if (Math.Abs(d) < 1e-14) continue;
                    var op = p0 - o;
                    double t = (op.X * e.Y - op.Y * e.X) / d;
                    double u = (op.X * dir.Y - op.Y * dir.X) / d;
                    // t > Eps keeps the ray from stopping at its own origin; u is allowed 1e-9
                    // past either end so a hit exactly on a vertex is not lost between two edges.
                    if (t > Eps && u >= -1e-9 && u <= 1 + 1e-9 && t < best) best = t;
                }
                return best < double.MaxValue ? (Vec2?)(o + dir * best) : null;
            }

            // A seam splits one of its sides in two, so the region it closes off has
            // to come out as a single region again.  A union-find over the faces
            // puts them back: only the seams may be crossed, so a genuine wall
            // between two regions never is.
            public void Pieces(CreaseNetwork net)
            {
                // Only positive, anticlockwise loops are faces; the outer boundary loops and
                // degenerate loops of near-zero area are dropped.
                var loops = Loops().Where(l => Area(Points(l)) > 1e-9).ToList();

                var faceOf = new Dictionary<(int, int), int>();
                for (int i = 0; i < loops.Count; i++)
                    for (int k = 0; k < loops[i].Count; k++)
                        faceOf[(loops[i][k], loops[i][(k + 1) % loops[i].Count])] = i;

                var parent = Enumerable.Range(0, loops.Count).ToArray();
                // Path halving: each step points x at its grandparent, keeping the trees shallow.
                int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }

                int Face(int a, int b) { return faceOf.TryGetValue((a, b), out int f) ? f : faceOf.TryGetValue((b, a), out f) ? f : -1; }

                foreach (var e in _edges)
                {
                    if (e.Value != CreaseEdge.Seam) continue;
                    // A seam is only merged across when both of its directed halves bound a kept
                    // face.
                    if (!faceOf.TryGetValue(e.Key, out int f0) || !faceOf.TryGetValue((e.Key.Item2, e.Key.Item1), out int f1)) continue;
                    parent[Find(f0)] = Find(f1);
                }

                // On a cylinder, a face along an edge on the left side of the wrap and
                // the face along the matching edge on the right side are one region.
                // Edges whose partner has no face are counted and reported.
                int cut = 0;
                if (_wrap.HasValue)
                {
                    var seamed = new Dictionary<double, int>();
                    // Right-side vertices are keyed by exact Y, which holds because SnapWrap
                    // copied the left side's Y onto them.
                    for (int i = 0; i < _v.Count; i++) if (OnRight(_v[i])) seamed[_v[i].Y] = i;
                    foreach (var key in _edges.Keys)
                    {
                        if (key.Item1 > key.Item2) continue;
                        if (!OnLeft(_v[key.Item1]) || !OnLeft(_v[key.Item2])) continue;
                        if (!seamed.TryGetValue(_v[key.Item1].Y, out int ra)
                            || !seamed.TryGetValue(_v[key.Item2].Y, out int rb)) continue;

                        int f0 = Face(key.Item1, key.Item2), f1 = Face(ra, rb);
                        if (f0 >= 0 && f1 >= 0)
                            parent[Find(f0)] = Find(f1);
                        else
                            cut++;
                    }
                    if (cut > 0)
                        net.Warnings.Add($"{cut} piece(s) of the seam line have no partner on the other side");
                }

                var regionOf = new Dictionary<int, int>();

                for (int i = 0; i < loops.Count; i++)
                {
                    int root = Find(i);
                    if (!regionOf.TryGetValue(root, out int r))
                    {
                        r = net.Regions.Count;
                        regionOf[root] = r;
                        net.Regions.Add(new CreaseRegion { Index = r });
                    }

                    var loop = loops[i];
                    // A repeated vertex means the walk passed the same point twice, so the piece's
                    // outline pinches there.
                    if (loop.Distinct().Count() != loop.Count)
                        net.Warnings.Add($"a region near ({_v[loop[0]].X:0.#}, {_v[loop[0]].Y:0.#}) touches itself");

                    var pts = Points(loop);
                    var piece = new CreasePiece
                    {
                        Polygon = pts,
                        Region = r,
                        Area = Area(pts),
                        Kinds = Enumerable.Range(0, loop.Count).Select(k => _edges[(loop[k], loop[(k + 1) % loop.Count])]).ToArray(),
                        Min = new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)),
                        Max = new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y))
                    };
                    net.Regions[r].Pieces.Add(net.Pieces.Count);
                    net.Pieces.Add(piece);
                }

                // A crease edge belongs to the region on each side of it.
                foreach (var e in _edges)
                {
                    if (e.Value != CreaseEdge.Crease || e.Key.Item1 > e.Key.Item2) continue;

                    var sides = new HashSet<int>();
                    if (faceOf.TryGetValue(e.Key, out int f0)) sides.Add(net.Pieces[f0].Region);
                    if (faceOf.TryGetValue((e.Key.Item2, e.Key.Item1), out int f1)) sides.Add(net.Pieces[f1].Region);
                    foreach (var r in sides) net.Regions[r].Creases.Add((_v[e.Key.Item1], _v[e.Key.Item2]));
                }
            }
        }

        // ---------------------------------------------------------
        //  geometry helpers
        // ---------------------------------------------------------
        static double Area(IList<Vec2> loop)
        {
            double a = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                var p = loop[i]; var q = loop[(i + 1) % loop.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        // Clip a segment to the boundary and append what is left of it.
        static void AddClipped(List<(Vec2, Vec2, CreaseEdge)> into, Vec2 a, Vec2 b, Vec2 min, Vec2 max, double step, CreaseEdge kind = CreaseEdge.Crease)
        {
            double t0 = 0, t1 = 1;
            bool Clip(double p, double q)
            {
                // A segment parallel to this side is kept only if it lies on the inner side of it.
                if (Math.Abs(p) < 1e-15) return q >= 0;
                double r = q / p;
                if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
                else { if (r < t0) return false; if (r < t1) t1 = r; }
                return true;
            }
            double dx = b.X - a.X, dy = b.Y - a.Y;
            if (!Clip(-dx, a.X - min.X) || !Clip(dx, max.X - a.X)
                || !Clip(-dy, a.Y - min.Y) || !Clip(dy, max.Y - a.Y)) return;
            // A segment that clips down to a point or nothing adds no piece.
            if (t1 - t0 < 1e-12) return;

            // Ends that were cut are put exactly on the frame.
            AddSplit(into, OnFrame(a + (b - a) * t0, t0 > 0, min, max),
                           OnFrame(a + (b - a) * t1, t1 < 1, min, max), kind, step);
        }

        // An end that was cut and lies within 1e-9 of a side is put on that
        // side exactly.
        static Vec2 OnFrame(Vec2 p, bool clipped, Vec2 min, Vec2 max)
        {
            if (!clipped) return p;

            double dx = Math.Min(Math.Abs(p.X - min.X), Math.Abs(p.X - max.X));
            double dy = Math.Min(Math.Abs(p.Y - min.Y), Math.Abs(p.Y - max.Y));

            // The nearer kind of side wins, so a cut end near a corner goes onto one side only.
            if (dx <= dy && dx < 1e-9) return new Vec2(Math.Abs(p.X - min.X) < Math.Abs(p.X - max.X) ? min.X : max.X, p.Y);
            if (dy < 1e-9) return new Vec2(p.X, Math.Abs(p.Y - min.Y) < Math.Abs(p.Y - max.Y) ? min.Y : max.Y);
            return p;
        }

        static void AddSplit(List<(Vec2, Vec2, CreaseEdge)> into, Vec2 a, Vec2 b, CreaseEdge kind, double step)
        {
            double len = (b - a).Length;
            if (len < Eps) return;
            // Every piece is at most step long. Example: length 1.2 with step 0.5 gives three
            // pieces of 0.4.
            int n = Math.Max(1, (int)Math.Ceiling(len / step));
            for (int i = 0; i < n; i++)
                into.Add((Vec2.Lerp(a, b, (double)i / n), Vec2.Lerp(a, b, (double)(i + 1) / n), kind));
        }

        // Even-odd fill test.
        public static bool Inside(Vec2[] poly, Vec2 p)
        {
            bool inside = false;
            // j trails i by one, so each edge (j, i) is visited once, including the closing edge.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        public static double SegmentDistance(Vec2 p, Vec2 a, Vec2 b)
        {
            var ab = b - a;
            // A segment of near-zero length is measured as the point a.
            double t = ab.X * ab.X + ab.Y * ab.Y < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / (ab.X * ab.X + ab.Y * ab.Y)));
            return (p - (a + ab * t)).Length;
        }
    }
}
