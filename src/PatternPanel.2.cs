/*
 * Hosts the pattern editor: a canvas showing the composed shapes over the faces' outline, two
 * toolbars, a list of the settings' generators, follow-edges, modifiers and keep-outs, a property
 * editor for the selected entry, a pull-direction report and a status line. Adding, removing and
 * moving entries, editor edits and fits change the shared PatternSettings object in place and then
 * raise SettingsChanged; list edits also refill the list through Fill. Whole replacements
 * (presets, opened files) are only announced through SettingsReplaced, while the Settings setter
 * swaps in a new object and keeps the selected row's position. The _filling flag mutes selection
 * events while lists are rebuilt, and ShowStats turns the canvas's last result into the status
 * text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools {
    /// <summary>
    /// A canvas of the faces plus their pattern settings: pan / zoom / move, the shapes drawn, and a
    /// list + grid for the point generators, modifiers and keep-outs.
    /// </summary>
    internal sealed class PatternPanel : UserControl {
        /// <summary>
        /// Raised after each in-place change made here: an entry added, removed or moved, an editor
        /// value changed, or a fit applied.
        /// </summary>
        public event Action SettingsChanged;
        /// <summary>New settings to replace the current ones (a preset or an opened pattern file).</summary>
        public event Action<PatternSettings> SettingsReplaced;
        /// <summary>
        /// Exposed so the host can read the composition and the outline; it is the guarded subclass
        /// built in the constructor.
        /// </summary>
        public readonly PatternCanvas Canvas;
        private readonly ListBox _items;
        private readonly ObjectEditor _grid;
        private readonly StatusChips _status;
        private readonly PanelHeader _header;
        private readonly ToolStripButton _remove, _up, _down;
        /// <summary>
        /// True for the Sketch kind; the constructor then hides three editor categories and the
        /// modifier and keep-out menus.
        /// </summary>
        private bool _grid0Hidden;
        private readonly ToolStripDropDownButton _presets;

        /// <summary>
        /// The live settings object: the list buttons add to and remove from its collections
        /// directly, and the canvas holds the same reference.
        /// </summary>
        private PatternSettings _settings;

        public PatternSettings Settings {
            get { return _settings; }
            // The selection is carried over by position, not by identity, because the new object
            // holds different entries.
            set {
                // Reads the selected row before the swap, while IndexOf still searches the old
                // settings' entries.
                Object sel = (_items.SelectedItem as Item)?.Target;
                // Example: with the fourth listed entry selected, at is 3; after the swap the
                // fourth entry of the new settings is selected.
                int at = sel == null ? -1 : IndexOf(sel);
                _settings = value;
                // The canvas must get the new object too, or it would keep composing the old one.
                Canvas.Settings = value;
                ShowForMapping();
                // ElementAtOrDefault gives null when the new settings list fewer entries than at +
                // 1, so nothing is selected then.
                Fill(at >= 0 ? Items().ElementAtOrDefault(at) : null);
            }
        }

        private readonly PatternKind _kind;

        /// <summary>
        /// A list row standing for the mapped sketch; it has no editor of its own, and removing it
        /// clears the sketch curves.
        /// </summary>
        private sealed class MappedSketchItem {
            public PatternSettings Settings;
            /// <summary>
            /// Builds the row label from the sketch name held in the settings it was made for.
            /// </summary>
            public override string ToString() {
                return "✎ Sketch '" + Settings.SketchName + "'  → placed by Placement on the page";
            }
        }
        /// <summary>
        /// Cached so repeated Items() calls return the same object and IndexOf, which compares
        /// references, can find the row again.
        /// </summary>
        private MappedSketchItem _sketchItem;

        public PatternPanel(PatternSettings settings) {
            _settings = settings;
            // Kept from the settings at construction and never changed, so presets and the visible
            // controls follow this kind even after Settings is replaced.
            _kind = settings.Kind;
            Size = new Size(440, 640);
            BackColor = SystemColors.Window;

            ToolStrip top = PanelChrome.Bar();
            _presets = new ToolStripDropDownButton("Presets") {
                ToolTipText = "Built-in and your own starting points (placement, output and keep-outs stay; undo reverts)"
            };
            // The preset list is rebuilt on each opening, so presets saved since the last opening
            // show up.
            _presets.DropDownOpening += delegate { FillPresets(); };
            // A single entry so the button has a drop-down to open; FillPresets replaces it at the
            // first opening.
            _presets.DropDownItems.Add("…");

            // File: open / save patterns and the flat SVG export.
            var file = new ToolStripDropDownButton("File") {
                ToolTipText = "Open / save patterns (.swpattern), export the flat pattern as SVG"
            };
            file.DropDownItems.Add("Open pattern…", null, delegate { OpenFile(); });
            file.DropDownItems.Add("Save pattern…", null, delegate { SaveFile(null); });
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("Export SVG… (flat, as in the canvas)", null, delegate { ExportSvg(); });
            // Kept in a field so ShowForMapping can hide it when the pattern is placed on the
            // model.
            _paintMap = file.DropDownItems.Add("Export paint map…", null,
                delegate {
                    // The overlay is enumerated lazily from the canvas's current composition when
                    // the export runs, not when the menu was built.
                    ModifierUi.ExportPaintMap(Canvas.Outline, _settings.Mode, PaintOverlay(),
                        t => { _status.Text = t; });
                });

            // Fit pattern: measure the pitch from the part and derive the offset. Split button: the
            // click on the arrow half is its own, so the default fit action stays one click away.
            var fit = new ToolStripSplitButton("Fit pattern") {
                ToolTipText = "Fill to margin: the pitch (±15 %) and offset so the grid reaches the margin evenly. Undo reverts it."
            };
            // Its Checked state is read at click time by every fit entry and by the main button
            // half.
            var rotate = new ToolStripMenuItem("Allow rotation") {
                CheckOnClick = true, ToolTipText = "Fill / Centre may turn the pattern"
            };
            fit.DropDownItems.Add(new ToolStripMenuItem("Fill to margin", null,
                delegate { FitPattern(true, rotate.Checked); }));
            fit.DropDownItems.Add(new ToolStripMenuItem("Centre", null,
                delegate { FitPattern(false, rotate.Checked); }) {
                ToolTipText = "Centre the pattern, the pitch unchanged"
            });
            fit.DropDownItems.Add(new ToolStripSeparator());
            fit.DropDownItems.Add(rotate);
            // A click on the main half runs the same action as the Fill to margin entry.
            fit.ButtonClick += delegate { FitPattern(true, rotate.Checked); };

            ToolStripButton fitView = new ToolStripButton("Fit view") {
                ToolTipText = "Zoom the canvas to the faces (double-click in the canvas does the same)"
            };
            PanelChrome.With(_presets, PanelGlyph.Presets, top);
            PanelChrome.With(file, PanelGlyph.File, top);
            PanelChrome.With(fit, PanelGlyph.Fit, top);
            PanelChrome.With(fitView, PanelGlyph.FitView, top);
            top.Items.AddRange(new ToolStripItem[] { _presets, file, new ToolStripSeparator(), fit, fitView });
            // Stored so ShowForMapping and OfferedForTest can reach the split button after
            // construction.
            _fit = fit;

            // The second toolbar: the add menus, Follow edges, and Remove / Up / Down for the
            // selected entry.
            ToolStrip grid = PanelChrome.Bar();
            bool sketch = _kind == PatternKind.Sketch;
            var addGen = new ToolStripDropDownButton("+ Generator") {
                ToolTipText = sketch
                    ? "Curves to map: text, lines, waves, edge rows, rings, rays, spirals, contours, flow lines, grown patterns. A drawn 2D sketch is picked on the page and listed here with them."
                    : "Layout = Generative: points along lines, edge rows, rings, rays, spirals, contours or a random fill. The list order is the priority for Overlaps (top wins)."
            };
            // Registers one menu entry; make runs at click time with the canvas's view centre, so
            // positioned generators appear where the user is looking.
            Action<string, Func<Vec2, PointGenerator>> addGen_ = delegate(string label, Func<Vec2, PointGenerator> make) {
                addGen.DropDownItems.Add(label, null,
                    delegate {
                        PointGenerator g = make(Canvas.ViewCenter);
                        // The number is the generator count plus one; example: with two
                        // generators, a new Rings generator is named "Rings 3". Names can repeat
                        // after a removal.
                        g.Name = label + " " + (_settings.Generators.Count + 1);
                        // Add also switches the layout to Generative for every kind except Sketch.
                        Add(g);
                    });
            };
            addGen_("Lines", c => new GenLines { LineSpacing = 8, Spacing = 6 });
            addGen_("Waves", c => new GenLines { LineSpacing = 8, Spacing = 5, Amplitude = 3, Wavelength = 30 });
            addGen_("Edge rows", c => new GenOffsets { RowSpacing = 5, Count = 2, Spacing = 5 });
            addGen_("Rings", c => new GenRings {
                X = c.X, Y = c.Y, RingSpacing = 6, Count = 4, Spacing = 5
            });
            addGen_("Rays", c => new GenRays {
                X = c.X, Y = c.Y, Count = 12, Inner = 8, Spacing = 5
            });
            addGen_("Spiral", c => new GenSpiral { X = c.X, Y = c.Y, TurnSpacing = 6, Spacing = 5 });
            addGen_("Contours (formula)", c => new GenContours { Step = 8, Spacing = 5 });
            addGen_("Blend (line → wave)", c => new GenBlend {
                X1 = c.X - 40, Y1 = c.Y - 15, X2 = c.X + 40, Y2 = c.Y - 15,
                X3 = c.X - 40, Y3 = c.Y + 15, X4 = c.X + 40, Y4 = c.Y + 15
            });
            addGen_("Circles (off-centre offsets)",
                c => new GenCircles { X1 = c.X, Y1 = c.Y, X2 = c.X + 8, Y2 = c.Y });
            addGen_("Flow lines (direction formula)", c => new GenFlow { LineSpacing = 6, Spacing = 5 });
            addGen_("Grown pattern (labyrinth, spots, coral …)", c => new GenGrowth { FeatureSize = 6 });
            addGen_("Part: height rows (along Y)",
                c => new GenPartContours { Quantity = SurfaceQuantity.Height, Axis = ModelAxis.Y,
                    Step = 6, Spacing = 5 });
            addGen_("Part: curvature rows", c => new GenPartContours { Quantity = SurfaceQuantity.Curvature,
                Step = 10, Spacing = 5 });
            addGen_("Text", c => new GenText {
                X = c.X, Y = c.Y, Text = "TEXT", Height = 20, Spacing = 1.5, SizePercent = 40
            });
            // Only outside Sketch: the image is chosen from a file, and nothing is added when the
            // helper returns null.
            if (!sketch) addGen.DropDownItems.Add("Image density (stippling)…", null,
                delegate {
                    var gi = ModifierUi.ImageFromFile(Canvas.Outline, Canvas.ViewCenter,
                        t => { _status.Text = t; });
                    if (gi == null) return;
                    Add(new GenImage {
                        Name = "Image " + (_settings.Generators.Count + 1),
                        ImagePng = gi.ImagePng, ImageName = gi.ImageName,
                        X = gi.X, Y = gi.Y, Width = gi.Width, ImageRotation = gi.Rotation,
                        Spacing = 2.5, SpacingLight = 8
                    });
                });
            // Random fill is likewise left out of the Sketch generator menu.
            if (!sketch) addGen_("Random fill (fills the gaps)",
                c => new GenFill { Spacing = 5, SizePercent = 70 });
            var addMod = new ToolStripDropDownButton("+ Modifier") {
                ToolTipText = "Change the shapes locally: size, rotation, visibility, spacing, the mix of two shapes, an emboss's height, a body's normal offset — what acts with the current layout, shape and output"
            };
            ModifierMenuForTest = addMod;
            // Each modifier entry paired with a test of whether it applies to the current
            // settings; entries without a test stay visible.
            var needs = new List<(ToolStripItem Item, Func<bool> Applies)>();
            // Visibility is recomputed on every opening because the settings can change between
            // openings.
            addMod.DropDownOpening += delegate {
                foreach (var n in needs) n.Item.Visible = n.Applies();
            };
            _modNeeds = needs;
            // modelBody holds when the pattern is not placed OnModel; entries tied to it hide
            // while placed on the model.
            Func<bool> modelBody = () => !_settings.OnModel;
            // Follow edges: adds an item bending the rows along chosen sides of the outline; with it
            // selected, a click in the canvas on a side adds / removes it.
            var follow = new ToolStripButton("Follow edges") {
                ToolTipText = "Bend the rows along chosen sides of the outline: adds an item following the next side; with it selected, click sides in the canvas to add or remove them. Follow reach, Snap to whole rows and Bend shapes are in the page's Layout group.",
                Visible = !sketch
            };
            // Adds a follow-edge item when NewItem returns one; the note is shown either way.
            follow.Click += delegate {
                string note;
                var f = FollowEdgesUi.NewItem(Canvas.Outline, _settings.FollowEdges, out note);
                if (f != null) Add(f);
                // With a layout that neither follows rows nor is generative, the note gains a hint
                // naming the current layout.
                SetStatus(_settings.FollowsLayout || _settings.IsGenerative ? note
                    : note + " (the " + EnumText.Of(_settings.Layout) + " layout has no rows to bend: use Square, Hex, Staggered or Voronoi)");
            };
            FollowButtonForTest = follow;
            // Same pattern as the generator helper, plus an optional applies test stored in needs
            // for the opening handler.
            Action<string, Func<Vec2, Modifier>, Func<bool>> addMod_ = delegate(
                    string label, Func<Vec2, Modifier> make, Func<bool> applies) {
                ToolStripItem item = addMod.DropDownItems.Add(label, null,
                    delegate {
                        Modifier m = make(Canvas.ViewCenter);
                        // Numbered by the modifier count plus one, e.g. "Noise 3" when two
                        // modifiers exist.
                        m.Name = label + " " + (_settings.Modifiers.Count + 1);
                        Add(m);
                    });
                if (applies != null) needs.Add((item, applies));
            };
            addMod_("Point attractor", c => new PointAttractor { X = c.X, Y = c.Y }, modelBody);
            addMod_("Line attractor", c => new LineAttractor {
                X1 = c.X - 30, Y1 = c.Y - 15, X2 = c.X + 30, Y2 = c.Y + 15
            }, modelBody);
            addMod_("Linear gradient", c => new LinearGradient {
                X1 = c.X - 40, Y1 = c.Y, X2 = c.X + 40, Y2 = c.Y, NearValue = 100, FarValue = 30
            }, modelBody);
            addMod_("Edge distance", c => new EdgeDistance { NearValue = 40, FarValue = 100,
                MeasuredFrom = EdgeMeasure.Margin }, modelBody);
            // A point attractor retargeted at spacing, offered only when the settings offer the
            // Spacing target.
            addMod_("Spacing: denser at a point",
                c => new PointAttractor { X = c.X, Y = c.Y, Target = ModifierTarget.Spacing,
                    NearValue = 40, FarValue = 120 }, () => _settings.Offers(ModifierTarget.Spacing));
            addMod_("Noise", c => new NoiseField { NearValue = 110, FarValue = 40 }, null);
            addMod_("Formula", c => new FormulaField { NearValue = 100, FarValue = 40 }, modelBody);
            // Along the curves of a generator (the first one by default — pick which in the modifier's
            // Generator list).
            addMod_("Distance to generator curves",
                c => new CurveDistance {
                    Generator = _settings.Generators.FirstOrDefault()?.Name ?? "",
                    Distance = 10, NearValue = 40, FarValue = 100
                }, () => _settings.IsGenerative);
            addMod_("Part: curvature", c => new SurfaceField { Quantity = SurfaceQuantity.Curvature,
                From = 0, To = 20, NearValue = 40, FarValue = 100 }, null);
            addMod_("Part: draft (pull +Y)", c => new SurfaceField { Quantity = SurfaceQuantity.Draft,
                Axis = ModelAxis.Y, From = 10, To = 0, NearValue = 0, FarValue = 100,
                Target = ModifierTarget.Visibility }, null);
            addMod_("Part: height along Y", c => new SurfaceField { Quantity = SurfaceQuantity.Height,
                Axis = ModelAxis.Y, From = 0, To = 100, NearValue = 100, FarValue = 40 }, null);
            // The image entry is built directly, not through addMod_, because the file is picked
            // at click time and may yield nothing.
            needs.Add((addMod.DropDownItems.Add("Image… (bright = full size)", null,
                delegate {
                    var field = ModifierUi.ImageFromFile(Canvas.Outline, Canvas.ViewCenter,
                        t => { _status.Text = t; });
                    if (field == null) return;
                    // Near and far values are set after loading so bright areas give full size and
                    // dark ones 30.
                    field.NearValue = 100; field.FarValue = 30;
                    field.Name = "Image " + (_settings.Modifiers.Count + 1);
                    Add(field);
                }), modelBody));
            // Keep-outs are placed around the view centre; their count plus one numbers their
            // names.
            ToolStripDropDownButton addZone = new ToolStripDropDownButton("+ Keep-out") {
                ToolTipText = "An area the pattern leaves free"
            };
            addZone.DropDownItems.Add("Rectangle", null,
                delegate {
                    Vec2 vc = Canvas.ViewCenter;
                    // A 30 × 20 rectangle centred on the view: X from vc.X − 15 to vc.X + 15, Y
                    // from vc.Y − 10 to vc.Y + 10.
                    Add(new KeepOutRectangle { X1 = vc.X - 15, Y1 = vc.Y - 10, X2 = vc.X + 15, Y2 = vc.Y + 10,
                        Name = "Keep-out rectangle " + (_settings.KeepOuts.Count + 1) });
                });
            addZone.DropDownItems.Add("Circle", null,
                delegate {
                    Vec2 vc = Canvas.ViewCenter;
                    Add(new KeepOutCircle { X = vc.X, Y = vc.Y, Name = "Keep-out circle " + (_settings.KeepOuts.Count + 1) });
                });
            _remove = new ToolStripButton("✕ Remove") { Enabled = false, ToolTipText = "Remove the selected generator / modifier / keep-out" };
            _remove.Click += delegate { RemoveSelected(); };
            // Up and Down stay disabled except for generators and modifiers, the only lists
            // MoveSelected reorders.
            _up = new ToolStripButton("▲") { Enabled = false, ToolTipText = "Move up (generators: higher priority for Overlaps; modifiers: applied earlier)" };
            _down = new ToolStripButton("▼") { Enabled = false, ToolTipText = "Move down" };
            _up.Click += delegate { MoveSelected(-1); };
            _down.Click += delegate { MoveSelected(1); };
            PanelChrome.With(addGen, PanelGlyph.Generator, grid);
            PanelChrome.With(addMod, PanelGlyph.Modifier, grid);
            PanelChrome.With(follow, PanelGlyph.Follow, grid);
            PanelChrome.With(addZone, PanelGlyph.KeepOut, grid);
            PanelChrome.IconOnly(_remove, PanelGlyph.Remove, grid);
            PanelChrome.IconOnly(_up, PanelGlyph.Up, grid);
            PanelChrome.IconOnly(_down, PanelGlyph.Down, grid);
            grid.Items.AddRange(new ToolStripItem[] { addGen, addMod, follow, addZone,
                new ToolStripSeparator(), _remove, _up, _down });
            _addGen = addGen;
            _follow = follow;
            _addZone = addZone;
            // In a Sketch pattern modifiers and keep-outs cannot be added at all, and _grid0Hidden
            // makes the editor hide its point, size and body groups.
            if (sketch) { addMod.Visible = addZone.Visible = false; _grid0Hidden = true; }

            // Settings are given at construction so the canvas has something to compose before the
            // first Recompose.
            Canvas = new GuardedPatternCanvas { Dock = DockStyle.Fill, Settings = settings };
            fitView.Click += delegate { Canvas.FitView(); };
            // Objects the canvas reports that are not listed here clear the selection instead of
            // selecting them.
            Canvas.SelectionRequested += delegate(Object o) {
                // only the listed items (incl. the mapped sketch entry) get selected from the canvas
                Fill(o != null && IndexOf(o) >= 0 ? o : null);
            };

            _items = new ListBox { Dock = DockStyle.Bottom, Height = 76, IntegralHeight = false };
            PanelChrome.IconList(_items,
                o => GlyphOf((o as Item)?.Target));
            // Ignored while Fill or RefreshTexts rebuild the rows; those callers update the editor
            // themselves.
            _items.SelectedIndexChanged += delegate { if (!_filling) ShowSelected(); };

            _grid = new ObjectEditor(EditorScope.Pattern) { Dock = DockStyle.Bottom, Height = 220, Visible = false };
            // The category names must match the editor's category texts exactly, digits included.
            if (_grid0Hidden)
                foreach (var c in new[] { "3 Points", "4 Size and rotation", "5 Body" })
                    _grid.HiddenCategories.Add(c);
            // offer only the modifier targets the settings support
            _grid.ValueOffered = (p, v) => !(v is ModifierTarget t) || _settings.Offers(t);
            // Mask list → the mask names of the modifiers; CurveDistance's Generator list → the
            // names of the generators.
            _grid.Choices = delegate(System.ComponentModel.PropertyDescriptor p) {
                // The current editor target is passed along with the modifiers for the mask names
                // offered.
                if (p.Name == "MaskName") return ModifierStack.MaskNames(_settings.Modifiers, _grid.Target);
                // An empty first choice, then each non-blank generator name once; example:
                // generators named A, A and blank give "", "A".
                if (p.Name == "Generator" && p.ComponentType == typeof(CurveDistance))
                    return new[] { "" }.Concat(_settings.Generators
                        .Where(g => !string.IsNullOrWhiteSpace(g.Name)).Select(g => g.Name).Distinct());
                // Null leaves the property with the editor's normal choices.
                return null;
            };
            // Labels are refreshed first so the list shows an edited name before listeners react.
            _grid.ValueChanged += delegate { RefreshTexts(); Raise(); };
            _status = new StatusChips();
            // The help lines are joined with line breaks; Sketch patterns get one more line about
            // dragging curves.
            _header = new PanelHeader(0, "Pattern Mapper",
                _kind == PatternKind.Body ? "pattern-bodies" : "pattern-mapper",
                string.Join(Environment.NewLine, new[] {
                    "Drag empty space: move the pattern",
                    "Drag a handle: edit a modifier or keep-out",
                    "Right or middle drag: pan",
                    "Wheel: zoom · Ctrl + wheel: turn · Shift + wheel: scale",
                    "Double-click: fit the view"
                }.Concat(sketch
                    ? new[] { "A generator's curves: drag to move it, Ctrl / Shift + wheel turn / scale it" }
                    : new string[0])));
            // Pull-direction report, under the tiles: one row per shape that gets stuck; a click on a
            // row raises PullRowPicked. Hidden until a report exists.
            _pull = new ListBox { Dock = DockStyle.Bottom, Height = 92, IntegralHeight = false,
                HorizontalScrollbar = true, Visible = false };
            // Ignored while ShowPull rebuilds the rows, so clearing or refilling does not raise
            // PullRowPicked.
            _pull.SelectedIndexChanged += delegate {
                if (_filling) return;
                var l = _pull.SelectedItem as PullLine;
                // Summary lines carry no row, so clicking them raises nothing.
                if (l?.Row != null) PullRowPicked?.Invoke(l.Row);
            };
            // Presets and fitting are not offered for Sketch patterns.
            if (sketch) { _presets.Visible = fit.Visible = false; }
            // Docking is laid out from the last control added to the first, so the header is
            // outermost, the bottom-docked status, pull report, editor and item list stack upward
            // in reverse order of adding, and the canvas added first fills what is left.
            Controls.Add(Canvas);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
            Controls.Add(_items);
            Controls.Add(_grid);
            Controls.Add(_pull);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
            Controls.Add(_status);
            Controls.Add(grid);
            Controls.Add(top);
            Controls.Add(_header);
            // The initial fill selects nothing, which also hides the editor through ShowSelected.
            Fill(null);
            ShowForMapping();
            // Recompose runs before ShowStats, which reads the canvas's error and stats.
            Canvas.Recompose();
            ShowStats();
        }

        /// <summary>
        /// Called again after each settings swap and refresh, because placing on the model hides
        /// the adding and fitting controls.
        /// </summary>
        private void ShowForMapping() {
            bool sketch = _kind == PatternKind.Sketch;
            bool diagram = !_settings.OnModel;
            _addGen.Visible = diagram;
            _follow.Visible = diagram && !sketch;
            _addZone.Visible = diagram && !sketch;
            // Fit is hidden when on the model or for Sketch, even though the Sketch check in the
            // constructor already hid it.
            _fit.Visible = diagram && !sketch;
            _paintMap.Visible = diagram;
            // The header shows the kind, plus the mode for every kind but Path.
            _header.Mode = EnumText.Of(_kind) +
                (_kind == PatternKind.Path ? "" : " · " + EnumText.Of(_settings.Mode));
        }

        /// <summary>
        /// Checks run in this order, so an object matching several types gets the first glyph that
        /// applies.
        /// </summary>
        private static PanelGlyph? GlyphOf(Object o) {
            if (o is PointGenerator) return PanelGlyph.Generator;
            if (o is FollowEdge) return PanelGlyph.Follow;
            if (o is KeepOutZone) return PanelGlyph.KeepOut;
            if (o is Modifier) return PanelGlyph.Modifier;
            if (o is MappedSketchItem) return PanelGlyph.Sketch;
            return null;
        }

        /// <summary>Names of the entries currently offered: the add buttons shown plus the modifiers
        /// offered here — for the kind-fit tests.</summary>
        internal string[] OfferedForTest() {
            // the drop-down items only get their Visible updated when opened: refresh before reading
            foreach (var n in _modNeeds) n.Item.Visible = n.Applies();
            return new[] { _addGen, _follow, _addZone, _fit, _paintMap }
                .Where(i => i.Available).Select(i => i.Text)
                .Concat(ModifierMenuForTest.DropDownItems.Cast<ToolStripItem>().Where(i => i.Available)
                    .Select(i => "+ " + i.Text)).ToArray();
        }

        private List<(ToolStripItem Item, Func<bool> Applies)> _modNeeds;
        private ToolStripItem _addGen;
        private ToolStripItem _follow;
        private ToolStripItem _addZone;
        /// <summary>
        /// Only for a non-Sketch pattern placed OnModel: generators, follow-edges and keep-outs are
        /// always flagged then, modifiers unless ActsOnModel accepts them.
        /// </summary>
        private bool Unused(Object o) {
            if (!(_settings.OnModel && _kind != PatternKind.Sketch)) return false;
            if (o is PointGenerator || o is FollowEdge || o is KeepOutZone) return true;
            var m = o as Modifier;
            return m != null && !PatternSettings.ActsOnModel(m);
        }
        private readonly ListBox _pull;
        public event Action<PullReportRow> PullRowPicked;
        /// <summary>
        /// Null is stored as an empty text.
        /// </summary>
        public void SetStatus(string text) { _status.Text = text ?? ""; }
        /// <summary>The rows that are out in the last preview (null → hide the report).</summary>
        public void ShowPull(PullResult r) {
            // The previous _filling value is restored afterwards, so a call made while a fill is
            // running keeps the outer fill's state.
            bool f = _filling; _filling = true;
            try {
                _pull.Items.Clear();
                _pull.Visible = r != null;
                if (r == null) return;
                // Example: 12 built with noun "body" gives "Pull direction, last preview: 12
                // bodies can leave the mould"; each Along pair is appended as its second part,
                // then its first.
                _pull.Items.Add(new PullLine { Text = "Pull direction, last preview: " + r.Built + " " +
                    (r.Noun == "body" ? "bodies" : "shape(s)") + " can leave the mould" +
                    (r.Along.Count > 0 ? " — " + string.Join("; ", r.Along.Select(a => a.Item2 + " " + a.Item1)) : "") });
                if (r.Rows.Count == 0) _pull.Items.Add(new PullLine { Text = "Nothing left out." });
                foreach (var x in r.Rows) {
                    // Every row is marked "(built anyway)" when the report's BuiltAnyway is above
                    // zero, otherwise "(left out)".
                    _pull.Items.Add(new PullLine { Text = "✕ " + x.Count + " × " + x.Text +
                        (r.BuiltAnyway > 0 ? " (built anyway)" : " (left out)"), Row = x });
                    // The suggestion line links to the same row, so clicking it picks that row
                    // too.
                    if (!string.IsNullOrEmpty(x.Suggestion))
                        _pull.Items.Add(new PullLine { Text = "      → " + x.Suggestion, Row = x });
                }
            } finally { _filling = f; }
        }
        /// <summary>A report row: its text and the report row it links to (none for the summary lines).</summary>
        private sealed class PullLine { public string Text; public PullReportRow Row; public override string ToString() { return Text; } }
        internal string[] PullLinesForTest {
            // Empty when the report is hidden, even if old lines remain.
            get { return !_pull.Visible ? new string[0] : _pull.Items.Cast<object>().Select(o => o.ToString()).ToArray(); }
        }
        internal string StatusForTest { get { return _status.Text; } }

        /// <summary>
        /// The editor values are refreshed first, then the visibility, labels, composition and
        /// status, with the status last because it reads the new composition.
        /// </summary>
        public void RefreshView() {
            _grid.RefreshValues();
            ShowForMapping();
            RefreshTexts();
            Canvas.Recompose();
            ShowStats();
        }

        /// <summary>
        /// Notes are collected only when the canvas has no error; the mask check is skipped for
        /// Sketch patterns.
        /// </summary>
        private void ShowStats() {
            string slow = Canvas.Error == null && Canvas.Stats != null
                ? Canvas.Settings?.SlowWallsNote(Canvas.Stats.Kept) : null;
            string masks = Canvas.Error == null && _kind != PatternKind.Sketch
                ? ModifierStack.MissingMasks(_settings.Modifiers) : null;
            string unused = Canvas.Error == null ? _settings.OnModelUnused() : null;
            // The non-null notes are joined with " · "; an empty join becomes null so no warning
            // is shown.
            string note = string.Join(" · ", new[] { slow, masks, unused }.Where(n => n != null));
            if (note.Length == 0) note = null;
            // Red for an error, orange when there is any note, grey otherwise.
            _status.ForeColor = Canvas.Error != null ? Color.Firebrick
                : note != null ? Color.DarkOrange : SystemColors.GrayText;
            // Example: stats text S, a fit note F and one note N give "S · F · ⚠ N"; an error
            // replaces all of it with "⚠" and the error.
            _status.Text = Canvas.Error != null ? "⚠ " + Canvas.Error
                : Canvas.Stats?.ToString() + (Canvas.FitNote != null ? " · " + Canvas.FitNote : "")
                + (note != null ? " · ⚠ " + note : "");
        }

        /// <summary>
        /// Does nothing when no listener is attached.
        /// </summary>
        private void Raise() {
            if (SettingsChanged != null) SettingsChanged();
        }

        /// <summary>The listed items: the mapped sketch first (when it maps), then generators,
        /// follow-edges, modifiers, keep-outs.</summary>
        private IEnumerable<Object> Items() {
            // This order fixes the row indexes that IndexOf and the Settings setter rely on.
            foreach (Object o in MappedSketch()) yield return o;
            foreach (Object o in _settings.Generators) yield return o;
            foreach (Object o in _settings.FollowEdges) yield return o;
            foreach (Object o in _settings.Modifiers) yield return o;
            foreach (Object o in _settings.KeepOuts) yield return o;
        }

        private IEnumerable<Object> MappedSketch() {
            // No sketch row unless the settings map a sketch.
            if (!_settings.MapsSketch) yield break;
            // A new row object is made only when the settings object has changed, so each settings
            // keeps one stable row.
            if (_sketchItem == null || _sketchItem.Settings != _settings)
                _sketchItem = new MappedSketchItem { Settings = _settings };
            yield return _sketchItem;
        }

        /// <summary>
        /// Compares by reference and gives −1 for anything not listed.
        /// </summary>
        private int IndexOf(Object o) {
            return Items().ToList().FindIndex(x => x == o);
        }

        /// <summary>
        /// True while rows are being rebuilt; selection handlers check it to stay quiet.
        /// </summary>
        private bool _filling;
        private sealed class Item {
            public Object Target;
            public PatternPanel Owner;
            /// <summary>
            /// The label is the target's own text, marked when the entry has no effect with On
            /// model.
            /// </summary>
            public override string ToString() {
                return Target + (Owner != null && Owner.Unused(Target) ? "   — not used with On model" : "");
            }
        }
        private sealed class GuardedPatternCanvas : PatternCanvas {
            /// <summary>
            /// An exception in the canvas's message handling is logged under "Pattern Mapper"
            /// instead of reaching the message loop.
            /// </summary>
            protected override void WndProc(ref Message m) {
                try { base.WndProc(ref m); } catch (Exception e) { Log.Error("Pattern Mapper", "canvas", e); }
            }
        }

        /// <summary>
        /// Rebuilds every row from Items() and selects the given object, or nothing when it is null
        /// or no longer listed.
        /// </summary>
        private void Fill(Object select) {
            _filling = true;
            try {
                // BeginUpdate / EndUpdate hold back redrawing while the rows are replaced.
                _items.BeginUpdate();
                _items.Items.Clear();
                foreach (Object o in Items()) _items.Items.Add(new Item { Target = o, Owner = this });
                _items.EndUpdate();
                _items.SelectedIndex = select == null ? -1 : IndexOf(select);
            } finally { _filling = false; }
            // Called once after the guard is lifted, because the selection change inside the guard
            // was muted.
            ShowSelected();
        }

        /// <summary>Refresh the item labels (without firing SelectedIndexChanged).</summary>
        private void RefreshTexts() {
            _filling = true;
            try {
                // Putting each row back into its own slot makes the list read its label again,
                // which picks up renames and the On-model marker.
                for (int i = 0; i < _items.Items.Count; i++) _items.Items[i] = _items.Items[i];
            } finally { _filling = false; }
        }

        /// <summary>
        /// Syncs the editor, the canvas highlight and the button states with the selected row.
        /// </summary>
        private void ShowSelected() {
            Object o = (_items.SelectedItem as Item)?.Target;
            // the mapped-sketch row is the sketch's placement, not an editor item
            bool sketch = o is MappedSketchItem;
            // The mapped-sketch row leaves the editor empty and hidden and highlights nothing on
            // the canvas.
            _grid.Target = sketch ? null : o;
            _grid.Visible = o != null && !sketch;
            Canvas.Selected = sketch ? null : o;
            // Remove works for every row, the sketch row included.
            _remove.Enabled = o != null;
            _up.Enabled = _down.Enabled = o is PointGenerator || o is Modifier;
        }

        // ---------------------------------------------------------------- list operations

        /// <summary>The item row currently selected (null when none).</summary>
        internal Object SelectedItem { get { return (_items.SelectedItem as Item)?.Target; } }

        /// <summary>Add a generator and select it, as the "+ Generator" menu does.</summary>
        internal void AddGenerator(PointGenerator g) { Add(g); }

        /// <summary>Refill the list with the given item selected.</summary>
        internal void ShowItem(Object select) { Fill(select); }

        /// <summary>
        /// Moves the selected generator or modifier one place; anything else, or a move past either
        /// end, changes nothing and raises no event.
        /// </summary>
        private void MoveSelected(int step) {
            Object o = (_items.SelectedItem as Item)?.Target;
            bool moved = o is PointGenerator ? Move(_settings.Generators, (PointGenerator)o, step)
                       : o is Modifier && Move(_settings.Modifiers, (Modifier)o, step);
            if (!moved) return;
            // Refilling with the same object keeps it selected at its new place.
            Fill(o);
            Raise();
        }

        /// <summary>
        /// Example: list [a, b, c] with b and step −1: from = 1, to = 0, giving [b, a, c]; c with
        /// step +1 gives to = 3 = Count, so nothing moves.
        /// </summary>
        private static bool Move<T>(List<T> list, T item, int step) {
            int from = list.IndexOf(item);
            int to = from + step;
            if (from < 0 || to < 0 || to >= list.Count) return false;
            list.RemoveAt(from);
            list.Insert(to, item);
            return true;
        }

        /// <summary>The paths for the paint map: every piece of the shapes not hidden or overlapped
        /// (closed rings wrapped), and a small cross for a shape cropped to nothing.</summary>
        private IEnumerable<Vec2[]> PaintOverlay() {
            // A missing composition gives no paths.
            foreach (ComposedShape cs in Canvas.Composed ?? new List<ComposedShape>()) {
                // Hidden and overlapped shapes are left out of the map.
                if (cs.Fate == ShapeFate.Hidden || cs.Fate == ShapeFate.Overlap) continue;
                if (cs.Pieces.Count == 0) {     // cropped to nothing → a cross at its centre
                    // Two crossing strokes of length 1, each reaching 0.5 either side of the
                    // centre.
                    yield return new[] { cs.Center - new Vec2(0.5, 0), cs.Center + new Vec2(0.5, 0) };
                    yield return new[] { cs.Center - new Vec2(0, 0.5), cs.Center + new Vec2(0, 0.5) };
                }
                // Example: a closed piece with four points yields five, the first repeated at the
                // end; open pieces and closed ones with two points or fewer pass as they are.
                foreach (Piece2D pc in cs.Pieces)
                    yield return pc.Closed && pc.Points.Length > 2
                        ? pc.Points.Concat(new[] { pc.Points[0] }).ToArray() // closed ring: wrap so the paint-map traces it as one
                        : pc.Points;
            }
        }

        /// <summary>
        /// Routes the object to its list by type, refills with it selected and raises
        /// SettingsChanged.
        /// </summary>
        private void Add(Object item) {
            if (item is Modifier) _settings.Modifiers.Add((Modifier)item);
            else if (item is KeepOutZone) _settings.KeepOuts.Add((KeepOutZone)item);
            else if (item is FollowEdge) _settings.FollowEdges.Add((FollowEdge)item);
            else if (item is PointGenerator) { _settings.Generators.Add((PointGenerator)item);
                // Adding a generator outside Sketch switches the layout to Generative, which
                // generators rely on.
                if (_settings.Kind != PatternKind.Sketch) _settings.Layout = PatternLayout.Generative; }
            Fill(item);
            Raise();
        }

        /// <summary>
        /// Removes the selected entry from its list; with nothing selected it returns before
        /// refilling or raising.
        /// </summary>
        private void RemoveSelected() {
            Object o = (_items.SelectedItem as Item)?.Target;
            if (o is Modifier) _settings.Modifiers.Remove((Modifier)o);
            else if (o is KeepOutZone) _settings.KeepOuts.Remove((KeepOutZone)o);
            else if (o is PointGenerator) _settings.Generators.Remove((PointGenerator)o);
            else if (o is FollowEdge) _settings.FollowEdges.Remove((FollowEdge)o);
            else if (o is MappedSketchItem) { _settings.SketchCurves.Clear(); _settings.SketchName = ""; }
            else return;
            // Refilled with nothing selected, which also hides the editor.
            Fill(null);
            Raise();
        }

        // ---------------------------------------------------------------- presets

        private readonly ToolStripItem _paintMap;
        private readonly ToolStripItem _fit;

        /// <summary>
        /// Rebuilt on each opening: the built-ins of this kind, then the user's readable files of
        /// this kind, then the save and folder commands.
        /// </summary>
        private void FillPresets() {
            _presets.DropDownItems.Clear();
            // Item2 is called once here only to read the kind, and again on click to get a fresh
            // preset.
            foreach (var p in Presets.BuiltIn.Where(x => x.Item2().Kind == _kind)) {
                var create = p.Item2;
                _presets.DropDownItems.Add(p.Item1, null,
                    delegate { ApplyPreset(create()); });
            }
            // the user's own, offered when their file's kind fits; unreadable files are left out
            var mine = Presets.User().Where(u => KindOf(u.Item2) == _kind).ToList();
            // The separator appears only when at least one user preset is listed.
            if (mine.Count > 0) _presets.DropDownItems.Add(new ToolStripSeparator());
            foreach (var u in mine) {
                var path = u.Item2;
                _presets.DropDownItems.Add(u.Item1, null, delegate {
                    // The file is read again on click; a read or parse failure is shown in the
                    // status line.
                    Try(delegate { ApplyPreset(PatternSettings.FromXml(File.ReadAllText(path))); });
                });
            }
            _presets.DropDownItems.Add(new ToolStripSeparator());
            _presets.DropDownItems.Add("Save current as preset…", null, delegate {
                // The folder is created first so the dialog can start in it.
                Directory.CreateDirectory(Presets.UserFolder);
                SaveFile(Presets.UserFolder);
            });
            _presets.DropDownItems.Add("Open preset folder", null, delegate {
                Directory.CreateDirectory(Presets.UserFolder);
                // Opens the folder through the shell.
                System.Diagnostics.Process.Start(Presets.UserFolder);
            });
        }

        /// <summary>
        /// Any read or parse error gives null, which matches no kind.
        /// </summary>
        private static PatternKind? KindOf(string path) {
            try { return PatternSettings.FromXml(File.ReadAllText(path)).Kind; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The preset is applied to a clone, so the current settings stay unchanged until the new
        /// object is taken up; the panel's own kind is passed along.
        /// </summary>
        internal void ApplyPreset(PatternSettings preset) {
            var settings = _settings.Clone();
            settings.ApplyPreset(preset, _kind);              // kind stays with the target
            if (SettingsReplaced != null) SettingsReplaced(settings);
        }

        /// <summary>Test seam: the i-th built-in preset of the current kind's list, as the menu does.</summary>
        internal void PresetForTest(int i) {
            // Uses the same filter and order as the menu; ElementAt throws when i is out of range.
            ApplyPreset(Presets.BuiltIn.Where(x => x.Item2().Kind == _kind).ElementAt(i).Item2());
        }

        /// <summary>
        /// Shows the open dialog; a cancel does nothing, and read or parse errors end up in the
        /// status line.
        /// </summary>
        private void OpenFile() {
            using (var dlg = new OpenFileDialog { Filter = "Pattern (*.swpattern)|*.swpattern" }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Try(() => {
                    // Passed on as read, unlike a preset, which is merged into a clone of the
                    // current settings.
                    var p = PatternSettings.FromXml(File.ReadAllText(dlg.FileName));
                    // the host does the replace, like the preset menu — the panel only announces it
                    if (SettingsReplaced != null) SettingsReplaced(p);
                });
            }
        }

        /// <summary>
        /// A folder means a user preset: the dialog starts there with the name "My pattern";
        /// otherwise it suggests "pattern".
        /// </summary>
        private void SaveFile(string folder) {
            using (var dlg = new SaveFileDialog {
                Filter = "Pattern (*.swpattern)|*.swpattern",
                FileName = (folder != null ? "My pattern" : "pattern") + ".swpattern"
            }) {
                if (folder != null) dlg.InitialDirectory = folder;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The current settings are written as XML; a write error is reported in the status
                // line.
                Try(() => File.WriteAllText(dlg.FileName, _settings.ToXml()));
            }
        }

        /// <summary>
        /// Write the kept shapes and the outline as one flat SVG, framed by their bounds plus a margin.
        /// </summary>
        private void ExportSvg() {
            // Nothing happens when there is no composition yet.
            if (Canvas.Composed == null) return;
            using (var dlg = new SaveFileDialog { Filter = "SVG|*.svg", FileName = "pattern.svg" }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Try(() => {
                    // Only kept shapes are written; hidden, overlapped and other fates are left
                    // out.
                    var cut = Canvas.Composed.Where(c => c.Fate == ShapeFate.Kept).ToList();
                    IEnumerable<Vec2> pts = cut.SelectMany(c => c.Pieces.SelectMany(p => p.Points));
                    // The outline loops count toward the bounds, so the frame holds the whole part
                    // even where no shapes sit.
                    if (Canvas.Outline != null) pts = pts.Concat(Canvas.Outline.Loops.SelectMany(l => l));
                    var all = pts.ToList();
                    // Thrown inside Try, so it shows as "⚠ Nothing to export." in the status line.
                    if (all.Count == 0) throw new InvalidOperationException("Nothing to export.");
                    const double marginMm = 2;
                    // The frame is the bounding box plus 2 mm each side; example: X from 10 to 50
                    // gives lo.X = 8 and hi.X = 52.
                    var lo = new Vec2(all.Min(p => p.X) - marginMm, all.Min(p => p.Y) - marginMm);
                    var hi = new Vec2(all.Max(p => p.X) + marginMm, all.Max(p => p.Y) + marginMm);
                    File.WriteAllText(dlg.FileName, PatternComposer.ToSvg(cut, Canvas.Outline, lo, hi));
                    SetStatus(string.Format("Wrote {0} shapes to {1} (flat, as shown in the canvas).", cut.Count, Path.GetFileName(dlg.FileName)));
                });
            }
        }

        /// <summary>
        /// Turns any exception into a "⚠" status message instead of letting it escape.
        /// </summary>
        private void Try(Action a) {
            try { a(); }
            catch (Exception e) { SetStatus("⚠ " + e.Message); }
        }

        /// <summary>Measure the pitch and set the rotation and offset from the outline, then announce
        /// the change.</summary>
        internal void FitPattern(Boolean fill, Boolean rotate) {
            // Refuses with a status message when the outline is missing or empty, the layout is
            // Generative or rows follow edges; these checks run before any work.
            if (Canvas.Outline == null || Canvas.Outline.IsEmpty) {
                SetStatus("Pick faces first: the fit needs their outline.");
                return;
            }
            if (_settings.IsGenerative) {
                SetStatus("Fit pattern: not for Generative (each generator places its own points).");
                return;
            }
            if (_settings.Follows) {
                SetStatus("Fit pattern: not with Follow edges (the rows are bent onto the sides already).");
                return;
            }
            try {
                Cursor = Cursors.WaitCursor;
                string note;
                // Fits a clone, then copies back only the pitch, rotation and offsets, so no other
                // setting changes.
                PatternSettings edited = PatternFit.Fit(_settings.Clone(), Canvas.Outline, fill, rotate, Canvas.Composer(), out note);
                _settings.Pitch = edited.Pitch;
                _settings.Rotation = edited.Rotation;
                _settings.OffsetX = edited.OffsetX;
                _settings.OffsetY = edited.OffsetY;
                // SettingsChanged is raised before the fit's note is shown.
                Raise();
                SetStatus(note);
            } catch (Exception e) {
                SetStatus("Fit: " + e.Message);
            } finally {
                // The cursor is restored even when the fit throws.
                Cursor = Cursors.Default;
            }
        }

        // test seams
        internal void AddForTest(string kind) {
            // Any kind string other than keepout, edgerows or fill adds a Noise modifier.
            if (kind == "keepout") Add(new KeepOutCircle { X = Canvas.ViewCenter.X, Y = Canvas.ViewCenter.Y, Name = "Keep-out circle" });
            else if (kind == "edgerows") Add(new GenOffsets { Name = "Edge rows", RowSpacing = 5, Count = 2, Spacing = 5 });
            else if (kind == "fill") Add(new GenFill { Name = "Fill", Spacing = 5, SizePercent = 70 });
            else Add(new NoiseField { NearValue = 110, FarValue = 40, Name = "Noise" });
        }
        internal void RemoveSelectedForTest() { RemoveSelected(); }
        /// <summary>Test-only: add an item row (generator / modifier / keep-out) exactly as the panel's
        /// "+" buttons do.</summary>
        internal void AddItemForTest(Object item) { Add(item); }
        internal ToolStripDropDownButton ModifierMenuForTest { get; private set; }
        internal ToolStripButton FollowButtonForTest { get; private set; }
        internal ObjectEditor EditorForTest { get { return _grid; } }
        internal ListBox ItemsForTest { get { return _items; } }
    }
}
