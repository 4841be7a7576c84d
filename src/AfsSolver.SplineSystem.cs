/*
 * Builds and solves the least-squares system for a degree-5 tensor-product spline surface, whose
 * unknowns are control points stored as interleaved x, y, z triples. Eval produces the 36 basis
 * weights at a parameter. AddPointRows, AddCoupledRow and Energy add point, normal-projected and
 * bending terms into one banded lower-triangle matrix H and right-hand side g. Factor and
 * SolveBand then solve that system. When a fit fails at some parameters, Refine and RefineWorst
 * split the knot spans that hold them so the next solve has more controls. Inside and Load supply
 * the polygon test and inside-region integrals that the weighting and load terms use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    public static partial class AfsSolver
    {
        /// <summary>
        /// Each failing parameter adds its miss, floored at 1, to the total of the span it falls
        /// in. Only spans within ShapeRefineShare of the worst total are split, worst first. For
        /// example, with totals 10, 6 and 2 and a share of 0.5, spans with totals of at least 5 are
        /// kept, so 10 and 6 are split.
        /// </summary>
        private static double[] RefineWorst(double[] knots, IList<double> failing, IList<double> miss, int maxControl)
        {
            if (maxControl <= 0) maxControl = MaxControl;
            // With degree 5 a clamped knot vector has controls+6 entries, so nu is the current
            // control count.
            int nu = knots.Length - 5 - 1;
            var miss2 = new Dictionary<int, double>();
            for (int k = 0; k < failing.Count; k++)
            {
                int sp = BsplineLsq.Span(knots, nu, 5, Math.Max(0, Math.Min(1, failing[k])));
                miss2[sp] = (miss2.TryGetValue(sp, out double m) ? m : 0) + Math.Max(miss[k], 1);
            }
            if (miss2.Count == 0) return knots;
            double top = miss2.Values.Max();
            // Each split adds one control, so at most maxControl-nu spans are taken. Spans already
            // narrower than 1e-4 are passed over so repeated refinement cannot shrink a span
            // indefinitely.
            var bySev = miss2.Where(kv => kv.Value >= ShapeRefineShare * top).OrderByDescending(kv => kv.Value).Select(kv => kv.Key)
                .Where(sp => knots[sp + 1] - knots[sp] > 1e-4)
                .Take(Math.Max(0, maxControl - nu))
                .ToHashSet();
            if (bySev.Count == 0) return knots;
            var refined = new List<double>();
            for (int i = 0; i < knots.Length; i++)
            {
                refined.Add(knots[i]);
                // Inserting the midpoint right after knot i splits span [knots[i], knots[i+1]];
                // spans are at most nu-1, so i+1 is always in range.
                if (bySev.Contains(i)) refined.Add((knots[i] + knots[i + 1]) / 2);
            }
            return refined.ToArray();
        }

        /// <summary>
        /// Same splitting as RefineWorst, but spans are ranked by how many failing parameters fall
        /// in them, with no severity threshold.
        /// </summary>
        private static double[] Refine(double[] knots, IEnumerable<double> failing, int maxControl = 0)
        {
            if (maxControl <= 0) maxControl = MaxControl;
            int nu = knots.Length - 5 - 1;
            var count = new Dictionary<int, int>();
            foreach (double t in failing)
            {
                int sp = BsplineLsq.Span(knots, nu, 5, Math.Max(0, Math.Min(1, t)));
                count[sp] = count.TryGetValue(sp, out int c) ? c + 1 : 1;
            }
            var bad = count.OrderByDescending(kv => kv.Value).Select(kv => kv.Key)
                .Where(sp => knots[sp + 1] - knots[sp] > 1e-4)
                .Take(Math.Max(0, maxControl - nu))
                .ToHashSet();
            if (bad.Count == 0) return knots;
            var refined = new List<double>();
            for (int i = 0; i < knots.Length; i++)
            {
                refined.Add(knots[i]);
                if (bad.Contains(i)) refined.Add((knots[i] + knots[i + 1]) / 2);
            }
            return refined.ToArray();
        }

        /// <summary>
        /// Sums coef[k] times control point idx[k] read from the interleaved xyz vector, giving the
        /// surface point or derivative that the coefficients describe.
        /// </summary>
        private static Vec3 Apply(double[] x, int[] idx, double[] coef)
        {
            double sx = 0, sy = 0, sz = 0;
            for (int k = 0; k < idx.Length; k++)
            {
                sx += coef[k] * x[3 * idx[k]];
                sy += coef[k] * x[3 * idx[k] + 1]; sz += coef[k] * x[3 * idx[k] + 2];
            }
            return new Vec3(sx, sy, sz);
        }

        /// <summary>
        /// The plane normal E1×E2 is kept or flipped so that it agrees with the summed
        /// tangent×inward directions of the reference spans. If those cancel or none exist, the
        /// unflipped plane normal is returned.
        /// </summary>
        private static Vec3 MeanNormal(IList<AfsSpan> spans, Dom dom)
        {
            var acc = new Vec3(0, 0, 0);
            foreach (AfsSpan s in spans)
                if (s.HasReference)
                    foreach (var q in s.Samples) acc += q.Tangent.Cross(q.Inward).Normalized();
            var n0 = dom.E1.Cross(dom.E2).Normalized();
            if (acc.Length < 1e-9) return n0;
            return n0.Dot(acc) >= 0 ? n0 : -n0;
        }

        /// <summary>
        /// Central difference of neighbours, one-sided at the ends, rotated a quarter turn to the
        /// left in the scaled metric. For example, with alpha=beta=1 a direction (1,0) gives (0,1).
        /// </summary>
        private static Vec2 InwardUv(Vec2[] uv, int k, double alpha = 1, double beta = 1)
        {
            var a = uv[Math.Max(0, k - 1)];
            var d = uv[Math.Min(uv.Length - 1, k + 1)] - a;
            var n = new Vec2(-beta * d.Y / alpha, alpha * d.X / beta);
            return n.Normalized();
        }

        /// <summary>
        /// Without wrap, the shorter direction varies fastest, so neighbouring controls sit at most
        /// min(nu,nv) apart and the band stays narrow.
        /// </summary>
        private static int Cp(int i, int j, int nu, int nv, int wrap = 0)
        {
            if (wrap <= 0) return nu > nv ? j + nv * i : i + nu * j;
            // On a ring, columns are interleaved (4 and 5 go to 3 and 1 on a ring of 6), so every
            // pair of ring neighbours, including the closing pair 5 and 0, is at most 2 apart and
            // the seam adds no bandwidth.
            return j + nv * Interleaved(i % wrap, wrap);
        }

        // 0 1 2 3 -> 0 2 4 5 on a ring of 6
        private static int Interleaved(int i, int n) { return i >= (n + 1) / 2 ? 2 * (n - 1 - i) + 1 : 2 * i; }

        /// <summary>
        /// Counts control points, not coordinates; vectors of unknowns are three times this.
        /// </summary>
        private static int Unknowns(int nu, int nv, int wrap) { return (wrap > 0 ? wrap : nu) * nv; }

        /// <summary>
        /// All output arrays must hold at least 36 entries. Entry p=6*j+i holds the tensor product
        /// of the i-th u basis and j-th v basis, or their derivatives up to second order.
        /// </summary>
        private static void Eval(double[] ku, int nu, double[] kv, int nv, double u, double v,
            int[] idx, double[] val, double[] du, double[] dv, double[] duu, double[] duv, double[] dvv, int wrap = 0)
        {
            u = Math.Max(0, Math.Min(1, u)); v = Math.Max(0, Math.Min(1, v));
            int su = BsplineLsq.Span(ku, nu, 5, u), sv = BsplineLsq.Span(kv, nv, 5, v);
            var bu = BsplineLsq.BasisDerivs(ku, su, 5, u, 2);
            var bv = BsplineLsq.BasisDerivs(kv, sv, 5, v, 2);
            int p = 0;
            for (int j = 0; j <= 5; j++)
                for (int i = 0; i <= 5; i++)
                {
                    // Span index su covers controls su-5..su, so i runs over the six controls that
                    // are nonzero at u.
                    idx[p] = Cp(su - 5 + i, sv - 5 + j, nu, nv, wrap);
                    val[p] = bu[0, i] * bv[0, j];
                    du[p] = bu[1, i] * bv[0, j];
                    dv[p] = bu[0, i] * bv[1, j];
                    duu[p] = bu[2, i] * bv[0, j];
                    duv[p] = bu[1, i] * bv[1, j];
                    dvv[p] = bu[0, i] * bv[2, j];
                    p++;
                }
        }

        /// <summary>
        /// Adds w|S-p|² for surface point S=Σcoef·P: the 3x3 block for each control pair is
        /// w·coef_s·coef_t times the identity, and g gets w·coef·p per coordinate.
        /// </summary>
        private static void AddPointRows(Band H, double[] g, int[] idx, double[] coef, Vec3 p, double w)
        {
            if (w <= 0) return;
            AddTerm(H, idx, coef, new[] { w, 0, 0, 0, w, 0, 0, 0, w });
            for (int k = 0; k < idx.Length; k++)
            {
                double wc = w * coef[k];
                g[3 * idx[k]] += wc * p.X; g[3 * idx[k] + 1] += wc * p.Y; g[3 * idx[k] + 2] += wc * p.Z;
            }
        }

        /// <summary>
        /// Adds w(n·S-rhs)², which pulls only the component of S along nrm, so the block is w·nnᵀ
        /// and g gets w·rhs·coef·n.
        /// </summary>
        private static void AddCoupledRow(Band H, double[] g, int[] idx, double[] coef, Vec3 nrm, double rhs, double w)
        {
            if (w <= 0) return;
            AddTerm(H, idx, coef, Outer(nrm, w));
            AddCoupledRhs(g, idx, coef, nrm, rhs, w);
        }

        private static double[] Outer(Vec3 n, double w)
        {
            return new[] { w * n.X * n.X, w * n.X * n.Y, w * n.X * n.Z, w * n.Y * n.X, w * n.Y * n.Y, w * n.Y * n.Z, w * n.Z * n.X, w * n.Z * n.Y, w * n.Z * n.Z };
        }

        /// <summary>
        /// Band storage is row-major with leading dimension B+1: entry (r,c) with c≤r sits at
        /// A[r*ld + r-c], so the diagonal is offset 0 in each row. Every offset r-c must stay
        /// within B.
        /// </summary>
        private static void AddTerm(Band H, int[] idx, double[] coef, double[] M)
        {
            var A = H.A;
            long ld = H.B + 1;
            for (int s = 0; s < idx.Length; s++)
            {
                double cs = coef[s];
                if (cs == 0) continue;
                int p = idx[s];
                for (int t = 0; t < idx.Length; t++)
                {
                    int q = idx[t];
                    // Each control pair (p,q) is reached once in each order; keeping only q≤p
                    // stores the lower block once, with the sum over all (s,t) of coef_s·coef_t.
                    if (q > p) continue;
                    double w = cs * coef[t];
                    if (w == 0) continue;
                    for (int a = 0; a < 3; a++)
                    {
                        long ip = 3L * p + a;
                        // The element at row 3p+a and column 3q+b sits at baseP-b.
                        long baseP = ip * ld + ip - 3L * q;
                        // within a block the lower triangle is all that the factorisation reads
                        int bmax = q == p ? a : 2;
                        for (int b = 0; b <= bmax; b++)
                            A[baseP - b] += w * M[3 * a + b];
                    }
                }
            }
        }

        private static void AddCoupledRhs(double[] g, int[] idx, double[] coef, Vec3 nrm, double rhs, double w)
        {
            if (w <= 0) return;
            for (int k = 0; k < idx.Length; k++)
            {
                double wc = w * coef[k] * rhs;
                g[3 * idx[k]] += wc * nrm.X; g[3 * idx[k] + 1] += wc * nrm.Y; g[3 * idx[k] + 2] += wc * nrm.Z;
            }
        }

        /// <summary>
        /// Adds the weighted second-order bending energy, and the third-order one when omega3 is
        /// given, integrated with 6x6 Gauss points over each nonempty knot cell. alpha and beta
        /// rescale the u and v derivatives.
        /// </summary>
        private static void Energy(Band H, double[] ku, int nu, double[] kv, int nv,
            Func<double, double, double> omega, double alpha = 1, double beta = 1, int wrap = 0,
            Func<double, double, double> omega3 = null)
        {
            // Each squared derivative gets the power of alpha and beta that its order in u and v
            // calls for. Mixed terms carry their binomial factors 2 and 3.
            double cu = beta / (alpha * alpha * alpha), cuv = 1 / (alpha * beta), cv = alpha / (beta * beta * beta);
            double a2 = alpha * alpha, b2 = beta * beta;
            double c3u = beta / (a2 * a2 * alpha), c3uuv = 3 / (a2 * alpha * beta), c3uvv = 3 / (alpha * b2 * beta), c3v = alpha / (b2 * b2 * beta);
            const int Q = 6;                                         // Gauss points per cell direction
            bool third = omega3 != null;
            int nd = third ? 3 : 2;
            int m = 36;                                              // 6x6 controls per cell
            var cells = new List<(int i, int j)>();
            // Cells with zero width in u or v are left out; they hold no Gauss points.
            for (int i = 5; i < nu; i++)
                for (int j = 5; j < nv; j++)
                    if (ku[i + 1] > ku[i] && kv[j + 1] > kv[j]) cells.Add((i, j));
            var blocks = new double[cells.Count][];
            var sw = Stopwatch.StartNew();
            // Cells are integrated in parallel into private 36x36 blocks and added to H serially
            // afterwards, because neighbouring cells share controls and would write the same
            // entries.
            Parallel.For(0, cells.Count, ci =>
            {
                var (i, j) = cells[ci];
                double us = ku[i], ue = ku[i + 1], vs = kv[j], ve = kv[j + 1];
                var Bu = new double[Q][,]; var Bv = new double[Q][,];
                for (int k = 0; k < Q; k++)
                {
                    Bu[k] = BsplineLsq.BasisDerivs(ku, i, 5, (us + ue) / 2 + (ue - us) / 2 * GX[k], nd);
                    Bv[k] = BsplineLsq.BasisDerivs(kv, j, 5, (vs + ve) / 2 + (ve - vs) / 2 * GX[k], nd);
                }
                var block = new double[m * m];
                var A6 = new double[Q, Q]; var B6 = new double[Q, Q]; var C6 = new double[Q, Q];
                var D6 = third ? new double[Q, Q] : null; var E6 = third ? new double[Q, Q] : null;
                var F6 = third ? new double[Q, Q] : null; var H6 = third ? new double[Q, Q] : null;
                var Ww = new double[Q];                                  // omega*weight, scaled to the cell span
                var Wcu = new double[Q];                                 // omega3*weight, likewise
                bool any = false;
                for (int w = 0; w < Q; w++)
                {
                    double uu = (us + ue) / 2 + (ue - us) / 2 * GX[w];
                    bool anyW = false, anaW = false;
                    for (int u = 0; u < Q; u++)
                    {
                        double vv = (vs + ve) / 2 + (ve - vs) / 2 * GX[u];
                        // For each u Gauss point, the v integrals of the basis products are built
                        // first. Each 2D term then factors into a u basis product times one of
                        // these.
                        Ww[u] = GW[u] * (ve - vs) / 2 * omega(uu, vv); anyW |= Ww[u] != 0;
                        if (third) { Wcu[u] = GW[u] * (ve - vs) / 2 * omega3(uu, vv); anaW |= Wcu[u] != 0; }
                    }
                    // A u line where both weights are zero everywhere adds nothing and is skipped.
                    if (!anyW && !anaW) continue;
                    any = true;
                    for (int a = 0; a < Q; a++)
                        for (int b = 0; b <= a; b++)
                        {
                            double s0 = 0, s1 = 0, s2 = 0;
                            for (int q = 0; q < Q; q++)
                            {
                                var bv = Bv[q];
                                s0 += Ww[q] * bv[0, a] * bv[0, b];
                                s1 += Ww[q] * bv[1, a] * bv[1, b];
                                s2 += Ww[q] * bv[2, a] * bv[2, b];
                            }
                            A6[a, b] = A6[b, a] = s0; B6[a, b] = B6[b, a] = s1; C6[a, b] = C6[b, a] = s2;
                            // and the same again, up to the third derivative, for omega3
                            if (anaW)
                            {
                                double t0 = 0, t1 = 0, t2 = 0, t3 = 0;
                                for (int q = 0; q < Q; q++)
                                {
                                    var bv = Bv[q];
                                    t0 += Wcu[q] * bv[0, a] * bv[0, b];
                                    t1 += Wcu[q] * bv[1, a] * bv[1, b];
                                    t2 += Wcu[q] * bv[2, a] * bv[2, b];
                                    t3 += Wcu[q] * bv[3, a] * bv[3, b];
                                }
                                D6[a, b] = D6[b, a] = t0; E6[a, b] = E6[b, a] = t1; F6[a, b] = F6[b, a] = t2;
                                H6[a, b] = H6[b, a] = t3;
                            }
                        }
                    // The u Gauss weight times the u half width; with Ww's v half width this gives
                    // the full cell Jacobian.
                    double hw = GW[w] * (ue - us) / 2;
                    var buw = Bu[w];
                    for (int l = 0; l < m; l++)               // l = 6*ja + ia
                    {
                        int ia = l % Q, ja = l / Q;
                        // ca, cb and cc pair with the uu, uv and vv terms: u second derivatives
                        // with A6, u first derivatives with B6 (the v first derivatives), and u
                        // values with C6 (the v second derivatives).
                        double ca = hw * cu * buw[2, ia], cb = hw * 2 * cuv * buw[1, ia], cc = hw * cv * buw[0, ia];
                        double cd = 0, ce = 0, cf = 0, cg = 0;
                        if (anaW)
                        {
                            cd = hw * c3u * buw[3, ia]; ce = hw * c3uuv * buw[2, ia];
                            cf = hw * c3uvv * buw[1, ia]; cg = hw * c3v * buw[0, ia];
                        }
                        for (int l2 = 0; l2 <= l; l2++)
                        {
                            int ib = l2 % Q, jb = l2 / Q;
                            double v2 = ca * buw[2, ib] * A6[ja, jb] + cb * buw[1, ib] * B6[ja, jb] + cc * buw[0, ib] * C6[ja, jb];
                            if (anaW)
                                v2 += cd * buw[3, ib] * D6[ja, jb] + ce * buw[2, ib] * E6[ja, jb] + cf * buw[1, ib] * F6[ja, jb] + cg * buw[0, ib] * H6[ja, jb];
                            block[l * m + l2] += v2;
                        }
                    }
                }
                // Blocks left null mark cells whose weights were zero everywhere; the scatter
                // skips them.
                if (any) blocks[ci] = block;
            });
            AddProfile("energy: cells", sw);
            // Energy is the same for x, y and z, so each control pair contributes v only to the
            // diagonal of its 3x3 block.
            var A = H.A; long ld = H.B + 1;
            var gid = new int[m];
            for (int ci = 0; ci < cells.Count; ci++)
            {
                var block = blocks[ci]; if (block == null) continue;
                var (i, j) = cells[ci];
                for (int l = 0; l < m; l++) gid[l] = Cp(i - 5 + l % Q, j - 5 + l / Q, nu, nv, wrap);
                for (int l2 = 0; l2 < m; l2++)               // lower triangle, control-major
                    for (int l = 0; l <= l2; l++)
                    {
                        double v = block[l2 * m + l];        // block[l2][l]; symmetric
                        if (v == 0) continue;
                        // The local order of controls need not follow global indices under wrap,
                        // so the larger index picks the row to stay in the lower triangle; this is
                        // sound because the block is symmetric.
                        long b = Math.Max(gid[l2], gid[l]), q = Math.Min(gid[l2], gid[l]);
                        for (int a = 0; a < 3; a++) { long ia = 3 * b + a; A[ia * ld + ia - (3 * q + a)] += v; }
                    }
            }
        }

        /// <summary>
        /// Re-solves from the previous result with TrueFrom set and the curvature, cap, seed and
        /// flow options switched off. It stops at the first round that yields no surface and keeps
        /// the last good one.
        /// </summary>
        internal static AfsResult TrueUpgrade(IList<AfsSpan> spans, AfsOptions o, IList<AfsConstraint> constraints, AfsResult met, int rounds = 1)
        {
            // Only plain fits qualify: a surface without a shape mesh, laid out as a non-ring Dom,
            // with every span on loop 0.
            if (met == null || met.Surface == null || met.ShapeMesh != null) return null;
            var dmet = met.Layout as Dom;
            if (dmet == null || dmet.Ring) return null;
            if (spans.Any(s => s.Loop != 0)) return null;
            var sw = Stopwatch.StartNew();
            var cur = met;
            for (int it = 0; it < rounds; it++)
            {
                var oo = o.Copy();
                oo.TrueFrom = cur;
                oo.EvenCurvature = false;
                oo.EvenForCaps = false;
                oo.SeedAt = null;
                oo.Flow = false;
                var next = SolveCore(spans, oo, constraints, cur, cur, null, null);
                if (next?.Surface == null) break;
                cur = next;
            }
            // Null also when no round produced a surface, so callers keep met.
            if (ReferenceEquals(cur, met)) return null;
            // Seconds covers every round.
            cur.Seconds = sw.Elapsed.TotalSeconds;
            return cur;
        }

        /// <summary>
        /// Integrates each control's basis function over the part of the domain where inside holds.
        /// A Gauss point counts fully or not at all, so cells cut by the boundary are approximated.
        /// </summary>
        private static double[] Load(double[] ku, int nu, double[] kv, int nv, Func<double, double, bool> inside, int wrap = 0)
        {
            // One scalar per control, indexed by Cp, not three per control.
            var g = new double[Unknowns(nu, nv, wrap)];
            for (int i = 5; i < nu; i++)
                for (int j = 5; j < nv; j++)
                {
                    double us = ku[i], ue = ku[i + 1], vs = kv[j], ve = kv[j + 1];
                    if (ue <= us || ve <= vs) continue;
                    for (int w = 0; w < 6; w++)
                    {
                        double uu = (us + ue) / 2 + (ue - us) / 2 * GX[w];
                        var basu = BsplineLsq.Basis(ku, i, 5, uu);
                        for (int q = 0; q < 6; q++)
                        {
                            double vv = (vs + ve) / 2 + (ve - vs) / 2 * GX[q];
                            if (!inside(uu, vv)) continue;
                            // Because the 36 basis products at a point sum to one, the entries of
                            // g add up to the summed hw of all inside Gauss points.
                            double hw = GW[w] * GW[q] * (ue - us) * (ve - vs) / 4;
                            var basv = BsplineLsq.Basis(kv, j, 5, vv);
                            for (int jj = 0; jj <= 5; jj++)
                                for (int ii = 0; ii <= 5; ii++)
                                    g[Cp(i - 5 + ii, j - 5 + jj, nu, nv, wrap)] += hw * basu[ii] * basv[jj];
                        }
                    }
                }
            return g;
        }

        /// <summary>
        /// Even-odd ray test toward +x: each edge that straddles p.Y and crosses to the right of p
        /// toggles the result.
        /// </summary>
        private static bool Inside(List<Vec2> poly, Vec2 p)
        {
            bool inside = false;
            // Large polygons use cached y strips, so only the edges near p.Y are tested instead of
            // all of them.
            if (InsideStrips && poly.Count >= 64)
            {
                var s = _strips.GetValue(poly, StripsOf);
                // keyed on identity and content
                if (!s.Same(poly)) { _strips.Remove(poly); s = _strips.GetValue(poly, StripsOf); }
                if (p.Y < s.Y0 || p.Y > s.Y1) return false;
                // The row is clamped because p.Y equal to Y1 maps one past the last row.
                int r = Math.Min(s.Rows.Length - 1, Math.Max(0, (int)((p.Y - s.Y0) * s.Inv)));
                foreach (int i in s.Rows[r])
                {
                    // Edge i runs from the previous vertex to vertex i, closing the loop at i=0.
                    int j = i == 0 ? poly.Count - 1 : i - 1;
                    // bit-identical to the loop below: only edges whose y-range holds p.Y reach the crossing toggle
                    if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                        p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
                }
                return inside;
            }
            // Same crossing rule over every edge; j trails i so the last vertex pairs with the
            // first.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            return inside;
        }

        // equal-height rows over the polygon's bbox, ~4 vertices each, so a row's crossing list is short
        private static Strips StripsOf(List<Vec2> poly)
        {
            int n = poly.Count;
            double y0 = double.MaxValue, y1 = double.MinValue;
            foreach (var p in poly) { if (p.Y < y0) y0 = p.Y; if (p.Y > y1) y1 = p.Y; }
            // For example, 100 vertices give 25 rows, and 20000 vertices are capped at 4096.
            int rows = Math.Max(8, Math.Min(4096, n / 4));
            // Count and the first, middle and last vertices are recorded for the content check.
            // Inv is 0 for a flat polygon, so every point maps to row 0.
            var s = new Strips { Y0 = y0, Y1 = y1, Count = n, First = poly[0], Mid = poly[n / 2], Last = poly[n - 1], Inv = y1 > y0 ? rows / (y1 - y0) : 0 };
            var buckets = new List<int>[rows];
            for (int i = 0; i < n; i++)
            {
                int j = i == 0 ? n - 1 : i - 1;
                double lo = Math.Min(poly[i].Y, poly[j].Y), hi = Math.Max(poly[i].Y, poly[j].Y);
                // An edge whose endpoints share a y value can never straddle p.Y.
                if (!(hi > lo)) continue;              // horizontal edge: the toggle can never fire
                // Each edge is listed one row beyond its y range on both sides, so rounding in the
                // row index cannot drop an edge that straddles p.Y.
                for (int r = Math.Max(0, (int)((lo - y0) * s.Inv) - 1); r <= Math.Min(rows - 1, (int)((hi - y0) * s.Inv) + 1); r++)
                    (buckets[r] ?? (buckets[r] = new List<int>())).Add(i);
            }
            s.Rows = buckets.Select(l => l == null ? new int[0] : l.ToArray()).ToArray();
            return s;
        }

        /// <summary>
        /// Factors H and solves in one step; callers that solve several right-hand sides can factor
        /// once and call the overload themselves.
        /// </summary>
        private static double[] SolveBand(Band H, double[] g, Conditions cond = null)
        {
            return SolveBand(H, Factor(H), g, cond);
        }

        /// <summary>
        /// Picks blocked or column-wise factorisation. With FactorLog set, it records size,
        /// bandwidth and seconds per call, under a lock because several factorisations may log at
        /// once.
        /// </summary>
        private static double[] Factor(Band H)
        {
            if (FactorLog != null)
            {
                var sw = Stopwatch.StartNew();
                var F = BlockedFactor ? FactorBlocked(H) : FactorByColumns(H);
                lock (FactorLog) FactorLog.Add((H.N, H.B, sw.Elapsed.TotalSeconds));
                return F;
            }
            using (Time("factor")) return BlockedFactor ? FactorBlocked(H) : FactorByColumns(H);
        }
    }
}
