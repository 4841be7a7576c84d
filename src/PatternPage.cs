/*
 * Drives the Pattern Mapper PropertyManager page and its Task Pane canvas. OpenCore reads the
 * part's selection, any state carried over from a previous page or a selected mapped sketch,
 * builds the page, puts the picks back into its boxes and runs the first analysis. Every edit from
 * the page's boxes, the canvas or undo passes through Changed, which refits the spacing, clears
 * the shown preview, pushes an undo snapshot, re-analyses when the mapping key differs and
 * schedules the timed fast or full preview. Boxes filled by the code itself are filled under the
 * _busy flag, so their change events are ignored. OnClose captures the picks as persistent
 * references while the page is open, and AfterCloseCore then reopens the page (mode switch,
 * outline drawing), rolls an edited feature forward on cancel, or builds the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The Pattern Mapper PropertyManager page (pane). Pick one face, a
    /// plane or faces around an axis, pick the shape sketch, set the
    /// layout, scale, mapping and overlaps: the 2D canvas (Task Pane)
    /// shows the layout, changes preview automatically (Full preview
    /// now: the result as the feature builds it), and OK builds it.
    ///
    /// Used for the new-pattern flow (feature == null) and for editing a
    /// pattern feature (feature = its name): OK then updates it in place,
    /// or replaces it in its place when other faces were picked.
    /// </summary>
    [ComVisible(true)]
    public class PatternPage : IPropertyManagerPage2Handler9
    {
        // Control IDs.
        private const int GFaces = 1, SelFaces = 2, LblFaces = 3, BtnPreview = 4;
        /// <summary>
        /// Every control on the page has its own ID in this block; OnSelectionboxListChanged and
        /// OnButtonPress dispatch on these values, so two controls sharing a value would get each
        /// other's events.
        /// </summary>
        private const int GMods = 5, LblMods = 6;
        private const int LblShape = 7, SelShape = 8;
        private const int LblBody = 9, SelBody = 10;
        private const int LblSketch = 11, SelSketch = 12, BtnOutline = 13;
        private const int LblGenSketch = 14, SelGenSketch = 15, BtnGenOutline = 16;
        private const int SelPlane = 17;
        private const int LblPath = 18, SelPath = 19;
        private const int LblTarget = 20, SelTarget = 21;
        private const int BtnNewFaces = 22;
        private const int LblPull = 23, SelPull = 24;
        // Selection marks.
        private const int MarkFaces = 1, MarkShape = 2, MarkBody = 4, MarkSketch = 8,
                          MarkGenSketch = 16, MarkPath = 64, MarkTarget = 128;

        /// <summary>
        /// The session and the part the page was opened on; every selection, persistent-reference
        /// lookup, temporary body and redraw goes through _doc, so the page stays bound to that one
        /// document until AfterClose.
        /// </summary>
        private readonly SldWorks _app;
        private readonly ModelDoc2 _doc;
        /// <summary>
        /// A null _feature makes ModeFree true and the page builds a new pattern; a name means
        /// OpenCore rolled the tree back before that feature and AfterCloseCore must roll it
        /// forward, update it or replace it.
        /// </summary>
        private readonly string _feature;       // non-null when editing it
        /// <summary>
        /// The live settings object. Restore and the panel's SettingsReplaced swap in a new
        /// instance instead of editing this one, which is why the builder reads it through a lambda
        /// and RefreshAll re-points the panels whenever the reference changed.
        /// </summary>
        internal PatternSettings Settings;
        internal PropertyManagerPage2 Page;
        /// <summary>
        /// Created in Create; it generates the value groups and fields from the PatternSettings
        /// attributes, and Apply and Pressed route control events back into Settings through it.
        /// </summary>
        private PmpBuilder _builder;
        private PatternPanel _panel;            // the canvas, when drawing is available
        /// <summary>
        /// Owns the Task Pane window of whichever panel ShowPanel built; AfterCloseCore disposes
        /// it, and HasPanel reports whether one exists.
        /// </summary>
        private TaskPaneHost _host;             // the canvas in the Task Pane
        /// <summary>
        /// Started by the first canvas Edited event of a drag and stopped by its own tick, so
        /// during a drag the page's boxes refresh at most once every 150 ms instead of on every
        /// mouse move.
        /// </summary>
        private System.Windows.Forms.Timer _fieldTimer;  // quiet after a typed 2D value
        /// <summary>Set around programmatic updates (restores), so they do
        /// not re-analyse and do not mark the feature as changed.</summary>
        private bool _busy;
        /// <summary>True only when OK was pressed.</summary>
        private bool _ok;
        /// <summary>The selection the shown analysis describes: reanalyse
        /// when it has changed.</summary>
        private object _analysedKey;
        /// <summary>
        /// Captured in OnClose while the selection still exists and resolved back to faces in
        /// AfterCloseCore; FeatureReplace.Changed compares them against _editKeys to tell an update
        /// in place from a replacement.
        /// </summary>
        private List<object> _faceRefs;         // persistent refs, set at OK
        /// <summary>Settings to reopen the page with when it was closed for
        /// a mode switch.</summary>
        private string _reopenXml;
        /// <summary>
        /// Filled by SwitchMode and DrawOutline just before Page.Close; AfterCloseCore and
        /// DrawOutlineAfterClose move them into the static carried fields, which the next OpenCore
        /// reads.
        /// </summary>
        private List<object> _reopenFaces;      // their persistent refs
        /// <summary>The keys of the edited feature's own faces: picking
        /// different faces is a change the editor must decide on
        /// (FeatureReplace.Changed).</summary>
        private List<string> _editKeys;

        // The pattern kind is fixed for the page (switching mode reopens
        // the page in that mode).
        private readonly PatternKind _kind;
        // The mapped sketch re-editing opened against (null: brand-new, or
        // editing a feature).
        private MappedRun _run;
        /// <summary>
        /// Names the 3D sketch feature _run belongs to; OK reselects that sketch by this name
        /// before writing into it, and the page title and messages show it.
        /// </summary>
        private string _runSketch;
        private PathPanel _pathPanel;                   // Path mode's canvas
        /// <summary>
        /// Set from the open-time path analysis or by AnalysePath; the fast bodies preview places
        /// along these, and OkPath falls back to them when a run edit is confirmed with nothing
        /// picked.
        /// </summary>
        private List<PathBodies.Item> _pathItems;       // the picked curves (editing / modes)
        private List<object> _pathRefs;                 // their persistent refs, captured at OK

        /// <summary>Keep the Task Pane panels off screen (tests).</summary>
        internal static bool NoPanel;

        // The mesh preview: what the features would build, shown as one
        // mesh overlay on every change (no editing of the document),
        // with its own quick timer.
        private OverlayMesh _overlay;
        /// <summary>
        /// Set in Analysed from the face analysis; while it is null the faces fast preview clears
        /// the overlay instead of building a mesh.
        /// </summary>
        private SurfaceMapper _meshMapper;               // the selected face
        /// <summary>
        /// Nulled in Analysed so the next fast preview builds a fresh cache for the new faces.
        /// </summary>
        private GeoBuilder.FrameCache _meshFrames;       // the outline prepared once per change
        private System.Windows.Forms.Timer _meshTimer;
        /// <summary>
        /// Fires once, a second after the last committed gesture, when Preview is Full;
        /// ScheduleMesh restarts it on every commit so a burst of edits yields a single full build.
        /// </summary>
        private System.Windows.Forms.Timer _fullTimer;   // the automatic full preview after a gesture
        /// <summary>The auto-fit spacing: the base the pitch and size
        /// scale from, and the face area.</summary>
        private double _basePitch, _baseSize, _faceArea;
        /// <summary>
        /// Written by SizeToFaces and added to the analysis message in Analysed; it stays null when
        /// the fitted pitch equals the base pitch.
        /// </summary>
        private string _autoNote;                         // top line: what was adjusted
        /// <summary>The mapping follower: keeps the mapping mode fitting
        /// the picked faces.</summary>
        private ClosedFaces.Follower _mapping;

        /// <summary>
        /// Shared by the fast mesh overlays and the temporary preview bodies, so both kinds of
        /// preview appear in the same colour.
        /// </summary>
        private const int PreviewColor = 3398143; // COLORREF 0x33DAFF

        /// <summary>Tool test: balloon suppressed (the list still fills).</summary>
        internal static bool QuietPull;

        /// <summary>
        /// Set in AfterClose's finally; RefreshAll, ScheduleMesh, ShowFast, ShowFullByItself and
        /// the message helpers check it, so a late timer tick or callback does not touch a released
        /// page.
        /// </summary>
        private bool _released;
        /// <summary>
        /// _replaces is the feature a new one replaces at OK, _next is what FeatureReplace.Prepare
        /// returned for Commit, and _prepared says Prepare has run and not yet been committed, so a
        /// failure must call Abort.
        /// </summary>
        private string _replaces;
        private string _next;
        private bool _prepared;
        /// <summary>
        /// Set when FeatureReplace.Commit returns a note; static, so it stays readable after the
        /// page is gone.
        /// </summary>
        internal static string ReplaceNote;

        // Carried over a close and reopen of the page.
        private static string _carried;
        /// <summary>
        /// These statics outlive the page: AfterCloseCore or DrawOutlineAfterClose fill them, and
        /// OpenCore uses them only when _carriedDoc equals the active part's title, then clears all
        /// of them whether they were used or not.
        /// </summary>
        private static List<object> _carriedFaces;
        private static string _carriedDoc;
        private static string _carriedFeature;
        private static MappedRun _carriedRun;
        private static string _carriedRunSketch;

        /// <summary>
        /// The page now open: set just before Show2 and cleared in AfterCloseCore. ScheduleMesh,
        /// ShowFast and ShowFullByItself act only when it is this page, so the timers of an older
        /// page stay inert.
        /// </summary>
        internal static PatternPage Current { get; private set; }
        internal string CheckShown() { return _builder?.CheckShown(); }
        internal string Message { get; private set; }
        internal static string LastResult { get; set; }
        /// <summary>
        /// Each page control is added here, so these COM wrappers stay referenced for as long as
        /// the page lives.
        /// </summary>
        private readonly List<object> _held = new List<object>();   // PropertyManagerPage COM objects
        /// <summary>
        /// XML snapshots of Settings: Reset at open, Push on each committed change, and Undo or
        /// Redo hand a snapshot to Restore.
        /// </summary>
        private readonly UndoStack _undo = new UndoStack();
        private readonly PageMessage _message = new PageMessage();
        /// <summary>
        /// The temporary bodies of the full preview; ClearPreview hides and empties the list, and
        /// while it holds bodies neither the fast preview nor the automatic full preview draws over
        /// them.
        /// </summary>
        private readonly List<Body2> _preview = new List<Body2>();
        /// <summary>
        /// Lines and marks drawn as line bodies: split lines, the mapped sketch, left-out spots and
        /// pull report spots.
        /// </summary>
        private readonly LinePreview _lines = new LinePreview();

        /// <summary>
        /// Only OpenCore constructs a page. The projection plane and the pull planes are refreshed
        /// from the document here, before Create builds the boxes that show them.
        /// </summary>
        private PatternPage(SldWorks app, ModelDoc2 doc, string feature,
                            PatternSettings settings)
        {
            _app = app;
            _doc = doc;
            _feature = feature;
            Settings = settings;
            _kind = settings.Kind;
            ProjectionPlane.Refresh(doc, settings);
            PullPlanes.Refresh(doc, settings.Pulls);
        }

        /// <summary>True when the page is free to choose the pattern mode
        /// (a new pattern); false while editing a feature.</summary>
        private bool ModeFree { get { return _feature == null; } }

        /// <summary>Start a new pattern, open the selected mapped sketch
        /// for re-editing, or edit a pattern feature.</summary>
        public static void Open(SldWorks app, string feature = null, string settingsXml = null)
        {
            if (Current != null)
            {
                // A page the host closed without the pane's release: drop
                // the stale one and open a fresh one.
                Log.Warn("Pattern Mapper",
                    "an earlier page was still marked open; opening a new one");
                // Current is cleared before the stale page is abandoned, so its timers and
                // previews, which check ReferenceEquals(Current, this), stop acting.
                var stale = Current;
                Current = null;
                PmpBuilder.Abandon(stale, "Pattern Mapper");
            }
            // The finally runs whether OpenCore returned early (not a part, Show2 failed) or
            // threw; an exception still reaches the caller after the recovery and the timing end.
            OpenTiming.Start("Pattern Mapper");
            try { OpenCore(app, feature, settingsXml); }
            finally
            {
                // A feature edit that opened no page: recover the rolled
                // back feature.
                if (feature != null && Current == null) FeatureReplace.OpenFailed(app, "Pattern Mapper");
                OpenTiming.Finish();
            }
        }

        private static void OpenCore(SldWorks app, string feature, string settingsXml)
        {
            // Only a part is accepted; for any other document, or none, the user gets a message
            // and no page opens, which for a feature edit triggers the recovery in Open's finally
            // because Current stays null.
            var doc = app.ActiveDoc as ModelDoc2;
            if (doc is PartDoc == false)
            {
                app.SendMsgToUser2(
                    "Pattern Mapper works in a part: open one and select the faces.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            // Carried state counts only for the same document title and the same feature. Example:
            // a mode switch on a new pattern carries its XML with _carriedFeature null, then
            // reopens with Open(app, null, null); feature equals _carriedFeature and settingsXml
            // is null, so the carried XML is used. For a feature edit the carried XML wins even
            // over a passed one.
            bool here = _carriedDoc != null && _carriedDoc == doc.GetTitle();
            if (_carried != null && here && feature == _carriedFeature)
            {
                if (settingsXml == null || feature != null) settingsXml = _carried;
            }
            // Carried faces become the pick list of a new pattern, or when editing replace the
            // feature's own faces further down.
            var carriedFaces = feature == null && here ? _carriedFaces : null;
            var carriedFeatFaces = feature != null && here ? _carriedFaces : null;
            var runSource = here ? _carriedRun : null;
            string runFeature = here ? _carriedRunSketch : null;
            // Every carried static is cleared here whether or not it was used, so carried state
            // applies to one open at most.
            _carried = null; _carriedFaces = null; _carriedDoc = null;
            _carriedRun = null; _carriedRunSketch = null; _carriedFeature = null;

            // A new pattern with no settings from anywhere: when a mapped sketch is selected, the
            // page reopens that run with its stored settings and faces.
            if (settingsXml == null && feature == null)
            {
                var existing = MappedSketches.Selected(doc);
                if (existing != null)
                {
                    runSource = existing.Value.Run;
                    runFeature = existing.Value.Feature.Name;
                    settingsXml = runSource.SettingsXml;
                    // The run stores its face references as Base64 text; decoding gives back the
                    // byte arrays that GetObjectByPersistReference3 takes.
                    carriedFaces = runSource.Faces.Select(f => (object)Convert.FromBase64String(f)).ToList();
                    // Cleared so the selected sketch is not read as a pick in the selection loop
                    // below.
                    doc.ClearSelection2(true);
                }
            }
            // Defaults for a brand-new pattern, used only when no settings XML came from the
            // caller, the carried state or a run.
            var settings = settingsXml != null ? PatternSettings.FromXml(settingsXml) : new PatternSettings
            {
                Walls = ReliefWalls.Parallel, Orientation = MappingOrientation.UpY,
                ShapesTo = ShapeOutput.SplitLine, FillGapsBelow = 1,
            };
            var selFaces = new List<Face2>();
            var selCurves = new List<object>();
            if (feature == null)
            {
                // SelectionManager indices start at 1, and the mark -1 reads every selected object
                // whatever its mark; faces and curves are sorted into two lists and anything else
                // is ignored.
                var sel = (SelectionMgr)doc.SelectionManager;
                for (int i = 1; i <= sel.GetSelectedObjectCount2(-1); i++)
                {
                    object o = sel.GetSelectedObject6(i, -1);
                    if (o is Face2 f) selFaces.Add(f);
                    else if (IsCurve(o)) selCurves.Add(o);
                }
                // The carried references are used only when nothing is selected now, so a fresh
                // selection wins over the remembered one.
                if (selFaces.Count == 0 && selCurves.Count == 0 && carriedFaces != null)
                {
                    foreach (var r in carriedFaces)
                    {
                        object o = doc.Extension.GetObjectByPersistReference3(r, out int state);
                        if (o is Face2 f) selFaces.Add(f);
                        else if (IsCurve(o)) selCurves.Add(o);
                    }
                }
                // Only curves picked and no settings given: the page opens in Path mode. With any
                // face picked the kind stays as the settings give it.
                if (settingsXml == null && selFaces.Count == 0 && selCurves.Count > 0)
                    settings.Kind = PatternKind.Path;
            }
            var page = new PatternPage(app, doc, feature, settings)
            { _run = runSource, _runSketch = runFeature };
            // Auto-fitting starts only for a brand-new pattern on default settings: _autoPitch and
            // _autoSize hold the proposed values; in every other case they stay NaN, which turns
            // SizeToFaces off.
            if (settingsXml == null && feature == null)
                page._autoPitch = page._basePitch = settings.Pitch;
            if (settingsXml == null && feature == null)
                page._autoSize = page._baseSize = settings.Size;
            // The follower may adjust the mapping only in that same fresh-start case; it also gets
            // the current mode and whether the kind is Pattern or Body.
            page._mapping = new ClosedFaces.Follower(
                settingsXml == null && feature == null, settings.Mode,
                settings.Kind == PatternKind.Pattern || settings.Kind == PatternKind.Body);
            // Editing a feature needs its own faces up front (the
            // analysis, the mapping settings, the canvas preview), and
            // they are not selectable while the feature is rolled in.
            if (feature != null && !settings.IsPath)
            {
                // ranAfter is false when the feature is missing or already rolled back; its faces
                // are then not collected and _editKeys ends up empty.
                var feat = ((PartDoc)doc).FeatureByName(feature) as Feature;
                bool ranAfter = feat != null && !feat.IsRolledBack();
                // Before the feature itself: rolling back to after it
                // would keep it in, and its own faces would look like a
                // foreign result.
                if (!FeatureReplace.RollBefore(doc, feature))
                    Log.Warn("Pattern Mapper",
                        "could not roll back to before '" + feature + "'");
                // The feature's face references are resolved to faces and unresolved ones dropped;
                // their keys become _editKeys, the baseline FeatureReplace.Changed compares the OK
                // selection with.
                var own = (ranAfter ? FeatureReplace.FeatureFaces(doc, feature,
                                        settings.FaceSignature)
                                    : new List<object>())
                          .Select(r => doc.Extension.GetObjectByPersistReference3(r, out _) as Face2)
                          .Where(f => f != null).ToList();
                page._editKeys = own.Select(f => FeatureReplace.KeyOf(
                    doc.Extension.GetPersistReference3(f))).ToList();
                // Carried faces (for example after drawing the outline during this edit) are used
                // instead of the feature's own faces.
                if (carriedFeatFaces != null)
                    foreach (var r in carriedFeatFaces)
                    {
                        var o = doc.Extension.GetObjectByPersistReference3(r,
                            out int state) as Face2;
                        if (o != null) selFaces.Add(o);
                    }
                else selFaces.AddRange(own);
            }

            FaceAnalysis analysis = null;
            // An edited Path feature's curves are read from the feature itself, since they cannot
            // be picked while the page is open.
            var pathAn = feature != null && settings.IsPath
                ? PatternBodiesFeature.AnalysePath(app, doc, page.Output, settings) : null;
            // Run editing: the sketch's own curves are read again.
            if (runSource != null && settings.IsPath)
            {
                // A reopened run resolves its path again from the settings; where the curves were
                // found is appended to the label.
                string curvesWhere;
                pathAn = PathBodies.Analyse(
                    PathBodies.Resolve(app, doc, null, settings,
                        PathBodies.TargetOf(doc, settings, null), out curvesWhere), settings);
                if (curvesWhere != null) pathAn.Label += " · " + curvesWhere;
            }
                OpenTiming.Mark("read");
            // Create builds the page and its controls, and RefreshAll fills their values before
            // Show2, so the page appears already populated.
            page.Create();
                OpenTiming.Mark("create");
            page.RefreshAll();
                OpenTiming.Mark("values before show");
            // The selection is cleared before Show2 so the boxes start empty; the faces or curves
            // are put back into the boxes, with their marks, after the page is shown.
            doc.ClearSelection2(true);
            // Current is set before Show2 because the analysis and previews started during and
            // after the show act only for the current page.
            Current = page;
            int showError = page.Page.Show2(0);
                OpenTiming.Mark("Show2");
            // When the page did not show, Current is reset and the page abandoned; a feature edit
            // then recovers in Open's finally because Current is null.
            if (showError != (int)swPropertyManagerPageStatus_e.swPropertyManagerPageStatus_Okay)
            {
                Current = null;
                PmpBuilder.Abandon(page, "Pattern Mapper");
                Log.Warn("Pattern Mapper",
                    $"SOLIDWORKS did not show the page (Show2 returned {showError})");
                app.SendMsgToUser2(
                    $"Pattern Mapper: SOLIDWORKS did not show the page (code {showError}).",
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            // The Task Pane canvas is built only after a successful show; a failure there only
            // logs and the page keeps its typed fields.
            page.ShowPanel();
                OpenTiming.Mark("Task Pane");
            if (page._kind == PatternKind.Path)
            {
                // Path mode: the picked curves and the stored target body go into their boxes
                // under the busy guard, then the open-time path analysis is shown, or AnalysePath
                // reads the boxes when there was none.
                if (selCurves.Count > 0) page.SelectObjects(selCurves, MarkPath);
                if (feature == null && settings.PathTargetRef != null)
                {
                    var tb = doc.Extension.GetObjectByPersistReference3(settings.PathTargetRef, out _) as Body2;
                    if (tb != null) page.SelectObjects(new object[] { tb }, MarkTarget);
                }
                if (pathAn != null)
                {
                    page._pathItems = pathAn.Items;
                    // The key is stored so the next Changed with the same path settings does not
                    // read the path again at once.
                    page._analysedKey = page.Key();
                    page.PathAnalysed(pathAn);
                }
                else page.Analyse();
            }
            else
            {
                // Faces go into their box and the pull planes into theirs before the analysis,
                // because Analyse reads the faces back from the box.
                if (selFaces.Count > 0) page.Select(selFaces, MarkFaces);
                page.SyncPulls();
                    OpenTiming.Mark("faces into the box");
                if (analysis != null) page.Analysed(analysis);
                else page.Analyse();
                    OpenTiming.Mark("analysis");
            }
            // The undo baseline is taken after the analysis, which may already have fitted the
            // pitch or switched the mapping mode, so undo never returns to the unfitted values.
            page._undo.Reset(page.Settings.ToXml());
            page.RefreshAll();
            OpenTiming.Mark("refresh");
        }

        /// <summary>Where the edited pattern lives: a feature (to build in
        /// place) or nothing (a brand-new pattern).</summary>
        private BodyOutput Output => _feature == null ? null : new BodyOutput
        {
            DocTitle = _doc.GetTitle(), FeatureName = _feature,
        };

        /// <summary>A curve picked as a path: an edge, a sketch segment
        /// or a whole 2D/3D sketch.</summary>
        private static bool IsCurve(object o)
        {
            // A feature counts only when its specific feature is a Sketch; the null-conditional
            // keeps GetSpecificFeature2 from being called on anything that is not a Feature.
            return o is Edge || o is SketchSegment
                || (o as Feature)?.GetSpecificFeature2() is Sketch;
        }
        /// <summary>
        /// Picks objects into the box with the given mark under _busy, so OnSelectionboxListChanged
        /// ignores them. Features take the mark directly, segments, bodies and other entities take
        /// it through SelectData, and objects of no listed type are skipped.
        /// </summary>
        private void SelectObjects(IEnumerable<object> objs, int mark)
        {
            var data = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            data.Mark = mark;
            _busy = true;
            try
            {
                foreach (var o in objs)
                {
                    switch (o)
                    {
                        case Feature f: f.Select2(true, mark); break;
                        case SketchSegment g: g.Select4(true, data); break;
                        case Body2 b: b.Select2(true, data); break;
                        case Entity e: e.Select4(true, data); break;
                    }
                }
            }
            finally { _busy = false; }
        }

        // Faces arrive under a busy guard: they are re-set (editing the
        // feature) and must not look like the user picking them.
        private void Select(IEnumerable<Face2> faces, int mark)
        {
            // One SelectData carries the mark for every face, and append is true, so faces already
            // selected stay selected.
            var data = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            data.Mark = mark;
            _busy = true;
            try { foreach (var f in faces) ((Entity)f).Select4(true, data); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Reads back the objects carrying one mark; the marks are distinct bits (1, 2, 4, 8 …), so
        /// each box reads only its own picks. Null entries are dropped.
        /// </summary>
        private List<object> Selected(int mark)
        {
            var sel = (SelectionMgr)_doc.SelectionManager;
            return Enumerable.Range(1, sel.GetSelectedObjectCount2(mark))
                .Select(i => sel.GetSelectedObject6(i, mark)).Where(o => o != null).ToList();
        }

        private List<Face2> SelectedFaces() => Selected(MarkFaces).OfType<Face2>().ToList();

        /// <summary>
        /// Builds the page's controls: the fixed boxes of the mode, the full preview button, the
        /// value groups generated from the settings, and the pick boxes added into those groups. A
        /// null Page throws, which OpenCore lets out to Open's finally.
        /// </summary>
        private void Create()
        {
            int err = 0;
            const int options = 18563;
            Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(
                _feature != null ? $"Pattern Mapper ({_feature})"
                    : _run != null ? $"Pattern Mapper ({_runSketch})" : "Pattern Mapper",
                options,
                this, ref err);
            if (Page == null)
                throw new InvalidOperationException(
                    $"SOLIDWORKS did not create the Pattern Mapper page (error {err}).");
            PmpBuilder.TitleIcon(Page, 0);

            // ctl and left are passed as the options and alignment of every control added below.
            const short ctl = 3, left = 1;
            _builder = new PmpBuilder(Page, 100);
            // Typing in the builder's number fields is routed to OnNumberboxChanged, the same
            // handler the page's own number boxes use.
            _builder.FollowTyping(_doc, OnNumberboxChanged);

            // A caption above a single-pick selection box.
            PropertyManagerPageSelectionbox Selectbox(PropertyManagerPageGroup grp, int lblId, string label,
                int id, string tip, int mark, int[] filters)
            {
                // Adds a caption label and a single-pick box with the given mark and filters into
                // the group; both go into _held so they stay referenced.
                var lb = grp.AddControl2(lblId, (short)swPropertyManagerPageControlType_e.swControlType_Label,
                    label, left, ctl, "");
                _builder.Place(grp, lb, PmpBuilder.RowLabel);
                var box = (PropertyManagerPageSelectionbox)grp.AddControl2(id,
                    (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, label,
                    left, ctl, tip);
                box.SingleEntityOnly = true;
                box.Mark = mark;
                box.Height = (short)LblTarget;
                box.SetSelectionFilters(filters);
                _builder.Place(grp, box, SelPull);
                _held.Add(lb);
                _held.Add(box);
                return box;
            }

            // A new Path pattern gets a multi-pick path box and a single-pick target box; an
            // edited Path feature gets only a label, since its curves come from the feature; every
            // other mode gets the multi-pick face box.
            bool path = _kind == PatternKind.Path;
            var g = (PropertyManagerPageGroup)Page.AddGroupBox(GFaces,
                path ? "Path" : "Faces",
                (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Visible
                    | swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded));
            _held.Add(g);
            if (path && _feature == null)
            {
                var l0 = g.AddControl2(LblPath, (short)swPropertyManagerPageControlType_e.swControlType_Label,
                    "Edges or sketch curves (joined head to tail)", left, ctl, "");
                _builder.Place(g, l0, PmpBuilder.RowLabel);
                var pth = (PropertyManagerPageSelectionbox)g.AddControl2(SelPath,
                    (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "Path",
                    left, ctl, "The edges (any body), sketch segments or whole sketches (2D or 3D) the bodies go along. Curves that meet end to end form a chain (open or closed); a point where three or more meet is refused. The first one picked runs forward. The ramps (size, spacing, offsets, rotation along the path) and the path view are in the Task Pane (right).");
                PmpBuilder.BoxPicture(pth, swControlBitmapLabelType_e.swBitmapLabel_SelectEdge);
                // Several curves may be picked; the path analysis chains them in pick order, as
                // the tooltip above describes.
                pth.SingleEntityOnly = false;
                pth.Mark = MarkPath;
                pth.Height = 60;
                pth.SetSelectionFilters(new[] { (int)swSelectType_e.swSelEDGES, (int)swSelectType_e.swSelSKETCHSEGS, (int)swSelectType_e.swSelSKETCHES, (int)swSelectType_e.swSelEXTSKETCHSEGS });
                _builder.Place(g, pth, MarkPath);
                var l1 = g.AddControl2(LblTarget, (short)swPropertyManagerPageControlType_e.swControlType_Label,
                    "Target body (empty: the first edge's body)", left, ctl, "");
                _builder.Place(g, l1, PmpBuilder.RowLabel);
                var tgt = (PropertyManagerPageSelectionbox)g.AddControl2(SelTarget,
                    (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "Target body",
                    left, ctl, "The body the bodies are added to / cut from. Needed for sketch curves (else the part's only solid); edges default to their own body.");
                tgt.SingleEntityOnly = true;
                tgt.Mark = MarkTarget;
                tgt.Height = (short)LblTarget;
                tgt.SetSelectionFilters(new[] { (int)swSelectType_e.swSelSOLIDBODIES, (int)swSelectType_e.swSelSURFACEBODIES });
                _builder.Place(g, tgt, SelPull);
                _held.Add(l0); _held.Add(pth);
                _held.Add(l1); _held.Add(tgt);
            }
            else if (path)
            {
                var l = g.AddControl2(LblFaces, (short)swPropertyManagerPageControlType_e.swControlType_Label,
                    "The curves of '" + _feature + "' (other curves: a new feature)", left, ctl, "");
                _builder.Place(g, l, PmpBuilder.RowLabel);
                _held.Add(l);
            }
            else
            {
            var faces = (PropertyManagerPageSelectionbox)g.AddControl2(SelFaces,
                (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "Faces",
                left, ctl, "The faces to pattern: one face (UV), several connected faces (Flatten), a plane (Projection) or faces around an axis (Cylindrical). Editing: other faces picked here replace the feature in its place at OK (features after it that use its faces may need them picked again). Presets, files, Fit pattern, generators, modifiers, Follow edges and keep-outs are beside the canvas (Task Pane, right)");
            PmpBuilder.FacePicture(faces);
            faces.SingleEntityOnly = false;
            faces.Mark = MarkFaces;
            faces.Height = 60;
            faces.SetSelectionFilters(new[] { (int)swSelectType_e.swSelFACES });
            _builder.Place(g, faces, MarkPath);
            _held.Add(faces);
            }

            // The button builds the result once as the feature will and
            // shows it (the mesh preview is the live one).
            _builder.AddFieldsTo(g, typeof(PatternSettings), () => Settings, new[] { nameof(PatternSettings.Preview) });
            // This button runs ShowPreview through OnButtonPress; the page's own preview request
            // (OnPreview) runs it too.
            var preview = g.AddControl2(BtnPreview, (short)swPropertyManagerPageControlType_e.swControlType_Button,
                "Full preview now", left, ctl,
                "Builds the result once as the feature will: bodies (left out: red marks), Emboss / Deboss with their real walls and what is left out, Split line and a 3D sketch pattern as yellow lines. Any change removes it");
            _builder.Place(g, preview, PmpBuilder.RowButton);
            _held.Add(preview);

            // The value groups are generated from the settings' attributes,
            // limited to the properties this pattern mode uses.
            _builder.AddGroups(typeof(PatternSettings), () => Settings,
                EditorScope.Pattern, null, "", true, null,
                p => ModesAttribute.Applies(p, _kind) && (p.Name != "Kind" || ModeFree));
            // The filters shared by the sketch pick boxes: a whole sketch or one of its segments.
            var sels = new[] { (int)swSelectType_e.swSelSKETCHES, (int)swSelectType_e.swSelSKETCHSEGS };
            // A group exists only when some property of this mode lands in it, so each lookup can
            // return null and its extra box is then left out.
            var mapGroup = _builder.Group("1 Mapping");
            if (mapGroup != null)
                ProjectionBox.Add(_builder, mapGroup, SelPlane,
                    () => Settings, _held);
            var pullGroup = _builder.Group("65 Pull direction");
            if (pullGroup != null)
            {
                PullPlanes.AddBox(_builder, pullGroup, LblPull, SelPull, () => Settings.PullOn, _held);
                _held.Add(pullGroup);
            }
            // Sketch mode gets no generator sketch box or outline button in the Layout group.
            if (_kind != PatternKind.Sketch)
            {
            var layoutGroup = _builder.Group("2 Layout");
            if (layoutGroup != null)
            {
                Selectbox(layoutGroup, LblGenSketch,
                    "Generator sketch (Layout = Generative)", SelGenSketch,
                    "Pick a 2D sketch (in the tree, or one of its segments): its curves become a generator (or replace those of the selected sketch generator). Its X / Y are the canvas X / Y — draw it on the Front plane over 'Draw faces outline'.", MarkGenSketch, sels);
                var drw = layoutGroup.AddControl2(BtnGenOutline,
                    (short)swPropertyManagerPageControlType_e.swControlType_Button, "Draw faces outline",
                    left, ctl, "Closes this page and draws the faces' outline (as in the canvas) as a sketch on the Front plane: draw the generator's curves over it, then open Pattern Mapper again (the faces and settings are kept) and pick it as the generator sketch.");
                _builder.Place(layoutGroup, drw, PmpBuilder.RowButton);
                _held.Add(layoutGroup);
                _held.Add(drw);
            }
            }
            var shapeGroup = _builder.Group("3 Shape");
            if (shapeGroup != null)
            {
                Selectbox(shapeGroup, LblShape, "Custom shape (a 2D sketch, origin = shape centre)",
                    SelShape,
                    "Pick a 2D sketch (in the tree, or one of its segments): Shape = Custom. A copy is stored; pick it again after editing the sketch.", MarkShape, sels);
                _held.Add(shapeGroup);
            }
            // Shape, Body and Sketch groups each get their pick box only when the mode shows that
            // group.
            var bodyGroup = _builder.Group("3 Body");
            if (bodyGroup != null)
            {
                Selectbox(bodyGroup, LblBody, "Custom body (a solid at the origin, pointing +Z)", SelBody,
                    "Pick a solid body: Body = Custom. Its origin goes onto the face; it must come before the Pattern Bodies feature in the tree.", MarkBody, new[] { (int)swSelectType_e.swSelSOLIDBODIES });
                _held.Add(bodyGroup);
            }
            var sketchGroup = _builder.Group("3 Sketch");
            if (sketchGroup != null)
            {
                Selectbox(sketchGroup, LblSketch, "A 2D sketch to map (or + Generator in the Task Pane)", SelSketch,
                    "Pick a 2D sketch (in the tree, or one of its segments). Its X / Y are the canvas X / Y: draw it on the Front plane over 'Draw faces outline'. Generated curves (text, lines, rings, grown patterns …) are added in the Task Pane and mapped with it.", MarkSketch, sels);
                var drw = sketchGroup.AddControl2(BtnOutline,
                    (short)swPropertyManagerPageControlType_e.swControlType_Button, "Draw faces outline",
                    left, ctl, "Closes this page and draws the faces' outline (as in the canvas) as a sketch on the Front plane: draw your sketch over it, then open Pattern Mapper again (the faces and settings are kept) and pick it.");
                _builder.Place(sketchGroup, drw, PmpBuilder.RowButton);
                _held.Add(sketchGroup);
                _held.Add(drw);
            }
        }

        /// <summary>Build and show the 2D canvas in the Task Pane. A
        /// failure only costs the canvas — typed-in fields work as before.</summary>
        private void ShowPanel()
        {
            // NoPanel skips everything, leaving both panels null; the rest of the page checks for
            // null and works from the boxes alone.
            if (NoPanel) return;
            if (_kind == PatternKind.Path)
            {
                _pathPanel = new PathPanel(Settings);
                // Panel edits run through Guard, so an exception shows on the page instead of
                // reaching the panel's event source.
                _pathPanel.SettingsChanged += () => Guard(() => Changed());
                try { _host = new TaskPaneHost(_app, _pathPanel, "Pattern Mapper — path", AddIn.IconFiles(0)); }
                catch (Exception ex)
                { Log.Warn("Pattern Mapper", "the Task Pane panel could not be shown", ex); }
                return;
            }
            _panel = new PatternPanel(Settings);
            _panel.SettingsChanged += () => Guard(() => Changed());
            _panel.PullRowPicked += PullRowPicked;
            _panel.SettingsReplaced += (s) => Guard(() =>
            {
                // The panel handed the page new settings: carry them.
                Settings = s;
                _builder.Invalidate();
                Changed();
            });
            _fieldTimer = new System.Windows.Forms.Timer { Interval = 150 };
            _fieldTimer.Tick += (_, __) => Guard(() => { _fieldTimer.Stop(); RefreshAll(); });
            // During a drag the full preview is removed, the box refresh is throttled by
            // _fieldTimer, and the fast preview is scheduled without restarting a pending timer,
            // so it still appears every 250 ms while the drag lasts.
            _panel.Canvas.Edited += () =>
            {
                ClearPreview();
                if (!_fieldTimer.Enabled) _fieldTimer.Start();
                ScheduleMesh(restart: false);
            };
            // At the end of a gesture the pending refresh runs at once, one undo step is pushed
            // for the whole drag, and the preview timers restart from zero.
            _panel.Canvas.EditCommitted += () => Guard(() =>
            {
                _fieldTimer.Stop();
                RefreshAll();
                Commit();
                ScheduleMesh(restart: true);
            });
            try
            {
                _host = new TaskPaneHost(_app, _panel, "Pattern Mapper — 2D", AddIn.IconFiles(0));
            }
            catch (Exception ex) { Log.Warn("Pattern Mapper", "the Task Pane canvas could not be shown", ex); }
        }

        /// <summary>
        /// _busy is set for the refresh so the box events it raises are ignored by Apply and
        /// OnSelectionboxListChanged; the previous value is restored rather than false, so a
        /// refresh nested in an outer guarded call stays guarded.
        /// </summary>
        private void RefreshAll()
        {
            if (_released) return;
            bool prev = _busy;
            _busy = true;
            try
            {
            _builder.Refresh();
            if (_panel != null)
            {
                // The settings object can have been swapped: the panel's
                // view is re-pointed.
                if (!ReferenceEquals(_panel.Settings, Settings)) _panel.Settings = Settings;
                _panel.RefreshView();
            }
            if (_pathPanel != null)
            {
                if (!ReferenceEquals(_pathPanel.Settings, Settings)) _pathPanel.Settings = Settings;
                _pathPanel.RefreshView();
            }
            }
            finally { _busy = prev; }
        }

        /// <summary>
        /// The common route for every setting change from the boxes, the panel, a pick or undo.
        /// </summary>
        private void Changed(bool commit = true)
        {
            // The pattern mode can still change: the page follows it.
            if (Settings.Kind != _kind) { SwitchMode(); return; }
            // Pitch fitting runs before RefreshAll so the boxes show the fitted values.
            SizeToFaces();
            ClearPreview();
            RefreshAll();
            AnchorClicked();
            // Restore passes false here so an undo or redo does not push a new snapshot of itself.
            if (commit) Commit();
            // The mapping settings changed for the same selection → re-analyse.
            if (!Equals(Key(), _analysedKey)) Analyse();
            ScheduleMesh();
        }

        /// <summary>The last shape-mesh build (the auto-preview's result).</summary>
        internal ReliefMesh.Result LastMesh { get; private set; }
        internal BodyMesh.Result LastBodies { get; private set; }
        internal OverlayMesh Overlay => _overlay;
        /// <summary>How many quick previews have been shown (tests).</summary>
        internal int FastShown { get; private set; }

        /// <summary>Start the previews after a change: the fast preview
        /// after a short delay, the full preview (when chosen) a second
        /// after a gesture ends.</summary>
        private void ScheduleMesh(bool restart = true)
        {
            // The timers are made once per page; their ticks use ?. because AfterCloseCore
            // disposes and nulls them, and a tick already queued may still arrive.
            if (_released || !ReferenceEquals(Current, this)) return;
            if (_meshTimer == null)
            {
                _meshTimer = new System.Windows.Forms.Timer { Interval = 250 };
                _meshTimer.Tick += (_, __) => Guard(() => { _meshTimer?.Stop(); ShowFast(); });
                _fullTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                _fullTimer.Tick += (_, __) => Guard(() => { _fullTimer?.Stop(); ShowFullByItself(); });
            }
            // Fast: the full timer is dropped. With restart the 250 ms timer starts over; without
            // it (during a drag) a running timer is left alone, so a fast preview still appears
            // while the drag continues.
            if (Settings.Preview == PreviewMode.Fast)
            {
                _fullTimer.Stop();
                if (restart) _meshTimer.Stop();
                if (!_meshTimer.Enabled)
                {
                    _meshTimer.Start();
                }
                return;
            }
            if (Settings.Preview == PreviewMode.Full)
            {
                // Only once the drags have stopped.
                _meshTimer.Stop();
                _overlay?.Clear();
                // A drag calls with restart false and leaves the full timer unstarted; the commit
                // that ends it calls with restart true, and the full preview follows one second
                // later.
                if (!restart) return;
                _fullTimer.Stop();
                _fullTimer.Start();
                return;
            }
            // Any other preview mode: both timers stop and the overlay is removed.
            _meshTimer.Stop();
            _fullTimer.Stop();
            _overlay?.Clear();
        }

        private void ShowFullByItself()
        {
            // Skipped when a full preview is already on screen; any change clears it first, so a
            // tick after a change finds it empty and builds again.
            if (_released || !ReferenceEquals(Current, this)
                || Settings.Preview != PreviewMode.Full
                || _preview.Count > 0 || _lines.Bodies > 0) return;
            // In Path mode an edited feature counts as having curves even though its box is empty.
            bool none = _kind == PatternKind.Path
                ? Selected(MarkPath).Count == 0 && _feature == null
                : SelectedFaces().Count == 0;
            if (none) return;
            ShowPreview();
        }

        /// <summary>The quick bodies preview: the placed bodies as one
        /// mesh overlay (bodies that cut are shown whole).</summary>
        private void ShowBodiesFast()
        {
            if (OverlayMesh.Unusable) return;
            try
            {
                // A custom body whose reference no longer resolves gives null, and the fast
                // preview goes on with null rather than failing.
                var custom = Settings.Body == BodyType.Custom && Settings.CustomBodyRef != null
                    ? _doc.Extension.GetObjectByPersistReference3(Settings.CustomBodyRef, out _) as Body2 : null;
                BodyMesh.Result r; List<Face2> faces;
                if (_kind == PatternKind.Path)
                {
                    // Path mode places the bodies along the analysed curves; placing is timed on
                    // its own and added into Seconds, so the headline shows the total and the
                    // times line can split it.
                    var pitems = _pathItems;
                    if (pitems == null || pitems.Count == 0) { _overlay?.Clear(); return; }
                    var tb = PathBodies.TargetOf(_doc, Settings, pitems);
                    if (tb == null) { _overlay?.Clear(); return; }
                    var psw = System.Diagnostics.Stopwatch.StartNew();
                    var placements = PathBodies.Place(_app, pitems, Settings, tb,
                        new GenerateResult(), out _, out _);
                    double pSec = psw.Elapsed.TotalSeconds;
                    r = BodyMesh.FromPlacements(Settings, placements, custom, 0, 300000);
                    r.PlaceSeconds = pSec;
                    r.Seconds += pSec;
                    // For cutting bodies the overlay uses every face of the target body.
                    faces = ((object[])tb.GetFaces() ?? new object[0]).OfType<Face2>().ToList();
                }
                else
                {
                var sel = SelectedFaces();
                // Faces mode needs a selection, a mapper and an analysis matching the current key;
                // otherwise the mesh would not match the settings, so the overlay is cleared.
                if (sel.Count == 0 || _meshMapper == null
                    || !Equals(Key(), _analysedKey)) { _overlay?.Clear(); return; }
                    // The body of the first selected face is the target.
                    r = BodyMesh.Build(_meshMapper, Settings, (Body2)sel[0].GetBody(), custom, 300000, default);
                    faces = sel;
                }
                LastBodies = r;
                if (_overlay == null) _overlay = new OverlayMesh(_doc);
                PreviewMesh om = null;
                // For cutting bodies the faces' tessellation goes along as a second mesh;
                // GetTessTriangles may return double or float arrays, and floats are widened to
                // double.
                if (r.Cut) om = PreviewMesh.FromTriangles(faces.Select(f =>
                {
                    object t = f.GetTessTriangles(true);
                    return t is double[] da ? da
                        : (t as float[])?.Select(x => (double)x).ToArray();
                }));
                _overlay.Show(r.Mesh, PreviewColor, om);
                int fs = FastShown;
                FastShown = fs + 1;
                // The message is important when there is a note or the shape cap was reached.
                // Example: MaxShapes 5,000 and 5,000 bodies gives the ⚠ stopped line and an
                // important message.
                ShowResult(PageMessage.Headline("Fast preview", r.Seconds, r.Bodies + " bodies"),
                    new[]
                    {
                        r.Bodies >= Settings.MaxShapes
                            ? $"⚠ Stopped at 'Max shapes' ({Settings.MaxShapes:N0}): raise it in Quality to cover the faces" : null,
                        r.Note != null ? "⚠ " + r.Note : null,
                        r.Bodies + " bodies" + (r.Cut ? " that cut (shown whole)" : ""),
                        r.Missed > 0 ? r.Missed + " missed the faces" : null,
                        $"Times: placing {r.PlaceSeconds:0.00} s, mesh {r.Seconds - r.PlaceSeconds:0.00} s",
                        "Full preview now: the real bodies (booleans, bodies left out)",
                    }.Where(l => l != null), r.Note != null || r.Bodies >= Settings.MaxShapes);
            }
            catch (Exception ex)
            {
                // A failing fast preview only logs and clears the overlay; the page keeps working.
                Log.Warn("Pattern Mapper", "the fast bodies preview failed", ex);
                _overlay?.Clear();
            }
        }

        /// <summary>The quick result, shown as one mesh overlay on the
        /// faces (the full result is Full preview now).</summary>
        internal void ShowFast()
        {
            // Runs from the 250 ms timer and from tests; it returns after release, on another
            // page, outside Fast mode, or while the full preview's bodies are shown.
            if (_released || !ReferenceEquals(Current, this)
                || Settings.Preview != PreviewMode.Fast || _preview.Count > 0) return;
            if (_kind == PatternKind.Path || _kind == PatternKind.Body)
            {
                // Path points and an edited Path feature: the Task Pane
                // canvas is the quick preview.
                if (Settings.PathMakesPoints
                    || (_kind == PatternKind.Path && _feature != null))
                { _overlay?.Clear(); return; }
                ShowBodiesFast();
                return;
            }
            // Outputs that make no feature, or that split faces, preview as lines instead of a
            // mesh: old lines are cleared and the lines drawn again, with the overlay off.
            if (!Settings.MakesFeature || Settings.SplitsFaces)
            {
                // Split lines and sketch output preview as yellow lines.
                _overlay?.Clear();
                if (_lines.Bodies > 0) _lines.Clear(_doc, false);
                if (SelectedFaces().Count == 0) return;
                ShowLinesPreview(Settings.SplitsFaces);
                FastShown++;
                return;
            }
            if (OverlayMesh.Unusable || _meshMapper == null
                || !Equals(Key(), _analysedKey)) { _overlay?.Clear(); return; }
            try
            {
                if (_overlay == null) _overlay = new OverlayMesh(_doc);
                // The frame cache is built once after each analysis (Analysed nulls it) and built
                // again when its point count passes 3,000,000.
                if (_meshFrames == null || _meshFrames.Points > 3_000_000)
                    // The outline-prepared frames, once per analysis.
                    _meshFrames = new GeoBuilder.FrameCache(
                        _meshMapper, _meshMapper.Outline).WithGrid();
                LastMesh = ReliefMesh.Build(_meshMapper, Settings, _meshFrames, 200000, default);
                var r = LastMesh;
                _overlay.Show(r.Mesh, PreviewColor, r.Openings);
                int fs = FastShown;
                FastShown = fs + 1;      // tests: the auto-preview ran
                // Emboss reads as a height, every other output as a depth; ReliefHeight shows up
                // to three decimals.
                string depth = Settings.ShapesTo == ShapeOutput.Emboss
                    ? $"raised {Settings.ReliefHeight:0.###} mm"
                    : $"{Settings.ReliefHeight:0.###} mm deep";
                // The ⚠ on the note appears only when the pull refused shapes or pulling is off,
                // and the same condition, or the shape cap, makes the message important.
                ShowResult(PageMessage.Headline("Fast preview", r.Seconds, r.Shown + " shapes"),
                    new[]
                    {
                        r.HitLimit
                            ? $"⚠ Stopped at 'Max shapes' ({Settings.MaxShapes:N0}): raise it in Quality to cover the faces" : null,
                        r.Note != null ? (r.PullRefused > 0 || !Settings.PullOn ? "⚠ " : "") + r.Note : null,
                        $"{r.Shown} of {r.Regions} shapes, {depth}",
                        r.Missed > 0 ? $"{r.Missed} could not be placed on the faces" : null,
                        "Full preview now: the real walls and what would be left out",
                    }.Where(l => l != null),
                    important: (r.Note != null && (r.PullRefused > 0 || !Settings.PullOn)) || r.HitLimit);
            }
            catch (Exception ex)
            {
                Log.Warn("Pattern Mapper", "the fast preview failed", ex);
                _overlay?.Clear();
            }
        }

        /// <summary>
        /// Each committed change pushes the whole settings XML; the stack decides what Undo and
        /// Redo then return.
        /// </summary>
        private void Commit() { _undo.Push(Settings.ToXml()); }

        /// <summary>When the follow-edge anchors no longer fit the canvas
        /// outline, the selected faces are analysed again.</summary>
        private void AnchorClicked()
        {
            // Runs only in faces modes with a canvas and a current analysis; FollowAnchors checks
            // whether the follow-edge anchors still fit the canvas outline, and when they do not
            // the selected faces are analysed again with the current settings.
            if (_panel == null || _kind == PatternKind.Path || !Equals(Key(), _analysedKey)
                || !FollowAnchors.Unanchored(Settings.FollowEdges, _panel.Canvas.Outline,
                    Settings.Modifiers)) return;
            var faces = SelectedFaces();
            if (faces.Count > 0)
                Generator.Analyse(_app, _doc, faces, ForAnalysis());
        }

        /// <summary>The pattern mode was changed on the open page: a new
        /// pattern reopens the page in that mode with its settings and
        /// selection; otherwise the mode snaps back.</summary>
        private void SwitchMode()
        {
            // Snaps back when editing a feature, or when a run is open and the new kind is Body or
            // crosses the Path line. == and != bind tighter than ||, so the test reads Kind ==
            // Body, or (Kind == Path) != (page is Path). Example: a run opened in Sketch mode
            // switched to Pattern passes, while switching to Path snaps back.
            if (!ModeFree || (_run != null && (
                Settings.Kind == PatternKind.Body || Settings.Kind == PatternKind.Path
                    != (_kind == PatternKind.Path))))
            {
                Settings.Kind = _kind; _builder.Invalidate(); RefreshAll();
                Show(_feature != null
                    ? "'" + _feature + "' stays a Pattern Bodies feature: for a sketch pattern, run Pattern Mapper on the faces again."
                    : "This pattern lives in '" + _runSketch
                      + "': it can be a shape pattern or a mapped sketch, not bodies (start Pattern Mapper on the faces for those).",
                    important: true);
                return;
            }
            // A free switch stores the settings and the picks (faces, or the path curves in Path
            // mode) as persistent references, then closes; AfterCloseCore finds _reopenXml and
            // reopens the page in the new mode instead of building.
            _reopenXml = Settings.ToXml();
            _reopenFaces = (_kind != PatternKind.Path ? (IEnumerable<object>)SelectedFaces()
                : Selected(MarkPath))
                .Select(f => _doc.Extension.GetPersistReference3(f))
                .Where(r => r != null).ToList();
            Page.Close(false);
        }

        /// <summary>The analysed selection's signature: changes when the
        /// map settings that shape it do.</summary>
        private object Key()
        {
            // Outside Path mode the key holds the mapping settings; layout values join it only for
            // OnModel mapping, where they shape the analysis, and are default otherwise, so layout
            // edits on other mappings skip re-analysis.
            if (_kind != PatternKind.Path)
            {
                // RowShift counts only while OnModelRings is on; otherwise 0 stands in the key, so
                // changing RowShift alone does not trigger an analysis.
                var layoutKey = Settings.Mode == MappingMode.OnModel
                    ? (Settings.Pitch, Settings.Scale, Settings.Size, Settings.Margin,
                        Settings.Seed, Settings.Effective == ShapeType.Cell, Settings.OnModelLayout,
                        (Settings.RingsAxis, Settings.OnModelRings ? Settings.RowShift : 0))
                    : default;
                return (Settings.Mode, Settings.Orientation, Settings.Mirror, Settings.EvenAround,
                    Settings.KeepShapes, ProjectionPlane.Key(Settings), Settings.NeedsSurface,
                    layoutKey);
            }
            // Path mode: the curves' direction, corner limit and output.
            return (Settings.PathReverse, Settings.PathCornerAngle, Settings.PathTo);
        }

        /// <summary>The settings to read the picked faces with.</summary>
        private PatternSettings ForAnalysis()
        {
            // A clone so the analysis cannot change the live settings; FollowEdges is assigned
            // again from the original after cloning.
            var s = Settings.Clone();
            s.FollowEdges = Settings.FollowEdges;
            return s;
        }

        /// <summary>With the proposed pitch: rescale the spacing (and the
        /// size, while it is still the proposed one) to these faces so the
        /// shape count stays sensible on big and small selections alike.
        /// True when the settings were changed.</summary>
        private double _autoPitch = double.NaN, _autoSize = double.NaN;
        private bool SizeToFaces()
        {
            // Off when no proposal is active (NaN), no face area is known yet (the !(x > 0) form
            // also rejects NaN), or the kind is neither Pattern nor Body.
            if (double.IsNaN(_autoPitch) || !(_faceArea > 0)
                || (_kind != PatternKind.Pattern && _kind != PatternKind.Body)) return false;
            if (Settings.Pitch != _autoPitch)
            {
                // Typed over the proposal: the value stands, no fit.
                _autoPitch = _autoSize = double.NaN; _autoNote = null; return false;
            }
            // Example: _autoPitch 2, Settings.Pitch 2 and a fit of 3: Pitch and _autoPitch both
            // become 3, so the next call still sees the proposal. Typing 2.5 makes Pitch differ
            // from _autoPitch, and both proposals are dropped for the rest of the page.
            double area = Settings.CellAreaPerPitch2();
            if (!(area > 0)) return false;
            double fit = AutoSize.Spacing(_faceArea, _basePitch, area);
            // The size rescales only while it is the proposed one; a typed
            // size stands.
            bool scaleOk = Settings.Size == _autoSize;
            double size = scaleOk ? AutoSize.Scaled(_baseSize, _basePitch, fit) : Settings.Size;
            // The note compares shape counts at the fitted and the base pitch; there is no note
            // when the fit equals the base.
            _autoNote = fit != _basePitch
                ? string.Format("Pitch {0:0.##} mm for these faces (about {1:N0} shapes; {2:0.##} mm would give {3:N0})",
                    fit, AutoSize.Count(_faceArea, fit, area), _basePitch,
                    AutoSize.Count(_faceArea, _basePitch, area))
                : null;
            // Nothing is written when pitch and size already match, so a repeated call returns
            // false and Analysed skips its extra refresh.
            if (fit == Settings.Pitch && size == Settings.Size) return false;
            Settings.Pitch = _autoPitch = fit;
            if (scaleOk) Settings.Size = _autoSize = size;
            Log.Info("Pattern Mapper", _autoNote ?? $"pitch back to {fit:0.##} mm");
            return true;
        }

        private void Analyse()
        {
            if (_kind == PatternKind.Path) { AnalysePath(); return; }
            try
            {
                // The key is taken before the analysis, so a failing analysis is not retried on
                // every change that leaves the key equal.
                _analysedKey = Key();
                var sel = SelectedFaces();
                var mode = Settings.Mode;
                // The follower may switch the mapping mode to fit the faces; since Mode is part of
                // the key, the key is taken again afterwards.
                if (sel.Count > 0 && _mapping != null
                    && _mapping.Apply(_app, sel, ref mode))
                {
                    Settings.Mode = mode;
                    Log.Info("Pattern Mapper", _mapping.Note ?? $"mapping back to {mode}");
                    RefreshAll();
                    _analysedKey = Key();
                }
                if (sel.Count == 0)
                {
                    Show("Select the faces to pattern, choose the layout and shape (canvas: Task Pane), then OK.");
                    return;
                }
                Analysed(Generator.Analyse(_app, _doc, sel, ForAnalysis()));
            }
            catch (Exception ex)
            {
                // A failure logs and shows the message as important; the page stays open and the
                // next key change tries again.
                Log.Warn("Pattern Mapper", "analysis failed", ex);
                Show("The faces could not be analysed: " + ex.Message, important: true);
            }
        }

        /// <summary>Path mode analysis: the picked edges and sketch
        /// segments; an empty pick keeps the curves found at a re-edit's
        /// open.</summary>
        private void AnalysePath()
        {
            try
            {
                _analysedKey = Key();
                // Curves are re-read from the box only for a new pattern, and for a run edit only
                // when something is picked; a feature edit or an empty run pick keeps _pathItems.
                var picked = Selected(MarkPath);
                // Editing the Path feature: the curves read at the open
                // stay.
                if (_feature == null && (picked.Count > 0 || _run == null))
                    _pathItems = PathBodies.FromSelection(picked, false);
                // A null _pathItems is analysed as an empty list, so the analysis itself reports
                // that curves are missing.
                PathAnalysed(PathBodies.Analyse(_pathItems ?? new List<PathBodies.Item>(), Settings));
            }
            catch (Exception ex)
            {
                Log.Warn("Pattern Mapper", "path analysis failed", ex);
                Show("The curves could not be read: " + ex.Message, important: true);
            }
        }

        private void PathAnalysed(PathBodies.Analysis a)
        {
            // OpenCore also calls this with the open-time analysis, so the key is stored here as
            // well.
            _analysedKey = Key();
            ScheduleMesh();
            Settings.PathName = a.Label ?? "";
            _pathPanel?.SetPath(a);
            RefreshAll();
            if (a.Error != null)
            {
                // The error is important only when curves exist; with none picked it is just a
                // prompt.
                Show(a.Error, important: (_pathItems?.Count > 0));
                return;
            }
            // The target line names where the bodies go: nothing for a feature edit, the picked
            // body, the first edge's body when any item is an edge, the body TargetOf finds, or a
            // request to pick one.
            string target = _feature != null ? ""
                : Selected(MarkTarget).Count > 0 ? " Into the picked body."
                : _pathItems.Any(i => i?.Edge != null) ? " Into the first edge's body."
                : PathBodies.TargetOf(_doc, Settings, _pathItems) != null
                    ? " Into the part's only solid (or pick the target body)."
                    : " Pick the target body.";
            string note = Settings.PathMakesPoints
                ? (_run != null ? $"OK replaces its points in '{_runSketch}'."
                    : "OK writes the points into the open 3D sketch (or a new one).")
                : "OK builds the Pattern Path feature.";
            // Points have no target body.
            if (Settings.PathMakesPoints) target = "";
            // Brief splits the label into a headline and the rest, given 31 as its limit; a ⚠ in
            // the label makes the message important.
            ShowResult(PageMessage.Brief(a.Label, out string rest, 31),
                new[] { rest, target.Trim(), note, "Ramps, the path view and each curve's settings are in the Task Pane" },
                important: a.Label?.Contains("⚠") ?? false);
        }

        /// <summary>The target body box changed: store it and analyse the
        /// path again.</summary>
        private void TargetPicked()
        {
            // An empty box clears the stored reference, so the target falls back as PathAnalysed
            // describes.
            var tb = Selected(MarkTarget).OfType<Body2>().FirstOrDefault();
            Settings.PathTargetRef = tb == null ? null
                : _doc.Extension.GetPersistReference3(tb) as byte[];
            AnalysePath();
        }

        private void Analysed(FaceAnalysis a)
        {
            _analysedKey = Key();
            // The face area feeds SizeToFaces; a refresh follows only when it changed pitch or
            // size.
            _faceArea = a.AreaMm2;
            if (SizeToFaces()) RefreshAll();
            _meshMapper = a.Mapper;
            _meshFrames = null;             // another face: fresh cache
            // ApproximateEdge is switched on for the mapper the fast previews use.
            if (_meshMapper != null) _meshMapper.ApproximateEdge = true;
            // The mesh preview follows the analysed faces.
            ScheduleMesh();
            _panel?.Canvas.SetFace(a.Outline, a.ExtentMin, a.ExtentMax, a.Mode.ToString());
            _panel?.RefreshView();
            // The wording follows the output: no relief writes into a 3D sketch, otherwise split
            // line, emboss or deboss.
            string what = !Settings.MakesRelief ? "into the open 3D sketch (or a new one)"
                : Settings.ShapesTo == ShapeOutput.SplitLine ? "as split lines on the faces (a Pattern Split feature)"
                : Settings.ShapesTo == ShapeOutput.Emboss ? "as an emboss (a Pattern Emboss feature)"
                : "as a deboss (a Pattern Deboss feature)";
            // Sketch mode has something to map when a sketch is set or any enabled generator has
            // curves.
            bool mapsCurves = Settings.MapsSketch
                || Settings.Generators.Any(g => g.Enabled && g.HasCurves);
            string hint = _kind == PatternKind.Body ? "OK builds the Pattern Bodies feature."
                : _kind == PatternKind.Sketch
                    ? (mapsCurves ? $"OK maps the curves {what}."
                        : "Pick a 2D sketch to map (below; 'Draw faces outline' first to draw over it), or add generated curves in the Task Pane (+ Generator: text, lines, rings, grown patterns …).")
                    : $"OK writes the pattern {what}.";
            if (_kind == PatternKind.Sketch && !mapsCurves)
            {
                // Nothing to map yet.
                Show(a.Label + ".\n" + hint + (a.MapperInfo != null ? "\n" + a.MapperInfo : ""));
                return;
            }
            // The lines are the rest of the label, the auto-fit note, the mapping note and the
            // hint (nulls left out), then the mapper's sentences.
            ShowResult(PageMessage.Brief(a.Label, out string rest, 31),
                PageMessage.Lines(rest).Concat(new[] { _autoNote, _mapping?.Note, hint }.Where(x => x != null))
                    .Concat(PageMessage.Sentences(a.MapperInfo)),
                important: a.Label?.Contains("⚠") ?? false);
        }

        private void Show(string message, bool important = false)
        {
            // After release the text is still kept in Message but no page receives it.
            Message = _message.Say(_released ? null : Page, "Pattern Mapper", message,
                important);
        }

        /// <summary>The pattern status, kept in Message and shown on the
        /// page.</summary>
        private void ShowResult(string headline, IEnumerable<string> lines, bool important = false)
        {
            Message = _message.Result(_released ? null : Page, headline, lines,
                important);
        }

        /// <summary>A sketch picked as the shape: a copy of its curves
        /// becomes the custom shape.</summary>
        private void ShapePicked()
        {
            // The pick may be the sketch feature, one of its segments or one of its points; each
            // resolves to the same sketch, and anything else is ignored.
            var obj = Selected(MarkShape).FirstOrDefault();
            Sketch sk = (obj as Feature)?.GetSpecificFeature2() as Sketch
                ?? (obj as SketchSegment)?.GetSketch()            // a picked sketch line
                ?? (obj as SketchPoint)?.GetSketch();             // or its endpoint
            if (sk == null) return;
            // The curves are copied into the settings now, so later edits to the sketch need a new
            // pick.
            var (curves, name) = SketchShape.Read(sk);
            Settings.Shape = ShapeType.Custom;
            Settings.CustomShape = curves;
            Settings.CustomShapeName = name;
            // The builder is invalidated before Changed, whose RefreshAll then shows the new Shape
            // value.
            _builder.Invalidate();
            Changed();
            ShowResult("Custom shape: " + name, new[] { "Pick it again after editing the sketch" });
        }

        /// <summary>A solid body picked as the custom body: its reference,
        /// name and footprint are stored.</summary>
        private void BodyPicked()
        {
            // A face of the body also counts; only solid bodies are accepted.
            var body = Selected(MarkBody).FirstOrDefault() as Body2
                ?? ((Selected(MarkBody).FirstOrDefault() as Face2)?.GetBody() as Body2);
            if (body == null) return;
            if (body.GetType() != (int)swBodyType_e.swSolidBody)
            { Show("The custom body must be a solid body.", important: true); return; }
            var (footprint, name) = BodyWriter.Describe(body);
            Settings.Body = BodyType.Custom;
            Settings.CustomBodyName = name;
            // Stored as a persistent reference in the settings; previews and builds resolve it
            // again and throw asking for a new pick when it no longer resolves.
            Settings.CustomBodyRef = _doc.Extension.GetPersistReference3(body) as byte[];
            Settings.CustomFootprint = footprint;
            _builder.Invalidate();
            Changed();
            ShowResult("Custom body: " + PageMessage.Brief(name, out string sub, LblPath),
                new[] { sub, "Hide it in SOLIDWORKS if it should not be visible itself" });
        }

        /// <summary>A 2D sketch picked as a generator: its curves are
        /// kept as copies (replacing those of the selected sketch
        /// generator, or as a new one).</summary>
        private void GenSketchPicked()
        {
            var obj = Selected(MarkGenSketch).FirstOrDefault();
            Sketch sk = (obj as Feature)?.GetSpecificFeature2() as Sketch
                ?? (obj as SketchSegment)?.GetSketch()
                ?? (obj as SketchPoint)?.GetSketch();
            if (sk == null) return;
            // 3D sketches are refused because the curves map from the sketch's X and Y.
            if (sk.Is3D())
            { Show("Pick a 2D sketch (a 3D sketch has no plane to map from).", important: true); return; }
            var (curves, name) = SketchShape.Read(sk);
            // When a sketch generator is selected in the panel and still in the list, its curves
            // are replaced; otherwise a new generator is named after the list count, so two
            // existing generators give "Sketch 3".
            var ed = _panel?.SelectedItem as GenSketch;
            if (ed != null && Settings.Generators.Contains(ed))
            {
                ed.SketchCurves = curves; ed.SketchName = name;
                _panel.ShowItem(ed);
                Changed();
            }
            else
            {
                var fresh = new GenSketch
                {
                    Name = $"Sketch {Settings.Generators.Count + 1}",
                    SketchCurves = curves, SketchName = name, Spacing = 4,
                };
                // With a panel, its AddGenerator takes the new generator; without one it goes
                // straight into the settings, Layout switches to Generative and Changed runs.
                if (_panel != null) _panel.AddGenerator(fresh);
                else { Settings.Generators.Add(fresh); Settings.Layout = PatternLayout.Generative; Changed(); }
            }
            _builder.Invalidate();
            ShowResult("Generator sketch: " + name, new[]
            {
                curves.Count + " curves",
                "Points on: Outline / Inside / Both in the Task Pane",
                "Pick it again after editing the sketch",
            });
        }

        /// <summary>A 2D sketch picked as the map sketch: kept copies of
        /// its curves (its X / Y are the canvas X / Y).</summary>
        private void SketchPicked()
        {
            var obj = Selected(MarkSketch).FirstOrDefault();
            Sketch sk = (obj as Feature)?.GetSpecificFeature2() as Sketch
                ?? (obj as SketchSegment)?.GetSketch()
                ?? (obj as SketchPoint)?.GetSketch();
            if (sk == null) return;
            if (sk.Is3D())
            { Show("Pick a 2D sketch (a 3D sketch has no plane to map from).", important: true); return; }
            var (curves, name) = SketchShape.Read(sk);
            Settings.SketchCurves = curves;
            Settings.SketchName = name;
            _builder.Invalidate();
            Changed();
            // Shows the panel's selected item again so it reflects the new sketch.
            _panel?.ShowItem(_panel.SelectedItem);
            ShowResult("Sketch: " + name, new[]
            {
                curves.Count + " curves",
                "Placement moves it",
                "Pick it again after editing it",
            });
        }

        /// <summary>Whether the Task Pane panel is shown (tests).</summary>
        internal bool HasPanel => _host != null;
        internal PathPanel PathPanel => _pathPanel;

        /// <summary>Test: the Draw faces outline button.</summary>
        internal void DrawOutlineForTest() { DrawOutline(); }
        internal PatternPanel Panel => _panel;

        /// <summary>Test harness: change a setting exactly as a box or
        /// panel edit would.</summary>
        internal void Change(Action<PatternSettings> change)
        {
            // Mirrors a box edit: mutate, invalidate the builder, then run the whole Changed
            // route, including the undo push.
            change(Settings);
            _builder.Invalidate();
            Changed();
        }

        /// <summary>Test: pick faces as selecting them in the model does,
        /// then analyse.</summary>
        internal void PickFacesForTest(List<Face2> faces)
        {
            Select(faces, MarkFaces);
            Analyse();
        }

        /// <summary>Test: replace the current selection with other faces
        /// and re-analyse.</summary>
        internal void ReplaceFacesForTest(List<Face2> faces)
        {
            // The clear runs under _busy so it raises no analysis; PickFacesForTest then selects
            // and analyses once.
            _busy = true;
            try { _doc.ClearSelection2(true); } finally { _busy = false; }
            PickFacesForTest(faces);
        }

        /// <summary>Whether the edited feature is rolled back. False when
        /// there is no feature to edit.</summary>
        internal bool EditRolledBack =>
            _feature != null && (((PartDoc)_doc).FeatureByName(_feature) as Feature)?.IsRolledBack() == true;

        /// <summary>Test harness: pick an object into a box ("shape",
        /// "sketch", "gensketch", "path", "target" or the body box) and run
        /// the page's handler for it.</summary>
        internal void PickForTest(string box, object o)
        {
            // An unknown box name falls to the body mark and the body box, the last case of each
            // chain.
            int mark = box == "shape" ? MarkShape : box == "sketch" ? MarkSketch
                : box == "gensketch" ? MarkGenSketch : box == "path" ? MarkPath : box == "target" ? MarkTarget : MarkBody;
            var data = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            data.Mark = mark;
            _busy = true;                 // the test calls the handler itself
            try
            {
                switch (o)
            {
                case Feature f: f.Select2(true, mark); break;
                case Body2 b: b.Select2(true, data); break;
                case SketchSegment g: g.Select4(true, data); break;    // a sketch line
                case Entity e: e.Select4(true, data); break;
            }
            }
            finally { _busy = false; }
            // _busy is false again, so the handler dispatches as for a real pick, with a count of
            // 1.
            OnSelectionboxListChanged(box == "shape" ? SelShape : box == "sketch" ? SelSketch
                : box == "gensketch" ? SelGenSketch : box == "path" ? SelPath : box == "target" ? SelTarget : SelBody, 1);
        }

        /// <summary>Test harness: the preview counts.</summary>
        internal int PreviewBodies => _preview.Count;
        internal int PreviewLines => _lines.Lines;
        internal int PreviewMarks => _lines.Marks;

        /// <summary>Line bodies currently on screen.</summary>
        internal int PreviewWires => _lines.Bodies;
        internal double PreviewWireSeconds => _lines.Seconds;

        // Full result: the lines preview, or the bodies as temporary
        // bodies.
        internal void ShowPreview()
        {
            // The old preview, the pending fast timer and the overlay go first, so only the full
            // result is on screen.
            ClearPreview();                       // the old preview off first
            _meshTimer?.Stop();
            _overlay?.Clear();
            if (Settings.PathMakesPoints)
            {
                // The Task Pane canvas draws the points live.
                Show("3D sketch points: the canvas (Task Pane) shows where they go along the path. OK writes them.");
                return;
            }
            // Path output that makes no feature is drawn by the canvas, so nothing is built here.
            if (!Settings.MakesFeature && _kind == PatternKind.Path)
            {
                Show("A 3D sketch pattern: the canvas (Task Pane) shows it exactly as it will be written. OK writes it.");
                return;
            }
            // Non-feature output previews as sketch lines and split-line output as split lines;
            // both return before any body is built.
            if (!Settings.MakesFeature)
            { ShowLinesPreview(split: false); return; }
            if (Settings.SplitsFaces)
            { ShowLinesPreview(split: true); return; }
            if (_feature != null && _kind == PatternKind.Path)
            { Show("While editing a Path feature, OK updates it (its curves cannot be read while this page is open)."); return; }
            // A new Path pattern previews through ShowPathPreview.
            if (_kind == PatternKind.Path) { ShowPathPreview(); return; }
            if (Settings.PathMakesPoints)
            {
                Show("3D sketch points: the canvas (Task Pane) shows where they go. OK writes them.");
                return;
            }
            var faces = SelectedFaces();
            if (faces.Count == 0) { Show("Select the faces to pattern.", important: true); return; }
            var psw = System.Diagnostics.Stopwatch.StartNew();
            // The body of the first selected face is the build target.
            var target = (Body2)faces[0].GetBody();
            Body2 custom = null;
            // A custom body that no longer resolves throws, and Guard shows the message on the
            // page.
            if (Settings.Body == BodyType.Custom)
            {
                custom = (Settings.CustomBodyRef == null ? null
                    : _doc.Extension.GetObjectByPersistReference3(Settings.CustomBodyRef, out _) as Body2)
                    ?? throw new InvalidOperationException(
                        "The custom body was not found: pick it again.");
            }
            // The build runs under a progress dialog.
            var result = new GenerateResult();
            // Relief outputs build a relief preview, Body output builds the bodies; both work on a
            // clone of the settings under a progress dialog, where Esc surfaces as
            // OperationCanceledException, which Guard reports as cancelled.
            object res = Settings.MakesRelief
                ? SwProgress.Run<object>(_app,
                    Settings.SplitsFaces ? "Split preview" : "Relief preview",
                    (p) => Generator.ReliefPreview(_app, faces, Settings.Clone(), result, p, p.Token))
                : SwProgress.Run<object>(_app, "Pattern Bodies preview",
                    (p) => Generator.BuildBodies(_app, faces, target, custom, Settings.Clone(), result, p, p.Token));
            // The build may return one body, a list or something else; each becomes a body
            // sequence, the last an empty one.
            IEnumerable<Body2> built = res is Body2 b ? new[] { b }
                : res is IEnumerable<object> list ? list.OfType<Body2>() : new Body2[0];
            foreach (var body in built)
            {
                // COLORREF: 0x00BBGGRR
                body.Display3(_doc, PreviewColor, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
                body.MaterialPropertyValues2 = new[] { 1.0, 0.85, 0.2, 0.6, 0.7, 0.3, 0.3, 0.0, 0.1 };
                _preview.Add(body);
            }
            // Left-out spots are marked after the bodies are shown, and the pull report goes to
            // the panel's list.
            string cut = MarkLeftOut(result);
            _panel?.ShowPull(result.Pull);
            _doc.GraphicsRedraw2();
            // Describes the relief output; the leading space and dash are trimmed where it becomes
            // a line of the message.
            string what = !Settings.MakesRelief ? ""
                : Settings.ShapesTo == ShapeOutput.Emboss
                    ? $" — raised {Settings.ReliefHeight:0.###} mm"
                    : Settings.ShapesTo == ShapeOutput.Deboss
                        ? $" — shown on the faces, cut {Settings.ReliefHeight:0.###} mm deep"
                        : " — the faces split along them";
            ShowResult(PageMessage.Headline("Preview", psw.Elapsed.TotalSeconds,
                    cut.Length > 0 ? "left out" : null),
                PageMessage.Tidy(new[] { cut.Length > 0 ? "⚠ " + cut.Trim() : null,
                        what.TrimStart(' ', '—') }
                    .Concat(PageMessage.Sentences(result.ToString()))),
                important: cut.Length > 0);
        }

        /// <summary>Bodies or shapes the build left out, shown as red
        /// marks on the faces. Returns the status addition ("" when there
        /// were none).</summary>
        private string MarkLeftOut(GenerateResult result)
        {
            // No spots returns "" so callers can test Length. Example: two spots with BodiesWord
            // "bodies" give " Red marks: where 2 bodies were left out."; one spot with any other
            // word gives "shape was".
            var spots = result.Bodies?.LeftOutAt;
            if (spots == null || spots.Count == 0) return "";
            _lines.Mark(_app, _doc, spots, MarkSize(), 0x0000FF, false);
            return $" Red marks: where {spots.Count} " +
                $"{(result.BodiesWord == "bodies" 
                    ? (spots.Count == 1 ? "body was" : "bodies were") 
                    : (spots.Count == 1 ? "shape was" : "shapes were"))} left out.";
        }

        /// <summary>The size of the marks in metres: a third of the
        /// pitch, kept between 0.5 and 3 mm.</summary>
        private double MarkSize()
        {
            // Example: Pitch 6 gives 2 mm, so 0.002 m; Pitch 12 gives 4, clamped to 3, so 0.003;
            // Pitch 0.9 gives 0.3, raised to 0.5, so 0.0005.
            return Math.Max(0.5, Math.Min(3, Settings.Pitch / 3)) / 1000.0;
        }

        /// <summary>The lines preview: split lines or the mapped sketch
        /// drawn as yellow lines (single points as marks).</summary>
        private void ShowLinesPreview(bool split)
        {
            var faces = SelectedFaces();
            if (faces.Count == 0) { Show("Select the faces to pattern.", important: true); return; }
            var psw = System.Diagnostics.Stopwatch.StartNew();
            var result = new GenerateResult();
            int marks = 0;
            if (split)
            {
                // The split pieces are computed on a clone under a progress dialog and drawn in
                // yellow.
                var pieces = SwProgress.Run(_app, "Split preview",
                    (p) => Generator.SplitPreview(_app, faces, Settings.Clone(),
                        result, p, p.Token));
                _lines.Draw(_app, _doc, pieces, 0x00FFFF, false);
            }
            else
            {
                var skLines = SwProgress.Run(_app, "Sketch preview",
                    (p) => Generator.SketchPreview(_app, faces, Settings.Clone(),
                        result, p, p.Token));
                // Polylines with two or more points are drawn as lines; single points become
                // marks, and any mark switches the wording from shapes to points.
                _lines.Draw(_app, _doc,
                    skLines.Where(q => q.Points.Length >= 2)
                        .Select(q => ((IList<Vec3>)q.Points, q.Closed)), 0x00FFFF, false);
                var dots = skLines.Where(q => q.Points.Length == 1)
                    .Select(q => q.Points[0]).ToList();
                if (dots.Count > 0)
                    _lines.Mark(_app, _doc, dots, MarkSize(), 0x00FFFF, false);
                marks = dots.Count;
            }
            _doc.GraphicsRedraw2();
            string shapes = split ? $"{result.ShapesDrawn} shape(s) to split"
                : marks > 0 ? $"{result.ShapesDrawn} point(s)" : $"{result.ShapesDrawn} shape(s)";
            ShowResult(PageMessage.Headline("Preview", psw.Elapsed.TotalSeconds, shapes),
                new[]
                {
                    result.HitLimit ? "⚠ Stopped at the 'Max shapes' limit" : null,
                    $"{shapes} in yellow",
                    result.ShapesMissed > 0
                        ? $"{result.ShapesMissed} missed the face" : null,
                    _lines.LeftOut > 0
                        ? $"{_lines.LeftOut} line(s) not shown" : null,
                }.Where(l => l != null).Concat(PageMessage.Sentences(result.MapperInfo)),
                important: result.HitLimit);
        }

        private void ShowPathPreview()
        {
            // The curves are read straight from the box; when no target body is found the build
            // throws and Guard shows it.
            var items = PathBodies.FromSelection(Selected(MarkPath), false);
            if (items.Count == 0) { Show("Pick the edges or sketch curves.", important: true); return; }
            var target = PathBodies.TargetOf(_doc, Settings, items)
                ?? throw new InvalidOperationException("Pick the target body.");
            Body2 custom = null;
            if (Settings.Body == BodyType.Custom)
            {
                custom = (Settings.CustomBodyRef == null ? null
                    : _doc.Extension.GetObjectByPersistReference3(Settings.CustomBodyRef, out _) as Body2)
                    ?? throw new InvalidOperationException("The custom body was not found: pick it again.");
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = new GenerateResult();
            var built = SwProgress.Run<object>(_app, "Pattern Path preview",
                (p) => PathBodies.Build(_app, items, target, custom, Settings.Clone(), result, p, p.Token));
            // Like the faces preview, one body or a list is accepted and shown as temporary
            // bodies.
            IEnumerable<Body2> bodies = built is Body2 one ? new[] { one }
                : built is IEnumerable<object> l ? l.OfType<Body2>() : new Body2[0];
            foreach (var b in bodies)
            {
                b.Display3(_doc, PreviewColor, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
                b.MaterialPropertyValues2 = new[] { 1.0, 0.85, 0.2, 0.6, 0.7, 0.3, 0.3, 0.0, 0.1 };
                _preview.Add(b);
            }
            _doc.GraphicsRedraw2();
            ShowResult(PageMessage.Headline("Preview", sw.Elapsed.TotalSeconds, null),
                PageMessage.Tidy(PageMessage.Sentences(result.ToString())));
        }

        /// <summary>A pull report row picked: its spots as red marks.</summary>
        private void PullRowPicked(PullReportRow row)
        {
            Guard(() =>
            {
                // Only the picked row's spots are shown: any earlier lines or marks are cleared
                // before the red marks.
                if (_released || row == null || row.At.Count == 0) return;
                if (_lines.Bodies > 0) _lines.Clear(_doc, false);
                _lines.Mark(_app, _doc, row.At, MarkSize(), 0x0000FF, false);
                _doc.GraphicsRedraw2();
                Show(string.Format("Red marks: {0} × {1}. {2}", row.Count, row.Text, row.Suggestion));
            });
        }

        /// <summary>The pull report: balloon + log.</summary>
        private void SayPull(GenerateResult result, string sketch = null)
        {
            var pull = result?.Pull;
            // Nothing is said when no shape was left out or built anyway.
            if (pull == null || pull.LeftOut + pull.BuiltAnyway == 0) return;
            // Example: one pull plane, 40 built, 3 left out, none built anyway, noun shape: "Along
            // the pull direction: 40 shape(s) built; 3 cannot leave the mould and were left out:"
            // then one bullet per row. The hint to tick a sketch or split option appears only when
            // neither exists and nothing was built anyway.
            string msg =
                string.Format("Along the pull direction{0}: {1} {2} built",
                    Settings.Pulls.Count > 1 ? "s" : "",
                    pull.Built, pull.Noun == "body" ? "bodies" : "shape(s)") +
                $"; {pull.LeftOut + pull.BuiltAnyway} cannot leave the mould and {(pull.BuiltAnyway > 0 ? "were built anyway" : "were left out")}:{Environment.NewLine}" +
                $"{ string.Join(Environment.NewLine, pull.Rows.Select(row => $"• { row.Count} × { row.Text}{Environment.NewLine}   { row.Suggestion}")) }" + Environment.NewLine + Environment.NewLine +
                (sketch != null ? "Their outlines are in the 3D sketch '" + sketch + "', to model them by hand. " : "") +
                (pull.SplitLines > 0 ? string.Format("The faces are split along {0} of their outlines. ", pull.SplitLines) : "") +
                (sketch == null && pull.SplitLines <= 0 && pull.BuiltAnyway == 0
                    ? "To model them by hand, tick 'Sketch what is left out' or 'Split lines for what is left out' (Pull direction). " : "") +
                "Edit the feature and press Full preview now to see where (red marks, the list in the Task Pane).";
            Log.Info("Pattern Mapper", msg.Replace(Environment.NewLine, " | "));
            // The log always gets the message; the message box is skipped when QuietPull or Quiet
            // is set.
            if (!QuietPull && !Quiet)
                _app.SendMsgToUser2(msg, (int)swMessageBoxIcon_e.swMbInformation,
                    (int)swMessageBoxBtn_e.swMbOk);
        }

        /// <summary>Shapes the build could not place at all, with the
        /// count and why — balloon + log, like the pull report.</summary>
        private void SayMissed(GenerateResult result)
        {
            // Only relief output that does not split faces reports missed shapes. Example: one
            // missed shape with no reason gives "1 shape could not be built and was left out."
            if (result == null || result.ShapesMissed <= 0
                || !Settings.MakesRelief || Settings.SplitsFaces) return;
            string msg = $"{result.ShapesMissed} shape" +
                $"{(result.ShapesMissed == 1 ? "" : "s")} could not be built and " +
                $"{(result.ShapesMissed == 1 ? "was" : "were")} left out" +
                (string.IsNullOrEmpty(result.MissedWhy) ? "."
                    : ": " + result.MissedWhy + ".") +
                Environment.NewLine + Environment.NewLine +
                "Edit the feature and press Full preview now to see where (red marks). " +
                "Shapes that run into each other become one large shape: " +
                "a smaller Size, or Overlaps = Shrink, keeps them apart.";
            Log.Warn("Pattern Mapper", msg.Replace(Environment.NewLine, " | "));
            if (!QuietPull && !Quiet)
                _app.SendMsgToUser2("Pattern Mapper: " + msg,
                    (int)swMessageBoxIcon_e.swMbWarning,
                    (int)swMessageBoxBtn_e.swMbOk);
        }

        private void ClearPreview()
        {
            // The pull list belongs to the built result on screen.
            _panel?.ShowPull(null);
            // Lines go first; then each body is hidden, a COMException from a body already gone is
            // ignored so the rest are still hidden, and one redraw follows.
            if (_lines.Bodies > 0) _lines.Clear(_doc, _preview.Count == 0);
            if (_preview.Count == 0) return;
            foreach (var body in _preview)
            {
                try { body.Hide(_doc); } catch (System.Runtime.InteropServices.COMException) { }
            }
            _preview.Clear();
            _doc.GraphicsRedraw2();
        }

        public void OnClose(int Reason)
        {
            // _ok is true only for the OK reason; every other close reason counts as cancel.
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            // The selections must be read before the page closes; a
            // failure here closes as Cancel.
            try
            {
                if (_ok)
                {
                    // Faces are captured for every case except a Path feature edit; path curves
                    // only for a new Path pattern.
                    if (_feature == null || _kind != PatternKind.Path)
                        _faceRefs = SelectedFaces()
                            .Select(f => _doc.Extension.GetPersistReference3(f)).ToList();
                }
                if (_ok && _feature == null && _kind == PatternKind.Path)
                    _pathRefs = Selected(MarkPath)
                        .Select(o => _doc.Extension.GetPersistReference3(o)).ToList();
            }
            catch (Exception ex)
            {
                _ok = false;
                Log.Warn("Pattern Mapper", "the selection could not be read at OK (the document is gone?): closed as Cancel", ex);
            }
        }

        public void AfterClose()
        {
            // A second call does nothing; the finally releases the page even if AfterCloseCore
            // throws, and the exception still propagates.
            if (_released) return;
            try { AfterCloseCore(); }
            finally
            {
                _released = true;
                PmpBuilder.DisposeHelpers(this);
                PmpBuilder.ReleasePage(this);
            }
        }

        private void AfterCloseCore()
        {
            // Cleared first so any timer tick still queued finds this page no longer current.
            Current = null;
            _meshTimer?.Dispose(); _meshTimer = null;
            _fullTimer?.Dispose(); _fullTimer = null;
            _overlay?.Dispose(); _overlay = null; _meshMapper = null; _meshFrames = null;
            ClearPreview();
            _fieldTimer?.Dispose();
            _host?.Dispose(); _host = null;
            // An outline request takes its own route (carry, draw, roll forward) and builds
            // nothing.
            if (_outlineToDraw != null) { DrawOutlineAfterClose(); return; }   // its own rebuild
            if (_reopenXml != null)
            {
                // For a new pattern the state is carried and xml set to null, so the reopened
                // OpenCore picks up the carried XML and faces; with a feature the XML is passed
                // directly.
                string xml = _reopenXml, feature = _feature;
                var app = _app;
                if (feature == null)
                {
                    // A mode switch of a brand-new pattern: the settings
                    // and faces are carried to the reopened page.
                    _carried = xml; _carriedFaces = _reopenFaces;
                    _carriedDoc = _doc.GetTitle();
                    _carriedRun = _run; _carriedRunSketch = _runSketch;
                    _carriedFeature = null; xml = null;
                }
                // A timer tick opens the page outside the close.
                var reopen = new System.Windows.Forms.Timer { Interval = 50 };
                reopen.Tick += (_, __) =>
                {
                    reopen.Stop(); reopen.Dispose();
                    try { Open(app, feature, xml); }
                    catch (Exception ex) { Log.Warn("Pattern Mapper", "reopening the page failed", ex); }
                };
                reopen.Start();
                return;
            }
            // A feature edit rolled its result back: replace it in place
            // or roll forward again.
            bool editingBodies = _feature != null && _kind != PatternKind.Path;
            if (!_ok)
            {
                // Cancel only rolls forward; nothing is built.
                if (_replaces != null || editingBodies) EndReplacing();
                return;
            }
            if (_kind == PatternKind.Path) { OkPath(); return; }
            // Different faces from the feature's own mean a replacement in its place; the same
            // faces update it in place.
            if (editingBodies && FeatureReplace.Changed(_faceRefs, _editKeys))
                _replaces = _feature;          // a genuinely new face selection
            // The same faces: the feature is updated in place.
            string surgical = _replaces == null ? _feature : null;
            // For an in-place update the tree is rolled forward before the build; faces stays
            // empty and the build receives Output, which names the feature.
            if (editingBodies && surgical != null)
                FeatureReplace.RollToEnd(_doc);
            try
            {
                if (_replaces != null)
                {
                    // A replacement must stay a feature: Body kind always is, the others need
                    // Emboss, Deboss or Split line.
                    if (_kind != PatternKind.Body && !Settings.MakesFeature)
                        throw new InvalidOperationException(
                            "'" + _replaces + "' stays a feature: keep Output at Emboss, Deboss or Split line.");
                    // Prepare runs before the build; _prepared tells the catch to Abort if
                    // anything later fails.
                    _next = FeatureReplace.Prepare(_doc, _replaces);
                    _prepared = true;
                }
                var faces = new List<Face2>();
                if (surgical == null)
                {
                    // Unresolvable references are dropped; with none left the OK is refused.
                    foreach (var r in _faceRefs ?? new List<object>())
                    {
                        var f = _doc.Extension.GetObjectByPersistReference3(r,
                            out int state) as Face2;
                        if (f != null) faces.Add(f);
                    }
                    if (faces.Count == 0)
                        throw new InvalidOperationException("Select the faces to pattern.");
                }
                if (_feature != null && !Settings.MakesFeature)
                    throw new InvalidOperationException(
                        "'" + _feature + "' stays a feature: keep Output at Emboss or Deboss (for a 3D sketch, run Pattern Mapper on the faces again).");
                // Pulling on with no plane picked is refused; these checks throw into the catch,
                // which aborts a prepared replacement, rolls forward and shows the message.
                if (Settings.PullOn && Settings.Pulls.Count == 0)
                    throw new InvalidOperationException(
                        "Along a pull direction: pick at least one reference plane in the Pull direction group (its normal is the direction).");
                // A run edit (opened against the sketch) can only rebuild
                // that same sketch.
                if (_run != null && Settings.MakesFeature)
                    throw new InvalidOperationException(
                        "This pattern lives in the 3D sketch '" + _runSketch
                        + "': keep Output at 3D sketch (for an emboss / deboss, run Pattern Mapper on the faces again).");
                SketchOutput previous = null;
                // A run edit writes into its own 3D sketch: a different open sketch is closed
                // first, and if no sketch is open then, the run's sketch is selected; previous
                // describes its existing output for the writer.
                if (_run != null && _kind != PatternKind.Body)
                {
                    // The writers edit the sketch open for editing: close
                    // any other open sketch, then select this run's sketch.
                    var run = ((PartDoc)_doc).FeatureByName(_runSketch) as Feature
                        ?? throw new InvalidOperationException("The 3D sketch '" + _runSketch + "' is gone.");
                    var sm = _doc.SketchManager;
                    var open = sm.ActiveSketch;
                    if (open != null && ((Feature)open).Name != _runSketch)
                    {
                        if (open.Is3D()) sm.Insert3DSketch(true); else sm.InsertSketch(true);
                    }
                    if (sm.ActiveSketch == null)
                    {
                        _doc.ClearSelection2(true);
                        run.Select2(false, -1);
                    }
                    previous = _run.Output(_doc.GetTitle(), _runSketch);
                }
                // Output is passed only for an in-place update; a new or replacing build gets null
                // and makes a new feature.
                var reqs = surgical == null ? null : Output;
                // The build runs under a progress dialog (Esc cancels).
                GenerateResult result = SwProgress.Run(_app, "Pattern Mapper",
                    (p) => Generator.Run(_app, _doc, faces, Settings, previous, reqs,
                        true, p, p.Token));
                // The mapped sketch remembers its settings and faces.
                if (_kind != PatternKind.Body && result.Output != null
                    && ((PartDoc)_doc).FeatureByName(result.Output.SketchName) is Feature produced)
                {
                    // The existing run is updated when the output went to its sketch, otherwise a
                    // new run is made; it stores the settings, the face references as Base64 and
                    // the output with the produced sketch.
                    var run = _run != null && result.Output.SketchName == _runSketch
                        ? _run : new MappedRun();
                    run.SettingsXml = Settings.ToXml();
                    run.Faces = (_faceRefs ?? new List<object>())
                        .OfType<byte[]>().Select(Convert.ToBase64String).ToList();
                    run.Take(result.Output);
                    if (!MappedSketches.Put(_app, _doc, produced, run, out string why))
                        Log.Warn("Pattern Mapper", why);
                }
                // The new feature takes the replaced one's place and name.
                if (_replaces != null)
                {
                    string created = result.Feature?.FeatureName
                        ?? throw new InvalidOperationException("no new feature was made.");
                    // Commit moves the new feature into the replaced one's place; a non-null
                    // unplaced means it could not be placed, and this is reported as a failure
                    // even though the new feature exists.
                    string unplaced = FeatureReplace.Commit(_doc, _replaces,
                                         created, _next, out string note);
                    _prepared = false;
                    if (unplaced != null)
                        throw new InvalidOperationException(
                            "The new feature '" + created + "' was made, but " + unplaced + ".");
                    // The result is reported under the replaced feature's name, which the new
                    // feature takes.
                    result.Feature.FeatureName = _replaces;
                    EndReplacing();
                    if (note != null)
                    {
                        Log.Warn("Pattern Mapper", note);
                        if (!Quiet) _app.SendMsgToUser2(
                            "Pattern Mapper: " + note,
                            (int)swMessageBoxIcon_e.swMbWarning,
                            (int)swMessageBoxBtn_e.swMbOk);
                        ReplaceNote = note;
                    }
                }
                _doc.GraphicsRedraw2();
                // LastResult prefixes the feature or sketch name when there is one.
                LastResult = (result.Feature != null ? $"'{result.Feature.FeatureName}': "
                    : result.Output != null ? $"'{result.Output.SketchName}': " : "") + result;
                // What was left out along the pull direction can be
                // sketched for modelling by hand.
                string copySketch = PullSketch.Update(
                    _doc, result.Feature?.FeatureName, Settings, result.Pull);
                if (copySketch != null) LastResult += " · left out: sketch '" + copySketch + "'";
                // The pull and missed-shape reports come last, once the result and any copy sketch
                // are final.
                SayPull(result, copySketch);
                SayMissed(result);
            }
            catch (Exception ex)
            {
                // The interactive feature stays rolled back and unchanged.
                if (_replaces != null)
                {
                    // Abort only when Prepare ran and Commit has not yet cleared _prepared; the
                    // rest of the tree is rolled forward either way.
                    if (_prepared) FeatureReplace.Abort(_doc, _replaces);
                    _prepared = false;
                    EndReplacing();
                }
                LastResult = "failed: " + ex.Message;
                Log.Warn("Pattern Mapper", "OK failed", ex);
                _app.SendMsgToUser2("Pattern Mapper: " + ex.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        /// <summary>The path pattern OK: points into a 3D sketch, or the
        /// Pattern Path feature.</summary>
        private void OkPath()
        {
            try
            {
                // A feature edit leaves items empty and passes Output, which names the feature to
                // update.
                var items = new List<PathBodies.Item>();
                if (_feature == null)
                {
                    // The curves captured at OK; a run edit with an empty
                    // pick keeps its original curves.
                    var curves = (_pathRefs ?? new List<object>())
                        .Select(r => r == null ? null
                            : _doc.Extension.GetObjectByPersistReference3(r, out _))
                        .Where(o => o != null).ToList();
                    // New picks win; a run edit with no resolvable pick falls back to the curves
                    // found at open, minus null entries.
                    items = curves.Count > 0 || _run == null
                        ? PathBodies.FromSelection(curves, false)
                        : (_pathItems ?? new List<PathBodies.Item>()).Where(i => i != null).ToList();
                    if (items.Count == 0) throw new InvalidOperationException("Pick the edges or sketch curves to place bodies along.");
                }
                // Points output goes to OkPathPoints; bodies output is refused for a run edit,
                // whose sketch holds points.
                if (Settings.PathMakesPoints) { OkPathPoints(items); return; }
                if (_run != null) throw new InvalidOperationException(
                    "These points live in the 3D sketch '" + _runSketch + "': keep Output at 3D sketch points (for bodies, start Pattern Mapper on the curves again).");
                if (_feature != null && Settings.PathMakesPoints)
                    throw new InvalidOperationException("'" + _feature + "' stays a feature: keep Output at Bodies.");
                var result = SwProgress.Run(_app, "Pattern Path",
                    (p) => PatternBodiesFeature.InsertOrUpdatePath(_app, _doc, items,
                        Settings, Output, p, p.Token));
                _doc.GraphicsRedraw2();
                LastResult = (result.Feature != null ? $"'{result.Feature.FeatureName}': " : "") + result;
            }
            catch (Exception ex)
            {
                LastResult = "failed: " + ex.Message;
                Log.Warn("Pattern Mapper", "OK failed", ex);
                _app.SendMsgToUser2("Pattern Mapper: " + ex.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        private void OkPathPoints(List<PathBodies.Item> items)
        {
            if (_feature != null)
                throw new InvalidOperationException("'" + _feature + "' stays a feature: keep Output at Bodies.");
            // The items' references are stored in the settings, which the run then saves as XML.
            Settings.PathItems = items.Select(i => i.Ref).ToList();
            SketchOutput previous = null;
            if (_run != null)
            {
                // A run edit writes into its own sketch: close any other
                // open sketch, then select this one.
                var run = ((PartDoc)_doc).FeatureByName(_runSketch) as Feature
                    ?? throw new InvalidOperationException("The 3D sketch '" + _runSketch + "' is gone.");
                var sm = _doc.SketchManager;
                var open = sm.ActiveSketch;
                if (open != null && ((Feature)open).Name != _runSketch)
                {
                    if (open.Is3D()) sm.Insert3DSketch(true); else sm.InsertSketch(true);
                }
                if (sm.ActiveSketch == null) { _doc.ClearSelection2(true); run.Select2(false, -1); }
                previous = _run.Output(_doc.GetTitle(), _runSketch);
            }
            else _doc.ClearSelection2(true);
            var result = SwProgress.Run(_app, "Pattern Path points", (p) => PathBodies.WritePoints(_app, 
                            _doc, items, Settings, previous, p, p.Token));
            // Close the sketch the points were written into.
            if (_doc.SketchManager.ActiveSketch != null) _doc.SketchManager.Insert3DSketch(true);
            // A path run stores an empty face list; the rest is kept as for a faces run.
            if (result.Output != null && ((PartDoc)_doc).FeatureByName(result.Output.SketchName) is Feature produced)
            {
                // The mapped sketch remembers its settings.
                var run = _run != null && result.Output.SketchName == _runSketch
                    ? _run : new MappedRun();
                run.SettingsXml = Settings.ToXml();
                run.Faces = new List<string>();
                run.Take(result.Output);
                if (!MappedSketches.Put(_app, _doc, produced, run, out string why))
                    Log.Warn("Pattern Mapper", why);
            }
            _doc.GraphicsRedraw2();
            // A missing output reports 0 points.
            LastResult = $"'{result.SketchName}': {result.Output?.PointIds.Count ?? 0} points" +
                (result.MapperInfo != null ? " · " + result.MapperInfo : "");
        }

        public void OnSelectionboxListChanged(int Id, int Count)
        {
            // Boxes filled by the page itself are ignored through _busy; a real pick removes the
            // full preview and is routed by box ID.
            Guard(() =>
            {
                if (_busy) return;
                ClearPreview();
                if (Id == SelFaces) Analyse();
                else if (Id == SelShape) ShapePicked();
                else if (Id == SelBody) BodyPicked();
                else if (Id == SelSketch) SketchPicked();
                else if (Id == SelGenSketch) GenSketchPicked();
                else if (Id == SelPlane) PlanePicked();
                else if (Id == SelPull) PullPicked();
                else if (Id == SelPath) AnalysePath();
                else if (Id == SelTarget) TargetPicked();
            });
        }

        /// <summary>The Pull direction box changed: the stored planes
        /// follow it.</summary>
        private void PullPicked()
        {
            // The stored planes are read back from the document's current pick.
            Settings.Pulls = PullPlanes.Picked(_doc);
            Changed();
        }

        /// <summary>Put the stored pull planes into the page's Pull
        /// direction box (when the page has one), without reacting to it.</summary>
        private void SyncPulls()
        {
            // Skipped when the mode has no Pull direction group, so there is no box to fill.
            if (_builder?.Group("65 Pull direction") == null) return;
            bool prev = _busy;
            _busy = true;
            try { PullPlanes.Sync(_doc, Settings.Pulls); }
            finally { _busy = prev; }
        }

        private void PlanePicked()
        {
            // An error text means the pick is unusable; it is shown and nothing changes.
            string error = ProjectionBox.Picked(_doc, Settings);
            if (error != null) { Show(error, important: true); return; }
            Changed();
        }

        /// <summary>The feature being replaced in place (edit only).</summary>
        internal string Replaces => _replaces;

        /// <summary>Put back the features that were rolled back for the
        /// edit; a failure is logged.</summary>
        private void EndReplacing()
        {
            // Used on cancel, after a replacement and on failure; an error is logged rather than
            // raised, so the close still completes.
            try { FeatureReplace.RollToEnd(_doc); }
            catch (Exception ex) { Log.Warn("Pattern Mapper", "rolling forward failed", ex); }
        }

        /// <summary>The outline loops waiting for the page to close before
        /// they are drawn as a new sketch.</summary>
        private List<Vec2[]> _outlineToDraw;
        internal static bool Quiet;

        /// <summary>The last button pressed on the open page (tests).</summary>
        internal static int LastButton;
        /// <summary>
        /// Needs the canvas outline; its loops are copied into arrays and the faces kept as
        /// references before the page closes.
        /// </summary>
        private void DrawOutline()
        {
            var outline = _panel?.Canvas.Outline;
            if (outline == null || outline.IsEmpty)
            {
                Show("Select the faces first.", important: true);
                return;
            }
            _outlineToDraw = outline.Loops.Select(l => l.ToArray()).ToList();
            _reopenFaces = SelectedFaces()
                .Select(f => _doc.Extension.GetPersistReference3(f)).ToList();
            Page.Close(false);                 // the drawing happens after the close
        }

        private void DrawOutlineAfterClose()
        {
            // The settings, faces, run and feature are carried in the statics, so the next
            // OpenCore for this document and feature resumes them.
            var loops = _outlineToDraw;
            // The edit is rolled back to the feature: remember the
            // settings and faces for the next open, and roll forward
            // after drawing.
            bool rolled = _feature != null && _kind != PatternKind.Path;
            _carried = Settings.ToXml();
            _carriedFaces = _reopenFaces;
            _carriedDoc = _doc.GetTitle();
            _carriedRun = _run; _carriedRunSketch = _runSketch;
            _carriedFeature = _feature;
            var doc = _doc;
            var app = _app;
            string again = _feature != null ? $"edit '{_feature}' again (Edit Feature)" : "open Pattern Mapper again";
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            // Drawing waits for a 50 ms timer after the close; on success a rolled-back feature
            // edit is rolled forward again.
            t.Tick += (_, __) =>
            {
                t.Stop();
                t.Dispose();
                try
                {
                    string name = WrapBuilder.DrawOutline(doc, loops, "Faces outline", true);
                    LastResult = $"outline '{name}'";
                    if (rolled) FeatureReplace.RollToEnd(doc);
                    if (!Quiet) app.SendMsgToUser2(
                        $"'{name}' is on the Front plane. Draw your curves right in it (the outline is construction geometry and fixed, so only your curves count), then {again} and pick it. The faces and settings are kept.",
                        (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                }
                catch (Exception ex)
                {
                    Log.Warn("Pattern Mapper", "drawing the outline failed", ex);
                    app.SendMsgToUser2("Pattern Mapper: " + ex.Message,
                        (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
            };
            t.Start();
        }

        private void Apply(int id, object value)
        {
            // Events raised by the page's own refresh are skipped; Changed runs only when the
            // builder reports it applied the value.
            if (_busy) return;
            if (_builder.Apply(id, value)) Changed();
        }

        public void OnNumberboxChanged(int Id, double Value) { Guard(() => Apply(Id, Value)); }
        public void OnCheckboxCheck(int Id, bool Checked) { Guard(() => Apply(Id, Checked)); }
        public void OnTextboxChanged(int Id, string Text) { Guard(() => Apply(Id, Text)); }
        public void OnComboboxSelectionChanged(int Id, int Item) { Guard(() => Apply(Id, (object)Item)); }
        public void OnButtonPress(int Id)
        {
            // Toggle buttons the builder handles become a checkbox event; other buttons are
            // recorded for tests and dispatched by ID.
            if (_builder != null && _builder.Pressed(Id, out bool on))
            { OnCheckboxCheck(Id, on); return; }
            LastButton = Id;
            Guard(() =>
            {
                if (Id == BtnPreview) ShowPreview();
                else if (Id == BtnOutline || Id == BtnGenOutline) DrawOutline();
            });
        }
        /// <summary>
        /// Undo and redo restore a whole settings snapshot; a null snapshot (nothing to undo) does
        /// nothing.
        /// </summary>
        public void OnUndo() { Guard(() => Restore(_undo.Undo())); }
        public void OnRedo() { Guard(() => Restore(_undo.Redo())); }

        private void Restore(string xml)
        {
            if (xml == null) return;
            // A new settings object replaces the old one; SyncPulls puts the restored planes into
            // the box before Changed(false) refreshes the page and re-points the panels.
            Settings = PatternSettings.FromXml(xml);
            _builder.Invalidate();
            SyncPulls();
            Changed(false);
        }

        /// <summary>Exceptions must not cross the COM boundary. A cancel
        /// (Esc) is reported as such, not as an error.</summary>
        private void Guard(Action a)
        {
            try { a(); }
            catch (OperationCanceledException)
            { Show("Cancelled (Esc)."); }
            catch (Exception ex)
            {
                Log.Error("Pattern Mapper", "page", ex);
                // Other errors go to the log with the full exception and show as an important
                // message.
                Show("Unexpected error (see the log): " + ex.Message, important: true);
            }
        }

        public bool OnPreview() { Guard(ShowPreview); return true; }
    public void OnListboxSelectionChanged(int Id, int Item) { }
    public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
    public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) { return true; }
    public void AfterActivation() { }
    /// <summary>
    /// Body and Path kinds open the pattern-bodies help topic, the others pattern-mapper; a failure
    /// is logged and true is still returned.
    /// </summary>
    public bool OnHelp() { try { SupportLinks.OpenDocs(_kind == PatternKind.Body || _kind == PatternKind.Path ? "pattern-bodies" : "pattern-mapper"); } catch (Exception ex) { Log.Warn("Help", "opening the documentation failed", ex); } return true; }
    public bool OnPreviousPage() { return false; }
    public bool OnNextPage() { return false; }
    public void OnWhatsNew() { }
    public bool OnTabClicked(int Id) { return true; }
    public void OnGroupExpand(int Id, bool Expanded) { }
    /// <summary>
    /// Group checkboxes are handled exactly like checkbox controls.
    /// </summary>
    public void OnGroupCheck(int Id, bool Checked) => OnCheckboxCheck(Id, Checked);
    public void OnOptionCheck(int Id) { }
    public void OnComboboxEditChanged(int Id, string Text) { }
    public void OnSelectionboxFocusChanged(int Id) { }
    public void OnSelectionboxCalloutCreated(int Id) { }
    public void OnSelectionboxCalloutDestroyed(int Id) { }
    public int OnActiveXControlCreated(int Id, bool Status) { return 0; }
    public void OnSliderPositionChanged(int Id, double Value) { }
    public void OnSliderTrackingCompleted(int Id, double Value) { }
    public bool OnKeystroke(int Wparam, int Message, int Lparam, int Id) { return false; }
    public void OnPopupMenuItem(int Id) { }
    public void OnPopupMenuItemUpdate(int Id, ref int retval) { }
    public void OnGainedFocus(int Id) { }
    public void OnLostFocus(int Id) { Guard(() => _builder.EndEdit(Id)); }   // commits a text box's pending typing
    public int OnWindowFromHandleControlCreated(int Id, bool Status) { return 0; }
    public void OnListboxRMBUp(int Id, int PosX, int PosY) { }
    }
}
