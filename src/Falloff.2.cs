/*
 * Clamps a weight to 0..1 and reshapes it by the chosen curve; every curve maps 0 to 0 and 1 to 1.
 */
using System;

namespace AdvancedSurfaceTools
{
    /// <summary>Remaps a 0..1 weight through a falloff curve.</summary>
    public static class Falloff
    {
        public static double Apply(FalloffCurve curve, double w)
        {
            w = Math.Max(0.0, Math.Min(1.0, w));
            switch (curve)
            {
                // For example 0.25 gives 0.15625, while 0.5 stays 0.5.
                case FalloffCurve.Smooth: return w * w * (3.0 - 2.0 * w);
                case FalloffCurve.EaseIn: return w * w;
                case FalloffCurve.EaseOut: return 1.0 - (1.0 - w) * (1.0 - w);
                case FalloffCurve.Area: return Math.Sqrt(w);
                default: return w;
            }
        }
    }
}
