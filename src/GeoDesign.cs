/* GeoDesign: the static class GeoBuilder.LatticeSheets.cs imports with `using static`; nothing in it is called unqualified there yet. */
namespace AdvancedSurfaceTools
{
    public static class GeoDesign
    {
    }
}
