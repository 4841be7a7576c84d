/*
 * The UI-thread watchdog: while installed, an exception that escapes one of the add-in's window
 * handlers on the host's UI thread is logged and marked in the crash trail instead of ending the
 * host. Install is called at connect and again by every Task Pane host, so a second call does
 * nothing; Uninstall at disconnect takes the handler off.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    internal static class UiGuard
    {
        static bool _installed;

        internal static void Install()
        {
            if (_installed) return;
            Application.ThreadException += Caught;
            _installed = true;
        }

        internal static void Uninstall()
        {
            if (!_installed) return;
            Application.ThreadException -= Caught;
            _installed = false;
        }

        static void Caught(object sender, ThreadExceptionEventArgs e)
        {
            CrashTrail.Mark("UI thread: " + e.Exception.GetType().Name + ": " + e.Exception.Message);
            Log.Error("UI", "an error in a window was caught", e.Exception);
        }
    }
}
