/*
 * Builds the Geometric Surface page: toolbars for presets, settings files, pattern fitting and
 * crease adders, a canvas, a list of rows for the settings' items, and an editor grid for the
 * selected row. Every edit goes through the one shared GeoSettings object, and Raise then repaints
 * the canvas and fires SettingsChanged so the host re-renders. The row list is always rebuilt from
 * Items() by Fill, which restores the selection and opens the editor through ShowSelected;
 * _filling keeps the list's selection event from re-entering during the rebuild. Toolbar
 * visibility follows the fixed kind and whether the mapping is on the model, and ShowForMapping
 * recomputes it whenever the settings change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>The Geometric Surface page: a canvas, the settings grid, and Presets.</summary>
    internal sealed class GeoPanel : UserControl
    {
        /// <summary>
        /// The canvas is a GuardedGeoCanvas, so exceptions raised while it handles window messages
        /// are logged rather than closing the page.
        /// </summary>
        public readonly GeoCanvas Canvas;
        /// <summary>
        /// One row per entry of Items(); each row wraps its object in an Item, and Unwrap gets the
        /// object back.
        /// </summary>
        private readonly ItemList _items;
        /// <summary>
        /// Edits whatever the selected row stands for; for a follow edge it edits a FollowEdgeView
        /// instead, so the shared follow settings are reachable too.
        /// </summary>
        private readonly ObjectEditor _grid;
        private readonly LowerPart _lower;      // the lower 'edit the selected thing' part
        private readonly StatusChips _status;
        private readonly PanelHeader _header;
        /// <summary>
        /// Replaced as a whole through the Settings setter, which then re-points the canvas and
        /// rebuilds the rows.
        /// </summary>
        private GeoSettings _settings;
        /// <summary>
        /// Read once in the constructor: assigning new Settings later does not change which buttons
        /// the kind allows.
        /// </summary>
        private readonly GeoKind _kind;
        /// <summary>True while the list is refilled — selection events then should not re-fill it again.</summary>
        private bool _filling;

        // hidden while the lattice is mapped on the model
        private ToolStripItem _fit, _follow, _paint, _addMod;

        // the rows that edit the live settings
        private GeoEdgesView _edges;
        /// <summary>
        /// Cached so repeated Items() calls return the same instance, which IndexOf needs in order
        /// to find and reselect the wave row.
        /// </summary>
        private GeoWaveView _wave;
        /// <summary>
        /// Cached for the last follow edge shown, so reselecting that edge keeps the same view
        /// object in the editor.
        /// </summary>
        private FollowEdgeView _followView;

        // the footer key hints and the width slider — built in the constructor, read outside it too
        internal KeyHints Hints { get; private set; }
        internal SizeBar SizeBar { get; private set; }

        /// <summary>Rebuilds the '+ Modifier' menu and the wave item's visibility.</summary>
        private Action _modRefresh;

        /// <summary>Settings were edited in the old UI — re-render.</summary>
        public event Action SettingsChanged;

        /// <summary>Settings were opened from the File menu: the host applies them.</summary>
        public event Action<string> SettingsOpened;

        /// <summary>'Generate sketch' was pressed: write every shown crease into a real sketch
        /// and bind it (the host owns that — it drives the feature tree).</summary>
        public event Action GenerateSketchRequested;

        /// <summary>
        /// Builds both toolbars, the canvas, the row list and the editor, then docks them and fills
        /// the list with nothing selected. The kind comes from the settings passed in and decides
        /// which buttons exist for the life of the page.
        /// </summary>
        public GeoPanel(GeoSettings settings)
        {
            _settings = settings;
            _kind = settings.Kind;
            Size = new Size(440, 640);
            BackColor = SystemColors.Window;

            var bar = PanelChrome.Bar();
            var presets = new ToolStripDropDownButton("Presets")
            { ToolTipText = "Lattice and tile looks (placement, mapping and modifiers stay — the geodesic spheres set Mapping = On model; undo reverts)" };
            // Each built-in preset becomes a menu item that applies the preset to the live
            // settings, repaints, notifies the host and names the preset in the status chips.
            foreach (var (name, preset) in Presets)
                presets.DropDownItems.Add(name, null, (_, __) =>
                {
                    _settings.ApplyPreset(preset);
                    Raise(); SetStatus("Preset: " + name);
                });
            // The number of built-in items, recorded before any settings-file items are added;
            // everything past this index is treated as file items.
            var builtIn = presets.DropDownItems.Count;
            // reloading the build-time folder must not pile up the file items
            presets.DropDownOpening += (_, __) =>
            {
                // Drops the file items added the last time the menu opened, so that rescanning the
                // folder on each opening does not add them twice.
                while (presets.DropDownItems.Count > builtIn)
                    presets.DropDownItems.RemoveAt(builtIn);
                // Saved settings files are applied like a preset onto the live settings, unlike
                // the File menu's Open, which hands the XML to the host.
                SettingsFiles.AddOwn(presets, SettingsFiles.Geo, () => _settings.ToXml(),
                    (xml, name) => { _settings.ApplyPreset(GeoSettings.FromXml(xml)); Raise(); }, SetStatus);
            };
            // 'File': open/save the settings + the paint map — the other pages' shape
            var file = SettingsFiles.FileMenu(SettingsFiles.Geo, () => _settings.ToXml(),
                xml => SettingsOpened?.Invoke(xml), SetStatus);
            var fit = new ToolStripSplitButton("Fit pattern")
            { ToolTipText = "Fit the lattice into the outline: cell size (±15 %), stretch and offset so the border cuts only whole cells or halves. Undo reverts it." };
            var rotate = new ToolStripMenuItem("Allow rotation") { CheckOnClick = true, ToolTipText = "The fit may also turn the lattice" };
            fit.DropDownItems.Add(rotate);
            // Clicking the main part of the split button runs the fit; the Allow rotation check in
            // its drop-down only chooses whether the lattice may also turn.
            fit.ButtonClick += (_, __) => FitPattern(rotate.Checked);
            FitButtonForTest = fit;                      // the button that fits (menu included)
            var fitView = new ToolStripButton("Fit view") { ToolTipText = "Zoom the canvas to the faces" };
            // Presets exist only for tiles. Fit is hidden for creases, and ShowForMapping later
            // also hides it while the mapping is on the model.
            presets.Visible = _kind == GeoKind.Tiles;   // Creases settings are inert below
            fit.Visible = _kind != GeoKind.Creases;

            var paint = new ToolStripMenuItem("Export paint map…")
            { ToolTipText = "Export a paint map over the faces (with the cells / creases as a guide layer): paint bright where a modifier should act, then + Modifier → Image… places it exactly" };
            paint.Click += delegate
            {
                // Exports the canvas outline with the current mapping mode, and uses
                // PaintOverlay's strokes as the guide layer.
                ModifierUi.ExportPaintMap(Canvas.Outline, _settings.Mode, PaintOverlay(), SetStatus);
            };
            PanelChrome.With(presets, PanelGlyph.Presets, bar);
            PanelChrome.With(file, PanelGlyph.File, bar);
            PanelChrome.With(fit, PanelGlyph.Fit, bar);
            PanelChrome.With(fitView, PanelGlyph.FitView, bar);
            fitView.ToolTipText = "Zoom the canvas to the faces (double-click in the canvas does the same)";
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(paint);

            // Top bar order: presets, file, a separator, fit, fit view; the crease items are
            // appended to this same bar further down.
            bar.Items.AddRange(new ToolStripItem[] { presets, file, new ToolStripSeparator(), fit, fitView });

            // the second bar: adding modifiers and following edges
            var add = PanelChrome.Bar();
            var modBtn = new ToolStripDropDownButton("+ Modifier")
            { ToolTipText = "Change the relief locally (height, top size, apex, visibility — what acts in this mode) or add a smooth layer everywhere (waves, noise, a ramp, an image)" };
            // Fills the menu through the shared ModifierMenu and inserts the wave item; this also
            // sets _modRefresh.
            AddModifierItems(modBtn);
            ModifierMenuForTest = modBtn;               // the menu that adds modifiers (tests drive it)
            var follow = new ToolStripButton("Follow edges")
            { ToolTipText = "Bend the lattice along chosen sides of the outline: adds an item following the next side; with it selected, click sides in the canvas to add or remove them. Follow reach and Snap to whole rows are in the page's Layout group.", Visible = _kind == GeoKind.Tiles };
            // Adds a follow-edge item for the next side, or only reports a hint when FollowEdgesUi
            // returns no item.
            follow.Click += delegate { AddFollowEdge(); };
            FollowButtonForTest = follow;               // button that follows edges (tests read .Checked)
            PanelChrome.With(modBtn, PanelGlyph.Modifier, add);
            PanelChrome.With(follow, PanelGlyph.Follow, add);
            add.Items.AddRange(new ToolStripItem[] { modBtn, follow });
            // Kept in fields so ShowForMapping can hide and show them whenever the mapping
            // changes.
            _fit = fit; _follow = follow; _paint = paint; _addMod = modBtn;   // hidden on a model mapping

            var creaseBtn = new ToolStripDropDownButton("+ Creases")
            { ToolTipText = "Creases made from parameters (lines, waves, edge rows, rings, rays, spirals, contours of a formula), with the sketch's or alone" };
            // Each crease item creates a CreaseSource, numbers its name and adds it through Add,
            // which also selects it.
            AddCreaseItems(creaseBtn);
            var generate = new ToolStripButton("Generate sketch")
            { ToolTipText = "Writes every crease shown (the sketch's and the generated ones) into a new sketch on the Front plane and uses that sketch instead (the generated creases are taken out): edit it by hand afterwards. The page closes and opens again." };
            generate.Click += delegate { GenerateSketchRequested?.Invoke(); };
            // The crease menu, Generate sketch and the separator before them are only shown for
            // the Creases kind.
            creaseBtn.Visible = generate.Visible = _kind == GeoKind.Creases;
            // creases belong with the layout on the top bar
            PanelChrome.With(creaseBtn, PanelGlyph.Creases, bar);
            PanelChrome.With(generate, PanelGlyph.Sketch, bar);
            bar.Items.AddRange(new ToolStripItem[]
            { new ToolStripSeparator { Visible = _kind == GeoKind.Creases }, creaseBtn, generate });

            Canvas = new GuardedGeoCanvas { Dock = DockStyle.Fill, Settings = settings };
            fitView.Click += delegate { Canvas.FitView(); };
            // A click on an item in the canvas selects its row; a click on nothing, or on an
            // object that has no row, clears the selection.
            Canvas.SelectionRequested += o => Pick(o);
            // Each new layout from the canvas updates the cell and facet estimate in the status
            // chips.
            Canvas.LayoutChanged += ShowEstimate;

            _items = new ItemList { Dock = DockStyle.Bottom, Height = 128 };
            WireRows();
            // Ignored while Fill or RefreshTexts rewrite the rows, since those call ShowSelected
            // themselves or do not change the selection.
            _items.SelectedIndexChanged += delegate { if (!_filling) ShowSelected(); };

            // Values that are not GeoTarget are always offered. A GeoTarget must be offered by the
            // settings' mode, Twist also needs the edited modifier to have a Centre, and Follow
            // needs a GuideLine. When the target is not a Modifier, both checks fall to false or
            // null, so Twist and Follow are hidden.
            _grid = new ObjectEditor(EditorScope.Geo) { Dock = DockStyle.Bottom, Height = 220, Visible = false, HideEnabled = true };
            // only the targets this mode offers; Twist needs a centre and Follow a guide line
            _grid.ValueOffered = (p, v) => !(v is GeoTarget t) || (_settings.Offers(t)
                && !(t == GeoTarget.Twist && !((_grid.Target as Modifier)?.Centre.HasValue ?? false))
                && !(t == GeoTarget.Follow && (_grid.Target as Modifier)?.GuideLine == null));
            // Only the MaskName property gets a choice list (the mask names from the modifier
            // stack for this target); every other property gets null.
            _grid.Choices = p => p.Name == "MaskName" ? ModifierStack.MaskNames(_settings.Modifiers, _grid.Target) : null;
            // A committed edit refreshes the row texts and raises SettingsChanged; an edit still
            // in progress only live-updates the canvas, so the host is not re-rendered on every
            // step.
            _grid.ValueChanged += () => { RefreshTexts(); Raise(); };
            _grid.ValueChanging += () => { RefreshTexts(); Canvas.LiveEdit(); };

            _status = new StatusChips();
            var keys = new[] { "Drag: move the lattice", "Drag a handle: edit a modifier or keep-out",
                "Right or middle drag: pan", "Wheel: zoom · Ctrl + wheel: turn the lattice · Shift + wheel: cell size",
                "Double-click: fit the view", "Ctrl + Z / Y: undo / redo" };
            // The header's help text is the same key list that the footer hints show, one key per
            // line.
            _header = new PanelHeader(2, "Geometric Surface", "geometric-surface", string.Join(Environment.NewLine, keys));
            _lower = new LowerPart("geometric", _items, _grid);
            _items.EmptyHint = "+ Modifier adds one: it is listed here";
            // WinForms docks the last-added control first, so the header ends up outermost at the
            // top and the Fill canvas, added first, takes the space left between the toolbars and
            // the bottom parts.
            Controls.Add(Canvas); Controls.Add(Hints = new KeyHints(keys));
            Canvas.ContextHint.Changed += h => Hints.Context = h;
            Controls.Add(SizeBar = new SizeBar(_lower)); Controls.Add(_lower);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
            Controls.Add(_status);
            Controls.Add(add);
            Controls.Add(bar);
            Controls.Add(_header);

            // Starts with no row selected, then applies the mapping-dependent visibility that the
            // constructor's own settings gave only by kind.
            Fill(null);
            ShowForMapping();
        }

        /// <summary>Hide what has nothing to do while the lattice is mapped on the model.</summary>
        private void ShowForMapping()
        {
            // A flat sheet mapping, i.e. not on the model; the fit, follow and paint-map tools
            // only apply then.
            bool sheet = !_settings.OnModel;
            // The Creases kind never shows the fit, whatever the mapping.
            _fit.Visible = _kind != GeoKind.Creases && sheet;
            // Follow edges need both the Tiles kind and a sheet mapping.
            _follow.Visible = _kind == GeoKind.Tiles && sheet;
            _paint.Visible = sheet;
            // on the model, modifiers only where the tiles allow them
            _addMod.Visible = sheet || (_settings.ModifiersOnModel && _kind == GeoKind.Tiles);
            // the eyebrow shows the kind and the mapping at a glance
            _header.Mode = EnumText.Of(_kind) + " · " + EnumText.Of(_settings.Mode);
        }

        /// <summary>
        /// Fallback glyph by item type, used when the row-specific glyphs in WireRows give none;
        /// null leaves the row without a glyph.
        /// </summary>
        private static PanelGlyph? GlyphOf(object o)
        {
            if (o is CreaseSource) return PanelGlyph.Creases;
            if (o is FollowEdge) return PanelGlyph.Follow;
            if (o is KeepOutZone) return PanelGlyph.KeepOut;
            if (o is Modifier) return PanelGlyph.Modifier;
            return null;
        }

        /// <summary>Setting whose layout can't render yet: the reason stays in the chips
        /// instead of a popup (warn = amber).</summary>
        public void SetModelStatus(string text, bool warn)
        {
            // The colour stays on the chips until the next call sets it again; ShowEstimate also
            // sets it from its own warning.
            _status.ForeColor = warn ? Color.DarkOrange : SystemColors.GrayText;
            SetStatus(text);
        }

        /// <summary>
        /// Setting new settings keeps the selection by position, not by object, because the new
        /// settings hold different objects. Example: with the third row selected, index 2 is
        /// remembered and the third row of the new list is selected. If the new list is shorter,
        /// ElementAtOrDefault gives null and nothing is selected.
        /// </summary>
        public GeoSettings Settings
        {
            get => _settings;
            set
            {
                var keep = _items.SelectedItem is Item si ? si.Target : null;
                var index = keep == null ? -1 : IndexOf(keep);
                _settings = value;
                Canvas.Settings = value;
                // Items() already reads the new _settings here, so the index refers to the new
                // list.
                Fill(index >= 0 ? Items().ElementAtOrDefault(index) : null);
                ShowForMapping();
                Canvas.Invalidate();
            }
        }

        /// <summary>
        /// Null becomes an empty string, so the chips are cleared rather than given a null text.
        /// </summary>
        public void SetStatus(string text) => _status.Text = text ?? "";

        internal ObjectEditor EditorForTest => _grid;
        internal ToolStripDropDownButton ModifierMenuForTest { get; private set; }
        internal ToolStripButton FollowButtonForTest { get; private set; }
        internal ToolStripSplitButton FitButtonForTest { get; private set; }

        /// <summary>Open the lower part on an item — the tests drive what clicking a row does.</summary>
        internal void ShowItemForTest(object item) => Fill(item);

        /// <summary>
        /// For settings changed outside the page: the rows are kept and only their texts and the
        /// editor values are re-read, so the selection stays.
        /// </summary>
        public void RefreshView()
        {
            // the settings were changed from outside: re-read the editor and the rows
            _grid.RefreshValues();
            RefreshTexts();
            ShowForMapping();           // the model may have been set this time
            Canvas.Invalidate();
        }

        /// <summary>
        /// Every committed change ends here: the canvas repaints and the host is told to re-render.
        /// </summary>
        private void Raise() { Canvas.Invalidate(); SettingsChanged?.Invoke(); }

        // ---- items ----------------------------------------------------------------------

        private IEnumerable<object> Items() =>
            (Edges().HasRows ? new object[] { Edges() } : new object[0])
            .Concat(_settings.Warped && _kind == GeoKind.Tiles ? new object[] { Wave() } : new object[0])
            .Concat(_settings.CreaseSources).Concat(_settings.FollowEdges).Concat(_settings.Modifiers).Concat(_settings.Locks);

        /// <summary>
        /// Matches by reference, so the edges and wave views must be the cached instances for a
        /// lookup to succeed.
        /// </summary>
        private int IndexOf(object o) => Items().ToList().FindIndex(x => x == o);

        /// <summary>
        /// Rebuilds every row from Items() and selects the given object, or no row when it is null
        /// or not in the list, then opens or closes the editor for the result once.
        /// </summary>
        private void Fill(object select)
        {
            // Set during the rebuild so that clearing and selecting rows does not run ShowSelected
            // for every intermediate selection.
            _filling = true;
            try
            {
                _items.BeginUpdate(); _items.Items.Clear();
                foreach (var i in Items()) _items.Items.Add(new Item { Target = i });
                _items.EndUpdate();
                int index = select == null ? -1 : IndexOf(select);
                _items.SelectedIndex = index;
            }
            finally { _filling = false; }
            // Runs after the flag is cleared, and also when the selection did not change, so the
            // editor always matches the rebuilt list.
            ShowSelected();
        }

        /// <summary>
        /// Assigns each row to itself so the list takes up each row's current text, under _filling
        /// so that change raises no reselection.
        /// </summary>
        private void RefreshTexts()
        {
            _filling = true;
            try { for (int i = 0; i < _items.Items.Count; i++) _items.Items[i] = _items.Items[i]; }
            finally { _filling = false; }
        }

        private void ShowSelected()
        {
            // a follow edge is edited through its view, which also reaches the shared settings
            var target = (_items.SelectedItem as Item)?.Target;
            // Only a follow edge is wrapped before it reaches the editor; every other row object
            // is edited directly.
            _grid.Target = target is FollowEdge f ? ViewOf(f) : (object)target;
            // The lower editor part is shown only while some row is selected.
            _lower.ShowEditor(target != null);
            // The canvas draws handles only for modifiers, keep-outs and follow edges; for crease,
            // edges and wave rows its selection is cleared.
            Canvas.Selected = target is Modifier || target is KeepOutZone || target is FollowEdge ? target : null;
        }

        private void Pick(object target) =>
            Fill(target != null && IndexOf(target) >= 0 ? target : null);

        /// <summary>
        /// Stores the item in the list for its type, then selects it and raises. A type that none
        /// of the lists take is not stored, but the page still refreshes with nothing selected.
        /// </summary>
        private void Add(object item)
        {
            if (item is CreaseSource cs) _settings.CreaseSources.Add(cs);
            else if (item is Modifier m) _settings.Modifiers.Add(m);
            else if (item is KeepOutZone z) _settings.Locks.Add(z);
            else if (item is FollowEdge fe) _settings.FollowEdges.Add(fe);
            Fill(item); Raise();
        }

        private void RemoveSelected() => Remove((_items.SelectedItem as Item)?.Target);

        private void Remove(object target)
        {
            if (target == null) return;
            // The wave row is a view on settings, not a list entry: removing it zeroes the warp
            // amplitude and turns the morph off, after which Items() no longer lists it once the
            // settings stop reporting Warped.
            if (target is GeoWaveView)
            { _settings.WarpAmplitude = 0; _settings.WarpMorph = false; Fill(null); Raise(); return; }
            if (target is CreaseSource cs) _settings.CreaseSources.Remove(cs);
            else if (target is Modifier m) _settings.Modifiers.Remove(m);
            else if (target is KeepOutZone z) _settings.Locks.Remove(z);
            else if (target is FollowEdge fe) _settings.FollowEdges.Remove(fe);
            // After any removal the selection is cleared, because the removed row has no successor
            // to select.
            Fill(null); Raise();
        }

        /// <summary>The edges row: its grid reads the live settings.</summary>
        private GeoEdgesView Edges() =>
            _edges != null && _edges.S == _settings ? _edges : (_edges = new GeoEdgesView(_settings));

        /// <summary>The wave row: its grid reads the live settings.</summary>
        private GeoWaveView Wave() =>
            _wave != null && _wave.S == _settings ? _wave : (_wave = new GeoWaveView(_settings));

        /// <summary>The follow-edge row: its grid reads the edge and the shared follow settings.</summary>
        private FollowEdgeView ViewOf(FollowEdge f) =>
            _followView != null && _followView.Edge == f ? _followView
                : (_followView = new FollowEdgeView(f, () => _settings.FollowReach, v => _settings.FollowReach = v,
                    () => _settings.FollowSnap, v => _settings.FollowSnap = v));

        // ---- item list: wiring ----------------------------------------------------------

        private void WireRows()
        {
            // each row's type glyph; the wave and edges rows have their own
            _items.GlyphOf = o => (Unwrap(o) is Modifier mo ? ModifierUi.GlyphOf(mo)
                : Unwrap(o) is GeoWaveView ? PanelGlyph.SourceCurve
                : Unwrap(o) is GeoEdgesView ? PanelGlyph.SourceEdge : (PanelGlyph?)null) ?? GlyphOf(Unwrap(o));
            // Wave and edges rows have fixed titles; every other object is named by ModifierUi.
            _items.TitleOf = o => Unwrap(o) is GeoWaveView ? "Wave" : Unwrap(o) is GeoEdgesView ? "Edges" : ModifierUi.NameOf(Unwrap(o));
            // Only the edges row cannot be removed; the wave row can, through the special case in
            // Remove.
            _items.CanRemove = o => !(Unwrap(o) is GeoEdgesView);      // keep-outs stay removable
            // Example: a follow edge with 3 sides and Influence 60 reads "follows 3 side(s) 60 %";
            // at Influence 100 the percent is left off.
            _items.DetailOf = o => Unwrap(o) is Modifier m ? ModifierUi.Summary(m, EditorScope.Geo)
                : Unwrap(o) is KeepOutZone ? (string)"keep-out"
                : Unwrap(o) is FollowEdge fe ? string.Format("follows {0} side(s)", fe.Sides.Count) + (fe.Influence != 100 ? string.Format(" {0:0} %", fe.Influence) : "")
                : Unwrap(o) is CreaseSource ? (string)"creases"
                : Unwrap(o) is GeoWaveView wv ? wv.Summary
                : Unwrap(o) is GeoEdgesView ew ? ew.Summary : null;
            // The wave and edges rows return null instead of asking ModifierUi for an enabled
            // state.
            _items.EnabledOf = o => Unwrap(o) is GeoWaveView || Unwrap(o) is GeoEdgesView ? (bool?)null : ModifierUi.EnabledOf(Unwrap(o));
            _items.CanRename = o => ModifierUi.HasName(Unwrap(o));
            _items.CanDuplicate = o => Unwrap(o) is Modifier || Unwrap(o) is CreaseSource || Unwrap(o) is KeepOutZone;
            _items.CanDrag = o => Unwrap(o) is Modifier || Unwrap(o) is CreaseSource;   // only modifiers and creases are reordered
            // a gap is allowed only where the item can land in its own list
            _items.CanDropAt = (o, gap) => DropPlace(Unwrap(o), gap) >= 0;
            // Toggling reselects the same object so the editor stays open on it after the rebuild.
            _items.Toggled += o => { ModifierUi.Toggle(Unwrap(o)); Fill(Unwrap(o)); Raise(); };
            _items.Removed += o => Remove(Unwrap(o));
            // A rename changes only the name, so the rows are re-texted and the editor re-read
            // rather than rebuilt.
            _items.Renamed += (o, name) => { ModifierUi.SetName(Unwrap(o), name); RefreshTexts(); _grid.RefreshValues(); Raise(); };
            // Each copy is inserted right after its original in the same list and then selected.
            // Other row types do not produce a copy, and the handler leaves without refreshing.
            _items.Duplicated += o =>
            {
                var t = Unwrap(o); object copy = null;
                if (t is Modifier m)
                {
                    var dup = ModifierUi.Copy(m); _settings.Modifiers.Insert(_settings.Modifiers.IndexOf(m) + 1, dup); copy = dup;
                }
                else if (t is CreaseSource cs)
                {
                    var dup = ModifierUi.Copy(cs); _settings.CreaseSources.Insert(_settings.CreaseSources.IndexOf(cs) + 1, dup); copy = dup;
                }
                else if (t is KeepOutZone z)
                {
                    var dup = ModifierUi.Copy(z); _settings.Locks.Insert(_settings.Locks.IndexOf(z) + 1, dup); copy = dup;
                }
                if (copy == null) return;
                Fill(copy); Raise();
            };
            _items.Dropped += (o, gap) =>
            {
                var t = Unwrap(o);
                // The drop gap in the mixed row list is translated into an index within the item's
                // own list; DropPlace gives -1 for anything that cannot be moved.
                int target = DropPlace(t, gap);
                bool moved = t is Modifier m ? ModifierUi.MoveTo(_settings.Modifiers, m, target)
                                             : t is CreaseSource c ? ModifierUi.MoveTo(_settings.CreaseSources, c, target) : false;
                // Only modifiers and crease sources are passed to MoveTo; when it reports no move,
                // the rows are left as they are.
                if (!moved) return;                        // keep-outs are never moved
                Fill(t); Raise();
            };
        }

        /// <summary>Where the dragged item lands in its own list for a drop at the gap;
        /// -1 where it cannot (the wave or edges row, a keep-out, a follow edge).</summary>
        private int DropPlace(object target, int gap)
        {
            // The row objects in their current order, which PlaceInOwnList maps back to a position
            // in the typed list.
            var items = _items.Items.Cast<object>().Select(r => (r as Item)?.Target).ToList();
            if (target is Modifier m) return ModifierUi.PlaceInOwnList<Modifier>(items, m, gap, _settings.Modifiers);
            if (target is CreaseSource cs) return ModifierUi.PlaceInOwnList<CreaseSource>(items, cs, gap, _settings.CreaseSources);
            return -1;
        }

        internal ItemList ItemsForTest => _items;

        private void AddFollowEdge()
        {
            // NewItem gets the outline and the existing follow edges and may return no item;
            // either way its hint goes to the status chips.
            var f = FollowEdgesUi.NewItem(Canvas.Outline, _settings.FollowEdges, out var hint);
            if (f != null) Add(f);
            SetStatus(hint);
        }

        /// <summary>
        /// ModifierMenu.Build fills the menu and returns its own refresh. The context's delegates
        /// read the canvas and _settings when they are called, so they follow later settings swaps;
        /// the null-conditional on Canvas covers calls made before the canvas is created.
        /// </summary>
        private void AddModifierItems(ToolStripDropDownButton menu)
        {
            // the shared modifier menu; it hands back its own refresh
            var refresh = ModifierMenu.Build(menu, new ModifierMenuContext
            {
                Scope = EditorScope.Geo,
                Centre = () => Canvas?.ViewCenter ?? new Vec2(0, 0), Outline = () => Canvas?.Outline,
                Add = m => Add(m), Status = SetStatus, Flat = () => !_settings.OnModel,
                Model = () => _settings.ModifiersOnModel,
                Offers = t => !(t is GeoTarget gt) || _settings.Offers(gt),
                Count = () => _settings.Modifiers.Count,
            });
            // the wave item goes before the first separator; it turns the warp on and selects the wave row
            var wave = new ToolStripMenuItem("Wave (bends the lattice)", PanelChrome.Glyph(PanelGlyph.SourceCurve, PanelChrome.IconSize(menu.Font)), (_, __) =>
            {
                // A lattice that is not warped yet is given amplitude 2 so the wave row appears at
                // once; an existing warp is kept and only selected.
                if (!_settings.Warped) _settings.WarpAmplitude = 2;   // the lattice opens warped straight away
                Fill(Wave()); Raise();
            })
            {
                ToolTipText = "Every lattice line becomes a wave and stays a sharp crease (amplitude, wavelength, direction, phase, a morph across the faces)",
            };
            // The wave item goes before the first separator of the built menu, or at the end when
            // the menu has no separator.
            var sep = menu.DropDownItems.Cast<ToolStripItem>().ToList().FindIndex(i => i is ToolStripSeparator);
            menu.DropDownItems.Insert(sep < 0 ? menu.DropDownItems.Count : sep, wave);
            // Re-checked each time the menu opens, so the item vanishes once a wave row exists or
            // the lattice is no longer flat.
            menu.DropDownOpening += (_, __) => wave.Visible = OffersWaveRow();
            // Combines the shared menu's refresh with the wave item's visibility check.
            _modRefresh = () => { refresh(); wave.Visible = OffersWaveRow(); };
        }

        /// <summary>The wave item is offered on tiles with a flat lattice, while no wave
        /// row exists yet.</summary>
        private bool OffersWaveRow() => _kind == GeoKind.Tiles && _settings.UsesFlatLattice && !_settings.Warped;

        /// <summary>The canvas's image: every crease layout's curve strokes (closed ones
        /// come back to their start) — else the flat lattice's cells.</summary>
        private IEnumerable<Vec2[]> PaintOverlay()
        {
            // Nothing is yielded before the canvas has a layout, so the paint map then has no
            // guide layer.
            var lay = Canvas.Layout;
            if (lay == null) yield break;
            // Crease layouts take priority. A closed curve gets its first point appended again so
            // the stroke ends where it started.
            if (lay.CreaseCurves != null)
                foreach (var (pts, closed) in lay.CreaseCurves)
                    yield return closed ? pts.Concat(new[] { pts[0] }).ToArray() : pts;
            else if (lay.Lattice != null)
                // the polygons, not centre lines (the cells read as borders on the map)
                foreach (var c in lay.Lattice.Cells)
                {
                    // Each cell side is sampled at 8 points and every point passes through the
                    // layout's warp, so the drawn borders bend with a warped lattice. Example: a
                    // hexagon cell gives 6 × 8 = 48 points plus the repeated first point, 49 in
                    // all.
                    var v = c.Corners.Select(i => lay.Lattice.Vertices[i]).ToArray();
                    var sides = new System.Collections.Generic.List<Vec2>();
                    for (int k = 0; k < v.Length; k++)
                        for (int s = 0; s < 8; s++)
                            sides.Add(lay.Warp(v[k] + (v[(k + 1) % v.Length] - v[k]) * (s / 8.0)));
                    sides.Add(sides[0]);
                    yield return sides.ToArray();
                }
        }

        private void AddCreaseItems(ToolStripDropDownButton menu)
        {
            // each item names its creases by the label and a number;
            // the diagonal item also adds its mirrored twin lines
            void Add2(string label, Func<CreaseSource> make) =>
                menu.DropDownItems.Add(label, null, (_, __) =>
                {
                    // The name is the label up to any '(' plus the list count + 1. Example: "Edge
                    // rows (offsets of the outline)" with two sources already present becomes
                    // "Edge rows 3".
                    var c = make(); c.Name = string.Format("{0} {1}", label.Split('(')[0].Trim(), _settings.CreaseSources.Count + 1);
                    Add(c);
                });
            Add2("Lines", () => new CreaseLines { Spacing = 5 });
            Add2("Diagonal lines (two directions: diamonds)", () =>
            { var a = new CreaseLines { Spacing = 6, Angle = 45 }; _settings.CreaseSources.Add(new CreaseLines { Name = "Diagonal lines (2)", Spacing = 6, Angle = -45 }); return a; });
            Add2("Waves", () => new CreaseLines { Spacing = 5, Amplitude = 1.5, Wavelength = 20 });
            Add2("Waves alternating (cells)", () => new CreaseLines { Spacing = 4, Amplitude = 2.5, Wavelength = 20, PhaseStep = 180 });
            Add2("Edge rows (offsets of the outline)", () => new CreaseOffsets { Spacing = 4, Count = 3 });
            Vec2 C() => Canvas?.ViewCenter ?? new Vec2(0, 0);
            // Rings, rays and spirals are centred on the canvas view centre, rounded to 0.1, or on
            // (0, 0) before the canvas exists.
            Add2("Rings", () => { var c = C(); return new CreaseRings { X = Math.Round(c.X, 1), Y = Math.Round(c.Y, 1), Spacing = 5 }; });
            Add2("Rays", () => { var c = C(); return new CreaseRays { X = Math.Round(c.X, 1), Y = Math.Round(c.Y, 1), Count = 12, Inner = 3 }; });
            Add2("Spiral", () => { var c = C(); return new CreaseSpiral { X = Math.Round(c.X, 1), Y = Math.Round(c.Y, 1), Spacing = 5, Inner = 2 }; });
            Add2("Contours (formula)", () => new CreaseContours { Formula = "y - 3*sin(2*pi*x/20)", Step = 5 });
        }

        /// <summary>Test hook: add a supported item without driving the picker.</summary>
        internal void AddForTest(string kind)
        {
            // Kinds: "layer" adds a formula layer from the first layer preset, "lines" a crease
            // set, "lock" a circular keep-out at the view centre; anything else adds a noise
            // modifier on height.
            if (kind == "layer")
                Add(new LayerFormula { Name = "Waves along X", Formula = LayerPresets[0].Item2 });
            else if (kind == "lines")
                Add(new CreaseLines { Name = "Lines", Spacing = 8, Angle = 30 });
            else if (kind == "lock")
                Add(ModifierMenu.KeepOut(new PointAttractor { X = Canvas.ViewCenter.X, Y = Canvas.ViewCenter.Y,
                    Core = 10, Radius = 0, Name = "Lock circle" }, EditorScope.Geo));
            else Add(new NoiseField { Scale = 20, NearValue = 130, FarValue = 30, GeoEffect = GeoTarget.Height, Name = "Noise" });
        }

        /// <summary>Test hook: remove the selected item like the Delete button does.</summary>
        internal void RemoveSelectedForTest() => RemoveSelected();

        /// <summary>Test / host hook: select an item like a click on its row does (opens the editor).</summary>
        internal void SelectForTest(object item) => Fill(item);

        /// <summary>Test hook: apply the nth preset like a menu click (undoable, visible).</summary>
        internal void PresetForTest(int i) { _settings.ApplyPreset(Presets[i].Item2); Raise(); }

        /// <summary>Fit the lattice into the outline (cell size, stretch, offset) — see <see cref="GeoFit"/>.</summary>
        internal void FitPattern(bool rotate)
        {
            // The fit works on a clone and copies back only the cell size, stretch, rotation and
            // offsets, so the live settings are unchanged when GeoFit throws partway.
            var outline = Canvas.Outline;
            // With no outline there is nothing to fit; the page only reports that faces must be
            // picked first.
            if (outline == null || outline.IsEmpty) { SetStatus("Pick faces first: the fit needs their outline."); return; }
            try
            {
                Cursor = Cursors.WaitCursor;
                var fitted = GeoFit.Fit(_settings.Clone(), outline, rotate, out string message);
                _settings.CellSize = fitted.CellSize;
                _settings.Stretch = fitted.Stretch;
                _settings.Rotation = fitted.Rotation;
                _settings.OffsetX = fitted.OffsetX;
                _settings.OffsetY = fitted.OffsetY;
                // The fit's own message, for example what it had to compromise, goes to the status
                // chips.
                Raise(); SetStatus(message);
            }
            catch (Exception ex) { SetStatus("Fit: " + ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>Rough render estimate from the last layout, with the fit note, the facet
        /// limit and any override note or missing mask as a warning.</summary>
        private void ShowEstimate(GeoLayout layout)
        {
            // A null layout leaves the previous estimate standing.
            if (layout == null) return;
            int faces = layout.FaceCount;
            // The time grows with the facet count and with its square. Example: 5 000 facets give
            // 0.5 + 4 + 5.5 = 10, shown as "about 10 s".
            double seconds = 0.5 + faces * 8e-4 + faces * (double)faces * 2.2e-7;
            var note = _settings.OverrideNote;
            var masks = ModifierStack.MissingMasks(_settings.Modifiers);
            // When only one of the override note and the missing-mask text exists, that one is the
            // warning; when both exist they are joined with " · ".
            string warning = note == null || masks == null ? note ?? masks : note + " · " + masks;
            // The amber colour marks only the warning; a plain estimate returns the chips to grey.
            _status.ForeColor = warning != null ? Color.DarkOrange : SystemColors.GrayText;
            SetStatus(string.Format("{0:N0} cells, {1:N0} facets ({2:N0} at the border) → about {3:0} s per rebuild",
                    layout.Cells, faces, layout.BorderFacets, seconds) +
                (layout.FitNote != null ? " · " + layout.FitNote : "") +
                (faces > _settings.MaxFacets ? string.Format(" — more than 'Max facets' ({0:N0})", _settings.MaxFacets) : "") +
                (warning != null ? " · ⚠ " + warning : ""));
        }

        /// <summary>
        /// Each entry is a name with a partial GeoSettings that ApplyPreset lays over the live
        /// settings. The last two entries also set the mapping to On model.
        /// </summary>
        private static readonly (string, GeoSettings)[] Presets =
        {
            ("Triangle pyramids (vase)", new GeoSettings { Lattice = GeoLatticeType.Triangle, CellSize = 5, Height = 0.8, Profile = GeoProfile.Linear }),
            ("Hex frustums (bevelled tiles)", new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 6, Height = 0.8, TopSize = 55, Profile = GeoProfile.Linear }),
            ("Stretched hex bevels", new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 6, Stretch = 0.6, Height = 0.8, TopSize = 45 }),
            ("Square pyramids", new GeoSettings { Lattice = GeoLatticeType.Square, CellSize = 5, Height = 1 }),
            ("Hex domes", new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 6, Height = 1, Profile = GeoProfile.Round }),
            ("Diamond dishes", new GeoSettings { Lattice = GeoLatticeType.Diamond, CellSize = 8, Stretch = 1.6, Height = -1, Profile = GeoProfile.Hollow }),
            ("Square pillows", new GeoSettings { Lattice = GeoLatticeType.Square, CellSize = 6, Height = 1, Profile = GeoProfile.Pillow }),
            ("Voronoi pillows (organic)", new GeoSettings { Lattice = GeoLatticeType.Voronoi, CellSize = 7, Randomness = 0.8, Height = 1, Profile = GeoProfile.Pillow }),
            ("Voronoi frustums", new GeoSettings { Lattice = GeoLatticeType.Voronoi, CellSize = 7, Randomness = 0.7, Height = 0.8, TopSize = 60, Profile = GeoProfile.Linear }),
            ("Voronoi openings (thicken afterwards)", new GeoSettings { Lattice = GeoLatticeType.Voronoi, CellSize = 8, Randomness = 0.8, Height = 0.6, TopSize = 65, OpenTop = true }),
            ("Wavy grooves (strips, sharp crests)", new GeoSettings { Lattice = GeoLatticeType.Strips, CellSize = 3, ChunkLength = 12, Height = -0.8, Profile = GeoProfile.Smooth, TopSize = 35, WarpAmplitude = 3, WarpWavelength = 45 }),
            ("Calm lines morphing into waves (strips)", new GeoSettings { Lattice = GeoLatticeType.Strips, CellSize = 3, ChunkLength = 12, Height = -0.8, Profile = GeoProfile.Smooth, TopSize = 35, WarpAmplitude = 0.1, WarpMorph = true, WarpAmplitudeEnd = 4, WarpWavelength = 50 }),
            ("Wavy triangles pulled in (pillows)", new GeoSettings { Lattice = GeoLatticeType.Triangle, CellSize = 9, Height = -1, Profile = GeoProfile.Pillow, WarpAmplitude = 2.5, WarpWavelength = 45 }),
            ("Skewed waves (triangles)", new GeoSettings { Lattice = GeoLatticeType.Triangle, CellSize = 6, Height = 0.8, Profile = GeoProfile.Smooth, ApexY = 25 }),
            ("Hex openings (thicken afterwards)", new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 6, Height = 0.6, TopSize = 55, OpenTop = true }),
            ("Rings of triangle pyramids (round faces)", new GeoSettings { Lattice = GeoLatticeType.Rings, RingPattern = GeoRingPattern.Triangles, CellSize = 5, Height = 0.8, Profile = GeoProfile.Linear, RingSymmetry = 6 }),
            ("Ring bricks (round faces)", new GeoSettings { Lattice = GeoLatticeType.Rings, RingPattern = GeoRingPattern.Bricks, CellSize = 5, Height = 0.6, TopSize = 50, Profile = GeoProfile.Linear }),
            ("Spiral fan of pyramids (log spiral)", new GeoSettings { Lattice = GeoLatticeType.Spiral, RingPattern = GeoRingPattern.Quads, CellSize = 5, Height = 0.8, Profile = GeoProfile.Linear, RingTwist = 6 }),
            ("Sunflower pillows (golden angle)", new GeoSettings { Lattice = GeoLatticeType.Sunflower, CellSize = 5, Height = 0.8, Profile = GeoProfile.Pillow }),
            ("Formula: stars (hex, petals)", new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 8, Height = 1, Profile = GeoProfile.Expression, Expression = "H * smoothstep(0, 1, t) * (0.7 + 0.3*cos(6*a))" }),
            ("Formula: soft cones (squares)", new GeoSettings { Lattice = GeoLatticeType.Square, CellSize = 6, Height = 1, Profile = GeoProfile.Expression, Expression = "H * t^2" }),
            ("Formula: craters (hex)", new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 7, Height = 1, Profile = GeoProfile.Expression, Expression = "H * sin(pi*t) - 0.4*H*smoothstep(0.7, 1, t)" }),
            ("Formula: random heights (triangles)", new GeoSettings { Lattice = GeoLatticeType.Triangle, CellSize = 6, Height = 1, Profile = GeoProfile.Expression, Expression = "H * t * (0.3 + 0.7*rank)" }),
            ("Geodesic sphere: flat triangles (Mapping = On model)", new GeoSettings { Mode = MappingMode.OnModel, ModelLayout = LatticeLayout.Geodesic, ModelCell = GeoModelCell.Triangle, SizeBy = GeoSizeBy.CellSize, CellSize = 8, Height = 0, Profile = GeoProfile.FlatPanels }),
            ("Geodesic sphere: flat hexagons (Mapping = On model)", new GeoSettings { Mode = MappingMode.OnModel, ModelLayout = LatticeLayout.Geodesic, ModelCell = GeoModelCell.Hexagon, SizeBy = GeoSizeBy.CellSize, CellSize = 8, Height = 0, Profile = GeoProfile.FlatPanels }),
        };

        /// <summary>
        /// Name and formula pairs for smooth layers; AddForTest uses the first formula.
        /// </summary>
        private static readonly (string, string)[] LayerPresets =
        {
            ("Waves along X (period 20 mm)", "0.3 * sin(2*pi*x/20)"),
            ("Diagonal waves", "0.3 * sin(2*pi*(x + y)/25)"),
            ("Ripples (rings around the origin)", "0.25 * sin(2*pi*sqrt(x^2 + y^2)/12)"),
            ("Noise (15 mm blobs)", "0.6 * (noise(x/15, y/15) - 0.5)"),
            ("Ramp along Y (1 mm per 100 mm)", "y / 100"),
            ("Own formula", "0"),
        };

        /// <summary>The object a list row stands for.</summary>
        internal static object Unwrap(object row) => (row as Item)?.Target;

        /// <summary>
        /// A list row: it holds the object it stands for, and its ToString gives the row's text.
        /// </summary>
        private sealed class Item
        {
            public object Target;

            public override string ToString()
            {
                if (Target is Modifier m) return m.GeoLabel;
                if (Target is CreaseSource cs) return cs.ToString();
                if (Target is FollowEdge fe) return fe.ToString();
                // Keep-outs are marked with a lock before their name.
                if (Target is KeepOutZone z) return "🔒 " + z.Name;
                return Target?.ToString() ?? "";
            }
        }

        /// <summary>A canvas whose message errors are logged instead of tearing down the page.</summary>
        private sealed class GuardedGeoCanvas : GeoCanvas
        {
            /// <summary>
            /// Any exception thrown while the canvas handles a window message is logged and the
            /// message is dropped, so the page stays open.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                try { base.WndProc(ref m); }
                catch (Exception ex) { Log.Error("Geometric Surface", "canvas", ex); }
            }
        }
    }
}
