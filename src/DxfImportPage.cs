namespace AdvancedSurfaceTools
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;
    using SolidWorks.Interop.swpublished;

    /// <summary>
    /// The "Clean DXF Import" page, also shown as "Clean Sketch". It reads a DXF or DWG file, or a 2D sketch,
    /// runs it through the clean pass and shows the result, before and after, in the Task Pane.
    /// On OK a file's cleaned geometry goes into a new sketch on the picked plane or flat face (none picked:
    /// the first reference plane), or into the sketch that was open when the page started; a sketch's
    /// cleaned geometry replaces its own. "Another file..." reopens the page with another file.
    /// </summary>
    [ComVisible(true)]
    public class DxfImportPage : IPropertyManagerPage2Handler9
    {
        // Control ids.
        private const int GPlane = 1;
        private const int SelPlane = 2;
        private const int BtnBrowse = 3;

        // Selection mark used by the plane box.
        private const int MarkPlane = 1;

        private static string _lastDir;

        // When set, the Task Pane preview is not shown.
        internal static bool NoPanel;

        internal const string Title = "Clean DXF Import";
        internal const string SketchTitle = "Clean Sketch";

        /// <summary>What the last OK did, or why it did nothing.</summary>
        internal static string LastImport;

        /// <summary>The page being shown, if any.</summary>
        internal static DxfImportPage Current { get; private set; }

        private static DxfImportSettings _last = new DxfImportSettings();
        private static string _offPath;
        private static HashSet<string> _offLast;

        private readonly SldWorks _app;
        private readonly ModelDoc2 _doc;
        private readonly List<object> _controls = new List<object>();
        internal DxfImportSettings Settings;
        internal PropertyManagerPage2 Page;
        private PmpBuilder _builder;
        private PropertyManagerPageSelectionbox _box;
        private bool _busy;
        private bool _released;
        private bool _ok;
        private readonly string _path;

        /// <summary>
        /// Above this many entities a write is not recorded as undoable.
        /// </summary>
        internal const int UndoLimit = 200;

        /// <summary>
        /// No relations above this many entities, even when the option is on.
        /// </summary>
        internal const int RelationLimit = 500;

        /// <summary>What the last import's relation pass did.</summary>
        internal static DxfRelationResult LastRelations;

        /// <summary>Started inside an open sketch: there is no plane box, and the write goes into that sketch.</summary>
        private readonly bool _intoOpenSketch;
        private double _readUnit = -1;
        private DxfDrawing _drawing;
        private CleanResult _result;
        private HashSet<string> _off = new HashSet<string>();

        /// <summary>Adds the basic relations to what was written; returns what the relation pass adds to the
        /// result line. Empty when the pass is off or nothing was written.</summary>
        private string Relate(DxfWriteResult w, Vec2 shift)
        {
            LastRelations = null;
            if (!Settings.Relations || w == null || w.Written == 0)
                return "";
            // The relation pass is skipped above RelationLimit entities, and the result line says
            // so.
            if (_result.Entities.Count > RelationLimit)
                return string.Format("; no relations (more than {0} entities)", RelationLimit);
            // The relations get the same shift as the write, so they find the entities where they
            // were placed.
            var r = SwProgress.Run(_app, Tool, p =>
                DxfRelations.Add(_app, _doc, _result.Entities, w.Segments, shift,
                    (done, total) => p.Report("adding relations", done, total)), true);
            LastRelations = r;
            if (r.Failed > 0)
                Log.Warn(Tool, r.Failed + " relations could not be added", null);
            return string.Format("; relations: {0} in {1:0.0} s", r.Text(), r.Seconds)
                + (r.Failed > 0 ? string.Format(" ({0} not added)", r.Failed) : "");
        }

        /// <summary>Set during a bulk operation: the writes are then not recorded as undoable.</summary>
        internal static bool BulkWrite;

        /// <summary>Whether the write is recorded as undoable: not during a bulk write, nor for more than
        /// UndoLimit entities.</summary>
        private bool Undoable
        {
            // Undo recording is turned off for large writes and for bulk runs; the report warns
            // when such a write goes into an existing sketch.
            get { return !BulkWrite && _result != null && _result.Entities.Count <= UndoLimit; }
        }

        private readonly PageMessage _message = new PageMessage();

        /// <summary>What the message group says about the current preview.</summary>
        internal string Message { get; private set; }

        /// <summary>
        /// The cleaned entities the sketch is written from.
        /// </summary>
        internal CleanResult Result
        {
            get { return _result; }
        }

        /// <summary>The entities read from the file or the sketch.</summary>
        internal DxfDrawing Drawing
        {
            get { return _drawing; }
        }

        /// <summary>
        /// The Task Pane preview, if shown.
        /// </summary>
        internal DxfImportPanel Panel
        {
            get { return _panel; }
        }

        /// <summary>True when the page reads a sketch in place rather than a file.</summary>
        private bool FromSketch
        {
            get { return _sketchName != null; }
        }

        /// <summary>The drawing's file name, or the sketch's name.</summary>
        private string Name
        {
            get { return FromSketch ? _sketchName : Path.GetFileName(_path); }
        }

        /// <summary>The page title: Clean DXF Import or Clean Sketch.</summary>
        private string Tool
        {
            get { return FromSketch ? SketchTitle : Title; }
        }

        private DxfImportPage(SldWorks app, ModelDoc2 doc, DxfImportSettings settings, string path,
            bool intoOpenSketch)
        {
            _app = app;
            _doc = doc;
            Settings = settings;
            _path = path;
            _intoOpenSketch = intoOpenSketch;
        }

        /// <summary>
        /// Opens the page for a DXF or DWG file, asked for when no path is given.
        /// plane: a part's plane or face, or null.
        /// </summary>
        public static void Open(SldWorks app, string path = null, object plane = null)
        {
            // Only one page is shown at a time: a page still marked as current is given up before
            // a new one starts.
            if (Current != null)
            {
                Log.Warn(Title, "an earlier page was still marked open; opening a new one", null);
                var earlier = Current;
                Current = null;
                PmpBuilder.Abandon(earlier, Title);
            }
            var doc = app.ActiveDoc as ModelDoc2;
            if (!(doc is PartDoc))
            {
                app.SendMsgToUser2("Clean DXF Import works in a part: open one, then pick a plane or a flat face"
                        + " (or open a sketch) and start it again.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            // A sketch already open decides the target, so the selection is read only when there
            // is none.
            var editing = doc.SketchManager.ActiveSketch;
            if (editing != null && editing.Is3D())
            {
                app.SendMsgToUser2("Clean DXF Import: the open sketch is a 3D sketch. A DXF goes into a 2D sketch:"
                        + " close this one, or open a 2D sketch.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }

            // No plane passed and no open sketch: take a plane or flat face selected in the part.
            if (plane == null && editing == null)
            {
                var selMgr = (SelectionMgr)doc.SelectionManager;
                var count = selMgr.GetSelectedObjectCount2(-1);
                // The first selected plane or flat face wins; other selected objects are ignored.
                for (var i = 1; i <= count && plane == null; i++)
                {
                    var selected = selMgr.GetSelectedObject6(i, -1);
                    if (selected != null && IsPlane(selected))
                        plane = selected;
                }
            }

            // No path: ask for one.
            var target = path ?? Browse(app);
            if (target == null)
                return;

            // Each page works on a copy of the last settings, so edits only carry over when
            // AfterClose saves them.
            var page = new DxfImportPage(app, doc, _last.Clone(), target, editing != null);
            // The layers turned off last time come back only when the same file is opened again;
            // the path compare ignores case, as Windows paths do.
            if (_offLast != null && string.Equals(_offPath, target, StringComparison.OrdinalIgnoreCase))
                page._off = new HashSet<string>(_offLast);
            // The file is read and cleaned before the page is built: a file that cannot be read
            // shows a message and no page appears.
            try
            {
                page.Compute();
            }
            catch (Exception ex)
            {
                Log.Warn(Title, "the file could not be read: " + target, ex);
                app.SendMsgToUser2(Title + ": " + Path.GetFileName(target) + " could not be read.\n\n" + ex.Message,
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            page.Create();
            page.RefreshAll();
            doc.ClearSelection2(true);

            // Current is set before Show2 so the handlers see this page; it is cleared again when
            // Show2 returns anything but zero.
            Current = page;
            var result = page.Page.Show2(0);
            if (result != 0)
            {
                Current = null;
                PmpBuilder.Abandon(page, Title);
                Log.Warn(Title, string.Format("SOLIDWORKS did not show the page (Show2 returned {0})", result), null);
                app.SendMsgToUser2(string.Format("{0}: SOLIDWORKS did not show the page (code {1}).", Title, result),
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            // The plane is put in the box only after Show2, once the box exists on the shown page.
            if (plane != null && page._box != null)
            {
                // The page does not react to its own controls while the plane goes into the box.
                page._busy = true;
                try
                {
                    page.SelectInBox(plane);
                }
                catch (Exception ex)
                {
                    Log.Warn(Title, "the plane could not be put into the box", ex);
                }
                finally
                {
                    page._busy = false;
                }
            }

            // Shown after the page.
            page.ShowPanel();
            page.Report();
        }

        /// <summary>
        /// Opens the page in "Clean Sketch" mode: the open 2D sketch, or one selected in the tree, is read and
        /// handed through the same clean pass, and on OK its geometry is replaced by the cleaned one.
        /// Settings start from the DXF import's, without centring and without a sketch block.
        /// </summary>
        public static void OpenSketch(SldWorks app)
        {
            void Say(string text)
            {
                app.SendMsgToUser2(SketchTitle + ": " + text,
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
            }

            if (Current != null)
            {
                Log.Warn(SketchTitle, "an earlier page was still marked open; opening a new one", null);
                var earlier = Current;
                Current = null;
                PmpBuilder.Abandon(earlier, SketchTitle);
            }
            var doc = app.ActiveDoc as ModelDoc2;
            if (!(doc is PartDoc))
            {
                Say("it works in a part. Open a 2D sketch or select one in the tree, then start it again.");
                return;
            }

            // The sketch to clean: the open one, or one selected in the tree.
            var sketch = doc.SketchManager.ActiveSketch;
            var editing = sketch != null;
            string name = null;
            if (editing)
                name = ((Feature)sketch).Name;
            else
            {
                var selMgr = (SelectionMgr)doc.SelectionManager;
                var count = selMgr.GetSelectedObjectCount2(-1);
                for (var i = 1; i <= count && sketch == null; i++)
                {
                    var feature = selMgr.GetSelectedObject6(i, -1) as Feature;
                    if (feature != null && feature.GetTypeName2() == "ProfileFeature")
                    {
                        sketch = feature.GetSpecificFeature2() as Sketch;
                        name = feature.Name;
                    }
                }
            }
            if (sketch == null)
            {
                Say("open a 2D sketch or select one in the tree, then start it again.");
                return;
            }
            if (sketch.Is3D())
            {
                Say("this is a 3D sketch. It cleans 2D sketches.");
                return;
            }

            // CommandInProgress is held on while the sketch is read and restored afterwards to
            // whatever it was before, even when the read throws.
            var swasWaiting = app.CommandInProgress;
            DxfDrawing drawing;
            int construction;
            try
            {
                app.CommandInProgress = true;
                drawing = SketchEntities.Read(sketch, out construction);
            }
            finally
            {
                app.CommandInProgress = swasWaiting;
            }
            // An empty sketch ends here, before any page is built.
            if (drawing.Entities.Count == 0)
            {
                Say(name + " has no geometry to clean.");
                return;
            }
            // Centring and a sketch block do not apply when the geometry replaces its own source.
            var settings = _last.Clone();
            settings.Position = DxfPosition.AsInFile;
            settings.AsBlock = false;
            var page = new DxfImportPage(app, doc, settings, name, editing)
            {
                _sketchName = name,
                _drawing = drawing,
                _construction = construction,
            };
            // Compute does not read a file here, because _drawing is already set and FromSketch is
            // true.
            page.Compute();
            page.Create();
            page.RefreshAll();
            doc.ClearSelection2(true);

            Current = page;
            var result = page.Page.Show2(0);
            if (result != 0)
            {
                Current = null;
                PmpBuilder.Abandon(page, SketchTitle);
                Log.Warn(SketchTitle, string.Format("SOLIDWORKS did not show the page (Show2 returned {0})", result), null);
                Say(string.Format("SOLIDWORKS did not show the page (code {0}).", result));
                return;
            }

            page.ShowPanel();
            page.Report();
        }

        /// <summary>True when the selected object is a plane or a flat face.</summary>
        private static bool IsPlane(object o)
        {
            // An object that answers a COM call with an error counts as not a plane.
            try
            {
                var face = o as Face2;
                if (face != null)
                    return ((Surface)face.GetSurface()).IsPlane();
                if (o is RefPlane)
                    return true;
                var feature = o as Feature;
                return feature != null && feature.GetTypeName2() == "RefPlane";
            }
            catch (COMException)
            {
                return false;
            }
        }

        /// <summary>Asks for a DXF or DWG file; remembers its folder for the next time.</summary>
        private static string Browse(SldWorks app)
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = Title,
                Filter = "DXF and DWG files (*.dxf;*.dwg)|*.dxf;*.dwg|All files (*.*)|*.*",
                CheckFileExists = true,
                InitialDirectory = _lastDir != null && Directory.Exists(_lastDir) ? _lastDir : null,
            })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return null;
                // The folder is remembered only when a file was chosen.
                _lastDir = Path.GetDirectoryName(dialog.FileName);
                return dialog.FileName;
            }
        }

        /// <summary>Builds the page: the plane box (for a new sketch), the settings groups, and the
        /// "Another file..." button.</summary>
        private void Create()
        {
            int error = 0;
            Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(
                Tool,
                (int)(swPropertyManagerPageOptions_e.swPropertyManagerOptions_OkayButton
                      | swPropertyManagerPageOptions_e.swPropertyManagerOptions_CancelButton),
                this,
                ref error);
            if (Page == null)
                throw new InvalidOperationException(string.Format(
                    "SOLIDWORKS did not create the {0} page (error {1}).", Tool, error));
            PmpBuilder.TitleIcon(Page, FromSketch ? 15 : 14);

            var options = (int)(swAddControlOptions_e.swControlOptions_Visible
                                | swAddControlOptions_e.swControlOptions_Enabled);
            var align = (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge;
            _builder = new PmpBuilder(Page, 100);
            _builder.FollowTyping(_doc, OnNumberboxChanged);

            // A sketch page has no plane box and no file button: only the clean-up group is added.
            if (FromSketch)
            {
                // The sketch is the source: only the clean-up settings.
                _builder.AddGroups(typeof(DxfImportSettings), () => Settings, EditorScope.All, new[] { "3 Clean-up" }, "",
                    true, null, null);
                return;
            }

            // Inside an open sketch there is no plane box, and _box stays null, so PlaneInBox
            // returns null.
            if (!_intoOpenSketch)
            {
                // The plane or flat face the new sketch goes on: empty means the Front plane.
                var planeGroup = (PropertyManagerPageGroup)Page.AddGroupBox(
                    GPlane, "Sketch plane", (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded
                                                  | swAddGroupBoxOptions_e.swGroupBoxOptions_Visible));
                _controls.Add(planeGroup);
                _box = (PropertyManagerPageSelectionbox)planeGroup.AddControl2(
                    SelPlane, ControlType(swPropertyManagerPageControlType_e.swControlType_Selectionbox),
                    "Plane or flat face", align, options,
                    "Where the new sketch goes: a plane or a flat face. Nothing picked: the Front plane."
                        + " (Started inside an open 2D sketch, the drawing goes into that sketch.)");
                PmpBuilder.BoxPicture(_box, swControlBitmapLabelType_e.swBitmapLabel_SelectFaceSurface);
                _box.SingleEntityOnly = true;
                // The box's mark is what PlaneInBox and SelectInBox use to tell the plane from
                // other selections.
                _box.Mark = MarkPlane;
                _box.Height = 24;
                _box.SetSelectionFilters(new[] { (int)swSelectType_e.swSelDATUMPLANES,
                    (int)swSelectType_e.swSelFACES });
                _builder.Place(planeGroup, _box, 28);
                _controls.Add(_box);
            }

            _builder.AddGroups(typeof(DxfImportSettings), () => Settings, EditorScope.All, null, "", true, null, null);

            // "Another file..." in the File group.
            var files = _builder.Group("1 File");
            if (files != null)
            {
                var another = files.AddControl2(BtnBrowse,
                    ControlType(swPropertyManagerPageControlType_e.swControlType_Button), "Another file...",
                    align, options, "Choose another DXF file (the page opens again with it, the settings stay)");
                _builder.Place(files, another, PmpBuilder.RowButton);
                _controls.Add(another);
            }
        }

        internal static short ControlType(swPropertyManagerPageControlType_e t)
        {
            return (short)(int)t;
        }

        /// <summary>Refreshes every control from the settings; the page does not react to its own changes
        /// meanwhile.</summary>
        private void RefreshAll()
        {
            if (_released)
                return;
            // The earlier busy state is restored rather than cleared, so a refresh inside another
            // guarded step does not end that step's guard.
            var was = _busy;
            _busy = true;
            try
            {
                _builder.Refresh();
            }
            finally
            {
                _busy = was;
            }
        }

        /// <summary>The plane or flat face the page's sketch plane box holds, or null.</summary>
        private object PlaneInBox()
        {
            // No box: no plane, whatever else is selected.
            if (_box == null)
                return null;
            var selMgr = (SelectionMgr)_doc.SelectionManager;
            var count = selMgr.GetSelectedObjectCount2(MarkPlane);
            // Only objects selected with the box's mark count; the first one found is returned.
            for (var i = 1; i <= count; i++)
            {
                var o = selMgr.GetSelectedObject6(i, MarkPlane);
                if (o != null)
                    return o;
            }
            return null;
        }

        /// <summary>
        /// Puts a plane or flat face in the sketch plane box from code, selecting it with the box's mark.
        /// </summary>
        private void SelectInBox(object o)
        {
            // Features are selected by mark directly; faces and other entities need the select
            // data that carries the mark.
            var data = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            data.Mark = MarkPlane;
            var feature = o as Feature;
            if (feature != null)
            {
                // Appending to the selection keeps whatever is already in the box.
                feature.Select2(true, MarkPlane);
                return;
            }
            var entity = o as Entity;
            if (entity != null)
                entity.Select4(true, data);
        }

        private DxfImportPanel _panel;

        private TaskPaneHost _host;
        private object _target;
        private string _reopenWith;

        /// <summary>
        /// The Task Pane preview: before and after, with the layers to turn on and off. A Task Pane that
        /// cannot be shown is logged and the page works without it.
        /// </summary>
        private void ShowPanel()
        {
            // The panel is optional: with NoPanel set, Report only fills the page's message group.
            if (NoPanel)
                return;
            _panel = new DxfImportPanel(Tool, FromSketch ? 15 : 14,
                FromSketch ? "clean-sketch" : "clean-dxf-import");
            try
            {
                _host = new TaskPaneHost(_app, _panel, Tool + " — before and after", AddIn.IconFiles(FromSketch ? 15 : 14));
            }
            catch (Exception ex)
            {
                Log.Warn(Title, "the Task Pane preview could not be shown", ex);
                _panel.Dispose();
                _panel = null;
                return;
            }
            _panel.SetLayers(LayerCounts(), _off);
            _panel.LayerToggled += (name, on) =>
                Guard(() => { if (on ? _off.Remove(name) : _off.Add(name)) Changed(); });
        }

        /// <summary>The file's layers, entities per layer, in the order first read.</summary>
        private List<KeyValuePair<string, int>> LayerCounts()
        {
            var counts = new Dictionary<string, int>();
            var names = new List<string>();
            foreach (var e in _drawing.Entities)
            {
                // Entities without a layer are counted under the empty name, the same key Compute
                // uses to leave them out.
                var l = e.Layer ?? "";
                if (!counts.ContainsKey(l))
                {
                    counts[l] = 0;
                    names.Add(l);
                }
                counts[l]++;
            }
            return names.Select(l => new KeyValuePair<string, int>(l, counts[l])).ToList();
        }

        /// <summary>Turns a layer on or off, then recomputes and refreshes.</summary>
        internal void SetLayer(string name, bool on)
        {
            Guard(() => { if (on) _off.Remove(name); else _off.Add(name); Changed(); });
        }

        /// <summary>Reads the file when needed, leaves out the layers turned off, and cleans the rest.</summary>
        private void Compute()
        {
            var u = Settings.UnitToMm();
            // A file is read again only when the unit changes; layer and clean-up changes reuse
            // the drawing already read. A sketch is never read again.
            if (!FromSketch && (_drawing == null || u != _readUnit))
            {
                var dwg = string.Equals(Path.GetExtension(_path), ".dwg", StringComparison.OrdinalIgnoreCase);
                _drawing = dwg ? SketchEntities.ReadThroughSolidWorks(_app, _path, u)
                    : DxfReader.Read(_path, u);
                _readUnit = u;
            }
            // With no layers off, the drawing's own list is used as it is and nothing is left out.
            if (_off.Count == 0)
            {
                _used = _drawing.Entities;
                _unused = null;
            }
            else
            {
                // The two lists split the drawing by the same test, so every entity is in exactly
                // one of them.
                _used = _drawing.Entities.Where(e => !_off.Contains(e.Layer ?? "")).ToList();
                _unused = _drawing.Entities.Where(e => _off.Contains(e.Layer ?? "")).ToList();
            }
            _result = SketchClean.Clean(_used, Settings.ToClean());
        }

        /// <summary>A setting or the layer toggles changed: recompute and repaint everything that shows it.</summary>
        private void Changed()
        {
            Compute();
            RefreshAll();
            Report();
        }

        /// <summary>Recomputes and refreshes everything.</summary>
        internal void Apply()
        {
            Guard(Changed);
        }

        /// <summary>"2 arcs, 4 lines, 1 circle": a singular or plural word for the count on screen.</summary>
        private static string Count(int n, string one, string many)
        {
            // Counts above 999 take group separators: 1500 shows as "1,500" in an English culture.
            return n == 1 ? "1 " + one : n.ToString("N0") + " " + many;
        }

        private string _sketchName;
        private int _construction;
        private List<CleanEntity> _used;
        private List<CleanEntity> _unused;

        /// <summary>The numbers the page reports: what would be written, and how much the clean up did first.</summary>
        private void Report()
        {
            var f = _drawing;
            var c = _result;
            // What would be written: each kind named, lines / arcs / circles / splines.
            var shapes = new List<string>();
            var lines = c.Entities.Count(e => e.Kind == CleanKind.Line);
            var arcs = c.Entities.Count(e => e.Kind == CleanKind.Arc);
            var circles = c.Entities.Count(e => e.Kind == CleanKind.Circle);
            var splines = c.Entities.Count(e => e.Kind == CleanKind.Spline);
            if (lines > 0) shapes.Add(Count(lines, "line", "lines"));
            if (arcs > 0) shapes.Add(Count(arcs, "arc", "arcs"));
            if (circles > 0) shapes.Add(Count(circles, "circle", "circles"));
            if (splines > 0) shapes.Add(Count(splines, "spline", "splines") + string.Format(" ({0:N0} points)", c.SplinePointsAfter));

            var summary = Name + ": " + Count(c.Before, "piece", "pieces")
                + " → " + Count(c.Entities.Count, "entity", "entities");
            var cleaned = new List<string>();
            if (c.PointsMerged > 0) cleaned.Add(Count(c.PointsMerged, "point merged", "points merged"));
            if (c.Duplicates + c.Overlaps > 0)
                cleaned.Add(Count(c.Duplicates + c.Overlaps, "duplicate / overlap removed", "duplicates / overlaps removed"));
            if (c.ZeroLength > 0) cleaned.Add(Count(c.ZeroLength, "zero-length piece removed", "zero-length pieces removed"));
            if (c.GapsClosed > 0) cleaned.Add(Count(c.GapsClosed, "gap closed", "gaps closed"));
            if (c.DetailsRemoved.Count > 0)
                cleaned.Add(Count(c.DetailsRemoved.Count, "small detail", "small details")
                    + string.Format(" under {0:0.#####} mm removed", c.MinDetail));
            var chip = new StringBuilder();
            chip.Append(summary).Append(shapes.Count > 0 ? ": " + string.Join(", ", shapes) + "." : ".");
            if (cleaned.Count > 0)
                chip.Append(" ").Append(string.Join(", ", cleaned)).Append(".");
            chip.Append(" " + Count(c.ClosedLoops, "closed loop", "closed loops"));
            chip.Append(c.OpenEnds.Count > 0
                ? ", " + Count(c.OpenEnds.Count, "open end", "open ends")
                    + " (red in the preview; Close gaps joins near ones)."
                : ", no open ends.");
            if (c.Touching.Count > 0)
                chip.Append(" " + Count(c.Touching.Count, "end lies", "ends lie")
                    + " on another entity (a T, not open).");
            chip.Append(string.Format(" Size {0:0.##} mm; merged within {1:0.#####} mm, fitted within {2:0.#####} mm.",
                c.Size, c.Tolerance, c.FitTolerance));
            var warn = false;
            // _unused is not null here, since Compute fills it whenever a layer is off.
            if (_off.Count > 0)
                chip.Append(" " + Count(_off.Count, "layer", "layers") + " left out (" + Count(_unused.Count, "piece", "pieces") + ").");
            if (c.Entities.Count == 0)
            {
                // Nothing written because every layer is off and nothing written because the file
                // is empty give different messages.
                chip.Append(_off.Count > 0 && f.Entities.Count > 0
                    ? " Nothing to import: every layer with geometry is left out."
                    : " Nothing to import: the file has no lines, arcs, circles or splines in its model space.");
                warn = true;
            }
            if (f.Skipped.Count > 0)
                chip.Append(" Left out: " + string.Join(", ",
                    f.Skipped.Select(k => string.Format("{0} {1}", k.Value, k.Key))) + ".");
            if (Settings.Relations)
                chip.Append(c.Entities.Count > RelationLimit
                    ? string.Format(" No relations: more than {0} entities.", RelationLimit)
                    : " Basic relations are added after writing (merged ends, horizontal / vertical, tangent).");
            // The undo warning is shown only where the write goes into an existing sketch; a new
            // sketch can still be deleted.
            if (c.Entities.Count > UndoLimit && (FromSketch || _intoOpenSketch))
            {
                chip.Append(string.Format(" More than {0} entities: Ctrl+Z will not take this back"
                    + " - save the part first.", UndoLimit));
                warn = true;
            }
            if (FromSketch)
                chip.Append(" OK replaces the sketch's geometry with the cleaned one"
                    + (_construction > 0 ? " (construction geometry stays)" : "")
                    + ". Relations and dimensions on the replaced entities are lost, and"
                    + " features built on them may need their references again.");
            else
            {
                if (f.ThroughSolidWorks)
                    chip.Append(" Read through SOLIDWORKS' own import.");
                // A file that names no unit, read with Units set to "from file", is read as
                // millimetres and the note is marked as important.
                if (f.FileUnits == null && Settings.Units == DxfUnits.FromFile)
                {
                    chip.Append(" The file names no unit: read as millimetres (Units changes that).");
                    warn = true;
                }
                else if (Settings.Units == DxfUnits.FromFile)
                    chip.Append(" Units from the file: " + f.FileUnits + ".");
                if (!_intoOpenSketch)
                    chip.Append(" OK writes a new sketch on the picked plane or flat face (none picked: the Front plane).");
                else
                    chip.Append(" OK writes into the open sketch.");
            }
            // For the Task Pane, when shown: the summary and the numbers under it.
            var panelInfo = summary + "\n" + (shapes.Count > 0 ? string.Join(", ", shapes)
                    : "nothing to import") + "\n"
                + Count(c.ClosedLoops, "closed loop", "closed loops") + ", "
                + Count(c.OpenEnds.Count, "open end", "open ends");
            _panel?.Set(_used, c, panelInfo, _unused);

            var note = chip.ToString();
            // The summary is the headline, so it is cut from the front of the notes, with the
            // colon or full stop that followed it.
            if (note.StartsWith(summary)) note = note.Substring(summary.Length).TrimStart(':', '.', ' ');
            ShowResult(summary, PageMessage.Sentences(note), warn);
        }

        /// <summary>A one-line report on the page's message group.</summary>
        private void Show(string message, bool important)
        {
            Message = _message.Say(_released ? null : Page, Tool, message, important);
        }

        /// <summary>The same report as sentences, each on its own line: the summary line first, then the
        /// notes (what was changed, what was left out, what OK will write).</summary>
        private void ShowResult(string headline, IEnumerable<string> lines, bool important = false)
        {
            Message = _message.Result(_released ? null : Page, headline, lines, important);
        }

        public void OnClose(int Reason)
        {
            // OnClose only records the reason and the plane: the write itself waits for
            // AfterClose, when the page is gone.
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            try
            {
                if (_target == null)
                    _target = PlaneInBox();
            }
            catch (COMException)
            {
            }
        }

        /// <summary>Runs once the page is closed: keeps the settings for the next time, releases the page,
        /// then writes, or reopens the page with another file.</summary>
        public void AfterClose()
        {
            if (_released)
                return;
            // The state is copied to locals first, because the finally block below releases the
            // page and the write that follows must not depend on page fields being intact.
            var ok = _ok;
            var next = _reopenWith;
            var target = _target;
            try
            {
                Current = null;
                var previous = _last;
                _last = Settings.Clone();
                // For a sketch, the page forced Position and AsBlock, so the DXF import's own
                // values are put back instead of these.
                if (FromSketch)
                {
                    // Units, position and block belong to the DXF import.
                    _last.Units = previous.Units;
                    _last.Position = previous.Position;
                    _last.AsBlock = previous.AsBlock;
                }
                else
                {
                    // The layer choice is remembered against this file's path, for Open to reuse
                    // on the same file.
                    _offPath = _path;
                    _offLast = _off;
                }
                _host?.Dispose();
                _host = null;
                _panel = null;
            }
            catch (Exception ex)
            {
                Log.Error(Title, "closing failed", ex);
            }
            finally
            {
                _released = true;
                PmpBuilder.DisposeHelpers(this);
                PmpBuilder.ReleasePage(this);
            }
            // The write or the reopen runs only after the page is released, so a new page opened
            // by Open never meets this one still marked as Current.
            try
            {
                if (next != null)
                    Open(_app, next, target);
                else if (ok && FromSketch)
                    Replace();
                else if (ok)
                    Import(target);
            }
            catch (Exception ex)
            {
                Log.Error(Tool, "writing failed", ex);
                LastImport = "failed: " + ex.Message;
                _app.SendMsgToUser2(Tool + ": " + ex.Message,
                    (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        /// <summary>
        /// Clean Sketch OK: the sketch's own segments are deleted and the cleaned entities written in their
        /// place, in one undo step. A sketch that was opened only for this is closed again.
        /// </summary>
        private void Replace()
        {
            if (_result == null || _result.Entities.Count == 0)
            {
                LastImport = "nothing to write";
                return;
            }
            var sketchMgr = _doc.SketchManager;
            // A sketch not in edit mode is opened for the write and closed afterwards.
            var opened = false;
            if (sketchMgr.ActiveSketch == null)
            {
                var feature = ((PartDoc)_doc).FeatureByName(_sketchName) as Feature;
                if (feature == null)
                    throw new InvalidOperationException("The sketch " + _sketchName + " is no longer there.");
                _doc.ClearSelection2(true);
                if (!feature.Select2(false, 0))
                    throw new InvalidOperationException("The sketch " + _sketchName + " could not be selected.");
                _doc.EditSketch();
                if (sketchMgr.ActiveSketch == null)
                    throw new InvalidOperationException("SOLIDWORKS did not open " + _sketchName + " for editing.");
                opened = true;
            }
            var sketch = sketchMgr.ActiveSketch;
            var doc2 = _doc.Extension;

            var swasWaiting = _app.CommandInProgress;
            DxfWriteResult written = null;
            int deleted = 0, notDeleted = 0;
            var relations = "";
            // Everything from the delete to the relations is recorded as one undo object, so a
            // single Ctrl+Z takes back both the removal of the old geometry and the cleaned write.
            doc2.StartRecordingUndoObject();
            try
            {
                List<SketchSegment> old;
                try
                {
                    _app.CommandInProgress = true;
                    old = SketchEntities.Segments(sketch, out _, out _);
                }
                finally
                {
                    _app.CommandInProgress = swasWaiting;
                }
                deleted = old.Count;
                if (deleted > 0)
                {
                    _doc.ClearSelection2(true);
                    // Segments are wrapped in DispatchWrapper so that the array reaches
                    // MultiSelect2 as COM dispatch objects.
                    doc2.MultiSelect2(old.Select(x => new DispatchWrapper(x)).ToArray(), false, null);
                    _doc.EditDelete();
                    try
                    {
                        _app.CommandInProgress = true;
                        notDeleted = SketchEntities.Segments(sketch, out _, out _).Count;
                    }
                    finally
                    {
                        _app.CommandInProgress = swasWaiting;
                    }
                }
                // Plain write, no sketch block: the cleaned geometry takes the place of what it came from.
                written = SwProgress.Run(_app, SketchTitle, p =>
                    DxfSketch.Write(_doc, _result.Entities, new Vec2(0, 0), (done, total) =>
                            p.Report("writing the sketch", done, total),
                        _app, Undoable), true);
                relations = Relate(written, new Vec2(0, 0));
            }
            finally
            {
                // One undo step for the whole write.
                try
                {
                    doc2.FinishRecordingUndoObject2(SketchTitle, false);
                }
                catch (Exception ex)
                {
                    Log.Warn(SketchTitle, "the undo step could not be closed", ex);
                }
                _doc.ClearSelection2(true);
                _doc.GraphicsRedraw2();
            }
            // The sketch is closed only after the undo step is finished, and only when this method
            // opened it, so a sketch the user was already editing stays open.
            if (opened)
                sketchMgr.InsertSketch(true);
            LastImport = string.Format("{0}: {1} entities replaced by {2} in {3:0.0} s{4}",
                _sketchName, deleted, written.Written, written.Seconds, relations)
                + (notDeleted > 0 ? string.Format("; {0} old entities could not be deleted", notDeleted) : "")
                + (written.Failed > 0 ? string.Format("; {0} refused by SOLIDWORKS", written.Failed) : "");
            if (notDeleted > 0 || written.Failed > 0)
            {
                Log.Warn(SketchTitle, LastImport, null);
                _app.SendMsgToUser2(SketchTitle + ": "
                        + (notDeleted > 0 ? string.Format("{0} of the old entities could not be deleted (they"
                              + " are still in the sketch, under the cleaned ones). ", notDeleted) : "")
                        + (written.Failed > 0 ? string.Format("SOLIDWORKS refused {0} of {1} cleaned entities.",
                            written.Failed, written.Written + written.Failed) : ""),
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        /// <summary>OK: writes the cleaned entities as sketch geometry, into the sketch that is open, or
        /// into a new sketch on the picked plane or face (none picked: the first reference plane).</summary>
        private void Import(object target)
        {
            if (_result == null || _result.Entities.Count == 0)
            {
                LastImport = "nothing to import";
                return;
            }
            var sketchMgr = _doc.SketchManager;
            // A sketch must be active after this block: either it already was or InsertSketch
            // opened one, and a failure throws.
            var intoOpen = sketchMgr.ActiveSketch == null;
            var where = "into the open sketch";
            if (intoOpen)
            {
                // A new sketch on the picked plane or face, else on the first reference plane.
                _doc.ClearSelection2(true);
                var target2d = false;
                var feature = target as Feature;
                // A plane that cannot be selected, or no plane at all, falls through to the first
                // reference plane in the tree.
                if (feature != null)
                    target2d = feature.Select2(false, 0);
                else
                {
                    var entity = target as Entity;
                    if (entity != null)
                        target2d = entity.Select4(false, null);
                }
                where = target2d ? "into a new sketch on the picked plane / face"
                    : "into a new sketch on the Front plane";
                if (!target2d)
                {
                    Feature front = null;
                    // The first feature of type RefPlane in the tree is used.
                    for (var f = (Feature)_doc.FirstFeature(); f != null && front == null; f = (Feature)f.GetNextFeature())
                        if (f.GetTypeName2() == "RefPlane") front = f;
                    // No plane to fall back on ends the import before any write, with a message
                    // asking for one.
                    if (front == null || !front.Select2(false, 0))
                        throw new InvalidOperationException("No plane to sketch on: pick a plane or a flat face.");
                }
                sketchMgr.InsertSketch(true);
                if (sketchMgr.ActiveSketch == null)
                    throw new InvalidOperationException("SOLIDWORKS did not open a sketch there."
                        + " Pick a plane or a flat face.");
            }

            // As in file writes in place; Centred moves the drawing's middle onto the origin.
            var shift = new Vec2(0, 0);
            // The bounds are taken from 17 points along each entity, at steps of 1/16 from 0 to 1,
            // so arcs and splines count their curve and not only their ends.
            if (Settings.Position == DxfPosition.CentredOnOrigin)
            {
                double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
                foreach (var e in _result.Entities)
                    for (var k = 0; k <= 16; k++)
                    {
                        var p = e.PointAt(k / 16.0);
                        minx = Math.Min(minx, p.X);
                        miny = Math.Min(miny, p.Y);
                        maxx = Math.Max(maxx, p.X);
                        maxy = Math.Max(maxy, p.Y);
                    }
                // The shift moves the box's middle to the origin: a box from (10, 20) to (30, 60)
                // gives a shift of (-20, -40).
                shift = new Vec2(-(minx + maxx) / 2, -(miny + maxy) / 2);
            }

            var doc2 = _doc.Extension;
            DxfWriteResult written = null;
            string block = "", relations = "";
            // The whole write, the entities and the sketch block, is one undo step.
            doc2.StartRecordingUndoObject();
            try
            {
                written = SwProgress.Run(_app, Title, p => DxfSketch.Write(_doc, _result.Entities, shift,
                    (done, total) => p.Report("writing the sketch", done, total), _app, Undoable), true);
                // The basic relations, inside this step so Ctrl+Z takes them too.
                relations = Relate(written, shift);
                // The block is made only from the segments actually written; refused ones are null
                // and are dropped first.
                if (Settings.AsBlock && written.Written > 0)
                {
                    // The segments that were written, selected together, become the block's entities.
                    var cut = written.Segments.Where(s => s != null).Select(s => new DispatchWrapper(s)).ToArray();
                    _doc.ClearSelection2(true);
                    var selected = doc2.MultiSelect2(cut, false, null);
                    // When no segment could be selected, no block is asked for, and the geometry
                    // stays in the sketch unblocked.
                    SketchBlockDefinition block2 = selected > 0 ? sketchMgr.MakeSketchBlockFromSelected(null) : null;
                    block = block2 != null ? ", as one sketch block" : "; SOLIDWORKS did not make the sketch block"
                            + " (the geometry is there, unblocked)";
                    if (block2 == null)
                        Log.Warn(Title, string.Format("the sketch block was not made ({0} of {1} segments"
                            + " selected)", selected, cut.Length), null);
                }
            }
            finally
            {
                try
                {
                    doc2.FinishRecordingUndoObject2(Title, false);
                }
                catch (Exception ex)
                {
                    Log.Warn(Title, "the undo step could not be closed", ex);
                }
                _doc.ClearSelection2(true);
                _doc.GraphicsRedraw2();
            }
            // Zoom to fit follows only the branch that opened a new sketch.
            if (intoOpen)
                _doc.ViewZoomtofit2(); // a new sketch: show all of it
            LastImport = string.Format("{0}: {1} entities written {2} in {3:0.0} s{4}{5}",
                Path.GetFileName(_path), written.Written, where, written.Seconds, relations, block)
                + (written.Failed > 0 ? string.Format("; {0} refused by SOLIDWORKS", written.Failed) : "");
            if (written.Failed > 0)
            {
                Log.Warn(Title, LastImport, null);
                _app.SendMsgToUser2(string.Format(
                        "{0}: SOLIDWORKS refused {1} of {2} entities; the others are in the sketch.", Title,
                        written.Failed, written.Written + written.Failed),
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }
        }

        #region IPropertyManagerPage2Handler9

        public void OnSelectionboxListChanged(int Id, int Count)
        {
        }

        public void OnNumberboxChanged(int Id, double Value)
        {
            Guard(() =>
            {
                // Controls refreshed from code raise these events too; _busy keeps those from
                // recomputing, and Apply says whether the value changed a setting.
                if (!_busy && _builder.Apply(Id, Value))
                    Changed();
            });
        }

        public void OnCheckboxCheck(int Id, bool Checked)
        {
            Guard(() =>
            {
                if (!_busy && _builder.Apply(Id, Checked))
                    Changed();
            });
        }

        public void OnTextboxChanged(int Id, string Text)
        {
            Guard(() =>
            {
                if (!_busy && _builder.Apply(Id, Text))
                    Changed();
            });
        }

        public void OnComboboxSelectionChanged(int Id, int Item)
        {
            Guard(() =>
            {
                if (!_busy && _builder.Apply(Id, Item))
                    Changed();
            });
        }

        public void OnButtonPress(int Id)
        {
            // "Another file...": ask for it, remember the plane in the box and close the page;
            // AfterClose opens it again with the new file.
            Guard(() =>
            {
                if (Id != BtnBrowse)
                    return;
                // Cancelling the file dialog leaves the page open as it was.
                var picked = Browse(_app);
                if (picked != null)
                {
                    // The plane is read before closing, while the box still holds it, and passed
                    // to the page that opens with the new file.
                    _target = PlaneInBox();
                    _reopenWith = picked;
                    ((IPropertyManagerPage2)Page).Close(false);
                }
            });
        }

        /// <summary>
        /// Every handler runs through here: an exception is logged and shown on the page rather
        /// than reaching SOLIDWORKS.
        /// </summary>
        private void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                Log.Error(Tool, "page", ex);
                Show("Unexpected error (see the log): " + ex.Message, true);
            }
        }

        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText)
        {
            // Only the plane box filters its picks; any other selection box accepts everything.
            return Id != SelPlane || IsPlane(Selection);
        }

        public void OnUndo()
        {
        }

        public void OnRedo()
        {
        }

        public bool OnPreview()
        {
            return true;
        }

        public void OnListboxSelectionChanged(int Id, int Item)
        {
        }

        public void OnNumberBoxTrackingCompleted(int Id, double Value)
        {
        }

        public void AfterActivation()
        {
        }

        /// <summary>
        /// The Help button: the documentation page, clean-dxf-import for a file, clean-sketch for a sketch.
        /// </summary>
        public bool OnHelp()
        {
            try
            {
                SupportLinks.OpenDocs(FromSketch ? "clean-sketch" : "clean-dxf-import");
            }
            catch (Exception ex)
            {
                Log.Warn("Help", "opening the documentation failed", ex);
            }
            return true;
        }

        public bool OnPreviousPage()
        {
            return false;
        }

        public bool OnNextPage()
        {
            return false;
        }

        public void OnWhatsNew()
        {
        }

        public bool OnTabClicked(int Id)
        {
            return true;
        }

        public void OnGroupExpand(int Id, bool Expanded)
        {
        }

        public void OnGroupCheck(int Id, bool Checked)
        {
        }

        public void OnOptionCheck(int Id)
        {
        }

        public void OnComboboxEditChanged(int Id, string Text)
        {
        }

        public void OnSelectionboxFocusChanged(int Id)
        {
        }

        public void OnSelectionboxCalloutCreated(int Id)
        {
        }

        public void OnSelectionboxCalloutDestroyed(int Id)
        {
        }

        public int OnActiveXControlCreated(int Id, bool Status)
        {
            return 0;
        }

        public void OnSliderPositionChanged(int Id, double Value)
        {
        }

        public void OnSliderTrackingCompleted(int Id, double Value)
        {
        }

        public bool OnKeystroke(int Wparam, int Message, int Lparam, int Id)
        {
            return false;
        }

        public void OnPopupMenuItem(int Id)
        {
        }

        public void OnPopupMenuItemUpdate(int Id, ref int retval)
        {
        }

        public void OnGainedFocus(int Id)
        {
        }

        public void OnLostFocus(int Id)
        {
            // Leaving a control ends any edit still in progress in it.
            Guard(() => _builder.EndEdit(Id));
        }

        public int OnWindowFromHandleControlCreated(int Id, bool Status)
        {
            return 0;
        }

        public void OnListboxRMBUp(int Id, int PosX, int PosY)
        {
        }

        #endregion
    }
}
