/*
 * Turns a tile relief that is mapped directly onto the picked model faces into sheet bodies, and
 * can close an existing relief into a solid again. BuildOnModel reads the faces, takes a kept
 * lattice or builds a new one, cuts it into cells and lays tiles over them. It then fills the
 * GeoResult, can apply pull directions to the tiles, builds each facet as a patch and passes the
 * sheets to SewAndClose. OnModelInfo writes the summary line shown for the run, and IntoSolidAgain
 * reruns only the solid step on a relief that was already built.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>
        /// Builds the summary from cell counts. If the list is not empty and every cell has three
        /// sides, it gives only a triangle count. Otherwise it breaks the cells down by side count.
        /// For example, 100 cells with 10 at an edge adds ", 10 ending on an edge".
        /// </summary>
        private static string OnModelInfo(LatticeMesh m, List<LatticeCell> cells, bool kept)
        {
            int full = cells.Count(c => !c.AtEdge), six = cells.Count(c => c.Sides == 6);
            int five = cells.Count(c => c.Sides == 5), seven = cells.Count(c => c.Sides == 7);
            bool allTri = cells.Count > 0 && cells.All(c => c.Sides == 3);
            string layout = m.Layout == LatticeLayout.Geodesic ? $"Geodesic {m.Frequency}V" : "Even";
            string what = allTri ? $"{cells.Count:N0} triangles"
                : $"{cells.Count:N0} cells ({six:N0} six-sided, {five} five-sided, {seven} seven-sided"
                   + (cells.Count > full ? $", {cells.Count - full} ending on an edge" : "") + ")";
            return $"On model, {layout}: {what}, cell size {m.CellSizeMm:0.##} mm"
                + (kept ? " · the lattice kept in the feature" : "")
                + (m.Note != null ? " · ⚠ " + m.Note : "");
        }

        /// <summary>
        /// Rejects any mapping other than Tiles before it reads the faces. The settings, report,
        /// token and timer go on to SewAndClose, which makes the returned bodies.
        /// </summary>
        private static List<Body2> BuildOnModel(Modeler modeler, IList<Face2> faces, GeoSettings s,
            GeoResult result, Action<string, int, int> report, CancellationToken ct, Action<List<Body2>> relief,
            Stopwatch timer)
        {
            if (s.Kind != GeoMap.Tiles)
                throw new InvalidOperationException(
                    "Mapping = On model works with Mode = Tiles (custom tiles and creases need a flat mapping).");

            var clock = Stopwatch.StartNew();
            var dump = ModelFaces.Read(faces);

            // The lattice: a compatible kept one, else built anew.
            bool kept;
            string keepNote;
            // Reuses a kept lattice only when ModelLattice finds it compatible. When it does not,
            // keepNote holds the reason and the reason goes into the info line.
            LatticeMesh m = ModelLattice(dump, s, faces.Count, out kept, out keepNote);
            // A geodesic lattice with open edge lines leaves gaps at the face borders, so a solid
            // output is refused here, before any cells are built.
            if (s.IntoPart && m.Layout == LatticeLayout.Geodesic && m.EdgeLines.Count > 0)
                throw new InvalidOperationException("Layout = Geodesic leaves out the cells at the faces' open edges, " +
                    "so the relief cannot close into the solid. Use Layout = Even for Output = Solid, or " +
                    "Output = Surface body.");
            var project = new SurfaceProjector(dump.Projector.Project);
            List<LatticeCell> cells = ModelCells(m, s, project, out string cut2);
            var tiling = GeoLayout.BuildOnModel(s, cells, s.ModelUp);

            result.Mode = MappingMode.OnModel;
            result.Faces = faces.Count;
            result.Cells = tiling.Cells;
            result.Facets = tiling.Facets.Count;
            result.ModelLattice = m;
            // The key is built from the settings and the face count, which lets a later run judge
            // whether this lattice can be kept.
            result.ModelLatticeKey = GeoModelLattice.Key(s, faces.Count);
            result.ModelLatticeKept = kept;
            result.ModelCells = cells;
            // Info is set before the facet checks below, so the summary is already on the result
            // when one of those checks throws.
            result.Info = OnModelInfo(m, cells, kept) + (cut2 != null ? " · " + cut2 : "")
                + (keepNote != null ? " · the kept lattice not used (" + keepNote + "): built anew" : "")
                + (tiling.SkippedCells > 0
                    ? $" · ⚠ {tiling.SkippedCells} cell(s) folded over a tight curve left out" : "");

            if (tiling.Facets.Count == 0)
                throw new InvalidOperationException("No cell lies on the faces (check the cell size).");
            if (tiling.Facets.Count > s.MaxFacets)
                throw new InvalidOperationException(
                    $"{tiling.Facets.Count:N0} facets is more than 'Max facets' ({s.MaxFacets:N0}). " +
                    "Increase the cell size or the limit.");
            if (CrashTrail.On)
                CrashTrail.Mark($"on model: {m.V.Length} lattice points, {cells.Count} cells, {tiling.Facets.Count} facets");

            // Clears the shared patch timing counters so that PatchProfile, used in MapStats,
            // covers only this run.
            Array.Clear(PatchTimes, 0, PatchTimes.Length);
            PatchPerThousand.Clear();
            PatchCount = 0;
            var frames = new Dictionary<(long, long, long), SurfaceFrame?>();
            Func<Vec3, Vec3> ontoEdge = dump.OntoEdge;
            // Holds the sample count between 3 and 17. A setting of 25 gives 17, and a setting of
            // 1 gives 3.
            int n = Math.Max(3, Math.Min(17, s.Samples));
            var sheets = new List<(Body2, Vec3)>(tiling.Facets.Count);
            var keep = new List<object>();
            double maxHeight = 0;

            double tMap = clock.Elapsed.TotalSeconds, tPatch = 0;

            if (s.PullOn)
            {
                // A pull needs at least one reference plane, because the plane's normal is taken
                // as the direction.
                if (s.Pulls == null || s.Pulls.Count == 0)
                    throw new InvalidOperationException(
                        "Along a pull direction: pick at least one reference plane in the Pull direction group " +
                        "(its normal is the direction).");
                report?.Invoke("Pull directions", 0, 0);
                var pull = new ReliefPull(s.Pulls, s.DraftAngle, s.Raise == ReliefRaise.Pull, s.Unfit,
                    PullPlanes.Shadow((Body2)faces[0].GetBody()));
                double unused = 0;
                // Groups the facets by tile and keeps only tiles that have a nonzero height, so
                // flat tiles get no pull.
                var tiles = tiling.Facets.Where(f => f.Tile != null && f.Tile.Height != 0).GroupBy(f => f.Tile)
                    .Select(PullCellOf).ToList();
                var pullReport = GeoPull.ApplyCells(tiles, pull, pull.AlongPull);
                pullReport.Note = GeoPull.Describe(pullReport, s.Pulls, pull);
                result.Pull = pullReport;
            }

            bool named = result.NamesKept;
            // Streams are used only when names are kept and the feature is enabled.
            GeoStreams streams = named && GeoStreams.Enabled ? new GeoStreams(modeler, keep) : null;
            var plain = new List<(int I, double[,,] V)>();
            bool planes = s.PlanePanels;
            for (int i = 0; i < tiling.Facets.Count; i++)
            {
                // Checks for cancellation and reports progress once every 64 facets, at i = 0, 64,
                // 128 and so on.
                if (i % 64 == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    report?.Invoke("Building facets", i, tiling.Facets.Count);
                }
                Facet(i, true);
            }
            if (plain.Count > 0)
            {
                var sw = Stopwatch.StartNew();
                var cellAt = new Dictionary<GeoTile, int>();
                // Gives each distinct tile a dense index in the order it is first seen. Tiles A,
                // B, A map to 0, 1, 0.
                foreach (var p in plain) if (!cellAt.ContainsKey(tiling.Facets[p.I].Tile)) cellAt[tiling.Facets[p.I].Tile] = cellAt.Count;
                var later = new List<int>();
                // The lists passed here run in parallel, one entry per plain facet: its values,
                // -1, its tile's cell index and its facet index plus one.
                Restored(streams, plain.Select(x => x.V).ToList(), plain.Select(_ => -1).ToList(),
                    plain.Select(x => cellAt[tiling.Facets[x.I].Tile]).ToList(), plain.Select(x => 1 + x.I).ToList(),
                    result, ct, ShellBuilt, PocketBuilt, QueueFacet);
                tPatch += sw.Elapsed.TotalSeconds;
                // Any facet index in later is built again, with the second argument false.
                foreach (int fi in later) Facet(fi, false);
            }

            result.MapSeconds = tMap;
            result.PatchSeconds = tPatch;
            result.MapStats = $"{m.V.Length:N0} lattice points{(kept ? " (kept)" : $", built in {m.Seconds:0.00} s")} · {dump.Projector.StatsText()} · " +
                $"{dump.Edges.StatsText()} · {PatchProfile()}" +
                (planes ? $" · {result.PlaneFaces:N0} of {tiling.Facets.Count:N0} panels as plane faces" : "")
                + (streams != null ? " · " + streams.Text() : "");
            ct.ThrowIfCancellationRequested();

            double cube = Math.Max(0.0001, 3 * Math.Max(0.05, m.CellSizeMm) / 1000.0);
            // Orders the sheets by their point's Y, then Z, then X, so the bodies reach sewing in
            // an order set by position.
            var bodies = sheets.OrderBy(x => x.Item2.Y).ThenBy(x => x.Item2.Z).ThenBy(x => x.Item2.X).Select(x => x.Item1).ToList();
            return SewAndClose(modeler, faces, s, result, tiling, bodies,
                report, ct, relief, keep, timer, null, 0, streams != null);
        }

        /// <summary>
        /// Reads and writes the value held in GeoTiles, so both names always hold the same value.
        /// </summary>
        internal static int PillowSamples
        {
            get => GeoTiles.PillowSamples;
            set => GeoTiles.PillowSamples = value;
        }

        /// <summary>
        /// Clears the solid fields on the result first, so a failed pass does not leave the values
        /// from an earlier pass. It then closes the given relief against the faces and refreshes
        /// the timing and body counts.
        /// </summary>
        public static List<Body2> IntoSolidAgain(SldWorks app, IList<Face2> faces, List<Body2> relief, GeoResult result)
        {
            var clock = Stopwatch.StartNew();
            var keep = new List<object>();
            result.SolidClosed = false;
            result.SolidNote = null;
            result.CheckSeconds = 0;
            List<Body2> bodies = IntoSolid((Modeler)app.GetModeler(), faces, relief, result, keep);
            // Seconds is overwritten with the time of this solid pass alone.
            result.SolidSeconds = result.Seconds = clock.Elapsed.TotalSeconds;
            // The sew time adds this pass to the block sew time already held on the result.
            result.SewSeconds = result.BlockSewSeconds + result.SolidSeconds;
            result.Bodies = bodies.Count;
            result.BodyFaces = bodies.Sum(b => b.GetFaceCount());
            // Keeps the list of held objects reachable until the counts above are done.
            GC.KeepAlive(keep);
            return bodies;
        }
    }
}
