/*
 * Checks why a set of fronts fails to close into a sheet, steers a surface point onto a line, and
 * reads the edges two picked faces share as fitted cubics. Unsound first checks that each loop's
 * edges join end to start and that each edge's curve ends on its vertices. It then counts how
 * often each edge is used in each sense, and it stops collecting findings once it has about a
 * dozen. SharedEdges first gives each shared edge a parameter range that runs from its start
 * vertex to its end vertex. It then tries FitEdge, falls back to FitEdgeBest, and keeps a fit only
 * if the fitted middle lies on the edge. Per-thread fields keep counters and notes between calls,
 * and MissingCurve leaves a note for the next error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        internal static bool AcrossTrace;
        [ThreadStatic]
        private static int _acrossMade;

        /// <summary>A note on the edge that had no curve, added to the next error message.</summary>
        [ThreadStatic]
        private static string _missingWhat;

        internal static int LastAcross;

        /// <summary>
        /// A null edge gives an empty note. Otherwise lengths are scaled by 1000 to mm and
        /// tolerances by 1e9 to nm, so ends 0.002 apart read "2 mm between its ends" and a Tol of
        /// 5e-9 reads "tolerance 5 nm".
        /// </summary>
        private static void MissingCurve(E e)
        {
            _missingWhat = e == null ? "" :
                " (" + (e.What ?? "an edge") + (e.A != null && e.B != null ? string.Format(", {0:0.######} mm between its ends", (e.A.P - e.B.P).Length * 1000.0) : "")
                + (e.Tol > 0 ? string.Format(", tolerance {0:0.#} nm", e.Tol * 1e9) : "") + ")";
        }

        /// <summary>What was wrong that we could say about it.</summary>
        private static string Unsound(List<F> fronts, Picked pf, List<PadGeo> pads)
        {
            // Any exception while looking turns into a short bracketed note, so the caller can
            // still build its message.
            try
            {
                var saw = new List<string>();
                var looked = new HashSet<E>();
                Dictionary<E, (int used, int neg, string by)> uses;
                // The first pass walks every loop of every front and stops adding findings once
                // six have been collected.
                foreach (var f in fronts)
                    foreach (var loop in f.Loops)
                        for (int i = 0; i < loop.Length && saw.Count < 6; i++)
                        {
                            // The modulo wraps the last edge around to the first, so the join that
                            // closes the loop is checked too.
                            var (e, s) = loop[i]; var (n, ns) = loop[(i + 1) % loop.Length];
                            // An edge without vertices cannot be checked for joins; it is reported
                            // only when it shares its loop with other edges.
                            if (e.A == null || n.A == null) { if (loop.Length > 1) saw.Add($"a closed edge among {loop.Length} in a loop of a {f.Role}"); continue; }
                            // A positive sense runs the edge from A to B, so its end is B; a
                            // non-positive sense runs it from B to A.
                            var end = s > 0 ? e.B : e.A;
                            var next = ns > 0 ? n.A : n.B;
                            // Vertices are compared as objects, so two distinct vertices at the
                            // same spot are still reported, with their gap in µm.
                            if (end != next) saw.Add($"in a loop of a {f.Role} ({loop.Length} edges) edge {i} ({e.What ?? "an edge"}, sense {s}) ends {(end.P - next.P).Length * 1e6:0.###} µm from where edge {(i + 1) % loop.Length} ({n.What ?? "an edge"}, sense {ns}) starts — not the same vertex");
                            // Each edge's curve is checked only once, even when two loops use it.
                            if (looked.Add(e))
                            {
                                var crv0 = e.Curve();
                                if (crv0 == null) { saw.Add("no curve: " + (e.What ?? "an edge")); }
                                else
                                {
                                    double t0, t1; bool _c, _p;
                                    ((ICurve)crv0).GetEndParams(out t0, out t1, out _c, out _p);
                                    if (((ICurve)crv0).Evaluate2(t0, 0) is double[] c0 && ((ICurve)crv0).Evaluate2(t1, 0) is double[] c1)
                                    {
                                        var p0 = new Vec3(c0[0], c0[1], c0[2]);
                                        var p1 = new Vec3(c1[0], c1[1], c1[2]);
                                        double atStart = (p0 - e.A.P).Length, atEnd = (p1 - e.B.P).Length;
                                        // Swapped-end distance: if both ends match the opposite
                                        // vertices within tolerance, the curve is reported as
                                        // running the other way.
                                        double turned = Math.Max((p1 - e.A.P).Length, (p0 - e.B.P).Length);
                                        // The tolerance is the largest of the edge's and both
                                        // vertices' tolerances, but at least 1e-8; for example,
                                        // Tol 2e-8 with A.Tol 5e-7 gives 5e-7.
                                        double tol = Math.Max(1e-8, Math.Max(e.Tol, Math.Max(e.A.Tol, e.B.Tol)));
                                        if (Math.Max(atStart, atEnd) > tol)
                                            saw.Add($"{e.What ?? "an edge"} of a {f.Role}: its curve ends {atStart * 1e6:0.####} / {atEnd * 1e6:0.####} µm from its vertices ({(turned < tol ? "it runs the other way" : $"tolerance {tol * 1e6} µm")})");
                                    }
                                }
                            }
                        }
                // Second pass: for each edge, count its uses with positive sense and with
                // non-positive sense, and join the roles of the fronts that use it with " + ".
                uses = new Dictionary<E, (int used, int neg, string by)>();
                foreach (var f in fronts)
                    foreach (var loop in f.Loops)
                        foreach (var (e, s) in loop)
                        {
                            uses.TryGetValue(e, out var v);
                            uses[e] = (v.used + (s > 0 ? 1 : 0), v.neg + (s <= 0 ? 1 : 0), (v.by == null ? "" : v.by + " + ") + f.Role);
                        }
                foreach (var kv in uses)
                {
                    var (used, neg, by) = kv.Value; var e = kv.Key;
                    // A rim edge must be used exactly once in total, and an inner edge exactly
                    // once each way. An inner edge with used 2 and neg 0 is reported, as is a rim
                    // edge used once each way.
                    if ((e.Boundary ? used + neg != 1 : used != 1 || neg != 1) && saw.Count < 12)
                        saw.Add($"{e.What ?? "an edge of the body"} ({(e.Boundary ? "rim" : "inside the sheet")}) is used {used} time(s) one way and {neg} the other, by: {by}");
                }
                // Pads whose Over is set but not DoneA each add a finding, with the notch bounds
                // and where the edge starts, in mm.
                foreach (var pad in pads.Where(p => p.Over != null && !p.Over.DoneA))
                    saw.Add($"a shape over two faces stands on this face, but its notch — {pad.Over.SLow:0.######} … {pad.Over.SHigh:0.######} of an edge {(pad.Over.Edge.S - pad.Over.Edge.E).Length * 1000:0.###} mm long, " +
                            $"from ({pad.Over.Edge.S.X * 1e3:0.###}, {pad.Over.Edge.S.Y * 1e3:0.###}, {pad.Over.Edge.S.Z * 1e3:0.###}) — was put into none of the face's edges");
                int notches = pf.Notches.Count;
                int overs = pads.Count(p => p.Over != null);
                // The summary counts come first; the findings follow, or a note that every check
                // passed.
                return $" [{fronts.Count} faces, {pads.Count} shape(s), {overs} of them over two faces, {notches} notch(es) in this face's edges"
                     + (saw.Count > 0 ? ": " + string.Join("; ", saw) : "; its loops close and its curves end on their vertices") + "]";
            }
            catch (Exception ex) { return " [not looked into: " + ex.Message + "]"; }
        }

        /// <summary>Newton steps in (u, v) until the surface point, offset by <paramref name="d"/> along its normal, lies on the line through <paramref name="p"/> across <paramref name="ex"/> and <paramref name="ey"/>. False where the best one stays farther than <paramref name="slack"/>.</summary>
        private static bool NearLine(NurbsSurface s, double d, Vec3 p, Vec3 ex, Vec3 ey, ref double u, ref double v, out Vec3 hit, double slack)
        {
            hit = default;
            // cu, cv and hit track the best iterate; dist starts at MaxValue, so the first step is
            // always recorded.
            double un = u, vn = v, dist = double.MaxValue; double cu = u, cv = v;
            for (int it = 0; it < 40; it++)
            {
                s.Derivatives(un, vn, out var su, out var sv);
                // With d nonzero, the point is pushed along the unit normal su × sv.
                var P = d == 0 ? s.Point(un, vn) : s.Point(un, vn) + su.Cross(sv).Normalized() * d;
                // The residual is the offset from p measured along ex and ey; both components are
                // zero only when P is on the line.
                double vcx = (P - p).Dot(ex), vcy = (P - p).Dot(ey);
                double dd = Math.Sqrt(vcx * vcx + vcy * vcy);
                if (dd < dist) { dist = dd; cu = un; cv = vn; hit = P; }
                if (dd < 1e-13) break;
                // The Jacobian uses only su and sv and ignores how the offset normal changes with
                // (u, v).
                double a1 = su.Dot(ex), a2 = sv.Dot(ex), b1 = su.Dot(ey), b2 = sv.Dot(ey);
                double det = a1 * b2 - a2 * b1;
                if (Math.Abs(det) < 1e-30) break;
                // Cramer's rule solves the 2×2 step, and each new parameter is clamped to the
                // surface's domain.
                double nun = Math.Max(s.UMin, Math.Min(s.UMax, un - (vcx * b2 - vcy * a2) / det));
                double nvn = Math.Max(s.VMin, Math.Min(s.VMax, vn - (-vcx * b1 + vcy * a1) / det));
                // Stops when a step, possibly shrunk by clamping, moves neither parameter.
                if (Math.Abs(nun - un) < 1e-15 && Math.Abs(nvn - vn) < 1e-15) break;
                un = nun; vn = nvn;
            }
            // The best iterate is judged, not the last one; on failure u and v are left as the
            // caller passed them.
            if (dist > slack) return false;
            u = cu; v = cv;
            return true;
        }

        /// <summary>Interpolates the curve between <paramref name="t0"/> and <paramref name="t1"/> with a cubic of ours, doubling the samples until the midpoints lie within EdgeFitTol (or 1024 spans). Null where the fit stays off by more than SharedFitMax.</summary>
        private static (Vec3[], double[])? FitEdgeBest(Curve cut, double t0, double t1, out double worst)
        {
            // A failed evaluation throws, and the catch below turns that into a null result.
            Vec3 At(double w)
            {
                var y = ((ICurve)cut).Evaluate2(w, 0) as double[];
                if (y == null || y.Length < 3) throw new InvalidOperationException();
                return new Vec3(y[0], y[1], y[2]);
            }
            worst = double.MaxValue;
            try
            {
                // Starts with 65 evenly spaced parameter samples, giving 64 spans.
                int spans = 64;
                var pts = new List<Vec3>();
                for (int i = 0; i <= spans; i++) pts.Add(At(t0 + (t1 - t0) * i / spans));
                while (true)
                {
                    var cp = BsplineFit.InterpolateCurveChord(pts.SelectMany(q => new[] { q.X, q.Y, q.Z }).ToArray(), out var knots);
                    // The fit must return exactly one finite control point per sample, or the
                    // attempt is abandoned.
                    if (cp == null || cp.Length != 3 * pts.Count || cp.Any(x => double.IsNaN(x) || double.IsInfinity(x))) return null;
                    var ctrl = new Vec3[spans + 1];
                    for (int i = 0; i <= spans; i++) ctrl[i] = new Vec3(cp[3 * i], cp[3 * i + 1], cp[3 * i + 2]);
                    var chord = new double[spans + 1];
                    // Cumulative chord lengths, normalised to 0…1, give each span's parameter
                    // bounds for NearestOnCubic.
                    for (int i = 1; i <= spans; i++) chord[i] = chord[i - 1] + (pts[i] - pts[i - 1]).Length;
                    // A total length of zero or NaN cannot be normalised, so the attempt gives up.
                    if (!(chord[spans] > 0)) return null;
                    for (int i = 1; i <= spans; i++) chord[i] /= chord[spans];
                    var mids = new List<Vec3>(spans);
                    double dev = 0;
                    for (int i = 0; i < spans; i++)
                    {
                        // Midpoints in the curve's own parameter are samples the fit did not pass
                        // through, so they measure the real deviation.
                        var m = At(t0 + (t1 - t0) * (i + 0.5) / spans);
                        mids.Add(m);
                        dev = Math.Max(dev, NearestOnCubic(ctrl, knots, m, chord[i], chord[i + 1]));
                    }
                    // worst keeps the last deviation, including when null is returned, so callers
                    // can report the best reached.
                    worst = dev;
                    // Spans double 64 → 128 → 256 → 512 → 1024, so there are at most five fits; at
                    // 1024 the result is accepted if it stays within SharedFitMax.
                    if (dev <= EdgeFitTol || spans >= 1024)
                    {
                        if (!(dev <= SharedFitMax)) return null;
                        return (ctrl, knots);
                    }
                    var denser = new List<Vec3>(2 * spans + 1);
                    // Interleaving the old samples with the midpoints gives 2·spans+1 points in
                    // curve order, so every midpoint becomes a sample of the next fit.
                    for (int i = 0; i < spans; i++) { denser.Add(pts[i]); denser.Add(mids[i]); }
                    denser.Add(pts[spans]);
                    pts = denser;
                    spans *= 2;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>The edges the two faces share, each with its ends, tolerance and its curve fitted as a cubic of ours.</summary>
        private static List<SharedFit> SharedEdges(Face2 a, Face2 b)
        {
            // IsTolerant overwrites this by reference for each edge.
            double tolerance = 0;
            void Say(string what)
            {
                if (Dump) Log.Info("Relief", "skin dump: an edge between two picked faces: " + what);
            }
            var fits = new List<SharedFit>();
            // A face with no edges gives an empty list rather than failing.
            var edges = a.GetEdges() as object[] ?? new object[0];
            int shared = 0;
            foreach (var o in edges)
            {
                try
                {
                    var edge = Hold<Edge>(o as Edge);
                    if (edge == null) continue;
                    var faces = edge.GetTwoAdjacentFaces2() as object[];
                    if (faces == null || faces.Length < 2) continue;
                    // An edge is shared when either of its adjacent faces IsSame as b.
                    if (!faces.Any(f => f is Face2 z && z.IsSame(b))) continue;
                    shared++;
                    var curve = Hold<Curve>(edge.GetCurve() as Curve);
                    var prm = edge.GetCurveParams3();
                    var start = (edge.GetStartVertex() as Vertex)?.GetPoint() as double[];
                    var end = (edge.GetEndVertex() as Vertex)?.GetPoint() as double[];
                    // Ends closer than 1e-7 are treated as a closed or degenerate edge and
                    // skipped.
                    if (curve == null || prm == null || start == null || end == null || Dist(start, end) < 1e-7)
                    {
                        Say("closed, of no length or without a curve");
                        continue;
                    }
                    double t0, t1;
                    var atMin = curve.Evaluate2(prm.UMinValue, 0) as double[];
                    var atMax = curve.Evaluate2(prm.UMaxValue, 0) as double[];
                    // t0 must always map to the start vertex; when the curve's range runs from end
                    // to start, t0 and t1 are swapped.
                    if (atMin != null && atMax != null && Dist(atMin, start) < 1e-7 && Dist(atMax, end) < 1e-7)
                    {
                        t0 = prm.UMinValue; t1 = prm.UMaxValue;
                    }
                    else if (atMin != null && atMax != null && Dist(atMin, end) < 1e-7 && Dist(atMax, start) < 1e-7)
                    {
                        t0 = prm.UMaxValue; t1 = prm.UMinValue;
                    }
                    else
                    {
                        // Otherwise both vertices are projected onto the curve and turned back
                        // into parameters. The result is kept only if evaluating those parameters
                        // lands within 1e-7 of the projections.
                        var onStart = curve.GetClosestPointOn(start[0], start[1], start[2]) as double[] ?? start;
                        var onEnd = curve.GetClosestPointOn(end[0], end[1], end[2]) as double[] ?? end;
                        t0 = curve.ReverseEvaluate(onStart[0], onStart[1], onStart[2]);
                        t1 = curve.ReverseEvaluate(onEnd[0], onEnd[1], onEnd[2]);
                        var back0 = curve.Evaluate2(t0, 0) as double[];
                        var back1 = back0 == null ? null : curve.Evaluate2(t1, 0) as double[];
                        if (back1 == null || Dist(back0, onStart) > 1e-7 || Dist(back1, onEnd) > 1e-7)
                        {
                            Say(string.Format("its curve (kind {0}) has no parameters for its ends", curve.Identity()));
                            continue;
                        }
                    }
                    var fit = FitEdge(curve, t0, t1, edge);
                    double off = 0;
                    // off stays 0 when FitEdge succeeds; it is only measured by the fallback.
                    if (!fit.HasValue) fit = FitEdgeBest(curve, t0, t1, out off);
                    if (!fit.HasValue)
                    {
                        Say(string.Format("its curve (kind {0}, {1:0.###} mm between its ends, parameters {2:0.#####} … {3:0.#####}) could not be fitted as a cubic of ours within {4:0} nm (the best: {5:0.#} nm)",
                            curve.Identity(), Dist(start, end) * 1000.0, t0, t1, SharedFitMax * 1e9, off * 1e9));
                        continue;
                    }
                    // The fitted cubic at 0.5 must lie within 1e-7 of the real edge, which catches
                    // fits that pass their ends but stray in between.
                    var mid = SkinMath.CubicPoint(fit.Value.Item1, fit.Value.Item2, 0.5);
                    var onEdge = edge.GetClosestPointOn(mid.X, mid.Y, mid.Z) as double[];
                    if (onEdge == null || onEdge.Length < 3 || (new Vec3(onEdge[0], onEdge[1], onEdge[2]) - mid).Length > 1e-7)
                    {
                        Say("the fitted cubic's middle is not on the edge");
                        continue;
                    }
                    var sf = new SharedFit { S = new Vec3(start[0], start[1], start[2]), E = new Vec3(end[0], end[1], end[2]), Cp = fit.Value.Item1, Knots = fit.Value.Item2, FitOff = off };
                    // A tolerance is recorded only when the edge is tolerant beyond 1e-8;
                    // otherwise Tol keeps its default.
                    if (edge.IsTolerant(ref tolerance) && tolerance > 1e-8) sf.Tol = tolerance;
                    fits.Add(sf);
                    Say(string.Format("read — {0:0.###} mm between its ends, curve kind {1}, {2} control points, {3:0.##} nm off its curve at most, {4}",
                        Dist(start, end) * 1000.0, curve.Identity(), fit.Value.Item1.Length, off * 1e9,
                        sf.Tol > 0 ? string.Format("tolerant {0:0.#} nm", sf.Tol * 1e9) : "not tolerant"));
                }
                catch (Exception ex)
                {
                    if (Dump) Log.Info("Relief", "skin dump: an edge between two picked faces was not read: " + ex.Message);
                }
            }
            // Reports how many edges were seen, shared and read; this is logged only when Dump is
            // on.
            Say(string.Format("{0} edge(s) of the first face, {1} shared with the second, {2} read", edges.Length, shared, fits.Count));
            return fits;
        }

        internal static string LastPlanNote;
        [ThreadStatic] private static int _topsCut, _topsShared, _topsWhole;
        [ThreadStatic] private static int _edgesPlain, _edgesFromCut, _edgesKept;
        [ThreadStatic] private static int _vertexReach; [ThreadStatic] private static double _vertexFar;

        static bool _tagsLostSaid;
        [ThreadStatic] private static List<object> _held;

        internal static bool HeightsByBox;
        internal static bool LetGoAtEnd;
        [System.ThreadStatic] private static int _letGo;

        /// <summary>
        /// Target deviation, in curve units, at which FitEdgeBest stops refining; 2e-9 shows as 2
        /// nm in the messages.
        /// </summary>
        private const double EdgeFitTol = 2e-9;

        internal static bool FaceSense;
        internal static int Repair;
        internal static bool FlipFollow;
        internal static bool SpinAnalytic;
        internal static bool AnyFeature;
        internal static bool KeepNames;
        internal static int SenseWay;
        internal static bool Dump;
        internal static int DevPadsFrom;

        private const int MinSteps = 8;
        [ThreadStatic] private static int _runs;
        [ThreadStatic] private static int _refined;
        [ThreadStatic] private static int _edgePoints;
        private const double FitTol = 2e-9;
        internal static bool TagFaces;
        private const double TopMargin = 0.1;
        internal static bool SizeNote;
    }
}
