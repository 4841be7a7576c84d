/*
 * Turns a solved fill into a SOLIDWORKS sheet body, then measures it and decides whether it
 * passes. Build solves the loop, or reuses a given solution. It then takes one of three routes:
 * regions between creases, sewn pieces, or one face. A ring face is cut into two halves. Any other
 * single face is either left untrimmed or trimmed through a ladder of curve sets and tolerances.
 * When SOLIDWORKS refuses a result or finds faults in it, Build falls back in turn to the usual
 * build, to several pieces, or to one face. Measure, MeasureConstraints and Passes fill and judge
 * the Output, and VerdictOf and Report read it afterwards.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Runtime.InteropServices;
using System.Globalization;
using System.Diagnostics;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// All state is static: _kernelSaid and MissForTestM are shared by every build in the process,
    /// and ProgressScope swaps the solver's shared progress hook.
    /// </summary>
    internal static class AfsBuilder
    {
        // The kernel's kind is said once, to the log (whether the factoring uses vectors).
        private static bool _kernelSaid;

        /// <summary>
        /// When above zero, BuildOne raises the first non-free side's gap to at least this value
        /// and fails the build, so the failure paths can be exercised.
        /// </summary>
        internal static double MissForTestM; // the build pretends the surface missed the boundary by this much (quality tests only)

        // The largest gap a surface may miss its boundary by and still be trimmed to it; anything bigger is refused.
        internal const double NoTrimBeyondM = 0.001; // one millimetre

        // SOLIDWORKS' trim tolerances, tightest first; each covers a gap of about three times its size.
        private static readonly double[] TrimLadder = { 0.000001, 0.00001, 0.00005, 0.0001 };

        // The sewing option passed to CreateBodiesFromSheets2.
        private const int SewOption = 1;

        // Runs the work with a SOLIDWORKS progress bar with a Cancel button that goes with the engine's phases.
        internal static T WithProgress<T>(SldWorks app, string title, Func<T> work)
        {
            // The scope is disposed even when work throws, so the solver's previous progress hook
            // is always restored.
            using (BeginProgress(app, title, true))
                return work();
        }

        /// <summary>
        /// The caller owns the returned scope; disposing it restores the progress hook that was set
        /// before and closes the bar.
        /// </summary>
        internal static IDisposable BeginProgress(SldWorks app, string title, bool cancellable)
        {
            return new ProgressScope(app, title, cancellable);
        }

        // Hands the engine's phases to the bar, and the bar's Cancel to the engine, for as long as the scope lasts.
        private sealed class ProgressScope : IDisposable
        {
            /// <summary>
            /// _before holds the solver's previous hook, so nested scopes unwind in order; _n
            /// counts the reports to move the bar.
            /// </summary>
            private readonly SwProgress _bar; private readonly AfsProgress _before; private int _n;
            public ProgressScope(SldWorks app, string title, bool cancellable)
            {
                _bar = new SwProgress(app, title, cancellable);
                var p = new AfsProgress();
                // The bar position cycles through 1 to 9 of 10 and never fills, since the phases
                // have no known count. Cancel is read on each report and passed on through
                // p.Cancelled, so it only takes effect when the engine next reports a phase.
                p.Report = phase => { _bar.Report(phase, (_n++) % 9 + 1, 10); if (cancellable && _bar.Token.IsCancellationRequested) p.Cancelled = true; };
                _before = AfsSolver.Progress; AfsSolver.Progress = p;
            }
            public void Dispose() { AfsSolver.Progress = _before; _bar.Dispose(); }
        }

        // The engine's options, seeded from what surrounds the loop.
        internal static AfsOptions OptionsOf(AfsSettings s, AfsBoundary.Loop loop)
        {
            // Starts from the engine's options for these settings; only the seed taken from the
            // loop's surroundings is added here.
            var o = AfsEngine.OptionsOf(s);
            o.SeedAt = AfsBoundary.Surrounding(loop, s.ShapeFrom);
            return o;
        }

        /// <summary>
        /// One row of quality figures: gap in metres, angle in degrees, curvature difference in
        /// percent, and the number of samples it was taken over.
        /// </summary>
        public sealed class Measured
        {
            public string Name; public double GapMaxM; public double AngleMaxDeg; public double CurvatureMaxPct; public int Points;
        }

        /// <summary>
        /// The result of one Build. Body is null when nothing could be built, and Error then says
        /// why; Measures holds one entry per span, in span order.
        /// </summary>
        public sealed class Output
        {
            public Body2 Body;
            public string Error;
            public double SolveSeconds, SheetSeconds, MeasureSeconds;
            public bool Passed;
            public AfsBuild Build;
            public bool TookPieces { get { return Build != null && Build.TookPieces; } }

            // How many faces: the body's, or the build's while there is no body.
            public int Faces { get { return Body != null ? (Body.GetFaces() as object[])?.Length ?? 0 : Build?.Faces ?? 0; } }
            /// <summary>
            /// The solved grid as text, for example "3 regions", "4 × 8 × 8" for four pieces of 8 ×
            /// 8 control points, or "12 × 9" for one face's U × V control points.
            /// </summary>
            public string Grid
            {
                get
                {
                    if (Build == null) return "";
                    if (Build.Regions != null) return $"{Build.Regions.Count} regions";
                    if (TookPieces) return $"{Build.Pieces.Patches.Count} × {Build.Pieces.N} × {Build.Pieces.N}";
                    return Build.One != null ? $"{Build.One.NU} × {Build.One.NV}" : "";
                }
            }

            public List<Measured> Measures = new List<Measured>();
            public List<Measured> ConstraintMeasures = new List<Measured>();
            public string Trim = "";
            public int BodyFaults = -1; // the built body's fault count in SOLIDWORKS' check; -1 until checked
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// solved skips the solve and builds from a finished solution; onlyN, boost and way are
        /// passed through to AfsEngine.Solve unchanged. The return is never null: failures come
        /// back as an Output with Error set.
        /// </summary>
        public static Output Build(Modeler modeler, AfsBoundary.Loop loop, AfsSettings s, IList<AfsConstraint> constraints, AfsBuild solved = null, int onlyN = 0, double boost = 1, string way = null)
        {
            var total = Stopwatch.StartNew();
            var o = OptionsOf(s, loop);
            var output = new Output();
            // The kernel's kind is said once, to the log: the factoring uses vectors, or names why not.
            if (!_kernelSaid)
            {
                _kernelSaid = true;
                try { Log.Info("Advanced Surface", AfsKernel.Vectors ? "the factoring uses vector instructions" : "the factoring uses the plain code: " + AfsKernel.Why); } catch (Exception) { }
            }
            // The name callback gives a segment's label for indices the loop has segments for, and
            // the span's name beyond them.
            output.Build = solved ?? AfsEngine.Solve(loop.Spans, o, constraints, s.ShapeFrom, i => i < loop.Segments.Count ? loop.Segments[i].Label : loop.Spans[i].Name, onlyN, boost, way);
            // The fault count of a built body in SOLIDWORKS' check; 0 when there is no body or the check cannot be read.
            int FaultsOf(Body2 body) { try { return body?.Check3?.Count ?? 0; } catch (COMException) { return 0; } }
            // SolveSeconds covers the option set-up and the solve; total is restarted below for
            // the SOLIDWORKS part.
            output.SolveSeconds = total.Elapsed.TotalSeconds;
            output.Notes.AddRange(loop.Notes);
            output.Notes.AddRange(output.Build.Notes);

            // A solve error ends the build before any SOLIDWORKS call; the notes gathered so far
            // stay on the output.
            if (output.Build.Error != null) { output.Error = output.Build.Error; return output; }
            if (modeler == null) return output; // compile-level tests without SOLIDWORKS stop here

            // From here on every path leaves either Body set or Error set, and the error paths
            // further down depend on that.
            total.Restart();
            if (output.Build.Regions != null)
                // Creases: each region is its own surface, and the regions are sewn into one body.
                BuildRegions(modeler, loop, output.Build, o, output);
            else if (output.TookPieces)
            {
                BuildPieces(modeler, output.Build.Pieces, output);
                // The judge's pieces refused in SOLIDWORKS: the released way's pieces are built instead.
                if (output.Body == null && output.Build.UsualPieces != null)
                {
                    // The first error is kept only for the trace; Error and the measures are
                    // cleared so the second BuildPieces starts from an empty output.
                    string judgeError = output.Error;
                    output.Error = null; output.Measures.Clear(); output.ConstraintMeasures.Clear();
                    output.Build.Pieces = output.Build.UsualPieces; output.Build.Taken = output.Build.UsualPieces;
                    // The released way's pieces pass only when their own check passed and none of
                    // them folded.
                    output.Build.Passed = output.Build.UsualPieces.Passed && output.Build.UsualPieces.FoldedPieces == 0;
                    output.Notes.RemoveAll(AfsEngine.IsJudgeNote);
                    output.Build.Trace.Add("(the judge's faces: refused in SOLIDWORKS (" + judgeError + ") - the released way's faces are built)");
                    BuildPieces(modeler, output.Build.Pieces, output);
                }
                // Cleared so that a later build from this same solution does not fall back again.
                output.Build.UsualPieces = null;
                // No pieces could be built: one face instead.
                if (output.Body == null)
                {
                    string piecesError = output.Error;
                    // A copy, so turning Flow off for the single face leaves the options the rest
                    // of this build uses unchanged.
                    var oneOptions = o.Copy();
                    oneOptions.Flow = false;
                    // The face the engine already solved is reused when it exists; otherwise one
                    // is solved here, passing the constraints only when there are any.
                    var one = output.Build.One ?? AfsSolver.Solve(loop.Spans, oneOptions, output.Build.Constraints.Count > 0 ? output.Build.Constraints : null);
                    output.Error = null; output.Measures.Clear(); output.ConstraintMeasures.Clear();
                    // Build.Taken and Build.Passed are moved over to the single face, so later
                    // readers of Build describe what was actually built.
                    output.Build.One = one; output.Build.Taken = one; output.Build.Passed = one.Passed; output.Build.Pieces = null;
                    output.Notes.Add("Built as one face: " + piecesError);
                    BuildOne(modeler, loop, one, output.Build.Constraints, o, output);
                }
            }
            else
            {
                BuildOne(modeler, loop, output.Build.One, output.Build.Constraints, o, output);
                // The judge's face refused at the trim or faulty in SOLIDWORKS' check: the usual build's face is tried, and kept only when it is clean.
                if (output.Build.Usual != null)
                {
                    // A body with faults counts as a failure here just like a refused trim, so
                    // both trigger the retry with the usual build's face.
                    if (output.Body == null || FaultsOf(output.Body) > 0)
                    {
                        string why = output.Body == null ? "refused at the trim" : "a fault in the body check";
                        // Snapshots of the judge's result, so it can be put back when the usual
                        // face does no better; the measure lists are copied because BuildOne
                        // refills the same lists.
                        var judgeBody = output.Body; string judgeError = output.Error; string judgeTrim = output.Trim; var judgeOne = output.Build.One;
                        bool judgeBuildPassed = output.Build.Passed; bool judgePassed = output.Passed;
                        var judgeMeasures = output.Measures.ToList(); var judgeCons = output.ConstraintMeasures.ToList();
                        output.Body = null; output.Error = null; output.Measures.Clear(); output.ConstraintMeasures.Clear();
                        BuildOne(modeler, loop, output.Build.Usual, output.Build.Constraints, o, output);
                        // The usual face replaces the judge's only when it was built and has no
                        // faults; otherwise the judge's body is kept, faulty or not.
                        if (output.Body != null && FaultsOf(output.Body) == 0)
                        {
                            output.Build.One = output.Build.Usual; output.Build.Taken = output.Build.Usual; output.Build.Passed = output.Build.Usual.Passed;
                            output.Notes.RemoveAll(AfsEngine.IsJudgeNote);
                            output.Build.Trace.Add("(the judge's face: " + why + " in SOLIDWORKS - the usual build's face is built)");
                        }
                        else
                        {
                            // Everything is restored as it was after the judge's build, including
                            // Trim and Passed, so the output reads as if the retry never happened.
                            output.Body = judgeBody; output.Error = judgeError; output.Trim = judgeTrim; output.Passed = judgePassed;
                            output.Measures.Clear(); output.Measures.AddRange(judgeMeasures); output.ConstraintMeasures.Clear(); output.ConstraintMeasures.AddRange(judgeCons);
                            output.Build.One = judgeOne; output.Build.Taken = judgeOne; output.Build.Passed = judgeBuildPassed;
                            output.Build.Trace.Add("(the judge's face: " + why + " in SOLIDWORKS, and the usual build's face no better)");
                        }
                    }
                    // Cleared so the retry runs at most once per solution.
                    output.Build.Usual = null;
                }
                // The one face can fail SOLIDWORKS' own check without being refused at the trim: several faces are tried instead.
                if (output.Build.RouteAllowsPieces || o.OneFace)
                {
                    // A COMException while reading the check counts as zero faults, so the
                    // one-face body is kept.
                    int faults = 0; try { faults = output.Body?.Check3?.Count ?? 0; } catch (COMException) { }
                    if (faults > 0)
                    {
                        // The faulty body and its measures are kept so they can be put back if the
                        // pieces cannot be built.
                        var oneBody = output.Body; var oneMeasures = output.Measures.ToList(); var oneCons = output.ConstraintMeasures.ToList();
                        // The pieces are solved here from scratch; a result that was refused or
                        // has folded pieces is not even tried in SOLIDWORKS.
                        var test = AfsNet.Solve(loop.Spans, o, output.Build.Constraints.Count > 0 ? output.Build.Constraints : null, s.ShapeFrom != AfsShapeFrom.Round, 0, 1, null);
                        bool done = false;
                        if (test.Refused == null && test.FoldedPieces == 0)
                        {
                            output.Body = null; output.Error = null; output.Measures.Clear(); output.ConstraintMeasures.Clear();
                            BuildPieces(modeler, test, output);
                            // The pieces replace the faulty face only when BuildPieces produced a
                            // body; BuildPieces itself already rejects a sewn body that has
                            // faults.
                            if (output.Body != null) { output.Build.Pieces = test; output.Build.Taken = test; output.Build.Passed = test.Passed; output.Notes.RemoveAll(AfsEngine.IsJudgeNote); output.Notes.Add($"One face had {faults} fault(s) in SOLIDWORKS' check: built as {test.Patches.Count} faces ({test.Layout})."); done = true; }
                        }
                        if (!done)
                        {
                            // The faulty single face stays as the result, and the note records the
                            // fault count.
                            output.Body = oneBody; output.Error = null; output.Measures.Clear(); output.Measures.AddRange(oneMeasures); output.ConstraintMeasures.Clear(); output.ConstraintMeasures.AddRange(oneCons);
                            output.Notes.Add($"The face has {faults} fault(s) in SOLIDWORKS' check (several faces could not be built instead).");
                        }
                    }
                }
                // Only reached when the one face left no body and no pieces were tried yet; the
                // net is solved with its default arguments.
                if (output.Body == null && output.Build.Pieces == null && output.Build.RouteAllowsPieces)
                {
                    var net = AfsNet.Solve(loop.Spans, o, output.Build.Constraints.Count > 0 ? output.Build.Constraints : null, s.ShapeFrom != AfsShapeFrom.Round);
                    if (net.Refused == null && net.FoldedPieces == 0)
                    {
                        string oneError = output.Error;
                        output.Error = null; output.Measures.Clear(); output.ConstraintMeasures.Clear();
                        output.Build.Pieces = net; output.Build.Taken = net; output.Build.Passed = net.Passed;
                        output.Notes.RemoveAll(AfsEngine.IsJudgeNote);
                        output.Notes.Add($"SOLIDWORKS refused to trim one face ({oneError}): built as {net.Patches.Count} faces ({net.Layout}).");
                        BuildPieces(modeler, net, output);
                    }
                }
            }
            // Measuring time is taken out, so SheetSeconds counts only making, trimming and sewing
            // sheets.
            output.SheetSeconds = total.Elapsed.TotalSeconds - output.MeasureSeconds;
            if (output.Body == null && output.Error != null && output.Build != null)
                Log.Info("Advanced Surface", $"no surface: solve {output.SolveSeconds:0.0} s [{string.Join(", ", output.Build.Times.Select(kv => $"{kv.Key} {kv.Value:0.0}"))}], " +
                    $"sheets {total.Elapsed.TotalSeconds:0.0} s; route {output.Build.RouteWhy}; {output.Build.Faces} face(s) solved; notes: {string.Join(" ", output.Notes)}");
            // A side that folds back over its face under Tangent or Curvature is named in the error, with what to do about it.
            if (output.Body == null && output.Error != null && output.Build != null)
            {
                // The fold figures come from whichever solution was taken last: the pieces or the
                // single face.
                var folds = output.Build.TookPieces ? output.Build.Pieces?.Quality : output.Build.One?.Quality;
                // Only segments that have both a fold figure and a segment are looked at, and only
                // those that are not free and held at G1 or G2; labels are deduplicated so a label
                // appears once.
                var folded = folds == null ? new List<string>() : Enumerable.Range(0, Math.Min(folds.Count, loop.Segments.Count))
                    .Where(i => folds[i].FoldedBack > 0 && !loop.Segments[i].Free && (folds[i].Continuity == AfsContinuity.G1 || folds[i].Continuity == AfsContinuity.G2))
                    .Select(i => loop.Segments[i].Label).Distinct().ToList();
                if (folded.Count > 0)
                    output.Error += "\n" + string.Join(", ", folded) + ": the fill folds back over " + (folded.Count == 1 ? "its face" : "their faces")
                        + " there (the face stands too steeply to the opening for Tangent / Curvature). Set " + (folded.Count == 1 ? "it" : "them")
                        + " to Contact, or press Auto continuity.";
            }
            return output;
        }

        // Every region as its own surface (pieces, or one face trimmed to the region's part of the boundary), the regions' measures
        // folded into the sides they lie on, and the regions sewn into one body.
        private static void BuildRegions(Modeler modeler, AfsBoundary.Loop loop, AfsBuild build, AfsOptions o, Output output)
        {
            // The region bodies stay unsewn until every region has been built.
            var bodies = new List<Body2>();
            // One measure per side: the worst over the regions that share it.
            var measures = loop.Spans.Select(sp => new Measured { Name = sp.Name, Points = sp.Samples.Count }).ToList();
            int r = 0;
            foreach (var (region, reg) in build.Regions)
            {
                r++;
                var ro = new Output { Build = reg };
                // Each region writes into its own Output, so its errors and measures do not mix
                // with the whole build's.
                if (reg.TookPieces) BuildPieces(modeler, reg.Pieces, ro);
                else
                {
                    // A loop just for this region. A free side carries no item, because trims
                    // follow free sides along the surface. A side the region takes whole keeps the
                    // model's item. Any part of a side, or a crease, becomes a point path in
                    // millimetres built from the region's samples.
                    var rloop = new AfsBoundary.Loop();
                    for (int k = 0; k < region.Spans.Count; k++)
                    {
                        var piece = region.Pieces[k];
                        var seg = piece.Span >= 0 ? loop.Segments[piece.Span] : null;
                        rloop.Segments.Add(new AfsBoundary.Segment {
                            Item = seg != null && seg.Free ? null : (seg != null && piece.Whole ? seg.Item : new PathBodies.Item { Piece = new PathPiece { Points = region.Spans[k].Samples.Select(x => x.Point * 1000).ToArray(), Item = k } }),
                            Reference = seg != null ? seg.Reference : null, Span = region.Spans[k] });
                    }
                    // Regions are trimmed without constraints, so constraints are not measured for
                    // them.
                    BuildOne(modeler, rloop, reg.One, new List<AfsConstraint>(), o, ro);
                }
                // The first region that fails stops the whole build; r counts from 1, so the
                // message reads, for example, "Region 2 of 3".
                if (ro.Body == null) { output.Error = $"Region {r} of {build.Regions.Count} (between the creases): {ro.Error}"; return; }
                bodies.Add(ro.Body);
                foreach (var n in ro.Notes) if (!output.Notes.Contains(n)) output.Notes.Add(n);
                for (int k = 0; k < region.Spans.Count && k < ro.Measures.Count; k++)
                {
                    // A region piece with a negative side index lies along a crease and has no
                    // side to report to.
                    int s = region.Pieces[k].Span; if (s < 0) continue;
                    var rm = ro.Measures[k]; var m = measures[s]; m.GapMaxM = Math.Max(m.GapMaxM, rm.GapMaxM); m.AngleMaxDeg = Math.Max(m.AngleMaxDeg, rm.AngleMaxDeg); m.CurvatureMaxPct = Math.Max(m.CurvatureMaxPct, rm.CurvatureMaxPct);
                }
            }
            output.Measures = measures;
            string sheetError = FaultySheet(bodies);
            if (sheetError != null) { output.Error = "Between the creases: " + sheetError; return; }
            int err = 0;
            List<Body2> sewnBodies = null;
            foreach (var g in TrimLadder)
            {
                // Copies: the call takes the bodies for its own use, and a refused rung must leave them for the next.
                var copies = bodies.Select(b => ((IBody2)b).Copy2(false) as Body2).ToArray();
                // err keeps the code of the last rung tried, and that code is the one the error
                // message below shows.
                sewnBodies = (modeler.CreateBodiesFromSheets2(copies, SewOption, g, ref err) as object[])?.Cast<Body2>().ToList();
                // Only a single sewn body is accepted; two or more bodies mean the regions did not
                // all join, and the next, wider rung is tried.
                if (sewnBodies?.Count == 1) break;
            }
            if (sewnBodies == null || sewnBodies.Count != 1) { output.Error = $"SOLIDWORKS could not sew the {bodies.Count} regions between the creases ({sewnBodies?.Count ?? 0} bodies, error {err})."; return; }
            output.Body = sewnBodies[0];
            try { output.BodyFaults = output.Body.Check3?.Count ?? 0; } catch (COMException) { }
            // A sewn body with faults is dropped, so Body stays null whenever Error is set.
            if (output.BodyFaults > 0) { output.Error = $"The regions sewn have {output.BodyFaults} fault(s) (SOLIDWORKS' check) — not built."; output.Body = null; return; }
            output.Trim = $"{build.Regions.Count} regions between the creases, sewn";
            // Passed is judged on the worst-per-side measures; the regions' own Passed values are
            // not used.
            output.Passed = output.Measures.Zip(loop.Spans, (m, sp) => Passes(m, sp, o)).All(x => x);
        }

        // The first sheet with faults in SOLIDWORKS' check, named; null when every sheet is clean.
        private static string FaultySheet(IList<Body2> sheets)
        {
            for (int i = 0; i < sheets.Count; i++)
            {
                int faults = 0; try { faults = sheets[i].Check3?.Count ?? 0; } catch (COMException) { }
                if (faults > 0) return $"piece {i + 1} of {sheets.Count} has {faults} fault(s) (SOLIDWORKS' check) — not sewn.";
            }
            return null;
        }

        // The pieces as faces: one untrimmed sheet per piece, the sheets sewn into one body, and the measures taken from the engine's own quality.
        private static void BuildPieces(Modeler modeler, AfsNetResult net, Output output)
        {
            // Notes are merged without duplicates, because BuildPieces can run more than once on
            // the same output.
            foreach (var n in net.Notes) if (!output.Notes.Contains(n)) output.Notes.Add(n);
            // Measures come from the engine's own quality figures, not from the built body, so the
            // pieces are never measured in SOLIDWORKS.
            output.Measures = net.Quality.Select(q => new Measured { Name = q.Name, GapMaxM = q.GapMaxM, AngleMaxDeg = q.AngleMaxDeg, CurvatureMaxPct = q.CurvatureMaxPct, Points = q.Points }).ToList();
            output.Trim = net.Patches.Count == 1 ? "one piece, untrimmed" : $"{net.Patches.Count} pieces ({net.Layout}), untrimmed";
            var bodies = new List<Body2>();
            foreach (var cp in net.ControlPoints)
            {
                // Each piece uses the full parameter box [0, 1] × [0, 1] and the net's shared
                // knots in both directions.
                var pieceBody = modeler.CreateSheetFromSurface(CreateSurface(modeler, cp, net.Knots, net.Knots), new double[] { 0, 1, 0, 1 }) as Body2;
                if (pieceBody == null) { output.Error = $"SOLIDWORKS could not make a sheet of piece {net.ControlPoints.IndexOf(cp) + 1} of {net.ControlPoints.Count}."; return; }
                bodies.Add(pieceBody);
            }
            // A single piece needs no sewing and no per-sheet check before it; the body check
            // below still applies.
            if (bodies.Count == 1) output.Body = bodies[0];
            else
            {
                string sheetError = FaultySheet(bodies);
                if (sheetError != null) { output.Error = sheetError; return; }
                int err = 0;
                List<Body2> sewned = null;
                // The same copy-and-retry scheme as the regions, but starting at 10 µm rather than
                // at the ladder's tightest rung.
                foreach (var g in new[] { 0.00001, 0.00005, 0.0001 })
                {
                    var copies = bodies.Select(b => ((IBody2)b).Copy2(false) as Body2).ToArray();
                    sewned = (modeler.CreateBodiesFromSheets2(copies, SewOption, g, ref err) as object[])?.Cast<Body2>().ToList();
                    if (sewned?.Count == 1) break;
                }
                if (sewned == null || sewned.Count != 1) { output.Error = $"SOLIDWORKS could not sew the {bodies.Count} pieces ({sewned?.Count ?? 0} bodies, error {err})."; return; }
                output.Body = sewned[0];
            }
            try { output.BodyFaults = output.Body.Check3?.Count ?? 0; } catch (COMException) { }
            if (output.BodyFaults > 0) { output.Error = $"The pieces sewn have {output.BodyFaults} fault(s) (SOLIDWORKS' check) — not built."; output.Body = null; return; }
            // Passed is the engine's verdict on the pieces; no SOLIDWORKS measure is taken here.
            output.Passed = net.Passed;
        }

        private static void BuildOne(Modeler modeler, AfsBoundary.Loop loop, AfsResult core, IList<AfsConstraint> constraints, AfsOptions o, Output output)
        {
            // The measure stopwatch is restarted before measuring, so the time spent building
            // sheets is not counted in MeasureSeconds.
            foreach (var w in core.Warnings) if (!output.Notes.Contains(w)) output.Notes.Add(w); var measure = Stopwatch.StartNew();
            if (core.Periodic)
            {
                // A ring: the surface is cut into two halves along U, each made an untrimmed sheet, and the halves sewn into one body.
                var halves = new List<Body2>();
                // The two halves split U at its middle and each spans the whole of V.
                foreach (var (from, to) in new[] { (0.0, 0.5), (0.5, 1.0) })
                {
                    // The control points and knots are cut to the half's parameter box; the
                    // resulting sheet is again made over [0, 1] × [0, 1].
                    BsplineCut.Cut(core.ControlPoints, core.KnotsU, core.KnotsV, 5, from, to, 0, 1, out var hcp, out var hus, out var hvs);
                    var half = modeler.CreateSheetFromSurface(CreateSurface(modeler, hcp, hus, hvs), new double[] { 0, 1, 0, 1 }) as Body2;
                    if (half != null) halves.Add(half);
                }
                // The faults are checked only when both halves exist; a missing half falls through
                // to the sewing error below.
                if (halves.Count == 2) { string faulty = FaultySheet(halves); if (faulty != null) { output.Error = "The ring's surface: " + faulty; return; } }
                int err = 0;
                // A single sewing try at 10 µm; the halves are passed directly, not copied, since
                // there is no second try.
                var sewned = halves.Count == 2 ? (modeler.CreateBodiesFromSheets2(halves.ToArray(), SewOption, 0.00001, ref err) as object[])?.Cast<Body2>().ToList() : null;
                if (sewned?.Count == 1)
                { output.Body = sewned[0]; output.Trim = "ring: two untrimmed halves"; }
                else { output.Error = $"SOLIDWORKS could not make the ring's surface ({halves.Count} of 2 halves, {sewned?.Count ?? 0} sewn bodies, error {err})."; return; }
            }
            else
            {
            // Two braces start a block: body is null here and stays null unless the untrimmed
            // sheet or a trim succeeds.
            Body2 body = null;
            // Four-sided: the surface's own four edges are the boundary, so the sheet is made untrimmed; what the sheet method cannot make falls through to the trim.
            if (core.Untrimmed)
            {
                // Only an untrimmed sheet that SOLIDWORKS actually made is kept; otherwise body
                // stays null and the trim path below runs.
                body = modeler.CreateSheetFromSurface(CreateSurface(modeler, core.ControlPoints, core.KnotsU, core.KnotsV), new double[] { 0, 1, 0, 1 }) as Body2;
                if (body != null)
                {
                    output.Body = body;
                    output.Trim = "untrimmed (four-sided)";
                }
            }
            if (body == null)
            {
            // The surface is cut down to the loop's own parameter box, with a margin of 0.03, before it is trimmed.
            var sideCP = core.ControlPoints; var sideKU = core.KnotsU; var sideKV = core.KnotsV;
            if (core.LoopUv != null && core.LoopUv.Count > 2)
            {
                // For example, loop points with U between 0.1 and 0.9 give u0 = 0.07 and u1 =
                // 0.93; the bounds are clamped to [0, 1].
                double u0 = Math.Max(0, core.LoopUv.Min(p => p.X) - 0.03), u1 = Math.Min(1, core.LoopUv.Max(p => p.X) + 0.03);
                double v0 = Math.Max(0, core.LoopUv.Min(p => p.Y) - 0.03), v1 = Math.Min(1, core.LoopUv.Max(p => p.Y) + 0.03);
                BsplineCut.Cut(core.ControlPoints, core.KnotsU, core.KnotsV, 5, u0, u1, v0, v1, out sideCP, out sideKU, out sideKV);
            }
            // A surface that misses its boundary by more than a millimetre is refused with no trim at all.
            double gap = LargestGap(core);
            if (gap > NoTrimBeyondM)
            {
                output.Error = "The surface could not be solved for this boundary (it misses its edges by " + Far(gap) + ").";
                return;
            }
            var attempts = new List<string>();
            // A side that folds back over its face under Tangent or Curvature makes SOLIDWORKS refuse the trim whatever the tolerance: only one attempt is made.
            bool allFolded = core.Quality.Any(q => q.FoldedBack > 0 && (q.Continuity == AfsContinuity.G1 || q.Continuity == AfsContinuity.G2));
            // Counts the attempts made while allFolded is set. The first attempt leaves it at 1;
            // the next check then breaks and raises it to 2, and the outer test then stops the
            // curve sets too.
            int shortTrims = 0;
            // Curve sets are made lazily, so a set after the first is only built when every
            // tolerance failed with the sets before it.
            foreach (var (how, boundary) in TrimCurves(modeler, loop, core.Surface))
            {
            foreach (var toleranceM in TrimTolerances(gap))
            {
                if (allFolded && shortTrims++ >= 1) break;
                // A new surface is made from the cut control points for every attempt.
                var surface = CreateSurface(modeler, sideCP, sideKU, sideKV);
                // a curve SOLIDWORKS could not make leaves no trim to try
                if (boundary.All(c => c != null))
                    body = (surface?.CreateTrimmedSheet5(boundary, false, toleranceM)) as Body2;
                else body = null;
                if (body != null)
                {
                    output.Body = body;
                    // For example "own curves, 50 µm".
                    output.Trim = $"{how}, {toleranceM * 1e6:0} µm";
                    break;
                }
                attempts.Add($"{how} at {toleranceM * 1e6:0} µm");
            }
            // A success ends the curve sets too; with folding, the second check has already raised
            // shortTrims past 1.
            if (body != null || (allFolded && shortTrims > 1)) break;
            }
            if (output.Body == null)
            {
                // Every trim refused: the attempts go to the log, the error says how far off the surface is.
                Log.Info("Advanced Surface", $"every trim refused ({Far(gap)} off{(allFolded ? ", the face folds: one try" : "")}): " + string.Join("; ", attempts));
                output.Error = "SOLIDWORKS refused to trim the surface to the boundary (" + Far(gap) + " off).";
                return;
            }
            }
            }
            measure.Restart();
            // The measures are taken from the body's own faces, whichever of the ring, untrimmed
            // or trimmed paths made it.
            Measure(output, loop, core, o);
            // The constraints' measures, from the surface the build keeps.
            MeasureConstraints(output, core, constraints);
            output.MeasureSeconds = measure.Elapsed.TotalSeconds;
            // Zip pairs measures with spans by index, so Measures must hold one entry per span in
            // span order, as Measure adds them.
            output.Passed = output.Measures.Zip(loop.Spans, (m, s) => Passes(m, s, o)).All(x => x)
                && output.ConstraintMeasures.All(m => m.GapMaxM <= o.GapTargetM); // a constraint the face misses fails the build
            // Quality test only: pretend the surface missed the boundary by this much at the first side.
            if (MissForTestM > 0 && output.Measures.Count > 0 && !loop.Segments[0].Free) { output.Measures[0].GapMaxM = Math.Max(output.Measures[0].GapMaxM, MissForTestM); output.Passed = false; }
        }

        // The build's verdict, with the sides and constraints that missed their targets.
        internal sealed class Verdict { public bool Passed; public double GapMaxM; public List<string> Missed = new List<string>(); public List<int> MissedSegments = new List<int>(); }

        /// <summary>
        /// Free segments are skipped. Both the gap and the miss list cover only the sides that are
        /// held. Passed is copied from the build, not judged again here.
        /// </summary>
        internal static Verdict VerdictOf(Output output, AfsBoundary.Loop loop, AfsOptions o)
        {
            var v = new Verdict { Passed = output.Passed };
            for (int i = 0; i < output.Measures.Count && i < loop.Segments.Count; i++)
            {
                if (loop.Segments[i].Free) continue;
                var m = output.Measures[i]; var s = loop.Segments[i].Span; v.GapMaxM = Math.Max(v.GapMaxM, m.GapMaxM);
                if (!Passes(m, s, o)) v.MissedSegments.Add(i);
                // The miss text shows the gap in µm and the angle, and adds the curvature only for
                // a side held at G2.
                if (!Passes(m, s, o)) v.Missed.Add($"{loop.Segments[i].Label}: gap {m.GapMaxM * 1e6:0.###} µm, {m.AngleMaxDeg:0.###}°" + (s.Applied == AfsContinuity.G2 ? $", {m.CurvatureMaxPct:0.#} %" : ""));
            }
            // Constraints are judged against the general gap target, whatever the sides'
            // references are.
            foreach (var cm in output.ConstraintMeasures.Where(cm => cm.GapMaxM > o.GapTargetM))
                v.Missed.Add($"{cm.Name}: gap {cm.GapMaxM * 1e6:0.###} µm");
            return v;
        }

        /// <summary>
        /// A side passes when its gap, its angle and its curvature each meet their targets. Contact
        /// skips the angle, and only G2 checks curvature; Guide and Mirror references swap in their
        /// own targets.
        /// </summary>
        internal static bool Passes(Measured m, AfsSpan s, AfsOptions o)
        {
            if (s.Applied == AfsContinuity.Free) return true;
            var gapT = s.Reference == AfsReference.Guide ? o.GuideGapTargetM : o.GapTargetM;
            var angleT = s.Reference == AfsReference.Mirror ? o.MirrorTargetDeg : s.Reference == AfsReference.Guide ? o.GuideTargetDeg : o.AngleTargetDeg;
            return m.GapMaxM <= gapT
                && (s.Applied == AfsContinuity.G0 || m.AngleMaxDeg <= angleT)
                && (s.Applied != AfsContinuity.G2 || m.CurvatureMaxPct <= o.CurvatureTargetPct);
        }

        /// <summary>
        /// For example, a 20 µm gap keeps the 10, 50 and 100 µm rungs, since 3 × 1 µm is short of
        /// it. A 0.5 mm gap is beyond every rung and gets only the 100 µm one.
        /// </summary>
        private static double[] TrimTolerances(double gap)
        {
            // SOLIDWORKS' tolerance covers a gap of about three times its size: only the rungs that cover the gap are tried, else the widest.
            var rungs = TrimLadder.Where(t => 3 * t >= gap).ToArray();
            return rungs.Length > 0 ? rungs : new[] { TrimLadder[TrimLadder.Length - 1] };
        }

        // "µm" up to a millimetre, "mm" from there on; past a metre there are no figures.
        internal static string Far(double gapM) => double.IsNaN(gapM) || gapM > 1 ? "more than a metre" : gapM >= NoTrimBeyondM ? $"up to {gapM * 1000:0.#} mm" : $"up to {gapM * 1e6:0.#} µm";

        // The largest boundary miss: the worst gap over the sides that are not free, and over the corners' zones.
        private static double LargestGap(AfsResult r) => Math.Max(r.Quality.Where(q => q.Continuity != AfsContinuity.Free).Select(q => q.GapMaxM).DefaultIfEmpty(0).Max(),
            r.Corners.Select(c => c.ZoneGapM).DefaultIfEmpty(0).Max());

        // Each candidate boundary for SOLIDWORKS' trim, in the order they are tried:
        // 1. every segment by its own curve — free sides along the surface, edges as the model's curves, the rest through their points
        // 2. every segment through its points
        // 3. one closed curve running the whole loop, held within 1 µm of every corner (only when the loop is the outer one)
        private static IEnumerable<(string, Curve[])> TrimCurves(Modeler modeler, AfsBoundary.Loop loop, NurbsSurface surface)
        {
            // A non-free segment with a model edge uses that edge's trimmed curve; otherwise the
            // curve runs through the item's points, which are in millimetres.
            yield return ("own curves", loop.Segments.Select(s => s.Free ? Through(modeler, AlongSurface(s.Span, surface)) : s.Item.Edge != null ? EdgeCurve(s.Item.Edge) : Through(modeler, s.Item.Piece.Points)).ToArray());
            yield return ("curves through points", loop.Segments.Select(s => Through(modeler, s.Free ? AlongSurface(s.Span, surface) : s.Item.Piece.Points)).ToArray());
            // The closed curve is built only when every span belongs to loop 0; when it cannot be
            // made, no third set is yielded.
            if (loop.Spans.All(s => s.Loop == 0) && OneClosedCurve(modeler, loop, surface) is Curve whole)
                yield return ("one closed curve, the corners within 1 µm", new Curve[] { whole });
        }

        // One curve around the whole loop, in loop order: the segments share their meeting points, and near each end of a segment
        // extra points are added at distances doubling from 1 µm, so the curve holds close to every corner.
        private static Curve OneClosedCurve(Modeler modeler, AfsBoundary.Loop loop, NurbsSurface surface)
        {
            // Multiplying by this 0.001 turns the millimetre points from AlongSurface back into
            // metres, matching the sample points used for the held sides.
            var cornerGap = NoTrimBeyondM;
            var outline = new List<Vec3>();
            foreach (var seg in loop.Segments)
            {
                // A segment with fewer than two points gives no closed curve at all.
                var original = seg.Free ? AlongSurface(seg.Span, surface).Select(q => q * cornerGap).ToArray() : seg.Span.Samples.Select(x => x.Point).ToArray();
                if (original.Length < 2) return null;
                if (outline.Count > 0) original[0] = outline[outline.Count - 1]; // two segments meet here: their curves share this point
                // the segment's own points, with points closing in on both ends
                var points = new List<Vec3> { original[0] };
                // pitch and pitchEnd are the lengths of the first and last spacings of the
                // segment.
                double pitch = (original[1] - original[0]).Length, pitchEnd = (original[original.Length - 1] - original[original.Length - 2]).Length, step;
                // Steps run 1, 2, 4 µm and so on while under 0.6 of the first spacing. For a 10 mm
                // spacing they stop at 4096 µm, so 13 extra points are added, each on the straight
                // line toward the second point.
                for (step = 1e-6; step < 0.6 * pitch; step *= 2) points.Add(original[0] + (original[1] - original[0]) * (step / pitch));
                for (int i = 1; i < original.Length - 1; i++) points.Add(original[i]);
                var exit = new List<Vec3>();
                for (step = 1e-6; step < 0.6 * pitchEnd; step *= 2) exit.Add(original[original.Length - 1] + (original[original.Length - 2] - original[original.Length - 1]) * (step / pitchEnd));
                // The exit points are made outward from the end and then reversed, so the curve
                // closes in on the end point in travel order.
                exit.Reverse(); points.AddRange(exit);
                points.Add(original[original.Length - 1]);
                // After the first segment its first point is skipped, because it is the shared
                // point already in the outline.
                for (int i = (outline.Count > 0 ? 1 : 0); i < points.Count; i++) outline.Add(points[i]);
            }
            if (outline.Count < 8) return null; // too few points for a closed curve
            // The last point is set to the first so the interpolated curve starts and ends in the
            // same place.
            outline[outline.Count - 1] = outline[0]; // the curve closes on its first point
            var packed = outline.SelectMany(q => new double[] { q.X, q.Y, q.Z }).ToArray();
            int n = outline.Count;
            // A chord-length interpolation: knots come back from the fit, not from
            // BsplineFit.Knots as in Through.
            var cp = BsplineFit.InterpolateCurveChord(packed, out var knots);
            return modeler.CreateBsplineCurve(Props(3, checked((int)(uint)0b100), n, 0), knots, cp) as Curve;
        }

        // The segment's points projected onto the surface, in millimetres; the two end points keep their sample's exact coordinates.
        private static Vec3[] AlongSurface(AfsSpan span, NurbsSurface surface)
        {
            // The ends are kept exactly so neighbouring curves meet at the same corners; the inner
            // points move onto the surface.
            var mm = new Vec3[span.Samples.Count];
            // Each point's projection starts from the previous point's parameters, so consecutive
            // samples should be close for it to settle.
            surface.Project(span.Samples[0].Point, out double u0, out double v0); // one seed, carried from point to point
            for (int i = 0; i < mm.Length; i++)
            {
                Vec3 p = span.Samples[i].Point;
                surface.ProjectFrom(p, ref u0, ref v0);
                mm[i] = (i == 0 || i == mm.Length - 1 ? p : surface.Point(u0, v0)) * 1000;
            }
            return mm;
        }

        // The model's own edge curve, trimmed between its ends
        private static Curve EdgeCurve(Edge e)
        {
            var curve = e.GetCurve() as Curve;
            var start = (e.GetStartVertex() as Vertex)?.GetPoint() as double[];
            var end = (e.GetEndVertex() as Vertex)?.GetPoint() as double[];
            if (curve == null) return null;
            // When either vertex cannot be read, the curve is returned untrimmed.
            return start != null && end != null ? curve.CreateTrimmedCurve2(start[0], start[1], start[2], end[0], end[1], end[2]) : curve;
        }

        // A curve through the points (given in millimetres; SOLIDWORKS takes metres) — interpolated, so it passes through every point
        private static Curve Through(Modeler modeler, Vec3[] mm)
        {
            var packed = new double[mm.Length * 3];
            // Divides by 1000, so callers must pass millimetres.
            for (int i = 0; i < mm.Length; i++) { packed[3 * i] = mm[i].X * 0.001; packed[3 * i + 1] = mm[i].Y * 0.001; packed[3 * i + 2] = mm[i].Z * 0.001; }
            int n = packed.Length / 3;
            // With fewer than four points the curve is handed to GeoBuilder.Curve3 instead of the
            // interpolation.
            if (n < 4) return GeoBuilder.Curve3(modeler, packed); // too few points for the interpolated curve
            var controlPoints = BsplineFit.InterpolateCurve(packed);
            return modeler.CreateBsplineCurve(Props(3, checked((int)(uint)0b100), n, 0), BsplineFit.Knots(n, 3), controlPoints) as Curve;
        }

        private static double[] Props(params int[] ints)
        {
            // Each pair of ints becomes the bits of one double: the first int fills the first four
            // bytes and the second int the last four. An odd last int is dropped.
            var props = new double[ints.Length / 2];
            for (int i = 0; i < props.Length; i++) props[i] = BitConverter.ToDouble(BitConverter.GetBytes(ints[2 * i]).Concat(BitConverter.GetBytes(ints[2 * i + 1])).ToArray(), 0);
            return props;
        }

        public static Surface CreateSurface(Modeler modeler, double[,,] cp, double[] knotsU, double[] knotsV)
        {
            // The control points are packed with V as the outer loop, U inside, and x, y, z for
            // each point.
            int nU = cp.GetLength(0), nV = cp.GetLength(1), degree = 6;
            var knots = new double[nU * nV * 3];
            for (int j = 0, k = 0; j < nV; j++) for (int i = 0; i < nU; i++) for (int d = 0; d < 3; d++) knots[k++] = cp[i, j, d];
            var props = Props(degree, degree,
                nV, nU, 0, 0, 3, 0);
            return modeler.CreateBsplineSurface(props, knotsU, knotsV, knots) as Surface;
        }

        private static void Measure(Output output, AfsBoundary.Loop loop, AfsResult core, AfsOptions o)
        {
            var bodies = Surfaces(output.Body);
            var spans = loop.Spans;
            // The floor under the curvature scale is the inverse of FlatFloor times the loop's
            // size, so larger loops get a smaller floor.
            double flat = 1 / (o.FlatFloor * Size(loop));
            for (int si = 0; si < spans.Count; si++)
            {
                var seg = spans[si];
                var m = new Measured { Name = seg.Name, Points = seg.Samples.Count };
                // A free side is recorded with zero figures, so the indices stay aligned with the
                // spans.
                if (seg.Applied == AfsContinuity.Free) { output.Measures.Add(m); continue; }
                var us = new double[bodies.Count]; var vs = new double[bodies.Count];
                // Every face gets its own parameter seed from the first sample, and the seeds are
                // carried from sample to sample.
                for (int i = 0; i < bodies.Count; i++) bodies[i].Project(seg.Samples[0].Point, out us[i], out vs[i]);
                for (int j = 0; j < seg.Samples.Count; j++)
                {
                    var sample = seg.Samples[j];
                    // the face of the body nearest the sample
                    int bi = 0; double best = double.MaxValue;
                    for (int i = 0; i < bodies.Count; i++)
                    {
                        // Every face is projected at every sample, and the sample is measured on
                        // the face nearest to it; on a sewn body that may change from sample to
                        // sample.
                        bodies[i].ProjectNear(sample.Point, ref us[i], ref vs[i], 1e-5);
                        var d = (bodies[i].Point(us[i], vs[i]) - sample.Point).Length;
                        if (d < best) { best = d; bi = i; }
                    }
                    var body = bodies[bi]; double u = us[bi], v = vs[bi];
                    m.GapMaxM = Math.Max(m.GapMaxM, (body.Point(u, v) - sample.Point).Length);
                    // Contact sides measure only the gap.
                    if (seg.Applied == AfsContinuity.G0) continue;
                    var n = body.Normal(u, v);
                    // b is normal to both the side's tangent and its inward direction; the angle
                    // is between it and the face normal, and the absolute value keeps a flipped
                    // normal from counting.
                    var b = sample.Tangent.Cross(sample.Inward).Normalized();
                    // Samples inside a corner's G1 zone or a free-end zone are left out of the
                    // angle, and samples inside the G2 zone are left out of the curvature.
                    if (!core.ZoneG1[si][j] && !(core.ZoneFreeEnd?[si][j] ?? false))
                        m.AngleMaxDeg = Math.Max(m.AngleMaxDeg, Math.Acos(Math.Min(1, Math.Abs(n.Dot(b)))) * 180 / Math.PI);
                    if (seg.Applied == AfsContinuity.G2 && !core.ZoneG2[si][j])
                    {
                        double curvature = AfsBoundary.NormalCurvature(body, u, v, sample.Inward, b);
                        // The difference is scaled by the largest of the sample's normal curvature, its share along the side, and the flat floor.
                        m.CurvatureMaxPct = Math.Max(m.CurvatureMaxPct, 100 * Math.Abs(curvature - sample.N) / Math.Max(Math.Max(Math.Abs(sample.N), AfsSolver.CurvatureAlongShare * Math.Abs(sample.L)), flat));
                    }
                }
                output.Measures.Add(m);
            }
        }

        // The built body's own faces as surfaces, each over its own parameter bounds
        private static List<NurbsSurface> Surfaces(Body2 body) => ((object[])body.GetFaces()).Cast<Face2>().Select(face =>
        {
            var uv = (double[])face.GetUVBounds();
            // Each face is read as a B-spline over its own UV bounds, so a trimmed face's surface
            // is not the whole untrimmed one.
            return NurbsSurface.FromPacked(((Surface)face.GetSurface()).GetBSurfParams2(false, false, uv, 1e-9, out bool _) as double[], true);
        }).ToList();

        // Each constraint's gap from the surface the build keeps, over its points that lie inside. Angle and curvature stay 0.
        private static void MeasureConstraints(Output output, AfsResult core, IList<AfsConstraint> constraints)
        {
            if (constraints == null) return;
            var bodies = Surfaces(output.Body);
            // Constraints and their quality figures are paired by index, up to the shorter of the
            // two lists.
            for (int ci = 0; ci < constraints.Count && ci < core.ConstraintQuality.Count; ci++)
            {
                var cq = core.ConstraintQuality[ci];
                // Points counts only the constraint points inside the face.
                var m = new Measured { Name = constraints[ci].Name, Points = cq.Points - cq.Outside };
                var points = constraints[ci].Points;
                for (int k = 0; k < points.Count && k < cq.Inside.Length; k++)
                    if (cq.Inside[k]) m.GapMaxM = Math.Max(m.GapMaxM, bodies.Min(ns => { double u, v; ns.Project(points[k], out u, out v); return (ns.Point(u, v) - points[k]).Length; }));
                output.ConstraintMeasures.Add(m);
            }
        }

        /// <summary>
        /// The diagonal of the loop's bounding box over all samples; for example, extents of 3, 4
        /// and 0 give 5.
        /// </summary>
        private static double Size(AfsBoundary.Loop loop)
        {
            var all = loop.Spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            // It throws when the loop has no samples at all.
            return new Vec3(all.Max(p => p.X) - all.Min(p => p.X), all.Max(p => p.Y) - all.Min(p => p.Y), all.Max(p => p.Z) - all.Min(p => p.Z)).Length;
        }

        /// <summary>
        /// One report line: the route, each side's figures, a ✗ mark when the build failed, then
        /// the notes, the trim, the piece settings and the times.
        /// </summary>
        internal static string Report(Output output, double readSeconds)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture; var b = output.Build;
            string head = b == null ? "" : b.Regions != null ? $"{b.Faces} face(s) in {b.Regions.Count} regions between the creases ({b.RouteWhy})"
                : (b.TookPieces ? $"{b.Pieces.Patches.Count} face(s), {b.Pieces.Layout}" : "one face") + " (" + b.RouteWhy + ")";
            return head + " | "
                + string.Join("; ", output.Measures.Select(m => $"{m.Name} gap {m.GapMaxM * 1e6:0.###} µm, angle {m.AngleMaxDeg:0.####}°, curvature {m.CurvatureMaxPct:0.##} %"))
                + string.Concat(output.ConstraintMeasures.Select(m => $"; {m.Name} gap {m.GapMaxM * 1e6:0.###} µm"))
                + (output.Passed ? "" : " ✗")
                + (output.Notes.Count > 0 ? " | " + string.Join(" ", output.Notes) : "")
                + (output.Trim != "" ? " | trim: " + output.Trim : "")
                + (b != null && b.TookPieces ? string.Format(inv, " | pieces: {0} control points a side, edges held {1:R}", b.Pieces.N, b.Pieces.SpeedBoost)
                    + (string.IsNullOrEmpty(b.Pieces.Way) ? "" : ", built " + b.Pieces.Way) : "")
                + string.Format(" | times: read {0:0.00} s, solve {1:0.00} s, sheet {2:0.00} s, measure {3:0.00} s",
                    readSeconds, output.SolveSeconds, output.SheetSeconds, output.MeasureSeconds);
        }
    }
}
