/*
 * Turns a set of model faces into a relief pattern of cells and returns the finished bodies.
 * BuildOnce maps the faces into a flat plane, lays out the cells there and checks the count. It
 * then builds every facet, custom tile and sketch region as a sheet body, and makes the border
 * strip of the faces' own surface around the cells. Cells at the edge are sorted out for sewing or
 * for boolean tool bodies. The mapper, the frame cache, the shared keepAlive list and the static
 * flags set along the way all feed the final SewAndClose call, so the steps must run in this
 * order.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>Builds the whole pattern once.</summary>
        static List<Body2> BuildOnce(SldWorks app, IList<Face2> faces, GeoSettings s, GeoResult result, Action<string, int, int> report = null, CancellationToken ct = default(CancellationToken), Action<List<Body2>> relief = null)
        {
            // The total stopwatch runs from here through SewAndClose, so the reported time covers
            // the whole build, including the on-model branch.
            Stopwatch total = Stopwatch.StartNew();
            Modeler modeler = (Modeler)app.GetModeler();
            CrashTrail.Check();
            // Each milestone goes into the crash trail first, so a crash inside a SOLIDWORKS call
            // still shows how far the build got.
            CrashTrail.Mark("build: " + faces.Count + " face(s), Mapping " + s.Mode + ", Output " + s.Output + "; mapping the faces");
            report?.Invoke("Analysing faces", 0, 0);
            // The on-model mode returns here, before any mapping, so none of the flat layout below
            // applies to it.
            if (s.OnModel) return BuildOnModel(modeler, faces, s, result, report, ct, relief, total);

            SurfaceMapper mapper = new SurfaceMapper(app, faces, MapperSettings(s));
            // Follow edges and modifiers are both updated against this mapper, so their picks are
            // placed in the same flat coordinates the layout uses.
            FollowAnchors.Update(mapper, s.FollowEdges);
            FollowAnchors.Update(mapper, s.Modifiers);
            if (CrashTrail.On)                                                      // where each follow pick maps, which side of the outline it is nearest to, and how long that side is
            {
                // Diagnostic only: for each follow pick it logs the outline side it lands nearest
                // to and how far away it is, so a pick snapped to the wrong side can be spotted.
                List<OutlineSide> picked = EdgeFlow.Sides(mapper.Outline);
                foreach (SidePick p in s.FollowEdges.SelectMany(e => e.Sides))
                {
                    OutlineSide onSide = EdgeFlow.Nearest(picked, new Vec2(p.X, p.Y), out double pickGap);
                    CrashTrail.Mark($"follow pick ({p.X:0.###}, {p.Y:0.###}) on model {p.OnModel} ({p.PX:0.###}, {p.PY:0.###}, {p.PZ:0.###}) mapping {p.Mapping} → side {onSide?.Number} of {picked.Count} at {pickGap:0.###} mm "
                        + $"(reach {EdgeFlow.PickReach(mapper.Outline):0.#}, length {onSide?.Length:0.#})");
                }
            }
            // The surface is baked only when some modifier needs the surface field; otherwise each
            // cell queries the mapper on its own.
            if (SurfaceField.Needed(s.Modifiers))                                   //  one resample over the whole area, shared by every cell
                mapper.BakeSurface();

            Vec2 min = mapper.ExtentMin, max = mapper.ExtentMax;
            FaceOutline outline = mapper.Outline;
            // The result gets the outline and extent before the layout runs, so a layout exception
            // still leaves them in place for the caller.
            result.Outline = outline;
            result.Min = min; result.Max = max;
            result.Mode = mapper.Mode; result.Info = mapper.Info;
            result.Faces = faces.Count;

            GeoLayout layout;
            // JunctionStepNow is a static flag that only GeoLayout.Build should see, so it is set
            // just before the call.
            GeoSettings.JunctionStepNow = s.CutAtEdge && GeoSettings.SewOnEdgeNow && EdgeSewn && !_edgeSewnOff && JunctionStep;
            // The finally block clears the flag even when the build throws, so a failed run cannot
            // leave it set for the next one.
            try { layout = GeoLayout.Build(s, outline, min, max, false); }
            finally { GeoSettings.JunctionStepNow = false; }
            // Notes are joined with " · ". A null Info gets the note alone, so the text never
            // starts with the separator.
            if (layout.FitNote != null) result.Info = (result.Info != null ? result.Info + " · " : "") + layout.FitNote;
            result.Cells = layout.Cells;
            result.Facets = layout.FaceCount;
            result.BorderFacets = layout.BorderFacets;
            result.KeepOutCells = layout.LockedCells;
            // Zero facets is an error with two messages. If cells were dropped, whole cells did
            // not fit; otherwise no cell touched the faces at all.
            if (layout.FaceCount == 0)
                throw new InvalidOperationException(layout.DroppedCells > 0
                    ? "No whole cell fits on the faces (only whole cells are built): use a smaller cell size, or move the pattern."
                    : "No cell lies on the faces (check the cell size and offset).");
            // The facet cap is checked before any body is made, so a too-fine pattern fails fast
            // instead of after a long build.
            if (layout.FaceCount > s.MaxFacets)
                throw new InvalidOperationException($"{layout.FaceCount:N0} facets is more than 'Max facets' ({s.MaxFacets:N0}). Increase the cell size or the limit.");

            // The frame cache wraps the mapper. Every flat point below is turned into a 3D origin
            // and normal through it.
            FrameCache frames = new FrameCache(mapper, outline);
            // the faces meeting at a smooth edge: the frames there are snapped onto that edge
            if (s.CutAtEdge && GeoSettings.SewOnEdgeNow && SnapSoftEdges && EdgeSewn && !_edgeSewnOff && outline.SoftEdges.Count > 0)
            {
                EdgeSnap snap = EdgeSnap.Build(faces, false);
                // The junction polygons are passed only when junctions go by booleans; otherwise
                // null is passed and the snapping ignores them.
                frames.SnapToSoftEdges(outline.SoftEdges, snap, JunctionsByBooleans ? layout.JunctionPolys : null);
            }
            // EdgeMeasure is an optional diagnostic buffer. Everything up to the layout trail mark
            // only writes to it and changes nothing in the build.
            if (EdgeMeasure != null && outline.SoftEdges.Count > 0)
            {
                // Smooth segment ends are counted by a key rounded to 1e-4. An end met once is the
                // open end of a run; an end met twice lies inside one.
                Dictionary<(long, long), (Vec2 P, int N)> ends = new Dictionary<(long, long), (Vec2, int)>();
                foreach ((Vec2 a, Vec2 b) in outline.SoftEdges)
                    foreach (Vec2 q in new[] { a, b })
                    {
                        var k = ((long)Math.Round(q.X * 1e4), (long)Math.Round(q.Y * 1e4));
                        // Example: segments (0,0)-(1,0) and (1,0)-(2,0). (1,0) gets N = 2, while
                        // (0,0) and (2,0) get N = 1, so they are the run's two ends.
                        ends[k] = ends.TryGetValue(k, out var e) ? (q, e.N + 1) : (q, 1);
                    }
                List<Vec3> corners = new List<Vec3>();              // the real sharp corners, to measure the runs' ends against
                // The corners are the start and end vertices of the faces' boundary edges, in
                // model units, used below as the reference for each run end.
                foreach (BoundaryEdge e in EdgeKinds.Of(faces))
                    foreach (Vertex v in new[] { e.Edge.GetStartVertex() as Vertex, e.Edge.GetEndVertex() as Vertex })
                        if (v?.GetPoint() is double[] p) corners.Add(new Vec3(p[0], p[1], p[2]));
                if (SurfaceMapper.SoftEdgeTrace != null)
                {
                    foreach (string t in SurfaceMapper.SoftEdgeTrace.Take(30)) EdgeMeasure.AppendLine("    " + t);
                    // The trace is cleared after its first 30 lines are copied, so the next build
                    // does not print stale lines.
                    SurfaceMapper.SoftEdgeTrace.Clear();
                }
                var softPts = outline.SoftEdges.SelectMany(x => new[] { x.Item1, x.Item2 }).ToList();
                EdgeMeasure.AppendLine(FormattableString.Invariant($"  smooth segments: {outline.SoftEdges.Count}, x {softPts.Min(q => q.X):0.##} … {softPts.Max(q => q.X):0.##}, y {softPts.Min(q => q.Y):0.##} … {softPts.Max(q => q.Y):0.##}; ends (once) {ends.Values.Count(x => x.N == 1)}, (more) {ends.Values.Count(x => x.N > 2)}"));
                foreach ((Vec2 a, Vec2 b) in outline.SoftEdges.Where(x => Math.Abs(x.Item1.X) > 38 || Math.Abs(x.Item2.X) > 38).Take(12))
                    EdgeMeasure.AppendLine(FormattableString.Invariant($"    soft ({a.X:0.###}, {a.Y:0.###}) → ({b.X:0.###}, {b.Y:0.###})"));
                foreach (var end in ends.Values.Where(x => x.N == 1))
                {
                    Vec2 q = end.P;
                    SurfaceFrame? at = frames.Get(q);
                    if (at == null) continue;
                    // Origins are in metres, so the distance is scaled by 1e6 to print µm. With no
                    // corners it is NaN rather than a misleading number.
                    double runFromEdge = corners.Count == 0 ? double.NaN : corners.Min(c => (c - at.Value.Origin).Length);
                    EdgeMeasure.AppendLine(FormattableString.Invariant($"  smooth run ends at ({q.X:0.###}, {q.Y:0.###}) mm = ({at.Value.Origin.X * 1e3:0.##}, {at.Value.Origin.Y * 1e3:0.##}, {at.Value.Origin.Z * 1e3:0.##}): {runFromEdge * 1e6:0.#} µm from the nearest real corner"));
                }
            }

            if (CrashTrail.On) CrashTrail.Mark($"layout: {mapper.Mode}, {layout.FaceCount} facets ({layout.BorderFacets} border), {layout.CustomCells.Count} custom cells");
            // The patch timers are static and shared, so they are zeroed here. Otherwise
            // PatchProfile would add this build to the last one.
            Array.Clear(PatchTimes, 0, PatchTimes.Length);                          // what is spent on which part of the patching
            PatchPerThousand.Clear(); PatchCount = 0;

            // Solid tiles return here through their own builder, so the sheet path, border strip
            // and edge sewing below never run for them.
            if (s.SolidTiles) return SolidTiles(modeler, layout, frames, s, outline, result, total, report, ct);
            // With a crease network, the sketch quads are worked out now; the strip pass and the
            // region loop below read layout.Quads.
            if (layout.Network != null) layout.Quads = layout.SketchQuads(s, true);
            // Samples per side are clamped to 3…17. A setting of 20 gives 17 and a setting of 1
            // gives 3. The value 3 is also the coarse retry grid used below.
            int n = Math.Max(3, Math.Min(17, s.Samples));

            if (s.PullOn)
            {
                report?.Invoke("Pull directions", 0, 0);
                // Pull directions are set per tile before any grid is sampled, so the samples
                // below already lean the way each cell is pulled.
                PullTiles(faces, mapper, layout, frames, s, outline, n, result);
            }
            // Low cuts are faded only after PullTiles, because the fade reads the pulled tiles.
            if (s.PullOn) layout.FadeLowCuts(s);

            if (s.PullOn)
            {
                // Cells that cannot be pulled are dropped from the layout and only counted in
                // Info, so the build goes on without them.
                int pullLeft = layout.LeavePullFlatOut();
                if (pullLeft > 0)
                    result.Info = (result.Info != null ? result.Info + " · " : "") + $"pull: {pullLeft} cell(s) that do not fit left out";
            }

            // cells where the faces bend tighter than the cells' height are left out
            List<Vec2> tightFailed = new List<Vec2>();
            // The frames give the bend radius under each cell. Cells whose height exceeds it are
            // removed, and their centres are collected for gap markers.
            int tightBends = layout.LeaveTightBendsOut(frames.Get, out double tightRadius, tightFailed);
            if (tightBends > 0)
            {
                result.Info = (result.Info != null ? result.Info + " · " : "")
                    + FormattableString.Invariant($"⚠ {tightBends} cell(s) left out: the faces bend tighter than their height there (radius down to {tightRadius:0.##} mm) — a lower height or smaller cells keep them");
                foreach (Vec2 c in tightFailed) GapAt(result, frames, c);
                // A build is refused only if nothing at all is left: no facets, no custom cells
                // and no sketch pieces.
                if (layout.Facets.Count == 0 && layout.CustomCells.Count == 0 && layout.SketchPieces.Count == 0)
                    throw new InvalidOperationException(FormattableString.Invariant($"Every cell would fold: the faces bend tighter than the cells' height (radius down to {tightRadius:0.##} mm). Use a lower height or smaller cells."));
            }

            // Sheets carry their cell centre so they can be sorted by position at the end and
            // removed by centre when a cut cell is left out.
            List<(Body2 Body, Vec2 At)> sheets = new List<(Body2 Body, Vec2 At)>(layout.FaceCount);
            int netLost = 0;
            // At most four passes each remove the regions still marked as failed. Removing one
            // region can cause another to fail, so the loop checks again.
            for (int fix = 0; fix < 4 && s.StripToEdge && layout.Quads != null && layout.Quads.Failed.Count > 0; fix++)
                netLost += layout.LeaveRegionsOut(layout.Quads.Failed.Keys.ToList(), s);
            if (netLost > 0)
                result.Info = (result.Info != null ? result.Info + " · " : "") + $"⚠ {netLost} region(s) left flat (they could not be split into patches)";
            // Regions that still fail after the four passes stop the build. The message gives the
            // first failure's reason.
            if (s.StripToEdge && layout.Quads != null && layout.Quads.Failed.Count > 0)
                throw new InvalidOperationException("At the border: some regions could not be split into patches (" + layout.Quads.Failed.Values.First() + "). Change the creases there.");
            // The border strip is built only if strip-to-edge is on and something was laid out.
            // Later steps assume stripNets is non-null whenever this flag is set.
            bool stripOnCut = s.StripToEdge && (layout.Facets.Count > 0 || layout.CustomCells.Count > 0 || layout.SketchPieces.Count > 0);
            // _edgeSewNow is static state that the helpers below read. It is set before any facet
            // is sampled.
            _edgeSewNow = s.CutAtEdge && EdgeSewn && !_edgeSewnOff;
            _edgeSew = null;
            Dictionary<GeoTile, List<(Vec3 P, bool Non)>> edgePoints = _edgeSewNow ? new Dictionary<GeoTile, List<(Vec3, bool)>>() : null;  // the edge points, taken where each edge cell's surface is fitted
            List<StripNet> stripNets = stripOnCut ? StripNets(layout, s, n) : null;
            _pushedOffEdge = stripNets != null && s.CutAtEdge && StripOffEdge > 0 && outline != null;
            // The grids are copied before PushOffEdge changes them in place. The imprint retry
            // below swaps these copies back in.
            Dictionary<StripNet, Vec2[,]> unpushed = _pushedOffEdge ? stripNets.ToDictionary(x => x, x => (Vec2[,])x.Grid.Clone()) : null;
            if (_pushedOffEdge) PushOffEdge(stripNets, outline, StripOffEdge);
            // Every rim point must lie on the faces; otherwise the faces' surface could not meet
            // the cells, so the build stops here before any body is made.
            if (stripOnCut && !StripRimOnFaces(stripNets, frames, out double stripOff))
                throw new InvalidOperationException($"At the border: the cells' rim does not lie on the faces (up to {stripOff:0.####} mm high), so the faces' own " +
                    "surface cannot join them.");
            // RimSides gets one bit per side: side k is bit 1 << k. A side is marked only if it is
            // not already a wall side. Example: WallSides 0b0101 and side 1 sets bit 0b0010.
            if (stripOnCut && s.Profile == GeoProfile.FlatPanels)
                foreach (var (net, side) in StripRim(stripNets, frames))
                    if (net.Facet != null && (net.WallSides & (1 << side)) == 0) net.Facet.RimSides |= 1 << side;
            // Edge cells are grouped by tile and each tile's own rim is marked the same way, so
            // their lids run onto the faces on open sides.
            if (s.CutAtEdge && s.Profile == GeoProfile.FlatPanels)
                foreach (IGrouping<GeoTile, GeoFacet> group in layout.Facets.Where(f => f.Tile != null && f.Tile.AtEdge && !f.Wall).GroupBy(f => f.Tile))
                    foreach (var (net, side) in StripRim(group.Select(f => EdgeNet(layout, f, n)).ToList(), frames))
                        if ((net.WallSides & (1 << side)) == 0) net.Facet.RimSides |= 1 << side;
            // gap is passed by ref to every Samples call and collects a value over the whole build
            // that is finally handed to SewAndClose.
            double gap = 0;
            HashSet<GeoTile> refusedCutTiles = new HashSet<GeoTile>();
            TimeSpan mapTime = TimeSpan.Zero, patchTime = TimeSpan.Zero;
            // keepAlive is passed to every builder and then to SewAndClose, so objects added to it
            // stay referenced until the whole build is done.
            List<object> keepAlive = new List<object>();
            List<int> order = Enumerable.Range(0, layout.Facets.Count).ToList();
            bool named = result.NamesKept;
            // Lids go to the stream path only when face names are kept and streams are enabled.
            // Otherwise direct stays null and every lid gets its own patch.
            List<(int Index, double[,,] Grid, Vec2 At, bool Flat, GeoTile Tile)> direct = named && GeoStreams.Enabled ? new List<(int, double[,,], Vec2, bool, GeoTile)>() : null;
            List<Body2> directBodies = new List<Body2>();
            int directFacets = 0;
            List<Body2> stripParts = new List<Body2>();
            // Edge cells' sheets are held back by tile here instead of going to sheets, because
            // they are sewn or made into tools as a group later.
            Dictionary<GeoTile, List<Body2>> atEdgeTools = s.CutAtEdge ? new Dictionary<GeoTile, List<Body2>>() : null;
            GeoStreams streams = null;

            // the lids are built in an order where every partner is made before its neighbours
            bool reorder = stripOnCut && s.Profile == GeoProfile.FlatPanels && LeaveRefusedCellsOut
                && layout.Facets.Any(x => x.Tile.Cut);
            // The cut cells' facets come first, so their refusals are known before the rest.
            bool FlatLid(GeoFacet f) => f.Tile.Cut;
            int FlatOrderKey(GeoFacet f) => f.Tile.Cut ? 0 : 1;
            if (reorder)
                order = order.OrderBy(i => FlatOrderKey(layout.Facets[i])).ThenBy(i => i).ToList();
            // lastCut is the loop position of the last flat lid. The rebuild of panels next to
            // refused cut cells runs once, right after that position.
            int lastCut = reorder ? order.FindLastIndex(i => FlatLid(layout.Facets[i])) : -1;
            // The rebuild below only replaces facets that have an entry here.
            Dictionary<int, List<Body2>> builtOf = reorder ? new Dictionary<int, List<Body2>>() : null;
            // A built body takes its label when face names are kept, and a facet's bodies are
            // noted for that rebuild.
            void Register(Body2 body, int label) { if (named) Label(body, label); }
            void OutNote(int facet, Body2 body)
            {
                if (builtOf == null) return;
                if (!builtOf.TryGetValue(facet, out List<Body2> bodies)) builtOf[facet] = bodies = new List<Body2>();
                bodies.Add(body);
            }

            // one facet: a wall, a plane face, a streamed lid or a patch
            void BuildFacet(int oi, int i, GeoFacet f)
            {
                bool flatCentre = f.FlatCentre;
                Vec2 P(double a, double b) => layout.Warp(f.At(a, b));
                Stopwatch sw = Stopwatch.StartNew();
                // _bentByField is static and set inside Samples. It is cleared first so the flag
                // read after sampling belongs to this facet only.
                _bentByField = false;
                double[,,] grid = Samples(layout, f, n, frames, s, ref gap, flatCentre);
                if (EdgeMeasure != null && grid != null && f.Wall && outline != null) MeasureWall(layout, f, grid, outline, faces);
                bool reliefBend = _bentByField;
                // Time spent sampling counts as mapping. The stopwatch then restarts so the patch
                // time after it is kept apart.
                mapTime += sw.Elapsed; sw.Restart();
                if (f.Wall && grid != null)
                {
                    // a wall whose width is ~0 is left out; a wide one may be built in pieces along it
                    double width = 0;
                    // Width is the largest straight distance between a wall's first and last
                    // column over all rows, so a wall narrow at one end still counts as wide.
                    int last = grid.GetLength(1) - 1;
                    for (int j = 0; j < grid.GetLength(0); j++)
                        width = Math.Max(width, Math.Sqrt(Math.Pow(grid[j, last, 0] - grid[j, 0, 0], 2) + Math.Pow(grid[j, last, 1] - grid[j, 0, 1], 2) + Math.Pow(grid[j, last, 2] - grid[j, 0, 2], 2)));
                    // Under 2e-6 in grid units (2 µm, as the grid is in metres) the wall is
                    // skipped with no failure counted.
                    if (width < 2e-6) return;
                    // A low wall is left out only if five points along its base, at 0, 0.25, 0.5,
                    // 0.75 and 1, all come down on the faces' edge. It is counted in LowWalls, not
                    // as a failure.
                    if (s.CutAcrossOnEdge && width < LowWallOnEdge && outline != null
                        && Enumerable.Range(0, 5).All(w => WallFootOnEdge(layout, f, outline, w * 0.25)))
                    {
                        result.LowWalls++;
                        return;
                    }
                    if (SplitSignWalls && f.Of != null)
                    {
                        // WallStretches returns parameter ranges along the wall. Only two or more
                        // ranges lead to a split; otherwise the wall is built whole below.
                        List<(double A, double B)> pieces = WallStretches(layout, f, grid, frames);
                        if (pieces != null && pieces.Count > 1)
                        {
                            int made = 0;
                            foreach ((double lo, double hi) in pieces)
                            {
                                GeoFacet piece = new GeoFacet
                                {
                                    Of = f.Of, Tile = f.Tile, Top = f.Top, Wall = true, FlatCentre = f.FlatCentre,
                                    Sub = (x, y) => f.Sub(lo + (hi - lo) * x, y),
                                };
                                // A wall piece is a strip along the base, so its corners are set
                                // from two base points: the start (P00 and P01) and the end (P10
                                // and P11).
                                piece.P00 = piece.P01 = piece.At(0, 0); piece.P10 = piece.P11 = piece.At(1, 0);
                                double[,,] pg = Samples(layout, piece, n, frames, s, ref gap, flatCentre);
                                Body2 sheet = pg == null ? null : Patch(modeler, pg, keepAlive);
                                if (sheet != null)
                                {
                                    // Labels are the facet index plus one, so every piece of the
                                    // wall shares its parent facet's label.
                                    Register(sheet, 1 + i);
                                    if (atEdgeTools != null && f.Tile.AtEdge) { List<Body2> bs; if (!atEdgeTools.TryGetValue(f.Tile, out bs)) atEdgeTools[f.Tile] = bs = new List<Body2>(); bs.Add(sheet); }
                                    else { sheets.Add((sheet, f.Tile.Cell.Center)); OutNote(i, sheet); }
                                    made++;
                                }
                            }
                            // The split counts only if every piece was built. Otherwise the wall
                            // is a failure, and its cut tile is marked as refused when it can be
                            // left out.
                            if (made == pieces.Count) { result.WallsSplit++; patchTime += sw.Elapsed; return; }
                            result.Failed++;
                            GapAt(result, frames, f.Tile.Cell.Center, grid);
                            if (f.Tile.Cut && (!f.Tile.AtEdge || _edgeSewNow)) refusedCutTiles.Add(f.Tile);
                            patchTime += sw.Elapsed;
                            return;
                        }
                    }
                }
                // flat panels: where the cell still reads straight, the lid is a plane face
                if (s.PlanePanelsFlat && grid != null && !flatCentre
                    && ((f.RimSides == 0 && f.Of == null && !reliefBend) || Straight(grid)))
                {
                    Vec3[] loop = CornerLoop(grid, out Vec3 nrm);
                    // If the plane face cannot be made, control falls through to the streamed or
                    // patched lid below instead of failing.
                    if (loop != null && PlaneSheet(modeler, loop, nrm, keepAlive) is Body2 plane)
                    {
                        Register(plane, 1 + i);
                        if (atEdgeTools != null && f.Tile.AtEdge) { List<Body2> bs; if (!atEdgeTools.TryGetValue(f.Tile, out bs)) atEdgeTools[f.Tile] = bs = new List<Body2>(); bs.Add(plane); }
                        else sheets.Add((plane, f.Tile.Cell.Center));
                        result.PlaneFaces++; patchTime += sw.Elapsed; return;
                    }
                }
                // named faces: the fitted lid is kept for the stream passes instead of its own SOLIDWORKS patch
                if (direct != null && oi < layout.Facets.Count && grid != null && !f.Tile.Cut)
                {
                    // The grid is fitted as a B-spline here; a folded fit is not streamed.
                    double[,,] quintic = BsplineFit.Interpolate(grid);
                    PatchTimes[0] += sw.Elapsed.TotalSeconds;
                    patchTime += sw.Elapsed;
                    // A folded fit falls through to a SOLIDWORKS patch. The fit time was already
                    // added to patchTime, so the stopwatch restarts to avoid counting it twice.
                    if (!FacetShape.Folded(quintic))
                    {
                        direct.Add((i, quintic, f.Tile.Cell.Center, flatCentre, f.Tile));
                        return;
                    }
                    sw.Restart();
                }
                Body2 body = grid == null ? null : Patch(modeler, grid, keepAlive);
                bool fine = body != null;
                // If the fine grid is refused and n is above 3, the facet is sampled again at 3 ×
                // 3 and patched. fine stays false, so the log below reads "coarse".
                if (body == null && grid != null && n > 3)
                {
                    // a coarser grid where the fine one is refused
                    double[,,] spare = Samples(layout, f, 3, frames, s, ref gap, flatCentre);
                    if (spare != null) body = Patch(modeler, spare, keepAlive);
                }
                // The piece log writes one line per cut piece: outcome, sharpest angles, cusp, cut
                // sides, centre and settings. Any error writing it is swallowed.
                if (PieceLog && f.Of != null && !f.Wall)      //  opt-in: the sharpest corner angles of a piece, with what was built
                    try
                    {
                        (double sharpFine, double sharpCoarse) = GeoCut.SharpestCornerAngles(f);
                        System.IO.File.AppendAllText(System.IO.Path.Combine(AppPaths.Local, "piece-angles.log"),
                            FormattableString.Invariant($"{(fine ? "ok" : body != null ? "coarse" : "refused")};{sharpFine:0.##};{sharpCoarse:0.##};{GeoCut.Cusp(f)};{f.CutSides};{f.Tile.Cell.Center.X:0.##};{f.Tile.Cell.Center.Y:0.##};{s.Lattice};{s.Profile};{s.BorderMargin}") + Environment.NewLine);
                    }
                    catch { /* the log is optional: the build carries on */ }
                if (body == null)
                {
                    result.Failed++;
                    // Cut or pieced cells are listed in FailedCutAt. Cut tiles are added to
                    // refusedCutTiles only if they are inside, or at the edge while sewing on
                    // edge.
                    if (f.Of != null || f.Tile.Cut) result.FailedCutAt.Add(f.Tile.Cell.Center);
                    if (f.Tile.Cut && (!f.Tile.AtEdge || _edgeSewNow)) refusedCutTiles.Add(f.Tile);
                    GapAt(result, frames, f.Tile.Cell.Center, grid);
                    // When sampling itself failed (null grid), the last point the frames could not
                    // place is logged instead of a mask.
                    FailureLog.Add(f, grid, result.Failed, grid != null ? (Vec2?)null : frames.LastUnplaced,
                        grid == null ? null : ExtendedMask(layout, f, grid, frames));
                    patchTime += sw.Elapsed;
                    return;
                }
                Register(body, 1 + i);
                // Facet notes for the fault report are keyed by the same label as the body, so a
                // fault on a body can be traced back to its cell.
                if (SolidFaults != null)      // notes on the built facet, for the fault report
                {
                    (FacetNotes ?? (FacetNotes = new Dictionary<int, string>()))[1 + i] = FormattableString.Invariant($"{(f.Wall ? "a wall" : f.Of != null ? "a piece" : "a facet")}{(f.Top ? " (top)" : "")} of the cell at ({f.Tile.Cell.Center.X:0.##}, {f.Tile.Cell.Center.Y:0.##}), cut sides {f.CutSides}, samples {grid.GetLength(0)}×{grid.GetLength(1)}, corners ({P(0, 0).X:0.###}, {P(0, 0).Y:0.###}) ({P(1, 0).X:0.###}, {P(1, 0).Y:0.###}) ({P(1, 1).X:0.###}, {P(1, 1).Y:0.###}) ({P(0, 1).X:0.###}, {P(0, 1).Y:0.###})");
                    if (f.Wall)                      // a wall's height and lean along it
                    {
                        StringBuilder ends = new StringBuilder(" | wall, height / lean aside (mm) along it:");
                        int rows = grid.GetLength(0), cols = grid.GetLength(1);
                        for (int j2 = 0; j2 < rows; j2++)
                        {
                            Vec3 a = new Vec3(grid[j2, 0, 0], grid[j2, 0, 1], grid[j2, 0, 2]), b = new Vec3(grid[j2, cols - 1, 0], grid[j2, cols - 1, 1], grid[j2, cols - 1, 2]);
                            SurfaceFrame? fr = frames.Get(layout.Warp(f.At((double)j2 / (rows - 1), 0)));
                            if (fr == null) continue;
                            // The chord across the wall is split along the surface normal.
                            // Example: chord (0, 1, 0.2) mm with normal (0, 0, 1) gives height 0.2
                            // and lean 1.
                            Vec3 chord = b - a; double up = chord.Dot(fr.Value.Normal); ends.Append(FormattableString.Invariant($" {up * 1e3:0.###}/{(chord - fr.Value.Normal * up).Length * 1e3:0.###}"));
                        }
                        FacetNotes[1 + i] += ends.ToString();
                    }
                    // grid.Length counts rows × columns × 3, so only grids of up to 90 points,
                    // such as 9 × 10, are written out in full.
                    if (f.Of != null && grid.Length <= 270) { StringBuilder sb = new StringBuilder(" | grid (mm, a row per s):"); for (int j = 0; j < grid.GetLength(0); j++) { sb.Append(" ["); for (int k = 0; k < grid.GetLength(1); k++) sb.Append(FormattableString.Invariant($"({grid[j, k, 0] * 1e3:0.####} {grid[j, k, 1] * 1e3:0.####} {grid[j, k, 2] * 1e3:0.####})")); sb.Append("]"); } FacetNotes[1 + i] += sb.ToString(); }
                }
                // Edge cells keep their sheets per tile and also record their edge points from the
                // fitted grid, for sewing them in later.
                if (atEdgeTools != null && f.Tile.AtEdge) { List<Body2> bs; if (!atEdgeTools.TryGetValue(f.Tile, out bs)) atEdgeTools[f.Tile] = bs = new List<Body2>(); bs.Add(body); if (edgePoints != null && grid != null && outline != null) EdgePointsOf(layout, f, grid, outline, edgePoints); }
                else { sheets.Add((body, f.Tile.Cell.Center)); OutNote(i, body); }
                if (flatCentre) result.FlatFacets++;
                patchTime += sw.Elapsed;
            }

            for (int oi = 0; oi < order.Count; oi++)
            {
                int i = order[oi];
                // Cancellation and progress are checked every 64 facets, so a cancel takes effect
                // within one batch.
                if (oi % 64 == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    report?.Invoke("Building facets", oi, order.Count);
                }
                GeoFacet f = layout.Facets[i];
                if (CrashTrail.On) CrashTrail.Mark($"facet {i} cell ({f.Tile.Cell.Center.X:0.##}, {f.Tile.Cell.Center.Y:0.##})");
                int sheetsBefore = sheets.Count;
                BuildFacet(oi, i, f);
                foreach (var made in sheets.Skip(sheetsBefore)) OutNote(i, made.Body);
                // The rebuild runs once, right after the last flat lid. It needs at least one
                // refused cut cell, no more than MaxCellsLeftOut of them, and strip nets.
                if (reorder && oi == lastCut && refusedCutTiles.Count > 0 && refusedCutTiles.Count <= MaxCellsLeftOut && stripNets != null)
                {
                    // the panels beside the refused cut cells are made again with their sides towards those cells on the faces
                    Dictionary<GeoFacet, int> rimNew = layout.Facets.ToDictionary(x => x, x => x.RimSides);
                    // The rim is worked out again without the refused tiles, so neighbours now see
                    // those sides as open onto the faces.
                    foreach ((StripNet net, int side) in StripRim(stripNets.Where(x => x.Facet != null && !refusedCutTiles.Contains(x.Facet.Tile)).ToList(), frames))
                        if (net.Facet != null && (net.WallSides & (1 << side)) == 0) net.Facet.RimSides |= 1 << side;
                    int redone = 0;
                    for (int i2 = 0; i2 <= lastCut; i2++)
                    {
                        int idx = order[i2]; GeoFacet fl = layout.Facets[idx];
                        if (fl.RimSides == rimNew[fl]) continue;
                        if (refusedCutTiles.Contains(fl.Tile)) continue;
                        if (builtOf == null || !builtOf.TryGetValue(idx, out List<Body2> old)) continue;
                        double[,,] g2 = Samples(layout, fl, n, frames, s, ref gap, fl.FlatCentre);
                        Body2 rb = g2 == null ? null : Patch(modeler, g2, keepAlive);
                        if (rb == null) continue;                                 //  no replacement: the old body stays
                        HashSet<Body2> oldSet = new HashSet<Body2>(old);
                        // The old bodies are removed from sheets before the new patch is added. If
                        // the patch fails, the old body is kept instead.
                        sheets.RemoveAll(x => oldSet.Contains(x.Body));
                        Register(rb, 1 + idx);
                        sheets.Add((rb, fl.Tile.Cell.Center));
                        builtOf[idx] = new List<Body2> { rb };
                        redone++;
                    }
                    if (redone > 0) Log.Info("Geo", $"flat panels: {refusedCutTiles.Count} cut cell(s) refused - {redone} cut panel(s) beside them made again with their sides towards them on the faces");
                }
                // The stream pass runs once, at the last loop position, after every lid has
                // decided whether it streams.
                if (direct != null && direct.Count > 0 && oi == layout.Facets.Count - 1)
                {
                    Stopwatch patchSw = Stopwatch.StartNew();
                    if (streams == null) streams = new GeoStreams(modeler, keepAlive);
                    List<GeoTile> cellList = direct.Select(x => x.Tile).Distinct().ToList();
                    Dictionary<GeoTile, int> cellAt = new Dictionary<GeoTile, int>();
                    for (int c = 0; c < cellList.Count; c++) cellAt[cellList[c]] = c;
                    List<long> kindOf = cellList.Select(Kind).ToList();            // a cell's profile class
                    // The tile budget is TileFacets divided by max(1, lids ÷ largest class).
                    // Example: 1200 lids with the largest class 300 gives TileFacets/4.
                    int biggestClass = kindOf.GroupBy(x => x).Max(x => x.Count());
                    var assign = FacetTiles.Assign(cellList.Select(t => t.Cell.Center).ToList(), kindOf,
                        GeoStreams.TileFacets / Math.Max(1.0, (double)direct.Count / biggestClass));
                    // A lid's tile and its place in it; with no tiles fitted (null) no lid is in a
                    // tile.
                    int TileOf(int k) => assign == null ? -1 : assign[cellAt[direct[k].Tile]].tile;
                    long KeyOf(int k) => assign == null ? 0 : assign[cellAt[direct[k].Tile]].key;
                    // by tile, then by kind (cell shape), then in build order
                    List<int> stream = Enumerable.Range(0, direct.Count)
                        .OrderBy(TileOf).ThenBy(KeyOf)
                        .ThenBy(k => Kind(direct[k].Tile))
                        .ThenBy(k => k).ToList();
                    // Joined bodies go beside the sheets, singles among them, and the lids no
                    // stream takes are built one by one afterwards, as before.
                    List<int> work = new List<int>();
                    Restored(streams, stream.Select(k => direct[k].Grid).ToList(), stream.Select(TileOf).ToList(),
                        stream.Select(k => cellAt[direct[k].Tile]).ToList(), stream.Select(k => 1 + direct[k].Index).ToList(), result,
                        ct, (sheet, keys) => { directBodies.Add(sheet); directFacets += keys.Count; result.FlatFacets += keys.Count(k => direct[stream[k]].Flat); },
                        (sheet, keys) => { sheets.Add((sheet, direct[stream[keys[0]]].At)); result.FlatFacets += keys.Count(k => direct[stream[k]].Flat); },
                        k => work.Add(direct[stream[k]].Index));
                    foreach (int w in work) BuildFacet(layout.Facets.Count, w, layout.Facets[w]);
                    patchTime += patchSw.Elapsed;
                }
            }
            // The plane-face count is reported against all facets, including those built as walls.
            if (s.PlanePanelsFlat) result.Info = (result.Info != null ? result.Info + " · " : "") + $"{result.PlaneFaces:N0} of {layout.Facets.Count:N0} panels as plane faces";

            int customSerial = 0;
            for (int ci = 0; ci < layout.CustomCells.Count; ci++)
            {
                if (ci % 16 == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    report?.Invoke("Building tiles", ci, layout.CustomCells.Count);
                }
                GeoCustomCell cell = layout.CustomCells[ci];
                Stopwatch sw = Stopwatch.StartNew();
                for (int t = 0; t < cell.Source.Faces.Count; t++)
                {
                    // Floor faces of a tile are skipped unless the settings build a floor. Their
                    // label serial is then not used up.
                    if (cell.Source.Faces[t].Floor && !s.BuildsFloor) continue;
                    // Each tile face that gets past the floor test takes a serial, even if it
                    // fails later, so labels stay tied to face order.
                    int ownLabel = CustomLabel + customSerial++;
                    List<TileCutPart> cut = cell.Cut ? cell.Parts[t] : null;
                    List<Body2> bodies = null; string fail = null;
                    if (cut == null)
                    {
                        bodies = CustomFace(modeler, layout, cell, cell.Source.Faces[t], frames, s, outline, ref gap, keepAlive, out fail);
                    }
                    else
                    {
                        // A cut face with no parts lies wholly outside and is skipped without a
                        // failure.
                        if (cut.Count == 0) continue;
                        bodies = new List<Body2>();
                        int serial = 0;
                        foreach (TileCutPart part in cut)
                        {
                            List<Body2> made = CustomFace(modeler, layout, cell, cell.Source.Faces[t], frames, s, outline, ref gap, keepAlive, out fail, part.Outer, part.Holes);
                            // If any part fails, the whole face counts as failed, but walls
                            // already made for earlier parts stay in sheets.
                            if (made == null) { bodies = null; break; }
                            bodies.AddRange(made);
                            // With cut-on-edge set, no walls are made; otherwise there is one wall
                            // for each edge of the part's outline that was cut.
                            foreach (int e in s.CutOnEdge ? new List<int>() : part.CutEdges)   //  a wall on each side the cell is cut across
                            {
                                Body2 wall = CustomWall(modeler, layout, cell, part.Outer.Edges[e], frames, s, outline, keepAlive, out string why);
                                // Each tile face has 16 wall labels; walls past the 16th share the
                                // last one. Example: face offset 2, third wall, gives
                                // CustomWallLabel + 34.
                                if (wall != null) { Register(wall, CustomWallLabel + 16 * (ownLabel - CustomLabel) + Math.Min(15, serial++)); sheets.Add((wall, cell.Center)); }
                                else if (why != null) { result.Failed++; GapAt(result, frames, cell.Center); FailureLog.Add($"wall of tile face {t + 1} in the cell at ({cell.Center.X:0.##}, {cell.Center.Y:0.##}) mm: {why}", result.Failed); }
                            }
                        }
                    }
                    if (bodies == null)
                    {
                        result.Failed++;
                        GapAt(result, frames, cell.Center);
                        FailureLog.Add($"tile face {t + 1} in the cell at ({cell.Center.X:0.##}, {cell.Center.Y:0.##}) mm: {fail}", result.Failed);
                        continue;
                    }
                    if (SolidFaults != null)                        // a SOLIDWORKS check of every body the tile is made of
                        foreach (Body2 b in bodies) { if (b.Check2() > 0) { IFaultEntity fault = b.Check3; if (fault != null) SolidFaults.Add($"tile face {t + 1} in the cell at ({cell.Center.X:0.##}, {cell.Center.Y:0.##}) mm: " + string.Join(", ", Enumerable.Range(0, fault.Count).Select(k => SolidCorners.Describe(fault.get_Entity(k)))) + $"; grid {cell.Source.Faces[t].Nu}×{cell.Source.Faces[t].Nv}"); } }
                    foreach (Body2 built in bodies) { Register(built, ownLabel); sheets.Add((built, cell.Center)); }
                }
                patchTime += sw.Elapsed;
            }

            // the sketch regions: a quad's patch and walls, a closed piece's face
            Array.Clear(SketchTrimStats, 0, SketchTrimStats.Length); SketchWorstMicron = 0; SketchPlainFits = 0;
            if (layout.Quads != null)
                for (int qi = 0; qi < layout.Quads.Quads.Count; qi++)
                {
                    if (qi % 16 == 0) { ct.ThrowIfCancellationRequested(); report?.Invoke("Building regions", qi, layout.Quads.Quads.Count); }
                    CreaseQuad quad = layout.Quads.Quads[qi];
                    Stopwatch sw = Stopwatch.StartNew();
                    Body2 sheet = SketchQuad(modeler, layout, quad, frames, s, ref gap, keepAlive, out string why);
                    Vec2[,] qg = quad.Grid;
                    // The middle grid point marks the quad for sorting, gap markers and messages.
                    Vec2 at = qg[qg.GetLength(0) / 2, qg.GetLength(1) / 2];
                    if (sheet == null) { result.Failed++; GapAt(result, frames, at); FailureLog.Add($"sketch patch of piece {quad.Piece} at ({at.X:0.##}, {at.Y:0.##}) mm, {quad.Grid.GetLength(0)} × {quad.Grid.GetLength(1)}{(quad.Triangle ? " (triangle)" : "")}: {why}", result.Failed); }
                    else { Register(sheet, QuadLabel + qi); sheets.Add((sheet, at)); }
                    // Walls are made only on sides where the cell is cut, and only if the quad's
                    // own patch was built. Cut-on-edge turns them off.
                    int mask = s.CutOnEdge ? 0 : layout.QuadCutSides(quad);            //  walls only where the cell is cut
                    for (int side = 0; side < 4 && sheet != null; side++) if ((mask & (1 << side)) != 0)
                        {
                            Body2 wallSheet = SketchWall(modeler, layout, quad, side, frames, s, keepAlive, out string wallWhy);
                            if (wallSheet == null) { if (wallWhy != null) { result.Failed++; GapAt(result, frames, at); FailureLog.Add($"wall of the sketch patch of piece {quad.Piece} at ({at.X:0.##}, {at.Y:0.##}) mm, side {side}: {wallWhy}", result.Failed); } }
                            else { Register(wallSheet, WallLabel + 4 * qi + side); sheets.Add((wallSheet, at)); }
                        }
                    patchTime += sw.Elapsed;
                }
            for (int pi = 0; pi < layout.SketchPieces.Count; pi++)
            {
                if (pi % 16 == 0) { ct.ThrowIfCancellationRequested(); report?.Invoke("Building regions", pi, layout.SketchPieces.Count); }
                int piece = layout.SketchPieces[pi];
                // With quads present, a piece is built whole only if splitting it into quads
                // failed; otherwise its quads already cover it.
                if (layout.Quads != null && !layout.Quads.Failed.ContainsKey(piece)) continue;   //  its cells went to the quads
                Stopwatch sw = Stopwatch.StartNew();
                Body2 body = SketchPiece(modeler, layout, piece, frames, s, ref gap, keepAlive, out string why);
                CreasePiece pc = layout.Network.Pieces[piece];
                // The piece is placed at the centre of its bounding box.
                Vec2 at = (pc.Min + pc.Max) * 0.5;
                if (body == null) { result.Failed++; GapAt(result, frames, at); FailureLog.Add($"sketch region piece {piece} at ({at.X:0.##}, {at.Y:0.##}) mm, {pc.Polygon.Length} boundary points: {why}", result.Failed); }
                else { Register(body, PieceLabel + pi); sheets.Add((body, at)); }
                patchTime += sw.Elapsed;
            }

            // the border strip: the faces' own surface around the cells
            if (stripOnCut)
            {
                if (report != null) report("The border strip", 0, 0);
                Stopwatch stripSw = Stopwatch.StartNew();
                // StripRefused is filled by the strip builders with the nets they could not use.
                // It is reset before each try and cleared when done.
                StripRefused = new List<StripNet>();
                List<Body2> tool = null; string how = null;
                HashSet<GeoTile> stripLeft = new HashSet<GeoTile>();
                // When leaving cells out is on, refused cut cells are dropped up front: their
                // sheets, nets, edge tools and edge points all go.
                if (LeaveRefusedCellsOut && stripNets != null && refusedCutTiles.Count > 0 && refusedCutTiles.Count <= MaxCellsLeftOut)
                {
                    HashSet<Vec2> centres = new HashSet<Vec2>(refusedCutTiles.Select(t => t.Cell.Center));
                    // Sheets are matched by exact cell centre, so every sheet of a dropped cell
                    // goes, walls included.
                    sheets.RemoveAll(x => centres.Contains(x.At));
                    stripNets.RemoveAll(x => x.Facet?.Tile != null && refusedCutTiles.Contains(x.Facet.Tile));
                    foreach (GeoTile t in refusedCutTiles) { stripLeft.Add(t); atEdgeTools?.Remove(t); edgePoints?.Remove(t); }
                }
                // nothing of the rim is left off the faces: no tool is needed
                if (_edgeSewNow && outline != null && stripNets.Count > 0 && !StripRim(stripNets, frames).Any(r => r.Item1.Side(r.Item2).Any(m => outline.Contains(m) && outline.DistanceToEdge(m, 0.1) > 0.02)))
                {
                    tool = new List<Body2>();
                    how = "none: the cells cover the faces to their edge";
                }
                // Imprinting is tried only when it is on and not switched off, and only if the
                // edge handling allows it.
                if (tool == null && StripImprint && !_imprintOff && stripNets.Count > 0
                    && (!s.CutAtEdge || _edgeSewNow) && !s.CutOnEdge && (!s.CutAcrossOnEdge || s.FlatAtZero))
                {
                    try { tool = StripByImprint(modeler, faces, stripNets, frames, keepAlive, named, out how); }
                    catch (Exception ex) { tool = null; how = ex.GetType().Name + " " + ex.Message; }
                    // If imprinting fails with the pushed rim, it is tried again with the saved
                    // grids. If that fails too, the pushed grids come back and _pushedOffEdge is
                    // restored.
                    if (tool == null && unpushed != null && StripUnpushedToo)
                    {
                        // again with the rim as it was before it was pushed off the edge
                        Log.Info("Geo", "border strip: not by imprinting with the cells' rim pushed off the edge (" + how + ") - as it is");
                        var pushed = stripNets.ToDictionary(x => x, x => x.Grid);
                        foreach (StripNet net in stripNets) { Vec2[,] g2; if (unpushed.TryGetValue(net, out g2)) net.Grid = g2; }
                        _pushedOffEdge = false;
                        try { tool = StripByImprint(modeler, faces, stripNets, frames, keepAlive, named, out how); }
                        catch (Exception ex) { tool = null; how = ex.GetType().Name + " " + ex.Message; }
                        if (tool == null) { foreach (StripNet net in stripNets) net.Grid = pushed[net]; _pushedOffEdge = true; }
                    }
                    if (tool != null) _imprintUsed = true;
                    else { Log.Info("Geo", "border strip: not by imprinting (" + how + ") - as before"); how = null; }
                }
                if (tool == null && StripBand && !_bandOff && !s.RunsAcross && stripNets.Count > 0)
                {
                    // only the rim cells and the cut cells connected to them at a corner
                    if (stripNets.All(x => x.Facet?.Tile != null))
                    {
                        // The band starts from the tiles with rim sides. Any cut tile sharing a
                        // corner key with one of them is then added, so corner neighbours join the
                        // band.
                        HashSet<GeoTile> rimTiles = new HashSet<GeoTile>(StripRim(stripNets, frames).Select(x => x.Item1.Facet.Tile));
                        var cut = new HashSet<GeoTile>(stripNets.Select(x => x.Facet.Tile));
                        var atTile = new Dictionary<(long, long), List<GeoTile>>();
                        foreach (GeoTile t in cut)
                            if (t.Corners != null) foreach (Vec2 c in t.Corners)
                                { var key = frames.KeyOf(layout.Warp(c)); List<GeoTile> g2; if (!atTile.TryGetValue(key, out g2)) atTile[key] = g2 = new List<GeoTile>(); g2.Add(t); }
                        HashSet<GeoTile> added = new HashSet<GeoTile>(rimTiles);
                        foreach (List<GeoTile> group in atTile.Values)
                            if (group.Any(rimTiles.Contains)) foreach (GeoTile t in group) added.Add(t);
                        rimTiles = added;
                        // The band is tried only if rim tiles are under half the cut cells.
                        // Example: 40 of 100 passes, but 50 of 100 does not.
                        if (rimTiles.Count > 0 && rimTiles.Count * 2 < cut.Count)
                        {
                            List<StripNet> rim = stripNets.Where(x => rimTiles.Contains(x.Facet.Tile)).ToList();
                            List<Body2> band = StripOfFaces(modeler, faces, rim, frames, keepAlive, named, out string why);
                            if (band != null)
                            {
                                List<GeoTile> rest = cut.Where(t => !rimTiles.Contains(t)).ToList();          // the inner cells' spots
                                // About 96 inner centres are sampled. Example: 500 inner cells
                                // gives step 5 and 100 samples.
                                int step = Math.Max(1, rest.Count / 96);
                                List<Vec3> samples = new List<Vec3>();
                                for (int k = 0; k < rest.Count; k += step)
                                    if (frames.Get(rest[k].Cell.Center) is SurfaceFrame fr) samples.Add(fr.Origin);
                                // the band's bodies that have no face under the inner cells are kept; a body with faces of both kinds refuses the band
                                List<Body2> onFaces = new List<Body2>(); int offEdge = 0; bool crossesInside = false;
                                foreach (Body2 bandBody in band)
                                {
                                    List<Face2> bf = ((object[])bandBody.GetFaces()).Cast<Face2>().ToList();
                                    List<Face2> keep = new List<Face2>();
                                    foreach (Face2 face in bf)
                                    {
                                        double[] box = (double[])face.GetBox();
                                        bool onF = false;
                                        foreach (Vec3 p in samples)
                                        {
                                            // A cheap bounding-box test with 1e-5 slack comes
                                            // first; the closest-point call follows only for
                                            // samples inside the box.
                                            if (p.X < box[0] - 1e-5 || p.X > box[3] + 1e-5 || p.Y < box[1] - 1e-5 || p.Y > box[4] + 1e-5 || p.Z < box[2] - 1e-5 || p.Z > box[5] + 1e-5) continue;
                                            // A face counts as lying under an inner cell if a
                                            // sample is within 2e-6 of it.
                                            if (face.GetClosestPointOn(p.X, p.Y, p.Z) is double[] c && c.Length >= 3 && (new Vec3(c[0] - p.X, c[1] - p.Y, c[2] - p.Z)).Length < 2e-6) { onF = true; break; }
                                        }
                                        if (onF) offEdge++; else keep.Add(face);
                                    }
                                    // A body is kept only if none of its faces lie under inner
                                    // cells. A body with both kinds rejects the whole band.
                                    if (keep.Count == bf.Count) onFaces.Add(bandBody);
                                    else if (keep.Count > 0) crossesInside = true;
                                }
                                // the kept bodies' area must match the faces' area less the cut cells'
                                double facesArea = faces.Sum(x => x.GetArea());
                                double expectedArea = facesArea - new BuildScope { frames = frames }.SurfaceArea(stripNets);
                                double bandArea = onFaces.Sum(b => ((object[])b.GetFaces()).Cast<Face2>().Sum(x => x.GetArea()));
                                // The kept area must match the faces' area less the cut nets
                                // within 0.3 % of the faces' area. Example: 0.01 m² allows 3e-5
                                // m², that is 30 mm².
                                if (!crossesInside && offEdge > 0 && Math.Abs(bandArea - expectedArea) <= 0.003 * facesArea + 1e-8)
                                { tool = onFaces; _bandUsed = true; how = $"the tool from the {rimTiles.Count} cells along the rim only (of {cut.Count}; {offEdge} face(s) under the inner cells dropped); " + why; }
                                else
                                { Log.Info("Geo", "border strip: the rim-only tool not taken (" + (crossesInside ? "a body of both kinds" : offEdge == 0 ? "nothing under the inner cells found" : $"area {bandArea * 1e6:0.#} mm² for {expectedArea * 1e6:0.#}") + ") - the whole tool"); }
                            }
                            else Log.Info("Geo", $"border strip: the rim-only tool ({rimTiles.Count} of {cut.Count} cells) could not be made ({why}) - the whole tool");
                        }
                    }
                }
                if (tool == null)
                {
                    StripRefused = new List<StripNet>();                 // cells the strip could not use
                    // The full strip over all remaining nets is the fallback when every faster way
                    // failed.
                    tool = StripOfFaces(modeler, faces, stripNets, frames, keepAlive, named, out how);
                }
                // the refused inner cut cells are left out, up to three times, while the strip still cannot be made
                for (int attempt = 0; attempt < 3 && tool == null && StripRefused.Count > 0; attempt++)
                {
                    // Only inner cut cells can be dropped. A refused net on any other cell stops
                    // the retries.
                    HashSet<GeoTile> refusedCells = new HashSet<GeoTile>(StripRefused.Where(x => x.Facet?.Tile != null && x.Facet.Tile.Cut && !x.Facet.Tile.AtEdge).Select(x => x.Facet.Tile));
                    if (refusedCells.Count == 0) break;
                    // A retry also stops if the cells left out so far plus these would exceed
                    // MaxCellsLeftOut.
                    if (refusedCells.Count != StripRefused.Select(x => x.Facet?.Tile).Distinct().Count() || stripLeft.Count + refusedCells.Count > MaxCellsLeftOut) break;
                    // Without the leave-out option, a cell that hangs from the edge (more than a
                    // tenth of a cell of it on the faces) stops the retries.
                    if (!LeaveRefusedCellsOut && refusedCells.Any(new BuildScope { stripNets = stripNets, s = s }.TileLargeEnough)) break;
                    foreach (GeoTile tile in refusedCells) stripLeft.Add(tile);
                    HashSet<Vec2> centres = new HashSet<Vec2>(refusedCells.Select(t => t.Cell.Center));
                    sheets.RemoveAll(x => centres.Contains(x.At));
                    stripNets.RemoveAll(x => x.Facet?.Tile != null && refusedCells.Contains(x.Facet.Tile));
                    StripRefused = new List<StripNet>();
                    tool = StripOfFaces(modeler, faces, stripNets, frames, keepAlive, named, out how);
                }
                StripRefused = null;
                if (stripLeft.Count > 0 && tool != null)
                {
                    // Cells already refused during facet building got their gap marker then, so
                    // only the ones newly left out are marked here.
                    foreach (GeoTile t in stripLeft) { if (!refusedCutTiles.Contains(t)) GapAt(result, frames, t.Cell.Center); }
                    how = $"⚠ {stripLeft.Count} cut cell(s) left out (SOLIDWORKS refused a piece of each at the line; the faces' own surface is there instead — another Margin, cell size or offset may build them); " + how;
                    result.CutCellsLeftOut = stripLeft.Count;
                }
                if (StripSpikeOn)
                    try { StripSpike(modeler, faces, stripNets, frames, keepAlive); }
                    catch (Exception spike) { Log.Info("Geo", "strip spike: " + spike); }
                result.StripSeconds = stripSw.Elapsed.TotalSeconds;
                Log.Info("Geo", $"border strip: {how}; {stripSw.Elapsed.TotalSeconds:0.00} s in all");
                result.Info = (result.Info != null ? result.Info + " · " : "") + "border strip: " + how;
                // The strip is always reported in Info and the log first, even when it failed, so
                // the reason survives the exception.
                if (tool == null)
                    throw new InvalidOperationException("At the border: the faces' own surface around the cells could not be made (" + how + ").");
                stripParts.AddRange(tool);
            }

            // the cells at the edge: sewn into the surface, or made into tool bodies
            List<EdgeTool> edgeTools = null;
            if (atEdgeTools != null && atEdgeTools.Count > 0)
            {
                if (report != null) report("The cells at the edge", 0, 0);
                CrashTrail.Mark($"margin 0: tool bodies for {atEdgeTools.Count} cell(s) at the edge");
                if (_edgeSewNow)
                {
                    // junction cells go by booleans when that is on; every other cell is sewn in
                    Dictionary<GeoTile, List<Body2>> sewn = atEdgeTools.Where(kv => !kv.Key.Junction || !JunctionsByBooleans).ToDictionary(kv => kv.Key, kv => kv.Value);
                    Dictionary<GeoTile, List<(Vec3, bool)>> sewnPoints = edgePoints.Where(kv => sewn.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
                    Dictionary<GeoTile, List<Body2>> stay = atEdgeTools.Where(kv => kv.Key.Junction && JunctionsByBooleans).ToDictionary(kv => kv.Key, kv => kv.Value);
                    // _edgeSew is static state read later on. Pockets is set when the height is
                    // negative.
                    if (sewn.Count > 0) _edgeSew = new EdgeSew { Sheets = sewn, Points = sewnPoints, Pockets = s.Height < 0 };
                    if (stay.Count > 0) edgeTools = EdgeTools(modeler, layout, s, frames, n, stay, keepAlive, result);
                }
                else
                {
                    // Without sewing at the edge, every edge cell becomes a tool body.
                    edgeTools = EdgeTools(modeler, layout, s, frames, n, atEdgeTools, keepAlive, result);
                }
                CrashTrail.Mark($"margin 0: {_edgeSew?.Sheets.Count ?? 0} cell(s) at the edge to sew in, {edgeTools?.Count ?? 0} tool bodies made");
                // Once edge cells exist, the relief callback is dropped, so SewAndClose gets null
                // for it.
                relief = null;
            }

            result.MapSeconds = mapTime.TotalSeconds; result.PatchSeconds = patchTime.TotalSeconds;
            // Cancellation is checked once more after the statistics, before the long sewing step.
            result.MapStats = frames.StatsText() + $", {mapper.Queries:N0} SOLIDWORKS queries · {PatchProfile()}" + (streams != null ? " · " + streams.Text() : ""); ct.ThrowIfCancellationRequested();
            // Sheets are sorted by cell centre, Y first and then X, so the sewing input follows
            // the pattern row by row.
            List<Body2> ordered = sheets.OrderBy(x => x.At.Y).ThenBy(x => x.At.X).Select(x => x.Body).ToList();
            // Local function giving a cell's shape key. Cells with the same corner count and
            // corner offsets from the centre, rounded to 1e-3, share a key wherever they sit.
            long Kind(GeoTile t)                                          //  a cell's profile class: its corners' positions in the cell, to the µm
            {
                long k = t.Corners.Length;
                // Each offset is folded in with the multiplier 1000003. Example: a corner at
                // (+2.0005, −1) from the centre adds rounded values 2001 and −1000.
                foreach (Vec2 corner in t.Corners) { k = k * 1000003L + (long)Math.Round((corner.X - t.Cell.Center.X) * 1000); k = k * 1000003L + (long)Math.Round((corner.Y - t.Cell.Center.Y) * 1000); }
                return k;
            }
            if (layout.JunctionCells > 0 && JunctionsByBooleans && _edgeSewNow)
                result.Info = (result.Info != null ? result.Info + " · " : "") + $"{layout.JunctionCells} cell(s) where a smooth edge meets a sharp one: joined by booleans";
            // Soft-edge snapping is reported only if a point was actually moved onto a smooth
            // edge. The greatest distance is printed in µm.
            if (frames.SoftOnLine > 0)
                result.Info = (result.Info != null ? result.Info + " · " : "") + FormattableString.Invariant($"on smooth edges: {frames.SoftOnLine} point(s) put onto the real edge, {frames.SoftNear} beside it (up to {frames.SoftMax * 1e6:0.#} µm)");
            // Everything built so far goes to SewAndClose: the ordered sheets, streamed bodies,
            // strip parts, edge tools and the gap value collected over the build.
            return SewAndClose(modeler, faces, s, result, layout, ordered, report, ct, relief, keepAlive, total, directBodies, directFacets, streams != null, stripParts, edgeTools, gap);
        }
    }
}
