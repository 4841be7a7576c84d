/*
 * The update check. Start asks, in the background, the update server named by the user setting
 * "UpdateServer" (HKCU\Software\AdvancedSurfaceTools) for the newest release; with no server set it
 * asks nothing and finds nothing. The server answers JSON such as {"version":"1.4.0","download":
 * "https://..."}, and a release newer than the installed one becomes Available. Offer, called
 * first by every tool's gate, offers that release once per session. SendCounts is the licence
 * dialog's usage-statistics choice, kept in the same registry key; when it is on, the check tells
 * the server to count this installation.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    internal static class UpdateCheck
    {
        private const string RegistryKeyPath = @"Software\AdvancedSurfaceTools";
        private const string ServerValue = "UpdateServer";
        private const string CountsValue = "SendCounts";

        /// <summary>A release the server offers.</summary>
        internal sealed class Release
        {
            public Version Version;
            public string Download;
        }

        private static volatile Release _available;
        private static bool _offered;

        /// <summary>The newer release the last check found, or null.</summary>
        internal static Release Available => _available;

        internal static bool SendCounts
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                        return key?.GetValue(CountsValue) is int i && i == 1;
                }
                catch (Exception ex) { Log.Warn("Update", "the usage-statistics setting could not be read", ex); return false; }
            }
            set
            {
                try
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                        key.SetValue(CountsValue, value ? 1 : 0, RegistryValueKind.DWord);
                }
                catch (Exception ex) { Log.Warn("Update", "the usage-statistics setting could not be stored", ex); }
            }
        }

        internal static void Start()
        {
            string server;
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                server = key?.GetValue(ServerValue) as string;
            if (string.IsNullOrWhiteSpace(server)) return;
            bool counts = SendCounts;
            Task.Run(() =>
            {
                try { _available = Ask(server.Trim(), counts); }
                catch (Exception ex) { Log.Warn("Update", "the update check failed", ex); }
            });
        }

        private static Release Ask(string server, bool counts)
        {
            Version installed = typeof(UpdateCheck).Assembly.GetName().Version;
            string url = server + (server.Contains("?") ? "&" : "?") + "version=" + UpdateRules.Three(installed)
                + (counts ? "&count=1" : "");
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return UpdateRules.Newer(web.DownloadString(url), installed);
        }

        /// <summary>Offers a newer release once per session; the tool opens whatever is chosen.</summary>
        internal static void Offer(SldWorks app)
        {
            Release found = _available;
            if (found == null || _offered) return;
            _offered = true;
            try
            {
                int answer = app.SendMsgToUser2("Version " + UpdateRules.Three(found.Version) + " of " + LicenseCatalog.SuiteName
                    + " is available. Download it now?",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbYesNo);
                if (answer == (int)swMessageBoxResult_e.swMbHitYes)
                    SupportLinks.OpenUrl(found.Download ?? SupportLinks.DownloadPage);
            }
            catch (Exception ex) { Log.Warn("Update", "the update offer failed", ex); }
        }
    }

    internal static class UpdateRules
    {
        /// <summary>Major, minor and build, the build 0 when the version has none.</summary>
        internal static string Three(Version v) => v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);

        /// <summary>The release named in a server's answer when it is newer than the installed
        /// version; null when it is not, or when the answer names no version.</summary>
        internal static UpdateCheck.Release Newer(string answer, Version installed)
        {
            var root = MiniJson.Parse(answer ?? "") as Dictionary<string, object>;
            if (root == null || !root.TryGetValue("version", out object v) || !(v is string text)
                || !Version.TryParse(text, out Version found))
                return null;
            if (Four(found) <= Four(installed)) return null;
            return new UpdateCheck.Release
            {
                Version = found,
                Download = root.TryGetValue("download", out object d) ? d as string : null,
            };
        }

        // Missing parts count as 0, so 1.4 and 1.4.0.0 compare equal.
        private static Version Four(Version v) => new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }
}
