/*
 * The Retract Surface PropertyManager page, built like the Split Body page. The user picks open
 * edges or faces of one surface body; each pick keeps its own distance in the settings' items, and
 * a new pick takes the distance in the page's box. The settings' own groups come from PmpBuilder.
 * "Full preview now" shows what RetractFeature.Build makes of the picks. OK inserts the feature,
 * updates it in place when the picks are those it was opened with, or replaces it in its slot.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Carries one editing session from picking edges and faces to a retract feature in the model.
    /// OpenCore builds the controls, gathers the starting picks (the current selection for a new
    /// feature, or the edited feature's own selections read after rolling back before it), shows
    /// the page and selects those picks again under MarkPicks, which is how Picked finds them from
    /// then on. Every change of the picks or of a field runs Analyse, which rebuilds Settings.Items
    /// from the picks. A field change also clears the preview and pushes the settings XML onto the
    /// undo stack. At OK, OnClose stores the picks while they are still selected, and AfterClose
    /// inserts, updates in place or replaces the feature, then releases the page whatever happened.
    /// </summary>
    [ComVisible(true)]
    public class RetractPage : IPropertyManagerPage2Handler9
    {
        /// <summary>
        /// Control ids: GPicks and SelPicks go to AddGroupBox and AddControl2, and the callbacks
        /// compare their Id with SelPicks and BtnPreview to know which control fired.
        /// </summary>
        private const int GPicks = 1;
        private const int SelPicks = 2;
        private const int BtnPreview = 8;
        /// <summary>
        /// Selection mark shared by the selection box, Select and Picked, so entities selected
        /// under another mark are not taken as picks.
        /// </summary>
        private const int MarkPicks = 1;
        /// <summary>
        /// Colour given as is to Body2.Display3 for the preview bodies.
        /// </summary>
        private const int PreviewColor = 3398143;

        private const string Title = "Retract Surface";

        /// <summary>The page that is open now, or null.</summary>
        internal static RetractPage Current { get; private set; }

        /// <summary>
        /// Last text given to the page by Show or ShowResult; it is still kept after the page is
        /// released.
        /// </summary>
        internal string Message { get; private set; }

        /// <summary>Outcome of the last finished session.</summary>
        internal static string LastResult { get; private set; }

        internal RetractSettings Settings;
        internal PropertyManagerPage2 Page;

        private readonly SldWorks _app;
        private readonly ModelDoc2 _doc;
        private readonly string _feature;
        private readonly List<object> _controls = new List<object>();
        /// <summary>
        /// Holds settings XML snapshots: Reset once after opening, Push on each committed change,
        /// and Undo or Redo give back a snapshot or null.
        /// </summary>
        private readonly UndoStack _undo = new UndoStack();
        private readonly PageMessage _message = new PageMessage();
        /// <summary>
        /// Temporary bodies drawn by ShowPreview; ClearPreview hides them, and every change of
        /// picks or fields calls it, so a stale preview never stays on screen.
        /// </summary>
        private readonly List<Body2> _preview = new List<Body2>();
        private PmpBuilder _builder;
        /// <summary>
        /// True while the page itself selects or refreshes controls, so the callbacks that causes
        /// return at once instead of running Analyse or pushing an undo step.
        /// </summary>
        private bool _busy;
        private bool _ok;
        /// <summary>
        /// Persist references taken in OnClose, because AfterCloseCore runs after the page has
        /// closed and must find the entities again from these.
        /// </summary>
        private List<object> _pickRefs;
        /// <summary>
        /// Keys of the picks the edited feature was opened with, in pick order; they are compared
        /// with _okKeys to choose between updating in place and replacing.
        /// </summary>
        private List<string> _editKeys;
        private List<string> _okKeys;
        /// <summary>
        /// Set once AfterClose has run; it stops a second AfterClose and keeps RefreshAll and the
        /// messages away from a released page.
        /// </summary>
        private bool _released;
        /// <summary>
        /// Name of the feature being replaced; _next holds what FeatureReplace.Prepare returned for
        /// Commit, and _prepared is true only between Prepare and Commit, so the catch aborts only
        /// a replacement still under way.
        /// </summary>
        private string _replaces;
        private string _next;
        private bool _prepared;
        // One reader per body: the preview reuses what it has read of the surface.
        private RetractReader _reader;
        /// <summary>
        /// Body that _reader was made for; ShowPreview makes a new reader once the picks lie on
        /// another body.
        /// </summary>
        private Body2 _readerBody;

        /// <summary>
        /// Only stores its arguments; Create builds the controls, and OpenCore chooses the picks.
        /// </summary>
        private RetractPage(SldWorks app, ModelDoc2 doc, string feature, RetractSettings settings)
        {
            _app = app;
            _doc = doc;
            _feature = feature;
            Settings = settings;
        }

        /// <summary>
        /// Opens the page on the active part: a new feature off the current selection, or the
        /// feature <paramref name="feature"/> to edit with its stored settings.
        /// </summary>
        public static void Open(SldWorks app, string feature = null, string settingsXml = null)
        {
            // When OpenCore returns before showing the page, or throws before setting Current,
            // Current stays null, so the finally tells an edit that it failed to open.
            try { OpenCore(app, feature, settingsXml); }
            finally
            {
                // An edit that did not open must not leave the model rolled back.
                if (feature != null && Current == null)
                    FeatureReplace.OpenFailed(app, Title);
            }
        }

        private static void OpenCore(SldWorks app, string feature, string settingsXml)
        {
            // A page left as Current from an earlier session is handed to PmpBuilder.Abandon
            // before the new one takes its place.
            if (Current != null)
            {
                Log.Warn(Title, "an earlier page was still marked open; opening a new one");
                var stale = Current;
                Current = null;
                PmpBuilder.Abandon(stale, Title);
            }

            var doc = app.ActiveDoc as ModelDoc2;
            // With no active document the cast gives null and the check fails too, so this message
            // also covers that case.
            if (!(doc is PartDoc))
            {
                app.SendMsgToUser2("Retract Surface works in a part: open one and select the edges or faces of a surface body.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }

            // A new feature starts from default settings; an edit reads the feature's stored XML.
            var settings = settingsXml == null ? new RetractSettings() : RetractSettings.FromXml(settingsXml);
            var page = new RetractPage(app, doc, feature, settings);
            var picks = new List<object>();
            if (feature == null)
            {
                SelectionMgr sel = (SelectionMgr)doc.SelectionManager;
                // Mark -1 counts every selection whatever its mark; only edges and faces are kept
                // as picks.
                for (int i = 1; i <= sel.GetSelectedObjectCount2(-1); i++)
                {
                    object o = sel.GetSelectedObject6(i, -1);
                    if (o is Edge || o is Face2) picks.Add(o);
                }
            }
            else
            {
                // The picks can only be made again on the body before the feature.
                var existing = ((PartDoc)doc).FeatureByName(feature) as Feature;
                // Read before rolling back: only a feature that was live has its picks read,
                // otherwise the list stays empty and the user picks again.
                bool wasLive = existing != null && !existing.IsRolledBack();
                if (!FeatureReplace.RollBefore(doc, feature))
                    Log.Warn(Title, "could not roll back to before '" + feature + "'");
                if (wasLive)
                {
                    foreach (var r in page.FeaturePicks(existing))
                    {
                        // References that do not resolve to an edge or a face after the rollback
                        // are skipped, and err is not checked.
                        var o = doc.Extension.GetObjectByPersistReference3(r, out int err);
                        if (o is Edge || o is Face2) picks.Add(o);
                    }
                }
                // Keys of the picks that did resolve; if none did this is an empty list, so any
                // picks at OK differ from it and lead to a replacement.
                page._editKeys = page.KeysOf(picks);
            }

            // Controls are built and filled from Settings, then the model selection is cleared so
            // that only the page's own selections carry MarkPicks; Current is set before Show2 and
            // cleared again if Show2 fails.
            page.Create();
            page.RefreshAll();
            doc.ClearSelection2(true);
            Current = page;
            // On failure the page is abandoned and an edit is rolled forward; Open's finally still
            // calls FeatureReplace.OpenFailed because Current is null again.
            int showRc = page.Page.Show2(0);
            if (showRc != (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay)
            {
                Current = null;
                PmpBuilder.Abandon(page, Title);
                Log.Warn(Title, string.Format("SOLIDWORKS did not show the page (Show2 returned {0})", showRc));
                app.SendMsgToUser2(string.Format("{0}: SOLIDWORKS did not show the page (code {1}).", Title, showRc),
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                if (feature != null) FeatureReplace.RollToEnd(doc);
                return;
            }
            // Each Select fires OnSelectionboxListChanged; with _busy set those calls return, and
            // the single Analyse below runs after all picks are in.
            page._busy = true;
            try { foreach (var o in picks) page.Select(o); }
            finally { page._busy = false; }

            page.Analyse();
            // Reset runs after Analyse, so the first snapshot already holds the items SyncItems
            // made for the opening picks.
            page._undo.Reset(page.Settings.ToXml());
        }

        /// <summary>The persist references of the feature's own picked edges and faces.</summary>
        private List<object> FeaturePicks(Feature feature)
        {
            // Selections can only be read between AccessSelections and ReleaseSelectionAccess; the
            // finally releases access even when reading throws.
            var data = (MacroFeatureData)feature.GetDefinition();
            if (!data.AccessSelections(_doc, null))
                throw new InvalidOperationException("Cannot read the edges and faces of '" + _feature + "'.");
            try
            {
                data.GetSelections3(out object ents, out _, out _, out _, out _);
                return ((ents as object[]) ?? new object[0]).Where(o => o is Edge || o is Face2)
                    .Select(o => _doc.Extension.GetPersistReference3(o)).ToList();
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        /// <summary>
        /// Keys come out in pick order, so the same picks in another order do not count as equal.
        /// </summary>
        private List<string> KeysOf(IEnumerable<object> picks) =>
            picks.Select(o => FeatureReplace.KeyOf(_doc.Extension.GetPersistReference3(o))).ToList();

        private void Select(object o)
        {
            SelectData d = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            // This mark puts the entity into the page's selection box and lets Picked find it; the
            // true argument adds to the selection instead of replacing it.
            d.Mark = MarkPicks;
            ((Entity)o).Select4(true, d);
        }

        private List<object> Picked()
        {
            SelectionMgr sel = (SelectionMgr)_doc.SelectionManager;
            var list = new List<object>();
            for (int i = 1; i <= sel.GetSelectedObjectCount2(MarkPicks); i++)
            {
                object o = sel.GetSelectedObject6(i, MarkPicks);
                if (o is Edge || o is Face2) list.Add(o);
            }
            return list;
        }

        /// <summary>One item per pick, in pick order: a pick made before keeps its distance, a new one takes the box's.</summary>
        private void SyncItems(List<object> picks)
        {
            var items = Settings.Items;
            // Example: items A at 5 mm and B at 2 mm, picks now B and C with 3 mm in the box: the
            // items become B at 2 mm and C at 3 mm, and A's item is dropped.
            Settings.Items = picks.Select(o => items.FirstOrDefault(x => x.Is(o)) ?? RetractItem.Of(o, Settings.NewDistanceMm)).ToList();
        }

        private void Create()
        {
            int err = 0;
            // When editing, the title names the feature; a null page throws, and Open's finally
            // then handles the edit.
            IPropertyManagerPage2 pageIf = _app.CreatePropertyManagerPage(
                _feature != null ? Title + " (" + _feature + ")" : Title, 18563, this, ref err);
            if (pageIf == null)
                throw new InvalidOperationException(string.Format("SOLIDWORKS did not create the {0} page (error {1}).", Title, err));
            Page = (PropertyManagerPage2)pageIf;
            PmpBuilder.TitleIcon(Page, RetractFeature.Icon);

            const short left = (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge;
            const int shown = (int)swAddControlOptions_e.swControlOptions_Visible | (int)swAddControlOptions_e.swControlOptions_Enabled;
            _builder = new PmpBuilder(Page, 100);
            _builder.FollowTyping(_doc, OnNumberboxChanged);

            var g = (PropertyManagerPageGroup)Page.AddGroupBox(GPicks, "Edges and faces",
                (int)swGroupBoxOptions_e.swGroupBoxOptions_Expanded | (int)swGroupBoxOptions_e.swGroupBoxOptions_Visible);
            var box = (PropertyManagerPageSelectionbox)g.AddControl2(SelPicks,
                (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "Edges and faces", left, shown,
                "Open edges of one surface body, or its faces (their open edges). Each pick is retracted by the distance that was set when it was picked. " +
                "Editing: other picks replace the feature in its place at OK");
            box.SingleEntityOnly = false;
            box.Mark = MarkPicks;
            box.Height = 60;
            // Restricts the box to the same two kinds Picked keeps.
            box.SetSelectionFilters(new[] { (int)swSelectType_e.swSelEDGES, (int)swSelectType_e.swSelFACES });
            _builder.Place(g, box, 64);
            _controls.Add(box);
            // Only the distance for new picks is placed in this group; the other settings get
            // their own groups from AddGroups below.
            _builder.AddFieldsTo(g, typeof(RetractSettings), () => Settings, "NewDistanceMm");
            object preview = g.AddControl2(BtnPreview, (short)swPropertyManagerPageControlType_e.swControlType_Button,
                "Full preview now", left, shown, "Shows the retracted surface the feature will make; any change removes it again");
            _builder.Place(g, preview, PmpBuilder.RowButton);
            _controls.Add(preview);
            _controls.Add(g);

            _builder.AddGroups(typeof(RetractSettings), () => Settings, EditorScope.All);
        }

        private void RefreshAll()
        {
            if (_released) return;
            // Refreshing writes values into controls, which fires their change callbacks; _busy
            // makes Apply ignore them, and the earlier value is restored so a nested call leaves
            // an outer busy state in place.
            bool wasBusy = _busy; _busy = true;
            try { _builder.Refresh(); }
            finally { _busy = wasBusy; }
        }

        /// <summary>
        /// Order matters: the preview is cleared before it could show old settings, controls show
        /// the new values, then the snapshot is pushed unless this is an undo or redo, and the
        /// picks are analysed again.
        /// </summary>
        private void Changed(bool commit = true)
        {
            ClearPreview();
            RefreshAll();
            if (commit) _undo.Push(Settings.ToXml());
            Analyse();
        }

        private void Analyse()
        {
            try
            {
                var picks = Picked();
                SyncItems(picks);
                // With no single surface body, BodyOf gives the reason; it is shown as important
                // only when something is picked, so an empty box gets a quiet hint.
                var body = RetractFeature.BodyOf(_app, picks, out string why);
                if (body == null) { Show(why, picks.Count > 0); return; }
                int edges = picks.Count(o => o is Edge), faces = picks.Count - edges;
                // Example: two edges and one face at 2, 2 and 3 mm give "2 edge(s), 1 face(s)
                // picked" and "Distances: 2, 3 mm", as repeated distances appear once.
                ShowResult(string.Format("{0} edge(s), {1} face(s) picked", edges, faces),
                    new[] { "Distances: " + string.Join(", ", Settings.Items.Select(x => ObjectEditor.Format(x.DistanceMm)).Distinct()) + " mm",
                        "Full preview now: the retracted surface" });
            }
            catch (Exception e)
            {
                Log.Warn(Title, "analysis failed", e);
                Show("The picks could not be analysed: " + e.Message, true);
            }
        }

        /// <summary>
        /// After release a null page is passed, so the text is not written to a closed page.
        /// </summary>
        private void Show(string message, bool important) =>
            Message = _message.Say(_released ? null : Page, Title, message, important);

        private void ShowResult(string headline, IEnumerable<string> lines, bool important = false) =>
            Message = _message.Result(_released ? null : Page, headline, lines, important);

        internal int PreviewBodies => _preview.Count;

        internal void ShowPreview()
        {
            ClearPreview();
            var picks = Picked();
            SyncItems(picks);
            var body = RetractFeature.BodyOf(_app, picks, out string why);
            if (body == null) { Show(why, true); return; }
            // The cached reader is kept while the picks stay on the same body, so a repeated
            // preview does not read the surface again.
            if (_reader == null || _app.IsSame(body, _readerBody) != (int)swObjectEquality.swObjectSame)
            { _reader = new RetractReader(_app, body); _readerBody = body; }
            string info = null;
            // The build runs under a progress display; info comes back through the closure's out
            // argument, and each body made is drawn and remembered in _preview.
            List<Body2> made = SwProgress.Run(_app, Title + " preview", p =>
            {
                p.Report("retracting", 1, 2);
                return RetractFeature.Build(_app, body, picks, Settings, out info, out _, _reader);
            });
            foreach (var b in made)
            {
                b.Display3(_doc, PreviewColor, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
                _preview.Add(b);
            }
            ((IModelDoc2)_doc).GraphicsRedraw2();
            ShowResult(PageMessage.Brief("Preview: " + info, out string first, 31), new[] { first });
        }

        private void ClearPreview()
        {
            // Hiding a body can throw a COMException; it is ignored so the other bodies are still
            // hidden and the list is cleared.
            if (_preview.Count == 0) return;
            foreach (Body2 b in _preview)
                try { b.Hide(_doc); } catch (COMException) { }
            _preview.Clear();
            _doc.GraphicsRedraw2();
        }

        public void OnClose(int Reason)
        {
            // Any reason other than OK leaves _ok false, and AfterCloseCore then only rolls an
            // edit forward.
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            if (!_ok) return;
            // The picks are read while the page still holds its selection.
            var picks = Picked();
            SyncItems(picks);
            // References and keys are taken now, while the picked entities can still be read from
            // the selection.
            _pickRefs = picks.Select(o => _doc.Extension.GetPersistReference3(o)).ToList();
            _okKeys = KeysOf(picks);
        }

        public void AfterClose()
        {
            // The finally releases the page and sets _released even when AfterCloseCore throws, so
            // a second call does nothing.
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
            Current = null;
            ClearPreview();
            // A cancelled edit had the model rolled back before the feature at open; EndReplacing
            // rolls it forward again.
            if (!_ok)
            {
                if (_feature != null) EndReplacing();
                return;
            }
            // Other picks than those at open replace the feature in its slot; the same picks update it in place.
            if (_feature != null && (_editKeys == null || _okKeys == null || !_okKeys.SequenceEqual(_editKeys)))
                _replaces = _feature;
            // Update holds the feature name only for an in-place update; then the picks list stays
            // empty and only inserts resolve _pickRefs.
            string update = _replaces == null ? _feature : null;
            try
            {
                // An update first rolls the model forward; a replacement keeps the rollback and
                // prepares its slot.
                if (update != null) FeatureReplace.RollToEnd(_doc);
                if (_replaces != null)
                {
                    _next = FeatureReplace.Prepare(_doc, _replaces);
                    _prepared = true;
                }
                var picks = new List<object>();
                if (update == null)
                {
                    foreach (var r in _pickRefs ?? new List<object>())
                    {
                        var o = _doc.Extension.GetObjectByPersistReference3(r, out int err);
                        if (o != null) picks.Add(o);
                    }
                    // References that no longer resolve are dropped; with none left the throw is
                    // caught below, which aborts a prepared replacement and shows the message.
                    if (picks.Count == 0) throw new InvalidOperationException("Select the edges or faces to retract.");
                }

                var (name, info) = SwProgress.Run(_app, Title, p =>
                {
                    p.Report("building", 1, 2);
                    return RetractFeature.InsertOrUpdate(_app, _doc, picks, Settings, update);
                });

                if (_replaces != null)
                {
                    // Commit gives a failure text or null and, apart from that, a problem that is
                    // only reported; _prepared is cleared first so a later throw does not abort a
                    // committed replacement.
                    string failed = FeatureReplace.Commit(_doc, _replaces, name, _next, out string problem);
                    _prepared = false;
                    if (failed != null)
                        throw new InvalidOperationException("The new retract '" + name + "' was made, but " + failed + ".");
                    // The result is reported under the replaced feature's name.
                    name = _replaces;
                    EndReplacing();
                    if (problem != null)
                    {
                        Log.Warn(Title, problem);
                        _app.SendMsgToUser2(Title + ": " + problem, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                    }
                }
                _doc.GraphicsRedraw2();
                LastResult = "'" + name + "': " + info;
            }
            catch (Exception e)
            {
                // Abort runs only if Prepare succeeded, but the model is rolled forward in either
                // case.
                if (_replaces != null)
                {
                    if (_prepared) FeatureReplace.Abort(_doc, _replaces);
                    _prepared = false;
                    EndReplacing();
                }
                LastResult = "failed: " + e.Message;
                Log.Warn(Title, "OK failed", e);
                _app.SendMsgToUser2(Title + ": " + e.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        private void EndReplacing()
        {
            // Called from cleanup paths, so a failure is only logged and does not hide the error
            // being handled.
            try { FeatureReplace.RollToEnd(_doc); }
            catch (Exception e) { Log.Warn(Title, "rolling forward failed", e); }
        }

        // ---------------------------------------------------------------
        // IPropertyManagerPage2Handler9
        // ---------------------------------------------------------------

        public void OnSelectionboxListChanged(int Id, int Count)
        {
            Guard(() =>
            {
                // Ignores the page's own selections during opening and any other selection box.
                if (_busy || Id != SelPicks) return;
                ClearPreview();
                Analyse();
            });
        }

        private void Apply(int id, object value)
        {
            // Changed runs only when the builder reports it took the value for one of its fields.
            if (!_busy && _builder.Apply(id, value)) Changed();
        }

        public void OnNumberboxChanged(int Id, double Value) => Guard(() => Apply(Id, Value));
        public void OnCheckboxCheck(int Id, bool Checked) => Guard(() => Apply(Id, Checked));
        public void OnTextboxChanged(int Id, string Text) => Guard(() => Apply(Id, Text));
        public void OnComboboxSelectionChanged(int Id, int Item) => Guard(() => Apply(Id, Item));

        public void OnButtonPress(int Id) => Guard(() => { if (Id == BtnPreview) ShowPreview(); });

        public void OnUndo() => Guard(() => Restore(_undo.Undo()));
        public void OnRedo() => Guard(() => Restore(_undo.Redo()));

        /// <summary>
        /// Null means there is no step to go to. The restore replaces the Settings object, so the
        /// builder is invalidated and Changed skips the push, which would otherwise record the
        /// restored state as a new step.
        /// </summary>
        private void Restore(string xml)
        {
            if (xml == null) return;
            Settings = RetractSettings.FromXml(xml);
            _builder.Invalidate();
            Changed(commit: false);
        }

        /// <summary>A COM callback must not throw.</summary>
        private void Guard(Action a)
        {
            // Errors are logged and shown on the page instead of reaching the caller.
            try { a(); }
            catch (Exception e)
            {
                Log.Error(Title, "page", e);
                Show("Unexpected error (see the log): " + e.Message, true);
            }
        }

        public bool OnPreview()
        {
            // Returns true whether or not the preview could be built.
            Guard(ShowPreview);
            return true;
        }

        public bool OnHelp()
        {
            // A failure to open the documentation is only logged.
            try { SupportLinks.OpenDocs("retract-surface"); }
            catch (Exception e) { Log.Warn("Help", "opening the documentation failed", e); }
            return true;
        }

        public void OnLostFocus(int Id) => Guard(() => _builder.EndEdit(Id));

        // --- Unused notifications. ---
        public void OnListboxSelectionChanged(int Id, int Item) { }
        public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
        /// <summary>
        /// Accepts every selection; the box's filters already limit it to edges and faces.
        /// </summary>
        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) => true;
        public void AfterActivation() { }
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
        public int OnWindowFromHandleControlCreated(int Id, bool Status) => 0;
        public void OnListboxRMBUp(int Id, int PosX, int PosY) { }
    }
}
