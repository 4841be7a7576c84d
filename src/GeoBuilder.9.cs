/*
 * Turns a tile's faces and walls into SOLIDWORKS bodies and joins bodies into solids. CustomFace
 * maps each tile point through the cell, asks the frame cache for a place on the faces and lifts
 * it by the layout's height, then fits a patch through the grid, trims it by the outer loop and
 * cuts each hole out. CustomWall places four rising sections along an edge in the same way and
 * fits a wall sheet through them. SewShared drops walls that two cells share and sews the rest
 * into solids, and UniteTouching joins solids whose boxes touch. Failures return null with a
 * reason, which DescribeTileFace and TrimReport fill in, while Patch adds its timings to static
 * counters that PatchProfile reports and that nothing here resets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools;

/// <summary>
/// Builds the surfaces and solids of a tiled model: grid points are placed on the faces and
/// patches and walls are fitted through them.
/// </summary>
public static partial class GeoBuilder
{
    /// <summary>
    /// Returns the sewn solids, or null when neither tolerance makes every body a solid; how always
    /// records the attempt and, on null, ends in the open phrase " → each tile sewn and ".
    /// wallSide[i] gives the cell side that wall i of every cell stands on, or a negative value for
    /// a wall on no side, so every cell's wall list must follow the same order.
    /// </summary>
    static List<Body2>? SewShared(Modeler modeler,
        List<(GeoCustomCell cc, List<Body2> bw)> cells, int[] wallSide, FaceOutline outline,
        out string how)
    {
        // a wall whose surface the neighbour shares with it is left out
        var tile = cells[0].cc.Source;
        var cpCorners = GeoCustomTile.ReferenceCell(tile.Lattice, tile.CellSize);
        (long x, long y) Key(GeoCustomCell cc, int side)
        {
            // A side runs from its corner to the next one, and the modulo closes the last side
            // back to the first corner.
            var a = cpCorners[side];
            var b = cpCorners[(side + 1) % cpCorners.Length];
            // The key is the midpoint of the reference cell's side carried into place by this
            // cell's map, so two cells meeting along a side map that side to the same point.
            var m = cc.Map(new Vec3((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0));
            if (outline.Period > 0)
            {
                // a point at the period's end is wrapped to its start, so walls on the seam
                // key to the same place
                m = outline.Wrap(m);
                // With PeriodStart 0 and Period 360, a wrapped X of 359.9995 is past 359.999 and
                // becomes 0, matching the neighbour on the other side of the seam.
                if (m.X > outline.PeriodStart + outline.Period - 1e-3)
                    m = new Vec2(outline.PeriodStart, m.Y);
            }
            // Rounding to thousandths absorbs small mapping differences: (12.34567, 3.0004) keys
            // as (12346, 3000), and so does any point within half a thousandth of it.
            return ((long)Math.Round(m.X * 1000), (long)Math.Round(m.Y * 1000));
        }
        var shared = new Dictionary<(long, long), int>();
        foreach (var (cc, _) in cells)
            for (int side = 0; side < cpCorners.Length; side++)
            {
                var k = Key(cc, side);
                // Counts how many cell sides land on each key; a count of 2 or more means at least
                // two cells share that side.
                shared[k] = shared.TryGetValue(k, out var n) ? n + 1 : 1;
            }
        var sheets = new List<Body2>();
        int sharedOut = 0;
        // A wall on a shared side is dropped from every cell that has it, not just one, and a wall
        // with a negative side is always sewn.
        foreach (var (cc, bw) in cells)
            for (int i = 0; i < bw.Count; i++)
                if (wallSide[i] >= 0 && shared[Key(cc, wallSide[i])] >= 2) sharedOut++;
                else sheets.Add(bw[i]);
        // the whole set is sewn at once, first at 10 micrometres and then at 100. Each attempt
        // sews copies of the faces, and every attempt is told how it went: a box that will not
        // sew into a solid is the failure worth naming.
        how = $"{sharedOut:N0} shared wall(s) left out, {sheets.Count:N0} faces sewn at once";
        foreach (var tol in new[] { 1e-5, 1e-4 })
        {
            int status = 0;
            var body = modeler.CreateBodiesFromSheets2(sheets.Select(CopyLabelled).ToArray(),
                (int)swCreateBodiesFromSheetsOptions_e.swCreateBodiesFromSheetsOptions_none, tol,
                ref status) as object[];
            var made = body?.Cast<Body2>().ToList();
            // One open body fails the whole attempt, so the coarser tolerance is tried on the same
            // set of sheets.
            if (made is { Count: > 0 } && made.All(b => b.GetType() == (int)swBodyType_e.swSolidBody))
            {
                if (tol > 1e-5) how += " at 0.1 mm";
                return made;
            }
            // tol × 1000 is the tolerance in mm, so 1e-4 is reported as "at 0.1 mm".
            how += $"; at {tol * 1000:0.##} mm: {made?.Count ?? 0} bodies, {made?.Count(b => b.GetType() != (int)swBodyType_e.swSolidBody) ?? 0} not closed";
        }
        how += " → each tile sewn and ";
        return null;
    }

    /// <summary>The boundary of a tile's face, for diagnosing one that fails to knit.</summary>
    internal static string DescribeTileFace(TileFace tf)
    {
        // Collects every point of every edge in every loop, so the bounds cover the holes as well
        // as the outer loop.
        var pts = tf.Loops.SelectMany(l => l.Edges).SelectMany(e =>
            Enumerable.Range(0, e.Count).Select(k => e[k])).ToList();
        // A face with no edge points has no bounds to report.
        if (pts.Count == 0) return "no boundary";
        return $"z {pts.Min(p => p.Z):0.###}…{pts.Max(p => p.Z):0.###}, " +
               $"x {pts.Min(p => p.X):0.##}…{pts.Max(p => p.X):0.##}, " +
               $"y {pts.Min(p => p.Y):0.##}…{pts.Max(p => p.Y):0.##} mm, " +
               $"{tf.Loops.Count} loop(s), {tf.Loops.Sum(l => l.Edges.Count)} edges, " +
               $"grid {tf.Nu} × {tf.Nv}";
    }

    /// <summary>
    /// Unites overlapping or touching solids, by a divide and conquer whose every union is
    /// between two bodies of comparable size -- uniting one growing body into the rest one at
    /// a time is N-1 unions, each against the union so far.
    /// </summary>
    static List<Body2> UniteTouching(List<Body2> solids) =>
        Unite(solids.Select(b => (Body: b, Box: (double[])b.GetBodyBox())).ToList())
            .Select(r => r.Body).ToList();

    /// <summary>Unites a set of boxed bodies, recursing on a split along the axis their boxes
    /// spread widest over; bodies that cannot be united are carried on unchanged.</summary>
    static List<(Body2 Body, double[] Box)> Unite(List<(Body2 Body, double[] Box)> items)
    {
        // Three or fewer bodies are united one at a time into an empty list; recursion stops here.
        if (items.Count <= 3) return Merge(new(), items);
        // split along the axis over which the boxes spread widest
        int axis = Enumerable.Range(0, 3).OrderByDescending(a =>
            items.Max(i => BoxCenter(i.Box, a)) - items.Min(i => BoxCenter(i.Box, a))).First();
        // Bodies are ordered by their BoxCenter value on the widest axis and split by count: with
        // 7 bodies, mid is 3, so the halves hold 3 and 4.
        var sorted = items.OrderBy(i => BoxCenter(i.Box, axis)).ToList();
        int mid = sorted.Count / 2;
        var lo = Unite(sorted.Take(mid).ToList());
        var hi = Unite(sorted.Skip(mid).ToList());
        // Each body left from the upper half is tried against the bodies left from the lower half.
        return Merge(lo, hi);
    }

    /// <summary>Unites a small set one at a time.</summary>
    static List<(Body2 Body, double[] Box)> Merge(List<(Body2 Body, double[] Box)> into,
        List<(Body2 Body, double[] Box)> add)
    {
        // Boxes are laid out as minimum x, y, z then maximum x, y, z; two boxes are near when they
        // overlap, or come within 1e-6, on all three axes.
        bool Near(double[] m, double[] n) =>
            m[0] <= n[3] + 1e-6 && n[0] <= m[3] + 1e-6 && m[1] <= n[4] + 1e-6 &&
            n[1] <= m[4] + 1e-6 && m[2] <= n[5] + 1e-6 && n[2] <= m[5] + 1e-6;
        var result = new List<(Body2 Body, double[] Box)>(into);
        foreach (var (b, bb) in add)
        {
            // failed holds bodies whose union with cur did not yield exactly one body, so they are
            // skipped until cur changes.
            var cur = b; var curBox = bb; var failed = new HashSet<Body2>();
            bool again = true;
            while (again)
            {
                again = false;
                // Going backwards keeps the unvisited indices valid when RemoveAt drops an entry,
                // and a pass that unites anything starts a new pass, because the larger box may
                // now reach bodies it missed.
                for (int i = result.Count - 1; i >= 0; i--)
                {
                    if (failed.Contains(result[i].Body) || !Near(curBox, result[i].Box)) continue;
                    // The union runs on copies, so a failed union leaves cur and the listed body
                    // as they were.
                    var u = ((Body2)cur.Copy2(false)).Operations2((int)swBodyOperationType_e.SWBODYADD,
                        (Body2)result[i].Body.Copy2(false), out _) as object[];
                    // Returning two bodies, for example, means the pair did not join into one, and
                    // both stay separate.
                    if (u is not { Length: 1 }) { failed.Add(result[i].Body); continue; }
                    cur = (Body2)u[0];
                    curBox = (double[])cur.GetBodyBox();
                    result.RemoveAt(i);
                    again = true;
                    failed.Clear(); // the result changed, so failures need a fresh chance
                }
            }
            // cur ends as the union of everything it reached, or as the original body when nothing
            // joined it.
            result.Add((cur, curBox));
        }
        return result;
    }

    /// <summary>
    /// One tile's face, trimmed by its loops. <paramref name="outerLoop"/> and
    /// <paramref name="holes"/> override the tile's own loops.
    /// </summary>
    static List<Body2>? CustomFace(Modeler modeler, GeoLayout layout, GeoCustomCell cc,
        TileFace tf, FrameCache frames, GeoSettings s, FaceOutline outline,
        ref double maxHeight, List<object> keep, out string? why,
        TileLoop? outerLoop = null, IList<TileLoop>? holes = null)
    {
        why = null;
        const double tol = EdgeBase;
        // Without overrides, the first loop of the tile is the outer boundary and the remaining
        // loops are holes.
        outerLoop ??= tf.Loops[0];
        holes ??= tf.Loops.Skip(1).ToList();
        var maxH = maxHeight;
        bool Bounded(int c) => c == 0 || c == tf.Nu - 1;
        Vec3 GridPoint(int u, int v) => tf.At(u, v);
        // Returns null where the frame cache has no frame for the mapped point. Otherwise the
        // height h is divided by 1000 and applied along the tile's Lift, or else the frame normal,
        // so a height of 250 moves the point 0.25 units from the frame origin.
        Vec3? Place(Vec3 u)
        {
            var m = cc.Map(u);
            if (frames.Get(m) is not { } f) return null;
            double h = layout.Height(cc, u, m, s, outline);
            maxH = Math.Max(maxH, h);
            return f.Origin + (cc.Tile?.Lift ?? f.Normal) * (h / 1000);
        }

        // a side that is not bounded gets an extra row of grid points beyond it
        int lo = !Bounded(0) ? 1 : 0, hi = !Bounded(1) ? 1 : 0, lv = !Bounded(2) ? 1 : 0, hv = !Bounded(3) ? 1 : 0;
        // Each side that is not bounded adds one row of grid points, asked for at index −1 or Nu
        // (or Nv): with both u sides unbounded, Nu 5 gives 7 rows, placed at u −1 through 5.
        int nU = tf.Nu + lo + hi, nV = tf.Nv + lv + hv;
        var pts = new double[nU, nV, 3];
        for (int u = 0; u < nU; u++)
            for (int v = 0; v < nV; v++)
            {
                var at = Place(GridPoint(u - lo, v - lv));
                // maxHeight is written back before every return, so the running maximum includes
                // the points placed before a failure.
                if (at == null) { why = "a point could not be placed on the faces"; maxHeight = maxH; return null; }
                pts[u, v, 0] = at.Value.X; pts[u, v, 1] = at.Value.Y; pts[u, v, 2] = at.Value.Z;
            }
        // interpolate rather than approximate, so every grid point lies on the surface
        var cp = BsplineFit.Interpolate(pts);
        // The surface, and every sketch made below, is added to keep, which the caller holds.
        var surf = DisplaceWriter.Create(modeler, cp);
        if (surf == null) { why = "SOLIDWORKS could not create its surface"; maxHeight = maxH; return null; }
        keep.Add(surf);
        var trimPts = new List<Vec3>();
        List<Sketch> Outline(TileLoop loop, bool reversed) =>
            OutlineSketches(modeler, cp, loop, reversed, Place, trimPts);
        Body2? Trim(List<Sketch> ls)
        {
            // The first sketch of the loop whose points give a trimmed body is used, and every
            // sketch is kept either way.
            var b = ls.Select(l => TrimBody(modeler, l.SketchPoints())).FirstOrDefault(x => x != null);
            foreach (var l in ls) keep.Add(l);
            return b;
        }
        var outline0 = Trim(Outline(outerLoop, false));
        maxHeight = maxH;
        if (outline0 == null)
        {
            int nOff = 0;
            // Counts the grid points whose mapped position the frame cache marks as extended,
            // which the message reports as off the faces.
            for (int u = 0; u < tf.Nu; u++)
                for (int v = 0; v < tf.Nv; v++)
                    if (frames.IsExtended(cc.Map(tf.At(u, v)))) nOff++;
            why = "SOLIDWORKS could not trim it by its outer boundary" +
                  TrimReport(surf, outerLoop, Place) +
                  $"; {nOff} of {tf.Nu * tf.Nv} grid points off the faces";
            return null;
        }
        // each hole is trimmed as a face, thickened both ways into a cutter and cut from the
        // pieces so far; a piece the cut returns nothing for is kept as it was
        var result = new List<Body2> { outline0 };
        for (int k = 1; k <= holes.Count; k++)
        {
            // A hole is tried with its loop reversed first, and in its own direction if that
            // fails; if both fail, no pieces are returned at all.
            var face = Trim(Outline(holes[k - 1], true)) ?? Trim(Outline(holes[k - 1], false));
            if (face == null)
            {
                why = $"SOLIDWORKS could not trim hole {k}"; return null;
            }
            // Thickening by EdgeBase in both directions gives a thin cutter that straddles the
            // patch.
            var plug = modeler.ThickenSheet(face, tol, (int)swThickenDirection_e.swThickenDirection_Both);
            if (plug == null)
            {
                why = $"SOLIDWORKS could not thicken hole {k} into a cutter"; return null;
            }
            // Each piece is cut by a fresh copy of the cutter, so the cutter can be used for every
            // piece; a cut may split a piece into several.
            result = result.SelectMany(p => p.Operations2(
                (int)swBodyOperationType_e.SWBODYCUT, (Body2)plug.Copy2(false), out _) is object[] c
                    ? c.Cast<Body2>() : new[] { p }).ToList();
        }
        return result;
    }

    /// <summary>A tile's wall, down the column's profile: corners are placed and lifted at
    /// each section of the perimeter, and the surface is interpolated through the sections, so
    /// the wall meets the faces where the faces bend instead of being cut back to one point.</summary>
    static Body2? CustomWall(Modeler modeler, GeoLayout layout, GeoCustomCell cc,
        TileEdge edge, FrameCache frames, GeoSettings s, FaceOutline outline,
        List<object> keep, out string? why)
    {
        why = null;
        int n = edge.Count;
        // An edge with fewer than two points returns null with why left null, as the too-low walls
        // below do.
        if (n < 2) return null;
        var sect = new Vec3[n, 4];
        double bottomRise = 0;
        for (int k = 0; k < n; k++)
        {
            var at = edge[k];
            for (int j = 0; j < 4; j++)
            {
                // Sections are taken at 0, 1/3, 2/3 and the full Z of each edge point: a point
                // with Z 0.9 is placed at Z 0, 0.3, 0.6 and 0.9.
                var z = j == 3 ? at : new Vec3(at.X, at.Y, at.Z * j / 3);
                var m = cc.Map(z);
                if (frames.Get(m) is not { } f) { why = "a point could not be placed on the faces"; return null; }
                double h = layout.Height(cc, z, m, s, outline);
                // Only the heights at the full-Z section count toward bottomRise, which is
                // compared in the same units as h; LowWallOnEdge × 1000 puts that limit in those
                // units.
                if (j == 3) bottomRise = Math.Max(bottomRise, Math.Abs(h));
                sect[k, j] = f.Origin + (cc.Tile?.Lift ?? f.Normal) * (h / 1000);
            }
        }
        // a wall with next to no height has nothing to build
        if (bottomRise < 0.01) return null;
        // a low wall on an edge that is cut across without a margin is left out
        if (s.CutAcrossOnEdge && bottomRise < LowWallOnEdge * 1000 && s.CutMargin <= 1e-9)
            return null;
        if (n < 4)
        {
            // fewer than four sections are resampled to four along the edge
            var up = new Vec3[4, 4];
            for (int t = 0; t < 4; t++)
                for (int j = 0; j < 4; j++)
                {
                    // For three sections, t 0 to 3 gives f 0, 0.667, 1.333, 2, a 0, 0, 1, 1 and q
                    // 0, 0.667, 0.333, 1, so the first and last sections are kept exactly and the
                    // middle two are blends.
                    double f = t / 3.0 * (n - 1);
                    int a = Math.Min(n - 2, (int)Math.Floor(f));
                    double q = f - a;
                    up[t, j] = sect[a, j] + (sect[a + 1, j] - sect[a, j]) * q;
                }
            sect = up;
        }
        var surf = DisplaceWriter.Create(modeler, CreaseQuads.FitPoints(sect));
        if (surf == null) { why = "SOLIDWORKS refused the wall's surface"; return null; }
        keep.Add(surf);
        // The sheet covers the whole parameter square of the surface, 0 to 1 in u and in v.
        var bw = modeler.CreateSheetFromSurface(surf, new double[] { 0, 1, 0, 1 }) as Body2;
        if (bw == null)
            why = $"SOLIDWORKS refused the wall ({n} points along it, {bottomRise:0.###} mm high)";
        return bw;
    }

    /// <summary>
    /// For a face the trim failed on: how far the loop's placed points lie from the patch,
    /// and from which spans -- the SOLIDWORKS message says only that the sketch does not
    /// fit, and the worst point is where to look.
    /// </summary>
    static string TrimReport(Surface surf, TileLoop loop, Func<Vec3, Vec3?> place)
    {
        // Any exception while measuring becomes part of the report instead of stopping the
        // caller's message.
        try
        {
            var par = surf.Parameterization2();
            double worst = 0; int measured = 0, offSurface = 0; double offMax = 0;
            string at = "";
            foreach (var e in loop.Edges)
                for (int k = 0; k < e.Count; k++)
                    if (place(e[k]) is Vec3 p
                        && surf.GetClosestPointOn(p.X, p.Y, p.Z) is double[] r && r.Length >= 3)
                    {
                        // Coordinates are in metres, so the distance × 1e6 is in µm; the worst one
                        // found is reported together with its tile point, placed point and nearest
                        // point in mm.
                        double d = Math.Sqrt((r[0] - p.X) * (r[0] - p.X) + (r[1] - p.Y) * (r[1] - p.Y) +
                                             (r[2] - p.Z) * (r[2] - p.Z)) * 1e6;
                        measured++;
                        if (d > worst)
                        {
                            worst = d;
                            at = $"tile ({e[k].X:0.###}, {e[k].Y:0.###}, {e[k].Z:0.###}) → " +
                                 $"({p.X * 1000:0.###}, {p.Y * 1000:0.###}, {p.Z * 1000:0.###}) mm, " +
                                 $"nearest ({r[0] * 1000:0.###}, {r[1] * 1000:0.###}, {r[2] * 1000:0.###})";
                        }
                        // GetClosestPointOn returns the parameters on the surface too: a point
                        // whose parameter is clamped against the patch's edge is off that edge,
                        // and counts against the trim
                        if (r.Length >= 5)
                        {
                            // The margin is a millionth of each parameter range, so a parameter
                            // within it of the patch's edge counts as clamped.
                            double us = 1e-6 * (par.UMax - par.UMin), vs = 1e-6 * (par.VMax - par.VMin);
                            if (r[3] <= par.UMin + us || r[3] >= par.UMax - us ||
                                r[4] <= par.VMin + vs || r[4] >= par.VMax - vs)
                            {
                                offSurface++;
                                offMax = Math.Max(offMax, d);
                            }
                        }
                    }
            // The text opens with a space and a parenthesis because it is appended to the reason
            // for the failed trim.
            return $" (loop points {measured}: up to {worst:0.#} µm from the patch at {at}; " +
                   $"{offSurface} with their nearest point on the patch's edge, up to {offMax:0.#} µm)";
        }
        catch (Exception x) { return $" (no report: {x.Message})"; }
    }

    /// <summary>B-spline curve through points, parameterised by chord length.</summary>
    internal static Curve? CurveThrough(Modeler modeler, double[] pts)
    {
        // The control points come back as a flat x, y, z array, so their count is its length over
        // 3.
        var cpts = BsplineFit.InterpolateCurveChord(pts, out var knots);
        int n = cpts.Length / 3;
        int degree = Math.Min(4, n);
        int[] meta = { 3, degree, n, 0 };  // dimension, order, count, periodicity
        var dblMeta = new double[2];
        // Each double carries the bytes of two consecutive ints from meta, the first pair in
        // dblMeta[0] and the second in dblMeta[1].
        for (int i = 0; i < 2; i++) dblMeta[i] = BitConverter.ToDouble(BitConverter.GetBytes(meta[2 * i])
            .Concat(BitConverter.GetBytes(meta[2 * i + 1])).ToArray(), 0);
        // With fewer than four points, BsplineFit's standard knots replace the chord-length knots
        // from the fit.
        return modeler.CreateBsplineCurve(dblMeta, n < 4 ? BsplineFit.Knots(n, degree - 1) : knots, cpts) as Curve;
    }

    /// <summary>B-spline curve on the given points as its control points, with
    /// BsplineFit's standard knots.</summary>
    internal static Curve? Curve3(Modeler modeler, double[] pts)
    {
        // The points themselves are used as control points, so the curve passes through only as
        // BsplineFit's knots allow.
        int n = pts.Length / 3;
        int degree = Math.Min(4, n);
        int[] meta = { 3, degree, n, 0 };  // dimension, order, count, periodicity
        var dblMeta = new double[2];
        for (int i = 0; i < 2; i++) dblMeta[i] = BitConverter.ToDouble(BitConverter.GetBytes(meta[2 * i])
            .Concat(BitConverter.GetBytes(meta[2 * i + 1])).ToArray(), 0);
        return modeler.CreateBsplineCurve(dblMeta, BsplineFit.Knots(n, degree - 1), pts) as Curve;
    }

    /// <summary>A sheet through a grid of points, with the time of each step counted.</summary>
    static Body2? Patch(Modeler modeler, double[,,] q, List<object> keep)
    {
        var sw = Stopwatch.StartNew();
        // interpolate, so the grid points lie on the surface
        var cp = BsplineFit.Interpolate(q);
        // PatchTimes holds the fit, surface and sheet times in slots 0, 1 and 2, added up over
        // every call.
        PatchTimes[0] += sw.Elapsed.TotalSeconds; sw.Restart();
        var surf = DisplaceWriter.Create(modeler, cp);
        PatchTimes[1] += sw.Elapsed.TotalSeconds; sw.Restart();
        // A failed surface returns before PatchCount is advanced, so only patches that reach the
        // sheet step are counted.
        if (surf == null) return null;
        keep.Add(surf);
        var body = modeler.CreateSheetFromSurface(surf, new double[] { 0, 1, 0, 1 }) as Body2;
        double built = sw.Elapsed.TotalSeconds;
        PatchTimes[2] += built;
        // Each sheet time goes into the bucket for its run of SewBlock patches: if SewBlock is
        // 1,000, the patch counted as 2500 lands in bucket 2.
        int b = PatchCount++ / SewBlock;
        while (PatchPerThousand.Count <= b) PatchPerThousand.Add(0);
        PatchPerThousand[b] += built;
        return body;
    }

    /// <summary>
    /// The per-bucket breakdown is shown only when the patches filled more than one bucket.
    /// </summary>
    static string PatchProfile() =>
        $"patches: fit {PatchTimes[0]:0.0} s, surface {PatchTimes[1]:0.0} s, sheet {PatchTimes[2]:0.0} s" +
        (PatchPerThousand.Count > 1
            ? " (sheets per 1,000: " + string.Join(" / ", PatchPerThousand.Select(x => x.ToString("0.0"))) + " s)" : "");
}
