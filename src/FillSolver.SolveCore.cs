/*
 * Fits a fill surface to a closed chain of boundary spans. SolveCore first settles on a layout
 * (Dom): the one it is given, a reusable one, or a new one from Domain. It then picks knot
 * vectors, builds weighted seed points and places any constraints in uv before solving through its
 * local Make. After that it tries other candidates in turn (hint knots, a reflattened layout, the
 * other layout, stronger holds against fold-over) and adds warnings, or may return a trimmed plate
 * instead. SolveShapeFirst builds its own flat layout and seed from a found shape and hands both
 * to SolveCore. SeamKnots and SeamJoins share one test for curvature steps at near-tangent joins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using static AdvancedSurfaceTools.AfsSolver;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Fits a NURBS surface to a closed chain of boundary spans over a boundary-fitted
    /// layout, and checks it against the quality targets.
    /// </summary>
    public static partial class FillSolver
    {
        /// <summary>
        /// Returns the best candidate found. seedFrom supplies knots and a surface that SeedAt
        /// samples, startFrom may lend its layout, given overrides the layout, and givenSeed
        /// replaces any seed built here.
        /// </summary>
        private static FillResult SolveCore(IList<FillSpan> spans, FillOptions o,
            IList<FillConstraint> constraints, FillResult seedFrom,
            FillResult startFrom = null, Dom given = null,
            List<(Vec2 uv, Vec3 point, double weight)> givenSeed = null)
        {
            var spans2 = spans; var o2 = o; var seedFrom2 = seedFrom;
            var sw = Stopwatch.StartNew();
            // A layout passed in always wins; startFrom's layout is reused only when
            // RetryOwnLayout is off, and the as-cast yields null for a layout that is not a Dom.
            Dom dom = given ?? (RetryOwnLayout ? null : startFrom?.Layout as Dom);
            // dom.Uv holds one uv per boundary sample, so a reused layout must match the span
            // count and each span's sample count; with 4 spans but 3 uv rows, it is discarded and
            // rebuilt.
            if (dom != null && (dom.Uv.Length != spans2.Count ||
                !dom.Uv.Zip(spans2, (uv, sp) => uv.Length == sp.Samples.Count).All(x => x))) dom = null;
            if (dom == null)
            {
                // Clearing startFrom on a rebuilt layout lets the later branches guarded by
                // startFrom == null (warm start, reflatten, other layout) run.
                startFrom = null;
                using (Time("domain")) dom = Domain(spans2, o2, o2.PlaneOnly ? -1 : 0);
            }
            // Without an explicit Resolution, 12 spans per direction are used.
            int d = o2.Resolution > 0 ? o2.Resolution : 12;
            // Knots from seedFrom are kept as they are. A ring gets periodic knots, scaled by
            // Alpha/Beta/3 and clamped between d and MaxControl: d 12 and Alpha/Beta 6 give
            // round(12·6/3) = 24, if MaxControl allows it.
            var ku = seedFrom2?.KnotsU ?? (dom.Ring ? PeriodicKnots(o2.Resolution > 0 ? d
                : Math.Max(d, Math.Min(MaxControl, (int)Math.Round(d * dom.Alpha / dom.Beta / 3)))) : BsplineLsq.UniformKnots(d, P));
            var kv = seedFrom2?.KnotsV ?? BsplineLsq.UniformKnots(d, P);
            // Seam knots go only into fresh knot vectors, and only on layouts that are neither
            // ring nor flat.
            if (seedFrom2 == null && !dom.Ring && !dom.Flat)
                SeamKnots(spans2, dom, o2, ref ku, ref kv);
            var cons = (constraints ?? new FillConstraint[0]).ToList();
            Vec2[][] cuv = null;
            List<(Vec2 Uv, Vec3 Point, double InwardBlend, double Tol)> field = null;
            // Maps constraint points straight through the layout; used only when the layout is
            // planar.
            Vec2[] PlaneUv(FillConstraint c) => c.Points.Select(dom.ToUv).ToArray();
            int cap = cons.Any(c => c.Shaped) ? Math.Max(MaxControl, ShapedMaxControl) : MaxControl;
            List<(Vec2, Vec3, double)> seed = null;
            // Samples the seed surface at the centres of a SeedGrid × SeedGrid cell grid; with
            // SeedGrid 10 the centres run 0.05, 0.15 … 0.95.
            if (seedFrom2 != null && o2.SeedAt != null)
            {
                var dark = Loop(dom.Uv);
                seed = new List<(Vec2, Vec3, double)>();
                for (int gx = 0; gx < SeedGrid; gx++)
                for (int gy = 0; gy < SeedGrid; gy++)
                {
                    var uv = new Vec2((gx + 0.5) / SeedGrid, (gy + 0.5) / SeedGrid);
                    // On non-square layouts only cells inside the boundary loop are kept.
                    if (!dom.Square && !Inside(dark, uv)) continue;
                    // A ring measures distance to the nearer of the v = 0 and v = 1 edges; other
                    // layouts use the distance to the boundary loop.
                    double dist = dom.Ring ? Math.Min(uv.Y, 1 - uv.Y) : DistanceToLoop(dark, uv);
                    double sf = (o2.SeedFadeShare ?? SeedFade);
                    // Weight is 1 at or beyond the fade share and ramps through Smooth inside it;
                    // a share ≤ 0 turns fading off. With share 0.1 and distance 0.05 the weight is
                    // Smooth(0.5).
                    double fade = sf <= 0 || dist / sf >= 1 ? 1 : Smooth(dist / sf);
                    // Points at the boundary with negligible weight are dropped before SeedAt is
                    // called.
                    if (fade <= 0.001) continue;
                    var p = o2.SeedAt(seedFrom2.Surface.Point(uv.X, uv.Y));
                    if (p != null) seed.Add((uv, p.Value, fade));
                }
            }
            else if (dom.Ring && o2.SeedAt == null && RingBlendWeight > 0 && cons.Count == 0)
                seed = RingBlend(spans2, dom);
            // A seed passed in (as SolveShapeFirst does) replaces whatever was built above.
            if (givenSeed != null) seed = givenSeed;
            if (cons.Count > 0)
            {
                NurbsSurface free = null;
                // cuv stays parallel to cons. On a planar layout the points go through the layout;
                // otherwise an unconstrained surface is solved first and each point is projected
                // onto it.
                if (dom.Planar) cuv = cons.Select(PlaneUv).ToArray();
                else
                {
                    free = SolveAt(spans2, o2, dom, ku, kv).Surface;
                    cuv = cons.Select(c => c.Points.Select(p =>
                    {
                        double pu, pv; free.Project(p, out pu, out pv);
                        return new Vec2(pu, pv);
                    }).ToArray()).ToArray();
                }
                if (cons.Any(c => c.Shaped))
                {
                    using (Time("constraint shaping"))
                    {
                        // The surface the shaping works on: a seed-driven solve when a seed
                        // exists, else the free surface, else a fresh free solve (the planar case
                        // leaves free null).
                        var pre = seed != null && seed.Count > 0
                            ? SolveAt(spans2, o2, dom, ku, kv, null, null, seed).Surface
                            : free ?? SolveAt(spans2, o2, dom, ku, kv).Surface;
                        var shapedIn = cons.Where(c => c.Shaped && c.Reach > 0).ToList();
                        // ShapeConstraints may replace cons and cuv through ref, so shapedIn is
                        // taken from the incoming list before the call.
                        ShapeConstraints(spans2, dom, pre, ref cons, ref cuv, out field);
                        if (seed != null && shapedIn.Count > 0)
                        {
                            var all = spans2.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
                            // The largest axis extent of the boundary samples' bounding box; Reach
                            // is a fraction of it.
                            double size = Math.Max(all.Max(q => q.X) - all.Min(q => q.X), Math.Max(
                                all.Max(q => q.Y) - all.Min(q => q.Y), all.Max(q => q.Z) - all.Min(q => q.Z)));
                            seed = seed.Select(sd =>
                            {
                                double f = 1;
                                foreach (var c in shapedIn)
                                {
                                    double reach = c.Reach * size;
                                    double d0 = c.Points.Min(q => (q - sd.Item2).Length);
                                    // The Smoother argument is 0 where d0 equals reach and 1 at
                                    // 1.5·reach; with reach 0.02 and d0 0.025 it is 0.5. The
                                    // smallest factor over all shaped constraints scales each seed
                                    // weight, and near-zero weights are dropped.
                                    f = Math.Min(f, Smoother((d0 / reach - 1) / 0.5));
                                }
                                return (sd.Item1, sd.Item2, sd.Item3 * f);
                            }).Where(sd => sd.Item3 > 0.001).ToList();
                        }
                    }
                }
            }
            // Make, Hold and the warm start set it to 0 for the span of each solve and restore
            // int.MaxValue afterwards.
            int stepLimit = int.MaxValue;
            // The full solve: every constraint, its uv, the seed and the field, on the given
            // layout and knots.
            FillResult Make(Dom use, double[] k1, double[] k2, double stepBonus)
            { stepLimit = 0; var r = SolveAt(spans2, o2, use, k1, k2, cons, cuv, seed, stepBonus, field); stepLimit = int.MaxValue; return r; }
            FillResult best = null;
            var hint = o2.Hint;
            // Tries the hint's knots only for a fresh, automatic-resolution, non-ring solve, where
            // the hint's untrimmed state matches whether this layout is square.
            if (hint != null && hint.KnotsU != null && seedFrom2 == null && startFrom == null
                && o2.Resolution <= 0 && !o2.Quick && !dom.Ring && hint.Untrimmed == dom.Square)
            {
                var hintLayout = hint.Layout as Dom;
                if (hintLayout == null || !hintLayout.Flat)
                {
                    // Only a hint that was refined and passed is worth reusing.
                    if (hint.Refinements > 0 && hint.Passed)
                    {
                        stepLimit = 0;
                        var warm = Make(dom, hint.KnotsU, hint.KnotsV, 0);
                        stepLimit = int.MaxValue;
                        RepairTrace?.Invoke(string.Format("warm on the knots before ({0} × {1}): {2}",
                            warm.NU, warm.NV, warm.Passed ? "passes" : "misses — from the start"));
                        // The warm result is kept only if it passes and, when a field exists,
                        // follows it; it carries over the hint's refinement count.
                        if (warm.Passed && (field == null || warm.FieldFollowed)) {
                            best = warm; best.Warm = true; best.Refinements = hint.Refinements;
                        }
                    }
                }
            }
            if (best == null) best = Make(dom, ku, kv, 0);
            // Reflattening is tried for a failing planar, non-square, unconstrained fresh solve
            // whose boundary is steep, meaning WorstCos below cos(SteepPlaneDeg); at 60° the
            // threshold is 0.5.
            if (Reflatten && !o2.Quick && !best.Passed && seedFrom2 == null && startFrom == null
                && cons.Count == 0 && dom.Planar && !dom.Square
                && dom.WorstCos < Math.Cos(SteepPlaneDeg * Math.PI / 180))
            {
                var thin = TimedFlattened(spans2, o2, dom, best.Surface);
                if (thin != null)
                {
                    thin.Flat = true;
                    // The flattened layout gets fresh uniform knots, not ku/kv.
                    var r = Make(thin, BsplineLsq.UniformKnots(d, P), BsplineLsq.UniformKnots(d, P), 0);
                    // Accepted if it passes, has a smaller worst value, or is within 1.5× and
                    // ripples less; with best 10 µm and r 14 µm and fewer ripples, r wins.
                    if (r.Passed || Worst(r) < Worst(best) || (Worst(r) <= Worst(best) * 1.5 && r.Ripples < best.Ripples))
                    { r.Domain = thin.Kind; best = r; dom = thin; }
                }
            }
            // The other layout is built with flipped options and argument -1 when the current
            // layout is developed, else 1, gated by ForceDeveloped or DevelopedAfterMiss.
            if (Developed && !o2.PlaneOnly && !o2.Quick && !best.Passed && seedFrom2 == null && startFrom == null
                && cons.Count == 0 && !dom.Square && !dom.Ring && (dom.Developed ? ForceDeveloped : DevelopedAfterMiss))
            {
                var flip = o2.With(false);
                Dom other; using (Time("domain")) other = Domain(spans2, flip, dom.Developed ? -1 : 1);
                if (other != null && !other.Square && !other.Ring)
                {
                    var r = Make(other, BsplineLsq.UniformKnots(d, P), BsplineLsq.UniformKnots(d, P), 0);
                    RepairTrace?.Invoke("the other layout (" + other.Kind + "): " + (r.Passed ? "passes" : "misses") + " — " + r.Report(o2));
                    // It wins by passing or by a miss below OtherLayoutWins times the current one.
                    if (r.Passed || Miss(r, o2) < Miss(best, o2) * OtherLayoutWins)
                    { r.Domain = other.Kind; best = r; dom = other; }
                }
            }
            // A developed layout that turns over beyond the boundary only gets a warning; other
            // non-square layouts go on to the holds.
            if (!o2.Quick && seedFrom2 == null && !dom.Square && dom.Developed
                && TurnedOutside(best, spans2) > 0)
                best.Warnings.Add("The surface turns over beyond the boundary (SOLIDWORKS may report a self-intersecting surface).");
            else if (!o2.Quick && seedFrom2 == null && !dom.Square && TurnedOutside(best, spans2) > 0)
            {
                // The holds are tried from the lightest, and the first that turns over nowhere
                // and passes wins.
                double[] holds = { 0.01, 0.03, 0.1, 0.3 };
                // Re-solves on the current best's knots, with the hold strength passed as the step
                // bonus.
                FillResult Hold(double s)
                { stepLimit = 0; var r = SolveAt(spans2, o2, dom, best.KnotsU, best.KnotsV, cons, cuv, seed, s, field);
                  stepLimit = int.MaxValue; return r; }
                FillResult terminal = null;
                var held = new Dictionary<double, FillResult>();
                double strongest = holds[holds.Length - 1];
                bool verified = false;
                // The probe solves the strongest hold first; if even that turns over, verified is
                // set, every lighter hold is skipped and only the warning remains.
                if (RepairProbe) {
                    FillResult probe;
                    using (Time("SolveAt total"))
                    {
                        probe = SolveAt(spans2, o2, dom, best.KnotsU, best.KnotsV, cons, cuv, seed,
                            strongest, field);
                    }
                    verified = TurnedOutside(probe, spans2) > 0;
                    RepairTrace?.Invoke(string.Format("repair probe {0}: turned {1}", strongest, TurnedOutside(probe, spans2)));
                }
                if (!verified)
                {
                    // With SideBySide the strongest hold runs alongside the lightest and is
                    // abandoned when the lightest already stops the turn-over.
                    Aside<FillResult> aside = SideBySide ? new Aside<FillResult>(() => Hold(strongest)) : null;
                    try
                    {
                        if (TurnedOutside(Hold(holds[0]), spans2) == 0)
                            aside?.Abandon();
                        else {
                            if (aside != null) {
                            var r = aside.Result();
                            if (RepairTrace != null)
                                RepairTrace(string.Format("repair {0}: turned {1}, {2} — {3}",
                                    strongest, TurnedOutside(r, spans2), r.Passed ? "passes" : "misses", r.Report(o2)));
                            held[strongest] = r;
                            }
                        }
                    }
                    catch
                    {
                        // A throw must not leave the side solve running behind it.
                        aside?.Abandon();
                        throw;
                    }
                }
                // && binds tighter than ||: tried holds when probed, or when both the lightest and
                // the strongest hold still turn over. Each Hold call here solves again.
                bool tried = verified || TurnedOutside(Hold(holds[0]), spans2) > 0
                    && TurnedOutside(Hold(strongest), spans2) > 0;
                if (tried && RepairAll && !verified)
                {
                    // RepairAll checks every hold, so one that does not turn over clears tried and
                    // lets the loop below run.
                    tried = holds.All(s => TurnedOutside(Hold(s), spans2) > 0);
                    RepairTrace?.Invoke(tried ? "repair: the holds between turn over too"
                               : "repair: a hold between does NOT turn over");
                }
                // Keeps the first hold that does not turn over, replaced by the first such hold
                // that also passes, where the loop stops.
                if (!tried)
                {
                    foreach (double s in holds)
                    {
                        var h = Hold(s); int out0 = TurnedOutside(h, spans2);
                        if (out0 <= 0) { if (h.Passed || terminal == null) terminal = h; if (h.Passed) break; }
                    }
                }
                if (terminal != null)
                {
                    // Trading a passing result for one that only stops the turn-over is noted as a
                    // missed target.
                    if (!terminal.Passed && best.Passed)
                        terminal.Warnings.Add("The surface beyond the boundary was held more (it folded there): the targets are missed slightly.");
                    best = terminal;
                }
                else best.Warnings.Add("The surface turns over beyond the boundary (SOLIDWORKS may report a self-intersecting surface).");
            }
            // The plate fallback below sets its own time, since it returns early.
            best.Seconds = sw.Elapsed.TotalSeconds;
            // Conditions the settings are not asking for, and constraints that could not land.
            foreach (var c in best.Corners)
                if (c.Incompatible || c.Tip || c.G2Blended || c.ZoneAngleDeg > o2.AngleTargetDeg
                    || c.ZoneCurvaturePct > o2.CurvatureTargetPct || c.ZoneGapM > o2.GapTargetM)
                    best.Warnings.Add(c.Describe());
            foreach (string m in ConstraintConflicts(spans2, cons)) best.Warnings.Add(m);
            foreach (var q in best.ConstraintQuality.Where(q => q.Outside > 0))
                best.Warnings.Add(q.Outside == q.Points
                    ? "Constraint '" + q.Name + "' lies outside the boundary: left out."
                    : string.Format("Constraint '{0}': {1} of {2} point(s) outside the boundary, left out.", q.Name, q.Outside, q.Points));
            // A failing four-sided, non-ring fresh solve is re-solved recursively with
            // o.With(false) and no seed; the plate replaces it if it passes or its worst value is
            // smaller.
            if (!o2.Quick && !best.Passed && dom.Square && !dom.Ring && seedFrom2 == null && o2.CornersAt == null)
            {
                var plate = SolveCore(spans2, o2.With(false), constraints, null);
                if (plate.Passed || Worst(plate) < Worst(best))
                {
                    plate.Warnings.Insert(0, string.Format(
                        "Four-sided did not reach the targets (worst gap {0:0.###} µm): the patch is trimmed instead.", Worst(best) * 1e6));
                    plate.Seconds = sw.Elapsed.TotalSeconds;
                    return plate;
                }
            }
            // The run-away note goes first, and only once.
            if (best.G2RanAway && !best.Warnings.Contains(RunAwayNote))
                best.Warnings.Insert(0, RunAwayNote);
            if (!best.Passed)
                best.Warnings.Add(string.Format("The quality targets were not met at {0} × {1} (the best result is returned).", best.NU, best.NV));
            return best;
        }

        /// <summary>
        /// Compares the host process name case-insensitively.
        /// </summary>
        static bool InSolidWorks => string.Equals(
            Process.GetCurrentProcess().ProcessName, "SLDWORKS", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A file under the local application data folder.
        /// </summary>
        public static string ShapeFirstFile => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "AdvancedSurfaceTools", "shape-first.on");

        /// <summary>
        /// Finds the shape first (the mean curvature as even as it can be), lays it flat and
        /// fits the face to it; null where the boundary is refused or no shape is found.
        /// </summary>
        static FillResult SolveShapeFirst(IList<FillSpan> spans, FillOptions o)
        {
            // Times the whole shape-first path, including the SolveCore call.
            var sw = Stopwatch.StartNew();
            // Unless ShapeWide is on, the boundary must ask for even curvature, be all G1 or be
            // cap-like, and a plane layout that folds refuses it.
            if (!ShapeWide) { if (!o.EvenCurvature
              && !spans.All(s => s.Applied == FillContinuity.G1) && !CapLike(spans)) return null;
              var prev = LayoutForSpike(spans, "plane");
              if (prev != null && PlaneFolds(spans, prev)) return null; }
            FillShape.Found f;
            using (Time("shape")) f = FillShape.Find(spans, ShapeVertices);
            if (f == null) return null;
            var flat = f.BoundaryFlat;
            Vec2[] free = f.FreeFlat;
            // A negative signed area means clockwise, so V is mirrored; the free vertices are
            // mirrored too to stay in the same frame.
            if (Area(Loop(flat)) < 0) { flat = flat.Select(a => a.Select(v => new Vec2(v.X, -v.Y)).ToArray()).ToArray();
                free = free.Select(v => new Vec2(v.X, -v.Y)).ToArray(); }
            if (SelfCrosses(Loop(flat))) return null;   // a self-crossing boundary has no layout
            // Despite its name, min holds every boundary sample point; their mean is the layout
            // centre.
            var min = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            var c0 = new Vec3(min.Average(p => p.X), min.Average(p => p.Y), min.Average(p => p.Z));
            Vec3 e1, e2; PlaneAxes(min, c0, out e1, out e2);
            var d = new Dom { Centre = c0, E1 = e1, E2 = e2, Kind = "the shape's own layout",
                Flat = true, ShapeGiven = true };
            // Cumulative arc length per span, starting at 0: samples spaced 1 then 2 give [0, 1,
            // 3] and a length of 3.
            d.Arc = spans.Select(s => { var a = new double[s.Samples.Count];
                for (int i = 1; i < a.Length; i++) a[i] = a[i - 1] + (s.Samples[i].Point - s.Samples[i - 1].Point).Length;
                return a; }).ToArray();
            d.Length = d.Arc.Select(a => a.Length == 0 ? 0 : a[a.Length - 1]).ToArray();
            d.LoopLength = d.Length.Sum();
            // Scale, Uv, Mid, ExtU and ExtV are read only after Place.
            Place(d, flat, o);

            // The tolerance passed to CurvatureJumpAt is 1/(100·Scale).
            double qtol = 1 / (100 * d.Scale);
            // Any near-tangent join (turn below CornerDeg) with a curvature jump refuses the whole
            // shape-first path.
            for (int i = 0; i < spans.Count; i++)
            {
                var a = spans[i]; var b = spans[Next(spans, i)];
                if (a.Samples.Count < 3 || b.Samples.Count < 3) continue;
                double turn = Math.Acos(Math.Max(-1, Math.Min(1,
                    a.Samples[a.Samples.Count - 1].Tangent.Dot(b.Samples[0].Tangent)))) * 180 / Math.PI;
                if (turn >= o.CornerDeg) continue;
                if (CurvatureJumpAt(a, b, i, spans, d, qtol).HasValue) return null;
            }

            var uvAll = Loop(d.Uv);
            var seed = new List<(Vec2, Vec3, double)>();
            for (int i = 0; i < free.Length; i++)
            {
                // Maps a free vertex to uv centred on Mid: X = Mid.X + 0.25·ExtU gives u = 0.75.
                var uv = new Vec2(0.5 + (free[i].X - d.Mid.X) / d.ExtU, 0.5 + (free[i].Y - d.Mid.Y) / d.ExtV);
                if (!Inside(uvAll, uv)) continue;
                double dist = DistanceToLoop(uvAll, uv);
                // Fades near the boundary as in SolveCore, but with ShapeFade.
                double fade = ShapeFade <= 0 || dist / ShapeFade >= 1 ? 1 : Smooth(dist / ShapeFade);
                if (fade > 0.001) seed.Add((uv, f.Mesh.P[i], fade));
            }
            // The layout and seed go in as given and givenSeed, so SolveCore skips its own layout,
            // provided d.Uv matches the sample counts.
            var o2 = o.Plate();
            o2.SeedWeightOverride = ShapeWeight;
            var r = SolveCore(spans, o2, null, null, null, d, seed);
            r.Warnings.Insert(0, "The shape was found first (the mean curvature as even as it can be), the face fitted to it. (" + f.Note + ")");
            r.Seconds = sw.Elapsed.TotalSeconds;
            r.ShapeMesh = f.Mesh;
            return r;
        }

        /// <summary>
        /// Look for near-tangent joins with a step in the curvature and add knots in u or v
        /// there.
        /// </summary>
        static void SeamKnots(IList<FillSpan> spans, Dom dom, FillOptions o, ref double[] ku, ref double[] kv)
        {
            // Collects parametric positions of curvature steps at near-tangent joins.
            var seamU = new List<double>(); var seamV = new List<double>();
            for (int i = 0; i < spans.Count; i++)
            {
                var a = spans[i]; var b = spans[(i + 1) % spans.Count];
                if (a.Samples.Count == 0 || b.Samples.Count == 0) continue;
                if (!a.HasReference || !b.HasReference) continue;   // an unreferenced join has no tangent to turn between
                double turn = Math.Acos(Math.Max(-1, Math.Min(1,
                    a.Samples[a.Samples.Count - 1].Tangent.Dot(b.Samples[0].Tangent)))) * 180 / Math.PI;
                if (turn >= o.CornerDeg) continue;
                if (RepairTrace != null)
                    RepairTrace(string.Format("join {0}: turn {1:0.#}°, L {2:0.###} / {3:0.###} 1/m, scale {4:0.###} m, uv {5:0.###}, {6:0.###}",
                        i, turn, a.Samples[a.Samples.Count - 1].L, b.Samples[0].L, dom.Scale,
                        dom.Uv[(i + 1) % spans.Count][0].X, dom.Uv[(i + 1) % spans.Count][0].Y));
                // Curvature is read four samples back from a's end and at b's fourth sample, not
                // at the join itself.
                double kUp = a.Samples[Math.Max(0, a.Samples.Count - 4)].L;
                double kDn = b.Samples[Math.Min(b.Samples.Count - 1, 3)].L;
                // The step is made dimensionless by the layout scale: 2 and 5 1/m at scale 0.1 m
                // give 0.3, compared with SeamJump.
                if (Math.Abs(kUp - kDn) * dom.Scale < SeamJump) continue;
                // The uv of b's first sample, where the join lies.
                var seamUv = dom.Uv[(i + 1) % spans.Count][0];
                if (dom.Square)
                {
                    // On a square layout, a join on the v = 0 or v = 1 edge gets a u knot, and any
                    // other join gets a v knot.
                    bool u = Math.Abs(seamUv.Y) < 1e-9 || Math.Abs(seamUv.Y - 1) < 1e-9;
                    double coord = u ? seamUv.X : seamUv.Y;
                    if (coord < 0.02 || coord > 0.98) continue;   // a corner is already multiple
                    (u ? seamU : seamV).Add(coord);
                }
                else if (SeamMultiplicity < 0)
                {
                    if (seamUv.X > 0.02 && seamUv.X < 0.98) seamU.Add(seamUv.X);
                    if (seamUv.Y > 0.02 && seamUv.Y < 0.98) seamV.Add(seamUv.Y);
                }
            }
            if (RepairTrace != null)
                RepairTrace("seam knots: u [" + string.Join(", ", seamU.Select(x => x.ToString("0.###"))) +
                    "], v [" + string.Join(", ", seamV.Select(x => x.ToString("0.###"))) + "]");
            // Both knot vectors are replaced, which is why they are passed by ref.
            ku = WithSeamKnots(ku, seamU); kv = WithSeamKnots(kv, seamV);
            if (RepairTrace != null) RepairTrace(string.Format("after: kv [{0}] (multiplicity {1})", string.Join(" ", kv.Select(x => x.ToString("0.###"))), SeamMultiplicity));
        }

        /// <summary>
        /// The join indices that have a step in the curvature at a near-tangent join, as
        /// SeamKnots looks for them, reported instead of acted on.
        /// </summary>
        static List<int> SeamJoins(IList<FillSpan> spans, FillOptions o, double scale)
        {
            // Applies the same test as SeamKnots but needs two samples per span, takes the scale
            // as a parameter, and records the index of the later span.
            var joins = new List<int>();
            for (int i = 0; i < spans.Count; i++)
            {
                var a = spans[i]; var b = spans[(i + 1) % spans.Count];
                if (a.Samples.Count < 2 || b.Samples.Count < 2) continue;   // an empty chain has no join
                if (!a.HasReference || !b.HasReference) continue;
                double turn = Math.Acos(Math.Max(-1, Math.Min(1,
                    a.Samples[a.Samples.Count - 1].Tangent.Dot(b.Samples[0].Tangent)))) * 180 / Math.PI;
                if (turn >= o.CornerDeg) continue;
                double kUp = a.Samples[Math.Max(0, a.Samples.Count - 4)].L;
                double kDn = b.Samples[Math.Min(b.Samples.Count - 1, 3)].L;
                if (Math.Abs(kUp - kDn) * scale >= SeamJump) joins.Add((i + 1) % spans.Count);
            }
            return joins;
        }
    }
}
