#nullable disable
namespace AdvancedSurfaceTools

{
    /// <summary>
    /// Precomputed parameter correspondence between two blend chains: matched
    /// stations at the joints of either chain, and per interval its straightness
    /// and its dwell and kink flags. At (t) interpolates the profile between the
    /// two chains from these stations.
    /// </summary>
    public sealed class BlendTrack
    {
        // ---- one chain, arc-length sampled once -------------------------------

        private sealed class Side
        {
            public Vec2[] P;
            public double[] Cum;   // cumulative arc length per vertex
            /// <summary>Direction at station f (0..1): along the polyline leg at
            /// that length, used to compare with the other chain's tangent.</summary>
            public double DirectionAt (double f, bool closed)
            {
                if (closed)
                    f = f - System.Math.Floor (f);
                else
                    f = System.Math.Max (0, System.Math.Min (1, f));
                var t = f * Length;
                int lo = 0, hi = Cum.Length - 1;
                while (hi - lo > 1)
                {
                    int m = (lo + hi) / 2;
                    // Finds the vertex pair whose cumulative lengths bracket t; Cum is
                    // non-decreasing, so the bisection keeps Cum[lo] <= t.
                    if (Cum[m] <= t) lo = m; else hi = m;
                }
                var d = P[hi] - P[lo];
                return System.Math.Atan2 (d.Y, d.X);
            }
            public double Length;
            /// <summary>Position at arc fraction f in [0,1] (or any real f on a
            /// closed chain — it wraps).</summary>
            public Vec2 At (double f, bool closed)
            {
                if (closed)
                    f = f - System.Math.Floor (f);
                else
                    f = System.Math.Max (0, System.Math.Min (1, f));
                double t = f * Length;
                int lo = 0, hi = Cum.Length - 1;
                while (hi - lo > 1)
                {
                    int m = (lo + hi) / 2;
                    if (Cum[m] <= t) lo = m; else hi = m;
                }
                double s = Cum[hi] - Cum[lo];
                // A zero-length leg from repeated vertices would divide by zero, so its start
                // point is returned instead.
                return s <= 0 ? P[lo] : Vec2.Lerp (P[lo], P[hi], (t - Cum[lo]) / s);
            }
            /// <summary>Is [f0,f1] wholly inside one span, and is that span a
            /// straight line? On a closed chain the range may also lie one wrap
            /// further on.</summary>
            public bool Straight (double f0, double f1, bool closed)
            {
                if (closed)
                {
                    // Shifts both ends by the same whole number of wraps, so f1 may stay above 1
                    // and is then tested one wrap further on.
                    double shift = System.Math.Floor (f0);
                    f0 -= shift; f1 -= shift;
                }
                foreach (var sp in Spans)
                {
                    double a = sp.A, b = sp.B;
                    if (f0 >= a - 1e-9 && f1 <= b + 1e-9) return sp.Line;
                    if (closed && f0 >= a - 1e-9 + 1 && f1 <= b + 1e-9 + 1) return sp.Line;
                }
                return false;
            }
            /// <summary>Per segment: arc-fraction range + whether it is a
            /// straight line.</summary>
            public System.Collections.Generic.List<(double A, double B, bool Line)> Spans
                = new System.Collections.Generic.List<(double A, double B, bool Line)>();
            /// <summary>At each interior joint: station (arc fraction), the signed
            /// tangent turn, and the incoming direction.</summary>
            public System.Collections.Generic.List<(double At, double Turn, double In)> Joints
                = new System.Collections.Generic.List<(double At, double Turn, double In)>();
        }

        /// <summary>
        /// Stations on chain A closer than this arc fraction are merged into one anchor, so an end
        /// joint and a chain end never make a zero-length interval.
        /// </summary>
        private const double MergeTol = 0.004;
        private const double RoundTurn = 0.2617993877991494;  // 15 deg
        private const double KinkTurn = 0.03490658503988659;  // 2 deg
        private const double Window = 1.0 / 3.0;

        /// <summary>
        /// A and B are arc fractions on each chain; Off and Tap hold the A and B tangent turn at
        /// the station, and Joint marks a rounding joint.
        /// </summary>
        private readonly System.Collections.Generic.List<(double A, double B, double Off, double Tap, bool Joint)> _anchors
            = new System.Collections.Generic.List<(double A, double B, double Off, double Tap, bool Joint)>();
        private Side _a, _b;
        private bool _closed;
        private double _size;
        /// <summary>
        /// All per-interval arrays have one entry per adjacent anchor pair, so their length is the
        /// anchor count minus one.
        /// </summary>
        private bool[] _straight;      // per interval: is it a straight patch
        private bool[] _dwellA0, _dwellA1, _dwellB0, _dwellB1;
        /// <summary>
        /// One entry per anchor, including the last, so this array is one longer than the
        /// per-interval arrays.
        /// </summary>
        private bool[] _kink;

        /// <summary>Read one chain into arc-length form.</summary>
        private static Side Read (BlendChain c)
        {
            var chainSide = new Side { P = c.Polyline () };
            chainSide.Cum = new double[chainSide.P.Length];
            for (int i = 1; i < chainSide.P.Length; i++)
                chainSide.Cum[i] = chainSide.Cum[i - 1]
                    + (chainSide.P[i] - chainSide.P[i - 1]).Length;
            // Fractions are taken against the summed chain polyline, so segment spans and At()
            // positions share one scale.
            chainSide.Length = chainSide.Cum[chainSide.Cum.Length - 1];   // polyline length, not tess length
            // Per-segment polyline lengths for the arc fractions.
            double[] own = System.Linq.Enumerable.ToArray (System.Linq.Enumerable.Select (
                c.Segments, (BlendSegment x) => { var q = x.Polyline; double ll = 0;
                    for (int i = 1; i < q.Length; i++) ll += (q[i] - q[i - 1]).Length; return ll; }));
            double acc = 0;
            for (int i = 0; i < c.Segments.Count; i++)
            {
                double next = acc + own[i];
                // A degenerate chain of zero length maps every span to the full range [0,1].
                chainSide.Spans.Add ((chainSide.Length <= 0 ? 0 : acc / chainSide.Length,
                    chainSide.Length <= 0 ? 1 : next / chainSide.Length,
                    c.Segments[i].Kind == BlendKind.Line));
                acc = next;
            }
            // Interior joints of this chain, at their arc station.
            int n = c.Segments.Count;
            for (int i = 0; i < n; i++)
            {
                // An open chain has no joint after its last segment; a closed one wraps to the
                // first.
                if (!c.Closed && i == n - 1) break;
                if (n == 1) break;
                var tOut = Tangent (c.Segments[i], true);
                var tIn = Tangent (c.Segments[(i + 1) % n], false);
                if (tOut.Length <= 0 || tIn.Length <= 0) continue;
                double turn = System.Math.Atan2 (tOut.X * tIn.Y - tOut.Y * tIn.X,
                                                 tOut.X * tIn.X + tOut.Y * tIn.Y);
                double at = chainSide.Spans[i].B;
                // On a closed chain the joint at the very end is the seam, so it is folded to
                // station 0 to keep stations in [0,1).
                chainSide.Joints.Add ((c.Closed && at >= 1 - 1e-12 ? 0 : at, turn,
                    System.Math.Atan2 (tOut.Y, tOut.X)));
            }
            return chainSide;
        }

        /// <summary>Direction a segment leaves (atEnd) or arrives at its end.</summary>
        private static Vec2 Tangent (BlendSegment s, bool atEnd)
        {
            var pl = s.Polyline;
            if (pl.Length < 2) return new Vec2 (0, 0);
            int n = pl.Length;
            var at = atEnd ? pl[n - 1] : pl[0];
            var d = atEnd ? pl[n - 1] - pl[n - 2] : pl[1] - pl[0];
            // Line and circle tangents are computed exactly; the polyline difference d only serves
            // to orient a circular tangent and as the spline fallback.
            if (s.Kind == BlendKind.Line) return s.End - s.Start;
            if (s.Kind == BlendKind.Arc || s.Kind == BlendKind.Circle)
            {
                var r = at - s.Center;
                var t = new Vec2 (-r.Y, r.X);
                // The rotated radius points either way round, so it is flipped to agree with the
                // polyline direction.
                return t.X * d.X + t.Y * d.Y < 0 ? t * -1 : t;
            }
            // Spline: one-sided three-point difference at the end.
            if (n < 3) return d;
            return atEnd
                ? pl[n - 1] * 3 - pl[n - 2] * 4 + pl[n - 3]
                : pl[1] * 4 - pl[0] * 3 - pl[2];
        }

        public static BlendTrack Build (BlendChain a, BlendChain b, double offset)
        {
            double Size (Vec2[] ch) => System.Math.Max (
                System.Linq.Enumerable.Max (ch, ci => ci.X) - System.Linq.Enumerable.Min (ch, cm => cm.X),
                System.Linq.Enumerable.Max (ch, cp => cp.Y) - System.Linq.Enumerable.Min (ch, cq => cq.Y));
            var t = new BlendTrack { _a = Read (a), _b = Read (b), _closed = a.Closed };
            t._size = System.Math.Max (Size (t._a.P), Size (t._b.P));
            bool closed = t._closed;
            // On a closed chain the B stations are shifted by the offset; on an open chain the
            // ends must meet at 0 and 1, so there is no shift.
            double signX = closed ? offset : 0;   // corners ride a closed loop forward

            bool Rounds (double turn, double dirIn, Side other, double cs)
            {
                if (System.Math.Abs (turn) <= RoundTurn) return false;
                // The joint rounds only when the other chain's direction there falls between the
                // incoming and outgoing directions, with 10 percent of the turn as slack.
                double cu = Wrap (other.DirectionAt (cs, closed) - dirIn);
                const double TOL = 0.1;
                double c = TOL * System.Math.Abs (turn);
                return turn > 0 ? (cu >= -c && cu <= turn + c) : (cu <= c && cu >= turn - c);
            }

            // A-side joints keep their station and take the B share shifted by
            // the offset; B-side joints are mapped back to an A station, their
            // B share taken at the nearest wrap.
            var raw = new System.Collections.Generic.List<(
                double A, double B, double TurnA, double TurnB, bool Joint, bool Round)>();
            foreach (var j in t._a.Joints)
                raw.Add ((j.At, j.At + signX, j.Turn, 0, true, Rounds (j.Turn, j.In, t._b, j.At + signX)));
            foreach (var j in t._b.Joints)
            {
                double sa = closed ? Wrap01 (j.At - signX) : j.At;
                // Near picks the wrap of the B station closest to the shifted A station, so a
                // joint beside the seam does not jump a whole loop.
                raw.Add ((sa, sa + signX + Near (j.At - (sa + signX)), 0, j.Turn, false,
                    Rounds (j.Turn, j.In, t._a, sa)));
            }
            if (!closed)
            {
                raw.Add ((0, 0, 0, 0, true, false)); raw.Add ((1, 1, 0, 0, true, false));
            }
            // Merging below relies on ascending A order.
            raw.Sort ((x, y) => x.A.CompareTo (y.A));
            // merge stations that coincide (joint exactly at an end)
            foreach (var r in raw)
            {
                if (t._anchors.Count > 0)
                {
                    var last = t._anchors[t._anchors.Count - 1];
                    if (r.A - last.A < MergeTol)
                    {
                        // An A joint keeps its own A station and the earlier B share; a B joint
                        // keeps the earlier A station and takes its own B share; a nonzero turn
                        // wins over an existing one.
                        t._anchors[t._anchors.Count - 1] = r.Joint
                            ? (r.A, last.B, r.TurnA != 0 ? r.TurnA : last.Off, last.Tap, last.Joint || r.Round)
                            : (last.A, r.B, last.Off, r.TurnB != 0 ? r.TurnB : last.Tap, last.Joint || r.Round);
                        continue;
                    }
                }
                t._anchors.Add ((r.A, r.B, r.TurnA, r.TurnB, r.Round));
            }
            if (closed)
            {
                // seam: ensure a station exactly at the wrap, and close to [seam, seam+1]
                if (t._anchors.Count == 0) t._anchors.Add ((0, signX, 0, 0, false));
                var first = t._anchors[0];
                var last2 = t._anchors[t._anchors.Count - 1];
                // The first and last stations coincide across the seam, so they are merged into
                // the first before the closing copy is added.
                if (t._anchors.Count > 1 && first.A + 1 - last2.A < MergeTol)
                {
                    t._anchors[0] = (first.A, last2.Tap != 0 && first.Tap == 0 ? last2.B - 1 : first.B,
                        first.Off != 0 ? first.Off : last2.Off, first.Tap != 0 ? first.Tap : last2.Tap,
                        first.Joint || last2.Joint);
                    t._anchors.RemoveAt (t._anchors.Count - 1);
                }
                var f0 = t._anchors[0];
                // The closing anchor repeats the first one a full wrap later, so the intervals
                // cover [seam, seam+1].
                t._anchors.Add ((f0.A + 1, f0.B + 1, f0.Off, f0.Tap, f0.Joint));
            }
            else
            {
                // Open tracks are pinned so chain ends always map to chain ends.
                t._anchors[0] = (0, 0, 0, 0, false);
                t._anchors[t._anchors.Count - 1] = (1, 1, 0, 0, false);
            }
            // keep the B share non-decreasing (equal stations are allowed)
            for (int i = 1; i < t._anchors.Count; i++)
                if (t._anchors[i].B < t._anchors[i - 1].B)
                {
                    var pr = t._anchors[i];
                    t._anchors[i] = (pr.A, t._anchors[i - 1].B, pr.Off, pr.Tap, pr.Joint);
                }

            int m = t._anchors.Count - 1;
            t._straight = new bool[m];
            t._dwellA0 = new bool[m]; t._dwellA1 = new bool[m];
            t._dwellB0 = new bool[m]; t._dwellB1 = new bool[m];
            t._kink = new bool[m + 1];
            for (int i = 0; i < m; i++)
            {
                var p = t._anchors[i];
                var q = t._anchors[i + 1];
                // Straightness is judged on both chains' polylines over the
                // interval: the other chain's joints may land mid-interval.
                t._straight[i] = t._a.Straight (p.A, q.A, closed) && t._b.Straight (p.B, q.B, closed);
            }
            for (int i = 0; i <= m; i++)
            {
                var p = t._anchors[i];
                int prev = i > 0 ? i - 1 : (closed ? m - 1 : -1);
                int next = i < m ? i : (closed ? 0 : -1);
                // A rounds here only when A turns by more than 15 degrees while B is nearly
                // smooth, below 2 degrees; rB is the mirror case.
                bool rA = p.Joint && System.Math.Abs (p.Off) > RoundTurn && System.Math.Abs (p.Tap) < KinkTurn;
                bool rB = p.Joint && System.Math.Abs (p.Tap) > RoundTurn && System.Math.Abs (p.Off) < KinkTurn;
                bool pc = prev >= 0 && !t._straight[prev];
                bool nc = next >= 0 && !t._straight[next];
                if (rA) { if (pc) t._dwellA1[prev] = true; if (nc) t._dwellA0[next] = true; }
                if (rB) { if (pc) t._dwellB1[prev] = true; if (nc) t._dwellB0[next] = true; }
                // A rounding joint with curved intervals on both sides dwells
                // instead of being marked as a kink.
                bool offBig = System.Math.Abs (p.Off) > KinkTurn, tapBig = System.Math.Abs (p.Tap) > KinkTurn;
                bool cornerA = rA && pc && nc, cornerB = rB && pc && nc;
                // A turn above 2 degrees marks a kink unless it is a rounding corner with curved
                // intervals on both sides, which dwells instead.
                t._kink[i] = (offBig && !cornerA) || (tapBig && !cornerB);
            }
            return t;
        }

        private static double Wrap01 (double f)
        {
            return f - System.Math.Floor (f);
        }

        private static double Wrap (double a)
        {
            a = System.Math.IEEERemainder (a, 2 * System.Math.PI);
            // IEEERemainder gives [-pi, pi]; -pi is moved to +pi so the result lies in (-pi, pi].
            return a <= -System.Math.PI ? a + 2 * System.Math.PI : a;
        }

        /// <summary>Offset folded into [-0.5, 0.5]: the shortest circular shift,
        /// so a joint beside the seam does not stretch a whole wrap away.</summary>

        private static double Near (double x)
        {
            return x - System.Math.Round (x);
        }

        /// <summary>Arc-fraction shares on chain A and chain B at the interval
        /// parameter u in [0,1]. Without dwell flags the progress is linear;
        /// a flagged end eases in or out over a third of the interval.</summary>
        private System.ValueTuple<double, double> Shares (int k, double u)
        {
            var p = _anchors[k];
            var q = _anchors[k + 1];
            return (p.A + (q.A - p.A) * Progress (u, _dwellA0[k], _dwellA1[k]),
                    p.B + (q.B - p.B) * Progress (u, _dwellB0[k], _dwellB1[k]));
        }

        private static double Progress (double u, bool slowStart, bool slowEnd)
        {
            if (!slowStart && !slowEnd) return u;
            // hi is the eased curve's end value, used to scale the result to 1; for example with
            // both ends slow, hi = 1 - 1/6 - 1/6 = 2/3.
            double lo = slowStart ? Window : 0, hi = 1 - (slowStart ? Window / 2 : 0) - (slowEnd ? Window / 2 : 0);
            double y;
            if (slowStart && u < Window)
            {   // slope 1 and zero curvature at the window edge: C2 across
                // At u = Window, t = 1 and y = Window/2, which matches the linear part, so the
                // eased and linear parts meet.
                double t = u / Window; y = Window * (t * t * t - t * t * t * t / 2);
            }
            else if (slowEnd && u > 1 - Window)
            {
                double t = (1 - u) / Window; y = hi - Window * (t * t * t - t * t * t * t / 2);
            }
            else
                y = (slowStart ? Window / 2 : 0) + (u - lo);
            return y / hi;   // renormalise to [0,1]
        }

        /// <summary>Sample count for an interval: 16 + ceil (240 * intervalChord /
        /// bodySize), clamped to [16, 400].</summary>
        private int Samples (int k)
        {
            var p = _anchors[k];
            var q = _anchors[k + 1];
            // Chord takes the longer of the two chains' lengths over the interval, so the denser
            // chain sets the count.
            double chord = System.Math.Max (
                (q.A - p.A) * _a.Length,
                (q.B - p.B) * _b.Length);
            return System.Math.Max (16, System.Math.Min (400, 16 +
                (int)System.Math.Ceiling (240 * chord / System.Math.Max (1e-9, _size))));
        }

        /// <summary>The profile list at t in [0,1] — a line per straight
        /// interval, sampled points per curved one, assembled into the profile
        /// entities.</summary>
        public System.Collections.Generic.List<BlendEntity> At (double t, bool exact)
        {
            Vec2 P (double sa, double sb) => _a.At (sa, _closed) * (1 - t) + _b.At (sb, _closed) * t;
            var pieces = new System.Collections.Generic.List<BlendMorph.OutPiece> ();
            for (int i = 0; i + 1 < _anchors.Count; i++)
            {
                var p = _anchors[i];
                var q = _anchors[i + 1];
                var piece = new BlendMorph.OutPiece { Kind = _straight[i] ? BlendKind.Line : BlendKind.Curve,
                    KinkBefore = _kink[i] };
                if (_straight[i])
                    piece.Points.AddRange (new[] { P (p.A, p.B), P (q.A, q.B) });
                else
                    // cosine clustering in u: denser samples near the interval's ends.
                    for (int j = Samples (i), s = 0; s <= j; s++)
                    {
                        // u runs 0..1 with s; for j = 16, s = 1 gives u of about 0.0096, so
                        // samples cluster at both ends.
                        double u = 0.5 - 0.5 * System.Math.Cos (System.Math.PI * s / j);
                        var share = Shares (i, u);
                        double sa = share.Item1, sb = share.Item2;
                        piece.Points.Add (P (sa, sb));
                    }
                // A two-point piece whose ends coincide adds nothing and is dropped; sampled
                // curves are always kept.
                if ((piece.Points[piece.Points.Count - 1] - piece.Points[0]).Length > 1e-12
                    || piece.Points.Count > 2) pieces.Add (piece);
            }
            return BlendMorph.Assemble (pieces, exact, _size, _closed);
        }

        /// <summary>Worst gap between the two chains' positions at matched
        /// shares along the track.</summary>
        public double Gap ()
        {
            double w = 0;
            for (int i = 0; i + 1 < _anchors.Count; i++)
                for (int s = 0; s <= 16; s++)
                {
                    var share = Shares (i, s / 16.0);
                    double sa = share.Item1, sb = share.Item2;
                    w = System.Math.Max (w, (_a.At (sa, _closed) - _b.At (sb, _closed)).Length);
                }
            return w;
        }
    }
}
