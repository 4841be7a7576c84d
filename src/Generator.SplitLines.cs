/*
 * Maps the faces into a 2D pattern, turns its region outlines and edge-to-edge gap lines into one
 * list of lines, and splits them one at a time into a body rebuilt by PrepareBase on every pass. A
 * failure that can be retried (loose pieces, curves that do not close, damage found by a per-line
 * check) sets per-line state in placed, loose, cutIndex and extend, then jumps to restart for a
 * fresh pass. A pass ends only when CheckSplitBody passes. Otherwise checking escalates through
 * degrade and, at level 2, throws. The static fields _splitKept, _splitBoxes and
 * _splitSteadyNormals are set for SplitLoop before the passes and reset afterwards.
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
        /// Splits the selected face or faces with the outlines themselves, in one body.
        /// </summary>
        public static Body2 BuildSplit(SldWorks app, IList<Face2> faces, Body2 target,
            PatternSettings s, GenerateResult result, IProgress<GenerateProgress> progress = null,
            CancellationToken ct = default(CancellationToken))
        {
            // The timer spans the whole call: MapSeconds is read once mapping, composing and
            // region building are done, and WriteSeconds is the remainder.
            var timer = Stopwatch.StartNew();
            var pacer = new ProgressThrottle(progress);
            pacer.Send(faces.Count == 1 ? "Analysing face" : string.Format("Analysing {0} faces", faces.Count), 0, 0);

            SurfaceMapper mapper = Measure(app, null, faces, s, result);
            pacer.Send("Composing pattern", 0, 0);

            // Relief2D.Regions reports, through out parameters, the curves it dropped and the
            // slivers too small to build; both counts feed the summary in MapperInfo.
            List<ComposedShape> shapes = LimitShapes(Compose(mapper, s, result), s, result);
            int dropped, tooSmall;
            List<ReliefRegion> regions = Relief2D.Regions(shapes, out dropped, out tooSmall, s.FillGapsBelow);

            var modeler = (Modeler)app.GetModeler();
            // Boxes and areas are read once, before any split, so each pass of PrepareBase
            // rebuilds the base from the same unsplit faces.
            List<(double[] Box, double Area)> boxes = faces.Select(f => ((double[])f.GetBox(), f.GetArea())).ToList();
            result.Bodies = new BodyStats();
            result.Placements = new List<BodyPlacement>();
            result.BodiesWord = "shapes split";
            result.MapSeconds = timer.Elapsed.TotalSeconds;
            int attempts = 0;
            var missed = new List<string>();

            // Each region's outer loop and holes become smoothed closed lines that share the
            // region centre as their placement point, with both end flags false.
            var lines = regions.SelectMany(r =>
                    new[] { r.Outer }.Concat(r.Holes).Select(l => (Pts: Smooth(l, true), r.Centre, Closed: true, Ends: (false, false))))
                .ToList();
            // An edge-to-edge line takes its middle point as its centre (7 points gives index 3),
            // and its end flags record whether each end lies inside the mapped outline.
            List<Vec2[]> gapLines = Relief2D.EdgeToEdge(shapes, mapper.Outline, 0.2);
            foreach (Vec2[] gap in gapLines)
                lines.Add((gap, gap[gap.Length / 2], false, (mapper.Outline.Contains(gap[0]), mapper.Outline.Contains(gap[gap.Length - 1]))));
            // Lines that became edge-to-edge lines are taken out of dropped, so the open curves
            // reported as left out exclude them.
            dropped -= gapLines.Count;

            // Baseline volume, body type and Check2 fault count of the target, used by the damage
            // checks; volumeBefore is reset on each pass, and volumeSeen stays NaN until a check
            // measures it.
            double volume0 = BodyWriter.Volume(target);
            bool solid = target.GetType() == (int)swBodyType_e.swSolidBody;
            int faults0 = target.Check2();
            double volumeBefore = volume0, volumeSeen = double.NaN;
            // Each pass's base and damage checks: the helpers of Generator.Slab.cs over this split's
            // target, face boxes and volumes.
            Scratch Pad(List<(double[] Box, double Area)> b, bool so, int f0, double v0, double vb, double vs) =>
                new Scratch { target = target, boxes = b, mapper = mapper, solid = so, faults0 = f0, volume0 = v0, volumeBefore = vb, volumeSeen = vs };
            (Body2, List<(Surface, List<Face2>)>) PrepareBase(Modeler m, List<(double[] Box, double Area)> b, GenerateResult r)
            { var sc = Pad(b, solid, faults0, volume0, volumeBefore, volumeSeen); return ownBody(ref sc); }
            string DiagnoseSplitBody(Body2 copy, bool perStep, ref bool so, ref int f0, ref double vs, ref double vb, double v0)
            { var sc = Pad(boxes, so, f0, v0, vb, vs); string why = damage(copy, perStep, ref sc); vs = sc.volumeSeen; vb = sc.volumeBefore; return why; }
            string CheckSplitBody(Body2 copy, ref bool so, ref int f0, ref double vs, ref double vb, double v0)
            { var sc = Pad(boxes, so, f0, v0, vb, vs); string why = damage(copy, ref sc); vs = sc.volumeSeen; vb = sc.volumeBefore; return why; }

            // placed, cutIndex, loose, extend, restarts, reworkSpent and degrade survive restarts;
            // everything reset inside the loop does not.
            var placed = new HashSet<int>();
            var cutIndex = new List<int>();
            var loose = new HashSet<int>();
            int restarts = 0, looseRestarts = 0, reworkSpent = 0;
            var extend = new Dictionary<int, int>();
            int degrade = 0;
            // Baselines let the log report only this call's increase in OwnSplitStats, and
            // SplitTime is cleared so its sum covers this call alone.
            int baseFeatures = OwnSplitStats[0], baseSpines = OwnSplitStats[1];
            Array.Clear(SplitTime, 0, SplitTime.Length);
            _splitKept = new Dictionary<Vec2[], SplitKept>();
            bool turnOrder = s.SplitOrder != SplitOrder.BottomUp;
            _splitSteadyNormals = turnOrder;
            List<int> order = Enumerable.Range(0, lines.Count).ToList();
            // Lines whose points fall on two faces are moved to the front, keeping their relative
            // order; -2 marks that no face has been seen, and points with a negative face are
            // ignored, so points on faces 0, 0, 1 mark the line as crossing.
            if (turnOrder && faces.Count > 1)
            {
                long tick = SplitTick();
                var overJoint = new bool[lines.Count];
                for (int i = 0; i < lines.Count; i++)
                {
                    int firstFace = -2;
                    foreach (Vec2 p in lines[i].Pts)
                    {
                        int face = mapper.FaceAt(p);
                        if (face < 0) continue;
                        if (firstFace == -2) firstFace = face;
                        else if (face != firstFace) { overJoint[i] = true; break; }
                    }
                }
                order = order.Where(i => overJoint[i]).Concat(order.Where(i => !overJoint[i])).ToList();
                // Closed lines lying on one face are flagged OneFace for SplitLoop, keyed by the
                // same array reference later passed as Pts.
                for (int i = 0; i < lines.Count; i++)
                    if (!overJoint[i] && lines[i].Closed)
                        _splitKept[lines[i].Pts] = new SplitKept { OneFace = true };
                SplitTook(1, tick);
            }

            var zOrder = new Dictionary<int, BodyPlacement>();
            Body2 accumBody;
            // Each pass starts from a fresh base and resets the result counters, so a pass
            // abandoned by a restart leaves nothing behind.
            for (;;)
            {
                long tick = SplitTick();
                var (accum, faceCurves) = PrepareBase(modeler, boxes, result);
                SplitTook(8, tick);
                _splitBoxes = new Dictionary<Face2, double[]>();
                accumBody = accum;
                var faceCurvesList = faceCurves;
                result.Bodies = new BodyStats();
                result.Placements = new List<BodyPlacement>();
                zOrder.Clear();
                attempts = 0;
                looseRestarts = 0;
                missed.Clear();
                volumeBefore = volume0;
                for (int i = 0; i < order.Count; i++)
                {
                    int index = order[i];
                    ct.ThrowIfCancellationRequested();
                    pacer.Send(degrade > 0 ? "Splitting faces (checking each curve)" : "Splitting faces", i, lines.Count);
                    if (result.Bodies.Placed >= s.MaxShapes) { result.HitLimit = true; break; }
                    // Lines given up in an earlier pass are skipped and counted as not split.
                    if (placed.Contains(index)) { attempts++; continue; }
                    // Outside BottomUp order, z depends only on the line index, so it stays the
                    // same across restarts.
                    int z = turnOrder ? index + 1 : result.Placements.Count + 1;
                    int startStep = extend.TryGetValue(index, out int sSaved) ? sSaved : (!OwnSplitCurves ? 0 : -1);
                    string why;
                    int length = SplitLoop(modeler, mapper, accumBody, faceCurvesList,
                        lines[index].Pts, z, out why, lines[index].Closed, lines[index].Ends.Item1, lines[index].Ends.Item2,
                        startStep);
                    // Only an imprint failure retries with higher steps, up to 2; a step that
                    // works is saved in extend for later passes.
                    for (int step = startStep + 1; length == 0 && why == "SOLIDWORKS could not imprint it" && step <= 2; step++)
                    {
                        length = SplitLoop(modeler, mapper, accumBody, faceCurvesList,
                            lines[index].Pts, z, out why, lines[index].Closed, lines[index].Ends.Item1, lines[index].Ends.Item2,
                            step);
                        if (length > 0) extend[index] = step;
                    }
                    if (SplitDiagnostics != null)
                    {
                        Vec2[] L = lines[index].Pts;
                        // Volume is multiplied by 1e9 to print cubic metres as mm³.
                        SplitDiagnostics.Add(string.Format("#{0} {1} {2} pts, {3:0.##},{4:0.##} → {5:0.##},{6:0.##}", index,
                            lines[index].Closed ? "closed" : "open", L.Length, L[0].X, L[0].Y, L[L.Length - 1].X, L[L.Length - 1].Y)
                            + string.Format(" extend {0}/{1}: {2} face(s){3}{4}", lines[index].Ends.Item1, lines[index].Ends.Item2, length,
                                why != null ? " — " + why : "", _splitNote != null ? " | " + _splitNote : "")
                            + string.Format(" | after: volume {0:0.###} mm³, {1} faces, Check2 {2}",
                                BodyWriter.Volume(accumBody) * 1e9, accumBody.GetFaceCount(), accumBody.Check2()));
                    }
                    // Restarting over a loose piece is allowed for at most 12 restarts in total,
                    // and only while the lines already processed stay within SplitReworkLimit; for
                    // example, at i = 30 with 50 spent, 80 must not exceed the limit. Past that,
                    // the piece is kept and counted in looseRestarts.
                    bool loosePiece = length > 0 && lines[index].Closed && _splitLoose > 0;
                    if (loosePiece && restarts < 12 && reworkSpent + i <= SplitReworkLimit)
                    { restarts++; reworkSpent += i; placed.Add(index); loose.Add(index); goto restart; }
                    if (loosePiece) looseRestarts++;
                    // Curves that fail to close raise the line's step up to 2 before the line is
                    // given up as loose; this shares the cap of 12 restarts.
                    if (length == 0 && lines[index].Closed && why != null && why.StartsWith("its curves did not close") && restarts < 12)
                    { restarts++;
                      extend.TryGetValue(index, out int xt);
                      if (xt < 2) { extend[index] = xt + 1; goto restart; }
                      placed.Add(index); loose.Add(index); goto restart; }
                    if (length == 0)
                    {
                        attempts++;
                        // Only the first three reasons are kept for the summary.
                        if (why != null && missed.Count < 3) missed.Add(why);
                        continue;
                    }
                    // Per-line checks run only after a failed final check; degrade 2 also compares
                    // against the target with Damage. A damaging line gets higher steps up to 2,
                    // then is left out.
                    if (degrade > 0)
                    {
                        string line = DiagnoseSplitBody(accumBody, true, ref solid, ref faults0, ref volumeSeen, ref volumeBefore, volume0);
                        if (line == null && degrade == 2)
                        {
                            line = BodyWriter.Damage(target, accumBody, faults0,
                                double.IsNaN(volumeSeen) ? (double?)null : volumeSeen, out _);
                        }
                        if (line != null)
                        {
                            extend.TryGetValue(index, out int ie);
                            if (ie < 2) { extend[index] = ie + 1; goto restart; }
                            placed.Add(index); cutIndex.Add(index); goto restart;
                        }
                    }
                    result.Bodies.Placed++;
                    // Without a surface frame at the centre, the placement keeps only its scale.
                    SurfaceFrame? age = mapper.Frame(lines[index].Centre);
                    var place = age.HasValue
                        ? new BodyPlacement { Origin = age.Value.Origin, Axis = age.Value.Normal, X = age.Value.X, Scale = 1.0 }
                        : new BodyPlacement { Scale = 1.0 };
                    if (turnOrder) zOrder[index] = place;
                    else result.Placements.Add(place);
                }
                // In turn order, placements are listed by line index, not by the order they were
                // cut in.
                if (turnOrder)
                    result.Placements = zOrder.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
                long commit = SplitTick();
                string final = CheckSplitBody(accumBody, ref solid, ref faults0, ref volumeSeen, ref volumeBefore, volume0);
                SplitTook(9, commit);
                if (final == null)
                    break;
                if (degrade >= 2)
                    throw new InvalidOperationException("the split damaged the body (" + final + "); the part is left unchanged.");
                // After the first failed check, degrade goes to 1 only for a solid body whose
                // diagnosis finds a fault; otherwise it goes to 2, and a second failure at 1 also
                // moves to 2.
                degrade = degrade == 0 && solid && DiagnoseSplitBody(accumBody, false,
                    ref solid, ref faults0, ref volumeSeen, ref volumeBefore, volume0) != null ? 1 : 2;
            restart:;
            }
            // Inserted at the front so these totals come before per-line reasons, and only while
            // fewer than three entries are held.
            if (cutIndex.Count > 0 && missed.Count < 3) missed.Insert(0, string.Format("{0} would have damaged the body (left out)", cutIndex.Count));
            if (loose.Count > 0 && missed.Count < 3) missed.Insert(0, string.Format("{0} outline(s) could not be split cleanly (left out, no loose edges)", loose.Count));
            if (looseRestarts > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") +
                    string.Format("{0} shape(s) not fully split: loose lines where they cross from one face to the next", looseRestarts);
            result.ShapesDrawn = result.Bodies.Placed;
            result.ShapesMissed = attempts;
            // Each summary part is joined to any earlier MapperInfo with " · ".
            if (dropped > 0 || attempts > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") +
                    (dropped > 0 ? string.Format("{0} open curve(s) left out (an open curve splits only from edge to edge: Margin 0 — or give the lines a Line width)", dropped) : "") +
                    (attempts > 0 ? string.Format("{0}{1} curve(s) not split", dropped > 0 ? "; " : "", attempts) + (missed.Count > 0 ? ": " + string.Join("; ", missed.Distinct()) : "") : "");
            if (tooSmall > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") +
                    string.Format("{0} sliver(s) at the margin left out (too small to build)", tooSmall);
            Log.Info("Split", string.Format(
                "pieces split by curves made on the faces: {0}, by ribbons: {1}; {2} restart(s), {3} outline(s) left out, " +
                "{4} not fully split ({5:0.00} s)",
                OwnSplitStats[0] - baseFeatures, OwnSplitStats[1] - baseSpines, restarts, loose.Count, looseRestarts,
                timer.Elapsed.TotalSeconds));
            // Static state used by SplitLoop is reset so later calls do not see this call's lines
            // or boxes.
            _splitKept = null;
            _splitBoxes = null;
            _splitSteadyNormals = false;
            // Per-step times of 5 ms or more are listed, longest first; "unaccounted" is the total
            // less mapping time and all step times.
            Log.Info("Split", string.Format("{0} outline(s), {1} faces in the end; before the split {2:0.00} s; ",
                    lines.Count, accumBody.GetFaceCount(), result.MapSeconds)
                + string.Join(", ", Enumerable.Range(0, SplitTime.Length).Where(k => SplitTime[k] >= 0.005)
                    .OrderByDescending(k => SplitTime[k])
                    .Select(k => string.Format("{0} {1:0.00}", SplitStep[k], SplitTime[k])))
                + string.Format("; unaccounted {0:0.00} s", timer.Elapsed.TotalSeconds - result.MapSeconds - SplitTime.Sum()));
            result.Seconds = timer.Elapsed.TotalSeconds;
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return accumBody;
        }

        /// <summary>
        /// Returns atan2(1.5e-4, height) in degrees, clamped to [20, 40], with height floored at
        /// 1e-6. For example, height 1e-4 gives about 56° and returns 40, while 1e-3 gives about
        /// 8.5° and returns 20; only heights between about 1.8e-4 and 4.1e-4 fall inside the range.
        /// </summary>
        internal static double ParallelTurnLimit(double height)
        {
            return Math.Max(20, Math.Min(40, Math.Atan2(1.5e-4, Math.Max(1e-6, height)) * 180.0 / Math.PI));
        }
    }
}
