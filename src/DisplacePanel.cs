/*
 * Builds the Displace panel and two helper types. The toolbars raise events for image fitting,
 * presets, settings files and new modifiers, and the host handles them. The host then calls
 * ShowModifiers, which refills the row list and the property editor from the settings' Modifiers,
 * with a pinned Edges row in front. Row actions such as remove, duplicate and drop change that
 * list directly and report through ModifiersChanged. DisplaceFace holds data for one face.
 * SegmentSet puts 2D segments into a uniform grid and finds the nearest distance, up to a limit,
 * by searching rings of cells outward.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    // The Displace UI: canvas on top, the modifier list stacked under the property editor, status bar at the bottom.
    internal sealed class DisplacePanel : UserControl
    {
        /// <summary>
        /// Assigned in the constructor only after the modifier menu is built; the menu callbacks
        /// use Canvas?. so a call made before that point gets a (0,0) centre and a null outline.
        /// </summary>
        public readonly DisplaceCanvas Canvas;
        private readonly StatusChips _status;
        private readonly PanelHeader _header;

        // The current settings as XML, for saving own presets and settings files.
        public Func<string> CurrentXml;
        private readonly ObjectEditor _modGrid;
        private readonly ItemList _mods;
        private LowerPart _lower;
        /// <summary>
        /// True while ShowModifiers fills and selects rows, so SelectedIndexChanged does not send a
        /// programmatic selection back out as a user pick.
        /// </summary>
        private bool _filling;
        private DisplaceEdgesView _edges;
        /// <summary>
        /// Remembers that the user last chose the Edges row, so ShowModifiers can select it again
        /// when no modifier is passed.
        /// </summary>
        bool _edgesPicked;
        /// <summary>
        /// Carries the fit kind and the "Allow rotation" check state, read at the moment the item
        /// is clicked.
        /// </summary>
        public event Action<DisplaceFit.Kind, bool> FitImage;
        public event Action<int> ModifierPicked;                         // -1 = Edges
        public event Action<Modifier> ModifierCreated;
        public event Action<Modifier> ModifiersChanged;
        public event Action<int> TexturePresetChosen;                    // a generated-texture preset by index
        public event Action<string> OwnPresetChosen;                     // a saved own preset's XML
        public event Action<string> SettingsOpened;                      // an opened settings file's XML
        public event Action ModifierEdited;
        internal KeyHints Hints { get; private set; }
        internal SizeBar SizeBar { get; private set; }

        public DisplacePanel(DisplaceSettings settings)
        {
            Size = new Size(420, 520);
            BackColor = SystemColors.Window;

            // Static actions live with the upper part (the exception is the modifier menu, whose item list is always in the panel
            // below — layout/Container.md §1), snapshots in the modifiers row, the placement of the image on the right.
            var upper = PanelChrome.Bar(); var lower = PanelChrome.Bar();
            var fit = new ToolStripDropDownButton("Fit image")
            {
                ToolTipText = "Place the image to fit the faces (undo reverts it)"
            };
            // A checkable item that each fit handler reads; it sits last, below the separator.
            var rotate = new ToolStripMenuItem("Allow rotation") { CheckOnClick = true, ToolTipText = "The fit may turn the image (0° / 90°, or along the outline's main edges)" };
            fit.DropDownItems.Add(new ToolStripMenuItem("Whole repeats (tiled)", null, delegate { FitImage?.Invoke(DisplaceFit.Kind.WholeRepeats, rotate.Checked); })
            { ToolTipText = "Width so a whole number of tiles goes across, a seam on the edge, centred" });
            fit.DropDownItems.Add(new ToolStripMenuItem("Cover the faces", null, delegate { FitImage?.Invoke(DisplaceFit.Kind.Cover, rotate.Checked); })
            { ToolTipText = "One image over the whole outline (no tiling)" });
            fit.DropDownItems.Add(new ToolStripMenuItem("Fit inside the faces", null, delegate { FitImage?.Invoke(DisplaceFit.Kind.Contain, rotate.Checked); })
            { ToolTipText = "The whole image inside the outline's box" });
            fit.DropDownItems.Add(new ToolStripSeparator());
            fit.DropDownItems.Add(rotate);
            var fitView = new ToolStripButton("Fit view") { ToolTipText = "Zoom the canvas to the faces (double-click in the canvas does the same)" };
            var addMenu = new ToolStripDropDownButton("+ Modifier")
            {
                ToolTipText = "Change the displacement locally: its amplitude in %, or a height added in mm"
            };
            ModifierMenuForTest = addMenu;
            // The returned refresh action is kept for tests; the context callbacks read Canvas and
            // Mods when they are called, so they always see the current settings.
            _modRefresh = ModifierMenu.Build(addMenu, new ModifierMenuContext
            {
                Scope = EditorScope.Displace,
                Centre = () => Canvas?.ViewCenter ?? new Vec2(0.0, 0.0),
                Outline = () => Canvas?.Outline,
                Add = (Modifier m) => ModifierCreated?.Invoke(m),
                Status = SetStatus,
                Count = () => Mods?.Count ?? 0
            });
            var textures = new ToolStripDropDownButton("Presets")
            {
                ToolTipText = "Generated textures (Source = Generated): sand, leather, stipple, wood, brushed, knurl … with a depth"
            };
            for (int i = 0; i < TexturePresets.All.Length; i++)
            {
                // Copies the counter because a for-loop variable is shared by every closure;
                // capturing i would make every item report TexturePresets.All.Length.
                int index = i;
                textures.DropDownItems.Add(TexturePresets.All[i].Item1, null, (_, __) => TexturePresetChosen?.Invoke(index));
            }
            // Number of generated-preset items; anything after them is the own-preset section.
            int builtIn = textures.DropDownItems.Count;
            textures.DropDownOpening += delegate
            {
                while (textures.DropDownItems.Count > builtIn) textures.DropDownItems.RemoveAt(builtIn);
                SettingsFiles.AddOwn(textures, SettingsFiles.Displace, () => CurrentXml?.Invoke() ?? "", (string xml, string _) => OwnPresetChosen?.Invoke(xml), SetStatus);
            };
            var file = SettingsFiles.FileMenu(SettingsFiles.Displace, () => CurrentXml?.Invoke() ?? "", xml => SettingsOpened?.Invoke(xml), SetStatus);
            PanelChrome.With(textures, PanelGlyph.Presets, upper);
            PanelChrome.With(file, PanelGlyph.File, upper);
            PanelChrome.With(fit, PanelGlyph.Fit, upper);
            PanelChrome.With(fitView, PanelGlyph.FitView, upper);
            PanelChrome.With(addMenu, PanelGlyph.Modifier, lower);
            upper.Items.AddRange(new ToolStripItem[] { textures, file, new ToolStripSeparator(), fit, fitView });
            lower.Items.AddRange(new ToolStripItem[] { addMenu });

            Canvas = new DisplaceCanvas { Dock = DockStyle.Fill, Settings = settings };
            fitView.Click += delegate { Canvas.FitView(); };

            _status = new StatusChips();
            string[] stepKeys = { "Drag: move the image", "Drag a handle: edit a modifier", "Right or middle drag: pan", "Wheel: zoom · Ctrl + wheel: turn · Shift + wheel: image size", "Double-click: fit the view", "Ctrl + Z / Y: undo / redo" };
            _header = new PanelHeader(1, "Surface Displace", "surface-displace", string.Join(Environment.NewLine, stepKeys))
            { Mode = EnumText.Of(settings.Mode) };

            _mods = new ItemList { Dock = DockStyle.Bottom, Height = 128 };
            WireRows();
            _mods.SelectedIndexChanged += delegate
            {
                if (_filling) return;
                _edgesPicked = _mods.SelectedItem is DisplaceEdgesView;
                // With the Edges row at index 0, list index 3 is reported as modifier 2; the Edges
                // row or no selection is reported as -1.
                int first = _mods.Items.Count > 0 && _mods.Items[0] is DisplaceEdgesView ? 1 : 0;      // the Edges row is not a modifier
                ModifierPicked?.Invoke(_edgesPicked || _mods.SelectedIndex < 0 ? -1 : _mods.SelectedIndex - first);
            };

            _modGrid = new ObjectEditor(EditorScope.Displace)
            {
                Dock = DockStyle.Bottom, Height = 230, Visible = false,
                HideEnabled = true     // the list has its switch on each row (Panels.md) — not a second one next to the title
            };
            _modGrid.ValueOffered = (p, v) =>                                      // the twist axis needs a centre — until the user draws one, the mode is not on offer
            {
                // Only the Twist value is gated, and only by a centre on the edited modifier;
                // every other value is offered.
                if (v is DisplaceTarget dt && dt == DisplaceTarget.Twist) return (_modGrid.Target as Modifier)?.Centre != null;
                return true;
            };
            _modGrid.Choices = p => p.Name == "MaskName"                           // masks are chosen by name from the list, not typed
                ? ModifierStack.MaskNames(Canvas?.Settings?.Modifiers, _modGrid.Target) : null;
            _modGrid.ValueChanged += () => { _mods.Changed(); ModifierEdited?.Invoke(); };     // per value — the layer composes
            _modGrid.ValueChanging += () => { _mods.Changed(); Canvas.LiveEdit(); };        // live — the layer composes at this timer's end
            _lower = new LowerPart("displace", _mods, _modGrid);
            _mods.EmptyHint = "+ Modifier adds one: it is listed here";

            // WinForms lays out docked controls from the last added to the first, so the bars
            // added later take the edges first and the Fill canvas, added first, gets the space
            // left over.
            Controls.Add(Canvas);
            Controls.Add(Hints = new KeyHints(stepKeys));
            Canvas.ContextHint.Changed += h => Hints.Context = h;
            Controls.Add(SizeBar = new SizeBar(_lower));      // under the faces, above the list — as in Excavate
            Controls.Add(_lower);
            Controls.Add(PanelChrome.Rule(DockStyle.Bottom));   // the list on the right: a full-width line would cut the panel asymmetrically
            Controls.Add(_status);
            Controls.Add(lower);
            Controls.Add(upper);
            Controls.Add(_header);                              // Fill: outside Dock=Fill the toolbars would end up under it
        }

        public void SetStatus(string text)
        {
            // A null text clears the status.
            _status.Text = text ?? "";
        }

        public void ShowModifiers(IList<Modifier> mods, int selected, object modifier)              // selected = -1 → the Edges row
        {
            // An explicit modifier wins; otherwise the Edges view is edited if it was the last
            // pick; otherwise the target is null and the editor is hidden.
            var edges = EdgesItem();
            object target = modifier ?? (_edgesPicked && edges != null ? edges : null);
            _modGrid.Target = target;
            _lower.ShowEditor(target != null);
            if (Canvas.Settings != null)
                _header.Mode = EnumText.Of(Canvas.Settings.Mode);                  // the fit sets it; undo/redo too
            _filling = true;
            try
            {
                // The Edges view goes first when settings exist, followed by the modifiers in list
                // order.
                var items = (edges != null ? new object[] { edges } : new object[0]).Concat(mods).ToList();
                // Rows are rebuilt only when the item sequence differs. Otherwise Changed just
                // redraws the summaries, so scroll and row state survive an edit. EdgesItem
                // returns the same instance for the same settings, so the sequences can match.
                if (!items.SequenceEqual(_mods.Items))
                {
                    _mods.BeginUpdate(); _mods.Items.Clear();
                    foreach (var it in items) _mods.Items.Add(it);
                    _mods.EndUpdate();
                }
                else _mods.Changed();
                int offset = edges != null ? 1 : 0;
                // With Edges present and 5 modifiers, selected=2 gives row 3. An out-of-range or
                // negative selected gives row 0 only when no modifier is passed and Edges was
                // picked; otherwise it gives -1, which clears the selection.
                _mods.SelectedIndex = selected >= 0 && selected < mods.Count ? selected + offset
                    : (modifier == null && _edgesPicked && edges != null ? 0 : -1);
            }
            finally { _filling = false; }
        }

        // The summary and the editor are one object — rebuilding it may not drop the row the editor is reading.
        private DisplaceEdgesView EdgesItem()
        {
            var s = Canvas?.Settings;
            if (s == null) return null;
            // A new view is made only when the settings object itself is replaced (reference
            // compare); value edits keep the same row object.
            if (_edges == null || !ReferenceEquals(_edges.S, s)) return _edges = new DisplaceEdgesView(s);
            return _edges;
        }

        /// <summary>
        /// Null when there is no canvas or no settings; the row actions then do nothing.
        /// </summary>
        private IList<Modifier> Mods { get { return Canvas?.Settings?.Modifiers; } }
        internal ToolStripDropDownButton ModifierMenuForTest { get; private set; }
        internal ItemList ItemsForTest { get { return _mods; } }
        internal ObjectEditor EditorForTest { get { return _modGrid; } }
        internal void RefreshMenuForTest() { _modRefresh(); }
        private readonly Action _modRefresh;

        private void WireRows()
        {
            // The Edges row gets a fixed glyph and title. A null enabled state gives it no on/off
            // switch, and every edit action is limited to modifiers.
            _mods.GlyphOf = o => o is Modifier m ? (PanelGlyph?)ModifierUi.GlyphOf(m) : o is DisplaceEdgesView ? PanelGlyph.SourceEdge : (PanelGlyph?)null;
            _mods.TitleOf = o => o is DisplaceEdgesView ? "Edges" : ModifierUi.NameOf(o);
            _mods.DetailOf = o => o is Modifier m ? ModifierUi.Summary(m, EditorScope.Displace) : (o as DisplaceEdgesView)?.Summary;
            _mods.EnabledOf = o => o is Modifier ? ModifierUi.EnabledOf(o) : (bool?)null;
            _mods.CanRename = o => o is Modifier; _mods.CanDuplicate = o => o is Modifier; _mods.CanRemove = o => o is Modifier; _mods.CanDrag = o => o is Modifier;
            // The Edges row is pinned above the list, so the gaps refer to the modifiers only — otherwise a drop lands under the
            // picker row and the list's own step-back rule silently places it among the modifiers.
            _mods.CanDropAt = (o, gap) => o is Modifier m && Mods is List<Modifier> ms && ModifierUi.PlaceInOwnList(_mods.Items.ToList(), m, gap, ms) >= 0;
            _mods.Toggled += o => { ModifierUi.Toggle(o); ModifiersChanged?.Invoke(o as Modifier); };
            _mods.Renamed += (o, name) => { ModifierUi.SetName(o, name); ModifiersChanged?.Invoke(o as Modifier); };
            // Removes from the settings list itself and passes null, since no modifier is left to
            // select.
            _mods.Removed += o => { var l = Mods; if (l == null || !(o is Modifier m)) return; l.Remove(m); ModifiersChanged?.Invoke(null); };
            // The copy goes right after its source, and the copy is reported so it becomes the
            // selected row.
            _mods.Duplicated += o => { var l = Mods; if (l == null || !(o is Modifier m)) return; var copy = ModifierUi.Copy(m); l.Insert(l.IndexOf(m) + 1, copy); ModifiersChanged?.Invoke(copy); };
            _mods.Dropped += (o, gap) =>
            {
                // Drop repeats the CanDropAt checks, because the list may have changed since the
                // drag began.
                if (!(Mods is List<Modifier> ms) || !(o is Modifier m)) return;
                int to = ModifierUi.PlaceInOwnList(_mods.Items.ToList(), m, gap, ms);
                // MoveTo returning false means nothing moved, so no change is reported.
                if (!ModifierUi.MoveTo(ms, m, to)) return;
                ModifiersChanged?.Invoke(m);
            };
        }
    }

    // The NURBS of one face, the mesh taken from it, and the stitch chart (layout/MeshDisplace.md §0.3 / §5).
    public sealed class DisplaceFace
    {
        public NurbsSurface Nurbs;
        public double[] Mesh;
        public PoleChart Chart;
        public double Sign = 1.0;                               // +1 outward, -1 with the faces flipped
    }

    // The outline (and seam) segments kept flat, with a coarse grid for the nearest-segment queries (DisplaceRenderer.cs §3.6).
    public sealed class SegmentSet
    {
        /// <summary>
        /// Zero-length segments are already removed; indices into this list are what the grid
        /// stores.
        /// </summary>
        private readonly List<(Vec2 a, Vec2 b)> _segs;
        private readonly double _cell;
        /// <summary>
        /// Maps a cell coordinate to the indices of segments whose bounding box touches that cell.
        /// </summary>
        private readonly Dictionary<(int, int), List<int>> _grid = new Dictionary<(int, int), List<int>>();
        public int Count { get { return _segs.Count; } }

        public SegmentSet(System.Collections.Generic.IEnumerable<(Vec2, Vec2)> segs)
        {
            // A zero-length segment would make SegDist divide 0 by 0, and the NaN would carry into
            // the result.
            _segs = segs.Where(s => (s.Item1 - s.Item2).Length > 1e-9).ToList();
            // With nothing to index, the cell size only has to be nonzero; Distance then returns
            // maxDist.
            if (_segs.Count == 0) { _cell = 1.0; return; }
            double avg = _segs.Average(s => (s.Item1 - s.Item2).Length);
            // Cells are four times the average segment length, at least 0.5. An average of 0.2
            // gives 0.8; an average of 0.05 gives 0.2, raised to 0.5.
            _cell = Math.Max(avg * 4, 0.5);
            for (int k = 0; k < _segs.Count; k++)
            {
                var s = _segs[k];
                // A segment is put in every cell of its bounding box, even cells it does not
                // cross. With cell 0.5, segment (0,0)-(1.2,0.3) goes into x cells 0..2 of y cell
                // 0.
                int x0 = Cell(Math.Min(s.Item1.X, s.Item2.X)), x1 = Cell(Math.Max(s.Item1.X, s.Item2.X));
                int y0 = Cell(Math.Min(s.Item1.Y, s.Item2.Y)), y1 = Cell(Math.Max(s.Item1.Y, s.Item2.Y));
                for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++)
                    {
                        if (!_grid.TryGetValue((x, y), out var l)) _grid[(x, y)] = l = new List<int>();
                        l.Add(k);
                    }
            }
        }

        private int Cell(double v)
        {
            // Floor keeps negative coordinates in the right cell: -0.1/0.5 gives -1, where
            // truncation would give 0.
            return (int)Math.Floor(v / _cell);
        }

        /// <summary>
        /// The result is at most maxDist, so maxDist also means nothing was found nearer.
        /// </summary>
        public double Distance(Vec2 p, double maxDist)
        {
            if (_segs.Count == 0) return maxDist;
            int cx = Cell(p.X), cy = Cell(p.Y); double best = maxDist;
            // Enough rings to cover maxDist, plus one for p's position inside its own cell.
            int rings = (int)Math.Ceiling(maxDist / _cell) + 1;
            for (int r = 0; r <= rings; r++)
            {
                // Cells of ring r are at least (r-1)·cell from p, so no closer segment can lie
                // further out. With cell 0.5 and best 0.3, rings 0 and 1 are searched and ring 2
                // (0.5 > 0.3) stops the search.
                if ((r - 1) * _cell > best) break;
                for (int x = cx - r; x <= cx + r; x++)
                    for (int y = cy - r; y <= cy + r; y++)
                    {
                        // Only the border of the (2r+1)-square is measured, since inner cells
                        // belong to earlier rings.
                        if (Math.Max(Math.Abs(x - cx), Math.Abs(y - cy)) != r) continue;
                        if (!_grid.TryGetValue((x, y), out var l)) continue;
                        // A segment stored in several cells may be measured more than once; that
                        // does not change the minimum.
                        foreach (int k in l) best = Math.Min(best, SegDist(p, _segs[k].a, _segs[k].b));
                    }
            }
            return best;
        }

        private static double SegDist(Vec2 p, Vec2 a, Vec2 b)
        {
            var ab = b - a;
            // Projects p onto the segment's line and clamps t to [0,1]. For a=(0,0), b=(2,0),
            // p=(3,1): t = 6/4 = 1.5, clamped to 1, so the nearest point is b and the distance is
            // √2 ≈ 1.414.
            double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / (ab.X * ab.X + ab.Y * ab.Y)));
            return (p - (a + ab * t)).Length;
        }
    }
}
