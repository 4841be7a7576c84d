/*
 * Runs the Surface Wrap property page, which wraps a source body onto target faces as one feature:
 * either a new feature, or an edit of a named existing one. Open picks the starting settings and
 * inputs, builds and shows the page, then selects the inputs under their marks, analyses the
 * targets and seeds the undo stack. Every page callback goes through Guard. A settings change
 * flows through Changed, which clears a stale preview, refreshes, records undo, re-analyses when
 * Key() moved and schedules the fast overlay or the full build on timers. OnClose captures
 * persistent references at OK; AfterClose tears everything down, then draws an outline, rolls the
 * model forward, or inserts, updates or replaces the feature. _busy keeps programmatic selections
 * and refreshes from counting as user edits, and _released stops work once the page is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using swpublished = SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The Surface Wrap property page:
    ///   1. pick the target faces                  → analysis + drawing view
    ///   2. pick the source body                   → footprint + fit hints
    ///   3. adjust in the Task Pane canvas         → dragging updates the page
    ///   4. Preview, then OK → one editable EditBody feature
    /// Non-modal: the source body stays selectable while the page is up.
    /// </summary>
    [ComVisible(true)]
    public class WrapPage : swpublished.IPropertyManagerPage2Handler9
    {
        // Control ids; selection marks: 1 = targets, 2 = source.
        private const int GSel = 1, SelTargets = 2, LblTargets = 3, SelSource = 4, BtnPreview = 5, BtnOutline = 6, BtnFit = 7, LblTargetCaption = 8, LblSource = 9, BtnNewFaces = 10, SelPlane = 11;
        /// <summary>
        /// Marks tie the two selection boxes to the selection manager. Create sets them on the
        /// boxes, Selected&lt;T&gt; filters by them, and ReadFeatureInputs uses MarkSource to tell
        /// the stored source apart from the target faces.
        /// </summary>
        private const int MarkTargets = 1, MarkSource = 2;

        /// <summary>
        /// Held for the page's lifetime; DrawOutlineAfterClose copies it and _doc into locals
        /// because its timer fires after the page is released.
        /// </summary>
        private readonly SldWorks _app;
        private readonly ModelDoc2 _doc;
        /// <summary>
        /// The name of the feature being edited, or null when creating one; it decides the page
        /// title, the roll-back in OpenCore, whether settings carry over after drawing the outline,
        /// and the update/replace choice at OK.
        /// </summary>
        private readonly string _feature;

        /// <summary>
        /// Restore swaps in a new object on undo/redo, so controls read it through () =&gt;
        /// Settings delegates rather than holding the instance.
        /// </summary>
        internal WrapSettings Settings;
        internal PropertyManagerPage2 Page;

        /// <summary>Holds the page's controls (COM references) until the page is released.</summary>
        private readonly List<object> _held = new List<object>();
        /// <summary>
        /// The page that is open; ScheduleMesh and ShowMesh do nothing unless it is this instance.
        /// It is set just before Show2 and cleared when Show2 fails or in AfterCloseCore.
        /// </summary>
        internal static WrapPage Current { get; private set; }
        /// <summary>The last message shown on the page.</summary>
        internal string Message { get; private set; }
        /// <summary>The outcome of the last OK or outline drawing.</summary>
        internal static string LastResult { get; private set; }
        /// <summary>
        /// Formats page messages; Show and ShowResult pass it a null page once released, and keep
        /// what it returns in Message.
        /// </summary>
        private readonly PageMessage _message = new PageMessage();
        /// <summary>
        /// Builds the settings controls and maps their ids back to WrapSettings fields (Apply,
        /// Pressed, Refresh).
        /// </summary>
        private PmpBuilder _builder;
        private WrapPanel _panel;
        /// <summary>
        /// Null when there is no Task Pane canvas, either with NoPanel or when the host could not
        /// be created; HasPanel reports it.
        /// </summary>
        private TaskPaneHost _host;
        /// <summary>
        /// Debounces canvas drags into page refreshes (see ShowPanel).
        /// </summary>
        private Timer _fieldTimer;
        /// <summary>
        /// Holds settings as XML snapshots: reset at open, pushed by Commit, replayed by Restore.
        /// </summary>
        private readonly UndoStack _undo = new UndoStack();
        /// <summary>
        /// _busy is set while the code itself selects or refreshes controls, so the resulting
        /// SOLIDWORKS callbacks are ignored; _ok is set by OnClose when the page closes with OK.
        /// </summary>
        private bool _busy, _ok;
        /// <summary>
        /// Set in AfterClose's finally; RefreshAll, ScheduleMesh, ShowMesh, ShowFullByItself,
        /// DrawCut and the message helpers check it.
        /// </summary>
        private bool _released;
        /// <summary>
        /// The Key() of the last successful analysis; Changed re-analyses and ShowMesh refuses to
        /// paint while the current Key() differs.
        /// </summary>
        private object _analysedKey;
        /// <summary>
        /// _targetRefs and _sourceRef are persistent references taken in OnClose and resolved again
        /// in AfterCloseCore; _featureSource is the source's reference read from the edited
        /// feature.
        /// </summary>
        private List<object> _targetRefs;
        private object _sourceRef, _featureSource;
        /// <summary>When editing: the original targets/source, so OK can stay a pure feature edit
        /// (replace in place) while selections are unchanged.</summary>
        private List<string> _editKeys;
        /// <summary>
        /// The source key of the edited feature, or "" when it had none; compared with the key of
        /// the source picked at OK.
        /// </summary>
        private string _editSourceKey;
        /// <summary>The last note from replacing an edited feature.</summary>
        internal static string ReplaceNote;
        /// <summary>
        /// The id of the last button press not taken over by the settings builder.
        /// </summary>
        internal static int LastButton;
        /// <summary>
        /// Persistent references of the edited feature's target faces, filled by ReadFeatureInputs;
        /// empty when creating or when the feature was not live.
        /// </summary>
        private List<object> _featureTargets = new List<object>();
        /// <summary>
        /// When set, ShowPanel returns at once: no canvas, no field timer, no Task Pane host.
        /// </summary>
        internal static bool NoPanel;

        /// <summary>The preview bodies on screen.</summary>
        private readonly List<Body2> _preview = new List<Body2>();
        /// <summary>The full preview build, kept so OK can take it over.</summary>
        private PreviewHandoff.Kept _built;

        /// <summary>The fast preview overlay.</summary>
        private OverlayMesh _overlay;
        /// <summary>
        /// The analysed mapper, kept for the fast overlay; Analyse replaces it and drops _meshField
        /// with it.
        /// </summary>
        private SurfaceMapper _meshMapper;
        /// <summary>
        /// The frame field built from _meshMapper; rebuilt when null or when the frame grid step in
        /// _meshFieldStep no longer matches the settings.
        /// </summary>
        private FrameField _meshField;
        private double _meshFieldStep;
        /// <summary>
        /// The read source mesh is cached under the body's name and read again only when the picked
        /// body's name changes.
        /// </summary>
        private WrapMesh.Source _meshSource;
        private string _meshSourceName;
        /// <summary>
        /// Created together on the first ScheduleMesh and disposed in AfterCloseCore; the tick
        /// handlers use ?. because both are nulled there.
        /// </summary>
        private System.Windows.Forms.Timer _meshTimer, _fullTimer;
        /// <summary>The last fast mesh result.</summary>
        internal WrapMesh.Result LastMesh { get; private set; }
        internal OverlayMesh Overlay => _overlay;

        /// <summary>Picks the mapping mode for the target faces.</summary>
        private ClosedFaces.Follower _mapping;
        /// <summary>Settings carried over to the next open (after drawing the outline).</summary>
        private static WrapSettings _carried;

        /// <summary>
        /// Only OpenCore constructs the page; the controls, mapping follower and edit baselines are
        /// filled in after construction.
        /// </summary>
        private WrapPage(SldWorks app, ModelDoc2 doc, string feature, WrapSettings settings)
        {
            _app = app;
            _doc = doc;
            _feature = feature;
            Settings = settings;
            ProjectionPlane.Refresh(doc, settings);
        }

        /// <summary>Open the page on the active part. When <paramref name="feature"/> is set, edit
        /// that (persisted) feature: its targets / source / settings are loaded. When
        /// <paramref name="settingsXml"/> is set: start from those settings.</summary>
        public static void Open(SldWorks app, string feature = null, string settingsXml = null)
        {
            // The finally runs on every outcome, including an exception: when editing and no page
            // ended up as Current (not a part, a failed Show2 or a throw), FeatureReplace is told
            // the open failed. An exception still propagates to the caller.
            try { OpenCore(app, feature, settingsXml); }
            finally { if (feature != null && Current == null) FeatureReplace.OpenFailed(app, "Surface Wrap"); }
        }

        private static void OpenCore(SldWorks app, string feature, string settingsXml)
        {
            // Only one page is tracked at a time; an orphan is detached from Current before being
            // abandoned, so its handlers bail on Current != this.
            if (Current != null)
            {
                // A previous page should always have been released by now; if one is still
                // marked open, abandon it.
                Log.Warn("Surface Wrap", "an earlier page was still marked open; opening a new one");
                var orphan = Current;
                Current = null;
                PmpBuilder.Abandon(orphan, "Surface Wrap");
            }
            // ActiveDoc is null without a document, so the cast gives null and the PartDoc test
            // rejects both that case and a non-part document.
            var doc = app.ActiveDoc as ModelDoc2;
            if (!(doc is PartDoc))
            {
                app.SendMsgToUser2("Surface Wrap works in a part: open one and select the target faces.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            // Settings come first from explicit XML, then from settings carried over by an outline
            // drawing, then from defaults.
            WrapSettings settings;
            if (settingsXml != null) settings = WrapSettings.FromXml(settingsXml);
            else if (_carried != null) settings = _carried;
            else settings = new WrapSettings();
            // True only for fresh defaults on a new feature; the mapping follower receives it.
            bool factory = settingsXml == null && _carried == null && feature == null;
            // The carried settings apply to one open only.
            _carried = null;
            var preselected = new List<Face2>();
            Body2 preselectedSource = null;
            // Preselection is read only when creating. Mark -1 reads every selected item
            // regardless of mark; faces become targets, and if several bodies are selected the
            // last one becomes the source.
            if (feature == null)
            {
                var sel = (SelectionMgr)doc.SelectionManager;
                for (int i = 1; i <= sel.GetSelectedObjectCount2(-1); i++)
                {
                    var o = sel.GetSelectedObject6(i, -1);
                    if (o is Face2 f) preselected.Add(f);
                    else if (o is Body2 b) preselectedSource = b;
                }
            }
            // Mode is given to the follower here; Analyse later lets it change Settings.Mode by
            // reference.
            var page = new WrapPage(app, doc, feature, settings);
            page._mapping = new ClosedFaces.Follower(factory, settings.Mode, false);
            Body2 featureSource = null;
            if (feature != null)
            {
                // Read the existing inputs from the feature, not the editing selection set.
                var fd = ((PartDoc)doc).FeatureByName(feature) as Feature;
                // Liveness is taken before rolling back, so inputs are read only from a feature
                // that existed and was not already rolled back; otherwise _featureTargets stays
                // empty and no targets are preselected.
                bool live = fd != null && !fd.IsRolledBack();
                // A failed roll-back is only logged and the page still opens.
                if (!FeatureReplace.RollBefore(doc, feature))
                    Log.Warn("Surface Wrap", "could not roll back to before '" + feature + "'");
                if (live) page.ReadFeatureInputs();
                // Each stored reference is resolved back to an object; anything that does not come
                // back as a face is skipped, and the state out-value is not checked.
                foreach (var r in page._featureTargets)
                {
                    var obj = doc.Extension.GetObjectByPersistReference3(r, out int state);
                    if (obj is Face2 fface) preselected.Add(fface);
                }
                // A stored source reference that no longer resolves to a body leaves featureSource
                // null.
                featureSource = page._featureSource == null
                    ? null
                    : doc.Extension.GetObjectByPersistReference3(page._featureSource, out _) as Body2;
                // Baseline for the unchanged-selections comparison at OK (stay-in-place edit).
                page._editKeys = preselected
                    .Select(f => FeatureReplace.KeyOf(doc.Extension.GetPersistReference3(f)))
                    .ToList();
                // _editKeys, built just above, holds one key per resolved target face in order;
                // with these two keys, AfterCloseCore decides between an in-place update and a
                // replacement.
                page._editSourceKey = featureSource == null
                    ? ""
                    : FeatureReplace.KeyOf(doc.Extension.GetPersistReference3(featureSource));
            }
            // Create builds the controls and RefreshAll fills them with the settings. The model
            // selection is then cleared, so the inputs can be reselected under their marks after
            // Show2, once the boxes exist.
            page.Create();
            page.RefreshAll();
            doc.ClearSelection2(true);

            // Current is set before Show2, so callbacks raised while SOLIDWORKS shows the page
            // find this page registered.
            Current = page;
            int err = ((IPropertyManagerPage2)page.Page).Show2(0);
            // A non-zero Show2 result means no page on screen: the page is unregistered and
            // abandoned, and the user is told the code.
            if (err != 0)
            {
                Current = null;
                PmpBuilder.Abandon(page, "Surface Wrap");
                Log.Warn("Surface Wrap",
                    $"SOLIDWORKS did not show the page (Show2 returned {err})");
                app.SendMsgToUser2($"Surface Wrap: SOLIDWORKS did not show the page (code {err}).",
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }

            // Select sets _busy, so the selection-box callbacks raised here are ignored. For that
            // reason SourcePicked is called by hand for a preselected source. An edited feature's
            // source is reselected without it, so the loaded footprint and placement are kept.
            page.ShowPanel();
            if (preselected.Count > 0)
                page.Select(preselected.Cast<object>(), MarkTargets);
            if (preselectedSource != null)
            {
                page.Select(new object[] { preselectedSource }, MarkSource);
                page.SourcePicked();
            }
            else if (featureSource != null)
            {
                page.Select(new object[] { featureSource }, MarkSource);
            }
            // One analysis covers all the selected targets. The undo stack is then seeded with the
            // opening settings, so undo stops there.
            page.Analyse();
            page._undo.Reset(page.Settings.ToXml());
            page.RefreshAll();
        }

        private void Select(IEnumerable<object> items, int mark)
        {
            // Each item is appended (true) under the given mark. Entities and bodies have separate
            // select calls, and other objects are skipped.
            var selMgr = (SelectionMgr)_doc.SelectionManager;
            var sd = (SelectData)selMgr.CreateSelectData();
            sd.Mark = mark;
            // Suppresses OnSelectionboxListChanged for these selections; the finally clears it
            // even when a select call throws.
            _busy = true;
            try
            {
                foreach (object o in items)
                {
                    if (o is Entity e) e.Select4(true, sd);
                    else if (o is Body2 b) b.Select2(true, sd);
                }
            }
            finally { _busy = false; }
        }

        /// <summary>Faces or bodies currently in a selection box (faces also count as their body).</summary>
        private List<T> Selected<T>(int mark) where T : class
        {
            // The count and index are both filtered by mark, and indices are 1-based.
            var selMgr = (SelectionMgr)_doc.SelectionManager;
            var list = new List<T>();
            // Asking for Body2 also accepts a face and yields its body, so a face in the source
            // box counts as that body; two faces of one body add it twice, and callers use only
            // Count or FirstOrDefault.
            for (int i = 1; i <= selMgr.GetSelectedObjectCount2(mark); i++)
            {
                var o = selMgr.GetSelectedObject6(i, mark);
                if (o is T t) list.Add(t);
                else if (typeof(T) == typeof(Body2) && o is Face2 f && f.GetBody() is T b)
                    list.Add(b);
            }
            return list;
        }

        /// <summary>Run work on the target faces and the source body in the selection boxes.</summary>
        private T WithInputs<T>(Func<List<Face2>, Body2, T> work)
        {
            // Targets are every face under MarkTargets; the source is the first body under
            // MarkSource, or null.
            var faces = Selected<Face2>(MarkTargets);
            var body = Selected<Body2>(MarkSource).FirstOrDefault();
            return work(faces, body);
        }

        /// <summary>Read the target faces and source body out of the edited feature (its selections
        /// were recorded as faces, so this restores them — surface or solid body).</summary>
        private void ReadFeatureInputs()
        {
            // Throws when the feature is gone; from OpenCore this surfaces through Open after
            // OpenFailed runs.
            var feat = ((PartDoc)_doc).FeatureByName(_feature) as Feature
                ?? throw new InvalidOperationException($"'{_feature}' no longer exists.");
            var data = (MacroFeatureData)feat.GetDefinition();
            // Selection access must be opened before GetSelections3 and is always released in the
            // finally below.
            if (!data.AccessSelections(_doc, null)) throw new InvalidOperationException($"Cannot read the inputs of '{_feature}'.");
            try
            {
                // Only the entities and their marks are used; the other outputs are discarded.
                data.GetSelections3(out object entsObj, out _, out object marksObj, out _, out _);
                var ents = entsObj as object[] ?? new object[0];
                // Without marks, every face counts as a target, because 0 never equals MarkSource;
                // a marks array shorter than the entities does the same for the extra faces.
                var marks = marksObj as int[] ?? new int[ents.Length];
                var faceObjects = new List<Face2>();
                for (int i = 0; i < ents.Length; i++)
                {
                    // Faces marked as the source are not targets. A stored body becomes the source
                    // reference, and if several bodies are stored the last one wins.
                    if (ents[i] is Face2 f && (i >= marks.Length || marks[i] != MarkSource))
                        faceObjects.Add(f);
                    else if (ents[i] is Body2 b)
                        _featureSource = _doc.Extension.GetPersistReference3(b);
                }
                // The feature stored faces of whatever geometry the target was: bring them back
                // as the faces the analysis expects.
                var resolved = FeatureChecks.Resolve(faceObjects, Settings.FaceSignature,
                    data.EditBody, _doc);
                // Only the resolved faces are kept, as persistent references that OpenCore turns
                // back into faces after the roll-back.
                foreach (var f in resolved)
                    _featureTargets.Add(_doc.Extension.GetPersistReference3(f));
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        private void Create()
        {
            int err = 0;
            // The page gets OK, Cancel, Preview, Undo and Redo; this instance receives every
            // callback, which is why each handler is routed through Guard.
            Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(
                _feature != null ? "Surface Wrap (" + _feature + ")" : "Surface Wrap",
                (int)(swPropertyManagerPageOptions_e.swPropertyManagerPageOptions_OkayButton
                    | swPropertyManagerPageOptions_e.swPropertyManagerPageOptions_CancelButton
                    | swPropertyManagerPageOptions_e.swPropertyManagerPageOptions_PreviewButton
                    | swPropertyManagerPageOptions_e.swPropertyManagerPageOptions_UndoButton
                    | swPropertyManagerPageOptions_e.swPropertyManagerPageOptions_RedoButton),
                this, ref err);
            // A null page raises an error; OpenCore's caller sees it through Open.
            if (Page == null) throw new InvalidOperationException($"SOLIDWORKS did not create the Surface Wrap page (error {err}).");

            PmpBuilder.TitleIcon(Page, 4);
            const int options = (int)swAddControlOptions_e.swControlOptions_Visible
                              | (int)swAddControlOptions_e.swControlOptions_Enabled;
            short left = (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge,
                  box = (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
                  button = (short)swPropertyManagerPageControlType_e.swControlType_Button;

            // Typing in a number box is followed live: each keystroke arrives through
            // OnNumberboxChanged like any other change.
            _builder = new PmpBuilder(Page, 100);
            _builder.FollowTyping(_doc, OnNumberboxChanged);

            var g1 = (PropertyManagerPageGroup)Page.AddGroupBox(GSel, "Target and source",
                (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Visible |
                (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded);
            // Every control is added to _held so its COM reference lives as long as the page.
            _held.Add(g1);
            var targetsLabel = g1.AddControl2(LblTargetCaption, (short)swPropertyManagerPageControlType_e.swControlType_Label,
                "Target faces", left, options, "");
            _builder.Place(g1, targetsLabel, PmpBuilder.RowLabel);
            _held.Add(targetsLabel);
            var targets = (PropertyManagerPageSelectionbox)g1.AddControl2(SelTargets,
                box, "Target faces",
                left, options,
                "The faces to wrap onto: one face (UV), several connected faces (Flatten), or faces around an axis (Cylindrical). Editing: other faces (or another source) picked here replace the feature in its place at OK");
            PmpBuilder.BoxPicture(targets, swControlBitmapLabelType_e.swBitmapLabel_SelectFace);
            // Many faces are allowed, the box's mark makes its picks MarkTargets, and the filter
            // admits faces only.
            targets.SingleEntityOnly = false;
            targets.Mark = MarkTargets;
            targets.Height = 50;
            targets.SetSelectionFilters(new[] { (int)swSelectType_e.swSelFACES });
            _builder.Place(g1, targets, 54);
            _held.Add(targets);
            var sourceLabel = g1.AddControl2(LblSource, (short)swPropertyManagerPageControlType_e.swControlType_Label,
                "Source body", left, options, "");
            _builder.Place(g1, sourceLabel, PmpBuilder.RowLabel);
            _held.Add(sourceLabel);
            var source = (PropertyManagerPageSelectionbox)g1.AddControl2(SelSource,
                box, "Source body",
                left, options,
                "The surface or solid body to wrap, modelled on the Front plane (height = Z) or on an Unwrap flat");
            // Exactly one body is allowed, solid or surface, under MarkSource.
            source.SingleEntityOnly = true;
            source.Mark = MarkSource;
            source.Height = 20;
            source.SetSelectionFilters(new[] {
                (int)swSelectType_e.swSelSOLIDBODIES,
                (int)swSelectType_e.swSelSURFACEBODIES});
            _builder.Place(g1, source, 24);
            _held.Add(source);
            // These field controls read WrapSettings through the delegate, so a Settings object
            // replaced by undo or redo is still the one shown.
            _builder.AddFieldsTo(g1, typeof(WrapSettings), () => Settings, new[] { "Preview" });
            var preview = g1.AddControl2(BtnPreview,
                button,
                "Full preview now", left, options,
                "Builds the wrapped result once, as the feature will (its faces as surfaces, cut at the target's edge, sewn): what the fast mesh cannot show. OK then takes this build. Any change removes it again");
            _builder.Place(g1, preview, PmpBuilder.RowButton);
            _held.Add(preview);
            // AddGroups creates the titled groups looked up next; the two buttons need them, so a
            // missing group stops creation.
            _builder.AddGroups(typeof(WrapSettings), () => Settings, EditorScope.All);

            var g3 = _builder.Group("3 Placement");
            var g2 = _builder.Group("1 Mapping");
            if (g3 == null || g2 == null) throw new InvalidOperationException("The Placement / Mapping groups were not built.");
            var fit = g3.AddControl2(BtnFit, button,
                "Fit source", left, options,
                "Scale and centre the source so it fits the target outline");
            _builder.Place(g3, fit, PmpBuilder.RowButton);
            var outline = g2.AddControl2(BtnOutline, button,
                "Draw faces outline", left, options,
                "Draws the target faces' outline (laid flat as in the canvas) as a sketch on the Front plane: model the source inside it (X / Y = the faces' X / Y, Z = the height). Or model it on an Unwrap flat.");
            _builder.Place(g2, outline, PmpBuilder.RowButton);
            _held.Add(fit);
            _held.Add(outline);
            // The plane box reports its picks through OnSelectionboxListChanged with SelPlane,
            // which calls PlanePicked.
            ProjectionBox.Add(_builder, g2, SelPlane, () => Settings, _held);
        }

        private void ShowPanel()
        {
            if (NoPanel) return;   // tests drive the page without a window on screen
            // The canvas gets the same Settings object; RefreshAll hands it the current one again
            // after undo or redo.
            _panel = new WrapPanel(Settings);
            // Canvas drags raise Edited many times; this one-shot 150 ms timer refreshes the page
            // at most once per interval during a drag.
            _fieldTimer = new Timer { Interval = 150 };
            _fieldTimer.Tick += (_, __) => Guard(() =>
            {
                _fieldTimer.Stop();
                RefreshAll();
            });
            // During a drag the full preview is dropped and nothing is recorded for undo.
            // ScheduleMesh(false) lets a running fast-mesh timer keep its time, so the overlay
            // updates about every 250 ms while dragging, and in Full mode no build is queued.
            _panel.Canvas.Edited += () =>
            {
                ClearPreview();
                if (!_fieldTimer.Enabled) _fieldTimer.Start();
                ScheduleMesh(false);
            };
            // At the end of a drag the pending refresh is done now, the values are pushed once
            // onto the undo stack, and the mesh timer restarts.
            _panel.Canvas.EditCommitted += () => Guard(() =>
            {
                _fieldTimer.Stop();
                RefreshAll();   // the boxes show the committed values
                Commit();
                ScheduleMesh(true);
            });
            _panel.FitSource += () => Guard(FitSource);
            // Without the Task Pane host the page still works, but _host stays null so HasPanel
            // reports false.
            try { _host = new TaskPaneHost(_app, _panel, "Surface Wrap — 2D", AddIn.IconFiles(4)); }
            catch (Exception ex) { Log.Warn("Surface Wrap", "the Task Pane canvas could not be shown", ex); }
        }

        private void RefreshAll()
        {
            // Updating controls raises change callbacks; _busy makes Apply ignore them. The
            // previous value is restored, so a nested call inside another busy section keeps it
            // set.
            if (_released) return;
            bool was = _busy;
            _busy = true;
            try
            {
                _builder.Refresh();
                if (_panel != null) { _panel.Canvas.Settings = Settings; _panel.Canvas.Invalidate(); }
            }
            finally { _busy = was; }
        }

        /// <summary>The page changed: clear a stale preview, refresh, recommit the feature.</summary>
        private void Changed(bool commit = true)
        {
            // The order matters: drop the preview built for the old values, show the new values,
            // record them, re-analyse only when Key() differs (placement-only edits keep the
            // analysis), then reschedule the overlay.
            ClearPreview();
            RefreshAll();
            if (commit) Commit();
            // A change back to what was analysed (undo, reopened settings) keeps its cut line.
            if (!Equals(Key(), _analysedKey)) Analyse();
            ScheduleMesh(true);
        }

        private void ScheduleMesh(bool restart = true)
        {
            // Timers are created once, lazily, and only while this page is current and not
            // released.
            if (_released || Current != this) return;
            if (_meshTimer == null)
            {
                _meshTimer = new System.Windows.Forms.Timer { Interval = 250 };
                _meshTimer.Tick += (_, __) => Guard(() => { _meshTimer?.Stop(); ShowMesh(); });
                _fullTimer = new System.Windows.Forms.Timer { Interval = 1000 };   // Full mode waits out scrubbing
                _fullTimer.Tick += (_, __) => Guard(() => { _fullTimer?.Stop(); ShowFullByItself(); });
            }
            switch (Settings.Preview)
            {
                // Fast mode: restart=true stops and restarts the 250 ms timer, so a stream of
                // changes keeps pushing the rebuild back; restart=false leaves a running timer
                // alone.
                case PreviewMode.Fast:
                    _fullTimer.Stop();
                    if (restart) _meshTimer.Stop();
                    if (!_meshTimer.Enabled) _meshTimer.Start();
                    break;
                // Full mode never shows the overlay. Only a restart re-arms the one-second timer,
                // so ShowFullByItself runs one second after the last such change.
                case PreviewMode.Full:
                    _meshTimer.Stop();
                    _overlay?.Clear();
                    if (!restart) break;   // a setting elsewhere on the page: no rebuild behind it
                    _fullTimer.Stop();
                    _fullTimer.Start();
                    break;
                // Other preview modes stop both timers and clear the overlay.
                default:
                    _meshTimer.Stop();
                    _fullTimer.Stop();
                    _overlay?.Clear();
                    break;
            }
        }

        /// <summary>Full mode by itself: when scrubbing has paused and there are targets and a
        /// source, build the real thing without asking for the button.</summary>
        private void ShowFullByItself()
        {
            // Nothing is built when Full mode is no longer chosen, or while a full preview is
            // already on screen, since every change clears that first.
            if (_released || Current != this || Settings.Preview != PreviewMode.Full || _preview.Count > 0) return;
            if (Selected<Face2>(MarkTargets).Count == 0 || Selected<Body2>(MarkSource).Count == 0) return;
            ShowPreview();
        }

        private const int PreviewColor = 0x33D9FF;   // BGR: warm yellow

        /// <summary>Paint the fast result onto the model as an overlay (Fast mode only).</summary>
        internal void ShowMesh()
        {
            // The overlay is cleared instead of painted when it cannot be trusted: not Fast mode,
            // overlay unusable, a full preview showing, no analysis, missing inputs, or an
            // analysis made for another Key().
            if (_released || Current != this) return;
            var targets = Selected<Face2>(MarkTargets);
            var source = Selected<Body2>(MarkSource).FirstOrDefault();
            if (Settings.Preview != PreviewMode.Fast || OverlayMesh.Unusable || _preview.Count > 0
                || _meshMapper == null || source == null || targets.Count == 0
                || !Equals(Key(), _analysedKey))
            {
                _overlay?.Clear();
                return;
            }
            try
            {
                if (_overlay == null) _overlay = new OverlayMesh(_doc);
                // The clone takes the unwrap flat's settings for this build only; the page's
                // Settings keep their own values.
                var settings = Settings.Clone();
                // The unwrapped source: same resolution as the real build.
                if (settings.SourceUnwrap.Length > 0)
                {
                    var uw = UnwrapFeature.SettingsOf(_doc, settings.SourceUnwrap);
                    if (uw != null) UnwrapFeature.ApplyTo(uw, settings);
                }
                // The cached read is keyed on the body's name alone.
                if (_meshSource == null || _meshSourceName != source.Name)
                {
                    _meshSource = WrapMesh.Source.Read(source);
                    _meshSourceName = source.Name;
                }
                // The frame field depends on the mapper and the grid step; Analyse nulls it, so a
                // new mapper always gets a new field.
                if (_meshField == null || _meshFieldStep != settings.FrameGrid)
                {
                    // The lambdas below capture this local, so a later Analyse that replaces
                    // _meshMapper does not change a field already built.
                    var mapper = _meshMapper;   // captured so the closures ignore later reassignment
                    var f0 = mapper.Outline;
                    var frames = new GeoBuilder.FrameCache(mapper, f0);
                    // The mapper's own point where defined; the frame's origin and normal elsewhere.
                    _meshField = new FrameField(m =>
                    {
                        // A position comes from the mapper where it maps the point; elsewhere from
                        // the cached frame's origin, and null when neither exists. The field is
                        // built on the FrameGrid step, anchored at the outline's minimum and
                        // centred between its minimum and maximum.
                        var p = mapper.Map(m);
                        if (p.HasValue) return p;
                        SurfaceFrame? fr = frames.Get(m);
                        return fr.HasValue ? fr.Value.Origin : (Vec3?)null;
                    },
                        m => { SurfaceFrame? fr = frames.Get(m); return fr.HasValue ? fr.Value.Normal : (Vec3?)null; },
                        settings.FrameGrid, f0.Min, (f0.Min + f0.Max) * 0.5);
                    _meshFieldStep = settings.FrameGrid;
                }
                // The result is kept in LastMesh before it is painted.
                var result = LastMesh = WrapMesh.Build(_meshField, _meshMapper.Outline, settings, _meshSource, 300000);
                // Back faces are drawn only for solid output with the height flipped from a solid
                // source; they are the target faces' tessellation, converted to doubles.
                var backs = settings.Output == WrapOutput.Solid && settings.FlipHeight
                            && source.GetType() == (int)swBodyType_e.swSolidBody
                    ? PreviewMesh.FromTriangles(targets.Select(TessTriangles))
                    : null;
                _overlay.Show(result.Mesh, PreviewColor, backs);
                // Copies read "1 copy" for one and "3 copies" for three. Lines that are null drop
                // out, and a mapping note makes the message important.
                ShowResult(PageMessage.Headline("Fast preview",
                        result.Seconds, $"{result.Copies} cop{(result.Copies == 1 ? "y" : "ies")}"),
                    new[]
                    {
                        result.Note != null ? "⚠ " + result.Note : null,
                        $"{_meshSource.Triangles:N0} source triangles × {result.Copies}, {result.Mesh.TriangleCount:N0} on the target (steps {result.StepMm:0.##} mm)",
                        result.Missed > 0 ? $"{result.Missed} triangle(s) could not be placed" : null,
                        "Full preview now: the real wrapped faces (cut at the edge, sewn)"
                    }.Where(l => l != null), result.Note != null);
            }
            catch (Exception ex)
            {
                // A failed overlay is logged and cleared, and no message is shown, since the full
                // preview and OK do not depend on it.
                Log.Warn("Surface Wrap", "the fast preview failed", ex);
                _overlay?.Clear();
            }
        }

        /// <summary>A face's tessellation triangles as doubles (they may come back as floats).</summary>
        private static double[] TessTriangles(Face2 face)
        {
            // The tessellation comes back as an untyped array: doubles are returned as they are,
            // floats are widened element by element, and anything else gives null.
            object data = face.GetTessTriangles(true);
            if (data is double[] d) return d;
            if (data is float[] f) return f.Select(x => (double)x).ToArray();
            return null;
        }

        private void Commit()
        {
            // Each commit stores a full XML snapshot, so undo and redo restore every setting at
            // once.
            _undo.Push(Settings.ToXml());
        }

        /// <summary>Everything that makes the analysed mapping differ; the orientation is part of it.</summary>
        private object Key() => (Settings.Mode, Settings.Orientation, Settings.EvenAround, Settings.KeepShapes,
            Settings.CutTurnDeg, ProjectionPlane.Key(Settings));

        /// <summary>Recompute the target analysis (drawing view) whenever the targets change.</summary>
        private void Analyse()
        {
            // Failures are caught here and shown on the page, so Analyse can run directly from
            // OpenCore and the test hooks.
            try
            {
                var info = WithInputs((faces, _) =>
                {
                    if (faces.Count == 0) return null;
                    // The follower may switch the mode for these faces; it writes the new mode
                    // through ref prev, the page shows it, and the analysis then runs on a clone
                    // with that mode.
                    var prev = Settings.Mode;
                    if (_mapping != null && _mapping.Apply(_app, faces, ref prev))
                    {
                        Settings.Mode = prev;
                        Log.Info("Surface Wrap", _mapping.Note ?? $"mapping back to {prev}");
                        RefreshAll();
                    }
                    return WrapFeature.Analyse(_app, _doc, faces, Settings.Clone());
                });
                // The key is taken after the follower may have changed the mode, so it describes
                // the settings actually analysed; it is also taken when there are no faces, so
                // that empty state is not redone on every change.
                _analysedKey = Key();
                _meshMapper = info?.Mapper;
                _meshField = null;
                // The cut line follows each new mapper and is cleared when there is none;
                // ApproximateEdge is set only after the cut line is computed.
                DrawCut(CutOf(_meshMapper));
                if (_meshMapper != null) _meshMapper.ApproximateEdge = true;
                ScheduleMesh(true);
                if (info == null)
                {
                    Show(Hint());
                    // With no targets, the canvas gets no outline and a placeholder 100 × 100 mm
                    // box from (-50,-50) to (50,50).
                    _panel?.Canvas.SetFace(null, new Vec2(-50, -50), new Vec2(50, 50), "");
                    return;
                }
                // The status shows the outline's extent: for Min (-30,-20) and Max (30,20) it
                // reads "~60 × 40 mm".
                var size = info.Max - info.Min;
                _panel?.Canvas.SetFace(info.Outline, info.Min, info.Max, info.Mode.ToString());
                _panel?.SetStatus($"{info.Label ?? $"{info.Faces} face(s)"}, ~{size.X:0} × {size.Y:0} mm, {info.Mode}. {info.Info}");
                Show(Hint());
            }
            catch (Exception ex)
            {
                // When this is reached before the key is stored, _analysedKey keeps its old value,
                // so a later change that gives another key runs the analysis again.
                Log.Warn("Surface Wrap", "analysis failed", ex);
                DrawCut(new List<Vec3[]>());   // a stale cut line would point at faces that aren't there
                Show("The target faces could not be analysed: " + ex.Message, important: true);
            }
        }

        /// <summary>The cut lines of the mapped faces on the model; none when they cannot be found.</summary>
        private static List<Vec3[]> CutOf(SurfaceMapper mapper)
        {
            // Finding the cut line is optional: a failure is logged and gives an empty list, which
            // clears any old line.
            try { return SeamLines.OnModel(mapper); }
            catch (Exception ex) { Log.Warn("Surface Wrap", "the cut line could not be found", ex); return new List<Vec3[]>(); }
        }
        private readonly LinePreview _cut = new LinePreview();
        internal int CutLines => _cut.Bodies;

        /// <summary>Draw the cut line on the model, or clear it with an empty list.</summary>
        private void DrawCut(List<Vec3[]> cut)
        {
            // The old line is always cleared before anything new is drawn; the second argument
            // says whether nothing follows. An empty list only clears, and after release nothing
            // is drawn.
            if (_cut.Bodies > 0) _cut.Clear(_doc, cut.Count == 0);
            if (cut.Count == 0 || _released) return;
            try { _cut.Draw(_app, _doc, cut.Select(r => ((IList<Vec3>)r, false)), 0x00FFFF, true); }
            catch (Exception ex) { Log.Warn("Surface Wrap", "the cut line could not be drawn", ex); }
        }

        private string Hint()
        {
            // The hint follows the inputs in order: targets first, then the source, then
            // placement.
            bool hasTargets = Selected<Face2>(MarkTargets).Count > 0;
            bool hasSource = Selected<Body2>(MarkSource).Count > 0;
            if (!hasTargets) return "1. Select the target faces.  2. 'Draw target outline' (Mapping) and model the source inside it, or model it on an Unwrap flat.  3. Pick the source body.";
            if (!hasSource) return "Pick the source body (modelled on the Front plane inside the target outline, or on an Unwrap flat).";
            return (Settings.SourceUnwrap.Length > 0
                    ? $"Source on '{Settings.SourceUnwrap}' (its origin, mode and orientation). " : "")
                + "Place it in the canvas (Task Pane), then OK.";
        }

        /// <summary>Auto-fill the source footprint and take over the settings of the flat it sits on.</summary>
        private void SourcePicked()
        {
            // Nothing happens without a body under the source mark.
            var source = Selected<Body2>(MarkSource).FirstOrDefault();
            if (source == null) return;
            // The footprint and its bounds come from the body itself, replacing the settings of
            // any earlier source.
            var (curves, minX, minY, maxX, maxY) = WrapBuilder.Footprint(source);
            Settings.SourceName = source.Name;
            Settings.Footprint = curves;
            Settings.SourceMinX = minX; Settings.SourceMinY = minY; Settings.SourceMaxX = maxX; Settings.SourceMaxY = maxY;
            var under = UnwrapFeature.FlatUnder(_doc, source);
            // A source lying on an unwrap flat takes that flat's origin, mode and orientation, and
            // its placement is reset to scale 1 with no offset or rotation, so it sits where it
            // was modelled.
            if (under.HasValue && under.Value.Item1 != null && under.Value.Item2 != null)
            {
                Settings.SourceUnwrap = under.Value.Item1;
                UnwrapFeature.ApplyTo(under.Value.Item2, Settings);   // origin, mode, orientation: the same flat
                Settings.OffsetX = Settings.OffsetY = Settings.Rotation = 0; Settings.Scale = 1;
            }
            else
            {
                Settings.SourceUnwrap = "";
                Settings.SourceOriginX = Settings.SourceOriginY = Settings.SourceOriginZ = 0;
            }
            // Changed commits the new source settings to undo and re-analyses when the mode
            // changed the key.
            Changed();
            _panel?.SetStatus($"Source '{source.Name}' ({maxX - minX:0.#} × {maxY - minY:0.#} mm)" +
                (Settings.SourceUnwrap.Length > 0
                    ? $", on '{Settings.SourceUnwrap}': its origin, mode ({Settings.Mode}) and orientation are used."
                    : "."));
        }

        /// <summary>Scale + centre the source so it just fits inside the target outline bounds.</summary>
        private void FitSource()
        {
            // Needs the canvas outline and a source with positive width and height; otherwise only
            // a message is shown.
            var f = _panel?.Canvas.Outline;
            double sw = Settings.SourceMaxX - Settings.SourceMinX, sh = Settings.SourceMaxY - Settings.SourceMinY;
            if (f == null || f.IsEmpty || sw <= 0 || sh <= 0)
            {
                Show("Pick the target faces and the source body first.", important: true);
                return;
            }
            double rad = Settings.Rotation * Math.PI / 180;
            // The bounding box of the rotated source: with rotation 90° and a 20 × 10 mm source,
            // bw = 10 and bh = 20.
            double bw = Math.Abs(sw * Math.Cos(rad)) + Math.Abs(sh * Math.Sin(rad));
            double bh = Math.Abs(sw * Math.Sin(rad)) + Math.Abs(sh * Math.Cos(rad));
            // The smaller of the two ratios makes the box fit both ways: for a 40 × 30 outline,
            // min(40/10, 30/20) = 1.5, rounded to four decimals.
            Settings.Scale = Math.Round(Math.Min((f.Max.X - f.Min.X) / bw, (f.Max.Y - f.Min.Y) / bh), 4);
            // The source's centre relative to its origin, scaled: bounds (0,0)–(20,10) with origin
            // 0 give (10,5) × 1.5 = (15, 7.5).
            var center = new Vec2((Settings.SourceMinX + Settings.SourceMaxX) / 2 - Settings.SourceOriginX,
                                  (Settings.SourceMinY + Settings.SourceMaxY) / 2 - Settings.SourceOriginY) * Settings.Scale;
            // Rotated like the source: 90° turns (15, 7.5) into (-7.5, 15).
            var rotated = new Vec2(
                center.X * Math.Cos(rad) - center.Y * Math.Sin(rad),
                center.X * Math.Sin(rad) + center.Y * Math.Cos(rad));
            // The offset moves that centre onto the outline's centre: with the outline centred on
            // (0,0), the offset is (7.5, -15), rounded to three decimals.
            var target = (f.Min + f.Max) * 0.5;
            Settings.OffsetX = Math.Round(target.X - rotated.X, 3);
            Settings.OffsetY = Math.Round(target.Y - rotated.Y, 3);
            Changed();
            _panel?.SetStatus($"Source fitted: scale {Settings.Scale:0.###}, centred on the faces.");
        }

        /// <summary>The outline sketch is drawn once the page is down: this records the loops and
        /// closes the page.</summary>
        private void DrawOutline()
        {
            // The outline is taken from the canvas, so drawing it needs the panel as well as
            // targets.
            var f = _panel?.Canvas.Outline;
            if (f == null || f.IsEmpty)
            {
                Show("Select the target faces first.", important: true);
                return;
            }
            // The loops are copied now, because the canvas is disposed with the page.
            _outlineToDraw = f.Loops.Select(l => l.ToArray()).ToList();
            Page.Close(false);   // closes as a cancel; AfterClose then draws the outline
        }

        /// <summary>After the page is down: draw the target outline as a sketch, on a short timer
        /// so the page has finished closing. The settings carry over to the next open.</summary>
        private List<Vec2[]> _outlineToDraw;
        /// <summary>
        /// New features carry their settings to the next open; an edit does not, and rolls the
        /// model forward instead. A one-shot 50 ms timer defers the drawing until the page has
        /// finished closing, and it stops and disposes itself on its first tick.
        /// </summary>
        private void DrawOutlineAfterClose()
        {
            var loops = _outlineToDraw;
            bool editing = _feature != null;
            // When editing, Settings are not carried over.
            if (_feature == null) _carried = Settings.Clone();
            var doc = _doc;
            var app = _app;
            // The timer's handler sees only locals, because the page has been released by the time
            // it fires.
            var refire = new Timer { Interval = 50 };
            refire.Tick += (_, __) =>
            {
                refire.Stop();
                refire.Dispose();
                try
                {
                    // The sketch name goes into LastResult. When editing, the model, rolled back
                    // at open, is rolled forward again after drawing.
                    string name = WrapBuilder.DrawOutline(doc, loops, "Wrap target outline", true);
                    LastResult = "outline '" + name + "'";
                    if (editing) FeatureReplace.RollToEnd(doc);   // roll forward again
                    // Quiet suppresses the explanatory message box.
                    if (!Quiet)
                        app.SendMsgToUser2(
                            $"'{name}': the target outline on the Front plane (construction lines, fixed — an extrude of your own curves drawn in it ignores them). Model the source inside it (height along +Z), then select the target faces and the source and click Surface Wrap again (your settings are kept).",
                            (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                }
                catch (Exception ex)
                {
                    Log.Warn("Surface Wrap", "drawing the outline failed", ex);
                    // After a failure the roll-forward is still attempted and has its own catch,
                    // so the error box is always shown.
                    try { if (editing) FeatureReplace.RollToEnd(doc); }
                    catch (Exception rex) { Log.Warn("Surface Wrap", "rolling forward failed", rex); }
                    app.SendMsgToUser2("Surface Wrap: " + ex.Message,
                        (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
            };
            refire.Start();
        }

        /// <summary>
        /// _replaces names the edited feature being replaced at OK; _next holds what Prepare
        /// returned, for Commit; _prepared says Prepare ran, so a failure must Abort.
        /// </summary>
        private string _replaces, _next;
        private bool _prepared;

        private void Show(string message, bool important = false)
        {
            // Once released there is no page left to show it on.
            Message = _message.Say(_released ? null : Page, "Surface Wrap", message, important);
        }

        private void ShowResult(string headline, IEnumerable<string> lines, bool important = false)
        {
            Message = _message.Result(_released ? null : Page, headline, lines, important);
        }

        internal bool HasPanel => _host != null;
        internal void Change(Action<WrapSettings> change)
        {
            // The change is applied to the live Settings and then goes through the normal Changed
            // path.
            change(Settings);
            Changed();
        }
        internal void PickTargetsForTest(IEnumerable<Face2> faces)
        {
            // Select suppresses the box callback, so the analysis runs here directly.
            Select(faces.Cast<object>(), MarkTargets);
            Analyse();
        }

        /// <summary>Test hook: replace the target faces, keeping the source picked.</summary>
        internal void ReplaceTargetsForTest(IEnumerable<Face2> faces)
        {
            // ClearSelection2 also drops the source, so it is reselected under its mark before the
            // new targets.
            var source = Selected<Body2>(MarkSource).FirstOrDefault();
            _busy = true;
            try { _doc.ClearSelection2(true); }
            finally { _busy = false; }
            if (source != null) Select(new object[] { source }, MarkSource);
            PickTargetsForTest(faces);
        }
        /// <summary>Suppresses the message boxes (tests).</summary>
        internal static bool Quiet;

        /// <summary>
        /// True only while editing a feature that still exists and is rolled back.
        /// </summary>
        internal bool EditRolledBack =>
            _feature != null && (((PartDoc)_doc).FeatureByName(_feature) as Feature)?.IsRolledBack() == true;
        internal bool HasSourceForTest => Selected<Body2>(MarkSource).Count > 0;
        /// <summary>
        /// Any other name maps to -1, which matches no case in OnButtonPress's switch.
        /// </summary>
        internal void Press(string button) => OnButtonPress(button == "preview" ? BtnPreview
            : button == "fit" ? BtnFit : button == "outline" ? BtnOutline : -1);
        internal void PickSourceForTest(Body2 body)
        {
            // Select suppresses the box callback, so the callback is raised here as SOLIDWORKS
            // would raise it.
            Select(new object[] { body }, MarkSource);
            OnSelectionboxListChanged(SelSource, 1);
        }

        /// <summary>
        /// The number of preview bodies on screen; ShowFullByItself and ShowMesh skip work while
        /// this is above zero.
        /// </summary>
        internal int PreviewBodies => _preview.Count;

        /// <summary>Build the wrap without committing it, and show the result.</summary>
        internal void ShowPreview()
        {
            // Any earlier preview and its kept build are dropped first; the exact build below
            // replaces the overlay, so its timer is stopped and it is cleared.
            ClearPreview();
            _meshTimer?.Stop();   // the exact thing below supersedes the overlay
            _overlay?.Clear();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string info = null;
            string missing = null;
            // The build is kept so OK can take it over.
            string handoff = null;
            // Missing inputs leave their reason in missing and return null. Esc in the progress
            // run ends as OperationCanceledException, which Guard shows as cancelled.
            var bodies = WithInputs((faces, source) =>
            {
                if (faces.Count == 0) { missing = "Select the target faces."; return null; }
                if (source == null) { missing = "Pick the source body."; return null; }
                var s = Settings.Clone();
                // The clone takes the unwrap flat's settings, as in ShowMesh; the handoff XML is
                // made from this clone, so OK can check the kept build against it.
                if (s.SourceUnwrap.Length > 0)
                {
                    var uw = UnwrapFeature.SettingsOf(_doc, s.SourceUnwrap);
                    if (uw != null) UnwrapFeature.ApplyTo(uw, s);
                }
                string built = null;
                handoff = WrapFeature.HandoffXml(s);
                var result = SwProgress.Run(_app, "Surface Wrap preview", p =>
                    WrapBuilder.Build(_app, faces, source, s, out built, p.Report, p.Token), true);
                info = built;
                // A build is kept for OK only when it returned bodies and its info text.
                if (result != null && built != null)
                    _built = PreviewHandoff.Keep("Surface Wrap", _doc, handoff, faces, new[] { source }, result, built);
                return result;
            });
            if (bodies == null)
            {
                Show(missing, important: true);
                return;
            }
            foreach (var body in bodies)
            {
                // Each body is shown as an unselectable temporary body in the preview colour, and
                // remembered so HidePreview can remove it.
                body.Display3(_doc, PreviewColor, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
                body.MaterialPropertyValues2 = new[] { 1.0, 0.85, 0.2, 0.6, 0.7, 0.3, 0.3, 0.0, 0.1 };
                _preview.Add(body);
            }
            _doc.GraphicsRedraw2();
            // Elapsed time includes the build and the display of the bodies.
            ShowResult(PageMessage.Headline("Preview", sw.Elapsed.TotalSeconds, null),
                PageMessage.Tidy(PageMessage.Sentences(info)));
        }

        /// <summary>Unshow the preview AND forget the built feature: OK must not offer it to the rebuild.</summary>
        private void ClearPreview()
        {
            // Drops the kept build and hides the bodies; HidePreview alone keeps the build, as
            // AfterCloseCore does at OK.
            PreviewHandoff.Drop(ref _built);
            HidePreview();
        }

        private void HidePreview()
        {
            // With no preview there is no redraw.
            if (_preview.Count == 0) return;
            foreach (var body in _preview)
            {
                // A body that is already gone throws a COMException; it is skipped, so the others
                // are still hidden.
                try { body.Hide(_doc); }
                catch (COMException) { /* already gone */ }
            }
            _preview.Clear();
            _doc.GraphicsRedraw2();
        }

        public void OnClose(int Reason)
        {
            // Called while the page is still up and the boxes still hold their picks, so only the
            // references are captured; the feature is built in AfterClose.
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            if (!_ok) return;   // the commit waits until the page is down
            // Persistent references survive the selection being cleared as the page goes down, and
            // are resolved again in AfterCloseCore.
            _targetRefs = Selected<Face2>(MarkTargets)
                .Select(f => (object)_doc.Extension.GetPersistReference3(f)).ToList();
            var source = Selected<Body2>(MarkSource).FirstOrDefault();
            _sourceRef = source == null ? null : _doc.Extension.GetPersistReference3(source);
        }

        public void AfterClose()
        {
            // Runs at most once: the finally below sets _released.
            if (_released) return;
            try { AfterCloseCore(); }
            finally
            {
                // A build kept for OK and not taken is dropped.
                PreviewHandoff.Drop(ref _built);
                // Released even when AfterCloseCore throws: every entry point bails once _released
                // is set.
                _released = true;
                PmpBuilder.DisposeHelpers(this);
                PmpBuilder.ReleasePage(this);
            }
        }
        /// <summary>The edited feature that OK replaces (its selections changed), or null.</summary>
        internal string Replaces => _replaces;

        /// <summary>Roll forward, logging when that fails: the model's end must not stay
        /// hidden after any page outcome.</summary>
        private void EndReplacing()
        {
            // A failed roll-forward is logged and the caller's outcome stands.
            try { FeatureReplace.RollToEnd(_doc); }
            catch (Exception ex) { Log.Warn("Surface Wrap", "rolling forward failed", ex); }
        }
        private void AfterCloseCore()
        {
            // Timers and the overlay go first, so no queued tick can paint after the page is down;
            // the mesh caches are dropped with them.
            _meshTimer?.Dispose();
            _meshTimer = null;
            _fullTimer?.Dispose();
            _fullTimer = null;
            _overlay?.Dispose();
            _overlay = null;
            _meshMapper = null;
            _meshField = null;
            _meshSource = null;
            _meshSourceName = null;
            // Clearing the cut line has its own catch, so the rest of the teardown always runs.
            try { DrawCut(new List<Vec3[]>()); }
            catch (Exception ex) { Log.Warn("Surface Wrap", "the cut line could not be cleared", ex); }
            // From here on ScheduleMesh and ShowMesh see this page as no longer current.
            Current = null;
            // At OK only the bodies are hidden: the kept build must survive for
            // PreviewHandoff.Offer; any other close drops it too.
            if (_ok) HidePreview(); else ClearPreview();
            _fieldTimer?.Dispose();
            _host?.Dispose();
            _host = null;
            // The outline path closed the page as a cancel, and returns before the cancel branch
            // and any commit.
            if (_outlineToDraw != null) { DrawOutlineAfterClose(); return; }
            // Cancel or close without OK: an edit rolls the model forward again, and nothing else
            // is built.
            if (!_ok)
            {
                // Editing: roll the model forward again.
                if (_replaces != null || _feature != null) EndReplacing();
                return;
            }
            // Stay-in-place edit: selections unchanged → pure feature edit (replace, not append).
            if (_feature != null)
            {
                // Different target faces or a different source mean a replacement: a new feature
                // is built and takes the edited one's place. Otherwise the feature is updated
                // where it stands.
                if (FeatureReplace.Changed(_targetRefs, _editKeys) ||
                    FeatureReplace.KeyOf(_sourceRef) != (_editSourceKey ?? ""))
                    _replaces = _feature;
                else
                    _replaces = null;
            }
            // update names the feature to edit in place; it is null for a new feature and for a
            // replacement.
            string update = _replaces == null ? _feature : null;
            try
            {
                var targets = new List<Face2>();
                // An in-place update first rolls to the end. A replacement first prepares the swap
                // and marks _prepared, so a later failure can Abort it.
                if (update != null) FeatureReplace.RollToEnd(_doc);
                if (_replaces != null) { _next = FeatureReplace.Prepare(_doc, _replaces); _prepared = true; }
                // Targets are resolved from the references only when a feature is built.
                // References that no longer give faces are skipped.
                if (update == null)
                {
                    foreach (var r in _targetRefs ?? new List<object>())
                    {
                        var obj = _doc.Extension.GetObjectByPersistReference3(r, out _);
                        if (obj is Face2 f) targets.Add(f);
                    }
                }
                // For an in-place update the source stays null as well.
                var source = update != null || _sourceRef == null
                    ? null
                    : _doc.Extension.GetObjectByPersistReference3(_sourceRef, out _) as Body2;
                // A picked source that no longer resolves stops the build, and the catch reports
                // it.
                if (update == null && _sourceRef != null && source == null)
                    throw new InvalidOperationException("The source body no longer exists. Pick it again.");
                // The kept preview build is offered to the build and withdrawn in the finally,
                // whether or not the build succeeds.
                PreviewHandoff.Offer(_built, _doc, update);
                WrapResult result;
                try
                {
                    result = SwProgress.Run(_app, "Surface Wrap", p =>
                        WrapFeature.InsertOrUpdate(_app, _doc, targets, source, Settings, update, true, p.Report, p.Token), true);
                }
                finally { PreviewHandoff.Withdraw(); }
                // The name shown is the new feature's; after a replacement it is the replaced
                // feature's name.
                string name = result.Feature;
                if (_replaces != null)
                {
                    // Commit swaps the new feature in. A note means the swap failed after the
                    // feature was made, and throws. _prepared is cleared first, so the catch only
                    // rolls forward and does not Abort; an abortError is reported but the result
                    // stands.
                    string abortError, note = FeatureReplace.Commit(_doc, _replaces, result.Feature, _next, out abortError);
                    _prepared = false;
                    if (note != null) throw new InvalidOperationException(
                        $"The new feature '{result.Feature}' was made, but {note}.");
                    name = _replaces;
                    EndReplacing();
                    if (abortError != null)
                    {
                        Log.Warn("Surface Wrap", abortError);
                        if (!Quiet) _app.SendMsgToUser2("Surface Wrap: " + abortError,
                            (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                        ReplaceNote = abortError;
                    }
                }
                // LastResult records the outcome for callers that read it after the page is gone.
                _doc.GraphicsRedraw2();
                LastResult = $"'{name}': " + result.Info;
            }
            catch (Exception ex)
            {
                // A replacement that fails is undone if Prepare ran, then rolled forward, so the
                // model is not left half-edited.
                if (_replaces != null)
                {
                    // Editing never leaves the model half-edited: put it back.
                    if (_prepared) FeatureReplace.Abort(_doc, _replaces);
                    _prepared = false;
                    EndReplacing();
                }
                // The failure is recorded in LastResult and logged; a message box follows unless
                // Quiet.
                LastResult = "failed: " + ex.Message;
                Log.Warn("Surface Wrap", "OK failed", ex);
                if (!Quiet)
                    _app.SendMsgToUser2("Surface Wrap: " + ex.Message,
                        (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        // ---------------------------------------------------- IPropertyManagerPage2Handler9
        public void OnSelectionboxListChanged(int Id, int Count)
        {
            // Selections made by the code itself arrive with _busy set and are ignored. A user
            // change in any box first drops the preview: targets re-analyse, a source fills the
            // footprint, a plane goes to PlanePicked.
            Guard(() =>
            {
                if (_busy) return;
                ClearPreview();
                if (Id == SelTargets)
                    Analyse();
                else if (Id == SelSource)
                {
                    SourcePicked();
                    Show(Hint());
                }
                else if (Id == SelPlane) PlanePicked();
            });
        }

        private void PlanePicked()
        {
            // A warning from the plane pick is shown and nothing is changed or recorded.
            string warning = ProjectionBox.Picked(_doc, Settings);
            if (warning != null) { Show(warning, important: true); return; }
            Changed();
        }

        private void Apply(int id, object value)
        {
            // Values written by RefreshAll arrive while _busy is set and are ignored. Apply
            // returns true only when a setting actually changed, and only then does Changed run.
            if (_busy) return;
            if (_builder.Apply(id, value)) Changed();
        }

        /// <summary>
        /// The four typed handlers share Apply; the builder decides from the id which setting each
        /// value goes to.
        /// </summary>
        public void OnNumberboxChanged(int Id, double Value) => Guard(() => Apply(Id, Value));
        public void OnCheckboxCheck(int Id, bool Checked) => Guard(() => Apply(Id, Checked));
        public void OnTextboxChanged(int Id, string Text) => Guard(() => Apply(Id, Text));
        public void OnComboboxSelectionChanged(int Id, int Item) => Guard(() => Apply(Id, Item));

        public void OnButtonPress(int Id)
        {
            // Buttons the builder owns act as toggles and go through the checkbox path; the others
            // are recorded in LastButton and dispatched below.
            if (_builder != null && _builder.Pressed(Id, out bool chosen)) { OnCheckboxCheck(Id, chosen); return; }
            LastButton = Id;
            Guard(() =>
            {
                switch (Id)
                {
                    case BtnPreview: ShowPreview(); break;
                    case BtnFit: FitSource(); break;
                    case BtnOutline: DrawOutline(); break;
                }
            });
        }

        /// <summary>
        /// Undo or redo at the end of the stack gives null, and Restore then does nothing.
        /// </summary>
        public void OnUndo() => Guard(() => Restore(_undo.Undo()));
        public void OnRedo() => Guard(() => Restore(_undo.Redo()));

        private void Restore(string xml)
        {
            // The restored snapshot replaces Settings as a new object. Changed does not commit, so
            // undo does not record itself, and it re-analyses when the restored mode or
            // orientation differs.
            if (xml == null) return;
            Settings = WrapSettings.FromXml(xml);
            _builder.Invalidate();   // the text boxes must follow the restored values
            Changed(commit: false);
        }

        /// <summary>Callbacks run inside SOLIDWORKS: no exception may escape back to it. Esc shows
        /// as cancelled; anything else is logged and shown on the page.</summary>
        private void Guard(Action a)
        {
            // No exception may reach SOLIDWORKS: Esc becomes a short note, and anything else is
            // logged as an error and shown as important.
            try { a(); }
            catch (OperationCanceledException) { Show("Cancelled (Esc)."); }
            catch (Exception ex)
            {
                Log.Error("Surface Wrap", "page", ex);
                Show("Unexpected error (see the log): " + ex.Message, important: true);
            }
        }

        /// <summary>
        /// The Preview button builds through Guard, so a failure shows on the page; true reports
        /// the callback as handled.
        /// </summary>
        public bool OnPreview()
        {
            Guard(ShowPreview);
            return true;
        }

        public void OnListboxSelectionChanged(int Id, int Item) { }
        public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
        /// <summary>
        /// Every pick is accepted here; the filters set on the selection boxes limit what can be
        /// picked.
        /// </summary>
        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) => true;
        public void AfterActivation() { }
        public bool OnHelp()
        {
            // A failure to open the help is only logged, and the callback still reports it as
            // handled.
            try { SupportLinks.OpenDocs("surface-wrap"); }
            catch (Exception ex) { Log.Warn("Help", "opening the documentation failed", ex); }
            return true;
        }
        /// <summary>
        /// The page has a single step, so previous and next are refused.
        /// </summary>
        public bool OnPreviousPage() => false;
        public bool OnNextPage() => false;
        public void OnWhatsNew() { }
        public bool OnTabClicked(int Id) => true;
        public void OnGroupExpand(int Id, bool Expanded) { }
        public void OnGroupCheck(int Id, bool Checked) { }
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
        /// Leaving a control ends any edit the builder holds for it.
        /// </summary>
        public void OnLostFocus(int Id) => Guard(() => _builder.EndEdit(Id));
        public int OnWindowFromHandleControlCreated(int Id, bool Status) => 0;
        public void OnListboxRMBUp(int Id, int PosX, int PosY) { }
    }
}
