/*
 * Turns a lifted tile layout into pull-direction results and into solid tile bodies. PullTiles
 * checks tiles against the chosen pull planes: it smooths the point-wise case first when the
 * layout calls for it, then hands per-tile sample grids to GeoPull and stores the outcome on the
 * result. Samples turns a tile into a grid of 3D points in metres, either lifted by the layout
 * height or left flat on the surface. SolidTiles builds each custom cell's faces as sheets, then
 * sews them, either all at once with shared walls dropped or cell by cell and then united.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        internal static void PullTiles(IList<Face2> faces, SurfaceMapper mapper, GeoLayout layout,
            FrameCache frames, GeoSettings s, FaceOutline outline, int n, GeoResult result)
        {
            // Each pull plane's normal gives a direction, so with no plane there is nothing to
            // check against.
            if (s.Pulls == null || s.Pulls.Count == 0)
                throw new InvalidOperationException("Along a pull direction: pick at least one " +
                    "reference plane in the Pull direction group (its normal is the direction).");
            var pullShadow = PullPlanes.Shadow((Body2)faces[0].GetBody());
            var relief = new ReliefPull(s.Pulls, s.DraftAngle, s.Raise == ReliefRaise.Pull,
                s.Unfit, pullShadow);
            // Smoothing is needed when any enabled modifier is a layer formula or acts on the
            // layer.
            bool smoothing = s.Modifiers.Any(m => m.Enabled && (m is LayerFormula
                || m.GeoEffect == GeoTarget.Layer));
            // Strip lattices, a network layout and per-point pulls all need the point-wise
            // smoothing pass even without layer modifiers.
            bool grained = smoothing || s.Lattice == GeoLatticeType.Strips || layout.Network != null
                || s.PullPerPoint;
            layout.TilesSmooth = s.PullPerPoint;
            // Default of 1.0 stands when no smoothing runs, though it is only reported when
            // grained is true.
            double pullSmoothKept = 1.0;
            // Only a sink for the ref parameter of the deferred Samples calls; its value is never
            // read here.
            double pullSmoothUnused = 0;
            var pullMarks = (least: 90.0, short0: 0, at: new List<Vec3>());
            if (grained)
            {
                // The smoothing pass gets its own relief built with the raise flag off.
                var pull0 = new ReliefPull(s.Pulls, s.DraftAngle, false, s.Unfit, pullShadow);
                var none = new Vec2(double.NaN, double.NaN);
                // Points the mapper cannot place get a NaN pair rather than null. The last
                // delegate defers gathering custom-cell grids until the smoother asks for them.
                GeoPull.SmoothChecked(layout, s, pull0, PullTris(faces, mapper),
                    (pointIdx, p) => mapper.Forward(p) ?? none,
                    q => FrameAt(mapper, frames, q),
                    outline, mapper.ExtentMin, mapper.ExtentMax, n, () => layout.CustomCells
                        .SelectMany(c => c.Source.Faces).Where(tf => tf.Grid != null && tf.Normal != null)
                        .Select(tf => (net: tf.Grid, flat: tf.Flat, normal: tf.Normal.Value)).ToList(),
                    out pullSmoothKept, out pullMarks);
            }
            // Tiles that are flat, locked inside or part of a strip are left out. Facets are
            // grouped by tile so each tile becomes one cell. Lifted and Flat hold deferred Samples
            // calls, so grids are only built if GeoPull evaluates them.
            var pullCells = layout.Facets.Where(f => f.Tile != null && f.Tile.Height != 0
                && !f.InsideLock && !f.Tile.Strip).GroupBy(f => f.Tile)
                .Select(group => new GeoPull.PullCell { Tile = group.Key,
                    Middle = FrameAt(mapper, frames, group.Key.Cell.At(0.5, 0.5)),
                    Lifted = { () => Samples(layout, group.Key.Cell, n, frames, s, outline,
                        ref pullSmoothUnused) }, Flat = { () => Samples(layout, group.Key.Cell,
                        n, frames, s, outline, ref pullSmoothUnused, true) } }).ToList();
            // Custom cells with a zero Z scale have no relief and are skipped.
            foreach (var cc in layout.CustomCells.Where(c => c.Tile != null
                && c.ZScale != 0))
            {
                var cell = new GeoPull.PullCell { Tile = cc.Tile,
                    Middle = FrameAt(mapper, frames, cc.Center) };
                // Faces without a grid or a normal add nothing, so such a cell can end up with
                // empty sample lists.
                foreach (var tf in cc.Source.Faces.Where(f => f.Grid != null && f.Normal != null))
                {
                    cell.Lifted.Add(() => tf.Grid);
                    cell.Flat.Add(() => tf.Flat);
                }
                pullCells.Add(cell);
            }
            // With per-point pulls the tiles were already handled by the smoothing pass, so an
            // empty list is passed.
            PullResult pull = GeoPull.ApplyCells(s.PullPerPoint ? new List<GeoPull.PullCell>()
                : pullCells, relief, relief.AlongPull && !smoothing);
            if (grained)
            {
                pull.HasSmooth = true;
                pull.SmoothKept = pullSmoothKept;
                // Without per-point pulls SmoothWhat is left unset here.
                if (s.PullPerPoint)
                    pull.SmoothWhat = "the tiles lowered per point" + (smoothing
                        ? " (with the layers)" : "");
                pull.SmoothLeastDeg = pullMarks.least;
                pull.SmoothShort = pullMarks.short0;
                pull.MarksAt.AddRange(pullMarks.at);
            }
            pull.Note = GeoPull.Describe(pull, s.Pulls, relief);
            result.Pull = pull;
        }

        // The surface's own triangles, each with its flat image on the surface.
        private static List<PullTri> PullTris(IList<Face2> faces, SurfaceMapper mapper)
        {
            var tris = new List<PullTri>();
            for (int f = 0; f < faces.Count; f++)
            {
                float[] verts = faces[f].GetTessTriangles(true) as float[];
                if (verts == null)
                    continue;
                float[] norms = faces[f].GetTessNorms() as float[];
                if (norms == null || norms.Length != verts.Length)
                    continue;
                for (int k = 0; k + 8 < verts.Length; k += 9)
                {
                    var a = new Vec3(verts[k], verts[k + 1], verts[k + 2]);
                    var b = new Vec3(verts[k + 3], verts[k + 4], verts[k + 5]);
                    var c = new Vec3(verts[k + 6], verts[k + 7], verts[k + 8]);
                    var nsum = new Vec3(norms[k] + norms[k + 3] + norms[k + 6],
                        norms[k + 1] + norms[k + 4] + norms[k + 7],
                        norms[k + 2] + norms[k + 5] + norms[k + 8]);
                    if (nsum.Length < 1e-12)
                        continue;
                    var mid = (a + b + c) * (1.0 / 3.0);
                    tris.Add(new PullTri { A = a, B = b, C = c, Face = f,
                        Normal = nsum.Normalized(), Middle = mid,
                        Map = mapper.Forward(mid) ?? new Vec2(double.NaN, double.NaN) });
                }
            }
            return tris;
        }

        internal static (int u, int v) SampleCounts(GeoFacet f, int n)
            => GeoTiles.SampleCounts(f, n);

        // A tile's samples, in m. Null when a point falls off the surface.
        internal static double[,,] Samples(GeoLayout layout, GeoFacet f, int n, FrameCache frames,
            GeoSettings s, FaceOutline outline, ref double maxHeight, bool flat = false)
        {
            var (u, v) = SampleCounts(f, n);
            // From here on n counts samples along the first direction and m along the second; the
            // caller's n is no longer used.
            n = u;
            int m = v;
            var ts = BsplineFit.Params(n);
            // Parameters are reused when both directions have the same count.
            var als = m == n ? ts : BsplineFit.Params(m);
            // Returns the offset from a point on the straight chord to the unlifted surface point
            // at (sa, tb). It returns zero where no frame exists, so that point stays on the
            // chord.
            Vec3 Bend(double sa, double tb, Vec3 onChord)
            {
                var fr = frames.Get(layout.Warp(f.At(sa, tb)));
                return fr == null ? new Vec3(0.0, 0.0, 0.0) : fr.Value.Origin - onChord;
            }
            var a = new double[n, m, 3];
            // Flat panels are built from four lifted corners only. A flat request skips this
            // branch and samples the surface directly.
            if (f.Tile.Profile == GeoProfile.FlatPanels && !flat)
            {
                var corner = new Vec3[4];
                // Corners go round in order (0,0), (1,0), (1,1), (0,1) in parameter space, which
                // is the order the bilinear blend below expects.
                var cornerIx = new[] { (0, 0), (n - 1, 0), (n - 1, m - 1), (0, m - 1) };
                for (int i = 0; i < 4; i++)
                {
                    double t = ts[cornerIx[i].Item1], w = als[cornerIx[i].Item2];
                    var fuv = f.At(t, w);
                    var onMod = layout.Warp(fuv);
                    var fr = frames.Get(onMod);
                    if (fr == null)
                        return null;
                    // Heights come in millimetres and are divided by 1000 to give metres.
                    // maxHeight keeps the largest absolute height seen, across calls too.
                    double h = layout.Height(f, w, fuv, onMod, s, outline);
                    maxHeight = Math.Max(maxHeight, Math.Abs(h));
                    // The tile's fixed lift direction wins over the local surface normal when set.
                    corner[i] = fr.Value.Origin + ((f.Tile.Lift ?? fr.Value.Normal)
                        * (h / 1000.0));
                }
                for (int ti = 0; ti < n; ti++)
                    for (int w = 0; w < m; w++)
                    {
                        double tp = ts[ti], wp = als[w];
                        // Bilinear blend of the four corners. For example, tp = 0.5 and wp = 0
                        // gives the midpoint of corners 0 and 1.
                        var onChord = corner[0] * ((1.0 - tp) * (1.0 - wp)) + corner[1] * (tp
                            * (1.0 - wp)) + corner[2] * (tp * wp) + corner[3] * ((1.0 - tp) * wp);
                        // RimSides is a bit mask: 1 is the w = 0 edge, 2 is t = 1, 4 is w = 1 and
                        // 8 is t = 0. Each correction has full weight on its own edge and fades
                        // linearly to zero at the opposite edge. At tp = 0.5, wp = 0 with bit 1,
                        // the chord midpoint moves by the full offset and lands exactly on the
                        // surface point.
                        if (f.RimSides != 0)
                        {
                            // Each rim side pulls the chord out to the surface along that edge.
                            if ((f.RimSides & 1) != 0)
                                onChord += Bend(tp, 0.0, corner[0] * (1.0 - tp) + corner[1] * tp)
                                    * (1.0 - wp);
                            if ((f.RimSides & 2) != 0)
                                onChord += Bend(1.0, wp, corner[1] * (1.0 - wp) + corner[2] * wp)
                                    * tp;
                            if ((f.RimSides & 4) != 0)
                                onChord += Bend(tp, 1.0, corner[3] * (1.0 - tp) + corner[2] * tp)
                                    * wp;
                            if ((f.RimSides & 8) != 0)
                                onChord += Bend(0.0, wp, corner[0] * (1.0 - wp) + corner[3] * wp)
                                    * (1.0 - tp);
                        }
                        a[ti, w, 0] = onChord.X;
                        a[ti, w, 1] = onChord.Y;
                        a[ti, w, 2] = onChord.Z;
                    }
                // Flat-panel grids are returned without the even-spacing pass that the sampled
                // grids get.
                return a;
            }
            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                {
                    var fuv = f.At(ts[i], als[j]);
                    var onMod = layout.Warp(fuv);
                    var fr = frames.Get(onMod);
                    // One point off the surface discards the whole tile.
                    if (fr == null)
                        return null;
                    // Flat samples sit on the surface itself.
                    double h = flat ? 0.0 : layout.Height(f, als[j], fuv, onMod, s, outline);
                    maxHeight = Math.Max(maxHeight, Math.Abs(h));
                    var p = fr.Value.Origin
                        + ((f.Tile.Lift ?? fr.Value.Normal) * (h / 1000.0));
                    a[i, j, 0] = p.X;
                    a[i, j, 1] = p.Y;
                    a[i, j, 2] = p.Z;
                }
            // Only the sampled grid is passed through EvenSpacing before it is returned.
            BsplineFit.EvenSpacing(a);
            return a;
        }

        /// <summary>
        /// Returns the finished bodies and fills the result's counts and summary text. It throws
        /// when no body could be made, and on cancellation, which is checked every eighth cell.
        /// </summary>
        private static List<Body2> SolidTiles(Modeler modeler, GeoLayout layout,
            FrameCache frames, GeoSettings s, FaceOutline outline, GeoResult result, Stopwatch timer,
            Action<string, int, int> report, System.Threading.CancellationToken ct)
        {
            // Holds objects created while building pieces so they stay alive until GC.KeepAlive
            // below.
            var keep = new List<object>();
            int skippedEdge = 0, failed = 0;
            string firstWhy = null;
            // Timing is gathered in the three PieceSeconds slots, so they are cleared before
            // building starts.
            Array.Clear(WrapBuilder.PieceSeconds, 0, 3);
            bool nameThem = result.NamesKept;
            // Grid spacing is a twelfth of the cell size, kept between 0.1 and 0.5. For example, a
            // cell size of 3 gives 0.25 and a cell size of 12 gives 0.5.
            double gridSize = Math.Max(0.1, Math.Min(0.5, s.CellSize / 12.0));
            // Both lookups return the frame origin pushed 0.00005 along the normal, or null off
            // the surface. Here the field is only read for its node count in the summary.
            var field = new FrameField(q => frames.Get(layout.Warp(q)) is { } fr
                ? fr.Origin + (fr.Normal * 0.00005) : null,
                q => frames.Get(layout.Warp(q)) is { } fr2
                    ? fr2.Origin + (fr2.Normal * 0.00005) : null,
                gridSize, outline.Min, (outline.Min + outline.Max) * 0.5);
            var cells = new List<(GeoCustomCell, List<Body2>)>();
            for (int i = 0; i < layout.CustomCells.Count; i++)
            {
                if (i % 8 == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    report?.Invoke("Building solid tiles", i, layout.CustomCells.Count);
                }
                var cc = layout.CustomCells[i];
                // Cells on the faces' edge are counted separately and are not treated as failures.
                if (cc.Border)
                {
                    skippedEdge++;
                    continue;
                }
                var pieces = new List<Body2>();
                string whyPiece = null;
                for (int f = 0; f < cc.Source.Faces.Count; f++)
                {
                    var tf = cc.Source.Faces[f];
                    // Labels are unique per cell and face: the cell index times the face count
                    // plus the face index, added to CustomLabel.
                    int label = CustomLabel + (i * cc.Source.Faces.Count) + f;
                    var solid = WrapBuilder.Piece(modeler, tf, q =>
                    {
                        var fr = frames.Get(layout.Warp(cc.Map(q)));
                        return fr == null ? (Vec3?)null : fr.Value.Origin + (fr.Value.Normal * 0.00005);
                    }, keep, out whyPiece, null);
                    if (solid == null)
                    {
                        whyPiece = $"face {f + 1} of {cc.Source.Faces.Count} "
                            + $"({DescribeTileFace(tf)}): {whyPiece}";
                        // The first face that cannot be built stops the cell, and the reason names
                        // that face.
                        break;
                    }
                    if (nameThem)
                        Label(solid, label);
                    pieces.Add(solid);
                }
                if (pieces.Count < cc.Source.Faces.Count)
                {
                    fail(cc, whyPiece);
                    continue;
                }
                cells.Add((cc, pieces));
            }
            // The wall layout is read from the first cell's tile alone and is then applied to
            // every cell's pieces.
            var probe = layout.CustomCells.Count > 0 ? layout.CustomCells[0].Source : null;
            bool wallAtBack = false;
            var wallSide = probe == null ? new int[0]
                : GeoCustomTile.WallSides(probe, out wallAtBack);
            // Any wall lying on a cell side means neighbours share faces. A wall only at the back
            // means they meet along edges. Otherwise contact is judged by 3D points.
            var contact = wallSide.Any(w => w >= 0)
                ? GeoCustomTile.SolidContact.Faces
                : wallAtBack ? GeoCustomTile.SolidContact.Edges
                : GeoCustomTile.SolidContact.By3dPoints;
            var sw = Stopwatch.StartNew();
            List<Body2> made = null;
            string how = "";
            // The one-pass shared sew is only tried with at least two cells that share faces;
            // SewShared returns null when it fails, which falls through to sewing cell by cell.
            if (contact == GeoCustomTile.SolidContact.Faces && cells.Count > 1)
            {
                report?.Invoke("Sewing the tiles together", 0, 0);
                made = SewShared(modeler, cells, wallSide, outline, out how);
            }
            if (made == null)
            {
                made = new List<Body2>();
                for (int i = 0; i < cells.Count; i++)
                {
                    if (i % 8 == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        report?.Invoke("Sewing solid tiles", i, cells.Count);
                    }
                    var solid = SewSolid(modeler, cells[i].Item2);
                    if (solid == null)
                    {
                        fail(cells[i].Item1,
                            "its faces did not close into a solid");
                        continue;
                    }
                    made.Add(solid);
                }
                // Solids that share faces are united after sewing, and how ends in "united" after
                // the text SewShared left.
                if (contact == GeoCustomTile.SolidContact.Faces)
                {
                    report?.Invoke("Uniting the tiles", 0, 0);
                    made = UniteTouching(made);
                    how += "united";
                }
            }
            sw.Stop();
            var piece = WrapBuilder.PieceSeconds;
            GC.KeepAlive(keep);
            // Feature counts cells that were neither on the edge nor failed, in either stage.
            int feature = layout.CustomCells.Count - skippedEdge - failed;
            result.Bodies = made.Count;
            result.BodyFaces = made.Sum(b => b.GetFaceCount());
            result.Failed = failed;
            result.SolidTiles = true;
            // Times in the summary are the three piece stages from WrapBuilder and the joining
            // time measured by sw.
            result.SewInfo = $"{feature} solid tile(s) → {made.Count} bod"
                + (made.Count == 1 ? "y" : "ies") + " beside the part"
                + (contact == GeoCustomTile.SolidContact.Edges
                    ? " (neighbours meet only along edges: not united)" : "")
                + (skippedEdge > 0 ? $"; {skippedEdge} at the faces' edge left out" : "")
                + (failed > 0 ? $"; ⚠ {failed} could not be made ({firstWhy})" : "")
                + $" — tile faces {piece[0] + piece[1] + piece[2]:0.#} s (placed {piece[0]:0.#} on "
                + $"{field.NodeCount:N0} grid points, curves {piece[1]:0.#}, "
                + $"surface + trim {piece[2]:0.#}), joined {sw.Elapsed.TotalSeconds:0.#} s"
                + (how != "" ? " (" + how + ")" : "");
            result.Seconds = timer.Elapsed.TotalSeconds;
            if (made.Count == 0)
                throw new InvalidOperationException("No solid tile could be made"
                    + (firstWhy != null ? " (" + firstWhy + ")." : " (every cell crosses the faces' edge)."));
            return made;

            // Counts a failed cell and keeps only the first reason, with the cell centre converted
            // to millimetres. The returned false is not used.
            bool fail(GeoCustomCell cc, string why)
            {
                failed++;
                firstWhy ??= $"a tile at ({cc.Center.X * 1000.0:0.0}, {cc.Center.Y * 1000.0:0.0}) mm on "
                    + $"the outline of the model: {why}";
                return false;
            }
        }

        private static Body2 SewSolid(Modeler modeler, List<Body2> pieces)
        {
            // Sewing is tried at 1e-5 and then at 1e-4. Pieces are copied on each try, so the
            // originals remain for the second attempt. Only a result of exactly one solid body is
            // accepted.
            foreach (double tol in new[] { 1e-5, 1e-4 })
            {
                int err = 0;
                var v = modeler.CreateBodiesFromSheets2(pieces.Select(CopyLabelled).ToArray(),
                    0, tol, ref err) as object[];
                var out0 = v?.Cast<Body2>().ToList();
                if (out0 != null && out0.Count == 1 && out0[0].GetType() == (int)swBodyType_e.swSolidBody)
                    return out0[0];
            }
            return null;
        }

        // Walls shared by two neighbouring tiles are left out and the rest is sewn in one go;
        // null when that does not close into solids.
        private static List<Body2> SewShared(Modeler modeler, List<(GeoCustomCell, List<Body2>)> cells,
            int[] wallSide, FaceOutline outline, out string how)
        {
            // All cells are taken to use the first cell's tile, so its reference corners and wall
            // sides serve every cell.
            var tile = cells[0].Item1.Source;
            var corners = GeoCustomTile.ReferenceCell(tile.Lattice, tile.CellSize);
            (long, long) Key(GeoCustomCell t, int side)
            {
                var from = corners[side];
                var to = corners[(side + 1) % corners.Length];
                var mid = t.Map(new Vec3((from.X + to.X) / 2.0, (from.Y + to.Y) / 2.0, 0.0));
                // On a periodic outline, midpoints are wrapped into the period. One within 0.001
                // of the period end is moved to its start, so the seam's two sides get equal keys.
                if (outline.Period > 0)
                {
                    mid = outline.Wrap(mid);
                    if (mid.X > outline.PeriodStart + outline.Period - 0.001)
                        mid = new Vec2(outline.PeriodStart, mid.Y);
                }
                return ((long)Math.Round(mid.X * 1000.0), (long)Math.Round(mid.Y * 1000.0));
            }
            // Counts how many cells use each side key.
            var sideUses = new Dictionary<(long, long), int>();
            foreach (var cell in cells)
                for (int side = 0; side < corners.Length; side++)
                {
                    var key = Key(cell.Item1, side);
                    sideUses[key] = sideUses.TryGetValue(key, out int uses) ? uses + 1 : 1;
                }
            var sheets = new List<Body2>();
            int leftOut = 0;
            foreach (var cell in cells)
            {
                var pieces = cell.Item2;
                for (int p = 0; p < pieces.Count; p++)
                {
                    // A wall on a side used by two or more cells is dropped from every cell that
                    // has it. This leaves the shared boundary open on both sides so the cells sew
                    // together into one solid.
                    if (wallSide[p] >= 0 && sideUses[Key(cell.Item1, wallSide[p])] >= 2)
                        leftOut++;
                    else
                        sheets.Add(pieces[p]);
                }
            }
            how = $"{leftOut:N0} shared wall(s) left out, {sheets.Count:N0} faces sewn at once";
            foreach (double tol in new[] { 1e-5, 1e-4 })
            {
                int err = 0;
                var v = modeler.CreateBodiesFromSheets2(sheets.Select(CopyLabelled).ToArray(),
                    0, tol, ref err) as object[];
                var out0 = v?.Cast<Body2>().ToList();
                // Accepted only if every body produced is a solid. Otherwise the count of bodies
                // and of open ones at that tolerance is added to how.
                if (out0 != null && out0.Count > 0
                    && out0.All(b => b.GetType() == (int)swBodyType_e.swSolidBody))
                {
                    if (tol > 1e-5)
                        how += " at 0.1 mm";
                    return out0;
                }
                how += $"; at {tol * 1000.0:0.##} mm: {out0?.Count ?? 0} bodies, "
                    + $"{(out0 != null ? out0.Count(b => b.GetType() != (int)swBodyType_e.swSolidBody) : 0)} not closed";
            }
            // This text is continued by the caller with "united" when it falls back to sewing cell
            // by cell.
            how += " → each tile sewn and ";
            return null;
        }

        private static List<Body2> UniteTouching(List<Body2> solids)
        {
            // Each solid is paired with its bounding box for Unite, and only the bodies are kept
            // from the result.
            return Unite(solids.Select(b => (b, (double[])b.GetBodyBox())).ToList())
                .Select(r => r.Item1).ToList();
        }

        internal static string DescribeTileFace(TileFace tf)
        {
            // Gathers every point on every edge of every loop to report the face's coordinate
            // ranges.
            var pts = tf.Loops.SelectMany(l => l.Edges).SelectMany(e => Enumerable.Range(0, e.Count)
                .Select(k => e[k])).ToList();
            if (pts.Count == 0)
                return "no boundary";
            return $"z {pts.Min(p => p.Z):0.###}…{pts.Max(p => p.Z):0.###}, x {pts.Min(p => p.X):0.##}…"
                + $"{pts.Max(p => p.X):0.##}, y {pts.Min(p => p.Y):0.##}…{pts.Max(p => p.Y):0.##} mm, "
                + $"{tf.Loops.Count} loop(s), {tf.Loops.Sum(l => l.Edges.Count)} edges, "
                + $"grid {tf.Nu} × {tf.Nv}";
        }
    }
}
