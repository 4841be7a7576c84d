using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    // One page for both Insert > Surfaces > Unwrap and editing an existing flat: open with faces selected to make
    // one, or open on a flat to change it; faces can also be picked on the page afterwards. When editing, faces
    // other than the ones the flat was made from replace it at OK, keeping its origin.
    [ComVisible(true)]
    public class UnwrapPage : IPropertyManagerPage2Handler9
    {
        internal static UnwrapPage Current { get; private set; }
        internal string Message { get; private set; }
        internal static string LastResult { get; private set; }

        const int GFaces = 1, SelFaces = 2, MarkFaces = 1, LblFaces = 3;
        const int BtnPreview = 8, SelPlane = 9;
        const int BtnNewFaces = 10;
        readonly SldWorks _app;
        readonly ModelDoc2 _doc;
        readonly string _feature; // null: a new flat; otherwise the feature being edited
        internal UnwrapSettings Settings;
        internal PropertyManagerPage2 Page;
        PmpBuilder _builder;
        bool _busy;
        bool _ok;
        bool _autoOrigin; // true until the user sets where the flat lies
        bool _autoMode; // true until the user picks the unfolding
        List<object> _faceRefs; // the faces selected when the page was okayed
        List<string> _editKeys; // the opened faces' identities, to tell whether the faces changed
        /// <summary>
        /// Value-tuple equality is structural, so this matches Key() only when every setting and
        /// the plane key compare equal.
        /// </summary>
        object _analysedKey; // settings + hosting plane the current analysis and cut were taken at
        readonly List<object> _controls = new List<object>();
        readonly UndoStack _undo = new UndoStack();
        readonly List<object> _featureFaces = new List<object>();
        OverlayMesh _overlay;
        SurfaceMapper _meshMapper;
        System.Windows.Forms.Timer _meshTimer;
        System.Windows.Forms.Timer _fullTimer;
        const int PreviewColor = 0x33D9FF;
        PreviewHandoff.Kept _built; // what "Full preview now" built, for OK to take over instead of making it again
        bool _released;
        string _replaces; // when editing a flat: the old one, removed when this one is committed
        string _next;
        bool _prepared;
        readonly LinePreview _cut = new LinePreview();
        readonly PageMessage _message = new PageMessage();
        readonly List<Body2> _preview = new List<Body2>();

        UnwrapPage(SldWorks app, ModelDoc2 doc, string feature, UnwrapSettings settings)
        {
            _app = app;
            _doc = doc;
            _feature = feature;
            Settings = settings;
            // A new flat gets its mode and origin from the faces. An edited one keeps its stored
            // values.
            _autoOrigin = _autoMode = feature == null;
            // A hosting plane can be a reference plane, which only redraws on its own: make the page refresh it.
            ProjectionPlane.Refresh(doc, settings);
        }

        #region Opening

        public static void Open(SldWorks app, string feature = null, string settingsXml = null)
        {
            try { OpenCore(app, feature, settingsXml); }
            finally
            {
                // An edit whose page did not open is ended here; an open page ends it when it closes.
                if (feature != null && Current == null) FeatureReplace.OpenFailed(app, "Unwrap");
            }
        }

        static void OpenCore(SldWorks app, string feature, string settingsXml)
        {
            // An earlier page may still be marked open: let it go before opening a new one.
            if (Current != null)
            {
                Log.Warn("Unwrap", "an earlier page was still marked open; opening a new one");
                var stale = Current;
                // Current is cleared before Abandon, so the stale page's close handling does not
                // treat itself as current.
                Current = null;
                PmpBuilder.Abandon(stale, "Unwrap");
            }
            var doc = app.ActiveDoc as ModelDoc2;
            if (!(doc is PartDoc))
            {
                app.SendMsgToUser2("Unwrap works in a part: open one and select the faces to unwrap.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            var settings = settingsXml == null
                ? new UnwrapSettings { OriginX = 0, OriginY = 0, OriginZ = 0 }
                : UnwrapSettings.FromXml(settingsXml);
            // A page can be opened with no faces selected: faces are then picked for it afterwards.
            var faces = new List<Face2>();
            if (feature == null)
            {
                var sel = (SelectionMgr)doc.SelectionManager;
                // Mark -1 counts the whole selection regardless of mark. A face picked in the
                // graphics before opening therefore counts.
                for (int i = 1; i <= sel.GetSelectedObjectCount2(-1); i++)
                    if (sel.GetSelectedObject6(i, -1) is Face2 f) faces.Add(f);
            }
            var page = new UnwrapPage(app, doc, feature, settings);
            // When editing, the faces the flat was made from are the page's selection.
            if (feature != null)
            {
                var feat = doc.FeatureByName(feature) as Feature;
                // This must be read before RollBefore. Once rolled back, the feature's selections
                // cannot be read, so a feature already rolled back opens with no faces.
                var wasOpen = feat != null && !feat.IsRolledBack(); // only then are its faces read back
                if (!FeatureReplace.RollBefore(doc, feature)) Log.Warn("Unwrap", $"could not roll back to before '{feature}'");
                if (wasOpen) page.ReadFeatureFaces();
                foreach (var r in page._featureFaces)
                {
                    Face2 ff = doc.Extension.GetObjectByPersistReference3(r, out _) as Face2;
                    if (ff != null) faces.Add(ff);
                }
                // These are the identities of the faces that resolved at open. OK compares them
                // with the faces then selected to choose between replace and update.
                page._editKeys = faces.Select(f => FeatureReplace.KeyOf(doc.Extension.GetPersistReference3(f))).ToList();
            }
            page.Create();
            page.RefreshAll();
            // The selection is cleared before Show2, and the faces are reselected once the page is
            // up, under MarkFaces.
            doc.ClearSelection2(true);
            // Current is set before Show2 so that events raised while showing reach this page. It
            // is unset again if showing fails.
            Current = page;
            int r2 = page.Page.Show2(0);
            if (r2 != 0)
            {
                Current = null;
                PmpBuilder.Abandon(page, "Unwrap");
                Log.Warn("Unwrap", $"SOLIDWORKS did not show the page (Show2 returned {r2})");
                app.SendMsgToUser2($"Unwrap: SOLIDWORKS did not show the page (code {r2}).", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            // Once the page is up: the selection is cleared before the page is shown.
            if (faces.Count > 0) page.SelectFaces(faces);
            page.Analyse();
            // The undo base is taken after Analyse, because an automatic mode and origin may have
            // changed the settings by then.
            page._undo.Reset(page.Settings.ToXml());
        }

        #endregion

        #region Faces

        void SelectFaces(List<Face2> faces)
        {
            var data = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            data.Mark = MarkFaces;
            // _busy makes the selection events raised by these Select4 calls return early instead
            // of re-analysing per face.
            _busy = true;
            try { foreach (var f in faces) ((Entity)f).Select4(true, data); } finally { _busy = false; }
        }

        List<Face2> SelectedFaces()
        {
            var sel = (SelectionMgr)_doc.SelectionManager;
            var faces = new List<Face2>();
            // Only entries under MarkFaces count, so a plane picked for the plane box is left out.
            for (int i = 1; i <= sel.GetSelectedObjectCount2(MarkFaces); i++)
                if (sel.GetSelectedObject6(i, MarkFaces) is Face2 f) faces.Add(f);
            return faces;
        }

        // Runs work with the faces in the page's selection, in the order they were picked.
        T WithFaces<T>(Func<List<Face2>, T> work) => work(SelectedFaces());

        void ReadFeatureFaces()
        {
            var f = (_doc.FeatureByName(_feature) as Feature) ?? throw new InvalidOperationException($"'{_feature}' no longer exists.");
            var data = (MacroFeatureData)f.GetDefinition();
            if (!data.AccessSelections(_doc, null)) throw new InvalidOperationException($"Cannot read the faces of '{_feature}'.");
            try
            {
                data.GetSelections3(out object sels, out _, out _, out _, out _);
                // This tolerates a null selections array and skips entries that are not faces.
                foreach (Face2 fa in (sels as object[])?.OfType<Face2>() ?? Enumerable.Empty<Face2>())
                    _featureFaces.Add(_doc.Extension.GetPersistReference3(fa));
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        #endregion

        #region Page wiring

        void Create()
        {
            int err = 0;
            int options = (int)(swPropertyManagerPageOptions_e.swPropertyManagerOptions_OkayButton |
                                swPropertyManagerPageOptions_e.swPropertyManagerOptions_CancelButton |
                                swPropertyManagerPageOptions_e.swPropertyManagerOptions_PreviewButton |
                                swPropertyManagerPageOptions_e.swPropertyManagerOptions_CanEscapeCancel);
            // 0x4000: the page's own Undo/Redo.
            options |= 0x4000;
            Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(
                _feature == null ? "Unwrap" : $"Unwrap ({_feature})", options, this, ref err);
            if (Page == null) throw new InvalidOperationException($"SOLIDWORKS did not create the Unwrap page (error {err}).");
            PmpBuilder.TitleIcon(Page, 3);
            const int B = (int)(swAddControlOptions_e.swControlOptions_Visible | swAddControlOptions_e.swControlOptions_Enabled);
            const short V = (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge;
            _builder = new PmpBuilder(Page, 100);
            // The same handler as the number box event is used, so typed input goes through Guard
            // and UserSets.
            _builder.FollowTyping(_doc, OnNumberboxChanged); // live mesh preview while a value is typed, not just on Tab
            var fg = (PropertyManagerPageGroup)Page.AddGroupBox(GFaces, "Faces",
                (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Visible | swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded));
            var s1 = (PropertyManagerPageSelectionbox)fg.AddControl2(SelFaces,
                (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "Faces", V, B,
                "The faces to lay flat: one face (UV), several connected faces (Flatten), a plane (Projection), " +
                "or faces around an axis (Cylindrical). Editing: other faces picked here replace the flat in its " +
                "place at OK (its origin kept)");
            PmpBuilder.BoxPicture(s1, swControlBitmapLabelType_e.swBitmapLabel_SelectFace);
            s1.SingleEntityOnly = false;
            s1.Mark = MarkFaces;
            s1.Height = 60;
            s1.SetSelectionFilters(new[] { (int)swSelectType_e.swSelFACES });
            _builder.Place(fg, s1, 64);
            _controls.Add(s1);
            // The Preview setting is left out here. It is shown in its own group.
            _builder.AddFieldsTo(fg, typeof(UnwrapSettings), () => Settings, new[] { "Preview" });
            {
                var fullPreview = fg.AddControl2(BtnPreview,
                    (short)swPropertyManagerPageControlType_e.swControlType_Button, "Full preview now", V, B,
                    "Builds the flat once, as the feature will (planar faces with their holes cut). OK then takes " +
                    "this build. Any change removes it again");
                _builder.Place(fg, fullPreview, PmpBuilder.RowButton);
                _controls.Add(fullPreview);
            }
            _controls.Add(fg);
            _builder.AddGroups(typeof(UnwrapSettings), () => Settings, EditorScope.All, null,
                "", true, null, null);
            var mapping = _builder.Group("1 Mapping");
            // The plane box is added only when a Mapping group exists.
            if (mapping != null)
                ProjectionBox.Add(_builder, mapping, SelPlane, () => Settings, _controls);
        }

        #endregion

        #region Changes

        void RefreshAll()
        {
            if (_released) return;
            // The previous flag is restored rather than cleared, so a refresh nested inside a busy
            // section keeps it busy.
            bool was = _busy;
            _busy = true;
            try { _builder.Refresh(); }
            finally { _busy = was; }
        }

        // A setting changed: the flat being made is invalid.
        void Changed(bool commit = true)
        {
            ClearPreview();
            RefreshAll();
            if (commit) _undo.Push(Settings.ToXml()); // every completed change is undo-able
            // The analysis and the cut line are redone only when what they depend on changed.
            if (!Equals(Key(), _analysedKey)) Analyse();
            ScheduleMesh(restart: true); // live flat preview: also what Undo brings back
        }

        #endregion

        #region Fast preview

        internal double LastMeshSeconds { get; private set; }

        internal int LastMeshTriangles { get; private set; } = -1;

        internal OverlayMesh Overlay => _overlay;

        // Fast = flat outline drawn as a mesh. Full preview is the real flat with its holes, as OK makes it.
        void ScheduleMesh(bool restart = true)
        {
            // After close, or when another page has become Current, no timers are created or
            // started.
            if (_released || Current != this) { return; }
            if (_meshTimer == null)
            {
                _meshTimer = new System.Windows.Forms.Timer { Interval = 250 };
                _meshTimer.Tick += (_, __) => Guard(() => { _meshTimer?.Stop(); ShowMesh(); });
                _fullTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                _fullTimer.Tick += (_, __) => Guard(() =>
                {
                    _fullTimer?.Stop();
                    // The state is checked again at the tick. The page may have closed, the mode
                    // changed or a preview appeared in the meantime, and with no faces nothing is
                    // built.
                    if (!_released && Current == this && Settings.Preview == PreviewMode.Full && _preview.Count == 0 && WithFaces(f => f.Count) > 0) ShowPreview();
                });
            }
            switch (Settings.Preview)
            {
                case PreviewMode.Fast:
                    _fullTimer.Stop();
                    // With restart, each change pushes the 250 ms tick back, so typing rebuilds
                    // once after a pause. Without restart, a running timer keeps its original due
                    // time.
                    if (restart) { _meshTimer.Stop(); }
                    if (!_meshTimer.Enabled) { _meshTimer.Start(); }
                    break;
                case PreviewMode.Full:
                    _meshTimer.Stop();
                    _overlay?.Clear();
                    // The full build is costly, so it waits a full second after the last change
                    // and restarts on each one.
                    if (restart) { _fullTimer.Stop(); _fullTimer.Start(); }
                    break;
                default:
                    _meshTimer.Stop(); _fullTimer.Stop();
                    _overlay?.Clear();
                    break;
            }
        }

        // To the screen: each region of the flat outline is filled and drawn at the origin.
        internal void ShowMesh()
        {
            if (_released || Current != this) { return; }
            // A mapper from an older analysis is never drawn. Once Key() no longer equals the
            // analysed key, the overlay is cleared until Analyse runs again.
            if (Settings.Preview != PreviewMode.Fast || OverlayMesh.Unusable || _preview.Count > 0 || _meshMapper == null || !Settings.HasOrigin || !Equals(Key(), _analysedKey))
            {
                _overlay?.Clear();
                return;
            }
            try
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                var o = _meshMapper.Outline;
                // Chord tolerance in mm, about a sixtieth of the longer outline side. A 300 × 120
                // mm outline gives 5. A 6 mm outline would give 0.1, which the floor raises to
                // 0.2.
                double sag = Math.Max(0.2, Math.Max(o.Max.X - o.Min.X, o.Max.Y - o.Min.Y) / 60);
                // Settings hold millimetres and the model works in metres. The same 1e-3 scale is
                // applied to each fill point below.
                var org = new Vec3(Settings.OriginX, Settings.OriginY, Settings.OriginZ) * 0.001;
                var mesh = new PreviewMesh();
                int flats = 0;
                void Place(Vec2[] c, List<Vec2[]> holes)
                {
                    var rings = new List<IList<Vec2>> { c };
                    rings.AddRange(holes);
                    var fl = PolygonFill.Grid(rings, sag);
                    int basev = mesh.VertexCount;
                    // Every point takes the origin's Z, so the overlay lies in a plane parallel to
                    // XY through the origin.
                    foreach (var p in fl.Points) mesh.Add(new Vec3(org.X + p.X * 1e-3, org.Y + p.Y * 1e-3, org.Z));
                    // The t + 2 bound stops the loop before a trailing partial triple of indices.
                    for (int t = 0; t + 2 < fl.Triangles.Count; t += 3)
                        mesh.Triangle(basev + fl.Triangles[t], basev + fl.Triangles[t + 1], basev + fl.Triangles[t + 2]);
                    flats++;
                }
                foreach (var region in UnwrapLayout.Regions(o)) Place(region.Item1, region.Item2);
                mesh.Finish();
                if (_overlay == null) _overlay = new OverlayMesh(_doc);
                _overlay.Show(mesh, PreviewColor);
                LastMeshTriangles = mesh.TriangleCount;
                LastMeshSeconds = clock.Elapsed.TotalSeconds;
                ShowResult(PageMessage.Headline("Fast preview", LastMeshSeconds, $"{flats} flat{(flats == 1 ? "" : "s")}"),
                    new[]
                    {
                        $"{o.Max.X - o.Min.X:0.#} × {o.Max.Y - o.Min.Y:0.#} mm at ({Settings.OriginX:0.#}, {Settings.OriginY:0.#}, {Settings.OriginZ:0.#}) mm",
                        CutLines > 0 ? "Yellow line on the part: where the faces are cut open" : null,
                        "Full preview now: the flat's real faces"
                    });
            }
            catch (Exception ex) { Log.Warn("Unwrap", "the fast preview failed", ex); _overlay?.Clear(); }
        }

        // What the flat (and the cut line on the model) depends on, apart from the faces.
        object Key() => (Settings.Mode, Settings.Orientation, Settings.EvenAround, Settings.KeepShapes, Settings.CutTurnDeg, ProjectionPlane.Key(Settings));

        void Analyse()
        {
            try
            {
                var cut = new List<Vec3[]>();
                // No faces selected is a page in the making, not an error: it waits for the selection.
                string text = WithFaces(faces =>
                {
                    if (faces.Count == 0) return null;
                    // The mode is derived from the faces only until the user has picked one, as
                    // _autoMode records.
                    if (_autoMode) Settings.Mode = UnwrapFeature.DefaultMode(faces);
                    // The origin follows the faces in the same way until the user sets it.
                    if (_autoOrigin) UnwrapFeature.PlaceBeside(_app, faces, Settings);
                    var mapper = new SurfaceMapper(_app, faces, Settings.MapperSettings());
                    _meshMapper = mapper;
                    var o = mapper.Outline;
                    cut = CutOf(mapper);
                    return $"{faces.Count} face(s), {mapper.Mode}\nFlat size {o.Max.X - o.Min.X:0.#} × {o.Max.Y - o.Min.Y:0.#} mm" +
                        (o.Period > 0 ? $", closed ({o.Period:0.#} mm around)" : "") +
                        (cut.Count > 0 ? "\nYellow line on the part: where the faces are cut open" : "");
                });
                _analysedKey = Key();
                RefreshAll(); // the origin may have followed the faces
                // With no faces, the old mapper is dropped so that ShowMesh draws nothing.
                if (text == null) _meshMapper = null;
                DrawCut(cut);
                ScheduleMesh(restart: true); // remake the fast preview after the new analysis, debounced
                // The first line of the analysis text is the headline and the rest are detail
                // lines.
                if (text == null) Show("Select the faces to unwrap.", false); else ShowResult(text.Split('\n')[0], text.Split('\n').Skip(1), false);
            }
            catch (Exception ex)
            {
                Log.Warn("Unwrap", "analysis failed", ex);
                // After a failed analysis the previous seam is removed, so no stale line stays on
                // the part.
                DrawCut(new List<Vec3[]>());
                Show("The faces could not be analysed: " + ex.Message, true);
            }
        }

        #endregion

        #region Cut line

        // The seam where the flat is cut open, on the model.
        internal int CutLines => _cut.Bodies;

        internal PmpBuilder BuilderForTest => _builder;

        internal double CutLengthMm { get; private set; }

        internal Vec3? CutMiddle { get; private set; }

        static List<Vec3[]> CutOf(SurfaceMapper mapper)
        {
            try { return SeamLines.OnModel(mapper); }
            catch (Exception ex)
            {
                Log.Warn("Unwrap", "the cut line could not be found", ex);
                return new List<Vec3[]>();
            }
        }

        void DrawCut(List<Vec3[]> cut)
        {
            if (_cut.Bodies > 0) _cut.Clear(_doc);
            // This is the summed polyline length in mm. Points at 0, 0.01 and 0.03 m along a line
            // give 0.01 + 0.02 = 0.03 m, which is 30 mm. A one-point run adds nothing.
            CutLengthMm = cut.Sum(r => Enumerable.Range(1, r.Length - 1).Sum(i => (r[i] - r[i - 1]).Length)) * 1000;
            // This takes the point at index Length / 2 of the first run. With 5 points that is
            // index 2, and with 4 points it is also index 2.
            CutMiddle = cut.Count > 0 && cut[0].Length > 0 ? cut[0][cut[0].Length / 2] : (Vec3?)null;
            if (cut.Count == 0 || _released) return;
            try
            {
                _cut.Draw(_app, _doc, cut.Select(r => ((IList<Vec3>)r, ground: false)), 0x00FFFF, true);
            }
            catch (Exception ex) { Log.Warn("Unwrap", "the cut line could not be drawn", ex); }
        }

        #endregion

        #region Messages

        void Show(string message, bool important) => Message = _message.Say(_released ? null : Page, "Unwrap", message, important);

        void ShowResult(string headline, IEnumerable<string> lines, bool important = false) =>
            Message = _message.Result(_released ? null : Page, headline, lines, important);

        // A change made from outside the page's controls, counted as the user's own.
        internal void Change(Action<UnwrapSettings> change)
        {
            UserSets(() => { change(Settings); return true; });
        }

        // A user changing the unfolding or the origin takes that automated value over: it is no longer set from
        // the faces. The flat being made is invalid anyway: redo it straight away.
        void UserSets(Func<bool> change)
        {
            // These values are captured before the change, so only settings the user actually
            // moved turn off their automatic value.
            var was = (Settings.Mode, Settings.OriginX, Settings.OriginY, Settings.OriginZ);
            // A change that reports false, such as an unrecognised control, leaves everything as
            // it was and pushes no undo step.
            if (!change()) return;
            if (Settings.Mode != was.Mode) _autoMode = false;
            if (Settings.OriginX != was.OriginX || Settings.OriginY != was.OriginY || Settings.OriginZ != was.OriginZ) _autoOrigin = false;
            Changed();
        }

        #endregion

        #region Full preview

        internal void ClickPreviewForTest() => OnButtonPress(BtnPreview);
        internal int PreviewBodies => _preview.Count;

        internal void ShowPreview()
        {
            ClearPreview();
            _meshTimer?.Stop(); // the full preview replaces the fast one
            _overlay?.Clear();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            string info = null;
            var bodies = SwProgress.Run(_app, "Unwrap preview", p => WithFaces(faces =>
            {
                if (faces.Count == 0) return null;
                var used = Settings.ToXml();
                var made = UnwrapFeature.Build(_app, faces, Settings, out info);
                // The build is kept for OK only when both bodies and info came back. It records
                // the settings XML it was built with.
                if (made != null && info != null) _built = PreviewHandoff.Keep("Unwrap", _doc, used, faces, null, made, info);
                return made;
            }), true);
            // A null result means no faces were selected.
            if (bodies == null) { Show("Select the faces to unwrap.", true); return; }
            foreach (var b in bodies)
            {
                b.Display3(_doc, PreviewColor, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
                b.MaterialPropertyValues2 = new[] { 1d, 0.85, 0.2, 0.6, 0.7, 0.3, 0.3, 0.0, 0.1 }; // translucent
                _preview.Add(b);
            }
            _doc.GraphicsRedraw2();
            ShowResult(PageMessage.Headline("Preview", clock.Elapsed.TotalSeconds), PageMessage.Sentences(info));
        }

        void ClearPreview()
        {
            PreviewHandoff.Drop(ref _built);
            HidePreview();
        }

        void HidePreview()
        {
            if (_preview.Count == 0) { return; }
            foreach (var b in _preview)
            {
                // A body that has already been released throws COMException here. That is ignored,
                // so the rest are still hidden.
                try { b.Hide(_doc); } catch (System.Runtime.InteropServices.COMException) { } // already released
            }
            _preview.Clear();
            _doc.GraphicsRedraw2();
        }

        #endregion

        #region Events

        public void OnClose(int Reason)
        {
            // The selection is read here, at OnClose, because AfterClose runs once the page and
            // its selection box are gone.
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            if (_ok) _faceRefs = SelectedFaces().Select(f => (object)_doc.Extension.GetPersistReference3(f)).ToList();
        }

        // Cleanup runs exactly once, whichever way the page is closed; the page is released even when the work
        // at close fails.
        public void AfterClose() { if (_released) return; try { AfterCloseCore(); } finally { PreviewHandoff.Drop(ref _built); _released = true; PmpBuilder.DisposeHelpers(this); PmpBuilder.ReleasePage(this); } }

        void AfterCloseCore()
        {
            Current = null;
            _meshTimer?.Dispose();
            _meshTimer = null;
            _fullTimer?.Dispose();
            _fullTimer = null;
            _overlay?.Dispose();
            _overlay = null;
            _meshMapper = null;
            if (_cut.Bodies > 0) _cut.Clear(_doc);
            // On OK only the displayed bodies go. _built stays so that OK can take the previewed
            // build; a cancel drops it too.
            if (_ok) HidePreview(); else ClearPreview();
            // Editing rolls the part back when the page opens, so even a cancel must roll forward.
            if (!_ok) { if (_replaces != null || _feature != null) EndReplacing(); return; } // a cancel still restores a rolled-back feature
            // New: the faces in the page's selection, in order. Editing: other faces picked replace the flat in
            // place keeping its origin; when the faces did not change, the flat is only redone.
            if (_feature != null && FeatureReplace.Changed(_faceRefs, _editKeys)) _replaces = _feature;
            // Null means insert a new flat. That covers both a new page and a replacement, which
            // is then swapped in by Commit.
            string update = _replaces == null ? _feature : null;
            try
            {
                // The part was rolled back to before the feature at open. It must be at the end
                // again before the feature is updated.
                if (update != null) FeatureReplace.RollToEnd(_doc); // keep the features this one was made before standing
                // _prepared records that Prepare ran, so that only then does a failure call Abort.
                if (_replaces != null) { _next = FeatureReplace.Prepare(_doc, _replaces); _prepared = true; }
                var faces = new List<Face2>();
                if (update == null)
                {
                    var refs = _faceRefs ?? new List<object>();
                    foreach (var r in refs)
                    {
                        Face2 f = _doc.Extension.GetObjectByPersistReference3(r, out _) as Face2;
                        if (f != null) faces.Add(f);
                    }
                    // An empty list fails here, before anything is built. This happens when every
                    // reference stopped resolving, as well as when none were picked.
                    if (faces.Count == 0) throw new InvalidOperationException("Select the faces to unwrap.");
                }
                // What the page just built, when the faces are still what it built from: OK takes the same body.
                PreviewHandoff.Offer(_built, _doc, update);
                (string flat, string seconds) made;
                try
                {
                    made = SwProgress.Run(_app, "Unwrap", p =>
                    {
                        p.Report("unfolding", 1, 2);
                        return UnwrapFeature.InsertOrUpdate(_app, _doc, faces, Settings, update);
                    }, false);
                }
                finally { PreviewHandoff.Withdraw(); }
                (string name, string took) = made;
                if (_replaces != null)
                {
                    string failed = FeatureReplace.Commit(_doc, _replaces, name, _next, out string warning);
                    // After Commit returns, Abort is no longer valid, even if Commit reported a
                    // failure.
                    _prepared = false;
                    if (failed != null) throw new InvalidOperationException($"The new flat '{name}' was made, but {failed}.");
                    // The replacement takes over the old flat's name, so the result reports that
                    // name.
                    name = _replaces;
                    EndReplacing();
                    if (warning != null) { Log.Warn("Unwrap", warning); _app.SendMsgToUser2("Unwrap: " + warning, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk); }
                }
                ((ModelDoc2)_doc).GraphicsRedraw2();
                LastResult = $"'{name}': {took}";
            }
            catch (Exception ex)
            {
                // A failure leaves no prepared replacement behind and the part rolled forward.
                if (_replaces != null)
                {
                    if (_prepared) FeatureReplace.Abort(_doc, _replaces);
                    _prepared = false;
                    EndReplacing();
                }
                LastResult = "failed: " + ex.Message;
                Log.Warn("Unwrap", "OK failed", ex);
                _app.SendMsgToUser2("Unwrap: " + ex.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        void PlanePicked()
        {
            if (ProjectionBox.Picked(_doc, Settings) is string refusal) Show(refusal, true);
            else Changed();
        }

        // The faces box redoes the analysis; the plane box sets the hosting plane.
        public void OnSelectionboxListChanged(int Id, int Count)
        {
            Guard(() =>
            {
                if (_busy) return;
                // The preview is dropped first, because a build from the old faces must not be
                // handed to OK.
                if (Id == SelFaces) { ClearPreview(); Analyse(); }
                else if (Id == SelPlane) PlanePicked();
            });
        }

        void Apply(int id, object value)
        {
            // Values pushed by RefreshAll while _busy are not treated as user edits.
            if (!_busy) UserSets(() => _builder.Apply(id, value));
        }

        public void OnNumberboxChanged(int Id, double Value) => Guard(() => Apply(Id, Value));

        public void OnCheckboxCheck(int Id, bool Checked) => Guard(() => Apply(Id, Checked));

        public void OnTextboxChanged(int Id, string Text) => Guard(() => Apply(Id, Text));

        public void OnComboboxSelectionChanged(int Id, int Item) => Guard(() => Apply(Id, Item));

        public void OnButtonPress(int Id) => Guard(() =>
        {
            // Buttons the builder manages as toggles are routed as checkbox changes with their new
            // state. Only the remaining ids reach the preview button.
            if (_builder != null && _builder.Pressed(Id, out bool next)) OnCheckboxCheck(Id, next);
            else if (Id == BtnPreview) ShowPreview();
        });

        #endregion

        #region Faces after the page opens

        internal string Replaces => _replaces;

        // Picks faces the way the page sees them.
        internal void PickFacesForTest(List<Face2> faces) { SelectFaces(faces); Analyse(); }
        /// <summary>
        /// The clear runs under _busy, so its list-changed event does not analyse an empty
        /// selection before the new faces arrive.
        /// </summary>
        internal void ReplaceFacesForTest(List<Face2> faces) { _busy = true; try { _doc.ClearSelection2(true); } finally { _busy = false; } PickFacesForTest(faces); }

        // True while the feature being edited is rolled back.
        internal bool EditRolledBack => _feature != null && (_doc.FeatureByName(_feature) as Feature)?.IsRolledBack() == true;

        // Bring the rolled-back features back at once, whatever OK decided: the part is never left rolled back.
        void EndReplacing() { try { FeatureReplace.RollToEnd(_doc); } catch (Exception ex) { Log.Warn("Unwrap", "rolling forward failed", ex); } }
        #endregion

        #region Undo / Redo

        public void OnUndo() => Guard(() => Restore(_undo.Undo()));

        public void OnRedo() => Guard(() => Restore(_undo.Redo()));

        void Restore(string xml)
        {
            if (xml == null) return;
            Settings = UnwrapSettings.FromXml(xml);
            _builder.Invalidate();
            Changed(commit: false);   // restoring must not push onto the stack
        }

        // One shared place for every event's catch: no exception can escape into the COM frame.
        void Guard(Action a)
        {
            try { a(); }
            catch (OperationCanceledException) { Show("Cancelled (Esc).", false); }   // Esc, not a broken page
            catch (Exception ex) { Log.Error("Unwrap", "page", ex); Show("Unexpected error (see the log): " + ex.Message, true); }
        }

        /// <summary>
        /// True keeps the page open after the preview runs.
        /// </summary>
        public bool OnPreview() { Guard(ShowPreview); return true; }

        public void OnListboxSelectionChanged(int Id, int Item) { }

        public void OnNumberBoxTrackingCompleted(int Id, double Value) { }

        /// <summary>
        /// Every pick passes to the selection box. The faces box filter already limits it to faces.
        /// </summary>
        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) => true;

        public void AfterActivation() { }

        public bool OnHelp()
        {
            try { SupportLinks.OpenDocs("unwrap"); } catch (Exception ex) { Log.Warn("Help", "opening the documentation failed", ex); }
            return true;
        }

        /// <summary>
        /// The page is a single page, so paging is refused.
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
        /// Leaving a number box ends its edit, so a typed value is applied without Tab.
        /// </summary>
        public void OnLostFocus(int Id) => Guard(() => _builder.EndEdit(Id));

        public int OnWindowFromHandleControlCreated(int Id, bool Status) => 0;

        public void OnListboxRMBUp(int Id, int PosX, int PosY) { }
        #endregion
    }
}
