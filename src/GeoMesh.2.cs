/*
 * Turns a Geo layout into one preview mesh of vertices and triangles and reports counts, timings
 * and the largest height in a Result. Build lays facets out over the mapper's flat outline and
 * caps the per-facet sample count to a budget. It can apply pull directions, then appends sampled
 * facet grids, sketch-network quads with polygon fills for pieces they missed, and native tile
 * faces lifted along surface frames. BuildOnModel instead lays tiles on already-read model cells
 * and projects points through a memo keyed by rounded coordinates. Both stitch points with
 * AddGrid, and native tile faces are triangulated once per detail level and cached per TileFace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools;

/// <summary>
/// Builds the Geo preview as a display mesh.  Every facet is sampled over its own net
/// through GeoBuilder.Samples and raised along the surface normal by its height.
/// </summary>
internal static class GeoMesh
{
    /// <summary>
    /// Facets counts every piece attempted, Shown those that added triangles, and Unplaced those
    /// dropped because a sample grid or surface frame could not be found.
    /// </summary>
    public sealed class Result
    {
        public PreviewMesh Mesh;
        public int Facets, Shown, Unplaced;
        public int SamplesPerFacet, NewPoints;
        public double MaxHeightMm, Seconds, LayoutSeconds;
        public string Note;
    }

    /// <summary>
    /// Acts as the cap on facets × samples² and, for custom tiles, is divided across cells × faces
    /// to get the per-face detail.
    /// </summary>
    public const int DefaultBudget = 200_000;

    public static Result Build(SurfaceMapper mapper, GeoSettings s,
        GeoBuilder.FrameCache frames = null, IList<Face2> pullFaces = null,
        int budget = DefaultBudget, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var r = new Result { Mesh = new PreviewMesh() };

        var outline = mapper.Outline;
        var layout = GeoLayout.Build(s, outline, mapper.ExtentMin, mapper.ExtentMax);
        r.LayoutSeconds = sw.Elapsed.TotalSeconds;
        frames ??= new GeoBuilder.FrameCache(mapper, outline);
        // The frame cache may be shared between calls, so NewPoints is measured as the growth
        // during this call only.
        int pointsBefore = frames.Points;

        // Samples is clamped to 3..17, then lowered until facets × n² fits the budget but never
        // below 3; 1,000 facets at 17 give 289,000, 15 gives 225,000 and 14 gives 196,000, so n =
        // 14.
        int n = Math.Max(3, Math.Min(17, s.Samples));
        while (n > 3 && layout.Facets.Count * (double)n * n > budget) n--;
        r.SamplesPerFacet = n;
        r.Facets = layout.Facets.Count;

        // Without pick faces or pull directions the preview is still built, only unpulled, and the
        // Note says so.
        if (s.PullOn)
        {
            if (pullFaces == null || pullFaces.Count == 0 || s.Pulls == null || s.Pulls.Count == 0)
                r.Note = "pull directions not applied (pick a plane; Full preview applies them)";
            else
            {
                // Network quads are computed here so PullTiles sees them, and the later step
                // reuses the same layout.Quads instead of sketching them again.
                if (layout.Network != null)
                    layout.Quads = layout.SketchQuads(s, preview: false);
                // The fresh GeoResult only receives PullTiles' output and is not kept by this
                // method.
                GeoBuilder.PullTiles(pullFaces, mapper, layout, frames, s, outline, n, new GeoResult());
            }
        }

        double maxH = 0;
        for (int i = 0; i < layout.Facets.Count; i++)
        {
            // Checking cancellation only when the low eight bits are zero means once every 256
            // facets.
            if ((i & 0xff) == 0) ct.ThrowIfCancellationRequested();
            var f = layout.Facets[i];
            // maxH is passed by ref so each sampling call can raise the running maximum; a null
            // result means the facet could not be placed.
            var samples = GeoBuilder.Samples(layout, f, n, frames, s, outline, ref maxH, f.InsideLock);
            if (samples == null) { r.Unplaced++; continue; }
            if (AddGrid(r.Mesh, samples.GetLength(0), samples.GetLength(1),
                    (a, b) => new Vec3(samples[a, b, 0], samples[a, b, 1], samples[a, b, 2])))
                r.Shown++;
        }

        if (layout.Network != null)
        {
            // Reuses the quads from the pull step when present; otherwise they are sketched now.
            var quads = layout.Quads ?? layout.SketchQuads(s, preview: false);
            r.Facets += quads.Quads.Count;
            foreach (var q in quads.Quads)
            {
                ct.ThrowIfCancellationRequested();
                var grid = q.Grid;
                int nu = grid.GetLength(0), nv = grid.GetLength(1);
                var pts = new Vec3?[nu, nv];
                bool ok = true;
                // The break only leaves the inner loop, so the outer loop also tests ok to stop
                // after the first missing frame.
                for (int a = 0; a < nu && ok; a++)
                    for (int b = 0; b < nv; b++)
                    {
                        var fr = frames.Get(grid[a, b]);
                        if (fr == null) { ok = false; break; }
                        double h = layout.SketchHeightOnBoundary(q.Piece, grid[a, b], s, outline);
                        maxH = Math.Max(maxH, Math.Abs(h));
                        // Heights are in millimetres, as MaxHeightMm shows, and dividing by 1000
                        // gives metres, SolidWorks' internal unit, for the offset along the
                        // normal.
                        pts[a, b] = fr.Value.Origin + fr.Value.Normal * (h / 1000.0);
                    }
                if (!ok) { r.Unplaced++; continue; }
                if (AddGrid(r.Mesh, nu, nv, (a, b) => pts[a, b]!.Value))
                    r.Shown++;
            }
            // Fill spacing is a fifth of the crease width, with the width floored at 0.05 and the
            // spacing at 0.1; CreaseWidth 2 gives 0.4, CreaseWidth 0.3 gives 0.06 and so 0.1.
            double step = Math.Max(0.1, Math.Max(0.05, s.CreaseWidth) / 5.0);
            foreach (int pi in layout.SketchPieces)
            {
                // Only pieces the quad net failed on get a polygon fill; covered pieces were drawn
                // above.
                if (!quads.Failed.TryGetValue(pi, out _)) continue;
                ct.ThrowIfCancellationRequested();
                r.Facets++;
                var fill = PolygonFill.Grid(new[] { layout.Network.Pieces[pi].Polygon }, step);
                if (AddFill(r.Mesh, fill, p =>
                    {
                        var fr = frames.Get(p);
                        if (fr == null) return null;
                        double h = layout.SketchHeight(pi, p, s, outline);
                        maxH = Math.Max(maxH, Math.Abs(h));
                        return fr.Value.Origin + fr.Value.Normal * (h / 1000.0);
                    }))
                    r.Shown++;
            }
        }

        if (layout.CustomCells.Count > 0)
        {
            bool solid = s.SolidTiles;
            // The number of drawn faces per cell is taken from the first cell's source: floors
            // count when tiles are solid or floors are built. It feeds both the detail and the
            // Facets estimate for every cell.
            int eachFace = Math.Max(1, layout.CustomCells[0].Source.Faces.Count(tf => solid || !tf.Floor || s.BuildsFloor));
            // Splits the budget across all faces, clamped to 12..100; 200,000 over 500 cells × 4
            // faces gives 100, over 10,000 × 2 gives 10, raised to 12.
            int detail = Math.Max(12, Math.Min(100, budget / Math.Max(1, layout.CustomCells.Count * eachFace)));
            r.Facets += layout.CustomCells.Count * eachFace;
            foreach (var cell in layout.CustomCells)
            {
                ct.ThrowIfCancellationRequested();
                // Solid tiles skip border cells entirely.
                if (solid && cell.Border) continue;
                foreach (var tf in cell.Source.Faces)
                {
                    if (!solid && tf.Floor && !s.BuildsFloor) continue;
                    var mesh = TileMesh(tf, detail);
                    if (mesh == null) continue;
                    // TileMesh indices are local to the tile, so triangles are offset by the
                    // vertex count before this face was added.
                    int b = r.Mesh.VertexCount;
                    bool ok = true;
                    foreach (var p in mesh.Points)
                    {
                        var uv = cell.Map(p);
                        var f = frames.Get(uv);
                        if (f == null) { ok = false; break; }
                        double h = layout.Height(cell, p, uv, s, outline);
                        maxH = Math.Max(maxH, Math.Abs(h));
                        // A tile's own Lift direction, when set, replaces the surface normal as
                        // the offset direction.
                        r.Mesh.Add(f.Value.Origin + (cell.Tile?.Lift ?? f.Value.Normal) * (h / 1000.0));
                    }
                    if (!ok) { r.Unplaced++; continue; }
                    for (int i = 0; i + 2 < mesh.Triangles.Length; i += 3)
                        r.Mesh.Triangle(b + mesh.Triangles[i], b + mesh.Triangles[i + 1], b + mesh.Triangles[i + 2]);
                    r.Shown++;
                }
            }
        }

        // Finish is called once, after every vertex and triangle has been added.
        r.Mesh.Finish();
        r.NewPoints = frames.Points - pointsBefore;
        r.MaxHeightMm = maxH;
        r.Seconds = sw.Elapsed.TotalSeconds;
        return r;
    }

    // ------------------------------------------------------------------
    // Tiles laid on the model's own cells
    // ------------------------------------------------------------------

    public static Result BuildOnModel(GeoResult model, GeoSettings s,
        IList<Face2> pullFaces = null, int budget = DefaultBudget, CancellationToken ct = default)
    {
        // Lays tiles on the model's own cells rather than the flat outline, projecting every point
        // onto the read model faces instead of using a FrameCache.
        var sw = Stopwatch.StartNew();
        var r = new Result { Mesh = new PreviewMesh() };
        var faces = model?.ModelFaces;
        // The null-conditional makes a null model also take this early return, and ModelCells is
        // only read after faces is known to be non-null.
        if (faces == null || model.ModelCells == null)
        {
            r.Note = "On model: the cells are not read yet";
            r.Mesh.Finish();
            return r;
        }
        if (s.Kind != GeoKind.Tiles)
        {
            r.Note = "On model works with Mode = Tiles";
            r.Mesh.Finish();
            return r;
        }

        var layout = GeoLayout.BuildOnModel(s, model.ModelCells, s.ModelUp);
        r.LayoutSeconds = sw.Elapsed.TotalSeconds;
        r.Facets = layout.Facets.Count;
        var project = new SurfaceProjector(faces.Projector.Project);
        // Memoizes projections, including failed ones stored as null, so a point that misses the
        // faces is not projected again.
        var frames = new Dictionary<(long, long, long), SurfaceFrame?>();
        SurfaceFrame? At(Vec3 x)
        {
            // Coordinates are rounded at 1e-10 to form the key, so points differing below that
            // share one frame; 0.12345678901234 becomes 1234567890.
            var k = ((long)Math.Round(x.X * 1e10), (long)Math.Round(x.Y * 1e10), (long)Math.Round(x.Z * 1e10));
            if (frames.TryGetValue(k, out var hit)) return hit;
            SurfaceFrame? frame = project(x, out var origin, out var normal)
                ? new SurfaceFrame { Origin = origin, Normal = normal } : null;
            frames[k] = frame;
            return frame;
        }
        Func<Vec3, Vec3> ontoEdge = faces.OntoEdge;

        int n = Math.Max(3, Math.Min(17, s.Samples));
        while (n > 3 && layout.Facets.Count * (double)n * n > budget) n--;
        r.SamplesPerFacet = n;
        double maxH = 0;

        if (s.PullOn)
        {
            if (pullFaces == null || pullFaces.Count == 0 || s.Pulls == null || s.Pulls.Count == 0)
                r.Note = "pull directions not applied (pick a plane; Full preview applies them)";
            else
            {
                // The shadow planes come from the body of the first pull face only.
                var raw = new ReliefPull(s.Pulls, s.DraftAngle, s.Raise == ReliefRaise.Pull,
                    s.Unfit, PullPlanes.Shadow((Body2)pullFaces[0].GetBody()));
                // Heights sampled while pulling go into this local so they do not affect the
                // reported maximum height.
                double unused = 0;
                // Facets with a non-zero tile height are grouped per tile. Middle is the frame at
                // the first facet's point (0.5, 1), and Lifted and Flat are deferred samplers that
                // run only when GeoPull calls them.
                GeoPull.ApplyCells(layout.Facets.Where(f => f.Tile != null && f.Tile.Height != 0)
                        .GroupBy(f => f.Tile!)
                        .Select(g => new GeoPull.PullCell
                        {
                            Tile = g.Key,
                            Middle = At(g.First().At3(0.5, 1)) is { } at ? (at.Origin, at.Normal) : null,
                            Lifted = g.Select(f => (Func<double[,,]>)(() => layout.SampleOnModel(f, n, At, ontoEdge, s, ref unused))).ToList(),
                            Flat = g.Select(f => (Func<double[,,]>)(() =>
                            {
                                // Flat sampling zeroes the tile's PullFactor for one call and
                                // restores it in finally, so the tile is unchanged even if
                                // sampling throws.
                                double h = f.Tile!.PullFactor;
                                f.Tile.PullFactor = 0;
                                try { return layout.SampleOnModel(f, n, At, ontoEdge, s, ref unused); }
                                finally { f.Tile.PullFactor = h; }
                            })).ToList()
                        }).ToList(),
                    raw, raw.AlongPull);
            }
        }

        for (int i = 0; i < layout.Facets.Count; i++)
        {
            if ((i & 0xff) == 0) ct.ThrowIfCancellationRequested();
            var f = layout.Facets[i];
            // Facets with a ready polygon are fan-triangulated from their first vertex: five
            // points give (b,b+1,b+2), (b,b+2,b+3), (b,b+3,b+4).
            if (f.Poly is { } poly)
            {
                int b = r.Mesh.VertexCount;
                foreach (var p in poly) r.Mesh.Add(p);
                for (int a = 1; a + 1 < poly.Length; a++)
                    r.Mesh.Triangle(b, b + a, b + a + 1);
                r.Shown++;
                continue;
            }
            var samples = layout.SampleOnModel(f, n, At, ontoEdge, s, ref maxH);
            if (samples == null) { r.Unplaced++; continue; }
            if (AddGrid(r.Mesh, samples.GetLength(0), samples.GetLength(1),
                    (a, b) => new Vec3(samples[a, b, 0], samples[a, b, 1], samples[a, b, 2])))
                r.Shown++;
        }

        r.Mesh.Finish();
        // Counts distinct rounded keys, failed projections included.
        r.NewPoints = frames.Count;
        r.MaxHeightMm = maxH;
        r.Seconds = sw.Elapsed.TotalSeconds;
        return r;
    }

    // ------------------------------------------------------------------
    // Mesh building
    // ------------------------------------------------------------------

    /// <summary>A regular grid stitches into a surface that follows the face's own shape;
    /// a face narrower than one cell has nothing to stitch and shows nothing.</summary>
    private static bool AddGrid(PreviewMesh mesh, int nu, int nv, Func<int, int, Vec3> point)
    {
        // Vertices are added row-major, so grid point (a, c) sits at b + a·nv + c.
        int b = mesh.VertexCount;
        int before = mesh.TriangleCount;
        for (int a = 0; a < nu; a++)
            for (int c = 0; c < nv; c++)
                mesh.Add(point(a, c));
        for (int a = 0; a + 1 < nu; a++)
            for (int c = 0; c + 1 < nv; c++)
            {
                // Each cell becomes two triangles sharing the p0–p2 diagonal, with p1 one row on;
                // for nv = 4, b = 0, a = 1, c = 2 the indices are 6, 10, 11 and 7.
                int p0 = b + a * nv + c, p1 = p0 + nv, p2 = p1 + 1, p3 = p0 + 1;
                mesh.Triangle(p0, p1, p2);
                mesh.Triangle(p0, p2, p3);
            }
        // With nu or nv below 2 no triangle is made and the result is false.
        return mesh.TriangleCount > before;
    }

    /// <summary>Pieces the quad net could not cover land here. <paramref name="place"/>
    /// moves a flat point onto the real surface and reports whether it found one.</summary>
    private static bool AddFill(PreviewMesh mesh, PolygonFill.Result fill, Func<Vec2, Vec3?> place)
    {
        // Every point is placed before any is added, so a point with no surface leaves the mesh
        // unchanged.
        if (fill.TriangleCount == 0) return false;
        var pts = new Vec3[fill.Points.Count];
        for (int i = 0; i < pts.Length; i++)
        {
            var p = place(fill.Points[i]);
            if (p == null) return false;
            pts[i] = p.Value;
        }
        int b = mesh.VertexCount;
        foreach (var p in pts) mesh.Add(p);
        for (int i = 0; i + 2 < fill.Triangles.Count; i += 3)
            mesh.Triangle(b + fill.Triangles[i], b + fill.Triangles[i + 1], b + fill.Triangles[i + 2]);
        return true;
    }

    // ------------------------------------------------------------------
    // Native model tiles
    // ------------------------------------------------------------------

    private sealed class TileTris
    {
        public Vec3[] Points;
        public int[] Triangles;
    }

    /// <summary>
    /// The weak table ties each face's cache to the TileFace's lifetime; the inner dictionary is
    /// keyed by detail and also stores null results.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TileFace, Dictionary<int, TileTris>> TileCache = new();

    private static TileTris TileMesh(TileFace tf, int detail)
    {
        var cached = TileCache.GetOrCreateValue(tf);
        if (cached.TryGetValue(detail, out var hit)) return hit;
        TileTris result = null;
        // A face needs at least a 2×2 sample grid and one loop; otherwise null is cached for this
        // detail.
        if (tf.Nu >= 2 && tf.Nv >= 2 && tf.Loops.Count > 0)
        {
            bool whole = tf.Loops.Count == 1 && WholeRectangle(tf);
            if (whole)
            {
                // The stride keeps about detail grid cells: a 40×40 grid at detail 100 gives √16 =
                // 4, so Steps gives 0, 4, …, 36, 39, which is 11 rows and 121 points.
                int every = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(tf.Nu * (double)tf.Nv / detail)));
                var us = Steps(tf.Nu, every);
                var vs = Steps(tf.Nv, every);
                var points = new List<Vec3>();
                var index = new List<int>();
                foreach (int a in us)
                    foreach (int c in vs) points.Add(tf.At(a, c));
                for (int i = 0; i + 1 < us.Count; i++)
                    for (int v = 0; v + 1 < vs.Count; v++)
                    {
                        int p0 = i * vs.Count + v, p1 = p0 + vs.Count, p2 = p1 + 1, p3 = p0 + 1;
                        index.AddRange(new[] { p0, p1, p2, p0, p2, p3 });
                    }
                result = new TileTris { Points = points.ToArray(), Triangles = index.ToArray() };
            }
            else
            {
                // Trimmed faces are flattened onto a fitted plane, filled there, then mapped back
                // onto the sampled surface.
                var plane = new FacePlane(tf);
                // Each loop is the concatenation of its edges' points in plane coordinates, and
                // loops with fewer than three points are dropped.
                var loops = tf.Loops.Select(l => (IList<Vec2>)l.Edges.SelectMany(e =>
                    Enumerable.Range(0, e.Count).Select(k => plane.In(e[k]))).ToList())
                    .Where(l => l.Count >= 3).ToList();
                if (loops.Count > 0)
                {
                    double xMin = loops.Min(l => l.Min(p => p.X)), xMax = loops.Max(l => l.Max(p => p.X));
                    double yMin = loops.Min(l => l.Min(p => p.Y)), yMax = loops.Max(l => l.Max(p => p.Y));
                    // The cell size is chosen so bounding area / cell² ≈ detail, e.g. a 10 × 10
                    // box at detail 100 gives cell 1; both area and cell have small floors.
                    double cell = Math.Max(1e-3, Math.Sqrt(Math.Max(1e-9, (xMax - xMin) * (yMax - yMin)) / detail));
                    var fill = PolygonFill.Grid(loops, cell);
                    result = new TileTris
                    {
                        Points = fill.Points.Select(plane.Onto).ToArray(),
                        Triangles = fill.Triangles.ToArray()
                    };
                }
            }
        }
        cached[detail] = result;
        return result;
    }

    /// <summary>
    /// Returns 0, every, 2·every, … below n − 1, then always appends n − 1 so the last row is kept;
    /// n = 1 gives just [0].
    /// </summary>
    private static List<int> Steps(int n, int every)
    {
        var r = new List<int>();
        for (int i = 0; i < n - 1; i += every) r.Add(i);
        r.Add(n - 1);
        return r;
    }

    /// <summary>A single loop that passes through all four grid corners covers the whole grid.</summary>
    private static bool WholeRectangle(TileFace tf)
    {
        var corners = new[] { tf.At(0, 0), tf.At(tf.Nu - 1, 0), tf.At(tf.Nu - 1, tf.Nv - 1), tf.At(0, tf.Nv - 1) };
        var boundary = tf.Loops[0].Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k])).ToList();
        // A corner counts as touched when some boundary point lies within 0.01 of it.
        return corners.All(c => boundary.Any(p => (p - c).Length < 1e-2));
    }

    /// <summary>
    /// The tile's own carrying plane: loops are flattened onto it, and filled points are
    /// mapped back through the sampled grid.
    /// </summary>
    private sealed class FacePlane
    {
        private readonly TileFace _tf;
        private readonly Vec3 _c, _e1, _e2;
        /// <summary>
        /// Grid points in plane coordinates, stored with the same j·Nu + i layout as the
        /// constructor's array.
        /// </summary>
        private readonly Vec2[] _g;

        public FacePlane(TileFace tf)
        {
            _tf = tf;
            var pts = new Vec3[tf.Nu * tf.Nv];
            for (int i = 0; i < tf.Nu; i++)
                for (int j = 0; j < tf.Nv; j++)
                    pts[j * tf.Nu + i] = tf.At(i, j);
            _c = new Vec3(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            // Accumulates the unnormalized scatter matrix of the points about the centroid; Mul
            // applies it to a vector.
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (var p in pts)
            {
                var d = p - _c;
                xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z;
                yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z;
            }
            Vec3 Mul(Vec3 v) => new(xx * v.X + xy * v.Y + xz * v.Z, xy * v.X + yy * v.Y + yz * v.Z,
                xz * v.X + yz * v.Y + zz * v.Z);
            // Power iteration converges toward the direction of greatest spread. When away is
            // given, that direction is projected out before and after each multiply, yielding the
            // next-largest axis; it stops after 60 steps or when the product vanishes.
            Vec3 Power(Vec3 start, Vec3? away)
            {
                var v = start;
                for (int k = 0; k < 60; k++)
                {
                    if (away != null) v -= away.Value * v.Dot(away.Value);
                    var m = Mul(v);
                    if (away != null) m -= away.Value * m.Dot(away.Value);
                    if (m.Length < 1e-15) break;
                    v = m.Normalized();
                }
                return v.Normalized();
            }
            // Fixed start vectors keep the axes repeatable. The plane spans the two directions of
            // largest spread, so e1 and e2 are orthonormal.
            _e1 = Power(new Vec3(1, 0.3, 0.1).Normalized(), null);
            _e2 = Power(new Vec3(0.2, 1, 0.3).Normalized(), _e1);
            _g = pts.Select(In).ToArray();
        }

        public Vec2 In(Vec3 p) { var d = p - _c; return new Vec2(d.Dot(_e1), d.Dot(_e2)); }

        /// <summary>
        /// Scans every grid cell, split into two triangles in plane coordinates, and returns the
        /// barycentric blend of the 3D corners of the first triangle containing p. If none does, it
        /// returns the grid point nearest p in the plane, or the centroid if there are no cells.
        /// </summary>
        public Vec3 Onto(Vec2 p)
        {
            double bestDistance = double.MaxValue;
            var best = _c;
            int nu = _tf.Nu;
            for (int i = 0; i + 1 < _tf.Nu; i++)
                for (int j = 0; j + 1 < _tf.Nv; j++)
                {
                    // q1 is the next i, q3 the next j and q2 both, matching the j·Nu + i layout of
                    // _g.
                    int q0 = j * nu + i, q1 = q0 + 1, q2 = q0 + nu + 1, q3 = q0 + nu;
                    if (Bary(p, _g[q0], _g[q1], _g[q2], out var a, out var b, out var c))
                        return _tf.At(i, j) * a + _tf.At(i + 1, j) * b + _tf.At(i + 1, j + 1) * c;
                    if (Bary(p, _g[q0], _g[q2], _g[q3], out a, out b, out c))
                        return _tf.At(i, j) * a + _tf.At(i + 1, j + 1) * b + _tf.At(i, j + 1) * c;
                    foreach (var (q, ci, cj) in new[] { (q0, i, j), (q1, i + 1, j), (q2, i + 1, j + 1), (q3, i, j + 1) })
                    {
                        double d = (_g[q] - p).Length;
                        if (d < bestDistance) { bestDistance = d; best = _tf.At(ci, cj); }
                    }
                }
            return best;
        }

        private static bool Bary(Vec2 p, Vec2 a, Vec2 b, Vec2 c, out double l1, out double l2, out double l3)
        {
            l1 = l2 = l3 = 0;
            // d is twice the signed triangle area; near zero the triangle is degenerate and no
            // weights are returned.
            double d = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            if (Math.Abs(d) < 1e-18) return false;
            l1 = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / d;
            l2 = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / d;
            l3 = 1 - l1 - l2;
            // Small negative weights are accepted so points on shared edges still land in a
            // triangle.
            return l1 >= -1e-9 && l2 >= -1e-9 && l3 >= -1e-9;
        }
    }
}
