/*
 * Builds the menu items that save and load a tool's settings as text files and that list the
 * user's saved presets. Each method takes a Kind, which supplies the dialog filter and the preset
 * folder. The settings text comes from a currentXml function and goes out through the open or
 * applyPreset callback without being read here. Every click handler runs inside Try.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>Opening and saving the settings as files (.swgeo / .swdisplace), so a whole setup can
    /// be reused: another face, another part. Also keeps the user's own presets.</summary>
    internal static class SettingsFiles
    {
        public sealed class Kind
        {
            public string Tool, Extension, What;

            /// <summary>
            /// The open/save dialog filter: for Geo it reads "Geometric Surface settings
            /// (*.swgeo)|*.swgeo", with the label before the bar and the file pattern after it.
            /// </summary>
            public string Filter => What + " (*" + Extension + ")|*" + Extension;
            /// <summary>
            /// Computed again on every read, as the Presets subfolder named after Tool under the
            /// path AppPaths.Roaming returns; nothing here makes sure it exists.
            /// </summary>
            public string Folder => AppPaths.Roaming(Path.Combine("Presets", Tool));
        }

        public static readonly Kind Geo = new Kind
        {
            Tool = "Geometric Surface",
            Extension = ".swgeo",
            What = "Geometric Surface settings",
        };

        public static readonly Kind Displace = new Kind
        {
            Tool = "Surface Displace",
            Extension = ".swdisplace",
            What = "Surface Displace settings",
        };

        /// <summary>
        /// Lists the saved presets as a display name (the file name without its extension) and a
        /// full path, sorted by path, ignoring case in the current culture.
        /// </summary>
        public static List<(string Name, string Path)> Own(Kind k)
        {
            try
            {
                if (!Directory.Exists(k.Folder))
                    return new List<(string, string)>();
                return Directory.GetFiles(k.Folder, "*" + k.Extension)
                    .OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase)
                    .Select(p => (Path.GetFileNameWithoutExtension(p), p)).ToList();
            }
            catch (Exception ex)
            {
                // Any failure to read the folder is logged and treated like an empty folder, so
                // the menu still builds.
                Log.Warn("Presets", "the preset folder could not be read", ex);
                return new List<(string, string)>();
            }
        }

        /// <summary>Adds to the preset submenu: a separator, the user's own presets, then
        /// "save current as preset…" and the folder shortcut.</summary>
        public static void AddOwn(ToolStripDropDownItem menu, Kind k, Func<string> currentXml,
                                  Action<string, string> applyPreset, Action<string> status)
        {
            // The folder is read only once, when the menu is built; a preset saved later shows
            // only after AddOwn runs again.
            var own = Own(k);
            menu.DropDownItems.Add(new ToolStripSeparator());
            foreach (var (name, path) in own)
                menu.DropDownItems.Add(name, null, (_, __) => Try(() =>
                {
                    // The file is read when the item is clicked, so a preset deleted after the
                    // menu was built raises an exception, which Try shows on the status line.
                    applyPreset(File.ReadAllText(path), name);
                    status?.Invoke("Preset: " + name);
                }, status));
            menu.DropDownItems.Add("Save current as preset…", null, (_, __) => Try(() =>
            {
                // Created first so the save dialog can start inside it; CreateDirectory does
                // nothing if the folder already exists.
                Directory.CreateDirectory(k.Folder);
                var saved = Save(k, currentXml(), k.Folder, name: "My preset");
                if (saved != null)
                    status?.Invoke("Saved as preset '" + Path.GetFileNameWithoutExtension(saved) + "'");
            }, status));
            menu.DropDownItems.Add("Open preset folder", null, (_, __) => Try(() =>
            {
                Directory.CreateDirectory(k.Folder);
                System.Diagnostics.Process.Start(k.Folder);
            }, status));
        }

        /// <summary>The File▸ dropdown: Open… (load a settings file into this panel) and
        /// Save as… (export the current settings to a file). Presets stay in the Preset menu.</summary>
        public static ToolStripDropDownButton FileMenu(Kind k, Func<string> currentXml,
                                                       Action<string> open, Action<string> status)
        {
            var b = new ToolStripDropDownButton("File");
            b.ToolTipText = "Open / save " + k.What.ToLowerInvariant() + " (" + k.Extension
                + "): the whole setup, to reuse on other faces or parts";
            b.DropDownItems.Add("Open settings…", null, (_, __) => Try(() =>
            {
                using (var d = new OpenFileDialog { Filter = k.Filter })
                    if (d.ShowDialog() == DialogResult.OK)
                    {
                        open(File.ReadAllText(d.FileName));
                        status?.Invoke("Opened " + Path.GetFileName(d.FileName));
                    }
            }, status));
            b.DropDownItems.Add("Save settings as…", null, (_, __) => Try(() =>
            {
                // With a null folder the dialog opens at its default starting directory; the
                // suggested name becomes, for example, "settings.swgeo".
                var saved = Save(k, currentXml(), folder: null, name: "settings");
                if (saved != null)
                    status?.Invoke("Saved " + Path.GetFileName(saved));
            }, status));
            return b;
        }

        /// <summary>
        /// Asks for a file name and writes the text unchanged. Returns the chosen full path, or
        /// null when the user cancels; callers check for null before reporting.
        /// </summary>
        private static string Save(Kind k, string xml, string folder, string name)
        {
            using (var d = new SaveFileDialog { Filter = k.Filter, FileName = name + k.Extension })
            {
                if (folder != null)
                    d.InitialDirectory = folder;
                if (d.ShowDialog() != DialogResult.OK)
                    return null;
                File.WriteAllText(d.FileName, xml);
                return d.FileName;
            }
        }

        /// <summary>
        /// Wraps every menu action. Any exception is logged and shown on the status line after a
        /// warning sign instead of reaching the caller; with no status callback it is only logged.
        /// </summary>
        private static void Try(Action a, Action<string> status)
        {
            try { a(); }
            catch (Exception ex)
            {
                Log.Warn("Presets", "a settings file", ex);
                status?.Invoke("⚠ " + ex.Message);
            }
        }
    }
}
