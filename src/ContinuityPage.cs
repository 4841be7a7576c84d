/*
 * Checks how smoothly faces meet along edges, as a SOLIDWORKS PropertyManager page with a Task
 * Pane list beside it. Open takes the edges, faces or bodies already picked and builds and shows
 * the page. It then moves the picks into the selection box and starts a 300 ms timer that runs
 * Measure. Measure reads the box, runs ContinuityCheck.Measure, then Draw paints coloured
 * temporary wire bodies and Report writes a summary or the detail of one join. Setting changes
 * either re-judge the existing run or schedule a new measurement. _busy keeps the page's own
 * control and selection changes from re-entering the handlers, and _released marks the single
 * teardown in AfterClose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Checks the joins between faces: the tangent plane (G1) needs the two normals to turn
    /// together, the curvature (G2) needs the radius to be the same either side.
    ///
    /// Nothing picked: every edge of the part's visible bodies. One edge picked: its samples
    /// are drawn as hairs, so what "across the edge" means is seen rather than deduced.
    /// Several edges, faces or bodies: only those.
    /// </summary>
    [ComVisible(true)]
    public class ContinuityPage : IPropertyManagerPage2Handler9
    {

        /// <summary>
        /// The page on screen. Open sets it just before Show2, and it goes back to null when the
        /// show fails or in AfterClose.
        /// </summary>
        internal static ContinuityPage Current { get; private set; }

        /// <summary>
        /// The text last returned by the PageMessage calls in Show and ShowResult, kept so it can
        /// be read back.
        /// </summary>
        internal string Message { get; private set; }

        /// <summary>
        /// Control ids for the page's own controls, passed to AddControl2 and compared in the event
        /// handlers.
        /// </summary>
        private const int GItems = 1;
        private const int SelItems = 2;
        private const int BtnReport = 4;
        /// <summary>
        /// The legend loop adds its index to this, so the five rows take ids 10 to 14.
        /// </summary>
        private const int LblLegend = 10;   // and four more

        /// <summary>
        /// Selection mark given to the box and to every pick made through SelectInBox;
        /// SelectedObjects reads only this mark, so it sees just the box contents.
        /// </summary>
        private const int MarkItems = 1;

        private const string Title = "Continuity Check";

        private readonly SldWorks _app;
        private readonly ModelDoc2 _doc;
        /// <summary>
        /// The page's working settings, bound to the generated controls in Create; Changed copies
        /// them to _last after every change.
        /// </summary>
        internal ContinuitySettings Settings;
        // Internal like the other pages', so the tests (same assembly) can reach it.
        internal PropertyManagerPage2 Page;
        private PmpBuilder _builder;
        private PropertyManagerPageSelectionbox _box;
        /// <summary>
        /// True while the page itself changes the selection, the controls or runs a measurement;
        /// the handlers ignore events while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set once, in AfterClose; from then on Measure, Draw, RefreshAll and ScheduleMeasure
        /// return at once, and messages go to no page.
        /// </summary>
        private bool _released;
        /// <summary>
        /// One-shot delay: ScheduleMeasure restarts it, and its Tick stops it before measuring.
        /// </summary>
        private System.Windows.Forms.Timer _measureTimer;
        /// <summary>
        /// The latest measurement, null until the first Measure has run.
        /// </summary>
        private ContinuityRun _run;

        // The report list in the Task Pane.
        private ContinuityPanel _panel;
        /// <summary>
        /// Owns the Task Pane. AfterClose disposes it before dropping _panel.
        /// </summary>
        private TaskPaneHost _host;
        /// <summary>
        /// The sample count and open-edge pairing that _run was measured with. Changed compares the
        /// settings against them to decide between re-judging and re-measuring.
        /// </summary>
        private int _measuredSamples;
        private bool _measuredPairing;
        /// <summary>
        /// When set, ShowPanel does nothing, so the page runs without a Task Pane and HasPanel
        /// stays false.
        /// </summary>
        internal static bool NoPanel;

        /// <summary>
        /// Every control added in Create, in the order added: the group, the box, the legend rows
        /// and the button.
        /// </summary>
        private readonly List<object> _controls = new List<object>();
        /// <summary>
        /// Each legend label with its colour, so Open can colour the squares again once the page is
        /// shown.
        /// </summary>
        private readonly List<(PropertyManagerPageLabel Row, int Colour)> _legend = new List<(PropertyManagerPageLabel, int)>();
        /// <summary>
        /// The temporary wire bodies now displayed. ClearDisplay hides them all and empties the
        /// list.
        /// </summary>
        private readonly List<Body2> _display = new List<Body2>();
        /// <summary>
        /// Index into _run.Joins of the join chosen in the Task Pane or zoomed to, or -1 for none.
        /// Measure resets it because a new run numbers its joins afresh.
        /// </summary>
        private int _focus = -1;
        /// <summary>
        /// True when the box holds exactly one edge; DetailJoin then shows that edge's first join
        /// in detail.
        /// </summary>
        private bool _detailPicked;
        private readonly PageMessage _message = new PageMessage();

        // BGR, like the page item colours.
        private const int Green = 0x00B400;     // G2: smooth
        /// <summary>
        /// Read as BGR, 0x00C8FF is red 255, green 200, blue 0.
        /// </summary>
        private const int Yellow = 0x00C8FF;    // G1: curvature jump
        private const int Red = 0x0000E6;       // G0: kink
        private const int Magenta = 0xE600E6;   // gap
        private const int Grey = 0x808080;

        /// <summary>
        /// The latest run, read from outside the page.
        /// </summary>
        internal ContinuityRun LastRun => _run;

        /// <summary>
        /// Stores only; Create adds the controls. Open is the only caller.
        /// </summary>
        private ContinuityPage(SldWorks app, ModelDoc2 doc, ContinuitySettings settings)
        {
            _app = app;
            _doc = doc;
            Settings = settings;
        }

        public static void Open(SldWorks app)
        {
            // A page still registered as Current is detached and handed to PmpBuilder.Abandon
            // before a new one is built, so two pages never share Current.
            if (Current != null)
            {
                Log.Warn(Title, "an earlier page was still marked open; opening a new one", null);
                var stale = Current;
                Current = null;
                PmpBuilder.Abandon(stale, Title);
            }

            // Only a part document is accepted: no document, an assembly or a drawing gets an
            // information box and no page.
            if (!(app.ActiveDoc is ModelDoc2 doc) || !(doc is PartDoc))
            {
                app.SendMsgToUser2("Continuity Check works in a part: open one, and pick edges, faces or bodies (or nothing for the whole part).",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }

            // Anything already picked becomes the items. Edges, faces and bodies only: another
            // kind of entity would not belong on this page.
            var picks = new List<object>();
            // The picks are read before the page exists, because the selection is cleared once
            // they are saved.
            var mgr = (SelectionMgr)doc.SelectionManager;
            // Mark -1 reads every selected object whatever its mark. Selection indices start at 1,
            // so the loop runs from 1 to the count inclusive.
            for (int i = 1; i <= mgr.GetSelectedObjectCount2(-1); i++)
            {
                object o = mgr.GetSelectedObject6(i, -1);
                if (o != null
                    && (o is Edge || o is Face2 || o is Body2))
                    picks.Add(o);
            }

            // The new page starts from a copy of _last, so edits change only this page's Settings
            // until Changed copies them back.
            var page = new ContinuityPage(app, doc, _last.Clone());
            page.Create();
            // Fills the generated controls from Settings with _busy on, so filling them does not
            // trigger Changed.
            page.RefreshAll();

            // What was picked goes into the box; the plain selection is cleared.
            doc.ClearSelection2(true);

            // Registered before Show2 and unregistered again if the page does not show.
            Current = page;
            int r = page.Page.Show2(0);
            // The page never opened, so AfterClose is run here by hand to release the display, the
            // page and its helpers.
            if (r != (int)swPropertyManagerPageStatus_e.swPropertyManagerPageStatus_Okay)
            {
                Current = null;
                page.AfterClose();
                Log.Warn(Title, $"SOLIDWORKS did not show the page (Show2 returned {r})", null);
                app.SendMsgToUser2($"{Title}: SOLIDWORKS did not show the page (code {r}).",
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }

            // The legend squares are coloured again now the page is shown, from the colours stored
            // in _legend.
            foreach (var (row, colour) in page._legend)
                ColourSquare(row, colour);

            page._busy = true;     // the timer below does the measuring
            // The saved picks go back into the selection under the box's mark. _busy keeps the
            // resulting list-changed events from each scheduling a measurement.
            try { page.SelectInBox(picks); }
            finally { page._busy = false; }
            // The pane comes up before the first measurement; Measure hands it the run through
            // SetRun.
            page.ShowPanel();
            // Measure once the selection change above has arrived. The timer fires from the
            // message loop, so the measure it starts never runs nested inside another callback.
            page._measureTimer = new System.Windows.Forms.Timer { Interval = 300 };
            // The tick stops the timer first, so each ScheduleMeasure yields one measurement.
            // Guard keeps an exception in Measure from reaching SOLIDWORKS.
            page._measureTimer.Tick += (_, __) =>
            {
                page._measureTimer.Stop();
                page.Guard(page.Measure);
            };
            // Starts the first 300 ms wait; until this point the timer did not exist and
            // ScheduleMeasure would have done nothing.
            page.ScheduleMeasure();
        }

        /// <summary>
        /// Builds the page with OK and Cancel and with this object as its handler. When SOLIDWORKS
        /// returns no page, the exception goes up through Open, before Current is set.
        /// </summary>
        private void Create()
        {
            int errors = 0;
            Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(Title,
                (int)(swPropertyManagerPageOptions_e.swPropertyManagerPageOption_OkayButton
                    | swPropertyManagerPageOptions_e.swPropertyManagerPageOption_CancelButton),
                this, ref errors);
            if (Page == null)
                throw new InvalidOperationException($"SOLIDWORKS did not create the {Title} page (error {errors}).");
            PmpBuilder.TitleIcon(Page, 12);

            int options = (int)swAddControlOptions_e.swControlOptions_Visible | (int)swAddControlOptions_e.swControlOptions_Enabled;
            short style = (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge;

            _builder = new PmpBuilder(Page, 100);
            // Gives the builder the document and OnNumberboxChanged, the handler number-box edits
            // are reported through.
            _builder.FollowTyping(_doc, OnNumberboxChanged);

            var items = (PropertyManagerPageGroup)Page.AddGroupBox(GItems, "Edges, faces or bodies",
                (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Visible | (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded);
            _controls.Add(items);
            // The box takes several items of mixed kinds. Each pick made in it carries MarkItems,
            // which is how SelectedObjects finds the box contents.
            _box = (PropertyManagerPageSelectionbox)items.AddControl2(
                SelItems, Cps(swPropertyManagerPageControlType_e.swControlType_Selectionbox), "Edges, faces or bodies",
                style,
                options,
                "What to check: edges, the edges of faces, or every edge of a body. Nothing picked: every edge of the part's visible bodies. One edge picked: its samples are shown as hairs.");
            PmpBuilder.BoxPicture(_box, swControlBitmapLabelType_e.swBitmapLabel_SelectFaceEdge);
            _box.SingleEntityOnly = false;
            _box.Style = (int)swPropMgrPageSelectionBoxStyle_e.swSelectionBoxStyle_MultipleItemSelect;
            _box.Mark = MarkItems;
            _box.Height = 70;
            // Edges, faces, solid and surface bodies are the only kinds the box accepts.
            // OnSubmitSelection therefore accepts everything that reaches it.
            _box.SetSelectionFilters(new int[]
            {
                (int)swSelectType_e.swSelEDGES,
                (int)swSelectType_e.swSelFACES,
                (int)swSelectType_e.swSelSOLIDBODIES,
                (int)swSelectType_e.swSelSURFACEBODIES,
            });
            _builder.Place(items, _box, 74);
            _controls.Add(_box);

            // Which verdicts exist, each coloured in the picture and in the report.
            var legend = new[]
            {
                (JoinClass.G2, "G2: curvature continuous"),
                (JoinClass.G1, "G1: tangent, curvature jumps"),
                (JoinClass.G0, "Kink: small angle (G0)"),
                (JoinClass.Gap, "Gap: faces apart"),
                (JoinClass.Sharp, "Sharp: a deliberate edge"),
            };
            // The rows and their colours are rebuilt together, so _legend always matches the
            // labels on the page.
            _legend.Clear();
            for (int i = 0; i < legend.Length; i++)
            {
                // Each row's text starts with the square that ColourSquare tints; the rest of the
                // label keeps the normal colour.
                var row = (PropertyManagerPageLabel)items.AddControl2(LblLegend + i,
                    Cps(swPropertyManagerPageControlType_e.swControlType_Label), "■  " + legend[i].Item2,
                    style,
                    options,
                    "The colour the joins are drawn in, here and in the Task Pane list");
                _legend.Add((row, Colour(legend[i].Item1)));
                ColourSquare(row, Colour(legend[i].Item1));
                _builder.Place(items, row, PmpBuilder.RowLabel);
                _controls.Add(row);
            }

            object report = items.AddControl2(BtnReport,
                Cps(swPropertyManagerPageControlType_e.swControlType_Button), "Save report...",
                style,
                options,
                "Every join measured, as a CSV table: verdict, length, largest gap, angle and curvature jump, where the worst point is");
            _builder.Place(items, report, PmpBuilder.RowButton);
            _controls.Add(report);

            // Generates the settings controls from the ContinuitySettings type. The lambda reads
            // the Settings field each time it runs, not a copy taken here.
            _builder.AddGroups(typeof(ContinuitySettings), () => Settings, EditorScope.All, null, "", true, null, null);
        }

        // --- helpers ----------------------------------------------------------

        internal static short Cps(swPropertyManagerPageControlType_e t) => (short)t;

        /// <summary>Colours the small square opening a legend row. It is the row's FIRST character,
        /// so the rest of the line stays normal.</summary>
        private static void ColourSquare(PropertyManagerPageLabel row, int colour)
        {
            // Colours one character starting at index 0. A COMException leaves the legend
            // uncoloured but working.
            try { row.set_CharacterColor(0, 1, colour); }
            catch (COMException) { /* a SOLIDWORKS build without per-character colour */ }
        }

        /// <summary>
        /// Pushes Settings into the generated controls with _busy on. It restores the earlier _busy
        /// value rather than false, so a call made inside another busy section does not end it
        /// early.
        /// </summary>
        private void RefreshAll()
        {
            if (_released) return;
            bool was = _busy;
            _busy = true;
            try { _builder.Refresh(); }
            finally { _busy = was; }
        }

        /// <summary>
        /// Reads only the objects carrying the box's mark, skipping any other kind of entity.
        /// </summary>
        private List<object> SelectedObjects()
        {
            var mgr = (SelectionMgr)_doc.SelectionManager;
            var list = new List<object>();
            for (int i = 1; i <= mgr.GetSelectedObjectCount2(MarkItems); i++)
            {
                object o = mgr.GetSelectedObject6(i, MarkItems);
                // Keep the report to the kinds of entity that were asked for.
                if (o != null && (o is Edge || o is Face2 || o is Body2))
                    list.Add(o);
            }
            return list;
        }

        /// <summary>Puts the given picks into the box (the MARK the page reads them from).
        /// A Body2 goes through IBody2::Select2 so the box shows a body; edges and faces
        /// accept Select4.</summary>
        private void SelectInBox(IEnumerable<object> objects)
        {
            // Every pick is appended (true) and tagged with MarkItems, so it lands in the box and
            // keeps the earlier ones. Each object must be a Body2 or an Entity; anything else
            // fails the cast.
            var data = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            data.Mark = MarkItems;
            foreach (var o in objects)
            {
                if (o is Body2 body) body.Select2(true, data);
                else ((Entity)o).Select4(true, data);
            }
        }

        // --- pane host ----------------------------------------------------------------

        private void ShowPanel()
        {
            // The panel's events run through Guard like the page's own. Focusing a join redraws
            // its detail in place; zooming also moves the view.
            if (NoPanel) return;
            _panel = new ContinuityPanel();
            _panel.FocusJoin += k => Guard(() => { _focus = k; Draw(); Report(); });
            _panel.ZoomJoin += k => Guard(() => Zoom(k));
            // When the pane cannot be created, the panel is disposed and left null. The page keeps
            // working, and Report then asks for a picked edge instead of a click in the list.
            try { _host = new TaskPaneHost(_app, _panel, "Continuity Check — joins", AddIn.IconFiles(12)); }
            catch (Exception ex) { Log.Warn(Title, "the Task Pane list could not be shown", ex); _panel.Dispose(); _panel = null; }
        }

        /// <summary>Zooms to one join and shows it in detail.</summary>
        private void Zoom(int k)
        {
            // An index outside the current run, or a join with no points, is ignored.
            if (_run == null || k < 0 || k >= _run.Joins.Count) return;
            var pts = _run.Joins[k].Points;
            if (pts.Count == 0) return;
            // The join's bounding box is grown by half its length on every side, at least 5 mm. A
            // 40 mm edge gets 20 mm of margin; a 6 mm edge gets 5 mm, not 3 mm.
            double pad = Math.Max(0.005, 0.5 * _run.Joins[k].LengthM);
            _doc.ViewZoomTo2(pts.Min(p => p.X) - pad, pts.Min(p => p.Y) - pad, pts.Min(p => p.Z) - pad,
                pts.Max(p => p.X) + pad, pts.Max(p => p.Y) + pad, pts.Max(p => p.Z) + pad);
            _focus = k;
            Draw();
            Report();
        }

        /// <summary>
        /// Restarting rather than starting means a burst of changes ends in one measurement, 300 ms
        /// after the last. It does nothing before Open has created the timer or after release.
        /// </summary>
        private void ScheduleMeasure()
        {
            if (_released || _measureTimer == null) return;
            _measureTimer.Stop();
            _measureTimer.Start();
        }

        /// <summary>
        /// The detail join in order of preference: the focused row, then the first join of a single
        /// picked edge, otherwise null for the survey. For example, _focus 2 in a run of 5 joins
        /// gives the third join.
        /// </summary>
        private ContinuityJoin DetailJoin =>
            _run == null ? null
            : _focus >= 0 && _focus < _run.Joins.Count ? _run.Joins[_focus]
            : _detailPicked && _run.Joins.Count >= 1 ? _run.Joins[0]
            : null;

        // --- measure ------------------------------------------------------

        /// <summary>Reads the picked items and refreshes the run and the pictures. Changes only
        /// ask for it, through <see cref="ScheduleMeasure"/>.</summary>
        internal void Measure()
        {
            if (_released) return;

            // What was drawn before goes first.
            ClearDisplay();
            // The old wires are gone before the box is read, so nothing from the earlier run
            // remains on screen while measuring.
            var objects = SelectedObjects();
            _detailPicked = objects.Count == 1 && objects[0] is Edge;
            // An empty box passes null edges, the case the message below announces as every edge
            // of the part's visible bodies.
            var edges = objects.Count == 0 ? null : ContinuityCheck.EdgesOf(_doc, objects);
            Show(objects.Count == 0 ? "Checking every edge of the part's visible bodies..." : "Checking...", false);
            // _busy stays on for the whole run so events raised while measuring do not schedule
            // another measurement.
            _busy = true;
            try { _run = SwProgress.Run(_app, Title, p => ContinuityCheck.Measure(_app, _doc, edges, Settings, p), true); }
            finally { _busy = false; }
            // Recorded so Changed can tell whether a later change needs fresh geometry.
            _measuredSamples = Settings.Samples;
            _measuredPairing = Settings.PairOpenEdges;
            _focus = -1;
            _panel?.SetRun(_run);
            Draw();
            Report();
        }

        /// <summary>A changed number rejudges the measured joins. A changed sample count or
        /// open-edge pairing needs a new measurement.</summary>
        private void Changed()
        {
            // RefreshAll puts the applied value back into the controls, and _last keeps it for the
            // next page. A new sample count, for example 20 to 40, re-measures. A tighter angle
            // tolerance only re-judges the existing samples through Reclassify.
            RefreshAll();
            _last = Settings.Clone();
            if (_run == null || Settings.Samples != _measuredSamples || Settings.PairOpenEdges != _measuredPairing)
            {
                ScheduleMeasure();
                return;
            }
            ContinuityCheck.Reclassify(_run, Settings);
            _panel?.Rejudged();
            Draw();
            Report();
        }

        /// <summary>
        /// Sharp, Unmeasured and any other class are drawn grey.
        /// </summary>
        private static int Colour(JoinClass c)
        {
            switch (c)
            {
                case JoinClass.G2: return Green;
                case JoinClass.G1: return Yellow;
                case JoinClass.G0: return Red;
                case JoinClass.Gap: return Magenta;
                default: return Grey;
            }
        }

        /// <summary>Wires the page placed in the model only (the tests read it).</summary>
        internal int DisplayedWires => _display.Count;

        /// <summary>Paints the run: the joins, and for one detail join its samples as hairs along
        /// the face normal. Sharp edges are drawn only when asked for or when shown in detail.
        /// The old picture is always cleared first.</summary>
        private void Draw()
        {
            // Joins with a note or left unmeasured are not drawn. Sharp joins appear only when
            // ShowSharp is on or when the join is the detail one. Each join is thinned to at most
            // 60 points before its wire is built.
            ClearDisplay();
            if (_run == null || _released) return;
            var modeler = (Modeler)_app.GetModeler();
            var detail = DetailJoin;
            foreach (var j in _run.Joins)
            {
                if (j.Note != null || j.Result.Class == JoinClass.Unmeasured) continue;
                if (j.Result.Class == JoinClass.Sharp && !Settings.ShowSharp && j != detail) continue;
                Wire(modeler, Thin(j.Points, 60), Colour(j.Result.Class));
            }
            if (detail != null) Hairs(modeler, detail);
            _doc.GraphicsRedraw2();
        }

        private void Hairs(Modeler modeler, ContinuityJoin j)
        {
            // No hairs for a sharp join or one without samples.
            if (j.Samples.Count == 0 || j.Result.Class == JoinClass.Sharp) return;
            var tol = Settings.Tolerances(_run.FlatPerM);
            bool tangent = j.Result.Class == JoinClass.G1 || j.Result.Class == JoinClass.G2;
            // What a hair's height measures: the gap for a gap join, the angle for a kink, and for
            // a tangent join the difference of the two curvatures, or 0 where a sample has none.
            double Mismatch(JoinSample s)
                => j.Result.Class == JoinClass.Gap ? s.Gap
                 : !tangent ? s.AngleDeg
                 : !s.HasCurvature ? 0
                 : Math.Abs(s.KA - s.KB);
            double worst = j.Samples.Max(s => Mismatch(s));
            // All samples matching draws nothing. It also keeps the scale below from dividing by
            // zero.
            if (worst <= 0) return;
            // The tallest hair a fifth of the edge, whatever the verdict (the height shows how
            // bad it is, the colour what kind of bad).
            double scale = 0.2 * j.LengthM / worst;
            double sense = 1;
            // Flips the hairs when the face runs against its surface. A COMException keeps the
            // surface's own direction.
            try { sense = ((Face2)j.FaceA).FaceInSurfaceSense() ? 1 : -1; } catch (COMException) { }
            // Every tip is kept, including those of matching samples, so the line through the tips
            // follows the whole edge.
            var tips = new List<Vec3>();
            foreach (var s in j.Samples)
            {
                Vec3 tip = s.Point + s.Normal * (sense * Mismatch(s) * scale);
                tips.Add(tip);
                if ((tip - s.Point).Length < 1e-7) continue;   // this sample matched its face
                // One sample's own class.
                JoinClass sample = ContinuityMeasure.Classify(new[] { s }, tol).Class;
                Wire(modeler, new List<Vec3> { s.Point, tip }, Colour(sample));
            }
            // The line through the tips is drawn only from three tips up, in the join's own
            // colour.
            if (tips.Count >= 3) Wire(modeler, tips, Colour(j.Result.Class));
        }

        /// <summary>One wire through the given points, displayed in the part and remembered for
        /// the next wipe. A curve that will not build gets no wire.</summary>
        private void Wire(Modeler modeler, List<Vec3> pts, int colour)
        {
            // A curve needs at least two points. The coordinates are flattened to x, y, z triples
            // for CurveThrough.
            if (pts.Count < 2) return;
            var curve = GeoBuilder.CurveThrough(modeler,
                pts.SelectMany(q => new[] { q.X, q.Y, q.Z }).ToArray());
            if (curve == null) return;
            Body2 wire = modeler.CreateWireBody(new[] { curve }, 0);
            if (wire == null) return;
            // Shown as a temporary body that cannot be selected, and remembered so ClearDisplay
            // can hide it later.
            wire.Display3(_doc, colour, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
            _display.Add(wire);
        }

        /// <summary>
        /// Picks n indices spread evenly from the first point to the last. With 121 points and n =
        /// 60, i × 120 / 59 gives 0, 2, 4, … 120; a list no longer than n comes back as it is.
        /// </summary>
        private static List<Vec3> Thin(List<Vec3> pts, int n)
        {
            if (pts.Count <= n) return pts;
            return Enumerable.Range(0, n).Select(i => pts[(int)Math.Round(i * (pts.Count - 1.0) / (n - 1))]).ToList();
        }

        private void ClearDisplay()
        {
            // With nothing displayed there is no redraw.
            if (_display.Count == 0) return;
            foreach (var b in _display)
            {
                // A failing hide is skipped so the others are still hidden; the list is cleared
                // either way.
                try { b.Hide(_doc); }
                catch (COMException) { /* the document closed under us */ }
            }
            _display.Clear();
            try { _doc.GraphicsRedraw2(); }
            catch (COMException) { }
        }

        /// <summary>How bad a verdict is: a gap first, then a kink, then a curvature jump.</summary>
        private static int Severity(JoinClass c) => c == JoinClass.Gap ? 3 : c == JoinClass.G0 ? 2 : c == JoinClass.G1 ? 1 : 0;

        /// <summary>
        /// Metres to millimetres with up to two decimals: (0.0125, 0, 0.3) becomes "(12.5, 0, 300)
        /// mm".
        /// </summary>
        private static string At(Vec3 p) => $"({p.X * 1000:0.##}, {p.Y * 1000:0.##}, {p.Z * 1000:0.##}) mm";

        /// <summary>
        /// A curvature below the run's flat limit (0.01 1/m before any run) reads as flat;
        /// otherwise as a radius, so 20 1/m gives "R 50 mm".
        /// </summary>
        private string Curv(double k) => Math.Abs(k) < (_run?.FlatPerM ?? 0.01) ? "flat" : $"R {1000 / Math.Abs(k):0.##} mm";

        // --- report ----------------------------------------------------------------

        /// <summary>The detail of one join, or the summary of the run: how many joins, on how
        /// many edges, the worst ones, what else was found, how long it took.</summary>
        private void Report()
        {
            // Nothing is reported before the first run.
            if (_run == null) return;
            var measured = _run.Joins.Where(j => j.Note == null && j.Result.Class != JoinClass.Unmeasured).ToList();
            var detail = DetailJoin;
            if (detail != null)
            {
                // A focused row is named by its place in the run; a single picked edge is simply
                // called "Edge".
                string name = _focus >= 0 ? $"Join {_focus + 1} of {_run.Joins.Count}" : "Edge";
                // A join with a note shows only why it was not measured, as an important message.
                if (detail.Note != null) { Show(name + ": not measured — " + detail.Note + ".", true); return; }
                var r = detail.Result;
                var lines = new List<string>
                {
                    $"{(detail.Separate ? "Open edges of two bodies" : "Edge")}, {detail.LengthM * 1000:0.##} mm, {r.Samples} samples",
                };
                // Sharp joins skip the gap and angle lines. The curvature jump appears only for G1
                // and G0, where it takes part in the verdict.
                if (r.Class != JoinClass.Sharp)
                {
                    lines.Add($"Largest gap {r.MaxGap * 1000:0.######} mm");
                    lines.Add($"Largest angle {r.MaxAngleDeg:0.####}° (mean {r.MeanAngleDeg:0.####}°)");
                    if (r.Class == JoinClass.G1 || r.Class == JoinClass.G0)
                        lines.Add($"Curvature jump {r.MaxJump:0.###} 1/m ({100 * r.MaxShare:0.##} %, mean {100 * r.MeanShare:0.##} %)");
                }
                // The worst sample's position is shown only when its index falls inside the sample
                // list.
                if (r.Worst >= 0 && r.Worst < detail.Samples.Count)
                {
                    var s = detail.Samples[r.Worst];
                    lines.Add("Worst at " + At(s.Point)
                        + ((r.Class == JoinClass.G1 || r.Class == JoinClass.G0) && s.HasCurvature
                            ? $": across the edge {Curv(s.KA)} on one side, {Curv(s.KB)} on the other" : ""));
                }
                if (r.Class != JoinClass.Sharp) lines.Add("The hairs show it along the edge");
                ShowResult(name + ": " + ContinuityMeasure.Name(r.Class), new[] { r.Describe() }.Concat(lines));
                return;
            }
            var summary = new List<string>();
            // Gaps, kinks and G1 joins count as bad; G2, Sharp and Unmeasured have severity 0.
            var bad = measured.Where(j => Severity(j.Result.Class) > 0).ToList();
            // Sorted by severity first, so the second key only compares joins of one class: share
            // for G1, gap for gaps, angle for kinks. The three worst are listed.
            var worst = bad.OrderByDescending(j => Severity(j.Result.Class))
                .ThenByDescending(j => j.Result.Class == JoinClass.G1 ? j.Result.MaxShare
                                  : j.Result.Class == JoinClass.Gap ? j.Result.MaxGap : j.Result.MaxAngleDeg)
                .Take(3).ToList();
            if (worst.Count > 0)
                summary.AddRange(worst.Select(j => "Worst: " + j.Result.Describe()
                    + (j.Result.Worst >= 0 && j.Result.Worst < j.Samples.Count ? " at " + At(j.Samples[j.Result.Worst].Point) : "")));
            else if (measured.Count > 0) summary.Add("Every smooth join is G2 within the tolerances");
            if (_run.OpenAlone > 0) summary.Add($"{_run.OpenAlone} open edge(s) touch nothing");
            if (_run.Unreadable > 0) summary.Add($"{_run.Unreadable} join(s) on faces that could not be read");
            // Joins with a note, minus the unreadable ones, which already have their own line.
            int skipped = _run.Joins.Count(j => j.Note != null) - _run.Unreadable;
            if (skipped > 0) summary.Add($"{skipped} join(s) not measured");
            if (_run.Cancelled) summary.Add("⚠ Cancelled (Esc): only part of the edges checked");
            // The hint names the Task Pane only when it exists.
            summary.Add(_panel != null ? "Click a join in the Task Pane list (or pick one edge) to see it in detail"
                                       : "Pick one edge to see it in detail");
            summary.Add($"{measured.Count} join(s) on {_run.Edges} edge(s) · {_run.Seconds:0.0} s");
            int gaps = measured.Count(j => j.Result.Class == JoinClass.Gap), kinks = measured.Count(j => j.Result.Class == JoinClass.G0);
            string count = ContinuityMeasure.Summary(measured.Select(j => j.Result.Class));
            bool alert = _run.Cancelled || gaps + kinks > 0;
            // With gaps or kinks the headline counts them, for example "2 gaps · 1 G0 of 37
            // joins"; otherwise it is the class summary. The summary goes first in the lines
            // whenever it is not the headline or is longer than 31 characters, 29 when alerting.
            string headline = gaps + kinks == 0 ? count
                              : string.Join(" · ", new[] { gaps > 0 ? $"{gaps} gap{(gaps == 1 ? "" : "s")}" : null,
                                                           kinks > 0 ? $"{kinks} G0" : null }.Where(x => x != null)) + $" of {measured.Count} joins";
            if (headline != count || headline.Length > 31 - (alert ? 2 : 0)) summary.Insert(0, count);
            ShowResult(headline, summary, alert);
        }

        /// <summary>
        /// After release no page is passed, and Message keeps whatever text the call returns.
        /// </summary>
        private void Show(string message, bool important) =>
            Message = _message.Say(_released ? null : Page, Title, message, important);

        private void ShowResult(string headline, IEnumerable<string> lines, bool important = false) =>
            Message = _message.Result(_released ? null : Page, headline, lines, important);

        /// <summary>Every join measured, as a CSV table with a comment header on the tolerances
        /// and settings used; the two curvatures are in 1/m.</summary>
        internal static string Csv(ContinuityRun run, ContinuitySettings s, string part)
        {
            // Invariant culture keeps the decimal point a dot, so commas only ever separate
            // fields. The two header lines start with "#".
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var b = new StringBuilder();
            b.AppendLine($"# Continuity Check, {part}, {DateTime.Now:yyyy-MM-dd HH:mm}");
            b.AppendLine(string.Format(inv, "# tolerances: gap {0} mm, angle {1} deg, curvature {2} %, sharp above {3} deg; {4} samples per edge; flat below {5:0.####} 1/m",
                s.GapMm, s.AngleDeg, s.CurvaturePct, s.SharpDeg, s.Samples, run.FlatPerM));
            b.AppendLine("join,verdict,separate bodies,length mm,samples,max gap mm,max angle deg,mean angle deg,max curvature jump 1/m,max share %,mean share %,worst x mm,worst y mm,worst z mm,curvature A 1/m,curvature B 1/m,note");
            for (int i = 0; i < run.Joins.Count; i++)
            {
                var j = run.Joins[i];
                var r = j.Result;
                bool hasWorst = r.Worst >= 0 && r.Worst < j.Samples.Count;
                // The position column uses the worst sample, else the middle point of the join,
                // else the origin.
                var w = hasWorst ? j.Samples[r.Worst].Point : (j.Points.Count > 0 ? j.Points[j.Points.Count / 2] : new Vec3(0, 0, 0));
                // The two curvatures are left empty unless the worst sample has them.
                string kA = hasWorst && j.Samples[r.Worst].HasCurvature ? j.Samples[r.Worst].KA.ToString("0.#####", inv) : "";
                string kB = hasWorst && j.Samples[r.Worst].HasCurvature ? j.Samples[r.Worst].KB.ToString("0.#####", inv) : "";
                // Lengths and gaps are turned to mm and shares to percent. The note is quoted,
                // with double quotes made single, so it stays one cell even with commas in it.
                b.AppendLine(string.Format(inv,
                    "{0},{1},{2},{3:0.###},{4},{5:0.########},{6:0.#####},{7:0.#####},{8:0.#####},{9:0.###},{10:0.###},{11:0.###},{12:0.###},{13:0.###},{14},{15},\"{16}\"",
                    i + 1, j.Note != null ? "not measured" : ContinuityMeasure.Name(r.Class), j.Separate ? "yes" : "no",
                    j.LengthM * 1000, r.Samples, r.MaxGap * 1000, r.MaxAngleDeg, r.MeanAngleDeg, r.MaxJump, 100 * r.MaxShare, 100 * r.MeanShare,
                    w.X * 1000, w.Y * 1000, w.Z * 1000, kA, kB, (j.Note ?? "").Replace("\"", "'")));
            }
            return b.ToString();
        }

        /// <summary>
        /// Before any run there is only a message. Exceptions from writing the file reach Guard
        /// through OnButtonPress.
        /// </summary>
        private void SaveReport()
        {
            if (_run == null) { Show("Nothing measured yet.", true); return; }
            string filePath = _doc.GetTitle();
            using (var dlg = new System.Windows.Forms.SaveFileDialog
            {
                Title = "Save the continuity report",
                Filter = "CSV table (*.csv)|*.csv",
                DefaultExt = "csv",
                FileName = System.IO.Path.GetFileNameWithoutExtension(filePath) + " continuity.csv",
            })
            {
                // A cancelled dialog returns without a message.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // Encoding.UTF8 makes WriteAllText start the file with a byte-order mark.
                System.IO.File.WriteAllText(dlg.FileName, Csv(_run, Settings, filePath), Encoding.UTF8);
                ShowResult("Report saved", new[] { dlg.FileName });
            }
        }

        /// <summary>Tests: selects items into the box and measures, like a pick.</summary>
        internal void PickForTest(IEnumerable<object> objects)
        {
            // The same steps as Open, clearing the selection then filling the box under _busy, but
            // measuring at once instead of through the timer.
            _busy = true;
            try
            {
                _doc.ClearSelection2(true);
                SelectInBox(objects.ToList());
            }
            finally { _busy = false; }
            Measure();
        }

        /// <summary>Tests: applies a change the way the page would, then reacts to it.</summary>
        internal void Change(Action<ContinuitySettings> change)
        {
            // Changes Settings directly and then reacts as a handler would after a successful
            // Apply.
            change(Settings);
            Changed();
        }

        /// <summary>How many objects the box holds.</summary>
        internal int ItemCount => SelectedObjects().Count;

        /// <summary>The pane's content.</summary>
        internal ContinuityPanel Panel => _panel;

        /// <summary>Whether the pane is shown.</summary>
        internal bool HasPanel => _host != null;

        /// <summary>The detail join's zero-based row, or -1 for the whole-part survey (tests).</summary>
        internal int Focus => _focus;

        // --- lifetime ---

        public void OnClose(int Reason)
        {
            // Stops any pending measurement while the page closes. The rest of the cleanup waits
            // for AfterClose.
            _measureTimer?.Stop();
        }

        public void AfterClose()
        {
            // Runs once. The finally block marks the page released and disposes the helpers, the
            // timer and the page even if disposing the pane throws.
            if (_released) return;
            try
            {
                Current = null;
                ClearDisplay();
                _host?.Dispose();
                _host = null;
                _panel = null;   // only after the host
            }
            finally
            {
                _released = true;
                PmpBuilder.DisposeHelpers(this);
                _measureTimer?.Dispose();
                PmpBuilder.ReleasePage(this);
            }
        }

        // --- events ------------------------------------------------------------------

        public void OnSelectionboxListChanged(int Id, int Count)
        {
            // Only the items box counts, and only when the page is not changing it itself. The
            // change schedules a measurement rather than running one.
            Guard(() => { if (!_busy && Id == SelItems) ScheduleMeasure(); });
        }

        public void OnNumberboxChanged(int Id, double Value)
        {
            // Changed runs only when the builder reports it applied the value to a settings
            // control.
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

        public void OnButtonPress(int Id)
        {
            // Only the report button does anything.
            Guard(() => { if (Id == BtnReport) SaveReport(); });
        }

        /// <summary>A handler that throws crashes the whole of SOLIDWORKS, so none may.</summary>
        private void Guard(Action a)
        {
            // Errors are logged and shown on the page as an important message instead of leaving
            // the handler.
            try { a(); }
            catch (Exception ex) { Log.Error(Title, "page", ex); Show("Unexpected error (see the log): " + ex.Message, true); }
        }

        /// <summary>
        /// Accepts every item; which kinds may enter is decided by the box's filters.
        /// </summary>
        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText)
        {
            // The filter only offers what belongs here.
            return true;
        }

        public void OnUndo() { }
        public void OnRedo() { }
        public bool OnPreview() { return true; }   // this page measures as it is used
        public void OnListboxSelectionChanged(int Id, int Item) { }
        public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
        public void AfterActivation() { }
        public bool OnHelp()
        {
            // Help failures are logged rather than thrown out of the handler.
            try { SupportLinks.OpenDocs("continuity-check"); }
            catch (Exception ex) { Log.Warn("Help", "opening the documentation failed", ex); }
            return true;   // do not also show SOLIDWORKS's own help
        }
        /// <summary>
        /// A single page: no previous or next page.
        /// </summary>
        public bool OnPreviousPage() { return false; }
        public bool OnNextPage() { return false; }
        public void OnWhatsNew() { }
        public bool OnTabClicked(int Id) { return true; }
        public void OnGroupExpand(int Id, bool Expanded) { }
        public void OnGroupCheck(int Id, bool Checked) { }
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
        public void OnGainedFocus(int Id)
        {
        }

        public void OnLostFocus(int Id)
        {
            // Ends the builder's edit for the control that lost focus, inside Guard like the other
            // handlers.
            Guard(() => _builder.EndEdit(Id));
        }

        public int OnWindowFromHandleControlCreated(int Id, bool Status) { return 0; }
        public void OnListboxRMBUp(int Id, int PosX, int PosY) { }

        /// <summary>Carries the settings over from page to page.</summary>
        private static ContinuitySettings _last = new ContinuitySettings();
    }
}
