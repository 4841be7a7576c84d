/*
 * Edits where bodies sit along a picked path and how ramps change them, with a canvas, a list, a
 * property grid and a status line that all work on one shared PatternSettings. Each user action,
 * whether a ramp added from the drop-down, a click or double-click on a curve, a grid edit, a
 * remove or a move, first changes that settings object. Fill then rebuilds the list and Show picks
 * what the grid edits, and Raise re-lays the bodies through RefreshView and fires SettingsChanged.
 * PathCanvas runs PathLayout.Layout on each Recompose and draws every chain on its own row, scaled
 * to the longest chain. It maps mouse positions back to curve item numbers with the same test for
 * clicks, double-clicks and the test helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SKP = SolidWorks.Interop.sldworks.SketchPoint;

namespace AdvancedSurfaceTools
{
    // Where the bodies go along the path, and how a ramp moves them.
    internal sealed class PathPanel : UserControl
    {
        /// <summary>
        /// Assigned once in the constructor to a GuardedPathCanvas, so paint and mouse exceptions
        /// are logged rather than escaping.
        /// </summary>
        public readonly PathCanvas Canvas;
        public event Action SettingsChanged;

        /// <summary>
        /// The same object is handed to Canvas.Settings; the Settings setter keeps the two in step.
        /// </summary>
        PatternSettings _settings;
        readonly ListBox _items;
        readonly ObjectEditor _grid;
        readonly StatusChips _status;
        readonly ToolStripButton _remove, _up, _down;
        /// <summary>
        /// True while the list is cleared, refilled or has its texts rewritten, so
        /// SelectedIndexChanged does not reach ShowSelected halfway through.
        /// </summary>
        bool _filling;
        /// <summary>
        /// The PathEdge last put in the grid; Show uses it to prune that edge once a different
        /// target is chosen.
        /// </summary>
        PathEdge _shownCurve;

        public PatternSettings Settings
        {
            get { return _settings; }
            set
            {
                // The selection is kept by position, not by object: with index 3 selected and only
                // two items in the new settings, ElementAtOrDefault gives null and nothing is
                // selected.
                int keep = _items.SelectedIndex;
                _settings = value;
                Canvas.Settings = value;
                // Cleared so Show does not prune an edge of the old settings against the new
                // settings' list.
                _shownCurve = null;
                Fill(keep >= 0 ? Items().ElementAtOrDefault(keep) : null);
            }
        }

        public PathPanel(PatternSettings settings)
        {
            _settings = settings;
            Size = new Size(440, 640);
            BackColor = SystemColors.Window;

            var bar = PanelChrome.Bar();
            var add = new ToolStripDropDownButton("+ Ramp") { ToolTipText = "Change size, spacing, offsets or rotation along the path" };
            // Each menu entry's click closure captures its own ramp r, so picking an entry adds
            // exactly that instance.
            Action<string, PathRamp> addItem = delegate(string text, PathRamp r)
            {
                add.DropDownItems.Add(text, null, delegate { Add(r); });
            };
            // The entries are rebuilt on every opening, so each pick adds a freshly made PathRamp
            // and never one already in the list.
            add.DropDownOpening += delegate
            {
                add.DropDownItems.Clear();
                addItem("Size: 100 → 50 %", new PathRamp { Name = "Size", Target = PathRampTarget.Size, From = 100, To = 50 });
                addItem("Size: small at the ends, large in the middle", new PathRamp
                    { Name = "Size middle", Target = PathRampTarget.Size, Shape = PathRampShape.Middle, From = 50, To = 100 });
                addItem("Spacing: 100 → 200 %", new PathRamp { Name = "Spacing", Target = PathRampTarget.Spacing, From = 100, To = 200 });
                addItem("Normal offset: 0 → 1 mm", new PathRamp { Name = "Offset", Target = PathRampTarget.NormalOffset, From = 0, To = 1 });
                addItem("Inward offset: 0 → 2 mm", new PathRamp { Name = "Inward", Target = PathRampTarget.InwardOffset, From = 0, To = 2 });
                addItem("Rotation: 0 → 90°", new PathRamp { Name = "Rotation", Target = PathRampTarget.Rotation, From = 0, To = 90, Easing = BlendEasing.Linear });
                // 6.2832 is 2π, so the sine makes three full periods per unit of t and the size
                // swings between 60 and 140 %.
                addItem("Formula (size %)…", new PathRamp
                    { Name = "Formula", Target = PathRampTarget.Size, Shape = PathRampShape.Formula, Formula = "100 + 40 * sin(t * 6.2832 * 3)" });
            };
            ToolStripButton fit = new ToolStripButton("Fit view") { ToolTipText = "Redraw the chains to the panel's width" };
            _remove = new ToolStripButton("✕ Remove") { Enabled = false, ToolTipText = "Remove the selected ramp / the selected curve's own settings" };
            _remove.Click += delegate { RemoveSelected(); };
            _up = new ToolStripButton("▲") { Enabled = false, ToolTipText = "Move up (ramps of one target combine in order)" };
            _down = new ToolStripButton("▼") { Enabled = false, ToolTipText = "Move down" };
            _up.Click += delegate { MoveSelected(-1); };
            _down.Click += delegate { MoveSelected(1); };
            // A placeholder so the drop-down opens; its items are built as it opens.
            add.DropDownItems.Add("(…)");
            PanelChrome.With(add, PanelGlyph.Modifier, bar);
            PanelChrome.With(fit, PanelGlyph.FitView, bar);
            PanelChrome.IconOnly(_remove, PanelGlyph.Remove, bar);
            PanelChrome.IconOnly(_up, PanelGlyph.Up, bar);
            PanelChrome.IconOnly(_down, PanelGlyph.Down, bar);
            bar.Items.AddRange(new ToolStripItem[] { add, new ToolStripSeparator(), _remove, _up, _down, new ToolStripSeparator(), fit });

            // A wrong call into SolidWorks or the drawing throws out of the message loop
            // and closes the whole program; one bad chain ignored is better than that.
            Canvas = new GuardedPathCanvas
            {
                Dock = DockStyle.Fill,
                Settings = settings
            };
            // Invalidating is enough, because Scale is recomputed from Width on every paint.
            fit.Click += delegate { Canvas.Invalidate(); };
            Canvas.CurveClicked += delegate(int item) { SelectCurve(item); };
            // The curve's settings are fetched with the flag set to true, then Skip is flipped.
            // Prune drops them if that left them default and they are not in the grid, and the
            // list selects them only if they still have a row.
            Canvas.SkipToggled += delegate(int item)
            {
                // On/off, undone by a second double-click.
                PathEdge own = _settings.PathEdgeOf(item, true);
                own.Skip = !own.Skip;
                Prune(own);
                Fill(own.IsDefault ? null : own);
                Raise();
            };

            _items = new ListBox
            {
                Dock = DockStyle.Bottom,
                Height = 76,
                IntegralHeight = false
            };
            // A curve is itself a target in the list, written apart, so its own settings
            // are a row: click it on the surface and it is a row here.
            PanelChrome.IconList(_items, o => o is PathEdge ? PanelGlyph.SourceEdge : PanelGlyph.SourceCurve);
            // Only real user selection changes reach the grid; Fill and RefreshTexts set _filling
            // around their own changes.
            _items.SelectedIndexChanged += delegate { if (!_filling) ShowSelected(); };

            _grid = new ObjectEditor(EditorScope.Pattern)
            {
                Dock = DockStyle.Bottom,
                Height = 220,
                Visible = false
            };
            // The condition is true when the list is out of date: the edge has a row but became
            // default, or has no row but now holds settings.
            _grid.ValueChanged += delegate
            {
                PathEdge own = _grid.Target as PathEdge;
                // A changed name or shape puts a curve in or takes it out of the list;
                // the list is redrawn, so the row that holds it is chosen again.
                if (own != null && _items.Items.Contains(own) == own.IsDefault)
                {
                    // keep holds the edge across Fill; once it is default it has no row, Fill
                    // selects nothing, and Show puts it back into the grid so editing can go on.
                    PathEdge keep = own;
                    Fill(own.IsDefault ? null : own);
                    if (keep.IsDefault) Show(keep);
                }
                // Rows show the objects' texts, so a renamed ramp or curve needs its row text
                // rewritten.
                RefreshTexts();
                Raise();
            };

            _status = new StatusChips();
            var head = new PanelHeader(0, "Pattern Mapper", "pattern-bodies",
                "Click a curve: its own settings" + Environment.NewLine + "Double-click a curve: skip it / bring it back") { Mode = "Path" };

            // WinForms docks from the last added control inward, so the header and toolbar take
            // the top edge. The bottom-docked controls stack up from below, and the canvas, added
            // first, fills what is left.
            Controls.Add(Canvas);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
            Controls.Add(_items);
            Controls.Add(_grid);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
            Controls.Add(_status);
            Controls.Add(bar);
            Controls.Add(head);
            // Starts with nothing selected, which hides the grid and disables remove, up and down.
            Fill(null);
        }

        /// <summary>
        /// A curve with settings is selected as its row. A default one has no row, so it is shown
        /// straight in the grid, ready to receive its first change.
        /// </summary>
        internal void SelectCurve(int item)
        {
            PathEdge own = _settings.PathEdgeOf(item, true);
            Fill(own.IsDefault ? null : own);
            if (own.IsDefault) Show(own);
        }

        // The chains, and for every picked item whether it is an edge or a sketch curve.
        public void SetPath(PathBodies.Analysis a)
        {
            // One char per picked item, indexed like the item numbers the pieces carry: 'e' for an
            // edge, 's' for a sketch curve, '?' for a missing item.
            Canvas.SetPath(a != null ? a.Chains : null,
                a != null ? a.Items.Select(i => i == null ? '?' : i.Edge != null ? 'e' : 's').ToList() : null,
                a != null ? a.Error : null);
            RefreshView();
        }

        /// <summary>
        /// The order matters: Recompose sets Canvas.Error and Canvas.Stats, which the status line
        /// reads right after.
        /// </summary>
        public void RefreshView()
        {
            _grid.RefreshValues();
            RefreshTexts();
            Canvas.Recompose();

            _status.ForeColor = Canvas.Error != null ? Color.Firebrick : SystemColors.GrayText;
            _status.Text = Canvas.Error != null ? "⚠ " + Canvas.Error : (Canvas.Stats ?? "");
        }

        /// <summary>
        /// Runs after every change to the settings, so the canvas and any listener see the new
        /// layout.
        /// </summary>
        void Raise()
        {
            RefreshView();
            if (SettingsChanged != null) SettingsChanged();
        }

        // The ramps in the order they combine, then the curves that were picked out.
        IEnumerable<object> Items()
        {
            // Ramps keep their stored order, which is the order they combine in. Curves follow,
            // sorted by item, and only those not default. Fill and the Settings setter's index
            // both rely on this order.
            return _settings.PathRamps.Cast<object>()
                .Concat(_settings.PathEdges.Where(e => !e.IsDefault).OrderBy(e => e.Item));
        }

        void Fill(object select)
        {
            _filling = true;
            try
            {
                _items.BeginUpdate();
                _items.Items.Clear();
                foreach (object o in Items()) _items.Items.Add(o);
                _items.EndUpdate();
                // IndexOf gives -1 when select is not in the list, for example a default curve,
                // which clears the selection.
                _items.SelectedIndex = select == null ? -1 : _items.Items.IndexOf(select);
            }
            finally
            {
                _filling = false;
            }
            // Called once, outside the flag, so the grid follows the final selection.
            ShowSelected();
        }

        void Show(object target)
        {
            // The curve settings with nothing left in them go again when another one is
            // chosen; a default in progress is left alone until there is a change to keep.
            PathEdge old = _shownCurve;
            _shownCurve = target as PathEdge;
            _grid.Target = target;
            // Pruning happens only when the target really changes, so an edge just reset to
            // default survives while it is still being edited.
            if (old != null && !ReferenceEquals(old, target))
                Prune(old);
            _grid.Visible = target != null;
            // Only the ramp's range is marked on the chain; the curve's own settings have
            // nothing to draw.
            Canvas.Selected = target as PathRamp;
            // -1 means no curve is highlighted on the canvas.
            Canvas.SelectedCurve = (target as PathEdge) == null ? -1 : ((PathEdge)target).Item;
            _remove.Enabled = target != null;
            // Only ramps can be moved; curve rows are always sorted by item number.
            _up.Enabled = _down.Enabled = target is PathRamp;
        }

        // A set of curve settings that has been put back to nothing is not stored.
        void Prune(PathEdge e)
        {
            // The grid's current target is never removed, even when default, so the edge being
            // edited is not lost under it.
            if (e != null && e.IsDefault && !ReferenceEquals(e, _grid.Target)) _settings.PathEdges.Remove(e);
        }

        void RefreshTexts()
        {
            // Naming a curve changes its texts but keeps its place, so it is not re-sorted
            _filling = true;
            try
            {
                // Assigning each item to itself makes the ListBox re-read its text without
                // changing order or selection; the flag swallows the selection events this raises.
                for (int i = 0; i < _items.Items.Count; i++) _items.Items[i] = _items.Items[i];
            }
            finally
            {
                _filling = false;
            }
        }

        void ShowSelected()
        {
            Show(_items.SelectedItem);
        }

        internal void Add(PathRamp r)
        {
            _settings.PathRamps.Add(r);
            Fill(r);
            Raise();
        }

        void RemoveSelected()
        {
            // The grid's target is used rather than the list selection, so a default curve shown
            // without a row can be removed too.
            object o = _grid.Target;
            PathRamp r = o as PathRamp;
            if (r != null) _settings.PathRamps.Remove(r);
            else {
                PathEdge e = o as PathEdge;
                if (e == null) return;
                _settings.PathEdges.Remove(e);
            }
            // The removed edge must not be pruned again by the next Show.
            _shownCurve = null;
            Fill(null);
            Raise();
        }

        void MoveSelected(int by)
        {
            PathRamp r = _items.SelectedItem as PathRamp;
            if (r == null) return;
            // Moves stop at the ends: index 0 with by = -1 gives j = -1 and nothing happens.
            int i = _settings.PathRamps.IndexOf(r), j = i + by;
            if (j < 0 || j >= _settings.PathRamps.Count) return;
            _settings.PathRamps.RemoveAt(i);
            _settings.PathRamps.Insert(j, r);
            Fill(r);
            Raise();
        }

        // Exceptions are logged; a wrong call into SolidWorks or the drawing would
        // otherwise throw out of the message loop and close the whole program.
        sealed class GuardedPathCanvas : PathCanvas
        {
            /// <summary>
            /// Every message, painting and mouse handling included, goes through this catch.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                try { base.WndProc(ref m); }
                catch (Exception ex) { Log.Error("Pattern Mapper", "path canvas", ex); }
            }
        }
    }

    // The chains drawn as they sit: every chain on its own row, the corners marked, the
    // segments numbered, the bodies placed on them, and the selected ramp's curve under it.
    internal class PathCanvas : Control
    {
        public PatternSettings Settings { get; set; }

        /// <summary>
        /// Setting it redraws, so the selected ramp's plot appears or goes at once.
        /// </summary>
        public PathRamp Selected
        {
            get { return _selected; }
            set { _selected = value; Invalidate(); }
        }

        public string Error { get; private set; }
        public string Stats { get; private set; }

        /// <summary>
        /// Both events carry the picked item number of the curve under the mouse.
        /// </summary>
        public event Action<int> SkipToggled;
        public event Action<int> CurveClicked;

        public int SelectedCurve
        {
            get { return _selectedCurve; }
            set { _selectedCurve = value; Invalidate(); }
        }
        int _selectedCurve = -1;

        /// <summary>
        /// _kinds is indexed by item number. _pathError keeps the analysis error apart, so each
        /// Recompose can start Error over from it.
        /// </summary>
        List<PathChain> _chains = new List<PathChain>();
        List<char> _kinds = new List<char>();
        List<PathPoint> _points = new List<PathPoint>();
        PathRamp _selected;
        string _pathError;

        public PathCanvas()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        public void SetPath(List<PathChain> chains, List<char> kinds, string error)
        {
            // Nulls become empty lists, so Scale, painting and hit tests never see null.
            _chains = chains ?? new List<PathChain>();
            _kinds = kinds ?? new List<char>();
            _pathError = error;
            Recompose();
        }

        /// <summary>
        /// Error starts as the path error. Layout runs only with settings, no error and at least
        /// one chain. After Stats is built, a ramp's status or a thrown message can still set
        /// Error. With no chains, or no settings, a pick hint is set instead.
        /// </summary>
        public void Recompose()
        {
            Error = _pathError;
            Stats = null;
            _points = new List<PathPoint>();
            if (Settings != null && Error == null && _chains.Count > 0)
            {
                try
                {
                    string note;
                    _points = PathLayout.Layout(_chains, Settings.PathParameters(), out note);
                    // the first enabled ramp that reports a problem
                    PathRamp bad = Settings.PathRamps.FirstOrDefault(
                        r => r.Enabled && r.Status != null);
                    int closed = _chains.Count(c => c.Closed);
                    // 12 bodies on 2 chains, one closed, 100 mm in all gives "12 bodies on 2
                    // chains (1 closed), 100 mm · click …".
                    Stats = string.Format("{0} bodies on {1} chain{2}{3}, ",
                          _points.Count, _chains.Count, _chains.Count == 1 ? "" : "s",
                          closed > 0 ? string.Format(" ({0} closed)", closed) : "")
                        + string.Format("{0:0.#} mm · click a curve for its own settings, double-click to skip it",
                              _chains.Sum(c => c.Length)) + (note != null ? " · " + note : "");

                    // Stats stays set, but RefreshView shows Error in preference to it.
                    if (bad != null) Error = "'" + bad.Name + "': " + bad.Status;
                }
                catch (Exception ex) { Error = ex.Message; }
            }
            else if (Error == null)
                Error = "Pick the edges or sketch curves (the Path box on the page).";
            Invalidate();
        }

        double Scale
        {
            // Pixels per millimetre, so the longest chain spans the width less both margins, at
            // least 50 px. Width 440 and a longest chain of 100 mm give (440 - 32) / 100 = 4.08.
            // The 1e-6 guards a zero length.
            get { return (_chains.Count == 0 ? 1 : Math.Max(50, Width - 2 * Margin0) / Math.Max(1e-6, _chains.Max(c => c.Length))); }
        }

        float X(double s)
        {
            return (float)(Margin0 + s * Scale);
        }

        /// <summary>
        /// Chain c's title sits at RowY - 20, its line at RowY + 22, labels at + 26, and the ramp
        /// plot from + 44 to + 84, all inside the 96 px row.
        /// </summary>
        const int Margin0 = 16, RowHeight = 96;
        float RowY(int chain)
        {
            return 36 + chain * RowHeight;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            // With nothing to draw, only the message is shown, wrapped in the panel.
            if (_chains.Count == 0 || Settings == null)
            {
                using (SolidBrush dim = new SolidBrush(Color.Gray))
                    g.DrawString(Error ?? "", Font, dim,
                        new RectangleF(8, 8, Width - Margin0, Height - Margin0));
                return;
            }
            // Kept once for the body radii below.
            double scale = Scale;

            using (SolidBrush text = new SolidBrush(Color.FromArgb(90, 90, 90)))
            using (Pen main = new Pen(Color.FromArgb(40, 90, 200), 3))
            using (Pen alt = new Pen(Color.FromArgb(20, 150, 150), 3))
            using (Pen skip = new Pen(Color.FromArgb(190, 190, 190), 3) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            using (Pen pick = new Pen(Color.FromArgb(120, 255, 150, 0), 9))
            using (SolidBrush pickText = new SolidBrush(Color.FromArgb(200, 120, 0)))
            using (Pen joint = new Pen(Color.FromArgb(120, 120, 120), 1))
            using (Pen corner = new Pen(Color.Firebrick, 2))
            using (Pen pointLine = new Pen(Color.FromArgb(200, 120, 0), 1.5f))
            using (SolidBrush pointFill = new SolidBrush(Color.FromArgb(70, 255, 170, 40)))
            using (Pen curve = new Pen(Color.FromArgb(220, 90, 20), 1.5f))
            {
                for (int c = 0; c < _chains.Count; c++)
                {
                    PathChain ch = _chains[c];
                    float y = RowY(c);
                    g.DrawString(string.Format("Chain {0}{1} · {2:0.#} mm · {3} corner(s)",
                        c + 1, ch.Closed ? " · closed" : "", ch.Length, ch.Corners.Count), Font, text, Margin0, y - 20);

                    // Every piece carries its curve and whether it runs reversed; pieces
                    // alternate blue and teal, skipped curves are dashed grey.
                    for (int k = 0; k < ch.Pieces.Count; k++)
                    {
                        // ci is the picked item number of the curve this piece comes from; own is
                        // null-checked below.
                        int ci = ch.Pieces[k].Item1.Item;
                        PathEdge own = Settings.PathEdgeOf(ci, false);
                        bool skipCurve = own != null && own.Skip;
                        // PieceStart[k] and PieceStart[k + 1] bound piece k along the chain, in
                        // millimetres.
                        float x0 = X(ch.PieceStart[k]), x1 = X(ch.PieceStart[k + 1]);
                        // The wide translucent highlight is drawn first, so the curve's own line
                        // lies on top of it.
                        if (ci == _selectedCurve) g.DrawLine(pick, x0, y + 22, x1, y + 22);
                        g.DrawLine(skipCurve ? skip : (k % 2 == 0 ? main : alt), x0, y + 22, x1, y + 22);
                        // Any kind other than 's', the fallback included, is labelled as an edge.
                        int kind = ci < _kinds.Count ? _kinds[ci] : 63;
                        // A reversed sketch curve with item number 2 and its own settings reads
                        // "s3↶ *"; the number shown is one-based.
                        string label = (kind == 's' ? "s" : "e")
                            + (ci + 1)
                            + (ch.Pieces[k].Item2 ? "↶" : "")
                            + (own != null && !own.IsDefault && !skipCurve ? " *" : "");
                        SizeF size = g.MeasureString(label, Font);
                        // The label is dropped when the piece is too short to hold it.
                        if (x1 - x0 > size.Width + 2)
                            g.DrawString(label, Font, own != null && !own.IsDefault && !skipCurve ? pickText : text, (x0 + x1 - size.Width) / 2, y + 26);
                    }
                    foreach (double j in ch.Joints)
                        g.DrawLine(joint, X(j), y + 14, X(j), y + 30);
                    foreach (double co in ch.Corners)
                        g.DrawLine(corner, X(co), y + 10, X(co), y + 34);
                    // A closed chain is marked where its end meets its start.
                    if (ch.Closed) g.DrawLine(joint, X(ch.Length), y + 14, X(ch.Length), y + 30);

                    foreach (PathPoint p in _points.Where(q => q.Chain == c))
                    {
                        // Points alone get a fixed 2.5 px dot. Otherwise half the body length
                        // times p.Scale times Scale, clamped to 2.5–18 px: 4 mm, 1 and 4.08 px/mm
                        // give 8.16 px.
                        float rr = Settings.PathMakesPoints ? 2.5f
                            : (float)Math.Max(2.5, Math.Min(18, Settings.BodyLengthAlong() * p.Scale / 2 * scale));
                        float x = X(p.S);
                        g.FillEllipse(pointFill, x - rr, y + 22 - rr, 2 * rr, 2 * rr);
                        g.DrawEllipse(pointLine, x - rr, y + 22 - rr, 2 * rr, 2 * rr);
                    }

                    if (_selected != null)
                    {
                        // Only the selected ramp is put in the parameters, so the plot shows it
                        // alone, not combined with others on the same target.
                        PathParams one = new PathParams { Ramps = new List<PathRamp> { _selected } };
                        // About one sample every 3 px, at least 2: a chain drawn 300 px wide gives
                        // 100 intervals and 101 values.
                        int samples = Math.Max(2, (int)(X(ch.Length) - X(0)) / 3);
                        List<double> values = Enumerable.Range(0, samples + 1)
                            .Select(i => PathLayout.Combined(one, _selected.Target, ch, ch.Length * i / samples)).ToList();
                        double lo = values.Min(), hi = values.Max();
                        // A flat curve is widened to ±1 around its value, so the division below is
                        // safe and the line sits mid-band.
                        if (hi - lo < 1e-9) { hi = lo + 1; lo -= 1; }
                        float top = y + 44, h = 40;
                        // lo maps to the band's bottom (top + h) and hi to its top.
                        PointF[] pts = values.Select((v, i) => new PointF(X(ch.Length * i / samples), top + h - (float)((v - lo) / (hi - lo) * h))).ToArray();
                        g.DrawLines(curve, pts);
                        string unit = _selected.Target == PathRampTarget.Size || _selected.Target == PathRampTarget.Spacing ? "%"
                            : _selected.Target == PathRampTarget.Rotation ? "°" : " mm";
                        g.DrawString(string.Format("{0} {1:0.##} … {2:0.##}{3}", _selected.Target, values.Min(), values.Max(), unit), Font, text, Margin0, top + h - 2);
                    }
                }
            }

            // Drawn last, along the bottom, over the chains.
            if (Error != null)
            {
                using (SolidBrush errText = new SolidBrush(Color.Firebrick))
                    g.DrawString(Error, Font, errText, new RectangleF(8, Height - 40, Width - Margin0, 36));
            }
        }

        // Tests use the same routine as the canvas itself, without a WndProc.
        internal bool ClickCurve(int chain, int piece)
        {
            // Only the upper bounds are checked; callers pass indexes of zero or more.
            if (chain >= _chains.Count || piece >= _chains[chain].Pieces.Count) return false;
            PathChain ch = _chains[chain];
            // The click lands halfway along the piece, on the row's line, so it goes through the
            // same CurveAt test as a real click.
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)((X(ch.PieceStart[piece]) + X(ch.PieceStart[piece + 1])) / 2), (int)(RowY(chain) + 22), 0);
            OnMouseClick(e);
            return true;
        }

        internal int PointCount { get { return _points.Count; } }

        // The curve under a point on its row, the same test the clicks use.
        int CurveAt(Point pt)
        {
            // A point counts within 10 px above or below a row's line. Where two pieces meet, the
            // earlier piece wins, and -1 means no curve.
            for (int c = 0; c < _chains.Count; c++)
            {
                float y = RowY(c) + 22;
                if (Math.Abs(pt.Y - y) > 10) continue;
                PathChain ch = _chains[c];
                for (int k = 0; k < ch.Pieces.Count; k++)
                    if (pt.X >= X(ch.PieceStart[k]) && pt.X <= X(ch.PieceStart[k + 1]))
                        return ch.Pieces[k].Item1.Item;
            }
            return -1;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Only left clicks on a curve raise CurveClicked; anything else is left to the base
            // handling.
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            int item = CurveAt(e.Location);
            if (item >= 0 && CurveClicked != null) CurveClicked(item);
        }

        // A double-click only counts against a curve.
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // A double-click also raises single clicks, so the curve is selected before its skip
            // is toggled.
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left) return;
            int item = CurveAt(e.Location);
            if (item >= 0 && SkipToggled != null) SkipToggled(item);
        }

        // Tests too.
        internal bool DoubleClickCurve(int chain, int piece)
        {
            // Same synthetic position as ClickCurve, with a click count of 2.
            if (chain >= _chains.Count || piece >= _chains[chain].Pieces.Count) return false;
            PathChain ch = _chains[chain];
            var e = new MouseEventArgs(MouseButtons.Left, 2, (int)((X(ch.PieceStart[piece]) + X(ch.PieceStart[piece + 1])) / 2), (int)(RowY(chain) + 22), 0);
            OnMouseDoubleClick(e);
            return true;
        }
    }
}
