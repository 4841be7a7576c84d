/*
 * Builds one shared control-point net for a set of four-sided patches and solves for the points
 * left free. Vertices, edge interiors and patch interiors each append points to one position list.
 * A parallel list marks each point fixed (-1) or gives its index among the unknowns. A per-patch
 * n-by-n map ties local grid positions back to that list, so neighbouring patches share their
 * boundary points. Each pass reassembles the system against surfaces from the previous pass,
 * reusing one factorisation as a conjugate-gradient preconditioner and factoring afresh whenever
 * an iterative solve returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static partial class AfsNet
    {
        /// <summary>
        /// Build the control net, fit the edges, and solve.
        /// </summary>
        private static Model Build(
            Layout lay, LoopData loop, List<AfsSpan> spans, int n,
            List<(double, double)> zones, List<(double, double)> g2zones,
            NurbsSurface[] carried, (Vec3[] P, Vec3[] N) shape, out double fitWorst)
        {
            // fitWorst starts at zero and becomes the largest error FitEdge reports over all edges
            // with a path.
            var m = new Model { Lay = lay, N = n, Knots = KnotsOf(lay, n), ShapeP = shape.P, ShapeN = shape.N };
            fitWorst = 0.0;

            // ---- Vertices become single control points ----
            int[] vp = new int[lay.V.Count];
            for (int i = 0; i < lay.V.Count; i++)
            {
                // vp[i] remembers where vertex i's single point sits in the position list, so the
                // mapping below can find it.
                vp[i] = m.Pos.Count;
                m.Pos.Add(lay.V[i].P);
                // Fixed vertices get -1; every other entry gets 0 for now and is renumbered once
                // all points are in.
                m.Free.Add(lay.V[i].Fixed ? -1 : 0);
            }

            // ---- Interior edges: interpolate ----
            int[] eFirst = new int[lay.E.Count];
            for (int e = 0; e < lay.E.Count; e++)
            {
                AfsNet.Edge ed = lay.E[e];
                // Each edge owns n-2 consecutive interior points starting at eFirst[e]; with n = 5
                // that is three, the end points being the vertices themselves.
                eFirst[e] = m.Pos.Count;
                if (ed.Path != null)
                {
                    // Edges with a path take their interior points from the fitted curve and are
                    // held fixed, so the solve never moves them.
                    Vec3[] C = FitEdge(lay, loop, ed, n, m.Knots, out double wr, null);
                    fitWorst = Math.Max(fitWorst, wr);
                    if (FitTrace && ed.OnLoop) Console.WriteLine(string.Format(
                        "    fit n {0}: loop {1:0.####} … {2:0.####} ({3} points): {4:0.###e0} (normalised)",
                        n, ed.S0 / loop.Length, ed.S1 / loop.Length, ed.Path.Count, wr));
                    // Only C[1] to C[n-2] are kept, because C[0] and C[n-1] coincide with the end
                    // vertices already added.
                    for (int i = 1; i < n - 1; i++) { m.Pos.Add(C[i]); m.Free.Add(-1); }
                }
                else
                {
                    // Edges without a path start as evenly spaced points on the straight segment
                    // and stay free for the solve.
                    Vec3 a = lay.V[ed.A].P, b = lay.V[ed.B].P;
                    for (int i = 1; i < n - 1; i++) { m.Pos.Add(a + (b - a) * (i / (double)(n - 1))); m.Free.Add(0); }
                }
            }

            // ---- Interior of each quad: bilinear from its corners ----
            int[] faceFirst = new int[lay.F.Count];
            for (int q = 0; q < lay.F.Count; q++)
            {
                faceFirst[q] = m.Pos.Count;
                Vec3[] c = lay.F[q].V.Select(v => lay.V[v].P).ToArray();
                for (int i = 1; i < n - 1; i++)
                for (int j = 1; j < n - 1; j++)
                {
                    double u = i / (double)(n - 1), v = j / (double)(n - 1);
                    // Example with n = 4 at i = 1, j = 2: u = 1/3 and v = 2/3 give weights 2/9,
                    // 1/9, 2/9 and 4/9 on c[0]..c[3], which sum to one.
                    m.Pos.Add(c[0] * ((1 - u) * (1 - v)) + c[1] * (u * (1 - v)) + c[2] * (u * v) + c[3] * ((1 - u) * v));
                    m.Free.Add(0);
                }
            }

            // ---- Global numbering of the free points ----
            m.VertexPoint = vp; m.EdgeFirst = eFirst;
            int nf = 0;
            // Free entries are numbered in list order and fixed ones keep -1. For example, -1, 0,
            // 0, -1, 0 becomes -1, 0, 1, -1, 2 with three unknowns. Unknown k later occupies slots
            // 3k to 3k+2 of the solution vector.
            for (int i = 0; i < m.Free.Count; i++)
                if (m.Free[i] >= 0) m.Free[i] = nf++;
            m.Unknowns = nf;

            m.Map = new int[lay.F.Count][,];
            for (int q = 0; q < lay.F.Count; q++)
            {
                // Map[q][i, j] is the position-list index of a local grid point, so shared
                // vertices and edge points resolve to the same entry in every patch that touches
                // them.
                m.Map[q] = new int[n, n];
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                        m.Map[q][i, j] = LocalToGlobal(m, vp, eFirst, faceFirst[q], lay.F[q], i, j);
            }

            foreach (Quad q in lay.F)
            {
                // A and B are the means of nta over sides 0 and 2 and over sides 1 and 3. They are
                // floored at 1e-6, like each Len entry, so none of them is ever zero.
                q.A = Math.Max(1e-6, (nta(q, 0) + nta(q, 2)) / 2);
                q.B = Math.Max(1e-6, (nta(q, 1) + nta(q, 3)) / 2);
                for (int e = 0; e < 4; e++) q.Len[e] = Math.Max(1e-6, nta(q, e));
            }

            // Speed of the net at each corner along sides that lie on the loop.
            {
                // first is the knot at P+1 and last is one minus the knot at n-1, the two end gaps
                // used to scale a leg of the net.
                double first = m.Knots[P + 1], last = 1.0 - m.Knots[n - 1];
                for (int q = 0; q < lay.F.Count; q++)
                {
                    Quad Q = lay.F[q]; int[,] map = m.Map[q];
                    for (int c = 0; c < 4; c++)
                    {
                        // Corners c = 0..3 sit at grid positions (0,0), (n-1,0), (n-1,n-1) and
                        // (0,n-1); j and jj step one point inward along each direction.
                        int i = c == 1 || c == 2 ? n - 1 : 0, ii = c >= 2 ? n - 1 : 0;
                        int edgeU = c < 2 ? 0 : 2, edgeV = c == 0 || c == 3 ? 3 : 1;
                        int j = i == 0 ? 1 : n - 2, jj = ii == 0 ? 1 : n - 2;
                        // Each speed is P over the end gap, times the length of the net's first
                        // leg from the corner; corner 2 has i = n-1 and j = n-2, so it uses last.
                        // Sides not on the loop leave their entry untouched.
                        if (lay.E[Q.E[edgeU]].OnLoop)
                            Q.CornerSpeed[c, 0] = P / (i == 0 ? first : last) * (m.Pos[map[j, ii]] - m.Pos[map[i, ii]]).Length;
                        if (lay.E[Q.E[edgeV]].OnLoop)
                            Q.CornerSpeed[c, 1] = P / (ii == 0 ? first : last) * (m.Pos[map[i, jj]] - m.Pos[map[i, ii]]).Length;
                    }
                }
            }

            // With nothing to bend, position is already all that matters.
            if (m.Unknowns == 0) return m;

            var G = Gram(m.Knots, n);
            // first1 is the minimum pass count, and every later condition can only raise it
            // through Math.Max, so the largest requirement wins. When surfaces are carried in, the
            // Ev/kink case needs one pass fewer, but never fewer than one.
            int first1 = lay.Ev.Count > 0 || lay.Kinks.Count > 0 ? (carried != null ? Math.Max(1, EvPasses - 1) : EvPasses) : 1;
            if (m.ShapeP != null) first1 = Math.Max(first1, 1 + ShapePasses);
            if (StarGuideNow && lay.Ev.Count > 0) first1 = Math.Max(first1, 1 + StarGuidePasses);
            if (TruePassesNow > 0) first1 = Math.Max(first1, 1 + TruePassesNow);
            if (_flow && lay.Ev.Count == 0 && !FlowSidesGiven(m, lay)) first1 = Math.Max(first1, 3);
            if (spans.Any(sp => sp.Applied == AfsContinuity.G2 && sp.Samples.Any(x => x.HasCurvature)))
                first1 = Math.Max(first1, 1 + G2Passes);

            NurbsSurface[] carry = carried;

            Factor cache = null;
            bool g2rows = spans.Any(sp => sp.Applied == AfsContinuity.G2 && sp.Samples.Any(x => x.HasCurvature));
            // Extra passes up to 1 + G2MaxPasses are allowed only when curvature rows exist and
            // G2RowAcross is set.
            int capight = g2rows && G2RowAcross ? Math.Max(first1, 1 + G2MaxPasses) : first1;
            m.MaxPasses = capight;
            double bestResid = double.MaxValue;
            Vec3[] bestPos = null;
            var fitHist = new List<double>();
            for (int pass = 0; pass < capight; pass++)
            {
                m.G2Resid = 0.0;
                // Assemble measures G2Resid on the positions as they stand before this pass's
                // solve.
                Sys sys = Assemble(m, lay, loop, spans, zones, g2zones, G, carry);
                if (PassTrace && g2rows) Console.WriteLine(
                    string.Format("      n {0} pass {1}: curvature rows off by {2:0.###} %", n, pass, m.G2Resid));
                if (pass >= first1 && m.G2Resid <= G2SettledPct) break;
                // The best net is kept only when extra passes are possible, starting one pass
                // before the minimum count.
                if (pass >= first1 - 1 && capight > first1 && m.G2Resid < bestResid) { bestResid = m.G2Resid; bestPos = m.Pos.ToArray(); }
                // Stop once the last three counts lie within a small share of each
                // other, going back to the best shape seen if it was better.
                if (G2StallStop && pass >= first1 && capight > first1)
                {
                    fitHist.Add(m.G2Resid);
                    int fi = fitHist.Count;
                    if (fi >= 3)
                    {
                        // Example with a share of 0.05: residuals 2.00, 2.05 and 2.02 give a
                        // minimum of 2.00 and a maximum of 2.05, within 2.10, so the loop stops. A
                        // zero minimum never counts as a plateau.
                        double fm = Math.Min(fitHist[fi - 1], Math.Min(fitHist[fi - 2], fitHist[fi - 3]));
                        double fx = Math.Max(fitHist[fi - 1], Math.Max(fitHist[fi - 2], fitHist[fi - 3]));
                        if (fm > 0.0 && fx <= (1.0 + G2PlateauShare) * fm)
                        {
                            if (bestPos != null && bestResid < m.G2Resid)
                                for (int i = 0; i < m.Pos.Count; i++) m.Pos[i] = bestPos[i];
                            Times["passes saved"] = (Times.TryGetValue("passes saved", out double g) ? g : 0.0) + capight - pass;
                            break;
                        }
                    }
                }
                _mark = Clock.Elapsed.TotalSeconds;
                double[] d = null;
                if (sys.Rec != null)
                {
                    double otim = Clock.Elapsed.TotalSeconds; int osteps = 0;
                    // With curvature rows, the kept factorisation is tried first, from the third
                    // pass on, starting at the current positions. This run is strict, so an
                    // unconverged result is null and forces a refactorisation.
                    if (cache != null && pass >= 2) d = PcgExact(sys, cache, Current(m), true, out osteps);
                    if (d == null)
                    {
                        cache = new Factor(sys, m.Unknowns);
                        { double t; Times["factored"] = (Times.TryGetValue("factored", out t) ? t : 0.0) + 1; }
                        // After a fresh factorisation, the exact solve starts from the factor's
                        // own solution of B and is accepted even if it did not converge.
                        d = PcgExact(sys, cache, cache.Solve(sys.B), false, out int fsteps);
                        osteps += fsteps;
                    }
                    { double gg; Times["pcg"] = (Times.TryGetValue("pcg", out gg) ? gg : 0.0) + Clock.Elapsed.TotalSeconds - otim; double hh; Times["pcg steps"] = (Times.TryGetValue("pcg steps", out hh) ? hh : 0.0) + osteps; }
                }
                else if (cache != null && pass >= 2)
                {
                    // Without curvature rows, plain conjugate gradients from the current positions
                    // is tried, again only from the third pass.
                    double otim = Clock.Elapsed.TotalSeconds; d = Pcg(sys, cache, Current(m), out int psteps);
                    { double gg; Times["pcg"] = (Times.TryGetValue("pcg", out gg) ? gg : 0.0) + Clock.Elapsed.TotalSeconds - otim; double hh; Times["pcg steps"] = (Times.TryGetValue("pcg steps", out hh) ? hh : 0.0) + psteps; }
                }
                // A null from either iterative path, or no kept factorisation, falls back to
                // factoring this pass's system and solving it directly.
                if (d == null) { cache = new Factor(sys, m.Unknowns); d = cache.Solve(sys.B); { double t; Times["factored"] = (Times.TryGetValue("factored", out t) ? t : 0.0) + 1; } }
                { double t; Times["solve"] = (Times.TryGetValue("solve", out t) ? t : 0.0) + Clock.Elapsed.TotalSeconds - _mark; }
                for (int i = 0; i < m.Pos.Count; i++)
                {
                    int k = m.Free[i];
                    // Only free points are overwritten; fixed ones keep the values set above.
                    if (k >= 0) m.Pos[i] = new Vec3(d[3 * k], d[3 * k + 1], d[3 * k + 2]);
                }
                // These rebuilt surfaces replace the ones carried in for the next pass's assembly.
                carry = Pieces(m);
                if (pass == capight - 1 && capight > first1 && bestPos != null)
                {
                    // Measure the final shape and go back to the best earlier one
                    // if that was the flatter one.
                    m.G2Resid = 0.0; Assemble(m, lay, loop, spans, zones, g2zones, G, carry);
                    // This assembly only measures the final net; the system it returns is dropped.
                    if (m.G2Resid > bestResid) for (int i = 0; i < m.Pos.Count; i++) m.Pos[i] = bestPos[i];
                }
            }
            return m;

            // The length of side s of q: its edge's path, or the straight line between its ends.
            double nta(Quad q, int s)
            {
                var e = lay.E[q.E[s]];
                return e.Path != null ? PathLength(e.Path) : (lay.V[e.B].P - lay.V[e.A].P).Length;
            }
        }

        /// <summary>The net's knots at n a side: graded where the layout has extraordinary vertices, is graded or has kinks; one set per count.</summary>
        private static double[] KnotsOf(Layout lay, int n)
        {
            if (lay.KnotsByN.TryGetValue(n, out var k)) return k;
            k = Knots(n, lay.Ev.Count > 0 || lay.Graded || (GradeKinks && lay.Kinks.Count > 0) ? Grading : 0);
            lay.KnotsByN[n] = k;
            return k;
        }

        /// <summary>
        /// The control points of an edge with a path, fitted at n: the path's ends snapped to the
        /// edge's vertices, a loop edge holding the loop's tangents at ends that are no corner.
        /// </summary>
        private static Vec3[] FitEdge(Layout lay, LoopData loop, Edge e, int n, double[] knots, out double worst, List<(double t, double err)> residuals)
        {
            List<Vec3> q = e.Path.ToList();
            q[0] = lay.V[e.A].P;
            q[q.Count - 1] = lay.V[e.B].P;
            bool AtCorner(double s) => loop.TangentAt(s, false).Dot(loop.TangentAt(s, true)) < Math.Cos(AfsLook.SmoothDeg * Math.PI / 180);
            Vec3? d1 = null, d2 = null;
            if (e.OnLoop && EndTangents)
            {
                if (!AtCorner(e.S0)) d1 = loop.TangentAt(e.S0, true);
                if (!AtCorner(e.S1)) d2 = loop.TangentAt(e.S1, false);
            }
            return FitCurve(q, n, knots, out worst, d1, d2,
                (!e.OnLoop || e.PathT == null || e.PathT.Count != e.Path.Count) ? null : e.PathT, null, -1, residuals);
        }

        /// <summary>
        /// Writes free point k to slots 3k, 3k+1 and 3k+2, the same layout the solve loop reads
        /// back, so the result can seed a solver.
        /// </summary>
        private static double[] Current(Model m)
        {
            var d = new double[3 * m.Unknowns];
            for (int i = 0; i < m.Pos.Count; i++)
            {
                int k = m.Free[i];
                if (k >= 0) { d[3 * k] = m.Pos[i].X; d[3 * k + 1] = m.Pos[i].Y; d[3 * k + 2] = m.Pos[i].Z; }
            }
            return d;
        }

        /// <summary>
        /// Conjugate gradients on the assembled system, starting from
        /// <paramref name="x0"/> and preconditioned by the cached factorisation.
        /// Returns null when the system is not positive or the steps run out.
        /// </summary>
        private static double[] Pcg(Sys sys, Factor fac, double[] x0, out int steps)
        {
            int n = x0.Length;
            double[] x = (double[])x0.Clone();
            double[] r = new double[n];
            int count = 0;
            foreach (RowMap row in sys.Rows) count += row.Count;
            int[] start = new int[n + 1];
            int[] col = new int[count];
            double[] val = new double[count];

            // Symmetric product over the rows packed below.
            void Multiply(Sys unused, double[] xx, double[] yy)
            {
                Array.Clear(yy, 0, yy.Length);
                for (int rw = 0; rw < n; rw++)
                {
                    double xr = xx[rw], sum = 0.0;
                    for (int k = start[rw]; k < start[rw + 1]; k++)
                    {
                        int c = col[k];
                        double v = val[k];
                        sum += v * xx[c];
                        if (c != rw) yy[c] += v * xr;
                    }
                    yy[rw] += sum;
                }
            }

            // Packs the rows once per call: row i's entries occupy start[i] up to start[i+1] in
            // col and val.
            int at = 0;
            for (int i = 0; i < n; i++)
            {
                start[i] = at;
                foreach (KeyValuePair<int, double> kv in sys.Rows[i])
                {
                    col[at] = kv.Key;
                    val[at] = kv.Value;
                    at++;
                }
                start[i + 1] = at;
            }

            Multiply(sys, x, r);
            double norm = 0.0;
            for (int i = 0; i < n; i++)
            {
                // r starts as B minus the product with x0, while norm is the size of B alone, so
                // the stopping test is relative to the right-hand side.
                r[i] = sys.B[i] - r[i];
                norm += sys.B[i] * sys.B[i];
            }
            norm = Math.Sqrt(norm);
            double[] z = fac.Solve(r);
            double[] p = (double[])z.Clone();
            double[] q = new double[n];
            double rz = Dot(r, z);
            for (steps = 1; steps <= PcgSteps; steps++)
            {
                Multiply(sys, p, q);
                double pq = Dot(p, q);
                // Non-positive curvature along p returns null, which sends the caller to a direct
                // solve.
                if (pq <= 0.0) return null;
                double alpha = rz / pq;
                double moved = 0.0;
                for (int i = 0; i < n; i++)
                {
                    x[i] += alpha * p[i];
                    r[i] -= alpha * q[i];
                    moved = Math.Max(moved, Math.Abs(alpha * p[i]));
                }
                // Stops when the residual falls to 1e-11 of the size of B, or when no component
                // moved by 1e-13 this step. Running out of steps returns null instead.
                if (Math.Sqrt(Dot(r, r)) <= 1e-11 * norm || moved < 1e-13) return x;
                z = fac.Solve(r);
                double rzNew = Dot(r, z);
                double beta = rzNew / rz;
                rz = rzNew;
                for (int i = 0; i < n; i++) p[i] = z[i] + beta * p[i];
            }
            return null;
        }

        /// <summary>
        /// Conjugate gradients on the exact system (weak rows plus the nonlinear
        /// rows), preconditioned by the cached factorisation.  When
        /// <paramref name="strict"/> is set an unconverged answer is null.
        /// </summary>
        private static double[] PcgExact(Sys sys, Factor fac, double[] x0, bool strict, out int steps)
        {
            int n = x0.Length;
            int count = 0;
            // Only WeakRows are packed here; the rest of the product and the residual come from
            // ntb, ntc and ntd.
            foreach (RowMap row in sys.WeakRows) count += row.Count;
            var start = new int[n + 1];
            var col = new int[count];
            var val = new double[count];
            int at = 0;
            for (int i = 0; i < n; i++)
            {
                start[i] = at;
                foreach (KeyValuePair<int, double> kv in sys.WeakRows[i])
                {
                    col[at] = kv.Key;
                    val[at] = kv.Value;
                    at++;
                }
                start[i + 1] = at;
            }
            var rows = sys.Rec;
            var sums = new double[rows.Count];
            // yy += scale · WeakRows · xx, from the packed lower triangle.
            void ntb(double[] xx, double[] yy, double scale)
            {
                for (int rw = 0; rw < n; rw++)
                {
                    double xr = xx[rw], sum = 0.0;
                    for (int k = start[rw]; k < start[rw + 1]; k++)
                    {
                        int c = col[k];
                        double v = scale * val[k];
                        sum += v * xx[c];
                        if (c != rw) yy[c] += v * xr;
                    }
                    yy[rw] += sum;
                }
            }
            // The recorded rows' part: yy += Σ W · s · row, with s each row's product with xx,
            // or, as the residual, its right-hand side less that product.
            void ntc(double[] xx, double[] yy, bool residual)
            {
                for (int r = 0; r < rows.Count; r++)
                {
                    var row = rows[r];
                    double s = 0.0;
                    for (int k = 0; k < row.Cols.Length; k++) s += row.Vals[k] * xx[row.Cols[k]];
                    sums[r] = residual ? row.Rhs - s : s;
                    for (int k = 0; k < row.Cols.Length; k++) yy[row.Cols[k]] += row.W * sums[r] * row.Vals[k];
                }
            }
            // The residual of the exact system at xx: the weak right side less the weak product,
            // plus the recorded rows' residuals.
            double[] ntd(double[] xx)
            {
                var res = (double[])sys.WeakB.Clone();
                ntb(xx, res, -1.0);
                ntc(xx, res, true);
                return res;
            }

            double[] x = (double[])x0.Clone();
            double[] r = ntd(x);
            double[] z = fac.Solve(r);
            double[] p = (double[])z.Clone();
            double[] q = new double[n];
            double rz = Dot(r, z);
            bool converged = false;
            for (steps = 1; steps <= PcgSteps; steps++)
            {
                if (!(rz > 0.0))
                {
                    // A non-positive or NaN rz ends the loop, and it counts as converged only when
                    // exactly zero.
                    converged = rz == 0.0;
                    break;
                }
                Array.Clear(q, 0, n);
                // q is cleared, then ntb and ntc add their parts of the product with p into it.
                ntb(p, q, 1.0);
                ntc(p, q, false);
                double pq = Dot(p, q);
                if (!(pq > 0.0)) break;
                double alpha = rz / pq;
                double moved = 0.0, size = 0.0;
                for (int i = 0; i < n; i++)
                {
                    double step = alpha * p[i];
                    x[i] += step;
                    moved = Math.Max(moved, Math.Abs(step));
                    size = Math.Max(size, Math.Abs(x[i]));
                }
                // Counts as converged when the largest step is at most AccurateTo times the
                // largest component of x. The 1e-300 floor means an all-zero x needs a zero step.
                if (moved <= AccurateTo * Math.Max(size, 1e-300))
                {
                    converged = true;
                    break;
                }
                // Every sixth step the residual is recomputed from scratch.
                if (steps % 6 == 0) r = ntd(x);
                else
                    for (int i = 0; i < n; i++) r[i] -= alpha * q[i];
                z = fac.Solve(r);
                double rzNew = Dot(r, z);
                double beta = rzNew / rz;
                rz = rzNew;
                for (int i = 0; i < n; i++) p[i] = z[i] + beta * p[i];
            }
            // Non-strict calls get x even after a breakdown or running out of steps.
            if (!converged && strict) return null;
            return x;
        }

        /// <summary>
        /// Sums over the length of a, so b must be at least as long.
        /// </summary>
        private static double Dot(double[] a, double[] b)
        {
            double s = 0.0;
            for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
            return s;
        }

        /// <summary>
        /// Gives the same symmetric product as the packed one in Pcg, read straight from the row
        /// maps, with each stored off-diagonal entry also filling its mirror.
        /// </summary>
        private static void Multiply(Sys sys, double[] x, double[] y)
        {
            Array.Clear(y, 0, y.Length);
            for (int row = 0; row < sys.Rows.Length; row++)
            {
                foreach (KeyValuePair<int, double> kv in sys.Rows[row])
                {
                    int c = kv.Key;
                    y[row] += kv.Value * x[c];
                    if (c != row) y[c] += kv.Value * x[row];
                }
            }
        }

        private static NurbsSurface[] Pieces(Model m)
        {
            int n = m.N;
            var pieces = new NurbsSurface[m.Lay.F.Count];
            for (int q = 0; q < pieces.Length; q++)
            {
                var cp = new double[n, n, 3];
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        // Reading through the map gives patches that share an edge identical
                        // boundary control points.
                        Vec3 v = m.Pos[m.Map[q][i, j]];
                        cp[i, j, 0] = v.X;
                        cp[i, j, 1] = v.Y;
                        cp[i, j, 2] = v.Z;
                    }
                }
                // Both directions use P and the same knot vector.
                pieces[q] = NurbsSurface.FromControlPoints(cp, P, m.Knots, m.Knots);
            }
            return pieces;
        }
    }
}
