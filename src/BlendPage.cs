using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using swctrl = SolidWorks.Interop.swconst.swControlBitmapLabelType_e;

namespace AdvancedSurfaceTools
{
  // The Sketch Blend PropertyManager page. One form for making a new blend and editing one: pick the Start
  // curves (one curve, a chain of segments, or several shapes), pick the End curves, choose the in-between
  // count or the largest allowed gap, the easing, how the types are chosen — the preview draws the result live.
  [ComVisible(true)]
  public class BlendPage : IPropertyManagerPage2Handler9
  {
    // Control ids — one namespace, unique per page.
    internal const int GSel = 1;
    internal const int SelStart = 2;
    internal const int SelEnd = 3;
    internal const int CbReverse = 4;
    internal const int GSpacing = 10;
    internal const int OptSteps = 11;
    internal const int OptDistance = 12;
    internal const int NbSteps = 13;
    internal const int NbDistance = 14;
    internal const int CbEasing = 15;
    internal const int NbStrength = 16;
    internal const int LblSteps = 17;
    internal const int LblDistance = 18;
    internal const int LblEasing = 19;
    internal const int LblStrength = 20;
    internal const int GShape = 30;
    internal const int NbShift = 31;
    internal const int LblShift = 32;
    internal const int GOut = 40;
    internal const int CbExact = 41;
    internal const int CbConstruction = 42;
    internal const int CbFix = 43;
    internal const int CbLive = 44;

    // Preview colour (COLORREF blue,green,red): yellow, read against dark and light geometry alike.
    private const int PreviewColor = 0x00FFFF;
    // Mark 2 is "Start", mark 4 "End" (the selection boxes' marks).
    private const int MarkStart = 2;
    private const int MarkEnd = 4;

    internal static BlendPage Current { get; private set; }
    internal string Message { get; private set; }
    internal string Timing { get; private set; }
    internal int ShowResult { get; private set; }
    internal static string OpenTrace { get; private set; }

    // What the preview is: blend result lines (polylines through the segments) when the overlay is usable,
    // otherwise the ghost ribbons.
    internal int PreviewCount
    {
      // Overlay lines take precedence; the ribbon count is reported only when no lines are shown.
      get { return _lines != null && _lines.Count > 0 ? _lines.Count : _preview.Count; }
    }
    internal string PreviewMode
    {
      get
      {
        if (_lines != null && _lines.Count > 0) return "lines (drawn " + _lines.Draws + "×)";
        return _preview.Count == 0 ? "none" : "ribbons";
      }
    }
    private void ClearPreview()
    {
      if (_lines != null) _lines.Clear();
      _preview.Clear(_doc);
    }
    internal List<List<BlendEntity>> Result { get { return _result; } }
    internal static string LastResult { get; private set; }

    private readonly SldWorks _app;
    private readonly ModelDoc2 _doc;
    private readonly Sketch _sketch;
    private readonly Feature _sketchFeature;
    internal readonly BlendDefinition Editing;
    internal readonly BlendSettings Settings;
    private readonly BlendSketch.Preview _preview = new BlendSketch.Preview();
    // The preview drawn as lines in the document's own display; null until it is first used.
    private OverlayLines _lines;
    private string _note = "";
    private readonly PageMessage _message = new PageMessage();

    internal PropertyManagerPage2 Page;
    private PropertyManagerPageSelectionbox _start, _end;
    private PropertyManagerPageCheckbox _reverse, _exact, _construction, _fix, _live;
    private PropertyManagerPageOption _optSteps, _optDistance;
    private PropertyManagerPageNumberbox _steps, _distance, _strength, _shift;
    private PropertyManagerPageCombobox _easing;

    private bool _ok, _writing, _updating, _again, _released;
    private TypedInput _typed;
    private List<List<BlendEntity>> _result;
    private List<BlendRef> _startRefs, _endRefs;

    private BlendPage(SldWorks app, ModelDoc2 doc, Sketch sketch, BlendDefinition editing)
    {
      _app = app; _doc = doc; _sketch = sketch;
      _sketchFeature = (Feature)sketch;
      Editing = editing;
      // A clone, so changes on the page do not alter a stored definition or the defaults until the
      // blend is written.
      Settings = (editing?.Settings ?? _last).Clone();
    }

    public static void Open(SldWorks app)
    {
      var doc = app.ActiveDoc as ModelDoc2;
      Sketch sketch = doc == null ? null : doc.SketchManager.ActiveSketch as Sketch;
      if (sketch == null || sketch.Is3D())
      {
        app.SendMsgToUser2("Blend works inside an open 2D sketch: edit a sketch, select two curves (or shapes) and click Blend.",
                           (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
        return;
      }
      OpenTrace = "";
      var tt = System.Diagnostics.Stopwatch.StartNew();
      // A page still marked open: bring it down and take its place.
      if (Current != null)
      {
        Log.Warn("Blend", "an earlier page was still marked open; opening a new one", null);
        var closing = Current; Current = null;
        try { if (closing._lines != null) closing._lines.Dispose(); closing._lines = null; closing._preview.Clear(closing._doc); } catch (Exception) { }
        PmpBuilder.Abandon(closing, "Blend");
      }
      // The selection comes first: a blend it belongs to is edited, otherwise it is split into Start and End.
      var curves = SelectedSegments(doc, -1);
      OpenTrace += string.Format("{0} selected {1:0.00} s; ", curves.Count, tt.Elapsed.TotalSeconds);
      var store = BlendSketch.Load(app, doc, (Feature)sketch);
      OpenTrace += string.Format("store {0:0.00} s; ", tt.Elapsed.TotalSeconds);
      // Only the first owning blend is edited when the selection touches several.
      var editing = Owners(sketch, store, curves, out bool letGo).FirstOrDefault();
      List<SketchSegment> preStart, preEnd;
      if (editing != null)
      {
        preStart = BlendSketch.Find(sketch, editing.Start);
        preEnd = BlendSketch.Find(sketch, editing.End);
      }
      else
        Split(curves, out preStart, out preEnd);
      OpenTrace += string.Format("selection read {0:0.00} s; ", tt.Elapsed.TotalSeconds);
      var page = new BlendPage(app, doc, sketch, editing);
      // Arrow keys and direct typing for every number box (TypedInput).
      page._typed = new TypedInput(doc, (id, value) =>
                                   {
                                     // Typed values are refused once the page is released or while
                                     // the page writes its own controls, so only genuine typing
                                     // reaches NumberChanged.
                                     if (page._released || page._writing) return false;
                                     page.NumberChanged(id, value); return true;
                                   });
      // Editing an in-between from a blend that has let go: its definition is stale — start a new blend
      // from what is selected, saying why.
      if (editing == null && letGo)
        page._note = "The selected in-between's blend has let go (one of its in-betweens was deleted or changed): its curves are plain sketch geometry now, so this starts a new blend. ";
      page.Create();
      OpenTrace += string.Format("page built {0:0.00} s; ", tt.Elapsed.TotalSeconds);
      // Nothing is selected while the page is shown; the picked curves go into the boxes afterwards.
      doc.ClearSelection2(true);
      Current = page;
      page.ShowResult = page.Page.Show2(0);
      OpenTrace += string.Format("shown ({0}) {1:0.00} s; ", page.ShowResult, tt.Elapsed.TotalSeconds);
      // If the page is not shown, Current is reset so later Open, Dissolve and CanDissolve calls
      // are not blocked.
      if (page.ShowResult != (int)swPropertyManagerPageStatus_e.swPropertyManagerPageStatus_Okay)
      {
        Current = null;
        PmpBuilder.Abandon(page, "Blend");
        OpenTrace += "SOLIDWORKS did not show the page";
        return;
      }
      page.SelectInto(preStart, MarkStart);
      page.SelectInto(preEnd, MarkEnd);
      OpenTrace += string.Format("selected {0:0.00} s; ", tt.Elapsed.TotalSeconds);
      // Focus goes to the first box still empty-by-intent: Start when nothing was preselected,
      // otherwise End.
      if (preStart.Count == 0)
        page._start.SetSelectionFocus();
      else
        page._end.SetSelectionFocus();
      page.RequestUpdate();
      OpenTrace += string.Format("preview {0:0.00} s", tt.Elapsed.TotalSeconds);
    }

    // Splits a selection made before the page opened into its chains: an even number of chains (two or
    // more) gives the first half to Start and the second half to End; anything else is put in Start.
    private static void Split(List<SketchSegment> selected, out List<SketchSegment> start, out List<SketchSegment> end)
    {
      start = new List<SketchSegment>();
      end = new List<SketchSegment>();
      if (selected.Count == 0) return;
      var chains = BlendSketch.Chains(selected);
      // Keyed by the segment's (Type, Id0, Id1) reference so chain entries can be mapped back to
      // the selected segment objects.
      var byRef = new Dictionary<(int, int, int), SketchSegment>();
      foreach (var s in selected)
      {
        var r = BlendSketch.Ref(s);
        byRef[(r.Type, r.Id0, r.Id1)] = s;
      }
      // Each chain as its selected segments in traversal order.
      List<List<SketchSegment>> groups = chains
        .Select(c => c.Segments.Select(b => byRef.TryGetValue(b.Source, out var s) ? s : null)
                               .Where(s => s != null).ToList())
        .ToList();
      if (groups.Count >= 2 && groups.Count % 2 == 0)
      {
        start = groups.Take(groups.Count / 2).SelectMany(g => g).ToList();
        end = groups.Skip(groups.Count / 2).SelectMany(g => g).ToList();
        return;
      }
      start = groups.SelectMany(g => g).ToList();
    }

    // The stored blend definitions the selected segments belong to, each once. A blend whose in-betweens
    // are no longer held as written is left out, and letGo reports that one was met.
    private static List<BlendDefinition> Owners(Sketch sketch, BlendStore store, List<SketchSegment> segments, out bool letGo)
    {
      letGo = false;
      var owners = new List<BlendDefinition>();
      // An empty store or empty selection returns no owners without building the sketch index.
      if (store.Blends.Count == 0 || segments.Count == 0) return owners;
      var byRef = BlendSketch.Index(sketch);
      var letGoCache = new Dictionary<BlendDefinition, BlendSketch.OutputState>();
      foreach (var seg in segments)
      {
        var r = BlendSketch.Ref(seg);
        var d = store.Owner(r.Type, r.Id0, r.Id1, false);
        if (d == null) continue;
        // Each blend's output state is read once.
        BlendSketch.OutputState state;
        if (!letGoCache.TryGetValue(d, out state)) letGoCache[d] = state = BlendSketch.Outputs(byRef, d);
        // One segment of a blend that no longer holds its in-betweens is enough to set letGo; that
        // blend is never returned, even if other selected segments also belong to it.
        if (state != BlendSketch.OutputState.Intact) letGo = true;
        else if (!owners.Contains(d)) owners.Add(d);
      }
      return owners;
    }

    // Dissolve Sketch Blend: the owning blend definitions of the selection go, their in-betweens stay as
    // the plain geometry they are. Ruled out while a blend page is open.
    public static int Dissolve(SldWorks app)
    {
      var doc = app.ActiveDoc as ModelDoc2;
      Sketch sketch = doc == null ? null : doc.SketchManager.ActiveSketch as Sketch;
      // Refused while a blend page is open, so a definition the page may be editing cannot vanish
      // beneath it; 0 means nothing was dissolved.
      if (sketch == null || sketch.Is3D() || Current != null) return 0;
      var store = BlendSketch.Load(app, doc, (Feature)sketch);
      var owners = Owners(sketch, store, SelectedSegments(doc, -1), out bool letGo);
      if (owners.Count == 0) return 0;
      foreach (var d in owners) store.Blends.Remove(d);
      // On a failed save nothing is reported as dissolved, though the definitions were already
      // removed from the in-memory store.
      if (!BlendSketch.Save(app, doc, (Feature)sketch, store, out var note))
      {
        app.SendMsgToUser2("Dissolve Sketch Blend: " + note + ".",
                           (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
        return 0;
      }
      return owners.Count;
    }
    public static bool CanDissolve(SldWorks app)
    {
      var doc = app.ActiveDoc as ModelDoc2;
      Sketch sketch = doc == null ? null : doc.SketchManager.ActiveSketch as Sketch;
      if (sketch == null || sketch.Is3D() || Current != null) return false;
      var curves = SelectedSegments(doc, -1);
      if (curves.Count == 0) return false;
      var store = BlendSketch.Load(app, doc, (Feature)sketch);
      return Owners(sketch, store, curves, out _).Count > 0;
    }

    // The sketch segments of the current selection (optionally a mark).
    private static List<SketchSegment> SelectedSegments(ModelDoc2 doc, int mark)
    {
      var selMgr = (SelectionMgr)doc.SelectionManager;
      var list = new List<SketchSegment>();
      // The count is read again on each pass; mark -1 takes every selected object regardless of
      // mark.
      for (int i = 1; i <= selMgr.GetSelectedObjectCount2(mark); i++)
      {
        var seg = selMgr.GetSelectedObject6(i, mark) as SketchSegment;
        if (seg != null) list.Add(seg);
      }
      return list;
    }

    // Select those segments into a selectbox of the page (a real selection in the model, with the mark).
    private void SelectInto(List<SketchSegment> segs, int mark)
    {
      if (segs.Count == 0) return;
      SelectData data = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
      data.Mark = mark;
      // The page's own Select4 calls raise selection-box events; _writing makes those handlers
      // return so filling a box does not start an update per segment. The previous value is
      // restored so a nested write keeps the outer guard.
      bool was = _writing; _writing = true;
      try { foreach (var seg in segs) seg.Select4(true, data); }
      finally { _writing = was; }
    }

    // === page layout ==========================================================================

    private void Create()
    {
      int err = 0;
      var page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(Editing == null ? "Sketch Blend" : "Sketch Blend (edit)",
        (int)(swPropertyManagerPageOptions_e.swPropertyManagerOptions_OkayButton
              | swPropertyManagerPageOptions_e.swPropertyManagerOptions_CancelButton
              | swPropertyManagerPageOptions_e.swPropertyManagerOptions_SupportsChainSelection),
        this, ref err);
      // Without a page there is nothing to show, so creation failure surfaces as an exception
      // carrying the SOLIDWORKS error code.
      if (page == null) throw new InvalidOperationException(string.Format("SOLIDWORKS did not create the Blend page (error {0}).", err));
      Page = page;
      PmpBuilder.TitleIcon(Page, 6);

      short group = (short)(swAddGroupBoxOptions_e.swGroupBoxOptions_Visible | swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded);
      short label = (short)swPropertyManagerPageControlType_e.swControlType_Label;
      short check = (short)swPropertyManagerPageControlType_e.swControlType_Checkbox;
      short option = (short)swPropertyManagerPageControlType_e.swControlType_Option;
      short number = (short)swPropertyManagerPageControlType_e.swControlType_Numberbox;
      short combo = (short)swPropertyManagerPageControlType_e.swControlType_Combobox;
      short five = (short)(swControlOptions_e.swControlOptions_Visible | swControlOptions_e.swControlOptions_Enabled);
      short six = (short)swControlAlign_e.swControlAlign_Indent;
      int[] curveFilter = { (int)swSelectType_e.swSelSKETCHSEGS };
      PropertyManagerPageGroup g;

      // --- what to blend ---
      g = (PropertyManagerPageGroup)page.AddGroupBox(GSel, "Start and End", group);
      _start = (PropertyManagerPageSelectionbox)g.AddControl2(SelStart, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "Start", label, five,
        "Start: the curves the blend starts from — one curve, a chain of segments (right-click → Select Chain) or several shapes");
      PmpBuilder.BoxPicture(_start, swctrl.swBitmapLabel_SelectProfile);
      _end = (PropertyManagerPageSelectionbox)g.AddControl2(SelEnd, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, "End", label, five,
        "End: the curves the blend ends at — as many shapes as Start (they are paired by nearest centre)");
      PmpBuilder.BoxPicture(_end, swctrl.swBitmapLabel_SelectProfile);
      foreach (var (box, mark) in new[] { (_start, MarkStart), (_end, MarkEnd) })
      {
        box.SingleEntityOnly = false;                                        // several shapes on one side
        box.Mark = mark;
        box.Height = 50;
        box.SetSelectionFilters(curveFilter);
        // Keeps one segment out of both Start and End.
        box.AllowSelectInMultipleBoxes = false;
      }
      _reverse = (PropertyManagerPageCheckbox)g.AddControl2(CbReverse, check, "Reverse direction", label, five,
        "Runs the end curves the other way round (the blend crosses over)");

      // --- spacing ---
      g = (PropertyManagerPageGroup)page.AddGroupBox(GSpacing, "Spacing", group);
      _optSteps = (PropertyManagerPageOption)g.AddControl2(OptSteps, option, "Number of steps", label, five, "A fixed number of in-betweens");
      _optDistance = (PropertyManagerPageOption)g.AddControl2(OptDistance, option, "Distance", label, five,
        "As many in-betweens as needed so no gap is larger than the distance");
      g.AddControl2(LblSteps, label, "Steps", six, five, "");
      _steps = (PropertyManagerPageNumberbox)g.AddControl2(NbSteps, (short)swPropertyManagerPageControlType_e.swControlType_Numberbox, "Steps", six, five,
        "In-betweens (the start and end curves not counted); changing it chooses Number of steps");
      // Zero steps is allowed; Update then reports that there is nothing to draw.
      _steps.SetRange2((int)swNumberboxUnitType_e.swNumberBox_UnitlessInteger, 0, 500, true, 1, 10, 1);
      g.AddControl2(LblDistance, label, "Largest gap", six, five, "");
      _distance = (PropertyManagerPageNumberbox)g.AddControl2(NbDistance, (short)swPropertyManagerPageControlType_e.swControlType_Numberbox, "Distance", six, five,
        "The largest gap between neighbouring curves; changing it chooses Distance");
      // The distance box works in metres: 0.0001 to 10 m, so 0.1 mm to 10 m.
      _distance.SetRange2((int)swNumberboxUnitType_e.swNumberBox_Length, 0.0001, 10, true, 0.001, 0.01, 0.0001);

      // --- easing ---
      g.AddControl2(LblEasing, label, "Easing", label, five, "");
      _easing = (PropertyManagerPageCombobox)g.AddControl2(CbEasing, combo, "Easing", label, five,
        "How the in-betweens are spread: evenly, bunched at the start, at the end, or at both ends");
      _easing.AddItems(new string[] { "Linear (even)", "Ease in (dense at Start)", "Ease out (dense at End)", "Ease in and out" });
      g.AddControl2(LblStrength, label, "Easing strength", six, five, "");
      _strength = (PropertyManagerPageNumberbox)g.AddControl2(NbStrength, (short)swPropertyManagerPageControlType_e.swControlType_Numberbox, "Strength", six, five,
        "1 = even … 4 = strongly bunched; changing it with Linear easing chooses Ease in and out");
      _strength.SetRange2((int)swNumberboxUnitType_e.swNumberBox_UnitlessDouble, 1, 4, true, 0.25, 1, 0.05);

      // --- closed shapes ---
      g = (PropertyManagerPageGroup)page.AddGroupBox(GShape, "Closed shapes", group);
      g.AddControl2(LblShift, label, "Start point shift (%)", label, five, "");
      _shift = (PropertyManagerPageNumberbox)g.AddControl2(NbShift, number, "Start point shift", label, five,
        "Turns the end shape's start point along its outline (% of its length; whole segments when the shapes blend segment by segment) — if the in-betweens twist");
      _shift.SetRange2((int)swNumberboxUnitType_e.swNumberBox_UnitlessDouble, -100, 100, true, 5, 25, 1);

      // --- output ---
      g = (PropertyManagerPageGroup)page.AddGroupBox(GOut, "Output", group);
      _exact = (PropertyManagerPageCheckbox)g.AddControl2(CbExact, check, "Lines, arcs, circles stay exact", label, five,
        "Where both sides have a line (arc, circle) at the same place, the in-betweens are lines (arcs, circles); else splines");
      _construction = (PropertyManagerPageCheckbox)g.AddControl2(CbConstruction, check, "For construction", label, five,
        "Creates the in-betweens as construction geometry");
      _fix = (PropertyManagerPageCheckbox)g.AddControl2(CbFix, check, "Fix", label, five, "Adds a Fixed relation to every in-between (they keep their place)");
      _live = (PropertyManagerPageCheckbox)g.AddControl2(CbLive, check, "Live preview", label, five,
        "Shows the in-betweens in the sketch (yellow) while you adjust; off: they are created at OK");

      ShowSettings();
    }

    // Write the settings into every control. Every write swallows its own failure: one rejected control
    // must not abort the remaining controls.
    private void ShowSettings()
    {
      _writing = true;
      try
      {
        Set(() => _reverse.Checked = Settings.Reverse);
        Set(() => _optSteps.Checked = Settings.Spacing == BlendSpacing.Steps);
        Set(() => _optDistance.Checked = Settings.Spacing == BlendSpacing.Distance);
        Set(() => _steps.Value = Settings.Steps);
        // Settings keep millimetres; the length box shows metres.
        Set(() => _distance.Value = Settings.Distance / 1000.0);
        Set(() => _easing.CurrentSelection = (short)Settings.Easing);
        Set(() => _strength.Value = Settings.EaseStrength);
        Set(() => _shift.Value = Settings.StartShift);
        // Typed input reads what is on screen — tell it every value written here (the page's own writes
        // must never commit as typing).
        _typed?.Wrote(NbSteps, Settings.Steps);
        _typed?.Wrote(NbDistance, Settings.Distance / 1000.0);
        _typed?.Wrote(NbStrength, Settings.EaseStrength);
        _typed?.Wrote(NbShift, Settings.StartShift);
        Set(() => _exact.Checked = Settings.ExactTypes);
        Set(() => _construction.Checked = Settings.Construction);
        Set(() => _fix.Checked = Settings.Fix);
        Set(() => _live.Checked = Settings.LivePreview);
      }
      finally { _writing = false; }
    }
    // Write the settings EXCEPT the number boxes: a value box being edited must survive while you type in it.
    private void ShowChoices()
    {
      _writing = true;
      try
      {
        Set(() => _optSteps.Checked = Settings.Spacing == BlendSpacing.Steps);
        Set(() => _optDistance.Checked = Settings.Spacing == BlendSpacing.Distance);
        Set(() => _easing.CurrentSelection = (short)Settings.Easing);
      }
      finally { _writing = false; }
    }
    private static void Set(Action a)
    {
      // Only COMException is caught; any other exception from a control write still propagates.
      try { a(); }
      catch (COMException ex) { Log.Warn("Blend", "a page control could not be updated", ex); }
    }

    internal void Change(Action<BlendSettings> change)
    {
      change(Settings);
      ShowChoices();
      RequestUpdate();
    }

    // Runs a mutation exactly as a page event's update does — `_updating` guarded, and any RequestUpdate it
    // makes deferred to the running update's tail — so tests can simulate the SOLIDWORKS in-event rebuild.
    internal void SimulateChangeDuringUpdate(Action change)
    {
      _updating = true;
      try { change(); }
      finally { _updating = false; }
      // The deferred request is replayed only after _updating is cleared, otherwise RequestUpdate
      // would just set _again again and never run.
      if (_again) RequestUpdate();
    }
    private void RequestUpdate()
    {
      if (Page == null || _released) return;
      // A request made while an update runs is deferred to that update's tail rather than nesting
      // a second Update inside the first.
      if (_updating) { _again = true; return; }
      _updating = true;
      try
      {
        int tail = 0;
        do { _again = false; Update(); }
        while (_again && ++tail < 20 && !_released);
      }
      finally { _updating = false; }
    }

    private void Update()
    {
      try
      {
        var clock = Stopwatch.StartNew();
        var starts = SelectedSegments(_doc, MarkStart);
        var ends = SelectedSegments(_doc, MarkEnd);
        // Both sides are needed; with either box empty the preview and result are cleared so OK
        // writes nothing.
        if (starts.Count == 0 || ends.Count == 0)
        {
          ClearPreview();
          _result = null;
          Show(starts.Count == 0 ? "Select the Start curves (a curve, a chain or several shapes)." : "Select the End curves.", false);
          return;
        }
        // The selection through the chain analysis; the blend is built from the chains.
        var startChains = BlendSketch.Chains(starts);
        var endChains = BlendSketch.Chains(ends);
        double tRead = clock.Elapsed.TotalSeconds;
        _result = SketchBlend.Build(startChains, endChains, Settings);
        double tCompute = clock.Elapsed.TotalSeconds;
        // References are stored only after a successful build, so they always match the current
        // _result.
        _startRefs = starts.Select(BlendSketch.Ref).ToList();
        _endRefs = ends.Select(BlendSketch.Ref).ToList();
        if (Settings.LivePreview)
          ShowPreview();
        else
          ClearPreview();
        Timing = string.Format("read {0:0.00} s, blend {1:0.00} s, preview {2:0.00} s",
                               tRead, tCompute - tRead, clock.Elapsed.TotalSeconds - tCompute);

        // total counts entities, not in-betweens; an in-between with no entities still adds to
        // _result.Count.
        int total = _result.Sum(st => st.Count);
        var parts = _result.SelectMany(st => st).GroupBy(e => e.Kind)
                          .Select(k => k.Count() + " " + Name(k.Key) + (k.Count() == 1 ? "" : "s"));
        string gap = Settings.Spacing == BlendSpacing.Distance ? $" (no gap over {Settings.Distance:0.###} mm)" : "";
        ShowOutcome($"{_result.Count} in-between{(_result.Count == 1 ? "" : "s")}",
                    new[] { total == 0
                            ? Settings.Spacing == BlendSpacing.Distance ? "⚠ Nothing to draw: lower the distance" : "⚠ Nothing to draw: raise the steps"
                            : null,
                            string.Join(", ", parts),
                            gap.Trim(' ', '(', ')') },
                    total == 0);
      }
      catch (InvalidOperationException ex) { ClearPreview(); _result = null; Show(ex.Message, true); }
      catch (Exception ex) { ClearPreview(); _result = null; Log.Error("Blend", "preview failed", ex); Show("Unexpected error: " + ex.Message, true); }
    }

    private void ShowPreview()
    {
      if (!OverlayLines.Unusable)
      {
        // The result lines at their true positions, in the document's own drawing (scales and zooms with it).
        _preview.Clear(_doc);
        if (_lines == null) _lines = new OverlayLines(_doc);
        var toModel = BlendSketch.ToModel(_sketch);
        _lines.Show(_result.SelectMany(st => st)
                           .Select(e => (IList<Vec3>)((IEnumerable<Vec2>)BlendSketch.Preview.Polyline(e)).Select(toModel).ToList()),
                    PreviewColor);
        // The overlay may turn unusable during Show; the overlay is then cleared and the ribbons
        // below are drawn instead.
        if (!OverlayLines.Unusable) return;
        _lines.Clear();                                              // the overlay gave up: ribbons instead
      }
      // Ribbons: half the largest span of the shapes being built (flats read without swamping the sketch).
      var all = _result.SelectMany(st => st).SelectMany(e => e.Kind == BlendKind.Circle
                  ? new[] { e.Center - new Vec2(e.Radius, e.Radius), e.Center + new Vec2(e.Radius, e.Radius) } : e.Points).ToList();
      double span = all.Count == 0 ? 0 : (new Vec2(all.Max(q => q.X), all.Max(q => q.Y)) - new Vec2(all.Min(q => q.X), all.Min(q => q.Y))).Length;
      // Width is 0.15 % of the span within 0.03 to 0.6; for example a span of 200 gives 0.3, and a
      // span of 10 gives 0.03.
      double width = Math.Max(0.03, Math.Min(0.6, span * 0.0015));
      _preview.Show(_app, _doc, _sketch, _result, width, PreviewColor);
    }

    private static string Name(BlendKind kind)
    {
      if (kind == BlendKind.Curve) return "spline";
      return kind.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// After release null is passed instead of the page, so nothing is written to a closed page.
    /// </summary>
    private void Show(string message, bool important) { Message = _message.Say(_released ? null : Page, "Sketch Blend", _note + message, important); }

    // With a note from opening the page, the outcome follows it in one message; otherwise it is shown as a
    // result summary.
    private void ShowOutcome(string headline, IEnumerable<string> lines, bool important = false)
    {
      // With an opening note the summary is folded into one plain message so the note stays
      // visible.
      if (_note.Length > 0)
        Show(headline + "\n" + string.Join("\n", lines.Where(l => !string.IsNullOrWhiteSpace(l))), important);
      else
        Message = _message.Result(_released ? null : Page, headline, lines, important);
    }

    internal static string CloseTrace { get; private set; }

    // The close trace: how the page was closed and what AfterClose then did.
    public void OnClose(int Reason)
    {
      CloseTrace = string.Format("OnClose reason {0}, result {1}", Reason, _result == null ? "none" : _result.Count.ToString());
      bool okay = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
      // OK counts only with a non-empty result; OK on an empty or failed blend closes like Cancel
      // and writes nothing.
      _ok = okay && _result != null && _result.Count > 0;           // OK with nothing to write = nothing
    }
    public void AfterClose()                // always runs after OnClose: the outcome is applied and the page
    {                                      // released HERE, once
      // AfterClose may be entered again; the released flag makes the write and the release happen
      // once only.
      if (_released) return;
      try { AfterCloseCore(); }
      finally { _released = true; PmpBuilder.DisposeHelpers(this); PmpBuilder.ReleasePage(this); }
    }
    private void AfterCloseCore()
    {
      CloseTrace += string.Format(", AfterClose (ok {0})", _ok);
      // Cleared only if this page is still the current one, so a newer page that replaced it keeps
      // its place.
      if (ReferenceEquals(Current, this)) Current = null;
      var ext = _doc.Extension;
      // The preview is taken down before any writing so the overlay and ribbons never end up in
      // the written result or the undo step.
      _lines?.Dispose(); _lines = null;
      _preview.Clear(_doc);
      if (!_ok)
      {
        _doc.GraphicsRedraw2();
        return;
      }
      // Only a blend that is actually written becomes the default for the next new one; cancelling
      // leaves _last as it was.
      _last = Settings.Clone();
      // Deleting the old in-betweens, writing the new ones and saving the store form one undo
      // step.
      ext.StartRecordingUndoObject();
      try
      {
        var store = BlendSketch.Load(_app, _doc, _sketchFeature);
        // The definition is looked up again by Id in a freshly loaded store, not taken from
        // Editing, so changes to the store since the page opened are kept.
        var old = Editing == null ? null : store.Blends.FirstOrDefault(b => b.Id == Editing.Id);
        if (old != null)
          BlendSketch.Delete(_doc, _sketch, old.Output);                 // editing: the old in-betweens go first
        else
        {
          old = new BlendDefinition();
          store.Blends.Add(old);
        }
        old.Settings = Settings.Clone();
        old.Start = _startRefs;
        old.End = _endRefs;
        string tag = null;
        old.Output = SwProgress.Run(_app, "Sketch Blend", p =>           // the entity writing is the long part
        { p.Report("writing the curves", 1, 2); return BlendSketch.Write(_doc, _result, Settings, out tag); }, false);
        old.OutputHash = tag;                       // the output's fingerprint, read back at write time
        // The source fingerprint is taken from segments re-found by their references after
        // writing.
        old.SourceHash = BlendLive.Hash(BlendSketch.Find(_sketch, old.Start).Concat(BlendSketch.Find(_sketch, old.End)));
        bool saved = BlendSketch.Save(_app, _doc, _sketchFeature, store, out var note);
        LastResult = string.Format("{0} entities written{1}", old.Output.Count, saved ? "" : " (not editable: " + note + ")");
        // A failed save leaves the written curves in place but unlinked from any definition, so
        // the blend cannot be reopened for editing.
        if (!saved)
          _app.SendMsgToUser2("Blend: " + note + ". The in-betweens were created, but the blend cannot be edited later.",
            (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
      }
      catch (Exception ex)
      {
        LastResult = "failed: " + ex.Message;
        Log.Error("Blend", "writing failed", ex);
        _app.SendMsgToUser2("Blend failed: " + ex.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
      }
      finally
      {
        // In finally so the undo recording is always closed, even when writing throws.
        ext.FinishRecordingUndoObject2("Blend", false);
        _doc.ClearSelection2(true);
        _doc.GraphicsRedraw2();
      }
    }

    // === handler ==============================================================================

    // A selection box changed: the preview follows (unless the page itself is writing the selection).
    public void OnSelectionboxListChanged(int Id, int Count)
    {
      if (_writing) return;
      RequestUpdate();
    }
    public void OnNumberboxChanged(int Id, double Value)
    {
      if (_writing) return;
      // A value TypedInput has already committed arrives here again as the box's own change event;
      // returning stops it being applied twice.
      if (_typed != null && _typed.Committed(Id, Value)) return;   // already applied by TypedInput
      NumberChanged(Id, Value);
    }
    private void NumberChanged(int Id, double Value)
    {
      if (_released) return;            // the page is closed: nothing to change
      // Typing a value here IS choosing its sizing mode (distance, easing strength): the page follows the
      // typed kind instead of rewriting it back.
      switch (Id)
      {
        case NbSteps:
          // Rounded, not truncated: 2.6 becomes 3 steps.
          Settings.Steps = (int)Math.Round(Value);
          if (Settings.Spacing != BlendSpacing.Steps) { Settings.Spacing = BlendSpacing.Steps; ShowChoices(); }
          break;
        case NbDistance:
          // Example: 0.005 on the page (metres) is stored as 5 mm; ShowSettings divides by 1000 on
          // the way back.
          Settings.Distance = Value * 1000;                 // metres on the page, mm in the settings
          if (Settings.Spacing != BlendSpacing.Distance) { Settings.Spacing = BlendSpacing.Distance; ShowChoices(); }
          break;
        case NbStrength:
          Settings.EaseStrength = Value;
          // Strength has no effect under Linear easing, so typing a strength switches the easing
          // to Ease in and out to make it visible.
          if (Settings.Easing == BlendEasing.Linear) { Settings.Easing = BlendEasing.EaseInOut; ShowChoices(); }
          break;
        case NbShift: Settings.StartShift = Value; break;
        default: break;
      }
      RequestUpdate();
    }
    public void OnCheckboxCheck(int Id, bool Checked)
    {
      if (_writing) return;
      switch (Id)
      {
        case CbReverse: Settings.Reverse = Checked; break;
        case CbExact: Settings.ExactTypes = Checked; break;
        case CbConstruction: Settings.Construction = Checked; break;
        // Returns instead of breaking: Fix does not change the blend's shape, so no preview
        // rebuild is requested.
        case CbFix: Settings.Fix = Checked; return;           // a stored flag: it matters when the blend is written
        case CbLive: Settings.LivePreview = Checked; break;
        default: break;
      }
      RequestUpdate();
    }
    public void OnOptionCheck(int Id)
    {
      if (_writing) return;
      Settings.Spacing = Id == OptDistance ? BlendSpacing.Distance : BlendSpacing.Steps;
      RequestUpdate();
    }
    public void OnComboboxSelectionChanged(int Id, int Item)
    {
      if (_writing || Id != CbEasing) return;
      // Clamped to the four combo items, 0 to 3, so an out-of-range index still casts to a listed
      // easing.
      Settings.Easing = (BlendEasing)Math.Max(0, Math.Min(3, Item));
      RequestUpdate();
    }

    public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
    public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) { return true; }
    public void AfterActivation() { /* remembered settings are shown at creation */ }
    public bool OnHelp() { try { SupportLinks.OpenDocs("sketch-blend"); } catch (Exception ex) { Log.Warn("Help", "opening the documentation failed", ex); } return true; }
    public bool OnPreviousPage() { return false; }
    public bool OnNextPage() { return false; }
    public bool OnPreview() { return true; }       // the dialog's Preview button: nothing extra — the page is live
    public void OnWhatsNew() { }
    public void OnUndo() { }
    public void OnRedo() { }
    public bool OnTabClicked(int Id) { return true; }
    public void OnGroupExpand(int Id, bool Expanded) { }
    public void OnGroupCheck(int Id, bool Checked) { }
    public void OnButtonPress(int Id) { }
    public void OnTextboxChanged(int Id, string Text)
    {
      // Text goes to TypedInput with the same ranges as the boxes' SetRange2 calls; those must
      // stay in step.
      if (_writing || _released || _typed == null) return;
      switch (Id)
      {
        case NbSteps: _typed.Offer(Id, Text, TypedInput.Unit.Integer, 0, 500); break;
        case NbDistance: _typed.Offer(Id, Text, TypedInput.Unit.Length, 0.0001, 10); break;
        case NbStrength: _typed.Offer(Id, Text, TypedInput.Unit.Plain, 1, 4); break;
        case NbShift: _typed.Offer(Id, Text, TypedInput.Unit.Plain, -100, 100); break;
      }
    }
    internal int TypedApplied { get { return _typed == null ? 0 : _typed.Applied; } }
    public void OnComboboxEditChanged(int Id, string Text) { }
    public void OnListboxSelectionChanged(int Id, int Item) { }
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
    public void OnLostFocus(int Id) { }
    public int OnWindowFromHandleControlCreated(int Id, bool Status) { return 0; }
    public void OnListboxRMBUp(int Id, int PosX, int PosY) { }

    // The settings of the last blend written: the defaults for the next new one.
    private static BlendSettings _last = new BlendSettings();
  }
}
