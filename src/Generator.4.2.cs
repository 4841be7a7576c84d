/*
 * Builds a raised or sunken relief with straight walls on a solid body. A sheet copy of the faces
 * is thickened into a layer on the side that matches emboss or deboss, and each hole-free region
 * gets a tool body that is cut down to that region's height. The layer is cut by the tools and
 * joined with the target. If the join fails, the code falls back to placing shapes one by one, or
 * to a bisection search for the shape that damages the result. Centres of shapes that damaged a
 * build go into the shared FaultyShapes cache, so a later build with the same key leaves those
 * shapes out from the start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>
        /// Returns the joined body, or null with a reason in note. Regions left for walls that
        /// follow the surface come back in remaining, and in pull mode failures go to pull.NotBuilt
        /// instead. The layer height and side and the web copies are handed out for reuse.
        /// </summary>
        private static Body2 BuildReliefParallel(SldWorks app, Modeler modeler, SurfaceMapper mapper,
            IList<Face2> faces, Body2 target, PatternSettings s, List<ReliefRegion> regions,
            bool emboss, double h, ProgressThrottle report, CancellationToken ct,
            out List<ReliefRegion> remaining, out List<BodyPlacement> made, out string note,
            out List<Body2> webCopies, out double layerHeight, out int layerSide, out ReliefKnown known0,
            PullRun pull = null)
        {
            // Timing phases (layer, prisms, cutting, joining, check) are taken as differences of
            // this one stopwatch's elapsed seconds.
            var t0 = Stopwatch.StartNew();
            // Outputs are set before any early return. A failed build therefore hands back the
            // input regions untouched and an empty placement list.
            remaining = regions; made = new List<BodyPlacement>();
            note = null; webCopies = null; layerHeight = 0; layerSide = 0; known0 = null;
            // Every failure note ends with this text, so the caller's message says what happens
            // next in each mode.
            string kept = (pull != null) ? "the part is left unchanged" : "built with walls that follow the surface";
            if (target.GetType() != (int)swBodyType_e.swSolidBody)
                { note = "Straight walls need a solid: " + kept; return null; }

            // Regions with holes are left out here. In non-pull mode they are appended to
            // remaining at the end.
            var round = regions.Where(r => r.Holes.Count == 0).ToList();
            // No hole-free regions means nothing to do, so it returns null without a note.
            if (round.Count == 0) return null;
            if (pull != null && s.TrimsAtParting) round = TrimAtParting(mapper, round, s, h, emboss, pull);
            // All tools are made to the tallest height hh. A shorter region is cut back later:
            // with heights 0.5 and 0.8 mm, hh is 0.8 mm and the 0.5 mm tool is cut to 0.5 mm. nH
            // only feeds the "heights" part of the note.
            double hh = round.Max(RegionHeight);
            int nH = round.Select(RegionHeight).Distinct().Count();
            double eps = ParallelEps;
            // The two values are passed to ThickenSheet to pick one of the two thickening
            // directions. side records which one is used.
            int SOLID = 0, SHEET = 1;

            int cut = (int)swBodyOperation_e.SWBODYCUT, add = (int)swBodyOperation_e.SWBODYADD, common = (int)swBodyOperation_e.SWBODYINTERSECT;
            report.Send(emboss ? "Embossing: the layer" : "Debossing: the layer", 0, 0);

            // The sheet's bounding box also becomes part of the fault cache key below.
            var sheet = (Body2)modeler.CreateSheetFromFaces(faces.Cast<Face2>().ToArray());
            if (sheet == null) { note = "Straight walls: the faces could not be copied as one sheet: " + kept; return null; }

            // The whole face set is thickened both ways at full height. If either direction fails,
            // straight walls are given up.
            Body2 both0 = ThickenSheet(hh, SOLID), both1 = ThickenSheet(hh, SHEET);
            if (both0 == null || both1 == null)
                { note = string.Format("Straight walls: the faces cannot be thickened by {0:0.##} mm as a whole (a rounding tighter than that, a sharp edge between them): ", hh * 1000) + kept; return null; }
            // at0 only confirms that at least one region has a frame on the faces.
            var at0 = round.Select(Frame).FirstOrDefault(f => f != null);
            if (at0 == null) { note = "Straight walls: no shape's middle lies on the faces: " + kept; return null; }

            bool out0 = OutwardMoves(both0), out1 = OutwardMoves(both1);
            // If both directions, or neither, move outward, the outer side cannot be told and no
            // layer side can be chosen.
            if (out0 == out1) { note = "Straight walls: the faces' outer side could not be told: " + kept; return null; }
            // Emboss takes the direction that moves outward, deboss the other. With out0 true,
            // emboss gives SOLID and deboss gives SHEET.
            int side = (emboss == out0) ? SOLID : SHEET;

            var deb = t0.Elapsed.TotalSeconds;
            // These shared counters tally how each prism was made. They are reset per build and
            // read back into the stats text.
            Array.Clear(PrismPaths, 0, PrismPaths.Length);
            Array.Clear(PrismOneCurve, 0, PrismOneCurve.Length);
            var math = (MathUtility)app.GetMathUtility();
            // builtOf runs parallel to tools and holds each tool's index in the pull run, or -1
            // without one. The pull reports use it.
            var tools = new List<(ReliefRegion R, Body2 Body, SurfaceFrame F)>();
            var builtOf = new List<int>();
            var remainingR = new List<ReliefRegion>();
            int noFrame = 0, noSolid = 0; string whyNot = null;

            var slabs = new Dictionary<double, Body2>();

            {
                for (int i = 0; i < round.Count; i++)
                {
                    // Cancellation is checked once per region, before its tool is made.
                    ct.ThrowIfCancellationRequested();
                    report.Send(emboss ? "Embossing: the shapes" : "Debossing: the shapes", i, round.Count);
                    bool meetsTheWall = false;
                    int indexInPull = -1;
                    Body2 t;
                    SurfaceFrame? fr;
                    string why;
                    if (pull != null)
                        t = PullTool(modeler, math, mapper, round[i], hh + eps, emboss, s, pull, out fr, out why, out indexInPull);
                    else
                    {
                        // The extra eps on top of hh lets each tool pass fully through the layer.
                        t = Prism(modeler, math, mapper, round[i].Outer, hh + eps, null, out fr, out meetsTheWall, out why);
                        if (t != null) foreach (var hole in round[i].Holes)
                            {
                                var hk = Prism(modeler, math, mapper, hole, hh + eps, fr, out _, out _, out why);
                                var parts = (hk != null) ? t.Operations2(cut, hk, out _) as object[] : null;
                                if (parts == null || parts.Length == 0) { t = null; why = why ?? "a hole could not be cut out of it"; break; }
                                t = parts.Cast<Body2>().OrderByDescending(b => b.GetFaceCount()).First();
                            }
                    }
                    // The 1e-9 tolerance keeps regions of exactly the tallest height from being
                    // cut again.
                    if (t != null && RegionHeight(round[i]) < hh - 1e-9)
                    {
                        if ((t = CutToLevel(t, RegionHeight(round[i]))) == null) why = "it could not be cut to its height";
                    }
                    // A region that failed its prism is counted as noFrame if it met the wall
                    // limit, otherwise as noSolid with its reason kept. It is then returned for
                    // walls that follow the surface.
                    if (t == null)
                    {
                        if (pull != null) pull.NotBuilt(indexInPull, why);
                        else
                        {
                            if (meetsTheWall) noFrame++;
                            else { noSolid++; whyNot = why; }
                            remainingR.Add(round[i]);
                        }
                    }
                    else { tools.Add((round[i], t, fr.Value)); builtOf.Add(indexInPull); }
                }
            }

            // In pull mode an empty tool list is flagged on the run itself, not in the note.
            if (tools.Count == 0 && pull != null) { pull.Nothing = true; return null; }
            if (tools.Count == 0)
            { note = (noFrame > 0 ? string.Format("Straight walls: every shape spans more than {0:0}° of the faces' curvature: ", ParallelTurnLimit(hh)) : "Straight walls: no shape could be built that way (" + whyNot + "): ") + kept; return null; }
            var prep = t0.Elapsed.TotalSeconds - deb;

            Body2 lastCut = null;
            int webApart = 0, webRefused = 0;
            bool clipped = false;
            var refusedCodes = new List<int>();
            var refused = new HashSet<int>();
            List<double> cutMs = null;
            double probeFirst = 0, probeLast = 0;
            double vBody = BodyWriter.Volume(target);
            Body2 joinedBody = null;
            double joinedVolume = double.NaN;
            Body2 joinedOnFirst = null;
            bool? through = null;
            var checked0 = new ReliefKnown();
            int? targetFaults = null;
            List<int> use;

            double[] full = ((double[])((IBody2)sheet).GetBodyBox());
            // The key joins the settings XML, face and tool counts and the sheet box rounded to 7
            // decimals. The same inputs give the same key, so stored centres of faulty shapes can
            // be matched.
            string key = s.ToXml()
                + "|" + faces.Count + "|" + tools.Count + "|" + string.Join(",", full.Select(v => Math.Round(v, 7)));
            var at = new List<int>();
            // A tool whose Centre lies within 1e-6 in X and Y of a stored centre goes into at. It
            // is kept out of the layer cut and reported as known to need walls that follow the
            // surface.
            lock (FaultyShapes) if (FaultyShapes.TryGetValue(key, out var centres))
                at = Enumerable.Range(0, tools.Count)
                    .Where(i => centres.Any(c => { var o = Centre(i); return Math.Sqrt((o.X - c.X) * (o.X - c.X) + (o.Y - c.Y) * (o.Y - c.Y)) < 1e-6; }))
                    .ToList();
            var rest = Enumerable.Range(0, tools.Count).Except(at).ToList();
            bool[] met = new bool[tools.Count];
            // The layer is cut with every tool not in at. met receives a flag per tool from
            // Thicken.
            List<Body2> pieces = Thicken(rest, met, true);
            if (pieces == null) { note = "Straight walls: the faces could not be thickened into a layer: " + kept; return null; }

            string clipBack = null;
            // For deboss, when cuts were refused and CutsBelow holds, the layer is thickened again
            // with the counters and refusal sets cleared and clipped set. If that retry fails, the
            // flags are restored and the layer is thickened once more with false.
            if (!emboss && refusedCodes.Count > 0 && CutsBelow())
            {
                clipBack = string.Format("{0} cut(s) refused in the layer (SOLIDWORKS' codes {1})",
                    refused.Count, string.Join(", ", refusedCodes.Distinct()));
                var put = new bool[tools.Count];
                int refusedBefore = refused.Count;
                refused.Clear(); refusedCodes.Clear(); webApart = 0; webRefused = 0; clipped = true;
                List<Body2> another = Thicken(rest, put, true);
                if (another != null) { pieces = another; met = put; }
                else { clipped = false; refused.Clear(); refusedCodes.Clear(); pieces = Thicken(rest, met, false); clipBack = null; }
                Log.Info("Relief", string.Format("straight walls, deeper than the wall: {0} cut(s) refused in the layer; the web cut from the wall itself: ", refusedBefore)
                    + (clipped ? string.Format("{0} piece(s), {1} cut(s) refused", pieces.Count, refused.Count) : "the layer could not be cut to the body"));
                if (pieces == null) { note = "Straight walls: the faces could not be thickened into a layer: " + kept; return null; }
            }

            // Only tools for which WebMoves holds are joined. skipped counts the rest and feeds
            // the notes and the regrazing retry below.
            use = rest.Where(i => WebMoves(i)).ToList();
            int skipped = rest.Count - use.Count;
            if (pull != null && skipped > 0)
                Log.Info("Relief", string.Format("along the pull: {0} of {1} tools did not change the web ({2} times a tool's box lay apart from a piece of it, {3} cuts refused; ", skipped, rest.Count, webApart, webRefused)
                    + string.Format("{0} piece(s), volume {1:0.#} mm³; the tools' volumes {2:0.###} … {3:0.###} mm³)",
                        pieces.Count, pieces.Sum(w => BodyWriter.Volume(w)) * 1e9, tools.Min(t => BodyWriter.Volume(t.Body)) * 1e9, tools.Max(t => BodyWriter.Volume(t.Body)) * 1e9));
            // Copy2(false) copies each piece, so later boolean operations on the originals leave
            // these copies intact.
            List<Body2> Copies(List<Body2> list) => list.Select(piece => (Body2)((IBody2)piece).Copy2(false)).ToList();
            if (use.Count == 0) { note = "Straight walls: no shape met the faces: " + kept; return null; }
            if (refusedCodes.Count > 0)
                Log.Info("Relief", string.Format("straight walls: {0} cut(s) gave nothing back, SOLIDWORKS' codes {1}",
                    refusedCodes.Count, string.Join(", ", refusedCodes.Distinct())));

            var cutting = t0.Elapsed.TotalSeconds - deb - prep;

            report.Send(emboss ? "Embossing: joining" : "Debossing: joining", 0, 0);
            // Copies are taken before joining. They become webCopies only if this plain join
            // succeeds with no fault.
            var backup = Copies(pieces);

            string fault = null;
            // JoinInOne is tried only when ParallelOneBoolean is at least 2 and the layer was not
            // clipped. Chain is the fallback, and ParallelByShape discards both results to force
            // the shape-by-shape path.
            Body2 cc = (ParallelOneBoolean >= 2 && !clipped) ? JoinInOne(out fault) : null;
            if (cc == null) cc = Chain(pieces, out fault);
            if (ParallelByShape) { cc = null; fault = "development: shape by shape"; }
            // When a deboss join fails, the web is thickened again from the used tools with false
            // and chained. clipped stays set only if that gives a body.
            if (cc == null && !emboss && !clipped && CutsBelow()) {
                string why = fault;
                clipped = true;
                {
                    var clipPieces = Thicken(use, null, false);
                    Body2 clipCc = (clipPieces != null) ? Chain(clipPieces, out fault) : null;
                    if (clipCc != null) { cc = clipCc; clipBack = why; } else clipped = false;
                    Log.Info("Relief", "straight walls, deeper than the wall: " + why
                        + "; the web cut from the wall itself: " + (clipCc != null ? "joined" : fault));
                }
            }
            bool placedOneByOne = false; int left = 0;
            string chainNote = (cc != null) ? null : fault;
            if (cc == null)
            {
                report.Send(emboss ? "Embossing, shape by shape" : "Debossing, shape by shape", 0, use.Count);
                Body2 core = ThickenSheet(hh, side);
                var omitted = new HashSet<int>();
                Body2 built = null;
                // Each attempt starts from a fresh copy of the target. A tool whose piece cannot
                // be applied is omitted and the attempt restarts. For example, three failing tools
                // take four attempts. After six attempts, or if the core cannot be thickened,
                // built is left null.
                for (int attempt = 0; attempt < 6 && core != null; attempt++)
                {
                    built = (Body2)((IBody2)target).Copy2(false);
                    int skip = -1;
                    for (int k = 0; k < use.Count && skip < 0; k++)
                    {
                        ct.ThrowIfCancellationRequested();
                        int i = use[k];
                        if (omitted.Contains(i)) continue;
                        report.Send(emboss ? "Embossing, shape by shape" : "Debossing, shape by shape", k, use.Count);
                        // The core and tool are copied, so the intersection leaves them usable for
                        // the next shape and attempt.
                        var pair = ((IBody2)core.Copy2(false)).Operations2(common,
                            (Body2)((IBody2)tools[i].Body).Copy2(false), out _) as object[];
                        // A tool that does not intersect the core is dropped without restarting
                        // the attempt.
                        if (pair == null || pair.Length == 0) { omitted.Add(i); continue; }
                        foreach (Body2 subject in pair)
                        {
                            var piece = BodyWriter.Apply(built, subject, emboss ? add : cut, out _);
                            if (piece == null) { skip = i; break; }
                            built = piece;
                        }
                    }
                    if (skip < 0) break;
                    omitted.Add(skip);
                    built = null;
                }
                // The one-by-one result is accepted only if at least one tool was placed. Omitted
                // tools are reported or returned, and removed from use.
                if (built != null && omitted.Count < use.Count)
                {
                    cc = built; fault = null; placedOneByOne = true; left = omitted.Count;
                    if (pull != null) foreach (var k in omitted) pull.NotBuilt(builtOf[k], "it could not be joined with the body");
                    else foreach (var k in omitted) remainingR.Add(tools[k].R);
                    use = use.Where(k => !omitted.Contains(k)).ToList();
                }
            }
            // In pull mode every tool left out of the layer is reported, with refused cuts told
            // apart from tools that missed the faces.
            if (pull != null)
                foreach (var i in rest.Where(LeftOut))
                    pull.NotBuilt(builtOf[i], refused.Contains(i) ? "SOLIDWORKS refused its cut" : "its tool did not meet the faces");

            var shaping = t0.Elapsed.TotalSeconds - deb - prep - cutting;
            // Inspect gives a fault text or null. Any fault here starts the recovery steps below.
            if (cc != null) fault = Inspect(cc);
            List<Body2> matched = (fault == null && !placedOneByOne && !clipped) ? backup : null;
            var unioned = t0.Elapsed.TotalSeconds - deb - prep - cutting - shaping;

            if (fault != null && cc != null) Log.Info("Relief", "parallel walls: " + fault + " — " + FaultsAt(cc));

            var damaged = new List<int>();
            int tests = 0; double faultSearch = 0; bool dropped = false;
            // When some tools were skipped and the plain join is damaged, the layer is rebuilt
            // from only the used tools and joined again. A sound result replaces the damaged one
            // and sets dropped.
            if (fault != null && skipped > 0 && chainNote == null)
            {
                var shapeT = Stopwatch.StartNew();
                List<Body2> junked = Thicken(use, null, false);
                List<Body2> keptCopies = (junked != null) ? Copies(junked) : null;
                Body2 pair = (junked != null) ? Chain(junked, out _) : null;
                if (pair != null && Inspect(pair) == null) { cc = pair; fault = null; dropped = true; matched = clipped ? null : keptCopies; }
                faultSearch = shapeT.Elapsed.TotalSeconds;
            }
            if (fault != null && use.Count > 1 && chainNote == null)
            {
                var searchT = Stopwatch.StartNew();
                List<Body2> web = Thicken(use, null, false);
                bool inWeb = web != null && web.Any(w => ((IBody2)w).Check2() != 0);
                int expected = (int)Math.Ceiling(Math.Log(use.Count, 2)) + 2;
                var found = new List<int>();
                var trial = use.ToList();
                bool clean = false;
                // A bisection finds the shortest prefix of trial that Damages. With eight tools:
                // mid 4 damages, so hi is 4; mid 2 does not, so lo is 2; mid 3 damages, so
                // trial[2] completes the fault. It is removed, and the search repeats until the
                // remainder is sound, six shapes are found or the tests counter reaches 60.
                while (found.Count < 6 && tests < 60 && trial.Count > 1)
                {
                    int lo = 0, hi = trial.Count;
                    while (hi - lo > 1 && tests < 60)
                    {
                        int mid = (lo + hi) / 2;
                        if (Damages(trial.Take(mid).ToList())) hi = mid;
                        else lo = mid;
                    }
                    // If the test limit stopped the bisection before it narrowed to one shape, the
                    // search ends.
                    if (hi - lo > 1) break;
                    found.Add(trial[hi - 1]);
                    var o = tools[trial[hi - 1]].F.Origin;
                    Vec2[] outline = tools[trial[hi - 1]].R.Outer;
                    Log.Info("Relief", string.Format("parallel walls: shape {0} of {1} completes a fault — at ({2:0.##}, {3:0.##}, {4:0.##}) mm, ", trial[hi - 1], tools.Count, o.X * 1000, o.Y * 1000, o.Z * 1000)
                        + string.Format("{0:0.##} × {1:0.##} mm in the plan, area {2:0.###} mm²",
                            outline.Max(q => q.X) - outline.Min(q => q.X), outline.Max(q => q.Y) - outline.Min(q => q.Y), Math.Abs(Relief2D.SignedArea(outline))));
                    trial.RemoveAt(hi - 1);
                    if (!Damages(trial)) { clean = true; break; }
                }
                // The cleaned tool set is rebuilt and joined from scratch. It is used only if
                // Inspect finds no fault.
                if (clean)
                {
                    List<Body2> cleanPieces = Thicken(trial, null, false);
                    List<Body2> cleanCopies = (cleanPieces != null) ? Copies(cleanPieces) : null;
                    Body2 cleanCc = (cleanPieces != null) ? Chain(cleanPieces, out _) : null;
                    if (cleanCc != null && Inspect(cleanCc) == null)
                    {
                        damaged = found; use = trial; cc = cleanCc; fault = null;
                        matched = clipped ? null : cleanCopies;
                    }
                }
                faultSearch += searchT.Elapsed.TotalSeconds;
            }
            // Only a recovered build records its faulty centres: cached, damaging and refused
            // ones. The cache is emptied when it grows past 32 keys.
            if (fault == null && (damaged.Count > 0 || dropped))
            {
                lock (FaultyShapes)
                {
                    if (FaultyShapes.Count > 32) FaultyShapes.Clear();
                    FaultyShapes[key] = at.Concat(damaged).Concat(rest.Where(WasRefused)).Select(Centre).ToList();
                }
            }

            string timing = "";
            if (cutMs != null && cutMs.Count >= 8)
            {
                // For example, 20 timed cuts give a quarter of 5, so the first five and the last
                // five cuts are averaged.
                int quarter = cutMs.Count / 4;
                timing = string.Format("; a cut {0:0} ms in the first quarter, {1:0} ms in the last",
                    cutMs.Take(quarter).Average(), cutMs.Skip(cutMs.Count - quarter).Average());
            }
            if (probeFirst > 0)
                timing += string.Format("; one shape out of a fresh web {0:0} ms before the cuts, {1:0} ms after", probeFirst, probeLast);
            string stats = timing.TrimStart(';', ' ') + (timing.Length > 0 ? "; " : "")
                + string.Format("prisms: {0} in pieces thickened, {1} in pieces extruded, {2} one curve thickened, {3} one curve extruded, {4} unsound",
                    PrismPaths[0], PrismPaths[1], PrismPaths[2], PrismPaths[3], PrismPaths[4])
                + (PrismOneCurve.Sum() > 0 ? string.Format(" (one curve: {0} without a straight side, {1} with a side too short or off the faces, {2} whose pieces gave no sound prism)",
                    PrismOneCurve[0], PrismOneCurve[1], PrismOneCurve[2]) : "");
            // A result still damaged after every recovery is not returned. The note says how long
            // the search for the damaging shape ran.
            if (fault != null)
            {
                Log.Info("Relief", "straight walls, damaged: " + stats);
                note = "Straight walls: the result was damaged (" + fault
                    + (tests > 0 ? string.Format("; the shape that does it not found in {0} tests, {1:0.0} s", tests, faultSearch) : "") + "): " + kept;
                return null;
            }

            // Each used tool's frame becomes a placement with scale 1.
            foreach (int i in use)
                made.Add(new BodyPlacement { Origin = tools[i].F.Origin, Axis = tools[i].F.Normal, X = tools[i].F.X, Scale = 1 });
            if (pull != null)
            {
                foreach (int i in damaged.Concat(at)) pull.NotBuilt(builtOf[i], "its cut damaged the body");
            }
            else
            {
                // Outside pull mode, shapes left out of the layer, damaging shapes and regions
                // with holes all go back for walls that follow the surface.
                foreach (int i in rest.Where(LeftOut)) remainingR.Add(tools[i].R);
                foreach (int i in damaged.Concat(at)) remainingR.Add(tools[i].R);
                foreach (var r in regions.Where(r => r.Holes.Count > 0)) remainingR.Add(r);
            }
            remaining = remainingR;

            // With BaseFirst, the web copies are kept for the cache only if the result is the
            // first join of this rebuild.
            if (BaseFirst && matched != null && cc != joinedOnFirst)
            {
                matched = null;
                Log.Info("Relief", "straight walls: the result is not the first join of this rebuild — no web kept for the cache");
            }
            webCopies = matched;
            // known0 is handed out only when checked0 holds a fault count of zero or more.
            layerHeight = hh; layerSide = side; if (checked0.Faults >= 0) known0 = checked0;
            if (clipBack != null) Log.Info("Relief", "straight walls: deeper than the wall, the web cut from the wall itself (" + clipBack + ")");
            Log.Info("Relief", string.Format("straight walls: {0} shape(s) in {1:0.0} s (layer {2:0.0}, prisms {3:0.0}, cutting {4:0.0}, joining {5:0.0}, check {6:0.0}; {7})",
                made.Count, t0.Elapsed.TotalSeconds, deb, prep, cutting, shaping, unioned, stats));
            if (pull != null)
            {
                // The pull note lists only time, height count and fallbacks. Per-shape failures
                // already went to pull.NotBuilt.
                note = string.Format("built in {0:0.0} s", t0.Elapsed.TotalSeconds) + (nH > 1 ? string.Format("; {0} heights", nH) : "")
                    + (placedOneByOne ? "; shape by shape (" + chainNote + ")" : "")
                    + (dropped ? "; a shape that only grazed the faces had damaged the result: cut again without it" : "");
                return cc;
            }
            // The non-pull note adds, for each reason, how many shapes fall back to walls that
            // follow the surface.
            note = string.Format("straight walls: {0} shape(s) in {1:0.0} s", made.Count, t0.Elapsed.TotalSeconds)
                + (nH > 1 ? string.Format("; {0} heights", nH) : "")
                + (noFrame > 0 ? string.Format("; {0} shape(s) span more than {1:0}° of the faces' curvature: walls that follow the surface", noFrame, ParallelTurnLimit(hh)) : "")
                + (noSolid + skipped > 0 ? string.Format("; {0} shape(s) could not get straight walls ({1}): walls that follow the surface", noSolid + skipped, whyNot ?? "it did not meet the faces") : "")
                + (damaged.Count > 0 ? string.Format("; {0} shape(s) damaged the result (found in {1} tests, {2:0.0} s): walls that follow the surface", damaged.Count, tests, faultSearch) : "")
                + (placedOneByOne ? "; put on shape by shape (" + chainNote + ")" + (left > 0 ? string.Format(", {0} of them not joined: walls that follow the surface", left) : "") : "")
                + (dropped ? string.Format("; a shape that only grazed the faces had damaged the result: cut again without it ({0:0.0} s)", faultSearch) : "")
                + (at.Count > 0 ? string.Format("; {0} shape(s) known from the last build to need walls that follow the surface", at.Count) : "");
            return cc;
        }
    }
}
