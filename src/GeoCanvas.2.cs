/*
 * A WinForms control that draws a flat preview of a face outline with its lattice and lets the
 * user edit the pattern by mouse. Painting builds a GeoLayout from the settings and outline and
 * caches it keyed on the settings' XML, so painting and picking share one layout. It then draws
 * the face fill, either the network's shaded sketch or the shaded facets, the overlays, outline,
 * sides, locks, axes and handles. Mouse down picks an edge, grabs a handle or starts a lattice
 * drag or pan. Moves raise Edited, and mouse up raises EditCommitted once per gesture that moved
 * something. All drawing and picking convert through the shared _view and _zoom.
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
    /// The flat design page: it shows the faces' outline, the lattice and the sides.
    /// Dragging on the lattice moves the centre; the wheel zooms.
    /// </summary>
    public class GeoCanvas : Control
    {
        /// <summary>
        /// Source of the lattice, modifiers and locks; when null, the lattice is not drawn and
        /// mouse gestures only pan.
        /// </summary>
        GeoSettings _settings;
        object _selected;
        /// <summary>
        /// Set by HitHandle on mouse down, used by SetHandle on each move, and cleared on mouse up.
        /// </summary>
        object _dragOwner;
        int _dragHandle;
        /// <summary>
        /// Upper limit on facets drawn per paint; facets beyond it are dropped from the preview.
        /// </summary>
        const int MaxDrawn = 60000;
        Drag _drag;
        /// <summary>
        /// Previous mouse position; each move's world delta is measured from it and it is then
        /// updated.
        /// </summary>
        Point _last;
        /// <summary>
        /// Marks whether a handle or lattice drag changed anything, so a plain click commits no
        /// undo step.
        /// </summary>
        bool _moved;
        /// <summary>
        /// Setting this neither repaints nor clears the layout cache; the cache detects changed
        /// settings by comparing their XML.
        /// </summary>
        public GeoSettings Settings { get => _settings; set => _settings = value; }
        /// <summary>
        /// Raised on every change, including each mouse move during a drag; EditCommitted marks the
        /// gesture's end.
        /// </summary>
        public event Action Edited;
        /// <summary>Fires when an edit gesture has finished, so the page can record one undo step.</summary>
        public event Action EditCommitted;
        /// <summary>Grabbing the handle of an item that is not selected: ask the page to select it.</summary>
        public event Action<object> SelectionRequested;
        /// <summary>
        /// Raised from CurrentLayout after each rebuild, with null when the build failed.
        /// </summary>
        public event Action<GeoLayout> LayoutChanged;
        public object Selected { get => _selected; set { _selected = value; Invalidate(); } }

        /// <summary>The outline being previewed. Null = plain page over a fixed area.</summary>
        public FaceOutline Outline { get; private set; }
        /// <summary>
        /// Fallback extents when there is no outline: a 100 × 100 mm square centred on the origin.
        /// </summary>
        Vec2 _extMin = new Vec2(-50, -50), _extMax = new Vec2(50, 50); string _label;

        /// <summary>
        /// Double buffering avoids flicker. Selectable and TabStop let OnMouseDown take focus, so
        /// wheel input reaches this control.
        /// </summary>
        public GeoCanvas()
        {
            DoubleBuffered = true; ResizeRedraw = true; BackColor = Color.White;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint, true);
            TabStop = true;
        }

        /// <summary>
        /// The layout key is cleared because outline and extents feed the build but are not part of
        /// the settings XML. The view is fitted only when an outline first replaces null, so
        /// swapping outlines keeps the user's pan and zoom.
        /// </summary>
        public void SetFace(FaceOutline outline, Vec2 min, Vec2 max, string label)
        {
            bool first = Outline == null && outline != null;
            Outline = outline; _extMin = min; _extMax = max; _label = label; _layoutKey = null;
            if (first) _needsFit = true;
            Invalidate();
        }
        /// <summary>
        /// Fitting waits for the next paint, where Width and Height are current.
        /// </summary>
        public void FitView() { _needsFit = true; Invalidate(); }

        Vec2 _view;                                      // world point at the control centre
        double _zoom = 3;                                // pixels per mm
        bool _needsFit = true;

        public Vec2 ViewCenter { get => _view; }

        /// <summary>
        /// World to screen with y flipped, since screen y grows downward. Example: zoom 3, view
        /// (0,0), a 400×300 control: world (10,5) → (200+30, 150−15) = (230,135).
        /// </summary>
        PointF ToScreen(Vec2 p) => new PointF((float)(Width / 2.0 + (p.X - _view.X) * _zoom), (float)(Height / 2.0 - (p.Y - _view.Y) * _zoom));
        internal Point ScreenOfForTest(Vec2 p) => PointToScreen(Point.Round(ToScreen(p)));
        /// <summary>
        /// Inverse of ToScreen for a pixel position, so picking uses the same view and zoom as
        /// drawing.
        /// </summary>
        Vec2 ToWorld(Point pt) => new Vec2(_view.X + (pt.X - Width / 2.0) / _zoom, _view.Y - (pt.Y - Height / 2.0) / _zoom);

        /// <summary>
        /// Centres the view on the outline's bounds, or the fallback extents, at the zoom where the
        /// larger relative extent fits. Math.Max(1, …) keeps a flat extent from dividing by zero,
        /// and the 1.15 divisor leaves a margin. Example: a 100×50 outline in a 400×300 control
        /// gives zx = 4 and zy = 6, so zoom = 4 / 1.15 ≈ 3.48 px/mm.
        /// </summary>
        void Fit()
        {
            Vec2 min = _extMin, max = _extMax;
            if (Outline != null && !Outline.IsEmpty) { min = Outline.Min; max = Outline.Max; }
            _view = (min + max) * 0.5;
            double zx = Width / Math.Max(1, max.X - min.X), zy = Height / Math.Max(1, max.Y - min.Y);
            _zoom = Math.Max(0.001, Math.Min(zx, zy) / 1.15);
            _needsFit = false;
        }

        GeoLayout _layout;
        string _layoutKey;
        string _layoutError;
        internal GeoLayout Layout => CurrentLayout();

        /// <summary>Cached so painting and picking agree and the layout is not rebuilt on every mouse move.</summary>
        GeoLayout CurrentLayout()
        {
            // In on-model mapping there is no flat layout, so painting and picking see null.
            if (_settings == null || _settings.OnModel) return null;   // nothing flat to show — the pattern lives on the faces
            // The whole settings XML is the cache key, so any settings change rebuilds the layout
            // on the next call.
            string key = _settings.ToXml();
            if (key == _layoutKey) return _layout;
            // The key is stored before building, so a failing build is not retried on each paint;
            // the error stays until the settings or face change.
            _layoutKey = key;
            try
            {
                var min = Outline != null && !Outline.IsEmpty ? Outline.Min : _extMin;
                var max = Outline != null && !Outline.IsEmpty ? Outline.Max : _extMax;
                _layout = GeoLayout.Build(_settings, Outline, min, max);
                _layoutError = null;
            }
            catch (Exception ex) { _layout = null; _layoutError = ex.Message; }
            LayoutChanged?.Invoke(_layout);
            return _layout;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The finally block reports paint time even when PaintCore throws.
            var timing = System.Diagnostics.Stopwatch.StartNew();
            try { PaintCore(e); } finally { OpenTiming.Paint(timing.Elapsed.TotalMilliseconds); }
        }

        void PaintCore(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // A control under 2 px wide or tall draws nothing, and a pending fit waits until it
            // has a usable size.
            if (Width < 2 || Height < 2) return;
            if (_needsFit) Fit();
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // With on-model mapping only the message is drawn, and nothing below runs.
            if (_settings?.OnModel ?? false)
            {
                // No flat drawing to do: the pattern lives on the faces themselves. Say so, instead of showing a lattice
                // that is not what gets built.
                var r = new RectangleF(12, 12, Math.Max(10, Width - 24), Math.Max(10, Height - 24));
                g.DrawString("Mapping = On model: the lattice is built on the faces themselves — no flat view.\n\n" +
                    "The cells are drawn on the part as yellow lines. Full preview now (on the page) builds the relief; OK builds the feature.\n\n" +
                    "Modifiers and keep-outs are placed in the flat view, so they do not act on the model.",
                    Font, Brushes.DimGray, r);
                return;
            }

            // Face fill
            GraphicsPath facePath = null;
            // Alternate fill makes inner loops holes, so openings in the face stay unfilled.
            if (Outline != null && !Outline.IsEmpty)
            {
                facePath = new GraphicsPath(FillMode.Alternate);
                foreach (var loop in Outline.Loops) facePath.AddPolygon(loop.Select(ToScreen).ToArray());
                using (var b = new SolidBrush(_settings?.OpenTop ?? false ? Color.FromArgb(70, 76, 88) : Color.FromArgb(235, 243, 255)))
                    g.FillPath(b, facePath);
            }

            // Fetched once and shared by the cell drawing and DrawSides; a layout with a network
            // is drawn as a sketch, any other non-null layout as facets.
            var layout = CurrentLayout();
            if (layout?.Network != null)
                // The network's own cells, drawn flat.
                DrawSketch(g, layout, facePath);
            else if (layout != null) DrawFacets(g, layout, facePath);

            // Influence of the selected modifier
            if (_selected is Modifier m) ModifierOverlay.DrawInfluence(g, m, Outline, Width, Height, ToWorld);

            // Face outline, sides
            DrawOutline(g);
            DrawSides(g, layout);
            DrawLocks(g);
            DrawAxes(g);

            // Marks the radial lattice's centre, at the settings' offset, with a circle and a
            // cross.
            if (_settings?.IsRadial ?? false)
            {
                PointF c = ToScreen(new Vec2(_settings.OffsetX, _settings.OffsetY));
                using (var p = new Pen(Color.FromArgb(200, 200, 60, 20), 1.5f))
                {
                    g.DrawEllipse(p, c.X - 6, c.Y - 6, 12, 12); g.DrawLine(p, c.X - 10, c.Y, c.X + 10, c.Y); g.DrawLine(p, c.X, c.Y - 10, c.X, c.Y + 10);
                }
            }

            // Handles are drawn after everything else so they stay on top and grabbable.
            ModifierOverlay.DrawHandles(g, Editables(), _selected, ToScreen, _zoom);
            // The status lines stack upward from the bottom edge at 24, 42 and 60 px, the last for
            // the flow note in DrawSides.
            if (Outline == null) g.DrawString("No faces yet — pick them into the Faces box on the page. (Preview over a 100 × 100 mm area.)", Font, Brushes.Gray, 8, Height - 24);
            if (_layoutError != null) g.DrawString("⚠ " + _layoutError, Font, Brushes.Firebrick, 8, Height - 42);
            // Disposed only after both the fill and DrawFacets' clipping have used it.
            facePath?.Dispose();
        }

        /// <summary>
        /// Fills the fabrication cells as shaded quadrilaterals. On warped or strip lattices each cell is
        /// split into k×k sub-quads, so a curved cell reads as a curve; otherwise one quad per cell.
        /// Custom cells are drawn as shaded paths, one per tile face.
        /// </summary>
        void DrawFacets(Graphics g, GeoLayout layout, GraphicsPath face)
        {
            // The same light direction and shade formula as DrawSketch, so both views shade alike.
            Vec3 light = new Vec3(-0.45, 0.55, 0.70).Normalized();
            var s = _settings;
            // Cells that lie wholly off this rectangle are skipped.
            RectangleF page = new RectangleF(-20, -20, Width + 40, Height + 40);
            List<GeoFacet> facets = layout.Facets.Count > MaxDrawn ? layout.Facets.Take(MaxDrawn).ToList() : layout.Facets;
            // Cell lines are drawn only when a cell is wider than 10 px on screen. Example: a 5 mm
            // cell at zoom 3 is 15 px, so lines show.
            bool lines = s.CellSize * _zoom > 10;

            double heightExaggeration = 3.0;   // heights are exaggerated in the preview
            var fills = new List<(PointF[] pts, Color col)>(facets.Count);
            // k×k sub-quads per cell: 4×4 on warped or strip lattices, 2×2 once there are more
            // than 8000 facets, else one quad. Example: 10 000 warped facets give k = 2, so 40 000
            // filled quads.
            int k = layout.Warped || s.Lattice == GeoLatticeType.Strips ? (facets.Count > 8000 ? 2 : 4) : 1;

            // Custom cells: each tile face as a shaded path. Floor faces are skipped when the floor is not built.
            var layer = new List<(GraphicsPath path, Color col)>();
            foreach (var cc in layout.CustomCells)
            {
                PointF c0 = ToScreen(cc.Center);
                // Custom cells whose centre lies more than one stretched cell size off the control
                // are skipped.
                float sp = (float)(s.CellSize * Math.Max(1, s.Stretch) * _zoom);
                if (c0.X < -sp || c0.Y < -sp || c0.X > Width + sp || c0.Y > Height + sp) continue;
                foreach (var tf in cc.Source.Faces)
                {
                    if (tf.Floor && !s.BuildsFloor) continue;
                    // Shade from the mapped face's corner tangents.
                    Vec3 W(int i, int j)
                    {
                        // Maps a tile-face grid point into the layout and keeps its height, scaled
                        // by the cell's ZScale and the preview exaggeration.
                        var p = tf.At(i, j); var q = cc.Map(p);
                        return new Vec3(q.X, q.Y, p.Z * cc.ZScale * heightExaggeration);
                    }
                    // The face normal is the cross product of its two corner edges along u and v.
                    Vec3 c = (W(tf.Nu - 1, 0) - W(0, 0)); c = c.Cross(W(0, tf.Nv - 1) - W(0, 0));
                    // Flipped to point upward so shading does not depend on the face's winding.
                    var n = c.Normalized(); if (n.Z < 0) n = -n;
                    // Shade runs from 0.35 to 1. Example: a flat face, n = (0,0,1), gives a dot
                    // product of about 0.70 and a shade of about 0.81, colour ≈ (191, 203, 225).
                    double shade = 0.35 + 0.65 * Math.Max(0, n.Dot(light));
                    Color col = Color.FromArgb((int)(70 + 150 * shade), (int)(90 + 140 * shade), (int)(120 + 130 * shade));
                    var path = new GraphicsPath(FillMode.Alternate);
                    foreach (var l in tf.Loops)                        // outer trim and any opening
                    {
                        // Each loop's edges are joined into one screen polygon; loops with fewer
                        // than 3 points are skipped.
                        var screen = l.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(i => ToScreen(cc.Map(e[i])))).ToArray();
                        if (screen.Length >= 3) path.AddPolygon(screen);
                    }
                    layer.Add((path, col));
                }
            }

            var outlines = new List<PointF[]>();
            foreach (var f in facets)
            {
                // Corners in the order P00, P10, P11, P01 trace the cell's boundary without
                // crossing.
                PointF[] q = { ToScreen(layout.Warp(f.P00)), ToScreen(layout.Warp(f.P10)), ToScreen(layout.Warp(f.P11)), ToScreen(layout.Warp(f.P01)) };
                // A cell is kept if any corner lies on the page or its bounding box meets the
                // page, so a large cell covering the whole page still draws.
                if (!q.Any(page.Contains) && !page.IntersectsWith(BoundsOf(q))) continue;   // off screen
                if (k == 1)
                {
                    fills.Add((q, Shade(0, 0, 1, 1)));
                    // DrawLines does not close a figure, so the first corner is repeated.
                    outlines.Add(q.Concat(new[] { q[0] }).ToArray());
                }
                else
                {
                    // Each sub-cell is sampled on the warped lattice.
                    for (int p = 0; p < k; p++)
                        for (int qq = 0; qq < k; qq++)
                        {
                            // Sub-cells start at p/k and qq/k with side 1/k in both parameter
                            // directions.
                            double u = (double)p / k, vv = (double)qq / k, du = 1.0 / k;
                            fills.Add((new[] { SubPt(u, vv), SubPt(u + du, vv), SubPt(u + du, vv + du), SubPt(u, vv + du) }, Shade(u, vv, du, du)));
                        }
                    // Cell edges are sampled at k+1 points so curved edges read as curves; strip
                    // tiles leave out the u = 0 and u = 1 edges.
                    outlines.Add(Sample(SubParam));
                    outlines.Add(Sample(SubParam2));
                    if (!f.Tile.Strip) { outlines.Add(Sample(SubParamV)); outlines.Add(Sample(SubParamV2)); }
                }

                // Warped position with the layout's height, scaled by the preview exaggeration.
                Vec3 PBase(double vv, Vec2 m, Vec2 w) => new Vec3(w.X, w.Y, layout.Height(f, vv, m, w, s, Outline) * heightExaggeration);
                Vec2 ParamAt(double u, double vv) => f.At(u, vv);
                Vec3 PsAt(double u, double vv) { var m = ParamAt(u, vv); var w = layout.Warp(m); return PBase(vv, m, w); }

                Color Shade(double u0, double v0, double du, double dv)
                {
                    // The normal comes from three points inside the sub-quad, at 25% and 75% along
                    // u and 20% and 70% along v, rather than from its corners.
                    var n = (PsAt(u0 + du * .75, v0 + dv * .2) - PsAt(u0 + du * .25, v0 + dv * .2)).Cross(
                        PsAt(u0 + du * .5, v0 + dv * .7) - PsAt(u0 + du * .25, v0 + dv * .2)).Normalized();
                    if (n.Z < 0) n = -n;
                    double shade = 0.35 + 0.65 * Math.Max(0, n.Dot(light));
                    return Color.FromArgb((int)(70 + 150 * shade), (int)(90 + 140 * shade), (int)(120 + 130 * shade));
                }
                PointF SubPt(double u, double vv) => ToScreen(layout.Warp(f.At(u, vv)));
                PointF[] Sample(Func<double, Vec2> at) { PointF[] arr = new PointF[k + 1]; for (int i = 0; i <= k; i++) arr[i] = ToScreen(layout.Warp(at((double)i / k))); return arr; }
                Vec2 SubParam(double u) => f.At(u, 0);
                Vec2 SubParam2(double u) => f.At(u, 1);
                Vec2 SubParamV(double vv) => f.At(0, vv);
                Vec2 SubParamV2(double vv) => f.At(1, vv);
            }

            // Saved so that the clip set in the second pass is undone afterwards.
            GraphicsState gs = g.Save();
            // With a face, the first pass draws everything at alpha 60 as a ghost of the spill
            // outside it, and the second, clipped to the face, redraws at full opacity. Without a
            // face, one opaque pass is drawn and the loop stops.
            for (int pass = 0; pass < 2; pass++)
            {
                if (pass == 1) { if (face == null) break; g.SetClip(face, CombineMode.Replace); }
                int alpha = pass == 0 && face != null ? 60 : 255;     // ghosted outside the face; the clipped second pass draws the inside opaque
                // Lines use two thirds of the fill alpha: 40 in the ghost pass and 170 when
                // opaque.
                using (var pen = new Pen(Color.FromArgb(alpha * 2 / 3, 40, 50, 70), 1))
                {
                    foreach (var (pts, col) in fills)
                        using (var b = new SolidBrush(Color.FromArgb(alpha, col)))
                            g.FillPolygon(b, pts);
                    if (lines) foreach (var o in outlines) g.DrawLines(pen, o);
                    foreach (var (p, col) in layer)
                    {
                        using (var b = new SolidBrush(Color.FromArgb(alpha, col))) g.FillPath(b, p);
                        if (lines) g.DrawPath(pen, p);
                    }
                }
            }
            g.Restore(gs);
            // Custom paths are disposed only after both passes have drawn them.
            foreach (var (p, _) in layer) p.Dispose();
        }

        /// <summary>
        /// The network drawn flat: a shaded bitmap of its surface, clipped to the face, with the
        /// piece boundaries drawn over it.
        /// </summary>
        void DrawSketch(Graphics g, GeoLayout layout, GraphicsPath face)
        {
            var s = _settings;
            // One pixel per 3 screen px, shaded from the network's surface normal.
            int bw = Math.Max(1, Width / 3), bh = Math.Max(1, Height / 3);
            using (var bmp = new Bitmap(bw, bh, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < bh; y++)
                    for (int x = 0; x < bw; x++)
                    {
                        // Each sample is taken at the centre of its 3×3 pixel block.
                        Vec2 p = ToWorld(new Point(x * 3 + 1, y * 3 + 1));
                        // Points where RegionAt is negative are left unset in the bitmap.
                        if (layout.Network.RegionAt(p) < 0) continue;
                        double e = 3.0 / _zoom;     // a 3-pixel step for the surface normal, whatever the current zoom is
                        double h0 = layout.SketchHeightAt(p, s, Outline), hu = layout.SketchHeightAt(p + new Vec2(e, 0), s, Outline), hv = layout.SketchHeightAt(p + new Vec2(0, e), s, Outline);
                        // Forward differences give the slopes, tripled for visibility, and the
                        // normal (−dh/dx, −dh/dy, 1).
                        Vec3 n = new Vec3(-(hu - h0) * 3 / e, -(hv - h0) * 3 / e, 1).Normalized();   // slopes scaled ×3
                        double shade = 0.35 + 0.65 * Math.Max(0, n.Dot(new Vec3(-.45, .55, .70).Normalized()));
                        bmp.SetPixel(x, y, Color.FromArgb(255, (int)(70 + 150 * shade), (int)(90 + 140 * shade), (int)(120 + 130 * shade)));
                    }
                GraphicsState gs = g.Save();
                if (face != null) g.SetClip(face, CombineMode.Replace);
                g.InterpolationMode = InterpolationMode.Bilinear;
                // The low-resolution bitmap is scaled back up threefold with bilinear smoothing,
                // inside the face clip when there is a face.
                g.DrawImage(bmp, new Rectangle(0, 0, bw * 3, bh * 3));
                g.Restore(gs);
            }
            // The panel boundaries, so the cells read as flat levels.
            using (var dark = new Pen(Color.FromArgb(200, 30, 40, 60), 1.3f))
            using (var thin = new Pen(Color.FromArgb(90, 30, 40, 60), 1f) { DashStyle = DashStyle.Dot })
                foreach (var piece in layout.Network.Pieces)
                {
                    var p = piece.Polygon;
                    for (int i = 0; i < p.Length; i++)
                    {
                        // Frame edges are not drawn; Step edges get the dark pen and every other
                        // kind the thin dotted pen.
                        if (piece.Kinds[i] == CreaseEdge.Frame) continue;
                        // The modulo joins the last vertex back to the first.
                        PointF a = ToScreen(p[i]), b = ToScreen(p[(i + 1) % p.Length]);
                        g.DrawLine(piece.Kinds[i] == CreaseEdge.Step ? dark : thin, a, b);
                    }
                }
        }

        void DrawLocks(Graphics g)
        {
            if (_settings == null) return;
            foreach (var z in _settings.Locks)
            {
                var pts = z.Polygon(72).Select(ToScreen).ToArray();
                if (pts.Length < 3) continue;
                // The selected lock is drawn thicker and a disabled lock in grey.
                bool sel = ReferenceEquals(z, _selected);
                using (var pen = new Pen(z.Enabled ? Color.DarkOrange : Color.Gray, sel ? 2.5f : 1.5f) { DashStyle = DashStyle.Dash })
                    g.DrawPolygon(pen, pts);
            }
        }

        /// <summary>
        /// Axis-aligned screen bounds, used by the off-page test for cells.
        /// </summary>
        static RectangleF BoundsOf(PointF[] p) { float x0 = p.Min(q => q.X), y0 = p.Min(q => q.Y); return new RectangleF(x0, y0, p.Max(q => q.X) - x0, p.Max(q => q.Y) - y0); }

        void DrawSides(Graphics g, GeoLayout layout)
        {
            if (_settings == null) return;
            FollowEdgesUi.DrawSides(g, Outline, _settings.FollowEdges, _selected, ToScreen, Font);
            FollowEdgesUi.DrawEdgePicks(g, Outline, _selected, ToScreen, Font);
            if (layout != null)
            {
                // The flow note sits on the third status line from the bottom.
                if (layout.Flow?.Note != null) g.DrawString("⚠ " + layout.Flow.Note, Font, Brushes.Firebrick, 8, Height - 60);
            }
        }

        void DrawOutline(Graphics g)
        {
            if (Outline == null || Outline.IsEmpty) return;
            // Two passes over the same edges: first those flagged real, solid, then the rest,
            // dashed.
            using (var pen = new Pen(Color.SteelBlue, 1.5f)) Segments(g, pen, true);
            using (var pen = new Pen(Color.SteelBlue, 1) { DashStyle = DashStyle.Dash }) Segments(g, pen, false);
            // The label sits just above the top-left corner of the outline's bounding box.
            PointF tag = ToScreen(new Vec2(Outline.Min.X, Outline.Max.Y));
            if (_label != null) g.DrawString(_label, Font, Brushes.SteelBlue, tag.X + 2, tag.Y - 18);
        }

        void Segments(Graphics g, Pen pen, bool real)
        {
            // Real runs in parallel with Loops: Real[l][i] flags the edge from loop[i] to the next
            // vertex.
            for (int l = 0; l < Outline.Loops.Count; l++)
            {
                var loop = Outline.Loops[l];
                for (int i = 0; i < loop.Length; i++)
                    if (Outline.Real[l][i] == real)                 // solid = the part's own edge; dashed = open between joined faces
                        g.DrawLine(pen, ToScreen(loop[i]), ToScreen(loop[(i + 1) % loop.Length]));
            }
        }

        void DrawAxes(Graphics g)
        {
            // Axes at the world origin, 30 px long at any zoom: x in red to the right, y in green
            // upward.
            PointF o = ToScreen(new Vec2(0, 0));
            using (var pen = new Pen(Color.IndianRed, 1.5f)) { pen.EndCap = LineCap.ArrowAnchor; g.DrawLine(pen, o.X, o.Y, o.X + 30, o.Y); }
            using (var pen = new Pen(Color.SeaGreen, 1.5f)) { pen.EndCap = LineCap.ArrowAnchor; g.DrawLine(pen, o.X, o.Y, o.X, o.Y - 30); }
        }

        IEnumerable<object> Editables()
        {
            if (_settings == null) return Enumerable.Empty<object>();
            // Modifiers come before locks in the sequence that HitHandle and DrawHandles walk.
            return _settings.Modifiers.Cast<object>().Concat(_settings.Locks);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus lets wheel input reach OnMouseWheel.
            Focus();
            _last = e.Location; _moved = false;
            // Picks and handle-grabs come before the lattice drag.
            if (e.Button == MouseButtons.Left && _settings != null
                && !ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out _, out _)
                && FollowEdgesUi.PickEdge(_selected, Outline, ToWorld(e.Location), _zoom))
            { _drag = Drag.None; Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke(); return; }
            // Next, with a FollowEdge selected, a click near a side assigns it, again as a
            // complete edit.
            if (e.Button == MouseButtons.Left && _settings != null && _selected is FollowEdge pick
                && FollowEdgesUi.Pick(pick, Outline, ToWorld(e.Location), _zoom))
            { _drag = Drag.None; Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke(); return; }
            if (e.Button == MouseButtons.Left && _settings != null)
            {
                // A left press on a handle starts a handle drag, anywhere else a lattice drag that
                // moves the offset. Other buttons pan.
                _drag = ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out _dragOwner, out _dragHandle) ? Drag.Handle : Drag.Lattice;
                if (_drag == Drag.Handle && ReferenceEquals(_dragOwner, _selected) == false) SelectionRequested?.Invoke(_dragOwner);
            }
            else _drag = e.Button != MouseButtons.None ? Drag.Pan : Drag.None;
            // Capture keeps moves and the release coming when the pointer leaves the control
            // mid-drag.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // With no drag, moves only set the cursor: a hand over a handle, or over a side while
            // a FollowEdge or EdgeDistance is selected.
            if (_drag == Drag.None)
            {
                bool onHandle = ModifierOverlay.HitHandle(Editables(), _selected, e.Location, ToScreen, out _, out _);
                Cursor = onHandle || ((_selected is FollowEdge || _selected is EdgeDistance) && FollowEdgesUi.SideAt(Outline, ToWorld(e.Location), _zoom) != null) ? Cursors.Hand : Cursors.Default;
                return;
            }
            // The delta is in world units and is taken before _last is updated.
            Vec2 d = ToWorld(e.Location) - ToWorld(_last); _last = e.Location;
            // Panning subtracts the delta, so the content follows the pointer.
            if (_drag == Drag.Pan) { _view -= d; Invalidate(); return; }
            if (_drag == Drag.Handle)
            {
                // The handle gets the pointer's absolute world position, not a delta.
                ModifierOverlay.SetHandle(_dragOwner, _dragHandle, ToWorld(e.Location));
                _moved = true;
                Invalidate(); Edited?.Invoke(); return;
            }
            // The lattice offset follows the pointer, rounded to 0.01.
            _settings.OffsetX = Math.Round(_settings.OffsetX + d.X, 2);
            _settings.OffsetY = Math.Round(_settings.OffsetY + d.Y, 2);
            _moved = true;
            Invalidate(); Edited?.Invoke();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Only handle or lattice drags that moved commit an undo step; panning changes no
            // settings.
            if (_drag == Drag.Lattice || _drag == Drag.Handle) { if (_moved) EditCommitted?.Invoke(); }
            _drag = Drag.None; _dragOwner = null;
            Capture = false;
        }
        enum Drag { None, Lattice, Handle, Pan }
        protected override void OnMouseDoubleClick(MouseEventArgs e) { FitView(); }
        /// <summary>
        /// Math.Sign makes each wheel event one step, whatever its Delta size.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            int dir = Math.Sign(e.Delta);
            // Ctrl rotates by 5 per step, rounded to 0.01, committed at once.
            if (_settings != null && (ModifierKeys & Keys.Control) != 0)
            { _settings.Rotation = Math.Round(_settings.Rotation + 5 * dir, 2); Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke(); return; }
            // Shift scales the cell size by 1.1 per step, no lower than 0.5. Example: 10 → 11, and
            // one step back returns 10.
            if (_settings != null && (ModifierKeys & Keys.Shift) != 0)
            { _settings.CellSize = Math.Round(Math.Max(0.5, _settings.CellSize * (dir > 0 ? 1.1 : 1 / 1.1)), 2); Invalidate(); Edited?.Invoke(); EditCommitted?.Invoke(); return; }
            // the world point under the mouse stays put
            Vec2 before = ToWorld(e.Location);
            // Zoom changes by 1.2 per step within 0.001 to 10000, and the view then shifts by the
            // world point's drift, keeping the point under the pointer in place.
            _zoom = Math.Max(0.001, Math.Min(10000, _zoom * (dir > 0 ? 1.2 : 1 / 1.2)));
            _view += before - ToWorld(e.Location);
            Invalidate();
        }
    }
}
