/*
 * Sews newly built relief sheet bodies together with copies of a solid's remaining faces into one
 * closed solid. It tries tolerance and rest-set pairs in a fixed order and returns the first
 * result that passes a fault check; otherwise it returns the relief unchanged and writes the
 * reason into the result. When the SolidFaults list exists, each step also logs faults, fault
 * locations and free edges for diagnosis. SmoothOff relaxes unfixed grid points toward their
 * neighbours while pulling them back toward their starting points. GapAt records where a gap sits,
 * and ExtendedMask draws an x/o map of which grid points count as extended.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        // Tries to sew the relief with the solid's other faces into one closed solid, at a few tolerances in turn.
        // Writes the answer into the result either way; if nothing closes, the relief comes back as it was.
        private static List<Body2> IntoSolid(Modeler modeler, IList<Face2> faces, List<Body2> relief, GeoResult result, List<object> keep)
        {
            var why = (string)null;
            // The solid is found through the first face alone, so faces must hold at least one
            // element or this throws.
            var body = faces[0].GetBody() as Body2;
            if (body == null || body.GetType() != (int)swBodyType_e.swSolidBody)
            {
                why = "the faces are not on a solid";
            }
            else
            {
                // The rest set holds the solid's faces that are not being replaced; a face matches
                // by reference or by IsEqual, and every face is compared against the whole list.
                var rest = ((object[])body.GetFaces()).Cast<Face2>().Where(f => !faces.Any(k => f == k || f.IsEqual(k))).ToArray();
                // All diagnostics are gated on SolidFaults being non-null, so a null list turns
                // logging off without changing the sewing.
                if (SolidFaults != null)
                {
                    SolidFaults.Add($"the solid itself: {body.Check2()} fault(s), {rest.Length} other faces");
                    // At most the first 12 faults are logged; a face is placed at its box centre
                    // converted from metres to mm, so a box running x 0.01..0.03 prints 20.
                    var sf = body.Check3;
                    if (sf != null)
                    {
                        for (int i = 0; i < Math.Min(12, sf.Count); i++)
                        {
                            if (sf.get_Entity2(i) is Face2 f)
                            {
                                var bb = (double[])f.GetBox();
                                SolidFaults.Add($"  its face code {sf.get_ErrorCode(i)} at ({(bb[0] + bb[3]) / 2 * 1000:0.#}, {(bb[1] + bb[4]) / 2 * 1000:0.#}, {(bb[2] + bb[5]) / 2 * 1000:0.#})");
                            }
                        }
                    }
                    // This counts the solid's own remaining faces that fail Check2, not the
                    // separate pieces built below.
                    var sheets = rest.Count(f => f.Check2() != (int)swBodyCheckStatus_e.swBodyCheckNoFaultFound);
                    SolidFaults.Add($"  other faces copied as sheets with faults: {sheets}");
                }
                if (CrashTrail.On)
                {
                    CrashTrail.Mark($"into the solid: its {rest.Length} other faces as pieces");
                }
                var replacements = SolidSewing.OtherFacesAsPieces(modeler, body, faces);
                if (replacements != null)
                {
                    keep.AddRange(replacements);
                }
                // Both start empty on every call, so the kind 1 and 2 tries copy this solid's faces.
                List<Body2> restOriginal = null;
                Body2[] cleanedOriginal = null;
                // The other faces copied one by one as sheets, once; their knit at 10 µm is kept as
                // cleanedOriginal only when it joined some and checks clean. Null when a face does
                // not copy.
                Body2[] RestForSewn()
                {
                    if (restOriginal != null) return restOriginal.Any(x => x == null) ? null : restOriginal.ToArray();
                    restOriginal = rest.Select(f => modeler.CreateSheetFromFaces(new[] { f })).ToList();
                    keep.AddRange(restOriginal);
                    if (restOriginal.Any(x => x == null)) { why = "SOLIDWORKS could not copy the solid's other faces"; return null; }
                    if (restOriginal.Count > 1)
                    {
                        int err = 0;
                        var knit = (modeler.CreateBodiesFromSheets2(restOriginal.ToArray(), 1, 1e-5, ref err) as object[])?.Cast<Body2>().ToArray();
                        if (knit != null && knit.Length > 0 && knit.Length < restOriginal.Count)
                        {
                            keep.AddRange(knit);
                            if (knit.Sum(b => b.Check2()) == 0) cleanedOriginal = knit;
                        }
                    }
                    return restOriginal.ToArray();
                }
                why = null;
                // worstRaw is passed by ref to every NoNewFaults call, so it carries across tries;
                // it is printed as "before" in each summary and handed to OriginalNote.
                int? worstRaw = null;
                // Tolerances to try: the tight natural tolerances first, then the other kinds of rest pieces,
                // with a few wider steps.
                var tols = new (double tol, int kind)[]
                {
                    (1e-5, 0), (1e-4, 0), (3e-4, 0),
                    (1e-5, 1), (1e-4, 2), (3e-4, 2), (1e-4, 1), (3e-4, 1),
                };
                // Kind chooses the rest set: 0 is fresh copies of the replacement pieces, 1 is
                // RestForSewn(), and 2 is cleanedOriginal, used only when RestForSewn() is
                // non-null.
                foreach (var (t, kind) in tols)
                {
                    var sheetRest = kind == 1 ? RestForSewn()
                        : kind == 0 ? replacements
                        : RestForSewn() != null ? cleanedOriginal : null;
                    if (sheetRest == null)
                    {
                        // A missing rest set skips to the next pair, except for kind 1 when
                        // restOriginal holds a null entry; that case ends the loop, so no later
                        // pair is tried.
                        if (kind != 1 || restOriginal == null || !restOriginal.Any(f => f == null)) continue;
                        break;
                    }
                    else
                    {
                        if (CrashTrail.On)
                        {
                            CrashTrail.Mark($"into the solid: sew {relief.Count} relief + {sheetRest.Length} rest at {t * 1000} mm (kind {kind})");
                        }
                        var error = 0;
                        // The sheets are sewn at tolerance t with option 0; error receives the
                        // code printed on failure, and trial may come back null. The sewing call
                        // alters its inputs, so every try sews copies of the relief and rest
                        // bodies: the originals stay unchanged for the next try and for the relief
                        // list returned when no try is approved.
                        var trial = modeler.CreateBodiesFromSheets2(relief.Concat(sheetRest).Select(b => (Body2)b.Copy2(false)).ToArray(), 0, t, ref error) as object[];
                        var trialBodies = trial?.Cast<Body2>().ToList();
                        // The stopwatch times only the fault check, and CheckSeconds adds it up
                        // across all tries.
                        var sw = Stopwatch.StartNew();
                        if (CrashTrail.On)
                        {
                            CrashTrail.Mark($"into the solid: checking {trialBodies?.Count ?? 0} sewn bodies");
                        }
                        // The first approved try ends the method; its tolerance is noted only
                        // above 1e-5, so 3e-4 is reported as 0.3 mm.
                        var approved = SolidSewing.NoNewFaults(trialBodies, body, ref worstRaw, out int bad);
                        result.CheckSeconds += sw.Elapsed.TotalSeconds;
                        if (approved)
                        {
                            result.SolidClosed = true;
                            if (t > 1e-5)
                            {
                                result.SewInfo += $" · into the solid at {t * 1000:0.##} mm";
                            }
                            return trialBodies;
                        }
                        // Where the faults are.
                        if (SolidFaults != null && trialBodies != null && trialBodies.Count == 1 && bad > 0)
                        {
                            // For a single faulty body, up to 12 faults are located: a face by its
                            // box, an edge by its start vertex as a 3-value point, and a bare
                            // surface by the box of sampled points.
                            var sf = trialBodies[0].Check3;
                            if (sf != null)
                            {
                                for (int i = 0; i < Math.Min(12, sf.Count); i++)
                                {
                                    double[] loc = sf.get_Entity2(i) is Face2 face ? (double[])face.GetBox()
                                        : (sf.get_Entity2(i) as Edge)?.GetStartVertex() is Vertex v1 ? (double[])v1.GetPoint() : null;
                                    if (loc == null && sf.get_Entity2(i) is Surface s1 && s1.Parameterization2() is SurfaceParameterizationData sp)
                                    {
                                        // The box starts inverted (min at MaxValue, max at
                                        // MinValue) so the first sampled point sets both bounds.
                                        loc = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
                                        // The surface is sampled on a 5×5 grid at quarter steps of
                                        // its parameter range, from UMin, VMin through UMax, VMax;
                                        // samples that do not return a point are skipped.
                                        for (int a = 0; a <= 4; a++)
                                            for (int b = 0; b <= 4; b++)
                                            {
                                                if (!(s1.Evaluate(sp.UMin + (sp.UMax - sp.UMin) * a / 4, sp.VMin + (sp.VMax - sp.VMin) * b / 4, 0, 0) is double[] p)) continue;
                                                for (int k = 0; k < 3; k++)
                                                {
                                                    loc[k] = Math.Min(loc[k], p[k]);
                                                    loc[k + 3] = Math.Max(loc[k + 3], p[k]);
                                                }
                                            }
                                    }
                                    // A location of six or more values is printed as a box centre
                                    // and size, and a shorter one as a point; a face whose id has
                                    // an entry in FacetNotes gets that note appended.
                                    SolidFaults.Add($"tol {t * 1000:0.##} mm: {(sf.get_Entity2(i) is Face2 ? "face" : sf.get_Entity2(i) is Edge ? "edge" : sf.get_Entity2(i) is Surface ? "surface" : "?")} code {sf.get_ErrorCode(i)}{(loc == null ? "" : loc.Length >= 6 ? $" at ({(loc[0] + loc[3]) / 2 * 1000:0.#}, {(loc[1] + loc[4]) / 2 * 1000:0.#}, {(loc[2] + loc[5]) / 2 * 1000:0.#}), {(loc[3] - loc[0]) * 1000:0.##} × {(loc[4] - loc[1]) * 1000:0.##} × {(loc[5] - loc[2]) * 1000:0.##} mm" : $" at ({loc[0] * 1000:0.#}, {loc[1] * 1000:0.#}, {loc[2] * 1000:0.#})")}{(sf.get_Entity2(i) is Face2 fx && FacetNotes != null && FacetNotes.TryGetValue(fx.GetFaceId(), out var note) ? $" — {note}" : "")}");
                                }
                            }
                        }
                        // When a single result is a sheet rather than a solid, its free edges are
                        // listed, meaning edges with fewer than two adjacent faces; only the first
                        // 30 are printed.
                        if (SolidFaults != null && trialBodies != null && trialBodies.Count == 1 && trialBodies[0].GetType() != (int)swBodyType_e.swSolidBody)
                        {
                            var edges = new System.Collections.Generic.List<string>();
                            foreach (Edge e in (object[])trialBodies[0].GetEdges() ?? new object[0])
                            {
                                if ((e.GetTwoAdjacentFaces2() is object[] f) && f.Count(x => x != null) >= 2) continue;
                                var s = (e.GetStartVertex() as Vertex)?.GetPoint() as double[];
                                var en = (e.GetEndVertex() as Vertex)?.GetPoint() as double[];
                                // An edge without a start vertex is printed as "closed edge".
                                edges.Add(s == null ? "closed edge" : $"({s[0] * 1000:0.##}, {s[1] * 1000:0.##}, {s[2] * 1000:0.##}) → ({en[0] * 1000:0.##}, {en[1] * 1000:0.##}, {en[2] * 1000:0.##})");
                            }
                            SolidFaults.Add($"tol {t * 1000:0.##} mm: open sheet, {edges.Count} free edge(s): " + string.Join("; ", edges.Take(30)));
                        }
                        // One summary per try gives the six largest face counts of the inputs and
                        // outputs, whether each output is solid, the fault count and worstRaw.
                        SolidFaults?.Add($"try at {t * 1000:0.##} mm, kind {kind}: {relief.Count} relief bodies (faces {string.Join(", ", relief.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(6))}) + {sheetRest.Length} rest (faces {string.Join(", ", sheetRest.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(6))}) → " + (trialBodies == null ? $"nothing (error {error})" : $"{trialBodies.Count} bodies (faces {string.Join(", ", trialBodies.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(6))}; solid {string.Join(", ", trialBodies.Select(b => b.GetType() == (int)swBodyType_e.swSolidBody))}), {bad} fault(s), before {worstRaw}"));
                        // At a natural tolerance: the bodies it is left with, and their free edges.
                        if (SolidFaults != null && trialBodies != null && trialBodies.Count > 1 && kind == 0 && t < EdgeBase)
                        {
                            // Only kind 0 tries below EdgeBase that leave several bodies reach
                            // here; the six bodies with the most faces are shown, each with at
                            // most MaxCellsLeftOut free edges.
                            SolidFaults.Add($"tol {t * 1000:0.##} mm, kind {kind}: {trialBodies.Count} bodies");
                            foreach (var b in trialBodies.OrderByDescending(x => x.GetFaceCount()).Take(6))
                            {
                                var box = (double[])b.GetBodyBox();
                                var fs = new System.Collections.Generic.List<(double[] A, double[] B)>();
                                foreach (Edge e in (object[])b.GetEdges() ?? new object[0])
                                {
                                    if ((e.GetTwoAdjacentFaces2() is object[] f) && f.Count(x => x != null) >= 2) continue;
                                    var s = (e.GetStartVertex() as Vertex)?.GetPoint() as double[];
                                    var en = (e.GetEndVertex() as Vertex)?.GetPoint() as double[];
                                    if (s != null && en != null) fs.Add((s, en));
                                }
                                SolidFaults.Add($"  {(b.GetType() == (int)swBodyType_e.swSolidBody ? "solid" : "sheet")}, {b.GetFaceCount()} faces, box x {box[0] * 1000:0.#}..{box[3] * 1000:0.#} y {box[1] * 1000:0.#}..{box[4] * 1000:0.#} z {box[2] * 1000:0.#}..{box[5] * 1000:0.#}, {b.Check2()} fault(s), {fs.Count} free edge(s): "
                                    + string.Join("; ", fs.Take(MaxCellsLeftOut).Select(f => $"({f.A[0] * 1000:0.##}, {f.A[1] * 1000:0.##}, {f.A[2] * 1000:0.##}) → ({f.B[0] * 1000:0.##}, {f.B[1] * 1000:0.##}, {f.B[2] * 1000:0.##})")));
                            }
                        }
                        // why is overwritten on every failed try, so the note reports the last
                        // try, for example "sewing gave 2 bodies with 3 fault(s)".
                        why = trialBodies == null || trialBodies.Count == 0 ? $"the faces did not sew into a solid (error {error})" : $"sewing gave {trialBodies.Count} bod{(trialBodies.Count == 1 ? "y" : "ies")}" + (bad > 0 ? $" with {bad} fault(s)" : "");
                    }
                }
                // If every pair was skipped, why is still null and C# concatenation leaves only
                // the OriginalNote text.
                why += SolidSewing.OriginalNote(body, worstRaw);
            }
            // When facets were left out, the note says their gaps keep the body open and adds
            // hints if a tight bend was recorded.
            result.SolidNote = $"not closed into the solid ({why})" + (result.Failed > 0 ? $" (facets were left out: their gaps keep it open{(result.TightBend != null ? $"; {result.TightBend} — a smaller cell size, Profile = Flat panels or a wider blend on the model there helps" : "")})" : "");
            // The relief list comes back as it was given.
            return relief;
        }

        // Smooths the moved points (those not held fixed) along their grid lines, pulled back a little toward where they were.
        internal static double[,,] SmoothOff(double[,,] q, bool[,] off, int rounds = 200, double hold = 0.05)
        {
            // q is indexed [column, row, coordinate]; off marks the points that may move, and
            // every other point keeps its value.
            int cols = q.GetLength(0), rows = q.GetLength(1);
            // Work happens on a copy, so q keeps the starting positions that hold pulls toward.
            var smoothed = (double[,,])q.Clone();
            // Values are updated in place during a pass, so later points already see neighbours
            // moved in the same round.
            for (int it = 0; it < rounds; it++)
            {
                for (int i = 0; i < cols; i++)
                    for (int j = 0; j < rows; j++)
                    {
                        if (!off[i, j]) continue;
                        for (int d = 0; d < 3; d++)
                        {
                            var target = 0.0;
                            var count = 0;
                            // An inner point targets the mean of its two neighbours; an end point
                            // with at least three on the line extrapolates 2·p1 − p2 and continues
                            // the line, so p1 = 1 and p2 = 2 give 0.
                            if (i > 0 && i < cols - 1) { target += (smoothed[i - 1, j, d] + smoothed[i + 1, j, d]) / 2; count++; }
                            else if (i == 0 && cols > 2) { target += 2 * smoothed[1, j, d] - smoothed[2, j, d]; count++; }
                            else if (i == cols - 1 && cols > 2) { target += 2 * smoothed[cols - 2, j, d] - smoothed[cols - 3, j, d]; count++; }
                            // The same rule along the row direction adds a second target when it
                            // applies.
                            if (j > 0 && j < rows - 1) { target += (smoothed[i, j - 1, d] + smoothed[i, j + 1, d]) / 2; count++; }
                            else if (j == 0 && rows > 2) { target += 2 * smoothed[i, 1, d] - smoothed[i, 2, d]; count++; }
                            else if (j == rows - 1 && rows > 2) { target += 2 * smoothed[i, rows - 2, d] - smoothed[i, rows - 3, d]; count++; }
                            // With two or fewer points in both directions, an end point gets no
                            // target and is left unchanged; a 2×2 grid therefore never moves.
                            if (count == 0) continue;
                            target /= count;
                            // The target is blended with the start value; with hold 0.05, target 1
                            // and start 0, the result is 1/1.05 ≈ 0.952.
                            smoothed[i, j, d] = (target + hold * q[i, j, d]) / (1 + hold);
                        }
                    }
            }
            return smoothed;
        }

        // A gap at a cell: at the average of its grid points, where they are, or else at the cell's frame origin.
        private static void GapAt(GeoResult result, FrameCache frames, Vec2 cell, double[,,] q = null)
        {
            // With a grid, the gap is placed at the centroid of all its points; a grid with no
            // points divides by zero and gives NaN.
            if (q != null)
            {
                var cols = q.GetLength(0);
                var rows = q.GetLength(1);
                var x = 0.0;
                var y = 0.0;
                var z = 0.0;
                for (int i = 0; i < cols; i++)
                    for (int j = 0; j < rows; j++)
                    {
                        x += q[i, j, 0];
                        y += q[i, j, 1];
                        z += q[i, j, 2];
                    }
                result.GapsAt.Add(new Vec3(x / (cols * rows), y / (cols * rows), z / (cols * rows)));
                return;
            }
            // Without a grid, the cell's frame origin is used; if the cell has no frame, no gap is
            // recorded.
            var framed = frames.Get(cell);
            if (framed.HasValue)
            {
                result.GapsAt.Add(framed.Value.Origin);
            }
        }

        // For each grid point of a patch: 'x' if its point counts as extended, 'o' if not, one row of the grid at a time.
        private static string ExtendedMask(GeoLayout layout, GeoFacet f, double[,,] q, FrameCache frames)
        {
            var cols = q.GetLength(0);
            var rows = q.GetLength(1);
            // One parameter is made per column; the row parameters reuse that array when the
            // counts match.
            var up = BsplineFit.Params(cols);
            var vp = rows == cols ? up : BsplineFit.Params(rows);
            var sb = new System.Text.StringBuilder();
            for (int j = 0; j < rows; j++)
            {
                for (int i = 0; i < cols; i++)
                {
                    // Each point is evaluated on the facet at (u, v), warped by the layout and
                    // then tested by the frame cache; rows are the outer loop, so a 3×2 grid
                    // prints like "xoo oox " with a space after every row.
                    sb.Append(frames.IsExtended(layout.Warp(f.At(up[i], vp[j]))) ? 'x' : 'o');
                }
                sb.Append(' ');
            }
            return sb.ToString();
        }
    }
}
