/*
 * Maps a 0..1 weight through a chosen easing curve, clamping first so every curve stays in 0..1. A
 * weight of 0.5 gives 0.5 (Smooth), 0.25 (EaseIn), 0.75 (EaseOut) and about 0.707 (Area).
 */
namespace AdvancedSurfaceTools
{
    public static class Falloff
    {
        public static double Apply(FalloffCurve curve, double w)
        {
            w = w < 0 ? 0 : (w > 1 ? 1 : w);
            switch (curve)
            {
                case FalloffCurve.Smooth: return w * w * (3 - 2 * w);   // smoothstep (S-curve)
                case FalloffCurve.EaseIn: return w * w;                  // slow start
                case FalloffCurve.EaseOut: return 1 - (1 - w) * (1 - w); // slow finish
                case FalloffCurve.Area: return System.Math.Sqrt(w);      // tone-match: area fraction
                default: return w;                                       // Linear
            }
        }
    }
}
