/*
 * Draws a flat preview of the lattice over a face outline and turns mouse input into edits of the
 * shared settings object. On each paint the layout is rebuilt only when the settings' XML text has
 * changed. The paint then layers the face fill, the relief, the selected modifier's reach, the
 * outlines, keep-outs, axes and handles. The relief is a sampled height field when the layout has
 * a crease network, and facets plus custom tiles otherwise. Mouse down chooses between a curve
 * click, an edge pick, a handle drag, a lattice drag and a pan; moves apply that choice, and the
 * up ends draft mode and commits. Edited fires on each change and EditCommitted once an edit is
 * finished, while pan, zoom and refit stay local and fire neither.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>A WYSIWYG canvas: loops, placed modifiers, custom cells and the
    /// selected modifier's influence, all on the face's own flat map. Also the
    /// page you interact with — drag the lattice to move it, wheel to zoom,
    /// ctrl+wheel to rotate, and click a modifier or keep-out zone to edit it.
    /// No SolidWorks in here.</summary>
    public class GeoCanvas : Control
    {
        /// <summary>
        /// What the page has selected: a modifier, keep-out source, follow-edge or edge-distance
        /// item. Drawing and hit testing compare it by reference.
        /// </summary>
        object _selected;
        /// <summary>
        /// The item whose handle is being dragged, and that handle's index on it. Both are filled
        /// by the hit test at mouse down and handed back to ModifierOverlay.SetHandle on each move;
        /// the owner is cleared at mouse up.
        /// </summary>
        object _dragOwner;
        int _dragHandle;

        /// <summary>
        /// Shared with the page: lattice drags and wheel edits write straight into it.
        /// </summary>
        public GeoSettings Settings { get; set; }
        public event Action Edited;

        /// <summary>Repaints and reports an edit that is still in progress, such
        /// as a drag.</summary>
        internal void LiveEdit()
        {
            Invalidate();
            Edited?.Invoke();
        }
        public event Action EditCommitted;
        /// <summary>
        /// Raised when a handle of an item other than the selected one is grabbed. The canvas never
        /// sets Selected itself; the page does.
        /// </summary>
        public event Action<object> SelectionRequested;
        public event Action<GeoLayout> LayoutChanged;

        /// <summary>The selected modifier, keep-out or edge, set by the page.</summary>
        public object Selected
        {
            get { return _selected; }
            set { _selected = value; Invalidate(); }
        }

        public FaceOutline Outline { get; private set; }
        /// <summary>
        /// Bounds used for fitting and layout when there is no outline or it is empty. The default
        /// spans a 100 × 100 mm square around the origin.
        /// </summary>
        Vec2 _extMin = new Vec2(-50, -50), _extMax = new Vec2(50, 50);
        string _label;
        Vec2 _view;            // world coordinates at the centre of the control
        double _zoom = 3;       // px per mm
        /// <summary>
        /// Fitting waits for the next paint, where Width and Height hold the control's real size.
        /// </summary>
        bool _needsFit = true;
        /// <summary>
        /// The cached layout and the settings XML it was built from. A null key forces a rebuild on
        /// the next request.
        /// </summary>
        GeoLayout _layout;
        string _layoutKey;
        string _layoutError;
        /// <summary>
        /// Cap on the facets handed to the drawing code in one paint; any beyond it are not drawn.
        /// </summary>
        const int MaxDrawn = 60000;

        public GeoCanvas()
        {
            // Double buffering stops the repaint on every drag step from flickering. Being
            // selectable with a tab stop lets the Focus call in mouse down take focus, so wheel
            // input reaches this control.
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable
                     | ControlStyles.AllPaintingInWmPaint, true);
            TabStop = true;
        }

        public void SetFace(FaceOutline outline, Vec2 min, Vec2 max, string label)
        {
            // Only the first outline fits the view; later calls keep the user's pan and zoom.
            bool first = Outline == null && outline != null;
            Outline = outline;
            _extMin = min;
            _extMax = max;
            _label = label;
            _layoutKey = null;          // recompute
            if (first) _needsFit = true;
            Invalidate();
        }

        public void FitView()
        {
            _needsFit = true;
            Invalidate();
        }

        public Vec2 ViewCenter { get { return _view; } }

        /// <summary>
        /// Maps a world point to desktop coordinates, so tests can aim real pointer input at it.
        /// </summary>
        internal Point ScreenOfForTest(Vec2 p)
        {
            var s = ToScreen(p);
            return PointToScreen(Point.Round(s));
        }

        /// <summary>
        /// Converts world millimetres to control pixels: the view centre lands on the control's
        /// middle, and Y is flipped so world +Y points up. With a 400 × 300 control, _view (10, 0)
        /// and zoom 2, world (20, 5) maps to (220, 140).
        /// </summary>
        PointF ToScreen(Vec2 p)
        {
            return new PointF(
                (float)(Width / 2.0 + (p.X - _view.X) * _zoom),
                (float)(Height / 2.0 - (p.Y - _view.Y) * _zoom));
        }

        /// <summary>
        /// Exact inverse of ToScreen for a whole pixel; in the example above, pixel (220, 140)
        /// gives back world (20, 5).
        /// </summary>
        Vec2 ToWorld(Point p)
        {
            return new Vec2(_view.X + (p.X - Width / 2.0) / _zoom,
                            _view.Y - (p.Y - Height / 2.0) / _zoom);
        }

        /// <summary>
        /// Centres the view on the outline's bounds, or on the fallback extents, and picks a zoom
        /// that fits both directions with about 15% margin. A 400 × 300 control over (0, 0)–(100,
        /// 50) gives centre (50, 25) and zoom min(4, 6) / 1.15 ≈ 3.48 px/mm. Spans under 1 mm count
        /// as 1, and the zoom never falls below 0.001.
        /// </summary>
        void Fit()
        {
            var a = _extMin;
            var b = _extMax;
            if (Outline != null && !Outline.IsEmpty)
            {
                a = Outline.Min;
                b = Outline.Max;
            }
            _view = (a + b) * 0.5;
            _zoom = Math.Max(0.001, Math.Min(Width / Math.Max(1.0, b.X - a.X),
                                             Height / Math.Max(1.0, b.Y - a.Y)) / 1.15);
            _needsFit = false;
        }

        /// <summary>
        /// Reading this property can rebuild the layout and raise LayoutChanged.
        /// </summary>
        internal GeoLayout Layout { get { return CurrentLayout(); } }

        /// <summary>
        /// Returns null when there are no settings or the lattice is mapped on the model. Otherwise
        /// the settings serialised to XML act as the cache key, so GeoLayout.Build runs only after
        /// a setting changes or the key is cleared.
        /// </summary>
        GeoLayout CurrentLayout()
        {
            if (Settings == null || Settings.OnModel) return null;
            var st = System.Diagnostics.Stopwatch.StartNew();
            string key = Settings.ToXml();
            var tKey = st.Elapsed.TotalMilliseconds;
            DragTrace.Add("canvas: settings key", tKey);
            if (key == _layoutKey) return _layout;
            // The key is stored before building, so settings that make Build throw are not retried
            // on every paint, only after they change or the key is cleared.
            _layoutKey = key;
            try
            {
                // Layout bounds follow the same outline-or-extents rule as Fit.
                var lo = Outline != null && !Outline.IsEmpty ? Outline.Min : _extMin;
                var hi = Outline != null && !Outline.IsEmpty ? Outline.Max : _extMax;
                var lt = System.Diagnostics.Stopwatch.StartNew();
                _layout = GeoLayout.Build(Settings, Outline, lo, hi, true);
                DragTrace.Add("canvas: layout", lt.Elapsed.TotalMilliseconds);
                _layoutError = null;
            }
            catch (Exception ex) { _layout = null; _layoutError = ex.Message; }
            // Fires on every rebuild, including a failed one that passes null; cache hits do not
            // fire it.
            LayoutChanged?.Invoke(_layout);
            return _layout;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Timing is reported in the finally block, so a paint that throws is still recorded.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { PaintCore(e); }
            finally
            {
                OpenTiming.Paint(sw.Elapsed.TotalMilliseconds);
                DragTrace.Add("canvas: paint (with key + layout)", sw.Elapsed.TotalMilliseconds);
            }
        }

        void PaintCore(PaintEventArgs e)
        {
            var g = e.Graphics;
            // A control under 2 pixels in either direction draws nothing and leaves any pending
            // fit for a later paint.
            if (Width < 2 || Height < 2) return;
            if (_needsFit) Fit();
            // Draft is set while the left button is down, so drags paint with fast, unsmoothed
            // lines.
            g.SmoothingMode = EdgeFlow.Draft ? SmoothingMode.HighSpeed : SmoothingMode.AntiAlias;

            // On-model mapping has no flat view, so only this explanation is drawn and no layout
            // is built.
            if (Settings?.OnModel ?? false)
            {
                var r = new RectangleF(12, 12, Math.Max(10, Width - 24), Math.Max(10, Height - 24));
                g.DrawString("Mapping = On model: the lattice is built on the faces themselves — no flat view.\n\n"
                              + "The cells are drawn on the part as yellow lines. "
                              + "Full preview now (on the page) builds the relief; OK builds the feature.\n\n"
                              + "Modifiers and keep-outs are placed in the flat view, so they do not act on the model.",
                    Font, Brushes.DimGray, r);
                return;
            }

            GraphicsPath face = null;

            if (Outline != null && !Outline.IsEmpty)
            {
                // Alternate filling leaves regions enclosed by an even number of loops, such as
                // holes in the face, unfilled.
                face = new GraphicsPath(FillMode.Alternate);
                foreach (var loop in Outline.Loops)
                    face.AddPolygon(loop.Select(ToScreen).ToArray());
                using (var fill = new SolidBrush(Settings?.OpenTop == true
                    ? Color.FromArgb(70, 76, 88) : Color.FromArgb(235, 243, 255)))
                    g.FillPath(fill, face);
            }

            var layout = CurrentLayout();
            // A layout with a crease network is drawn as a sampled height field; otherwise it is
            // drawn as facets and custom tiles.
            if (layout?.Network != null) DrawSketch(g, layout, face);
            else if (layout != null) DrawFacets(g, layout, face);

            // The selected modifier's reach, behind the geometry so the network
            // still reads.
            var wind = _selected as Modifier;
            if (wind != null)
                ModifierOverlay.DrawInfluence(g, wind, Outline, Width, Height, ToWorld);

            // These layers come after the relief and the influence, so they stay on top; handles
            // are drawn last of all.
            DrawOutline(g);
            DrawSides(g, layout);
            DrawLocks(g);
            DrawAxes(g);

            // A radial lattice marks its centre, the settings offset, with a small crosshair.
            if (Settings?.IsRadial ?? false)
            {
                var c = ToScreen(new Vec2(Settings.OffsetX, Settings.OffsetY));
                using (var pen = new Pen(Color.FromArgb(200, 200, 60, 20), 1.5f))
                {
                    g.DrawEllipse(pen, c.X - 6, c.Y - 6, 12, 12);
                    g.DrawLine(pen, c.X - 10, c.Y, c.X + 10, c.Y);
                    g.DrawLine(pen, c.X, c.Y - 10, c.X, c.Y + 10);
                }
            }

            ModifierOverlay.DrawHandles(g, Editables(), _selected, ToScreen, _zoom);

            // Without faces the layout is built over the fallback extents, and this note explains
            // that area.
            if (Outline == null)
                g.DrawString("No faces yet — pick them into the Faces box on the page. "
                              + "(Preview over a 100 × 100 mm area.)",
                    Font, Brushes.Gray, 8, Height - 24);
            // The three messages sit 24, 42 and 60 pixels above the bottom edge. That way the
            // no-faces note, the build error and the flow note from DrawSides can all show at
            // once.
            if (_layoutError != null)
                g.DrawString("⚠ " + _layoutError, Font, Brushes.Firebrick, 8, Height - 42);

            // The face path is needed only for filling and clipping during this paint.
            face?.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // The cached raster belongs to this control and is released with it.
            if (disposing) { _raster?.Dispose(); _raster = null; }
            base.Dispose(disposing);
        }

        GeoFastRaster _raster;

        /// <summary>
        /// Custom cells become lit tile paths, and regular facets are turned into screen shapes by
        /// GeoFacetDraw. The facets are filled either through the cached raster or by
        /// GeoFacetDraw.Fill, and the tiles are painted over them.
        /// </summary>
        void DrawFacets(Graphics g, GeoLayout layout, GraphicsPath face)
        {
            var s = Settings;

            // Each tile is lit by the direction it faces.
            var sun = new Vec3(-0.45, 0.55, 0.70).Normalized();
            const double exaggerate = 3.0;        // make the relief legible on a flat screen

            var clip = new RectangleF(-20, -20, Width + 40, Height + 40);
            var list = layout.Facets.Count > MaxDrawn
                ? layout.Facets.Take(MaxDrawn).ToList()
                : layout.Facets;

            // Cell borders appear only once a cell is over 10 pixels on screen: a 4 mm cell is 12
            // pixels at zoom 3 and gets them, but is 8 pixels at zoom 2 and does not.
            bool outlines = s.CellSize * _zoom > 10;
            var flat = new List<(PointF[] Shape, Color Colour)>(list.Count);
            var tiles = new List<(GraphicsPath Path, Color Colour)>();
            foreach (var cc in layout.CustomCells)
            {
                var mid = ToScreen(cc.Center);
                // The culling margin is one cell, widened when Stretch exceeds 1, so a cell whose
                // centre is just off screen but whose body still shows is kept.
                float span = (float)(s.CellSize * Math.Max(1, s.Stretch) * _zoom);
                if (mid.X < -span || mid.Y < -span || mid.X > Width + span
                    || mid.Y > Height + span) continue;        // panned off-screen
                for (int f = 0; f < cc.Source.Faces.Count; f++)
                {
                    var tf = cc.Source.Faces[f];
                    // Floor faces are skipped unless the settings build a floor.
                    if (tf.Floor && !s.BuildsFloor) continue;
                    // For a cut cell, each face's clipped pieces replace its own loops; a cut face
                    // with no pieces left is skipped entirely.
                    var parts = cc.Cut ? cc.Parts[f] : null;
                    if (parts != null && parts.Count == 0) continue;
                    // Tile points go through the cell's map onto the flat plane. Their height is
                    // scaled by the cell's ZScale and the exaggeration so slopes read clearly.
                    Vec3 At(int i, int j) { Vec3 v = tf.At(i, j); Vec2 w = cc.Map(v); return new Vec3(w.X, w.Y, v.Z * cc.ZScale * exaggerate); }
                    // One normal per tile, from the cross product of its two grid edges leaving
                    // corner (0, 0). It is flipped to face up, so the lighting does not depend on
                    // the grid's direction.
                    var n = (At(tf.Nu - 1, 0) - At(0, 0)).Cross(At(0, tf.Nv - 1) - At(0, 0)).Normalized();
                    if (n.Z < 0) n = -n;
                    // Brightness runs from 0.35 for faces turned away from the light to 1 for
                    // faces square to it. At 1 the colour is (220, 230, 250); at 0.35 it is (122,
                    // 139, 165).
                    double lit = 0.35 + 0.65 * Math.Max(0, n.Dot(sun));
                    var path = new GraphicsPath(FillMode.Alternate);
                    // Outer rings and holes share one alternate-fill path, so the holes stay open.
                    var loops = parts == null ? tf.Loops
                        : parts.SelectMany(p => new[] { p.Outer }.Concat(p.Holes));
                    foreach (var loop in loops)
                    {
                        var pts = loop.Edges.SelectMany(OnScreen).ToArray();
                        IEnumerable<PointF> OnScreen(TileEdge e) => Enumerable.Range(0, e.Count)
                            .Select(k => ToScreen(cc.Map(e[k])));
                        // Loops with fewer than three points cannot form a polygon and are
                        // dropped.
                        if (pts.Length >= 3) path.AddPolygon(pts);
                    }
                    tiles.Add((path, Color.FromArgb((int)(70 + 150 * lit),
                        (int)(90 + 140 * lit), (int)(120 + 130 * lit))));
                }
            }

            var tris = new List<PointF[]>(list.Count);

            // The cheap raster path is used only while drawing in draft mode with no custom tiles
            // to layer over it. The ordering lists are left null in that case.
            bool cheap = EdgeFlow.Draft && tiles.Count == 0;
            var order = cheap ? null : new List<byte>(list.Count);
            var slab = cheap ? null : new List<byte>(list.Count);

            var tA = System.Diagnostics.Stopwatch.StartNew();
            // Fills flat and tris with screen shapes for the capped facet list; the two lists
            // start empty and are drawn below.
            GeoFacetDraw.Shapes(layout, s, list, ToScreen,
                clip, GeoFacetDraw.Pieces(layout, s, list.Count),
                flat, tris, Outline, order, slab);

            DragTrace.Add("canvas: facets worked out", tA.Elapsed.TotalMilliseconds);
            var tP = System.Diagnostics.Stopwatch.StartNew();
            if (cheap)
            {
                if (_raster == null) _raster = new GeoFastRaster();
                // The view and the outline's identity key the cached raster.
                var key = face == null ? null
                    : string.Format("{0:R}|{1:R}|{2:R}|{3}",
                        _view.X, _view.Y, _zoom, System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Outline));
                // The R format keeps view and zoom at full precision, so any pan or zoom changes
                // the key. The identity hash ties the key to this outline object rather than its
                // contents, and with no face the key is null.
                _raster.Draw(g, Width, Height, flat, tris, face, key, outlines);
            }
            else
                GeoFacetDraw.Fill(g, flat, tris, order, slab, face, outlines);

            // With a face, tiles are painted twice: first faintly at alpha 60 without clipping, so
            // parts hanging past the outline show as a ghost, then at full strength clipped to the
            // face. With no face, the first pass is full strength and the second is skipped.
            if (tiles.Count > 0)
            {
                var state = g.Save();
                for (int pass = 0; pass < 2; pass++)
                {
                    if (pass == 1)
                    {
                        if (face == null) break;
                        g.SetClip(face, CombineMode.Replace);
                    }
                    int fill = pass == 0 && face != null ? 60 : 255;
                    // Border alpha is two thirds of the fill alpha: 40 on the faint pass and 170
                    // on the full one.
                    using (var pen = new Pen(Color.FromArgb(fill * 2 / 3, 40, 50, 70), 1f))
                    {
                        foreach (var (path, colour) in tiles)
                        {
                            using (var b = new SolidBrush(Color.FromArgb(fill, colour))) g.FillPath(b, path);
                            if (outlines) g.DrawPath(pen, path);
                        }
                    }
                }
                // Restoring the state drops the face clip, so later layers draw unclipped.
                g.Restore(state);
            }
            // Tile paths are created on each paint and disposed here.
            foreach (var (path, _) in tiles) path.Dispose();
            DragTrace.Add("canvas: facets filled", tP.Elapsed.TotalMilliseconds);

        }
        /// <summary>The sketch's relief: every cell filled by the network's own
        /// height field over a fixed grid, then lit by its slope.</summary>
        void DrawSketch(Graphics g, GeoLayout layout, GraphicsPath face)
        {
            var s = Settings;
            // The relief is sampled on a grid one third of the control's size in each direction,
            // one sample per 3 × 3 pixel block, then scaled back up.
            int gw = Math.Max(1, Width / 3), gh = Math.Max(1, Height / 3);
            var sun = new Vec3(-0.45, 0.55, 0.70).Normalized();
            // The slope step is one grid block in world units: 1 mm at zoom 3.
            double h = 3.0 / _zoom;
            const double exaggerate = 3.0;

            using (var bmp = new Bitmap(gw, gh, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                for (int py = 0; py < gh; py++)
                    for (int px = 0; px < gw; px++)
                    {
                        // Each sample is taken at the centre pixel of its block.
                        var w = ToWorld(new Point(px * 3 + 1, py * 3 + 1));
                        // Samples outside every region of the network are skipped and keep the
                        // bitmap's initial pixels.
                        if (layout.Network.RegionAt(w) < 0)
                        {
                            continue;
                        }    // outside the sketch
                        double z = layout.SketchHeightAt(w, s);
                        // Forward differences one block to the right and one block up give the
                        // height gradient.
                        var dx = layout.SketchHeightAt(w + new Vec2(h, 0), s) - z;
                        var dy = layout.SketchHeightAt(w + new Vec2(0, h), s) - z;
                        // The normal of the exaggerated surface tilts against the gradient, with z
                        // fixed at 1 before normalising; a flat patch gives (0, 0, 1). The
                        // lighting then matches the facets'.
                        var n = new Vec3(-dx * exaggerate / h, -dy * exaggerate / h, 1).Normalized();
                        double lit = 0.35 + 0.65 * Math.Max(0, n.Dot(sun));
                        bmp.SetPixel(px, py, Color.FromArgb(255,
                            (int)(70 + 150 * lit), (int)(90 + 140 * lit), (int)(120 + 130 * lit)));
                    }
                var state = g.Save();
                // Clipping to the face keeps the scaled, bilinear-smoothed image inside the
                // outline; the state is restored afterwards.
                if (face != null) g.SetClip(face, CombineMode.Replace);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                g.DrawImage(bmp, new Rectangle(0, 0, gw * 3, gh * 3));
                g.Restore(state);
            }
            using (var pen = new Pen(Color.FromArgb(200, 30, 40, 60), 1.3f))
            using (var soft = new Pen(Color.FromArgb(90, 30, 40, 60), 1f) { DashStyle = DashStyle.Dot })
                foreach (var piece in layout.Network.Pieces)
                    for (int k = 0; k < piece.Polygon.Length; k++)
                    {
                        if (piece.Kinds[k] == CreaseEdge.Frame) continue;     // sheet-on-sheet: internal to its part, no edge
                        // Creases and cuts are solid lines and other kinds dotted. Each polygon
                        // closes by joining its last point back to its first.
                        g.DrawLine(piece.Kinds[k] == CreaseEdge.Crease || piece.Kinds[k] == CreaseEdge.Cut ? pen : soft,
                            ToScreen(piece.Polygon[k]), ToScreen(piece.Polygon[(k + 1) % piece.Polygon.Length]));
                    }
        }

        /// <summary>
        /// Draws keep-out zones as dashed 72-point polygons: orange when active, grey when not, and
        /// thicker for the zone whose source is selected.
        /// </summary>
        void DrawLocks(Graphics g)
        {
            if (Settings == null) return;
            foreach (var item in Settings.KeepOutItems())
            {
                var source = item.Item1;
                var zone = item.Item2;
                var on = item.Item3;
                var pts = zone.Polygon(72).Select(ToScreen).ToArray();
                if (pts.Length < 3) continue;
                bool sel = source == _selected;
                using (var pen = new Pen(on ? Color.DarkOrange : Color.Gray, sel ? 2.5f : 1.5f)
                { DashStyle = DashStyle.Dash })
                    g.DrawPolygon(pen, pts);
            }
        }

        static RectangleF BoundsOf(PointF[] p)
        {
            float x1 = p.Min(q => q.X), y1 = p.Min(q => q.Y);
            return new RectangleF(x1, y1, p.Max(q => q.X) - x1, p.Max(q => q.Y) - y1);
        }

        public readonly CanvasHint ContextHint = new CanvasHint();

        void DrawSides(Graphics g, GeoLayout layout)
        {
            // The hint is refreshed on every paint, ahead of the null-settings return, so it
            // tracks the selection even without settings.
            ContextHint.Note(this, ModifierOverlay.ContextHint(_selected, Outline));
            if (Settings == null) return;
            FollowEdgesUi.DrawSides(g, Outline, Settings.FollowEdges, _selected, ToScreen, Font);
            FollowEdgesUi.DrawEdgePicks(g, Outline, _selected, ToScreen, Font);
            if (layout?.Flow?.Note != null)
                g.DrawString("⚠ " + layout.Flow.Note, Font, Brushes.Firebrick, 8, Height - 60);
        }

        /// <summary>
        /// Draws the face loops, solid for edges flagged real and dashed for the rest, and puts the
        /// label just above the outline's top-left corner.
        /// </summary>
        void DrawOutline(Graphics g)
        {
            if (Outline == null || Outline.IsEmpty) return;
            using (var pen = new Pen(Color.SteelBlue, 1.5f))
                Segments(g, pen, true);
            using (var pen = new Pen(Color.SteelBlue, 1f) { DashStyle = DashStyle.Dash })
                Segments(g, pen, false);
            var mid = ToScreen(new Vec2(Outline.Min.X, Outline.Max.Y));
            if (_label != null)
                g.DrawString(_label, Font, Brushes.SteelBlue, mid.X + 2, mid.Y - 18);
        }

        /// <summary>
        /// Draws edges of one kind. Real[l][i] flags the edge from point i to point i + 1 of loop
        /// l, and the last edge wraps back to the first point.
        /// </summary>
        void Segments(Graphics g, Pen pen, bool real)
        {
            for (int l = 0; l < Outline.Loops.Count; l++)
            {
                var pts = Outline.Loops[l];
                for (int i = 0; i < pts.Length; i++)
                {
                    if (Outline.Real[l][i] != real) continue;
                    g.DrawLine(pen, ToScreen(pts[i]), ToScreen(pts[(i + 1) % pts.Length]));
                }
            }
        }

        /// <summary>
        /// Draws the world axes at the origin, 30 pixels long at any zoom: red toward +X, green
        /// toward +Y, which is up on screen.
        /// </summary>
        void DrawAxes(Graphics g)
        {
            var o = ToScreen(new Vec2(0, 0));
            using (var pen = new Pen(Color.IndianRed, 1.5f) { EndCap = LineCap.ArrowAnchor })
            using (var pen2 = new Pen(Color.SeaGreen, 1.5f) { EndCap = LineCap.ArrowAnchor })
            {
                g.DrawLine(pen, o.X, o.Y, o.X + 30, o.Y);
                g.DrawLine(pen2, o.X, o.Y, o.X, o.Y - 30);
            }
        }

        /// <summary>
        /// Modifiers followed by keep-out locks: the items whose handles are drawn and hit tested.
        /// </summary>
        IEnumerable<object> Editables()
        {
            if (Settings == null) return Enumerable.Empty<object>();
            return Settings.Modifiers.Cast<object>().Concat(Settings.Locks);
        }

        /// <summary>
        /// Fakes a held Ctrl key for one click, since ModifierKeys would otherwise read the real
        /// keyboard. The finally block clears it even if the handlers throw.
        /// </summary>
        internal void CtrlClickForTest(Vec2 at)
        {
            var p = Point.Round(ToScreen(at));
            _ctrlForTest = true;
            try
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
            }
            finally { _ctrlForTest = false; }
        }

        // 0 = mouse down, 1 = mouse move, 2 = mouse up.
        internal void MouseForTest(int what, Vec2 at)
        {
            // Points are rounded to whole pixels, so a world target is hit only to within half a
            // pixel.
            var p = Point.Round(ToScreen(at));
            if (what == 0) OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
            else if (what == 1) OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, p.X, p.Y, 0));
            else OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        }

        /// <summary>
        /// A full drag with two moves, the first to the midpoint. The move handler runs twice and
        /// marks the drag as moved before the up.
        /// </summary>
        internal void DragForTest(Vec2 from, Vec2 to)
        {
            var a = Point.Round(ToScreen(from));
            var b = Point.Round(ToScreen(to));
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, a.X, a.Y, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, (a.X + b.X) / 2, (a.Y + b.Y) / 2, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, b.X, b.Y, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, b.X, b.Y, 0));
        }

        /// <summary>
        /// Mouse state kept between down, move and up: the last position for deltas, whether
        /// anything changed, and the drag kind chosen at mouse down.
        /// </summary>
        Point _last;
        bool _moved;
        bool _ctrlForTest;
        Drag _drag;
        enum Drag { None, Lattice, Handle, Pan }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            EdgeFlow.Draft = e.Button == MouseButtons.Left;   // until the up proves it was a click
            // Taking focus lets wheel input reach the control after a click.
            Focus();
            _last = e.Location;
            _moved = false;

            // Checks run in a fixed order: a curve click on the selection, then an edge pick, then
            // a pick for a selected follow-edge. The first that claims the press ends it as a
            // finished edit; only after all three decline does a handle or the lattice start a
            // drag.
            if (Settings != null &&
                ModifierOverlay.CurveClick(_selected,
                    e.Button == MouseButtons.Left,
                    (ModifierKeys & Keys.Control) != 0 || _ctrlForTest,
                    e.Location, ToScreen, ToWorld(e.Location), _zoom))
            {
                _drag = Drag.None; Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke();
                return;
            }
            object hit;
            // An edge is picked only where no handle is under the mouse.
            if (e.Button == MouseButtons.Left && Settings != null &&
                !ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out hit, out _) &&
                FollowEdgesUi.PickEdge(_selected, Outline, ToWorld(e.Location), _zoom))
            { _drag = Drag.None; Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke(); return; }

            if (e.Button == MouseButtons.Left && Settings != null &&
                _selected is FollowEdge fe &&
                FollowEdgesUi.Pick(fe, Outline, ToWorld(e.Location), _zoom))
            { _drag = Drag.None; Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke(); return; }

            // A left press on a handle drags that handle, and asks the page to select its owner if
            // it is not already selected. A left press anywhere else moves the lattice, and other
            // buttons pan.
            if (e.Button == MouseButtons.Left && Settings != null)
            {
                if (ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen,
                                               out _dragOwner, out _dragHandle))
                {
                    _drag = Drag.Handle;
                    EdgeFlow.Draft = true;     // hold the cheap settle through the whole drag
                    if (_dragOwner != _selected) SelectionRequested?.Invoke(_dragOwner);
                }
                else _drag = Drag.Lattice;
            }
            else
                _drag = e.Button != MouseButtons.None ? Drag.Pan : Drag.None;
            // Capture keeps moves and the up coming to this control after the pointer leaves it.
            // The early returns above leave no drag and skip it.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // With no drag, moves only set a hand cursor over handles, or over a side when an edge
            // item is selected.
            if (_drag == Drag.None)
            {
                object hit; int h;
                bool sel = _selected is FollowEdge || _selected is EdgeDistance;
                Cursor = ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen,
                                                   out hit, out h)
                         || (sel && FollowEdgesUi.SideAt(Outline, ToWorld(e.Location), _zoom) != null)
                    ? Cursors.Hand : Cursors.Default;
                return;
            }
            // Movement in world units: at a steady zoom this is the pixel movement divided by zoom
            // with Y flipped, so 30 pixels right at zoom 3 is +10 mm in X.
            var d = ToWorld(e.Location) - ToWorld(_last);
            _last = e.Location;
            if (_drag == Drag.Pan)
            {
                // Subtracting moves the view against the pointer, so the drawing follows it.
                _view -= d;
                Invalidate();
            }
            else if (_drag == Drag.Handle)
            {
                // Handles take the absolute pointer position, not the delta.
                ModifierOverlay.SetHandle(_dragOwner, _dragHandle, ToWorld(e.Location));
                _moved = true;
                Invalidate();
                Edited?.Invoke();
            }
            else
            {
                // The lattice offset follows the pointer in world units, rounded to 0.01 mm on
                // each step.
                Settings.OffsetX = Math.Round(Settings.OffsetX + d.X, 2);
                Settings.OffsetY = Math.Round(Settings.OffsetY + d.Y, 2);
                _moved = true;
                Invalidate();
                Edited?.Invoke();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Ending draft mode and clearing the cache key forces a full rebuild and a smooth
            // repaint, even when the settings did not change.
            if (EdgeFlow.Draft) { EdgeFlow.Draft = false; _layoutKey = null; Invalidate(); }
            // Only a lattice or handle drag that actually moved commits; pans and plain clicks do
            // not.
            if ((_drag == Drag.Lattice || _drag == Drag.Handle) && _moved)
                EditCommitted?.Invoke();
            _drag = Drag.None;
            _dragOwner = null;
            Capture = false;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            FitView();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Only the sign counts, so each wheel event is one step whatever its delta.
            int dir = Math.Sign(e.Delta);
            if (Settings != null && (ModifierKeys & Keys.Control) != 0)
            {
                // Ctrl+wheel turns the lattice by 5 per step.
                Settings.Rotation = Math.Round(Settings.Rotation + 5 * dir, 2);
                Invalidate();
                Edited?.Invoke();          // rotation re-projects everything — worth a settle
                EditCommitted?.Invoke();
                return;
            }
            if (Settings != null && (ModifierKeys & Keys.Shift) != 0)
            {
                // Shift+wheel scales the cell size by 1.1 per step, never below 0.5 and rounded to
                // 0.01: 10 becomes 11 going up and 9.09 going down.
                Settings.CellSize = Math.Round(Math.Max(0.5,
                    Settings.CellSize * (dir > 0 ? 1.1 : 1 / 1.1)), 2);
                Invalidate();
                Edited?.Invoke();          // cell size reshapes the whole lattice
                EditCommitted?.Invoke();
                return;
            }
            // Zooms by 1.2 per step, kept between 0.001 and 10000 px/mm. The view then shifts by
            // the difference, so the world point under the pointer stays under it.
            var before = ToWorld(e.Location);
            _zoom = Math.Max(0.001, Math.Min(10000.0, _zoom * (dir > 0 ? 1.2 : 1 / 1.2)));
            _view += before - ToWorld(e.Location);
            Invalidate();
        }
    }
}
