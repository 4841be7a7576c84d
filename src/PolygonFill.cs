/*
 * Fills the even-odd region of closed XY rings with triangles on a square grid. Grid bins each
 * ring edge's bounding box into cells. An untouched cell is emitted as two triangles when Inside
 * finds its centre in the region. A touched cell goes to a Clipper2 intersection, and AddTree
 * triangulates the result with EarClip, which first joins holes to the outer loop by bridges and
 * then cuts ears. All output passes through Result, which merges vertices on a 1e-6 grid and
 * stores each triangle counter-clockwise as three indices into Points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace AdvancedSurfaceTools {
    // A constant-pitch XY grid triangulation of a filled polygon region
    // (Clipper2). Grid cells strictly inside the region keep the nominal
    // pitch; cells touching the boundary are trimmed against it, so the
    // result covers only the input region.

    public static class PolygonFill {
        // Appends the XY grid triangles of the even-odd region of loops to
        // into (a new container when none is passed). Every triangle is CCW
        // in XY, collinear ones are dropped. The pitch is raised when needed
        // so there are at most 250 cells per axis. loops are closed rings,
        // first != last, any length.
        public static Result Grid(IList<IList<Vec2>> loops, double step,
                                  Result into = null) {
            // A passed container is appended to, so its existing vertices are shared with the new
            // triangles through its point index.
            Result t = into ?? new Result();
            // Null loops and loops with fewer than three points are dropped before any bounds are
            // taken.
            List<Vec2[]> rings = loops.Where(l => l != null && l.Count >= 3)
                                      .Select(l => l.ToArray()).ToList();
            // An empty remainder or a non-positive step returns the container unchanged.
            if (rings.Count == 0 || step <= 0) return t;
            // Cell (i, j) starts at (minX + i*step, minY + j*step), so this bounding box is the
            // grid origin and extent.
            double minX = rings.Min(l => l.Min(p => p.X));
            double minY = rings.Min(l => l.Min(p => p.Y));
            double maxX = rings.Max(l => l.Max(p => p.X));
            double maxY = rings.Max(l => l.Max(p => p.Y));
            // Keep the grid readable even on a huge surface viewed fine.
            step = Math.Max(step, Math.Max(maxX - minX, maxY - minY) / 250.0);
            // Example: a 1000 by 400 box with step 1 has its step raised to 4 above, giving nx =
            // 250 and ny = 100. A zero-width box still gets one column.
            int nx = Math.Max(1,
                (int)Math.Ceiling((maxX - minX) / step));
            int ny = Math.Max(1,
                (int)Math.Ceiling((maxY - minY) / step));
            // Marks every cell overlapped by the bounding box of some edge, a superset of the
            // cells the edge passes through. A marked cell may therefore lie wholly inside or
            // outside; it is simply clipped.
            bool[,] cross = new bool[nx, ny];
            foreach (Vec2[] l in rings)
                for (int k = 0; k < l.Length; k++) {
                    Vec2 a = l[k];
                    // The modulo closes the ring with the edge from the last point back to the
                    // first.
                    Vec2 b = l[(k + 1) % l.Length];
                    // Clamp puts a coordinate equal to maxX into the last column; it floors to nx
                    // when the width is a multiple of step.
                    int i0 = Clamp((int)Math.Floor(
                        (Math.Min(a.X, b.X) - minX) / step), nx);
                    int i1 = Clamp((int)Math.Floor(
                        (Math.Max(a.X, b.X) - minX) / step), nx);
                    int j0 = Clamp((int)Math.Floor(
                        (Math.Min(a.Y, b.Y) - minY) / step), ny);
                    int j1 = Clamp((int)Math.Floor(
                        (Math.Max(a.Y, b.Y) - minY) / step), ny);
                    for (int i = i0; i <= i1; i++)
                        for (int j = j0; j <= j1; j++)
                            cross[i, j] = true;
                }
            // Built once per ring, so index r in near selects the matching Clipper path.
            List<PathD> paths = rings.Select(
                l => new PathD(l.Select(p => new PointD(p.X, p.Y)))).ToList();
            // Each boundary cell is clipped against its local paths only.
            List<int>[,] near = new List<int>[nx, ny];
            // Every cell inside a ring's bounding box lists that ring's index. A null entry means
            // no ring's box reaches the cell, which is then outside.
            for (int r = 0; r < rings.Count; r++) {
                Vec2[] l = rings[r];
                int i0 = Clamp((int)Math.Floor(
                    (l.Min(p => p.X) - minX) / step), nx);
                int i1 = Clamp((int)Math.Floor(
                    (l.Max(p => p.X) - minX) / step), nx);
                int j0 = Clamp((int)Math.Floor(
                    (l.Min(p => p.Y) - minY) / step), ny);
                int j1 = Clamp((int)Math.Floor(
                    (l.Max(p => p.Y) - minY) / step), ny);
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                        (near[i, j] ?? (near[i, j] = new List<int>())).Add(r);
            }
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++) {
                    double x0 = minX + i * step;
                    double y0 = minY + j * step;
                    double x1 = x0 + step;
                    double y1 = y0 + step;
                    // A ring whose box misses the cell centre cannot contain it, so testing only
                    // the near rings gives the same even-odd parity as testing all rings.
                    if (!cross[i, j]) {
                        // Cells crossing no boundary are wholly inside or
                        // outside: kept when their centre is inside.
                        if (near[i, j] != null && Inside(
                                near[i, j].Select(k => rings[k]).ToList(),
                                new Vec2(x0 + step / 2, y0 + step / 2))) {
                            // Triangles a-b-c and a-c-d cover the whole cell and are both
                            // counter-clockwise.
                            Vec2 a = new Vec2(x0, y0), b = new Vec2(x1, y0),
                                 c = new Vec2(x1, y1), d = new Vec2(x0, y1);
                            t.Triangle(a, b, c);
                            t.Triangle(a, c, d);
                        }
                        continue;
                    }
                    // The cell square is the subject and its near rings the clip. Under EvenOdd
                    // the intersection keeps only the part of the square inside the region,
                    // returned as nested paths.
                    PathsD subject = new PathsD();
                    subject.Add(new PathD { new PointD(x0, y0),
                        new PointD(x1, y0), new PointD(x1, y1),
                        new PointD(x0, y1) });
                    // The argument is Clipper2's decimal rounding precision for double
                    // coordinates.
                    ClipperD c2 = new ClipperD(6);
                    c2.AddSubject(subject);
                    PathsD clip = new PathsD();
                    if (near[i, j] != null)
                        foreach (int k in near[i, j]) clip.Add(paths[k]);
                    c2.AddClip(clip);
                    PolyTreeD tree = new PolyTreeD();
                    c2.Execute(ClipType.Intersection, FillRule.EvenOdd, tree);
                    AddTree(tree, t);
                }
            return t;
        }

        private static int Clamp(int v, int n) {
            return Math.Max(0, Math.Min(n - 1, v));
        }

        /// <summary>
        /// Each child of node is an outer polygon and each of its children a hole. A hole's own
        /// children are islands, reached by recursing on the hole, so levels alternate outer, hole,
        /// outer. A child with fewer than three points is skipped together with everything below
        /// it.
        /// </summary>
        private static void AddTree(PolyPathD node, Result r) {
            for (int i = 0; i < node.Count; i++) {
                PolyPathD sub = node[i];
                if (sub.Polygon == null || sub.Polygon.Count < 3) continue;
                List<IList<Vec2>> holes = new List<IList<Vec2>>();
                for (int k = 0; k < sub.Count; k++) {
                    PolyPathD h = sub[k];
                    if (h.Polygon != null && h.Polygon.Count >= 3)
                        holes.Add(h.Polygon.Select(
                            p => new Vec2(p.x, p.y)).ToList());
                    // Islands inside the holes.
                    AddTree(h, r);
                }
                foreach (var tri in EarClip(sub.Polygon.Select(
                        p => new Vec2(p.x, p.y)).ToList(), holes))
                    r.Triangle(tri.A, tri.B, tri.C);
            }
        }

        // Even-odd point-in-region over the outer loops and their holes.
        public static bool Inside(IList<Vec2[]> rings, Vec2 p) {
            // Casts a ray toward +X and flips at each edge crossing it. The strict Y comparison
            // skips horizontal edges, so the division never divides by zero. Example: a point
            // inside a hole crosses the outer ring and the hole once each, giving an even count,
            // so it is outside.
            bool inside = false;
            foreach (Vec2[] l in rings)
                for (int i = 0, j = l.Length - 1; i < l.Length;
                     j = i++) {
                    Vec2 a = l[i], b = l[j];
                    if ((a.Y > p.Y) != (b.Y > p.Y) && p.X <
                        (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                }
            return inside;
        }

        /// <summary>
        /// Shoelace sum, positive for counter-clockwise order. Example: the square
        /// (0,0),(1,0),(1,1),(0,1) gives crosses 0+0+1+1 = 2, so its area is 1.
        /// </summary>
        private static double SignedArea(IList<Vec2> l) {
            double a = 0;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                a += Cross(l[j], l[i]);
            return a / 2.0;
        }

        // Triangulates a simple polygon in XY (CCW output), optionally with
        // holes linked by bridges. The outer loop may be given either way.
        public static List<(Vec2 A, Vec2 B, Vec2 C)> EarClip(
                IList<Vec2> outer,
                IList<IList<Vec2>> holes = null) {
            // The outer loop is cleaned and forced counter-clockwise so the convexity test below
            // can use a left turn.
            List<Vec2> ol = Clean(outer);
            if (ol.Count < 3) return new List<(Vec2, Vec2, Vec2)>();
            if (SignedArea(ol) < 0) ol.Reverse();
            // The hole reaching farthest right is bridged first. Each merged hole becomes part of
            // ol, so later holes may bridge to its vertices.
            if (holes != null)
                foreach (IList<Vec2> hraw in holes.Where(h => h != null &&
                        h.Count >= 3).OrderByDescending(h => h.Max(p => p.X))) {
            List<Vec2> h = Clean(hraw);
                    if (h.Count < 3) continue;
                    if (SignedArea(h) > 0) h.Reverse();   // opposite winding
                    // m is the hole's rightmost vertex, the first one on ties.
                    int ri = 0;
                    for (int i = 1; i < h.Count; i++)
                        if (h[i].X > h[ri].X) ri = i;
                    Vec2 m = h[ri];
                    int bi = -1;
                    double bd = double.MaxValue;
                    // Picks the nearest current outer vertex whose segment to m crosses no edge.
                    // Visible sees only ol and this hole, not holes still unmerged.
                    for (int i = 0; i < ol.Count; i++) {
                        Vec2 d = ol[i] - m;
                        double dl = d.Length;
                        if (dl >= bd) continue;
                        if (!Visible(ol, h, m, ol[i])) continue;
                        bi = i; bd = dl;
                    }
                    if (bi < 0) continue;     // hole not reachable (degenerate)
                    // Walks ol up to bi, around the hole from m back to m, then from bi again to
                    // the end, so both bridge ends appear twice. Example: a 4-point outer and a
                    // 4-point hole give 10 vertices.
                    List<Vec2> merged = new List<Vec2>(ol.Count + h.Count + 2);
                    for (int i = 0; i <= bi; i++) merged.Add(ol[i]);
                    for (int i = 0; i <= h.Count; i++)
                        merged.Add(h[(ri + i) % h.Count]);
                    for (int i = bi; i < ol.Count; i++) merged.Add(ol[i]);
                    ol = merged;
                }

            List<(Vec2 A, Vec2 B, Vec2 C)> tris =
                new List<(Vec2, Vec2, Vec2)>(ol.Count);
            List<int> idx = Enumerable.Range(0, ol.Count).ToList();
            // Caps the passes at 4n² + 16 for n = ol.Count; each pass removes one vertex or ends
            // the loop.
            int guard = 0;
            while (idx.Count > 3 && guard++ <
                   4 * ol.Count * ol.Count + 16) {
                bool cut = false;
                // Each pass cuts the first ear found from the start of idx and restarts. A sweep
                // that finds no ear stops the loop, and the vertices left then yield no triangles.
                for (int ii = 0; ii < idx.Count && idx.Count > 3; ii++) {
                    int ip = idx[(ii - 1 + idx.Count) % idx.Count];
                    int ic = idx[ii];
                    int ineq = idx[(ii + 1) % idx.Count];
                    Vec2 a = ol[ip], b = ol[ic], cpt = ol[ineq];
                    // crz is positive for a left turn at b, a convex corner of the
                    // counter-clockwise ring. Reflex and near-collinear corners are never cut as
                    // ears.
                    double crz = Cross(b - a, cpt - b);
                    if (crz <= 1e-14) {
                        // A collinear vertex on a straight run (or on a
                        // zero-length edge): removing it loses no area.
                        if (crz > -1e-14 && Degenerate(a, b, cpt)) {
                            idx.RemoveAt(ii); cut = true; break;
                        }
                        continue;
                    }
                    // An ear must contain no other remaining vertex. Points coinciding with a, b
                    // or cpt are skipped because bridge vertices occur twice in ol.
                    bool free = true;
                    for (int k = 0; k < idx.Count && free; k++) {
                        int o = idx[k];
                        if (o == ip || o == ic || o == ineq) continue;
                        Vec2 p = ol[o];
                        if ((p - a).Length < 1e-12 ||
                            (p - b).Length < 1e-12 ||
                            (p - cpt).Length < 1e-12) continue;
                        // Points on an edge also count as inside, so boundary contact blocks the
                        // ear.
                        if (InTriangle(p, a, b, cpt)) free = false;
                    }
                    if (free) {
                        tris.Add((a, b, cpt));
                        idx.RemoveAt(ii);
                        cut = true;
                        break;
                    }
                }
                if (!cut) break;
            }
            // The last three vertices become a triangle only if they still turn left by more than
            // 1e-14.
            if (idx.Count == 3)
                if (Cross(ol[idx[1]] - ol[idx[0]],
                          ol[idx[2]] - ol[idx[0]]) > 1e-14)
                    tris.Add((ol[idx[0]], ol[idx[1]], ol[idx[2]]));
            return tris;
        }

        // True when either edge has zero length or both edges point the
        // same way (a straight run through b).
        private static bool Degenerate(Vec2 a, Vec2 b, Vec2 c) {
            if ((b - a).Length < 1e-12 || (c - b).Length < 1e-12)
                return true;
            // A collinear b where the path turns back on itself has a negative dot product and is
            // not removed.
            return (b - a).X * (c - b).X +
                   (b - a).Y * (c - b).Y > 0;   // Dot > 0.
        }

        /// <summary>
        /// Drops each point within 1e-12 of the previously kept one, then trims trailing points
        /// equal to the first, so a ring given with first == last loses the repeat.
        /// </summary>
        private static List<Vec2> Clean(IList<Vec2> l) {
            List<Vec2> o = new List<Vec2>(l.Count);
            foreach (Vec2 p in l) {
                if (o.Count > 0 && (p - o[o.Count - 1]).Length <= 1e-12)
                    continue;
                o.Add(p);
            }
            while (o.Count > 1 && (o[0] - o[o.Count - 1]).Length <= 1e-12)
                o.RemoveAt(o.Count - 1);
            return o;
        }

        /// <summary>
        /// The z component of the 3D cross product: positive when b turns counter-clockwise from a,
        /// zero when the two are parallel.
        /// </summary>
        private static double Cross(Vec2 a, Vec2 b) {
            return a.X * b.Y - a.Y * b.X;
        }

        /// <summary>
        /// For a counter-clockwise triangle, p is inside or on an edge when it lies left of all
        /// three edges. The -1e-14 slack also accepts points a hair outside.
        /// </summary>
        private static bool InTriangle(Vec2 p, Vec2 a, Vec2 b, Vec2 c) {
            double d1 = Cross(b - a, p - a);
            double d2 = Cross(c - b, p - b);
            double d3 = Cross(a - c, p - c);
            return d1 >= -1e-14 && d2 >= -1e-14 && d3 >= -1e-14;
        }

        // True when the m--p bridge crosses no edge of either ring (edges
        // touching m or p are ignored).
        private static bool Visible(IList<Vec2> poly, IList<Vec2> hole,
                                    Vec2 m, Vec2 p) {
            // Proper-crossing test: m and p must lie on opposite sides of edge a-b, and a and b on
            // opposite sides of m-p. A zero cross product counts as the non-positive side.
            bool Crosses(IList<Vec2> l) {
                for (int i = 0; i < l.Count; i++) {
                    Vec2 a = l[i], b = l[(i + 1) % l.Count];
                    if ((a - p).Length < 1e-12 || (b - p).Length < 1e-12 ||
                        (a - m).Length < 1e-12 || (b - m).Length < 1e-12)
                        continue;
                    double d1 = Cross(b - a, m - a), d2 = Cross(b - a, p - a);
                    double d3 = Cross(p - m, a - m), d4 = Cross(p - m, b - m);
                    if ((d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0))
                        return true;
                }
                return false;
            }
            return !Crosses(poly) && !Crosses(hole);
        }

        public sealed class Result {
            // 2D triangulation container. Vertices are deduplicated on a
            // 1e-6 grid.
            public readonly List<Vec2> Points = new List<Vec2>();
            public readonly List<int> Triangles = new List<int>();
            /// <summary>
            /// Maps each point, rounded to 1e-6, to its slot in Points. The first point to reach a
            /// key is the one stored; for example, (0.0000004, 0) added after (0, 0) reuses index
            /// 0.
            /// </summary>
            private readonly Dictionary<(long, long), int> _index =
                new Dictionary<(long, long), int>();
            public int Add(Vec2 p) {
                var key = ((long)Math.Round(p.X * 1e6),
                           (long)Math.Round(p.Y * 1e6));
                if (_index.TryGetValue(key, out int i)) return i;
                Points.Add(p);
                _index[key] = Points.Count - 1;
                return Points.Count - 1;
            }

            public void Triangle(Vec2 a, Vec2 b, Vec2 c) {
                // Triangles whose doubled area is below 1e-12 are dropped before any vertex is
                // added, so they leave no points behind.
                if (Math.Abs(PolygonFill.Cross(b - a, c - a)) < 1e-12)
                    return;
                int ia = Add(a), ib = Add(b), ic = Add(c);
                // Rounding can map two corners to one index. Such a triangle is dropped, though
                // its vertices remain in Points.
                if (ia == ib || ib == ic || ia == ic) return;
                // Enforce CCW in the XY plane: swap the last two indices of
                // a clockwise triangle.
                if (PolygonFill.Cross(b - a, c - a) > 0) {
                    Triangles.Add(ia); Triangles.Add(ib); Triangles.Add(ic);
                } else {
                    Triangles.Add(ia); Triangles.Add(ic); Triangles.Add(ib);
                }
            }

            public int TriangleCount => Triangles.Count / 3;

            public double Area() {
                double a = 0;
                // Sums half the cross product of each stored triangle, read from the merged
                // Points, so the total reflects any vertex merging.
                for (int t = 0; t + 2 < Triangles.Count; t += 3)
                    a += PolygonFill.Cross(Points[Triangles[t + 1]] -
                        Points[Triangles[t]], Points[Triangles[t + 2]] -
                        Points[Triangles[t]]) / 2.0;
                return a;
            }
        }
    }
}
