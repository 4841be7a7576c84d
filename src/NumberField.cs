/*
 * Combines a text box, two spin arrows painted beside it and, when switched on, a thin slider
 * strip below, in one owner-painted control. The mouse handlers map the pointer to a part with
 * Part. Holding an arrow raises Nudged at once and then through the repeat timer, and release
 * raises Released. Dragging the track raises Slid with the value under the pointer, and release
 * sends a final Slid. The control only reports and never changes the text or SliderValue itself,
 * so the owner sets SliderValue and the repaint follows.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>A number box with its own spin arrows and an optional slider under it. A held
    /// arrow repeats; the slider reports the raw value under the pointer while dragged and
    /// once more on release.</summary>
    internal sealed class NumberField : Control
    {
        public readonly TextBox Box;
        private const int SliderHeight = 10;
        private bool _slider;
        private double _min, _max = 1, _value;
        private readonly Timer _repeat = new Timer();
        private int _pressed;       // which part is down: 0 none, +1 up arrow, -1 down arrow, 2 track
        /// <summary>
        /// Part under the pointer, with the same codes as _pressed, used for highlighting; it stays
        /// fixed while an arrow is held.
        /// </summary>
        private int _hover;

        public event Action<int> Nudged;                          // -1 / +1 — one arrow click (auto-repeat while held)
        public event Action<double, bool> Slid;                    // raw track value under the pointer; finalise=true on release
        public event Action Released;                              // arrows repeated and released
        public NumberField()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            Box = new TextBox { BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(Box);
            // After the first tick the interval drops to 55 ms, so a held arrow waits 420 ms and
            // then repeats quickly.
            _repeat.Tick += (_, __) => { _repeat.Interval = 55; if (_pressed == 1) Nudged?.Invoke(1); else if (_pressed == -1) Nudged?.Invoke(-1); };
            Height = BoxHeight;
        }

        private int BoxHeight => Box.PreferredHeight;
        private int SpinWidth => Math.Max(14, Font.Height);
        public void SetSlider(bool on, double min, double max)
        {
            if (on == _slider && min == _min && max == _max) return;
            // An empty or inverted range is widened to one unit above min, so the paint and
            // ValueAt maths never divide by zero; e.g. min 5, max 5 becomes 5 to 6.
            _slider = on; _min = min; _max = max > min ? max : min + 1;
            Height = BoxHeight + (_slider ? SliderHeight : 0);
            PerformLayout(); Invalidate();
        }

        public bool HasSlider => _slider;
        public double SliderValue
        {
            get => _value;
            set { if (value.Equals(_value)) return; _value = value; if (_slider) Invalidate(SliderRect); }   // only the 10 px slider rect
        }
        public override Size GetPreferredSize(Size proposed) => new Size(Math.Max(60, proposed.Width), BoxHeight + (_slider ? SliderHeight : 0));
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The box leaves the arrow column free at the right but stays at least 20 px wide.
            Box.SetBounds(0, 0, Math.Max(20, Width - SpinWidth - 1), BoxHeight);
        }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Height = BoxHeight + (_slider ? SliderHeight : 0); }

        private Rectangle UpRect => new Rectangle(Width - SpinWidth, 0, SpinWidth, BoxHeight / 2);
        /// <summary>
        /// The down arrow takes the remaining height, so an odd box height is fully covered; e.g. a
        /// height of 21 splits into 10 and 11.
        /// </summary>
        private Rectangle DownRect => new Rectangle(Width - SpinWidth, BoxHeight / 2, SpinWidth, BoxHeight - BoxHeight / 2);
        private Rectangle SliderRect => new Rectangle(0, BoxHeight, Width, SliderHeight);
        /// <summary>
        /// The track is two pixels high, centred in the slider strip, inset 4 px at the left and
        /// stopping short of the arrow column, and it is at least one pixel wide.
        /// </summary>
        private Rectangle Track => new Rectangle(4, BoxHeight + SliderHeight / 2 - 1, Math.Max(1, Width - SpinWidth - 9), 2);

        /// <summary>
        /// Returns the codes used by _pressed; the slider strip counts only while the slider is on.
        /// </summary>
        private int Part(Point p) => UpRect.Contains(p) ? 1 : DownRect.Contains(p) ? -1
                                     : _slider && SliderRect.Contains(p) ? 2 : 0;
        private double ValueAt(int x)
        {
            var t = Track;
            // The pointer is clamped to the track, so dragging past an end reports min or max;
            // e.g. with a track from 4 to 104 and a range of 0 to 10, x = 54 gives 5.
            double u = Math.Max(0, Math.Min(1, (x - t.Left) / (double)Math.Max(1, t.Width)));
            return _min + u * (_max - _min);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            _pressed = Part(e.Location);
            if (_pressed == 1 || _pressed == -1)
            {
                Nudged?.Invoke(_pressed);
                // Each press restarts the timer at the long first delay, because the earlier ticks
                // shortened it to 55 ms.
                _repeat.Interval = 420; _repeat.Start();
                Invalidate();
            }
            else if (_pressed == 2)
            {
                Slid?.Invoke(ValueAt(e.X), false);
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // While the track is held, every move reports a new value, and the hover and cursor
            // updates are skipped.
            if (_pressed == 2) { Slid?.Invoke(ValueAt(e.X), false); return; }
            // While an arrow is held, the hover part stays as it was, so the highlight doesn't
            // follow the pointer.
            int p = _pressed != 0 ? _hover : Part(e.Location);
            if (p != _hover) { _hover = p; Invalidate(); }
            Cursor = p == 2 ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int was = _pressed;
            _pressed = 0; _repeat.Stop(); _hover = Part(e.Location);
            // Releasing the track sends one last value, taken at the release point, with finalise
            // set to true; releasing an arrow raises Released once, after any repeats.
            if (was == 2) Slid?.Invoke(ValueAt(e.X), true);
            else if (was != 0) Released?.Invoke();
            Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // The highlight stays while a button is held, so dragging off the control keeps the
            // pressed look.
            if (_hover != 0 && _pressed == 0) { _hover = 0; Invalidate(); }
        }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Box.Enabled = Enabled; if (!Enabled) { _pressed = 0; _repeat.Stop(); } Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The background takes the parent's colour, so the spaces around the arrows and slider
            // blend in.
            g.Clear(Parent?.BackColor ?? SystemColors.Window);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var ink = Enabled ? PanelChrome.Ink : SystemColors.GrayText;
            foreach (int dir in new[] { 1, -1 })            // two triangles, no borders
            {
                var r = dir == 1 ? UpRect : DownRect;
                if (_pressed == dir || _hover == dir)
                    using (var fill = new SolidBrush(_pressed == dir ? Color.FromArgb(196, 220, 244) : Color.FromArgb(232, 240, 250)))
                        g.FillRectangle(fill, r);
                // The triangle size is capped at 4 px and drops to a third of the arrow height for
                // small fonts.
                float cx = r.Left + r.Width / 2f, cy = r.Top + r.Height / 2f, s = Math.Min(4f, r.Height / 3f);
                var tri = dir == 1
                    ? new[] { new PointF(cx - s, cy + s / 2), new PointF(cx + s, cy + s / 2), new PointF(cx, cy - s / 2) }
                    : new[] { new PointF(cx - s, cy - s / 2), new PointF(cx + s, cy - s / 2), new PointF(cx, cy + s / 2) };
                using (var b = new SolidBrush(ink)) g.FillPolygon(b, tri);
            }
            if (!_slider) return;
            var t = Track;
            using (var line = new SolidBrush(PanelChrome.Line)) g.FillRectangle(line, t);
            // The value is clamped to the range, so a SliderValue outside min to max puts the
            // handle at an end.
            double f = Math.Max(0, Math.Min(1, (_value - _min) / (_max - _min)));
            int x = t.Left + (int)Math.Round(f * t.Width);
            using (var fill = new SolidBrush(Enabled ? PanelChrome.Accent : SystemColors.GrayText))
                g.FillRectangle(fill, t.Left, t.Top, x - t.Left, t.Height);
            float r2 = _pressed == 2 || _hover == 2 ? 4.5f : 3.5f;
            using (var hdl = new SolidBrush(Enabled ? PanelChrome.Accent : SystemColors.GrayText))
                g.FillEllipse(hdl, x - r2, t.Top + 1 - r2, 2 * r2, 2 * r2);
        }
        /// <summary>One arrow click — for testing.</summary>
        internal void NudgeForTest(int dir) { Nudged?.Invoke(dir); Released?.Invoke(); }
        /// <summary>One slider drag to a raw value — for testing.</summary>
        internal void SlideForTest(double value) { Slid?.Invoke(value, false); Slid?.Invoke(value, true); }
        /// <summary>
        /// Only the timer is disposed here; the text box is a child control and is disposed with
        /// the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing) _repeat.Dispose(); base.Dispose(disposing); }
    }
}
