using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static AdvancedSurfaceTools.AfsSolver;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Least-squares B-spline approximation used to fill a boundary.
    /// </summary>
    public static partial class FillSolver
    {
        /// <summary>Split every knot span holding a failing constraint into two, the spans with
        /// the most failures first, as far as the control point budget allows.</summary>
        static double[] Refine(double[] knots, IEnumerable<double> failing, int maxControl = 0)
        {
            // A non-positive budget falls back to the class-wide MaxControl limit.
            if (maxControl <= 0) maxControl = MaxControl;
            // For degree 5 a knot vector of length L carries L - 6 control points per direction.
            // For example, 12 knots give nu = 6.
            int nu = knots.Length - 5 - 1;
            var spans = new Dictionary<int, int>();
            foreach (double p in failing)
            {
                // Constraint parameters outside [0, 1] are clamped, so they count toward the first
                // or last span and never throw.
                int s = BsplineLsq.Span(knots, nu, 5, System.Math.Max(0, System.Math.Min(1, p)));
                spans[s] = spans.TryGetValue(s, out int c) ? c + 1 : 1;
            }
            // Spans narrower than this are not split further.
            const double minSpan = 1e-4;
            // Each split inserts one knot and so adds one control point. At most maxControl - nu
            // spans are split: with nu = 6 and maxControl = 8, only the two spans with the most
            // failures are split. Ties in failure count keep the dictionary's enumeration order.
            var which = new HashSet<int>(spans.OrderByDescending(kv => kv.Value).Select(kv => kv.Key)
                .Where(sp => knots[sp + 1] - knots[sp] > minSpan).Take(System.Math.Max(0, maxControl - nu)));
            // Returns the same array instance when nothing is split, so callers can detect no
            // change by reference.
            if (which.Count == 0) return knots;
            var kn = new List<double>();
            for (int i = 0; i < knots.Length; i++)
            {
                kn.Add(knots[i]);
                // The midpoint goes straight after knots[i], which keeps the vector
                // non-decreasing. A chosen span has a positive width, so it cannot be the last
                // knot and i + 1 stays in range.
                if (which.Contains(i)) kn.Add((knots[i] + knots[i + 1]) / 2.0);
            }
            return kn.ToArray();
        }

        /// <summary>
        /// Evaluates sum coef[i] * P[idx[i]] on a solution packed as x, y, z per control point.
        /// Control point k sits at x[3k .. 3k + 2].
        /// </summary>
        static Vec3 Apply(double[] x, int[] idx, double[] coef)
        {
            double px = 0, py = 0, pz = 0;
            for (int i = 0; i < idx.Length; i++)
            {
                px += coef[i] * x[3 * idx[i]];
                py += coef[i] * x[3 * idx[i] + 1];
                pz += coef[i] * x[3 * idx[i] + 2];
            }
            return new Vec3(px, py, pz);
        }

        /// <summary>
        /// When the projection plane is steep against the normals of the known tangencies,
        /// search for a plane normal that faces them better and adopt it if the projected
        /// boundary stays simple. Returns the score of the plane that is kept.
        /// </summary>
        static double FlatterPlane(IList<FillSpan> spans, Vec3 c, ref Vec3 e1, ref Vec3 e2)
        {
            // The sample normals are appended to the cone's own list, so the imbalance scores
            // below include them.
            var rows = new BoundaryCone(c);
            var normals = rows.Normals;
            foreach (var span in spans)
            {
                if (!span.HasReference || span.Applied == FillContinuity.Free
                    || span.Applied == FillContinuity.G0) continue;
                // Only every third sample of a tangent or curvature span contributes, which thins
                // the normal set.
                for (int k = 0; k < span.Samples.Count; k += 3)
                    normals.Add((span.Samples[k].Tangent.Cross(span.Samples[k].Inward)).Normalized());
            }
            // With no constrained normals there is nothing to face, so the plane is kept and
            // reported with the top score 1.
            if (normals.Count == 0) return 1.0;
            var a = e1.Cross(e2);
            var n0 = a.Normalized();
            double f0 = rows.CosineImbalance(n0);
            double cos = System.Math.Cos(SteepPlaneDeg * System.Math.PI / 180.0);
            // Scores at or above cos(SteepPlaneDeg) count as flat enough, and the plane is left
            // unchanged.
            if (f0 >= cos) return f0; // not steep
            // Scan a spiral of directions over the upper hemisphere for the best score.
            var best = n0; var f = f0;
            const int fence = 4000;
            for (int i = 0; i < fence; i++)
            {
                // Golden-angle spiral with y running from just below 1 to just above 0. It spreads
                // 4000 near-even directions over the z > 0 hemisphere.
                double y = 1.0 - (i + 0.5) / fence;
                double r = System.Math.Sqrt(1.0 - y * y);
                // 3 - sqrt(5) times pi is the golden angle in radians, about 2.39996.
                double th = i * System.Math.PI * (3.0 - System.Math.Sqrt(5.0));
                var v = new Vec3(r * System.Math.Cos(th), r * System.Math.Sin(th), y);
                double m = rows.CosineImbalance(v);
                if (m > f) { f = m; best = v; }
            }
            // Then refine by stepping along two tangents at right angles to the best
            // direction, halving the step until it is small.
            for (double step = 0.02; step > 1e-4; step /= 2)
            {
                bool better = true;
                while (better)
                {
                    better = false;
                    // The helper axis is switched when best is nearly along x, so the cross
                    // product below never collapses to zero length.
                    var up = System.Math.Abs(best.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
                    var tu = up.Cross(best); tu = tu.Normalized();
                    var tv = best.Cross(tu);
                    foreach (var sgn in new[] {tu, -tu, tv, -tv})
                    {
                        var v = (best + sgn * step).Normalized();
                        double m = rows.CosineImbalance(v);
                        // The 1e-12 margin stops the loop from cycling between directions whose
                        // scores differ only by rounding.
                        if (m > f + 1e-12) { f = m; best = v; better = true; }
                    }
                }
            }
            // The new plane must beat the old one by more than 0.05, which avoids switching planes
            // for a marginal gain.
            if (f <= f0 + 0.05) return f0;
            // Flipping keeps the new normal on the same side as the old one, so the orientation of
            // e1 x e2 is preserved.
            if (best.Dot(n0) < 0.0) best = -best;
            var trial = rows;
            // Gram-Schmidt: e1 minus its component along the new normal stays closest to the old
            // in-plane axis. Then e2 = best x e1 gives a right-handed frame.
            var u = e1 - best * best.Dot(e1);
            trial.e1 = u.Normalized();
            trial.e2 = best.Cross(trial.e1);
            // Keep the new plane only when the projected boundary does not cross itself.
            if (SelfCrosses(Loop(spans.Select(trial.Project).ToArray()))) return f0;
            e1 = trial.e1; e2 = trial.e2;
            return f;
        }

        /// <summary>
        /// Normal of the fitted plane, turned to face the same way as the sum of the normals
        /// of the referenced boundary samples.
        /// </summary>
        static Vec3 MeanNormal(IList<FillSpan> spans, Dom dom)
        {
            Vec3 m = new Vec3(0, 0, 0);
            foreach (var span in spans)
                if (span.HasReference)
                    foreach (var s in span.Samples)
                        m += (s.Tangent.Cross(s.Inward)).Normalized();
            // The plane normal always comes from the fitted E1 x E2; the sample sum only picks its
            // sign.
            var fitted = dom.E1.Cross(dom.E2).Normalized();
            // When the sample normals cancel out or none are referenced, the fitted normal is
            // returned unflipped.
            if (m.Length < 1e-9) return fitted;
            return fitted.Dot(m) >= 0 ? fitted : -fitted;
        }

        /// <summary>
        /// Unit normal to the boundary loop at sample k in parameter space, with the u and v
        /// axes scaled by alpha and beta.
        /// </summary>
        static Vec2 InwardUv(Vec2[] uv, int k, double alpha = 1, double beta = 1)
        {
            // Central difference between neighbours. At the ends the index is clamped, so the
            // difference becomes one-sided. k = 0 uses uv[1] - uv[0].
            var p = uv[System.Math.Max(0, k - 1)]; var q = uv[System.Math.Min(uv.Length - 1, k + 1)] - p;
            // Rotates the chord by 90 degrees in the scaled metric. Which side this faces depends
            // on the loop's winding.
            var t = new Vec2(-beta * q.Y / alpha, alpha * q.X / beta);
            return t.Normalized();
        }

        /// <summary>
        /// Index of control point (i, j) among the unknowns. Without wrapping the longer
        /// direction is the outer index; with wrapping the u index is folded into the period
        /// and interleaved.
        /// </summary>
        static int Cp(int i, int j, int nu, int nv, int wrap = 0)
        {
            // Making the shorter direction the inner index keeps the index distance between
            // neighbouring points, and so the band width, small.
            if (wrap <= 0) return nu > nv ? j + nv * i : i + nu * j;
            // Periodic U: interleave the rows so that wrapped neighbours stay close in the band.
            return j + nv * Interleaved(i % wrap, wrap);
        }

        /// <summary>
        /// Orders a periodic index so that both ends of the period lie next to each other.
        /// </summary>
        static int Interleaved(int i, int n)
            => i >= (n + 1) / 2 ? 2 * (n - 1 - i) + 1 : 2 * i;

        /// <summary>
        /// Counts control points, not scalar unknowns. Vectors of x, y, z values have three times
        /// this length.
        /// </summary>
        static int Unknowns(int nu, int nv, int wrap)
            => (wrap > 0 ? wrap : nu) * nv;

        /// <summary>Basis functions, first and second partials at one parameter pair.</summary>
        static void Eval(double[] ku, int nu, double[] kv, int nv, double u, double v,
                         int[] idx, double[] val, double[] du, double[] dv,
                         double[] duu, double[] duv, double[] dvv, int wrap = 0)
        {
            // Parameters are clamped into [0, 1] before the span lookup.
            u = System.Math.Max(0, System.Math.Min(1, u));
            v = System.Math.Max(0, System.Math.Min(1, v));
            int su = BsplineLsq.Span(ku, nu, 5, u), sv = BsplineLsq.Span(kv, nv, 5, v);
            var bu = BsplineLsq.BasisDerivs(ku, su, 5, u, 2);
            var bv = BsplineLsq.BasisDerivs(kv, sv, 5, v, 2);
            int n = 0;
            // Fills 36 entries with p (u) varying fastest, so idx and every output array need at
            // least 36 slots.
            for (int q = 0; q <= 5; q++)
                for (int p = 0; p <= 5; p++)
                {
                    idx[n] = Cp(su - 5 + p, sv - 5 + q, nu, nv, wrap);
                    val[n] = bu[0, p] * bv[0, q];
                    du[n] = bu[1, p] * bv[0, q];
                    dv[n] = bu[0, p] * bv[1, q];
                    duu[n] = bu[2, p] * bv[0, q];
                    duv[n] = bu[1, p] * bv[1, q];
                    dvv[n] = bu[0, p] * bv[2, q];
                    n++;
                }
        }

        /// <summary>Weighted row w that reproduces the right-hand side in one coordinate.</summary>
        static void AddRow(Band H, double[] g, int c, int[] idx, double[] coef, double rhs, double w)
        {
            if (w <= 0) return;
            // out_ is a row-major 3x3 with w only at (c, c). Offsets 0, 4 and 8 select x, y or z,
            // so c must be 0, 1 or 2.
            var out_ = new double[9]; out_[4 * c] = w;
            AddTerm(H, idx, coef, out_);
            for (int t = 0; t < idx.Length; t++) g[3 * idx[t] + c] += w * coef[t] * rhs;
        }

        /// <summary>Weighted rows w that pull the surface point toward p in all three
        /// coordinates.</summary>
        static void AddPointRows(Band H, double[] g, int[] idx, double[] coef, Vec3 p, double w)
        {
            if (w <= 0) return;
            // The identity times w weights all three coordinates equally and never couples them.
            AddTerm(H, idx, coef, new double[] {w, 0, 0, 0, w, 0, 0, 0, w});
            for (int t = 0; t < idx.Length; t++)
            {
                double c = w * coef[t];
                g[3 * idx[t]] += c * p.X; g[3 * idx[t] + 1] += c * p.Y; g[3 * idx[t] + 2] += c * p.Z;
            }
        }

        /// <summary>Weighted row w that fits the surface along the direction nrm to the
        /// right-hand side.</summary>
        static void AddCoupledRow(Band H, double[] g, int[] idx, double[] coef, Vec3 nrm, double rhs, double w)
        {
            if (w <= 0) return;
            // w n n^T penalises only the component of the error along nrm. The other two
            // directions are left free.
            AddTerm(H, idx, coef, Outer(nrm, w));
            AddCoupledRhs(g, idx, coef, nrm, rhs, w);
        }

        static double[] Outer(Vec3 n, double w)
            => new double[] {w*n.X*n.X, w*n.X*n.Y, w*n.X*n.Z, w*n.Y*n.X, w*n.Y*n.Y, w*n.Y*n.Z, w*n.Z*n.X, w*n.Z*n.Y, w*n.Z*n.Z};

        /// <summary>
        /// Add the 3x3 block coef[t1] * coef[t2] * M for every pair of control points to the
        /// lower triangle of H. Each control point owns an x, y, z triple, and M couples the
        /// coordinates of the two control points.
        /// </summary>
        static void AddTerm(Band H, int[] idx, double[] coef, double[] M)
        {
            double[] A = H.A;
            // Band storage: row P starts at P * (B + 1), and column Q sits at offset P - Q. Every
            // pair of control points given here must lie within B rows of each other, or writes
            // land in another row.
            long s = H.B + 1;
            for (int t1 = 0; t1 < idx.Length; t1++)
            {
                double a = coef[t1];
                if (a == 0) continue;
                int p = idx[t1];
                for (int t2 = 0; t2 < idx.Length; t2++)
                {
                    int q = idx[t2];
                    // Only pairs with q <= p are added, which is the lower triangle of the
                    // symmetric block matrix.
                    if (q > p) continue;
                    double ab = a * coef[t2];
                    if (ab == 0) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        long P = 3L * p + k;
                        // On the diagonal block only l <= k is written. Off-diagonal blocks take
                        // the full 3x3, because their upper part is not stored elsewhere.
                        for (int l = (q == p ? k : 2); l >= 0; l--)
                        {
                            // Within the equal pair only the lower coordinate is filled.
                            A[P * s + P - (3L * q + l)] += ab * M[3 * k + l];
                        }
                    }
                }
            }
        }

        static void AddCoupledRhs(double[] g, int[] idx, double[] coef, Vec3 nrm, double rhs, double w)
        {
            if (w <= 0) return;
            for (int t = 0; t < idx.Length; t++)
            {
                double c = w * coef[t] * rhs;
                g[3 * idx[t]] += c * nrm.X; g[3 * idx[t] + 1] += c * nrm.Y; g[3 * idx[t] + 2] += c * nrm.Z;
            }
        }

        /// <summary>
        /// Add the omega-weighted bending energy, and with omega3 the weighted third-derivative
        /// energy, to the band normal equations by Gauss quadrature in each knot cell.
        /// </summary>
        static void Energy(Band H, double[] ku, int nu, double[] kv, int nv,
                           Func<double, double, double> omega, double alpha = 1,
                           double beta = 1, int wrap = 0,
                           Func<double, double, double> omega3 = null)
        {
            // These factors rescale the u and v derivative integrals when parameter axes are
            // stretched by alpha and beta. With alpha = beta = 1 they are all 1.
            double cu = beta / (alpha*alpha*alpha), cuv = 1/(alpha*beta), cv = alpha/(beta*beta*beta);
            double a2 = alpha*alpha, c = beta*beta;
            // The 1, 3, 3, 1 weights are the binomial coefficients of the third-order energy terms
            // Suuu, Suuv, Suvv and Svvv.
            double c3u = beta/(a2*a2*alpha), c3uuv = 3/(a2*alpha*beta), c3uvv = 3/(alpha*c*beta), c3v = alpha/(c*c*beta);
            bool third = omega3 != null;
            int nd = third ? 3 : 2;
            const int m = 36;
            var cells = new List<(int u, int v)>();
            // Only non-empty cells between the degree-5 boundary knots are integrated. Repeated
            // knots give zero-width cells, which are skipped.
            for (int u = 5; u < nu; u++) for (int v = 5; v < nv; v++)
                if (ku[u + 1] > ku[u] && kv[v + 1] > kv[v]) cells.Add((u, v));
            const int G = 6;
            // Cells are independent; build each cell's 36 x 36 block in parallel, then scatter.
            var blocks = new double[cells.Count][];
            var watch = System.Diagnostics.Stopwatch.StartNew();
            System.Threading.Tasks.Parallel.For(0, cells.Count, ci =>
            {
                var (u, v) = cells[ci];
                double u0 = ku[u], u1 = ku[u + 1], v0 = kv[v], v1 = kv[v + 1];
                var ds = new double[6][,]; var dsv = new double[6][,];
                for (int iu = 0; iu < G; iu++)
                {
                    // Six-point Gauss abscissae GX are mapped from [-1, 1] onto the cell.
                    ds[iu] = BsplineLsq.BasisDerivs(ku, u, 5, (u0 + u1) / 2 + (u1 - u0) / 2 * GX[iu], nd);
                    dsv[iu] = BsplineLsq.BasisDerivs(kv, v, 5, (v0 + v1) / 2 + (v1 - v0) / 2 * GX[iu], nd);
                }
                var B = new double[m * m];
                // Per-cell factors of the bending integrand: the omega-weighted outer
                // products of basis derivatives in v over the six Gauss abscissae.
                var bi = new double[6, 6]; var bj = new double[6, 6]; var bs = new double[6, 6];
                // Third-order factors, present only with omega3.
                double[,] bw = third ? new double[6, 6] : null, by = third ? new double[6, 6] : null,
                          ca = third ? new double[6, 6] : null, cb = third ? new double[6, 6] : null;
                var w = new double[6]; var w3 = new double[6]; bool any = false;
                for (int i = 0; i < G; i++)
                {
                    double um = (u0 + u1) / 2 + (u1 - u0) / 2 * GX[i];
                    bool au = false, a3 = false;
                    for (int q2 = 0; q2 < G; q2++)
                    {
                        double vm = (v0 + v1) / 2 + (v1 - v0) / 2 * GX[q2];
                        // Each weight already includes the v-half-width Jacobian and omega at the
                        // quadrature point.
                        w[q2] = GW[q2] * (v1-v0) / 2 * omega(um, vm); au |= w[q2] != 0;
                        if (third) { w3[q2] = GW[q2] * (v1-v0) / 2 * omega3(um, vm); a3 |= w3[q2] != 0; }
                    }
                    // Zero terms drop out of the sums below, so a Gauss column without
                    // weight is skipped.
                    if (!au && !a3) continue;
                    any = true;
                    for (int p = 0; p < G; p++)
                        for (int q = 0; q <= p; q++)
                        {
                            double su = 0, sv = 0, ss = 0, sw = 0, sy = 0, sa = 0, sb = 0;
                            for (int r = 0; r < G; r++)
                            {
                                var f = dsv[r]; double x = w[r] * f[0, p] * f[0, q], y = w[r] * f[1, p] * f[1, q], z4 = w[r] * f[2, p] * f[2, q];
                                su += x; sv += y; ss += z4;
                                if (a3) { var h3 = w3[r] * dsv[r][0, p] * dsv[r][0, q]; var h4 = w3[r] * dsv[r][1, p] * dsv[r][1, q]; var h5 = w3[r] * dsv[r][2, p] * dsv[r][2, q]; var h6 = w3[r] * dsv[r][3, p] * dsv[r][3, q]; sw += h3; sy += h4; sa += h5; sb += h6; }
                            }
                            bi[q, p] = bi[p, q] = su;
                            bj[q, p] = bj[p, q] = sv;
                            bs[q, p] = bs[p, q] = ss;
                            if (a3) { bw[q, p] = bw[p, q] = sw; by[q, p] = by[p, q] = sy; ca[q, p] = ca[p, q] = sa; cb[q, p] = cb[p, q] = sb; }
                        }
                    double half = GW[i] * (u1 - u0) / 2;
                    var h2 = ds[i];
                    for (int t = 0; t < m; t++)
                    {
                        // Local index t = a + 6b, with a the u basis and b the v basis, matching
                        // the scatter below.
                        int a = t % 6, b = t / 6;
                        // The factor 2 on the mixed term gives the thin-plate integrand Suu^2 + 2
                        // Suv^2 + Svv^2.
                        double t20 = half * cu * h2[2, a], t11 = half * 2 * cuv * h2[1, a], t02 = half * cv * h2[0, a];
                        double t30 = 0, t21 = 0, t12 = 0, t03 = 0;
                        if (a3) { t30 = half * c3u * h2[3, a]; t21 = half * c3uuv * h2[2, a]; t12 = half * c3uvv * h2[1, a]; t03 = half * c3v * h2[0, a]; }
                        // Only s <= t is built. The block is symmetric and the scatter reads the
                        // same triangle.
                        for (int s = 0; s <= t; s++)
                        {
                            int c2 = s % 6, d = s / 6;
                            double val = t20 * h2[2, c2] * bi[b, d] + t11 * h2[1, c2] * bj[b, d] + t02 * h2[0, c2] * bs[b, d];
                            if (a3) val += t30 * h2[3, c2] * bw[b, d] + t21 * h2[2, c2] * by[b, d] + t12 * h2[1, c2] * ca[b, d] + t03 * h2[0, c2] * cb[b, d];
                            B[t * m + s] += val;
                        }
                    }
                }
                // Cells whose weights were all zero leave a null block and are skipped when
                // scattering.
                if (any) blocks[ci] = B;
            });
            AddProfile("energy: cells", watch);
            // Scatter in cell order so the band sums are reproducible.
            double[] A = H.A; long s2 = H.B + 1;
            var idx = new int[m];
            for (int ci = 0; ci < cells.Count; ci++)
            {
                var B = blocks[ci];
                if (B == null) continue;
                var (u, v) = cells[ci];
                for (int t = 0; t < m; t++) idx[t] = Cp(u - 5 + t % 6, v - 5 + t / 6, nu, nv, wrap);
                for (int t = 0; t < m; t++)
                {
                    int p = idx[t];
                    for (int s = 0; s <= t; s++)
                    {
                        double val = B[t * m + s];
                        if (val == 0) continue;
                        // The energy is the same in x, y and z, so only matching coordinates (k,
                        // k) are coupled. The larger index is the row, to stay in the lower
                        // triangle.
                        int pp = System.Math.Max(p, idx[s]), q = System.Math.Min(p, idx[s]);
                        for (int k = 0; k < 3; k++) { long PP = 3L * pp + k; A[PP * s2 + PP - (3L * q + k)] += val; }
                    }
                }
            }
        }

        /// <summary>
        /// Integral of each basis product over the part of the domain where inside holds, using 6 x
        /// 6 Gauss points per cell. Points outside simply drop out, so partly covered cells get
        /// partial weight.
        /// </summary>
        static double[] Load(double[] ku, int nu, double[] kv, int nv, Func<double, double, bool> inside, int wrap = 0)
        {
            int N = Unknowns(nu, nv, wrap);
            var f = new double[N];
            for (int u = 5; u < nu; u++)
            {
                for (int v = 5; v < nv; v++)
                {
                    double u0 = ku[u], u1 = ku[u + 1], v0 = kv[v], v1 = kv[v + 1];
                    // Skip empty knot intervals.
                    if (u1 <= u0 || v1 <= v0) continue;
                    for (int i = 0; i < 6; i++)
                    {
                        double pu = (u0 + u1) / 2 + (u1 - u0) / 2 * GX[i];
                        var bu = BsplineLsq.Basis(ku, u, 5, pu);
                        for (int q = 0; q < 6; q++)
                        {
                            double pv = (v0 + v1) / 2 + (v1 - v0) / 2 * GX[q];
                            if (!inside(pu, pv)) continue;
                            // Quadrature weight times the Jacobian (u1 - u0)(v1 - v0) / 4 of the
                            // map from [-1, 1]^2.
                            double gq = GW[i] * GW[q] * (u1-u0) * (v1-v0) / 4;
                            var bv = BsplineLsq.Basis(kv, v, 5, pv);
                            for (int q2 = 0; q2 <= 5; q2++)
                                for (int p = 0; p <= 5; p++)
                                    f[Cp(u - 5 + p, v - 5 + q2, nu, nv, wrap)] += gq * bu[p] * bv[q2];
                        }
                    }
                }
            }
            return f;
        }

        /// <summary>
        /// Even-odd crossing test. A point exactly on an edge may fall on either side.
        /// </summary>
        static bool Inside(List<Vec2> poly, Vec2 p)
        {
            bool c = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) c = !c;
            return c;
        }

        static double[] SolveBand(Band H, double[] g) => SolveBand(H, Factor(H), g);

        /// <summary>Cholesky factor of the band, by the blocked or the column algorithm.</summary>
        static double[] Factor(Band H)
        {
            using (Time("factor"))
                return BlockedFactor ? FactorBlocked(H) : FactorByColumns(H);
        }

        static double[] FactorByColumns(Band H)
        {
            int N = H.N, B = H.B;
            int w = B + 1;
            // Works on a copy, because H itself is still needed for the residual products during
            // refinement.
            double[] A = (double[])H.A.Clone();
            for (int j = 0; j < N; j++)
            {
                // The factor overwrites the band in place: A[j * w + k] holds L(j, j - k), with
                // the diagonal at offset 0.
                long p = j * (long)w;
                int i0 = j - System.Math.Max(0, j - B);
                double d = A[p] - Dot(A, p + 1, A, p + 1, i0);
                // A non-positive pivot means the weights and energy left the system singular or
                // indefinite. The solve stops here.
                if (d <= 0) throw new System.InvalidOperationException("The fill system is not positive definite.");
                double ljj = System.Math.Sqrt(d);
                A[p] = ljj;
                int last = System.Math.Min(N - 1, j + B);
                int jj = j;
                // Each row i below the pivot writes only its own entry and reads finished columns,
                // so rows run independently.
                Parallel.For(j + 1, last + 1, i =>
                {
                    long qi = i * (long)w;
                    int a0 = jj - System.Math.Max(0, i - B);
                    A[qi + i - jj] = (A[qi + i - jj] - Dot(A, qi + i - jj + 1, A, p + 1, a0)) / ljj;
                });
            }
            return A;
        }

        /// <summary>Two dot products that share the run at <paramref name="ia"/>: d0 against the
        /// run at <paramref name="ib"/>, d1 against the run at <paramref name="ic"/>.</summary>
        static void Dot2(double[] a, long ia, long ib, long ic, int count, out double d0, out double d1)
        {
            int x = (int)ia, y = (int)ib, z = (int)ic;
            double s00 = 0, s01 = 0, s10 = 0, s11 = 0;
            int i = 0;
            for (; i + 1 < count; i += 2)
            {
                double b0 = a[x + i], b1 = a[x + i + 1];
                s00 += b0 * a[y + i]; s01 += b1 * a[y + i + 1];
                s10 += b0 * a[z + i]; s11 += b1 * a[z + i + 1];
            }
            if (i < count) { s00 += a[x + i] * a[y + i]; s10 += a[x + i] * a[z + i]; }
            d0 = s00 + s01; d1 = s10 + s11;
        }

        /// <summary>Dot product of two contiguous runs of <paramref name="count"/> entries,
        /// summed in four accumulators.</summary>
        static double Dot(double[] a, long ia, double[] b, long ib, int count)
        {
            if (count <= 0) return 0;
            int x = (int)ia, y = (int)ib;
            double s0 = 0, s1 = 0, s2 = 0, s3 = 0;
            int i = 0;
            // Four accumulators change the summation order from a plain loop, but it is fixed for
            // a given count, so results repeat.
            for (; i + 3 < count; i += 4)
            {
                s0 += a[x + i] * b[y + i]; s1 += a[x + i + 1] * b[y + i + 1];
                s2 += a[x + i + 2] * b[y + i + 2]; s3 += a[x + i + 3] * b[y + i + 3];
            }
            for (; i < count; i++) s0 += a[x + i] * b[y + i];
            return s0 + s1 + (s2 + s3);
        }

        /// <summary>Solve with a factored band, then refine the solution by residual correction.
        /// Split from <see cref="Factor"/> so several right-hand sides can share one factorization.</summary>
        static double[] SolveBand(Band H, double[] A, double[] g)
        {
            int N = H.N, B = H.B;
            int w = B + 1;

            // Forward substitution with the factor, then back substitution with its transpose.
            double[] Back(double[] rhs)
            {
                var b = (double[])rhs.Clone();
                // Forward pass: solves L y = b, where row i's subdiagonal entries are A[p + k] =
                // L(i, i - k).
                for (int i = 0; i < N; i++)
                {
                    long p = i * (long)w;
                    int i0 = i - System.Math.Max(0, i - B);
                    double s = b[i];
                    for (int k = 1; k <= i0; k++)
                        s -= A[p + k] * b[i - k];
                    b[i] = s / A[p];
                }
                // Backward pass: solves L^T x = y column by column, pushing each solved x_i into
                // the rows above it.
                for (int i = N - 1; i >= 0; i--)
                {
                    long p = i * (long)w;
                    double xi = b[i] / A[p];
                    b[i] = xi;
                    int i0 = i - System.Math.Max(0, i - B);
                    for (int k = 1; k <= i0; k++)
                        b[i - k] -= A[p + k] * xi;
                }
                return b;
            }
            double[] x;
            using (Time("solve"))
            {
                x = Back(g);
                // Iterative refinement: solve for the residual and add the correction until
                // it is small against the solution.
                for (int it = 0; it < Refinements; it++)
                {
                    var q = H.Mul(x);
                    var d = new double[N];
                    for (int i = 0; i < N; i++) d[i] = g[i] - q[i];
                    var dx = Back(d);
                    double mx = 0, mdx = 0;
                    for (int i = 0; i < N; i++) { x[i] += dx[i]; mx = System.Math.Max(mx, System.Math.Abs(x[i])); mdx = System.Math.Max(mdx, System.Math.Abs(dx[i])); }
                    if (Profile != null)
                        using (Time("refinement steps")) { }
                    // Stops once the largest correction is at most RefineTolerance times the
                    // largest entry. If x is all zero, it stops only on a zero correction.
                    if (mdx <= RefineTolerance * mx) break;
                }
            }
            return x;
        }

        /// <summary>Ripple count over 39 parameter lines in each direction, from the sign of the
        /// surface's second difference along its normal.</summary>
        public static int Ripples(FillResult r)
        {
            // Scan every line in both directions, in parallel.
            int[] counts = new int[78];
            Parallel.For(0, 78, line =>
            {
                // Lines 0 to 38 run in one direction and 39 to 77 in the other, at fixed
                // coordinates 0.025 to 0.975 in steps of 0.025.
                int dir = line / 39, a = line % 39 + 1;
                Vec2 P(double t) => dir == 0 ? new Vec2(a * 0.025, t) : new Vec2(t, a * 0.025);
                int count = 0;
                var sgn = new List<double>();
                for (int i = 1; i < 199; i++)
                {
                    // t runs from 0.005 to 0.99, so the stencil t +/- d stays within [0, 0.995].
                    double t = i / 200.0, d = 0.005;
                    var total = P(t);
                    // A sample whose neighbours leave the boundary loop closes the current run.
                    if (!Inside(r.LoopUv, P(t - d)) || !Inside(r.LoopUv, P(t + d))) { count += SignChanges(sgn); continue; }
                    var p0 = r.Surface.Point(P(t - d).X, P(t - d).Y); var p1 = r.Surface.Point(total.X, total.Y); var p2 = r.Surface.Point(P(t + d).X, P(t + d).Y);
                    // The second difference along the normal: its sign shows which way the line
                    // bends at t.
                    sgn.Add((p0 + p2 - p1 * 2.0).Dot(r.Surface.Normal(total.X, total.Y)));
                }
                counts[line] = count + SignChanges(sgn);
            });
            return counts.Sum();
        }
        public static double NormalCurvature(FillResult r, double u, double v, Vec3 x, Vec3 nRef)
        {
            Derivs(r, u, v, out Vec3 S, out Vec3 Su, out Vec3 Sv, out Vec3 Suu, out Vec3 Suv, out Vec3 Svv);
            // K and L solve the first-fundamental-form system, so Su K + Sv L is the tangent-plane
            // projection of x. D = EG - F^2 is zero where Su and Sv are parallel, which divides by
            // zero.
            double E = Su.Dot(Su), F = Su.Dot(Sv), G = Sv.Dot(Sv), P = Su.Dot(x), Q = Sv.Dot(x), D = E*G-F*F;
            double K = (P*G-Q*F)/D, L = (E*Q-P*F)/D;
            var xu = Su*K + Sv*L;
            var xuu = Suu*(K*K) + Suv*(2*K*L) + Svv*(L*L);
            // Orienting the normal along nRef fixes the curvature's sign convention.
            var nn = Su.Cross(Sv); var nrm = nn.Normalized(); if (nrm.Dot(nRef) < 0) nrm = -nrm;
            // Normal curvature II(w, w) / I(w, w) in the projected direction w.
            return nrm.Dot(xuu) / xu.Dot(xu);
        }

        public static void Derivs(FillResult r, double u, double v, out Vec3 S, out Vec3 Su, out Vec3 Sv, out Vec3 Suu, out Vec3 Suv, out Vec3 Svv)
        {
            // Clamped to [0, 1] like Eval. The control net is read directly by (i, j), with no
            // folding of a periodic direction.
            u = System.Math.Max(0, System.Math.Min(1, u)); v = System.Math.Max(0, System.Math.Min(1, v));
            int su = BsplineLsq.Span(r.KnotsU, r.NU, 5, u), sv = BsplineLsq.Span(r.KnotsV, r.NV, 5, v);
            var bu = BsplineLsq.BasisDerivs(r.KnotsU, su, 5, u, 2);
            var bv = BsplineLsq.BasisDerivs(r.KnotsV, sv, 5, v, 2);
            var q = new Vec3[6];
            for (int q2 = 0; q2 <= 5; q2++)
                for (int p = 0; p <= 5; p++)
                {
                    int i = su - 5 + p, j = sv - 5 + q2;
                    var c = new Vec3(r.ControlPoints[i, j, 0], r.ControlPoints[i, j, 1], r.ControlPoints[i, j, 2]);
                    q[0] = q[0] + c*(bu[0,p]*bv[0,q2]);
                    q[1] = q[1] + c*(bu[1,p]*bv[0,q2]);
                    q[2] = q[2] + c*(bu[0,p]*bv[1,q2]);
                    q[3] = q[3] + c*(bu[2,p]*bv[0,q2]);
                    q[4] = q[4] + c*(bu[1,p]*bv[1,q2]);
                    q[5] = q[5] + c*(bu[0,p]*bv[2,q2]);
                }
            S = q[0]; Su = q[1]; Sv = q[2]; Suu = q[3]; Suv = q[4]; Svv = q[5];
        }
    }
}
