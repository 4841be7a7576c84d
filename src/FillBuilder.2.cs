/*
 * Builds a SOLIDWORKS sheet body that fills a boundary loop from solver results, then measures the
 * finished faces against each span's targets. Build is the entry point. It sends creases and seams
 * to BuildCreased and tries corner folds as creases. It then weighs a split into arms and a
 * centre, and a bridge between two ends, against one core patch. That core patch is made
 * untrimmed, sewn as a ring from two halves, or trimmed over a ladder of tolerances. Solver
 * results are cached by slot name in a Solved object, so a second call with the same Solved reuses
 * them. With a null modeler only solve results come back. ProgressScope swaps the solver's static
 * progress callback in and back out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Holds no state of its own apart from the two public static switches CutToLoop and
    /// SplitStrips, which Build, BuildCreased and BuildSplit read on every call.
    /// </summary>
    internal static class FillBuilder
    {
        /// <summary>A surface that misses its boundary by more than this is not trimmed; below it, gaps read in µm.</summary>
        internal const double NoTrimBeyondM = 0.001;

        /// <summary>
        /// Added to the core's warnings at most once, because of the Contains check in Build. It is
        /// only added when no seed was used or the core did not come out seeded.
        /// </summary>
        const string TorsionWarning = "Torsion (G3) edges are held as Curvature (G2) here: only a blend between two ends by the leg rule (Profile = Equal legs / Arc) carries G3.";
        /// <summary>
        /// Inserted at the front of the first region's warnings, which serve as the warnings of the
        /// whole creased build, and only when EvenCurvature is set.
        /// </summary>
        const string EvenCurvatureAcrossCreases = "Even curvature is not used with creases or seams: each region is the smoothest fill.";

        /// <summary>Runs <paramref name="work"/> under a progress bar, always restoring the solver's callback.</summary>
        internal static T WithProgress<T>(SldWorks app, string title, Func<T> work)
        {
            // The using block disposes the scope even when work throws, so FillSolver.Progress is
            // put back whatever happens. The bar made here can always be cancelled.
            using (BeginProgress(app, title, true))
                return work();
        }

        /// <summary>Shows the bar and points the solver at it. Dispose restores the callback.</summary>
        internal static IDisposable BeginProgress(SldWorks app, string title, bool cancellable)
        {
            // The caller owns the returned scope and must dispose it. Each scope remembers the
            // callback it replaced, so nested scopes unwind correctly when disposed in reverse
            // order.
            return new ProgressScope(app, title, cancellable);
        }

        /// <summary>
        /// Installs its own FillProgress into the static FillSolver.Progress for as long as it
        /// lives. It forwards each reported phase to the SOLIDWORKS bar.
        /// </summary>
        sealed class ProgressScope : IDisposable
        {
            readonly SwProgress _bar;
            readonly FillProgress _before;
            /// <summary>
            /// Counts reports so that the bar keeps moving even though the total number of phases
            /// is unknown.
            /// </summary>
            int _n;

            public ProgressScope(SldWorks app, string title, bool cancellable)
            {
                _bar = new SwProgress(app, title, cancellable);
                var progress = new FillProgress();
                progress.Report = phase =>
                {
                    // Steps cycle from 1 to 9 of 10, so the bar never shows as full. Report 0
                    // shows step 1, report 8 shows step 9, and report 9 wraps back to step 1.
                    _bar.Report(phase, (_n++ % 9) + 1, 10);
                    // Only a cancellable bar turns a requested cancel into the Cancelled flag on
                    // the progress object. A bar that cannot be cancelled ignores its token.
                    if (cancellable && _bar.Token.IsCancellationRequested) progress.Cancelled = true;
                };
                // Saved before the swap so that Dispose restores exactly what was installed, which
                // may be null or an outer scope's progress.
                _before = FillSolver.Progress;
                FillSolver.Progress = progress;
            }

            public void Dispose()
            {
                // The solver's callback is restored before the bar is disposed, so no later report
                // reaches a bar that is already gone.
                FillSolver.Progress = _before;
                _bar.Dispose();
            }
        }

        /// <summary>
        /// A null modeler makes this a solve-only pass: the returned Output carries solver results
        /// and timings but no Body. Otherwise it returns a built, measured body, or an Output whose
        /// Error says why SOLIDWORKS refused.
        /// </summary>
        public static Output Build(Modeler modeler, FillBoundary.Loop loop, FillOptions o,
            IList<FillConstraint> constraints = null, Solved solved = null)
        {
            // Slots are keyed by name alone. A shared Solved therefore only gives consistent
            // results when it is reused with the same loop, options and constraints.
            solved = solved ?? new Solved();
            // Creases and seams are one mechanism: the boundary is cut there, and every region is
            // filled between the things that bound it.
            if (constraints != null && constraints.Any(c => FillProfiles.Splits(c.Profile)))
                return BuildCreased(modeler, loop, o, constraints, solved, "creased");
            // With legs and guides, the folds at the edges' corners are tried first as creases;
            // that build is kept when it succeeds.
            if (o.Legs != null && FillBlend.GuidesOf(constraints) is var blendGuides && blendGuides != null)
            {
                // Returns point lists for the folds at the corners of the edges. A null or empty
                // list skips straight to the ordinary build.
                var folds = FillBlend.CornerCreases(loop.Spans, o.Legs, blendGuides);
                if (folds != null && folds.Count > 0)
                {
                    // A copy is made so that the caller's constraint list is never extended with
                    // the folds.
                    var all = new List<FillConstraint>(constraints ?? new FillConstraint[0]);
                    // Each fold becomes a Crease constraint named by its position counting from
                    // one, for example "fold 2 (the edges' corners)".
                    all.AddRange(folds.Select((f, k) => new FillConstraint
                    {
                        Name = $"fold {k + 1} (the edges' corners)", Points = f, Profile = FillProfile.Crease,
                    }));
                    // Cached under its own "folds" slot, apart from the "creased" slot that
                    // explicit creases use.
                    var viaCrease = BuildCreased(modeler, loop, o, all, solved, "folds");
                    // On an error the folds are dropped, and the build carries on with the
                    // original constraints only.
                    if (viaCrease.Error == null) return viaCrease;
                }
            }
            var result = new Output();
            // Times the whole solving stage, including any probe, bridge and core solve, until
            // SolveSeconds is set.
            var timer = Stopwatch.StartNew();
            // Stays null unless the split is allowed, there are no constraints and every span lies
            // on outer loop 0. Later checks on null use this to decide whether a bridge may be
            // tried.
            FillPatchesResult splitCandidate = null;
            // A plain loop without constraints gets the split into patches solved first.
            if (o.SplitPatches && (constraints == null || constraints.Count == 0)
                && loop.Spans.All(s => s.Loop == 0))
                    splitCandidate = solved.Get("split", () => FillPatches.Solve(loop.Spans, o, 0.0005, -1));
            // A split whose arms are all untrimmed and which passes is built straight away.
            if (splitCandidate != null && splitCandidate.Arms.All(a => a.Result.Untrimmed) && splitCandidate.Passed)
            {
                // Only solve time exists at this point. With no modeler, the split and its centre
                // are handed back as Split and Core without a body.
                result.SolveSeconds = timer.Elapsed.TotalSeconds;
                if (modeler == null) { result.Split = splitCandidate; result.Core = splitCandidate.Center; return result; }
                // BuildSplit writes nothing into result when it returns false, so a refused split
                // falls through cleanly to the single-surface path.
                if (BuildSplit(modeler, loop, o, splitCandidate, result)) return result;
            }
            // Later bridge and split builds use given, while the core solve uses the targeted o. A
            // bridge is therefore always solved with the user's own options.
            var given = o; // the user's rule: the fallbacks below must fail, not substitute Plate
            // Cached as "target". WithTarget may return a seed through its out parameter. When it
            // does not, AutoInside derives the options from the spans and the targeted result
            // instead.
            var target = solved.Get("target", () =>
            {
                var r = FillBlend.WithTarget(loop.Spans, given, out var seed, constraints);
                return (o: seed == null ? FillBlend.AutoInside(loop.Spans, r) : r, seed: seed);
            });
            // From here on, o holds the targeted options, and trialFrom records whether a seed was
            // found.
            o = target.o;
            var trialFrom = target.seed;
            // A quick flat probe decides whether a bridge between two ends is worth trying:
            // a fold, or an edge held off by more than 5°, asks for it.
            bool bridgeUsed = false;
            // The probe only runs when no split was solved, no seed exists, splitting is allowed,
            // there are no constraints, and at least one bridge candidate exists.
            if (splitCandidate == null && trialFrom == null && given.SplitPatches
                && (constraints == null || constraints.Count == 0)
                && FillPatches.BridgeCandidates(loop.Spans).Count > 0)
            {
                // Plate options with resolution 12, quick mode and plane-only keep the probe
                // cheap. Its result is cached as "probe" and never becomes the built surface.
                var probeO = o.Plate();
                probeO.Resolution = 12; probeO.Quick = true; probeO.PlaneOnly = true;
                var probe = solved.Get("probe", () => FillSolver.Solve(loop.Spans, probeO, constraints));
                // Any spans where the probe folds back over itself force the bridge to be
                // considered.
                var crosses = probe.Quality.Any(q => q.FoldedBack > 0);
                if (crosses
                    || probe.Quality.Any(q => !q.Guide && q.Continuity != FillContinuity.G0
                        && q.Continuity != FillContinuity.Free && q.AngleMaxDeg > 5))
                {
                    // Set only when the probe folded. A bridge tried just for a large angle leaves
                    // this false, so the fallback below may still look at the same bridge again
                    // under its own rule.
                    bridgeUsed = crosses;
                    // Null when the bridge could not be solved. Because the result is cached as
                    // "bridge", the fallback below reuses it instead of solving again.
                    var br = solved.Get("bridge", () => BridgeOrNone(loop, given));
                    // Accepted when every arm is untrimmed and the bridge either passes or the
                    // probe folded. A folding probe makes even a failing bridge preferable.
                    if (br?.Center != null && br.Arms.All(a => a.Result.Untrimmed)
                        && (br.Passed || crosses))
                    {
                        result.SolveSeconds = timer.Elapsed.TotalSeconds;
                        if (modeler == null) return result;
                        if (BuildSplit(modeler, loop, given, br, result)) return result;
                        // A fresh Output is used before the single-surface solve, so nothing set
                        // during the bridge attempt carries over.
                        result = new Output();
                    }
                }
            }
            // Cached as "core" and solved with the targeted options o, not the user's given
            // options.
            result.Core = solved.Get("core", () => FillSolver.Solve(loop.Spans, o, constraints));
            // Torsion edges are held as Curvature by the single fill; the warning says so.
            if (loop.Spans.Any(sp => sp.Torsion && sp.Applied == FillContinuity.G2)
                && (trialFrom == null || !result.Core.Seeded)
                && !result.Core.Warnings.Contains(TorsionWarning))
                result.Core.Warnings.Add(TorsionWarning);
            // Covers the whole time since the timer started, so any probe and bridge solves are
            // included in the reported solve time.
            result.SolveSeconds = timer.Elapsed.TotalSeconds;
            // The split is offered where the single surface failed and the split's worst angle is better.
            if (splitCandidate != null && splitCandidate.Arms.All(a => a.Result.Untrimmed)
                && !result.Core.Passed && splitCandidate.Center != null && Worst(splitCandidate) < Worst(result.Core))
            {
                // Keeps the single-surface solve so that, if the split cannot be built, a clean
                // Output can still carry it on to the trim path.
                var kept = result.Core;
                // Without a modeler nothing can be built, so the single-surface result is returned
                // here.
                if (modeler == null) return result;
                if (BuildSplit(modeler, loop, given, splitCandidate, result)) return result;
                result = new Output { Core = kept, SolveSeconds = timer.Elapsed.TotalSeconds };
            }
            // A last fallback for a failed core. It only applies when no split was solved, the
            // probe did not already force a bridge, splitting is allowed and there are no
            // constraints.
            if (splitCandidate == null && !bridgeUsed && !result.Core.Passed && given.SplitPatches
                && (constraints == null || constraints.Count == 0))
            {
                // Here the bridge is accepted only when its worst angle beats the core's. For
                // example, a bridge at 3.1° against a core at 7.4° is built.
                var br = solved.Get("bridge", () => BridgeOrNone(loop, given));
                if (br?.Center != null && br.Arms.All(a => a.Result.Untrimmed)
                    && Worst(br) < Worst(result.Core))
                {
                    var kept = result.Core;
                    result.SolveSeconds = timer.Elapsed.TotalSeconds;
                    if (modeler == null) return result;
                    if (BuildSplit(modeler, loop, given, br, result)) return result;
                    result = new Output { Core = kept, SolveSeconds = timer.Elapsed.TotalSeconds };
                }
            }
            if (modeler == null) return result;

            // Restarted so that the timings from here on cover only making the sheet and measuring
            // it.
            timer.Restart();
            var core = result.Core;
            // A periodic core closes on itself in one direction and is handled apart from the
            // untrimmed and trimmed cases below.
            if (core.Periodic)
            {
                // A ring is cut into two untrimmed halves, which are then sewn into one surface.
                var halves = new List<Body2>();
                // The core is cut at u = 0.5 into the ranges 0 to 0.5 and 0.5 to 1, with the full
                // v range kept in each half.
                foreach (var (lo, hi) in new[] { (0d, 0.5), (0.5, 1d) })
                {
                    BsplineCut.Cut(core.ControlPoints, core.KnotsU, core.KnotsV,
                        5, lo, hi, 0, 1, out var h, out var hk, out var hv);
                    // Each half becomes a sheet over the parameter box 0 to 1 in u and v. A half
                    // that SOLIDWORKS refuses is simply not added, and the count check below
                    // catches it.
                    var sheet = modeler.CreateSheetFromSurface(CreateSurface(modeler, h, hk, hv),
                        new double[] { 0, 1, 0, 1 }) as Body2;
                    if (sheet != null) halves.Add(sheet);
                }
                int err = 0;
                // The halves are sewn only when both exist, merged at 0.00001 m (10 µm). With
                // fewer halves, bodies stays null and the build ends in the error below.
                var bodies = halves.Count != 2 ? null
                    : modeler.CreateBodiesFromSheets2(halves.ToArray(), (int)swBodyCreationOptions_e.swBodyCreationMerge, 0.00001, ref err) as object[];
                var sewn = bodies?.Cast<Body2>().ToList();
                // Only exactly one sewn body counts as the ring. Two separate bodies mean the
                // halves did not join.
                if (sewn?.Count == 1) { result.Body = sewn[0]; result.Trim = "ring: two untrimmed halves"; }
                else
                {
                    // The message reports how many halves were made and how many bodies came out
                    // of sewing, to help tell the two failures apart.
                    result.Error = $"SOLIDWORKS could not make the ring's surface ({halves.Count} of 2 halves, {sewn?.Count ?? 0} sewn bodies, error {err}).";
                    result.BuildSeconds = timer.Elapsed.TotalSeconds;
                    return result;
                }
            }
            else
            {
                // An untrimmed core is made directly as a sheet. If SOLIDWORKS refuses it, Body
                // stays null and the trimming path below runs instead.
                if (core.Untrimmed)
                {
                    // Four spans around the whole loop: every edge is matched, so the surface is the
                    // solved patch and nothing else.
                    result.Body = modeler.CreateSheetFromSurface(
                        CreateSurface(modeler, core.ControlPoints, core.KnotsU, core.KnotsV),
                        new double[] { 0, 1, 0, 1 }) as Body2;
                    // Trim is only labelled when the sheet exists. A refused untrimmed sheet falls
                    // through silently to trimming.
                    if (result.Body != null) result.Trim = "untrimmed (four-sided)";
                }
                if (result.Body == null)
                {
                    // By default the whole patch is trimmed. CutToLoop can narrow it first.
                    var cp = core.ControlPoints; var ku = core.KnotsU; var kv = core.KnotsV;
                    // The patch is cut to the loop's UV bounding box, padded by 0.03 and clamped
                    // to the range 0 to 1. For example, loop u values from 0.10 to 0.99 give u0 =
                    // 0.07 and u1 = 1.
                    if (CutToLoop && core.LoopUv != null && core.LoopUv.Count > 2)
                    {
                        double u0 = Math.Max(0, core.LoopUv.Min(p => p.X) - 0.03), u1 = Math.Min(1, core.LoopUv.Max(p => p.X) + 0.03);
                        double v0 = Math.Max(0, core.LoopUv.Min(p => p.Y) - 0.03), v1 = Math.Min(1, core.LoopUv.Max(p => p.Y) + 0.03);
                        BsplineCut.Cut(core.ControlPoints, core.KnotsU, core.KnotsV, 5, u0, u1, v0, v1, out cp, out ku, out kv);
                    }
                    // A surface that misses its boundary by more than NoTrimBeyondM is not trimmed at all.
                    if (LargestGap(core) > NoTrimBeyondM)
                    {
                        Log.Info("Advanced Surface", $"no trim tried: the surface misses the boundary by {Far(LargestGap(core))}");
                        result.Error = $"The surface could not be solved for this boundary " +
                            $"(it misses its edges by {Far(LargestGap(core))}). Try Tangent where an edge has " +
                            $"Curvature, or fill the opening in two parts.";
                        result.BuildSeconds = timer.Elapsed.TotalSeconds;
                        return result;
                    }
                    // For example, a largest gap of 20 µm yields tolerances of 10, 50 and 100 µm.
                    var tolerances = TrimTolerances(LargestGap(core));
                    var tried = new List<string>();
                    // All tolerances are tried with the loop's own curves before any curves
                    // through points. The first sheet that SOLIDWORKS accepts ends both loops.
                    foreach (var (how, curves) in TrimCurves(modeler, loop, core.Surface))
                    {
                        foreach (double tolerance in tolerances)
                        {
                            // Times each attempt so that the log of refusals shows how long each
                            // tolerance took.
                            var attempt = Stopwatch.StartNew();
                            // A new surface is made for every attempt, so a refused trim leaves
                            // nothing behind for the next one to reuse.
                            var surface = CreateSurface(modeler, cp, ku, kv);
                            // A set containing a null curve is never trimmed. Each of its
                            // tolerances is just recorded as refused.
                            if (curves.All(c => c != null) && surface?.CreateTrimmedSheet5(curves, false, tolerance) is Body2 b)
                            {
                                // The tolerance is shown in micrometres, so 5e-5 reads as "50 µm".
                                result.Body = b; result.Trim = $"{how}, {tolerance * 1e6:0} µm";
                                if (tried.Count > 0)
                                    Log.Info("Advanced Surface", $"trimmed ({result.Trim}) after refusals: " + string.Join("; ", tried));
                                break;
                            }
                            // Logged only when a later attempt succeeds, or in the message below
                            // once every attempt has been refused.
                            tried.Add($"{how} at {tolerance * 1e6:0} µm {attempt.Elapsed.TotalSeconds:0.0} s");
                        }
                        // Stops at the first curve set that gave a body, so curves through points
                        // are only made when the own curves failed.
                        if (result.Body != null) break;
                    }
                    if (result.Body == null)
                    {
                        Log.Info("Advanced Surface", $"every trim refused (the surface misses the boundary by {Far(LargestGap(core))}): " + string.Join("; ", tried));
                        result.Error = $"SOLIDWORKS refused to trim the surface to the boundary " +
                            $"(it misses the boundary by {Far(LargestGap(core))}).";
                        result.BuildSeconds = timer.Elapsed.TotalSeconds;
                        return result;
                    }
                }
            }

            // The time taken to make the sheet. Measuring is added after this point.
            result.SheetSeconds = timer.Elapsed.TotalSeconds;
            // Appends one Measured per span in loop order. Free spans are included, so the Zip
            // below pairs each measure with its span.
            Measure(result, loop, o);
            MeasureConstraints(result, constraints);
            result.BuildSeconds = timer.Elapsed.TotalSeconds;
            result.MeasureSeconds = result.BuildSeconds - result.SheetSeconds;
            // Needs every span to pass its own targets and every constraint gap to be within the
            // target for its shape. Zip stops at the shorter of the two lists.
            result.Passed = result.Measures.Zip(loop.Spans, (m, s) => Passes(m, s, o)).All(x => x)
                && result.ConstraintMeasures.All(m => m.GapMaxM <= FillConstraintQuality.Target(o, m.Shaped));
            return result;
        }

        /// <summary>
        /// A crease and a seam are explicit answers: the surface is split at them into one
        /// patch per region, the patches are sewn into one body, and each span, seam and
        /// remaining constraint is measured against the finished faces.
        /// </summary>
        static Output BuildCreased(Modeler modeler, FillBoundary.Loop loop, FillOptions o,
            IList<FillConstraint> constraints, Solved solved, string slot)
        {
            // Covers solving and then, after a restart, making and measuring the sheets.
            var timer = Stopwatch.StartNew();
            // Seams are included here as well, since any profile that splits the boundary counts.
            // Their continuity across the cut is what tells a seam from a crease.
            var creases = constraints.Where(c => FillProfiles.Splits(c.Profile)).ToList();
            // Each region's ConstraintQuality and ConstraintTargets are later indexed by position
            // in this list, with seams counted after these entries.
            var others = constraints.Except(creases).ToList();
            // A crease with fewer than two points is rejected before any splitting or solving
            // takes place.
            var empty = creases.FirstOrDefault(c => c.Points.Count < 2);
            if (empty != null)
            {
                return new Output
                {
                    Error = $"'{empty.Name}' is a point: only a curve can be a crease or a seam.",
                };
            }
            // Gives the continuity across each crease. G0 means a true crease, and anything else
            // is a seam joining its two regions.
            var across = creases.Select(c => FillProfiles.Across(c.Profile)).ToList();
            (List<FillCreases.Region> regions, string cut, List<FillResult> solveds) = solved.Get(slot,
                () => { var r = FillCreases.Split(loop.Spans, creases.Select(c => c.Points).ToList(), out string why);
                    // The slot caches a failed split as well: null regions plus the reason. A
                    // repeated call therefore returns the same error without splitting again.
                    return (r, why, r == null ? null : FillCreases.Solve(r, across, o, others)); });
            if (regions == null) return new Output { Error = cut };
            // True marks a seam, false a crease. This list decides whether looser sewing is tried,
            // and how the Trim text counts creases and seams.
            var joined = across.Select(a => a != FillContinuity.G0).ToList();
            var result = new Output { Regions = solveds };
            // The first region's result stands in for the whole build. Its warnings collect the
            // messages for every region.
            result.Core = result.Regions[0];
            if (o.EvenCurvature)
                if (!result.Core.Warnings.Contains(EvenCurvatureAcrossCreases))
                    result.Core.Warnings.Insert(0, EvenCurvatureAcrossCreases);
            result.SolveSeconds = timer.Elapsed.TotalSeconds;
            // Without a modeler, only the regions' solve results are returned.
            if (modeler == null) return result;

            timer.Restart();
            var sheets = new List<Body2>();
            // The region each sheet came from, which decides the order they are sewn in.
            var origin = new List<int>();
            // Each region adds one or more sheets to sheets, with a matching entry in origin, so
            // the two lists stay aligned for sorting before sewing.
            for (int k = 0; k < regions.Count; k++)
            {
                var region = regions[k];
                var r = result.Regions[k];
                Body2 sheet = null;
                // A region joined all round with an untrimmed patch is made as two untrimmed halves.
                if (region.Corners != null && !region.Strip && r.Untrimmed)
                {
                    // The same halving as for a ring: u is cut at 0.5, and each half becomes an
                    // untrimmed sheet.
                    foreach (var (lo, hi) in new[] { (0d, 0.5), (0.5, 1d) })
                    {
                        BsplineCut.Cut(r.ControlPoints, r.KnotsU, r.KnotsV,
                            5, lo, hi, 0, 1, out var h, out var hk, out var hv);
                        var halves = modeler.CreateSheetFromSurface(CreateSurface(modeler, h, hk, hv),
                            new double[] { 0, 1, 0, 1 }) as Body2;
                        // If either half is refused, the whole creased build stops with an error
                        // rather than leaving a hole in the body.
                        if (halves != null) { sheets.Add(halves); origin.Add(region.Origin); }
                        else { result.Error = "SOLIDWORKS could not make the fill cut open by the crease."; result.BuildSeconds = timer.Elapsed.TotalSeconds; return result; }
                    }
                    // Both halves are already in sheets, so the region needs no trimming.
                    continue;
                }
                // A strip through seams: each member is trimmed from the strip's own patch,
                // cut down to the parameter range that member covers.
                if (region.Strip && SplitStrips && region.Members.Count > 1 && r.Untrimmed)
                {
                    // Set to null when any member is refused. The region then falls back to one
                    // face and a warning.
                    var pieces = new List<Body2>();
                    foreach (var mem in region.Members)
                    {
                        // Projects the member's sample points onto the strip's own surface, which
                        // gives the (u, v) run that member covers.
                        var crv = r.Surface.ProjectRun(mem.Spans.SelectMany(sp => sp.Samples.Select(x => x.Point)));
                        // The strip's patch is cut to that run, padded by 0.02 and clamped to 0 to
                        // 1. For example, u values from 0.40 to 0.70 give a cut from 0.38 to 0.72.
                        BsplineCut.Cut(r.ControlPoints, r.KnotsU, r.KnotsV,
                            5,
                            Math.Max(0, crv.Min(q => q.Item1) - 0.02), Math.Min(1, crv.Max(q => q.Item1) + 0.02),
                            Math.Max(0, crv.Min(q => q.Item2) - 0.02), Math.Min(1, crv.Max(q => q.Item2) + 0.02),
                            out var h, out var hk, out var hv);
                        Body2 piece = null;
                        // the curves this member owns first, then curves through its points
                        foreach (bool own in new[] { true, false })
                        {
                            // Pieces and Spans of a member line up by index. The first pass uses
                            // owned edges, the second uses curves through points.
                            var curves = mem.Pieces.Select(
                                (p, i) => PieceCurve(modeler, loop, mem.Spans[i], p, r.Surface, own)).ToArray();
                            // If any curve in this pass is missing, the pass is skipped and the
                            // next kind of curve is tried.
                            if (curves.Any(c => c == null)) continue;
                            // Trims at 1 µm first, then at 10 µm.
                            foreach (double tolerance in new[] { 1e-6, 1e-5 })
                            {
                                if ((piece = ((ISurface)CreateSurface(
                                    modeler, h, hk, hv))?.CreateTrimmedSheet5(curves, false, tolerance) as Body2) != null)
                                    break;
                            }
                            if (piece != null) break;
                        }
                        // A single refused member abandons the whole strip split, so members
                        // already trimmed are not kept.
                        if (piece == null)
                        {
                            pieces = null;
                            break;
                        }
                        pieces.Add(piece);
                    }
                    if (pieces != null)
                    {
                        sheets.AddRange(pieces);
                        origin.AddRange(region.Members.Select(m => m.Origin));
                        // Each member keeps its own origin, so the members are sewn in their
                        // region order.
                        continue; // no more of this region needed; the seams sew
                    }
                    // Warned at most once per message. After it, the region is made below as a
                    // single face.
                    var oneFace = $"Region {k + 1} (a strip through {region.Sections.Count} seam(s)) is one face: SOLIDWORKS refused to cut it along its seams.";
                    if (!result.Core.Warnings.Contains(oneFace)) result.Core.Warnings.Add(oneFace);
                }
                // An untrimmed region is made whole. If SOLIDWORKS refuses, sheet stays null and
                // the trimming below takes over.
                if (r.Untrimmed)
                {
                    sheet = modeler.CreateSheetFromSurface(CreateSurface(modeler, r.ControlPoints, r.KnotsU, r.KnotsV),
                        new double[] { 0, 1, 0, 1 }) as Body2;
                }
                if (sheet == null)
                {
                    // By default the region's whole patch is trimmed. CutToLoop narrows it with
                    // the same 0.03 padding as the single-surface path.
                    var (cp1, ku1, kv1) = (r.ControlPoints, r.KnotsU, r.KnotsV);
                    if (CutToLoop && r.LoopUv != null && r.LoopUv.Count > 2)
                    {
                        double u0 = Math.Max(0, r.LoopUv.Min(p => p.X) - 0.03), u1 = Math.Min(1, r.LoopUv.Max(p => p.X) + 0.03);
                        double v0 = Math.Max(0, r.LoopUv.Min(p => p.Y) - 0.03), v1 = Math.Min(1, r.LoopUv.Max(p => p.Y) + 0.03);
                        BsplineCut.Cut(r.ControlPoints, r.KnotsU, r.KnotsV, 5, u0, u1, v0, v1, out cp1, out ku1, out kv1);
                    }
                    foreach (bool own in new[] { true, false })
                    {
                        // Region pieces pair with region spans by index. Both owned edges and
                        // curves through points are tried, each at 1 µm and then 10 µm.
                        var curves = region.Pieces.Select(
                            (p, k1) => PieceCurve(modeler, loop, region.Spans[k1], p, r.Surface, own)).ToArray();
                        if (curves.Any(c => c == null)) continue;
                        foreach (double tolerance in new[] { 1e-6, 1e-5 })
                        {
                            if ((sheet = ((ISurface)CreateSurface(modeler, cp1, ku1, kv1))?.CreateTrimmedSheet5(curves, false, tolerance) as Body2) != null)
                                break;
                        }
                        if (sheet != null) break;
                    }
                }
                // Any region that cannot be trimmed stops the build. The message numbers regions
                // from one.
                if (sheet == null)
                {
                    result.Error = $"SOLIDWORKS refused to trim region {k + 1} of {regions.Count} (between the creases).";
                    result.BuildSeconds = timer.Elapsed.TotalSeconds;
                    return result;
                }
                // The region's sheet is tagged with the region's origin, which sets its place in
                // the sewing order.
                sheets.Add(sheet);
                origin.Add(region.Origin);
            }

            int err = 0;
            double usedTol = 0;
            // On each attempt the sheets are ordered by origin and then by their position in the
            // list, and fresh copies are passed. The sheets list itself is never handed to the
            // modeler.
            List<Body2> sewn = null;
            // Exact first; looser tolerances only follow where a seam joins regions.
            foreach (double tolerance in new[] { 0.00001, 0.00005, 0.0001 })
            {
                // The sheets go in region order, each as a copy.
                var bodies = modeler.CreateBodiesFromSheets2(
                    Enumerable.Range(0, sheets.Count).OrderBy(k => k < origin.Count ? origin[k] : int.MaxValue)
                        .ThenBy(k => k).ToList()
                        .Select(k => sheets[k].Copy2(false) as Body2).ToArray(),
                    (int)swBodyCreationOptions_e.swBodyCreationMerge, tolerance, ref err) as object[];
                // A null result from the modeler leaves sewn null, and the check after the loop
                // reports that as zero bodies.
                sewn = bodies?.Cast<Body2>().ToList();
                // Records the tolerance last tried, so the Trim text can report a loose sewing.
                usedTol = tolerance;
                // One body means every region joined, so no looser tolerance is needed.
                if (sewn?.Count == 1) break;
                // With creases only, no loosening is tried: the 10 µm attempt is the last one.
                if (!joined.Any(x => x)) break;
            }
            // Several bodies mean some regions stayed apart even at the loosest tolerance tried.
            if (sewn == null || sewn.Count != 1)
            {
                result.Error = $"SOLIDWORKS could not sew the {regions.Count} regions along the creases / seams " +
                    $"({sewn?.Count ?? 0} bodies, error {err}).";
                result.BuildSeconds = timer.Elapsed.TotalSeconds;
                return result;
            }
            result.Body = sewn[0];
            // For example, three regions with one crease and one seam sewn at 50 µm read "3
            // regions between 1 crease(s) and 1 seam(s), sewn at 50 µm (...)".
            result.Trim = $"{regions.Count} regions between " +
                string.Join(" and ", new[] { (cut: joined.Count(x => !x), "crease(s)"),
                                              (cut: joined.Count(x => x), "seam(s)") }
                    .Where(x => x.cut > 0).Select(x => $"{x.cut} {x.Item2}")) +
                (usedTol > 1e-5 ? $", sewn at {usedTol * 1e6:0} µm (the regions miss each other by more than 10 µm)" : ", sewn");
            // The time taken to make and sew the regions. The rest of this method is measuring.
            result.SheetSeconds = timer.Elapsed.TotalSeconds;

            // Measuring runs on the faces the sewn body actually has, not on the solver's patches.
            var surfaces = Surfaces(result.Body);
            // The smallest curvature used as a divisor. A loop whose bounding box has a 0.2 m
            // diagonal gives 1 / 20 = 0.05.
            double size = 1.0 / (100.0 * Size(loop));
            // Gives one Measured per loop span, in loop order, so it can be zipped with the spans
            // for Passes.
            for (int k = 0; k < loop.Spans.Count; k++)
            {
                var s = loop.Spans[k];
                // Free spans keep zero maxima, so they always pass.
                var m = new Measured { Name = s.Name, Points = s.Samples.Count };
                if (s.Applied != FillContinuity.Free)
                {
                    // each region is measured along the span(s) covering it
                    for (int r2 = 0; r2 < regions.Count; r2++)
                        for (int e = 0; e < regions[r2].Pieces.Count; e++)
                            if (regions[r2].Pieces[e].Span == k)
                            {
                                // Region piece e belongs to loop span k. Its own sample span and
                                // its zone flags in res are indexed by e.
                                var span = regions[r2].Spans[e];
                                var res = result.Regions[r2];
                                // project onto the finished face nearest the part's mid-point
                                var mid = span.Samples[span.Samples.Count / 2].Point;
                                // The whole part is measured on the one finished face that lies
                                // nearest its middle sample.
                                var at = surfaces.OrderBy(ns => { ns.Project(mid, out double a, out double b); return (ns.Point(a, b) - mid).Length; }).First();
                                // Seeds the running projection at the first sample. Later samples
                                // start from the previous u and v.
                                at.Project(span.Samples[0].Point, out double u, out double v);
                                for (int i = 0; i < span.Samples.Count; i++)
                                {
                                    var sample = span.Samples[i];
                                    var p = sample.Point;
                                    // A local search with a tolerance of 0.00001 m, which stays
                                    // cheap while it follows a smooth run of samples.
                                    at.ProjectNear(p, ref u, ref v, 0.00001);
                                    // where the running projection lands off the point, a fresh
                                    // projection is used if it lands nearer
                                    var cand = at.Point(u, v);
                                    // More than 1 µm off triggers a global projection, which is
                                    // kept only when it lands nearer.
                                    if ((cand - p).Length > 1e-6)
                                    {
                                        at.Project(p, out double u2, out double v2);
                                        if ((at.Point(u2, v2) - p).Length < (cand - p).Length) { u = u2; v = v2; }
                                    }
                                    // Samples in a join zone are skipped for gap, angle and
                                    // curvature. The projection above has still moved forward, so
                                    // later samples stay on track.
                                    if (res.ZoneJoin?[e][i] ?? false) continue;
                                    // The gap is the distance from the sample to its projection on
                                    // the face, in metres.
                                    m.GapMaxM = Math.Max(m.GapMaxM, (at.Point(u, v) - p).Length);
                                    if (s.Applied == FillContinuity.G0) continue;
                                    // Perpendicular to the edge's tangent and its inward
                                    // direction. The angle measured is between the face normal and
                                    // this vector, with the sign ignored by Abs, so a dot product
                                    // of 0.9962 reads about 5°.
                                    var outward = sample.Tangent.Cross(sample.Inward).Normalized();
                                    // Samples in a G1 zone or at a free end are not held to the
                                    // angle target.
                                    if (!res.ZoneG1[e][i] && !(res.ZoneFreeEnd?[e][i] ?? false))
                                        m.AngleMaxDeg = Math.Max(m.AngleMaxDeg,
                                            Math.Acos(Math.Min(1, Math.Abs(at.Normal(u, v).Dot(outward)))) * 180 / Math.PI);
                                    // Curvature is measured only on G2 spans, and not inside G2
                                    // zones.
                                    if (s.Applied != FillContinuity.G2 || res.ZoneG2[e][i]) continue;
                                    // The percentage is |kn − N| divided by the largest of |N|,
                                    // CurvatureAlongShare × |L| and size. For example, N = 10 and
                                    // kn = 10.5 give 5%.
                                    double kn = FillBoundary.NormalCurvature(at, u, v, sample.Inward, outward);
                                    m.CurvatureMaxPct = Math.Max(m.CurvatureMaxPct,
                                        100.0 * Math.Abs(kn - sample.N) / Math.Max(Math.Max(Math.Abs(sample.N),
                                            FillSolver.CurvatureAlongShare * Math.Abs(sample.L)), size));
                                }
                            }
                }
                // Added even when no region piece covers span k, in which case its maxima stay at
                // zero.
                result.Measures.Add(m);
            }
            // every seam, measured across the two regions it joins; a seam inside one surface
            // reports that region's own constraint quality for it
            for (int c2 = 0; c2 < creases.Count; c2++)
                if (joined[c2])
                {
                    // Gives the largest gap and angle across seam c2, plus how many samples were
                    // compared between its two regions.
                    var measureDone = FillCreases.Across(regions, result.Regions, c2);
                    (double gap, double ang, int n) = measureDone;
                    // No samples across two regions means the seam lies inside one surface, so
                    // that region's own constraint quality is reported instead.
                    if (n == 0)
                    {
                        var region = regions.FindIndex(rg => rg.Sections.Contains(c2));
                        if (region >= 0)
                        {
                            // Seams come after the others in each region's ConstraintQuality, at
                            // others.Count plus the seam's place in the region's Sections.
                            int dispIdx = others.Count + regions[region].Sections.IndexOf(c2);
                            if (dispIdx < result.Regions[region].ConstraintQuality.Count)
                            {
                                var q = result.Regions[region].ConstraintQuality[dispIdx];
                                result.SeamMeasures.Add(new Measured { Name = $"seam {c2 + 1} ({creases[c2].Name}, inside one surface)", Points = q.Points, GapMaxM = q.GapMaxM });
                            }
                        }
                        continue;
                    }
                    // A seam between two regions reports both gap and angle. Passed later holds
                    // them to the global targets.
                    result.SeamMeasures.Add(new Measured { Name = $"seam {c2 + 1} ({creases[c2].Name})", Points = n, GapMaxM = gap, AngleMaxDeg = ang });
                }
            // everything that is not a crease or a seam, per region, projected onto the
            // nearest finished face
            for (int c2 = 0; c2 < others.Count; c2++)
            {
                // One Measured per remaining constraint, gathered over every region it falls
                // inside.
                var m = new Measured { Name = others[c2].Name };
                for (int r2 = 0; r2 < regions.Count; r2++)
                {
                    var res = result.Regions[r2];
                    // Regions that have no quality entry for this constraint add nothing.
                    if (c2 >= res.ConstraintQuality.Count) continue;
                    var q = res.ConstraintQuality[c2];
                    // If any region shaped the constraint, the looser shaped target applies to all
                    // of it.
                    m.Shaped |= q.Shaped;
                    // Uses the region's target points when it has them, and otherwise the
                    // constraint's own points.
                    var tp = c2 < res.ConstraintTargets.Count ? res.ConstraintTargets[c2] : others[c2].Points;
                    for (int k = 0; k < tp.Count && k < q.Inside.Length; k++)
                        if (q.Inside[k])
                        {
                            // Counted once per region, so a point that lies inside two regions
                            // adds two to Points.
                            m.Points++;
                            var p = tp[k];
                            // Each point is measured against the nearest finished face by a global
                            // projection onto every face.
                            m.GapMaxM = Math.Max(m.GapMaxM,
                                surfaces.Min(ns => { ns.Project(p, out double a, out double b); return (ns.Point(a, b) - p).Length; }));
                        }
                }
                result.ConstraintMeasures.Add(m);
            }
            // BuildSeconds covers making the sheets and measuring. The difference from
            // SheetSeconds is the measuring time.
            result.BuildSeconds = timer.Elapsed.TotalSeconds;
            result.MeasureSeconds = result.BuildSeconds - result.SheetSeconds;
            // Unlike the single-surface build, seams must also meet the global gap and angle
            // targets.
            result.Passed = result.Measures.Zip(loop.Spans, (m, s) => Passes(m, s, o)).All(x => x)
                && result.ConstraintMeasures.All(m => m.GapMaxM <= FillConstraintQuality.Target(o, m.Shaped))
                && result.SeamMeasures.All(m => m.GapMaxM <= o.GapTargetM && m.AngleMaxDeg <= o.AngleTargetDeg);
            return result;
        }

        // The bridge between two ends, or null when it could not be solved; a cancel still propagates.
        static FillPatchesResult BridgeOrNone(FillBoundary.Loop loop, FillOptions given)
        {
            // Uses the user's options and the same two trailing arguments as the split solve.
            try { return FillPatches.SolveBridge(loop.Spans, given, 0.0005, -1); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // The reason is logged and null is returned. Callers treat null as no bridge and
                // keep the single patch.
                Log.Info("Advanced Surface", $"the bridge between two ends was not solved ({e.Message}): the one patch is used");
                return null;
            }
        }

        /// <summary>
        /// The curve one piece of a region's boundary is trimmed with: the owned edge itself,
        /// trimmed to the part when its mid-point lies on it, and otherwise a curve through
        /// the part's points.
        /// </summary>
        static Curve PieceCurve(Modeler modeler, FillBoundary.Loop loop, FillSpan part,
            FillCreases.Piece piece, NurbsSurface surface, bool own)
        {
            // Converts the part's samples from metres to millimetres for Through, which divides
            // them back by 1000.
            Vec3[] Mm() => part.Samples.Select(x => x.Point * 1000).ToArray();
            // A negative span index means the piece is not on the loop, so it is drawn through its
            // samples.
            if (piece.Span < 0) return Through(modeler, Mm());    // a hole's own parameter cut
            var seg = loop.Segments[piece.Span];
            // A free segment has no edge to follow, so its samples are pulled onto the region's
            // surface first.
            if (seg.Free) return Through(modeler, AlongSurface(part, surface));
            // Piece.Points are passed to Through as they are, which expects millimetres, whenever
            // the whole segment is wanted.
            if (!own || seg.Item.Edge == null)
                return Through(modeler, piece.Whole ? seg.Item.Piece.Points : Mm());
            // A whole piece uses the edge trimmed to its vertices.
            if (piece.Whole) return EdgeCurve(seg.Item.Edge);
            // An edge without a curve gives null, and the caller then tries the next kind of
            // curve.
            if (!(seg.Item.Edge.GetCurve() is Curve ec)) return null;
            var first = part.Samples[0].Point;
            var last = part.Samples[part.Samples.Count - 1].Point;
            var mid = part.Samples[part.Samples.Count / 2].Point; // the part's own mid-point
            // Trimmed between the part's first and last samples, in metres, since the edge curve
            // is in model units.
            var trimmed = ec.CreateTrimmedCurve2(first.X, first.Y, first.Z, last.X, last.Y, last.Z);
            if (trimmed == null) return null;
            // The trimmed curve is kept only if it passes within 1e-5 m of the part's middle
            // sample. Otherwise it does not run through this part.
            if (trimmed.GetClosestPointOn(mid.X, mid.Y, mid.Z) is double[] d && (new Vec3(d[0], d[1], d[2]) - mid).Length < 1e-5)
                return trimmed;
            return Through(modeler, Mm());
        }

        /// <summary>
        /// The largest boundary angle among spans that are not guides and are held at G1 or above.
        /// For example, spans at 2° and 6° give 6. The result is 0 when no span counts.
        /// </summary>
        static double Worst(FillResult r) => r.Quality
            .Where(q => !q.Guide && q.Continuity != FillContinuity.Free && q.Continuity != FillContinuity.G0)
            .Select(q => q.AngleMaxDeg).DefaultIfEmpty(0).Max();

        /// <summary>
        /// The worst over every arm and the centre, so one bad arm makes the whole split look bad.
        /// </summary>
        static double Worst(FillPatchesResult p) => p.Arms.Select(a => Worst(a.Result)).Concat(new[] { Worst(p.Center) }).Max();

        /// <summary>
        /// Returns false without touching output whenever a sheet, a trim or the sewing fails. Only
        /// after one sewn body exists does it fill output and measure every span.
        /// </summary>
        static bool BuildSplit(Modeler modeler, FillBoundary.Loop loop, FillOptions o, FillPatchesResult split, Output output)
        {
            var timer = Stopwatch.StartNew();
            var arms = new List<Body2>();
            foreach (var arm in split.Arms)
            {
                var r = arm.Result;
                // Arms are made untrimmed over the box 0 to 1 in u and v. Callers only pass splits
                // whose arms are all untrimmed.
                var sheet = modeler.CreateSheetFromSurface(CreateSurface(modeler, r.ControlPoints, r.KnotsU, r.KnotsV), new double[] { 0, 1, 0, 1 }) as Body2;
                if (sheet == null) return false;
                arms.Add(sheet);
            }
            var c = split.Center;
            // One trim curve per centre span, in the order of CenterSpans.
            var cut = split.CenterSpans.Select(s =>
            {
                // Matched by object identity. A centre span that is no loop segment, such as a cut
                // between arms, is drawn through its samples.
                var g = loop.Segments.FirstOrDefault(x => ReferenceEquals(x.Span, s));
                if (g == null) return Through(modeler, s.Samples.Select(x => x.Point * 1000).ToArray());
                if (g.Free) return Through(modeler, AlongSurface(s, c.Surface));
                return g.Item.Edge == null ? Through(modeler, g.Item.Piece.Points) : EdgeCurve(g.Item.Edge);
            }).ToArray();
            // Any missing curve makes the whole split fail, and the caller falls back to other
            // builds.
            if (cut.Any(x => x == null)) return false;
            // By default the centre's whole patch is trimmed. CutToLoop narrows it with the same
            // 0.03 padding as elsewhere.
            var (ticu, tcik, tciv) = (c.ControlPoints, c.KnotsU, c.KnotsV);
            if (CutToLoop && c.LoopUv != null && c.LoopUv.Count > 2)
            {
                double u0 = Math.Max(0, c.LoopUv.Min(p => p.X) - 0.03), u1 = Math.Min(1, c.LoopUv.Max(p => p.X) + 0.03);
                double v0 = Math.Max(0, c.LoopUv.Min(p => p.Y) - 0.03), v1 = Math.Min(1, c.LoopUv.Max(p => p.Y) + 0.03);
                BsplineCut.Cut(c.ControlPoints, c.KnotsU, c.KnotsV, 5, u0, u1, v0, v1, out ticu, out tcik, out tciv);
            }
            Body2 centre = null;
            // An untrimmed centre is made whole. Otherwise it is trimmed at 1 µm and then at 10
            // µm.
            if (c.Untrimmed) centre = modeler.CreateSheetFromSurface(CreateSurface(modeler, c.ControlPoints, c.KnotsU, c.KnotsV), new double[] { 0, 1, 0, 1 }) as Body2;
            else foreach (double tolerance in new[] { 1e-6, 1e-5 })
            {
                if ((centre = ((ISurface)CreateSurface(modeler, ticu, tcik, tciv))?.CreateTrimmedSheet5(cut, false, tolerance) as Body2) != null) break;
            }
            if (centre == null) return false;
            arms.Add(centre);
            int err = 0;
            // Sewn in one try at 10 µm, with the centre last after all the arms.
            var bodies = modeler.CreateBodiesFromSheets2(arms.ToArray(), (int)swBodyCreationOptions_e.swBodyCreationMerge, 0.00001, ref err) as object[];
            var sewn = bodies?.Cast<Body2>().ToList();
            if (sewn == null || sewn.Count != 1) return false;
            output.Body = sewn[0];
            output.Split = split;
            output.Core = c;
            // For example, three arms read "split into 4 patches, sewn".
            output.Trim = $"split into {split.Arms.Count + 1} patches, sewn";
            output.SheetSeconds = timer.Elapsed.TotalSeconds;
            // Maps loop span indices to the arm that holds them, and to the arm that shares them
            // with the centre. A later arm overwrites an earlier one for the same span.
            var armByMember = new Dictionary<int, FillResult>();
            var centreByMember = new Dictionary<int, FillResult>();
            foreach (var arm in split.Arms)
            {
                foreach (var held in arm.Held) armByMember[held] = arm.Result;
                foreach (var x in arm.Shared) centreByMember[x] = arm.Result;
            }
            double size = 1.0 / (100.0 * Size(loop));
            for (int k = 0; k < loop.Spans.Count; k++)
            {
                var s = loop.Spans[k];
                // A span no arm holds is measured on the centre. A shared span also has a partner
                // arm to compare against.
                var holder = armByMember.TryGetValue(k, out var a) ? a.Surface : c.Surface;
                var partner = centreByMember.TryGetValue(k, out var x) ? x.Surface : null;
                var m = new Measured { Name = s.Name, Points = s.Samples.Count };
                if (s.Applied != FillContinuity.Free)
                {
                    // Only placeholders, since the Project calls below overwrite them before any
                    // use.
                    double u = 0.5, v = 0.5;
                    double u2 = 0.5, v2 = 0.5;
                    // Each sample is measured on whichever of the holder and its partner lies nearer.
                    var b = holder;
                    b.Project(s.Samples[0].Point, out u, out v);
                    partner?.Project(s.Samples[0].Point, out u2, out v2);
                    foreach (var sample in s.Samples)
                    {
                        var p = sample.Point;
                        b.ProjectNear(p, ref u, ref v, 0.00001);
                        var side = b; double su = u, sv = v;
                        if (partner != null)
                        {
                            partner.ProjectNear(p, ref u2, ref v2, 0.00001);
                            // Whichever of the holder and the partner lies nearer the sample gives
                            // that sample's gap, angle and curvature.
                            if ((partner.Point(u2, v2) - p).Length < (b.Point(u, v) - p).Length) { side = partner; su = u2; sv = v2; }
                        }
                        m.GapMaxM = Math.Max(m.GapMaxM, (side.Point(su, sv) - p).Length);
                        // No zones are skipped here: every sample of a G1 or G2 span counts for
                        // angle, and every sample of a G2 span for curvature.
                        if (s.Applied != FillContinuity.G0)
                        {
                            var outward = sample.Tangent.Cross(sample.Inward).Normalized();
                            m.AngleMaxDeg = Math.Max(m.AngleMaxDeg, Math.Acos(Math.Min(1, Math.Abs(side.Normal(su, sv).Dot(outward)))) * 180 / Math.PI);
                            if (s.Applied == FillContinuity.G2)
                            {
                                double kn = FillBoundary.NormalCurvature(side, su, sv, sample.Inward, outward);
                                m.CurvatureMaxPct = Math.Max(m.CurvatureMaxPct,
                                    100.0 * Math.Abs(kn - sample.N) / Math.Max(Math.Max(Math.Abs(sample.N), FillSolver.CurvatureAlongShare * Math.Abs(sample.L)), size));
                            }
                        }
                    }
                }
                output.Measures.Add(m);
            }
            output.BuildSeconds = timer.Elapsed.TotalSeconds;
            output.MeasureSeconds = output.BuildSeconds - output.SheetSeconds;
            // The solver's own verdict on the split must pass as well as the measures of the
            // finished body.
            output.Passed = split.Passed && output.Measures.Zip(loop.Spans, (m, s) => Passes(m, s, o)).All(x => x);
            return true;
        }

        /// <summary>
        /// A span passes when its gap target holds, its angle target holds (not for G0), and
        /// for G2 its curvature target holds.</summary>
        internal static bool Passes(Measured m, FillSpan s, FillOptions o)
        {
            // A free span is held to nothing, so it always passes.
            if (s.Applied == FillContinuity.Free) return true;
            // Written as a negated <= so that a NaN gap fails. Guide spans use their own gap
            // target.
            if (!(m.GapMaxM <= (s.Reference == FillReference.Guide ? o.GuideGapTargetM : o.GapTargetM))) return false;
            // Mirror and guide spans each have their own angle target. Every other span uses the
            // general one.
            if (s.Applied != FillContinuity.G0 && !(m.AngleMaxDeg <=
                (s.Reference == FillReference.Mirror ? o.MirrorTargetDeg :
                 s.Reference == FillReference.Guide ? o.GuideTargetDeg : o.AngleTargetDeg))) return false;
            // Only G2 spans are checked against the curvature target.
            return s.Applied != FillContinuity.G2 || m.CurvatureMaxPct <= o.CurvatureTargetPct;
        }

        /// <summary>How far is a gap, for a message: µm below a millimetre, mm above it.</summary>
        internal static string Far(double gapM)
        {
            // For example, 0.00042 reads "up to 420 µm" and 0.0042 reads "up to 4.2 mm". NaN and
            // anything over 1 m read as more than a metre.
            return double.IsNaN(gapM) || gapM > 1 ? "more than a metre"
                : gapM < NoTrimBeyondM ? $"up to {gapM * 1e6:0.#} µm"
                : $"up to {gapM * 1e3:0.#} mm";
        }

        /// <summary>The tolerances a trimmed build tries, ascending: every rung of the ladder at
        /// least a third of the gap, and otherwise the largest rung.</summary>
        internal static double[] TrimTolerances(double gap)
        {
            // For example, a 20 µm gap keeps 10, 50 and 100 µm, while a 0.5 mm gap keeps no rung
            // and falls back to 100 µm alone.
            var ladder = TrimLadder.Where(x => 3 * x >= gap).ToArray();
            return ladder.Length == 0 ? new[] { TrimLadder[TrimLadder.Length - 1] } : ladder;
        }

        /// <summary>
        /// Takes the largest gap over non-free spans and corner zones, and returns 0 when both
        /// lists are empty.
        /// </summary>
        static double LargestGap(FillResult r) =>
            Math.Max(r.Quality.Where(q => !(q.Continuity == FillContinuity.Free)).Select(q => q.GapMaxM).DefaultIfEmpty(0).Max(),
                     r.Corners.Select(c => c.ZoneGapM).DefaultIfEmpty(0).Max());

        /// <summary>
        /// Where to cut the surface around its boundary: first the loop's own edges, then
        /// curves through the boundary's points.
        /// </summary>
        static IEnumerable<(string, Curve[])> TrimCurves(Modeler modeler, FillBoundary.Loop loop, NurbsSurface surface)
        {
            // Free segments are pulled onto the surface, edges are trimmed to their vertices, and
            // edgeless segments go through their points. Being an iterator, it builds this set
            // only when it is asked for.
            yield return ("own curves", loop.Segments.Select(s =>
                s.Free ? Through(modeler, AlongSurface(s.Span, surface))
                       : s.Item.Edge != null ? EdgeCurve(s.Item.Edge) : Through(modeler, s.Item.Piece.Points)).ToArray());
            // The second set is only built if the first was refused at every tolerance.
            yield return ("curves through points", loop.Segments.Select(s =>
                Through(modeler, s.Free ? AlongSurface(s.Span, surface) : s.Item.Piece.Points)).ToArray());
        }

        /// <summary>A free span's samples pulled onto the surface (ends kept), in millimetres.</summary>
        static Vec3[] AlongSurface(FillSpan span, NurbsSurface surface)
        {
            // Returns the same number of points as samples, in millimetres, ready for Through.
            var result = new Vec3[span.Samples.Count];
            double u = 0.5, v = 0.5;
            // Seeds the walk at the first sample. ProjectFrom then continues from the previous u
            // and v.
            surface.Project(span.Samples[0].Point, out u, out v);
            for (int k = 0; k < result.Length; k++)
            {
                var p = span.Samples[k].Point;
                surface.ProjectFrom(p, ref u, ref v);
                // The end samples are kept exactly as they are, so the curve meets its neighbours.
                // Interior samples are replaced by their projections.
                result[k] = (k == 0 || k == result.Length - 1 ? p : surface.Point(u, v)) * 1000;
            }
            return result;
        }

        /// <summary>An edge's curve trimmed to its vertices; the untrimmed curve when a vertex is
        /// missing.</summary>
        static Curve EdgeCurve(Edge e)
        {
            // A missing start or end vertex gives null here, and the edge's curve is then used
            // untrimmed.
            var edge = e.GetCurve() as Curve;
            var first = ((Vertex)e.GetStartVertex())?.GetPoint() as double[];
            var last = ((Vertex)e.GetEndVertex())?.GetPoint() as double[];
            // An edge without a curve gives null, and the callers treat a null curve as a refused
            // set.
            if (edge == null) return null;
            return first != null && last != null
                ? edge.CreateTrimmedCurve2(first[0], first[1], first[2], last[0], last[1], last[2]) : edge;
        }

        static Curve Through(Modeler modeler, Vec3[] mm)
        {
            // mm in, metres to the modeler
            var flat = mm.SelectMany(p => new[] { p.X * 0.001, p.Y * 0.001, p.Z * 0.001 }).ToArray();
            // Fewer than four points are handed to GeoBuilder.Curve3 instead of being
            // interpolated.
            int n = flat.Length / 3;
            if (n < 4) return GeoBuilder.Curve3(modeler, flat);

            // An interpolating cubic B-spline through the points, posed directly to the modeler.
            var ctl = BsplineFit.InterpolateCurve(flat);
            // These integers are packed two to a double to form the header that CreateBsplineCurve
            // takes.
            var meta = new[] { 3, 4, n, 0 };
            var start = new double[2];
            // Each double is built from the bytes of meta[2k] followed by those of meta[2k+1],
            // filling its eight bytes.
            for (int k = 0; k < 2; k++) start[k] = BitConverter.ToDouble(BitConverter.GetBytes(meta[2 * k]).Concat(BitConverter.GetBytes(meta[2 * k + 1])).ToArray(), 0);
            // The knots match n points at degree 3, and ctl comes from interpolating the flat
            // points.
            return modeler.CreateBsplineCurve(start, BsplineFit.Knots(n, 3), ctl) as Curve;
        }

        /// <summary>
        /// cp is indexed as [u index, v index, coordinate], and the knot vectors must fit its two
        /// counts at order 6.
        /// </summary>
        public static Surface CreateSurface(Modeler modeler, double[,,] cp, double[] knotsU, double[] knotsV)
        {
            int nu = cp.GetLength(0), nv = cp.GetLength(1);
            int order = 6;
            // Eight integers are packed into four doubles the same way as in Through. Note that nv
            // comes before nu.
            var meta = new[] { order, order, nv, nu, 0, 0, 3, 0 };
            var start = new double[4];
            for (int k = 0; k < 4; k++) start[k] = BitConverter.ToDouble(BitConverter.GetBytes(meta[2 * k]).Concat(BitConverter.GetBytes(meta[2 * k + 1])).ToArray(), 0);
            var flat = new double[nu * nv * 3];
            int t = 0;
            // The control points are flattened with u varying fastest inside each v row, and x, y,
            // z kept together for each point.
            for (int j = 0; j < nv; j++)
                for (int i = 0; i < nu; i++)
                    for (int kk = 0; kk < 3; kk++) flat[t++] = cp[i, j, kk];
            // Returns null when the modeler refuses, and callers check the sheet they make from
            // it.
            return modeler.CreateBsplineSurface(start, knotsU, knotsV, flat) as Surface;
        }

        // Measured over the faces the body actually kept: every sample on the nearest of them.
        static void Measure(Output output, FillBoundary.Loop loop, FillOptions o)
        {
            // Rebuilt from the body's faces, so a body split into several faces is measured on all
            // of them.
            var srf = Surfaces(output.Body);

            var spans = loop.Spans;
            double size = 1.0 / (100.0 * Size(loop));
            for (int k = 0; k < spans.Count; k++)
            {
                var s = spans[k];
                var m = new Measured { Name = s.Name, Points = s.Samples.Count };
                // Free spans get an empty measure, which keeps the one-per-span order.
                if (s.Applied == FillContinuity.Free) { output.Measures.Add(m); continue; }

                // Each face keeps its own running u and v, so every face's projection follows the
                // span independently.
                var cu = new double[srf.Count]; var cv = new double[srf.Count];
                for (int j = 0; j < srf.Count; j++) srf[j].Project(s.Samples[0].Point, out cu[j], out cv[j]);

                for (int i = 0; i < s.Samples.Count; i++)
                {
                    var sample = s.Samples[i];
                    var p = sample.Point;
                    // The nearest face for this sample. Ties keep the lower face index.
                    var nearest = double.MaxValue; int best = 0;
                    for (int j = 0; j < srf.Count; j++)
                    {
                        srf[j].ProjectNear(p, ref cu[j], ref cv[j], 0.00001);
                        var d = (srf[j].Point(cu[j], cv[j]) - p).Length;
                        if (d < nearest) { nearest = d; best = j; }
                    }
                    var ns = srf[best]; var u = cu[best]; var v = cv[best];
                    // The core's zone arrays are indexed by loop span and sample. Join zones are
                    // skipped only after projecting, so the running u and v stay current.
                    if (output.Core.ZoneJoin?[k][i] ?? false) continue;
                    m.GapMaxM = Math.Max(m.GapMaxM, (ns.Point(u, v) - p).Length);
                    if (s.Applied == FillContinuity.G0) continue;
                    var outward = sample.Tangent.Cross(sample.Inward).Normalized();
                    // The same zone rules as in BuildCreased: no angle in G1 zones or at free
                    // ends.
                    if (!output.Core.ZoneG1[k][i] && !(output.Core.ZoneFreeEnd?[k][i] ?? false))
                        m.AngleMaxDeg = Math.Max(m.AngleMaxDeg,
                            Math.Acos(Math.Min(1, Math.Abs(ns.Normal(u, v).Dot(outward)))) * 180 / Math.PI);
                    if (s.Applied != FillContinuity.G2 || output.Core.ZoneG2[k][i]) continue;
                    double kn = FillBoundary.NormalCurvature(ns, u, v, sample.Inward, outward);
                    m.CurvatureMaxPct = Math.Max(m.CurvatureMaxPct,
                        100.0 * Math.Abs(kn - sample.N) / Math.Max(Math.Max(Math.Abs(sample.N), FillSolver.CurvatureAlongShare * Math.Abs(sample.L)), size));
                }
                output.Measures.Add(m);
            }
        }

        /// <summary>
        /// The finished sheet's own faces, rebuilt from their parameter data within each face's
        /// UV bounds.
        /// </summary>
        static List<NurbsSurface> Surfaces(Body2 body) =>
            ((object[])body.GetFaces()).Cast<Face2>().Select(face =>
            {
                // The face's own UV bounds limit the extracted surface to the part of it the face
                // uses.
                var uv = (double[])face.GetUVBounds();
                // The B-spline data is taken within those bounds at a tolerance of 1e-9 and
                // unpacked into a NurbsSurface.
                return NurbsSurface.FromPacked(((Surface)face.GetSurface()).GetBSurfParams2(false, false, uv, 1E-09, out _) as double[], true);
            }).ToList();

        static void MeasureConstraints(Output output, IList<FillConstraint> constraints)
        {
            // Without constraints there is nothing to add, and ConstraintMeasures stays empty.
            if (constraints == null) return;
            var srf = Surfaces(output.Body);
            // Stops at the shorter of the constraint list and the core's quality list.
            for (int k = 0; k < constraints.Count && k < output.Core.ConstraintQuality.Count; k++)
            {
                var q = output.Core.ConstraintQuality[k];
                // Points counts only those that fell inside the surface, which is the total minus
                // the outside ones.
                var m = new Measured { Name = constraints[k].Name, Points = q.Points - q.Outside, Shaped = q.Shaped };
                // Uses the core's target points when it has them, and otherwise the constraint's
                // own points.
                var tp = k < output.Core.ConstraintTargets.Count ? output.Core.ConstraintTargets[k] : constraints[k].Points;
                for (int i = 0; i < tp.Count && i < q.Inside.Length; i++)
                    if (q.Inside[i])
                    {
                        var p = tp[i];
                        // Each point inside is measured against the nearest face by a global
                        // projection.
                        m.GapMaxM = Math.Max(m.GapMaxM,
                            srf.Min(ns => { ns.Project(p, out double u, out double v); return (ns.Point(u, v) - p).Length; }));
                    }
                output.ConstraintMeasures.Add(m);
            }
        }

        /// <summary>
        /// The length of the bounding-box diagonal of every sample. A box 0.3 × 0.4 × 0 m gives 0.5
        /// m.
        /// </summary>
        static double Size(FillBoundary.Loop loop)
        {
            var pts = loop.Spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            return new Vec3(pts.Max(p => p.X) - pts.Min(p => p.X), pts.Max(p => p.Y) - pts.Min(p => p.Y),
                pts.Max(p => p.Z) - pts.Min(p => p.Z)).Length;
        }

        /// <summary>
        /// When true, patches are cut to the loop's padded UV box before trimming. This applies in
        /// every build path.
        /// </summary>
        public static bool CutToLoop = true;

        /// <summary>
        /// Ascending: 1, 10, 50 and 100 µm. TrimTolerances keeps a tail of it.
        /// </summary>
        static readonly double[] TrimLadder = { 1e-6, 1e-5, 5e-5, 1e-4 };

        /// <summary>
        /// When true, a strip through seams is trimmed member by member so the seams become face
        /// boundaries.
        /// </summary>
        public static bool SplitStrips = true;

        /// <summary>
        /// The maxima start at zero and only grow. Shaped selects the looser constraint target in
        /// Passed.
        /// </summary>
        public sealed class Measured
        {
            public string Name;
            public double GapMaxM;
            public double AngleMaxDeg;
            public double CurvatureMaxPct;
            public int Points;
            public bool Shaped;
        }

        public sealed class Output
        {
            public Body2 Body;                 // the finished sheet; null if SOLIDWORKS refused
            public FillResult Core;
            public string Error;
            /// <summary>
            /// SheetSeconds is the time to make the sheet, and MeasureSeconds is BuildSeconds minus
            /// SheetSeconds.
            /// </summary>
            public double SolveSeconds, BuildSeconds, SheetSeconds, MeasureSeconds;
            public bool Passed;
            public FillPatchesResult Split;
            public List<FillResult> Regions;
            /// <summary>
            /// Prefers the split, then the regions, then the core. It is null when none of them is
            /// set.
            /// </summary>
            public string Summary(FillOptions o) => Split != null ? "split: " + Split.Report(o)
                : Regions != null ? $"{Regions.Count} regions between creases: " + string.Join(" || ", Regions.Select(r => r.Report(o)))
                : Core?.Report(o);
            /// <summary>
            /// Grid sizes as NU × NV, chosen in the same order as Summary, and an empty string when
            /// there is no core.
            /// </summary>
            public string Grid => Split != null
                ? $"{Split.Arms.Count} arm(s) {string.Join(", ", Split.Arms.Select(a => $"{a.Result.NU} × {a.Result.NV}"))} + middle {Split.Center.NU} × {Split.Center.NV}"
                : Regions != null ? string.Join(", ", Regions.Select(r => $"{r.NU} × {r.NV}"))
                : Core == null ? "" : $"{Core.NU} × {Core.NV}";
            public List<Measured> Measures = new List<Measured>();
            public List<Measured> ConstraintMeasures = new List<Measured>();
            public List<Measured> SeamMeasures = new List<Measured>(); // per seam, across its two regions
            /// <summary>
            /// Starts empty and is set only once a body has been made.
            /// </summary>
            public string Trim = "";
        }

        /// <summary>Solver results kept by slot name, so a repeated build reuses them.</summary>
        public sealed class Solved
        {
            /// <summary>
            /// No slot is ever removed, so cached results live as long as this object does.
            /// </summary>
            readonly Dictionary<string, object> _slots = new Dictionary<string, object>();

            internal T Get<T>(string slot, Func<T> solve)
            {
                // A cached null counts as a result, so a failed bridge is not solved again.
                // Reading a slot as a different type throws an InvalidCastException.
                if (_slots.TryGetValue(slot, out var v)) return (T)v;
                var r = solve();
                _slots[slot] = r;
                return r;
            }
        }
    }
}
