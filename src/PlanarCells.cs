/*
 * Finds one plane per lattice point of a triangle lattice on a convex surface, so that each
 * triangle's three planes meet at a corner lying on the surface and the cells around the points
 * come out flat. For tests for a sphere first and otherwise needs a projector. OnSphere and
 * OnSurface each build starting planes, a residual function and a projection, then pass them to
 * Solve. Solve runs Gauss–Newton rounds with conjugate-gradient inner solves, optionally
 * preconditioned by the banded Cholesky factor in Skyline. It then builds and checks the cells,
 * and when Ok stays false, Why gives the reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AdvancedSurfaceTools
{
    public static class PlanarCells
    {
        /// <summary>
        /// Holds either a failure reason in Why with Ok false, or the corners, planes, cells and
        /// measurements; after an early failure the later fields keep their defaults. PlaneOffset
        /// is measured along PlaneNormal from Centre, not from the world origin, and Radius holds
        /// the scale Solve worked in.
        /// </summary>
        public sealed class Result
        {
            public bool Ok;
            public string Why;

            public Vec3 Centre;
            public double Radius;
            public Vec3[] Corners;
            public Vec3[] PlaneNormal;
            public double[] PlaneOffset;
            public List<LatticeCell> Cells;

            public int Steps;
            public int InnerSteps;
            public bool Factored;

            /// <summary>
            /// OffSphere is the largest distance of a corner from the faces, MaxMove the largest
            /// gap between a corner and its projected triangle centroid, and OffPlane the largest
            /// distance of a cell corner from its cell's plane.
            /// </summary>
            public double OffSphere;
            public double OffPlane;
            public double MaxMove;
            public double SideMin, SideMax;
            public double Seconds;
        }

        public static double LeastCurvatureShare = 0.15;

        /// <summary>
        /// Takes the mean distance to a fitted centre as the radius. Every point must then lie
        /// within tol of it (an absolute length), and every given nonzero normal must be radial,
        /// pointing either in or out.
        /// </summary>
        public static bool IsSphere(LatticeMesh m, out Vec3 centre, out double radius, double tol = 1e-7)
        {
            centre = new Vec3(0, 0, 0); radius = 0;
            if (m?.V == null || m.V.Length < 4)
                return false;

            centre = GeodesicLattice.FitCentre(m.V);
            double s = 0;
            foreach (var p in m.V)
                s += (p - centre).Length;
            radius = s / m.V.Length;
            if (radius < 1e-6)
                return false;

            for (int i = 0; i < m.V.Length; i++)
            {
                var d = m.V[i] - centre;
                double r = d.Length;
                if (Math.Abs(r - radius) > tol)
                    return false;
                if (m.N != null && i < m.N.Length && m.N[i].Length > 0 &&
                    Math.Abs(m.N[i].Normalized().Dot(d * (1 / r))) < 0.999999)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Needs a Result that carries Corners and PlaneNormal. A cell with a side under the limit
        /// is counted as a fan and left unchanged, and cells with no sides count as neither.
        /// </summary>
        public static List<LatticeCell> Cells(LatticeMesh lattice, SurfaceProjector project, Result r,
                                              out int flat, out int fans)
        {
            var cells = SurfaceLattice.Hexagons(lattice, project, r.Corners);
            // The limit is in metres, with the cell size floored at 0.05 mm: a 2 mm cell gives
            // 0.05 × 2 / 1000 = 0.0001, and a 0.01 mm cell gives 2.5e-6.
            double side_m_limit = 0.05 * Math.Max(0.05, lattice.CellSizeMm) / 1000;
            flat = fans = 0;
            foreach (var c in cells)
            {
                if (c.Sides == 0) continue;
                bool short_side = false;
                for (int i = 0; i < c.Corners.Length && !short_side; i++)
                    short_side = (c.Corners[(i + 1) % c.Corners.Length] - c.Corners[i]).Length < side_m_limit;
                if (short_side) { fans++; continue; }
                c.Flat = true;
                c.Normal = r.PlaneNormal[c.Index];
                flat++;
            }
            return cells;
        }

        public static Result For(LatticeMesh m) { return For(m, null); }

        public static Result For(LatticeMesh m, SurfaceProjector project)
        {
            if (IsSphere(m, out var c, out var R))
                return OnSphere(m, c, R);
            if (project == null)
                return new Result { Why = "the faces are not one sphere (flat cells of more than four sides exist only there)" };
            return OnSurface(m, project);
        }

        /// <summary>
        /// On faces curved the same way everywhere: each lattice point's plane starts as the tangent plane
        /// there, and the planes are moved until the corners where three of them meet lie on the faces.
        /// </summary>
        public static Result OnSurface(LatticeMesh m, SurfaceProjector project)
        {
            int nv = m?.V?.Length ?? 0;
            if (nv < 4 || m.TriangleCount == 0) return new Result { Why = "the lattice has no triangles" };

            // Each triangle's unnormalized cross product is added at its three corners, so larger
            // triangles weigh more and the winding of m.T decides which side it points to.
            var area_dir = new Vec3[nv];
            for (int t = 0; t < m.TriangleCount; t++)
            {
                int a = m.T[3 * t], b = m.T[3 * t + 1], c = m.T[3 * t + 2];
                var n = (m.V[b] - m.V[a]).Cross(m.V[c] - m.V[a]);
                area_dir[a] += n; area_dir[b] += n; area_dir[c] += n;
            }
            var dir = new Vec3[nv];
            for (int v = 0; v < nv; v++)
            {
                // Uses a given normal of usable length first, then the projector's normal, then
                // the summed cross product, and turns the chosen one toward the cross-product
                // side.
                var d = (m.N != null && v < m.N.Length && m.N[v].Length > 0.5) ? m.N[v]
                      : project(m.V[v], out _, out var on) ? on : area_dir[v];
                if (!(d.Length > 0)) return new Result { Why = "a lattice point has no normal" };
                d = d.Normalized(); dir[v] = d.Dot(area_dir[v]) < 0 ? -d : d;
            }

            // The curvature in the direction along each lattice line, from the normals at its two ends.
            var turns = new List<double>(3 * m.TriangleCount);
            for (int t = 0; t < m.TriangleCount; t++)
                for (int i = 0; i < 3; i++)
                {
                    int a = m.T[3 * t + i], b = m.T[3 * t + (i + 1) % 3];
                    var along = m.V[a] - m.V[b];
                    double l2 = along.Dot(along);
                    // For neighbours a and b on a sphere of radius R with outward normals, dir[a]
                    // − dir[b] = (a − b)/R, so the value is 1/R; inward normals give −1/R.
                    if (l2 > 0) turns.Add((dir[a] - dir[b]).Dot(along) / l2);
                }
            if (turns.Count == 0) return new Result { Why = "the lattice has no edges" };
            turns.Sort();
            // The median stands for the usual curvature. Median 0.02 and least 0.002 give 10 %,
            // below the 15 % share, so the faces are refused. A winding that turns all normals
            // inward makes the median negative and is refused too.
            double bend = turns[turns.Count / 2], gentlest = turns[0];
            if (!(bend > 0) || gentlest <= LeastCurvatureShare * bend)
                return new Result
                {
                    Why = gentlest <= 0
                        ? "the faces do not curve the same way everywhere (a saddle, a flat or a cylindrical part): flat cells of more than four sides exist only on faces curved like a ball"
                        : $"the faces curve much less one way than the other somewhere ({gentlest / bend * 100:0} % of the usual): flat cells would cross themselves there"
                };

            // The origin sits on the concave side: from the mean point, back along the mean normal
            // by the largest distance of a point from that mean.
            var c0 = new Vec3(0, 0, 0); var e0 = new Vec3(0, 0, 0);
            for (int i = 0; i < nv; i++) { c0 += m.V[i]; e0 += dir[i]; }
            c0 *= 1.0 / nv; e0 *= 1.0 / nv;
            double size = 0;
            for (int i = 0; i < nv; i++) size = Math.Max(size, (m.V[i] - c0).Length);
            if (!(size > 1e-6)) return new Result { Why = "the lattice is too small" };
            var origin = c0 - e0 * size;

            var u0 = new Vec3[nv];
            var u = new Vec3[nv];
            for (int i = 0; i < nv; i++)
            {
                // The tangent plane dir·u = f is stored as u0 = dir/f, so that the plane is the
                // set u0·x = 1, the form Solve uses. Because f is the plane's distance from the
                // origin in units of size, f below 0.05 means the plane nearly passes through it.
                u[i] = (m.V[i] - origin) * (1.0 / size);
                double f = dir[i].Dot(u[i]);
                if (f < 0.05)
                    return new Result { Why = "the faces do not curve around one point (a tangent plane passes too near the middle)" };
                u0[i] = dir[i] * (1.0 / f);
            }

            (double, Vec3) dfr(Vec3 x)
            {
                var q = origin + x * size;
                if (!project(q, out var p, out var n) || !(n.Length > 0)) return (double.NaN, default(Vec3));
                n = n.Normalized(); if (n.Dot(x) < 0) n = -n;
                return (n.Dot(q - p) / size, n);
            }
            Vec3 dfs(Vec3 mid) { return project(mid, out var p, out _) ? p : mid; }
            double dft(Vec3 x) { return Math.Abs(dfr(x).Item1) * size; }

            // Starts from the planes u0 and splits corrections along dir. The loop stops at 1e-12
            // but accepts 2e-8, and size converts residuals back to lengths.
            return Solve(m, origin, size, u0, dir, u, dfr, dfs, dft, 1e-12, 2e-8, size, "the faces", "on the faces");
        }

        /// <summary>
        /// On a sphere each lattice point's plane starts as the tangent plane there.
        /// </summary>
        public static Result OnSphere(LatticeMesh m, Vec3 centre, double radius)
        {
            // In units of the radius, each point's unit direction is both its starting tangent
            // plane u·x = 1 and that plane's normal. The residual |x|² − 1 is about twice the
            // relative distance from the sphere, so it converts to a length through radius / 2: a
            // residual of 1e-12 on radius 0.01 means 5e-15.
            int nv = m.V.Length;
            var u = new Vec3[nv];
            for (int v = 0; v < nv; v++) u[v] = (m.V[v] - centre).Normalized();
            return Solve(m, centre, radius, u, u, u, x => (x.Dot(x) - 1, x * 2), mid => centre + (mid - centre).Normalized() * radius, x => Math.Abs(x.Length - 1) * radius, 1e-13, 1e-12, radius / 2, "the sphere", "on the sphere");
        }

        /// <summary>
        /// Each plane is a vector p with p·x = 1, where x is relative to origin in units of scale.
        /// Each round linearises the residuals as J, solves J M Jᵀ s = r and moves the planes by M
        /// Jᵀ s. Here M keeps the part along the starting normal u0 and multiplies the rest by
        /// weight. This gives the least plane change that cancels the linearised residuals, with
        /// tilting counted at edge² per unit relative to shifting. start is copied, not changed.
        /// </summary>
        static Result Solve(LatticeMesh m, Vec3 origin, double scale, Vec3[] start, Vec3[] u0, Vec3[] u,
                            Func<Vec3, (double, Vec3)> condition, Func<Vec3, Vec3> midOnFaces, Func<Vec3, double> off,
                            double done, double accept, double perUnit, string faces, string onFaces)
        {
            var sw = Stopwatch.StartNew();
            int nv = m.V.Length, nt = m.TriangleCount;
            var result = new Result { Centre = origin, Radius = scale };
            if (nt == 0) { result.Why = "the lattice has no triangles"; return result; }

            var p = new Vec3[nv];                           // plane normal over its offset, in units of the scale
            for (int v = 0; v < nv; v++) p[v] = start[v];

            double edges = 0;
            for (int t = 0; t < nt; t++)
                for (int i = 0; i < 3; i++)
                    edges += (u[m.T[3 * t + i]] - u[m.T[3 * t + (i + 1) % 3]]).Length;
            // Mean side length in the scaled positions u; a mean side of 0.02 gives a weight of
            // 2500.
            double edge = edges / (3 * nt), weight = 1 / (edge * edge);

            var x = new Vec3[nt];                           // corner per triangle, in units of the scale
            var g = new double[3 * nt];                     // gradient of the condition per plane of it
            var r = new double[nt]; var diag = new double[nt];
            var w = new Vec3[nv];                           // J^T y per plane
            var rs = new double[nt]; var z = new double[nt]; var s = new double[nt]; var ap = new double[nt];
            var pd = new double[nt];

            // Finds each triangle's corner where its three planes meet, the condition there, its gradient
            // against the three planes and the diagonal of J J^T.
            bool Condition(out double worst)
            {
                worst = 0;
                for (int t = 0; t < nt; t++)
                {
                    var p1 = p[m.T[3 * t]]; var p2 = p[m.T[3 * t + 1]]; var p3 = p[m.T[3 * t + 2]];
                    var g1 = p2.Cross(p3); var g2 = p3.Cross(p1); var g3 = p1.Cross(p2);
                    // den is the triple product of the three planes. Near zero they are close to
                    // dependent and have no single corner, so the whole evaluation fails. After
                    // scaling, each gk satisfies pk·gk = 1 and pj·gk = 0, and the three sum to the
                    // corner.
                    double den = p1.Dot(g1);
                    if (Math.Abs(den) < 1e-300) return false;
                    double q = 1 / den; g1 *= q; g2 *= q; g3 *= q;
                    var xt = g1 + g2 + g3;
                    x[t] = xt;
                    var (rt, grad) = condition(xt);
                    if (double.IsNaN(rt)) return false;
                    r[t] = rt;
                    // Moving plane k by dp moves the corner by −gk (x·dp), so row t of J holds
                    // g[3t+k] xᵀ in plane k's three columns.
                    g[3 * t] = -grad.Dot(g1); g[3 * t + 1] = -grad.Dot(g2); g[3 * t + 2] = -grad.Dot(g3);
                    diag[t] = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        var n0 = u0[m.T[3 * t + k]]; double c = n0.Dot(xt);
                        // Summing xᵀ M x over the three planes gives the diagonal of J M Jᵀ, used
                        // when there is no factor.
                        diag[t] += g[3 * t + k] * g[3 * t + k] * (c * c + weight * (xt.Dot(xt) - c * c));
                    }
                    worst = Math.Max(worst, Math.Abs(r[t]));
                }
                return true;
            }

            // Spreads y over the planes (J^T y), the part not along each plane's starting normal weighted.
            void Normals(double[] y)
            {
                for (int v = 0; v < nv; v++) w[v] = new Vec3(0, 0, 0);
                for (int t = 0; t < nt; t++)
                    for (int k = 0; k < 3; k++)
                    { int v = m.T[3 * t + k]; w[v] = w[v] + x[t] * (y[t] * g[3 * t + k]); }
                for (int v = 0; v < nv; v++)
                { var n0 = u0[v]; var a = n0 * n0.Dot(w[v]); w[v] = a + (w[v] - a) * weight; }
            }

            void Product(double[] y, double[] into)         // J (J^T y) with the split
            {
                Normals(y);
                for (int t = 0; t < nt; t++)
                    into[t] = g[3 * t] * x[t].Dot(w[m.T[3 * t]]) + g[3 * t + 1] * x[t].Dot(w[m.T[3 * t + 1]]) + g[3 * t + 2] * x[t].Dot(w[m.T[3 * t + 2]]);
            }

            // The factor is built once, from the first evaluation. After the planes move, J
            // changes, so in later rounds the factor only preconditions and no longer solves
            // exactly.
            Skyline factor = null;
            void Precondition()
            {
                if (factor != null) factor.Solve(rs, z);
                else for (int t = 0; t < nt; t++) z[t] = rs[t] / diag[t];
            }

            bool ok = Condition(out double err);
            if (ok)
            {
                var inc = new List<int>[nv];                // triangle corners (3t+k) at each lattice point
                for (int k = 0; k < 3 * nt; k++)
                {
                    int v = m.T[k];
                    (inc[v] ?? (inc[v] = new List<int>())).Add(k);
                }
                // Two triangles couple in J M Jᵀ exactly when they share a lattice point, since
                // each plane belongs to one point.
                var adj = new List<int>[nt];
                for (int t = 0; t < nt; t++)
                {
                    var near = new HashSet<int>();
                    for (int k = 0; k < 3; k++)
                        foreach (int o in inc[m.T[3 * t + k]])
                            if (o / 3 != t) near.Add(o / 3);
                    adj[t] = new List<int>(near);
                }
                factor = Skyline.TryFactor(nt, adj, add =>
                {
                    // J J^T entry by entry, the same sum Product() works out per triangle.
                    for (int v = 0; v < nv; v++)
                    {
                        if (inc[v] == null) continue;
                        foreach (int a in inc[v])
                        {
                            double ca = u0[v].Dot(x[a / 3]);
                            foreach (int b in inc[v])
                            {
                                double cb = u0[v].Dot(x[b / 3]);
                                // Each pair is added in both orders, and a == b adds the diagonal;
                                // TryFactor keeps one entry of each symmetric pair.
                                add(a / 3, b / 3, g[a] * g[b] * (ca * cb + weight * (x[a / 3].Dot(x[b / 3]) - ca * cb)));
                            }
                        }
                    }
                });
                result.Factored = factor != null;
            }

            double target = done;
            for (int round = 0; ok && err > target && round < 25; round++)
            {
                // Solves J J^T y = r by conjugate gradient, preconditioned by the factor where there is one.
                double zr = 0, total = 0;
                for (int t = 0; t < nt; t++) { s[t] = 0; rs[t] = r[t]; total += r[t] * r[t]; }
                Precondition();
                for (int t = 0; t < nt; t++) { pd[t] = z[t]; zr += rs[t] * z[t]; }

                // The inner solve stops after 4000 steps, on a direction without positive
                // curvature, or when the squared residual reaches 1e-18 of its start, that is 1e-9
                // in its norm.
                for (int step = 0; step < 4000 && zr > 0; step++)
                {
                    Product(pd, ap);
                    double pAp = 0;
                    for (int t = 0; t < nt; t++) pAp += pd[t] * ap[t];
                    if (pAp <= 0) break;
                    double alpha = zr / pAp, left = 0;
                    for (int t = 0; t < nt; t++) { s[t] += alpha * pd[t]; rs[t] -= alpha * ap[t]; left += rs[t] * rs[t]; }
                    result.InnerSteps++;
                    if (left <= 1e-18 * total) break;
                    Precondition();
                    double now = 0;
                    for (int t = 0; t < nt; t++) now += rs[t] * z[t];
                    double beta = now / zr; zr = now;
                    for (int t = 0; t < nt; t++) pd[t] = z[t] + beta * pd[t];
                }

                // The planes move by J^T y.
                Normals(s);
                // Subtracting M Jᵀ s changes the linearised residuals by −J M Jᵀ s = −r,
                // cancelling them to first order.
                for (int v = 0; v < nv; v++)
                    p[v] = p[v] - w[v];
                result.Steps++;

                double was = err;
                ok = Condition(out err);
                // From round 3 on, a round that removes less than a tenth of the worst residual
                // ends the loop, and the current planes are then judged against accept.
                if (ok && err > 0.9 * was && round >= 3) break;   // no longer converging
            }

            // The messages print err × perUnit as nanometres, which reads lengths as metres.
            if (!ok || err > accept)
            {
                result.Why = ok
                    ? $"the cells' planes did not settle (corners still {err * perUnit * 1e9:0.###} nm off {faces} after {result.Steps} steps)"
                    : $"the cells' planes did not settle (a corner left {faces} after {result.Steps} steps)";
                result.Seconds = sw.Elapsed.TotalSeconds;
                return result;
            }

            result.Corners = new Vec3[nt];
            var middle = new Vec3[nt];
            for (int t = 0; t < nt; t++)
            {
                result.Corners[t] = origin + x[t] * scale;
                result.OffSphere = Math.Max(result.OffSphere, off(x[t]));
                var mid = (m.V[m.T[3 * t]] + m.V[m.T[3 * t + 1]] + m.V[m.T[3 * t + 2]]) * (1.0 / 3);
                middle[t] = midOnFaces(mid);
                result.MaxMove = Math.Max(result.MaxMove, (result.Corners[t] - middle[t]).Length);
            }
            result.PlaneNormal = new Vec3[nv]; result.PlaneOffset = new double[nv];
            for (int v = 0; v < nv; v++)
            {
                // From p·x = 1 with x = (X − origin)/scale, the unit normal is p/|p| and the
                // offset from origin is scale/|p|; for |p| = 2 at scale 0.01 that offset is 0.005.
                double plen = p[v].Length;
                result.PlaneNormal[v] = p[v] * (1 / plen);
                result.PlaneOffset[v] = scale / plen;
            }
            result.Cells = SurfaceLattice.Hexagons(m, null, result.Corners);
            result.SideMin = double.MaxValue; result.SideMax = 0;
            foreach (var c in result.Cells)
            {
                if (c.Sides == 0) continue;
                var nor = result.PlaneNormal[c.Index];
                for (int i = 0; i < c.Corners.Length; i++)
                {
                    var prev = c.Corners[i]; var cur = c.Corners[(i + 1) % c.Corners.Length]; var nxt = c.Corners[(i + 2) % c.Corners.Length];
                    result.OffPlane = Math.Max(result.OffPlane, Math.Abs(nor.Dot(prev - origin) - result.PlaneOffset[c.Index]));
                    double side = (cur - prev).Length;
                    result.SideMin = Math.Min(result.SideMin, side); result.SideMax = Math.Max(result.SideMax, side);
                    // Consecutive sides must turn the same way as the normal, with a turn sine
                    // above 1e-9. The first failure returns with Ok false, leaving earlier cells
                    // marked flat and later ones unmarked.
                    if (((cur - prev).Cross(nxt - cur)).Dot(nor) <= 1e-9 * side * (nxt - cur).Length)
                    { result.Why = "a cell does not come out convex (the lattice is too uneven there)"; result.Seconds = sw.Elapsed.TotalSeconds; return result; }
                }
                c.Normal = nor; c.Flat = true;
            }
            // Convex cells still fail when some corner lies over 1e-9 from its plane, 1 nm in
            // metres.
            if (result.Cells.Count == 0) { result.Why = "no whole cell on the faces"; result.SideMin = 0; }
            else if (result.OffPlane > 1e-9) result.Why = $"a corner is {result.OffPlane * 1e9:0.###} nm off its cell's plane";
            else result.Ok = true;
            result.Seconds = sw.Elapsed.TotalSeconds;
            return result;
        }

        /// <summary>
        /// Stores the lower envelope of a symmetric matrix and its Cholesky factor in place, in
        /// permuted order. Solve reuses the _y buffer on every call.
        /// </summary>
        sealed class Skyline
        {
            const long MaxEntries = 30000000;                 // beyond this conjugate gradient is cheaper
            int _n;
            int[] _perm;                                      // permuted position -> original corner
            int[] _first;                                     // lowest permuted index coupled to each
            long[] _start;                                    // where each column's band starts
            double[] _env;                                    // L's diagonal and everything below per column
            double[] _y;

            // Orders the corners by a level structure growing from a far corner of the mesh, least
            // connected ones first within it and reversed as a whole, so the band stays as narrow as the
            // shape allows. Refuses when the factor would not fit or the matrix is not positive definite.
            public static Skyline TryFactor(int n, List<int>[] adj, Action<Action<int, int, double>> assemble)
            {
                var order = Order(adj);
                var inv = new int[n];
                for (int i = 0; i < n; i++) inv[order[i]] = i;

                var first = new int[n];
                var start = new long[n + 1];
                for (int q = 0; q < n; q++)
                {
                    int lo = q;
                    // Row q of L can be nonzero only from its lowest permuted neighbour on, and
                    // the factor fills nothing left of that, so row q stores q − lo + 1 entries;
                    // lo 3 at q 7 stores five.
                    foreach (int o in adj[order[q]]) lo = Math.Min(lo, inv[o]);
                    first[q] = lo;
                    start[q + 1] = start[q] + (q - lo + 1);
                }
                if (start[n] > MaxEntries) return null;       // cheaper as conjugate gradient then

                var env = new double[start[n]];
                var f = new Skyline {  _n = n, _perm = order, _first = first, _start = start, _env = env,
                                       _y = new double[n] };
                assemble((a, b, value) =>
                {
                    int ra = inv[a], rb = inv[b];
                    if (rb > ra) return;                      // only one of each symmetric pair is treated
                    // This depends on every coupled pair appearing in adj, which keeps rb at or
                    // after first[ra].
                    env[start[ra] + (rb - first[ra])] += value;
                });

                // Factor it in place, column by column.
                for (int c = 0; c < n; c++)
                {
                    int lo = first[c];
                    // The shifted starts make env[bc + i] row c's entry in column i; the inner
                    // loop takes the dot of rows c and i over the columns both store.
                    long bc = start[c] - lo;
                    for (int i = lo; i <= c; i++)
                    {
                        int klo = Math.Max(lo, first[i]);
                        long bi = start[i] - first[i];
                        double v = env[bc + i];
                        for (int k = klo; k < i; k++) v -= env[bc + k] * env[bi + k];
                        if (i < c) env[bc + i] = v / env[bi + i];
                        else
                        {
                            // A pivot that is not positive, NaN included, drops the factor, and
                            // Jacobi preconditioning is used instead.
                            if (!(v > 1e-300)) return null;
                            env[bc + c] = Math.Sqrt(v);
                        }
                    }
                }
                return f;
            }

            /// <summary>
            /// Runs forward substitution with L and backward with Lᵀ in permuted order; b and x use
            /// the original order.
            /// </summary>
            public void Solve(double[] b, double[] x)
            {
                var e = _env; var y = _y;
                for (int i = 0; i < _n; i++)
                {
                    int lo = _first[i]; long bi = _start[i] - lo;
                    double v = b[_perm[i]];
                    for (int k = lo; k < i; k++) v -= e[bi + k] * y[k];
                    y[i] = v / e[bi + i];
                }
                for (int i = _n - 1; i >= 0; i--)
                {
                    int lo = _first[i]; long bi = _start[i] - lo;
                    // The backward sweep divides by the diagonal, then subtracts the solved value
                    // from each earlier unknown in that row of L.
                    double v = y[i] / e[bi + i];
                    y[i] = v;
                    for (int k = lo; k < i; k++) y[k] -= e[bi + k] * v;
                }
                for (int i = 0; i < _n; i++) x[_perm[i]] = y[i];
            }

            static int[] Order(List<int>[] adj)
            {
                int n = adj.Length;
                var perm = new List<int>(n);
                var mark = new bool[n];
                var queue = new Queue<int>();
                // The sweep marks into and returns nodes in visit order, queueing unvisited
                // neighbours by rising degree, with ties broken by index.
                Func<int, bool[], List<int>> breadth = (start, into) =>
                {
                    var level = new List<int>();
                    queue.Clear(); queue.Enqueue(start); into[start] = true;
                    while (queue.Count > 0)
                    {
                        int v = queue.Dequeue(); level.Add(v);
                        var more = new List<int>();
                        foreach (int o in adj[v]) if (!into[o]) { into[o] = true; more.Add(o); }
                        more.Sort((a, b) => adj[a].Count != adj[b].Count ? adj[a].Count.CompareTo(adj[b].Count) : a.CompareTo(b));
                        foreach (int o in more) queue.Enqueue(o);
                    }
                    return level;
                };
                for (int i = 0; i < n; i++)
                {
                    if (mark[i]) continue;
                    // A first sweep finds a far corner of the component; the second starts there.
                    var pass = breadth(i, (bool[])mark.Clone());
                    var far = breadth(pass[pass.Count - 1], mark);
                    perm.AddRange(far);
                }
                perm.Reverse();
                return perm.ToArray();
            }
        }
    }
}
