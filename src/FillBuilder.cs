/*
 * Turns a boundary loop into a SOLIDWORKS sheet body and checks it against the targets. Build
 * times BuildSteps. BuildSteps first tries layouts made of several faces: a net size remembered
 * from an earlier build, then Flow. Otherwise it runs BuildUsual, which builds the fill as asked
 * through BuildAsAsked, takes a several-faces second try when targets are missed, and lowers
 * continuity step by step when the plain surface could not be built. Every solve is cached in a
 * Solved object under Prefix plus a slot name, so callers set Prefix before each kind of try and
 * reset it after. Without a modeler only the solves are made, and a result passes on the solve's
 * own quality.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Sw = SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools {
    // Builds the fill of a boundary loop: solves it, makes the SOLIDWORKS sheet (untrimmed, trimmed to the
    // loop, split into patches or into regions between creases / seams) and measures it against the targets.
    // Without a modeler only the solve is made and Body stays null.
    internal static class FillBuilder {
        /// <summary>
        /// Every lowering notice starts with this text, so it must stay a prefix of them. LoweredIn
        /// finds a notice by it, and BuildUsual removes older warnings that start with it before
        /// inserting a new one. Each notice ends with a closing bracket.
        /// </summary>
        internal const string LoweredMark = "[Built with a lower continuity than asked";
        /// <summary>
        /// When set, the net tries and Flow are skipped. The plain fill built with an empty Prefix
        /// is then refused as if its trim had failed, which sends BuildUsual into its lowering
        /// steps.
        /// </summary>
        internal static bool RefuseAsAskedForTest;
        /// <summary>
        /// The texts below are inserted as the first warning of a result built by the path they
        /// describe. Some insertions check Contains first, so a repeated build does not stack them.
        /// </summary>
        public const string SeveralFaces = "Built as several faces: as one surface this boundary missed its targets.";
        public const string SecondTryMissed = "A second try as several faces did not meet the targets either.";
        public const string FlowBuilt = "Flow: each side's shape is carried across to the opposite side (built as several faces).";
        public const string FlowNotHere = "Flow needs an opening with four corners: here the smoothest fill is built instead.";
        public const string FlowMissed = "With Flow this boundary missed its targets: the smoothest fill is built instead.";
        /// <summary>
        /// Counts the several-faces second tries made with a modeler; this class only ever
        /// increments it.
        /// </summary>
        internal static int SecondTries;
        /// <summary>
        /// In metres. A plain solve that misses its boundary by more than 1 mm is never trimmed:
        /// with a modeler it is marked Unbuilt, and without one NotBuilt treats the gap as the same
        /// refusal.
        /// </summary>
        internal const double NoTrimBeyondM = 0.001;

        /// <summary>
        /// One measured line. The largest gap is in metres, the angle in degrees and the curvature
        /// error in percent, over Points samples. Shaped picks which gap target
        /// FillConstraintQuality.Target uses for a constraint.
        /// </summary>
        public sealed class Measured {
            public string Name;
            public double GapMaxM, AngleMaxDeg, CurvatureMaxPct;
            public int Points;
            public bool Shaped;
        }

        public sealed class Output {
            public SolidWorks.Interop.sldworks.Body2 Body;
            public FillResult Core;
            public FillPatchesResult Split;
            public List<FillResult> Regions; // the separate fills between creases / seams (FillCreases)
            /// <summary>
            /// Precedence is split patches, then crease regions, then the single core. With none of
            /// them set the result is null.
            /// </summary>
            public string Summary(FillOptions o) {
                if (Split != null) return "split: " + Split.Report(o);
                if (Regions != null) return Regions.Count + " regions between creases: " + string.Join(" || ", Regions.Select(r => r.Report(o)));
                return Core?.Report(o);
            }
            /// <summary>
            /// The control-net sizes of whatever was built, in the same precedence as Summary. With
            /// nothing built it is an empty string.
            /// </summary>
            public string Grid {
                get {
                    if (Split != null)
                        return string.Format("{0} arm(s) {1} + middle {2} × {3}", Split.Arms.Count,
                            string.Join(", ", Split.Arms.Select(a => string.Format("{0} × {1}", a.Result.NU, a.Result.NV))), Split.Center.NU, Split.Center.NV);
                    if (Regions != null) return string.Join(", ", Regions.Select(r => string.Format("{0} × {1}", r.NU, r.NV)));
                    return Core == null ? "" : string.Format("{0} × {1}", Core.NU, Core.NV);
                }
            }
            /// <summary>
            /// Holds one entry per loop span, in span order. The Passed checks rely on this when
            /// they Zip it with loop.Spans.
            /// </summary>
            public List<Measured> Measures = new List<Measured>();
            public List<Measured> ConstraintMeasures = new List<Measured>();
            public List<Measured> SeamMeasures = new List<Measured>(); // measured across each seam
            public string Trim = "";
            public string Error;   // the fill could not be laid out or built
            public int NetN;       // >0: the net's size
            public double NetBoost = 1d; // the net solve's speed boost
            public bool NetMissed; // the second try as several faces missed the targets
            internal int BodyFaults = -1; // the built body's own count (IBody2.Check3), -1 unknown
            internal string FaultKinds = "";
            public bool Flowed;    // the net pass carried each side's shape across the opening (Flow)
            public bool Unbuilt;   // not taken: no surface was built (refused trim, or a solve beyond NoTrimBeyondM)
            internal bool Plain; // the fill as asked, as one surface: only these are built again at a lower continuity
            public string Lowered; // set when the fill was built one step lower than the fill as asked
            public double SolveSeconds, BuildSeconds, SheetSeconds, MeasureSeconds; // analysis / surface(s)+sheets+trim / checking
            public bool Passed;
        }

        /// <summary>
        /// Being readonly false, the net never replaces the core in BuildAsAsked. The net is
        /// reached only through the remembered-size try, Flow and the second try, all of which
        /// require this to be false.
        /// </summary>
        public static readonly bool UseNetCore = false;
        public static double NetFallbackSeconds = 30.0; // time budget of the net solve as a second try
        /// <summary>
        /// When set, a surface that must be trimmed is first cut to the loop's uv box, widened by
        /// 0.03 on each side and clamped to [0, 1]. For example, loop u from 0.2 to 0.7 becomes a
        /// cut from 0.17 to 0.73; loop u from 0.01 to 0.9 becomes 0 to 0.93.
        /// </summary>
        public static bool CutToLoop = true;
        /// <summary>
        /// When set, a crease strip with several member regions is trimmed as one face per member;
        /// otherwise it stays one face.
        /// </summary>
        public static bool SplitStrips = true;
        // Build the fill one continuity step lower when the fill as asked is not built. Off with SWPM_FILL_LOWER=0.
        public static bool LowerWhenUnbuilt = System.Environment.GetEnvironmentVariable("SWPM_FILL_LOWER") != "0";
        // The second try as several faces. Off with SWPM_FILL_NETFALLBACK=0 or a net-fallback.off file.
        public static bool NetFallback = Environment.GetEnvironmentVariable("SWPM_FILL_NETFALLBACK") != "0"
            && !System.IO.File.Exists(System.IO.Path.Combine(AppPaths.Local, "net-fallback.off"));
        /// <summary>
        /// Trim tolerances in metres, rising from 1 µm to 100 µm. The last entry also separates a
        /// trim refused by SOLIDWORKS from a solve that is too far off (TrimRefusal). It also marks
        /// a span as far off when BuildUsual picks the edges to lower.
        /// </summary>
        static readonly double[] TrimLadder = { 1e-06, 1e-05, 5e-05, 0.0001 };
        /// <summary>
        /// The first offset from a corner in OneClosedCurve, doubled at each further point.
        /// </summary>
        internal static double CornerStepM = 1e-06;

        // The continuity's name in the lowering notice.
        static string Word(FillContinuity c) {
            switch (c) {
                case FillContinuity.G2: return "Curvature";
                case FillContinuity.G1: return "Tangent";
                case FillContinuity.G0: return "Contact";
                default: return c.ToString();
            }
        }
        // The lowering notice in a text without its brackets, null when there is none.
        internal static string LoweredIn(string info) {
            // The mark begins with the opening bracket, so the text taken runs from the character
            // after it up to the next ']' or the end of the text. For example, "x [Built with a
            // lower continuity than asked on 1 edge(s)] y" yields the bracketed text without its
            // brackets.
            int i = info?.IndexOf(LoweredMark, StringComparison.Ordinal) ?? -1;
            if (i < 0) return null;
            int e = info.IndexOf(']', i);
            return info.Substring(i + 1, (e < 0 ? info.Length : e) - i - 1);
        }
        // A build that takes longer than this is logged with the seconds of its solves.
        internal static double LogBuildsOverSeconds = 5.0;

        // Runs work with a SOLIDWORKS progress bar that shows the solver's phases.
        internal static T WithProgress<T>(SolidWorks.Interop.sldworks.SldWorks app, string title, Func<T> work) {
            // Disposing the scope in using restores the solver's previous progress object, even
            // when work throws.
            using (BeginProgress(app, title, true)) return work();
        }
        internal static IDisposable BeginProgress(SolidWorks.Interop.sldworks.SldWorks app, string title, bool cancellable)
            => new ProgressScope(app, title, cancellable);
        /// <summary>
        /// Swaps FillSolver.Progress for one that forwards each phase to a SOLIDWORKS bar, and puts
        /// the previous one back on Dispose, so scopes can nest. Cancellation is passed on only as
        /// the progress object's Cancelled flag.
        /// </summary>
        sealed class ProgressScope : IDisposable {
            readonly SwProgress _bar;
            readonly FillProgress _before;
            int _n;
            public ProgressScope(SolidWorks.Interop.sldworks.SldWorks app, string title, bool cancellable) {
                _bar = new SwProgress(app, title, cancellable);
                FillProgress progress = new FillProgress();
                progress.Report = phase => {
                    // The number of phases is not known here, so the bar cycles through 1 to 9 of
                    // 10. The 1st report shows 1, the 9th shows 9 and the 10th shows 1 again.
                    _bar.Report(phase, (_n++ % 9) + 1, 10);
                    if (cancellable && _bar.Token.IsCancellationRequested) progress.Cancelled = true;
                };
                _before = FillSolver.Progress;
                FillSolver.Progress = progress;
            }
            public void Dispose() { FillSolver.Progress = _before; _bar.Dispose(); }
        }

        /// <summary>
        /// Runs BuildSteps and, when the whole build takes longer than LogBuildsOverSeconds, logs
        /// the solves made during this call. The log ends with whether targets were met: with a
        /// modeler from x.Passed, without one from the core solve's Passed.
        /// </summary>
        public static Output Build(Sw.Modeler modeler, FillBoundary.Loop loop, FillOptions o, IList<FillConstraint> constraints = null, Solved solved = null) {
            solved = solved ?? new Solved();
            // Solves cached by an earlier call that shared this Solved are not timed again. Only
            // Times entries added from this index on belong to this call, so "no solve made" means
            // every slot was already cached.
            int first = solved.Times.Count;
            var clock = Stopwatch.StartNew();
            Output x = BuildSteps(modeler, loop, o, constraints, solved);
            double total = clock.Elapsed.TotalSeconds;
            if (total > LogBuildsOverSeconds) {
                var made = solved.Times.Skip(first).ToList();
                Log.Info("Advanced Surface", string.Format("{0} took {1:0.0} s — ", modeler == null ? "solving" : "build", total)
                    + (made.Count == 0 ? "no solve made (all kept)" : string.Join(", ", made.Select(t => string.Format("{0} {1:0.0}", t.Item1, t.Item2))))
                    + string.Format("; other {0:0.0} s", Math.Max(0d, total - made.Sum(t => t.Item2)))
                    + (x?.Core != null ? string.Format(" — result {0} × {1}, {2}", x.Core.NU, x.Core.NV,
                        x.Passed || modeler == null && x.Core.Passed ? "targets met" : "targets missed") : ""));
            }
            return x;
        }

        /// <summary>
        /// Tries the several-faces layouts first and falls back to BuildUsual. It keeps the spans'
        /// continuities and o.Flow as the caller gave them.
        /// </summary>
        static Output BuildSteps(Sw.Modeler modeler, FillBoundary.Loop loop, FillOptions o, IList<FillConstraint> constraints, Solved solved) {
            // A sewn body with faults is not taken.
            bool Sound(Output x) {
                // Without a modeler or a body there is nothing to check, so the result is taken. A
                // COM failure during the check also lets it through.
                if (modeler == null || x.Body == null) return true;
                try {
                    int faults = x.Body.Check3?.Count ?? 0;
                    if (faults > 0) {
                        x.BodyFaults = faults;
                        Log.Info("Advanced Surface", string.Format("several faces: the sewn body has {0} fault(s) — not taken", faults));
                    }
                    return faults == 0;
                } catch (COMException) {
                    return true;
                }
            }

            // A continuity lowered by an earlier build is put back to the one asked, so every
            // build starts from the user's choice. BuildUsual sets Asked again if it lowers.
            foreach (FillSpan span in loop.Spans)
                if (span.Asked.HasValue) { span.Continuity = span.Asked.Value; span.Asked = null; }
            solved.Prefix = "";
            // The second try and Flow both need the global switch, the per-fill option, the net
            // not being the core, and no test refusal. Flow also needs o.Flow.
            bool fallback = NetFallback && o.NetFallback && !UseNetCore && !RefuseAsAskedForTest;
            bool flow = o.Flow && NetFallback && !UseNetCore && !RefuseAsAskedForTest;
            // A net size remembered in o.NetN is rebuilt first, with no time budget and under its
            // own "netagain:" slots. It is taken only when it passed, its body is sound and, when
            // Flow is asked, it really flowed; otherwise the usual order follows.
            if ((fallback || flow) && o.NetN > 0) {
                solved.Prefix = "netagain:";
                Output again = BuildNet(modeler, loop, o, constraints, solved, 0d, true, o.NetN, o.NetBoost);
                solved.Prefix = "";
                if (again != null && again.Error == null && again.Passed && Sound(again) && (!flow || again.Flowed)) {
                    again.Core.Warnings.Insert(0, again.Flowed && o.Flow ? FlowBuilt : SeveralFaces);
                    return again;
                }
            }
            string notice = null;
            // Flow is solved within NetFallbackSeconds. With a modeler it must pass on the
            // measured body; without one it must pass on the solve.
            if (flow) {
                solved.Prefix = "flow:";
                Output flowed = BuildNet(modeler, loop, o, constraints, solved, NetFallbackSeconds, true, 0, 1d);
                solved.Prefix = "";
                bool met = flowed != null && flowed.Error == null && (modeler != null ? flowed.Passed : flowed.Core != null && flowed.Core.Passed);
                if (flowed != null && flowed.Flowed && met && Sound(flowed)) {
                    flowed.Core.Warnings.Insert(0, FlowBuilt);
                    return flowed;
                }
                // FlowNotHere is used when the net refused the boundary or laid it out with a
                // centre. FlowMissed is used when it flowed but missed its targets. Either notice
                // later heads the usual fill's warnings.
                notice = flowed == null || !flowed.Flowed ? FlowNotHere : FlowMissed;
                if (modeler != null) {
                    // The log names the first failing cause: no layout, a layout with a centre, a
                    // build error, or else each span's gap in µm and angle.
                    string why = flowed == null ? "the boundary is not laid out"
                        : !flowed.Flowed ? "the layout has a centre (" + flowed.Trim + ")"
                        : flowed.Error ?? "targets missed — " + string.Join("; ", flowed.Measures.Select(q =>
                            string.Format("{0} gap {1:0.###} µm, angle {2:0.####}°", q.Name, q.GapMaxM * 1e6, q.AngleMaxDeg)));
                    Log.Info("Advanced Surface", "Flow not used: " + why);
                }
            }
            // Without a Flow notice the usual build runs with the options untouched.
            if (notice == null) return BuildUsual(modeler, loop, o, constraints, solved, fallback, Sound);
            // Flow is turned off only for the usual build. The finally block sets it back to true,
            // which is the value it had here, even if the build throws.
            o.Flow = false;
            try {
                Output x = BuildUsual(modeler, loop, o, constraints, solved, fallback, Sound);
                // The notice is inserted only once, as the first warning.
                if (x?.Core != null && !x.Core.Warnings.Contains(notice)) x.Core.Warnings.Insert(0, notice);
                return x;
            } finally {
                o.Flow = true;
            }
        }

        /// <summary>
        /// Builds the fill as asked and falls back in two ways. When targets are missed, it takes a
        /// several-faces second try. When the plain surface was not built, it lowers continuity
        /// edge by edge in up to four steps. The spans are changed in place during lowering: a
        /// returned lowered result leaves its spans lowered with Asked set, and every other path
        /// restores the given continuities first.
        /// </summary>
        static Output BuildUsual(Sw.Modeler modeler, FillBoundary.Loop loop, FillOptions o, IList<FillConstraint> constraints, Solved solved, bool fallback, Func<Output, bool> Sound) {
            string secondTry = null;
            List<FillSpan> spans = loop.Spans;

            // Applies only with a modeler, LowerOnFaults on, a built body and no error. The body
            // check runs at most once per result, since a BodyFaults below 0 means not checked
            // yet. The first three faults are named by error code and entity kind. A COM failure
            // counts as no faults.
            bool Faulty(Output x) {
                if (modeler == null || !o.LowerOnFaults || x.Body == null || x.Error != null) return false;
                if (x.BodyFaults < 0) {
                    try {
                        Sw.FaultEntity faults = x.Body.Check3;
                        x.BodyFaults = faults != null ? faults.Count : 0;
                        for (int i = 0; i < x.BodyFaults && i < 3; i++) {
                            object entity = faults.get_Entity(i);
                            x.FaultKinds += (i > 0 ? ", " : "") + ((SolidWorks.Interop.swconst.swFaultEntityErrorCode_e)faults.get_ErrorCode(i)).ToString()
                                + (entity is Sw.Face2 ? " (face)" : entity is Sw.Edge ? " (edge)" : "");
                        }
                    } catch (COMException) {
                        x.BodyFaults = 0;
                    }
                }
                if (x.BodyFaults > 0)
                    Log.Info("Advanced Surface", string.Format("the surface as built has {0} body fault(s): {1}", x.BodyFaults, x.FaultKinds));
                return x.BodyFaults > 0;
            }
            // An unbuilt or failed output never meets its targets. Without a modeler an output
            // with no Core counts as met.
            bool Met(Output x) => x.Error == null && !x.Unbuilt && (modeler == null ? x.Core == null || x.Core.Passed : x.Passed);
            // Once a second try has missed, whatever is returned gets NetMissed and the second-try
            // notice, added once at the end of the warnings.
            Output Noted(Output x) {
                if (secondTry == null || x == null) return x;
                x.NetMissed = true;
                if (x.Core != null && !x.Core.Warnings.Contains(secondTry)) x.Core.Warnings.Add(secondTry);
                return x;
            }
            // Only a plain fill from the core path qualifies. With a modeler, it is not built when
            // marked Unbuilt or when its body has faults. Without a modeler, a solve gap above
            // NoTrimBeyondM stands in for the trim refusal that would follow.
            bool NotBuilt(Output x) => x.Plain && x.Core != null
                && (x.Unbuilt || modeler == null && LargestGap(x.Core) > NoTrimBeyondM || Faulty(x));

            Output asked = BuildAsAsked(modeler, loop, o, constraints, solved);
            // With NetSkip the second try is not solved at all, but the result is still noted as a
            // missed second try.
            if (fallback && !Met(asked)) {
                if (o.NetSkip) secondTry = SecondTryMissed;
                else {
                    // The caller's Prefix is saved and restored around the "netfallback:" slots,
                    // so this solve is cached apart from the plain one and from the
                    // remembered-size try.
                    string prefix = solved.Prefix;
                    solved.Prefix = "netfallback:";
                    if (modeler != null) SecondTries++;
                    Output net = BuildNet(modeler, loop, o, constraints, solved, NetFallbackSeconds, true, 0, 1d);
                    solved.Prefix = prefix;
                    if (net != null && net.Error == null && net.Passed && Sound(net)) {
                        net.Core.Warnings.Insert(0, SeveralFaces);
                        return net;
                    }
                    // The missed notice is set only when the net laid the boundary out. A refused
                    // layout returns null and leaves the result without it.
                    if (net != null) secondTry = SecondTryMissed;
                    if (modeler != null)
                        Log.Info("Advanced Surface", "second try (several faces) not taken: " + (net == null ? "the boundary is not laid out"
                            : net.Error ?? "targets missed — " + net.Trim + "; " + string.Join("; ", net.Measures.Select(q =>
                                string.Format("{0} gap {1:0.###} µm, angle {2:0.####}°, curvature {3:0.##} %", q.Name, q.GapMaxM * 1e6, q.AngleMaxDeg, q.CurvatureMaxPct)))
                              + "; " + string.Join(" ", net.Core.Warnings)));
                }
            }
            // Lowering is skipped when it is turned off, when the fill as asked was built, when
            // there are constraints, or when any span has a Loop other than 0, is Free or has a
            // reference. In all these cases the fill as asked is returned.
            if (!LowerWhenUnbuilt || !NotBuilt(asked) || constraints != null && constraints.Count > 0
                || spans.Any(sp => sp.Loop != 0 || sp.Continuity == FillContinuity.Free || sp.Reference != default(FillReference)))
                return Noted(asked);

            int n = spans.Count;
            // Only Tangent and Curvature edges, judged by Applied, can be lowered. With none there
            // is nothing to try.
            List<int> smooth = Enumerable.Range(0, n).Where(i => spans[i].Applied == FillContinuity.G1 || spans[i].Applied == FillContinuity.G2).ToList();
            if (smooth.Count == 0) return Noted(asked);
            // The edges to lower first: those at troubled corners or folding back / far off, else the curvature edges.
            var suspects = new HashSet<int>();
            // A corner that twists, is incompatible or jumps in curvature marks both spans
            // numbered at it: its own Span and the next, wrapping round. For example, with n = 4,
            // corner 3 marks spans 3 and 0. Free ends are ignored.
            foreach (FillCorner corner in asked.Core.Corners.Where(c => !c.FreeEnd && (c.Twist || c.Incompatible || c.CurvatureJump))) {
                suspects.Add(corner.Span);
                suspects.Add((corner.Span + 1) % n);
            }
            // The quality list is read by span index only when it has one entry per span. A span
            // that folds back or misses by more than the widest trim tolerance, 100 µm, becomes a
            // suspect.
            if (asked.Core.Quality.Count == n)
                for (int i = 0; i < n; i++)
                    if (asked.Core.Quality[i].FoldedBack > 0 || asked.Core.Quality[i].GapMaxM > TrimLadder[TrimLadder.Length - 1]) suspects.Add(i);
            // Suspects that are not smooth edges cannot be lowered and are dropped.
            suspects.IntersectWith(smooth);
            List<int> curved = smooth.Where(i => spans[i].Applied == FillContinuity.G2).ToList();
            // The edges lowered at steps 1 and 2 are chosen in order: the suspects, sorted, else
            // the Curvature edges, else every smooth edge.
            List<int> first = suspects.Count > 0 ? suspects.OrderBy(i => i).ToList() : curved.Count > 0 ? curved : smooth;
            FillContinuity[] given = spans.Select(sp => sp.Continuity).ToArray();
            // Continuity sets already built. The asked set is present from the start, so a step
            // that yields a set already tried is skipped. For example, with only Tangent edges and
            // no suspects, steps 2 to 4 give the same set as step 1.
            var tried = new HashSet<string> { string.Join(",", given) };
            // The cause quoted in the notice is the build error, else a body fault, else the
            // solve's gap. Any " Try ..." advice after it is cut off, so the notice states the
            // cause only.
            string reason = asked.Error ?? (asked.BodyFaults > 0 ? "The surface has a fault (it folds over itself)"
                : "The surface could not be solved for this boundary (it misses its edges by " + Far(LargestGap(asked.Core)) + ").");
            int cut = reason.IndexOf(" Try ", StringComparison.Ordinal);
            if (cut > 0) reason = reason.Substring(0, cut);
            // Steps 1 and 3 lower Curvature to Tangent, 2 and 4 to Contact; 1 and 2 on the first edges, 3 and 4 on all.
            for (int step = 1; step <= 4; step++) {
                // Each step starts again from the given continuities, so lowering never
                // accumulates across steps.
                for (int i = 0; i < n; i++) { spans[i].Continuity = given[i]; spans[i].Asked = null; }
                foreach (int i in step >= 3 ? smooth : first) {
                    // The target depends on Applied, not on the current Continuity. A Tangent edge
                    // goes straight to Contact even at steps 1 and 3. Asked is set only where the
                    // value really changes.
                    FillContinuity lower = (step == 1 || step == 3) && spans[i].Applied == FillContinuity.G2 ? FillContinuity.G1 : FillContinuity.G0;
                    if (lower != spans[i].Continuity) { spans[i].Asked = given[i]; spans[i].Continuity = lower; }
                }
                if (!tried.Add(string.Join(",", spans.Select(sp => sp.Continuity)))) continue;
                // Each step has its own Prefix, so its solves are cached apart from the others and
                // from the fill as asked.
                solved.Prefix = string.Format("lowered {0}: ", step);
                Output x = BuildAsAsked(modeler, loop, o, constraints, solved);
                solved.Prefix = "";
                // A step is passed over when it is still not built, when with a modeler it has no
                // body or an error, or when it has no core solve.
                if (NotBuilt(x) || modeler != null && (x.Body == null || x.Error != null) || x.Core == null) continue;
                // Each lowered edge is named by its segment label when one exists, else by the
                // span name, with the lowered and asked continuities. For example: "Edge2 Tangent
                // (asked: Curvature)".
                var lowered = Enumerable.Range(0, n).Where(i => spans[i].Asked.HasValue)
                    .Select(i => (i < loop.Segments.Count ? loop.Segments[i].Label : spans[i].Name) + " " + Word(spans[i].Continuity) + " (asked: " + Word(spans[i].Asked.Value) + ")");
                x.Lowered = string.Format("{0} on {1} edge(s) — as asked: {2} — {3}]", LoweredMark, spans.Count(sp => sp.Asked.HasValue), reason.TrimEnd('.'), string.Join("; ", lowered));
                // A lowered fill never counts as passed, even when it meets its targets at the
                // lowered continuity. BuildAsAsked already fails any span still carrying Asked;
                // this makes it certain for every path.
                x.Passed = false;
                // Any older lowering notice is replaced, so the result carries exactly one, first
                // among its warnings.
                x.Core.Warnings.RemoveAll(w => w.StartsWith(LoweredMark, StringComparison.Ordinal));
                x.Core.Warnings.Insert(0, x.Lowered);
                if (modeler != null) Log.Info("Advanced Surface", x.Lowered.Trim('[', ']'));
                return Noted(x);
            }
            // Every step failed. The spans are restored and the fill as asked is returned.
            for (int i = 0; i < n; i++) { spans[i].Continuity = given[i]; spans[i].Asked = null; }
            // A faulted fill that no lowering could mend is marked failed and warned about once.
            if (asked.BodyFaults > 0) {
                const string faulted = "The surface has a body fault (it folds over itself somewhere), and a lower continuity did not cure it: check it before building on it.";
                if (!asked.Core.Warnings.Contains(faulted)) asked.Core.Warnings.Insert(0, faulted);
                asked.Passed = false;
            }
            return Noted(asked);
        }

        /// <summary>
        /// With AutoCrease on, FillLook adds the creases it finds to the constraints, and its notes
        /// are copied onto the loop once each. With it off, the constraints come back unchanged,
        /// null included.
        /// </summary>
        static IList<FillConstraint> Looked(FillBoundary.Loop loop, FillOptions o, IList<FillConstraint> constraints) {
            if (!o.AutoCrease) return constraints;
            List<FillSpan> spans = loop.Spans;
            List<string> notes;
            IList<FillConstraint> looked = FillLook.AutoCreases(spans, constraints, i => i < loop.Segments.Count ? loop.Segments[i].Label : spans[i].Name, out notes);
            foreach (string note in notes)
                if (!loop.Notes.Contains(note)) loop.Notes.Add(note);
            return looked;
        }

        /// <summary>
        /// Solves the net layout in the "net" slot under the current Prefix and returns null when
        /// the net refuses the boundary. The result is marked Untrimmed, and Passed comes from the
        /// solve alone; it is not recomputed from the built body here. With a modeler every piece
        /// becomes an untrimmed sheet over the unit square, and several pieces are sewn into one
        /// body.
        /// </summary>
        static Output BuildNet(Sw.Modeler modeler, FillBoundary.Loop loop, FillOptions o, IList<FillConstraint> constraints, Solved solved, double budgetSeconds = 0d, bool plainOnly = false, int onlyN = 0, double boost = 1d) {
            var clock = Stopwatch.StartNew();
            // An empty constraint list is passed to the net as null.
            FillNetResult net = solved.Get("net", () => FillNet.Solve(loop.Spans, o, constraints != null && constraints.Count > 0 ? constraints : null, budgetSeconds, plainOnly, onlyN, boost));
            if (net.Refused != null) return null;
            var x = new Output {
                Core = new FillResult { NU = net.N, NV = net.N, Domain = net.Layout, Seconds = net.Seconds, Passed = net.Passed, Quality = net.Quality, Untrimmed = true },
                Measures = net.Quality.Select(q => new Measured { Name = q.Name, GapMaxM = q.GapMaxM, AngleMaxDeg = q.AngleMaxDeg, CurvatureMaxPct = q.CurvatureMaxPct, Points = q.Points }).ToList(),
                Passed = net.Passed, SolveSeconds = clock.Elapsed.TotalSeconds, NetN = net.N, NetBoost = net.SpeedBoost, Flowed = net.Flowed
            };
            x.Core.Warnings.AddRange(net.Notes);
            // Warns when the angle where the net's pieces meet exceeds the inner target.
            if (net.InnerAngleMaxDeg > FillNet.InnerTarget(o))
                x.Core.Warnings.Add(string.Format("Where the pieces meet: up to {0:0.###}° across (target {1:0.###}°).", net.InnerAngleMaxDeg, o.AngleTargetDeg));
            // The worst curvature place is named only when some Curvature span misses its target
            // and the net gave such a place.
            if (net.Quality.Any(q => q.Continuity == FillContinuity.G2 && q.CurvatureMaxPct > o.CurvatureTargetPct) && net.CurvatureWorst != "")
                x.Core.Warnings.Add("The curvature misses most at " + net.CurvatureWorst + ".");
            if (net.ZoneAngleMaxDeg > 0d)
                x.Core.Warnings.Add(string.Format("Next to corners whose faces disagree the tangency is eased: up to {0:0.#}° there.", net.ZoneAngleMaxDeg));
            // The trim text records the piece count and layout. Net pieces are never trimmed.
            x.Trim = net.Patches.Count == 1 ? "one piece, untrimmed" : string.Format("{0} pieces ({1}), untrimmed", net.Patches.Count, net.Layout);
            // Without a modeler only the solve is returned: no Body, no SheetSeconds.
            if (modeler == null) return x;

            clock.Restart();
            var sheets = new List<Sw.Body2>();
            foreach (double[,,] cp in net.ControlPoints) {
                var sheet = modeler.CreateSheetFromSurface(CreateSurface(modeler, cp, net.Knots, net.Knots), new double[] { 0d, 1d, 0d, 1d }) as Sw.Body2;
                // A piece SOLIDWORKS will not turn into a sheet stops the whole net build with an
                // Error. The text that follows adds where the piece is thinnest.
                if (sheet == null) {
                    int index = net.ControlPoints.IndexOf(cp);
                    string where = "";
                    try {
                        // Where the piece is thinnest: the area element on a 25 × 25 grid against its median.
                        NurbsSurface piece = net.Patches[index];
                        // Samples 25 × 25 parameter positions at steps of 1/24 of each range. The
                        // area element |du × dv| is near zero where the piece collapses. The grid
                        // position is reported as fractions from 0 to 1.
                        var areas = new List<(double, int, int)>();
                        for (int iu = 0; iu <= 24; iu++)
                            for (int iv = 0; iv <= 24; iv++) {
                                Vec3 du, dv;
                                piece.Derivatives(piece.UMin + (piece.UMax - piece.UMin) * iu / 24d, piece.VMin + (piece.VMax - piece.VMin) * iv / 24d, out du, out dv);
                                areas.Add((du.Cross(dv).Length, iu, iv));
                            }
                        var sorted = areas.OrderBy(t => t.Item1).ToList();
                        // With 625 samples the median is the value at index 312 in the sorted
                        // list. The thinnest point is reported as a share of it, along with how
                        // many samples fall under 0.001 of it.
                        double median = sorted[sorted.Count / 2].Item1;
                        where = string.Format(" (piece {0} of {1}; thinnest at ({2:0.##}, {3:0.##}): {4:0.#####} of its median; ",
                                    index + 1, net.ControlPoints.Count, sorted[0].Item2 / 24d, sorted[0].Item3 / 24d, sorted[0].Item1 / median)
                              + string.Format("{0} of {1} grid points under a thousandth)", sorted.Count(t => t.Item1 < 0.001 * median), sorted.Count);
                    } catch {
                    }
                    x.Error = "SOLIDWORKS could not make a sheet of one of the fill's pieces." + where;
                    return x;
                }
                sheets.Add(sheet);
            }
            if (sheets.Count == 1) x.Body = sheets[0];
            else {
                int error = 0;
                List<Sw.Body2> sewn = null;
                // Sewing tries 10, 50 and then 100 µm and stops at the first tolerance that gives
                // exactly one body. Each try sews new copies of the sheets rather than the sheets
                // themselves.
                foreach (double tolerance in new[] { 1e-05, 5e-05, 0.0001 }) {
                    Sw.Body2[] copies = sheets.Select(b => b.Copy2(false) as Sw.Body2).ToArray();
                    sewn = (modeler.CreateBodiesFromSheets2(copies, 1, tolerance, ref error) as object[])?.Cast<Sw.Body2>().ToList();
                    if (sewn?.Count == 1) break;
                }
                // More than one body, or none, at every tolerance is reported with the last count
                // and error code.
                if (sewn == null || sewn.Count != 1) {
                    x.Error = string.Format("SOLIDWORKS could not sew the fill's {0} pieces ({1} bodies, error {2}).", sheets.Count, sewn?.Count ?? 0, error);
                    return x;
                }
                x.Body = sewn[0];
            }
            x.SheetSeconds = clock.Elapsed.TotalSeconds;
            return x;
        }

        /// <summary>
        /// Picks and builds the solve for the continuities currently on the spans. The order is:
        /// crease regions when a constraint splits the fill; folds from the legs' corner creases;
        /// split patches that pass untrimmed; a bridge when a quick probe folds back or misses
        /// tangency widely; otherwise the one core solve. A split or bridge with a smaller worst
        /// angle can still replace a core that missed. Only the core path sets Plain, so only it is
        /// lowered later.
        /// </summary>
        static Output BuildAsAsked(Sw.Modeler modeler, FillBoundary.Loop loop, FillOptions o, IList<FillConstraint> constraints, Solved solved) {
            if (UseNetCore) {
                Output net = BuildNet(modeler, loop, o, constraints, solved);
                if (net != null) return net;
            }
            // Automatic creases are added before the split check, so a crease found here also
            // routes the fill to BuildCreased.
            constraints = Looked(loop, o, constraints);
            if (constraints != null && constraints.Any(c => FillProfiles.Splits(c.Profile)))
                return BuildCreased(modeler, loop, o, constraints, solved, "creased");
            // Folds are tried only with legs and guides present. A fold build that fails falls
            // through to the usual paths instead of returning its error.
            if (o.Legs != null) {
                var guides = FillBlend.GuidesOf(constraints);
                if (guides != null) {
                    var folds = FillBlend.CornerCreases(loop.Spans, o.Legs, guides);
                    if (folds != null && folds.Count > 0) {
                        var withFolds = new List<FillConstraint>(constraints ?? new FillConstraint[0]);
                        withFolds.AddRange(folds.Select((f, k) => new FillConstraint { Name = string.Format("fold {0} (the edges' corners)", k + 1), Points = f, Profile = FillProfile.Crease }));
                        Output folded = BuildCreased(modeler, loop, o, withFolds, solved, "folds");
                        if (folded.Error == null) return folded;
                    }
                }
            }

            var x = new Output();
            var clock = Stopwatch.StartNew();
            bool noConstraints = constraints == null || constraints.Count == 0;
            FillPatchesResult split = null;
            // Split patches are solved only when asked for, with no constraints and with every
            // span on Loop 0.
            if (o.SplitPatches && noConstraints && loop.Spans.All(s => s.Loop == 0))
                split = solved.Get("split", () => FillPatches.Solve(loop.Spans, o, 0.0005, -1d));
            // Taken straight away only when it passed with every arm untrimmed. If BuildSplit
            // fails, x is left untouched and the core path goes on.
            if (split != null && split.Arms.All(a => a.Result.Untrimmed) && split.Passed) {
                x.SolveSeconds = clock.Elapsed.TotalSeconds;
                if (modeler == null) return x;
                if (BuildSplit(modeler, loop, o, split, x)) return x;
            }

            // given keeps the options as passed in. The options from the "target" slot replace o
            // for the core; AutoInside is applied only when WithTarget gave no reason. The split
            // builds and the bridge solve keep using given.
            FillOptions given = o;
            var target = solved.Get("target", () => {
                string why;
                FillOptions aimed = FillBlend.WithTarget(loop.Spans, given, out why, constraints);
                return (why == null ? FillBlend.AutoInside(loop.Spans, aimed) : aimed, why);
            });
            o = target.Item1;
            string blend = target.Item2;
            bool foldsBack = false;
            if (split == null && blend == null && given.SplitPatches && noConstraints && FillPatches.BridgeCandidates(loop.Spans).Count > 0) {
                // A quick plate probe: a bridge between two ends is tried when the one patch folds back or misses tangency widely.
                FillOptions quick = o.Plate();
                // A coarse, plane-only solve at resolution 12, cached in the "probe" slot, decides
                // the bridge cheaply before the full core solve.
                quick.Resolution = 12;
                quick.Quick = true;
                quick.PlaneOnly = true;
                FillResult probe = solved.Get("probe", () => FillSolver.Solve(loop.Spans, quick, constraints));
                bool folds = probe.Quality.Any(q => q.FoldedBack > 0);
                // The bridge is called for when the probe folds back, or when any span that is not
                // a guide, Contact or Free misses tangency by more than 5°.
                if (folds || probe.Quality.Any(q => !q.Guide && q.Continuity != FillContinuity.G0 && q.Continuity != FillContinuity.Free && q.AngleMaxDeg > 5d)) {
                    foldsBack = folds;
                    FillPatchesResult bridge = solved.Get("bridge", () => BridgeOrNone(loop, given));
                    // A bridge that folds back in the probe is taken even if it misses its
                    // targets, as long as it has a centre and all arms are untrimmed.
                    if (bridge?.Center != null && bridge.Arms.All(a => a.Result.Untrimmed) && (bridge.Passed || folds)) {
                        x.SolveSeconds = clock.Elapsed.TotalSeconds;
                        if (modeler == null) return x;
                        if (BuildSplit(modeler, loop, given, bridge, x)) return x;
                        // When the bridge cannot be built, the core path starts from a new output.
                        x = new Output();
                    }
                }
            }

            x.Core = solved.Get("core", () => FillSolver.Solve(loop.Spans, o, constraints));
            const string torsion = "Torsion (G3) edges are held as Curvature (G2) here: only a blend between two ends by the leg rule (Profile = Equal legs / Arc) carries G3.";
            // The torsion notice is added when a torsion edge is held at Curvature and no blend
            // seeded the core, and only if it is not already present.
            if (loop.Spans.Any(sp => sp.Torsion && sp.Applied == FillContinuity.G2) && (blend == null || !x.Core.Seeded) && !x.Core.Warnings.Contains(torsion))
                x.Core.Warnings.Add(torsion);
            x.SolveSeconds = clock.Elapsed.TotalSeconds;
            // A split that passed was taken above, so this split missed too. It still replaces a
            // core that missed when its worst tangency angle is smaller; for example, 0.8° for the
            // split against 2.4° for the core.
            if (split != null && split.Arms.All(a => a.Result.Untrimmed) && !x.Core.Passed && split.Center != null && Worst(split) < Worst(x.Core)) {
                FillResult core = x.Core;
                if (modeler == null) return x;
                if (BuildSplit(modeler, loop, given, split, x)) return x;
                // When the split cannot be built, the core solve and the time so far are kept on a
                // new output.
                x = new Output { Core = core, SolveSeconds = clock.Elapsed.TotalSeconds };
            }
            // The bridge is tried after a missed core only when the probe did not already try it
            // for folding. It is cached in the same "bridge" slot either way.
            if (split == null && !foldsBack && !x.Core.Passed && given.SplitPatches && noConstraints) {
                FillPatchesResult bridge = solved.Get("bridge", () => BridgeOrNone(loop, given));
                if (bridge?.Center != null && bridge.Arms.All(a => a.Result.Untrimmed) && Worst(bridge) < Worst(x.Core)) {
                    FillResult core = x.Core;
                    x.SolveSeconds = clock.Elapsed.TotalSeconds;
                    if (modeler == null) return x;
                    if (BuildSplit(modeler, loop, given, bridge, x)) return x;
                    x = new Output { Core = core, SolveSeconds = clock.Elapsed.TotalSeconds };
                }
            }

            // From here the result is the plain fill. Without a modeler it goes back unbuilt, for
            // BuildUsual to judge on the solve's gap.
            x.Plain = true;
            if (modeler == null) return x;
            // The test refusal applies only with an empty Prefix, so lowered steps and net tries
            // are still built.
            if (RefuseAsAskedForTest && solved.Prefix == "") {
                x.Error = "SOLIDWORKS refused to trim the surface to the boundary (a test's refusal).";
                x.Unbuilt = true;
                return x;
            }
            clock.Restart();
            FillResult r = x.Core;
            // A periodic solve is split at u = 0.5 into two untrimmed halves, which must sew into
            // one body at 10 µm.
            if (r.Periodic) {
                // A ring: two untrimmed halves sewn together.
                var halves = new List<Sw.Body2>();
                foreach (var (lo, hi) in new[] { (0d, 0.5), (0.5, 1d) }) {
                    double[,,] cp; double[] ku, kv;
                    BsplineCut.Cut(r.ControlPoints, r.KnotsU, r.KnotsV, 5, lo, hi, 0d, 1d, out cp, out ku, out kv);
                    var half = modeler.CreateSheetFromSurface(CreateSurface(modeler, cp, ku, kv), new double[] { 0d, 1d, 0d, 1d }) as Sw.Body2;
                    if (half != null) halves.Add(half);
                }
                int error = 0;
                List<Sw.Body2> sewn = halves.Count != 2 ? null
                    : (modeler.CreateBodiesFromSheets2(halves.ToArray(), 1, 1e-05, ref error) as object[])?.Cast<Sw.Body2>().ToList();
                // The ring fails unless both halves were made and they sewed into exactly one
                // body.
                if (sewn?.Count != 1) {
                    x.Error = string.Format("SOLIDWORKS could not make the ring's surface ({0} of 2 halves, {1} sewn bodies, error {2}).", halves.Count, sewn?.Count ?? 0, error);
                    x.BuildSeconds = clock.Elapsed.TotalSeconds;
                    return x;
                }
                x.Body = sewn[0];
                x.Trim = "ring: two untrimmed halves";
            } else {
                // An untrimmed solve is tried first as a plain sheet. If SOLIDWORKS refuses it,
                // the trim path below runs instead.
                if (r.Untrimmed) {
                    x.Body = modeler.CreateSheetFromSurface(CreateSurface(modeler, r.ControlPoints, r.KnotsU, r.KnotsV), new double[] { 0d, 1d, 0d, 1d }) as Sw.Body2;
                    if (x.Body != null) x.Trim = "untrimmed (four-sided)";
                }
                if (x.Body == null) {
                    double[,,] cp = r.ControlPoints;
                    double[] ku = r.KnotsU, kv = r.KnotsV;
                    if (CutToLoop && r.LoopUv != null && r.LoopUv.Count > 2)
                        BsplineCut.Cut(r.ControlPoints, r.KnotsU, r.KnotsV, 5,
                            Math.Max(0d, r.LoopUv.Min(p => p.X) - 0.03), Math.Min(1d, r.LoopUv.Max(p => p.X) + 0.03),
                            Math.Max(0d, r.LoopUv.Min(p => p.Y) - 0.03), Math.Min(1d, r.LoopUv.Max(p => p.Y) + 0.03), out cp, out ku, out kv);
                    // The solve's own largest gap, over spans that are not Free and over corner
                    // zones, is checked before any trim is attempted.
                    double gap = LargestGap(r);
                    if (gap > NoTrimBeyondM) {
                        Log.Info("Advanced Surface", "no trim tried: the surface misses the boundary by " + Far(gap));
                        x.Error = "The surface could not be solved for this boundary (it misses its edges by " + Far(gap) + "). Try Tangent where an edge has Curvature, or fill the opening in two parts.";
                        x.Unbuilt = true;
                        x.BuildSeconds = clock.Elapsed.TotalSeconds;
                        return x;
                    }
                    // For example, a 20 µm gap gives tolerances of 10, 50 and 100 µm; a 400 µm gap
                    // gives only 100 µm; a gap of 0 gives all four.
                    double[] tolerances = TrimTolerances(gap);
                    var refused = new List<string>();
                    // Each curve set is tried with every tolerance, in order, until the first
                    // trimmed sheet; later curve sets are only made when earlier ones were
                    // refused. Every attempt makes a new surface. A set containing a null curve
                    // still records one refusal per tolerance.
                    foreach (var (name, curves) in TrimCurves(modeler, loop, r.Surface, o.TrimOneCurve)) {
                        foreach (double tolerance in tolerances) {
                            var tryClock = Stopwatch.StartNew();
                            Sw.Surface surface = CreateSurface(modeler, cp, ku, kv);
                            if (curves.All(c => c != null)) {
                                var sheet = surface?.CreateTrimmedSheet5(curves, false, tolerance) as Sw.Body2;
                                if (sheet != null) {
                                    x.Body = sheet;
                                    x.Trim = string.Format("{0}, {1:0} µm", name, tolerance * 1e6);
                                    break;
                                }
                            }
                            refused.Add(string.Format("{0} at {1:0} µm {2:0.0} s", name, tolerance * 1e6, tryClock.Elapsed.TotalSeconds));
                        }
                        if (x.Body != null) break;
                    }
                    // When every combination is refused, the fill is Unbuilt, and the error says
                    // whether SOLIDWORKS or the solve is to blame.
                    if (x.Body == null) {
                        Log.Info("Advanced Surface", "every trim refused (the surface misses the boundary by " + Far(gap) + "): " + string.Join("; ", refused));
                        x.Error = TrimRefusal(gap);
                        x.Unbuilt = true;
                        x.BuildSeconds = clock.Elapsed.TotalSeconds;
                        return x;
                    }
                    if (refused.Count > 0) Log.Info("Advanced Surface", "trimmed (" + x.Trim + ") after refusals: " + string.Join("; ", refused));
                }
            }
            x.SheetSeconds = clock.Elapsed.TotalSeconds;
            // Spans are measured before constraints, both against the built body's faces.
            Measure(x, loop, o);
            MeasureConstraints(x, constraints);
            x.BuildSeconds = clock.Elapsed.TotalSeconds;
            x.MeasureSeconds = x.BuildSeconds - x.SheetSeconds;
            // Passes needs every span within its targets, every inside constraint point within its
            // gap target, and no span still lowered. The last condition makes every lowered build
            // fail.
            x.Passed = x.Measures.Zip(loop.Spans, (m, s) => Passes(m, s, o)).All(ok => ok)
                && x.ConstraintMeasures.All(m => m.GapMaxM <= FillConstraintQuality.Target(o, m.Shaped))
                && loop.Spans.All(s => !s.Asked.HasValue);
            return x;
        }

        // The fill split into regions by its creases / seams, each region its own surface, sewn along them.
        static Output BuildCreased(Sw.Modeler modeler, FillBoundary.Loop loop, FillOptions o, IList<FillConstraint> constraints, Solved solved, string slot) {
            // Creases and seams are the constraints whose profile splits the fill. The others stay
            // as constraints inside the regions and are measured afterwards by their index in
            // others. A crease given as fewer than two points is refused at once.
            var x = new Output();
            var clock = Stopwatch.StartNew();
            List<FillConstraint> creases = constraints.Where(c => FillProfiles.Splits(c.Profile)).ToList();
            List<FillConstraint> others = constraints.Except(creases).ToList();
            FillConstraint point = creases.FirstOrDefault(c => c.Points.Count < 2);
            if (point != null) {
                x.Error = "'" + point.Name + "' is a point: only a curve can be a crease or a seam.";
                return x;
            }
            // Holds the continuity across each crease, in crease order. A crease whose continuity
            // is not Contact is a seam (seam below).
            List<FillContinuity> across = creases.Select(c => FillProfiles.Across(c.Profile)).ToList();
            // Region split, reason and region solves are cached together in the slot named by the
            // caller ("creased" or "folds"). When the split fails, only its reason is kept.
            var split = solved.Get<(List<FillCreases.Region>, string, List<FillResult>)>(slot, () => {
                string why;
                List<FillCreases.Region> parts = FillCreases.Split(loop.Spans, creases.Select(c => c.Points).ToList(), out why);
                return (parts, why, parts == null ? null : FillCreases.Solve(parts, across, o, others));
            });
            List<FillCreases.Region> regions = split.Item1;
            if (regions == null) {
                x.Error = split.Item2;
                return x;
            }
            List<bool> seam = across.Select(a => a != FillContinuity.G0).ToList();
            x.Regions = split.Item3;
            // The first region's solve stands as Core, so the warnings of the whole build are
            // gathered there.
            x.Core = x.Regions[0];
            const string even = "Even curvature is not used with creases or seams: each region is the smoothest fill.";
            if (o.EvenCurvature && !x.Core.Warnings.Contains(even)) x.Core.Warnings.Insert(0, even);
            x.SolveSeconds = clock.Elapsed.TotalSeconds;
            if (modeler == null) return x;

            clock.Restart();
            var sheets = new List<Sw.Body2>();
            var origin = new List<int>();
            for (int s = 0; s < regions.Count; s++) {
                FillCreases.Region region = regions[s];
                FillResult r = x.Regions[s];
                Sw.Body2 sheet = null;
                // A region with corners, not a strip and untrimmed is cut at u = 0.5 into two
                // untrimmed halves, both tagged with the region's origin.
                if (region.Corners != null && !region.Strip && r.Untrimmed) {
                    // Cut open by the crease: two untrimmed halves.
                    foreach (var (lo, hi) in new[] { (0d, 0.5), (0.5, 1d) }) {
                        double[,,] cp; double[] ku, kv;
                        BsplineCut.Cut(r.ControlPoints, r.KnotsU, r.KnotsV, 5, lo, hi, 0d, 1d, out cp, out ku, out kv);
                        var half = modeler.CreateSheetFromSurface(CreateSurface(modeler, cp, ku, kv), new double[] { 0d, 1d, 0d, 1d }) as Sw.Body2;
                        if (half == null) {
                            x.Error = "SOLIDWORKS could not make the fill cut open by the crease.";
                            x.BuildSeconds = clock.Elapsed.TotalSeconds;
                            return x;
                        }
                        sheets.Add(half);
                        origin.Add(region.Origin);
                    }
                    continue;
                }
                // A strip of several member regions is trimmed one face per member. If any member
                // is refused, the whole strip falls back to one face, with a warning.
                if (region.Strip && SplitStrips && region.Members.Count > 1 && r.Untrimmed) {
                    // A strip: one trimmed face per member region, cut along its seams.
                    var pieces = new List<Sw.Body2>();
                    foreach (FillCreases.Region member in region.Members) {
                        // The member's boundary samples are projected to uv. The surface is cut to
                        // their box widened by 0.02 and clamped to [0, 1].
                        var uv = r.Surface.ProjectRun(member.Spans.SelectMany(sp => sp.Samples.Select(q => q.Point)));
                        double[,,] cp; double[] ku, kv;
                        BsplineCut.Cut(r.ControlPoints, r.KnotsU, r.KnotsV, 5,
                            Math.Max(0d, uv.Min(q => q.Item1) - 0.02), Math.Min(1d, uv.Max(q => q.Item1) + 0.02),
                            Math.Max(0d, uv.Min(q => q.Item2) - 0.02), Math.Min(1d, uv.Max(q => q.Item2) + 0.02), out cp, out ku, out kv);
                        Sw.Body2 piece = null;
                        // The edges' own curves are tried first, then curves through the sample
                        // points, each at 1 µm and then 10 µm.
                        foreach (bool own in new[] { true, false }) {
                            Sw.Curve[] curves = member.Pieces.Select((p, k) => PieceCurve(modeler, loop, member.Spans[k], p, r.Surface, own)).ToArray();
                            if (curves.Any(c => c == null)) continue;
                            foreach (double tolerance in new[] { 1e-06, 1e-05 })
                                if ((piece = CreateSurface(modeler, cp, ku, kv)?.CreateTrimmedSheet5(curves, false, tolerance) as Sw.Body2) != null) break;
                            if (piece != null) break;
                        }
                        if (piece == null) { pieces = null; break; }
                        pieces.Add(piece);
                    }
                    if (pieces != null) {
                        sheets.AddRange(pieces);
                        origin.AddRange(region.Members.Select(mm => mm.Origin));
                        continue;
                    }
                    string oneFace = string.Format("Region {0} (a strip through {1} seam(s)) is one face: SOLIDWORKS refused to cut it along its seams.", s + 1, region.Sections.Count);
                    if (!x.Core.Warnings.Contains(oneFace)) x.Core.Warnings.Add(oneFace);
                }
                // A region solved untrimmed becomes a plain sheet. Otherwise, or if SOLIDWORKS
                // refuses it, the surface is trimmed to the region's pieces.
                if (r.Untrimmed)
                    sheet = modeler.CreateSheetFromSurface(CreateSurface(modeler, r.ControlPoints, r.KnotsU, r.KnotsV), new double[] { 0d, 1d, 0d, 1d }) as Sw.Body2;
                if (sheet == null) {
                    double[,,] cp = r.ControlPoints;
                    double[] ku = r.KnotsU, kv = r.KnotsV;
                    if (CutToLoop && r.LoopUv != null && r.LoopUv.Count > 2)
                        BsplineCut.Cut(r.ControlPoints, r.KnotsU, r.KnotsV, 5,
                            Math.Max(0d, r.LoopUv.Min(p => p.X) - 0.03), Math.Min(1d, r.LoopUv.Max(p => p.X) + 0.03),
                            Math.Max(0d, r.LoopUv.Min(p => p.Y) - 0.03), Math.Min(1d, r.LoopUv.Max(p => p.Y) + 0.03), out cp, out ku, out kv);
                    foreach (bool own in new[] { true, false }) {
                        Sw.Curve[] curves = region.Pieces.Select((p, k) => PieceCurve(modeler, loop, region.Spans[k], p, r.Surface, own)).ToArray();
                        if (curves.Any(c => c == null)) continue;
                        foreach (double tolerance in new[] { 1e-06, 1e-05 })
                            if ((sheet = CreateSurface(modeler, cp, ku, kv)?.CreateTrimmedSheet5(curves, false, tolerance) as Sw.Body2) != null) break;
                        if (sheet != null) break;
                    }
                }
                // One refused region stops the whole creased build with an error.
                if (sheet == null) {
                    x.Error = string.Format("SOLIDWORKS refused to trim region {0} of {1} (between the creases).", s + 1, regions.Count);
                    x.BuildSeconds = clock.Elapsed.TotalSeconds;
                    return x;
                }
                sheets.Add(sheet);
                origin.Add(region.Origin);
            }

            // Sewn in the order of the regions' origins; a wider tolerance is tried only when there are seams.
            int error = 0;
            double sewnAt = 0d;
            List<Sw.Body2> sewn = null;
            foreach (double tolerance in new[] { 1e-05, 5e-05, 0.0001 }) {
                // Sheets are ordered by their region's origin and then by their own index. origin
                // grows with sheets in step, so each sheet has an origin.
                Sw.Body2[] copies = Enumerable.Range(0, sheets.Count).OrderBy(k => k < origin.Count ? origin[k] : int.MaxValue).ThenBy(k => k)
                    .Select(k => sheets[k].Copy2(false) as Sw.Body2).ToArray();
                sewn = (modeler.CreateBodiesFromSheets2(copies, 1, tolerance, ref error) as object[])?.Cast<Sw.Body2>().ToList();
                sewnAt = tolerance;
                // Without any seam, sewing stops after 10 µm even if it did not give one body.
                // Only fills with seams get the wider tolerances.
                if (sewn?.Count == 1 || !seam.Any(b => b)) break;
            }
            if (sewn == null || sewn.Count != 1) {
                x.Error = string.Format("SOLIDWORKS could not sew the {0} regions along the creases / seams ({1} bodies, error {2}).", regions.Count, sewn?.Count ?? 0, error);
                x.BuildSeconds = clock.Elapsed.TotalSeconds;
                return x;
            }
            x.Body = sewn[0];
            int seams = seam.Count(b => b);
            x.Trim = string.Format("{0} regions between ", regions.Count)
                + string.Join(" and ", new[] { (seam.Count - seams, "crease(s)"), (seams, "seam(s)") }.Where(t => t.Item1 > 0).Select(t => string.Format("{0} {1}", t.Item1, t.Item2)))
                + (sewnAt > 1e-05 ? string.Format(", sewn at {0:0} µm (the regions miss each other by more than 10 µm)", sewnAt * 1e6) : ", sewn");
            x.SheetSeconds = clock.Elapsed.TotalSeconds;

            List<NurbsSurface> surfaces = Surfaces(x.Body);
            // A floor for the curvature denominator: the inverse of FlatFloor times the boundary's
            // diagonal. For example, FlatFloor 10 and a 0.2 m diagonal give 0.5 per metre.
            // Near-flat edges are then not judged against a curvature close to zero.
            double floor = 1d / (o.FlatFloor * Size(loop));
            for (int si = 0; si < loop.Spans.Count; si++) {
                FillSpan span = loop.Spans[si];
                var m = new Measured { Name = span.Name, Points = span.Samples.Count };
                // A span is measured over every region piece that came from it. The face used is
                // the one nearest to the piece's middle sample.
                if (span.Applied != FillContinuity.Free)
                    for (int ri = 0; ri < regions.Count; ri++)
                        for (int pi = 0; pi < regions[ri].Pieces.Count; pi++) {
                            if (regions[ri].Pieces[pi].Span != si) continue;
                            FillSpan part = regions[ri].Spans[pi];
                            FillResult rr = x.Regions[ri];
                            Vec3 mid = part.Samples[part.Samples.Count / 2].Point;
                            NurbsSurface face = surfaces.OrderBy(f => { double a, b; f.Project(mid, out a, out b); return (f.Point(a, b) - mid).Length; }).First();
                            double u, v;
                            face.Project(part.Samples[0].Point, out u, out v);
                            for (int k = 0; k < part.Samples.Count; k++) {
                                FillSample q = part.Samples[k];
                                // Projection follows on from the previous sample. When that lands
                                // more than 1 µm off, a full projection is taken instead if it is
                                // nearer.
                                face.ProjectNear(q.Point, ref u, ref v, 1e-05);
                                if ((face.Point(u, v) - q.Point).Length > 1e-06) {
                                    double u2, v2;
                                    face.Project(q.Point, out u2, out v2);
                                    if ((face.Point(u2, v2) - q.Point).Length < (face.Point(u, v) - q.Point).Length) { u = u2; v = v2; }
                                }
                                // Samples in a join zone are skipped after projection, so the
                                // tracking still follows them.
                                if (rr.ZoneJoin?[pi][k] ?? false) continue;
                                m.GapMaxM = Math.Max(m.GapMaxM, (face.Point(u, v) - q.Point).Length);
                                if (span.Applied == FillContinuity.G0) continue;
                                Vec3 normal = q.Tangent.Cross(q.Inward).Normalized();
                                // The angle is acos|n·m| between face normal and edge normal, so
                                // the normals' orientation does not matter. For example, a dot
                                // product of 0.9998 gives about 1.15°. Tangency-eased zones and
                                // free ends are left out.
                                if (!rr.ZoneG1[pi][k] && !(rr.ZoneFreeEnd?[pi][k] ?? false))
                                    m.AngleMaxDeg = Math.Max(m.AngleMaxDeg, Math.Acos(Math.Min(1d, Math.Abs(face.Normal(u, v).Dot(normal)))) * 180d / Math.PI);
                                if (span.Applied == FillContinuity.G2 && !rr.ZoneG2[pi][k]) {
                                    double kn = FillBoundary.NormalCurvature(face, u, v, q.Inward, normal);
                                    // The curvature error is relative to the largest of |N|, a
                                    // share of |L| and the floor. For example, a target N of 2, a
                                    // surface value of 2.1 and a smaller share and floor give 5 %.
                                    m.CurvatureMaxPct = Math.Max(m.CurvatureMaxPct, 100d * Math.Abs(kn - q.N) / Math.Max(Math.Max(Math.Abs(q.N), AfsSolver.CurvatureAlongShare * Math.Abs(q.L)), floor));
                                }
                            }
                        }
                x.Measures.Add(m);
            }
            for (int c = 0; c < creases.Count; c++) {
                if (!seam[c]) continue;
                // Each seam is measured across its two regions. Plain creases are not measured
                // here.
                var (gap, angle, points) = FillCreases.Across(regions, x.Regions, c);
                if (points == 0) {
                    // The seam runs inside one surface: measured as that region's constraint.
                    int holder = regions.FindIndex(rg => rg.Sections.Contains(c));
                    if (holder < 0) continue;
                    int index = others.Count + regions[holder].Sections.IndexOf(c);
                    if (index < x.Regions[holder].ConstraintQuality.Count) {
                        FillConstraintQuality q = x.Regions[holder].ConstraintQuality[index];
                        x.SeamMeasures.Add(new Measured { Name = string.Format("seam {0} ({1}, inside one surface)", c + 1, creases[c].Name), Points = q.Points, GapMaxM = q.GapMaxM });
                    }
                } else
                    x.SeamMeasures.Add(new Measured { Name = string.Format("seam {0} ({1})", c + 1, creases[c].Name), Points = points, GapMaxM = gap, AngleMaxDeg = angle });
            }
            // Each other constraint is measured in every region that has quality for it. Only its
            // inside points count, each against the nearest face of the sewn body.
            for (int ci = 0; ci < others.Count; ci++) {
                var m = new Measured { Name = others[ci].Name };
                for (int ri = 0; ri < regions.Count; ri++) {
                    FillResult rr = x.Regions[ri];
                    if (ci >= rr.ConstraintQuality.Count) continue;
                    FillConstraintQuality q = rr.ConstraintQuality[ci];
                    m.Shaped |= q.Shaped;
                    List<Vec3> targets = ci < rr.ConstraintTargets.Count ? rr.ConstraintTargets[ci] : others[ci].Points;
                    for (int k = 0; k < targets.Count && k < q.Inside.Length; k++) {
                        if (!q.Inside[k]) continue;
                        m.Points++;
                        Vec3 p = targets[k];
                        m.GapMaxM = Math.Max(m.GapMaxM, surfaces.Min(ns => { double a, b; ns.Project(p, out a, out b); return (ns.Point(a, b) - p).Length; }));
                    }
                }
                x.ConstraintMeasures.Add(m);
            }
            x.BuildSeconds = clock.Elapsed.TotalSeconds;
            x.MeasureSeconds = x.BuildSeconds - x.SheetSeconds;
            // Besides the spans and constraints, every seam must meet the general gap and angle
            // targets.
            x.Passed = x.Measures.Zip(loop.Spans, (m, s) => Passes(m, s, o)).All(ok => ok)
                && x.ConstraintMeasures.All(m => m.GapMaxM <= FillConstraintQuality.Target(o, m.Shaped))
                && x.SeamMeasures.All(m => m.GapMaxM <= o.GapTargetM && m.AngleMaxDeg <= o.AngleTargetDeg);
            return x;
        }

        /// <summary>
        /// Cancellation is passed on to the caller. Any other failure is logged, and null lets the
        /// one patch be used.
        /// </summary>
        static FillPatchesResult BridgeOrNone(FillBoundary.Loop loop, FillOptions given) {
            try {
                return FillPatches.SolveBridge(loop.Spans, given, 0.0005, -1d);
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception e) {
                Log.Info("Advanced Surface", "the bridge between two ends was not solved (" + e.Message + "): the one patch is used");
                return null;
            }
        }

        // The trim curve of a region's piece: the edge's own curve (cut to the piece) or a curve through its points.
        static Sw.Curve PieceCurve(Sw.Modeler modeler, FillBoundary.Loop loop, FillSpan part, FillCreases.Piece piece, NurbsSurface surface, bool own) {
            // Sample points are in metres; Through takes millimetres. A piece with no edge (Span
            // below 0) is drawn through its samples, and a free segment through the samples moved
            // onto the surface.
            Vec3[] Mm() => part.Samples.Select(q => q.Point * 1000d).ToArray();
            if (piece.Span < 0) return Through(modeler, Mm());
            FillBoundary.Segment segment = loop.Segments[piece.Span];
            if (segment.Free) return Through(modeler, AlongSurface(part, surface));
            // Points are used instead of the edge's own curve when own is false or the segment has
            // no edge. A whole piece uses the edge's points; a part uses its samples.
            if (!own || segment.Item.Edge == null) return Through(modeler, piece.Whole ? segment.Item.Piece.Points : Mm());
            if (piece.Whole) return EdgeCurve(segment.Item.Edge);
            var curve = segment.Item.Edge.GetCurve() as Sw.Curve;
            if (curve == null) return null;
            Vec3 start = part.Samples[0].Point;
            Vec3 end = part.Samples[part.Samples.Count - 1].Point;
            Vec3 mid = part.Samples[part.Samples.Count / 2].Point;
            // The edge curve is cut between the part's end samples. The middle sample must lie
            // within 10 µm of the cut curve, which shows the intended stretch was kept; if not, a
            // curve through the samples is used.
            Sw.Curve trimmed = curve.CreateTrimmedCurve2(start.X, start.Y, start.Z, end.X, end.Y, end.Z);
            if (trimmed == null) return null;
            var closest = trimmed.GetClosestPointOn(mid.X, mid.Y, mid.Z) as double[];
            if (closest == null || !((new Vec3(closest[0], closest[1], closest[2]) - mid).Length < 1e-05)) return Through(modeler, Mm());
            return trimmed;
        }

        /// <summary>
        /// The worst tangency angle over spans that carry tangency (not guides, Free or Contact), 0
        /// when there are none. Split and bridge results are compared with the core by this value.
        /// </summary>
        static double Worst(FillResult r) =>
            r.Quality.Where(q => !q.Guide && q.Continuity != FillContinuity.Free && q.Continuity != FillContinuity.G0)
                .Select(q => q.AngleMaxDeg).DefaultIfEmpty(0d).Max();

        /// <summary>
        /// The worst of all arms and the centre.
        /// </summary>
        static double Worst(FillPatchesResult p) =>
            p.Arms.Select(a => Worst(a.Result)).Concat(new[] { Worst(p.Center) }).Max();

        // The arms untrimmed, the centre trimmed to its own spans, all sewn; measured against the nearest patch.
        static bool BuildSplit(Sw.Modeler modeler, FillBoundary.Loop loop, FillOptions o, FillPatchesResult split, Output output) {
            // Returns false without touching output when any arm sheet, centre curve, trim or sew
            // fails, so the caller can go on to the next path. The arms are always untrimmed
            // sheets.
            var clock = Stopwatch.StartNew();
            var sheets = new List<Sw.Body2>();
            foreach (FillArm arm in split.Arms) {
                FillResult t = arm.Result;
                var sheet = modeler.CreateSheetFromSurface(CreateSurface(modeler, t.ControlPoints, t.KnotsU, t.KnotsV), new double[] { 0d, 1d, 0d, 1d }) as Sw.Body2;
                if (sheet == null) return false;
                sheets.Add(sheet);
            }
            FillResult center = split.Center;
            Sw.Curve[] curves = split.CenterSpans.Select(s => {
                // A centre span is matched to a loop segment by reference. A span not on the loop,
                // such as an inner side between patches, is drawn through its samples.
                FillBoundary.Segment segment = loop.Segments.FirstOrDefault(g => ReferenceEquals(g.Span, s));
                if (segment == null) return Through(modeler, s.Samples.Select(q => q.Point * 1000d).ToArray());
                if (segment.Free) return Through(modeler, AlongSurface(s, center.Surface));
                return segment.Item.Edge == null ? Through(modeler, segment.Item.Piece.Points) : EdgeCurve(segment.Item.Edge);
            }).ToArray();
            if (curves.Any(q => q == null)) return false;
            double[,,] cp = center.ControlPoints;
            double[] ku = center.KnotsU, kv = center.KnotsV;
            if (CutToLoop && center.LoopUv != null && center.LoopUv.Count > 2)
                BsplineCut.Cut(center.ControlPoints, center.KnotsU, center.KnotsV, 5,
                    Math.Max(0d, center.LoopUv.Min(p => p.X) - 0.03), Math.Min(1d, center.LoopUv.Max(p => p.X) + 0.03),
                    Math.Max(0d, center.LoopUv.Min(p => p.Y) - 0.03), Math.Min(1d, center.LoopUv.Max(p => p.Y) + 0.03), out cp, out ku, out kv);
            Sw.Body2 middle = null;
            // An untrimmed centre uses its own uncut control points. A trimmed one uses the cut
            // net at 1 µm and then 10 µm.
            if (center.Untrimmed)
                middle = modeler.CreateSheetFromSurface(CreateSurface(modeler, center.ControlPoints, center.KnotsU, center.KnotsV), new double[] { 0d, 1d, 0d, 1d }) as Sw.Body2;
            else
                foreach (double tolerance in new[] { 1e-06, 1e-05 })
                    if ((middle = CreateSurface(modeler, cp, ku, kv)?.CreateTrimmedSheet5(curves, false, tolerance) as Sw.Body2) != null) break;
            if (middle == null) return false;
            sheets.Add(middle);
            int error = 0;
            // All patches are sewn at 10 µm only, and must give one body.
            List<Sw.Body2> sewn = (modeler.CreateBodiesFromSheets2(sheets.ToArray(), 1, 1e-05, ref error) as object[])?.Cast<Sw.Body2>().ToList();
            if (sewn == null || sewn.Count != 1) return false;
            output.Body = sewn[0];
            output.Split = split;
            output.Core = center;
            output.Trim = string.Format("split into {0} patches, sewn", split.Arms.Count + 1);
            output.SheetSeconds = clock.Elapsed.TotalSeconds;

            // Spans an arm holds are measured on that arm instead of the centre. Spans an arm
            // shares are measured per sample on whichever of the main surface and that arm is
            // nearer. A later arm overwrites an earlier one for the same span.
            var held = new Dictionary<int, FillResult>();
            var shared = new Dictionary<int, FillResult>();
            foreach (FillArm arm in split.Arms) {
                foreach (int i in arm.Held) held[i] = arm.Result;
                foreach (int i in arm.Shared) shared[i] = arm.Result;
            }
            double floor = 1d / (o.FlatFloor * Size(loop));
            for (int si = 0; si < loop.Spans.Count; si++) {
                FillSpan span = loop.Spans[si];
                FillResult owner;
                NurbsSurface main = held.TryGetValue(si, out owner) ? owner.Surface : center.Surface;
                NurbsSurface side = shared.TryGetValue(si, out owner) ? owner.Surface : null;
                var m = new Measured { Name = span.Name, Points = span.Samples.Count };
                if (span.Applied != FillContinuity.Free) {
                    // The start values only seed the projection. The first sample's full
                    // projection replaces them before tracking.
                    double u = 0.5, v = 0.5, su = 0.5, sv = 0.5;
                    main.Project(span.Samples[0].Point, out u, out v);
                    side?.Project(span.Samples[0].Point, out su, out sv);
                    foreach (FillSample q in span.Samples) {
                        main.ProjectNear(q.Point, ref u, ref v, 1e-05);
                        NurbsSurface on = main;
                        double pu = u, pv = v;
                        if (side != null) {
                            side.ProjectNear(q.Point, ref su, ref sv, 1e-05);
                            if ((side.Point(su, sv) - q.Point).Length < (main.Point(u, v) - q.Point).Length) { on = side; pu = su; pv = sv; }
                        }
                        m.GapMaxM = Math.Max(m.GapMaxM, (on.Point(pu, pv) - q.Point).Length);
                        if (span.Applied == FillContinuity.G0) continue;
                        Vec3 normal = q.Tangent.Cross(q.Inward).Normalized();
                        m.AngleMaxDeg = Math.Max(m.AngleMaxDeg, Math.Acos(Math.Min(1d, Math.Abs(on.Normal(pu, pv).Dot(normal)))) * 180d / Math.PI);
                        if (span.Applied == FillContinuity.G2) {
                            double kn = FillBoundary.NormalCurvature(on, pu, pv, q.Inward, normal);
                            m.CurvatureMaxPct = Math.Max(m.CurvatureMaxPct, 100d * Math.Abs(kn - q.N) / Math.Max(Math.Max(Math.Abs(q.N), AfsSolver.CurvatureAlongShare * Math.Abs(q.L)), floor));
                        }
                    }
                }
                output.Measures.Add(m);
            }
            output.BuildSeconds = clock.Elapsed.TotalSeconds;
            output.MeasureSeconds = output.BuildSeconds - output.SheetSeconds;
            // The split's own solve must have passed as well as every measured span. Unlike
            // Measure, no zone samples are skipped here.
            output.Passed = split.Passed && output.Measures.Zip(loop.Spans, (m, s) => Passes(m, s, o)).All(ok => ok);
            return true;
        }

        /// <summary>
        /// Free spans always pass. Guide spans use the guide gap and angle targets, Mirror spans
        /// the mirror angle target. For example, with a 10 µm gap target, a Tangent span at 8 µm
        /// and 0.05° against a 0.1° target passes, and its curvature is not checked.
        /// </summary>
        internal static bool Passes(Measured m, FillSpan s, FillOptions o) =>
            s.Applied == FillContinuity.Free
            || m.GapMaxM <= (s.Reference == FillReference.Guide ? o.GuideGapTargetM : o.GapTargetM)
               && (s.Applied == FillContinuity.G0 || m.AngleMaxDeg <= (s.Reference == FillReference.Mirror ? o.MirrorTargetDeg : s.Reference == FillReference.Guide ? o.GuideTargetDeg : o.AngleTargetDeg))
               && (s.Applied != FillContinuity.G2 || m.CurvatureMaxPct <= o.CurvatureTargetPct);

        /// <summary>
        /// Above 1 m, or not a number, the gap is only called more than a metre. For example,
        /// 0.0015 becomes "up to 1.5 mm" and 0.00042 becomes "up to 420 µm".
        /// </summary>
        internal static string Far(double gapM) {
            if (double.IsNaN(gapM) || gapM > 1d) return "more than a metre";
            return gapM >= 0.001 ? string.Format("up to {0:0.#} mm", gapM * 1000d) : string.Format("up to {0:0.#} µm", gapM * 1e6);
        }

        internal static string TrimRefusal(double gap) {
            // Up to 100 µm the surface is taken to meet the boundary, so the refusal is put on
            // SOLIDWORKS. Beyond that the solve is blamed.
            if (!(gap > TrimLadder[TrimLadder.Length - 1]))
                return "SOLIDWORKS refused to trim the surface to the boundary, although the surface meets it (" + Far(gap) + " off). Try filling the opening in two parts.";
            return "The surface could not be solved closely enough for this boundary (it misses its edges by " + Far(gap) + "; too far to trim). Try Tangent where an edge has Curvature, or fill the opening in two parts.";
        }

        // The trim tolerances worth trying: those within a third of the gap, else the widest.
        internal static double[] TrimTolerances(double gap) {
            // Keeps the tolerances whose triple reaches the gap. With none, the widest is used
            // alone.
            double[] tolerances = TrimLadder.Where(t => 3d * t >= gap).ToArray();
            return tolerances.Length == 0 ? new[] { TrimLadder[TrimLadder.Length - 1] } : tolerances;
        }

        /// <summary>
        /// The largest miss over spans that are not Free and over the corner zones, 0 when there
        /// are neither.
        /// </summary>
        static double LargestGap(FillResult r) =>
            Math.Max(r.Quality.Where(q => !(q.Continuity == FillContinuity.Free)).Select(q => q.GapMaxM).DefaultIfEmpty(0d).Max(),
                     r.Corners.Select(c => c.ZoneGapM).DefaultIfEmpty(0d).Max());

        /// <summary>
        /// Yields curve sets lazily, so a set is only built when the previous one was refused. The
        /// single closed curve is offered only when asked for and with every span on Loop 0.
        /// </summary>
        static IEnumerable<(string, Sw.Curve[])> TrimCurves(Sw.Modeler modeler, FillBoundary.Loop loop, NurbsSurface surface, bool oneCurve) {
            yield return ("own curves", loop.Segments.Select(s => s.Free ? Through(modeler, AlongSurface(s.Span, surface))
                : s.Item.Edge != null ? EdgeCurve(s.Item.Edge) : Through(modeler, s.Item.Piece.Points)).ToArray());
            yield return ("curves through points", loop.Segments.Select(s => Through(modeler, s.Free ? AlongSurface(s.Span, surface) : s.Item.Piece.Points)).ToArray());
            if (oneCurve && loop.Spans.All(sp => sp.Loop == 0)) {
                Sw.Curve one = OneClosedCurve(modeler, loop, surface);
                if (one != null) yield return ("one closed curve, the corners within 1 µm", new[] { one });
            }
        }

        // The whole loop as one closed curve, its points doubling in step away from each corner.
        static Sw.Curve OneClosedCurve(Sw.Modeler modeler, FillBoundary.Loop loop, NurbsSurface surface) {
            // Collects the loop in metres; free segments come from AlongSurface in mm and are
            // scaled back. Each segment starts at the previous one's end, so neighbouring corners
            // coincide. Near both ends, extra points are set 1, 2, 4 … µm from the corner while
            // below 0.6 of the first interval. For example, a 1 mm interval gets 10 such points,
            // the last at 512 µm.
            var points = new List<Vec3>();
            foreach (FillBoundary.Segment segment in loop.Segments) {
                Vec3[] run = segment.Free ? AlongSurface(segment.Span, surface).Select(q => q * 0.001).ToArray() : segment.Span.Samples.Select(q => q.Point).ToArray();
                // A segment with fewer than two points gives no closed curve.
                if (run.Length < 2) return null;
                if (points.Count > 0) run[0] = points[points.Count - 1];
                var dense = new List<Vec3> { run[0] };
                double head = (run[1] - run[0]).Length;
                double tailLength = (run[run.Length - 1] - run[run.Length - 2]).Length;
                for (double d = CornerStepM; d < 0.6 * head; d *= 2d) dense.Add(run[0] + (run[1] - run[0]) * (d / head));
                for (int i = 1; i < run.Length - 1; i++) dense.Add(run[i]);
                var tail = new List<Vec3>();
                for (double d = CornerStepM; d < 0.6 * tailLength; d *= 2d) tail.Add(run[run.Length - 1] + (run[run.Length - 2] - run[run.Length - 1]) * (d / tailLength));
                tail.Reverse();
                dense.AddRange(tail);
                dense.Add(run[run.Length - 1]);
                // Every segment after the first skips its first point, which repeats the previous
                // end.
                for (int i = points.Count != 0 ? 1 : 0; i < dense.Count; i++) points.Add(dense[i]);
            }
            // The last point is set onto the first so the interpolated curve closes. Fewer than 8
            // points gives no curve.
            if (points.Count < 8) return null;
            points[points.Count - 1] = points[0];
            double[] xyz = points.SelectMany(q => new[] { q.X, q.Y, q.Z }).ToArray();
            double[] knots;
            // The poles and knots come from chord-length interpolation through the points.
            double[] poles = BsplineFit.InterpolateCurveChord(xyz, out knots);
            int[] props = { 3, 4, points.Count, 0 };
            var packed = new double[2];
            // Each pair of ints is packed into one double by joining their bytes, which is the
            // form CreateBsplineCurve takes its properties in.
            for (int i = 0; i < 2; i++)
                packed[i] = BitConverter.ToDouble(BitConverter.GetBytes(props[2 * i]).Concat(BitConverter.GetBytes(props[2 * i + 1])).ToArray(), 0);
            return modeler.CreateBsplineCurve(packed, knots, poles) as Sw.Curve;
        }

        // A span's points moved onto the surface (ends kept), in mm.
        static Vec3[] AlongSurface(FillSpan span, NurbsSurface surface) {
            // Each sample is projected starting from the previous one's uv, so the run follows the
            // surface without jumping. The end samples are kept as they are, so the trim curve
            // meets its neighbours exactly.
            var run = new Vec3[span.Samples.Count];
            double u = 0.5, v = 0.5;
            surface.Project(span.Samples[0].Point, out u, out v);
            for (int i = 0; i < run.Length; i++) {
                Vec3 p = span.Samples[i].Point;
                surface.ProjectFrom(p, ref u, ref v);
                run[i] = (i == 0 || i == run.Length - 1 ? p : surface.Point(u, v)) * 1000d;
            }
            return run;
        }

        /// <summary>
        /// The edge's curve is cut to its two vertices. An edge without both vertices gets its
        /// whole curve, and an edge without a curve gives null.
        /// </summary>
        static Sw.Curve EdgeCurve(Sw.Edge e) {
            var curve = e.GetCurve() as Sw.Curve;
            var start = ((Sw.Vertex)e.GetStartVertex())?.GetPoint() as double[];
            var end = ((Sw.Vertex)e.GetEndVertex())?.GetPoint() as double[];
            if (curve == null) return null;
            if (start == null || end == null) return curve;
            return curve.CreateTrimmedCurve2(start[0], start[1], start[2], end[0], end[1], end[2]);
        }

        // A cubic curve through points given in mm.
        static Sw.Curve Through(Sw.Modeler modeler, Vec3[] mm) {
            // Points arrive in mm and are passed on in metres. Fewer than 4 points go to
            // GeoBuilder.Curve3 instead of the cubic interpolation.
            double[] xyz = mm.SelectMany(p => new[] { p.X * 0.001, p.Y * 0.001, p.Z * 0.001 }).ToArray();
            int n = xyz.Length / 3;
            if (n < 4) return GeoBuilder.Curve3(modeler, xyz);
            double[] poles = BsplineFit.InterpolateCurve(xyz);
            int[] props = { 3, 4, n, 0 };
            var packed = new double[2];
            for (int i = 0; i < 2; i++)
                packed[i] = BitConverter.ToDouble(BitConverter.GetBytes(props[2 * i]).Concat(BitConverter.GetBytes(props[2 * i + 1])).ToArray(), 0);
            return modeler.CreateBsplineCurve(packed, BsplineFit.Knots(n, 3), poles) as Sw.Curve;
        }

        /// <summary>
        /// Makes a SOLIDWORKS B-spline surface of order 6 in both directions from a control net
        /// indexed [u, v, xyz]. The properties are packed two ints per double, like the curves'.
        /// </summary>
        public static Sw.Surface CreateSurface(Sw.Modeler modeler, double[,,] cp, double[] knotsU, double[] knotsV) {
            int nu = cp.GetLength(0), nv = cp.GetLength(1);
            const int order = 6;
            int[] props = { order, order, nv, nu, 0, 0, 3, 0 };
            var packed = new double[4];
            for (int i = 0; i < 4; i++)
                packed[i] = BitConverter.ToDouble(BitConverter.GetBytes(props[2 * i]).Concat(BitConverter.GetBytes(props[2 * i + 1])).ToArray(), 0);
            var points = new double[nu * nv * 3];
            int at = 0;
            // The points are written with v in the outer loop and u in the inner one. For example,
            // cp[1, 0] comes right after cp[0, 0], and cp[0, 1] comes after the whole first row of
            // nu points.
            for (int i = 0; i < nv; i++)
                for (int j = 0; j < nu; j++)
                    for (int k = 0; k < 3; k++)
                        points[at++] = cp[j, i, k];
            return modeler.CreateBsplineSurface(packed, knotsU, knotsV, points) as Sw.Surface;
        }

        // Each span against the body's nearest face.
        static void Measure(Output output, FillBoundary.Loop loop, FillOptions o) {
            // Every face keeps its own projection track, and each sample is measured on the face
            // nearest to it. Join zones are skipped after tracking; tangency-eased zones and free
            // ends are skipped for the angle; Curvature zones are skipped for the curvature.
            List<NurbsSurface> faces = Surfaces(output.Body);
            List<FillSpan> spans = loop.Spans;
            double floor = 1d / (o.FlatFloor * Size(loop));
            for (int si = 0; si < spans.Count; si++) {
                FillSpan span = spans[si];
                var m = new Measured { Name = span.Name, Points = span.Samples.Count };
                if (span.Applied != FillContinuity.Free) {
                    var us = new double[faces.Count];
                    var vs = new double[faces.Count];
                    for (int f = 0; f < faces.Count; f++) faces[f].Project(span.Samples[0].Point, out us[f], out vs[f]);
                    for (int k = 0; k < span.Samples.Count; k++) {
                        FillSample q = span.Samples[k];
                        int best = 0;
                        double nearest = double.MaxValue;
                        for (int f = 0; f < faces.Count; f++) {
                            faces[f].ProjectNear(q.Point, ref us[f], ref vs[f], 1e-05);
                            double d = (faces[f].Point(us[f], vs[f]) - q.Point).Length;
                            if (d < nearest) { nearest = d; best = f; }
                        }
                        NurbsSurface on = faces[best];
                        double u = us[best], v = vs[best];
                        if (output.Core.ZoneJoin?[si][k] ?? false) continue;
                        m.GapMaxM = Math.Max(m.GapMaxM, (on.Point(u, v) - q.Point).Length);
                        if (span.Applied == FillContinuity.G0) continue;
                        Vec3 normal = q.Tangent.Cross(q.Inward).Normalized();
                        if (!output.Core.ZoneG1[si][k] && !(output.Core.ZoneFreeEnd?[si][k] ?? false))
                            m.AngleMaxDeg = Math.Max(m.AngleMaxDeg, Math.Acos(Math.Min(1d, Math.Abs(on.Normal(u, v).Dot(normal)))) * 180d / Math.PI);
                        if (span.Applied == FillContinuity.G2 && !output.Core.ZoneG2[si][k]) {
                            double kn = FillBoundary.NormalCurvature(on, u, v, q.Inward, normal);
                            m.CurvatureMaxPct = Math.Max(m.CurvatureMaxPct, 100d * Math.Abs(kn - q.N) / Math.Max(Math.Max(Math.Abs(q.N), AfsSolver.CurvatureAlongShare * Math.Abs(q.L)), floor));
                        }
                    }
                }
                output.Measures.Add(m);
            }
        }

        /// <summary>
        /// Each face of the body is read back as a NURBS surface over its uv bounds through
        /// GetBSurfParams2, so that all measuring uses the same evaluation.
        /// </summary>
        static List<NurbsSurface> Surfaces(Sw.Body2 body) =>
            ((object[])body.GetFaces()).Cast<Sw.Face2>().Select(face => {
                var uv = (double[])face.GetUVBounds();
                bool sense;
                return NurbsSurface.FromPacked(((Sw.Surface)face.GetSurface()).GetBSurfParams2(false, false, uv, 1e-09, out sense) as double[], true);
            }).ToList();

        /// <summary>
        /// Without constraints nothing is measured. Only points inside the fill count, and Points
        /// excludes those outside. Each point is measured against the nearest face.
        /// </summary>
        static void MeasureConstraints(Output output, IList<FillConstraint> constraints) {
            if (constraints == null) return;
            List<NurbsSurface> faces = Surfaces(output.Body);
            for (int i = 0; i < constraints.Count && i < output.Core.ConstraintQuality.Count; i++) {
                FillConstraintQuality q = output.Core.ConstraintQuality[i];
                var m = new Measured { Name = constraints[i].Name, Points = q.Points - q.Outside, Shaped = q.Shaped };
                List<Vec3> targets = i < output.Core.ConstraintTargets.Count ? output.Core.ConstraintTargets[i] : constraints[i].Points;
                for (int k = 0; k < targets.Count && k < q.Inside.Length; k++) {
                    if (!q.Inside[k]) continue;
                    Vec3 p = targets[k];
                    m.GapMaxM = Math.Max(m.GapMaxM, faces.Min(ns => { double a, b; ns.Project(p, out a, out b); return (ns.Point(a, b) - p).Length; }));
                }
                output.ConstraintMeasures.Add(m);
            }
        }

        // The diagonal of the boundary's bounding box.
        static double Size(FillBoundary.Loop loop) {
            // The diagonal of the box around every sample, in the samples' units. It needs at
            // least one sample, since Max and Min throw on an empty list.
            List<Vec3> points = loop.Spans.SelectMany(s => s.Samples.Select(q => q.Point)).ToList();
            return new Vec3(points.Max(p => p.X) - points.Min(p => p.X),
                            points.Max(p => p.Y) - points.Min(p => p.Y),
                            points.Max(p => p.Z) - points.Min(p => p.Z)).Length;
        }

        /// <summary>
        /// Caches each solve under Prefix plus slot, so builds sharing one Solved reuse a solve
        /// instead of repeating it. Only solves actually made are timed in Times, which Build reads
        /// to report the seconds of a call.
        /// </summary>
        public sealed class Solved { // solve results per slot, kept for the builds that share it
            readonly Dictionary<string, object> _slots = new Dictionary<string, object>();
            // The slots solved, with their seconds (logged by Build).
            internal string Prefix = "";
            internal readonly List<ValueTuple<string, double>> Times = new List<ValueTuple<string, double>>();
            internal T Get<T>(string slot, Func<T> solve) {
                slot = Prefix + slot;
                object hit;
                // A slot already solved is returned as stored, and solve is not called.
                if (_slots.TryGetValue(slot, out hit)) return (T)hit;
                var sw = System.Diagnostics.Stopwatch.StartNew(); var r = solve();
                _slots[slot] = r; Times.Add((slot, sw.Elapsed.TotalSeconds)); return r;
            }
        }

    }
}
