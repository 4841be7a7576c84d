using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>The one mapping everything looks through: 3D points land on a grid
    /// laid across the board, one scatter point per cell, and any point on the
    /// grid reads back as a 3D point.</summary>
    public sealed class AtlasMapping
    {
        public IReadOnlyList<ScatterPoint> Points { get; }
        public double Cell { get; }                 // mm between cells
        public int Cols { get; }
        /// <summary>
        /// Rows rounded up; the last row may be short.
        /// </summary>
        public int Rows => (Points.Count + Cols - 1) / Cols;
        public ScatterResult Scatter { get; }
        public FaceOutline Outline { get; }

        // The triangles the sites were dropped on, for reading a point back.
        private struct Tri
        {
            public Vec3 A, B, C, N;
            public int Face;
            public bool OpenAB, OpenBC, OpenCA;   // the edge lies on the open boundary
        }
        private readonly List<Tri> _tris = new List<Tri>();
        /// <summary>
        /// Spatial hash of triangles by their bounding boxes, in metres, for the nearest-triangle
        /// search.
        /// </summary>
        private readonly Dictionary<(int, int, int), List<int>> _grid
            = new Dictionary<(int, int, int), List<int>>();
        private readonly MeshSnap _snap;
        private readonly double _gridCell;
        /// <summary>
        /// Same hash of the scatter sites, for neighbour cuts and forward lookup.
        /// </summary>
        private readonly Dictionary<(int, int, int), List<int>> _siteGrid
            = new Dictionary<(int, int, int), List<int>>();

        public int MeshFallbacks { get; private set; }

        /// <summary>A square grid: one site per cell, row by row, each site at
        /// the middle of its own cell. The triangles are indexed for reading
        /// points back, and each site's cell is clipped to its neighbours and
        /// the board's open edge.</summary>
        public AtlasMapping(IList<NurbsSurface> surfaces, IList<double[]> soups,
            SurfaceScatter.Options options, double cellMm,
            double edgeMarginMm = 0)
        {
            Scatter = SurfaceScatter.Run(soups, options);
            Points = Scatter.Points;
            Cell = Math.Max(0.001, cellMm);
            // Column count is the ceiling of the square root, so the board is close to square: 10
            // sites give 4 columns and 3 rows.
            Cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Max(1, Points.Count))));
            _snap = surfaces != null ? new MeshSnap(surfaces) : null;

            // Results are merged per 1 µm so coincident triangle corners match.
            var ids = new Dictionary<(long, long, long), int>();
            (int, int) K(int a, int b) => a < b ? (a, b) : (b, a);
            var openEdges = new Dictionary<(int, int), int>();
            int Id(Vec3 p)
            {
                var k = ((long)Math.Round(p.X / 1e-6), (long)Math.Round(p.Y / 1e-6),
                    (long)Math.Round(p.Z / 1e-6));
                // Ids are given out in order of first sight, so equal keys across faces share one
                // id and the seams between faces close.
                if (!ids.TryGetValue(k, out int id)) ids[k] = id = ids.Count;
                return id;
            }

            var keys = new List<((int, int), (int, int), (int, int))>();
            for (int s = 0; s < soups.Count; s++)
            {
                var soup = soups[s];
                for (int i = 0; soup != null && i + 8 < soup.Length; i += 9)
                {
                    var a = Vec3.FromArray(soup, i);
                    var b = Vec3.FromArray(soup, i + 3);
                    var c = Vec3.FromArray(soup, i + 6);
                    var n = (b - a).Cross(c - a);
                    // Zero-area triangles have no normal and are dropped before counting edges.
                    if (n.Length < 2e-16) continue;
                    int ia = Id(a), ib = Id(b), ic = Id(c);
                    // Each edge keyed by its sorted corner ids, counted to find
                    // the ones only one triangle has.
                    var k = (K(ia, ib), K(ib, ic), K(ic, ia));
                    foreach (var e in new[] { k.Item1, k.Item2, k.Item3 })
                    {
                        openEdges.TryGetValue(e, out int count);
                        openEdges[e] = count + 1;
                    }
                    keys.Add(k);
                    _tris.Add(new Tri { A = a, B = b, C = c, N = n.Normalized(), Face = s });
                }
            }
            // An edge with one triangle is the board boundary, not a face seam.
            for (int ti = 0; ti < _tris.Count; ti++)
            {
                var t = _tris[ti];
                t.OpenAB = openEdges[keys[ti].Item1] == 1;
                t.OpenBC = openEdges[keys[ti].Item2] == 1;
                t.OpenCA = openEdges[keys[ti].Item3] == 1;
                _tris[ti] = t;
            }

            // Hash cells are at least a site spacing wide so the nearby-site search covers few
            // cells; the mm values are turned to metres here.
            _gridCell = Math.Max(Cell, options.SpacingMm) / 1000.0;
            for (int ti = 0; ti < _tris.Count; ti++)
            {
                var t = _tris[ti];
                var (x0, y0, z0) = Key(new Vec3(
                    Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)),
                    Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)),
                    Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z))));
                var (x1, y1, z1) = Key(new Vec3(
                    Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)),
                    Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)),
                    Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z))));
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                        for (int z = z0; z <= z1; z++)
                        {
                            if (!_grid.TryGetValue((x, y, z), out var cell))
                                _grid[(x, y, z)] = cell = new List<int>(4);
                            cell.Add(ti);
                        }
            }
            for (int i = 0; i < Points.Count; i++)
            {
                var key = Key(Points[i].P);
                if (!_siteGrid.TryGetValue(key, out var cell))
                    _siteGrid[key] = cell = new List<int>(2);
                cell.Add(i);
            }

            // The board's edges, half a cell out from the outer sites.
            double half = Cell / 2;
            var v0 = new Vec2(-half, -half);
            var v1 = new Vec2((Cols - 1) * Cell + half, (Math.Max(1, Rows) - 1) * Cell + half);
            Outline = FaceOutline.Rectangle(v0, v1);

            // The board's open boundary edges, for clipping the cells.
            var open = new List<(Vec3, Vec3)>();
            foreach (var t in _tris)
            {
                if (t.OpenAB) open.Add((t.A, t.B));
                if (t.OpenBC) open.Add((t.B, t.C));
                if (t.OpenCA) open.Add((t.C, t.A));
            }

            // Each cell's surround: one site per cell, every centre at the
            // middle of its own cell, cells cut halfway to their neighbours and
            // clipped to the board's edge.
            Outline.Sites = Enumerable.Range(0, Points.Count).Select(k => new OutlineSite
            {
                Centre = Centre(k),
                Spacing = Points[k].Spacing,
                Cell = VoronoiCell(k, open, Math.Max(0, edgeMarginMm))
            }).ToList();
        }

        /// <summary>The site's cell on the board, mm: a square around the site
        /// cut halfway to each nearby site and to the mirror of the board's
        /// open edge, kept marginMm back from it. Null when too little is left.</summary>
        private Vec2[] VoronoiCell(int k, List<(Vec3 A, Vec3 B)> open, double marginMm)
        {
            var site = Points[k];
            double pitch = Math.Max(1e-6, site.Spacing);
            // Sites within 2.6 pitches cut the cell; the cell never reaches
            // past a square of 1.6 pitches or just under half a cell.
            double reach = 2.6 * pitch / 1000;
            double sq = Math.Min(1.6 * pitch, 0.49 * Cell);
            var poly = new List<Vec2>
            {
                new Vec2(-sq, -sq), new Vec2(sq, -sq), new Vec2(sq, sq), new Vec2(-sq, sq)
            };
            void Cut(Vec2 q)
            {
                // Half the squared distance to q: points with p·q below it are nearer the site at
                // the origin than q, which is the half-plane kept.
                double rr = (q.X * q.X + q.Y * q.Y) / 2;
                if (rr < 1e-12 || poly.Count < 3) return;
                var next = new List<Vec2>(poly.Count + 2);
                for (int i = 0; i < poly.Count; i++)
                {
                    var ap = poly[i];
                    var bp = poly[(i + 1) % poly.Count];
                    double f = ap.X * q.X + ap.Y * q.Y - rr;
                    double g = bp.X * q.X + bp.Y * q.Y - rr;
                    if (f <= 0) next.Add(ap);
                    // The edge crosses the bisector; the crossing is found by linear interpolation
                    // of the signed distances.
                    if (f < 0 && g > 0 || f > 0 && g < 0) next.Add(ap + (bp - ap) * (f / (f - g)));
                }
                poly = next;
            }
            Vec2 Local(Vec3 p) => new Vec2(
                (p - site.P).Dot(site.X) * 1000, (p - site.P).Dot(site.Y) * 1000);
            var grid = _siteGrid;
            var (cx, cy, cz) = Key(site.P);
            // The hash ring wide enough to cover the 2.6-pitch reach.
            int keys = (int)Math.Ceiling(reach / _gridCell);
            for (int ox = cx - keys; ox <= cx + keys; ox++)
                for (int oy = cy - keys; oy <= cy + keys; oy++)
                    for (int oz = cz - keys; oz <= cz + keys; oz++)
                    {
                        if (!grid.TryGetValue((ox, oy, oz), out var cell)) continue;
                        foreach (int other in cell)
                        {
                            if (other == k) continue;
                            var s = Points[other];
                            // Sites facing well away, such as those on the far side of a thin
                            // part, are not neighbours.
                            if (s.N.Dot(site.N) < 0.1) continue;
                            if ((Points[other].P - site.P).Length > reach) continue;
                            Cut(Local(Points[other].P));
                        }
                    }

            foreach (var (A, B) in open)
            {
                var d = B - A;
                double u = Math.Max(0.0, Math.Min(1.0, (site.P - A).Dot(d) / Math.Max(1e-30, d.Dot(d))));
                var foot = A + d * u;
                double m = (foot - site.P).Length * 1000;
                if (m > 2.6 * pitch || m <= marginMm + 1e-6) continue;
                // Mirrors the site through a point marginMm in from the edge, so the bisector cut
                // lies at that margin rather than on the edge itself. For m = 3 mm and a 1 mm
                // margin, the mirror lies 4 mm out and the cut falls 2 mm out.
                Cut(Local(site.P + (foot - site.P) * (2 * (m - marginMm) / m)));
            }
            if (poly.Count < 3) return null;
            var c = Centre(k);
            return poly.Select(p => p + c).ToArray();
        }

        private (int, int, int) Key(Vec3 p) => (
            (int)Math.Floor(p.X / _gridCell),
            (int)Math.Floor(p.Y / _gridCell),
            (int)Math.Floor(p.Z / _gridCell));

        public Vec2 Centre(int k) => new Vec2((k % Cols) * Cell, (k / Cols) * Cell);

        /// <summary>The chart whose cell is nearest, and the point's offset from
        /// its centre, mm. -1 for a point off the board.</summary>
        public int ChartAt(Vec2 mm, out Vec2 local)
        {
            // Rounding picks the site whose cell centre is nearest; local then lies within half a
            // cell of it.
            int c = (int)Math.Round(mm.X / Cell);
            int r = (int)Math.Round(mm.Y / Cell);
            local = new Vec2(mm.X - c * Cell, mm.Y - r * Cell);
            int k = r * Cols + c;
            // Checking k against the count also rejects the unfilled end of a short last row.
            return c >= 0 && c < Cols && r >= 0 && k < Points.Count ? k : -1;
        }

        /// <summary>The 3D point a board position lands on, snapped to the face's
        /// surface where it is close enough, else on the mesh.</summary>
        public Vec3? Inverse(Vec2 mm, out int face)
        {
            face = -1;
            int k = ChartAt(mm, out var local);
            if (k < 0) return null;
            var site = Points[k];
            var start = site.P + site.X * (local.X / 1000) + site.Y * (local.Y / 1000);
            // The search reaches one cell across; points that land on an open boundary edge are
            // treated as off the surface.
            if (!Closest(start, site.N, Cell / 1000, out int tri,
                out double wa, out double wb, out double wc, out bool open) || open)
                return null;
            var t = _tris[tri];
            face = t.Face;
            var p = t.A * wa + t.B * wb + t.C * wc;
            if (_snap != null && _snap.Surface(face) != null)
            {
                var snapped = _snap.Snap(face, t.A, t.B, t.C, wa, wb, wc, out double err);
                // The surface snap is used only within 0.5 mm of the mesh point; otherwise the
                // mesh point is returned and counted.
                if (snapped != null && err <= 0.0005) return snapped;
            }
            MeshFallbacks++;
            return p;
        }

        /// <summary>A 3D point's board position, for the mouse.</summary>
        public Vec2? Forward(Vec3 p)
        {
            var (cx, cy, cz) = Key(p);
            int best = -1;
            double bd = double.MaxValue;
            // Only the 27 surrounding hash cells are searched; a point further than that from
            // every site gets no position.
            for (int ox = cx - 1; ox <= cx + 1; ox++)
                for (int oy = cy - 1; oy <= cy + 1; oy++)
                    for (int oz = cz - 1; oz <= cz + 1; oz++)
                    {
                        if (!_siteGrid.TryGetValue((ox, oy, oz), out var cell)) continue;
                        foreach (int k in cell)
                        {
                            double d = (Points[k].P - p).Length;
                            if (d < bd) { bd = d; best = k; }
                        }
                    }
            if (best < 0) return null;
            var site = Points[best];
            var q = new Vec2(
                (p - site.P).Dot(site.X) * 1000, (p - site.P).Dot(site.Y) * 1000);
            // Points outside the chosen site's own square would show on another chart's cell, so
            // they give none.
            if (Math.Abs(q.X) >= Cell / 2 || Math.Abs(q.Y) >= Cell / 2) return null;
            return Centre(best) + q;
        }

        private bool Closest(Vec3 p, Vec3 n, double reach, out int tri,
            out double w0, out double w1, out double w2, out bool open)
        {
            tri = -1;
            w0 = w1 = w2 = 0;
            open = false;
            var (cx, cy, cz) = Key(p);
            double best = reach * reach;
            int keys = (int)Math.Ceiling(reach / _gridCell);
            var seen = new HashSet<int>();
            for (int ring = 0; ring <= keys; ring++)
            {
                for (int x = cx - ring; x <= cx + ring; x++)
                    for (int y = cy - ring; y <= cy + ring; y++)
                        for (int z = cz - ring; z <= cz + ring; z++)
                        {
                            // From ring 1 on, only the shell's outer cells are visited; the inner
                            // ones were searched in earlier rings.
                            if (ring > 0 && Math.Abs(x - cx) < ring && Math.Abs(y - cy) < ring
                                && Math.Abs(z - cz) < ring) continue;
                            if (!_grid.TryGetValue((x, y, z), out var cell)) continue;
                            foreach (int cand in cell)
                            {
                                if (!seen.Add(cand)) continue;
                                var t = _tris[cand];
                                if (t.N.Dot(n) < 0.1) continue;
                                Bary(p, t.A, t.B, t.C, out double a, out double b, out double c);
                                var foot = t.A * a + t.B * b + t.C * c;
                                double d = (foot - p).Dot(foot - p);
                                if (d >= best) continue;
                                best = d; tri = cand; w0 = a; w1 = b; w2 = c;
                                // The nearest foot lies on an edge only one triangle has, that is
                                // past the board's boundary.
                                open = (c < 1e-9 && t.OpenAB) || (a < 1e-9 && t.OpenBC)
                                    || (b < 1e-9 && t.OpenCA);
                            }
                        }
                // Stop once no further ring can hold a nearer triangle.
                if (tri >= 0 && best <= (double)ring * ring * _gridCell * _gridCell) break;
            }
            return tri >= 0;
        }

        /// <summary>
        /// Barycentric weights of the point on triangle abc nearest p, by testing the vertex, edge
        /// and face regions in turn; the weights sum to 1 and are never negative.
        /// </summary>
        private static void Bary(Vec3 p, Vec3 a, Vec3 b, Vec3 c,
            out double wa, out double wb, out double wc)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0) { wa = 1; wb = 0; wc = 0; return; }
            var bp = p - b;
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) { wa = 0; wb = 1; wc = 0; return; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            { double v = d1 / (d1 - d3); wa = 1 - v; wb = v; wc = 0; return; }
            var cp = p - c;
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) { wa = 0; wb = 0; wc = 1; return; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            { double w = d2 / (d2 - d6); wa = 1 - w; wb = 0; wc = w; return; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            { double w = (d4 - d3) / (d4 - d3 + (d5 - d6)); wa = 0; wb = 1 - w; wc = w; return; }
            double den = 1 / (va + vb + vc);
            wb = vb * den; wc = vc * den; wa = 1 - wb - wc;
        }
    }
}
