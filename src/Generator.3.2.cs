/*
 * Builds relief-pattern preview bodies on picked faces, and splits a target body's faces along the
 * pattern's curves. Both public paths work the same way at the start: they measure the faces into
 * a mapper, compose and cap the shapes, and turn them into 2D regions. Then they build one piece
 * per region and write counts, left-out positions, timings and a joined note into the
 * GenerateResult. ReliefPreview first tries ParallelPreview, which intersects each region's tool
 * with a layer of the faces' sheet, and draws whatever is left region by region. BuildSplit
 * repeats whole passes from a fresh body until the result passes its verdict, checking more
 * strictly on each pass, and throws if even the strictest pass still damages the body.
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
    public static partial class Generator
    {
        /// <summary>Preview: the shapes that would be made, without writing the model.</summary>
        public static List<Body2> ReliefPreview(SldWorks app, IList<Face2> faces, PatternSettings s,
            GenerateResult result, IProgress<GenerateProgress> progress = null, System.Threading.CancellationToken ct = default)
        {
            // One timer serves both figures: its reading after composing becomes MapSeconds, and
            // its final reading becomes Seconds.
            var timer = Stopwatch.StartNew();
            var report = new ProgressThrottle(progress);
            report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces", 0, 0);
            var mapper = Measure(app, null, faces, s, result);
            report.Send("Composing pattern");
            var shapes = LimitShapes(Compose(mapper, s, result), s, result);
            // openLines counts open curves that cannot become regions, and slivers counts margin
            // pieces too small to build; both feed the closing note.
            var regions = Relief2D.Regions(shapes, out int openLines, out int slivers, s.FillGapsBelow);
            // AroundPieces is applied only when neither splitting nor pulling, using the winding
            // that WayAround reads from the mapper's outline.
            if (!s.SplitsFaces && !s.PullOn)
            {
                regions = Relief2D.AroundPieces(regions, WayAround(mapper.Outline));
            }
            // Splits faces: open curves that run from edge to edge are drawn as thin bands.
            if (s.SplitsFaces)
            {
                // Only open curves that EdgeToEdge picks against the outline become bands; a Band
                // that comes back null is dropped.
                var edges = Relief2D.EdgeToEdge(shapes, mapper.Outline, 0.2);
                var bandsMade = edges.Select(c => Relief2D.Band(c, 0.3, 0.5)).Where(b => b != null).ToList();
                foreach (var band in bandsMade)
                    regions.Add(new ReliefRegion { Outer = band });
                // Each band built is an open curve no longer left out: with 5 open curves and 3
                // bands made, the note reports 2.
                openLines -= bandsMade.Count;
            }
            var modeler = (Modeler)app.GetModeler();
            // Emboss depth is the relief height divided by 1000 with a floor of 0.001 first, so
            // 0.5 gives 0.0005; any other output uses a fixed 5e-05.
            double depth = s.ShapesTo == ShapeOutput.Emboss ? Math.Max(0.001, s.ReliefHeight) / 1000.0 : 5e-05;
            result.Bodies = new BodyStats();
            result.BodiesWord = s.SplitsFaces ? "shapes to split" : "shapes";
            result.MapSeconds = timer.Elapsed.TotalSeconds;
            var bodies = new List<Body2>();
            int missed = 0, drawn = 0;
            var notBuilt = new List<string>();
            // Parallel walls: the whole pattern as ONE body and ONE common with the faces (ParallelPreview) —
            // orders of magnitude faster. Returns null when it does not apply; the per-shape path below then draws.
            if (s.ParallelWalls)
            {
                // A pull run starts only when pulling is on, at least one pull is set, and the
                // first face belongs to a body.
                var pull = s.PullOn && s.Pulls.Count > 0 && faces[0].GetBody() is Body2 pullBody
                    ? PullRun.Start(pullBody, s) : null;
                // The emboss height and the non-emboss pad go in separately, because
                // ParallelPreview picks between them per region.
                var together = ParallelPreview(app, modeler, mapper, faces, regions,
                    s.ShapesTo == ShapeOutput.Emboss, Math.Max(0.001, s.ReliefHeight) / 1000.0, depth,
                    report, ct, out var leftOver, out drawn, s, pull);
                // When it applies, its bodies are kept and only the regions it handed back go to
                // the per-shape loop; drawn already holds its count, so MaxShapes caps the sum.
                if (together != null)
                {
                    bodies.AddRange(together);
                    regions = leftOver;
                }
                if (s.PullOn)
                {
                    // With a pull, handed-back regions are not drawn one by one: each counts as
                    // missed, and its centre is marked where it maps onto the faces.
                    if (together != null)
                        foreach (var r in leftOver)
                        {
                            missed++;
                            var at = mapper.Map(r.Centre);
                            if (at != null) result.Bodies.LeftOutAt.Add(at.Value);
                        }
                    // Clearing the list means the per-shape loop draws nothing whenever pulling is
                    // on, whether or not the parallel path applied.
                    regions = new List<ReliefRegion>();   // the pull covers every region of the pass
                    if (pull == null)
                        result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                            + "Along a pull direction: pick a reference plane in the Pull direction group";
                    else
                    {
                        // The pull's own account supplies its marked positions and a note, which
                        // is appended to any earlier info with " · ".
                        result.Pull = pull.Account(s);
                        result.Bodies.LeftOutAt.AddRange(result.Pull.MarksAt);
                        result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") + result.Pull.Note;
                    }
                }
            }
            for (int i = 0; i < regions.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send("Preview", i, regions.Count);
                // The cap is checked before building, so at most MaxShapes bodies are drawn in
                // total.
                if (drawn >= s.MaxShapes) { result.HitLimit = true; break; }
                // Emboss depth scales by the region's own depth: depth 0.0005 with region Depth
                // 0.5 gives 0.00025.
                double d = s.ShapesTo == ShapeOutput.Emboss ? depth * regions[i].Depth : depth;
                // Regions too shallow to build are skipped without counting as missed, e.g. Depth
                // 0.001 × ReliefHeight 0.5 = 0.0005 < 0.001.
                if (s.UsesReliefHeight && regions[i].Depth * s.ReliefHeight < 0.001) continue;
                Body2 shape = null; string diag = null;
                // Tries each slab form in SlabForms order whose 0x18 bits are clear and keeps the
                // first that builds; diag ends up holding the reason from the last form tried.
                foreach (int form in SlabForms.Where(f => (f & 0x18) == 0))
                {
                    shape = ReliefTool(modeler, mapper, regions[i], d, true, out diag, form);
                    if (shape != null) break;
                }
                if (shape == null)
                {
                    missed++;
                    // At most three reasons are kept; repeats are dropped when they are joined
                    // into the note.
                    if (diag != null && notBuilt.Count < 3) notBuilt.Add(diag);
                    var at = mapper.Map(regions[i].Centre);
                    if (at != null) result.Bodies.LeftOutAt.Add(at.Value);
                }
                else
                {
                    bodies.Add(shape);
                    drawn++;
                }
            }
            result.Bodies.Placed = drawn;
            result.ShapesDrawn = drawn;
            result.ShapesMissed = missed;
            // The note chains segments with " · " after any earlier info; the open-curve hint
            // depends on the mode, and the missed count carries up to three distinct reasons.
            if (openLines > 0 || missed > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                    + (openLines > 0 ? (s.SplitsFaces
                        ? $"{openLines} open curve(s) left out (an open curve splits only from edge to edge: Margin 0 — or give the lines a Line width)"
                        : $"{openLines} open curve(s) left out (closed shapes only: a Line width makes them bands)") : "")
                    + (missed > 0 ? $"{(openLines > 0 ? "; " : "")}{missed} shape(s) not shown"
                       + (notBuilt.Count > 0 ? ": " + string.Join("; ", notBuilt.Distinct()) : "") : "");
            if (slivers > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                    + $"{slivers} sliver(s) at the margin left out (too small to build)";
            result.Seconds = timer.Elapsed.TotalSeconds;
            // WriteSeconds is all the time after mapping: building plus composing the notes.
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return bodies;
        }

        /// <summary>
        /// Parallel walls on a solid body: each region's tool is intersected with one layer of the faces' sheet.
        /// Null when it does not apply; the regions it could not draw are handed back in remaining.
        /// </summary>
        private static List<Body2> ParallelPreview(SldWorks app, Modeler modeler, SurfaceMapper mapper,
            IList<Face2> faces, List<ReliefRegion> regions, bool emboss, double height, double pad,
            ProgressThrottle report, System.Threading.CancellationToken ct, out List<ReliefRegion> remaining,
            out int shapes, PatternSettings s = null, PullRun pull = null)
        {
            // Height is the emboss height; Top, Sheet, Frame, OutSide and the layer map are filled
            // in below before any layer is asked for.
            var layers = new ParallelLayers { Height = height, Modeler = modeler, Mapper = mapper };
            // Every early null return leaves remaining as the full input list, so the caller draws
            // all regions itself.
            remaining = regions;
            shapes = 0;
            var body = faces[0].GetBody() as Body2;
            // Only a solid body qualifies; sheet bodies fall back to the per-shape path.
            if (body == null || body.GetType() != (int)swBodyType_e.swSolidBody) return null;
            // When bodies are returned, remaining holds only regions from this list that could not
            // be drawn.
            var fit = regions.Where(r => layers.Fits(r)).ToList();
            if (fit.Count == 0) return null;
            // With a pull and trimming at the parting line, the fitting regions are replaced by
            // what TrimAtParting returns.
            if (pull != null && s != null && s.TrimsAtParting)
                fit = TrimAtParting(layers.Mapper, fit, s, layers.Height, emboss, pull);
            // Both trial slabs are made at the deepest region's depth.
            layers.Top = fit.Max(r => layers.DepthOf(r));
            int firstSide = 0;
            int secondSide = 1;
            int cut = (int)swBodyOperationType_e.SWBODYCUT;
            layers.Common = (int)swBodyOperationType_e.SWBODYINTERSECT;
            // The sheet copied from the faces is made once and shared by every layer; null aborts
            // the whole path.
            layers.Sheet = layers.Modeler.CreateSheetFromFaces(faces.ToArray());
            if (layers.Sheet == null) return null;
            // Slabs on sides 0 and 1 are built so IsOutside can tell which side faces out; if both
            // or neither are outside, the side is unclear and the method returns null.
            var first = layers.Slab(layers.Top, firstSide);
            var second = layers.Slab(layers.Top, secondSide);
            if (first == null || second == null) return null;
            // The frame comes from the first region whose FrameOf yields one; with none, null.
            layers.Frame = fit.Select(r => layers.FrameOf(r)).FirstOrDefault(f => f.HasValue);
            if (!layers.Frame.HasValue) return null;
            bool firstOutside = layers.IsOutside(first);
            bool secondOutside = layers.IsOutside(second);
            if (firstOutside == secondOutside) return null;
            layers.OutSide = firstOutside ? firstSide : secondSide;
            // Layers are keyed by depth and start empty for each preview.
            layers.Layers = new Dictionary<double, Body2>();
            var math = (MathUtility)app.GetMathUtility();
            var made = new List<Body2>();
            var left = new List<ReliefRegion>();
            for (int i = 0; i < fit.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send("Preview", i, fit.Count);
                // Emboss takes each region's own depth, while other outputs use the fixed pad.
                double d = emboss ? layers.DepthOf(fit[i]) : pad;
                var layer = layers.Layer(d);
                // With no layer at this depth the region is handed back for per-shape drawing.
                if (layer == null)
                {
                    left.Add(fit[i]);
                    continue;
                }
                Body2 tool;
                SurfaceFrame? frame;
                int pullIndex = -1;
                string why = null;
                if (pull != null)
                    tool = PullTool(layers.Modeler, math, layers.Mapper, fit[i], Math.Max(d, layers.Top) + 5e-05,
                        emboss, s, pull, out frame, out why, out pullIndex);
                else
                {
                    // The prism is made 5e-05 taller than d; its frame is kept so the hole prisms
                    // line up with it.
                    tool = Prism(layers.Modeler, math, layers.Mapper, fit[i].Outer, d + 5e-05, null,
                        out frame, out _, out _);
                    if (tool != null)
                    {
                        foreach (var hole in fit[i].Holes)
                        {
                            var plug = Prism(layers.Modeler, math, layers.Mapper, hole, d + 5e-05, frame,
                                out _, out _, out _);
                            // A hole that fails to build, or a cut that leaves nothing, drops the
                            // whole tool for this region.
                            var rest = plug == null ? null : tool.Operations2(cut, plug, out _) as object[];
                            if (rest == null || rest.Length == 0)
                            {
                                tool = null;
                                break;
                            }
                            // A cut can return several bodies; the one with the most faces is kept
                            // as the tool.
                            tool = rest.Cast<Body2>().OrderByDescending(b => b.GetFaceCount()).First();
                        }
                    }
                }
                // The intersection runs on a copy, so the layer stays whole for later regions at
                // the same depth.
                var common = tool == null ? null
                    : ((Body2)layer.Copy2(false)).Operations2(layers.Common, tool, out _) as object[];
                // Under a pull, a failure is reported to the pull run by its index and is not
                // handed back.
                if (pull != null && (common == null || common.Length == 0))
                {
                    pull.NotBuilt(pullIndex, why ?? "its tool did not meet the faces");
                    continue;
                }
                if (common == null || common.Length == 0)
                    left.Add(fit[i]);
                else
                {
                    made.AddRange(common.Cast<Body2>());
                    shapes++;
                }
            }
            // Drawing nothing counts as not applying; remaining is still the full input then.
            if (shapes == 0) return null;
            remaining = left;
            return made;
        }

        /// <summary>Splits the target's faces along the pattern's curves; the split body is returned.</summary>
        public static Body2 BuildSplit(SldWorks app, IList<Face2> faces, Body2 target, PatternSettings s,
            GenerateResult result, IProgress<GenerateProgress> progress = null, System.Threading.CancellationToken ct = default)
        {
            // run carries the target and the per-pass baselines that Fresh, Damaged and Verdict
            // read.
            var run = new SplitState { Target = target };
            var timer = Stopwatch.StartNew();
            var report = new ProgressThrottle(progress);
            report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces", 0, 0);
            run.Mapper = Measure(app, null, faces, s, result);
            report.Send("Composing pattern");
            var shapes = LimitShapes(Compose(run.Mapper, s, result), s, result);
            var regions = Relief2D.Regions(shapes, out int openLines, out int slivers, s.FillGapsBelow);
            var modeler = (Modeler)app.GetModeler();
            // Each face's bounding box and area are kept alongside it in run.Boxes.
            run.Boxes = faces.Select(f => ((double[])f.GetBox(), f.GetArea())).ToList();
            result.Bodies = new BodyStats();
            result.Placements = new List<BodyPlacement>();
            result.BodiesWord = "shapes split";
            result.MapSeconds = timer.Elapsed.TotalSeconds;
            int missed = 0;
            var notSplit = new List<string>();
            // Each region's outer loop and each hole become closed, smoothed loops, located at the
            // region centre and never extended.
            var loops = regions.SelectMany(r => new[] { r.Outer }.Concat(r.Holes)
                    .Select(l => (Points: Smooth(l, true), At: r.Centre, Closed: true, Extend: (Start: false, End: false))))
                .ToList();
            // Open curves that reach the outline become open loops located at their middle point;
            // each end extends only if AtEdge says it lies on the edge.
            var edges = Relief2D.EdgeToEdge(shapes, run.Mapper.Outline, 0.2);
            foreach (var edge in edges)
                loops.Add((edge, edge[edge.Length / 2], false,
                    (run.AtEdge(edge[0]), run.AtEdge(edge[edge.Length - 1]))));
            // Those open curves are split, so they no longer count as left out.
            openLines -= edges.Count;
            // Volume, solid flag and Check2 fault count are taken once, before any pass, as the
            // baseline for damage checks.
            run.Volume0 = BodyWriter.Volume(run.Target);
            run.Solid = run.Target.GetType() == (int)swBodyType_e.swSolidBody;
            run.Faults0 = run.Target.Check2();
            run.VolumeBefore = run.Volume0;
            var skipped = new HashSet<int>();
            var damaging = new List<int>();
            var unclosed = new HashSet<int>();
            int retries = 0;
            var tries = new Dictionary<int, int>();
            int checking = 0;
            Body2 body;
            List<(Surface, List<Face2>)> surfaces;
            // OwnSplitStats is read now so the log at the end reports only this build's increase.
            int ownCurves = OwnSplitStats[0];
            int ownRibbons = OwnSplitStats[1];
            // Each pass starts from a fresh body and surfaces and resets every count; skipped
            // loops and chosen ways carry over between passes.
            while (true)
            {
                (body, surfaces) = run.Fresh();
                result.Bodies = new BodyStats();
                result.Placements = new List<BodyPlacement>();
                missed = 0;
                notSplit.Clear();
                run.VolumeBefore = run.Volume0;
                bool again = false;
                for (int i = 0; i < loops.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    report.Send(checking > 0 ? "Splitting faces (checking each curve)" : "Splitting faces", i, loops.Count);
                    if (result.Bodies.Placed >= s.MaxShapes) { result.HitLimit = true; break; }
                    // A skipped loop counts as missed on every pass.
                    if (skipped.Contains(i)) { missed++; continue; }
                    int index = result.Placements.Count + 1;
                    // way is the method remembered for this loop, otherwise -1 when OwnSplitCurves
                    // is set, else 0.
                    int way = tries.TryGetValue(i, out int tried) ? tried : OwnSplitCurves ? -1 : 0;
                    var loop = loops[i];
                    int split = SplitLoop(modeler, run.Mapper, body, surfaces, loop.Points, index, out string why,
                        loop.Closed, loop.Extend.Start, loop.Extend.End, way);
                    // When the imprint fails, higher ways up to 2 are tried in turn and the first
                    // success is remembered: 0 fails, 1 fails, 2 works → tries[i] = 2.
                    for (int next = way + 1; split == 0 && why == "SOLIDWORKS could not imprint it" && next <= 2; next++)
                    {
                        split = SplitLoop(modeler, run.Mapper, body, surfaces, loop.Points, index, out why,
                            loop.Closed, loop.Extend.Start, loop.Extend.End, next);
                        if (split > 0) tries[i] = next;
                    }
                    // One diagnostics line per loop, with the body's volume, face count and Check2
                    // after the split.
                    if (SplitDiagnostics != null)
                    {
                        var pts = loop.Points;
                        SplitDiagnostics.Add(
                            $"#{i} {(loop.Closed ? "closed" : "open")} {pts.Length} pts, {pts[0].X:0.##},{pts[0].Y:0.##} → {pts[pts.Length - 1].X:0.##},{pts[pts.Length - 1].Y:0.##}"
                            + $" extend {loop.Extend.Start}/{loop.Extend.End}: {split} face(s){(why != null ? " — " + why : "")}{(_splitNote != null ? " | " + _splitNote : "")}"
                            + $" | after: volume {BodyWriter.Volume(body) * 1e9:0.###} mm³, {body.GetFaceCount()} faces, Check2 {body.Check2()}");
                    }
                    // A closed loop that did not close moves to the next way, and after way 2 it
                    // is skipped; the pass then restarts. After 12 restarts of this kind, such
                    // loops just count as missed.
                    if (split == 0 && loop.Closed && why != null && why.StartsWith("its curves did not close") && retries < 12)
                    {
                        retries++;
                        tries.TryGetValue(i, out int done);
                        if (done < 2)
                            tries[i] = done + 1;
                        else
                        {
                            skipped.Add(i);
                            unclosed.Add(i);
                        }
                        again = true;
                        break;
                    }
                    if (split == 0)
                    {
                        missed++;
                        if (why != null && notSplit.Count < 3) notSplit.Add(why);
                        continue;
                    }
                    // Level 1 checks run.Damaged only; level 2 also compares against the target's
                    // baseline faults with BodyWriter.Damage, and damage is handled like an
                    // unclosed loop.
                    if (checking > 0 && (run.Damaged(body, true)
                            ?? (checking == 2 ? BodyWriter.Damage(run.Target, body, run.Faults0) : null)) != null)
                    {
                        tries.TryGetValue(i, out int done);
                        if (done < 2)
                            tries[i] = done + 1;
                        else
                        {
                            skipped.Add(i);
                            damaging.Add(i);
                        }
                        again = true;
                        break;
                    }
                    result.Bodies.Placed++;
                    // The placement sits on the mapper's frame at the loop's point, or a bare
                    // scale-1 placement when there is no frame.
                    var frame = run.Mapper.Frame(loop.At);
                    result.Placements.Add(frame.HasValue
                        ? new BodyPlacement { Origin = frame.Value.Origin, Axis = frame.Value.Normal, X = frame.Value.X, Scale = 1.0 }
                        : new BodyPlacement { Scale = 1.0 });
                }
                if (again) continue;
                // A null verdict means the split body is accepted.
                string fault = run.Verdict(body);
                if (fault == null) break;
                if (checking >= 2)
                    throw new InvalidOperationException("the split damaged the body (" + fault + "); the part is left unchanged.");
                // Escalation: from level 0 a solid body that Damaged already flags goes to level
                // 1, and everything else goes to level 2, which is the last level before throwing.
                checking = checking == 0 && run.Solid && run.Damaged(body, false) != null ? 1 : 2;
            }
            // Inserted at the front, these counts appear first, but only while fewer than three
            // reasons are listed.
            if (damaging.Count > 0 && notSplit.Count < 3)
                notSplit.Insert(0, $"{damaging.Count} would have damaged the body (left out)");
            if (unclosed.Count > 0 && notSplit.Count < 3)
                notSplit.Insert(0, $"{unclosed.Count} outline(s) did not close into a face with any ribbon (left out, no loose edges)");
            result.ShapesDrawn = result.Bodies.Placed;
            result.ShapesMissed = missed;
            if (openLines > 0 || missed > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                    + (openLines > 0 ? $"{openLines} open curve(s) left out (an open curve splits only from edge to edge: Margin 0 — or give the lines a Line width)" : "")
                    + (missed > 0 ? $"{(openLines > 0 ? "; " : "")}{missed} curve(s) not split"
                       + (notSplit.Count > 0 ? ": " + string.Join("; ", notSplit.Distinct()) : "") : "");
            if (slivers > 0)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "")
                    + $"{slivers} sliver(s) at the margin left out (too small to build)";
            // The log reports pieces made by own curves and by ribbons during this build, with
            // elapsed seconds.
            Log.Info("Split", $"pieces split by curves made on the faces: {OwnSplitStats[0] - ownCurves}, by ribbons: {OwnSplitStats[1] - ownRibbons} ({timer.Elapsed.TotalSeconds:0.00} s)");
            result.Seconds = timer.Elapsed.TotalSeconds;
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return body;
        }

        /// <summary>The turn limit in degrees for parallel walls of the given height, between 20 and 40.</summary>
        internal static double ParallelTurnLimit(double height)
            => Math.Max(20.0, Math.Min(40.0, Math.Atan2(0.15 / 1000.0, Math.Max(1e-6, height)) * 180.0 / Math.PI));

        /// <summary>The state shared by the layers of one parallel preview.</summary>
        private sealed partial class ParallelLayers
        {
            /// <summary>
            /// The emboss height, in the same units as the depths.
            /// </summary>
            internal double Height;
            internal Modeler Modeler;
            internal SurfaceMapper Mapper;
            /// <summary>
            /// Deepest depth among the fitting regions; trial slabs and pull tools use it.
            /// </summary>
            internal double Top;
            /// <summary>
            /// Boolean operation code used to intersect a layer with a tool.
            /// </summary>
            internal int Common;
            /// <summary>
            /// Sheet copied from the selected faces, from which the layers are made.
            /// </summary>
            internal Body2 Sheet;
            internal SurfaceFrame? Frame;
            /// <summary>
            /// Which slab side, 0 or 1, was found to lie outside.
            /// </summary>
            internal int OutSide;
            /// <summary>
            /// Layers by depth, filled during one preview.
            /// </summary>
            internal Dictionary<double, Body2> Layers;
        }

        /// <summary>The state shared by the passes of one split build.</summary>
        private sealed partial class SplitState
        {
            internal Body2 Target;
            internal SurfaceMapper Mapper;
            /// <summary>
            /// Bounding box and area for each selected face, in face order.
            /// </summary>
            internal List<(double[], double)> Boxes;
            /// <summary>
            /// Target volume before any split; each pass resets VolumeBefore to it.
            /// </summary>
            internal double Volume0;
            internal bool Solid;
            /// <summary>
            /// Check2 fault count of the untouched target, the baseline for damage.
            /// </summary>
            internal int Faults0;
            internal double VolumeBefore;
        }
    }
}
