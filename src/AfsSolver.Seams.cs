/*
 * Computes quality figures for a fitted surface and its domain, and adjusts knots and boundary
 * parameters at seams between boundary spans. Flow samples curvature on a UV grid, filtered by
 * each point's distance to the boundary loop, and returns fairness statistics. SeamKnots and
 * AlignSeams both test span joins for a small turn with a large curvature jump. SeamKnots adds
 * knots at those joins, while AlignSeams rewrites the shared Dom.Uv arrays in place so that joins
 * on opposite sides get the same parameter. The Miss family folds per-span and constraint gaps,
 * angles and curvature into one ratio against the targets in AfsOptions, and ConstraintConflicts
 * reports constraint ends that cannot be tangent to a G1 or G2 face.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Surface fairness figures over a UV grid inside the domain (all NaN for ring layouts or a missing
    /// surface): roughness (RMS of the larger principal curvature), oscillation (RMS gradient of the mean
    /// curvature, scaled by a quarter of the loop length), imbalance (mean |H| deep inside over mean |H|
    /// near the edge), the sample count, and the fraction of neighbour pairs whose mean curvature flips sign.
    /// </summary>
    public static partial class AfsSolver
    {
        internal static (double Roughness, double Oscillation, double Imbalance, int Samples, double RefCoverage) Flow(AfsResult r, double lo = 0.1, double hi = 1.0e9, int G = 40)
        {
            // Returns NaN for every figure and a sample count of 0 when the layout is not a Dom,
            // the surface is null or the layout is a ring.
            if (!(r?.Layout is Dom t) || r.Surface == null || t.Ring)
            {
                return (double.NaN, double.NaN, double.NaN, 0, double.NaN);
            }

            var s = r.Surface;
            // A square domain uses the unit square as its boundary; any other domain uses the
            // polygon that Loop builds from t.Uv.
            List<Vec2> boundary = t.Square ? new List<Vec2> { new Vec2(0.0, 0.0), new Vec2(1.0, 0.0), new Vec2(1.0, 1.0), new Vec2(0.0, 1.0) } : Loop(t.Uv);
            // Grid cells stay null when their point is outside the boundary or degenerate, and
            // every later pass tests HasValue. The arrays have G+1 entries per side, so the
            // default G=40 gives 41×41 points.
            var noses = new double?[G + 1, G + 1];
            var spread = new double[G + 1, G + 1];
            var edgeDist = new double[G + 1, G + 1];
            double maxEdgeDist = 0.0;
            // The difference steps are 1e-4 of each parameter range, so they scale with the
            // surface's own parameterization.
            double h1 = 0.0001 * (s.UMax - s.UMin);
            double h2 = 0.0001 * (s.VMax - s.VMin);
            for (int i = 0; i <= G; i++)
            {
                for (int j = 0; j <= G; j++)
                {
                    // For example, i=10 with G=40 gives uv.X=0.25, which maps to u = UMin +
                    // 0.25·(UMax−UMin).
                    var uv = new Vec2((double)i / G, (double)j / G);
                    if (!Inside(boundary, uv))
                    {
                        continue;
                    }

                    // Distance to the domain boundary; the band filter below is relative to its maximum.
                    edgeDist[i, j] = t.Square ? Math.Min(Math.Min(uv.X, 1.0 - uv.X), Math.Min(uv.Y, 1.0 - uv.Y)) : DistanceToLoop(boundary, uv);
                    // The edge distance is recorded before the normal test, so points later
                    // skipped as degenerate still count toward maxEdgeDist.
                    maxEdgeDist = Math.Max(maxEdgeDist, edgeDist[i, j]);
                    double u = s.UMin + (s.UMax - s.UMin) * uv.X;
                    double v = s.VMin + (s.VMax - s.VMin) * uv.Y;
                    // Samples the surface at whole-step offsets around (u, v); the lines below use
                    // it for central first and second differences.
                    Vec3 Pt(double du, double dv) => s.Point(u + du * h1, v + dv * h2);
                    Vec3 p = Pt(0, 0);
                    Vec3 d1 = (Pt(1, 0) - Pt(-1, 0)) * (1.0 / (2 * h1));
                    Vec3 d2 = (Pt(0, 1) - Pt(0, -1)) * (1.0 / (2 * h2));
                    Vec3 d11 = (Pt(1, 0) + Pt(-1, 0) - p * 2.0) * (1.0 / (h1 * h1));
                    Vec3 d22 = (Pt(0, 1) + Pt(0, -1) - p * 2.0) * (1.0 / (h2 * h2));
                    Vec3 d12 = (Pt(1, 1) - Pt(1, -1) - Pt(-1, 1) + Pt(-1, -1)) * (1.0 / (4 * h1 * h2));
                    // The normal's direction comes from d1×d2, so the sign of the mean curvature
                    // follows the parameter orientation.
                    Vec3 n = d1.Cross(d2);
                    if (n.Length < 1.0e-15)
                    {
                        continue;
                    }

                    n = n.Normalized();
                    // E, F, G2 are the first fundamental form and lA, lB, lC the second. Gaussian
                    // curvature is (lA·lC−lB²)/(E·G2−F²), and mean curvature is
                    // (E·lC−2F·lB+G2·lA)/(2(E·G2−F²)).
                    double E = d1.Dot(d1), F = d1.Dot(d2), G2 = d2.Dot(d2);
                    double lA = d11.Dot(n), lB = d12.Dot(n), lC = d22.Dot(n);
                    double denom = E * G2 - F * F;
                    if (denom <= 0.0)
                    {
                        continue;
                    }

                    double kap = (lA * lC - lB * lB) / denom;
                    double hmean = (E * lC - 2 * F * lB + G2 * lA) / (2 * denom);
                    // The principal curvatures are hmean ± sqrt(hmean²−kap). Clamping at zero
                    // stops rounding from taking the root of a small negative number.
                    double disc = Math.Sqrt(Math.Max(0.0, hmean * hmean - kap));
                    noses[i, j] = hmean;
                    // Stores the principal curvature of larger magnitude, which feeds the
                    // roughness figure.
                    spread[i, j] = Math.Max(Math.Abs(hmean + disc), Math.Abs(hmean - disc));
                }
            }

            // Only points whose edge distance lies in [lo, hi) of the largest one count.
            double h = Math.Max(1.0e-9, t.LoopLength / 4.0);
            // The oscillation gradient divides neighbour differences by this spacing, and the
            // final figure is multiplied by h.
            double step = h / G;
            double x = 0.0;
            double tau = 0.0;
            double dem = 0.0, num = 0.0;
            int xn = 0, tn = 0, dn = 0, nn = 0;
            for (int i = 0; i <= G; i++)
            {
                for (int j = 0; j <= G; j++)
                {
                    // With the default lo=0.1 on a square, maxEdgeDist is 0.5, so points with edge
                    // distance under 0.05 are dropped. At spacing 0.025 these are the outermost
                    // two grid rings.
                    if (!noses[i, j].HasValue || edgeDist[i, j] < lo * maxEdgeDist || edgeDist[i, j] >= hi * maxEdgeDist)
                    {
                        continue;
                    }

                    x += spread[i, j] * spread[i, j];
                    xn++;
                    // The forward differences use the right and upper neighbours. They need those
                    // neighbours to have a value, but the neighbours are not band-filtered.
                    if (i < G && j < G && noses[i + 1, j].HasValue && noses[i, j + 1].HasValue)
                    {
                        double du = (noses[i + 1, j].Value - noses[i, j].Value) / step;
                        double dv = (noses[i, j + 1].Value - noses[i, j].Value) / step;
                        tau += du * du + dv * dv;
                        tn++;
                    }

                    // Points beyond 66% of the largest edge distance go into the inner sum and
                    // points under 33% into the outer sum. Points in between count in neither.
                    if (edgeDist[i, j] > 0.66 * maxEdgeDist)
                    {
                        num += Math.Abs(noses[i, j].Value);
                        nn++;
                    }
                    else if (edgeDist[i, j] < 0.33 * maxEdgeDist)
                    {
                        dem += Math.Abs(noses[i, j].Value);
                        dn++;
                    }
                }
            }

            double rms = 0.0;
            int rn = 0;
            for (int i = 0; i <= G; i++)
            {
                for (int j = 0; j <= G; j++)
                {
                    if (noses[i, j].HasValue && edgeDist[i, j] >= lo * maxEdgeDist && edgeDist[i, j] < hi * maxEdgeDist)
                    {
                        rms += noses[i, j].Value * noses[i, j].Value;
                        rn++;
                    }
                }
            }

            // Sign flips count only above 5% of the RMS mean curvature.
            double premium = rn > 0 ? 0.05 * Math.Sqrt(rms / rn) : 0.0;
            int pairs = 0, agree = 0;
            for (int i = 0; i <= G; i++)
            {
                for (int j = 0; j <= G; j++)
                {
                    if (!noses[i, j].HasValue || edgeDist[i, j] < lo * maxEdgeDist || edgeDist[i, j] >= hi * maxEdgeDist)
                    {
                        continue;
                    }

                    // Each pair is visited once, from its left or lower member, and both members
                    // must lie in the band.
                    foreach (var nb in new[] { (i + 1, j), (i, j + 1) })
                    {
                        (int ni, int nj) = nb;
                        if (ni <= G && nj <= G && noses[ni, nj].HasValue && edgeDist[ni, nj] >= lo * maxEdgeDist && edgeDist[ni, nj] < hi * maxEdgeDist)
                        {
                            pairs++;
                            double da = noses[i, j].Value, db = noses[ni, nj].Value;
                            if (Math.Abs(da) > premium && Math.Abs(db) > premium && Math.Sign(da) != Math.Sign(db))
                            {
                                agree++;
                            }
                        }
                    }
                }
            }

            // Roughness and oscillation are NaN when no point qualifies. Imbalance is NaN unless
            // both the inner and outer groups are non-empty and the outer sum is positive. The
            // last value is the fraction of pairs with opposite signs, and 0 when there are no
            // pairs.
            return (
                xn > 0 ? Math.Sqrt(x / xn) : double.NaN,
                tn > 0 ? Math.Sqrt(tau / tn) * h : double.NaN,
                nn > 0 && dn > 0 && dem > 0.0 ? num / nn / (dem / dn) : double.NaN,
                xn,
                pairs > 0 ? (double)agree / pairs : 0.0);
        }

        /// Joins between referenced spans with no sharp corner whose curvature jumps by at least
        /// the seam jump get a knot at the join's domain position, so the spline can follow the break.
        private static void SeamKnots(IList<AfsSpan> spans, Dom dom, AfsOptions o, ref double[] ku, ref double[] kv)
        {
            var seamU = new List<double>();
            var seamV = new List<double>();
            // Join i is the end of span i meeting the start of span i+1, taken cyclically, so the
            // last span joins the first.
            for (int i = 0; i < spans.Count; i++)
            {
                AfsSpan p = spans[i];
                AfsSpan nxt = spans[(i + 1) % spans.Count];
                if (p.Samples.Count == 0 || nxt.Samples.Count == 0 || !p.HasReference || !nxt.HasReference)
                {
                    continue;
                }

                AfsSample tail = p.Samples[p.Samples.Count - 1], head = nxt.Samples[0];
                // Sharp corners get no seam knot.
                double arc = Math.Acos(Math.Max(-1.0, Math.Min(1.0, tail.Tangent.Dot(head.Tangent)))) * 180.0 / Math.PI;
                if (arc >= o.CornerDeg)
                {
                    continue;
                }

                if (RepairTrace != null)
                {
                    RepairTrace(string.Format("join {0}: turn {1:0.#}°, L {2:0.###} / {3:0.###} 1/m, scale {4:0.###} m, uv {5:0.###}, {6:0.###}", i, arc, tail.L, head.L, dom.Scale, dom.Uv[(i + 1) % spans.Count][0].X, dom.Uv[(i + 1) % spans.Count][0].Y));
                }

                // Compares the fourth-from-last sample before the join with the fourth sample
                // after it, clamped for short spans. With 10 and 2 samples the indices are 6 and
                // 1.
                double la = p.Samples[Math.Max(0, p.Samples.Count - 4)].L;
                double lb = nxt.Samples[Math.Min(nxt.Samples.Count - 1, 3)].L;
                // The curvature difference is multiplied by dom.Scale before the comparison, so
                // SeamJump is compared with a dimensionless number.
                if (Math.Abs(la - lb) * dom.Scale < SeamJump)
                {
                    continue;
                }

                // The join's domain position is the first UV point of the span that starts there.
                Vec2 j = dom.Uv[(i + 1) % spans.Count][0];
                if (dom.Square)
                {
                    // A join on the bottom or top side gives a u knot at its X; otherwise the join
                    // is taken as lying on a vertical side and gives a v knot at its Y.
                    bool onU = Math.Abs(j.Y) < 1e-9 || Math.Abs(j.Y - 1.0) < 1e-9;
                    double c = onU ? j.X : j.Y;
                    // Joins within 2% of a domain corner get no knot.
                    if (c < 0.02 || c > 0.98)
                    {
                        continue;
                    }

                    (onU ? seamU : seamV).Add(c);
                }
                else
                {
                    if (SeamMultiplicity >= 0)
                    {
                        continue;
                    }

                    // Each interior coordinate of the join becomes a knot candidate on its own.
                    if (j.X > 0.02 && j.X < 0.98)
                    {
                        seamU.Add(j.X);
                    }

                    if (j.Y > 0.02 && j.Y < 0.98)
                    {
                        seamV.Add(j.Y);
                    }
                }
            }

            if (RepairTrace != null)
            {
                RepairTrace("seam knots: u [" + string.Join(", ", seamU.Select(x => x.ToString("0.###"))) + "], v [" + string.Join(", ", seamV.Select(x => x.ToString("0.###"))) + "]");
            }

            // The seam positions pass through WithSeamKnots, and the results replace the caller's
            // knot arrays through the ref parameters.
            ku = WithSeamKnots(ku, seamU);
            kv = WithSeamKnots(kv, seamV);
            if (RepairTrace != null)
            {
                RepairTrace(string.Format("after: kv [{0}] (multiplicity {1})", string.Join(" ", kv.Select(x => x.ToString("0.###"))), SeamMultiplicity));
            }
        }

        /// The span joins treated as seams: referenced spans with no sharp corner between them
        /// whose curvature jumps by at least the seam jump.
        private static List<int> SeamJoins(IList<AfsSpan> spans, AfsOptions o, double scale)
        {
            var joins = new List<int>();
            for (int i = 0; i < spans.Count; i++)
            {
                AfsSpan s = spans[i];
                AfsSpan att = spans[(i + 1) % spans.Count];
                // Unlike SeamKnots, both spans need at least two samples. Spans that are empty or
                // have one sample are skipped.
                if (s.Samples.Count < 2 || att.Samples.Count < 2 || !s.HasReference || !att.HasReference)
                {
                    continue;
                }

                // The same corner measure the seam knots use.
                double join = Math.Acos(Math.Max(-1.0, Math.Min(1.0, s.Samples.Last().Tangent.Dot(att.Samples[0].Tangent)))) * 180.0 / Math.PI;
                if (join >= o.CornerDeg)
                {
                    continue;
                }

                if (Math.Abs(s.Samples[Math.Max(0, s.Samples.Count - 4)].L - att.Samples[Math.Min(att.Samples.Count - 1, 3)].L) * scale >= SeamJump)
                {
                    // Records the index of the span that starts at the join, matching the Dom.Uv
                    // index that AlignSeams reads.
                    joins.Add((i + 1) % spans.Count);
                }
            }

            return joins;
        }

        /// Pins the seam joins on opposite domain sides to the same parameter value, re-parametrizing
        /// the two end lines so each join maps to the mean of the two sides' positions.
        private static void AlignSeams(IList<AfsSpan> spans, Dom d, AfsOptions o)
        {
            // Does nothing unless SeamMultiplicity is positive, so Dom.Uv stays unchanged in that
            // case.
            if (SeamMultiplicity <= 0)
            {
                return;
            }

            var joins = SeamJoins(spans, o, d.Scale);
            var u0 = new List<double>();
            var u1 = new List<double>();
            var v0 = new List<double>();
            var v1 = new List<double>();
            foreach (int idx in joins)
            {
                Vec2 j = d.Uv[idx][0];
                // Sorts each join by domain side: X=0 or X=1 collects its Y, Y=0 or Y=1 collects
                // its X. A join at a corner goes to the first side it matches.
                if (Math.Abs(j.X) < 1e-9)
                {
                    u0.Add(j.Y);
                }
                else if (Math.Abs(j.X - 1.0) < 1e-9)
                {
                    u1.Add(j.Y);
                }
                else if (Math.Abs(j.Y) < 1e-9)
                {
                    v0.Add(j.X);
                }
                else if (Math.Abs(j.Y - 1.0) < 1e-9)
                {
                    v1.Add(j.X);
                }
            }

            double Map(double s, double from, double to)
            {
                // Cubic Hermite on [x0, x1] with end values y0, y1 and end slopes m0, m1.
                double Herm(double x0, double x1, double y0, double y1, double m0, double m1)
                {
                    double dx = x1 - x0;
                    double t = (s - x0) / dx, t2 = t * t, t3 = t2 * t;
                    return (2.0 * t3 - 3.0 * t2 + 1.0) * y0 + (t3 - 2.0 * t2 + t) * dx * m0 + (-2.0 * t3 + 3.0 * t2) * y1 + (t3 - t2) * dx * m1;
                }

                // Clamps the join position away from 0 and 1 so the two slope ratios never divide
                // by zero.
                from = Math.Max(1.0e-9, Math.Min(1.0 - 1.0e-9, from));
                double a = to / from;
                double b = (1.0 - to) / (1.0 - from);
                // The slope at the join is the harmonic mean of the two linear slopes. For
                // from=0.4 and to=0.5: a=1.25, b≈0.833, mid=1.0. The map then sends 0→0, 0.4→0.5
                // and 1→1.
                double mid = 2.0 * a * b / (a + b);
                return s <= from ? Herm(0.0, from, 0.0, to, a, mid) : Herm(from, 1.0, to, 1.0, mid, b);
            }

            // Several joins per line: a monotone piecewise cubic map through the sorted positions.
            double MapN(double s, List<double> from, List<double> to)
            {
                if (from.Count == 1)
                {
                    return Map(s, from[0], to[0]);
                }

                // Adds the fixed ends 0 and 1 around the join positions. The positions must be
                // sorted, which the in-place sort in Means provides.
                var xs = new double[] { 0.0 }.Concat(from).Concat(new double[] { 1.0 }).ToArray();
                var ys = new double[] { 0.0 }.Concat(to).Concat(new double[] { 1.0 }).ToArray();
                int m = xs.Length;
                var slopes = new double[m - 1];
                for (int i = 0; i < m - 1; i++)
                {
                    slopes[i] = (ys[i + 1] - ys[i]) / Math.Max(1.0e-9, xs[i + 1] - xs[i]);
                }

                var tan = new double[m];
                tan[0] = slopes[0];
                tan[m - 1] = slopes[m - 2];
                for (int i = 1; i < m - 1; i++)
                {
                    // An interior tangent is the harmonic mean of its neighbouring slopes, or zero
                    // where they differ in sign, which keeps the map monotone. For xs
                    // [0,0.3,0.7,1] and ys [0,0.4,0.6,1], the slopes are 1.33, 0.5, 1.33 and the
                    // interior tangents are 0.73.
                    tan[i] = slopes[i - 1] * slopes[i] <= 0.0 ? 0.0 : 2.0 * slopes[i - 1] * slopes[i] / (slopes[i - 1] + slopes[i]);
                }

                int k = 0;
                // Finds the segment that holds s, capped at the last segment.
                while (k < m - 2 && s > xs[k + 1])
                {
                    k++;
                }

                double h = xs[k + 1] - xs[k];
                double t = h > 0.0 ? (s - xs[k]) / h : 0.0, t2 = t * t, t3 = t2 * t;
                return (2.0 * t3 - 3.0 * t2 + 1.0) * ys[k] + (t3 - 2.0 * t2 + t) * h * tan[k] + (-2.0 * t3 + 3.0 * t2) * ys[k + 1] + (t3 - t2) * h * tan[k + 1];
            }

            List<double> Means(List<double> ca, List<double> cb)
            {
                // Sorting in place also leaves u0/u1 (or v0/v1) sorted for MapN. The k-th smallest
                // join on one side is paired with the k-th smallest on the other, and the caller's
                // count check keeps cb[k] in range.
                ca.Sort();
                cb.Sort();
                return ca.Select((x, k) => (x + cb[k]) / 2.0).ToList();
            }

            // Runs only when the left and right sides have the same non-zero number of joins. Each
            // point on those sides then moves along its side so that its side's joins land on the
            // shared means.
            if (u0.Count >= 1 && u0.Count == u1.Count)
            {
                List<double> m = Means(u0, u1);
                for (int i = 0; i < d.Uv.Length; i++)
                {
                    for (int k = 0; k < d.Uv[i].Length; k++)
                    {
                        Vec2 v = d.Uv[i][k];
                        if (Math.Abs(v.X) < 1e-9)
                        {
                            d.Uv[i][k] = new Vec2(v.X, MapN(v.Y, u0, m));
                        }
                        else if (Math.Abs(v.X - 1.0) < 1e-9)
                        {
                            d.Uv[i][k] = new Vec2(v.X, MapN(v.Y, u1, m));
                        }
                    }
                }
            }

            if (v0.Count >= 1 && v0.Count == v1.Count)
            {
                List<double> m = Means(v0, v1);
                for (int i = 0; i < d.Uv.Length; i++)
                {
                    for (int k = 0; k < d.Uv[i].Length; k++)
                    {
                        Vec2 s = d.Uv[i][k];
                        if (Math.Abs(s.Y) < 1e-9)
                        {
                            d.Uv[i][k] = new Vec2(MapN(s.X, v0, m), s.Y);
                        }
                        else if (Math.Abs(s.Y - 1.0) < 1e-9)
                        {
                            d.Uv[i][k] = new Vec2(MapN(s.X, v1, m), s.Y);
                        }
                    }
                }
            }
        }

        private static double DistanceToLoop(List<Vec2> loop, Vec2 p)
        {
            // Returns double.MaxValue for an empty loop.
            double best = double.MaxValue;
            for (int i = 0; i < loop.Count; i++)
            {
                Vec2 a = loop[i];
                Vec2 b = loop[(i + 1) % loop.Count] - a;
                double l2 = b.X * b.X + b.Y * b.Y;
                // Projects p onto each closed-loop segment, clamped to its ends. A zero-length
                // segment falls back to its start vertex.
                double t = l2 > 0.0 ? Math.Max(0.0, Math.Min(1.0, ((p.X - a.X) * b.X + (p.Y - a.Y) * b.Y) / l2)) : 0.0;
                best = Math.Min(best, (a + b * t - p).Length);
            }

            return best;
        }

        private static Dom TimedFlattened(IList<AfsSpan> spans, AfsOptions o, Dom first, NurbsSurface s)
        {
            // Time's scope is disposed when Flattened returns or throws.
            using (Time("flatten"))
            {
                return Flattened(spans, o, first, s);
            }
        }

        internal static int TurnedOutside(AfsResult r, IList<AfsSpan> spans)
        {
            using (Time("turned outside"))
            {
                return TurnedOutsideCore(r, spans);
            }
        }

        /// Counts grid points just outside the boundary loop (within a small margin of its bounding
        /// box) where the surface normal faces against the mean face normal of the referenced spans.
        private static int TurnedOutsideCore(AfsResult r, IList<AfsSpan> spans)
        {
            List<Vec2> boundary = r.LoopUv;
            // A null loop or one with fewer than three points counts as zero.
            if (boundary == null || boundary.Count < 3)
            {
                return 0;
            }

            var up = new Vec3(0, 0, 0);
            foreach (AfsSpan span in spans)
            {
                if (!span.HasReference)
                {
                    continue;
                }

                foreach (AfsSample sm in span.Samples)
                {
                    AfsSample s = sm;
                    // Each referenced sample adds one unit face normal, Tangent×Inward, so spans
                    // with more samples weigh more in the mean.
                    up += s.Tangent.Cross(s.Inward).Normalized();
                }
            }

            // If the normals cancel or no span has a reference, there is no mean direction, so 0
            // is returned.
            if (up.Length < 1e-9)
            {
                return 0;
            }

            up = up.Normalized();
            // Extends the loop's bounding box by 0.03 on each side, clamped to the unit square,
            // and samples it on a 49×49 grid.
            double u0 = Math.Max(0.0, boundary.Min(p => p.X) - 0.03), u1 = Math.Min(1.0, boundary.Max(p => p.X) + 0.03);
            double v0 = Math.Max(0.0, boundary.Min(p => p.Y) - 0.03), v1 = Math.Min(1.0, boundary.Max(p => p.Y) + 0.03);
            int outside = 0;
            for (int i = 0; i <= 48; i++)
            {
                for (int j = 0; j <= 48; j++)
                {
                    var uv = new Vec2(u0 + (u1 - u0) * i / 48.0, v0 + (v1 - v0) * j / 48.0);
                    // Only points outside the loop count. Written as !(dot < 0), a NaN normal is
                    // skipped rather than counted.
                    if (Inside(boundary, uv) || !(r.Surface.Normal(uv.X, uv.Y).Dot(up) < 0.0))
                    {
                        continue;
                    }

                    outside++;
                }
            }

            return outside;
        }

        /// Largest interpolation gap over all spans.
        private static double Worst(AfsResult r)
        {
            // Returns 0 when there are no quality entries.
            return r.Quality.Count == 0 ? 0.0 : r.Quality.Max(q => q.GapMaxM);
        }

        /// Constraint contacts count like span ones - a constraint miss ranks like any other.
        private static double FullMiss(AfsResult r, AfsOptions o)
        {
            // The gap target is floored at 1e-12 to avoid division by zero. For example, a 0.2 mm
            // gap against a 0.1 mm target gives 2.
            double spa = Miss(r, o), cons = r.ConstraintQuality == null || r.ConstraintQuality.Count == 0 ? 0.0 : r.ConstraintQuality.Max(c => c.GapMaxM) / Math.Max(1e-12, o.GapTargetM);
            return Math.Max(spa, cons);
        }

        /// One number comparing solves: a span folded back against its parent's sense costs
        /// far more than any knob's target shortfall.
        private static double Miss(AfsResult r, AfsOptions o)
        {
            // For each span, the gap ratio and the angle ratio are combined by maximum. The angle
            // ratio is zero for None or Free and uses the mirror, guide or normal target in that
            // order. A folded-back span adds 1e9, so it outranks any finite shortfall: a 0.05 mm
            // gap against 0.1 mm and 2° against 1° score 2, and the same span folded scores 1e9+2.
            return r.Quality.Count == 0 ? 0.0 : r.Quality.Max(sm => (sm.FoldedBack > 0 ? 1e9 : 0.0) + Math.Max(sm.GapMaxM / Math.Max(1e-12, sm.Guide ? o.GuideGapTargetM : o.GapTargetM), sm.Continuity == AfsContinuity.G0 || sm.Continuity == AfsContinuity.Free ? 0.0 : sm.AngleMaxDeg / (sm.Mirror ? o.MirrorTargetDeg : sm.Guide ? o.GuideTargetDeg : o.AngleTargetDeg)));
        }

        private static double Miss(AfsSpanQuality q, AfsOptions o)
        {
            // Unlike the overload above, a Free span contributes nothing, not even its gap, and G2
            // spans add their curvature percentage against CurvatureTargetPct.
            return q.Continuity == AfsContinuity.Free ? 0.0 : Math.Max(q.GapMaxM / Math.Max(1e-12, q.Guide ? o.GuideGapTargetM : o.GapTargetM), Math.Max(q.Continuity == AfsContinuity.G0 ? 0.0 : q.AngleMaxDeg / (q.Mirror ? o.MirrorTargetDeg : q.Guide ? o.GuideTargetDeg : o.AngleTargetDeg), q.Continuity == AfsContinuity.G2 ? q.CurvatureMaxPct / Math.Max(1e-12, o.CurvatureTargetPct) : 0.0));
        }

        /// Worst normalized miss over everything a contact promises (spans and constraint
        /// contacts).
        private static double MissAll(AfsResult r, AfsOptions o)
        {
            double spans = r.Quality.Count == 0 ? 0.0 : r.Quality.Max(q => Miss(q, o));
            // Unlike FullMiss, this reads ConstraintQuality without a null check.
            double cons = r.ConstraintQuality.Count == 0 ? 0.0 : r.ConstraintQuality.Max(q => q.GapMaxM / Math.Max(1e-12, o.GapTargetM));
            return Math.Max(spans, cons);
        }

        /// Constraint curves whose ends lie on a G1 or G2 span must leave it within that span's
        /// face tangent plane; reports each end that leaves it at more than a degree.
        private static IEnumerable<string> ConstraintConflicts(IList<AfsSpan> spans, IList<AfsConstraint> cons)
        {
            foreach (AfsConstraint c in cons.Where(c => c.Points.Count >= 2))
            {
                // Checks both ends of the curve: the start paired with the next point, and the end
                // paired with the one before it.
                foreach ((int near, int far) in new[] { (0, 1), (c.Points.Count - 1, c.Points.Count - 2) })
                {
                    Vec3 p0 = c.Points[near];
                    AfsSpan on = null;
                    AfsSample edge = default(AfsSample);
                    // Only span segments within 1e-4 of the end point qualify, and the nearest of
                    // them wins.
                    double best = 1e-4;
                    foreach (AfsSpan s in spans.Where(s => s.Applied == AfsContinuity.G1 || s.Applied == AfsContinuity.G2))
                    {
                        for (int k = 0; k < s.Samples.Count; k++)
                        {
                            // At the last sample, b is the same sample, so the segment has zero
                            // length and t is 0.
                            AfsSample a = s.Samples[k], b = s.Samples[Math.Min(k + 1, s.Samples.Count - 1)];
                            Vec3 ab = b.Point - a.Point;
                            double ll = ab.Dot(ab);
                            double t = ll > 0.0 ? Math.Max(0.0, Math.Min(1.0, (p0 - a.Point).Dot(ab) / ll)) : 0.0;
                            double gap = (a.Point + ab * t - p0).Length;
                            if (gap < best)
                            {
                                best = gap;
                                on = s;
                                // Takes the span sample nearer to the projected foot, which
                                // supplies the tangent and inward direction.
                                edge = t < 0.5 ? a : b;
                            }
                        }
                    }

                    if (on == null)
                    {
                        continue;
                    }

                    int far2 = far + (far - near);
                    // With three or more points, 4·P1 − 3·P0 − P2 gives the direction of the
                    // one-sided second-order difference at the end. With two points the chord is
                    // used.
                    Vec3 inward = (c.Points.Count >= 3 ? c.Points[far] * 4.0 - p0 * 3.0 - c.Points[far2] : c.Points[far] - p0).Normalized();
                    Vec3 face = edge.Tangent.Cross(edge.Inward).Normalized();
                    // The angle out of the face's tangent plane is asin of the direction's
                    // component along the face normal. The Min keeps Asin within its domain.
                    double angle = Math.Asin(Math.Min(1.0, Math.Abs(inward.Dot(face)))) * 180.0 / Math.PI;
                    if (angle > 1.0)
                    {
                        // The iterator is lazy, so nothing is checked until the caller enumerates
                        // the messages.
                        yield return string.Format("Constraint '{0}' leaves {1} at {2:0.#}° out of its face's tangent plane: {3} ", c.Name, on.Name, angle, on.Applied) + "there and the curve cannot both hold (let the curve leave the edge along the face, or set that edge to Contact).";
                    }
                }
            }
        }
    }
}
