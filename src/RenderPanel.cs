/*
 * Draws one material's UV map as a cached bitmap and lets the user pick an island on it. SetData
 * fills the material list, and any change to the three dropdowns runs Redraw. Redraw passes the
 * current choice to Canvas.Show, which drops the cached image. On the next paint, Render rebuilds
 * the image and the per-triangle hit list. Clicks and SelectIsland search that hit list, sum the
 * picked island's triangles and outline its boundary, and SayStatus then reads the canvas's picked
 * figures into the status line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    // The render preview: a material's UV map as the export writes it. Two sets: the packed
    // 0…1 map for painting and baking, and "True size", the second set for tiling materials.
    // The islands are coloured each their own or by stretch; a click picks one. A checker on
    // the part shows how a texture will lie: its scale, direction and stretch, and where it jumps.
    internal sealed class RenderPanel : UserControl
    {
        /// <summary>
        /// The three dropdowns choose the material (listed by name), the UV set (index 0 packed, 1
        /// true size) and the colouring (index equals the ColourBy value).
        /// </summary>
        private readonly ToolStripComboBox _material, _set, _colour;
        private readonly ToolStripButton _checker;
        private readonly Canvas _canvas;
        private readonly StatusChips _status;

        /// <summary>
        /// Raised with the picked island id after every click on the canvas; it carries -1 when the
        /// click lands beside all islands.
        /// </summary>
        public event Action<int> IslandPicked;
        /// <summary>
        /// Carries whether the checker is on and whether the true-size set is shown.
        /// </summary>
        public event Action<bool, bool> CheckerChanged;
        private RenderData _data;
        private RenderStats _stats;
        /// <summary>
        /// True only while SetData repopulates the material list, so each item change does not
        /// trigger its own Redraw.
        /// </summary>
        private bool _filling;
        public bool CheckerOn { get { return _checker.Checked; } }
        public bool TrueSizeShown { get { return _set.SelectedIndex == 1; } }

        public RenderPanel()
        {
            Size = new Size(460, 560);
            BackColor = SystemColors.Window;

            var bar = PanelChrome.Bar();
            _material = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 150, ToolTipText = "The material whose UV map is shown (each has its own map)" };
            _set = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 86, ToolTipText = "Packed: the 0…1 map for painting and baking. True size: the second set for tiling materials" };
            _set.Items.AddRange(new object[] { "Packed", "True size" });
            _set.SelectedIndex = 0;
            _colour = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 84, ToolTipText = "Islands: each island its own colour. Stretch: green = true to size, red / blue = stretched / squeezed in the map" };
            _colour.Items.AddRange(new object[] { "Islands", "Stretch" });
            _colour.SelectedIndex = 0;
            // All three dropdowns subscribe only after their first SelectedIndex is set, so
            // building the panel raises no redraw.
            foreach (var c in new ToolStripComboBox[] { _material, _set, _colour })
                c.SelectedIndexChanged += delegate { Guard(delegate { if (!_filling) Redraw(); }); };
            // A second handler on the set dropdown re-raises the checker, but only while it is on.
            // The field it reads is assigned further down and is read only when the event fires.
            _set.SelectedIndexChanged += delegate { Guard(delegate {
                // the checker shows a set exactly: worth drawing again
                if (!_filling && _checker.Checked)
                    { if (CheckerChanged != null) CheckerChanged(true, TrueSizeShown); }
            }); };

            _checker = new ToolStripButton("Checker") { CheckOnClick = true, DisplayStyle = ToolStripItemDisplayStyle.Text,
                ToolTipText = "A checkerboard on the part by the UV set shown: how a texture will lie - its scale, direction and stretch, and where it jumps at a seam" };
            // Fires on every toggle, whether by click or through SetCheckerForTest, and always
            // reports the set currently shown.
            _checker.CheckedChanged += delegate { Guard(delegate { if (CheckerChanged != null) CheckerChanged(_checker.Checked, TrueSizeShown); }); };
            bar.Items.Add(_material);
            bar.Items.Add(_set);
            bar.Items.Add(_colour);
            bar.Items.Add(new ToolStripSeparator());
            bar.Items.Add(_checker);
            // Click an island: it is outlined here and on the part.
            _canvas = new Canvas { Dock = DockStyle.Fill };
            // The status line is updated before listeners hear of the pick, so it already shows
            // the picked island when they run.
            _canvas.Picked += delegate (int island) { Guard(delegate { SayStatus(); if (IslandPicked != null) IslandPicked(island); }); };

            _status = new StatusChips { Text = "Check and preview on the page shows the UV map here." };
            var header = new PanelHeader(5, "Render Export", "render-export", string.Join(Environment.NewLine, new[] { "Click an island: it is outlined here and on the part",
                "Click beside the islands: no island picked",
                "Dark lines: where the map is cut (yellow on the part)",
                "Stretch: green is true to size, red stretched, blue squeezed" }));

            // The fill-docked canvas is added first, so it gets only the space left after the
            // controls added after it have docked.
            Controls.Add(_canvas);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
            Controls.Add(_status);
            Controls.Add(bar);
            Controls.Add(header);
        }

        /// <summary>
        /// Replaces the data and keeps the previously selected material if its name is still
        /// listed; otherwise the largest material is selected.
        /// </summary>
        public void SetData(RenderData data, RenderStats stats)
        {
            _data = data;
            _stats = stats;
            _filling = true;
            try
            {
                // The selection is captured by its name string before Clear wipes the list.
                object keep = _material.SelectedItem;
                _material.Items.Clear();
                // Only materials with triangles are listed, largest surface area first; Selected
                // applies the same filter when it maps a name back to a material.
                foreach (var m in stats.Materials.Where(m => m.Triangles > 0).OrderByDescending(m => m.AreaMm2))
                    _material.Items.Add(m.Name);
                // If the old name is gone, IndexOf gives -1 and Math.Max turns it into 0. For
                // example, a list of A, B, C where B was selected and B has vanished ends with A
                // selected.
                int i = keep == null ? -1 : _material.Items.IndexOf(keep);
                // An empty list leaves nothing selected, so Redraw then shows an empty canvas.
                if (_material.Items.Count > 0) _material.SelectedIndex = Math.Max(0, i);
            }
            finally { _filling = false; }
            Redraw();
        }

        /// <summary>
        /// Blanks the canvas and shows the given status text; the material list keeps its items
        /// until the next SetData.
        /// </summary>
        public void Clear(string status)
        {
            _data = null;
            _stats = null;
            _canvas.Show(null, null, -1, false, ColourBy.Islands);
            _status.Text = status;
        }

        /// <summary>
        /// Paints the map from a bitmap kept in _image, which is built lazily on paint and dropped
        /// on Show or resize. The _hit list built alongside it is what picking and outlining
        /// search.
        /// </summary>
        private sealed class Canvas : Control
        {
            private RenderData _data;
            private RenderStats _stats;
            private int _material;
            private bool _trueSize;
            private ColourBy _by;
            private Bitmap _image;

            // What is drawn from above this is the cuts only.
            private const int MaxFilled = 400000;
            /// <summary>
            /// The number of triangles the last Render processed, fills or not.
            /// </summary>
            public int Drawn { get; private set; }
            public int PickedIsland { get; private set; } = -1;
            /// <summary>
            /// The picked island's boundary segments in panel pixels, or null when nothing is
            /// picked.
            /// </summary>
            private List<ValueTuple<PointF, PointF>> _outline;
            /// <summary>
            /// The millimetres per UV unit the material is expected to have; it stays 0 until
            /// Render has finished its triangles.
            /// </summary>
            private double _expectScale;

            public event Action<int> Picked;
            /// <summary>
            /// One entry per drawn triangle, in draw order: its three corners on the panel, its
            /// island, its area on the part (read as mm² by the status line) and its area in UV
            /// units.
            /// </summary>
            private readonly List<ValueTuple<PointF, PointF, PointF, int, float, float>> _hit = new List<ValueTuple<PointF, PointF, PointF, int, float, float>>();
            public bool HasTrueSize { get; private set; }
            public int PickedTriangles { get; private set; }
            public double PickedAreaMm2 { get; private set; }
            public double PickedStretch { get; private set; }

            public Canvas()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
                BackColor = Color.White;
            }

            public void Show(RenderData data, RenderStats stats, int material, bool trueSize, ColourBy by)
            {
                _data = data; _stats = stats; _material = material; _trueSize = trueSize; _by = by;
                // A body counts when it has two doubles per corner. For example, 10 triangles give
                // Tris.Count 30, which needs at least 60 values.
                HasTrueSize = data != null && data.Bodies.Any(b => b.CornerUV2 != null && b.CornerUV2.Length >= b.Tris.Count * 2);
                // Dropping the image makes the next paint run Render again. The pick is cleared
                // because its outline belonged to the old image.
                if (_image != null) { _image.Dispose(); _image = null; }
                PickedIsland = -1;
                _outline = null;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                try
                {
                    if (e.Button == MouseButtons.Left) ClickAt(e.Location);
                }
                catch (Exception ex) { Log.Error("Render Export", "canvas", ex); }
            }

            private static bool Inside(PointF p, PointF a, PointF b, PointF c)
            {
                // These are three edge-side tests. A point is inside unless the signs are mixed,
                // and a zero matches either sign, so points on an edge count as hits. For example,
                // a=(0,0), b=(10,0), c=(0,10) and p=(2,2) give 20, 60 and 20, all positive, so p
                // is inside.
                float s1 = (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);
                float s2 = (p.X - c.X) * (b.Y - c.Y) - (b.X - c.X) * (p.Y - c.Y);
                float s3 = (p.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (p.Y - a.Y);
                return !((s1 < 0f || s2 < 0f || s3 < 0f) && (s1 > 0f || s2 > 0f || s3 > 0f));
            }

            public bool ClickIsland(int island)
            {
                foreach (var h in _hit)
                    if (h.Item4 == island)
                    {
                        // This clicks the centroid of the island's first listed triangle. A later
                        // triangle over that spot would win the hit test, which is why the result
                        // compares the picked island with the one asked for.
                        ClickAt(new Point((int)Math.Round((h.Item1.X + h.Item2.X + h.Item3.X) / 3f),
                            (int)Math.Round((h.Item1.Y + h.Item2.Y + h.Item3.Y) / 3f)));
                        return PickedIsland == island;
                    }
                return false;
            }

            /// <summary>
            /// Pick reads _hit, so the image is built here first if no paint has happened yet. No
            /// Picked event is raised.
            /// </summary>
            public void SelectIsland(int island)
            {
                if (_image == null && Width > 8 && Height > 8) _image = Render(Width, Height);
                Pick(island);
            }

            public void ClickAt(Point at)
            {
                int island = -1;
                var p = new PointF(at.X, at.Y);
                // The search runs from the end of the list, so where triangles overlap, the one
                // drawn last (the one on top) is picked.
                for (int i = _hit.Count - 1; i >= 0; i--)
                    if (Inside(p, _hit[i].Item1, _hit[i].Item2, _hit[i].Item3))
                    { island = _hit[i].Item4; break; }
                Pick(island);
                if (Picked != null) Picked(island);
            }

            private void Pick(int island)
            {
                PickedIsland = island;
                _outline = null;
                PickedTriangles = 0;
                PickedAreaMm2 = 0;
                PickedStretch = 0;
                if (island >= 0)
                {
                    // Each edge is keyed by its rounded end points in draw direction. A neighbour
                    // that walks the same segment the other way removes it, so only the island's
                    // outer and hole boundaries remain.
                    var edges = new Dictionary<ValueTuple<int, int, int, int>, ValueTuple<PointF, PointF>>();
                    double area = 0, uvArea = 0;
                    foreach (var h in _hit)
                        if (h.Item4 == island)
                        {
                            PickedTriangles++;
                            area += h.Item5;
                            uvArea += h.Item6;
                            foreach (var e in new[] { new[] { h.Item1, h.Item2 }, new[] { h.Item2, h.Item3 }, new[] { h.Item3, h.Item1 } })
                            {
                                // Rounding to an eighth of a pixel makes two triangles' copies of
                                // a shared corner match despite small float differences.
                                int ax = (int)Math.Round(e[0].X * 8), ay = (int)Math.Round(e[0].Y * 8);
                                int bx = (int)Math.Round(e[1].X * 8), by = (int)Math.Round(e[1].Y * 8);
                                var key = new ValueTuple<int, int, int, int>(ay, ax, by, bx);
                                var rev = new ValueTuple<int, int, int, int>(by, bx, ay, ax);
                                // A line inside the island sits twice and cancels: hole edges stay
                                if (edges.ContainsKey(rev)) edges.Remove(rev);
                                else edges[key] = new ValueTuple<PointF, PointF>(e[0], e[1]);
                            }
                        }
                    // The remaining values are the boundary segments, in panel pixels.
                    _outline = edges.Values.ToList();
                    PickedAreaMm2 = area;
                    // The square root of area over UV area gives the island's millimetres per UV
                    // unit, compared with the expected value. For example, 400 mm² over 0.01 UV²
                    // is 200 mm per unit; against 100 expected, that is 2.0, which shows as 200 %.
                    if (uvArea > 0 && _expectScale > 0)
                        PickedStretch = Math.Sqrt(area / uvArea) / _expectScale;
                }
                Invalidate();
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                if (_image != null) { _image.Dispose(); _image = null; }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                try
                {
                    if (_image == null && Width > 8 && Height > 8) _image = Render(Width, Height);
                    if (_image != null) e.Graphics.DrawImageUnscaled(_image, 0, 0);
                    if (_outline != null && _outline.Count > 0)
                    {
                        // Anti-aliasing is set only for the outline; the cached map already
                        // carries its own smoothing.
                        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        // A contrast outline around the red one, so a picked island reads
                        // on any fill (a stretch red over blue was invisible)
                        using (var halo = new Pen(Color.White, 4f))
                        using (var pen = new Pen(Color.FromArgb(220, 30, 30), 2f))
                        {
                            // Every white segment is drawn before any red one, so a neighbouring
                            // segment's halo never covers the red line.
                            foreach (var ln in _outline) e.Graphics.DrawLine(halo, ln.Item1, ln.Item2);
                            foreach (var ln in _outline) e.Graphics.DrawLine(pen, ln.Item1, ln.Item2);
                        }
                    }
                }
                catch (Exception ex) { Log.Error("Render Export", "canvas", ex); }
            }
            protected override void WndProc(ref Message m)
            { try { base.WndProc(ref m); } catch (Exception e) { Log.Error("Render Export", "canvas", e); } }
            protected override void Dispose(bool disposing)
            { if (disposing && _image != null) { _image.Dispose(); _image = null; } base.Dispose(disposing); }

            // Golden-angle hue steps: neighbours differ visibly, while the island
            // keeps its colour between refreshes (the draw order is deterministic).
            private static Color IslandColour(int id)
            {
                // Each id advances the hue by about 137.5°. For example, id 1 gives hue 137.508
                // with lightness 0.86, giving roughly RGB (127, 219, 154).
                double h = (id * 137.508) % 360.0;
                const double s = 0.42;
                // Even and odd ids also alternate between two lightness levels, so neighbouring
                // ids differ in more than hue alone.
                double l = id % 2 == 0 ? 0.96 : 0.86;
                // The chroma is l·s and the floor is m = l − c, so every channel lies between m
                // and l. At lightness 0.96 that is about 142 to 244, which keeps the fills pale.
                double c = l * s;
                double x = c * (1 - Math.Abs((h / 60) % 2 - 1));
                double m = l - c;
                double r = 0, g = 0, b = 0;
                if (h < 60) { r = c; g = x; }
                else if (h < 120) { r = x; g = c; }
                else if (h < 180) { g = c; b = x; }
                else if (h < 240) { g = x; b = c; }
                else if (h < 300) { r = x; b = c; }
                else { r = c; b = x; }
                // The conversion to int truncates; with every sum in 0…l, each channel stays in
                // 0…255.
                return Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
            }

            private static Color StretchColour(double scale)
            {
                // t is the base-1.5 logarithm of the scale, clamped to ±1. So 1.5 or more is full
                // strength, 1/1.5 or less is full strength the other way, and zero or negative
                // scales count as tiny.
                double t = Math.Max(-1, Math.Min(1, Math.Log(Math.Max(1e-9, scale)) / Math.Log(1.5)));
                t = Math.Abs(t);
                // Scale 1 gives (214, 236, 214), a pale green. At ≥ 1.5 the colour reaches (255,
                // 56, 54), red; at ≤ 1/1.5 it reaches (54, 56, 255), blue.
                int r = (int)(214 + (scale >= 1 ? 41 : -160) * t);
                int g = (int)(236 - 180 * t);
                int b = (int)(214 + (scale >= 1 ? -160 : 41) * t);
                return Color.FromArgb(Math.Max(0, Math.Min(255, r)), Math.Max(0, Math.Min(255, g)), Math.Max(0, Math.Min(255, b)));
            }

            private Bitmap Render(int w, int h)
            {
                // Render draws the map and, as a side effect, rebuilds _hit, Drawn and
                // _expectScale. The current pick is saved first and applied again once _hit is
                // filled.
                var map = new Bitmap(w, h);
                Drawn = 0;
                _hit.Clear();
                _outline = null; _expectScale = 0;
                int pickedAfter = PickedIsland;
                using (var g = Graphics.FromImage(map))
                {
                    g.Clear(Color.White);
                    // With no data or material, the image holds only a placeholder text, and _hit
                    // stays empty, so clicks pick nothing.
                    if (_data == null || _stats == null || _material < 0)
                    {
                        TextRenderer.DrawText(g, "No preview yet", Font, new Rectangle(0, 0, w, h), SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        return map;
                    }
                    // The material's triangles that the chosen set has coordinates for
                    var tris = new List<ValueTuple<RenderBody, int>>();
                    // Bodies without a full coordinate array for the chosen set are skipped.
                    // Triangles with a negative island id are left out; bodies missing from the
                    // island map keep all their triangles.
                    foreach (var body in _data.Bodies)
                    {
                        double[] uv = _trueSize ? body.CornerUV2 : body.CornerUV;
                        if (uv == null || uv.Length < body.Tris.Count * 2) continue;
                        int[] isl;
                        int[] islands = _stats.Island.TryGetValue(body, out isl) ? isl : null;
                        for (int i = 0; i < body.TriangleCount; i++)
                            if (body.TriMaterial[i] == _material && (islands == null || islands[i] >= 0))
                                tris.Add(new ValueTuple<RenderBody, int>(body, i));
                    }
                    if (tris.Count == 0)
                    {
                        TextRenderer.DrawText(g, _trueSize ? "No true-size UVs" : "No UVs", Font, new Rectangle(0, 0, w, h), SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        return map;
                    }
                    // This lookup indexes Materials by the material number, so it relies on each
                    // material's Index matching its list position.
                    var mat = _stats.Materials[_material];
                    // The map's own square, 0…1; a tiling or true-size map spans the whole
                    // unit cells its coordinates reach.
                    double x0 = 0, y0 = 0, x1 = 1, y1 = 1;
                    // A true-size or tiled map is framed by whole unit cells. For example, u from
                    // −0.3 to 2.4 gives x0 = −1 and x1 = 3, four cells wide.
                    if (_trueSize || mat.Tiled)
                    {
                        // The bounds start inverted, so the first corner sets them.
                        x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
                        foreach (var t in tris)
                            for (int c = 0; c < 3; c++)
                            {
                                double u = (_trueSize ? t.Item1.CornerUV2 : t.Item1.CornerUV)[2 * (3 * t.Item2 + c)];
                                double v = (_trueSize ? t.Item1.CornerUV2 : t.Item1.CornerUV)[2 * (3 * t.Item2 + c) + 1];
                                x0 = Math.Min(x0, u); x1 = Math.Max(x1, u);
                                y0 = Math.Min(y0, v); y1 = Math.Max(y1, v);
                            }
                        x0 = Math.Floor(x0); y0 = Math.Floor(y0);
                        // At least one cell is kept, so coordinates that all sit on one whole
                        // number still span a cell.
                        x1 = Math.Max(x0 + 1, Math.Ceiling(x1)); y1 = Math.Max(y0 + 1, Math.Ceiling(y1));
                    }
                    // A 12-pixel margin is kept on each side, and one scale serves both axes, so
                    // UV squares stay square. For example, 460 × 400 pixels and 4 × 1 cells give
                    // min(436/4, 376/1) = 109 pixels per unit.
                    double scale = Math.Min((w - 24) / (x1 - x0), (h - 24) / (y1 - y0));
                    // The map is centred. In the example, ox = (460 − 436)/2 = 12 and oy = (400 −
                    // 109)/2 = 145.5.
                    double ox = (w - scale * (x1 - x0)) / 2, oy = (h - scale * (y1 - y0)) / 2;
                    // A map point on this panel: V up from the foot
                    Func<double, double, PointF> XP = (u, v) => new PointF((float)(ox + (u - x0) * scale),
                        (float)(h - oy - (v - y0) * scale));
                    using (var grid = new Pen(Color.FromArgb(200, 200, 200)))
                    using (var bg = new SolidBrush(Color.FromArgb(248, 248, 248)))
                    {
                        // V grows upward but panel Y grows downward, so (x0, y1) is the top-left
                        // corner and (x1, y0) is the bottom-right.
                        PointF p0 = XP(x0, y1), p1 = XP(x1, y0);
                        g.FillRectangle(bg, p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
                        // Grid lines are drawn only up to 200 cells per axis, which bounds the
                        // number of lines for far-reaching coordinates.
                        if ((_trueSize || mat.Tiled) && x1 - x0 <= 200 && y1 - y0 <= 200)
                        {
                            for (double x = x0; x <= x1 + 1e-9; x++) g.DrawLine(grid, XP(x, y0), XP(x, y1));
                            for (double y = y0; y <= y1 + 1e-9; y++) g.DrawLine(grid, XP(x0, y), XP(x1, y));
                        }
                        g.DrawRectangle(grid, p0.X, p0.Y, p1.X - p0.X, p1.Y - p0.Y);
                    }
                    var k = _stats.Materials[_material];
                    // Packed, untiled maps use the material's own scale. For the others, 0 means
                    // it is still to be computed, which the first stretch-coloured triangle with
                    // UV area does once.
                    double mmPerUv = (_trueSize || k.Tiled) ? 0 : k.MmPerUv;
                    // Above MaxFilled triangles nothing is filled, and only the cuts and the hit
                    // list are built.
                    bool filled = tris.Count <= MaxFilled;
                    // Brushes are cached by island id or by ARGB colour. Only one colouring runs
                    // per render, so the two kinds of key never meet.
                    var cache = new Dictionary<int, SolidBrush>();
                    var pts = new PointF[3];
                    // Each mesh edge of a body is stored with its island, its two map points, and
                    // whether it still counts as a cut.
                    var edges = new Dictionary<ValueTuple<RenderBody, long>, ValueTuple<int, PointF, PointF, bool>>(BodyEdges.Instance);
                    // This list holds the second triangle's copy of an edge whose two sides land
                    // apart in the map.
                    var coincident = new List<ValueTuple<PointF, PointF>>();
                    try
                    {
                        // Fills are drawn without anti-aliasing, so neighbouring triangles meet
                        // without faint background lines between them.
                        g.SmoothingMode = SmoothingMode.None;
                        foreach (var t in tris)
                        {
                            RenderBody body = t.Item1;
                            int tri = t.Item2;
                            double[] uv = _trueSize ? body.CornerUV2 : body.CornerUV;
                            for (int c = 0; c < 3; c++)
                                pts[c] = XP(uv[2 * (3 * tri + c)], uv[2 * (3 * tri + c) + 1]);
                            int[] isl;
                            // A body missing from the island map puts all its triangles in island
                            // 0.
                            int island = _stats.Island.TryGetValue(body, out isl) ? isl[tri] : 0;
                            if (filled)
                            {
                                if (_by == ColourBy.Stretch)
                                {
                                    Vec3 a = body.Points[body.Tris[3 * tri]], b = body.Points[body.Tris[3 * tri + 1]], c = body.Points[body.Tris[3 * tri + 2]];
                                    double area = ((b - a).Cross(c - a)).Length / 2, uva = Math.Abs((uv[6 * tri + 2] - uv[6 * tri]) * (uv[6 * tri + 5] - uv[6 * tri + 1]) - (uv[6 * tri + 4] - uv[6 * tri]) * (uv[6 * tri + 3] - uv[6 * tri + 1])) / 2;
                                    // This runs at most once: a triangle with UV area makes the
                                    // summed UV area positive, so TrueScale returns above 0.
                                    if ((_trueSize || k.Tiled) && mmPerUv <= 0 && uva > 0) mmPerUv = TrueScale(tris, _trueSize);
                                    // Triangles with no UV area, or with no known scale, are
                                    // filled grey.
                                    var col = uva > 0 && mmPerUv > 0 ? StretchColour(Math.Sqrt(area / uva) / mmPerUv) : Color.Gainsboro;
                                    int key = col.ToArgb(); SolidBrush bsh;
                                    if (!cache.TryGetValue(key, out bsh)) cache[key] = bsh = new SolidBrush(col);
                                    g.FillPolygon(bsh, pts);
                                }
                                else
                                {
                                    SolidBrush bsh;
                                    if (!cache.TryGetValue(island, out bsh)) cache[island] = bsh = new SolidBrush(IslandColour(island));
                                    g.FillPolygon(bsh, pts);
                                }
                            }
                            // Each mesh edge once per body: where its two triangles put it at the
                            // same place in the map it lies inside an island and is not drawn;
                            // where they put it apart, the map is cut there and both sides are drawn.
                            for (int e = 0; e < 3; e++)
                            {
                                // A repeated vertex makes a degenerate edge, which is skipped.
                                int a = body.Tris[3 * tri + e], b = body.Tris[3 * tri + (e + 1) % 3];
                                if (a == b) continue;
                                // The smaller vertex index goes in the high 32 bits; the cast to
                                // uint stops a negative-looking low half from spreading its sign
                                // bits.
                                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                                // Both end points are ordered by vertex index, so the two
                                // triangles' copies of an edge can be compared point by point.
                                PointF p = a < b ? pts[e] : pts[(e + 1) % 3], q = a < b ? pts[(e + 1) % 3] : pts[e];
                                var edgeKey = new ValueTuple<RenderBody, long>(body, key);
                                ValueTuple<int, PointF, PointF, bool> old;
                                // The first triangle stores its copy as a cut. A second triangle
                                // within half a pixel, summed over both ends, clears the flag;
                                // otherwise its copy joins the other list and both sides are
                                // drawn.
                                if (!edges.TryGetValue(edgeKey, out old)) edges[edgeKey] = new ValueTuple<int, PointF, PointF, bool>(island, p, q, true);
                                else if (Math.Abs(old.Item2.X - p.X) + Math.Abs(old.Item2.Y - p.Y) + Math.Abs(old.Item3.X - q.X) + Math.Abs(old.Item3.Y - q.Y) < 0.5f)
                                    edges[edgeKey] = new ValueTuple<int, PointF, PointF, bool>(island, old.Item2, old.Item3, false);
                                else coincident.Add(new ValueTuple<PointF, PointF>(p, q));
                            }
                            // the picking / outline cache: one triangle's corners on the map, its area on the part and in the map
                            Vec3 z1 = body.Points[body.Tris[3 * tri]], z2 = body.Points[body.Tris[3 * tri + 1]], z3 = body.Points[body.Tris[3 * tri + 2]];
                            // The UV area is half the absolute cross product of the two corner
                            // differences, the same formula TrueScale sums.
                            double uvArea1 = Math.Abs((uv[6 * tri + 2] - uv[6 * tri]) * (uv[6 * tri + 5] - uv[6 * tri + 1]) - (uv[6 * tri + 4] - uv[6 * tri]) * (uv[6 * tri + 3] - uv[6 * tri + 1])) / 2;
                            // Entries are added in draw order, which the reverse search in ClickAt
                            // depends on.
                            _hit.Add(new ValueTuple<PointF, PointF, PointF, int, float, float>(pts[0], pts[1], pts[2], island, (float)((z2 - z1).Cross(z3 - z1)).Length / 2, (float)uvArea1));
                            Drawn++;
                        }
                        // Smoothing is switched on for the cut lines only, after all fills are
                        // drawn.
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        using (var pen = new Pen(Color.FromArgb(70, 70, 70)))
                        {
                            // The flag is still true only for edges that no second triangle
                            // matched.
                            foreach (var e in edges.Values)
                                // Internal edges (shared by two triangles at the same place)
                                // are left out: only the cuts are drawn.
                                if (e.Item4) g.DrawLine(pen, e.Item2, e.Item3);
                            foreach (var ln in coincident) g.DrawLine(pen, ln.Item1, ln.Item2);
                        }
                    }
                    finally { foreach (var b in cache.Values) b.Dispose(); }
                    // The expected scale is set only after the loop, so the pick applied again
                    // below measures stretch against this render's scale.
                    _expectScale = (_trueSize || k.Tiled) ? TrueScale(tris, _trueSize) : k.MmPerUv;
                    // Pick only reads _hit and invalidates the control; it does not raise Picked.
                    if (pickedAfter >= 0) Pick(pickedAfter);
                    // The note is drawn over the map after the cuts.
                    if (!filled)
                        TextRenderer.DrawText(g, string.Format("{0:N0} triangles: the cuts only", tris.Count), Font,
                            new Point(12, 12), SystemColors.GrayText);
                }
                return map;
            }

            // The millimetres per UV unit for an unbaked (tiling) material, from the
            // part itself: sqrt(surface mm² / UV area) over its triangles. 0 when there
            // is no UV area.
            private static double TrueScale(List<ValueTuple<RenderBody, int>> tris, bool trueSize = true)
            {
                // This is surface area summed over UV area summed. For example, 1000 mm² over 0.1
                // UV² gives √10000 = 100 mm per UV unit.
                double sumS = 0, sumU = 0;
                foreach (var t in tris)
                {
                    RenderBody body = t.Item1;
                    int tri = t.Item2;
                    var a = body.Points[body.Tris[3 * tri]];
                    var b = body.Points[body.Tris[3 * tri + 1]];
                    var c = body.Points[body.Tris[3 * tri + 2]];
                    sumS += ((b - a).Cross(c - a)).Length / 2;
                    double[] u = trueSize ? body.CornerUV2 : body.CornerUV;
                    sumU += Math.Abs((u[6 * tri + 2] - u[6 * tri]) * (u[6 * tri + 5] - u[6 * tri + 1]) - (u[6 * tri + 4] - u[6 * tri]) * (u[6 * tri + 3] - u[6 * tri + 1])) / 2;
                }
                // With no UV area at all, the result is 0, which callers take as no known scale.
                return sumU > 0 ? Math.Sqrt(sumS / sumU) : 0;
            }

            /// <summary>
            /// Bodies compare by reference, so two distinct bodies never share edge keys, even when
            /// their vertex numbers coincide.
            /// </summary>
            private sealed class BodyEdges : IEqualityComparer<ValueTuple<RenderBody, long>>
            {
                public static readonly BodyEdges Instance = new BodyEdges();
                public bool Equals(ValueTuple<RenderBody, long> x, ValueTuple<RenderBody, long> y) { return ReferenceEquals(x.Item1, y.Item1) && x.Item2 == y.Item2; }
                /// <summary>
                /// The body's identity hash is combined with a hash of the packed vertex pair.
                /// </summary>
                public int GetHashCode(ValueTuple<RenderBody, long> k) { return SurfaceLattice.Keys.GetHashCode(k.Item2) ^ RuntimeHelpers.GetHashCode(k.Item1); }
            }
        }
        /// <summary>
        /// These read-only views expose the panel's state to tests and callers in the same
        /// assembly.
        /// </summary>
        internal int MaterialCount { get { return _material.Items.Count; } }
        internal string Status { get { return _status.Text; } }
        internal int DrawnTriangles { get { return _canvas.Drawn; } }
        internal int PickedIsland { get { return _canvas.PickedIsland; } }

        /// <summary>
        /// This finds the island's material, switches to it, and outlines the island, without
        /// raising IslandPicked.
        /// </summary>
        public void SelectIsland(int island)
        {
            // Nothing happens before any data arrives, or when the island id is negative.
            if (_data == null || _stats == null || island < 0) return;
            // The material the island belongs to
            int material = -1;
            foreach (var body in _data.Bodies)
            {
                int[] isl;
                if (!_stats.Island.TryGetValue(body, out isl)) continue;
                // The loop condition stops the search at the first triangle with this id, and
                // later bodies then do not loop at all. The material is taken from that triangle.
                for (int i = 0; i < body.TriangleCount && material < 0; i++)
                    if (isl[i] == island) material = body.TriMaterial[i];
            }
            // The material is matched by its Index. A material not listed, for example one with no
            // triangles, ends the call without a change.
            var m = _stats.Materials.FirstOrDefault(x => x.Index == material);
            if (m == null) return;
            int at = _material.Items.IndexOf(m.Name);
            // Changing the selection runs Redraw through the dropdown handler. That calls Show,
            // which clears any pick, so the pick must come after it.
            if (at >= 0 && _material.SelectedIndex != at) _material.SelectedIndex = at;
            // The info line says what the picked island holds (the colour
            // dropdown stays what the user chose - picking is not a colouring)
            _canvas.Refresh();   // the background rebuilds for the picked island itself
            // Refresh has already painted synchronously, so _hit is built for the new material
            // before Pick searches it.
            _canvas.SelectIsland(island);
            SayStatus();
        }

        /// <summary>
        /// These test hooks go through the same paths as the user. Setting Checked fires
        /// CheckedChanged, and the clicks raise Picked.
        /// </summary>
        internal void SetCheckerForTest(bool on) { _checker.Checked = on; }
        internal bool ClickIslandForTest(int island) { return _canvas.ClickIsland(island); }
        internal void ClickBesideForTest() { _canvas.ClickAt(new Point(1, 1)); }

        /// <summary>
        /// Each assignment fires that dropdown's handler, so this call can redraw up to three
        /// times.
        /// </summary>
        internal void SelectForTest(int material, bool trueSize, ColourBy by)
        { _material.SelectedIndex = material; _set.SelectedIndex = trueSize ? 1 : 0; _colour.SelectedIndex = (int)by; }

        /// <summary>
        /// Exceptions from event handlers are logged and swallowed, so a failure in a listener
        /// never reaches the message loop.
        /// </summary>
        private void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { Log.Error("Render Export", "panel", ex); }
        }

        protected override void WndProc(ref Message m)
        { try { base.WndProc(ref m); } catch (Exception e) { Log.Error("Render Export", "panel", e); } }

        /// <summary>
        /// This hands the current choice to the canvas, which drops its image and its pick, and
        /// then updates the status line.
        /// </summary>
        private void Redraw()
        {
            var m = Selected;
            // With no data or no listed material selected, the canvas falls back to its
            // placeholder text.
            if (_data == null || m == null) { _canvas.Show(null, null, -1, false, ColourBy.Islands); return; }
            bool trueSet = _set.SelectedIndex == 1;
            // Math.Max turns a missing colour choice (-1) into Islands.
            _canvas.Show(_data, _stats, m.Index, trueSet, (ColourBy)Math.Max(0, _colour.SelectedIndex));
            SayStatus();
        }

        private RenderMaterialStats Selected
        {
            get
            {
                var st = _stats; if (st == null) return null;
                // The name is matched only among materials with triangles, the same set that fills
                // the list. When two share a name, the first wins.
                return st.Materials.FirstOrDefault(m => m.Triangles > 0 && m.Name == (_material.SelectedItem as string));
            }
        }

        /// <summary>
        /// The status line reports, in this order of checks, a material without UVs, the picked
        /// island's figures, or the whole material's figures.
        /// </summary>
        private void SayStatus()
        {
            var m = Selected; if (_data == null || m == null) return;
            bool trueSet = _set.SelectedIndex == 1;
            // Areas are divided by 100 to show cm², and seam lengths by 1000 to show metres. For
            // example, 2550 mm² of island area reads 25.5 cm².
            if (m.UvArea <= 0)
                _status.Text = string.Format("{0}: {1:N0} triangles · no UVs (Unwrap UVs is off)", m.Name, m.Triangles);
            else if (_canvas.PickedIsland >= 0)
                // an island's size, in legible units and against the material's own scale
                _status.Text = string.Format("{0} · island picked: {1:N0} triangles, {2:0.##} cm² on the part",
                    m.Name, _canvas.PickedTriangles, _canvas.PickedAreaMm2 / 100)
                    + (_canvas.PickedStretch > 0 ? string.Format(" · size in the map {0:P0} of the material's scale", _canvas.PickedStretch) : "")
                    + " · outlined on the part";
            else
                _status.Text = string.Format("{0}: {1:N0} triangles · {2:N0} island(s) · {3:P0} of the map used · seams {4:0.##} m",
                    m.Name, m.Triangles, m.Islands, m.UvArea, m.SeamMm / 1000)
                    + (m.Stretched > 0.005 ? string.Format(" · {0:P0} stretched", m.Stretched) : "")
                    + (trueSet && !_canvas.HasTrueSize ? " · no true-size set (switched off)" : "");
        }

        /// <summary>
        /// The values equal the colour dropdown's item indices, which Redraw and SelectForTest cast
        /// between directly.
        /// </summary>
        public enum ColourBy
        {
            Islands = 0,
            Stretch = 1,
        }
    }
}
