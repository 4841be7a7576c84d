/*
 * Tries to close relief facet bodies into the solid their faces sit on. It sews them with fresh
 * copies of that solid's other faces, working through a fixed list of tolerances and ways of
 * preparing those faces, and returns the first result that SolidSewing.NoNewFaults accepts. If no
 * try is accepted, it records why and hands back the facets unchanged. When the shared SolidFaults
 * list is set, each step also writes diagnostics into it: fault codes with their positions in
 * millimetres, free edges, and face counts. The file also holds a grid smoother for off-surface
 * points, a locator for gaps and a text mask of extended cells.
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
        static List<Body2> IntoSolid(Modeler modeler, IList<Face2> faces, List<Body2> relief,
                                     GeoResult result, List<object> keep)
        {
            // Holds the reason the solid stays open; it ends up in result.SolidNote.
            string why;
            // The solid is taken from the first face only, so faces must be non-empty.
            var body = (Body2)faces[0].GetBody();
            if (body == null || body.GetType() != (int)swBodyType_e.swSolidBody)
            {
                why = "the faces are not on a solid";
            }
            else
            {
                var fs = ((object[])body.GetFaces()).Cast<Face2>();
                // The solid's faces that are not in the given list; these are the faces that must
                // be sewn back around the relief.
                var rest = fs.Where(f => !faces.Contains(f)).ToArray();
                // Without SolidFaults the solid never gets a fault scan at all.
                if (SolidFaults != null)
                {
                    SolidFaults.Add(string.Format("the solid itself: {0} fault(s), {1} other faces",
                                    body.Check2(), rest.Length));
                    // Check3 lists the faulty entities; at most 12 are reported, each at its box
                    // centre, where GetBox gives min xyz then max xyz in metres and ×1e3 converts
                    // to mm.
                    FaultEntity sf = body.Check3;
                    if (sf != null)
                        for (int i = 0; i < Math.Min(12, sf.Count); i++)
                        {
                            var fa = sf.get_Entity2(i) as Face2;
                            if (fa != null)
                            {
                                var b = (double[])fa.GetBox();
                                SolidFaults.Add(string.Format("  its face code {0} at ({1:0.#}, {2:0.#}, {3:0.#})",
                                                              sf.get_ErrorCode(i),
                                                              (b[0] + b[3]) / 2 * 1e3, (b[1] + b[4]) / 2 * 1e3, (b[2] + b[5]) / 2 * 1e3));
                            }
                        }
                    int em = rest.Count(f => f.IGetSurface().IsPlane());
                    SolidFaults.Add(string.Format("  other faces copied as sheets with faults: {0}", em));
                }
                if (CrashTrail.On)
                    CrashTrail.Mark(string.Format("into the solid: its {0} other faces as pieces", rest.Length));
                // The other faces of the same solid, copied away as pieces, to union into the
                // solid with the relief instead of meeting it as sheets.
                Body2[] restPieces = SolidSewing.OtherFacesAsPieces(modeler, body, faces);
                // The pieces are added to keep so the caller still holds them after the loop.
                if (restPieces != null) keep.AddRange(restPieces);
                Body2[] restSheets = null, restSewn = null;
                why = null;
                // Passed by ref to every NoNewFaults call, so all tries share it, and then to
                // OriginalNote.
                int? baseline = null;
                // The order of tries: plain piece copies (kind 0) at 0.01, 0.1 and 0.3 mm, then
                // kind 1 at 0.01 mm, kind 2 at 0.1 and 0.3 mm, and kind 1 at 0.1 and 0.3 mm; the
                // first accepted result ends the method.
                foreach (var (tol, kind) in new[] { (1e-5, 0), (1e-4, 0), (3e-4, 0), (1e-5, 1), (1e-4, 2), (3e-4, 2), (1e-4, 1), (3e-4, 1) })
                {
                    Body2[] rest0;
                    switch (kind)
                    {
                        // Each try gets new copies, so a failed sew never uses up restPieces.
                        case 0: rest0 = restPieces?.Select(b => (Body2)b.Copy2(false)).ToArray(); break;
                        case 1: rest0 = SewRest(); break;
                        default:
                            // Kind 2 uses restSewn, but only when SewRest returns something.
                            rest0 = SewRest() != null ? restSewn : null;
                            break;
                    }
                    // A try with nothing to sew is skipped. The exception is kind 1 when
                    // restSheets holds a null entry; then the next line stops all further tries.
                    if (rest0 == null && !(kind == 1 && restSheets != null && restSheets.Any(x => x == null))) continue;
                    if (rest0 == null) break;
                    // The relief bodies need fresh copies too — the bodies in a call are given away.
                    if (CrashTrail.On)
                        CrashTrail.Mark(string.Format("into the solid: sew {0} relief + {1} rest at {2} mm (kind {3})",
                                        relief.Count, rest0.Length, tol * 1e3, kind));
                    int err = 0;
                    // Union of relief copies and rest bodies at tolerance tol in metres; err
                    // receives the modeler's error code.
                    object kr = modeler.CreateBodiesFromSheets2(
                        relief.Select(b => (Body2)b.Copy2(false)).Concat(rest0).ToArray(),
                        (int)swSheetToBodyConnectType_e.swSheetToBody_Union, tol, ref err);
                    // Anything other than an object array counts as no result (null).
                    var sewn = kr as object[] == null ? null : ((object[])kr).Cast<Body2>().ToList();
                    var ck = Stopwatch.StartNew();
                    if (CrashTrail.On)
                        CrashTrail.Mark(string.Format("into the solid: checking {0} sewn bodies", sewn?.Count ?? 0));
                    bool closed = SolidSewing.NoNewFaults(sewn, body, ref baseline, out int badCount);
                    // Time spent checking adds up over all tries.
                    result.CheckSeconds += ck.Elapsed.TotalSeconds;
                    if (closed)
                    {
                        result.SolidClosed = true;
                        // The tolerance is noted only when it is above the first 0.01 mm.
                        if (tol > 1e-5) result.SewInfo += string.Format(" · into the solid at {0:0.##} mm", tol * 1e3);
                        // On success the sewn bodies replace the relief.
                        return sewn;
                    }
                    // What left it: the faults and where they are, once per failed try. The box
                    // of a surface the fault points at is found by sampling it.
                    if (SolidFaults != null && sewn != null && sewn.Count == 1 && badCount > 0)
                    {
                        FaultEntity ft = sewn[0].Check3;
                        if (ft != null)
                            for (int i = 0; i < Math.Min(12, ft.Count); i++)
                            {
                                // Faces give a six-value box; edges give their start point, three
                                // values, or null when there is no start vertex.
                                double[] b = ft.get_Entity2(i) is Face2 fa ? (double[])fa.GetBox()
                                           : ft.get_Entity2(i) is Edge e ? (double[])((Vertex)e.GetStartVertex())?.GetPoint()
                                           : null;
                                if (b == null && ft.get_Entity2(i) is Surface srf)
                                {
                                    var par = srf.Parameterization2();
                                    if (par != null)
                                    {
                                        // The box starts inverted, so the first sampled point sets
                                        // both ends.
                                        b = new double[] { double.MaxValue, double.MaxValue, double.MaxValue,
                                                           double.MinValue, double.MinValue, double.MinValue };
                                        for (int p = 0; p <= 4; p++)
                                            for (int q = 0; q <= 4; q++)
                                            {
                                                // A 5×5 grid of parameter values, e.g. UMin 0 and
                                                // UMax 2 give u = 0, 0.5, 1, 1.5, 2. With zero
                                                // derivatives requested, the first three values are
                                                // the point.
                                                var pt = srf.Evaluate(par.UMin + (par.UMax - par.UMin) * p / 4,
                                                                      par.VMin + (par.VMax - par.VMin) * q / 4, 0, 0) as double[];
                                                if (pt != null)
                                                    for (int j = 0; j < 3; j++)
                                                    {
                                                        b[j] = Math.Min(b[j], pt[j]); b[j + 3] = Math.Max(b[j + 3], pt[j]);
                                                    }
                                            }
                                    }
                                }
                                // Six values print as centre and size in mm; three values print as
                                // a point.
                                SolidFaults.Add(string.Format("tol {0:0.##} mm: {1} code {2}", tol * 1e3,
                                    (ft.get_Entity2(i) is Face2 ? "face" : ft.get_Entity2(i) is Edge ? "edge" : ft.get_Entity2(i) is Surface ? "surface" : "?"), ft.get_ErrorCode(i)) +
                                    (b == null ? "" : b.Length >= 6 ? string.Format(" at ({0:0.#}, {1:0.#}, {2:0.#}), {3:0.##} × {4:0.##} × {5:0.##} mm",
                                        (b[0] + b[3]) / 2 * 1e3, (b[1] + b[4]) / 2 * 1e3, (b[2] + b[5]) / 2 * 1e3, (b[3] - b[0]) * 1e3, (b[4] - b[1]) * 1e3, (b[5] - b[2]) * 1e3)
                                        : string.Format(" at ({0:0.#}, {1:0.#}, {2:0.#})", b[0] * 1e3, b[1] * 1e3, b[2] * 1e3)));
                            }
                    }
                    // Only a single body that did not become a solid gets its free edges listed.
                    if (SolidFaults != null && sewn != null && sewn.Count == 1 && sewn[0].GetType() != (int)swBodyType_e.swSolidBody)
                    {
                        var open = new List<string>();
                        foreach (Edge e in (object[])sewn[0].GetEdges() ?? new object[0])
                        {
                            var f2 = e.GetTwoAdjacentFaces2() as object[];
                            // An edge with two adjacent faces is shared and closed; any other edge
                            // is free.
                            if (f2 != null && f2.Count(x => x != null) >= 2) continue;
                            var a = (double[])((Vertex)e.GetStartVertex())?.GetPoint();
                            var c = (double[])((Vertex)e.GetEndVertex())?.GetPoint();
                            // A missing start vertex is shown as "closed edge", such as a full
                            // circle. Only the first 30 edges are joined into the line.
                            open.Add(a == null ? "closed edge"
                                : string.Format("({0:0.##}, {1:0.##}, {2:0.##}) → ({3:0.##}, {4:0.##}, {5:0.##})",
                                    a[0] * 1e3, a[1] * 1e3, a[2] * 1e3, c[0] * 1e3, c[1] * 1e3, c[2] * 1e3));
                        }
                        SolidFaults.Add(string.Format("tol {0:0.##} mm: open sheet, {1} free edge(s): ", tol * 1e3, open.Count)
                                        + string.Join("; ", open.Take(30)));
                    }
                    // A summary line for each try. Face counts show the six largest in descending
                    // order, with the fault count and the baseline for comparison.
                    SolidFaults?.Add(string.Format("try at {0:0.##} mm, kind {1}: {2} relief bodies (faces {3}) + {4} rest (faces {5}) → {6}",
                        tol * 1e3, kind, relief.Count, string.Join(", ", relief.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(6)),
                        rest0.Length, string.Join(", ", rest0.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(6)),
                        sewn == null ? "nothing (error " + err + ")" : sewn.Count + " bodies (faces " + string.Join(", ", sewn.Select(b => b.GetFaceCount()).OrderByDescending(x => x).Take(6))
                        + "; solid " + string.Join(", ", sewn.Select(b => b.GetType() == (int)swBodyType_e.swSolidBody)) + "), " + badCount + " fault(s), before " + baseline));
                    // kind 0 with tol below 5e-5 matches only the first try, at 0.01 mm. Its six
                    // bodies with the most faces are each described with box, faults and free
                    // edges.
                    if (SolidFaults != null && sewn != null && sewn.Count > 1 && kind == 0 && tol < 5e-5)
                    {
                        SolidFaults.Add(string.Format("tol {0:0.##} mm, kind {1}: {2} bodies", tol * 1e3, kind, sewn.Count));
                        foreach (var bb in sewn.OrderByDescending(x => x.GetFaceCount()).Take(6))
                        {
                            var box = (double[])bb.GetBodyBox();
                            var open = new List<(double[] a, double[] b)>();
                            foreach (Edge e in (object[])bb.GetEdges() ?? new object[0])
                            {
                                var f2 = e.GetTwoAdjacentFaces2() as object[];
                                if (f2 != null && f2.Count(x => x != null) >= 2) continue;
                                var a0 = (double[])((Vertex)e.GetStartVertex())?.GetPoint();
                                var b0 = (double[])((Vertex)e.GetEndVertex())?.GetPoint();
                                // Edges without both vertices are left out of this list.
                                if (a0 != null && b0 != null) open.Add((a0, b0));
                            }
                            SolidFaults.Add(string.Format("  {0}, {1} faces, box x {2:0.#}..{3:0.#} y {4:0.#}..{5:0.#} z {6:0.#}..{7:0.#}, {8} fault(s), {9} free edge(s): {10}",
                                bb.GetType() == (int)swBodyType_e.swSolidBody ? "solid" : "sheet", bb.GetFaceCount(),
                                box[0] * 1e3, box[3] * 1e3, box[1] * 1e3, box[4] * 1e3, box[2] * 1e3, box[5] * 1e3, bb.Check2(), open.Count,
                                string.Join("; ", open.Take(24).Select(f => string.Format("({0:0.##}, {1:0.##}, {2:0.##}) → ({3:0.##}, {4:0.##}, {5:0.##})",
                                    f.a[0] * 1e3, f.a[1] * 1e3, f.a[2] * 1e3, f.b[0] * 1e3, f.b[1] * 1e3, f.b[2] * 1e3)))));
                        }
                    }
                    // Overwritten on each failed try, so it holds the last try's reason. Example:
                    // 3 bodies and 2 faults give "sewing gave 3 bodies with 2 fault(s)". If every
                    // try was skipped it stays null, and only the note below is added.
                    why = (sewn == null || sewn.Count == 0) ? "the faces did not sew into a solid (error " + err + ")"
                        : "sewing gave " + sewn.Count + " bod" + (sewn.Count == 1 ? "y" : "ies") + (badCount > 0 ? " with " + badCount + " fault(s)" : "");
                }
                why += SolidSewing.OriginalNote(body, baseline);
            }
            // result.Failed above zero adds a remark that facets were left out.
            result.SolidNote = "not closed into the solid (" + why + ")" + (result.Failed > 0 ? " (facets were left out: their gaps keep it open)" : "");
            return relief;                                        // the facets, unchanged
        }

        /// <summary>
        /// Smooths the q points of the sampled cells that are off the surface, by the
        /// fair-and-hold scheme: each free point follows its neighbours with a little of
        /// its own original position held, so the surface cannot drift away; the points
        /// on the surface never move.
        /// </summary>
        internal static double[,,] SmoothOff(double[,,] q, bool[,] off, int rounds = 200, double hold = 0.05)
        {
            // m and n are the two grid sizes; the third index is the x, y, z coordinate.
            int m = q.GetLength(0), n = q.GetLength(1);
            // r is a copy, so q keeps the original positions that hold pulls back toward.
            var r = (double[,,])q.Clone();
            // Updates happen in place within a round, so later points already see their
            // neighbours' new values.
            for (int round = 0; round < rounds; round++)
            {
                for (int i = 0; i < m; i++)
                    for (int j = 0; j < n; j++)
                        if (off[i, j])
                            for (int c = 0; c < 3; c++)
                            {
                                // Each axis that can give an estimate adds one to cnt. Two axes
                                // give an average of two estimates.
                                double s = 0; int	cnt = 0;
                                // An interior point takes the average of its two neighbours;
                                // an end point follows the line through its two interior neighbours.
                                if (i > 0 && i < m - 1) { s += (r[i - 1, j, c] + r[i + 1, j, c]) / 2; cnt++; }
                                else if (i == 0 && m > 2) { s += 2 * r[1, j, c] - r[2, j, c]; cnt++; }
                                else if (i == m - 1 && m > 2) { s += 2 * r[m - 2, j, c] - r[m - 3, j, c]; cnt++; }
                                // Does the same along the second index; a grid size of 2 gives no
                                // estimate at an end.
                                if (j > 0 && j < n - 1) { s += (r[i, j - 1, c] + r[i, j + 1, c]) / 2; cnt++; }
                                else if (j == 0 && n > 2) { s += 2 * r[i, 1, c] - r[i, 2, c]; cnt++; }
                                else if (j == n - 1 && n > 2) { s += 2 * r[i, n - 2, c] - r[i, n - 3, c]; cnt++; }
                                // Example with hold 0.05: estimate 1.0 and original 0 give 1.0 /
                                // 1.05 ≈ 0.952. When cnt is 0, as for a corner of a 2×2 grid, the
                                // point never moves.
                                if (cnt > 0) r[i, j, c] = (s / cnt + hold * q[i, j, c]) / (1 + hold);
                            }
            }
            return r;
        }

        // Where a gap is: the mean of its q points, or else the origin of the cell's frame.
        static void GapAt(GeoResult result, FrameCache frames, Vec2 cell, double[,,] q)
        {
            // The grid mean is used when q is given; otherwise the cell's frame is looked up.
            if (q != null)
            {
                int m = q.GetLength(0), n = q.GetLength(1);
                double x = 0, y = 0, z = 0;
                // Averages all m·n points per coordinate.
                for (int i = 0; i < m; i++) for (int j = 0; j < n; j++) { x += q[i, j, 0]; y += q[i, j, 1]; z += q[i, j, 2]; }
                result.GapsAt.Add(new Vec3(x / (m * n), y / (m * n), z / (m * n)));
            }
            else
            {
                var f = frames.Get(cell);
                // No frame for the cell means no gap position is added.
                if (f != null) result.GapsAt.Add(f.Value.Origin);
            }
        }
        /// <summary>
        /// One character per sample, 'x' when its warped position falls in an extended area and 'o'
        /// otherwise. Grid rows follow j, each ending in a space, so a 2×2 grid might read "xo oo
        /// ".
        /// </summary>
        static string ExtendedMask(GeoLayout layout, GeoFacet f, double[,,] q, FrameCache frames)
        {
            int m = q.GetLength(0), n = q.GetLength(1);
            // Square grids reuse the same parameter list for both directions.
            var us = BsplineFit.Params(m); var vs = n == m ? us : BsplineFit.Params(n);
            var sb = new System.Text.StringBuilder();
            for (int j = 0; j < n; j++)
            {
                // The facet point at (us[i], vs[j]) is warped through the layout before the
                // extension test.
                for (int i = 0; i < m; i++) sb.Append(frames.IsExtended(layout.Warp(f.At(us[i], vs[j]))) ? 'x' : 'o');
                sb.Append(' ');
            }
            return sb.ToString();
        }
    }
}
