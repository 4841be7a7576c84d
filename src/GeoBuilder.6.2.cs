/*
 * Builds a border strip around a set of facets. StripOfFaces offsets each facet's sample grid to
 * both sides along smoothed surface normals and closes the rim with cross sheets. It then sews
 * those sheets into tool solids and subtracts them from a sheet copy of the faces, returning the
 * pieces with a note of counts and timings. Its behaviour is set by shared static fields, chiefly
 * StripReach, StripReachShare and StripOneBoolean. Every grid point must resolve to a frame in the
 * FrameCache, or no strip is returned. Alongside are six-value min/max box helpers, a failure log
 * with numbered entries in a size-rotated file, and the StripNet grid wrapper whose sides feed the
 * rim sheets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>
        /// Cut the facets' surrounding strips out of a sheet copy of the faces. Offset sheets are drawn
        /// on both sides of every net and across the rim sides, sewn into solids and subtracted from
        /// the copy. Null when a sheet cannot be drawn, the sheets do not sew into solids or a cut fails.
        /// </summary>
        private static List<Body2> StripOfFaces(Modeler modeler, IList<Face2> faces, List<StripNet> nets,
                                                 FrameCache frames, List<object> keep, bool named, out string note)
        {
            // the smallest step between neighbouring grid points, ignoring coincident ones
            double step = double.MaxValue;
            // Every net's grid is scanned in both index directions, so step is the shortest
            // non-coincident spacing over all nets; the reach d is derived from it just below.
            foreach (var net in nets)
            {
                for (int i = 0; i < net.NU; i++)
                    for (int j = 0; j < net.NV; j++)
                    {
                        if (i + 1 < net.NU)
                        {
                            double l = (net.Grid[i + 1, j] - net.Grid[i, j]).Length;
                            // Steps of 1e-3 or less count as coincident points and are skipped. If
                            // no step qualifies, step stays double.MaxValue, the share exceeds the
                            // upper clamp and d becomes 0.0003 (0.3 mm).
                            if (l > 1e-3 && l < step) step = l;
                        }
                        if (j + 1 < net.NV)
                        {
                            double l = (net.Grid[i, j + 1] - net.Grid[i, j]).Length;
                            if (l > 1e-3 && l < step) step = l;
                        }
                    }
            }
            // a fixed distance when set, else a share of the smallest step held inside 0.03-0.3 mm
            double d = StripReach > 0 ? StripReach
                     : Math.Max(0.00003, Math.Min(0.0003, StripReachShare * step * 0.001));

            // Worked example of d: with StripReach 0, a share of 0.2 and a smallest step of 0.5, d
            // = 0.2 × 0.5 × 0.001 = 0.0001, or 0.1 mm; a step of 5 gives 0.001, clamped to 0.0003.
            // The stopwatch is restarted at each phase boundary to time that phase for the final
            // note.
            var started = System.Diagnostics.Stopwatch.StartNew();
            var offsets = new List<Body2>();
            // Counts sheets that could not be drawn; any nonzero count abandons the strip before
            // sewing.
            int failed = 0;

            // the offset direction of each grid point, falling back to the frame's own normal
            var dir = new Dictionary<(long, long), Vec3>();
            // Points are looked up through frames.KeyOf, so points shared between nets share one
            // direction; a point with no smoothed entry uses its own frame's normal.
            Vec3 Along(Vec2 w, SurfaceFrame fr)
            {
                return dir.TryGetValue(frames.KeyOf(w), out var n) ? n : fr.Normal;
            }

            // the frames' normals, averaged twice over each point's grid neighbours
            foreach (var net in nets)
                for (int i = 0; i < net.NU; i++)
                    for (int j = 0; j < net.NV; j++)
                    {
                        var key = frames.KeyOf(net.Grid[i, j]);
                        // Only the first net to reach a key seeds it, and points without a frame
                        // get no entry, so their neighbours leave them out of the averages.
                        if (!dir.ContainsKey(key) && frames.Get(net.Grid[i, j]) is { } fr)
                            dir[key] = fr.Normal;
                    }
            for (int pass = 0; pass < 2; pass++)
            {
                // Each pass reads only the previous pass's dir and writes a fresh dictionary, so
                // the order in which points are visited does not change the pass's result.
                var smoothed = new Dictionary<(long, long), Vec3>(dir.Count);
                foreach (var net in nets)
                    for (int i = 0; i < net.NU; i++)
                        for (int j = 0; j < net.NV; j++)
                        {
                            var key = frames.KeyOf(net.Grid[i, j]);
                            if (!dir.TryGetValue(key, out var here)) continue;
                            // The sum is the point's own direction plus each of up to four in-grid
                            // neighbours that has one: a corner point sums at most three vectors,
                            // an interior point five.
                            Vec3 sum = here;
                            foreach (var (di, dj) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                            {
                                int a = i + di, c = j + dj;
                                if (a < 0 || c < 0 || a >= net.NU || c >= net.NV) continue;
                                if (dir.TryGetValue(frames.KeyOf(net.Grid[a, c]), out var n2)) sum += n2;
                            }
                            // A key that occurs in more than one net adds the sums from each, so a
                            // point on a shared seam averages over neighbours on both sides.
                            smoothed[key] = smoothed.TryGetValue(key, out var s) ? s + sum : sum;
                        }
                foreach (var key in smoothed.Keys.ToList())
                {
                    var v = smoothed[key];
                    // A sum that cancels to near zero keeps the previous direction instead of
                    // normalising a null vector.
                    smoothed[key] = v.Length > 1e-9 ? v.Normalized() : dir[key];
                }
                dir = smoothed;
            }

            // one offset sheet on each side of every net
            foreach (var net in nets)
            {
                // The +d and −d sheets enclose the faces between them along the smoothed
                // directions.
                foreach (var sign in new[] { d, -d })
                {
                    var pos = new double[net.NU, net.NV, 3];
                    bool drawn = true;
                    // The inner break only leaves the j loop; the drawn test in this condition is
                    // what stops the i loop once a frame is missing.
                    for (int i = 0; i < net.NU && drawn; i++)
                    {
                        for (int j = 0; j < net.NV; j++)
                        {
                            if (frames.Get(net.Grid[i, j]) is not { } fr) { drawn = false; break; }
                            var q = fr.Origin + Along(net.Grid[i, j], fr) * sign;
                            pos[i, j, 0] = q.X;
                            pos[i, j, 1] = q.Y;
                            pos[i, j, 2] = q.Z;
                        }
                    }
                    // Patch is called only when every grid point had a frame; a null from it
                    // counts as a failure just like a missing frame.
                    var sheet = drawn ? Patch(modeler, pos, keep) : null;
                    if (sheet == null) failed++; else offsets.Add(sheet);
                }
            }

            // and a sheet across each rim side, from one offset to the other
            var rim = StripRim(nets, frames);
            // Each rim entry pairs a net with a side index as numbered by StripNet.Side; that
            // side's points become the rows of a grid four samples across.
            foreach (var (net, side) in rim)
            {
                var grid = net.Side(side);
                var pos = new double[grid.Length, 4, 3];
                bool drawn = true;
                for (int i = 0; i < grid.Length && drawn; i++)
                {
                    if (frames.Get(grid[i]) is not { } fr) { drawn = false; break; }
                    for (int s = 0; s < 4; s++)
                    {
                        // The factor 1 − 2s/3 steps from +d to −d in thirds: for s = 0..3 it is 1,
                        // 1/3, −1/3 and −1, so with d = 0.1 mm the samples sit at 0.1, 0.033,
                        // −0.033 and −0.1 mm, and the outer rows meet the edges of the two net
                        // sheets.
                        var q = fr.Origin + Along(grid[i], fr) * (d * (1 - 2.0 * s / 3));
                        pos[i, s, 0] = q.X;
                        pos[i, s, 1] = q.Y;
                        pos[i, s, 2] = q.Z;
                    }
                }
                var sheet = drawn ? Patch(modeler, pos, keep) : null;
                if (sheet == null) failed++; else offsets.Add(sheet);
            }
            double buildTime = started.Elapsed.TotalSeconds;
            started.Restart();
            // Sheets attempted total offsets.Count + failed, so with 38 drawn and 2 refused the
            // note reads 2 of 40.
            if (failed > 0)
            {
                note = $"{failed} of the tool's {offsets.Count + failed} faces refused " +
                       $"(±{d * 1000:0.###} mm, smallest sample step {step:0.###} mm)";
                return null;
            }

            // sewn at increasing tolerances until every body that comes back is a solid
            {
                int sewError = 0;
                // Tolerances are in metres, 1 µm, 10 µm and then 0.1 mm; the first at which every
                // returned body is a solid is kept.
                double[] tolerances = { 0.000001, 0.00001, 0.0001 };
                var refused = new System.Text.StringBuilder();
                List<Body2> solids = null;
                foreach (var tolerance in tolerances)
                {
                    var bodies = modeler.CreateBodiesFromSheets2(offsets.ToArray(), 0, tolerance, ref sewError) as object[];
                    solids = bodies?.Cast<Body2>().ToList();
                    // A null or empty result also counts as a failure, because the Count > 0
                    // pattern rejects both.
                    if (solids is { Count: > 0 } && solids.All(x => x.GetType() == (int)swBodyType_e.swSolidBody))
                        break;
                    // On failure, the diagnostics cover the six bodies with most faces, each with
                    // its bounding box in mm and up to five free edges with their end points.
                    refused.Append($" [at {tolerance:0e0} m: error {sewError}, {solids?.Count ?? 0} bodies, " +
                               $"{solids?.Count(x => x.GetType() == (int)swBodyType_e.swSolidBody) ?? 0} solid: " +
                               string.Join(", ", (solids ?? new List<Body2>()).OrderByDescending(x => x.GetFaceCount()).Take(6)
                                     .Select(x =>
                                     {
                                         double[] bbox = (double[])x.GetBodyBox();
                                         var free = ((object[])x.GetEdges() ?? new object[0]).Cast<Edge>()
                                             .Where(e =>
                                             {
                                                 if (e.GetTwoAdjacentFaces2() is not object[] adjacent) return false;
                                                 // A free edge has exactly one non-null adjacent
                                                 // face; edges that return no adjacency array are
                                                 // left out.
                                                 return adjacent.Count(o => o != null) == 1;
                                             })
                                             .ToList();
                                         string ends = string.Join("; ", free.Take(5).Select(e =>
                                         {
                                             double[] a = (double[])((Vertex)e.GetStartVertex())?.GetPoint();
                                             double[] b = (double[])((Vertex)e.GetEndVertex())?.GetPoint();
                                             // An edge lacking a start or end vertex is reported
                                             // as closed.
                                             return a == null || b == null ? "closed"
                                                : $"({a[0] * 1000:0.##}, {a[1] * 1000:0.##}, {a[2] * 1000:0.##}) → " +
                                                  $"({b[0] * 1000:0.##}, {b[1] * 1000:0.##}, {b[2] * 1000:0.##})";
                                         }));
                                         return $"{x.GetFaceCount()} faces x {bbox[0] * 1000:0.#}..{bbox[3] * 1000:0.#} " +
                                                $"y {bbox[1] * 1000:0.#}..{bbox[4] * 1000:0.#} " +
                                                $"z {bbox[2] * 1000:0.#}..{bbox[5] * 1000:0.#}, " +
                                                $"{free.Count} free edge(s): {ends}";
                                     })) + "]");
                    // Reset so that if every tolerance fails, solids is null after the loop and
                    // the method returns null.
                    solids = null;
                }
                double patchTime = started.Elapsed.TotalSeconds;
                started.Restart();
                if (solids == null)
                {
                    note = $"the tool ({offsets.Count} faces, {rim.Count} rim sides) did not sew into " +
                        "solids:" + refused;
                    return null;
                }
                // A non-empty refusal log here means an earlier tolerance failed and a looser one
                // succeeded.
                if (refused.Length > 0)
                    Log.Info("Geo", "border strip: the tool sewn at a looser tolerance -" + refused);
                // The summed Check2 results of the tool solids go into the note as the tool's
                // fault count; they do not stop the cut.
                int edges = solids.Sum(b => b.Check2());
                int sewn = solids.Count;
                double sewTime = started.Elapsed.TotalSeconds;
                started.Restart();

                // the strip is cut out of a sheet copy of the faces
                var copy = (Body2)modeler.CreateSheetFromFaces(faces.ToArray());
                // A null copy ends the method with a note, even though the tool solids are already
                // sewn.
                if (copy == null)
                {
                    note = "SOLIDWORKS could not copy the faces";
                    return null;
                }
                if (named)
                {
                    // each copied face carries the ordinal of the face it matches by area and box
                    var copied = faces.Select(f => (f.GetArea(), (double[])f.GetBox())).ToList();
                    // Matching is greedy. Each copied face takes the closest original not yet
                    // taken, so an original labels at most one copied face, and a copied face with
                    // no candidate left gets no label.
                    var taken = new HashSet<int>();
                    foreach (var f in (object[])copy.GetFaces() ?? new object[0])
                    {
                        double area = ((Face2)f).GetArea();
                        double[] box = (double[])((Face2)f).GetBox();
                        int who = -1;
                        double spread = double.MaxValue;
                        for (int k = 0; k < copied.Count; k++)
                        {
                            // The area band is 0.1% of the copied face's area, floored at 1e-12 so
                            // that a zero area still gets a band. For area 100, originals from
                            // 99.9 to 100.1 qualify.
                            if (taken.Contains(k) || Math.Abs(copied[k].Item1 - area) > 0.001 * Math.Max(area, 1e-12))
                                continue;
                            double s = 0;
                            // The spread sums the absolute differences over all six box values;
                            // the lowest wins, and a tie keeps the earlier original.
                            for (int c = 0; c < 6; c++) s += Math.Abs(copied[k].Item2[c] - box[c]);
                            if (s < spread) { spread = s; who = k; }
                        }
                        if (who < 0) continue;
                        taken.Add(who);
                        ((Face2)f).SetFaceId(StripLabel + who);
                    }
                }
                double copyTime = started.Elapsed.TotalSeconds;
                started.Restart();

                var pieces = new List<Body2> { copy };
                string joinBoolean = "";
                // A single boolean is tried only with two or more tool solids and StripOneBoolean
                // set; a single solid goes straight to the loop below.
                if (solids.Count > 1 && StripOneBoolean)
                {
                    // all tool solids subtracted in one boolean; one by one when that brings nothing back
                    object outcome = null;
                    int boolError = 0;
                    try
                    {
                        // Both the sheet and the tools are passed as copies, so copy and solids
                        // stay as they were for the one-by-one fallback.
                        outcome = ((Body2)copy.Copy2(false)).MatchedBoolean4((int)swBodyOperationType_e.SWBODYCUT,
                            solids.Select(b => (Body2)b.Copy2(false)).ToArray(), 0, null, null, 0, ref boolError);
                    } catch (Exception e)
                    {
                        joinBoolean = $" (in one boolean: {e.Message} - one by one)";
                    }
                    // Success needs at least one body back; solids is then emptied so the loop
                    // below does nothing and pieces holds the result.
                    if (outcome is object[] pa && pa.OfType<Body2>().ToList() is { Count: > 0 } result)
                    {
                        pieces = result;
                        solids = new List<Body2>();
                        joinBoolean = " (one boolean)";
                    }
                    else if (joinBoolean.Length == 0)
                        joinBoolean = $" (in one boolean: nothing came back, error {boolError} - one by one)";
                }
                // Each tool solid is cut from every current piece in turn. One cut may split a
                // piece into several, so pieces can grow between solids.
                foreach (var solid in solids)
                {
                    var next = new List<Body2>();
                    foreach (var piece in pieces)
                    {
                        var cut = ((Body2)piece.Copy2(false)).Operations2(
                            (int)swBodyOperationType_e.SWBODYCUT,
                            (Body2)solid.Copy2(false), out int error) as object[];
                        if (cut == null)
                        {
                            // A null result with error 0 drops that piece; any other error
                            // abandons the strip.
                            if (error == 0) continue;
                            note = $"the cut failed (error {error})";
                            return null;
                        }
                        next.AddRange(cut.Cast<Body2>());
                    }
                    pieces = next;
                }
                double cutTime = started.Elapsed.TotalSeconds;
                started.Restart();
                // The summed Check2 results of the finished pieces are the strip's fault count in
                // the note.
                int faults = pieces.Sum(b => b.Check2());

                note = $"{rim.Count} rim sides, a tool of {offsets.Count} faces ±{d * 1000:0.###} mm " +
                       $"(smallest sample step {step:0.###} mm) in {sewn} solid(s){joinBoolean} " +
                       $"({edges} fault(s)) -> {pieces.Count} piece(s) of {pieces.Sum(b => b.GetFaceCount())} face(s), " +
                       $"{faults} fault(s)";
                // Timings follow phase order; started was restarted after the cut, so the last
                // figure covers only the strip check.
                note += $"; tool faces {buildTime:0.00} s, sewn {patchTime:0.00} s, " +
                        $"checked {sewTime:0.00} s, faces copied {copyTime:0.00} s, cut {cutTime:0.00} s, " +
                        $"strip checked {started.Elapsed.TotalSeconds:0.00} s";
                return pieces;
            }
        }

        public static bool TrimCut = true;

        private static readonly List<(ulong Key, int TileX, int TileY, PlanarCells.Result Result)> FlatCells = new();

        internal static readonly double[] PatchTimes = new double[3];

        internal static readonly List<double> PatchPerThousand = new();

        internal static readonly int[] SketchTrimStats = new int[3];

        internal static bool SketchHermite = true;

        // how far the strips' sheets are offset: a fixed distance when set, else a share of the grid step
        internal static double StripReach = 0;

        /// <summary>
        /// Used only when StripReach is 0: d = share × smallest step × 0.001, clamped to
        /// 0.00003–0.0003, so 0.2 on a 1 mm step gives 0.0002 (0.2 mm).
        /// </summary>
        internal static double StripReachShare = 0.2;

        /// <summary>
        /// When set and the tool sews into several solids, StripOfFaces first tries one boolean
        /// against all of them.
        /// </summary>
        internal static bool StripOneBoolean = true;

        /// <summary>
        /// Sums edge counts over all bodies; an empty list gives 0.
        /// </summary>
        internal static int EdgeCount(List<Body2> bodies)
        {
            return bodies.Sum(b => b.GetEdgeCount());
        }

        // the centre of a box along one axis
        internal static double BoxCenter(double[] box, int axis)
        {
            // Minima sit at indices 0–2 and maxima at 3–5, so axis must be 0, 1 or 2; for box (0,
            // 0, 0, 2, 4, 6) and axis 1 the centre is 2.
            return (box[axis] + box[axis + 3]) / 2;
        }

        internal static double BoxDiagonal(double[] box)
        {
            // Length of the max-minus-min vector: box (0, 0, 0, 3, 4, 0) gives 5.
            return Math.Sqrt(Math.Pow(box[3] - box[0], 2) + Math.Pow(box[4] - box[1], 2) + Math.Pow(box[5] - box[2], 2));
        }

        // whether the inner box lies inside the outer one, within 0.02 mm
        internal static bool BoxContains(double[] outer, double[] inner)
        {
            // Each inner minimum may undercut, and each inner maximum overshoot, the outer box by
            // 2e-05, so an inner box reaching 0.01 mm past an outer face still counts as inside.
            return inner[0] >= outer[0] - 2e-05 && inner[1] >= outer[1] - 2e-05 && inner[2] >= outer[2] - 2e-05
                && inner[3] <= outer[3] + 2e-05 && inner[4] <= outer[4] + 2e-05 && inner[5] <= outer[5] + 2e-05;
        }

        /// <summary>
        /// Writes go to geo-errors.log, and every file error is swallowed so that logging never
        /// throws to the caller.
        /// </summary>
        private static class FailureLog
        {
            private static void Rotate()
            {
                try
                {
                    var info = new FileInfo(Path);
                    // Files under 2097152 bytes (2 MiB) are left alone; a larger one replaces any
                    // earlier .old.log, so at most one old file is kept.
                    if (!info.Exists || info.Length < 2097152L)
                        return;
                    string old = System.IO.Path.ChangeExtension(Path, ".old.log");
                    File.Delete(old);
                    File.Move(Path, old);
                }
                catch (Exception)
                {
                }
            }

            public static void Add(string message, int count)
            {
                // Entries numbered above 20 are dropped. The size check runs only at count 1 or
                // below, so a sequence counted from 1 rotates at most once.
                if (count > 20)
                    return;
                if (count <= 1)
                    Rotate();
                try
                {
                    File.AppendAllLines(Path, new[] { string.Format("{0:yyyy-MM-dd HH:mm:ss} #{1}: {2}", DateTime.Now, count, message) });
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Logs one facet failure. When q is null it logs the point that could not be placed;
            /// otherwise it logs the sample grid with its step statistics and every sample point.
            /// </summary>
            public static void Add(GeoFacet f, double[,,] q, int count, Vec2? unplaced, string mask = null)
            {
                if (count > 20)
                    return;
                if (count <= 1)
                    Rotate();
                try
                {
                    // Without a grid, the entry gives the cell centre and the unplaced point; a
                    // null unplaced formats as empty coordinates.
                    if (q == null)
                    {
                        File.AppendAllLines(Path, new[]
                        {
                            string.Format("{0:yyyy-MM-dd HH:mm:ss} facet #{1}: cell at ({2:0.##}, {3:0.##}) mm: ",
                                DateTime.Now, count, f.Tile.Cell.Center.X, f.Tile.Cell.Center.Y) +
                            string.Format("the point ({0:0.##}, {1:0.##}) mm could not be placed on the faces (no mappable point within 6.4 mm)",
                                unplaced?.X, unplaced?.Y)
                        });
                        return;
                    }

                    int nu = q.GetLength(0);
                    int nv = q.GetLength(1);
                    double longest = 0;
                    double shortest = double.MaxValue;
                    double sharpest = 1;
                    Vec3 At(int i, int j)
                    {
                        // q holds metres; At scales by 1000 so every logged length and point is in
                        // mm.
                        return new Vec3(q[i, j, 0], q[i, j, 1], q[i, j, 2]) * 1000;
                    }
                    for (int i = 0; i < nu; i++)
                    {
                        for (int j = 0; j < nv; j++)
                        {
                            // Steps are measured along the first index only; with nu below 2,
                            // shortest stays double.MaxValue.
                            if (i + 1 < nu)
                            {
                                double l = (At(i + 1, j) - At(i, j)).Length;
                                longest = Math.Max(longest, l);
                                shortest = Math.Min(shortest, l);
                            }
                            if (i + 2 < nu)
                            {
                                var a = At(i + 1, j) - At(i, j);
                                var b = At(i + 2, j) - At(i + 1, j);
                                // sharpest is the smallest cosine between consecutive steps along
                                // i: 1 for a straight row, 0 for a right-angle turn, −1 where the
                                // row doubles back. Zero-length steps are skipped.
                                if (a.Length > 1e-09 && b.Length > 1e-09)
                                    sharpest = Math.Min(sharpest, a.Dot(b) / (a.Length * b.Length));
                            }
                        }
                    }

                    var lines = new List<string>
                    {
                        string.Format("{0:yyyy-MM-dd HH:mm:ss} facet #{1}: cell at ({2:0.##}, {3:0.##}) mm, ",
                            DateTime.Now, count, f.Tile.Cell.Center.X, f.Tile.Cell.Center.Y) +
                        string.Format("{0}, corners ({1:0.##}, {2:0.##}) ({3:0.##}, {4:0.##}) ({5:0.##}, {6:0.##}) ({7:0.##}, {8:0.##}), ",
                            f.Top ? "top" : "side", f.P00.X, f.P00.Y, f.P10.X, f.P10.Y, f.P11.X, f.P11.Y, f.P01.X, f.P01.Y) +
                        string.Format("height {0:0.###} mm", f.Tile.Height),
                        (mask != null ? "  off the faces (x = extended, per printed row): " + mask + Environment.NewLine : "") +
                        string.Format("  samples {0}×{1}: step along s {2:0.###} … {3:0.###} mm, sharpest turn cos {4:0.###} (−1 = folded back)",
                            nu, nv, shortest, longest, sharpest)
                    };
                    // One printed row per j, listing all nu points in order of i.
                    for (int j = 0; j < nv; j++)
                    {
                        lines.Add("  " + string.Join("  ", Enumerable.Range(0, nu).Select(i =>
                        {
                            var p = At(i, j);
                            return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", p.X, p.Y, p.Z);
                        })));
                    }
                    File.AppendAllLines(Path, lines);
                }
                catch (Exception)
                {
                }
            }

            private static readonly string Path = System.IO.Path.Combine(AppPaths.Local, "geo-errors.log");
        }

        /// <summary>
        /// Holds one facet's 2D sample grid and a height per grid index; NU and NV give its extent,
        /// and Side and SideHeight walk its edges.
        /// </summary>
        private sealed class StripNet
        {
            public GeoFacet Facet;
            public Vec2[,] Grid;
            public Func<int, int, double> Height;

            public int NU => Grid.GetLength(0);

            public int NV => Grid.GetLength(1);

            // the grid points along one side: 0 is v = 0, 1 is u = last, 2 is v = last, else u = 0
            public Vec2[] Side(int side)
            {
                // Sides 0 and 2 run along u with NU points, and sides 1 and 3 along v with NV
                // points. Any value other than 0, 1 or 2 behaves as side 3 in both count and
                // points.
                int count = side % 2 == 0 ? NU : NV;
                var points = new Vec2[count];
                // Every side lists its points in rising index order, so sides 0 and 2 run
                // parallel, as do 1 and 3, rather than round the grid.
                for (int k = 0; k < count; k++)
                {
                    switch (side)
                    {
                        case 0:
                            points[k] = Grid[k, 0];
                            break;
                        case 1:
                            points[k] = Grid[NU - 1, k];
                            break;
                        case 2:
                            points[k] = Grid[k, NV - 1];
                            break;
                        default:
                            points[k] = Grid[0, k];
                            break;
                    }
                }
                return points;
            }

            public double SideHeight(int side, int k)
            {
                // Uses the same side numbering as Side, so SideHeight(side, k) is the height at
                // Side(side)[k].
                switch (side)
                {
                    case 0:
                        return Height(k, 0);
                    case 1:
                        return Height(NU - 1, k);
                    case 2:
                        return Height(k, NV - 1);
                    default:
                        return Height(0, k);
                }
            }
        }

        internal sealed partial class FrameCache
        {
            /// <summary>
            /// Readonly, so assigned only at construction.
            /// </summary>
            private readonly SurfaceMapper _mapper;
            private readonly FaceOutline _outline;
            public Vec2 LastUnplaced;
            public int Requests;
            public int Points;
            public int ExtendedPoints;
            public int FrameCalls;
            public double GridStep;
        }
    }
}
