/*
 * Builds the intermediate shapes of a blend between two selections of chains. Build checks the
 * counts and pairs each start chain with an end chain by centroid distance. Match then decides how
 * each pair is read: segment by segment, through matched node points, as two convex shapes via
 * BlendMorph, or through a BlendTrack. Parameters turns a step count or a spacing into eased
 * fractions strictly between 0 and 1. Each Pairing's At yields the entities for one fraction, and
 * every step joins all pairs' entities in pair order. The remaining helpers measure polylines by
 * arc-length fraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Blend sketches: a shape morphing step by step into another.</summary>
    public static class SketchBlend
    {
        /// <summary>
        /// Upper bound on the number of intermediate steps, applied in Parameters whether the count
        /// comes from Steps or from Distance.
        /// </summary>
        public const int MaxSteps = 500;

        /// <summary>
        /// One matched pair and the data its steps are read from. The fields that are set decide
        /// the mode: ConvexA is checked first, then Track, then node points (BySegment false) or
        /// segment pairs (BySegment true).
        /// </summary>
        private sealed class Pairing
        {
            public BlendChain A, B;
            /// <summary>
            /// True when segment i of A blends with segment i of B, which needs equal segment
            /// counts.
            /// </summary>
            public bool BySegment;
            /// <summary>
            /// Matched node points filled by SetNodes, one per node and of equal length, so point i
            /// of Pa moves to point i of Pb.
            /// </summary>
            public Vec2[] Pa, Pb;
            public bool[] Straight;   // per span: both curves straight there
            /// <summary>
            /// Set together in Match, and only when BlendMorph.Convex returns a shape for both
            /// chains, so ConvexB is present whenever ConvexA is.
            /// </summary>
            public BlendMorph.Shape ConvexA, ConvexB;
            public BlendTrack Track;

            /// <summary>
            /// Largest distance between matched points, read by Parameters in Distance spacing. It
            /// checks the modes in the same order as At, so it measures the representation the
            /// steps are drawn from.
            /// </summary>
            public double MaxGap()
            {
                if (ConvexA != null) return BlendMorph.Gap(ConvexA, ConvexB);
                if (Track != null) return Track.Gap();
                if (!BySegment) return Pa.Zip(Pb, (p, q) => (p - q).Length).Max();
                double g = 0;
                for (int i = 0; i < A.Segments.Count; i++)
                {
                    // Samples resamples both segments to one shared count, so the zip compares
                    // points at the same arc-length fraction.
                    var (sa, sb) = Samples(A.Segments[i].Polyline, B.Segments[i].Polyline);
                    g = Math.Max(g, sa.Zip(sb, (p, q) => (p - q).Length).Max());
                }
                return g;
            }

            public IEnumerable<BlendEntity> At(double t, BlendSettings s)
            {
                // The out value from the convex blend is discarded.
                if (ConvexA != null) return BlendMorph.Blend(ConvexA, ConvexB, t, s.ExactTypes, out _);
                if (Track != null) return Track.At(t, s.ExactTypes);
                return AtNodes(t, s);
            }

            private IEnumerable<BlendEntity> AtNodes(double t, BlendSettings s)
            {
                // In node mode every node is interpolated and Assemble regroups them into lines
                // and curves using Straight. In segment mode there is one entity per segment pair.
                if (!BySegment)
                    foreach (var e in Assemble(Pa.Zip(Pb, (p, q) => Vec2.Lerp(p, q, t)).ToArray(), Straight, A.Closed))
                        yield return e;
                else
                    for (int i = 0; i < A.Segments.Count; i++)
                        yield return Segment(A.Segments[i], B.Segments[i], t, s.ExactTypes);
            }
        }

        /// <summary>The steps between two selections (matched pairwise).</summary>
        public static List<List<BlendEntity>> Build(IList<BlendChain> start, IList<BlendChain> end, BlendSettings s)
        {
            // Both sides need at least one chain.
            if (start.Count == 0 || end.Count == 0)
                throw new InvalidOperationException("Select the start and the end curves.");
            // Pairing is one to one, so the counts must match.
            if (start.Count != end.Count)
                throw new InvalidOperationException(
                    $"Start has {start.Count} shape{(start.Count == 1 ? "" : "s")}, End has {end.Count}: select as many on both sides.");
            // Each Pairing is built once, and every step reuses it.
            var pairs = Pair(start, end).Select(p => Match(p.Item1, p.Item2, s)).ToList();
            var ts = Parameters(pairs, s);
            var steps = new List<List<BlendEntity>>();
            foreach (var t in ts)
                steps.Add(pairs.SelectMany(p => p.At(t, s)).ToList());
            return steps;
        }

        /// <summary>The steps: the count or the distance, then the easing.</summary>
        private static List<double> Parameters(List<Pairing> pairs, BlendSettings s)
        {
            // In Distance mode the count keeps the widest gap under Distance per step. For
            // example, a gap of 10 and a distance of 3 give ceil(3.33) = 4 intervals, which is 3
            // steps. Distance is floored at 1e-3 to avoid dividing by zero, and a negative Steps
            // becomes 0.
            int n = s.Spacing == BlendSpacing.Steps
                ? Math.Max(0, s.Steps)
                : Math.Max(0, (int)Math.Ceiling(pairs.Max(p => p.MaxGap()) / Math.Max(1e-3, s.Distance)) - 1);
            n = Math.Min(n, MaxSteps);
            // The fractions k/(n+1) leave out the start and end shapes themselves. With n = 3 they
            // are 0.25, 0.5 and 0.75 before easing. When n is 0 the list is empty, so Build
            // returns no steps.
            return Enumerable.Range(1, n).Select(k => Ease((double)k / (n + 1), s.Easing, s.EaseStrength)).ToList();
        }

        /// <summary>The pace of the morph: even or bunched up at one end.</summary>
        public static double Ease(double t, BlendEasing e, double strength)
        {
            // Strength is clamped to [1, 6], and at 1 every mode is linear. Every mode maps 0 to 0
            // and 1 to 1.
            double p = Math.Max(1, Math.Min(6, strength));
            switch (e)
            {
                // With p = 2, t = 0.5 maps to 0.25, so steps crowd toward the start.
                case BlendEasing.EaseIn: return Math.Pow(t, p);
                case BlendEasing.EaseOut: return 1 - Math.Pow(1 - t, p);
                case BlendEasing.EaseInOut:
                    // Two mirrored halves that meet at t = 0.5, which maps to 0.5.
                    return t < 0.5 ? 0.5 * Math.Pow(2 * t, p) : 1 - 0.5 * Math.Pow(2 - 2 * t, p);
                default: return t;
            }
        }

        /// <summary>Each start shape with the end shape it gets closest to (best order over the permutations, few shapes).</summary>
        private static List<(BlendChain, BlendChain)> Pair(IList<BlendChain> start, IList<BlendChain> end)
        {
            // The cost of a pairing is the sum of distances between paired centroids.
            int n = start.Count;
            var ca = start.Select(c => c.Centroid()).ToArray();
            var cb = end.Select(c => c.Centroid()).ToArray();
            var best = Enumerable.Range(0, n).ToArray();
            // Up to 7 shapes, every permutation (7! = 5040) is scored. Beyond that, each start
            // shape in turn takes the nearest end shape still free, which can leave later shapes
            // with farther partners.
            if (n <= 7)
            {
                double bestCost = double.MaxValue;
                foreach (var perm in Permutations(n))
                {
                    double cost = 0;
                    for (int i = 0; i < n; i++) cost += (ca[i] - cb[perm[i]]).Length;
                    // A permutation replaces the best only when it is better by more than 1e-9, so
                    // among ties the first found wins, and the identity is yielded first.
                    if (cost < bestCost - 1e-9) { bestCost = cost; best = perm; }
                }
            }
            else
            {
                var free = new HashSet<int>(Enumerable.Range(0, n));
                for (int i = 0; i < n; i++)
                {
                    int k = free.OrderBy(j => (ca[i] - cb[j]).Length).First();
                    best[i] = k; free.Remove(k);
                }
            }
            return Enumerable.Range(0, n).Select(i => (start[i], end[best[i]])).ToList();
        }

        /// <summary>
        /// Iterative Heap's algorithm yielding all n! orderings. Each one is a copy because Pair
        /// keeps the array it likes as best while p keeps changing.
        /// </summary>
        private static IEnumerable<int[]> Permutations(int n)
        {
            var p = Enumerable.Range(0, n).ToArray();
            yield return (int[])p.Clone();
            var c = new int[n];
            for (int i = 0; i < n;)
            {
                if (c[i] < i)
                {
                    // At an even level the swap is with index 0, and at an odd level with c[i].
                    // After each yield the scan restarts at level 0.
                    int j = i % 2 == 0 ? 0 : c[i];
                    (p[i], p[j]) = (p[j], p[i]);
                    yield return (int[])p.Clone();
                    c[i]++; i = 0;
                }
                else { c[i] = 0; i++; }
            }
        }

        /// <summary>How one step is read from this pair: by its shapes, by its points, or as one closed shape.</summary>
        private static Pairing Match(BlendChain a, BlendChain b, BlendSettings s)
        {
            // Closed shapes and open curves cannot be mixed within a pair.
            if (a.Closed != b.Closed)
                throw new InvalidOperationException("A closed shape cannot blend into an open curve: select closed shapes or open curves on both sides.");
            var p = new Pairing { A = a };
            if (!a.Closed)
            {
                var p0 = a.Segments[0].Start; var p1 = a.Segments[a.Segments.Count - 1].End;
                var q0 = b.Segments[0].Start; var q1 = b.Segments[b.Segments.Count - 1].End;
                // The expression is true when crossing ends is shorter, and XOR with Reverse flips
                // that choice. For example, if start-to-start plus end-to-end is 20 and the
                // crossed sum is 2, b is reversed, unless Reverse is set.
                if (((p0 - q0).Length + (p1 - q1).Length > (p0 - q1).Length + (p1 - q0).Length + 1e-9) != s.Reverse)
                    b = b.Reversed();
                p.B = b;
                p.BySegment = a.Segments.Count == b.Segments.Count;
                // Unequal segment counts on open curves go to a BlendTrack with shift 0.
                if (!p.BySegment) p.Track = BlendTrack.Build(a, b, 0);
                return p;
            }
            // The sign of the signed area gives the orientation, so b is turned to run the same
            // way as a before Reverse is applied.
            if (Math.Sign(Area(a.Polyline())) != Math.Sign(Area(b.Polyline()))) b = b.Reversed();
            if (s.Reverse) b = b.Reversed();
            var ca = a.Centroid(); var cb = b.Centroid();
            // Two single circles with exact types blend as circles through Segment.
            if (a.Segments.Count == 1 && b.Segments.Count == 1
                && a.Segments[0].Kind == BlendKind.Circle && b.Segments[0].Kind == BlendKind.Circle && s.ExactTypes)
            {
                p.B = b; p.BySegment = true; return p;
            }
            // Tries every cyclic shift of b's segments. Start points are compared relative to each
            // centroid, so only shape matters and not position.
            if (a.Segments.Count == b.Segments.Count && a.Segments.Count > 1)
            {
                int n = b.Segments.Count; int dir = 0; double cost = double.MaxValue;
                for (int shift = 0; shift < n; shift++)
                {
                    double c = 0;
                    for (int i = 0; i < n; i++) c += (a.Segments[i].Start - ca - (b.Segments[(i + shift) % n].Start - cb)).Length;
                    if (c < cost - 1e-9) { cost = c; dir = shift; }
                }
                // StartShift is read as a percent of the segment count, so 25 with 4 segments adds
                // 1 shift.
                int extra = (int)Math.Round(s.StartShift / 100 * n);
                p.B = b.Rotated(dir + extra);
                p.BySegment = true; return p;
            }
            p.B = b; p.BySegment = false;
            // The convex morph is used only with no shift and no reverse, and only when both
            // chains convert.
            if (s.StartShift == 0 && !s.Reverse)
            {
                var ma = BlendMorph.Convex(a);
                if (ma != null) { var mb = BlendMorph.Convex(b); if (mb != null) { p.ConvexA = ma; p.ConvexB = mb; return p; } }
            }
            var pA = a.Polyline(); var pB = b.Polyline();
            var nodesA = ChainNodes(a); var nodesB = ChainNodes(b);
            // Curves only, with as many nodes on both sides: the nodes are matched one to one.
            if (nodesA.Length == nodesB.Length && a.Segments.Concat(b.Segments).All(x => x.Kind == BlendKind.Curve))
            {
                // Tries every cyclic offset of b's nodes, costing node positions relative to the
                // centroids.
                int m = nodesA.Length; int bestK = 0; double costK = double.MaxValue;
                var qa = nodesA.Select(f => At(pA, f)).ToArray(); var qb = nodesB.Select(f => At(pB, f)).ToArray();
                for (int k = 0; k < m; k++)
                {
                    double c = 0;
                    for (int i = 0; i < m; i++) c += (qa[i] - ca - (qb[(i + k) % m] - cb)).Length;
                    if (c < costK - 1e-9) { costK = c; bestK = k; }
                }
                // The double modulo keeps the offset in [0, m) even when StartShift is negative.
                bestK = ((bestK + (int)Math.Round(s.StartShift / 100 * m)) % m + m) % m;
                SetNodes(p, a, b, nodesA, nodesB.Select((_, i) => nodesB[(i + bestK) % m]).ToArray(), true);
                return p;
            }
            // The general case searches 360 offsets of b's start, in steps of 1/360 of its length.
            // Each offset is scored at 72 even fractions, and the best offset plus StartShift/100
            // seeds a BlendTrack.
            var wave = Even(72, true);
            double bestShift = 0; double best = double.MaxValue;
            for (int k = 0; k < 360; k++)
            {
                double shift = k / 360.0; double cost = 0;
                foreach (double t in wave) cost += (At(pA, t) - ca - (At(pB, Wrap(t + shift)) - cb)).Length;
                if (cost < best - 1e-9) { best = cost; bestShift = shift; }
            }
            p.Track = BlendTrack.Build(a, b, bestShift + s.StartShift / 100.0);
            return p;
        }

        /// <summary>Where the two shapes meet, and at which span each one draws a straight line (not a curve through points).</summary>
        private static void SetNodes(Pairing p, BlendChain a, BlendChain b, double[] na, double[] nb, bool closed)
        {
            var nodes = Enumerable.Range(0, na.Length).Select(i => (f0: na[i], f1: nb[i])).ToList();
            var pa = a.Polyline(); var pb = b.Polyline();
            p.Pa = nodes.Select(n => At(pa, closed ? Wrap(n.f0) : n.f0)).ToArray();
            p.Pb = nodes.Select(n => At(pb, closed ? Wrap(n.f1) : n.f1)).ToArray();
            int m = closed ? nodes.Count : nodes.Count - 1;
            var segA = Spans(a); var segB = Spans(b);
            p.Straight = Enumerable.Range(0, m).Select(i =>
            {
                var (f0, f1) = nodes[i]; var (g0, g1) = nodes[(i + 1) % nodes.Count];
                return StraightOn(segA, f0, g0, closed) && StraightOn(segB, f1, g1, closed);
            }).ToArray();
        }

        /// <summary>
        /// Gives each segment's range as fractions of the whole chain's length, plus whether it is
        /// a line. On a zero-length chain every range is 0 to 1.
        /// </summary>
        private static List<(double f0, double f1, bool line)> Spans(BlendChain c)
        {
            var len = c.Segments.Select(s => Length(s.Polyline)).ToArray();
            double total = len.Sum();
            double f = 0; var r = new List<(double, double, bool)>();
            for (int i = 0; i < c.Segments.Count; i++)
            {
                double g = f + len[i];
                r.Add((total < 1e-12 ? 0 : f / total, total < 1e-12 ? 1 : g / total, c.Segments[i].Kind == BlendKind.Line));
                f = g;
            }
            return r;
        }

        private static bool StraightOn(List<(double f0, double f1, bool line)> segs, double f0, double f1, bool closed)
        {
            // A span that crosses the seam of a closed shape gets f1 + 1, so f1 stays above f0.
            if (closed) { f0 = Wrap(f0); f1 = Wrap(f1); if (f1 <= f0 + 1e-12) f1 += 1; }
            double m = (f0 + f1) / 2; double lift = 0;
            // The midpoint picks the segment. If it passed 1, both ends are shifted back before
            // the containment test. For example, 0.9 to 0.1 becomes 0.9 to 1.1 with midpoint 0,
            // and -0.1 then fails the first segment's range, so the span is not straight.
            if (closed && m >= 1) { m -= 1; lift = 1; }
            foreach (var (s0, s1, line) in segs)
                if (m >= s0 - 1e-6 && m <= s1 + 1e-6) return line && f0 - lift >= s0 - 1e-6 && f1 - lift <= s1 + 1e-6;
            // A midpoint that falls in no segment counts as curved.
            return false;
        }

        /// <summary>The entities of a shape: the straight parts as lines, the rest as smooth curves, between them.</summary>
        private static IEnumerable<BlendEntity> Assemble(Vec2[] q, bool[] straight, bool closed)
        {
            int m = q.Length; int spans = straight.Length;
            if (spans == 0) yield break;
            // When no span is straight, the result is one curve through every node, carrying the
            // closed flag.
            if (straight.All(x => !x)) { yield return new BlendEntity { Kind = BlendKind.Curve, Closed = closed, Points = q }; yield break; }
            int s0 = 0;
            // On a closed shape, the walk starts where straightness changes, so a curved run is
            // not cut at index 0.
            if (closed) for (int i = 0; i < spans; i++) if (straight[i] != straight[(i - 1 + spans) % spans]) { s0 = i; break; }
            for (int k = 0; k < spans;)
            {
                int i0 = (s0 + k) % spans;
                // A straight span becomes a line between its two nodes.
                if (straight[i0]) { yield return new BlendEntity { Kind = BlendKind.Line, Points = new[] { q[i0], q[(i0 + 1) % m] } }; k++; continue; }
                var run = new List<Vec2> { q[i0] };
                // Consecutive curved spans gather into one open curve that includes both end nodes
                // of the run.
                while (k < spans && !straight[(s0 + k) % spans]) { run.Add(q[(s0 + k + 1) % m]); k++; }
                yield return new BlendEntity { Kind = BlendKind.Curve, Points = run.ToArray() };
            }
        }

        /// <summary>
        /// With exact types, matching kinds keep their kind. Lines interpolate their ends, circles
        /// their center and radius, and arcs pass through interpolated start, middle and end
        /// points. Anything else is sampled at node fractions and interpolated point by point.
        /// </summary>
        private static BlendEntity Segment(BlendSegment a, BlendSegment b, double t, bool exact)
        {
            if (exact && a.Kind == BlendKind.Line && b.Kind == BlendKind.Line)
                return new BlendEntity { Kind = BlendKind.Line,
                    Points = new[] { Vec2.Lerp(a.Start, b.Start, t), Vec2.Lerp(a.End, b.End, t) } };
            if (exact && a.Kind == BlendKind.Circle && b.Kind == BlendKind.Circle)
                return new BlendEntity { Kind = BlendKind.Circle,
                    Center = Vec2.Lerp(a.Center, b.Center, t), Radius = a.Radius + (b.Radius - a.Radius) * t };
            if (exact && a.Kind == BlendKind.Arc && b.Kind == BlendKind.Arc)
            {
                var s = Vec2.Lerp(a.Start, b.Start, t); var e = Vec2.Lerp(a.End, b.End, t);
                var mid = Vec2.Lerp(Middle(a.Points), Middle(b.Points), t);
                if (Circle(s, mid, e, out var c, out double r))
                {
                    // A positive cross product of (mid − s) and (e − s) means s, mid and e turn
                    // left, which is counterclockwise.
                    bool ccw = (mid.X - s.X) * (e.Y - s.Y) - (mid.Y - s.Y) * (e.X - s.X) > 0;
                    return new BlendEntity { Kind = BlendKind.Arc, Points = new[] { s, e }, Center = c, Radius = r, Ccw = ccw };
                }
                // Collinear or huge-radius arcs fall back to a line.
                return new BlendEntity { Kind = BlendKind.Line, Points = new[] { s, e } };
            }
            // A curve counts as closed only if both inputs are closed.
            bool closed = a.IsClosed && b.IsClosed;
            var (pa, pb) = NodePoints(a.Polyline, Nodes(a), b.Polyline, Nodes(b), closed);
            return new BlendEntity { Kind = BlendKind.Curve, Closed = closed,
                Points = pa.Zip(pb, (p, q) => Vec2.Lerp(p, q, t)).ToArray() };
        }

        /// <summary>
        /// Resampling to 3 points gives start, half arc length and end, so index 1 is the middle by
        /// length.
        /// </summary>
        private static Vec2 Middle(Vec2[] pts) { return Resample(pts, 3)[1]; }

        /// <summary>Where one part of a shape is told apart from the next, as a fraction around it.</summary>
        public static double[] Nodes(BlendSegment s)
        {
            var p = s.Polyline;
            switch (s.Kind)
            {
                case BlendKind.Line: return new[] { 0.0, 1.0 };
                case BlendKind.Circle: return Even(8, true);
                case BlendKind.Arc:
                    // The −1e-9 keeps an exact multiple of 45° from gaining a span through
                    // rounding.
                    return Even(Math.Max(2, (int)Math.Ceiling(Turn(p) / (Math.PI / 4) - 1e-9)), false);
                default:
                {
                    if (s.Fit != null && s.Fit.Length >= 2)
                        return Refine(p, FitShares(p, s.Fit, s.IsClosed), s.IsClosed,
                            s.Fit.Length <= 2 ? 0.01 : 0.15);
                    return Even(Math.Max(2, Math.Min(60, (int)Math.Ceiling(Turn(p) / (Math.PI / 9)))), s.IsClosed);
                }
            }
        }

        /// <summary>Where a whole shape is told apart, each part against its own, from the first part to the last.</summary>
        public static double[] ChainNodes(BlendChain c)
        {
            // Scales each segment's node fractions into chain fractions by length and drops shared
            // ends that repeat within 1e-9. For example, lines of length 3 and 1 give 0, 0.75 and
            // 1, and a closed chain then drops the 1 because it equals 0.
            if (c.Segments.Count == 1) return Nodes(c.Segments[0]);
            var len = c.Segments.Select(s => Length(s.Polyline)).ToArray(); double total = len.Sum();
            double f = 0; var r = new List<double>();
            for (int i = 0; i < c.Segments.Count; i++)
            {
                foreach (var n in Nodes(c.Segments[i]))
                {
                    double g = total < 1e-12 ? 0 : (f + n * len[i]) / total;
                    if (r.Count == 0 || g > r[r.Count - 1] + 1e-9) r.Add(g);
                }
                f += len[i];
            }
            if (c.Closed && r.Count > 1 && r[r.Count - 1] > 1 - 1e-9) r.RemoveAt(r.Count - 1);
            return r.ToArray();
        }

        private static (Vec2[], Vec2[]) NodePoints(Vec2[] a, double[] na, Vec2[] b, double[] nb, bool closed = false)
        {
            // Equal counts sample each shape at its own nodes.
            if (na.Length == nb.Length)
                return (na.Select(f => At(a, f)).ToArray(), nb.Select(f => At(b, f)).ToArray());
            var marks = na.Concat(nb).OrderBy(f => f).ToList();
            var f2 = new List<double>();
            // Otherwise both shapes are sampled at the merged, sorted marks. A mark closer than
            // 0.004 to the last kept one is dropped.
            foreach (var m in marks) if (f2.Count == 0 || m - f2[f2.Count - 1] >= 0.004) f2.Add(m);
            // An open curve's last mark is forced to 1 so its end point is included.
            if (!closed && f2[f2.Count - 1] < 1.0) f2[f2.Count - 1] = 1.0;
            return (f2.Select(f => At(a, f)).ToArray(), f2.Select(f => At(b, f)).ToArray());
        }

        private static double[] Even(int n, bool closed)
        {
            // Open gives n+1 values from 0 to 1. Closed gives n values without the 1, which would
            // repeat 0.
            return Enumerable.Range(0, closed ? n : n + 1).Select(i => (double)i / n).ToArray();
        }

        /// <summary>
        /// Maps into [0, 1), so −0.25 becomes 0.75.
        /// </summary>
        private static double Wrap(double f) { f %= 1; return f < 0 ? f + 1 : f; }

        private static double Length(Vec2[] p)
        {
            double s = 0; for (int i = 1; i < p.Length; i++) s += (p[i] - p[i - 1]).Length; return s;
        }

        /// <summary>
        /// Sums the absolute turning angle between successive edges in radians. Atan2 of cross and
        /// dot gives the signed angle.
        /// </summary>
        private static double Turn(Vec2[] p)
        {
            double s = 0;
            for (int i = 1; i + 1 < p.Length; i++)
            {
                var d1 = p[i] - p[i - 1]; var d2 = p[i + 1] - p[i];
                s += Math.Abs(Math.Atan2(d1.X * d2.Y - d1.Y * d2.X, d1.X * d2.X + d1.Y * d2.Y));
            }
            return s;
        }

        /// <summary>
        /// Returns the point at fraction f of arc length, with f clamped to [0, 1]. Zero-length
        /// edges are skipped, and the last point is returned when rounding misses every edge.
        /// </summary>
        public static Vec2 At(Vec2[] p, double f)
        {
            double total = Length(p);
            double target = Math.Max(0, Math.Min(1, f)) * total;
            double acc = 0;
            for (int i = 1; i < p.Length; i++)
            {
                double l = (p[i] - p[i - 1]).Length;
                if (acc + l >= target && l > 1e-15) return Vec2.Lerp(p[i - 1], p[i], (target - acc) / l);
                acc += l;
            }
            return p[p.Length - 1];
        }

        /// <summary>Adds shares where a smooth curve through the points drifts from the polyline, up to 40 shares.</summary>
        internal static double[] Refine(Vec2[] poly, double[] shares, bool closed, double tolerance = 0.01)
        {
            var s = shares.ToList();
            double tol = tolerance * Length(poly);
            if (tol <= 0 || s.Count == 0) return shares;
            const int steps = 8;
            while (s.Count < 40)
            {
                var pts = s.Select(x => At(poly, x)).ToList();
                int spans = closed ? s.Count : s.Count - 1;
                int worst = -1; double gap = tol;
                for (int k = 0; k < spans; k++)
                {
                    double f0 = s[k]; double f1 = k + 1 < s.Count ? s[k + 1] : 1 + s[0];
                    var line = CatmullRom(pts, k, closed, 16);
                    for (int i = 1; i < steps; i++)
                    {
                        var p = At(poly, Wrap01(f0 + (f1 - f0) * i / steps, closed));
                        double d = DistanceToPolyline(p, line);
                        if (d > gap) { gap = d; worst = k; }
                    }
                }
                if (worst < 0) break;
                double a = s[worst]; double b = worst + 1 < s.Count ? s[worst + 1] : 1 + s[0];
                double mid = Wrap01((a + b) / 2, closed);
                if (worst + 1 < s.Count) s.Insert(worst + 1, mid); else s.Add(mid);
                // A wrapped midpoint past 1 lands near 0 and is appended, so sorting puts the
                // shares back in ascending order.
                s.Sort();
            }
            return s.ToArray();
        }

        private static double Wrap01(double x, bool closed)
        { return closed ? x - Math.Floor(x) : Math.Max(0, Math.Min(1, x)); }

        /// <summary>
        /// Uniform Catmull-Rom between p[k] and p[k+1] as 17 points including both ends. Neighbours
        /// wrap on a closed shape and clamp to the ends on an open one.
        /// </summary>
        private static List<Vec2> CatmullRom(List<Vec2> p, int k, bool closed, int steps)
        {
            int n = p.Count;
            Vec2 P(int i) => closed ? p[((i % n) + n) % n] : p[Math.Max(0, Math.Min(n - 1, i))];
            var a = P(k - 1); var b = P(k); var c = P(k + 1); var d = P(k + 2);
            var r = new List<Vec2>();
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps, t2 = t * t, t3 = t2 * t;
                r.Add((b * 2 + (c - a) * t + (a * 2 - b * 5 + c * 4 - d) * t2 + (b * 3 - a - c * 3 + d) * t3) * 0.5);
            }
            return r;
        }

        private static double DistanceToPolyline(Vec2 q, List<Vec2> line)
        {
            double best = double.MaxValue;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                var d = line[i + 1] - line[i];
                double len2 = d.X * d.X + d.Y * d.Y;
                // The projection parameter is clamped to the segment, and a zero-length segment
                // uses its start.
                double u = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((q.X - line[i].X) * d.X + (q.Y - line[i].Y) * d.Y) / len2));
                best = Math.Min(best, (line[i] + d * u - q).Length);
            }
            return best;
        }

        /// <summary>
        /// Projects each fit point onto the polyline and turns the projection into a length
        /// fraction. The search starts at the previous match, so the fractions move forward along
        /// the curve, and only increasing fractions are kept.
        /// </summary>
        private static double[] FitShares(Vec2[] poly, Vec2[] fit, bool closed)
        {
            var cum = new double[poly.Length];
            for (int i = 1; i < poly.Length; i++) cum[i] = cum[i - 1] + (poly[i] - poly[i - 1]).Length;
            double total = cum[poly.Length - 1];
            var s = new List<double>();
            int from = 0;
            foreach (var p in fit)
            {
                double best = double.MaxValue; double along = 0; int bestIdx = from;
                for (int i = from; i + 1 < poly.Length; i++)
                {
                    var d = poly[i + 1] - poly[i];
                    double len2 = d.X * d.X + d.Y * d.Y;
                    double u = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((p.X - poly[i].X) * d.X + (p.Y - poly[i].Y) * d.Y) / len2));
                    var q = poly[i] + d * u;
                    double dist = (q - p).Length;
                    if (dist < best - 1e-12) { best = dist; along = cum[i] + u * Math.Sqrt(len2); bestIdx = i; }
                }
                from = bestIdx;
                double f = total < 1e-12 ? 0 : along / total;
                if (s.Count == 0 || f > s[s.Count - 1] + 1e-9) s.Add(f);
            }
            // The first share is forced to 0, an open curve's last to 1, and a closed curve drops
            // a last share equal to 1.
            if (s.Count > 0) s[0] = 0;
            if (!closed && s.Count > 1) s[s.Count - 1] = 1;
            if (closed && s.Count > 1 && s[s.Count - 1] > 1 - 1e-9) s.RemoveAt(s.Count - 1);
            return s.ToArray();
        }

        /// <summary>
        /// Circumcircle of three points. d is 0 for collinear points, and a radius of 1e6 or more
        /// also counts as no circle.
        /// </summary>
        private static bool Circle(Vec2 a, Vec2 b, Vec2 c, out Vec2 center, out double r)
        {
            double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            center = default(Vec2); r = 0;
            if (Math.Abs(d) < 1e-12) return false;
            double a2 = a.X * a.X + a.Y * a.Y, b2 = b.X * b.X + b.Y * b.Y, c2 = c.X * c.X + c.Y * c.Y;
            center = new Vec2((a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d,
                              (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d);
            r = (a - center).Length;
            return r < 1e6;
        }

        /// <summary>
        /// Both shapes are resampled to the same count, so point i pairs with point i.
        /// </summary>
        public static (Vec2[], Vec2[]) Samples(Vec2[] a, Vec2[] b)
        {
            int n = Math.Max(Need(a), Need(b));
            return (Resample(a, n), Resample(b, n));
        }

        private static int Need(Vec2[] p)
        {
            double len = 0; double turn = 0;
            for (int i = 1; i < p.Length; i++) len += (p[i] - p[i - 1]).Length;
            for (int i = 1; i + 1 < p.Length; i++)
            {
                var d1 = p[i] - p[i - 1]; var d2 = p[i + 1] - p[i];
                turn += Math.Abs(Math.Atan2(d1.X * d2.Y - d1.Y * d2.X, d1.X * d2.X + d1.Y * d2.Y));
            }
            // Uses the larger of one point per 4° of turning plus 2 and one point per 3 length
            // units plus 1, clamped to 4 through 400.
            return Math.Max(4, Math.Min(400, Math.Max((int)Math.Ceiling(turn / (Math.PI / 45)) + 2, (int)Math.Ceiling(len / 3) + 1)));
        }

        /// <summary>
        /// Places n points at equal arc-length spacing with exact end points. seg only moves
        /// forward because the targets increase.
        /// </summary>
        public static Vec2[] Resample(Vec2[] pts, int n)
        {
            var r = new Vec2[n];
            var cum = new double[pts.Length];
            for (int i = 1; i < pts.Length; i++) cum[i] = cum[i - 1] + (pts[i] - pts[i - 1]).Length;
            double total = cum[pts.Length - 1];
            int seg = 0;
            for (int i = 0; i < n; i++)
            {
                if (i == 0) { r[0] = pts[0]; continue; }
                if (i == n - 1) { r[i] = pts[pts.Length - 1]; continue; }
                double target = total * i / (n - 1);
                while (seg < pts.Length - 2 && cum[seg + 1] < target) seg++;
                double len = cum[seg + 1] - cum[seg];
                r[i] = len < 1e-300 ? pts[seg] : Vec2.Lerp(pts[seg], pts[seg + 1], (target - cum[seg]) / len);
            }
            return r;
        }

        /// <summary>
        /// Shoelace sum over consecutive points only, so it gives the enclosed signed area when the
        /// last point repeats the first. Match uses only its sign.
        /// </summary>
        private static double Area(Vec2[] loop)
        {
            double s = 0;
            for (int i = 0; i + 1 < loop.Length; i++) s += loop[i].X * loop[i + 1].Y - loop[i + 1].X * loop[i].Y;
            return s / 2;
        }
    }
}
