/*
 * Imprints a 2D outline or open curve onto groups of surface faces and returns the number of faces
 * the imprint made, with a reason in why when it made none. The mapper turns each path point into
 * a surface frame, and the path is cut at sharp turns into runs and sampled densely. Each run is
 * split again where the surface normal turns or the path returns to a face it left. Every piece
 * becomes a thin four-row ribbon that is intersected with each nearby group's surface, and
 * ImprintCurve imprints the resulting curves, advancing the shared made and imprinted counters and
 * collecting new edges. Frames and sampled runs of closed outlines are kept in _splitKept across
 * calls, and _splitNote and _splitLoose carry extra results out beside the return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        // Imprints an outline (or an open curve) on the faces of the groups
        // by cutting them with a thin ribbon laid along it; returns the
        // number of faces made.
        static int SplitLoop(Modeler modeler, SurfaceMapper mapper, Body2 body, List<(Surface surf, List<Face2> faces)> groups,
                             Vec2[] loop, int tag, out string why, bool closed = true, bool extendStart = true, bool extendEnd = true, int variant = 0)
        {
            why = null;
            // reach is both the half-height of the ribbon across the faces and the distance handed
            // to EndOvershoot for pushing piece ends: 0.001 by default, 0.002 for variant 1 and
            // 0.0005 for variant 2.
            var reach = variant == 1 ? 0.002 : variant == 2 ? 0.0005 : 0.001;
            // an open run runs to the true surface between its two ends,
            // which are pulled back until the faces have an idea of them
            if (!closed)
            {
                // Leading points the mapper cannot place are skipped, so s stops at the first
                // placeable one.
                int s = 0;
                while (s <= loop.Length - 1 && !mapper.Frame(loop[s]).HasValue) s++;
                // t walks back to the last placeable point; if t <= s the curve becomes empty and
                // fails the size check. Example: 10 points with only indices 2 to 7 placeable keep
                // those six points.
                int t = loop.Length - 1;
                while (t >= s && !mapper.Frame(loop[t]).HasValue) t--;
                loop = t > s ? loop.Skip(s).Take(t - s + 1).ToArray() : Array.Empty<Vec2>();
            }
            int n = loop.Length;
            // An outline needs at least 3 points and an open curve at least 2.
            if (n < (closed ? 3 : 2)) { why = closed ? "an outline too small" : "a curve off the faces"; return 0; }
            SplitKept kept = null;
            // Only closed outlines are cached, and only while _splitKept exists; an unseen loop
            // gets a fresh entry that the frames and runs below are stored into.
            if (closed && _splitKept != null && !_splitKept.TryGetValue(loop, out kept)) _splitKept[loop] = kept = new SplitKept();
            var frames = kept?.Frames;
            if (frames == null)
            {
                frames = new SurfaceFrame[n];
                var tm = SplitTick();
                for (int i = 0; i < n; i++)
                {
                    var f = mapper.Frame(loop[i]);
                    // Every point must map; for an open curve the ends were already trimmed to
                    // mapped points, so a miss here is an interior point, and the entry's Frames
                    // stays unset.
                    if (f == null) { SplitTook(0, tm); why = closed ? "its outline leaves the faces" : "the curve leaves the faces between its ends"; return 0; }
                    frames[i] = f.Value;
                }
                SplitTook(0, tm);
                if (kept != null) kept.Frames = frames;
            }
            var corners = new List<int>();
            // A corner is a vertex where the path turns by more than 25 degrees, the signed turn
            // being atan2 of the cross and dot products; a=(1,0), b=(0,1) gives 90 degrees, a
            // corner. Open curves skip both end vertices, which have a single neighbour.
            for (int i = closed ? 0 : 1; i < (closed ? n : n - 1); i++)
            {
                var a = loop[i] - loop[(i - 1 + n) % n];
                var b = loop[(i + 1) % n] - loop[i];
                if (Math.Abs(Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y)) > 25 * Math.PI / 180) corners.Add(i);
            }
            // along[i] is the path length up to point i, and along[n] includes the closing segment
            // back to point 0.
            var along = new double[n + 1];
            for (int i = 0; i < n; i++) along[i + 1] = along[i] + (loop[(i + 1) % n] - loop[i]).Length;
            // A corner less than 1 along the path after the last kept corner is dropped, and i--
            // makes the next one compare against that same kept corner; corners at lengths 0, 0.4,
            // 0.9 and 3 keep 0 and 3.
            for (int i = 1; i < corners.Count; i++) if (along[corners[i]] - along[corners[i - 1]] < 1) corners.RemoveAt(i--);
            // For outlines the gap that wraps from the last corner through point 0 to the first
            // corner is checked too.
            if (closed && corners.Count > 1 && along[n] - along[corners[corners.Count - 1]] + along[corners[0]] < 1) corners.RemoveAt(corners.Count - 1);
            // An open curve always runs from its first to its last point. An outline without
            // corners is cut at 0 and n/2, and one with a single corner is cut again halfway
            // round, so there are always at least two runs.
            if (!closed) { corners.RemoveAll(i => i >= n - 1); corners.Insert(0, 0); corners.Add(n - 1); }
            else if (corners.Count == 0) corners.AddRange(new[] { 0, n / 2 });
            else if (corners.Count == 1) corners.Add((corners[0] + n / 2) % n);
            var runs = new List<List<int>>();
            for (int c = 0; c < (closed ? corners.Count : corners.Count - 1); c++)
            {
                // run counts index steps to the next corner, wrapping for outlines: n=100 with
                // corners 80 and 20 gives (20-80)%100 = -60, plus 100, so 40. A zero count means
                // the same index, taken as the whole loop.
                int start = corners[c], run = ((corners[(c + 1) % corners.Count] - start) % n + n) % n;
                if (run == 0) run = n;
                // Runs longer than 600 steps are cut into equal pieces; a run of 1500 gives 3
                // pieces covering start to +500, +500 to +1000 and +1000 to +1500, with neighbours
                // sharing their end index.
                int pieces = (run + 599) / 600;
                for (int pn = 0; pn < pieces; pn++)
                {
                    int from = start + run * pn / pieces, to = start + run * (pn + 1) / pieces;
                    runs.Add(Enumerable.Range(from, to - from + 1).Select(i => i % n).ToList());
                }
            }
            var reach2 = reach;
            int made = 0, imprinted = 0; bool crowded = false;
            _splitLoose = 0;
            // its curves live as long as the print does: SOLIDWORKS keeps
            // its own references
            var held = new List<Curve>(); var editsAll = new List<Edge>();
            _splitNote = null;
            // Notes are gathered only when SplitDiagnostics is set; otherwise every notes?.Add
            // does nothing.
            var notes = SplitDiagnostics != null ? new List<string>() : null;
            // runSplits holds how many halvings produced the run at each index, so halving stops
            // at depth two.
            var runSplits = new Dictionary<int, int>();
            for (int ri = 0; ri < runs.Count; ri++)
            {
                int prior = imprinted, priorMade = made; var loops = runs[ri];
                // Only the first run of an open curve may extend past its start, and only the last
                // past its end, each when its flag asks.
                bool runOpen = !closed && extendStart && loops[0] == 0, runEnd = !closed && extendEnd && ri == runs.Count - 1;
                List<Vec2> paint;
                int[] hit = null;
                // The key packs first index, last index and count into one long, so halves of a
                // run get their own cache entries.
                var runKey = ((long)loops[0] << 40) | ((long)loops[loops.Count - 1] << 20) | loops.Count;
                var keptRun = kept != null && kept.Runs.ContainsKey(runKey);
                List<SurfaceFrame> pts;
                // Neighbouring samples count as smooth when their normals differ by at most 20
                // degrees, a dot product of at least about 0.94.
                bool Smooth(int k) => pts[k].Normal.Dot(pts[k - 1].Normal) >= Math.Cos(20 * Math.PI / 180);
                if (keptRun)
                {
                    (pts, paint, hit) = kept.Runs[runKey];
                }
                else
                {
                    pts = new List<SurfaceFrame>(); paint = new List<Vec2>();
                    var sps = SplitTick();
                    for (int pi = 0; pi + 1 < loops.Count; pi++)
                    {
                        var a = loop[loops[pi]]; var b = loop[loops[pi + 1]];
                        int apieces = 1;
                        // Each segment is sampled about every 0.5 along the outline; a segment 1.2
                        // long gives 3 steps and adds points at 1/3 and 2/3, while its start
                        // reuses the stored frame. pts and paint stay parallel, one 2D point per
                        // frame.
                        var step = (int)Math.Max(apieces, Math.Ceiling((b - a).Length / 0.5));
                        pts.Add(frames[loops[pi]]); paint.Add(a);
                        for (int k = 1; k < step; k++)
                        {
                            var p = a + (b - a) * ((double)k / step);
                            var f = mapper.Frame(p);
                            // a point outside the faces drops out
                            if (f != null) { pts.Add(f.Value); paint.Add(p); }
                        }
                    }
                    // The run's final point is added once here, since each segment adds only its
                    // start.
                    pts.Add(frames[loops[loops.Count - 1]]); paint.Add(loop[loops[loops.Count - 1]]);
                    SplitTook(0, sps);
                    if (_splitSteadyNormals) SteadyNormals(pts);
                }
                // a run that leaves a face and comes back to it is cut where
                // it changes faces
                int[] revisits = null;
                // Face lookup runs only with several groups and when revisits are cut or notes are
                // taken; a cached entry known to lie on one face skips it unless notes are wanted.
                if (groups.Count > 1 && (SplitCutsRevisits || notes != null) && (kept == null || !kept.OneFace || notes != null))
                {
                    var th = SplitTick();
                    if (hit == null) hit = paint.Select(mapper.FaceAt).ToArray();
                    SplitTook(1, th);
                    var seen = new HashSet<int>(); int last = -1;
                    // Points off the faces (negative) and repeats are ignored, and a face met
                    // again after another one marks a revisit; faces 2,2,5,-1,2 find 2 and 5 new,
                    // then 2 again.
                    foreach (var fi in hit)
                    {
                        if (fi < 0 || fi == last) continue;
                        if (!seen.Add(fi)) { if (SplitCutsRevisits) revisits = hit; break; }
                        last = fi;
                    }
                    if (notes != null && hit.Distinct().Count() > 1)
                    {
                        var spans = new List<string>();
                        // The note lists runs of equal faces, such as 2×3 5×4.
                        for (int s0 = 0, s1; s0 < hit.Length; s0 = s1)
                        {
                            for (s1 = s0; s1 < hit.Length && hit[s1] == hit[s0]; s1++) { }
                            spans.Add($"{hit[s0]}×{s1 - s0}");
                        }
                        notes.Add($"r{ri}: faces {string.Join(" ", spans)}");
                    }
                }
                // Storing after the face lookup lets the cache keep hit as well.
                if (kept != null && !keptRun) kept.Runs[runKey] = (pts, paint, hit);
                List<int> splits = new List<int>() { 0 };
                for (int k = 1; k < pts.Count; k++)
                    if (!Smooth(k) || revisits != null && revisits[k] >= 0 && revisits[k - 1] >= 0 && revisits[k] != revisits[k - 1]) splits.Add(k);
                splits.Add(pts.Count);
                bool split = splits.Count > 2;
                if (revisits != null) notes?.Add($"r{ri}: leaves a face and comes back — cut at the joints ({splits.Count - 1} pieces)");
                for (int piece = 0; piece + 1 < splits.Count; piece++)
                {
                    // Pieces share no points, so each piece's ends are pushed toward its
                    // neighbours below to make the cuts meet.
                    var seg = pts.GetRange(splits[piece], splits[piece + 1] - splits[piece]);
                    // middle is the sample at the centre of the piece, used later to choose its
                    // group.
                    var middle = pts[(splits[piece] + splits[piece + 1] - 1) / 2].Origin;
                    if (piece > 0)
                    {
                        // An inner end is pushed toward the neighbouring piece's point; on a
                        // revisiting run a zero push adds no point.
                        var push = EndOvershoot(seg[0], pts[splits[piece] - 1].Origin, Smooth(splits[piece]), reach);
                        if (push.Length > 0 || revisits == null)
                            seg.Insert(0, new SurfaceFrame { Origin = seg[0].Origin + push, Normal = seg[0].Normal, X = seg[0].X });
                    }
                    if (piece + 2 < splits.Count)
                    {
                        var last = seg[seg.Count - 1];
                        var push = EndOvershoot(last, pts[splits[piece + 1]].Origin, Smooth(splits[piece + 1]), reach);
                        if (push.Length > 0 || revisits == null)
                            seg.Add(new SurfaceFrame { Origin = last.Origin + push, Normal = last.Normal, X = last.X });
                    }
                    if (runOpen && piece == 0 && seg.Count >= 2)
                    {
                        // An open end has no neighbour, so the target is the next point mirrored
                        // through the end, twice the end minus its neighbour, which points outward
                        // along the curve.
                        var push = EndOvershoot(seg[0], seg[0].Origin * 2 - seg[1].Origin, false, reach);
                        seg.Insert(0, new SurfaceFrame { Origin = seg[0].Origin + push, Normal = seg[0].Normal, X = seg[0].X });
                    }
                    if (runEnd && piece + 2 == splits.Count && seg.Count >= 2)
                    {
                        var last = seg[seg.Count - 1]; var before = seg[seg.Count - 2];
                        var push = EndOvershoot(last, last.Origin * 2 - before.Origin, false, reach);
                        seg.Add(new SurfaceFrame { Origin = last.Origin + push, Normal = last.Normal, X = last.X });
                    }
                    if (seg.Count == 2)
                    {
                        // A two-point piece gets a middle row so the fit has three. Only a piece
                        // that is still its whole run looks up the true frame at the middle of the
                        // run's 2D ends; otherwise, or if that lookup misses, the two ends are
                        // averaged.
                        var mid = seg.Count != pts.Count || loops.Count < 2 ? (SurfaceFrame?)null : mapper.Frame((loop[loops[0]] + loop[loops[loops.Count - 1]]) * 0.5);
                        seg.Insert(1, mid ?? new SurfaceFrame { Origin = (seg[0].Origin + seg[1].Origin) * 0.5, Normal = (seg[0].Normal + seg[1].Normal).Normalized(), X = seg[0].X });
                    }
                    // Variant 2 keeps every other point of a piece longer than six points, and
                    // always keeps the last.
                    if (variant == 2 && seg.Count > 6)
                        seg = seg.Where((_, k) => k % 2 == 0 || k == seg.Count - 1).ToList();
                    // On a revisiting run a three-point piece is doubled to five by inserting
                    // midpoints.
                    if (revisits != null && seg.Count == 3)
                    {
                        var dense = new List<SurfaceFrame>();
                        for (int k = 0; k + 1 < seg.Count; k++)
                        {
                            dense.Add(seg[k]);
                            dense.Add(new SurfaceFrame { Origin = (seg[k].Origin + seg[k + 1].Origin) * 0.5, Normal = (seg[k].Normal + seg[k + 1].Normal).Normalized(), X = seg[k].X });
                        }
                        dense.Add(seg[seg.Count - 1]);
                        seg = dense;
                    }
                    // A one-point piece reaches here and makes no ribbon.
                    if (seg.Count < 3)
                    {
                        notes?.Add($"r{ri}.{piece}: {seg.Count} point(s), no ribbon");
                        continue;
                    }
                    // Negative variants first try curves built on the own surface net of the group
                    // that has a face within 1e-6 of the piece's middle point. If any edge results
                    // the ribbon is skipped; otherwise OwnSplitStats[1] counts the fall-through.
                    if (variant < 0)
                    {
                        // the face's own surface first: curves made on it directly
                        var mid = seg[seg.Count / 2].Origin;
                        var tg = SplitTick();
                        var own = groups.Where(g => _splitNets.TryGetValue(g.surf, out var net) && net != null)
                            .FirstOrDefault(g => g.faces.Any(f => f.GetClosestPointOn(mid.X, mid.Y, mid.Z) is double[] q && (new Vec3(q[0], q[1], q[2]) - mid).Length < 1e-6));
                        SplitTook(4, tg);
                        if (own.surf != null && _splitNets.TryGetValue(own.surf, out var ownNet) && ownNet != null)
                        {
                            var curves = SkinBuilder.CurvesOnFace(modeler, ownNet, seg.Select(f => f.Origin).ToList(), seg.Select(f => f.Normal).ToList(), out var fail);
                            if (curves != null)
                            {
                                var ownBox = new[] { seg.Min(p => p.Origin.X) - reach2, seg.Min(p => p.Origin.Y) - reach2, seg.Min(p => p.Origin.Z) - reach2,
                                                     seg.Max(p => p.Origin.X) + reach2, seg.Max(p => p.Origin.Y) + reach2, seg.Max(p => p.Origin.Z) + reach2 };
                                // Only faces whose boxes overlap the piece's box, grown by reach2
                                // on every side, are offered.
                                var nearFaces = own.faces.Where(f => Overlaps((double[])f.GetBox(), ownBox)).ToList();
                                int before = imprinted;
                                foreach (var cv in curves)
                                {
                                    held.Add(cv);
                                    ImprintCurve(cv, own, nearFaces, tag, ref made, ref imprinted, editsAll);
                                }
                                notes?.Add($"r{ri}.{piece} {curves.Count} curve(s) on the face: +{imprinted - before} edges");
                                if (imprinted > before) { OwnSplitStats[0]++; continue; }
                            }
                            else notes?.Add($"r{ri}.{piece} no curve on the face: {fail}");
                        }
                        OwnSplitStats[1]++;
                    }
                    // the ribbon: four rows across the run, from below the
                    // faces to above them
                    var grid = new double[seg.Count, 4, 3];
                    for (int row = 0; row < seg.Count; row++)
                        for (int col = 0; col < 4; col++)
                        {
                            // Columns lie along the normal at -reach2, -reach2/3, +reach2/3 and
                            // +reach2; with 0.001 that is -0.001, -0.00033, 0.00033 and 0.001, a
                            // band straddling the surface.
                            var p = seg[row].Origin + seg[row].Normal * (reach2 * (-1 + 2 * col / 3.0));
                            grid[row, col, 0] = p.X;
                            grid[row, col, 1] = p.Y;
                            grid[row, col, 2] = p.Z;
                        }
                    var tr = SplitTick();
                    var ribbon = DisplaceWriter.Create(modeler, BsplineFit.Interpolate(grid));
                    SplitTook(2, tr);
                    // A refused ribbon sets why and goes on to the next piece; why is rewritten at
                    // the end only when no face was made.
                    if (ribbon == null)
                    {
                        why = "SOLIDWORKS refused its ribbon";
                        notes?.Add($"r{ri}.{piece}: ribbon refused ({seg.Count} pts)");
                        continue;
                    }
                    var box = new[] { seg.Min(p => p.Origin.X) - reach2, seg.Min(p => p.Origin.Y) - reach2, seg.Min(p => p.Origin.Z) - reach2,
                                      seg.Max(p => p.Origin.X) + reach2, seg.Max(p => p.Origin.Y) + reach2, seg.Max(p => p.Origin.Z) + reach2 };
                    var tn = SplitTick();
                    // A group is kept only if some face's SplitBox overlaps the grown piece box,
                    // and it keeps only those faces.
                    var nearGroups = groups.Select(g => (group: g, faces: g.faces.Where(f => Overlaps(SplitBox(f), box)).ToList()))
                        .Where(x => x.faces.Count > 0).ToList();
                    SplitTook(3, tn);
                    // crowded records that some piece lay near two groups, which later turns on
                    // the loose-end count.
                    if (nearGroups.Count > 1) crowded = true;
                    // For a cut run near several groups, the groups that have a face within 1e-6
                    // of middle are kept. Failing that, the nearest group is kept if it lies
                    // within 1e-4, and otherwise all stay. Distances 0.00005 and 0.3 keep only the
                    // first.
                    if (split && nearGroups.Count > 1)
                    {
                        // a piece of a cut run belongs to the group its middle lies on
                        var m = middle;
                        var tc = SplitTick();
                        var dist = nearGroups.Select(x => (x.group, x.faces, d: x.faces.Min(f => f.GetClosestPointOn(m.X, m.Y, m.Z) is double[] q ? (new Vec3(q[0], q[1], q[2]) - m).Length : double.MaxValue))).ToList();
                        var onIt = dist.Where(x => x.d < 1e-6).Select(x => (x.group, x.faces)).ToList();
                        if (onIt.Count == 0 && dist.Min(x => x.d) < 1e-4)
                            onIt = dist.OrderBy(x => x.d).Take(1).Select(x => (x.group, x.faces)).ToList();
                        if (onIt.Count > 0) nearGroups = onIt;
                        SplitTook(4, tc);
                    }
                    int count = 0;
                    foreach (var (grp, grpFaces) in nearGroups)
                    {
                        object curvesOut = null, bounds = null;
                        var ti = SplitTick();
                        // IntersectSurface fills curvesOut with an array of curves; a false result
                        // or a non-array output gives no curves.
                        bool cut = grp.surf.IntersectSurface(ribbon, ref curvesOut, ref bounds);
                        SplitTook(5, ti);
                        if (!cut) continue;
                        foreach (Curve c in curvesOut as object[] ?? new object[0])
                        {
                            var use = c;
                            // A line is trimmed to the piece's first and last points, and a null
                            // trim keeps the line as it came.
                            bool line = c.IsLine();
                            if (line)
                            {
                                var s0 = seg[0].Origin; var s1 = seg[seg.Count - 1].Origin;
                                use = c.CreateTrimmedCurve2(s0.X, s0.Y, s0.Z, s1.X, s1.Y, s1.Z) ?? c;
                            }
                            count++;
                            int before = imprinted;
                            ImprintCurve(use, grp, grpFaces, tag, ref made, ref imprinted, editsAll);
                            var what = line ? use == c ? "line untrimmed" : "line trimmed" : "curve";
                            // A line that imprinted nothing is tried again as a two-point polyline
                            // between the piece's ends.
                            if (line && imprinted == before)
                            {
                                var two = LinePreview.Polyline(modeler, new List<Vec3> { seg[0].Origin, seg[seg.Count - 1].Origin });
                                if (two != null) ImprintCurve(two, grp, grpFaces, tag, ref made, ref imprinted, editsAll);
                                what += imprinted > before ? " → nothing; as a two-point curve: imprinted" : " → nothing; as a two-point curve: nothing";
                            }
                            notes?.Add($"r{ri}.{piece} {what}");
                        }
                    }
                    notes?.Add($"r{ri}.{piece}: {seg.Count} pts, {nearGroups.Count} face group(s) near, {count} curve(s)");
                }
                notes?.Add($"r{ri}: +{imprinted - prior} edges, +{made - priorMade} faces");
                runSplits.TryGetValue(ri, out var splitDepth);
                // A run of 60 or more indices that imprinted nothing is retried as two halves
                // inserted just after it, sharing the middle index; 100 indices give 0..50 and
                // 50..99. Depth stops at two halvings.
                if (imprinted == prior && loops.Count >= 60 && splitDepth < 2)
                {
                    var first = loops.Take(loops.Count / 2 + 1).ToList(); var second = loops.Skip(loops.Count / 2).ToList();
                    runs.Insert(ri + 1, first); runs.Insert(ri + 2, second);
                    // The depths of later runs move up two places, highest key first, so none is
                    // overwritten before it moves.
                    foreach (var k in runSplits.Keys.Where(k => k > ri).OrderByDescending(k => k).ToList()) { runSplits[k + 2] = runSplits[k]; runSplits.Remove(k); }
                    runSplits[ri + 1] = runSplits[ri + 2] = splitDepth + 1;
                    notes?.Add($"r{ri}: nothing imprinted — again as two halves");
                }
            }
            if (notes != null) _splitNote = string.Join("; ", notes);
            GC.KeepAlive(held);
            // An open curve that made no face still returns 1 when it left edges and Joined
            // accepts both vertices of every one.
            if (made == 0 && !closed && editsAll.Count > 0 && editsAll.All(e => Joined(e.GetStartVertex() as Vertex) && Joined(e.GetEndVertex() as Vertex))) return 1;
            // Loose ends are counted only for outlines that made faces near crowded groups;
            // SplitLooseSeen counts the calls that found some, and _splitLoose takes the count
            // only if SplitChecksLooseEnds.
            if (made > 0 && closed && crowded)
            {
                var tm = SplitTick();
                var lo = LooseEnds(editsAll);
                SplitTook(7, tm);
                if (lo > 0) SplitLooseSeen++;
                if (SplitChecksLooseEnds) _splitLoose = lo;
            }
            if (_splitNote != null && crowded) _splitNote += $"; {_splitLoose} loose end(s) of {editsAll.Count} new edge(s), {_looseNotAsked} not asked";
            // why separates edges that formed no face (for outlines with the loop's area, size and
            // point count) from nothing imprinted at all.
            if (made == 0)
                why = imprinted > 0
                    ? closed
                        ? $"its curves did not close into a face ({imprinted} edges of {runs.Count} runs; the loop {Math.Abs(Relief2D.SignedArea(loop)):0.###} mm², {loop.Max(q => q.X) - loop.Min(q => q.X):0.##} × {loop.Max(q => q.Y) - loop.Min(q => q.Y):0.##} mm, {loop.Length} points)"
                        : "the curve did not reach across the face (an edge, no new face)"
                    : "SOLIDWORKS could not imprint it";
            return made;
        }

        /// <summary>
        /// How far to carry a piece's end past itself toward a point beyond it, in the surface's
        /// tangent plane there: the whole reach at a sharp joint or an open end, at a smooth joint
        /// no further than that point. Zero where the way has no length.
        /// </summary>
        static Vec3 EndOvershoot(SurfaceFrame end, Vec3 toward, bool smooth, double reach)
        {
            var d = toward - end.Origin;
            d = d - end.Normal * d.Dot(end.Normal);
            if (d.Length < 1e-12) return new Vec3(0, 0, 0);
            return d.Normalized() * (smooth ? Math.Min(reach, d.Length) : reach);
        }

        /// <summary>
        /// Imprints a curve on the near faces of a group. A face that takes it gives way, in the
        /// group's list and in near, to the faces it made, which carry the tag as their id. made
        /// counts the new faces, imprinted the new edges, which also go into edits.
        /// </summary>
        static void ImprintCurve(Curve curve, (Surface surf, List<Face2> faces) group, List<Face2> near, int tag,
                                 ref int made, ref int imprinted, List<Edge> edits)
        {
            foreach (var f in near.ToList())
            {
                object edges = null, faces = null;
                var tm = SplitTick();
                try { f.ImprintCurve(curve, ref edges, ref faces); }
                catch (COMException) { continue; }
                finally { SplitTook(6, tm); }
                var newEdges = (edges as object[] ?? new object[0]).OfType<Edge>().ToList();
                var newFaces = (faces as object[] ?? new object[0]).OfType<Face2>().ToList();
                imprinted += newEdges.Count;
                edits.AddRange(newEdges);
                if (newFaces.Count == 0) continue;
                made += newFaces.Count;
                foreach (var nf in newFaces) nf.SetFaceId(tag);
                group.faces.Remove(f); group.faces.AddRange(newFaces);
                near.Remove(f); near.AddRange(newFaces);
            }
        }

        /// <summary>
        /// A copy of the body with its faces split along the outlines of the regions that were left
        /// out, each outline (and hole) imprinted by SplitLoop with a tag of its own; lines counts
        /// those that made a face. Null with the reasons where none did.
        /// </summary>
        static Body2 SplitLeftOut(Modeler modeler, SurfaceMapper mapper, Body2 body, IList<Face2> faces,
                                  List<ReliefRegion> left, out int lines, out string why)
        {
            lines = 0; why = null;
            var copy = (Body2)body.Copy2(false);
            // Every face of the copy is a group of its own; SplitLoop imprints on those near each outline.
            var groups = ((object[])copy.GetFaces() ?? new object[0]).Cast<Face2>()
                .Select(f => ((Surface)f.GetSurface(), new List<Face2> { f })).ToList();
            var failed = new List<string>();
            int tag = 0;
            foreach (var loop in left.SelectMany(r => new[] { r.Outer }.Concat(r.Holes)))
            {
                if (SplitLoop(modeler, mapper, copy, groups, Smooth(loop, true), ++tag, out string one) > 0) lines++;
                else failed.Add(one ?? "not split");
            }
            if (failed.Count > 0) why = failed.Count + " not split: " + string.Join("; ", failed.Distinct().Take(3));
            return lines > 0 ? copy : null;
        }
    }
}
