/*
 * The PropertyManager page of a fill feature (FillFeature, the older Advanced Surface features),
 * built like AfsPage but only for editing: it opens from the feature's Edit, rolls the part back to
 * before the feature, selects the feature's own boundary into the box and shows its FillSettings
 * through PmpBuilder's groups. Every settings change is an undo step. The page's Preview builds the
 * fill once with FillBuilder and keeps that build for OK. OK updates the feature when the boundary
 * is the one it was opened with; another boundary inserts a new fill and puts it in the old one's
 * place. The constraints stay as the feature keeps them. Cancel rolls the part forward again.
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
	/// <summary>The page that reopens a fill feature: its boundary and its settings, changed and rebuilt.</summary>
	[ComVisible(true)]
	public class FillPage : IPropertyManagerPage2Handler9
	{
		private const string Title = "Advanced Surface";
		private const int GBoundary = 1, SelBoundary = 2, MarkBoundary = 1;
		private const int PreviewColor = 0x1E8CF0;
		private const string Hint = "Select the edges or sketch curves around the hole (one closed loop).";

		internal static FillPage Current { get; private set; }

		internal FillSettings Settings;
		internal PropertyManagerPage2 Page;

		private readonly SldWorks _app;
		private readonly ModelDoc2 _doc;
		private readonly string _feature;
		private readonly List<object> _controls = new List<object>();
		private readonly UndoStack _undo = new UndoStack();
		private readonly PageMessage _message = new PageMessage();
		private PmpBuilder _builder;
		private bool _busy, _ok, _released;
		/// <summary>Why the feature's boundary could not all be found; while set, OK replaces the feature.</summary>
		private string _editMissing;
		private List<string> _editKeys;           // the feature's own boundary segments, in order
		private List<byte[]> _constraintRefs;     // the constraint edges / vertices the feature keeps
		private List<object> _picksAtOk;          // feature names or persistent references
		private List<string> _keysAtOk;
		private Body2 _preview;
		private PreviewHandoff.Kept _built;       // the preview's build, for the rebuild at OK

		private FillPage(SldWorks app, ModelDoc2 doc, string feature, FillSettings settings)
		{
			_app = app;
			_doc = doc;
			_feature = feature;
			Settings = settings;
		}

		/// <summary>Opens the page on the fill feature <paramref name="feature"/> with its saved settings.</summary>
		public static void Open(SldWorks app, string feature, string settingsXml)
		{
			if (Current != null)
			{
				Log.Warn(Title, "an earlier page was still marked open; opening a new one");
				var stale = Current;
				Current = null;
				PmpBuilder.Abandon(stale, Title);
			}
			try { OpenCore(app, feature, settingsXml); }
			finally { if (Current == null) FeatureReplace.OpenFailed(app, Title); }
		}

		private static void OpenCore(SldWorks app, string feature, string settingsXml)
		{
			var doc = app.ActiveDoc as ModelDoc2;
			if (!(doc is PartDoc))
			{
				app.SendMsgToUser2("Advanced Surface works in a part: open the part that holds the feature.",
					(int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
				return;
			}
			var page = new FillPage(app, doc, feature, FillSettings.FromXml(settingsXml));
			// The boundary is read, and picked again, on the model the feature was built on.
			if (!FeatureReplace.RollBefore(doc, feature)) Log.Warn(Title, "could not roll back to before '" + feature + "'");
			List<byte[]> picked = null;
			try { picked = FillFeature.ReadBoundary(doc, feature, page.Settings, out page._editMissing, out page._constraintRefs); }
			catch (Exception e) { page._editMissing = e.Message; }
			var initial = (picked ?? new List<byte[]>()).Select(r => doc.Extension.GetObjectByPersistReference3(r, out _))
				.Where(o => o != null).ToList();
			page._editKeys = page.KeysOf(initial);

			page.Create();
			page.RefreshAll();
			doc.ClearSelection2(true);
			Current = page;
			int rc = page.Page.Show2(0);
			if (rc != 0)
			{
				Current = null;
				PmpBuilder.Abandon(page, Title);
				FeatureReplace.RollToEnd(doc);
				Log.Warn(Title, $"SOLIDWORKS did not show the page (Show2 returned {rc})");
				app.SendMsgToUser2($"{Title}: SOLIDWORKS did not show the page (code {rc}).",
					(int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
				return;
			}
			page._busy = true;
			try { page.Select(initial); }
			finally { page._busy = false; }
			page.Analyse();
			page._undo.Reset(page.Settings.ToXml());
		}

		private void Create()
		{
			int err = 0;
			Page = (PropertyManagerPage2)_app.CreatePropertyManagerPage(_feature, 18563, this, ref err);
			if (Page == null) throw new InvalidOperationException($"SOLIDWORKS did not create the {Title} page (error {err}).");
			PmpBuilder.TitleIcon(Page, 9);
			const short left = (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge;
			const int shown = (int)swAddControlOptions_e.swControlOptions_Visible | (int)swAddControlOptions_e.swControlOptions_Enabled;
			_builder = new PmpBuilder(Page, 100);
			_builder.FollowTyping(_doc, OnNumberboxChanged);

			var g = (PropertyManagerPageGroup)Page.AddGroupBox(GBoundary, "Surface Boundary",
				(int)swAddGroupBoxOptions_e.swGroupBoxOptions_Visible | (int)swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded);
			_controls.Add(g);
			var box = (PropertyManagerPageSelectionbox)g.AddControl2(SelBoundary, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox,
				"Boundary", left, shown,
				"The closed loop around the hole: model edges, sketch curves, whole sketches or reference curves, in any order. Another boundary replaces the feature in its place at OK.");
			box.SingleEntityOnly = false;
			box.Mark = MarkBoundary;
			box.Height = 90;
			box.SetSelectionFilters(new[]
			{
				(int)swSelectType_e.swSelEDGES,
				(int)swSelectType_e.swSelSKETCHSEGS,
				(int)swSelectType_e.swSelEXTSKETCHSEGS,
				(int)swSelectType_e.swSelSKETCHES,
				(int)swSelectType_e.swSelREFCURVES,
			});
			_builder.Place(g, box, 94);
			_controls.Add(box);

			_builder.AddGroups(typeof(FillSettings), () => Settings, EditorScope.All);
		}

		// ----- The boundary ----------------------------------------------------------------------

		private List<object> Picked()
		{
			var sel = (SelectionMgr)_doc.SelectionManager;
			var list = new List<object>();
			for (int i = 1; i <= sel.GetSelectedObjectCount2(MarkBoundary); i++)
			{
				object o = sel.GetSelectedObject6(i, MarkBoundary);
				if (o is Edge || o is SketchSegment || o is Feature) list.Add(o);
			}
			return list;
		}

		private void Select(List<object> objects)
		{
			var data = ((SelectionMgr)_doc.SelectionManager).CreateSelectData();
			data.Mark = MarkBoundary;
			foreach (var o in objects)
				switch (o)
				{
					case Entity e: e.Select4(true, data); break;
					case SketchSegment s: s.Select4(true, data); break;
				}
		}

		/// <summary>The boundary segments' persistent references as text, in order.</summary>
		private List<string> KeysOf(List<object> picks) =>
			FillFeature.Expand(picks).Select(o => FeatureReplace.KeyOf(_doc.Extension.GetPersistReference3(o))).ToList();

		/// <summary>Whether the boundary is the feature's own, segment for segment: then OK updates it.</summary>
		private bool Unchanged(List<string> keys) =>
			_editMissing == null && keys != null && _editKeys != null && keys.Count == Settings.Segments.Count && keys.SequenceEqual(_editKeys);

		private List<object> ConstraintEntities() => (_constraintRefs ?? new List<byte[]>())
			.Select(r => r == null ? null : _doc.Extension.GetObjectByPersistReference3(r, out _)).Where(o => o != null).ToList();

		/// <summary>
		/// The loop as OK builds it: the feature's own boundary keeps its segment settings in order;
		/// another boundary pairs them with its segments as FillFeature.Insert does.
		/// </summary>
		private FillBoundary.Loop Read(List<object> items, out FillSettings s)
		{
			var copy = Settings.Clone();
			if (!Unchanged(KeysOf(items))) copy.MatchSegments(FillFeature.Refs(items));
			s = copy;
			return FillBoundary.Read(items, i => copy.Segments[i], freeEdgeTension: copy.Tension, legs: copy.Legs);
		}

		private void Analyse()
		{
			try
			{
				var items = FillFeature.Expand(Picked());
				if (items.Count == 0) { Show(_editMissing != null ? $"'{_feature}': {_editMissing}" : Hint, important: true); return; }
				var loop = Read(items, out _);
				if (loop.Error != null) { Show(loop.Error, important: true); return; }
				ShowResult($"{items.Count} edge(s){(loop.Segments.Any(x => x.Free) ? ", open sides" : ", one closed loop")}",
					loop.Notes.Concat(new[] { "Preview builds the fill; OK rebuilds the feature." }), important: false);
			}
			catch (Exception e) { Log.Warn(Title, "analysis failed", e); Show("The boundary could not be read: " + e.Message, important: true); }
		}

		// ----- Changes and undo ------------------------------------------------------------------

		private void RefreshAll()
		{
			if (_released) return;
			bool wasBusy = _busy; _busy = true;
			try { _builder.Refresh(); }
			finally { _busy = wasBusy; }
		}

		private void Changed(bool commit = true)
		{
			ClearPreview();
			RefreshAll();
			if (commit) _undo.Push(Settings.ToXml());
		}

		private void Apply(int id, object value)
		{
			if (!_busy && _builder.Apply(id, value)) Changed();
		}

		private void Restore(string xml)
		{
			if (xml == null) return;
			Settings = FillSettings.FromXml(xml);
			_builder.Invalidate();
			Changed(commit: false);
		}

		// ----- Preview: one build, kept for OK ---------------------------------------------------

		private void ShowPreview()
		{
			ClearPreview();
			var items = FillFeature.Expand(Picked());
			if (items.Count == 0) { Show(Hint, important: true); return; }
			var loop = Read(items, out var s);
			if (loop.Error != null) { Show(loop.Error, important: true); return; }
			var constraints = FillConstraints.Read(s.Constraints, n => ((PartDoc)_doc).FeatureByName(n) as Feature, ConstraintEntities(), out string cerr);
			if (cerr != null) { Show(cerr, important: true); return; }
			FillOptions o = s.Options();
			o.SeedAt = FillBoundary.Surrounding(loop, s.ShapeFrom);
			var output = FillBuilder.WithProgress(_app, Title + " preview", () => FillBuilder.Build((Modeler)_app.GetModeler(), loop, o, constraints));
			if (output.Error != null || output.Body == null) { Show(output.Error ?? "No surface was made.", important: true); return; }
			string report = FillFeature.Report(output, o, loop, 0);
			// The rebuild at OK takes this body when its settings and boundary read the same.
			_built = PreviewHandoff.Keep(FillFeature.HandoffTool, _doc, FillFeature.HandoffXml(s, loop, constraints),
				null, null, new List<Body2> { output.Body }, report);
			output.Body.Display3(_doc, PreviewColor, (int)swTempBodySelectOptions_e.swTempBodySelectOptionNone);
			_preview = output.Body;
			_doc.GraphicsRedraw2();
			ShowResult($"Preview {(output.Passed ? "✓" : "✗")}", PageMessage.Lines(report), important: !output.Passed);
		}

		private void ClearPreview() => ClearPreview(false);

		/// <summary>Takes the preview away; with keepBuild its build stays for OK.</summary>
		private void ClearPreview(bool keepBuild)
		{
			if (!keepBuild) PreviewHandoff.Drop(ref _built);
			if (_preview == null) return;
			try { _preview.Hide(_doc); } catch (COMException) { }
			_preview = null;
			_doc.GraphicsRedraw2();
		}

		// ----- Close -----------------------------------------------------------------------------

		public void OnClose(int Reason)
		{
			_ok = Reason == (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
			if (!_ok) return;
			// Read now: the close clears the model's selection before AfterClose.
			var picks = Picked();
			_picksAtOk = picks.Select(o => o is Feature f ? (object)f.Name : _doc.Extension.GetPersistReference3(o)).ToList();
			_keysAtOk = KeysOf(picks);
		}

		public void AfterClose()
		{
			if (_released) return;
			try { AfterCloseCore(); }
			finally
			{
				PreviewHandoff.Drop(ref _built);
				_released = true;
				PmpBuilder.DisposeHelpers(this);
				PmpBuilder.ReleasePage(this);
			}
		}

		private List<object> Resolve(List<object> refs) => refs
			.Select(r => r is string name ? (object)((PartDoc)_doc).FeatureByName(name) : _doc.Extension.GetObjectByPersistReference3(r, out _))
			.Where(x => x != null).ToList();

		private void AfterCloseCore()
		{
			Current = null;
			ClearPreview(keepBuild: _ok);
			if (!_ok) { FeatureReplace.RollToEnd(_doc); return; }
			bool unchanged = Unchanged(_keysAtOk), prepared = false;
			IDisposable progress = null;
			try
			{
				if (_picksAtOk.Count == 0) throw new InvalidOperationException(Hint);
				progress = FillBuilder.BeginProgress(_app, Title, false);
				PreviewHandoff.Offer(_built, _doc, unchanged ? _feature : null);
				if (unchanged)
				{
					FeatureReplace.RollToEnd(_doc);
					FillFeature.Update(_doc, _feature, Settings);
				}
				else
				{
					// Another boundary: the new fill is built before the old one is replaced.
					string next = FeatureReplace.Prepare(_doc, _feature);
					prepared = true;
					string fresh = FillFeature.Insert(_app, _doc, Resolve(_picksAtOk), Settings, Settings.NewSegments, false, ConstraintEntities());
					string note = FeatureReplace.Commit(_doc, _feature, fresh, next, out string warning);
					prepared = false;
					if (note != null) throw new InvalidOperationException($"The new fill '{fresh}' was made, but {note}.");
					FillFeature.Renamed(fresh, _feature);
					if (warning != null) _app.SendMsgToUser2($"{Title}: {warning}", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
				}
				_doc.GraphicsRedraw2();
			}
			catch (Exception e)
			{
				if (prepared) FeatureReplace.Abort(_doc, _feature);
				FeatureReplace.RollToEnd(_doc);
				Log.Warn(Title, "OK failed", e);
				_app.SendMsgToUser2($"{Title}: {e.Message}", (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
			}
			finally { progress?.Dispose(); PreviewHandoff.Withdraw(); }
		}

		// ----- Messages --------------------------------------------------------------------------

		private void Show(string message, bool important)
		{
			if (!_released) _message.Say(Page, Title, message, important);
		}

		private void ShowResult(string headline, IEnumerable<string> lines, bool important)
		{
			if (!_released) _message.Result(Page, headline, lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList(), important);
		}

		/// <summary>A COM callback must not throw.</summary>
		private void Guard(Action a)
		{
			try { a(); }
			catch (OperationCanceledException) { Show("Cancelled (Esc).", important: false); }
			catch (Exception e) { Log.Error(Title, "page", e); Show("Unexpected error (see the log): " + e.Message, important: true); }
		}

		// ----- IPropertyManagerPage2Handler9 -----------------------------------------------------

		public void OnSelectionboxListChanged(int Id, int Count) => Guard(() =>
		{
			if (_busy || Id != SelBoundary) return;
			ClearPreview();
			Analyse();
		});

		public void OnNumberboxChanged(int Id, double Value) => Guard(() => Apply(Id, Value));
		public void OnCheckboxCheck(int Id, bool Checked) => Guard(() => Apply(Id, Checked));
		public void OnTextboxChanged(int Id, string Text) => Guard(() => Apply(Id, Text));
		public void OnComboboxSelectionChanged(int Id, int Item) => Guard(() => Apply(Id, Item));
		public void OnUndo() => Guard(() => Restore(_undo.Undo()));
		public void OnRedo() => Guard(() => Restore(_undo.Redo()));
		public bool OnPreview() { Guard(ShowPreview); return true; }
		public void OnLostFocus(int Id) => Guard(() => _builder.EndEdit(Id));

		public bool OnHelp()
		{
			try { SupportLinks.OpenDocs("advanced-surface"); }
			catch (Exception e) { Log.Warn("Help", "opening the documentation failed", e); }
			return true;
		}

		public void OnButtonPress(int Id) { }
		public bool OnSubmitSelection(int Id, object Selection, int SelType, ref string ItemText) => true;
		public void OnListboxSelectionChanged(int Id, int Item) { }
		public void OnNumberBoxTrackingCompleted(int Id, double Value) { }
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
