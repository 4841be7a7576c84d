/*
 * Builds surface-following relief on a solid (emboss adds material, deboss removes it) and
 * previews face splits. BuildReliefFrom may first run the plug or parallel-wall build, optionally
 * along a pull direction; if that uses up every region it returns at once. Otherwise the remaining
 * regions are applied to a copy of the target, one at a time or in windows, and the finished body
 * must pass damage, reach and volume checks or the method throws. ApplyReliefTools applies a fixed
 * list of tools the same way, and PlaneCutter makes a flat cutter from a 2D loop. SplitPreview
 * maps region outlines to 3D polylines without writing a body, and every path writes its counts
 * and notes into the shared GenerateResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static AdvancedSurfaceTools.Math3;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The engine:
    /// measuring the faces, composing the pattern, writing the body.
    /// </summary>
    public static partial class Generator
    {
        // A relief wall that follows the surface: the region's walls as
        // plugs along the surface's normals, one by one from the floor.
        private static Body2 BuildReliefFrom(SldWorks app, IList<Face2> faces, Body2 target,
            PatternSettings s, GenerateResult result, System.Threading.CancellationToken ct,
            SurfaceMapper mapper, List<ReliefRegion> regions, int open, int slivers,
            Stopwatch timer, ProgressThrottle report, PullRun pullGiven = null,
            bool plugsFirst = false, bool plugsChecked = true)
        {
            var modeler = (Modeler)app.GetModeler();
            bool emboss = s.ShapesTo == ShapeOutput.Emboss;
            // The height is floored at 1e-3 and divided by 1000, so 0.5 gives h = 0.0005; the
            // messages below multiply by 1000 to show millimetres, and a setting of 0 still gives
            // 1e-6.
            double h = System.Math.Max(1e-3, s.ReliefHeight) / 1000.0;
            // Emboss is an add; deboss is a boolean remove.
            int op = emboss ? (int)swBodyOperationType_e.SWBODYADD
                            : (int)swBodyOperationType_e.SWBODYCUT;

            // The walls that follow the surface, instead of the flat tools.
            var placed = new List<BodyPlacement>();
            // parallelWhy collects the build's reason text, parallelKnown carries the build's
            // measured volume and fault count so they need not be taken again, and madeBody marks
            // that target already holds the built body.
            string parallelWhy = null;
            ReliefKnown parallelKnown = null;
            bool madeBody = false;
            if (s.ParallelWalls)
            {
                // A pull run passed in by the caller is reused; otherwise one is started on the
                // target, and only when PullOn is set.
                PullRun pull = s.PullOn ? pullGiven ?? PullRun.Start(target, s) : null;
                // The plugs may be built first (plugsFirst, with local plugs);
                // otherwise the parallel build runs, with the pull if any.
                Body2 outBody;
                List<ReliefRegion> outRegions;
                List<Body2> walls = null, plugParts;
                double builtHeight = 0;
                int builtSide = 0;
                ReliefKnown builtKnown = null;
                // The plug path runs only with no pull and with PlugsLocal set; every other case
                // goes through the parallel build.
                if (plugsFirst && pull == null && PlugsLocal)
                {
                    outBody = BuildPlugs(app, modeler, mapper, faces, target,
                        regions, emboss, h, report, ct, plugsChecked,
                        out outRegions, out placed, out plugParts, out parallelWhy);
                }
                else
                {
                    outBody = BuildReliefParallel(app, modeler, mapper, faces, target, s, regions,
                        emboss, h, report, ct, out outRegions, out placed, out parallelWhy,
                        out walls, out builtHeight, out builtSide, out builtKnown, pull,
                        plugsFirst && pull == null);
                    // LastPlugs is static, so it is read once and cleared, which keeps a later
                    // call from taking these plugs as its own.
                    plugParts = LastPlugs;
                    LastPlugs = null;
                }

                if (pull != null)
                {
                    result.Pull = pull.Account(s);
                    // A missing body is an error only when the pull had something to build; an
                    // empty pull falls through to the split below.
                    if (outBody == null && !pull.Nothing)
                        throw new System.InvalidOperationException(
                            "Along a pull direction: " + (parallelWhy
                            ?? "the relief could not be built: the part is left unchanged") + ".");
                    if (outBody == null)
                    {
                        // The relief could not be built, but the pull's
                        // split could still be taken.
                        outBody = BaseOf(target);
                        placed = new List<BodyPlacement>();
                        walls = null;
                    }

                    // No regions are left to build after the pull; what it
                    // left out may still split the faces.
                    outRegions = new List<ReliefRegion>();
                    if (s.SplitLeftOut && s.LeavesOutOfRelief)
                    {
                        var left = pull.LeftOut();
                        if (left.Count > 0)
                        {
                            report.Send("Splitting the faces along what was left out", 0, 0);
                            var sliced = SplitLeftOut(modeler, mapper, outBody,
                                faces, left, out var slit, out var whySplit);
                            if (sliced != null)
                            {
                                outBody = sliced;
                                walls = null;
                                result.Pull.SplitLines = slit;
                                result.Pull.Note += $"; the faces split along {slit} " +
                                    $"outline(s) of what was left out" +
                                    (whySplit != null ? " (" + whySplit + ")" : "");
                            }
                            else
                            {
                                result.Pull.SplitLines = -1;
                                result.Pull.Note += "; the faces could not be split " +
                                    "along what was left out (" + whySplit + ")";
                            }
                        }
                    }
                    // The pull's note becomes the reason, and the build's own reason is appended
                    // only when the pull had something to build.
                    parallelWhy = result.Pull.Note
                        + (parallelWhy != null && !pull.Nothing ? "; " + parallelWhy : "");
                }
                if (outBody != null)
                {
                    target = outBody;
                    regions = outRegions;
                    madeBody = true;
                    // The build's knowledge holds only if no split cut the
                    // body again afterwards.
                    parallelKnown = (pull != null && result.Pull?.SplitLines > 0)
                        ? null : builtKnown;
                    result.ParallelWebs = walls;
                    result.ParallelHeight = builtHeight;
                    result.ParallelSide = builtSide;
                }
                if (parallelWhy != null)
                    result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                        + parallelWhy;
                // With no regions left, the plugs and walls are the whole result: the stats are
                // filled from the placements and the body returns without the region loop.
                if (outBody != null && regions.Count == 0)
                {
                    result.Bodies = new BodyStats { Placed = placed.Count };
                    if (result.Pull != null) result.Bodies.LeftOutAt.AddRange(result.Pull.MarksAt);
                    result.Placements = placed;
                    result.ShapesDrawn = placed.Count;
                    result.BodiesWord = "shapes";
                    result.ShapesMissed = 0;
                    if (open > 0)
                        result.MapperInfo += $" · {open} open curve(s) left out " +
                            $"(a relief needs closed shapes: a Line width makes them bands)";
                    if (slivers > 0)
                        result.MapperInfo += $" · {slivers} sliver(s) at the margin left out " +
                            $"(too small to build)";
                    result.Seconds = timer.Elapsed.TotalSeconds;
                    result.WriteSeconds = result.Seconds - result.MapSeconds;
                    result.ReliefTools = plugParts ?? new List<Body2>();
                    return outBody;
                }
            }

            // The body the relief bodies join: the target, as it is.
            Body2 body = madeBody ? target : BaseOf(target);
            if (madeBody) target = (Body2)body.Copy2(false);

            result.Bodies = new BodyStats();
            result.Placements = new List<BodyPlacement>();
            int missed = 0;
            var reasons = new List<string>();
            result.MapSeconds = timer.Elapsed.TotalSeconds;
            // The body after each placed relief body, its placement, the
            // region it came from and a count.
            var applied = new List<(Body2 Kept, BodyPlacement? Placement, int From, int Count)>();
            // A crash last time is remembered by the trail: check it before
            // building again.
            CrashTrail.Check();
            var trailClock = Stopwatch.StartNew();
            double volume = parallelKnown != null ? parallelKnown.Volume : BodyWriter.Size(body);
            double startVolume = volume;
            Dbg($"start, {regions.Count} regions, volume {volume * 1e9:0.#}");
            // faults0 is the fault count before any relief, the baseline that later damage checks
            // compare against.
            int faults0 = parallelKnown != null ? parallelKnown.Faults : target.Check2();
            bool solidTarget = target.GetType() == (int)swBodyType_e.swSolidBody;
            string lastHurt = null;
            int replays = 0, replaysSkipped = 0;
            double replayPerTool = 0, copySeconds = 0;
            // The body after the last checkpoint, with the number of tools
            // in it.
            Body2 cpBody = null; int cpCount = 0;
            // The window size and where the current window started.
            int every = System.Math.Max(1, ReliefFirstWindow); int windowStart = 0;
            // The first window: 256 or 64 shapes when a volume check costs
            // meaningful time.
            if (parallelKnown != null && ReliefFirstWindow == 0
                && parallelKnown.VolumeSeconds > 0.02)
                every = parallelKnown.VolumeSeconds > 0.5 ? 256 : 64;
            // With ReliefFirstWindow 0 and a known build, a volume check taking 0.1 s gives
            // windows of 64 regions and one taking 0.8 s gives 256. windowVolume is the volume at
            // the start of the current window.
            double windowVolume = volume;
            int volumesTaken = 0;
            var faultyForms = new HashSet<(int kind, int sign)>();
            int toolsFaulty = 0;
            var window = new List<int>();
            // Whether each step is checked: known volumes that are slow to
            // check leave it to the windows.
            bool stepChecks = parallelKnown == null || parallelKnown.CheckSeconds <= 0.05;
            // touched decides at 221 whether the final damage check can be skipped when the known
            // build vouches for the body.
            bool touched = false;
            // The regions whose build did not take, and the pieces made of them.
            var inPieces = new HashSet<int>();
            // piecesOf maps a key to the region indices of its pieces; after the loop a region is
            // kept only if every piece was applied.
            var piecesOf = new Dictionary<int, List<int>>();
            int retriedInPieces = 0, windowsRedone = 0;

            for (int ri = 0; ri < regions.Count; ri++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send((emboss ? "Embossing" : "Debossing") + ", walls following the surface", ri, regions.Count);
                // The limit counts accepted relief bodies, not regions, and a hit is reported
                // through HitLimit.
                if (applied.Count >= s.MaxShapes) { result.HitLimit = true; break; }
                // A region whose depth times h is under a micrometre is skipped; with h = 0.0005
                // and depth 0.001 the product, 5e-7, is skipped.
                if (regions[ri].Depth * h < 1e-6) continue;
                // With a window of one, each region is built and settled alone, and the baseline
                // moves after each one.
                if (every == 1)
                {
                    Upd(ri, true);
                    // A region's own build resets the baseline.
                    windowVolume = volume; windowStart = applied.Count; Settle();
                    continue;
                }
                // Only regions for which Upd returns true join the window, which is flushed when
                // full or at the last region.
                if (Upd(ri, false)) window.Add(ri);
                if (window.Count >= every || ri == regions.Count - 1) Flush();
            }
            Flush();

            // A damage check of the finished body, unless the known build
            // vouches for it; if that fails, the body is rebuilt with checks.
            string replays2 = "";
            // The check is skipped only when nothing was touched and the known build vouches for
            // the body.
            string whyDamage = !touched && parallelKnown != null ? null : Timed(6, CheckDamage);
            if (whyDamage != null)
            {
                int before = applied.Count;
                // The replay with checks may drop entries from applied, so the count before is
                // kept to report how many survived.
                body = AddShapes(true, body);
                replays2 = $"; replayed with checks: {applied.Count} of {before} kept";
                if (applied.Count < before && reasons.Count < 3)
                    reasons.Add($"{before - applied.Count} would have damaged the body " +
                        $"(left out{(lastHurt != null ? ": " + lastHurt : "")})");
                // The replayed body is judged again against the pre-relief copy and faults0.
                whyDamage = BodyWriter.Damage(target, body, faults0);
            }
            // A region built in pieces is whole or it is left out.
            int regionsInPieces = 0;
            foreach (var ri in piecesOf.Values)
            {
                // A region split into 4 pieces with 1 built is not whole; the expression at 240
                // then takes 4 - 1 - 1 = 2 off missed.
                int built = applied.Count(t => ri.Contains(t.From));
                if (built == ri.Count) continue;
                // The built ones go too: the region is whole or it is left
                // out.
                missed -= ri.Count - built - 1;
                // With none of its pieces built there is nothing to take off, and only regions
                // whose built pieces are removed count in regionsInPieces.
                if (built != 0)
                {
                    applied.RemoveAll(t => ri.Contains(t.From));
                    regionsInPieces++;
                }
            }
            if (regionsInPieces > 0)
            {
                Dbg($"{regionsInPieces} region(s) built only in part: their strips taken off again");
                // The checkpoint is dropped because it may contain pieces just removed, so the
                // body is rebuilt from the remaining applied entries and checked again.
                cpBody = null; cpCount = 0;
                body = AddShapes(false, null);
                whyDamage = BodyWriter.Damage(target, body, faults0);
                reasons.Insert(0, $"{regionsInPieces} large shape(s) could be built only in part " +
                    $"and {(regionsInPieces == 1 ? "was" : "were")} left out whole");
            }
            if (missed > 0)
            {
                Log.Warn("Relief", $"{missed} shape(s) not made" +
                    (reasons.Count > 0 ? ": " + string.Join("; ", reasons.Distinct()) : ""));
                // Each reason is cut at its first " (", so "3 would have damaged the body (left
                // out: …)" becomes "3 would have damaged the body".
                result.MissedWhy = string.Join("; ", reasons.Distinct()
                    .Select(w => w.Split(new[] { " (" }, 2, StringSplitOptions.None)[0]));
            }

            // Plugs placed before the loop and relief bodies accepted in it both count as placed.
            result.Bodies.Placed = applied.Count + placed.Count;
            result.Placements.AddRange(placed);   // plugs were placed before
            result.Placements.AddRange(applied.Where(t => t.Placement.HasValue)
                .Select(t => t.Placement.Value));
            // When plugs were placed and no parallel webs exist, no tool list is reported;
            // otherwise the kept bodies of the accepted entries are.
            result.ReliefTools = placed.Count > 0 && result.ParallelWebs == null ? null
                : applied.Select(t => t.Kept).ToList();
            result.ShapesDrawn = result.Bodies.Placed;
            result.BodiesWord = "shapes";
            result.ShapesMissed = missed;
            if (open > 0 || missed > 0 || reasons.Count > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                    + (open > 0 ? $"{open} open curve(s) left out " +
                        $"(a relief needs closed shapes: a Line width makes them bands)" : "")
                    + (missed > 0 ? $"{(open > 0 ? "; " : "")}{missed} shape(s) not made" +
                        (reasons.Count > 0 ? ": " + string.Join("; ", reasons.Distinct()) : "") : "");
            if (whyDamage == null && emboss && applied.Count > 0)
            {
                // Beyond the target itself a relief may stand up to its own
                // height above the surface, not further out.
                var tb = target.GetBodyBox() as double[];
                var nb = body.GetBodyBox() as double[];
                // GetBodyBox gives the minimum x, y, z and then the maximum x, y, z. For a 50 × 30
                // × 10 mm part, h = 0.5 mm and deepest depth 1, the limit is 0.5 + 5 = 5.5 mm, and
                // gap is the furthest the new box sticks out on any side.
                if (tb != null && nb != null && tb.Length >= 6 && nb.Length >= 6)
                {
                    double span = System.Math.Max(tb[3] - tb[0],
                        System.Math.Max(tb[4] - tb[1], tb[5] - tb[2]));
                    double limit = h * System.Math.Max(1, regions.Count > 0
                        ? regions.Max(r2 => r2.Depth) : 1) + System.Math.Max(2e-3, 0.1 * span);
                    double gap = 0;
                    for (int c = 0; c < 3; c++) gap = System.Math.Max(gap,
                        System.Math.Max(tb[c] - nb[c], nb[c + 3] - tb[c + 3]));
                    if (gap > limit)
                        whyDamage = $"the result reaches {gap * 1000:0.#} mm beyond the body " +
                            $"for a height of {h * 1000:0.##} mm";
                }
            }

            // Deboss: a subtraction that takes off more than planned is
            // disproved by the volume.
            if (whyDamage == null && !emboss && solidTarget && applied.Count > 0)
            {
                // The tracked volume stands unless a replay or a rebuild of pieces changed the
                // body, in which case it is measured again.
                double done = replays2.Length == 0 && regionsInPieces == 0 ? volume : BodyWriter.Size(body);
                if (Overdone(applied.Select(t => t.From), done, startVolume))
                    whyDamage = $"it took {(startVolume - done) * 1e9:0.#} mm³ " +
                        $"for {Planned(applied.Select(t => t.From)) * 1e9:0.#} mm³ planned";
            }
            // Throwing here discards the working body, so the part keeps its state from before the
            // relief.
            if (whyDamage != null)
                throw new System.InvalidOperationException("the " + (emboss ? "emboss" : "deboss") +
                    " damaged the body (" + whyDamage + replays2 + "); the part is left unchanged.");

            if (slivers > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                    + $"{slivers} sliver(s) at the margin left out (too small to build)";
            result.Seconds = timer.Elapsed.TotalSeconds;
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            // The summary joins onto MapperInfo with " · ", and the window part appears only when
            // windows were used.
            result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                + $"{regions.Count} region(s) in {result.Seconds:0.0} s ({ReliefTimes()}"
                + (every > 1 ? $"; {volumesTaken} volume check(s), the last window " +
                    $"{(every > 100000 ? "all the rest" : every + " shapes")}" : "")
                + (windowsRedone > 0 ? $", {windowsRedone} window(s) redone in halves" : "")
                + ((replays + replaysSkipped) > 0
                    ? $", {replays} replay(s) after a failed boolean, {replaysSkipped} not needed" : "")
                + (retriedInPieces > 0 ? $", {retriedInPieces} refused region(s) made in pieces" : "")
                + ")";
            return body;

            void Dbg(string text)
            {
                if (CrashTrail.On) CrashTrail.Mark(string.Format("relief {0:0.0} s: {1}", trailClock.Elapsed.TotalSeconds, text));
            }
            // The steps below run on a ReliefReplay that holds the state above while they run; the
            // locals take back what they changed.
            T Run<T>(Func<ReliefReplay, T> step)
            {
                var j = new ReliefReplay
                {
                    trailClock = trailClock, target = target, faults0 = faults0, solidTarget = solidTarget, regions = regions,
                    h = h, applied = applied, mapper = mapper, modeler = modeler, emboss = emboss, op = op, cpCount = cpCount,
                    replays = replays, replayPerTool = replayPerTool, copySeconds = copySeconds, cpBody = cpBody, body = body,
                    ct = ct, lastHurt = lastHurt, result = result, missed = missed, every = every, volumesTaken = volumesTaken,
                    faultyForms = faultyForms, toolsFaulty = toolsFaulty, touched = touched, stepChecks = stepChecks,
                    volume = volume, replaysSkipped = replaysSkipped, inPieces = inPieces, piecesOf = piecesOf,
                    retriedInPieces = retriedInPieces, reasons = reasons, window = window, windowVolume = windowVolume,
                    windowStart = windowStart, windowsRedone = windowsRedone
                };
                try { return step(j); }
                finally
                {
                    cpCount = j.cpCount; replays = j.replays; replayPerTool = j.replayPerTool; copySeconds = j.copySeconds;
                    cpBody = j.cpBody; body = j.body; lastHurt = j.lastHurt; missed = j.missed; every = j.every;
                    volumesTaken = j.volumesTaken; toolsFaulty = j.toolsFaulty; touched = j.touched; volume = j.volume;
                    replaysSkipped = j.replaysSkipped; retriedInPieces = j.retriedInPieces; windowVolume = j.windowVolume;
                    windowStart = j.windowStart; windowsRedone = j.windowsRedone;
                }
            }
            bool Upd(int ri, bool alone) => Run(j => j.Upd(ri, alone));
            void Settle() => Run(j => { j.Checkpoint(); return 0; });
            void Flush() => Run(j => { j.Flush(); return 0; });
            string CheckDamage() => Run(j => j.CheckDamage());
            Body2 AddShapes(bool check, Body2 faulty) => Run(j => j.Replay(check, faulty));
            bool Overdone(IEnumerable<int> rs, double done, double from) => Run(j => j.TooMuch(rs, done, from));
            double Planned(IEnumerable<int> rs) => Run(j => j.PlannedVolumeOf(rs));
        }

        /// <summary>
        /// Adds (emboss) or subtracts (deboss) the tools one by one; a failed
        /// boolean, a size that went the wrong way or new damage gives null.
        /// </summary>
        public static Body2 ApplyReliefTools(Body2 target, IList<Body2> tools, bool emboss,
            out string damage, double? knownSize = null, Body2 faultsOf = null, bool inPlace = false)
        {
            // Any failed boolean rejects the whole list; the size and damage checks run once,
            // after all the tools.
            damage = null;
            int op = emboss ? (int)swBodyOperationType_e.SWBODYADD
                            : (int)swBodyOperationType_e.SWBODYCUT;
            Body2 body = inPlace ? target : BaseOf(target);
            // The slack is relative: a 1e-5 m³ body (10,000 mm³) allows 1e-11 + 1e-12 m³ of drift
            // before the size counts as going the wrong way.
            double before = knownSize ?? BodyWriter.Size(target);
            double slack = 1e-6 * before + 1e-12;
            foreach (var tool in tools)
            {
                var next = BodyWriter.Apply(body, tool, op, out bool _);
                if (next == null) { damage = "a boolean failed"; return null; }
                body = next;
            }
            double after = BodyWriter.Size(body);
            // The negated comparison also rejects a NaN size; an emboss may not shrink past the
            // slack and a deboss may not grow past it.
            if (!(after > 1e-12) || (emboss ? after < before - slack : after > before + slack))
            {
                damage = "the size went the wrong way";
                return null;
            }
            // Damage is judged against faultsOf when one is given, otherwise against the original
            // target.
            damage = BodyWriter.Damage(faultsOf ?? target, body, null, after, out int _);
            if (damage != null) return null;
            return body;
        }

        // A flat cutter: the loop mapped onto the faces, projected onto the
        // tangent plane at its middle, trimmed and thickened both ways.
        private static Body2 PlaneCutter(Modeler modeler, SurfaceMapper mapper,
            Vec2[] loop, double h, out string why)
        {
            why = null;
            // Smoothing runs before the winding test, so the sum and the anchor use the smoothed
            // points.
            loop = Smooth(loop, true);                  // a visibly round cut
            // The shoelace sum is twice the signed area: the square (0,0), (1,0), (1,1), (0,1)
            // gives +2 and is kept, while the reverse order gives -2 and is reversed.
            double sum = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                var p = loop[i]; var q = loop[(i + 1) % loop.Length];
                sum += p.X * q.Y - q.X * p.Y;
            }
            if (sum < 0) loop = loop.Reverse().ToArray();   // counterclockwise
            // The anchor is the mean of the vertices, not the area centroid, so densely sampled
            // stretches of the loop pull it toward them.
            var anchor = new Vec2(loop.Average(p => p.X), loop.Average(p => p.Y));
            var origin = mapper.Frame(anchor);
            if (origin == null) { why = "its middle is off the faces"; return null; }
            var o = origin.Value.Origin;
            var normal = origin.Value.Normal;
            var xdir = origin.Value.X;
            var verts = new List<double>();
            double far = 0;
            // Repeating the first point closes the curve handed to Curve3.
            foreach (var p in loop.Concat(new[] { loop[0] }))
            {
                var q = mapper.Map(p);
                if (q == null) { why = "it leaves the faces"; return null; }
                // depth is the signed distance of the mapped point from the tangent plane; far
                // keeps the largest, so the cutter's thickness covers the curvature under the
                // loop.
                double depth = (q.Value - o).Dot(normal);
                far = System.Math.Max(far, System.Math.Abs(depth));
                var flat = q.Value - normal * depth;        // project onto the plane
                verts.Add(flat.X); verts.Add(flat.Y); verts.Add(flat.Z);
            }
            var surface = modeler.CreatePlanarSurface2(
                new[] { o.X, o.Y, o.Z }, new[] { normal.X, normal.Y, normal.Z },
                new[] { xdir.X, xdir.Y, xdir.Z }) as Surface;
            var curve = GeoBuilder.Curve3(modeler, verts.ToArray());
            var sheet = surface == null || curve == null ? null
                : surface.CreateTrimmedSheet5(new Curve[] { curve }, false, 1e-5) as Body2;
            if (sheet == null) { why = "SOLIDWORKS could not trim a plane by it"; return null; }
            // A solid cutter, thickened both ways by the height plus its
            // deepest depth and a millimetre.
            var solid = modeler.ThickenSheet(sheet, h + far + 0.001,
                (int)swThickenDirection_e.swThickenDirection_Both);
            if (solid == null) why = "SOLIDWORKS could not thicken its plane";
            return solid;
        }

        // --- Preview ---

        /// <summary>
        /// The outlines the split would draw on the faces: what Apply
        /// does up to the plugs, without writing a body.
        /// </summary>
        public static List<(IList<Vec3> Points, bool Closed)> SplitPreview(SldWorks app,
            IList<Face2> faces, PatternSettings s, GenerateResult result,
            IProgress<GenerateProgress> progress = null,
            System.Threading.CancellationToken ct = default)
        {
            var timer = Stopwatch.StartNew();
            var report = new ProgressThrottle(progress);
            report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces", 0, 0);
            // The preview reuses the same measure, compose and limit steps as a build, so its
            // outlines match what a split would use.
            var mapper = Measure(app, null, faces, s, result);
            report.Send("Composing pattern", 0, 0);
            var shapes = LimitShapes(Compose(mapper, s, result), s, result);
            var regions = Relief2D.Regions(shapes, out int open, out int slivers, s.FillGapsBelow);
            // Open strokes that reach from edge to edge of the outline can still split the faces,
            // so they are drawn and no longer counted as open.
            var thin = Relief2D.EdgeToEdge(shapes, mapper.Outline, 0.2);
            open -= thin.Count;

            result.Bodies = new BodyStats();
            result.BodiesWord = "shapes to split";
            var lines = new List<(IList<Vec3>, bool)>();
            int skipped = 0;
            for (int r = 0; r < regions.Count; r++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send("Preview", r, regions.Count);
                // A region whose outer loop and holes all fail to map to at least two points is
                // counted as skipped.
                int mark = lines.Count;
                Poly(regions[r].Outer, true); foreach (var hole in regions[r].Holes) Poly(hole, true);
                if (lines.Count == mark) skipped++;
            }
            int thinMark = lines.Count;
            foreach (var seg in thin) Poly(seg, false);
            int thinSkipped = thin.Count - (lines.Count - thinMark);
            result.Bodies.Placed = regions.Count - skipped + thin.Count - thinSkipped;
            result.ShapesDrawn = result.Bodies.Placed;
            result.ShapesMissed = skipped + thinSkipped;
            if (open > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                    + $"{open} open curve(s) left out " +
                    $"(an open curve splits only from edge to edge: Margin 0 — or give the lines a Line width)";
            if (slivers > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                    + $"{slivers} sliver(s) at the margin left out (too small to build)";
            result.SurfaceQueries = mapper.Queries;
            // No body is written, so the whole time is mapping time.
            result.Seconds = result.MapSeconds = timer.Elapsed.TotalSeconds;
            return lines;

            // Points that fall off the faces are dropped rather than splitting the line, and a
            // polyline needs at least two points to be kept.
            void Poly(Vec2[] cells, bool closed)
            {
                var pts = Smooth(cells, closed).Select(p => mapper.Map(p)).Where(p => p != null)
                    .Select(p => p.Value).ToList();
                if (pts.Count > 1) lines.Add((pts, closed));
            }
        }
    }
}
