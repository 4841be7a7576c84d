using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Lining shapes up along paths (Shape tiling).</summary>
    public static class PathLayout
    {
        /// <summary>Join edges into chains where their ends meet; anything that branches is named, not guessed.</summary>
        public static List<PathChain> Join(IList<PathPiece> pieces, double tolMm, bool reverse, double cornerAngleDeg, out string error)
        {
            error = null;
            var list = pieces.Where(p => p?.Points != null && p.Points.Length >= 2).ToList();
            var chains = new List<PathChain>();
            if (list.Count == 0) { error = "No curve to place bodies along."; return chains; }
            var nodes = new List<Vec3>();
            // Ends closer than tolMm share one node. The first stored node within tolerance wins,
            // so the order of the pieces decides which point stands for a cluster.
            int NodeOf(Vec3 p) { for (int i = 0; i < nodes.Count; i++) if ((nodes[i] - p).Length <= tolMm) return i; nodes.Add(p); return nodes.Count - 1; }
            var end = new (int a, int b)[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                var pts = list[i].Points;
                // A piece whose own ends meet sits on one node at both ends. It therefore counts
                // twice at that node in the branch check below.
                bool closedAlone = list[i].Closed || (pts[0] - pts[pts.Length - 1]).Length <= tolMm;
                int a = NodeOf(pts[0]); end[i] = (a, closedAlone ? a : NodeOf(pts[pts.Length - 1]));
            }
            var onNode = new List<int>[nodes.Count];
            for (int i = 0; i < nodes.Count; i++) onNode[i] = new List<int>();
            for (int i = 0; i < list.Count; i++) { onNode[end[i].a].Add(i); onNode[end[i].b].Add(i); }
            // More than two piece ends on one node means the path forks. A lone closed piece
            // already fills both slots of its node, so anything else touching it counts as a
            // branch.
            for (int i = 0; i < nodes.Count; i++)
                if (onNode[i].Count > 2)
                { var p = nodes[i]; error = $"{onNode[i].Count} curves meet at ({p.X:0.##}, {p.Y:0.##}, {p.Z:0.##}) mm — a path cannot branch. Pick one way through."; return new List<PathChain>(); }

            var used = new bool[list.Count];
            while (true)
            {
                int first = -1;
                // Each chain is seeded from the unused piece with the lowest Item. Chains
                // therefore come out in Item order, whatever order the pieces were passed in.
                for (int i = 0; i < list.Count; i++) if (!used[i] && (first < 0 || list[i].Item < list[first].Item)) first = i;
                if (first < 0) break;
                int f = first, w = end[first].a;
                // Walk backwards from the seed to a free end, so an open chain is built from one
                // end. On a ring the walk stops when it comes back to the seed.
                if (end[first].a != end[first].b)
                    while (true)
                    {
                        int nx = -1;
                        foreach (var o in onNode[w]) if (o != f && !used[o]) { nx = o; break; }
                        if (nx < 0 || nx == first) break;
                        f = nx; w = end[nx].a == w ? end[nx].b : end[nx].a;
                    }
                var c = new PathChain();
                int cur = f, node = w;
                while (true)
                {
                    used[cur] = true;
                    bool forward = end[cur].a == node;
                    c.Pieces.Add((list[cur], !forward));
                    int nnode = forward ? end[cur].b : end[cur].a;
                    int nxt = -1;
                    foreach (var o in onNode[nnode]) if (o != cur && !used[o]) { nxt = o; break; }
                    // The chain is closed only if the walk ended back on its starting node. A
                    // single piece counts as closed only when it was marked closed on its own.
                    if (nxt < 0) { c.Closed = nnode == w && (c.Pieces.Count > 1 || end[cur].a == end[cur].b); break; }
                    node = nnode; cur = nxt;
                }
                // Orient the chain so the lowest-Item piece runs in its own direction. Without
                // this, the walk-back could leave the path running opposite to how that edge was
                // drawn.
                int anchor = c.Pieces.FindIndex(p => p.Piece == list[first]);
                if (c.Pieces[anchor].Rev)
                {
                    c.Pieces.Reverse();
                    for (int i = 0; i < c.Pieces.Count; i++) c.Pieces[i] = (c.Pieces[i].Piece, !c.Pieces[i].Rev);
                    anchor = c.Pieces.Count - 1 - anchor;
                }
                // A ring has no natural start, so it is rotated to begin at the lowest-Item piece.
                // This keeps s = 0 at a predictable place.
                if (c.Closed && anchor > 0)
                {
                    var rotated = c.Pieces.Skip(anchor).Concat(c.Pieces.Take(anchor)).ToList();
                    c.Pieces.Clear();
                    c.Pieces.AddRange(rotated);
                }
                if (reverse)
                {
                    c.Pieces.Reverse();
                    for (int i = 0; i < c.Pieces.Count; i++) c.Pieces[i] = (c.Pieces[i].Piece, !c.Pieces[i].Rev);
                }
                Build(c, cornerAngleDeg);
                chains.Add(c);
            }
            return chains;
        }

        /// <summary>Build one chain: its points, its length, the joints, the corners.</summary>
        private static void Build(PathChain c, double cornerAngleDeg)
        {
            var pts = new List<Vec3>(); var start = new List<double>(); double total = 0;
            var s = new List<double>();
            foreach (var (piece, rev) in c.Pieces)
            {
                var p = rev ? piece.Points.Reverse().ToList() : piece.Points.ToList();
                // A closed piece gets its first point repeated at the end, so its length includes
                // the closing segment.
                if (piece.Closed && (p[0] - p[p.Count - 1]).Length > 1e-9) p.Add(p[0]);
                if (pts.Count > 0)
                {
                    // A joint is an exact shared point: each piece starts on the last point of the one
                    // before, so a small gap between two curves' ends adds no length to the chain.
                    p[0] = pts[pts.Count - 1];
                    start.Add(total);
                    for (int i = 1; i < p.Count; i++) { total += (p[i] - p[i - 1]).Length; pts.Add(p[i]); s.Add(total); }
                }
                else { start.Add(0); pts.Add(p[0]); s.Add(0); for (int i = 1; i < p.Count; i++) { total += (p[i] - p[i - 1]).Length; pts.Add(p[i]); s.Add(total); } }
            }
            // A closed chain ends on its first point: add it if the ends are apart, otherwise land the last point on it.
            if (c.Closed && pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length > 1e-9)
            { total += (pts[0] - pts[pts.Count - 1]).Length; pts.Add(pts[0]); s.Add(total); }
            else if (c.Closed && pts.Count > 1) pts[pts.Count - 1] = pts[0];
            start.Add(total);
            c.Points = pts.ToArray(); c.S = s.ToArray(); c.PieceStart = start.ToArray();
            double cosLimit = Math.Cos(cornerAngleDeg * Math.PI / 180.0);
            for (int i = 1; i < c.Pieces.Count; i++) c.Joints.Add(c.PieceStart[i]);
            // On a closed multi-piece chain the seam at s = 0 is a real joint between the last
            // piece and the first.
            if (c.Closed && c.Pieces.Count > 1) c.Joints.Insert(0, 0);
            // A one-piece closed chain has no joints; its seam is checked as a corner on its own.
            if (c.Closed && c.Pieces.Count == 1 && c.Direction(0, true).Dot(c.Direction(c.Length, false)) < cosLimit)
                c.Corners.Add(0);
            foreach (double j in c.Joints)
            {
                // At s = 0 on a ring, the incoming direction is the one arriving at s = L.
                var dBack = c.Direction(j == 0 && c.Closed ? c.Length : j, false);
                var dFore = c.Direction(j, true);
                if (dBack.Dot(dFore) < cosLimit) c.Corners.Add(j);
            }
        }

        /// <summary>Every layout term a body's place depends on (for the Formula box's autocomplete).</summary>
        public static readonly string[] FormulaVariables = new[] { "t", "s", "L", "te", "le", "e" };

        /// <summary>Where every body goes, and its size there.</summary>
        public static List<PathPoint> Layout(IList<PathChain> chains, PathParams p, out string note)
        {
            var notes = new List<string>();
            var pts = new List<PathPoint>();
            // Edges left out: the passed set plus every edge marked Skip. A point on one is dropped from
            // the layout, not from the curve.
            var skip = p.Skip != null ? new HashSet<int>(p.Skip) : new HashSet<int>();
            // Edges marked Skip in their own settings join the passed skip list.
            foreach (var e in p.Edges.Values) if (e.Skip) skip.Add(e.Item);
            for (int ci = 0; ci < chains.Count; ci++)
            {
                var c = chains[ci];
                if (c.Length < 1e-6) continue;
                foreach (double s in Positions(c, p, notes))
                {
                    // Hitting MaxPoints ends the whole layout at once. Later chains get no bodies
                    // at all.
                    if (pts.Count >= p.MaxPoints) { notes.Add($"stopped at {p.MaxPoints:N0} bodies (Max shapes)"); note = string.Join("; ", notes.Distinct()); return pts; }
                    var pt = Point(c, ci, s, p);
                    if (Skipped(c, pt.S, skip)) continue;
                    pts.Add(pt);
                }
            }
            note = notes.Count == 0 ? null : string.Join("; ", notes.Distinct());
            return pts;
        }

        private static PathPoint Point(PathChain c, int ci, double s, PathParams p)
        {
            double L = c.Length;
            // On a ring, s is wrapped into [0, L). A value a hair under L is then snapped to 0, so
            // the seam is never reported twice.
            if (c.Closed) { if (s < 0 || s >= L) { s %= L; if (s < 0) s += L; } }
            if (c.Closed && s > L - 1e-9) s = 0;
            // Snap a position that is within float noise of a piece start onto it, so it is found as a joint.
            foreach (double b in c.PieceStart) if (Math.Abs(b - s) < 1e-6) { s = b; break; }
            var pos = c.At(s, out var tan);
            bool joint = c.Joints.Any(j => Math.Abs(j - s) < 1e-6) || (c.Closed && s < 1e-6 && c.Corners.Contains(0));
            double miter = 1;
            if (joint)
            {
                var dBack = c.Direction(s < 1e-6 && c.Closed ? L : s, false);
                var dFore = c.Direction(s, true);
                var bis = dBack + dFore;
                // Exactly 180 degrees: the tangents cancel and the bisector is zero; fall back to the forward direction.
                tan = bis.Length > 1e-9 ? bis.Normalized() : dFore;
                // Miter factor from the half angle between the two directions.
                double cos2 = Math.Sqrt(Math.Max(0, (1 + Math.Max(-1, Math.Min(1, dBack.Dot(dFore)))) / 2));
                // Worked example: a 90° turn gives dot = 0, cos2 = √0.5 ≈ 0.707 and miter ≈ 1.414.
                // The cap of 4 applies once cos2 ≤ 0.25, which is a turn of roughly 151° or more.
                miter = cos2 > 0.25 ? 1 / cos2 : 4; // cap runaway growth at very tight folds
            }
            int piece = c.PieceAt(s);
            double len = c.PieceStart[piece + 1] - c.PieceStart[piece];
            double tePoint = len > 1e-12 ? (s - c.PieceStart[piece]) / len : 0;
            var result = new PathPoint
            {
                Chain = ci, S = s, T = L > 0 ? s / L : 0, Piece = piece, Item = c.Pieces[piece].Piece.Item,
                TE = tePoint,
                Position = pos, Tangent = tan, AtJoint = joint, Miter = miter
            };
            var edge = EdgeOf(c, p, s);
            // Size multiplies the ramps by the edge's own size; each offset adds the edge's own value to the ramps.
            result.Scale = SizeAt(c, p, s);
            result.Rotation = Combined(p, PathRampTarget.Rotation, c, s) + (edge?.Rotation ?? 0);
            result.NormalOffset = Combined(p, PathRampTarget.NormalOffset, c, s) + (edge?.NormalOffset ?? 0);
            result.InwardOffset = Combined(p, PathRampTarget.InwardOffset, c, s) + (edge?.InwardOffset ?? 0);
            return result;
        }

        private static PathEdge EdgeOf(PathChain c, PathParams p, double s)
        {
            if (p.Edges == null || p.Edges.Count == 0) return null;
            double L = c.Length; if (c.Closed && L > 0) { if (s < 0 || s >= L) { s %= L; if (s < 0) s += L; } }
            return p.Edges.TryGetValue(c.Pieces[c.PieceAt(Math.Max(0, Math.Min(L, s)))].Piece.Item, out var e) ? e : null;
        }

        private static double SizeAt(PathChain c, PathParams p, double s)
        {
            // Both factors are percentages. Ramps at 120 and an edge size of 50 give 1.2 × 0.5 =
            // 0.6.
            return Combined(p, PathRampTarget.Size, c, s) / 100.0 * (EdgeOf(c, p, s)?.Size ?? 100) / 100.0;
        }

        /// <summary>Compose the ramps for one target along the path, starting from that target's neutral: 100% for Size, 0 for an offset.</summary>
        public static double Combined(PathParams p, PathRampTarget target, PathChain c, double s)
        {
            // Size and Spacing ramps multiply as percentages, starting from 100. Two ramps at 120
            // and 50 give 100 × 1.2 × 0.5 = 60. Offsets and rotation ramps simply add, starting
            // from 0.
            bool mul = target == PathRampTarget.Size || target == PathRampTarget.Spacing;
            double v = mul ? 100 : 0;
            double L = c.Length;
            // Only values past L wrap, so s = L itself stays at the end of the last piece rather
            // than jumping to 0.
            if (c.Closed && L > 0) { if (s < 0 || s > L) { s %= L; if (s < 0) s += L; } }
            // The terms a formula is given: t over the whole chain, s, L, and te, le, e for the edge being drawn.
            int piece = c.PieceAt(Math.Max(0, Math.Min(L, s)));
            double len = c.PieceStart[piece + 1] - c.PieceStart[piece];
            double te = len > 1e-12 ? Math.Max(0, Math.Min(1, (s - c.PieceStart[piece]) / len)) : 0;
            double t = L > 0 ? Math.Max(0, Math.Min(1, s / L)) : 0;
            foreach (var r in p.Ramps)
                if (r.Enabled && r.Target == target)
                {
                    double delta = r.Value(t, s, L, te, len, piece);
                    v = mul ? v * delta / 100.0 : v + delta;
                }
            return v;
        }

        /// <summary>True if this point lies on the part of an edge that is left out (an edge's own list counts).</summary>
        private static bool Skipped(PathChain c, double s, HashSet<int> skip)
        {
            if (skip == null || skip.Count == 0) return false;
            int piece = c.PieceAt(s);
            if (!skip.Contains(c.Pieces[piece].Piece.Item)) return false;
            // A join is shared with the piece before it: drop it only if that piece is left out too
            // (or there is none).
            if (Math.Abs(s - c.PieceStart[piece]) >= 1e-6) return true;
            // On an open chain the first piece has no piece before it, so its start point goes
            // with it.
            int before = piece > 0 ? piece - 1 : (c.Closed ? c.Pieces.Count - 1 : -1);
            return before < 0 || skip.Contains(c.Pieces[before].Piece.Item);
        }

        // ----------------------------------------------------------------
        //  Spacing is worked out per body, then fitted exactly.
        //
        //  Every gap can depend on ramps, edge values and the body sizes at both
        //  its ends, so the layout walks from the start of a span and scales every
        //  gap until the last body lands on the span's end.
        // ----------------------------------------------------------------

        /// <summary>
        /// The s of the next body after s. The gap depends on where it ends, so it is
        /// refined a few times.
        /// </summary>
        private static double Next(PathChain c, PathParams p, double s, double lambda)
        {
            double near = s + Step(c, p, s, s, lambda);
            // The gap is read at its own midpoint, which depends on where it ends. So the end is
            // re-estimated six more times as a fixed-point iteration.
            for (int i = 0; i < 6; i++) near = s + Step(c, p, s, near, lambda);
            return near;
        }

        /// <summary>The gap from s to s2, read at its midpoint; with a constant gap the bodies' own
        /// sizes at both ends are added.</summary>
        private static double Step(PathChain c, PathParams p, double s, double s2, double lambda)
        {
            double mid = (s + s2) / 2;
            var edge = EdgeOf(c, p, mid);
            double spacing = (edge != null && edge.Own && edge.By == PathEdgeSpacing.Spacing && edge.Spacing > 0)
                                 ? edge.Spacing : p.Spacing;
            double step = lambda * Math.Max(0.001, spacing)
                              * Combined(p, PathRampTarget.Spacing, c, mid) / 100.0;
            if (p.ConstantGap && p.BodyLength > 0)
            {
                double a = SizeAt(c, p, s), b = SizeAt(c, p, s2);
                // With a constant gap, the body length grows with the mean size of the two bodies.
                // For BodyLength 10 and sizes 1.5 and 1.5, the step gains 10 × (1.5 − 1) = 5.
                step += p.BodyLength * ((a + b) / 2 - 1);
            }
            // The floor keeps every step positive. This guarantees that the walks in StepsIn and
            // the whole-loop layout always advance.
            return Math.Max(Math.Max(0.01, 0.01 * spacing), step);
        }

        /// <summary>How many steps it takes to walk from a to b at λ = 1, the last one counted as a fraction.</summary>
        private static double StepsIn(PathChain c, PathParams p, double a, double b)
        {
            double at = a;
            int i = 0;
            for (; i < 100000; i++)
            {
                double next = Next(c, p, at, 1);
                // The last step counts as a fraction. If three full steps reach 30 and a fourth
                // would reach 40 with b = 35, the result is 3.5.
                if (next >= b) return i + (b - at) / Math.Max(1e-12, next - at);
                at = next;
            }
            return i;
        }

        /// <summary>λ such that n steps from a land on b, found by bisection.</summary>
        private static double Fit(PathChain c, PathParams p, double a, double b, int n)
        {
            double End(double lam)
            {
                double at = a;
                for (int i = 0; i < n; i++) at = Next(c, p, at, lam);
                return at;
            }
            // Bisection relies on the end point growing as λ grows. hi is doubled until it
            // overshoots b, up to 1e6, and then halved 60 times.
            double lo = 0.0001, hi = 1;
            while (End(hi) < b && hi < 1e6) hi *= 2;
            for (int i = 0; i < 60; i++) { double m = (lo + hi) / 2; if (End(m) < b) lo = m; else hi = m; }
            return (lo + hi) / 2;
        }

        /// <summary>n steps from a to b, fitted: a, the bodies between, and b.</summary>
        private static List<double> Fitted(PathChain c, PathParams p, double a, double b, int n)
        {
            var loop = new List<double> { a };
            // A zero count or an empty span yields only its start point.
            if (n <= 0 || b - a < 1e-9) return loop;
            double lam = Fit(c, p, a, b, n);
            double at = a;
            for (int i = 1; i < n; i++) { at = Next(c, p, at, lam); loop.Add(at); }
            // The last body is put exactly on b rather than on the computed end, so fitting error
            // never shifts the span's end.
            loop.Add(b);
            return loop;
        }

        /// <summary>Where every body goes, as a number along the chain.</summary>
        private static List<double> Positions(PathChain c, PathParams p, List<string> notes)
        {
            double L = c.Length;
            // Span breaks come from every joint, from sharp corners only, or from none, depending
            // on the Joints setting.
            var joints = (p.Joints == PathJoints.EveryVertex ? c.Joints : p.Joints == PathJoints.SharpCorners ? c.Corners : new List<double>()).ToList();
            for (int i = 0; i < c.Pieces.Count; i++)
                if (p.Edges != null && p.Edges.TryGetValue(c.Pieces[i].Piece.Item, out var e) && e.Own)
                { joints.Add(c.PieceStart[i]); joints.Add(c.Closed && i == c.Pieces.Count - 1 ? 0 : c.PieceStart[i + 1]); }
            joints = joints.OrderBy(x => x).ToList();
            // Breaks closer than 1e-6 are merged, so no span has zero length.
            for (int i = joints.Count - 1; i > 0; i--) if (joints[i] - joints[i - 1] < 1e-6) joints.RemoveAt(i);
            if (c.Closed && joints.Count == 0)
            {
                // With no breaks, a ring is fitted from the inset start all the way round to start
                // + L. That last point equals the first, so it is removed.
                double start = Math.Max(0, p.StartInset) % L;
                int ringSteps = p.By == PathSpacing.Count ? Math.Max(1, p.Count) : Math.Max(1, Round(StepsIn(c, p, start, start + L)));
                var ring = Fitted(c, p, start, start + L, ringSteps);
                ring.RemoveAt(ring.Count - 1);
                return ring;
            }
            var spans = new List<(double a, double b, bool first, bool last)>();
            if (c.Closed)
                for (int i = 0; i < joints.Count; i++) { double a = joints[i], b = i + 1 < joints.Count ? joints[i + 1] : joints[0] + L; spans.Add((a, b, false, false)); }
            else
            {
                double f = Math.Max(0, p.StartInset), t = L - Math.Max(0, p.EndInset);
                // When the insets meet or cross, one body is placed at the chain's middle instead
                // of none.
                if (t - f < 1e-9) { notes.Add("the insets leave no room on a chain: one body in its middle"); return new List<double> { L / 2 }; }
                var inner = joints.Where(x => x > f + 1e-6 && x < t - 1e-6).ToList();
                var cut = new List<double> { f }; cut.AddRange(inner); cut.Add(t);
                for (int i = 0; i + 1 < cut.Count; i++) spans.Add((cut[i], cut[i + 1], i == 0, i + 2 == cut.Count));
            }
            var positions = new List<double>();
            // Edges with their own values take their own count or their own gap.
            var fixedN = spans.Select(sp => OwnSteps(c, p, sp.a, sp.b)).ToList();
            var free = Enumerable.Range(0, spans.Count).Where(i => fixedN[i] == null).ToList();
            var n = fixedN.Select(x => x ?? 0).ToList();
            // An open chain with one free span, placed by spacing and not pinned to its ends, is
            // walked at its natural gap rather than fitted to the span's end.
            bool wholeLoop = spans.Count == 1 && free.Count == 1 && !c.Closed && p.By == PathSpacing.Spacing && p.Ends != PathEnds.BothEnds;
            if (p.By == PathSpacing.Count && free.Count > 0)
            {
                int count = Math.Max(1, p.Count);
                // A count of one on a single open span puts the body in the middle of the span.
                if (!c.Closed && spans.Count == 1 && count == 1) return new List<double> { (spans[0].a + spans[0].b) / 2 };
                // n bodies on an open chain need n − 1 gaps, while on a ring n bodies close into n
                // gaps. Gaps already taken by edges with their own values are subtracted.
                int steps = (c.Closed ? count : count - 1) - n.Sum();
                if (steps < free.Count) { notes.Add("more bodies than Count (one on every corner and curve end)"); steps = free.Count; }
                var want = free.Select(i => StepsIn(c, p, spans[i].a, spans[i].b)).ToList();
                double total = Math.Max(1e-12, want.Sum());
                // Free gaps are shared out by largest remainder, in proportion to each span's
                // natural step count, with at least one each. For example, wants 3 and 1 with 6
                // steps floor to 4 and 1. The tie in remainders then goes to the first span,
                // giving 5 and 1.
                var nf = want.Select(w => Math.Max(1, (int)Math.Floor(w / total * steps))).ToList();
                while (nf.Sum() < steps)
                {
                    int j = 0; double gain = double.MinValue;
                    for (int i = 0; i < nf.Count; i++) { double d = want[i] / total * steps - nf[i]; if (d > gain) { gain = d; j = i; } }
                    nf[j]++;
                }
                // never below one each
                while (nf.Sum() > steps) { int j = Enumerable.Range(0, nf.Count).Where(k => nf[k] > 1).OrderBy(k => want[k] / total * steps - nf[k]).FirstOrDefault(); if (nf[j] <= 1) break; nf[j]--; }
                for (int i = 0; i < free.Count; i++) n[free[i]] = nf[i];
            }
            else if (!wholeLoop)
                foreach (int i in free) n[i] = Math.Max(1, Round(StepsIn(c, p, spans[i].a, spans[i].b)));
            if (wholeLoop)
            {
                var (a, b, _, _) = spans[0];
                var loop = new List<double> { a };
                for (int i = 0; i < 100000; i++)
                {
                    double next = Next(c, p, loop[loop.Count - 1], 1);
                    if (next > b + 1e-9) break;
                    loop.Add(next);
                }
                // Centred shifts every body by half the leftover length, so the space is split
                // evenly between both ends.
                if (p.Ends == PathEnds.Centred) { double d = (b - loop[loop.Count - 1]) / 2; for (int i = 0; i < loop.Count; i++) loop[i] += d; }
                Add(positions, loop);
            }
            else
                for (int i = 0; i < spans.Count; i++) { var sp = spans[i]; Add(positions, Fitted(c, p, sp.a, sp.b, n[i])); }
            // On a ring, a last position equal to the first plus L is the same body and is
            // dropped.
            if (c.Closed && positions.Count > 1 && Math.Abs(positions[positions.Count - 1] - L - positions[0]) < 1e-6)
                positions.RemoveAt(positions.Count - 1);
            // Positions that run past the seam are wrapped back into [0, L).
            return positions.Select(x => c.Closed && (x < 0 || x >= L) ? (x % L + L) % L : x).ToList();
        }
        private static int Round(double x) => (int)Math.Round(x, MidpointRounding.AwayFromZero);

        /// <summary>How many steps an edge with its own values takes: By count gives its count, By spacing
        /// gives the steps it takes to get from one end to the other at its own gap.</summary>
        private static int? OwnSteps(PathChain c, PathParams p, double a, double b)
        {
            var e = EdgeOf(c, p, (a + b) / 2);
            if (e == null || !e.Own) return null;
            if (e.By == PathEdgeSpacing.Spacing) return Math.Max(1, Round(StepsIn(c, p, a, b)));
            int pc = c.PieceAt(Math.Max(0, Math.Min(c.Length, (a + b) / 2 % c.Length)));
            double len = c.PieceStart[pc + 1] - c.PieceStart[pc];
            // An edge's own count means bodies, not gaps, except on a lone closed piece where they
            // are equal. A span covering only part of the piece gets that share of the steps.
            int bodies = (c.Closed && c.Pieces.Count == 1) ? Math.Max(1, e.Count) : Math.Max(1, e.Count - 1);
            return Math.Max(1, Round(bodies * (b - a) / Math.Max(1e-12, len)));
        }
        /// <summary>
        /// Adjacent spans share their end point, so a repeat within 1e-6 of the last entry is
        /// skipped.
        /// </summary>
        private static void Add(List<double> into, List<double> span) { foreach (double x in span) if (into.Count == 0 || Math.Abs(into[into.Count - 1] - x) > 1e-6) into.Add(x); }
    }
}
