/* Approx: the static class GeoBuilder.Scopes.cs imports with `using static`; nothing in it is called unqualified there yet. */
namespace AdvancedSurfaceTools
{
    public static class Approx
    {
    }
}
