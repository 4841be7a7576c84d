/*
 * The status line of a task pane. Its text is split at " · " into chips; a chip that starts with a
 * warning sign is drawn in the warning colours. The line grows to as many rows as the chips need,
 * and the whole text shows as a tooltip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    internal sealed class StatusChips : Control
    {
        readonly ToolTip _tip = new ToolTip();

        public StatusChips()
        {
            Dock = DockStyle.Bottom;
            BackColor = SystemColors.Window;
            ForeColor = SystemColors.GrayText;
            DoubleBuffered = true;
            Height = RowHeight + 8;
        }

        int RowHeight => Font.Height + 6;

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            _tip.SetToolTip(this, Text);
            Place(null);
            Invalidate();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Place(null); Invalidate(); }

        protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); Invalidate(); }

        // The chips and their boxes, laid left to right and wrapped at the width; with a Graphics
        // they are drawn too. The control's height follows the rows used.
        void Place(Graphics g)
        {
            string text = Text ?? "";
            int x = 6, y = 4, rows = text.Length == 0 ? 0 : 1;
            var flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            foreach (string part in text.Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string chip = part.Trim();
                if (chip.Length == 0) continue;
                int w = Math.Min(Math.Max(20, Width - 12), TextRenderer.MeasureText(chip, Font, Size.Empty, flags).Width + 12);
                if (x > 6 && x + w > Width - 6) { x = 6; y += RowHeight + 4; rows++; }
                if (g != null)
                {
                    bool warn = chip.StartsWith("⚠", StringComparison.Ordinal);
                    var box = new Rectangle(x, y, w, RowHeight);
                    using (var fill = new SolidBrush(warn ? PanelChrome.WarnBack : PanelChrome.ChipBack))
                    using (var line = new Pen(warn ? PanelChrome.WarnLine : PanelChrome.ChipLine))
                    {
                        g.FillRectangle(fill, box);
                        g.DrawRectangle(line, box);
                    }
                    TextRenderer.DrawText(g, chip, Font, new Rectangle(x + 6, y, w - 10, RowHeight),
                        warn ? PanelChrome.WarnText : ForeColor, flags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
                x += w + 4;
            }
            int height = Math.Max(1, rows) * (RowHeight + 4) + 4;
            if (g == null && Height != height) Height = height;
        }

        protected override void OnPaint(PaintEventArgs e) { Place(e.Graphics); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
