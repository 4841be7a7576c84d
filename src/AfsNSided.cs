/*
 * Builds a blend surface over a closed boundary and evaluates it on a polygon domain. Build
 * flattens the open spans into one cyclic sample list and picks side vertices at sharp turns,
 * adding arc-length midpoints where needed. It turns each side into a ribbon fitted by degree-5
 * least squares, with cross-boundary end data taken from its neighbours, and maps every sample
 * onto an edge of the domain polygon. Point blends the ribbons with barycentric-based weights and
 * adds an interior correction scaled by a bubble term that vanishes on the edges. Fair must follow
 * Build: it sets that correction and the side displacement coefficients by damped Gauss-Newton on
 * a curvature-variation functional assembled by Accumulate, and before it runs they all count as
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    /// <summary>One blend surface over a closed loop of span edges. The boundary is split into
    /// N sides at its corners; each side carries a ribbon (centreline plus cross-boundary
    /// tangent data), the ribbons are blended over a polygon domain, and an interior
    /// correction scaled by a bubble term is faired by least squares.</summary>
    public sealed class AfsNSided
    {
        /// <summary>When set, the domain polygon is shaped by the side lengths instead of the
        /// equal-angle regular polygon.</summary>
        public static bool DomainByLength = false;

        /// <summary>Degree of the side centreline fits.</summary>
        private const int Deg = 5;
        /// <summary>Degree of the interior correction and of the side displacement functions.</summary>
        private const int CorrDeg = 3;

        /// <summary>Largest angle, in degrees, between an end chord and the plate at a side end.</summary>
        public double CornerOffDeg;
        /// <summary>Domain polygon vertices, one per side.</summary>
        private Vec2[] _v;
        /// <summary>Ratio of boundary length to the domain polygon's perimeter.</summary>
        public double DomainScale;
        /// <summary>Build summary for display.</summary>
        public string Words = "";
        /// Domains: boundary samples mapped onto the polygon edges.
        private Vec2[] _domain;
        /// <summary>
        /// Per span, the index of its first sample in the flattened cyclic sample list and its own
        /// sample count; DomainOf uses both to find where a span sample landed.
        /// </summary>
        private int[] _spanBase, _spanCount;
        /// <summary>
        /// Interior correction controls, m by m, stored with the u index running fastest (index u +
        /// m·v); null until Fair runs, and Point then skips the correction.
        /// </summary>
        private Vec3[] _corr;
        /// <summary>
        /// Control count per direction of the correction, set by Fair; Inner reads it, while
        /// Accumulate is passed the same value as m.
        /// </summary>
        private int _corrM;
        private double[] _corrKnots;

        /// <summary>The side as a ribbon: centreline P, along-side tangent T, plate inward I,
        /// normal curvature data L, M, N, and the side's length along its centreline.</summary>
        private sealed class Side
        {
            public double[] S;          // centreline arc-parameter per sample (0..1)
            public Vec3[] P, T, I;      // centreline, along-side tangent, inward unit
            public double[] L, M, N;    // normal curvature data per sample
            public double Len;          // length along the side
            /// <summary>
            /// Set when at least one face sample has G2 continuity and curvature data; MakeRibbon
            /// clears it for a side that is not a face over its whole length.
            /// </summary>
            public bool Curvature;
            public Vec3 A0, A1;         // chord-derivative end data
            /// <summary>
            /// Components of A0 and A1 along the end tangent (a) and the plate inward (b); b is 0
            /// at a non-face end.
            /// </summary>
            public double a0, b0, a1, b1;
            public bool Face0, Face1;   // an end is a face iff its plate inward is usable
            public double[] Knots;      // centreline fit knots
            public Vec3[] Cc, Ct, Ci, Cl; // fitted centreline, tangent, inward,
                                        // normal curvature
            /// <summary>True when every sample has a usable plate inward.</summary>
            public bool IsFace;
            /// <summary>Cross offsets at the ends (0 at a non-face end) and the mid-side lack
            /// that tops the cross offset up toward its natural value.</summary>
            public double B0e, B1e, Lack;
            /// <summary>Knots of the faired displacement functions.</summary>
            public double[] FKnots;
            /// <summary>Faired along-side and inward displacement coefficients (face sides).</summary>
            public double[] Alpha, Beta;
            /// <summary>Faired displacement coefficients (non-face sides).</summary>
            public Vec3[] Gamma;
            /// <summary>Blend exponent of the side.</summary>
            public int K = 2;
        }

        /// <summary>Build from span data: side vertices where consecutive spans turn by more
        /// than cornerDeg, extra vertices at arc-length midpoints up to at least three sides,
        /// end data from the neighbouring sides, and the polygon parameter domain. Null where
        /// the model does not apply (closed rings, too few samples or sides).</summary>
        public static AfsNSided Build(IList<AfsSpan> spans, double cornerDeg = 20d)
        {
            // Only spans with Loop 0 and at least two samples are kept, and any span with a
            // nonzero Loop rejects the whole boundary; the kept spans are taken in order, each
            // ending where the next begins.
            var ends = spans.Where(s => s.Loop == 0 && s.Samples.Count >= 2).ToList();
            if (ends.Count == 0 || spans.Any(s => s.Loop != 0)) return null;
            var all = new List<(AfsSample s, AfsContinuity c, bool usable)>();
            var cornerIdx = new List<int>();
            for (int i = 0; i < ends.Count; i++)
            {
                // b is the span before a, cyclically, so the turn compares the end tangent of the
                // previous span with the start tangent of this one; with a single span it compares
                // its own end with its own start.
                var a = ends[i]; var b = ends[(i + ends.Count - 1) % ends.Count];
                var last = b.Samples[b.Samples.Count - 1];
                // The dot product is clamped into [-1, 1] so Acos never returns NaN from rounding;
                // it is read as a cosine, so the tangents are taken as unit length.
                double turn = Math.Acos(Math.Max(-1.0, Math.Min(1.0, last.Tangent.Dot(a.Samples[0].Tangent)))) * 180.0 / Math.PI;
                bool corner = turn > cornerDeg;
                // A corner is recorded as the position that the span's first sample will take in
                // the flattened list.
                if (corner) cornerIdx.Add(all.Count);
                // A span's inward direction is only used as a plate direction when it has a
                // reference and a continuity other than Free or PosTan.
                bool usable = a.HasReference && a.Applied != AfsContinuity.Free
                    && a.Applied != AfsContinuity.G0;
                // Each span's last sample is left out because it repeats the next span's first, so
                // every boundary point appears once and the list closes on itself.
                for (int j = 0; j < a.Samples.Count - 1; j++) all.Add((a.Samples[j], a.Applied, usable));
            }
            int k = all.Count;
            // Fewer than eight boundary samples give no surface.
            if (k < 8) return null;
            int natural = cornerIdx.Count;
            // arc-cumulative for placing synthetic vertices
            var arc = new double[k + 1];
            // arc[i] is the length along the boundary up to sample i; arc[k] adds the closing
            // chord back to sample 0, so it is the whole perimeter.
            for (int i = 0; i < k; i++)
                arc[i + 1] = arc[i] + (all[(i + 1) % k].s.Point - all[i].s.Point).Length;
            // With no corner, sample 0 serves as a start vertex, but natural stays 0 and the
            // vertex is reported as synthetic.
            if (cornerIdx.Count == 0) cornerIdx.Add(0);          // no corner: any start
            // Zero to two real corners give four sides, and three or more give one side per
            // corner; for example, two corners get two midpoint vertices added.
            int want = Math.Max(3, natural <= 2 ? 4 : natural);
            while (cornerIdx.Count < want)
            {   // split the widest side by an arc-length-midpoint vertex
                cornerIdx.Sort();
                int split = -1; double big = -1;
                for (int i = 0; i < cornerIdx.Count; i++)
                {
                    int a = cornerIdx[i], b = cornerIdx[(i + 1) % cornerIdx.Count];
                    // The last side wraps past sample 0: with a perimeter of 10, a at arc 8 and b
                    // at arc 2, the side is 10 - 8 + 2 = 4 long; with one vertex a equals b and
                    // the side is the whole perimeter.
                    double span = b > a ? arc[b] - arc[a] : arc[k] - arc[a] + arc[b];
                    if (span > big) { big = span; split = i; }
                }
                int cut = cornerIdx[split];
                // The modulo wraps the midpoint back onto the boundary: a cut at arc 8 on a side
                // of length 4 gives target 10 % 10 = 0.
                double target = (arc[cut] + big / 2.0) % arc[k];
                int best = 0;
                for (int i = 0; i < k; i++)
                    if (Math.Abs(arc[i] - target) < Math.Abs(arc[best] - target)) best = i;
                // When the sample nearest the midpoint is already a vertex, no further split can
                // help and the loop stops short of want; fewer than three vertices then return
                // null.
                if (cornerIdx.Contains(best)) break;             // no usable cut left
                cornerIdx.Add(best);
            }
            cornerIdx.Sort();
            if (cornerIdx.Count < 3) return null;
            var m = new AfsNSided();
            for (int a = 0; a < cornerIdx.Count; a++)
            {
                int i0 = cornerIdx[a], i1 = cornerIdx[(a + 1) % cornerIdx.Count];
                // A side runs from its vertex to the next one inclusive, so neighbours share their
                // vertex sample; with k = 20, i0 = 15 and i1 = 3 the side has 20 - 15 + 3 + 1 = 9
                // samples.
                int span = (i1 > i0 ? i1 - i0 : k - i0 + i1) + 1;
                var sd = new Side { S = new double[span], P = new Vec3[span], T = new Vec3[span],
                    I = new Vec3[span], L = new double[span], M = new double[span], N = new double[span] };
                double acc = 0;
                for (int j = 0; j < span; j++)
                {
                    int q = (i0 + j) % k;
                    var cur = all[q];
                    sd.P[j] = cur.s.Point;
                    if (j > 0) acc += (sd.P[j] - sd.P[j - 1]).Length;
                    sd.S[j] = acc;                                        // per-side [0..Len], normalised below
                    // The last sample is the next side's vertex; its tangent, inward and curvature
                    // come from the sample before it, so they stay on this side's span data.
                    int own = (j == span - 1) ? (i0 + j - 1) % k : q;     // own-side data
                    var os = all[own].s;
                    // At the last sample the tangent is the direction of the final chord.
                    sd.T[j] = j == span - 1 ? EndTangent(all, (i0 + j - 1) % k, q, k) : os.Tangent;
                    bool face = all[own].usable && os.Inward.Length > 0.5;
                    sd.I[j] = face ? Across(os.Inward, sd.T[j]) : new Vec3(0, 0, 0);
                    sd.L[j] = os.L; sd.M[j] = os.M; sd.N[j] = os.N;
                    if (face && all[own].c == AfsContinuity.G2 && os.HasCurvature) sd.Curvature = true;
                }
                sd.Len = acc;
                // S is divided by the side length so it runs from 0 to 1; a zero-length side gets
                // all zeros.
                for (int j = 0; j < span; j++) sd.S[j] = acc > 0 ? sd.S[j] / acc : 0;   // unit along
                // Sides with curvature data blend with exponent 3, the rest with 2; Base, Params
                // and Sat read K.
                sd.K = sd.Curvature ? 3 : 2;
                m._sides.Add(sd);
            }
            // end data: A = chord derivative dP/ds at each end, taken from the neighbouring sides
            int Nw = m._sides.Count;
            for (int a = 0; a < Nw; a++)
            {
                // The sides were added in sorted vertex order, so prev and nxt are the geometric
                // neighbours.
                var cur = m._sides[a]; var prev = m._sides[(a + Nw - 1) % Nw]; var nxt = m._sides[(a + 1) % Nw];
                // A0 points from this side's start back along the previous side, scaled by that
                // side's length, and A1 runs along the next side from this side's end; they are
                // the cross-side derivatives at the two ends.
                cur.A0 = prev.T[prev.T.Length - 1] * -prev.Len;
                cur.A1 = nxt.T[0] * nxt.Len;
                int end = cur.P.Length - 1;
                cur.Face0 = cur.I[0].Length > 0.5; cur.Face1 = cur.I[end].Length > 0.5;
                cur.a0 = cur.A0.Dot(cur.T[0]); cur.b0 = cur.Face0 ? cur.A0.Dot(cur.I[0]) : 0;
                cur.a1 = cur.A1.Dot(cur.T[end]); cur.b1 = cur.Face1 ? cur.A1.Dot(cur.I[end]) : 0;
                foreach (var e in new (Vec3 A, Vec3 T, Vec3 I, bool F)[] {
                    (cur.A0, cur.T[0], cur.I[0], cur.Face0), (cur.A1, cur.T[end], cur.I[end], cur.Face1)})
                {
                    // Only face ends with a nonzero end derivative are measured.
                    if (!e.F || e.A.Length < 1e-12) continue;
                    var zh = e.T.Cross(e.I).Normalized();     // plate normal at the end
                    // asin of |A·normal| is the angle between A and the plate, 0 when A lies in
                    // the plate; the largest value over all ends is kept.
                    m.CornerOffDeg = Math.Max(m.CornerOffDeg,
                        Math.Asin(Math.Min(1.0, Math.Abs(e.A.Normalized().Dot(zh)))) * 180.0 / Math.PI);
                }
            }
            // The natural cross offset is the mean neighbour length times the sine of the regular
            // interior angle; for a square with sides of 10 it is 10 × sin 90° = 10.
            double interior = Math.PI * (Nw - 2) / Nw;        // interior angle of the regular N-gon
            for (int a = 0; a < Nw; a++)
                MakeRibbon(m._sides[a], 0.5 * (m._sides[(a + Nw - 1) % Nw].Len + m._sides[(a + 1) % Nw].Len)
                    * Math.Sin(interior));
            // Regular N-gon on the unit circle, counter-clockwise from (1, 0); Inside, Base and
            // Params rely on this counter-clockwise order.
            m._v = Enumerable.Range(0, Nw)
                .Select(i => new Vec2(Math.Cos(2 * Math.PI * i / Nw), Math.Sin(2 * Math.PI * i / Nw))).ToArray();
            // Perimeter divided by the regular polygon's perimeter 2N sin(π/N); for N = 4 that
            // divisor is 4√2 ≈ 5.657.
            m.DomainScale = (arc[k]) / (2 * Nw * Math.Sin(Math.PI / Nw));
            // The length-shaped polygon and its scale replace the regular ones only when ByLength
            // succeeds.
            if (DomainByLength && ByLength(m._sides.Select(x => x.Len).ToArray(),
                    out var dv, out double dsc)) { m._v = dv; m.DomainScale = dsc; }
            // span domains: samples of each side map onto its polygon edge in order
            m._domain = new Vec2[k];
            // Side i starts at sorted vertex cornerIdx[i] and maps onto edge v[i] to v[i+1] at its
            // normalised S; its last sample is skipped because the next side writes it, so every
            // slot of _domain is written exactly once.
            for (int i = 0; i < cornerIdx.Count; i++)
            {
                int i0 = cornerIdx[i];
                var sd = m._sides[i];
                for (int j = 0; j < sd.S.Length - 1; j++)
                    m._domain[(i0 + j) % k] = m._v[i] + (m._v[(i + 1) % Nw] - m._v[i]) * sd.S[j];
            }
            m._spanBase = new int[ends.Count];
            m._spanCount = ends.Select(x => x.Samples.Count).ToArray();
            // Each base is a running sum of (count - 1), matching the dropped last samples: counts
            // 5 and 7 give bases 0 and 4.
            for (int i = 1; i < ends.Count; i++) m._spanBase[i] = m._spanBase[i - 1] + ends[i - 1].Samples.Count - 1;
            // Reads, for example, "4 sides (2 at real corners), exponents 2232", with one digit
            // per side.
            m.Words = $"{Nw} sides ({natural} at real corners), exponents {string.Join("", m._sides.Select(s => s.K))}";
            return m;
        }

        /// <summary>Domain point of sample i on span index.</summary>
        public Vec2 DomainOf(int span, int sample)
        {
            int n = _domain.Length;
            // A span's last sample was not stored, so it maps to the next span's first sample
            // instead; with counts 5 and 7, span 0 sample 4 gives index 4, and the modulo closes
            // the loop at the final span.
            int q = (sample < _spanCount[span] - 1 ? _spanBase[span] + sample : _spanBase[(span + 1) % _spanBase.Length]) % n;
            return _domain[q];
        }

        /// <summary>Number of spans the surface was built from.</summary>
        public int Spans => _spanBase.Length;

        /// <summary>Domain shaped by side lengths: polygon vertices on a circle with each
        /// side's chord proportional to its length, centred and scaled to the unit measure.
        /// False where no such polygon exists or it comes out degenerate.</summary>
        private static bool ByLength(double[] l, out Vec2[] v, out double scale)
        {
            v = null; scale = 0;
            int n = l.Length;
            double lmax = l.Max(), L = l.Sum();
            // No polygon exists when the longest side reaches 0.98 of the others' total; a side
            // shorter than 1e-6 of the total is also refused.
            if (lmax <= 0 || lmax >= 0.98 * (L - lmax) || l.Min() < 1e-6 * L) return false;
            int big = Array.IndexOf(l, lmax);
            // At the smallest circumradius, lmax / 2, chord angles summing to at least 2π mean the
            // centre lies inside the polygon; otherwise the longest chord subtends the reflex side
            // of the circle.
            bool inside = l.Sum(x => ChordAngle(x / lmax)) >= 2 * Math.PI;
            // finc is zero at the wanted radius: in the inside case the chord angles sum to 2π,
            // and in the outside case the other chords' angles equal the longest one's.
            double finc(double R) => inside ? l.Sum(x => ChordAngle(x / (2 * R))) - 2 * Math.PI
                                            : l.Where((x, i) => i != big).Sum(x => ChordAngle(x / (2 * R))) - ChordAngle(lmax / (2 * R));
            // bracket the circumradius, then bisect
            double lo = lmax / 2, hi = lmax;
            // hi is doubled, at most 60 times, until finc takes the sign opposite to its value at
            // lo.
            for (int t = 0; t < 60 && (inside ? finc(hi) > 0 : finc(hi) < 0); t++) hi *= 2;
            for (int t = 0; t < 100; t++)        // fixed iteration count
            { double mid = 0.5 * (lo + hi); if ((finc(mid) > 0) == inside) lo = mid; else hi = mid; }
            double R = 0.5 * (lo + hi);
            var pos = new Vec2[n];               // vertices around the circle (positive order)
            double th = 0;
            for (int i = 0; i < n; i++)
            {
                pos[i] = new Vec2(R * Math.Cos(th), R * Math.Sin(th));
                // In the outside case the longest side takes the reflex angle 2π minus its chord
                // angle, so the walk still closes a full turn.
                th += (!inside && i == big) ? 2 * Math.PI - ChordAngle(l[i] / (2 * R)) : ChordAngle(l[i] / (2 * R));
            }
            // A walk that does not close to a full turn means no fitting radius was found.
            if (Math.Abs(th - 2 * Math.PI) > 1e-6) return false;
            // centroid → centre and scale to the unit measure
            var c = new Vec2(pos.Average(q => q.X), pos.Average(q => q.Y));
            double sc = scale = pos.Max(q => (q - c).Length);
            v = pos.Select(q => new Vec2((q.X - c.X) / sc, (q.Y - c.Y) / sc)).ToArray();
            // every three consecutive vertices must turn left
            for (int i = 0; i < n; i++) if (Area(v[i], v[(i + 1) % n], v[(i + 2) % n]) < 1e-4) { v = null; return false; }
            return true;
        }

        /// <summary>Central angle subtended by a chord of relative length x.</summary>
        internal static double ChordAngle(double x) => 2 * Math.Asin(Math.Min(1.0, x));

        /// <summary>
        /// Unit direction from sample before to sample at, used for a side's last tangent; a zero
        /// chord falls back to the earlier sample's tangent.
        /// </summary>
        private static Vec3 EndTangent(List<(AfsSample s, AfsContinuity c, bool usable)> all, int before, int at, int n)
        {
            var chord = all[at].s.Point - all[before].s.Point;              // end tangent along the last chord
            return chord.Length > 0 ? chord.Normalized() : all[before].s.Tangent;
        }

        /// <summary>Inward direction made perpendicular to the tangent.</summary>
        private static Vec3 Across(Vec3 inward, Vec3 t)
        {
            // Removes the tangent component of inward and normalises; when inward is parallel to t
            // it is returned unchanged.
            var a = inward - t * inward.Dot(t);
            return a.Length > 1e-12 ? a.Normalized() : inward;
        }

        /// <summary>Signed area of the triangle abc (positive counter-clockwise).</summary>
        private static double Area(Vec2 a, Vec2 b, Vec2 c) =>
            0.5 * ((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y));

        /// <summary>Least-squares B-spline fit of f at parameters t with m controls, the end
        /// controls pinned to the end samples.</summary>
        private static Vec3[] Fit(double[] t, Vec3[] f, double[] knots, int m)
        {
            int n = t.Length;
            var cp = new Vec3[m];
            // The end controls are set to the first and last samples, and only the m - 2 others
            // are unknowns.
            cp[0] = f[0]; cp[m - 1] = f[n - 1];
            int free = m - 2;
            if (free <= 0) return cp;
            var AtA = new double[free, free];
            var bx = new double[free]; var by = new double[free]; var bz = new double[free];
            for (int i = 0; i < n; i++)
            {
                int span = BsplineLsq.Span(knots, m, Deg, t[i]);
                var basis = BsplineLsq.Basis(knots, span, Deg, t[i]);
                var r = f[i];
                for (int a = 0; a <= Deg; a++)
                {
                    int idx = span - Deg + a;
                    // The pinned end controls' contributions are subtracted from the sample, so
                    // the free controls fit only the remainder.
                    if (idx == 0) r -= cp[0] * basis[a];
                    else if (idx == m - 1) r -= cp[m - 1] * basis[a];
                }
                for (int a = 0; a <= Deg; a++)
                {
                    int u = span - Deg + a;
                    if (u == 0 || u == m - 1) continue;
                    // Normal equations over the free controls, with indices shifted by one to drop
                    // the pinned first control.
                    bx[u - 1] += basis[a] * r.X; by[u - 1] += basis[a] * r.Y; bz[u - 1] += basis[a] * r.Z;
                    for (int b = 0; b <= Deg; b++)
                    {
                        int w = span - Deg + b;
                        if (w != 0 && w != m - 1) AtA[u - 1, w - 1] += basis[a] * basis[b];
                    }
                }
            }
            // A tiny ridge stops a free control with no sample support from leaving the matrix
            // singular.
            for (int i = 0; i < free; i++) AtA[i, i] += 1e-12;
            // The same matrix serves x, y and z; Solve copies its inputs, so AtA stays intact
            // between the three solves.
            var x = Solve(AtA, bx); var y = Solve(AtA, by); var z = Solve(AtA, bz);
            for (int i = 0; i < free; i++) cp[i + 1] = new Vec3(x[i], y[i], z[i]);
            return cp;
        }

        /// <summary>Gaussian elimination with partial pivoting; singular pivots give 0.</summary>
        private static double[] Solve(double[,] A0, double[] b0)
        {
            int n = b0.Length;
            // Works on copies, so callers can reuse A0 and b0; Fair relies on this to solve with
            // the same rhs at several dampings.
            var A = (double[,])A0.Clone(); var b = (double[])b0.Clone();
            for (int col = 0; col < n; col++)
            {
                int piv = col;
                for (int r = col + 1; r < n; r++) if (Math.Abs(A[r, col]) > Math.Abs(A[piv, col])) piv = r;
                if (piv != col)
                {
                    for (int c = 0; c < n; c++) { double tmp = A[col, c]; A[col, c] = A[piv, c]; A[piv, c] = tmp; }
                    double tb = b[col]; b[col] = b[piv]; b[piv] = tb;
                }
                double d = A[col, col];
                // A near-zero pivot leaves its column uneliminated, and back substitution then
                // sets that unknown to 0.
                if (Math.Abs(d) < 1e-300) continue;
                for (int r = col + 1; r < n; r++)
                {
                    double f = A[r, col] / d;
                    if (f == 0) continue;
                    for (int c = col; c < n; c++) A[r, c] -= f * A[col, c];
                    b[r] -= f * b[col];
                }
            }
            for (int r = n - 1; r >= 0; r--)
            {
                double s = b[r];
                for (int c = r + 1; c < n; c++) s -= A[r, c] * b[c];
                b[r] = Math.Abs(A[r, r]) > 1e-300 ? s / A[r, r] : 0;
            }
            return b;
        }

        /// <summary>Evaluates a centreline fit at t.</summary>
        private static Vec3 At(double[] knots, Vec3[] cp, double t)
        {
            // Degree-5 evaluation with cp.Length controls; the knots must match that count, as
            // they do in MakeRibbon.
            int span = BsplineLsq.Span(knots, cp.Length, Deg, t);
            var basis = BsplineLsq.Basis(knots, span, Deg, t);
            double x = 0, y = 0, z = 0;
            for (int a = 0; a <= Deg; a++)
            {
                var c = cp[span - Deg + a];
                x += basis[a] * c.X; y += basis[a] * c.Y; z += basis[a] * c.Z;
            }
            return new Vec3(x, y, z);
        }

        /// <summary>Fits the side's ribbon: cross offsets at the ends and mid-side, then the
        /// centreline, tangent and (face sides) inward and curvature fits.</summary>
        private static void MakeRibbon(Side sd, double natural)
        {
            int n = sd.S.Length;
            // A side is a face only when every sample has a plate inward; a partly faced side is
            // treated as a non-face side.
            sd.IsFace = sd.I.All(v => v.Length > 0.5);
            // End cross offsets are the inward parts of the end derivatives, clamped at 0, and
            // they are 0 at non-face ends.
            sd.B0e = sd.Face0 ? Math.Max(0, sd.b0) : 0;
            sd.B1e = sd.Face1 ? Math.Max(0, sd.b1) : 0;
            // Lack lifts the mid-side offset to natural: natural 10 with end offsets 4 and 6 gives
            // Lack 5, and CrossB at s = 0.5 is then 5 + 5·4·0.25 = 10.
            sd.Lack = Math.Max(0, natural - (sd.B0e + sd.B1e) / 2);
            // One control per three samples, kept between 6 and 90: 60 samples get 20 controls and
            // 10 samples get 6.
            int c = Math.Max(6, Math.Min(90, n / 3));
            sd.Knots = BsplineLsq.UniformKnots(c, Deg);
            sd.Cc = Fit(sd.S, sd.P, sd.Knots, c);
            sd.Ct = Fit(sd.S, sd.T, sd.Knots, c);
            // Only face sides get inward and curvature fits; Frame and the curvature terms read
            // these, so non-face sides must lose Curvature.
            if (sd.IsFace)
            {
                sd.Ci = Fit(sd.S, sd.I, sd.Knots, c);
                sd.Cl = Fit(sd.S, Enumerable.Range(0, n).Select(k => new Vec3(sd.L[k], sd.M[k], sd.N[k])).ToArray(), sd.Knots, c);
            }
            else sd.Curvature = false;
        }

        /// <summary>
        /// Cubic evaluation of displacement coefficients on FKnots; null coefficients, as before
        /// Fair, give 0 without touching the knots.
        /// </summary>
        private static double Spl(double[] knots, double[] c, double s)
        {
            if (c == null) return 0;
            int span = BsplineLsq.Span(knots, c.Length, 3, s);
            var basis = BsplineLsq.Basis(knots, span, 3, s);
            double r = 0;
            for (int a = 0; a <= 3; a++) r += basis[a] * c[span - 3 + a];
            return r;
        }

        /// <summary>
        /// Vector form used for Gamma, which also gives 0 when null.
        /// </summary>
        private static Vec3 Spl(double[] knots, Vec3[] c, double s)
        {
            if (c == null) return new Vec3(0, 0, 0);
            int span = BsplineLsq.Span(knots, c.Length, 3, s);
            var basis = BsplineLsq.Basis(knots, span, 3, s);
            var r = new Vec3(0, 0, 0);
            for (int a = 0; a <= 3; a++) r += c[span - 3 + a] * basis[a];
            return r;
        }

        /// <summary>Unit tangent, inward and normal of a face side at s.</summary>
        private static void Frame(Side sd, double s, out Vec3 t, out Vec3 inw, out Vec3 nrm)
        {
            // Needs Ct and Ci, so it serves face sides only; the normal follows t × inw.
            t = At(sd.Knots, sd.Ct, s).Normalized();
            inw = Across(At(sd.Knots, sd.Ci, s), t);
            nrm = t.Cross(inw).Normalized();
        }

        /// <summary>True when p lies inside the domain polygon by more than margin.</summary>
        public bool Inside(Vec2 p, double margin = 0d)
        {
            int n = _v.Length;
            // p must lie left of every edge by an area greater than margin; this assumes the
            // counter-clockwise convex polygon that Build and ByLength produce, and margin is
            // measured in area, not distance.
            for (int i = 0; i < n; i++) if (Area(p, _v[i], _v[(i + 1) % n]) <= margin) return false;
            return true;
        }

        /// <summary>Surface point at domain point p.</summary>
        public Vec3 Point(Vec2 p)
        {
            // With no correction yet, or on the boundary where the bubble is 0, the ribbon blend
            // alone is returned.
            var b = Base(p, out double bubble);
            if (_corr == null || bubble <= 0) return b;
            return b + Inner(p) * bubble;
        }

        /// <summary>The ribbon blend at p, and the bubble weight of the interior correction.</summary>
        private Vec3 Base(Vec2 p, out double bubble)
        {
            int n = _v.Length;
            bubble = 0;
            var area = new double[n];
            // Areas outside an edge are clipped to 0, so points outside get zero weights rather
            // than negative ones.
            for (int i = 0; i < n; i++) area[i] = Math.Max(0, Area(p, _v[i], _v[(i + 1) % n]));
            // generalised barycentrics: product of the areas not touching the vertex
            var lam = new double[n]; double sum = 0;
            for (int i = 0; i < n; i++)
            {
                double prod = 1;
                // Edge i runs from v[i] to v[i+1], so the product skips the two edges meeting at
                // vertex i; on edge i every lambda except those of v[i] and v[i+1] vanishes.
                for (int j = 0; j < n; j++) if (j != i && j != (i + n - 1) % n) prod *= area[j];
                lam[i] = prod; sum += prod;
            }
            // If every product is zero, the first boundary sample stands in.
            if (!(sum > 0)) return _sides[0].P[0];
            for (int i = 0; i < n; i++) lam[i] /= sum;
            var h = new double[n]; var s = new double[n];
            for (int i = 0; i < n; i++)
            {
                double a = lam[i], b = lam[(i + 1) % n];
                // h[i] is 0 on edge i and grows inward, while s[i] runs from 0 to 1 between v[i]
                // and v[i+1]; at the midpoint of edge i both lambdas are 0.5, giving h = 0 and s =
                // 0.5.
                h[i] = Math.Max(0, 1 - a - b);
                s[i] = a + b > 1e-14 ? b / (a + b) : 0.5;
            }
            bubble = 1;
            // The bubble is 0 on every edge, so the correction never moves the boundary.
            for (int i = 0; i < n; i++) bubble *= Sat(h[i], _sides[i].K);
            double x = 0, y = 0, z = 0, wsum = 0;
            for (int i = 0; i < n; i++)
            {
                double w = 1;
                // Side i's weight is the product of the other sides' h^K, which vanishes on every
                // other edge, so on edge i only side i's ribbon counts.
                for (int j = 0; j < n; j++) if (j != i) w *= Pow(h[j], _sides[j].K);
                if (w <= 0) continue;
                var r = Ribbon(_sides[i], s[i], h[i]);
                x += w * r.X; y += w * r.Y; z += w * r.Z; wsum += w;
            }
            // Where all weights vanish, as at a vertex, the centreline point of the side with the
            // least h is used.
            if (wsum > 0) return new Vec3(x / wsum, y / wsum, z / wsum);
            int near = 0;
            for (int i = 1; i < n; i++) if (h[i] < h[near]) near = i;
            return Ribbon(_sides[near], s[near], 0);
        }

        /// <summary>Interior correction at p, a tensor spline over the square [-1,1]².</summary>
        private Vec3 Inner(Vec2 p)
        {
            // The domain [-1, 1]² maps onto the correction's [0, 1]², with clamping.
            double u = Math.Max(0, Math.Min(1, (p.X + 1) / 2));
            double v = Math.Max(0, Math.Min(1, (p.Y + 1) / 2));
            int su = BsplineLsq.Span(_corrKnots, _corrM, CorrDeg, u);
            int sv = BsplineLsq.Span(_corrKnots, _corrM, CorrDeg, v);
            var bu = BsplineLsq.Basis(_corrKnots, su, CorrDeg, u);
            var bv = BsplineLsq.Basis(_corrKnots, sv, CorrDeg, v);
            double x = 0, y = 0, z = 0;
            for (int a = 0; a <= CorrDeg; a++)
                for (int b = 0; b <= CorrDeg; b++)
                {
                    // Uses the same u-fastest index as Accumulate and Fair's unknown layout.
                    var c = _corr[su - CorrDeg + a + _corrM * (sv - CorrDeg + b)];
                    double w = bu[a] * bv[b];
                    x += w * c.X; y += w * c.Y; z += w * c.Z;
                }
            return new Vec3(x, y, z);
        }

        /// <summary>Per-side distance h, along-side parameter s and normalised blend weight w at p.</summary>
        private void Params(Vec2 p, double[] h, double[] s, double[] w, out double bubble)
        {
            // Computes the same quantities as Base, so Accumulate's linearisation matches Point;
            // the differences are that a zero sum gives equal lambdas and the weights come back
            // normalised.
            int n = _v.Length;
            var area = new double[n];
            for (int i = 0; i < n; i++) area[i] = Math.Max(0, Area(p, _v[i], _v[(i + 1) % n]));
            var lam = new double[n]; double sum = 0;
            for (int i = 0; i < n; i++)
            {
                double prod = 1;
                for (int j = 0; j < n; j++) if (j != i && j != (i + n - 1) % n) prod *= area[j];
                lam[i] = prod; sum += prod;
            }
            for (int i = 0; i < n; i++) lam[i] = sum > 0 ? lam[i] / sum : 1d / n;
            for (int i = 0; i < n; i++)
            {
                double a = lam[i], b = lam[(i + 1) % n];
                h[i] = Math.Max(0, 1 - a - b);
                s[i] = a + b > 1e-14 ? b / (a + b) : 0.5;
            }
            bubble = 1;
            for (int i = 0; i < n; i++) bubble *= Sat(h[i], _sides[i].K);
            double wsum = 0;
            for (int i = 0; i < n; i++)
            {
                double prod = 1;
                for (int j = 0; j < n; j++) if (j != i) prod *= Pow(h[j], _sides[j].K);
                w[i] = prod; wsum += prod;
            }
            for (int i = 0; i < n; i++) w[i] = wsum > 0 ? w[i] / wsum : 0;
        }

        /// <summary>
        /// Rises from 0 at h = 0, through 0.5 at h = 0.25, toward 1; for k = 2 and h = 0.5 it is
        /// 0.25 / (0.25 + 0.0625) = 0.8.
        /// </summary>
        private static double Sat(double h, int k)
        {
            double hk = Pow(h, k);
            return hk / (hk + Pow(0.25, k));
        }

        /// <summary>Distance from p to the nearest polygon edge.</summary>
        private double BoundaryDistance(Vec2 p)
        {
            int n = _v.Length;
            double best = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var e = _v[(i + 1) % n] - _v[i];
                // Twice the triangle area over the edge length is the signed perpendicular
                // distance, negative outside the edge; the least value over all edges is kept.
                best = Math.Min(best, 2 * Area(p, _v[i], _v[(i + 1) % n]) / e.Length);
            }
            return best;
        }

        /// <summary>Curvature-variation functional on a grid of step d over the nodes whose
        /// boundary distance passes use; adds its linearisation to AtA and rhs when given.</summary>
        private double Accumulate(int m, int q, int[] off, int K, double d, Func<double, bool> use,
            double[,] AtA, double[] rhs, out int rows)
        {
            int n = _v.Length;
            // Nodes per axis covering [-1, 1]; a step of 0.025 gives 81.
            int NG = (int)Math.Round(2d / d) + 1;
            var ex = new[] { new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1) };
            double total = 0;
            rows = 0;
            // per grid node: surface point and its sensitivity to the unknowns
            var S0 = new Vec3[NG * NG];
            var ins = new bool[NG * NG];
            var ids = new int[NG * NG][];
            var vals = new Vec3[NG * NG][];
            // Each iteration writes only nodes of its own column i, so parallel writes never share
            // an entry, and each iteration has its own h, s and w buffers.
            Parallel.For(0, NG, i =>
            {
                var h = new double[n]; var s = new double[n]; var w = new double[n];
                var idList = new List<int>(128); var valList = new List<Vec3>(128);
                for (int j = 0; j < NG; j++)
                {
                    var p = new Vec2(-1 + i * d, -1 + j * d);
                    if (!Inside(p, 1e-6)) continue;
                    double dist = BoundaryDistance(p);
                    // Nodes within 2.9 steps of a used distance are kept too, because a stencil
                    // reaches two steps from its centre, up to 2√2 ≈ 2.83 along a diagonal.
                    if (!use(dist) && !use(Math.Max(0, dist - 2.9 * d)) && !use(dist + 2.9 * d)) continue;
                    int node = i + NG * j;
                    Params(p, h, s, w, out double bubble);
                    var pt = new Vec3(0, 0, 0);
                    idList.Clear(); valList.Clear();
                    for (int e = 0; e < n; e++)
                    {
                        if (w[e] <= 0) continue;
                        var sd = _sides[e];
                        // The point is rebuilt from the same weights Point uses, while the lists
                        // record its derivative with respect to each unknown.
                        pt += Ribbon(sd, s[e], h[e]) * w[e];
                        double sc = Math.Max(0, Math.Min(1, s[e]));
                        int span = BsplineLsq.Span(sd.FKnots, q, 3, sc);
                        var basis = BsplineLsq.Basis(sd.FKnots, span, 3, sc);
                        if (sd.IsFace)
                        {
                            Frame(sd, sc, out var t, out var inw, out var nrm);
                            // Derivative of the ribbon offset with respect to an Alpha or Beta
                            // coefficient: t·h and inw·h, plus, on curvature sides, the derivative
                            // of the quadratic normal term, h²(L a + M b) and h²(M a + N b).
                            var dA = t * h[e];
                            var dB = inw * h[e];
                            if (sd.Curvature)
                            {
                                var kn = At(sd.Knots, sd.Cl, sc);
                                double ca = CrossA(sd, sc), cb = CrossB(sd, sc);
                                dA += nrm * (0.5 * h[e] * h[e] * (2 * kn.X * ca + 2 * kn.Y * cb));
                                dB += nrm * (0.5 * h[e] * h[e] * (2 * kn.Y * ca + 2 * kn.Z * cb));
                            }
                            for (int a = 0; a <= 3; a++)
                            {
                                int c = span - 3 + a;
                                // End controls 0 and q - 1 are not unknowns and are never changed,
                                // so only q - 2 controls per function move.
                                if (c <= 0 || c >= q - 1) continue;
                                double f = w[e] * basis[a];
                                if (f == 0) continue;
                                // Face side layout: the q - 2 Alpha unknowns start at off[e],
                                // followed by the q - 2 Beta unknowns.
                                idList.Add(off[e] + (c - 1)); valList.Add(dA * f);
                                idList.Add(off[e] + (q - 2) + (c - 1)); valList.Add(dB * f);
                            }
                        }
                        else
                        {
                            for (int a = 0; a <= 3; a++)
                            {
                                int c = span - 3 + a;
                                if (c <= 0 || c >= q - 1) continue;
                                // Non-face sides scale Gamma by h, with three unknowns per
                                // control.
                                double f = w[e] * h[e] * basis[a];
                                if (f == 0) continue;
                                for (int x = 0; x < 3; x++) { idList.Add(off[e] + 3 * (c - 1) + x); valList.Add(ex[x] * f); }
                            }
                        }
                    }
                    if (bubble > 0)
                    {
                        pt += Inner(p) * bubble;
                        double u = Math.Max(0, Math.Min(1, (p.X + 1) / 2));
                        double v = Math.Max(0, Math.Min(1, (p.Y + 1) / 2));
                        int su = BsplineLsq.Span(_corrKnots, m, CorrDeg, u);
                        int sv = BsplineLsq.Span(_corrKnots, m, CorrDeg, v);
                        var bu = BsplineLsq.Basis(_corrKnots, su, CorrDeg, u);
                        var bv = BsplineLsq.Basis(_corrKnots, sv, CorrDeg, v);
                        for (int a = 0; a <= CorrDeg; a++)
                            for (int b = 0; b <= CorrDeg; b++)
                            {
                                double f = bubble * bu[a] * bv[b];
                                if (f == 0) continue;
                                int idx = su - CorrDeg + a + m * (sv - CorrDeg + b);
                                // Correction unknowns occupy 3·idx + x, all below 3m².
                                for (int x = 0; x < 3; x++) { idList.Add(3 * idx + x); valList.Add(ex[x] * f); }
                            }
                    }
                    S0[node] = pt;
                    ins[node] = true;
                    ids[node] = idList.ToArray();
                    vals[node] = valList.ToArray();
                }
            });
            // unit normals and area elements where all four neighbours exist
            var nrmAt = new Vec3[NG * NG];
            var areaAt = new double[NG * NG];
            var hasNrm = new bool[NG * NG];
            // Central differences across the four neighbours give the normal, and the cross
            // product's length serves as the area element.
            for (int i = 1; i < NG - 1; i++)
                for (int j = 1; j < NG - 1; j++)
                {
                    int r = i + NG * j;
                    if (!(ins[r] && ins[r - 1] && ins[r + 1] && ins[r - NG] && ins[r + NG])) continue;
                    var cr = (S0[r + 1] - S0[r - 1]).Cross(S0[r + NG] - S0[r - NG]);
                    if (cr.Length < 1e-24) continue;
                    areaAt[r] = cr.Length;
                    nrmAt[r] = cr.Normalized();
                    hasNrm[r] = true;
                }
            var g = new Vec3[5][];
            for (int i = 0; i < 5; i++) g[i] = new Vec3[K];
            var stamp = new int[K];
            int row = 0;
            var touched = new List<int>(512);
            var coef = new double[K];
            var dirs = new[] { (1, 0), (0, 1), (1, 1), (1, -1) };
            // Centres stay two nodes from the grid edge so every stencil index is valid.
            for (int i = 2; i < NG - 2; i++)
                for (int j = 2; j < NG - 2; j++)
                {
                    int x0 = i + NG * j;
                    // The centre itself must pass use, so each row belongs to one grid only:
                    // coarse away from the boundary or fine near it.
                    if (!hasNrm[x0] || !use(BoundaryDistance(new Vec2(-1 + i * d, -1 + j * d)))) continue;
                    foreach (var (di, dj) in dirs)
                    {
                        int step = di + NG * dj;
                        int m2 = x0 - 2 * step, m1 = x0 - step, p1 = x0 + step, p2 = x0 + 2 * step;
                        if (!(ins[m2] && ins[p2] && hasNrm[m1] && hasNrm[p1])) continue;
                        // Mean chord lengths around p1, m1 and x0 along this direction.
                        double lp = 0.5 * ((S0[p2] - S0[p1]).Length + (S0[p1] - S0[x0]).Length);
                        double lm = 0.5 * ((S0[x0] - S0[m1]).Length + (S0[m1] - S0[m2]).Length);
                        double l0 = 0.5 * ((S0[p1] - S0[x0]).Length + (S0[x0] - S0[m1]).Length);
                        if (!(lp > 0 && lm > 0 && l0 > 0)) continue;
                        var np = nrmAt[p1] * (1 / (lp * lp));
                        var nm = nrmAt[m1] * (1 / (lm * lm));
                        double wt = Math.Sqrt(areaAt[x0]) / (2 * l0);
                        // np and nm give normal curvature estimates at p1 and m1 (second
                        // differences over squared spacing); their difference over 2·l0 measures
                        // the change along the direction, and sqrt(area) makes the squared sum
                        // area-weighted.
                        double res = wt * (np.Dot(S0[p2] - S0[p1] * 2 + S0[x0]) - nm.Dot(S0[x0] - S0[m1] * 2 + S0[m2]));
                        total += res * res;
                        rows++;
                        // With no matrix given, only the value and row count are wanted, as in
                        // Fair's trials.
                        if (AtA == null) continue;
                        // row doubles as a stamp: an entry of g is zeroed only the first time its
                        // unknown appears in a row, instead of clearing all K entries each time.
                        row++;
                        touched.Clear();
                        var nodes = new[] { m2, m1, x0, p1, p2 };
                        for (int a = 0; a < 5; a++)
                        {
                            var nid = ids[nodes[a]]; var nval = vals[nodes[a]];
                            for (int b = 0; b < nid.Length; b++)
                            {
                                int u = nid[b];
                                if (stamp[u] != row)
                                {
                                    stamp[u] = row;
                                    touched.Add(u);
                                    for (int c = 0; c < 5; c++) g[c][u] = new Vec3(0, 0, 0);
                                }
                                g[a][u] = g[a][u] + nval[b];
                            }
                        }
                        foreach (int u in touched)
                            coef[u] = wt * (np.Dot(g[4][u] - g[3][u] * 2 + g[2][u]) - nm.Dot(g[2][u] - g[1][u] * 2 + g[0][u]));
                        for (int a = 0; a < touched.Count; a++)
                        {
                            int u = touched[a];
                            double cu = coef[u];
                            if (cu == 0) continue;
                            // Adds -J·r to rhs and JᵀJ to the lower triangle only; Fair mirrors it
                            // to the upper triangle.
                            rhs[u] -= cu * res;
                            for (int b = 0; b <= a; b++)
                            {
                                int v = touched[b];
                                double prod = cu * coef[v];
                                if (u >= v) AtA[u, v] += prod; else AtA[v, u] += prod;
                            }
                        }
                    }
                }
            return total;
        }

        /// <summary>Fairs the interior correction (m×m controls) and the side displacement
        /// functions (q controls each) by damped Gauss-Newton rounds on a coarse grid of
        /// step 2/G away from the boundary and a fine grid near it. Returns a progress report.</summary>
        public string Fair(int m = 10, int q = 8, int G = 80, int rounds = 2)
        {
            int N = _v.Length;
            // The correction grid is made fresh only when m changes; otherwise a later call
            // continues from the current controls.
            if (_corr == null || _corrM != m) { _corrM = m; _corrKnots = BsplineLsq.UniformKnots(m, CorrDeg); _corr = new Vec3[m * m]; }
            // At least four controls leave two interior unknowns per function.
            q = Math.Max(4, q);
            // q + 4 knots belong to q cubic controls, so a change of q resets that side's
            // coefficients.
            foreach (var sd in _sides) if (sd.FKnots == null || sd.FKnots.Length != q + 4)
                { sd.FKnots = BsplineLsq.UniformKnots(q, 3); sd.Alpha = sd.Beta = null; sd.Gamma = null; }
            foreach (var sd in _sides) if (sd.IsFace)
                { sd.Alpha = sd.Alpha ?? new double[q]; sd.Beta = sd.Beta ?? new double[q]; }
            else sd.Gamma = sd.Gamma ?? new Vec3[q];
            // layout: corr interior 3*m*m: [0, 3m^2); per side interior q-2: faces 2(q-2), others 3(q-2)
            int K = 3 * m * m; var off = new int[N];
            for (int i = 0; i < N; i++) { off[i] = K; K += (_sides[i].IsFace ? 2 : 3) * (q - 2); }
            var notes = new List<string>();
            // With G = 80 the coarse step is 0.025, the band 0.075 and the fine step 0.00625.
            double coarse = 2.0 / G, band = 3 * coarse, fine = coarse / (double)4;

            double Functional(double[,] AtA, double[] rhs, out int rows)
            {
                // Both grids add into the same system, the fine one only inside the band.
                double f = Accumulate(m, q, off, K, coarse, dist => dist >= band, AtA, rhs, out int r0)
                         + Accumulate(m, q, off, K, fine, dist => dist < band, AtA, rhs, out int r1);
                rows = r0 + r1;
                return f;
            }

            // Smallest inward cross offset over the face sides, sampled at 21 points and taken
            // relative to side length; it is MaxValue when there is no face side.
            double NearMin()
            {
                double least = double.MaxValue;
                foreach (var sd in _sides.Where(x => x.IsFace))
                    for (int t = 0; t <= 20; t++)
                        least = Math.Min(least, CrossB(sd, t / 20d) / Math.Max(1e-12, sd.Len));
                return least;
            }

            foreach (var i in Enumerable.Range(0, rounds))
            {
                var AtA = new double[K, K]; var rhs = new double[K];
                double f0 = Functional(AtA, rhs, out int rows);
                // Fewer rows than a quarter of the unknowns stop the fairing.
                if (rows < K / 4) { notes.Add("too few rows"); break; }
                // Accumulate filled only the lower triangle, so it is mirrored here.
                for (int u = 0; u < K; u++) for (int v = 0; v < u; v++) AtA[v, u] = AtA[u, v];
                double trace = 0; for (int u = 0; u < K; u++) trace += AtA[u, u];
                var diag = new double[K]; for (int u = 0; u < K; u++) diag[u] = AtA[u, u];
                // Backups of all coefficients; every trial and the final step start from them.
                var corrBak = (Vec3[])_corr.Clone();
                var aBak = _sides.Select(sd => (double[])sd.Alpha?.Clone()).ToList();
                var bBak = _sides.Select(sd => (double[])sd.Beta?.Clone()).ToList();
                var gBak = _sides.Select(sd => (Vec3[])sd.Gamma?.Clone()).ToList();
                double trust = NearMin();
                double bestAlpha = 0, bestF = f0; double[] bestX = null, xt = null;
                // Damping grows from 1e-3: the diagonal is scaled by 1 + lam, with a tiny
                // trace-based ridge, and trials stop at the first one worse than an earlier
                // success.
                foreach (var lam in new[] { 1e-3, 1e-2, 1e-1, 1.0, 10.0 })
                {
                    var M2 = (double[,])AtA.Clone();
                    for (int s = 0; s < K; s++) M2[s, s] = diag[s] * (1 + lam) + 1e-9 * trace / K;
                    xt = Solve(M2, rhs);
                    for (int idx = 0; idx < m * m; idx++)
                        _corr[idx] = corrBak[idx] + new Vec3(xt[3 * idx], xt[3 * idx + 1], xt[3 * idx + 2]) * 1.0;
                    for (int bi = 0; bi < N; bi++)
                    {
                        var sd = _sides[bi];
                        for (int t = 1; t < q - 1; t++) if (sd.IsFace)
                        { sd.Alpha[t] = aBak[bi][t] + 1.0 * xt[off[bi] + t - 1]; sd.Beta[t] = bBak[bi][t] + 1.0 * xt[off[bi] + q - 2 + t - 1]; }
                        else sd.Gamma[t] = gBak[bi][t] + new Vec3(xt[off[bi] + 3 * (t - 1)], xt[off[bi] + 3 * (t - 1) + 1], xt[off[bi] + 3 * (t - 1) + 2]) * 1.0;
                    }
                    // A trial whose least inward offset falls below 0.15, or below half the
                    // round's starting value, is rejected outright.
                    double f1 = NearMin() < Math.Min(0.15, 0.5 * trust) ? double.MaxValue : Functional(null, null, out _);
                    if (f1 < bestF) { bestAlpha = lam; bestF = f1; bestX = xt; }
                    else if (bestAlpha > 0) break;
                }
                // bestAlpha records the winning damping, not a step length; the step is taken in
                // full or not at all, and alpha 0 restores the backups.
                double alpha = bestAlpha > 0 ? 1.0 : 0.0; var use = bestX ?? xt;
                for (int idx = 0; idx < m * m; idx++)
                    _corr[idx] = corrBak[idx] + new Vec3(use[3 * idx], use[3 * idx + 1], use[3 * idx + 2]) * alpha;
                for (int bi = 0; bi < N; bi++)
                {
                    var sd = _sides[bi];
                    for (int t = 1; t < q - 1; t++) if (sd.IsFace)
                        { sd.Alpha[t] = aBak[bi][t] + alpha * use[off[bi] + t - 1]; sd.Beta[t] = bBak[bi][t] + alpha * use[off[bi] + q - 2 + t - 1]; }
                    else sd.Gamma[t] = gBak[bi][t] + new Vec3(use[off[bi] + 3 * (t - 1)], use[off[bi] + 3 * (t - 1) + 1], use[off[bi] + 3 * (t - 1) + 2]) * alpha;
                }
                if (alpha == 0) { notes.Add(FormattableString.Invariant($"round {i + 1}: no step helps ({f0:0.###e0})")); break; }
                notes.Add(FormattableString.Invariant($"round {i + 1}: {K} unknowns, {rows} rows, damping {bestAlpha:0.###}, functional {f0:0.###e0} → {bestF:0.###e0}"));
                // Rounds stop once the functional drops by less than 2%.
                if (bestF > 0.98 * f0) break;
            }
            double gMin = NearMin();
            if (gMin < double.MaxValue) notes.Add(FormattableString.Invariant($"least way in {gMin:0.##} of a side's length"));
            return string.Join("; ", notes);
        }

        /// <summary>
        /// Exact products for the common exponents 2 and 3.
        /// </summary>
        private static double Pow(double x, int k) =>
            k == 3 ? x * x * x : (k == 2 ? x * x : Math.Pow(x, k));
        /// <summary>
        /// Along-side cross offset: linear between the end values plus the faired Alpha term, which
        /// is 0 before Fair.
        /// </summary>
        private static double CrossA(Side sd, double s) =>
            sd.a0 * (1 - s) + sd.a1 * s + Spl(sd.FKnots, sd.Alpha, s);
        /// <summary>
        /// Inward cross offset: linear between the end offsets, plus Lack on the bubble 4s(1 - s)
        /// that peaks at s = 0.5, plus the faired Beta term.
        /// </summary>
        private static double CrossB(Side sd, double s) =>
            sd.B0e * (1 - s) + sd.B1e * s + sd.Lack * 4 * s * (1 - s)
            + Spl(sd.FKnots, sd.Beta, s);

        /// <summary>Ribbon point of a side at along-side parameter s and cross distance h.</summary>
        private static Vec3 Ribbon(Side sd, double s, double h)
        {
            s = Math.Max(0, Math.Min(1, s));
            var p = At(sd.Knots, sd.Cc, s);
            // At h = 0 the centreline point is returned, so the surface reproduces the boundary on
            // each edge.
            if (h == 0) return p;
            if (sd.IsFace)
            {
                Frame(sd, s, out var t, out var inw, out var nrm);
                double a = CrossA(sd, s), b = CrossB(sd, s);
                // First-order term: the cross offsets in the side's frame, scaled by h.
                p += (t * a + inw * b) * h;
                if (sd.Curvature)
                {
                    var kn = At(sd.Knots, sd.Cl, s);
                    // Second-order term along the normal: half of h² times the quadratic form of
                    // L, M and N in the cross offsets (a, b).
                    p += nrm * (0.5 * h * h * (kn.X * a * a + 2 * kn.Y * a * b + kn.Z * b * b));
                }
            }
            else p += (sd.A0 * (1 - s) + sd.A1 * s + Spl(sd.FKnots, sd.Gamma, s)) * h;
            return p;
        }

        /// <summary>Surface point at unit-square coordinates.</summary>
        public Vec3 OnSquare(double s, double t) => Point(new Vec2(2 * s - 1, 2 * t - 1));

        /// <summary>True when unit-square coordinates lie inside the domain by more than margin.</summary>
        public bool InsideSquare(double s, double t, double margin = 0.002) =>
            Inside(new Vec2(2 * s - 1, 2 * t - 1), margin);

        /// <summary>Largest angle, in degrees, between the surface normal just inside a face side
        /// and the plate normal at the nearest boundary sample.</summary>
        public double AngleToFacesDeg()
        {
            int n = _v.Length;
            double worst = 0;
            for (int i = 0; i < n; i++)
            {
                var sd = _sides[i];
                // Nineteen points per edge, leaving out the vertices.
                for (int k = 1; k < 20; k++)
                {
                    double f = k / 20d;
                    var edge = _v[i] * (1 - f) + _v[(i + 1) % n] * f;
                    // The step goes toward the origin, where the polygon is centred, not along the
                    // edge's perpendicular.
                    var inDir = new Vec2(0, 0) - edge;
                    inDir *= 1 / inDir.Length;
                    var p = edge + inDir * 0.002;
                    var along = _v[(i + 1) % n] - _v[i];
                    along *= 1 / along.Length;
                    // Central differences 1e-4 apart give two tangents at p, and their cross
                    // product is the surface normal.
                    var du = Point(p + along * 0.0001) - Point(p - along * 0.0001);
                    var dv = Point(p + inDir * 0.0001) - Point(p - inDir * 0.0001);
                    var nrm = du.Cross(dv);
                    if (nrm.Length < 1e-18) continue;
                    nrm = nrm.Normalized();
                    int near = 0; double best = double.MaxValue;
                    // The plate normal comes from the side sample nearest to the surface point on
                    // the edge.
                    var pb = Point(edge);
                    for (int j = 0; j < sd.P.Length; j++)
                    {
                        double dist = (sd.P[j] - pb).Length;
                        if (dist < best) { best = dist; near = j; }
                    }
                    if (sd.I[near].Length < 0.5) continue;
                    var face = sd.T[near].Cross(sd.I[near]).Normalized();
                    // Taking |dot| ignores which way either normal points.
                    worst = Math.Max(worst, Math.Acos(Math.Min(1.0, Math.Abs(nrm.Dot(face)))) * 180.0 / Math.PI);
                }
            }
            return worst;
        }

        /// <summary>Number of sides.</summary>
        public int N => _sides.Count;
        /// <summary>
        /// Sides are kept in sorted vertex order, and side i spans polygon edge v[i] to v[i+1].
        /// </summary>
        private readonly List<Side> _sides = new List<Side>();
    }
}
