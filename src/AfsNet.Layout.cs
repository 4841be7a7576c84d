/*
 * Fits a network of four-sided patches to a closed outline. It evaluates points, tangents and
 * surface data along the outline by arc length, builds vertices, edges and quads, and collects a
 * sparse symmetric system for the net's points. Boundary edges take their paths and tangents from
 * LoopData, quads link to edges already made, and Sys stores only the lower triangle of each row,
 * in RowMap. The public static settings are shared by every caller in the process: LoopData.At
 * reads Interpolate and JoinInterp, and Quad.Across reads UseCornerSpeed. Edges must exist before
 * Layout.Face uses them, and FindEv belongs after all faces are added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace AdvancedSurfaceTools {
    /// <summary>
    /// Drive each face's outline in its own 2D flat pattern first, then solve a single
    /// global 3D net from those points, rest shapes, and adjacency.
    /// </summary>
    public static partial class AfsNet {

        /// <summary>
        /// How far from an outline point G2 may still ask the guide to move it.
        /// </summary>
        private static double ZoneOfG2(Edge e, LoopData loop, double pct) =>
            Math.Min(0.4 * (e.S1 - e.S0), 0.03 * loop.Length * Math.Min(4.0, 1 + pct / 25.0));

        /// <summary>
        /// The angle the interior must reach: <see cref="InnerTargetDeg"/> when set,
        /// otherwise the panel target.
        /// </summary>
        public static double InnerTarget(AfsOptions o) =>
            InnerTargetDeg > 0 ? InnerTargetDeg : o.AngleTargetDeg;

        /// <summary>
        /// Along the guide, what a panel ends tangent to: its along direction projected
        /// off the loop tangent, so the end line leaves along the face rather than
        /// cutting across. The plain normal where no guide is followed.
        /// </summary>
        private static Vec3 RefNormal(LoopData loop, AfsSpan sp, AfsSample smp, double sArc) {
            // The normal is tangent × inward. For a guide span, the component along the loop
            // direction is removed. If the normal lies along the loop direction, nothing is left,
            // so the plain normal is returned.
            var normal = smp.Tangent.Cross(smp.Inward).Normalized();
            if (sp.Reference != AfsReference.Guide) return normal;
            var along = loop.Direction(sArc);
            var projected = normal - along * normal.Dot(along);
            return projected.Length > 1e-9 ? projected.Normalized() : normal;
        }

        /// <summary>
        /// How far back from a kink a piece is pulled tight, so the chord's bend is
        /// taken there rather than smoothed across the piece.
        /// </summary>
        private static double ZoneOf(Edge e, LoopData loop, double deg) =>
            Math.Min(0.3 * (e.S1 - e.S0), 0.02 * loop.Length * Math.Max(1, Math.Min(5, deg / 2.0)));

        /// <summary>
        /// Keeps t strictly inside the open interval: 0 becomes 1e-6 and 1 becomes 0.999999.
        /// </summary>
        private static double Clamp(double t) => Math.Max(1e-6, Math.Min(0.999999, t));
        /// <summary>
        /// Walks the unit square's border one way round. Side 0 runs along v = 0 with u rising,
        /// side 1 along u = 1 with v rising, side 2 along v = 1 with u falling, and side 3 along u
        /// = 0 with v falling. For example, side 2 at t = 0.25 gives (0.75, 1).
        /// </summary>
        private static (double, double) UvOf(int side, double t) {
            switch (side) {
                case 0: return (t, 0);
                case 1: return (1, t);
                case 2: return (1 - t, 1);
                default: return (0, 1 - t);
            }
        }

        /// <summary>
        /// Starts with a coarse scan of 41 parameters 0.0025 apart around t0, then runs a
        /// golden-section search over ±0.0025 around the best scanned value. Dist clamps its
        /// parameter to [0, 1], so the search never evaluates off the side. dist receives the
        /// smaller of the scanned and refined distances.
        /// </summary>
        private static double Closest(NurbsSurface s, int side, Vec3 p, double t0, out double dist) {
            double Dist(double t) { var (u, v) = UvOf(side, Math.Max(0, Math.Min(1, t))); return (s.Point(u, v) - p).Length; }
            var best = Dist(t0);
            var bt = t0;
            // With t0 = 0.5 the scan covers 0.45 to 0.55. Scan points outside [0, 1] are skipped
            // rather than clamped.
            for (int i = -20; i <= 20; i++) {
                var t = t0 + i * 0.0025;
                if (t < 0 || t > 1) continue;
                var d = Dist(t);
                if (d < best) { best = d; bt = t; }
            }
            double a = Math.Max(0, bt - 0.0025), b = Math.Min(1, bt + 0.0025);
            // Each step keeps 0.618 of the interval. After 50 steps the 0.005-wide bracket shrinks
            // to roughly 2e-13.
            for (int i = 0; i < 50; i++) {
                var m1 = a + (b - a) * 0.382;
                var m2 = a + (b - a) * 0.618;
                if (Dist(m1) < Dist(m2)) b = m2; else a = m1;
            }
            bt = (a + b) / 2;
            dist = Math.Min(best, Dist(bt));
            return bt;
        }
        /// <summary>
        /// One-sided three-point difference (−3f0 + 4f1 − f2) / (2h) with h = 0.001, hence the
        /// factor 500. It gives the derivative of the surface point as the evaluation steps from
        /// the side into the patch.
        /// </summary>
        private static Vec3 CrossDerivative(NurbsSurface sf, int side, double t) {
            var p0 = At(sf, side, t, 0);
            var p1 = At(sf, side, t, 0.001);
            var p2 = At(sf, side, t, 0.002);
            return (p0 * -3 + p1 * 4 - p2) * 500;
        }
        /// <summary>
        /// One-sided four-point second difference (2f0 − 5f1 + 4f2 − f3) / h² with h = 0.001, hence
        /// 1e6. It is taken in the same inward direction as CrossDerivative.
        /// </summary>
        private static Vec3 CrossSecond(NurbsSurface sf, int side, double t) {
            var e0 = At(sf, side, t, 0);
            var e1 = At(sf, side, t, 0.001);
            var e2 = At(sf, side, t, 0.002);
            var e3 = At(sf, side, t, 0.003);
            return (e0 * 2 - e1 * 5 + e2 * 4 - e3) * 1e6;
        }
        /// <summary>
        /// Offsets the side point by d perpendicular to the side, always towards the patch
        /// interior. Side 0 raises v, side 1 lowers u, side 2 lowers v, and side 3 raises u.
        /// </summary>
        private static Vec3 At(NurbsSurface sf, int side, double t, double d) {
            var (u, v) = UvOf(side, t);
            switch (side) {
                case 0: v += d; break;
                case 1: u -= d; break;
                case 2: v -= d; break;
                default: u += d; break;
            }
            return sf.Point(u, v);
        }
        /// <summary>
        /// Returns an unnormalised difference over a 1e-4 parameter step. Its length scales with
        /// the step, so its direction is the useful part.
        /// </summary>
        private static Vec3 Inward(NurbsSurface s, int side, double t) {
            var (u, v) = UvOf(side, t);
            const double e = 1e-4;
            double du = 0, dv = 0;
            switch (side) {
                case 0: dv = e; break;
                case 1: du = -e; break;
                case 2: dv = -e; break;
                default: du = e; break;
            }
            return s.Point(u + du, v + dv) - s.Point(u, v);
        }

        #region Budgets and knot count
        /// <summary>
        /// These are public mutable statics. Changing one affects every later fit in the process,
        /// including fits already relying on the earlier value.
        /// </summary>
        public static double WeightG1 = 1e6, WeightC2 = 1000, WeightG2 = 100, WeightSpeed = 0.01;
        public static int G2Passes = 3;
        public static int StartN = 10, MaxN = 26, MaxPieces = 24, MaxNRow = 62;
        public static double RowGain = 0.90;
        public static double FitShare = 0.5;
        public static double CreaseHold = 0.2, CutMerge = 0.03;
        public static double JoinTwin = 0.02;
        public static double JumpShare = 0.30, JumpFloor = 2.0;
        public static double SeamRate = 30.0;
        public static bool GradeKinks = true;
        public static double FoldBoost = 1000, FoldBoostMax = 1e8, FoldShare = 0.20;
        public static bool KeepBest = true;              // remember the best net made so far
        public static bool RowCache = true;
        public static double G2PlateauShare = 0.03;      // tolerance for the stall test
        public static bool G2StallStop = true;           // stop the passes once they stop improving the frame
        /// <summary>
        /// The trace flags are read once when the type is initialised, and only the exact string
        /// "1" turns one on. Setting the environment variable later has no effect.
        /// </summary>
        public static bool StructureTrace =
            Environment.GetEnvironmentVariable("SWPM_AFSNET_STRUCTURE") == "1";
        public static bool PassTrace =
            Environment.GetEnvironmentVariable("SWPM_AFSNET_PASSES") == "1";
        public static bool CountTrace =
            Environment.GetEnvironmentVariable("SWPM_AFSNET_COUNTS") == "1";
        public static bool FitProfile =
            Environment.GetEnvironmentVariable("SWPM_AFSNET_FITPROFILE") == "1";
        public static bool FitTrace =
            Environment.GetEnvironmentVariable("SWPM_AFSNET_FITTRACE") == "1";
        public static bool FoldRecovery = true;
        public static bool SplitChords = true;
        public static double KinkCreaseDeg = 0.1;   // below this the angle is reference noise, not a turn
        public static bool LeaveInPlane = true;
        public static bool Ears = true;
        public static int MaxLadder = 24, MaxAround = 7;
        public static bool NearestHint = true;
        public static bool EndTangents = true;
        public static double TangentWeight = 1e-3;
        public static int FitRounds = 3;
        public static double FullnessPressure = 225.0;
        public static bool AccurateNet = false;
        public static double GiveUpAt = 5.0, GiveUpUnless = 0.8;

        /// <summary>
        /// How long the knot search waits after progress has stopped, as a share of
        /// what the work so far cost.
        /// </summary>
        public static double FitStall = 0.9;
        /// <summary>A net already good enough needs no more knots.</summary>
        public static double StallScore = 0.75;
        /// <summary>
        /// Refuse any result with a real bend in it, rather than near straight.
        /// </summary>
        public static bool PlainFallback = true;
        /// <summary>
        /// Whether the knot cuts are placed where the turning is.
        /// </summary>
        public static bool AdaptKnots = true;
        public static bool DebugAdapt = Environment.GetEnvironmentVariable("SWPM_AFSNET_ADAPTDBG") == "1";
        public static int AdaptRounds = 2;
        public static double AdaptFloor = 0.5;
        public static double SkipFitOver = 2.0;
        public static bool GiveUpAlways = true;
        public static double AccurateTo = 1e-13;
        public static int PcgSteps = 40;
        public static int EvPasses = 3;
        public static double EvZone = 0.35;

        /// <summary>
        /// Clock is started when the type is initialised, so its elapsed time counts from the first
        /// use of AfsNet.
        /// </summary>
        public static readonly Dictionary<string, double> Times = new Dictionary<string, double>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// How far along a leg the guide can still move it, as a share of the leg.
        /// </summary>
        public static double StarGuideReach = 0.40;
        public static double StarGuideWeight = 1e6;
        public static int StarGuideGrid = 10, StarGuideDegree = 4, StarGuidePasses = 3;
        // Whether the guide's own shape takes the place of the panel's chosen
        // template.
        public static bool FollowShape = true;
        public static double ShapePull = 1e5;
        public static double ShapeFade = 0.25;

        public static double StripPull = 1e7;
        public static double StripFade = 0.30;

        public static double FlowPull = 1e7;
        public static int FlowGrid = 24;
        public static double FlowFade = 0.15;

        // The row count a panel takes for the guide's shape.
        public static int ShapeGrid = 12, ShapePasses = 4;
        public static double EvPlaneWeight = 1000;

        public static double Grading = 0.5;
        public static double PieceCollapsed = 1e-3;
        /// <summary>
        /// Holds null when the variable is not set, unlike the boolean flags, which become false.
        /// </summary>
        public static string SpanTrace = Environment.GetEnvironmentVariable("SWPM_AFSNET_TRACE");
        public static bool UseCornerSpeed = true;
        public static bool JoinInterp = true;
        public static bool Interpolate = true;
        public static double GlueC2Zone = 0.15;
        public static double GlueC2Corner = 0;
        public static double GlueC2Lean = 0.25;
        public static bool GlueTrace =
            Environment.GetEnvironmentVariable("SWPM_AFSNET_GLUETRACE") == "1";
        public static double GlueZone = 0.25;
        public static double GlueFlat = 0.02;
        public static double InnerTargetDeg = 0;
        public static double InnerCurvFrom = 0.15;
        public static bool InnerByKnots = true;
        public static int InnerPerSpan = 4;
        public static int InnerSamples = 40;
        public static int RowsAtEnds = 2;
        public static double KinkZone = 1.0;
        public static double C2Zone = 0.8;
        public static bool G2ByInward = true;
        public static int G2MaxPasses = 12;
        public static double G2SettledPct = 0.5;
        public static bool G2RowAcross = true;
        public static double G2ZoneHold = 0.4;
        public static bool G2EaseAtCorners = true;
        public static bool StrictCorners = true;
        public static bool InnerZones = true;
        public static bool SoftCorners = true;

        #endregion

        /// <summary>Splits a polyline at half its length: the first half, the second half, and the split point.</summary>
        internal static (List<Vec3>, List<Vec3>, Vec3) SplitAtMiddle(List<Vec3> pts) {
            // The first pass totals the polyline's length, and the second finds the segment
            // holding the halfway point. For example, with (0,0,0), (1,0,0), (3,0,0) the total is
            // 3 and half is 1.5. That lands in the second segment at t = 0.25, giving mid =
            // (1.5,0,0), first = [p0, p1, mid] and second = [mid, p2]. The midpoint appears in
            // both halves.
            double total = 0;
            for (int i = 1; i < pts.Count; i++) total += (pts[i] - pts[i - 1]).Length;
            double run = 0;
            for (int i = 1; i < pts.Count; i++) {
                double seg = (pts[i] - pts[i - 1]).Length;
                if (run + seg >= total / 2) {
                    // A zero-length segment yields t = 0. So an all-coincident polyline splits at
                    // its first point.
                    double t = seg > 0 ? (total / 2 - run) / seg : 0;
                    var mid = pts[i - 1] + (pts[i] - pts[i - 1]) * t;
                    var first = pts.Take(i).ToList();
                    first.Add(mid);
                    var second = new List<Vec3> { mid };
                    second.AddRange(pts.Skip(i));
                    return (first, second, mid);
                }
                run += seg;
            }
            // This is reached only when the loop never splits, as with a single point: the second
            // half becomes that point twice. An empty list throws when the last point is read.
            var last = pts[pts.Count - 1];
            return (pts.ToList(), new List<Vec3> { last, last }, last);
        }

        /// <summary>The (u, v) of a side's point at <paramref name="t"/>, held just inside the patch.</summary>
        internal static (double, double) UvInside(int side, double t) {
            // Uses the same side order as UvOf, with the fixed coordinate pulled 0.002 inside.
            // Evaluation therefore lands just within the patch instead of on its border.
            switch (side) {
                case 0: return (t, 0.002);
                case 1: return (0.998, t);
                case 2: return (1 - t, 0.998);
                default: return (0.002, 1 - t);
            }
        }

        #region One face's 2D pattern

        /// <summary>
        /// A closed outline sampled by arc length. S, Span and Arc run in parallel, with Arc
        /// ascending. The last sample's segment runs to Length and wraps to sample 0. Before holds
        /// an incoming-tangent override per sample, and EndOf holds, per sample, the sample a
        /// span's interpolation ends on when that span stops there.
        /// </summary>
        class LoopData {
            public List<AfsSample> S = new List<AfsSample>();
            public List<int> Span = new List<int>();
            public List<double> Arc = new List<double>();
            public double Length;
            public Dictionary<int, Vec3> Before = new Dictionary<int, Vec3>();
            public Dictionary<int, (AfsSample after, int span)> EndOf =
                new Dictionary<int, (AfsSample, int)>();
            public double[] JoinAt;

            /// <summary>
            /// If s falls within a tolerance of a sample (1e-7 for Length 100), the tangent is
            /// one-sided. The after side takes the sample's own tangent. The before side takes the
            /// Before override, or else the previous sample's tangent when the span changes at this
            /// sample. Anywhere else the tangent comes from At.
            /// </summary>
            public Vec3 TangentAt(double s, bool after) {
                s = Wrap(s);
                int i = Index(s);
                int j = (i + 1) % S.Count;
                double a = Arc[i], b = i + 1 < S.Count ? Arc[i + 1] : Length;
                double tol = 1e-9 * Math.Max(1e-9, Length);
                // Near the segment's far end the sample is j. For the last segment that is sample
                // 0, because b is Length.
                int at = Math.Abs(s - a) < tol ? i : Math.Abs(b - s) < tol ? j : -1;
                if (at >= 0) {
                    if (after) return S[at].Tangent;
                    if (Before.TryGetValue(at, out var v)) return v;
                    int prev = (at - 1 + S.Count) % S.Count;
                    return Span[prev] != Span[at] ? S[prev].Tangent : S[at].Tangent;
                }
                int k;
                return At(s, out k).Tangent;
            }

            /// <summary>
            /// Binary search for the last sample whose Arc is at most s. With Arc [0, 2, 5] and
            /// Length 8, s = 3 gives 1 and s = 6 gives 2.
            /// </summary>
            public int Index(double s) {
                s = Wrap(s);
                if (s >= Arc[S.Count - 1]) return S.Count - 1;
                int lo = 0, hi = S.Count - 1;
                while (hi - lo > 1) { int m = (lo + hi) / 2; if (Arc[m] <= s) lo = m; else hi = m; }
                return lo;
            }

            /// <summary>
            /// C# remainder keeps the sign of s, so negatives are shifted up. With Length 10, −3
            /// becomes 7 and 23 becomes 3. Length must be positive.
            /// </summary>
            public double Wrap(double s) { s %= Length; return s < 0 ? s + Length : s; }

            /// <summary>
            /// Evaluates between the bracketing samples, returning a sample's point exactly at t ≤
            /// 0 or t ≥ 1.
            /// </summary>
            public Vec3 Point(double s) {
                s = Wrap(s);
                int i = Index(s);
                int j = (i + 1) % S.Count;
                double a = Arc[i], b = i + 1 < S.Count ? Arc[i + 1] : Length;
                double t = b > a ? (s - a) / (b - a) : 0;
                var p0 = S[i].Point;
                var p1 = S[j].Point;
                if (t <= 0) return p0;
                if (t >= 1) return p1;
                var t0 = S[i].Tangent;
                var t1 = S[j].Tangent;
                // Where the turn between the two samples is small the Hermite between them
                // follows the surface; where it is large the straight line is used.
                if (t0.Dot(t1) < 0.94) return p0 + (p1 - p0) * t;
                // Cubic Hermite with unit tangents scaled by the chord. At t = 0.5 the weights are
                // 0.5 and 0.5 on the points, and +0.125·chord and −0.125·chord on the tangents.
                var chord = (p1 - p0).Length;
                double t2 = t * t, t3 = t2 * t;
                return p0 * (2 * t3 - 3 * t2 + 1) + t0 * (chord * (t3 - 2 * t2 + t)) +
                       p1 * (-2 * t3 + 3 * t2) + t1 * (chord * (t3 - t2));
            }

            /// <summary>Loop direction at <paramref name="s"/>: central difference of the neighbouring sample points, the sample tangent next to a span change.</summary>
            public Vec3 Direction(double s) {
                // Moves to whichever sample is closer to s. It then differences that sample's two
                // neighbours, which wrap around the loop. When either neighbour lies in another
                // span, the sample's own tangent is used, so the difference never straddles a span
                // change.
                s = Wrap(s);
                int i = Index(s);
                double end = i + 1 < S.Count ? Arc[i + 1] : Length;
                if (s - Arc[i] > end - s) i = (i + 1) % S.Count;
                int prev = (i - 1 + S.Count) % S.Count;
                int next = (i + 1) % S.Count;
                if (Span[prev] != Span[i] || Span[next] != Span[i]) return S[i].Tangent;
                var t = S[next].Point - S[prev].Point;
                return t.Length > 1e-15 ? t.Normalized() : S[i].Tangent;
            }

            /// <summary>The surface data at arc <paramref name="s"/>: interpolated between samples, the nearest sample where that is not possible.</summary>
            public AfsSample At(double s, out int span) {
                // With Interpolate off, every query returns the nearest raw sample.
                if (!Interpolate) return Near(s, out span);
                s = Wrap(s);
                int i = Index(s);
                int j = (i + 1) % S.Count;
                double a = Arc[i], b = i + 1 < S.Count ? Arc[i + 1] : Length;
                var A = S[i];
                var B = S[j];
                span = Span[i];
                // Across a span join, blend towards the end sample recorded for this span.
                AfsSample B2;
                // Crossing into another span, the blend ends on the sample recorded in EndOf for
                // this span. Without that entry, or with JoinInterp off, the nearest sample is
                // returned instead.
                if (Span[i] != Span[j]) {
                    if (JoinInterp && EndOf.TryGetValue(j, out var corr) && corr.span == Span[i]) B2 = corr.after;
                    else return Near(s, out span);
                }
                else B2 = B;
                // A zero-length segment cannot be parameterised, so the nearest sample stands in.
                if (b - a < 1e-15) return Near(s, out span);
                double t = Math.Max(0, Math.Min(1, (s - a) / (b - a)));
                // Mix blends two directions linearly and renormalises. If they cancel, as opposite
                // vectors do at t = 0.5, it keeps x.
                Vec3 Mix(Vec3 x, Vec3 y) { var m = x * (1 - t) + y * t; return m.Length > 1e-12 ? m.Normalized() : x; }
                var r = new AfsSample {
                    Point = Point(s),
                    Tangent = Mix(A.Tangent, B2.Tangent),
                    Inward = A.Inward.Length < 1e-12 || B2.Inward.Length < 1e-12 ? (t < 0.5 ? A.Inward : B2.Inward) : Mix(A.Inward, B2.Inward),
                    HasCurvature = A.HasCurvature && B2.HasCurvature,
                    L = A.L * (1 - t) + B2.L * t,
                    M = A.M * (1 - t) + B2.M * t,
                    N = A.N * (1 - t) + B2.N * t
                };
                // Keeps Inward perpendicular to the blended tangent. If Inward lies along the
                // tangent, the projection vanishes and Inward is left unchanged.
                if (r.Inward.Length > 1e-12) {
                    var inPlane = r.Inward - r.Tangent * r.Inward.Dot(r.Tangent);
                    if (inPlane.Length > 1e-12) r.Inward = inPlane.Normalized();
                }
                return r;
            }

            /// <summary>
            /// Picks whichever bracketing sample is closer, with a tie going to the earlier one,
            /// and reports that sample's span.
            /// </summary>
            public AfsSample Near(double s, out int span) {
                s = Wrap(s);
                int i = Index(s);
                int j = (i + 1) % S.Count;
                double a = Arc[i], b = i + 1 < S.Count ? Arc[i + 1] : Length;
                int pick = (s - a) <= (b - s) ? i : j;
                span = Span[pick];
                return S[pick];
            }

            /// <summary>
            /// Distance within which a sample counts as lying on a path end and is skipped; the
            /// value depends on _newFill.
            /// </summary>
            private static double OnEnd => _newFill ? 1e-8 : 1e-12;

            /// <summary>
            /// Follows the same skip and stop rules as Path, so the k-th tangent belongs to the
            /// k-th path point. The first tangent is taken after s0 and the last before s1, so at a
            /// corner each side keeps its own span's tangent.
            /// </summary>
            public List<Vec3> PathTangents(double s0, double s1) {
                // len is taken before s0 is wrapped, so s1 may run past Length, as Boundary
                // allows.
                double len = s1 - s0;
                s0 = Wrap(s0);
                var res = new List<Vec3> { TangentAt(s0, after: true) };
                int i = Index(s0);
                for (int k = 1; k <= S.Count; k++) {
                    int j = (i + k) % S.Count;
                    double r = Wrap(Arc[j] - s0);
                    if (r <= OnEnd) continue;
                    if (r >= len - OnEnd || r > Length - OnEnd) break;
                    res.Add(S[j].Tangent);
                }
                res.Add(TangentAt(s0 + len, after: false));
                return res;
            }

            /// <summary>
            /// Example: with Arc [0, 2, 5], Length 8, s0 = 6 and s1 = 9, len is 3. Sample 0 lies 2
            /// ahead and is added. Sample 1 lies 4 ahead, past len, so the walk stops. The result
            /// is [Point(6), S[0].Point, Point(1)].
            /// </summary>
            public List<Vec3> Path(double s0, double s1) {
                double len = s1 - s0;
                s0 = Wrap(s0);
                var res = new List<Vec3> { Point(s0) };
                int i = Index(s0);
                for (int k = 1; k <= S.Count; k++) {
                    int j = (i + k) % S.Count;
                    double r = Wrap(Arc[j] - s0);
                    if (r <= OnEnd) continue;
                    if (r >= len - OnEnd || r > Length - OnEnd) break;
                    res.Add(S[j].Point);
                }
                res.Add(Point(s0 + len));
                return res;
            }
        }

        /// <summary>
        /// S stays NaN for points not placed on the outline. Boundary reads it, so both ends of a
        /// boundary edge need an arc position.
        /// </summary>
        class Vert {
            public Vec3 P;
            public bool Fixed;
            public double S = double.NaN;   // arc position, for boundary points
        }

        /// <summary>
        /// Path runs from vertex A to vertex B. Faces lists each (quad, side) using the edge, so an
        /// interior edge normally gets two entries.
        /// </summary>
        class Edge {
            public int A, B;
            public List<Vec3> Path;
            public bool OnLoop;
            public double S0, S1;
            public List<Vec3> PathT;   // surface tangent at each point of Path
            public AfsContinuity Across = AfsContinuity.G2;
            public readonly List<(int face, int side)> Faces = new List<(int, int)>();
            public bool DipA, DipB;
        }

        class Quad {
            /// <summary>
            /// CornerSpeed starts as NaN so that Across falls back to side lengths until a speed is
            /// set.
            /// </summary>
            public Quad() { for (int i = 0; i < 4; i++) { CornerSpeed[i, 0] = double.NaN; CornerSpeed[i, 1] = double.NaN; } }

            /// <summary>
            /// Blends the cross-side speed for side s. Even sides use B as the free value and odd
            /// sides use A. Near a fixed start the blend weighs CornerSpeed[s, end], or the
            /// previous side's length when unset. Near a fixed end it weighs CornerSpeed[(s+1)%4,
            /// end], or the next side's length. Both ramps take t within 0.3 of their end. The
            /// result never drops below 1e-9.
            /// </summary>
            public double Across(int s, double t, bool fixedStart, bool fixedEnd) {
                double free = s % 2 == 0 ? B : A;
                double toA = fixedStart ? Smooth(1 - t / 0.3) : 0;
                double toB = fixedEnd ? Smooth(1 - (1 - t) / 0.3) : 0;
                int end = s % 2 == 0 ? 1 : 0;
                double a = UseCornerSpeed && !double.IsNaN(CornerSpeed[s, end]) ? CornerSpeed[s, end] : Len[(s + 3) % 4];
                double b = UseCornerSpeed && !double.IsNaN(CornerSpeed[(s + 1) % 4, end]) ? CornerSpeed[(s + 1) % 4, end] : Len[(s + 1) % 4];
                return Math.Max(1e-9, toA * a + toB * b + (1 - toA - toB) * free);
            }
            /// <summary>
            /// V holds the corners in order, and E[s] is the edge from V[s] to V[s+1]. Rev[s] is
            /// set when that edge is stored the other way round.
            /// </summary>
            public int[] V = new int[4], E = new int[4];
            public bool[] Rev = new bool[4];
            public double A = 1, B = 1;
            public double[] Len = new double[4];
            public double[,] CornerSpeed = new double[4, 2];   // per corner and end, NaN until set
        }

        class Layout {
            public double SpeedBoost = 1;
            public List<double> Rough = new List<double>();
            public List<double> DipsAt = new List<double>();
            public List<double> InPlane = new List<double>();
            public List<Vert> V = new List<Vert>();
            public int AddV(Vec3 p, bool fixd, double s = double.NaN) { V.Add(new Vert { P = p, Fixed = fixd, S = s }); return V.Count - 1; }
            public List<Edge> E = new List<Edge>();
            public List<(double, double)> G2Ease = new List<(double, double)>();
            public HashSet<int> SeamVerts = new HashSet<int>();
            public List<Quad> F = new List<Quad>();
            public LoopData LoopForKnots;
            public int KinksUsed;
            public bool Graded, Arms, TwoSided;
            public double Fullness;
            public string Words = "";
            public readonly Dictionary<int, double[]> KnotsByN = new Dictionary<int, double[]>();
            /// <summary>
            /// Looks up an edge ignoring direction, by a linear scan of E. make runs only when no
            /// edge exists yet, so a shared edge is created once.
            /// </summary>
            public int EdgeOf(int a, int b, Func<Edge> make) {
                for (int i = 0; i < E.Count; i++)
                    if (E[i].A == a && E[i].B == b || E[i].A == b && E[i].B == a) return i;
                var e = make(); e.A = a; e.B = b;   // the edge's direction is the first face's direction along it
                E.Add(e); return E.Count - 1;
            }
            /// <summary>
            /// Runs from V[a].S to V[b].S, adding Length when the arc wraps. With Length 100, 90 to
            /// 10 becomes 90 to 110, a 20-long path. Equal positions give the whole loop.
            /// </summary>
            public int Boundary(LoopData loop, int a, int b) => EdgeOf(a, b, () => {
                double s0 = V[a].S, s1 = V[b].S;
                if (s1 <= s0) s1 += loop.Length;
                return new Edge { OnLoop = true, S0 = s0, S1 = s1, Path = loop.Path(s0, s1), PathT = loop.PathTangents(s0, s1) };
            });
            public int Inner(int a, int b) => EdgeOf(a, b, () => new Edge());

            /// <summary>
            /// Corners must be given in order round the quad, and every side's edge must already
            /// exist through Boundary or Inner. Otherwise the message is returned and the quad is
            /// not added. null means success.
            /// </summary>
            public string Face(int v0, int v1, int v2, int v3) {
                var q = new Quad { V = { [0] = v0, [1] = v1, [2] = v2, [3] = v3 } };
                for (int s = 0; s < 4; s++) {
                    int a = q.V[s], b = q.V[(s + 1) % 4];
                    int ei = E.FindIndex(x => x.A == a && x.B == b || x.A == b && x.B == a);
                    if (ei < 0) return "internal: a piece's side has no edge";
                    q.E[s] = ei;
                    q.Rev[s] = E[ei].A != a;   // side runs b→a
                    // F.Count is the index this quad receives when it is added below.
                    E[ei].Faces.Add((F.Count, s));
                }
                F.Add(q);
                return null;
            }

            public HashSet<int> Ev = new HashSet<int>();
            public HashSet<int> Kinks = new HashSet<int>();
            public List<(int edge, int end)> Strips = new List<(int, int)>();
            /// <summary>
            /// Collects the free vertices touched by a number of quads other than four, such as
            /// three or five. It rescans every quad per vertex, so call it after the layout is
            /// complete.
            /// </summary>
            public void FindEv() {
                Ev.Clear();
                for (int v = 0; v < V.Count; v++)
                    if (!V[v].Fixed && F.Count(f => f.V.Contains(v)) != 4) Ev.Add(v);
            }
        }

        class Cut {
            public double Fa, Fb;          // face arc interval
            public double Sa, Sb;          // guide arc interval
            public List<Vec3> Curve;
            public bool DipA, DipB;
            public bool KinkA, KinkB;
            public AfsContinuity Across = AfsContinuity.G2;
        }
        #endregion

        #region The global net: warped bilinear

        /// <summary>
        /// Three rows per point. Add and AddWeak fold every entry into the lower triangle, so row r
        /// only holds columns c ≤ r. In exact mode the weak terms are also kept apart in WeakRows
        /// and WeakB.
        /// </summary>
        class Sys {
            public readonly int Points;
            public readonly RowMap[] Rows;
            public readonly double[] B;
            public RowMap[] WeakRows;        // the weak costs alone, kept only for an exact system
            public double[] WeakB;
            public List<NetRow> Rec;

            public Sys(int points, bool exact = false) {
                Points = points;
                B = new double[3 * points];
                Rows = new RowMap[3 * points];
                for (int i = 0; i < Rows.Length; i++) Rows[i] = new RowMap();
                if (exact) {
                    WeakRows = new RowMap[3 * points];
                    for (int i = 0; i < WeakRows.Length; i++) WeakRows[i] = new RowMap();
                    WeakB = new double[3 * points];
                    Rec = new List<NetRow>();
                }
            }

            /// <summary>
            /// The copy is made without exact mode and then given copies of the weak rows and
            /// record when the source has them, so it keeps the source's mode. Rows are cloned, so
            /// the two systems change independently.
            /// </summary>
            public Sys Copy() {
                var other = new Sys(Points);
                for (int i = 0; i < Rows.Length; i++) other.Rows[i] = Rows[i].Clone();
                Array.Copy(B, other.B, B.Length);
                if (Rec != null) {
                    other.WeakRows = new RowMap[WeakRows.Length];
                    for (int i = 0; i < WeakRows.Length; i++) other.WeakRows[i] = WeakRows[i].Clone();
                    other.WeakB = (double[])WeakB.Clone();
                    other.Rec = new List<NetRow>(Rec);
                }
                return other;
            }

            /// <summary>
            /// Writes the term into both the full rows and, in exact mode, the weak rows, so
            /// WeakRows stays a subset of Rows.
            /// </summary>
            public void AddWeak(int r, int c, double v) {
                if (c > r) { int t = c; c = r; r = t; }   // same symmetrisation as Add
                Rows[r].Add(c, v);
                WeakRows?[r].Add(c, v);
            }

            public void WeakRhs(int i, double v) { B[i] += v; if (WeakB != null) WeakB[i] += v; }

            /// <summary>
            /// Adds the other system's rows and right side into this one. Entries at the same
            /// column sum.
            /// </summary>
            public void Take(Sys other) {
                for (int i = 0; i < Rows.Length; i++) {
                    foreach (var kv in other.Rows[i]) Rows[i].Add(kv.Key, kv.Value);
                    B[i] += other.B[i];
                }
                // The weak rows and the record are merged only when both systems carry one.
                if (Rec != null && other.Rec != null) {
                    for (int i = 0; i < WeakRows.Length; i++) {
                        foreach (var kv in other.WeakRows[i]) WeakRows[i].Add(kv.Key, kv.Value);
                        WeakB[i] += other.WeakB[i];
                    }
                    Rec.AddRange(other.Rec);
                }
            }
            /// <summary>
            /// Example: Add(2, 5, v) is stored at row 5, column 2. A diagonal entry stays where it
            /// is.
            /// </summary>
            public void Add(int r, int c, double v) {
                if (c > r) { int t = c; c = r; r = t; }   // keep the lower triangle
                Rows[r].Add(c, v);
            }
        }
        #endregion

        /// <summary>
        /// One recorded row: its columns with their coefficients, a right-hand side and a weight.
        /// </summary>
        internal sealed class NetRow {
            public int[] Cols;
            public double[] Vals;
            public double Rhs, W;
        }

        // Open-addressing map from column to coefficient. A key stays stored once
        // added, even when its value sums to zero. Grows by doubling, iterated in
        // slot order.
        internal sealed partial class RowMap {
            /// <summary>
            /// −1 marks an empty slot, so column keys must be non-negative.
            /// </summary>
            private int[] _keys = Empty;
            private double[] _vals;
            private int _count;
            private static readonly int[] Empty = new int[0];

            public int Count => _count;

            public void Add(int c, double v) {
                // Storage is allocated only on the first Add, starting with 16 slots, a power of
                // two so the mask works.
                if (_keys.Length == 0) { _keys = NewKeys(16); _vals = new double[16]; }
                // Multiplicative hash masked to the table size, with linear probing past occupied
                // slots.
                int mask = _keys.Length - 1, h = (c * -1640531535) & mask;
                while (true) {
                    int k = _keys[h];
                    // Adding to an existing column sums into its coefficient.
                    if (k == c) { _vals[h] += v; return; }
                    if (k == -1) break;
                    h = (h + 1) & mask;
                }
                _keys[h] = c; _vals[h] = v; _count++;
                // Keeps the table at most half full. The 9th key in 16 slots makes 18 > 16, so the
                // table doubles to 32.
                if (2 * _count > _keys.Length) Grow();
            }

            public double this[int c] {
                // Assigns by adding the difference from the present value, so the stored
                // coefficient ends up equal to value.
                set { Add(c, value - (TryGetValue(c, out var p) ? p : 0.0)); }
            }

            public bool TryGetValue(int c, out double v) {
                v = 0;
                // An empty map may still have the zero-length array, where the mask would be −1,
                // so it returns before probing.
                if (_count == 0) return false;
                int mask = _keys.Length - 1, h = (c * -1640531535) & mask;
                while (true) {
                    int k = _keys[h];
                    if (k == c) { v = _vals[h]; return true; }
                    if (k == -1) return false;
                    h = (h + 1) & mask;
                }
            }

            private static int[] NewKeys(int size) { var k = new int[size]; for (int i = 0; i < size; i++) k[i] = -1; return k; }

            /// <summary>
            /// Reinserts every key into a table twice the size. The count is reset because Add
            /// counts each key again.
            /// </summary>
            private void Grow() {
                var keys = _keys; var vals = _vals;
                _keys = NewKeys(keys.Length * 2); _vals = new double[keys.Length * 2];
                _count = 0;
                for (int i = 0; i < keys.Length; i++) if (keys[i] != -1) Add(keys[i], vals[i]);
            }

            /// <summary>
            /// Copies the arrays, so later changes to either map stay separate. An unallocated map
            /// keeps the shared empty array, which Add replaces before writing.
            /// </summary>
            public RowMap Clone() {
                var r = new RowMap { _count = _count };
                if (_keys.Length != 0) { r._keys = (int[])_keys.Clone(); r._vals = (double[])_vals.Clone(); }
                return r;
            }

            /// <summary>
            /// Yields keys in slot order, not column order.
            /// </summary>
            public IEnumerable<int> Keys {
                get { for (int i = 0; i < _keys.Length; i++) if (_keys[i] != -1) yield return _keys[i]; }
            }

            /// <summary>
            /// foreach over a RowMap uses this struct enumerator, visiting occupied slots in slot
            /// order, as Sys.Take does.
            /// </summary>
            public Enumerator GetEnumerator() => new Enumerator(this);

            public partial struct Enumerator {
                private readonly RowMap _m; private int _i;
                public Enumerator(RowMap m) { _m = m; _i = -1; }
                /// <summary>
                /// Starts at −1 and skips empty slots. It returns false once past the last slot.
                /// </summary>
                public bool MoveNext() { while (++_i < _m._keys.Length) if (_m._keys[_i] != -1) return true; return false; }
            }
        }
    }
}
