/*
 * Turns a set of faces into a patterned surface. It maps the faces to a flat outline, lays cells
 * over that outline, and builds one labelled sheet body for each facet, custom tile face, sketch
 * quad and sketch piece, plus an optional border strip. It then sorts the sheets and hands them to
 * SewAndClose. On-model and solid-tile requests branch off to their own builders early. Timing and
 * statistics fields are shared static state, reset at the start of each run. Face IDs fall into
 * bands, so a face's label shows which kind of item produced it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Body2 = SolidWorks.Interop.sldworks.Body2;
using Vertex = SolidWorks.Interop.sldworks.Vertex;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        const int SewBlock = 1000;

        /// <summary>
        /// Start of the face-ID band for custom tile faces (16,777,216). Facet labels are 1 + facet
        /// index, so they stay below this band while there are fewer than 16,777,215 facets.
        /// </summary>
        internal const int CustomLabel = 1 << 24;

        /// <summary>
        /// Band for sketch quads (33,554,432), labelled QuadLabel + quad index.
        /// </summary>
        internal const int QuadLabel = 1 << 25;

        /// <summary>
        /// Band for sketch pieces (50,331,648, the sum of the two bands above), labelled PieceLabel
        /// + position in SketchPieces.
        /// </summary>
        internal const int PieceLabel = (1 << 25) + (1 << 24);

        /// <summary>
        /// Next band up (67,108,864), above the piece band.
        /// </summary>
        internal const int StripLabel = 1 << 26;

        const int MaxModelPoints = 100000;

        /// <summary>
        /// When non-null, each built custom tile face whose Check2 reports faults adds a line here
        /// with its error codes and grid size. When null, that check is skipped.
        /// </summary>
        internal static List<string> SolidFaults;

        /// <summary>
        /// Reset to zero by Build on every run that reaches the layout step.
        /// </summary>
        internal static int PatchCount;

        /// <summary>
        /// Reset to zero by Build just before the sketch regions are built.
        /// </summary>
        internal static int SketchPlainFits;

        internal static double SketchWorstMicron;
    
    
        internal static int StopAt;
    
    
        internal static bool Border2D;
    
        // the surface mapper's settings, the one place the pattern's ProjectionPlane copies across
        public static PatternSettings MapperSettings(GeoSettings s)
        {
            // Only the listed settings reach the mapper, and Modifiers is narrowed to its
            // SurfaceField entries.
            var m = new PatternSettings
            {
                Mode = s.Mode,
                Orientation = s.Orientation,
                Mirror = s.Mirror,
                EvenAround = s.EvenAround,
                KeepShapes = s.KeepShapes,
                Modifiers = s.Modifiers.OfType<SurfaceField>().Cast<Modifier>().ToList(),
                FollowEdges = s.FollowEdges,
            };
            ProjectionPlane.CopyTo(s, m);
            return m;
        }
    
        /// <summary>
        /// Builds the surface: on the model (patterns where the solid is, without building it: a patterned hole stays a hole) or
        /// as a standalone body.
        /// </summary>
        public static List<Body2> Build(SldWorks app, IList<Face2> faces, GeoSettings s, GeoResult result,
            Action<string, int, int> report = null, System.Threading.CancellationToken ct = default, Action<List<Body2>> relief = null)
        {
            // Started before any branching, so every builder it is passed to measures time from
            // the start of the whole call.
            var t0 = Stopwatch.StartNew();
            var modeler = (Modeler) app.GetModeler();
            CrashTrail.Check();
            CrashTrail.Mark($"build: {faces.Count} face(s), Mapping {s.Mode}, Output {s.Output}; mapping the faces");
            report?.Invoke("Analysing faces", 0, 0);
            // The on-model path returns here, before any SurfaceMapper or layout is created below.
            if (s.OnModel) return BuildOnModel(modeler, faces, s, result, report, ct, relief, t0);

            var m = new SurfaceMapper(app, faces, MapperSettings(s));
            // Anchors are updated from both the follow edges and the modifiers before the mapper's
            // outline is read further down.
            FollowAnchors.Update(m, s.FollowEdges);
            FollowAnchors.Update(m, s.Modifiers);
        
            // a trail names the sides each pick landed on and the length that side has
            if (CrashTrail.On)
            {
                var sides = EdgeFlow.Sides(m.Outline);
                foreach (var pk in s.FollowEdges.SelectMany(e => e.Sides))
                {
                    var side = EdgeFlow.Nearest(sides, new Vec2(pk.X, pk.Y), out var dist);
                    CrashTrail.Mark($"follow pick ({pk.X:0.###}, {pk.Y:0.###}) on model {pk.OnModel} ({pk.PX:0.###}, {pk.PY:0.###}, {pk.PZ:0.###}) mapping {pk.Mapping} → side {side?.Number} of {sides.Count} at {dist:0.###} mm " +
                        $"(reach {EdgeFlow.PickReach(m.Outline):0.#}, length {side?.Length:0.#})");
                }
            }
        
            // The surface is baked only when the modifiers need it, and before the extents and
            // outline are copied into the result.
            if (SurfaceField.Needed(s.Modifiers))
                m.BakeSurface();
        
            var outline = m.Outline;
            result.Outline = outline;
            result.Min = m.ExtentMin;
            result.Max = m.ExtentMax;
            result.Mode = m.Mode;
            result.Info = m.Info;
            result.Faces = faces.Count;

            // Info notes are chained with " · ". With Info "A" and FitNote "B", Info becomes "A ·
            // B". With Info null, it becomes just "B". The same pattern repeats below.
            var layout = GeoLayout.Build(s, outline, m.ExtentMin, m.ExtentMax);
            if (layout.FitNote != null)
                result.Info = (result.Info != null ? result.Info + " · " : "") + layout.FitNote;
            result.Cells = layout.Cells;
            result.Facets = layout.FaceCount;
            result.BorderFacets = layout.BorderFacets;
            result.KeepOutCells = layout.LockedCells;
            // An empty layout raises one of two messages: cells were found but none fitted whole
            // (DroppedCells > 0), or no cell touched the faces at all.
            if (layout.FaceCount == 0)
                throw new InvalidOperationException(layout.DroppedCells > 0 ?
                    "No whole cell fits on the faces (only whole cells are built): use a smaller cell size, or move the pattern." :
                    "No cell lies on the faces (check the cell size and offset).");
            // The facet limit is checked before any geometry is built, so an oversized request
            // fails without work.
            if (layout.FaceCount > s.MaxFacets)
                throw new InvalidOperationException($"{layout.FaceCount:N0} facets is more than 'Max facets' ({s.MaxFacets:N0}). Increase the cell size or the limit.");

            var cache = new FrameCache(m, outline);
            if (CrashTrail.On)
                CrashTrail.Mark($"layout: {m.Mode}, {layout.FaceCount} facets ({layout.BorderFacets} border), {layout.CustomCells.Count} custom cells");
            // The patch statistics are cleared here, before the SolidTiles branch, so both build
            // paths start from zero.
            Array.Clear(PatchTimes, 0, PatchTimes.Length);
            PatchPerThousand.Clear();
            PatchCount = 0;
            if (s.SolidTiles) return SolidTiles(modeler, layout, cache, s, outline, result, t0, report, ct);

            // A sketch network is split into quads here. Later steps read layout.Quads to find
            // failed regions and to build the sketch patches.
            if (layout.Network != null)
                layout.Quads = layout.SketchQuads(s, true);

            // The sample count is clamped to 3..17: Samples 25 gives 17, Samples 1 gives 3.
            // lefoOut is only assigned inside the condition below.
            int n = Math.Max(3, Math.Min(17, s.Samples)), lefoOut;
            if (s.PullOn)
            {
                report?.Invoke("Pull directions", 0, 0);
                PullTiles(faces, m, layout, cache, s, outline, n, result);
            }
        
            // Short-circuit evaluation means LeavePullFlatOut runs only when pull is on.
            if (s.PullOn && (lefoOut = layout.LeavePullFlatOut()) > 0)
                result.Info = (result.Info != null ? result.Info + " · " : "") +
                    $"pull: {lefoOut} cell(s) that do not fit left out";

            var sheets = new List<(Body2, Vec2)>(layout.FaceCount);

            // a region whose split fails is left out and its cells are built flat
            int leftOut = 0;
            // At most four rounds. Each round passes the regions that are failing at that moment.
            // Any failures still left afterwards are caught by the throw below.
            for (int round = 0; round < 4 && s.StripToEdge && layout.Quads?.Failed.Count > 0; round++)
                leftOut += layout.LeaveRegionsOut(layout.Quads.Failed.Keys.ToList(), s);
            if (leftOut > 0)
                result.Info = (result.Info != null ? result.Info + " · " : "") + $"⚠ {leftOut} region(s) left flat (they could not be split into patches)";

            if (s.StripToEdge && layout.Quads != null && layout.Quads.Failed.Count > 0)
                throw new InvalidOperationException("At the border: some regions could not be split into patches (" +
                    layout.Quads.Failed.Values.First() + "). Change the creases there.");

            // The border strip is built only with StripToEdge set and something inside it: facets,
            // custom cells or sketch pieces.
            var withBorder = s.StripToEdge && (layout.Facets.Count > 0 || layout.CustomCells.Count > 0 || layout.SketchPieces.Count > 0);
            var strips = withBorder ? StripNets(layout, s, outline, n) : null;
            // The rim check runs before any facet is built, so a border that cannot meet the faces
            // stops the run early. barF reports how far off the rim is.
            if (withBorder && !StripRimOnFaces(strips, cache, out double barF))
                throw new InvalidOperationException($"At the border: the cells' rim does not lie on the faces (up to {barF:0.####} mm high), so the faces' own " +
                    "surface cannot join them.");

            // a plane panel's rim sides along the border are marked on its facet
            if (withBorder && s.Profile == GeoProfile.FlatPanels)
                foreach (var (strip, c) in StripRim(strips, cache))
                    if (strip.Facet != null)
                        strip.Facet.RimSides |= 1 << c;

            double tMap = 0, tQuery = 0, tPatch = 0;
            var tFacetOrder = new List<object>();
            // work is a list because the direct pass can append facet indices to it. Those
            // re-queued facets run after the original ones and are built one by one by Patch.
            var work = Enumerable.Range(0, layout.Facets.Count).ToList();
            bool named = result.NamesKept;
            // The direct pass is active only when face names are kept and GeoStreams is enabled.
            // Otherwise direct stays null and every facet goes through Patch.
            var direct = named && GeoStreams.Enabled ? new List<(int Facet, double[,,] Grid, Vec2 Center, bool InsideLock, GeoTile Tile)>() : null;
            var directBodies = new List<Body2>();
            int directFacets = 0;
            var planeBodies = new List<Body2>();
            GeoStreams streams = null;
            for (int k = 0; k < work.Count; k++)
            {
                int idx = work[k];
                if (k % 64 == 0) { ct.ThrowIfCancellationRequested(); report?.Invoke("Building facets", k, work.Count); }
                var fq = layout.Facets[idx];
                if (CrashTrail.On) CrashTrail.Mark($"facet {idx} cell ({fq.Tile.Cell.Center.X:0.##}, {fq.Tile.Cell.Center.Y:0.##})");
                var lk = fq.InsideLock;
                var t = Stopwatch.StartNew();
                // Samples returns null when the facet could not be placed. That null is carried
                // through to the failure branch below.
                var grid = Samples(layout, fq, n, cache, s, outline, ref tMap, lk);
                tQuery += t.Elapsed.TotalSeconds; t.Restart();
                bool done = false;
                // a panel whose rim is straight is built as a plane face through its corners
                if (s.PlanePanelsFlat && grid != null && !lk)
                {
                    // A panel with no rim side along the border is taken as simple. A rim panel
                    // qualifies only if Straight accepts its grid.
                    bool simple = fq.RimSides == 0 || Straight(grid);
                    if (simple)
                    {
                        var pl = CornerLoop(grid, out var panelNormal);
                        if (pl != null && PlaneSheet(modeler, pl, panelNormal, tFacetOrder) is { } sheet)
                        {
                            // The label is 1 + idx, so facet 0 gets label 1.
                            Label(sheet, 1 + idx);
                            sheets.Add((sheet, fq.Tile.Cell.Center));
                            result.PlaneFaces++;
                            tPatch += t.Elapsed.TotalSeconds;
                            done = true;
                        }
                    }
                }
                // The k < Facets.Count test keeps facets re-queued by the direct pass out of it,
                // so they fall through to Patch instead.
                if (!done && direct != null && k < layout.Facets.Count && grid != null)
                {
                    var g3 = BsplineFit.Interpolate(grid);
                    PatchTimes[0] += t.Elapsed.TotalSeconds;
                    tPatch += t.Elapsed.TotalSeconds;
                    // a patch that folded back on itself is not let into the direct pass
                    if (!FacetShape.Folded(g3)) { direct.Add((idx, g3, fq.Tile.Cell.Center, lk, fq.Tile)); done = true; }
                    else t.Restart();
                }
                if (!done)
                {
                    // If the full grid does not yield a patch, a second try resamples the facet
                    // with the coarsest count of 3, but only when n was larger than 3.
                    var sheetBody = grid == null ? null : Patch(modeler, grid, tFacetOrder);
                    if (sheetBody == null && grid != null && n > 3)
                    {
                        var coarser = Samples(layout, fq, 3, cache, s, outline, ref tMap, lk);
                        if (coarser != null) sheetBody = Patch(modeler, coarser, tFacetOrder);
                    }
                    if (sheetBody == null)
                    {
                        // A failed facet is counted and recorded as a gap. The log gets the last
                        // unplaced point only when sampling failed, and the extended mask only
                        // when a grid exists.
                        result.Failed++;
                        GapAt(result, cache, fq.Tile.Cell.Center, grid);
                        FailureLog.Add(fq, grid, result.Failed, grid == null ? (Vec2?) cache.LastUnplaced : null,
                            grid == null ? null : ExtendedMask(layout, fq, grid, cache));
                        tPatch += t.Elapsed.TotalSeconds;
                    }
                    else
                    {
                        Label(sheetBody, 1 + idx);
                        sheets.Add((sheetBody, fq.Tile.Cell.Center));
                        // LockFlat counts built facets that were inside a lock.
                        if (lk) result.LockFlat++;
                        tPatch += t.Elapsed.TotalSeconds;
                    }
                }

                // the direct pass runs once the last facet is mapped, so every facet that touches a given tile already has its
                // samples
                if (direct != null && direct.Count > 0 && k == layout.Facets.Count - 1)
                {
                    var tRst = Stopwatch.StartNew();
                    // The streams object is created once and reused. Its being non-null later
                    // tells SewAndClose that the direct pass ran.
                    if (streams == null) streams = new GeoStreams(modeler, tFacetOrder);
                    // Each distinct tile gets an index in first-seen order. That index groups
                    // facets by tile in the ordering below.
                    var tcells = direct.Select(x => x.Tile).Distinct().ToList();
                    var cellAt = new Dictionary<GeoTile, int>();
                    for (int i = 0; i < tcells.Count; i++) cellAt[tcells[i]] = i;
                    var ckind = tcells.Select(Kind).ToList();
                    // kind is the size of the largest group of same-shape tiles. With 600 direct
                    // facets and kind 200, the assignment target is TileFacets / 3.
                    int kind = ckind.GroupBy(x => x).Max(g => g.Count());
                    var assign = FacetTiles.Assign(tcells.Select(tile => tile.Cell.Center).ToList(), ckind, GeoStreams.TileFacets / Math.Max(1.0, (double) direct.Count / kind));
                    // Facets are ordered by tile index, then shape, then original position, so the
                    // order is the same on every run.
                    var inTiles = Enumerable.Range(0, direct.Count).OrderBy(i => cellAt[direct[i].Tile]).ThenBy(i => Kind(direct[i].Tile)).ThenBy(i => i).ToList();
                    // The first callback keeps restored bodies apart in directBodies. The second
                    // sends its bodies to the ordinary sheet list. The third re-queues a facet
                    // into work so the loop builds it by Patch.
                    Restored(streams, inTiles.Select(i => direct[i].Grid).ToList(), inTiles.Select(i => cellAt[direct[i].Tile]).ToList(),
                        inTiles.Select(i => assign.Tile(i)).ToList(), inTiles.Select(i => direct[i].Facet).ToList(), result,
                        ct, (b, fs) =>
                        {
                            // A restored body takes the label of the first facet in its group.
                            Label(b, 1 + direct[inTiles[fs[0]]].Facet);
                            directBodies.Add(b);
                            directFacets += fs.Count;
                        }, (b, fs) =>
                        {
                            Label(b, 1 + direct[inTiles[fs[0]]].Facet);
                            sheets.Add((b, direct[inTiles[fs[0]]].Center));
                        }, f => work.Add(direct[inTiles[f]].Facet));
                    tPatch += tRst.Elapsed.TotalSeconds;
                }
            }

            if (s.PlanePanelsFlat)
                result.Info = (result.Info != null ? result.Info + " · " : "") +
                    $"{result.PlaneFaces:N0} of {layout.Facets.Count:N0} panels as plane faces";
            // cw runs across all cells and advances before CustomFace is called, so a failed tile
            // face still uses up its label.
            int cw = 0;
            for (int c = 0; c < layout.CustomCells.Count; c++)
            {
                if (c % 16 == 0) { ct.ThrowIfCancellationRequested(); report?.Invoke("Building tiles", c, layout.CustomCells.Count); }
                var ce = layout.CustomCells[c];
                var ts = Stopwatch.StartNew();
                for (int g = 0; g < ce.Source.Faces.Count; g++)
                {
                    var face = ce.Source.Faces[g];
                    // Floor faces of a tile are skipped unless the settings build the floor.
                    if (face.Floor && !s.BuildsFloor) continue;

                    int lbl = CustomLabel + cw++;
                    var bodies = CustomFace(modeler, layout, ce, face, cache, s, outline, ref tMap, tFacetOrder, out string failWhy);
                    if (bodies == null)
                    {
                        result.Failed++; GapAt(result, cache, ce.Center, null);
                        FailureLog.Add($"tile face {g + 1} in the cell at ({ce.Center.X:0.##}, {ce.Center.Y:0.##}) mm: {failWhy}", result.Failed);
                        continue;
                    }
                    if (SolidFaults != null)
                        foreach (var face2 in bodies)
                            if (face2.Check2() > 0 && face2.Check3 is { } fj)
                                SolidFaults.Add($"tile face {g + 1} in the cell at ({ce.Center.X:0.##}, {ce.Center.Y:0.##}) mm: " +
                                    string.Join(", ", Enumerable.Range(0, fj.Count).Select(i => fj.ErrorCode[i].ToString())) +
                                    $"; grid {ce.Source.Faces[g].Nu}×{ce.Source.Faces[g].Nv}");
                    foreach (var body in bodies)
                    {
                        Label(body, lbl);
                        sheets.Add((body, ce.Center));
                    }
                }
                tPatch += ts.Elapsed.TotalSeconds;
            }
            // These sketch statistics are reset just before the sketch quads and pieces are built.
            Array.Clear(SketchTrimStats, 0, SketchTrimStats.Length);
            SketchWorstMicron = 0;
            SketchPlainFits = 0;
            if (layout.Quads != null)
                for (int k = 0; k < layout.Quads.Quads.Count; k++)
                {
                    if (k % 16 == 0) { ct.ThrowIfCancellationRequested(); report?.Invoke("Building regions", k, layout.Quads.Quads.Count); }
                    var cq = layout.Quads.Quads[k];
                    var tq = Stopwatch.StartNew();
                    var body = SketchQuad(modeler, layout, cq, cache, s, outline, ref tMap, tFacetOrder, out var qWhy);
                    var g = cq.Grid;
                    // The middle grid point stands for the quad's position, both for gap reporting
                    // and for the final sort.
                    var qMid = g[g.GetLength(0) / 2, g.GetLength(1) / 2];
                    if (body == null) { result.Failed++; GapAt(result, cache, qMid, null); FailureLog.Add($"sketch patch of piece {cq.Piece} at ({qMid.X:0.##}, {qMid.Y:0.##}) mm, {g.GetLength(0)} × {g.GetLength(1)}{(cq.Triangle ? " (triangle)" : "")}: {qWhy}", result.Failed); }
                    else { Label(body, QuadLabel + k); sheets.Add((body, qMid)); }
                    tPatch += tq.Elapsed.TotalSeconds;
                }
            for (int c = 0; c < layout.SketchPieces.Count; c++)
            {
                if (c % 16 == 0) { ct.ThrowIfCancellationRequested(); report?.Invoke("Building regions", c, layout.SketchPieces.Count); }
                int piece = layout.SketchPieces[c];
                // When quads exist, a piece is built whole only if its quad split failed. Pieces
                // whose quads succeeded were already built above.
                if (layout.Quads != null && !layout.Quads.Failed.ContainsKey(piece)) continue;
                var tq = Stopwatch.StartNew();
                var body = SketchPiece(modeler, layout, piece, cache, s, outline, ref tMap, tFacetOrder, out var whyS);
                var pc = layout.Network.Pieces[piece];
                // The piece's position is the centre of its bounding box.
                var pcMid = (pc.Min + pc.Max) * 0.5;
                if (body == null) { result.Failed++; GapAt(result, cache, pcMid, null); FailureLog.Add($"sketch region piece {piece} at ({pcMid.X:0.##}, {pcMid.Y:0.##}) mm, {pc.Polygon.Length} boundary points: {whyS}", result.Failed); }
                else { Label(body, PieceLabel + c); sheets.Add((body, pcMid)); }
                tPatch += tq.Elapsed.TotalSeconds;
            }

            if (withBorder)
            {
                report?.Invoke("The border strip", 0, 0);
                var tStrip = Stopwatch.StartNew();
                // Strip bodies go to planeBodies, not sheets, so they are kept out of the sorted
                // list passed to SewAndClose.
                var stripBodies = StripOfFaces(modeler, faces, strips, cache, tFacetOrder, named, out string wholeWhy);
                result.StripSeconds = tStrip.Elapsed.TotalSeconds;
                Log.Info("Geo", $"border strip: {wholeWhy}; {tStrip.Elapsed.TotalSeconds:0.00} s in all");
                result.Info = (result.Info != null ? result.Info + " · " : "") + "border strip: " + wholeWhy;
                if (stripBodies == null)
                    throw new InvalidOperationException("At the border: the faces' own surface around the cells could not be made (" + wholeWhy + ").");
                planeBodies.AddRange(stripBodies);
            }

            result.MapSeconds = tQuery;
            result.PatchSeconds = tPatch;
            result.MapStats = cache.StatsText() + $", {m.Queries:N0} SOLIDWORKS queries · {PatchProfile()}"
                + (streams != null ? " · " + streams.Text() : "");

            ct.ThrowIfCancellationRequested();
            // Sheets are ordered by their cell centre, Y first and then X, so bodies reach sewing
            // row by row.
            var final = sheets.OrderBy(x => x.Item2.Y).ThenBy(x => x.Item2.X).Select(x => x.Item1).ToList();
            // A hash of the corner count and corner offsets from the centre. A corner offset by
            // (0.5, -0.5) mm adds 500 and -500. Multiplying by 1000003 can overflow, and in the
            // default unchecked context it wraps.
            long Kind(GeoTile t)
            {
                // a cell's shape relative to its centre, quantized to 1 µm so symmetric cells agree
                long h = t.Corners.Length;
                foreach (var c in t.Corners)
                {
                    h = h * 1000003 + (long) Math.Round((c.X - t.Cell.Center.X) * 1000);
                    h = h * 1000003 + (long) Math.Round((c.Y - t.Cell.Center.Y) * 1000);
                }
                return h;
            }
            return SewAndClose(modeler, faces, s, result, layout, final, report, ct, relief, tFacetOrder, t0, directBodies, directFacets, streams != null, planeBodies);
        }
        
        
        /// <summary>Gives every face of a body the label, leaving faces that already carry it as they are.</summary>
        internal static void Label(Body2 body, int label)
        {
            // A null face array is treated as empty. SetFaceId is called only where the label
            // differs.
            foreach (Face2 face in (object[]) body.GetFaces() ?? new object[0])
                if (face.GetFaceId() != label) face.SetFaceId(label);
        }
        
        /// <summary>A labelled copy of a body, the copy's faces carrying the original's numbers by position.</summary>
        internal static Body2 CopyLabelled(Body2 body)
        {
            // Labels are copied only when both face arrays exist and have equal length, matching
            // faces by index. Faces labelled 0 or below are left unchanged on the copy.
            var c = (Body2) body.Copy2(false);
            if (body.GetFaces() is object[] a && c?.GetFaces() is object[] b && a.Length == b.Length)
                for (int i = 0; i < a.Length; i++)
                    if (((Face2) a[i]).GetFaceId() is int l && l > 0 && ((Face2) b[i]).GetFaceId() != l)
                        ((Face2) b[i]).SetFaceId(l);
            return c;
        }
    }
}
