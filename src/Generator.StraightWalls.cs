/*
 * Adds straight-walled relief shapes to a solid by thickening the chosen faces into a layer,
 * turning each shape into a prism tool, cutting the tools into a web and joining that web with the
 * body. BuildReliefParallel keeps its working state in one ParallelRun, which the helpers read and
 * change, so its fields are reset before each pass that relies on them. It first settles the
 * layer's height and side, then builds the tools, cuts the web, and joins it whole. If that join
 * fails it joins shape by shape, and if the result is damaged it rebuilds without shapes that only
 * grazed the faces or searches for the damaging ones by bisection. Shapes it cannot build go back
 * to the caller or to the pull, and centres of damaging shapes are kept in FaultyShapes for later
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        // The state shared by the straight-walls build and its helpers.
        private sealed partial class ParallelRun
        {
            /// <summary>
            /// The height passed in by the caller; the layer and the prisms use hh instead.
            /// </summary>
            public double h;
            public Modeler modeler;
            public SurfaceMapper mapper;
            public Body2 target;
            public System.Threading.CancellationToken ct;
            public ProgressThrottle report;
            public bool emboss;
            /// <summary>
            /// The tallest height among the shapes that act, and so the thickness of the whole
            /// layer.
            /// </summary>
            public double hh;
            /// <summary>
            /// Extra length added to every prism, so each prism is eps taller than the layer is
            /// thick.
            /// </summary>
            public double eps;
            public int cut;
            public int add;
            public int common;
            /// <summary>
            /// A single sheet copied from all the faces, from which the layers are thickened; its
            /// bounding box also goes into the cache key.
            /// </summary>
            public Body2 sheet;
            public SurfaceFrame? at0;
            /// <summary>
            /// Which of the two thickening sides (0 or 1) lies outward for an emboss or inward for
            /// a deboss.
            /// </summary>
            public int side;
            /// <summary>
            /// One entry per built shape; every index used in met, use, refused, known and toolPath
            /// points into this list.
            /// </summary>
            public List<(ReliefRegion Region, Body2 Body, SurfaceFrame Frame)> tools;
            /// <summary>
            /// Starts empty for each build and is left to the helpers.
            /// </summary>
            public Dictionary<double, Body2> slabs;
            public Body2 lastCut;
            public int webApart;
            public int webRefused;
            /// <summary>
            /// True while the web is cut from the wall itself, not from the plain layer; copies of
            /// such a web are never kept for the cache.
            /// </summary>
            public bool clipped;
            /// <summary>
            /// The codes of refused cuts, possibly repeated; refused holds the tool indices whose
            /// cut was refused.
            /// </summary>
            public List<int> refusedCodes;
            public HashSet<int> refused;
            /// <summary>
            /// Per-cut times in ms; the report compares the first and last quarter only when at
            /// least eight were recorded.
            /// </summary>
            public List<double> cutMs;
            public double probeFirst;
            public double probeLast;
            public double vBody;
            public Body2 joinedBody;
            public double joinedVolume;
            /// <summary>
            /// The body from the first join of this build; under BaseFirst, web copies are handed
            /// back only if the final result is this body.
            /// </summary>
            public Body2 joinedOnFirst;
            public bool? through;
            /// <summary>
            /// Passed out as known0 only when its Faults count is zero or more.
            /// </summary>
            public ReliefKnown checked0;
            public int? targetFaults;
            /// <summary>
            /// One flag per tool, set when that tool changed the web; only flagged tools in rest go
            /// into use.
            /// </summary>
            public bool[] met;
            /// <summary>
            /// The tool indices that are still joined; each fallback shrinks this list.
            /// </summary>
            public List<int> use;
            /// <summary>
            /// The number of fault tests the bisection has run; the search stops at 60.
            /// </summary>
            public int tests;
        }

        /// <summary>
        /// Returns the joined body, or null with a reason in note, in which case every region stays
        /// in remaining. With a pull, failures are reported per tool through pull.NotBuilt instead.
        /// On success made holds one placement per joined shape, and layerHeight and layerSide
        /// describe the layer so the caller can rebuild it.
        /// </summary>
        private static Body2 BuildReliefParallel(SldWorks app, Modeler modeler, SurfaceMapper mapper,
            IList<Face2> faces, Body2 target, PatternSettings s, List<ReliefRegion> regions, bool emboss,
            double h, ProgressThrottle report, System.Threading.CancellationToken ct,
            out List<ReliefRegion> remaining, out List<BodyPlacement> made, out string note,
            out List<Body2> webCopies, out double layerHeight, out int layerSide, out ReliefKnown known0,
            PullRun pull = null, bool plugsFirst = false)
        {
            // Only these inputs are set here; every other field is set or reset below before the
            // step that reads it.
            var run = new ParallelRun
            {
                h = h, modeler = modeler, mapper = mapper, target = target, ct = ct, report = report, emboss = emboss
            };
            // Defaulting remaining to all regions means every early null return hands each shape
            // back for walls that follow the surface.
            remaining = regions;
            made = new List<BodyPlacement>();
            // LastPlugs is cleared at once, so plugs from an earlier build never outlive a failed
            // one.
            note = null; webCopies = null; layerHeight = 0; layerSide = 0; known0 = null; LastPlugs = null;
            string mode = pull != null ? "the part is left unchanged" : "built with walls that follow the surface";   // the same in every reason below
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The layer and prisms are joined to or cut from a solid, so other body types are
            // turned down before any work.
            if (target.GetType() != (int)swBodyType_e.swSolidBody)
            {
                note = "Straight walls need a solid: " + mode;
                return null;
            }
            // When no region acts, the build returns null with no note at all.
            var actionRegions = regions.Where(run.IsAction).ToList();
            if (actionRegions.Count == 0) return null;
            if (pull != null && s.TrimsAtParting) actionRegions = TrimAtParting(mapper, actionRegions, s, h, emboss, pull);
            // The layer is as thick as the tallest shape; a shape 0.5 mm high among 1 mm shapes
            // gets a 1 mm prism that ParallelMaxHeight cuts down below.
            run.hh = actionRegions.Max(run.HeightOf);
            // Counted only for the note, which names several heights when there are more than one.
            int heights = actionRegions.Select(run.HeightOf).Distinct().Count();
            run.eps = ParallelEps;
            int firstSide = 0, secondSide = 1;
            run.cut = (int)swBodyOperationType_e.SWBODYCUT;
            run.add = (int)swBodyOperationType_e.SWBODYADD;
            run.common = (int)swBodyOperationType_e.SWBODYINTERSECT;
            report.Send(emboss ? "Embossing: the layer" : "Debossing: the layer", 0, 0);
            // A null sheet ends the build before any thickening is tried.
            run.sheet = modeler.CreateSheetFromFaces(faces.Cast<Face2>().ToArray());
            if (run.sheet == null) { note = "Straight walls: the faces could not be copied as one sheet: " + mode; return null; }
            // Both sides are thickened, both must succeed, and they are compared below to find the
            // outer side.
            var layerAbove = run.ParallelLayer(run.hh, firstSide);
            var layerBelow = run.ParallelLayer(run.hh, secondSide);
            if (layerAbove == null || layerBelow == null)
            {
                note = string.Format(
                    "Straight walls: the faces cannot be thickened by {0:0.##} mm as a whole (a rounding tighter than that, a sharp edge between them): ", run.hh * 1000) + mode;
                return null;
            }
            // The first shape whose frame exists is the proof that at least one shape lies on the
            // faces.
            run.at0 = actionRegions.Select(run.FrameOf).FirstOrDefault(f => f.HasValue);
            if (!run.at0.HasValue) { note = "Straight walls: no shape's middle lies on the faces: " + mode; return null; }
            bool normalInward = run.ParallelNormalInward(layerAbove);
            bool bodyInward = run.ParallelNormalInward(layerBelow);
            // If both layers answer alike the outer side is ambiguous, and choosing one could
            // emboss into the body.
            if (normalInward == bodyInward) { note = "Straight walls: the faces' outer side could not be told: " + mode; return null; }
            // Embossing takes side 0 when the first layer's normal points inward and debossing
            // takes it when it does not; otherwise side 1 is used.
            run.side = emboss == normalInward ? firstSide : secondSide;

            // The clock runs on, so each later phase time is the total elapsed minus the earlier
            // phases.
            double tLayer = clock.Elapsed.TotalSeconds;
            // The tally left by the previous build is reset so the line's counts are this rebuild's alone.
            Array.Clear(PrismPaths, 0, PrismPaths.Length);
            Array.Clear(PrismOneCurve, 0, PrismOneCurve.Length);
            // Created once and shared by every prism built in the loop.
            var math = (MathUtility)app.GetMathUtility();
            run.tools = new List<(ReliefRegion Region, Body2 Body, SurfaceFrame Frame)>();
            // Parallel to tools; holds each tool's pull tag, which stays -1 without a pull.
            var toolPath = new List<int>();
            var layerRem = new List<ReliefRegion>();
            int spanning = 0, failed = 0; string failing = null;
            run.slabs = new Dictionary<double, Body2>();
            for (int i = 0; i < actionRegions.Count; i++)
            {
                var r = actionRegions[i];
                ct.ThrowIfCancellationRequested();
                report.Send(emboss ? "Embossing: the shapes" : "Debossing: the shapes", i, actionRegions.Count);
                // alarm is set by Prism and counts the shape as spanning too much curvature, not
                // as failed.
                bool alarm = false; int tag = -1;
                Body2 tool; SurfaceFrame? frame; string why;
                if (pull != null)
                    tool = PullTool(modeler, math, mapper, r, run.hh + run.eps, emboss, s, pull, out frame, out why, out tag);
                else
                {
                    // The outer prism's frame is handed to each hole's prism so the holes share
                    // its orientation.
                    tool = Prism(modeler, math, mapper, r.Outer, run.hh + run.eps, null, out frame, out alarm, out why);
                    if (tool != null)
                    {
                        foreach (var hole in r.Holes)
                        {
                            var hp = Prism(modeler, math, mapper, hole, run.hh + run.eps, frame, out _, out _, out why);
                            // A failed hole prism or a cut that returns no body drops the whole
                            // shape, not only the hole.
                            object[] rem = hp == null ? null : tool.Operations2(run.cut, hp, out _) as object[];
                            // why keeps Prism's own reason when it gave one and falls back to a
                            // generic one otherwise.
                            if (rem == null || rem.Length == 0) { tool = null; why = why ?? "a hole could not be cut out of it"; break; }
                            // When a hole splits the tool, the piece with the most faces is kept
                            // as the tool.
                            tool = rem.Cast<Body2>().OrderByDescending(b => b.GetFaceCount()).First();
                        }
                    }
                }
                // The 1e-9 margin keeps shapes of the full height from being cut for rounding
                // noise.
                if (tool != null && run.HeightOf(r) < run.hh - 1e-9)
                {
                    if ((tool = run.ParallelMaxHeight(tool, run.HeightOf(r))) == null) why = "it could not be cut to its height";
                }
                if (tool == null)
                {
                    if (pull != null) pull.NotBuilt(tag, why);
                    else
                    {
                        // failing keeps only the reason of the last shape that failed, and the
                        // note quotes that one.
                        if (alarm) spanning++; else { failed++; failing = why; }
                        layerRem.Add(r);
                    }
                    continue;
                }
                run.tools.Add((r, tool, frame.Value));
                toolPath.Add(tag);
            }
            // With a pull, an empty tool list only sets pull.Nothing; the pull reports the reasons
            // per tool.
            if (run.tools.Count == 0 && pull != null) { pull.Nothing = true; return null; }
            if (run.tools.Count == 0)
            {
                // When any shape only spanned too far the note blames curvature; otherwise it
                // quotes the last failure's reason.
                note = spanning > 0
                    ? string.Format("Straight walls: every shape spans more than {0:0}° of the faces' curvature: ",
                                    ParallelTurnLimit(run.hh)) + mode
                    : "Straight walls: no shape could be built that way (" + failing + "): " + mode;   // the why of the last that failed
                return null;
            }
            double tPrisms = clock.Elapsed.TotalSeconds - tLayer;
            // These counters and results belong to the web and join passes below and start fresh
            // for this build.
            run.lastCut = null;
            run.webApart = 0; run.webRefused = 0; run.clipped = false;
            run.refusedCodes = new List<int>();
            run.refused = new HashSet<int>();
            run.cutMs = null;
            run.probeFirst = 0; run.probeLast = 0;
            run.vBody = BodyWriter.Volume(target);
            run.joinedBody = null; run.joinedVolume = double.NaN; run.joinedOnFirst = null;
            run.through = null;
            run.checked0 = new ReliefKnown();
            run.targetFaults = null;
            // The key combines the settings, face and tool counts and the sheet's box rounded to 7
            // decimals, so 0.012345678 becomes 0.0123457 and tiny float noise maps to the same
            // key.
            double[] box = (double[])run.sheet.GetBodyBox();
            var key = s.ToXml() + "|" + faces.Count + "|" + run.tools.Count + "|" +
                      string.Join(",", box.Select(v => Math.Round(v, 7)));
            var known = new List<int>();
            // FaultyShapes is static and shared, so it is read and written only under its lock.
            lock (FaultyShapes)
            {
                // Tools whose origin FaultyAmong matches against the stored centres are left out
                // from the start as known faults.
                if (FaultyShapes.TryGetValue(key, out var centres))
                    known = Enumerable.Range(0, run.tools.Count).Where(i => FaultyAmong(run.tools[i].Region.Centre, centres)).ToList();
            }
            var rest = Enumerable.Range(0, run.tools.Count).Except(known).ToList();
            run.met = new bool[run.tools.Count];
            // With plugsFirst no web is cut; every remaining tool counts as met and goes straight
            // to the shape-by-shape join.
            if (plugsFirst)
                foreach (var i in rest) run.met[i] = true;
            // JoinOneAtATime sets met, refused and refusedCodes for each tool as it cuts the web.
            List<Body2> web = plugsFirst ? new List<Body2>() : run.JoinOneAtATime(rest, run.met, true);
            if (web == null) { note = "Straight walls: the faces could not be thickened into a layer: " + mode; return null; }
            string deeper = null;
            // Only a deboss whose cuts were refused, and whose web can come from the wall, gets a
            // second web.
            if (!emboss && run.refusedCodes.Count > 0 && run.CanCutFromWall())
            {
                deeper = string.Format("{0} cut(s) refused in the layer (SOLIDWORKS' codes {1})",
                                       run.refused.Count, string.Join(", ", run.refusedCodes.Distinct()));
                // A fresh flag array keeps the first pass's met flags intact in case the wall web
                // fails.
                var metFirst = new bool[run.tools.Count];
                int refusedCount = run.refused.Count;
                run.refused.Clear();
                run.refusedCodes.Clear();
                run.webApart = 0;
                run.webRefused = 0;
                run.clipped = true;
                // The counters were cleared so that refused and refusedCodes describe the wall web
                // alone.
                var alt = run.JoinOneAtATime(rest, metFirst, true);
                if (alt != null) { web = alt; run.met = metFirst; }
                else
                {
                    run.clipped = false;
                    run.refused.Clear();
                    run.refusedCodes.Clear();
                    // When the wall web fails, the plain web is cut again with the original met
                    // flags and clipped set back to false.
                    web = run.JoinOneAtATime(rest, run.met, false);
                    deeper = null;
                }
                Log.Info("Relief", string.Format(
                    "straight walls, deeper than the wall: {0} cut(s) refused in the layer; the web cut from the wall itself: ", refusedCount) +
                    (run.clipped ? string.Format("{0} piece(s), {1} cut(s) refused", web.Count, run.refused.Count)
                                 : "the layer could not be cut to the body"));
                if (web == null) { note = "Straight walls: the faces could not be thickened into a layer: " + mode; return null; }
            }
            // Tools that never changed the web are dropped; keptOut counts them for the log and
            // the note.
            run.use = rest.Where(idx => run.met[idx]).ToList();
            int keptOut = rest.Count - run.use.Count;
            if (pull != null && keptOut > 0)
                Log.Info("Relief", string.Format(
                    "along the pull: {0} of {1} tools did not change the web ({2} times a tool's box lay apart from a piece of it, {3} cuts refused; ",
                    keptOut, rest.Count, run.webApart, run.webRefused) +
                    string.Format("{0} piece(s), volume {1:0.#} mm³; the tools' volumes {2:0.###} … {3:0.###} mm³)",
                    web.Count, web.Sum(w => BodyWriter.Volume(w)) * 1e9,
                    run.tools.Min(t => BodyWriter.Volume(t.Body)) * 1e9, run.tools.Max(t => BodyWriter.Volume(t.Body)) * 1e9));
            // Copies are taken before the join, so they can become webCopies when the first join
            // turns out sound.
            List<Body2> Copies(List<Body2> w) => w.Select(piece => (Body2)piece.Copy2(false)).ToList();
            if (run.use.Count == 0) { note = "Straight walls: no shape met the faces: " + mode; return null; }
            if (run.refusedCodes.Count > 0)
                Log.Info("Relief", string.Format(
                    "straight walls: {0} cut(s) gave nothing back, SOLIDWORKS' codes {1}", run.refusedCodes.Count,
                    string.Join(", ", run.refusedCodes.Distinct())));
            double tCutting = clock.Elapsed.TotalSeconds - tLayer - tPrisms;
            report.Send(emboss ? "Embossing: joining" : "Debossing: joining", 0, 0);
            var firstCopies = Copies(web);
            string status = null;
            // The strip join is tried only when ParallelOneBoolean is at least 2 and the web is
            // not clipped; BooleanPacked follows when it gives nothing.
            Body2 joined = plugsFirst ? null : ParallelOneBoolean >= 2 && !run.clipped
                                              ? run.ParallelBooleanStrip(out status) : null;
            if (joined == null && !plugsFirst) joined = run.BooleanPacked(web, out status);
            if (ParallelByShape) { joined = null; status = "development: shape by shape"; }
            if (plugsFirst) status = "a few shapes: each cut out of the body by itself";
            // As a last whole-web try for a deboss, the web is cut again from the wall and joined
            // packed.
            if (joined == null && !plugsFirst && !emboss && !run.clipped && run.CanCutFromWall())
            {
                // On success the first failure's status becomes the deeper reason given in the
                // log.
                string firstStatus = status;
                run.clipped = true;
                var wallWeb = run.JoinOneAtATime(run.use, null, false);
                Body2 fromWall = wallWeb == null ? null : run.BooleanPacked(wallWeb, out status);
                if (fromWall != null) { joined = fromWall; deeper = firstStatus; }
                else run.clipped = false;
                Log.Info("Relief", "straight walls, deeper than the wall: " + firstStatus + "; the web cut from the wall itself: " +
                                   (fromWall != null ? "joined" : status));
            }
            bool byShape = false;
            int notJoined = 0;
            // byShapeWhy stays null exactly when a whole-web join succeeded; the grazing and
            // bisection searches below run only then.
            string byShapeWhy = joined == null ? status : null;
            if (joined == null)
            {
                // Shape by shape: each shape's part of the layer is joined with the body on its own; a shape
                // that cannot be joined is left out and the run starts again, at most six times.
                report.Send(emboss ? "Embossing, shape by shape" : "Debossing, shape by shape", 0, run.use.Count);
                // A fresh layer on the chosen side, from which each shape's piece is cut.
                Body2 layer = run.ParallelLayer(run.hh, run.side);
                var left = new HashSet<int>();
                Body2 built = null;
                var plugs = new List<Body2>();
                // Each attempt restarts from a fresh copy of the target; if shape 4 fails in
                // attempt 0, attempt 1 rebuilds everything while skipping it.
                for (int attempt = 0; attempt < 6 && layer != null; attempt++)
                {
                    built = (Body2)target.Copy2(false);
                    plugs.Clear();
                    int failedAt = -1;
                    for (int k = 0; k < run.use.Count && failedAt < 0; k++)
                    {
                        ct.ThrowIfCancellationRequested();
                        int t = run.use[k];
                        if (left.Contains(t)) continue;
                        report.Send(emboss ? "Embossing, shape by shape" : "Debossing, shape by shape", k, run.use.Count);
                        // The layer and the tool are both copied, so they can be reused for every
                        // shape and every attempt.
                        object[] pieces = ((Body2)layer.Copy2(false)).Operations2(run.common, (Body2)run.tools[t].Body.Copy2(false), out _) as object[];
                        // A shape whose tool meets no part of the layer is skipped without forcing
                        // a restart.
                        if (pieces == null || pieces.Length == 0) { left.Add(t); continue; }
                        foreach (Body2 piece in pieces)
                        {
                            // The plug is copied before the piece is applied, so it stays separate
                            // from the body.
                            Body2 plug = plugsFirst ? (Body2)piece.Copy2(false) : null;
                            Body2 next = BodyWriter.Apply(built, piece, emboss ? run.add : run.cut, out _);
                            // A failed join ends this attempt; the outer loop adds that shape to
                            // left and starts over.
                            if (next == null) { failedAt = t; break; }
                            built = next;
                            if (plug != null) plugs.Add(plug);
                        }
                    }
                    if (failedAt < 0) break;
                    left.Add(failedAt);
                    // If all six attempts fail, built stays null and no shape-by-shape result is
                    // used.
                    built = null;
                }
                // The result is taken only if at least one shape joined.
                if (built != null && left.Count < run.use.Count)
                {
                    joined = built;
                    status = null;
                    byShape = true;
                    notJoined = left.Count;
                    if (plugsFirst) LastPlugs = plugs;
                    if (pull != null)
                        foreach (int t in left) pull.NotBuilt(toolPath[t], "it could not be joined with the body");
                    else
                        foreach (int t in left) layerRem.Add(run.tools[t].Region);
                    run.use = run.use.Where(k => !left.Contains(k)).ToList();
                }
            }
            // With a pull, each tool the web did not take is reported as either refused or not
            // meeting the faces.
            if (pull != null)
                foreach (int i in rest.Where(run.NotBuiltInWeb))
                    pull.NotBuilt(toolPath[i], run.refused.Contains(i) ? "SOLIDWORKS refused its cut" : "its tool did not meet the faces");
            double tJoining = clock.Elapsed.TotalSeconds - tLayer - tPrisms - tCutting;
            // CheckJoined returns null for a sound result; any other value is the reason it is
            // damaged.
            if (joined != null) status = run.CheckJoined(joined);
            // The first web copies are kept only when the first whole-web join passed, was not
            // shape by shape and was not cut from the wall.
            var keep = status == null && !byShape && !run.clipped ? firstCopies : null;
            double tCheck = clock.Elapsed.TotalSeconds - tLayer - tPrisms - tCutting - tJoining;
            if (status != null && joined != null)
                Log.Info("Relief", "parallel walls: " + status + " — " + FaultsAt(joined));
            var damaging = new List<int>();
            run.tests = 0;
            double tSearch = 0;
            bool grazed = false;
            // Tools that left the web unchanged may still have damaged it, so the web is rebuilt
            // from use alone and checked again.
            if (status != null && keptOut > 0 && byShapeWhy == null && !plugsFirst)
            {
                // The shapes that did not change the web may still have damaged the result: the web is
                // built again from the others alone.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var again = run.JoinOneAtATime(run.use, null, false);
                var againCopies = again == null ? null : Copies(again);
                Body2 rejoined = again == null ? null : run.BooleanPacked(again, out _);
                if (rejoined != null && run.CheckJoined(rejoined) == null)
                {
                    joined = rejoined;
                    status = null;
                    grazed = true;
                    // Clipped webs are never kept, so keep is cleared instead of set to the new
                    // copies.
                    keep = run.clipped ? null : againCopies;
                }
                tSearch = sw.Elapsed.TotalSeconds;
            }
            if (status != null && run.use.Count > 1 && byShapeWhy == null && !plugsFirst)
            {
                // A bisection over the shapes for the ones whose cut damages the result.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var probe = run.JoinOneAtATime(run.use, null, false);
                // inWeb records whether the probe web itself already fails Check2, so StillFaulty
                // can judge the web rather than only the join.
                bool inWeb = probe != null && probe.Any(w => w.Check2() != 0);
                // For 20 shapes this gives ceil(log2 20) + 2 = 5 + 2 = 7.
                int expected = (int)Math.Ceiling(Math.Log(run.use.Count, 2)) + 2;
                var found = new List<int>();
                var candidates = run.use.ToList();
                bool cleared = false;
                // At most six culprits are sought, and all searches together share a budget of 60
                // tests.
                while (found.Count < 6 && run.tests < 60 && candidates.Count > 1)
                {
                    // The prefix of lo candidates tests clean and the prefix of hi is assumed
                    // faulty; with 8 candidates, mid 4 faulty gives hi 4, mid 2 clean gives lo 2,
                    // and mid 3 clean gives lo 3, naming candidates[3].
                    int lo = 0, hi = candidates.Count;
                    while (hi - lo > 1 && run.tests < 60)
                    {
                        int mid = (lo + hi) / 2;
                        if (run.StillFaulty(candidates.Take(mid).ToList(), inWeb, expected)) hi = mid;
                        else lo = mid;
                    }
                    // The test budget ran out before one shape was singled out.
                    if (hi - lo > 1) break;
                    int culprit = candidates[hi - 1];
                    found.Add(culprit);
                    Vec3 at = run.tools[culprit].Frame.Origin;
                    Vec2[] outline = run.tools[culprit].Region.Outer;
                    Log.Info("Relief", string.Format("parallel walls: shape {0} of {1} completes a fault — at ({2:0.##}, {3:0.##}, {4:0.##}) mm, ",
                                                     culprit, run.tools.Count, at.X * 1000, at.Y * 1000, at.Z * 1000) +
                                       string.Format("{0:0.##} × {1:0.##} mm in the plan, area {2:0.###} mm²",
                                                     outline.Max(q => q.X) - outline.Min(q => q.X),
                                                     outline.Max(q => q.Y) - outline.Min(q => q.Y),
                                                     Math.Abs(Relief2D.SignedArea(outline))));
                    candidates.RemoveAt(hi - 1);
                    // Once the remaining candidates test clean the search stops and the result is
                    // rebuilt from them.
                    if (!run.StillFaulty(candidates, inWeb, expected)) { cleared = true; break; }
                }
                if (cleared)
                {
                    var cleanWeb = run.JoinOneAtATime(candidates, null, false);
                    var cleanCopies = cleanWeb == null ? null : Copies(cleanWeb);
                    Body2 rejoined = cleanWeb == null ? null : run.BooleanPacked(cleanWeb, out _);
                    // The search's findings are adopted only if the rebuilt result passes
                    // CheckJoined.
                    if (rejoined != null && run.CheckJoined(rejoined) == null)
                    {
                        damaging = found;
                        run.use = candidates;
                        joined = rejoined;
                        status = null;
                        keep = run.clipped ? null : cleanCopies;
                    }
                }
                tSearch += sw.Elapsed.TotalSeconds;
            }
            if (status == null && (damaging.Count > 0 || grazed))
            {
                lock (FaultyShapes)
                {
                    // The cache is emptied whole once it holds more than 32 keys, so it never
                    // grows without bound.
                    if (FaultyShapes.Count > 32) FaultyShapes.Clear();
                    // Known, damaging and grazing tools are stored by their centres, not indices,
                    // so they can still be matched when the tool order changes.
                    FaultyShapes[key] = known.Concat(damaging).Concat(rest.Where(run.Grazed)).Select(run.CentreOf).ToList();
                }
            }
            string timing = "";
            if (run.cutMs != null && run.cutMs.Count >= 8)
            {
                // For 12 cut times, quarter is 3, and the first three are compared with the last
                // three.
                int quarter = run.cutMs.Count / 4;
                timing = string.Format("; a cut {0:0} ms in the first quarter, {1:0} ms in the last",
                                       run.cutMs.Take(quarter).Average(), run.cutMs.Skip(run.cutMs.Count - quarter).Average());
            }
            if (run.probeFirst > 0)
                timing += string.Format("; one shape out of a fresh web {0:0} ms before the cuts, {1:0} ms after", run.probeFirst, run.probeLast);
            // TrimStart removes the leading "; " so the detail never opens with a separator.
            string detail = timing.TrimStart(';', ' ') + (timing.Length > 0 ? "; " : "") +
                            string.Format("prisms: {0} in pieces thickened, {1} in pieces extruded, {2} one curve thickened, {3} one curve extruded, {4} unsound",
                                          PrismPaths[0], PrismPaths[1], PrismPaths[2], PrismPaths[3], PrismPaths[4]) +
                            (PrismOneCurve.Sum() > 0
                                ? string.Format(" (one curve: {0} without a straight side, {1} with a side too short or off the faces, {2} whose pieces gave no sound prism)",
                                                PrismOneCurve[0], PrismOneCurve[1], PrismOneCurve[2])
                                : "");
            // A damaged result returns null, so plugs made for it are dropped too.
            if (status != null) LastPlugs = null;
            if (status != null)
            {
                Log.Info("Relief", "straight walls, damaged: " + detail);
                note = "Straight walls: the result was damaged (" + status +
                       (run.tests > 0 ? string.Format("; the shape that does it not found in {0} tests, {1:0.0} s", run.tests, tSearch) : "") +
                       "): " + mode;
                return null;
            }
            // Each placement takes its origin, axis and X direction from the shape's frame, with a
            // fixed scale of 1.
            foreach (int i in run.use)
                made.Add(new BodyPlacement { Origin = run.tools[i].Frame.Origin, Axis = run.tools[i].Frame.Normal, X = run.tools[i].Frame.X, Scale = 1 });
            if (pull != null)
            {
                foreach (int i in damaging.Concat(known)) pull.NotBuilt(toolPath[i], "its cut damaged the body");
            }
            else
            {
                // Shapes left out of the web, found damaging or already known go back in remaining
                // for walls that follow the surface.
                foreach (int i in rest.Where(run.LeftOut)) layerRem.Add(run.tools[i].Region);
                foreach (int i in damaging.Concat(known)) layerRem.Add(run.tools[i].Region);
            }
            remaining = layerRem;
            // Under BaseFirst, web copies that do not belong to the first join of this build are
            // not handed back.
            if (BaseFirst && keep != null && joined != run.joinedOnFirst)
            {
                keep = null;
                Log.Info("Relief", "straight walls: the result is not the first join of this rebuild — no web kept for the cache");
            }
            webCopies = keep;
            layerHeight = run.hh;
            layerSide = run.side;
            if (run.checked0.Faults >= 0) known0 = run.checked0;
            if (deeper != null)
                Log.Info("Relief", "straight walls: deeper than the wall, the web cut from the wall itself (" + deeper + ")");
            Log.Info("Relief", string.Format(
                "straight walls: {0} shape(s) in {1:0.0} s (layer {2:0.0}, prisms {3:0.0}, cutting {4:0.0}, joining {5:0.0}, check {6:0.0}; {7})",
                made.Count, clock.Elapsed.TotalSeconds, tLayer, tPrisms, tCutting, tJoining, tCheck, detail));
            // With a pull the note is short, because each left-out tool was already reported
            // through pull.NotBuilt.
            if (pull != null)
            {
                note = string.Format("built in {0:0.0} s", clock.Elapsed.TotalSeconds) +
                       (heights > 1 ? string.Format("; {0} heights", heights) : "") +
                       (byShape ? "; shape by shape (" + byShapeWhy + ")" : "") +
                       (grazed ? "; a shape that only grazed the faces had damaged the result: cut again without it" : "");
                return joined;
            }
            // The note adds one clause for each fallback that happened, and each clause names what
            // became of the shapes it covers.
            note = string.Format("straight walls: {0} shape(s) in {1:0.0} s", made.Count, clock.Elapsed.TotalSeconds) +
                   (heights > 1 ? string.Format("; {0} heights", heights) : "") +
                   (spanning > 0 ? string.Format("; {0} shape(s) span more than {1:0}° of the faces' curvature: walls that follow the surface",
                                                 spanning, ParallelTurnLimit(run.hh)) : "") +
                   (failed + keptOut > 0 ? string.Format("; {0} shape(s) could not get straight walls ({1}): walls that follow the surface",
                                                         failed + keptOut, failing ?? "it did not meet the faces") : "") +
                   (damaging.Count > 0 ? string.Format("; {0} shape(s) damaged the result (found in {1} tests, {2:0.0} s): walls that follow the surface",
                                                       damaging.Count, run.tests, tSearch) : "") +
                   (byShape && !plugsFirst ? "; put on shape by shape (" + byShapeWhy + ")" +
                                             (notJoined > 0 ? string.Format(", {0} of them not joined: walls that follow the surface", notJoined) : "") : "") +
                   (plugsFirst && notJoined > 0 ? string.Format("; {0} shape(s) could not be joined with the body: walls that follow the surface", notJoined) : "") +
                   (grazed ? string.Format("; a shape that only grazed the faces had damaged the result: cut again without it ({0:0.0} s)", tSearch) : "") +
                   (known.Count > 0 ? string.Format("; {0} shape(s) known from the last build to need walls that follow the surface", known.Count) : "");
            return joined;
        }

        /// <summary>Whether a stored centre lies within a micrometre of this one.</summary>
        static bool FaultyAmong(Vec2 centre, List<Vec2> centres) => centres.Any(c => (c - centre).Length < 1e-3);

        // The helpers of the straight-walls build, over its state.
        private sealed partial class ParallelRun
        {
            /// <summary>A region acts when its height reaches a micrometre.</summary>
            public bool IsAction(ReliefRegion r) => HeightOf(r) >= 1e-6;
            public double HeightOf(ReliefRegion r) => r.Depth * h;
            public SurfaceFrame? FrameOf(ReliefRegion r) => mapper.Frame(r.Centre);
            public Vec2 CentreOf(int i) => tools[i].Region.Centre;

            /// <summary>A copy of the sheet thickened by thick to one side.</summary>
            public Body2 ParallelLayer(double thick, int toSide) => modeler.ThickenSheet((Body2)sheet.Copy2(false), thick, toSide) as Body2;

            /// <summary>
            /// Whether the layer lies outside the body: its box centre above the faces at at0,
            /// along their normal. The side it was thickened to is then the one against the
            /// sheet's normal, which points inward.
            /// </summary>
            public bool ParallelNormalInward(Body2 layer) => layer.GetBodyBox() is double[] box && box.Length >= 6
                && (new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2) - at0.Value.Origin).Dot(at0.Value.Normal) > 0;

            /// <summary>A tool cut down to a height: its common with a layer that thick on the build's side.</summary>
            public Body2 ParallelMaxHeight(Body2 tool, double height)
            {
                if (!slabs.TryGetValue(height, out Body2 slab)) slabs[height] = slab = ParallelLayer(height, side);
                var parts = slab == null ? null : ((Body2)slab.Copy2(false)).Operations2(common, tool, out _) as object[];
                return parts == null || parts.Length == 0 ? null : parts.Cast<Body2>().OrderByDescending(b => b.GetFaceCount()).First();
            }

            /// <summary>The layer on the build's side, or while clipped its pieces inside the body (the wall).</summary>
            private List<Body2> Layer()
            {
                var layer = ParallelLayer(hh, side);
                if (layer == null || !clipped) return layer == null ? null : new List<Body2> { layer };
                var parts = layer.Operations2(common, (Body2)target.Copy2(false), out _) as object[];
                return parts == null || parts.Length == 0 ? null : parts.Cast<Body2>().ToList();
            }

            /// <summary>Whether a web can be cut from the wall: the layer has a part inside the body.</summary>
            public bool CanCutFromWall()
            {
                bool was = clipped;
                clipped = true;
                try { return Layer() != null; } finally { clipped = was; }
            }

            /// <summary>
            /// The web: the layer less the tools in which, cut out one at a time. A tool whose cut
            /// took something from the web is flagged in met; a refused cut puts its tool in
            /// refused with SOLIDWORKS' code. timed keeps each cut's time (and, with ParallelProbe,
            /// one cut out of a fresh layer before and after). Null when there is no layer.
            /// </summary>
            public List<Body2> JoinOneAtATime(List<int> which, bool[] met, bool timed)
            {
                var web = Layer();
                if (web == null) return null;
                double Probe()
                {
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    var fresh = ParallelLayer(hh, side);
                    fresh?.Operations2(cut, (Body2)tools[which[0]].Body.Copy2(false), out _);
                    return clock.Elapsed.TotalMilliseconds;
                }
                if (timed) cutMs = new List<double>();
                if (timed && ParallelProbe && which.Count > 0) probeFirst = Probe();
                foreach (int i in which)
                {
                    ct.ThrowIfCancellationRequested();
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    var tb = tools[i].Body.GetBodyBox() as double[];
                    var next = new List<Body2>();
                    bool changed = false;
                    foreach (var piece in web)
                    {
                        if (tb != null && piece.GetBodyBox() is double[] pb && !BoxesOverlap(tb, pb)) { webApart++; next.Add(piece); continue; }
                        double before = BodyWriter.Volume(piece);
                        var parts = ((Body2)piece.Copy2(false)).Operations2(cut, (Body2)tools[i].Body.Copy2(false), out int err) as object[];
                        if (parts == null)
                        {
                            if (err != 0) { webRefused++; refused.Add(i); refusedCodes.Add(err); }
                            next.Add(piece);
                            continue;
                        }
                        var kept = parts.Cast<Body2>().ToList();
                        if (before - kept.Sum(BodyWriter.Volume) > 1e-9 * before + 1e-15) changed = true;
                        next.AddRange(kept);
                    }
                    web = next;
                    if (changed && met != null) met[i] = true;
                    if (timed) cutMs.Add(clock.Elapsed.TotalMilliseconds);
                }
                if (timed && ParallelProbe && which.Count > 0) probeLast = Probe();
                return web;
            }

            /// <summary>
            /// The web joined with the body (JoinWebs: the layer added and the web cut away for an
            /// emboss, the web's part put back for a deboss); null with the reason in status.
            /// </summary>
            public Body2 BooleanPacked(List<Body2> web, out string status)
            {
                var joined = JoinWebs(modeler, sheet, target, web.Select(w => (Body2)w.Copy2(false)).ToList(), hh, side, emboss,
                    out status, out double volume, clipped);
                if (joined == null) return null;
                joinedBody = joined;
                joinedVolume = volume;
                if (joinedOnFirst == null) joinedOnFirst = joined;
                return joined;
            }

            /// <summary>Each used tool's part of the layer put into a copy of the body in turn; null with the reason in status.</summary>
            public Body2 ParallelBooleanStrip(out string status)
            {
                status = null;
                var layer = ParallelLayer(hh, side);
                Body2 body = layer == null ? null : BaseOf(target);
                foreach (int i in use)
                {
                    if (body == null) break;
                    var parts = ((Body2)layer.Copy2(false)).Operations2(common, (Body2)tools[i].Body.Copy2(false), out _) as object[];
                    foreach (Body2 part in parts ?? new object[0])
                        if (body != null) body = BodyWriter.Apply(body, part, emboss ? add : cut, out _);
                }
                if (body == null) { status = "the shapes' parts of the layer did not join the body one by one"; return null; }
                joinedBody = body;
                joinedVolume = double.NaN;
                if (joinedOnFirst == null) joinedOnFirst = body;
                return body;
            }

            /// <summary>
            /// Null when the joined body is sound: no new faults against the target and its volume
            /// moved the way of the relief. What was measured is kept in checked0.
            /// </summary>
            public string CheckJoined(Body2 joined)
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                double v = joined == joinedBody && !double.IsNaN(joinedVolume) ? joinedVolume : BodyWriter.Volume(joined);
                checked0.VolumeSeconds = clock.Elapsed.TotalSeconds;
                clock.Restart();
                if (targetFaults == null) targetFaults = target.Check2();
                string why = BodyWriter.Damage(target, joined, targetFaults, v, out int faults);
                checked0.CheckSeconds = clock.Elapsed.TotalSeconds;
                if (why == null && (emboss ? v <= vBody : v >= vBody))
                    why = string.Format("its volume went the wrong way ({0:0.#} to {1:0.#} mm³)", vBody * 1e9, v * 1e9);
                if (why == null) { checked0.Volume = v; checked0.Faults = faults; }
                return why;
            }

            /// <summary>
            /// One step of the bisection: whether the web of these tools alone is still faulty
            /// (inWeb: a piece of it fails the check; else its join does).
            /// </summary>
            public bool StillFaulty(List<int> subset, bool inWeb, int expected)
            {
                tests++;
                var web = JoinOneAtATime(subset, null, false);
                bool faulty = web == null || (inWeb ? web.Any(w => w.Check2() != 0)
                    : !(BooleanPacked(web, out _) is Body2 joined) || CheckJoined(joined) != null);
                Log.Info("Relief", string.Format("parallel walls: test {0} of about {1}, {2} shape(s): {3}", tests, expected, subset.Count, faulty ? "faulty" : "sound"));
                return faulty;
            }

            /// <summary>A tool that took nothing from the web.</summary>
            public bool NotBuiltInWeb(int i) => !met[i];
            public bool LeftOut(int i) => !met[i];
            /// <summary>A tool that took nothing from the web with no cut refused: it only grazed the faces.</summary>
            public bool Grazed(int i) => !met[i] && !refused.Contains(i);
        }
    }
}
