/*
 * Builds and runs a modal licence dialog that shows the overall status, one row per module with
 * its access state and a buy link, a row for tools that need no module, any current offer, and the
 * keys stored on this computer. The constructor lays out fixed controls once and ends with
 * Refresh2, which reads the licence service's state and rebuilds the module table and key list.
 * Activate, Check now and each key's Remove change that state and then call Refresh2 again, so the
 * dialog always shows the service's latest view. Long-running actions go through Busy, which locks
 * the form while they run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The licence status for every module, with buy buttons, and where each key comes in. The module a tool belongs to is
    /// placed apart: buying this module is what that tool is waiting for. The tools that need no module are gathered in a
    /// line of their own, free to have.
    /// </summary>
    internal sealed class LicenseForm : Form
    {
        /// <summary>
        /// Upper width in pixels for wrapping labels; with a MaximumSize height of 0 the height is
        /// unlimited, so long text wraps onto more lines instead of widening the dialog.
        /// </summary>
        private const int TextWidth = 500;
        private readonly SldWorks _app;
        /// <summary>
        /// Compared against each module in Refresh2; a null value matches no module, so nothing is
        /// shown in bold.
        /// </summary>
        private readonly LicenseModule? _wanted;
        private readonly Label _status = new Label(), _note = new Label(), _result = new Label(),
            _keysCaption = new Label();
        private readonly TableLayoutPanel _modules = new TableLayoutPanel(), _keys = new TableLayoutPanel(),
            _keysBox = new TableLayoutPanel();
        private readonly LinkLabel _suite = new LinkLabel(), _copy = new LinkLabel(), _moreTime = new LinkLabel();
        private readonly Label _offer = new Label();
        private readonly FlowLayoutPanel _offerRow = new FlowLayoutPanel();
        private readonly TextBox _key = new TextBox();
        private readonly Button _activate = new Button(), _check = new Button(), _close = new Button();

        /// <summary>Shows the dialog modally over the host's window, with an optional reason on top and the
        /// module a tool is waiting for in bold.</summary>
        internal static void Show(SldWorks app, string reason = null, LicenseModule? wanted = null)
        {
            // The using block disposes the form, and all controls it owns, once ShowDialog
            // returns.
            using (var form = new LicenseForm(app, reason, wanted))
                form.ShowDialog(SupportLinks.MainWindow(app));
        }

        private LicenseForm(SldWorks app, string reason, LicenseModule? wanted)
        {
            _app = app;
            _wanted = wanted;
            Text = "VelleRel Suite — Licence";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            Padding = new Padding(14);
            // With AutoSize and GrowAndShrink the dialog fits its content, so it grows or shrinks
            // each time Refresh2 adds or removes rows or hides sections.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // A single column, so controls stack top to bottom in the order they are added below.
            var content = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            var logo = PanelChrome.LogoBox(Font, new Padding(0, 0, 0, 12));
            if (logo != null)
                content.Controls.Add(logo);
            if (reason != null)
                content.Controls.Add(new Label
                {
                    Text = reason,
                    AutoSize = true,
                    MaximumSize = new Size(TextWidth, 0),
                    Font = new Font(Font, FontStyle.Bold),
                    Margin = new Padding(0, 0, 0, 8),
                });
            _status.AutoSize = true;
            _status.MaximumSize = new Size(TextWidth, 0);
            _status.Margin = new Padding(0, 0, 0, 0);
            content.Controls.Add(_status);

            _copy.Text = "Copy code";
            _copy.AutoSize = true;
            _copy.Margin = new Padding(0);
            _copy.LinkClicked += (_, __) => CopyCode();
            _offerRow.AutoSize = true;
            // Not wrapping keeps the copy link beside the offer text; the text itself wraps at 420
            // pixels instead.
            _offerRow.WrapContents = false;
            _offerRow.Margin = new Padding(0, 8, 0, 0);
            _offer.AutoSize = true;
            _offer.MaximumSize = new Size(420, 0);
            _offer.ForeColor = Color.DarkGreen;
            _offer.Margin = new Padding(0, 0, 10, 0);
            _offerRow.Controls.Add(_offer);
            _offerRow.Controls.Add(_copy);
            content.Controls.Add(_offerRow);

            _moreTime.Text = "Need more time to try it? Write to me.";
            _moreTime.AutoSize = true;
            _moreTime.Margin = new Padding(0, 6, 0, 0);
            _moreTime.LinkClicked += (_, __) => SupportLinks.MailAboutTrial(_app);
            content.Controls.Add(_moreTime);

            // Three columns: the module and its tools, the access state, and a buy link or an
            // empty label. Every row in Refresh2 adds exactly three controls; one control more or
            // fewer would shift every later cell into the wrong column.
            _modules.ColumnCount = 3;
            _modules.AutoSize = true;
            _modules.Margin = new Padding(0, 10, 0, 0);
            content.Controls.Add(_modules);

            _suite.AutoSize = true;
            _suite.Margin = new Padding(0, 6, 0, 0);
            _suite.LinkClicked += (_, __) => Open(LicenseCatalog.Suite.BuyUrl);
            content.Controls.Add(_suite);

            _note.AutoSize = true;
            _note.MaximumSize = new Size(TextWidth, 0);
            _note.ForeColor = SystemColors.GrayText;
            _note.Margin = new Padding(0, 10, 0, 10);
            // Gives "they keep working for 30 days.", which ends the note sentence.
            string stillRuns = string.Format("they keep working for {0} days.", 30);
            _note.Text = "Parts with these features always rebuild, with or without a licence. Creating and editing features "
                + "needs the trial or a licence for the tool's module. Keys are checked online when SOLIDWORKS starts; "
                + "without a connection " + stillRuns;
            content.Controls.Add(_note);
            // The field is always here, so that a key can be entered while a part with these features is open.
            _keysCaption.Text = "Licence keys on this computer:";
            _keysCaption.AutoSize = true;
            _keysCaption.Margin = new Padding(0);
            // Two columns: the key's description and its Remove button.
            _keys.ColumnCount = 2;
            _keys.AutoSize = true;
            _keys.Margin = new Padding(0, 2, 0, 8);
            _keysBox.ColumnCount = 1;
            _keysBox.AutoSize = true;
            _keysBox.Margin = new Padding(0);
            _keysBox.Controls.Add(_keysCaption, 0, 0);
            _keysBox.Controls.Add(_keys, 0, 1);
            content.Controls.Add(_keysBox);
            content.Controls.Add(new Label { Text = "Add a licence key (from the purchase email or your Gumroad library):", AutoSize = true });
            var keyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 0) };
            _key.Width = 370;
            _activate.Text = "Activate";
            _activate.AutoSize = true;
            _activate.Click += (_, __) => Activate();
            keyRow.Controls.Add(_key);
            keyRow.Controls.Add(_activate);
            content.Controls.Add(keyRow);
            _result.AutoSize = true;
            _result.MaximumSize = new Size(TextWidth, 0);
            _result.Margin = new Padding(0, 4, 0, 10);
            content.Controls.Add(_result);

            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            _check.Text = "Check now";
            _check.AutoSize = true;
            // The result colour is reset first, because an earlier error may have left it red.
            _check.Click += (_, __) => Busy(() => { _result.ForeColor = SystemColors.ControlText; _result.Text = LicenseService.CheckNow(); });
            _close.Text = "Close";
            _close.AutoSize = true;
            // Clicking Close ends the modal dialog with Cancel, with no handler needed.
            _close.DialogResult = DialogResult.Cancel;
            buttons.Controls.AddRange(new Control[] { _check, _close });
            content.Controls.Add(buttons);

            var counts = new CheckBox
            {
                Text = "Count this installation in our anonymous usage statistics",
                AutoSize = true,
                Checked = UpdateCheck.SendCounts,
                Margin = new Padding(0, 10, 0, 0),
            };
            counts.CheckedChanged += (_, __) => UpdateCheck.SendCounts = counts.Checked;
            content.Controls.Add(counts);

            var links = new LinkLabel { Text = "Documentation  ·  Email support  ·  Privacy", AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
            // A new LinkLabel has one link that covers all its text; it is removed so that only
            // the three ranges below can be clicked.
            links.Links.Clear();
            links.Links.Add(0, "Documentation".Length, "docs");
            // Each range starts where its word is found in the text and is as long as its label,
            // so "Email support" starts at the index of "Email".
            links.Links.Add(links.Text.IndexOf("Email", StringComparison.Ordinal), "Email support".Length, "mail");
            links.Links.Add(links.Text.IndexOf("Privacy", StringComparison.Ordinal), "Privacy".Length, "privacy");
            links.LinkClicked += (_, e) =>
            {
                // The dispatch is on LinkData; any value other than "docs" or "privacy" goes to
                // email support.
                if ((string)e.Link.LinkData == "docs") SupportLinks.OpenDocs("basics");
                else if ((string)e.Link.LinkData == "privacy") SupportLinks.OpenUrl("https://www.vellerel.com/legal/privacy");
                else SupportLinks.MailSupport(_app);
            };
            content.Controls.Add(links);
            Controls.Add(content);

            // Enter activates the typed key; Esc triggers Close.
            AcceptButton = _activate;
            CancelButton = _close;
            // Fills the status, module rows and key list before the dialog is first shown.
            Refresh2();
        }

        private void Open(string url)
        {
            try
            {
                // UseShellExecute lets the shell hand the URL to the default browser; without it
                // the URL would be treated as a program to run.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failed launch is reported in the result line rather than thrown out of the
                // click handler.
                _result.ForeColor = Color.DarkRed;
                _result.Text = "The browser could not be opened: " + ex.Message;
            }
        }

        /// <summary>The code for the offer on the clipboard, for the checkout; the page that opens beside does not carry it.</summary>
        private void CopyCode()
        {
            var offer = LicenseService.Offer;
            // With no current offer there is nothing to copy, and the click is ignored.
            if (offer == null) return;
            try
            {
                // Clipboard access can throw; the catch below turns that into a red message.
                Clipboard.SetText(offer.Code);
                _result.ForeColor = SystemColors.ControlText;
                _result.Text = "The code " + offer.Code + " is on the clipboard: paste it at checkout.";
            }
            catch (Exception ex)
            {
                _result.ForeColor = Color.DarkRed;
                _result.Text = "The code could not be copied: " + ex.Message;
            }
        }

        private void Activate()
        {
            Busy(() =>
            {
                (bool ok, string message) = LicenseService.Activate(_key.Text);
                _result.ForeColor = ok ? Color.DarkGreen : Color.DarkRed;
                _result.Text = message;
                // A key that worked is cleared from the box; a refused key stays so it can be
                // corrected.
                if (ok) _key.Text = "";
            });
        }

        /// <summary>
        /// Runs an action on the UI thread with the form disabled and a wait cursor, then always
        /// refreshes the display.
        /// </summary>
        private void Busy(Action action)
        {
            UseWaitCursor = true;
            Enabled = false;
            try
            {
                // Pumps pending messages so the disabled state and wait cursor are painted before
                // the action blocks the UI thread.
                Application.DoEvents();
                action();
            }
            finally
            {
                // The finally block re-enables the form and refreshes even when the action throws;
                // the exception still propagates afterwards.
                Enabled = true;
                UseWaitCursor = false;
                Refresh2();
            }
        }

        private void Refresh2()
        {
            LicenseData data = LicenseService.Data;
            LicenseStatus status = LicenseService.Status;
            _status.Text = LicenseService.Describe();
            // Only Licensed and Trial show in the normal text colour; every other status is red.
            _status.ForeColor = status == LicenseStatus.Licensed || status == LicenseStatus.Trial
                ? SystemColors.ControlText : Color.DarkRed;

            // Layout is suspended while rows are rebuilt and resumed at the end, so the table is
            // laid out once instead of after every added control.
            SuspendLayout();
            // One line per module, so that the licence that a tool is waiting for is easy to find: the tool is with the
            // module it belongs to, and not with the others.
            Clear(_modules);
            int daysLeft = LicenseService.TrialDaysLeft;
            bool allLicensed = true;
            using (var bold = new Font(Font, FontStyle.Bold))
            {
                foreach (LicenseModule module in LicenseCatalog.Modules)
                {
                    // Gives this module's access and, through the out parameter, the product that
                    // grants it; Refresh2 reads that product only in the Licensed case.
                    ModuleAccess access = LicenseService.Access(module, out LicenseProduct licensedBy);
                    LicenseProduct product = LicenseCatalog.ProductOf(module);

                    var scope = new Label
                    {
                        AutoSize = true,
                        MaximumSize = new Size(270, 0),
                        Margin = new Padding(0, 3, 12, 3),
                        Text = product.Name + "\n" + string.Join(", ", LicenseCatalog.ToolsOf(module)),
                    };
                    // Bolds the module that the calling tool is waiting for, so it stands out
                    // among the rows.
                    if (module == _wanted)
                        scope.Font = new Font(Font, FontStyle.Bold);

                    var state = new Label { AutoSize = true, Margin = new Padding(0, 3, 12, 3) };
                    switch (access)
                    {
                        case ModuleAccess.Licensed:
                            // When the granting product's Modules is null, its name is added, as
                            // in "Licensed (Name)"; otherwise only "Licensed" is shown.
                            state.Text = licensedBy.Modules == null ? "Licensed (" + licensedBy.Name + ")" : "Licensed";
                            state.ForeColor = Color.DarkGreen;
                            break;
                        case ModuleAccess.Trial:
                            // The singular is handled separately: 1 gives "Trial, 1 day left", 5
                            // gives "Trial, 5 days left".
                            state.Text = daysLeft == 1 ? "Trial, 1 day left" : "Trial, " + daysLeft + " days left";
                            break;
                        case ModuleAccess.CheckOverdue:
                            state.Text = "Licence not checked";
                            state.ForeColor = Color.DarkRed;
                            break;
                        default:
                            state.Text = "Not licensed";
                            state.ForeColor = Color.DarkRed;
                            break;
                    }

                    _modules.Controls.Add(scope);
                    _modules.Controls.Add(state);
                    // A licensed row gets an empty label in the third column to keep the
                    // three-per-row layout.
                    if (access == ModuleAccess.Licensed)
                        _modules.Controls.Add(new Label { AutoSize = true });
                    else
                    {
                        // Any module that is not licensed makes the suite link visible below; with
                        // no modules at all it stays hidden.
                        allLicensed = false;
                        var buy = new LinkLabel { Text = "Buy…", AutoSize = true, Margin = new Padding(0, 3, 0, 3) };
                        // Copied into a local so each link's handler keeps its own row's URL.
                        string url = product.BuyUrl;
                        buy.LinkClicked += (_, __) => Open(url);
                        _modules.Controls.Add(buy);
                    }
                }
            }

            // The tools that need no module, on a line of their own.
            var free = LicenseCatalog.ToolsOf(null).ToList();
            if (free.Count > 0)
            {
                _modules.Controls.Add(new Label
                {
                    AutoSize = true,
                    Margin = new Padding(0, 3, 12, 3),
                    Text = string.Join(", ", free),
                });
                _modules.Controls.Add(new Label
                {
                    AutoSize = true,
                    Margin = new Padding(0, 3, 12, 3),
                    Text = "Free",
                    ForeColor = Color.DarkGreen,
                });
                // Fills the third column so the free row also has exactly three cells.
                _modules.Controls.Add(new Label { AutoSize = true });
            }

            _suite.Text = "Get everything: VelleRel Suite (all modules, also the ones to come)…";
            _suite.Visible = !allLicensed;

            var offer = LicenseService.Offer;
            _offer.Text = offer?.Text ?? "";
            // With no offer, both the text and the copy link are hidden.
            _offerRow.Visible = offer != null;
            _moreTime.Visible = LicenseService.AskForTime;

            Clear(_keys);
            foreach (LicenseKey key in data.Keys)
            {
                var label = new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(410, 0),
                    Margin = new Padding(0, 5, 10, 3),
                    Text = LicenseService.DescribeKey(key),
                };
                // A key that carries a refusal reason is shown in red.
                if (key.Refused != null) label.ForeColor = Color.DarkRed;
                var remove = new Button { Text = "Remove", AutoSize = true };
                // Copied into a local so each Remove handler acts on its own key.
                string value = key.Key;
                remove.Click += (_, __) =>
                {
                    // Only OK removes the key; Cancel or closing the box returns without change.
                    if (MessageBox.Show(this, "Remove the licence key " + LicenseRules.Mask(value) + " from this computer? "
                        + "You can enter it again later.", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                        return;
                    LicenseService.RemoveKey(value);
                    _result.ForeColor = SystemColors.ControlText;
                    _result.Text = "The key was removed from this computer.";
                    // Rebuilds the list so the removed key's row disappears and the status
                    // reflects the remaining keys.
                    Refresh2();
                };
                _keys.Controls.Add(label);
                _keys.Controls.Add(remove);
            }
            // The key list and Check now are shown only when at least one key is stored.
            _keysBox.Visible = _check.Visible = data.Keys.Count > 0;
            ResumeLayout(true);
        }

        /// <summary>Empties a panel of its controls and releases them.</summary>
        private static void Clear(Control panel)
        {
            // The controls are copied first because Controls.Clear detaches them without disposing
            // them; disposing each one frees its window handle, since these rows are rebuilt on
            // every refresh.
            var gone = panel.Controls.Cast<Control>().ToList();
            panel.Controls.Clear();
            foreach (Control control in gone) control.Dispose();
        }

        private sealed class Owner : IWin32Window
        {
            public Owner(IntPtr h) { Handle = h; }
            public IntPtr Handle { get; }
        }
    }
}
