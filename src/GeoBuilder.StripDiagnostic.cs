/*
 * Runs a diagnostic over a strip of surface nets. It first sets the expected strip area: the
 * selected faces' area less the triangulated area under the net cells. For two offsets it builds
 * four-row wall patches along every rim side, sews copies of them, and imprints them with
 * ImprintingFaces onto fresh sheet copies of the faces, deleting faces judged under the cells. It
 * then chains the rim sides into loops by their end keys and imprints curves through half loops
 * with ImprintCurve. Every line is buffered and appended to one log at the end, beside small
 * helpers for smoothing, wall stretches, grid dumps and tool directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        // Builds wall patches along the strip's rim and tries ImprintingFaces
        // and ImprintCurve on copies of the faces, writing what each did to a log.
        private static void StripSpike(Modeler modeler, IList<Face2> faces, List<StripNet> nets,
            FrameCache frames, List<object> keep)
        {
            // All log lines collect in this buffer and reach the file in one append at the very
            // end, so a run's entries stay together.
            var sb = new System.Text.StringBuilder();
            void log(String m) { sb.AppendLine(m); }
            // One stopwatch serves every stage; each stage restarts it before timing its own work.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var rim = StripRim(nets, frames);
            // Header line with a local timestamp, the face count, the net count and the number of
            // rim sides that walls will be built on.
            log($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss}: {faces.Count} face(s), {nets.Count} nets, {rim.Count} rim sides");

            // The area the strip should have: the faces' area less the area
            // under the nets' cells.
            double faceArea = faces.Sum(delegate (Face2 f) { return f.GetArea(); });
            // Each cell between four neighbouring nodes counts as two triangles, a-b-c and a-c-d,
            // each taking half the length of its cross product. A flat unit square gives 0.5 + 0.5
            // = 1.
            double under = 0.0;
            foreach (StripNet net in nets)
            {
                for (int i = 0; i + 1 < net.NU; i++)
                {
                    for (int j = 0; j + 1 < net.NV; j++)
                    {
                        SurfaceFrame? fa = frames.Get(net.Grid[i, j]);
                        SurfaceFrame? fb = frames.Get(net.Grid[i + 1, j]);
                        SurfaceFrame? fcv = frames.Get(net.Grid[i + 1, j + 1]);
                        SurfaceFrame? fd = frames.Get(net.Grid[i, j + 1]);
                        // A cell with any node lacking a frame adds nothing, so the expected strip
                        // area can come out larger than the true figure.
                        if (!fa.HasValue || !fb.HasValue || !fcv.HasValue || !fd.HasValue) { continue; }
                        under += 0.5 * (fb.Value.Origin - fa.Value.Origin)
                            .Cross(fcv.Value.Origin - fa.Value.Origin).Length;
                        under += 0.5 * (fcv.Value.Origin - fa.Value.Origin)
                            .Cross(fd.Value.Origin - fa.Value.Origin).Length;
                    }
                }
            }
            // Areas are multiplied by 1e6 to turn the API's square metres into mm².
            log(string.Format(CultureInfo.InvariantCulture,
                "faces {0:0.###} mm², under the nets {1:0.###}, the strip should be {2:0.###}",
                faceArea * 1e6, under * 1e6, (faceArea - under) * 1e6));
            // The centre node of each net (NU/2, NV/2) becomes a marker point, and TouchesInner uses
            // these markers later to pick faces.
            var inner = new List<Vec3>();
            foreach (StripNet net in nets)
            {
                SurfaceFrame? f = frames.Get(net.Grid[net.NU / 2, net.NV / 2]);
                if (f.HasValue) { inner.Add(f.Value.Origin); }
            }

            // Two thicknesses for the walls' base: 0.2 mm and 0.03 mm. The
            // walls are rebuilt for each.
            foreach (double offsetMm in new double[] { 0.200, 0.030 })
            {
            // Restarts the clock so the wall time for this offset excludes earlier stages.
            sw.Restart();
            var walls = new List<Body2>();
            int wallBad = 0;
            foreach (var rim1 in rim)
                {
                    StripNet net = rim1.Item1;
                    int side = rim1.Item2;
                    Vec2[] pts = net.Side(side);
                    // q holds one row per rim point, four points across the wall and three
                    // coordinates each.
                    double[,,] q = new double[pts.Length, 4, 3];
                    bool ok = true;
                    // The first rim point without a frame stops the loop; that side gets no patch
                    // and counts as refused.
                    for (int k = 0; k < pts.Length && ok; k++)
                    {
                        SurfaceFrame? f = frames.Get(pts[k]);
                        if (!f.HasValue) { ok = false; break; }
                        for (int end = 0; end < 4; end++)
                        {
                            // The factor 1 − 2·end/3 runs 1, 1/3, −1/3, −1. With 0.2 mm the four
                            // points therefore sit 0.2, 0.0667, −0.0667 and −0.2 mm along the
                            // normal, and the wall straddles the surface.
                            Vec3 z = f.Value.Origin + f.Value.Normal * (offsetMm * 0.001 * (1.0 - 2.0 * end / 3.0));
                            q[k, end, 0] = z.X; q[k, end, 1] = z.Y; q[k, end, 2] = z.Z;
                        }
                    }
                    if (ok)
                    {
                        // Spacing is evened only for a complete grid; an incomplete one never
                        // reaches Patch.
                        BsplineFit.EvenSpacing(q);
                    }
                    // A null from Patch and a side with a missing frame both land in the refused
                    // count.
                    Body2 body = ok ? Patch(modeler, q, keep) : null;
                    if (body == null) { wallBad++; } else { walls.Add(body); }
                }
            // Captured before the sewing step restarts nothing, so it covers wall building only.
            double wallTime = sw.Elapsed.TotalSeconds;
            log(string.Format(CultureInfo.InvariantCulture,
                "walls ±{0} mm: {1} made, {2} refused, {3:0.00} s",
                offsetMm, walls.Count, wallBad, wallTime));
            // Copies of the walls are sewn; the body with the most faces is kept.
            Body2 bestCopy = null;
            try
            {
                int err = 0;
                // Copies are sewn, so the original walls stay available as separate tool sheets
                // for the sheet-wise imprint below.
                Object[] shells = modeler.CreateBodiesFromSheets2(
                    walls.Select(delegate (Body2 w) { return (Body2)w.Copy2(false); }).ToArray(),
                    1, 0.000001, ref err) as Object[];
                // A null or non-array result leaves shellList null, and the log line prints zero
                // bodies.
                List<Body2> shellList = shells == null ? null : shells.Cast<Body2>().ToList();
                log($"  walls sewn: error {err}, {shellList?.Count ?? 0} body(ies), faces {string.Join(" / ", (shellList ?? new List<Body2>()).Select(delegate (Body2 x) { return x.GetFaceCount(); }))}");
                if (shellList != null && shellList.Count > 0)
                {
                    // The body with the most faces becomes the one-body tool; ties go to the first
                    // returned, because OrderByDescending is stable.
                    bestCopy = shellList.OrderByDescending(delegate (Body2 x) { return x.GetFaceCount(); }).First();
                }
            }
            catch (Exception ex)
            {
                log("  walls sewn: " + ex.Message);
            }

                // ImprintingFaces on a fresh copy of the strip, by the option and
                // against the walls as one sewn body and as their sheets.
                foreach (var opt in new (int option, bool oneBody)[]
                    { (0, false), (1, false), (2, false), (4, false), (0, true), (1, true), (2, true), (4, true) })
                {
                    // Each option is tried in isolation: any exception is logged with the option
                    // and the loop moves on.
                    try
                    {
                        // One-body runs are skipped when sewing gave nothing.
                        if (opt.oneBody && bestCopy == null) { continue; }
                        sw.Restart();
                        // A fresh sheet copy of the faces for every option keeps imprints from
                        // earlier options out of this count. A failed copy ends all remaining
                        // options for this offset.
                        Body2 b = modeler.CreateSheetFromFaces(faces.ToArray());
                        if (b == null) { log("  the faces could not be copied"); break; }
                        int faces0 = b.GetFaceCount();
                        Face2[] targetFaces = ((object[])b.GetFaces()).Cast<Face2>().ToArray();
                        // In one-body mode the tool is a new copy of the sewn body each time;
                        // otherwise the faces of every wall sheet are used directly.
                        Face2[] toolFaces = opt.oneBody
                            ? ((object[])((Body2)bestCopy.Copy2(false)).GetFaces()).Cast<Face2>().ToArray()
                            : walls.SelectMany(delegate (Body2 w) { return ((object[])w.GetFaces()).Cast<Face2>(); }).ToArray();
                        Object curvesOnTarget = null, curvesOnTool = null, newTargetEdges = null, newToolEdges = null;
                        bool ok = modeler.ImprintingFaces(targetFaces, toolFaces, opt.option,
                            ref curvesOnTarget, ref curvesOnTool, ref newTargetEdges, ref newToolEdges);
                        // The imprint time is read before the restart, so the later face search is
                        // timed on its own.
                        double sec = sw.Elapsed.TotalSeconds;
                        sw.Restart();
                        int faces1 = b.GetFaceCount();
                        log(string.Format(CultureInfo.InvariantCulture,
                            "  ImprintingFaces option {0}{3}: {1}, faces {2} -> {4}, target edges {5}, tool edges {6}, {7:0.00} s",
                            opt.option, ok ? "true" : "false", faces0, opt.oneBody ? ", the walls as one body" : ", 79 wall sheets", faces1,
                            (curvesOnTarget as object[])?.Length ?? 0,
                            (curvesOnTool as object[])?.Length ?? 0, sec));
                        // Faces are sorted and deleted only when the imprint actually split the
                        // target.
                        if (faces1 > faces0)
                        {
                            List<Face2> before = ((object[])b.GetFaces()).Cast<Face2>().ToList();
                            // Faces that TouchesInner finds on the net centre markers are
                            // taken as lying under the cells.
                            List<Face2> gone = before.Where(new ReportScope { inner = inner }.TouchesInner).ToList();
                            // The remaining area is logged beside faceArea − under, so a right
                            // split shows the two figures close together.
                            double rest = before.Where(delegate (Face2 f) { return !gone.Contains(f); })
                                .Sum(delegate (Face2 f) { return f.GetArea(); });
                            log(string.Format(CultureInfo.InvariantCulture,
                                "    {0} of {1} face(s) under the cells; the others {2:0.###} mm² (should be {3:0.###}); found in {4:0.00} s",
                                gone.Count, before.Count, rest * 1e6, (faceArea - under) * 1e6, sw.Elapsed.TotalSeconds));
                            sw.Restart();
                            if (gone.Count > 0)
                            {
                                // The under-cell faces are removed from the sheet, and Check2 on
                                // the result is logged with the remaining face count.
                                bool d = modeler.DeleteFacesFromSheetBody(gone.ToArray());
                                log(string.Format(CultureInfo.InvariantCulture,
                                    "    DeleteFacesFromSheetBody: {0}, faces left {1}, check {2} fault(s), {3:0.00} s",
                                    d, b.GetFaceCount(), b.Check2(), sw.Elapsed.TotalSeconds));
                            }
                        }
                    }
                    catch (Exception ex) { log($"  ImprintingFaces option {opt.option} (one body {opt.oneBody}): {ex.GetType().Name} {ex.Message}"); }
                }
            }

            // The rim sides chained into loops by their ends, and curves
            // through half loops imprinted on a copy of the strip.
            try
            {
                // Each rim side is wrapped as a region side holding its point list, so sides can
                // serve as dictionary and set keys.
                var sideRegions = new List<StripRegions.Side>();
                foreach (var rim1 in rim)
                {
                    StripNet net = rim1.Item1;
                    int side = rim1.Item2;
                    sideRegions.Add(new StripRegions.Side { Points = net.Side(side) });
                }
                // Both ends of every side are indexed by their frame key. The flag is true when
                // the key is the side's first point, meaning the side is walked forward from
                // there.
                var byEnd = new Dictionary<(long, long), List<(StripRegions.Side, bool)>>();
                foreach (var s in sideRegions)
                {
                    foreach (bool head in new[] { true, false })
                    {
                        (long, long) key = frames.KeyOf(head ? s.Points[0] : s.Points[s.Points.Length - 1]);
                        List<(StripRegions.Side, bool)> list;
                        if (!byEnd.TryGetValue(key, out list)) { byEnd[key] = list = new List<(StripRegions.Side, bool)>(); }
                        list.Add((s, head));
                    }
                }
                // done makes every side join only one loop, even when three or more sides meet at
                // a key.
                var done = new HashSet<StripRegions.Side>();
                var loops = new List<List<Vec2>>();
                foreach (StripRegions.Side start in sideRegions)
                {
                    if (done.Contains(start)) { continue; }
                    var loop = new List<Vec2>();
                    StripRegions.Side s0 = start;
                    bool fwd = true;
                    // The guard caps a walk at the number of sides plus one. The walk also stops
                    // when no unvisited side touches the current end, so open chains become loops
                    // too.
                    for (int guard = 0; guard < sideRegions.Count + 1 && s0 != null; guard++)
                    {
                        done.Add(s0);
                        // A reversed side is walked from its last point back to its first.
                        Vec2[] p = fwd ? s0.Points : Enumerable.Reverse(s0.Points).ToArray();
                        // The last point of each side is left out because it is the next side's
                        // first point. This keeps the loop free of doubled points.
                        for (int k = 0; k + 1 < p.Length; k++) { loop.Add(p[k]); }
                        (long, long) endKey = frames.KeyOf(p[p.Length - 1]);
                        s0 = null;
                        List<(StripRegions.Side, bool)> cand;
                        if (byEnd.TryGetValue(endKey, out cand))
                        {
                            foreach (var c in cand)
                            {
                                // The first unvisited side at this end wins. If sides A (P→Q) and
                                // B (R→Q) meet at Q, A ends at Q, B's entry there has flag false,
                                // and B is walked reversed, from Q to R.
                                if (!done.Contains(c.Item1)) { s0 = c.Item1; fwd = c.Item2; break; }
                            }
                        }
                    }
                    loops.Add(loop);
                }
                // Point counts are logged for at most the first eight loops.
                log(string.Format(CultureInfo.InvariantCulture, "rim loops (chained by their ends): {0}, points {1}",
                    loops.Count, string.Join(" / ", loops.Take(8).Select(delegate (List<Vec2> l) { return l.Count; }))));
                // A separate sheet copy of the faces receives all the curve imprints.
                Body2 src = modeler.CreateSheetFromFaces(faces.ToArray());
                int srcFaces = src.GetFaceCount();
                int made = 0, withUserPoints = 0;
                sw.Restart();
                // Only the first four loops are imprinted.
                foreach (var lp in loops.Take(4))
                {
                    // The two halves share the middle point, and the second closes back on point
                    // 0. For ten points the first half takes 0–5 and the second takes 5–9 plus 0,
                    // six points each.
                    var halves = new[] {
                        new List<Vec2>(lp.Take(lp.Count / 2 + 1)),
                        new List<Vec2>(lp.Skip(lp.Count / 2).Concat(lp.Take(1))) };
                    foreach (var half in halves)
                    {
                        var pts = new List<double>();
                        foreach (Vec2 m in half)
                        {
                            SurfaceFrame? f = frames.Get(m);
                            if (f.HasValue)
                            {
                                pts.Add(f.Value.Origin.X);
                                pts.Add(f.Value.Origin.Y);
                                pts.Add(f.Value.Origin.Z);
                            }
                        }
                        // Fewer than four located points (12 coordinates) skip the half; nodes
                        // without a frame are simply dropped.
                        if (pts.Count < 12) { continue; }
                        // The face list is read once per half, so faces made by this half's
                        // imprints are not tried again until the next half.
                        foreach (Face2 f in ((object[])src.GetFaces()).Cast<Face2>().ToList())
                        {
                            // A new curve is built for every face and added to keep; made counts
                            // these curves whether or not the imprint takes.
                            Curve cv = CurveThrough(modeler, pts.ToArray());
                            if (cv == null) { log("  no curve"); continue; }
                            keep.Add(cv);
                            made++;
                            try
                            {
                                Object e = null, nf = null;
                                f.ImprintCurve(cv, ref e, ref nf);
                                int ne = (e as Object[])?.Length ?? 0;
                                int nq = (nf as Object[])?.Length ?? 0;
                                // An imprint counts toward withUserPoints only if it reported new
                                // edges or new faces.
                                if (ne > 0 || nq > 0)
                                {
                                    withUserPoints++;
                                    log(string.Format(CultureInfo.InvariantCulture,
                                        "  ImprintCurve: a half loop of {0} points on a face: {1} new edge(s), {2} new face(s)",
                                        half.Count, ne, nq));
                                }
                            }
                            catch (Exception ex) { log("  ImprintCurve: " + ex.GetType().Name + " " + ex.Message); }
                        }
                    }
                }
                // The summary compares the sheet's face count before and after every curve imprint
                // and logs Check2 on the final sheet.
                log(string.Format(CultureInfo.InvariantCulture,
                    "ImprintCurve: {0} tried, {1} took; faces {2} -> {3}, check {4} fault(s), {5:0.00} s",
                    made, withUserPoints, srcFaces, src.GetFaceCount(), src.Check2(), sw.Elapsed.TotalSeconds));
            }
            catch (Exception ex) { log("ImprintCurve part: " + ex.ToString()); }

            // The buffered text is appended to strip-spike.log in AppPaths.Local, so earlier runs
            // are kept.
            File.AppendAllText(Path.Combine(AppPaths.Local, "strip-spike.log"), sb.ToString());
        }

        // Smoothstep of x, clamped to [0, 1].
        private static double Smooth(double x)
        {
            // Inputs outside [0, 1] are pinned to the nearest end, so the result stays in [0, 1].
            x = Math.Max(0.0, Math.Min(1.0, x));
            // 3x² − 2x³ has zero slope at both ends. For x = 0.25 it gives 0.0625 · 2.5 = 0.15625,
            // and x = 0.5 gives 0.5.
            return x * x * (3.0 - 2.0 * x);
        }

        // The stretches of t between the sign changes of the wall's bulge
        // along the facet, or null where the bulge keeps one sign or fewer
        // than two stretches are large enough to count.
        private static List<(double, double)> WallStretches(GeoLayout layout, GeoFacet f, double[,,] q, FrameCache frames)
        {
            int n = q.GetLength(0);
            int m = q.GetLength(1);
            // At least three rows are needed for any sign change to be traced.
            if (n < 3) { return null; }
            var ofHead = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The bulge of row i is the last-minus-first wall point along the surface normal
                // at the facet head, at t = i/(n−1).
                SurfaceFrame? fh = frames.Get(layout.Warp(f.At((double)i / (n - 1), 0.0)));
                if (!fh.HasValue) { return null; }
                var h0 = new Vec3(q[i, 0, 0], q[i, 0, 1], q[i, 0, 2]);
                var h3 = new Vec3(q[i, m - 1, 0], q[i, m - 1, 1], q[i, m - 1, 2]);
                ofHead[i] = (h3 - h0).Dot(fh.Value.Normal);
            }
            // Both signs must pass ±2e-6; otherwise the bulge is taken as one-signed.
            if (!(ofHead.Max() > 2.0e-6 && ofHead.Min() < -2.0e-6)) { return null; }
            var cuts = new List<double>();
            for (int i = 0; i + 1 < n; i++)
            {
                // A zero counts with the negatives. Near-equal neighbours are skipped so the
                // interpolation never divides by almost zero.
                if ((ofHead[i] > 0.0) != (ofHead[i + 1] > 0.0) && Math.Abs(ofHead[i] - ofHead[i + 1]) > 1.0e-15)
                {
                    // Linear zero crossing, in t. With n = 5, bulges of 3e-6 at i = 1 and −1e-6 at
                    // i = 2 give t = (1 + 3/4)/4 = 0.4375.
                    double t = (i + ofHead[i] / (ofHead[i] - ofHead[i + 1])) / (n - 1);
                    // Crossings at the very ends would make empty stretches, so they are dropped.
                    if (t > 1.0e-6 && t < 0.999999) { cuts.Add(t); }
                }
            }
            if (cuts.Count == 0) { return null; }
            var edges = new List<double> { 0.0 };
            edges.AddRange(cuts);
            edges.Add(1.0);
            var both = new List<(double, double)>();
            for (int i = 0; i + 1 < edges.Count; i++)
            {
                // flat is the largest bulge magnitude among the samples inside this stretch; a
                // stretch holding no sample keeps 0 and is rejected.
                double flat = 0.0;
                for (int j = 0; j < n; j++)
                {
                    double t = (double)j / (n - 1);
                    if (t >= edges[i] && t <= edges[i + 1]) { flat = Math.Max(flat, Math.Abs(ofHead[j])); }
                }
                // A stretch is kept only if its peak bulge reaches 2e-6 and it spans at least
                // 0.001 of t.
                if (flat >= 2.0e-6 && edges[i + 1] - edges[i] >= 0.001) { both.Add((edges[i], edges[i + 1])); }
            }
            // A single surviving stretch means there is nothing to split, so null is returned as
            // for the other cases.
            return both.Count > 1 ? both : null;
        }

        /// <summary>
        /// Appends the placed and the evened grid to strip-caps.log in millimetres, with a header
        /// giving the size, h in mm and the current BsplineFit.RowsFollowEnds.
        /// </summary>
        private static void DumpGrid(double[,,] raw, double[,,] even, double h)
        {
            // Any failure while building or writing the dump is dropped, so a dump never
            // interrupts the caller.
            try
            {
                var sb = new System.Text.StringBuilder(string.Format(CultureInfo.InvariantCulture,
                    "cap {0} x {1} at {2:0.###} mm, rows follow ends {3}",
                    raw.GetLength(0), raw.GetLength(1), h * 1000.0, BsplineFit.RowsFollowEnds));
                sb.AppendLine();
                foreach (var set in new[] { (name: "placed", g: raw), (name: "evened", g: even) })
                {
                    sb.AppendLine(set.name);
                    // Each output line holds one second-index row: every first-index point at that
                    // j, separated by semicolons.
                    for (int j = 0; j < set.g.GetLength(1); j++)
                    {
                        for (int i = 0; i < set.g.GetLength(0); i++)
                        {
                            sb.Append(string.Format(CultureInfo.InvariantCulture, "{0:0.####} {1:0.####} {2:0.####};",
                                set.g[i, j, 0] * 1000.0, set.g[i, j, 1] * 1000.0, set.g[i, j, 2] * 1000.0));
                        }
                        sb.AppendLine();
                    }
                }
                File.AppendAllText(Path.Combine(AppPaths.Local, "strip-caps.log"), sb.ToString());
            }
            catch { }
        }

        // The tool's direction at a node: the surface normal there, smoothed
        // over the net neighbours; the frame's normal where the node is unknown.
        private static Func<Vec2, SurfaceFrame, Vec3> ToolDirection(List<StripNet> nets, FrameCache frames)
        {
            // Directions are keyed by frame key, so a node shared by several nets holds one
            // normal: the first one found.
            var dir = new Dictionary<(long, long), Vec3>();
            foreach (StripNet net in nets)
            {
                for (int i = 0; i < net.NU; i++)
                {
                    for (int j = 0; j < net.NV; j++)
                    {
                        (long, long) key = frames.KeyOf(net.Grid[i, j]);
                        if (!dir.ContainsKey(key))
                        {
                            SurfaceFrame? f = frames.Get(net.Grid[i, j]);
                            if (f.HasValue) { dir[key] = f.Value.Normal; }
                        }
                    }
                }
            }
            // Two rounds of averaging with the four net neighbours give a
            // smooth field.
            for (int pass = 0; pass < 2; pass++)
            {
                // Each pass writes into a new map, so every average uses only the previous pass's
                // values.
                var next = new Dictionary<(long, long), Vec3>(dir.Count);
                foreach (StripNet net in nets)
                {
                    for (int i = 0; i < net.NU; i++)
                    {
                        for (int j = 0; j < net.NV; j++)
                        {
                            (long, long) key = frames.KeyOf(net.Grid[i, j]);
                            Vec3 d;
                            // Nodes without a normal are neither smoothed nor used as neighbours.
                            if (!dir.TryGetValue(key, out d)) { continue; }
                            foreach (Tuple<int, int> o in new[] { Tuple.Create(1, 0), Tuple.Create(-1, 0), Tuple.Create(0, 1), Tuple.Create(0, -1) })
                            {
                                // Neighbours outside the grid or without a normal are skipped, so
                                // border nodes average fewer vectors.
                                int a = i + o.Item1, b = j + o.Item2;
                                Vec3 nb;
                                if (a >= 0 && b >= 0 && a < net.NU && b < net.NV && dir.TryGetValue(frames.KeyOf(net.Grid[a, b]), out nb)) { d += nb; }
                            }
                            Vec3 acc;
                            // A node in several nets gets the sums from each net added together,
                            // which weights it by how many nets share it.
                            next[key] = next.TryGetValue(key, out acc) ? acc + d : d;
                        }
                    }
                }
                foreach ((long, long) key in next.Keys.ToList())
                {
                    Vec3 v = next[key];
                    // Normalising the sum keeps the field unit length. If opposing vectors cancel
                    // below 1e-9, the node keeps its previous direction. Five equal unit normals
                    // sum to 5n and come back as n.
                    next[key] = v.Length > 1e-9 ? v.Normalized() : dir[key];
                }
                dir = next;
            }
            // The returned lookup gives the smoothed direction for a known node and falls back to
            // the frame's own normal otherwise.
            return delegate (Vec2 m, SurfaceFrame fr) { Vec3 d; return dir.TryGetValue(frames.KeyOf(m), out d) ? d : fr.Normal; };
        }

    }
}
