/*
 * Edits one GeoSettings instance through a live canvas, two tool strips, a flat item list and a
 * property editor. Every action changes the settings in place and then calls Raise, which repaints
 * the canvas and fires SettingsChanged. Fill rebuilds the list from the settings' four lists and
 * reselects an entry by reference, while _filling stops that rebuild from re-entering
 * ShowSelected. The canvas holds the same settings object: clicks come back through Pick and each
 * new layout comes back through ShowEstimate, which writes the cell and facet counts and a
 * rebuild-time estimate into the status chips. Which buttons show depends on the kind fixed at
 * construction and on whether the current settings map on the model.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using static System.Math;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Geometric Surface page: a live canvas over the faces (lattice, outline, icons,
    /// moving modifiers), the item list — relief modifiers act in their mode, locks
    /// keep areas flat, masks shape the relief — and the per-item editor.
    /// </summary>
    internal sealed class GeoPanel : UserControl
    {
        /// <summary>
        /// Raised only through Raise, after a preset, a fit, an add, move or remove, or an editor
        /// value change; assigning Settings does not raise it.
        /// </summary>
        public event Action SettingsChanged;

        /// <summary>A settings file was opened (its XML).</summary>
        public event Action<string> SettingsOpened;

        /// <summary>Files > Generate sketch: write the computed creases and follow edges as sketches.</summary>
        public event Action GenerateSketchRequested;

        /// <summary>
        /// Built in the constructor as a GuardedGeoCanvas, which shares the panel's settings
        /// object; the menu lambdas created before it read it only when clicked.
        /// </summary>
        public readonly GeoCanvas Canvas;

        /// <summary>The current settings — set a new instance to switch between targets (per-cap tabs).</summary>
        public GeoSettings Settings
        {
            get { return _settings; }
            set
            {
                // Only the position in the combined list survives the switch, because the new
                // settings hold other item objects. If entry 3 was selected, entry 3 of the new
                // list is selected, whatever its kind; a shorter list gives null and no selection.
                var keep = (_items.SelectedItem as Item)?.Target;
                // This must run before _settings is replaced, since IndexOf searches the current
                // settings' lists.
                int keepIndex = keep == null ? -1 : IndexOf(keep);
                _settings = value;
                Canvas.Settings = value;
                Fill(keepIndex >= 0
                    ? Items().ElementAtOrDefault(keepIndex)
                    : null);
                // The new settings may have another mapping mode, so the button set and header are
                // recomputed; _kind stays as it was at construction.
                ShowForMapping();
                Canvas.Invalidate();
            }
        }

        /// <summary>
        /// A null text shows as an empty chip instead of throwing.
        /// </summary>
        public void SetStatus(string text) { _status.Text = text ?? ""; }

        /// <summary>Mapping state in the chip row (orange when it warns).</summary>
        public void SetModelStatus(string text, bool warn)
        {
            // The colour set here stays until the next call of this method or of ShowEstimate,
            // which sets its own colour.
            _status.ForeColor = warn ? System.Drawing.Color.DarkOrange : System.Drawing.SystemColors.GrayText;
            SetStatus(text);
        }

        private readonly ListBox _items;
        private readonly ObjectEditor _grid;
        /// <summary>
        /// Status chips: written by SetStatus from presets, fits, file actions, follow edges and
        /// the layout estimate, so the last writer wins.
        /// </summary>
        private readonly StatusChips _status;
        private readonly PanelHeader _header;
        /// <summary>
        /// Enabled together whenever any entry is selected; MoveSelected and RemoveSelected check
        /// the ends and the kind themselves.
        /// </summary>
        private readonly ToolStripButton _remove, _up, _down;
        /// <summary>
        /// The one settings object that every action edits in place; the canvas gets the same
        /// reference.
        /// </summary>
        private GeoSettings _settings;
        /// <summary>
        /// Taken from the first settings and never updated, so later Settings assignments keep this
        /// page's button layout.
        /// </summary>
        private readonly GeoKind _kind;
        /// <summary>
        /// True while Fill or RefreshTexts change the list, so the SelectedIndexChanged handler
        /// does not call ShowSelected in the middle.
        /// </summary>
        private bool _filling;

        // Mode: what the page works with
        private ToolStripItem _fit, _follow, _addLock, _paint, _addMod;

        /// <summary>
        /// Builds both tool strips first, then the canvas, list, editor, status and header, and
        /// docks them; it ends with an empty selection.
        /// </summary>
        public GeoPanel(GeoSettings settings)
        {
            _settings = settings;
            _kind = settings.Kind;
            Size = new System.Drawing.Size(440, 640);
            BackColor = SystemColors.Window;

            // Two rows of words: what the page works on, and the items to shape it.
            var bar = PanelChrome.Bar();
            // Shown only for Tiles; ShowForMapping never changes it afterwards.
            var presets = new ToolStripDropDownButton("Presets")
            {
                ToolTipText =
                    "Lattice and tile looks (placement, mapping and modifiers stay — the geodesic "
                    + "spheres set Mapping = On model; undo reverts)"
            };
            // Each built-in entry applies its preset to the current settings through ApplyPreset,
            // repaints and notifies, and names the preset in the status.
            foreach (var (name, preset) in Presets)
                presets.DropDownItems.Add(name, null, (_, __) =>
                {
                    _settings.ApplyPreset(preset);
                    Raise();
                    SetStatus("Preset: " + name);
                });
            // Marks where the built-in entries end, so the saved-file entries added later can be
            // told apart.
            int builtIn = presets.DropDownItems.Count;
            // On each opening, everything past the built-in entries is removed and SettingsFiles
            // appends the current saved entries again, so the list never collects duplicates. A
            // picked saved file is parsed into GeoSettings and applied as a preset.
            presets.DropDownOpening += (_, __) =>
            {
                while (presets.DropDownItems.Count > builtIn) presets.DropDownItems.RemoveAt(builtIn);
                SettingsFiles.AddOwn(presets, SettingsFiles.Geo,
                    () => _settings.ToXml(),
                    (xml, _name) => { _settings.ApplyPreset(GeoSettings.FromXml(xml)); Raise(); },
                    SetStatus);
            };
            var file = SettingsFiles.FileMenu(SettingsFiles.Geo,
                () => _settings.ToXml(),
                xml => SettingsOpened?.Invoke(xml),
                SetStatus);
            // The button part runs FitPattern with the current state of the rotation toggle, and
            // the drop-down part holds that toggle.
            var fit = new ToolStripSplitButton("Fit pattern")
            {
                ToolTipText = "Fit the lattice into the outline: cell size (±15 %), stretch and offset so "
                            + "the border cuts only whole cells or halves. Undo reverts it."
            };
            var rotate = new ToolStripMenuItem("Allow rotation")
            { CheckOnClick = true, ToolTipText = "The fit may also turn the lattice" };
            fit.DropDownItems.Add(rotate);
            fit.ButtonClick += (_, __) => FitPattern(rotate.Checked);
            FitButtonForTest = fit;
            var fitView = new ToolStripButton("Fit view")
                { ToolTipText = "Zoom the canvas to the faces" };
            // Start-up visibility from the kind; ShowForMapping runs at the end of the constructor
            // and again sets fit, follow, keep-out, paint and + Modifier.
            presets.Visible = _kind == GeoKind.Tiles;
            fit.Visible = _kind != GeoKind.Creases;
            // PaintOverlay is an iterator, so Canvas.Layout is read only when ExportPaintMap
            // enumerates it, not when the button is built.
            var paint = new ToolStripButton("Export paint map…")
            {
                ToolTipText = "Export a paint map over the faces (with the cells / creases as a guide layer): "
                            + "paint bright where a modifier should act, then + Modifier → Image… places it exactly"
            };
            paint.Click += (_, __) => ModifierUi.ExportPaintMap(
                Canvas.Outline, _settings.Mode, PaintOverlay(), SetStatus);
            PanelChrome.With(presets, PanelGlyph.Presets, bar);
            PanelChrome.With(file, PanelGlyph.File, bar);
            PanelChrome.With(fit, PanelGlyph.Fit, bar);
            PanelChrome.With(fitView, PanelGlyph.FitView, bar);
            PanelChrome.With(paint, PanelGlyph.Paint, bar);
            // Replaces the tooltip given when the button was created, after its glyph was
            // attached.
            fitView.ToolTipText = "Zoom the canvas to the faces (double-click in the canvas does the same)";
            bar.Items.AddRange(new ToolStripItem[] {
                presets, file, new ToolStripSeparator(), fit, fitView, paint });

            var second = PanelChrome.Bar();
            // Entries are filled by AddModifierItems, and some of them are hidden each time the
            // menu opens if the current mode does not offer their target.
            var add = new ToolStripDropDownButton("+ Modifier")
            {
                ToolTipText = "Change the relief locally (height, top size, apex, visibility — what acts "
                            + "in this mode) or add a smooth layer everywhere (waves, noise, a ramp, an image)"
            };
            AddModifierItems(add);
            ModifierMenuForTest = add;
            // Only for Tiles; each click asks FollowEdgesUi for an item on the next side of the
            // outline.
            var follow = new ToolStripButton("Follow edges")
            {
                ToolTipText = "Bend the lattice along chosen sides of the outline: adds an item following "
                            + "the next side; with it selected, click sides in the canvas to add or remove "
                            + "them. Follow reach and Snap to whole rows are in the page's Layout group.",
                Visible = _kind == GeoKind.Tiles
            };
            follow.Click += (_, __) => AddFollowEdge();
            FollowButtonForTest = follow;
            // Keep-outs are placed at the canvas view center and numbered by the count of
            // keep-outs plus one.
            var addLock = new ToolStripDropDownButton("+ Keep-out")
            {
                ToolTipText = "An area kept free of relief: flat inside, rising smoothly from its border "
                            + "(Keep-out fade)"
            };
            addLock.DropDownItems.Add("Rectangle", null, (_, __) =>
            {
                // With a view center of (50, 20), the rectangle spans (35, 10) to (65, 30), so it
                // is 30 wide and 20 tall.
                var c = Canvas.ViewCenter;
                Add(new KeepOutRectangle { X1 = c.X - 15, Y1 = c.Y - 10, X2 = c.X + 15, Y2 = c.Y + 10,
                    Name = "Keep-out rectangle " + (_settings.Locks.Count + 1) });
            });
            // Same placement rule as the rectangle: a radius-10 circle at the view center.
            addLock.DropDownItems.Add("Circle", null, (_, __) => Add(new KeepOutCircle
            {
                X = Canvas.ViewCenter.X, Y = Canvas.ViewCenter.Y, Radius = 10,
                Name = "Keep-out circle " + (_settings.Locks.Count + 1)
            }));
            _remove = new ToolStripButton("✕ Remove")
                { Enabled = false, ToolTipText = "Remove the selected modifier, follow edge, crease generator or keep-out" };
            _remove.Click += (_, __) => RemoveSelected();
            _up = new ToolStripButton("▲") { Enabled = false, ToolTipText = "Move up (modifiers: applied earlier)" };
            _down = new ToolStripButton("▼") { Enabled = false, ToolTipText = "Move down" };
            // Steps of -1 and +1 move the entry within its own kind's list only, never across
            // kinds.
            _up.Click += (_, __) => MoveSelected(-1);
            _down.Click += (_, __) => MoveSelected(1);
            // Not offered for CustomTile, and ShowForMapping applies the same rule again together
            // with the mapping check.
            addLock.Visible = _kind != GeoKind.CustomTile;
            PanelChrome.With(add, PanelGlyph.Modifier, second);
            PanelChrome.With(follow, PanelGlyph.Follow, second);
            PanelChrome.With(addLock, PanelGlyph.KeepOut, second);
            PanelChrome.IconOnly(_remove, PanelGlyph.Remove, second);
            PanelChrome.IconOnly(_up, PanelGlyph.Up, second);
            PanelChrome.IconOnly(_down, PanelGlyph.Down, second);
            second.Items.AddRange(new ToolStripItem[] {
                add, follow, addLock, new ToolStripSeparator(),
                _remove, _up, _down });
            // Stored only now, because ShowForMapping reads these fields and may not see them
            // unset.
            _fit = fit;
            _follow = follow;
            _addLock = addLock;
            _paint = paint;
            _addMod = add;
            // Crease generators are offered only for the Creases kind, together with the Generate
            // sketch button and their separator.
            var creases = new ToolStripDropDownButton("+ Creases")
            {
                ToolTipText = "Creases made from parameters (lines, waves, edge rows, rings, rays, spirals, "
                            + "contours of a formula), with the sketch's or alone"
            };
            AddCreaseItems(creases);
            var generate = new ToolStripButton("Generate sketch")
            {
                ToolTipText = "Writes every crease shown (the sketch's and the generated ones) into a new sketch on "
                            + "the Front plane and uses that sketch instead (the generated creases are taken out): "
                            + "edit it by hand afterwards. The page closes and opens again."
            };
            // Only raises the event; writing the sketch and reopening the page are left to the
            // handler.
            generate.Click += (_, __) => GenerateSketchRequested?.Invoke();
            creases.Visible = generate.Visible = _kind == GeoKind.Creases;
            PanelChrome.With(creases, PanelGlyph.Creases, bar);
            PanelChrome.With(generate, PanelGlyph.Sketch, bar);
            // The separator has the same visibility as the crease buttons, so it does not show
            // alone on the other kinds.
            bar.Items.AddRange(new ToolStripItem[] {
                new ToolStripSeparator { Visible = _kind == GeoKind.Creases },
                creases, generate });

            // Given the same settings instance the panel edits, so every in-place change is drawn
            // after Invalidate without copying.
            Canvas = new GuardedGeoCanvas { Dock = DockStyle.Fill, Settings = settings };
            fitView.Click += (_, __) => Canvas.FitView();
            // A click on an item in the canvas selects it in the list; an unknown or null object
            // clears the selection.
            Canvas.SelectionRequested += o => Pick(o);
            // Each new layout refreshes the estimate in the status chips.
            Canvas.LayoutChanged += ShowEstimate;

            // With IntegralHeight off the list keeps exactly the 80 pixels given instead of
            // snapping to whole rows.
            _items = new ListBox { Dock = DockStyle.Bottom, Height = 80, IntegralHeight = false };
            PanelChrome.IconList(_items, o => GlyphOf((o as Item)?.Target));
            // User selection drives the editor and the canvas highlight; changes made by Fill and
            // RefreshTexts are skipped here.
            _items.SelectedIndexChanged += (_, __) => { if (!_filling) ShowSelected(); };

            // Hidden until ShowSelected gives it a target.
            _grid = new ObjectEditor(EditorScope.Geo) { Dock = DockStyle.Bottom, Height = 220, Visible = false };
            // A GeoTarget value is offered only if the current settings offer that target; values
            // of other types are always allowed.
            _grid.ValueOffered = (p, v) => v is GeoTarget t ? _settings.Offers(t) : true;
            // Only the MaskName property gets a choice list, built from the modifier stack and the
            // item being edited; other properties get null.
            _grid.Choices = (p) => p.Name == "MaskName" ? ModifierStack.MaskNames(_settings.Modifiers, _grid.Target) : null;
            // The list text is refreshed because an edit can change a name or label, then the
            // change is announced like any other.
            _grid.ValueChanged += () => { RefreshTexts(); Raise(); };
            _status = new StatusChips();

            _header = new PanelHeader(2, "Geometric Surface", "geometric-surface",
                string.Join(Environment.NewLine, new[]
                {
                    "Drag: move the lattice",
                    "Drag a handle: edit a modifier or keep-out",
                    "Right or middle drag: pan",
                    "Wheel: zoom · Ctrl + wheel: turn the lattice · Shift + wheel: cell size",
                    "Double-click: fit the view"
                }));
            // The Fill-docked canvas is added first, so docking lays it out last in the space left
            // by the later Bottom-docked list, rules, editor and chips.
            Controls.Add(Canvas);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
            Controls.Add(_items);
            Controls.Add(_grid);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
            Controls.Add(_status);
            Controls.Add(second);
            Controls.Add(bar);
            Controls.Add(_header);

            // Fills the list with nothing selected, which also hides the editor and disables
            // Remove, Up and Down.
            Fill(null);
            ShowForMapping();
        }

        /// <summary>
        /// While the settings map on the model, the canvas tools (fit, follow, keep-out, paint map,
        /// + Modifier) are hidden. Otherwise the kind decides: for Tiles all five show, while
        /// Creases never shows Fit and CustomTile never shows Keep-out.
        /// </summary>
        private void ShowForMapping()
        {
            bool live = !_settings.OnModel;
            _fit.Visible = _kind != GeoKind.Creases && live;
            _follow.Visible = _kind == GeoKind.Tiles && live;
            _addLock.Visible = _kind != GeoKind.CustomTile && live;
            _paint.Visible = live;
            _addMod.Visible = live;
            // The header shows the construction-time kind with the current mode of these settings.
            _header.Mode = EnumText.Of(_kind) + " · " + EnumText.Of(_settings.Mode);
        }

        /// <summary>
        /// The kinds are tested in this order; any other object, or null, gets no glyph.
        /// </summary>
        private static PanelGlyph? GlyphOf(object o) => o is CreaseSource ? PanelGlyph.Creases
            : o is FollowEdge ? PanelGlyph.Follow
            : o is KeepOutZone ? PanelGlyph.KeepOut
            : o is Modifier ? PanelGlyph.Modifier : (PanelGlyph?)null;

        /// <summary>Redraw the editor values, list entries, mode buttons and canvas.</summary>
        public void RefreshView()
        {
            // Redraws only; it does not rebuild the list, so the selection and item objects stay
            // as they are.
            _grid.RefreshValues();
            RefreshTexts();
            ShowForMapping();
            Canvas.Invalidate();
        }

        /// <summary>Crease generators, follow edges, modifiers in order, then keep-outs — one list for all.</summary>
        private IEnumerable<object> Items()
            => _settings.CreaseSources.Cast<object>()
                .Concat(_settings.FollowEdges)
                .Concat(_settings.Modifiers).Concat(_settings.Locks);

        /// <summary>
        /// Matches by reference, so two items with equal values stay apart; -1 means the object is
        /// in none of the four lists. Each call builds a new list from Items().
        /// </summary>
        private int IndexOf(object o) => Items().ToList().FindIndex(x => ReferenceEquals(x, o));

        /// <summary>
        /// Replaces every entry with a fresh Item wrapper, reselects `select` by reference (or
        /// nothing if it is null or absent), and then runs ShowSelected once.
        /// </summary>
        private void Fill(object select)
        {
            _filling = true;   // selecting below must not route into ShowSelected twice
            try
            {
                // BeginUpdate and EndUpdate keep the list from redrawing for each cleared and
                // added entry.
                _items.BeginUpdate();
                _items.Items.Clear();
                foreach (var it in Items()) _items.Items.Add(new Item { Target = it });
                _items.EndUpdate();
                int index = select == null ? -1 : IndexOf(select);
                // An index of -1 clears the selection, which happens after removals and for
                // unknown objects.
                _items.SelectedIndex = index;
            }
            finally { _filling = false; }
            // Runs even when the index did not change, so the editor, canvas highlight and buttons
            // always match the rebuilt list.
            ShowSelected();
        }

        /// <summary>Redraw the list entries (e.g. after a modifier rename) without losing the selection.</summary>
        private void RefreshTexts()
        {
            _filling = true;
            // Assigning each entry to itself makes the ListBox read its ToString again; the guard
            // keeps any selection event from this out of ShowSelected.
            try { for (int i = 0; i < _items.Items.Count; i++) _items.Items[i] = _items.Items[i]; }
            finally { _filling = false; }
        }

        private void ShowSelected()
        {
            // Any kind of entry goes to the editor, including crease generators.
            object target = (_items.SelectedItem as Item)?.Target;
            _grid.Target = target;
            _grid.Visible = target != null;
            // Only modifiers, keep-outs and follow edges are handed to the canvas as selection; a
            // crease generator selected in the list highlights nothing there.
            Canvas.Selected = target is Modifier || target is KeepOutZone || target is FollowEdge
                ? target : null;
            _remove.Enabled = _up.Enabled = _down.Enabled = target != null;
        }

        private void Pick(object target)
        {
            // Passing a target that is not in the lists clears the selection instead of keeping a
            // stale editor target.
            Fill(target != null && IndexOf(target) >= 0 ? target : null);
        }

        /// <summary>Add an item to its list and select it (the editor has fields).</summary>
        private void Add(object item)
        {
            // Each object is appended to the list of its kind; an object of any other type is
            // added nowhere, so Fill then finds no index and clears the selection, but Raise still
            // fires.
            if (item is CreaseSource c) _settings.CreaseSources.Add(c);
            else if (item is Modifier m) _settings.Modifiers.Add(m);
            else if (item is KeepOutZone k) _settings.Locks.Add(k);
            else if (item is FollowEdge f) _settings.FollowEdges.Add(f);
            Fill(item);
            Raise();
        }

        /// <summary>
        /// Fit the lattice into the outline *now* and leave settings undoable: size (±15 %),
        /// stretch and offset are set so cut-off cells are whole cells or halves, no sliver
        /// edges remain and the look stays close to the user's choice.
        /// </summary>
        internal void FitPattern(bool rotate)
        {
            var outline = Canvas.Outline;
            // Without picked faces there is no outline to fit into, so only a status message is
            // shown.
            if (outline == null || outline.IsEmpty)
            {
                SetStatus("Pick faces first: the fit needs their outline.");
                return;
            }
            try
            {
                Cursor = Cursors.WaitCursor;
                // The fit works on a clone, so an exception leaves the settings untouched;
                // afterwards only cell size, stretch, rotation and the two offsets are copied
                // back.
                var fit = GeoFit.Fit(_settings.Clone(), outline, rotate, out var note);
                _settings.CellSize = fit.CellSize;
                _settings.Stretch = fit.Stretch;
                _settings.Rotation = fit.Rotation;
                _settings.OffsetX = fit.OffsetX;
                _settings.OffsetY = fit.OffsetY;
                // The values are set one by one and announced once, after the last of them.
                Raise();
                SetStatus(note);
            }
            catch (Exception ex) { SetStatus("Fit: " + ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        private void ShowEstimate(GeoLayout layout)
        {
            // A null layout leaves the current status as it is.
            if (layout == null) return;
            int facets = layout.FaceCount;
            // Empirical rebuild time: 0.5 s plus a linear and a quadratic term in facets. For 5000
            // facets this is 0.5 + 4 + 5.5 = 10, shown as "about 10 s".
            double seconds = 0.5 + facets * 0.0008 + facets * facets * 2.2e-7;
            // The override note and the missing-mask note are each optional; null entries are
            // dropped and the rest are joined with " · ".
            var warnings = new[]
            {
                _settings.OverrideNote,
                ModifierStack.MissingMasks(_settings.Modifiers)
            }.Where(w => w != null);
            string warning = warnings.Any() ? string.Join(" · ", warnings) : null;
            // Orange whenever a warning remains; the facet limit alone does not change the colour.
            _status.ForeColor = warning != null ? System.Drawing.Color.DarkOrange :
                System.Drawing.SystemColors.GrayText;
            // The text gets the counts and the estimate, then the layout's fit note if any, a
            // remark when facets exceed Max facets, and the warnings.
            SetStatus($"{layout.Cells:N0} cells, {facets:N0} facets ({layout.BorderFacets:N0} at the border)"
                + $" → about {seconds:0} s per rebuild"
                + (layout.FitNote != null ? " · " + layout.FitNote : "")
                + (facets > _settings.MaxFacets ? $" — more than 'Max facets' ({_settings.MaxFacets:N0})" : "")
                + (warning != null ? " · ⚠ " + warning : ""));
        }

        private void Raise()
        {
            // The canvas is repainted before listeners run, so the page's view is already up to
            // date when they react.
            Canvas.Invalidate();
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Built-in looks, listed in this order on the Presets menu and indexed by PresetForTest.
        /// The last two set Mode to on-model mapping.
        /// </summary>
        private static readonly (string name, GeoSettings settings)[] Presets =
        {
            ("Triangle pyramids (vase)",
                new GeoSettings { Lattice = GeoLatticeType.Triangle, CellSize = 5, Height = 0.8, Profile = GeoProfile.Linear }),
            ("Hex frustums (bevelled tiles)",
                new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 6, Height = 0.8, TopSize = 55, Profile = GeoProfile.Linear }),
            ("Stretched hex bevels",
                new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 6, Stretch = 0.6, Height = 0.8, TopSize = 45 }),
            ("Square pyramids",
                new GeoSettings { Lattice = GeoLatticeType.Square, CellSize = 5, Height = 1.0 }),
            ("Hex domes",
                new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 6, Height = 1.0, Profile = GeoProfile.Round }),
            ("Diamond dishes",
                new GeoSettings { Lattice = GeoLatticeType.Diamond, CellSize = 8, Stretch = 1.6, Height = -1.0, Profile = GeoProfile.Hollow }),
            ("Square pillows",
                new GeoSettings { Lattice = GeoLatticeType.Square, CellSize = 6, Height = 1.0, Profile = GeoProfile.Pillow }),
            ("Voronoi pillows (organic)",
                new GeoSettings { Lattice = GeoLatticeType.Voronoi, CellSize = 7, Randomness = 0.8, Height = 1.0, Profile = GeoProfile.Pillow }),
            ("Voronoi frustums",
                new GeoSettings { Lattice = GeoLatticeType.Voronoi, CellSize = 7, Randomness = 0.7, Height = 0.8, TopSize = 60, Profile = GeoProfile.Linear }),
            ("Voronoi openings (thicken afterwards)",
                new GeoSettings { Lattice = GeoLatticeType.Voronoi, CellSize = 8, Randomness = 0.8, Height = 0.6,
                    TopSize = 65, OpenTop = true }),
            ("Wavy grooves (strips, sharp crests)",
                new GeoSettings { Lattice = GeoLatticeType.Strips, CellSize = 3, ChunkLength = 12, Height = -0.8,
                    Profile = GeoProfile.Smooth, TopSize = 35, WarpAmplitude = 3, WarpWavelength = 45 }),
            ("Calm lines morphing into waves (strips)",
                new GeoSettings { Lattice = GeoLatticeType.Strips, CellSize = 3, ChunkLength = 12, Height = -0.8,
                    Profile = GeoProfile.Smooth, TopSize = 35, WarpAmplitude = 0.1, WarpMorph = true,
                    WarpAmplitudeEnd = 4, WarpWavelength = 50 }),
            ("Wavy triangles pulled in (pillows)",
                new GeoSettings { Lattice = GeoLatticeType.Triangle, CellSize = 9, Height = -1.0,
                    Profile = GeoProfile.Pillow, WarpAmplitude = 2.5, WarpWavelength = 45 }),
            ("Skewed waves (triangles)",
                new GeoSettings { Lattice = GeoLatticeType.Triangle, CellSize = 6, Height = 0.8,
                    Profile = GeoProfile.Smooth, ApexY = 25 }),
            ("Hex openings (thicken afterwards)",
                new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 6, Height = 0.6, TopSize = 55, OpenTop = true }),
            ("Rings of triangle pyramids (round faces)",
                new GeoSettings { Lattice = GeoLatticeType.Rings, RingPattern = GeoRingPattern.Triangles, CellSize = 5,
                    Height = 0.8, Profile = GeoProfile.Linear, RingSymmetry = 6 }),
            ("Ring bricks (round faces)",
                new GeoSettings { Lattice = GeoLatticeType.Rings, RingPattern = GeoRingPattern.Bricks, CellSize = 5,
                    Height = 0.6, TopSize = 50, Profile = GeoProfile.Linear }),
            ("Spiral fan of pyramids (log spiral)",
                new GeoSettings { Lattice = GeoLatticeType.Spiral, RingPattern = GeoRingPattern.Quads, CellSize = 5,
                    Height = 0.8, Profile = GeoProfile.Linear, RingTwist = 6 }),
            ("Sunflower pillows (golden angle)",
                new GeoSettings { Lattice = GeoLatticeType.Sunflower, CellSize = 5, Height = 0.8, Profile = GeoProfile.Pillow }),
            ("Formula: stars (hex, petals)",
                new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 8, Height = 1.0, Profile = GeoProfile.Expression,
                    Expression = "H * smoothstep(0, 1, t) * (0.7 + 0.3*cos(6*a))" }),
            ("Formula: soft cones (squares)",
                new GeoSettings { Lattice = GeoLatticeType.Square, CellSize = 6, Height = 1.0, Profile = GeoProfile.Expression,
                    Expression = "H * t^2" }),
            ("Formula: craters (hex)",
                new GeoSettings { Lattice = GeoLatticeType.Hex, CellSize = 7, Height = 1.0, Profile = GeoProfile.Expression,
                    Expression = "H * sin(pi*t) - 0.4*H*smoothstep(0.7, 1, t)" }),
            ("Formula: random heights (triangles)",
                new GeoSettings { Lattice = GeoLatticeType.Triangle, CellSize = 6, Height = 1.0, Profile = GeoProfile.Expression,
                    Expression = "H * t * (0.3 + 0.7*rank)" }),
            ("Geodesic sphere: flat triangles (Mapping = On model)",
                new GeoSettings { Mode = MappingMode.OnModel, ModelLayout = LatticeLayout.Geodesic,
                    ModelCell = GeoModelCell.Triangle, SizeBy = GeoSizeBy.CellSize, CellSize = 8,
                    Height = 0, Profile = GeoProfile.FlatPanels }),
            ("Geodesic sphere: flat hexagons (Mapping = On model)",
                new GeoSettings { Mode = MappingMode.OnModel, ModelLayout = LatticeLayout.Geodesic,
                    ModelCell = GeoModelCell.Hexagon, SizeBy = GeoSizeBy.CellSize, CellSize = 8,
                    Height = 0, Profile = GeoProfile.FlatPanels }),
        };

        /// <summary>+ Modifier: the local changers first (they need one in their mode),
        /// then ready smooth layers (any mode): waves, noise, a ramp, an image.</summary>
        private void AddModifierItems(ToolStripDropDownButton menu)
        {
            // Menu entries paired with the target they act on; entries created without a target
            // are always shown.
            var needs = new List<(ToolStripItem, GeoTarget)>();
            menu.DropDownOpening += (_, __) =>
            {
                // Visibility is checked again at every opening, because the mode of the settings
                // can change between openings.
                foreach (var (item, only) in needs) item.Visible = _settings.Offers(only);
            };
            // Names each new modifier with its kind and the modifier count plus one, so with two
            // modifiers in place "Grow" becomes "Grow 3".
            void Add2(string label, string kind, Func<Modifier> make, GeoTarget? only = null)
            {
                var item = menu.DropDownItems.Add(label, null, (_, __) =>
                {
                    var m = make();
                    m.Name = kind + " " + (_settings.Modifiers.Count + 1);
                    Add(m);
                });
                if (only != null) needs.Add((item, only.Value));
            }
            // placed over the view center by default; drags move the handles
            Vec2 Center() => Canvas?.ViewCenter ?? new Vec2(0, 0);

            // A horizontal gradient 80 wide through the view center, running from 0 to 100 on
            // height.
            Add2("Grow (gradient → height 0…100 %)", "Grow", () =>
            {
                var c = Center();
                return new LinearGradient { X1 = c.X - 40, Y1 = c.Y, X2 = c.X + 40, Y2 = c.Y,
                    NearValue = 0, FarValue = 100, GeoEffect = GeoTarget.Height };
            });
            // The same idea vertically over 60, adding to top size; it shows only when the mode
            // offers top size.
            Add2("Open up (gradient → top size +60 %)", "Open up", () =>
            {
                var c = Center();
                return new LinearGradient { X1 = c.X, Y1 = c.Y - 30, X2 = c.X, Y2 = c.Y + 30,
                    NearValue = 0, FarValue = 60, GeoEffect = GeoTarget.TopSize };
            }, GeoTarget.TopSize);
            // Shifts the apex by 30 near the point, fading to 0 at a radius of 40; it shows only
            // when the apex target is offered.
            Add2("Lean (point → apex shift 30 %)", "Lean", () =>
            {
                var c = Center();
                return new PointAttractor { X = c.X, Y = c.Y, Radius = 40,
                    NearValue = 30, FarValue = 0, GeoEffect = GeoTarget.ApexX };
            }, GeoTarget.ApexX);
            // A noise field has no position, so it is not placed at the view center.
            Add2("Thin out (noise → visibility)", "Thin out", () => new NoiseField
            {
                Scale = 20, NearValue = 100, FarValue = 30, GeoEffect = GeoTarget.Visibility
            }, GeoTarget.Visibility);
            menu.DropDownItems.Add(new ToolStripSeparator());
            // The height changers below have no target filter, so they are offered in every mode.
            Add2("Point attractor (height)", "Point attractor", () =>
            {
                var c = Center();
                return new PointAttractor { X = c.X, Y = c.Y, Radius = 30, NearValue = 0, FarValue = 100,
                    GeoEffect = GeoTarget.Height };
            });
            Add2("Line attractor (height)", "Line attractor", () =>
            {
                var c = Center();
                return new LineAttractor { X1 = c.X - 30, Y1 = c.Y - 15, X2 = c.X + 30, Y2 = c.Y + 15,
                    Radius = 10, NearValue = 0, FarValue = 100, GeoEffect = GeoTarget.Height };
            });
            Add2("Linear gradient (height)", "Linear gradient", () =>
            {
                var c = Center();
                return new LinearGradient { X1 = c.X - 40, Y1 = c.Y, X2 = c.X + 40, Y2 = c.Y, NearValue = 30, FarValue = 100,
                    GeoEffect = GeoTarget.Height };
            });
            // Measured from the margin and not placed, since it follows the outline rather than a
            // point.
            Add2("Edge distance (height)", "Edge distance", () => new EdgeDistance
            { Distance = 10, NearValue = 0, FarValue = 100, GeoEffect = GeoTarget.Height, MeasuredFrom = EdgeMeasure.Margin });
            Add2("Noise (height)", "Noise", () => new NoiseField { Scale = 20, NearValue = 130, FarValue = 30, GeoEffect = GeoTarget.Height });
            Add2("Formula (height)", "Formula", () => new FormulaField { NearValue = 100, FarValue = 0, GeoEffect = GeoTarget.Height });
            menu.DropDownItems.Add(new ToolStripSeparator());
            // On model: features on the part → relief
            Add2("Part: flatten where curved (curvature → height)", "Curvature", () => new SurfaceField
            {
                Quantity = SurfaceQuantity.Curvature, From = 0, To = 20, NearValue = 20, FarValue = 100,
                GeoEffect = GeoTarget.Height
            });
            // From 10 to 0 with near 0 and far 100, so the field turns relief off as the draft
            // falls below 10°.
            Add2("Part: no relief on walls under 10° draft (pull +Y)", "Draft", () => new SurfaceField
            {
                Quantity = SurfaceQuantity.Draft, Axis = ModelAxis.Y, From = 10, To = 0,
                NearValue = 0, FarValue = 100, GeoEffect = GeoTarget.Height
            });
            Add2("Part: grow along Y (height)", "Height along Y", () => new SurfaceField
            {
                Quantity = SurfaceQuantity.Height, Axis = ModelAxis.Y, From = 0, To = 100,
                NearValue = 100, FarValue = 20, GeoEffect = GeoTarget.Height
            });
            menu.DropDownItems.Add("Image… (height, bright = full)", null, (_, __) =>
            {
                // Returns null when no image is taken, and then nothing is added; messages go to
                // the status chips.
                var m = ModifierUi.ImageFromFile(Canvas.Outline, Center(), SetStatus);
                if (m == null) return;
                m.NearValue = 100; m.FarValue = 0; m.GeoEffect = GeoTarget.Height;
                m.Name = "Image " + (_settings.Modifiers.Count + 1);
                Add(m);
            });
            menu.DropDownItems.Add(new ToolStripSeparator());
            // Ready smooth layers: one z value per point, on top or underneath.
            // (name + formula with parameters to change; bumps and ramps below)
            foreach (var (name, formula) in LayerPresets)
            {
                // The kind is the name before its first bracket, so "Waves along X (period 20 mm)"
                // becomes the modifier name "Waves along X". Unlike the Add2 entries, these names
                // are not numbered.
                string kind = name.Split('(')[0].Trim();
                // The label lowercases only the first letter, giving "Layer: waves along X (period
                // 20 mm)".
                menu.DropDownItems.Add("Layer: " + char.ToLower(name[0]) + name.Substring(1), null,
                    (_, __) =>
                {
                    // The preset formula is the starting point; its parameters are changed in the
                    // editor.
                    var m = new LayerFormula { Name = kind, Formula = formula };
                    Add(m);
                    // parameters are changed in the editor
                });
            }
            // Targets the layer, adding up to 0.5 on top of the relief instead of changing cell
            // height.
            Add2("Layer: bumps (noise, 0.5 mm)", "Layer bumps", () => new NoiseField
            {
                Scale = 15, NearValue = 0.5, FarValue = 0, GeoEffect = GeoTarget.Layer
            });
            // The endpoints are swapped (start to the right of the center), so with near 1 and far
            // 0 the layer rises by 1 across 80 from right to left.
            Add2("Layer: ramp (gradient, 0 → 1 mm)", "Layer ramp", () =>
            {
                var c = Center();
                return new LinearGradient { X1 = c.X + 40, Y1 = c.Y, X2 = c.X - 40, Y2 = c.Y,
                    NearValue = 1, FarValue = 0, Falloff = FalloffCurve.Linear, GeoEffect = GeoTarget.Layer };
            });
            // Same image import as above, but mapped to a layer of up to 1 instead of to height.
            menu.DropDownItems.Add("Layer: image… (bright = 1 mm up)", null, (_, __) =>
            {
                var m = ModifierUi.ImageFromFile(Canvas.Outline, Center(), SetStatus);
                if (m == null) return;
                m.NearValue = 1; m.FarValue = 0; m.GeoEffect = GeoTarget.Layer;
                m.Name = "Layer image " + (_settings.Modifiers.Count + 1);
                Add(m);
            });
        }

        /// <summary>The same drawing the canvas shows, as a clean guide layer over the paint map.</summary>
        private IEnumerable<Vec2[]> PaintOverlay()
        {
            // Runs only when enumerated. With no layout it yields nothing; crease curves take
            // priority over the lattice.
            var l = Canvas.Layout;
            if (l == null) yield break;
            if (l.CreaseCurves != null)
            {
                // Closed curves get their first point added again at the end so the drawn polyline
                // closes.
                foreach (var (pts, closed) in l.CreaseCurves)
                    yield return closed
                        ? pts.Concat(new[] { pts[0] }).ToArray()
                        : pts;
            }
            else if (l.Lattice != null)
            {
                // same world space as the canvas and the face paint map
                foreach (var cell in l.Lattice.Cells)
                {
                    // Corner indices are looked up in the lattice vertices, in the cell's corner
                    // order.
                    var src = cell.Corners.Select(i => l.Lattice.Vertices[i]).ToArray();
                    var outline = new List<Vec2>();
                    // Each edge is split into eight steps and every point is warped, so a curved
                    // lattice draws as a curve. A four-corner cell gives 4 × 8 = 32 points plus
                    // the closing one, 33 in all.
                    for (int i = 0; i < src.Length; i++)
                        for (int k = 0; k < 8; k++)
                            outline.Add(l.Warp(src[i] + (src[(i + 1) % src.Length] - src[i]) * (k / 8.0)));
                    outline.Add(outline[0]);       // closed
                    yield return outline.ToArray();
                }
            }
        }

        /// <summary>Follow edges: add an item on the next side.</summary>
        private void AddFollowEdge()
        {
            // NewItem returns null when no item is made; its status text is shown in both cases.
            var item = FollowEdgesUi.NewItem(Canvas.Outline, _settings.FollowEdges, out string status);
            if (item != null) Add(item);
            SetStatus(status);
        }

        private void MoveSelected(int step)
        {
            // Nothing selected means nothing to move.
            if (!(_items.SelectedItem is Item it)) return;
            bool ok;
            // Dispatches by kind so only the item's own list is reordered, which keeps the
            // combined list's grouping by kind.
            if (it.Target is CreaseSource c) ok = Move(_settings.CreaseSources, c, step);
            else if (it.Target is Modifier m) ok = Move(_settings.Modifiers, m, step);
            else if (it.Target is KeepOutZone k) ok = Move(_settings.Locks, k, step);
            else if (it.Target is FollowEdge f) ok = Move(_settings.FollowEdges, f, step);
            else ok = false;
            // At either end Move reports false and the list is not rebuilt or announced.
            if (!ok) return;
            // Reselects the moved item by reference at its new position.
            Fill(it.Target);
            Raise();
        }

        private void RemoveSelected()
        {
            // Nothing selected means nothing to remove.
            if (!(_items.SelectedItem is Item it)) return;
            if (it.Target is CreaseSource c) _settings.CreaseSources.Remove(c);
            else if (it.Target is Modifier m) _settings.Modifiers.Remove(m);
            else if (it.Target is KeepOutZone k) _settings.Locks.Remove(k);
            else if (it.Target is FollowEdge f) _settings.FollowEdges.Remove(f);
            // After a removal nothing is selected and the editor is hidden.
            Fill(null);
            Raise();
        }

        // ---------------- test helpers (no UI) ----------------
        // Buttons of the Mode mini-bar, for the page tests (they press them and read what they say)
        internal ToolStripDropDownButton ModifierMenuForTest { get; private set; }
        /// <summary>
        /// Set in the constructor to the Follow edges button.
        /// </summary>
        internal ToolStripButton FollowButtonForTest { get; private set; }
        /// <summary>
        /// Set in the constructor to the Fit pattern split button, whose drop-down holds the
        /// rotation toggle.
        /// </summary>
        internal ToolStripSplitButton FitButtonForTest { get; private set; }
        /// <summary>
        /// The same editor the page shows, for reading and changing the selected item's values.
        /// </summary>
        internal ObjectEditor EditorForTest => _grid;

        /// <summary>
        /// Adds through Add, so the list, selection and SettingsChanged behave as after a menu
        /// click; "layer", "lines" and "lock" pick those kinds, and any other text adds a height
        /// noise modifier.
        /// </summary>
        internal void AddForTest(string kind)
        {
            if (kind == "layer")
            {
                Add(new LayerFormula { Name = "Waves along X", Formula = LayerPresets[0].formula });
                return;
            }
            if (kind == "lines")
            {
                Add(new CreaseLines { Name = "Lines", Spacing = 8, Angle = 30 });
                return;
            }
            if (kind == "lock")
            {
                Add(new KeepOutCircle { X = Canvas.ViewCenter.X, Y = Canvas.ViewCenter.Y, Radius = 10, Name = "Lock circle" });
                return;
            }
            Add(new NoiseField { Scale = 20, NearValue = 130, FarValue = 30, GeoEffect = GeoTarget.Height,
                Name = "Noise" });
        }

        /// <summary>
        /// Removes the selected entry exactly as the Remove button does.
        /// </summary>
        internal void RemoveSelectedForTest() => RemoveSelected();

        /// <summary>
        /// Selects by reference through Fill; an object not in the lists clears the selection.
        /// </summary>
        internal void SelectForTest(object item) => Fill(item);

        // Applying a preset keeps placement and modifiers
        internal void PresetForTest(int i)
        {
            // Indexes the built-in presets in menu order; an index outside them throws
            // IndexOutOfRangeException.
            _settings.ApplyPreset(Presets[i].settings);
            Raise();
        }

        // Ready smooth layers: one z value per point, on top or underneath.
        // (name without parameters; the Layer editor has the kind's fields.)
        private static readonly (string name, string formula)[] LayerPresets =
        {
            ("Waves along X (period 20 mm)", "0.3 * sin(2*pi*x/20)"),
            ("Diagonal waves", "0.3 * sin(2*pi*(x + y)/25)"),
            ("Ripples (rings around the origin)", "0.25 * sin(2*pi*sqrt(x^2 + y^2)/12)"),
            ("Noise (15 mm blobs)", "0.6 * (noise(x/15, y/15) - 0.5)"),
            ("Ramp along Y (1 mm per 100 mm)", "y / 100"),
            ("Own formula", "0"),
        };

        /// <summary>
        /// Moves within one list by removing and inserting. For [A, B, C], moving B by +1 gives [A,
        /// C, B]; a missing item or a step past either end returns false and leaves the list as it
        /// was.
        /// </summary>
        private static bool Move<T>(List<T> list, T item, int step)
        {
            int i = list.IndexOf(item);
            int j = i + step;
            if (i < 0 || j < 0 || j >= list.Count) return false;
            list.RemoveAt(i);
            list.Insert(j, item);
            return true;
        }

        /// <summary>+ Creases: generators added from the menu, with the canvas view center
        /// as the natural start (the X/Y fields stay for exact design points).</summary>
        private void AddCreaseItems(ToolStripDropDownButton menu)
        {
            // Names each generator with its label up to the first bracket and the generator count
            // plus one, so "Edge rows (offsets of the outline)" with two generators in place
            // becomes "Edge rows 3".
            void Add2(string label, Func<CreaseSource> make)
            {
                menu.DropDownItems.Add(label, null, (_, __) =>
                {
                    var c = make();
                    c.Name = label.Split('(')[0].Trim() + " " + (_settings.CreaseSources.Count + 1);
                    Add(c);
                });
            }
            // Diamonds: two line families.
            Add2("Lines", () => new CreaseLines { Spacing = 5 });
            Add2("Diagonal lines (two directions: diamonds)", () =>
            {
                var c = new CreaseLines { Spacing = 6, Angle = 45 };
                _settings.CreaseSources.Add(new CreaseLines { Name = "Diagonal lines (2)", Spacing = 6, Angle = -45 });
                return c;
            });
            Add2("Waves", () => new CreaseLines { Spacing = 5, Amplitude = 1.5, Wavelength = 20 });
            Add2("Waves alternating (cells)", () => new CreaseLines
            { Spacing = 4, Amplitude = 2.5, Wavelength = 20, PhaseStep = 180 });
            Add2("Edge rows (offsets of the outline)", () => new CreaseOffsets { Spacing = 4, Count = 3 });
            Add2("Rings", () =>
            {
                // Centered on the view center rounded to one decimal, or on the origin when there
                // is no canvas.
                var c = Canvas?.ViewCenter ?? new Vec2(0, 0);
                return new CreaseRings { X = Math.Round(c.X, 1), Y = Math.Round(c.Y, 1), Spacing = 5 };
            });
            Add2("Rays", () =>
            {
                var c = Canvas?.ViewCenter ?? new Vec2(0, 0);
                return new CreaseRays { X = Math.Round(c.X, 1), Y = Math.Round(c.Y, 1), Count = 12, Inner = 3 };
            });
            Add2("Spiral", () =>
            {
                var c = Canvas?.ViewCenter ?? new Vec2(0, 0);
                return new CreaseSpiral { X = Math.Round(c.X, 1), Y = Math.Round(c.Y, 1), Spacing = 5, Inner = 2 };
            });
            // Contours of the formula, one every 5 units of its value.
            Add2("Contours (formula)", () => new CreaseContours
            { Formula = "y - 3*sin(2*pi*x/20)", Step = 5 });
        }

        // Canvas that keeps a native exception from closing the host app
        private sealed class GuardedGeoCanvas : GeoCanvas
        {
            /// <summary>
            /// Any exception thrown while the base canvas handles a window message is logged and
            /// goes no further, so message handling carries on.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                try { base.WndProc(ref m); }
                catch (Exception ex) { Log.Error("Geometric Surface", "canvas", ex); }
            }
        }

        /// <summary>
        /// List entry wrapping one settings item; its ToString is the text the list shows.
        /// </summary>
        private sealed class Item
        {
            /// <summary>
            /// The settings object itself, matched later by reference in IndexOf and the move and
            /// remove methods.
            /// </summary>
            public object Target;
            /// <summary>
            /// Items() yields only crease generators, follow edges, modifiers and keep-outs, so the
            /// last branch receives keep-outs, which are marked with a lock sign.
            /// </summary>
            public override string ToString()
            {
                if (Target is Modifier m) return m.GeoLabel;
                if (Target is CreaseSource c) return c.ToString();
                if (Target is FollowEdge f) return f.ToString();
                return "🔒 " + ((KeepOutZone)Target).Name;
            }
        }
    }
}
