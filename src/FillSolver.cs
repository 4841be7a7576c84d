using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    public sealed class FillConstraintQuality
    {
        public string Name;
        public int Points;
        public int Outside;           // sampled points left outside the boundary
        public bool[] Inside;
        public double GapMaxM;
        public bool Shaped;

        /// <summary>
        /// Shaped constraints are held to the looser of the user gap target and
        /// FillSolver.ShapedGapTargetM; unshaped ones to GapTargetM alone.
        /// </summary>
        public bool Passes(FillOptions o) => GapMaxM <= Target(o, Shaped);
        public static double Target(FillOptions o, bool shaped) =>
            shaped ? Math.Max(o.GapTargetM, FillSolver.ShapedGapTargetM) : o.GapTargetM;
    }

    public sealed class FillOptions
    {
        public const int Degree = 5;
        public double SampleStepM;
        public double Fairness = 0.5;      // 0 loose, 1 stiff
        public double Fullness;            // -0.5 .. 0.5 default-surface correction
        public int Resolution;             // control points per direction; 0 = automatic
        public double GapTargetM = 1e-6;
        public double AngleTargetDeg = 0.05;
        public double CurvatureTargetPct = 2.0;
        public double MirrorTargetDeg = 0.05;   // on-axis collinearity, not the joint
        public double GuideTargetDeg = 0.5;     // guides
        public bool G2Newton = false;
        public bool PlaneOnly;
        public bool ShapeFirst;
        public bool FourSided;
        public int[] CornersAt;
        public bool EvenCurvature;
        public bool EvenForCaps;
        public bool SplitPatches = true;
        // Guides end on an arbitrary neighbouring tile, so their gap tolerance
        // is an engineering one. Span (Reference) gaps stay at GapTargetM.
        public double GuideGapTargetM = 1e-5;
        // A boundary turn above this counts as a corner.
        public double CornerDeg = 5.0;
        public double CompatibleDeg = 0.5;
        public double CornerZone = 0.03;    // from corners, m
        public double FourSidedCornerDeg = 30.0;
        public bool EvenAuto;               // choose the speed level automatically
        public double Margin = 0.05;
        public double EvenWeight = 0.003;
        public double EvenSpeedFixed;       // >0: force this level
        public bool Quick;
        public FillResult Hint;
        public FillLegs Legs;
        public string SeedName;
        public Func<Vec3, Vec3?> SeedAt;
        public double? SeedFadeShare;
        public double? SeedWeightOverride;
        public bool Flow;                   // the net's interior follows its sides (flow)
        public double FlatFloor = AfsSolver.FlatFloor;
        public bool NetHeavyCurvature;      // the net weighs curvature rows heavily
        public bool NetFallback = true;     // the net may stand in when the surface misses
        public bool LowerOnFaults = true;   // a body with faults in SOLIDWORKS' check is built again lower
        public bool AutoCrease = true;      // dips of the boundary become creases
        public bool TrimOneCurve;           // trim with one closed curve only
        public int NetN;                    // a remembered net size, 0 = none
        public double NetBoost = 1;
        public bool NetSkip;                // the net was remembered as missing: not tried again

        /// <summary>
        /// MemberwiseClone shares reference members (Hint, Legs, SeedAt, CornersAt) with the
        /// original; only the fields set here differ.
        /// </summary>
        public FillOptions With(bool fourSided)
        {
            var o = (FillOptions)MemberwiseClone();
            o.FourSided = fourSided;
            // Corner positions apply only to a four-sided fill, so they are dropped when that mode
            // is off.
            if (!fourSided) o.CornersAt = null;
            return o;
        }

        // A copy without the seed surface.
        public FillOptions Without()
        {
            // Only SeedAt is cleared; SeedName and the seed overrides are carried over unchanged.
            var o = (FillOptions)MemberwiseClone();
            o.SeedAt = null;
            return o;
        }

        // A plain shallow copy.
        public FillOptions Copy() => (FillOptions)MemberwiseClone();

        // A copy with even curvature switched off, caps included.
        public FillOptions Plate()
        {
            var o = (FillOptions)MemberwiseClone();
            o.EvenCurvature = false;
            o.EvenForCaps = false;
            return o;
        }
    }

    public sealed class FillSpanQuality
    {
        public string Name;
        public FillContinuity Continuity;
        public bool Mirror;      // scored on the axis (own boundary), not the joint
        public bool Guide;       // guide ends are landmarks, not contact lines
        public int Points;
        public double GapMaxM, GapMeanM, AngleMaxDeg, CurvatureMaxPct;
        public Vec3 WorstAt;
        public int FoldedBack;

        /// <summary>
        /// Guides use their own gap and angle targets, mirrors their own angle target; any
        /// folded-back sample fails the span whatever its gap.
        /// </summary>
        public bool Passes(FillOptions o) =>
            GapMaxM <= (Guide ? o.GuideGapTargetM : o.GapTargetM) && FoldedBack == 0 &&
            (Continuity == FillContinuity.G0 || Continuity == FillContinuity.Free ||
             AngleMaxDeg <= (Mirror ? o.MirrorTargetDeg : Guide ? o.GuideTargetDeg : o.AngleTargetDeg)) &&
            (Continuity != FillContinuity.G2 || CurvatureMaxPct <= o.CurvatureTargetPct);
    }

    // A junction in the assembled loop.
    public sealed class FillCorner
    {
        /// <summary>
        /// Zero-based; Describe shows it one-based.
        /// </summary>
        public int Span;                // junction after this span (the next one's start is equal)
        public Vec3 Point;
        public double TurnDeg;
        public double ReferenceDeg;     // angle between the two references' chosen faces
        public double ZoneM;            // length the relaxation is spread over
        internal double CurvatureScale; // the two spans' chord scales, for 1/mm
        public bool Incompatible;       // references wrong way round: G1 relaxed
        public bool Tip;                // a sharp tip
        public double CurvatureConflictPct; // curvatures of the two references, relative
        public bool G2Blended;          // no surface met at G2: tangents exact, G1 relaxed
        public double ZoneG2M;
        public double ZoneAngleDeg, ZoneCurvaturePct; // relaxation caused at the junction
        public bool FreeEnd;            // an end at a free side: G2 best effort
        public bool Twist;              // the two references' normals twist apart at the joint
        public int Run;
        public bool AtRunStart;
        // The edge's curvature jumps at the join; curvature is best effort
        // across a short measured band.
        public bool CurvatureJump;
        public double JumpPerM;
        public double ZoneGapM;
        public bool G2Held;

        /// <summary>
        /// One-line summary for lists; coordinates are stored in metres and shown rounded to whole
        /// millimetres.
        /// </summary>
        public string Brief()
        {
            var at = $"({Point.X * 1000:0}, {Point.Y * 1000:0}, {Point.Z * 1000:0})";
            // A free-side end takes precedence and hides every other flag.
            if (FreeEnd) return $"Edge end at a free side {at}: G2 best effort over {ZoneM * 1000:0.#} mm";
            // A curvature jump is reported alone, ahead of incompatibility, blending and tip.
            if (CurvatureJump)
                return $"Join {at}: the edge's curvature jumps, best effort over {ZoneM * 1000:0.#} mm (up to {ZoneAngleDeg:0.##}°, {ZoneGapM * 1e6:0.#} µm)";
            var parts = new List<string>();
            if (Incompatible) parts.Add($"faces {ReferenceDeg:0.#}° apart, G1 relaxed over {ZoneM * 1000:0.#} mm");
            // A G2 blend replaces the plain best-effort note, so at most one G2 phrase appears.
            if (G2Blended) parts.Add($"curvatures {CurvatureConflictPct:0} % apart, G2 blended over {ZoneG2M * 1000:0.#} mm");
            else if (ZoneCurvaturePct > 0) parts.Add($"G2 best effort over {ZoneM * 1000:0.#} mm");
            if (Tip) parts.Add("a tip");
            // With nothing relaxed, only the turn angle is shown.
            return $"Corner {at}: " + (parts.Count > 0 ? string.Join(", ", parts) : $"turn {TurnDeg:0}°");
        }

        /// <summary>
        /// Full sentence for reports, with millimetre coordinates to two decimals; the curvature
        /// jump wins over a free end here, the opposite of Brief.
        /// </summary>
        public string Describe()
        {
            if (CurvatureJump)
                return $"join after span {Span + 1} at ({Point.X * 1000:0.##}, {Point.Y * 1000:0.##}, {Point.Z * 1000:0.##}) mm: the edge's curvature jumps by {JumpPerM / 1000:0.###} 1/mm across the face — " +
                    $"no smooth surface meets the edge there exactly: best effort over {ZoneM * 1000:0.##} mm (gap up to {ZoneGapM * 1e6:0.###} µm, angle up to {ZoneAngleDeg:0.###}°" +
                    (ZoneCurvaturePct > 0 ? $", curvature up to {ZoneCurvaturePct:0.#} %)" : ")");
            if (FreeEnd)
                return $"{(AtRunStart ? "start" : "end")} of span {Run + 1} at a free side ({Point.X * 1000:0.##}, {Point.Y * 1000:0.##}, {Point.Z * 1000:0.##}) mm: " +
                    $"G2 best effort over {ZoneM * 1000:0.##} mm (angle up to {ZoneAngleDeg:0.###}°, curvature up to {ZoneCurvaturePct:0.#} %)";
            return $"corner after span {Span + 1} at ({Point.X * 1000:0.##}, {Point.Y * 1000:0.##}, {Point.Z * 1000:0.##}) mm: turn {TurnDeg:0.#}°" +
                (Incompatible ? $", references {ReferenceDeg:0.##}° apart — G1 relaxed over {ZoneM * 1000:0.##} mm (angle up to {ZoneAngleDeg:0.###}°)" : "") +
                (G2Blended ? $", curvatures of the references {CurvatureConflictPct:0.#} % apart — G2 blended over {ZoneG2M * 1000:0.##} mm (curvature up to {ZoneCurvaturePct:0.#} %)" :
                    ZoneCurvaturePct > 0 ? $", G2 best effort over {ZoneM * 1000:0.##} mm (curvature up to {ZoneCurvaturePct:0.#} %)" : "") +
                (Tip ? ", a sharp tip" : "");
        }
    }

    public sealed class FillResult
    {
        public NurbsSurface Surface;
        /// <summary>
        /// Indexed control point, then axis 0..2.
        /// </summary>
        public double[, ,] ControlPoints;  // [i,j,axis]
        public double[] KnotsU, KnotsV;
        public int NU, NV;
        /// <summary>
        /// The larger of the two control-point counts, so a 12 × 8 net reports 12.
        /// </summary>
        public int Resolution => Math.Max(NU, NV);
        public int G2Iterations, Refinements;
        public List<Vec2> FailUv = new List<Vec2>();
        public List<double> FailMiss = new List<double>();
        internal object Layout;
        public bool Warm, Untrimmed, Periodic;
        public string Domain = "";
        public bool Seeded;
        public string SeedName = "the surrounding surface";
        public List<Vec2> LoopUv = new List<Vec2>();
        public List<FillSpanQuality> Quality = new List<FillSpanQuality>();
        public List<FillConstraintQuality> ConstraintQuality = new List<FillConstraintQuality>();
        public List<List<Vec3>> ConstraintTargets = new List<List<Vec3>>();
        // Per-span scopes of the last solve.
        public bool[][] ZoneG1, ZoneG2, ZoneFreeEnd, ZoneJoin;
        // Junctions of the loop, with the relaxations each one needed.
        public List<FillCorner> Corners = new List<FillCorner>();
        public int JoinCount;
        public double JoinGapM, JoinAngleDeg, JoinZoneM;
        public List<string> Warnings = new List<string>();
        public bool G2RanAway;
        internal object ShapeMesh;
        public double Seconds;
        /// <summary>
        /// 0 doubles as "not checked", so a perfect field and an unchecked one read the same.
        /// </summary>
        public double FieldMissM;         // worst suggested→exit miss; 0 when the field was not checked
        public bool FieldFollowed;
        public bool Passed;
        public int Ripples;
        public double EvenSpeed;         // even curvature speed level, 0 = off

        /// <summary>
        /// One line per result: net size, domain, seeding and even curvature, then each span's gap
        /// in µm, angle unless free, curvature only for G2, with ✗ on spans that fail the given
        /// options.
        /// </summary>
        public string Report(FillOptions o) =>
            $"{NU} × {NV}{(Refinements > 0 ? $" ({Refinements} refinements)" : "")}, {Domain}" +
            $"{(Seeded ? ", follows " + SeedName : "")}" +
            $"{(EvenSpeed > 0 ? $", even curvature (speed × {EvenSpeed:0.##})" : "")}" +
            $", {Seconds:0.00} s, ripples {Ripples}" + $" — {string.Join("; ", Quality.Select(q => q.Continuity == FillContinuity.Free ? q.Name + " free" +
                $": gap {q.GapMaxM * 1e6:0.###} µm" + (q.FoldedBack > 0 ? $", {q.FoldedBack} folded back" : "") + (q.Passes(o) ? "" : " ✗") :
                $"{q.Name} {(q.Mirror ? "mirror" : q.Guide ? "guide " + q.Continuity : q.Continuity.ToString())}: " +
                $"gap {q.GapMaxM * 1e6:0.###} µm" +
                (q.Continuity != FillContinuity.Free ? $", angle {q.AngleMaxDeg:0.####}°" : "") +
                (q.Continuity == FillContinuity.G2 ? $", curvature {q.CurvatureMaxPct:0.##} %" : "") +
                (q.FoldedBack > 0 ? $", {q.FoldedBack} folded back" : "") +
                (q.Passes(o) ? "" : " ✗")))}" +
            (ConstraintQuality.Count == 0 ? "" : $" | constraints: {string.Join("; ", ConstraintQuality.Select(q =>
                $"{q.Name}: gap {q.GapMaxM * 1e6:0.###} µm" +
                (q.Outside > 0 ? $", {q.Outside} of {q.Points} point(s) outside the boundary (left out)" : "") +
                (q.Passes(o) ? "" : " ✗")))}") +
            (JoinCount == 0 ? "" : $" | {JoinCount} seam join(s), within {JoinZoneM * 1000:0.#} mm of them: gap {JoinGapM * 1e6:0.###} µm, angle {JoinAngleDeg:0.####}°");
    }
}
