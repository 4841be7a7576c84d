/*
 * Assembles and checks a fill made of degree-5 B-spline pieces that share one knot vector and a
 * per-piece map into a common set of control points. The helpers build least-squares systems by
 * storing lower-triangle entries for free controls and moving fixed controls to the right-hand
 * side. They also solve small dense systems, grade knots, order graph vertices and project points
 * onto a sampled shape. Measure walks every loop sample to the piece side that best matches it and
 * records gap, normal angle and curvature mismatch per span. It repeats the angle, gap and
 * curvature checks along edges shared by two pieces, scans each piece for turned-over or collapsed
 * grid cells, and sets the pass flag from these results.
 */
namespace AdvancedSurfaceTools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;

    public static partial class AfsNet
    {
        /// <summary>
        /// Adds piece fi's share to stat, one block per knot cell that has nonzero width in both
        /// directions. Each block holds mm weights between the 6×6 controls over the cell, and only
        /// rows of free controls count. A product with a fixed control goes to the right-hand side,
        /// and a free–free product is stored only where vb ≤ va, so the matrix is held as its lower
        /// triangle.
        /// </summary>
        private static void EnergyTruePiece(Model m, Sys stat, int fi, NurbsSurface reference)
        {
            var bk = new BendingCells();
            bk.reference = reference;
            bk.n = m.N;
            int[,] m1 = m.Map[fi];
            bk.kn = m.Knots;
            bk.K = 6; bk.mm = bk.K * bk.K;
            // Six abscissae on [-1, 1], symmetric about zero, with matching weights that sum to 2;
            // K = 6 also equals the number of controls per direction over one cell, so mm = 36.
            bk.gx = new double[]{ -0.932469514203152, -0.6612093864662645, -0.2386191860831969, 0.2386191860831969, 0.6612093864662645, 0.932469514203152 };
            bk.gw = new double[]{ 0.1713244923791704, 0.3607615730481386, 0.467913934572691, 0.467913934572691, 0.3607615730481386, 0.1713244923791704 };
            bk.cells = new List<(int, int)>();
            // Cells start at knot index 5 because cell [kn[c], kn[c+1]) is covered by the controls
            // c−5 to c; zero-width cells from repeated knots are skipped, so no empty block is
            // built.
            for (int c = 5; c < bk.n; c++)
            {
                for (int d = 5; d < bk.n; d++)
                {
                    if (bk.kn[c + 1] > bk.kn[c] && bk.kn[d + 1] > bk.kn[d])
                    {
                        bk.cells.Add((c, d));
                    }
                }
            }
            bk.blocks = new double[bk.cells.Count][];
            // Runs bk.CellBending once per cell index in parallel; the loop below reads bk.blocks[ci] as a
            // flat mm×mm array, and Parallel.For returns only after every iteration has finished.
            Parallel.For(0, bk.cells.Count, bk.CellBending);
            for (int ci = 0; ci < bk.cells.Count; ci++)
            {
                (int a, int b) = bk.cells[ci];
                double[] blk = bk.blocks[ci];
                for (int aa = 0; aa < bk.mm; aa++)
                {
                    // Local control aa maps to offset (aa % K, aa / K) from the cell's first
                    // control: with K = 6, aa = 13 gives (1, 2), the map entry [a−4, b−3].
                    int ga = m1[a - 5 + aa % bk.K, b - 5 + aa / bk.K];
                    // Free gives the unknown's index for a free control and a negative value for a
                    // fixed one; rows of fixed controls add nothing.
                    int va = m.Free[ga];
                    if (va < 0) continue;

                    for (int bb = 0; bb < bk.mm; bb++)
                    {
                        double wgt = blk[aa * bk.mm + bb];
                        if (wgt == 0.0) continue;

                        int gb = m1[a - 5 + bb % bk.K, b - 5 + bb / bk.K];
                        int vb = m.Free[gb];
                        // A fixed partner is already known, so its term wgt·pb moves to the
                        // right-hand side with a minus sign, once per coordinate.
                        if (vb < 0)
                        {
                            Vec3 pb = m.Pos[gb];
                            stat.WeakRhs(3 * va, -wgt * pb.X);
                            stat.WeakRhs(3 * va + 1, -wgt * pb.Y);
                            stat.WeakRhs(3 * va + 2, -wgt * pb.Z);
                        }
                        else if (vb <= va)
                        {
                            // x, y and z use the separate unknowns 3v, 3v+1 and 3v+2 and never
                            // couple, so each pair fills three diagonal-aligned entries.
                            for (int k = 0; k < 3; k++)
                            {
                                stat.AddWeak(3 * va + k, 3 * vb + k, wgt);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Solves A·x = b by Gaussian elimination with partial pivoting on copies, so A and b stay
        /// unchanged, and returns null once a column's best pivot is below 1e-14. Example: A =
        /// [[0,1],[2,3]] and b = [1,5] swap to [[2,3],[0,1]] with x = [5,1]. Nothing is left to
        /// eliminate, so back substitution gives x1 = 1 and x0 = (5 − 3)/2 = 1.
        /// </summary>
        private static double[] SolveDense(double[,] A, double[] b)
        {
            int n = b.Length;
            double[,] a = (double[,])A.Clone();
            double[] x = (double[])b.Clone();
            for (int k = 0; k < n; k++)
            {
                int p = k;
                for (int i = k + 1; i < n; i++)
                {
                    if (Math.Abs(a[i, k]) > Math.Abs(a[p, k]))
                    {
                        p = i;
                    }
                }
                if (Math.Abs(a[p, k]) < 1e-14)
                {
                    return null;
                }
                if (p != k)
                {
                    for (int j = 0; j < n; j++)
                    {
                        (a[k, j], a[p, j]) = (a[p, j], a[k, j]);
                    }
                    (x[k], x[p]) = (x[p], x[k]);
                }
                // Zeroes column k below the pivot; entries left of k are already zero in these
                // rows, so j starts at k.
                for (int i = k + 1; i < n; i++)
                {
                    double f = a[i, k] / a[k, k];
                    if (f != 0)
                    {
                        for (int j = k; j < n; j++) a[i, j] -= f * a[k, j];
                        x[i] -= f * x[k];
                    }
                }
            }
            // Back substitution over the upper triangle, reusing x as both the right-hand side and
            // the result.
            for (int i = n - 1; i >= 0; i--)
            {
                double s = x[i];
                for (int j = i + 1; j < n; j++) s -= a[i, j] * x[j];
                x[i] = s / a[i, i];
            }
            return x;
        }

        /// <summary>
        /// True only when every control on all four borders of every piece is fixed (Free &lt; 0);
        /// a single free border control makes it false, and an empty piece list gives true.
        /// </summary>
        private static bool FlowSidesGiven(Model m, Layout lay)
        {
            int n = m.N;
            for (int fi = 0; fi < lay.F.Count; fi++)
            {
                for (int s = 0; s < n; s++)
                {
                    if (m.Free[m.Map[fi][s, 0]] >= 0 || m.Free[m.Map[fi][s, n - 1]] >= 0 ||
                        m.Free[m.Map[fi][0, s]] >= 0 || m.Free[m.Map[fi][n - 1, s]] >= 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Evaluates piece fi at (u, v) as the sum over its 6×6 controls weighted by products of
        /// the basis values from Basis. su and sv serve as the map indices of the first of those
        /// six controls in each direction, and zero weights are skipped.
        /// </summary>
        private static Vec3 PointOf(Model m, int fi, double u, double v)
        {
            int n = m.N;
            (int su, double[,] nu) = Basis(m.Knots, n, u, 0);
            (int sv, double[,] nv) = Basis(m.Knots, n, v, 0);
            var p = new Vec3(0, 0, 0);
            for (int a = 0; a <= 5; a++)
            {
                for (int b = 0; b <= 5; b++)
                {
                    double w = nu[0, a] * nv[0, b];
                    if (w != 0)
                    {
                        p += m.Pos[m.Map[fi][su + a, sv + b]] * w;
                    }
                }
            }
            return p;
        }

        /// <summary>
        /// Gathers the vertices of the first mesh.Interior triangles and sums, per vertex, the
        /// cross products of its triangles' edges, so larger triangles weigh more and winding sets
        /// the side. The summed normals are normalized and the points are passed through toN. Both
        /// arrays follow one vertex order, so P[i] and N[i] belong together, and vertices used only
        /// by later triangles are left out.
        /// </summary>
        private static (Vec3[] P, Vec3[] N) ShapeOf(AfsShape.Mesh mesh, Func<Vec3, Vec3> toN)
        {
            var set = new HashSet<int>();
            var normal = new Dictionary<int, Vec3>();
            for (int i = 0; i < mesh.Interior; i++)
            {
                int[] t = mesh.Tris[i];
                Vec3 w = (mesh.P[t[1]] - mesh.P[t[0]]).Cross(mesh.P[t[2]] - mesh.P[t[0]]);
                foreach (int v in t)
                {
                    set.Add(v);
                    normal[v] = normal.TryGetValue(v, out Vec3 s) ? s + w : w;
                }
            }
            int[] verts = set.ToArray();
            return (verts.Select(v => toN(mesh.P[v])).ToArray(), verts.Select(v => normal[v].Normalized()).ToArray());
        }

        /// <summary>
        /// Finds the nearest shape sample by a linear scan of squared distances, then projects p
        /// onto the plane through that sample with its normal; ShapeP must not be empty. With q =
        /// (0,0,0), w = (0,0,1) and p = (1,2,3) the result is (1,2,0); the projection needs w of
        /// unit length, as ShapeOf's normals have.
        /// </summary>
        private static Vec3 OntoShape(Model m, Vec3 p)
        {
            int ai = 0;
            double d2 = double.MaxValue;
            for (int i = 0; i < m.ShapeP.Length; i++)
            {
                double d = (m.ShapeP[i] - p).Dot(m.ShapeP[i] - p);
                if (d < d2)
                {
                    d2 = d;
                    ai = i;
                }
            }
            Vec3 q = m.ShapeP[ai], w = m.ShapeN[ai];
            return p - w * (p - q).Dot(w);
        }

        /// <summary>
        /// Adds one weighted least-squares row Σ wgt·X[ctrl] ≈ target to sys in normal-equation
        /// form, with fixed controls subtracted from the target. Each free pair adds w·wgt·wg2 to
        /// the lower-triangle entry for x, y and z, and each free control adds w·wgt·b to B.
        /// Example: terms (c1, 0.5) free and (c2, 0.5) fixed at P give b = target − 0.5·P, B +=
        /// 0.5·w·b and diagonal += 0.25·w.
        /// </summary>
        private static void TargetRow(Model m, Sys sys, List<(int, double)> terms, Vec3 target, double w)
        {
            var free = new List<(int, double)>(terms.Count);
            Vec3 b = target;
            foreach ((int ctrl, double wgt) in terms)
            {
                int v = m.Free[ctrl];
                if (v < 0)
                {
                    b -= m.Pos[ctrl] * wgt;
                }
                else
                {
                    free.Add((v, wgt));
                }
            }
            foreach ((int v, double wgt) in free)
            {
                sys.B[3 * v] += w * wgt * b.X;
                sys.B[3 * v + 1] += w * wgt * b.Y;
                sys.B[3 * v + 2] += w * wgt * b.Z;
                foreach ((int u, double wg2) in free)
                {
                    // Skipping u > v keeps the lower triangle; a control listed twice still sums
                    // correctly, since its two entries meet each other with u = v and add 2·w1·w2
                    // on top of w1² and w2².
                    if (u > v)
                    {
                        continue;
                    }
                    double s = w * wgt * wg2;
                    sys.Add(3 * v, 3 * u, s);
                    sys.Add(3 * v + 1, 3 * u + 1, s);
                    sys.Add(3 * v + 2, 3 * u + 2, s);
                }
            }
            Keep(sys, free, b, w);
        }

        /// <summary>
        /// Starts from uniform degree-5 knots for n controls and replaces kn[6] to kn[4+last] with
        /// a blend of even spacing t and cosine spacing (1 − cos πt)/2, which packs knots toward
        /// both ends. Grading 0 keeps t and grading 1 gives pure cosine. Example: n = 8 gives last
        /// = 3, and j = 1 gives t = 1/3 and a cosine value of 0.25, so grading 0.5 gives about
        /// 0.2917.
        /// </summary>
        private static double[] Knots(int n, double grading)
        {
            double[] kn = BsplineLsq.UniformKnots(n, 5);
            int last = n - 5;
            for (int j = 1; j < last; j++)
            {
                double t = (double)j / last;
                kn[5 + j] = (1 - grading) * t + grading * (1 - Math.Cos(Math.PI * t)) / 2;
            }
            return kn;
        }

        /// <summary>
        /// Sum of segment lengths; a list with fewer than two points gives 0.
        /// </summary>
        private static double PathLength(List<Vec3> p)
        {
            double len = 0;
            for (int i = 1; i < p.Count; i++)
            {
                len += (p[i] - p[i - 1]).Length;
            }
            return len;
        }

        // 0 to 1, levelled off at each end.
        private static double Smooth(double t)
        {
            // Inputs outside [0, 1] are clamped first; t = 0.25 gives 0.0625·2.5 = 0.15625, and t
            // = 0.5 gives 0.5.
            t = Math.Max(0, Math.Min(1, t));
            return t * t * (3 - 2 * t);
        }

        // Reverse Cuthill-McKee, taking the first unnumbered vertex of each component, its lowest-degree one.
        private static int[] Rcm(HashSet<int>[] adj)
        {
            int n = adj.Length;
            var seen = new bool[n];
            var order = new List<int>(n);
            while (order.Count < n)
            {
                int start = -1;
                // Strict < keeps the lowest index among vertices tied for lowest degree; this scan
                // runs once per component.
                for (int v = 0; v < n; v++)
                    if (!seen[v] && (start < 0 || adj[v].Count < adj[start].Count))
                        start = v;
                var q = new Queue<int>();
                q.Enqueue(start);
                seen[start] = true;
                while (q.Count > 0)
                {
                    int v = q.Dequeue();
                    order.Add(v);
                    // Unseen neighbours are marked when queued, so none is queued twice, and they
                    // are taken in increasing degree.
                    foreach (int w in adj[v].Where(u => !seen[u]).OrderBy(u => adj[u].Count))
                    {
                        seen[w] = true;
                        q.Enqueue(w);
                    }
                }
            }
            // Entry k of the reversed order is the vertex placed k-th; an empty adjacency gives an
            // empty array.
            order.Reverse();
            return order.ToArray();
        }

        /// <summary>
        /// Fills res from the finished pieces in four stages. It builds one quality record per span
        /// from its loop samples, checks gap, angle and curvature along inner edges, scans each
        /// piece for folds, and sets res.Passed. Samples near zones, dips or corners feed the zone
        /// maxima instead of the span's own.
        /// </summary>
        private static void Measure(AfsNetResult res, IList<AfsSpan> spans, LoopData loop, Func<Vec3, Vec3> toN, Layout lay, double size, List<(double, double)> zones, List<(double, double)> g2zones, List<double> cornerAt, AfsOptions o)
        {
            // One record per span in span order, so quals[si] matches spans[si].
            var quals = spans.Select(sp => new AfsSpanQuality
            {
                Name = sp.Name,
                Continuity = sp.Applied,
                Points = sp.Samples.Count,
                Mirror = sp.HasReference && sp.Reference == AfsReference.Mirror,
                Guide = sp.Reference == AfsReference.Guide
            }).ToList();
            // kMax and kWorst are shared by all spans and serve only to pick the text of
            // res.CurvatureWorst and res.AngleWorst.
            double kMax = 0, kWorst = 0;
            // Every piece side that lies on the loop.
            var welds = new List<(Edge e, int fa, int fb)>();
            for (int fi = 0; fi < lay.F.Count; fi++)
                for (int s = 0; s < 4; s++)
                    if (lay.E[lay.F[fi].E[s]].OnLoop)
                        welds.Add((lay.E[lay.F[fi].E[s]], fi, s));
            int nearHint = -1;
            for (int si = 0; si < spans.Count; si++)
            {
                AfsSpan sp = spans[si];
                AfsSpanQuality q = quals[si];
                // Angle and curvature are measured only for spans applied as G1 or G2 that have a
                // reference; other spans get the gap alone.
                bool refer = (sp.Applied == AfsContinuity.G1 || sp.Applied == AfsContinuity.G2) && sp.HasReference;
                for (int j = 0; j < sp.Samples.Count; j++)
                {
                    AfsSample sa = sp.Samples[j];
                    double sArc = Nearest(loop, toN(sa.Point), out _, ref nearHint);
                    (Edge w1, int w1p, int w1s) pw = default;
                    double pf = 0, best = double.MinValue;
                    foreach ((Edge w, int fa, int s) in welds)
                    {
                        double g = loop.Wrap(sArc - w.S0);
                        double len = w.S1 - w.S0;
                        // g is how far past the weld's start the sample lies, going forward around
                        // the loop. A weld is kept if g is within its length, or if g is within
                        // 1e-9 of a full loop (just before the start), which counts as g = 0.
                        // Example: loop 10, weld 2..4, sArc 3 gives g = 1.
                        if (g > len + 1e-9 && loop.Length - g > 1e-9) continue;
                        if (g > len + 1e-9) g = 0;

                        // The one of them whose direction along matches the sample best.
                        List<Vec3> pp = w.Path;
                        // wt is the sample's fraction along the weld, and i the polyline segment
                        // at that fraction, clamped so i+1 exists: 11 path points with wt = 0.55
                        // give i = 5.
                        double wt = len > 0 ? Math.Min(1, g / len) : 0;
                        int i = Math.Max(0, Math.Min(pp.Count - 2, (int)(wt * (pp.Count - 1))));
                        Vec3 dir = pp[i + 1] - pp[i];
                        dir = dir.Normalized();
                        double al = dir.Dot(sa.Tangent);
                        // The dot is signed, so a weld running against the sample's tangent loses;
                        // pf flips wt for a reversed side, so it is measured in the piece's own
                        // side direction.
                        if (al > best) { best = al; pw = (w, fa, s); pf = lay.F[fa].Rev[s] ? 1 - wt : wt; }
                    }
                    // pw stays default when no weld covers the sample, and then that sample is not
                    // measured at all.
                    if (pw.Item1 != null)
                    {
                        NurbsSurface sa1 = res.Patches[pw.w1p];
                        // Closest gets the side, the sample point and pf and returns the side
                        // parameter uv and the gap; the span keeps its largest gap and the point
                        // where it occurred.
                        double uv = Closest(sa1, pw.w1s, sa.Point, pf, out double gap);
                        if (gap > q.GapMaxM) { q.GapMaxM = gap; q.WorstAt = sa.Point; }
                        if (refer)
                        {
                            (double a1, double b1) = UvOf(pw.w1s, uv);
                            Vec3 ni = sa1.Normal(Clamp(a1), Clamp(b1));
                            Vec3 nr = RefNormal(loop, sp, sa, sArc);
                            // The absolute dot ignores which way each normal points, so the angle
                            // lies in [0°, 90°]; a dot of 0.9998 gives about 1.15°.
                            double ang = Math.Acos(Math.Min(1, Math.Abs(ni.Dot(nr)))) * 180 / Math.PI;
                            if (SpanTrace != null && SpanTrace == sp.Name && (j < 4 || j >= sp.Samples.Count - 4))
                            {
                                Vec3 dUfull = CrossDerivative(sa1, pw.w1s, uv);
                                Vec3 p0 = At(sa1, pw.w1s, Math.Max(0, uv - 1e-4), 0), p1 = At(sa1, pw.w1s, Math.Min(1, uv + 1e-4), 0);
                                Vec3 dAcross = p1 - p0;
                                double az = dUfull.Length > 0 ? Math.Asin(Math.Max(-1, Math.Min(1, nr.Dot(dUfull) / dUfull.Length))) * 180 / Math.PI : 0;
                                double az2 = dAcross.Length > 0 ? Math.Asin(Math.Max(-1, Math.Min(1, nr.Dot(dAcross) / dAcross.Length))) * 180 / Math.PI : 0;
                                Console.WriteLine($"    parts {sp.Name} {j}: the face's normal against the surface's direction across {az:0.####}°, along the edge {az2:0.####}°");
                            }
                            if (SpanTrace != null && SpanTrace == sp.Name) Console.WriteLine($"    trace {sp.Name} {j}: piece {pw.w1p} side {pw.w1s} t {uv:0.####} gap {gap * 1e6:0.###} µm angle {ang:0.####}° (sample tangent vs the loop {Math.Acos(Math.Min(1, Math.Abs(sa.Tangent.Dot(loop.Direction(sArc))))) * 180 / Math.PI:0.####}°)");
                            bool nearF = false;
                            // |Wrap(sArc − ax + L/2) − L/2| is the distance around the loop the
                            // short way if Wrap folds into [0, L): L = 10, sArc 9.5 and ax 0.5
                            // give Wrap(14) = 4 and |4 − 5| = 1.
                            foreach ((double ax, double rad) in zones)
                                if (Math.Abs(loop.Wrap(sArc - ax + loop.Length / 2) - loop.Length / 2) < ZoneOf(pw.w1, loop, rad))
                                    nearF = true;
                            // nearF (face zones and corners) excludes the sample from the fold and
                            // curvature checks. near (also dips, and corners unless StrictCorners)
                            // sends its angle to the zone maximum, so a dip only changes where the
                            // angle is filed.
                            bool near = nearF;
                            foreach (double ax in lay.DipsAt)
                                if (Math.Abs(loop.Wrap(sArc - ax + loop.Length / 2) - loop.Length / 2) < (o.CornerZone * loop.Length))
                                    near = true;
                            foreach (double ax in cornerAt)
                                if (Math.Abs(loop.Wrap(sArc - ax + loop.Length / 2) - loop.Length / 2) < (o.CornerZone * loop.Length))
                                {
                                    nearF = true;
                                    if (!StrictCorners) near = true;
                                }
                            if (near)
                            {
                                res.ZoneAngleMaxDeg = Math.Max(res.ZoneAngleMaxDeg, ang);
                            }
                            else
                            {
                                if (ang > kWorst) { kWorst = ang; res.AngleWorst = $"{q.Name} sample {j} of {sp.Samples.Count}, piece {pw.w1p} side {pw.w1s} t {uv:0.###}, {ang:0.###}°"; }
                                q.AngleMaxDeg = Math.Max(q.AngleMaxDeg, ang);
                            }
                            if (!nearF)
                            {
                                // A piece that runs back out of the face rather than into it counts as folded back.
                                if (Inward(sa1, pw.w1s, uv).Dot(sa.Inward) <= 0)
                                    q.FoldedBack++;
                            }
                            if (SpanTrace != null && SpanTrace == sp.Name && (j % 20) == 0)
                            {
                                var inw = Inward(sa1, pw.w1s, uv);
                                Console.WriteLine($"    fold {sp.Name} {j}: piece {pw.w1p} side {pw.w1s} t {uv:0.###} into ({inw.X * 1e6:0.###}, {inw.Y * 1e6:0.###}, {inw.Z * 1e6:0.###}) µm, the face's inward ({sa.Inward.X:0.##}, {sa.Inward.Y:0.##}, {sa.Inward.Z:0.##}), at ({sa.Point.X * 1000:0.#}, {sa.Point.Y * 1000:0.#}, {sa.Point.Z * 1000:0.#})");
                            }
                            // For G2, kS, the surface's normal curvature across the span, must agree with kR, the
                            // sample's own there.
                            bool nearG2 = g2zones.Any(z => Math.Abs(loop.Wrap(sArc - z.Item1 + loop.Length / 2) - loop.Length / 2) < ZoneOfG2(pw.w1, loop, z.Item2));
                            // nearG2 only picks which maximum a curvature goes into; the check
                            // itself is skipped whenever nearF.
                            if (sp.Applied == AfsContinuity.G2 && sa.HasCurvature && !nearF)
                            {
                                // s1 and s2 are the first and second derivatives across the side
                                // at uv, and kSamp = n·s2/|s1|² is the surface's normal curvature
                                // in direction s1.
                                Vec3 s1 = CrossDerivative(sa1, pw.w1s, uv), s2 = CrossSecond(sa1, pw.w1s, uv);
                                double s11 = s1.Dot(s1);
                                if (s11 > 0)
                                {
                                    // The patch's own normal at the point, turned toward the reference normal.
                                    Vec3 pn = sa1.Normal(Clamp(UvOf(pw.w1s, uv).Item1), Clamp(UvOf(pw.w1s, uv).Item2));
                                    if (pn.Dot(nr) < 0) pn = -pn;
                                    double kSamp = pn.Dot(s2) / s11;
                                    // kSpanN evaluates the sample's form L·a² + 2M·a·b + N·b²,
                                    // where a and b are s1's tangent and inward parts, divided by
                                    // |s1|², so both curvatures use direction s1. Example: s1
                                    // purely inward with length 2 gives a = 0, b = 2 and kSpanN =
                                    // 4N/4 = N.
                                    double kSamp0 = s1.Dot(sa.Tangent);
                                    double nL = s1.Dot(sa.Inward);
                                    double kSpanN = (sa.L * kSamp0 * kSamp0 + 2 * sa.M * kSamp0 * nL + sa.N * nL * nL) / s11;

                                    // With G2ByInward, the surface's curvature is taken along the
                                    // sample's inward direction and compared with sa.N directly; a
                                    // NaN result keeps the values from above.
                                    if (G2ByInward)
                                    {
                                        double kA = ContinuityMeasure.NormalCurvature(sa1, Clamp(UvOf(pw.w1s, uv).Item1), Clamp(UvOf(pw.w1s, uv).Item2), sa.Inward, nr);
                                        if (!double.IsNaN(kA)) { kSamp = kA; kSpanN = sa.N; }
                                    }

                                    // The curvature compared against, floored so a near-flat sample does not blow the percentage up.
                                    double mag = Math.Max(Math.Max(Math.Abs(kSpanN), 0.1 * Math.Abs(sa.L)), 1.0 / (o.FlatFloor * size));
                                    // Example: with 1/(FlatFloor·size) = 1, kSpanN = 0.5 and L =
                                    // 3, mag = max(0.5, 0.3, 1) = 1, so kSamp = 0.8 gives 30 %.
                                    double kpct = 100 * Math.Abs(kSamp - kSpanN) / mag;
                                    if (SpanTrace != null && SpanTrace == sp.Name) Console.WriteLine($"    curv {sp.Name} {j}: piece {pw.w1p} side {pw.w1s} t {uv:0.####} kS {kSamp:0.####} kR {kSpanN:0.####} (N {sa.N:0.###} L {sa.L:0.###} M {sa.M:0.###}; skew {kSamp0 / Math.Sqrt(s11):0.####}) {kpct:0.##} %{(nearG2 ? " zone" : "")}");
                                    if (nearG2)
                                        res.ZoneCurvatureMaxPct = Math.Max(res.ZoneCurvatureMaxPct, kpct);
                                    else
                                    {
                                        if (kpct > kMax)
                                            kMax = kpct;
                                        // kMax is raised first, so ties also match here and a
                                        // later sample of equal percentage replaces the recorded
                                        // worst place.
                                        if (kpct >= kMax)
                                            res.CurvatureWorst = $"{q.Name} sample {j} of {sp.Samples.Count}, side t {uv:0.###}, kS {kSamp:0.###} kR {kSpanN:0.###} along {sa.L:0.###} 1/m";
                                        q.CurvatureMaxPct = Math.Max(q.CurvatureMaxPct, kpct);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            res.Quality = quals;
            var cornerPts = cornerAt.Select(c => loop.Point(c)).ToList();
            // A zone's radius is 0.03·L times its rad/2 clamped to 1..5, so rad 4 gives 0.06·L.
            var zonePts = zones.Select(z => (loop.Point(z.Item1), 0.03 * loop.Length * Math.Min(5, Math.Max(1, z.Item2 / 2)))).ToList();
            double cornerR = o.CornerZone * loop.Length;
            // Where along each inner edge its two pieces are compared: over the knot cells, or spread evenly.
            var innerCuv = new List<double>();
            // Each nonzero knot interval gets InnerPerSpan evenly spaced values starting at its
            // left end, four times as many in the first two and last two intervals, and 1 is
            // appended. Otherwise there are InnerSamples + 1 even values from 0 to 1.
            if (InnerByKnots && res.Knots != null)
            {
                var ivs = new List<(double, double)>();
                for (int i = 0; i + 1 < res.Knots.Length; i++)
                    if (res.Knots[i + 1] - res.Knots[i] >= 1e-12) ivs.Add((res.Knots[i], res.Knots[i + 1]));
                for (int i = 0; i < ivs.Count; i++)
                {
                    int n = i < 2 || i >= ivs.Count - 2 ? 4 * InnerPerSpan : InnerPerSpan;
                    for (int j = 0; j < n; j++)
                        innerCuv.Add(ivs[i].Item1 + (ivs[i].Item2 - ivs[i].Item1) * j / n);
                }
                innerCuv.Add(1);
            }
            else
                for (int i = 0; i <= InnerSamples; i++) innerCuv.Add((double)i / InnerSamples);
            double innerMean = 0;
            int innerN = 0;
            double innerL = 0;
            // innerL, the largest |L| or |N| of any sample floored at 1/size, is the common scale
            // for inner curvature percentages: size 0.05 gives a floor of 20.
            foreach (AfsSpan sp in spans)
                foreach (AfsSample s in sp.Samples) innerL = Math.Max(innerL, Math.Max(Math.Abs(s.L), Math.Abs(s.N)));
            if (innerL < 1.0 / size) innerL = 1.0 / size;
            foreach (Edge e in lay.E)
            {
                // Only edges shared by exactly two pieces and with nonzero Across are compared.
                if (e.Faces.Count != 2 || e.Across == 0) continue;
                (int fA, int sA) = e.Faces[0];
                (int fB, int sB) = e.Faces[1];
                foreach (double t in innerCuv)
                {
                    // A dip at end A drops the first half of the samples, and one at end B drops
                    // the second half.
                    if (e.DipA && t < 0.5) continue;
                    if (e.DipB && t > 0.5) continue;
                    // Flipping t for a reversed side makes both pieces sample the same point of
                    // the shared edge.
                    double tA = lay.F[fA].Rev[sA] ? 1 - t : t;
                    double tB = lay.F[fB].Rev[sB] ? 1 - t : t;
                    (double ua, double va) = UvOf(sA, tA);
                    (double ub, double vb) = UvOf(sB, tB);
                    Vec3 pA = res.Patches[fA].Point(ua, va);
                    Vec3 pB = res.Patches[fB].Point(ub, vb);
                    res.InnerGapMaxM = Math.Max(res.InnerGapMaxM, (pA - pB).Length);
                    Vec3 nA = res.Patches[fA].Normal(Clamp(ua), Clamp(va));
                    Vec3 nB = res.Patches[fB].Normal(Clamp(ub), Clamp(vb));
                    double jp = Math.Acos(Math.Min(1, Math.Abs(nA.Dot(nB)))) * 180 / Math.PI;
                    // Without StrictCorners, samples on an edge with a fixed end lying within
                    // cornerR of a corner go only to the zone angle. With StrictCorners, samples
                    // inside any zone circle do. Either way the sample then skips the curvature
                    // check and the inner angle maximum.
                    if (InnerZones && !StrictCorners && (lay.V[e.A].Fixed || lay.V[e.B].Fixed))
                    {
                        Vec3 w = toN(pA);
                        if (cornerPts.Any(c => (c - w).Length < cornerR))
                        {
                            res.ZoneAngleMaxDeg = Math.Max(res.ZoneAngleMaxDeg, jp);
                            continue;
                        }
                    }
                    if (StrictCorners && zonePts.Any(z => (z.Item1 - toN(pA)).Length < z.Item2))
                    {
                        res.ZoneAngleMaxDeg = Math.Max(res.ZoneAngleMaxDeg, jp);
                        continue;
                    }
                    // Curvature is compared only over the middle of the edge, t from InnerCurvFrom
                    // to 1 − InnerCurvFrom.
                    if (t >= InnerCurvFrom && t <= 1 - InnerCurvFrom)
                    {
                    // The two pieces' normal curvatures along the direction across the edge, taken from the first
                    // piece's normal and the edge's own direction.
                    (double dua, double dva) = CurvatureUv(sA, tA);
                    (double dub, double dvb) = CurvatureUv(sB, tB);
                    // The chord over t ± 0.001 along side A, clamped to [0, 1], gives the edge
                    // direction.
                    Vec3 along = res.Patches[fA].Point(Math.Min(1, UvOf(sA, Math.Min(1, tA + 0.001)).Item1), Math.Min(1, UvOf(sA, Math.Min(1, tA + 0.001)).Item2)) - res.Patches[fA].Point(Math.Max(0, UvOf(sA, Math.Max(0, tA - 0.001)).Item1), Math.Max(0, UvOf(sA, Math.Max(0, tA - 0.001)).Item2));
                    // nA × along lies in A's tangent plane across the edge. Both pieces'
                    // curvatures use this direction with nA as the sign reference, so they can be
                    // subtracted, and a near-zero cross skips the point.
                    Vec3 dd = nA.Cross(along);
                    if (dd.Length > 1e-15)
                    {
                        dd = dd.Normalized();
                        double kA = ContinuityMeasure.NormalCurvature(res.Patches[fA], dua, dva, dd, nA);
                        double kB = ContinuityMeasure.NormalCurvature(res.Patches[fB], dub, dvb, dd, nA);
                        if (!double.IsNaN(kA) && !double.IsNaN(kB))
                        {
                            // The difference is a percentage of innerL rather than of either
                            // curvature, so a flat point does not inflate it.
                            double ipct = 100 * Math.Abs(kA - kB) / innerL;
                            res.InnerCurvatureMaxPct = Math.Max(res.InnerCurvatureMaxPct, ipct);
                            innerMean += ipct;
                            innerN++;
                        }
                    }
                    }
                    // Strict >, so the first sample with the largest angle keeps the description.
                    if (jp > res.InnerAngleMaxDeg)
                    {
                        res.InnerAngleMaxDeg = jp;
                        // Names t and whether each end vertex is in Ev, fixed on the loop, or
                        // neither.
                        res.InnerWorst = $"{t:0.###} along (A {(lay.Ev.Contains(e.A) ? "a centre" : lay.V[e.A].Fixed ? "on the loop" : "inside")}, B {(lay.Ev.Contains(e.B) ? "a centre" : lay.V[e.B].Fixed ? "on the loop" : "inside")})";
                    }
                }
            }
            res.InnerCurvatureMeanPct = innerN > 0 ? innerMean / innerN : 0;
            res.FoldedPieces = 0;
            res.FoldedWorst = "";
            // Fold scan: each piece's su × sv is sampled on a 25 × 25 grid over its full parameter
            // range.
            for (int fi = 0; fi < res.Patches.Count; fi++)
            {
                const int G = 24;
                var n = new Vec3[G + 1, G + 1];
                var ms = new List<double>();
                for (int gi = 0; gi <= G; gi++)
                    for (int gj = 0; gj <= G; gj++)
                    {
                        double u = Clamp((double)gi / G), v = Clamp((double)gj / G);
                        res.Patches[fi].Derivatives(res.Patches[fi].UMin + (res.Patches[fi].UMax - res.Patches[fi].UMin) * u, res.Patches[fi].VMin + (res.Patches[fi].VMax - res.Patches[fi].VMin) * v, out Vec3 su, out Vec3 sv);
                        n[gi, gj] = su.Cross(sv);
                        ms.Add(n[gi, gj].Length);
                    }
                ms.Sort();
                // The median length sets the scale (ms[312] of 625 values); only normals longer
                // than 2 % of it count as sized, so tiny ones cannot flag a turn-over.
                double med = ms[ms.Count / 2];
                bool sized(Vec3 x) => x.Length > 0.02 * med;
                int here = 0;
                string who = "";
                for (int i = 1; i < G; i++)
                    for (int j = 1; j < G; j++)
                    {
                        // A point is turned over when it and its previous neighbour in i or j are
                        // both sized and point opposite ways. Border rows and columns are never
                        // tested, and points at i = 1 or j = 1 are compared only in the other
                        // direction.
                        bool fold = (sized(n[i, j]) && ((i > 1 && sized(n[i - 1, j]) && n[i, j].Dot(n[i - 1, j]) < 0) || (j > 1 && sized(n[i, j - 1]) && n[i, j].Dot(n[i, j - 1]) < 0)));
                        // Collapsed means su × sv is shorter than PieceCollapsed times the median.
                        bool dead = n[i, j].Length < PieceCollapsed * med;
                        if (fold || dead)
                        {
                            here++;
                            if (who == "")
                                who = $"piece {fi} at ({i / (double)G:0.##}, {j / (double)G:0.##}) {(fold ? "turned over" : "collapsed")}";
                        }
                    }
                // A piece counts once however many grid points fail, and FoldedWorst keeps the
                // first failing piece's first point.
                if (here > 0)
                {
                    res.FoldedPieces++;
                    if (res.FoldedWorst == "")
                        res.FoldedWorst = who;
                }
            }
            // Inner curvature and the zone maxima are reported but do not enter the verdict.
            res.Passed = quals.All(x => x.Passes(o)) && res.InnerAngleMaxDeg <= InnerTarget(o) && res.InnerGapMaxM <= o.GapTargetM && res.FoldedPieces == 0;
        }
    }
}
