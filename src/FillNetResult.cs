/*
 * Holds everything a network fill produces: the patches, their control points and knots, per-side
 * and interior quality figures, and notes. Report turns these into a single status line for the
 * given options.
 */
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public sealed class FillNetResult
    {
        public List<NurbsSurface> Patches = new List<NurbsSurface>();
        public List<double[,,]> ControlPoints = new List<double[,,]>();
        public double[] Knots;
        public List<FillSpanQuality> Quality = new List<FillSpanQuality>();
        public double InnerAngleMaxDeg, InnerGapMaxM;
        public int FoldedPieces;
        public string FoldedWorst = "";
        public double SpeedBoost = 1;
        public bool ShapeApplies, FollowedShape, Flowed;
        public double InnerCurvatureMaxPct, InnerCurvatureMeanPct;
        public double ZoneAngleMaxDeg, ZoneCurvatureMaxPct;
        public string InnerWorst = "", CurvatureWorst = "", AngleWorst = "";
        public List<string> Notes = new List<string>();
        public string Layout = "";
        /// <summary>
        /// When set, Report returns only this reason and ignores every other field.
        /// </summary>
        public string Refused;
        public int N;
        public double Seconds;
        public bool Passed;

        /// <summary>
        /// Gaps print in micrometres, so 2.5e-6 m shows as 2.5 µm. The angle appears for any
        /// continuity other than the enum's zero value, and curvature appears only for G2. A ✗
        /// marks a side that fails Passes under o, and zone figures appear only when above zero.
        /// </summary>
        public string Report(FillOptions o) =>
            Refused != null ? "not laid out: " + Refused
            : $"{Layout}, {N} × {N} each, {Seconds:0.00} s — "
              + string.Join("; ", Quality.Select(q => $"{q.Name} {q.Continuity}: gap {q.GapMaxM * 1e6:0.###} µm"
                + (q.Continuity != 0 ? $", angle {q.AngleMaxDeg:0.####}°" : "")
                + (q.Continuity == FillContinuity.G2 ? $", curvature {q.CurvatureMaxPct:0.##} %" : "")
                + (q.FoldedBack > 0 ? $", {q.FoldedBack} folded back" : "")
                + (q.Passes(o) ? "" : " ✗"))) + $" | inside: {InnerAngleMaxDeg:0.####}° across, gap {InnerGapMaxM * 1e6:0.###} µm"
                + (ZoneAngleMaxDeg > 0 ? $" | corner zones up to {ZoneAngleMaxDeg:0.###}°" : "")
                + (ZoneCurvatureMaxPct > 0 ? $" | curvature next to corners whose faces' curvatures disagree up to {ZoneCurvatureMaxPct:0.#} %" : "");
    }
}
