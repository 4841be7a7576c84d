/*
 * Builds a preview triangle mesh of relief cells, either over the flat layout of a mapped surface
 * (Build) or directly on a model's cells (BuildOnModel), and reports what was shown, skipped and
 * how long it took. Build lays out facets from the mapper's outline, can pull tiles and drop
 * tightly bent facets, then samples each facet, crease quad, failed sketch piece and custom tile
 * face into one mesh through a frame cache that the caller may share across calls. BuildOnModel
 * instead projects points through a local dictionary keyed on rounded coordinates. Every piece
 * enters the mesh through AddGrid, AddFill or a cached tile triangulation, and Finish is called
 * once before a result is returned. A single running maximum height is shared by reference and
 * through lambdas across all stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools {
    internal static class GeoMesh {
        /// <summary>
        /// Facets counts every piece attempted, including crease quads, failed sketch pieces and
        /// custom cell faces. Shown counts pieces that added triangles, Unplaced those where a
        /// point had no surface frame. Heights are in millimetres and are divided by 1000 when
        /// added to positions.
        /// </summary>
        public sealed class Result {
            public PreviewMesh Mesh;
            public int Facets;
            public int Shown;
            public int Unplaced;
            public int SamplesPerFacet;
            public int NewPoints;
            public double MaxHeightMm;
            public double Seconds;
            public double LayoutSeconds;
            public string Note;
        }

        /// <summary>
        /// Rough cap on total samples: the per-facet sample count shrinks until facets × samples²
        /// fits, e.g. 1000 facets at 17 give 289000, and the count stops at 14, where the total is
        /// 196000.
        /// </summary>
        public const int DefaultBudget = 200000;

        public static Result Build(SurfaceMapper mapper, GeoSettings s,
                                   GeoBuilder.FrameCache frames = null, IList<Face2> pullFaces = null, int budget = DefaultBudget,
                                   CancellationToken ct = default(CancellationToken)) {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = new Result { Mesh = new PreviewMesh() };
            var outline = mapper.Outline;
            // LayoutSeconds is read right after this call, before any frame cache is created, so
            // it times the layout alone.
            var layout = GeoLayout.Build(s, outline, mapper.ExtentMin, mapper.ExtentMax, true);
            r.LayoutSeconds = sw.Elapsed.TotalSeconds;
            if (frames == null) {
                frames = new GeoBuilder.FrameCache(mapper, outline);
            }
            // A cache passed in may already hold points, so only growth past this count is
            // reported as NewPoints.
            int frameStart = frames.Points;
            int spf = Math.Max(3, Math.Min(17, s.Samples));
            // The product is taken in double so that a large facet count cannot overflow int; the
            // count never drops below 3 even if the budget is still exceeded.
            while (spf > 3 && (double)layout.Facets.Count * spf * spf > budget) {
                spf--;
            }
            r.SamplesPerFacet = spf;
            r.Facets = layout.Facets.Count;
            if (s.PullOn) {
                if (pullFaces == null || pullFaces.Count == 0 || s.Pulls == null || s.Pulls.Count == 0) {
                    r.Note = "pull directions not applied (pick a plane; Full preview applies them)";
                } else {
                    // Quads sketched here are stored on the layout so the crease pass below reuses
                    // the pulled ones instead of sketching again; the pull writes into a throwaway
                    // GeoResult.
                    if (layout.Network != null) {
                        layout.Quads = layout.SketchQuads(s, false);
                    }
                    GeoBuilder.PullTiles(pullFaces, mapper, layout, frames, s, outline, spf, new GeoResult());
                }
            }

            // Facets are removed from the layout here, so the facet count is taken again; paperR
            // comes back as the smallest radius found.
            int left = layout.LeaveTightBendsOut(p => frames.Get(p), out double paperR, null);
            if (left > 0) {
                r.Facets = layout.Facets.Count;
                // Appended after any pull note with a "; " separator; invariant formatting keeps a
                // dot as the decimal mark whatever the culture.
                r.Note = (r.Note != null ? r.Note + "; " : "") + FormattableString.Invariant(
                    $"{left} cell(s) left out: the faces bend tighter than their height there (radius down to {paperR:0.##} mm)");
            }

            double maxH = 0;
            for (int fi = 0; fi < layout.Facets.Count; fi++) {
                // Cancellation is checked only when fi is a multiple of 256, i.e. at facets 0,
                // 256, 512 and so on.
                if ((fi & 255) == 0) {
                    ct.ThrowIfCancellationRequested();
                }
                GeoFacet f = layout.Facets[fi];
                // A null grid means the facet could not be placed; otherwise it is indexed [i, j,
                // xyz].
                double[,,] g = GeoBuilder.Samples(layout, f, spf, frames, s, ref maxH, f.FlatCentre);
                if (g == null) {
                    r.Unplaced++;
                } else if (AddGrid(r.Mesh, g.GetLength(0), g.GetLength(1), (i, j) => new Vec3(g[i, j, 0], g[i, j, 1], g[i, j, 2]))) {
                    r.Shown++;
                }
            }
            if (layout.Network != null) {
                // Falls back to a fresh sketch when no pull stored quads above.
                CreaseQuads q = layout.Quads ?? layout.SketchQuads(s, false);
                r.Facets += q.Quads.Count;
                foreach (CreaseQuad qd in q.Quads) {
                    ct.ThrowIfCancellationRequested();
                    Vec2[,] g = qd.Grid;
                    int gu = g.GetLength(0), gv = g.GetLength(1);
                    var pts = new Vec3?[gu, gv];
                    bool ok = true;
                    // The ok test in the outer condition ends the row loop after the inner break.
                    for (int t = 0; t < gu && ok; t++) {
                        for (int w = 0; w < gv; w++) {
                            SurfaceFrame? fr = frames.Get(g[t, w]);
                            if (fr == null) {
                                ok = false;
                                break;
                            }
                            // Each sample is raised along the surface normal by its height on the
                            // piece's boundary, converted from mm.
                            double hm = layout.SketchHeightOnBoundary(qd.Piece, g[t, w], s);
                            maxH = Math.Max(maxH, Math.Abs(hm));
                            pts[t, w] = fr.Value.Origin + fr.Value.Normal * (hm / 1000d);
                        }
                    }
                    // Nothing has been added to the mesh yet, so a quad with any unplaced sample
                    // leaves no vertices behind.
                    if (!ok) {
                        r.Unplaced++;
                        continue;
                    }
                    if (AddGrid(r.Mesh, gu, gv, (t, w) => pts[t, w].Value)) {
                        r.Shown++;
                    }
                    // Bit k of the mask marks side k: 0 is column 0, 1 is row gu-1, 2 is column
                    // gv-1, 3 is row 0. With CutOnEdge set no walls are built.
                    int cutsides = s.CutOnEdge ? 0 : layout.QuadCutSides(qd);
                    for (int side = 0; side < 4; side++) {
                        if ((cutsides & (1 << side)) != 0) {
                            // Each wall is a strip two points wide along that side; even sides run
                            // over gu points and odd sides over gv.
                            AddGrid(r.Mesh, side % 2 == 0 ? gu : gv, 2, (k, j) => {
                                (int i, int v) = side == 0 ? (k, 0)
                                                   : side == 1 ? (gu - 1, k)
                                                   : side == 2 ? (k, gv - 1) : (0, k);
                                // j = 0 is the bare surface point and j = 1 the raised one, so the
                                // strip spans the relief height along the cut side.
                                return j == 1 ? pts[i, v].Value : frames.Get(g[i, v]).Value.Origin;
                            });
                        }
                    }
                }
                // Fill cell is a fifth of the crease width, at least 0.1; e.g. width 2 gives 0.4,
                // width 0.3 gives 0.06 and so 0.1.
                double panelCell = Math.Max(0.1, Math.Max(0.05, s.CreaseWidth) / 5);
                foreach (int pi in layout.SketchPieces) {
                    // Only pieces whose quad sketch failed are filled as polygons; the rest are
                    // already covered by quads.
                    if (!q.Failed.ContainsKey(pi)) {
                        continue;
                    }
                    ct.ThrowIfCancellationRequested();
                    r.Facets++;
                    PolygonFill.Result fill = PolygonFill.Grid(new[] { layout.Network.Pieces[pi].Polygon }, panelCell);
                    // AddFill places every point before adding any, so a piece with one unplaced
                    // point adds nothing to the mesh.
                    if (AddFill(r.Mesh, fill, m => {
                        SurfaceFrame? fr = frames.Get(m);
                        if (fr == null) {
                            return null;
                        }
                        double hm = layout.SketchHeight(pi, m, s);
                        maxH = Math.Max(maxH, Math.Abs(hm));
                        return fr.Value.Origin + fr.Value.Normal * (hm / 1000d);
                    })) {
                        r.Shown++;
                    }
                }
            }

            if (layout.CustomCells.Count > 0) {
                bool solid = s.SolidTiles;
                // The per-cell face count is taken from the first cell's source and applied to all
                // cells; a face counts when tiles are solid, it is not a floor, or floors are
                // built.
                int perCell = Math.Max(1, layout.CustomCells[0].Source.Faces.Count(tf => solid || !tf.Floor || s.BuildsFloor));
                // Detail shares the budget across all cell faces, clamped to 12..100; e.g. 500
                // cells × 4 faces give 100, while 10000 cells × 4 give 5 and so 12.
                int detail = Math.Max(12, Math.Min(100, budget / Math.Max(1, layout.CustomCells.Count * perCell)));
                r.Facets += layout.CustomCells.Count * perCell;
                foreach (GeoCustomCell cc in layout.CustomCells) {
                    ct.ThrowIfCancellationRequested();
                    // Border cells are skipped when tiles are solid.
                    if (solid && cc.Border) {
                        continue;
                    }
                    for (int fi = 0; fi < cc.Source.Faces.Count; fi++) {
                        TileFace tf = cc.Source.Faces[fi];
                        if (solid || !tf.Floor || s.BuildsFloor) {
                            // A cut cell keeps per-face parts; an empty list means nothing of that
                            // face remains, while null (uncut) means the whole face is used.
                            List<TileCutPart> parts = cc.Cut ? cc.Parts[fi] : null;
                            if (parts == null || parts.Count > 0) {
                                TileTris tt = TileMesh(tf, detail);
                                if (tt != null) {
                                    // Triangle indices from the cached triangulation are local, so
                                    // they are shifted by the vertex count at this point.
                                    int vertex0 = r.Mesh.VertexCount;
                                    bool ok = true;
                                    // Maps a tile-local point into surface coordinates, raises it
                                    // by its height in mm along the tile's lift or else the
                                    // surface normal, and clears ok when no frame exists.
                                    Func<Vec3, Vec3> place = point => {
                                        Vec2 m = cc.Map(point);
                                        SurfaceFrame? fr = frames.Get(m);
                                        if (fr == null) {
                                            ok = false;
                                            return default(Vec3);
                                        }
                                        double h = layout.Height(cc, point, m, s, outline);
                                        maxH = Math.Max(maxH, Math.Abs(h));
                                        return fr.Value.Origin + (cc.Tile?.Lift ?? fr.Value.Normal) * (h / 1000d);
                                    };
                                    foreach (Vec3 tp in tt.Points) {
                                        Vec3 placed = place(tp);
                                        // Vertices added before a failure stay in the mesh, but no
                                        // triangles refer to them.
                                        if (!ok) {
                                            break;
                                        }
                                        r.Mesh.Add(placed);
                                    }
                                    if (!ok) {
                                        r.Unplaced++;
                                    } else {
                                        for (int t = 0; t + 2 < tt.Triangles.Length; t += 3) {
                                            if (parts != null) {         // A part on another cell's footprint belongs to that cell
                                                // The decision uses the triangle's centroid with Z
                                                // dropped, mapped the same way as the points.
                                                Vec3 c = (tt.Points[tt.Triangles[t]] + tt.Points[tt.Triangles[t + 1]] + tt.Points[tt.Triangles[t + 2]]) * (1.0 / 3.0);
                                                if (!layout.InsideCut(cc.Map(new Vec3(c.X, c.Y, 0)))) {
                                                    continue;
                                                }
                                            }
                                            r.Mesh.Triangle(vertex0 + tt.Triangles[t], vertex0 + tt.Triangles[t + 1], vertex0 + tt.Triangles[t + 2]);
                                        }
                                        // Each cut edge gets a wall strip between its point at z =
                                        // 0 and the point itself, both placed by the same mapping.
                                        if (parts != null && !s.CutOnEdge) {
                                            foreach (TileCutPart p in parts) {
                                                foreach (int ei in p.CutEdges) {
                                                    TileEdge edge = p.Outer.Edges[ei];
                                                    var wall = new Vec3[edge.Count, 2];
                                                    for (int k = 0; k < edge.Count && ok; k++) {
                                                        Vec3 v = edge[k];
                                                        wall[k, 0] = place(new Vec3(v.X, v.Y, 0));
                                                        wall[k, 1] = place(v);
                                                    }
                                                    if (ok) {
                                                        AddGrid(r.Mesh, edge.Count, 2, (k, j) => wall[k, j]);
                                                    }
                                                }
                                            }
                                        }
                                        // Counted per face once its points and walls are placed,
                                        // even if every triangle fell outside the cut.
                                        if (ok) {
                                            r.Shown++;
                                        } else {
                                            r.Unplaced++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            r.Mesh.Finish();

            // Only points added to the frame cache during this call count.
            r.NewPoints = frames.Points - frameStart;
            r.MaxHeightMm = maxH;
            r.Seconds = sw.Elapsed.TotalSeconds;
            return r;
        }

        public static Result BuildOnModel(GeoResult model, GeoSettings s, IList<Face2> pullFaces = null,
                                          int budget = DefaultBudget, CancellationToken ct = default(CancellationToken)) {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = new Result { Mesh = new PreviewMesh() };
            ModelFaces mf = model?.ModelFaces;
            // Returns an empty but finished mesh so callers can always use the result.
            if (mf == null || model.ModelCells == null) {
                r.Note = "On model: the cells are not read yet";
                r.Mesh.Finish();
                return r;
            }
            if (s.Kind != GeoKind.Tiles) {
                r.Note = "On model works with Mode = Tiles";
                r.Mesh.Finish();
                return r;
            }

            GeoLayout layout = GeoLayout.BuildOnModel(s, model.ModelCells, s.ModelUp, model.ModelLattice);
            r.LayoutSeconds = sw.Elapsed.TotalSeconds;
            r.Facets = layout.Facets.Count;
            var project = new SurfaceProjector(mf.Projector.Project);
            // Memoises projections, including failures stored as null, so repeated points are
            // projected once.
            var frames = new Dictionary<ValueTuple<long, long, long>, SurfaceFrame?>();
            Func<Vec3, Vec3> ontoEdge = mf.OntoEdge;
            Func<Vec3, SurfaceFrame?> frame = x => {
                // Keys round coordinates to 1e-10 units, e.g. 0.0123456789012 gives 123456789, so
                // points closer than that share an entry.
                var key = ((long)Math.Round(x.X * 1e10), (long)Math.Round(x.Y * 1e10), (long)Math.Round(x.Z * 1e10));
                if (frames.TryGetValue(key, out SurfaceFrame? hit)) {
                    return hit;
                }
                SurfaceFrame? fr = project(x, out Vec3 origin, out Vec3 normal)
                    ? new SurfaceFrame { Origin = origin, Normal = normal }
                    : (SurfaceFrame?)null;
                frames[key] = fr;
                return fr;
            };

            // Same budget rule as in Build.
            int n = Math.Max(3, Math.Min(17, s.Samples));
            while (n > 3 && (double)layout.Facets.Count * n * n > budget) {
                n--;
            }
            r.SamplesPerFacet = n;
            double maxH = 0;
            if (s.PullOn) {
                if (pullFaces == null || pullFaces.Count == 0 || s.Pulls == null || s.Pulls.Count == 0) {
                    r.Note = "pull directions not applied (pick a plane; Full preview applies them)";
                } else {
                    var pull = new ReliefPull(s.Pulls, s.DraftAngle, s.Raise == ReliefRaise.Pull, s.Unfit, PullPlanes.Shadow((Body2)pullFaces[0].GetBody()));
                    // Heights sampled while pulling go into this throwaway value, so maxH only
                    // reflects the final pass.
                    double unused = 0;
                    // Only tiles with a non-zero height are pulled, with one entry per tile
                    // holding all of its facets.
                    GeoPull.ApplyCells(layout.Facets.Where(f => f.Tile != null && f.Tile.Height != 0)
                            .GroupBy(f => f.Tile).Select(g => {
                                SurfaceFrame? middle = frame(g.First().At3(0.5, 1));
                                return new GeoPull.PullCell {
                                    Tile = g.Key,
                                    Middle = middle == null ? null : ((Vec3, Vec3)?)(middle.Value.Origin, middle.Value.Normal),
                                    Lifted = g.Select<GeoFacet, Func<double[,,]>>(f => () => layout.SampleOnModel(f, n, frame, ontoEdge, s, ref unused)).ToList(),
                                    Flat = g.Select<GeoFacet, Func<double[,,]>>(f => {
                                        return () => {                  //Factor zero clears the shape's own height
                                            // The tile is changed during the call and restored in
                                            // finally, even if sampling throws, so later samples
                                            // read the original factor.
                                            double a = f.Tile.PullFactor;
                                            f.Tile.PullFactor = 0;
                                            try {
                                                return layout.SampleOnModel(f, n, frame, ontoEdge, s, ref unused);
                                            } finally {
                                                f.Tile.PullFactor = a;
                                            }
                                        };
                                    }).ToList()
                                };
                            }).ToList(), pull, pull.AlongPull);
                }
            }
            for (int fi = 0; fi < layout.Facets.Count; fi++) {
                if ((fi & 255) == 0) {
                    ct.ThrowIfCancellationRequested();
                }
                Vec3[] poly = layout.Facets[fi].Poly;
                if (poly != null) {                    //A flat polygon facet: its own corners, no resample needed
                    int v0 = r.Mesh.VertexCount;
                    foreach (Vec3 p in poly) {
                        r.Mesh.Add(p);
                    }
                    // Fan from the first corner: a polygon of n corners gives n - 2 triangles.
                    for (int k = 1; k + 1 < poly.Length; k++) {
                        r.Mesh.Triangle(v0, v0 + k, v0 + k + 1);
                    }
                    r.Shown++;
                    continue;
                }
                double[,,] g = layout.SampleOnModel(layout.Facets[fi], n, frame, ontoEdge, s, ref maxH);
                if (g == null) {
                    r.Unplaced++;
                } else if (AddGrid(r.Mesh, g.GetLength(0), g.GetLength(1), (i, j) => new Vec3(g[i, j, 0], g[i, j, 1], g[i, j, 2]))) {
                    r.Shown++;
                }
            }
            r.Mesh.Finish();
            // Counts every distinct rounded point projected, failed ones included.
            r.NewPoints = frames.Count;
            r.MaxHeightMm = maxH;
            r.Seconds = sw.Elapsed.TotalSeconds;
            return r;
        }

        // Triangles of a tile face: a thinned-out grid when its single loop is the whole rectangle,
        // otherwise its loops filled in the face's plane and put back onto the face
        static TileTris TileMesh(TileFace tf, int detail) {
            // A null triangulation is cached too, so a face that cannot be meshed returns null at
            // once on later calls.
            var byDetail = TileCache.GetOrCreateValue(tf);
            if (byDetail.TryGetValue(detail, out TileTris hit)) {
                return hit;
            }
            TileTris tris = null;
            // A face needs at least a 2 × 2 grid and one loop to be meshed.
            if (tf.Nu >= 2 && tf.Nv >= 2 && tf.Loops.Count > 0) {
                if (tf.Loops.Count == 1 && WholeRectangle(tf)) {
                    // Stride chosen so about detail grid points remain; e.g. a 40 × 40 grid at
                    // detail 100 gives stride 4, 11 indices per side and 121 points.
                    int every = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((double)tf.Nu * tf.Nv / detail)));
                    List<int> iu = Steps(tf.Nu, every), iv = Steps(tf.Nv, every);
                    var pts = new List<Vec3>();
                    var tris2 = new List<int>();
                    foreach (int u in iu) {
                        foreach (int v in iv) {
                            pts.Add(tf.At(u, v));
                        }
                    }
                    for (int a = 0; a + 1 < iu.Count; a++) {
                        for (int b = 0; b + 1 < iv.Count; b++) {
                            // Points are stored row by row with iv.Count per row; each cell is
                            // split along its p00–p11 diagonal.
                            int p00 = a * iv.Count + b, p10 = p00 + iv.Count, p11 = p10 + 1, p01 = p00 + 1;
                            tris2.AddRange(new[] { p00, p10, p11, p00, p11, p01 });
                        }
                    }
                    tris = new TileTris { Points = pts.ToArray(), Triangles = tris2.ToArray() };
                } else {
                    var plane = new FacePlane(tf);
                    // Each loop's edge points are chained and taken into plane coordinates; loops
                    // with fewer than three points are dropped.
                    var lists = tf.Loops.Select<TileLoop, IList<Vec2>>(l => l.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => plane.In(e[k]))).ToList())
                        .Where(l => l.Count >= 3).ToList();
                    if (lists.Count > 0) {
                        double w = lists.Min(l => l.Min(p => p.X)), e2 = lists.Max(l => l.Max(p => p.X));
                        double sv = lists.Min(l => l.Min(p => p.Y)), n2 = lists.Max(l => l.Max(p => p.Y));
                        // Cell size gives about detail cells over the loops' bounding box, e.g. a
                        // 10 × 10 box at detail 100 gives cell 1; both floors keep it positive.
                        double cell = Math.Max(0.001, Math.Sqrt(Math.Max(1e-9, (e2 - w) * (n2 - sv)) / detail));
                        PolygonFill.Result fill = PolygonFill.Grid(lists, cell);
                        // Fill points are put back onto the curved face rather than left in the
                        // plane.
                        tris = new TileTris { Points = fill.Points.Select(plane.Onto).ToArray(), Triangles = fill.Triangles.ToArray() };
                    }
                }
            }
            byDetail[detail] = tris;
            return tris;
        }

        // Every every-th index, always ending on the last one
        static List<int> Steps(int n, int every) {
            // E.g. Steps(10, 4) gives 0, 4, 8, 9 and Steps(9, 4) gives 0, 4, 8, with no duplicate
            // last index; n = 1 gives just 0.
            var steps = new List<int>();
            for (int k = 0; k < n - 1; k += every) {
                steps.Add(k);
            }
            steps.Add(n - 1);
            return steps;
        }

        // True when all four grid corners lie on the outer loop
        static bool WholeRectangle(TileFace tf) {
            // Corners match a boundary point within 0.01 model units; the outer loop is taken to
            // be Loops[0].
            var corners = new[] { tf.At(0, 0), tf.At(tf.Nu - 1, 0), tf.At(tf.Nu - 1, tf.Nv - 1), tf.At(0, tf.Nv - 1) };
            var boundary = tf.Loops[0].Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k])).ToList();
            bool All(Vec3 c) {
                return boundary.Any(p => (p - c).Length < 0.01);
            }
            return corners.All(All);
        }

        // Best-fit plane of a tile face's grid: points go into the plane and back onto the face's grid
        sealed class FacePlane {
            readonly TileFace _tf;
            readonly Vec3 _c, _e1, _e2;
            /// <summary>
            /// Grid points in plane coordinates, indexed j * Nu + i like pts.
            /// </summary>
            readonly Vec2[] _g;

            public FacePlane(TileFace tf) {
                _tf = tf;
                Vec3[] pts = new Vec3[tf.Nu * tf.Nv];
                for (int i = 0; i < tf.Nu; i++) {
                    for (int j = 0; j < tf.Nv; j++) {
                        pts[j * tf.Nu + i] = tf.At(i, j);
                    }
                }
                _c = new Vec3(
                    pts.Average(p => p.X),
                    pts.Average(p => p.Y),
                    pts.Average(p => p.Z));

                // Covariance of the grid
                double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
                foreach (Vec3 p in pts) {
                    Vec3 d = p - _c;
                    xx += d.X * d.X;
                    xy += d.X * d.Y;
                    xz += d.X * d.Z;
                    yy += d.Y * d.Y;
                    yz += d.Y * d.Z;
                    zz += d.Z * d.Z;
                }
                // e1: the surface's first principal direction (power iteration)
                _e1 = Power(new Vec3(1, 0.3, 0.1).Normalized(), null);
                // e2: the remaining one, orthogonal to e1
                _e2 = Power(new Vec3(0.2, 1, 0.3).Normalized(), _e1);
                // Kept so Onto can locate a plane point within the face's grid cells.
                _g = pts.Select(In).ToArray();

                // Runs 60 steps; when the projected product vanishes, e.g. for a face with no
                // spread left outside away, the last direction is kept.
                Vec3 Power(Vec3 start, Vec3? away) {         //Power iteration on the covariance - the greatest eigenvector excluding the direction away
                    Vec3 v = start;
                    for (int i = 0; i < 60; i++) {
                        if (away != null) {
                            // Removing the away part both before and after the multiplication
                            // keeps rounding from drifting back toward e1.
                            v -= away.Value * v.Dot(away.Value);
                        }
                        Vec3 w = new Vec3(xx * v.X + xy * v.Y + xz * v.Z, xy * v.X + yy * v.Y + yz * v.Z, xz * v.X + yz * v.Y + zz * v.Z);
                        if (away != null) {
                            w -= away.Value * w.Dot(away.Value);
                        }
                        if (w.Length < 1e-15) {
                            break;
                        }
                        v = w.Normalized();
                    }
                    return v.Normalized();
                }
            }

            /// <summary>
            /// Coordinates along e1 and e2 relative to the centroid; the distance off the plane is
            /// dropped.
            /// </summary>
            public Vec2 In(Vec3 p) {
                Vec3 d = p - _c;
                return new Vec2(d.Dot(_e1), d.Dot(_e2));
            }

            /// <summary>
            /// Each grid cell is split into triangles (i,j)-(i+1,j)-(i+1,j+1) and
            /// (i,j)-(i+1,j+1)-(i,j+1); the first one containing p blends its 3D grid points,
            /// otherwise the nearest grid point is returned.
            /// </summary>
            public Vec3 Onto(Vec2 p) {
                double nearest = double.MaxValue;
                Vec3 best = _c;
                int nu = _tf.Nu;
                for (int i = 0; i + 1 < _tf.Nu; i++) {
                    for (int j = 0; j + 1 < _tf.Nv; j++) {
                        int k1 = j * nu + i, k2 = k1 + 1, k3 = k1 + nu + 1, k4 = k1 + nu;
                        if (Bary(p, _g[k1], _g[k2], _g[k3], out double a, out double b, out double q)) {
                            return _tf.At(i, j) * a + _tf.At(i + 1, j) * b + _tf.At(i + 1, j + 1) * q;
                        }
                        if (Bary(p, _g[k1], _g[k3], _g[k4], out a, out b, out q)) {
                            return _tf.At(i, j) * a + _tf.At(i + 1, j + 1) * b + _tf.At(i, j + 1) * q;
                        }
                        foreach ((int k, int ni, int nj) in new[] { (k1, i, j), (k2, i + 1, j), (k3, i + 1, j + 1), (k4, i, j + 1) }) {
                            double d = (_g[k] - p).Length;
                            if (d < nearest) {
                                nearest = d;
                                best = _tf.At(ni, nj);
                            }
                        }
                    }
                }
                return best;
            }

            /// <summary>
            /// Barycentric weights of p; a degenerate triangle gives false, and the small negative
            /// tolerance accepts points on an edge.
            /// </summary>
            static bool Bary(Vec2 p, Vec2 a, Vec2 b, Vec2 c, out double l1, out double l2, out double l3) {
                l1 = l2 = l3 = 0;
                double den = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                if (Math.Abs(den) < 1e-18) {
                    return false;
                }
                l1 = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / den;
                l2 = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / den;
                l3 = 1 - l1 - l2;
                return l1 >= -1e-9 && l2 >= -1e-9 && l3 >= -1e-9;
            }
        }
        // A vertex grid of (nu x nv) points; 2 triangles per cell. Returns false when no triangle was added.
        static bool AddGrid(PreviewMesh mesh, int nu, int nv, Func<int, int, Vec3> point) {
            // Vertex (i, j) gets index v0 + i * nv + j; e.g. nu = 3, nv = 2 adds 6 vertices and 4
            // triangles. Vertices are added even when no triangle follows.
            int v0 = mesh.VertexCount;
            int t0 = mesh.TriangleCount;
            for (int i = 0; i < nu; i++) {
                for (int j = 0; j < nv; j++) {
                    mesh.Add(point(i, j));
                }
            }
            for (int i = 0; i + 1 < nu; i++) {
                for (int j = 0; j + 1 < nv; j++) {
                    int a = v0 + i * nv + j, b = a + nv, c = b + 1, d = a + 1;
                    mesh.Triangle(a, b, c);
                    mesh.Triangle(a, c, d);
                }
            }
            return mesh.TriangleCount > t0;
        }

        /// <summary>
        /// Every point is placed before any is added, so one unplaced point leaves the mesh
        /// unchanged.
        /// </summary>
        static bool AddFill(PreviewMesh mesh, PolygonFill.Result fill, Func<Vec2, Vec3?> place) {
            if (fill.TriangleCount == 0) {
                return false;
            }
            var pts = new Vec3[fill.Points.Count];
            for (int i = 0; i < pts.Length; i++) {
                Vec3? p = place(fill.Points[i]);
                if (p == null) {
                    return false;
                }
                pts[i] = p.Value;
            }
            int v0 = mesh.VertexCount;
            foreach (Vec3 p in pts) {
                mesh.Add(p);
            }
            for (int t = 0; t + 2 < fill.Triangles.Count; t += 3) {
                mesh.Triangle(v0 + fill.Triangles[t], v0 + fill.Triangles[t + 1], v0 + fill.Triangles[t + 2]);
            }
            return true;
        }

        // Tile face triangles, cached per face and detail
        static readonly ConditionalWeakTable<TileFace, Dictionary<int, TileTris>> TileCache = new ConditionalWeakTable<TileFace, Dictionary<int, TileTris>>();

        /// <summary>
        /// Points are in the tile face's own coordinates; Triangles holds index triples into
        /// Points.
        /// </summary>
        sealed class TileTris {
            public Vec3[] Points;
            public int[] Triangles;
        }
    }
}
