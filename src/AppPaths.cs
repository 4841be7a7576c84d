/*
 * Resolves the folders the add-in uses. Local is rebuilt from the environment on every call and is
 * not created here. FeatureIcons picks, once per process, between a machine-wide and a per-user
 * icon folder by probing a write. Roaming returns a per-user subfolder and, on first use, copies
 * files over from the old name.
 */
using System;
using System.IO;

namespace AdvancedSurfaceTools
{
    /// <summary>Where the add-in keeps its own files.</summary>
    /// <remarks>
    /// The folders the add-in writes live in <c>%LOCALAPPDATA%\AdvancedSurfaceTools</c>, with one
    /// exception: the feature icons, which <see cref="FeatureIcons"/> explains. Roaming data lives in
    /// <c>%APPDATA%\AdvancedSurfaceTools</c> and is copied over once from the old
    /// <c>%APPDATA%\SwPatternMapper</c> folders.
    /// </remarks>
    public static class AppPaths
    {
        public const string Name = "AdvancedSurfaceTools";
        const string OldName = "SwPatternMapper";

        /// <summary>%LOCALAPPDATA%\AdvancedSurfaceTools</summary>
        public static string Local
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);

        /// <summary>
        /// Null until the first FeatureIcons get and never reset, so a folder that becomes writable
        /// later in the process is not picked up.
        /// </summary>
        static string _featureIcons;

        /// <summary>Where the Feature Manager's icon lookup looks for its pictures.</summary>
        /// <remarks>
        /// The pictures are named <c>feature&lt;ID&gt;_regular.bmp</c> and live in
        /// <c>%ProgramData%\AdvancedSurfaceTools\Icons</c> when that folder can be written to.
        /// If it cannot, the folder is still used when it already holds such pictures; otherwise
        /// the add-in falls back to <c>%LOCALAPPDATA%\AdvancedSurfaceTools\Icons</c>.
        /// The result is cached after the first call.
        /// </remarks>
        public static string FeatureIcons
        {
            get
            {
                if (_featureIcons != null) return _featureIcons;
                string folder = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData), Name, "Icons");
                try
                {
                    // Probe that the folder is writable.
                    Directory.CreateDirectory(folder);
                    // A GUID in "N" form gives a unique name, so the probe cannot clash with an
                    // icon or with another probe.
                    string probe = Path.Combine(folder, "write-" + Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllBytes(probe, new byte[0]);
                    File.Delete(probe);
                    return _featureIcons = folder;
                }
                catch (Exception) // denied - or running without the installer, where it was never made
                {
                    // A folder that exists but refuses writes is still used for reading, as long
                    // as it holds at least one matching icon.
                    if (Directory.Exists(folder) &&
                        Directory.GetFiles(folder, "feature*_regular.bmp").Length > 0)
                        return _featureIcons = folder;
                    string local = Path.Combine(Local, "Icons");
                    // A failure here is not caught and reaches the caller.
                    Directory.CreateDirectory(local);
                    return _featureIcons = local;
                }
            }
        }

        /// <summary>%APPDATA%\AdvancedSurfaceTools\<paramref name="sub"/> - the roaming folders.</summary>
        public static string Roaming(string sub)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string folder = Path.Combine(appData, Name, sub);
            string oldFolder = Path.Combine(appData, OldName, sub);
            // One-time migration from the old name: when the new folder doesn't exist yet, the
            // files of the old one are copied over. The old folder is never deleted.
            try
            {
                // Migration runs only while the new folder is missing. A copy that fails partway
                // removes the folder again, so a later call starts the migration afresh.
                if (!Directory.Exists(folder) && Directory.Exists(oldFolder))
                {
                    Directory.CreateDirectory(folder);
                    // Only top-level files are copied, not subfolders. The folder was just
                    // created, so there is nothing to overwrite.
                    try
                    {
                        foreach (var file in Directory.GetFiles(oldFolder))
                            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                    }
                    catch (Exception)
                    {
                        Directory.Delete(folder, true);
                        throw;
                    }
                }
            }
            catch (IOException) { } // migration is best effort
            catch (UnauthorizedAccessException) { }
            // When there is no old folder, this folder is not created here.
            return folder;
        }
    }
}
