namespace AdvancedSurfaceTools
{
    public static partial class AfsSolver
    {
    }
}
