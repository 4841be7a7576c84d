/*
 * Runs a PropertyManager page that gathers boundary picks and constraint picks through two
 * selection boxes, keeps one AfsSegmentSetting per expanded boundary segment, and turns every
 * change into an undo step and a delayed background preview. Selection events lead to Analyse,
 * which expands each picked line into segments, rebuilds Settings.Segments from the per-key store
 * _byKey, and schedules a preview. Timers poll the box highlight, the preview task and the
 * auto-continuity task on the UI thread. The last preview's solve is kept in _kept and its body in
 * _built so OK can reuse them. OnClose captures the selection before SOLIDWORKS clears it, and
 * AfterClose then reopens the page for a zebra restart, rolls an edited feature back, or inserts,
 * updates or replaces the fill feature.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
	/// <summary>The PropertyManager page of the fill: pick the boundary edges or sketch curves (order
	/// irrelevant), say how the surface continues each edge, preview it and build it.</summary>
	[ComVisible(true)]
	public class AfsPage : IPropertyManagerPage2Handler9
	{
		private const string Title = "Advanced Surface";
		/// <summary>
		/// Control ids: every page callback dispatches on these numbers, so each must stay unique
		/// across the page, including the groups PmpBuilder adds from id 100 on.
		/// </summary>
		private const int GBoundary = 1, SelBoundary = 2, LblEdge = 3, CbContinuity = 4, NbInfluence = 5, BtnAlternate = 6;
		private const int BtnApplyAll = 7, CbShowPreview = 8;
		private const int LblInfluence = 11, GConstraint = 12, SelConstraint = 13, LblShape = 14;
		private const int NbStrength = 15, NbHeight = 16, NbTaper = 17, NbReach = 18, CbProfile = 19;
		private const int LblStrength = 20, LblHeight = 21, LblTaper = 22, LblReach = 23, LblProfile = 24;
		/// <summary>
		/// MarkBoundary and MarkConstraint are the selection marks the two boxes write. Every read
		/// of the model's selection filters by one of them, so boundary picks and constraint picks
		/// never mix. IndexMirror is the continuity combobox index that means a symmetry plane
		/// rather than an AfsContinuity value.
		/// </summary>
		private const int BtnZebra = 25, BtnAuto = 26, MarkBoundary = 1, MarkConstraint = 2, IndexMirror = 3;

		private readonly SldWorks _app;
		private readonly ModelDoc2 _doc;
		private readonly string _feature;
		private readonly List<object> _controls = new List<object>();
		/// <summary>
		/// "?" can never equal a joined list of line numbers (digits and commas, or empty), so the
		/// first poll always sets the role combobox.
		/// </summary>
		private string _shownConstraint = "?"; // the constraint highlight last followed

		internal AfsSettings Settings;
		internal PropertyManagerPage2 Page;
		private PmpBuilder _builder;
		private PropertyManagerPageSelectionbox _box, _constraintBox;
		private PropertyManagerPageCombobox _continuity, _profile;
		private PropertyManagerPageNumberbox _influence;
		private Timer _follow;
		private Timer _previewTimer;
		private ZebraPreview _zebra;
		// A zebra restart carries the XML and the picks across the close/open.
		private sealed class Restart
		{
			/// <summary>
			/// Doc and Feature are compared at the next open, and the carry is dropped unless both
			/// match. Boundary and Constraints hold a feature name for a whole feature and a
			/// persistent reference for anything else, as ToggleZebra builds them. When editing,
			/// Xml is the feature's saved XML rather than the page's current settings.
			/// </summary>
			public string Feature, Xml, Doc;
			public List<object> Boundary, Constraints;
			public bool ZebraOwn;
			public Pending Kept; // the finished preview, so the next page goes straight to the build
		}
		private Restart _restart;
		/// <summary>
		/// Static because the page that closes is released before the reopened one is built: the
		/// restart timer in AfterCloseCore sets _carried and _zebraAtOpen, and OpenCore reads them
		/// once and clears them.
		/// </summary>
		private static Restart _carried;
		private static bool _zebraAtOpen;
		/// <summary>
		/// True when this page, or the page it was restarted from, switched the stripes on;
		/// AfterClose switches them off only then, and not while a restart is under way.
		/// </summary>
		private bool _zebraOwn;
		private readonly UndoStack _undo = new UndoStack();
		/// <summary>
		/// _busy makes the event handlers ignore what the page itself does (writing controls,
		/// re-selecting lines). _ok records whether OnClose saw the OK reason, which decides the
		/// build and whether the preview's build is kept.
		/// </summary>
		private bool _showPreview = true, _busy, _ok;
		/// <summary>
		/// _editXml is null for a new fill. For an edit it is the saved XML that ShowPreview
		/// compares against to decide whether the feature's cached body may be shown.
		/// _editRemembered is what AfsFeature.Recall reads into the preview's OnlyN, Boost and Way.
		/// </summary>
		private string _editXml, _editRemembered = "";
		private List<string> _editKeys;                    // the boundary's own edges / curves
		private HashSet<string> _editSketches;             // the sketches that supplied segments or curves
		private List<object> _editConstraints;             // the constraint curves to pick at open
		private List<string> _editEntityKeys;              // the constraint picks by their own reference
		private List<object> _constraintsAtOk;             // the constraint picks when OK was pressed
		/// <summary>
		/// The reason the edited feature's boundary or constraints could not all be found. While it
		/// is set, Unchanged answers false and Analyse shows it when nothing is picked.
		/// </summary>
		private string _editMissing;
		/// <summary>
		/// Filled in OnClose as feature names or persistent references, because the model's
		/// selection is empty by the time AfterClose builds.
		/// </summary>
		private List<object> _selectionAtOk;
		/// <summary>
		/// Non-null only while RefreshItems re-selects the boundary: OnSubmitSelection then takes
		/// each row's text from this list, by the running count in _submitted.
		/// </summary>
		private List<string> _refreshing;
		private int _submitted;
		private int _closeReason;
		private List<int> _pendingHighlight;             // asked of the box, not yet confirmed by it
		internal static AfsContinuity? NewEdgesForTest;
		/// <summary>
		/// Maps each segment's Key to its setting object, so a segment keeps its continuity,
		/// influence and face when the boundary is re-picked in another order. Analyse adds a Fresh
		/// entry for an unseen key and never removes one.
		/// </summary>
		private readonly Dictionary<string, AfsSegmentSetting> _byKey = new Dictionary<string, AfsSegmentSetting>();
		private List<List<int>> _itemSegments = new List<List<int>>();
		/// <summary>
		/// Per Settings.Segments index: null until measured, then whether the last preview met that
		/// segment's targets. Every change empties it, so the list drops its ✓ and missed marks
		/// until the next preview.
		/// </summary>
		private bool?[] _segmentOk = new bool?[0];
		/// <summary>
		/// Same "?" start as _shownConstraint: the first poll always redraws the highlight and
		/// writes the edge controls.
		/// </summary>
		private string _shownItem = "?";
		private TypedInput _typed;

		// The highlighted edges / curves, drawn over the model.
		private OverlayMesh _highlight;
		internal const int HighlightEdgeColour = 0x00A5FF;
		internal const int HighlightFaceColour = 0xF0C890;
		internal static float HighlightWidth = 5f;

		/// <summary>
		/// Consecutive repair attempts: reset to zero as soon as the box shows every selected line,
		/// capped at five. _boxRepairAt keeps attempts at least a second apart.
		/// </summary>
		private int _boxRepairs;
		private DateTime _boxRepairAt;

		// ----- The preview: builds after every change, off the UI thread -----------------------

		private const int ChangeDelayMs = 300, TypingDelayMs = 900;
		/// <summary>
		/// Set only while a number box change is being applied, so SchedulePreview waits 900 ms
		/// instead of 300 ms between keystrokes.
		/// </summary>
		private bool _typing;
		private Body2 _preview;
		private const int PreviewColor = 0x1E8CF0;
		internal bool FirstLookShowing => _firstLook?.Showing == true;
		private const int FirstLookColor = 0x60A8F0;  // the patches, before the solve is done
		private const int OutdatedColor = 0xA0A0A0;   // grey: the preview from before the last change
		internal static int DelayPreviewForTest = 0;
		/// <summary>
		/// Material values written to a body that is greyed as outdated. ShowBody and ToggleZebra
		/// write the nine-value array of the normal look back over it.
		/// </summary>
		private static readonly double[] OutdatedLook = { 0.62, 0.62, 0.62, 0.6, 0.7, 0.2, 0.3, 0.55, 0.0 };
		/// <summary>
		/// The patch mesh is shown only once the solve has run at least this long, so a quick solve
		/// goes straight to the finished body.
		/// </summary>
		private const int FirstLookAfterMs = 700;
		private OverlayMesh _firstLook;
		private PreviewMesh _firstLookMesh;
		internal static bool FirstLook = false;
		/// <summary>
		/// In metres, 10 µm: a measured worst gap above it adds the warning that the fill may not
		/// knit, both in the preview message and after OK.
		/// </summary>
		internal const double FarOffM = 1e-05;
		private PreviewHandoff.Kept _built;     // the shown body's build, for taking over at OK
		private string _failedPreview;          // a build that failed: OK refuses, with ITS message
		internal static string FailBuildForTest;
		internal static bool QuietForTest;

		private readonly PageMessage _message = new PageMessage();
		private readonly LinePreview _missedLines = new LinePreview();

		/// <summary>
		/// Indexed by Index(setting): 0 to 2 are the continuities and 3 (IndexMirror) is a symmetry
		/// plane. AutoTick caps its index at 2, so it never names Symmetry.
		/// </summary>
		private static readonly string[] Words = { "Contact", "Tangent", "Curvature", "Symmetry" };

		/// <summary>
		/// The settings a new fill opens with: new segments get NewEdgesForTest when a test sets
		/// it, otherwise G1.
		/// </summary>
		internal static AfsSettings NewFillSettings() =>
			new AfsSettings { NewSegments = NewEdgesForTest ?? AfsContinuity.G1, OneFace = true, PlaneTangent = true, Judge = 2 };

		/// <summary>
		/// Only OpenCore builds a page. Settings is replaced by Restore later, so nothing should
		/// hold on to the object passed here.
		/// </summary>
		private AfsPage(SldWorks app, ModelDoc2 doc, string feature, AfsSettings settings)
		{
			_app = app;
			_doc = doc;
			_feature = feature;
			Settings = settings;
		}

		// ----- Entry -----------------------------------------------------------------------------

		internal static AfsPage Current { get; private set; }

		/// <summary>
		/// The last text shown in the page message, kept even after the page is released so callers
		/// can still read it.
		/// </summary>
		internal string Message { get; private set; }

		internal int ZebraBodiesForTest => _zebra?.Made ?? 0;
		internal bool ZebraShowingForTest => _zebra?.Showing == true;
		internal bool ZebraOnForTest => ZebraPreview.On(_doc);
		internal void ZebraButtonForTest() => OnButtonPress(BtnZebra);

		/// <summary>
		/// Opens the page; with a feature name it edits that feature, opening on its saved
		/// settings and its own boundary edges.
		/// </summary>
		public static void Open(SldWorks app, string feature = null, string settingsXml = null)
		{
			// Only one page may be current: a leftover one is abandoned before the new page is
			// built. The edge cache begun here lives as long as the page does; when OpenCore ends
			// without setting Current (not a part, Show2 refused, an exception), the finally ends
			// it again and, for an edit, lets FeatureReplace undo its roll-back.
			if (Current != null)
			{
				Log.Warn(Title, "an earlier page was still marked open; opening a new one");
				AfsPage old = Current;
				Current = null;
				PmpBuilder.Abandon(old, Title);
			}
			OpenTiming.Start(Title);
			WrapBuilder.BeginEdgeCache();
			try { OpenCore(app, feature, settingsXml); }
			finally
			{
				if (Current == null) WrapBuilder.EndEdgeCache();
				if (feature != null && Current == null) FeatureReplace.OpenFailed(app, Title);
				OpenTiming.Finish();
			}
		}

		private static void OpenCore(SldWorks app, string feature, string settingsXml)
		{
			// Anything but a part document stops here with a message. Current stays null, so
			// Open's finally does the cleanup.
			var doc = app.ActiveDoc as ModelDoc2;
			if (doc is not PartDoc)
			{
				app.SendMsgToUser2("Advanced Surface works in a part: open one and select the edges or sketch curves around the hole.",
					(int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
				return;
			}
			ZebraPreview.Sweep(doc);
			// Zebra restart: the picks are valid only for the SAME document and feature.
			Restart carry = _carried; _carried = null;
			// A carry from another document or feature is ignored: a restart while editing feature
			// A carries nothing into a page opened on feature B.
			if (carry != null && (carry.Doc != doc.GetTitle() || carry.Feature != feature)) carry = null;
			bool zebraOwn = false;
			AfsSettings settings;
			List<object> initial = new List<object>();
			// Set only by the restart timer. Switch's result says whether this open turned the
			// stripes on, which makes the page their owner.
			if (_zebraAtOpen)
			{
				_zebraAtOpen = false;
				try { zebraOwn = ZebraPreview.Switch(doc, true); }
				catch (Exception e) { Log.Warn(Title, "the zebra stripes could not be switched on", e); }
			}
			// A restarted new fill takes its knobs from the carried XML. An edit keeps the XML
			// passed in, which the restart sets to the feature's saved XML.
			if (carry != null && feature == null) settingsXml = carry.Xml; // a fresh fill keeps its knobs
			settings = settingsXml != null ? AfsSettings.FromXml(settingsXml) : NewFillSettings();
			var page = new AfsPage(app, doc, feature, settings);
			// Ownership passes across the restart, so the reopened page switches the stripes off
			// when it finally closes.
			page._zebraOwn = zebraOwn || carry?.ZebraOwn == true;
			// The carried finished preview lets ShowPreview resume it when its handoff XML still
			// matches.
			if (carry?.Kept != null) page._kept = carry.Kept;
			page._editXml = feature != null ? settingsXml : null;
			// A failure here leaves "" and the recalled preview parameters keep their defaults.
			try { page._editRemembered = feature != null ? AfsFeature.RememberedOf(doc, feature) : ""; }
			catch (Exception) { page._editRemembered = ""; }
			if (feature == null && carry != null)
			{
				initial = page.Resolve(carry.Boundary);
				page._editConstraints = page.Resolve(carry.Constraints);
			}
			else if (feature == null)
			{
				// A fresh fill opening with selections preset.
				var selMgr = (SelectionMgr)doc.SelectionManager;
				// Selection indices are 1-based, and mark -1 counts every mark. Picks that Accepts
				// refuses, such as vertices or faces, are left out.
				for (int i = 1; i <= selMgr.GetSelectedObjectCount2(-1); i++)
				{
					var picked = Accepts(selMgr.GetSelectedObject6(i, -1));
					if (picked != null) initial.Add(picked);
				}
			}
			else
			{
				// Edit Feature: the picks and the "changed at all?" baseline both come from the
				// feature's saved boundary.
				List<byte[]> picked = null;
				List<byte[]> keptRefs = null;
				OpenTiming.Mark("create the handler");
				// Rolls the part back to before the edited feature so its boundary is read, and
				// later picked, on the model it was built on. Every exit path that does not commit
				// rolls to the end again.
				if (!FeatureReplace.RollBefore(doc, feature)) Log.Warn(Title, "could not roll back to before '" + feature + "'");
				OpenTiming.Mark("roll back");
				try { picked = AfsFeature.ReadBoundary(doc, feature, settings, out page._editMissing, out keptRefs); }
				catch (Exception e) { page._editMissing = e.Message; }
				OpenTiming.Mark("read the feature's boundary");
				// Saved persistent references back to objects; a reference that no longer resolves
				// returns null and is dropped, so initial may be shorter than the saved boundary.
				initial = (picked ?? new List<byte[]>()).Select(r =>
				{
					int t; return doc.Extension.GetObjectByPersistReference3(r, out t);
				}).Where(o => o != null).ToList();
				// The baseline Unchanged compares the OK-time selection against, in order: any
				// difference means the feature is replaced rather than updated.
				page._editKeys = initial.Select(o => Key(doc, o)).ToList();
				// Sketches that supplied boundary segments or curve constraints; Unchanged
				// requires the OK-time set to equal this one.
				page._editSketches = new HashSet<string>(settings.Segments.Where(x => x.Item.Segment).Select(x => x.Item.Sketch)
					.Concat(settings.Constraints.Where(c => !c.IsEntity).Select(c => c.Sketch)));
				var constraintRefs = (keptRefs ?? new List<byte[]>()).Select(r =>
				{
					if (r == null) return null;
					int t; return doc.Extension.GetObjectByPersistReference3(r, out t);
				}).Where(o => o != null).ToList();
				page._editEntityKeys = constraintRefs.Select(o => Key(doc, o)).ToList();
				// Resolved constraints that cannot be found are dropped. For example, 3 saved and
				// 2 found gives "1 constraint(s) no longer found.", unless the boundary read
				// already set a message, which ?? keeps.
				page._editConstraints = AfsConstraints.ResolveAll(settings.Constraints, n => ((PartDoc)doc).FeatureByName(n) as Feature, constraintRefs)
					.Where(o => o != null).ToList();
				if (page._editConstraints.Count < settings.Constraints.Count)
					page._editMissing = page._editMissing ?? (settings.Constraints.Count - page._editConstraints.Count) + " constraint(s) no longer found.";
			}
			// The per-segment settings, keyed by each segment's own reference.
			var reading = AfsFeature.Expand(initial);
			if (reading.Count == settings.Segments.Count)
				for (int i = 0; i < reading.Count; i++) page._byKey[Key(doc, reading[i])] = settings.Segments[i];
			OpenTiming.Mark("resolve the selections");
			// Create builds the controls and RefreshAll fills them from the settings. The
			// references are taken before ClearSelection2 empties the model's selection; the picks
			// are selected again into the boxes once Show2 has opened the page.
			page.Create();
			OpenTiming.Mark("create");
			page.RefreshAll();
			var refs = page.RefsOf(initial);
			doc.ClearSelection2(true);  // selections go into the boxes below
			// Current is set before Show2 and taken back at once if Show2 returns non-zero. For an
			// edit the roll-back is then undone, since no close will follow.
			Current = page;
			OpenTiming.Mark("values before show");
			int rc = page.Page.Show2(0);
			OpenTiming.Mark("Show2");
			if (rc != 0)
			{
				Current = null;
				PmpBuilder.Abandon(page, Title);
				if (feature != null) FeatureReplace.RollToEnd(doc); // the page never opened: put the part back
				Log.Warn(Title, $"SOLIDWORKS did not show the page (Show2 returned {rc})");
				app.SendMsgToUser2($"{Title}: SOLIDWORKS did not show the page (code {rc}).",
					(int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
				return;
			}

			// While the picks go into the boxes the list-changed events are ignored, so Analyse
			// runs once afterwards instead of once per pick.
			page._busy = true;
			try
			{
				if (initial.Count > 0) page.SelectBoundaryChecked(initial, refs, "the page opened");
				if (page._editConstraints?.Count > 0) page.Select(page._editConstraints, MarkConstraint);
			}
			finally { page._busy = false; }
			// The constraint settings are rebuilt from what the box actually took, keeping saved
			// roles where a curve matches.
			page.Settings.Constraints = page.ConstraintRefs();
			OpenTiming.Mark("select into the boxes");
			page.Analyse();
			OpenTiming.Mark("analysis");
			page.RefreshAll();
			// The undo baseline is the state after analysis, so the first undo cannot go back to
			// before the page opened.
			page._undo.Reset(page.Settings.ToXml());
			page._typed = new TypedInput(page._doc, page.TypedValue);
			page._builder.Typing = page._typed;
			// Polling keeps the settings panel in step with the line highlighted in the box.
			page._follow = new Timer { Interval = 200 };
			page._follow.Tick += (_, __) => page.Guard(page.FollowHighlight);
			page._follow.Start();
		}

		/// <summary>
		/// Boundary candidates: edges, sketch segments, and features whose specific feature is a
		/// sketch or a reference curve. Everything else maps to null and is skipped by callers.
		/// </summary>
		private static object Accepts(object o) =>
			(o is Edge || o is SketchSegment || (o as Feature)?.GetSpecificFeature2() is Sketch || (o as Feature)?.GetSpecificFeature2() is ReferenceCurve) ? o : null;

		private void SelectBoundary(List<object> objects) => Select(objects, MarkBoundary);

		/// <summary>
		/// A pick without a persistent reference gives null instead of throwing, so the list stays
		/// aligned with objects.
		/// </summary>
		private List<byte[]> RefsOf(List<object> objects) =>
			objects.Select(o => { try { return ((ModelDocExtension)_doc.Extension).GetPersistReference3(o) as byte[]; }
				catch (COMException) { return null; } }).ToList();

		/// <summary>
		/// Selects the boundary and, when the box took fewer lines than asked, selects them again
		/// from their persistent references.
		/// </summary>
		private void SelectBoundaryChecked(List<object> objects, List<byte[]> refs, string where)
		{
			// When the box takes fewer lines than asked, for example 4 of 6, the references are
			// resolved again. If more than 4 objects come back, the whole selection is cleared and
			// they are selected afresh. _submitted is reset because OnSubmitSelection numbers
			// refresh rows by it. The warning is logged whenever lines were lost, even when
			// resolving did not help.
			SelectBoundary(objects);
			int taken = ItemCount;
			if (taken >= objects.Count || refs == null) return;
			var returned = refs.Select(r => { if (r == null) return (object)null; int t; return (object)((ModelDocExtension)_doc.Extension).GetObjectByPersistReference3(r, out t); })
				.Where(o => o != null).ToList();
			if (returned.Count > taken)
			{
				_doc.ClearSelection2(true);
				_submitted = 0;
				SelectBoundary(returned);
			}
			Log.Warn(Title, $"{where}: {objects.Count - taken} of {objects.Count} boundary line(s) did not take the selection (zebra stripes {(ZebraPreview.On(_doc) ? "on" : "off")}); " +
				$"{returned.Count} found again by their references, {ItemCount} in the box now");
		}

		/// <summary>Selects entities, sketch segments, sketch points and features with the given mark.</summary>
		private void Select(List<object> objects, int mark)
		{
			// One SelectData carries the mark for every pick, and each Select4 appends. Features
			// take the mark through Select2, and objects of any other type are skipped without
			// notice.
			var selData = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
			selData.Mark = mark;
			foreach (var o in objects)
				switch (o)
				{
					case Entity e: e.Select4(true, selData); break;
					case SketchSegment s: s.Select4(true, selData); break;
					case SketchPoint p: p.Select4(true, selData); break;
					case Feature f: f.Select2(true, mark); break;
				}
		}

		/// <summary>Every item of the constraint box, in SOLIDWORKS' selection order.</summary>
		private List<object> SelectedConstraints()
		{
			// Only constraint-marked picks that AfsConstraints can describe are returned, in
			// selection order, which is also the box's row order.
			var selMgr = (SelectionMgr)_doc.SelectionManager;
			var result = new List<object>();
			for (int i = 1; i <= selMgr.GetSelectedObjectCount2(MarkConstraint); i++)
			{
				object o = selMgr.GetSelectedObject6(i, MarkConstraint);
				if (o != null && AfsConstraints.RefOf(o) != null) result.Add(o);
			}
			return result;
		}

		/// <summary>Every constraint pick with its role, kept from the settings where the curve is known.</summary>
		private List<AfsConstraintRef> ConstraintRefs() => SelectedConstraints().Select(o =>
		{
			// A fresh reference from the pick gets its role from the saved constraint that Same
			// matches; otherwise it keeps the role RefOf gave it.
			var picked = AfsConstraints.RefOf(o);
			var saved = Settings?.Constraints?.FirstOrDefault(x => x.Same(picked));
			if (picked != null && saved != null) picked.Role = saved.Role;
			return picked;
		}).ToList();

		/// <summary>
		/// Row text for a constraint: 1-based, so index 1 of a crease curve reads "&lt;Kind&gt;
		/// &lt;2&gt; · crease"; a null reference gives a generic "Constraint &lt;n&gt;".
		/// </summary>
		private static string ConstraintText(AfsConstraintRef r, int i) => r == null
			? $"Constraint <{i + 1}>"
			: $"{r.Kind} <{i + 1}>{(r.Role == AfsCurveRole.Crease ? " · crease" : "")}";

		/// <summary>Everything about the inputs that a surface failure depends on, for the log.</summary>
		internal string DebugState()
		{
			// Builds a multi-line log text: one line per boundary pick, with an edge's length, its
			// adjacent bodies and end points, then the segment indices and continuities that line
			// maps to, then the message and the settings XML.
			var b = new System.Text.StringBuilder();
			var io = SelectedBoundary();
			b.AppendLine($"{io.Count} line(s), {Settings.Segments.Count} segment(s), editing {(_feature != null ? "a feature" : "a new fill")}");
			for (int i = 0; i < io.Count; i++)
			{
				var what = io[i]?.GetType().Name ?? "null";
				if (io[i] is Edge e)
				{
					var pts = WrapBuilder.EdgePoints(e, 0.0005);
					// The length is the sum of chord lengths between consecutive sampled points,
					// so it slightly under-reads a curved edge.
					double len = Enumerable.Range(1, Math.Max(0, pts.Count - 1)).Sum(k => (pts[k] - pts[k - 1]).Length);
					var faces = (((IEdge)e).GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().ToList();
					string adjacent = string.Join(" + ", faces.Select(f => (f.GetBody() as Body2)?.Name ?? "?"));
					what = FormattableString.Invariant($"edge {len:0.0} mm of {adjacent} ({faces.Count} face(s)), from ({pts[0].X:0.0}, {pts[0].Y:0.0}, {pts[0].Z:0.0}) to ({pts.Last().X:0.0}, {pts.Last().Y:0.0}, {pts.Last().Z:0.0})");
				}
				else if (io[i] is SketchSegment) what = "sketch segment";
				var lines = i < _itemSegments.Count ? _itemSegments[i] : new List<int>();
				b.AppendLine($"  line {i + 1}: {what}; segments {string.Join(",", lines.Select(k => k < Settings.Segments.Count ? $"{k}={Settings.Segments[k].Continuity}{(Settings.Segments[k].AlternateFace ? " alt" : "")}" : $"{k}=?"))}");
			}
			b.AppendLine("message: " + Message);
			b.AppendLine("settings: " + Settings.ToXml());
			return b.ToString();
		}

		private List<object> SelectedBoundary()
		{
			var selMgr = (SelectionMgr)_doc.SelectionManager;
			var result = new List<object>();
			for (int i = 1; i <= selMgr.GetSelectedObjectCount2(MarkBoundary); i++)
			{
				object o = Accepts(selMgr.GetSelectedObject6(i, MarkBoundary));
				if (o != null) result.Add(o);
			}
			return result;
		}

		/// <summary>
		/// Creates the page with this object as its handler. A null page throws, which Open's
		/// finally turns into cleanup. Controls are then added group by group in display order,
		/// each placed through PmpBuilder and collected in _controls.
		/// </summary>
		private void Create()
		{
			int err = 0;
			int options = 18563;

			Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(_feature ?? Title, options, this, ref err);
			if (Page == null) throw new InvalidOperationException($"SOLIDWORKS did not create the {Title} page (error {err}).");

			PmpBuilder.TitleIcon(Page, 9);
			int controlOptions = (int)swAddControlOptions_e.swControlOptions_Visible | (int)swAddControlOptions_e.swControlOptions_Enabled;
			_builder = new PmpBuilder(Page, 100);

			int groupOptions = (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Visible | (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded;
			var boundaryGroup = (PropertyManagerPageGroup)Page.AddGroupBox(GBoundary, "Surface Boundary", groupOptions);
			_controls.Add(boundaryGroup);

			_box = (PropertyManagerPageSelectionbox)boundaryGroup.AddControl2(SelBoundary, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
				"Boundary", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, controlOptions,
				"The closed loop around the hole: model edges, sketch curves (2D or 3D), whole sketches or reference curves, in any order. Click a line to set that edge below; Ctrl / Shift + click to set several at once.");
			PmpBuilder.BoxPicture(_box, (swControlBitmapLabelType_e)BtnZebra);
			_box.SingleEntityOnly = false; // accept the whole loop in one pick
			_box.Style = (int)swPropertyManagerPageSelectionBoxStyle_e.swPropertyManagerPageSelectionBoxStyle_MultipleItemSelect;
			_box.Mark = MarkBoundary;
			_box.Height = 90;

			_box.SetSelectionFilters(new int[]
			{
				(int)swSelectType_e.swSelEDGES,
				(int)swSelectType_e.swSelSKETCHSEGS,
				(int)swSelectType_e.swSelEXTSKETCHSEGS,
				(int)swSelectType_e.swSelSKETCHES,
				(int)swSelectType_e.swSelREFCURVES,
				(int)swSelectType_e.swSelHELIX,
			});
			_builder.Place(boundaryGroup, _box, 94);
			_controls.Add(_box);

			var lblEdge = boundaryGroup.AddControl2(LblEdge, (short)swPropertyManagerPageControlType_e.swControlType_Label,
				"Edge settings:", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge,
				controlOptions, "");
			_builder.Place(boundaryGroup, lblEdge, PmpBuilder.RowLabel);
			_controls.Add(lblEdge);

			var btnAlternate = boundaryGroup.AddControl2(BtnAlternate, (short)swPropertyManagerPageControlType_e.swControlType_Button,
				"Alternate Face", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_Indent, controlOptions,
				"An edge between two faces (a solid's edge): the surface continues the other face instead. " +
				"By default it continues the face around the opening (the one with the hole, or the face that is not the one being replaced); " +
				"Alternate Face switches to its neighbour across the edge — e.g. to run on along a hole's wall, or when the default picks the wrong side");
			_builder.Place(boundaryGroup, btnAlternate, PmpBuilder.RowButton);
			_controls.Add(btnAlternate);

			_continuity = (PropertyManagerPageCombobox)boundaryGroup.AddControl2(CbContinuity, (short)swPropertyManagerPageControlType_e.swControlType_Combobox,
				"Continuity", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, controlOptions,
				Settings.PlaneTangent
					? "The highlighted edge's condition (none highlighted: every edge). Contact = position (G0), Tangent = G1, Curvature = G2 to the edge's face. " +
					  "A sketch curve in a plane: Tangent = the fill leaves it at 90° to its sketch plane (as from the curve extruded straight; a symmetry plane), Curvature = also flat across, as that extrusion. " +
					  "A 3D sketch curve is always Contact."
					: "The highlighted edge's condition (none highlighted: every edge). Contact = position (G0), Tangent = G1, Curvature = G2 to the edge's face; Symmetry = a 2D sketch curve on a symmetry plane, met at 90°. A curve without a face is always Contact.");
			// With PlaneTangent set, the list has three rows, so IndexMirror has no row and a
			// symmetry plane cannot be chosen here.
			_continuity.AddItems(Settings.PlaneTangent
				? new[] { "Contact", "Tangent", "Curvature" }
				: new[] { "Contact", "Tangent", "Curvature", "Symmetry plane" });
			// The combobox opens on the continuity that new edges get.
			_continuity.CurrentSelection = (short)Index(Fresh());
			_builder.Place(boundaryGroup, _continuity, PmpBuilder.RowBox);
			_controls.Add(_continuity);

			var lblInfluence = boundaryGroup.AddControl2(LblInfluence, (short)swPropertyManagerPageControlType_e.swControlType_Label,
				"Influence", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, controlOptions, "");
			_builder.Place(boundaryGroup, lblInfluence, PmpBuilder.RowLabel);
			_controls.Add(lblInfluence);

			_influence = (PropertyManagerPageNumberbox)boundaryGroup.AddControl2(NbInfluence, (short)swPropertyManagerPageControlType_e.swControlType_Numberbox,
				"Influence", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, controlOptions,
				"×0.1 … ×5 (1 = normal): how far the highlighted edge's tangency carries into the surface (never changes the continuity)");
			// The range matches the clamp in Apply and the limits NumberBox reports for typed
			// input: 0.1 to 5.
			_influence.SetRange2((int)swNumberBoxUnitType_e.swNumberBox_UnitlessDouble, 0.1, 5.0, true, 0.1, 0.5, 0.05);
			_influence.Value = 1.0;
			_builder.Place(boundaryGroup, _influence, PmpBuilder.RowBox);
			_controls.Add(_influence);

			var btnApplyAll = boundaryGroup.AddControl2(BtnApplyAll, (short)swPropertyManagerPageControlType_e.swControlType_Button,
				"Apply to all edges", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, controlOptions,
				"Give every edge the continuity and influence shown above");
			_builder.Place(boundaryGroup, btnApplyAll, PmpBuilder.RowButton);
			_controls.Add(btnApplyAll);

			var btnAuto = boundaryGroup.AddControl2(BtnAuto, (short)swPropertyManagerPageControlType_e.swControlType_Button,
				"Auto continuity", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, controlOptions,
				"Sets every edge to the most it can hold: Tangent, or Contact where the fill cannot follow the face (it would fold back over it, or stay clearly off). " +
				"Edges set to Curvature stay Curvature where they can. Free sides and symmetry planes are not changed. One undo step.");
			_builder.Place(boundaryGroup, btnAuto, PmpBuilder.RowButton);
			_controls.Add(btnAuto);

			var chkPreview = (PropertyManagerPageCheckbox)boundaryGroup.AddControl2(CbShowPreview,
				(short)swPropertyManagerPageControlType_e.swControlType_Checkbox, "Show preview",
				(short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, controlOptions,
				"Builds the fill after every change and measures each edge (✓ or missed in the list, the numbers in the message above)");
			chkPreview.Checked = _showPreview;
			_builder.Place(boundaryGroup, chkPreview, PmpBuilder.RowCheck);
			_controls.Add(chkPreview);

			if (ZebraPreview.Enabled)
			{
				var btnZebra = boundaryGroup.AddControl2(BtnZebra, (short)swPropertyManagerPageControlType_e.swControlType_Button,
					"Zebra stripes", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, controlOptions,
					"SOLIDWORKS' own zebra stripes on the model AND on the preview (on / off). Switching them on closes this page for a moment and opens it again; while they are on, each preview is a real surface body in the part (removed when the page closes).");
				_builder.Place(boundaryGroup, btnZebra, PmpBuilder.RowButton);
				_controls.Add(btnZebra);
			}

			// A one-shot delay: Tick stops the timer before building, and SchedulePreview restarts
			// it on each change, so a burst of changes builds once.
			_previewTimer = new Timer { Interval = ChangeDelayMs };
			_previewTimer.Tick += (_, __) => { _previewTimer.Stop(); Guard(ShowPreview); };

			var constraintGroup = (PropertyManagerPageGroup)Page.AddGroupBox(GConstraint, "Constraint Curves", groupOptions);
			_controls.Add(constraintGroup);

			_constraintBox = (PropertyManagerPageSelectionbox)constraintGroup.AddControl2(SelConstraint, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
				"Constraints", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, controlOptions,
				"Sketch curves (2D or 3D), whole sketches or model edges: the surface passes through them or creases along them (a crease from the boundary to the boundary). " +
				"Sketch points and model vertices: the surface passes through them. Click a line to set its role below; Ctrl / Shift + click for several.");
			_constraintBox.SingleEntityOnly = false;
			_constraintBox.Style = (int)swPropertyManagerPageSelectionBoxStyle_e.swPropertyManagerPageSelectionBoxStyle_MultipleItemSelect;
			_constraintBox.Mark = MarkConstraint;
			_constraintBox.Height = 50;
			_constraintBox.SetSelectionFilters(new int[]
			{
				(int)swSelectType_e.swSelSKETCHSEGS,
				(int)swSelectType_e.swSelEXTSKETCHSEGS,
				(int)swSelectType_e.swSelSKETCHES,
				(int)swSelectType_e.swSelSKETCHPOINTS,
				(int)swSelectType_e.swSelEXTSKETCHPOINTS,
				(int)swSelectType_e.swSelEDGES,           // model edges: the surface passes through them
				(int)swSelectType_e.swSelVERTICES,
			});
			_builder.Place(constraintGroup, _constraintBox, 54);
			_controls.Add(_constraintBox);

			var lblProfile = constraintGroup.AddControl2(LblProfile, (short)swPropertyManagerPageControlType_e.swControlType_Label,
				"Curve role", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, controlOptions, "");
			_builder.Place(constraintGroup, lblProfile, PmpBuilder.RowLabel);
			_controls.Add(lblProfile);

			_profile = (PropertyManagerPageCombobox)constraintGroup.AddControl2(CbProfile, (short)swPropertyManagerPageControlType_e.swControlType_Combobox,
				"Curve role", (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge,
				controlOptions,
				"Through: the surface passes through the curve, smooth across it (curvature-continuous). Crease: a hard edge along it. A curve must run from the boundary to the boundary (or to another curve).");
			_profile.AddItems(new[] { "Through", "Crease" });
			_profile.CurrentSelection = 0;
			_builder.Place(constraintGroup, _profile, PmpBuilder.RowBox);
			_controls.Add(_profile);

			// The remaining controls come from PmpBuilder, built for AfsSettings and read through
			// the delegate, so they follow Settings after Restore replaces the object.
			_builder.AddGroups(typeof(AfsSettings), () => Settings,
				EditorScope.All, null, "", true, null, null);
		}

		// ----- Edge settings: each edge of the loop has its own --------------------------------

		private static int Index(AfsSegmentSetting s) => s.Mirror ? IndexMirror : (int)s.Continuity;

		/// <summary>
		/// A new segment's setting: only the continuity for new edges is set; influence and face
		/// keep AfsSegmentSetting's defaults.
		/// </summary>
		private AfsSegmentSetting Fresh() => new AfsSegmentSetting { Continuity = Settings.NewSegments };

		/// <summary>
		/// Index 3 stores G1 with Mirror set; any other index is cast straight to the continuity,
		/// so 2 gives the one listed as Curvature and Mirror is cleared.
		/// </summary>
		private static void SetIndex(AfsSegmentSetting s, int index)
		{
			s.Mirror = index == IndexMirror;
			s.Continuity = index == IndexMirror ? AfsContinuity.G1 : (AfsContinuity)index;
		}

		/// <summary>The continuity that new edges of the fill get.</summary>
		private void NewFromIndex(int index) => Settings.NewSegments = index == IndexMirror ? AfsContinuity.G1 : (AfsContinuity)Math.Max(0, index);

		/// <summary>
		/// The first word of a row: model edges read "Edge", sketch segments and reference curves
		/// "Curve", and whole sketches "Sketch".
		/// </summary>
		private static string Kind(object o) => o is Edge ? "Edge" : (o is SketchSegment || (o as Feature)?.GetSpecificFeature2() is ReferenceCurve) ? "Curve" : "Sketch";

		/// <summary>A line's text: its edges' settings ("mixed" when they differ) and, after a
		/// preview, whether they met their targets.</summary>
		private string ItemText(object o, int item)
		{
			// The line's first segment sets the shown word and the alt-face note. For segments 3
			// and 4 both Tangent at influence 1, the row reads "Edge <2> Tangent". If they differ,
			// it reads "mixed", and an influence of 1.5 adds " ×1.5". The ✓ or missed note is
			// added only when every segment on the line was measured.
			var mine = item < _itemSegments.Count ? _itemSegments[item] : new List<int>();
			var first = mine.Count > 0 && mine[0] < Settings.Segments.Count ? Settings.Segments[mine[0]] : Fresh();
			bool mixed = mine.Where(i => i < Settings.Segments.Count).Select(i => Settings.Segments[i])
				.Any(s => Index(s) != Index(first) || s.Influence != first.Influence);
			string text = $"{Kind(o)} <{item + 1}> {(mixed ? "mixed" : Words[Index(first)])}" +
				(!mixed && Math.Abs(first.Influence - 1) > 1e-9 ? $" ×{first.Influence:0.##}" : "") +
				(first.AlternateFace ? " · alt face" : "");
			var missed = mine.Where(i => i < _segmentOk.Length).Select(i => _segmentOk[i]).ToList();
			if (missed.Count > 0 && missed.All(v => v.HasValue)) text += missed.All(v => v.Value) ? "  ✓" : "  · missed";
			return text;
		}

		internal int TypedApplied => _typed?.Applied ?? 0;

		/// <summary>A value typed into a number box and committed.</summary>
		private bool TypedValue(int id, double value)
		{
			// Callback for TypedInput when a typed number is committed. It returns false when
			// refused (page released or busy), so the helper knows the value did not take.
			bool took = false;
			Guard(() =>
			{
				if (_released || _busy) return;
				Apply(id, value);
				took = true;
			});
			return took;
		}

		private bool NumberBox(int id, out TypedInput.Unit unit, out double min, out double max)
		{
			// The influence box is the page's own control, so its range is given here; every other
			// box's unit and range come from PmpBuilder, and unknown ids return false.
			unit = TypedInput.Unit.Plain; min = 0; max = 100;
			if (id == NbInfluence) { min = 0.1; max = 5; return true; }  // the influence box's own range
			return _builder != null && _builder.NumberField(id, out unit, out min, out max);
		}

		public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText)
		{
			// SOLIDWORKS asks for each row's text as a pick is submitted; returning true always
			// accepts the pick. A constraint row is numbered from the selection manager's count of
			// constraint picks at the time of the call.
			if (Id == SelConstraint)
			{
				// Each curve keeps its own role across re-picks.
				try
				{
					var picked = AfsConstraints.RefOf(Selection);
					int constraintIndex = ((SelectionMgr)_doc.SelectionManager).GetSelectedObjectCount2(MarkConstraint);
					var fromSettings = Settings.Constraints?.FirstOrDefault(x => x.Same(picked));
					if (picked != null && fromSettings != null) picked.Role = fromSettings.Role;
					ItemText = picked == null ? ItemText : ConstraintText(picked, constraintIndex);
				}
				catch (Exception e) { Log.Warn(Title, "a constraint line's text", e); }
				return true;
			}
			if (Id != SelBoundary) return true;

			try
			{
				// During a refresh, rows are numbered by the running _submitted count and take
				// their text from _refreshing. A user's pick is numbered by the current selection
				// count and shows the new-edge continuity.
				int index = _refreshing == null // a refresh names its own rows; a pick is next in the box
					? ((SelectionMgr)_doc.SelectionManager).GetSelectedObjectCount2(MarkBoundary)
					: _submitted++;
				ItemText = _refreshing != null && index < _refreshing.Count ? _refreshing[index]
					: $"{Kind(Selection)} <{index + 1}> {Words[Index(Fresh())]}";
			}
			catch (Exception e) { Log.Warn(Title, "a line's text", e); }
			return true;
		}

		/// <summary>
		/// Renames the box's lines and selects them again — but only when a text would actually
		/// change, unless forced.
		/// </summary>
		internal void RefreshItems(bool force = false)
		{
			// Row texts are only set as picks are submitted, so renaming means clearing and
			// re-selecting everything. It is skipped when every boundary and constraint row
			// already reads right. Highlights are read before and put back after, and constraint
			// picks are re-selected after the boundary because the clear removes them too.
			if (_released) return; // a late result from a page that has since closed
			var io = SelectedBoundary();
			var texts = io.Select((o, i) => ItemText(o, i)).ToList();
			bool same = true;
			for (int i = 0; i < texts.Count && same; i++)
				try { same = _box.get_ItemText((short)i) == texts[i]; }
				catch (COMException) { same = false; }
			var constraints = SelectedConstraints().Select(o =>
				Settings.Constraints?.FirstOrDefault(x => x.Same(AfsConstraints.RefOf(o)))).ToList();
			for (int i = 0; i < constraints.Count && same; i++)
				try { same = _constraintBox.get_ItemText((short)i) == ConstraintText(constraints[i], i); }
				catch (COMException) { same = false; }
			if (same && !force) return;
			var before = HighlightedLines();
			var beforeConstraint = ConstraintHighlight();
			bool wasBusy = _busy;
			_busy = true;   // the re-selection below fires selection events of its own
			_refreshing = texts;
			_submitted = 0;
			try
			{
				// The constraint curves are kept across the clear.
				var constraintCurves = SelectedConstraints();
				var refs = RefsOf(io);
				_doc.ClearSelection2(true);
				if (force) try { _box.SetSelectionFocus(); } catch (COMException) { }
				SelectBoundaryChecked(io, refs, "the list renewed");
				Select(constraintCurves, MarkConstraint);
			}
			finally { _refreshing = null; _busy = wasBusy; }
			HighlightConstraints(beforeConstraint);
			// The box may not report the restored highlight at once. It stays pending, and
			// HighlightedLines answers from it, until FollowHighlight sees the box confirm it.
			_pendingHighlight = before.Where(i => i < texts.Count).ToList();
			Highlight(_pendingHighlight);
			_shownItem = "?"; // whichever highlight was followed is gone: the next one is new
		}

		/// <summary>The number of runs the drawn highlight has.</summary>
		internal int HighlightRuns => _highlight?.LineRuns ?? 0;
		/// <summary>Whether the face behind the picked boundary edge is drawn.</summary>
		internal bool HighlightFaceShown => _highlight?.Showing == true;

		/// <summary>Draws the highlighted lines and, for an edge, the face the surface continues.</summary>
		private void ShowHighlight(List<int> lines)
		{
			// Draws one run per highlighted line and, for an edge with faces, the tessellated face
			// the surface continues. The points, which DebugState reports in millimetres, are
			// scaled by 0.001 for the overlay. An empty list clears both lines and face.
			if (_released || OverlayMesh.Unusable) return;
			if (lines.Count == 0) { _highlight?.ClearLines(); _highlight?.Clear(); return; }
			_highlight ??= new OverlayMesh(_doc) { LineWidth = HighlightWidth };
			var io = SelectedBoundary();
			List<PathItemRef> raw = null;
			try { raw = AfsFeature.Refs(io); } catch (Exception) { }
			// One run per selected line: the whole edge for an edge, the curve's own points for a sketch curve.
			var runs = new List<(IList<Vec3> Points, bool Loop)>();
			var shown = new List<double[]>();
			var normals = new List<double[]>();
			foreach (int i in lines.Where(v => v >= 0 && v < io.Count))
			{
				if (io[i] is Edge e)
				{
					var pts = WrapBuilder.EdgePoints(e, 0.0005).Select(p => p * 0.001).ToList();
					if (pts.Count > 1) runs.Add((pts, false));
					var faces = (((IEdge)e).GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>().ToArray();
					if (faces.Length == 0) continue;
					// The face is chosen with the Alternate Face flag of the line's first segment;
					// a line without segments uses the default face.
					var sheet = AfsBoundary.HoleFace(e, faces, i < _itemSegments.Count && _itemSegments[i].Count > 0 &&
						_itemSegments[i][0] < Settings.Segments.Count && Settings.Segments[_itemSegments[i][0]].AlternateFace, raw);
					if (sheet?.GetTessTriangles(true) is float[] tris)
					{
						shown.Add(tris.Select(x => (double)x).ToArray());
						normals.Add((sheet.GetTessNorms() as float[])?.Select(x => (double)x).ToArray());
					}
				}
				else if (io[i] is SketchSegment ss)
				{
					var curve = PathBodies.ReadSegment(ss, 0)?.Piece.Points;
					if (curve != null && curve.Length > 1)
						runs.Add((curve.Select(p => p * 0.001).ToList(), false));
				}
			}
			_highlight.ShowLines(runs, HighlightEdgeColour, false, 1L);
			if (shown.Count > 0) _highlight.Show(PreviewMesh.FromTriangles(shown, normals), HighlightFaceColour);
			else
			{
				_highlight.Clear();
				_doc.GraphicsRedraw2();
			}
		}

		/// <summary>True while a mouse button is down.</summary>
		private static bool MouseDown() =>
			(GetAsyncKeyState(0x01) < 0) || (GetAsyncKeyState(0x02) < 0) || (GetAsyncKeyState(0x04) < 0); // LB / RB / MB
		[DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);

		/// <summary>How often the boundary box had to be selected again.</summary>
		internal int BoxRepairs { get; private set; }

		/// <summary>
		/// When the boundary box shows fewer items than the model's selection holds, selects them
		/// again — at most five times in a row, a second apart, never while a mouse button is down.
		/// </summary>
		private bool RepairBox()
		{
			// Compares the model's count of boundary picks with the box's rows. For example, 6
			// picked and 4 shown triggers a forced refresh, unless five tries were already made in
			// a row, a mouse button is down, or the last try was less than a second ago. A
			// matching count resets the run of tries.
			int taken, shown;
			try { taken = ((SelectionMgr)_doc.SelectionManager).GetSelectedObjectCount2(MarkBoundary); shown = _box.ItemCount; }
			catch (COMException) { return false; }
			if (shown >= taken) { _boxRepairs = 0; return false; }
			if (_boxRepairs >= 5 || MouseDown() || (DateTime.UtcNow - _boxRepairAt).TotalSeconds < 1) return false;
			_boxRepairAt = DateTime.UtcNow;
			_boxRepairs++;
			BoxRepairs++;
			Log.Warn(Title, $"the boundary box shows {shown} line(s) of {taken} selected (zebra stripes {(ZebraPreview.On(_doc) ? "on" : "off")}, preview {(_pending != null ? "solving" : _preview != null ? "shown" : "none")}): selected again, try {_boxRepairs}");
			RefreshItems(force: true);
			return true;
		}

		/// <summary>
		/// Each poll, in order: repair the box if it lost rows; wait until a pending highlight is
		/// confirmed; follow the constraint box; then, only when the highlighted boundary lines
		/// changed, redraw the highlight and write the first highlighted segment's continuity and
		/// influence into the controls.
		/// </summary>
		private void FollowHighlight()
		{
			if (_released || _busy) return;
			if (RepairBox()) return;
			if (_pendingHighlight != null)
			{
				// The box has not taken the asked highlight yet: ask again and check on the next
				// tick.
				if (!BoxHighlight().SequenceEqual(_pendingHighlight)) { Highlight(_pendingHighlight); return; }
				_pendingHighlight = null;
			}
			FollowConstraintHighlight();
			string hl;
			try { hl = string.Join(",", HighlightedLines()); }
			catch (COMException) { return; }
			if (hl == _shownItem) return;
			_shownItem = hl;
			try { ShowHighlight(HighlightedLines()); }
			catch (Exception e) { Log.Warn(Title, "the highlighted edge could not be drawn", e); }

			// With nothing highlighted, Fresh makes the controls show the new-edge continuity and
			// influence 1. _busy stops the control events from treating these writes as user
			// changes, and Wrote tells the typed-input helper the value was set by the page.
			var first = Highlighted().FirstOrDefault() ?? Fresh();
			_busy = true;   // setting the boxes below is not the user's change
			try
			{
				try { _continuity.CurrentSelection = (short)Index(first); } catch (COMException) { }
				try { _influence.Value = first.Influence; } catch (COMException) { }
				_typed?.Wrote(NbInfluence, first.Influence);
			}
			finally { _busy = false; }
		}

		/// <summary>Like FollowHighlight, for the constraint box: shows the highlighted curve's role.</summary>
		private void FollowConstraintHighlight()
		{
			// Same pattern as FollowHighlight: acts only when the highlighted rows change, then
			// writes the first one's role, or the default role when none, into the role combobox.
			string hl;
			try { hl = string.Join(",", ConstraintHighlight()); }
			catch (COMException) { return; }
			if (hl == _shownConstraint) return;
			_shownConstraint = hl;
			var first = HighlightedConstraints().FirstOrDefault() ?? new AfsConstraintRef();
			_busy = true;
			// The role's numeric value is the combobox index: Through is row 0 and Crease row 1,
			// as the items were added.
			try { _profile.CurrentSelection = (short)(int)first.Role; } catch (COMException) { }
			finally { _busy = false; }
		}

		/// <summary>The constraint settings of the lines highlighted in the constraint box.</summary>
		private List<AfsConstraintRef> HighlightedConstraints() =>
			ConstraintHighlight().Where(i => Settings.Constraints != null && i < Settings.Constraints.Count)
				.Select(i => Settings.Constraints[i]).ToList();

		private List<int> ConstraintHighlight()
		{
			var lines = new List<int>();
			try
			{
				// Highlighted rows are read as an enumeration of indices; a COM failure leaves the
				// list empty. The result is sorted and without duplicates.
				if (_constraintBox.GetSelectedItemsCount() > 0 && _constraintBox.GetSelectedItems() is System.Collections.IEnumerable selected)
					foreach (object item in selected) lines.Add(Convert.ToInt32(item));
			}
			catch (COMException) { }
			return lines.Distinct().OrderBy(x => x).ToList();
		}

		/// <summary>Makes the constraint box highlight exactly `lines`.</summary>
		private void HighlightConstraints(IEnumerable<int> lines)
		{
			// Unwanted rows are switched off first, then each wanted row on, so the box ends with
			// exactly the requested set.
			var want = new HashSet<int>(lines);
			foreach (int off in ConstraintHighlight().Where(l => !want.Contains(l)))
				try { _constraintBox.SetSelectedItem((short)off, false); } catch (COMException) { }
			foreach (int on in want)
				try { _constraintBox.SetSelectedItem((short)on, true); } catch (COMException) { }
		}

		/// <summary>Applies a constraint-curve setting to the curves highlighted in the constraint
		/// box (every curve when none is highlighted).</summary>
		private void ConstraintSetting(Action<AfsConstraintRef> change)
		{
			// No constraint picked stops with a message. With none highlighted the change applies
			// to every constraint; either way it is one undo step and the rows are renamed.
			if (Settings.Constraints == null || Settings.Constraints.Count == 0) { Show("Pick a constraint curve first.", important: true); return; }
			var lines = HighlightedConstraints();
			if (lines.Count == 0) lines = Settings.Constraints;
			foreach (var r in lines) change(r);
			Changed(commit: true);
			RefreshItems();
		}

		/// <summary>The settings of the segments on the lines highlighted in the boundary box.</summary>
		private List<AfsSegmentSetting> Highlighted()
		{
			var segments = HighlightedLines().Where(l => l < _itemSegments.Count)
				.SelectMany(l => _itemSegments[l]).Distinct().Where(i => i < Settings.Segments.Count)
				.Select(i => Settings.Segments[i]).ToList();
			return segments;
		}

		/// <summary>The highlighted boundary lines: the ones asked for until the box confirms them.</summary>
		private List<int> HighlightedLines()
		{
			// A copy, so callers cannot change the pending request.
			if (_pendingHighlight != null) return _pendingHighlight.ToList();
			return BoxHighlight();
		}

		/// <summary>The lines the boundary box itself highlights; its current selection when none.</summary>
		private List<int> BoxHighlight()
		{
			var lines = new List<int>();
			try
			{
				if (_box.GetSelectedItemsCount() > 0 &&
				    _box.GetSelectedItems() is System.Collections.IEnumerable selected)
					foreach (object item in selected) lines.Add(Convert.ToInt32(item));
			}
			catch (COMException) { }
			// With no multi-row highlight, the box's current selection counts as the single
			// highlighted line; -1 means none.
			if (lines.Count == 0)
			{
				int sol = -1;
				try { sol = _box.CurrentSelection; } catch (COMException) { }
				if (sol >= 0) lines.Add(sol);
			}
			return lines.Distinct().OrderBy(x => x).ToList();
		}

		/// <summary>Makes the boundary box highlight exactly `lines`.</summary>
		private void Highlight(IEnumerable<int> lines)
		{
			var want = new HashSet<int>(lines);
			foreach (int off in BoxHighlight().Where(l => !want.Contains(l)))
				try { _box.SetSelectedItem((short)off, false); } catch (COMException) { }
			foreach (int on in want)
				try { _box.SetSelectedItem((short)on, true); } catch (COMException) { }
		}

		/// <summary>
		/// Applies a setting to the highlighted loop edges (or, with none highlighted, to every
		/// edge) and records the change for undo.
		/// </summary>
		private void EdgeSetting(Action<AfsSegmentSetting> change, bool all = false)
		{
			// With nothing highlighted, the change goes to every segment, as with all. One undo
			// step is pushed, then the rows are renamed, which re-selects only if a text changed.
			var targets = all ? Settings.Segments : Highlighted();
			if (targets.Count == 0) targets = Settings.Segments;
			foreach (var s in targets) change(s);
			Changed(commit: true);
			RefreshItems();
		}

		private void RefreshAll()
		{
			if (_released) return;
			// Refreshing the builder's controls writes their values and fires change events; _busy
			// makes those no-ops. The earlier value is restored, so this nests inside other busy
			// sections.
			bool wasBusy = _busy;
			_busy = true;
			try { _builder.Refresh(); }
			finally { _busy = wasBusy; }
		}

		private void Changed(bool commit = true)
		{
			// Any change voids the last measurements. commit pushes the new settings XML as an
			// undo step; Restore passes false so stepping through history pushes nothing.
			_segmentOk = new bool?[0];
			RefreshAll();
			if (commit) _undo.Push(Settings.ToXml());
			SchedulePreview();
		}

		private void SchedulePreview()
		{
			// Drops the running build and any kept failure, greys what is shown, and restarts the
			// one-shot delay: 900 ms while typing, otherwise 300 ms. With the preview off, it
			// stops after clearing the failure.
			CancelPending();
			_failedPreview = null;
			if (!_showPreview || _released || _previewTimer == null) return;
			MarkOutdated();
			_previewTimer.Stop();
			_previewTimer.Interval = _typing ? TypingDelayMs : ChangeDelayMs;
			_previewTimer.Start();
		}

		private void Apply(int id, object value)
		{
			// Every control change lands here. A continuity pick with nothing highlighted also
			// becomes the continuity for new edges before EdgeSetting applies it to every segment.
			// Influence is clamped to 0.1..5, a role must be 0 or 1, and any other id goes to
			// PmpBuilder.
			if (_busy) return;   // FollowHighlight is writing the control, not the user
			if (id == CbContinuity)
			{
				if (value is not int newIndex) return;
				if (Highlighted().Count == 0) NewFromIndex(newIndex);
				EdgeSetting(s => SetIndex(s, newIndex));
			}
			else if (id == NbInfluence) { if (value is double d) EdgeSetting(s => s.Influence = Math.Max(0.1, Math.Min(5, d))); }
			else if (id == CbProfile)
			{
				if (value is int profile && profile is >= 0 and <= 1) ConstraintSetting(r => r.Role = (AfsCurveRole)profile);
			}
			else if (_builder.Apply(id, value)) Changed(commit: true);
		}

		/// <summary>
		/// A constraint list change rebuilds the constraint settings and commits an undo step. A
		/// boundary change runs Analyse, which rebuilds the segment list and schedules a preview
		/// without pushing an undo step.
		/// </summary>
		public void OnSelectionboxListChanged(int Id, int Count) => Guard(() =>
		{
			if (_busy) return;
			if (Id == SelConstraint)
			{
				Settings.Constraints = ConstraintRefs();
				Changed(commit: true);
				return;
			}
			if (Id != SelBoundary) return;
			Analyse();
		});

		public void OnNumberboxChanged(int Id, double Value) => Guard(() =>
		{
			// TypedInput may claim the change as its own echo. Otherwise the change is applied
			// with _typing set, so the preview waits the longer delay.
			if (_typed != null && _typed.Committed(Id, Value)) return;
			_typing = true;
			try { Apply(Id, Value); }
			finally { _typing = false; }
		});

		public void OnCheckboxCheck(int Id, bool Checked) => Guard(() =>
		{
			// Ticking the box builds at once, with no delay, which also retries after a failed
			// build. Unticking clears the preview, its kept build and its failure.
			if (Id == CbShowPreview)
			{
				_showPreview = Checked;
				if (Checked) ShowPreview(); // ticking it retries the build — after a failure too
				else { ClearPreview(); Show("Preview off.", important: false); }
				return;
			}
			Apply(Id, Checked);
		});

		/// <summary>Fires as the user types into a number box.</summary>
		public void OnTextboxChanged(int Id, string Text) => Guard(() =>
		{
			if (_busy || _released) return;
			// Number boxes go through TypedInput with their unit and range, and the value is
			// applied when the helper commits it. Other text boxes apply their text at once.
			if (NumberBox(Id, out var fieldUnit, out double min, out double max))
				_typed?.Offer(Id, Text, fieldUnit, min, max);
			else Apply(Id, Text);
		});

		/// <summary>Fires when a combobox entry is committed (Enter or a pick).</summary>
		public void OnComboboxSelectionChanged(int Id, int Item) => Guard(() => Apply(Id, Item));

		public void OnButtonPress(int Id) => Guard(() =>
		{
			if (Id == BtnApplyAll)
			{
				// If the controls cannot be read, the defaults are the combobox's row 1 and
				// influence 1.
				int index = 1;
				double influence = 1;
				try
				{
					index = _continuity.CurrentSelection;
					influence = _influence.Value;
				}
				catch (COMException) { }
				NewFromIndex(index);   // the NEW edges' continuity comes from the combobox too
				EdgeSetting(s => { SetIndex(s, Math.Max(0, index)); s.Influence = influence; }, all: true);
			}
			else if (Id == BtnAlternate)
			{
				// Unlike the other edge settings, Alternate Face never falls back to every edge:
				// it needs a highlighted line.
				if (Highlighted().Count == 0) { Show("Click the edge's line in the list first.", important: true); return; }
				EdgeSetting(s => s.AlternateFace = !s.AlternateFace);
			}
			else if (Id == BtnZebra)
			{
				ToggleZebra();
			}
			else if (Id == BtnAuto)
			{
				StartAuto();
			}
		});

		// Auto continuity runs in the background; a timer picks up its result.
		internal bool AutoBusy => _auto != null;
		internal AfsEngine.AutoResult LastAuto { get; private set; }
		internal void AutoForTest() => OnButtonPress(BtnAuto);
		private AutoRun _auto;
		private System.Windows.Forms.Timer _autoTimer;
		private SwProgress _autoBar;
		/// <summary>Skips the question before a zebra restart of an edited feature.</summary>
		internal static bool ZebraRestartConfirmed = false;
		/// <summary>
		/// StartXml is the settings at the start; AutoTick drops the result if they differ when the
		/// task ends.
		/// </summary>
		private sealed class AutoRun
		{
			public Task<AfsEngine.AutoResult> Task;
			public AfsBoundary.Loop Loop;
			public AfsOptions Options;
			public List<AfsConstraint> Constraints;
			public readonly Stopwatch Clock = Stopwatch.StartNew();
			public string StartXml;
			public int Ticks;
		}
		private void StartAuto()
		{
			// Only one run at a time. It starts only when the boundary reads as a loop and the
			// constraints read without error, and stops any pending or running preview so the two
			// solves do not overlap.
			if (_auto != null) return; // already running
			var io = AfsFeature.Expand(SelectedBoundary());
			if (io.Count == 0) { Show(Hint, important: true); return; }
			var loop = AfsBoundary.Read(io, i => Settings.Segments[i], null, -1, Settings.Legs, false, Settings.PlaneTangent);
			if (loop.Error != null) { Show(loop.Error, important: true); return; }
			var constraints = AfsConstraints.Read(Settings.Constraints, n => ((PartDoc)_doc).FeatureByName(n) as Feature, SelectedConstraints(), out var cerr,
				Settings.PlaneTangent);
			if (cerr != null) { Show(cerr, important: true); return; }
			_previewTimer?.Stop();
			CancelPending();
			var options = AfsBuilder.OptionsOf(Settings, loop);
			var run = new AutoRun { Loop = loop, Options = options, Constraints = constraints, StartXml = Settings.ToXml() };
			// Loop segments are labelled by their own label; indices beyond them fall back to the
			// span's name.
			var spans = loop.Spans; Func<int, string> label = i => i < loop.Segments.Count ? loop.Segments[i].Label : spans[i].Name;
			var shape = Settings.ShapeFrom;
			run.Task = Task.Run(() => AfsEngine.AutoContinuity(spans, options, constraints, shape, label));
			// Reading Exception marks a faulted task as observed, so its failure is only reported
			// through AutoTick.
			run.Task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
			_auto = run;
			if (_autoTimer == null)
			{
				_autoTimer = new System.Windows.Forms.Timer { Interval = 150 };
				_autoTimer.Tick += (_, __) => Guard(AutoTick);
			}
			_autoBar = new SwProgress(_app, "Advanced Surface: Auto continuity", false);
			_autoTimer.Start();
			ShowResult("Auto continuity …", new[] { "Every edge Tangent first, then Contact where the fill cannot follow its face." }, false);
		}
		private void AutoTick()
		{
			var run = _auto;
			if (run == null) { _autoTimer?.Stop(); return; }
			// While the task runs, the bar steps through 1..9 of 10 on each 150 ms tick, then
			// starts over.
			if (!run.Task.IsCompleted) { _autoBar?.Report("Auto continuity", run.Ticks++ % 9 + 1, 10); return; }
			_auto = null; _autoTimer.Stop(); _autoBar?.Dispose(); _autoBar = null;
			if (_released) return;
			if (run.Task.IsFaulted || run.Task.IsCanceled)
			{
				Log.Warn(Title, "Auto continuity failed", run.Task.Exception?.GetBaseException());
				Show("Auto continuity could not decide: " + (run.Task.Exception?.GetBaseException().Message ?? "cancelled"), important: true);
				return;
			}
			var result = run.Task.Result;
			LastAuto = result;
			// The user changed something during the run: the result is dropped and a preview of
			// the current settings is scheduled instead.
			if (Settings.ToXml() != run.StartXml) { SchedulePreview(); return; } // the settings moved on meanwhile
			var choices = new Dictionary<int, AfsContinuity>();
			// Several loop segments can come from one picked item; the item gets the lowest
			// continuity chosen among them. For example, item 2 with loop segments chosen Tangent
			// and Contact becomes Contact. Free sides, curves without an item and symmetry planes
			// are left as they are.
			for (int s = 0; s < run.Loop.Segments.Count && s < result.Choice.Length; s++)
			{
				var seg = run.Loop.Segments[s];
				if (seg.Free || seg.Item == null) continue;
				int item = seg.Item.Piece.Item;
				if (item < 0 || item >= Settings.Segments.Count || Settings.Segments[item].Mirror) continue;
				if (!choices.TryGetValue(item, out var strictest) || (int)result.Choice[s] < (int)strictest) choices[item] = result.Choice[s];
			}
			int changed = 0;
			foreach (var choice in choices)
				if (Settings.Segments[choice.Key].Continuity != choice.Value) { Settings.Segments[choice.Key].Continuity = choice.Value; changed++; }
			// One note per lowered edge, using its last reason, naming the continuity the edge
			// ended at.
			var edge = result.Lowered.GroupBy(x => x.Index).Select(g => g.Last())
				.Select(x => (x.Index < run.Loop.Segments.Count ? run.Loop.Segments[x.Index].Label : "edge " + (x.Index + 1)) + ": " + Words[Math.Min(2, (int)result.Choice[x.Index])] + " — " + x.Reason).ToList();
			string decision = result.KeptYours ? "nothing came nearer than the edges as they were set (kept)" : edge.Count == 0 ? "every edge Tangent, Curvature kept where set" : string.Join("; ", edge);
			// The loop is read again with the new settings. When the auto run also finished a
			// build, it is stored as the kept preview, whose handoff XML then matches, so the
			// preview scheduled next resumes it instead of solving again.
			var current = AfsBoundary.Read(AfsFeature.Expand(SelectedBoundary()), i => Settings.Segments[i], null, -1, Settings.Legs, false, Settings.PlaneTangent);
			if (current.Error == null && result.Build != null && result.Build.Error == null)
			{
				result.Build.Notes.Insert(0, $"Auto continuity: {decision} ({result.Seconds:0.0} s)");
				_kept = new Pending { Loop = current, Options = AfsBuilder.OptionsOf(Settings, current), Constraints = run.Constraints, HandoffXml = AfsFeature.HandoffXml(Settings, current, run.Constraints), Settings = Settings.Clone(), Solved = result.Build, Task = Task.CompletedTask };
			}
			// The whole decision is one undo step.
			Changed(commit: true); RefreshItems();
			if (!_showPreview) ShowResult($"Auto continuity · {changed} edge(s) changed · {result.Seconds:0.0} s", new[] { decision }, false);
		}

		/// <summary>Toggles SOLIDWORKS' own zebra stripes. Switching them off is done in place;
		/// switching them on closes the page and opens it again on the carried state.</summary>
		private void ToggleZebra()
		{
			// Feature name for a whole feature, persistent reference otherwise, as Resolve reads
			// them back at the reopen.
			object reference(object o) => o is Feature ft ? (object)ft.Name : _doc.Extension.GetPersistReference3(o);
			// Switching off needs no restart: the stripes go, the zebra body is hidden, and the
			// temporary preview body is shown again in its normal colour and look.
			if (ZebraPreview.On(_doc))
			{
				ZebraPreview.Switch(_doc, false);
				_zebra?.HideShown();
				if (_preview is { } pv) try { pv.Display3(_doc, PreviewColor, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone); pv.MaterialPropertyValues2 = new double[] { 0.94, 0.55, 0.12, 0.6, 0.7, 0.4, 0.3, 0.0, 0.1 }; } catch (COMException) { }
				_doc.GraphicsRedraw2();
				return;
			}
			// For an edit, the reopened page starts from the feature's saved XML, so changes made
			// on the page are lost; the user is asked first unless a test skips the question.
			if (_feature != null && !ZebraRestartConfirmed &&
			    _app.SendMsgToUser2("Zebra stripes are switched on by closing this page and opening it again.\n\nChanges made on the page since Edit Feature are not kept. Go on?",
				    (int)swMessageBoxIcon_e.swMbQuestion, (int)swMessageBoxBtn_e.swMbYesNo) != (int)swMessageBoxResult_e.swMbHitYes) return;
			Settings.Constraints = ConstraintRefs();
			_restart = new Restart {
				Feature = _feature, Doc = _doc.GetTitle(), Boundary = SelectedBoundary().Select(reference).ToList(),
				Constraints = SelectedConstraints().Select(reference).ToList(), Xml = _feature != null ? _editXml : Settings.ToXml(),
				Kept = _kept, // a finished preview survives the zebra close
			};
			// Closing without OK leads to AfterCloseCore, which sees _restart and reopens the page
			// on a timer.
			Page.Close(false);
		}

		// ----- Undo / redo ----------------------------------------------------------------------

		public void OnUndo() => Guard(() => Restore(_undo.Undo()));

		public void OnRedo() => Guard(() => Restore(_undo.Redo()));

		/// <summary>
		/// Null means the undo or redo stack had nothing left. Constraints come from the box
		/// instead of the XML, because undo does not change the picks. The builder reloads its
		/// controls, and the change is not pushed again.
		/// </summary>
		private void Restore(string xml)
		{
			if (xml == null) return;
			Settings = AfsSettings.FromXml(xml);
			var reading = AfsFeature.Expand(SelectedBoundary());
			if (reading.Count == Settings.Segments.Count)
				for (int i = 0; i < reading.Count; i++) _byKey[Key(_doc, reading[i])] = Settings.Segments[i];
			Settings.Constraints = ConstraintRefs();
			_builder.Invalidate();
			Changed(commit: false);
			RefreshItems();
		}

		// ----- Driving the page from outside (automated tests) --------------------------------

		/// <summary>How many loop edges are currently picked in the model.</summary>
		internal int ItemCount => ((SelectionMgr)_doc.SelectionManager).GetSelectedObjectCount2(MarkBoundary);

		/// <summary>The label SOLIDWORKS shows for a picked loop edge.</summary>
		internal string ItemTextAt(int i) => _box.get_ItemText((short)i);

		/// <summary>The highlighted loop line (-1 for none).</summary>
		internal int HighlightedLine
		{
			// Setting a line drops any pending highlight first, so the new one takes effect
			// directly; -1 clears the highlight.
			get => HighlightedLines().DefaultIfEmpty(-1).First();
			set { _pendingHighlight = null; Highlight(value >= 0 ? new[] { value } : Array.Empty<int>()); }
		}

		internal List<int> HighlightedLinesForTest
		{
			get => HighlightedLines();
			set { _pendingHighlight = null; Highlight(value); }
		}

		/// <summary>The combobox state showing the highlighted edge.</summary>
		internal int ShownContinuity => _continuity.CurrentSelection;

		/// <summary>The influence box's value.</summary>
		internal double ShownInfluence => _influence.Value;

		/// <summary>Changes settings as the UI would, then refreshes the list and the preview.</summary>
		internal void Change(Action<AfsSettings> change)
		{
			// Test path that mirrors a user edit: one undo step, then a preview and renamed rows.
			change(Settings);
			Changed(commit: true);
			RefreshItems();
		}

		/// <summary>Replaces the boundary selection with the given objects, as picking in the model would.</summary>
		internal void PickForTest(List<object> objects)
		{
			// Clearing the model's selection also removes any constraint picks.
			_doc.ClearSelection2(true);
			SelectBoundary(objects);
		}

		/// <summary>Picks constraint curves while keeping the boundary selected.</summary>
		internal void PickConstraintsForTest(List<object> objects)
		{
			// The boundary is cleared and re-selected under _busy so no analysis runs; the
			// constraint picks are made after _busy is cleared.
			var boundary = SelectedBoundary();
			_busy = true;
			try { _doc.ClearSelection2(true); SelectBoundary(boundary); }
			finally { _busy = false; }
			Select(objects, MarkConstraint);
		}

		internal int ConstraintCount => ((SelectionMgr)_doc.SelectionManager).GetSelectedObjectCount2(MarkConstraint);

		internal string ConstraintTextAt(int i) => _constraintBox.get_ItemText((short)i);

		/// <summary>Highlights the given constraint items and sets their role (0 Through, 1 Crease),
		/// as clicking the rows and choosing a role does.</summary>
		internal void ConstraintRoleForTest(IEnumerable<int> lines, int role)
		{
			HighlightConstraints(lines);
			Apply(CbProfile, role);
		}

		/// <summary>The constraint items currently highlighted.</summary>
		internal List<int> ConstraintHighlightForTest => ConstraintHighlight();

		/// <summary>Switches the preview on or off, as the checkbox would.</summary>
		internal void ShowPreviewForTest(bool on) => OnCheckboxCheck(CbShowPreview, on);

		internal bool ShowsPreview => _showPreview;

		/// <summary>Presses a page button ("all" = Apply to all edges, else Alternate Face).</summary>
		internal void PressForTest(string button) => OnButtonPress(button == "all" ? BtnApplyAll : BtnAlternate);

		/// <summary>Picks a combobox entry, as the user would.</summary>
		internal void ContinuityForTest(int index) => OnComboboxSelectionChanged(CbContinuity, index);

		/// <summary>Sets the influence as the number box would.</summary>
		internal void InfluenceForTest(double value) => OnNumberboxChanged(NbInfluence, value);

		/// <summary>Types a value into the influence box's edit field.</summary>
		internal void InfluenceTextForTest(string text) => OnTextboxChanged(NbInfluence, text);

		/// <summary>
		/// Wraps every callback so that no exception escapes into SOLIDWORKS: a cancellation (Esc)
		/// gives a quiet message, anything else is logged and shown as important.
		/// </summary>
		private void Guard(Action a)
		{
			try { a(); }
			catch (OperationCanceledException)
			{
				Show("Cancelled (Esc).", important: false);
			}
			catch (Exception e) { Log.Error(Title, "page", e); Show("Unexpected error (see the log): " + e.Message, important: true); }
		}

		// ----- Preview button ------------------------------------------------------------------

		public bool OnPreview() { Guard(ShowPreview); return true; }

		public void OnListboxSelectionChanged(int Id, int Item) { }
		public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
		public void AfterActivation() { }

		public bool OnHelp()
		{
			// A failure to open the help is only logged; returning true tells SOLIDWORKS the page
			// handled Help.
			try { SupportLinks.OpenDocs("advanced-surface"); }
			catch (Exception e) { Log.Warn("Help", "opening the documentation failed", e); }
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
		/// PmpBuilder finishes an edit in progress when its control loses focus.
		/// </summary>
		public void OnLostFocus(int Id) => Guard(() => _builder.EndEdit(Id));
		public int OnWindowFromHandleControlCreated(int Id, bool Status) => 0;
		public void OnListboxRMBUp(int Id, int PosX, int PosY) { }

		// ----- The preview: builds after every change, off the UI thread -----------------------

		internal int PreviewDelayForTest => _previewTimer?.Interval ?? 0;
		/// <summary>
		/// _pending is the build in flight; CancelPending or FinishPending empty it, and only the
		/// build it holds reaches the screen.
		/// </summary>
		private Pending _pending;
		private Pending _kept;             // the last preview's build: OK builds from it instead
		                                   // of solving the unchanged model again
		private Timer _pendingTimer;
		private SwProgress _pendingBar;
		internal bool PreviewBusy => _pending != null || _previewTimer?.Enabled == true;

		/// <summary>
		/// The inputs of one preview build, captured on the UI thread so the task never reads the
		/// page's later state. OnlyN, Boost and Way come from the edited feature's recalled values.
		/// LastKey is the feature-cache key when the settings equal the saved ones, HandoffXml
		/// identifies identical inputs, and Solved is the background solve's result.
		/// </summary>
		private sealed class Pending
		{
			public Task Task;
			public AfsBoundary.Loop Loop;
			public AfsOptions Options;
			public List<AfsConstraint> Constraints;
			public AfsBuild Solved;
			public AfsSettings Settings;
			public int OnlyN;
			public string Way;
			public string LastKey;
			public string HandoffXml;
			public int Ticks;
			public Task<PreviewMesh> FirstLook;
			public bool FirstLookShown;
			public readonly AfsProgress Progress = new AfsProgress();
			public volatile string Phase = "solving";
			public double Boost = 1;
			public readonly Stopwatch Clock = Stopwatch.StartNew();
			public readonly List<string> Marks = new List<string>();
			public int ShownSecond = -1;
			public readonly AfsProgress FirstLookProgress = new AfsProgress();
		}

		/// <summary>Discards the in-flight preview build: its result and messages are dropped.</summary>
		private void CancelPending()
		{
			// The task cannot be stopped from here: its progress objects are flagged as cancelled,
			// and because _pending no longer points at it, its result is never shown.
			if (_pending is not { } p) return;
			_pending = null;
			p.Progress.Cancelled = true;
			p.FirstLookProgress.Cancelled = true;
			_pendingTimer?.Stop();
			_pendingBar?.Dispose(); _pendingBar = null;
		}

		/// <summary>
		/// Hides what is shown but, unlike ClearPreview, keeps _built and _failedPreview and does
		/// not touch the timers.
		/// </summary>
		private void HideShown()
		{
			ClearFirstLook();
			_zebra?.HideShown();
			if (_missedLines.Bodies > 0) _missedLines.Clear(_doc, _preview == null);
			if (_preview == null) return;
			try { _preview.Hide(_doc); } catch (COMException) { }   // already gone (model close)
			_preview = null;
			_doc.GraphicsRedraw2();
		}

		/// <summary>
		/// With stripes on, the body goes to the zebra helper as a real body, under _busy so events
		/// fired meanwhile are ignored. Otherwise it is shown as a coloured temporary body. The
		/// previous body is hidden only after the new one is displayed, and the first-look mesh is
		/// dropped without its own redraw.
		/// </summary>
		private void ShowBody(Body2 body)
		{
			var replaced = _preview;
			bool zebra = false;
			if (ZebraPreview.Enabled && ZebraPreview.On(_doc))
			{
				bool wasBusy = _busy;
				_busy = true;
				try { zebra = (_zebra ??= new ZebraPreview(_doc)).Show(body); }
				finally { _busy = wasBusy; }
			}
			else _zebra?.HideShown();
			if (!zebra)
			{
				body.Display3(_doc, PreviewColor, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
				body.MaterialPropertyValues2 = new double[] { 0.94, 0.55, 0.12, 0.6, 0.7, 0.4, 0.3, 0.0, 0.1 };
			}
			_preview = body;
			if (replaced != null) { try { replaced.Hide(_doc); } catch (COMException) { } }
			ClearFirstLook(redraw: false); // never shown over the finished surface; this redraw shows both
			_doc.GraphicsRedraw2();
		}

		/// <summary>Whether the shown preview is older than the last change (greyed).</summary>
		internal bool ShownIsOutdated { get; private set; }

		/// <summary>Greys the shown preview while a new build runs.</summary>
		private void MarkOutdated()
		{
			// Greys once per build: ShownIsOutdated stays set until a new body, first look or
			// clear resets it.
			if (ShownIsOutdated) return;
			if (_preview != null)
				try { _preview.MaterialPropertyValues2 = OutdatedLook; ShownIsOutdated = true; _doc.GraphicsRedraw2(); }
				catch (COMException) { }
			if (_firstLookMesh != null && _firstLook != null) { _firstLook.Show(_firstLookMesh, OutdatedColor); ShownIsOutdated = true; }
		}

		/// <summary>Shows the patches as a mesh while the solve is still running.</summary>
		private void ShowFirstLook(Pending p)
		{
			// The mesh replaces any shown body, which is hidden and forgotten. An empty or missing
			// mesh still counts as shown, so it is not retried.
			p.FirstLookShown = true;
			var mesh = p.FirstLook.Result;
			if (mesh == null || mesh.TriangleCount == 0 || OverlayMesh.Unusable) return;
			_firstLook ??= new OverlayMesh(_doc);
			if (_preview != null) { try { _preview.Hide(_doc); } catch (COMException) { } _preview = null; }
			_firstLookMesh = mesh;                  // kept for greying it later
			_firstLook.Show(mesh, FirstLookColor);
			ShownIsOutdated = false;
			p.Marks.Add($"first look {p.Clock.Elapsed.TotalMilliseconds:0}");
		}
		/// <summary>
		/// A redraw clears the overlay but keeps it for reuse; without one the overlay is disposed
		/// because ShowBody's redraw follows.
		/// </summary>
		private void ClearFirstLook(bool redraw = true)
		{
			_firstLookMesh = null;
			ShownIsOutdated = false;
			if (_firstLook == null) return;
			if (redraw) _firstLook.Clear(); else { _firstLook.Dispose(); _firstLook = null; }
		}

		/// <summary>Whether the last preview passed every target; null when none has been made.</summary>
		internal bool? PreviewPassed { get; private set; }
		/// <summary>What the last close did, for the automated tests.</summary>
		internal static string LastResult { get; private set; }
		internal static void LastResult_Reset() => LastResult = null;
		/// <summary>What was shown about missed edges after OK.</summary>
		internal static string LastMissMessage;
		internal bool LastPreviewResumed { get; private set; }
		/// <summary>How long the last preview took, and its steps.</summary>
		internal static string LastPreview;

		/// <summary>
		/// Reads the loop and starts the solve in the background; a timer shows the result.
		/// Only the latest request survives.
		/// </summary>
		internal void ShowPreview()
		{
			// Each call stops the delay and drops the previous build, then reads the boundary and
			// the constraints; any error hides the preview and shows why. A single edge open on
			// both sides shows a hint rather than a build.
			_previewTimer?.Stop();
			CancelPending();
			_failedPreview = null;
			PreviewPassed = null;
			var timing = Stopwatch.StartNew();
			var io = AfsFeature.Expand(SelectedBoundary());
			if (io.Count == 0) { HideShown(); Show(Hint, important: true); return; }

			var loop = AfsBoundary.Read(io, i => Settings.Segments[i], null, -1, Settings.Legs, false, Settings.PlaneTangent);
			if (loop.Error != null) { HideShown(); Show(loop.Error, important: true); return; }
			if (OneOpenEdge(loop, io.Count)) { HideShown(); Show(OneOpenEdgeHint, important: false); return; }

			var options = AfsBuilder.OptionsOf(Settings, loop);
			var constraints = AfsConstraints.Read(Settings.Constraints, n => ((PartDoc)_doc).FeatureByName(n) as Feature, SelectedConstraints(), out var cerr,
				Settings.PlaneTangent);
			if (cerr != null) { HideShown(); Show(cerr, important: true); return; }

			// An edited fill with its saved settings unchanged may show the body its feature cached.
			int pf = 0; double pb = 1; string pw = null;
			// Recall fills the preview's OnlyN, Boost and Way from what the edited feature
			// remembered; a new fill keeps 0, 1 and null.
			if (_feature != null) AfsFeature.Recall(_editRemembered, out pf, out pb, out pw);
			// Both sides go through FromXml then ToXml, so a formatting difference in the saved
			// XML does not count as a change.
			bool sameAsSaved = _editXml != null && _feature != null && AfsSettings.FromXml(_editXml).ToXml() == Settings.ToXml();
			string recordKey = sameAsSaved ? AfsFeature.CacheKey(_doc, _feature, _editXml, loop, constraints) : null;
			// When the cache holds exactly one body for this key, it is shown at once with its
			// recorded report, and no solve starts.
			if (sameAsSaved && FeatureCache.Get<string>((Modeler)_app.GetModeler(), recordKey, out var recordedReport) is { Count: 1 } recorded)
			{
				ShowBody(recorded[0]);
				// The recorded report counts as passed when it contains no ✗; its missed segments
				// are drawn red.
				PreviewPassed = !recordedReport.Contains("✗");
				RefreshItems();
				var verdict = AfsFeature.VerdictByReport(recordedReport);
				var missed = verdict?.MissedSegments ?? new List<int>();
				DrawMissed(missed.Where(k => k < loop.Segments.Count).Select(k => loop.Segments[k].Span));
				ShowResult(
					$"Preview {(PreviewPassed == true ? "✓" : "✗")} (the last build)",
					PageMessage.Lines(recordedReport), important: PreviewPassed == false);
				return;
			}

			// A kept build with the same handoff text is reused: same inputs, same body.
			PreviewHandoff.Drop(ref _built);
			var handoffXml = AfsFeature.HandoffXml(Settings, loop, constraints);
			var kept = _kept;
			LastPreviewResumed = false;
			// Same handoff XML means the same inputs. The kept build is waited on for at most 500
			// ms; if it is still running, it is not reused and this build solves from scratch.
			if (kept != null && kept.HandoffXml == handoffXml)
			{
				try { kept.Task.Wait(500); } catch (AggregateException) { }
				if (kept.Task.IsCompleted) { loop = kept.Loop; options = kept.Options; constraints = kept.Constraints; LastPreviewResumed = true; }
			}
			var p = new Pending { Loop = loop, Options = options, Constraints = constraints, LastKey = recordKey, HandoffXml = handoffXml,
				// the settings as they are now, never a later edit's version
				Settings = Settings.Clone(),
				OnlyN = pf, Boost = pb, Way = pw };
			if (LastPreviewResumed) p.Solved = kept.Solved;            // the finished solve is reused as-is
			// This build becomes the kept one, so the next preview or the auto result can resume
			// from it.
			_kept = p;
			p.Marks.Add($"read {timing.Elapsed.TotalMilliseconds:0}{(LastPreviewResumed ? " (the same input as the preview before: its solves kept)" : "")}");
			p.Progress.Report = m => p.Phase = m;
			p.Task = Task.Run(() =>
			{
				// The task registers its thread on the progress object and sets the static
				// AfsSolver.Progress before solving; the solve runs only when no finished one was
				// resumed.
				p.Progress.Owner = Environment.CurrentManagedThreadId;
				AfsSolver.Progress = p.Progress;
				if (DelayPreviewForTest > 0) System.Threading.Thread.Sleep(DelayPreviewForTest);
				if (p.Solved == null)
					p.Solved = AfsBuilder.Build(null, loop, p.Settings, constraints, null, p.OnlyN, p.Boost, p.Way).Build;
			});
			p.Task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
			MarkOutdated();
			_pending = p;
			if (_pendingTimer == null)
			{
				_pendingTimer = new Timer { Interval = 100 };
				_pendingTimer.Tick += (_, __) => Guard(PendingTick);
			}
			_pendingBar = new SwProgress(_app, "Advanced Surface preview", false);
			_pendingTimer.Start();
		}

		/// <summary>
		/// Runs every 100 ms on the UI thread: a finished task is handed to FinishPending;
		/// otherwise the bar advances, the patch mesh may appear once the task for it has completed
		/// and 700 ms have passed, and the message is rewritten at most once per whole second from
		/// the first second on.
		/// </summary>
		private void PendingTick()
		{
			var p = _pending;
			if (p == null) { _pendingTimer?.Stop(); return; }
			if (p.Task.IsCompleted) { FinishPending(display: true); return; }
			_pendingBar?.Report(p.Phase, p.Ticks++ % 9 + 1, 10);

			bool firstLook = p.FirstLook != null && !p.FirstLookShown &&
				p.FirstLook.Status == TaskStatus.RanToCompletion && p.Clock.Elapsed.TotalMilliseconds >= FirstLookAfterMs;
			if (firstLook) ShowFirstLook(p);

			int second = (int)p.Clock.Elapsed.TotalSeconds;
			// Parsed as (second >= 1 && second changed) || firstLook, so showing the mesh also
			// refreshes the message.
			if (second >= 1 && second != p.ShownSecond || firstLook)
			{
				p.ShownSecond = second;
				string shown = _preview == null ? null : "Shown in grey meanwhile: the preview before your last change";
				ShowResult("Preview: " + p.Phase + " … " + second + " s", new[]
				{
					shown, "A change starts it again; untick Show preview to stop it."
				}, important: false);
			}
		}

		/// <summary>
		/// The pending build is taken off first so a second tick cannot finish it twice. The time
		/// and marks are written to LastPreview even when finishing throws, and builds over 1.5 s
		/// are logged.
		/// </summary>
		private void FinishPending(bool display)
		{
			var p = _pending;
			if (p == null) return;
			_pending = null;
			_pendingTimer?.Stop();
			_pendingBar?.Dispose(); _pendingBar = null;
			try { FinishCore(p, display, what => p.Marks.Add(what)); }
			finally
			{
				LastPreview = $"{p.Clock.Elapsed.TotalMilliseconds:0} ms — " + string.Join(", ", p.Marks);
				if (p.Clock.Elapsed.TotalSeconds > 1.5) Log.Info(Title, "the preview took " + LastPreview);
			}
		}

		/// <summary>
		/// Turns the background solve into a body on the UI thread, then measures it. The handoff
		/// to OK, the feature cache and the verdict are stored even with display false, which is
		/// how OK keeps a build that was still solving.
		/// </summary>
		private void FinishCore(Pending p, bool display, Action<string> Mark)
		{
			var loop = p.Loop;
			var options = p.Options;
			var constraints = p.Constraints;
			var lastKey = p.LastKey;
			if (p.Task.IsFaulted || p.Task.IsCanceled)
			{
				var ex = p.Task.Exception?.GetBaseException();
				if (display) HideShown();
				if (ex is OperationCanceledException || ex == null) return;			// cancelled: the next change decides what shows
				Log.Warn(Title, "the preview's solve failed", ex);
				if (display) Show("The preview could not be solved: " + ex.Message, important: true);
				return;
			}
			Mark($"solved in the background {p.Clock.Elapsed.TotalMilliseconds:0}");
			double solveSeconds = p.Clock.Elapsed.TotalSeconds;
			AfsBuilder.Output output;
			try
			{
				// The sheets are made through the modeler from the solve already done, with its
				// own progress; Esc there ends the preview but keeps nothing.
				output = AfsBuilder.WithProgress(_app, "Advanced Surface preview",
					() => AfsBuilder.Build((Modeler)_app.GetModeler(), loop, p.Settings, constraints, p.Solved));
			}
			catch (OperationCanceledException)
			{
				if (display) { HideShown(); Show("Preview cancelled (Esc). It starts again with the next change; OK builds the surface.", important: false); }
				return;
			}
			Mark($"sheets + measure {(output.SheetSeconds + output.MeasureSeconds) * 1000:0}");
			if (FailBuildForTest != null) { output.Body = null; output.Error = FailBuildForTest; }
			if (output.Body == null)
			{
				_failedPreview = output.Error ?? "No surface was made.";
				if (display) { HideShown(); Show(_failedPreview, important: true); }
				return;
			}

			var report = AfsBuilder.Report(output, 0);
			// Offered to OK's build.
			_built = PreviewHandoff.Keep(Title, _doc, p.HandoffXml, null, null, new List<Body2> { output.Body }, report);
			if (lastKey != null) FeatureCache.Put(lastKey, new List<Body2> { output.Body }, report);
			AfsFeature.KeepVerdict(report, AfsBuilder.VerdictOf(output, loop, options));
			if (!display) { return; }

			ShowBody(output.Body);
			Mark("display");
			// Per segment: whether it met its targets, for the list's ✓ / missed.
			_segmentOk = new bool?[Settings.Segments.Count];
			var missed = new List<string>();
			var runs = new List<IList<Vec3>>();
			double worstGap = 0, worstAngle = 0, worstCurvature = 0;
			for (int k = 0; k < output.Measures.Count && k < loop.Segments.Count; k++)
			{
				var m = output.Measures[k];
				var span = loop.Segments[k].Span;
				if (loop.Segments[k].Free) continue; // no target at a free side
				int item = loop.Segments[k].Item.Piece.Item;
				bool passes = AfsBuilder.Passes(m, span, options);
				if (item >= 0 && item < _segmentOk.Length) _segmentOk[item] = passes;
				worstGap = Math.Max(worstGap, m.GapMaxM);
				// The angle counts only where the edge asks for more than contact, and curvature
				// only where it asks for G2.
				if (span.Applied != AfsContinuity.G0) worstAngle = Math.Max(worstAngle, m.AngleMaxDeg);
				if (span.Applied == AfsContinuity.G2) worstCurvature = Math.Max(worstCurvature, m.CurvatureMaxPct);
				if (!passes)
					missed.Add($"{loop.Segments[k].Label}: gap {m.GapMaxM * 1e6:0.###} µm, {m.AngleMaxDeg:0.###}°" +
					           (span.Applied == AfsContinuity.G2 ? $", {m.CurvatureMaxPct:0.#} %" : ""));
				if (!passes && span.Samples.Count >= 2)
					runs.Add(span.Samples.Select(x => x.Point).ToList());
			}
			RefreshItems();
			Mark("the list renewed");
			// The edges that missed, drawn in red on the model.
			DrawMissedRuns(runs);
			PreviewPassed = output.Passed;
			foreach (var cm in output.ConstraintMeasures.Where(cm => cm.GapMaxM > options.GapTargetM))
				missed.Add($"{cm.Name}: gap {cm.GapMaxM * 1e6:0.###} µm");

			var notes = output.Notes.ToList();
			// The trim text ends with the tolerance SOLIDWORKS accepted; at 50 or 100 µm that
			// value is cut from after the last ", " into the note.
			if (output.Trim.EndsWith(", 10 µm"))
				notes.Add("Trimmed at 10 µm (SOLIDWORKS refused 1 µm): the patch's edge may stray up to 10 µm from the boundary.");
			else if (output.Trim.EndsWith(", 50 µm") || output.Trim.EndsWith(", 100 µm"))
				notes.Add("Trimmed at " + output.Trim.Substring(output.Trim.LastIndexOf(", ") + 2) + " (SOLIDWORKS refused a finer trim): the fill's edge may stray that far from the boundary.");
			// Corner notes exist only for a one-face build; a build in pieces gets none.
			var corners = (output.TookPieces ? null : output.Build?.One?.Corners) ?? new List<AfsCorner>();
			var blended = corners.Where(c => c.G2Blended).ToList();
			var jumps = corners.Where(c => c.CurvatureJump).ToList();
			var lines = new List<string>();
			// The far-off warning appears only for a failed build whose worst gap exceeds 10 µm.
			if (!output.Passed && worstGap > FarOffM)
				lines.Add($"⚠ Up to {worstGap * 1e3:0.0##} mm off its edges: a fill this far off may not knit with its neighbours");
			if (!output.Passed && missed.Count > 0)
			{
				if (runs.Count > 0) lines.Add(runs.Count == 1 ? "Red on the model: the edge that misses" : $"Red on the model: the {runs.Count} edges that miss");
				lines.AddRange(missed);
				lines.Add($"Targets: gap {options.GapTargetM * 1e6:0.###} µm, angle {options.AngleTargetDeg:0.###}°" +
					(worstCurvature > 0 ? $", curvature {options.CurvatureTargetPct:0.#} %" : ""));
			}
			else if (output.Passed)
			{
				int away = blended.Count + jumps.Count;
				lines.Add(away == 0 ? "Every edge ✓" : $"Every edge ✓ away from {away} corner(s) / join(s)");
				if (blended.Count > 0) lines.Add("There the faces' curvatures disagree: no surface is G2, it is G1 next to them");
				if (jumps.Count > 0) lines.Add($"At {jumps.Count} join(s) a straight edge meets a round one where the surface leaves across the faces: " +
					$"no smooth surface meets them exactly (up to {jumps.Max(c => c.ZoneAngleDeg):0.##}°, {jumps.Max(c => c.ZoneGapM) * 1e6:0.#} µm there)");
			}
			lines.Add($"Largest gap {worstGap * 1e6:0.###} µm, angle {worstAngle:0.###}°" +
				(worstCurvature > 0 ? $", curvature {worstCurvature:0.#} %" : ""));
			if (output.ConstraintMeasures.Count > 0)
				lines.Add($"Constraints: largest gap {output.ConstraintMeasures.Max(cm => cm.GapMaxM) * 1e6:0.###} µm");
			// The corner notes in their plain form.
			var rename = new Dictionary<string, string>();
			// Notes that match a corner's long description are shown in that corner's brief form;
			// other notes pass unchanged.
			foreach (var c in corners) rename[c.Describe()] = c.Brief();
			lines.AddRange(notes.Select(x => "· " + (rename.TryGetValue(x, out var plain) ? plain : x)));
			lines.Add($"{(output.TookPieces ? $"{output.Faces} faces ({output.Build.Pieces.Layout})" : "One face")} — {output.Build?.RouteWhy}");
			lines.Add($"{output.Grid} control points · solved in {solveSeconds:0.0} s, surface {output.SheetSeconds + output.MeasureSeconds:0.0} s");
			ShowResult(PageMessage.Headline("Preview", output.Passed, p.Clock.Elapsed.TotalSeconds,
					output.Passed || missed.Count == 0 ? null : $"{missed.Count} missed"),
				lines, important: !output.Passed);
			Mark("the message");
		}

		/// <summary>
		/// Red runs for the given spans; spans with fewer than two samples cannot make a line and
		/// are skipped.
		/// </summary>
		private void DrawMissed(IEnumerable<AfsSpan> spans) =>
			DrawMissedRuns(spans.Where(sp => sp.Samples.Count >= 2)
				.Select(sp => (IList<Vec3>)sp.Samples.Select(x => x.Point).ToList()).ToList());

		private void DrawMissedRuns(List<IList<Vec3>> runs)
		{
			// Old red lines always go first, so an empty list simply clears them.
			if (_missedLines.Bodies > 0) _missedLines.Clear(_doc, false);
			if (runs.Count == 0) return;
			try { _missedLines.Draw(_app, _doc, runs.Select(r => (r, false)), 0xFF); } // red
			catch (Exception e) { Log.Warn(Title, "the missed edges could not be drawn", e); }
		}
		/// <summary>How many edges are drawn red for the missed ones.</summary>
		internal int MissedLines => _missedLines.Bodies;
		/// <summary>Whether a failed build is kept, so that OK refuses.</summary>
		internal bool FailedPreviewKept => _failedPreview != null;

		private void ClearPreview() => ClearPreview(false);

		/// <summary>Takes the preview away; with keepBuild the last build and its failure stay for OK.</summary>
		private void ClearPreview(bool keepBuild)
		{
			_previewTimer?.Stop();
			CancelPending();
			if (!keepBuild)
			{
				PreviewHandoff.Drop(ref _built);
				_failedPreview = null;
			}
			ClearFirstLook();
			_zebra?.HideShown();
			if (_missedLines.Bodies > 0) _missedLines.Clear(_doc, _preview == null);
			if (_preview == null) return;
			try { _preview.Hide(_doc); } catch (COMException) { } // already gone (model close)
			_preview = null;
			_doc.GraphicsRedraw2();
		}

		/// <summary>Whether there is a preview on screen.</summary>
		internal bool HasPreview => _preview != null;

		// ----- Close ---------------------------------------------------------------------------

		public void OnClose(int Reason)
		{
			// Runs before the selection is cleared, so on OK the boundary is stored as names or
			// references, constraint entities as references, and the constraint roles from the
			// box.
			_closeReason = Reason;
			_ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
			if (_ok)
			{
				// Selections are read NOW: the close clears the model's selection before AfterClose.
				_selectionAtOk = SelectedBoundary().Select(o => o is Feature f ? (object)f.Name
					: ((ModelDocExtension)_doc.Extension).GetPersistReference3(o)).ToList();
				_constraintsAtOk = SelectedConstraints().Where(AfsConstraints.IsEntity)
					.Select(o => ((ModelDocExtension)_doc.Extension).GetPersistReference3(o))
					.ToList();
				Settings.Constraints = ConstraintRefs(); // the constraint curves' roles
			}
		}

		private bool _released; // set once AfterClose has let the page go

		/// <summary>
		/// AfterClose may come more than once; _released makes later calls no-ops. The finally
		/// always clears the red lines, drops the kept builds, ends the edge cache and releases the
		/// page, even when the build throws.
		/// </summary>
		public void AfterClose()
		{
			if (_released) return;
			try
			{
				AfterCloseCore();
				// Stripes this page switched on go off with it.
				if (_zebraOwn && _restart == null)
					try { if (ZebraPreview.Switch(_doc, false)) _doc.GraphicsRedraw2(); }
					catch (Exception e) { Log.Warn(Title, "the zebra stripes could not be switched off", e); }
			}
			finally
			{
				try { if (_missedLines.Bodies > 0) _missedLines.Clear(_doc, true); } // never outlive the page they were drawn for
				catch (Exception e) { Log.Warn(Title, "the missed edges could not be cleared", e); }
				_kept = null;
				PreviewHandoff.Drop(ref _built);
				WrapBuilder.EndEdgeCache();      // the analysis cache dies with the page
				_released = true;
				PmpBuilder.DisposeHelpers(this);
				PmpBuilder.ReleasePage(this);
			}
		}

		/// <summary>The picks still there to find, in order: feature names or persistent references.</summary>
		private List<object> Resolve(List<object> refs) => (refs ?? new List<object>())
			.Select(r => r is string name ? (object)((PartDoc)_doc).FeatureByName(name) : _doc.Extension.GetObjectByPersistReference3(r, out _))
			.Where(x => x != null).ToList();

		/// <summary>
		/// Stops polling and drops the highlight first. On OK with a build still solving, it blocks
		/// with a progress bar until the task ends, then keeps its result for OK. It then clears
		/// the preview, keeping the build on OK, disposes the timers and removes the zebra bodies
		/// before deciding between restart, cancel and build.
		/// </summary>
		private void AfterCloseCore()
		{
			Current = null;
			_follow?.Stop(); _follow?.Dispose();
			try { _highlight?.Dispose(); }
			catch (Exception e) { Log.Warn(Title, "the edge highlight was not taken away", e); }
			finally { _highlight = null; }
			if (_ok && _pending != null)
			{
				// OK with a preview still solving: let it finish and keep the result for the build.
				var wait = _pending;
				using (var bar = new SwProgress(_app, Title, false))
				{
					int ticks = 0;
					try { while (!wait.Task.Wait(100)) bar.Report(wait.Phase, ticks++ % 9 + 1, 10); }
					catch (AggregateException) { }
				}
				try { FinishPending(display: false); }
				catch (Exception e) { Log.Warn(Title, "the preview being solved at OK was not kept (OK builds it)", e); }
			}
			ClearPreview(_ok);
			_previewTimer?.Dispose();
			_pendingTimer?.Dispose();
			_autoTimer?.Stop(); _autoTimer?.Dispose(); _autoBar?.Dispose(); _autoBar = null; _auto = null;
			try { _zebra?.Remove(); }
			catch (Exception e) { Log.Warn(Title, "the zebra preview's bodies were not removed", e); }
			// The restart opens the page only after the close has finished, through a 50 ms
			// one-shot timer. If Open throws, the static carry is cleared so it cannot leak into a
			// later open.
			if (!_ok && _restart != null)
			{
				// Zebra restart: a timer lets the close finish first, then the page opens again
				// on the carried state.
				var restart = _restart; var app = _app;
				LastResult = "closed to switch the zebra stripes on";
				if (_feature != null) FeatureReplace.RollToEnd(_doc);
				var timer = new Timer { Interval = 50 };
				timer.Tick += (_, __) =>
				{
					timer.Stop(); timer.Dispose();
					try
					{
						_carried = restart; _zebraAtOpen = true;
						Open(app, restart.Feature, restart.Feature != null ? restart.Xml : null);
					}
					catch (Exception e) { _carried = null; _zebraAtOpen = false; Log.Warn(Title, "reopening the page with zebra stripes failed", e); }
				};
				timer.Start();
				return;
			}
			// Cancel or any other close: an edit rolls the part back to the end, and nothing is
			// built.
			if (!_ok)
			{
				LastResult = $"closed without OK (reason {_closeReason})";
				if (_feature != null) FeatureReplace.RollToEnd(_doc); // done without committing: put the part back
				return;
			}
			bool renamed = false;
			IDisposable progress = null;
			try
			{
				string name;
				string replaced = null;
				// A failed preview blocks OK with that failure's own message. The kept build is
				// offered under the feature's name only when the edit keeps its boundary, so only
				// then can the update reuse it.
				var selection = Resolve(_selectionAtOk);
				progress = AfsBuilder.BeginProgress(_app, Title, false);
				if (selection.Count == 0) throw new InvalidOperationException("Select the edges or sketch curves around the hole.");
				if (_failedPreview != null) throw new InvalidOperationException(_failedPreview + (_feature != null ? $" '{_feature}' stays as it was." : " No feature was made."));
				PreviewHandoff.Offer(_built, _doc, _feature != null && Unchanged(selection) ? _feature : null);
				if (_feature == null)
					name = AfsFeature.Insert(_app, _doc, selection, Settings, Settings.NewSegments, true, Resolve(_constraintsAtOk));
				else if (Unchanged(selection))
				{
					// The same boundary: the feature keeps its node, its segments get the picks'
					// references in their order.
					FeatureReplace.RollToEnd(_doc);
					// The picks' references go into the segments in order, and only when their
					// count matches the settings.
					var refs = AfsFeature.Refs(AfsFeature.Expand(Resolve(_selectionAtOk)));
					if (refs.Count == Settings.Segments.Count)
						for (int i = 0; i < refs.Count; i++) Settings.Segments[i].Item = refs[i];
					AfsFeature.Update(_doc, _feature, Settings);
					name = _feature;
				}
				else
				{
					// A changed boundary: the new fill is built before the old one is replaced.
					string was = FeatureReplace.Prepare(_doc, _feature);
					renamed = true;   // from here the old fill is gone: an exception must put it back
					var fresh = AfsFeature.Insert(_app, _doc, Resolve(_selectionAtOk), Settings, Settings.NewSegments, true, Resolve(_constraintsAtOk));
					string note = FeatureReplace.Commit(_doc, _feature, fresh, was, out string warning);
					renamed = false;
					if (note != null) throw new InvalidOperationException($"The new fill '{fresh}' was made, but {note}.");
					if (warning != null) _app.SendMsgToUser2($"{Title}: {warning}", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
					name = _feature;
					AfsFeature.Renamed(fresh, name);
					replaced = $"'{name}' replaced: " + AfsFeature.InfoOf(name);
				}
				_doc.GraphicsRedraw2();
				LastResult = replaced ?? $"'{name}': " + AfsFeature.InfoOf(name);
				SayMissed(name);
			}
			catch (Exception e)
			{
				// Any failure puts a replaced fill back, returns an edit to the end of the tree,
				// and is logged and shown unless a test silences it.
				if (renamed) FeatureReplace.Abort(_doc, _feature);
				if (_feature != null) FeatureReplace.RollToEnd(_doc);
				LastResult = "failed: " + e.Message;
				Log.Warn(Title, "OK failed", e);
				if (!QuietForTest)
					_app.SendMsgToUser2($"{Title}: {e.Message}", (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
			}
			finally { progress?.Dispose(); PreviewHandoff.Withdraw(); }
		}

		/// <summary>Tells which edges of the built fill missed their targets, with the numbers.</summary>
		private void SayMissed(string name)
		{
			// Only a built fill with missed edges gets a message: at most 8 missed lines plus a
			// count of the rest, with the far-off warning when the worst gap exceeds 10 µm.
			LastMissMessage = null;
			var verdict = AfsFeature.VerdictOf(name);
			if (verdict == null || verdict.Passed || verdict.Missed.Count == 0) return;
			var message = new System.Text.StringBuilder();
			message.Append($"'{name}' was built, but {(verdict.Missed.Count == 1 ? "1 edge misses its" : verdict.Missed.Count + " edges miss their")} targets.\n\n");
			if (verdict.GapMaxM > FarOffM)
				message.Append($"It is up to {verdict.GapMaxM * 1000:0.0##} mm off its edges: a fill this far off may not knit with its neighbours.\n\n");
			foreach (var line in verdict.Missed.Take(8)) message.Append($"• {line}\n");
			if (verdict.Missed.Count > 8) message.Append($"• … and {verdict.Missed.Count - 8} more\n");
			message.Append("\nEdit Feature shows each edge in the list (✗) and in red on the model. Tangent instead of Curvature on those edges, or the opening filled in two parts, often meets them.");
			LastMissMessage = message.ToString();
			Log.Info(Title, LastMissMessage.Replace("\n", " "));
			if (QuietForTest) return;
			_app.SendMsgToUser2($"{Title}: {LastMissMessage}", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
		}

		/// <summary>
		/// Whether the page still holds the edited feature's own boundary and constraints: the
		/// same edges in the same order, the same sketches, the same constraint entities.
		/// </summary>
		private bool Unchanged(List<object> selection)
		{
			// False as soon as the feature's boundary could not be fully read, a curve constraint
			// comes from a sketch the feature did not use, the sketch set differs, or the entity
			// constraints differ in order. Otherwise the expanded boundary keys must equal the
			// saved ones in the same order.
			if (_editKeys == null || _editMissing != null) return false;
			if (Settings.Constraints.Any(c => !c.IsEntity && !_editSketches.Contains(c.Sketch))) return false;
			var saved = new HashSet<string>(Settings.Segments.Where(x => x.Item.Segment).Select(x => x.Item.Sketch)
				.Concat(Settings.Constraints.Where(c => !c.IsEntity).Select(c => c.Sketch)));
			if (!saved.SetEquals(_editSketches)) return false;
			if (!Resolve(_constraintsAtOk).Select(o => Key(_doc, o)).ToList().SequenceEqual(_editEntityKeys ?? new List<string>()))
				return false;
			// Order included.
			return AfsFeature.Expand(selection).Select(o => Key(_doc, o)).SequenceEqual(_editKeys);
		}

		// ----- Analysis of the picked boundary -----------------------------------------------

		private void Analyse()
		{
			// Runs on every boundary list change, outside undo. Each line is expanded and its
			// segment indices recorded; an empty boundary clears the preview and asks for picks.
			// Otherwise the loop is read, the rows are renamed, and a preview is scheduled.
			try
			{
				var io = SelectedBoundary();
				// Per line, the segments it gives the setting list.
				_itemSegments = new List<List<int>>();
				var all = new List<object>();
				// Each line's indices continue from the running total: a 3-segment sketch then an
				// edge give [0,1,2] and [3].
				foreach (var o in io) { var e = AfsFeature.Expand(new[] { o }); _itemSegments.Add(Enumerable.Range(all.Count, e.Count).ToList()); all.AddRange(e); }
				_segmentOk = new bool?[0]; _shownItem = "?";
				if (all.Count == 0)
				{
					ClearPreview();
					Show(_editMissing != null ? $"'{_feature}': {_editMissing} Pick the boundary again." : Hint, important: _editMissing != null);
					return;
				}

				// Segments reuse the setting objects in _byKey by key, so a re-picked segment
				// keeps its settings and edits to it update the stored object too.
				Settings.Segments = all.Select(o =>
				{
					string key = Key(_doc, o);
					if (!_byKey.TryGetValue(key, out var fresh)) _byKey[key] = fresh = Fresh();
					return fresh;
				}).ToList();
				var loop = AfsBoundary.Read(all, i => Settings.Segments[i], null, -1, Settings.Legs, false, Settings.PlaneTangent);
				RefreshItems();
				if (loop.Error != null) { ClearPreview(); Show(loop.Error, important: true); return; }
				if (OneOpenEdge(loop, all.Count)) { ClearPreview(); Show(OneOpenEdgeHint, important: false); return; }

				ShowResult($"{all.Count} edge(s){(loop.Segments.Any(x => x.Free) ? ", open sides" : ", one closed loop")}",
					loop.Notes.Concat(new[] { "Click a line in the list to set that edge." }), important: false);
				SchedulePreview();
			}
			catch (Exception e) { Log.Warn(Title, "analysis failed", e); Show("The boundary could not be read: " + e.Message, important: true); }
		}

		/// <summary>A single picked edge that is open on both sides.</summary>
		private static bool OneOpenEdge(AfsBoundary.Loop loop, int picked) =>
			picked == 1 && loop.Segments.Count(x => !x.Free) == 1 && loop.Segments.Any(x => x.Free);
		/// <summary>
		/// Shown when a single pick gives one bounded segment plus free sides; no preview is built
		/// until a second edge is picked.
		/// </summary>
		private const string OneOpenEdgeHint =
			"One open edge so far: pick the other edges of the boundary (the preview starts with the second edge, or with one closed edge).";
		private const string Hint = "Select the edges or sketch curves around the hole (one closed loop).";

		/// <summary>
		/// Message is stored even after release so it can still be read; only the page display is
		/// skipped.
		/// </summary>
		private void Show(string message, bool important)
		{
			Message = message;
			if (_released) return;
			_message.Say(Page, Title, message, important);
		}

		/// <summary>A headline plus its lines; blank lines are dropped.</summary>
		private void ShowResult(string headline, IEnumerable<string> lines, bool important)
		{
			// Blank or null lines are dropped, both from the stored Message and from the page.
			var extra = (lines ?? new string[0]).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
			Message = extra.Count > 0 ? headline + "\n" + string.Join("\n", extra) : headline;
			if (_released) return;
			_message.Result(Page, headline, extra, important);
		}

		/// <summary>A pick's key: its persistent reference, or a key private to this session
		/// when it has none.</summary>
		private static string Key(ModelDoc2 doc, object o)
		{
			// Keys are Base64 text of the persistent reference, so equal references give equal
			// keys across re-picks. An object with none gets "#" plus its identity hash, which
			// matches only that same object within this session.
			byte[] r = ((IModelDocExtension)doc.Extension).GetPersistReference3(o) as byte[];
			return r != null ? Convert.ToBase64String(r) : "#" + RuntimeHelpers.GetHashCode(o);
		}
	}
}
