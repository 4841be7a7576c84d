using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    // A fixed spline the solver must pass THROUGH, with free tangents.
    public sealed class FillConstraint
    {
        public string Name = "";
        public List<Vec3> Points = new List<Vec3>();
        public double Strength = 1.0;
        public double HeightM;
        public double Taper;
        public double Reach;
        public FillProfile Profile;
        // Keeps a constraint marked as shaped even when its shaping values
        // are at their defaults.
        internal bool WasShaped;
        /// <summary>
        /// Any non-default shaping value marks the constraint as shaped, which loosens its gap
        /// target in FillConstraintQuality.
        /// </summary>
        public bool Shaped => Strength < 1 || HeightM != 0 || Taper > 0 || Reach > 0 || WasShaped;
    }

    public static class FillProfiles
    {
        // Crease, Seam and SeamG2 split the surface. Across a crease the
        // surfaces meet at G0, across a seam at G1, across SeamG2 at G2.
        public static bool Splits(this FillProfile p) =>
            p == FillProfile.Crease || p == FillProfile.Seam || p == FillProfile.SeamG2;
        /// <summary>
        /// Profiles that do not split the surface also report G0 here.
        /// </summary>
        public static FillContinuity Across(this FillProfile p) =>
            p == FillProfile.SeamG2 ? FillContinuity.G2 :
            p == FillProfile.Seam ? FillContinuity.G1 : FillContinuity.G0;
    }
}
