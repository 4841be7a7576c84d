using System;
using System.Reflection;

namespace AdvancedSurfaceTools
{
    public static class AppInfo
    {
        /// <summary>The name the add-in carries on every dialog box.</summary>
        public const string Product = "VelleRel Suite";

        /// <summary>Taken from the assembly itself, so the dialogs and the build cannot disagree.</summary>
        public static readonly string Version = VersionOf(typeof(AppInfo).Assembly);

        private static string VersionOf(Assembly a)
        {
            Version v = a.GetName().Version;
            // Only three parts, so two builds differing only in revision show the same title.
            return v == null ? "?" : string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
        }

        /// <summary>A dialog's title: the tool, the product, the version.</summary>
        public static string Title(string tool)
        {
            return tool + " — " + Product + " " + Version;
        }
    }
}
