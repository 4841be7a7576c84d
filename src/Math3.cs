/* Math3: the static class Generator.FollowingRelief.cs imports with `using static`; nothing in it is called unqualified there yet. */
namespace AdvancedSurfaceTools
{
    public static class Math3
    {
    }
}
