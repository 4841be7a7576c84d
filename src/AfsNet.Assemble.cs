/*
 * Assembles one pass of the least-squares system that shapes the patch network. Every constraint
 * becomes a weighted row over control-point unknowns, three per free point (x, y, z at 3t, 3t+1
 * and 3t+2), and fixed points move to the right-hand side. Rows go to one of two systems. The
 * static system depends only on the layout and can be cached in m.Static across passes. The
 * dynamic system is rebuilt on every call because its rows read the previous pass's surfaces in
 * prev, or belong to edges for which MovesNow holds. Energy and fullness come first, then
 * loop-boundary tangent and curvature rows, glue between faces sharing an inner edge, plane rows,
 * and shape, guide, flow and strip pulls; the result is the static rows with the dynamic rows
 * merged in by Take.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static partial class AfsNet
    {
        /// <summary>
        /// prev holds the previous pass's surface per face, or null on the first pass, and every
        /// row that reads it is skipped when it is null. M is read as three N×N tables indexed by
        /// derivative order 0 to 2. zones and g2zones are (arc position of centre, width argument)
        /// pairs along the loop.
        /// </summary>
        static Sys Assemble(Model m, Layout lay, LoopData loop, List<AfsSpan> spans,
            List<(double, double)> zones, List<(double, double)> g2zones, double[][,] M, NurbsSurface[] prev)
        {
            // _mark starts the clock for the assemble total that is added to Times at the end.
            _mark = Clock.Elapsed.TotalSeconds;
            int N = m.N, unk = m.Unknowns;
            double lap = Clock.Elapsed.TotalSeconds;
            // Adds the seconds since the last lap to the named total.
            void Lap(string key)
            {
                double now = Clock.Elapsed.TotalSeconds;
                Times[key] = (Times.TryGetValue(key, out double had) ? had : 0.0) + now - lap;
                lap = now;
            }
            // Whether side s of q starts (or, at its end, ends) on a fixed vertex.
            bool EndWidth(Quad q, int s, bool atEnd) => lay.V[q.V[atEnd ? (s + 1) % 4 : s]].Fixed;
            // The glue rows read only the layout, which no pass changes, so every edge stays in
            // the static system.
            bool MovesNow(Edge e) => false;
            // Caching only runs when more than one pass is allowed. When the cache is on and
            // already filled, build is false and sts stays null, so every write to sts below sits
            // behind build or behind a condition that implies it.
            bool cache = RowCache && m.MaxPasses > 1;
            bool build = !cache || m.Static == null;
            var sts = build ? new Sys(unk, _exact) : null;
            var dyn = new Sys(unk, _exact);
            // In true-energy passes, or with caching on, the bending energy goes into dyn and is
            // rebuilt each call; otherwise it lands in the static system.
            bool trueNow = TruePassesNow > 0;
            Sys into = (trueNow || cache) ? dyn : sts;

            // With a previous shape, EnergyTruePiece supplies each face's energy. A true pass
            // without one falls back to the fixed quadratic energy below, but still writes into
            // dyn.
            if (trueNow && prev != null)
            {
                for (int fi = 0; fi < lay.F.Count; fi++)
                    EnergyTruePiece(m, dyn, fi, prev[fi]);
            }
            else if (trueNow || build || cache)
            {
                for (int fi = 0; fi < lay.F.Count; fi++)
                {
                    Quad q = lay.F[fi];
                    var map = m.Map[fi];
                    double cA = q.A, cB = q.B;
                    // Size weights of a thin-plate style energy on an A by B rectangle: with u
                    // stretched by A and v by B, the uu term carries B/A³, the cross term 2/(AB)
                    // and the vv term A/B³. Example: A = 2 and B = 1 give gAA = 0.125, gAB = 1 and
                    // gBB = 0.5.
                    double gAA = cB / (cA * cA * cA);
                    double gAB = 2 / (cA * cB);
                    double gBB = cA / (cB * cB * cB);
                    for (int i = 0; i < N; i++)
                        for (int j = 0; j < N; j++)
                        {
                            int g1 = map[i, j];
                            int t1 = m.Free[g1];
                            if (t1 < 0) continue;
                            // Only neighbours within five indices in each direction are visited,
                            // which matches the six basis values per parameter that Basis yields
                            // below.
                            for (int r = Math.Max(0, i - 5); r <= Math.Min(N - 1, i + 5); r++)
                                for (int s = Math.Max(0, j - 5); s <= Math.Min(N - 1, j + 5); s++)
                                {
                                    // The tensor products combine M[2] along i with M[0] along j,
                                    // M[1] along both, and M[0] along i with M[2] along j.
                                    double kq = gAA * M[2][i, r] * M[0][j, s] + gAB * M[1][i, r] * M[1][j, s]
                                               + gBB * M[0][i, r] * M[2][j, s];
                                    if (kq == 0) continue;
                                    int g2 = map[r, s];
                                    int t2 = m.Free[g2];
                                    // A fixed neighbour contributes minus kq times its known
                                    // position to the right-hand side of each coordinate. A free
                                    // neighbour only fills the half with t2 <= t1, one entry per
                                    // coordinate, so each symmetric pair is written once.
                                    if (t2 < 0) { Vec3 fx = m.Pos[g2]; into.WeakRhs(3 * t1, -kq * fx.X); into.WeakRhs(3 * t1 + 1, -kq * fx.Y); into.WeakRhs(3 * t1 + 2, -kq * fx.Z); }
                                    else if (t2 <= t1) for (int d = 0; d < 3; d++) into.AddWeak(3 * t1 + d, 3 * t2 + d, kq);
                                }
                        }
                }
            }
            // fullness: push every free control point along the loop's mean normal.
            if (build && lay.Fullness != 0)
            {
                // The push uses the same vector n on every face, scaled by face area A·B and by
                // the row sums of M[0], so larger faces take more of it.
                // The loop's plane normal (Newell), turned to the side the referenced faces'
                // normals point to.
                Vec3 MeanNormal(LoopData lp, List<AfsSpan> sps)
                {
                    double nx = 0, ny = 0, nz = 0;
                    for (int i = 0; i < lp.S.Count; i++)
                    {
                        Vec3 a = lp.S[i].Point, b = lp.S[(i + 1) % lp.S.Count].Point;
                        nx += (a.Y - b.Y) * (a.Z + b.Z); ny += (a.Z - b.Z) * (a.X + b.X); nz += (a.X - b.X) * (a.Y + b.Y);
                    }
                    var plane = new Vec3(nx, ny, nz);
                    if (plane.Length < 1e-15) return plane;
                    plane = plane.Normalized();
                    var sum = new Vec3(0, 0, 0);
                    foreach (var sp in sps)
                        if (sp.HasReference)
                            foreach (var x in sp.Samples) sum += x.Tangent.Cross(x.Inward).Normalized();
                    return sum.Length < 1e-9 || plane.Dot(sum) >= 0 ? plane : -plane;
                }
                Vec3 n = MeanNormal(loop, spans);
                double d = Math.Max(1e-9, loop.Length / 4);
                // Fullness is clamped to [-1, 1] and divided by the cube of a quarter loop length.
                // Example: Fullness 2 with loop length 400 gives d = 100 and amt =
                // FullnessPressure / 1e6.
                double amt = Math.Max(-1, Math.Min(1, lay.Fullness)) * FullnessPressure / (d * d * d);
                double[] colsum = new double[N];
                // colsum[i] is the sum of row i of M[0].
                for (int i = 0; i < N; i++) for (int j = 0; j < N; j++) colsum[i] += M[0][i, j];
                for (int fi = 0; fi < lay.F.Count; fi++)
                {
                    Quad q = lay.F[fi];
                    var map = m.Map[fi];
                    for (int i = 0; i < N; i++)
                        for (int j = 0; j < N; j++)
                        {
                            int t = m.Free[map[i, j]];
                            if (t < 0) continue;
                            double w = amt * q.A * q.B * colsum[i] * colsum[j];
                            sts.WeakRhs(3 * t, w * n.X); sts.WeakRhs(3 * t + 1, w * n.Y); sts.WeakRhs(3 * t + 2, w * n.Z);
                        }
                }
            }
            Lap("energy");

            // Three samples per control index along each edge. Boundary rows and inner glue rows
            // use their own sample sets.
            int samples = 3 * N;
            // Each sample sits in the middle of its share of the edge, with that share as weight.
            (double, double) BoundarySample(int i) => ((i + 0.5) / samples, 1.0 / samples);
            (double, double) GlueSample(int i) => ((i + 0.5) / samples, 1.0 / samples);
            var dirs = Enumerable.Range(0, samples).Select(BoundarySample).ToArray();
            var dirsI = Enumerable.Range(0, samples).Select(GlueSample).ToArray();

            // Extra samples are placed in the knot spans nearest both edge ends so the rows bind
            // more tightly there.
            if (RowsAtEnds > 0)
            {
                var extra = new List<(double, double)>(dirs);
                // These are the four-point Gauss–Legendre nodes on [-1, 1].
                double[] kw = { -0.8611363115940526, -0.3399810435848563, 0.3399810435848563, 0.8611363115940526 };
                for (int side = 0; side < 2; side++)
                    for (int k = 0; k < RowsAtEnds && 5 + k < N; k++)
                    {
                        // Spans from index 5 upward at the start and from N-1 downward at the end.
                        // Each node maps to the span midpoint plus half the width times the node,
                        // so the span [0.2, 0.3] gets about 0.207, 0.233, 0.267 and 0.293, each
                        // weighted 1/samples.
                        int s = side == 0 ? 5 + k : N - 1 - k;
                        double lo = m.Knots[s], hi = m.Knots[s + 1];
                        // Zero-width spans from repeated knots are skipped.
                        if (hi - lo < 1e-12) continue;
                        foreach (double node in kw)
                            extra.Add(((lo + hi) / 2 + (hi - lo) / 2 * node, 1.0 / samples));
                    }
                dirs = extra.ToArray();
            }

            for (int fi = 0; fi < lay.F.Count; fi++)
            {
                Quad q = lay.F[fi];
                var map = m.Map[fi];
                // A derivative stencil applied to the current points.
                Vec3 Combine(IEnumerable<(int ci, int ei, double c)> terms) =>
                    terms.Aggregate(new Vec3(0, 0, 0), (s, x) => s + m.Pos[map[x.ci, x.ei]] * x.c);
                for (int side = 0; side < 4; side++)
                {
                    Edge e = lay.E[q.E[side]];
                    if (!e.OnLoop) continue;
                    // This is the face width measured away from the side: B for sides 0 and 2, A
                    // for sides 1 and 3. The fallback curvature row divides by its square.
                    double across = (side % 2 == 0) ? q.B : q.A;

                    foreach (var dir in dirs)
                    {
                        double t = dir.Item1, wgt = dir.Item2;
                        // Rev flips the face-local parameter so that t runs in the edge's S0-to-S1
                        // direction.
                        double u = q.Rev[side] ? 1 - t : t;
                        double s0 = e.S0 + (e.S1 - e.S0) * u;
                        int segIdx;
                        AfsSample smp = loop.At(s0, out segIdx);
                        AfsSpan src = spans[segIdx];
                        // Only spans applying G1 or G2 and having a reference face get tangent
                        // rows here.
                        if (src.Applied != AfsContinuity.G1 && src.Applied != AfsContinuity.G2) continue;
                        if (!src.HasReference) continue;

                        Vec3 nRef = RefNormal(loop, src, smp, s0);
                        double kzone = 1;
                        foreach (var z in zones)
                        {
                            // This is the distance from s0 to the zone centre measured around the
                            // closed loop; the half-length shift picks the shorter way round.
                            // kzone keeps the smallest taper over all zones and stays 1 away from
                            // every zone.
                            double arc = Math.Abs(loop.Wrap(s0 - z.Item1 + loop.Length / 2) - loop.Length / 2);
                            kzone = Math.Min(kzone, Smooth(arc / ZoneOf(e, loop, z.Item2)));
                        }
                        if (build)
                        {
                            // G1 row: the first cross-boundary derivative dotted with the
                            // reference normal is asked to be zero, tapered by kzone.
                            var terms = Across(m, side, t, 1).Select(x =>
                                new Term(map[x.Item1, x.Item2], nRef * x.Item3)).ToList();
                            if (kzone > 0) Row(m, sts, terms, 0, WeightG1 * kzone * wgt);
                            // A second row on the same derivative, along the inward direction
                            // over the face width, is asked to equal src.Influence. It is not
                            // tapered by the zones.
                            var terms2 = Across(m, side, t, 1)
                                .Select(x => new Term(map[x.Item1, x.Item2],
                                    smp.Inward * (x.Item3 / across))).ToList();
                            Row(m, sts, terms2, src.Influence, WeightSpeed * lay.SpeedBoost * wgt);
                        }

                        // The G2 taper starts from the G1 one, so it can never exceed the G1 taper
                        // at the same sample.
                        double kzone2 = kzone;
                        foreach (var z in g2zones)
                        {
                            double arc = Math.Abs(loop.Wrap(s0 - z.Item1 + loop.Length / 2) - loop.Length / 2);
                            // Within G2ZoneHold of the zone width the argument is zero or
                            // negative, and it reaches 1 at the full width.
                            kzone2 = Math.Min(kzone2, Smooth((arc / ZoneOfG2(e, loop, z.Item2) - G2ZoneHold)
                                / Math.Max(1e-9, 1 - G2ZoneHold)));
                        }
                        // With G2EaseAtCorners set, each entry in lay.G2Ease tapers G2 further
                        // over its own width c.Item2.
                        if (G2EaseAtCorners)
                            foreach (var c in lay.G2Ease)
                            {
                                double arc = Math.Abs(loop.Wrap(s0 - c.Item1 + loop.Length / 2) - loop.Length / 2);
                                kzone2 = Math.Min(kzone2, Smooth(arc / c.Item2));
                            }
                        // Curvature rows read the previous shape's cross derivative, so they need
                        // prev, a sample with curvature and a positive taper. They always go into
                        // dyn.
                        if (src.Applied == AfsContinuity.G2 && smp.HasCurvature && prev != null && kzone2 > 0)
                        {
                            Vec3 cross = CrossDerivative(prev[fi], side, t);
                            double ct = cross.Dot(smp.Tangent), cu = cross.Dot(smp.Inward);
                            // pC is the quadratic form of smp.L, smp.M and smp.N evaluated on the
                            // cross derivative's tangent and inward components.
                            double pC = smp.L * ct * ct + 2 * smp.M * ct * cu + smp.N * cu * cu;
                            bool done = false;
                            if (G2RowAcross)
                            {
                                // Instead of using the raw cross derivative, this path fits the
                                // parameter direction whose image best matches the inward
                                // direction.
                                var cs = Mixed(m, side, t, 1, 0);
                                var ct2 = Mixed(m, side, t, 0, 1);
                                Vec3 cP = Combine(cs), cQ = Combine(ct2);
                                double cf = cP.Dot(cP), cg = cP.Dot(cQ), ch = cQ.Dot(cQ);
                                double pu = cP.Dot(smp.Inward), pv = cQ.Dot(smp.Inward);
                                // These are the normal equations of the fit cP·x1 + cQ·x2 ≈
                                // Inward. The relative det test rejects nearly parallel cP and cQ,
                                // and cf, ch > 0 rejects vanishing derivatives.
                                double det = cf * ch - cg * cg;
                                if (det > 1e-18 * cf * ch && cf > 0 && ch > 0)
                                {
                                    // Cramer's rule solves [cf cg; cg ch]·(x1, x2) = (pu, pv).
                                    double x1 = (pu * ch - pv * cg) / det, x2 = (cf * pv - cg * pu) / det;
                                    Vec3 cd = cP * x1 + cQ * x2;
                                    // nd is the squared length of the fitted direction cd.
                                    // Dividing the second derivative along (x1, x2) by nd gives a
                                    // curvature-like quantity along cd.
                                    double nd = cd.Dot(cd);
                                    if (nd > 1e-12)
                                    {
                                        // The row is (f_ss·x1² + 2·f_st·x1·x2 + f_tt·x2²)/nd
                                        // dotted with nRef, and it is asked to equal smp.N.
                                        var rowc = new List<Term>();
                                        foreach (var x in Mixed(m, side, t, 2, 0))
                                            rowc.Add(new Term(m.Map[fi][x.Item1, x.Item2],
                                                nRef * (x.Item3 * x1 * x1 / nd)));
                                        foreach (var x in Mixed(m, side, t, 1, 1))
                                            rowc.Add(new Term(m.Map[fi][x.Item1, x.Item2],
                                                nRef * (x.Item3 * 2 * x1 * x2 / nd)));
                                        foreach (var x in Mixed(m, side, t, 0, 2))
                                            rowc.Add(new Term(m.Map[fi][x.Item1, x.Item2],
                                                nRef * (x.Item3 * x2 * x2 / nd)));
                                        Row(m, dyn, rowc, smp.N, G2W * kzone2 * wgt);
                                        done = true;
                                        // what that row now asks at the current
                                        // points vs. the target it asks for.
                                        if (kzone2 >= 0.999)
                                        {
                                            // asked applies the row to the current positions in
                                            // m.Pos. The mismatch is kept as a percentage of
                                            // |smp.N|, floored at a tenth of |smp.L| and at 0.01.
                                            // Example: smp.N = 0.5 and asked = 0.49 give
                                            // 100·0.01/0.5 = 2. It is sampled only where the taper
                                            // is effectively full.
                                            double asked = 0;
                                            foreach (var tm in rowc) asked += tm.C.Dot(m.Pos[tm.G]);
                                            double scale = Math.Max(Math.Max(Math.Abs(smp.N),
                                                0.1 * Math.Abs(smp.L)), 0.01);
                                            m.G2Resid = Math.Max(m.G2Resid,
                                                100 * Math.Abs(asked - smp.N) / scale);
                                        }
                                    }
                                }
                            }
                            if (!done)
                            {
                                // This runs when G2RowAcross is off or the fit is degenerate. The
                                // second cross derivative against nRef is asked to equal pC
                                // divided by the squared face width across this side.
                                List<Term> rowb = Across(m, side, t, 2)
                                    .Select(x => new Term(map[x.Item1, x.Item2], nRef * x.Item3)).ToList();
                                Row(m, dyn, rowb, pC / (across * across), G2W * kzone2 * wgt);
                            }
                        }
                    }
                }
            }
            Lap("boundary rows");

            var glueEnds = new Dictionary<(Edge, bool), (int, double, double, double, double)>();
            // How the glue across an inner edge is held at one end: kind 0 leaves it alone (a free
            // vertex); at a fixed vertex where the loop runs on smoothly, kind 1 holds both faces'
            // cross scales at their corner speeds; where the loop turns there, kind 3 leaves the
            // end free. Then the two scales and the gain along the edge.
            (int, double, double, double) CornerAsk(Edge e, bool atStart)
            {
                if (glueEnds.TryGetValue((e, atStart), out var known)) return (known.Item1, known.Item2, known.Item3, known.Item4);
                var res = (0, 1.0, 1.0, 0.0);
                int vi = atStart ? e.A : e.B;
                var vx = lay.V[vi];
                if (vx.Fixed && !double.IsNaN(vx.S) && e.Faces.Count == 2)
                {
                    if (loop.TangentAt(vx.S, false).Dot(loop.TangentAt(vx.S, true)) < Math.Cos(AfsLook.SmoothDeg * Math.PI / 180))
                        res = (3, 1.0, 1.0, 0.0);
                    else
                    {
                        double SpeedOf((int face, int side) fs)
                        {
                            var q = lay.F[fs.face];
                            int corner = q.V[fs.side] == vi ? fs.side : (fs.side + 1) % 4;
                            return q.CornerSpeed[corner, fs.side % 2 == 0 ? 1 : 0];
                        }
                        double l = SpeedOf(e.Faces[0]), r = SpeedOf(e.Faces[1]);
                        if (l > 1e-12 && r > 1e-12) res = (1, 1 / l, 1 / r, 0.0);
                    }
                }
                glueEnds[(e, atStart)] = (res.Item1, res.Item2, res.Item3, res.Item4, 0.0);
                return res;
            }
            Lap("glue");
            foreach (var ed in lay.E)
            {
                Edge e = ed;
                // Only inner edges shared by exactly two faces and asking some continuity are
                // glued.
                if (e.Faces.Count != 2 || e.Across == AfsContinuity.G0) continue;
                // Edges for which MovesNow holds write into dyn on every call. The rest write into
                // the static system and are skipped while it comes from the cache.
                bool fix = MovesNow(e);
                if (!(build || fix)) continue;
                Sys into2 = fix ? dyn : sts;
                (int fL, int aL) = e.Faces[0];
                (int fR, int aR) = e.Faces[1];
                Quad qL = lay.F[fL], qR = lay.F[fR];

                foreach (var smp in dirsI)
                {
                    double tm = smp.Item1;
                    double w = smp.Item2;
                    double kz = 1;
                    // At a dipped end the glue fades out, with the argument at or below zero
                    // within CreaseHold of that end; a zero kz skips the sample.
                    if (e.DipA) kz = Math.Min(kz, Smooth((tm - CreaseHold) / (1 - CreaseHold)));
                    if (e.DipB) kz = Math.Min(kz, Smooth((1 - tm - CreaseHold) / (1 - CreaseHold)));
                    if (kz <= 0) continue;
                    // Each face may run the edge in its own direction, so Rev maps the shared tm
                    // to that face's parameter.
                    double tL = qL.Rev[aL] ? 1 - tm : tm;
                    double tR = qR.Rev[aR] ? 1 - tm : tm;
                    // bL and bR are the face widths across the edge at this sample, taken from
                    // Across with the widths at both edge ends.
                    double bL = qL.Across(aL, tL, EndWidth(qL, aL, false), EndWidth(qL, aL, true));
                    double bR = qR.Across(aR, tR, EndWidth(qR, aR, false), EndWidth(qR, aR, true));
                    // The geometric mean makes both sides use one width. Example: bL = 2 and bR =
                    // 8 both become 4.
                    if (EqualAcrossNow) bL = bR = Math.Sqrt(bL * bR);

                    // kz2 tapers near vertices in lay.Ev and near kinks. It weakens only the C2
                    // row, and only when the corner setup below is not clean.
                    double kz2 = 1;
                    if (lay.Ev.Contains(e.A)) kz2 = Math.Min(kz2, Smooth(tm / EvZone));
                    if (lay.Ev.Contains(e.B)) kz2 = Math.Min(kz2, Smooth((1 - tm) / EvZone));
                    if (lay.Kinks.Contains(e.A)) kz2 = Math.Min(kz2, Smooth(tm / KinkZone));
                    if (lay.Kinks.Contains(e.B)) kz2 = Math.Min(kz2, Smooth((1 - tm) / KinkZone));

                    double gEff = 0;
                    // By default the derivatives are scaled by 1/width. Corner asks replace these
                    // scales near each end.
                    double lAcl = 1 / bL, rAcl = 1 / bR;
                    {
                        foreach (bool startNow in new[] { true, false })
                        {
                            // s measures the distance from this end in units of GlueZoneNow. Kinds
                            // 0 and 3 leave the end alone.
                            double s = (startNow ? tm : 1 - tm) / GlueZoneNow;
                            var k = CornerAsk(e, startNow);
                            if (k.Item1 == 0 || k.Item1 == 3) continue;
                            double wk = s < 1 ? 1 - Smooth(s) : 0;
                            // Kind 1 holds the asked scales fully for s < 1 and fades back over 1
                            // ≤ s < 2. Other kinds fade over 0 ≤ s < 1 with wk. Example: s = 1.5
                            // gives tw = 1 - Smooth(0.5).
                            if (k.Item1 == 1)
                            {
                                double tw = s < 1 ? 1 : (s < 2 ? 1 - Smooth(s - 1) : 0);
                                lAcl = tw * k.Item2 + (1 - tw) * lAcl;
                                rAcl = tw * k.Item3 + (1 - tw) * rAcl;
                            }
                            else
                            {
                                lAcl = wk * k.Item2 + (1 - wk) * lAcl;
                                rAcl = wk * k.Item3 + (1 - wk) * rAcl;
                            }
                            // The along-edge gain is added from each end, positive from the start
                            // and negative from the end, and faded by wk for either kind.
                            gEff += (startNow ? 1 : -1) * k.Item4 * wk;
                        }
                    }

                    // G1 glue: the left cross derivative times lAcl plus the right cross
                    // derivative times rAcl is asked, as a vector, to vanish, so the two scaled
                    // derivatives must cancel.
                    var glCon = Across(m, aL, tL, 1)
                        .Select(x => (m.Map[fL][x.Item1, x.Item2], lAcl * x.Item3))
                        .Concat(Across(m, aR, tR, 1)
                            .Select(x => (m.Map[fR][x.Item1, x.Item2], rAcl * x.Item3))).ToList();
                    if (gEff != 0)
                    {
                        // The along-edge derivative is taken on the left face, with its sign
                        // flipped when that face runs the edge backwards.
                        int sgn = qL.Rev[aL] ? -1 : 1;
                        glCon.AddRange(Mixed(m, aL, tL, 1, 0).Select(x => (m.Map[fL][x.Item1, x.Item2], sgn * gEff * x.Item3)));
                    }
                    VectorRow(m, into2, glCon, WeightG1 * kz * w);

                    // clean holds only when every non-sharp kink end asks kind 2 with positive
                    // gain and scales within GlueC2Lean of each other. Example: scales 0.4 and 1
                    // with GlueC2Lean 0.5 are not clean.
                    bool clean = true;
                    foreach (bool s in new[] { true, false })
                    {
                        if (!lay.Kinks.Contains(s ? e.A : e.B)) continue;
                        var k = CornerAsk(e, s);
                        if (k.Item1 == 3) continue; // sharp is free
                        if (k.Item1 != 2 || k.Item4 <= 0) { clean = false; continue; }
                        if (Math.Min(k.Item2, k.Item3) < GlueC2Lean * Math.Max(k.Item2, k.Item3)) clean = false;
                    }
                    double kz2c = kz;
                    // Clean ends keep C2 out to GlueC2Corner from a non-sharp kink and then taper
                    // over GlueC2Zone. Otherwise the kz2 taper is multiplied in.
                    if (clean)
                    {
                        if (lay.Ev.Contains(e.A)) kz2c = Math.Min(kz2c, Smooth(tm / GlueC2Zone));
                        if (lay.Ev.Contains(e.B)) kz2c = Math.Min(kz2c, Smooth((1 - tm) / GlueC2Zone));
                        if (lay.Kinks.Contains(e.A) && CornerAsk(e, true).Item1 != 3)
                            kz2c = Math.Min(kz2c, Smooth((tm - GlueC2Corner) / GlueC2Zone));
                        if (lay.Kinks.Contains(e.B) && CornerAsk(e, false).Item1 != 3)
                            kz2c = Math.Min(kz2c, Smooth((1 - tm - GlueC2Corner) / GlueC2Zone));
                    }
                    else
                        kz2c *= kz2;
                    // Seam vertices cut C2 near them in both cases.
                    if (lay.SeamVerts.Contains(e.A)) kz2c = Math.Min(kz2c, Smooth(tm / C2Zone));
                    if (lay.SeamVerts.Contains(e.B)) kz2c = Math.Min(kz2c, Smooth((1 - tm) / C2Zone));
                    if (e.Across == AfsContinuity.G2 && kz2c > 0)
                    {
                        double bb = (bL + bR) / 2;
                        // Clean ends reuse the squared corner scales and other ends use 1/b². The
                        // row asks the sum of the two scaled second cross derivatives to vanish.
                        double cL = clean ? lAcl * lAcl : 1 / (bL * bL), cR = clean ? rAcl * rAcl : 1 / (bR * bR);
                        var c2 = Across(m, aL, tL, 2).Select(x => (m.Map[fL][x.Item1, x.Item2], cL * x.Item3)).ToList();
                        c2.AddRange(Across(m, aR, tR, 2).Select(x => (m.Map[fR][x.Item1, x.Item2], cR * x.Item3)));
                        // With a clean corner and along-edge gain, the right face also contributes
                        // its mixed and along-edge second derivatives.
                        if (clean && gEff != 0)
                        {
                            int sR = qR.Rev[aR] ? -1 : 1;
                            c2.AddRange(Mixed(m, aR, tR, 1, 1).Select(x => (m.Map[fR][x.Item1, x.Item2], sR * gEff * x.Item3)));
                            c2.AddRange(Mixed(m, aR, tR, 2, 0).Select(x => (m.Map[fR][x.Item1, x.Item2], gEff * gEff * x.Item3)));
                        }
                        VectorRow(m, into2, c2, WeightC2Now * kz2c * w);
                    }
                }
            }
            Lap("inner C1 C2");

            // an inner edge leaving a fixed loop vertex stays in the plane of
            // the two loop tangents meeting there.
            if (build && LeaveInPlane)
            {
                // Rows are scaled by 5 over Knots[6], with the divisor floored away from zero.
                double scale = 5 / Math.Max(1e-12, m.Knots[6]);
                for (int ei = 0; ei < lay.E.Count; ei++)
                {
                    Edge ie = lay.E[ei];
                    // Only inner edges without a Path qualify, and N must be at least 4.
                    if (ie.OnLoop || ie.Path != null || N < 4) continue;
                    foreach (bool atA in new[] { true, false })
                    {
                        int vi = atA ? ie.A : ie.B;
                        var vx = lay.V[vi];
                        // The vertex must be fixed, have a valid loop position S, and have that S
                        // listed in lay.InPlane within 1e-9.
                        if (!vx.Fixed || double.IsNaN(vx.S) || !lay.InPlane.Any(s => Math.Abs(s - vx.S) < 1e-9)) continue;
                        Vec3 tIn = loop.TangentAt(vx.S, false);
                        // The plane normal is the cross product of the incoming and outgoing loop
                        // tangents. Nearly parallel tangents give no usable plane, and that end is
                        // skipped.
                        Vec3 nc = tIn.Cross(loop.TangentAt(vx.S, true));
                        if (nc.Length < 0.0017) continue;
                        Vec3 nd = nc.Normalized() * scale;
                        // gi is the edge's first point at end A, or the point N-3 past it at end
                        // B. The row asks (gi - pi)·nd = 0, so the step off the vertex lies in the
                        // plane.
                        int gi = m.EdgeFirst[ei] + (atA ? 0 : N - 3);
                        int pi = m.VertexPoint[vi];
                        Row(m, sts, new List<Term> { new Term(gi, nd), new Term(pi, -nd) }, 0, WeightG1);
                    }
                }
            }

            // pull the patch interiors onto the reference shape.
            if (prev != null && m.ShapeP != null)
            {
                int ng = ShapeGrid;
                // Dividing by ng² keeps the total pull near ShapePull as the grid gets finer.
                double pull = ShapePull / (ng * ng);
                for (int fi = 0; fi < lay.F.Count; fi++)
                {
                    Quad f = lay.F[fi];
                    for (int i = 1; i < ng; i++)
                        for (int j = 1; j < ng; j++)
                        {
                            double u = (double)i / ng, v = (double)j / ng;
                            double near = 1;
                            for (int k = 0; k < 4; k++)
                            {
                                if (!lay.E[f.E[k]].OnLoop) continue;
                                // Each side k maps to a parameter distance: 0 → v, 1 → 1-u, 2 →
                                // 1-v, 3 → u. near is the distance to the nearest side on the
                                // loop, and 1 when no side lies on it.
                                double d = (k == 2) ? 1 - v : (k == 1) ? 1 - u : (k == 0) ? v : u;
                                near = Math.Min(near, d);
                            }
                            double wt = Smooth(near / ShapeFade);
                            for (int c = 0; c < 4; c++)
                            {
                                // Corners c = 0..3 sit at (0,0), (1,0), (1,1) and (0,1). The pull
                                // also fades within EvZone of any corner vertex in lay.Ev.
                                if (!lay.Ev.Contains(f.V[c])) continue;
                                double cx = (c == 1 || c == 2) ? 1 : 0;
                                double cy = (c >= 2) ? 1 : 0;
                                wt = Math.Min(wt, Smooth(Math.Sqrt((u - cx) * (u - cx) + (v - cy) * (v - cy)) / EvZone));
                            }
                            if (wt <= 0) continue;
                            // The target is the previous surface point projected by OntoShape. The
                            // row holds the 6×6 tensor basis products at (u, v), with zero
                            // products dropped.
                            Vec3 at = prev[fi].Point(u, v);
                            Vec3 onto = OntoShape(m, at);
                            var ba = Basis(m.Knots, N, u, 0); int ia = ba.Item1; double[,] A = ba.Item2;
                            var bb = Basis(m.Knots, N, v, 0); int ib = bb.Item1; double[,] B = bb.Item2;
                            var trow = new List<(int, double)>();
                            for (int a = 0; a <= 5; a++) for (int b = 0; b <= 5; b++)
                            {
                                double mg = A[0, a] * B[0, b];
                                if (mg != 0) trow.Add((m.Map[fi][ia + a, ib + b], mg));
                            }
                            TargetRow(m, dyn, trow, onto, pull * wt);
                        }
                }
            }

            if (StarGuideNow && prev != null && lay.Ev.Count > 0)
            {
                // For each vertex in lay.Ev, a height polynomial is fitted over its tangent plane
                // to the previous surfaces around it, and nearby points are pulled onto that fit.
                int gr = StarGuideGrid, gd = StarGuideDegree;
                foreach (int ev in lay.Ev)
                {
                    // the normal the point shares, averaged over the faces at it.
                    Vec3 org = new Vec3(0, 0, 0), nor = new Vec3(0, 0, 0);
                    List<(int fi, double x, double y, Vec3 at, double f)> gs
                        = new List<(int, double, double, Vec3, double)>();
                    int nf = 0;
                    for (int fi0 = 0; fi0 < lay.F.Count; fi0++)
                    {
                        Quad q0 = lay.F[fi0];
                        for (int ci = 0; ci < 4; ci++)
                        {
                            if (q0.V[ci] != ev) continue;
                            double cx = (ci == 1 || ci == 2) ? 1 : 0;
                            double cy = (ci >= 2) ? 1 : 0;
                            // Normals are sampled just inside the corner, and each is flipped to
                            // agree with the running sum before it is added.
                            Vec3 n0 = prev[fi0].Normal(cx == 0 ? 0.0001 : 0.9999, cy == 0 ? 0.0001 : 0.9999);
                            if (nf > 0 && n0.Dot(nor) < 0) n0 *= -1; // the surface has no sense
                            nor += n0;
                            org += prev[fi0].Point(cx, cy);
                            nf++;
                            // Grid samples reach StarGuideReachNow into the face from the corner,
                            // mirrored by cx and cy. f = max(u, v)/reach runs from 0 near the
                            // vertex to 1 at the far grid edge.
                            for (int a = 0; a <= gr; a++)
                                for (int b = 0; b <= gr; b++)
                                {
                                    if (a == 0 && b == 0) continue;
                                    double u = StarGuideReachNow * a / gr, v = StarGuideReachNow * b / gr;
                                    double uu = (cx == 0) ? u : 1 - u, vv = (cy == 0) ? v : 1 - v;
                                    gs.Add((fi0, uu, vv, prev[fi0].Point(uu, vv), Math.Max(u, v) / StarGuideReachNow));
                                }
                        }
                    }
                    // At least three faces and four samples per monomial are needed. Example: gd =
                    // 3 gives K = 10, so 40 samples are required.
                    if (nf < 3 || gs.Count < 4 * (gd + 1) * (gd + 2) / 2) continue;
                    org *= (1d / nf);
                    nor = nor.Normalized();
                    // a plane basis at the point, then the graph over it.
                    Vec3 t1 = Math.Abs(nor.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
                    Vec3 p = t1 - nor * t1.Dot(nor);
                    t1 = p.Normalized();
                    Vec3 t2 = nor.Cross(t1);
                    // L rescales plane coordinates and heights to about unit size, which keeps the
                    // normal equations balanced.
                    double L = gs.Max(g => (g.at - org).Length);
                    if (L <= 0) continue;
                    var mono = new List<(int, int)>();
                    // The monomials are u^a·v^b with a + b ≤ gd. Only their count is used here,
                    // and Monomials supplies the values.
                    for (int a = 0; a <= gd; a++)
                        for (int b = 0; a + b <= gd; b++) mono.Add((a, b));
                    int K = mono.Count;
                    double[] Monomials(double u, double v) => mono.Select(ab => Math.Pow(u, ab.Item1) * Math.Pow(v, ab.Item2)).ToArray();
                    var AtA = new double[K, K]; var Atb = new double[K];
                    // This is a least-squares fit of the height h over (u, v); AtA and Atb
                    // accumulate its normal equations.
                    foreach (var g in gs)
                    {
                        Vec3 d = g.at - org;
                        double u = d.Dot(t1) / L, v = d.Dot(t2) / L, h = d.Dot(nor) / L;
                        var mnd = Monomials(u, v);
                        for (int i = 0; i < K; i++)
                        {
                            Atb[i] += mnd[i] * h;
                            for (int j = 0; j < K; j++) AtA[i, j] += mnd[i] * mnd[j];
                        }
                    }
                    var cf = SolveDense(AtA, Atb);
                    if (cf == null) continue;
                    // The per-sample weight is divided by gr².
                    double w = StarGuideWeightNow / (gr * gr);
                    // the worst residual the guide leaves, on its own points.
                    double resid = 0;
                    foreach (var g in gs)
                    {
                        // Samples get full weight for f ≤ 0.6, fading to zero at f = 1.
                        double kz = g.f <= 0.6 ? 1 : 1 - Smooth((g.f - 0.6) / 0.4);
                        if (kz <= 0) continue;
                        Vec3 d = g.at - org;
                        double u = d.Dot(t1) / L, v = d.Dot(t2) / L;
                        var mnd = Monomials(u, v);
                        double h = 0;
                        for (int i = 0; i < K; i++) h += cf[i] * mnd[i];
                        // The target keeps the sample's in-plane position and replaces its height
                        // with the fitted one. resid tracks the largest height change.
                        Vec3 tgt = org + t1 * (u * L) + t2 * (v * L) + nor * (h * L);
                        resid = Math.Max(resid, Math.Abs(d.Dot(nor) - h * L));
                        var ba = Basis(m.Knots, N, g.x, 0); int ia = ba.Item1; double[,] A = ba.Item2;
                        var bb = Basis(m.Knots, N, g.y, 0); int ib = bb.Item1; double[,] B = bb.Item2;
                        var trow = new List<(int, double)>();
                        for (int a = 0; a <= 5; a++) for (int b = 0; b <= 5; b++)
                        { double m0 = A[0, a] * B[0, b]; if (m0 != 0) trow.Add((m.Map[g.fi][ia + a, ib + b], m0)); }
                        TargetRow(m, dyn, trow, tgt, w * kz);
                    }
                    // StarGuideOff keeps the largest residual across all guided vertices and
                    // calls.
                    StarGuideOff = Math.Max(StarGuideOff, resid);
                }
            }
            // flow: every interior point pulled to the Coons blend of its
            // patch's boundary curves.
            if (_flow && lay.Ev.Count == 0)
            {
                // Flow runs only when lay.Ev is empty. Boundary curves come from FlowSamples when
                // FlowSidesGiven holds, and from the previous surface otherwise.
                bool given = FlowSidesGiven(m, lay);
                if (prev != null || given)
                {
                    int N2 = FlowGrid;
                    double amt = FlowPull / (N2 * N2);
                    for (int fi = 0; fi < lay.F.Count; fi++)
                    {
                        // piece copies fi so that each lambda captures this face's index rather
                        // than the shared loop variable.
                        int piece = fi;
                        Func<double, double, Vec3> A = given ? (Func<double, double, Vec3>)(
                            (u, v) => PointOf(m, piece, u, v)) : (u, v) => prev[piece].Point(u, v);
                        var pA = A(0, 0); var pB = A(1, 0); var pC = A(0, 1); var pD = A(1, 1);
                        for (int i = 1; i < N2; i++)
                            for (int j = 1; j < N2; j++)
                            {
                                double u = (double)i / N2, v = (double)j / N2;
                                var f = lay.F[fi];
                                double near = 1;
                                for (int k = 0; k < 4; k++)
                                {
                                    if (!lay.E[f.E[k]].OnLoop) continue;
                                    double d = (k == 2) ? 1 - v : (k == 1) ? 1 - u : (k == 0) ? v : u;
                                    near = Math.Min(near, d);
                                }
                                // A FlowFade of zero turns the fade off.
                                double wt = FlowFade > 0 ? Smooth(near / FlowFade) : 1;
                                if (wt <= 0) continue;
                                // This is the Coons blend: two ruled blends minus the bilinear
                                // corner blend. At u = v = 0.5 it is half the sum of the four side
                                // midpoints minus a quarter of the four corners.
                                var pt = A(u, 0) * (1 - v) + A(u, 1) * v
                                    + A(0, v) * (1 - u) + A(1, v) * u
                                    - (pA * ((1 - u) * (1 - v)) + pB * (u * (1 - v)) + pC * ((1 - u) * v) + pD * (u * v));
                                var ba = Basis(m.Knots, N, u, 0); int ia = ba.Item1; double[,] A2 = ba.Item2;
                                var bb = Basis(m.Knots, N, v, 0); int ib = bb.Item1; double[,] B = bb.Item2;
                                var trow = new List<(int, double)>();
                                for (int a = 0; a <= 5; a++) for (int b = 0; b <= 5; b++)
                                {
                                    double mg = A2[0, a] * B[0, b];
                                    if (mg != 0) trow.Add((m.Map[piece][ia + a, ib + b], mg));
                                }
                                TargetRow(m, dyn, trow, pt, amt * wt);
                            }
                    }
                }
            }
            // two-sided surfaces: both patches of a strip pulled onto one
            // blended target. Runs only while the static rows are built.
            if (StripPull > 0 && lay.TwoSided && lay.Strips.Count > 0 && build)
            {
                // Strip pulls reuse FlowGrid, and the per-point weight is divided by its square.
                int N2 = FlowGrid;
                double amt = StripPull / (N2 * N2);
                foreach (var ss in lay.Strips)
                {
                    int fa = ss.Item1, fb = ss.Item2;
                    // The strip's near side is fa's side 0 and its far side fb's side 2; across,
                    // fa runs from the near side to the middle and fb from there to the far side.
                    Vec3 StripNear(double lon) => PointOf(m, fa, lon, 0);
                    Vec3 StripFar(double lon) => PointOf(m, fb, lon, 1);
                    Vec3 Across2(double lon, double s) => s < 0.5 ? PointOf(m, fa, lon, 2 * s) : PointOf(m, fb, lon, 2 * s - 1);
                    Vec3 c00 = StripNear(0), c10 = StripNear(1);
                    Vec3 c01 = StripFar(0), c11 = StripFar(1);
                    // The Coons blend of the strip's four sides.
                    Vec3 StripPoint(double lon, double s) =>
                        StripNear(lon) * (1 - s) + StripFar(lon) * s + Across2(0, s) * (1 - lon) + Across2(1, s) * lon
                        - (c00 * ((1 - lon) * (1 - s)) + c10 * (lon * (1 - s)) + c01 * ((1 - lon) * s) + c11 * (lon * s));
                    // Face fa covers the first half of the strip's cross direction and fb the
                    // second. side2 = (lat + la)/2 maps la in (0, 1) to (0, 0.5) or (0.5, 1).
                    foreach (var side in new[] { (fa, 0), (fb, 1) })
                    {
                        int piece = side.Item1;
                        int lat = side.Item2;
                        for (int i = 1; i < N2; i++)
                            for (int j = 1; j < N2; j++)
                            {
                                double lon = (double)i / N2, la = (double)j / N2;
                                double side2 = 0.5 * (lat + la);
                                // near is twice the distance to the nearer strip edge and is 1 at
                                // the middle. Example: la = 0.5 on fb gives side2 = 0.75 and near
                                // = 0.5.
                                double near = Math.Min(side2, 1 - side2) * 2;
                                double wt = StripFade > 0 ? Smooth(near / StripFade) : 1;
                                if (wt <= 0) continue;
                                var ba = Basis(m.Knots, N, lon, 0); int ia = ba.Item1; double[,] A = ba.Item2;
                                var bb = Basis(m.Knots, N, la, 0); int ib = bb.Item1; double[,] B = bb.Item2;
                                var trow = new List<(int, double)>();
                                for (int a = 0; a <= 5; a++) for (int b = 0; b <= 5; b++)
                                {
                                    double mg = A[0, a] * B[0, b];
                                    if (mg != 0) trow.Add((m.Map[piece][ia + a, ib + b], mg));
                                }
                                TargetRow(m, sts, trow, StripPoint(lon, side2), amt * wt);
                            }
                    }
                }
            }

            // each edge at a guided point is held flat against the point's own
            // normal: the average of the surface normals around it, in one
            // common orientation.
            if (prev != null) foreach (int ep in lay.Ev)
                {
                    // pn sums the corner normals, flipping each to agree with the running sum. A
                    // near-zero sum from cancelling normals skips the vertex.
                    Vec3 pn = new Vec3(0, 0, 0);
                    for (int fi = 0; fi < lay.F.Count; fi++)
                        for (int c = 0; c < 4; c++) if (lay.F[fi].V[c] == ep)
                            {
                                double px = (c == 1 || c == 2) ? 0.9999 : 0.0001, py = (c >= 2) ? 0.9999 : 0.0001;
                                Vec3 n0 = prev[fi].Normal(px, py);
                                pn += pn.Length > 0 && n0.Dot(pn) < 0 ? -n0 : n0;
                            }
                    if (pn.Length < 1e-12) continue;
                    pn = pn.Normalized();
                    for (int ei = 0; ei < lay.E.Count; ei++)
                    {
                        Edge ef = lay.E[ei];
                        if (ef.A != ep && ef.B != ep) continue;
                        int vi = m.VertexPoint[ep];
                        // gi is the edge point next to ep. The row asks (gi - vertex)·pn = 0,
                        // divided by cur so it is measured in units of the edge's chord spacing.
                        // Example: an edge 10 long with N = 11 gives cur = 1.
                        int gi = m.EdgeFirst[ei] + (ef.A == ep ? 0 : N - 3);
                        const double eps = 1e-9;
                        Vec3 d = lay.V[ef.A].P - lay.V[ef.B].P;
                        double cur = Math.Max(eps, d.Length / (N - 1));
                        // These rows go into dyn on every call, since pn comes from prev.
                        Row(m, dyn, new List<Term> { new Term(gi, pn * (1 / cur)), new Term(vi, pn * (-1 / cur)) }, 0, WeightG1 * EvPlaneWeight);
                    }
                }
            Lap("rest");
            // Only a freshly built static system is stored in the cache.
            if (build && cache) m.Static = sts;
            // With caching on, the dynamic rows are merged into a copy of m.Static, not into
            // m.Static itself.
            Sys final = cache ? m.Static.Copy() : sts;
            final.Take(dyn);
            // This call's time since _mark is added to the running assemble total.
            Times["assemble"] = (Times.TryGetValue("assemble", out var nrm) ? nrm : 0) + Clock.Elapsed.TotalSeconds - _mark;
            return final;
        }
    }
}
