/*
 * Maps a cell lattice onto model faces for a preview or builds the pattern on them, and closes an
 * already built relief back into a solid. BuildOnModel makes every facet of the tiling a plane
 * sheet or a patch sampled on the faces, and hands the sheets to SewAndClose. AnalyseOnModel
 * reads the faces and gets the lattice, either the one kept in the feature or a newly built one.
 * It derives the cells from that lattice, samples each lattice run into points projected onto the
 * faces and lifted off them, and joins everything into one info line through OnModelInfo.
 * IntoSolidAgain clears the result's solid fields, runs IntoSolid, then refills the timings and
 * body figures from the bodies it returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>Maps the lattice onto the faces without building anything: the cells, and the
        /// lattice's runs as lines lifted a little off the surface for the preview.</summary>
        internal static GeoResult AnalyseOnModel(IList<Face2> faces, GeoSettings s)
        {
            Stopwatch sw = Stopwatch.StartNew();
            ModelFaces mf = ModelFaces.Read(faces, s.AlongSurface);
            bool kept;
            string notKeptBecause;
            LatticeMesh lattice = ModelLattice(mf, s, faces.Count, out kept, out notKeptBecause);
            string cellsNote;
            // The projector's Project method is wrapped as a SurfaceProjector, so the cells are
            // placed with the same projection the preview lines use below.
            List<LatticeCell> cells = ModelCells(lattice, s, new SurfaceProjector(mf.Projector.Project), out cellsNote);
            GeoResult result = new GeoResult
            {
                Mode = MappingMode.OnModel,
                Faces = faces.Count,
                Cells = cells.Count,
                ModelLattice = lattice,
                ModelLatticeKey = GeoModelLattice.Key(s, faces.Count),
                ModelLatticeKept = kept,
                ModelCells = cells,
                ModelFaces = mf
            };
            // lift the preview lines off the faces so they are not hidden in them
            double lift = Math.Max(0.02, 0.01 * lattice.CellSizeMm) / 1000d;
            result.ModelLines = new List<Vec3[]>();
            foreach (Vec3[] run in SurfaceLattice.Runs(cells))
            {
                List<Vec3> line = new List<Vec3>();
                for (int i = 0; i + 1 < run.Length; i++)
                {
                    // Each segment is cut into four parts, and every segment after the first skips
                    // step 0 so shared corners are not added twice: a three-point run gives 5 + 4
                    // = 9 points.
                    for (int step = i != 0 ? 1 : 0; step <= 4; step++)
                    {
                        Vec3 at = run[i] + (run[i + 1] - run[i]) * (step / 4d);
                        Vec3 point, normal;
                        // A point that does not project keeps its unprojected position. A
                        // projected point moves along the normal by lift: a 5 mm cell gives
                        // max(0.02, 0.05) = 0.05 mm, divided by 1000 into metres.
                        line.Add(mf.Projector.Project(at, out point, out normal) ? point + normal * lift : at);
                    }
                }
                // A run with fewer than two points produces no samples and is dropped.
                if (line.Count >= 2) result.ModelLines.Add(line.ToArray());
            }
            result.Info = OnModelInfo(lattice, cells, kept)
                + (cellsNote != null ? " · " + cellsNote : "")
                + (notKeptBecause != null ? " · the kept lattice not used (" + notKeptBecause + "): built anew" : "")
                + string.Format(" ({0:0.0} s)", sw.Elapsed.TotalSeconds);
            return result;
        }

        private static string OnModelInfo(LatticeMesh m, List<LatticeCell> cells, bool kept)
        {
            // Cells that are not inner are the ones reported as ending on an edge.
            int inner = cells.Count(c => !c.AtEdge);
            int six = cells.Count(c => c.Sides == 6);
            int five = cells.Count(c => c.Sides == 5);
            int seven = cells.Count(c => c.Sides == 7);
            // An empty cell list is not counted as triangles, so it prints zero cells instead.
            bool triangles = cells.Count > 0 && cells.All(c => c.Sides == 3);
            string layout = m.Layout == LatticeLayout.Geodesic ? string.Format("Geodesic {0}V", m.Frequency) : "Even";
            string counts = triangles
                ? string.Format("{0:N0} triangles", cells.Count)
                : string.Format("{0:N0} cells ({1:N0} six-sided, {2} five-sided, {3} seven-sided", cells.Count, six, five, seven)
                    + (cells.Count > inner ? string.Format(", {0} ending on an edge", cells.Count - inner) : "") + ")";
            return string.Format("On model, {0}: {1}, cell size {2:0.##} mm", layout, counts, m.CellSizeMm)
                + (kept ? " · the lattice kept in the feature" : "")
                + (m.Note != null ? " · ⚠ " + m.Note : "");
        }

        /// <summary>
        /// Builds the pattern on the faces themselves: the lattice (kept or built), its cells as
        /// tiles, every facet as a plane sheet or a patch sampled on the faces, and the sheets
        /// sewn. With face names kept, unfolded patches are joined into streams first.
        /// </summary>
        private static List<Body2> BuildOnModel(Modeler modeler, IList<Face2> faces, GeoSettings s,
            GeoResult result, Action<string, int, int> report, CancellationToken ct, Action<List<Body2>> relief,
            Stopwatch timer)
        {
            // On-model mapping supports tile mode only.
            if (s.Kind != GeoKind.Tiles)
                throw new InvalidOperationException(
                    "Mapping = On model works with Mode = Tiles (custom tiles and creases need a flat mapping).");

            var clock = Stopwatch.StartNew();
            var dump = ModelFaces.Read(faces, s.AlongSurface);

            // The lattice: a compatible kept one, else built anew.
            bool kept;
            string keepNote;
            // A kept lattice is reused only when it matches the current settings and face count.
            // Otherwise keepNote holds the reason and a new lattice is built.
            LatticeMesh m = ModelLattice(dump, s, faces.Count, out kept, out keepNote);
            // Checked before any cells are built, so an impossible solid request fails early.
            // Geodesic layouts with open edge lines leave gaps at the boundary, which the solid
            // closing cannot bridge.
            if (s.IntoPart && m.Layout == LatticeLayout.Geodesic && m.EdgeLines.Count > 0)
                throw new InvalidOperationException("Layout = Geodesic leaves out the cells at the faces' open edges, " +
                    "so the relief cannot close into the solid. Use Layout = Even for Output = Solid, or " +
                    "Output = Surface body.");
            var project = new SurfaceProjector(dump.Projector.Project);
            List<LatticeCell> cells = ModelCells(m, s, project, out string cut2);
            var tiling = GeoLayout.BuildOnModel(s, cells, s.ModelUp, m);

            result.Mode = MappingMode.OnModel;
            result.Faces = faces.Count;
            result.Cells = tiling.Cells;
            result.Facets = tiling.Facets.Count;
            result.ModelLattice = m;
            result.ModelLatticeKey = GeoModelLattice.Key(s, faces.Count);
            result.ModelLatticeKept = kept;
            result.ModelCells = cells;
            result.Info = OnModelInfo(m, cells, kept) + (cut2 != null ? " · " + cut2 : "")
                + (keepNote != null ? " · the kept lattice not used (" + keepNote + "): built anew" : "")
                + (tiling.SkippedCells > 0
                    ? $" · ⚠ {tiling.SkippedCells} cell(s) folded over a tight curve left out" : "");

            // An empty tiling usually means the cell size does not fit the chosen faces.
            if (tiling.Facets.Count == 0)
                throw new InvalidOperationException("No cell lies on the faces (check the cell size).");
            if (tiling.Facets.Count > s.MaxFacets)
                throw new InvalidOperationException(
                    $"{tiling.Facets.Count:N0} facets is more than 'Max facets' ({s.MaxFacets:N0}). " +
                    "Increase the cell size or the limit.");
            if (CrashTrail.On)
                CrashTrail.Mark($"on model: {m.V.Length} lattice points, {cells.Count} cells, {tiling.Facets.Count} facets");

            // Patch timing counters are shared state and are reset on every build, so the profile
            // in MapStats covers this run only.
            Array.Clear(PatchTimes, 0, PatchTimes.Length);
            PatchPerThousand.Clear();
            PatchCount = 0;
            var frames = new Dictionary<(long, long, long), SurfaceFrame?>();
            Func<Vec3, Vec3> ontoEdge = dump.OntoEdge;
            // Samples per patch are held to 3..17 whatever the settings ask for.
            int n = Math.Max(3, Math.Min(17, s.Samples));
            var sheets = new List<(Body2, Vec3)>(tiling.Facets.Count);
            var keep = new List<object>();
            double maxHeight = 0;

            // tMap covers reading the faces and building the lattice, cells and tiling, up to the
            // start of patch building.
            double tMap = clock.Elapsed.TotalSeconds, tPatch = 0;

            // Projections onto the faces, memoised by the point rounded to 1e-10 m, so the shared
            // corners of neighbouring facets get identical frames; a failed one is kept as null.
            SurfaceFrame? FrameAt(Vec3 x)
            {
                var key = ((long)Math.Round(x.X * 1e10), (long)Math.Round(x.Y * 1e10), (long)Math.Round(x.Z * 1e10));
                if (frames.TryGetValue(key, out SurfaceFrame? v)) return v;
                v = project(x, out Vec3 p, out Vec3 nn) ? new SurfaceFrame { Origin = p, Normal = nn } : (SurfaceFrame?)null;
                frames[key] = v;
                return v;
            }

            if (s.PullOn)
            {
                // Pulling needs at least one reference plane, whose normal gives the direction.
                if (s.Pulls == null || s.Pulls.Count == 0)
                    throw new InvalidOperationException(
                        "Along a pull direction: pick at least one reference plane in the Pull direction group " +
                        "(its normal is the direction).");
                report?.Invoke("Pull directions", 0, 0);
                var pull = new ReliefPull(s.Pulls, s.DraftAngle, s.Raise == ReliefRaise.Pull, s.Unfit,
                    PullPlanes.Shadow((Body2)faces[0].GetBody()));
                double unused = 0;
                // A cell's facets sampled as they stand, and with the tile's pull off; the tile is
                // shared, so its factor is put back even when sampling throws.
                double[,,] WithoutPull(GeoFacet f)
                {
                    double whole = f.Tile.PullFactor;
                    f.Tile.PullFactor = 0;
                    try { return tiling.SampleOnModel(f, n, FrameAt, ontoEdge, s, ref unused); }
                    finally { f.Tile.PullFactor = whole; }
                }
                // One pull cell per tile, its middle taken at (0.5, 1) of its first facet.
                GeoPull.PullCell PullCellOf(IGrouping<GeoTile, GeoFacet> g)
                {
                    var middle = FrameAt(g.First().At3(.5, 1));
                    return new GeoPull.PullCell
                    {
                        Tile = g.Key,
                        Middle = middle == null ? ((Vec3, Vec3)?)null : (middle.Value.Origin, middle.Value.Normal),
                        Lifted = g.Select(f => (Func<double[,,]>)(() => tiling.SampleOnModel(f, n, FrameAt, ontoEdge, s, ref unused))).ToList(),
                        Flat = g.Select(f => (Func<double[,,]>)(() => WithoutPull(f))).ToList()
                    };
                }
                // Only facets whose tile has a nonzero height take part in the pull, and facets
                // that share a tile are grouped, so each tile is pulled once.
                var tiles = tiling.Facets.Where(f => f.Tile != null && f.Tile.Height != 0).GroupBy(f => f.Tile)
                    .Select(PullCellOf).ToList();
                var pullReport = GeoPull.ApplyCells(tiles, pull, pull.AlongPull);
                pullReport.Note = GeoPull.Describe(pullReport, s.Pulls, pull);
                result.Pull = pullReport;
            }

            bool named = result.NamesKept;
            GeoStreams streams = named && GeoStreams.Enabled ? new GeoStreams(modeler, keep) : null;
            var plain = new List<(int I, double[,,] V)>();
            bool planes = s.PlanePanels;
            // One facet as a sheet: a plane where its corners lie in one plane, else a patch of its
            // samples on the faces (again at 3 × 3 when refused). With restore, an unfolded fit is
            // set aside in plain for the streams instead.
            void Facet(int k, bool restore)
            {
                var f = tiling.Facets[k];
                var sw = Stopwatch.StartNew();
                // Edge facets that must be pulled onto an edge skip the plane path, since a plane
                // cannot follow the edge.
                if (planes && !(f.OnEdge && ontoEdge != null))
                {
                    Vec3[] poly = PlaneLoop(f, out Vec3 nn);
                    if (poly != null && PlaneSheet(modeler, poly, nn, keep) is Body2 flat)
                    {
                        // The sheet's position is the mean of its loop corners.
                        Vec3 c = new Vec3(0, 0, 0);
                        foreach (var p in poly) c += p;
                        if (named) Label(flat, 1 + k);
                        sheets.Add((flat, c * (1.0 / poly.Length)));
                        result.PlaneFaces++;
                        maxHeight = Math.Max(maxHeight, Math.Abs(s.Height));
                        tPatch += sw.Elapsed.TotalSeconds;
                        return;
                    }
                }
                var samples = tiling.SampleOnModel(f, n, FrameAt, ontoEdge, s, ref maxHeight);
                tMap += sw.Elapsed.TotalSeconds;
                sw.Restart();
                if (restore && streams != null && samples != null)
                {
                    var lifted = BsplineFit.Interpolate(samples);
                    PatchTimes[0] += sw.Elapsed.TotalSeconds; tPatch += sw.Elapsed.TotalSeconds;
                    // A folded fit falls through to the single patch, its fit time not counted twice.
                    if (!FacetShape.Folded(lifted)) { plain.Add((k, lifted)); return; }
                    sw.Restart();
                }
                Body2 body = samples == null ? null : Patch(modeler, samples, keep);
                if (body == null && samples != null && n > 3)
                {
                    var fewer = tiling.SampleOnModel(f, 3, FrameAt, ontoEdge, s, ref maxHeight);
                    if (fewer != null) body = Patch(modeler, fewer, keep);
                }
                // The failure site is the mean of the four corner points.
                var site = (f.Q[0] + f.Q[1] + f.Q[2] + f.Q[3]) * 0.25;
                if (body == null)
                {
                    result.Failed++;
                    result.GapsAt.Add(site);
                    FailureLog.Add(string.Format("on model: facet {0} ({1}{2}) at ({3:0.##}, {4:0.##}, {5:0.##}) mm ",
                        k, f.Top ? "top" : "side", f.OnEdge ? ", on an edge" : "", site.X * 1000, site.Y * 1000, site.Z * 1000)
                        + (f.Poly != null ? "— SOLIDWORKS refused the flat cell's plane"
                            : samples == null ? "— a point could not be put onto the faces"
                            : "— SOLIDWORKS refused the patch"), result.Failed);
                    tPatch += sw.Elapsed.TotalSeconds;
                    return;
                }
                if (named) Label(body, 1 + k);
                sheets.Add((body, site));
                tPatch += sw.Elapsed.TotalSeconds;
            }
            for (int i = 0; i < tiling.Facets.Count; i++)
            {
                // Cancellation and progress are checked every 64 facets, not on every facet, to
                // keep the overhead low.
                if (i % 64 == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    report?.Invoke("Building facets", i, tiling.Facets.Count);
                }
                Facet(i, true);
            }
            // Facets set aside in plain are rebuilt in one batch. Any that the batch queues back
            // into later are built again one by one, with the second argument false.
            if (plain.Count > 0)
            {
                var sw = Stopwatch.StartNew();
                var cellAt = new Dictionary<GeoTile, int>();
                // Each distinct tile gets an index in order of first appearance, so facets of the
                // same tile share one cell index.
                foreach (var p in plain) if (!cellAt.ContainsKey(tiling.Facets[p.I].Tile)) cellAt[tiling.Facets[p.I].Tile] = cellAt.Count;
                var later = new List<int>();
                // A joined body stands at its first facet's middle.
                void ShellBuilt(Body2 body, List<int> facets)
                {
                    var f = tiling.Facets[plain[facets[0]].I];
                    sheets.Add((body, (f.Q[0] + f.Q[1] + f.Q[2] + f.Q[3]) * 0.25));
                }
                // Facet numbers are passed one-based (1 + index).
                Restored(streams, plain.Select(x => x.V).ToList(), plain.Select(_ => -1).ToList(),
                    plain.Select(x => cellAt[tiling.Facets[x.I].Tile]).ToList(), plain.Select(x => 1 + x.I).ToList(),
                    result, ct, ShellBuilt, ShellBuilt, i => later.Add(plain[i].I));
                tPatch += sw.Elapsed.TotalSeconds;
                foreach (int fi in later) Facet(fi, false);
            }

            result.MapSeconds = tMap;
            result.PatchSeconds = tPatch;
            result.MapStats = $"{m.V.Length:N0} lattice points{(kept ? " (kept)" : $", built in {m.Seconds:0.00} s")} · {dump.Projector.StatsText()} · " +
                $"{dump.Edges.StatsText()} · {PatchProfile()}" +
                (planes ? $" · {result.PlaneFaces:N0} of {tiling.Facets.Count:N0} panels as plane faces" : "")
                + (streams != null ? " · " + streams.Text() : "");
            ct.ThrowIfCancellationRequested();

            // Sheets are sorted by their point's Y, then Z, then X, so the sew order follows
            // position and not the order the facets were built in.
            var bodies = sheets.OrderBy(x => x.Item2.Y).ThenBy(x => x.Item2.Z).ThenBy(x => x.Item2.X).Select(x => x.Item1).ToList();
            return SewAndClose(modeler, faces, s, result, tiling, bodies,
                report, ct, relief, keep, timer, null, 0, streams != null);
        }

        internal static int PillowSamples
        {
            // This property only forwards to GeoTiles, so the value is shared with that class.
            get { return GeoTiles.PillowSamples; }
            set { GeoTiles.PillowSamples = value; }
        }

        /// <summary>Closes an already built relief into the solid again and refreshes the result's
        /// solid figures and timings.</summary>
        public static List<Body2> IntoSolidAgain(SldWorks app, IList<Face2> faces, List<Body2> relief, GeoResult result)
        {
            Stopwatch sw = Stopwatch.StartNew();
            List<object> keep = new List<object>();
            // The solid fields are cleared first so that no figures from the earlier build remain.
            result.SolidClosed = false;
            result.SolidNote = null;
            result.CheckSeconds = 0d;
            List<Body2> bodies = IntoSolid((Modeler)app.GetModeler(), faces, relief, result, keep);
            result.SolidSeconds = result.Seconds = sw.Elapsed.TotalSeconds;
            // Seconds now covers only this re-close, while SewSeconds adds it to the block sew
            // time already stored.
            result.SewSeconds = result.BlockSewSeconds + result.SolidSeconds;
            result.Bodies = bodies.Count;
            result.BodyFaces = bodies.Sum(b => b.GetFaceCount());
            // This keeps the list filled by IntoSolid reachable until this point.
            GC.KeepAlive(keep);
            return bodies;
        }
    }
}
