/*
 * Builds one sparse least-squares system over the control points of every face, then returns it.
 * The rows are added in a fixed order: a bending-energy block for each face, rows on the boundary
 * loop, rows across shared interior edges, and then optional plane, shape, flow and corner-plane
 * rows. Free unknowns have three slots each in the system, 3*row+d for d = 0, 1, 2. Fixed points
 * are moved to the right-hand side. The method writes shared state: m.G2Resid records the worst
 * full-strength curvature mismatch, and Times["assemble"] accumulates the time measured from
 * _mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static partial class FillNet
    {
        /// <summary>
        /// prev holds the previous surface of each face and may be null; every row that evaluates
        /// prev is skipped in that case. M[0], M[1] and M[2] are paired in the bending block the
        /// way the zero-, first- and second-derivative products of the basis are paired in a
        /// thin-plate energy.
        /// </summary>
        private static Sys Assemble(Model m, Layout lay, LoopData loop, List<FillSpan> spans, List<(double, double)> zones, List<(double, double)> g2zones, double[][,] M, NurbsSurface[] prev)
        {
            _mark = Clock.Elapsed.TotalSeconds;
            int n = m.N;
            var sys = new Sys(m.Unknowns);

            // Bending energy of every face, weighted by the face's side lengths.
            for (int fi = 0; fi < lay.F.Count; fi++)
            {
                Quad q = lay.F[fi];
                int[,] map = m.Map[fi];
                double sa = q.A;
                double sb = q.B;
                // Face parameters run over [0,1], but the face spans sa by sb in length. So a
                // second u-derivative scales by 1/sa², its square by 1/sa⁴, and the area factor
                // sa*sb turns that into sb/sa³. For example, sa=2 and sb=1 give wuu=1/8, wuv=1 and
                // wvv=2.
                double wuu = sb / (sa * sa * sa);
                double wuv = 2.0 / (sa * sb);
                double wvv = sa / (sb * sb * sb);
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        // map turns a face-local (i,j) into a global point index. m.Free gives
                        // that point's unknown row, or a negative value when the point is fixed.
                        int g = map[i, j];
                        int row = m.Free[g];
                        if (row < 0) continue;
                        // Only indices within 5 of each other are visited, which matches the six
                        // nonzero basis functions per span used by Basis further down; products
                        // outside this band are treated as zero.
                        for (int k = Math.Max(0, i - 5); k <= Math.Min(n - 1, i + 5); k++)
                        {
                            for (int l = Math.Max(0, j - 5); l <= Math.Min(n - 1, j + 5); l++)
                            {
                                double v = wuu * M[2][i, k] * M[0][j, l] + wuv * M[1][i, k] * M[1][j, l] + wvv * M[0][i, k] * M[2][j, l];
                                if (v == 0.0) continue;
                                int h = map[k, l];
                                int col = m.Free[h];
                                // A fixed neighbour contributes a known amount, so it is
                                // subtracted from the right-hand side of all three coordinates
                                // instead of getting a matrix entry.
                                if (col < 0)
                                {
                                    Vec3 fixedPos = m.Pos[h];
                                    sys.B[3 * row] -= v * fixedPos.X;
                                    sys.B[3 * row + 1] -= v * fixedPos.Y;
                                    sys.B[3 * row + 2] -= v * fixedPos.Z;
                                }
                                else if (col <= row)
                                {
                                    // Only col <= row is added, so each off-diagonal pair is
                                    // recorded once. The same coefficient is used for x, y and z
                                    // because the energy does not mix coordinates.
                                    for (int d = 0; d < 3; d++)
                                        sys.Add(3 * row + d, 3 * col + d, v);
                                }
                            }
                        }
                    }
                }
            }

            // The sample count grows with n; for example n=10 gives 30 samples on each boundary
            // edge and on each seam. Every sample is a (parameter, weight) pair.
            int samples = 3 * n;
            (double, double)[] edgeSamples = Enumerable.Range(0, samples).Select(i => LoopSample(i, samples)).ToArray();
            (double, double)[] seamSamples = Enumerable.Range(0, samples).Select(i => SeamSample(i, samples)).ToArray();

            // Extra Gauss points in the end spans of each boundary edge.
            if (RowsAtEnds > 0)
            {
                // The end-span points are appended after the regular samples. Each one gets the
                // flat weight 1/samples rather than a Gauss weight.
                var withEnds = new List<(double, double)>(edgeSamples);
                double[] gauss = { -0.8611363115940526, -0.3399810435848563, 0.3399810435848563, 0.8611363115940526 };
                for (int end = 0; end < 2; end++)
                {
                    // The condition 5+r < n keeps the span index inside the knot vector when n is
                    // small.
                    for (int r = 0; r < RowsAtEnds && 5 + r < n; r++)
                    {
                        // At the start the spans are counted up from index 5, and at the end they
                        // are counted down from n-1. For example, RowsAtEnds=2 and n=12 give spans
                        // 5 and 6, then 11 and 10.
                        int span = end == 0 ? 5 + r : n - 1 - r;
                        double k0 = m.Knots[span];
                        double k1 = m.Knots[span + 1];
                        // Zero-length spans (repeated knots) are skipped because the nodes would
                        // collapse onto one parameter.
                        if (k1 - k0 < 1e-12) continue;
                        foreach (double gp in gauss)
                            withEnds.Add(((k0 + k1) / 2.0 + (k1 - k0) / 2.0 * gp, 1.0 / samples));
                    }
                }
                edgeSamples = withEnds.ToArray();
            }

            // Tangency and curvature rows along the boundary loop.
            for (int fi = 0; fi < lay.F.Count; fi++)
            {
                Quad q = lay.F[fi];
                int[,] map = m.Map[fi];

                // Eval sums the current positions in m.Pos, weighted by the term coefficients,
                // through this face's map. It evaluates a derivative stencil on the surface as it
                // stands now, not on prev.
                Vec3 Eval(List<(int, int, double)> terms)
                {
                    var sum = new Vec3(0.0, 0.0, 0.0);
                    foreach (var term in terms)
                        sum += m.Pos[map[term.Item1, term.Item2]] * term.Item3;
                    return sum;
                }

                for (int side = 0; side < 4; side++)
                {
                    Edge edge = lay.E[q.E[side]];
                    if (!edge.OnLoop) continue;
                    // across is the face's length perpendicular to this side. It converts
                    // parameter derivatives across the side into derivatives per unit length.
                    double across = side % 2 == 0 ? q.B : q.A;
                    foreach (var (t, w) in edgeSamples)
                    {
                        // A reversed side runs against the edge, so its parameter is flipped. This
                        // makes s run from S0 to S1 along the loop for every face.
                        double te = q.Rev[side] ? 1.0 - t : t;
                        double s = edge.S0 + (edge.S1 - edge.S0) * te;
                        var smp = loop.At(s, out int si);
                        FillSpan span = spans[si];
                        // Only spans set to G1 or G2 that also have a reference surface get
                        // tangency, speed or curvature rows.
                        if (span.Applied != FillContinuity.G1 && span.Applied != FillContinuity.G2) continue;
                        if (!span.HasReference) continue;

                        Vec3 nRef = RefNormal(loop, span, smp, s);
                        double g1 = 1.0;
                        foreach (var z in zones)
                        {
                            // Assuming Wrap reduces into one loop length, this is the shorter
                            // distance round the closed loop. For example, Length 10, s=9.5 and a
                            // centre at 0.5 give Wrap(14)=4, so the distance is |4-5|=1.
                            double dist = Math.Abs(loop.Wrap(s - z.Item1 + loop.Length / 2.0) - loop.Length / 2.0);
                            // Math.Min means the nearest zone decides how much the tangency row is
                            // weakened.
                            g1 = Math.Min(g1, Smooth(dist / ZoneOf(edge, loop, z.Item2)));
                        }

                        // Each term's coefficient is nRef scaled by the derivative stencil, so the
                        // row asks the across-derivative to have zero component along the
                        // reference normal, which keeps it tangent to the reference.
                        List<Term> g1Terms = Across(m, side, t, 1).Select(x => new Term(map[x.Item1, x.Item2], nRef * x.Item3)).ToList();
                        if (g1 > 0.0)
                            Row(m, sys, g1Terms, 0.0, WeightG1 * g1 * w);

                        // The speed row is not gated by g1. Its target span.Influence is the
                        // inward component of the across-derivative per unit length, which sets
                        // how fast the fill leaves the boundary.
                        List<Term> speedTerms = Across(m, side, t, 1).Select(x => new Term(map[x.Item1, x.Item2], smp.Inward * (x.Item3 / across))).ToList();
                        Row(m, sys, speedTerms, span.Influence, WeightSpeed * lay.SpeedBoost * w);

                        // g2 starts at g1, so curvature matching is never stronger than tangency
                        // matching at the same sample.
                        double g2 = g1;
                        foreach (var z in g2zones)
                        {
                            double dist = Math.Abs(loop.Wrap(s - z.Item1 + loop.Length / 2.0) - loop.Length / 2.0);
                            double zone = ZoneOfG2(edge, loop, z.Item2);
                            // Below a fraction G2ZoneHold of the zone radius, the argument is not
                            // positive. Above it, the ramp is rescaled over the rest of the zone.
                            // For example, a hold of 0.5 at dist/zone=0.75 gives 0.25/0.5=0.5.
                            // Math.Max guards against a hold of 1.
                            g2 = Math.Min(g2, Smooth((dist / zone - G2ZoneHold) / Math.Max(1e-09, 1.0 - G2ZoneHold)));
                        }
                        if (G2EaseAtCorners)
                        {
                            foreach (var z in lay.G2Ease)
                            {
                                double dist = Math.Abs(loop.Wrap(s - z.Item1 + loop.Length / 2.0) - loop.Length / 2.0);
                                g2 = Math.Min(g2, Smooth(dist / z.Item2));
                            }
                        }

                        // Curvature rows need a G2 span, curvature data at the sample, previous
                        // surfaces and a positive g2.
                        if (span.Applied != FillContinuity.G2 || !smp.HasCurvature || prev == null || g2 <= 0.0) continue;

                        Vec3 cross = CrossDerivative(prev[fi], side, t);
                        double ct = cross.Dot(smp.Tangent);
                        double ci = cross.Dot(smp.Inward);
                        double normalCurv = smp.L * ct * ct + 2.0 * smp.M * ct * ci + smp.N * ci * ci;
                        bool done = false;

                        if (G2RowAcross)
                        {
                            Vec3 du = Eval(Mixed(m, side, t, 1, 0));
                            Vec3 dv = Eval(Mixed(m, side, t, 0, 1));
                            double uu = du.Dot(du);
                            double uv = du.Dot(dv);
                            double vv = dv.Dot(dv);
                            double iu = du.Dot(smp.Inward);
                            double iv = dv.Dot(smp.Inward);
                            // This solves the 2×2 Gram system for ka and kb, so that ka·du + kb·dv
                            // is the least-squares projection of Inward onto the span of du and
                            // dv. The relative determinant test skips samples where du and dv are
                            // nearly parallel.
                            double det = uu * vv - uv * uv;
                            if (det > 1e-18 * uu * vv && uu > 0.0 && vv > 0.0)
                            {
                                double ka = (iu * vv - iv * uv) / det;
                                double kb = (uu * iv - uv * iu) / det;
                                Vec3 dir = du * ka + dv * kb;
                                double len2 = dir.Dot(dir);
                                if (len2 > 1e-12)
                                {
                                    // The row takes the second derivative along dir, which is
                                    // ka²Xuu + 2·ka·kb·Xuv + kb²Xvv, dots it with nRef, divides by
                                    // |dir|², and asks the result to equal smp.N, the
                                    // inward-inward curvature of the reference.
                                    var terms = new List<Term>();
                                    foreach (var e in Mixed(m, side, t, 2, 0))
                                        terms.Add(new Term(map[e.Item1, e.Item2], nRef * (e.Item3 * ka * ka / len2)));
                                    foreach (var e in Mixed(m, side, t, 1, 1))
                                        terms.Add(new Term(map[e.Item1, e.Item2], nRef * (e.Item3 * 2.0 * ka * kb / len2)));
                                    foreach (var e in Mixed(m, side, t, 0, 2))
                                        terms.Add(new Term(map[e.Item1, e.Item2], nRef * (e.Item3 * kb * kb / len2)));
                                    Row(m, sys, terms, smp.N, G2W * g2 * w);
                                    done = true;

                                    // The residual is recorded only where g2 is essentially at
                                    // full strength, so faded samples do not inflate it.
                                    if (g2 >= 0.999)
                                    {
                                        double got = 0.0;
                                        foreach (Term term in terms)
                                            got += term.C.Dot(m.Pos[term.G]);
                                        // The scale has floors at 0.1|L| and 0.01. For example,
                                        // N=0.002, L=0.5 and a mismatch of 0.001 give scale 0.05
                                        // and a residual of 100·0.001/0.05 = 2. m.G2Resid keeps
                                        // the largest value over all samples.
                                        double scale = Math.Max(Math.Max(Math.Abs(smp.N), 0.1 * Math.Abs(smp.L)), 0.01);
                                        m.G2Resid = Math.Max(m.G2Resid, 100.0 * Math.Abs(got - smp.N) / scale);
                                    }
                                }
                            }
                        }

                        if (!done)
                        {
                            // The fallback is used when the projected form was not built. It dots
                            // the second across-derivative with nRef, and dividing both the
                            // stencil and the target by across² converts them into length units.
                            List<Term> curvTerms = Across(m, side, t, 2).Select(x => new Term(map[x.Item1, x.Item2], nRef * (x.Item3 / (across * across)))).ToList();
                            Row(m, sys, curvTerms, normalCurv / (across * across), G2W * g2 * w);
                        }
                    }
                }
            }

            // Continuity rows across edges shared by two faces.
            var glueEnds = new Dictionary<(Edge, bool), (int, double, double, double, double)>();
            // glueEnds is passed into every GlueEnd call, keyed by edge and end.
            foreach (Edge edge in lay.E)
            {
                // Seam rows exist only for interior edges with exactly two faces that are not set
                // to G0.
                if (edge.Faces.Count != 2 || edge.Across == FillContinuity.G0) continue;
                int fL = edge.Faces[0].Item1;
                int sL = edge.Faces[0].Item2;
                int fR = edge.Faces[1].Item1;
                int sR = edge.Faces[1].Item2;
                Quad qL = lay.F[fL];
                Quad qR = lay.F[fR];
                int[,] mapL = m.Map[fL];
                int[,] mapR = m.Map[fR];

                foreach (var (t, w) in seamSamples)
                {
                    double crease = 1.0;
                    // DipA and DipB weaken the seam near the matching end. For example,
                    // CreaseHold=0.2 at t=0.6 on the B end gives Smooth(0.2/0.8).
                    if (edge.DipA)
                        crease = Math.Min(crease, Smooth((t - CreaseHold) / (1.0 - CreaseHold)));
                    if (edge.DipB)
                        crease = Math.Min(crease, Smooth((1.0 - t - CreaseHold) / (1.0 - CreaseHold)));
                    if (crease <= 0.0) continue;

                    double tL = qL.Rev[sL] ? 1.0 - t : t;
                    double tR = qR.Rev[sR] ? 1.0 - t : t;
                    // Each side's width at t is worked out by qL.Across and qR.Across from the end
                    // widths that EndAcross gives for that side.
                    double acrossL = qL.Across(sL, tL, EndAcross(m, lay, loop, qL, sL, false), EndAcross(m, lay, loop, qL, sL, true));
                    double acrossR = qR.Across(sR, tR, EndAcross(m, lay, loop, qR, sR, false), EndAcross(m, lay, loop, qR, sR, true));

                    double ends = 1.0;
                    if (lay.Ev.Contains(edge.A))
                        ends = Math.Min(ends, Smooth(t / EvZone));
                    if (lay.Ev.Contains(edge.B))
                        ends = Math.Min(ends, Smooth((1.0 - t) / EvZone));
                    if (lay.Kinks.Contains(edge.A))
                        ends = Math.Min(ends, Smooth(t / KinkZone));
                    if (lay.Kinks.Contains(edge.B))
                        ends = Math.Min(ends, Smooth((1.0 - t) / KinkZone));

                    double gEff = 0.0;
                    double aL = 1.0 / acrossL;
                    double aR = 1.0 / acrossR;
                    // aL and aR start as the inverse widths. Near each end, GlueEnd's kind decides
                    // the blend: kinds 0 and 3 change nothing. Kind 1 holds its end scales fully
                    // for d<1 and blends them out over 1≤d<2. Any other kind blends with fade over
                    // d<1. For example, GlueZone=0.1 at t=0.05 gives d=0.5.
                    foreach (bool atA in new[] { true, false })
                    {
                        double d = (atA ? t : 1.0 - t) / GlueZone;
                        var end = GlueEnd(m, lay, loop, glueEnds, edge, atA);
                        if (end.Item1 == 0 || end.Item1 == 3) continue;
                        double fade = d < 1.0 ? 1.0 - Smooth(d) : 0.0;
                        if (end.Item1 == 1)
                        {
                            double hold = d < 1.0 ? 1.0 : d < 2.0 ? 1.0 - Smooth(d - 1.0) : 0.0;
                            aL = hold * end.Item2 + (1.0 - hold) * aL;
                            aR = hold * end.Item3 + (1.0 - hold) * aR;
                        }
                        else
                        {
                            aL = fade * end.Item2 + (1.0 - fade) * aL;
                            aR = fade * end.Item3 + (1.0 - fade) * aR;
                        }
                        // The shear from end A is added and the shear from end B is subtracted,
                        // each faded out within one GlueZone of its end.
                        gEff += (atA ? 1 : -1) * end.Item4 * fade;
                    }

                    double gl = aL, gr = aR, shear = gEff;
                    // The scaled across-derivatives of both faces go into one row with scalar
                    // coefficients, which VectorRow applies per coordinate.
                    List<(int, double)> g1Row = Across(m, sL, tL, 1).Select(x => (mapL[x.Item1, x.Item2], gl * x.Item3))
                        .Concat(Across(m, sR, tR, 1).Select(x => (mapR[x.Item1, x.Item2], gr * x.Item3)))
                        .ToList();
                    if (gEff != 0.0)
                    {
                        // The shear term adds the left face's along-edge derivative. Its sign
                        // flips when the left side is reversed, so it follows the edge direction.
                        int sgn = qL.Rev[sL] ? -1 : 1;
                        g1Row.AddRange(Mixed(m, sL, tL, 1, 0).Select(x => (mapL[x.Item1, x.Item2], sgn * shear * x.Item3)));
                    }
                    VectorRow(m, sys, g1Row, WeightG1 * crease * w);

                    // The edge stays tied only if every kink end that is not kind 3 is kind 2, has
                    // positive shear, and has two scales within the ratio GlueC2Lean of each
                    // other. Ends that are not kinks do not affect this.
                    bool tied = true;
                    foreach (bool atA in new[] { true, false })
                    {
                        if (!lay.Kinks.Contains(atA ? edge.A : edge.B)) continue;
                        var end = GlueEnd(m, lay, loop, glueEnds, edge, atA);
                        if (end.Item1 == 3) continue;
                        if (end.Item1 != 2 || end.Item4 <= 0.0 || Math.Min(end.Item2, end.Item3) < GlueC2Lean * Math.Max(end.Item2, end.Item3))
                            tied = false;
                    }

                    double c2 = crease;
                    if (tied)
                    {
                        if (lay.Ev.Contains(edge.A))
                            c2 = Math.Min(c2, Smooth(t / GlueC2Zone));
                        if (lay.Ev.Contains(edge.B))
                            c2 = Math.Min(c2, Smooth((1.0 - t) / GlueC2Zone));
                        if (lay.Kinks.Contains(edge.A) && GlueEnd(m, lay, loop, glueEnds, edge, true).Item1 != 3)
                            c2 = Math.Min(c2, Smooth((t - GlueC2Corner) / GlueC2Zone));
                        if (lay.Kinks.Contains(edge.B) && GlueEnd(m, lay, loop, glueEnds, edge, false).Item1 != 3)
                            c2 = Math.Min(c2, Smooth((1.0 - t - GlueC2Corner) / GlueC2Zone));
                    }
                    else
                    {
                        // An untied edge fades its curvature row with the same end weakening used
                        // for extraordinary vertices and kinks.
                        c2 *= ends;
                    }
                    if (lay.SeamVerts.Contains(edge.A))
                        c2 = Math.Min(c2, Smooth(t / C2Zone));
                    if (lay.SeamVerts.Contains(edge.B))
                        c2 = Math.Min(c2, Smooth((1.0 - t) / C2Zone));

                    if (edge.Across == FillContinuity.G2 && c2 > 0.0)
                    {
                        // A tied edge uses the squared blended scales, following the chain rule
                        // for a second derivative. An untied edge uses the raw inverse squared
                        // widths.
                        double cL = tied ? aL * aL : 1.0 / (acrossL * acrossL);
                        double cR = tied ? aR * aR : 1.0 / (acrossR * acrossR);
                        List<(int, double)> g2Row = Across(m, sL, tL, 2).Select(x => (mapL[x.Item1, x.Item2], cL * x.Item3))
                            .Concat(Across(m, sR, tR, 2).Select(x => (mapR[x.Item1, x.Item2], cR * x.Item3)))
                            .ToList();
                        if (tied && gEff != 0.0)
                        {
                            int sRv = qR.Rev[sR] ? -1 : 1;
                            // These terms expand the right face's second derivative along the
                            // sheared direction (gr, shear): 2·shear·gr times the mixed
                            // derivative, plus shear² times the along-edge second derivative.
                            g2Row.AddRange(Mixed(m, sR, tR, 1, 1).Select(x => (mapR[x.Item1, x.Item2], 2.0 * sRv * shear * gr * x.Item3)));
                            g2Row.AddRange(Mixed(m, sR, tR, 2, 0).Select(x => (mapR[x.Item1, x.Item2], shear * shear * x.Item3)));
                        }
                        VectorRow(m, sys, g2Row, WeightC2 * c2 * w);
                    }
                }
            }

            // Keep inner edges leaving an in-plane loop vertex in the loop's plane.
            if (LeaveInPlane)
            {
                // The plane rows are scaled inversely to Knots[6]. For example, Knots[6]=0.25
                // gives 20.
                double planeScale = 5.0 / Math.Max(1e-12, m.Knots[6]);
                for (int ei = 0; ei < lay.E.Count; ei++)
                {
                    Edge edge = lay.E[ei];
                    // Edges on the loop or with a Path are skipped, and so is any n<4.
                    if (edge.OnLoop || edge.Path != null || n < 4) continue;
                    foreach (bool atA in new[] { true, false })
                    {
                        int vi = atA ? edge.A : edge.B;
                        var vx = lay.V[vi];
                        if (!vx.Fixed || double.IsNaN(vx.S) || !lay.InPlane.Any(st => SameStation(loop, st, vx.S))) continue;
                        // The plane normal is the cross product of the loop tangents on either
                        // side of the vertex. Samples where it is shorter than 0.0017 are skipped
                        // because the plane is ill-defined there.
                        Vec3 planeNormal = loop.TangentAt(vx.S, false).Cross(loop.TangentAt(vx.S, true));
                        if (planeNormal.Length < 0.0017) continue;
                        Vec3 nv = planeNormal.Normalized() * planeScale;
                        // The offset picks the edge's control point next to the vertex: 0 at the A
                        // end, n-3 at the B end.
                        int first = m.EdgeFirst[ei] + (atA ? 0 : n - 3);
                        int corner = m.VertexPoint[vi];
                        // The row nv·(first − corner) = 0 keeps the first step of the inner edge
                        // in the loop's plane.
                        Row(m, sys, new List<Term> { new Term(first, nv), new Term(corner, -nv) }, 0.0, WeightG1);
                    }
                }
            }

            // Pull the interior toward the target shape.
            if (prev != null && m.ShapeP != null)
            {
                int grid = ShapeGrid;
                // Dividing by grid² keeps the total pull independent of grid. For example, grid=8
                // gives 49 interior points, each weighted ShapePull/64.
                double pull = ShapePull / (grid * grid);
                for (int fi = 0; fi < lay.F.Count; fi++)
                {
                    Quad q = lay.F[fi];
                    for (int i = 1; i < grid; i++)
                    {
                        for (int j = 1; j < grid; j++)
                        {
                            double u = (double)i / grid;
                            double v = (double)j / grid;
                            double toLoop = 1.0;
                            // Side e maps to its distance in the face: 0 to v, 1 to 1−u, 2 to 1−v,
                            // 3 to u. Only sides on the loop count, so the pull fades near the
                            // boundary.
                            for (int e = 0; e < 4; e++)
                            {
                                if (lay.E[q.E[e]].OnLoop)
                                    toLoop = Math.Min(toLoop, e == 0 ? v : e == 1 ? 1.0 - u : e == 2 ? 1.0 - v : u);
                            }
                            double fade = Smooth(toLoop / ShapeFade);
                            for (int k = 0; k < 4; k++)
                            {
                                if (lay.Ev.Contains(q.V[k]))
                                {
                                    // Corner k sits at (0,0), (1,0), (1,1), (0,1) for k = 0 to 3.
                                    // The pull also fades within EvZone of an extraordinary
                                    // corner.
                                    double cu = k == 1 || k == 2 ? 1 : 0;
                                    double cv = k >= 2 ? 1 : 0;
                                    fade = Math.Min(fade, Smooth(Math.Sqrt((u - cu) * (u - cu) + (v - cv) * (v - cv)) / EvZone));
                                }
                            }
                            if (fade <= 0.0) continue;

                            // The goal is the previous surface point projected by OntoShape. The
                            // row then pulls the current point at (u,v) toward that goal.
                            Vec3 at = prev[fi].Point(u, v);
                            Vec3 goal = OntoShape(m, at);
                            // Basis returns a start index and six values per direction, and their
                            // tensor products give the point's control-point weights.
                            var (su, bu) = Basis(m.Knots, n, u, 0);
                            var (sv, bv) = Basis(m.Knots, n, v, 0);
                            var terms = new List<(int, double)>();
                            for (int a = 0; a <= 5; a++)
                            {
                                for (int b = 0; b <= 5; b++)
                                {
                                    double coef = bu[0, a] * bv[0, b];
                                    if (coef != 0.0)
                                        terms.Add((m.Map[fi][su + a, sv + b], coef));
                                }
                            }
                            TargetRow(m, sys, terms, goal, pull * fade);
                        }
                    }
                }
            }

            // Pull the interior toward the Coons blend of each face's sides.
            if (_flow && lay.Ev.Count == 0 && (prev != null || FlowSidesGiven(m, lay)))
            {
                // The grid and pull scaling follow the same rule as the shape block.
                int grid = FlowGrid;
                double pull = FlowPull / (grid * grid);
                bool sidesGiven = FlowSidesGiven(m, lay);
                for (int fi = 0; fi < lay.F.Count; fi++)
                {
                    Quad q = lay.F[fi];
                    // piece copies fi so the closure keeps this face's index.
                    int piece = fi;
                    Func<double, double, Vec3> boundary;
                    if (sidesGiven)
                    {
                        boundary = (uu, vv) => FlowSide(m, lay, piece, uu, vv);
                    }
                    else
                    {
                        NurbsSurface surface = prev[fi];
                        boundary = (uu, vv) => surface.Point(uu, vv);
                    }
                    Vec3 c00 = boundary(0.0, 0.0);
                    Vec3 c10 = boundary(1.0, 0.0);
                    Vec3 c01 = boundary(0.0, 1.0);
                    Vec3 c11 = boundary(1.0, 1.0);
                    for (int i = 1; i < grid; i++)
                    {
                        for (int j = 1; j < grid; j++)
                        {
                            double u = (double)i / grid;
                            double v = (double)j / grid;
                            double toLoop = 1.0;
                            for (int e = 0; e < 4; e++)
                            {
                                if (lay.E[q.E[e]].OnLoop)
                                    toLoop = Math.Min(toLoop, e == 0 ? v : e == 1 ? 1.0 - u : e == 2 ? 1.0 - v : u);
                            }
                            // A non-positive FlowFade turns off the fading near the boundary.
                            double fade = FlowFade > 0.0 ? Smooth(toLoop / FlowFade) : 1.0;
                            if (fade <= 0.0) continue;

                            // This is the bilinearly blended Coons patch: the sum of the two
                            // linear blends between opposite sides, minus the bilinear blend of
                            // the corners. At u=v=0.5 it is half the sum of the four side
                            // midpoints minus a quarter of the corner sum.
                            Vec3 goal = boundary(u, 0.0) * (1.0 - v) + boundary(u, 1.0) * v + boundary(0.0, v) * (1.0 - u) + boundary(1.0, v) * u
                                - (c00 * ((1.0 - u) * (1.0 - v)) + c10 * (u * (1.0 - v)) + c01 * ((1.0 - u) * v) + c11 * (u * v));
                            var (su, bu) = Basis(m.Knots, n, u, 0);
                            var (sv, bv) = Basis(m.Knots, n, v, 0);
                            var terms = new List<(int, double)>();
                            for (int a = 0; a <= 5; a++)
                            {
                                for (int b = 0; b <= 5; b++)
                                {
                                    double coef = bu[0, a] * bv[0, b];
                                    if (coef != 0.0)
                                        terms.Add((m.Map[fi][su + a, sv + b], coef));
                                }
                            }
                            TargetRow(m, sys, terms, goal, pull * fade);
                        }
                    }
                }
            }

            // Keep the first control points around each extraordinary vertex in its tangent plane.
            if (prev != null)
            {
                foreach (int ev in lay.Ev)
                {
                    var normal = new Vec3(0.0, 0.0, 0.0);
                    for (int fi = 0; fi < lay.F.Count; fi++)
                    {
                        for (int k = 0; k < 4; k++)
                        {
                            if (lay.F[fi].V[k] != ev) continue;
                            // Normals are evaluated just inside the corner that holds the vertex,
                            // at 0.0001 or 0.9999.
                            double u = k == 1 || k == 2 ? 0.9999 : 0.0001;
                            double v = k >= 2 ? 0.9999 : 0.0001;
                            Vec3 faceNormal = prev[fi].Normal(u, v);
                            // A face normal that points against the running sum is flipped before
                            // it is added, so that opposite orientations do not cancel.
                            normal += normal.Length > 0.0 && faceNormal.Dot(normal) < 0.0 ? -faceNormal : faceNormal;
                        }
                    }
                    if (normal.Length < 1e-12) continue;
                    normal = normal.Normalized();
                    for (int ei = 0; ei < lay.E.Count; ei++)
                    {
                        Edge edge = lay.E[ei];
                        if (edge.A != ev && edge.B != ev) continue;
                        int corner = m.VertexPoint[ev];
                        // step is the edge's chord divided by n−1, with a floor of 1e-9. For
                        // example, chord 2 and n=9 give step 0.25, so the row's coefficients are
                        // ±4 times the normal. Scaling by step makes the row measure a slope
                        // rather than a raw offset.
                        int first = m.EdgeFirst[ei] + (edge.A == ev ? 0 : n - 3);
                        double step = Math.Max(1e-09, (lay.V[edge.A].P - lay.V[edge.B].P).Length / (n - 1));
                        Row(m, sys, new List<Term> { new Term(first, normal * (1.0 / step)), new Term(corner, normal * (-1.0 / step)) }, 0.0, WeightG1 * EvPlaneWeight);
                    }
                }
            }

            // The elapsed time since _mark is added to any earlier total under "assemble".
            Times["assemble"] = (Times.TryGetValue("assemble", out double spent) ? spent : 0.0) + Clock.Elapsed.TotalSeconds - _mark;
            return sys;
        }
    }
}
