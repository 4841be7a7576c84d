/*
 * Builds four-sided parameter grids over the chosen pieces of a crease network and records why any
 * piece fails. Outline points are matched by exact coordinates; BuildOnce marks nodes on the
 * outlines, tops them up so every run between nodes stays short and gently curved, and turns each
 * run into a side backed by a shared chain. Split cuts each piece into parts of three or four
 * sides, a union-find gives opposite sides and seam twins one sample count, and a Coons blend
 * fills each grid, which is then checked for folds. Build repeats BuildOnce with extra nodes while
 * that lowers the number of failed pieces. FitPatch and FitPoints turn finished grids into control
 * nets through BsplineFit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// <para>Cover the pieces of a crease network with four-sided patches. A piece
    /// with more sides is cut into parts of at most four, a three-sided part
    /// gets a zero-length fourth side, and each patch is filled with a grid of
    /// parameter points whose opposite sides share one sample count.</para>
    /// </summary>
    public sealed class CreaseQuads
    {
        /// <summary>
        /// Finished grids, one per accepted part; BuildOnce drops every grid of a piece that fails
        /// later, so all grids of a listed piece succeeded.
        /// </summary>
        public readonly List<CreaseQuad> Quads = new List<CreaseQuad>();
        /// <summary>
        /// Why a piece failed, keyed by piece index; Build reads the prefixes "no straight cut" and
        /// "a patch folds" to decide which pieces get more nodes.
        /// </summary>
        public readonly Dictionary<int, string> Failed = new Dictionary<int, string>();
        /// <summary>
        /// Cuts counts every cut made by Split, straight or to a border; Smoothed counts each
        /// smoothing attempt, including grids that still fold afterwards.
        /// </summary>
        public int Cuts, Triangles, Smoothed, AddedNodes;

        /// <summary>
        /// Points are keyed by their exact coordinates, so two pieces share an outline point only
        /// if both store bit-identical values.
        /// </summary>
        static (double, double) K(Vec2 p) { return (p.X, p.Y); }
        /// <summary>
        /// Orders points by X, then Y. Comparing a run's two ends with it picks one walking
        /// direction, so two pieces that meet along a line see its points in the same order.
        /// </summary>
        static bool Less(Vec2 a, Vec2 b) { return a.X < b.X || (a.X == b.X && a.Y < b.Y); }

        static double Cross(Vec2 a, Vec2 b) { return a.X * b.Y - a.Y * b.X; }
        static double Dot(Vec2 a, Vec2 b) { return a.X * b.X + a.Y * b.Y; }

        const double MaxTurn = 100.0 * Math.PI / 180.0;    // a curving crease is split at this turn
        const double MaxAround = 50.0 / 180.0;             // and running round a whole body at this fraction of it

        /// <summary>
        /// spacing sets how many samples a chain wants, clamped to minCount..maxCount; cornerDeg is
        /// the turn above which an outline point becomes a corner; checkPatches also tests the
        /// fitted spline for folds.
        /// </summary>
        public static CreaseQuads Build(CreaseNetwork net, IList<int> pieces, double spacing, int minCount = 4,
            int maxCount = 120, double cornerDeg = 35, bool checkPatches = true)
        {
            // Node positions asked for by later rounds; the set only grows, so each rebuild keeps
            // the nodes from every earlier round.
            var extra = new HashSet<(double, double)>();
            var r = BuildOnce(net, pieces, spacing, minCount, maxCount, cornerDeg, checkPatches, extra, out var used);
            // Pieces that could not be cut or that fold get more nodes and the
            // network is built again, kept only while fewer pieces fail.
            for (int round = 0; round < 3 && r.Failed.Count > 0; round++)
            {
                // Counts new positions across all failed pieces this round; zero stops the
                // retries.
                int added = 0;
                foreach (var kv in r.Failed)
                {
                    // Pieces that touch themselves or have too few corners get no help here.
                    if (!kv.Value.StartsWith("no straight cut") && !kv.Value.StartsWith("a patch folds")) continue;
                    var poly = net.Pieces[kv.Key].Polygon;
                    int n = poly.Length;
                    // Indices of this piece's outline points that were nodes in the most recent
                    // build.
                    var ni = NodeIndices(poly, used);
                    // The count before this piece, so the check below sees whether the bisector
                    // step helped this piece in particular.
                    int piecePrev = added;
                    // From each node along the bisector of its corner to the
                    // nearest outline point across the piece.
                    foreach (int l in ni)
                    {
                        var m = poly[l]; var before = poly[(l - 1 + n) % n]; var after = poly[(l + 1) % n];
                        var d1 = (m - before).Normalized(); var d2 = (after - m).Normalized();
                        // The sum of the incoming and outgoing directions, turned a quarter turn
                        // counter-clockwise, is the corner's bisector pointing to the left of
                        // travel.
                        var dir = new Vec2(-(d1.Y + d2.Y), d1.X + d2.X);
                        // A point where the outline doubles straight back has no bisector.
                        if (dir.Length < 1e-9) continue;
                        dir = dir.Normalized();
                        double nearest = double.MaxValue; int hit = -1;
                        // Casts the bisector ray against every outline edge except the two that
                        // meet at the node.
                        for (int v = 0; v < n; v++)
                        {
                            int w = (v + 1) % n;
                            if (v == l || w == l) continue;
                            var x = poly[v]; var ed = poly[w] - x; var off = x - m;
                            double den = Cross(dir, ed);
                            if (Math.Abs(den) < 1e-12) continue;
                            // Solves m + t·dir = x + u·ed: t is the distance along the unit ray
                            // and u is the fraction along the edge.
                            double t = Cross(off, ed) / den, u = Cross(off, dir) / den;
                            // The nearest forward hit snaps to the nearer end of the edge, because
                            // a node must be an existing outline point (BuildOnce ignores extra
                            // positions that are not).
                            if (t > 1e-6 && u >= 0 && u <= 1 && t < nearest) { nearest = t; hit = u < 0.5 ? v : w; }
                        }
                        // The snapped point must not already be a node, must lie at least two
                        // steps from the source node both ways round, and must be new to extra.
                        if (hit >= 0 && !used.Contains(K(poly[hit])) && Math.Min((hit - l + n) % n, (l - hit + n) % n) >= 2
                            && extra.Add(K(poly[hit]))) added++;
                    }
                    // The midpoint fallback runs only for pieces where no bisector hit was added.
                    if (added > piecePrev) continue;
                    // Otherwise each long enough run between nodes gets one at its middle.
                    for (int a = 0; a < ni.Count; a++)
                    {
                        int start = ni[a];
                        // Steps from this node to the next; zero means the piece has a single
                        // node, so the run is the whole loop.
                        int len = (ni[(a + 1) % ni.Count] - start + n) % n;
                        if (len == 0) len = n;
                        if (len < 3) continue;
                        var pts = Enumerable.Range(0, len + 1).Select(k => poly[(start + k) % n]).ToList();
                        // Canonical order, so a shared run gets the same midpoint whichever piece
                        // walks it.
                        if (Less(pts[pts.Count - 1], pts[0])) pts.Reverse();
                        double tot = 0;
                        for (int k = 1; k < pts.Count; k++) tot += (pts[k] - pts[k - 1]).Length;
                        // Runs shorter than four spacings get no midpoint node.
                        if (tot < 4 * spacing) continue;
                        double acc = 0;
                        // k stops before the last point, so only inner points are chosen: the
                        // first one at which the arc length reaches half the run.
                        for (int k = 1; k + 1 < pts.Count; k++)
                        {
                            acc += (pts[k] - pts[k - 1]).Length;
                            if (acc >= tot / 2)
                            {
                                if (extra.Add(K(pts[k]))) added++;
                                break;
                            }
                        }
                    }
                }
                // Nothing new to try, so the current result stands.
                if (added == 0) break;
                var next = BuildOnce(net, pieces, spacing, minCount, maxCount, cornerDeg, checkPatches, extra, out used);
                // A rebuild is kept only if it fails on strictly fewer pieces; for example 3
                // failures followed by 3 ends the loop and returns the first result.
                if (next.Failed.Count >= r.Failed.Count) break;
                r = next;
            }
            return r;
        }

        static CreaseQuads BuildOnce(CreaseNetwork net, IList<int> pieces, double spacing, int minCount, int maxCount,
            double cornerDeg, bool checkPatches, HashSet<(double, double)> extra, out HashSet<(double, double)> used)
        {
            var r = new CreaseQuads();
            // The lower bound keeps the division by spacing in the sample counts finite.
            spacing = Math.Max(0.001, spacing);

            // The neighbours of every outline point; a point with other than two
            // of them is a node.
            var lines = new Dictionary<(double, double), HashSet<(double, double)>>();
            var edge = new Dictionary<((double, double), (double, double)), CreaseEdge>();
            foreach (var piece in net.Pieces)
                for (int j = 0; j < piece.Polygon.Length; j++)
                {
                    var a = K(piece.Polygon[j]); var b = K(piece.Polygon[(j + 1) % piece.Polygon.Length]);
                    if (!lines.TryGetValue(a, out var la)) lines[a] = la = new HashSet<(double, double)>();
                    if (!lines.TryGetValue(b, out var lb)) lines[b] = lb = new HashSet<(double, double)>();
                    la.Add(b); lb.Add(a);
                    edge[(a, b)] = edge[(b, a)] = piece.Kinds[j];
                }
            var nodes = new HashSet<(double, double)>();
            // With a period, the left and right borders of the view are one seam.
            bool wrap = net.Period > 0;
            // The same line is stored twice with its border x un-wrapped, once at
            // Left and once at Right; it must break on both.
            double wl = net.Min.X, wr = net.Max.X;
            // Returns whether k itself was new; the mirrored twin on the opposite border is added
            // silently and is never counted.
            bool Node((double, double) k)
            {
                bool added = nodes.Add(k);
                if (wrap && (k.Item1 == wl || k.Item1 == wr)) nodes.Add((k.Item1 == wl ? wr : wl, k.Item2));
                return added;
            }
            // Unit directions whose dot product falls below this cosine turn by more than
            // cornerDeg; with 35° the cosine is about 0.819, so a 40° turn (dot about 0.766) makes
            // a node.
            double cosT = Math.Cos(cornerDeg * Math.PI / 180.0);
            // A requested position counts only if it is still an outline point of this network.
            foreach (var k in extra) if (lines.ContainsKey(k)) Node(k);          // nodes asked for by the caller
            foreach (var kv in lines)
            {
                // An end (one neighbour) or a junction (three or more) is always a node.
                if (kv.Value.Count != 2) { Node(kv.Key); continue; }
                // The hash set gives the two neighbours in no fixed order, but swapping them turns
                // d1, d2 into −d2, −d1 and leaves their dot product unchanged.
                var nb = kv.Value.ToArray();
                var p = new Vec2(kv.Key.Item1, kv.Key.Item2);
                var d1 = (p - new Vec2(nb[0].Item1, nb[0].Item2)).Normalized();
                var d2 = (new Vec2(nb[1].Item1, nb[1].Item2) - p).Normalized();
                if (Dot(d1, d2) < cosT) Node(kv.Key);                          // a sharp corner
            }

            // Add nodes until every piece has at least three and no run between
            // two of them turns or wraps round too far.
            for (int pass = 0; pass < 6; pass++)
            {
                bool any = false;
                foreach (int id in pieces)
                {
                    var poly = net.Pieces[id].Polygon;
                    var ni = NodeIndices(poly, nodes);
                    if (ni.Count >= 3)
                        // A run that turns too far, or runs too far round the
                        // body, is split along its way.
                        for (int a = 0; a < ni.Count; a++)
                        {
                            int start = ni[a];
                            // With three or more nodes at distinct indices this is never zero.
                            int len = (ni[(a + 1) % ni.Count] - start + poly.Length) % poly.Length;
                            var pts = Enumerable.Range(0, len + 1).Select(k => poly[(start + k) % poly.Length]).ToList();
                            if (Less(pts[pts.Count - 1], pts[0])) pts.Reverse();
                            // Only positions that are new as nodes are counted.
                            foreach (var m in TurnNodes(pts, MaxTurn)) if (Node(K(m))) { r.AddedNodes++; any = true; }
                            // The allowed sideways reach is the fraction MaxAround of the period.
                            if (wrap) foreach (var m in AroundNodes(pts, net.Period * MaxAround))
                                    if (Node(K(m))) { r.AddedNodes++; any = true; }
                        }
                    else if (ni.Count == 0)
                    {
                        // A piece without any node gets one at its lowest point.
                        var m = poly.Aggregate((a, b) => Less(b, a) ? b : a);
                        // Less prefers the smallest X, then the smallest Y.
                        Node(K(m)); r.AddedNodes++; any = true;
                    }
                    else
                    {
                        // One or two nodes: each run between them gets a node at its arc-length
                        // midpoint.
                        int m0 = poly.Length;
                        for (int a = 0; a < ni.Count; a++)
                        {
                            int start = ni[a]; int LEN = (ni[(a + 1) % ni.Count] - start + m0) % m0;
                            // A single node means one run covering the whole loop.
                            if (LEN == 0) LEN = m0;
                            // A run of one step has no inner point to use.
                            if (LEN < 2) continue;
                            double tot = 0;
                            for (int k = 0; k < LEN; k++) tot += (poly[(start + k + 1) % m0] - poly[(start + k) % m0]).Length;
                            double acc = 0;
                            for (int k = 1; k < LEN; k++)
                            {
                                acc += (poly[(start + k) % m0] - poly[(start + k - 1) % m0]).Length;
                                if (acc >= tot / 2)
                                {
                                    // Stops at the midpoint if it is already a node, without
                                    // counting it.
                                    if (!Node(K(poly[(start + k) % m0]))) break;
                                    r.AddedNodes++; any = true; break;
                                }
                            }
                        }
                    }
                }
                if (!any) break;
            }

            // Chains keyed by the first two points in canonical order, so both pieces along a
            // shared run get the same chain.
            var chains = new Dictionary<((double, double), (double, double)), Chain>();
            var all = new List<Chain>();
            // Each part to fill: its piece, four sides in order round the loop, and whether the
            // fourth side was added with zero length.
            var items = new List<(int piece, Side[] sides, bool tri)>();

            foreach (int id in pieces)
            {
                var poly = net.Pieces[id].Polygon;
                int n = poly.Length;
                // Two outline points at one place leave a side of zero length,
                // which has no direction.
                if (poly.Select(K).Distinct().Count() != n) { r.Failed[id] = "the piece touches itself"; continue; }
                var nodeIdx = NodeIndices(poly, nodes);
                // Counted after the top-up passes, which can still leave fewer than three.
                if (nodeIdx.Count < 3) { r.Failed[id] = $"only {nodeIdx.Count} corners"; continue; }
                // The outline between consecutive nodes, kept as drawn.
                var sides = new List<Side>();
                for (int a = 0; a < nodeIdx.Count; a++)
                {
                    int start = nodeIdx[a];
                    int len = (nodeIdx[(a + 1) % nodeIdx.Count] - start + n) % n;
                    var pts = new List<Vec2>(len + 1);
                    for (int k = 0; k <= len; k++) pts.Add(poly[(start + k) % n]);
                    sides.Add(SideOf(pts, chains, all));
                }
                var leaves = new List<Side[]>();
                // Chains made for cuts go into all but not into chains, so they are never shared
                // by key; only sides whose chain lies on the view border may receive a border cut.
                var fail = Split(sides, leaves, newPts => { var c = NewChain(newPts, all); return c; },
                    ref r.Cuts, s => IsViewEdge(s.C, net.Min, net.Max, wrap));
                if (fail != null) { r.Failed[id] = fail; continue; }
                foreach (var leaf in leaves)
                {
                    // Every cut leaves at least three sides on each part, so a part that is not
                    // four-sided is three-sided.
                    if (leaf.Length == 4) items.Add((id, leaf, false));
                    else
                    {
                        // A three-sided part becomes a quad with a zero-length
                        // fourth side at its sharpest corner.
                        int at = 0; double sharp = double.MaxValue;
                        for (int k = 0; k < 3; k++)
                        {
                            // Interior of the previous side and leaf[k] is the angle at leaf[k]'s
                            // start.
                            double a = Interior(leaf[(k + 2) % 3], leaf[k]);
                            if (a < sharp) { sharp = a; at = k; }
                        }
                        var s = leaf[at].Start;
                        // The sides run from the sharpest corner s round the loop and back to s,
                        // so the added side from s to s closes the loop at that corner.
                        var back = new[] { leaf[at], leaf[(at + 1) % 3], leaf[(at + 2) % 3], new Side { C = NewChain(new[] { s, s }, all) } };
                        items.Add((id, back, true));
                    }
                }
            }

            // Opposite sides of a patch, and a line on the seam with its twin,
            // take one common sample count.
            int[] parent = Enumerable.Range(0, all.Count).ToArray();
            // Path halving keeps the parent chains short.
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            foreach (var it in items)
            {
                var s = it.sides;
                parent[Find(s[0].C.Id)] = Find(s[2].C.Id);
                parent[Find(s[1].C.Id)] = Find(s[3].C.Id);
            }
            if (wrap) foreach (var c in all)
                {
                    // Only chains lying fully on the left border look for a twin on the right.
                    if (!c.Points.All(p => p.X == wl)) continue;
                    // A border chain has constant X, so its canonical order runs by Y, and the
                    // twin's key is the same two Y values at the right border's X.
                    var other = (K(new Vec2(wr, c.Points[0].Y)), K(new Vec2(wr, c.Points[1].Y)));
                    if (chains.TryGetValue(other, out var twin)) parent[Find(c.Id)] = Find(twin.Id);
                }
            var counts = new Dictionary<int, int>();
            foreach (var c in all)
            {
                // Example: length 10 with spacing 1 wants ceil(10)+1 = 11 samples, clamped to
                // minCount..maxCount; a zero-length chain wants 1 and is raised to minCount. Each
                // group takes its largest want.
                int want = Math.Max(minCount, Math.Min(maxCount, (int)Math.Ceiling(c.Length / spacing) + 1));
                int g = Find(c.Id);
                counts[g] = Math.Max(counts.TryGetValue(g, out var w) ? w : 0, want);
            }
            foreach (var c in all) c.Samples = Resample(c.Points, counts[Find(c.Id)]);

            foreach (var it in items)
            {
                // One folding part fails the whole piece, so its remaining parts are skipped.
                if (r.Failed.ContainsKey(it.piece)) continue;
                var q = it.sides;
                // Sides 2 and 3 were tied to sides 0 and 1, so they have the same counts.
                int nu = q[0].C.Samples.Length, nv = q[1].C.Samples.Length;
                Vec2 B(int k) { return q[0].Sample(k); }
                Vec2 R(int k) { return q[1].Sample(k); }
                // Sides 2 and 3 run backwards round the loop; reading them reversed makes T run
                // the same way as B and L the same way as R.
                Vec2 T(int k) { return q[2].Sample(nu - 1 - k); }
                Vec2 L(int k) { return q[3].Sample(nv - 1 - k); }
                // The grid between the four sides, blended from them.
                var grid = new Vec2[nu, nv];
                // The corners follow from the sides meeting end to start: L(0) equals c00 and
                // L(nv−1) equals c01.
                Vec2 c00 = B(0), c10 = B(nu - 1), c11 = T(nu - 1), c01 = T(0);
                for (int a = 0; a < nu; a++)
                    for (int b = 0; b < nv; b++)
                    {
                        if (b == 0) grid[a, b] = B(a);
                        else if (b == nv - 1) grid[a, b] = T(a);
                        else if (a == 0) grid[a, b] = L(b);
                        else if (a == nu - 1) grid[a, b] = R(b);
                        else
                        {
                            double u = (double)a / (nu - 1), v = (double)b / (nv - 1);
                            // A Coons blend: the two ruled blends of opposite sides minus the
                            // bilinear blend of the corners. At the centre u = v = 0.5 it is half
                            // the sum of the four side midpoints minus a quarter of the corner
                            // sum.
                            grid[a, b] = B(a) * (1 - v) + T(a) * v + L(b) * (1 - u) + R(b) * u
                                - (c00 * ((1 - u) * (1 - v)) + c10 * (u * (1 - v)) + c11 * (u * v) + c01 * ((1 - u) * v));
                        }
                    }
                // && binds tighter than ||, so the spline test runs only with checkPatches, and
                // only when the cells themselves do not fold.
                if (Folded(grid) || checkPatches && PatchFolds(grid))
                {
                    // Smoothing leaves the boundary where it is, so neighbouring patches still
                    // meet.
                    Smooth(grid);
                    r.Smoothed++;
                    if (Folded(grid) || checkPatches && PatchFolds(grid))
                    {
                        r.Failed[it.piece] = $"a patch folds ({(it.tri ? "triangle" : "quad")} {nu} × {nv}, corners "
                            + string.Join(", ", q.Select(x => $"({x.Start.X:0.#}, {x.Start.Y:0.#}) {x.C.Length:0.#} mm")) + ")";
                        continue;
                    }
                }
                if (it.tri) r.Triangles++;
                r.Quads.Add(new CreaseQuad { Piece = it.piece, Grid = grid, Triangle = it.tri });
            }
            // A piece can fail after some of its parts were already added; those grids are removed
            // here.
            r.Quads.RemoveAll(x => r.Failed.ContainsKey(x.Piece));
            // The caller uses this node set to see which outline points are already nodes.
            used = nodes;
            return r;
        }

        /// <summary>
        /// Returns inner points of a run that split its total absolute turning into equal shares,
        /// or none if the run turns by max or less.
        /// </summary>
        static IEnumerable<Vec2> TurnNodes(List<Vec2> pts, double max)
        {
            if (pts.Count < 3) yield break;
            var turn = new double[pts.Count];
            for (int k = 1; k + 1 < pts.Count; k++)
            {
                var n1 = pts[k] - pts[k - 1]; var n2 = pts[k + 1] - pts[k];
                // The signed angle between consecutive segments, summed as absolute values, so
                // S-bends count both ways.
                turn[k] = turn[k - 1] + Math.Abs(Math.Atan2(Cross(n1, n2), Dot(n1, n2)));
            }
            turn[pts.Count - 1] = turn[pts.Count - 2];
            double total = turn[pts.Count - 1];
            if (total <= max) yield break;
            // Shares are at most a quarter turn: 200° of turning gives ceil(2.22) = 3 parts and
            // new nodes where the turning reaches about 66.7° and 133.3°.
            int parts = (int)Math.Ceiling(total / (Math.PI / 2));
            for (int j = 1; j < parts; j++)
            {
                int at = 1;
                while (at < pts.Count - 2 && turn[at] < total * j / parts) at++;
                yield return pts[at];
            }
        }

        /// <summary>
        /// The same split, measured by the accumulated absolute change in X.
        /// </summary>
        static IEnumerable<Vec2> AroundNodes(List<Vec2> pts, double max)
        {
            if (pts.Count < 3 || max <= 0) yield break;
            var reach = new double[pts.Count];
            for (int k = 1; k < pts.Count; k++) reach[k] = reach[k - 1] + Math.Abs(pts[k].X - pts[k - 1].X);
            double total = reach[pts.Count - 1];
            if (total <= max) yield break;
            // Parts are 90% of max so every piece stays under it; with max 100 and a total of 250,
            // ceil(250/90) = 3 parts and nodes near reach 83.3 and 166.7.
            int parts = (int)Math.Ceiling(total / (max * 90 / 100));
            for (int j = 1; j < parts; j++)
            {
                int at = 1;
                while (at < pts.Count - 2 && reach[at] < total * j / parts) at++;
                yield return pts[at];
            }
        }

        /// <summary>
        /// Indices come out ascending, which the run walks rely on.
        /// </summary>
        static List<int> NodeIndices(Vec2[] poly, HashSet<(double, double)> nodes)
        {
            var res = new List<int>();
            for (int j = 0; j < poly.Length; j++) if (nodes.Contains(K(poly[j]))) res.Add(j);
            return res;
        }

        // The direction a side leaves its start in, taken over a short reach
        // so that a tiny first segment does not decide it.
        static Vec2 Tangent(Side s)
        {
            var p = s.Start;
            // The reach is at most 1 and at most a third of the side's length.
            double reach = Math.Min(1.0, s.C.Length / 3);
            for (int k = 1; k < s.Count; k++)
            {
                var q = s.Point(k);
                if ((q - p).Length >= reach || k == s.Count - 1) return (q - p).Normalized();
            }
            return (s.End - p).Normalized();
        }

        // The angle at the corner between two sides, counter-clockwise from the
        // direction the next side leaves in to the direction back along the
        // previous one.
        static double Interior(Side before, Side after)
        {
            var from = Tangent(after);
            var to = Tangent(before.Reversed);
            // For a counter-clockwise square this gives 90° at each corner; the result lies in [0,
            // 2π).
            return CcwAngle(from, to);
        }

        static double CcwAngle(Vec2 from, Vec2 to)
        {
            // Atan2 of the cross and dot products gives the signed angle; negatives are moved up
            // by a full turn.
            double a = Math.Atan2(Cross(from, to), Dot(from, to));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        // Cut a piece of more than four sides into parts of at most four, one
        // cut at a time; returns why it cannot be done, or null.
        static string Split(List<Side> sides, List<Side[]> done, Func<Vec2[], Chain> newChain, ref int cuts,
            Func<Side, bool> free = null, int depth = 0)
        {
            int k = sides.Count;
            // Parts of four or fewer sides are finished as they are.
            if (k <= 4) { done.Add(sides.ToArray()); return null; }
            var poly = new List<Vec2>();
            // The last point of each side is the next side's start, so it is left out.
            foreach (var s in sides) for (int j = 0; j < s.Count - 1; j++) poly.Add(s.Point(j));
            var polyArr = poly.ToArray();

            double bestScore = double.MaxValue;
            int bi = -1, bj = -1;
            // A straight cut from the start of one side to the start of another,
            // kept inside the piece and leaving no angle sharper than allowed.
            // Parts nearer to four sides win first, then the shorter cut over
            // the sine of its sharpest angle.
            void Allow(double sharpest)
            {
                for (int a = 0; a < k; a++)
                    for (int b = 2; b <= k - 2; b++)
                    {
                        int cc = (a + b) % k;
                        if (cc < a) continue;
                        var p1 = sides[a].Start; var p2 = sides[cc].Start;
                        var dv = p2 - p1; double L = dv.Length;
                        if (L < 1e-9) continue;
                        double ia = Interior(sides[(a - 1 + k) % k], sides[a]);
                        double iA = CcwAngle(Tangent(sides[a]), dv.Normalized());
                        double ib = Interior(sides[(cc - 1 + k) % k], sides[cc]);
                        double iB = CcwAngle(Tangent(sides[cc]), (p1 - p2).Normalized());
                        // The cut must leave each corner strictly between its two sides, that is,
                        // into the piece.
                        if (iA <= 0 || iA >= ia || iB <= 0 || iB >= ib) continue;
                        // The smallest of the four angles the cut makes with the sides at its
                        // ends.
                        double worst = Math.Min(Math.Min(iA, ia - iA), Math.Min(iB, ib - iB));
                        if (worst < sharpest * Math.PI / 180.0) continue;
                        if (!CreaseNetwork.Inside(polyArr, Vec2.Lerp(p1, p2, 0.5))) continue;
                        if (Crosses(polyArr, p1, p2)) continue;
                        // The two parts have cc−a+1 and k−(cc−a)+1 sides. For k = 6 with a = 0, cc
                        // = 3 both parts are four-sided and score 0; cc = 2 gives 3 and 5 sides,
                        // 1+1. The factor 1e9 makes the side counts outweigh length and angle.
                        double score = (W(cc - a + 1) + W(a - cc - 1 + k + 2)) * 1e9
                            + L / Math.Sin(Math.Min(worst, Math.PI / 2));
                        if (score < bestScore) { bestScore = score; bi = a; bj = cc; }
                    }
            }
            Allow(12);
            if (bi < 0 && free != null && depth < 12)
            {
                // No straight cut between corners: cut from a corner to a point
                // on a side along the border of the view instead, at its middle
                // or level with the corner, meeting that side steeply enough.
                double best = double.MaxValue; int bci = -1, bcj = -1; Vec2 at = default(Vec2);
                for (int i = 0; i < k; i++)
                    for (int j = 0; j < k; j++)
                    {
                        // A cut may not end on the corner's own side or on the side that ends at
                        // the corner.
                        if (j == i || (j + 1) % k == i || !free(sides[j])) continue;
                        var c0 = sides[i].Start; var o = sides[j].Start; var dv = sides[j].End - o;
                        double slen = dv.Length; if (slen < 1e-6) continue;
                        var du = dv * (1 / slen);
                        // The corner's projection onto the side, as a fraction of the side's
                        // chord.
                        double u = Dot(c0 - o, du) / slen;
                        double innate = Interior(sides[(i - 1 + k) % k], sides[i]);
                        // The foot of the perpendicular is tried only when it lies clear of the
                        // side's ends; the middle is always tried.
                        double[] pulls = u > 0.03 && u < 0.97 ? new[] { u, 0.5 } : new[] { 0.5 };
                        foreach (double q in pulls)
                        {
                            var hit = o + dv * q;
                            var csa = hit - c0; double lx = csa.Length;
                            if (lx < 1e-6) continue;
                            double sw = CcwAngle(Tangent(sides[i]), csa.Normalized());
                            if (sw <= 0 || sw >= innate) continue;
                            double worst = Math.Min(sw, innate - sw);
                            // The angle between the cut and the side, from 0 to 90°; it must be at
                            // least 60° and the sharpest angle at the corner at least 20°.
                            double at2 = Math.Asin(Math.Min(1, Math.Abs(Cross(du, csa * (1 / lx)))));
                            if (worst < 20 * Math.PI / 180 || at2 < Math.PI / 3) continue;
                            if (!CreaseNetwork.Inside(polyArr, Vec2.Lerp(c0, hit, 0.5))) continue;
                            if (Crosses(polyArr, c0, hit)) continue;
                            int ra = (j - i + k) % k + 2, rb = (i - j - 1 + k) % k + 2;
                            // Part counts first, then length over the sine of the sharpest angle,
                            // plus a term that grows as the cut meets the side less squarely.
                            double score = (W(ra) + W(rb)) * 1e9 + lx / Math.Sin(Math.Min(Math.Min(worst, at2), Math.PI / 2)) + 5 * lx * (1 - Math.Sin(at2));
                            if (score < best) { best = score; bci = i; bcj = j; at = hit; }
                        }
                    }
                if (bci >= 0)
                {
                    cuts++;
                    // Split the border side at the hit point and cut across to it.
                    var sc = sides[bcj]; var s0 = sc.Start; var dv2 = sc.End - s0;
                    // The hit's position along the side's chord; the side's own points are sorted
                    // to either half by the same measure, and points within 1e-9 of it are
                    // dropped.
                    double pos = Dot(at - s0, dv2) / Dot(dv2, dv2);
                    var ptsA = new List<Vec2>(sc.Count); for (int t = 0; t < sc.Count; t++) ptsA.Add(sc.Point(t));
                    var ptsH = ptsA.Where(p => Dot(p - s0, dv2) / Dot(dv2, dv2) < pos - 1e-9).Concat(new[] { at }).ToArray();
                    var ptsB = new[] { at }.Concat(ptsA.Where(p => Dot(p - s0, dv2) / Dot(dv2, dv2) > pos + 1e-9)).ToArray();
                    var ha = new Side { C = newChain(ptsH) }; var hb = new Side { C = newChain(ptsB) };
                    var free2 = new Side { C = newChain(new[] { sides[bci].Start, at }) };
                    var partA = new List<Side>();
                    // partA runs from the corner to the hit, then back along the cut; partB runs
                    // from the hit round to the corner, then along the cut to the hit.
                    for (int t = bci; t != bcj; t = (t + 1) % k) partA.Add(sides[t]);
                    partA.Add(ha); partA.Add(free2.Reversed);
                    var partB = new List<Side> { hb };
                    for (int t = (bcj + 1) % k; t != bci; t = (t + 1) % k) partB.Add(sides[t]);
                    partB.Add(free2);
                    // Only border cuts deepen the recursion, which caps them at twelve levels; if
                    // the first part fails, the second is not tried.
                    return Split(partA, done, newChain, ref cuts, free, depth + 1)
                        ?? Split(partB, done, newChain, ref cuts, free, depth + 1);
                }
            }
            // Failing that, a straight cut may leave sharper angles.
            if (bi < 0) Allow(3);
            // Build looks for this prefix when choosing pieces to give more nodes.
            if (bi < 0)
                return $"no straight cut splits its {k} sides (corners " + string.Join(", ",
                    Enumerable.Range(0, k).Select(i => $"({sides[i].Start.X:0.#}, {sides[i].Start.Y:0.#}) {Interior(sides[(i - 1 + k) % k], sides[i]) * 180 / Math.PI:0}°")) + ")";
            cuts++;
            var cutter = new Side { C = newChain(new[] { sides[bi].Start, sides[bj].Start }) };
            var partP = new List<Side>();
            // bi < bj holds because Allow only keeps pairs with cc above a, so this part needs no
            // wrap.
            for (int t = bi; t < bj; t++) partP.Add(sides[t]);
            partP.Add(cutter.Reversed);
            var partR = new List<Side>();
            for (int t = bj; t != bi; t = (t + 1) % k) partR.Add(sides[t]);
            partR.Add(cutter);
            return Split(partP, done, newChain, ref cuts, free, depth) ?? Split(partR, done, newChain, ref cuts, free, depth);
        }

        /// <summary>
        /// Whether segment a–b meets any edge of the polygon other than the edges that touch a or
        /// b, which are matched by exact equality.
        /// </summary>
        static bool Crosses(Vec2[] poly, Vec2 a, Vec2 b)
        {
            var d = b - a;
            for (int j = 0; j < poly.Length; j++)
            {
                var p1 = poly[j]; var p2 = poly[(j + 1) % poly.Length];
                if (p1.Equals(a) || p1.Equals(b) || p2.Equals(a) || p2.Equals(b)) continue;
                var ed = p2 - p1;
                double den = Cross(d, ed);
                var w = p1 - a;
                if (Math.Abs(den) < 1e-15)
                {
                    // A parallel edge on the same line counts as crossing.
                    if (Math.Abs(Cross(w, d)) < 1e-12 * Math.Max(1, d.Length)) return true;
                    continue;
                }
                double t = Cross(w, ed) / den, u = Cross(w, d) / den;
                // The small tolerances make touching an edge at its end count as a crossing.
                if (t > -1e-9 && t < 1 + 1e-9 && u > -1e-9 && u < 1 + 1e-9) return true;
            }
            return false;
        }

        /// <summary>
        /// One walking direction over a chain; Rev reads both its points and its samples from the
        /// far end.
        /// </summary>
        private struct Side { public Chain C; public bool Rev;
            public Vec2 Start { get { return Rev ? C.Points[C.Points.Length - 1] : C.Points[0]; } }
            public Vec2 End { get { return Rev ? C.Points[0] : C.Points[C.Points.Length - 1]; } }
            public Vec2 Point(int k) { return Rev ? C.Points[C.Points.Length - 1 - k] : C.Points[k]; }
            public int Count { get { return C.Points.Length; } }
            public Vec2 Sample(int k) { return Rev ? C.Samples[C.Samples.Length - 1 - k] : C.Samples[k]; }
            public Side Reversed { get { return new Side { C = C, Rev = !Rev }; } } }
        /// <summary>
        /// Id is the chain's index in all and its element in the union-find.
        /// </summary>
        private sealed class Chain { public int Id; public Vec2[] Points; public double Length; public Vec2[] Samples; }

        // The side along the given points; a line shared by two pieces is kept
        // in one chain, stored from its lesser end, and each piece walks it its
        // own way.
        static Side SideOf(List<Vec2> pts, Dictionary<((double, double), (double, double)), Chain> chains,
            List<Chain> all)
        {
            // A closed run starts and ends at the same point, so its second and second-to-last
            // points pick the direction instead.
            bool rev = Less(pts[pts.Count - 1], pts[0])
                || (pts[pts.Count - 1].Equals(pts[0]) && pts.Count > 2 && Less(pts[pts.Count - 2], pts[1]));
            var e = rev ? Enumerable.Reverse(pts).ToArray() : pts.ToArray();
            // A shared run is found by its first two canonical points.
            var key = (K(e[0]), K(e[1]));
            Chain c;
            if (!chains.TryGetValue(key, out c))
            {
                double L = 0;
                for (int k = 1; k < e.Length; k++) L += (e[k] - e[k - 1]).Length;
                c = new Chain { Id = all.Count, Points = e, Length = L };
                chains[key] = c; all.Add(c);
            }
            return new Side { C = c, Rev = rev };
        }

        // A side lying along the border of the view; a cut may end in the
        // middle of such a side.
        static bool IsViewEdge(Chain c, Vec2 min, Vec2 max, bool wrap)
        {
            // A cut may end on a top or bottom border; in a wrapped view the left and right
            // borders are a seam, not an edge, so they are left out.
            var pts = c.Points;
            return pts.All(q => q.Y == min.Y) || pts.All(q => q.Y == max.Y)
                || (!wrap && (pts.All(q => q.X == min.X) || pts.All(q => q.X == max.X)));
        }

        /// <summary>
        /// Registered in all for sampling but never in the chain map, so these chains are never
        /// shared by key.
        /// </summary>
        static Chain NewChain(Vec2[] pts, List<Chain> all)
        {
            double L = 0; for (int k = 1; k < pts.Length; k++) L += (pts[k] - pts[k - 1]).Length;
            var c = new Chain { Id = all.Count, Points = pts, Length = L };
            all.Add(c); return c;
        }

        static double W(int c)
        {
            // The penalty for a part of c sides: 4 costs 0, 3 costs 1, 5 costs 1, 6 costs 2.
            return c == 4 ? 0 : c == 3 ? 1 : c - 4;
        }

        // A Hermite patch through the grid mapped by f, with the tangents
        // across its edges taken by finite differences; null where f fails.
        public static double[,,] FitPatch(Vec2[,] g, Func<Vec2, Vec3?> f, double e = 0.005)
        {
            // The difference between the first two points divided by the first parameter step; the
            // third point and c are not used.
            Vec3 H3(Vec3 a, Vec3 b, Vec3 c, int cnt)
            {
                var t = BsplineFit.HermiteParams(cnt);
                return (b - a) * (1 / (t[1] - t[0]));
            }
            Vec2 H2(Vec2 a, Vec2 b, Vec2 c, int cnt)
            {
                var t = BsplineFit.HermiteParams(cnt);
                return (b - a) * (1 / (t[1] - t[0]));
            }
            void Put(double[,,] arr, int i, int j, Vec3 v)
            {
                arr[i, j, 0] = v.X; arr[i, j, 1] = v.Y; arr[i, j, 2] = v.Z;
            }
            // Needs at least three points each way, since the edges read indices 2 and n−3.
            int n = g.GetLength(0), m = g.GetLength(1);
            var xyz = new Vec3[n, m]; var pts = new double[n, m, 3];
            for (int a = 0; a < n; a++) for (int b = 0; b < m; b++)
                {
                    var p = f(g[a, b]);
                    if (p == null) return null;
                    xyz[a, b] = p.Value; pts[a, b, 0] = p.Value.X; pts[a, b, 1] = p.Value.Y; pts[a, b, 2] = p.Value.Z;
                }

            // The tangent across an edge at one of its points, by a one-sided
            // difference going inward; a point f cannot map fails the patch.
            bool failed = false;
            Vec3 Across(Vec2 v, Vec2 side, int sign, int cnt)
            {
                double len = side.Length;
                if (len < 1e-12) return new Vec3(0, 0, 0);
                var t = BsplineFit.HermiteParams(cnt);
                // A tenth of the first grid step measured in the plane, but at least e.
                double h = Math.Max(e, 0.1 * len * (t[1] - t[0]));
                var unit = side * (sign / len);
                var x0 = f(v); var x1 = f(v + unit * h); var x2 = f(v + unit * (2 * h));
                if (x0 == null || x1 == null || x2 == null) { failed = true; return new Vec3(0, 0, 0); }
                // (4·x1 − 3·x0 − x2)/(2h) is a second-order one-sided derivative along unit;
                // multiplying by sign·len turns it into the derivative per Hermite parameter in
                // the increasing direction.
                return (x1.Value * 4 - x0.Value * 3 - x2.Value) * (1 / (2 * h)) * (sign * len);
            }
            D2(n); D2(m);
            var qa = new double[2, m, 3]; var qb = new double[n, 2, 3];
            for (int b = 0; b < m; b++)
            {
                Vec3 s, t;
                // At the corner columns the tangent comes from the mapped edge points; inside, f
                // is probed across the edge.
                if (b == 0 || b == m - 1) { s = H3(xyz[0, b], xyz[1, b], xyz[2, b], n); t = -H3(xyz[n - 1, b], xyz[n - 2, b], xyz[n - 3, b], n); }
                else { s = Across(g[0, b], H2(g[0, b], g[1, b], g[2, b], n), 1, n); t = Across(g[n - 1, b], H2(g[n - 1, b], g[n - 2, b], g[n - 3, b], n) * -1, -1, n); }
                Put(qa, 0, b, s); Put(qa, 1, b, t);
            }
            for (int l = 0; l < n; l++)
            {
                Vec3 s, t;
                if (l == 0 || l == n - 1) { s = H3(xyz[l, 0], xyz[l, 1], xyz[l, 2], m); t = -H3(xyz[l, m - 1], xyz[l, m - 2], xyz[l, m - 3], m); }
                else { s = Across(g[l, 0], H2(g[l, 0], g[l, 1], g[l, 2], m), 1, m); t = Across(g[l, m - 1], H2(g[l, m - 1], g[l, m - 2], g[l, m - 3], m) * -1, -1, m); }
                Put(qb, l, 0, s); Put(qb, l, 1, t);
            }
            if (failed) return null;
            var ab = new double[2, 2, 3];
            for (int ei = 0; ei < 2; ei++) for (int ej = 0; ej < 2; ej++)
                {
                    int i = ei == 0 ? 0 : n - 1, i1 = ei == 0 ? 1 : n - 2;
                    int j = ej == 0 ? 0 : m - 1, j1 = ej == 0 ? 1 : m - 2;
                    // The sign flips at the far ends, because there the mixed difference is taken
                    // against the parameter direction.
                    double s = (n + 1) / 2.0 * (m + 1) / 2.0 * (ei == 0 ? 1 : -1) * (ej == 0 ? 1 : -1);
                    Put(ab, ei, ej, (xyz[i1, j1] - xyz[i1, j] - xyz[i, j1] + xyz[i, j]) * s);
                }
            // Returns null if f failed at a grid point or during any probe.
            return BsplineFit.InterpolateHermite(pts, qa, qb, ab);
        }

        // The control net of the surface interpolating a grid of points.
        public static double[,,] FitPoints(Vec3[,] p)
        {
            int n = p.GetLength(0), m = p.GetLength(1);
            var pts = new double[n, m, 3];
            for (int a = 0; a < n; a++) for (int b = 0; b < m; b++) { pts[a, b, 0] = p[a, b].X; pts[a, b, 1] = p[a, b].Y; pts[a, b, 2] = p[a, b].Z; }
            return BsplineFit.Interpolate(pts);
        }

        static void Smooth(Vec2[,] g)
        {
            int n = g.GetLength(0), m = g.GetLength(1);
            // Sweeps in place, so updated values feed the same pass; the number of passes grows
            // with the grid's larger dimension.
            for (int pass = 0; pass < 4 * Math.Max(n, m); pass++)
                for (int a = 1; a + 1 < n; a++)
                    for (int b = 1; b + 1 < m; b++)
                        g[a, b] = (g[a - 1, b] + g[a + 1, b] + g[a, b - 1] + g[a, b + 1]) * 0.25;
        }

        // Weights of a three-point first difference at the start of n Hermite
        // parameters.
        internal static (double, double, double) D2(int n)
        {
            var s = BsplineFit.HermiteParams(n);
            double L = s[1] - s[0], M = s[2] - s[1];
            // Weights for samples 0, 1, 2 with steps L and M; with equal unit steps they are
            // (−1.5, 2, −0.5).
            return (-(2 * L + M) / (L * (L + M)), (L + M) / (L * M), -L / (M * (L + M)));
        }

        // Whether the surface interpolating the grid turns over anywhere,
        // tested at the middles of half-cells.
        internal static bool PatchFolds(Vec2[,] g)
        {
            int n = g.GetLength(0), m = g.GetLength(1);
            var pts = new double[n, m, 3];
            // Z stays zero, so the fitted surface lies flat in the plane.
            for (int i = 0; i < n; i++) for (int j = 0; j < m; j++) { pts[i, j, 0] = g[i, j].X; pts[i, j, 1] = g[i, j].Y; }
            var s = NurbsSurface.FromGrid(BsplineFit.Interpolate(pts));
            // u = (2i+1)·du lands on the middle of each half-cell; for n = 5, du = 0.0625 and u
            // runs over 0.0625, 0.1875, …, 0.9375.
            double du = 0.25 / (n - 1), dv = 0.25 / (m - 1);
            double h = 0.0001 * Math.Min(du, dv);
            for (int i = 0; i < 2 * (n - 1); i++)
                for (int j = 0; j < 2 * (m - 1); j++)
                {
                    double u = (2 * i + 1) * du, v = (2 * j + 1) * dv;
                    var a = s.PointAt01(u, v); var b = s.PointAt01(u + h, v); var c = s.PointAt01(u, v + h);
                    // A negative cross product of the two small forward steps means the surface
                    // has turned over relative to the grid's counter-clockwise order.
                    if ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) < 0) return true;
                }
            return false;
        }

        static Vec2[] Resample(Vec2[] pts, int n)
        {
            var res = new Vec2[n];
            var cum = new double[pts.Length];
            // Cumulative arc length at each input point.
            for (int i = 1; i < pts.Length; i++) cum[i] = cum[i - 1] + (pts[i] - pts[i - 1]).Length;
            double L = cum[pts.Length - 1];
            int j = 0;
            for (int k = 0; k < n; k++)
            {
                // The ends are copied exactly, so chains that share an end keep matching samples.
                if (k == 0) { res[k] = pts[0]; continue; }
                if (k == n - 1) { res[k] = pts[pts.Length - 1]; continue; }
                double t = L * k / (n - 1);
                while (j < pts.Length - 2 && cum[j + 1] < t) j++;
                double seg = cum[j + 1] - cum[j];
                // A zero-length stretch, such as the added side of a three-sided part, returns its
                // point.
                res[k] = seg < 1e-300 ? pts[j] : Vec2.Lerp(pts[j], pts[j + 1], (t - cum[j]) / seg);
            }
            return res;
        }

        static bool Folded(Vec2[,] g)
        {
            int n = g.GetLength(0), m = g.GetLength(1);
            for (int a = 0; a + 1 < n; a++)
                for (int b = 0; b + 1 < m; b++)
                {
                    var c = g[a, b]; var dd = g[a + 1, b]; var e = g[a + 1, b + 1]; var f = g[a, b + 1];
                    // The cell is split along each of its diagonals into two triangles: t1, t2 for
                    // one diagonal and t3, t4 for the other.
                    double t1 = Cross(dd - c, e - c), t2 = Cross(e - c, f - c), t3 = Cross(dd - c, f - c), t4 = Cross(e - dd, f - dd);
                    double eps = -1e-12 * Math.Max(Math.Abs(t1) + Math.Abs(t2), Math.Abs(t3) + Math.Abs(t4));
                    // A cell passes if either split has both triangles non-negative, within a
                    // scaled tolerance, and a positive total; a cell against a zero-length side
                    // still passes.
                    bool p1 = t1 >= eps && t2 >= eps && t1 + t2 > 0, p2 = t3 >= eps && t4 >= eps && t3 + t4 > 0;
                    if (!p1 && !p2) return true;
                }
            return false;
        }
    }
}
