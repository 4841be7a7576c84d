/*
 * Draws a face outline and the composed pattern shapes in a pannable, zoomable top-down view, and
 * turns mouse input into edits of the pattern settings. SetFace and Recompose size the pattern,
 * compose it against the outline, and cache the draw radius and per-shape period shifts that
 * painting reuses. Each paint refits the view when a fit is pending. It then layers the face,
 * keep-outs, overlays, axes, shapes, edge aids, handles and legend. Mouse down picks the drag
 * kind, mouse move applies it and recomposes through Changed, and mouse up leaves draft mode,
 * recomposes once and raises EditCommitted if the drag moved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>The selected face viewed from above, in real units. Shapes laid over the
    /// face outline show whether they stay inside it, where they cross the edge, and
    /// what the margin rule would drop.</summary>
    public class PatternCanvas : Control
    {
        /// <summary>The selected modifier, keep-out or generator, whose handles are drawn.</summary>
        object _selected;
        /// <summary>
        /// Which kind of drag the press started: set in OnMouseDown, applied step by step in
        /// OnMouseMove, and reset to None in OnMouseUp.
        /// </summary>
        private enum Drag { None, Pattern, Handle, Pan, Generator }

        /// <summary>The most shapes drawn in one paint; shapes beyond it are not drawn.</summary>
        private const int MaxDrawnShapes = 50000;
        /// <summary>
        /// Both ends are set together by SetFace. While null, sizing uses a cover size of 100, and
        /// Fit frames a 100-unit square about the origin.
        /// </summary>
        private Vec2? _extMin, _extMax;          // footprint extent (null without a face)
        /// <summary>
        /// Recompose returns at once while this is null, so no shapes appear until settings are
        /// assigned and a recompose runs.
        /// </summary>
        public PatternSettings Settings { get; set; }

        /// <summary>
        /// Double buffering with AllPaintingInWmPaint keeps drag repaints from flickering.
        /// Selectable and TabStop let the canvas take the focus that OnMouseDown asks for.
        /// </summary>
        public PatternCanvas()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint, true);
            TabStop = true;
        }

        /// <summary>A composer bound to the current face outline and extent, sizing each
        /// settings' pattern the same way the preview does.</summary>
        public Func<PatternSettings, List<ComposedShape>> Composer()
        {
            // The outline reference and extent are captured now, so the returned function keeps
            // composing against this face even after a later SetFace.
            FaceOutline outline = Outline;
            Vec2? min = _extMin, max = _extMax;    // the face's own size when there is no outline yet
            return settings =>
            {
                // Same sizing rule as Recompose: a width or height of zero or less in the settings
                // means auto-size from the face's cover size.
                double w = min.HasValue ? Pattern2D.CoverSize(min.Value, max.Value) : 100.0;
                double sw = settings.PatternWidth > 0 ? settings.PatternWidth : Pattern2D.AutoSize(settings, w);
                double sh = settings.PatternHeight > 0 ? settings.PatternHeight : Pattern2D.AutoSize(settings, w);
                // The fit note is thrown away here; only the shapes are returned.
                string _;
                return PatternComposer.ComposeFitted(settings, sw, sh, outline, out _);
            };
        }

        public FaceOutline Outline { get; private set; }
        public string OutlineLabel { get; private set; }
        /// <summary>
        /// Null after a failed compose, with Error holding the message; painting then skips the
        /// shapes and shows the error.
        /// </summary>
        public List<ComposedShape> Composed { get; private set; }
        public ComposeStats Stats { get; private set; }
        public string Error { get; private set; }

        /// <summary>The world point at the middle of the view.</summary>
        public Vec2 ViewCenter => _view;
        /// <summary>
        /// Given the overlay's hint for the current selection on every paint.
        /// </summary>
        public readonly CanvasHint ContextHint = new CanvasHint();

        /// <summary>
        /// Raised after each recompose caused by an edit, including every mouse-move step of a
        /// drag; EditCommitted marks only the finished edit.
        /// </summary>
        public event Action Edited;

        /// <summary>A change the author made to a shape — a point or a zone was dragged.
        /// Not raised by a pan, a zoom, or code assigning Selected: those are navigation
        /// or replies to a change that is already happening.</summary>
        public event Action EditCommitted;

        /// <summary>Recomposes and raises Edited after a shape was changed elsewhere.</summary>
        internal void LiveEdit() { Changed(); }

        /// <summary>Clicked a handle that belongs to a different item than the one
        /// selected — the page switches its selection to that item.</summary>
        public event Action<object> SelectionRequested;

        /// <summary>The item whose handles are drawn and edited.</summary>
        public object Selected { get { return _selected; } set { _selected = value; Invalidate(); } }
        /// <summary>The note from fitting the shapes to the face, if any.</summary>
        public string FitNote { get; private set; }
        /// <summary>Sets the face outline, its extent and label; the first extent refits
        /// the view.</summary>
        public void SetFace(FaceOutline outline, Vec2? min, Vec2? max, string label)
        {
            // True only when no extent was known and one arrives now, so later faces keep the
            // current pan and zoom.
            bool firstSize = _extMin == null && min.HasValue;
            Outline = outline; _extMin = min; _extMax = max; OutlineLabel = label;
            if (firstSize) _needsFit = true;   // the first real face scales the face to fill the view
            Recompose();
        }

        /// <summary>
        /// Any exception, including a scale of zero or less, clears Composed and Stats and stores
        /// the message in Error instead of propagating. Either way the control is repainted.
        /// </summary>
        public void Recompose()
        {
            if (Settings == null) return;
            try
            {
                var s = Settings;
                if (s.Scale <= 0) throw new ArgumentException("Scale must be > 0.");
                // Example: with no face the cover is 100, and a PatternWidth of 0 asks AutoSize
                // for a width based on that 100.
                double cover = _extMin.HasValue ? Pattern2D.CoverSize(_extMin.Value, _extMax.Value) : 100.0;
                double w = s.PatternWidth > 0 ? s.PatternWidth : Pattern2D.AutoSize(s, cover);
                double h = s.PatternHeight > 0 ? s.PatternHeight : Pattern2D.AutoSize(s, cover);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                Composed = PatternComposer.ComposeFitted(s, w, h, Outline, out string fitNote);
                // Recomputed on every compose so painting can cull shapes without walking every
                // point each time.
                _reach = Reach(Composed);
                _wrap = WrapShifts(Composed, Outline, s.Kind);
                DragTrace.Add("canvas: compose", sw.Elapsed.TotalMilliseconds);
                FitNote = fitNote;
                Stats = ComposeStats.Of(Composed);
                Error = null;
            }
            catch (Exception ex)
            {
                // Stats are cleared with the shapes so nothing shows counts for a pattern that
                // failed to compose.
                Composed = null; Stats = null; Error = ex.Message;
            }
            Invalidate();
        }

        /// <summary>Reframes the view on the face (double-click).</summary>
        public void FitView() { _needsFit = true; Invalidate(); }

        // ---------- coordinates ----------

        private double _zoom = 3.0;  // pixels per unit
        /// <summary>
        /// Starts true so the first paint frames the view; SetFace sets it on the first real
        /// extent, and FitView sets it on demand.
        /// </summary>
        private bool _needsFit = true;
        /// <summary>
        /// Together with _zoom this is the whole view state; panning and wheel zoom change only
        /// these two.
        /// </summary>
        private Vec2 _view;    // world point at the control's centre

        /// <summary>
        /// World Y grows upward and screen Y downward, hence the minus. Example: a 400×300 control
        /// with _view (10,0) and zoom 3 maps world (20,5) to (200+30, 150−15) = (230,135).
        /// </summary>
        private PointF ToScreen(Vec2 p) => new PointF(
            (float)(Width / 2.0 + (p.X - _view.X) * _zoom),
            (float)(Height / 2.0 - (p.Y - _view.Y) * _zoom));

        /// <summary>
        /// The inverse of ToScreen, used for hit points and for keeping the point under the cursor
        /// fixed while zooming.
        /// </summary>
        private Vec2 ToWorld(Point pt) => new Vec2(
            _view.X + (pt.X - Width / 2.0) / _zoom,
            _view.Y - (pt.Y - Height / 2.0) / _zoom);

        /// <summary>
        /// Prefers the outline's bounds over the stored extent. A side under one unit counts as
        /// one, so a degenerate face cannot blow the zoom up.
        /// </summary>
        private void Fit()
        {
            var lo = _extMin ?? new Vec2(-50, -50);
            var hi = _extMax ?? new Vec2(50, 50);
            if (Outline != null && !Outline.IsEmpty) { lo = Outline.Min; hi = Outline.Max; }
            _view = (lo + hi) * 0.5;
            double sizeX = Math.Max(1, hi.X - lo.X), sizeY = Math.Max(1, hi.Y - lo.Y);
            // The 1.15 divisor leaves slack around the face. Example: a 200×100 face in a 460×230
            // control gives min(2.3, 2.3)/1.15 = 2 pixels per unit.
            _zoom = Math.Max(0.001, Math.Min(Width / sizeX, Height / sizeY) / 1.15);
            _needsFit = false;
        }

        // ---------- drawing ----------

        protected override void OnPaint(PaintEventArgs e)
        {
            // The finally block reports the paint time even when PaintCore throws.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { PaintCore(e); }
            finally { OpenTiming.Paint(sw.Elapsed.TotalMilliseconds); DragTrace.Add("canvas: paint", sw.Elapsed.TotalMilliseconds); }
        }

        private void PaintCore(PaintEventArgs e)
        {
            var g = e.Graphics;
            // A collapsed control is not drawn, and Fit is not run against its near-zero size.
            if (Width < 2 || Height < 2) return;
            if (_needsFit) Fit();
            int drawCount = Composed?.Count ?? 0;
            // Anti-aliasing is dropped at 5000 shapes or more, and during draft drags, to keep
            // repaints quick.
            g.SmoothingMode = (drawCount < 5000 && !EdgeFlow.Draft) ? SmoothingMode.AntiAlias : SmoothingMode.None;

            DrawFace(g);
            // Outline.Sites being set marks the on-model case. Keep-outs, influence, generators,
            // axes, edge aids and legend are skipped, and Editables returns nothing, so no handles
            // are drawn.
            bool onModel = Outline?.Sites != null;
            if (!onModel) DrawKeepOuts(g);
            if (!onModel && _selected is Modifier modifier)
                ModifierOverlay.DrawInfluence(g, modifier, Outline, Width, Height, ToWorld);
            if (!onModel && _selected is PointGenerator generator)
                DrawGenerator(g, generator);
            if (!onModel) DrawAxes(g);
            // Shapes go over the face and keep-outs, and handles are drawn after them so they stay
            // on top.
            DrawShapes(g);
            if (!onModel && Settings != null)
                FollowEdgesUi.DrawSides(g, Outline, Settings.FollowEdges, _selected, ToScreen, Font);
            if (!onModel && Settings != null)
                FollowEdgesUi.DrawEdgePicks(g, Outline, _selected, ToScreen, Font);
            ContextHint.Note(this, ModifierOverlay.ContextHint(_selected, Outline));
            ModifierOverlay.DrawHandles(g, Editables(), _selected, ToScreen, _zoom);

            // On a real body the shapes sit on the model itself; say so.
            if (onModel && Error == null)
            {
                // The banner is filled with the back colour at alpha 235, so shapes beneath it
                // still show faintly.
                using (var back = new SolidBrush(Color.FromArgb(235, BackColor)))
                {
                    var rect = new RectangleF(8, 8, Width - 16, 40f);
                    g.FillRectangle(back, rect);
                    g.DrawString("On model: the shapes lie on the part itself. This view only shows them side by side, one each — see them on the part with the page's Preview (or Full preview now).",
                        Font, Brushes.SteelBlue, rect);
                }
            }

            // An error is printed over the top of the view and ends the paint before the legend,
            // since there are no shapes to explain.
            if (Error != null) { g.DrawString("⚠ " + Error, Font, Brushes.Firebrick, new RectangleF(8, 8, Width - 16, 60)); return; }

            // The legend is lifted 22 pixels when there is no face, clearing the "No faces yet"
            // line drawn at the bottom.
            if (!onModel && drawCount > 0)
                PanelChrome.DrawLegend(g, Font, ClientSize, Legend(), Outline == null || Outline.IsEmpty ? 22 : 0);
        }

        /// <summary>
        /// Only fates present in Composed get an entry, grouped the way DrawShapes colours them.
        /// Border and KeepOut share the cut colour, Hidden and Overlap share the hidden one, and
        /// any other fate counts as off the faces. The margin entry depends on the settings, not
        /// the shapes.
        /// </summary>
        private List<PanelChrome.LegendEntry> Legend()
        {
            bool kept = false, cut = false, off = false, hid = false;
            foreach (var cs in Composed)
                switch (cs.Fate)
                {
                    case ShapeFate.Kept: kept = true; break;
                    case ShapeFate.Border: case ShapeFate.KeepOut: cut = true; break;
                    case ShapeFate.Hidden: case ShapeFate.Overlap: hid = true; break;
                    default: off = true; break;
                }
            var entries = new List<PanelChrome.LegendEntry>();
            if (kept) entries.Add(new PanelChrome.LegendEntry(Color.FromArgb(25, 25, 25), "made", true, false));
            if (cut) entries.Add(new PanelChrome.LegendEntry(Color.FromArgb(235, 140, 140), "left out: border / keep-out", true, false));
            if (hid) entries.Add(new PanelChrome.LegendEntry(Color.FromArgb(190, 190, 190), "hidden", true, true));
            if (off) entries.Add(new PanelChrome.LegendEntry(Color.FromArgb(205, 205, 205), "off the faces", true, false));
            if ((Settings?.Margin ?? 0) > 0)
                entries.Add(new PanelChrome.LegendEntry(Color.FromArgb(110, 230, 120, 120), "margin", false, false));
            return entries;
        }

        /// <summary>
        /// Alternate fill makes inner loops cut holes in the outer loop, so openings in the face
        /// stay unfilled.
        /// </summary>
        private GraphicsPath FacePath()
        {
            var path = new GraphicsPath(FillMode.Alternate);
            foreach (var loop in Outline.Loops)
                path.AddPolygon(loop.Select(ToScreen).ToArray());
            return path;
        }

        /// <summary>The face, its real edges (solid) and virtual edges (dashed). When the
        /// settings carry a margin, the band it strips away is hatched inside the face.</summary>
        private void DrawFace(Graphics g)
        {
            // Without a face, only a prompt is drawn; FacePath and DrawSegments assume a non-empty
            // outline.
            if (Outline == null || Outline.IsEmpty)
            {
                g.DrawString("No faces yet — pick them into the Faces box on the page.", Font, Brushes.Gray, 8, Height - 24);
                return;
            }
            using (var path = FacePath())
            using (var fill = new SolidBrush(Color.FromArgb(235, 243, 255)))
            {
                g.FillPath(fill, path);
                // The band is made by stroking the real edges with a pen twice the margin wide and
                // clipping to the face, so only the inner half shows. A margin of 2 at zoom 3
                // gives a 12-pixel pen and a 6-pixel band.
                double marginDepth = Settings?.Margin ?? 0;
                if (marginDepth > 0)
                {
                    // The clip is saved and restored so the outline strokes that follow are not
                    // clipped to the face.
                    var oldClip = g.Clip;
                    g.SetClip(path, CombineMode.Intersect);
                    using (var hatch = new Pen(Color.FromArgb(70, 230, 120, 120), (float)(2 * marginDepth * _zoom))
                         { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                        DrawSegments(g, hatch, real: true);
                    g.Clip = oldClip;
                    oldClip.Dispose();
                }
            }
            // Real edges are drawn solid and thicker, virtual edges dashed; DrawSegments picks
            // each set by its flag.
            using (var outline = new Pen(Color.SteelBlue, 1.5f)) DrawSegments(g, outline, real: true);
            using (var virt = new Pen(Color.SteelBlue, 1.0f) { DashStyle = DashStyle.Dash }) DrawSegments(g, virt, real: false);
            // The top-left corner of the outline's bounds on screen; the label sits just above it.
            var lo = ToScreen(new Vec2(Outline.Min.X, Outline.Max.Y));
            if (OutlineLabel != null) g.DrawString(OutlineLabel, Font, Brushes.SteelBlue, lo.X + 2, lo.Y - 18);
        }

        /// <summary>
        /// Each edge runs from a vertex to the next, with the last wrapping back to the first.
        /// Outline.Real is read as one flag array per loop, aligned with that loop's vertices.
        /// </summary>
        private void DrawSegments(Graphics g, Pen pen, bool real)
        {
            for (int l = 0; l < Outline.Loops.Count; l++)
            {
                var loop = Outline.Loops[l]; var realFlags = Outline.Real[l];
                for (int i = 0; i < loop.Length; i++)
                    if (realFlags[i] == real)
                        g.DrawLine(pen, ToScreen(loop[i]), ToScreen(loop[(i + 1) % loop.Length]));
            }
        }

        /// <summary>Hatched polygons, rectangles and circles where the author put
        /// keep-out zones, with the margin band around the ones that count.</summary>
        private void DrawKeepOuts(Graphics g)
        {
            // Sketch patterns show no keep-outs, matching Editables, which offers no handles for
            // them.
            if (Settings == null || Settings.Kind == PatternKind.Sketch) return;
            // The band pen is twice the margin in pixels, so half of it falls outside the zone's
            // edge. A negative margin counts as zero and draws no band.
            float widthPx = (float)(2 * Math.Max(0, Settings.Margin) * _zoom);
            // Zones that do not count are drawn faded and dashed, and polygons get their margin
            // band only when they count.
            foreach (var (item, z, countable) in Settings.KeepOutItems())
            {
                // The selected zone gets a 2-pixel outline instead of 1.
                bool selected = item == _selected;
                using (var fill = new HatchBrush(HatchStyle.BackwardDiagonal, Color.FromArgb(countable ? 140 : 50, 200, 80, 80), Color.Transparent))
                using (var band = new Pen(Color.FromArgb(countable ? 50 : 20, 230, 120, 120), widthPx) { LineJoin = LineJoin.Round })
                using (var line = new Pen(Color.FromArgb(countable ? 220 : 90, 190, 60, 60), selected ? 2 : 1)
                    { DashStyle = countable ? DashStyle.Solid : DashStyle.Dash })
                {
                    if (z is KeepOutPolygon p)
                    {
                        // A polygon with fewer than three points cannot be filled, so it is
                        // skipped; the using blocks still dispose the pens and brush.
                        var pts = p.Polygon(0).Select(ToScreen).ToArray();
                        if (pts.Length < 3) continue;
                        if (widthPx > 0 && countable) g.DrawPolygon(band, pts);   // the edge band
                        g.FillPolygon(fill, pts); g.DrawPolygon(line, pts);
                    }
                    else if (z is KeepOutRectangle r)
                    {
                        // The corners may come in any order. Min and max pick the on-screen
                        // top-left and bottom-right, with the larger world Y at the top.
                        var tl = ToScreen(new Vec2(Math.Min(r.X1, r.X2), Math.Max(r.Y1, r.Y2)));
                        var br = ToScreen(new Vec2(Math.Max(r.X1, r.X2), Math.Min(r.Y1, r.Y2)));
                        var sr = new RectangleF(tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
                        if (widthPx > 0 && z.Enabled) g.DrawRectangle(band, sr.X, sr.Y, sr.Width, sr.Height);
                        g.FillRectangle(fill, sr); g.DrawRectangle(line, sr.X, sr.Y, sr.Width, sr.Height);
                    }
                    else if (z is KeepOutCircle c)
                    {
                        // The radius is scaled by zoom, and the ellipse is drawn in its bounding
                        // square about the screen centre.
                        var centre = ToScreen(new Vec2(c.X, c.Y)); float radius = (float)(c.Radius * _zoom);
                        var sr = new RectangleF(centre.X - radius, centre.Y - radius, 2 * radius, 2 * radius);
                        if (widthPx > 0 && z.Enabled) g.DrawEllipse(band, sr);
                        g.FillEllipse(fill, sr); g.DrawEllipse(line, sr);
                    }
                }
            }
        }

        /// <summary>
        /// Fixed 30-pixel arrows at the world origin, labelled U and V in UV mapping and X and Y
        /// otherwise; they keep their size at any zoom.
        /// </summary>
        private void DrawAxes(Graphics g)
        {
            var o = ToScreen(new Vec2(0, 0));
            bool usingUv = Settings?.Mode == MappingMode.UV;
            using (var red = new Pen(Color.IndianRed, 1.5f))
            using (var green = new Pen(Color.SeaGreen, 1.5f))
            {
                g.DrawLine(red, o.X, o.Y, o.X + 30, o.Y);
                g.DrawLine(green, o.X, o.Y, o.X, o.Y - 30);
            }
            g.DrawString(usingUv ? "U" : "X", Font, Brushes.IndianRed, o.X + 32, o.Y - 8);
            g.DrawString(usingUv ? "V" : "Y", Font, Brushes.SeaGreen, o.X - 5, o.Y - 48);
        }

        // ---------- fast raster path ----------

        private LineRaster _raster;
        /// <summary>
        /// The largest distance from any shape's centre to one of its points, in world units; set
        /// on each compose by Reach.
        /// </summary>
        private double _reach;
        /// <summary>
        /// The per-shape X shift in world units from WrapShifts, indexed like Composed, or null
        /// when the outline has no period.
        /// </summary>
        private double[] _wrap;
        /// <summary>
        /// The raster is created on first use by DrawShapesFast and owned by the canvas, so it is
        /// released here.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing) { _raster?.Dispose(); _raster = null; } base.Dispose(disposing); }

        /// <summary>Same visual as the GDI+ path, drawn by the raster: one-pixel
        /// strokes, pen-coloured round points, and any shape that falls outside the
        /// control by more than its draw radius skipped.</summary>
        private bool DrawShapesFast(Graphics g, double margin)
        {
            // Only while dragging, without a body, and with no band pieces to fill.
            if (!EdgeFlow.Draft || Settings.HasBody) return false;
            // One band piece anywhere needs the GDI+ fill, so the whole paint falls back to the
            // slower path in DrawShapes.
            foreach (var cs in Composed) foreach (var pc in cs.Pieces) if (pc.Band) return false;
            if (_raster == null) _raster = new LineRaster();
            _raster.Begin(Width, Height);
            int kept = LineRaster.Argb(Color.FromArgb(25, 25, 25));
            int cut = LineRaster.Argb(Color.FromArgb(235, 140, 140));
            int off = LineRaster.Argb(Color.FromArgb(205, 205, 205));
            int hid = LineRaster.Argb(Color.FromArgb(225, 225, 225));
            // The view offset is folded into one origin, so each point costs a multiply and an
            // add. This matches ToScreen: screen X = Width/2 + (x − view.X)·zoom.
            double ox = Width / 2.0 - _view.X * _zoom;
            double oy = Height / 2.0 + _view.Y * _zoom;
            double zoom = _zoom;
            bool sketch = Settings.Kind == PatternKind.Sketch;
            int drawn = 0;
            for (int i = 0; i < Composed.Count; i++)
            {
                var cs = Composed[i];
                // The wrap shift is in world units, so it is scaled by zoom before being added to
                // screen X.
                double wr = _wrap != null && i < _wrap.Length ? _wrap[i] * zoom : 0;
                float cx = (float)(ox + wr + cs.Center.X * zoom), cy = (float)(oy - cs.Center.Y * zoom);
                // Only the centre is tested, widened by margin, so a shape whose centre is
                // off-screen but whose outline reaches in is still drawn. Sketch patterns are
                // never culled.
                if (!sketch && (cx < -margin || cy < -margin || cx > Width + margin || cy > Height + margin)) continue;
                // Only shapes that pass culling count toward the cap.
                if (++drawn > MaxDrawnShapes) break;   // capped — see MaxDrawnShapes
                // Same fate-to-colour grouping as Legend and the GDI+ pens; Hidden has no dotted
                // stroke here.
                int color = cs.Fate == ShapeFate.Kept ? kept : cs.Fate == ShapeFate.Border || cs.Fate == ShapeFate.KeepOut ? cut : cs.Fate == ShapeFate.Hidden || cs.Fate == ShapeFate.Overlap ? hid : off;
                foreach (var pc in cs.Pieces)
                {
                    var pts = pc.Points; int n = pts.Length;
                    if (n == 0) continue;
                    float px = (float)(ox + wr + pts[0].X * zoom), py = (float)(oy - pts[0].Y * zoom);
                    // A one-point piece becomes a 4-pixel dot, matching the ellipse the GDI+ path
                    // draws.
                    if (n == 1) { _raster.Dot(px, py, 4, color); continue; }   // radius 2
                    float x0 = px, y0 = py;
                    for (int k = 1; k < n; k++)
                    {
                        float x1 = (float)(ox + wr + pts[k].X * zoom), y1 = (float)(oy - pts[k].Y * zoom);
                        _raster.Line(x0, y0, x1, y1, color);
                        x0 = x1; y0 = y1;
                    }
                    // A closed piece gets its last vertex joined back to the first.
                    if (pc.Closed) _raster.Line(x0, y0, px, py, color);
                }
            }
            // End receives the Graphics; returning true tells DrawShapes the shapes are done.
            _raster.End(g);
            return true;
        }

        /// <summary>For each shape, the whole-period shift that brings the middle of its
        /// own span into the period that starts at the outline's PeriodStart. Null where
        /// there is no period to unroll.</summary>
        private static double[] WrapShifts(List<ComposedShape> shapes, FaceOutline outline, PatternKind kind)
        {
            // Example: PeriodStart 0, period 360, and a shape spanning X 370 to 390 has middle
            // 380. floor(380/360) = 1, so its shift is −360 and it draws at 10 to 30. A shape left
            // of the start gets a positive shift.
            double P = outline?.Period ?? 0;
            if (shapes == null || P <= 0 || kind == PatternKind.Sketch) return null;
            double start = outline.PeriodStart;
            var shift = new double[shapes.Count];
            for (int i = 0; i < shapes.Count; i++)
            {
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var pc in shapes[i].Pieces) foreach (var p in pc.Points) { if (p.X < lo) lo = p.X; if (p.X > hi) hi = p.X; }
                // A shape with no points leaves lo above hi and falls back to its centre.
                double u = lo <= hi ? (lo + hi) / 2 : shapes[i].Center.X;
                shift[i] = -Math.Floor((u - start) / P) * P;
            }
            return shift;
        }

        /// <summary>How far the geometry sticks out from its own centre — the draw radius
        /// (so shapes on the edge stay drawn). Stored once per compose, not re-walked
        /// every paint.</summary>
        private static double Reach(List<ComposedShape> shapes)
        {
            // Tracks the largest squared distance and takes a single square root at the end; an
            // empty or null list gives 0.
            double r = 0;
            if (shapes == null) return 0;
            foreach (var cs in shapes)
                foreach (var pc in cs.Pieces)
                    foreach (var p in pc.Points)
                    {
                        double dx = p.X - cs.Center.X, dy = p.Y - cs.Center.Y;
                        double r2 = dx * dx + dy * dy; if (r2 > r) r = r2;
                    }
            return Math.Sqrt(r);
        }

        private void DrawShapes(Graphics g)
        {
            if (Composed == null) return;
            // Example: a reach of 5 at zoom 3 lets centres up to 19 pixels outside the control
            // still be drawn.
            double margin = _reach * _zoom + 4;           // draw radius, no per-paint walk
            if (DrawShapesFast(g, margin)) return;
            int drawn = 0;
            using (var kept = new Pen(Color.FromArgb(25, 25, 25), 1f))
            using (var cut = new Pen(Color.FromArgb(235, 140, 140), 1f))
            using (var off = new Pen(Color.FromArgb(205, 205, 205), 1f))
            using (var hid = new Pen(Color.FromArgb(225, 225, 225), 1f) { DashStyle = DashStyle.Dot })
            {
                for (int idx = 0; idx < Composed.Count; idx++)
                {
                    var cs = Composed[idx];
                    // Both the centre used for culling and every point are moved by the same
                    // period shift, so culling agrees with what is drawn.
                    var shift = new Vec2(_wrap != null && idx < _wrap.Length ? _wrap[idx] : 0, 0);
                    var c = ToScreen(cs.Center + shift);
                    // Same centre test as the fast path.
                    if (Settings.Kind != PatternKind.Sketch && (c.X < -margin || c.Y < -margin || c.X > Width + margin || c.Y > Height + margin)) continue;
                    if (++drawn > MaxDrawnShapes) break;   // capped — see MaxDrawnShapes
                    var pen = cs.Fate == ShapeFate.Kept ? kept :
                              cs.Fate == ShapeFate.Border || cs.Fate == ShapeFate.KeepOut ? cut :
                              cs.Fate == ShapeFate.Hidden || cs.Fate == ShapeFate.Overlap ? hid : off;
                    // Band pieces of kept shapes get a translucent fill before any outline is
                    // stroked. Winding fill lets overlapping band polygons merge instead of
                    // cancelling.
                    if (cs.Fate == ShapeFate.Kept && cs.Pieces.Any(p => p.Band && p.Closed && p.Points.Length >= 3))
                    {
                        using (var path = new GraphicsPath(FillMode.Winding))
                        using (var tint = new SolidBrush(Color.FromArgb(70, 25, 25, 25)))
                        {
                            foreach (var p in cs.Pieces.Where(p => p.Band && p.Closed && p.Points.Length >= 3))
                                path.AddPolygon(p.Points.Select(q => ToScreen(q + shift)).ToArray());
                            g.FillPath(tint, path);
                        }
                    }
                    foreach (var pc in cs.Pieces)
                    {
                        var pts = pc.Points.Select(q => ToScreen(q + shift)).ToArray();
                        if (pts.Length == 0) continue;
                        // A single-point piece is drawn as a 4-pixel dot in the pen's colour.
                        if (pts.Length == 1) { using (var b = new SolidBrush(pen.Color)) g.FillEllipse(b, pts[0].X - 2, pts[0].Y - 2, 4, 4); continue; }
                        if (pc.Closed) g.DrawPolygon(pen, pts); else g.DrawLines(pen, pts);
                    }
                    // With a body, each shape also gets a 3-pixel dot at its centre.
                    if (Settings.HasBody) { using (var b = new SolidBrush(pen.Color)) g.FillEllipse(b, c.X - 1.5f, c.Y - 1.5f, 3, 3); }
                }
            }
        }

        /// <summary>The modifiers, keep-outs and (when used) generators whose handles can
        /// be edited here — none for a sketch pattern or on the model.</summary>
        private IEnumerable<object> Editables()
        {
            // The empty set for sketch patterns and on-model views keeps hit-testing in
            // OnMouseDown and OnMouseMove in step with the handles that are actually drawn.
            return Settings == null || Settings.Kind == PatternKind.Sketch || Outline?.Sites != null
                ? Enumerable.Empty<object>()
                : Settings.Modifiers.Cast<object>().Concat<object>(Settings.KeepOuts).Concat(Settings.UsesGenerators ? Settings.Generators.Cast<object>() : Enumerable.Empty<object>());
        }

        // ---------- interaction: drag the pattern, pan with right button ----------

        private Drag _drag = Drag.None; object _dragOwner; int _dragHandle;
        /// <summary>
        /// Set only once OnMouseMove sees a non-zero step; OnMouseUp commits only when it is set.
        /// </summary>
        private bool _dragMoved;       // a drag that only looked at a handle is not an edit
        /// <summary>
        /// The screen point of the last mouse event handled; OnMouseMove turns the change since
        /// then into a world-unit step.
        /// </summary>
        private Point _last;

        /// <summary>
        /// Sends a left press and release at a world point's screen position, with _ctrlForTest
        /// making OnMouseDown treat Control as held. The flag is cleared even if the handlers
        /// throw.
        /// </summary>
        internal void CtrlClickForTest(Vec2 at)
        {
            Point pt = Point.Round(ToScreen(at));
            _ctrlForTest = true;
            try
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0));
            }
            finally { _ctrlForTest = false; }
        }

        /// <summary>
        /// 0 sends a press, 1 a left-button move, and any other value a release, all at the world
        /// point's screen position.
        /// </summary>
        internal void MouseForTest(int what, Vec2 at)
        {
            Point pt = Point.Round(ToScreen(at));
            if (what == 0) OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0));
            else if (what == 1) OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, pt.X, pt.Y, 0));
            else OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0));
        }

        /// <summary>
        /// A press, a move to the midpoint, a move to the end and a release: OnMouseMove sees two
        /// steps and sets _dragMoved before the release commits.
        /// </summary>
        internal void DragForTest(Vec2 from, Vec2 to)
        {
            PointF a = ToScreen(from), b = ToScreen(to);
            Point pa = new Point((int)Math.Round(a.X), (int)Math.Round(a.Y));
            Point pb = new Point((int)Math.Round(b.X), (int)Math.Round(b.Y));
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, pa.X, pa.Y, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, (pa.X + pb.X) / 2, (pa.Y + pb.Y) / 2, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, pb.X, pb.Y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, pb.X, pb.Y, 0));
        }

        /// <summary>The enabled generator whose curves' screen bounds hold the point; the
        /// smallest bounds wins.</summary>
        private PointGenerator GeneratorAt(Point pt)
        {
            // The frame comes from the outline, so no generator can be hit without a face.
            if (Settings == null || Outline == null || Outline.IsEmpty) return null;
            var frame = PatternComposer.Frame(Outline, 0, 0);
            PointGenerator best = null; double area = double.MaxValue;
            foreach (var gen in Settings.Generators.Where(g => g.Enabled && g.HandleCount > 0))
            {
                List<(Vec2[], bool)> curves;
                // A generator whose curves cannot be built is skipped rather than ending the
                // hit-test.
                try { curves = PointGenerators.Curves(gen, frame); } catch (Exception) { continue; }
                var pts = curves.SelectMany(c => c.Item1).Select(ToScreen).ToList();
                if (pts.Count == 0) continue;
                // The bounds are widened by 6 pixels on each side so thin or straight curves can
                // still be grabbed.
                float mx = pts.Min(p => p.X) - 6, Mx = pts.Max(p => p.X) + 6, my = pts.Min(p => p.Y) - 6, My = pts.Max(p => p.Y) + 6;
                if (pt.X < mx || pt.X > Mx || pt.Y < my || pt.Y > My) continue;
                // Smallest first; the selected generator counts at half its area.
                double a = (double)(Mx - mx) * (My - my) * (gen == _selected ? 0.5 : 1);
                // Example: boxes of 100 and 150 square pixels both hold the point. If the 150 one
                // is selected it counts as 75 and wins, so the selected generator stays grabbable.
                if (a < area) { area = a; best = gen; }
            }
            return best;
        }

        /// <summary>
        /// Draws at most 2000 curves in translucent teal; a curve that cannot be built draws
        /// nothing, and curves under two points are skipped.
        /// </summary>
        private void DrawGenerator(Graphics g, PointGenerator gen)
        {
            if (Outline == null || Outline.IsEmpty) return;
            List<(Vec2[], bool)> curves;
            try { curves = PointGenerators.Curves(gen, PatternComposer.Frame(Outline, 0, 0)); }
            catch (Exception) { return; }
            using (var pen = new Pen(Color.FromArgb(120, Color.Teal), 1f))
                foreach (var (pts, closed) in curves.Take(2000))
                {
                    if (pts.Length < 2) continue;
                    var p = pts.Select(ToScreen).ToArray();
                    if (closed) g.DrawPolygon(pen, p); else g.DrawLines(pen, p);
                }
        }
        private bool _ctrlForTest;

        /// <summary>
        /// Tries, in order, a Control-click curve edit, an edge pick away from any handle, and a
        /// follow-edge pick; each commits at once and starts no drag. Otherwise a handle,
        /// generator, pattern or pan drag begins.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Left presses enter draft mode, so the drag previews on the fast path; OnMouseUp
            // leaves it and recomposes.
            EdgeFlow.Draft = e.Button == MouseButtons.Left;
            base.OnMouseDown(e);
            // Taking focus on press is why the canvas is made selectable and a tab stop.
            Focus();
            _last = e.Location;
            // A fresh press is not yet an edit; only movement marks it as one.
            _dragMoved = false;
            // Control-click adds the unit at the clicked point.
            if (Settings != null && ModifierOverlay.CurveClick(
                _selected, e.Button == MouseButtons.Left,
                (ModifierKeys & Keys.Control) != 0 || _ctrlForTest,
                e.Location, ToScreen, ToWorld(e.Location), _zoom))
            {
                _drag = Drag.None;
                Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke();
                return;
            }
            // A press on an edge away from any handle picks that edge.
            if (e.Button == MouseButtons.Left && Settings != null
                && !ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out _, out _)
                && FollowEdgesUi.PickEdge(_selected, Outline, ToWorld(e.Location), _zoom))
            {
                _drag = Drag.None;
                Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke();
                return;
            }
            if (e.Button == MouseButtons.Left && Settings != null && Outline?.Sites == null
                && _selected is FollowEdge f && FollowEdgesUi.Pick(f, Outline, ToWorld(e.Location), _zoom))
            {
                _drag = Drag.None;
                Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke();
                return;
            }
            // For another item's handle, the page is asked to switch selection. _drag stays Handle
            // with that owner, so later moves still drag the handle.
            if (e.Button == MouseButtons.Left && ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out _dragOwner, out _dragHandle))
            { _drag = Drag.Handle; EdgeFlow.Draft = true; if (_dragOwner != _selected) { SelectionRequested?.Invoke(_dragOwner); return; } }
            else if (e.Button == MouseButtons.Left && Settings != null && Settings.UsesGenerators && (GeneratorAt(e.Location) ?? _selected as PointGenerator) is PointGenerator hit)
            { _drag = Drag.Generator; _dragOwner = hit; if (_dragOwner != _selected) { SelectionRequested?.Invoke(_dragOwner); return; } }
            else if (e.Button == MouseButtons.Left) _drag = Drag.Pattern;
            else if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Middle) _drag = Drag.Pan;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_drag == Drag.None)
            {
                // With no drag, the cursor shows what a press would do: a hand over a handle or an
                // edge side, a move cursor over a generator.
                Cursor = (ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out _, out _)
                    || ((_selected is FollowEdge || _selected is EdgeDistance) && FollowEdgesUi.SideAt(Outline, ToWorld(e.Location), _zoom) != null))
                    ? Cursors.Hand
                    : Settings != null && Settings.UsesGenerators && GeneratorAt(e.Location) != null
                    ? Cursors.SizeAll
                    : Cursors.Default;
                return;
            }
            // The mouse movement in world units since the last event.
            double dx = (e.X - _last.X) / _zoom, dy = -(e.Y - _last.Y) / _zoom;
            // A zero step leaves _last alone and is not a move, so a press without motion commits
            // nothing.
            if (dx == 0 && dy == 0) return;
            _last = e.Location;
            _dragMoved = true;
            if (_drag == Drag.Pattern && Settings != null)
            {
                // The offsets are rounded to three decimals after each step, so the stored values
                // stay short.
                Settings.OffsetX = Math.Round(Settings.OffsetX + dx, 3);
                Settings.OffsetY = Math.Round(Settings.OffsetY + dy, 3);
                Changed();
            }
            else if (_drag == Drag.Handle)
            {
                // A handle follows the cursor's absolute world point instead of adding up steps,
                // so it cannot drift from the mouse.
                ModifierOverlay.SetHandle(_dragOwner, _dragHandle, ToWorld(e.Location));
                Changed();
            }
            else if (_drag == Drag.Generator && _dragOwner is PointGenerator g)
            { g.MoveBy(new Vec2(dx, dy)); Changed(); }
            else if (_drag == Drag.Pan)
            {
                // The view moves against the mouse, so the world point under the cursor stays
                // under it.
                _view -= new Vec2(dx, dy);
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Leaving draft mode before the commit means EditCommitted handlers see the fully
            // solved Composed.
            if (EdgeFlow.Draft) { EdgeFlow.Draft = false; Recompose(); }  // draft drags preview simply — land on the solved geometry once
            base.OnMouseUp(e);
            // Pans never commit; pattern, handle and generator drags commit only if they moved.
            if (_dragMoved && (_drag == Drag.Pattern || _drag == Drag.Handle || _drag == Drag.Generator)) EditCommitted?.Invoke();
            _drag = Drag.None;
            // Clearing the owner stops a later drag from acting on a stale item.
            _dragOwner = null;
        }

        /// <summary>Scroll zooms about the cursor. Ctrl + scroll rotates the selected
        /// generator, or else the pattern, by 5°; Shift + scroll scales the selected
        /// generator, or else the pattern, by 5%.</summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Only the wheel direction is used, so one notch and a fast multi-notch event change
            // things by the same step.
            int dir = Math.Sign(e.Delta);
            if (dir == 0 || Settings == null) return;
            var gen = Settings.UsesGenerators ? _selected as PointGenerator : null;
            if (gen != null && (ModifierKeys & Keys.Control) != 0)
            { if (gen.RotateBy(5 * dir)) { Changed(); EditCommitted?.Invoke(); } }
            else if (gen != null && (ModifierKeys & Keys.Shift) != 0)
            { if (gen.ScaleBy(Math.Pow(1.05, dir))) { Changed(); EditCommitted?.Invoke(); } }
            else if ((ModifierKeys & Keys.Control) != 0)
            {
                // Rotation wraps into −180…180: 178 plus 5 gives 183, stored as −177. Shift+wheel
                // on the pattern scales by 1.05 per notch and rounds to four decimals.
                double rot = Settings.Rotation + 5 * dir;
                if (rot > 180) rot -= 360;
                if (rot < -180) rot += 360;
                Settings.Rotation = rot;
                Changed(); EditCommitted?.Invoke();
            }
            else if ((ModifierKeys & Keys.Shift) != 0)
            { Settings.Scale = Math.Round(Settings.Scale * Math.Pow(1.05, dir), 4); Changed(); EditCommitted?.Invoke(); }
            else
            {
                // Zoom is clamped to 0.001…2000 pixels per unit, 1.2× per notch. The view then
                // shifts by how far the cursor's world point moved, keeping that point under the
                // cursor.
                var anchor = ToWorld(e.Location);
                _zoom = Math.Max(0.001, Math.Min(2000.0, _zoom * Math.Pow(1.2, dir)));
                _view += anchor - ToWorld(e.Location);
                Invalidate();
            }
        }

        /// <summary>
        /// A double-click reframes the view on the face at the next paint.
        /// </summary>
        protected override void OnDoubleClick(EventArgs e) { base.OnDoubleClick(e); FitView(); }

        /// <summary>
        /// Every edit recomposes before Edited is raised, so handlers see the new Composed and
        /// Stats.
        /// </summary>
        private void Changed() { Recompose(); Edited?.Invoke(); }
    }
}
