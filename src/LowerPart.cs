/*
 * The lower part of a task pane: the list of items and, under it when an item is picked, the editor
 * of that item. The SizeBar above it drags the list's height, which is kept per tool for the session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    internal sealed class LowerPart : Panel
    {
        // The list's height per tool, kept for the session.
        static readonly Dictionary<string, int> ListHeights = new Dictionary<string, int>();
        readonly string _key;
        readonly Control _editor;

        public LowerPart(string key, ItemList list, ObjectEditor editor)
        {
            _key = key;
            _editor = editor;
            Dock = DockStyle.Bottom;
            BackColor = SystemColors.Window;
            if (!ListHeights.ContainsKey(key)) ListHeights[key] = list.Height;
            list.Dock = DockStyle.Fill;
            editor.Dock = DockStyle.Bottom;
            Controls.Add(list);
            Controls.Add(editor);
            Fit();
        }

        // The list's height, and the editor's under it while it shows.
        void Fit() { Height = ListHeights[_key] + (_editor.Visible ? _editor.Height : 0); }

        /// <summary>Shows or hides the editor under the list.</summary>
        public void ShowEditor(bool show)
        {
            _editor.Visible = show;
            Fit();
        }

        /// <summary>Sets the whole height within the pane, leaving the canvas some room; the list
        /// takes the change.</summary>
        internal void SetHeight(int height)
        {
            int most = Parent == null ? height : Math.Max(60, Parent.ClientSize.Height - 160);
            int editor = _editor.Visible ? _editor.Height : 0;
            ListHeights[_key] = Math.Max(40, Math.Min(most, height) - editor);
            Fit();
        }
    }

    /// <summary>The grip between the canvas and the lower part: dragging it sizes that part.</summary>
    internal sealed class SizeBar : Control
    {
        readonly LowerPart _lower;
        int _grabY = -1, _grabHeight;

        public SizeBar(LowerPart lower)
        {
            _lower = lower;
            Dock = DockStyle.Bottom;
            Height = 6;
            Cursor = Cursors.SizeNS;
            BackColor = PanelChrome.BarBack;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            _grabY = PointToScreen(e.Location).Y;
            _grabHeight = _lower.Height;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_grabY < 0) return;
            // Dragging up makes the lower part taller.
            _lower.SetHeight(_grabHeight + _grabY - PointToScreen(e.Location).Y);
        }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _grabY = -1; }

        protected override void OnPaint(PaintEventArgs e)
        {
            int cx = Width / 2, cy = Height / 2;
            using (var b = new SolidBrush(PanelChrome.Muted))
                for (int i = -2; i <= 2; i++) e.Graphics.FillRectangle(b, cx + 5 * i - 1, cy - 1, 2, 2);
        }
    }
}
