/*
 * Holds the limits and per-join measurements used when classifying how two surfaces meet, and
 * turns a classified result into a one-line summary. JoinResult.Describe picks its wording from
 * Class alone and fills in the stored measurements.
 */
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // Tolerances and results for classifying the join between two surfaces.

    public sealed class JoinTolerances
    {
        public double GapM = 0.000001;             // metres
        public double AngleDeg = 0.05;             // degrees
        public double CurvatureShare = 0.02;

        public double SharpDeg = 5.0;              // degrees
        public double FlatPerM = 0.05;             // 1/m
    }

    public sealed class JoinResult
    {
        public int Samples;
        public double MaxGap;
        public double MaxAngleDeg;
        public double MeanAngleDeg;
        public double MaxJump;
        public double MaxShare;
        public double MeanShare;
        public JoinClass Class = JoinClass.Unmeasured;
        public int Worst = -1;

        /// <summary>
        /// Gaps are stored in metres and printed in millimetres, and shares are stored as fractions
        /// and printed as percentages. MaxGap 0.0000123 prints as "gap 0.0123 mm", and MaxShare
        /// 0.015 prints as 1.5 %. Unmeasured and any other class print "not measured".
        /// </summary>
        public string Describe()
        {
            switch (Class)
            {
                case JoinClass.Gap:
                    return string.Format("gap {0:0.#####} mm", MaxGap * 1000.0);
                case JoinClass.Sharp:
                    return string.Format("sharp, {0:0.#}°", MaxAngleDeg);
                case JoinClass.G0:
                    return string.Format("G0, kink {0:0.###}°", MaxAngleDeg);
                case JoinClass.G1:
                    return string.Format("G1, curvature jump {0:0.###} 1/m ({1:0.#} %), angle {2:0.####}°", MaxJump, 100.0 * MaxShare, MaxAngleDeg);
                case JoinClass.G2:
                    return string.Format("G2, curvature within {0:0.##} %, angle {1:0.####}°", 100.0 * MaxShare, MaxAngleDeg);
                default:
                    return "not measured";
            }
        }
    }
}
