using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The message above the task-pane buttons. One of these per page, made once, kept afterwards.
    /// </summary>
    internal sealed class PageMessage
    {
        /// <summary>The longest caption text that SOLIDWORKS will show.</summary>
        public const int CaptionMax = 31;

        /// <summary>
        /// This is the message-box style passed to SetMessage3 for ordinary messages.
        /// ImportantMessageBox is used when important is true.
        /// </summary>
        private const int NormalMessageBox = 3;
        private const int ImportantMessageBox = 4;

        private const uint RDW_INVALIDATE = 0x0001;
        private const uint RDW_ERASE = 0x0004;
        private const uint RDW_ALLCHILDREN = 0x0080;

        private bool _collapsible;

        /// <summary>Everything that has last been put up on this message.</summary>
        public string Text { get; private set; } = "";

        /// <summary>
        /// The caption of the last result, or <c>null</c> while the message shows plain status text.</summary>
        public string Caption { get; private set; }

        /// <summary>
        /// Puts a title and a status text on the page, expanded. When a result was shown before,
        /// the message is expanded once more before the text is set.</summary>
        public string Say(IPropertyManagerPage2 page, string title, string text, bool important)
        {
            Text = text ?? "";
            Caption = null;
            // This extra expand only happens when a result was shown last, so the message is
            // expanded once more before the status text is set.
            if (_collapsible)
            {
                Set(page, Text, important, swPropertyManagerPageMessageExpanded.swMessageBoxExpand, title);
            }
            // This is cleared before the final Set, so the next Result collapses the message
            // again.
            _collapsible = false;
            Set(page, Text, important, swPropertyManagerPageMessageExpanded.swMessageBoxExpand, title);
            return Text;
        }

        /// <summary>
        /// Shows a result. The headline is the caption; the non-blank <paramref name="lines"/>,
        /// trimmed and without a trailing full stop, form the body. <paramref name="important"/> puts
        /// a ⚠ in front of a headline that carries neither ✗ nor ⚠. The first result collapses the
        /// message; later ones keep its state.</summary>
        public string Result(IPropertyManagerPage2 page, string headline, IEnumerable<string> lines, bool important = false)
        {
            // Blank lines are dropped and the rest are trimmed of spaces and trailing full stops,
            // so [" Faces 3. ", "", "Edges 2"] becomes "Faces 3\nEdges 2". A null sequence gives
            // an empty body.
            string body = string.Join("\n", (lines ?? new string[0])
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Trim().TrimEnd('.')));

            // The ⚠ is added only when neither mark is present, so a headline that already carries
            // ✗ or ⚠ never gets a second mark.
            if (important && headline.IndexOf('✗') < 0 && headline.IndexOf('⚠') < 0)
                headline = "⚠ " + headline;
            // The caption is fitted after the ⚠ is added, so the mark counts toward the CaptionMax
            // characters.
            headline = Fit(headline, CaptionMax);

            Caption = headline;
            // Text keeps the whole message, headline first. With no body it is just the headline,
            // with no trailing newline.
            Text = body.Length > 0 ? headline + "\n" + body : headline;
            // Only the first result after Say collapses the message. Later results keep whatever
            // state it has, so a message the user opened stays open.
            var state = _collapsible
                ? swPropertyManagerPageMessageExpanded.swMessageBoxMaintainExpandState
                : swPropertyManagerPageMessageExpanded.swMessageBoxCollapse;
            _collapsible = true;
            // When the body is empty, the headline is given as the text as well, so the message
            // box is not left blank.
            Set(page, body.Length > 0 ? body : headline, important, state, headline);
            // This runs after Set so that the window searched for already shows the new caption.
            Repaint(headline);
            return Text;
        }

        /// <summary>One SetMessage3 call; a message the page does not accept leaves it as it was.</summary>
        private static void Set(IPropertyManagerPage2 page, string text, bool important,
            swPropertyManagerPageMessageExpanded state, string caption)
        {
            // With no page there is nothing to set, and Text and Caption have already been updated
            // by the caller.
            if (page == null) return;
            try { page.SetMessage3(text, important ? ImportantMessageBox : NormalMessageBox, (int)state, caption); }
            catch (COMException) { }
        }

        /// <summary>
        /// Finds the visible child window of the main window that shows <paramref name="caption"/>
        /// and redraws its parent (or the window itself), so the new caption shows at once.
        /// Any failure is ignored.</summary>
        private static void Repaint(string caption)
        {
            try
            {
                var main = Process.GetCurrentProcess().MainWindowHandle;
                // There is nothing to search without a main window, and an empty caption would
                // match unrelated untitled windows.
                if (main == IntPtr.Zero || string.IsNullOrEmpty(caption)) return;
                // The buffer is reused for every window. Titles longer than its capacity are cut
                // short and so never equal the caption.
                var sb = new StringBuilder(128);
                EnumChildWindows(main, (h, _) =>
                {
                    // Hidden windows are skipped, so a caption left over on a hidden page is not
                    // the one redrawn.
                    if (!IsWindowVisible(h)) return true;
                    sb.Length = 0; GetWindowText(h, sb, sb.Capacity);
                    if (sb.ToString() != caption) return true;
                    var page = GetParent(h);
                    // The parent is redrawn together with all of its children. When there is no
                    // parent, the matching window itself is redrawn.
                    RedrawWindow(page != IntPtr.Zero ? page : h, IntPtr.Zero, IntPtr.Zero,
                        RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN);
                    // Returning false stops the enumeration at the first match.
                    return false;
                }, IntPtr.Zero);
            }
            catch (Exception) { }
        }
        private delegate bool EnumProc(IntPtr h, IntPtr l);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr h);
        [DllImport("user32.dll")] private static extern bool RedrawWindow(IntPtr h, IntPtr rect, IntPtr region, uint flags);

        /// <summary>One line of what just happened and how long it took.</summary>
        public static string Headline(string what, bool ok, double seconds, string wrong = null)
            => PageText.Headline(what, ok, seconds, wrong);

        /// <summary>One line of what just happened and how long it took.</summary>
        public static string Headline(string what, double seconds, string key = null)
            => PageText.Headline(what, seconds, key);

        /// <summary>
        /// <paramref name="caption"/> fitted to <paramref name="max"/> characters.</summary>
        public static string Fit(string caption, int max = CaptionMax)
            => PageText.Fit(caption, max);

        /// <summary>
        /// The brief part of a command's report, with the remainder in <paramref name="rest"/>.</summary>
        public static string Brief(string info, out string rest, int max = CaptionMax)
            => PageText.Brief(info, out rest, max);

        /// <summary>
        /// The lines of a command's report.</summary>
        public static IEnumerable<string> Lines(string report) => PageText.Lines(report);

        /// <summary>
        /// The sentences of a text.</summary>
        public static IEnumerable<string> Sentences(string text) => PageText.Sentences(text);

        /// <summary>
        /// The lines tidied for display, leaving out those named in <paramref name="leaveOut"/>.</summary>
        public static List<string> Tidy(IEnumerable<string> lines, params string[] leaveOut)
            => PageText.Tidy(lines, leaveOut);
    }
}
