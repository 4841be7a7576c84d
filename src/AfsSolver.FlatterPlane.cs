/*
 * The plane a boundary is laid out in, turned towards the faces it holds: FlatterPlane scores a
 * plane normal by how well it lines up with the worst of the referenced sides' normals and, when
 * the fitted plane stands steeply against them, searches a spiral of directions over the
 * hemisphere and refines the best, keeping it only when it scores clearly better and the
 * boundary projected on it does not cross itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    public static partial class AfsSolver
    {
        /// <summary>
        /// Replaces e1 and e2 by a plane that faces the known tangencies better when the given
        /// one is steep against them; returns the score of the plane kept.
        /// </summary>
        static double FlatterPlane(IList<AfsSpan> spans, Vec3 c, ref Vec3 e1, ref Vec3 e2)
        {
            var normals = new List<Vec3>();
            foreach (var span in spans)
            {
                if (!span.HasReference || span.Applied == AfsContinuity.Free || span.Applied == AfsContinuity.G0) continue;
                for (int k = 0; k < span.Samples.Count; k += 3)
                    normals.Add(span.Samples[k].Tangent.Cross(span.Samples[k].Inward).Normalized());
            }
            if (normals.Count == 0) return 1.0;
            // How well a direction lines up with the worst of the normals.
            double Score(Vec3 n) => normals.Aggregate(1.0, (least, d) => Math.Min(least, Math.Abs(d.Dot(n))));
            var n0 = e1.Cross(e2).Normalized();
            double f0 = Score(n0);
            if (f0 >= Math.Cos(SteepPlaneDeg * Math.PI / 180.0)) return f0;
            var best = n0; double f = f0;
            const int fence = 4000;
            for (int i = 0; i < fence; i++)
            {
                double y = 1.0 - (i + 0.5) / fence, r = Math.Sqrt(1.0 - y * y);
                double th = i * Math.PI * (3.0 - Math.Sqrt(5.0));
                var v = new Vec3(r * Math.Cos(th), r * Math.Sin(th), y);
                double m = Score(v);
                if (m > f) { f = m; best = v; }
            }
            for (double step = 0.02; step > 1e-4; step /= 2)
            {
                bool better = true;
                while (better)
                {
                    better = false;
                    var up = Math.Abs(best.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
                    var tu = up.Cross(best).Normalized();
                    var tv = best.Cross(tu);
                    foreach (var dir in new[] { tu, -tu, tv, -tv })
                    {
                        var v = (best + dir * step).Normalized();
                        double m = Score(v);
                        if (m > f + 1e-12) { f = m; best = v; better = true; }
                    }
                }
            }
            if (f <= f0 + 0.05) return f0;
            if (best.Dot(n0) < 0.0) best = -best;
            var a1 = (e1 - best * best.Dot(e1)).Normalized();
            var a2 = best.Cross(a1);
            if (SelfCrosses(Loop(spans.Select(s => s.Samples.Select(x => new Vec2((x.Point - c).Dot(a1), (x.Point - c).Dot(a2))).ToArray()).ToArray()))) return f0;
            e1 = a1; e2 = a2;
            return f;
        }

        /// <summary>
        /// The samples of one loop's spans in the order of their u: each with its point and, where
        /// the span has a reference that is applied, its inward direction scaled by the span's
        /// influence.
        /// </summary>
        static (double, Vec3, Vec3)[] RingSide(IList<AfsSpan> spans, Dom dom, int loop) =>
            spans.SelectMany((s, si) => s.Loop == loop
                    ? s.Samples.Select((x, k) => (dom.Uv[si][k].X, x.Point,
                        s.HasReference && s.Applied != AfsContinuity.G0 ? x.Inward * s.Influence : new Vec3(0, 0, 0)))
                    : Enumerable.Empty<(double, Vec3, Vec3)>())
                .OrderBy(x => x.Item1)
                .ToArray();

        /// <summary>The closure structs of dsy, dsz and dtv: the surface and steps sampled, the
        /// point stepped from, and the line and its index.</summary>
        private struct bqx { public NurbsSurface sf; public double hu, hv; }
        private struct bqy { public double u, v; }
        private struct bqz { public NurbsSurface sf; public double hu, hv; }
        private struct bra { public double u, v; }
        private struct bqj { public int dir; public double a; }

        /// <summary>
        /// SolveAt's weights and state: the loop in uv and the free-edge map, the outside weights,
        /// lambda, the even-curvature share and weight, the sample lengths and their step, the
        /// holds, the options, the right-hand side and the frame scale.
        /// </summary>
        private sealed class SolveScope
        {
            public double[] hold;
            public AfsOptions o;
            public double freeOut, plainOut;
            public double[] rhs;
            public double lambda;
            public List<Vec2> loopUv;
            public Func<double, double, bool> inside;
            public bool[,] nearFree;
            public double evenCurv, evenWeight;
            public double s;
            public double[][] len;
            public double step;
            public bool byLength;

            public bool InsideLoop(double u, double v) => Inside(loopUv, new Vec2(u, v));

            /// <summary>The outside pull: weaker near a free edge.</summary>
            double Outside(double u, double v) =>
                nearFree == null || !nearFree[Math.Min(63, Math.Max(0, (int)(u * 64))), Math.Min(63, Math.Max(0, (int)(v * 64)))]
                    ? plainOut : freeOut;

            /// <summary>The parametric energy's weight: inside, lambda less the bending share; outside, the outside pull.</summary>
            public double EnergyWeightAt(double u, double v) => lambda * (inside(u, v) ? 1 - evenCurv : Outside(u, v));
            /// <summary>The even curvature's weight, inside only.</summary>
            public double CurvatureWeightAt(double u, double v) => inside(u, v) ? lambda * evenCurv * evenWeight : 0;
            /// <summary>With a true-surface energy the parametric one weighs the outside alone ...</summary>
            public double OutsideAt(double u, double v) => inside(u, v) ? 0 : lambda * Outside(u, v);
            /// <summary>... and the true energy the inside.</summary>
            public double TrueOutsideAt(double u, double v) => inside(u, v) ? lambda : 0;

            /// <summary>A sample's weight: its length over the step when weighting by length, times its span's hold.</summary>
            public double SampleWeight(int si, int k) => (byLength ? len[si][k] / step : 1) * (hold != null ? hold[si] : 1);

            public bool SpanPassed(AfsSpanQuality q) => q.Passes(o);
            public bool ConstraintPassed(AfsConstraintQuality c) => c.Passes(o);

            /// <summary>
            /// One curvature pass on the fixed factor: each row's curvature target at the current
            /// first derivative goes into the right-hand side, which is solved again.
            /// </summary>
            public double[] G2Step(double[] sol, ref G2Rows g2, ref G2Factor fac)
            {
                var cur = (double[])rhs.Clone();
                foreach (var row in g2.rows)
                {
                    var d1 = Apply(sol, row.Cols, row.D1);
                    double kt = d1.Dot(row.Sample.Tangent), kn = d1.Dot(row.Sample.Inward);
                    double goal = (row.Form.Item1 * kt * kt + 2 * row.Form.Item2 * kt * kn + row.Form.Item3 * kn * kn) * s;
                    AddCoupledRhs(cur, row.Cols, row.D2, row.Normal, goal, row.W);
                }
                return SolveBand(fac.H2, fac.L2, cur, fac.cond2);
            }
        }

        /// <summary>The curvature rows of SolveAt: columns, first and second derivatives along the cross direction, normal, sample, form and weight.</summary>
        private struct G2Rows
        {
            public List<(int[] Cols, double[] D1, double[] D2, Vec3 Normal, AfsSample Sample, (double, double, double) Form, double W)> rows;
        }

        /// <summary>The system with the curvature rows added once, its factor, and their conditions.</summary>
        private struct G2Factor
        {
            public Band H2;
            public List<Conditions.Row> passRows;
            public Conditions cond2;
            public double[] L2;
        }

        /// <summary>
        /// The bending energy measured on a reference surface: ∫ ω g^ik g^jl S_ij·S_kl dA over
        /// every knot cell by the 6×6 Gauss rule, with the metric and area of the reference
        /// (taken in the solve frame, scaled by 1/scale), added to H's x, y and z blocks alike.
        /// </summary>
        private static void EnergyTrue(Band H, double[] ku, int nu, double[] kv, int nv,
            Func<double, double, double> omega, NurbsSurface reference, double scale)
        {
            const int Q = 6, m = 36;
            var cells = new List<(int i, int j)>();
            for (int i = 5; i < nu; i++)
                for (int j = 5; j < nv; j++)
                    if (ku[i + 1] > ku[i] && kv[j + 1] > kv[j]) cells.Add((i, j));
            var blocks = new double[cells.Count][];
            Parallel.For(0, cells.Count, ci =>
            {
                var (i, j) = cells[ci];
                double us = ku[i], ue = ku[i + 1], vs = kv[j], ve = kv[j + 1];
                var block = new double[m * m];
                var h = new double[m, 3];
                bool any = false;
                for (int a = 0; a < Q; a++)
                    for (int b = 0; b < Q; b++)
                    {
                        double u = (us + ue) / 2 + (ue - us) / 2 * GX[a], v = (vs + ve) / 2 + (ve - vs) / 2 * GX[b];
                        double w0 = omega(u, v);
                        if (w0 == 0) continue;
                        reference.Derivatives(u, v, out Vec3 su, out Vec3 sv);
                        su = su * (1 / scale); sv = sv * (1 / scale);
                        double E = su.Dot(su), F = su.Dot(sv), G = sv.Dot(sv), det = E * G - F * F;
                        if (!(det > 1e-24)) continue;
                        double g11 = G / det, g12 = -F / det, g22 = E / det;
                        double w = w0 * GW[a] * GW[b] * (ue - us) / 2 * (ve - vs) / 2 * Math.Sqrt(det);
                        var bu = BsplineLsq.BasisDerivs(ku, i, 5, u, 2);
                        var bv = BsplineLsq.BasisDerivs(kv, j, 5, v, 2);
                        for (int l = 0; l < m; l++)
                        {
                            int ia = l % Q, ja = l / Q;
                            h[l, 0] = bu[2, ia] * bv[0, ja];
                            h[l, 1] = bu[1, ia] * bv[1, ja];
                            h[l, 2] = bu[0, ia] * bv[2, ja];
                        }
                        for (int l = 0; l < m; l++)
                        {
                            double r11 = g11 * g11 * h[l, 0] + 2 * g11 * g12 * h[l, 1] + g12 * g12 * h[l, 2];
                            double r12 = g11 * g12 * h[l, 0] + (g11 * g22 + g12 * g12) * h[l, 1] + g12 * g22 * h[l, 2];
                            double r22 = g12 * g12 * h[l, 0] + 2 * g12 * g22 * h[l, 1] + g22 * g22 * h[l, 2];
                            for (int l2 = 0; l2 < m; l2++)
                                block[l * m + l2] += w * (r11 * h[l2, 0] + 2 * r12 * h[l2, 1] + r22 * h[l2, 2]);
                        }
                        any = true;
                    }
                if (any) blocks[ci] = block;
            });
            var A = H.A; long ld = H.B + 1;
            var gid = new int[m];
            for (int ci = 0; ci < cells.Count; ci++)
            {
                var block = blocks[ci]; if (block == null) continue;
                var (i, j) = cells[ci];
                for (int l = 0; l < m; l++) gid[l] = Cp(i - 5 + l % Q, j - 5 + l / Q, nu, nv, 0);
                for (int l2 = 0; l2 < m; l2++)
                    for (int l = 0; l <= l2; l++)
                    {
                        double v = block[l2 * m + l];
                        if (v == 0) continue;
                        long b = Math.Max(gid[l2], gid[l]), q = Math.Min(gid[l2], gid[l]);
                        for (int a = 0; a < 3; a++) { long ia = 3 * b + a; A[ia * ld + ia - (3 * q + a)] += v; }
                    }
            }
        }
    }
}
