/*
 * Picks and runs the strategy that fills an opening, then returns one AfsResult. Solve tries them
 * in a fixed order: the steered ladder, the n-sided patch, shape-first (falling back to the usual
 * path), even curvature (explicit or for caps), and then a plain core solve or a seeded solve
 * weighed against a smooth one. Thread-static flags mark when a nested Solve call comes from
 * inside a strategy, so it skips that strategy instead of recursing. SolveEven, EvenUpgrade and
 * TwoLevel build on SolveCore with changed options, and CurvatureSpread scores how even a result's
 * mean curvature is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static partial class AfsSolver
    {
        internal const int P = 5;

        public const string CapNote =
            "Shape inside = Auto: the edges' faces leave the opening steeply (a cap), so Even curvature shapes the inside.";

        public static bool Steer;
        public static bool SteerTakeAnyway;
        /// <summary>
        /// True only while SolveSteered runs on this thread, so each ladder step's own SolveCore
        /// path cannot start another steer.
        /// </summary>
        [ThreadStatic] private static bool _steering;
        [ThreadStatic] internal static string SteerNote;

        public const string ShapeNote =
            "The shape was found first (the mean curvature as even as it can be), the face fitted to it.";

        /// <summary>
        /// Set while Solve recurses after a failed shape-first result, so the nested call skips the
        /// n-sided and shape-first branches and takes the usual path; it is cleared in a finally
        /// block.
        /// </summary>
        [ThreadStatic] private static bool _usualOnly;
        private const string SidedKind = "an n-sided patch's domain";

        public const string RunAwayNote =
            "Curvature could not be held on this boundary (its solve ran away): the edges are held Tangent.";

        private const double DevelopedCornerDeg = 30;

        private static int _ringDumps;
        public static Dictionary<string, (double Max, int Count)> Profile;
        public static List<string> StructureLog;

        private static int _dumped;
        public static List<(int Gap, int Ang, double Incompatible)> FactorLog;

        [ThreadStatic] private static bool _lanes;
        [ThreadStatic] private static object _shapeFor;
        [ThreadStatic] private static int _shapeTarget;
        [ThreadStatic] private static bool _shapeStrict;
        [ThreadStatic] private static AfsShape.Found _shapeFound;

        public static List<(int Sweep, int C0, double Lifted)> PassLog;
        [ThreadStatic] private static bool _exact;

        public static List<(int Solve, int Pass, double At, double Worst)> AccurateLog;
        public static long AccurateTicksResidual;
        public static long AccurateTicksBack;
        public static long AccurateTicksStart;

        /// <summary>
        /// Linear above 2° and capped at 5, quadratic below 2° with a floor; both pieces give 1 at
        /// 2°. For example 10° gives 5, 4° gives 2, and 1° gives the larger of 0.25 and
        /// IncompatibleZoneFloor.
        /// </summary>
        private static double IncompatibleZoneShare(double deg) =>
            deg >= 2 ? Math.Min(5.0, deg / 2) : Math.Max(IncompatibleZoneFloor, (deg / 2) * (deg / 2));

        /// <summary>
        /// Returns null when every constrained span is within times × the one-face far limits,
        /// otherwise a short reason. Free spans are ignored, and a fold wins over the numbers
        /// unless folds is false. A NaN measure gives "unusable". Curvature counts only G2 spans
        /// that are not guides, and angles false leaves the angle out of the test. Example: a
        /// 0.0012 m gap at 0.5° reads "1.2 mm / 0.5° off its edges".
        /// </summary>
        internal static string FarOff(
            IEnumerable<AfsSpanQuality> quality,
            double times = 1,
            bool folds = true,
            bool angles = true)
        {
            var q = quality.Where(s => s.Continuity != AfsContinuity.Free).ToList();
            if (folds && q.Any(s => s.FoldedBack > 0)) return "folded";
            double gap = q.Select(s => s.GapMaxM).DefaultIfEmpty(0).Max();
            double ang = q.Where(s => s.Continuity != AfsContinuity.Free)
                .Select(s => s.AngleMaxDeg).DefaultIfEmpty(0).Max();
            double curv = q.Where(s => s.Continuity == AfsContinuity.G2 && !s.Guide)
                .Select(s => s.CurvatureMaxPct).DefaultIfEmpty(0).Max();
            if (double.IsNaN(gap) || double.IsNaN(ang) || double.IsNaN(curv)) return "unusable";
            if (gap <= times * OneFaceFarGapM && (!angles || ang <= times * OneFaceFarDeg) &&
                curv <= times * OneFaceFarCurvaturePct) return null;
            return string.Format("{0:0.###} mm / {1:0.#}°", gap * 1000, ang) +
                   (curv > times * OneFaceFarCurvaturePct ? string.Format(" / curvature {0:0} %", curv) : "") +
                   " off its edges";
        }

        /// <summary>
        /// A cap of zero or less in the options means the default is used; the same holds for the
        /// refinement count below.
        /// </summary>
        private static int CapOf(AfsOptions o) => o.ControlCap > 0 ? o.ControlCap : MaxControl;
        private static int RefinementsOf(AfsOptions o) => o.RefinementCap > 0 ? o.RefinementCap : MaxRefinements;

        public static AfsResult Solve(IList<AfsSpan> spans, AfsOptions o,
            IList<AfsConstraint> constraints = null)
        {
            // Only fills with a second boundary loop (a ring) are dumped.
            if (!string.IsNullOrEmpty(RingDumpDir) && spans.Any(s => s.Loop == 1)) DumpRing(spans);
            // Steered candidates set EnergyExp, so a call that already carries an exponent, or
            // runs inside the ladder, goes straight to the other strategies. A null from the
            // ladder also falls through.
            if (Steer && !_steering && o.EnergyExp == null)
            {
                var steered = SolveSteered(spans, o, constraints);
                if (steered != null) return steered;
            }

            // The n-sided patch is tried only for a full, unseeded, unconstrained solve at
            // automatic resolution.
            if (NSided > 0 && !_usualOnly && o.SeedAt == null && !o.Quick && !o.PlaneOnly && o.Resolution <= 0 &&
                (constraints == null || constraints.Count == 0))
            {
                var sided = SolveNSided(spans, o);
                if (sided != null) return sided;
            }

            // Shape-first needs the same plain conditions, but may keep curve constraints when
            // ShapeWithCurves is on and each is a non-crease curve of two or more points. It is
            // skipped when a four-sided layout finds its four corners.
            if (!ShapeFirstOff && o.Fullness == 0 && (o.ShapeFirst || ShapeFirst) &&
                !_usualOnly && o.SeedAt == null && !o.Quick && !o.PlaneOnly && o.Resolution <= 0 &&
                (constraints == null || constraints.Count == 0 || o.ShapeWithCurves &&
                 constraints.All(c => c.Profile != AfsProfile.Crease && c.Points != null && c.Points.Count > 1)) &&
                (!o.FourSided || FourCorners(spans, o.FourSidedCornerDeg) == null))
            {
                var found = SolveShapeFirst(spans, o, constraints);
                if (found != null)
                {
                    if (found.Passed) return found;
                    // A shape-first result that misses is not final: the usual path runs once, and
                    // the one that misses the targets by less wins.
                    _usualOnly = true;
                    try
                    {
                        var usual = Solve(spans, o, constraints);
                        // The shape-first result is kept when the usual path gives nothing, or
                        // when both miss and its FullMiss is smaller; a passing usual result
                        // always wins.
                        return usual == null || (!usual.Passed && FullMiss(found, o) < FullMiss(usual, o))
                            ? found
                            : usual;
                    }
                    finally
                    {
                        _usualOnly = false;
                    }
                }
            }

            if (o.EvenCurvature && o.SeedAt == null) return SolveEven(spans, o, constraints);
            // Caps get even curvature on a copy of the options, so the caller's options stay
            // unchanged, and the result is marked with CapNote first.
            if (o.EvenForCaps && o.SeedAt == null && (constraints == null || constraints.Count == 0) && CapLike(spans))
            {
                var capOpts = o.Copy();
                capOpts.EvenCurvature = true;
                var evenResult = SolveEven(spans, capOpts, constraints);
                evenResult.Warnings.Insert(0, CapNote);
                return evenResult;
            }

            if (o.SeedAt == null) return SolveCore(spans, o, constraints);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The seeded path solves twice: first the smooth fill without a seed, then a solve
            // seeded from that fill's untrimmed surface, with the smooth result passed along.
            var smooth = SolveCore(spans, o.Without(), constraints);
            var seeded = SolveCore(spans, o.With(smooth.Untrimmed), constraints, smooth);
            // The seeded result is kept when fallback is off, or when seeding took place and it
            // either passes or both miss and its worst measure is no larger than the smooth one.
            if (!SeedFallback || (seeded.Seeded && (seeded.Passed || (!smooth.Passed && Worst(seeded) <= Worst(smooth)))))
            {
                seeded.Seconds = sw.Elapsed.TotalSeconds;
                return seeded;
            }

            // Otherwise the smooth fill is returned, and the warning says whether seeding was
            // tried and missed or found nothing to follow.
            smooth.Warnings.Insert(0, seeded.Seeded
                ? "Following the surrounding surface missed the targets (it does not continue the edges' faces): " +
                  "the smoothest fill is used."
                : "No surrounding surface was found inside the hole: the smoothest fill is used.");
            smooth.Seconds = sw.Elapsed.TotalSeconds;
            return smooth;
        }

        /// <summary>
        /// Decides whether a single-loop opening whose edges all carry face references is a cap,
        /// meaning its edge faces leave the opening steeply against the loop's plane.
        /// </summary>
        public static bool CapLike(IList<AfsSpan> spans)
        {
            if (spans == null || spans.Count == 0 ||
                spans.Any(s => s.Loop != 0 || s.Applied == AfsContinuity.Free ||
                               s.Reference == AfsReference.Guide)) return false;
            var pts = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            if (pts.Count < 3) return false;
            // Newell's method: all sample points, taken in order as one closed polygon, give a
            // normal whose length is twice the loop's area.
            double nx = 0, ny = 0, nz = 0;
            for (var i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }

            var n = new Vec3(nx, ny, nz);
            // Rejects a zero normal (collinear or coincident points) and NaN in one test.
            if (!(n.Length > 0)) return false;
            n = n.Normalized();
            // Steepness is length-weighted: each segment adds its length times |inward · n| at its
            // end sample. Inward directions lying in the loop's plane add 0; directions along the
            // normal add 1.
            double total = 0, axial = 0, steep = 0;
            foreach (var span in spans)
            {
                bool withFaces = span.HasReference &&
                                 (span.Applied == AfsContinuity.G1 || span.Applied == AfsContinuity.G2);
                for (var i = 1; i < span.Samples.Count; i++)
                {
                    double len = (span.Samples[i].Point - span.Samples[i - 1].Point).Length;
                    total += len;
                    if (!withFaces) continue;
                    axial += len;
                    steep += len * Math.Abs(span.Samples[i].Inward.Normalized().Dot(n));
                }
            }

            // A cap needs at least 80 % of the boundary length to carry G1 or G2 faces, and their
            // mean steepness above CapSteepness. Example: 100 mm of edge with 90 mm faced, and
            // |dot| 0.9 along the faced part, gives 0.9.
            return total > 0 && axial >= 0.8 * total && steep / axial > CapSteepness;
        }

        internal static AfsResult SolveEven(
            IList<AfsSpan> spans, AfsOptions o, IList<AfsConstraint> constraints)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Even curvature is single-loop only; a ring gets the plate fill with a warning.
            if (spans.Any(s => s.Loop == 1))
            {
                var ring = SolveCore(spans, o.Plate(), constraints);
                ring.Warnings.Insert(0, "Even curvature applies to fills with one boundary loop: " +
                    "this ring is the smoothest fill.");
                return ring;
            }

            var evenO = o.Copy();
            evenO.G2Newton = true;
            var probe = evenO.Copy();
            if (probe.Resolution <= 0) probe.Resolution = 12;
            probe.Quick = true;
            // A probe quick solve at resolution 12 (when automatic) is run at each speed in
            // EvenSpeeds, with edge influence scaled by it. The speed of the lowest curvature
            // spread wins, and 1.0 stays when every probe is rejected.
            double speed = 1.0, best = double.MaxValue;
            if (o.EvenSpeedFixed > 0)
                speed = o.EvenSpeedFixed;
            else
                foreach (var s in EvenSpeeds)
                {
                    var trial = SolveCore(Scaled(spans, s), probe, constraints);
                    // A probe is rejected when any constrained span's gap is not below 0.1 mm (NaN
                    // counts as a miss), or when any span folds back.
                    if (trial.Quality.Any(q => q.Continuity != AfsContinuity.Free && !(q.GapMaxM < 0.0001) ||
                            q.FoldedBack > 0)) continue;
                    double spread = CurvatureSpread(trial);
                    if (spread < best)
                    {
                        best = spread;
                        speed = s;
                    }
                }

            RepairTrace?.Invoke("even curvature:");
            var result = SolveCore(Scaled(spans, speed), evenO, constraints);
            RepairTrace?.Invoke($"even: {(result.Passed ? "passes" : "misses")}, worst {Worst(result) * 1e6:0.##} µm — " +
                                $"{result.NU} × {result.NV}, {result.Domain}");
            if (!result.Passed)
            {
                var first = result;
                var eased = evenO.Copy();
                // The second try divides the even weight by three and reuses the first result. The
                // plate fill is held in an Aside, and Abandon is called on every path that does
                // not take its Result, including when the eased solve throws.
                eased.EvenWeight = evenO.EvenWeight / 3;
                var plate = new Aside<AfsResult>(() => SolveCore(spans, o.Plate(), constraints, null, first));
                AfsResult easedTry;
                try
                {
                    easedTry = SolveCore(Scaled(spans, speed), eased, constraints, null, first);
                }
                catch
                {
                    plate.Abandon();
                    throw;
                }

                RepairTrace?.Invoke($"even at a third of the weight: {(easedTry.Passed ? "passes" : "misses")}, " +
                                    $"worst {Worst(easedTry) * 1e6:0.##} µm — {easedTry.NU} × {easedTry.NV}, {easedTry.Domain}");
                // The eased result replaces the first when it passes or has a smaller worst
                // measure.
                if (easedTry.Passed || Worst(easedTry) < Worst(result))
                    result = easedTry;
                if (result.Passed)
                    plate.Abandon();
                else
                {
                    var plated = plate.Result();
                    RepairTrace?.Invoke($"the plate instead: {(plated.Passed ? "passes" : "misses")}, " +
                                        $"worst {Worst(plated) * 1e6:0.##} µm — {plated.NU} × {plated.NV}, {plated.Domain}");
                    // The plate wins a tie on the worst measure, and it wins outright when it
                    // passes.
                    if (plated.Passed || Worst(plated) <= Worst(result))
                    {
                        plated.Warnings.Insert(0, "Even curvature missed the edges' targets: " +
                            "the smoothest fill is used.");
                        plated.Seconds = sw.Elapsed.TotalSeconds;
                        return plated;
                    }
                }
            }

            // EvenSpeed is stored only on the even result; it stays zero on the plate and on other
            // results, which is what EvenUpgrade tests.
            result.EvenSpeed = speed;
            result.Seconds = sw.Elapsed.TotalSeconds;
            return result;
        }

        internal static AfsResult EvenUpgrade(IList<AfsSpan> spans, AfsOptions o,
            IList<AfsConstraint> constraints, AfsResult met, double speed = 1.0, double weight = 1.0)
        {
            // Upgrades a met single-loop result to even curvature. It returns null when there is
            // no surface, when the result came from a shape mesh, or when it is already an even
            // result (EvenSpeed not zero).
            if (met == null || met.Surface == null || met.ShapeMesh != null || met.EvenSpeed != 0 ||
                spans.Any(s => s.Loop != 0)) return null;
            var top = o.Copy();
            top.EvenCurvature = true;
            top.EvenForCaps = false;
            top.G2Newton = true;
            top.SeedAt = null;
            top.Flow = false;
            // weight multiplies the even weight, and met is passed in both trailing places of
            // SolveCore. A speed of 1 uses the spans unscaled.
            top.EvenWeight *= weight;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var full = SolveCore(speed == 1 ? spans : Scaled(spans, speed), top, constraints, met, met);
            full.EvenSpeed = speed;
            full.Seconds = sw.Elapsed.TotalSeconds;
            return full;
        }

        private static AfsResult SolveSteered(IList<AfsSpan> spans, AfsOptions o,
            IList<AfsConstraint> constraints)
        {
            SteerNote = null;
            // The ladder runs only when the gap target or the angle target reaches its steer
            // threshold, and only for a full, automatic, single-loop solve.
            if (o.GapTargetM < SteerFromGapM && o.AngleTargetDeg < SteerFromDeg) return null;
            if (o.Quick || o.PlaneOnly || o.Resolution > 0 || o.Fullness != 0 ||
                spans.Any(s => s.Loop != 0)) return null;
            _steering = true;
            try
            {
                AfsResult best = null;
                var notes = new List<string>();
                // Each comma-separated step reads "exponent:gap weight[:resolution]" in invariant
                // culture. The note shows the exponent as a power of ten, so -3 reads 1e-3.
                foreach (var step in SteerLadder.Split(','))
                {
                    var parts = step.Split(':');
                    var opt = o.Copy();
                    opt.EnergyExp = double.Parse(parts[0], CultureInfo.InvariantCulture);
                    opt.GapWeight = double.Parse(parts[1], CultureInfo.InvariantCulture);
                    if (parts.Length > 2) opt.Resolution = int.Parse(parts[2]);
                    opt.SeedAt = null;
                    opt.Flow = false;
                    // Just a face: no alternative-route pass (or its row checks) for each step's candidate.
                    opt.ShapeFirst = false;
                    opt.EvenCurvature = false;
                    opt.EvenForCaps = false;
                    opt.FourSided = false;
                    AfsResult r;
                    try
                    {
                        r = SolveCore(spans, opt, constraints);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation still ends the whole solve; any other failure only skips
                        // that step.
                        throw;
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // best holds the last step that completed, not the best-scoring one.
                    best = r;
                    notes.Add(FormattableString.Invariant($"1e{parts[0]}: {r.NU} × {r.NV} {(r.Passed ? "met" : "missed")}"));
                    // The first passing step is returned, and the note lists every step tried up
                    // to it.
                    if (r.Passed)
                    {
                        SteerNote = string.Join(", ", notes);
                        r.Warnings.Insert(0, "The calmest face inside the asked gap and angle (" + SteerNote + ").");
                        return r;
                    }
                }

                // When no step passes, the last completed result is returned only if
                // SteerTakeAnyway is set. Otherwise null sends Solve on to its usual strategies,
                // and the note records this.
                if (SteerTakeAnyway && best != null)
                {
                    SteerNote = string.Join(", ", notes) + " — taken anyway";
                    best.Warnings.Insert(0, "(steer, taken anyway: " + SteerNote + ")");
                    return best;
                }

                SteerNote = string.Join(", ", notes) + " — the usual way";
                return null;
            }
            finally
            {
                _steering = false;
            }
        }

        internal static AfsResult TwoLevel(IList<AfsSpan> spans, AfsOptions o,
            IList<AfsConstraint> constraints, AfsResult met, out AfsResult baseFace)
        {
            baseFace = null;
            // Needs a met result laid out on a Dom that is neither a ring nor a square, and a
            // single boundary loop.
            if (met == null || met.Surface == null || !(met.Layout is AfsSolver.Dom dom) || dom.Ring || dom.Square ||
                spans.Any(s => s.Loop != 0)) return null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var plainO = o.Copy();
            plainO.Resolution = TwoBase;
            plainO.SeedAt = null;
            plainO.Flow = false;
            plainO.GapWeight = TwoBaseGap;
            // LambdaExp is shared static state; the base solve runs with TwoExp, and the old value
            // is restored in finally, so a throwing solve leaves it unchanged.
            var keptExp = LambdaExp;
            try
            {
                LambdaExp = TwoExp;
                baseFace = SolveCore(spans, plainO, constraints, null, null, dom);
            }
            finally
            {
                LambdaExp = keptExp;
            }

            if (baseFace?.Surface == null) return null;
            var srf = baseFace.Surface;
            var loop = Loop(dom.Uv);
            int grid = TwoGrid;
            var inside = new List<(Vec2 P, double D)>();
            double dMax = 0;
            // Grid nodes of the unit square inside the domain loop are kept with their distance to
            // the loop; dMax is the largest distance.
            for (var i = 0; i <= grid; i++)
                for (var j = 0; j <= grid; j++)
                {
                    var u = new Vec2((double)i / grid, (double)j / grid);
                    if (!Inside(loop, u)) continue;
                    double d = DistanceToLoop(loop, u);
                    inside.Add((u, d));
                    dMax = Math.Max(dMax, d);
                }

            var soft = new List<(Vec2 P, Vec3 From, double Weight)>();
            foreach (var (p, d) in inside)
            {
                // The grip ramps from 0 on the loop to 1 at TwoFade × dMax through Smooth.
                // Example: TwoFade 0.5 and dMax 0.2 give full grip at a distance of 0.1 or more.
                double t = d / Math.Max(1e-12, TwoFade * dMax);
                double grip = t >= 1 ? 1 : Smooth(t);
                // Points next to the loop (grip ≤ 0.001) are dropped, so the edges are held only
                // by the spans.
                if (!(grip > 0.001)) continue;
                // Unit coordinates are mapped onto the base surface's own parameter range to get
                // the point the fine solve is pulled toward.
                soft.Add((p, srf.Point(srf.UMin + (srf.UMax - srf.UMin) * p.X,
                    srf.VMin + (srf.VMax - srf.VMin) * p.Y), grip));
            }

            var fineO = o.Copy();
            fineO.SeedWeightOverride = TwoWeight;
            fineO.Resolution = TwoFine;
            fineO.SeedAt = null;
            fineO.Flow = false;
            // The fine solve reuses the same Dom, at resolution TwoFine with seed weight
            // TwoWeight, and is softly pulled toward the coarse base face.
            var fine = SolveCore(spans, fineO, constraints, null, null, dom, soft);
            fine.Seconds = sw.Elapsed.TotalSeconds;
            return fine;
        }

        /// <summary>
        /// Copies each span with Influence multiplied by factor; the Samples list is shared with
        /// the original, not copied.
        /// </summary>
        private static List<AfsSpan> Scaled(IList<AfsSpan> spans, double factor) =>
            spans.Select(s => new AfsSpan
            {
                Name = s.Name,
                Continuity = s.Continuity,
                Reference = s.Reference,
                Influence = s.Influence * factor,
                Samples = s.Samples,
                Loop = s.Loop,
                LeaveAtEnd = s.LeaveAtEnd,
                ArriveAtStart = s.ArriveAtStart,
                Torsion = s.Torsion
            }).ToList();

        public static double CurvatureSpread(AfsResult r)
        {
            var uv = r.LoopUv;
            // A trimmed result is sampled over its loop's bounding box; an untrimmed one over the
            // unit square, where the distance is to the nearest side.
            bool trimmed = !r.Untrimmed && uv != null && uv.Count > 2;
            double lo = 0, hi = 1, vlo = 0, vhi = 1;
            if (trimmed)
            {
                lo = uv.Min(p => p.X);
                hi = uv.Max(p => p.X);
                vlo = uv.Min(p => p.Y);
                vhi = uv.Max(p => p.Y);
            }

            var samples = new List<(double Mean, double MinCurv, double Dist)>();
            // The samples are cell centres of a 40 × 40 grid, so none lie on the box edge.
            const int grid = 40;
            for (var i = 0; i < grid; i++)
                for (var j = 0; j < grid; j++)
                {
                    double u = lo + (hi - lo) * (i + 0.5) / grid, v = vlo + (vhi - vlo) * (j + 0.5) / grid;
                    var p = new Vec2(u, v);
                    if (trimmed && !Inside(uv, p)) continue;
                    double dist = trimmed
                        ? DistanceToLoop(uv, p)
                        : Math.Min(Math.Min(u, 1 - u), Math.Min(v, 1 - v));
                    Derivs(r, u, v, out _, out var su, out var sv, out var suu, out var suv, out var svv);
                    var n = su.Cross(sv);
                    if (n.Length < 1e-30) continue;
                    n = n.Normalized();
                    var (E, F, G) = (su.Dot(su), su.Dot(sv), sv.Dot(sv));
                    double hh = suu.Dot(n), mm = suv.Dot(n), kk = svv.Dot(n);
                    double det = E * G - F * F;
                    // A degenerate first fundamental form (EG − F² not positive, or NaN) skips the
                    // point.
                    if (!(det > 0)) continue;
                    // Mean curvature H = (EN − 2FM + GL) / 2(EG − F²), written with hh, mm, kk for
                    // L, M, N, and Gaussian K = (LN − M²) / (EG − F²).
                    double mean = (E * kk - 2 * F * mm + G * hh) / (2 * det);
                    double gauss = (hh * kk - mm * mm) / det;
                    // 2H² − K equals the mean of the squared principal curvatures, (k1² + k2²)/2;
                    // its clamp at 0 guards rounding.
                    samples.Add((mean, Math.Max(0, 2 * mean * mean - gauss), dist));
                }

            // With no usable sample the spread is MaxValue, so such a trial never wins the speed
            // search.
            if (samples.Count == 0) return double.MaxValue;
            double dMax = samples.Max(p => p.Dist);
            // Points within 5 % of the largest boundary distance are left out, unless fewer than
            // 10 remain, in which case all samples are used.
            var centre = samples.Where(p => p.Dist > 0.05 * dMax).ToList();
            if (centre.Count < 10) centre = samples;
            double mean0 = centre.Average(p => p.Mean);
            double rms = Math.Sqrt(centre.Average(p => p.MinCurv));
            // The spread is the standard deviation of H divided by the RMS principal curvature, so
            // it does not depend on scale. A flat face (RMS 0) scores 0. Example: H constant at
            // 0.1 on a sphere patch gives 0.
            return rms > 0 ? Math.Sqrt(centre.Average(p => (p.Mean - mean0) * (p.Mean - mean0))) / rms : 0;
        }
    }
}
