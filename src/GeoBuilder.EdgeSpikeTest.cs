/*
 * Tests how candidate tool bodies imprint on extended side sheets and appends a text report of the
 * results to edge-spike.log. For the convex and then the concave boundary edges of the picked
 * faces, it copies the distinct opposite faces into one sheet. It then extends that sheet's open
 * edges that lie on the picked faces. Each tool is imprinted on a fresh copy of that result four
 * ways, and the outcome, face counts, body checks and time of each attempt are recorded. All lines
 * go to a buffer that is written once at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Point3 = System.Numerics.Vector3;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        private static void EdgeSpike(Modeler modeler, IList<Face2> faces, Body2 solid, List<EdgeTool> tools, double height, List<object> keep)
        {
            var sb = new System.Text.StringBuilder();
            void Record(string line) => sb.AppendLine(line);
            var probe0 = System.Diagnostics.Stopwatch.StartNew();
            var boundary = EdgeKinds.Of(faces);
            // Height is multiplied by 1000 for the header, so it is taken in metres.
            Record($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss}: {faces.Count} face(s), {tools.Count} tool(s) ({tools.Count(t => t.Pocket)} pockets, {tools.Sum(t => t.Cells)} cells), height {height*1000:0.###} mm; " +
                   $"edges: {string.Join(", ", boundary.GroupBy(e => e.Kind).Select(g => $"{g.Count()} {g.Key}"))}");
            var kinds = new[] { EdgeKind.Convex, EdgeKind.Concave };
            // These output slots are shared by every imprint call in both loops, so each call
            // writes into the same four variables.
            object newTargetEdges = null, newToolEdges = null, mapA = null, mapB = null;
            foreach (var kind in kinds)
            {
                // the distinct opposite faces that share a boundary edge of this kind
                var others = new List<Face2>();
                // IsSame removes duplicates, so a side face bordering several edges of this kind
                // is added once.
                foreach (var e in boundary.Where(e => e.Kind == kind))
                    if (!others.Any(x => x.IsSame(e.Other))) others.Add(e.Other);
                if (others.Count == 0) continue;
                var sheet = (Body2)modeler.CreateSheetFromFaces(others.ToArray());
                if (sheet == null) { Record($"{kind}: {others.Count} side face(s) could not be copied as one sheet"); continue; }
                // Edges with exactly one adjacent face are the sheet's open borders; only those on
                // the picked faces are extended.
                var edges = ((object[])sheet.GetEdges()).Cast<Edge>()
                    .Where(e => ((object[])e.GetTwoAdjacentFaces2()).Count(o => o != null) == 1)
                    .Where(new EdgeCutter { faces = faces }.LiesOnPickedFaces)
                    .ToList();
                // The extension distance is the height plus 0.001, so a height of 0.005 extends by
                // 0.006.
                var cells = edges.Count == 0 ? null : (Body2)sheet.ExtendSurface(edges.ToArray(), false, 0, height + 0.001, null, null);
                Record($"{kind}: {others.Count} side face(s), {edges.Count} edge(s) on the picked faces, extended: {(cells != null ? cells.GetFaceCount() + " face(s)" : "no")}");
                if (cells == null) continue;
                // Convex runs every tool, concave runs only pocket tools, and each kind takes at
                // most six. Each tool gets four runs: options 0 and 1, with either face array
                // passed first.
                foreach (var tool in tools.Where(t => t.Pocket == (kind == EdgeKind.Concave) || kind == EdgeKind.Convex).Take(6))
                    foreach (var (option, onCells) in new[] { (0, true), (1, true), (0, false), (1, false) })
                    {
                        try
                        {
                            // The timer restarts per attempt, so the logged time covers copying,
                            // imprinting and both checks.
                            probe0.Restart();
                            // Both bodies are copied so every attempt starts from unmodified
                            // geometry.
                            var side = (Body2)cells.Copy2(false);
                            var toolBody = (Body2)tool.Body.Copy2(false);
                            int sideBefore = side.GetFaceCount();
                            int toolBefore = toolBody.GetFaceCount();
                            var sideFaces = ((object[])side.GetFaces()).Cast<Face2>().ToArray();
                            var toolFaces = ((object[])toolBody.GetFaces()).Cast<Face2>().ToArray();
                            // When onCells is true, the tool's faces are passed first and the two
                            // map slots are swapped.
                            bool ok = onCells
                                ? modeler.ImprintingFaces(toolFaces, sideFaces, option, ref newTargetEdges, ref newToolEdges, ref mapB, ref mapA)
                                : modeler.ImprintingFaces(sideFaces, toolFaces, option, ref newTargetEdges, ref newToolEdges, ref mapA, ref mapB);
                            Record(FormattableString.Invariant(
                                $"  tool of {tool.Cells} cell(s){(tool.Pocket ? " (pocket)" : "")}, target {(onCells ? "the cells" : "the side sheet")}, option {option}: {ok}; ") +
                                $"side {sideBefore} -> {side.GetFaceCount()} faces, cells {toolBefore} -> {toolBody.GetFaceCount()} faces; " +
                                $"edges made {(newTargetEdges as object[])?.Length ?? 0} / {(newToolEdges as object[])?.Length ?? 0}; " +
                                FormattableString.Invariant($"check side {side.Check2()}, cells {toolBody.Check2()}; {probe0.Elapsed.TotalSeconds:0.000} s"));
                        }
                        catch (Exception e) { Record("  " + e.GetType().Name + " " + e.Message); }
                    }
            }
            // The report is written only after both kinds finish. An exception outside the try
            // block leaves nothing appended.
            File.AppendAllText(Path.Combine(AppPaths.Local, "edge-spike.log"), sb.ToString());
        }
    }
}
