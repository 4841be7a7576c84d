/*
 * Hosts the pattern editor's right-hand panel: two toolbars, a canvas, a hidden-until-filled
 * report box, the item list and a property grid, all built once in the constructor. The panel
 * edits the PatternSettings object it was handed in place. Add, Remove and the row gestures change
 * the settings lists, rebuild the list through Fill and then raise SettingsChanged. Whole-pattern
 * replacements from files and presets raise SettingsReplaced instead; when the host then assigns
 * Settings, the setter re-points the canvas and refills the list. A shared _filling flag keeps the
 * list's and the report's selection handlers from reacting while they are being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The right side of the pattern task page: the layout toolbar, a preview of the
    /// mapped pattern, a toolbar that adds the next kind of item, the list of what is
    /// applied and the grid of its properties.
    /// </summary>
    internal sealed class PatternPanel : UserControl
    {
        /// <summary>A curve row referencing the drawing's sketch, placed like any other.</summary>
        private sealed class MappedSketchItem
        {
            /// <summary>
            /// Holds the very settings object this row was made for; MappedSketch compares it by
            /// reference to decide whether the row can be reused.
            /// </summary>
            public PatternSettings Settings;

            public override string ToString()
                => "✎ Sketch '" + Settings.SketchName + "'  → placed by Placement on the page";
        }

        /// <summary>One report line: which shape, how many, and the actions found for it.</summary>
        private sealed class PullLine
        {
            public string Text;
            /// <summary>Set when the line is one shape's finding: clicking it selects that shape.</summary>
            public PullReportRow Row;
            public override string ToString() => Text;
        }

        /// <summary>
        /// Wraps each listed target so the row text can carry the On-model note; Target is the
        /// settings object itself, and the list is always searched by reference.
        /// </summary>
        private sealed class Item
        {
            public object Target;
            public PatternPanel Owner;

            /// <summary>
            /// Owner is asked on every ToString call, so when RefreshTexts reassigns the rows, a
            /// change of On model shows without a refill.
            /// </summary>
            public override string ToString()
                => Target.ToString() + (Owner != null && Owner.Unused(Target) ? "   — not used with On model" : "");
        }

        /// <summary>The canvas, with errors in its message handling logged rather than thrown on.</summary>
        private sealed class GuardedPatternCanvas : PatternCanvas
        {
            /// <summary>
            /// Any exception while the canvas handles a window message is logged under the Pattern
            /// Mapper source and swallowed, so the message loop keeps running; the message is not
            /// retried.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                try { base.WndProc(ref m); }
                catch (Exception e) { Log.Error("Pattern Mapper", "canvas", e); }
            }
        }

        /// <summary>
        /// Raised after each in-place edit the panel makes: add, remove, move, toggle, rename, a
        /// committed grid value or a fit. Slider drags only call LiveEdit and raise nothing until
        /// release.
        /// </summary>
        public event Action SettingsChanged;
        /// <summary>The toolbar asked to open/save/replace the whole pattern: the host page rebuilds from it.</summary>
        public event Action<PatternSettings> SettingsReplaced;
        /// <summary>
        /// The guarded subclass, created in the constructor; its Settings must be the same object
        /// as _settings, which the Settings setter keeps in step.
        /// </summary>
        public readonly PatternCanvas Canvas;

        private readonly ItemList _items;
        private readonly ObjectEditor _grid;
        private readonly StatusChips _status;
        private readonly PanelHeader _header;
        /// <summary>
        /// Set for the Sketch kind before the grid exists, then read once to hide the grid's point,
        /// size and body categories.
        /// </summary>
        private bool _grid0Hidden;
        private readonly ToolStripDropDownButton _presets;
        private PatternSettings _settings;
        /// <summary>
        /// True while the list or the report box is refilled or its rows are reassigned, so their
        /// SelectedIndexChanged handlers ignore selection changes made by the code.
        /// </summary>
        private bool _filling;
        private readonly PatternKind _kind;
        /// <summary>
        /// Cached row object, so a selected sketch row keeps its identity across refills of the
        /// same settings.
        /// </summary>
        private MappedSketchItem _sketchItem;
        private ToolStripItem _paintMap;
        private ToolStripItem _fit, _addGen, _follow;
        internal KeyHints Hints { get; private set; }
        private LowerPart _lower;
        /// <summary>
        /// Returned by ModifierMenu.Build; calling it updates the modifier dropdown's items for the
        /// current settings.
        /// </summary>
        private Action _modRefresh;
        internal SizeBar SizeBar { get; private set; }
        /// <summary>Shows the flat-only items only while the pattern is not on the model.</summary>
        private void ShowForMapping()
        {
            bool sketch = _kind == PatternKind.Sketch;
            // With On model set, the generator menu, follow, fit and paint map are hidden, and
            // Unused marks existing items of those kinds; clearing On model brings them back on
            // the next call.
            bool modifiable = !_settings.OnModel;
            _addGen.Visible = modifiable;
            // Follow and Fit stay hidden on a Sketch page even when flat, matching the
            // constructor's own hiding of them.
            _follow.Visible = modifiable && !sketch;
            _fit.Visible = modifiable && !sketch;
            _paintMap.Visible = modifiable;          // the map over the outline, for any kind
            // The header reads as kind and mode joined by " · "; a Path pattern shows its kind
            // alone.
            _header.Mode = EnumText.Of(_kind) + (_kind == PatternKind.Path
                ? "" : " · " + EnumText.Of(_settings.Mode));
        }

        /// <summary>
        /// Returns null for any other object. WireRows asks ModifierUi for a modifier's own glyph
        /// first and only falls back here otherwise.
        /// </summary>
        private static PanelGlyph? GlyphOf(object o)
            => o is PointGenerator ? PanelGlyph.Generator
             : o is FollowEdge ? PanelGlyph.Follow
             : o is KeepOutZone ? PanelGlyph.KeepOut
             : o is Modifier ? PanelGlyph.Modifier
             : o is MappedSketchItem ? PanelGlyph.Sketch : (PanelGlyph?)null;

        /// <summary>The tool items and modifier entries offered right now, by their texts
        /// (a modifier entry starts with "+ ").</summary>
        internal string[] OfferedForTest()
        {
            // Refreshed first, so each item's Available reflects the current settings rather than
            // the state when the menu last opened.
            _modRefresh();
            return new[] { _addGen, _follow, _fit, _paintMap }.Where(i => i.Available).Select(i => i.Text)
                .Concat(ModifierMenuForTest.DropDownItems.Cast<ToolStripItem>()
                    .Where(i => i.Available).Select(i => "+ " + i.Text))
                .ToArray();
        }

        /// <summary>True when an item with On model changes nothing (Minimum part distance decides).</summary>
        private bool Unused(object o)
            => _settings.OnModel && _kind != PatternKind.Sketch
               && (o is PointGenerator || o is FollowEdge || o is KeepOutZone
                   || (o is Modifier m && !PatternSettings.ActsOnModel(m)));

        public PatternSettings Settings
        {
            get => _settings;
            set
            {
                // The list refills from the new settings: remember the shape in front.
                var keep = (_items.SelectedItem as Item)?.Target;
                // An index is kept rather than the object, because the new settings hold different
                // objects. The row at the same position is reselected; with row 3 selected and
                // only two rows in the new list, ElementAtOrDefault yields null and nothing is
                // selected.
                var at = keep == null ? -1 : IndexOf(keep);
                _settings = value;
                // Undo swaps the settings object itself: the canvas's pools must follow
                // it, or the drags still edit the old generators through a new list.
                Canvas.Settings = value;
                // Runs before Fill, so the visible tools and the rows' unused notes already match
                // the new On model.
                ShowForMapping();
                Fill(at >= 0 ? Items().ElementAtOrDefault(at) : null);
            }
        }

        /// <summary>Shows a message in the status line.</summary>
        public void SetStatus(string text) { _status.Text = text ?? ""; }

        /// <summary>The report's lines, clickable back to the canvas: one per finding, the matching
        /// line underneath telling what is usually wrong and the fix. Hidden when there is no data.</summary>
        private readonly ListBox _pull;
        public event Action<PullReportRow> PullRowPicked;

        /// <summary>Fill the report box from the mould's head — the same text as the task
        /// page's, now clickable: each line selects the shape it names in the canvas.</summary>
        public void ShowPull(PullResult r)
        {
            // The previous flag is restored rather than cleared, so a call made during another
            // fill does not end that fill early.
            var was = _filling;
            _filling = true;
            try
            {
                _pull.Items.Clear();
                // A null result hides the box and leaves it empty; PullLinesForTest then returns
                // no lines.
                _pull.Visible = r != null;
                if (r == null) return;
                // The heading counts built shapes and says "bodies" only when the noun is body.
                // For example, 4 built with a noun other than body reads "4 shape(s) can leave the
                // mould", and each Along group follows as "count along", joined by "; ".
                _pull.Items.Add(new PullLine
                {
                    Text = "Pull direction, last preview: " + r.Built + " " + (r.Noun == "body" ? "bodies" : "shape(s)")
                        + " can leave the mould" + (r.Along.Count > 0
                            ? " — " + string.Join("; ", r.Along.Select(a => a.Count + " " + a.Along)) : "")
                });
                // Without findings, a single plain line follows the heading; neither it nor the
                // heading carries a Row, so clicking them does nothing.
                if (r.Rows.Count == 0) _pull.Items.Add(new PullLine { Text = "Nothing left out." });
                foreach (var x in r.Rows)
                {
                    // Every finding line gets the same suffix, chosen by the result as a whole:
                    // any BuiltAnyway count marks all of them "(built anyway)".
                    _pull.Items.Add(new PullLine
                    {
                        Text = "✕ " + x.Count + " × " + x.Text
                            + (r.BuiltAnyway > 0 ? " (built anyway)" : " (left out)"),
                        Row = x
                    });
                    // The suggestion line carries the same Row, so clicking either line picks the
                    // same shape.
                    if (!string.IsNullOrEmpty(x.Suggestion))
                        _pull.Items.Add(new PullLine { Text = "      → " + x.Suggestion, Row = x });
                }
            }
            finally { _filling = was; }
        }
        /// <summary>
        /// Empty while the box is hidden, even though items may still be listed.
        /// </summary>
        internal string[] PullLinesForTest
            => _pull.Visible ? _pull.Items.Cast<object>().Select(o => o.ToString()).ToArray() : new string[0];

        internal string StatusForTest => _status.Text;

        /// <summary>
        /// Order matters: grid values, tool visibility, row texts, then a recompose, so ShowStats
        /// reads the canvas's fresh Error, Stats and FitNote.
        /// </summary>
        public void RefreshView()
        {
            _grid.RefreshValues();
            ShowForMapping();
            RefreshTexts();
            Canvas.Recompose();
            ShowStats();
        }

        /// <summary>One status line: the count and how the mask holds, plus a warning —
        /// the canvas's error wins the colour, then a missing mask, then a slow wall.</summary>
        private void ShowStats()
        {
            // Each warning is null when it does not apply. None is worked out while the canvas has
            // an error, because the error then replaces the whole line.
            var slow = Canvas.Error == null && Canvas.Stats != null
                ? Canvas.Settings?.SlowWallsNote(Canvas.Stats.Kept) : null;
            // A modifier aimed at a Mask the list does not have acts on nothing — said, not silent.
            var missing = Canvas.Error == null && _kind != PatternKind.Sketch
                ? ModifierStack.MissingMasks(_settings.Modifiers) : null;
            var unused = Canvas.Error == null ? _settings.OnModelUnused() : null;
            // Example: a slow-walls note and an unused note give "slow · unused". With all three
            // null the joined text is empty, is turned into null, and the status stays grey.
            var warn = string.Join(" · ", new[] { slow, missing, unused }.Where(x => x != null));
            if (warn.Length == 0) warn = null;
            _status.ForeColor = Canvas.Error != null ? Color.Firebrick
                : warn != null ? Color.DarkOrange : SystemColors.GrayText;
            // Precedence: an error replaces everything; otherwise the stats come first, then the
            // fit note, then the warnings. A null Stats simply starts the line empty.
            _status.Text = Canvas.Error != null ? "⚠ " + Canvas.Error
                : Canvas.Stats?.ToString()
                  + (Canvas.FitNote != null ? " · " + Canvas.FitNote : "")
                  + (warn != null ? " · ⚠ " + warn : "");
        }

        /// <summary>
        /// The only place SettingsChanged fires; every caller changes the settings first.
        /// </summary>
        private void Raise() => SettingsChanged?.Invoke();

        public PatternPanel(PatternSettings settings)
        {
            _settings = settings;
            // _kind is set only here; later settings, whatever their own kind, are shown under
            // this page's kind.
            _kind = settings.Kind;
            Size = new Size(440, 640);
            BackColor = SystemColors.Window;

            var bar = PanelChrome.Bar();
            _presets = new ToolStripDropDownButton("Presets") { ToolTipText = "Built-in and your own starting points (placement, output and keep-outs stay; undo reverts)" };
            _presets.DropDownOpening += (_, __) => FillPresets();
            // A placeholder so the dropdown has an entry before it opens. FillPresets clears and
            // rebuilds it on each opening, so newly saved user presets appear.
            _presets.DropDownItems.Add("…");          // lazily filled; picking one replaces everything below

            var file = new ToolStripDropDownButton("File") { ToolTipText = "Open / save patterns (.swpattern), export the flat pattern as SVG" };
            file.DropDownItems.Add("Open pattern…", null, (_, __) => OpenFile());
            file.DropDownItems.Add("Save pattern…", null, (_, __) => SaveFile(null));
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("Export SVG… (flat, as in the canvas)", null, (_, __) => ExportSvg());
            // Kept so ShowForMapping can hide it under On model. The export takes the outline, the
            // mode and the PaintOverlay lines, and reports through the status line.
            _paintMap = file.DropDownItems.Add("Export paint map…", null, (_, __) => ModifierUi.ExportPaintMap(
                Canvas.Outline, _settings.Mode, PaintOverlay(), t => _status.Text = t));

            var fit = new ToolStripSplitButton("Fit pattern") { ToolTipText = "Fill to margin: the pitch (±15 %) and offset so the grid reaches the margin evenly. Undo reverts it." };
            var rotate = new ToolStripMenuItem("Allow rotation") { CheckOnClick = true, ToolTipText = "Fill / Centre may turn the pattern" };
            // Both "Fill to margin" and the button face fill; "Centre" passes fill false. The
            // rotation tick is read at click time, so it applies to the next fit.
            fit.DropDownItems.Add(new ToolStripMenuItem("Fill to margin", null, (_, __) => FitPattern(true, rotate.Checked)));
            fit.DropDownItems.Add(new ToolStripMenuItem("Centre", null, (_, __) => FitPattern(false, rotate.Checked)) { ToolTipText = "Centre the pattern, the pitch unchanged" });
            fit.DropDownItems.Add(new ToolStripSeparator());
            fit.DropDownItems.Add(rotate);
            fit.ButtonClick += (_, __) => FitPattern(true, rotate.Checked);
            var fitView = new ToolStripButton("Fit view") { ToolTipText = "Zoom the canvas to the faces (double-click in the canvas does the same)" };
            // Every control gets its own drawn icon.
            PanelChrome.With(_presets, PanelGlyph.Presets, bar);
            PanelChrome.With(file, PanelGlyph.File, bar);
            PanelChrome.With(fit, PanelGlyph.Fit, bar);
            PanelChrome.With(fitView, PanelGlyph.FitView, bar);
            bar.Items.AddRange(new ToolStripItem[] { _presets, file, new ToolStripSeparator(), fit, fitView });
            _fit = fit;

            // The toolbar that builds the list: the next generator below, modifiers
            // in front, one keep-out zone. The list refills on every Add/Remove.
            var kit = PanelChrome.Bar();
            bool sketching = _kind == PatternKind.Sketch;
            var addGen = new ToolStripDropDownButton("+ Generator")
            {
                ToolTipText = sketching
                    ? "Curves to map: text, lines, waves, edge rows, rings, rays, spirals, contours, flow lines, grown patterns. A drawn 2D sketch is picked on the page and listed here with them."
                    : "Layout = Generative: points along lines, edge rows, rings, rays, spirals, contours or a random fill. The list order is the priority for Overlaps (top wins)."
            };
            // Each entry builds its generator at the canvas view centre when clicked and names it
            // after the label and the new count; a third generator from "Rings" is named "Rings
            // 3".
            Action<string, Func<Vec2, PointGenerator>> gen = (label, make) =>
                addGen.DropDownItems.Add(label, null, (_, __) =>
                {
                    var g = make(Canvas.ViewCenter);
                    g.Name = label + " " + (_settings.Generators.Count + 1);
                    Add(g);
                });
            gen("Lines", c => new GenLines { LineSpacing = 8, Spacing = 6 });
            gen("Waves", c => new GenLines { LineSpacing = 8, Spacing = 5, Amplitude = 3, Wavelength = 30 });
            gen("Helix (around a cylinder, vase, grip …)", c => new GenHelix { Count = 6, Angle = 25, Spacing = 15 });
            gen("Edge rows", c => new GenOffsets { RowSpacing = 5, Count = 2, Spacing = 5 });
            gen("Rings", c => new GenRings { X = c.X, Y = c.Y, RingSpacing = 6, Count = 4, Spacing = 5 });
            gen("Rays", c => new GenRays { X = c.X, Y = c.Y, Count = 12, Inner = 8, Spacing = 5 });
            gen("Spiral", c => new GenSpiral { X = c.X, Y = c.Y, TurnSpacing = 6, Spacing = 5 });
            gen("Contours (formula)", c => new GenContours { Step = 8, Spacing = 5 });
            // The blend's four corner points form an 80 by 30 box around the view centre: X from
            // -40 to +40 and Y from -15 to +15 of it.
            gen("Blend (line → wave)", c => new GenBlend { X1 = c.X - 40, Y1 = c.Y - 15, X2 = c.X + 40, Y2 = c.Y - 15, X3 = c.X - 40, Y3 = c.Y + 15, X4 = c.X + 40, Y4 = c.Y + 15 });
            gen("Circles (off-centre offsets)", c => new GenCircles { X1 = c.X, Y1 = c.Y, X2 = c.X + 8, Y2 = c.Y });
            gen("Flow lines (direction formula)", c => new GenFlow { LineSpacing = 6, Spacing = 5 });
            gen("Grown pattern (labyrinth, spots, coral …)", c => new GenGrowth { FeatureSize = 6 });
            // Contours from the part: one menu entry per surface quantity.
            gen("Part: height rows (along Y)", c => new GenPartContours { Quantity = SurfaceQuantity.Height, Axis = ModelAxis.Y, Step = 6, Spacing = 5 });
            gen("Part: curvature rows", c => new GenPartContours { Quantity = SurfaceQuantity.Curvature, Step = 10, Spacing = 5 });
            gen("Text", c => new GenText { X = c.X, Y = c.Y, Text = "TEXT", Height = 20, Spacing = 1.5, SizePercent = 40 });
            // Image stippling and the random fill are offered only off Sketch pages. When the
            // image picker returns null, nothing is added.
            if (!sketching) addGen.DropDownItems.Add("Image density (stippling)…", null, (_, __) =>
            {
                var f = ModifierUi.ImageFromFile(Canvas.Outline, Canvas.ViewCenter, t => _status.Text = t);
                if (f != null)
                {
                    Add(new GenImage
                    {
                        Name = "Image " + (_settings.Generators.Count + 1),
                        ImagePng = f.ImagePng, ImageName = f.ImageName,
                        X = f.X, Y = f.Y, Width = f.Width, ImageRotation = f.Rotation,
                        Spacing = 2.5, SpacingLight = 8
                    });
                }
            });
            if (!sketching) gen("Random fill (fills the gaps)", c => new GenFill { Spacing = 5, SizePercent = 70 });

            var mod = new ToolStripDropDownButton("+ Modifier")
            {
                ToolTipText = "Change the shapes locally: size, rotation, visibility, spacing, the mix of two shapes, an emboss's height, a body's normal offset — what acts with the current layout, shape and output"
            };
            ModifierMenuForTest = mod;
            // Build fills the dropdown and returns the refresh action. The context passes
            // callbacks rather than values, so each one reads the panel's current settings when it
            // runs.
            _modRefresh = ModifierMenu.Build(mod, new ModifierMenuContext
            {
                Scope = EditorScope.Pattern,
                Centre = () => Canvas.ViewCenter,
                Outline = () => Canvas.Outline,
                Add = Add,
                Status = t => _status.Text = t,
                Flat = () => !_settings.OnModel,
                Generative = () => _settings.IsGenerative,
                // Named in the offer line, so opening it says where the rows will come from.
                FirstGenerator = () => _settings.Generators.FirstOrDefault()?.Name ?? "",
                // The same gate the list already obeys: nothing is offered that does
                // nothing with the current settings.
                Offers = t => !(t is ModifierTarget target) || _settings.Offers(target),
                Count = () => _settings.Modifiers.Count
            });

            var follow = new ToolStripButton("Follow edges")
            {
                ToolTipText = "Bend the rows along chosen sides of the outline: adds an item following the next side; with it selected, click sides in the canvas to add or remove them. Follow reach, Snap to whole rows and Bend shapes are in the page's Layout group.",
                Visible = !sketching     // a mapped sketch is curves, not rows to bend
            };
            follow.Click += (_, __) =>
            {
                // NewItem may return null and add nothing, but it still reports its text through
                // added.
                var f = FollowEdgesUi.NewItem(Canvas.Outline, _settings.FollowEdges, out var added);
                if (f != null) Add(f);
                // The hint about layouts without rows is appended only when the layout neither
                // follows rows nor is Generative.
                SetStatus(_settings.FollowsLayout || _settings.IsGenerative ? added
                    : added + " (the " + EnumText.Of(_settings.Layout)
                      + " layout has no rows to bend: use Square, Hex, Staggered or Voronoi)");
            };
            FollowButtonForTest = follow;
            PanelChrome.With(addGen, PanelGlyph.Generator, kit);
            PanelChrome.With(mod, PanelGlyph.Modifier, kit);
            PanelChrome.With(follow, PanelGlyph.Follow, kit);
            kit.Items.AddRange(new ToolStripItem[] { addGen, mod, follow });
            _addGen = addGen; _follow = follow;
            // Sketch pages hide the modifier button and flag the grid's categories for hiding once
            // the grid exists.
            if (sketching)
            {
                // A drawing's sketch pattern has no modifier menu, and its grid hides the
                // point, size and body properties.
                mod.Visible = false;
                _grid0Hidden = true;
            }

            Canvas = new GuardedPatternCanvas { Dock = DockStyle.Fill, Settings = settings };
            fitView.Click += (_, __) => Canvas.FitView();
            // A canvas click selects the shape only when it is listed; any other shape, or null,
            // clears the selection.
            Canvas.SelectionRequested += shape => Fill(shape != null && IndexOf(shape) >= 0 ? shape : null);

            _items = new ItemList { Dock = DockStyle.Bottom, Height = 128 };
            WireRows();
            // A user's selection pushes the item to the grid and the canvas. Changes made by Fill
            // or RefreshTexts are skipped through _filling.
            _items.SelectedIndexChanged += (_, __) => { if (!_filling) ShowSelected(); };

            _grid = new ObjectEditor(EditorScope.Pattern) { Dock = DockStyle.Bottom, Height = 220, Visible = false, HideEnabled = true };
            if (_grid0Hidden)
                foreach (var c in new[] { "3 Points", "4 Size and rotation", "5 Body" })
                    _grid.HiddenCategories.Add(c);       // a drawing's sketch entry has none of these
            // Targets the current settings do not offer disappear from the list too,
            // not only from the menu's "+ Modifier" items.
            _grid.ValueOffered = (p, v) => v is ModifierTarget target
                ? _settings.Offers(target)
                  && !(target == ModifierTarget.Twist && !((_grid.Target as Modifier)?.Centre).HasValue)
                  && !(target == ModifierTarget.Follow && (_grid.Target as Modifier)?.GuideLine == null)
                : true;
            // Mask picks offer the stack's mask names; a curve distance offers the generators' names.
            _grid.Choices = p => p.Name == "MaskName" ? ModifierStack.MaskNames(_settings.Modifiers, _grid.Target)
                : p.Name == "Generator" && p.ComponentType == typeof(CurveDistance)
                    ? new[] { "" }.Concat(_settings.Generators.Where(g => !string.IsNullOrWhiteSpace(g.Name))
                        .Select(g => g.Name).Distinct())
                    : null;
            // A committed value refreshes the row texts and raises. While dragging, only the texts
            // and the canvas update, so the host sees one change per release.
            _grid.ValueChanged += () => { RefreshTexts(); Raise(); };
            _grid.ValueChanging += () => { RefreshTexts(); Canvas.LiveEdit(); };   // a slider drags the pattern before release

            _status = new StatusChips();
            // The same lines feed both the header's help text and the KeyHints strip; Sketch pages
            // get an extra line about moving a generator's curves.
            var hints = new[] { "Drag: move the pattern", "Drag a handle: edit a modifier or keep-out", "Right or middle drag: pan", "Wheel: zoom · Ctrl + wheel: turn · Shift + wheel: scale", "Double-click: fit the view" }
                .Concat(sketching
                    ? new[] { "Drag a generator's curves: move it · Ctrl / Shift + wheel: turn / scale it" }
                    : Enumerable.Empty<string>())
                .Concat(new[] { "Ctrl + Z / Y: undo / redo" }).ToArray();
            // Body pages use a different help key from the other kinds.
            _header = new PanelHeader(0, "Pattern Mapper",
                _kind == PatternKind.Body ? "pattern-bodies" : "pattern-mapper", string.Join(Environment.NewLine, hints));
            _pull = new System.Windows.Forms.ListBox
            {
                Dock = System.Windows.Forms.DockStyle.Bottom, Height = 92, IntegralHeight = false,
                HorizontalScrollbar = true, Visible = false
            };
            _pull.SelectedIndexChanged += (_, __) =>
            {
                // Only lines with a Row raise PullRowPicked, and never while ShowPull is
                // refilling.
                if (!_filling && _pull.SelectedItem is PullLine l && l.Row != null) PullRowPicked?.Invoke(l.Row);
            };
            // A drawing's sketch pattern has no presets and no fit.
            if (_kind == PatternKind.Sketch)
            {
                // Presets and fit are hidden for Sketch here; ShowForMapping later rewrites only
                // the fit's visibility.
                _presets.Visible = fit.Visible = false;
            }
            // The list and grid share one lower area; the SizeBar below is handed that area.
            _lower = new LowerPart("pattern", _items, _grid);
            _items.EmptyHint = "+ Modifier or + Generator adds one: it is listed here";
            // The fill-docked canvas is added first, so it takes whatever space the docked
            // controls added after it leave.
            Controls.Add(Canvas);
            Controls.Add(Hints = new KeyHints(hints));
            Canvas.ContextHint.Changed += h => Hints.Context = h;
            Controls.Add(SizeBar = new SizeBar(_lower));
            Controls.Add(_lower);
            Controls.Add(_pull);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
            Controls.Add(_status);
            Controls.Add(kit);
            Controls.Add(bar);
            Controls.Add(_header);
            // The first fill has no selection, followed by the same steps RefreshView takes apart
            // from the grid refresh, so tools and the status line are right from the start.
            Fill(null);
            ShowForMapping();
            Canvas.Recompose();
            ShowStats();
        }

        /// <summary>Everything the list carries, in the same order the add menu builds it.</summary>
        private IEnumerable<object> Items()
        {
            // This order is the row order: sketch row, generators, follow items, modifiers,
            // keep-outs. With one sketch row and two generators, the first follow item (or
            // modifier, when there are none) lands on row 3; IndexOf, DropPlace and the remembered
            // index in the Settings setter all rely on it.
            foreach (var m in MappedSketch()) yield return m;
            foreach (var x in _settings.Generators) yield return x;
            foreach (var x in _settings.FollowEdges) yield return x;
            foreach (var x in _settings.Modifiers) yield return x;
            foreach (var x in _settings.KeepOuts) yield return x;
        }

        /// <summary>The sketch slot: one row for the mapped sketch, when the settings map one.</summary>
        private IEnumerable<object> MappedSketch()
        {
            // With no sketch mapped the slot is empty and no row is made.
            if (!_settings.MapsSketch) yield break;
            // The row is reused while the settings object stays the same; new settings get a new
            // row, so an old row never points at stale settings.
            if (_sketchItem == null || !ReferenceEquals(_sketchItem.Settings, _settings))
                _sketchItem = new MappedSketchItem { Settings = _settings };
            yield return _sketchItem;
        }

        /// <summary>
        /// Reference comparison tells apart items that are equal by value; it returns -1 when
        /// absent.
        /// </summary>
        private int IndexOf(object o) => Items().ToList().FindIndex(x => ReferenceEquals(x, o));

        private void Fill(object select)
        {
            _filling = true;
            try
            {
                // Updates are batched so the list redraws once, after all rows are in.
                _items.BeginUpdate();
                _items.Items.Clear();
                foreach (var i in Items()) _items.Items.Add(new Item { Target = i, Owner = this });
                _items.EndUpdate();
                // The selection is set inside the guard, so the list's handler stays quiet;
                // ShowSelected is then called once, explicitly, below.
                _items.SelectedIndex = select == null ? -1 : IndexOf(select);
            }
            finally { _filling = false; }
            ShowSelected();
        }

        // Only the texts: the selection and the scroll position of the list stay put
        // while a slider drags values around.
        private void RefreshTexts()
        {
            _filling = true;
            try
            {
                // Reassigning each row to itself makes the ListBox redraw its text from ToString
                // without clearing, so selection and scroll position stay.
                for (int i = 0; i < _items.Items.Count; i++) _items.Items[i] = _items.Items[i];
            }
            finally { _filling = false; }
        }

        private void ShowSelected()
        {
            var target = (_items.SelectedItem as Item)?.Target;
            var mapped = target is MappedSketchItem;
            // A follow item is edited through a FollowEdgeView, which also carries the page-wide
            // reach and snap. The sketch row has nothing to edit, so the grid is emptied and the
            // editor area hidden.
            _grid.Target = mapped ? null : (target is FollowEdge f ? ViewOf(f) : target);
            _lower.ShowEditor(target != null && !mapped);
            Canvas.Selected = mapped ? null : target;       // a mapped sketch has no canvas curve selection to move
        }

        /// <summary>Test hook: the object the list shows as selected (a sketch entry included).</summary>
        internal object SelectedItem => (_items.SelectedItem as Item)?.Target;

        /// <summary>Test hook: add a generator exactly as the toolbar's menu items do.</summary>
        internal void AddGenerator(PointGenerator g) => Add(g);

        /// <summary>Test hook: show and select the given item in the list (a modifier test
        /// that edits the selected object's properties goes through this).</summary>
        internal void ShowItem(object select) => Fill(select);

        /// <summary>Every kept shape as the outlines the paint map writes:
        /// lines as segments, areas as their loops — so the map image shows where the
        /// pattern puts the paint, whichever layout or sketch drove it.</summary>
        private IEnumerable<Vec2[]> PaintOverlay()
        {
            foreach (var cs in Canvas.Composed ?? new List<ComposedShape>())
            {
                // Hidden shapes and shapes lost to overlaps put no paint down and are skipped;
                // every other fate is written.
                if (cs.Fate == ShapeFate.Hidden || cs.Fate == ShapeFate.Overlap) continue;
                if (cs.Pieces.Count == 0)
                {
                    // A bare dot: a cross a millimetre long.
                    yield return new[] { cs.Center - new Vec2(0.5, 0), cs.Center + new Vec2(0.5, 0) };
                    yield return new[] { cs.Center - new Vec2(0, 0.5), cs.Center + new Vec2(0, 0.5) };
                    continue;
                }
                // Closed pieces with three or more points get their first point appended to close
                // the loop; all other pieces pass unchanged.
                foreach (var p in cs.Pieces)
                    yield return p.Closed && p.Points.Length > 2
                        ? p.Points.Concat(new[] { p.Points[0] }).ToArray() : p.Points;
            }
        }

        private void Add(object item)
        {
            // Each item is sorted by type into its own list, with Modifier tested first.
            if (item is Modifier m) _settings.Modifiers.Add(m);
            else if (item is KeepOutZone k) _settings.KeepOuts.Add(k);
            else if (item is FollowEdge f) _settings.FollowEdges.Add(f);
            else if (item is PointGenerator g)
            {
                _settings.Generators.Add(g);
                // The layout switch rides on the same Raise as the added generator.
                if (_settings.Kind != PatternKind.Sketch) _settings.Layout = PatternLayout.Generative;  // a rows layout would hide them
            }
            Fill(item);
            Raise();
        }

        private void RemoveSelected() => Remove((_items.SelectedItem as Item)?.Target);

        private void Remove(object target)
        {
            // Removal is by reference from the matching list.
            if (target is Modifier m) _settings.Modifiers.Remove(m);
            else if (target is KeepOutZone k) _settings.KeepOuts.Remove(k);
            else if (target is PointGenerator g) _settings.Generators.Remove(g);
            else if (target is FollowEdge f) _settings.FollowEdges.Remove(f);
            else if (target is MappedSketchItem) { _settings.SketchCurves.Clear(); _settings.SketchName = ""; }
            else return;
            Fill(null);
            Raise();
        }

        // The same view object while the same follow item is shown, so the grid
        // keeps editing the object it holds.
        private FollowEdgeView _followView;

        /// <summary>
        /// A new view is made only when a different follow item is shown; its getters and setters
        /// read and write FollowReach and FollowSnap on whatever settings are current at call time.
        /// </summary>
        private FollowEdgeView ViewOf(FollowEdge f)
            => _followView != null && ReferenceEquals(_followView.Edge, f)
                ? _followView
                : (_followView = new FollowEdgeView(f, () => _settings.FollowReach,
                    v => _settings.FollowReach = v, () => _settings.FollowSnap, v => _settings.FollowSnap = v));

        /// <summary>The list row's target item.</summary>
        internal static object TargetOf(object row) => (row as Item)?.Target;

        /// <summary>The rows' behaviour: glyphs, titles, details and the row gestures.</summary>
        private void WireRows()
        {
            _items.GlyphOf = o => (TargetOf(o) is Modifier m ? (PanelGlyph?)ModifierUi.GlyphOf(m) : GlyphOf(TargetOf(o)));
            // The sketch row shows its own text as its title; every other row takes its name from
            // ModifierUi.
            _items.TitleOf = o => (TargetOf(o) is MappedSketchItem ? TargetOf(o).ToString() : ModifierUi.NameOf(TargetOf(o)));
            _items.DetailOf = o =>
            {
                var t = TargetOf(o);
                var line = t is Modifier m ? ModifierUi.Summary(m, EditorScope.Pattern)
                    : t is KeepOutZone ? "keep-out"
                    : (t is FollowEdge f ? "follows " + f.Sides.Count + " side(s)"
                        + (f.Influence != 100 ? $" {f.Influence:0} %" : "") : null);
                // The unused note is appended after any detail with two spaces, or stands alone
                // when there is no detail.
                return Unused(t) ? (line == null ? "" : line + "  ") + "— not used with On model" : line;
            };
            // The sketch row has no on/off state, so it returns null.
            _items.EnabledOf = o => TargetOf(o) is MappedSketchItem ? (bool?)null : ModifierUi.EnabledOf(TargetOf(o));
            _items.CanRename = o => ModifierUi.HasName(TargetOf(o));
            _items.CanDuplicate = o => TargetOf(o) is Modifier || TargetOf(o) is PointGenerator || TargetOf(o) is KeepOutZone;
            // Only modifiers and generators can be dragged, the two lists whose order matters;
            // generator order is the Overlaps priority.
            _items.CanDrag = o => TargetOf(o) is Modifier || TargetOf(o) is PointGenerator;
            _items.CanDropAt = (o, gap) => DropPlace(TargetOf(o), gap) >= 0;
            // After a toggle, a refill re-selects the item so its row and the grid show the new
            // state.
            _items.Toggled += o => { ModifierUi.Toggle(TargetOf(o)); Fill(TargetOf(o)); Raise(); };
            _items.Removed += o => Remove(TargetOf(o));
            _items.Renamed += (o, name) =>
            {
                ModifierUi.SetName(TargetOf(o), name);
                RefreshTexts();
                _grid.RefreshValues();      // the grid's title row shows the name too
                Raise();
            };
            _items.Duplicated += o =>
            {
                var t = TargetOf(o);
                object copy = null;
                // The copy goes right after its source in its own list and is then selected.
                // Duplicating the second of three modifiers inserts at index 2, between the
                // original and the former third.
                if (t is Modifier m) { var c = ModifierUi.Copy(m); _settings.Modifiers.Insert(_settings.Modifiers.IndexOf(m) + 1, c); copy = c; }
                else if (t is PointGenerator g) { var c = ModifierUi.Copy(g); _settings.Generators.Insert(_settings.Generators.IndexOf(g) + 1, c); copy = c; }
                else if (t is KeepOutZone k) { var c = ModifierUi.Copy(k); _settings.KeepOuts.Insert(_settings.KeepOuts.IndexOf(k) + 1, c); copy = c; }
                if (copy == null) return;
                Fill(copy);
                Raise();
            };
            _items.Dropped += (o, gap) =>
            {
                var t = TargetOf(o);
                // The place is computed again from the current rows. The list is refilled with the
                // moved item selected, and the change raised, only when MoveTo reports a move.
                int to = DropPlace(t, gap);
                bool done = t is Modifier m ? ModifierUi.MoveTo(_settings.Modifiers, m, to)
                    : t is PointGenerator g && ModifierUi.MoveTo(_settings.Generators, g, to);
                if (!done) return;
                Fill(t);
                Raise();
            };
        }

        /// <summary>The place a dragged row's target would take, or -1: each kind stays in
        /// its own list.</summary>
        private int DropPlace(object target, int gap)
        {
            // The gap is counted among all visible rows; PlaceInOwnList maps it to an index in the
            // item's own list.
            var rows = _items.Items.Select(r => (r as Item)?.Target).ToList();
            if (target is Modifier m) return ModifierUi.PlaceInOwnList(rows, m, gap, _settings.Modifiers);
            return target is PointGenerator g ? ModifierUi.PlaceInOwnList(rows, g, gap, _settings.Generators) : -1;
        }
        /// <summary>Fills the presets menu when it opens: built-ins then your own presets.</summary>
        private void FillPresets()
        {
            // Rebuilt on every opening, replacing the placeholder and any earlier entries.
            _presets.DropDownItems.Clear();
            // Only presets of the page's own kind: a body pick must not break a sketch pattern page.
            foreach (var b in Presets.BuiltIn.Where(b => b.Make().Kind == _kind))
            {
                // Create runs once to read a built-in's kind and again on each pick, so every pick
                // applies a fresh object.
                var create = b.Make;
                _presets.DropDownItems.Add(b.Name, null, (_, __) => ApplyPreset(create()));
            }
            // Every user file is read and parsed just to learn its kind; files KindOf cannot read
            // give null and are left out.
            var users = Presets.User().Where(u => KindOf(u.Path) is PatternKind kk && kk == _kind).ToList();
            if (users.Count > 0) _presets.DropDownItems.Add(new ToolStripSeparator());
            foreach (var u in users)
            {
                var path = u.Path;
                // The file is read at click time inside Try, so a file that changed or vanished
                // since the menu opened reports in the status line.
                _presets.DropDownItems.Add(u.Name, null, (_, __) => Try(() =>
                    ApplyPreset(PatternSettings.FromXml(System.IO.File.ReadAllText(path)))));
            }
            _presets.DropDownItems.Add(new ToolStripSeparator());
            _presets.DropDownItems.Add("Save current as preset…", null, (_, __) =>
            {
                // The folder is created before the save dialog opens on it.
                System.IO.Directory.CreateDirectory(Presets.UserFolder);
                SaveFile(Presets.UserFolder);
            });
            _presets.DropDownItems.Add("Open preset folder", null, (_, __) =>
            {
                System.IO.Directory.CreateDirectory(Presets.UserFolder);
                // Process.Start on a folder path opens it in the shell's file browser.
                System.Diagnostics.Process.Start(Presets.UserFolder);
            });
        }

        /// <summary>The kind baked into a preset file, so the picker shows only this page's own.</summary>
        private static PatternKind? KindOf(string path)
        {
            // Any read or parse failure gives null rather than an exception.
            try { return PatternSettings.FromXml(System.IO.File.ReadAllText(path)).Kind; }
            catch (Exception) { return null; }
        }

        internal void ApplyPreset(PatternSettings preset)
        {
            // The page's kind must not change mid-life: the preset is applied to a copy
            // of the current settings, keeping the page's kind.
            var next = _settings.Clone();
            // The preset is merged into a clone under the page's kind; _settings itself is
            // untouched here.
            next.ApplyPreset(preset, _kind);
            // Whether the page changes is up to the handler; with none attached, the preset does
            // nothing.
            SettingsReplaced?.Invoke(next);
        }

        /// <summary>Test hook: apply the i-th built-in preset of this page's kind — the menu
        /// picks the same.</summary>
        internal void PresetForTest(int i)
            => ApplyPreset(Presets.BuiltIn.Where(b => b.Make().Kind == _kind).ElementAt(i).Make());

        private void OpenFile()
        {
            // The file is passed on as read, with no kind filter; a read or parse error shows in
            // the status line.
            using (var dlg = new OpenFileDialog { Filter = "Pattern (*.swpattern)|*.swpattern" })
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    Try(() =>      // the preset items already do this; the File menu must too
                        SettingsReplaced?.Invoke(PatternSettings.FromXml(System.IO.File.ReadAllText(dlg.FileName))));
        }

        /// <summary>
        /// A non-null folder comes from the presets' save entry and suggests "My pattern.swpattern"
        /// there; the File menu passes null and suggests "pattern.swpattern" wherever the dialog
        /// starts.
        /// </summary>
        private void SaveFile(string folder)
        {
            using (var dlg = new SaveFileDialog
            {
                Filter = "Pattern (*.swpattern)|*.swpattern",
                FileName = (folder != null ? "My pattern" : "pattern") + ".swpattern"
            })
            {
                if (folder != null) dlg.InitialDirectory = folder;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    Try(() => System.IO.File.WriteAllText(dlg.FileName, _settings.ToXml()));
            }
        }

        private void ExportSvg()
        {
            // Nothing has been composed yet, so no dialog opens.
            if (Canvas.Composed == null) return;
            using (var dlg = new SaveFileDialog { Filter = "SVG|*.svg", FileName = "pattern.svg" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Try(() =>
                {
                    // The kept shapes only: the SVG shows the same cuts the canvas does.
                    var kept = Canvas.Composed.Where(c => c.Fate == ShapeFate.Kept).ToList();
                    var pts = kept.SelectMany(c => c.Pieces.SelectMany(p => p.Points)).ToList();
                    // … and the outline, so the context shows in the export too.
                    if (Canvas.Outline != null)
                        pts = pts.Concat(Canvas.Outline.Loops.SelectMany(l => l)).ToList();
                    // Thrown inside Try, so it ends as a warning in the status line.
                    if (pts.Count == 0) throw new InvalidOperationException("Nothing to export.");
                    // The view box spans the kept points and the outline, padded by 2 on each
                    // side: points spanning 0–100 by 0–50 give a box from (-2, -2) to (102, 52).
                    var min = new Vec2(pts.Min(p => p.X) - 2, pts.Min(p => p.Y) - 2);
                    var max = new Vec2(pts.Max(p => p.X) + 2, pts.Max(p => p.Y) + 2);
                    System.IO.File.WriteAllText(dlg.FileName, PatternComposer.ToSvg(kept, Canvas.Outline, min, max));
                    SetStatus($"Wrote {kept.Count} shapes to {System.IO.Path.GetFileName(dlg.FileName)} (flat, as shown in the canvas).");
                });
            }
        }

        /// <summary>
        /// Turns any exception into a "⚠" status line; whatever the action did before failing stays
        /// done.
        /// </summary>
        private void Try(Action a)
        {
            try { a(); }
            catch (Exception e) { SetStatus("⚠ " + e.Message); }
        }

        /// <summary>Fit the pattern to the picked outline: pitch, angle and offset. One undo
        /// entry via SettingsChanged; the Pitch/Rotation/Offset fields refresh with the values.</summary>
        internal void FitPattern(bool fill, bool rotate)
        {
            // The checks run in this order, and only the first that applies is reported.
            if (Canvas.Outline == null || Canvas.Outline.IsEmpty)
            {
                SetStatus("Pick faces first: the fit needs their outline.");
                return;
            }
            if (_settings.IsGenerative)
            {
                SetStatus("Fit pattern: not for Generative (each generator places its own points).");
                return;
            }
            if (_settings.Follows)
            {
                SetStatus("Fit pattern: not with Follow edges (the rows are bent onto the sides already).");
                return;
            }
            if (PositionField.Moves(_settings.Modifiers, PositionField.ForPattern))
            {
                SetStatus("Fit pattern: not with a Position modifier (the rows are moved already).");
                return;
            }
            try
            {
                // The wait cursor is restored in finally, whether the fit succeeds or throws.
                Cursor = Cursors.WaitCursor;
                // A private copy: the fit's passes must not change the shared settings;
                // only the four results are taken over.
                var copy = _settings.Clone();
                var r = PatternFit.Fit(copy, Canvas.Outline, fill, rotate,
                    Canvas.Composer(), out var status);
                // Only these four values are copied back before a single Raise, so the fit is one
                // undo step.
                _settings.Pitch = r.Pitch;
                _settings.Rotation = r.Rotation;
                _settings.OffsetX = r.OffsetX;
                _settings.OffsetY = r.OffsetY;
                Raise();
                SetStatus(status);
            }
            catch (Exception e) { SetStatus("Fit: " + e.Message); }
            finally { Cursor = Cursors.Default; }
        }

        // Test hooks: add one of each by itself (the menu only needs a centre and a live UI).
        internal void AddForTest(string kind)
        {
            // Any kind other than the three named adds a noise field modifier.
            if (kind == "keepout") Add(ModifierMenu.KeepOut(new PointAttractor { X = Canvas.ViewCenter.X, Y = Canvas.ViewCenter.Y, Core = 10, Radius = 0, Name = "Keep-out circle" }, EditorScope.Pattern));
            else if (kind == "edgerows") Add(new GenOffsets { Name = "Edge rows", RowSpacing = 5, Count = 2, Spacing = 5 });
            else if (kind == "fill") Add(new GenFill { Name = "Fill", Spacing = 5, SizePercent = 70 });
            else Add(new NoiseField { NearValue = 110, FarValue = 40, Name = "Noise" });
        }
        internal void RemoveSelectedForTest() => RemoveSelected();
        /// <summary>Test hook: add an already-built item, exactly as the menus do.</summary>
        internal void AddItemForTest(object item) => Add(item);
        /// <summary>Test hook: the "+ Modifier" dropdown, for checking its contents.</summary>
        internal ToolStripDropDownButton ModifierMenuForTest { get; private set; }
        internal ToolStripButton FollowButtonForTest { get; private set; }
        internal ObjectEditor EditorForTest => _grid;
        internal ItemList ItemsForTest => _items;
        /// <summary>Test hook: the index a target occupies in the list, -1 when absent.</summary>
        internal int RowOfForTest(object target) => IndexOf(target);
    }
}
