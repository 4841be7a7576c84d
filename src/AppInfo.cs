/*
 * Builds tool titles from a fixed product name and the assembly's version, which is read once when
 * the class is first used.
 */
using System.Reflection;

namespace AdvancedSurfaceTools
{
    /// <summary>The suite's name and version, which is the assembly's — kept in one place for
    /// every tool's title.</summary>
    public static class AppInfo
    {
        public const string Product = "SWPlugins Suite";

        public static readonly string Version = VersionOf(typeof(AppInfo).Assembly);

        /// <summary>Major.minor.patch — no build revision.</summary>
        private static string VersionOf(Assembly a)
        {
            var v = a.GetName().Version;
            // A missing version shows as "?"; otherwise the fourth part, the revision, is dropped.
            return v == null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        /// <summary>Title for the classic PropertyManager pages.</summary>
        public static string Title(string tool) => tool + " — " + Product + " " + Version;
    }
}
