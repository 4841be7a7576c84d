/*
 * Draws a world-space preview of the face outlines with the settings' image laid over them, and
 * turns mouse input into edits of that image and of the selected modifier. World coordinates map
 * to pixels through _view (the world point at the control centre) and _zoom, with Y flipped so
 * world up is screen up; ToScreen and ToWorld are exact inverses. Paint lays down the face fill,
 * the image, the fade band, the modifier overlay, the outline, the axes and the handles, in that
 * order, so later layers sit on top. Mouse down decides what a drag does (handle, image or pan),
 * mouse move applies it and raises Edited, and mouse up raises EditCommitted only if something
 * moved.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Pannable/zoomable preview of the faces with the image on top. Drag the image,
    /// Ctrl+wheel rotates it, Shift+wheel scales it, double-click refits the view.
    /// </summary>
    public class DisplaceCanvas : Control
    {
        object _selected;
        /// <summary>
        /// Image moves the settings' offset, Handle moves one modifier handle, Pan moves the view.
        /// </summary>
        enum Drag { None, Image, Handle, Pan }
        Drag _drag;                      // what a mouse drag does
        /// <summary>
        /// Set together with _dragHandle by ModifierOverlay.HitHandle on mouse down; cleared on
        /// mouse up.
        /// </summary>
        object _dragOwner;
        int _dragHandle;
        string _label;
        Vec2 _view;                      // world point at the control centre
        double _zoom = 3;                // pixels per world unit (first fit overrides)
        bool _needsFit = true;
        Bitmap _image;
        /// <summary>
        /// The byte array the cached _image was decoded from, compared by reference, so a new array
        /// reloads the bitmap even if its bytes are equal.
        /// </summary>
        byte[] _imageFor;
        bool _imageInverted;
        Point _last;
        /// <summary>
        /// Set once a drag actually changes something, so a click without movement commits nothing.
        /// </summary>
        bool _moved;
        Vec2 _grabWorld;                 // world point where the image drag started
        double _grabOffX, _grabOffY;     // image offset when the drag started

        public DisplaceSettings Settings { get; set; }
        public event Action Edited;          // on every change
        public event Action EditCommitted;   // change finished
        public event Action<object> SelectionRequested;   // an editable was picked on the canvas
        public object Selected   // a Modifier: outlined with handles, its reach shown
        {
            get { return _selected; }
            set { _selected = value; Invalidate(); }
        }
        public FaceOutline Outline { get; private set; }

        public DisplaceCanvas()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint, true);
            TabStop = true;
        }

        public void SetFace(FaceOutline outline, string label)
        {
            // Only the first non-null outline triggers a refit, so later face changes keep the
            // user's pan and zoom.
            bool firstFit = Outline == null && outline != null;
            Outline = outline;
            _label = label;
            if (firstFit) _needsFit = true;
            Invalidate();
        }

        public void FitView() { _needsFit = true; Invalidate(); }
        public Vec2 ViewCenter { get { return _view; } }   // the world point the panned view is centred on

        PointF ToScreen(Vec2 p)
        {
            // Example: Width 400, Height 300, _view (10,5), _zoom 3 maps world (20,5) to (200 +
            // 10·3, 150 − 0) = (230,150); Y is subtracted so larger world Y is higher on screen.
            return new PointF((float)(Width / 2.0 + (p.X - _view.X) * _zoom),
                              (float)(Height / 2.0 - (p.Y - _view.Y) * _zoom));
        }
        Vec2 ToWorld(Point pt)
        {
            return new Vec2(_view.X + (pt.X - Width / 2.0) / _zoom,
                            _view.Y - (pt.Y - Height / 2.0) / _zoom);
        }

        void Fit()
        {
            Vec2 lo = new Vec2(-50, -50), hi = new Vec2(50, 50);   // sensible default, no geometry
            if (Outline != null && !Outline.IsEmpty) { lo = Outline.Min; hi = Outline.Max; }
            _view = (lo + hi) * 0.5;
            // Fits the larger span with a 15% margin. Example: bounds 0..200 by 0..100 in a
            // 400×300 control gives min(2, 3)/1.15 ≈ 1.74 px per unit, centred on (100,50).
            // Max(1.0, …) keeps a zero-width span from dividing by zero.
            _zoom = Math.Max(0.001, Math.Min(Width / Math.Max(1.0, hi.X - lo.X),
                                             Height / Math.Max(1.0, hi.Y - lo.Y)) / 1.15);
            _needsFit = false;
        }

        // An exception thrown on WM_PAINT would leave the control unpainted. Log it instead;
        // a dropped paint is self-correcting on the next Invalidate.
        protected override void WndProc(ref Message m)
        {
            try { base.WndProc(ref m); }
            catch (Exception e) { Log.Error("Surface Displace", "canvas", e); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The finally records the paint time even when PaintCore throws.
            try { PaintCore(e); }
            finally { OpenTiming.Paint(sw.Elapsed.TotalMilliseconds); }
        }

        void PaintCore(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // A control this small has nothing useful to draw; the pending fit stays pending until
            // it has real size.
            if (Width < 2 || Height < 2) return;
            // Fitting waits for paint because it needs the current Width and Height.
            if (_needsFit) Fit();
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // The face as filled polygons.
            System.Drawing.Drawing2D.GraphicsPath face = null;
            if (Outline != null && !Outline.IsEmpty)
            {
                // Alternate (even-odd) fill leaves nested loops, such as holes, unfilled.
                face = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Alternate);
                foreach (var loop in Outline.Loops)
                    face.AddPolygon(loop.Select(ToScreen).ToArray());
                using (var brush = new SolidBrush(Color.FromArgb(235, 243, 255)))
                    g.FillPath(brush, face);
            }

            DrawImage(g, face);
            DrawFadeBand(g, face);

            // The selected modifier's region tints over both, the outline and the handles draw on top.
            Modifier selMod = _selected as Modifier;
            if (selMod != null) ModifierOverlay.DrawInfluence(g, selMod, Outline, Width, Height, ToWorld);
            DrawOutline(g);
            DrawAxes(g);
            FollowEdgesUi.DrawEdgePicks(g, Outline, _selected, ToScreen, Font);
            ModifierOverlay.DrawHandles(g, Editables(), _selected, ToScreen, _zoom);

            if (Outline == null)
                g.DrawString("No faces yet — pick them into the Faces box on the page.",
                             Font, Brushes.Gray, 8f, Height - 24f);
            if (Settings == null || Settings.ImagePng == null)
                g.DrawString("No image — click 'Load image…'.", Font, Brushes.Gray, 8f, Height - 42f);
            face?.Dispose();
        }

        /// <summary>The settings' image — what the overlay draws under the outline.</summary>
        void DrawImage(Graphics g, System.Drawing.Drawing2D.GraphicsPath face)
        {
            var s = Settings;
            if (s == null || s.ImagePng == null) return;
            // Rebuilds the cached bitmap only when the image bytes or the invert flag change; the
            // previous bitmap is disposed first.
            if (_imageFor != s.ImagePng || _imageInverted != s.Invert)
            {
                _image?.Dispose();
                using (var ms = new System.IO.MemoryStream(s.ImagePng))
                using (var src = new Bitmap(ms))
                    _image = s.Invert ? Inverted(src) : new Bitmap(src);
                _imageFor = s.ImagePng;
                _imageInverted = s.Invert;
            }
            int iw = _image.Width, ih = _image.Height;
            // The image's world width comes from the settings and the faces; its aspect is the bitmap's.
            string note;
            double w = Displacer.ImageWidth(s, Outline, out note);
            double ht = w * ih / iw;
            if (w <= 0) return;
            using (var m = new System.Drawing.Drawing2D.Matrix())
            {
                // Base transform: bitmap → world size about its own centre, then into the view.
                m.Scale((float)(w / iw), (float)(-ht / ih));
                m.Translate((float)(-w / 2), (float)(ht / 2), System.Drawing.Drawing2D.MatrixOrder.Append);
                // The remaining steps rotate by the settings' degrees, move to the offset relative
                // to the view, then apply the same zoom, Y flip and centring as ToScreen.
                m.Rotate((float)s.Rotation, System.Drawing.Drawing2D.MatrixOrder.Append);
                m.Translate((float)(s.OffsetX - _view.X), (float)(s.OffsetY - _view.Y),
                            System.Drawing.Drawing2D.MatrixOrder.Append);
                m.Scale((float)_zoom, (float)(-_zoom), System.Drawing.Drawing2D.MatrixOrder.Append);
                m.Translate(Width / 2f, Height / 2f, System.Drawing.Drawing2D.MatrixOrder.Append);

                int tx0 = 0, tx1 = 0, ty0 = 0, ty1 = 0;
                // Without tiling all four indices stay 0, so exactly one copy is drawn.
                if (s.Tile)   // which copies touch the view
                {
                    using (var inv = m.Clone())
                    {
                        // The inverse maps the control's corners back into bitmap pixel space;
                        // dividing by the bitmap size and flooring gives the tile indices the view
                        // touches, clamped to −20..20 so at most 41×41 copies are drawn at extreme
                        // zoom.
                        inv.Invert();
                        var corners = new[] { new PointF(0, 0), new PointF(Width, 0),
                                              new PointF(Width, Height), new PointF(0, Height) };
                        inv.TransformPoints(corners);
                        tx0 = Math.Max(-20, (int)Math.Floor(corners.Min(c => c.X) / iw));
                        tx1 = Math.Min(20, (int)Math.Floor(corners.Max(c => c.X) / iw));
                        ty0 = Math.Max(-20, (int)Math.Floor(corners.Min(c => c.Y) / ih));
                        ty1 = Math.Min(20, (int)Math.Floor(corners.Max(c => c.Y) / ih));
                    }
                }

                var save = g.Save();
                g.Transform = m;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                // First pass: every copy at a quarter strength.
                // Second pass: full strength, clipped to the face.
                using (var dim = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Matrix33 scales alpha, so every copy drawn in the first pass is a quarter as
                    // opaque.
                    dim.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.25f });
                    for (int pass = 0; pass < 2; pass++)
                    {
                        if (pass == 1)   // the face outline is the clip
                        {
                            // With no face there is nothing to clip to, so only the dimmed pass is
                            // drawn.
                            if (face == null) break;
                            // The face path is in screen pixels, so the clip is set after
                            // restoring the untransformed state and before applying m; a clip set
                            // in device space is not moved by the later transform.
                            g.Restore(save);
                            save = g.Save();
                            g.SetClip(face, System.Drawing.Drawing2D.CombineMode.Replace);
                            g.Transform = m;
                        }
                        for (int tx = tx0; tx <= tx1; tx++)
                            for (int ty = ty0; ty <= ty1; ty++)
                                g.DrawImage(_image, new Rectangle(tx * iw, ty * ih, iw, ih),
                                            0, 0, iw, ih, GraphicsUnit.Pixel,
                                            pass == 0 ? dim : null);
                    }
                }
                g.Restore(save);
            }
        }

        /// <summary>The image's colour negative, alpha kept.</summary>
        static Bitmap Inverted(Bitmap src)
        {
            // A fresh 32-bit ARGB bitmap keeps the source's alpha when the colour matrix is
            // applied.
            var dst = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(dst))
            using (var attrs = new System.Drawing.Imaging.ImageAttributes())
            {
                // The last row adds 1 to each colour after the −1 scale, so each channel becomes 1
                // − value (0.8 becomes 0.2), while the alpha row passes alpha through unchanged.
                attrs.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[]
                {
                    new[] { -1f, 0, 0, 0, 0 }, new[] { 0, -1f, 0, 0, 0 }, new[] { 0, 0, -1f, 0, 0 },
                    new[] { 0, 0, 0, 1f, 0 }, new[] { 1f, 1f, 1f, 0, 1f }   // negative on the colours, alpha kept
                }));
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height,
                            GraphicsUnit.Pixel, attrs);
            }
            return dst;
        }

        /// <summary>Where the fade band is, drawn in as nested strips along the real
        /// boundary, clipped to the face.</summary>
        void DrawFadeBand(Graphics g, System.Drawing.Drawing2D.GraphicsPath face)
        {
            var s = Settings;
            if (face == null) return;
            // One minus the falloff curve at a depth fraction x across the band.
            double Faded(double x) { return 1 - Falloff.Apply(s.FadeCurve, x); }
            if (s == null || s.EdgeFade <= 0) return;                 // no fade → nothing to show
            if (s.Output == DisplaceOutput.SurfaceBody && !s.FadeOuter) return;
            // g.Clip hands back a copy of the region, which is put back and disposed after the
            // strips are drawn.
            var was = g.Clip;
            g.SetClip(face, System.Drawing.Drawing2D.CombineMode.Intersect);
            // Eight pen strips centred on the real boundary edges; strip i is 2·EdgeFade·(i+1)/8
            // world units wide, so after clipping to the face it reaches (i+1)/8 of the band
            // inward.
            for (int i = 7; i >= 0; i--)   // widest strip first, the narrower ones on top
            {
                // Each strip's alpha is the drop in Faded to the next strip's midpoint; a point in
                // strip j is covered by strips j..7, whose shares telescope to about
                // Faded((j+0.5)/8), so the stacked tint roughly follows the curve, with 110 as the
                // full strength.
                double fi = i == 7 ? Faded((i + 0.5) / 8.0) : Faded((i + 0.5) / 8.0) - Faded((i + 1.5) / 8.0);
                // Negative differences, where the curve rises, are clamped to no tint, and fully
                // transparent strips are skipped.
                int a = (int)Math.Round(Math.Max(0, fi) * 110);
                if (a == 0) continue;
                using (var pen = new Pen(Color.FromArgb(a, 230, 110, 110), (float)(2 * s.EdgeFade * (i + 1) / 8 * _zoom)))
                {
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    Segments(g, pen, true);
                }
            }
            g.Clip = was;
            was.Dispose();
        }

        void DrawOutline(Graphics g)
        {
            if (Outline == null || Outline.IsEmpty) return;
            using (var solid = new Pen(Color.SteelBlue, 1.5f))
                Segments(g, solid, true);
            using (var dash = new Pen(Color.SteelBlue, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                Segments(g, dash, false);
            // The label sits just above the top-left corner of the outline's bounds.
            var corner = ToScreen(new Vec2(Outline.Min.X, Outline.Max.Y));
            if (_label != null) g.DrawString(_label, Font, Brushes.SteelBlue, corner.X + 2, corner.Y - 18);
        }

        void Segments(Graphics g, Pen pen, bool real)
        {
            for (int l = 0; l < Outline.Loops.Count; l++)
            {
                var loop = Outline.Loops[l];
                // Real[l][k] flags the edge from vertex k to the next one; the modulo closes each
                // loop back to its first vertex.
                for (int k = 0; k < loop.Length; k++)
                    if (Outline.Real[l][k] == real)
                        g.DrawLine(pen, ToScreen(loop[k]), ToScreen(loop[(k + 1) % loop.Length]));
            }
        }

        void DrawAxes(Graphics g)   // x and y arrows at the world origin
        {
            var o = ToScreen(new Vec2(0, 0));
            const float arrow = 30f;
            using (var x = new Pen(Color.IndianRed, 1.5f) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor })
            using (var y = new Pen(Color.SeaGreen, 1.5f) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor })
            {
                g.DrawLine(x, o.X, o.Y, o.X + arrow, o.Y);
                // Screen Y grows downward, so subtracting draws the arrow toward world +Y.
                g.DrawLine(y, o.X, o.Y, o.X, o.Y - arrow);
            }
        }

        /// <summary>Every editable of the plan — what the canvas may pick on.</summary>
        System.Collections.Generic.IEnumerable<object> Editables()
        {
            // Null settings or a null modifier list give an empty sequence, so callers can
            // enumerate without checks.
            return Settings?.Modifiers?.Cast<object>() ?? Enumerable.Empty<object>();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            _last = e.Location;
            _moved = false;
            // The grab point and the starting offset are recorded for any button; only an image
            // drag reads them.
            _grabWorld = ToWorld(e.Location);
            if (Settings != null) { _grabOffX = Settings.OffsetX; _grabOffY = Settings.OffsetY; }
            // Priority order: a modifier handle first, then an edge pick for the selection, then
            // the image with the left button, and any other button pans.
            if (e.Button == MouseButtons.Left && Settings != null
                && ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen,
                                              out _dragOwner, out _dragHandle))
            {
                _drag = Drag.Handle;          // live modifier: the handle it lives at
                if (_dragOwner != _selected) SelectionRequested?.Invoke(_dragOwner);  // grabbing another one selects it
            }
            else if (e.Button == MouseButtons.Left && Settings != null
                     && FollowEdgesUi.PickEdge(_selected, Outline, ToWorld(e.Location), _zoom))
            {
                _drag = Drag.None;            // an edge pick: the selection changed, so
                Invalidate();                 // the listeners hear of it now
                Edited?.Invoke();
                EditCommitted?.Invoke();
                // An edge pick is a complete edit, so it returns without capturing the mouse or
                // starting a drag.
                return;
            }
            else
                _drag = e.Button == MouseButtons.Left && Settings != null ? Drag.Image
                      : e.Button != MouseButtons.None ? Drag.Pan
                      : Drag.None;
            // Capture keeps mouse moves and the mouse up coming here while the pointer is outside
            // the control.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_drag == Drag.None)
            {
                object item; int k;
                // While hovering, the hand cursor shows over a handle, or over an outline side
                // when an EdgeDistance is selected.
                Cursor = ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen,
                                                   out item, out k)
                         || (_selected is EdgeDistance
                             && FollowEdgesUi.SideAt(Outline, ToWorld(e.Location), _zoom) != null)
                         ? Cursors.Hand : Cursors.Default;
                return;
            }
            var now = ToWorld(e.Location);
            // The step is measured in world units; subtracting it from the view keeps the world
            // point under the cursor fixed while panning.
            Vec2 delta = now - ToWorld(_last);
            _last = e.Location;
            if (_drag == Drag.Pan) { _view = _view - delta; Invalidate(); return; }
            if (_drag == Drag.Handle)
            {
                ModifierOverlay.SetHandle(_dragOwner, _dragHandle, now);
                _moved = true; Invalidate(); Edited?.Invoke(); return;
            }
            // Dragging the image sets the offset to its start value plus the world distance from
            // the grab point, rounded to two decimals, so the image follows the cursor.
            Vec2 total = now - _grabWorld;
            // Measuring from the grab point rather than summing steps keeps the two-decimal
            // rounding from accumulating over the drag.
            Settings.OffsetX = Math.Round(_grabOffX + total.X, 2);
            Settings.OffsetY = Math.Round(_grabOffY + total.Y, 2);
            _moved = true; Invalidate(); Edited?.Invoke();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Pans never commit, and neither does a grab with no movement.
            if ((_drag == Drag.Image || _drag == Drag.Handle) && _moved) EditCommitted?.Invoke();
            _drag = Drag.None; _dragOwner = null; Capture = false;
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e) { FitView(); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Only the wheel direction counts, so each event is one step whatever its delta.
            int dir = Math.Sign(e.Delta);
            if (Settings != null && (Control.ModifierKeys & Keys.Control) != 0)
            {
                // Each step rotates the image 5 degrees.
                Settings.Rotation = Math.Round(Settings.Rotation + 5 * dir, 2);
                Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke();
            }
            else if (Settings != null && (Control.ModifierKeys & Keys.Shift) != 0)
            {
                // Each step scales the image width by 1.1 or 1/1.1 (10 becomes 11 and back to 10),
                // never below 0.1.
                Settings.ImageWidth = Math.Round(Math.Max(0.1, Settings.ImageWidth * (dir > 0 ? 1.1 : 1 / 1.1)), 2);
                Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke();
            }
            else
            {
                var before = ToWorld(e.Location);
                // Zoom steps by a factor of 1.2, clamped to 0.001..10000 pixels per unit.
                _zoom = Math.Max(0.001, Math.Min(10000, _zoom * (dir > 0 ? 1.2 : 1 / 1.2)));
                // Adds the shift between the world point under the cursor before and after the
                // zoom, so that point stays under the cursor.
                _view = _view + before - ToWorld(e.Location);   // zoom about the cursor
                Invalidate();
            }
        }
    }
}
