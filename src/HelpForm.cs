/*
 * SupportLinks opens documentation pages, tutorial and download addresses, a prefilled support
 * mail and the log folder through the Windows shell. HelpForm is a fixed-size modal dialog built
 * from one single-column table: it shows the version and licence text, an update row when one is
 * known, a short guide, and a row of buttons wired to those helpers. Every address goes through
 * Open, which logs a warning and shows a message box when the shell refuses, so a button click
 * never throws. The dialog is owned by the host's main window when the process has one.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    internal static class SupportLinks
    {
        internal const string DocsBase = "https://www.vellerel.com/docs/";
        internal const string TutorialsUrl = "https://www.vellerel.com/tutorials";
        internal const string SupportEmail = "support@vellerel.com";
        internal const string DownloadPage = "https://www.vellerel.com/download";

        // the installed version, three parts
        internal static string Version => typeof(SupportLinks).Assembly.GetName().Version.ToString(3);

        internal static void OpenDocs(string slug) => Open(DocsBase + slug);

        internal static void MailSupport(SldWorks app)
        {
            string revision = "";
            // RevisionNumber is read inside an empty catch so a failing or missing host still
            // yields a mail, just with nothing after "SOLIDWORKS".
            try { revision = app?.RevisionNumber() ?? ""; } catch (Exception) { }
            // Subject and body go through Uri.EscapeDataString so spaces, newlines and the "›"
            // character survive inside the mailto URI; the body ends with a block giving the suite
            // version, the host revision and the Windows version.
            var mail = "mailto:" + SupportEmail
                + "?subject=" + Uri.EscapeDataString("VelleRel Suite " + Version + ": ")
                + "&body=" + Uri.EscapeDataString(
                    "Please describe what you did and what happened. If you can, attach the log file (Help and Support › Open log folder) and the part.\n"
                    + "\n---\n" + "VelleRel Suite" + " " + Version + "\nSOLIDWORKS " + revision + "\nWindows " + Environment.OSVersion.Version);
            Open(mail);
        }

        // a question about the trial, mailed to support
        internal static void MailAboutTrial(SldWorks app)
        {
            string revision = "";
            try { revision = app?.RevisionNumber() ?? ""; } catch (Exception) { }
            var body =
                "What did you want to try, and what got in the way?\n"
                + "\n---\n" + "VelleRel Suite" + " " + Version + "\nSOLIDWORKS " + revision;
            // Same escaping as MailSupport, with a shorter body that omits the Windows version.
            Open("mailto:" + SupportEmail
                + "?subject=" + Uri.EscapeDataString("About my trial")
                + "&body=" + Uri.EscapeDataString(body));
        }

        internal static void OpenLogFolder()
        {
            // CreateDirectory does nothing when the folder exists, and otherwise creates it so
            // explorer is never handed a missing path.
            Directory.CreateDirectory(AppPaths.Local);
            var log = Path.Combine(AppPaths.Local, "log.txt");
            // select the log file when it exists - the user is about to attach it
            if (File.Exists(log))
                Process.Start("explorer.exe", "/select,\"" + log + "\"");
            else
                Process.Start("explorer.exe", "\"" + AppPaths.Local + "\"");
        }

        internal static void OpenUrl(string url) => Open(url);

        private static void Open(string url)
        {
            try
            {
                // UseShellExecute lets the shell pick the handler for http and mailto addresses;
                // without it Process.Start would try to run the address as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The failure is both logged and shown, because the user clicked a button and
                // would otherwise see nothing happen.
                Log.Warn("Help", "could not open " + url, ex);
                MessageBox.Show("Could not open " + url + ":\n" + ex.Message, "VelleRel Suite",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // the host's main window as a dialog owner; null (no owner) when it has none
        internal static IWin32Window MainWindow(SldWorks app)
        {
            // The handle comes from the current process, which is the host since the add-in runs
            // inside it; the app argument is not consulted.
            IntPtr main = Process.GetCurrentProcess().MainWindowHandle;
            // Zero means the process has no main window, so the dialog is shown without an
            // explicit owner.
            return main == IntPtr.Zero ? null : new Owner(main);
        }

        // a window handle as a dialog owner
        private sealed class Owner : IWin32Window
        {
            /// <summary>
            /// Owner carries only the handle, the single member ShowDialog needs from an
            /// IWin32Window.
            /// </summary>
            public Owner(IntPtr h) { Handle = h; }
            public IntPtr Handle { get; }
        }
    }

    // help and support: the documentation, the tutorials, support mail and the log folder
    internal sealed class HelpForm : Form
    {
        internal static void Show(SldWorks app)
        {
            // The using block disposes the form and its controls once the modal loop returns.
            using (var form = new HelpForm(app))
                form.ShowDialog(SupportLinks.MainWindow(app));
        }

        private HelpForm(SldWorks app)
        {
            Text = "VelleRel Suite" + " — Help and Support";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Dpi scaling together with the message-box font keeps the auto-sized layout
            // proportional on high-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            Padding = new Padding(14);
            // GrowAndShrink makes the dialog take its size from the layout, so no fixed size is
            // set anywhere.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            // LogoBox may return null, in which case the table simply starts with the version
            // label.
            var logo = PanelChrome.LogoBox(Font, new Padding(0, 0, 0, 12));
            if (logo != null) layout.Controls.Add(logo);
            layout.Controls.Add(new Label
            {
                Text = "VelleRel Suite" + " " + SupportLinks.Version,
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
            });
            // MaximumSize of 440 wide and 0 high wraps long licence text at 440 pixels while
            // leaving the height unbounded.
            layout.Controls.Add(new Label
            {
                Text = "by vellerel · " + LicenseService.Describe(),
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, 2, 0, 12),
            });

            // The update state is read once when the dialog is built; null leaves the update row
            // out entirely.
            var info = UpdateCheck.Available;
            if (info != null)
            {
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 12) };
                row.Controls.Add(new Label
                {
                    Text = "Version " + UpdateRules.Three(info.Version) + " is available.",
                    AutoSize = true,
                    Font = new Font(Font, FontStyle.Bold),
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 6, 8, 0),
                });
                var download = new Button { Text = "Download update", AutoSize = true };
                // When the update info carries no download address, the general download page is
                // opened instead.
                download.Click += (_, __) => SupportLinks.OpenUrl(info.Download ?? SupportLinks.DownloadPage);
                row.Controls.Add(download);
                layout.Controls.Add(row);
            }

            layout.Controls.Add(new Label
            {
                Text = "Every tool's page has a ? button in its title bar that opens its documentation. How the "
                    + "tools work in general (faces laid flat, mappings, the canvas) is in the basics. The video "
                    + "tutorials show the tools step by step, with the parts to download and follow along.",
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                Margin = new Padding(0, 0, 0, 10),
            });

            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            // Btn creates a button, wires its action and appends it to the row, so the call order
            // below is the left-to-right order.
            Button Btn(string text, Action action)
            {
                var b = new Button { Text = text, AutoSize = true };
                b.Click += (_, __) => action();
                buttons.Controls.Add(b);
                return b;
            }
            Btn("Documentation", () => SupportLinks.OpenDocs("basics"));
            Btn("Video tutorials", () => SupportLinks.OpenUrl(SupportLinks.TutorialsUrl));
            Btn("Email support…", () => SupportLinks.MailSupport(app));
            Btn("Open log folder", SupportLinks.OpenLogFolder);
            // Giving Close the Cancel result and making it the CancelButton lets Escape close the
            // dialog.
            var close = Btn("Close", Close);
            close.DialogResult = DialogResult.Cancel;
            CancelButton = close;

            layout.Controls.Add(buttons);
            // The full log path is spelled out so users can find the file without opening the
            // folder.
            layout.Controls.Add(new Label
            {
                Text = "Support: " + SupportLinks.SupportEmail + " — please include the log file (" + Path.Combine(AppPaths.Local, "log.txt") + ").",
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, 10, 0, 0),
            });
            // The table is added to the form only after it is filled.
            Controls.Add(layout);
        }
    }
}
