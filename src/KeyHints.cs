/*
 * A muted line under a canvas naming the keys and clicks it takes, or, while the selection asks
 * for something of its own, that context hint instead.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    internal sealed class KeyHints : Control
    {
        readonly string _keys;
        string _context;

        public KeyHints(string[] keys)
        {
            _keys = string.Join(" · ", keys ?? new string[0]);
            Dock = DockStyle.Bottom;
            BackColor = SystemColors.Window;
            DoubleBuffered = true;
            Height = Font.Height + 8;
        }

        /// <summary>The selection's own hint; null or empty shows the keys again.</summary>
        public string Context
        {
            get { return _context; }
            set { if (value == _context) return; _context = value; Invalidate(); }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            bool context = !string.IsNullOrEmpty(_context);
            TextRenderer.DrawText(e.Graphics, context ? _context : _keys, Font,
                new Rectangle(6, 0, Math.Max(0, Width - 12), Height),
                context ? PanelChrome.Accent : PanelChrome.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
