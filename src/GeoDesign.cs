/* GeoDesign: the static class GeoBuilder.5.cs imports with `using static`; nothing in it is called unqualified there yet. */
namespace AdvancedSurfaceTools
{
    public static class GeoDesign
    {
    }
}
