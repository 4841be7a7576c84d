/*
 * Describes a surface fill for the solver and reports on its outcome. Spans carry sampled boundary
 * points with a requested continuity, constraints carry point clouds, and AfsOptions holds targets
 * and switches, copied per pass so one pass's changes don't reach the next. After solving,
 * AfsResult gathers per-span and per-constraint quality records, corner diagnostics and warnings.
 * Report and the corner texts turn these into readable summaries, converting metres to mm and µm.
 * AfsProgress is shared between threads so a run can be cancelled from outside.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Cancellation and progress token; tokens form a chain through Parent, so cancelling one token
    /// stops every token derived from it.
    /// </summary>
    public sealed class AfsProgress
    {
        public Action<string> Report;
        /// <summary>
        /// Volatile so a flag set from another thread, such as the UI, is seen by a worker polling
        /// Stopped without locking.
        /// </summary>
        public volatile bool Cancelled;
        /// <summary>The token this one was derived from; cancelling it stops this one too.</summary>
        public AfsProgress Parent;
        /// <summary>Whether to stop — this token, or any above it going down.</summary>
        public bool Stopped { get { for (var p = this; p != null; p = p.Parent) if (p.Cancelled) return true; return false; } }
        /// <summary>The managed thread this token was created on.</summary>
        public int Owner = System.Environment.CurrentManagedThreadId;
    }

    /// <summary>A chain of surfaces between boundaries, filled as one surface.
    /// G1 or G2 joins between its spans; the last wraps back into the first when periodic.</summary>
    public sealed class AfsSpan
    {
        public string Name = "";
        public AfsContinuity Continuity = AfsContinuity.G1;
        public AfsContinuity? Asked;
        public AfsReference Reference;
        public int Loop;
        public double Influence = 1;
        public bool Torsion;
        /// <summary>
        /// Boundary samples in order along the span; the continuity checks and HasReference read
        /// them.
        /// </summary>
        public System.Collections.Generic.List<AfsSample> Samples = new List<AfsSample>();

        /// <summary>Where the fill should leave at the end and arrive at the start.</summary>
        public Vec3? LeaveAtEnd, ArriveAtStart;

        /// <summary>
        /// Decided from the first sample alone: a reference is present when its Inward vector is
        /// longer than .5, so an empty span never has one.
        /// </summary>
        public bool HasReference => Samples.Count > 0 && Samples[0].Inward.Length > .5;

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same Samples list; adding samples to
        /// either span changes both.
        /// </summary>
        public AfsSpan With(AfsContinuity c) { var s = (AfsSpan)MemberwiseClone(); s.Continuity = c; return s; }

        /// <summary>A free (bridging) span between two bare boundary points.</summary>
        public static AfsSpan FreeLine(string name, Vec3 a, Vec3 b, double stepM)
        {
            var s = new AfsSpan { Name = name, Continuity = AfsContinuity.Free };
            var d = b - a;
            // At least two intervals, so the line always has three or more samples; e.g. a 10 mm
            // line at a 3 mm step gives ceil(3.33) = 4 intervals, i.e. 5 samples 2.5 mm apart,
            // both end points included.
            int n = Math.Max(2, (int)Math.Ceiling(d.Length / stepM));
            // Every sample gets the same unit tangent, since the direction is constant along a
            // straight line.
            var t = d.Normalized();
            for (int i = 0; i <= n; i++)
                s.Samples.Add(new AfsSample { Point = a + d * (i / (double)n), Tangent = t });
            return s;
        }

        /// <summary>
        /// Builds a free span as a cubic Hermite curve from a to b that leaves along da and arrives
        /// along db, sampled at about stepM spacing.
        /// </summary>
        public static AfsSpan FreeCurve(string name, Vec3 a, Vec3 da, Vec3 b, Vec3 db, double k, double stepM)
        {
            var s = new AfsSpan { Name = name, Continuity = AfsContinuity.Free };
            double len = (b - a).Length;
            // End tangents are normalized and then scaled by k times the chord, so the bulge
            // depends on k and the gap width, not on how long da and db were given.
            var m0 = da.Normalized() * (k * len);
            var m1 = db.Normalized() * (k * len);
            // Hermite basis: P(0) = a, P(1) = b, with derivative m0 at the start and m1 at the
            // end.
            Vec3 P(double t) =>
                a * (2 * t * t * t - 3 * t * t + 1) + m0 * (t * t * t - 2 * t * t + t)
              + b * (-2 * t * t * t + 3 * t * t) + m1 * (t * t * t - t * t);
            // D is the derivative of P with respect to t, term by term, giving the sample
            // tangents.
            Vec3 D(double t) =>
                a * (6 * t * t - 6 * t) + m0 * (3 * t * t - 4 * t + 1)
              + b * (-6 * t * t + 6 * t) + m1 * (3 * t * t - 2 * t);
            // Arc length is estimated from a 64-segment polyline, so a curve that bulges gets more
            // samples than its chord would give.
            double arc = 0; for (int i = 1; i <= 64; i++) arc += (P(i / 64.0) - P((i - 1) / 64.0)).Length;
            int n = Math.Max(2, (int)Math.Ceiling(arc / stepM));
            // Samples are even in t, not in arc length, so spacing tightens or widens where the
            // curve's speed changes.
            for (int i = 0; i <= n; i++)
            { double t = i / (double)n; s.Samples.Add(new AfsSample { Point = P(t), Tangent = D(t).Normalized() }); }
            return s;
        }

        /// <summary>What the fill reached here: weak references don't support G2.</summary>
        public AfsContinuity Applied => Continuity == AfsContinuity.Free ? AfsContinuity.Free
            : !HasReference ? AfsContinuity.G0
            : Reference == AfsReference.Mirror ? AfsContinuity.G1
            : Continuity == AfsContinuity.G2 && !Samples.All(x => x.HasCurvature) ? AfsContinuity.G1
            : Continuity;
    }

    /// <summary>A point cloud to lay through.</summary>
    public sealed class AfsConstraint
    {
        public string Name = "";
        public List<Vec3> Points = new List<Vec3>();
        public AfsProfile Profile;
    }

    /// <summary>What a constraint wants done with the surface where it lies.</summary>
    public static class AfsProfiles
    {
        /// <summary>
        /// True for the profiles that cut the surface along the constraint: a crease or either kind
        /// of seam.
        /// </summary>
        public static bool Splits(this AfsProfile p) =>
            p == AfsProfile.Crease || p == AfsProfile.Seam || p == AfsProfile.SeamG2;

        /// <summary>The continuity a join holds: G1 at a seam, G2 at a G2 seam, none otherwise.</summary>
        public static AfsContinuity Across(this AfsProfile p) =>
            p == AfsProfile.Seam ? AfsContinuity.G1 : p == AfsProfile.SeamG2 ? AfsContinuity.G2
                : AfsContinuity.G0;
    }

    public sealed class AfsConstraintQuality
    {
        /// <summary>
        /// Inside is per point; Outside counts the points left out as lying beyond the boundary.
        /// </summary>
        public string Name; public int Points, Outside; public double GapMaxM; public bool[] Inside;
        /// <summary>
        /// Only the worst gap decides; points counted as Outside never fail a constraint.
        /// </summary>
        public bool Passes(AfsOptions o) => GapMaxM <= o.GapTargetM;
    }


    public sealed class AfsOptions
    {
        /// <summary>
        /// Polynomial degree, fixed for every fill.
        /// </summary>
        public const int Degree = 5;
        /// <summary>
        /// Lengths are in metres, angles in degrees and curvature in percent; e.g. GapTargetM 1e-6
        /// is the 1 µm that Report prints as gap × 1e6.
        /// </summary>
        public double SampleStepM, Fairness = .5, GapWeight = 1, GapTargetM = 1e-6,
            AngleTargetDeg = .05, CurvatureTargetPct = 2, MirrorTargetDeg = .05,
            GuideTargetDeg = .5, GuideGapTargetM = 1e-5;
        public int Resolution;
        public bool OneFace;
        public int Judge;
        public bool NoSafetyNet;
        public double Fullness, CornerDeg = 5, CompatibleDeg = .5, CornerZone = .03;
        public int ControlCap, RefinementCap;
        public AfsResult TrueFrom;
        public double? EnergyExp;
        public bool G2Newton;
        public bool PlaneOnly;
        public bool ShapeFirst;
        public bool ShapeWithCurves;
        public bool FourSided;
        public int[] CornersAt;
        public double Margin = .05, EvenWeight = .003, FourSidedCornerDeg = 30;
        public bool EvenCurvature, EvenForCaps;
        public double EvenSpeedFixed;
        public bool Quick;
        public bool PiecesFollow;
        public bool RepairLater;
        public AfsLegs Legs;
        public Func<Vec3, Vec3?> SeedAt;
        public bool Flow;
        /// <summary>
        /// Starts from the solver's FlatFloor when the options are created; later changes to that
        /// static value don't reach existing options.
        /// </summary>
        public double FlatFloor = AfsSolver.FlatFloor;

        public double? SeedWeightOverride;


        /// <summary>
        /// Switching four-sided off also clears CornersAt, so corner indices from a four-sided pass
        /// don't carry into a general one. Arrays and delegates stay shared with the original, as
        /// with every clone here.
        /// </summary>
        public AfsOptions With(bool fourSided) { var o = (AfsOptions)MemberwiseClone(); o.FourSided = fourSided; if (!fourSided) o.CornersAt = null; return o; }
        /// <summary>These options with the outgoing seed taken off.</summary>
        public AfsOptions Without() { var o = (AfsOptions)MemberwiseClone(); o.SeedAt = null; return o; }
        /// <summary>The options, copied — so nothing one pass sets leaks into the next.</summary>
        public AfsOptions Copy() => (AfsOptions)MemberwiseClone();
        /// <summary>
        /// Same options with both even-curvature switches off.
        /// </summary>
        public AfsOptions Plate() { var o = (AfsOptions)MemberwiseClone(); o.EvenCurvature = o.EvenForCaps = false; return o; }
    }

    public sealed class AfsSpanQuality
    {
        public string Name; public AfsContinuity Continuity; public bool Mirror, Guide;
        public int Points; public double GapMaxM, GapMeanM, AngleMaxDeg, CurvatureMaxPct;
        public Vec3 WorstAt; public int FoldedBack;
        /// <summary>
        /// A span passes only when all apply: gap within the guide target (1e-5) for guides or
        /// GapTargetM (1e-6) otherwise, no folded-back points, angle within the mirror, guide or
        /// plain target unless the span is G0, and curvature within target when it is G2. Only G0
        /// skips the angle check, so a Free span is held to it as well.
        /// </summary>
        public bool Passes(AfsOptions o) =>
            GapMaxM <= (Guide ? o.GuideGapTargetM : o.GapTargetM) && FoldedBack == 0
            && (Continuity == AfsContinuity.G0
                || AngleMaxDeg <= (Mirror ? o.MirrorTargetDeg : Guide ? o.GuideTargetDeg : o.AngleTargetDeg))
            && (Continuity != AfsContinuity.G2 || CurvatureMaxPct <= o.CurvatureTargetPct);
    }

    /// <summary>Where a fill met an awkward join between two references.</summary>
    public sealed class AfsCorner
    {
        /// <summary>
        /// Zero-based span index; Describe prints it as Span + 1.
        /// </summary>
        public int Span;
        public Vec3 Point;
        public double TurnDeg, ReferenceDeg, ZoneM;
        public bool Incompatible, Tip, FreeEnd;
        /// <summary>
        /// Zero-based run index, used only for free-end messages together with AtRunStart.
        /// </summary>
        public int Run;
        public bool AtRunStart;
        /// <summary>How far apart the references' curvatures are at the corner, and the zone over
        /// which G2 is blended there.</summary>
        public double CurvatureConflictPct, ZoneG2M;
        public bool G2Blended;
        /// <summary>A join where the edge's curvature jumps: no smooth surface meets such an edge
        /// exactly, so the fit there is best effort over the zone.</summary>
        public bool CurvatureJump;
        public double JumpPerM;
        public double ZoneGapM;
        public bool Twist;
        public bool G2Held;
        public double ZoneAngleDeg, ZoneCurvaturePct;
        internal double CurvatureScale;
        /// <summary>
        /// Short one-line form. A free end, then a twist, then a curvature jump each return alone;
        /// otherwise relaxed G1, blended or best-effort G2 and a tip are joined, with the turn
        /// angle as fallback. Point is in metres, printed in whole mm.
        /// </summary>
        public string Brief()
        {
            var at = $"({Point.X * 1000:0}, {Point.Y * 1000:0}, {Point.Z * 1000:0})";
            // Gaps are stored in metres and printed in µm (× 1e6); zone widths are printed in mm
            // (× 1000).
            if (FreeEnd) return $"Edge end at a free side {at}: G2 best effort over {ZoneM * 1000:0.#} mm";
            if (Twist) return $"Join {at}: the faces stand {ReferenceDeg:0.#}° apart, tangency eased over {ZoneM * 1000:0.#} mm (up to {ZoneAngleDeg:0.##}°, {ZoneGapM * 1e6:0.#} µm)";
            if (CurvatureJump) return $"Join {at}: the edge's curvature jumps, best effort over {ZoneM * 1000:0.#} mm (up to {ZoneAngleDeg:0.##}°, {ZoneGapM * 1e6:0.#} µm)";
            var s = new List<string>();
            if (Incompatible) s.Add($"faces {ReferenceDeg:0.#}° apart, G1 relaxed over {ZoneM * 1000:0.#} mm");
            if (G2Blended) s.Add($"curvatures {CurvatureConflictPct:0} % apart, G2 blended over {ZoneG2M * 1000:0.#} mm");
            else if (ZoneCurvaturePct > 0) s.Add($"G2 best effort over {ZoneM * 1000:0.#} mm");
            if (Tip) s.Add("a tip");
            return $"Corner {at}: " + (s.Count > 0 ? string.Join(", ", s) : $"turn {TurnDeg:0}°");
        }
        /// <summary>
        /// Long form. It checks twist before curvature jump before free end, whereas Brief checks
        /// the free end first, so a corner flagged both FreeEnd and Twist reads as a free end in
        /// Brief and as a twist here.
        /// </summary>
        public string Describe()
        {
            if (Twist) return $"join after span {Span + 1} at ({Point.X * 1000:0.##}, {Point.Y * 1000:0.##}, {Point.Z * 1000:0.##}) mm: the edge runs on smoothly but its two faces stand {ReferenceDeg:0.#}° apart — "
                + $"no surface is tangent to both there: the tangency is eased over {ZoneM * 1000:0.##} mm (gap up to {ZoneGapM * 1e6:0.###} µm, angle up to {ZoneAngleDeg:0.###}°"
                + (ZoneCurvaturePct > 0 ? $", curvature up to {ZoneCurvaturePct:0.#} %)" : ")");
            // JumpPerM / 1000 turns a jump per metre into per mm; e.g. 250 1/m prints as 0.25
            // 1/mm.
            if (CurvatureJump) return $"join after span {Span + 1} at ({Point.X * 1000:0.##}, {Point.Y * 1000:0.##}, {Point.Z * 1000:0.##}) mm: the edge's curvature jumps by {JumpPerM / 1000:0.###} 1/mm across the face — "
                + $"no smooth surface meets the edge there exactly: best effort over {ZoneM * 1000:0.##} mm (gap up to {ZoneGapM * 1e6:0.###} µm, angle up to {ZoneAngleDeg:0.###}°"
                + (ZoneCurvaturePct > 0 ? $", curvature up to {ZoneCurvaturePct:0.#} %)" : ")");
            if (FreeEnd) return $"{(AtRunStart ? "start" : "end")} of span {Run + 1} at a free side ({Point.X * 1000:0.##}, {Point.Y * 1000:0.##}, {Point.Z * 1000:0.##}) mm: G2 best effort over {ZoneM * 1000:0.##} mm (angle up to {ZoneAngleDeg:0.###}°, curvature up to {ZoneCurvaturePct:0.#} %)";
            // Plain corner: turn angle always, then relaxed G1 if the references disagree, then
            // either the blended G2 zone or, failing that, any best-effort G2 curvature.
            return $"corner after span {Span + 1} at ({Point.X * 1000:0.##}, {Point.Y * 1000:0.##}, {Point.Z * 1000:0.##}) mm: turn {TurnDeg:0.#}°"
                + (Incompatible ? $", references {ReferenceDeg:0.##}° apart — G1 relaxed over {ZoneM * 1000:0.##} mm (angle up to {ZoneAngleDeg:0.###}°)" : "")
                + (G2Blended ? $", curvatures of the references {CurvatureConflictPct:0.#} % apart — G2 blended over {ZoneG2M * 1000:0.##} mm (curvature up to {ZoneCurvaturePct:0.#} %)" : ZoneCurvaturePct > 0 ? $", G2 best effort over {ZoneM * 1000:0.##} mm (curvature up to {ZoneCurvaturePct:0.#} %)" : "")
                + (Tip ? ", a sharp tip" : "");
        }
    }

    /// <summary>
    /// Outcome of one fill: the surface and its raw control net and knots, quality per span and per
    /// constraint, corners, warnings and timing.
    /// </summary>
    public sealed class AfsResult
    {
        public NurbsSurface Surface;
        public double[,,] ControlPoints;
        public double[] KnotsU, KnotsV;
        /// <summary>
        /// Control point counts in u and v; both stay 0 until a surface is set.
        /// </summary>
        public int NU = 0, NV = 0;
        public string Domain = "";
        public string SeedName = "the surrounding surface";
        public List<Vec2> FailUv = new List<Vec2>();
        public List<double> FailMiss = new List<double>();
        public int G2Iterations = 0;
        /// <summary>
        /// The larger of the two control counts, e.g. 12 × 9 gives 12.
        /// </summary>
        public int Resolution => Math.Max(NU, NV);
        public int Refinements = 0;
        internal object Layout;

        public bool Warm, Untrimmed, Periodic, Seeded;
        /// <summary>Per-span per-end zones where a fill met a joint between two references: G1 only where
        /// the references differ; G2 where their curvatures differ too.</summary>
        public bool[][] ZoneG1, ZoneG2, ZoneFreeEnd, ZoneJoin;
        /// <summary>
        /// Seam joins found; the gap, angle and zone figures below are reported only when this
        /// count is nonzero.
        /// </summary>
        public int JoinCount;
        public double JoinGapM, JoinAngleDeg, JoinZoneM;
        public bool G2RanAway;

        internal object ShapeMesh;

        public double Seconds;
        public List<AfsSpanQuality> Quality = new List<AfsSpanQuality>();
        public List<AfsConstraintQuality> ConstraintQuality = new List<AfsConstraintQuality>();
        public List<List<Vec3>> ConstraintTargets = new List<List<Vec3>>();
        public bool Passed;
        public bool RepairSkipped;
        public int Ripples;
        public double EvenSpeed;

        public AfsResult() { }
        public List<Vec2> LoopUv = new List<Vec2>();
        public List<AfsCorner> Corners = new List<AfsCorner>();
        public List<string> Warnings = new List<string>();
        /// <summary>
        /// Summary line: grid size, refinements, domain, seed, even-curvature speed and time, then
        /// one entry per span. Free spans show only "free", G0 spans omit the angle, G2 spans add
        /// curvature, and any entry failing its Passes check against o ends in ✗. Constraint and
        /// seam-join sections follow only when present; e.g. a G1 span with GapMaxM 5e-7 m prints
        /// "gap 0.5 µm".
        /// </summary>
        public string Report(AfsOptions o) =>
            $"{NU} × {NV}{(Refinements > 0 ? $" ({Refinements} refinements)" : "")}, {Domain}{(Seeded ? $", follows {SeedName}" : "")}"
            + $"{(EvenSpeed > 0 ? $", even curvature (speed × {EvenSpeed:0.##})" : "")}, {Seconds:0.00} s, ripples {Ripples} — "
            + string.Join("; ", Quality.Select(q => q.Continuity == AfsContinuity.Free ? $"{q.Name} free"
                : $"{q.Name} {(q.Mirror ? "mirror" : q.Guide ? "guide " + q.Continuity : q.Continuity.ToString())}: gap {q.GapMaxM * 1e6:0.###} µm"
                  + (q.Continuity == AfsContinuity.G0 || q.Continuity == AfsContinuity.Free ? "" : $", angle {q.AngleMaxDeg:0.####}°")
                  + (q.Continuity == AfsContinuity.G2 ? $", curvature {q.CurvatureMaxPct:0.##} %" : "")
                  + (q.FoldedBack > 0 ? $", {q.FoldedBack} folded back" : "") + (q.Passes(o) ? "" : " ✗")))
            + (ConstraintQuality.Count == 0 ? "" : " | constraints: " + string.Join("; ", ConstraintQuality.Select(q =>
                $"{q.Name}: gap {q.GapMaxM * 1e6:0.###} µm" + (q.Outside > 0 ? $", {q.Outside} of {q.Points} point(s) outside the boundary (left out)" : "")
                + (q.Passes(o) ? "" : " ✗"))))
            + (JoinCount == 0 ? "" : $" | {JoinCount} seam join(s), within {JoinZoneM * 1000:0.#} mm of them: gap {JoinGapM * 1e6:0.###} µm, angle {JoinAngleDeg:0.####}°");
    }
}
