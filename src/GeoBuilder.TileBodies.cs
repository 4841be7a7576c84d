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
        bool Bounded(int c, int n) => c == 0 || c == n - 1;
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

        // a side that is not bounded gets an extra row of grid points beyond it; each side is
        // judged by its own grid row: u = 0, u = Nu − 1, v = 0 and v = Nv − 1
        int lo = !Bounded(0, tf.Nu) ? 1 : 0, hi = !Bounded(tf.Nu - 1, tf.Nu) ? 1 : 0, lv = !Bounded(0, tf.Nv) ? 1 : 0, hv = !Bounded(tf.Nv - 1, tf.Nv) ? 1 : 0;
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
                why = $"SOLIDWORKS could not trim hole {k}"; maxHeight = maxH; return null;
            }
            // Thickening by EdgeBase in both directions gives a thin cutter that straddles the
            // patch.
            var plug = modeler.ThickenSheet(face, tol, (int)swThickenDirection_e.swThickenDirection_Both);
            if (plug == null)
            {
                why = $"SOLIDWORKS could not thicken hole {k} into a cutter"; maxHeight = maxH; return null;
            }
            // Each piece is cut by a fresh copy of the cutter, so the cutter can be used for every
            // piece; a cut may split a piece into several.
            result = result.SelectMany(p => p.Operations2(
                (int)swBodyOperationType_e.SWBODYCUT, (Body2)plug.Copy2(false), out _) is object[] c
                    ? c.Cast<Body2>() : new[] { p }).ToList();
        }
        maxHeight = maxH;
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

    /// <summary>One way to trim a patch by a loop: the loop's placed points, edge by edge, and the
    /// surface they trim.</summary>
    sealed class Sketch
    {
        public Surface Surface;
        public List<double[]> Edges = new List<double[]>();
        public (Surface Surface, List<double[]> Edges) SketchPoints() => (Surface, Edges);
    }

    /// <summary>
    /// A tile loop placed on the faces as the ways to trim the patch of control net cp by it: its
    /// edges as they are, then the loop as one run of points. Empty when a point cannot be placed
    /// or the surface cannot be made; every placed point also goes to trimPts.
    /// </summary>
    static List<Sketch> OutlineSketches(Modeler modeler, double[,,] cp, TileLoop loop, bool reversed,
        Func<Vec3, Vec3?> place, List<Vec3> trimPts)
    {
        var sketches = new List<Sketch>();
        var edges = new List<double[]>();
        foreach (var e in reversed ? loop.Edges.AsEnumerable().Reverse() : loop.Edges)
        {
            var pts = new List<double>();
            for (int k = 0; k < e.Count; k++)
            {
                if (place(e[reversed ? e.Count - 1 - k : k]) is not Vec3 at) return sketches;
                trimPts.Add(at);
                pts.AddRange(new[] { at.X, at.Y, at.Z });
            }
            if (pts.Count >= 6) edges.Add(pts.ToArray());
        }
        if (edges.Count == 0 || DisplaceWriter.Create(modeler, cp) is not Surface surf) return sketches;
        sketches.Add(new Sketch { Surface = surf, Edges = edges });
        // Each edge after the first starts where the one before ended, so its first point is
        // dropped from the run.
        sketches.Add(new Sketch { Surface = surf, Edges = new List<double[]> { edges.SelectMany((x, i) => i == 0 ? x : x.Skip(3)).ToArray() } });
        return sketches;
    }

    /// <summary>The surface trimmed by curves through the points, at 10 µm and then at 0.1 mm;
    /// null when a curve or the trim is refused.</summary>
    static Body2? TrimBody(Modeler modeler, (Surface Surface, List<double[]> Edges) sketch)
    {
        var curves = sketch.Edges.Select(e => CurveThrough(modeler, e)).ToArray();
        if (curves.Any(c => c == null)) return null;
        foreach (double gap in new[] { 1e-5, 1e-4 })
            if (sketch.Surface.CreateTrimmedSheet5(curves, false, gap) is Body2 body) return body;
        return null;
    }

    /// <summary>The bodies among these that SOLIDWORKS' check finds faults in; the time it takes
    /// is added to the result's check time.</summary>
    static List<Body2> FaultyOnes(IEnumerable<Body2> bodies, GeoResult result)
    {
        var sw = Stopwatch.StartNew();
        var faulty = bodies.Where(b => b.Check2() > 0).ToList();
        result.CheckSeconds += sw.Elapsed.TotalSeconds;
        return faulty;
    }

    /// <summary>The sheets whose faces the faulty bodies' checks name: those of the same box as a
    /// faulty face.</summary>
    static List<Body2> Culprits(List<Body2> faulty, List<Body2> sheets)
    {
        var boxes = new List<double[]>();
        foreach (var body in faulty)
            if (body.Check3 is FaultEntity fault)
                for (int k = 0; k < fault.Count; k++)
                    if (fault.get_Entity2(k) is Face2 face) boxes.Add((double[])face.GetBox());
        return sheets.Where(sheet => (double[])sheet.GetBodyBox() is double[] box
            && boxes.Any(b => BoxWithin(b, box) && BoxWithin(box, b))).ToList();
    }

    /// <summary>
    /// A sketch quad's patch: the grid placed on the faces and raised by the sketch's height,
    /// fitted with the slopes across its sides (SketchHermite) where that net does not blow up,
    /// else the plain patch through the grid.
    /// </summary>
    static Body2 SketchQuad(Modeler modeler, GeoLayout layout, CreaseQuad quad, FrameCache frames,
        GeoSettings s, ref double maxHeight, List<object> keep, out string why)
    {
        why = null;
        double peak = 0;
        Vec3? SketchStem(Vec2 m)
        {
            if (frames.Get(m) is not SurfaceFrame fr) return null;
            double h = layout.SketchHeight(quad.Piece, m, s);
            peak = Math.Max(peak, Math.Abs(h));
            return fr.Origin + fr.Normal * (h / 1000);
        }
        Body2 SketchPlane(out string planeWhy)
        {
            int nu = quad.Grid.GetLength(0), nv = quad.Grid.GetLength(1);
            var q = new double[nu, nv, 3];
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    if (SketchStem(quad.Grid[i, j]) is not Vec3 p) { planeWhy = "a point could not be placed on the faces"; return null; }
                    q[i, j, 0] = p.X; q[i, j, 1] = p.Y; q[i, j, 2] = p.Z;
                }
            var plane = Patch(modeler, q, keep);
            planeWhy = plane == null ? "SOLIDWORKS refused the patch" : null;
            return plane;
        }
        double[,,] controls = null;
        if (!SketchHermite)
        {
            var plain = SketchPlane(out why); maxHeight = Math.Max(maxHeight, peak);
            return plain;
        }
        controls = CreaseQuads.FitPatch(quad.Grid, SketchStem, 0.005);
        maxHeight = Math.Max(maxHeight, peak);
        if (controls == null) { why = "a point could not be placed on the faces"; return null; }
        // Use the slope fit only when its control net isn't blown up relative to the grid,
        // else fall back to the plain patch.
        string blew = BlownUp(controls, quad.Grid);
        Body2 body = null;
        if (blew == null)
        {
            var surf = DisplaceWriter.Create(modeler, controls);
            if (surf != null) { keep.Add(surf); body = modeler.CreateSheetFromSurface(surf, new double[] { 0, 1, 0, 1 }) as Body2; }
        }
        if (body != null) return body;
        SketchPlainFits++;
        Body2 plain2 = SketchPlane(out string planeWhy); maxHeight = Math.Max(maxHeight, peak);
        // The slope fit is named as blown up, or if it was refused by the modeler its control
        // net is described.
        if (plain2 == null) why = planeWhy + "; the slope fit " + (blew ?? "was refused: " + PatchReport(controls));
        return plain2;
    }

    // A control-net step beyond four times the grid's longest step, plus 1, means the fit reached too far.
    static string BlownUp(double[,,] cp, Vec2[,] g)
    {
        double steps = 0;                       // the grid's own longest step
        for (int j = 0; j < g.GetLength(0); j++) for (int k = 0; k < g.GetLength(1); k++)
            { if (j > 0) steps = Math.Max(steps, (g[j, k] - g[j - 1, k]).Length); if (k > 0) steps = Math.Max(steps, (g[j, k] - g[j, k - 1]).Length); }
        double run = 0; int nu = cp.GetLength(0), nv = cp.GetLength(1);
        for (int j = 0; j < nu; j++) for (int k = 0; k < nv; k++)
            for (int a = 0; a < 2; a++)
            {
                int j1 = j + (a == 0 ? 1 : 0), k1 = k + (a == 1 ? 1 : 0);
                if (j1 >= nu || k1 >= nv) continue;
                double dx = cp[j1, k1, 0] - cp[j, k, 0], dy = cp[j1, k1, 1] - cp[j, k, 1], dz = cp[j1, k1, 2] - cp[j, k, 2];
                run = Math.Max(run, Math.Sqrt(dx * dx + dy * dy + dz * dz) * 1000);
            }
        // Both sides are in mm. With grid steps up to 2 mm, a control net step over 9 mm
        // counts as blown up.
        return run > 4 * steps + 1 ? $"blew up (a control net step of {run:0.#} mm for grid steps up to {steps:0.##} mm)" : null;
    }

    static string PatchReport(double[,,] cp)
    {
        int nu = cp.GetLength(0), nv = cp.GetLength(1);
        Vec3 P(int i, int j) => new Vec3(cp[i, j, 0], cp[i, j, 1], cp[i, j, 2]);
        string Dir(bool alongU)
        {
            int len = alongU ? nu : nv, across = alongU ? nv : nu;
            double worst = 0, shortest = double.MaxValue, longest = 0; int n = 0, wi = 0, wj = 0;
            for (int j = 0; j < across; j++) for (int k = 1; k + 1 < len; k++)
            {
                Vec3 a = alongU ? P(k - 1, j) : P(j, k - 1), b = alongU ? P(k, j) : P(j, k), c = alongU ? P(k + 1, j) : P(j, k + 1);
                Vec3 d1 = b - a, d2 = c - b;
                double l1 = d1.Length, l2 = d2.Length;
                shortest = Math.Min(shortest, l2); longest = Math.Max(longest, l2);
                // Zero-length steps are skipped, since their direction has no angle; a turn
                // over 90° counts as a reversal.
                if (l1 < 1e-12 || l2 < 1e-12) continue;
                double cos = (d1.X * d2.X + d1.Y * d2.Y + d1.Z * d2.Z) / (l1 * l2);
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, cos))) * 180 / Math.PI;
                if (angle > 90) n++;
                if (angle > worst) { worst = angle; wi = alongU ? k : j; wj = alongU ? j : k; }
            }
            return $"{(alongU ? "along" : "across")}: sharpest turn {worst:0.#}° at [{wi},{wj}], {n} reversal(s), steps {shortest * 1000:0.###}…{longest * 1000:0.###} mm";
        }
        return $"control net {nu} × {nv}, {Dir(true)}; {Dir(false)}";
    }

    // Sews sheets into bodies; the sheets themselves when sewing gives nothing.
    static List<Body2> Sew(Modeler modeler, Body2[] sheets, double tolerance = 1e-6)
    {
        int result = 0;
        var sewn = modeler.CreateBodiesFromSheets2(sheets, 1, tolerance, ref result) as object[];
        var bodies = sewn?.Cast<Body2>().ToList();
        // If sewing returns nothing, the input sheets are passed on unsewn, so callers always
        // get bodies back.
        return bodies == null || bodies.Count == 0 ? sheets.ToList() : bodies;
    }

    static List<Body2> SewClean(Modeler modeler, List<Body2> sheets, double tolerance, GeoResult result, HashSet<Body2> faulty, HashSet<Body2> leftOut)
    {
        var bodies = Sew(modeler, sheets.ToArray(), tolerance);
        var faults = FaultyOnes(bodies, result);
        if (faults.Count == 0) return bodies;
        SolidFaults?.Add($"block of {sheets.Count} sheets at {tolerance * 1e6:0.#} µm: {bodies.Count} bodies, faults: "
            + string.Join(" | ", faults.Select(Generator.FaultsAt)));
        // Re-sew without the facets that cross others (up to twice); if that clears the faults,
        // those facets are left out and recorded as gaps.
        var prev = faults;
        var all = new List<Body2>(sheets);
        var removed = new List<Body2>();
        // At most two removal rounds; each removes the facets found crossing in the faults of
        // the round before.
        for (int trial = 0; trial < 2; trial++)
        {
            var c = Culprits(prev, all);
            if (CrashTrail.On) CrashTrail.Mark($"  {prev.Count} sewn bod(ies) with faults; {c.Count} facet(s) crossing others tried without");
            if (c.Count == 0) break;
            foreach (var x in c) { all.Remove(x); removed.Add(x); }
            int r2 = 0;
            // If re-sewing gives nothing, the rounds stop and the first sewing is kept.
            if (!(modeler.CreateBodiesFromSheets2(all.ToArray(), 1, tolerance, ref r2) is object[] q2) || q2.Length == 0) break;
            var bodies2 = q2.Cast<Body2>().ToList();
            prev = FaultyOnes(bodies2, result);
            if (prev.Count == 0)
            {
                // Left-out facets are recorded only when the re-sew is fully clean; the centre
                // of each box is logged as a gap.
                foreach (var x in removed) { leftOut.Add(x); var box = (double[])x.GetBodyBox(); var at = new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2); result.GapsAt.Add(at);
                    string msg = $"facet left out after sewing: its face crosses another (Check2 faults), around ({at.X * 1e3:0.##}, {at.Y * 1e3:0.##}, {at.Z * 1e3:0.##}) mm"; FailureLog.Add(msg, ++result.Crossing); }
                return bodies2;
            }
        }
        if (CrashTrail.On) CrashTrail.Mark($"  still faults: the first sewing kept, {faults.Count} faulty bod(ies) apart");
        // When the faults stay, the first sewing is returned with its faulty bodies marked,
        // and no facet is left out.
        foreach (var x in faults) faulty.Add(x);
        result.FaultyApart += faults.Count;
        return bodies;
    }

    // Sews the bodies; null when sewing gives nothing or, if checked, any sewn body is faulty.
    static List<Body2> SewChecked(Modeler modeler, List<Body2> bodies, double tolerance, bool check, GeoResult result)
    {
        int n = 0;
        if (!(modeler.CreateBodiesFromSheets2(bodies.ToArray(), 1, tolerance, ref n) is object[] v) || v.Length == 0) return null;
        var done = v.Cast<Body2>().ToList();
        // With check off, any non-empty sewing is accepted as it is.
        if (!check || FaultyOnes(done, result).Count == 0) return done;
        return null;
    }

    /// <summary>
    /// A wall on one side of a sketch quad (sides 0: v = 0, 1: u = 1, 2: v = 1, 3: u = 0), from the
    /// faces up to the sketch's height there, interpolated through four rising sections. Null
    /// with no reason where the side has next to no height.
    /// </summary>
    static Body2? SketchWall(Modeler modeler, GeoLayout layout, CreaseQuad quad, int side, FrameCache frames,
        GeoSettings s, List<object> keep, out string? why)
    {
        why = null;
        Vec2[,] g = quad.Grid;
        int nu = g.GetLength(0), nv = g.GetLength(1), count = side % 2 == 0 ? nu : nv;
        Vec2 At(int i) => side == 0 ? g[i, 0] : side == 1 ? g[nu - 1, i] : side == 2 ? g[i, nv - 1] : g[0, i];
        var sect = new Vec3[count, 4];
        double rise = 0;
        for (int k = 0; k < count; k++)
        {
            if (frames.Get(At(k)) is not SurfaceFrame fr) { why = "a point could not be placed on the faces"; return null; }
            double h = layout.SketchHeight(quad.Piece, At(k), s);
            rise = Math.Max(rise, Math.Abs(h));
            for (int j = 0; j < 4; j++) sect[k, j] = fr.Origin + fr.Normal * (h * j / 3.0 / 1000);
        }
        if (rise < 0.01) return null;
        var surf = DisplaceWriter.Create(modeler, CreaseQuads.FitPoints(sect));
        if (surf == null) { why = "SOLIDWORKS refused the wall's surface"; return null; }
        keep.Add(surf);
        var wall = modeler.CreateSheetFromSurface(surf, new double[] { 0, 1, 0, 1 }) as Body2;
        if (wall == null) why = $"SOLIDWORKS refused the wall ({count} points along it, {rise:0.###} mm high)";
        return wall;
    }

    /// <summary>
    /// A sketch piece built whole: a patch over its box, placed on the faces and raised by the
    /// sketch's height, trimmed by the piece's boundary at 10 µm, at 0.1 mm, or with the boundary
    /// put onto the patch (SketchTrimStats counts which; SketchWorstMicron keeps how far off the
    /// patch the boundary came).
    /// </summary>
    static Body2? SketchPiece(Modeler modeler, GeoLayout layout, int piece, FrameCache frames, GeoSettings s,
        ref double maxHeight, List<object> keep, out string? why)
    {
        why = null;
        CreasePiece pc = layout.Network.Pieces[piece];
        double peak = maxHeight;
        Vec3? Place(Vec2 m)
        {
            if (frames.Get(m) is not SurfaceFrame fr) return null;
            double h = layout.SketchHeight(piece, m, s);
            peak = Math.Max(peak, Math.Abs(h));
            return fr.Origin + fr.Normal * (h / 1000);
        }
        const int n = 9;
        var grid = new double[n, n, 3];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
            {
                var m = new Vec2(pc.Min.X + (pc.Max.X - pc.Min.X) * i / (n - 1), pc.Min.Y + (pc.Max.Y - pc.Min.Y) * j / (n - 1));
                if (Place(m) is not Vec3 p) { why = "a point of its patch could not be placed on the faces"; maxHeight = peak; return null; }
                grid[i, j, 0] = p.X; grid[i, j, 1] = p.Y; grid[i, j, 2] = p.Z;
            }
        var boundary = new List<Vec3>();
        foreach (var m in pc.Polygon.Concat(new[] { pc.Polygon[0] }))
        {
            if (Place(m) is not Vec3 p) { why = "a point of its boundary could not be placed on the faces"; maxHeight = peak; return null; }
            boundary.Add(p);
        }
        maxHeight = peak;
        var surf = DisplaceWriter.Create(modeler, BsplineFit.Interpolate(grid));
        if (surf == null) { why = "SOLIDWORKS refused its patch"; return null; }
        keep.Add(surf);
        // How far the boundary lies off the patch, and the boundary put onto it.
        var onPatch = new List<Vec3>();
        foreach (var p in boundary)
        {
            var c = surf.GetClosestPointOn(p.X, p.Y, p.Z) as double[];
            var q = c != null && c.Length >= 3 ? new Vec3(c[0], c[1], c[2]) : p;
            SketchWorstMicron = Math.Max(SketchWorstMicron, (q - p).Length * 1e6);
            onPatch.Add(q);
        }
        for (int way = 0; way < 3; way++)
        {
            var pts = (way < 2 ? boundary : onPatch).SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();
            if (CurveThrough(modeler, pts) is not Curve curve) continue;
            keep.Add(curve);
            if (surf.CreateTrimmedSheet5(new[] { curve }, false, way == 1 ? 1e-4 : 1e-5) is Body2 body)
            {
                SketchTrimStats[way]++;
                return body;
            }
        }
        why = $"SOLIDWORKS could not trim its patch by its boundary (up to {SketchWorstMicron:0.#} µm off the patch)";
        return null;
    }
}
