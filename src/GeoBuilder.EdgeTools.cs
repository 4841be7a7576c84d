/*
 * Turns a part's tiled nets into joined tool bodies and builds extra tool bodies for the cells at
 * the part's edge, then joins those into the solid. Restored passes every joined tile, leftover
 * single and lone net to caller-supplied callbacks. EdgeTools builds one sampled net per facet,
 * tries each side's cells together, and falls back to one cell at a time. EdgeJoin and
 * EdgeJoinGuarded join the tools once, retry without walls, and on a timeout or faults hand back
 * the untouched solid. JoinTick reads the shared _joinCt, _joinReport, _joinClock and _joinBudget
 * fields, so these must be set before a join starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Clipper2Lib;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Coordinates the whole geometry run: outlines, tiles, stores, details, edges and walls.
    /// </summary>
    public static partial class GeoBuilder
    {
        /// <summary>
        /// Gives every face of the body the same face id, skipping faces that already carry it; a
        /// null face array is treated as no faces.
        /// </summary>
        internal static void Label(Body2 body, int label)
        {
            foreach (Face2 f in (object[])body.GetFaces() ?? new object[0])
                if (f.GetFaceId() != label) f.SetFaceId(label);
        }

        /// <summary>
        /// Copies the body and carries each source face's positive id onto the copy's face at the
        /// same position, so tile labels survive the copy.
        /// </summary>
        internal static Body2 CopyLabelled(Body2 body)
        {
            Body2 copy = (Body2)body.Copy2(false);
            object[] src = body.GetFaces() as object[], dst = copy?.GetFaces() as object[];
            // Ids are only carried when both face lists exist and have the same length; otherwise
            // the copy is returned without them, and a failed copy returns null.
            if (src != null && dst != null && src.Length == dst.Length)
                for (int i = 0; i < src.Length; i++)
                {
                    int id = ((Face2)src[i]).GetFaceId();
                    if (id > 0 && ((Face2)dst[i]).GetFaceId() != id) ((Face2)dst[i]).SetFaceId(id);
                }
            return copy;
        }

        /// <summary>
        /// Joins the nets tile by tile: a tile whose joined body has faults is built net by net as
        /// before, the others go to <paramref name="big"/>. What the tiles leave over is joined by
        /// cell into singles; a net that joins with nothing is built once on its own.
        /// </summary>
        private static void Restored(GeoStreams streams, System.Collections.Generic.IList<double[,,]> nets,
            System.Collections.Generic.IList<int> tileOf, System.Collections.Generic.IList<int> cellOf,
            System.Collections.Generic.IList<int> labels, GeoResult result, CancellationToken ct,
            Action<Body2, System.Collections.Generic.List<int>> big, Action<Body2, System.Collections.Generic.List<int>> small,
            Action<int> asBefore)
        {
            // The first join groups nets by tile; its second item holds the indices of nets no
            // tile took.
            var out_ = streams.Joined(nets, tileOf, labels, false);
            var tiles = out_.Item1; var rest = out_.Item2;
            // A tile is checked for faults on its own: on any fault all of its nets go to asBefore
            // one by one and are counted in streams.Faulty, otherwise the whole joined body goes
            // to big.
            foreach (var t in tiles) { var (facet, idx) = t; ct.ThrowIfCancellationRequested();
                var lost = FaultyOnes(new[] { facet }, result);
                if (lost.Count > 0) {
                    Log.Info("Geo", $"facets restored: a tile of {idx.Count} has faults ({Generator.FaultsAt(facet)}): built one by one");
                    foreach (int i in idx) asBefore(i); streams.Faulty += idx.Count; } else big(facet, idx); }
            // The leftovers are joined again, grouped by cell this time, so every index this join
            // returns points into rest and not into nets.
            var out__ = streams.Joined(rest.Select(i => nets[i]).ToList(), rest.Select(i => cellOf[i]).ToList(), rest.Select(i => labels[i]).ToList(), true);
            var singles = out__.Item1; var lost_ = out__.Item2;
            // idx is mapped back through rest, so small always receives indices into the full nets
            // list.
            foreach (var s in singles) { var (facet, idx) = s; small(facet, idx.Select(i => rest[i]).ToList()); }
            // Cancellation is only checked every 256 lone nets, to keep the check cheap on long
            // lists.
            for (int k = 0; k < lost_.Count; k++) { if (k % 256 == 0) ct.ThrowIfCancellationRequested();
                int i = rest[lost_[k]];
                // a net the join left over: built once on its own, else as before
                var lone = streams.Facet(nets[i], labels[i]);
                // A null facet means the net could not be built alone, so it falls back to
                // asBefore and is not counted as a single.
                if (lone == null) asBefore(i);
                else { streams.Singles++; small(lone, new System.Collections.Generic.List<int> { i }); }
            }
        }

        /// <summary>
        /// Builds the tool bodies for the edge cells in tops, first for the non-pocket side and
        /// then for the pocket side, and writes a summary to result.EdgeNote; cells that fail are
        /// recorded as gaps and left out.
        /// </summary>
        private static System.Collections.Generic.List<EdgeTool> EdgeTools(Modeler modeler, GeoLayout layout, GeoSettings s,
            FrameCache frames, int n, Dictionary<GeoTile, System.Collections.Generic.List<Body2>> tops,
            System.Collections.Generic.List<object> keep, GeoResult result)
        {
            var stopwatch = Stopwatch.StartNew();
            // one net per facet the cell stands over
            var netsOf = new Dictionary<GeoTile, System.Collections.Generic.List<StripNet>>();
            // Wall facets and facets whose tile is not in tops get no net.
            foreach (var f in layout.Facets)
                if (f.Tile != null && !f.Wall && tops.ContainsKey(f.Tile))
                {
                    if (!netsOf.TryGetValue(f.Tile, out var ns)) netsOf[f.Tile] = ns = new System.Collections.Generic.List<StripNet>();
                    ns.Add(EdgeNet(layout, f, n));
                }
            var tools = new System.Collections.Generic.List<EdgeTool>();
            int cells = 0, together = 0;
            string note = null, bad = null;
            int short_ = tops.Keys.Count(t => Math.Abs(t.Height) < EdgeMinHeight); // too thin for a tool body of its own
            // The note out-parameter is overwritten on each side's pass, so the summary shows the
            // last side's reason.
            foreach (bool pocket in new[] { false, true })
            {
                // the tiles whose cell reaches this side of the border's depth
                var cellsAt = tops.Keys.Where(t => Math.Abs(t.Height) >= EdgeMinHeight && t.Height < 0 == pocket).ToList();
                if (cellsAt.Count == 0) continue;
                // the cells together first; each cell's tool is cut to the cell in the join
                var together_ = EdgeToolsTogether ? TogetherStretch(modeler, frames, netsOf, tops, keep, cellsAt, pocket, out note) : null;
                // A null result from the joint attempt, or EdgeToolsTogether being off, sends this
                // side's cells to the per-cell loop below.
                if (together_ != null)
                {
                    together += cellsAt.Count;
                    bool first_ = true;
                    bool pocketNow = pocket; var tilesNow = cellsAt;
                    foreach (var solid in together_)
                    {
                        // The cells are shared out over the solids, with the remainder going to
                        // the first one: 7 cells over 3 solids gives 3, 2 and 2, which adds up to
                        // 7 again.
                        var tool = new EdgeTool { Body = solid, Pocket = pocket, Cell = cellsAt[0].Cell.Center,
                            Cells = cellsAt.Count / together_.Count + (solid == together_[0] ? cellsAt.Count % together_.Count : 0),
                            Lowest = cellsAt.Min(t => Math.Abs(t.Height)) };
                        // Only the first tool of a multi-cell join gets Singles, which rebuilds
                        // this pass's cells and side one cell at a time when called later.
                        if (first_ && cellsAt.Count > 1) tool.Singles = () => TogetherSingles(modeler, frames, netsOf, tops, keep, tilesNow, pocketNow);
                        first_ = false; tools.Add(tool);
                    }
                    continue;
                }
                foreach (var cell in cellsAt) // cell by cell, the fallback
                {
                    var solids = TogetherStretch(modeler, frames, netsOf, tops, keep, new System.Collections.Generic.List<GeoTile> { cell }, pocket, out var why);
                    // A failed cell is counted, and only the first failure's reason is kept for
                    // the summary.
                    if (solids == null) { cells++; bad = bad ?? why;
                        GapAt(result, frames, cell.Cell.Center, null);
                        FailureLog.Add($"edge cell at ({cell.Cell.Center.X:0.##}, {cell.Cell.Center.Y:0.##}) mm, height {cell.Height:0.####} mm, {tops[cell].Count} face(s), {(netsOf.TryGetValue(cell, out var ns_) ? ns_.Count : 0)} net(s): {why}", cells);
                        continue; }
                    foreach (var solid in solids) tools.Add(new EdgeTool { Body = solid, Pocket = pocket, Cell = cell.Cell.Center, Cells = 1, Lowest = Math.Abs(cell.Height) });
                }
            }
            // Cells below EdgeMinHeight are left out of the built count; the cell-by-cell remark
            // appears only when fewer cells went through the joint path than were built and a
            // reason exists.
            result.EdgeNote = $"cells at the edge: {tops.Count - short_} as {tools.Count} tool " + (tools.Count == 1 ? "body" : "bodies")
                + (short_ > 0 ? $", {short_} lower than {EdgeMinHeight:0.##} mm not built" : "")
                + (together < tops.Count - short_ - cells && note != null ? $" (cell by cell: together {note})" : "") + (cells > 0 ? $", ⚠ {cells} cell(s) at the edge left out ({bad})" : "")
                + $" in {stopwatch.Elapsed.TotalSeconds:0.0} s";
            return tools;
        }

        /// <summary>The cells' tools sewn together from their tops, a base below and a skirt between.</summary>
        private static System.Collections.Generic.List<Body2> TogetherStretch(Modeler modeler, FrameCache frames,
            Dictionary<GeoTile, System.Collections.Generic.List<StripNet>> netsOf, Dictionary<GeoTile, System.Collections.Generic.List<Body2>> tops,
            System.Collections.Generic.List<object> keep, System.Collections.Generic.List<GeoTile> cells, bool pocket, out string why)
        {
            return new ToolBuilder { modeler = modeler, frames = frames, netsOf = netsOf, tops = tops, keep = keep }.Build(cells, pocket, out why);
        }

        /// <summary>The cells' tools made one cell at a time; cells that fail are dropped.</summary>
        private static System.Collections.Generic.List<EdgeTool> TogetherSingles(Modeler modeler, FrameCache frames,
            Dictionary<GeoTile, System.Collections.Generic.List<StripNet>> netsOf, Dictionary<GeoTile, System.Collections.Generic.List<Body2>> tops,
            System.Collections.Generic.List<object> keep, System.Collections.Generic.List<GeoTile> cells, bool pocket)
        {
            var builder = new ToolBuilder { modeler = modeler, frames = frames, netsOf = netsOf, tops = tops, keep = keep };
            return new TilewiseTools { tilesNow = cells, pocketNow = pocket, filter = new WallRemovingMaterial { pocket = pocket, builder = builder } }.Build();
        }

        /// <summary>
        /// Samples the facet on an a-by-b grid of fit parameters and warps each point into the
        /// layout plane; the net is flat, with a height of 0 at every grid point.
        /// </summary>
        private static StripNet EdgeNet(GeoLayout layout, GeoFacet f, int n)
        {
            var (a, b) = SampleCounts(f, n);
            // When both counts are equal, one parameter array serves both directions.
            double[] ps = BsplineFit.Params(a), qs = b == a ? ps : BsplineFit.Params(b);
            var grid = new Vec2[a, b];
            for (int i = 0; i < a; i++) for (int j = 0; j < b; j++) grid[i, j] = layout.Warp(f.At(ps[i], qs[j]));
            return new StripNet { Facet = f, Grid = grid, WallSides = f.CutSides, Height = (i, j) => 0 };
        }

        /// <summary>The away direction at point i of a border edge: across the edge, turned to
        /// the side the edge's middle points away to.</summary>
        private static Vec3 AwayAt(BoundaryEdge e, int i)
        {
            // The tangent comes from the neighbouring points, clamped to the ends, so the first
            // and last points use a one-sided difference.
            var du = e.Points[Math.Min(e.Points.Count - 1, i + 1)] - e.Points[Math.Max(0, i - 1)];
            var u = du.Normalized();
            var normal = (e.Normals[i].Cross(u)).Normalized();
            int mid = e.Points.Count / 2;
            var dv = e.Points[Math.Min(e.Points.Count - 1, mid + 1)] - e.Points[Math.Max(0, mid - 1)];
            var v = dv.Normalized();
            var normalCenter = (e.Normals[mid].Cross(v)).Normalized();
            // The sign is decided once, at the middle point against e.Away, so every point of the
            // edge turns to the same side.
            return normalCenter.Dot(e.Away) >= 0 ? normal : -normal;
        }

        /// <summary>The middle of an edge in metres, for the 'cells together' join.</summary>
        private static double[] EdgeMiddle(Edge e)
        {
            try
            {
                var p = WrapBuilder.EdgePoints(e, 0.5, 0.001);
                // With two points their average stands in for the middle; fewer than two points,
                // or any exception, gives null.
                if (p != null && p.Count >= 2) { var m = p.Count > 2 ? p[p.Count / 2] : (p[0] + p[1]) * 0.5;
                    return new[] { m.X * 0.001, m.Y * 0.001, m.Z * 0.001 }; } // metres, like everything the join gets
            }
            catch { }
            return null;
        }

        private static double[] EdgeBox(Edge e)
        {
            try
            {
                var cp = e.GetCurveParams3(); var c = (Curve)e.GetCurve();
                // The box is laid out as min x, y, z followed by max x, y, z, and is taken from
                // the start, middle and end of the curve's parameter range only.
                var box = new[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
                foreach (double f in new[] { 0.0, 0.5, 1.0 })
                {
                    var p = (double[])c.Evaluate2(cp.UMinValue + f * (cp.UMaxValue - cp.UMinValue), 0);
                    for (int j = 0; j < 3; j++) { box[j] = Math.Min(box[j], p[j]); box[j + 3] = Math.Max(box[j + 3], p[j]); }
                }
                return box;
            }
            catch { return null; }
        }

        /// <summary>That the pocket's wall comes down (close) on the part's edge at `at` along it, not on a cut line beyond.</summary>
        private static bool WallFootOnEdge(GeoLayout layout, GeoFacet wall, FaceOutline outline, double at)
        {
            // inside the outline by its distance to the edge, outside by the closest boundary point
            var p = layout.Warp(wall.At(at, 0));
            // The foot point is the wall's bottom row at parameter at, warped into the plane;
            // either way it counts as on the edge within 0.1.
            if (outline.Contains(p)) return outline.DistanceToEdge(p, 1.0) < 0.1;
            outline.ClosestBoundaryPoint(p, out var d);
            return d < 0.1;
        }

        /// <summary>The joiner's idle tick: throws out on Stop, reports, and gives up past the budget.</summary>
        private static void JoinTick(string what, int done, int of)
        {
            // Stop is raised as the token's cancellation exception, which EdgeJoin does not catch.
            _joinCt.ThrowIfCancellationRequested();
            _joinReport?.Invoke(what, done, of);
            // A budget of zero or less, or no clock, turns the time limit off.
            if (_joinClock != null && _joinBudget > 0 && _joinClock.Elapsed.TotalSeconds > _joinBudget)
                throw new JoinTimeout();
        }

        private static Body2 EdgeJoin(Modeler modeler, System.Collections.Generic.IList<Face2> faces, Body2 solid,
            System.Collections.Generic.List<EdgeTool> tools, double height, double reach, int softSegments,
            GeoResult result, System.Collections.Generic.List<object> keep)
        {
            try
            {
                return EdgeJoinGuarded(modeler, faces, solid, tools, height, reach, softSegments, result, keep);
            }
            catch (JoinTimeout)
            {
                // On a timeout every cell of every tool counts as lost and the solid comes back
                // unjoined.
                int lost = tools.Sum(t => t.Cells);
                result.EdgeNote = (result.EdgeNote != null ? result.EdgeNote + " · " : "")
                    + $"⚠ the {lost} cells at the edge are left out: joining them took longer than {_joinBudget:0} s";
                result.EdgeCellsLost = lost;
                return solid;
            }
        }

        private static Body2 EdgeJoinGuarded(Modeler modeler, System.Collections.Generic.IList<Face2> faces, Body2 solid,
            System.Collections.Generic.List<EdgeTool> tools, double height, double reach, int softSegments,
            GeoResult result, System.Collections.Generic.List<object> keep)
        {
            // The crash trail is marked before and after the join, so a crash inside it can be
            // placed between the two marks.
            CrashTrail.Mark($"margin 0: joining {tools.Count} tool bodies (walls on smooth edges: {GeoSettings.WallOnEdge})");
            var joined = EdgeJoinOnce(modeler, faces, solid, tools, height, reach, softSegments, result, keep, GeoSettings.WallOnEdge, out bool clean, out bool faulty);
            CrashTrail.Mark($"margin 0: joined (clean {clean}, faulty {faulty})");
            // The retry runs only when the first join was not clean and the walls were on; a
            // second unclean result is still returned unless it is faulty.
            if (!clean && GeoSettings.WallOnEdge)
            {
                result.EdgeNote += " · ⚠ joined again without the walls on the smooth edges";
                joined = EdgeJoinOnce(modeler, faces, solid, tools, height, reach, softSegments, result, keep, false, out clean, out faulty);
            }
            // A faulty join from either attempt drops all edge cells and returns the solid as it
            // was before.
            if (faulty)
            {
                result.EdgeNote += " · ⚠ the cells at the edge are left out: joined, the solid had faults or the cells stood over its side faces";
                result.EdgeCellsLost = tools.Sum(t => t.Cells);
                return solid;
            }
            return joined;
        }
    }
}
