/*
 * Declares a mutable settings holder pairing a leg profile with a percentage.
 */
namespace AdvancedSurfaceTools
{
    public sealed class FillLegs { public LegProfile Profile; public double Percent = 100; }
}
