/*
 * Draws a picked face's outline in a 2D world frame, overlays the source strip's footprint as
 * placed by WrapPlacement, and lets the mouse edit that placement by writing to Settings. SetFace
 * supplies the outline and fallback extents, and OnPaint maps world points to pixels through the
 * shared _view and _zoom. Mouse handlers either change the view (pan, zoom) or change Settings
 * (offset, rotation, scale). Edited is raised while the placement changes, and EditCommitted when
 * a change is finished.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>The picked face's outline (the target). The source strip's footprint can be dragged on it (the screen's +y is world +y, so the offset moves the strip the way it appears to move).</summary>
    public class WrapCanvas : Control
    {
        public WrapSettings Settings { get; set; }
        public event Action Edited;
        public event Action EditCommitted;
        public FaceOutline Outline { get; private set; }

        /// <summary>
        /// Fallback extents that Fit uses when there is no outline or it is empty.
        /// </summary>
        private Vec2 _extMin = new Vec2(-50, -50);
        private Vec2 _extMax = new Vec2(50, 50);
        private string _label;
        /// <summary>
        /// _view is the world point shown at the control's centre, and _zoom is pixels per world
        /// unit.
        /// </summary>
        private Vec2 _view;
        private double _zoom = 3;
        /// <summary>
        /// Fitting waits until OnPaint so that it uses the control's real Width and Height.
        /// </summary>
        private bool _needsFit = true;

        private enum Drag { None, Move, Pan }
        private Drag _drag = Drag.None;
        private Point _last;
        private bool _moved;

        public WrapCanvas()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint, true);
            TabStop = true;
        }

        public void SetFace(FaceOutline outline, Vec2 min, Vec2 max, string label)
        {
            // Only the change from no outline to an outline triggers an automatic fit, so later
            // SetFace calls keep the user's pan and zoom.
            bool first = Outline == null && outline != null;
            Outline = outline;
            _extMin = min;
            _extMax = max;
            _label = label;
            if (first) _needsFit = true;
            Invalidate();
        }

        public void FitView()
        {
            _needsFit = true;
            Invalidate();
        }

        private PointF ToScreen(Vec2 p)
        {
            // Y is flipped so world +y points up on screen; with a 200x100 control, _view (0,0)
            // and zoom 3, the point (10,5) lands at (130,35).
            return new PointF((float)(Width / 2.0 + (p.X - _view.X) * _zoom),
                              (float)(Height / 2.0 - (p.Y - _view.Y) * _zoom));
        }

        private Vec2 ToWorld(Point pt)
        {
            // Exact inverse of ToScreen: with the same settings, pixel (130,35) maps back to
            // (10,5).
            return new Vec2(_view.X + (pt.X - Width / 2.0) / _zoom, _view.Y - (pt.Y - Height / 2.0) / _zoom);
        }

        private void Fit()
        {
            Vec2 lo = _extMin, hi = _extMax;
            if (Outline != null && !Outline.IsEmpty) { lo = Outline.Min; hi = Outline.Max; }
            _view = (lo + hi) * 0.5;
            // Fits the tighter axis with a 15% margin, and Math.Max(1, …) guards degenerate
            // extents; for 100x100 extents in a 400x300 control, min(4,3)/1.15 gives about 2.61.
            _zoom = Math.Max(0.001, Math.Min(Width / Math.Max(1, hi.X - lo.X),
                                             Height / Math.Max(1, hi.Y - lo.Y)) / 1.15);
            _needsFit = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // While either side is under 2 pixels nothing is drawn and a pending fit stays pending
            // until the control has a usable size.
            if (Width < 2 || Height < 2) return;
            if (_needsFit) Fit();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (Outline != null && !Outline.IsEmpty)
            {
                // Alternate (even-odd) filling turns nested loops into holes.
                using (var path = new GraphicsPath(FillMode.Alternate))
                {
                    foreach (Vec2[] loop in Outline.Loops)
                        path.AddPolygon(loop.Select(ToScreen).ToArray());
                    using (var fill = new SolidBrush(Color.FromArgb(235, 243, 255))) g.FillPath(fill, path);
                }
                // Edges flagged true in Outline.Real are drawn solid, and all others are drawn
                // dashed.
                using (var real = new Pen(Color.SteelBlue, 1.5f)) Segments(g, real, true);
                using (var phantom = new Pen(Color.SteelBlue, 1f) { DashStyle = DashStyle.Dash })
                    Segments(g, phantom, false);
                // The label sits just above the top-left corner of the outline's bounds.
                PointF right = ToScreen(new Vec2(Outline.Min.X, Outline.Max.Y));
                if (_label != null) g.DrawString(_label, Font, Brushes.SteelBlue, right.X + 2, right.Y - 18);
            }
            if (Settings != null && Settings.Footprint.Count > 0)
            {
                // An exception from building or applying the placement is shown as a message and
                // does not abort the paint.
                try
                {
                    var placement = new WrapPlacement(Settings, Outline);
                    // The test rectangle reaches 50 pixels past every edge, and a footprint
                    // polyline is drawn only if at least one of its vertices falls inside it.
                    var rect = new RectangleF(-50, -50, Width + 100, Height + 100);
                    using (var pen = new Pen(Color.FromArgb(200, 210, 90, 30), 1.2f))
                        foreach (Vec2[] line in placement.Footprint(Settings))
                        {
                            var p = line.Select(ToScreen).ToArray();
                            if (p.Length >= 2 && p.Any(rect.Contains)) g.DrawLines(pen, p);
                        }
                    // The source bounds' four corners are passed through the placement with a zero
                    // second argument and drawn as a dotted frame.
                    PointF[] frame = new[]
                    {
                        new Vec3(Settings.SourceMinX, Settings.SourceMinY, 0),
                        new Vec3(Settings.SourceMaxX, Settings.SourceMinY, 0),
                        new Vec3(Settings.SourceMaxX, Settings.SourceMaxY, 0),
                        new Vec3(Settings.SourceMinX, Settings.SourceMaxY, 0) }
                        .Select(p => placement.Apply(p, new Vec2(0, 0)))
                        .Select(q => ToScreen(new Vec2(q.X, q.Y))).ToArray();
                    using (var pen = new Pen(Color.FromArgb(150, 210, 90, 30), 1f) { DashStyle = DashStyle.Dot })
                        g.DrawPolygon(pen, frame);
                }
                catch (Exception ex) { g.DrawString("⚠ " + ex.Message, Font, Brushes.Firebrick, 8, Height - 42); }
            }
            // Axis arrows at the world origin, each 30 pixels long: red along +x and green along
            // +y (screen up).
            PointF o = ToScreen(new Vec2(0, 0));
            using (var pen = new Pen(Color.IndianRed, 1.5f) { EndCap = LineCap.ArrowAnchor })
            using (var pen2 = new Pen(Color.SeaGreen, 1.5f) { EndCap = LineCap.ArrowAnchor })
            {
                g.DrawLine(pen, o.X, o.Y, o.X + 30, o.Y);
                g.DrawLine(pen2, o.X, o.Y, o.X, o.Y - 30);
            }
            if (Outline == null)
                g.DrawString("No target faces yet — pick them into the Target faces box on the page.", Font, Brushes.Gray, 8, Height - 24);
            else if (Settings == null || Settings.Footprint.Count == 0)
                g.DrawString("No source — model a body on the Front plane (height along +Z), pick it into the Source body box on the page.", Font, Brushes.Gray, 8, Height - 24);
        }

        private void Segments(Graphics g, Pen pen, bool real)
        {
            for (int li = 0; li < Outline.Loops.Count; li++)
            {
                Vec2[] loop = Outline.Loops[li];
                // The modulo closes each loop, so edge i runs from vertex i to vertex i+1, and the
                // last edge returns to vertex 0.
                for (int i = 0; i < loop.Length; i++)
                    if (Outline.Real[li][i] == real)
                        g.DrawLine(pen, ToScreen(loop[i]), ToScreen(loop[(i + 1) % loop.Length]));
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            _last = e.Location;
            _moved = false;
            // Left button with Settings present moves the strip. A left press without Settings, or
            // any other button, pans.
            _drag = e.Button == MouseButtons.Left && Settings != null ? Drag.Move : e.Button == MouseButtons.None ? Drag.None : Drag.Pan;
            // Capturing the mouse keeps move and up events arriving even after the cursor leaves
            // the control.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_drag == Drag.None) return;
            // The delta is in world units, so the strip follows the cursor at any zoom; panning
            // subtracts it so the world point under the cursor stays put.
            Vec2 d = ToWorld(e.Location) - ToWorld(_last);
            _last = e.Location;
            if (_drag == Drag.Pan) { _view -= d; Invalidate(); return; }
            // The offset is rounded to 2 decimals on every move event, so each step's rounding
            // accumulates.
            Settings.OffsetX = Math.Round(Settings.OffsetX + d.X, 2);
            Settings.OffsetY = Math.Round(Settings.OffsetY + d.Y, 2);
            _moved = true;
            Invalidate();
            Edited?.Invoke();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A click without movement commits nothing.
            if (_drag == Drag.Move && _moved) EditCommitted?.Invoke();
            _drag = Drag.None;
            Capture = false;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) { FitView(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Only the sign of Delta is used, so each wheel event is one step whatever its size.
            int d = Math.Sign(e.Delta);
            if (Settings != null && (ModifierKeys & Keys.Control) != 0)
            {
                // Ctrl is tested before Shift, so Ctrl+Shift rotates. Each step turns 5 units and
                // is committed at once.
                Settings.Rotation = Math.Round(Settings.Rotation + 5 * d, 2);
                Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke();
                return;
            }
            if (Settings != null && (ModifierKeys & Keys.Shift) != 0)
            {
                // Scale grows or shrinks by a factor of 1.05, floored at 0.01 and rounded to 4
                // decimals; 1 becomes 1.05 and then 1.1025.
                Settings.Scale = Math.Round(Math.Max(0.01, Settings.Scale * (d > 0 ? 1.05 : 1 / 1.05)), 4);
                Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke();
                return;
            }
            Vec2 world = ToWorld(e.Location);
            _zoom = Math.Max(0.001, Math.Min(10000, _zoom * (d > 0 ? 1.2 : 1 / 1.2)));
            // The view is shifted by the difference between the cursor's world point before and
            // after the zoom, so that point stays under the cursor.
            _view += (world - ToWorld(e.Location));
            Invalidate();
        }
    }
}
