/*
 * Puts a relief onto the picked faces by measuring them, composing and limiting the shapes, and
 * turning them into closed 2-D regions. When the settings and switches allow it, a single sewn
 * skin is tried first; otherwise, or when the skin gives up, the regions are cut through
 * BuildReliefFrom. The skin path may also call BuildReliefFrom for shapes its plan leaves out,
 * either before it finishes the skin or after it. Static state is shared across runs: SkinRefused
 * (read and written under its own lock), SkinLevelReached, SkinSewnAndRefused and ReliefSeconds.
 * When a skin attempt is abandoned, the result fields it changed are reset so the fallback reports
 * on its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>
        /// Works in a fixed order: measure, compose, build the regions and log them, wrap the
        /// regions around the pieces when not pulling, try the skin, then fall back. It returns the
        /// skinned body, the cut body, or the untouched target in the DEV skin-only case.
        /// </summary>
        public static Body2 BuildRelief(SldWorks app, IList<Face2> faces, Body2 target,
            PatternSettings s, GenerateResult result, IProgress<GenerateProgress> progress = null,
            CancellationToken ct = default(CancellationToken))
        {
            var sw = Stopwatch.StartNew();
            // Per-run timings start at zero so that nothing from an earlier run is carried into
            // this one.
            System.Array.Clear(ReliefSeconds, 0, ReliefSeconds.Length);
            var throttle = new ProgressThrottle(progress);
            throttle.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces");

            SurfaceMapper mapper = Measure(app, null, faces, s, result);
            throttle.Send("Composing pattern");
            var shapes = LimitShapes(Compose(mapper, s, result), s, result);
            // Only closed regions come back; the counts of open curves and margin slivers are
            // passed down so the final message can report what was left out.
            var regions = Relief2D.Regions(shapes, out int open, out int slivers, s.FillGapsBelow);
            DumpShapes("build", regions, s);

            // This block only writes to the log, and any exception raised while describing the run
            // is caught so it cannot stop the build.
            try
            {
                // Net area is each outer loop minus its holes, e.g. an outer loop of 100 mm² with
                // a 20 mm² hole counts as 80 mm²; the log multiplies the total by the relief
                // height to give a volume.
                double totalMm2 = regions.Sum(r => Math.Abs(Relief2D.SignedArea(r.Outer))
                    - r.Holes.Sum(hl => Math.Abs(Relief2D.SignedArea(hl))));
                // The sizes are sorted so that index 0, the last index and Count/2 give the
                // smallest, the largest and the median, e.g. with 5 regions the median is at index
                // 2.
                var sizesMm2 = regions.Select(r => Math.Abs(Relief2D.SignedArea(r.Outer)))
                    .OrderBy(x => x).ToList();
                Log.Info("Relief", $"asked for (settings {Print(s)}): {shapes.Count} shape(s) kept " +
                    $"(their size factor {(shapes.Count > 0 ? shapes.Min(k => k.Scale) : 0):0.###} … " +
                    $"{(shapes.Count > 0 ? shapes.Max(k => k.Scale) : 0):0.###}, mean " +
                    $"{(shapes.Count > 0 ? shapes.Average(k => k.Scale) : 0):0.###}), " +
                    $"{regions.Count} region(s) of {(sizesMm2.Count > 0 ? sizesMm2[0] : 0):0.##} … " +
                    $"{(sizesMm2.Count > 0 ? sizesMm2[sizesMm2.Count - 1] : 0):0.##} mm² (median " +
                    $"{(sizesMm2.Count > 0 ? sizesMm2[sizesMm2.Count / 2] : 0):0.##}), {totalMm2:0.#} mm² in all — " +
                    $"× {s.ReliefHeight:0.###} mm = {totalMm2 * s.ReliefHeight:0.#} mm³; " +
                    $"{s.Modifiers.Count(md => md.Enabled)} modifier(s) on: " +
                    $"{string.Join(", ", s.Modifiers.Where(md => md.Enabled).Select(md => md.GetType().Name + " → " + md.Target))}");
            }
            catch (Exception e) { Log.Info("Relief", "asked for: not described (" + e.Message + ")"); }

            // Keeps the regions as they were before AroundPieces, so the skin can use those
            // unwrapped regions when it follows the walls and no pull is set.
            List<ReliefRegion> build = regions;
            if (!s.PullOn)
            {
                regions = Relief2D.AroundPieces(regions, WayAround(mapper.Outline));
            }

            // The skin is tried only when every one of these switches agrees; if any fails,
            // control goes straight to the cutting build at the end.
            if (s.ParallelWalls && SkinBuilder.Enabled && (result.NamesKept || SkinBuilder.AnyFeature)
                && (!s.PullOn || PatternSettings.SkinAlongPulls) && ParallelFaultTest < 0 && !ParallelByShape)
            {
                string mapperInfo = result.MapperInfo;
                // The same settings on the same faces meet the same refusal, so the level reached last
                // time is remembered under this key.
                string key = s.ToXml() + "|" + faces.Count + "|" + string.Join(",",
                    ((faces[0].GetBox() as double[]) ?? new double[0]).Select(v => Math.Round(v, 6)));
                // Levels: 0 means try the skin the normal way, 1 means go straight to the
                // skin-first order, and 2 or more means skip the skin altogether.
                int refusedAt;
                lock (SkinRefused)
                {
                    refusedAt = SkinRefused.TryGetValue(key, out int known) ? known : 0;
                }
                // Seeding SkinLevelReached with the remembered level means nothing is written back
                // unless the attempt moves it.
                SkinLevelReached = refusedAt;
                Body2 skinned = refusedAt >= 2 ? null : BuildReliefSkinned(app, faces, target, s, result, ct, mapper,
                    SkinBuilder.FollowWalls && !s.PullOn ? build : regions, open, slivers, sw, throttle,
                    out var sewnAndRefused, refusedAt >= 1);
                if (SkinLevelReached != refusedAt)
                {
                    lock (SkinRefused)
                    {
                        // The memory is bounded: once it holds more than 64 keys, it is emptied
                        // before the new level is stored.
                        if (SkinRefused.Count > 64) SkinRefused.Clear();
                        SkinRefused[key] = SkinLevelReached;
                    }
                }
                // A non-null body means the skin succeeded, and the cutting fallback is skipped.
                if (skinned != null)
                {
                    return skinned;
                }
                // What the skin did to the result before it was given up on is undone, so the build
                // below reports its own way.
                result.MapperInfo = mapperInfo;
                result.SkinBuilt = false;
                result.ReliefTools = null; result.ParallelWebs = null; result.SkinSheets = null;
                // In the DEV skin-only mode, the target is returned unchanged instead of being
                // cut.
                if (DevSkinOnly)
                {
                    result.MapperInfo = mapperInfo + " · DEV: the skin refused, nothing else built";
                    return target;
                }
            }
            // Fallback build: the regions, wrapped when not pulling, are cut with no pull run and
            // no plugs.
            return BuildReliefFrom(app, faces, target, s, result, ct, mapper, regions,
                open, slivers, sw, throttle, null, false);
        }

        /// <summary>Drops every remembered skin refusal.</summary>
        internal static void ForgetSkinRefusals()
        {
            // Takes the same lock the readers and writers use, so clearing cannot interleave with
            // a lookup or store.
            lock (SkinRefused) SkinRefused.Clear();
        }

        /// <summary>
        /// Returns null whenever the skin cannot be used, and sets sewnAndRefused when a planned
        /// skin was refused when it was finished. Leftover shapes are either cut from the target
        /// before the skin is finished on the cut body, or cut from the finished skin afterwards in
        /// the skin-first order; a successful skin-first run records level 1, and any refusal
        /// records level 2.
        /// </summary>
        static Body2 BuildReliefSkinned(SldWorks app, IList<Face2> faces, Body2 target, PatternSettings s,
            GenerateResult result, CancellationToken ct, SurfaceMapper mapper, List<ReliefRegion> regions,
            int open, int slivers, Stopwatch timer, ProgressThrottle report, out bool sewnAndRefused,
            bool skinFirst = false)
        {
            // Both the out flag and the static flag start cleared, so a success leaves neither
            // set.
            sewnAndRefused = SkinSewnAndRefused = false;
            var modeler = (Modeler)app.GetModeler();
            bool emboss = s.ShapesTo == ShapeOutput.Emboss;
            // Converts millimetres to the API's metres with a floor of 0.001 mm, e.g. 0.5 mm gives
            // 0.0005.
            double height = Math.Max(0.001, s.ReliefHeight) / 1000.0;
            report.Send(emboss ? "Embossing" : "Debossing");

            // Diagnostic logging only: box values are scaled by 1000 to millimetres and areas by
            // 1e6 to mm².
            if (SkinBuilder.Dump)
            {
                Log.Info("Relief", "skin dump: picked faces " + string.Join(" | ", faces.Select(f =>
                {
                    double[] box = f.GetBox() as double[] ?? new double[6];
                    return string.Format("area {0:0.000000} mm², box {1}, {2} edges", f.GetArea() * 1e6,
                        string.Join(" ", box.Select(v => (v * 1000).ToString("0.000000", CultureInfo.InvariantCulture))),
                        f.GetEdgeCount());
                })) + string.Format("; outline {0} loop(s), {1} region(s), first centres {2}",
                    mapper.Outline?.Loops?.Count ?? 0, regions.Count,
                    string.Join(" ", regions.Take(3).Select(r =>
                        string.Format("({0:0.000000}, {1:0.000000})", r.Centre.X, r.Centre.Y)))));
            }

            PullRun pull = null;
            Dictionary<ReliefRegion, Vec3> pullDir = null;
            // When pulling, each region with real height is judged by Demould, and only the
            // regions that pass get a pull direction; the lookup handed to Plan gives null for all
            // the others.
            if (s.PullOn)
            {
                pull = PullRun.Start(target, s);
                if (s.TrimsAtParting)
                {
                    regions = TrimAtParting(mapper, regions, s, height, emboss, pull);
                }
                pullDir = new Dictionary<ReliefRegion, Vec3>();
                foreach (var region in regions)
                {
                    // Skips regions whose built height is under 1e-6 m, e.g. depth 0.001 times
                    // height 0.0005 gives 5e-7.
                    if (region.Depth * height < 1e-6) continue;
                    PullShape shape = PullShapeOf(mapper, region, height, emboss);
                    PullVerdict verdict = shape == null ? null : Demould.Judge(shape, s.Pulls, s.DraftAngle, pull.Shadow);
                    if (verdict != null && verdict.Ok)
                    {
                        pullDir[region] = verdict.Pull;
                    }
                }
            }

            // Plan returns null with a reason when the skin cannot be laid out; the draft angle is
            // used only with pulls.
            var plan = SkinBuilder.Plan(modeler, mapper, faces, target, regions, emboss, height, out string why,
                pullDir == null ? null : new Func<ReliefRegion, Vec3?>(r => pullDir.TryGetValue(r, out var dir) ? dir : (Vec3?)null),
                s.PullOn ? s.DraftAngle : 0);
            if (plan == null)
            {
                Log.Info("Relief", "not as a skin: " + why);
                return null;
            }

            if (pull != null)
            {
                // Regions the plan took that have a pull direction are added to the pull run;
                // keying Regions by the verdict count before each Add keeps Regions, Shapes and
                // Verdicts aligned.
                var left = new HashSet<ReliefRegion>(plan.Rest);
                foreach (var region in regions)
                {
                    if (!left.Contains(region) && pullDir.ContainsKey(region))
                    {
                        PullShape shape = PullShapeOf(mapper, region, height, emboss);
                        pull.Regions[pull.Verdicts.Count] = region;
                        pull.Shapes.Add(shape);
                        pull.Verdicts.Add(Demould.Judge(shape, s.Pulls, s.DraftAngle, pull.Shadow));
                    }
                }
            }

            Body2 body = target;
            // The leftover shapes are cut only if the plan left some and the DEV switch does not
            // skip them.
            bool cutRest = plan.Rest.Count > 0 && !DevSkipRest;
            List<ReliefRegion> rest = !cutRest ? null
                : SkinBuilder.FollowWalls && !s.PullOn ? Relief2D.AroundPieces(plan.Rest, WayAround(mapper.Outline)) : plan.Rest;
            // Plugs are used only without a pull run and when the leftover count is not above
            // PlugsUpTo.
            bool plugs = cutRest && pull == null && !(rest.Count > PlugsUpTo);
            // Saved so the message can be restored if the cut-first order is abandoned for the
            // skin-first one.
            string mapperInfo = result.MapperInfo;
            if (plan.Rest.Count > 0 && DevSkipRest)
            {
                Log.Info("Relief", $"DEV: {plan.Rest.Count} shape(s) the skin does not take left out");
            }

            // The shapes the skin does not take are cut out by the ordinary build.
            Body2 CutRest(Body2 from) => BuildReliefFrom(app, faces, from, s, result, ct, mapper, rest,
                open, slivers, timer, report, pull, plugs);

            SkinBuilder.Built built = null;
            string refusal = null;
            // The skin-first order is taken at once only when the caller asked for it, shapes are
            // left over, no pull is set and SkinSecondTry is on.
            bool skinFirstNow = skinFirst && cutRest && pull == null && SkinSecondTry;
            if (!skinFirstNow)
            {
                if (plan.Rest.Count > 0)
                {
                    Log.Info("Relief", $"skin: {plan.Made.Count} shape(s) planned, {plan.Rest.Count} left to the build before it ({plan.RestWhy})");
                }
                if (cutRest)
                {
                    // The leftovers are cut first; a null body aborts the skin.
                    if ((body = CutRest(target)) == null) return null;
                }
                ct.ThrowIfCancellationRequested();
                report.Send(emboss ? "Embossing" : "Debossing");
                // body == target tells Finish whether the body it receives is still the untouched
                // target.
                built = SkinBuilder.Finish(modeler, plan, body, body == target, target, true, out refusal);
                if (built == null)
                {
                    Log.Info("Relief", "not as a skin: " + refusal);
                    sewnAndRefused = SkinSewnAndRefused = true;
                    SkinLevelReached = 2;
                    // A second try is made only where the skin-first order can apply: leftovers
                    // exist, there is no pull run and SkinSecondTry is on.
                    if (!cutRest || pull != null || !SkinSecondTry)
                    {
                        return null;
                    }
                    skinFirstNow = true;
                    // Clears what the cut-first build wrote into the result, then replans without
                    // pull directions and with zero draft.
                    result.MapperInfo = mapperInfo;
                    result.Bodies = null;
                    result.Placements = null;
                    result.ReliefTools = null;
                    result.ParallelWebs = null;
                    plan = SkinBuilder.Plan(modeler, mapper, faces, target, regions, emboss, height, out why, null, 0);
                    if (plan == null)
                    {
                        Log.Info("Relief", "not as a skin, the second try: " + why);
                        return null;
                    }
                    // Cleared so the skin-first branch below builds the skin anew.
                    built = null;
                }
            }

            if (skinFirstNow)
            {
                Log.Info("Relief", $"skin first: {plan.Made.Count} shape(s) onto the faces as they came in, the {plan.Rest.Count} other(s) cut out after it ({plan.RestWhy})");
                ct.ThrowIfCancellationRequested();
                report.Send(emboss ? "Embossing" : "Debossing");
                // The skin goes onto the untouched target first, and the leftovers are then cut
                // from the skinned body.
                built = SkinBuilder.Finish(modeler, plan, target, true, target, true, out refusal);
                if (built == null)
                {
                    Log.Info("Relief", "not as a skin, the skin first: " + refusal);
                    sewnAndRefused = SkinSewnAndRefused = true;
                    SkinLevelReached = 2;
                    return null;
                }
                Log.Info("Relief", built.Note);
                Body2 cut = CutRest(built.Body);
                int placed = result.Bodies?.Placed ?? 0;
                // Tolerated misses are a tenth of the leftovers but at least one, e.g. 25
                // leftovers allow 2, so 23 placed is accepted and 22 is not.
                int mayMiss = SkinFirstMayMiss ? Math.Max(1, rest.Count / 10) : 0;
                if (cut != null && placed < rest.Count && placed >= rest.Count - mayMiss)
                {
                    Log.Info("Relief", $"skin first: {rest.Count - placed} of the {rest.Count} other shape(s) could not be cut out after it — left out");
                }
                if (cut == null || placed < rest.Count - mayMiss)
                {
                    Log.Info("Relief", "not as a skin, the skin first: " + (cut == null
                        ? "the other shapes could not be cut out after it"
                        : $"only {placed} of the {rest.Count} other shape(s) could be cut out after it"));
                    sewnAndRefused = SkinSewnAndRefused = true;
                    SkinLevelReached = 2;
                    return null;
                }
                built.Body = cut;
                // Success here stores level 1, so the next run with the same key goes straight to
                // this order.
                SkinLevelReached = 1;
                sewnAndRefused = SkinSewnAndRefused = false;
            }
            else
            {
                Log.Info("Relief", built.Note);
            }

            result.SkinBuilt = true;
            // The pull account is made only when the skin took every shape.
            if (pull != null && plan.Rest.Count == 0)
            {
                result.Pull = pull.Account(s);
                built.UserNote = result.Pull.Note + "; " + built.UserNote;
            }
            // When no leftovers were cut, the skin's plan alone supplies the counts and placements.
            if (!cutRest)
            {
                result.Bodies = new BodyStats { Placed = plan.Made.Count };
                result.Placements = plan.Made;
                result.ShapesDrawn = plan.Made.Count;
                result.BodiesWord = "shapes";
                result.ShapesMissed = 0;
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") + built.UserNote;
                if (open > 0)
                {
                    result.MapperInfo += $" · {open} open curve(s) left out (a relief needs closed shapes: a Line width makes them bands)";
                }
                if (slivers > 0)
                {
                    result.MapperInfo += $" · {slivers} sliver(s) at the margin left out (too small to build)";
                }
            }
            else
            {
                // Otherwise the cutting build has already filled the counts, so the skin's shapes
                // are added to them and its placements go first.
                result.Bodies.Placed += plan.Made.Count;
                result.Placements = plan.Made.Concat(result.Placements ?? new List<BodyPlacement>()).ToList();
                result.ShapesDrawn += plan.Made.Count;
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") + built.UserNote;
            }
            if (plan.Rest.Count == 0)
            {
                result.ReliefTools = new List<Body2>();
                result.ParallelWebs = null;
            }
            result.SkinSheets = built.Sheets;
            result.SkinSheetFace = built.SheetFace;
            result.SkinSheetAt = built.SheetAt;
            result.SkinTagged = built.Tagged;
            // In the skin-first order, and also when shapes cross and are not kept, the tools,
            // webs and sheets are cleared from the result.
            if (skinFirstNow)
            {
                result.ReliefTools = null;
                result.ParallelWebs = null;
                result.SkinSheets = null;
            }
            if (built.Across > 0 && !SkinBuilder.AcrossKept)
            {
                result.ReliefTools = null;
                result.ParallelWebs = null;
                result.SkinSheets = null;
            }
            result.Seconds = timer.Elapsed.TotalSeconds;
            // The writing time is the total time less the time spent mapping.
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return built.Body;
        }

        /// <summary>
        /// A region as the pull check sees it: about 24 points of its outline on the faces, with
        /// their normals, and its middle; null where fewer than three outline points lie on them.
        /// </summary>
        static PullShape PullShapeOf(SurfaceMapper mapper, ReliefRegion region, double height, bool emboss)
        {
            int step = Math.Max(1, region.Outer.Length / 24);
            var spots = region.Outer.Where((_, i) => i % step == 0).Select(p => mapper.Frame(p))
                .Where(f => f != null).Select(f => f.Value).ToList();
            if (spots.Count < 3) return null;
            // The middle is the region's centre, or its first spot where the centre is off the faces.
            var middle = mapper.Frame(region.Centre) ?? spots[0];
            return new PullShape
            {
                Outline = spots.Select(f => f.Origin).ToArray(), Normals = spots.Select(f => f.Normal).ToArray(),
                Middle = middle.Origin, MiddleNormal = middle.Normal, MiddleX = middle.X,
                Depth = region.Depth * height, Emboss = emboss
            };
        }

        /// <summary>
        /// The regions across a parting line cut there: each part is where the faces look along
        /// one pull by more than the draft, the first pull taking its part first; where the faces
        /// take no pull a strip stays free. The other regions come back as they are, and the run
        /// counts the ones trimmed.
        /// </summary>
        static List<ReliefRegion> TrimAtParting(SurfaceMapper mapper, List<ReliefRegion> regions, PatternSettings s,
            double height, bool emboss, PullRun pull)
        {
            var rule = new ReliefPull(s.Pulls, s.DraftAngle, true, UnfitRelief.BuildAnyway);
            var kept = new List<ReliefRegion>();
            foreach (var r in regions)
            {
                var shape = PullShapeOf(mapper, r, height, emboss);
                var verdict = shape == null ? null : Demould.Judge(shape, s.Pulls, s.DraftAngle, pull.Shadow);
                if (verdict == null || verdict.Fail != PullFail.AcrossParting) { kept.Add(r); continue; }
                // A grid of about 48 steps across the region; the parts keep one step apart.
                double step = Math.Max(0.05, Math.Max(r.Outer.Max(p => p.X) - r.Outer.Min(p => p.X),
                    r.Outer.Max(p => p.Y) - r.Outer.Min(p => p.Y)) / 48);
                var taken = new Clipper2Lib.PathsD();
                var parts = new List<ReliefRegion>();
                for (int label = 0; label < 2 * rule.Count; label++)
                {
                    var d = rule.Pull(label).Normalized();
                    // How many degrees past the draft the faces look along this pull.
                    double? Past(Vec2 p)
                    {
                        var f = mapper.Frame(p);
                        return f == null ? (double?)null
                            : Math.Asin(Math.Max(-1.0, Math.Min(1.0, f.Value.Normal.Dot(d)))) * 180 / Math.PI - s.DraftAngle;
                    }
                    parts.AddRange(Relief2D.Where(r, Past, 0.5, step, taken, step, out var got));
                    taken.AddRange(got);
                }
                if (parts.Count == 0) { kept.Add(r); continue; }
                kept.AddRange(parts);
                pull.Trimmed++;
            }
            return kept;
        }
    }
}
