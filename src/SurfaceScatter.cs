using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Surface scatter
    ///
    /// Lays points over triangulated faces so that neighbours are a chosen distance apart.
    ///
    /// The even layout draws random candidates over the surface, keeps a candidate when no
    /// accepted point facing the same way is too close, grows outward from every accepted
    /// point in six directions snapped back onto the candidates' triangles, and then relaxes
    /// the points apart along the surface.
    ///
    /// The geodesic and ring layouts are tried first when asked for; when they cannot be
    /// laid, the even layout is used instead and the result says why.
    /// </summary>
    public static class SurfaceScatter
    {
        /// <summary>The smallest and the largest amount the asked distance is multiplied by, 0.15 and 6.</summary>
        public const double MinFactor = 0.15;
        public const double MaxFactor = 6.0;
        /// <summary>Cap on random candidates for the dart throwing.</summary>
        private const int MaxCandidates = 3000000;
        /// <summary>
        /// The first pass of the dart throwing keeps a candidate only when no accepted point
        /// lies closer than this fraction of its spacing.
        /// </summary>
        private const double DartRadius = 0.76;

        public sealed class Options
        {
            public double SpacingMm = 5.0;
            public double MarginMm;
            public int Seed = 1;
            /// <summary>0 keeps only open boundary edges; above it, creases sharper than this angle are edges too.</summary>
            public double SharpDeg;
            /// <summary>Relaxation passes after the dart throwing.</summary>
            public int RelaxRounds = 40;
            /// <summary>The up direction of the points' frames and of the geodesic lattice.</summary>
            public Vec3 Up = Vec3.UnitY;
            /// <summary>How the points are laid: the even layout, a geodesic lattice or rings round an axis.</summary>
            public ScatterLayout Layout;
            /// <summary>
            /// Rings only: how far each ring is turned from the previous one, as a fraction of
            /// the step between its points.
            /// </summary>
            public double RingsShift;
            /// <summary>Rings only, a model axis to go round instead of the one that fits.</summary>
            public Vec3? RingsAxis;
            /// <summary>When set, the returned amount, kept between MinFactor and MaxFactor, multiplies the distance asked for at a point.</summary>
            public Func<Vec3, Vec3, double> Factor;
            /// <summary>Grow outward from every accepted point in six directions.</summary>
            public bool Lattice = true;
            /// <summary>Safety cap on the number of points to generate.</summary>
            public int MaxPoints = 200000;
        }

        /// <summary>
        /// Lays the points over the faces, each given as triangles of nine coordinates in metres.
        /// The result comes back as a plain structure that is turned into geometry afterwards.
        /// </summary>
        public static ScatterResult Run(IList<double[]> faces, Options o)
        {
            var sw = Stopwatch.StartNew();
            var result = new ScatterResult();
            // Spacing in millimetres becomes metres and is floored at 0.001 mm, so the grids below
            // never get a zero cell. For example, 5 mm becomes 0.005 m.
            double s = Math.Max(0.001, o.SpacingMm) / 1000.0;

            // Gather the triangles and the area.
            var tris = new List<Tri>();
            var cum = new List<double>();
            double area = 0;
            for (int fi = 0; fi < faces.Count; fi++)
            {
                double[] t = faces[fi];
                if (t == null) continue;
                for (int i = 0; i + 8 < t.Length; i += 9)
                {
                    var A = Vec3.FromArray(t, i);
                    var B = Vec3.FromArray(t, i + 3);
                    var C = Vec3.FromArray(t, i + 6);
                    var cross = (B - A).Cross(C - A);
                    double a = cross.Length / 2.0;
                    // Triangles under 1e-16 m² are skipped so that no normal comes from a zero
                    // cross product. They also get no entry in cum, which keeps cum and tris index
                    // for index.
                    if (a < 1e-16) continue;
                    tris.Add(new Tri { A = A, B = B, C = C, N = cross.Normalized(), Face = fi });
                    area += a;
                    // cum holds the running total of area and rises with every triangle.
                    // DrawTriangle searches it to pick a triangle in proportion to its area.
                    cum.Add(area);
                }
            }
            result.AreaMm2 = area * 1e6;
            // With no usable triangle, the result carries only the area.
            if (tris.Count == 0) return result;

            // ---- Edges: open boundaries, and creases when a sharp angle is given ----
            var edges = Edges(tris, o.SharpDeg, out bool closed);
            result.Closed = closed;
            double margin = Math.Max(0, o.MarginMm) / 1000.0;
            // Margin keep-out: a grid over the edge segments.
            SegGrid edgeGrid = margin > 0 && edges.Count > 0 ? new SegGrid(edges, Math.Max(margin, s)) : null;

            // ---- Geodesic: a lattice laid over the faces ----
            if (o.Layout == ScatterLayout.Geodesic)
            {
                string gerr = Geodesic(faces, tris, o, s, margin, edgeGrid, result);
                if (gerr == null) { result.Seconds = sw.Elapsed.TotalSeconds; return result; }
                // A layout that could not be laid may have added points already, so they are
                // cleared before the even layout starts.
                result.Points.Clear();
                result.Note = "Geodesic: " + gerr + " — the even layout instead";
                result.Fallback = true;
            }

            // ---- Rings: rows round an axis ----
            if (o.Layout == ScatterLayout.Rings)
            {
                string rr = Rings(tris, o, s, margin, edgeGrid, result);
                if (rr == null) { result.Seconds = sw.Elapsed.TotalSeconds; return result; }
                result.Points.Clear();
                result.Note = "Rows around an axis: " + rr + " — the even layout instead";
                result.Fallback = true;
            }

            // The same seed always gives the same candidates and therefore the same layout.
            var rnd = new Random(o.Seed * 7919 + 13);
            // The modifier's mean effect on the density, so the number of candidates follows it.
            double modifierAverage = 1.0;
            if (o.Factor != null)
            {
                double sum = 0;
                for (int i = 0; i < 3000; i++)
                {
                    var pick = DrawTriangle();
                    double f = DrawFactor(pick.p, tris[pick.ti].N);
                    // The spacing is multiplied by f, so the density goes as 1/f². A factor of 2
                    // gives a quarter of the points, and 0.5 gives four times as many.
                    sum += 1.0 / (f * f);
                }
                modifierAverage = sum / 3000;
            }
            // Each point of a hexagonal packing takes about s²·0.866 of area. For example, 1e-3 m²
            // at s = 0.005 m gives about 46 points. The result is capped at MaxPoints.
            double maxDensity = Math.Min(o.MaxPoints, area / (0.866 * s * s) * modifierAverage);
            // About 24 candidates are drawn per expected point, at least 2000 and at most
            // MaxCandidates. For 46 points, 24 × 46 = 1104, which is raised to 2000.
            int draws = (int)Math.Min(MaxCandidates, Math.Max(2000, 24.0 * maxDensity));

            // Candidates: random points over the area, outside the margin, each with its spacing factor.
            var candPos = new List<Vec3>(draws);
            var ct = new List<int>(draws);
            var cf = new List<double>(draws);
            for (int i = 0; i < draws; i++)
            {
                var pick = DrawTriangle();
                // Candidates inside the margin are dropped, so draws is only an upper bound on the
                // count.
                if (edgeGrid != null && edgeGrid.Within(pick.p, margin)) continue;
                candPos.Add(pick.p);
                ct.Add(pick.ti);
                cf.Add(DrawFactor(pick.p, tris[pick.ti].N));
            }
            result.Candidates = candPos.Count;
            if (candPos.Count == 0)
            {
                result.Seconds = sw.Elapsed.TotalSeconds;
                return result;
            }
            // The candidate grid uses half-spacing cells. Project searches 0.5·s around a target
            // in it.
            var candidates = new PointGrid(0.5 * s);
            for (int i = 0; i < candPos.Count; i++) candidates.Add(candPos[i], i);

            // This grid is indexed by a point's position in taken, pos and dir, not by candidate
            // index.
            var grid = new PointGrid(s);
            var taken = new List<int>();
            var pos = new List<Vec3>();
            var dir = new List<Vec3>();
            var queue = new Queue<int>();
            var seenTris = new HashSet<int>();

            // Dart throwing: each free candidate is accepted, and from every accepted point a
            // step of its spacing is tried in six directions, snapped back onto the surface.
            for (int i = 0; i < candPos.Count && taken.Count < o.MaxPoints; i++)
            {
                Vec3 n = tris[ct[i]].N;
                // A dart is kept only when no point facing the same way lies within 0.76 of its
                // own spacing.
                if (!Free(candPos[i], n, DartRadius * cf[i] * s)) continue;
                Accept(i, candPos[i], FrameX(n, o.Up));
                if (!o.Lattice)
                {
                    // Without lattice growth, the entry Accept queued is thrown away so the queue
                    // stays empty.
                    queue.Clear();
                    continue;
                }
                while (queue.Count > 0 && taken.Count < o.MaxPoints)
                {
                    int from = queue.Dequeue();
                    Vec3 nk = tris[ct[taken[from]]].N;
                    // The stored heading is taken into this point's tangent plane. When it lies
                    // along the normal, the frame's X is used instead.
                    Vec3 u = dir[from] - nk * dir[from].Dot(nk);
                    if (u.Length < 1e-6) u = FrameX(nk, o.Up);
                    u = u.Normalized();
                    Vec3 v = nk.Cross(u);
                    double step = cf[taken[from]] * s;
                    for (int d = 0; d < 6; d++)
                    {
                        // Six steps 60° apart give the hexagonal neighbours.
                        double ang = d * Math.PI / 3.0;
                        Vec3 target = pos[from] + (u * Math.Cos(ang) + v * Math.Sin(ang)) * step;
                        int ci = Project(target, nk, out Vec3 on);
                        if (ci < 0) continue;
                        Tri tri = tris[ct[ci]];
                        // A snap that lands more than half a step from the target means no surface
                        // is there, for example past an edge or across a gap.
                        if ((on - target).Length > 0.5 * step) continue;
                        // Only candidates whose normals are within about 100° of this one count.
                        // This keeps growth from jumping to the far side of a thin wall.
                        int nearest = candidates.Nearest(on, c => tris[ct[c]].N.Dot(nk) > -0.2);
                        if (nearest < 0) continue;
                        // The snapped point must lie near a real candidate, so growth only reaches
                        // surface that survived the margin filter.
                        if ((on - candPos[nearest]).Length > 0.6 * step) continue;
                        if (edgeGrid != null && edgeGrid.Within(on, margin)) continue;
                        // Grown points need 0.82 of the spacing, somewhat more than the 0.76 for
                        // darts. The spacing used is the factor of the candidate the point snapped
                        // to.
                        if (Free(on, tri.N, 0.82 * cf[ci] * s))
                            Accept(ci, on, u - tri.N * u.Dot(tri.N));
                    }
                }
            }

            // Relaxation: neighbours closer than their mean spacing push each other apart along the surface.
            for (int round = 0; round < o.RelaxRounds && taken.Count > 1; round++)
            {
                int count = taken.Count;
                var next = new Vec3[count];
                for (int k = 0; k < count; k++)
                {
                    Vec3 n = tris[ct[taken[k]]].N;
                    double lk = cf[taken[k]] * s;
                    Vec3 p = pos[k];
                    var push = new Vec3(0, 0, 0);
                    // The search reaches 2.7 = 2 × 1.35 of this point's spacing.
                    grid.Each(p, 2.7 * lk, (j) =>
                    {
                        if (j == k) return;
                        if (tris[ct[taken[j]]].N.Dot(n) <= -0.2) return;
                        Vec3 d = p - pos[j];
                        double dist = d.Length;
                        // Push apart below 1.35 times the pair's mean spacing.
                        double ideal = 0.675 * (lk + cf[taken[j]] * s);
                        if (dist < ideal && dist > 1e-12)
                            push += d * (0.35 * lk * (ideal * ideal / (dist * dist) - 1.0) / dist);
                    });
                    // Keep motion in the tangent plane.
                    push = (push - n * push.Dot(n)) * 0.06;
                    // No point moves more than 0.3 of its spacing in one round.
                    double maxMove = 0.3 * lk;
                    if (push.Length > maxMove) push = push * (maxMove / push.Length);
                    next[k] = p + push;
                }

                // Points moved, so the grid is rebuilt from the new positions under the same
                // indices k.
                grid = new PointGrid(s);
                for (int k = 0; k < count; k++)
                {
                    Vec3 n = tris[ct[taken[k]]].N;
                    int moved = Project(next[k], n, out Vec3 on);
                    // A move that lands off the surface or inside the margin is dropped. The point
                    // keeps its old position and candidate.
                    if (moved >= 0 && (edgeGrid == null || !edgeGrid.Within(on, margin)))
                    {
                        pos[k] = on;
                        // The point takes over the candidate it snapped to, and with it that
                        // triangle and that spacing factor.
                        taken[k] = moved;
                    }
                    grid.Add(pos[k], k);
                }
            }
            for (int k = 0; k < taken.Count; k++)
            {
                int ci = taken[k];
                var t = tris[ct[ci]];
                result.Points.Add(new ScatterPoint
                {
                    P = pos[k],
                    N = t.N,
                    X = FrameX(t.N, o.Up),
                    Face = t.Face,
                    Spacing = cf[ci] * s * 1000.0
                });
            }
            result.Seconds = sw.Elapsed.TotalSeconds;
            return result;

            double DrawFactor(Vec3 p, Vec3 n)
            {
                if (o.Factor != null) return Math.Min(MaxFactor, Math.Max(MinFactor, o.Factor(p, n)));
                return 1.0;
            }

            // A random point, uniform over the area, and its triangle.
            (Vec3 p, int ti) DrawTriangle()
            {
                // r lies in [0, area). A negative BinarySearch result complements to the first
                // entry above r, and the clamp covers r landing at the very end.
                double r = rnd.NextDouble() * area;
                int ti = cum.BinarySearch(r);
                if (ti < 0) ti = ~ti;
                if (ti >= tris.Count) ti = tris.Count - 1;
                double u = rnd.NextDouble();
                double v = rnd.NextDouble();
                // A pair of uniform values over the unit square is folded into the triangle, which
                // keeps the point uniform over the triangle's area.
                if (u + v > 1.0)
                {
                    u = 1.0 - u;
                    v = 1.0 - v;
                }
                var t = tris[ti];
                return (t.A + (t.B - t.A) * u + (t.C - t.A) * v, ti);
            }

            // Snaps a position onto the closest triangle among nearby candidates facing the
            // same way; returns that candidate, or -1.
            int Project(Vec3 target, Vec3 n, out Vec3 q)
            {
                int bestCand = -1;
                double bestD = double.MaxValue;
                Vec3 bestQ = target;
                // seenTris makes each triangle tested once per call. It is shared between calls,
                // so Project must not be nested.
                seenTris.Clear();
                // The search radius matches the candidate grid's cell.
                candidates.Each(target, 0.5 * s, c =>
                {
                    int ti = ct[c];
                    if (!seenTris.Add(ti)) return;
                    var t = tris[ti];
                    if (t.N.Dot(n) <= -0.2) return;
                    var on = ClosestOnTriangle(target, t.A, t.B, t.C);
                    double d2 = (on - target).Dot(on - target);
                    if (d2 < bestD)
                    {
                        bestD = d2;
                        bestQ = on;
                        bestCand = c;
                    }
                });
                if (bestCand < 0)
                {
                    // When nothing lies within half a spacing, the nearest candidate facing the
                    // same way within twelve cells is used.
                    bestCand = candidates.Nearest(target, c => tris[ct[c]].N.Dot(n) > -0.2);
                    if (bestCand >= 0)
                    {
                        var t = tris[ct[bestCand]];
                        bestQ = ClosestOnTriangle(target, t.A, t.B, t.C);
                    }
                }
                q = bestQ;
                return bestCand;
            }

            // True when no accepted point facing the same way lies within r.
            bool Free(Vec3 at, Vec3 n, double r)
            {
                return !grid.Any(at, r, j => tris[ct[taken[j]]].N.Dot(n) > -0.2);
            }

            void Accept(int cand, Vec3 at, Vec3 heading)
            {
                // The index stored is taken.Count before the add, which is this point's slot in
                // pos and dir.
                grid.Add(at, taken.Count);
                taken.Add(cand);
                pos.Add(at);
                dir.Add(heading);
                // Every accepted point is queued for growth.
                queue.Enqueue(taken.Count - 1);
            }
        }

        struct Tri { public Vec3 A, B, C, N; public int Face; }

        // Closest point on triangle abc to point p, found by the region p falls in.
        static Vec3 ClosestOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
        {
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            double d1 = ab.Dot(ap);
            double d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0) return a; // vertex a

            var bp = p - b;
            double d3 = ab.Dot(bp);
            double d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) return b; // vertex b

            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3)); // edge ab

            var cp = p - c;
            double d5 = ab.Dot(cp);
            double d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) return c; // vertex c

            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6)); // edge ac

            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6))); // edge bc

            // The point lies inside the triangle, and va, vb and vc act as its barycentric
            // weights.
            double denom = 1.0 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>
        /// The X direction of a point's frame: the up axis, or Z or X when up lies along the
        /// normal, taken into the tangent plane and turned about the normal.
        /// </summary>
        public static Vec3 FrameX(Vec3 n, Vec3 up)
        {
            // Up is tried first, then Z, then X. A candidate is skipped when its tangent part is
            // 0.05 or shorter, that is, when it lies almost along the normal.
            foreach (var cand in new[] { up, Vec3.UnitZ, Vec3.UnitX })
            {
                var t = cand - n * cand.Dot(n);
                if (t.Length <= 0.05) continue;
                var u = t.Normalized();
                // Crossing with the normal turns the tangent direction 90° within the tangent
                // plane.
                u = u.Cross(n);
                return u.Normalized();
            }
            return Vec3.UnitX;
        }

        /// <summary>
        /// Boundary segments: segments used by exactly one triangle (open
        /// boundary). Segments where the two triangles differ in angle by more than
        /// <paramref name="sharpDeg"/> are also kept.
        /// </summary>
        static List<(Vec3 A, Vec3 B)> Edges(List<Tri> tris, double sharpDeg, out bool closed)
        {
            // Quantise vertices so seams of coincident facets share an id (1e-6 m).
            (long, long, long) Q(Vec3 p) => (
                (long)Math.Round(p.X / 1e-6),
                (long)Math.Round(p.Y / 1e-6),
                (long)Math.Round(p.Z / 1e-6));
            var ids = new Dictionary<(long, long, long), int>();
            int Id(Vec3 p)
            {
                var k = Q(p);
                // An unseen vertex gets the next id, which is the dictionary's count.
                return ids.TryGetValue(k, out int j) ? j : ids[k] = ids.Count;
            }
            var edge = new Dictionary<(int, int), (Vec3 A, Vec3 B, Vec3 N, int count, bool sharp)>();
            double cos = Math.Cos(sharpDeg * Math.PI / 180.0);
            foreach (var t in tris)
            {
                var v = new[] { t.A, t.B, t.C };
                for (int k = 0; k < 3; k++)
                {
                    int i = Id(v[k]), j = Id(v[(k + 1) % 3]);
                    // Edges that collapse to one id after quantising are skipped.
                    if (i == j) continue;
                    var key = i < j ? (i, j) : (j, i);
                    if (edge.TryGetValue(key, out var e))
                        edge[key] = (e.A, e.B, e.N, e.count + 1,
                                     e.sharp || (sharpDeg > 0 && e.N.Dot(t.N) < cos));
                    else
                        edge[key] = (v[k], v[(k + 1) % 3], t.N, 1, false);
                }
            }
            // The faces are closed when no edge is used by just one triangle.
            closed = !edge.Values.Any(e => e.count == 1);
            // The direction kept is the one the first triangle gave.
            return edge.Values.Where(e => e.count == 1 || e.sharp)
                              .Select(e => (e.A, e.B)).ToList();
        }

        /// <summary>Names a model axis, or gives the direction's components.</summary>
        static string AxisName(Vec3 d)
        {
            // Within about 2.5° of a model axis, that axis is named.
            if (Math.Abs(d.X) > 0.999) return "X";
            if (Math.Abs(d.Y) > 0.999) return "Y";
            if (Math.Abs(d.Z) > 0.999) return "Z";
            return $"({d.X:0.##}, {d.Y:0.##}, {d.Z:0.##})";
        }

        static double Sq(double x) => x * x;

        /// <summary>
        /// Least-squares point of an axis with direction <paramref name="d"/>: the point the
        /// facets' normal lines, weighted by area, pass closest to, in the plane across the
        /// axis. Also gives two directions across the axis. False when the facets do not fix
        /// the point.
        /// </summary>
        static bool AxisPoint(List<Tri> tris, Vec3 d, out Vec3 centre, out Vec3 e1, out Vec3 e2)
        {
            // e1 is the first of Z, X and Y with a clear part across the axis, so e1 and e2 form
            // an orthonormal pair across it.
            e1 = new Vec3(0, 0, 0);
            foreach (var cand in new[] { Vec3.UnitZ, Vec3.UnitX, Vec3.UnitY })
            {
                e1 = cand - d * cand.Dot(d);
                if (e1.Length > 0.3) break;
            }
            e1 = e1.Normalized();
            e2 = d.Cross(e1);
            double A = 0, B = 0, C = 0, pa = 0, pb = 0;
            foreach (var t in tris)
            {
                var u = t.N.Dot(e1);
                var v = t.N.Dot(e2);
                // w is the squared part of the normal across the axis. Facets facing along the
                // axis, like flat end caps, say nothing about the axis point and are skipped.
                double w = u * u + v * v;
                if (w < 1e-10) continue;
                // The weight is the area times w, so steep facets count for more.
                double k = (t.B - t.A).Cross(t.C - t.A).Length / 2 * w;
                u /= Math.Sqrt(w);
                v /= Math.Sqrt(w);
                var q = (t.A + t.B + t.C) * (1.0 / 3.0);
                var a1 = q.Dot(e1);
                var a2 = q.Dot(e2);
                // m is the projector across the normal line. Summing it gives the normal equations
                // of the point nearest all the lines.
                double m1 = 1 - u * u, m12 = -u * v, m2 = 1 - v * v;
                A += k * m1;
                B += k * m12;
                C += k * m2;
                pa += k * (m1 * a1 + m12 * a2);
                pb += k * (m12 * a1 + m2 * a2);
            }
            double det = A * C - B * B;
            double scale = A + C;
            centre = new Vec3(0, 0, 0);
            // When the normals across the axis all lie one way, as on a flat face, the system is
            // singular relative to its size and no point is given.
            if (scale <= 0 || det < 1e-6 * scale * scale) return false;
            centre = e1 * ((C * pa - B * pb) / det) + e2 * ((A * pb - B * pa) / det);
            return true;
        }

        /// <summary>Twelve half-plane cuts through the axis; each cut's segments, in (axial
        /// distance, radius), are chained and the longest chain of all is returned. The angles
        /// are offset from the model's axes.</summary>
        static List<(double T, double R)> Profile(List<Tri> tris, Vec3 d, Vec3 c,
                                                  Vec3 e1, Vec3 e2)
        {
            List<(double T, double R)> best = null;
            double bestLen = 0;
            for (int k = 0; k < 12; k++)
            {
                // Twelve cuts lie 30° apart. The 0.37 rad offset keeps them off the directions e1
                // and e2.
                double a = 0.37 + k * Math.PI / 6;
                var h = e1 * Math.Cos(a) + e2 * Math.Sin(a);
                var side = e2 * Math.Cos(a) - e1 * Math.Sin(a);
                var segs = new List<((double T, double R) P, (double T, double R) Q)>();
                foreach (var t in tris)
                {
                    var v = new[] { t.A, t.B, t.C };
                    var s = new double[3];
                    for (int i = 0; i < 3; i++)
                    {
                        s[i] = (v[i] - c).Dot(side);
                        // A vertex exactly on the plane is moved to the positive side, so each
                        // edge is either cut once or not at all.
                        if (s[i] == 0) s[i] = 1e-300;
                    }
                    // Each edge is cut from its lower end, so two triangles sharing it give
                    // the same point.
                    var pts = new List<Vec3>(2);
                    for (int i = 0; i < 3; i++)
                    {
                        int j = (i + 1) % 3;
                        if ((s[i] > 0) != (s[j] > 0))
                        {
                            // The ends are put in coordinate order so that both triangles cut a
                            // shared edge from the same end and get the same point.
                            bool sw = v[i].X != v[j].X ? v[i].X > v[j].X
                                                       : v[i].Y != v[j].Y ? v[i].Y > v[j].Y
                                                                          : v[i].Z > v[j].Z;
                            var pL = sw ? v[j] : v[i]; var pH = sw ? v[i] : v[j];
                            double sL = sw ? s[j] : s[i]; double sH = sw ? s[i] : s[j];
                            pts.Add(pL + (pH - pL) * (sL / (sL - sH)));
                        }
                    }
                    if (pts.Count != 2) continue;
                    double p = (pts[0] - c).Dot(h), r = (pts[1] - c).Dot(h);
                    double tp = (pts[0] - c).Dot(d), tq = (pts[1] - c).Dot(d);
                    // A segment wholly behind the axis is dropped, and one that crosses it is
                    // clipped at radius 0.
                    if (p <= 0 && r <= 0) continue;
                    if (p < 0) { tp += (tq - tp) * (p / (p - r)); p = 0; }
                    if (r < 0) { tq += (tp - tq) * (r / (r - p)); r = 0; }
                    segs.Add(((tp, p), (tq, r)));
                }
                var keyed = new Dictionary<(long, long), int>();
                var pt = new List<(double T, double R)>();
                var next = new Dictionary<int, List<int>>();
                // Points are keyed on a 1e-9 m lattice so the ends two segments share meet.
                int Key(in (double T, double R) p)
                {
                    // Ends are rounded to 1e-9 m so that shared ends become one node.
                    var q = ((long)Math.Round(p.T * 1e9), (long)Math.Round(p.R * 1e9));
                    int i;
                    if (keyed.TryGetValue(q, out i)) return i;
                    keyed[q] = i = pt.Count;
                    pt.Add(p);
                    return i;
                }
                foreach (var sg in segs)
                {
                    int ia = Key(sg.P), ib = Key(sg.Q);
                    if (ia == ib) continue;
                    List<int> la; if (!next.TryGetValue(ia, out la)) next[ia] = la = new List<int>(2);
                    List<int> lb; if (!next.TryGetValue(ib, out lb)) next[ib] = lb = new List<int>(2);
                    if (!la.Contains(ib)) la.Add(ib);
                    if (!lb.Contains(ia)) lb.Add(ia);
                }
                var seen = new HashSet<int>();
                // Chains are walked only from nodes with one neighbour, so a closed loop with no
                // end is never taken.
                foreach (int st in next.Keys.Where(i => next[i].Count == 1).ToList())
                {
                    if (seen.Contains(st)) continue;
                    var line = new List<(double T, double R)> { pt[st] };
                    seen.Add(st);
                    int cur = st;
                    double len = 0;
                    while (true)
                    {
                        int nx = -1;
                        foreach (int q in next[cur])
                            if (!seen.Contains(q)) { nx = q; break; }
                        if (nx < 0) break;
                        len += Math.Sqrt(Sq(pt[nx].T - pt[cur].T) + Sq(pt[nx].R - pt[cur].R));
                        line.Add(pt[nx]);
                        seen.Add(nx);
                        cur = nx;
                    }
                    if (line.Count < 2) continue;
                    if (len > bestLen) { bestLen = len; best = line; }
                }
            }
            return best;
        }

        /// <summary>The faces are revolved about the axis when no more than 2% of a sample of
        /// their vertices lie farther than <paramref name="tol"/> from the profile, in the
        /// (axial distance, radius) frame.</summary>
        static bool Revolved(List<Tri> tris, Vec3 d, Vec3 c,
                             List<(double T, double R)> profile, double tol)
        {
            // About 4000 vertices are sampled. For example, 10000 triangles give step 7.
            int step = Math.Max(1, tris.Count * 3 / 4000);
            int outside = 0, total = 0, i = 0;
            foreach (var t in tris)
                foreach (var p in new[] { t.A, t.B, t.C })
                {
                    if ((i++ % step) != 0) continue;
                    // T is the distance along the axis and R the distance from it.
                    double T = (p - c).Dot(d), R = (p - c - d * T).Length, best = double.MaxValue;
                    for (int q = 0; q + 1 < profile.Count; q++)
                    {
                        double dt = profile[q + 1].T - profile[q].T, dr = profile[q + 1].R - profile[q].R;
                        double l2 = dt * dt + dr * dr;
                        double s = l2 > 0 ? Math.Max(0, Math.Min(1, ((T - profile[q].T) * dt + (R - profile[q].R) * dr) / l2)) : 0;
                        best = Math.Min(best, Sq(T - profile[q].T - dt * s) + Sq(R - profile[q].R - dr * s));
                    }
                    total++;
                    if (best > tol * tol) outside++;
                }
            // With no sample, the faces never count as revolved.
            return total > 0 && outside <= total * 0.02;
        }

        /// <summary>
        /// Rings of points round a model axis the faces are revolved about: the profile is
        /// found from cuts through the axis, rings are spaced along it, and each ring's points
        /// are snapped back onto the faces. Returns null when laid, otherwise the reason.
        /// </summary>
        static string Rings(List<Tri> tris, Options o, double s,
                            double margin, SegGrid edgeGrid, ScatterResult result)
        {
            Vec3 boxLo = tris[0].A, boxHi = tris[0].A;
            foreach (var t in tris)
                foreach (var p in new[] { t.A, t.B, t.C })
                {
                    boxLo = new Vec3(Math.Min(boxLo.X, p.X), Math.Min(boxLo.Y, p.Y), Math.Min(boxLo.Z, p.Z));
                    boxHi = new Vec3(Math.Max(boxHi.X, p.X), Math.Max(boxHi.Y, p.Y), Math.Max(boxHi.Z, p.Z));
                }
            double diag = (boxHi - boxLo).Length;
            if (diag < 1e-9) return "the faces have no size";

            // The given axis, or the model's Y, Z and X axes in turn; the first the faces
            // are revolved about is used.
            var candidates = o.RingsAxis.HasValue && o.RingsAxis.Value.Length > 0.5
                ? new[] { o.RingsAxis.Value.Normalized() }
                : new[] { Vec3.UnitY, Vec3.UnitZ, Vec3.UnitX };
            Vec3 d = new Vec3(0, 0, 0), c = new Vec3(0, 0, 0);
            List<(double T, double R)> profile = null;
            foreach (var cand in candidates)
            {
                if (!AxisPoint(tris, cand, out Vec3 cc, out Vec3 a1, out Vec3 a2)) continue;
                var p = Profile(tris, cand, cc, a1, a2);
                // The tolerance is 1% of the box diagonal, but at least 0.25 mm.
                if (p != null && Revolved(tris, cand, cc, p, Math.Max(0.00025, 0.01 * diag)))
                { d = cand; c = cc; profile = p; break; }
            }
            if (profile == null)
                return o.RingsAxis.HasValue
                    ? "the faces are not a shape revolved about model " + AxisName(candidates[0])
                    : "the faces are not a shape revolved about a model axis";
            bool startsOnAxis = profile[0].R < 1e-5, endsOnAxis = profile[profile.Count - 1].R < 1e-5;
            // When one end lies on the axis, the profile is turned to start there. Otherwise it is
            // turned to run toward larger T.
            bool closedForm = endsOnAxis && !startsOnAxis
                           || startsOnAxis == endsOnAxis
                           && profile[0].T > profile[profile.Count - 1].T;
            if (closedForm) profile.Reverse();
            bool apex = profile[0].R < 1e-5, apexAt = profile[profile.Count - 1].R < 1e-5;
            var cum2 = new double[profile.Count];
            for (int i = 1; i < profile.Count; i++)
                cum2[i] = cum2[i - 1] + Math.Sqrt(Sq(profile[i].T - profile[i - 1].T) + Sq(profile[i].R - profile[i - 1].R));
            double lenTotal = cum2[cum2.Length - 1];

            // Ring positions along the profile: evenly over the whole length when both ends
            // lie on the axis, from the apex when one does, otherwise centred between the margins.
            var ts = new List<double>();
            if (apex && apexAt)
            {
                // With both ends on the axis, the length is split evenly. For example, 31 mm at s
                // = 5 mm gives 6 steps of about 5.17 mm.
                int n = Math.Max(1, (int)Math.Round(lenTotal / s));
                for (int i = 0; i <= n; i++) ts.Add(lenTotal * i / n);
            }
            else if (apex)
                for (int i = 0; i * s <= lenTotal - margin + 1e-9; i++) ts.Add(i * s);
            else
            {
                double lo = margin, hi = lenTotal - margin;
                if (hi < lo) ts.Add(lenTotal / 2.0);
                else
                {
                    int m = (int)Math.Floor((hi - lo) / s + 1e-9);
                    // The leftover length is split on both sides. For example, lo = 1, hi = 23 and
                    // s = 5 give m = 4, leftover 2, and rings at 2, 7, 12, 17 and 22.
                    for (int i = 0; i <= m; i++) ts.Add(lo + ((hi - lo) - m * s) / 2.0 + i * s);
                }
            }

            // A grid over the triangles for the snap-back.
            double cell = Math.Max(s, diag / 64.0);
            var triGrid = new Dictionary<(int, int, int), List<int>>();
            (int, int, int) Key(Vec3 p)
            {
                return ((int)Math.Floor(p.X / cell), (int)Math.Floor(p.Y / cell),
                        (int)Math.Floor(p.Z / cell));
            }
            for (int i = 0; i < tris.Count; i++)
            {
                var t = tris[i];
                var lo = new Vec3(Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)),
                                  Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)),
                                  Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
                var hi = new Vec3(Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)),
                                  Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)),
                                  Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));
                var (ax, ay, az) = Key(lo);
                var (bx, by, bz) = Key(hi);
                for (int x = ax; x <= bx; x++)
                    for (int y = ay; y <= by; y++)
                        for (int z = az; z <= bz; z++)
                        {
                            if (!triGrid.TryGetValue((x, y, z), out var list)) triGrid[(x, y, z)] = list = new List<int>(4);
                            list.Add(i);
                        }
            }
            // A snap is accepted within 0.15 of the spacing, but never less than 0.2 mm.
            double reach = Math.Max(0.0002, 0.15 * s);
            bool Snap(Vec3 target, out Vec3 q, out int tri)
            {
                q = target;
                tri = -1;
                double bestD = double.MaxValue;
                var (cx, cy, cz) = Key(target);
                // Only the 27 cells around the target are searched.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                            if (triGrid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list))
                                foreach (int ti in list)
                                {
                                    Vec3 p = ClosestOnTriangle(target, tris[ti].A, tris[ti].B, tris[ti].C);
                                    double d2 = (p - target).Dot(p - target);
                                    if (d2 < bestD) { bestD = d2; q = p; tri = ti; }
                                }
                return tri >= 0 && bestD <= reach * reach;
            }

            Vec3 r0 = new Vec3(0, 0, 0), r1 = new Vec3(0, 0, 0);
            foreach (var cand in new[] { Vec3.UnitZ, Vec3.UnitX, Vec3.UnitY })
            {
                r0 = cand - d * cand.Dot(d);
                if (r0.Length > 0.3) break;
            }
            r0 = r0.Normalized();
            r1 = d.Cross(r0);

            int cand4 = 0, minPer = int.MaxValue, maxPer = 0;
            int iProfile = 0;
            for (int tsIx = 0; tsIx < ts.Count && result.Points.Count < o.MaxPoints; tsIx++)
            {
                // The clamp keeps T inside the profile.
                double T = Math.Max(0.0, Math.Min(lenTotal, ts[tsIx]));
                while (iProfile + 2 < cum2.Length && cum2[iProfile + 1] < T) iProfile++;
                double segLen = cum2[iProfile + 1] - cum2[iProfile];
                double fr = segLen > 0 ? (T - cum2[iProfile]) / segLen : 0;
                double axial = profile[iProfile].T + (profile[iProfile + 1].T - profile[iProfile].T) * fr;
                double radius = profile[iProfile].R + (profile[iProfile + 1].R - profile[iProfile].R) * fr;
                // The count follows the circumference over the spacing. For example, radius 10 mm
                // at s = 5 mm gives 13. Near the axis, a single point is laid.
                int k = radius < 1e-5 ? 1 : Math.Max(1, (int)Math.Round(2.0 * Math.PI * radius / s));
                // Fewer points where the chord between neighbours would fall under 0.8 of the spacing.
                while (k > 1 && 2.0 * radius * Math.Sin(Math.PI / k) < 0.8 * s) k--;
                double rot = tsIx * o.RingsShift;
                // Only the fraction of the turn matters.
                rot -= Math.Floor(rot);
                int perThis = 0;
                for (int j = 0; j < k; j++)
                {
                    double a = 2.0 * Math.PI * (j + rot) / k;
                    Vec3 target = c + d * axial
                                  + (r0 * Math.Cos(a) + r1 * Math.Sin(a)) * radius;
                    if (!Snap(target, out Vec3 on, out int ti)) continue;
                    if (edgeGrid != null && edgeGrid.Within(on, margin)) continue;
                    Vec3 n = tris[ti].N;
                    result.Points.Add(new ScatterPoint
                    {
                        P = on,
                        N = n,
                        X = FrameX(n, d), // along the axis
                        Face = tris[ti].Face,
                        Spacing = s * 1000.0
                    });
                    perThis++;
                }
                if (perThis > 0)
                {
                    // cand4 counts the rings that got at least one point.
                    cand4++;
                    minPer = Math.Min(minPer, perThis);
                    maxPer = Math.Max(maxPer, perThis);
                }
            }
            if (result.Points.Count == 0) return "no point of the rows lies on the faces";
            result.Note = string.Format("rows around {0}: {1} rows of {2} … {3}",
                                        AxisName(d), cand4, minPer, maxPer);
            return null;
        }

        static string Geodesic(IList<double[]> faces, List<Tri> tris, Options o,
                               double s, double margin, SegGrid edgeGrid, ScatterResult result)
        {
            // The triangle grid's cell is twice the spacing, or the longest edge if that is
            // larger.
            var near = new TriGrid(tris, 2.0 * s);
            var proj = new SurfaceProjector((Vec3 p, out Vec3 on, out Vec3 n) =>
            {
                int b = near.Closest(p, out Vec3 q);
                on = q;
                n = b >= 0 ? tris[b].N : new Vec3();
                return b >= 0;
            });
            LatticeMesh lat;
            try
            {
                // The spacing goes back to millimetres for the lattice options.
                var o2 = new GeodesicLattice.Options { CellSizeMm = s * 1000.0, Up = o.Up };
                lat = GeodesicLattice.Build(faces, proj, o2);
            }
            catch (Exception ex) { return ex.Message; }
            // Fewer than 12 vertices counts as no lattice.
            if (lat?.V == null || lat.V.Length < 12) return "no lattice could be laid on these faces";
            for (int i = 0; i < lat.V.Length && result.Points.Count < o.MaxPoints; i++)
            {
                Vec3 q = lat.V[i];
                if (edgeGrid != null && edgeGrid.Within(q, margin)) continue;
                int b = near.Closest(q, out Vec3 at);
                if (b < 0) continue;
                Vec3 n = (lat.N != null && i < lat.N.Length && lat.N[i].Length > 0.5)
                    ? lat.N[i].Normalized() : tris[b].N;
                var x = o.Up.Cross(n);
                // When up lies along the normal, X or Z is used instead. at is reused for this.
                if (x.Length < 1e-6) { at = Math.Abs(n.X) < 0.9 ? Vec3.UnitX : Vec3.UnitZ; x = at.Cross(n); }
                result.Points.Add(new ScatterPoint
                {
                    P = q,
                    N = n,
                    X = x.Normalized(),
                    Face = tris[b].Face,
                    Spacing = s * 1000.0
                });
            }
            // The lattice's own note, and that spacing modifiers are not used here.
            var notes = new List<string>();
            if (lat.Note != null) notes.Add(lat.Note);
            if (o.Factor != null) notes.Add("spacing modifiers do not apply to the geodesic layout");
            result.Note = notes.Count > 0 ? "Geodesic: " + string.Join("; ", notes) : null;
            // A lattice whose every point fell in the margin counts as a failure, and the even
            // layout is used.
            return result.Points.Count == 0 ? "every point fell within the margin" : null;
        }

        // ------------------------------------------------------------------
        // Grids and geometry
        // ------------------------------------------------------------------

        /// <summary>
        /// Hash grid over triangles for finding the closest one to a point. Cells are at least
        /// as large as the longest edge; the search widens up to four cells until one is found.
        /// </summary>
        sealed class TriGrid
        {
            readonly List<Tri> _t;
            readonly double _h;
            readonly Dictionary<(long, long, long), List<int>> _cells = new Dictionary<(long, long, long), List<int>>();
            public TriGrid(List<Tri> tris, double cell)
            {
                _t = tris;
                double maxEdge = 0;
                foreach (var t in tris)
                    maxEdge = Math.Max(maxEdge, Math.Max((t.B - t.A).Length, Math.Max((t.C - t.B).Length, (t.A - t.C).Length)));
                // The cell is never smaller than the longest edge, so a triangle spans only a few
                // cells.
                _h = Math.Max(cell, maxEdge);
                for (int i = 0; i < tris.Count; i++)
                {
                    var t = tris[i];
                    var lo = new Vec3(Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)),
                                      Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)),
                                      Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)));
                    var hi = new Vec3(Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)),
                                      Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)),
                                      Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)));
                    var (ax, ay, az) = Key(lo);
                    var (bx, by, bz) = Key(hi);
                    for (long x = ax; x <= bx; x++)
                        for (long y = ay; y <= by; y++)
                            for (long z = az; z <= bz; z++)
                            {
                                var c = (x, y, z);
                                if (!_cells.TryGetValue(c, out var list)) _cells[c] = list = new List<int>();
                                list.Add(i);
                            }
                }
            }
            (long, long, long) Key(Vec3 p) => ((long)Math.Floor(p.X / _h), (long)Math.Floor(p.Y / _h), (long)Math.Floor(p.Z / _h));

            public int Closest(Vec3 p, out Vec3 at)
            {
                at = p;
                var (cx, cy, cz) = Key(p);
                int best = -1;
                double bestD = double.MaxValue;
                // expand rings until we find something
                for (int ring = 1; ring <= 4 && best < 0; ring++)
                    for (long x = cx - ring; x <= cx + ring; x++)
                        for (long y = cy - ring; y <= cy + ring; y++)
                            for (long z = cz - ring; z <= cz + ring; z++)
                                if (_cells.TryGetValue((x, y, z), out var list))
                                    foreach (int i in list)
                                    {
                                        var q = OnTriangle(p, _t[i].A, _t[i].B, _t[i].C);
                                        double d = (q - p).Length;
                                        if (d < bestD) { bestD = d; best = i; at = q; }
                                    }
                return best;
            }

            static Vec3 OnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c) => ClosestOnTriangle(p, a, b, c);
        }

        /// <summary>Grid of points to search nearest neighbours in a limited area.</summary>
        sealed class PointGrid
        {
            readonly double _cell;
            readonly Dictionary<(int, int, int), List<(Vec3 P, int Tri)>> _cells =
                new Dictionary<(int, int, int), List<(Vec3, int)>>();
            int _count;
            public PointGrid(double cell) { _cell = cell; }
            (int, int, int) Key(Vec3 p) => ((int)Math.Floor(p.X / _cell), (int)Math.Floor(p.Y / _cell), (int)Math.Floor(p.Z / _cell));
            public void Add(Vec3 p, int index)
            {
                var c = Key(p);
                if (!_cells.TryGetValue(c, out var list)) _cells[c] = list = new List<(Vec3, int)>(4);
                list.Add((p, index));
                _count++;
            }
            /// <summary>True when a point accepted by the filter lies within <paramref name="r"/>.</summary>
            public bool Any(Vec3 p, double r, Func<int, bool> counts)
            {
                var (cx, cy, cz) = Key(p);
                // The rings cover r, so no point within r is missed.
                int rings = (int)Math.Ceiling(r / _cell);
                double r2 = r * r;
                for (int x = cx - rings; x <= cx + rings; x++)
                    for (int y = cy - rings; y <= cy + rings; y++)
                        for (int z = cz - rings; z <= cz + rings; z++)
                        {
                            if (!_cells.TryGetValue((x, y, z), out var list)) continue;
                            foreach (var e in list)
                            {
                                double dx = e.P.X - p.X, dy = e.P.Y - p.Y, dz = e.P.Z - p.Z;
                                if (dx * dx + dy * dy + dz * dz < r2 && counts(e.Tri)) return true;
                            }
                        }
                return false;
            }

            /// <summary>
            /// Visits every point in the cells within <paramref name="r"/> of <paramref name="p"/>,
            /// with no distance test; the caller does its own.
            /// </summary>
            public void Each(Vec3 p, double r, Action<int> visit)
            {
                var (cx, cy, cz) = Key(p);
                int rings = (int)Math.Ceiling(r / _cell);
                for (int x = cx - rings; x <= cx + rings; x++)
                    for (int y = cy - rings; y <= cy + rings; y++)
                        for (int z = cz - rings; z <= cz + rings; z++)
                            if (_cells.TryGetValue((x, y, z), out var list))
                                foreach (var e in list) visit(e.Tri);
            }

            public int Nearest(Vec3 p, Func<int, bool> counts)
            {
                if (_count == 0) return -1;
                var (cx, cy, cz) = Key(p);
                int best = -1;
                double bestD = double.MaxValue;
                for (int rings = 1; rings <= 12; rings++)
                {
                    // After the first pass, only the outer shell of each wider cube is visited.
                    int inner = rings == 1 ? 0 : rings;
                    for (int x = cx - rings; x <= cx + rings; x++)
                        for (int y = cy - rings; y <= cy + rings; y++)
                            for (int z = cz - rings; z <= cz + rings; z++)
                                if (inner <= 0 || Math.Abs(x - cx) >= inner || Math.Abs(y - cy) >= inner || Math.Abs(z - cz) >= inner)
                                {
                                    if (!_cells.TryGetValue((x, y, z), out var list)) continue;
                                    foreach (var e in list)
                                    {
                                        double dx = e.P.X - p.X, dy = e.P.Y - p.Y, dz = e.P.Z - p.Z;
                                        double d2 = dx * dx + dy * dy + dz * dz;
                                        if (d2 < bestD && counts(e.Tri)) { bestD = d2; best = e.Tri; }
                                    }
                                }
                    // The search stops once the best lies within the width of the rings searched.
                    // It gives up after twelve rings.
                    if (best >= 0 && bestD <= (double)rings * rings * _cell * _cell) break;
                }
                return best;
            }
        }

        /// <summary>Hash grid over edge segments, for the margin keep-out.</summary>
        sealed class SegGrid
        {
            readonly double _cell;
            readonly Dictionary<(int, int, int), List<(Vec3 A, Vec3 B)>> _cells =
                new Dictionary<(int, int, int), List<(Vec3 A, Vec3 B)>>();
            public SegGrid(List<(Vec3 A, Vec3 B)> segs, double cell)
            {
                _cell = cell;
                foreach (var seg in segs)
                {
                    // Samples every half cell make sure the segment is registered in each cell it
                    // crosses.
                    int steps = Math.Max(1, (int)Math.Ceiling((seg.B - seg.A).Length / (cell / 2.0)));
                    var keys = new HashSet<(int, int, int)>();
                    for (int i = 0; i <= steps; i++)
                    {
                        var key = Key(seg.A + (seg.B - seg.A) * ((double)i / steps));
                        if (!keys.Add(key)) continue;
                        if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<(Vec3 A, Vec3 B)>(4);
                        list.Add(seg);
                    }
                }
            }
            (int, int, int) Key(Vec3 p) => ((int)Math.Floor(p.X / _cell), (int)Math.Floor(p.Y / _cell), (int)Math.Floor(p.Z / _cell));

            /// <summary>True when a segment passes within <paramref name="r"/> of <paramref name="p"/>.</summary>
            public bool Within(Vec3 p, double r)
            {
                var (cx, cy, cz) = Key(p);
                // One extra ring allows for the segments being registered by sampled points.
                int rings = (int)Math.Ceiling(r / _cell) + 1;
                double r2 = r * r;
                for (int x = cx - rings; x <= cx + rings; x++)
                    for (int y = cy - rings; y <= cy + rings; y++)
                        for (int z = cz - rings; z <= cz + rings; z++)
                        {
                            if (!_cells.TryGetValue((x, y, z), out var list)) continue;
                            foreach (var seg in list)
                            {
                                Vec3 ab = seg.B - seg.A;
                                // The parameter is clamped to the segment. The 1e-30 floor guards
                                // zero-length segments.
                                double t = Math.Max(0, Math.Min(1, (p - seg.A).Dot(ab) / Math.Max(1e-30, ab.Dot(ab))));
                                Vec3 off = p - (seg.A + ab * t);
                                if (off.Dot(off) < r2) return true;
                            }
                        }
                return false;
            }
        }
    }
}
