/*
 * Turns the faces of a source body into wrapped sheets on target faces and can merge wrapped
 * bodies into a solid. Build reads each source face as a B-spline surface sampled into a
 * millimetre grid, plus boundary loops read edge by edge. It then splits, chops and crops those
 * pieces, copies them once per repeat shift, and places every grid and boundary point through a
 * frame field over the target outline. Each piece is trimmed into a sheet, and the sheets are
 * sewn. Edge reading tries the curve's tessellation first and falls back to a careful reading
 * (dense, then slow), which can be cached between BeginEdgeCache and EndEdgeCache. The counters
 * and flags are static and shared by every call; Build resets only PieceStats and PieceSmoothed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Every member is static, so each flag, counter and the cache below is shared by all callers,
    /// and a reading covers every call made since its last reset.
    /// </summary>
    public static class WrapBuilder
    {
        // Reads every edge the careful way instead of from its tessellation.
        internal static bool CarefulEdges;

        // Careful edge readings while a cache is open, keyed by the edge's geometry and the sampling,
        // so an edge read again gives the same points without a second reading. Null outside an operation.
        private static Dictionary<string, List<Vec3>> _edgeCache;
        /// <summary>
        /// Reset by BeginEdgeCache and counted only in EdgePointsCareful, when a cache is open and
        /// the edge gives a key.
        /// </summary>
        internal static int EdgeCacheHits, EdgeCacheMisses;

        // Skips the dense reading in the careful path.
        internal static bool SlowCareful;

        // How often the dense reading of an edge was used, and how often it was refused.
        internal static int DenseReads, DenseRefused;

        // Why the last tessellation gave nothing.
        internal static string TessWhy;

        // Pieces built from a net smoothed where it runs off the target outline.
        internal static int PieceSmoothed;

        // Whether a piece's net is first cut down to its trim points before it is trimmed.
        public static bool TrimCut = true;

        // What each piece ended up as, for anyone reporting a wrap back: did it cut exactly, cut at
        // 0.1 mm, go untrimmed, or had to have its outline reversed; and how long did it take.
        internal static readonly int[] PieceStats = new int[4]; internal static readonly double[] PieceSeconds = new double[3];
        /// <summary>
        /// When not null, Build appends one text line per piece: its plan area, extent, loop and
        /// edge counts, grid size, built area and the trim path it took, or why it failed.
        /// </summary>
        internal static List<string> PieceLog;

        /// <summary>
        /// Returns the sewn bodies, or the unsewn pieces if sewing gave nothing, and writes a
        /// one-line summary to info. report receives a message plus an index and a count (0, 0 for
        /// stage messages). Cancellation is checked once per source face and once per piece. Throws
        /// InvalidOperationException when the source has no faces, a face cannot be read as a
        /// B-spline or has no boundary, or no piece could be wrapped.
        /// </summary>
        public static List<Body2> Build(SldWorks app, IList<Face2> targets, Body2 source, WrapSettings s, out string info,
            Action<string, int, int> report = null, CancellationToken ct = default(CancellationToken))
        {
            var total = Stopwatch.StartNew();
            var clock = Stopwatch.StartNew();
            var times = new List<string>();
            // Each entry records the time since the previous lap, because the clock restarts after
            // every entry; the entries are joined at the end of info.
            void Lap(string what) { times.Add(string.Format("{0} {1:0.0} s", what, clock.Elapsed.TotalSeconds)); clock.Restart(); }

            var modeler = (Modeler)app.GetModeler();

            if (report != null) report("Analysing the target faces", 0, 0);
            var mapper = new SurfaceMapper(app, targets, s.MapperSettings());
            var outline = mapper.Outline;
            // The placement is built from the settings and the target outline; its Shifts give the
            // repeats used below and its Note is added to info.
            var placement = new WrapPlacement(s, outline);
            Lap("target");

            if (report != null) report("Reading the source", 0, 0);
            // A null face array becomes empty, so the check below raises the "no faces" error
            // instead of a null dereference.
            var srcFaces = ((object[])source.GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            if (srcFaces.Count == 0) throw new InvalidOperationException("the source body has no faces.");

            // Read each source face once: its sampled surface and loops into the tile, its B-spline by its grid.
            var tile = new CustomTile();
            // Keyed by the grid array itself, so lookups match by reference: a face finds its
            // surface only through the exact array in its Grid. This is why Crop registers every
            // new grid it makes.
            var surfaces = new Dictionary<double[], NurbsSurface>();
            // Edge sample spacing in millimetres, at least 0.05.
            double sample = Math.Max(0.05, s.EdgeSample);
            foreach (Face2 f in srcFaces)
            {
                ct.ThrowIfCancellationRequested();
                NurbsSurface ns;
                // ReadFace returns the grid in millimetres and hands the B-spline back through ns,
                // which keeps its own metre units.
                TileFace tf = ReadFace(f, s, out ns);
                tile.Faces.Add(tf);
                surfaces[tf.Grid] = ns;
            }
            // Taken before any splitting, so info reports the number of faces read rather than the
            // number of pieces.
            int srcCount = tile.Faces.Count;
            // The widest gap in any loop, measured from each edge's last point to the next edge's
            // first point, wrapping round to the first edge. For example, an edge ending at (10,
            // 0, 0) followed by one starting at (10.002, 0, 0) gives 0.002 mm; anything above
            // 0.001 mm adds a warning to info that quotes it in µm.
            double maxGap = tile.Faces.SelectMany(f => f.Loops).Max(l => l.Edges
                .Select((e, i) => (e[e.Count - 1] - l.Edges[(i + 1) % l.Edges.Count][0]).Length).DefaultIfEmpty(0).Max());
            Lap("read");

            // --- build on the source shape (millimetres), then expand to the targets by the repeat shifts ---
            GeoCustomTile.SplitClosed(tile,
                f => surfaces.TryGetValue(f.Grid, out NurbsSurface ns) ? ns : null,
                p => p * 0.001, m => m * 1000.0, sample);
            // Heights for new cuts are read from each face's own surface.
            GeoCustomTile.SplitHoles(tile,
                (tf, x, y) => surfaces.TryGetValue(tf.Grid, out NurbsSurface ns)
                    ? (double?)(WrapBuilder.HeightAt(ns, new Vec3(x, y, 0) * 0.001) * 1000.0) : null, sample);
            // Heights come from each face's surface: the plan point in mm goes to metres for
            // HeightAt, and the result comes back to mm. The lifted multiply keeps null where
            // HeightAt does not converge.
            int chopped = Chop(tile, (tf, x, y) => surfaces.TryGetValue(tf.Grid, out NurbsSurface ns)
                    ? (double?)(WrapBuilder.HeightAt(ns, new Vec3(x, y, 0) * 0.001) * 1000.0) : null, sample);
            // Runs after all the splits, so each grid is resampled around the loops that piece
            // finally has.
            int cropped = Crop(tile, surfaces, s);
            Lap("split");
            // One copy of every piece per shift, in shift-major order; a piece's place in this
            // list later becomes its label, 1 + index.
            var expanded = new CustomTile();
            // Maps each copied grid array, by reference, back to its source face and shift, so
            // cuts made in the expanded set can read heights from the source surface.
            var sourceOf = new Dictionary<double[], (TileFace face, Vec2 shift)>();
            foreach (Vec2 sh in placement.Shifts)
                foreach (TileFace f in tile.Faces)
                {
                    // Only the grid and edge points are transformed; the grid size and each edge's
                    // Side are copied unchanged.
                    var nf = new TileFace { Nu = f.Nu, Nv = f.Nv, Grid = Transform(f.Grid, placement, sh) };
                    foreach (TileLoop l in f.Loops)
                        nf.Loops.Add(new TileLoop { Edges = l.Edges.Select(e => new TileEdge
                        {
                            Points = Transform(e.Points, placement, sh), Side = e.Side
                        }).ToList() });
                    expanded.Faces.Add(nf);
                    sourceOf[nf.Grid] = (f, sh);
                }
            // Against a periodic target, pieces that reach both ends of the period are cut in its middle.
            if (outline.Period > 0)
            {
                double left = outline.PeriodStart, right = left + outline.Period;
                // A piece counts as spanning the period when its outer loop has a point within
                // 0.001 mm of both the start and the end x.
                bool across(TileFace f) => WrapBuilder.ReachesX(f, left) && WrapBuilder.ReachesX(f, right);
                GeoCustomTile.SplitAcross(expanded, across, left + outline.Period / 2,
                    (tf, x, y) => {
                        // A face whose grid is not in sourceOf, such as one made by an earlier cut
                        // here, gets no height.
                        if (!sourceOf.TryGetValue(tf.Grid, out var src)) return null;
                        // The plan point is taken back into source coordinates for that shift, its
                        // height is read from the source surface, and the placement then gives the
                        // target-side z.
                        var q = placement.Inverse(new Vec3(x, y, 0), src.shift);
                        double? z = surfaces.TryGetValue(src.face.Grid, out NurbsSurface ns)
                            ? WrapBuilder.HeightAt(ns, new Vec3(q.X, q.Y, 0) * 0.001) * 1000.0 : null;
                        return z is double v2 ? (double?)placement.Apply(new Vec3(q.X, q.Y, v2), src.shift).Z : null;
                    }, sample);
            }
            var frames = new GeoBuilder.FrameCache(mapper, outline);
            // The first delegate gives a position from the mapper, falling back to the cached
            // frame's origin where the mapper returns null; the second gives the frame's normal.
            // Both feed the field sampled on s.FrameGrid.
            var field = new FrameField(
                m => { var p = mapper.Map(m); if (p == null) { var fr = frames.Get(m); return fr == null ? null : (Vec3?)fr.Value.Origin; } return p; },
                m => { var fr = frames.Get(m); return fr == null ? null : (Vec3?)fr.Value.Normal; },
                s.FrameGrid, outline.Min, (outline.Min + outline.Max) * 0.5);
            // When a solid source is wrapped as a solid, points at zero height are offset 0.02 mm along
            // the normal; the side follows the height flip.
            double sinkMm = source.GetType() == (int)swBodyType_e.swSolidBody && s.Output == WrapOutput.Solid
                ? (s.FlipHeight ? 0.02 : -0.02) : 0.0;
            // Curves and surfaces created for the pieces are added here and held until the
            // GC.KeepAlive at the end of Build.
            var curves = new List<object>(); // curve objects pinned against the garbage collector
            var bodies = new List<Body2>();
            var failures = new List<string>();
            // PieceSeconds is not cleared here, so its times keep adding up across builds.
            Array.Clear(PieceStats, 0, 4); PieceSmoothed = 0;
            for (int pi = 0; pi < expanded.Faces.Count; pi++)
            {
                ct.ThrowIfCancellationRequested();
                if (report != null) report("Wrapping faces", pi, expanded.Faces.Count);
                // Snapshots taken before the piece so the log can tell which counter the piece
                // moved, and so which trim path it took.
                var st0 = (int[])PieceStats.Clone();
                int sm0 = PieceSmoothed;
                string why;
                // The placement function looks up the position and normal at the plan point and
                // adds the height (mm × 0.001) along the normal. A height within 1e-6 of zero is
                // replaced by sinkMm, so with sinkMm = -0.02 a point on the source base ends up
                // 0.00002 units on the negative side of the normal. The last argument marks plan
                // points outside the target outline.
                Body2 body = Piece(modeler, expanded.Faces[pi], m => {
                    var p = field.At(new Vec2(m.X, m.Y)); if (p == null) return null;
                    double d = sinkMm != 0 && Math.Abs(m.Z) < 1e-6 ? sinkMm : m.Z;
                    return p.Value.Item1 + p.Value.Item2 * (d * 0.001);
                }, curves, out why, m => !outline.Contains(new Vec2(m.X, m.Y)));
                if (PieceLog != null)
                {
                    TileFace pf = expanded.Faces[pi];
                    // Outer loop points without each edge's last point, which repeats the next
                    // edge's first. The shoelace sum gives twice the signed area: the square
                    // (0,0), (10,0), (10,10), (0,10) gives 200, logged as 100 mm², positive when
                    // counter-clockwise.
                    var pts = pf.Loops[0].Edges.SelectMany(e => Enumerable.Range(0, e.Count - 1).Select(k => e[k])).ToList();
                    double area2 = 0;
                    for (int k = 0; k < pts.Count; k++) area2 += pts[k].X * pts[(k + 1) % pts.Count].Y - pts[(k + 1) % pts.Count].X * pts[k].Y;
                    // Face areas come in m² and are scaled to mm² so they compare with the source
                    // area.
                    double bArea = body == null ? 0 : ((object[])body.GetFaces()).Cast<Face2>().Sum(f => f.GetArea()) * 1e6;
                    // "smoothed" when the piece moved PieceSmoothed; otherwise the names of the
                    // PieceStats slots it moved. This is empty for a failed piece.
                    string path = sm0 != PieceSmoothed ? "smoothed" : string.Join("", Enumerable.Range(0, 4).Where(k => PieceStats[k] != st0[k])
                        .Select(k => new[] { "exact", "0.1 mm", "untrimmed", "reversed" }[k]));
                    PieceLog.Add(string.Format(
                        "piece {0}: source {1:0} mm² (signed {2:0}), x {3:0.#}…{4:0.#} y {5:0.#}…{6:0.#}, {7} loop(s), {8} edges, grid {9} × {10} → built {11:0} mm² ({12}{13})",
                        pi, Math.Abs(area2 / 2), area2 / 2,
                        pts.Min(p => p.X), pts.Max(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.Y),
                        pf.Loops.Count, pf.Loops[0].Edges.Count, pf.Nu, pf.Nv, bArea, path,
                        body == null ? " FAILED: " + why : ""));
                }
                if (body != null) { GeoBuilder.Label(body, 1 + pi); bodies.Add(body); }
                else failures.Add(why);
            }
            Lap(string.Format("wrap ({0:N0} frames)", field.NodeCount));
            // Only the first failure reason is reported.
            if (bodies.Count == 0) throw new InvalidOperationException("no face could be wrapped" + (failures.Count > 0 ? " (" + failures[0] + ")." : "."));

            // --- sew the unit into one body ---
            if (report != null) report("Sewing", 0, 0);
            // Receives the sewing error code, which info shows when nothing was sewn.
            int n = 0;
            // Copies are taken before the first sewing, so the retry at 0.1 mm gets sheets that
            // the first call was not given.
            Body2[] sheetCopies = bodies.Select(GeoBuilder.CopyLabelled).ToArray();
            // Sews at 1e-5 (0.01 mm) with option 2; null or an empty result counts as not sewn.
            var sewn = modeler.CreateBodiesFromSheets2(bodies.ToArray(), 2, 1e-5, ref n) as object[];
            var made = sewn?.Cast<Body2>().ToList();
            // If the first sewing leaves more bodies than repeats, or a solid source gives no solid, the
            // copies are sewn again at 0.1 mm; that result is taken only if it has fewer bodies or more
            // solids, and every body in it checks clean.
            string tolNote = "";
            // True when the source is a solid and the first sewing gave bodies, none of them
            // solid.
            bool addedBody = source.GetType() == (int)swBodyType_e.swSolidBody && made != null &&
                !made.Any(b => b.GetType() == (int)swBodyType_e.swSolidBody);
            // For example, with 3 shifts, a first sewing that leaves 5 bodies triggers the retry;
            // so does a null result.
            if ((made == null || made.Count > placement.Shifts.Count) || addedBody)
            {
                int n2 = 0;
                var retry = modeler.CreateBodiesFromSheets2(sheetCopies, 2, 1e-4, ref n2) as object[];
                var made2 = retry?.Cast<Body2>().ToList();
                // Looked at only when addedBody holds, which also guarantees made is not null
                // here, and only when the retry does not give more bodies.
                bool moreSolids = made2 != null && addedBody && made2.Count <= made.Count &&
                    made2.Count(b => b.GetType() == (int)swBodyType_e.swSolidBody) > made.Count(b => b.GetType() == (int)swBodyType_e.swSolidBody);
                // Check2 must return 0 for every body in the retry before it replaces the first
                // result.
                if (made2 != null && made2.Count > 0 && (made == null || made2.Count < made.Count || moreSolids))
                    if (made2.All(b => b.Check2() == 0))
                    {
                        // The "before" count falls back to the piece count when the first sewing
                        // gave nothing.
                        tolNote = string.Format("; sewn at 0.1 mm ({0} → {1} bodies)", made?.Count ?? bodies.Count, made2.Count);
                        made = made2;
                    }
            }
            int[] ps = PieceStats;
            // The trim counts are listed only if some piece did not trim exactly; the other notes
            // are added only when their counts are non-zero.
            string pieceNote = (ps[1] + ps[2] + ps[3] > 0
                ? string.Format("; trims: {0} exact, {1} at 0.1 mm, {2} untrimmed, {3} reversed", ps[0], ps[1], ps[2], ps[3])
                : "") + (PieceSmoothed > 0 ? string.Format("; {0} piece(s) smoothed off the faces", PieceSmoothed) : "")
                + (chopped > 0 ? string.Format("; wide pieces cut {0}×", chopped) : "")
                + (cropped > 0 ? string.Format("; {0} piece(s) sampled over their own part of the face", cropped) : "") + tolNote;
            // Falls back to the unsewn pieces, which info then marks as not sewn.
            var partage = made != null && made.Count > 0 ? made : bodies;
            Lap("sew");

            info = string.Format(
                    "{0} source face(s) → {1} piece(s) in {2} repeat(s) → {3} {4}",
                    srcCount, expanded.Faces.Count, placement.Shifts.Count, partage.Count,
                    partage.Count == 1 ? "body" : "bodies")
                + (partage.Any(b => b.GetType() == (int)swBodyType_e.swSolidBody) ? " (solid)" : "")
                + (placement.Note != null ? "; " + placement.Note : "")
                + (failures.Count > 0 ? string.Format("; ⚠ {0} piece(s) left out: {1}", failures.Count, failures[0]) : "")
                + (made == null || made.Count == 0 ? string.Format("; ⚠ not sewn (pieces kept apart, error {0})", n) : "")
                + pieceNote + (maxGap > 1e-3 ? string.Format("; ⚠ source loops open by up to {0:0.#} µm", maxGap * 1000) : "")
                + " · " + total.Elapsed.TotalSeconds.ToString("0.0") + " s (" + string.Join(", ", times) + ")";
            // Holds the curve and surface objects made for the pieces until the bodies built on
            // them are returned.
            GC.KeepAlive(curves);
            return partage;
        }

        // Resamples each face's grid over only the part of its surface that its boundary covers, with a
        // margin of two grid steps. Returns how many faces were resampled.
        private static int Crop(CustomTile tile, Dictionary<double[], NurbsSurface> surfaces, WrapSettings s)
        {
            // Counts the faces whose grids are replaced.
            int n = 0;
            foreach (TileFace f in tile.Faces)
            {
                // Skips a face whose grid array has no surface entry.
                if (!surfaces.TryGetValue(f.Grid, out NurbsSurface ns)) continue;
                // Where its boundary lies on the surface, from about 24 projected points per edge.
                double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
                // The point step is Count / 24, at least 1, and the points taken are rounded up to
                // Count / step. For example, 100 points give step 4 and 25 points (indices 0…96).
                // The points go from mm to metres before ProjectRun gives their (u, v).
                foreach (TileEdge e in f.Loops.SelectMany(l => l.Edges))
                    foreach (var (u, v) in ns.ProjectRun(Enumerable.Range(0, (e.Count + Math.Max(1, e.Count / 24) - 1) / Math.Max(1, e.Count / 24))
                        .Select(i => e[i * Math.Max(1, e.Count / 24)] * 0.001)))
                    { u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v); }
                // No projected point leaves the bounds inverted, and the face keeps its grid.
                if (u0 > u1 || v0 > v1) continue;
                // One grid step in each parameter direction: the surface range divided by the
                // grid's intervals.
                double du = (ns.UMax - ns.UMin) / Math.Max(1, f.Nu - 1), dv = (ns.VMax - ns.VMin) / Math.Max(1, f.Nv - 1);
                // Widens the bounds by two steps and clamps them to the surface's parameter range.
                u0 = Math.Max(ns.UMin, u0 - 2 * du); u1 = Math.Min(ns.UMax, u1 + 2 * du);
                v0 = Math.Max(ns.VMin, v0 - 2 * dv); v1 = Math.Min(ns.VMax, v1 + 2 * dv);
                // a face that covers most of its surface keeps its grid
                if ((u1 - u0) * (v1 - v0) / ((ns.UMax - ns.UMin) * (ns.VMax - ns.VMin)) > 0.8) continue;
                // The node count is scaled by the share of the range kept, with at least 5. For
                // example, Nu = 101 over 30 % of u gives ceil(100 × 0.3) + 1 = 31.
                int nu = Math.Max(5, (int)Math.Ceiling((f.Nu - 1) * (u1 - u0) / (ns.UMax - ns.UMin)) + 1);
                int nv = Math.Max(5, (int)Math.Ceiling((f.Nv - 1) * (v1 - v0) / (ns.VMax - ns.VMin)) + 1);
                var g = new double[3 * nu * nv];
                for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++)
                {
                    // Samples evenly in raw parameters between the cropped bounds, converting
                    // metres to mm.
                    Vec3 p = ns.Point(u0 + (u1 - u0) * i / (nu - 1.0), v0 + (v1 - v0) * j / (nv - 1.0)) * 1000.0;
                    int k = 3 * (j * nu + i);
                    g[k] = p.X; g[k + 1] = p.Y; g[k + 2] = p.Z;
                }
                // The new grid array is registered in surfaces because lookups go by reference;
                // the old entry stays in the dictionary.
                f.Grid = g; f.Nu = nu; f.Nv = nv; surfaces[g] = ns; n++;
            }
            return n;
        }

        // True when the face's outer loop has a point at this x.
        internal static bool ReachesX(TileFace f, double x)
            => f.Loops[0].Edges.Any(e => Enumerable.Range(0, e.Count).Any(k => Math.Abs(e[k].X - x) < 1e-3));

        /// <summary>
        /// Applies the placement and shift to each xyz triple of a flat array. Trailing values that
        /// do not form a full triple stay zero in the result.
        /// </summary>
        private static double[] Transform(double[] pts, WrapPlacement placement, Vec2 shift)
        {
            var q = new double[pts.Length];
            for (int k = 0; k + 2 < pts.Length; k += 3)
            {
                var p = placement.Apply(new Vec3(pts[k], pts[k + 1], pts[k + 2]), shift);
                q[k] = p.X; q[k + 1] = p.Y; q[k + 2] = p.Z;
            }
            return q;
        }

        // The face's warp surface and trim curves on its own sampling grid.
        private static TileFace ReadFace(Face2 face, WrapSettings s, out NurbsSurface ns)
        {
            // The face's UV bounds limit the B-spline that SOLIDWORKS returns; a null result is
            // raised as an error.
            double[] uv = (double[])face.GetUVBounds();
            double[] packed = (face.GetSurface() as Surface).GetBSurfParams2(false, false, uv, 1e-7, out bool _)
                as double[] ?? throw new InvalidOperationException("SOLIDWORKS could not describe a source face as a B-spline surface.");
            ns = NurbsSurface.FromPacked(packed, true);
            // The last entry of each table is taken as the surface's length along u and along v,
            // in metres.
            ns.ArcTable(true, 32, out _, out double[] pu);
            ns.ArcTable(false, 32, out _, out double[] qv);
            double res = Math.Max(0.05, s.Resolution);
            // Nodes = ceil(length in mm / resolution) + 1, kept between 5 and 150. For example, 40
            // mm at 0.5 mm gives 81; 200 mm gives 401, capped to 150.
            int Count(double lengthM) { return Math.Max(5, Math.Min(150, (int)Math.Ceiling(lengthM * 1000.0 / res) + 1)); }
            int nu = Count(pu[pu.Length - 1]), nv = Count(qv[qv.Length - 1]);
            var g = new double[3 * nu * nv];
            for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++)
            {
                // Samples at normalised positions 0…1 in each direction, not at raw parameters.
                Vec3 p = ns.PointAt01(i / (nu - 1.0), j / (nv - 1.0)) * 1000.0;   // metres → mm
                int k = 3 * (j * nu + i);
                g[k] = p.X; g[k + 1] = p.Y; g[k + 2] = p.Z;
            }
            var tf = new TileFace { Nu = nu, Nv = nv, Grid = g };
            // The outer loop is ordered first, so Loops[0] is the outer loop relied on by
            // ReachesX, PlanArea, Chop and Piece.
            foreach (Loop2 lp in ((object[])face.GetLoops()).Cast<Loop2>().OrderBy(l => l.IsOuter() ? 0 : 1))
            {
                var tl = new TileLoop();
                foreach (CoEdge ce in (object[])lp.GetCoEdges())
                {
                    // Edges are read with a 0.001 mm chord; an edge that gives no points is left
                    // out of its loop.
                    List<Vec3> pts = EdgePoints(ce.GetEdge() as Edge, Math.Max(0.05, s.EdgeSample), 0.001);
                    if (pts == null) continue;
                    // Reversed against the co-edge's sense so the points follow the loop's
                    // direction.
                    if (!ce.GetSense()) pts.Reverse();
                    tl.Edges.Add(new TileEdge { Points = pts.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray() });
                }
                GeoCustomTile.Chain(tl);
                if (tl.Edges.Count > 0) tf.Loops.Add(tl);
            }
            // Raised when every loop ended up empty.
            if (tf.Loops.Count == 0) throw new InvalidOperationException("a source face has no boundary.");
            return tf;
        }

        // An edge as points in millimetres: its tessellation, thinned where the points stay within half
        // the chord of a straight run and refilled to the sample spacing; the careful reading where it
        // does not tessellate.
        internal static List<Vec3> EdgePoints(Edge edge, double sample, double chordMm = 0.001)
        {
            // CarefulEdges sends every edge to the careful reading; otherwise that reading is used
            // only where tessellation fails.
            if (CarefulEdges) return EdgePointsCareful(edge, sample, chordMm);
            // The chord goes from mm to metres for the tessellator; the length tolerance is
            // 0.1e-3.
            List<Vec3> raw = Tessellated(edge, chordMm * 0.001, 0.1e-3);
            if (raw == null) return EdgePointsCareful(edge, sample, chordMm);
            // Thinned to the sample, but never so far that the run leaves the curve.
            var kept = new List<Vec3> (raw.Count) { raw[0] };
            int run;
            for (int i = 0; i < raw.Count - 1; i = run)
            {
                run = i + 1;
                // A run from raw[i] grows while the next point is within one sample of raw[i] and
                // every point in between stays within half the chord of the straight segment to
                // it.
                while (run + 1 < raw.Count && (raw[run + 1] - raw[i]).Length <= sample)
                {
                    Vec3 d = raw[run + 1] - raw[i];
                    double d2 = d.Dot(d);
                    bool keeps = true;
                    for (int k = i + 1; k <= run && keeps; k++)
                    {
                        // The projection parameter is clamped to the segment, and a near-zero
                        // segment projects everything onto its start.
                        double t = d2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (raw[k] - raw[i]).Dot(d) / d2));
                        keeps = (raw[i] + d * t - raw[k]).Length <= 0.5 * chordMm;
                    }
                    if (!keeps) break;
                    run++;
                }
                Vec3 a = raw[i], b = raw[run];
                // The kept step is refilled along the straight segment. For example, a 2.5 mm step
                // with a 1 mm sample gives n = 3: points at 1/3 and 2/3, then b.
                int n = Math.Max(1, (int)Math.Ceiling((b - a).Length / sample));
                for (int k = 1; k < n; k++) kept.Add(a + (b - a) * (k / (double)n));
                kept.Add(b);
            }
            double got = 0; for (int i = 1; i < kept.Count; i++) got += (kept[i] - kept[i - 1]).Length;
            // An edge shorter than 1e-4 mm in total counts as degenerate and gives null.
            if (got < 1e-4) return null;
            return kept;
        }

        // The careful reading of an edge, cached per edge geometry while a cache is open.
        internal static List<Vec3> EdgePointsCareful(Edge edge, double sample, double chordMm = 0.001)
        {
            // With no cache open, or no key for the edge, every call reads the edge afresh.
            if (_edgeCache == null) return EdgePointsCarefulCore(edge, sample, chordMm);
            string key = EdgeKey(edge);
            if (key == null) return EdgePointsCarefulCore(edge, sample, chordMm);
            // Sample and chord are added in round-trip form, so readings at different spacings get
            // different keys.
            key += string.Format("|{0:R}|{1:R}", sample, chordMm);
            // A null reading is cached as well, so an edge that failed is not read again while the
            // cache is open.
            if (!_edgeCache.TryGetValue(key, out var hit)) { _edgeCache[key] = hit = EdgePointsCarefulCore(edge, sample, chordMm); EdgeCacheMisses++; }
            else EdgeCacheHits++;
            // Returns a copy, so callers that reverse or edit the list (ReadFace reverses it)
            // leave the cached one unchanged.
            return hit == null ? null : new List<Vec3>(hit);
        }

        /// <summary>
        /// Starts a fresh, empty cache and zeroes its hit and miss counts; pair it with
        /// EndEdgeCache around one operation.
        /// </summary>
        internal static void BeginEdgeCache()
        {
            _edgeCache = new Dictionary<string, List<Vec3>>(); EdgeCacheHits = EdgeCacheMisses = 0;
        }

        /// <summary>
        /// Drops the cache, so later careful readings are no longer stored or reused.
        /// </summary>
        internal static void EndEdgeCache()
        {
            _edgeCache = null;
        }

        // End points and a middle point rounded to 0.1 µm, plus the parameter range — two reads get
        // the same key exactly where they would get the same answer.
        private static string EdgeKey(Edge edge)
        {
            // Rounds metres to whole units of 0.1 µm with invariant formatting; for example,
            // 0.01234567 m becomes "123457".
            string F(double v) { return Math.Round(v * 1e7).ToString(CultureInfo.InvariantCulture); }
            try
            {
                var curve = edge.GetCurve() as Curve;
                CurveParamData p = edge.GetCurveParams3();
                var a = p?.StartPoint as double[];
                var b = p?.EndPoint as double[];
                if (curve == null || a == null || b == null) return null;
                // The ends are taken from the vertices, as the readings do, so the key describes
                // the same ends that are read.
                EndsFromVertices(edge, ref a, ref b);
                double[] m = null;
                // When the ends coincide, the middle is taken at the middle parameter; otherwise
                // it is the middle point of a tessellation between the ends.
                if (Math.Abs(a[0] - b[0]) + Math.Abs(a[1] - b[1]) + Math.Abs(a[2] - b[2]) < 1e-9)
                    m = curve.Evaluate2((p.UMinValue + p.UMaxValue) / 2.0, 0) as double[];
                else
                {
                    var t = curve.GetTessPts(1e-5, 1e-3, a, b) as double[];
                    if (t != null && t.Length >= 3)
                    {
                        // Index of the middle point's first coordinate. For example, 15 values (5
                        // points) give 15 / 3 / 2 × 3 = 6, the third point.
                        int q = t.Length / 3 / 2 * 3;
                        m = new[] { t[q], t[q + 1], t[q + 2] };
                    }
                }
                // Without a middle point there is no key, and the edge is read uncached.
                if (m == null) return null;
                return F(a[0]) + "," + F(a[1]) + "," + F(a[2]) + ";" + F(b[0]) + "," + F(b[1]) + "," + F(b[2])
                    + ";" + F(m[0]) + "," + F(m[1]) + "," + F(m[2]) + ";" + p.UMinValue.ToString("R")
                    + ";" + p.UMaxValue.ToString("R");
            }
            catch (COMException) { return null; }
        }

        private static List<Vec3> EdgePointsCarefulCore(Edge edge, double sample, double chordMm)
        {
            // SlowCareful skips the dense reading; a refused dense reading also falls through to
            // the slow one.
            if (!SlowCareful)
            {
                List<Vec3> dense = EdgePointsDense(edge, sample, chordMm);
                if (dense != null) return dense;
            }
            return EdgePointsSlow(edge, sample, chordMm);
        }

        // Fills each long step of a fine tessellation with points read from the curve itself, at the
        // parameters between the step's ends. A step whose ends do not map back onto the curve, or whose
        // middle strays from the step, refuses the whole edge.
        private static List<Vec3> EdgePointsDense(Edge edge, double sample, double chordMm)
        {
            // The length tolerance in metres is 0.0009 × sample (mm), clamped to 1e-5…1e-4. For
            // example, a 0.05 mm sample gives 4.5e-5, and 1 mm gives 1e-4.
            double polish = Math.Max(1e-5, Math.Min(0.1e-3, 0.0009 * sample));
            List<Vec3> raw = Tessellated(edge, Math.Max(1e-7, chordMm * 0.001), polish);
            // Where the fine length tolerance is not accepted, coarser ones are tried.
            foreach (double length in new[] { 0.0001, 1e-3 })
                if (raw == null && TessWhy == "not tessellated" && length > polish)
                    raw = Tessellated(edge, Math.Max(1e-7, chordMm * 0.001), length);
            if (raw == null || raw.Count < 2) { DenseRefused++; return null; }
            try
            {
                var curve = edge.GetCurve() as Curve;
                // Evaluates the curve at a parameter, returning millimetres.
                Vec3? At(double at) {
                    var p = curve.Evaluate2(at, 0) as double[];
                    return p == null ? null : (Vec3?)(new Vec3(p[0], p[1], p[2]) * 1000);
                }
                // A parameter is accepted only if evaluating it lands within 0.001 mm of the
                // point.
                double? Param(Vec3 m) {
                    double at = curve.ReverseEvaluate(m.X / 1000, m.Y / 1000, m.Z / 1000);
                    Vec3? p = At(at);
                    return p == null || (p.Value - m).Length >= 0.001 ? null : (double?)at;
                }
                if (curve == null) { DenseRefused++; return null; }
                bool? line = null;
                var kept = new List<Vec3> { raw[0] };
                for (int i = 1; i < raw.Count; i++)
                {
                    Vec3 a = raw[i - 1], b = raw[i];
                    // The 1.05 slack leaves steps slightly longer than the sample unfilled. For
                    // example, with a 1 mm sample, a 1.04 mm step gives n = 1 and 2.2 mm gives n =
                    // 3.
                    int n = (int)Math.Ceiling((b - a).Length / (1.05 * sample));
                    if (n > 1)
                    {
                        // Asked once per edge, and only when some step needs filling.
                        if (line == null) line = curve.IsLine();
                        // A straight piece between two points of its line is the same sample exactly.
                        if (line.Value) { for (int k = 1; k < n; k++) kept.Add(a + (b - a) * (k / (double)n)); }
                        else
                        {
                            double? pa = Param(a), pb = Param(b);
                            if (pa == null || pb == null) { DenseRefused++; return null; }
                            Vec3? mid = At((pa.Value + pb.Value) / 2);
                            // The curve point at the middle parameter must lie within a quarter of
                            // the step's length from the step's midpoint; otherwise the parameters
                            // do not span this step and the edge is refused.
                            if (mid == null || (mid.Value - (b + a) * 0.5).Length > 0.25 * (b - a).Length) { DenseRefused++; return null; }
                            // Fills at equal parameter steps, so the new points lie on the curve.
                            for (int k = 1; k < n; k++)
                            {
                                Vec3? m = At(pa.Value + (pb.Value - pa.Value) * k / n);
                                if (m == null) { DenseRefused++; return null; }
                                kept.Add(m.Value);
                            }
                        }
                    }
                    kept.Add(b);
                }
                double got = 0; for (int i = 1; i < kept.Count; i++) got += (kept[i] - kept[i - 1]).Length;
                // Also refused when the total length is under 1e-4 mm.
                if (got < 1e-4) { DenseRefused++; return null; }
                DenseReads++;
                return kept;
            }
            catch (COMException) { DenseRefused++; return null; }
        }

        private static List<Vec3> EdgePointsSlow(Edge edge, double sample, double chordMm)
        {
            var curve = edge.GetCurve() as Curve;
            // A 1e-6 chord and a 1e-3 length tolerance, in metres.
            double[] Tess(double[] from, double[] to) { return curve.GetTessPts(1e-6, 1e-3, from, to) as double[]; }
            Vec3? At(double cp) {
                var p = curve.Evaluate2(cp, 0) as double[];
                return p == null ? null : (Vec3?)(new Vec3(p[0], p[1], p[2]) * 1000);
            }
            double? Param(Vec3 m) {
                double cp = curve.ReverseEvaluate(m.X / 1000, m.Y / 1000, m.Z / 1000);
                Vec3? p = At(cp);
                return p == null || (p.Value - m).Length >= 0.001 ? null : (double?)cp;
            }
            CurveParamData range = edge.GetCurveParams3();
            // A missing curve or parameter range gives null rather than the GeoTileReader
            // fallback.
            if (curve == null || range == null) return null;
            var a = range.StartPoint as double[]; var b = range.EndPoint as double[];
            if (a == null || b == null) return null;
            EndsFromVertices(edge, ref a, ref b);
            double[] raw;
            // Ends that coincide mark a closed edge: it is tessellated in two halves through the
            // middle parameter point, or handed to GeoTileReader when that middle coincides with
            // the ends.
            if (Math.Abs(a[0] - b[0]) + Math.Abs(a[1] - b[1]) + Math.Abs(a[2] - b[2]) < 1e-9)
            {
                var m = curve.Evaluate2((range.UMinValue + range.UMaxValue) / 2, 0) as double[];
                if (m == null || Math.Abs(m[0] - a[0]) + Math.Abs(m[1] - a[1]) + Math.Abs(m[2] - a[2]) < 1e-9)
                    return GeoTileReader.EdgePoints(edge, sample, 600);
                var r1 = Tess(a, m); var r2 = Tess(m, b);
                if (r1 == null) r1 = new double[0];
                var r2b = r2 ?? new double[0];
                // A missing half counts as empty, and the second half's first point is skipped
                // because it repeats the middle.
                raw = r1.Concat(r2b.Skip(3)).ToArray();
            }
            else
            {
                raw = Tess(a, b);
                if (raw == null || raw.Length < 6) return GeoTileReader.EdgePoints(edge, sample, 600);
                // A tessellation that does not start at a and end at b is taken from b to a and
                // then put back into forward order.
                if (!RunsBetween(raw, a, b))
                {
                    double[] rev = Tess(b, a);
                    if (rev == null || rev.Length < 6 || !RunsBetween(rev, b, a)) return GeoTileReader.EdgePoints(edge, sample, 600);
                    raw = new double[rev.Length];
                    // Point i takes the i-th point from the end; for example, three points p0, p1,
                    // p2 become p2, p1, p0.
                    for (int i = 0; i < rev.Length / 3; i++) for (int k = 0; k < 3; k++) raw[3 * i + k] = rev[rev.Length - 3 * (i + 1) + k];
                }
                // With three or more points, a middle point more than 1e-6 m from its closest
                // point on the edge swaps in the reversed tessellation, when there is one.
                if (raw.Length >= 9)
                {
                    int o = raw.Length / 3 / 2;
                    var q = edge.GetClosestPointOn(raw[3 * o], raw[3 * o + 1], raw[3 * o + 2]) as double[];
                    if (q != null && q.Length >= 3 && Math.Sqrt(Math.Pow(q[0] - raw[3 * o], 2) + Math.Pow(q[1] - raw[3 * o + 1], 2) + Math.Pow(q[2] - raw[3 * o + 2], 2)) > 1e-6)
                    {
                        double[] rev = Tess(b, a);
                        if (rev != null && rev.Length >= 6)
                        {
                            raw = new double[rev.Length];
                            for (int i = 0; i < rev.Length / 3; i++) for (int k = 0; k < 3; k++) raw[3 * i + k] = rev[rev.Length - 3 * (i + 1) + k];
                        }
                    }
                }
            }
            if (raw == null || raw.Length < 6) return GeoTileReader.EdgePoints(edge, sample, 600);
            double Px = 0;
            try
            {
                double start, end; bool closed, periodic;
                // For a periodic curve, Px is its period in parameter; otherwise it stays 0 and no
                // seam shift is tried.
                if (curve.GetEndParams(out start, out end, out closed, out periodic) && periodic) Px = end - start;
            }
            catch (COMException) { }
            var pts = new List<Vec3>();
            // The previous point in mm and its curve parameter, which is null when the point does
            // not map back onto the curve.
            Vec3? lastP = null; double? lastP0 = null;
            for (int i = 0; i + 2 < raw.Length; i += 3)
            {
                Vec3 m = new Vec3(raw[i], raw[i + 1], raw[i + 2]) * 1000;
                double? c = Param(m);
                if (lastP != null)
                {
                    Vec3 A = lastP.Value;
                    double chord = (m - A).Length;
                    // True when the curve point at the mean of the two parameters lies within half
                    // the chord of the step's midpoint, meaning the interval spans this step.
                    bool Near(double ta, double tb) {
                        Vec3? q = At((ta + tb) / 2); return q != null && (q.Value - (m + A) * 0.5).Length < 0.5 * chord;
                    }
                    int n = Math.Max(1, (int)Math.Ceiling(chord / sample));
                    bool shifted = false;
                    if (lastP0 != null && c != null && chord > 1e-6)
                    {
                        shifted = Near(lastP0.Value, c.Value);
                        // Across a periodic seam the parameter is tried one period up and down.
                        // For example, with period 2π, last 6.2 and current 0.1: the mean 3.15 is
                        // far, but 0.1 + 2π = 6.383 gives a mean of 6.29, which is near.
                        if (!shifted && Px > 0) foreach (double dd in new[] { Px, -Px }) if (Near(lastP0.Value, c.Value + dd)) { c = c.Value + dd; shifted = true; break; }
                        if (shifted)
                            for (int tries = 0; tries < 6; tries++)
                            {
                                double sag = 0;
                                for (int k = 0; k < n; k++)
                                { Vec3? s0 = At(lastP0.Value + (c.Value - lastP0.Value) * k / n), s1 = At(lastP0.Value + (c.Value - lastP0.Value) * (k + 1) / n),
                                    cen = At(lastP0.Value + (c.Value - lastP0.Value) * (k + 0.5) / n);
                                  if (s0 != null && s1 != null && cen != null) sag = Math.Max(sag, (cen.Value - (s0.Value + s1.Value) * 0.5).Length); }
                                if (sag < chordMm || n >= 256) break; n = Math.Min(256, n * 2);
                            }
                    }
                    // Shifted steps are filled at curve parameters, with a straight-line point
                    // wherever evaluation fails; other steps are filled along the straight
                    // segment.
                    for (int k = 1; k < n; k++) pts.Add(shifted ? (At(lastP0.Value + (c.Value - lastP0.Value) * k / n) ?? (A + (m - A) * (k / (double)n))) : (A + (m - A) * (k / (double)n)));
                }
                pts.Add(m); lastP = m; lastP0 = c;
            }
            double got = 0; for (int i = 1; i < pts.Count; i++) got += (pts[i] - pts[i - 1]).Length;
            // Under 1e-4 mm in total gives null.
            if (got < 1e-4) return null;
            return pts;
        }

        // True when a tessellation runs from a to b.
        private static bool RunsBetween(double[] raw, double[] a, double[] b)
        {
            double D(int at, double[] p) { return Math.Sqrt((raw[at] - p[0]) * (raw[at] - p[0]) + (raw[at + 1] - p[1]) * (raw[at + 1] - p[1]) + (raw[at + 2] - p[2]) * (raw[at + 2] - p[2])); }
            int last = raw.Length - 3;
            // Both checks use 1e-6 in the tessellation's metre units.
            return D(0, a) < 1e-6 && D(last, b) < 1e-6;
        }

        // Replaces the curve's end points by the edge's vertex points, matched in whichever order lies closer.
        private static void EndsFromVertices(Edge edge, ref double[] a, ref double[] b)
        {
            double D(double[] p, double[] q) { return Math.Sqrt((p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]) + (p[2] - q[2]) * (p[2] - q[2])); }
            var vs = edge.GetStartVertex() as Vertex; var ve = edge.GetEndVertex() as Vertex;
            double[] vA = vs?.GetPoint() as double[]; double[] vB = ve?.GetPoint() as double[];
            // Missing vertices leave the ends unchanged.
            if (vA == null || vB == null || vA.Length < 3 || vB.Length < 3) return;
            // A closed edge's two vertices coincide and say nothing about direction, so its ends
            // are kept.
            if (D(vA, vB) < 1e-9) return;
            // Keeps the pairing with the smaller total distance; for example, curve ends lying
            // near the end and start vertices respectively are paired crosswise.
            bool keep = D(a, vA) + D(b, vB) <= D(a, vB) + D(b, vA);
            double[] fa = keep ? vA : vB; double[] fb = keep ? vB : vA;
            // New arrays are made, so the arrays taken from the parameter data are not written to.
            if (D(a, fa) > 1e-8) a = new[] { fa[0], fa[1], fa[2] };
            if (D(b, fb) > 1e-8) b = new[] { fb[0], fb[1], fb[2] };
        }

        // An edge's own tessellation in millimetres, from its start to its end. An arc tessellated the
        // wrong way round, found by its middle lying off the edge, is taken the other way; a long step
        // whose middle lies off the edge tightens the tolerances and tries again.
        internal static List<Vec3> Tessellated(Edge edge, double chord, double length = 1e-3)
        {
            // True when the middle point of a tessellation lies more than 1e-6 m from its closest
            // point on the edge.
            bool MiddleOff(double[] y) {
                int o = y.Length / 3 / 2;
                var q = edge.GetClosestPointOn(y[3 * o], y[3 * o + 1], y[3 * o + 2]) as double[];
                return q != null && q.Length >= 3 && Math.Sqrt(Math.Pow(q[0] - y[3 * o], 2) + Math.Pow(q[1] - y[3 * o + 1], 2) + Math.Pow(q[2] - y[3 * o + 2], 2)) > 1e-6;
            }
            try
            {
                var curve = edge.GetCurve() as Curve;
                double[] Tess(double[] from, double[] to) { return curve.GetTessPts(chord, length, from, to) as double[]; }
                CurveParamData p = edge.GetCurveParams3();
                var a0 = p?.StartPoint as double[];
                var b0 = p?.EndPoint as double[];
                // Each null return first records its reason in TessWhy, which EdgePointsDense
                // reads to choose whether to retry.
                if (curve == null || a0 == null || b0 == null) { TessWhy = "no curve or ends"; return null; }
                EndsFromVertices(edge, ref a0, ref b0);
                double[] raw;
                // Ends that coincide mark a closed edge; it is tessellated as two halves through
                // the middle parameter, and the second half's first point, which repeats the
                // middle, is dropped.
                if (Math.Abs(a0[0] - b0[0]) + Math.Abs(a0[1] - b0[1]) + Math.Abs(a0[2] - b0[2]) < 1e-9)
                {
                    var mid = curve.Evaluate2((p.UMinValue + p.UMaxValue) / 2, 0) as double[];
                    if (mid == null || Math.Abs(mid[0] - a0[0]) + Math.Abs(mid[1] - a0[1]) + Math.Abs(mid[2] - a0[2]) < 1e-9)
                    { TessWhy = "closed: no usable middle"; return null; }
                    var t1 = Tess(a0, mid); var t2 = Tess(mid, b0);
                    if (t1 == null || t2 == null || t1.Length < 6 || t2.Length < 6) { TessWhy = "closed: a half not tessellated"; return null; }
                    raw = t1.Concat(t2.Skip(3)).ToArray();
                }
                else
                {
                    raw = Tess(a0, b0);
                    if (raw == null || raw.Length < 6) { TessWhy = "not tessellated"; return null; }
                    if (!RunsBetween(raw, a0, b0))
                    {
                        double[] rev = Tess(b0, a0);
                        if (rev == null || rev.Length < 6 || !RunsBetween(rev, b0, a0))
                        { TessWhy = "not from start to end, either way"; return null; }
                        raw = new double[rev.Length];
                        for (int i = 0; i < rev.Length / 3; i++)
                            for (int k = 0; k < 3; k++) raw[3 * i + k] = rev[rev.Length - 3 * (i + 1) + k];
                    }
                    // A middle point off the edge means the tessellation went round the other way;
                    // the reversed one is used only if its middle is on the edge.
                    if (raw.Length >= 9 && MiddleOff(raw))
                    {
                        double[] rev = Tess(b0, a0);
                        if (rev == null || rev.Length < 9 || !RunsBetween(rev, b0, a0)) { TessWhy = "arc the other way: not tessellated back"; return null; }
                        double[] flip = new double[rev.Length];
                        for (int i = 0; i < rev.Length / 3; i++)
                            for (int k = 0; k < 3; k++) flip[3 * i + k] = rev[rev.Length - 3 * (i + 1) + k];
                        if (MiddleOff(flip)) { TessWhy = "arc the other way: middle off both ways"; return null; }
                        raw = flip;
                    }
                }
                var pts = new List<Vec3>(raw.Length / 3);
                for (int i = 0; i + 2 < raw.Length; i += 3) pts.Add(new Vec3(raw[i], raw[i + 1], raw[i + 2]) * 1000);   // metres → mm
                bool? line = null;
                for (int i = 1; i < pts.Count; i++)
                {
                    // Only steps longer than 2 mm are checked against the edge.
                    if ((pts[i] - pts[i - 1]).Length <= 2.0) continue;
                    if (line == null) line = curve.IsLine();
                    if (line.Value) break;   // a straight line is straight between any two of its points
                    // The step's midpoint goes back to metres for GetClosestPointOn.
                    Vec3 mid = (pts[i] + pts[i - 1]) * 0.5 * 0.001;
                    var q = edge.GetClosestPointOn(mid.X, mid.Y, mid.Z) as double[];
                    if (q != null && q.Length >= 3) {
                        // A midpoint within twice the chord, or 2e-6 m, of the edge is accepted.
                        if (new Vec3(q[0] - mid.X, q[1] - mid.Y, q[2] - mid.Z).Length <= Math.Max(2 * chord, 2e-6)) continue;
                    }
                    // The chord is tightened first, then the length tolerance.
                    if (chord > 1.5e-6) return Tessellated(edge, Math.Max(1e-6, chord / 10.0), length);
                    if (length > 0.15e-3) return Tessellated(edge, chord, 0.1e-3);
                    TessWhy = "a long step off the edge"; return null;
                }
                return pts;
            }
            catch (COMException) { TessWhy = "COM error"; return null; }
        }

        // The body's edges as plan curves, with its plan bounding box, in millimetres.
        public static (List<ShapeCurve> edges, double minX, double minY, double maxX, double maxY) Footprint(Body2 body)
        {
            var outs = new List<ShapeCurve>();
            foreach (Edge e in ((object[])body.GetEdges() ?? new object[0]).Cast<Edge>())
            {
                // Reads at a 2 mm sample with a 0.05 mm chord; edges with fewer than two points
                // are left out.
                List<Vec3> pts = EdgePoints(e, 2.0, 0.05);
                if (pts != null && pts.Count >= 2)
                    outs.Add(new ShapeCurve { Closed = false, Points = pts.SelectMany(p => new[] { Math.Round(p.X, 4), Math.Round(p.Y, 4) }).ToArray() });
            }
            double[] bb = (double[])body.GetBodyBox();
            // The box's min X, min Y, max X and max Y, converted from metres to mm.
            return (outs, bb[0] * 1000, bb[1] * 1000, bb[3] * 1000, bb[4] * 1000);
        }

        // Draws closed loops as one sketch on the Front plane, as construction lines unless asked
        // otherwise, fixed in place and given a name of its own.
        public static string DrawOutline(ModelDoc2 doc, List<Vec2[]> loops, string name = "Wrap target outline", bool construction = true)
        {
            // The first feature of type RefPlane in the tree is taken as the plane.
            Feature plane = null;
            for (Feature f = (Feature)doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
                if (f.GetTypeName2() == "RefPlane") { plane = f; break; }
            if (plane == null) throw new InvalidOperationException("The part has no Front plane.");

            doc.ClearSelection2(true);
            plane.Select2(false, 0);
            SketchManager sm = doc.SketchManager;
            bool auto = sm.AutoSolve;
            // AutoSolve returns to its earlier value in the finally block, and AddToDB is set back
            // to false, even when drawing throws.
            sm.AddToDB = true; sm.AutoSolve = false;   // no solving while the lines are added
            try
            {
                sm.InsertSketch(true);              // opens a sketch on the selected plane
                var pick = new List<SketchSegment>();
                foreach (Vec2[] loop in loops)
                {
                    // Thin keeps every step-th point, so a long loop still draws with a few
                    // hundred segments.
                    var pts = Thin(loop, 400);      // keep the feature record small
                    for (int i = 0; i < pts.Count; i++)
                    {
                        // The modulo closes each loop with a segment from its last point back to
                        // its first.
                        Vec2 a = pts[i], b = pts[(i + 1) % pts.Count];
                        // Millimetres go to metres, on the sketch plane at z = 0.
                        SketchSegment seg = sm.CreateLine(a.X / 1000, a.Y / 1000, 0, b.X / 1000, b.Y / 1000, 0) as SketchSegment;
                        if (seg != null) { if (construction) seg.ConstructionGeometry = true; pick.Add(seg); }
                    }
                }
                // The relation is added while the sketch is still open, before the second
                // InsertSketch closes it.
                FixInPlace(doc, pick);
                sm.InsertSketch(true);
            }
            finally { sm.AddToDB = false; sm.AutoSolve = auto; }

            // The last ProfileFeature in the tree is taken as the sketch just made.
            Feature sketch = null;
            for (Feature f = (Feature)doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
                if (f.GetTypeName2() == "ProfileFeature") sketch = f;
            if (sketch != null)
            {
                // Reuse of a name cannot silently replace the sketch another feature was built on: the
                // second one asked for arrives as "Wrap target outline 2".
                sketch.Name = UniqueName(doc, name);
            }
            doc.ClearSelection2(true);
            // Falls back to the text "sketch" when no sketch feature was found.
            return sketch?.Name ?? "sketch";
        }

        // Gives all the segments a fixed relation.
        internal static void FixInPlace(ModelDoc2 doc, IList<SketchSegment> segs)
        {
            // No segments means no selection and no relation.
            if (segs.Count == 0) return;
            doc.ClearSelection2(true);
            bool first = true;
            foreach (SketchSegment seg in segs)
            {
                // The first segment replaces the selection and the rest are appended, so the
                // relation applies to all of them at once.
                seg.Select4(!first, null);
                first = false;
            }
            doc.SketchAddConstraints("sgFIXED");
            doc.ClearSelection2(true);
        }

        // Draws open or closed curves as one sketch on the Front plane: two-point curves as lines, the
        // rest as splines through points at least 0.3 mm apart, at most about 300 of them.
        public static string DrawCurves(ModelDoc2 doc, IList<(Vec2[] points, bool closed)> curves, string name)
        {
            Feature plane = null;
            for (Feature f = (Feature)doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
                if (f.GetTypeName2() == "RefPlane") { plane = f; break; }
            if (plane == null) throw new InvalidOperationException("The part has no Front plane.");

            doc.ClearSelection2(true);
            plane.Select2(false, 0);
            SketchManager sm = doc.SketchManager;
            bool auto = sm.AutoSolve;
            sm.AddToDB = true; sm.AutoSolve = false;
            try
            {
                sm.InsertSketch(true);
                foreach (var (pts, closed) in curves)
                {
                    // Curves with fewer than two points are skipped.
                    if (pts == null || pts.Length < 2) continue;
                    if (pts.Length == 2 && !closed)
                    {
                        sm.CreateLine(pts[0].X / 1000, pts[0].Y / 1000, 0, pts[1].X / 1000, pts[1].Y / 1000, 0);
                        continue;
                    }
                    var kept = new List<Vec2> { pts[0] };
                    for (int j = 1; j < pts.Length; j++)
                        if ((pts[j] - kept[kept.Count - 1]).Length >= 0.3 || !closed && j == pts.Length - 1) kept.Add(pts[j]);
                    if (kept.Count > 300)
                    {
                        // step = ceil(count / 300); for example, 950 kept points give step 4,
                        // about 238 points, plus the end of an open curve.
                        int step = (kept.Count + 299) / 300;
                        kept = kept.Where((p, i) => i % step == 0 || !closed && i == kept.Count - 1).ToList();
                    }
                    // A closed curve repeats its first point at the end.
                    if (closed) kept.Add(kept[0]);
                    // Coordinates go from mm to metres at z = 0.
                    if (kept.Count == 2)
                        sm.CreateLine(kept[0].X / 1000, kept[0].Y / 1000, 0, kept[1].X / 1000, kept[1].Y / 1000, 0);
                    else if (kept.Count > 2)
                        sm.CreateSpline2(kept.SelectMany(p => new[] { p.X / 1000, p.Y / 1000, 0.0 }).ToArray(), false);
                }
                sm.InsertSketch(true);
            }
            finally { sm.AddToDB = false; sm.AutoSolve = auto; }

            Feature sketch = null;
            for (Feature f = (Feature)doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
                if (f.GetTypeName2() == "ProfileFeature") sketch = f;
            if (sketch != null) sketch.Name = UniqueName(doc, name);
            doc.ClearSelection2(true);
            return sketch?.Name ?? "sketch";
        }

        /// <summary>
        /// Same as the full overload without a base copy, discarding the touchesNothing flag.
        /// </summary>
        public static Body2 IntoSolid(Modeler modeler, Body2 solid, IList<Face2> targets, IList<Body2> wrapped, bool cut, out string why)
        {
            return IntoSolid(modeler, solid, targets, wrapped, cut, out why, out bool _, null);
        }

        // Merges the wrapped bodies into the solid. Wrapped sheets are sewn with the solid's other faces
        // into a new solid — first with those faces in pieces, then face by face, at rising tolerances;
        // wrapped solids are then cut from or added to it.
        public static Body2 IntoSolid(Modeler modeler, Body2 solid, IList<Face2> targets, IList<Body2> wrapped, bool cut, out string why,
            out bool touchesNothing, Body2 baseCopy = null)
        {
            why = null;
            touchesNothing = false;
            // Only a solid target body is accepted.
            if (solid == null || solid.GetType() != (int)swBodyType_e.swSolidBody)
            {
                why = "the target faces are not on a solid";
                return null;
            }
            // Any Check2 fault in any wrapped body stops the merge before anything is built.
            int faults = wrapped.Sum(b => b.Check2());
            if (faults > 0)
            {
                why = string.Format("the wrapped {0} {1} fault(s) (Tools › Evaluate › Check)", wrapped.Count == 1 ? "body has" : "bodies have", faults);
                return null;
            }
            // Holds the sheets made from the solid's faces until the end.
            var pinned = new List<object>();
            // The operations below act on this body: the given base copy, or a fresh copy of the
            // solid.
            Body2 result = baseCopy ?? (Body2)solid.Copy2(false);
            var sheets = wrapped.Where(b => b.GetType() == (int)swBodyType_e.swSheetBody).ToList();
            if (sheets.Count > 0)
            {
                Body2[] others = SolidSewing.OtherFacesAsPieces(modeler, solid, targets);
                if (others != null) pinned.AddRange(others);
                // The solid's faces that match no target face by IsSame.
                Face2[] rest = ((object[])solid.GetFaces()).Cast<Face2>().Where(f => !targets.Any(t => t.IsSame(f))).ToArray();
                List<Body2> faceSheets = null;
                Body2 sewnSolid = null;
                int? original = null;
                var attempts = new List<(double tol, bool pieces)>();
                // Attempts run in order: the other faces in pieces at 1e-5, 1e-4 and 3e-4 (when
                // pieces were made), then face by face at the same tolerances; the first that
                // passes wins.
                if (others != null) attempts.AddRange(new[] { (1e-5, true), (1e-4, true), (3e-4, true) });
                attempts.AddRange(new[] { (1e-5, false), (1e-4, false), (3e-4, false) });
                foreach (var (tol, pieces) in attempts)
                {
                    if (!pieces && faceSheets == null)
                    {
                        // The per-face sheets are made once, on the first face-by-face attempt; if
                        // any face gives no sheet, the merge fails.
                        faceSheets = rest.Select(f => modeler.CreateSheetFromFaces(new[] { f })).ToList();
                        pinned.AddRange(faceSheets);
                        if (faceSheets.Any(x => x == null))
                        {
                            why = "SOLIDWORKS could not copy the solid's other faces";
                            return null;
                        }
                    }
                    int err = 0;
                    // Each attempt sews fresh copies, so a failed attempt leaves the sheets for
                    // the next one as they were.
                    var copies = (pieces ? others : faceSheets.ToArray()).Select(b => (Body2)b.Copy2(false));
                    var made = (modeler.CreateBodiesFromSheets2(sheets.Select(GeoBuilder.CopyLabelled).Concat(copies).ToArray(), 0, tol, ref err) as object[])
                        ?.Cast<Body2>().ToList();
                    // The first body of an accepted result becomes the sewn solid.
                    if (SolidSewing.NoNewFaults(made, solid, ref original, out int madeFaults))
                    {
                        sewnSolid = made[0];
                        break;
                    }
                    // The reason from the latest failed attempt is kept and returned if none
                    // succeeds.
                    why = made == null || made.Count == 0
                        ? string.Format("the wrapped sheet does not close the solid (error {0}) — it must cover the target faces exactly", err)
                        : string.Format("sewing gave {0} bod{1}{2}", made.Count, made.Count == 1 ? "y" : "ies",
                            made.Count == 1 && madeFaults > 0 ? string.Format(" with {0} fault(s)", madeFaults) : "");
                }
                if (sewnSolid == null)
                {
                    // Appends SolidSewing's note about the original solid to the last reason.
                    why = why + SolidSewing.OriginalNote(solid, original);
                    return null;
                }
                // A successful sewing clears the reasons left by failed attempts.
                why = null;
                result = sewnSolid;
            }
            int op = cut ? (int)swBodyOperationType_e.SWBODYCUT : (int)swBodyOperationType_e.SWBODYADD;
            var solids = wrapped.Where(b => b.GetType() == (int)swBodyType_e.swSolidBody).ToList();
            // The volume before the boolean operations is kept, to tell whether the wrapped solids
            // changed the part.
            double before = BodyWriter.Volume(result);
            foreach (Body2 tool in solids)
            {
                var res = result.Operations2(op, tool, out int opErr) as object[];
                if (res == null || res.Length == 0)
                {
                    why = string.Format("{0} the wrapped solid failed ({1})", cut ? "cutting" : "adding", (swBodyOperationError_e)opErr);
                    return null;
                }
                // When an operation gives several bodies, the one with the largest element 3 of
                // its mass properties (the volume) is kept.
                result = res.Cast<Body2>().OrderByDescending(b => (b.GetMassProperties(1.0) as double[])?[3] ?? 0.0).First();
            }
            // With only wrapped solids and a relative volume change of at most 1e-6, the result is
            // refused and touchesNothing is set.
            if (solids.Count > 0 && sheets.Count == 0 && Math.Abs(BodyWriter.Volume(result) - before) <= 1e-6 * before)
            {
                why = cut ? "the wrapped body does not reach into the part" : "the wrapped body does not touch the part (is it placed off the faces?)";
                touchesNothing = true;
                return null;
            }
            GC.KeepAlive(pinned);
            return result;
        }

        private static List<Vec2> Thin(Vec2[] loop, int max)
        {
            // Keeps every step-th point with step = length / max, at least 1; for example, 1000
            // points at max 400 give step 2 and 500 points.
            int step = Math.Max(1, loop.Length / max);
            return loop.Where((p, i) => i % step == 0).ToList();
        }

        private static string UniqueName(ModelDoc2 doc, string name)
        {
            string unique = name;
            // Appends 2, 3 and so on until no feature has the name; for example, "Wrap target
            // outline" taken gives "Wrap target outline 2".
            for (int k = 2; ((PartDoc)doc).FeatureByName(unique) != null; k++)
                unique = string.Format("{0} {1}", name, k);
            return unique;
        }

        // One piece as a trimmed sheet on the placed surface; its total time goes to PieceSeconds[2].
        internal static Body2 Piece(Modeler modeler, TileFace tf, Func<Vec3, Vec3?> place, List<object> keep, out string why, Func<Vec3, bool> off = null)
        {
            why = null;
            var sw = Stopwatch.StartNew();
            try
            {
                // The finally block adds the stopwatch's time whether the piece is built, fails or
                // throws; because the lap function in PieceCore restarts the stopwatch, this is
                // the time after its last lap.
                return PieceCore(modeler, tf, place, keep, sw, out why, off);
            }
            finally { PieceSeconds[2] += sw.Elapsed.TotalSeconds; }
        }

        private static Body2 PieceCore(Modeler modeler, TileFace tf, Func<Vec3, Vec3?> place, List<object> keep, Stopwatch sw, out string why, Func<Vec3, bool> off)
        {
            why = null;
            var trimPts = new List<Vec3>();
            // Set from PlanArea before any trimming, so the plausibility check has its reference.
            double expected = 0;
            // Slot 0 collects placing the grid and fitting the net; slot 1 collects placing the
            // boundary and making its curves.
            void Lap(int k) { PieceSeconds[k] += sw.Elapsed.TotalSeconds; sw.Restart(); }
            // The outer loop placed on the faces, edge by edge; the forward reading also collects the trim points.
            List<double[]> Placed(bool reversed)
            {
                // One run of placed points per edge, in the order the edges are read.
                var runs = new List<double[]>();
                IEnumerable<TileEdge> edges = reversed ? Enumerable.Reverse(tf.Loops[0].Edges) : tf.Loops[0].Edges;
                foreach (TileEdge e in edges)
                {
                    var run = new List<double>(e.Count * 3);
                    for (int k = 0; k < e.Count; k++)
                    {
                        Vec3? q = place(e[reversed ? e.Count - 1 - k : k]);
                        if (q == null) return null;
                        run.Add(q.Value.X); run.Add(q.Value.Y); run.Add(q.Value.Z);
                        // Trim points are collected only on the forward reading, which runs before
                        // any trimming, so CutToPoints always sees the full outline.
                        if (!reversed) trimPts.Add(q.Value);
                    }
                    runs.Add(run.ToArray());
                }
                return runs;
            }
            List<Curve> Curves(List<double[]> points)
            {
                if (points == null) return null;
                var list = new List<Curve>();
                foreach (double[] run in points)
                {
                    // One curve per edge; each is added to keep so it stays alive until Build's
                    // KeepAlive.
                    Curve c = GeoBuilder.Curve3(modeler, run);
                    if (c == null) return null;
                    keep.Add(c);
                    list.Add(c);
                }
                return list;
            }
            // A sheet whose area is far from the plan area of its outline is not the piece.
            bool Plausible(Body2 sheet)
            {
                // Face areas in m² are scaled to mm². With an expected 100 mm², only 25…400 mm²
                // passes; with no expected area, any positive area passes.
                double area = ((object[])sheet.GetFaces() ?? new object[0]).Cast<Face2>().Sum(f => f.GetArea()) * 1e6;
                return area > 0 && (expected <= 0 || area > 0.25 * expected && area < 4 * expected);
            }
            Body2 Trimmed(double[,,] surfaceNet, List<Curve> trimCurves, double tolerance)
            {
                // With TrimCut on and a successful cut, the surface is built from the cut net and
                // its knots; otherwise it is built from the full net.
                Surface surf = TrimCut && BsplineCut.CutToPoints(surfaceNet, trimPts, 0.03, out double[,,] cutNet, out double[] cutU, out double[] cutV)
                    ? DisplaceWriter.Create(modeler, cutNet, cutU, cutV) : DisplaceWriter.Create(modeler, surfaceNet);
                if (surf == null) return null;
                keep.Add(surf);
                // Trims the surface with the placed outline at the given tolerance; an implausible
                // sheet counts as a failure.
                var sheet = surf.CreateTrimmedSheet5(trimCurves.ToArray(), false, tolerance) as Body2;
                if (sheet == null || !Plausible(sheet)) return null;
                return sheet;
            }

            // Every grid node must be placed; one failed node fails the whole piece.
            var grid = new double[tf.Nu, tf.Nv, 3];
            for (int i = 0; i < tf.Nu; i++)
                for (int j = 0; j < tf.Nv; j++)
                {
                    Vec3? p = place(tf.At(i, j));
                    if (p == null) { why = "a point could not be placed on the faces"; return null; }
                    grid[i, j, 0] = p.Value.X; grid[i, j, 1] = p.Value.Y; grid[i, j, 2] = p.Value.Z;
                }
            double[,,] net = BsplineFit.Interpolate(grid);
            Lap(0);
            List<double[]> placed = Placed(false);
            if (placed == null)
            {
                Lap(1);
                why = "a boundary point could not be placed on the faces";
                return null;
            }
            List<Curve> trim = Curves(placed);
            Lap(1);
            if (trim == null) { why = "a boundary point could not be placed on the faces"; return null; }
            // Zero for a strongly tilted loop, which disables the area check.
            expected = PlanArea(tf);
            double[,,] smooth = null;
            if (off != null)
            {
                // Nodes four or more steps from every node inside the outline are smoothed before
                // a separate net is fitted.
                bool[,] far = Far(tf, off, 4, out int farCount);
                if (farCount > 0) smooth = BsplineFit.Interpolate(GeoBuilder.SmoothOff(grid, far, 400, 0.05));
            }
            // The smoothed net is tried at 1e-5 and then 1e-4; only if both fail does the piece go
            // on to the plain net.
            if (smooth != null)
                foreach (double tol in new[] { 1e-5, 1e-4 })
                {
                    Body2 body = Trimmed(smooth, trim, tol);
                    if (body != null) { PieceSmoothed++; return body; }
                }
            int stat = 0;
            // Slot 0 counts trims at 1e-5 and slot 1 counts trims at 1e-4.
            foreach (double tol in new[] { 1e-5, 1e-4 })
            {
                Body2 body = Trimmed(net, trim, tol);
                if (body != null) { PieceStats[stat]++; return body; }
                stat++;
            }
            // A piece whose outline runs through all four grid corners is the whole surface, untrimmed.
            Vec3[] corners = { tf.At(0, 0), tf.At(tf.Nu - 1, 0), tf.At(tf.Nu - 1, tf.Nv - 1), tf.At(0, tf.Nv - 1) };
            // All outline points, including each edge's last point; a corner matches within 1e-4
            // mm.
            List<Vec3> boundary = tf.Loops[0].Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k])).ToList();
            if (corners.All(c => boundary.Any(p => (p - c).Length < 1e-4)))
            {
                // The whole surface over the parameter box 0…1 in u and v, counted in slot 2.
                Body2 sheet = modeler.CreateSheetFromSurface(DisplaceWriter.Create(modeler, net), new double[] { 0, 1, 0, 1 }) as Body2;
                if (sheet != null) { PieceStats[2]++; return sheet; }
            }
            // The last try uses the outline reversed, at 1e-4, and is counted in slot 3.
            List<Curve> reversedTrim = Curves(Placed(true));
            if (reversedTrim != null)
            {
                Body2 body = Trimmed(net, reversedTrim, 1e-4);
                if (body != null) { PieceStats[3]++; return body; }
            }
            why = "SOLIDWORKS could not trim a mapped face";
            return null;
        }

        // Grid nodes at least the given number of steps away from any node on the outline.
        private static bool[,] Far(TileFace tf, Func<Vec3, bool> off, int steps, out int count)
        {
            // The distance counted is in grid steps, diagonals included, from the nearest node
            // that the test does not mark as off.
            int nu = tf.Nu, nv = tf.Nv;
            var dist = new int[nu, nv];
            var queue = new Queue<(int, int)>();
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    // Nodes inside start at 0 and seed the search; nodes outside start unreached.
                    if (off(tf.At(i, j))) dist[i, j] = int.MaxValue;
                    else { dist[i, j] = 0; queue.Enqueue((i, j)); }
                }
            while (queue.Count > 0)
            {
                var (i, j) = queue.Dequeue();
                for (int di = -1; di <= 1; di++)
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        int x = i + di, y = j + dj;
                        // A node is queued again only when a shorter distance reaches it, so the
                        // search ends.
                        if (x >= 0 && y >= 0 && x < nu && y < nv && dist[x, y] > dist[i, j] + 1)
                        {
                            dist[x, y] = dist[i, j] + 1;
                            queue.Enqueue((x, y));
                        }
                    }
            }
            // If no node is inside, every node stays unreached and all count as far. For example,
            // with steps = 4, a node four diagonal steps from the nearest inside node is far.
            var far = new bool[nu, nv];
            count = 0;
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                    if (dist[i, j] >= steps) { far[i, j] = true; count++; }
            return far;
        }

        // The plan area of the outer loop, or 0 where the loop is tilted well out of the plan.
        internal static double PlanArea(TileFace tf)
        {
            if (tf.Loops.Count == 0) return 0;
            // Each edge's last point is dropped because it repeats the next edge's first.
            var pts = tf.Loops[0].Edges.SelectMany(e => Enumerable.Range(0, e.Count - 1).Select(k => e[k])).ToList();
            // Newell's sums: the vector's length is twice the loop's area, and its z part is twice
            // the plan area.
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Vec3 a = pts[i], b = pts[(i + 1) % pts.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            double full = Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2, plan = Math.Abs(nz) / 2;
            // The plan area must be at least 90 % of the full area. For example, a loop tilted 20°
            // (cos 0.94) keeps its plan area, while 30° (0.87) gives 0.
            return plan >= 0.9 * full ? plan : 0;
        }

        // Cuts single-loop pieces that are wide and fill little of their box across the middle of their
        // width, one at a time, at most 64 times. Returns how many cuts were made.
        private static int Chop(CustomTile tile, Func<TileFace, double, double, double?> zAt, double sample)
        {
            int cuts = 0;
            // A split that adds no face ends the loop without counting, so the result is the
            // number of splits that worked.
            for (; cuts < 64; cuts++)
            {
                TileFace wide = null;
                double at = 0;
                foreach (TileFace f in tile.Faces)
                {
                    if (f.Loops.Count != 1) continue;
                    double area = PlanArea(f);
                    if (area <= 0) continue;
                    var pts = f.Loops[0].Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k])).ToList();
                    double x0 = pts.Min(q => q.X), x1 = pts.Max(q => q.X), y0 = pts.Min(q => q.Y), y1 = pts.Max(q => q.Y);
                    double fill = area / ((x1 - x0) * (y1 - y0));
                    // Only pieces at least 20 mm wide and no taller than they are wide are
                    // considered.
                    if (x1 - x0 < 20 || x1 - x0 < y1 - y0) continue;
                    // For example, a 60 × 10 mm box holding 500 mm² fills 0.83, which is under
                    // 0.95 while wider than 50 mm, so it is cut at x = 30 across its middle.
                    if (fill < 0.7 || fill < 0.95 && x1 - x0 > 50)
                    {
                        wide = f;
                        at = (x0 + x1) / 2;
                        break;
                    }
                }
                if (wide == null) break;
                int before = tile.Faces.Count;
                GeoCustomTile.SplitAcross(tile, f => ReferenceEquals(f, wide), at, zAt, sample);
                if (tile.Faces.Count == before) break;
            }
            return cuts;
        }

        // The surface's height over a plan point, by Newton steps in the plan from its projection;
        // null where that does not converge.
        internal static double? HeightAt(NurbsSurface ns, Vec3 at)
        {
            // Starts from the projection's parameters and solves for the (u, v) whose surface
            // point has the wanted plan x and y; units are metres.
            ns.Project(at, out double u, out double v);
            for (int it = 0; it < 30; it++)
            {
                Vec3 p = ns.Point(u, v);
                double dx = p.X - at.X, dy = p.Y - at.Y;
                // Converged when the plan distance is under 1e-9 m.
                if (dx * dx + dy * dy < 1e-18) return p.Z;
                ns.Derivatives(u, v, out Vec3 du, out Vec3 dv);
                double det = du.X * dv.Y - du.Y * dv.X;
                // A near-singular plan Jacobian stops the iteration and gives null.
                if (Math.Abs(det) < 1e-20) break;
                // One Newton step using the inverse of the 2 × 2 plan Jacobian, with u and v
                // clamped to the surface's range.
                u = Math.Max(ns.UMin, Math.Min(ns.UMax, u - (dx * dv.Y - dy * dv.X) / det));
                v = Math.Max(ns.VMin, Math.Min(ns.VMax, v - (du.X * dy - du.Y * dx) / det));
            }
            // Also null after 30 steps without converging.
            return null;
        }
    }
}
