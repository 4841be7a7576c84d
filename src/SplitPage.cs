using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The Split Body PropertyManager page: split a body into surface bodies,
    /// each with its own colour. Applies to the active part; <see cref="Open"/>
    /// opens it.
    /// </summary>
    [ComVisible(true)]
    public class SplitPage : IPropertyManagerPage2Handler9
    {
        // SOLIDWORKS coordinates selections with handlers by numeric ID.
        private const int GSplit = 1;
        private const int SelBody = 2;
        private const int SelFaces = 3;
        private const int BtnPreview = 8;

        // selection marks
        private const int MarkFaces = 1;
        private const int MarkBody = 2;

        private const string Title = "Split Body";

        // Preview colours, repeated when there are more surface bodies than
        // colours.
        private static readonly int[] PreviewColors =
        {
            3398143, 14721088, 6340704, 4219104, 12607680, 4243648
        };

        /// <summary>The page that is open now, or null.</summary>
        internal static SplitPage Current { get; private set; }

        /// <summary>What the audit tests read back: the next message shown.</summary>
        internal string Message { get; private set; }

        /// <summary>Outcome of the last finished session.</summary>
        internal static string LastResult { get; private set; }

        /// <summary>The settings being edited.</summary>
        internal SplitSettings Settings;

        /// <summary>The PropertyManager page, for the audit tests.</summary>
        internal PropertyManagerPage2 Page;

        private readonly SldWorks _app;
        private readonly ModelDoc2 _doc;
        private readonly string _feature;
        private readonly List<object> _controls = new List<object>();
        private readonly UndoStack _undo = new UndoStack();
        private readonly List<object> _featureFaces = new List<object>();
        private readonly PageMessage _message = new PageMessage();
        private readonly List<Body2> _preview = new List<Body2>();
        private PmpBuilder _builder;
        private bool _busy;
        private bool _ok;
        private object _bodyRef;
        private List<object> _faceRefs;
        // selection keys when the page opened (Edit): OK with nothing changed
        // edits the feature in place instead of replacing it.
        private List<string> _editKeys;
        // the feature's own input body
        private object _featureBody;
        private List<string> _okKeys;
        // the page has already been let go; AfterClose then does nothing more
        private bool _released;
        // the edited feature whose slot the new Split feature is kept in
        // (null = update in place, or insert at the end)
        private string _replaces;
        // with _replaces: the renamed source is left for Abort when a write fails
        private string _next;
        private bool _prepared;

        private SplitPage(SldWorks app, ModelDoc2 doc, string feature,
            SplitSettings settings)
        {
            _app = app;
            _doc = doc;
            _feature = feature;
            Settings = settings;
        }

        /// <summary>
        /// Opens the page on the active part. 
        /// <paramref name="feature"/> names an existing feature to edit;
        /// null for a new feature off the current selection.
        /// </summary>
        public static void Open(SldWorks app, string feature = null,
            string settingsXml = null)
        {
            try { OpenCore(app, feature, settingsXml); }
            finally
            {
                // Open's backstop: when an edit was asked for and no page ended up current (an
                // exception, a part not active, Show2 refusing), FeatureReplace hears of it so the
                // roll-back taken for the edit does not stay behind.
                if (feature != null && Current == null)
                    FeatureReplace.OpenFailed(app, Title);
            }
        }

        /// <summary>The work of <see cref="Open"/>, behind its backstop.</summary>
        private static void OpenCore(SldWorks app, string feature,
            string settingsXml = null)
        {
            if (Current != null)
            {
                // A page that never closed and was not cleaned up (a crash, a
                // raised dialog): replace it rather than block the button.
                Log.Warn(Title, "an earlier page was still marked open; opening a new one");
                var stale = Current;
                Current = null;
                PmpBuilder.Abandon(stale, Title);
            }

            var doc = app.ActiveDoc as ModelDoc2;
            if (!(doc is PartDoc))
            {
                app.SendMsgToUser2("Split Body works in a part: open one and select the body.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                // No Abort: the message says why nothing opened, and Abort's own MessageBox may
                // be swallowed while SOLIDWORKS finishes the click, so the note could be lost.
                return;
            }

            var settings = settingsXml == null ? new SplitSettings()
                : SplitSettings.FromXml(settingsXml);
            var faces = new List<Face2>();
            Body2 body = null;

            var page = new SplitPage(app, doc, feature, settings);
            if (feature == null)
            {
                // New feature: pick up what the user has selected right now.
                SelectionMgr sel = (SelectionMgr)doc.SelectionManager;
                // Mark -1 counts and reads every selection regardless of its mark.
                for (int i = 1; i <= sel.GetSelectedObjectCount2(-1); i++)
                {
                    object o = sel.GetSelectedObject6(i, -1);
                    if (o is Face2 f)
                        faces.Add(f);
                    else if (o is Body2 b && body == null)
                        body = b;
                }
                // With faces but no body picked, the first face's body is used, and faces on any
                // other body are dropped by the filter below.
                if (body == null && faces.Count > 0)
                    body = (Body2)faces[0].GetBody();
                if (body != null)
                    faces = faces.Where(f => app.IsSame(f.GetBody(), body) == 1).ToList();
            }
            else
            {
                // Existing feature: roll back to just before it - faces can only
                // be picked on the body before its own features (SOLIDWORKS help,
                // "Specifying Selection Entities To Roll Back To") - and talk
                // about the picks it made.
                var existing = ((PartDoc)doc).FeatureByName(feature) as Feature;
                // Only a feature that was live before the roll-back has inputs worth reading;
                // reading selections from a feature that is rolled back, or missing, is skipped
                // and the page opens with no picks.
                bool wasLive = existing != null && !existing.IsRolledBack();
                if (!FeatureReplace.RollBefore(doc, feature))
                    Log.Warn(Title, "could not roll back to before '" + feature + "'");
                if (wasLive) page.ReadFeatureInputs();

                if (page._featureBody != null)
                {
                    int err;
                    var b = doc.Extension.GetObjectByPersistReference3(
                        page._featureBody, out err) as Body2;
                    if (b != null) body = b;
                }
                foreach (var r in page._featureFaces)
                {
                    int err;
                    var f = doc.Extension.GetObjectByPersistReference3(r, out err) as Face2;
                    if (f != null) faces.Add(f);
                }

                // Keys taken at open are compared with the keys taken at OK; equal lists mean the
                // feature is updated in place instead of replaced.
                page._editKeys = page.KeysOf(body, faces);
            }

            page.Create();
            page.RefreshAll();
            // The selection is cleared before Show2 so that only the marked picks made below fill
            // the boxes.
            doc.ClearSelection2(true);
            // Current is set before Show2 so the Open backstop sees a page; it is reset when Show2
            // fails.
            Current = page;
            int showRc = page.Page.Show2(0);
            if (showRc != (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay)
            {
                Current = null;
                PmpBuilder.Abandon(page, Title);
                Log.Warn(Title, string.Format("SOLIDWORKS did not show the page (Show2 returned {0})", showRc));
                app.SendMsgToUser2(string.Format("{0}: SOLIDWORKS did not show the page (code {1}).", Title, showRc),
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                if (feature != null)
                    FeatureReplace.RollToEnd(doc);
                return;
            }
            // _busy keeps the selection callbacks fired by these Select calls from running Analyse
            // once per pick; Analyse runs once afterwards.
            page._busy = true;
            try
            {
                if (body != null)
                    page.Select(body, MarkBody);
                foreach (var f in faces) page.Select(f, MarkFaces);
            }
            finally { page._busy = false; }

            page.Analyse();
            // The undo history starts from the settings shown at open, so undo never steps back
            // past them.
            page._undo.Reset(page.Settings.ToXml());
        }

        /// <summary>
        /// The feature's own input selections, whatever has been rolled back
        /// after it.
        /// </summary>
        private void ReadFeatureInputs()
        {
            var feature = (((PartDoc)_doc).FeatureByName(_feature) as Feature)
                ?? throw new InvalidOperationException(
                    "'" + _feature + "' no longer exists.");
            var data = (MacroFeatureData)feature.GetDefinition();
            // AccessSelections must be paired with ReleaseSelectionAccess, hence the finally.
            if (!data.AccessSelections(_doc, null))
                throw new InvalidOperationException(
                    "Cannot read the body of '" + _feature + "'.");
            try
            {
                // The feature's own input selections, not whatever is rolled
                // back after it.
                var body = data.EditBody
                    ?? (data.EditBodies as object[])?.OfType<Body2>().FirstOrDefault();
                if (body != null)
                    _featureBody = _doc.Extension.GetPersistReference3(body);
                data.GetSelections3(out object ents, out _, out _, out _, out _);
                var faces = (ents as object[])?.OfType<Face2>().ToList() ?? new List<Face2>();
                var data_settings = SplitSettings.FromXml(Xml(data));
                // Resolve may return null; the faces as read are then kept.
                faces = FeatureChecks.Resolve(faces, data_settings.FaceSignature,
                    body, _doc) ?? faces;
                foreach (var f in faces)
                    _featureFaces.Add(_doc.Extension.GetPersistReference3(f));
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        private static string Xml(MacroFeatureData data)
        {
            data.GetStringByName("Settings", out string xml);
            return xml;
        }

        /// <summary>
        /// The page's own bookkeeping for the picked selection: the base name
        /// (body or faces) plus a stable key for each input, for the Edit
        /// rebuild between open and OK.
        /// </summary>
        private List<string> KeysOf(Body2 body, IEnumerable<Face2> faces) =>
            new[] { "body:" + (body == null ? ""
                    : FeatureReplace.KeyOf(_doc.Extension.GetPersistReference3(body))) }
                .Concat(faces.Select(f =>
                    FeatureReplace.KeyOf(_doc.Extension.GetPersistReference3(f)))).ToList();

        private void Select(object o, int mark)
        {
            SelectData d = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            d.Mark = mark;
            switch (o)
            {
                case Body2 b: b.Select2(true, d); break;
                case Entity e: e.Select4(true, d); break;
            }
        }

        private Body2 SelectedBody()
        {
            SelectionMgr sel = (SelectionMgr)_doc.SelectionManager;
            // A face in the body box stands for its body.
            for (int i = 1; i <= sel.GetSelectedObjectCount2(MarkBody); i++)
            {
                object o = sel.GetSelectedObject6(i, MarkBody);
                if (o is Body2 b) return b;
                if (o is Face2 f) return (Body2)f.GetBody();
            }
            return null;
        }

        private List<Face2> SelectedFaces()
        {
            SelectionMgr sel = (SelectionMgr)_doc.SelectionManager;
            var list = new List<Face2>();
            for (int i = 1; i <= sel.GetSelectedObjectCount2(MarkFaces); i++)
                if (sel.GetSelectedObject6(i, MarkFaces) is Face2 f) list.Add(f);
            return list;
        }

        /// <summary>
        /// The body the splits act on: the picked one, else the faces' body
        /// (faces are special bodies and cannot be selected on their own).
        /// </summary>
        private Body2 BodyOrFacesBody(List<Face2> faces)
        {
            var body = SelectedBody();
            if (body == null && faces.Count > 0)
                body = (Body2)faces[0].GetBody();
            return body;
        }

        private void Create()
        {
            int err = 0;
            int bits = 18563;
            // Editing shows the feature's name in the title.
            IPropertyManagerPage2 pageIf = _app.CreatePropertyManagerPage(
                _feature != null ? "Split Body (" + _feature + ")" : Title,
                bits, this, ref err);
            if (pageIf == null)
                throw new InvalidOperationException(string.Format(
                    "SOLIDWORKS did not create the {0} page (error {1}).", Title, err));
            Page = (PropertyManagerPage2)pageIf;
            PmpBuilder.TitleIcon(Page, 10);

            const short leftPlain = (short)swPropertyManagerPageControlLeftAlign_e
                .swControlAlign_LeftEdge;
            _builder = new PmpBuilder(Page, 100);
            _builder.FollowTyping(_doc, OnNumberboxChanged);

            var body = (PropertyManagerPageGroup)Page.AddGroupBox(GSplit,
                "Body and faces",
                (int)swGroupBoxOptions_e.swGroupBoxOptions_Expanded |
                (int)swGroupBoxOptions_e.swGroupBoxOptions_Visible);
            const int shown = (int)swAddControlOptions_e.swControlOptions_Visible |
                (int)swAddControlOptions_e.swControlOptions_Enabled;
            var bodyBox = (PropertyManagerPageSelectionbox)body.AddControl2(
                SelBody,
                (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
                "Body", leftPlain, shown,
                "The solid or surface body to split into surface bodies. " +
                "Editing: another body picked here replaces the feature in its " +
                "place at OK");
            bodyBox.SingleEntityOnly = true;
            bodyBox.Mark = MarkBody;
            bodyBox.Height = 20;
            // Solid and surface bodies.
            bodyBox.SetSelectionFilters(new int[]
                { (int)swSelectionType_e.swSelSOLIDBODIES,
                  (int)swSelectionType_e.swSelSURFACEBODIES });
            _builder.Place(body, bodyBox, 24);
            _controls.Add(bodyBox);

            var faceBox = (PropertyManagerPageSelectionbox)body.AddControl2(
                SelFaces,
                (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
                "Faces", leftPlain, shown,
                "Optional. None: one surface body per face. Faces picked: each " +
                "connected group of them becomes one surface body, and the rest " +
                "of the body one more (one per piece where the picked faces cut " +
                "it apart)");
            faceBox.SingleEntityOnly = false;
            // Faces are picked under a click on this box.
            faceBox.Mark = MarkFaces;
            faceBox.Height = 60;
            faceBox.SetSelectionFilters(new int[]
                { (int)swSelectionType_e.swSelFACES });
            PmpBuilder.FacePicture(faceBox);
            _builder.Place(body, faceBox, 64);
            _controls.Add(faceBox);

            // Render and count the surface bodies once, on demand: composing
            // them for the live analysis is the slow step, so OnChange does not
            // do it.
            object preview = body.AddControl2(BtnPreview,
                (short)swPropertyManagerPageControlType_e.swControlType_Button,
                "Full preview now", leftPlain, shown,
                "Shows the surface bodies the feature will make, each in its " +
                "own colour; any change removes them again");
            _builder.Place(body, preview, PmpBuilder.RowButton);
            _controls.Add(preview);

            _controls.Add(body);

            _builder.AddGroups(
                typeof(SplitSettings),
                () => Settings, EditorScope.All);
        }

        private void RefreshAll()
        {
            if (_released) return;
            // _busy is restored, not cleared, so a refresh inside another busy section does not
            // end it early.
            bool wasBusy = _busy; _busy = true;
            try { _builder.Refresh(); }
            finally { _busy = wasBusy; }
        }

        private void Changed(bool commit = true)
        {
            // Any change removes the preview, since it no longer matches the settings.
            ClearPreview();
            RefreshAll();
            // Undo and redo pass commit false, so restoring a state does not push it onto the
            // stack again.
            if (commit) _undo.Push(Settings.ToXml());
            Analyse();
        }

        /// <summary>
        /// Counts the surface bodies the feature would make (cheap: wires and
        /// Euler operators, no composition) and reports it. Reports the reason
        /// where a clear split is impossible for the current body and faces.
        /// </summary>
        private void Analyse()
        {
            try
            {
                var faces = SelectedFaces();
                var body = BodyOrFacesBody(faces);
                if (body == null)
                {
                    Show("Select the body to split (and, if you like, the faces to keep together).", false);
                    return;
                }
                // Faces from another body make the split undefined, so the count is not attempted.
                if (faces.Any(f => _app.IsSame(f.GetBody(), body) != (int)swObjectEquality.swObjectSame))
                {
                    Show("Some picked faces are not on the body: pick faces of the body in the Body box.", true);
                    return;
                }
                SplitFeature.Groups(_app, body, faces,
                    out List<Face2> _, out string info);
                // Brief cuts the information to its first part, with a limit of 31, and hands back
                // the first line for the list.
                ShowResult(PageMessage.Brief(info, out string first, 31),
                    new[] { first, Settings.KeepOriginal ? "The body is kept" : null });
            }
            catch (Exception e)
            {
                Log.Warn(Title, "analysis failed", e);
                Show("The body could not be analysed: " + e.Message, true);
            }
        }

        private void Show(string message, bool important) =>
            Message = _message.Say(_released ? null : Page, Title, message, important);

        private void ShowResult(string headline, IEnumerable<string> lines,
            bool important = false) =>
            Message = _message.Result(_released ? null : Page, headline, lines, important);

        /// <summary>Applies a setting change from the audit tests.</summary>
        internal void Change(Action<SplitSettings> change)
        {
            change(Settings);
            Changed();
        }

        /// <summary>What the "Full preview now" button does, for the audit tests.</summary>
        internal void ClickPreviewForTest() => OnButtonPress(BtnPreview);

        /// <summary>Picks a body/faces by script and analyses them.</summary>
        internal void PickForTest(Body2 body, IEnumerable<Face2> faces)
        {
            _busy = true;
            try
            {
                _doc.ClearSelection2(true);
                if (body != null) Select(body, MarkBody);
                foreach (var f in faces ?? Enumerable.Empty<Face2>())
                    Select(f, MarkFaces);
            }
            finally { _busy = false; }
            ClearPreview();
            Analyse();
        }

        /// <summary>True while the target feature is rolled back - the page is editing.</summary>
        internal bool EditRolledBack =>
            _feature != null && (((PartDoc)_doc).FeatureByName(_feature) as Feature)
                ?.IsRolledBack() == true;

        /// <summary>The feature this page replaced when it was opened, or null.</summary>
        internal string Replaces => _replaces;

        /// <summary>How many preview bodies are shown now, for the audit tests.</summary>
        internal int PreviewBodies => _preview.Count;

        internal void ShowPreview()
        {
            ClearPreview();
            var faces = SelectedFaces();
            var body = BodyOrFacesBody(faces);
            if (body == null) { Show("Select the body to split.", true); return; }
            string info = null;
            List<Body2> made = SwProgress.Run(_app, "Split Body preview",
                p =>
                {
                    p.Report("splitting", 1, 2);
                    return SplitFeature.Build(_app, body, faces, out info);
                });
            for (int i = 0; i < made.Count; i++)
            {
                // Colours repeat cyclically: with 6 colours, body 7 (index 6) takes the first
                // colour again.
                made[i].Display3(_doc, PreviewColors[i % PreviewColors.Length],
                    (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
                _preview.Add(made[i]);
            }
            ((IModelDoc2)_doc).GraphicsRedraw2();
            // The text after " from " becomes a second line starting "From"; the + 5 skips " from"
            // and keeps the space before the rest. Without " from " the whole text is the
            // headline.
            int bodiesAt = info.IndexOf(" from ", StringComparison.Ordinal);
            ShowResult("Preview: " + (bodiesAt > 0 ? info.Substring(0, bodiesAt) : info),
                new[] { bodiesAt > 0 ? "From" + info.Substring(bodiesAt + 5) : null });
        }

        private void ClearPreview()
        {
            // Nothing to hide means no redraw either.
            if (_preview.Count == 0) return;
            foreach (Body2 b in _preview)
                try { b.Hide(_doc); } catch (COMException) { }
            _preview.Clear();
            _doc.GraphicsRedraw2();
        }

        /// <summary>
        /// Records how the page closed and, on OK, the picks that
        /// <see cref="AfterClose"/> builds the feature from.
        /// </summary>
        public void OnClose(int Reason)
        {
            // The picks are read here, while the page still holds its selection; in AfterClose it
            // has already gone.
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            if (!_ok)
                return;

            // Snapshot before the page (and its selection) goes away, so OK
            // applies to exactly what is picked now. Keys for the Edit rebuild.
            var faces = SelectedFaces();
            var body = BodyOrFacesBody(faces);
            _bodyRef = body == null ? null
                : _doc.Extension.GetPersistReference3(body);
            _faceRefs = faces.Select(f =>
                _doc.Extension.GetPersistReference3(f)).ToList();
            _okKeys = KeysOf(body, faces);
        }

        public void AfterClose()
        {
            // AfterClose runs only once, even if SOLIDWORKS calls it again.
            if (_released) return;
            try { AfterCloseCore(); }
            finally
            {
                // Released even when the core throws, so the page never stays half open.
                _released = true;
                PmpBuilder.DisposeHelpers(this);
                PmpBuilder.ReleasePage(this);
            }
        }

        private void AfterCloseCore()
        {
            // Current is cleared first, so a new Open during the OK work does not treat this page
            // as stale.
            Current = null;
            ClearPreview();

            if (!_ok)
            {
                // A cancelled edit rolls the model forward again, since opening rolled it back.
                if (_feature != null) EndReplacing();
                return;
            }

            // Editing: picks other than those at open replace the feature in
            // its slot; the same picks update it in place.
            if (_feature != null && (_editKeys == null || _okKeys == null
                || !_okKeys.SequenceEqual(_editKeys)))
                _replaces = _feature;

            // OK writes the feature. An in-place update first walks the model
            // forward again.
            string update = _replaces == null ? _feature : null;
            try
            {
            // The model is rolled forward before an in-place update because the page opened rolled
            // back to just before the feature.
            if (update != null)
                FeatureReplace.RollToEnd(_doc);
            if (_replaces != null)
            {
                // _prepared records that Prepare has run, so the catch below calls Abort only for
                // a replacement that was actually staged; a failure inside Prepare itself leaves
                // nothing to abort.
                _next = FeatureReplace.Prepare(_doc, _replaces);
                _prepared = true;
            }

            Body2 body = null;
            var faces = new List<Face2>();
            if (update == null)
            {
                if (_bodyRef != null)
                {
                    int err;
                    var b = _doc.Extension.GetObjectByPersistReference3(
                        _bodyRef, out err) as Body2;
                    if (b != null) body = b;
                }
                foreach (var r in _faceRefs ?? new List<object>())
                {
                    int err;
                    var f = _doc.Extension.GetObjectByPersistReference3(r, out err) as Face2;
                    if (f != null) faces.Add(f);
                }
                // Persist references can fail to resolve after the model changes, so the picks
                // taken at OK are checked again here; with neither body nor faces there is nothing
                // to split.
                if (body == null && faces.Count == 0)
                    throw new InvalidOperationException("Select the body to split.");
            }

            var (name, info) = SwProgress.Run(_app, Title,
                p =>
                {
                    p.Report("building", 1, 2);
                    return SplitFeature.InsertOrUpdate(_app, _doc,
                        body, faces, Settings, update);
                });

            if (_replaces != null)
            {
                string name2, problem;
                // A non-null name2 is the failure text from Commit; the new feature exists by then
                // but did not take the old one's slot, so the error names both.
                name2 = FeatureReplace.Commit(_doc, _replaces, name, _next, out problem);
                // Commit has run, whether or not it succeeded, so a later exception must not Abort
                // a replacement that has already been resolved.
                _prepared = false;
                if (name2 != null)
                    throw new InvalidOperationException("The new split '" + name +
                        "' was made, but " + name2 + ".");
                // After a successful commit the result is reported under the replaced feature's
                // name.
                name = _replaces;
                // The model is rolled forward before a commit warning is shown, so the box appears
                // over a usable model.
                EndReplacing();
                if (problem != null)
                {
                    Log.Warn(Title, problem);
                    _app.SendMsgToUser2("Split Body: " + problem,
                        (int)swMessageBoxIcon_e.swMbWarning,
                        (int)swMessageBoxBtn_e.swMbOk);
                }
            }

            _doc.GraphicsRedraw2();
            LastResult = "'" + name + "': " + info;
            }
            catch (Exception e)
            {
                // Restore what the OK staged: for an edit the rebuilt feature
                // was placed in the renamed source's slot, so abandoning it
                // gives back exactly what the page opened on.
                if (_replaces != null)
                {
                    // Abort runs only while the replacement is staged and not yet committed; it
                    // gives back the renamed source kept in _next.
                    if (_prepared) FeatureReplace.Abort(_doc, _replaces);
                    _prepared = false;
                    EndReplacing();
                }
                LastResult = "failed: " + e.Message;
                Log.Warn(Title, "OK failed", e);
                _app.SendMsgToUser2("Split Body: " + e.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        /// <summary>Rolling forward after a replacement, keeping the model usable.</summary>
        private void EndReplacing()
        {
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
                // Selections made by code under _busy are ignored here; the code that made them
                // analyses once afterwards.
                if (_busy) return;
                if (Id == SelBody || Id == SelFaces)
                {
                    ClearPreview();
                    Analyse();
                }
            });
        }

        /// <summary>Hands a control's value to the builder, analysing on change.</summary>
        private void Apply(int id, object value)
        {
            // Builder changes made while _busy are not applied, so a refresh does not feed its own
            // values back as edits.
            if (!_busy && _builder.Apply(id, value)) Changed();
        }

        public void OnNumberboxChanged(int Id, double Value) =>
            Guard(() => Apply(Id, Value));

        public void OnCheckboxCheck(int Id, bool Checked) =>
            Guard(() => Apply(Id, Checked));

        public void OnTextboxChanged(int Id, string Text) =>
            Guard(() => Apply(Id, Text));

        public void OnComboboxSelectionChanged(int Id, int Item) =>
            Guard(() => Apply(Id, Item));

        public void OnButtonPress(int Id) =>
            Guard(() =>
            {
                if (Id == BtnPreview) ShowPreview();
            });

        public void OnUndo() => Guard(() => Restore(_undo.Undo()));
        public void OnRedo() => Guard(() => Restore(_undo.Redo()));

        private void Restore(string xml)
        {
            if (xml == null) return;
            Settings = SplitSettings.FromXml(xml);
            // The builder discards its cached control values so the refresh shows the restored
            // settings.
            _builder.Invalidate();
            Changed(commit: false);
        }

        /// <summary>A COM callback must not throw: SOLIDWORKS ends up in a bad state.</summary>
        private void Guard(Action a)
        {
            // Every COM callback runs through Guard, so an exception reaches the log and the page
            // message and never SOLIDWORKS.
            try { a(); }
            catch (Exception e)
            {
                Log.Error(Title, "page", e);
                Show("Unexpected error (see the log): " + e.Message, true);
            }
        }

        public bool OnPreview()
        {
            Guard(ShowPreview);
            // true is returned even when the preview fails; the failure shows in the page message.
            return true;
        }

        public void OnListboxSelectionChanged(int Id, int Item) { }
        public void OnNumberBoxTrackingCompleted(int Id, double Value) { }

        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) => true;

        public void AfterActivation() { }

        public bool OnHelp()
        {
            try { SupportLinks.OpenDocs("split-body"); }
            catch (Exception e) { Log.Warn("Help", "opening the documentation failed", e); }
            return true;
        }

        public bool OnPreviousPage() => false;
        public bool OnNextPage() => false;

        public void OnWhatsNew() { }

        // --- Unused notifications. ---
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

        // Focus leaves the box when the page closes too, so the edit is
        // finished off here.
        public void OnGainedFocus(int Id) { }
        /// <summary>
        /// Ending the edit on focus loss takes in a number typed and not yet confirmed, including
        /// when the page closes.
        /// </summary>
        public void OnLostFocus(int Id) => Guard(() => _builder.EndEdit(Id));

        public int OnWindowFromHandleControlCreated(int Id, bool Status) => 0;
        public void OnListboxRMBUp(int Id, int PosX, int PosY) { }
    }
}
