/*
 * The lower part of a task pane: the list of items and, under it when an item is picked, the editor
 * of that item. The SizeBar above it drags its height; the height is kept per tool for the session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    internal sealed class LowerPart : Panel
    {
        static readonly Dictionary<string, int> Heights = new Dictionary<string, int>();
        readonly string _key;
        readonly Control _editor;

        public LowerPart(string key, ItemList list, ObjectEditor editor)
        {
            _key = key;
            _editor = editor;
            Dock = DockStyle.Bottom;
            BackColor = SystemColors.Window;
            int height;
            Height = Heights.TryGetValue(key, out height) ? height : list.Height + editor.Height;
            list.Dock = DockStyle.Fill;
            editor.Dock = DockStyle.Bottom;
            Controls.Add(list);
            Controls.Add(editor);
        }

        /// <summary>Shows or hides the editor; the list takes the space it leaves.</summary>
        public void ShowEditor(bool show) { _editor.Visible = show; }

        /// <summary>Sets the height within the pane, leaving the canvas some room, and keeps it.</summary>
        internal void SetHeight(int height)
        {
            int most = Parent == null ? height : Math.Max(60, Parent.ClientSize.Height - 160);
            Height = Heights[_key] = Math.Max(60, Math.Min(most, height));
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
