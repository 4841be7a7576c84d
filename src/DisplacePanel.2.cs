/*
 * Builds the Surface Displace panel and turns its toolbar, menu and list actions into events; the
 * panel never changes settings itself. The host handles those events and calls ShowModifiers to
 * refresh the modifier list, the property grid and the button states. CurrentXml is read on demand
 * by the presets and file menus so they can save the current settings. The _filling flag links
 * ShowModifiers to the list's selection handler, and the order of Controls.Add sets the layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AdvancedSurfaceTools {
  // The Surface Displace panel: a toolbar, the preview canvas, and the modifier list with its options.
  internal sealed class DisplacePanel : UserControl {

    public readonly DisplaceCanvas Canvas;
    private readonly StatusChips _status;
    private readonly PanelHeader _header;
    private readonly ToolStripButton _remove;
    private readonly ToolStripButton _up;
    private readonly ToolStripButton _down;
    private readonly ObjectEditor _modGrid;
    private readonly ListBox _mods;
    /// <summary>
    /// True only while ShowModifiers fills or selects in _mods, so that selection changes it makes
    /// itself do not raise ModifierPicked back to the host.
    /// </summary>
    private bool _filling;

    // Button → command.
    public event Action<DisplaceFit.Kind, bool> FitImage;         // kind, allow rotation
    public event Action<int> ModifierPicked;                      // modifier index (-1: none)
    public event Action<int> ModifierAdded;                       // addKinds index
    public event Action<int> TexturePresetChosen;                 // index into TexturePresets.All
    public event Action<string> OwnPresetChosen;                  // full settings xml of one of the user's own presets
    public event Action<string> SettingsOpened;                   // full settings xml from an opened file
    /// <summary>
    /// A plain delegate, not an event; when it is unset, the presets and file menus are given an
    /// empty string as the current settings.
    /// </summary>
    public Func<string> CurrentXml;                               // the panel's current settings
    public event Action ModifierRemoved;
    public event Action<int> ModifierMoved;                       // -1 up, 1 down
    public event Action ModifierEdited;                           // the modifier grid changed a value

    /// <summary>
    /// Each entry of addKinds becomes one item under "+ Modifier", and its position in the array is
    /// the value passed to ModifierAdded.
    /// </summary>
    public DisplacePanel(DisplaceSettings settings, string[] addKinds) {
      Size = new Size(420, 520);
      BackColor = SystemColors.Window;

      var bar = PanelChrome.Bar();
      var modBar = PanelChrome.Bar();
      var fit = new ToolStripDropDownButton("Fit image") { ToolTipText = "Place the image to fit the faces (undo reverts it)" };
      // One shared check item; each fit entry reads rotate.Checked at click time, so the choice
      // applies to whichever fit kind is clicked next.
      var rotate = new ToolStripMenuItem("Allow rotation") { CheckOnClick = true,
        ToolTipText = "The fit may turn the image (0° / 90°, or along the outline's main edges)" };
      fit.DropDownItems.Add(new ToolStripMenuItem("Whole repeats (tiled)", null,
        delegate { if (FitImage != null) FitImage(DisplaceFit.Kind.WholeRepeats, rotate.Checked); }) {
        ToolTipText = "Width so a whole number of tiles goes across, a seam on the edge, centred" });
      fit.DropDownItems.Add(new ToolStripMenuItem("Cover the faces", null,
        delegate { if (FitImage != null) FitImage(DisplaceFit.Kind.Cover, rotate.Checked); }) {
        ToolTipText = "One image over the whole outline (no tiling)" });
      fit.DropDownItems.Add(new ToolStripMenuItem("Fit inside the faces", null,
        delegate { if (FitImage != null) FitImage(DisplaceFit.Kind.Contain, rotate.Checked); }) {
        ToolTipText = "The whole image inside the outline's box" });
      fit.DropDownItems.Add(new ToolStripSeparator());
      fit.DropDownItems.Add(rotate);
      var fitView = new ToolStripButton("Fit view") {
        ToolTipText = "Zoom the canvas to the faces (double-click in the canvas does the same)" };

      var add = new ToolStripDropDownButton("+ Modifier") {
        ToolTipText = "Change the displacement locally: its amplitude in %, or a height added in mm" };
      for (int k = 0; k < addKinds.Length; k++) {
        // Copies the loop variable, because a C# for-loop variable is shared across iterations;
        // capturing k directly would make every item report addKinds.Length.
        int kind = k;
        add.DropDownItems.Add(addKinds[k], null,
          delegate { if (ModifierAdded != null) ModifierAdded(kind); });
      }
      _remove = new ToolStripButton("✕ Remove") { ToolTipText = "Remove the selected modifier", Enabled = false };
      _remove.Click += delegate { if (ModifierRemoved != null) ModifierRemoved(); };
      _up = new ToolStripButton("▲") { ToolTipText = "Move up (applied earlier)", Enabled = false };
      _down = new ToolStripButton("▼") { ToolTipText = "Move down", Enabled = false };
      _up.Click += delegate { if (ModifierMoved != null) ModifierMoved(-1); };
      _down.Click += delegate { if (ModifierMoved != null) ModifierMoved(1); };

      // Texture presets: fixed entries, then the user's own.
      var textures = new ToolStripDropDownButton("Presets") {
        ToolTipText = "Generated textures (Source = Generated): sand, leather, stipple, wood, brushed, knurl … with a depth" };
      for (int q = 0; q < TexturePresets.All.Length; q++) {
        int index = q;
        textures.DropDownItems.Add(TexturePresets.All[q].Item1, null,
          delegate { if (TexturePresetChosen != null) TexturePresetChosen(index); });
      }
      // Counts only the fixed preset entries. On each opening, everything after them is removed
      // and the user's own presets are added again through SettingsFiles.AddOwn, so repeated
      // openings never duplicate them.
      int builtIn = textures.DropDownItems.Count;
      textures.DropDownOpening += delegate {
        while (textures.DropDownItems.Count > builtIn)
          textures.DropDownItems.RemoveAt(builtIn);
        SettingsFiles.AddOwn(textures, SettingsFiles.Displace,
          () => CurrentXml != null ? CurrentXml() : "",
          (xml, name) => { if (OwnPresetChosen != null) OwnPresetChosen(xml); },
          SetStatus);
      };

      var settingsMenu = SettingsFiles.FileMenu(SettingsFiles.Displace,
        () => CurrentXml != null ? CurrentXml() : "",
        xml => { if (SettingsOpened != null) SettingsOpened(xml); },
        SetStatus);
      PanelChrome.With(textures, PanelGlyph.Presets, bar);
      PanelChrome.With(settingsMenu, PanelGlyph.File, bar);
      PanelChrome.With(fit, PanelGlyph.Fit, bar);
      PanelChrome.With(fitView, PanelGlyph.FitView, bar);
      PanelChrome.With(add, PanelGlyph.Modifier, modBar);
      PanelChrome.IconOnly(_remove, PanelGlyph.Remove, modBar);
      PanelChrome.IconOnly(_up, PanelGlyph.Up, modBar);
      PanelChrome.IconOnly(_down, PanelGlyph.Down, modBar);
      bar.Items.AddRange(new ToolStripItem[] { textures, settingsMenu, new ToolStripSeparator(), fit, fitView });
      modBar.Items.AddRange(new ToolStripItem[] { add, new ToolStripSeparator(), _remove, _up, _down });

      Canvas = new DisplaceCanvas { Dock = DockStyle.Fill, Settings = settings };
      fitView.Click += delegate { Canvas.FitView(); };
      _status = new StatusChips();
      _header = new PanelHeader(1, "Surface Displace", "surface-displace", string.Join(Environment.NewLine, new string[] {
        "Drag: move the image", "Drag a handle: edit a modifier", "Right or middle drag: pan",
        "Wheel: zoom · Ctrl + wheel: turn · Shift + wheel: image size", "Double-click: fit the view" }))
        { Mode = EnumText.Of(settings.Mode) };
      _mods = new ListBox { Dock = DockStyle.Bottom, Height = 76, IntegralHeight = false };
      PanelChrome.IconList(_mods, item => PanelGlyph.Modifier);
      // Only selections made by the user reach the host, because _filling blocks the ones
      // ShowModifiers makes.
      _mods.SelectedIndexChanged += delegate { if (!_filling && ModifierPicked != null) ModifierPicked(_mods.SelectedIndex); };
      _modGrid = new ObjectEditor(EditorScope.Displace) { Dock = DockStyle.Bottom, Height = 230, Visible = false };
      // The grid gets a choice list only for a property named MaskName, built from the canvas
      // settings' modifiers and the modifier being edited; every other property gets null.
      _modGrid.Choices = p => p.Name == "MaskName"
        ? ModifierStack.MaskNames(Canvas != null && Canvas.Settings != null
            ? Canvas.Settings.Modifiers : null, _modGrid.Target)
        : null;
      _modGrid.ValueChanged += delegate { if (ModifierEdited != null) ModifierEdited(); };
      // WinForms docks controls in reverse order of this collection. _header, added last, takes
      // the top edge first, then bar and modBar below it. _status takes the bottom edge, with the
      // rule, _modGrid, _mods and the other rule stacked above it. Canvas, added first, fills the
      // space that remains.
      Controls.Add(Canvas);
      Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
      Controls.Add(_mods);
      Controls.Add(_modGrid);
      Controls.Add(PanelChrome.Rule(DockStyle.Bottom));
      Controls.Add(_status);
      Controls.Add(modBar);
      Controls.Add(bar);
      Controls.Add(_header);
    }

    /// <summary>
    /// A null text clears the status instead of failing.
    /// </summary>
    public void SetStatus(string text) {
      _status.Text = text ?? "";
    }

    /// <summary>
    /// Enables the buttons from the current position. For example, with three names and selected =
    /// 2, Remove and ▲ are on but ▼ is off, since 2 is not less than 3 − 1. With modifier null, all
    /// three are off and the grid is hidden.
    /// </summary>
    public void ShowModifiers(IList<string> names, int selected, object modifier) {
      _modGrid.Target = modifier;
      _modGrid.Visible = modifier != null;
      _remove.Enabled = modifier != null;
      _up.Enabled = modifier != null && selected > 0;
      _down.Enabled = modifier != null && selected >= 0 && selected < names.Count - 1;
      if (Canvas.Settings != null) _header.Mode = EnumText.Of(Canvas.Settings.Mode);
      _filling = true;
      try {
        // Rebuilds the items only when the names differ, so an unchanged list keeps its state.
        if (!names.SequenceEqual(_mods.Items.Cast<string>())) {
          _mods.Items.Clear();
          foreach (var name in names) _mods.Items.Add(name);
        }
        // A selected index past the end of the list becomes -1, which clears the selection.
        _mods.SelectedIndex = selected < names.Count ? selected : -1;
      } finally {
        _filling = false;
      }
    }
  }
}
