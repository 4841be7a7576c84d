/*
 * Fills a loop of spans with a smooth mesh in stages. Find takes the first flat layout that Build
 * can mesh, and Build places boundary, free and two continued ring vertices, starting the free
 * ones at a harmonic map. Plate relaxes the free vertices as a thin plate, and Even moves them
 * along their normals until the mean curvature is even. Operators derives weights, masses, normals
 * and curvatures from the current positions, so it must be rebuilt after every move, and Variation
 * scores its result. FlatOf flattens the relaxed mesh and fits splines to its boundary; Find
 * rebuilds and relaxes once more on that flat layout. Sym solves every linear system.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The surface for the shape the spans bound - a triangle mesh of its own, smooth, meeting
    /// every span with its continuity.
    /// </summary>
    /// <remarks>
    /// The shape starts as a harmonic map of a flat layout, is relaxed as a discrete thin plate
    /// with the boundary held, and then has its mean curvature evened out by damped Newton steps
    /// along the vertex normals. Two rings of vertices continued off each boundary vertex carry
    /// the neighbouring faces' curvature into the mesh.
    /// </remarks>
    internal static class AfsShape
    {
        /// <summary>A millimetre: SolidWorks's own.</summary>
        internal const double Mm = 1e-3;

        internal static readonly System.Globalization.CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>Whether the mass matrix is the barycentric one (a third of each triangle per
        /// vertex); otherwise the mixed area, with obtuse triangles split in halves and quarters.</summary>
        internal static readonly bool BaryMass = false;

        /// <summary>
        /// Read once at type load; only the exact value "1" turns on the console lines written by
        /// Even and Find.
        /// </summary>
        internal static readonly bool Trace = Environment.GetEnvironmentVariable("SWPM_SHAPE_TRACE") == "1";
        /// <summary>The most curvature-evening steps taken.</summary>
        internal static readonly int MaxSteps = 25;
        /// <summary>
        /// What counts as a layout having collapsed: its area against this share of the square of
        /// the spans' total length. Only checked when a collapsed layout is to be refused.
        /// </summary>
        public static double CollapsedShare = 1e-5;

        /// <summary>
        /// The weight, relative to the average edge weight, with which the evening holds a G2
        /// boundary vertex's side mean curvature at the carrier's own value.
        /// </summary>
        internal static double CurvatureHold = 10.0;

        /// <summary>
        /// Measure a boundary vertex's mean curvature on its facing side only (from the inward
        /// free neighbours against the carrier's tangent plane), and hold it at the carrier's own
        /// value on G2 spans.
        /// </summary>
        internal static readonly bool OneSided = true;

        /// <summary>When set, the only layout tried.</summary>
        internal static string FirstLayout = null;

        /// <summary>"first" keeps the face on the first layout instead of the flattened shape.</summary>
        internal static string FaceLayout = null;

        /// <summary>
        /// A relaxed shape whose energy is not finite, or is past this, is refused when the caller
        /// asks for broken shapes to be refused.
        /// </summary>
        public static double BrokenVariation = 1e20;

        /// <summary>Every how many boundary vertices a knot of the flattened boundary's spline lies.</summary>
        internal static int EdgeKnotEvery = 3;

        /// <summary>Whether the flattened boundary is smoothed through splines between the corners.</summary>
        internal static bool SmoothBoundary = true;

        /// <summary>One vertex's claimed position: its own spans' second forms, applied from the
        /// point along its own plane for the offset x.</summary>
        internal static Vec3 Continued(Vec3 p, Vec3 t, Vec3 i, double l, double m, double n, Vec3 x)
        {
            // When t and i are orthonormal, a and b are the offset's coordinates in the carrier's
            // tangent plane, and any part of x along the normal is dropped. The lift along t×i is
            // half the quadratic form: for x = -d·i it is 0.5·n·d², so an offset of 0.002 with n =
            // 100 lifts by 0.0002.
            double a = x.Dot(t), b = x.Dot(i);
            return p + t * a + i * b + t.Cross(i).Normalized() * (0.5 * (l * a * a + 2 * m * a * b + n * b * b));
        }

        /// <summary>A boundary vertex continued inward by d. At a corner the two spans meeting there
        /// each continue it along their shared inward direction and the two positions are averaged.</summary>
        internal static Vec3 Ring(BV v, double d)
        {
            if (!v.Corner)
                return Continued(v.P, v.T, v.I, v.L, v.M, v.N, v.I * -d);
            // The shared direction is the unnormalised sum of both inward directions: when they
            // are unit and at right angles it is d·√2 long. Each span's own frame and second form
            // lift the point, and the two results are averaged.
            var x = (v.I + v.Ip) * -d;
            return (Continued(v.P, v.T, v.I, v.L, v.M, v.N, x) + Continued(v.P, v.Tp, v.Ip, v.Lp, v.Mp, v.Np, x)) * 0.5;
        }

        // ---------- Plane geometry ----------

        /// <summary>Whether a point lies inside a polygon (even-odd rule).</summary>
        internal static bool Inside(Vec2[] poly, Vec2 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // An edge counts when it straddles the horizontal line through p, with one strict
                // and one non-strict comparison so a shared vertex is counted once, and when its
                // crossing lies to the right of p; each crossing toggles the result. Points
                // exactly on the outline can land either way.
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Distance from a point to a polygon's outline.</summary>
        internal static double Distance(Vec2[] poly, Vec2 p)
        {
            double best = double.MaxValue;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                double dx = poly[i].X - poly[j].X, dy = poly[i].Y - poly[j].Y;
                // s is p's projection parameter on the edge from poly[j] to poly[i], clamped to
                // the segment. The 1e-30 floor keeps a repeated vertex from dividing by zero; s is
                // then 0 and the distance is taken to that vertex.
                double s = ((p.X - poly[j].X) * dx + (p.Y - poly[j].Y) * dy) / Math.Max(1e-30, dx * dx + dy * dy);
                s = Math.Max(0, Math.Min(1, s));
                double ex = p.X - poly[j].X - s * dx, ey = p.Y - poly[j].Y - s * dy;
                // Squared distances are compared, and the root is taken once at the end.
                best = Math.Min(best, ex * ex + ey * ey);
            }
            return Math.Sqrt(best);
        }

        /// <summary>Delaunay triangulation of plane points (Bowyer-Watson), counter-clockwise.</summary>
        internal static List<int[]> Delaunay(Vec2[] pts)
        {
            int n = pts.Length;
            double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X);
            double y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
            // The three extra points form a triangle twenty times the points' extent beyond their
            // bounding box, so every real point starts inside its circumcircle. They take indices
            // n, n+1 and n+2, and every triangle touching them is dropped at the end.
            double big = Math.Max(x1 - x0, y1 - y0) * 20;
            var all = pts.Concat(new[] { new Vec2(x0 - big, y0 - big), new Vec2(x1 + big, y0 - big), new Vec2((x0 + x1) / 2, y1 + big) }).ToArray();
            (int a, int b, int c, double cx, double cy, double r2) Make(int ia, int ib, int ic)
            {
                // Make stores each triangle with its circumcentre, found relative to the first
                // vertex, and its squared circumradius, so insertions test circles without
                // recomputing them.
                double ox = all[ia].X, oy = all[ia].Y;
                double bx = all[ib].X - ox, by = all[ib].Y - oy;
                double qx = all[ic].X - ox, qy = all[ic].Y - oy;
                double den = 2 * (bx * qy - by * qx);
                double ux = (qy * (bx * bx + by * by) - by * (qx * qx + qy * qy)) / den;
                double uy = (bx * (qx * qx + qy * qy) - qx * (bx * bx + by * by)) / den;
                return (ia, ib, ic, ox + ux, oy + uy, ux * ux + uy * uy);
            }
            var tris = new List<(int a, int b, int c, double cx, double cy, double r2)> { Make(n, n + 1, n + 2) };
            for (int k = 0; k < n; k++)
            {
                var hole = new Dictionary<(int, int), int>();
                // Every triangle whose circumcircle holds point k is removed. A small relative
                // margin also removes triangles that have k on their circle.
                for (int t = tris.Count - 1; t >= 0; t--)
                {
                    var tr = tris[t];
                    double dx = all[k].X - tr.cx, dy = all[k].Y - tr.cy;
                    if (dx * dx + dy * dy > tr.r2 * 1.000000000001) continue;
                    foreach (var (s, e) in new[] { (tr.a, tr.b), (tr.b, tr.c), (tr.c, tr.a) })
                    {
                        var key = s < e ? (s, e) : (e, s);
                        // Edges are keyed without direction. An edge shared by two removed
                        // triangles is counted twice and lies inside the cavity; an edge counted
                        // once lies on its rim.
                        hole[key] = hole.TryGetValue(key, out int cnt) ? cnt + 1 : 1;
                    }
                    tris.RemoveAt(t);
                }
                // Joining each rim edge to k refills the cavity. The new triangles' winding is not
                // tracked here and is set when the result is built.
                foreach (var edge in hole.Where(kv => kv.Value == 1))
                    tris.Add(Make(edge.Key.Item1, edge.Key.Item2, k));
            }
            var result = new List<int[]>();
            foreach (var tri in tris)
            {
                // The sign of the cross product decides the vertex order, so every returned
                // triangle winds counter-clockwise in the plane.
                if (tri.a >= n || tri.b >= n || tri.c >= n) continue;
                double cross = (all[tri.b].X - all[tri.a].X) * (all[tri.c].Y - all[tri.a].Y) - (all[tri.b].Y - all[tri.a].Y) * (all[tri.c].X - all[tri.a].X);
                result.Add(cross > 0 ? new[] { tri.a, tri.b, tri.c } : new[] { tri.a, tri.c, tri.b });
            }
            return result;
        }

        // ---------- Mesh construction ----------

        /// <summary>
        /// The mesh on a layout: boundary vertices resampled off the spans at the mesh size, free
        /// vertices on a jittered triangular grid inside the layout, triangulated on the layout,
        /// two rings continued off the boundary, and the free vertices placed by a harmonic map
        /// of the layout with the boundary held.
        /// </summary>
        internal static Mesh Build(IList<AfsSpan> spans, Vec2[][] layout, int interiorTarget, out Vec2[] freeUv, bool refuseCollapsed = false)
        {
            // The layout's spans are joined end to end into one ring, and its signed area is found
            // by the shoelace sum. A negative sum means the ring runs clockwise; Uv then mirrors
            // y, so the boundary polygon runs counter-clockwise like the triangles from Delaunay.
            var all = layout.SelectMany(s => s).ToArray();
            double area = 0;
            for (int i = 0, j = all.Length - 1; i < all.Length; j = i++)
                area += all[j].X * all[i].Y - all[i].X * all[j].Y;
            bool flip = area < 0;
            area = Math.Abs(area) / 2;
            if (refuseCollapsed)
            {
                double perimeter = 0;
                foreach (var sp in spans)
                    for (int i = 1; i < sp.Samples.Count; i++)
                        perimeter += (sp.Samples[i].Point - sp.Samples[i - 1].Point).Length;
                // The perimeter is the sum of the spans' sample chords, and the negated comparison
                // also refuses a NaN area. With a perimeter of 0.4 and the default share, a layout
                // needs more than 1.6e-6 of area.
                if (!(area > CollapsedShare * perimeter * perimeter))
                    throw new InvalidOperationException("the layout has next to no area: no shape from it");
            }
            // h is the side of an equilateral triangular grid that fits interiorTarget points into
            // the area, each grid point owning about 0.866·h². An area of 0.01 with a target of
            // 900 gives h = √(0.01/779.4) ≈ 0.00358.
            double h = Math.Sqrt(area / (0.866 * interiorTarget));
            Vec2 Uv(int span, int sample) => flip ? new Vec2(layout[span][sample].X, -layout[span][sample].Y) : layout[span][sample];
            var bv = new List<BV>();
            // A single span is the whole loop as one closed curve. Its length includes the closing
            // chord, and its vertex indices spread over every sample instead of stopping short of
            // the last.
            bool closed = spans.Count == 1;
            for (int q = 0; q < spans.Count; q++)
            {
                var samp = spans[q].Samples;
                double len = 0;
                for (int i = 1; i < samp.Count; i++) len += (samp[i].Point - samp[i - 1].Point).Length;
                if (closed) len += (samp[0].Point - samp[samp.Count - 1].Point).Length;
                // Each span gets about its length over h vertices, never fewer than two; a span
                // 0.05 long at h = 0.0036 asks for 14.
                int count = Math.Max(2, (int)Math.Round(len / h));
                // The previous span wraps round, so the first span is compared with the last
                // span's end sample for its corner test.
                var prevSpan = spans[(q + spans.Count - 1) % spans.Count];
                var prev = prevSpan.Samples[prevSpan.Samples.Count - 1];
                int last = -1;
                for (int i = 0; i < count; i++)
                {
                    // Vertices are spread evenly by sample index, not by arc length. When count
                    // outruns the samples, indices repeat and are skipped, so an open span of 5
                    // samples asked for 14 vertices takes indices 0 to 4 once each.
                    int at = closed ? (int)Math.Round((double)i * samp.Count / count) : (int)Math.Round((double)i * (samp.Count - 1) / count);
                    // In a closed span the last index can round up to the sample count, one past
                    // the end; that index is skipped.
                    if (at == last || at >= samp.Count) continue;
                    last = at;
                    var x = samp[at];
                    // An inward direction shorter than 0.5 means the sample has no face to
                    // continue. Applies refuses such spans first, so within Find this never
                    // throws; it can throw only when Build is reached without Applies, as from
                    // Solve.
                    if (x.Inward.Dot(x.Inward) < 0.25)
                        throw new InvalidOperationException("span '" + spans[q].Name + "' has no face to continue (a free side without a guide): not in this spike");
                    var v = new BV
                    {
                        P = x.Point, T = x.Tangent, I = x.Inward, L = x.L, M = x.M, N = x.N,
                        G2 = spans[q].Continuity == AfsContinuity.G2, Uv = Uv(q, at), Span = q, Sample = at
                    };
                    // A span's start is a corner where the tangents part by more than thirty degrees.
                    if (i == 0 && !closed && Math.Acos(Math.Max(-1, Math.Min(1, prev.Tangent.Dot(x.Tangent)))) > Math.PI / 6)
                    {
                        // Only the first vertex of a span in a multi-span loop can be a corner.
                        // The cosine is clamped for Acos, and the previous span's end frame and
                        // second form are kept so Ring can continue the vertex along both spans.
                        v.Corner = true;
                        v.Tp = prev.Tangent;
                        v.Ip = prev.Inward;
                        v.Lp = prev.L;
                        v.Mp = prev.M;
                        v.Np = prev.N;
                    }
                    bv.Add(v);
                }
            }
            int nb = bv.Count;
            // poly is the boundary in vertex order. Boundary vertex k becomes mesh vertex nf + k,
            // and its layout position is uv[nf + k].
            var poly = bv.Select(b => b.Uv).ToArray();
            var free = new List<Vec2>();
            double x0 = poly.Min(p => p.X), x1 = poly.Max(p => p.X);
            double y0 = poly.Min(p => p.Y), y1 = poly.Max(p => p.Y);
            // A bounding box that would hold far more grid points than the target implies is
            // refused. The limit is forty times the larger of 50 and the target, 36,000 for a
            // target of 900. The negated h test also catches a zero or NaN size.
            if (!(h > 0) || (x1 - x0) / h * ((y1 - y0) / (h * 0.866)) > 40.0 * Math.Max(50, interiorTarget))
                throw new InvalidOperationException("the layout is folded onto itself (no area): no shape from it");
            // The seed is fixed, so the jitter, and with it the mesh, is the same on every run for
            // the same layout.
            var rnd = new Random(7);
            int rowIndex = 0;
            // Rows lie 0.866·h apart, and every other row is shifted by h/2, giving a triangular
            // grid. Each point is jittered by at most 0.0005·h, which breaks the grid's exact
            // regularity before triangulation.
            for (double y = y0; y <= y1; y += h * 0.866, rowIndex++)
            {
                for (double x = x0 + rowIndex % 2 * h / 2; x <= x1; x += h)
                {
                    var p = new Vec2(x + (rnd.NextDouble() - 0.5) * Mm * h, y + (rnd.NextDouble() - 0.5) * Mm * h);
                    // A free point must lie inside the boundary and more than 0.6·h from it, so no
                    // free vertex crowds a boundary vertex.
                    if (Inside(poly, p) && Distance(poly, p) > 0.6 * h) free.Add(p);
                }
            }
            // A layout wider than tall has its free points reordered into columns h/2 wide, each
            // sorted by y. Mesh neighbours then differ in index by about one short column, which
            // keeps the row profiles that Sym.Solve stores narrow.
            if (x1 - x0 > y1 - y0)
                free = free.OrderBy(pt => Math.Round(pt.X / (h / 2))).ThenBy(pt => pt.Y).ToList();
            freeUv = free.ToArray();
            int nf = free.Count;
            // P holds the free vertices, then the nb boundary vertices, then the first and second
            // continued rings of nb each. HSet and the ring strips below rely on this order.
            var m = new Mesh { NFree = nf, NB = nb, H = h, P = new Vec3[nf + 3 * nb], B = bv.ToArray() };
            var uv = free.Concat(poly).ToArray();
            // Delaunay covers the convex hull of the points. A triangle is kept only when its
            // centroid lies inside the boundary, which drops triangles spanning a concave notch.
            foreach (var f in Delaunay(uv))
            {
                var centre = new Vec2((uv[f[0]].X + uv[f[1]].X + uv[f[2]].X) / 3, (uv[f[0]].Y + uv[f[1]].Y + uv[f[2]].Y) / 3);
                if (Inside(poly, centre)) m.Tris.Add(f);
            }
            // Interior marks where the layout's own triangles end. The harmonic start, ToMesh and
            // FlatOf use only these; the ring strips are appended after them.
            m.Interior = m.Tris.Count;
            // With the boundary and every triangle counter-clockwise, a boundary edge k→k+1 that
            // the triangulation contains appears in that direction. The edges not found are only
            // counted, and the count appears in Solve's note.
            var edges = new HashSet<(int, int)>();
            foreach (var f in m.Tris)
                for (int a = 0; a < 3; a++) edges.Add((f[a], f[(a + 1) % 3]));
            for (int k = 0; k < nb; k++)
                if (!edges.Contains((nf + k, nf + (k + 1) % nb))) m.MissingEdges++;
            for (int k = 0; k < nb; k++)
            {
                m.P[nf + k] = bv[k].P;
                // d is the mean length of the vertex's two boundary edges, so rings at d and 2d
                // keep the spacing of the boundary around them.
                double d = 0.5 * ((bv[k].P - bv[(k + 1) % nb].P).Length + (bv[k].P - bv[(k + nb - 1) % nb].P).Length);
                m.P[nf + nb + k] = Ring(bv[k], d);
                m.P[nf + 2 * nb + k] = Ring(bv[k], 2 * d);
            }
            // Each ring is joined to the next by a strip of two triangles per boundary edge. a and
            // b are neighbouring vertices on the inner ring, c and d are the same vertices one
            // ring out, and the modulo closes the strip round the loop.
            for (int ring = 0; ring < 2; ring++)
                for (int k = 0; k < nb; k++)
                {
                    int a = nf + ring * nb + k, b = nf + ring * nb + (k + 1) % nb;
                    int c = a + nb, d = b + nb;
                    m.Tris.Add(new[] { a, c, b });
                    m.Tris.Add(new[] { b, c, d });
                }
            // HSet marks the vertices whose mean curvature enters the energy: every free and
            // boundary vertex, but no corner in one-sided mode. The first ring counts only when
            // OneSided is off and it and both its neighbours lie on G2 spans; the second ring
            // never counts.
            m.HSet = new bool[m.P.Length];
            for (int k = 0; k < nf + nb; k++) m.HSet[k] = true;
            for (int k = 0; k < nb; k++)
            {
                m.HSet[nf + nb + k] = !OneSided && bv[k].G2 && bv[(k + 1) % nb].G2 && bv[(k + nb - 1) % nb].G2;
                if (OneSided && bv[k].Corner) m.HSet[nf + k] = false;
            }
            // The start: a harmonic map with the layout's cotangent weights, boundary held.
            var cot = new Dictionary<(int, int), double>();
            for (int ti = 0; ti < m.Interior; ti++)
            {
                var f = m.Tris[ti];
                for (int a = 0; a < 3; a++)
                {
                    // For each edge (i, j) of a layout triangle, half the cotangent of the angle
                    // at the opposite vertex o is added, using plane coordinates. An inner edge
                    // sums its two triangles; a boundary edge gets one half.
                    int i = f[a], j = f[(a + 1) % 3], o = f[(a + 2) % 3];
                    double ux = uv[i].X - uv[o].X, uy = uv[i].Y - uv[o].Y;
                    double vx = uv[j].X - uv[o].X, vy = uv[j].Y - uv[o].Y;
                    // The cotangent is the dot product over the absolute cross product of the two
                    // edges from o. The 1e-30 floor keeps a flat triangle from dividing by zero.
                    double ct = (ux * vx + uy * vy) / Math.Max(1e-30, Math.Abs(ux * vy - uy * vx));
                    var key = i < j ? (i, j) : (j, i);
                    cot[key] = (cot.TryGetValue(key, out double w) ? w : 0) + 0.5 * ct;
                }
            }
            var lap = new Sym(nf);
            var rhs = new double[nf, 3];
            foreach (var kv in cot)
            {
                // An obtuse angle can make a weight negative. Flooring every weight at a small
                // positive value keeps each free row's diagonal at least the sum of its
                // off-diagonal magnitudes, ready for the Cholesky solve.
                double w = Math.Max(kv.Value, 1e-6);
                foreach (var (i, j) in new[] { (kv.Key.Item1, kv.Key.Item2), (kv.Key.Item2, kv.Key.Item1) })
                {
                    // Only free vertices get rows. A boundary neighbour's position is known, so
                    // its weighted position moves to the right-hand side, and each free vertex
                    // lands at the weighted mean of its neighbours in 3D.
                    if (i >= nf) continue;
                    lap.Add(i, i, w);
                    if (j < nf) lap.Add(i, j, -w);
                    else { rhs[i, 0] += w * m.P[j].X; rhs[i, 1] += w * m.P[j].Y; rhs[i, 2] += w * m.P[j].Z; }
                }
            }
            // The three coordinates share one factorisation, with one right-hand-side column each.
            var sol = lap.Solve(rhs);
            for (int k = 0; k < nf; k++) m.P[k] = new Vec3(sol[k, 0], sol[k, 1], sol[k, 2]);
            return m;
        }

        /// <summary>
        /// Measure the facing-side mean curvature and its linear row at boundary vertex k, with
        /// the carrier's own value for holding. False when no free neighbour lies inward.
        /// </summary>
        internal static bool SideCurvature(Mesh m, Ops o, int k, out double h, out List<(int i, double w)> row, out double reference)
        {
            h = 0;
            row = null;
            reference = double.NaN;
            var b = m.B[k];
            int vertex = m.NFree + k;
            // plane is the carrier's unit normal. sign flips the results when the mesh normal at
            // the vertex points the other way, so h follows the mesh's own orientation.
            var plane = b.T.Cross(b.I).Normalized();
            double sign = plane.Dot(o.Nrm[vertex]) >= 0 ? 1.0 : -1.0;
            double s4 = 0;
            var terms = new List<(int i, double z2, double glz, double lh2, double p2)>();
            foreach (var (i, w) in o.Nb[vertex])
            {
                if (i >= m.NFree) continue;
                var d = m.P[i] - b.P;
                // Each free neighbour is written in the carrier's frame: pt and pi are its
                // in-plane coordinates and p2 their squared length. On z = ½(L·pt² + 2M·pt·pi +
                // N·pi²), 2z/p2 equals L·ct2 + 2M·ctci + N·ci2, where the ratios are the squared
                // direction cosines.
                double pt = d.Dot(b.T), pi = d.Dot(b.I);
                double p2 = pt * pt + pi * pi;
                // A neighbour almost directly over the vertex gives no direction, and one that is
                // not strictly inward (pi ≤ 0) lies on the carrier's side; both are skipped.
                if (p2 < 1e-18 || pi <= 0) continue;
                double ct2 = pt * pt / p2, ci2 = pi * pi / p2, ctci = pt * pi / p2;
                double glz = 2.0 * d.Dot(plane) / p2;
                double lh2 = b.L * ct2 + 2 * b.M * ctci;
                // glz is the measured 2z/p2, and lh2 is the part fixed by the carrier's L and M.
                // Each neighbour thus gives one equation ci2·N' = glz − lh2 for the facing side's
                // own N'; the tuple's z2 holds ci2.
                terms.Add((i, ci2, glz, lh2, p2));
                s4 += ci2 * ci2;
            }
            // With no usable inward neighbour, or with all of them nearly along the tangent so
            // that ci2 is tiny, N' is undetermined. False then sends Operators to the cotangent
            // estimate.
            if (terms.Count == 0 || s4 < 1e-9) return false;
            // ln is the least-squares N', Σ ci2·(glz − lh2) / Σ ci2². One neighbour straight
            // inward at distance 0.01 and height 0.00005 gives ci2 = 1, glz = 1 and lh2 = 0, so ln
            // = 1 and h = −sign·½(L + 1).
            double ln = terms.Sum(t => t.z2 * (t.glz - t.lh2)) / s4;
            h = -sign * 0.5 * (b.L + ln);
            // The carrier's own curvature at the vertex.
            reference = -sign * 0.5 * (b.L + b.N);
            // The row is h's derivative as each neighbour moves along its own mesh normal. A unit
            // move changes glz by 2·(normal·plane)/p2, ln by ci2/s4 times that, and h by −sign·½
            // of ln's change, with p2 held fixed.
            row = terms.Select(t => (t.i, -sign * 0.5 * (t.z2 / s4) * 2 * o.Nrm[t.i].Dot(plane) / t.p2)).ToList();
            return true;
        }

        // ---------- Discrete operators ----------

        internal sealed class Ops
        {
            public List<(int v, double w)>[] Nb;
            /// <summary>
            /// Mass is each vertex's share of area, Nrm its unit normal and Hm its mean curvature;
            /// Hm is filled only where HSet is set. Nb lists each vertex's neighbours with the
            /// cotangent weight of the edge between them.
            /// </summary>
            public double[] Mass;
            public Vec3[] Nrm;
            public double[] Hm;
            /// <summary>Facing-side mean-curvature rows per boundary vertex (null = mesh H).</summary>
            public List<(int v, double w)>[] Side;
            /// <summary>
            /// Held is the value a G2 boundary vertex's side curvature is pulled towards, NaN where
            /// there is none; HoldWeight scales that pull.
            /// </summary>
            public double[] Held;
            public double HoldWeight;
        }

        internal static Ops Operators(Mesh m)
        {
            // Everything here is derived from the current positions, so callers rebuild the
            // operators after every move. The ring strips are included, so boundary vertices see
            // the continued rings as neighbours.
            int N = m.P.Length;
            var edge = new Dictionary<(int, int), double>();
            var o = new Ops { Mass = new double[N], Nrm = new Vec3[N], Nb = new List<(int, double)>[N], Hm = new double[N] };
            foreach (var f in m.Tris)
            {
                var e1 = m.P[f[1]] - m.P[f[0]];
                var e2 = m.P[f[2]] - m.P[f[0]];
                double area = e1.Cross(e2).Length / 2.0;
                // The cotangent at each vertex, from that vertex's own two edges.
                double[] ct = new double[3];
                for (int a = 0; a < 3; a++)
                {
                    var u = m.P[f[(a + 1) % 3]] - m.P[f[a]];
                    var v = m.P[f[(a + 2) % 3]] - m.P[f[a]];
                    // ct[a] is the cotangent of the angle at corner a: the dot product over the
                    // cross-product length of that corner's two edges.
                    ct[a] = u.Dot(v) / Math.Max(1e-30, u.Cross(v).Length);
                }
                bool obtuse = ct[0] < 0 || ct[1] < 0 || ct[2] < 0;
                for (int a = 0; a < 3; a++)
                {
                    int va = f[a], vb = f[(a + 1) % 3], vc = f[(a + 2) % 3];
                    var key = va < vb ? (va, vb) : (vb, va);
                    // Edge (va, vb) gains half the cotangent at the corner facing it, vc. Summed
                    // over the edge's two triangles, this gives the cotangent weight.
                    edge[key] = edge.TryGetValue(key, out double w) ? w + 0.5 * ct[(a + 2) % 3] : 0.5 * ct[(a + 2) % 3];
                    // For an acute or right triangle, each vertex gets its part of the area
                    // nearest it, (|va vb|²·cot at vc + |va vc|²·cot at vb)/8. An obtuse triangle
                    // gives half its area to the obtuse vertex and a quarter to each other vertex.
                    // An equilateral triangle gives A/3 to each corner either way.
                    if (BaryMass)
                        o.Mass[va] += area / 3.0;
                    else if (obtuse)
                        o.Mass[va] += ct[a] < 0 ? area / 2.0 : area / 4.0;
                    else
                    {
                        double l2c = (m.P[vb] - m.P[va]).Dot(m.P[vb] - m.P[va]);
                        double l2b = (m.P[vc] - m.P[va]).Dot(m.P[vc] - m.P[va]);
                        o.Mass[va] += (l2c * ct[(a + 2) % 3] + l2b * ct[(a + 1) % 3]) / 8.0;
                    }
                    // The unnormalised face normal, twice the face's area in length, is added at
                    // each corner. Larger faces therefore weigh more in the vertex normal, and its
                    // direction follows the triangle's winding.
                    o.Nrm[va] += e1.Cross(e2);
                }
            }
            // A vertex whose face normals cancel, or that touches no triangle, gets +z so later
            // dot products stay finite.
            for (int k = 0; k < N; k++) { o.Nb[k] = new List<(int, double)>(); o.Nrm[k] = o.Nrm[k].Dot(o.Nrm[k]) > 0 ? o.Nrm[k].Normalized() : new Vec3(0, 0, 1); }
            // Each weight is floored at a thousandth of the mean, so an obtuse triangle never
            // leaves an edge with a negative or zero weight; with a mean of 0.6 the floor is
            // 0.0006.
            double avg = edge.Values.Average();
            foreach (var kv in edge)
            {
                double w = Math.Max(kv.Value, 1e-3 * avg);
                o.Nb[kv.Key.Item1].Add((kv.Key.Item2, w));
                o.Nb[kv.Key.Item2].Add((kv.Key.Item1, w));
            }
            o.Side = new List<(int v, double w)>[N];
            o.Held = new double[N];
            // The hold weight is tied to the mean edge weight, so at the default of 10 one held
            // value pulls as hard as ten average edges.
            o.HoldWeight = CurvatureHold * avg;
            for (int k = 0; k < N; k++)
            {
                o.Held[k] = double.NaN;
                if (!m.HSet[k]) continue;
                int bk = k - m.NFree;
                // In one-sided mode a boundary vertex takes its side curvature and its linear row,
                // and on a G2 span also the carrier's value to hold. Free vertices, and boundary
                // vertices whose side fit fails, use the cotangent estimate below.
                if (OneSided && bk >= 0 && bk < m.NB && SideCurvature(m, o, bk, out double shk, out var shrow, out double shln))
                {
                    o.Hm[k] = shk;
                    o.Side[k] = shrow;
                    if (m.B[bk].G2) o.Held[k] = shln;
                }
                else
                {
                    // q is the cotangent Laplacian of position, Σ w·(pj − pk). Half its component
                    // along the normal, divided by the vertex's mass, is the mean-curvature
                    // estimate, signed by the normal's orientation.
                    var q = new Vec3(0, 0, 0);
                    foreach (var (j, w) in o.Nb[k]) q += (m.P[j] - m.P[k]) * w;
                    o.Hm[k] = -0.5 * o.Nrm[k].Dot(q) / o.Mass[k];
                }
            }
            return o;
        }

        /// <summary>The variational curvature energy: half the edge-weighted squared difference of
        /// the vertices' own means over the edges between measured vertices, plus the held
        /// boundary values' penalty.</summary>
        internal static double Variation(Mesh m, Ops o)
        {
            double e = 0;
            // Each edge is taken once, from its lower index, and only when both ends are measured.
            // The energy is zero when every measured vertex has the same mean curvature and every
            // held value is met.
            for (int k = 0; k < m.P.Length; k++)
            {
                if (!m.HSet[k]) continue;
                foreach (var (j, w) in o.Nb[k])
                    if (j > k && m.HSet[j]) e += 0.5 * w * (o.Hm[k] - o.Hm[j]) * (o.Hm[k] - o.Hm[j]);
                // The held side-mean of a carrier boundary vertex: pulled to its own value.
                if (double.IsNaN(o.Held[k])) continue;
                e += 0.5 * o.HoldWeight * (o.Hm[k] - o.Held[k]) * (o.Hm[k] - o.Held[k]);
            }
            return e;
        }

        /// <summary>Rounds of the discrete thin plate: the free vertices minimise the
        /// mass-weighted squared Laplacian with every other vertex held, the operators rebuilt
        /// each round.</summary>
        internal static void Plate(Mesh m, int rounds)
        {
            // Only free and boundary vertices carry Laplacian rows. Ring vertices appear only as
            // neighbours of boundary rows, so the continued rings shape the plate near its
            // boundary without being moved.
            int nf = m.NFree, N = nf + m.NB;
            for (int round = 0; round < rounds; round++)
            {
                // Weights and masses depend on the positions, so each round rebuilds them from the
                // previous round's result and then solves a fixed linear problem; both callers run
                // three rounds.
                var o = Operators(m);
                var M = new Sym(nf);
                var r = new double[nf, 3];
                for (int k = 0; k < N; k++)
                {
                    // row is vertex k's Laplacian row: the neighbour weights, with minus their sum
                    // on the diagonal.
                    var row = new List<(int v, double w)>();
                    double diag = 0;
                    foreach (var (j, w) in o.Nb[k]) { row.Add((j, w)); diag -= w; }
                    row.Add((k, diag));
                    double c = 1.0 / o.Mass[k];
                    // The term (Σ row·p)²/mass is expanded into pairs. Pairs of free vertices go
                    // into the matrix, and pairs with a held vertex move to the right-hand side
                    // with the opposite sign. Sym keeps only the lower triangle, so adding every
                    // pair still gives the symmetric matrix.
                    foreach (var (i, wi) in row)
                    {
                        if (i >= nf) continue;
                        foreach (var (j, wj) in row)
                        {
                            if (j < nf) M.Add(i, j, c * wi * wj);
                            else { r[i, 0] -= c * wi * wj * m.P[j].X; r[i, 1] -= c * wi * wj * m.P[j].Y; r[i, 2] -= c * wi * wj * m.P[j].Z; }
                        }
                    }
                }
                var sol = M.Solve(r);
                for (int k = 0; k < nf; k++) m.P[k] = new Vec3(sol[k, 0], sol[k, 1], sol[k, 2]);
            }
        }

        /// <summary>Even out the mean curvature: damped Gauss-Newton steps moving the free vertices
        /// along their normals, each backtracked until the energy falls. Returns the steps taken.</summary>
        internal static int Even(Mesh m, int maxSteps, out double energy)
        {
            // The returned count includes attempts that found no decrease in energy.
            int nf = m.NFree, N = m.P.Length, steps = 0;
            var o = Operators(m);
            energy = Variation(m, o);
            // damp is added to the diagonal, relative to the diagonal's mean. It grows when no
            // step helps and shrinks after each success.
            double damp = 1e-9;
            for (; steps < maxSteps; steps++)
            {
                // The linearised mean curvature per vertex under moves along the normals: the side
                // rows where the carrier gives them, else the cotangent operator.
                var wn = new List<(int, double)>[N];
                // wn[k] is the linear change of k's mean curvature per unit move of each free
                // vertex along its normal. From the cotangent estimate, with weights and mass held
                // fixed, a free neighbour j contributes −½·w·(nk·nj)/mass, and k itself, when
                // free, contributes ½·Σw/mass.
                for (int k = 0; k < N; k++)
                {
                    if (!m.HSet[k]) continue;
                    if (o.Side[k] != null)
                    {
                        wn[k] = o.Side[k];
                        continue;
                    }
                    wn[k] = new List<(int, double)>();
                    double tot = 0;
                    foreach (var (j, w) in o.Nb[k])
                    {
                        tot += w;
                        if (j < nf) wn[k].Add((j, -0.5 * w * o.Nrm[k].Dot(o.Nrm[j]) / o.Mass[k]));
                    }
                    if (k < nf) wn[k].Add((k, 0.5 * tot / o.Mass[k]));
                }
                var H = new Sym(nf);
                var rhs = new double[nf, 1];
                // Gauss-Newton over the edge terms: the residual is Hk − Hj and the Jacobian row
                // is d = wn[k] − wn[j]. Each edge adds w·dᵀd to the matrix and −w·d·residual to
                // the right-hand side.
                for (int k = 0; k < N; k++)
                {
                    if (!m.HSet[k]) continue;
                    foreach (var (j, w) in o.Nb[k])
                    {
                        // j < k skips the edge's second visit from its other end.
                        if (j < k || !m.HSet[j]) continue;
                        var d = new Dictionary<int, double>();
                        foreach (var (i, c) in wn[k]) d[i] = d.TryGetValue(i, out double u) ? u + c : c;
                        foreach (var (i, c) in wn[j]) d[i] = d.TryGetValue(i, out double u) ? u - c : -c;
                        double rh = o.Hm[k] - o.Hm[j];
                        foreach (var (i, c) in d.Select(kv => (kv.Key, kv.Value)))
                        {
                            rhs[i, 0] -= w * c * rh;
                            foreach (var (jj, cj) in d.Select(kv => (kv.Key, kv.Value))) H.Add(i, jj, w * c * cj);
                        }
                    }
                }
                // The value-holding on the carrier's measured boundary (see CurvatureHold).
                for (int k = 0; k < N; k++)
                {
                    if (!m.HSet[k] || double.IsNaN(o.Held[k]) || wn[k] == null) continue;
                    // A held value adds the same kind of term, with residual Hk − Held and weight
                    // HoldWeight.
                    double rh = o.Hm[k] - o.Held[k];
                    foreach (var (i, c) in wn[k])
                    {
                        rhs[i, 0] -= o.HoldWeight * c * rh;
                        foreach (var (jj, cj) in wn[k])
                            H.Add(i, jj, o.HoldWeight * c * cj);
                    }
                }
                // With damp at 1e-9 and a diagonal summing to 200 over 100 free vertices, 2e-9 is
                // added to each diagonal entry.
                H.AddDiagonal(damp * H.Trace() / nf);
                // y[k] is free vertex k's move along its current normal.
                var y = H.Solve(rhs);
                var saved = (Vec3[])m.P.Clone();
                double t = 1, prev = energy, mg = 0;
                bool moved = false;
                // The full step is tried first, then halved up to seven times, down to 1/128. The
                // operators are rebuilt for each trial because normals, weights and curvatures all
                // change, and the first trial below the current energy is kept.
                for (int back = 0; back < 8; back++)
                {
                    for (int k = 0; k < nf; k++) m.P[k] = saved[k] + o.Nrm[k] * (t * y[k, 0]);
                    var ok2 = Operators(m);
                    double e2 = Variation(m, ok2);
                    if (e2 < prev)
                    {
                        prev = e2;
                        o = ok2;
                        moved = true;
                        for (int k = 0; k < nf; k++) mg = Math.Max(mg, Math.Abs(t * y[k, 0]));
                        break;
                    }
                    t /= 2;
                }
                if (Trace) Console.WriteLine(string.Format(
                    "      step {0}: variation {1:0.#####e0} → {2:0.#####e0}, step {3}, largest move {4:0.####} mm",
                    steps, energy, moved ? prev : energy, t, mg / Mm));
                // With no decrease, the positions return to the step's start, which the kept
                // operators still describe, and the damping rises a hundredfold. From 1e-9 this
                // allows retries at 1e-7, 1e-5, 1e-3 and 1e-1 before the loop gives up.
                if (!moved)
                {
                    m.P = saved;
                    if (damp > 1e-2) break;
                    damp *= 100;
                    continue;
                }
                // A success loosens the damping tenfold, never below 1e-9.
                damp = Math.Max(1e-9, damp / 10);
                energy = prev;
                // The loop has converged once the largest accepted move is under 1e-5 of the mesh
                // size, 3.6e-8 at h = 0.0036. steps is raised here because the break skips the
                // loop's own increment.
                if (mg < 1e-5 * m.H) { steps++; break; }
            }
            return steps;
        }

        // ---------- Distances ----------

        /// <summary>Distance from a point to a triangle.</summary>
        internal static double ToTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            // The tests run through the regions nearest each vertex, then each edge, then the
            // face, using dot products of the edges with the vectors to p. The first region that
            // holds p gives the distance to that vertex or edge.
            if (d1 <= 0 && d2 <= 0) return ap.Length;
            var bp = p - b; double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) return bp.Length;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return (ap - ab * (d1 / (d1 - d3))).Length;
            var cp = p - c; double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) return cp.Length;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return (ap - ac * (d2 / (d2 - d6))).Length;
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return (bp - (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)))).Length;
            // p projects inside the triangle; vb and vc are the unnormalised barycentric weights
            // of b and c.
            double den = 1.0 / (va + vb + vc);
            return (ap - ab * (vb * den) - ac * (vc * den)).Length;
        }

        internal static double ToMesh(Mesh m, Vec3 p)
        {
            double best = double.MaxValue;
            // Only the layout's own triangles are searched. A triangle is skipped when its first
            // vertex is more than 3·H beyond the best distance so far. Nothing is lost while every
            // point of a triangle lies within 3·H of its first vertex. An empty mesh returns
            // double.MaxValue.
            for (int ti = 0; ti < m.Interior; ti++)
            {
                var f = m.Tris[ti];
                if ((m.P[f[0]] - p).Length - 3 * m.H > best) continue;
                best = Math.Min(best, ToTriangle(p, m.P[f[0]], m.P[f[1]], m.P[f[2]]));
            }
            return best;
        }

        internal sealed class Shape
        {
            /// <summary>
            /// Plate is a copy of the mesh after the thin-plate rounds, and Even is the same mesh
            /// after evening. PlateSeconds runs up to that copy, Seconds to the end.
            /// </summary>
            public Mesh Plate, Even;
            public double Seconds, PlateSeconds;
            public int Steps;
            public string Note;
        }

        /// <summary>Solve the shape for the spike's test shape on a named layout.</summary>
        internal static Shape Solve(IList<AfsSpan> spans, string layout, int target = 900)
        {
            // A null layout ends the solve with null. Build's exceptions are not caught here.
            var flat = AfsSolver.LayoutForSpike(spans, layout);
            if (flat == null) return null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var m = Build(spans, flat, target, out _);
            Plate(m, 3);
            // The copy takes new positions but shares the triangles, HSet and boundary records,
            // which Even leaves alone; Even only writes or replaces P.
            var snap = new Mesh { P = (Vec3[])m.P.Clone(), Tris = m.Tris, NFree = m.NFree, NB = m.NB, Interior = m.Interior, HSet = m.HSet, H = m.H, B = m.B };
            double seconds = sw.Elapsed.TotalSeconds;
            int steps = Even(m, MaxSteps, out double energy);
            return new Shape { Plate = snap, Even = m, PlateSeconds = seconds, Steps = steps, Seconds = sw.Elapsed.TotalSeconds,
                Note = $"{m.NFree} free + {m.NB} boundary vertices, mesh {m.H / Mm:0.##} mm"
                    + (m.MissingEdges > 0 ? $", {m.MissingEdges} boundary edge(s) missing in the triangulation" : "")
                    + $"; {steps} step(s), {sw.Elapsed.TotalSeconds:0.0} s (the plate start {seconds:0.0} s)" };
        }

        /// <summary>
        /// Whether the shape applies: every span on the outer loop, with enough samples, a
        /// continuity that carries a face, and an inward direction at every sample.
        /// </summary>
        internal static bool Applies(IList<AfsSpan> spans)
        {
            // The inward-length threshold matches Build's, so a set that passes here never reaches
            // Build's missing-face exception.
            return spans.Count > 0 && spans.All(sp => sp.Loop == 0 && sp.Samples.Count > 2
                && sp.Continuity != AfsContinuity.Free && sp.Continuity != AfsContinuity.G0
                && sp.Samples.All(x => x.Inward.Dot(x.Inward) > 0.25));
        }

        private static bool Broken(Mesh m)
        {
            // The energy is measured on freshly built operators. A NaN or infinite value, or one
            // above BrokenVariation, counts as broken.
            double v = Variation(m, Operators(m));
            return double.IsNaN(v) || double.IsInfinity(v) || v > BrokenVariation;
        }

        /// <summary>The shape's outcome: its mesh, its boundary samples and free vertices
        /// flattened on the plane, and a note.</summary>
        internal sealed class Found
        {
            public Mesh Mesh;
            public Vec2[][] BoundaryFlat;
            public Vec2[] FreeFlat;
            public string Note;
            public double Seconds;
        }

        /// <summary>The shape on the set's own layout: the layouts are tried developed, then
        /// plane, then circle, and the first that builds a mesh is used. The relaxed shape is
        /// flattened and, when that succeeds, rebuilt and relaxed once more on its own flat
        /// layout.</summary>
        internal static Found Find(IList<AfsSpan> spans, int target, bool refuseBroken = false)
        {
            if (!Applies(spans)) return null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Vec2[][] flat0 = null; string flatName = null; Mesh m = null; Vec2[] free = null;
            // FirstLayout, when set, replaces the usual order. A null layout is skipped, and a
            // layout that Build refuses moves the search on to the next one.
            foreach (var name in FirstLayout != null ? new[] { FirstLayout } : new[] { "developed", "plane", "circle" })
            {
                var layout = AfsSolver.LayoutForSpike(spans, name);
                if (layout == null) continue;
                try
                {
                    double tLayout = sw.Elapsed.TotalSeconds;
                    // refuseBroken also turns on Build's refusal of collapsed layouts.
                    m = Build(spans, layout, target, out free, refuseCollapsed: refuseBroken);
                    flat0 = layout; flatName = name;
                    if (Trace) Console.WriteLine(FormattableString.Invariant($"      shape mesh on '{name}': {m.NFree} free + {m.NB} boundary points, size {m.H * 1000:0.###} mm, {m.Tris.Count} triangles, {sw.Elapsed.TotalSeconds - tLayout:0.00} s"));
                    break;
                }
                catch (InvalidOperationException e)
                {
                    m = null;
                    if (Trace) Console.WriteLine("      shape mesh on '" + name + "': " + e.Message);
                }
            }
            // Null here means no layout gave a mesh.
            if (m == null) return null;
            int steps = 0;
            try
            {
                Plate(m, 3);
                if (Trace) Console.WriteLine(FormattableString.Invariant($"      shape: plate done at {sw.Elapsed.TotalSeconds:0.00} s, variation {Variation(m, Operators(m)):0.###e0}"));
                // With refuseBroken, a plate that counts as broken ends the search with null; no
                // other layout is tried.
                if (refuseBroken && Broken(m)) return null;
                steps += Even(m, MaxSteps, out _);
                if (FaceLayout == "first")
                    return new Found { Mesh = m, BoundaryFlat = flat0, FreeFlat = free, Seconds = sw.Elapsed.TotalSeconds,
                        Note = $"the shape on a mesh of {m.NFree} points ({m.H * 1000:0.#} mm, laid out {flatName}, {steps} steps, {sw.Elapsed.TotalSeconds:0.0} s; the face on that layout)" };
                // Flattening the relaxed mesh gives a layout closer to the surface's own shape.
                // The mesh is rebuilt on it with the same target and relaxed again; if flattening
                // fails, the first mesh stays.
                var flat = FlatOf(m, spans, out free, out var stretch);
                if (flat != null)                                        // the shape spread flat on the plane: restart with it
                {
                    var m2 = Build(spans, flat, target, out free, refuseCollapsed: refuseBroken);
                    Plate(m2, 3);
                    if (refuseBroken && Broken(m2)) return null;
                    steps += Even(m2, MaxSteps, out _);
                    m = m2;
                }
            }
            catch (InvalidOperationException) { return null; }
            // The final mesh is flattened once more to give the boundary and free-vertex layout
            // returned. A failure here yields null even though a mesh exists.
            var fl = FlatOf(m, spans, out var fr, out var str);
            if (fl == null) return null;
            return new Found { Mesh = m, BoundaryFlat = fl, FreeFlat = fr, Seconds = sw.Elapsed.TotalSeconds,
                Note = $"the shape on a mesh of {m.NFree} points ({m.H * 1000:0.#} mm, first laid out {flatName}, {steps} steps, {sw.Elapsed.TotalSeconds:0.0} s; flattened with {str:P1} stretch)" };
        }

        /// <summary>
        /// The mesh's own shape spread flat on the plane: the span samples and the free vertices
        /// placed on the flattened mesh. Null when the flattening fails, folds or overlaps.
        /// </summary>
        internal static Vec2[][] FlatOf(Mesh m, IList<AfsSpan> spans, out Vec2[] free, out double stretch)
        {
            free = null;
            stretch = 0;
            var tri = new List<double>();
            // Only the layout's own triangles go to the flattener, without the rings, as one array
            // of nine coordinates per triangle forming a single piece.
            for (int ti = 0; ti < m.Interior; ti++)
                foreach (var v in m.Tris[ti])
                { tri.Add(m.P[v].X); tri.Add(m.P[v].Y); tri.Add(m.P[v].Z); }
            FlatMesh flat;
            // Any exception from the flattener means there is no flat layout. A fold, or an
            // overlap beyond Mm, is refused as well.
            try { flat = MeshFlattener.Build(new[] { tri.ToArray() }); }
            catch (Exception) { return null; }
            if (flat.Folded > 0 || flat.Overlap > Mm) return null;
            stretch = flat.Distortion;
            var fr = new Vec2[m.NFree];
            for (int k = 0; k < m.NFree; k++)
                fr[k] = flat.Unfold(m.P[k], out _, out _) * Mm;
            free = fr;
            if (!SmoothBoundary)
                return spans.Select(sp => sp.Samples.Select(x => flat.Unfold(x.Point, out _, out _) * Mm).ToArray()).ToArray();
            // The boundary as one closed curve: arc length around it, split at the corners, each
            // run a spline through the flattened boundary vertices.
            var d = spans.Count;
            int nb = m.NB;
            // run[q][i] is the arc length along span q up to sample i, and cum[q] is where span q
            // starts round the loop. A single closed span adds its closing chord, so hull is the
            // whole loop's length.
            var cum = new double[d + 1];
            var run = new double[d][];
            for (int q = 0; q < d; q++)
            {
                var samp = spans[q].Samples;
                run[q] = new double[samp.Count];
                for (int i = 1; i < samp.Count; i++) run[q][i] = run[q][i - 1] + (samp[i].Point - samp[i - 1].Point).Length;
                double total = run[q][samp.Count - 1];
                if (d == 1) total += (samp[0].Point - samp[samp.Count - 1].Point).Length;
                cum[q + 1] = cum[q] + total;
            }
            double hull = cum[d];
            var bx = new double[nb]; var by = new double[nb]; var bz = new double[nb];
            // Each boundary vertex gets its arc position bx from its span and sample, and its
            // flattened coordinates in by and bz.
            for (int k = 0; k < nb; k++)
            {
                var mb = m.B[k];
                bx[k] = cum[mb.Span] + run[mb.Span][mb.Sample];
                var p = flat.Unfold(mb.P, out _, out _) * Mm;
                by[k] = p.X; bz[k] = p.Y;
            }
            // Joints: the boundary vertices at the layout's corners.
            var joints = Enumerable.Range(0, nb).Where(k => m.B[k].Corner).ToList();
            var runs = new List<(double t0, double t1, double[] t, double[] x, double[] y, double[] x2, double[] y2)>();
            // With no corners the boundary is one closed curve. Three copies of the vertices,
            // shifted by −hull, 0 and +hull, push the natural spline's free ends a whole loop away
            // from [0, hull], the only part used.
            if (joints.Count == 0)
            {
                var xr = new List<double>(); var yr = new List<double>(); var zr = new List<double>();
                for (int wind = -1; wind <= 1; wind++)
                    for (int k = 0; k < nb; k++) { xr.Add(bx[k] + wind * hull); yr.Add(by[k]); zr.Add(bz[k]); }
                runs.Add(Run(0, hull, xr.ToArray(), yr.ToArray(), zr.ToArray(), false));
            }
            else
            {
                // With corners, one run goes from each corner to the next, ends included so
                // neighbouring runs share the corner point. With nb = 10 and corners 3 and 7, the
                // runs are 3..7 and 7, 8, 9, 0, 1, 2, 3, the last four shifted by hull. A single
                // corner gives one run once round the loop.
                for (int j = 0; j < joints.Count; j++)
                {
                    int from = joints[j], to = joints[(j + 1) % joints.Count];
                    var t = new List<double>(); var x = new List<double>(); var y = new List<double>();
                    int k = from;
                    for (;;)
                    {
                        double tk = bx[k];
                        // An arc position that is not past the previous one has wrapped round the
                        // loop and gets hull added.
                        if (t.Count > 0 && tk <= t[t.Count - 1]) tk += hull;
                        t.Add(tk); x.Add(by[k]); y.Add(bz[k]);
                        if (k == to && t.Count > 1) break;
                        k = (k + 1) % nb;
                    }
                    // fixEnds pins each run's spline to its corner points, so adjacent runs meet
                    // exactly there.
                    runs.Add(Run(t[0], t[t.Count - 1], t.ToArray(), x.ToArray(), y.ToArray(), true));
                }
            }
            var result = new Vec2[d][];
            for (int q = 0; q < d; q++)
            {
                result[q] = new Vec2[spans[q].Samples.Count];
                for (int k = 0; k < result[q].Length; k++)
                {
                    // Each sample's arc position is looked up in every run, also shifted by a
                    // whole loop either way. The first accepted match wins; with no match, the
                    // first run is evaluated at the unshifted position.
                    double at = cum[q] + run[q][k];
                    var pick = runs[0];
                    double where = at;
                    bool found = false;
                    foreach (var r in runs)
                        foreach (double shift in new[] { 0.0, hull, -hull })
                            if (!found && at + shift >= r.t0 - 1e-12 && at + shift <= r.t1 + 1e-12)
                            {
                                // At a joint, a span's first sample takes the run that starts
                                // there. With at most one joint, the first run containing the
                                // position is used.
                                bool atStart = Math.Abs(at + shift - r.t0) < 1e-12;
                                bool atEnd = Math.Abs(at + shift - r.t1) < 1e-12;
                                // A span end landing on a joint belongs to the run that ends there.
                                if (joints.Count <= 1 || ((!atStart || k == 0) && (!atEnd || k != 0)))
                                { pick = r; where = at + shift; found = true; }
                            }
                    result[q][k] = new Vec2(SplineAt(pick.t, pick.x, pick.x2, where), SplineAt(pick.t, pick.y, pick.y2, where));
                }
            }
            return result;
        }

        /// <summary>One boundary run's splines: through every point when the knots would be every
        /// point or the run is short, else least-squares splines on every EdgeKnotEvery-th point,
        /// with the ends held when asked.</summary>
        private static (double, double, double[], double[], double[], double[], double[]) Run(double t0, double t1, double[] t, double[] x, double[] y, bool fixEnds)
        {
            int n = t.Length;
            // An interpolating spline is used when knots would sit on every point, or when the run
            // has fewer than 2·every + 2 points: fewer than 8 at the default of 3.
            int every = Math.Max(1, EdgeKnotEvery);
            if (every == 1 || n < 2 * every + 2)
                return (t0, t1, t, x, y, Spline(t, x), Spline(t, y));
            var knots = new List<int>();
            // Knots sit on every EdgeKnotEvery-th point from the first, plus the last point; a
            // knot closer to the end than half the spacing is dropped first. Ten points at a
            // spacing of 3 give knots 0, 3, 6 and 9.
            for (int i = 0; i < n - 1; i += every) knots.Add(i);
            if (n - 1 - knots[knots.Count - 1] < Math.Max(1, every / 2) && knots.Count > 1) knots.RemoveAt(knots.Count - 1);
            knots.Add(n - 1);
            int m = knots.Count;
            var tk = knots.Select(k => t[k]).ToArray();
            // Each knot value's spline, evaluated at every point of the run.
            var E = new double[n, m];
            // The natural spline is linear in its values, so any spline on these knots equals Σ
            // c_j·E[·, j]. This turns the fit into linear least squares for the coefficients c.
            for (int j = 0; j < m; j++)
            {
                var unit = new double[m];
                unit[j] = 1;
                var unit2 = Spline(tk, unit);
                for (int i = 0; i < n; i++) E[i, j] = SplineAt(tk, unit, unit2, t[i]);
            }
            double[] Fit(double[] v)
            {
                // With fixEnds, the first and last coefficients are pinned to the run's end
                // values, and their contribution is taken out of each residual, leaving count
                // inner unknowns. Without it, all m coefficients are free.
                int first = fixEnds ? 1 : 0;
                int count = (fixEnds ? m - 1 : m) - first;
                var c = new double[m];
                if (fixEnds)
                {
                    c[0] = v[0];
                    c[m - 1] = v[n - 1];
                }
                // Two knots with pinned ends leave nothing to fit.
                if (count <= 0) return c;
                var A = new Sym(count);
                var b = new double[count, 1];
                // The normal equations EᵀE·c = Eᵀv are accumulated on the lower triangle only;
                // zero basis values are skipped.
                for (int i = 0; i < n; i++)
                {
                    double r = v[i];
                    if (fixEnds) r -= E[i, 0] * c[0] + E[i, m - 1] * c[m - 1];
                    for (int p = 0; p < count; p++)
                    {
                        double e = E[i, first + p];
                        if (e == 0) continue;
                        b[p, 0] += e * r;
                        for (int q = 0; q <= p; q++) A.Add(p, q, e * E[i, first + q]);
                    }
                }
                var s = A.Solve(b);
                for (int p = 0; p < count; p++) c[first + p] = s[p, 0];
                return c;
            }
            var fx = Fit(x);
            var fy = Fit(y);
            return (t0, t1, tk, fx, fy, Spline(tk, fx), Spline(tk, fy));
        }

        /// <summary>Second derivatives of the natural cubic spline through (t, y).</summary>
        internal static double[] Spline(double[] t, double[] y)
        {
            int n = t.Length;
            var y2 = new double[n];
            var u = new double[n];
            // A forward sweep of the tridiagonal system for the second derivatives, with both end
            // values zero, is followed by back substitution. t must increase strictly. With two
            // points no sweep runs, every second derivative stays zero and the spline is a
            // straight line.
            for (int i = 1; i < n - 1; i++)
            {
                double sig = (t[i] - t[i - 1]) / (t[i + 1] - t[i - 1]);
                double p = sig * y2[i - 1] + 2;
                y2[i] = (sig - 1) / p;
                u[i] = (y[i + 1] - y[i]) / (t[i + 1] - t[i]) - (y[i] - y[i - 1]) / (t[i] - t[i - 1]);
                u[i] = (6 * u[i] / (t[i + 1] - t[i - 1]) - sig * u[i - 1]) / p;
            }
            for (int k = n - 2; k >= 0; k--) y2[k] = y2[k] * y2[k + 1] + u[k];
            return y2;
        }

        /// <summary>The cubic spline's value at x.</summary>
        internal static double SplineAt(double[] t, double[] y, double[] y2, double x)
        {
            // Bisection finds the interval with t[lo] ≤ x < t[hi]. An x outside the knots falls in
            // an end interval, whose cubic is extended.
            int lo = 0, hi = t.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (t[mid] > x) hi = mid;
                else lo = mid;
            }
            double span = t[hi] - t[lo];
            // A repeated knot gives an interval of zero width; its left value is returned.
            if (span <= 0) return y[lo];
            double a = (t[hi] - x) / span, b = (x - t[lo]) / span;
            return a * y[lo] + b * y[hi] + ((a * a * a - a) * y2[lo] + (b * b * b - b) * y2[hi]) * span * span / 6;
        }

        // ---------- Types ----------

        internal sealed class BV
        {
            public Vec3 P, T, I, Tp, Ip;
            public double L, M, N, Lp, Mp, Np;
            public bool Corner, G2;
            public Vec2 Uv;
            public int Span, Sample;
        }

        /// <summary>The shape's mesh: free vertices first, then the boundary, then two continued
        /// rings; the first Interior triangles are the layout's own.</summary>
        internal sealed class Mesh
        {
            public Vec3[] P;
            public int NFree;
            public int NB;
            public int Interior;
            /// <summary>
            /// HSet marks the vertices whose mean curvature enters the energy. H is the grid
            /// spacing Build chose, and MissingEdges counts the boundary edges absent from the
            /// triangulation.
            /// </summary>
            public bool[] HSet;
            public BV[] B;
            public int MissingEdges;
            public double H;
            public List<int[]> Tris = new List<int[]>();
        }

        /// <summary>A sparse symmetric matrix, lower triangle stored, solved by a skyline Cholesky
        /// factorisation.</summary>
        internal sealed class Sym
        {
            /// <summary>
            /// Row i keeps only its entries at columns up to i. Add drops anything above the
            /// diagonal, so callers can add both halves of a symmetric term and only one is kept.
            /// </summary>
            private readonly Dictionary<int, double>[] _rows;
            public readonly int N;

            public Sym(int n)
            {
                N = n;
                _rows = new Dictionary<int, double>[n];
                for (int i = 0; i < n; i++) _rows[i] = new Dictionary<int, double>();
            }

            /// <summary>Adds to entry (i, j); entries above the diagonal are ignored.</summary>
            public void Add(int i, int j, double v)
            {
                if (j > i) return;
                _rows[i][j] = (_rows[i].TryGetValue(j, out double old) ? old : 0) + v;
            }

            /// <summary>
            /// The sum of the stored diagonal entries; Even uses it to scale its damping.
            /// </summary>
            public double Trace()
            {
                double sum = 0;
                for (int i = 0; i < N; i++)
                    if (_rows[i].TryGetValue(i, out double v)) sum += v;
                return sum;
            }

            public void AddDiagonal(double v)
            {
                for (int i = 0; i < N; i++) Add(i, i, v);
            }

            public double[,] Solve(double[,] rhs)
            {
                int n = N, cols = rhs.GetLength(1);
                var start = new int[n];
                var rows = new double[n][];
                double largest = 0;
                // Each row is copied into a dense run from its lowest stored column to the
                // diagonal. Cholesky fill-in never reaches left of a row's first entry, so the
                // factor fits in the same space.
                for (int i = 0; i < n; i++)
                {
                    int lo = i;
                    foreach (int j in _rows[i].Keys) if (j < lo) lo = j;
                    start[i] = lo;
                    rows[i] = new double[i - lo + 1];
                    foreach (var kv in _rows[i]) rows[i][kv.Key - lo] = kv.Value;
                    largest = Math.Max(largest, Math.Abs(rows[i][i - lo]));
                }
                // Factor in place; a pivot that is not clearly positive is floored.
                for (int i = 0; i < n; i++)
                {
                    var ri = rows[i];
                    int si = start[i];
                    // L[i,j] = (A[i,j] − Σ L[i,k]·L[j,k]) / L[j,j], summed over the columns both
                    // rows store; the diagonal takes the root of what remains. With a largest
                    // diagonal of 1e6, a zero pivot becomes √1e-8 = 1e-4.
                    for (int j = si; j <= i; j++)
                    {
                        var rj = rows[j];
                        int sj = start[j];
                        double s = ri[j - si];
                        for (int k = Math.Max(si, sj); k < j; k++) s -= ri[k - si] * rj[k - sj];
                        if (j < i) ri[j - si] = s / rj[j - sj];
                        else ri[i - si] = Math.Sqrt(s <= 1e-14 * largest ? 1e-14 * largest : s);
                    }
                }
                // The right-hand side is cloned, so the caller's array is untouched. Each column
                // is solved by L·y = b and then Lᵀ·x = y.
                var x = (double[,])rhs.Clone();
                for (int c = 0; c < cols; c++)
                {
                    for (int i = 0; i < n; i++)
                    {
                        var ri = rows[i];
                        int si = start[i];
                        double s = x[i, c];
                        for (int k = si; k < i; k++) s -= ri[k - si] * x[k, c];
                        x[i, c] = s / ri[i - si];
                    }
                    // The back substitution walks up from the last row, subtracting each solved
                    // value from the rows that row touches, because Lᵀ's columns are L's stored
                    // rows.
                    for (int i = n - 1; i >= 0; i--)
                    {
                        var ri = rows[i];
                        int si = start[i];
                        double v = x[i, c] / ri[i - si];
                        x[i, c] = v;
                        for (int k = si; k < i; k++) x[k, c] -= ri[k - si] * v;
                    }
                }
                return x;
            }
        }
    }
}
