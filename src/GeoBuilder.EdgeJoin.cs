/*
 * Joins a face's edge texture cells to a solid part and returns the changed solid. First, optional
 * wall bodies are built along smooth boundary edges and added to the side-face cutters. Next,
 * every tool is trimmed against the cutters that overlap its box. Then the trimmed pieces are
 * joined to the solid: all in one boolean, then in chunks, then piece by piece. Last, side cells
 * whose cut failed are removed, and the result is checked for leftover overlap and new faults.
 * Counts, notes and timings gathered along the way go into result.EdgeNote and the two out flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>
        /// Margin 0: the cells at the edge are trimmed against the cells on the side faces (convex
        /// edges for the raised cells, concave ones for the pockets), then joined with the solid:
        /// first all in one boolean, then chunk by chunk, and on a refusal one tool at a time.
        /// </summary>
        static SolidWorks.Interop.sldworks.Body2 EdgeJoinOnce(SolidWorks.Interop.sldworks.Modeler modeler, IList<SolidWorks.Interop.sldworks.Face2> faces, SolidWorks.Interop.sldworks.Body2 solid, List<EdgeTool> tools, double height, double reach, int softSegments, GeoResult result, List<object> keep, bool wallOnEdge, out bool clean, out bool faulty)
        {
            // Runs for the whole method, and its reading at the end of trimming (tTrim) splits the
            // reported time into trim and join.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string cutterNote = null;
            string trimNote = "";
            int kept = 0, dropped = 0;
            var original = (SolidWorks.Interop.sldworks.Body2)faces[0].GetBody();
            // The smooth count only feeds the note text, while the walls below pick their own
            // smooth edges from this same list.
            var edges = EdgeKinds.Of(faces);
            int smooth = edges.Count(e => e.Kind == EdgeKind.Smooth);
            CrashTrail.Mark($"margin 0: {edges.Count} boundary edge(s) read; the cutters");
            int caught = 0;
            int caughtPocket = 0;
            // The cutters from the side faces of one edge kind; their note joins cutterNote.
            var cutters = new EdgeCutter { edges = edges, modeler = modeler, faces = faces, height = height, reach = reach, original = original };
            List<Body2> ConvexCells(EdgeKind kind, out int sideCount)
            {
                cutters.cutterNote = cutterNote;
                List<Body2> made = cutters.EdgeCutters(kind, out sideCount);
                cutterNote = cutters.cutterNote;
                return made;
            }
            // Cutters are fetched only for the kinds of tool present: convex side-face cells for
            // raised tools and concave ones for pockets. The out counts appear in the note.
            var join = tools.Any(t => !t.Pocket) ? ConvexCells(EdgeKind.Convex, out caught) : new List<Body2>();
            var joinPocket = tools.Any(t => t.Pocket) ? ConvexCells(EdgeKind.Concave, out caughtPocket) : new List<Body2>();
            int walls = 0;
            int wallFail = 0;
            string wallNote = null;
            if (wallOnEdge)
            {
                // An edge needs normals and at least two points before a wall can be laid along
                // it.
                foreach (var e in edges.Where(x => x.Kind == EdgeKind.Smooth && x.Normals != null && x.Points.Count >= 2))
                {
                    // The whole ring of each such edge gets a wall, closed or not.
                    string bad = null;
                    try
                    {
                        var body = new List<Body2>();
                        var ring = System.Linq.Enumerable.ToList(Enumerable.Range(0, e.Points.Count));
                        // Normally one run over the whole ring; a closed ring is cut at its middle into
                        // two runs that meet again over the seam.
                        bool seam = (e.Points[0] - e.Points[e.Points.Count - 1]).Length < 0.001 && e.Points.Count > 8;
                        var runs = seam
                            ? new List<List<int>> { ring.Take(e.Points.Count / 2 + 1).ToList(), ring.Skip(e.Points.Count / 2).ToList() }
                            : new List<List<int>> { ring };
                        foreach (var run0 in runs)
                        {
                            // Thins a run to about 200 samples. For 450 points, step =
                            // (450+199)/200 = 3, giving indices 0, 3, …, 447, plus the last index
                            // 449 kept by the next line, for 151 samples.
                            int step = Math.Max(1, (run0.Count + 199) / 200);
                            var run = run0.Where((_, k) => k % step == 0 || k == run0.Count - 1).ToList();
                            // A run thinner than four samples becomes first, first, last, last, so
                            // every grid below has at least four rows.
                            if (run.Count < 4) { run = new List<int> { run0[0], run0[0], run0[run0.Count - 1], run0[run0.Count - 1] }; }
                            // The wall is 1 mm taller than height and 0.4 mm thicker than reach,
                            // in the metres the points are scaled into below.
                            double span = height + 0.001, thick = reach + 0.0004;
                            var pts = new Vec3[run.Count]; var nrms = new Vec3[run.Count]; var aways = new Vec3[run.Count];
                            for (int k = 0; k < run.Count; k++)
                            {
                                // Edge points are scaled by 0.001, from millimetres into metres.
                                pts[k] = e.Points[run[k]] * 0.001;
                                nrms[k] = e.Normals[run[k]];
                                aways[k] = AwayAt(e, run[k]);
                                // In the degenerate four-sample case, the positions are spread
                                // evenly along the chord from first to last point, at fractions 0,
                                // 1/3, 2/3 and 1, so the grid rows don't collapse onto one point.
                                if (run.Count == 4 && run[0] == run[1])
                                { pts[k] = e.Points[run[0]] * 0.001 + (e.Points[run[3]] - e.Points[run[0]]) * (1e-3 * k / 3); }
                            }
                            int last = run.Count - 1;
                            var patches = new List<Body2>();
                            // Six point grids become the faces of one wall, and all of them must
                            // be accepted and sew into a single closed body, or the edge gets no
                            // wall.
                            foreach (var g in new[] {
                        Grid(run.Count, 6, (k, i) => pts[k] + nrms[k] * (thick * i)),
                        Grid(run.Count, 6, (k, i) => pts[k] + aways[k] * (span * i)),
                        Grid(run.Count, 4, (k, i) => i == 0 ? pts[k] : pts[k] + nrms[k] * thick + aways[k] * Geom.Along(pts[k], pts[last], pts[0]) * span * 0.08 + (last - k) * 0.001 * nrms[k]),
                        Grid(run.Count, 4, (k, i) => i == 3 ? pts[k] : pts[k] + nrms[k] * thick + aways[k] * ((i == 2 ? 0 : (double)i / 2) + Geom.Along(pts[k], pts[last], pts[0]) * (2 - (i == 2 ? 0 : (double)i / 2))) * span * 0.5 + (last - k) * 0.001 * nrms[k]),
                        Grid(4, 6, (i, j) => j == 0 ? pts[i] : j == 5 ? pts[3 - i] : pts[i] + nrms[i] * (thick * j / 5)),
                        Grid(4, 6, (i, j) => j == 0 ? pts[i] + aways[i] * span : j == 5 ? pts[3 - i] + aways[3 - i] * span : pts[i] + aways[i] * (span * j / 5))
                    })
                            {
                                var sheet = Patch(modeler, g, keep);
                                if (sheet == null) { bad = "a face of the wall was refused"; break; }
                                patches.Add(sheet);
                            }
                            if (bad != null) { break; }
                            Body2 whole = null;
                            // Sewing is retried at looser tolerances, and a result counts only
                            // when it is exactly one solid body.
                            foreach (double tol in new[] { 1e-6, 1e-5, 1e-4 })
                            {
                                int fail = 0;
                                if (modeler.CreateBodiesFromSheets2(patches.ToArray(), 0, tol, ref fail) is object[] made)
                                {
                                    var ws = made.Cast<Body2>().ToList();
                                    if (ws.Count == 1 && ws[0].GetType() == (int)swBodyType_e.swSolidBody) { whole = ws[0]; break; }
                                }
                            }
                            if (whole == null) { bad = "the wall's faces did not sew into a solid"; break; }
                            // A sewn wall that reports any fault is rejected instead of being used
                            // as a cutter.
                            if (whole.Check2() > 0) { bad = "the wall's body has faults (the edge bends tighter than the wall is thick?)"; break; }
                            body.Add(whole);
                        }
                        // A wall is used only when every run of the edge succeeded, so for a
                        // closed ring both halves must sew. It then cuts both raised tools and
                        // pockets.
                        if (bad == null) { join.AddRange(body); joinPocket.AddRange(body); walls++; }
                    }
                    catch (Exception ex) { bad = ex.Message; }
                    // wallFail counts failed edges, and wallNote keeps only the first reason for
                    // the note.
                    if (bad != null) { wallFail++; wallNote = wallNote ?? bad; }
                }
            }
            // Fills an n×m grid of xyz triples from the given point function, in the array layout
            // Patch receives.
            double[,,] Grid(int n, int m, Func<int, int, Vec3> xyz)
            { var a = new double[n, m, 3]; for (int i = 0; i < n; i++) { for (int j = 0; j < m; j++) { var v = xyz(i, j); a[i, j, 0] = v.X; a[i, j, 1] = v.Y; a[i, j, 2] = v.Z; } } return a; }
            // cutter starts as the input solid and is replaced by each accepted boolean result.
            // The final value is what the method returns.
            var cutter = solid;
            int joined = 0;
            int lost = 0;
            // Pairs each tool with the pieces left after trimming. child caches cutter boxes, and
            // solo collects cutters whose cut failed with an error.
            var kinds = new List<(EdgeTool, List<Body2>)>();
            var child = new Dictionary<Body2, double[]>();
            var solo = new List<Body2>();
            // Each tool is trimmed by itself: pocket tools against the cells of the concave side faces,
            // the rest against those of the convex ones.
            var forPockets = new List<EdgeTool>();
            foreach (var pocket in new[] { false, true })
            {
                // Raised tools are handled first, then pockets. Each group decides separately
                // whether to fall back to single cells.
                var group = tools.Where(t => t.Pocket == pocket).ToList();
                if (group.Count == 0) continue;
                // When a tool of a group that can come apart into single cells fails a cut, the whole
                // group is trimmed cell by cell
                var one = group.FirstOrDefault(t => t.Singles != null);
                // This is a trial pass. Trim results are thrown away, and it only decides whether
                // the group is replaced by single cells.
                bool whole = false;
                if (one != null)
                {
                    foreach (var t in group)
                    {
                        var tb = (double[])t.Body.GetBodyBox();
                        foreach (var b in pocket ? joinPocket : join)
                        {
                            var bb = (double[])b.GetBodyBox();
                            // GetBodyBox gives min x, y, z then max x, y, z. A pair is skipped
                            // when the boxes are apart on any axis.
                            if (bb[0] > tb[3] || bb[3] < tb[0] || bb[1] > tb[4] || bb[4] < tb[1] || bb[2] > tb[5] || bb[5] < tb[2]) continue;
                            JoinTick("Trimming the cells at the edge", 0, 0);
                            object[] cut = null; int cerr = 0;
                            // Both bodies are copied, so the tool and cutter stay unchanged for
                            // the real trim below. A cancel passes through, while any other
                            // exception counts as error -1.
                            try { cut = ((Body2)t.Body.Copy2(false)).Operations2((int)swBodyOperation_e.SWBODYCUT, (Body2)b.Copy2(false), out cerr) as object[]; } catch (OperationCanceledException) { throw; } catch { cerr = -1; }
                            if (cut == null || cut.Length == 0)
                            {
                                // An empty result with error 0 is not a failure. Only a nonzero
                                // error switches the group to single cells.
                                if (cerr != 0)
                                {
                                    whole = true;
                                    // Notes are appended only while trimNote is under 160
                                    // characters, which keeps the report short.
                                    if (trimNote.Length < 160) { trimNote += $" [a tool of {t.Cells} cell(s): cut error {cerr}]"; }
                                    break;
                                }
                            }
                        }
                        if (whole) break;
                    }
                }
                if (whole)
                {
                    // The whole group is replaced by what Singles of the first tool that has one
                    // returns, and each of those is trimmed in the loop below.
                    var singles = one.Singles();
                    forPockets.AddRange(singles);
                    trimNote += $" [{(pocket ? "pockets" : "raised")}: trimmed cell by cell, {singles.Count} cells]";
                }
                else forPockets.AddRange(group);
            }
            tools = forPockets;
            foreach (var t in tools)
            {
                // Pieces start as the whole tool body. Each overlapping cutter cuts every current
                // piece, so one tool can end up as several pieces.
                var pieces = new List<Body2> { t.Body };
                var tb = (double[])t.Body.GetBodyBox();
                JoinTick("Trimming the cells at the edge", kinds.Count, tools.Count);
                foreach (var b in t.Pocket ? joinPocket : join)
                {
                    // Each cutter's box is read once and reused across all tools.
                    if (!child.TryGetValue(b, out var bb)) { child[b] = bb = (double[])b.GetBodyBox(); }
                    if (bb[0] > tb[3] || bb[3] < tb[0] || bb[1] > tb[4] || bb[4] < tb[1] || bb[2] > tb[5] || bb[5] < tb[2]) continue;
                    var cut = new List<Body2>();
                    foreach (var piece in pieces)
                    {
                        object[] r = null; int rerr = 0;
                        // The box test uses the tool's original box, so a piece left by an earlier
                        // cut may still be tested against a cutter it no longer reaches.
                        try { r = ((Body2)piece.Copy2(false)).Operations2((int)swBodyOperation_e.SWBODYCUT, (Body2)b.Copy2(false), out rerr) as object[]; } catch (OperationCanceledException) { throw; } catch { rerr = -1; }
                        if ((r == null || r.Length == 0) && rerr == 0)
                        {
                            // The piece lies wholly inside the cutter and is cut away entirely.
                            kept++;
                        }
                        else if (r == null || r.Length == 0)
                        {
                            // A failed cut keeps the piece uncut and counts it as not trimmed, so
                            // the tool is still joined with its overhang.
                            cut.Add(piece); dropped++;
                            if (trimNote.Length < 120) { trimNote += $" [cut error {rerr}]"; }
                            // A side cell that failed to cut comes off the joined solid afterwards
                            if (rerr != 0 && !solo.Contains(b)) solo.Add(b);
                        }
                        else
                        {
                            kept++;
                            // Only solid pieces with a volume are kept
                            cut.AddRange(r.Cast<Body2>().Where(x => x.GetType() == (int)swBodyType_e.swSolidBody && Vol(x) > 1e-13));
                        }
                    }
                    pieces = cut;
                }
                // A tool whose pieces were all cut away adds its cells to lost.
                if (pieces.Count > 0) { kinds.Add((t, pieces)); }
                else { lost += t.Cells; }
            }
            double tTrim = sw.Elapsed.TotalSeconds;
            CrashTrail.Mark($"margin 0: {kinds.Count} tool(s) trimmed; the booleans with the solid");
            // Baseline fault count of the solid before joining. A join is accepted only when the
            // fault count does not rise above it.
            int faults = cutter.Check2();
            int faultsAfter = -1;
            string joinNote = "";
            int oneError = 0, chunkError = 0;
            // One boolean per chunk of tools instead of one per cell
            foreach (var pocket in new[] { false, true })
            {
                var group = kinds.Where(r => r.Item1.Pocket == pocket).ToList();
                if (group.Count == 0) continue;
                // Pockets are cut from the solid, and raised tools are added to it.
                int boolOp = pocket ? (int)swBodyOperation_e.SWBODYCUT : (int)swBodyOperation_e.SWBODYADD;
                bool done = false;
                // All in one boolean first; the tools near a fault of the result are set apart and the
                // rest is joined again, up to three times. The tools set apart go chunk by chunk after it.
                if (EdgeOneBoolean && group.Sum(g => g.Item2.Count) > 1)
                {
                    var apart = new HashSet<EdgeTool>();
                    string refusal = null;
                    var joinSw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // The baseline is re-read if it was negative.
                        if (faults < 0) { faults = cutter.Check2(); }
                        for (int attempt = 0; attempt < 3 && !done && refusal == null; attempt++)
                        {
                            // Each attempt uses every tool not yet set apart.
                            var use = group.Where(g => !apart.Contains(g.Item1)).ToList();
                            var sheets = group.Where(g => !apart.Contains(g.Item1)).SelectMany(g => g.Item2).ToList();
                            if (sheets.Count < 2) { refusal = "too few left"; break; }
                            // All pieces go in as copies, so a refused attempt leaves the pieces
                            // and the cutter unchanged for later tries.
                            var r = ((Body2)cutter.Copy2(false)).MatchedBoolean4(boolOp, sheets.Select(x => (Body2)x.Copy2(false)).ToArray(),
                                0,
                                null, null, 0, ref oneError) as object[];
                            // Solid results are sorted largest first, and only ok[0] is kept as
                            // the new solid.
                            var ok = r?.OfType<Body2>().Where(x => x.GetType() == (int)swBodyType_e.swSolidBody).OrderByDescending(Vol).ToList();
                            if (ok == null || ok.Count == 0) { refusal = $"nothing came back, error {oneError}"; break; }
                            // Adding raised cells must give a single body. Pockets may split off
                            // parts, and only the largest is kept.
                            if (!pocket && ok.Count != 1) { refusal = $"{ok.Count} bodies"; break; }
                            int n = ok[0].Check2();
                            // Accepted when the fault count is at or below the baseline. The new
                            // count becomes the baseline for the next group, and only the tools
                            // actually used count as joined.
                            if (n <= faults) { cutter = ok[0]; faultsAfter = n; faults = n; joined += use.Sum(g => g.Item1.Cells); done = true;
                                joinNote += $" {(pocket ? "pockets" : "raised")}: {sheets.Count} in one boolean{(apart.Count > 0 ? $" ({apart.Count} apart: faults with them)" : "")}, {joinSw.Elapsed.TotalSeconds:0.0} s;"; break; }
                            // The tools whose pieces lie at a fault of the result
                            int cells0 = apart.Count;
                            // Each faulty face or edge found by the check is located by the centre
                            // of its box.
                            var fents = ok[0].Check3;
                            if (fents != null) for (int k = 0; k < fents.Count; k++)
                            {
                                object o = fents.get_Entity2(k);
                                double[] at = o is Face2 fa ? fa.GetBox() as double[] : o is Edge ed ? EdgeBox(ed) : null;
                                if (at == null) continue;
                                double x = 0.5 * (at[0] + at[3]), y = 0.5 * (at[1] + at[4]), z = 0.5 * (at[2] + at[5]);
                                foreach (var g in use)
                                    foreach (var sheet in g.Item2)
                                    {
                                        var s = (double[])sheet.GetBodyBox();
                                        // A tool is set apart when the centre lies in any of its
                                        // pieces' boxes, widened by 0.3 mm (3e-4 m) on each side.
                                        if (x >= s[0] - 3e-4 && x <= s[3] + 3e-4 && y >= s[1] - 3e-4 && y <= s[4] + 3e-4 && z >= s[2] - 3e-4 && z <= s[5] + 3e-4) { apart.Add(g.Item1); break; }
                                    }
                            }
                            // A fault in no tool's place, or at too many of them: the one boolean gives up
                            if (apart.Count == cells0 || apart.Count > Math.Max(4, group.Count / 4)) refusal = $"{n} fault(s){(apart.Count == cells0 ? ", in no tool's place" : "")}";
                        }
                        // Three attempts without an accepted result count as a refusal.
                        if (!done && refusal == null) { refusal = "faults again"; }
                    }
                    catch (Exception ex) { refusal = ex.Message; }
                    if (!done) { joinNote += $" {(pocket ? "pockets" : "raised")}: in one boolean {refusal} ({joinSw.Elapsed.TotalSeconds:0.0} s);"; }
                    else
                    {
                        // After a success only the tools set apart remain, and they go chunk by
                        // chunk. After a refusal the whole group does.
                        group = group.Where(g => apart.Contains(g.Item1)).ToList();
                        done = group.Count == 0;
                    }
                }
                if (!done)
                {
                var sw2 = System.Diagnostics.Stopwatch.StartNew();
                int passes = 0, alone = 0;
                // EdgeChunk tools are taken per boolean, in group order.
                for (int start = 0; start < group.Count; start += EdgeChunk)
                {
                    JoinTick("Joining the cells at the edge", start, group.Count);
                    var chunk = group.Skip(start).Take(EdgeChunk).ToList();
                    var ps = chunk.SelectMany(g => g.Item2).ToList();
                    bool live = false;
                    // A chunk with a single piece skips the chunk boolean and is joined one by
                    // one.
                    if (ps.Count > 1)
                    {
                        try
                        {
                            var r = ((Body2)cutter.Copy2(false)).MatchedBoolean4(boolOp, ps.Select(x => (Body2)x.Copy2(false)).ToArray(),
                                0,
                                null, null, 0, ref chunkError) as object[];
                            var ok = r?.OfType<Body2>().Where(x => x.GetType() == (int)swBodyType_e.swSolidBody).OrderByDescending(Vol).ToList();
                            if (ok != null && ok.Count > 0)
                            {
                                // Chunk results are not checked for faults here. Resetting
                                // faultsAfter to -1 makes the final check read the solid anew.
                                if (pocket || ok.Count == 1)
                                {
                                    cutter = ok[0]; faultsAfter = -1; live = true; joined += chunk.Sum(g => g.Item1.Cells);
                                    passes++;
                                }
                            }
                        }
                        catch { }
                    }
                    if (live) continue;
                    // A refused chunk joins its tools one by one
                    foreach (var (tool, pieces) in chunk)
                    {
                        bool all = true;
                        alone++;
                        JoinTick("Joining the cells at the edge", start + alone, group.Count);
                        // Every piece is tried even after an earlier one failed, so a tool can be
                        // partly joined.
                        foreach (var piece in pieces)
                        {
                            object[] rr = null; int e1 = 0;
                            try { rr = ((Body2)cutter.Copy2(false)).Operations2(boolOp, (Body2)piece.Copy2(false), out e1) as object[]; } catch { }
                            var ok = rr == null ? null : rr.Cast<Body2>().Where(x => x.GetType() == (int)swBodyType_e.swSolidBody).OrderByDescending(Vol).ToList();
                            // A failed piece leaves the solid as it was and is logged with the
                            // tool's size and volume in millimetres.
                            if (ok == null || ok.Count == 0 || (!pocket && ok.Count != 1)) { all = false;
                                GeoBuilder.FailureLog.Add($"cells at the edge ({tool.Cells}, {BodyText(tool.Body)}): {(pocket ? "cutting them out of" : "uniting them with")} the solid failed (error {e1}, {(rr == null ? 0 : rr.Length)} bodies; height {tool.Lowest:0.####} mm, {tool.Body.GetFaceCount()} faces, volume {Vol(tool.Body) * 1e9:0.####} mm³)", lost + 1); }
                            else { cutter = ok[0]; faultsAfter = -1; }
                        }
                        // A tool counts as joined only if all its pieces joined. Otherwise all its
                        // cells count as lost, even the joined ones.
                        if (all) joined += tool.Cells;
                        else { lost += tool.Cells; }
                    }
                }
                // alone counts the tools joined one by one across all chunks of the group.
                joinNote += $" {passes} chunk(s) of up to {EdgeChunk} in one boolean each, {alone} tool(s) one by one, {sw2.Elapsed.TotalSeconds:0.0} s;";
                }
            }
            // The side cells whose cut failed come off the joined solid now
            bool strayed = false;
            // Each recorded side cell is cut from the final solid. One failure marks the result as
            // strayed but does not stop the rest.
            foreach (var single in solo)
            {
                object[] rr = null; int errno = 0;
                try { rr = ((Body2)cutter.Copy2(false)).Operations2((int)swBodyOperation_e.SWBODYCUT, (Body2)single.Copy2(false), out errno) as object[]; } catch { }
                var ok = rr?.OfType<Body2>().Where(x => x.GetType() == (int)swBodyType_e.swSolidBody).OrderByDescending(Vol).ToList();
                if (ok != null && ok.Count > 0) { cutter = ok[0]; faultsAfter = -1; joinNote += " trimmed after the join;"; }
                else { strayed = true; joinNote += $" ⚠ trimming after the join failed (error {errno});"; }
            }
            // Whether the solid still overlaps the cells of the convex side faces
            if (!strayed && joined > 0)
                foreach (var b in join)
                {
                    object[] rr = null; int n = 0;
                    try { rr = ((Body2)cutter.Copy2(false)).Operations2((int)swBodyOperation_e.SWBODYINTERSECT, (Body2)b.Copy2(false), out n) as object[]; } catch { }
                    // An overlap above 1e-11 m³ (0.01 mm³) means cells still stand over a side
                    // face. One hit is enough.
                    if (rr != null && rr.Cast<Body2>().Sum(Vol) > 1e-11) { strayed = true; joinNote += " ⚠ cells still stand over the side faces;"; break; }
                }
            CrashTrail.Mark("margin 0: booleans done; the body check");
            // A fresh check is needed whenever the last accepted change came from a chunk, a
            // single piece or the removal of a side cell.
            if (faultsAfter < 0) { faultsAfter = cutter.Check2(); }
            if (faults < 0) { faults = 0; }
            // Only a rise counts. With a baseline of 2, a final count of 2 gives 0, but 5 gives 5
            // (the whole count, not the difference).
            faultsAfter = Math.Max(0, faultsAfter - (faultsAfter <= faults ? faultsAfter : 0));
            int items = join.Count + joinPocket.Count;
            // Appended with a " · " separator to any note an earlier step wrote. Each part appears
            // only when its count is nonzero or its case applies.
            result.EdgeNote = (result.EdgeNote != null ? result.EdgeNote + " · " : "")
                + $"{joined} cell(s) at the edge joined to the solid{(lost > 0 ? $", ⚠ {lost} could not be" : "")}"
                + (caught > 0 ? $" · raised cells end on {caught} side face(s) continued" : "")
                + (caughtPocket > 0 ? $" · pockets end on {caughtPocket} face(s) of inner corners continued" : "")
                + (items > 0 ? $" ({items} cutter(s), {kept} trim(s){(dropped > 0 ? $", {dropped} not" : "")}{trimNote})" : "")
                + (smooth > 0 & wallOnEdge ? $" · {smooth} edge(s) where the next face runs on smoothly or at a shallow angle: the cells end with a wall on the edge there"
                + (wallFail > 0 ? $" (⚠ not at {wallFail} of them — {wallNote}: the cells stand over the edge)" : "") : "")
                + (smooth > 0 && !wallOnEdge && GeoSettings.SewOnEdgeNow ? $" · {smooth} edge(s) where the next face runs on smoothly or at a shallow angle: the cells end with a wall on the edge there (sewn)" : "")
                + (smooth > 0 && !wallOnEdge && !GeoSettings.SewOnEdgeNow ? $" · {smooth} edge(s) where the next face runs on smoothly or at a shallow angle: the cells end with a wall just inside the edge there"
                    + (softSegments == 0 ? " (⚠ not found in the outline: the cells stand over them)" : "") : "")
                + (cutterNote != null ? $" · ⚠ {cutterNote}" : "")
                + (faultsAfter > 0 ? $" · ⚠ {faultsAfter} fault(s) after it" : "")
                + $" ({joinNote.Trim().TrimEnd(';')}{(joinNote.Length > 0 ? "; " : "")}trimmed {tTrim:0.0} s, joined {sw.Elapsed.TotalSeconds - tTrim:0.0} s)";
            // Faulty means new faults or cells left standing over side faces.
            faulty = faultsAfter > 0 | strayed;
            // Clean also requires that no cells were lost and that every wall was built.
            clean = !faulty && lost == 0 && wallFail == 0;
            // Lost cells include tools cut away entirely in trimming and tools that failed to
            // join.
            result.EdgeCellsLost = lost;
            return cutter;
        }
    }
}
