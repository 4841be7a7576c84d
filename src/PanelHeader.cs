/*
 * The strip at the top of a task pane: the tool's icon and name, the mode it is in, and a help
 * mark. Hovering shows the keys and clicks the pane takes; clicking the mark opens the tool's page
 * of the documentation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    internal sealed class PanelHeader : Control
    {
        readonly int _icon;
        readonly string _tool, _docs;
        readonly ToolTip _tip = new ToolTip { AutoPopDelay = 30000 };
        string _mode = "";

        public PanelHeader(int icon, string tool, string docs, string help)
        {
            _icon = icon; _tool = tool ?? ""; _docs = docs;
            Dock = DockStyle.Top;
            BackColor = SystemColors.Window;
            DoubleBuffered = true;
            Height = Math.Max(Font.Height * 2, PanelChrome.IconSize(Font) * 2) + 12;
            _tip.SetToolTip(this, help ?? "");
        }

        /// <summary>The mode the tool is in, shown under its name.</summary>
        public string Mode
        {
            get { return _mode; }
            set { _mode = value ?? ""; Invalidate(); }
        }

        // The help mark's square at the right end.
        Rectangle HelpBox
        {
            get { int s = Font.Height + 6; return new Rectangle(Width - s - 8, (Height - s) / 2, s, s); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            int side = Height - 12, x = 8;
            Image icon = PanelChrome.ToolIcon(_icon, side);
            if (icon != null) { g.DrawImage(icon, x, 6, side, side); x += side + 8; }
            var help = HelpBox;
            int w = Math.Max(0, help.X - x - 4);
            using (var bold = new Font(Font, FontStyle.Bold))
                TextRenderer.DrawText(g, _tool, bold, new Rectangle(x, 6, w, Font.Height + 2), PanelChrome.Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, _mode, Font, new Rectangle(x, 8 + Font.Height, w, Font.Height + 2), PanelChrome.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            using (var pen = new Pen(PanelChrome.Accent)) g.DrawEllipse(pen, help.X, help.Y, help.Width - 1, help.Height - 1);
            TextRenderer.DrawText(g, "?", Font, help, PanelChrome.Accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using (var pen = new Pen(PanelChrome.Line)) g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = HelpBox.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (!HelpBox.Contains(e.Location) || string.IsNullOrEmpty(_docs)) return;
            try { SupportLinks.OpenDocs(_docs); }
            catch (Exception ex) { Log.Warn("Help", "opening the documentation failed", ex); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
