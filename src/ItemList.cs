/*
 * Draws a scrollable, owner-painted list of arbitrary objects and turns mouse and key input into
 * selection changes and events that the host handles; the list itself never renames, removes,
 * duplicates or reorders anything. The host fills Items and supplies per-item delegates for icon,
 * detail, toggle state, title and which actions each item allows. Every write to the collection
 * calls Changed, which clamps selection and hover, resizes an auto-height list, refreshes the
 * scrollbar and repaints, and BeginUpdate/EndUpdate nest to batch those writes into one Changed.
 * Hit-testing, painting and the rename box all derive row positions from ItemHeight and the scroll
 * offset _top.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A compact, in-place list for the task pane: one row per item with its row
    /// symbol, a visibility toggle, a title you can rename, a detail line, and
    /// only the buttons that act on that item. When it grows past the room given
    /// to it a scrollbar takes over rather than letting the page below it run off.
    /// </summary>
    internal sealed class ItemList : Control
    {
        /// <summary>
        /// Every write through this collection calls back into Changed, so the host must change
        /// items only through it.
        /// </summary>
        public readonly ItemCollection Items;
        /// <summary>
        /// _selected and _hover are item indexes, -1 for none; _top is the index of the first
        /// visible row and mirrors the scrollbar value.
        /// </summary>
        int _selected = -1, _hover = -1, _top;
        /// <summary>
        /// Stays hidden until the items outnumber the rows that fit; Width0 subtracts its width
        /// only while it shows.
        /// </summary>
        readonly VScrollBar _scroll = new VScrollBar { Visible = false };
        /// <summary>
        /// Nesting depth of BeginUpdate calls; Changed does nothing while this is above zero.
        /// </summary>
        int _updating;

        // rename
        TextBox _rename;
        /// <summary>
        /// Index of the row being renamed, or -1; keyboard navigation is ignored while it is set.
        /// </summary>
        int _renaming = -1;
        /// <summary>
        /// Row and part (as PartAt numbers them) under the last left press, with _downRow at -1
        /// when no press is in progress; mouse-up acts on the part recorded here.
        /// </summary>
        int _downRow = -1, _downPart;
        /// <summary>
        /// Press point, used for the 4-pixel vertical threshold before a press becomes a drag.
        /// </summary>
        Point _downAt;
        bool _dragging;
        /// <summary>
        /// Gap a drag would drop into, from 0 (before the first item) to Count (after the last), or
        /// -1 when the gap under the pointer is refused.
        /// </summary>
        int _dropAt = -1;

        /// <summary>Where a row's visibility toggle sits.</summary>
        public Rectangle EyeRectangle(int i) { Rectangle r = GetItemRectangle(i); return new Rectangle(r.X + 3, r.Y + (r.Height - Icon) / 2, Icon, Icon); }

        public event EventHandler SelectedIndexChanged;
        public event Action<object> Toggled, Duplicated, Removed;
        public event Action<object, string> Renamed;
        /// <summary>
        /// Events carry the item itself, not its index. For Dropped the int is the target gap
        /// index, and a drop into the gap just above or below the dragged row is never reported.
        /// </summary>
        public event Action<object, int> Dropped;

        /// <summary>Which icon a row shows, or none.</summary>
        public Func<object, PanelGlyph?> GlyphOf = _ => null;
        /// <summary>The smaller line after the title, or none.</summary>
        public Func<object, string> DetailOf = _ => null;
        /// <summary>null hides the visibility toggle; otherwise it shows this
        /// state and the icon is the one that follows from it.</summary>
        public Func<object, bool?> EnabledOf = _ => null;
        /// <summary>The title to show and select when renaming.</summary>
        public Func<object, string> TitleOf;
        /// <summary>Which buttons a row gets.</summary>
        public Func<object, bool> CanDuplicate = _ => false, CanRename = _ => false, CanRemove = _ => true, CanDrag = _ => false;
        /// <summary>Whether the row can be dropped onto the gap before this index.</summary>
        public Func<object, int, bool> CanDropAt = (_, __) => true;
        public string SelectHint { get; set; } = "Click an item to change its settings";
        public string EmptyHint { get; set; } = "";
        /// <summary>
        /// Row bounds for AutoHeight sizing: with 2 and 6, an empty list still takes two rows and
        /// ten items take six and scroll.
        /// </summary>
        public int MinRows { get; set; } = 2;
        public int MaxRows { get; set; } = 6;

        /// <summary>
        /// User painting with double buffering keeps the frequent Invalidate calls from flickering,
        /// and Selectable with TabStop lets the list take focus so its key handlers run.
        /// </summary>
        public ItemList()
        {
            Items = new ItemCollection(this);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            BackColor = SystemColors.Window;
            _scroll.Dock = DockStyle.Right;
            // Dragging the scrollbar only moves _top; the selection is left alone.
            _scroll.Scroll += (_, __) => { _top = _scroll.Value; Invalidate(); };
            Controls.Add(_scroll);
        }

        // scales with the font, not just the screen
        public int ItemHeight => Math.Max(Font.Height + 6, PanelChrome.IconSize(Font) + 6);
        int Icon => PanelChrome.IconSize(Font);
        /// <summary>
        /// Only whole rows count, and never fewer than 1; with ItemHeight 22 and a client height of
        /// 100, four rows are shown.
        /// </summary>
        int RowsShown => Math.Max(1, ClientSize.Height / ItemHeight);
        /// <summary>
        /// Row width, minus the scrollbar while it is visible.
        /// </summary>
        int Width0 => ClientSize.Width - (_scroll.Visible ? _scroll.Width : 0);

        public void BeginUpdate() => _updating++;
        /// <summary>
        /// The depth never goes below zero, so an unmatched EndUpdate still runs Changed; the last
        /// matching call runs it once for all batched edits.
        /// </summary>
        public void EndUpdate() { if (_updating > 0) _updating--; if (_updating == 0) Changed(); }

        /// <summary>Let a Top-docked list size itself to its rows, between the
        /// two bounds above, instead of the caller carrying that layout maths
        /// everywhere it draws one.</summary>
        public bool AutoHeight { get; set; }

        internal void Changed()
        {
            // While batching, indexes may point past the end; the clamping below catches up on the
            // final EndUpdate.
            if (_updating > 0) return;
            if (_selected >= Items.Count) _selected = -1;
            if (_hover >= Items.Count) _hover = -1;
            if (AutoHeight && Dock == DockStyle.Top)
            {
                // Rows are clamped to MinRows..MaxRows and the border (Height minus
                // ClientSize.Height) is added back; with ItemHeight 22, bounds 2 and 6, ten items
                // and a 2-pixel border, that is 6 × 22 + 2 = 134.
                int h = Math.Max(MinRows, Math.Min(MaxRows, Items.Count)) * ItemHeight + (Height - ClientSize.Height);
                // Caps the list at half the parent's client height but no lower than MinRows rows:
                // a parent 200 tall gives max(44, 100) = 100, so 134 becomes 100 and the scrollbar
                // appears.
                if (Parent != null && Parent.ClientSize.Height > 0) h = Math.Min(h, Math.Max(ItemHeight * MinRows, Parent.ClientSize.Height / 2));
                if (h != Height) Height = h;
            }
            // Runs after the height is set, because RowsShown depends on the new client size.
            UpdateScroll();
            Invalidate();
        }

        void UpdateScroll()
        {
            int shown = RowsShown;
            bool need = Items.Count > shown;
            _scroll.Visible = need;
            if (need)
            {
                _scroll.Minimum = 0;
                // With Maximum at the last index and LargeChange one page, the thumb's highest
                // value is Maximum − LargeChange + 1 = Count − shown: ten items and four rows give
                // a range of 0..6, matching the clamp on _top.
                _scroll.Maximum = Items.Count - 1;
                _scroll.LargeChange = shown;
                // Keeps the last page full after items are removed or the control grows.
                _top = Math.Max(0, Math.Min(_top, Items.Count - shown));
                _scroll.Value = _top;
            }
            else _top = 0;
        }

        /// <summary>
        /// A new size changes RowsShown, so the scrollbar range and _top are recomputed.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); }

        public int SelectedIndex
        {
            get => _selected;
            set
            {
                // Any out-of-range value becomes -1, meaning no selection, instead of throwing.
                int i = value < -1 || value >= Items.Count ? -1 : value;
                // Setting the current value raises no event.
                if (i == _selected) return;
                _selected = i;
                // Brings the new row into view before handlers run; -1 leaves the scroll position
                // alone.
                ScrollTo(i);
                Invalidate();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public object SelectedItem => _selected >= 0 && _selected < Items.Count ? Items[_selected] : null;

        void ScrollTo(int i)
        {
            if (i < 0 || !_scroll.Visible) return;
            // Moves _top as little as possible: up to the row if it is above the view, or far
            // enough that it becomes the last visible row. With 4 rows shown, _top 0 and i 7, _top
            // becomes 4.
            if (i < _top) _top = i;
            else if (i >= _top + RowsShown) _top = i - RowsShown + 1;
            _scroll.Value = Math.Max(_scroll.Minimum, Math.Min(_scroll.Maximum, _top));
        }

        /// <summary>
        /// Rows above _top get a negative Y; the rectangle is in client coordinates and may lie
        /// outside the visible area.
        /// </summary>
        public Rectangle GetItemRectangle(int i) => new Rectangle(0, (i - _top) * ItemHeight, Width0, ItemHeight);

        // Laid out from the right: the two buttons while the row is active,
        // leaving the title whatever remains.
        Rectangle DeleteRectangle(int i)
        {
            Rectangle r = GetItemRectangle(i);
            // A square 2 px larger than the icon, 6 px in from the right edge and centred
            // vertically.
            return new Rectangle(r.Right - Icon - 6, r.Y + (r.Height - Icon) / 2 - 1, Icon + 2, Icon + 2);
        }
        /// <summary>
        /// Same size as the remove button, placed 2 px to its left.
        /// </summary>
        Rectangle DuplicateRectangle(int i) { Rectangle d = DeleteRectangle(i); return new Rectangle(d.X - d.Width - 2, d.Y, d.Width, d.Height); }

        int RowAt(Point p)
        {
            // Points over the scrollbar or above the list hit no row. With ItemHeight 22 and _top
            // 3, Y 50 gives row 3 + 2 = 5, or -1 if fewer items exist.
            if (p.Y < 0 || p.X > Width0) return -1;
            int i = _top + p.Y / ItemHeight;
            return i < Items.Count ? i : -1;
        }

        /// <summary>Buttons only show on the selected or hovered row, so a list is
        /// not a row of icons.</summary>
        bool ButtonsShown(int i) => i == _hover || i == _selected;

        /// <summary>Which part of a row a point is on: 0 the row, 1 the
        /// visibility toggle, 2 the duplicate button, 3 the remove button.</summary>
        int PartAt(int i, Point p)
        {
            // No row reads as the plain-row part, which callers treat as nothing to act on.
            if (i < 0) return 0;
            object item = Items[i];
            if (EnabledOf(item) != null && EyeRectangle(i).Contains(p)) return 1;   // the whole visibility column, not just the glyph
            // Buttons can be hit only on rows where they are drawn, so a press there on any other
            // row selects that row.
            if (ButtonsShown(i))
            {
                if (CanRemove(item) && DeleteRectangle(i).Contains(p)) return 3;
                if (CanDuplicate(item) && DuplicateRectangle(i).Contains(p)) return 2;
            }
            return 0;
        }

        /// <summary>Without this the arrow keys are eaten by the form for button
        /// focus and the list's own Up/Down never fire.</summary>
        protected override bool IsInputKey(Keys keyData)
        {
            // Masking with KeyCode makes arrow, Home and End keys held with Shift or Ctrl count as
            // input too.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.Home: case Keys.End:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // While the rename box is open, keys belong to it.
            if (_renaming >= 0) return;
            switch (e.KeyCode)
            {
                // With nothing selected (-1), Up gives max(0, −2) = 0 and Down gives min(Count −
                // 1, 0) = 0, so either key selects the first item.
                case Keys.Up: if (Items.Count > 0) SelectedIndex = Math.Max(0, _selected - 1); e.Handled = true; break;
                case Keys.Down: if (Items.Count > 0) SelectedIndex = Math.Min(Items.Count - 1, _selected + 1); e.Handled = true; break;
                case Keys.Home: if (Items.Count > 0) SelectedIndex = 0; e.Handled = true; break;
                case Keys.End: if (Items.Count > 0) SelectedIndex = Items.Count - 1; e.Handled = true; break;
                // Delete only raises Removed; taking the item out is left to the handler.
                case Keys.Delete: if (SelectedItem != null && CanRemove(SelectedItem)) Removed?.Invoke(SelectedItem); e.Handled = true; break;
                case Keys.F2: if (_selected >= 0) StartRename(_selected); e.Handled = true; break;
                // Space acts only on rows that show a visibility toggle.
                case Keys.Space: if (SelectedItem != null && EnabledOf(SelectedItem) != null) Toggled?.Invoke(SelectedItem); e.Handled = true; break;
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!_scroll.Visible) return;
            // Each wheel event moves one row in the wheel's direction, whatever the delta's size,
            // clamped to the last full page.
            _top = Math.Max(0, Math.Min(Items.Count - RowsShown, _top - Math.Sign(e.Delta)));
            _scroll.Value = _top;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus here makes later keys reach this control and lets the focus rectangle
            // paint.
            Focus();
            // Commits any rename in progress before the click is acted on.
            EndRename(committed: true);
            if (e.Button != MouseButtons.Left) return;
            int i = RowAt(e.Location);
            // Records the press for OnMouseMove and OnMouseUp, clearing any drag state left from
            // an earlier press.
            _downRow = i; _downAt = e.Location; _dragging = false; _dropAt = -1;
            // A press on the toggle or a button does not select; those act on release.
            _downPart = PartAt(i, e.Location);
            if (i >= 0 && _downPart == 0) SelectedIndex = i;       // selection waits for the mouse-up decision
            if (i >= 0) Capture = true;                            // so a drag keeps moving with the pointer off the row
        }

        // Dropping shows where the row would land — a line between rows — and
        // reordering happens only when the drop is accepted.
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // A drag can start only from a press on the row body, never from the toggle or a
            // button.
            if (_downRow >= 0 && e.Button == MouseButtons.Left && _downPart == 0)
            {
                // More than 4 px of vertical travel turns the press into a drag, and only for
                // items CanDrag allows; smaller moves leave it a click.
                if (!_dragging && Math.Abs(e.Y - _downAt.Y) > 4 && CanDrag(Items[_downRow])) _dragging = true;
                if (_dragging)
                {
                    // Rounds the pointer to the nearest gap, because adding half a row maps a
                    // row's upper half to the gap before it and its lower half to the gap after.
                    // With ItemHeight 20, _top 0 and Y 35, (35 + 10) / 20 = 2, the gap before item
                    // 2; the result is clamped to 0..Count because capture keeps events coming
                    // while the pointer is outside.
                    int at = Math.Max(0, Math.Min(Items.Count, _top + (e.Y + ItemHeight / 2) / ItemHeight));
                    // The gaps directly above and below the dragged row would leave the order
                    // unchanged, so they are refused like a gap CanDropAt rejects.
                    int drop = CanDropAt(Items[_downRow], at) && at != _downRow && at != _downRow + 1 ? at : -1;
                    if (drop != _dropAt) { _dropAt = drop; Invalidate(); }
                    Cursor = drop >= 0 ? Cursors.SizeNS : Cursors.No;
                    // During a drag the hover row and the hand cursor are not updated.
                    return;
                }
            }
            int i = RowAt(e.Location);
            if (i != _hover) { _hover = i; Invalidate(); }
            int part = PartAt(i, e.Location);
            // Hand cursor over the toggle and visible buttons.
            Cursor = part != 0 ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Capture = false;
            // Copies the press state and then clears it, so nothing after this still sees a press
            // in progress.
            int row = _downRow, part = _downPart; _downRow = -1;
            Cursor = Cursors.Default;
            if (_dragging)
            {
                _dragging = false;
                int at = _dropAt; _dropAt = -1;
                Invalidate();
                // Raised only if the last gap under the pointer was accepted; a drag released over
                // a refused gap does nothing.
                if (row >= 0 && at >= 0) Dropped?.Invoke(Items[row], at);
                return;
            }
            // Presses on the row body already selected on mouse-down, so nothing more happens for
            // them here.
            if (row < 0 || row >= Items.Count || part == 0) return;
            if (PartAt(row, e.Location) != part) return;            // moved off before releasing
            object item = Items[row];
            if (part == 1) Toggled?.Invoke(item);
            else if (part == 2) Duplicated?.Invoke(item);
            else if (part == 3) Removed?.Invoke(item);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int i = RowAt(e.Location);
            // Double-clicking the toggle or a button never starts a rename.
            if (i >= 0 && PartAt(i, e.Location) == 0) StartRename(i);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // While a press is held, hover stays put so the pressed row keeps its highlight and
            // buttons.
            if (_hover != -1 && _downRow < 0) { _hover = -1; Invalidate(); }
        }

        // ---------------------------------------------------------------
        // Rename: a TextBox over the title, committed on Enter or on losing
        // focus, cancelled on Escape.
        // ---------------------------------------------------------------
        void StartRename(int i)
        {
            // Bad indexes and items CanRename refuses are ignored.
            if (i < 0 || i >= Items.Count || !CanRename(Items[i])) return;
            // Commits any open box first, so only one rename TextBox exists at a time.
            EndRename(committed: true);
            _renaming = i;
            // The box covers the title column and is at least 80 px wide even when the row leaves
            // less room.
            Rectangle r = TitleRectangle(i);
            _rename = new TextBox { Text = Title(Items[i]), BorderStyle = BorderStyle.FixedSingle, Font = Font };
            _rename.SetBounds(r.X, r.Y + (r.Height - _rename.PreferredHeight) / 2, Math.Max(80, r.Width), _rename.PreferredHeight);
            // Enter commits and Escape cancels; SuppressKeyPress keeps the key from also reaching
            // the text box as a character.
            _rename.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Return) { EndRename(true); e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { EndRename(false); e.Handled = e.SuppressKeyPress = true; }
            };
            // deferred so EndRename cannot run inside the LostFocus event this
            // handler is handling — disposing a control there crashes on the
            // next access to whatever is left of it.
            _rename.LostFocus += (_, __) => BeginInvoke(new Action(() => EndRename(true)));
            Controls.Add(_rename);
            _rename.BringToFront();
            // Focus and select the whole title so typing replaces it.
            _rename.Focus();
            _rename.SelectAll();
        }

        void EndRename(bool committed)
        {
            if (_rename == null) return;
            // The fields are cleared before the box is removed and disposed, so a re-entrant call,
            // such as the deferred LostFocus call, returns at the null check and a rename is
            // reported at most once.
            TextBox box = _rename; int i = _renaming;
            _rename = null; _renaming = -1;
            // A blank name or one equal to the current title is dropped without an event.
            string text = box.Text.Trim();
            Controls.Remove(box);
            box.Dispose();
            // The index is checked again because Items may have shrunk while the box was open.
            if (committed && i >= 0 && i < Items.Count && text.Length > 0 && text != Title(Items[i]))
                Renamed?.Invoke(Items[i], text);
            Invalidate();
        }

        /// <summary>Raised by the test suite, the same road a keystroke takes.</summary>
        internal void RenameForTest(int i, string text)
        { if (i >= 0 && i < Items.Count && CanRename(Items[i])) Renamed?.Invoke(Items[i], text); }

        /// <summary>The same roads a mouse takes, for the test suite.</summary>
        internal void ToggleForTest(int i) { if (i >= 0 && i < Items.Count) Toggled?.Invoke(Items[i]); }
        internal void DuplicateForTest(int i) { if (i >= 0 && i < Items.Count) Duplicated?.Invoke(Items[i]); }
        internal void RemoveForTest(int i) { if (i >= 0 && i < Items.Count) Removed?.Invoke(Items[i]); }
        /// <summary>
        /// Checks CanDropAt like a real drop, but not the rule against the gaps next to the row or
        /// CanDrag.
        /// </summary>
        internal void DropForTest(int i, int at) { if (i >= 0 && i < Items.Count && CanDropAt(Items[i], at)) Dropped?.Invoke(Items[i], at); }

        /// <summary>
        /// Falls back from TitleOf to ToString to an empty string, so a missing delegate or a null
        /// item still draws.
        /// </summary>
        string Title(object item) => TitleOf?.Invoke(item) ?? item?.ToString() ?? "";

        Rectangle TitleRectangle(int i)
        {
            Rectangle r = GetItemRectangle(i);
            // The title column starts after the toggle and glyph columns and always leaves room
            // for two buttons; with a 16-pixel icon it runs from 48 px to 48 px short of the right
            // edge.
            int x = r.X + 6 + Icon + 4 + Icon + 6, right = r.Right - 2 * (Icon + 4) - 8;
            return new Rectangle(x, r.Y, Math.Max(20, right - x), r.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int rowH = ItemHeight, icon = Icon;
            // Starts at _top and stops once a row would begin below the client area, so a partly
            // visible last row is still drawn.
            for (int i = _top; i < Items.Count && (i - _top) * rowH < ClientSize.Height; i++)
            {
                // A throwing delegate costs only this row, which is logged, instead of the whole
                // paint.
                try
                {
                    Rectangle r = GetItemRectangle(i);
                    object item = Items[i];
                    // The selection colour wins over the hover colour on the same row.
                    if (i == _selected) using (var brush = new SolidBrush(Color.FromArgb(204, 228, 247))) g.FillRectangle(brush, r);
                    else if (i == _hover) using (var brush = new SolidBrush(Color.FromArgb(240, 246, 252))) g.FillRectangle(brush, r);

                    bool? live = EnabledOf(item);
                    // The columns advance even when the toggle or glyph is absent, so titles line
                    // up across rows.
                    int x = r.X + 3;
                    if (live != null)
                        g.DrawImage(PanelChrome.Glyph(live == true ? PanelGlyph.Eye : PanelGlyph.EyeOff, icon),
                                    x, r.Y + (rowH - icon) / 2, icon, icon);
                    x += icon + 4;

                    PanelGlyph? glyph = GlyphOf(item);
                    if (glyph != null)
                        g.DrawImage(PanelChrome.Glyph(glyph.Value, icon), x, r.Y + (rowH - icon) / 2, icon, icon);
                    x += icon + 6;

                    string title = Title(item), detail = DetailOf(item);
                    // Greyed when toggled off, or when the title or detail contains the marker "—
                    // not used".
                    bool off = live == false || (title + detail).Contains("— not used");
                    // While buttons show, text stops before the duplicate button's place even if
                    // the item cannot be duplicated.
                    int right = ButtonsShown(i) ? DuplicateRectangle(i).X - 4 : r.Right - 4;
                    TextFormatFlags tf = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                    Rectangle tr = new Rectangle(x, r.Y, Math.Max(10, right - x), rowH);
                    // Measured with the same bounds and flags, so the detail starts right after
                    // the title as drawn, ellipsis included.
                    int w = TextRenderer.MeasureText(g, title, Font, tr.Size, tf).Width;
                    TextRenderer.DrawText(g, title, Font, tr, off ? SystemColors.GrayText : ForeColor, tf);
                    // The detail is drawn only when more than 8 px remain after the title.
                    if (!string.IsNullOrEmpty(detail) && x + w + 8 < right)
                        TextRenderer.DrawText(g, detail, Font, new Rectangle(x + w + 4, r.Y, right - x - w - 4, rowH),
                                              PanelChrome.Muted, tf);

                    if (ButtonsShown(i))
                    {
                        if (CanDuplicate(item)) DrawButton(g, DuplicateRectangle(i), PanelGlyph.Duplicate);
                        if (CanRemove(item)) DrawButton(g, DeleteRectangle(i), PanelGlyph.Remove);
                    }
                } catch (Exception ex) { Log.Warn("Task Pane", "list row not drawn", ex); }
            }
            // The hint starts half a row below the last item and shows only when nothing is
            // selected and at least two rows of free space remain.
            int below = (Items.Count - _top) * rowH + rowH / 2;
            string hint = _selected >= 0 ? null : (Items.Count == 0 ? EmptyHint : SelectHint);
            if (!string.IsNullOrEmpty(hint) && ClientSize.Height - below >= 2 * rowH)
                TextRenderer.DrawText(g, hint, Font, new Rectangle(8, below, Width0 - 16, ClientSize.Height - below), PanelChrome.Muted,
                                      TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // where a drop would land: a line across the list at the gap
            if (_dragging && _dropAt >= 0)
            {
                // The line sits at the top edge of the gap's row; for a gap of Count that is the
                // bottom of the last item.
                int y = (_dropAt - _top) * rowH;
                using (var pen = new Pen(PanelChrome.Accent, 2)) g.DrawLine(pen, 4, y, Width0 - 4, y);
            }
            if (Focused && _selected >= 0)
            {
                Rectangle r = GetItemRectangle(_selected);
                ControlPaint.DrawFocusRectangle(g, new Rectangle(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2));
            }
        }

        void DrawButton(Graphics g, Rectangle r, PanelGlyph glyph)
        {
            int icon = Icon;
            g.DrawImage(PanelChrome.Glyph(glyph, icon), r.X + (r.Width - icon) / 2, r.Y + (r.Height - icon) / 2, icon, icon);
        }

        /// <summary>
        /// Repaints on focus changes so the focus rectangle appears and disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        /// <summary>
        /// Disposes the rename box if one is still open.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _rename?.Dispose(); base.Dispose(disposing); }

        /// <summary>
        /// A list wrapper that notifies its owner on every write. With no Remove or Insert, the
        /// host rebuilds it by Clear and Add, best done inside BeginUpdate/EndUpdate to avoid one
        /// relayout per item.
        /// </summary>
        internal sealed class ItemCollection : IEnumerable<object>
        {
            readonly ItemList _owner;
            readonly List<object> _items = new List<object>();
            public ItemCollection(ItemList owner) { _owner = owner; }
            public int Count => _items.Count;
            /// <summary>
            /// Replacing an item also runs Changed.
            /// </summary>
            public object this[int i] { get => _items[i]; set { _items[i] = value; _owner.Changed(); } }
            public void Add(object o) { _items.Add(o); _owner.Changed(); }
            public void Clear() { _items.Clear(); _owner.Changed(); }
            public IEnumerator<object> GetEnumerator() => _items.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        }
    }
}
