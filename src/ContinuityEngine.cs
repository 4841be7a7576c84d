/*
 * Holds the user-set tolerances of the continuity check, shown with category, name and help text
 * in a property editor, and the records one check fills: one entry per join and the totals of the
 * whole run. ContinuitySettings turns its millimetre and percent entries into a JoinTolerances in
 * metres and fractions, with the flatness limit supplied by the caller. ContinuityJoin ties an
 * edge to its two faces, or to another body's edge, and keeps its sample points and result.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Security.Cryptography;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// All settings of the <c>Continuity</c> command.
    /// </summary>
    public class ContinuitySettings
    {
        /// <summary>
        /// The leading digit fixes the order in which the categories appear when they are sorted by
        /// name, so tolerances come first and quality last.
        /// </summary>
        public const string TolCat = "1 Tolerances";
        public const string EdgesCat = "2 Edges";
        public const string QualityCat = "9 Quality";

        [System.ComponentModel.Category(TolCat), System.ComponentModel.DisplayName("Gap (mm)"), MinValue(0),
         System.ComponentModel.Description("Faces further apart than this along their edge do not touch: " +
            "a gap. SOLIDWORKS' own Check reports the largest edge gap of a body.")]
        public double GapMm { get; set; } = 0.001;

        [System.ComponentModel.Category(TolCat), System.ComponentModel.DisplayName("Angle (\u00B0)"), MinValue(0),
         System.ComponentModel.Description("Faces meeting at more than this are not tangent (G0, a kink); up " +
            "to it they count as tangent (G1). SOLIDWORKS' Deviation Analysis measures the same angle.")]
        public double AngleDeg { get; set; } = 0.05;

        [System.ComponentModel.Category(TolCat), System.ComponentModel.DisplayName("Curvature (%)"), MinValue(0),
         System.ComponentModel.Description("A tangent join whose curvature across the edge jumps by more " +
            "than this share of the larger side's is G1; up to it, G2 (curvature continuous). Faces flatter " +
            "than ten times the part's size count as flat.")]
        public double CurvaturePct { get; set; } = 2;

        [System.ComponentModel.Category(TolCat), System.ComponentModel.DisplayName("Sharp above (\u00B0)"), MinValue(0),
         System.ComponentModel.Description("Joins meeting at more than this are deliberate edges (sharp), " +
            "not kinks; below it a kink is shown in red.")]
        public double SharpDeg { get; set; } = 5;

        [System.ComponentModel.Category(EdgesCat), System.ComponentModel.DisplayName("Show sharp edges"),
         System.ComponentModel.Description("Also draw the sharp edges (grey). Off: only joins meant to be " +
            "smooth are drawn.")]
        public bool ShowSharp { get; set; }

        [System.ComponentModel.Category(EdgesCat), System.ComponentModel.DisplayName("Open edges against other bodies"),
         System.ComponentModel.Description("An open edge of a surface body touching an open edge of another " +
            "body (surfaces not knit yet) is checked against it.")]
        public bool PairOpenEdges { get; set; } = true;

        [System.ComponentModel.Category(QualityCat), System.ComponentModel.DisplayName("Samples per edge"),
         MinValue(3), System.ComponentModel.Description("Points measured along every edge: more find a local " +
            "fault on a long edge, but take longer.")]
        public int Samples { get; set; } = 25;

        /// <summary>
        /// The caller supplies flatPerM because it depends on the part's size, not on a setting.
        /// Worked example: the defaults give GapM = 0.001 × 0.001 = 1e-6 m and CurvatureShare = 2 /
        /// 100 = 0.02, while both angles pass through unchanged in degrees.
        /// </summary>
        internal JoinTolerances Tolerances(double flatPerM)
        {
            return new JoinTolerances {
                GapM = GapMm * 0.001, AngleDeg = AngleDeg, CurvatureShare = CurvaturePct / 100,
                SharpDeg = SharpDeg, FlatPerM = flatPerM };
        }

        internal ContinuitySettings Clone()
        {
            // Every property is a double, int or bool, so this shallow copy is fully independent
            // of the original and changing the copy leaves it untouched.
            return (ContinuitySettings)MemberwiseClone();
        }
    }

    internal sealed class ContinuityJoin
    {
        public Edge Edge;
        public Edge Partner;                 // the other body's edge when Separate
        public Face2 FaceA, FaceB;
        public List<Vec3> Points;
        public List<JoinSample> Samples = new List<JoinSample>();
        public JoinResult Result = new JoinResult();
        public double LengthM;
        public string Note;
        /// <summary>
        /// A join with a partner compares two open edges of different bodies rather than one edge
        /// shared by FaceA and FaceB.
        /// </summary>
        public bool Separate { get { return Partner != null; } }
    }

    /// <summary>
    /// Holds the joins found in one check, together with its edge tallies, a cancel flag, the
    /// elapsed seconds and the flatness limit it used.
    /// </summary>
    internal sealed class ContinuityRun
    {
        public List<ContinuityJoin> Joins = new List<ContinuityJoin>();
        public int Edges;
        public int OpenAlone;
        public int Seams;
        public int Unreadable;
        public bool Cancelled;
        public double Seconds;
        public double FlatPerM;
    }
}
