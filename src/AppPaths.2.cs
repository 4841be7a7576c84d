using System;
using System.IO;

namespace AdvancedSurfaceTools
{
    public static class AppPaths
    {
        public const string Name = "AdvancedSurfaceTools";
        private const string OldName = "SwPatternMapper";

        private static string _featureIcons;

        /// <summary>
        /// Rebuilt on every read from the current user's LocalAppData; the folder itself is not
        /// created here.
        /// </summary>
        public static string Local
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);
            }
        }

        /// <summary>
        /// Where the feature icons live. Machine-wide - ProgramData - when it is writable, or when
        /// it is read-only but already holds the icons; per-user LocalAppData otherwise.
        /// </summary>
        public static string FeatureIcons
        {
            get
            {
                // Resolved once per process; a later change of permissions or of the icons is not
                // seen until restart.
                if (_featureIcons != null) return _featureIcons;
                var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Name, "Icons");
                try
                {
                    Directory.CreateDirectory(common);
                    // CreateDirectory on an existing folder succeeds without touching its ACL, so probe the write.
                    string probe = Path.Combine(common, "write-" + Guid.NewGuid().ToString("N") + ".tmp");
                    // A zero-byte file with a fresh GUID name, so concurrent probes cannot collide
                    // and no earlier file is overwritten.
                    File.WriteAllBytes(probe, new byte[0]);
                    File.Delete(probe);
                    return _featureIcons = common;
                }
                catch (Exception)
                {
                    // Any failure, including a denied probe, lands here; the icon filter only
                    // decides whether ProgramData is still usable read-only.
                    if (Directory.Exists(common) && Directory.GetFiles(common, "feature*_regular.bmp").Length > 0)
                        return _featureIcons = common;   // read-only ProgramData the installer filled
                    string local = Path.Combine(Local, "Icons");
                    // Can throw, and then the property throws and nothing is cached.
                    Directory.CreateDirectory(local);
                    _featureIcons = local;
                    return local;
                }
            }
        }

        /// <summary>
        /// %APPDATA%\AdvancedSurfaceTools\&lt;sub&gt;, copying the files of the old
        /// SwPatternMapper folder into it on first use. Copies rather than renames, and the
        /// old folder is left in place.
        /// </summary>
        public static string Roaming(string sub)
        {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dst = Path.Combine(roaming, Name, sub);
            string old = Path.Combine(roaming, OldName, sub);
            try
            {
                // Migration runs only while the new folder is absent, so once it exists the old
                // folder is never read again, even if it later gains files.
                if (!Directory.Exists(dst) && Directory.Exists(old))
                {
                    Directory.CreateDirectory(dst);
                    // Only top-level files are copied; subfolders of the old folder are skipped.
                    try
                    {
                        foreach (string f in Directory.GetFiles(old))
                            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
                    }
                    catch (Exception)
                    {
                        // Remove the partial copy so the migration runs again on a later call.
                        Directory.Delete(dst, true);
                        throw;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Returned even when the copy failed partway or the folder was never created; callers
            // must create it themselves.
            return dst;
        }
    }
}
