/*
 * Runs the property manager page that displaces picked faces by an image and stacked modifiers.
 * Open reads the settings from XML or defaults, rolls an edited feature back, builds the controls,
 * shows the page and the Task Pane canvas, then selects and analyses the faces. Edits from
 * controls, canvas and palette all go through Changed, which drops the full preview, redraws every
 * view, pushes an undo snapshot, re-analyses when the mapping key moved and schedules the fast
 * mesh. The _busy flag mutes selection and control callbacks while the page changes them itself.
 * After the page closes, AfterClose releases timers, overlay and panel, then on OK inserts,
 * updates or replaces the feature, or reopens the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    /// <summary>
    ///     Property manager page for <b>Surface Displace</b>. The canvas, the palette, the selection and the faces
    ///     listed in the page all show the same settings, and every edit redraws all of them.
    /// </summary>
    [ComVisible(true)]
    public class DisplacePage : IPropertyManagerPage2Handler9
    {
        // Control ids.
        private const int GFaces = 1, SelFaces = 2, LblFaces = 3, BtnLoad = 4, BtnReload = 5, BtnExport = 6,
            GMods = 7, LblMods = 11, BtnPreview = 8, BtnNewFaces = 12, SelPlane = 13, LblPull = 14, SelPull = 15,
            MarkFaces = 1;

        /// <summary>
        /// Page title when no feature is edited, and the source name for log entries and message
        /// boxes.
        /// </summary>
        private const string CommandName = "Surface Displace";

        /// <summary>
        /// Settings XML snapshots: Commit pushes one after each edit, and OnUndo and OnRedo hand
        /// one back to Restore.
        /// </summary>
        private readonly UndoStack _undo = new UndoStack();
        /// <summary>
        /// Group objects and boxes the page builds; Create and the projection and pull helpers add
        /// to it.
        /// </summary>
        private readonly List<object> _held = new List<object>();
        /// <summary>
        /// Formats the message area; Show and ShowResult pass it the page, or null once the page is
        /// released.
        /// </summary>
        private readonly PageMessage _message = new PageMessage();
        private readonly SldWorks _app;
        private readonly ModelDoc2 _doc;
        /// <summary>
        /// The full-preview, load, reload and export buttons, in that order; HasImageButtons
        /// expects exactly four non-null entries.
        /// </summary>
        private readonly List<object> _buttons = new List<object>();
        /// <summary>
        /// Temporary bodies of the full preview; while it holds any, neither the fast mesh nor the
        /// delayed full preview runs.
        /// </summary>
        private readonly List<Body2> _preview = new List<Body2>();
        /// <summary>
        /// Pull marks drawn with the full preview and cleared with it.
        /// </summary>
        private readonly LinePreview _marks = new LinePreview();
        private readonly string _feature;
        /// <summary>
        /// The one settings object every view shows; OpenSettings and Restore replace it outright,
        /// so callbacks read it through lambdas such as () =&gt; Settings.
        /// </summary>
        internal DisplaceSettings Settings;
        internal PropertyManagerPage2 Page;
        private PmpBuilder _builder;
        private PropertyManagerPageSelectionbox _faces;
        private DisplacePanel _panel;
        private TaskPaneHost _host;
        /// <summary>
        /// The selected modifier, matched by reference in Settings.Modifiers; RefreshMods clears it
        /// once it is no longer in that list.
        /// </summary>
        private Modifier _selected;
        /// <summary>
        /// Layout from the last analysis; the export needs it, and it is kept when an analysis
        /// returns none.
        /// </summary>
        private UvLayout _layout;
        /// <summary>
        /// Key() at the last analysis; Changed re-analyses only when the current key differs.
        /// </summary>
        private object _analysedKey;
        /// <summary>
        /// Analysis lines appended under the fast-preview figures.
        /// </summary>
        private List<string> _analysisLines = new List<string>();
        private System.Windows.Forms.Timer _fieldTimer;
        /// <summary>
        /// _busy mutes control and selection callbacks during the page's own changes; _ok records
        /// whether the page closed with OK.
        /// </summary>
        private bool _busy, _ok;
        private OverlayMesh _overlay;
        /// <summary>
        /// Faces, domain, drawn triangles, cached height field and pull shadow for the fast mesh;
        /// ForgetMesh clears them together.
        /// </summary>
        private List<DisplaceFace> _meshData;
        private DisplaceDomain _meshDomain;
        private PreviewMesh _meshFaces;
        private HeightField _meshField;
        private object _meshFieldKey;
        /// <summary>
        /// _meshTimer debounces the fast mesh (250 ms), _fullTimer the automatic full preview (1
        /// s); both are created on first use.
        /// </summary>
        private System.Windows.Forms.Timer _meshTimer, _fullTimer;
        private PullShadow _meshShadow;
        /// <summary>
        /// Persistent references of the faces picked at OK, resolved again after the page is gone.
        /// </summary>
        private List<object> _faceRefs;
        /// <summary>
        /// Keys of the edited feature's own faces at opening; compared with _faceRefs at OK to
        /// choose between updating and replacing.
        /// </summary>
        private List<string> _editKeys;
        /// <summary>
        /// When set, ShowPanel does nothing and _panel stays null; every use of the panel is
        /// null-conditional for this case.
        /// </summary>
        internal static bool NoPanel;
        private ClosedFaces.Follower _mapping;
        /// <summary>
        /// When not null at close, the page is opened again on the same feature with this XML
        /// instead of building.
        /// </summary>
        private string _reopenXml;
        /// <summary>
        /// When set, the messages boxes at OK are skipped; the outcome is still logged and kept in
        /// LastResult and ReplaceNote.
        /// </summary>
        internal static bool Quiet;
        /// <summary>
        /// A full-preview build kept so OK can take it over; dropped by any change, ClearPreview
        /// and AfterClose.
        /// </summary>
        private PreviewHandoff.Kept _built;
        /// <summary>
        /// Set once the page has closed; RefreshAll and the mesh return early, and messages go to
        /// no page.
        /// </summary>
        private bool _released;
        /// <summary>
        /// Name of the edited feature when a new one replaces it at OK.
        /// </summary>
        private string _replaces;
        /// <summary>
        /// _next comes from FeatureReplace.Prepare; _prepared stays true from Prepare until Commit,
        /// so the error path knows whether Abort is due.
        /// </summary>
        private string _next;
        private bool _prepared;
        /// <summary>
        /// Fallback text from the last replace, kept for callers when Quiet hides the message box.
        /// </summary>
        internal static string ReplaceNote;
        internal static int LastButton;

        /// <summary>
        /// One color for both the fast overlay and the full-preview bodies.
        /// </summary>
        private const int PreviewColor = 0x33D9FF;

        /// <summary>
        /// Only Open creates a page; projection and pull planes are refreshed from the part before
        /// any control exists.
        /// </summary>
        private DisplacePage(SldWorks app, ModelDoc2 doc, string feature, DisplaceSettings settings)
        {
            _app = app;
            _doc = doc;
            _feature = feature;
            Settings = settings;
            ProjectionPlane.Refresh(doc, settings);
            if (settings.UsePull) PullPlanes.Refresh(doc, settings.Pulls);
        }

        /// <summary>
        /// The page marked open; timers and ScheduleMesh compare against it so a closed page stops
        /// acting.
        /// </summary>
        internal static DisplacePage Current { get; private set; }

        /// <summary>
        /// Null until Create has made the builder.
        /// </summary>
        internal string CheckShown()
        {
            return _builder == null ? null : _builder.CheckShown();
        }

        internal DisplaceMesh.Result LastMesh { get; private set; }
        internal OverlayMesh Overlay { get { return _overlay; } }

        /// <summary>
        /// Text last put in the message area by Show or ShowResult.
        /// </summary>
        internal string Message { get; private set; }

        /// <summary>What the last run of the add-in created.</summary>
        internal static string LastResult { get; private set; }

        // ---------------------------------------------------------------- opening

        /// <summary>
        ///     Opens the page, new (no feature) or to edit a feature. Settings come in as text (null: defaults).
        /// </summary>
        public static void Open(SldWorks app, string feature = null, string settingsXml = null)
        {
            // A page still marked open is abandoned first, so only one page is ever Current.
            if (Current != null)
            {
                Log.Warn("Surface Displace", "an earlier page was still marked open; opening a new one", null);
                var earlier = Current;
                Current = null;
                PmpBuilder.Abandon(earlier, "Surface Displace");
            }

            // Each stage below is stamped with OpenTiming.Mark between Start and Finish.
            OpenTiming.Start("Surface Displace");
            try { OpenCore(app, feature, settingsXml); }
            finally
            {
                // Current is set only once Show2 succeeded, so null here means an edit did not
                // open, whether by exception or early return.
                if (feature != null && Current == null) FeatureReplace.OpenFailed(app, "Surface Displace");
                OpenTiming.Finish();
            }
        }

        private static void OpenCore(SldWorks app, string feature, string settingsXml)
        {
            // Displacing works only on part documents; otherwise the user is told and nothing
            // opens.
            var doc = app.ActiveDoc as ModelDoc2;
            if (!(doc is PartDoc)) { app.SendMsgToUser2("Surface Displace works in a part: open one and select the faces to displace.", (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk); return; }

            // With no XML the page starts from defaults: UpY orientation and a solid output.
            var settings = settingsXml != null
                ? DisplaceSettings.FromXml(settingsXml)
                : new DisplaceSettings { Orientation = MappingOrientation.UpY, Output = DisplaceOutput.Solid };

            var preselected = new List<Face2>();
            if (feature == null)
            {
                // New off a selection: what is picked now becomes the page's selection
                var sel = (SelectionMgr)doc.SelectionManager;
                // Mark -1 reads every selection, whatever its mark; indices are 1-based, and only
                // faces are kept.
                for (int i = 1; i <= sel.GetSelectedObjectCount2(-1); i++) if (sel.GetSelectedObject6(i, -1) is Face2 f) preselected.Add(f);
            }

            var page = new DisplacePage(app, doc, feature, settings);
            // The first argument is true only for a new page opened without settings XML.
            page._mapping = new ClosedFaces.Follower(settingsXml == null && feature == null, settings.Mode, false);
            if (feature != null)
            {
                // The part is rolled back to before the feature, so the page works on the faces of the base
                var feat = ((PartDoc)doc).FeatureByName(feature) as Feature;
                var wasBuilt = feat != null && !feat.IsRolledBack();
                if (!FeatureReplace.RollBefore(doc, feature)) Log.Warn("Surface Displace", "could not roll back to before '" + feature + "'");

                // The feature's own input faces come back as the selection
                foreach (var persistRef in wasBuilt ? FeatureReplace.FeatureFaces(doc, feature, settings.FaceSignature) : new List<object>())
                {
                    // References that no longer resolve to a face are skipped.
                    int b; var f = doc.Extension.GetObjectByPersistReference3(persistRef, out b) as Face2;
                    if (f != null) preselected.Add(f);
                }
                // Keys of the faces that resolved; AfterCloseCore compares the OK selection with
                // them.
                page._editKeys = preselected.Select(f => FeatureReplace.KeyOf(doc.Extension.GetPersistReference3(f))).ToList();
            }

            OpenTiming.Mark("read");

            // Controls must exist before RefreshAll can write values into them.
            page.Create();
            OpenTiming.Mark("create");

            // The values are set before the page is shown
            page.RefreshAll();
            OpenTiming.Mark("values before show");

            // The selection is cleared before showing, so the page starts empty; the faces are
            // selected again with the page's mark after Show2.
            doc.ClearSelection2(true);
            Current = page;
            // Show2 returns 0 on success; any other value abandons the page and tells the user the
            // code.
            int show = page.Page.Show2(0);
            OpenTiming.Mark("Show2");
            if (show != 0)
            {
                Current = null;
                PmpBuilder.Abandon(page, "Surface Displace");
                Log.Warn("Surface Displace", $"SOLIDWORKS did not show the page (Show2 returned {show})");
                app.SendMsgToUser2($"Surface Displace: SOLIDWORKS did not show the page (code {show}).", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            // The canvas needs the shown page, since its callbacks call back into it.
            page.ShowPanel();
            OpenTiming.Mark("Task Pane");

            // SelectFaces sets _busy, so picking many faces raises no analysis for each one;
            // Analyse runs once at the end.
            if (preselected.Count > 0) page.SelectFaces(preselected);
            page.SyncPulls();
            OpenTiming.Mark("faces into the box");
            // The undo stack starts at the settings as they stand after the faces and pulls are
            // loaded.
            page._undo.Reset(settings.ToXml());
            page.RefreshAll();
            OpenTiming.Mark("refresh");

            page.Analyse();
            OpenTiming.Mark("analysis");
        }

        /// <summary>
        /// Faces are selected with mark MarkFaces, the Faces box's mark, so they land in that box;
        /// _busy keeps OnSelectionboxListChanged from analysing.
        /// </summary>
        private void SelectFaces(List<Face2> faces)
        {
            var mark = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            mark.Mark = MarkFaces;
            _busy = true;
            try { foreach (var f in faces) f.Select4(true, mark); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Only selections carrying MarkFaces count, so planes picked for projection or pull never
        /// enter the face list.
        /// </summary>
        private List<Face2> SelectedFaces()
        {
            var sel = (SelectionMgr)_doc.SelectionManager;
            var list = new List<Face2>();
            for (int i = 1; i <= sel.GetSelectedObjectCount2(MarkFaces); i++) if (sel.GetSelectedObject6(i, MarkFaces) is Face2 f) list.Add(f);
            return list;
        }

        private void Create()
        {
            int error = 0;
            // Options value passed to CreatePropertyManagerPage as it stands.
            const int pageOptions = 18563;
            // When editing, the title names the feature, e.g. "Surface Displace (Displace1)".
            Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(_feature != null ? $"{CommandName} ({_feature})" : CommandName, pageOptions, this, ref error);
            // Without a page nothing else can be built, so this throws; Open's finally still runs.
            if (Page == null) throw new InvalidOperationException($"SOLIDWORKS did not create the Surface Displace page (error {error}).");
            PmpBuilder.TitleIcon(Page, 1);

            int options = (int)swAddControlOptions_e.swControlOptions_Visible | (int)swAddControlOptions_e.swControlOptions_Enabled;
            short left = (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge;
            short button = (short)swPropertyManagerPageControlType_e.swControlType_Button;
            _builder = new PmpBuilder(Page, 100);
            // Typing in number boxes is routed to OnNumberboxChanged.
            _builder.FollowTyping(_doc, OnNumberboxChanged);

            var g = (PropertyManagerPageGroup)Page.AddGroupBox(GFaces, "Faces", BtnNewFaces);
            _faces = (PropertyManagerPageSelectionbox)g.AddControl2(SelFaces, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "Faces", left, options,
                "The faces to displace: one face (UV), several connected faces (Flatten), or faces around an axis (Cylindrical). "
                + "Editing: other faces picked here replace the feature in its place at OK (features after it that use its faces may need them picked again). "
                + "Modifiers are added, picked, edited and removed beside the canvas (Task Pane, right)");
            PmpBuilder.FacePicture(_faces);
            // Several faces may be picked; the mark ties the box to SelectedFaces and the filter
            // accepts faces only.
            _faces.SingleEntityOnly = false;
            _faces.Mark = MarkFaces;
            _faces.Height = 60;
            _faces.SetSelectionFilters(new[] { (int)swSelectType_e.swSelFACES });
            _builder.Place(g, _faces, 64);
            // The fields named in the array are placed in this Faces group, beside the
            // full-preview button.
            _builder.AddFieldsTo(g, typeof(DisplaceSettings), () => Settings, new[] { "Preview" });
            var fullPreview = g.AddControl2(BtnPreview, button, "Full preview now", left, options,
                "Builds the real result once, as the feature will (its surfaces, trimmed and sewn): what the fast mesh cannot show. "
                + "OK then takes this build. Any change removes it again");
            _builder.Place(g, fullPreview, PmpBuilder.RowButton);
            _buttons.Add(fullPreview);
            _held.Add(g);

            _builder.AddGroups(typeof(DisplaceSettings), () => Settings, EditorScope.Displace, null);

            // Groups are looked up by their titles; the image buttons need both, so a missing one
            // throws.
            var gImg = _builder.Group("2 Image");
            var gPaint = _builder.Group("8 Paint map");
            if (gImg == null || gPaint == null) throw new InvalidOperationException("The Image / UV map groups were not built.");

            var load = gImg.AddControl2(BtnLoad, button, "Load image…", left, options,
                "A grayscale (or color) image: black = 0, white = full amplitude");
            var reload = gImg.AddControl2(BtnReload, button, "Reload image", left, options,
                "Read the image file again (after editing it in another program); the placement stays");
            _builder.Place(gImg, load, PmpBuilder.RowButton);
            _builder.Place(gImg, reload, PmpBuilder.RowButton);

            var export = gPaint.AddControl2(BtnExport, button, "Export paint map…", left, options,
                "A paint image of the faces laid flat (plus a guide layer and a distortion map): paint it elsewhere, then 'Load image…' places it exactly");
            _builder.Place(gPaint, export, PmpBuilder.RowButton);

            _buttons.AddRange(new object[] { load, reload, export });

            // The projection direction is picked as a plane
            var gM = _builder.Group("1 Mapping");
            // Mapping and pull groups are optional; their boxes are added only when the group was
            // built.
            if (gM != null) ProjectionBox.Add(_builder, gM, SelPlane, () => Settings, _held);

            var gPull = _builder.Group("65 Pull direction");
            if (gPull != null) PullPlanes.AddBox(_builder, gPull, LblPull, SelPull, () => Settings.UsePull, _held);
        }

        // The 2D canvas in the Task Pane
        private void ShowPanel()
        {
            // Test runs can set NoPanel, leaving every panel use below null-conditional.
            if (NoPanel) return;
            // Labels are passed in AddItems order, so the index the panel raises on ModifierAdded
            // indexes AddItems.
            _panel = new DisplacePanel(Settings, AddItems.Select(x => x.Label).ToArray());
            // An index outside the modifier list, such as -1, clears the selection.
            _panel.ModifierPicked += i => Guard(() => { _selected = i >= 0 && i < Settings.Modifiers.Count ? Settings.Modifiers[i] : null; RefreshAll(); });
            _panel.ModifierAdded += k => Guard(() => AddModifier(k));
            _panel.TexturePresetChosen += k => Guard(() => ApplyTexture(k));
            _panel.CurrentXml = () => Settings.ToXml();
            // A saved preset only applies its look to the current settings; the builder is
            // invalidated so every control rereads them.
            _panel.OwnPresetChosen += xml => Guard(() =>
            {
                Settings.ApplyLook(DisplaceSettings.FromXml(xml));
                _builder.Invalidate();
                Changed();
            });
            _panel.SettingsOpened += xml => Guard(() => OpenSettings(xml));
            _panel.ModifierRemoved += () => Guard(RemoveModifier);
            _panel.ModifierMoved += step => Guard(() => MoveModifier(step));
            _panel.ModifierEdited += () => Guard(() => Changed());
            // While dragging, Edited starts this timer only when it is idle, so the page refreshes
            // at most every 150 ms; ScheduleMesh(false) keeps the running mesh timer, so the mesh
            // also updates during the drag.
            _fieldTimer = new System.Windows.Forms.Timer { Interval = 150 };
            _fieldTimer.Tick += (s, e) => Guard(() => { _fieldTimer.Stop(); RefreshAll(); });
            _panel.Canvas.Edited += () => { if (!_fieldTimer.Enabled) _fieldTimer.Start(); ScheduleMesh(false); };
            // The end of a drag refreshes at once, records one undo step, drops the full preview
            // and restarts the mesh wait.
            _panel.Canvas.EditCommitted += () => Guard(() => { _fieldTimer.Stop(); RefreshAll(); Commit(); ClearPreview(); ScheduleMesh(true); });
            _panel.Canvas.SelectionRequested += o => Guard(() => { _selected = o as Modifier; RefreshAll(); });
            _panel.FitImage += (kind, rotate) => FitImage(kind, rotate);
            // If the Task Pane cannot host the canvas, the failure is logged and the page works
            // without it; HasPanel then reports false.
            try { _host = new TaskPaneHost(_app, _panel, "Surface Displace — 2D", AddIn.IconFiles(1)); }
            catch (Exception ex) { Log.Warn(CommandName, "the Task Pane canvas could not be shown", ex); }
        }

        /// <summary>
        /// Once released, the controls are gone, so nothing is refreshed.
        /// </summary>
        private void RefreshAll()
        {
            if (_released) return;
            // _busy keeps control events raised by the refresh from counting as edits; the old
            // value is restored so a nested call leaves an outer one busy.
            var wasBusy = _busy; _busy = true;
            try { RefreshMods(); _builder.Refresh(); if (_panel != null) { _panel.Canvas.Settings = Settings; _panel.Canvas.Selected = _selected; _panel.Canvas.Invalidate(); } }
            finally { _busy = wasBusy; }
        }

        private void RefreshMods()
        {
            // A selected modifier no longer in the list, e.g. after undo, gives -1 and is dropped.
            var index = _selected == null ? -1 : Settings.Modifiers.IndexOf(_selected);
            if (index < 0) _selected = null;
            _panel?.ShowModifiers(Settings.Modifiers.Select(m => m.DisplaceLabel).ToList(), index, _selected);
        }

        internal void ApplyTexture(int index)
        {
            // An index outside TexturePresets.All is ignored; Item2 writes the preset into the
            // settings and Item1 is its label.
            if (index < 0 || index >= TexturePresets.All.Length) return;
            TexturePresets.All[index].Item2(Settings);
            _builder.Invalidate();
            Changed();
            ShowResult($"Texture: {TexturePresets.All[index].Item1}", new[] { Settings.ImageName, $"Resolution {Settings.Resolution:0.###} mm, at most {Settings.MaxSamples} samples per direction per face (on large faces fine textures are smoothed)", "Fit image places whole tiles" });
        }

        internal void AddModifier(int kind)
        {
            // kind indexes AddItems; an entry with no Create builds an image mask from a file, and
            // a cancelled file dialog adds nothing.
            if (kind < 0 || kind >= AddItems.Length) return;
            // New modifiers appear at the canvas view center, or at the origin without a canvas.
            var c = _panel != null ? _panel.Canvas.ViewCenter : new Vec2(0, 0);
            Modifier m;
            if (AddItems[kind].Create == null)
            {
                var img = ModifierUi.ImageFromFile(_panel?.Canvas.Outline, c, t => Show(t, false));
                if (img == null) return;
                img.NearValue = 100; img.FarValue = 0; m = img;
            }
            else m = AddItems[kind].Create(c);
            // Names join the suffix and the new count: with two modifiers, adding a bulge names it
            // "Bulge 3".
            m.Name = $"{AddItems[kind].Suffix} {Settings.Modifiers.Count + 1}";
            Settings.Modifiers.Add(m);
            _selected = m;
            Changed();
        }

        internal void MoveModifier(int step)
        {
            // step -1 moves the selection up and +1 down; from index 0, step -1 gives j = -1 and
            // nothing moves.
            var i = _selected == null ? -1 : Settings.Modifiers.IndexOf(_selected);
            var j = i + step;
            if (i < 0 || j < 0 || j >= Settings.Modifiers.Count) return;
            Settings.Modifiers.RemoveAt(i);
            Settings.Modifiers.Insert(j, _selected);
            Changed();
        }

        internal void RemoveModifier()
        {
            if (_selected == null) return;
            Settings.Modifiers.Remove(_selected);
            _selected = null;
            Changed();
        }

        /// <summary>
        /// Every edit ends here; commit is false only for undo and redo, so restoring a snapshot
        /// does not push another one.
        /// </summary>
        private void Changed(bool commit = true)
        {
            // The full preview no longer matches the settings, so it and any kept build go first.
            ClearPreview();
            // TextureGen may build the texture image for the settings; its
            // InvalidOperationException is shown instead of breaking the edit.
            try { if (TextureGen.Ensure(Settings)) ShowResult($"Texture: {Settings.ImageName}", null); }
            catch (InvalidOperationException ex) { Show(ex.Message, true); }
            RefreshAll();
            if (commit) Commit();
            // Re-reading the faces is slow, so it runs only when Key() changed, e.g. a new mode or
            // orientation, not a new amplitude.
            if (!object.Equals(Key(), _analysedKey)) Analyse();
            ScheduleMesh();
        }

        /// <summary>The fast preview: restarted by every change, fired 250 ms after.</summary>
        private void ScheduleMesh(bool restart = true)
        {
            // A closed page, or one no longer Current, schedules nothing.
            if (_released || !ReferenceEquals(Current, this)) return;
            // Both timers are made once and reused; their ticks are guarded like page events.
            if (_meshTimer == null)
            {
                _meshTimer = new System.Windows.Forms.Timer { Interval = 250 };
                _meshTimer.Tick += (s, e) => Guard(() => { _meshTimer?.Stop(); ShowMesh(); });
                _fullTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                _fullTimer.Tick += (s, e) => Guard(() => { _fullTimer?.Stop(); ShowFullByItself(); });
            }
            switch (Settings.Preview)
            {
                case PreviewMode.Fast:
                    _fullTimer.Stop();
                    // restart makes this a debounce: edits at 0, 100 and 200 ms show the mesh once
                    // at 450 ms.
                    if (restart) _meshTimer.Stop();
                    if (!_meshTimer.Enabled) _meshTimer.Start();
                    break;
                case PreviewMode.Full:
                    // The real build is slow: it shows by itself a second after the settings stop changing
                    _meshTimer.Stop();
                    _overlay?.Clear();
                    // Full mode hides the fast overlay and restarts a one-second wait before
                    // building.
                    if (restart) { _fullTimer.Stop(); _fullTimer.Start(); }
                    break;
                default:
                    // Any other mode stops both previews and clears the overlay.
                    _meshTimer.Stop();
                    _fullTimer.Stop();
                    _overlay?.Clear();
                    break;
            }
        }

        private void ShowFullByItself()
        {
            // Runs only while still Current in Full mode, with no full preview shown, an image
            // loaded and faces picked.
            if (_released || !ReferenceEquals(Current, this) || Settings.Preview != PreviewMode.Full || _preview.Count > 0) return;
            if (Settings.ImagePng == null || SelectedFaces().Count == 0) return;
            ShowPreview();
        }

        /// <summary>The displayed mesh: DisplaceMesh.Build, the same code the full feature uses, so they cannot drift apart.</summary>
        internal void ShowMesh()
        {
            if (_released || !ReferenceEquals(Current, this)) return;
            // The fast mesh needs Fast mode, a usable overlay, no full preview, an image and
            // analysed faces; otherwise the overlay is cleared.
            if (Settings.Preview != PreviewMode.Fast || OverlayMesh.Unusable || _preview.Count > 0 || Settings.ImagePng == null || _meshData == null || _meshData.Count == 0)
            {
                _overlay?.Clear();
                return;
            }
            try
            {
                _overlay = _overlay ?? new OverlayMesh(_doc);
                // The pull shadow is taken once from the first face's body and reset by each
                // analysis.
                if (Settings.UsePull && _meshShadow == null)
                {
                    var faces = SelectedFaces();
                    _meshShadow = faces.Count > 0 ? PullPlanes.Shadow((Body2)faces[0].GetBody()) : null;
                }
                // MeshField is handed in, so the image is turned into a height field only when its
                // key changes.
                LastMesh = DisplaceMesh.Build(_meshData, _meshDomain, Settings, MeshField, 160000, default, Settings.UsePull ? _meshShadow : null);
                _overlay.Show(LastMesh.Mesh, PreviewColor, _meshFaces);
                var r = LastMesh;
                // The note line is null without a note; nulls are filtered out before showing.
                var lines = new List<string>
                {
                    r.Note != null ? "⚠ " + r.Note : null,
                    $"Max height {r.MaxHeightMm:0.###} mm",
                    $"{r.Mesh.VertexCount:N0} samples{(r.Thinned ? " (fewer than the feature's)" : "")}",
                };
                lines.AddRange(_analysisLines);
                lines.Add("Full preview now: the real surfaces (fit, trim, sewing)");
                ShowResult(PageMessage.Headline("Fast preview", r.Seconds, $"max {r.MaxHeightMm:0.##} mm"), lines.Where(l => l != null), r.Note != null);
            }
            catch (Exception ex)
            {
                Log.Warn(CommandName, "the live mesh failed", ex);
                _overlay?.Clear();
            }
        }

        // The displacement image, converted once per setting. The key rounds the spacing, so two values that
        // differ only in the last digits reuse the same field.
        private HeightField MeshField(double spacingMm)
        {
            // Image bytes, width, blur, tiling and spacing rounded to 4 places: 0.50001 and
            // 0.50004 both round to 0.5 and share a field. The byte array compares by reference,
            // so a newly loaded image always rebuilds.
            var key = (Settings.ImagePng, Settings.ImageWidth, Settings.Blur, Settings.Tile, Math.Round(spacingMm, 4));
            if (_meshField == null || !Equals(key, _meshFieldKey)) { _meshField = Displacer.Field(Settings, spacingMm); _meshFieldKey = key; }
            return _meshField;
        }

        private void ForgetMesh()
        {
            // Called when faces are gone or analysis failed, so no stale mesh is drawn.
            _meshData = null; _meshDomain = null; _meshFaces = null; _meshShadow = null;
            _overlay?.Clear();
        }

        /// <summary>
        /// Stores the whole settings XML as one undo step.
        /// </summary>
        private void Commit() => _undo.Push(Settings.ToXml());

        /// <summary>What makes the collected faces worth re-reading.</summary>
        private object Key()
            => (Settings.Mode, Settings.Orientation, Settings.Mirror, Settings.EvenAround, Settings.KeepShapes, ProjectionPlane.Key(Settings));

        private void Analyse()
        {
            try
            {
                var faces = SelectedFaces();
                // With no faces the canvas outline, layout and mesh data are cleared and the user
                // is prompted.
                if (faces.Count == 0) { Show("Select the faces to displace.", false); _panel?.Canvas.SetFace(null, ""); _layout = null; ForgetMesh(); return; }

                var mode = Settings.Mode;
                // The mapping follower may choose another mode for these faces; the settings take
                // it and the controls show it.
                if (_mapping != null && _mapping.Apply(_app, faces, ref mode))
                {
                    Settings.Mode = mode;
                    Log.Info(CommandName, _mapping.Note ?? $"mapping back to {mode}");
                    RefreshAll();
                }
                // Analysis gets a clone of the settings, not the live object.
                Analysed(DisplaceFeature.Analyse(faces, Settings.Clone()));
            }
            catch (Exception ex)
            {
                ForgetMesh();
                Log.Warn(CommandName, "analysis failed", ex);
                Show($"The faces could not be analysed: {ex.Message}", true);
            }
        }

        private void Analysed(DisplaceResult a)
        {
            try
            {
                // The key is stored first, so the same settings are not analysed again on the next
                // edit.
                _analysedKey = Key();
                // An analysis without a layout keeps the previous one for export.
                if (a.Layout != null) _layout = a.Layout;
                _meshData = a.Data;
                _meshDomain = a.Domain;
                // The shadow belongs to the old faces; ShowMesh takes it again.
                _meshShadow = null;
                _meshFaces = a.Data != null ? PreviewMesh.FromTriangles(a.Data.Select(d => d.Mesh)) : null;
                ScheduleMesh();
                var size = a.Max - a.Min;
                _panel?.Canvas.SetFace(a.Outline, a.Mode.ToString());
                var status = $"{a.Faces} face(s), ~{size.X:0} × {size.Y:0} mm, {a.Mode}. {a.Info}";
                _panel?.SetStatus(status);
                // Without an image only the next steps are shown; with one, the lines are kept for
                // the mesh message as well.
                if (Settings.ImagePng == null) Show("Load an image (Image → Load image…), place it in the canvas (Task Pane), then OK.", false);
                else
                {
                    _analysisLines = new[] { $"{a.Faces} face(s), ~{size.X:0} × {size.Y:0} mm", $"Mapping: {a.Mode}" }.Concat(PageMessage.Sentences(a.Info)).ToList();
                    ShowResult(_analysisLines[0], _analysisLines.Skip(1));
                }
            }
            catch (Exception ex)
            {
                Log.Warn(CommandName, "analysis failed", ex);
                Show($"The faces could not be analysed: {ex.Message}", true);
            }
        }

        /// <summary>
        /// After release the page no longer exists, so messages are formatted without it.
        /// </summary>
        private void Show(string message, bool important) => Message = _message.Say(_released ? null : Page, CommandName, message, important);

        /// <summary>Several lines in the message area, one per statement.</summary>
        private void ShowResult(string headline, IEnumerable<string> lines, bool important = false) => Message = _message.Result(
            _released ? null : Page, headline, lines, important);

        /// <summary>
        ///     Puts the image's aspect over the faces: see DisplaceFit. Only the placement (width, offset,
        ///     rotation, tiling) is taken over.
        /// </summary>
        private void FitImage(DisplaceFit.Kind kind, bool rotate)
        {
            var outline = _panel?.Canvas.Outline;
            // The fit works on the face outline drawn in the canvas, so without a canvas or faces
            // nothing is fitted.
            if (outline == null || outline.IsEmpty) { Show("Pick faces first: the fit needs their outline.", true); return; }
            // An aspect of 0 or less means no usable image is loaded.
            var aspect = DisplaceFit.PngAspect(Settings.ImagePng);
            if (aspect <= 0) { Show("Load an image first.", true); return; }
            // Only width, offsets, rotation and tiling are copied from the fitted settings.
            var fitted = DisplaceFit.Fit(Settings, outline, aspect, kind, rotate, out var status);
            Settings.ImageWidth = fitted.ImageWidth;
            Settings.OffsetX = fitted.OffsetX;
            Settings.OffsetY = fitted.OffsetY;
            Settings.Rotation = fitted.Rotation;
            Settings.Tile = fitted.Tile;
            Changed();
            // The fit status is set after Changed, so a re-analysis inside it cannot overwrite it.
            _panel?.SetStatus(status);
        }

        // ---------------------------------------------------------------- image and UV coordinates

        private void LoadImage()
        {
            using var dlg = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif|All files|*.*" };
            // A newly chosen file may be offered as a UV map.
            if (dlg.ShowDialog() == DialogResult.OK) LoadImage(dlg.FileName, true);
        }

        private void ReloadImage()
        {
            // Reloading needs the stored path to exist, and reads the file without offering a
            // frame, so the placement stays.
            if (string.IsNullOrEmpty(Settings.ImagePath) || !System.IO.File.Exists(Settings.ImagePath))
            { Show("No image file to reload" + (string.IsNullOrEmpty(Settings.ImagePath) ? "." : $": {Settings.ImagePath} not found."), true); return; }
            LoadImage(Settings.ImagePath, false);
        }

        /// <summary>
        ///     Reads an image file into the feature (kept there, so the feature does not need the file again),
        ///     and, if it carries a UV map, puts it exactly over the faces.
        /// </summary>
        internal void LoadImage(string path, bool offerFrame, bool? placeAsExported = null)
        {
            try
            {
                // A UV frame is looked for only when the caller offers one.
                var frame = offerFrame ? UvMap.FindFrame(path) : null;
                var png = HeightField.Import(path, 4096);
                // The stored image is decoded here to learn its pixel size.
                var img = HeightField.FromPng(png, 0, false);
                // An image of the size of the last export is taken as that export
                if (offerFrame && frame == null && Settings.LastFrame?.Fits(img.Width, img.Height) == true) frame = Settings.LastFrame;
                Settings.ImagePng = png;
                Settings.Source = ImageSource.File;
                Settings.ImageName = System.IO.Path.GetFileName(path);
                Settings.ImagePath = path;
                string placed = "";
                if (frame != null && frame.Fits(img.Width, img.Height))
                {
                    var offer = _layout != null && (frame.Mode != _layout.Mode.ToString() || frame.Faces != _layout.Faces)
                        ? $"\n\nNote: it was exported for {frame.Faces} face(s) in {frame.Mode} mode; the current faces are {_layout.Faces} in {_layout.Mode} mode." : "";
                    // placeAsExported answers the question without a dialog; null asks the user,
                    // and only Yes places the frame.
                    if (placeAsExported ?? MessageBox.Show($"This image is a UV map ({frame.WidthMm:0.#} × {frame.HeightMm:0.#} mm). Place it exactly over the faces as exported?{offer}",
                        CommandName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    { frame.Apply(Settings); placed = " Placed as exported."; }
                }
                Changed();
                // Size shown in whole kilobytes: 1,536,000 bytes show as 1,500 KB.
                ShowResult($"Image: {Settings.ImageName}", new[] { $"{img.Width} × {img.Height} px, stored with the feature ({png.Length / 1024:N0} KB)", placed.Trim().TrimEnd('.') });
            }
            catch (Exception ex) { Show($"The image could not be loaded: {ex.Message}", true); }
        }

        /// <summary>
        ///     Exports the UV map of the collected faces: the paint image, with a guide and a distortion map next to it.
        /// </summary>
        private void ExportUvMap()
        {
            // The export uses the layout of the last analysis.
            if (_layout == null) { Show("Pick the faces first (the export needs their layout).", true); return; }
            // The default name is the feature name, else the document title, else "surface",
            // followed by "_uv.png".
            using var dlg = new SaveFileDialog { Filter = "PNG|*.png", FileName = (_feature ?? System.IO.Path.GetFileNameWithoutExtension(_doc.GetTitle() ?? "surface")) + "_uv.png", Title = "Export UV map (paint image; guide and distortion map are saved next to it)" };
            if (dlg.ShowDialog() != DialogResult.OK) return;
            try
            {
                var frame = UvMap.Frame(_layout, Settings.UvPixel, Settings.UvBorder);
                var written = UvMap.Export(dlg.FileName, _layout, Settings, frame);
                // The frame is kept so a later load of an image of its size is placed as this
                // export; Commit stores it in the undo history.
                Settings.LastFrame = frame;
                Commit();
                // written[0] is the paint image the user is told to paint on.
                Show($"UV map saved: {string.Join(", ", written.Select(System.IO.Path.GetFileName))}\n{frame.WidthPx} × {frame.HeightPx} px at {frame.MmPerPx:0.###} mm/px\n" +
                    "Paint on " + System.IO.Path.GetFileName(written[0]) + " with the guide as a top layer (hide it before saving), then 'Load image…'.", false);
            }
            catch (Exception ex) { Show($"The UV map could not be exported: {ex.Message}", true); }
        }

        // ---------------------------------------------------------------- smoke-test handles
        internal bool HasPanel => _host != null;
        internal DisplacePanel Panel => _panel;
        internal string LayoutInfo { get; private set; }

        /// <summary>
        /// True once Create has added all four buttons.
        /// </summary>
        internal bool HasImageButtons => _buttons.Count == 4 && _buttons.All(x => x != null);

        internal void ClickPreviewForTest() => OnButtonPress(BtnPreview);

        internal void AddModifierForTest(int kind) => AddModifier(kind);

        /// <summary>How many bodies the Full preview holds.</summary>
        internal int PreviewBodies => _preview.Count;

        /// <summary>
        ///     The real build: real surfaces (full resolution, fit, trim), sewn as OK will. The bodies are shown and
        ///     held until the next change or the page closes; a closed result is kept so OK can take it over.
        /// </summary>
        internal void ShowPreview()
        {
            // Any older preview, kept build and marks go first.
            ClearPreview();
            if (Settings.ImagePng == null) { Show("Load an image first (Image → Load image…).", true); return; }
            // Along a pull direction needs at least one plane, checked before any building.
            if (Settings.UsePull && Settings.Pulls.Count == 0) { Show("Along a pull direction: pick at least one reference plane in the Pull direction group (its normal is the direction).", true); return; }
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var result = new DisplaceResult();
            List<Body2> bodies; MacroFeatureData access = null;
            List<string> lines;
            try
            {
                var faces = SelectedFaces();
                if (faces.Count == 0) { Show("Select the faces to displace.", true); return; }
                // A snapshot of the settings, with the key the handover to OK is checked against
                var settings = Settings.Clone();
                var handoffKey = DisplaceFeature.HandoffXml(settings);
                var body = (Body2)faces[0].GetBody();
                bodies = SwProgress.Run(_app, $"{CommandName} preview", p => DisplaceWriter.Build(_app, body, faces, settings, result,
                    p.Report, p.Token, null), true);
                // A build is kept only if not cancelled, the body is solid, and the output is a
                // surface body or a solid that closed.
                if (!result.Cancelled && body.GetType() == (int)swBodyType_e.swSolidBody
                    && (settings.Output == DisplaceOutput.SurfaceBody || settings.Output == DisplaceOutput.Solid && result.SolidClosed))
                    _built = PreviewHandoff.Keep(CommandName, _doc, handoffKey, faces,
                        settings.Output == DisplaceOutput.Solid ? new[] { body } : null, bodies, result);
            }
            finally { access?.ReleaseSelectionAccess(); }
            // The real result replaces the fast overlay, and the mesh timer is stopped so it does
            // not redraw it.
            _meshTimer?.Stop(); _overlay?.Clear();   // the fast preview is superseded by the real result
            // Each body is shown as a temporary body in the preview color with these material
            // values, and held until cleared.
            foreach (var b in bodies) { b.Display3(_doc, PreviewColor, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone); b.MaterialPropertyValues2 = new double[] { 1, 0.85, 0.2, 0.6, 0.7, 0.3, 0.3, 0, 0.1 }; _preview.Add(b); }
            if (result.Pulled && result.PullMarks.Count > 0) _marks.Mark(_app, _doc, result.PullMarks, 0.0015, 255, false);
            _doc.GraphicsRedraw2();
            lines = new List<string>
            {
                $"Max height {result.MaxHeightMm:0.###} mm",
                $"{result.Samples:N0} samples",
            };
            // The pull line comes first, with a warning sign when some area is under the pull.
            if (result.Pulled) lines.Insert(0, $"{(result.PullUnder > 0 ? "⚠ " : "")}Pull: {result.PullNote}");
            // The headline reports the least draft when the pull has under-cut areas, and that
            // message is marked important.
            ShowResult(result.Pulled && result.PullUnder > 0 ? PageMessage.Headline("Full preview", false, clock.Elapsed.TotalSeconds,
                $"draft {result.PullLeastDeg:0.0}°") : PageMessage.Headline("Full preview", true, clock.Elapsed.TotalSeconds, null),
                lines, result.Pulled && result.PullUnder > 0);
        }

        internal int PreviewMarks => _marks.Marks;

        private void ClearPreview()
        {
            // The mesh is rescheduled only when a full preview was shown, since only that
            // suppressed it.
            var had = _preview.Count > 0;
            PreviewHandoff.Drop(ref _built);
            HidePreview();
            if (had) ScheduleMesh();
        }

        private void HidePreview()
        {
            // Marks are cleared even when no bodies are shown.
            if (_marks.Marks > 0) _marks.Clear(_doc, _preview.Count == 0);
            if (_preview.Count == 0) return;
            // A body that fails to hide is skipped so the others still hide.
            foreach (var b in _preview) { try { b.Hide(_doc); } catch (COMException) { } }
            _preview.Clear();
            _doc.GraphicsRedraw2();
        }

        /// <summary>
        /// "preview" maps to the preview button; any other text gives -1, which matches no button.
        /// </summary>
        internal void Press(string button) => OnButtonPress(button == "preview" ? BtnPreview : -1);

        /// <summary>Picks the faces, then reads them as a pick in SOLIDWORKS does.</summary>
        internal void PickFacesForTest(List<Face2> faces)
        {
            SelectFaces(faces);
            Analyse();
        }

        /// <summary>Clears the selection, then picks the given faces instead.</summary>
        internal void ReplaceFacesForTest(List<Face2> faces)
        {
            // The clear is muted so it raises no analysis before the new pick.
            _busy = true; try { _doc.ClearSelection2(true); } finally { _busy = false; }
            PickFacesForTest(faces);
        }

        /// <summary>
        /// True when the edited feature is still rolled back.
        /// </summary>
        internal bool EditRolledBack => _feature != null && ((((PartDoc)_doc).FeatureByName(_feature) as Feature)?.IsRolledBack() ?? false);

        /// <summary>
        /// Lets a caller edit the settings, then applies them as any page edit.
        /// </summary>
        internal void Change(Action<DisplaceSettings> change)
        {
            change(Settings);
            Changed();
        }

        public void OnClose(int Reason)
        {
            // AfterCloseCore reads _ok to decide between building and only cleaning up.
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            // On OK the picked faces are kept as persistent references for the build after the page closes
            if (_ok) _faceRefs = SelectedFaces().Select(f => (object)_doc.Extension.GetPersistReference3(f)).ToList();
        }

        /// <summary>The page is gone (OK or Cancel): release everything it holds.</summary>
        public void AfterClose()
        {
            // AfterClose runs its work once; the finally marks the page released even if building
            // throws.
            if (_released) return;
            try { AfterCloseCore(); }
            finally { PreviewHandoff.Drop(ref _built); _released = true; PmpBuilder.DisposeHelpers(this); PmpBuilder.ReleasePage(this); }
        }

        internal string Replaces => _replaces;

        /// <summary>
        /// Rolls the part forward after an edit or replace; a failure is only logged.
        /// </summary>
        private void EndReplacing()
        {
            try
            {
                FeatureReplace.RollToEnd(_doc);
            }
            catch (Exception ex) { Log.Warn("Surface Displace", "rolling forward failed", ex); }
        }

        private void AfterCloseCore()
        {
            // Current is cleared first, so timer ticks still pending do nothing.
            Current = null;
            _meshTimer?.Dispose(); _meshTimer = null;
            _fullTimer?.Dispose(); _fullTimer = null;
            _overlay?.Dispose(); _overlay = null;
            if (_ok) HidePreview(); else ClearPreview();   // OK keeps the bodies: the handoff builds the feature from them
            _fieldTimer?.Dispose();
            _host?.Dispose();
            _host = null;
            // A reopen schedules Open and skips building altogether.
            if (_reopenXml != null)
            {
                // The same feature is opened again with the last settings, after this page has let go
                var xml = _reopenXml; var feature = _feature; var app = _app;
                // A 50 ms timer opens the page after this close has returned.
                var t = new System.Windows.Forms.Timer { Interval = 50 };
                t.Tick += (s, e) => { t.Stop(); t.Dispose(); try { Open(app, feature, xml); } catch (Exception ex) { Log.Warn("Surface Displace", "reopening the page failed", ex); } };
                t.Start();
                return;
            }
            // Cancel builds nothing; an edit or replace only rolls the part forward again.
            if (!_ok) { if (_replaces != null || _feature != null) EndReplacing(); return; }

            // An edited feature whose faces changed is replaced by a new one; otherwise it is updated in place
            if (_feature != null && FeatureReplace.Changed(_faceRefs, _editKeys)) _replaces = _feature;

            // update names the feature to update in place; it is null for a new feature and for a
            // replace.
            var update = _replaces == null ? _feature : null;
            var faces = new List<Face2>();

            try
            {
                // Missing image or pull planes throw, and the catch below reports them.
                if (Settings.ImagePng == null) throw new InvalidOperationException("Load an image first (Image → Load image…).");
                if (Settings.UsePull && Settings.Pulls.Count == 0) throw new InvalidOperationException("Along a pull direction: pick at least one reference plane in the Pull direction group (its normal is the direction).");

                // An updated feature is rolled forward first; a replace is prepared and its _next
                // kept for Commit.
                if (update != null) FeatureReplace.RollToEnd(_doc);
                if (_replaces != null) { _next = FeatureReplace.Prepare(_doc, _replaces); _prepared = true; }

                DisplaceResult result;
                // Faces are resolved from the OK references only when a feature is made; an update
                // passes none.
                if (update == null)
                {
                    foreach (var pr in _faceRefs ?? new List<object>())
                    {
                        int type; var f = _doc.Extension.GetObjectByPersistReference3(pr, out type) as Face2;
                        if (f != null) faces.Add(f);
                    }
                    if (faces.Count == 0) throw new InvalidOperationException("Select the faces to displace.");
                }

                // The kept preview build is offered only for this build and withdrawn even if it
                // fails.
                PreviewHandoff.Offer(_built, _doc, update);
                try
                {
                    result = SwProgress.Run(_app, $"{CommandName}", p => DisplaceFeature.InsertOrUpdate(_app,
                        _doc, faces, Settings, update, true, p.Report, p.Token), true);
                }
                finally { PreviewHandoff.Withdraw(); }

                if (_replaces != null)
                {
                    // The new feature exists: the replace commits under the original name, or is rolled back
                    var committed = FeatureReplace.Commit(_doc, _replaces, result.Feature, _next, out var fallback);
                    _prepared = false;
                    if (committed != null) throw new InvalidOperationException($"The new feature '{result.Feature}' was made, but {committed}.");
                    // After a replace the result carries the original feature's name.
                    result.Feature = _replaces;
                    EndReplacing();

                    // A fallback is logged, shown unless Quiet, and kept in ReplaceNote.
                    if (fallback != null) { Log.Warn("Surface Displace", fallback); if (!Quiet) _app.SendMsgToUser2("Surface Displace: " + fallback, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk); ReplaceNote = fallback; }
                }
                LastResult = $"'{result.Feature}': {result}";
                // Under-cut areas along the pull are warned about after a successful build.
                if (result.Pulled && result.PullUnder > 0 && !Quiet)
                    _app.SendMsgToUser2($"Surface Displace along the pull direction: {result.PullNote}. Lower the amplitude, use a finer Resolution, or set Not demouldable = Lower to fit / Fade out (Pull direction group).", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }
            catch (Exception ex)
            {
                // A prepared replace is aborted; any edit rolls the part forward again before the
                // failure is reported.
                if (_replaces != null)
                {
                    if (_prepared) FeatureReplace.Abort(_doc, _replaces);
                    _prepared = false;
                    EndReplacing();
                }
                else if (_feature != null) EndReplacing();
                LastResult = $"failed: {ex.Message}";
                Log.Warn(CommandName, "OK failed", ex);
                if (!Quiet) _app.SendMsgToUser2($"Surface Displace: {ex.Message}", (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }


        // ---------------------------------------------------------------- controls

        public void OnSelectionboxListChanged(int Id, int Count)
        {
            Guard(() =>
            {
                // Selections made by the page itself are ignored.
                if (_busy) return;
                // New faces make the full preview stale and are analysed again.
                if (Id == SelFaces) { ClearPreview(); Analyse(); }
                else if (Id == SelPlane) PlanePicked();
                else if (Id == SelPull) PullPicked();
            });
        }

        private void PlanePicked()
        {
            // A note means the pick was not taken, so it is shown and the settings are left alone.
            var note = ProjectionBox.Picked(_doc, Settings);
            if (note != null) Show(note, true);
            else Changed();
        }

        private void PullPicked()
        {
            // The pull planes are read again from the picks, replacing the earlier list.
            Settings.Pulls = PullPlanes.Picked(_doc);
            Changed();
        }

        // The pull planes of the settings are shown in the box
        private void SyncPulls()
        {
            // Without a pull group there is no box to fill.
            if (_builder?.Group("65 Pull direction") == null) return;
            // Filling the box raises selection events; _busy mutes them.
            var wasBusy = _busy; _busy = true;
            try { PullPlanes.Sync(_doc, Settings.Pulls); }
            finally { _busy = wasBusy; }
        }

        public void OnNumberboxChanged(int Id, double Value)
        {
            // Apply returns true only when the control changed a setting, so only then is it an
            // edit.
            Guard(() => { if (!_busy && _builder.Apply(Id, Value)) Changed(); });
        }

        public void OnCheckboxCheck(int Id, bool Checked)
        {
            Guard(() => { if (!_busy && _builder.Apply(Id, Checked)) Changed(); });
        }

        public void OnTextboxChanged(int Id, string Text)
        {
            Guard(() => { if (!_busy && _builder.Apply(Id, Text)) Changed(); });
        }

        public void OnComboboxSelectionChanged(int Id, int Item)
        {
            Guard(() => { if (!_busy && _builder.Apply(Id, Item)) Changed(); });
        }

        public void OnListboxSelectionChanged(int Id, int Item) { }

        public void OnButtonPress(int Id)
        {
            // Buttons the builder owns act as check boxes and go to OnCheckboxCheck; LastButton is
            // not set for them.
            if (_builder != null && _builder.Pressed(Id, out var boxChecked)) { OnCheckboxCheck(Id, boxChecked); return; }
            // The last page button pressed, readable by callers.
            LastButton = Id;
            Guard(() =>
            {
                switch (Id)
                {
                    case BtnPreview: ShowPreview(); break;
                    case BtnLoad: LoadImage(); break;
                    case BtnReload: ReloadImage(); break;
                    case BtnExport: ExportUvMap(); break;
                }
            });
        }

        /// <summary>
        /// Undo and redo pass null when there is nothing, and Restore then does nothing.
        /// </summary>
        public void OnUndo() => Guard(() => Restore(_undo.Undo()));

        public void OnRedo() => Guard(() => Restore(_undo.Redo()));

        // Every page event goes through this guard, so no exception escapes into SOLIDWORKS.
        private void Guard(Action a)
        {
            // Cancelling shows a short note; any other exception is logged and shown as a message.
            try { a(); }
            catch (OperationCanceledException) { Show("Cancelled (Esc).", false); }
            catch (Exception ex) { Log.Error(CommandName, "page", ex); Show($"Unexpected error (see the log): {ex.Message}", true); }
        }

        /// <summary>Settings opened from the panel; the face signature stays the page's own.</summary>
        internal void OpenSettings(string xml)
        {
            // Opened settings replace all values but keep the page's face signature; the change is
            // committed, so undo can return.
            var s = DisplaceSettings.FromXml(xml);
            s.FaceSignature = Settings.FaceSignature;
            Settings = s;
            _selected = null;
            _builder.Invalidate();
            Changed();
            SyncPulls();
        }

        // The selected modifier is remembered by index across the swap.
        private void Restore(string xml)
        {
            // The selection is carried by index: index 1 selects the second modifier of the
            // restored list, and an index past its end selects none.
            if (xml == null) return;
            var i = _selected == null ? -1 : Settings.Modifiers.IndexOf(_selected);
            Settings = DisplaceSettings.FromXml(xml);
            _builder.Invalidate();
            _selected = i >= 0 && i < Settings.Modifiers.Count ? Settings.Modifiers[i] : null;
            // No commit, or each undo would push a new step.
            Changed(false);
            SyncPulls();
        }

        // ---------------------------------------------------------------- rest of the interface (defaults)
        public void OnNumberBoxTrackingCompleted(int Id, double Value) { }

        /// <summary>
        /// Every pick is accepted; filtering is left to the boxes' selection filters.
        /// </summary>
        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) => true;
        public void AfterActivation() { }
        /// <summary>
        /// Help opens the documentation; a failure is logged and the request still counts as
        /// handled.
        /// </summary>
        public bool OnHelp() { try { SupportLinks.OpenDocs("surface-displace"); } catch (Exception ex) { Log.Warn("Help", "opening the documentation failed", ex); } return true; }
        public bool OnPreviousPage() => false;
        public bool OnNextPage() => false;
        /// <summary>
        /// The page's preview button runs the full preview like the button in the Faces group.
        /// </summary>
        public bool OnPreview() { Guard(ShowPreview); return true; }
        public void OnWhatsNew() { }
        public bool OnTabClicked(int Id) => true;

        public void OnGroupExpand(int Id, bool Expanded) { }

        /// <summary>
        /// Group check boxes are handled as check boxes.
        /// </summary>
        public void OnGroupCheck(int Id, bool Checked) => OnCheckboxCheck(Id, Checked);
        public void OnOptionCheck(int Id) { }
        public void OnComboboxEditChanged(int Id, string Text) { }
        public void OnSelectionboxFocusChanged(int Id) { }
        public void OnSelectionboxCalloutCreated(int Id) { }
        public void OnSelectionboxCalloutDestroyed(int Id) { }
        public int OnActiveXControlCreated(int Id, bool Status) => 0;
        public void OnSliderPositionChanged(int Id, double Value) { }
        public void OnSliderTrackingCompleted(int Id, double Value) { }
        public bool OnKeystroke(int Wparam, int Message, int Lparam, int Id) => false;
        public void OnPopupMenuItem(int Id) { }
        public void OnPopupMenuItemUpdate(int Id, ref int retval) { }

        public void OnGainedFocus(int Id) { }

        /// <summary>
        /// Leaving a control ends its edit in the builder.
        /// </summary>
        public void OnLostFocus(int Id) { Guard(() => _builder.EndEdit(Id)); }
        public int OnWindowFromHandleControlCreated(int Id, bool Status) => 0;
        public void OnListboxRMBUp(int Id, int PosX, int PosY) { }

        // ---------------------------------------------------------------- palette
        private static readonly (string Label, Func<Vec2, Modifier> Create, string Suffix)[] AddItems =
        {
            ("Fade in/out (gradient → amplitude 0…100 %)", c => new LinearGradient { X1 = c.X - 40, Y1 = c.Y, X2 = c.X + 40, Y2 = c.Y, NearValue = 0, FarValue = 100 }, "Fade"),
            ("Bulge (point → added height +1 mm)", c => new PointAttractor { X = c.X, Y = c.Y, Radius = 20, Effect = DisplaceTarget.Height, NearValue = 1, FarValue = 0 }, "Bulge"),
            ("Point attractor (amplitude)", c => new PointAttractor { X = c.X, Y = c.Y, Radius = 30, NearValue = 0, FarValue = 100 }, "Point attractor"),
            ("Line attractor (amplitude)", c => new LineAttractor { X1 = c.X - 30, Y1 = c.Y - 15, X2 = c.X + 30, Y2 = c.Y + 15, Radius = 10, NearValue = 0, FarValue = 100 }, "Line attractor"),
            ("Linear gradient (amplitude)", c => new LinearGradient { X1 = c.X - 40, Y1 = c.Y, X2 = c.X + 40, Y2 = c.Y, NearValue = 30, FarValue = 100 }, "Linear gradient"),
            ("Edge distance (amplitude)", c => new EdgeDistance { Distance = 10, NearValue = 0, FarValue = 100, MeasuredFrom = EdgeMeasure.Margin }, "Edge distance"),
            ("Noise (amplitude)", c => new NoiseField { Scale = 20, NearValue = 130, FarValue = 30 }, "Noise"),
            ("Formula (amplitude)", c => new FormulaField { NearValue = 100, FarValue = 0 }, "Formula"),
            ("Image… (amplitude: a mask, bright = full)", null, "Image"),
        };
    }
}
