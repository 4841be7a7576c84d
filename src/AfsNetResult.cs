/*
 * Holds the design asked of a patch net and the outcome of laying one out, and turns that outcome
 * into a one-line report. AfsNetStyle carries the requested options and their defaults;
 * AfsNetResult collects the patches, control points, knots, per-span quality and continuity
 * measured inside the net.
 */
namespace AdvancedSurfaceTools
{
    using System.Collections.Generic;
    using System.Linq;
    using Clipper2Lib;

    /// <summary>The design asked of the net.
    /// </summary>
    public sealed class AfsNetStyle
    {
        /// <summary>Passes of trueing.</summary>
        public int TruePasses;
        public bool EqualAcross;
        public double GlueZone = 0.25;
        public double WeightC2 = 1e3;
        public bool StarGuide;
        public double StarGuideReach = 0.2;
        public double StarGuideWeight = 1e4;

        public string Name = "";
    }

    public sealed class AfsNetResult
    {
        public List<NurbsSurface> Patches = new List<NurbsSurface>();
        public List<double[,,]> ControlPoints = new List<double[,,]>();
        public double[] Knots;
        public List<AfsSpanQuality> Quality = new List<AfsSpanQuality>();
        public string FoldedWorst = "";
        public double SpeedBoost = 1;
        /// <summary>Continuity inside the net, measured across its joints.</summary>
        public double InnerAngleMaxDeg, InnerGapMaxM;
        public double InnerCurvatureMaxPct, InnerCurvatureMeanPct;
        public string InnerWorst = "";
        public string CurvatureWorst = "", AngleWorst = "";
        /// <summary>The worst angle and curvature next to corners whose faces disagree.</summary>
        public double ZoneAngleMaxDeg, ZoneCurvatureMaxPct;
        /// <summary>
        /// Null means laid out; any text is the reason it was not, and Report then shows only that.
        /// </summary>
        public string Refused;
        public int N;
        public double Seconds;
        public bool FollowedShape;
        public bool Flowed;
        public bool ShapeApplies;
        public int FoldedPieces;
        public bool Passed;

        public List<string> Notes = new List<string>();
        public string Layout = "";
        public string Way = "";

        /// <summary>
        /// Each span shows its gap in micrometres, so 2.5e-6 m reads 2.5 µm; an angle unless it is
        /// C0; curvature only for G2; any folded-back count; and ✗ where it fails the options.
        /// Corner-zone figures are added only when above zero.
        /// </summary>
        public string Report(AfsOptions o)
        {
            if (Refused != null) return "not laid out: " + Refused;
            return string.Format("{0}, {1} × {2} each, {3:0.00} s — ", Layout, N, N, Seconds) + string.Join("; ",
                Quality.Select(q => string.Format("{0} {1}: gap {2:0.###} µm", q.Name, q.Continuity, q.GapMaxM * 1e6)
                    + (q.Continuity != AfsContinuity.G0 ? string.Format(", angle {0:0.####}°", q.AngleMaxDeg) : "")
                    + (q.Continuity == AfsContinuity.G2 ? string.Format(", curvature {0:0.##} %", q.CurvatureMaxPct) : "")
                    + (q.FoldedBack > 0 ? string.Format(", {0} folded back", q.FoldedBack) : "")
                    + (q.Passes(o) ? "" : " ✗")))
                + string.Format(" | inside: {0:0.####}° across, gap {1:0.###} µm", InnerAngleMaxDeg, InnerGapMaxM * 1e6)
                + (ZoneAngleMaxDeg > 0 ? string.Format(" | corner zones up to {0:0.###}°", ZoneAngleMaxDeg) : "")
                + (ZoneCurvatureMaxPct > 0 ? string.Format(" | curvature next to corners whose faces' curvatures disagree up to {0:0.#} %", ZoneCurvatureMaxPct) : "");
        }
    }
}
