/*
 * Builds and checks the spline geometry that skin surfaces are made from, with coordinates in
 * metres and a working tolerance of 2 nm. NetOf turns a face's surface into a packed net and keeps
 * it only if sampled points fall back onto the surface. CurvesOnFace splits a point list into runs
 * with steady normals and fits each run flat in a plane. It then lifts the curve by a fitted
 * height spline and hands the control points to Cubic to become SOLIDWORKS curves. FitEdge tries
 * ExactFit for lines and circles, and otherwise uses chord interpolation checked with
 * NearestOnCubic. DumpFaults logs per-edge distances for the first faults Check3 reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        /// <summary>Who faulted on a skin that Check3 called bad, and how: which surface kind, which edges, how far off, and where each vertex is.</summary>
        private static void DumpFaults(Body2 body, string what)
        {
            // IsTolerant writes each edge's tolerance into this one variable through its ref
            // argument, so it is declared once, outside the loops.
            double tolv = 0d;
            // Any exception from the API calls ends the dump with a single logged message, so a
            // failed dump never reaches the caller.
            try
            {
                var fe = body.Check3;
                int n = fe == null ? 0 : fe.Count;
                Log.Info("Relief", $"skin dump: {what}: {n} fault(s)");
                // Only the first three faults are detailed, whatever n is, and the null check
                // keeps a missing list from being indexed.
                for (int i = 0; fe != null && i < Math.Min(3, n); i++)
                {
                    var f = fe.get_Entity2(i) as Face2;
                    if (f == null) { Log.Info("Relief", $"skin dump:   fault {i}: code {fe.get_ErrorCode(i)}, no face"); continue; }
                    var fs = f.GetSurface() as Surface;
                    // A null edge array becomes an empty list, so the face is still logged, with
                    // zero edges.
                    var eds = (f.GetEdges() as object[] ?? new object[] { }).Cast<Edge>().ToList();
                    // The worst edge, and how far off the surface each of its vertices and its worst sample is
                    var offs = new List<(double d, string w)>();
                    foreach (var ed in eds)
                    {
                        var v0 = (ed.GetStartVertex() as Vertex)?.GetPoint() as double[];
                        var v1 = (ed.GetEndVertex() as Vertex)?.GetPoint() as double[];
                        var c = ed.GetCurve() as Curve;
                        double u0 = double.NaN, u1 = double.NaN;
                        if (v0 != null && ed.GetParameter(v0[0], v0[1], v0[2]) is double[] p0 && p0.Length > 0) u0 = p0[0];
                        if (v1 != null && ed.GetParameter(v1[0], v1[1], v1[2]) is double[] p1 && p1.Length > 0) u1 = p1[0];
                        // If either vertex cannot be projected onto the edge, the curve's full
                        // parameter range is sampled instead.
                        if (double.IsNaN(u0) || double.IsNaN(u1))
                        {
                            var pr = ed.GetCurveParams3();
                            u0 = pr.UMinValue; u1 = pr.UMaxValue;
                        }
                        double worst = 0d; double at = 0d; double[] ev = null;
                        // Takes 65 samples evenly spaced in parameter, at k/64 of the way from u0
                        // to u1, so k = 32 is halfway. Samples whose evaluation or projection
                        // fails are skipped, and the largest miss is kept with its fraction and
                        // point.
                        for (int k = 0; k <= 64; k++)
                        {
                            double uu = u0 + (u1 - u0) * k / 64.0;
                            if (!(ed.Evaluate2(uu, 0) is double[] e) || e.Length < 3) continue;
                            if (!(fs?.GetClosestPointOn(e[0], e[1], e[2]) is double[] cp0)) continue;
                            double d = Dist(e, cp0);
                            if (d > worst) { worst = d; at = k / 64.0; ev = e; }
                        }
                        // A vertex distance is NaN when the vertex or its projection is missing.
                        // NaN counts as zero in the ranking but is printed as NaN.
                        double e0 = v0 != null && fs?.GetClosestPointOn(v0[0], v0[1], v0[2]) is double[] a ? Dist(v0, a) : double.NaN;
                        double e1 = v1 != null && fs?.GetClosestPointOn(v1[0], v1[1], v1[2]) is double[] a2 ? Dist(v1, a2) : double.NaN;
                        bool tol = ed.IsTolerant(ref tolv);
                        // Each entry pairs the edge's largest miss over samples and vertices with
                        // its text, so ordering by d lists the worst edges first. Lengths print in
                        // mm (×1000) and distances in nm (×1e9), and −1 marks an edge without both
                        // end vertices.
                        offs.Add((Math.Max(worst, Math.Max(double.IsNaN(e0) ? 0d : e0, double.IsNaN(e1) ? 0d : e1)),
                            $"curve kind {(int?)c?.Identity()}, ends {(v0 != null && v1 != null ? Dist(v0, v1) * 1000.0 : -1d):0.###} mm apart, {(tol ? $"tolerant {tolv * 1e9:0.#} nm" : "not tolerant")}: " +
                            $"{worst * 1e9:0.##} nm off at {at:0.##} of its way{(ev != null ? $" ({ev[0] * 1000:0.###}, {ev[1] * 1000:0.###}, {ev[2] * 1000:0.###})" : "")}, its vertices {e0 * 1e9:0.##} / {e1 * 1e9:0.##} nm off"));
                    }
                    // The extents are taken as the maximum corner minus the minimum corner, read
                    // from indices 3 to 5 and 0 to 2.
                    var box = f.GetBox() as double[];
                    // The 1e-8 threshold is 10 nm in metres, and only the six worst edge texts are
                    // joined.
                    Log.Info("Relief", $"skin dump:   fault {i}: face code {fe.get_ErrorCode(i)}, surface kind {(int?)fs?.Identity()}, {eds.Count} edges, {f.GetLoopCount()} loops" +
                        (box != null ? $", box {(box[3] - box[0]) * 1000:0.##} × {(box[4] - box[1]) * 1000:0.##} × {(box[5] - box[2]) * 1000:0.##} mm" : "") +
                        $"; {offs.Count(x => x.d > 1e-8)} edge(s) over 10 nm off the surface; the worst: " +
                        string.Join(" | ", offs.OrderByDescending(x => x.d).Take(6).Select(x => x.w)));
                }
            }
            catch (Exception ex) { Log.Info("Relief", $"skin dump: the faults were not read: {ex.Message}"); }
        }

        /// <summary>A face's own surface, as a net on its box. Null when the surface will not give one that keeps within two nanometres of it.</summary>
        internal static NurbsSurface NetOf(Face2 face)
        {
            try
            {
                var surf = face.GetSurface() as Surface;
                var b = face.GetUVBounds() as double[];
                if (surf == null || b == null) return null;
                double[] pp = null;
                // Tries the tighter tolerance 1e-7 first, then 1e-6. An exception from
                // GetBSurfParams2 counts as no result.
                foreach (double tol in new[] { 1e-7, 1e-6 })
                {
                    // The face's own UV bounds are passed, so the net covers the face's parameter
                    // box, not the whole surface.
                    try { pp = surf.GetBSurfParams2(false, false, new double[] { b[0], b[1], b[2], b[3] }, tol, out _) as double[]; }
                    catch { }
                    if (pp != null) break;
                }
                if (pp == null) return null;
                var ns = NurbsSurface.FromPacked(pp, true);
                // The net has to agree with the surface to two nanometres at 4×4 interior points over the whole grid.
                for (int i = 1; i < 5; i++)
                    for (int j = 1; j < 5; j++)
                    {
                        // Samples at i/5 and j/5 for i and j from 1 to 4, which is 0.2, 0.4, 0.6
                        // and 0.8, so the net's boundary is never tested. Each net point is
                        // projected back onto the surface, and a gap over 2e-9 m rejects the whole
                        // net.
                        var q = ns.PointAt01(i / 5.0, j / 5.0);
                        if (!(surf.GetClosestPointOn(q.X, q.Y, q.Z) is double[] cp) || cp.Length < 3) return null;
                        if ((new Vec3(cp[0], cp[1], cp[2]) - q).Length > 2e-9) return null;
                    }
                return ns;
            }
            catch { return null; }
        }

        /// <summary>
        /// Cubic curves through points on a face's surface, one for each run whose normals stay within π/6 of the run's first,
        /// each lifted along the run's mean normal until it keeps within 2 nm of the surface. Null, with the reason, when that fails.
        /// </summary>
        internal static List<Curve> CurvesOnFace(Modeler modeler, NurbsSurface ns, IList<Vec3> pts, IList<Vec3> normals, out string why)
        {
            why = null;
            var made = new List<Curve>();
            // i is the first index of the current run. Each run ends at j and the next one starts
            // there, so consecutive curves share an end point.
            int i = 0;
            while (i < pts.Count - 1)
            {
                // Extend this run while the normal stays steady: up to 200 segments of it, and no more than π/6 away
                // from its first normal
                int j = i + 1;
                while (j + 1 < pts.Count && j - i < 200 && normals[j + 1].Dot(normals[i]) > Math.Cos(Math.PI / 6.0)) j++;
                var seg = pts.Skip(i).Take(j - i + 1).ToList();
                // The mean of the run's normals: the points are flattened onto the plane across it
                var avg = new Vec3();
                for (int k = i; k <= j; k++) avg += normals[k];
                // Normals that sum to nearly zero, such as exactly opposite pairs, abort the whole
                // call and discard any curves already made.
                if (avg.Length < 1e-12) { why = "its normals cancel"; return null; }
                var nrm = avg.Normalized();
                // Crosses with the X axis unless nrm lies nearly along X (|X| ≥ 0.9), in which
                // case it uses Y, so the cross product never degenerates. nrm, e1 and e2 then form
                // an orthonormal frame.
                var e1 = (Math.Abs(nrm.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0)).Cross(nrm).Normalized();
                var e2 = nrm.Cross(e1);
                var o = seg[0];
                // Each point loses its height above the plane through seg[0] normal to nrm. The
                // lift stage later restores that height as the defect.
                var pl = seg.Select(q => q - nrm * (q - o).Dot(nrm)).ToList();
                // Walking backwards keeps indices valid while removing. Only interior points
                // within 1 nm of the next one go, the first and last always stay, and seg stays
                // aligned with pl.
                for (int k = pl.Count - 2; k > 0; k--)
                {
                    if ((pl[k] - pl[k + 1]).Length < 1e-9) { pl.RemoveAt(k); seg.RemoveAt(k); }
                }
                // A run with fewer than two distinct points makes no curve, and i = j moves on to
                // the next run.
                if (pl.Count < 2) { i = j; continue; }
                Vec3[] cpH; double[] kH;
                // A cubic that interpolates with one control point per data point needs at least
                // four points, so shorter runs take the other branch.
                if (pl.Count < 4) SkinMath.AsCubic(pl.ToArray(), 4, out cpH, out kH);
                else
                {
                    // All three coordinates share one knot vector
                    const int deg = 3;
                    kH = BsplineFit.Knots(pl.Count, deg);
                    var fit = SkinMath.SplinesThrough(kH, new[] { pl.Select(q => q.X).ToArray(), pl.Select(q => q.Y).ToArray(), pl.Select(q => q.Z).ToArray() });
                    if (fit == null) { why = "its points could not be fitted"; return null; }
                    cpH = new Vec3[pl.Count];
                    for (int k = 0; k < cpH.Length; k++) cpH[k] = new Vec3(fit[0][k], fit[1][k], fit[2][k]);
                }
                // Refine the spans while the lifted curve stands off the face's surface by more than 2 nm, up to six times.
                ns.Project(seg[0], out double pu, out double pv);
                Vec3[] cp = null;
                for (int iter = 0; ; iter++)
                {
                    // Sampled at the fit's own sites
                    double[] spu = SkinMath.Sites(kH);
                    int Np = spu.Length;
                    // The sites, and the midpoint between each two of them
                    var uSq = new List<double>();
                    for (int k = 0; k < Np; k++)
                    {
                        uSq.Add(spu[k]);
                        // su interleaves sites and midpoints: even indices hold sites and odd
                        // indices hold midpoints, so 5 sites give 9 samples.
                        if (k + 1 < Np) uSq.Add((spu[k] + spu[k + 1]) / 2);
                    }
                    var su = uSq.ToArray();
                    var defect = new double[su.Length];
                    // ua and va carry each sample's surface parameters forward as the next
                    // sample's start. They are reset to pu and pv on every pass.
                    double ua = pu, va = pv;
                    for (int k = 0; k < su.Length; k++)
                    {
                        // The first and last samples use the end control points directly as the
                        // curve's end points.
                        var e = k == 0 ? cpH[0] : k == su.Length - 1 ? cpH[cpH.Length - 1] : SkinMath.CubicPoint(cpH, kH, su[k]);
                        if (!SkinMath.OnLine(ns, 0, e, e1, e2, ref ua, ref va, out var qp)) { why = "the curve leaves the face's surface"; return null; }
                        // The defect is the signed height, along nrm, from the flat curve point e
                        // to the surface point qp that OnLine returns.
                        defect[k] = (qp - e).Dot(nrm);
                    }
                    // The heights at the sites, fitted, and checked at the midpoints
                    var ssp = new double[Np];
                    // defect[2k] is the height at site k.
                    for (int k = 0; k < Np; k++) ssp[k] = defect[2 * k];
                    var coef = SkinMath.SplinesThrough(kH, new[] { ssp });
                    if (coef == null) { why = "its heights could not be fitted"; return null; }
                    double ex = 0;
                    // The height spline passes through the sites, so only the odd (midpoint)
                    // samples measure its error.
                    for (int k = 1; k < su.Length; k += 2) ex = Math.Max(ex, Math.Abs(SkinMath.SplineValue(coef[0], kH, su[k]) - defect[k]));
                    // The height spline shares kH and the control-point count with the curve.
                    // Adding nrm·coef[k] to each control point therefore adds exactly that height
                    // to every point of the curve.
                    if (ex <= 2e-9) { cp = new Vec3[cpH.Length]; for (int k = 0; k < cpH.Length; k++) cp[k] = cpH[k] + nrm * coef[0][k]; break; }
                    // Gives up after six refinements or once there are more than 3000 control
                    // points.
                    if (iter >= 6 || cpH.Length > 3000) { why = $"the curve stays {ex * 1e9:0.#} nm off the face"; return null; }
                    // Refine the spans and try again
                    SkinMath.Refine(cpH, kH, out cpH, out kH);
                }
                // A failure here returns null, which drops every curve made by earlier runs.
                var c = Cubic(modeler, cp, kH);
                if (c == null) { why = "SOLIDWORKS made no curve"; return null; }
                made.Add(c);
                i = j;
            }
            // Fewer than two points never enter the loop, so the result is null while why stays
            // null.
            return made.Count > 0 ? made : null;
        }

        private static Curve Cubic(Modeler modeler, Vec3[] cp, double[] knots)
        {
            int np = cp.Length;
            // Degree, order, point count and periodicity, packed two integers to a double
            int[] mi = { 3, 3 + 1, np, 0 };
            var nb = new double[2];
            // Each double's eight bytes are two 4-byte integer images, the first integer first, in
            // machine byte order. nb[0] carries 3 and 4, and nb[1] carries np and 0.
            for (int k = 0; k < 2; k++) nb[k] = BitConverter.ToDouble(BitConverter.GetBytes(mi[2 * k]).Concat(BitConverter.GetBytes(mi[2 * k + 1])).ToArray(), 0);
            var cpb = new double[3 * np];
            for (int k = 0; k < np; k++) { cpb[3 * k] = cp[k].X; cpb[3 * k + 1] = cp[k].Y; cpb[3 * k + 2] = cp[k].Z; }
            return modeler.CreateBsplineCurve((object)nb, (object)knots, (object)cpb) as Curve;
        }
        private static Curve Line(Modeler modeler, Vec3 a, Vec3 b)
        {
            var d = (b - a).Normalized();
            // Builds an unbounded line through a along the unit direction, then trims it between a
            // and b.
            return Hold(Hold(modeler.CreateLine(new double[] { a.X, a.Y, a.Z }, new double[] { d.X, d.Y, d.Z }) as Curve)
                ?.CreateTrimmedCurve2(a.X, a.Y, a.Z, b.X, b.Y, b.Z));
        }
        /// <summary>
        /// Rounds each coordinate to units of 1e-10 m. For example, 0.00123456789012 becomes
        /// 12345679, so points closer than about 0.05 nm per coordinate share a key.
        /// </summary>
        private static (long, long, long) Key(double[] p) => ((long)Math.Round(p[0] * 1e10), (long)Math.Round(p[1] * 1e10), (long)Math.Round(p[2] * 1e10));

        /// <summary>
        /// A cubic fit of a cut curve between two of its parameters: the exact resampling when it is a line or a circle,
        /// otherwise chord interpolation through points uniform in parameter, doubled until the curve's midpoints lie within
        /// 2 nm of the fit. Returns the control points and the knot vector.
        /// </summary>
        private static (Vec3[] cp, double[] knots)? FitEdge(Curve cut, double t0, double t1, Edge edge)
        {
            if (cut == null || edge == null) return null;
            // Lines and circles are resampled exactly. A null from ExactFit falls through to the
            // general fit below.
            var exact = ExactFit(cut, t0, t1);
            if (exact != null) return exact;
            Vec3 At(double tt)
            {
                var ee = cut.Evaluate2(tt, 0) as double[];
                // The throw is caught below and turns into a null result.
                if (ee == null || ee.Length < 3) throw new InvalidOperationException();
                return new Vec3(ee[0], ee[1], ee[2]);
            }
            try
            {
                // The negated comparison also rejects NaN parameters.
                if (!(Math.Abs(t1 - t0) > 0)) return null;
                // Start with 8 spans and double them, up to 128, until the fit holds
                int n = 8;
                var pts = new List<Vec3>();
                for (int i = 0; i <= n; i++) pts.Add(At(t0 + (t1 - t0) * i / n));
                while (true)
                {
                    // The interpolation gives one control point per data point, hence the check
                    // for 3 × the point count.
                    var cpB = BsplineFit.InterpolateCurveChord(pts.SelectMany(q => new[] { q.X, q.Y, q.Z }).ToArray(), out var knotsB);
                    // Garbage rejected: NaN or infinite coordinates, or the wrong coordinate count from the interpolation
                    if (cpB == null || cpB.Length != 3 * pts.Count || cpB.Any(x => double.IsNaN(x) || double.IsInfinity(x))) return null;
                    var cpFit = new Vec3[n + 1];
                    for (int i = 0; i <= n; i++) cpFit[i] = new Vec3(cpB[3 * i], cpB[3 * i + 1], cpB[3 * i + 2]);
                    // The points' chord-length parameters, normalised
                    var sUnit = new double[n + 1];
                    // Cumulative chord lengths, normalised to the range 0 to 1. Each midpoint's
                    // search is bracketed by the values of its two neighbouring points.
                    for (int i = 1; i <= n; i++) sUnit[i] = sUnit[i - 1] + (pts[i] - pts[i - 1]).Length;
                    if (!(sUnit[n] > 0)) return null;
                    for (int i = 1; i <= n; i++) sUnit[i] /= sUnit[n];
                    var curveMid = new List<Vec3>();
                    double err = 0;
                    for (int i = 0; i < n; i++)
                    {
                        var mid = At(t0 + (t1 - t0) * (i + 0.5) / n);
                        curveMid.Add(mid);
                        // Once err passes 2 nm, the remaining midpoints are still evaluated,
                        // because refinement needs them, but they are no longer measured.
                        if (err <= 2e-9) err = Math.Max(err, NearestOnCubic(cpFit, knotsB, mid, sUnit[i], sUnit[i + 1]));
                    }
                    if (err <= 2e-9) return (cpFit, knotsB);
                    if (n >= 128) return null;
                    var np = new List<Vec3>(2 * n + 1);
                    // The next sample set interleaves the old points with the midpoints already
                    // evaluated. Spans go 8, 16, 32, 64, 128, and a failure at 128 returns null.
                    for (int i = 0; i < n; i++) { np.Add(pts[i]); np.Add(curveMid[i]); }
                    np.Add(pts[n]);
                    pts = np;
                    n *= 2;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The least distance from p to the cubic over its parameters a to b: a golden-section search, or either end.
        /// </summary>
        private static double NearestOnCubic(Vec3[] cp, double[] knots, Vec3 p, double a, double b)
        {
            // Parameters are clamped into the range 0 to 1, which the code treats as the cubic's
            // whole domain.
            double D(double t) => (SkinMath.CubicPoint(cp, knots, Math.Max(0, Math.Min(1, t))) - p).Length;
            double L = a, R = b;
            // 0.618… is (√5 − 1)/2. With this ratio one of the two interior points carries over
            // each step, so each step needs only one new evaluation.
            double c = R - 0.6180339887498949 * (R - L), d = L + 0.6180339887498949 * (R - L);
            double fc = D(c), fd = D(d);
            // Each step shrinks the bracket by 0.618, so 60 steps cut it by about 3e-13. The loop
            // stops sooner once the bracket is narrower than 1e-12.
            for (int it = 0; it < 60 && R - L > 1e-12; it++)
            {
                if (fc < fd) { R = d; d = c; fd = fc; c = R - 0.6180339887498949 * (R - L); fc = D(c); }
                else { L = c; c = d; fc = fd; d = L + 0.6180339887498949 * (R - L); fd = D(d); }
            }
            // Both ends are checked too, because the search assumes one dip and can miss a minimum
            // that lies at an end.
            return Math.Min(Math.Min(fc, fd), Math.Min(D(a), D(b)));
        }

        /// <summary>
        /// When the cut is a line or a circle, that very curve sampled at 8 to 128 uniform points and interpolated, until
        /// the fit keeps within 2 nm of the curve. Null for any other curve, or when no fit holds.
        /// </summary>
        private static (Vec3[], double[])? ExactFit(Curve cut, double t0, double t1)
        {
            try
            {
                if (!(Math.Abs(t1 - t0) > 0)) return null;
                // IsCircle is asked only when the curve is not a line.
                bool isLine = cut.IsLine(), isCircle = !isLine && cut.IsCircle();
                if (!isLine && !isCircle) return null;
                if (!(cut.Evaluate2(t0, 0) is double[] a) || a.Length < 3 || !(cut.Evaluate2(t1, 0) is double[] b) || b.Length < 3)
                    return null;
                if (!(cut.Evaluate2((t0 + t1) / 2, 0) is double[] mp) || mp.Length < 3) return null;
                var x0 = Vec3.FromArray(a, 0); var x2 = Vec3.FromArray(b, 0); var xm = Vec3.FromArray(mp, 0);
                Vec3 dir; System.Func<double, Vec3> At; System.Func<Vec3, double> Miss;
                if (isLine)
                {
                    var d = x2 - x0; double len = d.Length;
                    if (!(len > 1e-12)) return null;
                    dir = d * (1.0 / len);
                    // Miss is the perpendicular distance from q to the line through x0 along dir.
                    // A midpoint off that line by over 1 nm rejects the exact fit.
                    Miss = q => { var v = q - x0; return (v - dir * v.Dot(dir)).Length; };
                    if (Miss(xm) > 1e-9) return null;
                    // t from 0 to 1 runs linearly from x0 to x2, so the fit does not depend on the
                    // curve's own parameterisation.
                    At = t => x0 + d * t;
                }
                else
                {
                    // The first seven values are read as centre, axis and radius.
                    var circ = cut.CircleParams as double[];
                    if (circ == null || circ.Length < 7) return null;
                    var C = new Vec3(circ[0], circ[1], circ[2]);
                    var N = new Vec3(circ[3], circ[4], circ[5]).Normalized();
                    double r = circ[6];
                    if (!(r > 1e-12)) return null;
                    // Miss adds the radial error to the distance out of the circle's plane.
                    Miss = q => Math.Abs((q - C).Length - r) + Math.Abs((q - C).Dot(N));
                    if (Miss(x0) > 1e-9 || Miss(x2) > 1e-9 || Miss(xm) > 1e-9) return null;
                    // Angles are measured from the start, around the circle's axis, in [0, 2π)
                    var u = (x0 - C) - N * (x0 - C).Dot(N);
                    var u1 = u.Normalized();
                    var w1 = N.Cross(u1);
                    double Angle(Vec3 q)
                    {
                        double an = System.Math.Atan2((q - C).Dot(w1), (q - C).Dot(u1));
                        return an < 0 ? an + 2 * Math.PI : an;
                    }
                    double thm = Angle(xm);
                    double the = Angle(x2);
                    // If the ends meet within 1 nm, the arc is a full turn whose sign depends on
                    // whether the midpoint angle is below π. Otherwise, with the end at π/2, a
                    // midpoint at π/4 gives a sweep of π/2 and a midpoint at 5π/4 gives −3π/2.
                    var sweep = (x0 - x2).Length < 1e-9
                        ? (thm < Math.PI ? 2 * Math.PI : -2 * Math.PI)
                        : (thm < the ? the : the - 2 * Math.PI);
                    // The midpoint must sit at half the sweep, within 1e-6 rad. For the −3π/2
                    // case, 2π − 5π/4 equals 3π/4, so it passes.
                    if (Math.Abs(Math.Abs(sweep) / 2 - (sweep > 0 ? thm : 2 * Math.PI - thm)) > 1e-6) return null;
                    // t from 0 to 1 maps to the angle sweep·t measured from the start.
                    At = t => C + u1 * (r * Math.Cos(sweep * t)) + w1 * (r * Math.Sin(sweep * t));
                }
                for (int n = 8; n <= 128; n *= 2)
                {
                    var dense = new double[3 * (n + 1)];
                    for (int i = 0; i <= n; i++)
                    {
                        // The ends use the evaluated points rather than At, so the fit meets the
                        // curve's own end points.
                        var v = i == 0 ? x0 : i == n ? x2 : At(i / (double)n);
                        dense[3 * i] = v.X; dense[3 * i + 1] = v.Y; dense[3 * i + 2] = v.Z;
                    }
                    var cpb = BsplineFit.InterpolateCurveChord(dense, out var knotsb);
                    if (cpb == null || cpb.Length != dense.Length || cpb.Any(v => double.IsNaN(v) || double.IsInfinity(v))) return null;
                    var cp = new Vec3[n + 1];
                    for (int i = 0; i <= n; i++) cp[i] = new Vec3(cpb[3 * i], cpb[3 * i + 1], cpb[3 * i + 2]);
                    double err = 0;
                    // Checks the centres of 2n equal parameter cells against the ideal line or
                    // circle, and stops at the first miss over 2 nm.
                    for (int i = 0; i < 2 * n && err <= 2e-9; i++) err = Math.Max(err, Miss(SkinMath.CubicPoint(cp, knotsb, (i + 0.5) / (2 * n))));
                    if (err <= 2e-9) return (cp, knotsb);
                }
            }
            catch (Exception) { }
            // Reached when every n up to 128 fails or an exception occurs, which sends FitEdge on
            // to its general fit.
            return null;
        }
    }
}
