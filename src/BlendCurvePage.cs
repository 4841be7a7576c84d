/*
 * Runs the Blend Curves PropertyManager page from opening to writing. Open collects the edges
 * selected beforehand, or in an open 2D sketch its segments and points, builds the controls and
 * selects those picks again into the selection box. Every later change to the picks or settings
 * restarts a 200 ms timer whose tick runs Preview. Preview pairs up ends, builds each blend under
 * its own tangency, stores the results in _planned and draws them over the view. On OK, 2D blends
 * are written in OnClose while the sketch is still open and 3D curves in AfterClose, both from
 * _planned; the _busy flag mutes the page callbacks while the code changes the selection itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using Timer = System.Windows.Forms.Timer;

namespace AdvancedSurfaceTools
{
    /// <summary>The PropertyManager page "Blend Curves": the edges or sketch ends to join, the
    /// tangency at their ends, the shape. The preview draws the exact curves of
    /// <see cref="BlendCurve"/> over the view; OK writes them into a 3D sketch, or into the open
    /// 2D sketch.</summary>
    [ComVisible(true)]
    public class BlendCurvePage : IPropertyManagerPage2Handler9
    {
        /// <summary>
        /// Control IDs of the group, the selection box and the Other end button; the handlers
        /// compare incoming IDs against these, so each must stay unique among the page's controls.
        /// </summary>
        const int GEdges = 1;
        const int SelEdges = 2;
        const int BtnOtherEnd = 3;
        /// <summary>
        /// Selection mark shared by the box, SelectInBox, SelectedItems and OnSubmitSelection: only
        /// objects selected with this mark count as items of the box.
        /// </summary>
        const int MarkEdges = 1;
        internal const string Title = "Blend Curves";

        readonly SldWorks _app;
        readonly ModelDoc2 _doc;
        /// <summary>
        /// The settings the page edits, a clone of _last; edits reach the defaults of the next page
        /// only through Remember.
        /// </summary>
        internal BlendCurveSettings Settings;

        internal PropertyManagerPage2 Page;
        PmpBuilder _builder;
        PropertyManagerPageSelectionbox _box;
        /// <summary>
        /// _busy mutes the change callbacks while the code itself selects or refreshes; _released
        /// is set once AfterClose has run and stops later work; _ok records whether the page closed
        /// with OK.
        /// </summary>
        bool _busy, _released, _ok;
        /// <summary>
        /// Debounce timer: Schedule restarts it and its single tick runs Preview, so a burst of
        /// changes gives one preview.
        /// </summary>
        Timer _timer;
        /// <summary>
        /// Polls FollowHighlight every 200 ms until the page is released.
        /// </summary>
        Timer _follow;
        readonly List<object> _controls = new List<object>();

        /// <summary>Per curve (keyed with <see cref="Key"/>): its own tangency. Curves without an
        /// entry use the page's tangency.</summary>
        readonly Dictionary<string, BlendCurveContinuity> _perEdge = new Dictionary<string, BlendCurveContinuity>();
        /// <summary>
        /// The page-wide tangency, used for every curve or end without an entry in _perEdge;
        /// choosing a tangency with no line highlighted replaces it and clears _perEdge.
        /// </summary>
        BlendCurveContinuity _all;
        /// <summary>
        /// The comma-joined highlighted lines FollowHighlight last acted on; "?" never equals such
        /// a text, so setting it back forces the next poll to resync the tangency control.
        /// </summary>
        string _shownItem = "?";
        /// <summary>
        /// Two ways of drawing the preview: _lines over the view when the overlay works, _wires as
        /// the fallback; ClearPreview clears both.
        /// </summary>
        readonly LinePreview _wires = new LinePreview();
        OverlayLines _lines;
        /// <summary>
        /// The text last shown in the page's message area; the test hooks read it too.
        /// </summary>
        internal string Message { get; private set; }
        internal int PlannedCount => _planned.Count;
        internal IReadOnlyList<Planned> PlannedForTest => _planned;
        /// <summary>
        /// The curves built by the last Preview; Write and Write2D read this list, so it must be
        /// current when OK is pressed, which OnClose makes sure of.
        /// </summary>
        List<Planned> _planned = new List<Planned>();
        /// <summary>What the page wrote: the number of curves, the sketch, and any note.</summary>
        internal static (int Wrote, string Sketch, string Notes) LastWritten { get; private set; }
        readonly PageMessage _message = new PageMessage();

        // --- sketch mode ----------------------------------------------------------------------

        /// <summary>The open 2D sketch the blends are written into; null outside one.</summary>
        Sketch _sketch2D;
        /// <summary>Where each sketch item was clicked before the page opened, per item key.</summary>
        readonly Dictionary<string, Vec3> _clicks = new Dictionary<string, Vec3>();
        /// <summary>Per line of the box: the item's key and whether it picks its curve's first end;
        /// null until resolved.</summary>
        List<(string Key, bool End0)?> _ends = new List<(string, bool)?>();
        /// <summary>The texts for the lines while the item box is being rebuilt; null otherwise.</summary>
        List<string> _refreshing;
        /// <summary>
        /// Counts the lines handed out by OnSubmitSelection during a rebuild and indexes
        /// _refreshing.
        /// </summary>
        int _submitted;
        /// <summary>The lines that should show highlighted - they cannot be highlighted while the
        /// item box is being rebuilt.</summary>
        List<int> _pendingHighlight;

        /// <summary>
        /// The page now open, if any; Open abandons one still set, and AfterClose clears it.
        /// </summary>
        internal static BlendCurvePage Current { get; private set; }
        bool In2D => _sketch2D != null;

        BlendCurvePage(SldWorks app, ModelDoc2 doc, BlendCurveSettings settings)
        {
            _app = app;
            _doc = doc;
            Settings = settings;
        }

        /// <summary>Opens the page; one still marked open is abandoned first. The edges or sketch
        /// items selected beforehand are taken over.</summary>
        public static void Open(SldWorks app)
        {
            if (Current != null)
            {
                // The earlier page is abandoned and a new one opened.
                Log.Warn(Title, "an earlier page was still marked open; opening a new one");
                var prev = Current;
                Current = null;
                prev.ClearPreview();
                PmpBuilder.Abandon(prev, Title);
            }
            // Only a part passes: any other document type, or no active document, ends here with a
            // message.
            if (!(app.ActiveDoc is ModelDoc2 doc) || doc is PartDoc == false)
            {
                app.SendMsgToUser2("Blend Curves works in a part: open one, then pick the edges whose ends the curves should connect.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }
            // In an open 2D sketch the blends join ends of that sketch's curves; everywhere else
            // edges are picked.
            var sketch = doc.SketchManager.ActiveSketch;
            // A 3D sketch counts as no sketch: the page then works with edges, and Write puts the
            // curves into that open 3D sketch.
            sketch = sketch != null && !sketch.Is3D() ? sketch : null;
            var keep = new List<object>();
            var sm = (SelectionMgr)doc.SelectionManager;
            // Keeps the prior selection of the kind this page's box accepts, in selection order;
            // -1 reads items under any mark.
            for (int i = 1; i <= sm.GetSelectedObjectCount2(-1); i++)
            {
                var o = sm.GetSelectedObject6(i, -1);
                if (sketch != null ? (o is SketchSegment) || (o is SketchPoint) : o is Edge)
                    keep.Add(o);
            }
            // The settings start from a clone of _last, the values remembered from the previous
            // page.
            var page = new BlendCurvePage(app, doc, _last.Clone()) { _sketch2D = sketch };
            // Where each sketch item was clicked: it decides which of its ends is meant.
            if (sketch != null)
            {
                int cn = sm.GetSelectedObjectCount2(-1);
                for (int i = 1; i <= cn; i++)
                {
                    var o = sm.GetSelectedObject6(i, -1);
                    if (o is SketchSegment || o is SketchPoint)
                    {
                        // A selection point of exactly (0,0,0) is taken as no point; such an item
                        // gets no click, and ResolveEnds then decides its end from the other pick
                        // of its pair.
                        if (sm.GetSelectionPoint2(i, -1) is double[] pt && pt.Length >= 3 && (pt[0] != 0 || pt[1] != 0 || pt[2] != 0))
                            page._clicks[ItemKey(o)] = new Vec3(pt[0], pt[1], pt[2]);
                    }
                }
            }
            // The page-wide tangency starts from the remembered one; per-end tangencies are never
            // carried over to a new page.
            page._all = page.Settings.Continuity;
            page.Create();
            page.RefreshAll();
            // The prior selection is cleared so the same objects can be selected again with the
            // box's mark once the page shows.
            doc.ClearSelection2(true);
            Current = page;
            // On failure Current is reset and no timers are made, so nothing of this page runs
            // later.
            int err = page.Page.Show2(0);
            if (err != (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay)
            {
                Current = null;
                PmpBuilder.Abandon(page, Title);
                Log.Warn(Title, $"SOLIDWORKS did not show the page (Show2 returned {err})");
                app.SendMsgToUser2($"{Title}: SOLIDWORKS did not show the page (code {err}).",
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                return;
            }

            page._busy = true;
            // Selecting under _busy keeps OnSelectionboxListChanged from scheduling; the finally
            // clears _busy even if a selection throws.
            try { page.SelectInBox(keep); } finally { page._busy = false; }

            // The timers exist only from here on, and Schedule returns while _timer is null, so
            // the first preview is the one scheduled at the end of Open.
            page._timer = new Timer { Interval = 200 };
            // The tick stops the timer first, so Preview runs once per Schedule, inside Guard so
            // an exception is logged and shown instead of thrown.
            page._timer.Tick += (_, _) => { page._timer.Stop(); page.Guard(page.Preview); };
            page._follow = new Timer { Interval = 200 };
            page._follow.Tick += (_, _) => page.Guard(page.FollowHighlight);
            page._follow.Start();
            // Previews the picks taken over, 200 ms after the page has shown.
            page.Schedule();
        }

        void Create()
        {
            // Only OK and Cancel are offered; a failed creation throws with the SOLIDWORKS error
            // code.
            int err = 0, opts = (int)(swPropertyManagerPageOptions_e.swPropertyManagerOptions_OkayButton
                                      | swPropertyManagerPageOptions_e.swPropertyManagerOptions_CancelButton);
            Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(Title, opts, this, ref err)
                ?? throw new InvalidOperationException($"SOLIDWORKS did not create the {Title} page (error {err}).");
            PmpBuilder.TitleIcon(Page, 16);

            int flags = (int)(swAddControlOptions_e.swControlOptions_Visible | swAddControlOptions_e.swControlOptions_Enabled);
            var H = (short)(int)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge;
            _builder = new PmpBuilder(Page, 100);
            _builder.FollowTyping(_doc, OnNumberboxChanged);

            var box = (PropertyManagerPageGroup)Page.AddGroupBox(GEdges, In2D ? "Ends" : "Edges",
                (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded | swAddGroupBoxOptions_e.swGroupBoxOptions_Visible));
            _controls.Add(box);
            // Outside a sketch only edges can be picked; in a 2D sketch only its segments and points.
            _box = (PropertyManagerPageSelectionbox)box.AddControl2(SelEdges, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
                In2D ? "Ends" : "Edges", H, flags,
                In2D
                    ? "The ends the blends join: click a curve of this sketch near the end a blend should start or end at, or click that end point (lines, arcs, splines, intersection curves). Every two ends make one blend: ends 1 and 2, 3 and 4, ... Other end turns a highlighted line to its curve's other end. The blends are written into this sketch."
                    : "The edges the curves start from and end at. Connect the ends: any number - edges that touch count as one end, and each end is joined to its neighbours (pick the open edges of the surfaces to blend, e.g. three pipe ends). Curves along two edges: exactly two edges.");
            PmpBuilder.BoxPicture(_box, swControlBitmapLabelType_e.swBitmapLabel_SelectEdge);
            // Many items in one box, each line separately selectable, so lines can be highlighted
            // for their own tangency and for Other end.
            _box.SingleEntityOnly = false;
            _box.Style = (int)swPropMgrPageSelectionBoxStyle_e.swPropMgrPageSelectionBoxStyle_MultipleItemSelect;
            _box.Mark = MarkEdges;
            _box.Height = 50;
            // The filter matches what Open and SelectedItems keep: sketch segments and points in a
            // 2D sketch, edges otherwise.
            _box.SetSelectionFilters(In2D
                ? new[] { (int)swSelectType_e.swSelSKETCHSEGS,
                          (int)swSelectType_e.swSelSKETCHPOINTS }
                : new[] { (int)swSelectType_e.swSelEDGES });
            _builder.Place(box, _box, 54);
            _controls.Add(_box);

            // The Other end button exists only in a 2D sketch, where each line picks one end of a
            // curve.
            if (In2D)
            {
                var other = box.AddControl2(BtnOtherEnd, (short)swPropertyManagerPageControlType_e.swControlType_Button,
                    "Other end", H, flags,
                    "The highlighted lines' ends moved to the other end of their curves");
                _builder.Place(box, other, PmpBuilder.RowButton);
                _controls.Add(other);
            }

            // In a 2D sketch Mode is left out, since Preview always joins picked ends in pairs
            // there, and the settings named in not2D are hidden; the return skips the 3D layout.
            if (In2D)
            {
                _builder.AddFieldsTo(box, typeof(BlendCurveSettings), () => Settings, "Continuity");
                string[] not2D = { "Count", "Position", "Reverse", "SketchPerCurve" };
                _builder.AddGroups(typeof(BlendCurveSettings), () => Settings, EditorScope.All, null, "",
                    true, null,
                    pr => !not2D.Contains(pr.Name));
                return;
            }
            // Outside a sketch Mode and Continuity sit in the Edges group; all other settings go
            // into their own groups.
            _builder.AddFieldsTo(box, typeof(BlendCurveSettings), () => Settings, "Mode", "Continuity");
            _builder.AddGroups(typeof(BlendCurveSettings), () => Settings, EditorScope.All, null, "",
                true, null, null);
        }

        void RefreshAll()
        {
            // Does nothing after release, since the controls are gone.
            if (_released) return;
            bool wasBusy = _busy;
            // _busy is set while the builder writes control values, so callbacks those writes fire
            // are ignored; the former value is restored rather than cleared, so a caller that was
            // already busy stays busy.
            _busy = true;
            try { _builder.Refresh(); }
            finally { _busy = wasBusy; }
        }

        // --- picks ----------------------------------------------------------------

        // The items in the selection box: edges, or in a 2D sketch its segments and points.
        List<object> SelectedItems()
        {
            var sm = (SelectionMgr)_doc.SelectionManager;
            var result = new List<object>();
            // Reads only objects carrying the box mark, in box order, so a list index equals a box
            // line; the type test drops objects this mode cannot use.
            for (int i = 1; i <= sm.GetSelectedObjectCount2(MarkEdges); i++)
            {
                var o = sm.GetSelectedObject6(i, MarkEdges);
                if (In2D ? (o is SketchSegment) || (o is SketchPoint) : o is Edge)
                    result.Add(o);
            }
            return result;
        }

        List<Edge> SelectedEdges() => SelectedItems().OfType<Edge>().ToList();

        /// <summary>Selects the edges or sketch items with the box's mark, so they land in the
        /// selection box.</summary>
        void SelectInBox(IEnumerable<object> items)
        {
            // One SelectData with the box mark serves all selections; appending keeps earlier
            // items, and the order of items becomes the line order of the box.
            var sd = (SelectData)((SelectionMgr)_doc.SelectionManager).CreateSelectData();
            sd.Mark = MarkEdges;
            foreach (var o in items)
            {
                if (o is Edge e) ((Entity)e).Select4(true, sd);
                else if (o is SketchSegment s) s.Select4(true, sd);
                else if (o is SketchPoint p) p.Select4(true, sd);
            }
        }

        void Schedule()
        {
            // Restarting postpones the preview: with changes 100 ms apart only the last one's tick
            // fires, 200 ms after it.
            if (_released || _timer == null) return;
            _timer.Stop();
            _timer.Start();
        }

        // --- the preview ----------------------------------------------------------

        internal void Preview()
        {
            if (_released) return;
            // _planned is replaced first, so every early return below leaves it empty and OK then
            // writes nothing.
            _planned = new List<Planned>();
            var items = SelectedItems();
            var edges = items.OfType<Edge>().ToList();
            // In a 2D sketch the picks are ends, every two of them joined by one blend.
            bool connect = In2D || Settings.Mode == BlendCurveMode.Connect;

            if (items.Count == 0)
            {
                ClearPreview();
                Show(In2D
                    ? "Click a curve near the end a blend should start at (or that end point),\nthen the curve near the end it should run to. Every two ends make one blend."
                    : (connect
                        ? "Pick the edges whose ends the curves should connect:\nthe open edges of the surfaces to blend (two, three or more)."
                        : "Pick the two edges the curves should run between."));
                return;
            }
            // Curves along two edges need exactly two; one edge is an ordinary step and not marked
            // important, three or more are.
            if (!connect && edges.Count != 2)
            {
                ClearPreview();
                Show(edges.Count == 1 ? "Now the second edge."
                    : $"Curves along two edges takes exactly two edges ({edges.Count} are picked).\nFor more, choose Connect the ends.",
                    edges.Count > 2);
                return;
            }

            // The pairs of ends: in a 2D sketch every two picked ends, else from the edges.
            string msg;
            List<(BlendCurvePick A, BlendCurvePick B)> pairs;
            string note2d = null;
            System.Diagnostics.Stopwatch sw;
            if (In2D)
            {
                // ResolveEnds also fills _ends, which ItemText reads, so RefreshItems has to come
                // after it.
                var picks2 = ResolveEnds(items, out msg);
                if (msg != null)
                {
                    ClearPreview();
                    RefreshItems(items);
                    Show(msg, true);
                    return;
                }
                RefreshItems(items);
                // One end is a valid state waiting for its partner, so nothing is drawn yet.
                if (picks2.Count == 1)
                {
                    ClearPreview();
                    Show("Now the end the blend should run to: click its curve near that end (or the end point).");
                    return;
                }
                pairs = new List<(BlendCurvePick, BlendCurvePick)>();
                // Pairs run 0-1, 2-3 and so on; with five ends the loop stops after i = 2, so end
                // 5 is left over and noted below.
                for (int i = 0; i + 1 < picks2.Count; i += 2)
                {
                    var d = picks2[i].Point - picks2[i + 1].Point;
                    // Two ends closer than 1e-9 cannot carry a blend; the first such pair stops
                    // the whole preview, not just that pair.
                    if (d.Length < 1e-9)
                    {
                        msg = $"Ends {i + 1} and {i + 2} are the same point: pick another end, or Other end.";
                        break;
                    }
                    pairs.Add((picks2[i], picks2[i + 1]));
                }
                if (msg != null)
                {
                    ClearPreview();
                    Show(msg, true);
                    return;
                }
                // An odd count only adds a note; the complete pairs are still built.
                if (picks2.Count % 2 == 1) note2d = $"End {picks2.Count} waits for a second end";
            }
            else
            {
                RefreshItems(items);
                // Outside a sketch the pairs come from BlendCurveSketch: Connect takes any number
                // of edges, Between the two edges; both give null with the reason in msg.
                pairs = connect
                    ? BlendCurveSketch.Connect(edges, out msg)
                    : BlendCurveSketch.Between(edges[0], edges[1], Settings, out msg);
            }
            // Timing starts once the pairs are found, so it covers reading the ends and building
            // the curves.
            sw = System.Diagnostics.Stopwatch.StartNew();
            if (pairs == null)
            {
                ClearPreview();
                Show(msg, true);
                return;
            }

            var sketchOf = new Dictionary<Face2, NurbsSurface>();
            var notes = new List<string>();
            int tangentOnly = 0, torsionHeld = 0, torsionHeld2d = 0;
            bool tangentOnlyCurve = false;
            double tightest = 0, unevenness = 0;
            string note = null;
            // Each pair is (A, B); ReadEnd reads each end with the other end's point and a flag
            // telling which side of the blend it is.
            foreach (var (near1, near0) in pairs)
            {
                // Each end under its own tangency.
                var a = BlendCurveSketch.ReadEnd(near1, near0.Point, true, sketchOf, out bool firstTangentOnly);
                var b = BlendCurveSketch.ReadEnd(near0, near1.Point, false, sketchOf, out bool secondTangentOnly);
                // A pair with an unreadable end is skipped with a note naming what kind of item
                // failed, and the other pairs are still built.
                if (a == null || b == null)
                {
                    var bad = a == null ? near1 : near0;
                    notes.Add("⚠ An end could not be read from its " + (bad.Segment != null ? "sketch curve" : bad.Across ? "face" : "edge") + ": that curve is left out");
                    continue;
                }
                if (firstTangentOnly) tangentOnly++;
                if (secondTangentOnly) tangentOnly++;
                // The tangency is looked up by the picked object, so an end with an entry in
                // _perEdge overrides the page's.
                var aContinuity = ContinuityOf(near1.Picked);
                var bContinuity = ContinuityOf(near0.Picked);
                // The order depends on whether the page is in a 2D sketch as well as on the
                // tangency.
                int orderA = Settings.Order(aContinuity, In2D), orderB = Settings.Order(bContinuity, In2D);
                // In a 3D sketch every G3 end of a held spline is counted for the note that such
                // ends are held in curvature only.
                if (Settings.Kind == BlendCurveKind.Held && !In2D)
                    torsionHeld += (aContinuity == BlendCurveContinuity.G3 ? 1 : 0) + (bContinuity == BlendCurveContinuity.G3 ? 1 : 0);
                // In a 2D sketch a torsion end held against a line or an arc is counted, so the
                // page can say that the solver may hold it in curvature only.
                if (Settings.Kind == BlendCurveKind.Held && In2D)
                {
                    torsionHeld2d +=
                        (aContinuity == BlendCurveContinuity.G3 && LineOrArc(near1) ? 1 : 0) +
                        (bContinuity == BlendCurveContinuity.G3 && LineOrArc(near0) ? 1 : 0);
                }
                // An end whose curvature could not be measured is capped at order 1: order 2
                // becomes 1, order 0 or 1 stays as it is.
                int orderAc = firstTangentOnly ? Math.Min(orderA, 1) : orderA;
                int orderBc = secondTangentOnly ? Math.Min(orderB, 1) : orderB;
                // True when any curve has both ends at order 1 or less; the flag is stored in the
                // settings after the loop.
                tangentOnlyCurve |= orderAc <= 1 && orderBc <= 1;
                var legs = Settings.LegsFor(orderAc, orderBc);
                bool exactShape = Settings.Kind == BlendCurveKind.Exact;
                // The exact shape uses the chosen leg percentage, the held shape 100; note is
                // overwritten per pair, so the result text shows the last curve's note.
                var curve = BlendCurve.Build(a.Value, b.Value, orderAc, orderBc, Settings.Profile, exactShape ? Settings.LegPercent : 100, out note,
                    1, 1, legs);
                // The capped orders are stored, so writing uses the same orders that shaped the
                // preview.
                _planned.Add(new Planned { A = near1, B = near0, Curve = curve, OrderA = orderAc, OrderB = orderBc });
                // A curve is a list of Bézier control arrays; each piece is sampled at 25
                // parameters from 0 to 1 in steps of 1/24, keeping the largest curvature and
                // unevenness over all pieces.
                foreach (var bez in curve)
                {
                    unevenness = Math.Max(unevenness, BlendCurve.Unevenness(bez, 24));
                    for (int i = 0; i <= 24; i++)
                    {
                        var e = BlendCurve.At(bez, i / 24.0);
                        tightest = Math.Max(tightest, e.Kappa);
                    }
                }
            }
            // Drawing comes before the empty check, so when no curve could be built Draw clears
            // the old drawing.
            Draw();
            // TangentOnlyCurves is derived here, not chosen by the user; the controls are
            // refreshed only when it changes.
            if (Settings.TangentOnlyCurves != tangentOnlyCurve)
            {
                Settings.TangentOnlyCurves = tangentOnlyCurve;
                RefreshAll();
            }
            if (_planned.Count == 0)
            {
                Show("No curve could be made between these " + (In2D ? "sketch curves" : "edges") + "." + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : ""), true);
                return;
            }

            // held decides the wording of the result: splines held by relations, or exact curves
            // fixed in place.
            bool held = Settings.Kind == BlendCurveKind.Held;
            if (tangentOnly > 0) notes.Add($"⚠ {tangentOnly} end(s) across a face whose curvature could not be measured there: built tangent only");
            if (torsionHeld2d > 0)
                notes.Add($"⚠ Torsion (G3) against a line or an arc: SOLIDWORKS' solver often finds no solution — such an end is then held in curvature ({torsionHeld2d} end(s)). Exact curve gives G3");
            if (torsionHeld > 0) notes.Add($"⚠ Torsion (G3) cannot be held by a relation in a 3D sketch: {torsionHeld} end(s) held in curvature. Choose Exact curve for G3");
            if (note2d != null) notes.Add("⚠ " + note2d);
            // One edge in Connect mode has its end joined back to its own start.
            if (!In2D & connect && items.Count == 1) notes.Add("One edge: its end is joined back to its start. Pick more edges to connect several ends");
            // Null entries stand where a line does not apply. The radius is 1/kappa; with
            // SOLIDWORKS lengths in metres the factor 1000 gives millimetres, so kappa 50 shows as
            // 20 mm, and below 1e-9 the curves count as straight.
            var lines = new List<string>(notes)
            {
                held
                    ? (In2D
                        ? "OK writes splines held by relations to the sketch curves: they follow them, also without the add-in"
                        : "OK writes splines held by relations: they follow the model, also without the add-in")
                    : $"OK writes the exact curve{(_planned.Count == 1 ? "" : "s")} ({note?.TrimEnd('.')}), fixed where {(_planned.Count == 1 ? "it is" : "they are")}",
                held ? (In2D ? "The yellow curve is our exact one: the held spline runs through its middle point" : "The yellow curve is our exact one: a held spline's shape between its ends is SOLIDWORKS'") : null,
                tightest > 1e-9 ? $"Tightest radius {1000 / tightest:0.##} mm" : "Straight",
                held ? null : $"Unevenness {unevenness:0.#}",
                In2D ? "Into the open sketch"
                    : _doc.SketchManager.ActiveSketch != null ? "Into the open 3D sketch"
                    : Settings.SketchPerCurve && _planned.Count > 1 ? $"Into {_planned.Count} new 3D sketches, one per curve"
                    : "Into a new 3D sketch",
                $"Times: {sw.Elapsed.TotalSeconds:0.00} s"
            };
            string headline = (_planned.Count == 1 ? "1 curve" : $"{_planned.Count} curves") + " · " + (held ? "follows the model" : "exact");
            // The result counts as important when any note starts with the warning sign.
            ShowResult(headline, lines, notes.Any(x => x.StartsWith("⚠")));
            // Lines and arcs are told apart by the segment's sketch type; picks without a Segment
            // count as neither.
            bool LineOrArc(BlendCurvePick k) => k.Segment != null
                && (k.Segment.GetType() == (int)swSketchSegments_e.swSketchLINE || k.Segment.GetType() == (int)swSketchSegments_e.swSketchARC);
        }

        void Draw()
        {
            // Each Bézier piece is sampled on its own with 48 as the sample count, so pieces
            // become separate polylines.
            var bodies = _planned.SelectMany(p => p.Curve)
                .Select<Vec3[], IList<Vec3>>(q => BlendCurve.Sample(new List<Vec3[]> { q }, 48)).ToList();
            if (bodies.Count == 0)
            {
                ClearPreview();
                return;
            }
            if (In2D)
            {
                // Each joined end is marked with a small cross; all is drawn on the model.
                double mk = Math.Max(5e-4, 0.02 * _planned.Max(p => (p.B.Point - p.A.Point).Length));
                foreach (var end in _planned.SelectMany(p => new[] { p.A.Point, p.B.Point }))
                {
                    // Two diagonals at the same z make the cross in the sketch plane.
                    bodies.Add(new List<Vec3> { end + new Vec3(-mk, -mk, 0), end + new Vec3(mk, mk, 0) });
                    bodies.Add(new List<Vec3> { end + new Vec3(-mk, mk, 0), end + new Vec3(mk, -mk, 0) });
                }
                // In a 2D sketch the curves and crosses are in sketch coordinates, so every
                // polyline is mapped to model space before drawing.
                bodies = bodies.Select<IList<Vec3>, IList<Vec3>>(r => ToModel(r)).ToList();
            }
            // The overlay draws over the view; where it is unusable or fails, the legacy lines
            // are drawn instead.
            if (!OverlayLines.Unusable)
            {
                try
                {
                    // The overlay is made on first use and reused by later previews.
                    _lines ??= new OverlayLines(_doc);
                    _lines.Show(bodies, 65535);
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warn(Title, "the preview lines could not be drawn over the view", ex);
                    _lines?.Dispose();
                    // With _lines dropped, the next preview tries the overlay afresh unless
                    // OverlayLines.Unusable is set.
                    _lines = null; // this time the lines are drawn the old way
                }
            }
            // The fallback clears its old wires before drawing the new ones.
            _wires.Clear(_doc, false);
            _wires.Draw(_app, _doc, bodies.Select(r => (r, false)), 65535, true);
        }

        /// <summary>The sketch's own coordinates on the model - the inverse of its model-to-sketch
        /// transform.</summary>
        List<Vec3> ToModel(IList<Vec3> pts)
        {
            // The inverse of the model-to-sketch transform maps sketch coordinates back to the
            // model; it is computed on every call.
            var inv = _sketch2D.ModelToSketchTransform.Inverse() as MathTransform;
            var math = (MathUtility)_app.GetMathUtility();
            var back = new List<Vec3>(pts.Count);
            foreach (var p in pts)
            {
                var q = (math.CreatePoint(new[] { p.X, p.Y, p.Z }) as MathPoint)?.MultiplyTransform(inv) as MathPoint;
                var d = q.ArrayData as double[];
                back.Add(new Vec3(d[0], d[1], d[2]));
            }
            return back;
        }

        void ClearPreview()
        {
            // COM failures while clearing are swallowed, so clearing never stops the caller.
            try
            {
                _lines?.Clear();
                // The legacy lines, too.
                _wires.Clear(_doc, true);
            }
            catch (COMException) { }
        }

        // --- react ----------------------------------------------------------------

        void Changed()
        {
            // Order matters: controls are refreshed first, then the settings remembered for the
            // next page, and the preview scheduled last.
            RefreshAll();
            Remember();
            Schedule();
        }

        static BlendCurveSettings _last = new BlendCurveSettings();
        void Remember()
        {
            // The clone keeps the page-wide tangency rather than the one the control shows for a
            // highlighted line, and drops TangentOnlyCurves, which every preview derives again.
            _last = Settings.Clone();
            _last.Continuity = _all;
            _last.TangentOnlyCurves = false;
        }

        /// <summary>The key a tangency of its own is kept under: a string as it is, a sketch segment
        /// by its type and ID, an edge by its persistent reference.</summary>
        string Key(object o)
        {
            // A string passes unchanged, so end keys from EndKeyOf can be handed to ContinuityOf
            // directly.
            if (o is string s) return s;
            try
            {
                if (o is SketchSegment seg)
                    return $"seg:{seg.GetType()}:{string.Join(",", (int[])seg.GetID())}";
                // An edge is keyed by its persistent reference in Base64; other objects, or a COM
                // failure, give the empty string.
                if (o is Edge e && _doc.Extension.GetPersistReference3(e) is byte[] r)
                    return Convert.ToBase64String(r);
            }
            catch (COMException) { }
            return "";
        }

        /// <summary>The tangency a curve is kept with: its own, or the page's.</summary>
        internal BlendCurveContinuity ContinuityOf(object e)
            => e != null && _perEdge.TryGetValue(Key(e), out var c) ? c : _all;

        /// <summary>
        /// G3 is shown as Torsion; the other values keep their enum names.
        /// </summary>
        static string Word(BlendCurveContinuity c) => c == BlendCurveContinuity.G3 ? "Torsion" : c.ToString();

        /// <summary>
        /// Lines are shown counting from 1; in a 2D sketch the tangency comes from the end's key,
        /// and an unresolved end, whose key is null, shows the page's tangency.
        /// </summary>
        string ItemText(object e, int line)
            => In2D ? $"End <{line + 1}> {Word(ContinuityOf(EndKeyOf(line)))}"
                    : $"Edge <{line + 1}> {Word(ContinuityOf(e))}";

        /// <summary>The key of a sketch item: its segment's key, or its point's ID.</summary>
        static string ItemKey(object o)
            => o is SketchSegment seg ? BlendCurveSketch2D.SegKey(seg)
             : o is SketchPoint p ? "pt:" + string.Join(",", (int[])p.GetID())
             : "";

        /// <summary>What an item line is kept under - the end it picks, not just the curve, so the
        /// two ends of a line are kept apart and settings can be per end.</summary>
        string EndKeyOf(int line)
        {
            // A line has an end key only once ResolveEnds has resolved it and while the box still
            // holds an item at that line.
            if (line < 0 || line >= _ends.Count || _ends[line] == null) return null;
            var items = SelectedItems();
            if (line >= items.Count) return null;
            int n;
            // A point where several curves end gives no segment, and so no key.
            var seg = SegmentOf(items[line], out n);
            return seg != null ? BlendCurveSketch2D.EndKey(seg, _ends[line].Value.End0) : null;
        }

        /// <summary>The sketch curve an item belongs to: itself, or - for an end point - the curve
        /// that ends there (null when there are several or none; <paramref name="count"/> says how many).</summary>
        SketchSegment SegmentOf(object o, out int count)
        {
            // count stays 1 for a segment, becomes the number of curves ending at a point, and 0
            // for any other object.
            count = 1;
            if (o is SketchSegment seg) return seg;
            if (o is SketchPoint p)
            {
                var ends = BlendCurveSketch2D.EndingAt(_sketch2D, p);
                count = ends.Count;
                // Only a point that ends exactly one curve gives a segment.
                return ends.Count == 1 ? ends[0].Item1 : null;
            }
            count = 0;
            return null;
        }

        /// <summary>Which end of its curve each pick means: kept from before while the line holds the
        /// same item; an end point is its own end; otherwise the end nearer to where it was picked or
        /// clicked; failing that, the end nearer to the other pick of its pair. Null, with
        /// <paramref name="why"/>, when a pick has no usable end.
        /// </summary>
        List<BlendCurvePick> ResolveEnds(List<object> items, out string why)
        {
            // _ends is rebuilt while the old list is kept as prev, so lines still holding the same
            // item keep their end, including one turned by Other end.
            why = null;
            var sm = (SelectionMgr)_doc.SelectionManager;
            var prev = _ends;
            _ends = new List<(string, bool)?>();
            var segs = new List<SketchSegment>();
            for (int i = 0; i < items.Count; i++)
            {
                var o = items[i];
                var key = ItemKey(o);
                var seg = SegmentOf(o, out int n);
                // The first unusable pick stops the resolve and returns null with its reason;
                // _ends then holds only the lines before it.
                if (seg == null)
                {
                    why = o is SketchPoint ? (n == 0 ? $"End {i + 1}: that point is no curve's end — pick a curve near its end, or its end point." : $"End {i + 1}: {n} curves end at that point — click the curve you mean near its end instead.")
                        : $"End {i + 1}: that sketch item has no ends (a circle, a closed spline).";
                    return null;
                }
                // EndPoints gives null for a closed curve, which has no ends to join.
                if (BlendCurveSketch2D.EndPoints(seg) == null)
                {
                    why = $"End {i + 1}: a closed curve has no ends to join.";
                    return null;
                }
                segs.Add(seg);
                // Reuse needs the same key on the same line; removing an earlier pick shifts the
                // later lines, and those are resolved anew.
                if (i < prev.Count && prev[i]?.Item1 == key) { _ends.Add(prev[i]); continue; }
                // SegmentOf has made sure exactly one curve ends at this point, so its entry 0
                // says which end of that curve the point is.
                if (o is SketchPoint pt) { _ends.Add((key, BlendCurveSketch2D.EndingAt(_sketch2D, pt)[0].Item2)); continue; }
                // The pick's own point decides; without one, the click made before the page opened.
                Vec3? at = null;
                // The selection index counts from 1, hence i + 1; as in Open, (0,0,0) means no
                // point, and the click from before the page opened is used instead.
                if (sm.GetSelectionPoint2(i + 1, MarkEdges)
                        is double[] hit && hit.Length >= 3 && (hit[0] != 0 || hit[1] != 0 || hit[2] != 0))
                    at = new Vec3(hit[0], hit[1], hit[2]);
                else if (_clicks.TryGetValue(key, out var pin)) at = pin;
                if (at != null)
                {
                    // The hit is in model coordinates and the end points in sketch coordinates, so
                    // the hit is mapped into the sketch first.
                    var here = ToSketch(at.Value);
                    var (p0, p1) = BlendCurveSketch2D.EndPoints(seg).Value;
                    // Ties go to the first end. Ends at (0,0) and (10,0) with a click at (7,1)
                    // give distances of about 7.07 and 3.16, so End0 is false.
                    _ends.Add((key, (BlendCurveSketch2D.Pos(p0) - here).Length <= (BlendCurveSketch2D.Pos(p1) - here).Length));
                }
                else
                    _ends.Add(null);
            }
            // A pick without a point takes the end nearer its partner; partners resolved earlier
            // in this pass count, so of two unresolved partners the first is compared with both
            // ends of the other and the second with the end the first got.
            for (int i = 0; i < _ends.Count; i++)
            {
                if (_ends[i] != null) continue;
                // XOR with 1 flips the lowest bit: 0 pairs with 1, 3 with 2, 4 with 5; for the
                // last pick of an odd count j is past the list.
                int j = i ^ 1; // the other pick of its pair
                var (a0, a1) = BlendCurveSketch2D.EndPoints(segs[i]).Value;
                var p0 = BlendCurveSketch2D.Pos(a0);
                var p1 = BlendCurveSketch2D.Pos(a1);
                bool e0 = true; // last pick of an odd count: match nothing
                if (j < segs.Count)
                {
                    var (b0, b1) = BlendCurveSketch2D.EndPoints(segs[j]).Value;
                    Vec3[] o = _ends[j] is { } od
                        ? new[] { od.Item2 ? BlendCurveSketch2D.Pos(b0) : BlendCurveSketch2D.Pos(b1) }
                        : new[] { BlendCurveSketch2D.Pos(b0), BlendCurveSketch2D.Pos(b1) };
                    // The nearest distance from each own end to the partner's candidates decides:
                    // own ends (0,0) and (10,0) against a partner end at (12,1) make p1 nearer, so
                    // e0 is false.
                    e0 = o.Min(t => (p0 - t).Length) <= o.Min(t => (p1 - t).Length);
                }
                _ends[i] = (ItemKey(items[i]), e0);
            }
            // One pick per segment, taken at its resolved end.
            return Enumerable.Range(0, segs.Count).Select(i => BlendCurveSketch2D.PickAt(segs[i], _ends[i].Value.End0)).ToList();
        }

        /// <summary>Turns each highlighted line to the other end of its curve.</summary>
        void OtherEnd(IList<int> lines)
        {
            // Only highlighted lines with a resolved end can be turned; indices out of range are
            // ignored.
            var picked = lines.Where(l => l >= 0 && l < _ends.Count && _ends[l] != null).ToList();
            if (picked.Count == 0)
            {
                Show("Highlight the line of the end to move (click it in the Ends box), then Other end.", true);
                return;
            }
            // The key is kept and only End0 flips, so the next ResolveEnds reuses the turned end.
            foreach (int l in picked) _ends[l] = (_ends[l].Value.Item1, !_ends[l].Value.Item2);
            Schedule();
        }

        /// <summary>The sketch's own coordinates of a point on the model.</summary>
        Vec3 ToSketch(Vec3 p)
        {
            // Applies the model-to-sketch transform to one point; ToModel is its counterpart.
            var tr = _sketch2D.ModelToSketchTransform;
            var math = (MathUtility)_app.GetMathUtility();
            var q = math.CreatePoint(new[] { p.X, p.Y, p.Z }) as MathPoint;
            var mq = q.MultiplyTransform(tr) as MathPoint;
            var d = mq.ArrayData as double[];
            return new Vec3(d[0], d[1], d[2]);
        }

        void SetContinuity(BlendCurveContinuity c, IList<int> lines)
        {
            var edges = SelectedItems();
            // In a 2D sketch a line is keyed by its end, so the two ends of one curve can differ;
            // an unresolved end falls back to the curve's key.
            var targets = lines.Where(l => l >= 0 && l < edges.Count).ToList();
            if (targets.Count == 0)
            {
                // Nothing highlighted: the whole group gets it, and per-curve settings are reset.
                _all = c;
                _perEdge.Clear();
            }
            else
                foreach (int l in targets) _perEdge[In2D ? EndKeyOf(l) ?? Key(edges[l]) : Key(edges[l])] = c;
            // The control keeps the chosen value, and the line texts are rewritten so each shows
            // its tangency.
            Settings.Continuity = c;
            RefreshAll();
            Remember();
            RefreshItems(edges);
            Schedule();
        }

        /// <summary>Rewrites the box's line texts where they differ: the items are selected anew
        /// while the texts are handed out in <see cref="OnSubmitSelection"/>, and the highlight is
        /// put back afterwards.
        /// </summary>
        void RefreshItems(List<object> edges)
        {
            // Nothing to rewrite after release or in an empty box.
            if (_released || edges.Count == 0) return;
            var texts = edges.Select((e, i) => ItemText(e, i)).ToList();
            bool same = true;
            for (int i = 0; i < texts.Count && same; i++)
            {
                // A line whose text cannot be read counts as different and forces a rebuild.
                try { same = _box.get_ItemText((short)i) == texts[i]; }
                catch (COMException) { same = false; }
            }
            if (same) return;
            // The highlight is read before the rebuild, which loses it.
            var hl = HighlightedLines();
            bool wasBusy = _busy;
            _busy = true;
            // While _refreshing is set, OnSubmitSelection hands out these texts in order, counted
            // by _submitted from 0.
            _refreshing = texts;
            _submitted = 0;
            try
            {
                // Clearing and selecting again makes the box ask for every line's text anew.
                _doc.ClearSelection2(true);
                SelectInBox(edges);
            }
            finally
            {
                _refreshing = null;
                _busy = wasBusy;
            }
            // Highlighted lines past the new count are dropped; the rest stay pending until
            // FollowHighlight sees them in place.
            _pendingHighlight = hl.Where(i => i < texts.Count).ToList();
            Highlight(_pendingHighlight);
            // Forces the next FollowHighlight to resync the tangency control.
            _shownItem = "?";
        }

        /// <summary>The lines currently highlighted in the list.</summary>
        List<int> HighlightedLines()
        {
            // A pending highlight is reported as the highlight, since the box may not show it yet.
            if (_pendingHighlight != null) return _pendingHighlight.ToList();
            var r = new List<int>();
            try
            {
                if (_box.GetSelectedItemsCount() > 0 && _box.GetSelectedItems() is System.Collections.IEnumerable list)
                    foreach (object o in list) r.Add(Convert.ToInt32(o));
            }
            catch (COMException) { }
            // Duplicates are removed and the lines sorted, so the first entry is the lowest
            // highlighted line.
            return r.Distinct().OrderBy(x => x).ToList();
        }

        /// <summary>Highlights exactly these lines of the list.</summary>
        void Highlight(IEnumerable<int> lines)
        {
            // Lines highlighted but not wanted are cleared first, then each wanted one is set; a
            // COM failure affects only its own line.
            var want = new HashSet<int>(lines);
            var has = new List<int>();
            try
            {
                if (_box.GetSelectedItemsCount() > 0 && _box.GetSelectedItems() is System.Collections.IEnumerable l)
                    foreach (object o in l) has.Add(Convert.ToInt32(o));
            }
            catch (COMException) { }
            foreach (int l in has.Where(x => !want.Contains(x)))
                try { _box.SetSelectedItem((short)l, false); } catch (COMException) { }
            foreach (int l in want)
                try { _box.SetSelectedItem((short)l, true); } catch (COMException) { }
        }

        /// <summary>Puts back a highlight a rebuild lost, and keeps the tangency control showing the
        /// tangency of the first highlighted line (the page's when none is).</summary>
        void FollowHighlight()
        {
            // Skips while the page itself changes the selection.
            if (_released || _busy) return;
            if (_pendingHighlight != null)
            {
                var want = _pendingHighlight;
                _pendingHighlight = null;
                // If the box still does not show the wanted highlight, it is applied again and
                // stays pending for the next tick; once it matches, the pending state ends.
                if (!HighlightedLines().SequenceEqual(want))
                {
                    Highlight(want);
                    _pendingHighlight = want;
                    return;
                }
            }
            var text = string.Join(",", HighlightedLines());
            // Acts only when the highlighted set changed since the last poll.
            if (text == _shownItem) return;
            _shownItem = text;
            var lines = HighlightedLines();
            var edges = SelectedItems();
            // The first highlighted line decides: in a 2D sketch by its end key, by its item while
            // the end is unresolved; with no line the page's tangency is shown.
            var shown = lines.Count > 0 && lines[0] < edges.Count
                ? ContinuityOf(In2D ? EndKeyOf(lines[0]) ?? (object)edges[lines[0]] : edges[lines[0]]) : _all;
            // Only the shown value changes here, so no preview is scheduled.
            if (Settings.Continuity == shown) return;
            Settings.Continuity = shown;
            RefreshAll();
        }

        void Write()
        {
            // A sketch's feature name, or null when reading it fails; null names are left out of
            // the joined list.
            string NameOf(Sketch sketch)
            {
                try { return ((Feature)sketch).Name; }
                catch (Exception) { return null; }
            }

            var planned = _planned;
            if (planned.Count == 0) return;
            // 2D blends are written in OnClose; _written2D keeps this path from writing them
            // again.
            if (In2D) { if (!_written2D) Write2D(planned); return; }

            var sm = _doc.SketchManager;
            // An open 3D sketch receives the curves; otherwise new 3D sketches are made.
            bool insert = sm.ActiveSketch is Sketch old && old.Is3D();
            var ext = _doc.Extension;
            var notes = new List<string>();
            int written = 0;
            string sketchName = null;
            bool recorded = false;
            bool held = Settings.Kind == BlendCurveKind.Held;
            // Writes one planned curve: an exact curve is counted once when any piece was written, a
            // held spline once when it was made, and its note kept.
            void One(Sketch sketch, Planned p)
            {
                if (!held)
                {
                    if (BlendCurveSketch.WriteExact(_doc, p.Curve, true, false).Count > 0) written++;
                    return;
                }
                // Held ends in a 3D sketch are limited to order 2, matching the preview's note
                // that a relation there holds G3 in curvature only.
                var w = BlendCurveSketch.WriteHeld(_doc, sketch, p.A, p.B, Math.Min(2, p.OrderA), Math.Min(2, p.OrderB), p.Curve);
                if (w.Spline != null) written++;
                if (w.Note != null) notes.Add(w.Note);
            }
            // Throws when SOLIDWORKS opened no sketch; the error reaches AfterClose, which reports
            // it.
            Sketch Active() => sm.ActiveSketch ?? throw new InvalidOperationException("SOLIDWORKS did not open a 3D sketch.");
            try
            {
                _doc.ClearSelection2(true);
                // One new 3D sketch per curve, each holding only its own two ends.
                if (!insert && Settings.SketchPerCurve && planned.Count > 1)
                {
                    var names = new List<string>();
                    foreach (var p in planned)
                    {
                        _doc.ClearSelection2(true);
                        // Insert3DSketch(true) toggles: this call opens a new 3D sketch and the
                        // one at the end of the loop closes it again.
                        sm.Insert3DSketch(true);
                        var fresh = Active();
                        names.Add(NameOf(fresh));
                        // The holders for this curve's two ends are made in its sketch before the
                        // curve is written.
                        if (held) BlendCurveSketch.Holders(_doc, fresh, new[] { p.A, p.B });
                        One(fresh, p);
                        _doc.ClearSelection2(true);
                        sm.Insert3DSketch(true);
                    }
                    sketchName = string.Join(", ", names.Where(n => n != null));
                }
                else
                {
                    // A new sketch is opened only when none was; an open 3D sketch is used as it
                    // is and left open.
                    if (!insert) sm.Insert3DSketch(true);
                    var target = Active();
                    sketchName = NameOf(target);
                    if (held) BlendCurveSketch.Holders(_doc, target, planned.SelectMany(p => new[] { p.A, p.B }));
                    // Into an open 3D sketch: one undo step for all curves.
                    if (insert)
                    {
                        // recorded tells the finally block to close the undo step, also when
                        // writing throws.
                        ext.StartRecordingUndoObject();
                        recorded = true;
                    }
                    foreach (var p in planned) One(target, p);
                    _doc.ClearSelection2(true);
                    if (!insert) sm.Insert3DSketch(true);
                }
            }
            finally
            {
                if (recorded)
                    try { ext.FinishRecordingUndoObject2(Title, false); }
                    catch (Exception ex) { Log.Warn(Title, "the undo step could not be closed", ex); }
            }

            // Notes repeated by several curves appear once.
            LastWritten = (written, sketchName, notes.Count > 0 ? string.Join(" | ", notes.Distinct()) : null);
            if (notes.Count > 0) Log.Warn(Title, $"{written} curve(s) into {sketchName}: {LastWritten.Notes}");
            else Log.Info(Title, $"{written} curve(s) into {sketchName}");
            // Fewer curves written than planned warns the user, listing the notes.
            if (written < planned.Count)
                _app.SendMsgToUser2($"{Title}: {planned.Count - written} of {planned.Count} curve(s) could not be written." +
                    (notes.Count > 0 ? "\n" + string.Join("\n", notes.Distinct()) : ""),
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
        }

        /// <summary>Writes the blends into the open 2D sketch - the exact curves, or splines held by
        /// relations - and registers one undo step for them.</summary>
        void Write2D(List<Planned> planned)
        {
            if (planned.Count == 0) return;
            var notes = new List<string>();
            var pieces = new List<SketchSegment>();
            bool held = Settings.Kind == BlendCurveKind.Held;
            var sm = _doc.SketchManager;
            _doc.ClearSelection2(true);
            // AddToDB adds sketch entities directly without snapping or inferred relations; the
            // former value comes back in the finally even if a write throws.
            bool wasAdd = sm.AddToDB;
            try
            {
                sm.AddToDB = true;
                foreach (var p in planned)
                {
                    if (!held)
                        pieces.AddRange(BlendCurveSketch.WriteExact(_doc, p.Curve, true, false));
                    else
                    {
                        // In a 2D sketch the orders are passed as built, not capped at 2.
                        var w = BlendCurveSketch2D.WriteHeld(_doc, _sketch2D, p.A, p.B, p.OrderA, p.OrderB, p.Curve);
                        if (w.Spline != null) pieces.Add(w.Spline);
                        if (w.Note != null) notes.Add(w.Note);
                    }
                }
                _doc.ClearSelection2(true);
            }
            finally { sm.AddToDB = wasAdd; }
            string sketchName = null;
            // A failed name read leaves the name null.
            try { sketchName = ((Feature)_sketch2D).Name; }
            catch (Exception) { }
            // Ctrl+Z takes the blends back (BlendCurveUndo).
            bool recorded = false;
            // The undo step is registered only when something was written; when that fails, a note
            // asks to delete the blends by hand.
            if (pieces.Count > 0)
            {
                try { recorded = BlendCurveUndo.Register(_doc, sketchName, pieces, Title); }
                catch (Exception ex) { Log.Warn(Title, "the undo step could not be set", ex); }
            }
            if (pieces.Count > 0 && !recorded) notes.Add("Ctrl+Z cannot take these blends back: delete them by hand");
            LastWritten = (pieces.Count, sketchName, notes.Count > 0 ? string.Join(" | ", notes.Distinct()) : null);
            if (notes.Count > 0) Log.Warn(Title, $"{pieces.Count} blend(s) into {sketchName}: {LastWritten.Notes}");
            else Log.Info(Title, $"{pieces.Count} blend(s) into {sketchName}");
            if (pieces.Count < planned.Count)
                _app.SendMsgToUser2($"{Title}: {pieces.Count} of {planned.Count} blend(s) written." +
                    (notes.Count > 0 ? "\n" + string.Join("\n", notes.Distinct()) : ""),
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
        }

        // --- helpers for the page -------------------------------------------------

        void Show(string message, bool important = false)
            => Message = _message.Say(_released ? null : Page, Title, message, important);

        /// <summary>
        /// After release the texts are still built and kept in Message, but no page is handed over.
        /// </summary>
        void ShowResult(string headline, IEnumerable<string> lines, bool important = false)
            => Message = _message.Result(_released ? null : Page, headline, lines, important);

        // --- self-test hooks (not part of the UI) ---------------------------------
        internal void PickForTest(params object[] edges)
        {
            // _ends is cleared so every pick is resolved from its position, and selecting under
            // _busy keeps the timer out; Preview then runs at once.
            _ends.Clear();
            _busy = true;
            try { _doc.ClearSelection2(true); SelectInBox(edges); }
            finally { _busy = false; }
            Preview();
        }

        internal void Change(Action<BlendCurveSettings> change)
        {
            // A tangency changed through the settings resets per-end tangencies and the line
            // texts, as a page-wide choice does in SetContinuity.
            var was = Settings.Continuity;
            change(Settings);
            if (Settings.Continuity != was) { _all = Settings.Continuity; _perEdge.Clear(); RefreshItems(SelectedItems()); }
            RefreshAll();
            Remember();
            Preview();
        }

        internal void ContinuityForTest(BlendCurveContinuity c, params int[] lines)
        {
            SetContinuity(c, lines);
            // The timer SetContinuity started is stopped, so the test's own Preview is the only
            // one.
            _timer?.Stop();
            Preview();
        }

        /// <summary>Stands in for clicks on sketch curves at the given sketch points.</summary>
        internal void ClickForTest(params (SketchSegment Segment, Vec3 At)[] picks)
        {
            // No change events while selecting.
            _busy = true;
            try
            {
                _doc.ClearSelection2(true);
                _ends.Clear();
                foreach (var k in picks)
                {
                    // The sketch point is mapped to model space for SelectByID2, and each pick is
                    // appended with the box's mark.
                    var click = ToModel(new[] { k.At })[0];
                    ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
                    _doc.Extension.SelectByID2("", "SKETCHSEGMENT", click.X, click.Y, click.Z,
                        true, MarkEdges, null, 0);
                }
            }
            finally { _busy = false; }
            Preview();
        }

        internal void OtherEndForTest(params int[] lines)
        {
            OtherEnd(lines);
            _timer?.Stop();
            Preview();
        }

        internal string ItemTextForTest(int line)
        {
            try { return _box.get_ItemText((short)line); }
            catch (COMException) { return null; }
        }
        /// <summary>
        /// The number of drawn polylines from whichever drawing path is in use.
        /// </summary>
        internal int LinesShown => _lines?.Count ?? _wires.Bodies;

        internal string CheckShown() => _builder.CheckShown();
        public void OnClose(int Reason)
        {
            // Read before stopping, since Stop clears Enabled.
            bool pending = _timer != null && _timer.Enabled; // the preview is still waiting for its tick
            _timer?.Stop();
            _follow?.Stop();
            _ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            // A preview still waiting for its tick is made now, so OK writes the latest picks.
            if (_ok && pending) Guard(Preview);
            // In a 2D sketch the blends are written here, while the sketch is still open.
            if (_ok && In2D)
            {
                // Set before writing, so AfterClose's Write skips the 2D case even if Write2D
                // throws.
                _written2D = true;
                ClearPreview();
                try { Write2D(_planned); }
                catch (Exception ex)
                {
                    Log.Error(Title, "writing the blends failed", ex);
                    _app.SendMsgToUser2("Blend Curves: the blends could not be written. " + ex.Message,
                        (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                }
            }
        }

        bool _written2D;
        public void AfterClose()
        {
            // The work runs once; later calls return.
            if (_released) return;
            try
            {
                // Current is cleared only if it still is this page, since Open may already have
                // replaced it.
                if (Current == this) Current = null;
                ClearPreview();
                _lines?.Dispose();
                _lines = null;
                // 3D curves are written here, after the page has closed.
                if (_ok)
                {
                    try { Write(); }
                    catch (Exception ex)
                    {
                        Log.Error(Title, "writing the curves failed", ex);
                        _app.SendMsgToUser2("Blend Curves: the curves could not be written. " + ex.Message,
                            (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                    }
                }
                _doc.GraphicsRedraw2();
            }
            finally
            {
                // Whatever happened above, the page is marked released and its timers and helpers
                // freed, so no tick runs on a closed page.
                _released = true;
                PmpBuilder.DisposeHelpers(this);
                _timer?.Dispose();
                _follow?.Dispose();
                PmpBuilder.ReleasePage(this);
            }
        }

        // ==================== IPropertyManagerPage2Handler9 ======================
        // Exceptions never leave a callback into SOLIDWORKS.

        void Guard(Action a)
        {
            // Errors are logged and shown on the page instead of being thrown into the caller.
            try { a(); }
            catch (Exception ex) { Log.Error(Title, "page", ex); Show("Unexpected error (see the log): " + ex.Message, important: true); }
        }

        /// <summary>
        /// Only list changes the page did not make itself, in the edges box, schedule a preview;
        /// the selection is read when the timer fires.
        /// </summary>
        public void OnSelectionboxListChanged(int Id, int Count)
            => Guard(() => { if (!_busy && Id == SelEdges) Schedule(); });
        /// <summary>
        /// The builder writes the value into Settings and says whether it applied; only then does
        /// Changed run.
        /// </summary>
        public void OnNumberboxChanged(int Id, double Value)
            => Guard(() => { if (!_busy && _builder.Apply(Id, Value)) Changed(); });
        public void OnCheckboxCheck(int Id, bool Checked)
            => Guard(() => { if (!_busy && _builder.Apply(Id, Checked)) Changed(); });
        public void OnTextboxChanged(int Id, string Text)
            => Guard(() => { if (!_busy && _builder.Apply(Id, Text)) Changed(); });
        public void OnComboboxSelectionChanged(int Id, int Item)
            => Guard(() =>
            {
                if (_busy) return;
                // The tangency combo goes through SetContinuity, which applies it to the
                // highlighted lines instead of going through Changed.
                if (Id == _builder.IdOf("Continuity"))
                {
                    // The tangency applies to the lines picked in the list - all when none is.
                    if (_builder.Apply(Id, Item)) SetContinuity(Settings.Continuity, HighlightedLines());
                    return;
                }
                if (_builder.Apply(Id, Item)) Changed();
            });
        public void OnButtonPress(int Id)
            => Guard(() =>
            {
                if (_busy) return;
                if (Id == BtnOtherEnd)
                {
                    OtherEnd(HighlightedLines());
                    return;
                }
                // Other buttons go through the builder, which gives the button's value and applies
                // it.
                if (_builder.Pressed(Id, out var b) && _builder.Apply(Id, b)) Changed();
            });

        public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText)
        {
            // Other boxes accept any selection with its default text.
            if (Id != SelEdges) return true;
            try
            {
                var sm = (SelectionMgr)_doc.SelectionManager;
                // Outside a rebuild, the number of items already carrying the mark is the new
                // item's zero-based line: with two in the box the text reads "Edge <3>".
                int i = _refreshing == null ? sm.GetSelectedObjectCount2(MarkEdges) : _submitted++;
                // The line's index: the items already in the box, or the next text of a rebuild.
                ItemText = _refreshing != null && i < _refreshing.Count ? _refreshing[i] : this.ItemText(Selection, i);
            }
            catch (Exception ex) { Log.Warn(Title, "a line's text", ex); }
            // Always accepts; a failure only leaves the default line text.
            return true;
        }

        public void OnUndo() { }
        public void OnRedo() { }
        public bool OnPreview() => true;
        public void OnListboxSelectionChanged(int Id, int Item) { }
        public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
        public void AfterActivation() { }

        public bool OnHelp()
        {
            try { SupportLinks.OpenDocs("blend-curves"); } catch (Exception ex) { Log.Warn("Help", "opening the documentation failed", ex); }
            return true;
        }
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
        /// Leaving a control ends its edit in the builder.
        /// </summary>
        public void OnLostFocus(int Id)
            => Guard(() => _builder.EndEdit(Id));
        public int OnWindowFromHandleControlCreated(int Id, bool Status) => 0;
        public void OnListboxRMBUp(int Id, int PosX, int PosY) { }

        /// <summary>
        /// One blend to write: its two ends, its Bézier pieces and the orders its ends were built
        /// with.
        /// </summary>
        internal sealed class Planned
        {
            public BlendCurvePick A, B;
            public List<Vec3[]> Curve;
            public int OrderA, OrderB;
        }
    }
}
