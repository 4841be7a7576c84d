using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>A filled surface shaped on a triangle mesh. The boundary comes from the spans' samples, and two rings outside it
    /// continue the adjacent faces. A harmonic seed and a thin-plate start are then faired along the normals until the
    /// variation of mean curvature stops falling. Environment variables tune the method: <c>SWPM_SHAPE_HOLD</c> sets how
    /// strongly a one-sided side is held at its measured curvature, and <c>SWPM_SHAPE_ONESIDED=0</c> switches one-sided
    /// measuring off. <c>SWPM_SHAPE_STEPS</c> caps the fairing steps (0 runs only the start). <c>SWPM_SHAPE_FIRST</c>,
    /// <c>SWPM_SHAPE_FACELAYOUT</c>, <c>SWPM_SHAPE_EDGEKNOT</c> and <c>SWPM_SHAPE_SMOOTHB</c> choose the layout and how the
    /// boundary is laid flat.</summary>
    static class FillShape
    {
        internal const double Mm = 0.001;
        internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static readonly bool BaryMass = Environment.GetEnvironmentVariable("SWPM_SHAPE_BARY") == "1";
        internal static readonly bool Trace = Environment.GetEnvironmentVariable("SWPM_SHAPE_TRACE") == "1";
        internal static readonly int MaxSteps = int.TryParse(Environment.GetEnvironmentVariable("SWPM_SHAPE_STEPS"), out var ms) ? ms : 25;
        internal static double CurvatureHold = Environment.GetEnvironmentVariable("SWPM_SHAPE_HOLD") is { Length: > 0 } h
            ? double.Parse(h, CultureInfo.InvariantCulture) : 10;
        internal static readonly bool OneSided = Environment.GetEnvironmentVariable("SWPM_SHAPE_ONESIDED") != "0";

        internal static string FirstLayout = Environment.GetEnvironmentVariable("SWPM_SHAPE_FIRST");
        internal static string FaceLayout = Environment.GetEnvironmentVariable("SWPM_SHAPE_FACELAYOUT");
        /// <summary>How many boundary samples lie between two knots of the spline that carries the laid-out boundary
        /// (1: every sample is a knot).</summary>
        internal static int EdgeKnotEvery = Environment.GetEnvironmentVariable("SWPM_SHAPE_EDGEKNOT") is { Length: > 0 } e ? int.Parse(e) : 3;
        /// <summary>Whether the laid-out boundary is faired by splines rather than taken point by point from the flattening.</summary>
        internal static bool SmoothBoundary = Environment.GetEnvironmentVariable("SWPM_SHAPE_SMOOTHB") != "0";

        /// <summary>The point the face continues to at the offset <paramref name="x"/> from <paramref name="p"/>. It is
        /// second order in the tangent and inward frame, with the face's curvature <paramref name="l"/>, <paramref name="m"/>
        /// and <paramref name="n"/>.</summary>
        internal static Vec3 Continued(Vec3 p, Vec3 t, Vec3 i, double l, double m, double n, Vec3 x)
        {
            double a = x.Dot(t), b = x.Dot(i);
            return p + t * a + i * b + t.Cross(i).Normalized() * (0.5 * (l * a * a + 2 * m * a * b + n * b * b));
        }

        /// <summary>Where <paramref name="v"/>'s ring point lies <paramref name="d"/> outward. A corner averages the
        /// continuations of both of its sides.</summary>
        internal static Vec3 Ring(BV v, double d)
        {
            if (!v.Corner) return Continued(v.P, v.T, v.I, v.L, v.M, v.N, v.I * -d);
            Vec3 x = (v.I + v.Ip) * -d;
            return (Continued(v.P, v.T, v.I, v.L, v.M, v.N, x) + Continued(v.P, v.Tp, v.Ip, v.Lp, v.Mp, v.Np, x)) * 0.5;
        }

        // --- polygons in the plane -----------------------------------------------

        /// <summary>Even–odd rule.</summary>
        internal static bool Inside(Vec2[] poly, Vec2 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        internal static double Distance(Vec2[] poly, Vec2 p)
        {
            double best = double.MaxValue;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                double dx = poly[i].X - poly[j].X, dy = poly[i].Y - poly[j].Y;
                double t = ((p.X - poly[j].X) * dx + (p.Y - poly[j].Y) * dy) / Math.Max(1e-30, dx * dx + dy * dy);
                t = Math.Max(0, Math.Min(1, t));
                double ex = p.X - poly[j].X - t * dx, ey = p.Y - poly[j].Y - t * dy;
                best = Math.Min(best, ex * ex + ey * ey);
            }
            return Math.Sqrt(best);
        }

        /// <summary>A triangulation of the points (Bowyer–Watson), triangles counter-clockwise.</summary>
        internal static List<int[]> Delaunay(Vec2[] pts)
        {
            int n = pts.Length;
            double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X), minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
            double r = Math.Max(maxX - minX, maxY - minY) * 20;
            var all = pts.Concat(new[] { new Vec2(minX - r, minY - r), new Vec2(maxX + r, minY - r), new Vec2((minX + maxX) / 2, maxY + r) }).ToArray();
            (int, int, int, double, double, double) Make(int a, int b, int c)
            {
                double ax = all[a].X, ay = all[a].Y;
                double bx = all[b].X - ax, by = all[b].Y - ay, cx = all[c].X - ax, cy = all[c].Y - ay;
                double d = 2 * (bx * cy - by * cx);
                double ux = (cy * (bx * bx + by * by) - by * (cx * cx + cy * cy)) / d;
                double uy = (bx * (cx * cx + cy * cy) - cx * (bx * bx + by * by)) / d;
                return (a, b, c, ax + ux, ay + uy, ux * ux + uy * uy);
            }
            var tris = new List<(int, int, int, double, double, double)> { Make(n, n + 1, n + 2) };
            for (int k = 0; k < n; k++)
            {
                var edges = new Dictionary<(int, int), int>();
                for (int i = tris.Count - 1; i >= 0; i--)
                {
                    var t = tris[i];
                    double dx = all[k].X - t.Item4, dy = all[k].Y - t.Item5;
                    if (dx * dx + dy * dy > t.Item6 * (1 + 1e-12)) continue;
                    foreach (var e in new[] { (t.Item1, t.Item2), (t.Item2, t.Item3), (t.Item3, t.Item1) })
                    {
                        var key = e.Item1 < e.Item2 ? e : (e.Item2, e.Item1);
                        edges[key] = edges.TryGetValue(key, out var c) ? c + 1 : 1;
                    }
                    tris.RemoveAt(i);
                }
                foreach (var e in edges.Where(e => e.Value == 1))
                    tris.Add(Make(e.Key.Item1, e.Key.Item2, k));
            }
            var result = new List<int[]>();
            foreach (var t in tris)
                // Each triangle once, in a fixed winding; the supertriangle's vertices are ignored.
                if (t.Item1 < n && t.Item2 < n && t.Item3 < n)
                {
                    double cross = (all[t.Item2].X - all[t.Item1].X) * (all[t.Item3].Y - all[t.Item1].Y)
                        - (all[t.Item2].Y - all[t.Item1].Y) * (all[t.Item3].X - all[t.Item1].X);
                    result.Add(cross > 0 ? new[] { t.Item1, t.Item2, t.Item3 } : new[] { t.Item1, t.Item3, t.Item2 });
                }
            return result;
        }

        // --- the mesh ---------------------------------------------------------

        internal sealed class BV
        {
            public Vec3 P, T, I, Tp, Ip;   // the boundary point, its tangent and inward direction (Tp, Ip: those of the side before a corner)
            public double L, M, N, Lp, Mp, Np;
            public bool Corner;      // the boundary turns by more than 30° here: the ring point continues both sides
            public bool G2;          // continues the face up to its curvature
            public Vec2 Uv;          // position in the laid-out plane
            public int Span, Sample;
        }

        internal sealed class Mesh
        {
            public Vec3[] P;
            public List<int[]> Tris = new List<int[]>();   // the first Interior of them are the interior's, the rest the rings'
            public int NFree;                              // the points the energy is minimised over
            public int NB;
            public int Interior;
            public bool[] HSet;                            // the curvature variation runs over these points
            public BV[] B;
            public int MissingEdges;
            public double H;
        }

        /// <summary>A sparse symmetric matrix, stored as its lower triangle and solved by a skyline Cholesky factorisation.</summary>
        internal sealed class Sym
        {
            private readonly Dictionary<int, double>[] _rows;
            public readonly int N;

            public Sym(int n)
            {
                N = n;
                _rows = new Dictionary<int, double>[n];
                for (int i = 0; i < n; i++) _rows[i] = new Dictionary<int, double>();
            }

            /// <summary>Adds to the entry (i, j); entries above the diagonal are ignored.</summary>
            public void Add(int i, int j, double v)
            {
                if (j > i) return;
                _rows[i][j] = (_rows[i].TryGetValue(j, out var a) ? a : 0) + v;
            }

            public double Trace()
            {
                double sum = 0;
                for (int i = 0; i < N; i++)
                    if (_rows[i].TryGetValue(i, out var d)) sum += d;
                return sum;
            }

            public void AddDiagonal(double v)
            {
                for (int i = 0; i < N; i++) Add(i, i, v);
            }

            public double[,] Solve(double[,] rhs)
            {
                int n = N, cols = rhs.GetLength(1);
                var first = new int[n];
                var rows = new double[n][];
                double maxDiag = 0;
                for (int i = 0; i < n; i++)
                {
                    int lo = i;
                    foreach (int j in _rows[i].Keys) if (j < lo) lo = j;
                    first[i] = lo;
                    rows[i] = new double[i - lo + 1];
                    foreach (var kv in _rows[i]) rows[i][kv.Key - lo] = kv.Value;
                    maxDiag = Math.Max(maxDiag, Math.Abs(rows[i][i - lo]));
                }
                for (int i = 0; i < n; i++)
                {
                    var ri = rows[i];
                    int li = first[i];
                    for (int j = li; j <= i; j++)
                    {
                        var rj = rows[j];
                        int lj = first[j];
                        double s = ri[j - li];
                        for (int k = Math.Max(li, lj); k < j; k++) s -= ri[k - li] * rj[k - lj];
                        if (j < i) ri[j - li] = s / rj[j - lj];
                        else ri[i - li] = Math.Sqrt(s <= 1e-14 * maxDiag ? 1e-14 * maxDiag : s);
                    }
                }
                var x = (double[,])rhs.Clone();
                for (int c = 0; c < cols; c++)
                {
                    for (int i = 0; i < n; i++)
                    {
                        var ri = rows[i];
                        int li = first[i];
                        double s = x[i, c];
                        for (int k = li; k < i; k++) s -= ri[k - li] * x[k, c];
                        x[i, c] = s / ri[i - li];
                    }
                    for (int i = n - 1; i >= 0; i--)
                    {
                        var ri = rows[i];
                        int li = first[i];
                        double v = x[i, c] / ri[i - li];
                        x[i, c] = v;
                        for (int k = li; k < i; k++) x[k, c] -= ri[k - li] * v;
                    }
                }
                return x;
            }
        }

        internal static Mesh Build(IList<FillSpan> spans, Vec2[][] layout, int interiorTarget, out Vec2[] freeUv)
        {
            var loop = layout.SelectMany(a => a).ToArray();
            // Shoelace sum over the whole loop: twice the signed area, positive when the layout
            // runs counter-clockwise.
            double area = 0;
            for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++) area += loop[j].X * loop[i].Y - loop[i].X * loop[j].Y;
            bool flip = area < 0;   // a clockwise layout is mirrored, so the boundary always runs counter-clockwise
            area = Math.Abs(area) / 2;
            Vec2 layoutAt(int s, int k) => flip ? new Vec2(layout[s][k].X, -layout[s][k].Y) : layout[s][k];
            // Spacing of an equilateral mesh with about interiorTarget triangles: each has area
            // 0.866·h²/2, so 0.866·h² is the area per point. A layout of area 1 with target 900
            // gives h ≈ 0.0358.
            double h = Math.Sqrt(area / (0.866 * interiorTarget));

            // A single span closes on itself: its length and its sampling run round to its start.
            bool roundTrip = spans.Count == 1;

            // The boundary: points at about the mesh spacing, with the tangent, the inward direction and the face's
            // curvature at each, and a corner where a span meets the previous one at a turn.
            var bs = new List<BV>();
            for (int s = 0; s < spans.Count; s++)
            {
                var samples = spans[s].Samples;
                double len = 0;
                for (int i = 1; i < samples.Count; i++) len += (samples[i].Point - samples[i - 1].Point).Length;
                if (roundTrip) len += (samples[0].Point - samples[samples.Count - 1].Point).Length;
                // At least two segments per span, so even a short span leaves two boundary points.
                int segments = Math.Max(2, (int)Math.Round(len / h));
                var back = spans[(s + spans.Count - 1) % spans.Count];
                var last = back.Samples[back.Samples.Count - 1];
                int prev = -1;
                for (int k = 0; k < segments; k++)
                {
                    // A closed span spreads its points over all samples and wraps to its start; an
                    // open one stops before its last sample, which is the next span's first. With
                    // 20 samples and 4 segments: closed picks 0, 5, 10, 15; open picks 0, 5, 10,
                    // 14.
                    int i = roundTrip ? (int)Math.Round((double)k * samples.Count / segments) : (int)Math.Round((double)k * (samples.Count - 1) / segments);
                    // Rounding can pick one sample twice when a span has fewer samples than
                    // segments; the repeat is skipped.
                    if (i == prev || i >= samples.Count) continue;
                    prev = i;
                    var v = samples[i];
                    // An inward direction shorter than 0.5 means the sample has no adjacent face
                    // to continue. Find catches this exception and returns null.
                    if (v.Inward.Dot(v.Inward) < 0.25) throw new InvalidOperationException("span '" + spans[s].Name + "' has no face to continue (a free side without a guide): not in this spike");
                    var bv = new BV { P = v.Point, T = v.Tangent, I = v.Inward, L = v.L, M = v.M, N = v.N, G2 = spans[s].Continuity == FillContinuity.G2,
                        Uv = layoutAt(s, i), Span = s, Sample = i };
                    // Only the first point of a span can be a corner: it compares the previous
                    // span's last tangent with this span's first. The clamp keeps Acos in its
                    // domain against rounding, and π/6 is the 30° threshold.
                    if (k == 0 && !roundTrip && Math.Acos(Math.Max(-1, Math.Min(1, last.Tangent.Dot(v.Tangent)))) > Math.PI / 6)
                    {
                        bv.Corner = true; bv.Tp = last.Tangent; bv.Ip = last.Inward; bv.Lp = last.L; bv.Mp = last.M; bv.Np = last.N;
                    }
                    bs.Add(bv);
                }
            }
            int n = bs.Count;
            var loopUv = bs.Select(v => v.Uv).ToArray();

            // The interior: jittered hexagonal points, every one more than 0.6 of the spacing away from the boundary.
            var free = new List<Vec2>();
            double minX = loopUv.Min(p => p.X), maxX = loopUv.Max(p => p.X), minY = loopUv.Min(p => p.Y), maxY = loopUv.Max(p => p.Y);
            var rnd = new Random(7);
            int row = 0;
            // Rows are 0.866·h apart and every second row is shifted by h/2, which gives a
            // hexagonal lattice of spacing h.
            for (double y = minY; y <= maxY; y += h * .866, row++)
                for (double x = minX + (row % 2) * h / 2; x <= maxX; x += h)
                {
                    // The jitter is a thousandth of the spacing. It breaks exact cocircularity for
                    // the Delaunay step, and the fixed seed keeps the mesh reproducible.
                    var p = new Vec2(x + (rnd.NextDouble() - .5) * Mm * h,
                                     y + (rnd.NextDouble() - .5) * Mm * h);
                    // Keeping 0.6·h from the boundary stops slivers forming between free points
                    // and boundary points.
                    if (Inside(loopUv, p) && Distance(loopUv, p) > .6 * h) free.Add(p);
                }
            // On a shape wider than it is high the free points are ordered in bands along its width.
            if (maxX - minX > maxY - minY) free = free.OrderBy(p => Math.Round(p.X / (h / 2))).ThenBy(q => q.Y).ToList();
            // Point order sets the bandwidth of the skyline Cholesky in Sym, so banding along the
            // longer side keeps the profile narrow.
            freeUv = free.ToArray();

            var m = new Mesh
            {
                H = h,
                P = new Vec3[free.Count + 3 * n],
                NFree = free.Count,
                NB = n,
                B = bs.ToArray(),
            };
            // Index layout used everywhere: free points are 0..NFree-1, boundary points follow,
            // then the first ring and then the second (P has NFree + 3n slots).
            var uv = free.Concat(loopUv).ToArray();

            foreach (var t in Delaunay(uv))
            {
                var c = new Vec2((uv[t[0]].X + uv[t[1]].X + uv[t[2]].X) / 3, (uv[t[0]].Y + uv[t[1]].Y + uv[t[2]].Y) / 3);
                // The Delaunay hull also covers concave notches; a triangle is kept only if its
                // centroid lies inside the boundary.
                if (Inside(loopUv, c)) m.Tris.Add(t);
            }
            m.Interior = m.Tris.Count;
            var edges = new HashSet<(int, int)>();
            foreach (var t in m.Tris) for (int i = 0; i < 3; i++) edges.Add((t[i], t[(i + 1) % 3]));
            // Counts boundary edges the triangulation did not reproduce in order. These are only
            // reported, not repaired.
            for (int k = 0; k < n; k++) if (!edges.Contains((m.NFree + k, m.NFree + (k + 1) % n))) m.MissingEdges++;

            // The boundary, and two rings outside it that continue the adjacent faces at once and twice the local spacing.
            for (int k = 0; k < n; k++)
            {
                m.P[m.NFree + k] = bs[k].P;
                // The ring offset is the mean length of the two boundary edges at this point, so
                // the rings follow the local spacing.
                double dist = 0.5 * ((bs[k].P - bs[(k + 1) % n].P).Length + (bs[k].P - bs[(k + n - 1) % n].P).Length);
                m.P[m.NFree + n + k] = Ring(bs[k], dist);
                m.P[m.NFree + 2 * n + k] = Ring(bs[k], 2 * dist);
            }
            for (int band = 0; band < 2; band++)
                for (int k = 0; k < n; k++)
                {
                    int a = m.NFree + band * n + k, b = m.NFree + band * n + (k + 1) % n;
                    // Each band of quads between one ring and the next splits into two triangles.
                    // They are appended after Interior, so anything limited to Interior ignores
                    // them.
                    m.Tris.Add(new[] { a, a + n, b });
                    m.Tris.Add(new[] { b, a + n, b + n });
                }

            // Which points the curvature variation runs over: every interior and boundary point except, when one-sided
            // measuring is on, the corners; the first ring only without one-sided measuring, and only where it and its
            // neighbours continue their faces up to curvature.
            m.HSet = new bool[m.P.Length];
            for (int i = 0; i < m.NFree + n; i++) m.HSet[i] = true;
            for (int i = 0; i < n; i++)
            {
                // With one-sided measuring on, the first ring never carries curvature. Otherwise
                // it does only where this point and both neighbours are G2, so its continued
                // position is a valid curvature sample.
                m.HSet[m.NFree + n + i] = !OneSided
                    && bs[i].G2 && bs[(i + 1) % n].G2 && bs[(i + n - 1) % n].G2;
                if (OneSided && bs[i].Corner) m.HSet[m.NFree + i] = false;
            }

            // The seed: a harmonic placement of the free points with the layout's cotangent weights, the boundary and
            // rings fixed.
            var kot = new Dictionary<(int, int), double>();
            for (int t = 0; t < m.Interior; t++)
            {
                var tr = m.Tris[t];
                for (int k = 0; k < 3; k++)
                {
                    int a = tr[k], b = tr[(k + 1) % 3], o = tr[(k + 2) % 3];
                    double ax = uv[a].X - uv[o].X, ay = uv[a].Y - uv[o].Y, bx = uv[b].X - uv[o].X, by = uv[b].Y - uv[o].Y;
                    // Cotangent of the angle at o, taken from the layout coordinates, not from 3D.
                    // A degenerate triangle's cross product is floored at 1e-30 to avoid dividing
                    // by zero.
                    double cot = (ax * bx + ay * by) / Math.Max(1e-30, Math.Abs(ax * by - ay * bx));
                    var key = a < b ? (a, b) : (b, a);
                    kot[key] = (kot.TryGetValue(key, out var w) ? w : 0) + .5 * cot;
                }
            }
            var sys = new Sym(m.NFree);
            var rhs = new double[m.NFree, 3];
            foreach (var kv in kot)
            {
                // Negative cotangent weights (obtuse layout angles) are clamped to a small
                // positive value so the harmonic system stays positive definite.
                double w = Math.Max(kv.Value, 1e-6);
                foreach (var (i, j) in new[] { (kv.Key.Item1, kv.Key.Item2), (kv.Key.Item2, kv.Key.Item1) })
                {
                    // Only free points are unknowns. A fixed neighbour's position moves to the
                    // right-hand side.
                    if (i >= m.NFree) continue;
                    sys.Add(i, i, w);
                    if (j < m.NFree) sys.Add(i, j, -w);
                    else { rhs[i, 0] += w * m.P[j].X; rhs[i, 1] += w * m.P[j].Y; rhs[i, 2] += w * m.P[j].Z; }
                }
            }
            var sol = sys.Solve(rhs);
            for (int i = 0; i < m.NFree; i++) m.P[i] = new Vec3(sol[i, 0], sol[i, 1], sol[i, 2]);
            return m;
        }

        /// <summary>The discrete operators of a mesh: cotangent weights, masses, normals and mean curvatures. For one-sided
        /// boundary points they also hold the row the curvature is measured with and the curvature it is held at.</summary>
        internal sealed class Ops
        {
            public List<(int, double)>[] Nb;
            public double[] Mass, Held, Hm;
            public Vec3[] Nrm;
            public List<(int, double)>[] Side;
            public double HoldWeight;
        }

        /// <summary>The mean curvature at boundary point <paramref name="k"/>, measured one-sidedly from its free neighbours
        /// inside the boundary. <paramref name="row"/> gives its linear dependence on those neighbours' normal moves, and
        /// <paramref name="reference"/> is the curvature the adjacent face has there.</summary>
        internal static bool SideCurvature(Mesh m, Ops o, int k, out double h, out List<(int, double)> row, out double reference)
        {
            h = 0; row = null; reference = double.NaN;
            var b = m.B[k];
            int i = m.NFree + k;
            var n = b.T.Cross(b.I).Normalized();
            // Sign of the face normal relative to the mesh normal, so curvature signs agree with
            // the interior operator.
            double sign = n.Dot(o.Nrm[i]) >= 0 ? 1 : -1;
            double s4 = 0;
            var rel = new List<(int, double, double, double, double)>();   // (j, inward share², measured bend, face's tangential bend, distance²)
            foreach (var (j, _) in o.Nb[i])
            {
                if (j >= m.NFree) continue;
                var d = m.P[j] - b.P;
                double dt = d.Dot(b.T), di = d.Dot(b.I);
                double ds = dt * dt + di * di;
                // Neighbours behind or exactly on the boundary line (di ≤ 0) carry no one-sided
                // information.
                if (ds < 1e-18 || di <= 0) continue;
                // r, z and rz are the squared direction cosines along the tangent and the inward
                // direction. The normal height of a quadric is ½(L·r + 2M·rz + N·z)·ds, so rest −
                // relTo estimates N·z.
                double r = dt * dt / ds, z = di * di / ds, rz = dt * di / ds;
                double relTo = b.L * r + 2 * b.M * rz, rest = 2 * d.Dot(n) / ds;
                rel.Add((j, z, rest, relTo, ds));
                s4 += z * z;
            }
            if (rel.Count == 0 || s4 < 1e-9) return false;
            // Least-squares estimate of N with weights z: sum z·(rest − relTo) / sum z².
            double reading = rel.Sum(t => t.Item2 * (t.Item3 - t.Item4)) / s4;
            // The mean curvature combines the face's own L along the boundary with the measured
            // inward bend.
            h = -sign * .5 * (b.L + reading);
            reference = -sign * .5 * (b.L + b.N);
            // Derivative of h with respect to each neighbour's normal move: a move along Nrm[j]
            // changes d·n by Nrm[j]·n, which rest scales by 2/ds.
            row = rel.Select(t => (t.Item1, -sign * .5 * (t.Item2 / s4) * 2 * o.Nrm[t.Item1].Dot(n) / t.Item5)).ToList();
            return true;
        }

        internal static Ops Operators(Mesh m)
        {
            int nfm = m.P.Length;
            var kot = new Dictionary<(int, int), double>();
            var o = new Ops { Mass = new double[nfm], Nrm = new Vec3[nfm], Nb = new List<(int, double)>[nfm], Hm = new double[nfm] };
            foreach (var tr in m.Tris)
            {
                var c = (m.P[tr[1]] - m.P[tr[0]]).Cross(m.P[tr[2]] - m.P[tr[0]]);
                double ta = c.Length / 2;
                var cot = new double[3];
                for (int k = 0; k < 3; k++)
                {
                    var u = m.P[tr[(k + 1) % 3]] - m.P[tr[k]];
                    var v = m.P[tr[(k + 2) % 3]] - m.P[tr[k]];
                    cot[k] = u.Dot(v) / Math.Max(1e-30, u.Cross(v).Length);
                }
                // The point whose angle is obtuse takes half the triangle; the other two take a quarter each.
                bool obtuse = cot[0] < 0 || cot[1] < 0 || cot[2] < 0;
                for (int k = 0; k < 3; k++)
                {
                    int a = tr[k], b = tr[(k + 1) % 3], o2 = tr[(k + 2) % 3];
                    var key = a < b ? (a, b) : (b, a);
                    kot[key] = (kot.TryGetValue(key, out var w) ? w : 0) + .5 * cot[(k + 2) % 3];
                    if (BaryMass) o.Mass[a] += ta / 3;
                    else if (obtuse) o.Mass[a] += cot[k] < 0 ? ta / 2 : ta / 4;
                    else
                    {
                        double d1 = (m.P[b] - m.P[a]).Dot(m.P[b] - m.P[a]), d2 = (m.P[o2] - m.P[a]).Dot(m.P[o2] - m.P[a]);
                        // Voronoi share of a non-obtuse triangle: (|ab|²·cot C + |ac|²·cot B)/8.
                        o.Mass[a] += (d1 * cot[(k + 2) % 3] + d2 * cot[(k + 1) % 3]) / 8;
                    }
                    // Unnormalised face normals are summed, so larger triangles weigh more in the
                    // vertex normal.
                    o.Nrm[a] += c;
                }
            }
            for (int i = 0; i < nfm; i++)
            {
                o.Nb[i] = new List<(int, double)>();
                // An isolated point with no triangles gets +Z rather than a NaN from normalising
                // zero.
                o.Nrm[i] = o.Nrm[i].Dot(o.Nrm[i]) > 0 ? o.Nrm[i].Normalized() : new Vec3(0, 0, 1);
            }
            double avgW = kot.Values.Average();
            foreach (var kv in kot)
            {
                // Weights are floored at a thousandth of the mean so an obtuse edge never enters
                // with a negative or zero weight.
                double w0 = Math.Max(kv.Value, Mm * avgW);
                o.Nb[kv.Key.Item1].Add((kv.Key.Item2, w0));
                o.Nb[kv.Key.Item2].Add((kv.Key.Item1, w0));
            }
            o.Side = new List<(int, double)>[nfm];
            o.Held = new double[nfm];
            // The hold strength scales with the mean edge weight, so SWPM_SHAPE_HOLD is
            // independent of mesh size.
            o.HoldWeight = CurvatureHold * avgW;
            for (int i = 0; i < nfm; i++)
            {
                o.Held[i] = double.NaN;
                if (!m.HSet[i]) continue;
                int k = i - m.NFree;
                if (OneSided && k >= 0 && k < m.NB && SideCurvature(m, o, k, out var side, out var row, out var reference))
                {
                    // A boundary point measured one-sidedly; a side that continues its face up to curvature is also held
                    // at the face's curvature.
                    o.Hm[i] = side;
                    o.Side[i] = row;
                    if (m.B[k].G2) o.Held[i] = reference;
                }
                else
                {
                    var star = new Vec3(0, 0, 0);
                    foreach (var (j, w0_) in o.Nb[i]) star += (m.P[j] - m.P[i]) * w0_;
                    // Mean curvature from the cotangent Laplacian: H = −½·n·ΔP / mass.
                    o.Hm[i] = -0.5 * o.Nrm[i].Dot(star) / o.Mass[i];
                }
            }
            return o;
        }

        internal static double Variation(Mesh m, Ops o)
        {
            double e = 0;
            for (int i = 0; i < m.P.Length; i++)
            {
                if (!m.HSet[i]) continue;
                foreach (var (j, w0) in o.Nb[i])
                {
                    // Each edge is counted once (j > i), and only when both ends are in HSet.
                    if (j <= i || !m.HSet[j]) continue;
                    e += .5 * w0 * (o.Hm[i] - o.Hm[j]) * (o.Hm[i] - o.Hm[j]);
                }
                // Held is NaN wherever no hold applies, so the NaN test marks which points
                // contribute a hold term.
                if (!double.IsNaN(o.Held[i])) e += .5 * o.HoldWeight * (o.Hm[i] - o.Held[i]) * (o.Hm[i] - o.Held[i]);
            }
            return e;
        }

        /// <summary>The thin-plate start: minimise the mass-weighted squared Laplacian over the interior and boundary points,
        /// moving only the free points, the boundary and rings fixed.</summary>
        internal static void Plate(Mesh m, int rounds)
        {
            int nf = m.NFree, nm = nf + m.NB;
            // The operators are rebuilt each round from the current positions, so the weights
            // follow the mesh as it bends.
            for (int round = 0; round < rounds; round++)
            {
                var o = Operators(m);
                var sys = new Sym(nf);
                var rhs = new double[nf, 3];
                for (int i = 0; i < nm; i++)
                {
                    var wi = new List<(int, double)>();
                    double tot = 0;
                    foreach (var (j, w) in o.Nb[i]) { wi.Add((j, w)); tot -= w; }
                    // Row i of the Laplacian: the neighbour weights plus the negative of their sum
                    // on the diagonal.
                    wi.Add((i, tot));
                    // Weighting by 1/mass gives the mass-weighted squared Laplacian, ∑ (ΔP)²/mass.
                    double s = 1 / o.Mass[i];
                    foreach (var (j, wj) in wi)
                    {
                        // The outer product of the row feeds only free unknowns. Terms with fixed
                        // points go to the right-hand side with their sign flipped.
                        if (j >= nf) continue;
                        foreach (var (k, wk) in wi)
                            if (k < nf) sys.Add(j, k, s * wj * wk);
                            else { rhs[j, 0] -= s * wj * wk * m.P[k].X; rhs[j, 1] -= s * wj * wk * m.P[k].Y; rhs[j, 2] -= s * wj * wk * m.P[k].Z; }
                    }
                }
                var sol = sys.Solve(rhs);
                for (int i = 0; i < nf; i++) m.P[i] = new Vec3(sol[i, 0], sol[i, 1], sol[i, 2]);
            }
        }

        /// <summary>The fairing: Gauss–Newton steps on the curvature variation, moving the free points along their normals
        /// with step halving. It stops when no step lowers the energy or the largest move becomes negligible.</summary>
        internal static int Even(Mesh m, int maxSteps, out double energy)
        {
            int nf = m.NFree, nm = m.P.Length, steps = 0;
            Ops o = Operators(m);
            energy = Variation(m, o);
            double eps = 1e-9;
            for (; steps < maxSteps; steps++)
            {
                // The linearised mean curvature of every point as a function of the free points' normal moves.
                var terms = new List<(int, double)>[nm];
                for (int i = 0; i < nm; i++)
                    if (m.HSet[i])
                    {
                        // One-sided rows were already linearised in SideCurvature and are reused
                        // as they stand.
                        if (o.Side[i] != null) { terms[i] = o.Side[i]; continue; }
                        terms[i] = new List<(int, double)>();
                        double sum = 0;
                        foreach (var (j, w) in o.Nb[i])
                        {
                            sum += w;
                            if (j < nf) terms[i].Add((j, -.5 * w * o.Nrm[i].Dot(o.Nrm[j]) / o.Mass[i]));
                        }
                        // The diagonal term holds only for a free point. Fixed points do not move,
                        // so they have no self term.
                        if (i < nf) terms[i].Add((i, .5 * sum / o.Mass[i]));
                    }
                var sys = new Sym(nf);
                var rhs = new double[nf, 1];
                for (int i = 0; i < nm; i++)
                    if (m.HSet[i])
                        foreach (var (j, w) in o.Nb[i])
                        {
                            // Each edge is counted once (j ≥ i skips the reverse direction) and
                            // needs both ends in HSet, matching Variation.
                            if (j < i || !m.HSet[j]) continue;
                            var coeff = new Dictionary<int, double>();
                            foreach (var (a, v) in terms[i]) coeff[a] = (coeff.TryGetValue(a, out var c) ? c : 0) + v;
                            foreach (var (a, v) in terms[j]) coeff[a] = (coeff.TryGetValue(a, out var c) ? c : 0) - v;
                            // The residual of this edge's term is Hm[i] − Hm[j]. The coefficient
                            // map is its gradient, giving the Gauss–Newton normal equations.
                            double cot = o.Hm[i] - o.Hm[j];
                            foreach (var ka in coeff)
                            {
                                rhs[ka.Key, 0] -= w * ka.Value * cot;
                                foreach (var kb in coeff) sys.Add(ka.Key, kb.Key, w * ka.Value * kb.Value);
                            }
                        }
                // Points held at a curvature add their hold term.
                for (int i = 0; i < nm; i++)
                    if (m.HSet[i] && !double.IsNaN(o.Held[i]) && terms[i] != null)
                    {
                        double cot = o.Hm[i] - o.Held[i];
                        foreach (var (a, va) in terms[i])
                        {
                            rhs[a, 0] -= o.HoldWeight * va * cot;
                            foreach (var (b, vb) in terms[i]) sys.Add(a, b, o.HoldWeight * va * vb);
                        }
                    }
                // Levenberg-style damping relative to the mean diagonal. It grows a hundredfold
                // after a rejected step and shrinks tenfold after an accepted one.
                sys.AddDiagonal(eps * sys.Trace() / nf);
                var sol = sys.Solve(rhs);
                // A snapshot of all positions, so a rejected step can be undone completely.
                var p0 = (Vec3[])m.P.Clone();
                double step = 1, e0 = energy, maxMove = 0;
                bool accepted = false;
                // Step halving: a step is accepted only if it lowers the energy.
                for (int t = 0; t < 8; t++)
                {
                    for (int i = 0; i < nf; i++) m.P[i] = p0[i] + o.Nrm[i] * (step * sol[i, 0]);
                    var o2 = Operators(m);
                    double e = Variation(m, o2);
                    if (e < e0) { e0 = e; o = o2; accepted = true; for (int i = 0; i < nf; i++) maxMove = Math.Max(maxMove, Math.Abs(step * sol[i, 0])); break; }
                    step /= 2;
                }
                if (Trace) Console.WriteLine($"      step {steps}: variation {energy:0.#####e0} → {(accepted ? e0 : energy):0.#####e0}, step {step}, largest move {maxMove/Mm:0.####} mm");
                // A failed line search raises the damping and retries from the snapshot. Once the
                // damping passes 1e-2, the loop gives up.
                if (!accepted) { m.P = p0; if (eps > 1e-2) break; eps *= 100; continue; }
                eps = Math.Max(1e-9, eps / 10);
                energy = e0;
                // The largest move decides when to stop, not the energy.
                if (maxMove < 1e-5 * m.H)
                {
                    steps++;
                    break;
                }
            }
            return steps;
        }

        /// <summary>The distance from <paramref name="p"/> to the triangle's area (the inside counts as zero).</summary>
        internal static double ToTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            // Closest-point regions in turn: vertex A, B, edge AB, vertex C, edge AC, edge BC,
            // then the face through barycentric weights.
            if (d1 <= 0 && d2 <= 0) return ap.Length;
            var bp = p - b;
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) return bp.Length;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return (ap - ab * (d1 / (d1 - d3))).Length;
            var cp = p - c;
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) return cp.Length;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return (ap - ac * (d2 / (d2 - d6))).Length;
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return (bp - (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)))).Length;
            double den = 1 / (va + vb + vc);
            return (ap - ab * (vb * den) - ac * (vc * den)).Length;
        }

        /// <summary>The distance from a point to the mesh's interior triangles. A triangle is skipped when its first corner
        /// lies more than three spacings beyond the best distance so far.</summary>
        internal static double ToMesh(Mesh m, Vec3 p)
        {
            double best = double.MaxValue;
            for (int t = 0; t < m.Interior; t++)
            {
                var tr = m.Tris[t];
                // The corner's distance minus 3h bounds the triangle's distance from below when
                // its edges are no longer than 3h, so such a triangle cannot beat best.
                if ((m.P[tr[0]] - p).Length - 3 * m.H > best) continue;
                best = Math.Min(best, ToTriangle(p, m.P[tr[0]], m.P[tr[1]], m.P[tr[2]]));
            }
            return best;
        }

        /// <summary>How far the free points of <paramref name="a"/> lie from <paramref name="b"/>: the largest and the mean
        /// distance.</summary>
        internal static (double max, double mean) Apart(Mesh a, Mesh b)
        {
            double max = 0, sum = 0;
            for (int i = 0; i < a.NFree; i++)
            {
                double d = ToMesh(b, a.P[i]);
                max = Math.Max(max, d);
                sum += d;
            }
            return (max, sum / Math.Max(1, a.NFree));
        }

        /// <summary>The mean curvature over the free points: its mean, spread and range.</summary>
        internal static string Curvatures(Mesh m)
        {
            var o = Operators(m);
            var h = Enumerable.Range(0, m.NFree).Select(i => o.Hm[i]).ToList();
            double mean = h.Average();
            double dev = Math.Sqrt(h.Average(x => (x - mean) * (x - mean)));
            return $"mean curvature {mean:0.#} 1/m ± {dev:0.#} ({h.Min():0.#} … {h.Max():0.#})";
        }

        // --- the spike -----------------------------------------------------------------

        internal sealed class Shape
        {
            public Mesh Plate, Even;
            public double Seconds, PlateSeconds;
            public int Steps;
            public string Note;
        }

        /// <summary>Lay out the sides, mesh, start with the thin plate and fair.</summary>
        internal static Shape Solve(IList<FillSpan> spans, string layout, int target = 900)
        {
            var uv = FillSolver.LayoutForSpike(spans, layout);
            if (uv == null) return null;
            var sw = Stopwatch.StartNew();
            var mesh = Build(spans, uv, target, out var freeUv);
            Plate(mesh, 3);
            // A copy of the positions after the thin plate only. Tris, HSet and B stay shared with
            // the mesh that Even goes on to fair.
            var plate = new Mesh { P = (Vec3[])mesh.P.Clone(), Tris = mesh.Tris, NFree = mesh.NFree, NB = mesh.NB, Interior = mesh.Interior, HSet = mesh.HSet, H = mesh.H, B = mesh.B };
            double plateSeconds = sw.Elapsed.TotalSeconds;
            int steps = Even(mesh, MaxSteps, out _);
            return new Shape
            {
                Plate = plate, Even = mesh, Seconds = sw.Elapsed.TotalSeconds, PlateSeconds = plateSeconds, Steps = steps,
                Note = $"{mesh.NFree} free + {mesh.NB} boundary vertices, mesh {mesh.H / Mm:0.##} mm" + (mesh.MissingEdges > 0 ? $", {mesh.MissingEdges} boundary edge(s) missing in the triangulation" : "")
                    + $"; {steps} step(s), {sw.Elapsed.TotalSeconds:0.0} s (the plate start {plateSeconds:0.0} s)",
            };
        }

        /// <summary>The second layout, taken from the flattened first shape, meshed and faired again; null when the
        /// flattening fails.</summary>
        internal static Shape Again(IList<FillSpan> spans, Shape first, int target)
        {
            var sw = Stopwatch.StartNew();
            var mesh = first.Even;
            var coords = new List<double>();
            // Triangle soup: nine coordinates per interior triangle, ring triangles excluded.
            for (int t = 0; t < mesh.Interior; t++) foreach (int p in mesh.Tris[t]) { coords.Add(mesh.P[p].X); coords.Add(mesh.P[p].Y); coords.Add(mesh.P[p].Z); }
            FlatMesh flat; try { flat = MeshFlattener.Build(new[] { coords.ToArray() }); } catch (Exception e) { Console.WriteLine("    flattening failed: " + e.Message); return null; }
            // Unfold's units are scaled by Mm (0.001) to match the layout units Build expects.
            var boundaryUv = spans.Select(sp => sp.Samples.Select(x => flat.Unfold(x.Point, out _, out _) * Mm).ToArray()).ToArray();
            var mesh2 = Build(spans, boundaryUv, target, out var freeUv2);
            Plate(mesh2, 3);
            var plate = new Mesh { P = (Vec3[])mesh2.P.Clone(), Tris = mesh2.Tris, NFree = mesh2.NFree, NB = mesh2.NB, Interior = mesh2.Interior, HSet = mesh2.HSet, H = mesh2.H, B = mesh2.B };
            int steps = Even(mesh2, MaxSteps, out _);
            return new Shape { Plate = plate, Even = mesh2, Seconds = sw.Elapsed.TotalSeconds, Steps = steps,
                Note = $"{mesh2.NFree} free + {mesh2.NB} boundary vertices, mesh {mesh2.H / Mm:0.##} mm, flattened with {flat.Distortion:P1} stretch" + (mesh2.MissingEdges > 0 ? $", {mesh2.MissingEdges} boundary edge(s) missing" : "") + $"; {steps} step(s), {sw.Elapsed.TotalSeconds:0.0} s" };
        }

        /// <summary>The largest distance of a free point from the ideal shape, with <paramref name="off"/> giving a point's
        /// distance from it.</summary>
        internal static double OffIdeal(Mesh m, System.Func<Vec3, double> off) => Enumerable.Range(0, m.NFree).Max(i => Math.Abs(off(m.P[i])));

        /// <summary>The mesh as an OBJ (millimetres), for looking at it.</summary>
        internal static void Obj(Mesh m, string file)
        {
            using (var w = new StreamWriter(file))
            {
                foreach (var p in m.P) w.WriteLine(string.Format(Inv, "v {0} {1} {2}", p.X * 1000, p.Y * 1000, p.Z * 1000));
                for (int t = 0; t < m.Interior; t++) w.WriteLine($"f {m.Tris[t][0] + 1} {m.Tris[t][1] + 1} {m.Tris[t][2] + 1}");
            }
        }

        // --- the production path --------------------------------------------------------

        /// <summary>Whether the shape applies. Every span must lie on the outer loop and have more than two samples, and it
        /// must continue a face with an inward direction at every sample.</summary>
        internal static bool Applies(IList<FillSpan> spans)
        {
            if (spans.Count == 0) return false;
            // default(FillContinuity) is rejected along with Free, so a span must state a
            // continuity other than these two.
            return spans.All(sp => sp.Loop == 0 && sp.Samples.Count > 2 && sp.Continuity != FillContinuity.Free
                && sp.Continuity != default(FillContinuity)
                && sp.Samples.All(x => x.Inward.Dot(x.Inward) > .25));
        }

        internal sealed class Found
        {
            public Mesh Mesh;
            public Vec2[][] BoundaryFlat;
            public Vec2[] FreeFlat;
            public string Note;
            public double Seconds;
        }

        /// <summary>Lay out the sides, mesh, start with the thin plate and fair. The faired shape is then flattened, meshed
        /// and faired again on that layout and flattened once more, unless <see cref="FaceLayout"/> asks for the first
        /// layout.</summary>
        internal static Found Find(IList<FillSpan> spans, int target)
        {
            if (!Applies(spans)) return null;
            var sw = Stopwatch.StartNew();
            Vec2[][] start = null;
            string name = null;
            // Layouts are tried in this order, and the first that LayoutForSpike accepts is used.
            // SWPM_SHAPE_FIRST forces a single one.
            foreach (var layout in FirstLayout != null ? new[] { FirstLayout } : new[] { "developed", "plane", "circle" })
            {
                start = FillSolver.LayoutForSpike(spans, layout);
                if (start != null) { name = layout; break; }
            }
            if (start == null) return null;
            int steps = 0;
            Mesh mesh;
            try
            {
                mesh = Build(spans, start, target, out var free);
                Plate(mesh, 3);
                steps += Even(mesh, MaxSteps, out _);
                if (FaceLayout == "first") return new Found { Mesh = mesh, BoundaryFlat = start, FreeFlat = free, Seconds = sw.Elapsed.TotalSeconds,
                    Note = $"the shape on a mesh of {mesh.NFree} points ({mesh.H*1000:0.#} mm, laid out {name}, {steps} steps, {sw.Elapsed.TotalSeconds:0.0} s; the face on that layout)" };
                // The second pass meshes on the flattened faired shape, so the mesh spacing
                // follows its real surface. If flattening fails, the first mesh is kept.
                var layout2 = FlatOf(mesh, spans, out var free2, out var stretch);
                if (layout2 != null)
                {
                    var mesh2 = Build(spans, layout2, target, out free2);
                    Plate(mesh2, 3);
                    steps += Even(mesh2, MaxSteps, out _);
                    mesh = mesh2;
                }
            }
            catch (InvalidOperationException) { return null; }
            var uv = FlatOf(mesh, spans, out var freeUv, out var stretch2);
            if (uv == null) return null;
            return new Found { Mesh = mesh, BoundaryFlat = uv, FreeFlat = freeUv, Seconds = sw.Elapsed.TotalSeconds,
                Note = $"the shape on a mesh of {mesh.NFree} points ({mesh.H*1000:0.#} mm, first laid out {name}, {steps} steps, {sw.Elapsed.TotalSeconds:0.0} s; flattened with {stretch2:P1} stretch)" };
        }

        /// <summary>Flatten the faired mesh and return the spans' samples laid out in the plane, with the free points in
        /// <paramref name="free"/>. The result is null when the flattening fails, folds or overlaps. With
        /// <see cref="SmoothBoundary"/> the boundary is carried by splines fitted run by run between corners.</summary>
        internal static Vec2[][] FlatOf(Mesh m, IList<FillSpan> spans, out Vec2[] free, out double stretch)
        {
            free = null; stretch = 0;
            var coords = new List<double>();
            for (int t = 0; t < m.Interior; t++)
            {
                foreach (int p in m.Tris[t]) { coords.Add(m.P[p].X); coords.Add(m.P[p].Y); coords.Add(m.P[p].Z); }
            }
            FlatMesh flat; try { flat = MeshFlattener.Build(new[] { coords.ToArray() }); } catch (Exception) { return null; }
            // Folded or overlapping flattenings, with overlap beyond Mm, are rejected because the
            // plane layout must be a simple polygon.
            if (flat.Folded > 0 || flat.Overlap > Mm) return null;
            stretch = flat.Distortion;
            var flat2 = new Vec2[m.NFree];
            for (int i = 0; i < m.NFree; i++) flat2[i] = flat.Unfold(m.P[i], out _, out _) * Mm;
            free = flat2;

            if (!SmoothBoundary)
                return spans.Select(sp => sp.Samples.Select(x => flat.Unfold(x.Point, out _, out _) * Mm).ToArray()).ToArray();

            // The boundary, carrying its own position in the plane as fairing values.
            int n = spans.Count, nb = m.NB;
            var off = new double[n + 1];
            var arc = new double[n][];
            for (int s = 0; s < n; s++)
            {
                var sm = spans[s].Samples;
                arc[s] = new double[sm.Count];
                for (int k = 1; k < sm.Count; k++) arc[s][k] = arc[s][k - 1] + (sm[k].Point - sm[k - 1].Point).Length;
                double len = arc[s][sm.Count - 1];
                // A single closed span adds the closing gap, so total is the full loop length.
                if (n == 1) len += (sm[0].Point - sm[sm.Count - 1].Point).Length;
                off[s + 1] = off[s] + len;
            }
            double total = off[n];
            var BT = new double[nb]; var BX = new double[nb]; var BY = new double[nb];
            for (int i = 0; i < nb; i++)
            {
                var v = m.B[i];
                // Arc-length parameter of each boundary point along the whole loop.
                BT[i] = off[v.Span] + arc[v.Span][v.Sample];
                var uv = flat.Unfold(v.P, out _, out _) * Mm;
                BX[i] = uv.X; BY[i] = uv.Y;
            }
            var corners = Enumerable.Range(0, nb).Where(k => m.B[k].Corner).ToList();
            var pass = new List<(double t0, double t1, double[] t, double[] x, double[] y, double[] c0x, double[] c0y)>();
            if (corners.Count == 0)
            {
                var Ts = new List<double>(); var xs = new List<double>(); var ys = new List<double>();
                // With no corners the loop is periodic. Three copies shifted by −total, 0 and
                // +total give the spline smooth ends over [0, total].
                for (int k = -1; k <= 1; k++) for (int i = 0; i < nb; i++) { Ts.Add(BT[i] + k * total); xs.Add(BX[i]); ys.Add(BY[i]); }
                pass.Add(Run(0, total, Ts.ToArray(), xs.ToArray(), ys.ToArray(), false));
            }
            else
            {
                for (int q = 0; q < corners.Count; q++)
                {
                    int a = corners[q], b = corners[(q + 1) % corners.Count];
                    var T = new List<double>(); var xs = new List<double>(); var ys = new List<double>();
                    for (int k = a; ; k = (k + 1) % nb)
                    {
                        double t = BT[k];
                        // Passing the seam wraps the parameter by total, so it keeps increasing
                        // within a run.
                        if (T.Count > 0 && t <= T[T.Count - 1]) t += total;
                        T.Add(t); xs.Add(BX[k]); ys.Add(BY[k]);
                        // The run ends at the next corner and includes it. With a single corner, a
                        // = b and the run goes all the way round.
                        if (k == b && T.Count > 1) break;
                    }
                    pass.Add(Run(T[0], T[T.Count - 1], T.ToArray(), xs.ToArray(), ys.ToArray(), true));
                }
            }

            // The laid-out boundary, sample for sample, in each span's own coordinates.
            var result = new Vec2[n][];
            for (int s = 0; s < n; s++)
            {
                result[s] = new Vec2[spans[s].Samples.Count];
                for (int k = 0; k < result[s].Length; k++)
                {
                    double t = off[s] + arc[s][k];
                    var p = pass[0]; var tt = t; bool done = false;
                    foreach (var pa in pass)
                    {
                        // A parameter may lie in a run only after shifting by ±total, because runs
                        // cross the seam.
                        foreach (var dup in new[] { 0.0, total, -total })
                        {
                            if (done || t + dup < pa.t0 - 1e-12 || t + dup > pa.t1 + 1e-12) continue;
                            bool atStart = Math.Abs(t + dup - pa.t0) < 1e-12, atEnd = Math.Abs(t + dup - pa.t1) < 1e-12;
                            // A corner sample lies on two runs. A span's first sample takes the
                            // run that starts there, and every other sample the run that ends
                            // there, so each side keeps its own spline.
                            if (pass.Count > 1 && ((atStart && k != 0) || (atEnd && k == 0))) continue;
                            p = pa; tt = t + dup; done = true;
                        }
                    }
                    result[s][k] = new Vec2(SplineAt(p.t, p.x, p.c0x, tt), SplineAt(p.t, p.y, p.c0y, tt));
                }
            }
            return result;
        }

        /// <summary>A fairing pass over a run of the laid-out boundary: its knots, its two coordinates, and their second
        /// derivatives. Every <see cref="EdgeKnotEvery"/>-th sample is a knot, and the knot values are a least-squares fit
        /// to all samples. A run between corners has its end knots pinned to the corner samples; the closed run has none.</summary>
        private static (double t0, double t1, double[] t, double[] x, double[] y, double[] c0x, double[] c0y) Run(double t0, double t1, double[] t, double[] x, double[] y, bool fixEnds)
        {
            int n = t.Length;
            int every = Math.Max(1, EdgeKnotEvery);
            // With every = 1, or too few samples to place at least two knots inside the run, the
            // spline interpolates every sample instead of fitting.
            if (every == 1 || n < 2 * every + 2) return (t0, t1, t, x, y, Spline(t, x), Spline(t, y));

            var knots = new List<int>();
            for (int k = 0; k < n - 1; k += every) knots.Add(k);
            // A last knot interval shorter than half a step is merged with the end knot rather
            // than leaving a tiny interval.
            if (n - 1 - knots[knots.Count - 1] < Math.Max(1, every / 2) && knots.Count > 1) knots.RemoveAt(knots.Count - 1);
            knots.Add(n - 1);
            int m = knots.Count;
            double[] kn = knots.Select(k => t[k]).ToArray();
            // E[i,q] is the cardinal spline of knot q sampled at t[i]. The spline is linear in its
            // knot values, so the fit is linear least squares.
            var E = new double[n, m];
            for (int q = 0; q < m; q++)
            {
                var e = new double[m]; e[q] = 1;
                var e2 = Spline(kn, e);
                for (int i = 0; i < n; i++) E[i, q] = SplineAt(kn, e, e2, t[i]);
            }
            double[] Fit(double[] v)
            {
                int lo = fixEnds ? 1 : 0;
                int unknown = (fixEnds ? m - 1 : m) - lo;
                var c = new double[m];
                if (fixEnds) { c[0] = v[0]; c[m - 1] = v[n - 1]; }
                if (unknown <= 0) return c;
                var sys = new Sym(unknown);
                var rhs = new double[unknown, 1];
                for (int i = 0; i < n; i++)
                {
                    double vi = v[i];
                    // The pinned end values are taken out of the data first, leaving the interior
                    // knots to fit the remainder.
                    if (fixEnds) vi -= E[i, 0] * c[0] + E[i, m - 1] * c[m - 1];
                    for (int p = 0; p < unknown; p++)
                    {
                        double ep = E[i, lo + p];
                        // Cardinal splines are rarely exactly zero; this only skips exact zeros.
                        if (ep == 0) continue;
                        rhs[p, 0] += ep * vi;
                        for (int q = 0; q <= p; q++) sys.Add(p, q, ep * E[i, lo + q]);
                    }
                }
                var s = sys.Solve(rhs);
                for (int q = 0; q < unknown; q++) c[lo + q] = s[q, 0];
                return c;
            }
            var fx = Fit(x);
            var fy = Fit(y);
            return (t0, t1, kn, fx, fy, Spline(kn, fx), Spline(kn, fy));
        }

        /// <summary>Natural cubic spline second derivatives at the knots.</summary>
        internal static double[] Spline(double[] t, double[] y)
        {
            int n = t.Length;
            var u = new double[n]; var y2 = new double[n];
            for (int i = 1; i < n - 1; i++)
            {
                // Tridiagonal forward sweep for natural end conditions (zero second derivative at
                // both ends, since y2[0] and y2[n−1] stay 0).
                double sig = (t[i] - t[i - 1]) / (t[i + 1] - t[i - 1]);
                double p = sig * y2[i - 1] + 2;
                y2[i] = (sig - 1) / p;
                u[i] = (y[i + 1] - y[i]) / (t[i + 1] - t[i]) - (y[i] - y[i - 1]) / (t[i] - t[i - 1]);
                u[i] = (6 * u[i] / (t[i + 1] - t[i - 1]) - sig * u[i - 1]) / p;
            }
            for (int k = n - 2; k >= 0; k--) y2[k] = y2[k] * y2[k + 1] + u[k];
            return y2;
        }

        internal static double SplineAt(double[] t, double[] y, double[] y2, double x)
        {
            int lo = 0, hi = t.Length - 1;
            // Bisection for the knot interval holding x. Outside the knots the end interval is
            // extrapolated.
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (t[m] > x) hi = m; else lo = m; }
            double h = t[hi] - t[lo];
            // Coinciding knots give a zero interval, and the left value is returned rather than
            // dividing by zero.
            if (h <= 0) return y[lo];
            double a = (t[hi] - x) / h, b = (x - t[lo]) / h;
            return a * y[lo] + b * y[hi] + ((a * a * a - a) * y2[lo] + (b * b * b - b) * y2[hi]) * h * h / 6;
        }
    }
}
