/*
 * Turns lattice cell sheets into sewn bodies and, if asked, a closed solid, and builds or reuses
 * the lattice those sheets come from. ModelLattice returns a stored lattice when its key matches
 * and it still lies on the faces. Otherwise it builds a geodesic or even lattice after checking
 * the cell count against MaxModelPoints. ModelCells turns that lattice into triangles, hexagons or
 * flat cells, and FlatCellsOf caches the flattening. SewAndClose sews the sheets in blocks, merges
 * the blocks, welds any border strip, then closes everything into the solid and joins the edge
 * cells, writing counts and timings to the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static AdvancedSurfaceTools.GeoDesign;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>
        /// Sews sheets block by block, merges the clean block bodies, can re-sew a network lattice
        /// in one pass, and welds the border strip. When IntoPart is set, it then closes everything
        /// together with the model faces. Faulty block bodies are never merged: they are carried
        /// through unchanged and stop the solid from closing. Returns the final bodies and fills
        /// the timings, counts and SewInfo on result.
        /// </summary>
        static List<Body2> SewAndClose(Modeler modeler, IList<Face2> faces,
            GeoSettings s, GeoResult result, GeoLayout layout, List<Body2> ordered,
            Action<string, int, int> report, CancellationToken ct, Action<List<Body2>> relief,
            List<object> keep, Stopwatch timer, List<Body2> direct = null, int directFacets = 0,
            bool restoredSmall = false, List<Body2> strip = null,
            List<EdgeTool> edgeTools = null, double edgeHeight = 0)
        {
            direct = direct ?? new List<Body2>();
            Stop(2);
            report?.Invoke("Sewing", 0, 0);
            var sw = Stopwatch.StartNew();
            // Custom cells are sewn with a tenfold looser gap, 1e-5 instead of 1e-6.
            double tol = layout.CustomCells.Count > 0 ? 1e-5 : 1e-6;
            if (CrashTrail.On) TrailSheets(ordered);
            // Cleaned sewing, which sorts out faulty and left-out sheets, is used whenever the
            // work spans more than one block, goes into the part, or includes restored bodies; a
            // small plain run uses the simple Sew for each slice.
            bool blocks = ordered.Count + directFacets > SewBlock || s.IntoPart ||
                          direct.Count > 0 || restoredSmall;
            var intoSolid = s.IntoPart;
            var faulty = new HashSet<Body2>();
            var leftOut = new HashSet<Body2>();
            var bodies = new List<Body2>();
            int start = 0, blockIndex = 0;
            while (start < ordered.Count)
            {
                ct.ThrowIfCancellationRequested();
                report?.Invoke("Sewing", start, ordered.Count);
                var slice = new List<Body2>();
                // Each block stops at SewBlock sheets or at SewBlock weight. With restored bodies
                // a sheet weighs its face count. If SewBlock were 100, sheets of 30 faces would
                // fill a block four at a time, as the weight goes 0, 30, 60, 90 and only then
                // passes 100.
                for (int weight = 0; start < ordered.Count && weight < SewBlock && slice.Count < SewBlock; start++)
                {
                    slice.Add(ordered[start]);
                    weight += direct.Count > 0 || restoredSmall ? ordered[start].GetFaceCount() : 1;
                }
                if (CrashTrail.On) CrashTrail.Mark("sew block " + blockIndex + " (" + slice.Count + " sheets, tolerance " +
                    (tol * 1000) + " mm)");
                bodies.AddRange(blocks ? SewClean(modeler, slice, tol, result, faulty, leftOut) : Sew(modeler, slice.ToArray(), tol));
                blockIndex++;
            }
            bodies.AddRange(direct);
            Stop(3);
            if (CrashTrail.On) CrashTrail.Mark("sew the " + bodies.Count + " block bodies; their faults: " + TrailFaults(bodies));
            if (CrashTrail.On) TrailFaultDetails(bodies, ordered);
            // Faulty bodies are kept out of the merge so one bad block cannot spoil the others.
            var joined = bodies.Where(b => !faulty.Contains(b)).ToList();
            // With a clean solid build and no network, the block bodies stay separate here because
            // closing into the solid sews them anyway.
            bool keepMerges = intoSolid && faulty.Count == 0 && layout.Network == null;
            var mergedOut = joined.Count > 1 && blocks && !keepMerges
                ? SewChecked(modeler, joined, tol, intoSolid, result) : null;
            joined = mergedOut ?? joined;
            // Faulty bodies go last and unmerged, so the list still covers every sewn block.
            var closed = joined.Concat(bodies.Where(faulty.Contains)).ToList();
            if (CrashTrail.On) CrashTrail.Mark("sewn into " + closed.Count + " bodies; their faults: " + TrailFaults(closed));
            Stop(4);
            // A network lattice gets one more try: all sheets except the left-out ones, plus the
            // direct bodies, sewn together at 1e-4. The result is taken only when it gives fewer
            // bodies than the blockwise sewing.
            if (layout.Network != null && closed.Count > 1 && faulty.Count == 0)
            {
                if (CrashTrail.On) CrashTrail.Mark("re-sew " + (ordered.Count - leftOut.Count) + " sheets at 0.1 mm (" + closed.Count + " bodies)");
                var whole = SewChecked(modeler,
                    ordered.Where(b => !leftOut.Contains(b)).Concat(direct).ToList(), 1e-4,
                    intoSolid, result);
                if (CrashTrail.On) CrashTrail.Mark("re-sewn into " + (whole != null ? whole.Count.ToString() : "faulty bodies (dropped)"));
                if (whole != null && whole.Count < closed.Count)
                {
                    closed = whole;
                    result.SewInfo = "re-sewn at 0.1 mm · ";
                }
            }
            if (strip != null && strip.Count > 0)
            {
                // The strip is only appended, unwelded, when the solid step will sew it or when
                // faults already exist.
                if (intoSolid || faulty.Count > 0)
                    closed = closed.Concat(strip).ToList();
                else
                {
                    var all = closed.Concat(strip).ToList();
                    string whyNot = "";
                    // The cells and the strip sewn at a gap; null, with the reason added to why,
                    // when nothing comes back or a sewn body has faults.
                    List<Body2> Welded(double gap, ref string why)
                    {
                        int error = 0;
                        var made = (modeler.CreateBodiesFromSheets2(all.ToArray(), 1, gap, ref error) as object[])?.Cast<Body2>().ToList();
                        if (made == null || made.Count == 0)
                        {
                            why += string.Format(" at {0:0} µm nothing came back (error {1});", gap * 1e6, error);
                            return null;
                        }
                        var bad = FaultyOnes(made, result);
                        if (bad.Count == 0) return made;
                        why += string.Format(" at {0:0} µm: ", gap * 1e6) + string.Join(" | ", bad.Select(Generator.FaultsAt)) + ";";
                        return null;
                    }
                    // The weld joined the strip to the cells only when it left fewer bodies than it
                    // was given.
                    bool Connect(List<Body2> welded, double gap, ref string why)
                    {
                        if (welded.Count < all.Count) return true;
                        why += string.Format(" at {0:0} µm the strip stayed apart ({1} bodies);", gap * 1e6, welded.Count);
                        return false;
                    }
                    // Both weld gaps are tried up front so the better result can be chosen.
                    List<Body2> bodiesA = Welded(1e-5, ref whyNot), bodiesB = Welded(1e-4, ref whyNot);
                    // The 1e-4 weld goes first when the 1e-5 weld failed, when it gives fewer
                    // bodies, or when it gives as many bodies with fewer edges.
                    bool bFirst = bodiesA == null || (bodiesB != null &&
                        (bodiesB.Count < bodiesA.Count || (bodiesB.Count == bodiesA.Count && Edges(bodiesB) < Edges(bodiesA))));
                    var first = bFirst ? bodiesB : bodiesA;
                    var second = bFirst ? bodiesA : bodiesB;
                    bool unresolved = false;
                    List<Body2> welded = null;
                    if (first != null)
                    {
                        // If the preferred 1e-5 weld cannot be connected, this is remembered so a
                        // later 1e-4 success is not reported as the chosen gap.
                        if (Connect(first, bFirst ? 1e-4 : 1e-5, ref whyNot)) welded = first;
                        else if (!bFirst) unresolved = true;
                    }
                    if (welded == null && second != null)
                    {
                        if (Connect(second, bFirst ? 1e-5 : 1e-4, ref whyNot)) welded = second;
                    }
                    if (welded != null && welded == bodiesB && bodiesA != null && !unresolved)
                        result.SewInfo += "the faces' own surface joined at 0.1 mm · ";
                    // When neither weld connects, the strip is kept beside the bodies unjoined and
                    // a warning goes into SewInfo.
                    closed = welded ?? all;
                    if (welded == null)
                        result.SewInfo += "⚠ the faces' own surface at the border did not join the cells (" + whyNot.Trim() + ") · ";
                }
            }
            // Builds the readable summary with singular or plural wording: one direct body reads
            // "1 joined body" and three read "3 joined bodies".
            result.SewInfo += (direct.Count > 0
                ? string.Format("{0:N0} facets restored as {1} joined bod{2} + ", directFacets, direct.Count, direct.Count == 1 ? "y" : "ies")
                : "") +
                string.Format("{0:N0} sheets → {1} block bod{2} (blocks of {3})", ordered.Count, bodies.Count, bodies.Count == 1 ? "y" : "ies", SewBlock) +
                ((keepMerges && joined.Count > 1) ? ", joined in the solid's sewing" : $" → {closed.Count}");
            if (layout.Quads != null)
            {
                var q = layout.Quads;
                result.SewInfo += $" · {q.Quads.Count} patches ({q.Triangles} triangles, {q.Cuts} cuts, {q.AddedNodes} added corners{(q.Smoothed > 0 ? $", {q.Smoothed} smoothed" : "")})";
                if (q.Failed.Count > 0)
                    result.SewInfo += $" · {q.Failed.Count} piece(s) trimmed instead ({string.Join("; ", q.Failed.Values.Take(3))}): {SketchTrimStats[0]} at 10 µm, " +
                        $"{SketchTrimStats[1]} at 0.1 mm, {SketchTrimStats[2]} on the patch (boundary up to {SketchWorstMicron:0.#} µm off)";
            }
            result.BlockSewSeconds = sw.Elapsed.TotalSeconds;
            var solidWatch = Stopwatch.StartNew();
            Stop(5);
            if (CrashTrail.On) CrashTrail.Mark("sewn: " + closed.Count + " bodies" + (intoSolid ? ", into the solid" : ""));
            // At each stage the fault log lists at most the eight largest face counts, highest
            // first.
            SolidFaults?.Add(string.Format("sewing: {0} sheets (faces {1} …) + {2} joined bodies → ", ordered.Count, string.Join(", ", ordered.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(8)), direct.Count) +
                string.Format("{0} blocks (faces {1}), {2} faulty, {3} left out → ", bodies.Count, string.Join(", ", bodies.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(8)), faulty.Count, leftOut.Count) +
                string.Format("{0} bodies into the solid (faces {1}), straight in {2}", closed.Count, string.Join(", ", closed.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(8)), keepMerges));
            // Closing into the solid happens only with no faulty bodies; otherwise a note explains
            // why the solid was skipped.
            if (intoSolid && faulty.Count == 0)
            {
                relief?.Invoke(closed);
                if (_edgeSew != null)
                {
                    report?.Invoke("Sewing the cells at the edge in", 0, 0);
                    var pieces = System.Diagnostics.Stopwatch.StartNew();
                    _edgeSewnUsed = true;
                    List<Face2> pieceFaces;
                    string pieceInfo;
                    // Heights are given in millimetres and passed in metres, so a height of 2
                    // becomes 0.002.
                    var sewn = EdgeSewPieces(modeler, faces, _edgeSew, edgeHeight * 0.001, keep, out pieceFaces, out pieceInfo);
                    // The pending edge sew is cleared so it is used only once. A failure aborts
                    // the whole build rather than leaving a solid without its edge cells.
                    _edgeSew = null;
                    if (sewn == null)
                        throw new InvalidOperationException("The cells at the edge were not sewn in (" + pieceInfo + ").");
                    _edgeSewnUsed = true;
                    closed = IntoSolid(modeler, faces.Concat(pieceFaces).ToList(),
                        closed.Concat(sewn).ToList(), result, keep);
                    result.EdgeNote = (result.EdgeNote != null ? result.EdgeNote + " · " : "") + pieceInfo +
                        FormattableString.Invariant($", {pieces.Elapsed.TotalSeconds:0.00} s with the sewing");
                }
                else closed = IntoSolid(modeler, faces, closed, result, keep);
                // Edge cells are joined only when the solid closed into exactly one body, since
                // the join works on closed[0].
                if (edgeTools != null && edgeTools.Count > 0 && result.SolidClosed && closed.Count == 1)
                {
                    report?.Invoke("Joining the cells at the edge", 0, 0);
                    CrashTrail.Mark("margin 0: naming the solid's own faces before the join");
                    // Naming the faces first is optional; if it throws, the join goes on with only
                    // a warning.
                    try { if (BeforeEdgeJoin != null) { BeforeEdgeJoin(closed[0]); result.NamedBeforeJoin = true; } }
                    catch (Exception ex) { Log.Warn("Geo", "the solid's own faces could not be named before the cells at the edge were joined", ex); }
                    // These statics give EdgeJoin progress reporting, cancellation and a time
                    // budget. The budget is the time spent so far but at least 30 s, so a 12 s run
                    // gets 30 s and an 80 s run gets 80 s. The finally block clears them so later
                    // calls never see stale values.
                    _joinReport = report; _joinCt = ct;
                    _joinClock = Stopwatch.StartNew();
                    _joinBudget = Math.Max(30, timer.Elapsed.TotalSeconds);
                    if (EdgeSpikeOn) try { EdgeSpike(modeler, faces, closed[0], edgeTools, edgeHeight * 0.001, keep); } catch (Exception ex) { Log.Info("Geo", "edge spike: " + ex); }
                    // The cut margin is negated and, like the height, converted from millimetres
                    // to metres.
                    try { closed = new List<Body2> { EdgeJoin(modeler, faces, closed[0],
                              edgeTools, edgeHeight * 0.001, -s.CutMargin * 0.001,
                              layout.SoftEdgeSegments, result, keep) }; }
                    finally { _joinReport = null; _joinClock = null; _joinCt = default; }
                }
            }
            else if (intoSolid) result.SolidNote = "not closed into the solid (the surface has faults: facets crossing each other)";
            result.SolidSeconds = solidWatch.Elapsed.TotalSeconds;
            result.SewSeconds = sw.Elapsed.TotalSeconds;
            result.Bodies = closed.Count;
            result.BodyFaces = closed.Sum(b => b.GetFaceCount());
            // Local helper the weld choice above uses to compare total edge counts.
            int Edges(List<Body2> bs) => bs.Sum(b => b.GetEdgeCount());
            result.Seconds = timer.Elapsed.TotalSeconds;
            // Keeps the list of created API objects reachable until the bodies are returned.
            GC.KeepAlive(keep);
            return closed;
        }

        /// <summary>Ends the build at the stage that StopAt names (0, the default, never), to look at
        /// what was made up to there.</summary>
        static void Stop(int stage)
        {
            if (StopAt == stage) throw new InvalidOperationException($"Stopped at stage {stage} (StopAt).");
        }

        /// <summary>The sheets going into the sewing, for the crash trail.</summary>
        static void TrailSheets(List<Body2> sheets)
        {
            CrashTrail.Mark($"sewing {sheets.Count} sheets (faces {string.Join(", ", sheets.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(8))} …)");
        }

        /// <summary>Each faulty sewn body (at most eight) with its faults and how many of the sheets
        /// lie in its box, for the crash trail.</summary>
        static void TrailFaultDetails(List<Body2> bodies, List<Body2> sheets)
        {
            foreach (var body in bodies.Where(b => b.Check2() > 0).Take(8))
            {
                var box = (double[])body.GetBodyBox();
                CrashTrail.Mark($"  faulty body of {body.GetFaceCount()} faces {BodyText(body)}, {sheets.Count(x => BoxWithin(box, (double[])x.GetBodyBox()))} sheet(s) in its box: {Generator.FaultsAt(body)}");
            }
        }

        /// <summary>
        /// The cells at the edge made ready to sew in with the solid: the side faces that their
        /// overhanging points reach are copied, the cells imprinted on the copy, and the pieces
        /// between the faces' edge and the cells dropped. Returns the cells and what is left of the
        /// side faces, with pieceFaces the side faces they replace; null, with the reason in
        /// pieceInfo, when the side faces cannot be copied or split.
        /// </summary>
        static List<Body2> EdgeSewPieces(Modeler modeler, IList<Face2> faces, EdgeSew sew, double height, List<object> keep,
            out List<Face2> pieceFaces, out string pieceInfo)
        {
            var cells = sew.Sheets.Values.SelectMany(x => x).ToList();
            var over = sew.Points.Values.SelectMany(x => x).Where(x => x.Item2).Select(x => x.Item1).ToList();
            // Within the cells' height and a millimetre of a point.
            double reach = Math.Abs(height) + 0.001;
            bool Near(Face2 f, Vec3 p) => f.GetClosestPointOn(p.X, p.Y, p.Z) is double[] c && c.Length >= 3 && (new Vec3(c[0], c[1], c[2]) - p).Length < reach;
            pieceFaces = new List<Face2>();
            foreach (BoundaryEdge e in EdgeKinds.Of(faces))
                if (e.Other != null && !pieceFaces.Any(f => f.IsSame(e.Other)) && over.Any(p => Near(e.Other, p)))
                    pieceFaces.Add(e.Other);
            if (pieceFaces.Count == 0)
            {
                pieceInfo = $"{sew.Sheets.Count} cell(s) at the edge sewn in";
                return cells;
            }
            Body2 side = modeler.CreateSheetFromFaces(pieceFaces.ToArray());
            if (side == null) { pieceInfo = $"the {pieceFaces.Count} side face(s) could not be copied"; return null; }
            keep.Add(side);
            int before = side.GetFaceCount();
            Face2[] cellFaces = cells.SelectMany(b => ((object[])b.GetFaces()).Cast<Face2>()).ToArray();
            object onSide = null, onCells = null, sideEdges = null, cellEdges = null;
            bool split = modeler.ImprintingFaces(((object[])side.GetFaces()).Cast<Face2>().ToArray(), cellFaces, 0,
                ref onSide, ref onCells, ref sideEdges, ref cellEdges);
            if (!split || side.GetFaceCount() <= before) { pieceInfo = $"the cells did not split the {pieceFaces.Count} side face(s) they reach"; return null; }
            // A piece goes when it runs along the picked faces and lies within reach of a cell.
            var picked = new EdgeCutter { faces = faces };
            var gone = ((object[])side.GetFaces()).Cast<Face2>()
                .Where(f => ((object[])f.GetEdges() ?? new object[0]).Cast<Edge>().Any(picked.LiesOnPickedFaces)
                    && InsidePoint(f) is Vec3 q && cellFaces.Any(c => Near(c, q))).ToList();
            if (gone.Count == 0 || !modeler.DeleteFacesFromSheetBody(gone.ToArray()))
            {
                pieceInfo = $"no piece of the {pieceFaces.Count} side face(s) under the cells could be taken out";
                return null;
            }
            pieceInfo = $"{sew.Sheets.Count} cell(s) at the edge sewn in, {gone.Count} piece(s) of {pieceFaces.Count} side face(s) under them replaced";
            return cells.Concat(new[] { side }).ToList();
        }

        /// <summary>
        /// Returns the stored lattice, with kept true and notKept null, when its key equals the one
        /// for these settings and face count, it decodes, and it still holds on the faces within
        /// 1e-6. A different key falls through silently with notKept null, while an unreadable or
        /// moved lattice records the reason. In every other case a new lattice is built and kept
        /// stays false.
        /// </summary>
        internal static LatticeMesh ModelLattice(ModelFaces mf, GeoSettings s, int faceCount,
            out bool kept, out string notKept)
        {
            kept = false;
            notKept = null;
            var project = new SurfaceProjector(mf.Projector.Project);
            if (!string.IsNullOrEmpty(s.ModelLattice))
            {
                string key = GeoModelLattice.Key(s, faceCount);
                var mine = s.ModelLatticeKey == key ? GeoModelLattice.Decode(s.ModelLattice) : null;
                if (s.ModelLatticeKey != key) { }
                else if (mine == null) notKept = "not readable";
                else if (!GeoModelLattice.Holds(mine, project, mf.OntoEdge, out string moved, 1e-6))
                    notKept = "the faces changed: " + moved;
                else
                {
                    // The reused lattice takes the OntoEdge of the current faces.
                    mine.OntoEdge = mf.OntoEdge;
                    kept = true;
                    return mine;
                }
            }
            if (s.IsGeodesic)
            {
                // A frequency lattice has 10·f²+2 cells, so frequency 100 gives 100,002; the count
                // is checked before building.
                if (s.UsesFrequency && 10.0 * s.Frequency * s.Frequency + 2 > MaxModelPoints)
                    throw new InvalidOperationException($"Frequency {s.Frequency} gives {10.0 * s.Frequency * s.Frequency + 2:N0} cells — at most {MaxModelPoints:N0}.");
                var geo = GeodesicLattice.Build(mf.Soups, project, new GeodesicLattice.Options
                {
                    CellSizeMm = Math.Max(0.05, s.CellSize),
                    Frequency = s.UsesFrequency ? Math.Max(1, s.Frequency) : 0,
                    Up = s.ModelUp,
                    TurnDeg = s.Rotation
                });
                if (geo.V.Length > MaxModelPoints)
                    throw new InvalidOperationException($"The cell size gives {geo.V.Length:N0} cells — increase it (at most {MaxModelPoints:N0}).");
                return geo;
            }
            // Sums the area of every triangle in the soups, nine coordinates per triangle, as half
            // the length of the cross product of two sides.
            double surface = 0;
            foreach (var soup in mf.Soups)
                for (int t = 0; t + 8 < soup.Length; t += 9)
                    surface += (Vec3.FromArray(soup, t + 3) - Vec3.FromArray(soup, t))
                        .Cross(Vec3.FromArray(soup, t + 6) - Vec3.FromArray(soup, t)).Length / 2;
            double edgeMeters = Math.Max(0.05, s.CellSize) / 1000.0;
            // Divides that area by the area per cell for edge length e, √3/2·e². With 1 m² and 5
            // mm cells, e is 0.005 m, so the estimate is 1 / (0.866 × 0.000025) ≈ 46,188.
            double estimate = surface / (Math.Sqrt(3) / 2 * edgeMeters * edgeMeters);
            if (estimate > MaxModelPoints)
                throw new InvalidOperationException($"Cell size {s.CellSize:0.##} mm gives about {estimate:N0} cells on these faces — increase it (at most {MaxModelPoints:N0}).");
            var lattice = SurfaceLattice.Even(mf.Soups, project, new SurfaceLattice.Options
            {
                CellSizeMm = Math.Max(0.05, s.CellSize),
                OntoEdge = mf.OntoEdge
            });
            return lattice;
        }

        /// <summary>
        /// Picks triangles, curved hexagons or flat cells from the settings. Flat cells fall back
        /// to hexagons with a note when flattening fails. Otherwise the note reports how many cells
        /// were flattened, how far their corners moved in millimetres, whether the lattice lies on
        /// a sphere, and how many stayed fans.
        /// </summary>
        internal static List<LatticeCell> ModelCells(LatticeMesh lattice, GeoSettings s,
            SurfaceProjector project, out string note)
        {
            note = null;
            if (s.ModelCell == GeoModelCell.Triangle) return SurfaceLattice.Triangles(lattice, project);
            if (!s.FlatCells) return SurfaceLattice.Hexagons(lattice, project, null);
            var flat = FlatCellsOf(lattice, s.FlatOnConvex ? project : null);
            if (!flat.Ok)
            {
                note = "cells of more than four sides stay fans of triangles: " + flat.Why;
                return SurfaceLattice.Hexagons(lattice, project, null);
            }
            var cells = PlanarCells.Cells(lattice, project, flat,
                out int flattened, out int fans);
            bool onSphere = PlanarCells.IsSphere(lattice,
                out Vec3 center, out double radius, 1e-7);
            note = $"{flattened:N0} flat cells (their corners moved up to {flat.MaxMove * 1000:0.##} mm, {(onSphere ? "on the sphere" : "on the faces")})" +
                (fans > 0 ? $", {fans} with a very short side kept as fans" : "");
            return cells;
        }

        /// <summary>
        /// Caches flattening results for the last four lattices. The key is an xor-and-multiply
        /// hash over whether a projector is given, the bits of every vertex coordinate and every
        /// triangle index, so the same lattice with and without a projector is cached separately.
        /// Cells is dropped before storing, so fresh and cached results alike carry no cell list.
        /// The lookup and the insert are locked, but the flattening runs outside the lock, and the
        /// oldest entry goes once there are five.
        /// </summary>
        static PlanarCells.Result FlatCellsOf(LatticeMesh lattice, SurfaceProjector project)
        {
            ulong h = 1469598103934665603UL;
            void Mix(long v) { unchecked { h = (h ^ (ulong)v) * 1099511628211UL; } }
            Mix(project != null ? 1 : 0);
            foreach (var v in lattice.V) { Mix(BitConverter.DoubleToInt64Bits(v.X)); Mix(BitConverter.DoubleToInt64Bits(v.Y)); Mix(BitConverter.DoubleToInt64Bits(v.Z)); }
            foreach (var x in lattice.T) Mix(x);
            lock (FlatCells)
            {
                int i = FlatCells.FindIndex(c => c.Item1 == h);
                if (i >= 0) return FlatCells[i].Item4;
            }
            var r = PlanarCells.For(lattice, project);
            r.Cells = null;
            lock (FlatCells)
            {
                FlatCells.Add((h, lattice.V.Length, lattice.TriangleCount, r));
                if (FlatCells.Count > 4) FlatCells.RemoveAt(0);
            }
            return r;
        }

        /// <summary>
        /// Returns true when every grid point lies within 1e-8 per coordinate on the bilinear blend
        /// of the four corners. For a 3x3 grid, for example, the middle point must equal the
        /// average of the four corners.
        /// </summary>
        static bool Straight(double[,,] q)
        {
            int nu = q.GetLength(0) - 1, nv = q.GetLength(1) - 1;
            for (int i = 0; i <= nu; i++) for (int j = 0; j <= nv; j++)
            {
                double u = (double)i / nu, v = (double)j / nv;
                for (int d = 0; d < 3; d++)
                {
                    double lerp = q[0,0,d] * (1-u) * (1-v) + q[nu,0,d] * u * (1-v)
                                + q[nu,nv,d] * u * v + q[0,nv,d] * (1-u) * v;
                    if (Math.Abs(q[i,j,d] - lerp) > 1e-8) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Takes the grid's four corners in the order (0,0), (nu,0), (nu,nv), (0,nv), so they run
        /// around the patch, and returns them if they lie in one plane.
        /// </summary>
        internal static Vec3[] CornerLoop(double[,,] q, out Vec3 normal)
        {
            Vec3 P(int i, int j) => new Vec3(q[i,j,0], q[i,j,1], q[i,j,2]);
            int nu = q.GetLength(0) - 1, nv = q.GetLength(1) - 1;
            return PlaneLoop(new GeoFacet { Q = new[] { P(0,0), P(nu,0), P(nu,nv), P(0,nv) } }, out normal);
        }

        // the facet's corners if they lie in one plane, or null
        internal static Vec3[] PlaneLoop(GeoFacet f, out Vec3 normal)
        {
            normal = default;
            var all = f.Poly ?? f.Q;
            if (all == null) return null;
            // repeated corners are dropped
            var pts = new List<Vec3>(all.Length);
            // Consecutive duplicates within 1e-9 are dropped, then a last corner equal to the
            // first, so a closed square given as five points becomes four.
            foreach (var p in all) if (pts.Count == 0 || (p - pts[pts.Count - 1]).Length > 1e-9) pts.Add(p);
            if (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length <= 1e-9) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return null;
            var c = new Vec3(0, 0, 0);
            foreach (var p in pts) c += p;
            c *= 1.0 / pts.Count;
            var nsum = new Vec3(0, 0, 0);
            // Summing cross products around the centroid gives a normal whose length grows with
            // the enclosed area. A near-zero sum means the corners are collinear or cancel out.
            for (int i = 0; i < pts.Count; i++) nsum += (pts[i] - c).Cross(pts[(i + 1) % pts.Count] - c);
            if (nsum.Length < 1e-14) return null;
            nsum = nsum.Normalized();
            // Any corner more than 1e-8 from the plane through the centroid rejects the facet.
            foreach (var p in pts)
                if (Math.Abs(nsum.Dot(p - c)) > 1e-8) return null;
            normal = nsum;
            return pts.ToArray();
        }

        /// <summary>
        /// Builds one planar sheet bounded by straight edges between consecutive loop corners,
        /// closing from the last corner back to the first. Every created curve and surface goes
        /// into keep. Returns null if any edge cannot be made or if neither gap trims a sheet.
        /// </summary>
        internal static Body2 PlaneSheet(Modeler modeler, Vec3[] loop, Vec3 normal, List<object> keep)
        {
            int n = loop.Length;
            var edges = new Curve[n];
            for (int i = 0; i < n; i++)
            {
                var a = loop[i]; var b = loop[(i + 1) % n];
                var line = modeler.CreateLine(a.ToArray(), (b - a).Normalized().ToArray()) as Curve;
                keep.Add(line);
                edges[i] = line?.CreateTrimmedCurve2(a.X, a.Y, a.Z, b.X, b.Y, b.Z);
                keep.Add(edges[i]);
                if (edges[i] == null) return null;
            }
            var center = new Vec3(0, 0, 0);
            foreach (var p in loop) center += p;
            center *= 1.0 / n;
            var dir = loop[0] - center;
            // The surface's reference direction is the centroid-to-first-corner direction with its
            // normal part removed, so it lies in the plane.
            dir = (dir - normal * normal.Dot(dir)).Normalized();
            // a tight gap first, then a looser one
            foreach (double gap in new[] { 1e-6, 1e-5 })
            {
                // A fresh surface is made for each gap.
                var surface = modeler.CreatePlanarSurface2(center.ToArray(), normal.ToArray(), dir.ToArray()) as Surface;
                keep.Add(surface);
                if (surface?.CreateTrimmedSheet5(edges, false, gap) is Body2 body) return body;
            }
            return null;
        }
    }
}
