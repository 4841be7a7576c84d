namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
    }
}
