/*
 * Measures a finished fill against its boundary, its neighbours and itself, and holds the small
 * helpers the solve uses. Measure reads each span's samples and finds the patch side on the loop
 * whose direction fits best. From that side it records gap, normal angle, fold-back and curvature
 * error; samples near bend marks, dips and corners go into separate zone maxima. It then compares
 * neighbouring patches along interior edges and scans each patch for turned-over or collapsed
 * spots before it sets res.Passed. The side helpers share one convention: sides 0 to 3 run
 * counter-clockwise round the unit parameter square, and every offset steps into the patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static partial class FillNet
    {
        // Whether no point on any face's border is free in the model.
        static bool FlowSidesGiven(Model m, Layout lay)
        {
            int n = m.N;
            // m.Free holds a column index for a free point and a negative value for a fixed one.
            // The four tests cover the first and last row and column of each n-by-n map, so corner
            // points are tested twice.
            for (int fi = 0; fi < lay.F.Count; fi++)
                for (int k = 0; k < n; k++)
                    if (m.Free[m.Map[fi][k, 0]] >= 0
                        || m.Free[m.Map[fi][k, n - 1]] >= 0
                        || m.Free[m.Map[fi][0, k]] >= 0
                        || m.Free[m.Map[fi][n - 1, k]] >= 0)
                        return false;
            return true;
        }

        /// <summary>
        /// Evaluates face fi's tensor-product B-spline at (u, v) from the shared control positions.
        /// Basis gives, per direction, the first control index of the active span and the P+1
        /// values of row 0 (no derivatives). Each control point reached through m.Map[fi] is
        /// weighted by the product of its two values.
        /// </summary>
        static Vec3 PointOf(Model m, int fi, double u, double v)
        {
            int n = m.N;
            var (i1, b1) = Basis(m.Knots, n, u, 0);
            var (i2, b2) = Basis(m.Knots, n, v, 0);
            var p = new Vec3(0, 0, 0);
            for (int i = 0; i <= P; i++)
                for (int j = 0; j <= P; j++)
                {
                    double w = b1[0, i] * b2[0, j];
                    if (w != 0) p += m.Pos[m.Map[fi][i1 + i, i2 + j]] * w;
                }
            return p;
        }

        // The points of the mesh's interior triangles, mapped by toN, each with
        // its area-weighted unit normal.
        static (Vec3[] P, Vec3[] N) ShapeOf(FillShape.Mesh mesh, Func<Vec3, Vec3> toN)
        {
            var used = new HashSet<int>();
            var normal = new Dictionary<int, Vec3>();
            // Only the first mesh.Interior triangles count, so points used only by later triangles
            // are left out of both arrays.
            for (int t = 0; t < mesh.Interior; t++)
            {
                var tri = mesh.Tris[t];
                // The unnormalised cross product is twice the triangle's area, so summing it per
                // corner gives the area weighting before the final normalise.
                var z = (mesh.P[tri[1]] - mesh.P[tri[0]]).Cross(mesh.P[tri[2]] - mesh.P[tri[0]]);
                foreach (int v in tri) { used.Add(v); normal[v] = normal.TryGetValue(v, out var o) ? o + z : z; }
            }
            // Points and normals are both built from this one ids array, so entry i of each
            // belongs to the same vertex whatever order the set yields.
            var ids = used.ToArray();
            return (ids.Select(v => toN(mesh.P[v])).ToArray(), ids.Select(v => normal[v].Normalized()).ToArray());
        }

        /// <summary>
        /// Finds the nearest shape sample by brute force and drops p onto that sample's tangent
        /// plane along its unit normal. With q = (0,0,0), n = (0,0,1) and p = (1,2,3), the result
        /// is (1,2,0).
        /// </summary>
        static Vec3 OntoShape(Model m, Vec3 p)
        {
            int best = 0;
            double d = double.MaxValue;
            for (int i = 0; i < m.ShapeP.Length; i++)
            {
                double dd = (m.ShapeP[i] - p).Dot(m.ShapeP[i] - p);
                if (dd < d) { d = dd; best = i; }
            }
            var q = m.ShapeP[best];
            var n = m.ShapeN[best];
            return p - n * (p - q).Dot(n);
        }

        /// <summary>
        /// Adds one weighted least-squares row, sum of c times position equals target, to the
        /// normal equations. Fixed points move to the right side; free ones add w·ca·cb to the
        /// lower triangle only (b ≤ a), with the same value in each of the three coordinate blocks.
        /// Example: terms 0.5 on a free point and 0.5 on a fixed point at (2,0,0), target (3,0,0):
        /// fixcon is (2,0,0), B gains w and the diagonal gains 0.25w, which solves to x = 4.
        /// </summary>
        static void TargetRow(Model m, Sys sys, List<(int idx, double c)> terms, Vec3 target, double w)
        {
            var free = new List<(int col, double c)>(terms.Count);
            Vec3 fixcon = target;
            foreach (var (idx, c) in terms)
            {
                int j = m.Free[idx];
                if (j < 0) fixcon -= m.Pos[idx] * c; else free.Add((j, c));
            }
            foreach (var (a, ca) in free)
            {
                sys.B[3 * a] += w * ca * fixcon.X;
                sys.B[3 * a + 1] += w * ca * fixcon.Y;
                sys.B[3 * a + 2] += w * ca * fixcon.Z;
                foreach (var (b, cb) in free)
                {
                    if (b > a) continue;
                    double ww = w * ca * cb;
                    sys.Add(3 * a, 3 * b, ww); sys.Add(3 * a + 1, 3 * b + 1, ww); sys.Add(3 * a + 2, 3 * b + 2, ww);
                }
            }
        }

        /// <summary>
        /// Grading blends the interior knots t[P+1]..t[n-1] between uniform spacing (0) and cosine
        /// spacing (1), which crowds them towards both ends; the end knots stay as UniformKnots
        /// gives them. With last = 4 and grading 0.5, the first interior knot is 0.5·0.25 +
        /// 0.5·0.1464 ≈ 0.198.
        /// </summary>
        static double[] Knots(int n, double grading)
        {
            var t = BsplineLsq.UniformKnots(n, P);
            int last = n - P;
            for (int i = 1; i < last; i++)
            {
                double u = (double)i / last;
                t[P + i] = (1 - grading) * u + grading * (1 - Math.Cos(Math.PI * u)) / 2;
            }
            return t;
        }

        static double PathLength(List<Vec3> p)
        {
            double s = 0;
            // Sums the chord lengths of the polyline; fewer than two points give zero.
            for (int i = 1; i < p.Count; i++) s += (p[i] - p[i - 1]).Length;
            return s;
        }

        /// <summary>
        /// Clamps t to [0, 1] and applies 3t² − 2t³, whose slope is zero at both ends; 0.25 gives
        /// 0.15625.
        /// </summary>
        static double Smooth(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return t * t * (3 - 2 * t);
        }

        // Reverse Cuthill-McKee over the adjacency, one component after another.
        static int[] Rcm(HashSet<int>[] adj)
        {
            int n = adj.Length;
            var seen = new bool[n];
            var order = new List<int>(n);
            while (order.Count < n)
            {
                int start = -1;
                for (int v = 0; v < n; v++)
                    if (!seen[v] && (start < 0 || adj[v].Count < adj[start].Count)) start = v;
                var q = new Queue<int>(); q.Enqueue(start); seen[start] = true;
                while (q.Count > 0)
                {
                    int v = q.Dequeue();
                    order.Add(v);
                    // Neighbours are queued in ascending degree and marked when queued, so no
                    // vertex enters the order twice.
                    foreach (int u in adj[v].Where(u => !seen[u]).OrderBy(u => adj[u].Count)) { seen[u] = true; q.Enqueue(u); }
                }
            }
            // Reversing the whole breadth-first order gives the reverse Cuthill-McKee permutation
            // of 0..n-1.
            order.Reverse();
            return order.ToArray();
        }

        // End states decided from the finished surface and the loop.
        static void Measure(FillNetResult res, IList<FillSpan> spans, FillNet.LoopData loop, Func<Vec3, Vec3> toN, FillNet.Layout lay, double size, List<(double, double)> zones, List<(double, double)> g2zones, List<double> cornerAt, FillOptions o)
        {
            var quality = spans.Select(sp => new FillSpanQuality
            {
                Name = sp.Name,
                Continuity = sp.Applied,
                Points = sp.Samples.Count,
                Mirror = sp.HasReference && sp.Reference == FillReference.Mirror,
                Guide = sp.Reference == FillReference.Guide
            }).ToList();
            // Running maxima over non-exempt samples only; they decide when the worst-sample text
            // is rewritten.
            double curvMax = 0, angMax = 0;
            // Every face side that lies on the loop.
            var onLoop = new List<(FillNet.Edge Edge, int Face, int Side)>();
            for (int fi = 0; fi < lay.F.Count; fi++)
                for (int s = 0; s < 4; s++)
                    if (lay.E[lay.F[fi].E[s]].OnLoop) onLoop.Add((lay.E[lay.F[fi].E[s]], fi, s));
            for (int si = 0; si < spans.Count; si++)
            {
                var sp = spans[si];
                var q = quality[si];
                // Only G1 or G2 spans with a reference get angle, fold and curvature checks; other
                // spans get only the gap.
                bool angled = (sp.Applied == FillContinuity.G1 || sp.Applied == FillContinuity.G2) && sp.HasReference;
                for (int k = 0; k < sp.Samples.Count; k++)
                {
                    var smp = sp.Samples[k];
                    double sArc = Nearest(loop, toN(smp.Point), out double _);
                    // The loop side whose direction there best matches the sample's tangent.
                    (FillNet.Edge Edge, int Face, int Side) hit = default;
                    double tHit = 0, bestDot = double.MinValue;
                    foreach (var cand in onLoop)
                    {
                        // along is the distance from the side's start to the sample on the loop. A
                        // candidate is skipped when the sample lies past its end, unless along
                        // falls within 1e-9 of a full turn. That case is a sample just before S0
                        // by rounding, and the next line snaps it to 0.
                        double along = loop.Wrap(sArc - cand.Edge.S0);
                        double len = cand.Edge.S1 - cand.Edge.S0;
                        if (along > len + 1e-9 && loop.Length - along > 1e-9) continue;
                        if (along > len + 1e-9) along = 0;
                        var path = cand.Edge.Path;
                        double frac = len > 0 ? Math.Min(1, along / len) : 0;
                        // The polyline segment under the sample: with 11 path points and frac
                        // 0.37, 0.37·10 = 3.7 gives segment 3. The dot product is signed, so a
                        // side running against the sample's tangent scores low.
                        int seg = Math.Max(0, Math.Min(path.Count - 2, (int)(frac * (path.Count - 1))));
                        double dot = (path[seg + 1] - path[seg]).Normalized().Dot(smp.Tangent);
                        if (dot > bestDot)
                        {
                            bestDot = dot;
                            hit = cand;
                            // Rev flips the fraction into the face's own side parameter.
                            tHit = lay.F[cand.Face].Rev[cand.Side] ? 1 - frac : frac;
                        }
                    }
                    // A sample that no loop side covers is skipped for every figure, the gap
                    // included.
                    if (hit.Edge == null) continue;
                    var sf = res.Patches[hit.Face];
                    // Closest starts from tHit and returns the refined side parameter, with the
                    // distance to the sample as gap.
                    double t = Closest(sf, hit.Side, smp.Point, tHit, out double gap);
                    if (gap > q.GapMaxM) { q.GapMaxM = gap; q.WorstAt = smp.Point; }
                    if (!angled) continue;
                    var (uc, vc) = UvOf(hit.Side, t);
                    // Clamp keeps the normal read 1e-6 inside the parameter box rather than
                    // exactly on its border.
                    var ns = sf.Normal(Clamp(uc), Clamp(vc));
                    var nr = RefNormal(loop, sp, smp, sArc);
                    // The absolute value ignores which way either normal points, so ang lies
                    // between 0 and 90 degrees.
                    double ang = Math.Acos(Math.Min(1, Math.Abs(ns.Dot(nr)))) * 180 / Math.PI;
                    bool traced = SpanTrace != null && SpanTrace == sp.Name;
                    if (traced && (k < 4 || k >= sp.Samples.Count - 4))
                    {
                        var across = CrossDerivative(sf, hit.Side, t);
                        var back = At(sf, hit.Side, Math.Max(0, t - 0.0001), 0);
                        var alongEdge = At(sf, hit.Side, Math.Min(1, t + 0.0001), 0) - back;
                        // For the first and last four samples, these print the asin of the
                        // reference normal against the across derivative and against a short
                        // along-edge chord; 0° means perpendicular.
                        double aAcross = across.Length > 0 ? Math.Asin(Math.Max(-1, Math.Min(1, nr.Dot(across) / across.Length))) * 180 / Math.PI : 0;
                        double aAlong = alongEdge.Length > 0 ? Math.Asin(Math.Max(-1, Math.Min(1, nr.Dot(alongEdge) / alongEdge.Length))) * 180 / Math.PI : 0;
                        Console.WriteLine($"    parts {sp.Name} {k}: the face's normal against the surface's direction across {aAcross:0.####}°, along the edge {aAlong:0.####}°");
                    }
                    if (traced)
                    {
                        double tangentDeg = Math.Acos(Math.Min(1, Math.Abs(smp.Tangent.Dot(loop.Direction(sArc))))) * 180 / Math.PI;
                        Console.WriteLine($"    trace {sp.Name} {k}: piece {hit.Face} side {hit.Side} t {t:0.####} gap {gap * 1e6:0.###} µm angle {ang:0.####}° (sample tangent vs the loop {tangentDeg:0.####}°)");
                    }
                    // Samples near a bend mark or a corner are zone samples; near a
                    // dip, and near a corner unless corners are strict, their angle
                    // only counts towards the zone figure.
                    bool inZone = false;
                    foreach (var z in zones)
                        if (Math.Abs(loop.Wrap(sArc - z.Item1 + loop.Length / 2) - loop.Length / 2) < ZoneOf(hit.Edge, loop, z.Item2)) inZone = true;
                    // inZone controls the fold and curvature checks; exempt only moves the angle
                    // into the zone figure. Dips set exempt alone, and corners set inZone, plus
                    // exempt unless StrictCorners.
                    bool exempt = inZone;
                    foreach (double dip in lay.DipsAt)
                        if (Math.Abs(loop.Wrap(sArc - dip + loop.Length / 2) - loop.Length / 2) < o.CornerZone * loop.Length) exempt = true;
                    foreach (double corner in cornerAt)
                        if (Math.Abs(loop.Wrap(sArc - corner + loop.Length / 2) - loop.Length / 2) < o.CornerZone * loop.Length)
                        {
                            inZone = true;
                            if (!StrictCorners) exempt = true;
                        }
                    if (exempt)
                        res.ZoneAngleMaxDeg = Math.Max(res.ZoneAngleMaxDeg, ang);
                    else
                    {
                        if (ang > angMax)
                        {
                            angMax = ang;
                            res.AngleWorst = $"{q.Name} sample {k} of {sp.Samples.Count}, piece {hit.Face} side {hit.Side} t {t:0.###}, {ang:0.###}°";
                        }
                        q.AngleMaxDeg = Math.Max(q.AngleMaxDeg, ang);
                    }
                    // Inward's step into the patch pointing against the face's inward direction
                    // counts as a fold-back; zone samples are not counted.
                    if (!inZone && Inward(sf, hit.Side, t).Dot(smp.Inward) <= 0) q.FoldedBack++;
                    if (traced && k % 20 == 0)
                    {
                        var into = Inward(sf, hit.Side, t);
                        Console.WriteLine($"    fold {sp.Name} {k}: piece {hit.Face} side {hit.Side} t {t:0.###} into ({into.X * 1e6:0.###}, {into.Y * 1e6:0.###}, {into.Z * 1e6:0.###}) µm, the face's inward ({smp.Inward.X:0.##}, {smp.Inward.Y:0.##}, {smp.Inward.Z:0.##}), at ({smp.Point.X * 1000:0.#}, {smp.Point.Y * 1000:0.#}, {smp.Point.Z * 1000:0.#})");
                    }
                    // inG2Zone uses the wider ZoneOfG2 reach and only routes the curvature figure;
                    // it does not stop the reading.
                    bool inG2Zone = g2zones.Any(z => Math.Abs(loop.Wrap(sArc - z.Item1 + loop.Length / 2) - loop.Length / 2) < ZoneOfG2(hit.Edge, loop, z.Item2));
                    if (sp.Applied == FillContinuity.G2 && smp.HasCurvature && !inZone)
                    {
                        var d1 = CrossDerivative(sf, hit.Side, t);
                        var d2 = CrossSecond(sf, hit.Side, t);
                        // A vanishing across derivative gives no direction to read curvature
                        // along, so that sample is left out.
                        double dd = d1.Dot(d1);
                        if (dd > 0)
                        {
                            var nn = sf.Normal(Clamp(uc), Clamp(vc));
                            // Turning the surface normal to the reference's side gives kS the same
                            // sign convention as kR.
                            if (nn.Dot(nr) < 0) nn = -nn;
                            // The surface's normal curvature across the edge against
                            // the face's, read along the same direction.
                            double kS = nn.Dot(d2) / dd;
                            double dt = d1.Dot(smp.Tangent);
                            double dn = d1.Dot(smp.Inward);
                            // The face's L, M, N form is applied to d1's tangent and inward
                            // components and divided by |d1|², the same denominator as kS.
                            double kR = (smp.L * dt * dt + 2 * smp.M * dt * dn + smp.N * dn * dn) / dd;
                            if (G2ByInward)
                            {
                                double kIn = ContinuityMeasure.NormalCurvature(sf, Clamp(uc), Clamp(vc), smp.Inward, nr);
                                // With G2ByInward set, the surface is read directly along the
                                // face's inward direction and compared with N; a NaN keeps the
                                // cross-derivative reading.
                                if (!double.IsNaN(kIn)) { kS = kIn; kR = smp.N; }
                            }
                            // The floor keeps near-flat references from inflating the percentage.
                            // For example, with kR = 0, L = 0, FlatFloor 10 and size 0.2, the
                            // scale is 0.5 1/m, so kS = 0.05 reads as 10 %.
                            double scale = Math.Max(Math.Max(Math.Abs(kR), 0.1 * Math.Abs(smp.L)), 1 / (o.FlatFloor * size));
                            double pct = 100 * Math.Abs(kS - kR) / scale;
                            if (traced)
                                Console.WriteLine($"    curv {sp.Name} {k}: piece {hit.Face} side {hit.Side} t {t:0.####} kS {kS:0.####} kR {kR:0.####} (N {smp.N:0.###} L {smp.L:0.###} M {smp.M:0.###}; skew {dt / Math.Sqrt(dd):0.####}) {pct:0.##} %{(inG2Zone ? " zone" : "")}");
                            if (inG2Zone)
                                res.ZoneCurvatureMaxPct = Math.Max(res.ZoneCurvatureMaxPct, pct);
                            else
                            {
                                if (pct > curvMax) curvMax = pct;
                                // Tested after the update, so equal later samples also rewrite
                                // CurvatureWorst.
                                if (pct >= curvMax)
                                    res.CurvatureWorst = $"{q.Name} sample {k} of {sp.Samples.Count}, side t {t:0.###}, kS {kS:0.###} kR {kR:0.###} along {smp.L:0.###} 1/m";
                                q.CurvatureMaxPct = Math.Max(q.CurvatureMaxPct, pct);
                            }
                        }
                    }
                }
            }
            res.Quality = quality;
            // The points the corners are placed at on the loop, and the bend
            // marks with their reach.
            var cornerP = cornerAt.Select(c => loop.Point(c)).ToList();
            // A bend mark's reach is 0.03·L times its value halved and clamped to [1, 5]; 4 gives
            // 0.06·L. It is compared as a straight distance, not along the loop.
            var zoneP = zones.Select(z => (loop.Point(z.Item1), 0.03 * loop.Length * Math.Min(5.0, Math.Max(1.0, z.Item2 / 2)))).ToList();
            double cornerR = o.CornerZone * loop.Length;
            // The stations along each interior edge where the two pieces are compared.
            var mids = new List<double>();
            if (InnerByKnots && res.Knots != null)
            {
                // Each non-empty knot span divided evenly, the two end spans at
                // each side four times as finely, plus the last point.
                var spanRange = new List<(double, double)>();
                for (int q = 0; q + 1 < res.Knots.Length; q++)
                    if (res.Knots[q + 1] - res.Knots[q] < 1e-12) continue; else spanRange.Add((res.Knots[q], res.Knots[q + 1]));
                for (int q = 0; q < spanRange.Count; q++)
                {
                    // Zero-length knot spans were dropped, and the first two and last two
                    // remaining spans get four times InnerPerSpan stations. With InnerPerSpan 2
                    // and five spans, that is 8+8+2+8+8 = 34 stations, plus 1.0, so 35.
                    int n = (q < 2 || q >= spanRange.Count - 2) ? 4 * InnerPerSpan : InnerPerSpan;
                    for (int i = 0; i < n; i++) mids.Add(spanRange[q].Item1 + (spanRange[q].Item2 - spanRange[q].Item1) * i / n);
                }
                mids.Add(1.0);
            }
            else
                for (int k = 0; k <= InnerSamples; k++) mids.Add((double)k / InnerSamples);
            double crossSum = 0;
            int crossCount = 0;
            // The curvature scale is the largest sampled curvature, at least 1/size.
            double invMax = 0;
            foreach (var sp2 in spans) foreach (var smp in sp2.Samples) invMax = Math.Max(invMax, Math.Max(Math.Abs(smp.L), Math.Abs(smp.N)));
            // One global scale for every inner edge: the largest |L| or |N| of any sample, never
            // below 1/size.
            if (invMax < 1.0 / size) invMax = 1.0 / size;
            foreach (var e in lay.E)
                if (e.Faces.Count == 2 && e.Across != FillContinuity.G0)
                {
                    var (f1, s1) = e.Faces[0];
                    var (f2, s2) = e.Faces[1];
                    foreach (double m in mids)
                    {
                        // A dipped end is measured on its other half only.
                        if (e.DipA && m < 0.5) continue;
                        // m = 0.5 passes both tests, so a station at the midpoint is kept even on
                        // an edge dipped at both ends.
                        if (e.DipB && m > 0.5) continue;
                        double t1 = lay.F[f1].Rev[s1] ? 1 - m : m;
                        // Reversing per side puts both faces at the same physical station along
                        // the shared edge.
                        double t2 = lay.F[f2].Rev[s2] ? 1 - m : m;
                        var (u1, v1) = UvOf(s1, t1);
                        var (u2, v2) = UvOf(s2, t2);
                        var p1 = res.Patches[f1].Point(u1, v1);
                        var p2 = res.Patches[f2].Point(u2, v2);
                        // The gap is recorded before any zone rule, so it counts at every station.
                        res.InnerGapMaxM = Math.Max(res.InnerGapMaxM, (p1 - p2).Length);
                        // Each side's normal from its own patch.
                        var n1 = res.Patches[f1].Normal(Clamp(u1), Clamp(v1));
                        var n2 = res.Patches[f2].Normal(Clamp(u2), Clamp(v2));
                        double ang = Math.Acos(Math.Min(1, Math.Abs(n1.Dot(n2)))) * 180 / Math.PI;
                        // Near a corner of an edge that touches the loop, or near a
                        // bend mark when corners are strict, the angle counts
                        // towards the zone figure only.
                        if (InnerZones && !StrictCorners
                            && (lay.V[e.A].Fixed || lay.V[e.B].Fixed)
                            && cornerP.Any(c => (c - toN(p1)).Length < cornerR))
                        { res.ZoneAngleMaxDeg = Math.Max(res.ZoneAngleMaxDeg, ang); continue; }
                        // Both zone rules skip the curvature and inner-angle figures for that
                        // station.
                        if (StrictCorners && zoneP.Any(z => (z.Item1 - toN(p1)).Length < z.Item2))
                        { res.ZoneAngleMaxDeg = Math.Max(res.ZoneAngleMaxDeg, ang); continue; }
                        // Curvature only at the interior stations.
                        if (m >= InnerCurvFrom && m <= 1 - InnerCurvFrom)
                        {
                        // CurvatureUv gives the parameters each side's curvature is read at, separate from
                        // the clamped ones used for the normals.
                        var (ud1, vd1) = CurvatureUv(s1, t1);
                        var (ud2, vd2) = CurvatureUv(s2, t2);
                        // The edge's direction from a central difference on the first side.
                        Vec3 along = res.Patches[f1].Point(
                            Math.Min(1, UvOf(s1, Math.Min(1, t1 + 0.001)).Item1), Math.Min(1, UvOf(s1, Math.Min(1, t1 + 0.001)).Item2))
                            - res.Patches[f1].Point(
                            Math.Max(0, UvOf(s1, Math.Max(0, t1 - 0.001)).Item1), Math.Max(0, UvOf(s1, Math.Max(0, t1 - 0.001)).Item2));
                        // Normal curvature of both sides across the shared edge,
                        // along the first side's normal crossed with the edge's
                        // direction.
                        var shared = n1.Cross(along);
                        // An along chord of zero length, or one parallel to n1, leaves no cross
                        // direction, so the station gives no curvature.
                        if (shared.Length > 1e-15)
                        {
                            shared = shared.Normalized();
                            double a1 = ContinuityMeasure.NormalCurvature(res.Patches[f1], ud1, vd1, shared, n1);
                            // Both sides are read against n1, so their signs agree. For example,
                            // 2.0 against 1.8 with invMax 4 gives 5 %.
                            double b1 = ContinuityMeasure.NormalCurvature(res.Patches[f2], ud2, vd2, shared, n1);
                            if (!double.IsNaN(a1) && !double.IsNaN(b1))
                            {
                                double pct = 100 * Math.Abs(a1 - b1) / invMax;
                                res.InnerCurvatureMaxPct = Math.Max(res.InnerCurvatureMaxPct, pct);
                                crossSum += pct; crossCount++;
                            }
                        }
                        }
                        if (ang > res.InnerAngleMaxDeg)
                        {
                            res.InnerAngleMaxDeg = ang;
                            // Each end is named "a centre" when it is in lay.Ev, else "on the
                            // loop" when Fixed, else "inside".
                            res.InnerWorst = $"{m:0.###} along (A {(lay.Ev.Contains(e.A) ? "a centre" : lay.V[e.A].Fixed ? "on the loop" : "inside")}, B {(lay.Ev.Contains(e.B) ? "a centre" : lay.V[e.B].Fixed ? "on the loop" : "inside")})";
                        }
                    }
                }
            // With no curvature stations, the mean is 0 rather than a division by zero.
            res.InnerCurvatureMeanPct = crossCount > 0 ? crossSum / crossCount : 0.0;
            res.FoldedPieces = 0; res.FoldedWorst = "";
            for (int fi = 0; fi < res.Patches.Count; fi++)
            {
                // The cross product of the two partials over a grid, each
                // against the median of their lengths.
                var grid = new Vec3[25, 25];
                var lens = new System.Collections.Generic.List<double>();
                for (int j = 0; j <= 24; j++)
                    for (int i = 0; i <= 24; i++)
                    {
                        // Clamp keeps the grid 1e-6 off the border before it is scaled into the
                        // patch's own parameter domain.
                        double u = Clamp(j / 24.0), v = Clamp(i / 24.0);
                        res.Patches[fi].Derivatives(res.Patches[fi].UMin + (res.Patches[fi].UMax - res.Patches[fi].UMin) * u,
                                                    res.Patches[fi].VMin + (res.Patches[fi].VMax - res.Patches[fi].VMin) * v,
                                                    out var a, out var b);
                        // The cross product of the two partials is the unnormalised normal; its
                        // length shows how much the patch stretches or collapses there.
                        grid[j, i] = a.Cross(b);
                        lens.Add(grid[j, i].Length);
                    }
                lens.Sort();
                // The median of the 625 lengths is entry 312, so a few extreme points do not move
                // the reference.
                double median = lens[lens.Count / 2];
                bool Sized(Vec3 x) => x.Length > 0.02 * median;
                // Interior grid points where the cross product turns over
                // against a neighbour, or collapses.
                int pf = 0;
                string pfw = "";
                for (int j = 1; j < 24; j++)
                    for (int i = 1; i < 24; i++)
                    {
                        // Only interior points are tested, and a neighbour counts only if it is
                        // interior and longer than 2 % of the median. This keeps near-zero vectors
                        // from flipping sign by noise.
                        bool turned = Sized(grid[j, i]) && ((j > 1 && Sized(grid[j - 1, i]) && grid[j, i].Dot(grid[j - 1, i]) < 0)
                                                          || (i > 1 && Sized(grid[j, i - 1]) && grid[j, i].Dot(grid[j, i - 1]) < 0));
                        bool pinched = grid[j, i].Length < FillNet.PieceCollapsed * median;
                        if (turned || pinched)
                        {
                            pf++;
                            // Only the first flagged point, in scan order, is described.
                            if (pfw == "") pfw = $"piece {fi} at ({j / 24.0:0.##}, {i / 24.0:0.##}) {(turned ? "turned over" : "collapsed")}";
                        }
                    }
                // FoldedPieces counts patches, not points, and FoldedWorst keeps the first folded
                // patch's description.
                if (pf > 0) { res.FoldedPieces++; if (res.FoldedWorst == "") res.FoldedWorst = pfw; }
            }
            // Inner curvature and the zone maxima are recorded on res but are not part of this
            // test.
            res.Passed = quality.All(x => x.Passes(o))
                && res.InnerAngleMaxDeg <= InnerTarget(o)
                && res.InnerGapMaxM <= o.GapTargetM
                && res.FoldedPieces == 0;
        }

        // The reach of a curvature zone along the loop.
        static double ZoneOfG2(FillNet.Edge e, FillNet.LoopData loop, double pct)
            => Math.Min(0.4 * (e.S1 - e.S0),
                        0.03 * loop.Length * Math.Min(4.0, 1.0 + pct / 25.0));
        // The inner angle target; zero takes the outer one.
        public static double InnerTarget(FillOptions o) => InnerTargetDeg > 0 ? InnerTargetDeg : o.AngleTargetDeg;
        // A face's normal at a sample; under a guide, its part perpendicular
        // to the loop's direction there.
        static Vec3 RefNormal(FillNet.LoopData loop, FillSpan sp, FillSample smp, double sArc)
        {
            // The cross product of the sample's tangent and inward direction, normalised. Under a
            // guide, the part along the loop's direction is removed, falling back to the plain
            // normal when almost nothing is left.
            var n = smp.Tangent.Cross(smp.Inward).Normalized();
            if (sp.Reference != FillReference.Guide) return n;
            var g = loop.Direction(sArc);
            var perp = n - g * n.Dot(g);
            return perp.Length > 1e-9 ? perp.Normalized() : n;
        }
        // The reach of a bend zone along the loop.
        static double ZoneOf(FillNet.Edge e, FillNet.LoopData loop, double deg)
            => Math.Min(0.3 * (e.S1 - e.S0),
                        0.02 * loop.Length * Math.Max(1.0, Math.Min(5.0, deg / 2.0)));

        static double Clamp(double t) => Math.Max(1e-6, Math.Min(0.999999, t));

        static (double, double) UvOf(int side, double t)
            => side == 2 ? (1 - t, 1.0) : side == 1 ? (1.0, t) : side == 0 ? (t, 0.0) : (0.0, 1 - t);

        // Across derivative: three-point difference times the parameter scale
        static Vec3 CrossDerivative(NurbsSurface sf, int side, double t)
        {
            var p0 = At(sf, side, t, 0);
            var p1 = At(sf, side, t, 0.001);
            var p2 = At(sf, side, t, 0.002);
            // One-sided difference (−3f0 + 4f1 − f2)/(2h) with h = 0.001, which is the factor 500,
            // taken into the patch.
            return (p0 * -3 + p1 * 4 - p2) * 500.0;
        }

        // Across second derivative from four points
        static Vec3 CrossSecond(NurbsSurface sf, int side, double t)
        {
            var p0 = At(sf, side, t, 0);
            var p1 = At(sf, side, t, 0.001);
            var p2 = At(sf, side, t, 0.002);
            var p3 = At(sf, side, t, 0.003);
            // One-sided second difference (2f0 − 5f1 + 4f2 − f3)/h² with h = 0.001, which is the
            // factor 1e6.
            return (p0 * 2 - p1 * 5 + p2 * 4 - p3) * 1e6;
        }

        static Vec3 At(NurbsSurface sf, int side, double t, double d)
        {
            var (u, v) = UvOf(side, t);
            // Each side steps in the direction that leaves its border for the inside of the patch,
            // so a positive d always points inward.
            if (side == 0) v += d;
            else if (side == 1) u -= d;
            else if (side == 2) v -= d;
            else u += d;
            return sf.Point(u, v);
        }

        // Direction into the surface at a point of a patch's side curve, a
        // short step inside the parameter box.
        static Vec3 Inward(NurbsSurface s, int side, double t)
        {
            var (u, v) = UvOf(side, t);
            double du = 0, dv = 0, h = 1e-4;
            switch (side) { case 0: dv = h; break; case 2: dv = -h; break;
                            case 1: du = -h; break; default: du = h; break; }
            // Returns the raw step, not a unit vector; callers use only the sign of its dot
            // product.
            return s.Point(u + du, v + dv) - s.Point(u, v);
        }
    }
}
