/*
 * Splits connected runs of clamped cubic B-splines where they cross an edge curve, and gives each
 * piece to one of the two faces that meet at that edge. Parts drives the work. Crossings flattens
 * the runs and the edge into a plane, finds the hits, and rejects grazing or non-alternating ones.
 * Chains then builds the two closed-loop halves between the two crossings, and a point-in-polygon
 * test or a nearest-chain test decides which half holds the reference point. Each run is then cut
 * with Split at its crossings, and the pieces alternate sides. OffsetEdge, GapToOffset and KinkDeg
 * sample the edge, project the samples onto surfaces through ProjectRun, and measure offsets and
 * normal angles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools {

/// <summary>
/// Crossing detection and per-surface splitting for Skin: each connected run of curves is
/// intersected, in the cap face's plane, with the edge between the two faces, and split at the
/// crossings into pieces that go to the two adjacent faces.
/// </summary>
public static class SkinCross {

    /// <summary>
    /// Split snaps the split parameter to an existing knot when the curve points at the two
    /// parameters lie closer than this distance, so no near-duplicate knot is inserted.
    /// </summary>
    public const double SnapLength = 2e-7;

    // --- curve splitting -------------------------------------------------------------------

    /// <summary>
    /// Split the clamped cubic at a parameter in [0,1] by knot insertion (De Boor) until the
    /// knot has multiplicity three. A knot lying close to the parameter, at the same point of the
    /// curve, is snapped to first.
    /// </summary>
    public static void Split(Vec3[] cp, double[] knots, double t, out Vec3[] left, out double[] leftKnots, out Vec3[] right, out double[] rightKnots) {
        left = right = null; leftKnots = rightKnots = null;
        // A split at either end returns the whole curve as one half and leaves the other half
        // null; AddChain and Parts treat null as no piece.
        if (t <= 1e-12) { right = (Vec3[])cp.Clone(); rightKnots = (double[])knots.Clone(); return; }
        if (t >= 1 - 1e-12) { left = (Vec3[])cp.Clone(); leftKnots = (double[])knots.Clone(); return; }
        var P = new List<Vec3>(cp);
        var K = new List<double>(knots);
        // a knot already present at (or at the same point as) the parameter is used as the
        // parameter, so the halves use that exact knot
        foreach (double k in knots) if (k > 1e-12 && k < 1 - 1e-12 && Math.Abs(k - t) < 0.01 && (Math.Abs(k - t) < 1e-9 || (SkinMath.CubicPoint(cp, knots, k) - SkinMath.CubicPoint(cp, knots, t)).Length < SnapLength)) { t = k; break; }
        // De Boor insertion for a clamped cubic until t is a knot three times over
        while (K.Count(x => Math.Abs(x - t) < 1e-12) < 3) {
            // Finds the span index with K[i] <= t < K[i+1], taking the last such span; 3 is the
            // first span after the four clamped zero knots.
            int k = 3;
            for (int i = 0; i + 1 < K.Count; i++) if (K[i] <= t && t < K[i + 1]) k = i;
            var np = new List<Vec3>(P.Count + 1);
            // Control points up to k-3 are kept, those after k shift by one, and the three in
            // between are blended. With knots [0,0,0,0,1,1,1,1] and t=0.5, k=3 and every alpha is
            // (0.5-0)/(1-0)=0.5.
            for (int i = 0; i <= P.Count; i++) {
                if (i <= k - 3) np.Add(P[i]);
                else if (i > k) np.Add(P[i - 1]);
                else { double a = (t - K[i]) / (K[i + 3] - K[i]); np.Add(P[i - 1] * (1 - a) + P[i] * a); }
            }
            // Each pass inserts t once, so a new parameter takes three passes, and a snapped
            // existing single knot takes two; snapping makes t exactly equal so the count sees it.
            P = np; K.Insert(k + 1, t);
        }
        // at is the first copy of t in K. The halves share control point P[at-1], which is the
        // split point. For a single Bezier segment split at 0.5, K becomes
        // [0,0,0,0,.5,.5,.5,1,1,1,1], P has 7 points, at=4, left is P0..P3 and right is P3..P6.
        int at = 0;
        while (Math.Abs(K[at] - t) > 1e-12) at++;
        left = new Vec3[at]; P.CopyTo(0, left, 0, at);
        right = new Vec3[P.Count - at + 1]; P.CopyTo(at - 1, right, 0, right.Length);
        // clamped knots located over [0,1] in each half's own parameter
        leftKnots = new double[at + 3 + 1];
        for (int i = 0; i < at; i++) leftKnots[i] = Math.Min(1, K[i] / t);
        for (int i = at; i <= at + 3; i++) leftKnots[i] = 1;
        // The right knots are one leading zero followed by K[at..] mapped by (K-t)/(1-t), so the
        // three copies of t become zeros and the vector is clamped again.
        rightKnots = new double[right.Length + 3 + 1];
        rightKnots[0] = 0;
        for (int i = at; i < K.Count; i++) rightKnots[1 + i - at] = Math.Max(0, Math.Min(1, (K[i] - t) / (1 - t)));
    }

    /// <summary>
    /// Crossings of the runs with the edge, flattened into the plane through o with normal n:
    /// sampled polylines are intersected segment by segment and each hit is refined by Newton's
    /// method. grazes is set for nearly tangential, coinciding or non-alternating crossings.
    /// </summary>
    public static List<Crossing> Crossings(IList<(Vec3[] cp, double[] knots)> runs, Vec3 o, Vec3 n, Vec3 ex,
        Func<double, Vec3> edge, double s0, double s1, out bool grazes, int edgeSteps = 128) {
        grazes = false;
        // Flat gives 2D coordinates of a point relative to o, along ex and along n×ex.
        Vec3 ey = n.Cross(ex);
        Vec2 Flat(Vec3 q) => new Vec2((q - o).Dot(ex), (q - o).Dot(ey));
        Vec2 Run2(int ri, double t) => Flat(SkinMath.CubicPoint(runs[ri].cp, runs[ri].knots, t));
        // Edge2 clamps s into [s0,s1], so Newton steps and finite differences never evaluate the
        // edge outside its range.
        Vec2 Edge2(double s) => Flat(edge(Math.Max(s0, Math.Min(s1, s))));
        // sampled polyline of the edge, for a cheap segment-vs-segment prefilter
        var ep = new Vec2[edgeSteps + 1];
        for (int k = 0; k <= edgeSteps; k++) ep[k] = Edge2(s0 + (s1 - s0) * k / edgeSteps);
        var found = new List<Crossing>();
        for (int ri = 0; ri < runs.Count; ri++) {
            // The run gets at least 16 polyline segments, or four per control point; 7 control
            // points give 28.
            int rn = Math.Max(16, 4 * runs[ri].cp.Length);
            var rp = new Vec2[rn + 1];
            for (int k = 0; k <= rn; k++) rp[k] = Run2(ri, (double)k / rn);
            for (int a = 0; a < rn; a++) {
                Vec2 A0 = rp[a], A1 = rp[a + 1];
                double minx = Math.Min(A0.X, A1.X), maxx = Math.Max(A0.X, A1.X), miny = Math.Min(A0.Y, A1.Y), maxy = Math.Max(A0.Y, A1.Y);
                for (int b = 0; b < edgeSteps; b++) {
                    Vec2 B0 = ep[b], B1 = ep[b + 1];
                    // Bounding-box rejection skips segment pairs whose extents cannot overlap.
                    if (Math.Max(B0.X, B1.X) < minx || Math.Min(B0.X, B1.X) > maxx || Math.Max(B0.Y, B1.Y) < miny || Math.Min(B0.Y, B1.Y) > maxy) continue;
                    // params: P = A0 + (A1-A0) t = B0 + (B1-B0) s
                    double den = Cross2D(A1 - A0, B1 - B0);
                    // Parallel segment pairs are skipped, so an overlap along parallel segments
                    // yields no hit from that pair.
                    if (Math.Abs(den) < 1e-30) continue;
                    // Cramer's rule on A0 + dA t = B0 + dB s, using 2D cross products.
                    double t = Cross2D(B0 - A0, B1 - B0) / den;
                    double s = Cross2D(B0 - A0, A1 - A0) / den;
                    // A 5% margin past each segment end keeps hits at shared sample points;
                    // duplicates are dropped further down.
                    if (t < -0.05 || t > 1.05 || s < -0.05 || s > 1.05) continue;
                    // Newton refine in (t, s) on F = Run2 - Edge2
                    double T = Math.Max(0, Math.Min(1, (a + t) / rn));
                    double S = Math.Max(s0, Math.Min(s1, s0 + (s1 - s0) * (b + s) / edgeSteps));
                    // The edge step is scaled to the edge's parameter range so both difference
                    // steps are relative.
                    double ht = 1e-5, hs = (s1 - s0) * 1e-5;
                    bool ok = false; Vec2 Dt = default, De = default;
                    for (int it = 0; it < 40; it++) {
                        Vec2 F = Run2(ri, T) - Edge2(S);
                        double t0 = Math.Max(0, T - ht), t1 = Math.Min(1, T + ht);
                        double s0b = Math.Max(s0, S - hs), s1b = Math.Min(s1, S + hs);
                        // Central differences, which become one-sided at the parameter bounds
                        // because t0, t1, s0b and s1b are clamped.
                        Dt = (Run2(ri, t1) - Run2(ri, t0)) * (1.0 / (t1 - t0));
                        De = (Edge2(s1b) - Edge2(s0b)) * (1.0 / (s1b - s0b));
                        if (F.Length < 1e-12) { ok = true; break; }
                        // Solves Dt·dt − De·ds = −F by Cramer's rule, with D the determinant of
                        // the 2×2 Jacobian.
                        double D = Cross2D(Dt, De * -1);
                        if (Math.Abs(D) < 1e-30) break;
                        double dt = Cross2D(F * -1, De * -1) / D, ds = Cross2D(Dt, F * -1) / D;
                        T = Math.Max(0, Math.Min(1, T + dt)); S = Math.Max(s0, Math.Min(s1, S + ds));
                    }
                    // After 40 iterations or a singular Jacobian, the hit is still accepted if the
                    // residual is below 1e-9.
                    if (!ok && (Run2(ri, T) - Edge2(S)).Length < 1e-9) ok = true;
                    if (!ok) continue;
                    var q = edge(S);
                    // Neighbouring segment pairs can converge to the same hit because of the 5%
                    // margins; a hit within 1e-8 of one already found is dropped.
                    if (found.Any(c => (c.Point - q).Length < 1e-8)) continue;
                    // crossing angle; grazing when nearly tangential
                    double cosA = Dt.Length < 1e-30 || De.Length < 1e-30 ? 0 : Cross2D(Dt, De) / (Dt.Length * De.Length);
                    if (Math.Abs(cosA) < Math.Sin(3.0 * Math.PI / 180)) grazes = true;
                    found.Add(new Crossing { Run = ri, T = T, S = S, Point = q, Way = cosA > 0 ? +1 : -1 });
                }
            }
        }
        // Sorting by run, then by T, orders the crossings along the closed sequence of runs.
        found = found.OrderBy(c => c.Run).ThenBy(c => c.T).ToList();
        // two crossings of the same spot: its angle is unreliable
        for (int a = 0; a < found.Count; a++) for (int b = a + 1; b < found.Count; b++) if ((found[a].Point - found[b].Point).Length < 1e-6) grazes = true;
        // Around a closed outline, consecutive crossings (last and first included) must alternate
        // in Way; equal neighbours mark a touch rather than a crossing.
        for (int k = 0; k < found.Count; k++) if (found.Count > 1 && found[k].Way == found[(k + 1) % found.Count].Way) grazes = true;
        return found;
    }

    public struct Crossing {
        public int Run;       // index into the run list
        public double T;      // parameter in the run
        public double S;      // parameter along the edge
        public Vec3 Point;
        public int Way;       // +1 or -1, the sense in which the run crosses the edge
    }

    /// <summary>
    /// The two chains of runs between crossings a and b: first runs from a to b along the runs,
    /// second from b round to a.
    /// </summary>
    public static void Chains(IList<(Vec3[] cp, double[] knots)> runs, Crossing a, Crossing b, out List<(Vec3[], double[])> first, out List<(Vec3[], double[])> second) {
        first = new List<(Vec3[], double[])>(); second = new List<(Vec3[], double[])>();
        int runCount = runs.Count;
        // Splits at b.T first. a.T is then rescaled into the left half, whose knots map [0,b.T] to
        // [0,1]; a.T=0.2 and b.T=0.8 give 0.25. This relies on a.T < b.T.
        if (a.Run == b.Run) {
            // two crossings in one run: split it at both, so the first chain is the piece between them
            Split(runs[a.Run].cp, runs[a.Run].knots, b.T, out var l1, out var lk1, out var r1, out var rk1);
            Vec3[] l2 = null; double[] lk2 = null;
            double ta = b.T <= 1e-12 ? 0 : a.T / b.T;
            var part2 = l1; var part2K = lk1;
            if (l1 != null) Split(l1, lk1, ta, out l2, out lk2, out part2, out part2K);
            AddChain(first, part2, part2K);
            AddChain(second, r1, rk1);
            // The second chain takes b's tail, then every other run cyclically, starting after
            // a.Run and excluding a.Run itself, then the head before a.
            for (int i = 1; i < runCount; i++) AddChain(second, runs[(a.Run + i) % runCount].cp, runs[(a.Run + i) % runCount].knots);
            AddChain(second, l2, lk2);
        } else {
            Split(runs[a.Run].cp, runs[a.Run].knots, a.T, out var lp, out var lkn, out var rp, out var rkn);
            Split(runs[b.Run].cp, runs[b.Run].knots, b.T, out var lp2, out var lkn2, out var rp2, out var rkn2);
            // chain from crossing a to crossing b: a's tail, intermediate runs, b's head
            AddChain(first, rp, rkn);
            // This assumes a.Run < b.Run, which the sorted crossing order gives.
            for (int i = a.Run + 1; i < b.Run; i++) AddChain(first, runs[i].cp, runs[i].knots);
            AddChain(first, lp2, lkn2);
            // other chain: b's tail, the long way round, a's head
            AddChain(second, rp2, rkn2);
            // Walks forward from b.Run and wraps past the last run until it reaches a.Run.
            for (int i = 1; (b.Run + i) % runCount != a.Run; i++) AddChain(second, runs[(b.Run + i) % runCount].cp, runs[(b.Run + i) % runCount].knots);
            AddChain(second, lp, lkn);
        }
    }

    /// <summary>
    /// OnFirst tells whether the piece lies on the same side as onFirst. FromCrossing and
    /// ToCrossing tell whether the piece starts or ends at a crossing rather than at a run end.
    /// </summary>
    public sealed class Part { public int Run; public Vec3[] Cp; public double[] Knots; public bool OnFirst; public bool FromCrossing, ToCrossing; }

    /// <summary>
    /// The runs split at their two crossings with the edge, each piece marked with the face it
    /// goes to. Returns null with the reason in why when the runs do not cross the edge cleanly
    /// twice or the side of onFirst (or of onOutline) cannot be decided.
    /// </summary>
    public static List<Part> Parts(IList<(Vec3[] cp, double[] knots)> runs, Vec3 o, Vec3 n, Vec3 ex,
        Func<double, Vec3> edge, double s0, double s1, Vec3 onFirst, double clear, out Crossing[] crossings, out string why,
        Vec3? onOutline = null) {
        why = null;
        var cs = Crossings(runs, o, n, ex, edge, s0, s1, out bool grazes);
        crossings = cs.ToArray();
        if (grazes) { why = "its outline touches the edge between the faces"; return null; }
        if (cs.Count != 2) { why = cs.Count == 0 ? "its outline does not cross the edge between the faces" : "its outline crosses the edge between the faces " + cs.Count + " times"; return null; }
        // A crossing within 1e-6 of a run end would leave a split half with no length.
        if (cs.Any(c => c.T < 1e-6 || c.T > 1 - 1e-6)) { why = "a corner of it lies on the edge between the faces"; return null; }
        Vec3 ey = n.Cross(ex);
        Vec2 Flat(Vec3 q) => new Vec2((q - o).Dot(ex), (q - o).Dot(ey));
        var outline = cs[0]; var other = cs[1];
        Chains(runs, outline, other, out var first, out var second);
        var poly = new List<Vec2>();
        // The first chain sampled at 24 points per run, with each end point left out, followed by
        // the edge traced back from the second crossing to the first, closes a polygon.
        foreach (var (cp, kn) in first) for (int k = 0; k < 24; k++) poly.Add(Flat(SkinMath.CubicPoint(cp, kn, k / 24.0)));
        for (int k = 0; k <= 48; k++) poly.Add(Flat(edge(other.S + (outline.S - other.S) * k / 48.0)));
        var on = Flat(onFirst);
        bool firstSide = false; double dEdge = double.MaxValue;
        // Even-odd ray cast toward +X: firstSide toggles at each polygon edge the ray crosses, so
        // an odd count means onFirst is inside the first chain's loop.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) if ((poly[i].Y > on.Y) != (poly[j].Y > on.Y) && on.X < (poly[j].X - poly[i].X) * (on.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) firstSide = !firstSide;
        // The smallest planar distance from onFirst to the edge between the two crossings, over 97
        // samples.
        for (int k = 0; k <= 96; k++) { double t = Math.Min(outline.S, other.S) + Math.Abs(outline.S - other.S) * k / 96.0; dEdge = Math.Min(dEdge, (Flat(edge(t)) - on).Length); }
        // With onOutline given, the ray-cast result is replaced by the nearer chain, and the call
        // is rejected when the two distances differ by less than clear.
        if (onOutline is { } there) {
            // the side is the one whose chain passes nearer to the point on the outline
            var q1 = Flat(there);
            double dOnFirst = ProbeChain(first), dOnSecond = ProbeChain(second);
            if (Math.Abs(dOnFirst - dOnSecond) < clear) { why = "its outline's point lies on the edge between the faces"; return null; }
            firstSide = dOnFirst < dOnSecond;
            double ProbeChain(List<(Vec3[], double[])> chain) { double dd = double.MaxValue; foreach (var (cp, kn) in chain) for (int k = 0; k <= 200; k++) dd = Math.Min(dd, (Flat(SkinMath.CubicPoint(cp, kn, k / 200.0)) - q1).Length); return dd; }
        }
        else if (dEdge < clear) { why = "its middle lies on the edge between the faces"; return null; }
        var parts = new List<Part>();
        for (int r = 0; r < runs.Count; r++) {
            // the run's crossings in order along its own parameter
            var onThis = cs.Where(c => c.Run == r).OrderBy(c => c.T).ToList();
            // Runs strictly between the two crossing runs lie on the first chain, and so does the
            // head of other.Run when it differs from outline.Run.
            bool between = (r > outline.Run && r < other.Run) || (r == other.Run && r > outline.Run);
            if (r == outline.Run && r != other.Run) between = false;
            var rest = runs[r].cp; var restK = runs[r].knots;
            double consumed = 0;
            bool piece = false;
            // the piece in front of each crossing is the one just split off; the last is the end's
            bool side = r == outline.Run ? false : between;
            foreach (var cr in onThis) {
                // Rescales T into the remaining tail, which covers [consumed,1]; consumed 0.3 and
                // T 0.65 give u=0.5.
                double u = (cr.T - consumed) / (1 - consumed);
                Split(rest, restK, u, out var head, out var headK, out var tail, out var tailK);
                // A null half or a half with fewer than four control points means the split fell
                // at an end.
                if (head == null || tail == null || head.Length < 4 || tail.Length < 4) { why = "a corner of it lies on the edge between the faces"; return null; }
                parts.Add(new Part { Run = r, Cp = head, Knots = headK, OnFirst = side == firstSide, FromCrossing = piece, ToCrossing = true });
                rest = tail; restK = tailK; consumed = cr.T; piece = true; side = !side;
            }
            parts.Add(new Part { Run = r, Cp = rest, Knots = restK, OnFirst = side == firstSide, FromCrossing = piece, ToCrossing = false });
        }
        // a part whose control polygon is almost of no length is degenerate
        foreach (var q in parts) { double len = 0; for (int k = 0; k + 1 < q.Cp.Length && len < 2e-5; k++) len += (q.Cp[k + 1] - q.Cp[k]).Length; if (len < 2e-5) { why = "a corner of it lies on the edge between the faces"; return null; } }
        return parts;
    }

    // --- offset and tangency checks --------------------------------------------------------

    /// <summary>
    /// Sample the edge between sa and sb, project each sample onto the face and return the points
    /// offset from the face by distance there. offFace is the largest distance of a sample from
    /// its projection on the face.
    /// </summary>
    public static Vec3[] OffsetEdge(NurbsSurface face, double distance, Func<double, Vec3> edge, double sa, double sb,
        int count, out double offFace) {
        // At least two samples, so count-1 is never zero.
        count = Math.Max(2, count);
        var P = new Vec3[count];
        for (int k = 0; k < count; k++) P[k] = edge(sa + (sb - sa) * k / (count - 1));
        var hits = face.ProjectRun(P);
        offFace = 0;
        var Q = new Vec3[count];
        for (int k = 0; k < count; k++) {
            // offFace keeps the worst distance between an edge sample and its projected surface
            // point.
            offFace = Math.Max(offFace, (face.Point(hits[k].Item1, hits[k].Item2) - P[k]).Length);
            Q[k] = SkinMath.Offset(face, hits[k].Item1, hits[k].Item2, distance);
        }
        return Q;
    }

    /// <summary>How far the points lie from the surface offset by distance.</summary>
    public static double GapToOffset(NurbsSurface other, double distance, IList<Vec3> pts) {
        var hits = other.ProjectRun(pts);
        double gap = 0;
        // The largest distance over the points; an empty list gives 0.
        for (int k = 0; k < pts.Count; k++) gap = Math.Max(gap, (SkinMath.Offset(other, hits[k].Item1, hits[k].Item2, distance) - pts[k]).Length);
        return gap;
    }

    /// <summary>
    /// Largest angle in degrees between the two faces' normals, each multiplied by its side,
    /// at samples along the edge.
    /// </summary>
    public static double KinkDeg(NurbsSurface a, double sideA, NurbsSurface b, double sideB,
        Func<double, Vec3> edge, double sa, double sb, int count) {
        count = Math.Max(2, count);
        var P = new Vec3[count];
        for (int k = 0; k < count; k++) P[k] = edge(sa + (sb - sa) * k / (count - 1));
        var ha = a.ProjectRun(P);
        var hb = b.ProjectRun(P);
        double worst = 0;
        for (int k = 0; k < count; k++) {
            // A side of -1 flips that face's normal before the angle is measured.
            var na = a.Normal(ha[k].Item1, ha[k].Item2) * sideA;
            var nb = b.Normal(hb[k].Item1, hb[k].Item2) * sideB;
            // Clamps the dot product so rounding past ±1 cannot make Acos return NaN.
            double d = Math.Max(-1, Math.Min(1, na.Dot(nb)));
            worst = Math.Max(worst, Math.Acos(d) * 180 / Math.PI);
        }
        return worst;
    }

    /// <summary>
    /// The z component of the 3D cross product; it is positive when b turns counter-clockwise from
    /// a.
    /// </summary>
    internal static double Cross2D(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;
    /// <summary>
    /// Drops null pieces and pieces with fewer than four control points, so a split at a run end
    /// adds nothing.
    /// </summary>
    internal static void AddChain(List<(Vec3[], double[])> to, Vec3[] cp, double[] kn) { if (cp != null && cp.Length >= 4) to.Add((cp, kn)); }
}
}
