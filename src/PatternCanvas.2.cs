/*
 * Shows a pattern composed from PatternSettings over a face outline as a flat, zoomable drawing,
 * and turns mouse input into edits of those settings. SetFace and every edit call Recompose, which
 * rebuilds Composed, Stats and Error; painting then maps model points to pixels through _view and
 * _zoom. A mouse-down picks one drag mode, each move applies its model-space delta and calls
 * Changed (recompose, then Edited), and mouse-up raises EditCommitted only if that drag really
 * changed something. Fitting the view is put off until the next paint, because it needs the
 * control's current size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A flat preview of the composed pattern over the picked faces. The pattern, the handles of the
    /// editable items and the generators can be dragged; the wheel zooms, or turns and scales the pattern.
    /// Drawing stops after a cap so the page stays usable on very large patterns.
    /// </summary>
    public class PatternCanvas : Control
    {
        /// <summary>
        /// Recompose does nothing while this is null. Assigning it neither recomposes nor repaints
        /// by itself.
        /// </summary>
        public PatternSettings Settings { get; set; }
        object _selected;
        /// <summary>
        /// The setter repaints because the selection decides which overlays are drawn, whose
        /// handles come first in hit tests, and what the wheel turns or scales.
        /// </summary>
        public object Selected { get { return _selected; } set { _selected = value; Invalidate(); } }

        /// <summary>The settings were changed by a drag; the page rebuilds the preview.</summary>
        public event Action Edited;

        /// <summary>Raised once a drag that changed something has finished, so one move is one undo step.</summary>
        public event Action EditCommitted;

        /// <summary>A click picked an editable item; the page selects it. Carries the clicked object.</summary>
        public event Action<object> SelectionRequested;

        public FaceOutline Outline { get; private set; }
        public string OutlineLabel { get; private set; }

        /// <summary>No more shapes than this are drawn.</summary>
        const int MaxDrawnShapes = 50000;

        /// <summary>
        /// Null before the first successful compose and after any failed one.
        /// </summary>
        public List<ComposedShape> Composed { get; private set; }
        public ComposeStats Stats { get; private set; }
        /// <summary>
        /// Message of the last failed Recompose, or null after a success. While set, the paint
        /// shows it on top and leaves out the legend.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Extents passed to SetFace. They give the cover size for automatic pattern sizing and the
        /// fit bounds when there is no outline.
        /// </summary>
        Vec2? _extMin, _extMax;
        /// <summary>
        /// _view is the model point at the centre of the control; _zoom is pixels per model unit.
        /// </summary>
        Vec2 _view;
        double _zoom = 3;
        /// <summary>
        /// Starts true so the first paint fits the view to whatever face is known by then.
        /// </summary>
        bool _needsFit = true;

        enum Drag { None, Pattern, Handle, Pan, Generator }
        /// <summary>
        /// Drag state lasts from mouse-down to mouse-up. _dragOwner is the object whose handle or
        /// body is being moved, and _last is the previous pointer position, used to turn moves into
        /// deltas.
        /// </summary>
        Drag _drag;
        object _dragOwner;
        int _dragHandle;
        bool _dragMoved;
        Point _last;

        /// <summary>
        /// Double buffering and AllPaintingInWmPaint avoid flicker while dragging. Selectable plus
        /// TabStop let OnMouseDown call Focus, which the control needs to receive wheel events.
        /// </summary>
        public PatternCanvas()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint, true);
            TabStop = true;
        }

        /// <summary>
        /// The view is refitted only when extents go from none to some. Later face changes keep the
        /// user's pan and zoom, but every call recomposes.
        /// </summary>
        public void SetFace(FaceOutline outline, Vec2? min, Vec2? max, string label)
        {
            bool first = !_extMin.HasValue && min.HasValue;
            Outline = outline;
            _extMin = min;
            _extMax = max;
            OutlineLabel = label;
            if (first)
                _needsFit = true;
            Recompose();
        }

        public string FitNote { get; private set; }

        /// <summary>Composes any settings against the current face, as the canvas itself does.</summary>
        public Func<PatternSettings, List<ComposedShape>> Composer()
        {
            var outline = Outline;
            Vec2? min = _extMin, max = _extMax;
            return s =>
            {
                // With no extents the cover size falls back to 100 model units.
                double cover = min.HasValue ? Pattern2D.CoverSize(min.Value, max.Value) : 100;
                double w = s.PatternWidth > 0 ? s.PatternWidth : Pattern2D.AutoSize(s, cover);
                double h = s.PatternHeight > 0 ? s.PatternHeight : Pattern2D.AutoSize(s, cover);
                string fit;
                return PatternComposer.ComposeFitted(s, w, h, outline, out fit);
            };
        }

        /// <summary>
        /// Any exception from the composer, or the Scale check, is caught and turned into Error.
        /// The control repaints in every case, so the message or the new shapes show at once.
        /// </summary>
        public void Recompose()
        {
            if (Settings == null)
                return;
            try
            {
                var s = Settings;
                if (s.Scale <= 0)
                    throw new ArgumentException("Scale must be > 0.");
                // A width or height greater than zero is used as given. Zero or less means the
                // size is worked out by AutoSize from the cover size.
                double cover = _extMin.HasValue ? Pattern2D.CoverSize(_extMin.Value, _extMax.Value) : 100;
                double w = s.PatternWidth > 0 ? s.PatternWidth : Pattern2D.AutoSize(s, cover);
                double h = s.PatternHeight > 0 ? s.PatternHeight : Pattern2D.AutoSize(s, cover);
                string fit;
                Composed = PatternComposer.ComposeFitted(s, w, h, Outline, out fit);
                FitNote = fit;
                Stats = ComposeStats.Of(Composed);
                Error = null;
            }
            catch (Exception ex)
            {
                Composed = null;
                Stats = null;
                Error = ex.Message;
            }
            Invalidate();
        }

        /// <summary>
        /// Only sets the flag. Fit runs inside the next paint, once Width and Height are known.
        /// </summary>
        public void FitView()
        {
            _needsFit = true;
            Invalidate();
        }

        /// <summary>Where the centre of the view is, in model space.</summary>
        public Vec2 ViewCenter { get { return _view; } }

        #region View

        /// <summary>
        /// Screen Y grows downward, so model Y is flipped. Example: a 400×300 control with _view
        /// (0,0) and _zoom 3 maps the model point (10,5) to (230,135).
        /// </summary>
        PointF ToScreen(Vec2 p)
        {
            return new PointF(
                (float)(Width / 2.0 + (p.X - _view.X) * _zoom),
                (float)(Height / 2.0 - (p.Y - _view.Y) * _zoom));
        }

        /// <summary>
        /// Exact inverse of ToScreen, taken from whole-pixel input. With the same numbers, pixel
        /// (230,135) maps back to (10,5).
        /// </summary>
        Vec2 ToWorld(Point pt)
        {
            return new Vec2(_view.X + (pt.X - Width / 2.0) / _zoom,
                            _view.Y - (pt.Y - Height / 2.0) / _zoom);
        }

        /// <summary>
        /// Bounds come from the outline if it has any, else from the extents, else a 100×100 square
        /// around the origin. Spans are held to at least 1 to avoid dividing by zero. Example: a
        /// 100×50 face in a 400×300 control gives min(4,6)/1.15 ≈ 3.48 pixels per unit, which
        /// leaves a border around the face.
        /// </summary>
        void Fit()
        {
            Vec2 lo = _extMin ?? new Vec2(-50, -50), hi = _extMax ?? new Vec2(50, 50);
            if (Outline != null && !Outline.IsEmpty)
            {
                lo = Outline.Min;
                hi = Outline.Max;
            }
            _view = (lo + hi) * 0.5;
            double w = Math.Max(1, hi.X - lo.X), h = Math.Max(1, hi.Y - lo.Y);
            _zoom = Math.Max(0.001, Math.Min(Width / w, Height / h) / 1.15);
            _needsFit = false;
        }

        #endregion

        #region Painting

        /// <summary>
        /// Paint time is reported from the finally block, so a paint that throws is still timed.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var timing = System.Diagnostics.Stopwatch.StartNew();
            try { PaintCore(e); }
            finally { AdvancedSurfaceTools.OpenTiming.Paint(timing.Elapsed.TotalMilliseconds); }
        }

        void PaintCore(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Returns before Fit, so a minimised or collapsed control does not fit to a zero size;
            // the flag stays set until a real paint happens.
            if (Width < 2 || Height < 2)
                return;
            if (_needsFit)
                Fit();

            int count = Composed == null ? 0 : Composed.Count;
            // Anti-aliasing is switched off from 5000 shapes upward to keep large previews
            // responsive.
            g.SmoothingMode = count < 5000 ? SmoothingMode.AntiAlias : SmoothingMode.None;

            DrawFace(g);
            // Over a selection of faces (Sites set) the guides are left out.
            bool card = Outline?.Sites != null;

            if (!card) DrawKeepOuts(g);
            if (!card)
            {
                var sel = _selected as Modifier;
                if (sel != null)
                    ModifierOverlay.DrawInfluence(g, sel, Outline, Width, Height, ToWorld);
            }
            if (!card && (_selected as PointGenerator) != null)
                DrawGenerator(g, (PointGenerator)_selected);
            if (!card) DrawAxes(g);
            DrawShapes(g);
            if (!card && Settings != null)
                FollowEdgesUi.DrawSides(g, Outline, Settings.FollowEdges, _selected, ToScreen, Font);
            if (!card && Settings != null)
                FollowEdgesUi.DrawEdgePicks(g, Outline, _selected, ToScreen, Font);
            // Called even over a selection of faces, where Editables is empty, so no handles
            // appear there.
            ModifierOverlay.DrawHandles(g, Editables(), _selected, ToScreen, _zoom);

            // The banner is left out when an error is shown, because the error text takes the same
            // top-left spot.
            if (card && Error == null)
            {
                using (var bg = new SolidBrush(Color.FromArgb(235, BackColor)))
                {
                    var box = new RectangleF(8, 8, Width - 16, 40);
                    g.FillRectangle(bg, box);
                    g.DrawString("On model: the shapes lie on the part itself. This view only shows them side by side, " +
                                 "one each — see them on the part with the page's Preview (or Full preview now).",
                                 Font, Brushes.SteelBlue, box);
                }
            }

            // Drawn last so it sits over everything else. The early return also leaves out the
            // legend.
            if (Error != null)
            {
                g.DrawString("⚠ " + Error, Font, Brushes.Firebrick, new RectangleF(8, 8, Width - 16, 60));
                return;
            }
            // Passes 22 when there is no face, which is the same case in which DrawFace writes its
            // hint line near the bottom.
            if (!card && count > 0)
                PanelChrome.DrawLegend(g, Font, ClientSize, Legend(), Outline == null || Outline.IsEmpty ? 22 : 0);
        }

        /// <summary>
        /// Only called when Composed has shapes. Its fate groups and colours match the pens chosen
        /// in DrawShapes, so each entry names a colour that is really on screen.
        /// </summary>
        List<PanelChrome.LegendEntry> Legend()
        {
            // Only the colours that are actually drawn are named.
            bool made = false, leftOut = false, offFaces = false, hidden = false;
            foreach (var q in Composed)
            {
                switch (q.Fate)
                {
                    case ShapeFate.Kept: made = true; break;
                    case ShapeFate.Border:
                    case ShapeFate.KeepOut: leftOut = true; break;
                    case ShapeFate.Hidden:
                    case ShapeFate.Overlap: hidden = true; break;
                    default: offFaces = true; break;
                }
            }

            var items = new List<PanelChrome.LegendEntry>();
            if (made)
                items.Add(new PanelChrome.LegendEntry(Color.FromArgb(25, 25, 25), "made", true, false));
            if (leftOut)
                items.Add(new PanelChrome.LegendEntry(Color.FromArgb(235, 140, 140), "left out: border / keep-out", true, false));
            if (hidden)
                items.Add(new PanelChrome.LegendEntry(Color.FromArgb(190, 190, 190), "hidden", true, true));
            if (offFaces)
                items.Add(new PanelChrome.LegendEntry(Color.FromArgb(205, 205, 205), "off the faces", true, false));
            // The margin entry is half-transparent, like the strip DrawFace paints. It is listed
            // whenever the margin is positive, whether or not a face is shown.
            if ((Settings?.Margin ?? 0) > 0)
                items.Add(new PanelChrome.LegendEntry(Color.FromArgb(110, 230, 120, 120), "margin", false, false));
            return items;
        }

        /// <summary>
        /// The patterned face, shaded.
        /// </summary>
        GraphicsPath FacePath()
        {
            // Alternate (even-odd) filling leaves loops that lie inside another loop unshaded, so
            // holes in a face show as holes.
            var path = new GraphicsPath(FillMode.Alternate);
            foreach (var loop in Outline.Loops)
                path.AddPolygon(loop.Select(ToScreen).ToArray());
            return path;
        }

        void DrawFace(Graphics g)
        {
            if (Outline == null || Outline.IsEmpty)
            {
                g.DrawString("No faces yet — pick them into the Faces box on the page.", Font,
                    Brushes.Gray, 8, Height - 24);
                return;
            }
            PointF loBase;

            using (var path = FacePath())
            {
                using (var shade = new SolidBrush(Color.FromArgb(235, 243, 255)))
                    g.FillPath(shade, path);

                // The margin, drawn as a strip along the real edges, clipped to the inside of the face.
                double m = Settings ==  null ? 0 : Settings.Margin;
                // The pen is twice the margin wide and centred on each edge. Clipping to the face
                // keeps only the inner half, so the visible strip is the margin wide. Example:
                // margin 2 at zoom 3 gives a 12-pixel pen, of which 6 pixels show.
                if (m > 0)
                {
                    // The old clip is put back afterwards so that the edge strokes and all later
                    // drawing are not limited to the face.
                    var oldClip = g.Clip;
                    g.SetClip(path, CombineMode.Intersect);
                    using (var pen = new Pen(Color.FromArgb(70, 230, 120, 120), (float)(2 * m * _zoom)))
                    {
                        pen.LineJoin = LineJoin.Round;
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        DrawSegments(g, pen, true);
                    }
                    g.Clip = oldClip;
                }
            }

            // Real edges are drawn solid after the shading and the margin so that they stay on
            // top.
            using (var pen = new Pen(Color.SteelBlue, 1.5f))
                DrawSegments(g, pen, true);

            // Segments that are not real edges are dashed.
            using (var pen = new Pen(Color.SteelBlue, 1) { DashStyle = DashStyle.Dash })
                DrawSegments(g, pen, false);

            // Minimum X with maximum Y is the top-left corner of the face bounds on screen,
            // because Y is flipped.
            loBase = ToScreen(new Vec2(Outline.Min.X, Outline.Max.Y));
            if (OutlineLabel != null)
                g.DrawString(OutlineLabel, Font, Brushes.SteelBlue, loBase.X + 2, loBase.Y - 18);
        }

        /// <summary>
        /// Real[l][i] flags the segment from point i to point i+1 of loop l. The modulo closes each
        /// loop back to its first point.
        /// </summary>
        void DrawSegments(Graphics g, Pen pen, bool real)
        {
            for (int l = 0; l < Outline.Loops.Count; l++)
            {
                var loop = Outline.Loops[l];
                var reals = Outline.Real[l];
                for (int i = 0; i < loop.Length; i++)
                    if (reals[i] == real)
                        g.DrawLine(pen, ToScreen(loop[i]), ToScreen(loop[(i + 1) % loop.Length]));
            }
        }

        /// <summary>
        /// Nothing is drawn for sketch patterns. The halo pen is twice the margin wide and centred
        /// on the zone outline, so it reaches one margin outside and one inside the zone. Disabled
        /// zones are drawn fainter and dashed, and get no halo.
        /// </summary>
        void DrawKeepOuts(Graphics g)
        {
            if (Settings == null || Settings.Kind == PatternKind.Sketch)
                return;
            // Each zone is hatched, with a halo as wide as the margin around an enabled one.
            float strokeScreen = (float)(2 * Math.Max(0, Settings.Margin) * _zoom);
            foreach (var k in Settings.KeepOuts)
            {
                // Compared by reference, so only the exact selected zone gets the thicker outline.
                bool picked = (object)k == _selected;
                using (var fill = new HatchBrush(HatchStyle.BackwardDiagonal,
                           Color.FromArgb(k.Enabled ? 140 : 50, 200, 80, 80), Color.Transparent))
                using (var halo = new Pen(Color.FromArgb(k.Enabled ? 50 : 20, 230, 120, 120), strokeScreen) { LineJoin = LineJoin.Round })
                using (var pen = new Pen(Color.FromArgb(k.Enabled ? 220 : 90, 190, 60, 60), picked ? 2 : 1)
                    { DashStyle = k.Enabled ? DashStyle.Solid : DashStyle.Dash })
                {
                    if (k is KeepOutRectangle ko)
                    {
                        // The corners are sorted so the rectangle is the same whichever way its
                        // two corners were entered. Top-left on screen is min X with max Y, which
                        // keeps the width and height positive.
                        var a = ToScreen(new Vec2(Math.Min(ko.X1, ko.X2), Math.Max(ko.Y1, ko.Y2)));
                        var b = ToScreen(new Vec2(Math.Max(ko.X1, ko.X2), Math.Min(ko.Y1, ko.Y2)));
                        var r = new RectangleF(a.X, a.Y, b.X - a.X, b.Y - a.Y);
                        if (strokeScreen > 0 && k.Enabled) g.DrawRectangle(halo, r.X, r.Y, r.Width, r.Height);
                        g.FillRectangle(fill, r);
                        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    }
                    else if (k is KeepOutCircle ci)
                    {
                        var c = ToScreen(new Vec2(ci.X, ci.Y));
                        float r = (float)(ci.Radius * _zoom);
                        var rect = new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r);
                        if (strokeScreen > 0 && k.Enabled) g.DrawEllipse(halo, rect);
                        g.FillEllipse(fill, rect);
                        g.DrawEllipse(pen, rect);
                    }
                }
            }
        }

        /// <summary>
        /// Drawn at the model origin, 30 pixels long whatever the zoom. The labels switch to U and
        /// V in UV mapping mode.
        /// </summary>
        void DrawAxes(Graphics g)
        {
            var o = ToScreen(new Vec2(0, 0));
            bool uv = Settings?.Mode == MappingMode.UV;
            using (var pen = new Pen(Color.IndianRed, 1.5f))
            using (var pen2 = new Pen(Color.SeaGreen, 1.5f))
            {
                g.DrawLine(pen, o.X, o.Y, o.X + 30, o.Y);
                g.DrawLine(pen2, o.X, o.Y, o.X, o.Y - 30);
            }
            g.DrawString(uv ? "U" : "X", Font, Brushes.IndianRed, o.X + 32, o.Y - 8);
            g.DrawString(uv ? "V" : "Y", Font, Brushes.SeaGreen, o.X - 5, o.Y - 48);
        }

        /// <summary>
        /// The off-screen margin is twice the shape diameter in pixels plus 4, so a shape centred
        /// just outside the view whose outline reaches inside is still drawn. Example: Size 1,
        /// Scale 2 and zoom 3 give a diameter of 6 pixels and a 16-pixel margin.
        /// </summary>
        void DrawShapes(Graphics g)
        {
            if (Composed == null)
                return;
            double diamScreen = Settings.Size * Settings.Scale * _zoom;
            double view = diamScreen * 2 + 4;

            int drawn = 0;
            using (var ink = new Pen(Color.FromArgb(25, 25, 25), 1.0f))
            using (var red = new Pen(Color.FromArgb(235, 140, 140), 1.0f))
            using (var note = new Pen(Color.FromArgb(205, 205, 205), 1.0f))
            using (var hid = new Pen(Color.FromArgb(225, 225, 225), 1.0f) { DashStyle = DashStyle.Dot })
            foreach (var s in Composed)
            {
                var sc = ToScreen(s.Center);
                // A sketch draws every shape; otherwise shapes well outside the view are skipped.
                if (Settings.Kind != PatternKind.Sketch && (sc.X < -view || sc.Y < -view || sc.X > Width + view || sc.Y > Height + view))
                    continue;
                // The cap counts only shapes that pass the view test. Once 50000 have been drawn
                // the rest are skipped. Legend, banner and error are drawn by PaintCore after this
                // returns, so they still appear.
                if (++drawn > MaxDrawnShapes)
                    return;

                Pen pen;
                switch (s.Fate)
                {
                    case ShapeFate.Kept: pen = ink; break;
                    case ShapeFate.Border:
                    case ShapeFate.KeepOut: pen = red; break;
                    case ShapeFate.Hidden:
                    case ShapeFate.Overlap: pen = hid; break;
                    default: pen = note; break;
                }

                // A kept shape's closed band pieces get a quiet fill under their strokes.
                if (s.Fate == ShapeFate.Kept && s.Pieces.Any(p => p.Band && p.Closed && p.Points.Length >= 3))
                using (var path = new GraphicsPath(FillMode.Winding))
                {
                    foreach (var p in s.Pieces.Where(p => p.Band && p.Closed && p.Points.Length >= 3))
                        path.AddPolygon(p.Points.Select(ToScreen).ToArray());
                    using (var fill = new SolidBrush(Color.FromArgb(70, 25, 25, 25)))
                        g.FillPath(fill, path);
                }

                foreach (var piece in s.Pieces)
                {
                    var pts = piece.Points.Select(ToScreen).ToArray();
                    // A piece with a single point cannot be stroked, so it is shown as a 4-pixel
                    // dot in the shape's colour.
                    if (pts.Length == 1)
                    {
                        using (var b = new SolidBrush(pen.Color))
                            g.FillEllipse(b, pts[0].X - 2, pts[0].Y - 2, 4, 4);
                    }
                    else if (piece.Closed)
                        g.DrawPolygon(pen, pts);
                    else
                        g.DrawLines(pen, pts);
                }

                if (Settings.HasBody)
                    using (var b = new SolidBrush(pen.Color))
                        g.FillEllipse(b, sc.X - 1.5f, sc.Y - 1.5f, 3, 3);
            }
        }

        /// <summary>
        /// Order is modifiers, then keep-outs, then generators. The same sequence feeds hit testing
        /// and handle drawing. It is empty for sketches and over a selection of faces, which makes
        /// nothing draggable there.
        /// </summary>
        IEnumerable<object> Editables()
        {
            if (Settings == null || Settings.Kind == PatternKind.Sketch)
                return Enumerable.Empty<object>();
            // Over a selection of faces nothing is draggable.
            if (Outline != null && Outline.Sites != null)
                return Enumerable.Empty<object>();
            return Settings.Modifiers.Cast<object>()
                .Concat(Settings.KeepOuts)
                .Concat(Settings.UsesGenerators ? Settings.Generators.Cast<object>() : Enumerable.Empty<object>());
        }
        #endregion

        #region Mouse

        /// <summary>Moves a handle exactly as a drag at this screen point would - for tests, without faking the mouse.</summary>
        internal void DragForTest(Vec2 from, Vec2 to)
        {
            var a = ToScreen(from);
            var b = ToScreen(to);
            var p = new Point((int)Math.Round(a.X), (int)Math.Round(a.Y));
            var q = new Point((int)Math.Round(b.X), (int)Math.Round(b.Y));
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, (p.X + q.X) / 2, (p.Y + q.Y) / 2, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, q.X, q.Y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, q.X, q.Y, 0));
        }

        /// <summary>
        /// The enabled generator whose curves' bounds hold the point, if any - the smallest wins,
        /// with the selected one favoured.
        /// </summary>
        PointGenerator GeneratorAt(Point pt)
        {
            if (Settings == null || Outline == null || Outline.IsEmpty)
                return null;
            var frame = PatternComposer.Frame(Outline, 0, 0);
            PointGenerator best = null;
            double bestArea = double.MaxValue;
            foreach (var g in Settings.Generators.Where(g => g.Enabled && g.HandleCount > 0))
            {
                List<(Vec2[] Pts, bool Closed)> curves;
                try { curves = PointGenerators.Curves(g, frame); }
                catch (Exception) { continue; }
                var pts = curves.SelectMany(c => c.Pts).Select(ToScreen).ToList();
                if (pts.Count == 0)
                    continue;
                float x0 = pts.Min(p => p.X) - 6, x1 = pts.Max(p => p.X) + 6;
                float y0 = pts.Min(p => p.Y) - 6, y1 = pts.Max(p => p.Y) + 6;
                if (pt.X < x0 || pt.X > x1 || pt.Y < y0 || pt.Y > y1)
                    continue;
                double a = (double)(x1 - x0) * (y1 - y0) * (ReferenceEquals(g, _selected) ? 0.5 : 1.0);
                if (a < bestArea)
                {
                    bestArea = a;
                    best = g;
                }
            }
            return best;
        }

        /// <summary>
        /// Failures to build curves draw nothing. Only the first 2000 curves are drawn, and curves
        /// with fewer than two points are skipped.
        /// </summary>
        void DrawGenerator(Graphics g, PointGenerator gen)
        {
            if (Outline == null || Outline.IsEmpty)
                return;
            List<(Vec2[] Pts, bool Closed)> curves;
            try { curves = PointGenerators.Curves(gen, PatternComposer.Frame(Outline, 0, 0)); }
            catch (Exception) { return; }
            using (var pen = new Pen(Color.FromArgb(120, Color.Teal), 1f))
                foreach (var (pts, closed) in curves.Take(2000))
                {
                    if (pts.Length < 2)
                        continue;
                    var s = pts.Select(ToScreen).ToArray();
                    if (closed)
                        g.DrawPolygon(pen, s);
                    else
                        g.DrawLines(pen, s);
                }
        }

        /// <summary>
        /// Focus is taken so that later wheel events reach this control. The checks run in order:
        /// picking an edge, then a follow-edge side, then handles, then generators, and last the
        /// whole pattern.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            _last = e.Location;
            _dragMoved = false;

            // A click on an edge that is not on a handle picks that edge for the selection.
            FollowEdge followHit;
            object hitOwner;
            int hitHandle;
            if (e.Button == MouseButtons.Left && Settings != null &&
                !ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out hitOwner, out hitHandle) &&
                FollowEdgesUi.PickEdge(_selected, Outline, ToWorld(e.Location), _zoom))
            {
                // An edge pick is a whole edit in one click, so Edited and EditCommitted are both
                // raised here and no drag starts.
                _drag = Drag.None;
                Invalidate();
                Edited?.Invoke();
                EditCommitted?.Invoke();
                return;
            }
            // Follow-edge picking is skipped over a selection of faces, just as Editables is empty
            // there.
            if (e.Button == MouseButtons.Left && Settings != null && Outline?.Sites == null)
                if ((followHit = _selected as FollowEdge) != null && FollowEdgesUi.Pick(followHit, Outline, ToWorld(e.Location), _zoom))
                {
                    _drag = Drag.None;
                    Invalidate();
                    Edited?.Invoke();
                    EditCommitted?.Invoke();
                    return;
                }

            if (e.Button == MouseButtons.Left)
            {
                // Every editable's handles are candidates; grabbing another's handle selects it.
                if (ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out _dragOwner, out _dragHandle))
                {
                    _drag = Drag.Handle;
                    if (!ReferenceEquals(_dragOwner, _selected))
                        SelectionRequested?.Invoke(_dragOwner);
                }
                else
                {
                    // A generator under the pointer, or else the selected one, is dragged; otherwise the
                    // whole pattern is.
                    if (Settings != null && Settings.UsesGenerators)
                    {
                        // Falling back to the selected generator means that, while a generator is
                        // selected, a left drag anywhere away from handles moves it rather than
                        // the pattern.
                        var hit = GeneratorAt(e.Location) ?? _selected as PointGenerator;
                        if (hit != null)
                        {
                            _drag = Drag.Generator;
                            _dragOwner = hit;
                            if (!ReferenceEquals(hit, _selected))
                                SelectionRequested?.Invoke(hit);
                            return;
                        }
                    }
                    _drag = Drag.Pattern;
                }
            }
            else if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle)
                _drag = Drag.Pan;
        }

        /// <summary>
        /// With no drag under way, the move only sets the cursor. Otherwise the pixel delta is
        /// turned into model units, with Y negated. A zero delta is ignored, so a click without
        /// movement leaves _dragMoved false and commits nothing.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_drag == Drag.None)
            {
                object dummy;
                int dummyHandle;
                Cursor = ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out dummy, out dummyHandle) ? Cursors.Hand
                    : ((_selected is FollowEdge || _selected is EdgeDistance) && FollowEdgesUi.SideAt(Outline, ToWorld(e.Location), _zoom) != null) ? Cursors.Hand
                    : (Settings != null && Settings.UsesGenerators && GeneratorAt(e.Location) != null) ? Cursors.SizeAll
                    : Cursors.Default;
                return;
            }
            double dx = (e.X - _last.X) / _zoom;
            double dy = -(e.Y - _last.Y) / _zoom;
            if (dx == 0 && dy == 0)
                return;
            _last = e.Location;
            _dragMoved = true;

            switch (_drag)
            {
                case Drag.Pattern:
                    if (Settings != null)
                    {
                        // Rounded to 3 decimals so that the offsets stored in the settings stay
                        // short.
                        Settings.OffsetX = Math.Round(Settings.OffsetX + dx, 3);
                        Settings.OffsetY = Math.Round(Settings.OffsetY + dy, 3);
                        Changed();
                    }
                    break;
                case Drag.Handle:
                    // The owner is whatever the drag began on, not whatever is selected.
                    ModifierOverlay.SetHandle(_dragOwner, _dragHandle, ToWorld(e.Location));
                    Changed();
                    break;
                case Drag.Generator:
                    if (_dragOwner is PointGenerator) { ((PointGenerator)_dragOwner).MoveBy(new Vec2(dx, dy)); Changed(); }
                    break;
                case Drag.Pan:
                    // Subtracting the delta moves the view against the pointer, so the drawing
                    // follows the hand.
                    _view -= new Vec2(dx, dy);
                    Invalidate();
                    break;
            }
        }

        /// <summary>
        /// Pans never commit, and neither do edit drags that did not move. Both leave the undo
        /// history alone.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragMoved && (_drag == Drag.Pattern || _drag == Drag.Handle || _drag == Drag.Generator))
                EditCommitted?.Invoke();
            _drag = Drag.None;
            _dragOwner = null;
        }

        /// <summary>
        /// Only the sign of the delta is used, so one event is one step whatever its size. Every
        /// branch, plain zoom included, does nothing while Settings is null.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int clicks = Math.Sign(e.Delta);
            if (clicks == 0 || Settings == null)
                return;
            // A selected generator takes the wheel: it turns (Ctrl) or grows (Shift) without moving.
            var gen = Settings.UsesGenerators ? _selected as PointGenerator : null;
            if (gen != null && (ModifierKeys & Keys.Control) != 0)
            {
                // A commit is raised only when RotateBy or ScaleBy reports a change.
                if (gen.RotateBy(5 * clicks))
                {
                    Changed();
                    EditCommitted?.Invoke();
                }
                return;
            }
            if (gen != null && (ModifierKeys & Keys.Shift) != 0)
            {
                if (gen.ScaleBy(Math.Pow(1.05, clicks)))
                {
                    Changed();
                    EditCommitted?.Invoke();
                }
                return;
            }
            if ((ModifierKeys & Keys.Control) != 0)
            {
                // Steps of 5 degrees, kept within -180 to 180. Example: 178 + 5 = 183 becomes
                // -177.
                double a = Settings.Rotation + 5 * clicks;
                if (a > 180)
                    a -= 360;
                if (a < -180)
                    a += 360;
                Settings.Rotation = a;
                Changed();
                EditCommitted?.Invoke();
            }
            else if ((ModifierKeys & Keys.Shift) != 0)
            {
                // Steps of a factor of 1.05, rounded to 4 decimals. Example: 1 becomes 1.05 going
                // up and 0.9524 going down.
                Settings.Scale = Math.Round(Settings.Scale * Math.Pow(1.05, clicks), 4);
                Changed();
                EditCommitted?.Invoke();
            }
            else
            {
                // The model point under the pointer is taken before zooming, and the view is then
                // moved so that the same point stays under the pointer. Zoom steps by a factor of
                // 1.2 and is held between 0.001 and 2000; for example 3 becomes 3.6.
                var anchor = ToWorld(e.Location);
                _zoom = Math.Max(0.001, Math.Min(2000, _zoom * Math.Pow(1.2, clicks)));
                _view += anchor - ToWorld(e.Location);
                Invalidate();
            }
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            FitView();
        }

        /// <summary>
        /// Recomposes before raising Edited, so handlers already see the new Composed, Stats and
        /// Error.
        /// </summary>
        void Changed()
        {
            Recompose();
            Edited?.Invoke();
        }
        #endregion
    }
}
