/*
 * Holds a guide's legs profile and the share used, and gives the order a side passes to its guide
 * end: 2 for G2, otherwise 1.
 */
namespace AdvancedSurfaceTools
{
    /// <summary>
    /// How a guide's legs are shaped: the profile of the section across the gap and
    /// how much of it is used, in percent.
    /// </summary>
    public sealed class AfsLegs
    {
        public LegProfile Profile;
        /// <summary>
        /// Defaults to the whole section.
        /// </summary>
        public double Percent = 100.0;
    }
    
    /// <summary>The free edge of the gap, between the held sides.</summary>
    public static class AfsFreeEdge
    {
        /// <summary>Whether legs carry the curvature shape.</summary>
        public const bool CurvatureLegs = true;

        /// <summary>The order a side asks of a guide at its end: 2 where the side holds
        /// curvature (G2), otherwise 1.</summary>
        public static int OrderOf(AfsSpan s) => s.Applied == AfsContinuity.G2 ? 2 : 1;
    }
}
