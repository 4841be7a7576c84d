/*
 * Cuts strip-shaped openings out of a set of faces and keeps the rest as sheet bodies, with
 * optional logging of how wall feet sit against the faces' edges. StripByImprint runs in stages:
 * walls along each rim side, sewing them into loops, imprinting the loops on a copy of the faces,
 * grouping the copy's faces into regions, removing regions under the cells plus slivers, then
 * checking area and body faults. Any failed stage returns null with a note, and a success note
 * carries the per-stage timings. MeasureWall appends lines to EdgeMeasure, caching edge data per
 * faces list, and FlushEdgeMeasure writes that record to a log file and resets the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>
        /// Cuts the strips out of the faces. Walls are built along each strip's rim and sewn into
        /// loops, and the loops are imprinted on a copy of the faces. The faces under the cells
        /// and the slivers along the edge are then removed. The rest is returned as sheets when
        /// its area is the faces' area less the strips' and the sheets have no faults. Otherwise
        /// the result is null and <paramref name="note"/> says why.
        /// </summary>
        private static List<Body2> StripByImprint(Modeler modeler, IList<Face2> faces,
            List<StripNet> nets, FrameCache frames, List<object> keep, bool named, out string note)
        {
            // These out holders are reused by every ImprintingFaces call and overwritten each
            // time; only targetEdges is read afterwards.
            object targetEdges = null, toolEdges = null, targetFaces = null, toolFaces = null;
            // One stopwatch is restarted after each stage, so each reported time covers only its
            // own stage.
            var w = Stopwatch.StartNew();
            // Each entry pairs a net with one of its side indices; with no sides there is nothing
            // to cut.
            var sides = StripRim(nets, frames);
            if (sides.Count == 0) { note = "no rim"; return null; }
            // The returned function gives a direction for a rim point and its frame; each wall is
            // built along it.
            var direction = ToolDirection(nets, frames);

            // One wall per rim side, along the tool direction at each rim point.
            var tubes = new List<Body2>();
            foreach (var kv in sides)
            {
                var net = kv.Item1;
                var k = kv.Item2;
                var rim = net.Side(k);
                // Four points per rim point, spread along the direction: the factors for j = 0..3
                // are 0.0002, 0.0000667, -0.0000667 and -0.0002. The wall therefore straddles the
                // faces symmetrically.
                var ow = new double[rim.Length, 4, 3];
                for (var i = 0; i < rim.Length; i++)
                {
                    var got = frames.Get(rim[i]);
                    // A single rim point without a frame aborts the whole cut, because the wall
                    // would have a gap.
                    if (!got.HasValue) { note = "a rim point off the faces"; return null; }
                    var fr = got.Value;
                    var dr = direction(rim[i], fr);
                    for (var j = 0; j < 4; j++)
                    {
                        var p = fr.Origin + dr * (0.0002 * (1 - 2.0 * j / 3));
                        ow[i, j, 0] = p.X; ow[i, j, 1] = p.Y; ow[i, j, 2] = p.Z;
                    }
                }
                // The grid is respaced in place before Patch turns it into a sheet; a null sheet
                // fails the step.
                BsplineFit.EvenSpacing(ow);
                var tube = Patch(modeler, ow, keep);
                if (tube == null) { note = "a wall was refused"; return null; }
                tubes.Add(tube);
            }
            var tWalls = w.Elapsed.TotalSeconds; w.Restart();

            // The walls are sewn into loops; every wall must come back as a face of one of them.
            int code = 0;
            // Sewing is checked by face count. For example, six walls must come back as bodies
            // with six faces in total, so a wall that was lost or split changes the sum and fails
            // the step.
            var loops = modeler.CreateBodiesFromSheets2(tubes.ToArray(), 1, 1e-6, ref code)
                as object[];
            var bodies = loops?.Cast<Body2>().ToList();
            if (bodies == null || bodies.Count == 0 ||
                bodies.Sum(b => b.GetFaceCount()) != tubes.Count)
            {
                note = $"the walls did not sew into loops (error {code}, {bodies?.Count ?? 0} bodies)";
                return null;
            }
            // The loops go into keep with the other created bodies.
            keep.AddRange(bodies);
            var tSew1 = w.Elapsed.TotalSeconds; w.Restart();

            // The imprint acts on this new sheet, so the faces passed in are not changed.
            var facesSheet = (Body2)modeler.CreateSheetFromFaces(faces.ToArray());
            if (facesSheet == null) { note = "SOLIDWORKS could not copy the faces"; return null; }
            keep.Add(facesSheet);

            // Each copied face is labelled after the unused original face of the same area whose
            // box is closest to its own.
            var orig = faces.Select(f => (f, f.GetArea(), (double[])f.GetBox())).ToList();
            // Builds a key that matches an edge independently of direction: the endpoint texts are
            // ordered, and the edge's closest point to a fixed far point separates edges that
            // share endpoints. Edges without vertices are keyed by that point alone, prefixed with
            // "c".
            string EdgeKey(Edge ld)
            {
                var a = (ld.GetStartVertex() as Vertex)?.GetPoint() as double[];
                var b = (ld.GetEndVertex() as Vertex)?.GetPoint() as double[];
                if (a == null || b == null) return "c" + P(ld.GetClosestPointOn(1000, 2000, 3000) as double[]);
                string sa = P(a), sb = P(b), sm = P(ld.GetClosestPointOn(1000, 2000, 3000) as double[]);
                return (string.CompareOrdinal(sa, sb) < 0 ? sa + "|" + sb : sb + "|" + sa) + "|" + sm;
            }
            // Rounds each of the first three coordinates to a whole multiple of 1e-7; for example,
            // 0.01234567891 becomes "123457". Null gives "-".
            string P(double[] xyz)
            {
                if (xyz == null) return "-";
                return string.Join(",", xyz.Take(3).Select(coord =>
                    Math.Round(coord * 1e7).ToString(CultureInfo.InvariantCulture)));
            }
            if (named)
            {
                // Indices of originals already used, so no original label is given to two copied
                // faces.
                var matched = new HashSet<int>();
                foreach (Face2 gf in facesSheet.GetFaces() as object[] ?? new object[0])
                {
                    var ga = gf.GetArea();
                    var gb = (double[])gf.GetBox();
                    var best = -1; var bestD = double.MaxValue;
                    for (var i = 0; i < orig.Count; i++)
                    {
                        // Only originals within 0.1% of the copy's area are considered (for an
                        // area of 2e-4, within 2e-7). Among those, the box distance is the sum of
                        // the absolute differences of the six box numbers.
                        if (matched.Contains(i) || Math.Abs(orig[i].Item2 - ga) > 0.001 * Math.Max(ga, 1e-12)) continue;
                        var d = 0.0;
                        for (var q = 0; q < 6; q++) d += Math.Abs(orig[i].Item3[q] - gb[q]);
                        if (d < bestD) { bestD = d; best = i; }
                    }
                    if (best >= 0)
                    {
                        matched.Add(best);
                        // Labels from StripLabel up to StripLabel plus the number of originals are
                        // recognised later when relabelling.
                        gf.SetFaceId(StripLabel + best);
                    }
                }
            }

            // The loops are imprinted on the copy; the edges this puts on it are remembered by key.
            var imprinted = new HashSet<string>();
            // The targets are read again for every loop because each imprint splits faces of the
            // copy.
            foreach (var loop in bodies)
            {
                var targets = ((object[])facesSheet.GetFaces()).Cast<Face2>().ToArray();
                var tools = ((object[])loop.GetFaces()).Cast<Face2>().ToArray();
                if (!modeler.ImprintingFaces(targets, tools, 0,
                    ref targetEdges, ref toolEdges, ref targetFaces, ref toolFaces))
                {
                    note = $"a rim loop of {tools.Length} walls did not imprint";
                    return null;
                }
                // The edges that this imprint added to the copy; their keys are later used to tell
                // rim edges from the edges the faces already had.
                foreach (var edge in (targetEdges as object[] ?? new object[0]).OfType<Edge>())
                    imprinted.Add(EdgeKey(edge));
            }
            if (imprinted.Count == 0) { note = "the imprint gave no edges"; return null; }
            var tImprint = w.Elapsed.TotalSeconds; w.Restart();

            // Rim segments join consecutive points within one side only; sides are never joined to
            // each other.
            var rimSegs = new List<(Vec2, Vec2)>();
            foreach (var kv in sides)
            {
                var net = kv.Item1;
                var k = kv.Item2;
                var rim = net.Side(k);
                for (var i = 0; i + 1 < rim.Length; i++) rimSegs.Add((rim[i], rim[i + 1]));
            }
            // Distance from a 2D point to the nearest rim segment, found by clamped projection. A
            // zero-length segment is measured from its start. For example, for the segment
            // (0,0)–(1,0) and the point (2,1), t clamps to 1, giving the distance √2.
            double RimDistance(Vec2 at)
            {
                var nearest = double.MaxValue;
                foreach (var (s0, s1) in rimSegs)
                {
                    double dx = s1.X - s0.X, dy = s1.Y - s0.Y;
                    var len2 = dx * dx + dy * dy;
                    var t = len2 > 0
                        ? Math.Max(0, Math.Min(1, ((at.X - s0.X) * dx + (at.Y - s0.Y) * dy) / len2))
                        : 0;
                    double ex = s0.X + t * dx - at.X, ey = s0.Y + t * dy - at.Y;
                    nearest = Math.Min(nearest, Math.Sqrt(ex * ex + ey * ey));
                }
                return nearest;
            }

            // One sample point per net, the one of five farthest from the rim, where it is far
            // enough inside.
            var pts = new List<Vec3>();
            // Counts the nets that get no sample point.
            var under = 0;
            foreach (var net in nets)
            {
                var nu = net.NU - 1;
                var nv = net.NV - 1;
                var bp = new Vec2();
                var bd = 0.0;
                // The fractions index the grid by rounding: with NU = 11, nu = 10, so 0.25 gives
                // 2.5, which Math.Round takes to 2 (midpoint to even), and 0.75 gives 7.5, which
                // becomes 8.
                foreach (var (fu, fv) in new[] { (0.5, 0.5), (0.25, 0.25), (0.75, 0.25), (0.25, 0.75), (0.75, 0.75) })
                {
                    var p = net.Grid[(int)Math.Round(fu * nu), (int)Math.Round(fv * nv)];
                    var ds = RimDistance(p);
                    // Only a strictly greater distance replaces the best point. Since bd starts at
                    // 0, a point on the rim is never chosen, and on a tie the earlier fraction
                    // wins.
                    if (ds <= bd) continue;
                    bd = ds; bp = p;
                }
                // A best distance under 0.02, or a point with no frame, leaves the net without a
                // sample and counts it in under.
                if (bd >= 0.02)
                {
                    var fr = frames.Get(bp);
                    if (fr.HasValue) { pts.Add(fr.Value.Origin); continue; }
                }
                under++;
            }

            var all = ((object[])facesSheet.GetFaces()).Cast<Face2>().ToList();
            // Face indices grouped by their box key (FaceBoxKey).
            var byBox = new Dictionary<string, List<int>>();
            for (var i = 0; i < all.Count; i++)
            {
                var key = FaceBoxKey(all[i]);
                if (!byBox.TryGetValue(key, out var lst))
                    byBox[key] = lst = new List<int>();
                lst.Add(i);
            }
            // Returns the first index stored under the face's box key, or -1 when there is none;
            // faces that share a key get the same index.
            int FaceIndex(Face2 face) => byBox.TryGetValue(FaceBoxKey(face), out var found) ? found[0] : -1;

            // Every edge between two faces, and those of them that the imprint did not make.
            var oriEd = new List<(int, int)>();
            var rimEd = new List<(int, int)>();
            // Only edges with exactly two adjacent faces are used. oriEd keeps all of them, and
            // rimEd keeps those whose key is not among the imprinted edges.
            foreach (Edge lf in facesSheet.GetEdges() as object[] ?? new object[0])
            {
                var adj = lf.GetTwoAdjacentFaces2() as object[];
                if (adj == null || adj.Length != 2) continue;
                var f1 = adj[0] as Face2;
                var f2 = adj[1] as Face2;
                if (f1 == null || f2 == null) continue;
                var pair = (FaceIndex(f1), FaceIndex(f2));
                oriEd.Add(pair);
                if (!imprinted.Contains(EdgeKey(lf))) rimEd.Add(pair);
            }

            // Faces joined across edges the imprint did not make form one region.
            var parent = Enumerable.Range(0, all.Count).ToArray();
            int Root(int x)
            {
                while (parent[x] != x) x = parent[x];
                return x;
            }
            // Pairs with an unknown face (-1) or with one face on both sides join nothing.
            foreach (var (fa, fb) in rimEd)
            {
                if (fa < 0 || fb < 0 || fa == fb) continue;
                int ra = Root(fa), rb = Root(fb);
                if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
            }
            // Each region is the set of face indices that share a root.
            var regions = Enumerable.Range(0, all.Count).GroupBy(Root).Select(g => g.ToList()).ToList();

            // A region goes when one of its faces passes through a sample point.
            var gone = new HashSet<int>();
            var slivers = 0;
            var underCells = 0;
            foreach (var region in regions)
            {
                var hit = false;
                foreach (var fi in region)
                {
                    var face = all[fi];
                    var box = (double[])face.GetBox();
                    // The box test, widened by 1e-5, avoids the closest-point query for distant
                    // points; a hit needs the point to lie within 2e-6 of the face.
                    foreach (var pt in pts)
                    {
                        if (pt.X < box[0] - 1e-5 || pt.X > box[3] + 1e-5 ||
                            pt.Y < box[1] - 1e-5 || pt.Y > box[4] + 1e-5 ||
                            pt.Z < box[2] - 1e-5 || pt.Z > box[5] + 1e-5) continue;
                        var cp = face.GetClosestPointOn(pt.X, pt.Y, pt.Z) as double[];
                        if (cp != null && cp.Length >= 3 &&
                            new Vec3(cp[0] - pt.X, cp[1] - pt.Y, cp[2] - pt.Z).Length < 2e-6)
                        {
                            hit = true;
                            break;
                        }
                    }
                    if (hit) break;
                }
                // One hit removes the whole region, not only the face that was hit.
                if (!hit) continue;
                underCells++;
                gone.UnionWith(region);
            }
            // Slivers, far narrower than they are long, go too, unless the strips were pushed off the edge.
            for (var i = 0; i < all.Count; i++)
            {
                // When _pushedOffEdge is set, no face is taken as a sliver.
                if (gone.Contains(i) || _pushedOffEdge) continue;
                var box = (double[])all[i].GetBox();
                var diag = Math.Sqrt(Math.Pow(box[3] - box[0], 2) + Math.Pow(box[4] - box[1], 2) + Math.Pow(box[5] - box[2], 2));
                // A face goes when its area is below 0.00015 times its box diagonal. With a
                // diagonal of 0.01, that means an area under 1.5e-6, which for a thin face of
                // length about 0.01 is a width under 0.00015.
                if (all[i].GetArea() < 0.00015 * diag)
                {
                    gone.Add(i);
                    slivers++;
                }
            }
            // If nothing is removed, the cut did not separate anything from the faces.
            if (gone.Count == 0) { note = "no face under the cells found"; return null; }

            // What is left must have the faces' area less the strips' area.
            var facesArea = orig.Sum(x => x.Item2);
            var stripArea = 0.0;
            foreach (var net in nets)
            {
                // Each grid quad is split into two triangles from its first corner, using the 3D
                // frame origins. A quad with any corner off the faces adds nothing.
                for (var iu = 0; iu + 1 < net.NU; iu++)
                {
                    for (var iv = 0; iv + 1 < net.NV; iv++)
                    {
                        var f00 = frames.Get(net.Grid[iu, iv]);
                        var f10 = frames.Get(net.Grid[iu + 1, iv]);
                        var f11 = frames.Get(net.Grid[iu + 1, iv + 1]);
                        var f01 = frames.Get(net.Grid[iu, iv + 1]);
                        if (!f00.HasValue || !f10.HasValue || !f11.HasValue || !f01.HasValue) continue;
                        var o = f00.Value.Origin;
                        stripArea += 0.5 * (f10.Value.Origin - o).Cross(f11.Value.Origin - o).Length
                            + 0.5 * (f11.Value.Origin - o).Cross(f01.Value.Origin - o).Length;
                    }
                }
            }
            var leftArea = Enumerable.Range(0, all.Count).Where(ix => !gone.Contains(ix)).Sum(ix => all[ix].GetArea());
            var expected = facesArea - stripArea;
            // The tolerance is 0.2% of the strip area plus 1% of the expected area plus 1e-8. For
            // example, a strip area of 1e-4 and an expected area of 1e-3 give 2e-7 + 1e-5 + 1e-8 =
            // 1.021e-5.
            if (Math.Abs(leftArea - expected) > 0.002 * stripArea + 0.01 * expected + 1e-8)
            {
                // Regions not removed entirely are listed in mm², largest first, and only the
                // first twelve are shown.
                var kept = regions.Where(g => !g.All(gone.Contains))
                    .Select(g => g.Sum(ix => all[ix].GetArea()) * 1e6)
                    .OrderByDescending(area => area)
                    .ToList();
                var keptText = string.Join(" / ", kept.Take(12).Select(area => area.ToString("0.##")));
                var more = kept.Count > 12 ? " …" : "";
                note = FormattableString.Invariant(
                    $"the area left ({leftArea * 1e6:0.###} mm²) is not the strip's ({expected * 1e6:0.###}); {all.Count} faces in {regions.Count} regions, {underCells} under the cells, {pts.Count} points of {nets.Count} nets ({under} without), {imprinted.Count} rim edges; kept regions {keptText}{more}");
                return null;
            }

            var pieces = new List<Body2>();
            // FaceGroups.Split is given the face count, every two-face edge and the removed faces;
            // each non-empty group it returns is copied into its own sheet.
            foreach (var group in FaceGroups.Split(all.Count, oriEd, gone).Where(g => g.Count > 0))
            {
                var sheet = (Body2)modeler.CreateSheetFromFaces(group.Select(ix => all[ix]).ToArray());
                if (sheet == null) { note = "a piece of the strip could not be copied"; return null; }
                keep.Add(sheet);
                pieces.Add(sheet);
            }

            // Faces that lost their label in the cut take the label of the nearest original face.
            var relabelled = 0;
            if (named)
            {
                foreach (var body in pieces)
                {
                    foreach (Face2 pf in body.GetFaces() as object[] ?? new object[0])
                    {
                        var id = pf.GetFaceId();
                        // Faces that still carry a label from the matching step keep it.
                        if (id >= StripLabel && id < StripLabel + orig.Count) continue;
                        var box = (double[])pf.GetBox();
                        // The face's point nearest its box centre stands for the face; the
                        // original face closest to that point gives the label.
                        var mid = pf.GetClosestPointOn(0.5 * (box[0] + box[3]), 0.5 * (box[1] + box[4]), 0.5 * (box[2] + box[5])) as double[];
                        if (mid == null || mid.Length < 3) continue;
                        var best = -1; var bestD = double.MaxValue;
                        for (var kk = 0; kk < orig.Count; kk++)
                        {
                            var cp = orig[kk].Item1.GetClosestPointOn(mid[0], mid[1], mid[2]) as double[];
                            if (cp == null || cp.Length < 3) continue;
                            var dist = new Vec3(cp[0] - mid[0], cp[1] - mid[1], cp[2] - mid[2]).Length;
                            if (dist < bestD) { bestD = dist; best = kk; }
                        }
                        if (best >= 0)
                        {
                            pf.SetFaceId(StripLabel + best);
                            relabelled++;
                        }
                    }
                }
            }

            // Check2 is summed over all pieces, so any nonzero result fails the whole cut.
            var faults = pieces.Sum(b => b.Check2());
            if (faults > 0) { note = $"the strip has {faults} fault(s)"; return null; }

            var dropped = slivers > 0 ? $"{slivers} sliver(s) along the edge dropped; " : "";
            var relabel = relabelled > 0 ? $", {relabelled} relabelled" : "";
            // gone.Count minus slivers is the number of faces removed as lying under the cells.
            var summary = $"imprinted: {sides.Count} rim sides in {bodies.Count} loop(s) -> {pieces.Count} piece(s) of {pieces.Sum(b => b.GetFaceCount())} face(s), {gone.Count - slivers} face(s) in {underCells} region(s) under the cells removed{relabel}, 0 fault(s); ";
            note = dropped + summary + FormattableString.Invariant(
                $"walls {tWalls:0.00} s, sewn {tSew1:0.00} s, imprinted {tImprint:0.00} s, sorted and checked {w.Elapsed.TotalSeconds:0.00} s");
            return pieces;
        }

        /// <summary>
        /// Appends the gathered edge measurements, with a heading and the relevant faults
        /// SOLIDWORKS reported, to the edge measuring log, and starts a new record.
        /// </summary>
        private static void FlushEdgeMeasure(string head)
        {
            // With no record in progress, nothing is written.
            if (EdgeMeasure == null) return;
            // The heading uses local time and shows the state of the two sewing switches when the
            // record is flushed.
            var text = string.Format("=== {0:yyyy-MM-dd HH:mm:ss} {1} (Phase B {2}, sew on edge {3})",
                    DateTime.Now, head, _edgeSewNow ? "on" : "off", GeoSettings.SewOnEdgeNow ? "on" : "off")
                + Environment.NewLine + EdgeMeasure.ToString();
            if (SolidFaults != null && SolidFaults.Count > 0)
            {
                // Only matching fault lines are kept, each indented and cut to 400 characters. The
                // list is then cleared so the next record does not repeat them.
                text += string.Join(Environment.NewLine, SolidFaults
                        .Where(l => l.Contains("code") || l.Contains("open sheet") || l.StartsWith("try at"))
                        .Select(l => "  " + (l.Length > 400 ? l.Substring(0, 400) : l)))
                    + Environment.NewLine;
                SolidFaults.Clear();
            }
            // Records are appended to the same log file, so earlier records stay.
            File.AppendAllText(Path.Combine(AppPaths.Local, "edge-measure.log"), text);
            EdgeMeasure.Clear();
            // Clearing the cached faces makes the next MeasureWall rebuild its edge data.
            _measureFaces = null;
        }

        /// <summary>
        /// Records how far a wall's foot lies from the faces' real edges, how many of its points
        /// fall inside the outline and which kinds of edge they are nearest to.
        /// </summary>
        private static void MeasureWall(GeoLayout layout, GeoFacet f, double[,,] q, FaceOutline outline, IList<Face2> faces)
        {
            // The caches are rebuilt only when a different faces list is passed, compared by
            // reference.
            if (_measureFaces != faces)
            {
                _measureFaces = faces;
                _measureSnap = EdgeSnap.Build(faces, false);
                // Midpoints of classified edges with their kinds; edges that have no midpoint are
                // dropped.
                _measureKinds = EdgeKinds.Of(faces)
                    .Select(b => (EdgeMiddle(b.Edge), b.Kind))
                    .Where(x => x.Item1 != null)
                    .Select(x => (new Vec3(x.Item1[0], x.Item1[1], x.Item1[2]), x.Item2))
                    .ToList();
            }
            var count = q.GetLength(0);
            // One parameter per row of q, used to sample the facet that matches each foot.
            var ts = BsplineFit.Params(count);
            var nearest = double.MaxValue;
            var farthest = 0.0;
            int inside = 0, beyond = 0, lost = 0;
            var kinds = new HashSet<string>();
            for (var k = 0; k < count; k++)
            {
                // The foot is the first of the four points in each row.
                var foot = new Vec3(q[k, 0, 0], q[k, 0, 1], q[k, 0, 2]);
                var snap = _measureSnap.Nearest(foot, out Edge edge);
                // Rows for which the snap finds no edge are counted as lost and left out of the
                // distances.
                if (!snap.HasValue) { lost++; continue; }
                // The distance is scaled by 1e6, matching the µm unit in the log line.
                var um = (snap.Value - foot).Length * 1e6;
                nearest = Math.Min(nearest, um);
                farthest = Math.Max(farthest, um);
                // The outline test uses the facet point at ts[k], warped by the layout, not the
                // foot itself.
                if (outline.Contains(layout.Warp(f.At(ts[k], 0.0)))) inside++;
                else beyond++;
                var mid = EdgeMiddle(edge);
                // An edge's kind is found by matching its midpoint within 1e-6, and "?" is
                // recorded when none matches.
                var r = mid == null ? -1 : _measureKinds.FindIndex(b =>
                    (b.Item1 - new Vec3(mid[0], mid[1], mid[2])).Length < 1e-6);
                kinds.Add(r >= 0 ? _measureKinds[r].Item2.ToString() : "?");
            }
            var edgeCell = f.Tile.AtEdge ? " [edge cell]" : "";
            var pocket = f.Tile.Height < 0 ? " pocket" : "";
            var lostText = lost > 0 ? $", {lost} with no edge within 1 mm" : "";
            // When every row was lost, the nearest distance is logged as NaN rather than the
            // initial maximum.
            var closest = nearest == double.MaxValue ? double.NaN : nearest;
            EdgeMeasure.AppendLine(FormattableString.Invariant(
                $"  wall of the cell at ({f.Tile.Cell.Center.X:0.##}, {f.Tile.Cell.Center.Y:0.##}){edgeCell}{pocket}: foot {closest:0.#} … {farthest:0.#} µm from the real edge ({string.Join("/", kinds)}), {inside} inside / {beyond} beyond the outline{lostText}"));
        }
    }
}
