/*
 * Unites solid bodies, builds trimmed B-spline patches and curves, and sews sheet bodies, adding
 * text reports that explain why a patch or sewing failed. Unite splits a list of bodies along its
 * widest axis until small groups remain, then Merge joins neighbouring bodies whose boxes touch.
 * CustomFace and SketchQuad turn mapped grid points into a B-spline surface through BsplineFit and
 * DisplaceWriter; when trimming or fitting fails, TrimReport, BlownUp and PatchReport explain why
 * in the returned message. Each created surface goes into the caller's keep list. Patch adds its
 * timings to the shared PatchTimes, PatchCount and PatchPerThousand, which PatchProfile prints.
 * SewClean and SewChecked sew sheets through CreateBodiesFromSheets2 and check the results with
 * FaultyOnes, recording gaps and faults in the GeoResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        // Unites bodies by splitting them along the axis of widest spread and merging the halves,
        // so each union stays near its neighbours.
        static List<(Body2 Body, double[] Box)> Unite(List<(Body2 Body, double[] Box)> items)
        {
            // Three or fewer items are merged straight into an empty list, which also ends the
            // recursion. With four items the split gives two halves of two, so both reach this
            // case.
            if (items.Count <= 3) return Merge(new List<(Body2, double[])>(), items);
            // Spread along axis a: the largest Cy value of any item's box minus the smallest one.
            double Span(int a) => items.Max(i => Cy(i.Box, a)) - items.Min(i => Cy(i.Box, a));
            // Takes the axis with the largest spread. OrderByDescending is stable, so a tie goes
            // to the lower axis index.
            int axis = Enumerable.Range(0, 3).OrderByDescending(Span).First();
            var sorted = items.OrderBy(i => Cy(i.Box, axis)).ToList();
            // Seven items give mid = 3, so the left half gets three items and the right half four.
            int mid = sorted.Count / 2;
            var left = Unite(sorted.Take(mid).ToList()), right = Unite(sorted.Skip(mid).ToList());
            // The right half's bodies are added into a copy of the left half, so bodies near the
            // split line can still unite.
            return Merge(left, right);
        }

        // Unions each added body with every existing body whose box touches its own.
        static List<(Body2 Body, double[] Box)> Merge(List<(Body2 Body, double[] Box)> into, List<(Body2 Body, double[] Box)> add)
        {
            // Boxes are read as min x, y, z then max x, y, z, as GetBodyBox returns them. Two
            // boxes count as near when they overlap on all three axes within 1e-6. So x ranges [0,
            // 1] and [1.0000005, 2] still count as touching.
            bool NearBy(double[] u, double[] v) => u[0] <= v[3] + 1e-6 && v[0] <= u[3] + 1e-6
                && u[1] <= v[4] + 1e-6 && v[1] <= u[4] + 1e-6 && u[2] <= v[5] + 1e-6 && v[2] <= u[5] + 1e-6;
            // Works on a copy of the list, so the caller's list is not changed; the Body2 objects
            // in it are shared.
            var target = new List<(Body2 Body, double[] Box)>(into);
            foreach (var item in add)
            {
                var body = item.Body; var box = item.Box;
                // Holds targets whose union with the current body failed. It is cleared after
                // every successful union, because the grown body may then unite with them.
                var passed = new HashSet<Body2>();        // failed union; don't retry
                bool changed = true;
                // Repeats until a whole pass unites nothing. Each test either removes a target or
                // adds it to passed, so the loop always ends.
                while (changed)
                {
                    changed = false;
                    // Runs backwards so that RemoveAt(t) does not move targets that have not been
                    // visited yet.
                    for (int t = target.Count - 1; t >= 0; t--)
                        if (!passed.Contains(target[t].Body) && NearBy(box, target[t].Box))
                        {
                            // A union that does not come back as one body is skipped.
                            if (((Body2)body.Copy2(false)).Operations2((int)swBodyOperationType_e.SWBODYADD, target[t].Body.Copy2(false), out _) is object[] o && o.Length == 1)
                            {
                                // Copies are united, so the originals are untouched; the single
                                // result becomes the body that goes on growing.
                                body = (Body2)o[0];
                                // The box is read again because the grown body may now reach
                                // targets it did not touch before.
                                box = (double[])body.GetBodyBox();
                                target.RemoveAt(t);
                                changed = true;            // this body's changed, recheck
                                passed.Clear();
                            }
                            else passed.Add(target[t].Body);
                        }
                }
                // The body is added whether or not it absorbed anything, so an isolated body stays
                // as it is.
                target.Add((body, box));
            }
            return target;
        }

        // A patch built from our own B-spline, trimmed by the tile's outer loop and cut by its holes.
        static List<Body2> CustomFace(Modeler modeler, GeoLayout layout, GeoCustomCell cc, TileFace tf, FrameCache frames,
            GeoSettings s, FaceOutline outline, ref double maxHeight, List<object> keep, out string why)
        {
            why = null;
            // Keeps the entry value so that maxHeight can be put back at the exits below.
            double peak = maxHeight;
            bool IsolL = cc.IsolatedStem(0), IsolT = cc.IsolatedStem(3), IsolR = cc.IsolatedStem(1), IsolB = cc.IsolatedStem(2);
            // Each side that is not isolated adds one extra row or column of grid points beyond
            // the tile.
            int eL = IsolL ? 0 : 1, eT = IsolT ? 0 : 1, eR = IsolR ? 0 : 1, eB = IsolB ? 0 : 1;
            // With tf.Nu = 5 and neither left nor right isolated, tnu = 7, and tf.At receives tj -
            // eL from -1 to 5, one index past each end.
            int tnu = tf.Nu + eL + eR, tnv = tf.Nv + eB + eT;
            var pts = new double[tnu, tnv, 3];
            for (int tj = 0; tj < tnu; tj++) for (int tk = 0; tk < tnv; tk++)
                {
                    Vec2 puv = cc.Uv(tf.At(tj - eL, tk - eB));
                    Vec3? f3 = cc.Stem(puv, IsolT, IsolR, IsolB, IsolL, frames);
                    // One point that cannot be placed is enough to abort the whole face.
                    if (f3 == null) { why = "a point could not be placed on the faces"; maxHeight = peak; return null; }
                    pts[tj, tk, 0] = f3.Value.X; pts[tj, tk, 1] = f3.Value.Y; pts[tj, tk, 2] = f3.Value.Z;
                }
            double[,,] controls = BsplineFit.Interpolate(pts);
            var surf = DisplaceWriter.Create(modeler, controls);
            if (surf == null) { why = "SOLIDWORKS could not create its surface"; maxHeight = peak; return null; }
            // Keeps the surface referenced in the caller's list after this method returns.
            keep.Add(surf);
            var trimPts = new List<Vec3>();
            var body = Build(tf.Loops[0], false);
            maxHeight = peak;
            // Outer trim failed. The report adds the distance of the loop points from the patch
            // and a count of tile grid points for which frames.IsExtended holds. Only the tile's
            // own Nu × Nv points are counted, not the extra rows.
            if (body == null)
            {
                int off = 0;
                for (int tj = 0; tj < tf.Nu; tj++)
                    for (int tk = 0; tk < tf.Nv; tk++)
                        if (frames.IsExtended(cc.Map(tf.At(tj, tk)))) off++;
                why = "SOLIDWORKS could not trim it by its outer boundary" + TrimReport(surf, tf.Loops[0], t => cc.Stem(cc.Uv(t), IsolT, IsolR, IsolB, IsolL, frames))
                    + $"; {off} of {tf.Nu * tf.Nv} grid points off the faces";
                return null;
            }
            var bodies = new List<Body2> { body };
            for (int li = 1; li < tf.Loops.Count; li++)
            {
                // Holes: each is thickened into a cutter and cut from the patch.
                var hole = Build(tf.Loops[li], true) ?? Build(tf.Loops[li], false);
                if (hole == null) { why = $"SOLIDWORKS could not trim hole {li}"; return null; }
                // Thickness is 5e-5 in model units, which is 0.05 mm if the units are metres, as
                // the mm conversions elsewhere assume.
                var plug = modeler.ThickenSheet(hole, 5e-5, 2);
                if (plug == null) { why = $"SOLIDWORKS could not thicken hole {li} into a cutter"; return null; }
                // Every current piece is cut by a fresh copy of the cutter, so one hole can split
                // a piece into several. A null result keeps the piece, and an empty array drops
                // it.
                bodies = bodies.SelectMany(bd => (bd.Operations2((int)swBodyOperationType_e.SWBODYCUT, plug.Copy2(false), out _) as object[])?.Cast<Body2>()
                    ?? new[] { bd }).ToList();
            }
            return bodies;
        }

        /// <summary>
        /// Places each loop edge point and measures how far it lies from the nearest point on the
        /// patch, reporting the worst distance in microns.
        /// </summary>
        static string TrimReport(Surface surf, TileLoop loop, Func<Vec3, Vec3?> place)
        {
            try
            {
                var pz = surf.Parameterization2();
                double worst = 0; int n = 0;
                int gout = 0; double worstg = 0; string worstAt = "";
                foreach (var e in loop.Edges)
                    for (int k = 0; k < e.Count; k++)
                    {
                        Vec3? p = place(e[k]);
                        if (p == null) continue;
                        // Points for which the surface gives no nearest point, or fewer than three
                        // coordinates, are skipped and not counted.
                        if (!(surf.GetClosestPointOn(p.Value.X, p.Value.Y, p.Value.Z) is double[] c) || c.Length < 3) continue;
                        double d = Math.Sqrt((c[0] - p.Value.X) * (c[0] - p.Value.X) + (c[1] - p.Value.Y) * (c[1] - p.Value.Y)
                            + (c[2] - p.Value.Z) * (c[2] - p.Value.Z)) * 1e6;        // microns
                        n++;
                        if (d > worst) { worst = d; worstAt = $"tile ({e[k].X:0.###}, {e[k].Y:0.###}, {e[k].Z:0.###}) → ({p.Value.X*1e3:0.###}, {p.Value.Y*1e3:0.###}, {p.Value.Z*1e3:0.###}) mm, nearest ({c[0]*1e3:0.###}, {c[1]*1e3:0.###}, {c[2]*1e3:0.###})"; }
                        // Items 3 and 4 of the nearest-point result are read as its u and v
                        // parameters.
                        if (c.Length >= 5)
                        {
                            // The margin is one millionth of each parameter span, so a u range
                            // from 0 to 1 gives eu = 1e-6.
                            double eu = 1e-6 * (pz.UMax - pz.UMin), ev = 1e-6 * (pz.VMax - pz.VMin);
                            // A nearest point on the parameter boundary is counted, with its
                            // distance, separately from the overall worst.
                            if (c[3] <= pz.UMin + eu || c[3] >= pz.UMax - eu || c[4] <= pz.VMin + ev || c[4] >= pz.VMax - ev)
                            {
                                gout++;
                                worstg = Math.Max(worstg, d);
                            }
                        }
                    }
                return $" (loop points {n}: up to {worst:0.#} µm from the patch at {worstAt}; {gout} with their nearest point on the patch's edge, up to {worstg:0.#} µm)";
            }
            catch (Exception ex) { return " (no report: " + ex.Message + ")"; }
        }

        // A B-spline curve interpolating the points.
        internal static Curve CurveThrough(Modeler modeler, double[] pts)
        {
            // ip holds the control points as flat x, y, z triples, and knot holds the knot vector
            // found by the chord fit.
            var ip = BsplineFit.InterpolateCurveChord(pts, out var knot);
            int nk = ip.Length / 3, deg = Math.Min(4, nk);
            // The four ints are dimension 3, deg, point count and a trailing 0.
            int[] info = { 3, deg, nk, 0 };
            var pxi = new double[2];
            // Packs the four ints two to a double: the bytes of info[0] and info[1] form the first
            // double, and those of info[2] and info[3] the second. Byte order is whatever
            // BitConverter uses on the machine.
            for (int i = 0; i < 2; i++) pxi[i] = BitConverter.ToDouble(BitConverter.GetBytes(info[2*i]).Concat(BitConverter.GetBytes(info[2*i+1])).ToArray(), 0);
            // With fewer than four control points the fitted knots are replaced: three points give
            // deg = 3 and knots from Knots(3, 2).
            return modeler.CreateBsplineCurve(pxi, nk < 4 ? BsplineFit.Knots(nk, deg - 1) : knot, ip) as Curve;
        }

        // A B-spline curve with the points as its control points.
        internal static Curve Curve3(Modeler modeler, double[] pts)
        {
            // Unlike CurveThrough, the given points are used directly as control points, with
            // knots from BsplineFit.Knots.
            int nk = pts.Length / 3, deg = Math.Min(4, nk);
            int[] info = { 3, deg, nk, 0 };
            var pxi = new double[2];
            for (int i = 0; i < 2; i++) pxi[i] = BitConverter.ToDouble(BitConverter.GetBytes(info[2*i]).Concat(BitConverter.GetBytes(info[2*i+1])).ToArray(), 0);
            return modeler.CreateBsplineCurve(pxi, BsplineFit.Knots(nk, deg - 1), pts) as Curve;
        }

        static Body2 Patch(Modeler modeler, double[,,] q, List<object> keep)
        {
            var sw = Stopwatch.StartNew();
            var controls = BsplineFit.Interpolate(q);
            // PatchTimes collects time spent in fit (index 0), surface creation (1) and sheet
            // creation (2) across all calls.
            PatchTimes[0] += sw.Elapsed.TotalSeconds; sw.Restart();
            var surf = DisplaceWriter.Create(modeler, controls);
            PatchTimes[1] += sw.Elapsed.TotalSeconds; sw.Restart();
            if (surf == null) return null;
            keep.Add(surf);
            // The sheet uses u and v each from 0 to 1 of the surface.
            var body = modeler.CreateSheetFromSurface(surf, new double[] { 0, 1, 0, 1 }) as Body2;
            double s = sw.Elapsed.TotalSeconds; PatchTimes[2] += s;
            // PatchCount is read before it is incremented, so the first patch falls in block 0. If
            // SewBlock were 1000, patch 2500 would fall in block 2. The list is padded with zeros
            // up to that block.
            int block = PatchCount++ / SewBlock; while (PatchPerThousand.Count <= block) PatchPerThousand.Add(0);
            PatchPerThousand[block] += s;
            return body;
        }

        /// <summary>
        /// The per-block times are shown only once there is more than one block.
        /// </summary>
        static string PatchProfile() => $"patches: fit {PatchTimes[0]:0.0} s, surface {PatchTimes[1]:0.0} s, sheet {PatchTimes[2]:0.0} s"
            + (PatchPerThousand.Count > 1 ? " (sheets per 1,000: " + string.Join(" / ", PatchPerThousand.Select(x => x.ToString("0.0"))) + " s)" : "");

        static Body2 SketchQuad(Modeler modeler, GeoLayout layout, CreaseQuad quad, FrameCache frames,
            GeoSettings s, FaceOutline outline, ref double maxHeight, List<object> keep, out string why)
        {
            why = null;
            double peak = 0;
            double[,,] controls = null;
            // With SketchHermite off, the slope fit is skipped and the plain patch is returned
            // directly.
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
            // A blown-up net is never made into a surface and falls through to the plain patch.
            if (blew == null)
            {
                var surf = DisplaceWriter.Create(modeler, controls);
                if (surf != null) { keep.Add(surf); body = modeler.CreateSheetFromSurface(surf, new double[] { 0, 1, 0, 1 }) as Body2; }
            }
            if (body != null) return body;
            // Counts how often the slope fit gave no sheet and the plain patch was used instead.
            SketchPlainFits++;
            Body2 plain2 = SketchPlane(out string planeWhy); maxHeight = Math.Max(maxHeight, peak);
            // why is set only when the plain patch fails too. It then adds either the blow-up text
            // or a report on the refused control net.
            if (plain2 == null) why = planeWhy + "; the slope fit " + (blew ?? "was refused: " + PatchReport(controls));
            return plain2;
        }

        // Ratio of 3D step to mapping step between neighbouring grid points, and how many exceed 3.
        static string DataReport(double[,,] q, Vec2[,] g)
        {
            double worst = 0; Vec2 at = default; int jumps = 0;
            // Compares each grid point with its neighbours at j + 1 and k + 1; q is assumed to be
            // at least as large as g.
            for (int j = 0; j < g.GetLength(0); j++) for (int k = 0; k < g.GetLength(1); k++)
            for (int a = 0; a < 2; a++)
            {
                int j1 = j + (a == 0 ? 1 : 0), k1 = k + (a == 1 ? 1 : 0);
                if (j1 >= g.GetLength(0) || k1 >= g.GetLength(1)) continue;
                double dx = q[j1, k1, 0] - q[j, k, 0], dy = q[j1, k1, 1] - q[j, k, 1], dz = q[j1, k1, 2] - q[j, k, 2];
                // The 3D step is scaled by 1000 and divided by the mapping step, with 1e-6 as the
                // smallest divisor so coincident mapping points do not divide by zero. A 0.002
                // step over a 0.5 mapping step gives 4 and counts as a jump.
                double step = Math.Sqrt(dx * dx + dy * dy + dz * dz) * 1000
                    / Math.Max(1e-6, (g[j1, k1] - g[j, k]).Length);
                if (step > 3) jumps++;
                if (step > worst) { worst = step; at = g[j, k]; }
            }
            return $"3D step / mapping step up to {worst:0.##} at ({at.X:0.##}, {at.Y:0.##}), {jumps} step(s) over 3×";
        }

        // A control-net step beyond four times the grid's longest step, plus 1, means the fit reached too far.
        static string BlownUp(double[,,] cp, Vec2[,] g)
        {
            double steps = 0;                       // the grid's own longest step
            // Compares each grid point with the points before it in j and in k.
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
            // Grid steps of 0.5 at most give a limit of 3, so a control net step of 3.2 mm counts
            // as blown up. An empty grid leaves a limit of 1.
            return run > 4 * steps + 1 ? $"blew up (a control net step of {run:0.#} mm for grid steps up to {steps:0.##} mm)" : null;
        }

        static string PatchReport(double[,,] cp)
        {
            int nu = cp.GetLength(0), nv = cp.GetLength(1);
            Vec3 P(int i, int j) => new Vec3(cp[i, j, 0], cp[i, j, 1], cp[i, j, 2]);
            // Measures the turn between each pair of consecutive control-polygon segments, either
            // along u or across it.
            string Dir(bool alongU)
            {
                int len = alongU ? nu : nv, across = alongU ? nv : nu;
                double worst = 0, shortest = double.MaxValue, longest = 0; int n = 0, wi = 0, wj = 0;
                for (int j = 0; j < across; j++) for (int k = 1; k + 1 < len; k++)
                {
                    Vec3 a = alongU ? P(k - 1, j) : P(j, k - 1), b = alongU ? P(k, j) : P(j, k), c = alongU ? P(k + 1, j) : P(j, k + 1);
                    Vec3 d1 = b - a, d2 = c - b;
                    double l1 = d1.Length, l2 = d2.Length;
                    // Shortest and longest step are taken before the zero-length check, so a
                    // zero-length segment still counts as the shortest.
                    shortest = Math.Min(shortest, l2); longest = Math.Max(longest, l2);
                    if (l1 < 1e-12 || l2 < 1e-12) continue;
                    double cos = (d1.X * d2.X + d1.Y * d2.Y + d1.Z * d2.Z) / (l1 * l2);
                    // cos is clamped to [-1, 1] so that rounding cannot push Acos out of its
                    // domain. A turn above 90° counts as a reversal.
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
            // The result code CreateBodiesFromSheets2 returns through result is not read.
            var sewn = modeler.CreateBodiesFromSheets2(sheets, (int)swSheetBodiesOption_e.swSewSheetBodies, tolerance, ref result) as object[];
            var bodies = sewn?.Cast<Body2>().ToList();
            // Null or empty sewing returns the input sheets unchanged.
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
            // Sheets are removed from this working copy only, and removals build up over both
            // trials.
            var all = new List<Body2>(sheets);
            var removed = new List<Body2>();
            for (int trial = 0; trial < 2; trial++)
            {
                var c = Culprits(prev, all);
                if (CrashTrail.On) CrashTrail.Mark($"  {prev.Count} sewn bod(ies) with faults; {c.Count} facet(s) crossing others tried without");
                // When no crossing facet is found, nothing else can be tried.
                if (c.Count == 0) break;
                foreach (var x in c) { all.Remove(x); removed.Add(x); }
                int r2 = 0;
                // A re-sew that gives nothing also stops the trials.
                if (!(modeler.CreateBodiesFromSheets2(all.ToArray(), (int)swSheetBodiesOption_e.swSewSheetBodies, tolerance, ref r2) is object[] q2) || q2.Length == 0) break;
                var bodies2 = q2.Cast<Body2>().ToList();
                prev = FaultyOnes(bodies2, result);
                if (prev.Count == 0)
                {
                    // Each left-out facet is recorded with the centre of its bounding box as the
                    // gap position, and result.Crossing counts them.
                    foreach (var x in removed) { leftOut.Add(x); var box = (double[])x.GetBodyBox(); var at = new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2); result.GapsAt.Add(at);
                        string msg = $"facet left out after sewing: its face crosses another (Check2 faults), around ({at.X * 1e3:0.##}, {at.Y * 1e3:0.##}, {at.Z * 1e3:0.##}) mm"; FailureLog.Add(msg, ++result.Crossing); }
                    return bodies2;
                }
            }
            // The faults could not be cleared by removing facets, so the first sewing is returned
            // whole. Its faulty bodies are only marked in faulty.
            if (CrashTrail.On) CrashTrail.Mark($"  still faults: the first sewing kept, {faults.Count} faulty bod(ies) apart");
            foreach (var x in faults) faulty.Add(x);
            result.FaultyApart += faults.Count;
            return bodies;
        }

        // Sews the bodies; null when sewing gives nothing or, if checked, any sewn body is faulty.
        static List<Body2> SewChecked(Modeler modeler, List<Body2> bodies, double tolerance, bool check, GeoResult result)
        {
            int n = 0;
            // The result code in n is not read. When sewing gives nothing the method returns null,
            // unlike Sew, which falls back to the sheets.
            if (!(modeler.CreateBodiesFromSheets2(bodies.ToArray(), (int)swSheetBodiesOption_e.swSewSheetBodies, tolerance, ref n) is object[] v) || v.Length == 0) return null;
            var done = v.Cast<Body2>().ToList();
            // With check off, any non-empty sewing is accepted as it comes.
            if (!check || FaultyOnes(done, result).Count == 0) return done;
            return null;
        }
    }
}
