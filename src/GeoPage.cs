using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Property manager page for the Geometric Surface: pick faces (any set, or a plane for
    /// the projection preset), pick a preset and tile, set cell size and height, OK creates
    /// an editable surface feature that follows the faces.
    /// </summary>
    [ComVisible(true)]
    public class GeoPage : IPropertyManagerPage2Handler9
    {
        private const int GFaces = 1;
        private const int SelFaces = 2;
        private const int LblFaces = 3;
        private const int SelSketch = 4;
        private const int BtnFacesOutline = 5;
        private const int SelTile = 6;
        private const int BtnCellOutline = 7;
        private const int GMods = 8;
        private const int LblMods = 9;
        private const int LblSketch = 10;
        private const int LblTile = 11;
        private const int BtnPreview = 12;
        private const int BtnNewFaces = 13;
        private const int SelPlane = 14;
        private const int LblPull = 15;
        private const int SelPull = 16;

        internal static GeoPage Current { get; private set; }
        internal string CheckShown() => _builder?.CheckShown();
        internal GeoMesh.Result LastMesh { get; private set; }
        internal OverlayMesh Overlay => _overlay;
        internal string Message { get; private set; }
        private const int MarkFaces = 1;
        private const int MarkSketch = 2;
        private const int MarkTile = 4;
        private readonly SldWorks _app;
        private readonly ModelDoc2 _doc;
        private readonly string _feature;
        internal GeoSettings Settings;
        internal PropertyManagerPage2 Page;
        private PmpBuilder _builder;
        private readonly List<object> _held = new List<object>();   // group/button refs kept alive for SOLIDWORKS

        private GeoPanel _panel;
        private TaskPaneHost _host;
        private System.Windows.Forms.Timer _fieldTimer;
        private readonly UndoStack _undo = new UndoStack();
        private bool _busy, _ok;
        private object _analysedKey;
        private OverlayMesh _overlay;
        private SurfaceMapper _meshMapper;
        private GeoBuilder.FrameCache _meshFrames;
        private PreviewMesh _meshFaces;
        private System.Windows.Forms.Timer _meshTimer, _fullTimer;
        private List<object> _faceRefs;                  // refs of the faces selected at OK
        private string _sketchFeature;                  // the crease-sketch feature to link
        private List<string> _analysisLines = new List<string>();
        private readonly List<object> _featureFaces = new List<object>();   // faces already on the feature (reopened: no picker box to read)
        private double _autoCell = double.NaN, _autoHeight = double.NaN;   // values last set by the size-to-faces step
        private double _baseCell, _baseHeight, _faceArea;                  // the user's own values, and the faces' area
        private string _autoNote;
        private readonly GeoKind _kind;                 // the tool this page was opened for
        private ClosedFaces.Follower _mapping;       // tracks the mapping mode with the picked faces
        private GeoResult _model;                   // the last on-model analysis
        private readonly LinePreview _lines = new LinePreview();   // viewport lines for the on-model lattice
        private readonly PageMessage _message = new PageMessage();
        private MappingMode _flatMode;          // the UV mode to go back to when the part is off again
        private string _openNote;               // a model edit could not be undone when the page opened
        private string _reopenXml;              // set when switching Mode reloads for that tool's inputs
        private List<object> _reopenFaces;      // faces picked before the switch (refs: they follow a rebuild)
        private string _drawAfterClose;             // "faces", "cell" or "bake": what to draw once the page is gone
        private List<Vec2[]> _outlineLoops;
        private string _replaces;                   // editing a feature: this name is replaced
        private string _next;                       // the feature built by this edit
        private bool _prepared;

        // The canvas's crease curves, written as a sketch after the page closes
        private List<System.ValueTuple<Vec2[], bool>> _bakeCurves;

        private static GeoSettings _carried;            // settings of a page being retired on purpose (Mode switch, drawing)
        private static List<object> _carriedFaces;      // ...and the faces picked for it
        private static string _carriedDoc, _carriedSketch;   // ...on which document, with which sketch
        private static List<string> _carriedEditKeys;   // ...and the faces the feature being edited was built on
        private List<string> _editKeys;                 // keys (persist refs) of the faces the edited feature was built on (null: a new feature)
        internal static string LastResult { get; private set; }
        internal static bool NoPanel;       // set before Open(): build the page without the Task Pane canvas
        internal static string ReplaceNote;
        internal static bool Quiet;         // no message boxes
        private const int PreviewColor = 3398143;
        private PreviewHandoff.Kept _built;
        private readonly List<Body2> _preview = new List<Body2>();
        private readonly LinePreview _marks = new LinePreview();
        internal string MappingNote => _mapping?.Note;
        internal int LatticeLines => _lines.Bodies;
        internal PmpBuilder BuilderForTest => _builder;
        internal int LatticeLinesLeftOut => _lines.LeftOut;
        internal GeoResult ModelAnalysis => _model;

        private GeoPage(SldWorks app, ModelDoc2 doc, string feature, GeoSettings settings)
        {
            _app = app;
            _doc = doc;
            _feature = feature;
            Settings = settings;
            _kind = settings.Kind;
            _openNote = settings.UndoOnModelMix(_kind, MappingMode.Flatten, opening: true);
            _flatMode = settings.OnModel ? MappingMode.Flatten : settings.Mode;
            ProjectionPlane.Refresh(doc, settings);
            if (settings.PullOn) PullPlanes.Refresh(doc, settings.Pulls);
        }

        /// <summary>Opens the page and handles it until OK / Cancel.</summary>
        public static void Open(SldWorks app, string feature = null, string settingsXml = null)
        {
            // A page still marked open would make every later Open() return without showing
            // anything, so the stale page is abandoned here before a new one opens.
            if (Current != null)
            {
                // Sometimes OnClose/AfterClose miss a page (a prior crash, a double invocation):
                // the handle stays marked open and every later Open() would silently do
                // nothing, i.e. "OK does nothing". Close it forcibly, then open a new one.
                Log.Warn("Geometric Surface", "an earlier page was still marked open; opening a new one");
                var stale = Current;
                Current = null;
                PmpBuilder.Abandon(stale, "Geometric Surface");
            }
            OpenTiming.Start("Geometric Surface");
            try { OpenCore(app, feature, settingsXml); }
            finally
            {
                // Any exit that did not reach a page retires the rolled back feature.
                if (feature != null && Current == null) FeatureReplace.OpenFailed(app, "Geometric Surface");
                OpenTiming.Finish();
            }
        }

        private static void OpenCore(SldWorks app, string feature, string settingsXml)
        {
            var doc = app.ActiveDoc as ModelDoc2;
            if (!(doc is PartDoc))
            {
                app.SendMsgToUser2("Geometric Surface works in a part: open one and select the faces.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            // Carried-over settings belong to the part they were carried on: they only apply
            // to that part's next page (the faces of another part would not be found).
            bool carried = _carriedDoc != null && _carriedDoc == doc.GetTitle();
            // A page is "fresh" only when it starts from the built-in defaults: no settings XML,
            // no feature being edited, and nothing carried over. Only a fresh page seeds the
            // auto-size values and lets the mapping follower choose a mode.
            var fresh = settingsXml == null && feature == null && (!carried || _carried is null);
            var s = settingsXml != null ? GeoSettings.FromXml(settingsXml)
                : (carried && feature == null ? _carried : null) ?? new GeoSettings
                {
                    Orientation = MappingOrientation.UpY, Output = GeoOutput.Solid,
                    FlatAsPlanes = true, FlatOnConvex = true, FlatInFlatMappings = true,
                    AtBorder = GeoBorder.DropCells, BorderFade = 5 };
            var faces = carried ? _carriedFaces : null;
            var sk = carried ? _carriedSketch : null;
            var editKeys = carried && feature != null ? _carriedEditKeys : null;
            // Every carried field is cleared before any later step can throw, so a failed open
            // cannot leak these values into an unrelated later page.
            _carried = null; _carriedFaces = null; _carriedDoc = null; _carriedSketch = null; _carriedEditKeys = null;
            var selected = new List<Face2>();
            if (feature == null)
            {
                var sel = doc.SelectionManager as SelectionMgr;
                for (int i = 1; i <= sel.GetSelectedObjectCount2(-1); i++)
                    if (sel.GetSelectedObject6(i, -1) is Face2 f) selected.Add(f);
                // Reopened after a mode switch: the picked faces are put back (the reference
                // selection is gone by then, the references are still good).
                if (selected.Count == 0 && faces != null)
                    foreach (var r in faces)
                        if (doc.Extension.GetObjectByPersistReference3(r, out _) is Face2 f) selected.Add(f);
            }
            var page = new GeoPage(app, doc, feature, s) { _sketchFeature = sk };
            page._mapping = new ClosedFaces.Follower(fresh, s.Mode, s.Kind == GeoKind.Tiles);
            if (fresh) page._autoCell = page._baseCell = s.CellSize;
            if (fresh) page._autoHeight = page._baseHeight = s.Height;

            GeoResult reopened = null;
            if (feature != null)
            {
                // Inputs of an existing feature: roll back to just BEFORE it, analyse with
                // those inputs (the faces), then OK replaces the feature in its place.
                var f = (doc as PartDoc)?.FeatureByName(feature) as Feature;
                // This is read before RollBefore runs: once the feature is rolled back its own
                // inputs could no longer be analysed, so only a feature that was built at open
                // time is read.
                bool rebuilt = f != null && !f.IsRolledBack();
                if (!FeatureReplace.RollBefore(doc, feature))
                    Log.Warn("Geometric Surface", $"could not roll back to before '{feature}'");
                if (rebuilt) reopened = page.ReadFeatureInputs();
                foreach (var rr in faces ?? page._featureFaces)
                    if (doc.Extension.GetObjectByPersistReference3(rr, out _) is Face2 f2) selected.Add(f2);
                // Carried edit keys come first, so a reopen after a mode switch or a drawing still
                // compares against the faces the feature was originally built on, not the faces
                // picked in the meantime.
                page._editKeys = editKeys ?? selected.Select(x => KeyOf(doc.Extension.GetPersistReference3(x))).ToList();
                // Faces that were carried over are restored exactly as they were, so the reopened
                // page runs a fresh Analyse() on them instead of reusing the feature's stored
                // analysis.
                if (faces != null) reopened = null;    // put back as they were: analysing them would replace the mapping
            }
            OpenTiming.Mark("read");
            page.Create();
            OpenTiming.Mark("create");
            page.RefreshAll();
            OpenTiming.Mark("values before show");
            // The selection is cleared before Show2, so whatever the user had picked does not land
            // in the page's boxes; the faces are re-selected into the box with MarkFaces after the
            // page shows.
            doc.ClearSelection2(true);
            // Current is set before Show2 because callbacks that fire during showing check
            // ReferenceEquals(Current, this). It is reset to null if Show2 fails.
            Current = page;
            int show = page.Page.Show2(0);
            OpenTiming.Mark("Show2");
            if (show != 0)
            {
                Current = null;
                PmpBuilder.Abandon(page, "Geometric Surface");
                Log.Warn("Geometric Surface", $"SOLIDWORKS did not show the page (Show2 returned {show})");
                app.SendMsgToUser2($"Geometric Surface: SOLIDWORKS did not show the page (code {show}).",
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            page.ShowPanel();
            OpenTiming.Mark("Task Pane");
            if (selected.Count > 0) page.Select(selected.Cast<object>(), MarkFaces);
            page.SyncPulls();
            OpenTiming.Mark("faces into the box");
            if (reopened != null) page.Analysed(reopened);
            else page.Analyse();
            OpenTiming.Mark("analysis");
            // The undo base is taken only after the first analysis, because that analysis may
            // change the cell size or the mapping. Undo must not be able to step back to the
            // values from before it ran.
            page._undo.Reset(page.Settings.ToXml());   // after the first analysis (it may size the cells or set the mapping)
            page.RefreshAll();
            OpenTiming.Mark("refresh");
        }

        private void Select(IEnumerable<object> items, int mark)
        {
            var data = (_doc.SelectionManager as SelectionMgr).CreateSelectData();
            data.Mark = mark;
            // While _busy is set, selection callbacks return at once, so re-selecting the faces in
            // code does not start a second analysis.
            _busy = true;
            try { foreach (object o in items) if (o is Entity ent) ent.Select4(true, data); }
            finally { _busy = false; }
        }

        private List<object> Selected(int mark)
        {
            var sel = _doc.SelectionManager as SelectionMgr;
            // Selection indices are 1-based in the SOLIDWORKS API; a count of 0 gives an empty
            // list. The mark filter keeps each selection box's items separate.
            return Enumerable.Range(1, sel.GetSelectedObjectCount2(mark))
                             .Select(i => sel.GetSelectedObject6(i, mark)).Where(o => o != null).ToList();
        }

        /// <summary>
        /// The analysable inputs of an existing feature: the analysis of the feature with the
        /// page's settings, and the faces it was created on (kept as persist references).
        /// </summary>
        private GeoResult ReadFeatureInputs()
        {
            var analysis = GeoFeature.AnalyseFeature(_app, _doc, _feature, ForAnalysis());
            var d = (_doc as PartDoc).FeatureByName(_feature) as Feature;
            var data = d.GetDefinition() as MacroFeatureData;
            // Access is released in finally, so an exception from GetSelections3 cannot leave the
            // feature's selections held open.
            if (data.AccessSelections(_doc, null))
            {
                try
                {
                    data.GetSelections3(out object faces, out _, out _, out _, out _);
                    foreach (var f in (faces as object[])?.OfType<Face2>() ?? Enumerable.Empty<Face2>())
                        _featureFaces.Add(_doc.Extension.GetPersistReference3(f));
                }
                finally { data.ReleaseSelectionAccess(); }
            }
            return analysis;
        }

        private List<Face2> Faces() => Selected(MarkFaces).OfType<Face2>().ToList();
        /// <summary>
        /// Anything that is not a byte[] maps to the empty string, so all such references compare
        /// equal to each other in FacesChanged.
        /// </summary>
        private static string KeyOf(object persistRef) => persistRef is byte[] b ? Convert.ToBase64String(b) : "";

        /// <summary>True when OK should replace the inputs: a new feature, or other faces
        /// than the ones the edited feature was built on.</summary>
        private bool FacesChanged()
        {
            // A null _editKeys means a new feature; here OK always takes the picked faces as its
            // input.
            if (_editKeys == null) return true;          // a new feature
            // The comparison is a set comparison, so picking the same faces in a different order
            // still counts as unchanged and the feature is updated in place rather than replaced.
            var now = new HashSet<string>((_faceRefs ?? new List<object>()).Select(KeyOf));
            return !now.SetEquals(_editKeys);
        }

        private void Create()
        {
            // 18563 is the page options bit mask handed to CreatePropertyManagerPage.
            int err = 0, options = 18563;
            Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(
                _feature != null ? "Geometric Surface (" + _feature + ")" : "Geometric Surface",
                options, this, ref err);
            if (Page == null)
                throw new InvalidOperationException($"SOLIDWORKS did not create the Geometric Surface page (error {err}).");
            PmpBuilder.TitleIcon(Page, 2);

            short ed = (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox;
            var cLabel = (short)swPropertyManagerPageControlType_e.swControlType_Label;
            var cButton = (short)swPropertyManagerPageControlType_e.swControlType_Button;
            _builder = new PmpBuilder(Page, 100);
            _builder.FollowTyping(_doc, OnNumberboxChanged);

            var gFaces = (PropertyManagerPageGroup)Page.AddGroupBox(GFaces, "Faces",
                (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded | swAddGroupBoxOptions_e.swGroupBoxOptions_Visible));
            // The group is stored in _held, so the COM wrapper stays referenced for as long as the
            // page lives.
            _held.Add(gFaces);
            var selFaces = (PropertyManagerPageSelectionbox)gFaces.AddControl2(SelFaces, ed,
                "Faces", (short)1, 3,
                "The faces to cover: one face (UV), several connected faces (Flatten), a plane (Projection) or faces around an axis " +
                "(Cylindrical). Editing: other faces picked here replace the feature in its place at OK (features after it that use its " +
                "faces may need them picked again). Presets, Fit pattern, modifiers (also layers: height added everywhere), Follow edges " +
                "and keep-outs are beside the canvas (Task Pane, right)") ;
            PmpBuilder.FacePicture(selFaces);
            selFaces.SingleEntityOnly = false;
            selFaces.Mark = MarkFaces;
            selFaces.Height = 60;
            selFaces.SetSelectionFilters(new[] { (int)swSelectType_e.swSelFACES });
            _builder.Place(gFaces, selFaces, 64);
            _held.Add(selFaces);

            // Presets, Fit pattern, modifiers (also layers) and the keep-outs sit beside the
            // canvas (Task Pane): see GeoPanel.

            _builder.AddFieldsTo(gFaces, typeof(GeoSettings), () => Settings, new[] { "Preview" });

            // Full preview right under the faces box.
            var preview = gFaces.AddControl2(BtnPreview, cButton,
                "Full preview now", (short)1, 3,
                "Builds the real surface once, as the feature will (patches cut at the edge and sewn; large layouts take a while: see the estimate under the canvas): " +
                "the gaps and a solid that does not close show only here. OK then takes this build. Any change removes it again");
            _builder.Place(gFaces, preview, PmpBuilder.RowButton);
            _held.Add(preview);

            // Remaining settings, grouped by their captions; the tool's own modes decide which show.
            _builder.AddGroups(typeof(GeoSettings), () => Settings, EditorScope.All,
                null, "", true, null,
                p => GeoModesAttribute.Applies(p, _kind));

            (PropertyManagerPageGroup gLayout, PropertyManagerPageGroup gModifiers) = (_builder.Group("2 Layout"), _builder.Group("4 Shape"));
            // The Creases and CustomTile controls below are added to these groups, so a missing
            // group stops Create here instead of failing later on a null reference.
            if (gLayout == null || gModifiers == null) throw new InvalidOperationException("The Layout / Shape groups were not built.");
            _held.AddRange(new object[] { gLayout, gModifiers });
            var gFit = _builder.Group("75 Pull direction");
            // The projection plane box sits in the Mapping group
            var gMapping = _builder.Group("1 Mapping");
            if (gMapping != null)
                ProjectionBox.Add(_builder, gMapping, SelPlane,
                    () => Settings, _held);
            if (gFit != null)
                PullPlanes.AddBox(_builder, gFit, LblPull, SelPull, () => Settings.PullOn, _held);

            if (_kind == GeoKind.Creases)
            {
                // Crease tool: a sketch in the part gives the crease curves.
                var lblSk = gLayout.AddControl2(LblSketch, (short)cLabel, "Crease sketch", (short)1, 3, "");
                _builder.Place(gLayout, lblSk, PmpBuilder.RowLabel);
                var selSk = (PropertyManagerPageSelectionbox)gLayout.AddControl2(SelSketch, ed, "Crease sketch", (short)1, 3,
                    "Pick the sketch (in the tree, or one of its curves) whose curves are the creases. The feature keeps it linked.");
                PmpBuilder.BoxPicture(selSk, swControlBitmapLabelType_e.swBitmapLabel_SelectProfile);
                selSk.SingleEntityOnly = true;
                selSk.Mark = MarkSketch;
                selSk.Height = 20;
                selSk.SetSelectionFilters(new[] { (int)swSelectType_e.swSelSKETCHES, (int)swSelectType_e.swSelSKETCHSEGS });
                _builder.Place(gLayout, selSk, 24);
                var getSk = gLayout.AddControl2(BtnFacesOutline, (short)cButton, "Draw faces outline", (short)1, 3,
                    "Closes this page and draws the faces' outline (laid flat as in the canvas) as a sketch on the Front plane: " +
                    "draw the crease curves over it, then open Geometric Surface again and pick that sketch (your settings and faces are kept)");
                _builder.Place(gLayout, getSk, PmpBuilder.RowButton);
                _held.AddRange(new object[] { lblSk, selSk, getSk });
            }

            if (_kind == GeoKind.CustomTile)
            {
                var lblTile = gModifiers.AddControl2(LblTile, (short)cLabel, "Custom tile", (short)1, 3, "");
                _builder.Place(gModifiers, lblTile, PmpBuilder.RowLabel);
                var pTile = (PropertyManagerPageSelectionbox)gModifiers.AddControl2(SelTile, ed, "Custom tile", (short)1, 3,
                    "Pick the tile: a surface body (or its faces) modelled on a cell outline (Draw cell outline) — its cell, size and position are recognised; " +
                    "or an open tile (it does not fill the cell, its border at height 0: the rest of the cell is the floor) or a solid body (each cell gets a solid copy, " +
                    "all of them a separate body), both modelled in the cell drawn at the origin. A copy is stored.");
                pTile.SingleEntityOnly = false;
                pTile.Mark = MarkTile;
                pTile.Height = 20;
                pTile.SetSelectionFilters(new[] { (int)swSelectType_e.swSelSURFACEBODIES, (int)swSelectType_e.swSelSOLIDBODIES });
                _builder.Place(gModifiers, pTile, 24);
                var getCell = gModifiers.AddControl2(BtnCellOutline, (short)cButton, "Draw cell outline", (short)1, 3,
                    "Closes this page and draws the cell (Cell, Cell size) on the Front plane at the origin: model the tile on it as surfaces " +
                    "(height along Z, 0 on the outline), then open Geometric Surface again and pick it (your settings and faces are kept)");
                _builder.Place(gModifiers, getCell, PmpBuilder.RowButton);
                _held.AddRange(new object[] { lblTile, pTile, getCell });
            }
        }

        // OK/Cancel on the real page (the task-pane canvas mirrors the settings copy)
        private void ShowPanel()
        {
            if (NoPanel) return;
            _panel = new GeoPanel(Settings);
            _panel.SettingsChanged += () => Guard(() =>
            {
                Changed(commit: true);
            });
            _panel.SettingsOpened += xml => Guard(() => OpenSettings(xml));
            _panel.GenerateSketchRequested += () => Guard(() => DrawLater("bake"));
            // Canvas drags restart this 150 ms timer: while dragging, the fields refresh at most
            // once per interval and nothing is committed.
            _fieldTimer = new System.Windows.Forms.Timer { Interval = 150 };
            _fieldTimer.Tick += (s, e) => Guard(() =>
            {
                _fieldTimer.Stop();
                RefreshAll();
            });
            // Canvas edits in progress only refresh the fields (no commit) until release.
            _panel.Canvas.Edited += () =>
            {
                // Each drag step drops the full preview, because it no longer matches the
                // settings. restart: false lets an already running fast-mesh timer finish instead
                // of being pushed back by every step.
                ClearPreview();
                if (!_fieldTimer.Enabled) _fieldTimer.Start();
                ScheduleMesh(restart: false);
            };
            _panel.Canvas.EditCommitted += () => Guard(() =>
            {
                _fieldTimer.Stop();
                RefreshAll();
                Commit();
                ScheduleMesh(restart: true);
            });

            try { _host = new TaskPaneHost(_app, _panel, "Geometric Surface — 2D", AddIn.IconFiles(2)); }
            catch (Exception e) { Log.Warn("Geometric Surface", "the Task Pane canvas could not be shown", e); }
        }

        // Refresh re-enables controls and repaints from Settings.
        private void RefreshAll()
        {
            // After AfterClose the page controls are gone, so writing to them would fail.
            if (_released) return;
            // The previous value of _busy is restored, not simply false, so a refresh nested
            // inside another guarded section keeps that section's guard in place.
            bool was = _busy;
            _busy = true;   // the refresh writes controls, which must not count as a user edit
            try
            {
                _builder.Refresh();
                if (_panel != null)
                {
                    if (!ReferenceEquals(_panel.Settings, Settings)) _panel.Settings = Settings;
                    _panel.RefreshView();
                }
            }
            finally { _busy = was; }
        }

        // A change of the settings: the controls follow, the preview clears (it is no longer
        // the state the controls show), and a changed mapping runs the analysis that sets it up.
        private void Changed(bool commit = true)
        {
            // A change that mixes on-model with a setting it cannot take is undone; the controls
            // are refreshed to the undone values and the user is told why. Nothing else in this
            // change runs.
            var off = Settings.UndoOnModelMix(_kind, _flatMode, opening: false);
            if (off != null)
            {
                RefreshAll();
                Show(off, important: true);
                return;
            }
            if (!Settings.OnModel) _flatMode = Settings.Mode;
            // A different Kind closes this page and reopens it for that tool, so nothing more is
            // done on this page.
            if (Settings.Kind != _kind) { SwitchMode(); return; }
            // This runs before ClearPreview and Analyse, so the auto cell size is already applied
            // to the settings that are analysed and committed.
            SizeToFaces();
            ClearPreview();
            RefreshAll();
            AnchorClicked();
            if (commit) Commit();
            // The analysis reruns only when a mapping-relevant setting changed; other edits reuse
            // the last analysis.
            if (!Equals(Key(), _analysedKey))
                Analyse();
            ScheduleMesh(restart: true);
        }

        // The on-screen mesh: (re)scheduled by every change. Fast: the live mesh after 250 ms;
        // Full: the real build once editing has settled for a second; otherwise nothing.
        private void ScheduleMesh(bool restart = true)
        {
            // Timers from a page that has been released or replaced must not draw on the model, so
            // stale instances stop here.
            if (_released || !ReferenceEquals(Current, this)) return;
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
                    // restart: true pushes the 250 ms delay back; restart: false keeps a running
                    // countdown going, so a continuous drag still updates about every 250 ms.
                    if (restart) _meshTimer.Stop();
                    if (!_meshTimer.Enabled) _meshTimer.Start();
                    break;
                case PreviewMode.Full:
                    _meshTimer.Stop();
                    _overlay?.Clear();            // a stale surface state must not stand in for the solid preview
                    if (!restart)
                        // Dragging on the canvas: the full build waits for the release
                        return;
                    _fullTimer.Stop();                // the full preview waits for editing to settle
                    _fullTimer.Start();
                    break;
                default:
                    _meshTimer.Stop();
                    _fullTimer.Stop();
                    _overlay?.Clear();
                    break;
            }
            // With the fast mesh off, the on-model lattice lines are put back if nothing else is
            // covering them, but only while the analysis still matches the settings.
            if (Settings.Preview != PreviewMode.Fast && Settings.OnModel && _model != null
                && _lines.Bodies == 0 && _preview.Count == 0 && Equals(Key(), _analysedKey)) DrawLattice();
        }

        // Preview = Full: the full build runs by itself once editing has settled.
        private void ShowFullByItself()
        {
            if (_released || !ReferenceEquals(Current, this)
                || Settings.Preview != PreviewMode.Full || _preview.Count > 0) return;
            // A full build is never started without faces, or with the pull direction on but no
            // plane picked; ShowPreview would only report these cases as errors.
            if (Faces().Count == 0 || (Settings.PullOn && Settings.Pulls.Count == 0)) return;
            ShowPreview();
        }

        internal void ShowMesh()
        {
            if (_released || !ReferenceEquals(Current, this)) return;
            bool model = Settings.OnModel && _model?.ModelFaces != null;
            // The overlay is cleared in every case where it would show a mesh for something other
            // than the current settings: a full preview is showing, there is no mapper, or the
            // analysis is stale.
            if (Settings.Preview != PreviewMode.Fast || OverlayMesh.Unusable || _preview.Count > 0
                || (_meshMapper == null && !model) || !Equals(Key(), _analysedKey))
            { _overlay?.Clear(); return; }
            try
            {
                if (_overlay == null) _overlay = new OverlayMesh(_doc);
                var faces = Faces();
                // The faces' tessellation is computed once and reused until ForgetMesh or the next
                // analysis resets it.
                if (_meshFaces == null && faces.Count > 0) _meshFaces = FacesMesh(faces);
                // When the pull direction is on, the picked faces themselves are passed as
                // leaveOut to the mesh build.
                var leaveOut = Settings.PullOn ? faces : null;
                if (model)
                {
                    // 200000 is the facet budget passed to the live mesh build; the same value is
                    // used on the flat path below.
                    LastMesh = GeoMesh.BuildOnModel(_model, Settings, leaveOut, 200000, default);
                }
                else
                {
                    // Building the lattice frames is the dominant cost of the live mesh, so
                    // they are kept while they stay reasonably small
                    if (_meshFrames == null || _meshFrames.Points > 3000000)
                        _meshFrames = new GeoBuilder.FrameCache(_meshMapper, _meshMapper.Outline).WithGrid();
                    LastMesh = GeoMesh.Build(_meshMapper, Settings, _meshFrames, leaveOut, 200000, default);
                }
                _overlay.Show(LastMesh.Mesh, PreviewColor, _meshFaces);
                if (LastMesh.Seconds > 1.5)
                    Log.Info("Geometric Surface", $"live mesh {LastMesh.Seconds:0.0} s: {LastMesh.Facets:N0} facets × {LastMesh.SamplesPerFacet}², layout {LastMesh.LayoutSeconds:0.00} s");
                var r = LastMesh;
                // Null entries are dropped by the Where below, so optional lines can simply be
                // null.
                var live = new List<string> { r.Note != null ? "⚠ " + r.Note : null,
                    $"{r.Shown:N0} of {r.Facets:N0} facets, max height {r.MaxHeightMm:0.###} mm",
                    r.Unplaced > 0 ? $"{r.Unplaced} facet(s) could not be placed" : null };
                live.AddRange(_analysisLines);
                live.Add("Full preview now: the real surface (edge cut, sewing, gaps)");
                ShowResult(PageMessage.Headline("Fast preview", r.Seconds, $"{r.Facets:N0} facets"), live.Where(l => l != null), important: r.Note != null);
            }
            catch (Exception e) { Log.Warn("Geometric Surface", "the live mesh failed", e); _overlay?.Clear(); }
        }

        private void ForgetMesh()
        { _meshMapper = null; _meshFrames = null; _meshFaces = null; _overlay?.Clear(); }

        private static PreviewMesh FacesMesh(IEnumerable<Face2> faces) => PreviewMesh.FromTriangles(faces.Select(f =>
        {
            var tess = f.GetTessTriangles(true);
            // GetTessTriangles may return either double[] or float[]; floats are widened, so both
            // give doubles.
            return tess as double[] ?? (tess as float[])?.Select(x => (double)x).ToArray();
        }));

        /// <summary>A settled change: on the undo stack (Ctrl+Z).</summary>
        private void Commit() => _undo.Push(Settings.ToXml());

        // Follow edges without anchors on the current outline: the faces are analysed again
        private void AnchorClicked()
        {
            // This runs only against a current analysis: the canvas outline belongs to the
            // analysed faces.
            if (_panel == null || !Equals(Key(), _analysedKey)) return;
            var outline = _panel.Canvas.Outline;
            if (!FollowAnchors.Unanchored(Settings.FollowEdges, outline, Settings.Modifiers)) return;
            var faces = Faces(); if (faces.Count > 0) GeoFeature.Analyse(_app, _doc, faces, ForAnalysis());
        }

        // Changing the required kind: save the current inputs, close, reopen with that
        // tool's own settings; the faces are picked again by the reopened page.
        private void SwitchMode()
        {
            _reopenXml = Settings.ToXml();
            // Persist references, not Face2 objects, are kept, because the faces must be found
            // again after the page closes and the model rebuilds.
            _reopenFaces = FaceRefs();
            // This closes with false, i.e. not as OK; AfterClose sees _reopenXml and reopens the
            // page instead of building.
            Page.Close(false);
        }

        private List<object> FaceRefs() => Faces().Select(f => _doc.Extension.GetPersistReference3(f)).ToList();
        private object Key()
        {
            // The picked projection plane belongs to the key, or a new pick keeps the old lattice plane
            return (Settings.Mode, Settings.Orientation, Settings.Mirror, Settings.EvenAround, Settings.KeepShapes, SurfaceField.Needed(Settings.Modifiers), ProjectionPlane.Key(Settings), Settings.OnModel ? GeoModelLattice.Key(Settings, 0) + "|" + Settings.ModelCell + "|" + Settings.FlatCells : null);
        }

        // The analysis runs on a copy of the settings
        private GeoSettings ForAnalysis()
        {
            // A clone is analysed, so the analysis cannot write into the live settings the
            // controls show.
            var s = Settings.Clone();
            // FollowEdges is set again from the live settings after the clone.
            s.FollowEdges = Settings.FollowEdges;
            return s;
        }

        /// <summary>
        /// Defaults scale with the faces on a new tiles feature: the cell size follows the
        /// faces' area, and the height follows the cell unless it was edited apart. Editing
        /// the cell size by hand keeps the user's number.
        /// </summary>
        private bool SizeToFaces()
        {
            // Auto sizing applies only to a fresh Tiles page that is not on-model, once the faces
            // have a positive area; NaN means the user has taken over and suggestions have
            // stopped.
            if (double.IsNaN(_autoCell) || !(_faceArea > 0) || _kind != GeoKind.Tiles || Settings.OnModel) return false;
            // A hand edit of the cell keeps it apart from the suggestion: the user's number stands
            if (Settings.CellSize != _autoCell) { _autoCell = _autoHeight = double.NaN; _autoNote = null; return false; }
            double perCell = Settings.CellAreaPerSize2();
            if (!(perCell > 0)) return false;
            double pitch = AutoSize.Spacing(_faceArea, _baseCell, perCell);
            // The height follows a suggested pitch (same relief relative to the cell) unless edited apart
            bool followHeight = Settings.Height == _autoHeight;
            double height = followHeight ? AutoSize.Scaled(_baseHeight, _baseCell, pitch) : Settings.Height;
            // The suggestion states what the user's own cell would come to
            _autoNote = pitch != _baseCell
                ? $"Cell size {pitch:0.##} mm for these faces (about {AutoSize.Count(_faceArea, pitch, perCell):N0} cells; {_baseCell:0.##} mm would give {AutoSize.Count(_faceArea, _baseCell, perCell):N0})"
                : null;
            // Returning false when nothing changed tells the caller no refresh is needed.
            if (pitch == Settings.CellSize && height == Settings.Height) return false;
            Settings.CellSize = _autoCell = pitch;
            if (followHeight) Settings.Height = _autoHeight = height;
            Log.Info("Geometric Surface", _autoNote
                ?? $"cell size back to {pitch:0.##} mm");
            return true;
        }

        /// <summary>
        /// Switches the mapping mode to what the picked faces follow, sizes the cells to the
        /// faces and analyses them.
        /// </summary>
        private void Analyse()
        {
            try
            {
                var faces = Faces();
                var m = Settings.Mode;
                // Apply may change the mode to suit the picked faces; the new mode is written back
                // only when Apply returns true.
                if (faces.Count > 0 && _mapping != null && _mapping.Apply(_app, faces, ref m))
                {
                    Settings.Mode = m;
                    if (!Settings.OnModel) _flatMode = m;
                    Log.Info("Geometric Surface", _mapping.Note ?? $"mapping back to {m}");
                    RefreshAll();
                }
                // The key is taken after the mode may have changed, so it matches the settings
                // this analysis actually uses.
                _analysedKey = Key();
                if (faces.Count == 0)
                { Show($"Select the faces to cover, choose a preset or lattice and tile (canvas: Task Pane), then OK.", important: false); ForgetMesh(); return; }
                // GetArea returns m² (SOLIDWORKS system units); × 1e6 gives mm², the unit the
                // sizing uses. Example: 0.002 m² becomes 2000 mm².
                _faceArea = faces.Sum(f => f.GetArea()) * 1e6;
                if (SizeToFaces()) RefreshAll();
                var r = GeoFeature.Analyse(_app, _doc, faces, ForAnalysis());
                if (r.Mapper != null) _meshFaces = FacesMesh(faces);
                Analysed(r);
            }
            catch (Exception e) { Log.Warn("Geometric Surface", "analysis failed", e); Show("The faces could not be analysed: " + e.Message, important: true); }
        }

        // The result of an analysis (picked faces, or their own already on a feature): canvas and status.
        private void Analysed(GeoResult r)
        {
            _analysedKey = Key();
            // An on-model result discards the flat mesh state completely and takes its own path.
            if (r.Mode == MappingMode.OnModel && r.ModelLattice != null) { ForgetMesh(); AnalysedOnModel(r); return; }
            _meshMapper = r.Mapper;
            _meshFrames = null;
            // The live mesh sets ApproximateEdge on the mapper it keeps.
            if (_meshMapper != null) _meshMapper.ApproximateEdge = true;
            if (_meshMapper != null) ScheduleMesh(restart: true);
            _model = null;
            if (_lines.Bodies > 0) _lines.Clear(_doc, true);
            var size = r.Max - r.Min;
            _panel?.Canvas.SetFace(r.Outline, r.Min, r.Max, r.Mode.ToString());
            // A sketch found by the analysis: the settings take its curves (linking begins at OK)
            if (r.SketchCurves != null && _sketchFeature == null)
            { Settings.SketchCurves = r.SketchCurves; Settings.SketchName = r.SketchName; }

            string line, note;
            line = PageMessage.Brief(r.Label ?? $"{r.Faces} face(s), ~{size.X:0} × {size.Y:0} mm", out note, 31);
            _analysisLines = new[] { r.SketchNote != null ? "⚠ " + r.SketchNote : null, line, note,
                r.Label == null ? $"Mapping: {r.Mode}" : null }.Where(l => !string.IsNullOrEmpty(l)).ToList();
            // A model edit that could not be undone at opening is said once, with the first analysis
            var opened = _openNote;
            // The note about an edit that could not be undone at open is cleared after its first
            // use, so it is shown only once.
            _openNote = null;
            ShowResult(line, new[] { opened != null ? "⚠ " + opened.Replace("\n", " ") : null,
                r.SketchNote != null ? "⚠ " + r.SketchNote : null, note, _autoNote, _mapping?.Note,
                r.Label == null ? $"Mapping: {r.Mode}" : null,
                "The canvas (Task Pane) shows the layout as it will be built" },
                r.SketchNote != null || opened != null);
            RefreshAll();
        }

        // On-model analysis done: the working cells are drawn as viewport lines and the
        // expected facet count and rebuild time are shown.
        private void AnalysedOnModel(GeoResult a)
        {
            _model = a;
            ScheduleMesh(restart: true);
            // The lattice is re-encoded only when its key changed or the analysis did not reuse a
            // stored one; reused analyses keep the settings' existing encoding as it is.
            if (Settings.ModelLatticeKey != a.ModelLatticeKey || !a.ModelLatticeKept)   // memoised analyses keep the settings' encoding as is
            {
                Settings.ModelLattice = GeoModelLattice.Encode(a.ModelLattice);
                Settings.ModelLatticeKey = a.ModelLatticeKey;
            }
            _panel?.Canvas.SetFace(null, default, default, "On model");
            DrawLattice();
            int shown = GeoLayout.BuildOnModel(Settings, a.ModelCells,
                Settings.ModelUp).Facets.Count;
            // Rough rebuild time in seconds, with a quadratic term so large counts dominate.
            // Example: 1000 facets gives 0.5 + 0.8 + 0.22 = 1.52, shown as "2 s".
            double minutes = 0.5 + shown * 0.0008 + shown * (double)shown * 0.00000022;   // the thousands cost the most
            string unfield = Settings.OverrideNote;
            _panel?.SetModelStatus($"{a.Info} → {shown:N0} facets, about {minutes:0} s per rebuild"
                + (shown > Settings.MaxFacets ? $" — more than 'Max facets' ({Settings.MaxFacets:N0})" : "")
                + (unfield != null ? " · ⚠ " + unfield : ""), unfield != null || shown > Settings.MaxFacets);
            string noteLine;
            ShowResult(PageMessage.Brief(a.Label, out noteLine, 31),
                new[] { noteLine, _mapping?.Note }.Concat(PageMessage.Sentences(a.Info))
                .Concat(new[] { "Yellow lines: the cells on the part" + (_lines.LeftOut > 0 ? $" ({_lines.LeftOut} of the lines not drawn)" : ""),
                    "Full preview now builds the relief" }),
                important: a.Info?.Contains("⚠") ?? false);
            RefreshAll();
        }

        // The working cells of the on-model analysis as yellow viewport lines (none while a preview shows)
        private void DrawLattice()
        {
            if (_lines.Bodies > 0) _lines.Clear(_doc, false);
            // While a full preview is shown no lines are drawn, so they do not cover its bodies;
            // the redraw still runs to clear lines that were removed.
            if (_model?.ModelLines == null || _preview.Count > 0) { _doc.GraphicsRedraw2(); return; }
            _lines.Draw(_app, _doc, _model.ModelLines.Select(l => ((IList<Vec3>)l, false)), 65535, true);
        }

        internal string PreviewInfo { get; private set; }

        private void Show(string message, bool important) => Message = _message.Say(_released ? null : Page, "Geometric Surface", message, important);

        private void ShowResult(string headline, IEnumerable<string> lines, bool important = false)
            => Message = _message.Result(_released ? null : Page, headline, lines, important);

        // Crease sketch picked (the sketch, or one of its segments or points): its curves become the lattice.
        private void SketchPicked()
        {
            var obj = Selected(MarkSketch).FirstOrDefault();
            // A pick may be the sketch feature, one of its segments or one of its points; all
            // three lead to the same sketch.
            var sketch = (obj as Feature)?.GetSpecificFeature2() as Sketch
                ?? (obj as SketchSegment)?.GetSketch() ?? (obj as SketchPoint)?.GetSketch();
            if (sketch == null) return;
            var (curves, name) = SketchShape.Read(sketch);
            Settings.Lattice = GeoLatticeType.Sketch;
            Settings.SketchCurves = curves;
            Settings.SketchName = name;
            _sketchFeature = ((Feature)sketch).Name;
            Changed(true);
            ShowResult("Crease sketch: " + name, new[] { "OK links it to the feature: editing the sketch then updates the surface" });
        }

        // Custom tile: the picked body (or its faces) is read as the tile; it also sets the
        // cell size and height. A tile that cannot be read is reported, nothing changes.
        private void TilePicked()
        {
            var picked = Selected(MarkTile);
            if (picked.Count == 0) return;
            CustomTile tile;
            // Only InvalidOperationException is reported as an unusable tile; any other exception
            // goes up to Guard.
            try { tile = GeoTileReader.Read(_app, _doc, Settings, picked); }
            catch (InvalidOperationException e)
            { Show("This tile cannot be used: " + e.Message, important: true); return; }
            Settings.CustomTile = tile;
            Settings.Profile = GeoProfile.Custom;
            Settings.Lattice = tile.Lattice;
            Settings.CellSize = Math.Round(tile.CellSize, 4);
            // The tile's peak is used as the height magnitude, and the sign of the current height
            // is kept. Example: height −2 and peak 1.5 give −1.5.
            Settings.Height = Math.Round(tile.Peak, 3) * (Settings.Height < 0 ? -1 : 1);   // direction kept
            Changed(true);
            var line = "Custom tile: " + tile.Name;
            // Every check that tripped while reading the tile is shown
            ShowResult(line, PageMessage.Sentences(tile.Report).Concat(new[]
            {
                $"Cell size and Height scale it (now {Settings.CellSize:0.###} / {Settings.Height:0.###} mm)",
                "Hide the tile body if it should not show"
            }),
                important: tile.Report?.Contains("⚠") == true || tile.Report?.Contains("not recognised") == true);
        }

        // A feature edit rolled back for showing its faces: put back to the end
        private void EndReplacing()
        {
            try { FeatureReplace.RollToEnd(_doc); }
            catch (Exception e) { Log.Warn("Geometric Surface", "rolling forward failed", e); }
        }

        // No selecting or drawing inside the page's close: the drawing runs after AfterClose.
        private void DrawLater(string what)
        {
            if (what == "faces")
            {
                var outline = _panel?.Canvas.Outline;
                if (outline == null || outline.IsEmpty) { Show("Select the faces first.", important: true); return; }
                _outlineLoops = outline.Loops.Select(l => l.ToArray()).ToList();
            }
            else if (what == "bake")
            {
                _bakeCurves = _panel?.Canvas.Layout?.CreaseCurves;   // exactly what the canvas shows
                // A bake with no curves stops here, so the page stays open.
                if (_bakeCurves == null || _bakeCurves.Count == 0)
                { Show("No creases to write: pick a sketch or add generated creases first (+ Creases).", important: true); return; }
            }
            _drawAfterClose = what;
            // The faces are kept as persist references, so the reopened page can pick them again
            // after the sketch is added.
            _reopenFaces = FaceRefs();
            Page.Close(false);
        }

        private void DrawAfterClose()
        {
            string what = _drawAfterClose, doc = _doc.GetTitle();
            var loops = _outlineLoops;
            var bake = _bakeCurves;
            var s = Settings.Clone();
            var feature = _feature;
            // A new feature carries its full settings. An edited feature carries only the faces
            // and edit keys, because its settings come back through XML or from the feature
            // itself.
            if (_feature == null) { _carried = s; _carriedFaces = _reopenFaces; _carriedDoc = doc; _carriedSketch = _sketchFeature; }
            else { _carriedFaces = _reopenFaces; _carriedEditKeys = _editKeys; _carriedDoc = doc; }   // editing reopen: same faces
            var m = _doc; var app = _app;
            // The 50 ms timer runs the drawing from the message loop after AfterClose has
            // returned, not inside it.
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (s_, e_) =>
            {
                t.Stop(); t.Dispose();
                try
                {
                    if (what == "bake")
                    {
                        // The curves are the canvas's own, written as a sketch
                        var name = WrapBuilder.DrawCurves(m, bake, "Creases");
                        (var curves, var sketchName) = SketchShape.Read((Sketch)((((PartDoc)m).FeatureByName(name) as Feature)
                            ?? throw new InvalidOperationException("The new sketch was not found.")).GetSpecificFeature2());
                        s.SketchCurves = curves;
                        s.SketchName = sketchName;
                        // The written curves already are the generated creases: the generator
                        // fields would redraw them (stacked), so they go
                        s.CreaseSources.Clear();
                        s.OffsetX = s.OffsetY = s.Rotation = 0;
                        // The carried sketch name is set here, after the drawing, because only now
                        // is the new sketch's name known.
                        _carriedDoc = doc; _carriedSketch = name;   // the reopened page picks it
                        LastResult = $"sketch '{name}' ({curves.Count} curves)";
                        // Same page again, now with the crease sketch chosen
                        Open(app, feature, feature != null ? s.ToXml() : null);
                        return;
                    }
                    string name2 = what == "faces"
                        ? WrapBuilder.DrawOutline(m, loops, "Faces outline", true)
                        : GeoTileReader.DrawCellOutline(m, s);
                    string msg = what == "faces"
                        ? "Draw the crease curves right in it (the outline is construction geometry and fixed: it is not a crease), then open Geometric Surface again and pick that sketch as the crease sketch."
                        : "Model the tile on it as surfaces (height along Z, 0 all along the outline), then open Geometric Surface again and pick it as the custom tile.";
                    LastResult = $"outline '{name2}'";
                    if (feature != null)
                    {
                        // After drawing an outline during an edit, the page is not reopened: the
                        // carried faces are dropped and the model is rolled to the end so the user
                        // can sketch.
                        _carriedFaces = null; _carriedEditKeys = null;
                        FeatureReplace.RollToEnd(m);
                    }
                    if (!Quiet) app.SendMsgToUser2($"'{name2}' is on the Front plane. " + msg
                        + (_carried != null ? " Your settings are kept." : ""),
                        (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                }
                catch (Exception e) { Log.Warn("Geometric Surface", "drawing the outline failed", e); app.SendMsgToUser2("Geometric Surface: " + e.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk); }
            };
            t.Start();
        }

        /// <summary>
        /// Builds and shows the real surface ONCE — exactly like the OK build (patches cut
        /// at the edge, sewn, gaps kept): the gap lines and a solid that does not close
        /// appear here, not later. A complete build is handed to OK; an edit removes it.
        /// </summary>
        internal int PreviewBodies => _preview.Count;
        internal int PreviewMarks => _marks.Marks;
        internal double PreviewSeconds { get; private set; }

        internal void ShowPreview()
        {
            ClearPreview();
            var faces = Faces();
            if (faces.Count == 0) { Show("Select the faces to cover.", important: true); return; }
            if (Settings.PullOn && Settings.Pulls.Count == 0) { Show("Along a pull direction: pick at least one reference plane in the Pull direction group (its normal is the direction).", important: true); return; }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // NamesKept is set before the build.
            var r = new GeoResult { NamesKept = GeoFeature.KeepsNames(_doc, _feature) };
            var built = Settings.Clone();
            string onto = GeoFeature.HandoffXml(built);
            var bodies = SwProgress.Run(_app, "Geometric Surface preview", p => GeoBuilder.Build(_app, faces, built, r, p.Report, p.Token, null),
                true);
            // The build is handed to OK only when it was not cancelled and, for an into-part
            // build, the solid closed.
            if (!r.Cancelled && (!built.IntoPart || r.SolidClosed))
                _built = PreviewHandoff.Keep("Geometric Surface", _doc, onto, faces,
                    built.IntoPart || built.PullOn ? new[] { (Body2)faces[0].GetBody() } : null, bodies, r);
            if (_lines.Bodies > 0) _lines.Clear(_doc, false);
            _meshTimer?.Stop(); _overlay?.Clear();
            foreach (var b in bodies)
            {
                b.Display3(_doc, PreviewColor, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
                b.MaterialPropertyValues2 = new[] { 1d, .85, .2, .6, .7, .3, .3, 0d, .1 };
                _preview.Add(b);
            }
            string markLine = "";
            if (r.GapsAt.Count > 0)
            {   // Real gaps: red marks over them
                // The mark size is a third of the cell, clamped to 0.5–3 mm, then divided by 1000
                // to give metres. Example: cell 6 mm gives 2 mm, i.e. 0.002.
                _marks.Mark(_app, _doc, r.GapsAt, Math.Max(.5, Math.Min(3, Settings.CellSize / 3)) / 1000, 255, false);
                markLine = $"Red marks: the {r.GapsAt.Count} gap{(r.GapsAt.Count == 1 ? "" : "s")}";
            }
            if (r.Pull?.MarksAt.Count > 0)
            {   // Same red marks for the cells the pull direction falls short of
                _marks.Mark(_app, _doc, r.Pull.MarksAt, Math.Max(.5, Math.Min(3, Settings.CellSize / 3)) / 1000, 255, false);
                markLine = (markLine.Length > 0 ? markLine + "; " : "Red marks: ") + $"{r.Pull.MarksAt.Count} cell(s) short of the draft";
            }
            _doc.GraphicsRedraw2();
            PreviewSeconds = sw.Elapsed.TotalSeconds;
            PreviewInfo = r.ToString();
            var lines = PageMessage.Tidy(new[] { markLine.Length > 0 ? "⚠ " + markLine : null }.Concat(PageMessage.Sentences(PreviewInfo)),
                new[] { "mapping:", "patches:", "sewing:" });
            ShowResult(PageMessage.Headline("Full preview", r.GapsAt.Count == 0, PreviewSeconds,
                    r.GapsAt.Count > 0 ? $"{r.GapsAt.Count} gap{(r.GapsAt.Count == 1 ? "" : "s")}" : null),
                lines, important: lines.Any(l => l.StartsWith("⚠")));
        }

        private void ClearPreview()
        {
            // The handed-off build is dropped first, so OK can never take a build that belongs to
            // settings that have since changed.
            PreviewHandoff.Drop(ref _built);
            bool had = _preview.Count > 0; HidePreview();
            // The on-model lines are view geometry the body display does not toggle — put them back
            if (had && Settings.OnModel && _model != null && Equals(Key(), _analysedKey)) DrawLattice();
            // The surface mesh is shown again behind the new settings
            if (had) ScheduleMesh(restart: true);
        }

        private void HidePreview()
        {
            // clear is true only when no preview bodies are left, in which case that call can
            // redraw.
            if (_marks.Bodies > 0) _marks.Clear(_doc, _preview.Count == 0);
            if (_preview.Count == 0) return;
            // A COMException while hiding is ignored, for preview bodies the next rebuild has
            // already deleted.
            foreach (var b in _preview) { try { b.Hide(_doc); } catch (COMException) { /* deleted by the next rebuild */ } }
            _preview.Clear();
            _doc.GraphicsRedraw2();
        }

        // Test surface (internal; used through GeoPage.Current):
        internal bool HasPanel => _host != null;      // the canvas task pane was shown
        internal GeoPanel Panel => _panel;
        internal void Change(Action<GeoSettings> change) { change(Settings); Changed(commit: true); }
        internal void GenerateSketchForTest() => DrawLater("bake");
        internal void Press(string button) => OnButtonPress(button == "faces" ? BtnFacesOutline : button == "cell" ? BtnCellOutline : -1);
        internal void PickFacesForTest(IEnumerable<Face2> faces)
        { Select(faces.Cast<object>(), MarkFaces); Analyse(); }
        // Clears the page's own selection first, then picks the given faces.
        internal void ReplaceFacesForTest(IEnumerable<Face2> faces)
        {
            // With _busy set, clearing the selection does not run OnSelectionboxListChanged.
            _busy = true; try { _doc.ClearSelection2(true); } finally { _busy = false; }   // the clear must not run the user path
            PickFacesForTest(faces);
        }
        internal bool EditRolledBack => _feature != null
            && ((((PartDoc)_doc).FeatureByName(_feature) as Feature)?.IsRolledBack() ?? false);
        internal string Replaces => _replaces;
        internal void PickForTest(string box, object o)
        {
            // 32 is the mark used here for the projection-plane box.
            int mark = box == "sketch" ? MarkSketch : box == "plane" ? 32 : MarkTile;
            var d = (_doc.SelectionManager as SelectionMgr).CreateSelectData(); d.Mark = mark;
            _busy = true;
            try
            {
                if (o is Feature f) f.Select2(true, mark);
                else if (o is Body2 b) b.Select2(true, d);
                else if (o is Entity ent) ent.Select4(true, d);
            }
            finally { _busy = false; }
            OnSelectionboxListChanged(box == "sketch" ? SelSketch : box == "plane" ? SelPlane : SelTile, 1);
        }

        // IPropertyManagerPage2Handler9

        public void OnClose(int Reason)
        {
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            // The faces are read in OnClose because the page's selection still exists there; by
            // AfterClose it is gone.
            if (_ok)   // the persist refs are how the OK path reads the faces back
                _faceRefs = Selected(MarkFaces).OfType<Face2>().Select(f => _doc.Extension.GetPersistReference3(f)).ToList();
        }

        private bool _released;   // teardown ran: once only

        public void AfterClose()
        {
            // Teardown may be triggered more than once; _released makes sure it runs only once.
            if (_released) return;
            try { AfterCloseCore(); }
            finally
            {
                // Any handed-off build OK did not take is dropped.
                PreviewHandoff.Drop(ref _built);   // only OK keeps what it just built
                _released = true;
                PmpBuilder.DisposeHelpers(this);
                PmpBuilder.ReleasePage(this);
            }
        }

        private void AfterCloseCore()
        {
            Current = null;
            _meshTimer?.Dispose(); _meshTimer = null;
            _fullTimer?.Dispose(); _fullTimer = null;
            _overlay?.Dispose(); _overlay = null;
            _meshMapper = null; _meshFrames = null;
            // On OK only the display is hidden and the handed-off build stays for the build below.
            // Cancel or close also drops it.
            if (_ok) HidePreview(); else ClearPreview();
            if (_lines.Bodies > 0) _lines.Clear(_doc, true);
            _fieldTimer?.Dispose();
            _host?.Dispose(); _host = null;   // the task pane goes with the page; a reopen shows a fresh one
            // A drawing request takes priority over a reopen and over OK; nothing is built.
            if (_drawAfterClose != null) { DrawAfterClose(); return; }
            if (_reopenXml != null)   // Mode switched: the same faces, the other tool's kind
            {
                string xml = _reopenXml;
                string feature = _feature;   // the reopen keeps the editing context
                var app = _app;
                _carriedDoc = _doc.GetTitle();
                _carriedSketch = _sketchFeature;
                // A new feature reopens from the carried settings (XML set to null); editing keeps
                // the XML and carries only the faces and edit keys.
                if (feature == null) { _carried = GeoSettings.FromXml(xml); _carriedFaces = _reopenFaces; xml = null; }
                else { _carriedFaces = _reopenFaces; _carriedEditKeys = _editKeys; }
                var t = new System.Windows.Forms.Timer { Interval = 50 };
                t.Tick += (s, e) => { t.Stop(); t.Dispose(); try { Open(app, feature, xml); } catch (Exception ex) { Log.Warn("Geometric Surface", "reopening the page failed", ex); } };
                t.Start();
                return;
            }
            // Cancel still rolls the edited feature back to the end, since opening rolled the
            // model back before it.
            if (!_ok) { if (_replaces != null || _feature != null) EndReplacing(); return; }
            if (_feature != null && FacesChanged()) _replaces = _feature;   // other faces: the feature is replaced
            string resketch = null;
            if (_feature != null)
            {
                var were = FeatureChecks.SketchParents(_doc, _feature);
                resketch = Settings.Lattice == GeoLatticeType.Sketch ? _sketchFeature ?? were.FirstOrDefault() : null;
                // The feature is also replaced when the set of linked sketch parents differs from
                // the one this OK would link.
                if (!were.SetEquals(resketch == null ? new string[0] : new[] { resketch })) _replaces = _feature;
            }
            // A replaced feature is built as new (update null); otherwise the existing feature is
            // updated in place.
            string update = _replaces == null ? _feature : null;   // a replaced feature is made fresh, like any new feature
            try
            {
                var faces = new List<Face2>();
                if (update != null) FeatureReplace.RollToEnd(_doc);   // it may be rolled back from showing its faces
                // _prepared records that Prepare ran, so the catch block aborts only a replacement
                // that was actually started.
                if (_replaces != null) { _next = FeatureReplace.Prepare(_doc, _replaces); _prepared = true; }
                if (update == null)
                {
                    foreach (var reference in _faceRefs ?? new List<object>())
                        if (_doc.Extension.GetObjectByPersistReference3(reference, out _) is Face2 f) faces.Add(f);
                    // An update with no faces re-uses the feature's own inputs; a new or replacing
                    // build with no faces stops here.
                    if (faces.Count == 0) throw new InvalidOperationException("Select the faces to cover.");
                }
                if (Settings.PullOn && Settings.Pulls.Count == 0) throw new InvalidOperationException("Along a pull direction: pick at least one reference plane in the Pull direction group (its normal is the direction).");
                string resketchForLink = _feature != null ? resketch : _sketchFeature;
                var sketch = Settings.Lattice == GeoLatticeType.Sketch && resketchForLink != null
                    ? (_doc as PartDoc)?.FeatureByName(resketchForLink) as Feature : null;
                // The preview build is offered for the whole duration of the build and withdrawn
                // in finally, even if the build fails.
                PreviewHandoff.Offer(_built, _doc, update);
                GeoResult r;
                try
                {
                    r = SwProgress.Run(_app, "Geometric Surface",
                        p => GeoFeature.InsertOrUpdate(_app, _doc, faces, Settings, update, true,
                            p.Report, p.Token, sketch), true);
                }
                finally { PreviewHandoff.Withdraw(); }
                if (_replaces != null)
                {
                    // Commit returns non-null when the new feature was made but its inputs could
                    // not be carried over; this is reported as an error, after _prepared is
                    // cleared so Abort does not run on it.
                    string inputs = FeatureReplace.Commit(_doc, _replaces, r.Feature, _next, out string demoted);
                    _prepared = false;
                    if (inputs != null) throw new InvalidOperationException("The new feature '" + r.Feature + "' was made, but " + inputs + ".");
                    // The result reports the replaced name, since the new feature takes its place
                    // and name.
                    r.Feature = _replaces;   // the replaced feature keeps its place and name
                    EndReplacing();
                    if (demoted != null)
                    {
                        Log.Warn("Geometric Surface", demoted);
                        if (!Quiet) _app.SendMsgToUser2("Geometric Surface: " + demoted, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                        ReplaceNote = demoted;
                    }
                }
                _doc.GraphicsRedraw2();
                LastResult = $"'{r.Feature}': " + r;
                if (r.Pull?.Short > 0 && !Quiet)
                    _app.SendMsgToUser2($"Geometric Surface along the pull direction: {r.Pull.Note}. Lower the height, or set Not demouldable = Lower to fit / Fade out (Pull direction group).",
                        (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }
            catch (Exception e)
            {
                // On failure a prepared replacement is aborted and the model is rolled forward, so
                // the old feature is not left rolled back.
                if (_replaces != null) { if (_prepared) FeatureReplace.Abort(_doc, _replaces); _prepared = false; EndReplacing(); }
                LastResult = "failed: " + e.Message;
                Log.Warn("Geometric Surface", "OK failed", e);
                if (!Quiet) _app.SendMsgToUser2("Geometric Surface: " + e.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        // Id of the last real button press (tests read it)
        internal static int LastButton;

        public void OnSelectionboxListChanged(int Id, int Count)
        {
            Guard(() =>
            {
                // Changes the page makes itself while _busy is set are not treated as user picks.
                if (_busy) return;
                if (Id == SelFaces)
                {
                    // Faces changed: the settings belong to the selection, so analyse it
                    Analyse();
                    return;
                }
                if (Id == SelSketch) { SketchPicked(); return; }
                if (Id == SelTile) { TilePicked(); return; }
                if (Id == SelPlane) { PlanePicked(); return; }
                if (Id == SelPull) { PullPicked(); return; }
            });
        }

        private void PlanePicked()
        {
            var why = ProjectionBox.Picked(_doc, Settings);
            if (why != null) { Show(why, important: true); return; }
            Changed(commit: true);
        }
        private void PullPicked()   // Pull direction group: pick or remove a reference plane; Pulls is the ordered list
        {
            Settings.Pulls = PullPlanes.Picked(_doc);
            Changed(commit: true);
        }
        private void SyncPulls()    // the box follows the settings (reopen, loaded settings)
        {
            if (_builder?.Group("75 Pull direction") == null) return;
            var was = _busy; _busy = true;
            try { PullPlanes.Sync(_doc, Settings.Pulls); }
            finally { _busy = was; }
        }

        /// <summary>
        /// Changed runs only when the builder accepts the value, so values that are rejected or
        /// unchanged neither commit nor analyse.
        /// </summary>
        private void Apply(int id, object value) { if (!_busy && _builder.Apply(id, value)) Changed(commit: true); }

        // Number boxes apply while you type too (new values re-run the mapping and the preview):
        // PmpBuilder.FollowTyping keeps keyboard focus across these refreshes.
        public void OnNumberboxChanged(int Id, double Value) => Guard(() => Apply(Id, Value));

        public void OnCheckboxCheck(int Id, bool Checked) => Guard(() => Apply(Id, Checked));

        public void OnTextboxChanged(int Id, string Text) => Guard(() => Apply(Id, Text));

        public void OnComboboxSelectionChanged(int Id, int Item) => Guard(() => Apply(Id, Item));

        public void OnButtonPress(int Id)
        {
            Guard(() =>
            {
                // Toggle buttons from the builder are handled as checkboxes; only real buttons are
                // recorded in LastButton.
                if (_builder != null && _builder.Pressed(Id, out bool on)) { OnCheckboxCheck(Id, on); return; }
                LastButton = Id;
                if (Id == BtnPreview) { ShowPreview(); return; }
                if (Id == BtnFacesOutline) DrawLater("faces");
                else if (Id == BtnCellOutline) DrawLater("cell");
            });
        }

        public void OnUndo() => Guard(() => Restore(_undo.Undo()));
        public void OnRedo() => Guard(() => Restore(_undo.Redo()));

        // Task-pane canvas: a settings file was opened
        internal void OpenSettings(string xml)
        {
            var loaded = GeoSettings.FromXml(xml);
            if (loaded.Kind != _kind)
            { _panel?.SetStatus("⚠ That file is for Mode = " + EnumText.Of(loaded.Kind) + ": set Mode to it first, then open the file again."); return; }
            // What belongs to the picked faces stays, not what the file says
            loaded.FaceSignature = Settings.FaceSignature;
            loaded.ModelLattice = Settings.ModelLattice;
            loaded.ModelLatticeKey = Settings.ModelLatticeKey;
            loaded.FlatAsPlanes = Settings.FlatAsPlanes;
            loaded.FlatOnConvex = Settings.FlatOnConvex;
            loaded.FlatInFlatMappings = Settings.FlatInFlatMappings;
            loaded.SketchName = Settings.SketchName;
            Settings = loaded;
            // Invalidate forces the controls to rebind to the new settings object.
            _builder.Invalidate();
            Changed(commit: true);
            SyncPulls();
        }

        // Undo / Redo: back to a remembered state (no new undo entry)
        private void Restore(string xml)
        {
            if (xml == null) return;
            Settings = GeoSettings.FromXml(xml);
            _builder.Invalidate();        // the fixed values follow the restored settings
            // Changes are not committed here, so undo and redo do not push entries onto the stack
            // they are walking.
            Changed(commit: false);
            SyncPulls();
        }

        // Every callback comes from native code: a managed exception must not unwind into
        // the native caller.
        private void Guard(Action a)
        {
            try { a(); }
            catch (OperationCanceledException) { Show("Cancelled (Esc).", important: false); }
            catch (Exception e)
            {
                Log.Error("Geometric Surface", "page", e);
                Show("Unexpected error (see the log): " + e.Message, important: true);
            }
        }

        /// <summary>
        /// Always returning true lets SOLIDWORKS' preview request through; the preview itself is
        /// shown by ShowPreview.
        /// </summary>
        public bool OnPreview() { Guard(() => ShowPreview()); return true; }

        // Callbacks we do not use
        public void OnListboxSelectionChanged(int Id, int Item) { }
        public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) => true;

        public void AfterActivation() { }
        public bool OnHelp() { try { SupportLinks.OpenDocs("geometric-surface"); } catch (Exception e) { Log.Warn("Help", $"opening the documentation failed", e); } return true; }
        public bool OnPreviousPage() => false;

        public bool OnNextPage() => false;

        public void OnWhatsNew() { }

        public bool OnTabClicked(int Id) => true;

        public void OnGroupExpand(int Id, bool Expanded) { }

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

        public void OnLostFocus(int Id) => Guard(() => _builder.EndEdit(Id));   // typed-but-unapplied number boxes apply

        public int OnWindowFromHandleControlCreated(int Id, bool Status) => 0;

        public void OnListboxRMBUp(int Id, int PosX, int PosY) { }
    }
}
