/*
 * Fits a surface into a boundary of spans and retries it in several ways, keeping whichever result
 * does best. SolveCore is the hub: it reuses or builds a layout domain, picks knots, builds an
 * optional weighted seed, and projects constraint points to (u, v). It then fits, retries over a
 * flattened layout, tries stronger holds when the surface folds beyond the boundary, and collects
 * warnings; a failing square patch is solved again as a trimmed one. SolveShapeFirst and
 * SolveNSided each build their own flat domain and seed and hand both to SolveCore.
 * SolveShapeFirst keeps its last found shape in static fields shared across calls. InsideOf and
 * CurvatureMap read a finished result's layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static partial class AfsSolver
    {
        /// <summary>
        /// seedFrom supplies knots and a surface to resample as a seed; startFrom offers a layout
        /// to reuse; given and givenSeed replace the domain and seed outright.
        /// </summary>
        static AfsResult SolveCore(IList<AfsSpan> spans, AfsOptions o, IList<AfsConstraint> constraints, AfsResult seedFrom = null, AfsResult startFrom = null, Dom given = null, List<(Vec2 uv, Vec3 point, double weight)> givenSeed = null)
        {
            var sw = Stopwatch.StartNew();
            // A stored layout is reused only if it has one uv array per span and each array has
            // one entry per sample. For example, a span resampled from 38 to 40 points forces a
            // fresh domain.
            Dom dom = given ?? startFrom?.Layout as Dom;
            if (dom != null && (dom.Uv.Length != spans.Count ||
                !dom.Uv.Zip(spans, (uv, sp) => uv.Length == sp.Samples.Count).All(x => x)))
                dom = null;
            if (dom == null)
            {
                // Clearing startFrom makes the rest of the method treat this as a fresh solve,
                // which the flattening retry requires.
                startFrom = null;
                using (AfsSolver.Time("domain")) dom = Domain(spans, o, o.PlaneOnly ? -1 : 0);
            }
            // Without a set resolution, 12 knot spans per direction is the start.
            int n0 = o.Resolution > 0 ? o.Resolution : 12;
            // On a ring with no set resolution, U gets more spans in proportion to Alpha/Beta,
            // between n0 and the cap. For example, n0 = 12 and Alpha/Beta = 6 give round(12·6/3) =
            // 24, kept if the cap is at least 24.
            double[] knotsU = seedFrom?.KnotsU ?? (dom.Ring
                ? PeriodicKnots(o.Resolution > 0 ? n0 : Math.Max(n0, Math.Min(CapOf(o), (int)Math.Round(n0 * dom.Alpha / dom.Beta / 3))))
                : BsplineLsq.UniformKnots(n0, P));
            double[] knotsV = seedFrom?.KnotsV ?? BsplineLsq.UniformKnots(n0, P);
            // Seam knots are added only on a fresh, non-ring, non-flat layout; knots taken from
            // seedFrom are kept as they are.
            if (seedFrom == null && !dom.Ring && !dom.Flat) SeamKnots(spans, dom, o, ref knotsU, ref knotsV);

            // A null constraint list becomes empty, so cons.Count is safe everywhere below.
            List<AfsConstraint> cons = (constraints ?? new AfsConstraint[0]).ToList();
            Vec2[][] cuv = null;
            int cap = CapOf(o);
            List<(Vec2 uv, Vec3 point, double weight)> seed = null;

            // Parameter correction: carry the edited result's own fitted surface into the new solve,
            // sampled on a grid inside the domain and faded out toward the boundary.
            if (seedFrom != null && o.SeedAt != null)
            {
                // Grid points sit at cell centres, (i + 0.5)/SeedGrid; with SeedGrid = 10 they run
                // from 0.05 to 0.95.
                var pts = Loop(dom.Uv);
                seed = new List<(Vec2, Vec3, double)>();
                for (int i = 0; i < SeedGrid; i++)
                    for (int k = 0; k < SeedGrid; k++)
                    {
                        Vec2 uv = new Vec2((i + 0.5) / SeedGrid, (k + 0.5) / SeedGrid);
                        if (!dom.Square && !Inside(pts, uv)) continue;
                        // A ring's edges are v = 0 and v = 1, so its edge distance is measured in
                        // v alone; other layouts use the distance to the loop.
                        double edge = dom.Ring ? Math.Min(uv.Y, 1 - uv.Y) : DistanceToLoop(pts, uv);
                        double fade = SeedFade;
                        // Weight is 1 beyond the fade band and eases through Smooth inside it;
                        // points weighing 0.001 or less are dropped.
                        double w = fade <= 0 || edge / fade >= 1 ? 1 : Smooth(edge / fade);
                        if (w <= 0.001) continue;
                        // SeedAt maps the old surface point to a target; a null answer leaves the
                        // grid point out.
                        Vec3? q = o.SeedAt(seedFrom.Surface.Point(uv.X, uv.Y));
                        if (q != null) seed.Add((uv, q.Value, w));
                    }
            }
            else if (dom.Ring && o.SeedAt == null && RingBlendWeight > 0 && cons.Count == 0)
                seed = RingBlend(spans, dom);

            // An explicit seed overrides anything built above; this is how the shape-first and
            // n-sided paths pass their own.
            if (givenSeed != null) seed = givenSeed;

            if (cons.Count > 0)
            {
                NurbsSurface free = null;
                // On a planar layout constraint points map straight to (u, v). Otherwise an
                // unconstrained surface is fitted first and each point is projected onto it, at
                // the cost of one extra solve.
                if (dom.Planar) cuv = cons.Select(PlanarUv).ToArray();
                else
                {
                    free = SolveAt(spans, o, dom, knotsU, knotsV, null, null, null).Surface;
                    cuv = cons.Select(c => c.Points.Select(p => { free.Project(p, out double u, out double v); return new Vec2(u, v); }).ToArray()).ToArray();
                }
            }

            int stepLimit = int.MaxValue;
            AfsResult best = null;
            Vec2[] PlanarUv(AfsConstraint c) => c.Points.Select(dom.ToUv).ToArray();

            // The solve at the given knots, refined where the samples miss until it passes, the
            // refinements run out or no knot is added; then, when it still misses, the missing
            // spans and constraints held harder, starting from the try that missed least.
            AfsResult Fit(Dom dm, double[] ku0, double[] kv0, double outsideAtLeast)
            {
                AfsResult result = null, leastMiss = null;
                double lowest = double.MaxValue;
                double[] ku = ku0, kv = kv0;
                int step = 0;
                int refinements = dm.ShapeGiven && ShapeRefineShare > 0 ? ShapeRefinements : RefinementsOf(o);
                while (true)
                {
                    AfsResult r;
                    using (Time("SolveAt total"))
                        r = SolveAt(spans, o, dm, ku, kv, cons, cuv, seed, outsideAtLeast);
                    r.Seeded = seed != null && seed.Count > 0 && o.SeedAt != null;
                    r.Refinements = seedFrom?.Refinements ?? step;
                    r.Layout = dm;
                    result = r;
                    RepairTrace?.Invoke(string.Format("step {0} ({1}, {2} × {3}), {4:0.##} × its targets: {5}",
                        step, dm.Square ? "four-sided" : "trimmed", r.NU, r.NV, Miss(r, o), r.Report(o)));
                    if (seedFrom != null || r.Passed || o.Resolution > 0) break;
                    if (step >= refinements || step >= stepLimit) break;
                    if (dm.Square && r.Quality.Any(q => q.GapMaxM > 0.0001)) break;
                    lowest = Math.Min(lowest, Worst(r));
                    if (dm.Square && step >= 2 && Worst(r) > 10 * lowest) break;
                    bool byMiss = dm.ShapeGiven && ShapeRefineShare > 0 && r.FailMiss.Count == r.FailUv.Count;
                    double[] nu = dm.Ring ? RefinePeriodic(ku, r.FailUv.Select(p => p.X), cap)
                        : byMiss ? RefineWorst(ku, r.FailUv.Select(p => p.X).ToList(), r.FailMiss, cap)
                        : Refine(ku, r.FailUv.Select(p => p.X), cap);
                    double[] nv = byMiss ? RefineWorst(kv, r.FailUv.Select(p => p.Y).ToList(), r.FailMiss, cap)
                        : Refine(kv, r.FailUv.Select(p => p.Y), cap);
                    if (nu.Length == ku.Length && nv.Length == kv.Length) break;
                    if (HoldPasses > 0 && (leastMiss == null || MissAll(r, o) < MissAll(leastMiss, o))) leastMiss = r;
                    ku = nu; kv = nv;
                    step++;
                }
                if (HoldPasses > 0 && !result.Passed && !o.Quick && o.Resolution <= 0)
                {
                    if (leastMiss != null && MissAll(leastMiss, o) < MissAll(result, o))
                    {
                        var held = HoldHarder(leastMiss, dm, outsideAtLeast);
                        if (held.Passed) result = held;
                    }
                    if (!result.Passed) result = HoldHarder(result, dm, outsideAtLeast);
                }
                using (Time("ripples")) result.Ripples = Ripples(result);
                return result;
            }

            // Solves again with the missing spans and constraints weighed more, pass by pass,
            // while the miss is over its targets but within HoldWithin of them.
            AfsResult HoldHarder(AfsResult start, Dom dm, double outsideAtLeast)
            {
                if (start.Quality.Count != spans.Count || start.Quality.Any(q => q.FoldedBack > 0)) return start;
                AfsResult keep = start, last = start;
                double miss = MissAll(start, o);
                double[] spanHold = spans.Select(x => 1.0).ToArray();
                double[] consHold = cons.Select(x => 1.0).ToArray();
                for (int pass = 0; pass < HoldPasses && !keep.Passed && miss > 1 && miss <= HoldWithin; pass++)
                {
                    for (int k = 0; k < spans.Count; k++) spanHold[k] *= MissBoost(Miss(last.Quality[k], o));
                    for (int l = 0; l < consHold.Length && l < last.ConstraintQuality.Count; l++)
                        consHold[l] *= MissBoost(last.ConstraintQuality[l].GapMaxM / Math.Max(1e-12, o.GapTargetM));
                    AfsResult r;
                    using (Time("SolveAt total"))
                        r = SolveAt(spans, o, dm, start.KnotsU, start.KnotsV, cons, cuv, seed, outsideAtLeast, spanHold, consHold);
                    r.Seeded = start.Seeded; r.Refinements = start.Refinements; r.Layout = dm;
                    double rMiss = MissAll(r, o);
                    RepairTrace?.Invoke(string.Format("held harder, pass {0} ({1} × {2}): {3:0.##} → {4:0.##} × its targets: {5}",
                        pass + 1, r.NU, r.NV, miss, rMiss, r.Report(o)));
                    last = r;
                    if (rMiss < miss && r.Quality.All(q => q.FoldedBack == 0)) { keep = r; miss = rMiss; continue; }
                    if (rMiss >= 1.5 * miss) break;
                }
                return keep;
            }

            // The fit held harder beyond the boundary at strength s, from the best fit's knots;
            // each strength is solved once and kept in held.
            AfsResult Repair(double s, Dictionary<double, AfsResult> held, double[] unused, List<AfsConstraint> c, Vec2[][] cu,
                List<(Vec2 uv, Vec3 point, double weight)> sd)
            {
                lock (held) if (held.TryGetValue(s, out var done)) return done;
                var r = Fit(dom, best.KnotsU, best.KnotsV, s);
                lock (held) held[s] = r;
                return r;
            }
            // This first fit is the baseline every later retry must beat.
            if (best == null) best = Fit(dom, knotsU, knotsV, 0);

            // A steep planar layout that misses the targets is tried once more over a flattened domain.
            if (Reflatten && !o.Quick && !o.PiecesFollow && !best.Passed
                && seedFrom == null && startFrom == null && cons.Count == 0
                && dom.Planar && !dom.Square && dom.WorstCos < Math.Cos(SteepPlaneDeg * Math.PI / 180))
            {
                Dom d2 = TimedFlattened(spans, o, dom, best.Surface);
                if (d2 != null)
                {
                    // The flattened domain gets plain uniform knots rather than seam knots.
                    d2.Flat = true;
                    AfsResult r2 = Fit(d2, BsplineLsq.UniformKnots(n0, P), BsplineLsq.UniformKnots(n0, P), 0);
                    // The flat retry wins by passing or by a smaller worst value. It also wins by
                    // fewer ripples while staying within 1.5× the worst: worst 2e-6 against 2.8e-6
                    // still qualifies, since 2.8e-6 ≤ 3e-6.
                    if (r2.Passed || Worst(r2) < Worst(best) ||
                        (Worst(r2) <= Worst(best) * 1.5 && r2.Ripples < best.Ripples))
                    {
                        // dom is replaced so that the fold and trim checks below judge the layout
                        // actually used.
                        r2.Domain = d2.Kind; best = r2; dom = d2;
                    }
                }
            }

            // With PiecesFollow set, a failing result skips all fold handling.
            if (!o.PiecesFollow || best.Passed)
            {
                // Fixing the fold after the face is made: only noted here.
                if (o.RepairLater && RepairLaterOn && !best.Passed)
                {
                    // With repair deferred, a fold only sets RepairSkipped and adds no warning.
                    if (!o.Quick && seedFrom == null && !dom.Square && TurnedOutside(best, spans) > 0)
                        best.RepairSkipped = true;
                }
                else if (!o.Quick && seedFrom == null && !dom.Square && dom.Developed
                    && TurnedOutside(best, spans) > 0)
                {
                    best.Warnings.Add("The surface turns over beyond the boundary (SOLIDWORKS may report a self-intersecting surface).");
                }
                else if (!o.Quick && seedFrom == null && !dom.Square && TurnedOutside(best, spans) > 0)
                {
                    // held maps a strength to its result and is handed to every Repair call; the
                    // worker's answer is stored in it.
                    var held = new Dictionary<double, AfsResult>();
                    AfsResult kept = null;
                    // Strengths run from weakest to strongest; the loop below relies on this
                    // order.
                    var strengths = new[] { 0.01, 0.03, 0.1, 0.3 };
                    bool blocked = false;
                    // The probe solves at the strongest hold. If even that folds, blocked is set
                    // and the retries are skipped, ending in the fold warning.
                    if (RepairProbe)
                    {
                        AfsResult probe;
                        using (AfsSolver.Time("SolveAt total"))
                            probe = SolveAt(spans, o, dom, best.KnotsU, best.KnotsV,
                                cons, cuv, seed, strengths[strengths.Length - 1]);
                        blocked = TurnedOutside(probe, spans) > 0;
                        RepairTrace?.Invoke(string.Format("repair probe {0}: turned {1}",
                            strengths[strengths.Length - 1],
                            TurnedOutside(probe, spans)));
                    }
                    if (!blocked)
                    {
                        // Side by side: the strongest hold runs on a worker while the weakest is
                        // tried here; its answer is recorded only when the weakest still folds.
                        double strongest = strengths[strengths.Length - 1];
                        // Aside runs the strongest repair on a worker; Abandon discards it when
                        // the weakest hold already stops the fold.
                        var widePart = SideBySide ? new Aside<AfsResult>(
                            () => Repair(strongest, held, null, cons, cuv, seed)) : null;
                        try
                        {
                            if (TurnedOutside(Repair(strengths[0], held, null, cons, cuv, seed), spans) == 0)
                            {
                                if (widePart != null) widePart.Abandon();
                            }
                            else if (widePart != null)
                            {
                                AfsResult wide = widePart.Result();
                                if (RepairTrace != null) RepairTrace(string.Format("repair {0}: turned {1}, {2} — {3}",
                                    strongest, TurnedOutside(wide, spans), wide.Passed ? "passes" : "misses", wide.Report(o)));
                                held[strongest] = wide;
                            }
                        }
                        catch { if (widePart != null) widePart.Abandon(); throw; }
                    }
                    // The strength loop is skipped when the probe blocked it, or when both the
                    // weakest and the strongest holds fold.
                    if (!(blocked || (TurnedOutside(Repair(strengths[0], held, null, cons, cuv, seed), spans) > 0
                                    && TurnedOutside(Repair(strengths[strengths.Length - 1], held, null, cons, cuv, seed), spans) > 0)))
                        // Weakest first: the first that passes wins, else the weakest that does not fold.
                        foreach (double s in strengths)
                        {
                            var r = Repair(s, held, null, cons, cuv, seed);
                            if (TurnedOutside(r, spans) > 0) continue;
                            // The first non-folding result is kept, and a passing one replaces it
                            // and stops the loop. For example, 0.01 folds, 0.03 is clean but
                            // misses and is kept, and 0.1 passes, so it is kept and the loop ends.
                            if (r.Passed || kept == null) kept = r;
                            if (r.Passed) break;
                        }
                    if (kept != null)
                    {
                        // The note is added only when the repair turned a passing fit into a
                        // missing one.
                        if (!kept.Passed && best.Passed)
                            kept.Warnings.Add("The surface beyond the boundary was held more (it folded there): the targets are missed slightly.");
                        best = kept;
                    }
                    else best.Warnings.Add("The surface turns over beyond the boundary (SOLIDWORKS may report a self-intersecting surface).");
                }
            }
            // The time covers every retry so far, including any flattening and fold repair.
            best.Seconds = sw.Elapsed.TotalSeconds;
            // A corner is reported when it is incompatible, a tip, or G2-blended, or when its zone
            // angle, curvature or gap exceeds the target.
            foreach (var c in best.Corners)
                if (c.Incompatible || c.Tip || c.G2Blended || c.ZoneAngleDeg > o.AngleTargetDeg
                    || c.ZoneCurvaturePct > o.CurvatureTargetPct || c.ZoneGapM > o.GapTargetM)
                    best.Warnings.Add(c.Describe());
            foreach (var conflict in ConstraintConflicts(spans, cons))
                best.Warnings.Add(conflict);

            // A constraint lying wholly outside is reported as left out; a partly outside one gets
            // the counts.
            foreach (var bad in best.ConstraintQuality.Where(q => q.Outside > 0))
                best.Warnings.Add(bad.Outside == bad.Points
                    ? "Constraint '" + bad.Name + "' lies outside the boundary: left out."
                    : string.Format("Constraint '{0}': {1} of {2} point(s) outside the boundary, left out.", bad.Name, bad.Outside, bad.Points));

            // A square patch that misses the targets is solved again as a trimmed surface, and
            // that one is taken when it does better.
            if (!o.Quick && !best.Passed && dom.Square && !dom.Ring && seedFrom == null
                && o.CornersAt == null)
            {
                var trimmed = SolveCore(spans, o.With(false), constraints, null);
                if (trimmed.Passed || Worst(trimmed) < Worst(best))
                {
                    // Worst is shown ×1e6 as µm, so 3.2e-6 reads as 3.2 µm.
                    trimmed.Warnings.Insert(0, string.Format(
                        "Four-sided did not reach the targets (worst gap {0:0.###} µm): the patch is trimmed instead.",
                        Worst(best) * 1e6));
                    trimmed.Seconds = sw.Elapsed.TotalSeconds;
                    return trimmed;
                }
            }
            // The run-away note goes first and is never added twice.
            if (best.G2RanAway && !best.Warnings.Contains(RunAwayNote))
                best.Warnings.Insert(0, RunAwayNote);
            if (!best.Passed)
                best.Warnings.Add(string.Format("The quality targets were not met at {0} × {1} (the best result is returned).", best.NU, best.NV));
            return best;
        }

        // True inside a host that owns its process (SolidWorks).
        static bool InSolidWorks => string.Equals(System.Diagnostics.Process.GetCurrentProcess().ProcessName, "SLDWORKS", System.StringComparison.OrdinalIgnoreCase);

        // The file that asks for the measured shape before the laying out (see SolveShapeFirst).
        public static string ShapeFirstFile => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AdvancedSurfaceTools", "shape-first.on");

        // The face of a measured shape: the shape is found first, laid out flat, and the face
        // is fitted to it with the shape's points as a seed.
        static AfsResult SolveShapeFirst(IList<AfsSpan> spans, AfsOptions o, IList<AfsConstraint> constraints = null)
        {
            // Returns null whenever the shape route does not apply, leaving the caller to use
            // another route.
            var sw = Stopwatch.StartNew();
            // Applies only with EvenCurvature set, with every span applied as G1, or with a
            // cap-like boundary.
            if (!o.EvenCurvature && !spans.All(sp => sp.Applied == AfsContinuity.G1) && !CapLike(spans)) return null;

            var plane = LayoutForSpike(spans, "plane");
            // A plane layout that already folds rules this route out.
            if (plane != null && PlaneFolds(spans, plane)) return null;

            // The shape found last is kept for the same span list, resolution and strictness.
            AfsShape.Found shape;
            using (Time("shape"))
            {
                bool strict = o.Judge >= 2;
                // The cache is keyed on the span list's identity, not its content, together with
                // ShapeVertices and strictness. A new list with equal spans finds the shape again.
                if (_shapeFor != (object)spans || _shapeTarget != ShapeVertices || _shapeStrict != strict)
                {
                    _shapeFound = AfsShape.Find(spans, ShapeVertices, strict);
                    _shapeFor = spans;
                    _shapeTarget = ShapeVertices;
                    _shapeStrict = strict;
                }
                shape = _shapeFound;
            }
            if (shape == null) return null;
            var bf  = shape.BoundaryFlat;
            var ff  = shape.FreeFlat;
            // A clockwise flat boundary is mirrored so that the loop runs counter-clockwise.
            if (Area(Loop(bf)) < 0) { bf = bf.Select(a => a.Select(v => new Vec2(v.X, -v.Y)).ToArray()).ToArray(); ff = ff.Select(v => new Vec2(v.X, -v.Y)).ToArray(); }
            if (SelfCrosses(Loop(bf))) return null;
            var pts = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            var c = new Vec3(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            PlaneAxes(pts, c, out Vec3 e1, out Vec3 e2);
            var dom = new Dom { Centre = c, E1 = e1, E2 = e2, Kind = "the shape's own layout", Flat = true, ShapeGiven = true };
            // Arc holds cumulative chord lengths starting at 0; samples 5 apart give [0, 5, 10],
            // and Length is 10.
            dom.Arc    = spans.Select(s => { var a = new double[s.Samples.Count];
                for (int i = 1; i < a.Length; i++) a[i] = a[i - 1] + (s.Samples[i].Point - s.Samples[i - 1].Point).Length;
                return a; }).ToArray();
            dom.Length = dom.Arc.Select(a => a.Length == 0 ? 0 : a[a.Length - 1]).ToArray();
            dom.LoopLength = dom.Length.Sum();
            Place(dom, bf, o);
            // thin depends on Scale, so it can only be computed after Place has set it.
            double thin = 1 / (o.FlatFloor * dom.Scale);
            // Next pairs each span with the following one. Only junctions smoother than CornerDeg
            // are checked, and a curvature jump there rejects the whole route.
            for (int i = 0; i < spans.Count; i++)
            {
                var a = spans[i]; var b = spans[Next(spans, i)];
                if (a.Samples.Count < 3 || b.Samples.Count < 3) continue;
                var exit = a.Samples[a.Samples.Count - 1];
                // The dot product is clamped so Acos never gets a value just outside [-1, 1] from
                // rounding.
                double cos = Math.Max(-1, Math.Min(1, exit.Tangent.Dot(b.Samples[0].Tangent)));
                if (Math.Acos(cos) * 180 / Math.PI >= o.CornerDeg) continue;
                if (CurvatureJumpAt(a, b, i, spans, dom, thin) != null) return null;
            }
            // The shape's free nodes inside the boundary become the seed, faded toward the edge.
            var boundary = Loop(dom.Uv);
            bool hasCons = constraints != null && constraints.Count > 0;
            var seed = new List<(Vec2 uv, Vec3 point, double weight)>();
            // With constraints the loop does not run, so the constraints steer the fit instead of
            // a shape seed.
            for (int n = 0; n < ff.Length && !hasCons; n++)
            {
                // Flat coordinates map to the unit square about Mid: x = Mid.X gives u = 0.5, and
                // x = Mid.X + ExtU/2 gives u = 1.
                Vec2 uv = new Vec2(0.5 + (ff[n].X - dom.Mid.X) / dom.ExtU, 0.5 + (ff[n].Y - dom.Mid.Y) / dom.ExtV);
                if (!Inside(boundary, uv)) continue;
                double edge = DistanceToLoop(boundary, uv);
                double fade = ShapeFade;
                double wt = fade <= 0 || edge / fade >= 1 ? 1 : Smooth(edge / fade);
                // FreeFlat and the mesh points share their index, so entry n pairs a flat position
                // with its 3D point.
                if (wt > 0.001) seed.Add((uv, shape.Mesh.P[n], wt));
            }
            var pass = o.Plate();
            // The seed weight is overridden so the shape's points pull with ShapeWeight.
            pass.SeedWeightOverride = ShapeWeight;
            var shapeCons = hasCons ? constraints : null;
            var result = SolveCore(spans, pass, shapeCons, null, null, dom, seed);
            result.Warnings.Insert(0, "The shape was found first (the mean curvature as even as it can be), the face fitted to it. (" + shape.Note + ")");
            result.Seconds = sw.Elapsed.TotalSeconds;
            result.ShapeMesh = shape.Mesh;
            return result;
        }

        // Whether the result was laid out over an n-sided patch's domain.
        internal static bool OnSidedLayout(AfsResult r) => (r?.Layout as Dom)?.Kind == SidedKind;

        // An n-sided patch: the patch gives the boundary's layout in parameter space and a seed
        // of its own interior shape, and the face is fitted to both.
        internal static AfsResult SolveNSided(IList<AfsSpan> spans, AfsOptions o)
        {
            var sw = Stopwatch.StartNew();
            // Only single-loop boundaries (every Loop 0) whose spans have at least two samples are
            // handled.
            if (spans.Any(s => s.Loop != 0 || s.Samples.Count < 2)) return null;
            AfsNSided patch;
            using (Time("n-sided patch")) patch = AfsNSided.Build(spans, 20);
            // A patch that does not account for every span is rejected.
            if (patch == null || patch.Spans != spans.Count) return null;
            if (NSided == 2) using (Time("n-sided fairing")) patch.Fair(10, 8, 80, 10);
            // Each sample's position in the patch domain, scaled by DomainScale, becomes the
            // boundary's flat layout.
            var loopUv = spans.Select((s, i) => s.Samples.Select((_, k) => patch.DomainOf(i, k) * patch.DomainScale).ToArray()).ToArray();
            // The laid-out loop must run counter-clockwise and must not cross itself.
            if (Area(Loop(loopUv)) < 0 || SelfCrosses(Loop(loopUv))) return null;
            var pts = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            var c = new Vec3(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            PlaneAxes(pts, c, out Vec3 e1, out Vec3 e2);
            var dom = new Dom { Centre = c, E1 = e1, E2 = e2, Kind = SidedKind, Flat = true, ShapeGiven = true };
            dom.Arc = spans.Select(s => { var a = new double[s.Samples.Count];
                for (int i = 1; i < a.Length; i++) a[i] = a[i - 1] + (s.Samples[i].Point - s.Samples[i - 1].Point).Length;
                return a; }).ToArray();
            dom.Length = dom.Arc.Select(a => a.Length == 0 ? 0 : a[a.Length - 1]).ToArray();
            dom.LoopLength = dom.Length.Sum();
            Place(dom, loopUv, o);

            // The seed: the patch's own shape on a grid, faded toward the boundary.
            var boundary = Loop(dom.Uv);
            var bvec = new List<(Vec2 uv, Vec3 point, double weight)>();
            int steps = NSidedGrid;
            for (int i = 0; i <= steps; i++)
                for (int k = 0; k <= steps; k++)
                {
                    // The grid covers [-1, 1]² with steps + 1 points per side; steps = 4 gives -1,
                    // -0.5, 0, 0.5, 1.
                    Vec2 du = new Vec2(-1 + 2.0 * i / steps, -1 + 2.0 * k / steps);
                    if (!patch.Inside(du, 1e-6)) continue;
                    // Patch-domain points are scaled and mapped about Mid as the boundary was, so
                    // seed and loop share one frame.
                    Vec2 uv = new Vec2(0.5 + (du.X * patch.DomainScale - dom.Mid.X) / dom.ExtU,
                                       0.5 + (du.Y * patch.DomainScale - dom.Mid.Y) / dom.ExtV);
                    if (!Inside(boundary, uv)) continue;
                    double edge = DistanceToLoop(boundary, uv);
                    double fade = NSidedFade;
                    double wt = fade <= 0 || edge / fade >= 1 ? 1 : Smooth(edge / fade);
                    // The seed target is the patch's own point at that domain position.
                    if (wt > 0.001) bvec.Add((uv, patch.Point(du), wt));
                }

            // NSidedPlate chooses between a plate pass and a plain copy; either way the seed
            // weight becomes NSidedWeight.
            var pass = NSidedPlate ? o.Plate() : o.Copy();
            pass.SeedWeightOverride = NSidedWeight;
            var result = SolveCore(spans, pass, null, null, null, dom, bvec);
            result.Seconds = sw.Elapsed.TotalSeconds;
            return result;
        }

        /// <summary>
        /// A test of whether a (u, v) parameter of 'r' lies inside its laid-out boundary;
        /// null for a square or ring layout.
        /// </summary>
        internal static Func<double, double, bool> InsideOf(AfsResult r)
        {
            // Square and ring layouts need no test, so null is returned.
            if (!(r?.Layout is Dom d) || d.Square || d.Ring) return null;
            // The loop is built once and captured, so each call of the test only runs Inside.
            var loopUv = Loop(d.Uv);
            return (s, t) => Inside(loopUv, new Vec2(s, t));
        }

        /// <summary>
        /// The curvature of 'r' sampled on a G × G grid inside its layout, one line per point:
        /// grid indices, mean curvature, largest principal curvature, distance to the boundary
        /// and the point itself.
        /// </summary>
        internal static List<string> CurvatureMap(AfsResult r, int G = 200)
        {
            var rows = new List<string>();
            // No Dom, no surface, or a ring layout gives an empty list.
            if (!(r?.Layout is Dom d) || r.Surface == null || d.Ring) return rows;
            var sf = r.Surface;
            // A square layout uses the unit square itself as its loop.
            var loop = d.Square ? new List<Vec2> { new Vec2(0, 0), new Vec2(1, 0), new Vec2(1, 1), new Vec2(0, 1) } : Loop(d.Uv);
            // The difference step is 1e-4 of each parameter range.
            double hu = 1e-4 * (sf.UMax - sf.UMin), hv = 1e-4 * (sf.VMax - sf.VMin);
            Vec3 E(double i, double j, double u, double v) => sf.Point(u + i * hu, v + j * hv);
            for (int i = 0; i <= G; i++) for (int j = 0; j <= G; j++)
            {
                var uv = new Vec2((double)i / G, (double)j / G);
                if (!Inside(loop, uv)) continue;
                double edge = d.Square ? Math.Min(Math.Min(uv.X, 1 - uv.X), Math.Min(uv.Y, 1 - uv.Y)) : DistanceToLoop(loop, uv);
                // Unit-square coordinates are scaled into the surface's own parameter range.
                double pu = sf.UMin + (sf.UMax - sf.UMin) * uv.X, pv = sf.VMin + (sf.VMax - sf.VMin) * uv.Y;
                // Central differences give the first derivatives, the second derivatives and the
                // mixed derivative.
                Vec3 o0 = E(0, 0, pu, pv), Sp = (E(1, 0, pu, pv) - E(-1, 0, pu, pv)) * (1 / (2 * hu)), St = (E(0, 1, pu, pv) - E(0, -1, pu, pv)) * (1 / (2 * hv));
                Vec3 Su = (E(1, 0, pu, pv) + E(-1, 0, pu, pv) - o0 * 2) * (1 / (hu * hu)), Sq = (E(0, 1, pu, pv) + E(0, -1, pu, pv) - o0 * 2) * (1 / (hv * hv));
                Vec3 Suv = (E(1, 1, pu, pv) - E(1, -1, pu, pv) - E(-1, 1, pu, pv) + E(-1, -1, pu, pv)) * (1 / (4 * hu * hv));
                Vec3 n = Sp.Cross(St);
                // A vanishing normal leaves the point out.
                if (n.Length < 1e-15) continue;
                n = n.Normalized();
                // A, bb and C form the first fundamental form, and l, mm and nn the second along
                // the unit normal.
                double A = Sp.Dot(Sp), bb = Sp.Dot(St), C = St.Dot(St), l = Su.Dot(n), mm = Suv.Dot(n), nn = Sq.Dot(n);
                double det = A * C - bb * bb; if (det <= 0) continue;
                double K = (l * nn - mm * mm) / det, H = (A * nn - 2 * bb * mm + C * l) / (2 * det);
                // The principal curvatures are H ± √(H² − K), with rounding below zero clamped.
                // For H = 1 and K = 0.75, D = 0.5 gives 1.5 and 0.5, and 1.5 is written.
                double D = Math.Sqrt(Math.Max(0, H * H - K));
                // Invariant culture with R formatting keeps the numbers round-trippable whatever
                // the locale.
                rows.Add(FormattableString.Invariant($"{i} {j} {H:R} {Math.Max(Math.Abs(H + D), Math.Abs(H - D)):R} {edge:R} {o0.X:R} {o0.Y:R} {o0.Z:R}"));
            }
            return rows;
        }
    }
}
