/*
 * Builds one face's share of a sheet skeleton. OwnLoops walks each boundary loop's coedges and
 * looks up or creates a shared vertex and edge record in the caller's dictionaries. For each new
 * edge it picks a curve: the body curve itself, a fitted curve, or a trimmed copy. It then widens
 * tolerances from the measured gaps to the face's surfaces and adds the signed loops to the skin
 * face. Because vertexAt and edgeAt persist between calls, an edge met again from a neighbouring
 * face reuses the record and direction fixed the first time. Small geometry helpers and the
 * skeleton, pad, plan and result record types sit beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        internal static bool Enabled = true;
        internal static int DevMaxPads = -1;
        internal static double StepLen = 0.0012;
        internal static bool TrueLines = true;
        internal static int TopSurfaces = 1;
        internal static bool EmbossGuard = true;
        /// <summary>
        /// When set, OwnLoops tries to replace intersection and SP-curve edges with a fitted curve,
        /// either straight from the body curve or from its trimmed copy.
        /// </summary>
        internal static bool PlainBodyEdges = true;
        internal static double DraftSlack = 0.00017453292519943296;
        internal static double NearGap = 0.05;

        /// <summary>
        /// Adds the face's own boundary loops to the skin: every coedge becomes a shared skeleton edge
        /// (keyed by its end points and middle), with a curve cut or fitted to the body edge, its
        /// tolerance measured against the face, and its sense in the loop.
        /// </summary>
        private static bool OwnLoops(Modeler modeler, Face2 face, Picked pf, F skin, Dictionary<(long, long, long), V> vertexAt, Dictionary<string, E> edgeAt, List<V> vertices, List<E> edges, out string why)
        {
            // On success why stays null. Each failure sets why and returns false, but any vertices
            // and edges already added to the caller's lists stay there.
            why = null;
            var loops = (face.GetLoops() as object[])?.Cast<Loop2>().Select(x => Hold(x)).ToList();
            if (loops == null || loops.Count == 0) { why = "no loops"; return false; }
            // This surface and pf.Sw are the two targets each edge is measured against further
            // down.
            Surface surface = pf.Between();
            if (surface == null) { why = "no surface for the face"; return false; }

            // Merges points by Key: points with equal keys share one V, and the first point seen
            // fixes its position.
            V At(double[] p)
            {
                var key = Key(p);
                if (!vertexAt.TryGetValue(key, out var vx))
                {
                    vx = new V { P = new Vec3(p[0], p[1], p[2]) };
                    vertexAt[key] = vx;
                    vertices.Add(vx);
                }
                return vx;
            }

            // Formats a point in millimetres (metres × 1000) for the dump log, or "none" for null.
            string P3(double[] p)
            {
                if (p != null) return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", p[0] * 1000, p[1] * 1000, p[2] * 1000);
                return "none";
            }

            // Holds one array of (edge, ±1) pairs per loop. skin.Loops is only touched after every
            // loop has been read without failure.
            var found = new List<(E, int)[]>();
            foreach (var loop in loops)
            {
                var coEdges = (((ILoop2)loop).GetCoEdges() as object[])?.Cast<CoEdge>().Select(x => Hold(x)).ToList();
                if (coEdges == null || coEdges.Count == 0) { why = "a loop without edges"; return false; }
                var row = new List<(E, int)>();
                foreach (var coEdge in coEdges)
                {
                    Edge edge = Hold(coEdge.GetEdge() as Edge);
                    Curve curve = Hold((edge != null ? edge.GetCurve() : null) as Curve);
                    CurveParamData param = edge != null ? edge.GetCurveParams3() : null;
                    if (curve == null || param == null) { why = "an edge without a curve"; return false; }

                    Curve Cut(double[] head, double[] tail) => curve.CreateTrimmedCurve2(head[0], head[1], head[2], tail[0], tail[1], tail[2]) as Curve;

                    // Ends and middle of the edge's own parameter range. The middle goes into the
                    // edge key, and the ends are compared with the vertices to decide how to fit.
                    var start = curve.Evaluate2(param.UMinValue, 0) as double[];
                    var end = curve.Evaluate2(param.UMaxValue, 0) as double[];
                    var mid = curve.Evaluate2((param.UMinValue + param.UMaxValue) / 2, 0) as double[];
                    if (start == null || end == null || mid == null) { why = "an edge's curve could not be read"; return false; }
                    var r = (edge.GetStartVertex() as Vertex)?.GetPoint() as double[];
                    var s = (edge.GetEndVertex() as Vertex)?.GetPoint() as double[];
                    // An edge counts as closed if a vertex is missing or both vertices give the
                    // same key. Such an edge gets no A/B vertices.
                    bool closed = r == null || s == null || Key(r).Equals(Key(s));
                    // For open edges the two vertex keys are sorted, so both faces' coedges give
                    // the same key whichever way they run. The middle key separates two edges that
                    // share both ends. Closed edges use the middle and start instead, since their
                    // ends coincide.
                    string key = closed
                        ? "closed|" + Key(mid).ToString() + Key(start).ToString()
                        : string.Join("|", new[] { Key(r), Key(s) }.OrderBy(k => k).Select(k => k.ToString())) + "|" + Key(mid).ToString();
                    // Starts as the edge's sense flag and is kept unless a fit or a successful cut
                    // below decides the direction.
                    bool along = param.Sense;

                    // Only the first coedge with this key builds an E; later coedges fall through
                    // and reuse it.
                    if (!edgeAt.TryGetValue(key, out var e))
                    {
                        e = new E();
                        if (closed) e.Curve = () => curve;
                        else
                        {
                            bool plain = false;
                            int kind = curve.Identity();
                            // Only intersection and SP-curve edges are candidates for fitting.
                            bool bodyKind = kind == (int)swCurveTypes_e.INTERSECTION_TYPE || kind == (int)swCurveTypes_e.SPCURVE_TYPE;
                            if (PlainBodyEdges && bodyKind)
                            {
                                // Checks whether the parameter-range ends coincide with the
                                // vertices within 1e-7 m (0.1 µm), in the same order or swapped.
                                bool forward = Dist(start, r) < 1e-7 && Dist(end, s) < 1e-7;
                                bool backward = Dist(start, s) < 1e-7 && Dist(end, r) < 1e-7;
                                // A fit over the full range is tried only when the range ends
                                // match the vertices one way or the other. Otherwise the vertices'
                                // own parameters are tried next.
                                var fit = forward || backward ? FitEdge(curve, param.UMinValue, param.UMaxValue, edge) : null;
                                if (!fit.HasValue)
                                {
                                    try
                                    {
                                        // Fallback: find parameters for the two vertices and
                                        // accept them only if evaluating there lands back within
                                        // 0.1 µm of each vertex. Any exception just leaves fit
                                        // empty.
                                        double u0 = curve.ReverseEvaluate(r[0], r[1], r[2]);
                                        double u1 = curve.ReverseEvaluate(s[0], s[1], s[2]);
                                        var p0 = curve.Evaluate2(u0, 0) as double[];
                                        if (p0 != null)
                                        {
                                            var p1 = curve.Evaluate2(u1, 0) as double[];
                                            if (p1 != null && Dist(p0, r) < 1e-7 && Dist(p1, s) < 1e-7)
                                            {
                                                fit = FitEdge(curve, u0, u1, edge);
                                                // u0 was found at r, so this fit runs from r to s.
                                                if (fit.HasValue) forward = true;
                                            }
                                        }
                                    }
                                    catch (Exception) { }
                                }
                                if (fit.HasValue)
                                {
                                    var points = fit.Value.Item1;
                                    var knots = fit.Value.Item2;
                                    // The stored points and knots are turned into a curve anew
                                    // each time the edge's curve is asked for.
                                    e.Curve = () => FitCurve(modeler, points, knots);
                                    // along is true when the handed-over curve starts at r; A and
                                    // B below are assigned from it.
                                    along = forward;
                                    plain = true;
                                    _edgesPlain++;
                                }
                            }
                            // Body-kind edges that could not be fitted directly are first trimmed,
                            // then fitted to the trimmed curve.
                            bool refit = PlainBodyEdges && !plain && bodyKind;
                            if (!plain)
                            {
                                // If projecting a vertex onto the curve fails or throws, rOn/sOn
                                // keep the raw vertex.
                                double[] rOn = r, sOn = s;
                                try
                                {
                                    if (curve.GetClosestPointOn(r[0], r[1], r[2]) is double[] onR && onR.Length >= 3) rOn = onR;
                                    if (curve.GetClosestPointOn(s[0], s[1], s[2]) is double[] onS && onS.Length >= 3) sOn = onS;
                                }
                                catch { }
                                // Tries raw vertices in both orders, then projected vertices in
                                // both orders. The first cut whose middle lies on the edge wins,
                                // so a trim that takes the wrong stretch of the curve is passed
                                // over.
                                var tries = new[] { (r, s), (s, r), (rOn, sOn), (sOn, rOn) };
                                int hit = -1;
                                string offs = "";
                                for (int i = 0; i < tries.Length && hit < 0; i++)
                                {
                                    Curve cut = null;
                                    try { cut = Cut(tries[i].Item1, tries[i].Item2); } catch { }
                                    // offs collects each try's result ("none" or the middle's
                                    // offset in µm) for the failure message.
                                    if (cut == null) { offs += " none"; continue; }
                                    cut.GetEndParams(out double t0, out double t1, out bool _, out bool _);
                                    var m = cut.Evaluate2((t0 + t1) / 2, 0) as double[];
                                    var onEdge = m == null ? null : edge.GetClosestPointOn(m[0], m[1], m[2]) as double[];
                                    double off = onEdge == null ? double.NaN : Dist(m, onEdge);
                                    offs += string.Format(" {0:0.###} µm", off * 1e6);
                                    // A cut is accepted when its middle is within 1e-7 m of the
                                    // edge. Its direction is taken from whichever vertex lies
                                    // nearer its first point.
                                    if (off < 1e-7)
                                    {
                                        hit = i;
                                        var first = cut.Evaluate2(t0, 0) as double[];
                                        if (first != null) along = Dist(first, r) <= Dist(first, s);
                                    }
                                }
                                // No try matched, so the face fails with a message giving the
                                // curve kind, the vertex gap, the body tolerance and each try's
                                // offset.
                                if (hit < 0)
                                {
                                    double tol = 0;
                                    bool tolerant = edge.IsTolerant(ref tol);
                                    why = string.Format("an edge's curve could not be cut to the edge (curve kind {0}, ends {1:0.###} mm apart, {2}, the vertices {3:0.###} / {4:0.###} µm off the curve; its middle off the edge:{5})",
                                        curve.Identity(), Dist(r, s) * 1000, tolerant ? string.Format("tolerant {0:0.###} µm", tol * 1e6) : "not tolerant", Dist(r, rOn) * 1e6, Dist(s, sOn) * 1e6, offs);
                                    return false;
                                }
                                var head = tries[hit].Item1;
                                var tail = tries[hit].Item2;
                                // Captures the chosen ends, so each call trims a fresh curve
                                // between them.
                                e.Curve = () => Cut(head, tail);
                                // If the refit fails, the plain cut stays as the edge's curve and
                                // is counted in _edgesKept.
                                if (refit)
                                {
                                    var cut = Cut(head, tail);
                                    (Vec3[], double[])? fit = null;
                                    if (cut != null)
                                    {
                                        cut.GetEndParams(out double t0, out double t1, out bool _, out bool _);
                                        fit = FitEdge(cut, t0, t1, edge);
                                    }
                                    if (fit.HasValue)
                                    {
                                        var points = fit.Value.Item1;
                                        var knots = fit.Value.Item2;
                                        e.Curve = () => FitCurve(modeler, points, knots);
                                        _edgesFromCut++;
                                    }
                                    else _edgesKept++;
                                }
                            }
                        }
                        // The body's own edge tolerance is copied only when above 1e-8 m (10 nm).
                        // Otherwise Tol stays -1.
                        double edgeTolerance = 0;
                        if (edge.IsTolerant(ref edgeTolerance) && edgeTolerance > 1e-8) e.Tol = edgeTolerance;
                        if (!closed)
                        {
                            e.A = At(along ? r : s);
                            e.B = At(along ? s : r);
                        }
                        e.Along = along;
                        edgeAt[key] = e;
                        edges.Add(e);
                    }
                    // A reused edge keeps the direction decided when it was built, not the one
                    // computed for this coedge.
                    along = e.Along;
                    // Counts the coedges that use this edge, one per visit from any face.
                    e.Uses++;
                    try
                    {
                        double curveOff = 0;
                        // This is a fresh evaluation of the edge's curve factory, so fitted or cut
                        // edges build a new curve here.
                        var handed = e.Curve();
                        if (handed != null)
                        {
                            handed.GetEndParams(out double h0, out double h1, out bool _, out bool _);
                            // Samples 33 evenly spaced points, both ends included, and keeps the
                            // largest distance to either surface.
                            for (int step = 0; step <= 32; step++)
                            {
                                var p = handed.Evaluate2(h0 + (h1 - h0) * step / 32, 0) as double[];
                                if (p == null || p.Length < 3) continue;
                                foreach (var sf in new[] { pf.Sw, surface })
                                {
                                    var q = sf.GetClosestPointOn(p[0], p[1], p[2]) as double[];
                                    if (q != null) curveOff = Math.Max(curveOff, Dist(p, q));
                                }
                            }
                        }
                        double endOff = 0;
                        foreach (var p in new[] { r, s })
                            foreach (var sf in new[] { pf.Sw, surface })
                            {
                                if (p == null) continue;
                                var q = sf.GetClosestPointOn(p[0], p[1], p[2]) as double[];
                                if (q != null) endOff = Math.Max(endOff, Dist(p, q));
                            }
                        double worst = Math.Max(curveOff, endOff);
                        // Runs for every use, so an edge shared by two faces ends up with the
                        // larger of both measurements. Example: worst 10 nm gives Tol = max(Tol,
                        // 2·10 + 5) = 25 nm. Gaps up to 3 nm leave Tol unchanged.
                        if (worst > 3e-9) e.Tol = Math.Max(e.Tol, 2 * worst + 5e-9);
                        if (Dump)
                        {
                            double bodyTol = 0;
                            bool tolerant = edge.IsTolerant(ref bodyTol);
                            Log.Info("Relief", string.Format("skin dump: a body's edge, ends {0:0.###} mm apart, curve kind {1}: in the body {2}; ",
                                    r != null && s != null ? Dist(r, s) * 1000 : 0, curve.Identity(), tolerant ? string.Format("tolerant {0:0.#} nm", bodyTol * 1e9) : "not tolerant")
                                + string.Format("its curve {0:0.##} nm off the face's surface, its ends {1:0.##} nm; handed over with {2}",
                                    curveOff * 1e9, endOff * 1e9, e.Tol > 0 ? string.Format("{0:0.#} nm", e.Tol * 1e9) : "no tolerance"));
                        }
                        // Vertices are raised to at least their edge's tolerance. Tol's -1 default
                        // means any positive value wins.
                        if (e.Tol > 0)
                        {
                            if (e.A != null) e.A.Tol = Math.Max(e.A.Tol, e.Tol);
                            if (e.B != null) e.B.Tol = Math.Max(e.B.Tol, e.Tol);
                        }
                    }
                    catch (Exception ex)
                    {
                        why = "an edge could not be measured against its face (" + ex.Message + ")";
                        return false;
                    }
                    // The sign is +1 when the coedge's direction in the loop, judged against
                    // SenseWay, agrees with the edge's direction flag, and -1 otherwise.
                    bool withLoop = coEdge.GetSense() == (SenseWay == 0);
                    row.Add((e, withLoop == along ? 1 : -1));
                    if (Dump)
                    {
                        var given = e.Curve();
                        string told = "no curve";
                        if (given != null)
                        {
                            given.GetEndParams(out double g0, out double g1, out bool _, out bool _);
                            var gs = given.Evaluate2(g0, 0) as double[];
                            var ge = given.Evaluate2(g1, 0) as double[];
                            var gm = given.Evaluate2((g0 + g1) / 2, 0) as double[];
                            var onEdge = gm == null ? null : edge.GetClosestPointOn(gm[0], gm[1], gm[2]) as double[];
                            double off = onEdge == null ? double.NaN : Dist(gm, onEdge);
                            told = string.Format("the curve handed over: kind {0}, from {1} to {2}, its middle {3:0.###} µm off the edge", given.Identity(), P3(gs), P3(ge), off * 1e6);
                        }
                        Log.Info("Relief", string.Format("skin dump: a rim edge: curve kind {0}, parameters {1:0.####} … {2:0.####} ({3} … {4}), vertices {5} → {6}, ",
                                curve.Identity(), param.UMinValue, param.UMaxValue, P3(start), P3(end), P3(r), P3(s))
                            + string.Format("flag sense {0}, along its curve {1}, the coedge's sense {2} → in the loop {3}; {4}",
                                param.Sense, along, coEdge.GetSense(), withLoop == along ? "+" : "-", told));
                    }
                }
                found.Add(row.ToArray());
            }
            // The face's own loops go ahead of any loops skin.Loops already holds.
            skin.Loops.InsertRange(0, found);
            return true;
        }

        /// <summary>
        /// Euclidean distance between the first three components of two arrays; neither may be
        /// null.
        /// </summary>
        private static double Dist(double[] a, double[] b)
        {
            return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));
        }

        /// <summary>
        /// Boxes are laid out as [min0, min1, max0, max1]. Touching counts as meeting. Example:
        /// [0,0,1,1] and [1,0,2,1] meet because 1 ≤ 1.
        /// </summary>
        internal static bool BoxesMeet(double[] x, double[] y)
        {
            return y[0] <= x[2] && x[0] <= y[2] && y[1] <= x[3] && x[1] <= y[3];
        }

        /// <summary>
        /// Tests only the first point of each outline against the other; either array being empty
        /// gives false.
        /// </summary>
        internal static bool OneInOther(Vec2[] x, Vec2[] y)
        {
            return x.Length != 0 && y.Length != 0 && (PolyClip.Inside(x[0], y) || PolyClip.Inside(y[0], x));
        }

        /// <summary>
        /// Even-odd ray cast towards +X: each polygon edge whose ends straddle q.Y and whose
        /// crossing lies right of q flips the result. An empty polygon gives false.
        /// </summary>
        internal static bool InPolygon(Vec2[] poly, Vec2 q)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // The straddle test guarantees the two Y values differ, so the division is never
                // by zero. Example: square (0,0),(1,0),(1,1),(0,1) with q = (0.5,0.5): only edge
                // (1,0)-(1,1) crosses, at x = 1 > 0.5, so q is inside.
                if (poly[i].Y > q.Y != poly[j].Y > q.Y && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            }
            return inside;
        }

        internal static double PathLength(Vec3[] pp)
        {
            double length = 0;
            // Sums segment lengths; fewer than two points give 0.
            for (int i = 0; i + 1 < pp.Length; i++) length += (pp[i + 1] - pp[i]).Length;
            return length;
        }

        internal static string Mm(double[] p)
        {
            if (p != null) return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", p[0] * 1000, p[1] * 1000, p[2] * 1000);
            return "none";
        }

        /// <summary>One vertex of a sheet skeleton — a rim corner in model metres.</summary>
        internal sealed class V
        {
            /// <summary>
            /// Position in model metres, shared by every edge whose end key matches.
            /// </summary>
            public Vec3 P;
            public bool Boundary;
            public int Front = -1, Back = -1;
            /// <summary>
            /// -1 means no tolerance has been set; OwnLoops raises it through Math.Max.
            /// </summary>
            public double Tol = -1;
        }
        /// <summary>One edge of a sheet skeleton, as used by its loops.</summary>
        internal sealed class E
        {
            /// <summary>
            /// A factory rather than a stored curve: OwnLoops' closures may build a new curve on
            /// every call.
            /// </summary>
            public System.Func<SolidWorks.Interop.sldworks.Curve> Curve;
            /// <summary>
            /// Start and end vertex of the curve's direction; both stay null for closed edges.
            /// </summary>
            public V A, B;
            public bool Boundary;
            public int Uses;
            public bool Along;
            /// <summary>
            /// -1 means no tolerance; otherwise a distance in metres.
            /// </summary>
            public double Tol = -1;
            public int Front = -1, Back = -1;
        }
        /// <summary>One bounded surface the skeleton sews together from; Loops holds its boundary loops as (edge, sense in the loop) pairs.</summary>
        internal sealed class F
        {
            public System.Func<SolidWorks.Interop.sldworks.Surface> Surface;
            public int Tag;
            /// <summary>
            /// Each pair is an edge and +1 or -1 for whether the loop runs with the edge's
            /// direction.
            /// </summary>
            public List<(SkinBuilder.E, int)[]> Loops = new List<(SkinBuilder.E, int)[]>();
            public string Role = "face";
        }
        internal sealed class Picked
        {
            public SolidWorks.Interop.sldworks.Face2 Face;
            public NurbsSurface Ns;
            public int Kind;
            public SolidWorks.Interop.sldworks.Surface Sw;
            public double NsSide;
            /// <summary>
            /// OwnLoops calls this once per face and measures edges against its result together
            /// with Sw.
            /// </summary>
            public System.Func<SolidWorks.Interop.sldworks.Surface> Between;
            public System.Func<double, double[], SolidWorks.Interop.sldworks.Surface> Offset;
            public System.Action Fresh;
            public List<PadGeo> Pads = new List<PadGeo>();
        }
        /// <summary>One pad's footprint.</summary>
        internal sealed class PadGeo
        {
            public (SkinBuilder.E, int)[] Foot;
            public Vec3 First, Centre;
            public SkinBuilder.F StandsIn;
            /// <summary>
            /// Grows FarBox to include (u, v). FarBox starts inverted, so the first call sets all
            /// four bounds.
            /// </summary>
            public void Far(double u, double v)
            {
                if (u < FarBox[0]) FarBox[0] = u;
                if (u > FarBox[1]) FarBox[1] = u;
                if (v < FarBox[2]) FarBox[2] = v;
                if (v > FarBox[3]) FarBox[3] = v;
            }
            public List<V> Vertices = new List<V>();
            public List<E> Edges = new List<E>();
            public List<F> Faces = new List<F>();
            public List<F> Floors = new List<F>();
            /// <summary>
            /// Laid out as [uMin, uMax, vMin, vMax], unlike the [min0, min1, max0, max1] boxes that
            /// BoxesMeet takes.
            /// </summary>
            public double[] FarBox = new double[] { double.MaxValue, double.MinValue, double.MaxValue, double.MinValue };
        }
        private sealed class Stand
        {
            public int Face;
            public Vec3 O, N, X, First;
            public List<(Vec3[], bool)> Sides;
            public bool Closed;
            public double Tan;
            public int Lean;
        }
        internal sealed class Built
        {
            public Body2 Body;
            public double CheckSeconds;
            public string Note;
            public string UserNote;
            public bool Tagged;
            public int Faults = -1;
            public List<Body2> Sheets = new List<Body2>();
            public List<int> SheetFace = new List<int>();
            public List<double> SheetAt = new List<double>();
        }
        internal sealed class Planned
        {
            public string RestWhy;
            internal double PlanSeconds;
            internal double FaceSeconds;
            internal double GeometrySeconds;
            internal int Runs;
            internal int Refined;
            internal int EdgePoints;
            internal int Heights;
            internal Dictionary<int, SkinBuilder.Picked> Picked = new Dictionary<int, SkinBuilder.Picked>();
            public List<BodyPlacement> Made = new List<BodyPlacement>();
            public List<ReliefRegion> Rest = new List<ReliefRegion>();
            /// <summary>
            /// Starts at double.MaxValue so that the first real gap compared against it becomes the
            /// minimum.
            /// </summary>
            public double ClosestGap = double.MaxValue;
            internal List<object> Held = new List<object>();
        }
        /// <summary>
        /// Compares objects by reference only. Hashing uses RuntimeHelpers.GetHashCode, so any
        /// overridden Equals or GetHashCode is ignored.
        /// </summary>
        private sealed class RefEquals : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object a, object b) => a == b;
            int IEqualityComparer<object>.GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
            public static readonly RefEquals Instance = new RefEquals();
        }
    }
}
