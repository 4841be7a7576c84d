/*
 * Holds the tuning switches and weights of the filling network and the steps that turn a closed
 * boundary into a layout of four-sided pieces. Flatten merges the sampled spans into one
 * arc-length run, folding doubled meeting points into one sample and recording each dropped end in
 * Before and EndOf. Plan reads corners, kinks and sharp line joints at the span joints' arc
 * stations, picks a layout routine by corner count, and on success cuts chords at kinks and, when
 * every vertex is fixed, at seams that Seams finds. SplitAtKinks drives SplitChord, which walks a
 * cut from face to face and then rebuilds the layout's edges and faces. Plan fills the per-thread
 * _jumps list that LoopVertex reads, so loop vertices are placed only after Plan has started on
 * that thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The filling network, whatever the boundary is like.
    /// Four corners, one between two loops, corner pairs that do not share
    /// a loop (strips the first cross direction could not reach), and loops
    /// with corners on the inside: on each side of a corner of opening
    /// angle a, theta = 180 - a, the row that meets it at right angles is at
    ///
    ///   r = pi (V - sin V) / (4 sin^2 theta),  V = sin theta + pi/2 - theta
    ///
    /// inside it, and the boundary is that row's end curve (formulae.txt,
    /// report 543, spec 0039).
    /// </summary>
    public static partial class FillNet
    {
        /// <summary>The clamped Bernstein basis: P = 5 (the face patch size, 4 pieces).</summary>
        private const int P = 5;

        // ------------------------------------------------------------------
        //  Solving
        // ------------------------------------------------------------------

        /// <summary>
        /// Weights of the growth, the part that scores the curve shape
        /// against the curvature of the pieces. The front distance is the
        /// part that draws the points onto their targets: about 25 times
        /// bigger in practice, so this one shapes the pieces and the other
        /// decides where the sample points go (report 562).
        /// </summary>
        public static double WeightG1 = 1.0;
        /// <summary>Weight of the detail, in curvature change per millimetre.</summary>
        public static double WeightC2 = 0.0;
        /// <summary>Multiplication of the weights at the corners.</summary>
        public static double WeightG2 = 20.0;

        /// <summary>
        /// Weight of design speed in the solve. The growth above scores the
        /// shape (curvature change per length), so without this the speed is
        /// left free and a first solve can sit low on a rounded loop
        /// (report 565).
        /// </summary>
        public static double WeightSpeed = 0.5;

        /// <summary>
        /// Weight of the last design corner the format pass makes the solve
        /// keep (corner speed or blend C2): not a multiplier of the other
        /// corners' C2 weight but far above it, because both of those
        /// measures are small where the three weights compete.
        /// </summary>
        public const double WeightG2Format8 = 100000.0;

        /// <summary>
        /// Weight of the corner derivative, set around a corner pass:
        /// WeightG2 times 2 at that corner's levels. Zero outside one, so
        /// a whole-sum gradient check still works.
        /// </summary>
        [ThreadStatic] private static double _g2w;

        /// <summary>
        /// _g2w is ThreadStatic, so it reads zero on any thread where no corner pass has set it,
        /// and the property then falls back to the shared WeightG2; a positive value stays in force
        /// on that thread until it is set back to zero or below.
        /// </summary>
        private static double G2W => _g2w > 0 ? _g2w : WeightG2;

        [ThreadStatic] private static bool _flow;

        /// <summary>Passes a corner run may be split into.</summary>
        public static int G2Passes = 1;
        public static int StartN = 50;
        /// <summary>
        /// Passes the solve runs at one control-point count, and that is
        /// the whole of the repeating (a second fit round at the size it
        /// settled on spent half the fit for a point at most as good,
        /// report 470, spec 0029).
        /// </summary>
        public static int FitRounds = 1;
        public static int MaxN = 50;
        public static int MaxNRow = 50;
        /// <summary>Growth a level gain is worth over detail and plan change.</summary>
        public static double RowGain = 0.0;
        /// <summary>Place of the chord answer in the corner fit (spec 0006).</summary>
        public static double FitShare = 0.5;
        /// <summary>Slack below which a dip keeps its start point, 30 deg (spec 0011).</summary>
        public static double CreaseHold = 30.0;
        /// <summary>
        /// Merge reach, as a share of the row's cut-out length (spec 0010).
        /// </summary>
        public static double CutMerge = 0.08;
        /// <summary>Reach of a line of near-double points read as one joint, share of a span (report 325).</summary>
        public static double JoinTwin = 0.01;

        /// <summary>Loop places of the sharp line joints found by the last plan.</summary>
        [ThreadStatic] private static List<double> _jumps;

        /// <summary>
        /// Fold step of a sharp joint: swing of the tangent across the joint,
        /// relative width of the pair, minimum length (reports 373 and 375).
        /// </summary>
        public static double JumpShare = 0.80;
        /// <summary>
        /// Compared in Plan with the larger curvature magnitude times the loop length, a unitless
        /// figure: a curvature of 0.002 per mm on a 200 mm loop gives 0.4, above 0.05, so that
        /// joint passes the size test.
        /// </summary>
        public static double JumpFloor = 0.05;
        /// <summary>
        /// Rate of change of curvature along the loop above which a place
        /// is read as a seam (report 448).
        /// </summary>
        public static double SeamRate = 2.0;
        /// <summary>
        /// Format the sharp line joints inherited from the meeting surfaces
        /// by letting the solve bend at them (report 619, spec 0046).
        /// </summary>
        public static bool GradeKinks = false;
        public static double FoldBoost = 5.0;
        public static double FoldBoostMax = 5.0;
        /// <summary>Largest share of opening a fold tries before direct packing (spec 0031).</summary>
        public static double FoldShare = 0.15;
        /// <summary>Remember the smallest shadow passing, take it back if later passes lose it (spec 0007).</summary>
        public static bool KeepBest = false;
        /// <summary>Look for a lower-cost net below the count the score picks (spec 0007).</summary>
        public static bool CountTrace = true;
        /// <summary>Put the inner row on its profile target beside the spine target (spec 0006).</summary>
        public static bool FitProfile = true;
        /// <summary>Pull a junction off its plan line by curvature growth instead of a plain fit (spec 0007).</summary>
        public static bool FitTrace = false;
        /// <summary>Retry a merge that failed with a different colouring when the cause blames one (spec 0008).</summary>
        public static bool FoldRecovery = true;
        /// <summary>Cut a chord at a sharp boundary place (kinks and seams) so the pieces stay in plane and the joints are found (spec 0009/0010/0019).</summary>
        public static bool SplitChords = true;
        /// <summary>Slack under which a line joint stays on its start chord, degrees (spec 0010).</summary>
        public static double KinkCreaseDeg = 5.0;
        /// <summary>Keep the top patch of a four-corner network inside its original plane (spec 0019).</summary>
        public static bool LeaveInPlane = true;

        /// <summary>
        /// Plan loops of seven or more corners, without dips or curves, as
        /// arms around middle pieces (spec 0012); off on the first use.
        /// </summary>
        public static bool Ears = false;
        /// <summary>Corners a ring of ears may have.</summary>
        public static int MaxLadder = 9;
        /// <summary>
        /// Most corners a loop may have to be planned as pieces around one
        /// middle vertex (report 515, spec 0033).
        /// </summary>
        public static int MaxAround = 7;
        /// <summary>
        /// Tangents at the two end corners of a four-corner loop, value
        /// and sign, between the loop and the ring pieces beside them (spec 0014).
        /// </summary>
        public static bool EndTangents = false;
        public static double TangentWeight = 2.0;

        [ThreadStatic] private static int _onlyN;
        [ThreadStatic] private static double _boost;
        [ThreadStatic] private static System.Diagnostics.Stopwatch _budget;
        [ThreadStatic] private static double _budgetSeconds;

        // ------------------------------------------------------------------
        //  Few gains: a level-call policy
        // ------------------------------------------------------------------
        /// <summary>
        /// Limit curvature share included when a gain has few controls to use.
        /// </summary>
        public static double LimitStretch = 0.3;

        // ------------------------------------------------------------------
        //  Targets of the surface after the shape
        // ------------------------------------------------------------------
        /// <summary>
        /// Hold the tangent and curvature of the bend edges in the surface
        /// resolving pass (spec 0038).
        /// </summary>
        public static bool FollowShape = false;
        /// <summary>Combined share of the snap that may go to the shape.</summary>
        public static double ShapePull = 0.8;
        /// <summary>How the shape share decays over the passes.</summary>
        public static double ShapeFade = 0.5;
        /// <summary>
        /// What the flow Cut targets instead of the spine shape (spec 0038):
        /// the midline of the two surface routes of a cut (report 532).
        /// </summary>
        public static bool Flow = false;
        /// <summary>Combined share included when a corner pass has to pull a junction guard off its plan line.</summary>
        public static double FlowPull = 0.7;
        public static int FlowGrid = 0;
        /// <summary>Decay of the flow share once the speed has settled (spec 0038).</summary>
        public static double FlowFade = 0.5;
        /// <summary>Candidates the front search keeps (spec 0038).</summary>
        public static int ShapeGrid = 3;
        /// <summary>Stages the shape grid is replayed (spec 0038).</summary>
        public static int ShapePasses = 0;
        public static double EvPlaneWeight = 3;

        /// <summary>Brings the snap targets (not the shape one) from limit
        /// to net midway through the sweep (free runs only).</summary>
        public static double Grading = 0;
        /// <summary>Speed of a piece that folded to about a drawing line (spec 0042).</summary>
        public static double PieceCollapsed = 0.10;
        /// <summary>Route diagnostic: where a piece's far end begins when that is not one of the two stored curve ends.</summary>
        public static string SpanTrace = "nan";
        /// <summary>
        /// Use the design speed at corners instead of the path length
        /// (report 230).
        /// </summary>
        public static bool UseCornerSpeed = false;

        public static bool JoinInterp = true;
        /// <summary>
        /// Soft glue: the two boundaries not given starts compete for the
        /// junctions, each through its own scheme (folding corner, line
        /// joint, level-C2 seam joint).
        /// </summary>
        public static bool Interpolate = false;

        /// <summary>Corner zone of the glue, in mm (reports 406 and 407, spec 0026).</summary>
        public static double GlueC2Zone = 0.0;
        public static double GlueC2Corner = 0;
        public static double GlueC2Lean = 1 - Math.Sqrt(2.0) / 2;
        public static bool GlueTrace = false;
        public static double GlueZone = 0.2;
        public static double GlueFlat = 0.20;
        public static int GlueOutside = 5;

        public static double InnerTargetDeg = 0;
        public static double InnerCurvFrom = 0.15;
        public static bool InnerByKnots = true;
        public static int InnerPerSpan = 4;
        public static int InnerSamples = 40;
        public static int RowsAtEnds = 2;
        /// <summary>How close sampled kinks must lie to a fixed vertex, share of the loop length.</summary>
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
        /// <summary>Mark fixed corner vertices at kinks of the loop as kinks of the network.</summary>
        public static bool SoftCorners = true;

        private const string FarNote = "Far from its targets at two control-point counts running: not tried further.";

        // ------------------------------------------------------------------
        //  Choice of the control-point count: a time limit, what is
        //  looked at, what is spent on it (spec 0006)
        // ------------------------------------------------------------------
        /// <summary>
        /// Stop descending the level when two control-point counts in a row
        /// go above twice the snap tolerance (spec 0029).
        /// </summary>
        public static double GiveUpAt = 2.0;
        public static double GiveUpUnless = 0.8;
        private const string BudgetNote = "Stopped at its time limit: the nearest result so far.";
        /// <summary>Stop descending the level when further pieces pass its own best by less than this; 0 is off (spec 0006).</summary>
        public static double FitStall = 0.01;
        /// <summary>Under this shadow width a net is taken as ending the fit.</summary>
        public static double StallScore = 0.2;
        /// <summary>Points the look counts must offer at one control-point count before a second is tried (spec 0006).</summary>
        public static double PromisingScore = 0.5;
        /// <summary>Share of the remaining gap to the tolerance below which the look may stop asking.</summary>
        public static double NextCountTakes = 0.2;
        public static double PromisingGain = 0.85;
        public static int PcgSteps = 12;
        public static int EvPasses = 12;
        public static double EvZone = 0.35;
        /// <summary>Seconds spent by stage.</summary>
        public static readonly Dictionary<string, double> Times = new Dictionary<string, double>();
        private static readonly System.Diagnostics.Stopwatch Clock = new System.Diagnostics.Stopwatch();
        [ThreadStatic] private static double _mark;

        [ThreadStatic] private static object _shapeFor;
        [ThreadStatic] private static FillShape.Found _shapeFound;

        public static bool PlainFallback = true;

        // ------------------------------------------------------------------
        //  Setting up
        // ------------------------------------------------------------------
        /// <summary>
        /// Flatten the loop into one parameter running once round, with the
        /// doubled meeting points of adjacent spans merged, so the seam is
        /// judged like any other joint.
        /// </summary>
        private static LoopData Flatten(IList<FillSpan> spans)
        {
            // JoinAt gets one slot per span, and each slot ends up as the arc length where that
            // span ends, which Plan uses as the station of the joint after it.
            LoopData loop = new LoopData { JoinAt = new double[spans.Count] };
            // total is the arc length walked so far along kept samples; only distances to a kept
            // sample are added, so a dropped twin adds nothing.
            double total = 0;
            for (int i = 0; i < spans.Count; i++)
            {
                List<FillSample> list = spans[i].Samples;
                for (int k = 0; k < list.Count; k++)
                {
                    // The first sample kept has nothing to compare with and starts the run at arc
                    // 0.
                    if (loop.S.Count > 0)
                    {
                        // d is the straight distance to the last kept sample, used both for the
                        // twin test and as the arc step, so arc lengths are sums of chords.
                        double d = (list[k].Point - loop.S[loop.S.Count - 1].Point).Length;
                        // On a sharp line joint the sampler delivers the
                        // meeting point twice a rounding apart: the span's
                        // own end and the first sample of the next repeats
                        // it. Report 325.
                        double twin = k == 0 && list.Count > 1
                            ? Math.Max(1e-12, JoinTwin * (list[1].Point - list[0].Point).Length)
                            : 1e-12;
                        // The twin reach is JoinTwin times the span's first step for a span's
                        // first sample, and 1e-12 otherwise; with JoinTwin 0.01 and a first step
                        // of 2 mm, a start within 0.02 mm of the previous end counts as the same
                        // point. A later sample that close is simply dropped.
                        if (d < twin)
                        {
                            // The incoming start takes the place of the
                            // previous span's end point, which is kept aside.
                            if (k == 0)
                            {
                                // The replaced end's tangent goes into Before and the whole sample
                                // with its span index into EndOf, both under the kept slot's
                                // index, so the tangent on each side of the joint stays readable
                                // after the merge.
                                loop.Before[loop.S.Count - 1] = loop.S[loop.S.Count - 1].Tangent;
                                loop.EndOf[loop.S.Count - 1] = new ValueTuple<FillSample, int>
                                    (loop.S[loop.S.Count - 1], loop.Span[loop.Span.Count - 1]);
                                // The slot now holds the next span's start sample and span number,
                                // while its Arc entry stays as it was, since the two points lie
                                // within the twin reach.
                                loop.S[loop.S.Count - 1] = list[k];
                                loop.Span[loop.Span.Count - 1] = i;
                            }
                            // A twin adds no sample, no span entry and no arc.
                            continue;
                        }
                        total += d;
                    }
                    loop.S.Add(list[k]);
                    loop.Span.Add(i);
                    // S, Span and Arc grow together, so one index addresses a sample, its span and
                    // its arc station.
                    loop.Arc.Add(total);
                }
                // Span 0 with samples at arc 0, 1 and 2, then span 1 whose first sample repeats
                // the point at 2: that slot takes span 1's sample, and JoinAt[0] is 2.
                loop.JoinAt[i] = total;
            }
            // The closing chord from the last kept sample back to the first decides whether the
            // run has already come back to its start.
            double closing = (loop.S[0].Point - loop.S[loop.S.Count - 1].Point).Length;
            double first = loop.S.Count > 1
                ? (loop.S[1].Point - loop.S[0].Point).Length : 0;
            // The closing twin reach uses the first step of the whole run, mirroring the per-span
            // test above.
            double twinClose = Math.Max(1e-12, JoinTwin * first);
            // The fold needs more than two samples; with two or fewer, or a real gap, the closing
            // chord is added to the length instead.
            if (closing < twinClose && loop.S.Count > 2)
            {
                // The last point is the repeated joint: fold it into the
                // first so the loop is not walked over twice at the end.
                loop.Length = loop.Arc[loop.S.Count - 1];
                // The loop length is the last point's arc, because that point is the start again;
                // its tangent and sample go into slot 0's Before and EndOf, as at a span joint.
                loop.Before[0] = loop.S[loop.S.Count - 1].Tangent;
                loop.EndOf[0] = new ValueTuple<FillSample, int>(
                    loop.S[loop.S.Count - 1], loop.Span[loop.Span.Count - 1]);
                loop.S.RemoveAt(loop.S.Count - 1);
                loop.Span.RemoveAt(loop.Span.Count - 1);
                loop.Arc.RemoveAt(loop.Arc.Count - 1);
            }
            else
            {
                // The last point stays, and the chord back to the start closes the loop length.
                loop.Length = total + closing;
            }
            // The last span ends where the run starts, so its joint station is arc 0 rather than
            // the total.
            loop.JoinAt[spans.Count - 1] = 0;
            return loop;
        }

        // ------------------------------------------------------------------
        //  Planning
        // ------------------------------------------------------------------
        /// <summary>
        /// Make the plan of the network and fill in its vertices. Returns null
        /// when the answer is ready; otherwise the reason to fall back on
        /// the row writer.
        /// </summary>
        private static string Plan(IList<FillSpan> spans, LoopData loop, FillLookResult look,
            IList<FillConstraint> curves, Layout lay)
        {
            // Corner and tip joins are stations where a network corner must sit; a join's station
            // is the arc where span After ends, sorted so the layout routines meet them in loop
            // order.
            var corners = look.Joins
                .Where(j => j.Kind == FillJoinKind.Corner || j.Kind == FillJoinKind.Tip)
                .Select(j => loop.JoinAt[j.After]).OrderBy(s => s).ToList();
            // Kinks are gathered apart from corners; they may become piece corners or lie inside
            // piece edges, and the counts at the end of Plan report which.
            var kinks = look.Joins.Where(j => j.Kind == FillJoinKind.Kink)
                .Select(j => loop.JoinAt[j.After]).OrderBy(s => s).ToList();
            //  Sharp line joints: swing of the tangent across the joint
            //  out of proportion with the trend of the two pieces around
            //  it. They are taken with the kinks (report 373).
            _jumps = new List<double>();
            // With JumpShare zero or below no jump is looked for and _jumps stays empty. Otherwise
            // a smooth joint is a jump when the curvature vectors just before and just after it
            // differ by more than JumpShare of the larger one, and that larger curvature times the
            // loop length exceeds JumpFloor: A of length 0 and B of 0.5 per mm differ by 0.5,
            // above 0.8 × 0.5 = 0.4, and on a 100 mm loop 50 exceeds 0.05.
            if (JumpShare > 0)
                foreach (FillJoin j in look.Joins.Where(
                    jn => jn.Kind == FillJoinKind.Smooth))
                {
                    // The next span index wraps, so the joint after the last span compares it with
                    // span 0.
                    List<FillSample> pre = spans[j.After].Samples;
                    List<FillSample> post = spans[(j.After + 1) % spans.Count].Samples;
                    // A span with fewer than three samples gives no three-point curvature, and its
                    // joint is skipped.
                    if (pre.Count < 3 || post.Count < 3) continue;
                    Vec3 A = K(pre[pre.Count - 3].Point, pre[pre.Count - 2].Point,
                        pre[pre.Count - 1].Point);
                    Vec3 B = K(post[0].Point, post[1].Point, post[2].Point);
                    double max = Math.Max(A.Length, B.Length);
                    if ((B - A).Length > JumpShare * max
                        && max * loop.Length > JumpFloor)
                        _jumps.Add(loop.JoinAt[j.After]);
                }
            // Jumps join the kink list for splitting and counting, and also stay in _jumps, where
            // LoopVertex reads them to mark seam vertices instead of kinks.
            if (_jumps.Count > 0)
                kinks = kinks.Concat(_jumps).OrderBy(s => s).ToList();
            // K is a three-point curvature vector: the change of unit direction between the two
            // chords divided by their mean length; for three points on a circle of radius r its
            // length is close to 1/r, and a repeated point gives zero.
            Vec3 K(Vec3 p0, Vec3 p1, Vec3 p2)
            {
                double a = (p1 - p0).Length, b = (p2 - p1).Length;
                if (a < 1e-12 || b < 1e-12) return new Vec3(0, 0, 0);
                return ((p2 - p1) * (1 / b) - (p1 - p0) * (1 / a)) * (2 / (a + b));
            }
            // The ear plan needs Ears on, seven or more corners, no dips and no curves; it builds
            // into a fresh Layout, so a failed try leaves lay untouched and the plans below still
            // run.
            if (Ears && corners.Count >= 7 && !look.Dips.Any())
            {
                //  Ears (spec 0012).
                if (curves == null || curves.Count == 0)
                {
                    Layout lo = new Layout { Rough = lay.Rough, InPlane = lay.InPlane };
                    // On success the fresh layout's parts are copied into lay and Plan returns at
                    // once, so an ear net gets no chord splitting at kinks or seams.
                    if (PlanEars(loop, lo, corners, kinks))
                    {
                        lay.V = lo.V; lay.E = lo.E; lay.F = lo.F;
                        lay.Words = lo.Words; lay.Kinks = lo.Kinks;
                        lay.KinksUsed = lo.KinksUsed;
                        lay.SeamVerts = lo.SeamVerts; lay.Arms = true;
                        lay.FindEv();
                        SoftenCorners(loop, look, lay);
                        return null;
                    }
                }
            }
            string answer;
            // Four corners always go to PlanFour, whether or not there are dips or curves. Other
            // counts need no dips and no curves; with the defaults MaxAround 7 and MaxLadder 9, 3,
            // 5, 6 or 7 corners are planned around one middle vertex, 8 or 9 as a ladder, 0 to 2
            // as a round loop, and 10 or more are refused.
            if (corners.Count == 4)
            {
                answer = PlanFour(loop, look, curves, lay, corners, kinks);
            }
            else if (!look.Dips.Any() && !(curves?.Count > 0))
            {
                //  Other corner counts, without dips or curves: pieces
                //  around one middle vertex, a round loop, or a ladder.
                if (corners.Count >= 3 && corners.Count <= MaxAround
                    && (corners.Count % 2 == 1 || corners.Count == 6))
                    answer = PlanAround(loop, lay, corners, kinks);
                else if (corners.Count <= 2 || corners.Count > MaxLadder)
                {
                    // The refusal string becomes Plan's return value, the reason for falling back
                    // on the row writer.
                    answer = corners.Count <= 2
                        ? PlanRound(loop, lay, corners, kinks)
                        : string.Format(CultureInfo.InvariantCulture,
                            "{0} corners (more than {1})", corners.Count, MaxLadder);
                }
                else
                    answer = PlanLadder(loop, lay, corners, kinks);
            }
            else
            {
                // Dips or curves with any corner count other than four are refused the same way.
                answer = string.Format(CultureInfo.InvariantCulture,
                    "dips or curves in a loop of {0} corners (the network core cuts four-cornered loops only, for now)",
                    corners.Count);
            }
            // A null answer means the layout routine has filled lay; only then are chords split
            // and vertex marks added.
            if (answer == null)
            {
                // Kink splits run first and mark their new chord ends as counted kinks; seam
                // splits run second and mark theirs as seam vertices. A split whose rebuilt
                // pieces are refused gives its reason as the answer.
                if (SplitChords) answer = SplitAtKinks(loop, lay, kinks, true);
                if (answer == null && SplitChords && SeamRate > 0
                    //  Only when every vertex of the network is fixed.
                    && lay.V.All(v => v.Fixed))
                {
                    //  Seams: a sharp change of curvature along the loop
                    //  splits a chord.
                    List<double> seams = Seams(loop, look);
                    // The face count before the seam pass shows whether any seam actually cut a
                    // chord; only then is the plan's wording extended and Graded set.
                    int cut = lay.F.Count;
                    answer = SplitAtKinks(loop, lay, seams, false);
                    if (lay.F.Count > cut)
                    {
                        lay.Words +=
                            string.Format(CultureInfo.InvariantCulture,
                                ", lines from {0} place(s) where the curvature along the boundary changes fast",
                                seams.Count);
                        lay.Graded = true;
                    }
                }
                // FindEv runs on the final edges and faces, after every split has rebuilt them.
                lay.FindEv();
                SoftenCorners(loop, look, lay);
                if (lay.KinksUsed > 0)
                    lay.Words += string.Format(CultureInfo.InvariantCulture,
                        ", {0} kink(s) as piece corners", lay.KinksUsed);
                // Kinks, jumps included, that did not become vertices lie inside piece edges; five
                // kinks of which three became corners report two inline.
                int inline = kinks.Count - lay.KinksUsed;
                if (inline > 0)
                    lay.Words += string.Format(CultureInfo.InvariantCulture,
                        ", {0} kink(s) inside piece edges", inline);
            }

            return answer;
        }

        /// <summary>
        /// The sharp joint of the loop nearest the place s within reach, or
        /// NaN if there is none.
        /// </summary>
        private static double KinkNear(LoopData loop, List<double> kinks, double s, double reach)
        {
            // bd starts at reach and the test is strict, so a kink exactly reach away is not
            // found, and on equal distances the earlier kink in the list wins.
            double best = double.NaN, bd = reach;
            foreach (double k in kinks)
            {
                // With Wrap reducing a station into one loop length, the half-length shift gives
                // the shorter way round: L 100, k 98, s 3 gives Wrap(145) = 45, and 45 − 50 is 5
                // in absolute value.
                double d = Math.Abs(loop.Wrap(k - s + loop.Length / 2) - loop.Length / 2);
                if (d < bd) { bd = d; best = k; }
            }
            return best;
        }

        /// <summary>
        /// A corner vertex of the network on the loop at s: marked as a seam
        /// vertex at a sharp line joint, or as a kink at a kink.
        /// </summary>
        private static int LoopVertex(LoopData loop, Layout lay, double s, List<double> kinks)
        {
            // The station is wrapped first so that the vertex position and its stored station
            // agree.
            s = loop.Wrap(s);
            int v = lay.AddV(loop.Point(s), true, s);
            // The match reach is JoinTwin of the loop length, with a floor of 1e-9 so a tiny loop
            // still finds a joint sitting exactly at s.
            bool Near(List<double> at) =>
                !double.IsNaN(KinkNear(loop, at, s, Math.Max(JoinTwin * loop.Length, 1e-9)));
            // A sharp line joint is checked first, so a station that is both a jump and a kink
            // becomes a seam vertex; either way it counts in KinksUsed. _jumps is ThreadStatic and
            // filled by Plan, so this reads what Plan found on the same thread.
            if (Near(_jumps)) { lay.SeamVerts.Add(v); ++lay.KinksUsed; }
            else if (Near(kinks)) { lay.Kinks.Add(v); ++lay.KinksUsed; }
            return v;
        }

        // ------------------------------------------------------------------
        //  Seams
        // ------------------------------------------------------------------
        /// <summary>
        /// Stations where the curvature along the boundary changes unduly
        /// fast, returned as loop arc lengths. Stations near a joint of the
        /// look are left out.
        /// </summary>
        private static List<double> Seams(LoopData loop, FillLookResult look)
        {
            int n = loop.S.Count;
            var turn = new Vec3[n];
            var w = new double[n];
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // w[i] is the arc step from sample i to the next; the last step closes the loop
                // back to Length.
                w[i] = (i + 1 < n ? loop.Arc[i + 1] : loop.Length) - loop.Arc[i];
                // turn[i] is the tangent change per length over step i, a curvature estimate;
                // steps under 1e-9 give zero instead of dividing by almost nothing.
                turn[i] = w[i] > 1e-9
                    ? (loop.S[j].Tangent - loop.S[i].Tangent) * (1.0 / w[i])
                    : new Vec3(0, 0, 0);
            }
            var rate = new double[n];
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // rate[i] compares the curvature of step i with that of the next step over the
                // mean of their lengths, giving a change of curvature per length at the sample
                // between them.
                double d = 0.5 * (w[i] + w[j]);
                rate[i] = d > 1e-9 ? (turn[j] - turn[i]).Length / d : 0;
            }
            // Every joint that is not smooth counts here, corners, tips, kinks and dips alike, so
            // no seam is reported within 1% of the loop length of any of them.
            var kinks = look.Joins.Where(j => j.Kind != FillJoinKind.Smooth)
                .Select(j => loop.JoinAt[j.After]).ToList();
            var at = new List<double>();
            int i0 = 0;
            while (i0 < n)
            {
                // A run opens where rate reaches SeamRate and stays open while rate is at least a
                // third of SeamRate; lo tracks the peak. With SeamRate 2 and rates 0.1, 2.5, 1.0,
                // 3.0, 0.5, a run opens at 1, extends through 3 (1.0 ≥ 0.67), stops before 0.5,
                // and the peak is 3.
                if (rate[i0] < SeamRate) { ++i0; continue; }
                int lo = i0, hi = i0;
                while (hi + 1 < n && rate[hi + 1] >= SeamRate / 3) { ++hi; if (rate[hi] > rate[lo]) lo = hi; }
                // The seam station is the sample after the peak step, where the two compared steps
                // meet.
                double sm = lo + 1 < n ? loop.Arc[lo + 1] : loop.Length;
                if (!kinks.Any(js => Math.Abs(
                    loop.Wrap(js - sm + loop.Length / 2) - loop.Length / 2) < 0.01 * loop.Length))
                    at.Add(loop.Wrap(sm));
                // Scanning resumes after the run, so one run gives at most one station.
                i0 = hi + 1;
            }
            return at;
        }

        // ------------------------------------------------------------------
        //  Splitting chords at sharp boundary places (spec 0009)
        // ------------------------------------------------------------------
        /// <summary>
        /// Split a chord at each sharp place, splitting across the boundary
        /// row and along the far boundary, repeatedly for a place whose cut
        /// crosses a strip two kinks apart. Null, or why a cut's rebuilt
        /// pieces were refused.
        /// </summary>
        private static string SplitAtKinks(LoopData loop, Layout lay, List<double> kinks,
            bool soft)
        {
            // A kink is left out when it lies within a quarter of the loop length, measured
            // forward by Wrap, of the Arc station indexed by an EndOf entry's stored span number;
            // the rest form the open list, which SplitChord may shorten when it uses a kink as a
            // far chord end.
            var open = kinks.Where(kc => !loop.EndOf.Any(p => Math.Abs(
                loop.Wrap(kc - loop.Arc[p.Value.span])) < 0.25 * loop.Length)).ToList();
            // Kinks are taken front first, and the cap of 64 passes bounds the loop whatever
            // SplitChord does to the list.
            for (int g = 0; open.Count > 0 && g < 64; ++g)
            {
                double sm = open[0];
                open.RemoveAt(0);
                bool endKink = loop.EndOf.Any(p => Math.Abs(
                    loop.Wrap(sm - loop.Arc[p.Value.span])) < loop.Length / 8);
                if (!endKink && !SplitChord(loop, lay, sm, open, soft, out string why) && why != null)
                    return why;
            }
            return null;
        }

        /// <summary>
        /// Cut the network across the chord nearest kink: pick the boundary
        /// edge and the cut fraction, then split each face along its chord
        /// with the rest of the loop following (spec 0009).
        /// </summary>
        private static bool SplitChord(LoopData loop, Layout lay, double sm, List<double> open,
            bool soft, out string why)
        {
            why = null;
            // bs and frac name the boundary edge holding sm and how far along it sm lies; bs of -1
            // means no edge was found, and nothing is changed.
            int bs = -1; double frac = 0;
            //  The boundary edge of a single face that holds the place.
            for (int i = 0; i < lay.E.Count; i++)
            {
                FillNet.Edge ed = lay.E[i];
                if (!ed.OnLoop || ed.Faces.Count != 1) continue;
                // Offsets are taken forward from S0 by Wrap, and places within 1e-9 of either end
                // are skipped, so a chord never starts on an existing vertex; S0 10, S1 30 and sm
                // 15 give frac 0.25.
                double off = loop.Wrap(sm - ed.S0), w = ed.S1 - ed.S0;
                if (off <= 1e-9 || off >= w - 1e-9) continue;
                bs = i; frac = off / w;
                break;
            }
            if (bs < 0) return false;
            //  Copies of the faces' corner lists.
            var faces = lay.F.Select(q => q.V.ToArray()).ToList();
            // Edges are keyed by the unordered vertex pair, so a lookup works whichever way a face
            // walks the edge.
            ValueTuple<int, int> Key(int a, int b) =>
                new ValueTuple<int, int>(Math.Min(a, b), Math.Max(a, b));
            // props is the working edge set during the cut, and lay.E is rebuilt from it at the
            // end.
            var props = new Dictionary<ValueTuple<int, int>, FillNet.Edge>();
            //  Split the edge between two existing vertices at the given
            //  fraction from A, passing its properties onto the two halves
            //  (boundary halves are re-parametrised by arc length).
            int SplitEdge(int A, int B, double fromA, double sAt)
            {
                FillNet.Edge cur = props[Key(A, B)];
                // fromA is measured from the caller's A; when the stored edge runs the other way,
                // the fraction is flipped to count from cur.A.
                double f = cur.A == A ? fromA : 1 - fromA;
                int m;
                FillNet.Edge half1, half2;
                if (cur.OnLoop)
                {
                    // A given sAt is used through its forward offset from S0, so an edge running
                    // over the loop start keeps increasing stations: L 100, S0 90, S1 110 and sAt
                    // 5 give s 105, mid 5, and halves from 90 to 105 and from 5 to 10. Without sAt
                    // the station comes from the fraction.
                    double s = double.IsNaN(sAt) ? cur.S0 + (cur.S1 - cur.S0) * f
                        : cur.S0 + loop.Wrap(sAt - cur.S0);
                    double mid = loop.Wrap(s), w2 = cur.S1 - s;
                    // The new boundary vertex sits on the loop at the wrapped station, and each
                    // half gets its own loop path and tangents between its stations.
                    m = lay.AddV(loop.Point(mid), true, mid);
                    half1 = new FillNet.Edge { OnLoop = true, S0 = cur.S0, S1 = s,
                        Path = loop.Path(cur.S0, s), PathT = loop.PathTangents(cur.S0, s) };
                    half2 = new FillNet.Edge { OnLoop = true, S0 = mid, S1 = mid + w2,
                        Path = loop.Path(mid, mid + w2), PathT = loop.PathTangents(mid, mid + w2) };
                }
                else
                {
                    // An inner edge is split at the same share of its path length by walking the
                    // polyline; without a path the point falls on the straight line between the
                    // end vertices.
                    Vec3 mp = lay.V[cur.A].P + (lay.V[cur.B].P - lay.V[cur.A].P) * f;
                    List<Vec3> p1 = null, p2 = null;
                    if (cur.Path != null && cur.Path.Count >= 2)
                    {
                        double target = PathLength(cur.Path) * f, acc = 0;
                        p1 = new List<Vec3> { cur.Path[0] };
                        for (int k = 1; k < cur.Path.Count; k++)
                        {
                            double seg = (cur.Path[k] - cur.Path[k - 1]).Length;
                            // The split point is placed on the first segment that reaches the
                            // target length; the first part ends at it and the second starts from
                            // it.
                            if (p2 == null && acc + seg >= target)
                            {
                                double t = seg > 0 ? (target - acc) / seg : 0;
                                mp = cur.Path[k - 1] + (cur.Path[k] - cur.Path[k - 1]) * t;
                                p1.Add(mp);
                                p2 = new List<Vec3> { mp };
                            }
                            acc += seg;
                            if (p2 == null) p1.Add(cur.Path[k]);
                            else if ((cur.Path[k] - p2[p2.Count - 1]).Length > 1e-15) p2.Add(cur.Path[k]);
                        }
                        // If the split fell on the last point, the second part falls back to the
                        // split point and the path end, so it still has one segment.
                        if (p2 == null || p2.Count < 2) p2 = new List<Vec3> { mp, cur.Path[cur.Path.Count - 1] };
                    }
                    // The new inner vertex has no station, and AddV's second argument is true only
                    // when the edge had a path.
                    m = lay.AddV(mp, p1 != null, double.NaN);
                    // Both halves keep Across; DipA stays with the half touching A and DipB with
                    // the half touching B, where SoftenCorners sets them.
                    half1 = new FillNet.Edge { Path = p1, Across = cur.Across, DipA = cur.DipA };
                    half2 = new FillNet.Edge { Path = p2, Across = cur.Across, DipB = cur.DipB };
                }
                half1.A = cur.A; half1.B = m;
                half2.A = m; half2.B = cur.B;
                // The parent key is dropped and the halves stored, so later lookups see the split.
                props.Remove(Key(A, B));
                props[Key(half1.A, half1.B)] = half1;
                props[Key(half2.A, half2.B)] = half2;
                return m;
            }
            // props must hold every edge before the first SplitEdge, which reads the edge from it.
            foreach (var e in lay.E) props[Key(e.A, e.B)] = e;
            var initialFace = lay.E[bs].Faces[0];
            int f0 = initialFace.Item1;
            // Rev marks a face side that runs against the edge's stored direction, so the fraction
            // is flipped into the face's own order.
            double fr = lay.F[f0].Rev[initialFace.Item2] ? 1 - frac : frac;
            int ea = faces[f0][initialFace.Item2], eb = faces[f0][(initialFace.Item2 + 1) % 4];
            // chordEnd is the first vertex of the cut, on the boundary at sm itself.
            int chordEnd = SplitEdge(ea, eb, fr, sm);
            // Kink cuts mark their chord ends as kinks and count them; seam cuts mark seam
            // vertices without counting.
            if (soft) { lay.Kinks.Add(chordEnd); ++lay.KinksUsed; }
            else { lay.SeamVerts.Add(chordEnd); }
            // The walk state: the current face, the index of its side that is already split, and
            // the cut's fraction along that side from its first corner.
            int face = f0; int side = initialFace.Item2; double nf = fr;
            // Each step moves into another face, and the guard caps the walk at four steps per
            // face plus four.
            for (int guard = 0; guard < 4 * lay.F.Count + 4; guard++)
            {
                int[] q = faces[face];
                // p0 to p1 is the split side; p2 to p3 is the side across the quad, walked the
                // other way.
                int p0 = q[side], p1 = q[(side + 1) % 4];
                int p2 = q[(side + 2) % 4], p3 = q[(side + 3) % 4];
                FillNet.Edge far = props[Key(p2, p3)];          // far boundary
                // Because the far side runs backwards, the same relative place is 1 − nf from p2:
                // nf 0.3 from p0 gives 0.7 from p2, which is 0.3 from p3.
                double fa = 1 - nf, sEnd = double.NaN;
                if (far.OnLoop)
                {
                    double L = far.S1 - far.S0;
                    //  Chord endpoint on the far boundary: the nearest open
                    //  kink station within a quarter of the edge
                    double fs = far.S0 + L * (far.A == p2 ? fa : 1 - fa), tol = 0.25 * L;
                    // On a boundary far side the cut end snaps to the open kink nearest the
                    // mirrored place, within a quarter of the edge length, and tol shrinks with
                    // each closer candidate.
                    foreach (var cand in open)
                    {
                        double off0 = loop.Wrap(cand - far.S0);
                        if (off0 <= 1e-9 || off0 >= L - 1e-9) continue;
                        double dist = Math.Abs(far.S0 + off0 - fs);
                        if (dist < tol) { tol = dist; sEnd = cand; }
                    }
                    if (!double.IsNaN(sEnd))
                    {
                        // A kink used as a far end is removed from open, so SplitAtKinks does not
                        // cut a second chord for it, and the fraction moves to its exact place.
                        open.Remove(sEnd);
                        double f = loop.Wrap(sEnd - far.S0) / L;
                        fa = far.A == p2 ? f : 1 - f;
                    }
                }
                //  Face across the boundary row, sharing its edge
                int nb = -1, bk = -1;
                // The neighbour across the far side is found by either order of p2 and p3; nb
                // stays -1 when no other face has that side.
                for (int g = 0; g < faces.Count && nb < 0; g++)
                {
                    if (g == face) continue;
                    for (int k = 0; k < 4; k++)
                        if ((faces[g][k] == p3 && faces[g][(k + 1) % 4] == p2) ||
                            (faces[g][k] == p2 && faces[g][(k + 1) % 4] == p3))
                        { nb = g; bk = k; break; }
                }
                // The far side is split at fa, and the returned vertex is the cut's other end in
                // this face.
                int farEnd = SplitEdge(p2, p3, fa, sEnd);
                if (!double.IsNaN(sEnd))
                {
                    if (soft) { lay.Kinks.Add(farEnd); ++lay.KinksUsed; }
                    else { lay.SeamVerts.Add(farEnd); }
                }
                // The chord between the two cut ends is a plain inner edge with no path.
                props[Key(chordEnd, farEnd)] = new FillNet.Edge { A = chordEnd, B = farEnd };
                //  Link the pieces
                faces[face] = new[] { p0, chordEnd, farEnd, p3 };
                faces.Add(new[] { chordEnd, p1, p2, farEnd });
                // The walk stops once the cut reaches the loop or a side with no neighbour;
                // otherwise it goes into the neighbour, whose shared side is already split, with
                // farEnd as its chord start.
                if (far.OnLoop || nb < 0) break;
                face = nb; side = bk;
                chordEnd = farEnd;
                // fa counts from p2, so it flips when the neighbour's side starts at p3.
                nf = faces[face][side] == p2 ? fa : 1 - fa;
            }
            //  Rebuild the edges and faces in the order found
            foreach (var e in props.Values) e.Faces.Clear();
            // lay.E is refilled from props in its iteration order, and lay.Face re-registers each
            // quad; a non-null return from Face ends the rebuild with false and its reason in why.
            lay.E.Clear(); lay.F.Clear();
            lay.E.AddRange(props.Values);
            foreach (var q in faces)
                if ((why = lay.Face(q[0], q[1], q[2], q[3])) != null) return false;
            // True means the cut was made and every rebuilt face was accepted.
            return true;
        }

        /// <summary>
        /// Mark the ends of inner edges that start at a dip of the loop, and
        /// the fixed corner vertices at kinks of the loop as kinks (spec 0009).
        /// </summary>
        private static void SoftenCorners(LoopData loop, FillLookResult look, Layout lay)
        {
            //  An inner edge starting at a fixed vertex on a dip is marked
            //  at that end.
            if (KinkCreaseDeg > 0)
                foreach (var e in lay.E)
                {
                    // Only inner edges shared by two faces are marked.
                    if (e.OnLoop || e.Faces.Count != 2) continue;
                    foreach (bool atA in new[] { true, false })
                    {
                        Vert v = lay.V[atA ? e.A : e.B];
                        // An end must be a fixed vertex with a loop station, and that station must
                        // lie within 0.002 of the loop length of a dip join, measured the shorter
                        // way round.
                        if (!v.Fixed || double.IsNaN(v.S)) continue;
                        if (!look.Joins.Any(j => j.Kind == FillJoinKind.Dip
                            && Math.Abs(loop.Wrap(loop.JoinAt[j.After] - v.S + loop.Length / 2)
                                - loop.Length / 2) < 0.002 * loop.Length)) continue;
                        if (atA) e.DipA = true; else e.DipB = true;
                    }
                }
            // Kink marks at corners are added only with SoftCorners on.
            if (!SoftCorners) return;
            for (int i = 0; i < lay.V.Count; i++)
            {
                Vert v = lay.V[i];
                if (!v.Fixed || double.IsNaN(v.S)) continue;
                // The vertex must start at least one inner edge, so a vertex that only joins loop
                // edges is not marked.
                if (!lay.E.Any(e => (e.A == i || e.B == i) && !e.OnLoop)) continue;
                var s = v.S;
                // It is marked when a kink join lies within KinkZone of the loop length; with
                // KinkZone at zero the strict test never passes.
                if (look.Joins.Any(j => j.Kind == FillJoinKind.Kink
                    && Math.Abs(loop.Wrap(loop.JoinAt[j.After] - s + loop.Length / 2)
                        - loop.Length / 2) < KinkZone * loop.Length))
                    lay.Kinks.Add(i);
            }
        }

        /// <summary>
        /// Plan a loop of many corners as arms, four-corner pieces standing
        /// out of the loop plane, around one middle piece or around middle
        /// pieces that meet at a centre vertex (spec 0012).
        /// </summary>
        private static bool PlanEars(LoopData loop, Layout lay, List<double> corners,
            List<double> kinks)
        {
            int n = corners.Count;
            var pts = loop.S.Select(x => x.Point).ToList();
            // nl is the Newell normal of the sampled loop, summed over every chord; its length is
            // twice the area the loop encloses when projected on it, so a loop with no area gives
            // no plane, and the plan is refused.
            var nl = new Vec3(0, 0, 0);
            for (int i = 0; i < pts.Count; i++)
            {
                Vec3 a = pts[i], b = pts[(i + 1) % pts.Count];
                nl += new Vec3((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X),
                    (a.X - b.X) * (a.Y + b.Y));
            }
            if (nl.Length < 1e-12) return false;
            //  Plane side at each corner direction under the tangent at
            //  it: the arms stand one edge of the loop plane up.
            var up = corners.Select(sc =>
            {
                // up is true where the cross product of TangentAt(sc, false) with TangentAt(sc,
                // true) points the same way as nl.
                Vec3 d = loop.TangentAt(sc, false);
                d = d.Cross(loop.TangentAt(sc, true));
                return d.Dot(nl) > 0;
            }).ToList();
            var arms = new List<int>();
            var taken = new bool[n];
            // An arm is four corners in a row shaped not-up, up, up, not-up; its two inner corners
            // are taken, while its end corners stay for the middle, and a corner can be an inner
            // corner of only one arm.
            for (int a = 0; a < n; a++)
            {
                int b = (a + 1) % n, c = (a + 2) % n, d = (a + 3) % n;
                if (!up[a] && up[b] && up[c] && !up[d] && !taken[b] && !taken[c])
                {
                    arms.Add(a); taken[b] = true; taken[c] = true;
                }
            }
            // Each arm takes two corners, and the rest must be 3 to 6 with at least one arm: eight
            // corners with two arms leave four, seven with one arm leave five.
            int rest = n - 2 * arms.Count;
            if (arms.Count == 0 || (rest != 3 && rest != 4 && rest != 5 && rest != 6))
                return false;
            // Every corner gets its loop vertex up front, in corner order, so vert[i] is corner
            // i's vertex.
            var vert = corners.Select(sc => LoopVertex(loop, lay, sc, kinks)).ToList();
            // mid lists the untaken corners in loop order.
            var mid = Enumerable.Range(0, n).Where(i => !taken[i]).ToList();
            if (rest == 4)
            {
                //  Each arm is one piece and the middle is the loop among
                //  the remaining four corners.
                foreach (int mArm in arms)
                {
                    // An arm face runs its four corners along the loop, and an inner edge from the
                    // last corner back to the first closes it.
                    int p0 = vert[mArm], p1 = vert[(mArm + 1) % n],
                        p2 = vert[(mArm + 2) % n], p3 = vert[(mArm + 3) % n];
                    lay.Boundary(loop, p0, p1); lay.Boundary(loop, p1, p2);
                    lay.Boundary(loop, p2, p3);
                    lay.Inner(p3, p0);
                    // A non-null return from Face aborts the plan, and Plan keeps nothing of this
                    // layout.
                    if (lay.Face(p0, p1, p2, p3) != null) return false;
                }
                // The middle face is the four untaken corners in order, joined along the loop.
                for (int k = 0; k < 4; k++) lay.Boundary(loop, vert[mid[k]], vert[mid[(k + 1) % 4]]);
                if (lay.Face(vert[mid[0]], vert[mid[1]], vert[mid[2]], vert[mid[3]]) != null)
                    return false;
                lay.Words = string.Format(CultureInfo.InvariantCulture,
                    "{0} arm(s) and a middle piece", arms.Count);
                return true;
            }
            //  Otherwise the middle pieces meet at one central vertex, each
            //  side of the middle loop split in two.
            var ctr = new Vec3(0, 0, 0);
            // With three, five or six middle corners, the pieces meet at c0, the plain average of
            // the middle corners' positions, added off the loop.
            foreach (int i in mid) ctr += lay.V[vert[i]].P * (1.0 / rest);
            int c0 = lay.AddV(ctr, false);
            var inner = new int[rest];
            for (int k = 0; k < rest; k++)
            {
                int i = mid[k], j = mid[(k + 1) % rest];
                // A pair of neighbouring middle corners that are not the two ends of one arm has
                // plain loop between them, split by a vertex at its arc midpoint.
                if (!(arms.Contains(i) && (i + 3) % n == j))
                {
                    // The span is taken forward by Wrap, so a side over the loop start still gets
                    // its midpoint: L 100 with corners at 90 and 10 gives span 20 and a station of
                    // 100, which LoopVertex wraps to 0.
                    double a0 = corners[i], span = loop.Wrap(corners[j] - a0);
                    inner[k] = LoopVertex(loop, lay, a0 + span / 2, kinks);
                    lay.Boundary(loop, vert[i], inner[k]);
                    lay.Boundary(loop, inner[k], vert[j]);
                }
                else
                {
                    // When the pair are an arm's ends, the arm is cut in two by a loop vertex
                    // halfway between its inner corners and a vertex s halfway between its end
                    // corners, and s stands in as this side's split vertex.
                    int i1 = vert[i], i2 = vert[(i + 1) % n], i3 = vert[(i + 2) % n], i4 = vert[j];
                    double a0 = corners[(i + 1) % n];
                    double span = loop.Wrap(corners[(i + 2) % n] - a0);
                    int mlA = LoopVertex(loop, lay, a0 + span / 2, kinks);
                    int s = lay.AddV((lay.V[i1].P + lay.V[i4].P) * 0.5, false);
                    inner[k] = s;
                    lay.Boundary(loop, i1, i2); lay.Boundary(loop, i2, mlA);
                    lay.Boundary(loop, mlA, i3); lay.Boundary(loop, i3, i4);
                    lay.Inner(mlA, s); lay.Inner(s, i1); lay.Inner(i4, s);
                    if (lay.Face(i1, i2, mlA, s) != null || lay.Face(s, mlA, i3, i4) != null)
                        return false;
                }
                // Each side's split vertex is joined to c0.
                lay.Inner(inner[k], c0);
            }
            // Each middle piece is a middle corner, the split vertex after it, c0 and the split
            // vertex before it; with three middle corners this cuts the three-sided middle into
            // three quads.
            for (int k = 0; k < rest; k++)
            {
                //  Counter-clockwise from the central corner to the
                //  preceding one, walking around the outer corners.
                if (lay.Face(vert[mid[k]], inner[k], c0, inner[(k + rest - 1) % rest])
                    != null) return false;
            }
            lay.Words = rest == 3
                ? string.Format(CultureInfo.InvariantCulture,
                    "{0} arm(s) around three middle pieces", arms.Count)
                : string.Format(CultureInfo.InvariantCulture,
                    "{0} arm(s) around {1} middle pieces", arms.Count, rest);
            return true;
        }
    }
}
