using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using HostStandIn;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>The host as a test starts it: the stand-in app, a part from stubs/parts, the add-in connected.</summary>
    static class TestHost
    {
        /// <summary>The repository's root, found from this file's own path.</summary>
        public static string Root([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", ".."));

        public static App Start(string part, out PartDocument doc)
        {
            var app = new App();
            doc = app.Open(Path.Combine(Root(), "stubs", "parts", part + ".part"));
            new AddIn().ConnectToSW(app, 1);
            return app;
        }

        /// <summary>Runs the command that opens a modal dialog; once the dialog shows, hands it to
        /// <paramref name="inside"/> and closes it.</summary>
        internal static void InDialog(Action open, Action<Form> inside)
        {
            Exception failed = null;
            bool seen = false;
            // a timer, as it ticks in every message loop (a modal one inside DoEvents too)
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                    if (form == null) return;
                    timer.Stop();
                    seen = true;
                    try { inside(form); } catch (Exception x) { failed = x; }
                    if (form.DialogResult == DialogResult.None) form.Close();
                };
                timer.Start();
                open();
            }
            Assert.True(seen, "no dialog opened");
            if (failed != null) ExceptionDispatchInfo.Capture(failed).Throw();
        }

        internal static IEnumerable<Control> All(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }
}
