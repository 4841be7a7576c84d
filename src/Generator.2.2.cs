/*
 * Builds raised (emboss) or sunken (deboss) relief regions on a SOLIDWORKS body, and maps a
 * pattern for a split preview without building it. BuildReliefSkinned runs first when pull is on:
 * it judges a pull direction for each region, asks SkinBuilder to plan a skin, and hands the
 * regions SkinBuilder refuses to BuildReliefFrom before finishing the skin on that result.
 * BuildReliefFrom may first build parallel walls through a PullRun shared with the skinned path.
 * It then applies the remaining regions in windows on the `setted` state, checking volume and
 * faults, and replays with a check after each step when the body comes back damaged.
 * ApplyReliefTools applies a list of tools with one size and damage check at the end, and
 * PlaneCutter makes a slab tool from a trimmed plane. Every path writes its counts and notes into
 * the same GenerateResult, adding to what earlier steps wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>
        /// The relief built as one skin: the regions SkinBuilder plans are skinned, the ones it does not take
        /// are built the ordinary way first. Null when the relief cannot be built as a skin;
        /// <paramref name="sewnAndRefused"/> tells that the skin was planned but refused when finished.
        /// </summary>
        private static Body2 BuildReliefSkinned(SldWorks app, IList<Face2> faces, Body2 target, PatternSettings s,
            GenerateResult result, CancellationToken ct, SurfaceMapper mapper, List<ReliefRegion> regions,
            int open, int slivers, Stopwatch timer, ProgressThrottle report, out bool sewnAndRefused)
        {
            // The out flag and SkinSewnAndRefused are both reset here so a true value from an
            // earlier call cannot carry over; only a refusal from Finish below sets them again.
            sewnAndRefused = SkinSewnAndRefused = false;
            Modeler modeler = (Modeler)app.GetModeler();
            bool emboss = s.ShapesTo == ShapeOutput.Emboss;
            // ReliefHeight is in millimetres and is clamped to at least 0.001 mm before it becomes
            // metres: 2 mm gives h = 0.002.
            double h = Math.Max(0.001, s.ReliefHeight) / 1000.0;
            report.Send(emboss ? "Embossing" : "Debossing", 0, 0);
            PullRun run = null;
            Dictionary<ReliefRegion, Vec3> pullDir = null;
            if (s.PullOn)
            {
                // The same run is later passed to BuildReliefFrom, so both paths account into one
                // PullRun.
                run = PullRun.Start(target, s);
                // TrimAtParting may return a different list, and every later step, SkinBuilder
                // included, works on that list.
                if (s.TrimsAtParting)
                    regions = TrimAtParting(mapper, regions, s, h, emboss, run);
                pullDir = new Dictionary<ReliefRegion, Vec3>();
                foreach (var r in regions)
                {
                    // A floor within 1e-6 m of the plane is skipped: Depth 0.0004 with h 0.002
                    // gives 8e-7. Such regions get no direction.
                    if (r.Depth * h < 1e-6) continue;
                    var sh = PullShapeOf(mapper, r, h, emboss);
                    var v = sh == null ? null : Demould.Judge(sh, s.Pulls, s.DraftAngle, run.Shadow);
                    // Only regions whose shape exists and whose verdict is Ok get a direction; the
                    // others are absent from pullDir.
                    if (v != null && v.Ok) pullDir[r] = v.Pull;
                }
            }
            // Plan returns null with a reason when the relief cannot be skinned. The lookup gives
            // null for a region absent from pullDir, and the draft is zero when pull is off.
            var split = SkinBuilder.Plan(modeler, mapper, faces, target, regions, emboss, h, out string reason,
                // The pull direction of each region that passed, and the draft, reach SkinBuilder.
                pullDir == null ? (Func<ReliefRegion, Vec3?>)null
                    : r => pullDir.TryGetValue(r, out var p) ? (Vec3?)p : (Vec3?)null,
                s.PullOn ? s.DraftAngle : 0);
            // A null plan returns null with the out flag still false, which tells the caller that
            // no skin was planned.
            if (split == null)
            {
                Log.Info("Relief", "not as a skin: " + reason);
                return null;
            }
            // Directions and marks follow their regions into whichever list the shapes go into.
            if (run != null)
            {
                // A set of the refused regions, so each region can be tested without scanning the
                // list.
                var rest = new HashSet<ReliefRegion>(split.Rest);
                // Only regions taken by the skin that also passed the pull judgment are recorded.
                // Each is judged again here because the verdict itself was not kept above.
                foreach (var r in regions) if (!rest.Contains(r) && pullDir.ContainsKey(r))
                {
                    var sh = PullShapeOf(mapper, r, h, emboss);
                    // The key is the verdict count before the Add below, so Regions maps each
                    // verdict index to its region.
                    run.Regions[run.Verdicts.Count] = r;
                    run.Shapes.Add(sh);
                    run.Verdicts.Add(Demould.Judge(sh, s.Pulls, s.DraftAngle, run.Shadow));
                }
            }
            // The body before any ordinary build is kept so Finish can be told whether target was
            // changed (target == before).
            Body2 before = target;
            if (split.Rest.Count > 0)
            {
                try
                {
                    // The run is passed on so the ordinary build accounts its regions into the
                    // same pull run.
                    target = BuildReliefFrom(app, faces, target, s, result, ct, mapper, split.Rest,
                        open, slivers, timer, report, run);
                }
                catch (OperationCanceledException) { throw; }
                catch (InvalidOperationException e)
                {
                    // BuildReliefFrom throws InvalidOperationException when the body would be
                    // damaged. That is turned into a null return here, while cancellation is
                    // rethrown.
                    Log.Info("Relief", string.Format("not as a skin: the {0} shape(s) it does not take could not " +
                        "be built ({1})", split.Rest.Count, e.Message)); return null;
                }
                if (target == null) return null;
            }
            ct.ThrowIfCancellationRequested();
            report.Send(emboss ? "Embossing" : "Debossing", 0, 0);
            // A null from Finish means the skin was sewn but refused. That is the one case that
            // sets both refusal flags.
            var built = SkinBuilder.Finish(modeler, split, target, target == before, before,
                true, out string whyNot);
            if (built == null)
            {
                Log.Info("Relief", "not as a skin: " + whyNot);
                sewnAndRefused = SkinSewnAndRefused = true;
                return null;
            }
            Log.Info("Relief", built.Note);
            result.SkinBuilt = true;
            if (run != null && (split.Rest.Count == 0 || !s.ParallelWalls))
            {
                // The pull is accounted here when every region went into the skin, or when the
                // ordinary build has no parallel walls and so never accounts the run; with parallel
                // walls BuildReliefFrom already accounted the pull through the same run, and doing
                // it again here would count the skinned regions twice.
                result.Pull = run.Account(s);
                // The pull note goes in front of the skin's own note.
                built.UserNote = result.Pull.Note + "; " + built.UserNote;
            }
            // When every region went into the skin, the counts are replaced outright. Otherwise
            // the skin's counts are added to those BuildReliefFrom already wrote.
            if (split.Rest.Count == 0)
            {
                result.Bodies = new BodyStats { Placed = split.Made.Count };
                result.Placements = split.Made;
                result.ShapesDrawn = split.Made.Count;
                result.BodiesWord = "shapes";
                result.ShapesMissed = 0;
                // Notes are joined with " · " onto any earlier MapperInfo.
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") + built.UserNote;
                if (open > 0) result.MapperInfo += string.Format(" · {0} open curve(s) left out (a relief " +
                    "needs closed shapes: a Line width makes them bands)", open);
                if (slivers > 0) result.MapperInfo += string.Format(" · {0} sliver(s) at the margin left out " +
                    "(too small to build)", slivers);
            }
            else
            {
                result.Bodies.Placed += split.Made.Count;
                // The skin's placements come first, followed by those of the ordinary build, or by
                // none if it left the list null.
                result.Placements = split.Made.Concat(result.Placements ?? new List<BodyPlacement>()).ToList();
                result.ShapesDrawn += split.Made.Count;
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") + built.UserNote;
            }
            // With everything in the skin, no ordinary tools or parallel webs are reported.
            if (split.Rest.Count == 0) { result.ReliefTools = new List<Body2>(); result.ParallelWebs = null; }
            result.SkinSheets = built.Sheets;
            result.SkinSheetFace = built.SheetFace;
            result.SkinSheetAt = built.SheetAt;
            result.SkinTagged = built.Tagged;
            result.Seconds = timer.Elapsed.TotalSeconds;
            // WriteSeconds is the elapsed time minus the time spent mapping.
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return built.Body;
        }

        /// <summary>
        /// The regions built the way an ordinary relief is built and added to or subtracted from the body.
        /// Its failures propagate: a relief that damages the body leaves the part unchanged.
        /// </summary>
        private static Body2 BuildReliefFrom(SldWorks app, IList<Face2> faces, Body2 target, PatternSettings s,
            GenerateResult result, CancellationToken ct, SurfaceMapper mapper, List<ReliefRegion> regions,
            int open, int slivers, Stopwatch timer, ProgressThrottle report, PullRun pullGiven = null)
        {
            // All state of the region loop below lives on `setted`, and its methods are called
            // with it; every field used there is filled in before the first call.
            var setted = new aig();
            setted.target = target;
            setted.mapper = mapper;
            setted.regions = regions;
            setted.ct = ct;
            setted.result = result;
            setted.modeler = (Modeler)app.GetModeler();
            setted.emboss = s.ShapesTo == ShapeOutput.Emboss;
            // Emboss adds the pieces to the body and deboss cuts them away.
            setted.h = Math.Max(0.001, s.ReliefHeight) / 1000.0;          // in metres, from the millimetres of the dialog
            setted.op = (int)(setted.emboss ? swBodyOperationType_e.SWBODYADD : swBodyOperationType_e.SWBODYCUT);
            var webs = new List<BodyPlacement>();
            string pulled = null;
            ReliefKnown known = null;
            bool haveKnown = false;
            if (s.ParallelWalls)
            {
                // A run handed in by the skinned path is reused, so the pull is accounted once for
                // both.
                var run = s.PullOn ? (pullGiven ?? PullRun.Start(setted.target, s)) : null;
                Body2 cut = BuildReliefParallel(app, setted.modeler, setted.mapper, faces, setted.target, s,
                    setted.regions, setted.emboss, setted.h, report, setted.ct, out var left, out webs, out pulled,
                    out var websBuilt, out var webH, out var webSide, out var knownHere, run);
                if (run != null)
                {
                    result.Pull = run.Account(s);
                    // An empty result after something was pulled throws, and the part is left
                    // unchanged. If nothing was pulled, the base of the target stands in with no
                    // webs.
                    if (cut == null && !run.Nothing) throw new InvalidOperationException(
                        "Along a pull direction: " + (pulled ?? "the relief could not be built: the part is left unchanged") + ".");
                    if (cut == null) { cut = BaseOf(setted.target); webs = new List<BodyPlacement>(); websBuilt = null; }
                    // With a pull run the parallel build settles every region, so left is emptied
                    // and the early return below is taken.
                    left = new List<ReliefRegion>();
                    // What was left out shows on the part: the faces are split along its outlines.
                    if (s.SplitLeftOut && s.LeavesOutOfRelief)
                    {
                        // LeftOut gives the outlines of what the run left out; nothing is split
                        // when there are none.
                        var cand = run.LeftOut();
                        if (cand.Count > 0)
                        {
                            report.Send("Splitting the faces along what was left out");
                            var splitBody = SplitLeftOut(setted.modeler, setted.mapper, cut, faces, cand,
                                out int lines, out string sfail);
                            if (splitBody != null)
                            {
                                cut = splitBody;
                                websBuilt = null;//built against the part that was split
                                result.Pull.SplitLines = lines;
                                result.Pull.Note += string.Format("; the faces split along {0} outline(s) of " +
                                    "what was left out", lines) + (sfail != null ? " (" + sfail + ")" : "");
                            }
                            else
                            {
                                // -1 marks a split that failed, distinct from 0 when nothing was
                                // split.
                                result.Pull.SplitLines = -1;
                                result.Pull.Note += "; the faces could not be split along what was left out (" + sfail + ")";
                            }
                        }
                    }
                    // The pull note comes first, then the parallel build's note, which is dropped
                    // when nothing was pulled.
                    pulled = result.Pull.Note + (pulled != null && !run.Nothing ? "; " + pulled : "");
                }
                if (cut != null)
                {
                    // The parallel result becomes the body that the remaining regions are applied
                    // to.
                    setted.target = cut;
                    setted.regions = left;
                    haveKnown = true;
                    // The surface's known values hold unless the faces were split afterwards.
                    known = run != null && result.Pull?.SplitLines > 0 ? null : knownHere;
                    result.ParallelWebs = websBuilt;
                    result.ParallelHeight = webH;
                    result.ParallelSide = webSide;
                }
                if (pulled != null)
                    result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") + pulled;
                // No regions left over: the result describes the webs alone and the parallel body
                // is returned.
                if (cut != null && setted.regions.Count == 0)
                {
                    result.Bodies = new BodyStats { Placed = webs.Count };
                    if (result.Pull != null) result.Bodies.LeftOutAt.AddRange(result.Pull.MarksAt);
                    result.Placements = webs;
                    result.ShapesDrawn = webs.Count;
                    result.BodiesWord = "shapes";
                    result.ShapesMissed = 0;
                    if (open > 0) result.MapperInfo += string.Format(" · {0} open curve(s) left out (a relief needs " +
                        "closed shapes: a Line width makes them bands)", open);
                    if (slivers > 0) result.MapperInfo += string.Format(" · {0} sliver(s) at the margin left out " +
                        "(too small to build)", slivers);
                    result.Seconds = timer.Elapsed.TotalSeconds;
                    result.WriteSeconds = result.Seconds - result.MapSeconds;
                    result.ReliefTools = new List<Body2>();
                    return cut;
                }
            }
            // With a parallel result, that body is worked on and a copy stays in target as the
            // reference that the damage checks below compare against. Otherwise work starts from
            // BaseOf(target).
            setted.body = haveKnown ? setted.target : BaseOf(setted.target);
            if (haveKnown) setted.target = (Body2)setted.target.Copy2(false);
            result.Bodies = new BodyStats();
            result.Placements = new List<BodyPlacement>();
            setted.missed = 0;
            setted.reasons = new List<string>();
            result.MapSeconds = timer.Elapsed.TotalSeconds;
            setted.applied = new List<(Body2 piece, BodyPlacement? placement, int region, int shape)>();
            CrashTrail.Check();
            setted.trailClock = Stopwatch.StartNew();
            // Volume and faults from the parallel build are reused when known, saving a
            // measurement. Otherwise they are measured now.
            setted.volume = known != null ? known.Volume : BodyWriter.Size(setted.body);
            // Volume is in cubic metres; the 1e9 factor logs it in cubic millimetres.
            setted.hav(string.Format("start, {0} regions, volume {1:0.#}", setted.regions.Count, setted.volume * 1e9));
            setted.faults0 = known != null ? known.Faults : setted.target.Check2();
            setted.lastHurt = null;
            setted.replays = 0;
            setted.replaysSkipped = 0;
            setted.cpBody = null;
            setted.cpCount = 0;
            //the window: `ReliefFirstWindow` if set, else by how long a volume takes on this body.
            setted.every = Math.Max(1, ReliefFirstWindow);
            setted.windowStart = 0;
            // When no window is forced, a volume check slower than 0.02 s widens the window to 64,
            // and one slower than 0.5 s widens it to 256. For example, 0.3 s gives 64.
            if (known != null && ReliefFirstWindow == 0 && known.VolumeSeconds > 0.02)
                setted.every = known.VolumeSeconds > 0.5 ? 256 : 64;
            setted.windowVolume = setted.volume;
            setted.window = new List<int>();
            // Checks after each step stay on unless a known fault check took longer than 0.05 s.
            setted.stepChecks = known == null || known.CheckSeconds <= 0.05;
            setted.touched = false;
            setted.inPieces = new HashSet<int>();
            setted.piecesOf = new Dictionary<int, List<int>>();//a region's strips -> their indices of `regions`
            setted.retriedInPieces = 0;
            setted.windowsRedone = 0;
            for (int x = 0; x < setted.regions.Count; x++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send((setted.emboss ? "Embossing" : "Debossing") + ", walls following the surface", x, setted.regions.Count);
                // The limit counts applied pieces, not regions, and breaking here sets HitLimit.
                if (setted.applied.Count >= s.MaxShapes) { result.HitLimit = true; break; }
                if (setted.regions[x].Depth * setted.h < 1e-6) continue;//its floor lies on the plane
                if (setted.every == 1) { // a window of one: each region checked as it is applied.
                    setted.hbd(x, true);
                    // After each single region the window restarts at the current volume and
                    // applied count.
                    setted.windowVolume = setted.volume;
                    setted.windowStart = setted.applied.Count;
                    setted.hay();
                }
                else
                {
                    // A region joins the window when hbd returns true. The window is passed to hbf
                    // once it reaches `every` regions, or at the last region.
                    if (setted.hbd(x, false)) setted.window.Add(x);
                    if (setted.window.Count >= setted.every || x == setted.regions.Count - 1) setted.hbf();
                }
            }
            // This call also covers a window left partly filled by the MaxShapes break, or by a
            // last region that was skipped and so never reached the check above.
            setted.hbf();

            var why = "";
            // When nothing was touched and known values exist, no check runs and lost stays null.
            // Otherwise hbg runs through Timed and returns a damage description or null.
            string lost = !setted.touched && known != null ? null : Timed(6, setted.hbg);
            if (lost != null)
            {
                // Replayed from the start with a check after each step: the steps that damaged are left out.
                int by = setted.applied.Count;
                // by is the applied count before the replay, so the note reads as kept out of
                // tried: "7 of 9 kept".
                setted.body = setted.hba(true);
                why = "; replayed with checks: " + setted.applied.Count + " of " + by + " kept";
                // At most three reasons are collected before this one is added.
                if (setted.applied.Count < by && setted.reasons.Count < 3)
                    setted.reasons.Add(by - setted.applied.Count + " would have damaged the body (left out"
                        + (setted.lastHurt != null ? ": " + setted.lastHurt : "") + ")");
                // The replayed body is checked again against the reference and the starting
                // faults.
                lost = BodyWriter.Damage(setted.target, setted.body, setted.faults0);
            }
            // A region built in strips is kept only whole.
            int split = 0;
            foreach (var strips in setted.piecesOf.Values)
            {
                // Counts the applied steps that belong to this region's strips; a region with all
                // strips applied is kept.
                int built = setted.applied.Count(t => strips.Contains(t.region));
                if (built == strips.Count) continue;
                // The missed count is lowered by strips minus applied minus one. For example, 4
                // strips with 1 applied lowers it by 2.
                setted.missed -= strips.Count - built - 1;
                // Only a partly built region has steps to take off. One with no strips applied has
                // nothing to remove.
                if (built != 0)
                {
                    setted.applied.RemoveAll(t => strips.Contains(t.region));
                    split++;
                }
            }
            if (split > 0)
            {
                setted.hav(split + " region(s) built only in part: their strips taken off again");
                setted.cpBody = null; setted.cpCount = 0;
                // The checkpoint fields are cleared and the body is rebuilt by hba(false) from the
                // steps that remain, then checked for damage.
                setted.body = setted.hba(false);
                lost = BodyWriter.Damage(setted.target, setted.body, setted.faults0);
                setted.reasons.Insert(0, split + " large shape(s) could be built only in part and " + (split == 1 ? "was" : "were") + " left out whole");
            }
            if (setted.missed > 0)
            {
                Log.Warn("Relief", setted.missed + " shape(s) not made"
                    + (setted.reasons.Count > 0 ? ": " + string.Join("; ", setted.reasons.Distinct()) : ""));
                // MissedWhy keeps each distinct reason only up to its first " (": "2 would have
                // damaged the body (left out: …)" becomes "2 would have damaged the body".
                result.MissedWhy = string.Join("; ", setted.reasons.Distinct().Select(w => w.Split(new[] { " (" }, 2, StringSplitOptions.None)[0]));
            }
            result.Bodies.Placed = setted.applied.Count + webs.Count;
            result.Placements.AddRange(webs);
            result.Placements.AddRange(setted.applied.Where(t => t.placement.HasValue).Select(t => t.placement.Value));
            // ReliefTools is null when webs were placed but ParallelWebs was cleared. Otherwise it
            // lists the applied pieces.
            result.ReliefTools = webs.Count > 0 && result.ParallelWebs == null ? null :
                setted.applied.Select(t => t.piece).ToList();
            result.ShapesDrawn = result.Bodies.Placed;
            result.BodiesWord = "shapes";
            result.ShapesMissed = setted.missed;
            if (open > 0 || setted.missed > 0 || setted.reasons.Count > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                    + (open > 0 ? string.Format("{0} open curve(s) left out (a relief needs closed shapes: a " +
                        "Line width makes them bands)", open) : "")
                    + (setted.missed > 0 ? (open > 0 ? "; " : "") + setted.missed + " shape(s) not made"
                        + (setted.reasons.Count > 0 ? ": " + string.Join("; ", setted.reasons.Distinct()) : "") : "");
            // The notes above are already on the result when this throws, and the caller leaves
            // the part unchanged.
            if (lost != null) throw new InvalidOperationException(
                "the " + (setted.emboss ? "emboss" : "deboss") + " damaged the body (" + lost + why + "); " +
                "the part is left unchanged.");
            if (slivers > 0) result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                + string.Format("{0} sliver(s) at the margin left out (too small to build)", slivers);
            result.Seconds = timer.Elapsed.TotalSeconds;
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            // Ends MapperInfo with the region count, the time, and how the windows, replays and
            // retries went.
            result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                + string.Format("{0} region(s) in {1:0.0} s ({2}", setted.regions.Count, result.Seconds, ReliefTimes())
                + (setted.every > 1 ? string.Format("; volume checked every {0} shapes", setted.every) : "")
                + (setted.windowsRedone > 0 ? string.Format(", {0} window(s) redone in halves", setted.windowsRedone) : "")
                + (setted.replays + setted.replaysSkipped > 0 ? string.Format(", {0} replay(s) after a failed boolean, {1} not needed",
                    setted.replays, setted.replaysSkipped) : "")
                + (setted.retriedInPieces > 0 ? string.Format(", {0} refused region(s) made in pieces", setted.retriedInPieces) : "") + ")";
            return setted.body;
        }

        /// <summary>Adds or subtracts the pieces one after another. Returns null, with the reason in
        /// <paramref name="damage"/>, when a boolean fails, the size goes the wrong way or the body comes
        /// back damaged.</summary>
        public static Body2 ApplyReliefTools(Body2 target, IList<Body2> tools, bool emboss, out string damage,
            double? knownSize = null, Body2 faultsOf = null, bool inPlace = false)
        {
            damage = null;
            int op = (int)(emboss ? swBodyOperationType_e.SWBODYADD : swBodyOperationType_e.SWBODYCUT);
            // With inPlace the target itself is changed; otherwise the work is done on
            // BaseOf(target).
            var body = inPlace ? target : BaseOf(target);
            // The tolerance is relative with a small absolute floor: a size of 1e-6 m³ gives tol =
            // 2e-12.
            double before = knownSize ?? BodyWriter.Size(target), tol = 1e-6 * before + 1e-12;
            foreach (var piece in tools)
            {
                var next = BodyWriter.Apply(body, piece, op, out var mayHide);
                // The first boolean that fails ends the call, and no partial body is returned.
                if (next == null) { damage = "a boolean failed"; return null; }
                body = next;
            }
            double after = BodyWriter.Size(body);
            // A size that is zero, negative or NaN is refused, as is an emboss that shrinks or a
            // cut that grows past tol.
            if (!(after > 1e-12) || (emboss ? after < before - tol : after > before + tol))
            { damage = "the size went the wrong way"; return null; }
            // Faults are compared against faultsOf when given, else against the target.
            damage = BodyWriter.Damage(faultsOf ?? target, body, null, after, out int faults);
            return damage == null ? body : null;
        }

        private static Body2 PlaneCutter(Modeler modeler, SurfaceMapper mapper, Vec2[] loop,
            double h, out string why)
        {
            why = null;
            // The loop is smoothed as closed before it is measured.
            loop = Smooth(loop, closed: true);
            // counter-clockwise (the trim keeps the left of the curve).
            double a = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                var p = loop[i]; var q = loop[(i + 1) % loop.Length];
                a += p.X * q.Y - q.X * p.Y;
            }
            if (a < 0) loop = loop.Reverse().ToArray();
            // The mean of the points picks the spot whose frame sets the plane.
            var mid = new Vec2(loop.Average(p => p.X), loop.Average(p => p.Y));
            var frame = mapper.Frame(mid);
            if (frame == null) { why = "its middle is off the faces"; return null; }
            var o = frame.Value.Origin; var n = frame.Value.Normal; var xd = frame.Value.X;
            // Every point mapped onto the faces and projected onto the plane through the middle; the
            // largest distance from that plane is how far the surface rises over it.
            var pts = new List<double>();
            double rise = 0;
            // The first point is repeated so the curve ends where it starts.
            foreach (var p in loop.Concat(new[] { loop[0] }))
            {
                var w = mapper.Map(p);
                if (w == null) { why = "it leaves the faces"; return null; }
                double d = (w.Value - o).Dot(n);
                rise = Math.Max(rise, Math.Abs(d));
                var f = w.Value - n * d;                       // its projection on the plane through o
                pts.Add(f.X); pts.Add(f.Y); pts.Add(f.Z);
            }
            // The plane passes through o with normal n and x direction xd.
            var plane = modeler.CreatePlanarSurface2(new[] { o.X, o.Y, o.Z },
                new[] { n.X, n.Y, n.Z }, new[] { xd.X, xd.Y, xd.Z }) as Surface;
            var curve = GeoBuilder.Curve3(modeler, pts.ToArray());
            var sheet = plane == null || curve == null ? null
                : plane.CreateTrimmedSheet5(new Curve[] { curve }, false, 1e-5) as Body2;
            if (sheet == null) { why = "SOLIDWORKS could not trim a plane by it"; return null; }
            // both ways from the plane, past the surface's rise and the relief's height.
            const int bothSides = 2;
            // Thickness is h + rise + 1 mm: h 0.002 and rise 0.0005 give 0.0035 m on each side.
            var tool = modeler.ThickenSheet(sheet, h + rise + 1e-3, bothSides);
            if (tool == null) why = "SOLIDWORKS could not thicken its plane";
            return tool;
        }

        /// <summary>
        /// Maps the selected faces and computes the regions, building nothing. For the Preview output: the
        /// curves along which the faces would be split.
        /// </summary>
        public static List<(IList<Vec3> pts, bool closed)> SplitPreview(SldWorks app, IList<Face2> faces,
            PatternSettings s, GenerateResult result, IProgress<GenerateProgress> progress = null,
            CancellationToken ct = default)
        {
            var sw = Stopwatch.StartNew();
            var report = new ProgressThrottle(progress);
            report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces");
            // Only mapping is done here; nothing is written to a body.
            var mapper = Measure(app, null, faces, s, result);
            report.Send("Composing pattern");
            var composed = LimitShapes(Compose(mapper, s, result), s, result);
            // Closed outlines become regions. Open curves and margin slivers are only counted, and
            // gaps below FillGapsBelow are filled.
            var regions = Relief2D.Regions(composed, out int open, out int slivers, s.FillGapsBelow);
            // Open curves running from edge to edge of the outline are drawn too: they split the faces across.
            var spanning = Relief2D.EdgeToEdge(composed, mapper.Outline, 0.2);
            // The spanning curves are taken off the open count, so the note reports only the open
            // curves not drawn.
            open -= spanning.Count;
            result.Bodies = new BodyStats();
            result.BodiesWord = "shapes to split";
            var preview = new List<(IList<Vec3> pts, bool closed)>();
            int cut = 0;
            for (int i = 0; i < regions.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send("Preview", i, regions.Count);
                int before = preview.Count;
                Add(regions[i].Outer, true);
                foreach (var hole in regions[i].Holes) Add(hole, true);
                // A region whose outline and holes added nothing to preview is counted as cut.
                if (preview.Count == before) cut++;
            }
            foreach (var ring in spanning) Add(ring, false);
            // Placed counts regions that drew something plus spanning curves: 10 regions with 2
            // cut and 3 spanning give 11.
            result.Bodies.Placed = regions.Count - cut + spanning.Count;
            result.ShapesDrawn = result.Bodies.Placed;
            result.ShapesMissed = cut;
            if (open > 0) result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                + $"{open} open curve(s) left out (an open curve splits only from edge to edge: Margin 0 — or give the lines a Line width)";
            if (slivers > 0) result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                + $"{slivers} sliver(s) at the margin left out (too small to build)";
            result.SurfaceQueries = mapper.Queries;
            // Nothing is built, so the whole time is reported as mapping time.
            result.Seconds = result.MapSeconds = sw.Elapsed.TotalSeconds;
            return preview;
        }
    }
}
