/*
 * Turns a picked hole boundary into a stored macro feature and rebuilds its smooth surface
 * whenever the host regenerates it. Insert selects the boundary entities with marks: edges get 1,
 * sketches and reference curves 2, constraint entities 4. It then inserts the feature with the
 * settings XML and an empty size memory, and the host regenerates the feature during that call.
 * RegenerateCore resolves the marked selections back into ordered boundary entities and reads the
 * loop and the constraints. It returns a body from the cache, from a handed-off preview, or from a
 * fresh build, and then gives its faces and edges user ids. Reports, verdicts, errors and traces
 * live in static tables keyed by feature name, which Insert and Update read once the
 * host-triggered rebuild returns.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using System.Linq;
using System.Runtime.InteropServices;

// the Advanced Surface macro feature.
namespace AdvancedSurfaceTools
{
	/// <summary>
	/// The ProgId and Guid name the COM class the host creates for this feature's callbacks; Insert
	/// passes ProgIdName to InsertMacroFeature3, so every feature in a part points back to this
	/// class by that id.
	/// </summary>
	[ComVisible(true), ProgId(ProgIdName), Guid("0DE89CE1-BA1A-4224-AA25-F0579FA0C01D")]
	public class AfsFeature : ISwComFeature
	{
		public const string ProgIdName = "AdvancedSurfaceTools.AdvancedSurface";
		const string BaseName = "Advanced Surface";

		// the settings text.
		const string SettingsParam = "Settings";

		// the selection marks that tell the regenerate callback the role of each selected entity.
		const int EdgeMark = 1;
		const int CurveMark = 2;
		/// <summary>
		/// Resolve and ConstraintEntities only test whether a mark equals ConstraintMark; edges and
		/// sketch features are told apart by their type, not by marks 1 and 2.
		/// </summary>
		const int ConstraintMark = 4;

		/// <summary>
		/// Set by Fail, so that Insert can report why InsertMacroFeature3 returned no feature;
		/// Insert clears it just before inserting.
		/// </summary>
		static string _lastError;
		internal static string LastInsertTimes;
		/// <summary>
		/// Written by every RegenerateCore after the boundary is read and logged by
		/// RegenerateGuarded, so it holds the read time of the latest rebuild of any feature.
		/// </summary>
		static double LastReadSeconds;
		internal const string HandoffTool = "Advanced Surface";
		// the remembered size of the last build.
		internal const string NetParam = "net";

		// the report of the last build of each feature.
		static readonly System.Collections.Generic.Dictionary<string, string> _info = new();
		/// <summary>
		/// Returns null both for a null name and for a feature that has not built in this session.
		/// </summary>
		public static string InfoOf(string feature) => feature != null && _info.TryGetValue(feature, out string s) ? s : null;
		// the build's trace of each feature.
		static readonly System.Collections.Generic.Dictionary<string, string> _trace = new();
		/// <summary>
		/// Unlike InfoOf, an unknown feature gives an empty string rather than null.
		/// </summary>
		internal static string TraceOf(string feature) => feature != null && _trace.TryGetValue(feature, out string t) ? t : "";
		// each report of a build keeps the verdict of that build, so a weld shows red every time the report is shown, not only at the time of the build.
		static readonly System.Collections.Generic.Dictionary<string, AfsBuilder.Verdict> _verdictByReport = new();
		/// <summary>
		/// The report text is the key, so two builds with identical reports share one entry and the
		/// later verdict wins; a null report or verdict is ignored.
		/// </summary>
		internal static void KeepVerdict(string report, AfsBuilder.Verdict v)
		{
			if (report == null || v == null) return;
			// the reports of a session are few, so the table is cleared once it holds more than 64 of them.
			lock (_verdictByReport)
			{
				// The test runs before the add, so the table holds at most 65 entries: at 65, the
				// next call clears it and leaves just the new one.
				if (_verdictByReport.Count > 64) _verdictByReport.Clear();
				_verdictByReport[report] = v;
			}
		}
		/// <summary>
		/// Reads under the same lock as KeepVerdict; an unknown report gives null.
		/// </summary>
		internal static AfsBuilder.Verdict VerdictByReport(string report)
		{
			if (report == null) return null;
			lock (_verdictByReport)
				return _verdictByReport.TryGetValue(report, out AfsBuilder.Verdict v) ? v : null;
		}
		// the verdict of every feature, the same way.
		static readonly System.Collections.Generic.Dictionary<string, AfsBuilder.Verdict> _verdict = new();
		internal static AfsBuilder.Verdict VerdictOf(string feature) => feature != null && _verdict.TryGetValue(feature, out AfsBuilder.Verdict v) ? v : null;

		// the error of the last build of each feature.
		static readonly System.Collections.Generic.Dictionary<string, string> _errors = new();
		/// <summary>
		/// RegenerateCore removes the entry at the start of every rebuild, so a non-null result
		/// means the latest rebuild of that feature failed.
		/// </summary>
		public static string ErrorOf(string feature) => feature != null && _errors.TryGetValue(feature, out string s) ? s : null;
		// the reason a rebuild left a feature as it was.
		static readonly System.Collections.Generic.Dictionary<string, string> _failed = new();
		// the entry keeps its name, so the tables keep their links to the feature after a rename.
		internal static void Renamed(string from, string to)
		{
			// A null name or a rename to the same name leaves the tables alone.
			if (from == null || to == null || from == to) return;
			// Entries already held under the new name are dropped first, so a feature that had
			// none under the old name doesn't inherit them.
			_info.Remove(to);
			_trace.Remove(to);
			_errors.Remove(to);
			_verdict.Remove(to);
			if (_info.TryGetValue(from, out string i)) { _info[to] = i; _info.Remove(from); }
			if (_trace.TryGetValue(from, out string t)) { _trace[to] = t; _trace.Remove(from); }
			if (_verdict.TryGetValue(from, out AfsBuilder.Verdict v)) { _verdict[to] = v; _verdict.Remove(from); }
			if (_errors.TryGetValue(from, out string e)) { _errors[to] = e; _errors.Remove(from); }
		}

		// the curves a selection means - a selected sketch => all of its curves, a reference curve => its segments, an edge => itself.
		public static System.Collections.Generic.List<object> Expand(System.Collections.Generic.IEnumerable<object> selection)
		{
			// Keeps the selection order, with each sketch or reference curve expanded in place.
			var list = new System.Collections.Generic.List<object>();
			foreach (var o in selection)
			{
				// Construction geometry is skipped, so a sketch of only construction lines adds
				// nothing.
				if (o is Feature f && f.GetSpecificFeature2() is Sketch sketch)
				{
					// A null result from the COM call is treated as an empty array.
					foreach (SketchSegment s in sketch.GetSketchSegments() as object[] ?? new object[0])
						if (!s.ConstructionGeometry) list.Add(s);
					continue;
				}
				if (o is Feature rf && rf.GetSpecificFeature2() is ReferenceCurve rc)
				{
					list.AddRange(rc.GetSegments() as object[] ?? new object[0]);
					continue;
				}
				// Edges and sketch segments pass through unchanged.
				list.Add(o);
			}
			return list;
		}

		// runs on the UI thread (the property page calls it). `s` carries the segment settings and is updated to the resolved boundary.
		public static string Insert(
			SldWorks app, ModelDoc2 model, System.Collections.Generic.IList<object> selection, AfsSettings s, AfsContinuity continuity, bool aligned = false,
			System.Collections.Generic.IList<object> constraintEntities = null)
		{
			var sw = System.Diagnostics.Stopwatch.StartNew();
			// Cleared so that the regenerate times listed in LastInsertTimes are only those this
			// insert caused.
			lock (RegenerateSeconds) RegenerateSeconds.Clear();
			var edges = Expand(selection);
			if (edges.Count == 0) throw new System.InvalidOperationException("Select the edges or sketch curves around the hole.");
			// Refs throws if any curve cannot be fingerprinted, before the model is touched.
			var check = Refs(edges);
			double tRefs = sw.Elapsed.TotalSeconds;
			// When the caller vouches that the settings already follow the selection order and the
			// counts match, only each segment's reference is replaced by index, keeping its
			// settings; otherwise MatchSegments pairs them.
			if (aligned && s.Segments.Count == check.Count) { for (int i = 0; i < check.Count; i++) s.Segments[i].Item = check[i]; }
			else
			{
				// a first pick takes the chosen continuity for its new segments.
				if (s.Segments.Count == 0) s.NewSegments = continuity;
				s.MatchSegments(check);
			}
			// The boundary is read with the same arguments RegenerateCore uses, so a boundary that
			// fails here throws before anything is selected or inserted.
			var loop = AfsBoundary.Read(edges, i => s.Segments[i], null, -1, s.Legs, false, s.PlaneTangent);
			if (loop.Error != null) throw new System.InvalidOperationException(loop.Error);
			double tCheck = sw.Elapsed.TotalSeconds;
			// Serialized only after the segments carry their new references, so the stored
			// settings match the picked boundary.
			string text = s.ToXml();

			// The macro feature takes the current selection as its references, so anything left
			// selected would be stored with it.
			model.ClearSelection2(true);
			var mgr = (SelectionMgr)model.SelectionManager;
			// The finally clears the selection again whether the insert succeeds or throws.
			try
			{
				// The mark is stored with each selection and comes back from GetSelections3 at
				// every rebuild.
				SelectData Marked(int m)
				{
					var d = (SelectData)mgr.CreateSelectData();
					d.Mark = m;
					return d;
				}
				// the sketches of the selected curves are selected once each, the edges on their own.
				var done = new System.Collections.Generic.HashSet<string>();
				foreach (var o in selection)
				{
					// A sketch segment stands for its whole sketch. The mark comes from the
					// original object: an Edge gets 1, anything else 2.
					object owner = o is SketchSegment seg ? seg.GetSketch() : o;
					int mark = o is Edge ? EdgeMark : CurveMark;
					// The sketch object is also its feature, so the cast gives the feature to
					// select and to name.
					if (owner is Sketch sk) owner = sk as Feature;
					string key = (owner as Feature)?.Name;
					// Three segments of one sketch select that sketch once: the second and third
					// find its name already in the set.
					if (key != null && !done.Add(key)) continue;
					// Edges are selected as entities, sketches and reference curves as features;
					// any other object gives false and throws.
					bool ok = owner is Entity en ? en.Select4(true, Marked(mark))
							: owner is Feature f && f.Select2(true, mark);
					if (!ok) throw new System.InvalidOperationException("Could not select the boundary for the feature.");
				}
				// the constraint sketches ride with the feature as well.
				foreach (string csk in s.Constraints.Where(c => !c.IsEntity).Select(c => c.Sketch).Distinct())
					if (done.Add(csk) && (!(((PartDoc)model).FeatureByName(csk) is Feature csf) || !csf.Select2(true, CurveMark)))
						throw new System.InvalidOperationException("Could not select the constraint sketch '" + csk + "' for the feature.");
				// the constraint edges and vertices ride as references marked as constraints.
				var ents = (constraintEntities ?? new object[0]).Where(AfsConstraints.IsEntity).ToList();
				// The settings expect exactly one picked entity for each entity constraint,
				// because the rebuild pairs them from the selection set.
				if (ents.Count != s.Constraints.Where(c => c.IsEntity).Count())
					throw new System.InvalidOperationException("The constraint edges / vertices could not be found for the feature — pick them again.");
				foreach (Entity en in ents.Cast<Entity>())
					if (!en.Select4(true, Marked(ConstraintMark)))
						throw new System.InvalidOperationException("Could not select a constraint edge / vertex for the feature.");

				// Reset so that a message left by an earlier failure is not reported for this
				// insert.
				_lastError = null;
				// Two string parameters are stored, the settings XML and an empty size memory; the
				// host regenerates the feature inside this call, which runs RegenerateCore.
				var f2 = (Feature)model.FeatureManager.InsertMacroFeature3(BaseName, ProgIdName, null,
					new[] { SettingsParam, NetParam }, new[] { 0, 0 }, new[] { text, "" }, null, null, null, AddIn.FeatureIcons(9), 0);
				// A null feature means the insert failed; the message Fail recorded during that
				// regenerate is preferred.
				if (f2 == null) throw new System.InvalidOperationException(_lastError
					?? "SOLIDWORKS did not create the feature (is the add-in registered?).");
				// The feature can exist while its first build failed; the timings are still
				// recorded, and the feature is not removed before the throw.
				string err = ErrorOf(f2.Name);
				LastInsertTimes = string.Format("refs {0:0.00} s, check read {1:0.00} s, select + insert {2:0.00} s (Regenerate {3} ×: {4} s)",
					tRefs, tCheck - tRefs, sw.Elapsed.TotalSeconds - tCheck, RegenerateSeconds.Count, string.Join(" + ", RegenerateSeconds.Select(x => x.ToString("0.00"))));
				if (err != null) throw new System.InvalidOperationException("'" + f2.Name + "': " + err);
				FeatureChecks.AbsorbSketches(model, f2.Name);
				return f2.Name;
			}
			finally { model.ClearSelection2(true); }
		}

		// the transferable reference of each selected curve.
		public static System.Collections.Generic.List<PathItemRef> Refs(System.Collections.Generic.IEnumerable<object> objects) =>
			objects.Select(o => (o is Edge edge ? PathBodies.Fingerprint(edge)
				: o is SketchSegment seg ? PathBodies.ReadSegment(seg, 0)?.Ref : null)
				?? throw new System.InvalidOperationException("A selected curve could not be read.")).ToList();

		// the boundary of a feature, exactly as its regenerate callback resolves it - the edges and the sketch curves kept in their own roles. UI thread.
		public static System.Collections.Generic.List<byte[]> ReadBoundary(ModelDoc2 model, string featureName, AfsSettings s, out string missing, out System.Collections.Generic.List<byte[]> constraintEntities)
		{
			// Throws when the feature was deleted or renamed since the name was taken.
			var feature = ((PartDoc)model).FeatureByName(featureName) as Feature ?? throw new System.InvalidOperationException("'" + featureName + "' no longer exists.");
			var data = (MacroFeatureData)feature.GetDefinition();
			constraintEntities = new();
			// The selections of macro feature data can be read only between AccessSelections and
			// ReleaseSelectionAccess, hence the finally.
			if (!data.AccessSelections(model, null)) throw new System.InvalidOperationException("Cannot read the boundary of '" + featureName + "'.");
			try
			{
				// Constraint entities become persistent references, which the caller can resolve
				// later without this selection access.
				constraintEntities = ConstraintEntities(data).Select(o => model.Extension.GetPersistReference3(o) as byte[]).ToList();
				var objs = Resolve(data, s, out missing);
				// Null when Resolve could not match a segment; `missing` then says which.
				return objs == null ? null : objs.Select(o => model.Extension.GetPersistReference3(o) as byte[]).ToList();
			}
			finally { data.ReleaseSelectionAccess(); }
		}

		// rewrites the settings of an existing feature and rebuilds it.
		public static void Update(ModelDoc2 model, string featureName, AfsSettings s)
		{
			var feature = ((PartDoc)model).FeatureByName(featureName) as Feature ?? throw new System.InvalidOperationException("'" + featureName + "' no longer exists.");
			var data = (MacroFeatureData)feature.GetDefinition();
			// The new settings are written before Modify, so the rebuild it starts reads them.
			data.SetStringByName(SettingsParam, s.ToXml());
			// the remembered size is dropped, so it is found again for the new settings.
			try { data.SetStringByName(NetParam, ""); } catch { }
			// Removed so a reason from an earlier failure isn't taken for this one; Fail writes it
			// again if this rebuild fails.
			_failed.Remove(feature.Name);
			// a failed rebuild leaves the feature as it was; the reason is reported.
			if (!FeatureChecks.Modify(feature, data, model, false))
			{
				// The message prefers the recorded reason, then the feature's error, then a
				// generic one.
				throw new System.InvalidOperationException(_failed.TryGetValue(feature.Name, out string why)
					? "'" + feature.Name + "' stays as it was: " + why : ErrorOf(feature.Name) ?? "Could not update '" + feature.Name + "'.");
			}
			// Modify can report success while the callback recorded an error, so the error table
			// is checked too.
			string Problem = ErrorOf(feature.Name);
			if (Problem != null) throw new System.InvalidOperationException("'" + feature.Name + "': " + Problem);
		}

		// the settings stored on a feature.
		public static AfsSettings SettingsOf(ModelDoc2 model, string featureName)
		{
			// Gives null when the feature is missing or is not a macro feature.
			var feature = ((PartDoc)model).FeatureByName(featureName) as Feature;
			var data = feature?.GetDefinition() as MacroFeatureData;
			if (data == null) return null;
			data.GetStringByName(SettingsParam, out string xml);
			return AfsSettings.FromXml(xml);
		}

		// records a failed build and returns the message the rebuild shows.
		static string Fail(string name, string message, System.Exception ex = null)
		{
			// The message goes to the log, to the feature's error, to the failure reason for
			// Update and to _lastError for Insert.
			Log.Warn("Advanced Surface", "'" + name + "': " + message, ex);
			_errors[name] = message;
			// kept apart, so that Update can tell why the feature stayed as it was.
			_failed[name] = message;
			_lastError = message;
			// Returning a string from the regenerate callback tells the host the rebuild failed
			// with that text.
			return "Advanced Surface: " + message;
		}
		// an exception that escapes the callback would reach the host, so every builder glitch lands on the feature's own error instead.
		public object Regenerate(object app, object modelDoc, object feature) => FeatureChecks.Callback("Regenerate", true,
			delegate { return RegenerateGuarded(app, modelDoc, feature); }, null);

		/// <summary>
		/// Durations of recent regenerations, in seconds; Insert clears it, and RegenerateGuarded
		/// clears it past 50 entries.
		/// </summary>
		internal static readonly System.Collections.Generic.List<double> RegenerateSeconds = new();
		// the features the callback rebuilt last, for checking how many rebuilds ran.
		internal static readonly System.Collections.Generic.List<string> Regenerated = new();

		object RegenerateGuarded(object app, object modelDoc, object feature)
		{
			var sw = System.Diagnostics.Stopwatch.StartNew();
			// The finally records the time even when the core throws.
			try { return RegenerateCore(app, modelDoc, feature); }
			finally
			{
				lock (RegenerateSeconds)
				{
					// At 51 entries the list is cleared, then this time is added, leaving one.
					if (RegenerateSeconds.Count > 50) RegenerateSeconds.Clear();
					RegenerateSeconds.Add(sw.Elapsed.TotalSeconds);
				}
				// the log holds only the slow rebuilds - a test or a model can have hundreds of them.
				if (sw.Elapsed.TotalSeconds > 10) Log.Info("Advanced Surface", string.Format("'{0}' rebuilt in {1:0.0} s (read {2:0.0} s)",
					((Feature)feature).Name, sw.Elapsed.TotalSeconds, LastReadSeconds));
			}
		}

		object RegenerateCore(object app, object modelDoc, object feature)
		{
			string name = ((Feature)feature).Name;
			// Keeps at most 201 names, dropping the oldest first.
			lock (Regenerated) { if (Regenerated.Count > 200) Regenerated.RemoveAt(0); Regenerated.Add(name); }
			// Cleared first, so a successful rebuild leaves no stale error for ErrorOf to report.
			_errors.Remove(name);
			var data = (MacroFeatureData)((Feature)feature).GetDefinition();
			FeatureChecks.MarkProviderInRebuild(data);
			try
			{
				data.GetStringByName(SettingsParam, out string xml);
				var s = AfsSettings.FromXml(xml);
				var sw = System.Diagnostics.Stopwatch.StartNew();
				// Resolve and AfsBoundary.Read use the same arguments as Insert, so the loop
				// matches the one checked at insert.
				var objs = Resolve(data, s, out string missing);
				if (missing != null) return Fail(name, missing);
				var loop = AfsBoundary.Read(objs, i => s.Segments[i], null, -1, s.Legs, false, s.PlaneTangent);
				if (loop.Error != null) return Fail(name, loop.Error);
				// the constraint sketches are found by name.
				var constraints = AfsConstraints.Read(s.Constraints, n => ((PartDoc)modelDoc).FeatureByName(n) as Feature,
					ConstraintEntities(data), out string conErr, s.PlaneTangent);
				if (conErr != null) return Fail(name, conErr);
				double readSeconds = sw.Elapsed.TotalSeconds;
				LastReadSeconds = readSeconds;

				var modeler = (Modeler)((SldWorks)app).GetModeler();
				// the size this feature last built with is read first; the build starts from it.
				string remembered = Remembered(data);
				// The stored size memory is split into the values Build takes; an empty memory is
				// passed on as it is.
				Recall(remembered, out int RecalledOnly, out double RecalledBoost, out string RecalledWay);
				string key = CacheKey((ModelDoc2)modelDoc, name, xml, loop, constraints);
				// this feature's own last build first: when the cache holds the body for the same key, no surface is built.
				var cached = FeatureCache.Get<string>(modeler, key, out string cachedReport);
				if (cached != null && cached.Count == 1 && cachedReport != null)
				{
					_info[name] = cachedReport + string.Format(" | from the last build (read {0:0.00} s)", readSeconds);
					// The verdict is found through the report text that KeepVerdict recorded at
					// the original build.
					_verdict[name] = VerdictByReport(cachedReport);
					Remember(data, remembered, cachedReport);
					// Ids are set again on every returned body, cached or not, because they belong
					// to the body handed to the host.
					Name(data, (Body2)cached[0], loop);
					return cached[0];
				}
				// a preview built for the same feature and boundary is taken over instead of building again.
				var fromPreview = PreviewHandoff.Take<string>(modeler, HandoffTool, (ModelDoc2)modelDoc, name,
					() => HandoffXml(s, loop, constraints), null, null, out string previewRemembered);
				if (fromPreview != null && fromPreview.Count == 1 && fromPreview[0] != null && previewRemembered != null)
				{
					// the preview's report is remembered as this build's.
					_info[name] = previewRemembered + " | the preview's build";
					// The verdict is stored for the feature and also kept under the new report
					// text, which carries the preview suffix.
					KeepVerdict(_info[name], _verdict[name] = VerdictByReport(previewRemembered));
					Remember(data, remembered, previewRemembered);
					// The preview body goes into the cache under this feature's key, so the next
					// unchanged rebuild hits the cache.
					var fromPreviewBodies = FeatureCache.PutAndTake(modeler, key, fromPreview, _info[name], /*held*/ false);
					Name(data, fromPreviewBodies[0], loop);
					return fromPreviewBodies[0];
				}
				// The recalled size seeds the build.
				var result = AfsBuilder.Build(modeler, loop, s, constraints,
					null, RecalledOnly, RecalledBoost, RecalledWay);
				if (result.Error != null || result.Body == null) return Fail(name, result.Error ?? "no surface was made.");
				_info[name] = AfsBuilder.Report(result, readSeconds);
				// the build's trace.
				_trace[name] = result.Build != null ? string.Join(" ", result.Build.Trace) : "";
				// The verdict is kept under the report text, so a later cache hit with the same
				// report finds it.
				KeepVerdict(_info[name], _verdict[name] = AfsBuilder.VerdictOf(result, loop, AfsBuilder.OptionsOf(s, loop)));
				// the size that built this one is remembered, so that a later rebuild starts from it.
				Remember(data, remembered, _info[name]);
				// The new body is cached and the body to return is taken back from the cache.
				var bodies = FeatureCache.PutAndTake(modeler, key, new System.Collections.Generic.List<Body2> { result.Body }, _info[name], /*held*/ false);
				Name(data, (Body2)bodies[0], loop);
				return bodies[0];
			}
			catch (System.Exception ex) { return Fail(name, ex.Message, ex); }
		}

		// the text the handoff of an Advanced Surface is taken by - the settings without the boundary references, plus a short line per span and per constraint.
		internal static string HandoffXml(AfsSettings s, AfsBoundary.Loop loop, System.Collections.Generic.IList<AfsConstraint> constraints)
		{
			// A round trip through XML gives an independent copy, so clearing its references
			// leaves `s` untouched.
			var clean = AfsSettings.FromXml(s.ToXml());
			// References and reference faces are blanked so the text depends only on settings and
			// geometry.
			foreach (var seg in clean.Segments) { seg.Item = new PathItemRef(); seg.ReferenceFace = ""; }
			clean.Constraints = clean.Constraints.Select(r => new AfsConstraintRef { Kind = r.Kind, Role = r.Role }).ToList();
			// Length of the sample polyline times 1000; points (0,0,0) and (0.003,0.004,0) give
			// 0.005 × 1000 = 5.
			double Len(System.Collections.Generic.IList<Vec3> pts) { double len = 0; for (int i = 1; i < pts.Count; i++) len += (pts[i] - pts[i - 1]).Length; return len * 1000; }
			// The invariant culture always writes '.' as the decimal separator, so the text is the
			// same on every locale.
			System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
			string P(Vec3 p) => string.Format(inv, "{0:0.00},{1:0.00},{2:0.00}", p.X * 1000, p.Y * 1000, p.Z * 1000);
			var sb = new System.Text.StringBuilder(clean.ToXml());
			foreach (AfsSpan sp in loop.Spans)
			{
				var pts = sp.Samples.Select(x => x.Point).ToList();
				// One line per span: applied value, reference, sample count, length, and the first
				// and last points to two decimals (empty when there are no samples).
				sb.Append(string.Format(inv, "|{0} {1} {2} {3:0.00} {4} {5}", sp.Applied, sp.Reference, pts.Count, Len(pts), pts.Count > 0 ? P(pts[0]) : "", pts.Count > 0 ? P(pts[pts.Count - 1]) : ""));
			}
			// Constraints add their point count, length and first point.
			foreach (AfsConstraint c in constraints ?? new AfsConstraint[0])
				sb.Append(string.Format(inv, "|c {0} {1:0.00} {2}", c.Points.Count, Len(c.Points), c.Points.Count > 0 ? P(c.Points[0]) : ""));
			return sb.ToString();
		}

		// the cache key of the built surface - the settings, the reference faces, every span's samples and flags, and the constraint points.
		internal static string CacheKey(ModelDoc2 doc, string name, string xml, AfsBoundary.Loop loop, System.Collections.Generic.IList<AfsConstraint> constraints)
		{
			// Reference faces of the boundary segments join the key, so a changed reference face
			// gives a different key.
			var faceFp = loop.Segments.Where(g => g.Reference != null).Select(g => g.Reference).ToList();
			// Each span adds x, y and z of every sample, then its applied, influence, loop and
			// sample-count values. Each constraint's points are followed by a NaN, so points
			// (a)(b,c) and (a,b)(c) give different arrays.
			var arrays = loop.Spans.SelectMany(sp => sp.Samples.SelectMany(x => new[] { AsIs(x.Point.X), AsIs(x.Point.Y), AsIs(x.Point.Z) })
				.Concat(new[] { (double)sp.Applied, sp.Influence, sp.Loop, sp.Samples.Count }))
				// each constraint by its points too, so that an edited constraint sketch rebuilds even when it didn't move the boundary.
				.Concat(constraints.SelectMany(c => c.Points.SelectMany(p => new[] { AsIs(p.X), AsIs(p.Y), AsIs(p.Z) }).Concat(new[] { double.NaN })));
			return FeatureCache.Key(doc, name, xml, faceFp, null, arrays);
		}

		// the boundary entities of a feature, in the order of its segment settings - edges by role or by fingerprint, sketch curves by sketch name and id. the entries marked as constraints are left out.
		internal static System.Collections.Generic.List<object> Resolve(MacroFeatureData data, AfsSettings s, out string missing)
		{
			missing = null;
			// The selections and their marks come back as parallel arrays, one mark per selection
			// index.
			data.GetSelections3(out object sels, out _, out object marksObj, out _, out _);
			object[] all = sels as object[] ?? new object[0];
			var marks = marksObj as int[];
			// With no mark array, or past its end, an entry counts as boundary.
			object[] objs = all.Where((o, i) => marks == null || i >= marks.Length || marks[i] != ConstraintMark).ToArray();
			var edges = objs.OfType<Edge>().ToList();
			var feats = objs.OfType<Feature>().ToList();
			var sketches = feats.Select(f => f.GetSpecificFeature2()).OfType<Sketch>().ToList();
			// Only the edges among each reference curve's segments are kept.
			var curves = feats.Select(f => f.GetSpecificFeature2()).OfType<ReferenceCurve>().SelectMany(rc => rc.GetSegments() as object[] ?? new object[0]).OfType<Edge>().ToList();
			// The segments whose Item.Segment is false; these are the ones filled from edges.
			var sketched = s.Segments.Where(x => !x.Item.Segment).ToList();
			var result = new System.Collections.Generic.List<object>();
			// when the counts fit, the edges are taken in order, the selected edges before the reference curves' edges; otherwise each is matched by its fingerprint.
			int ei = 0, ci = 0; bool roleway = edges.Count + curves.Count == sketched.Count;
			var pool = edges.Concat(curves).ToList();
			for (int i = 0; i < s.Segments.Count; i++)
			{
				PathItemRef fp = s.Segments[i].Item;
				if (!fp.Segment)
				{
					Edge e = null;
					// In role order the selected edges run out before the reference curves' edges
					// are used.
					if (roleway) e = ei < edges.Count ? edges[ei++] : curves[ci++];
					// otherwise the fingerprint picks it among all the edges.
					else e = pool.FirstOrDefault(c => PathBodies.Matches(PathBodies.Fingerprint(c), fp));
					if (e == null)
					{
						// fp.Length is shown with up to two decimals.
						missing = string.Format("segment {0} (an edge {1:0.##} mm long) is missing — pick the boundary again.", i + 1, fp.Length);
						return null;
					}
					result.Add(e);
				}
				else
				{
					// Falls back to the only selected sketch when none has the recorded name, so a
					// lone renamed sketch still resolves.
					Sketch sk = sketches.FirstOrDefault(x => (x as Feature)?.Name == fp.Sketch) ?? (sketches.Count == 1 ? sketches[0] : null);
					// A curve matches only by its segment type and the first two numbers of its
					// ID.
					SketchSegment curve = sk?.GetSketchSegments() is var ss
						? (ss as object[] ?? new object[0]).OfType<SketchSegment>().FirstOrDefault(g => ((ISketchSegment)g).GetType() == fp.SegType && (g.GetID() as int[]) is { Length: > 1 } id && id[0] == fp.Id0 && id[1] == fp.Id1) : null;
					if (curve == null)
					{
						missing = string.Format("segment {0} (a curve of '{1}') is missing — it was deleted or split; pick the boundary again.", i + 1, fp.Sketch);
						return null;
					}
					result.Add(curve);
				}
			}
			return result;
		}

		// the constraint edges and vertices of a feature, as recorded in its selection set.
		internal static System.Collections.Generic.List<object> ConstraintEntities(MacroFeatureData data)
		{
			data.GetSelections3(out object sels, out _, out object marksObj, out _, out _);
			object[] all = sels as object[] ?? new object[0];
			var marks = marksObj as int[];
			// Without marks, nothing counts as a constraint.
			if (marks == null) return new System.Collections.Generic.List<object>();
			return all.Where((o, i) => i < marks.Length && marks[i] == ConstraintMark && AfsConstraints.IsEntity(o)).ToList();
		}

		// the size memory of a feature - RememberedOf reads it out of a model by feature name, Remembered out of the feature's data.
		internal static string RememberedOf(ModelDoc2 model, string featureName) =>
			(((PartDoc)model).FeatureByName(featureName) as Feature)?.GetDefinition() is MacroFeatureData data ? Remembered(data) : "";
		/// <summary>
		/// Gives an empty string when the parameter is missing, null or cannot be read.
		/// </summary>
		static string Remembered(MacroFeatureData data)
		{
			try { data.GetStringByName(NetParam, out string v); return v ?? ""; }
			catch { return ""; }
		}
		// reads the size memory back through the engine.
		internal static void Recall(string remembered, out int onlyN, out double boost) =>
			Recall(remembered, out onlyN, out boost, out _);
		internal static void Recall(string remembered, out int onlyN, out double boost, out string way)
		{
			// Only forwards to the engine; an empty memory is passed through unchanged.
			AfsEngine.Recall(remembered, out onlyN, out boost, out way);
		}
		// the report line that tells the size a build used.
		static readonly System.Text.RegularExpressions.Regex NetLine = new(@"\| pieces: (\d+) control points a side, edges held ([0-9.eE+\-]+)(?:, built ([a-z+ ]+?))?(?= \||$)");
		// keeps the size that built this boundary, so that a rebuild of an unchanged feature starts from it.
		static void Remember(MacroFeatureData data, string remembered, string info)
		{
			// Example: a report holding "| pieces: 12 control points a side, edges held 0.5, built
			// fast" gives "pieces:12:0.5:fast"; without the ", built" part, "pieces:12:0.5".
			var m = NetLine.Match(info ?? "");
			// the way the answer was built goes in with the size.
			string v = m.Success ? "pieces:" + m.Groups[1].Value + ":" + m.Groups[2].Value + (m.Groups[3].Success ? ":" + m.Groups[3].Value : "") : "";
			// A report without the line gives an empty value, which clears a non-empty memory; an
			// unchanged value leaves the parameter untouched.
			if (v == (remembered ?? "")) return;
			try { data.SetStringByName(NetParam, v); } catch { }
		}

		// names the faces and edges of the new body, so that features built on them find them again after a rebuild: each edge the boundary runs through gets an id by its span and its place along the span, every other edge an id of its own.
		static void Name(MacroFeatureData data, Body2 body, AfsBoundary.Loop loop)
		{
			// Faces get ids 1, 2, 3… in GetFaces order, so the ids hold only while the body's face
			// order does.
			int fid = 0, aid = 0;
			foreach (Face2 f in (object[])body.GetFaces()) data.SetFaceUserId(f, 1, ++fid);
			var all = (body.GetEdges() as object[] ?? new object[0]).OfType<Edge>().ToList();
			// Each boundary edge maps to its span and the sample index of the probe that found it.
			var assigned = new System.Collections.Generic.Dictionary<Edge, (int, int)>();
			for (int si = 0; si < loop.Spans.Count; si++)
			{
				var pts = loop.Spans[si].Samples;
				if (pts.Count == 0) continue;
				// eight probes along each span pick the edges that lie on the boundary.
				for (int probe = 0; probe < 8; probe++)
				{
					// With 100 samples the probes fall at 6, 18, 31, 43, 56, 68, 81 and 93; the
					// Min keeps short spans in range.
					int aj = System.Math.Min(pts.Count - 1, (int)((probe + 0.5) / 8 * pts.Count));
					Vec3 p = pts[aj].Point;
					foreach (Edge e in all)
					{
						if (assigned.TryGetValue(e, out var prev) && !(prev.Item1 == si && prev.Item2 > aj)) continue; // the latest sample along its span wins
						if (e.GetClosestPointOn(p.X, p.Y, p.Z) is not double[] cp || cp.Length < 3) continue;
						// An edge counts when it passes within 1e-5 model units of the sample; the
						// break lets each probe claim at most one edge.
						if (new Vec3(cp[0] - p.X, cp[1] - p.Y, cp[2] - p.Z).Length > 1e-5) continue;
						assigned[e] = (si, aj);
						break;
					}
				}
			}
			// named in the order the boundary runs along each span.
			foreach (var span in assigned.GroupBy(kv => kv.Value.Item1))
			{
				// Ids restart at each span: span 2's third edge along the boundary gets 2 × 1000 +
				// 2 = 2002, which stays unique while a span has fewer than 1000 edges.
				int eid = 0;
				foreach (var kv in span.OrderBy(kv => kv.Value.Item2))
					data.SetEdgeUserId(kv.Key, 2001, span.Key * 1000 + eid++);
			}
			// the edges the boundary doesn't run through get their own ids.
			foreach (var e in all) if (!assigned.ContainsKey(e)) data.SetEdgeUserId(e, 3001, ++aid);
		}
		internal static double AsIs(double v) => v;

		// the edit callback - opens the add-in's dialog over this feature.
		public object Edit(object app, object modelDoc, object feature) => FeatureChecks.Callback("Edit", false,
			delegate { return EditGuarded(app, modelDoc, feature); }, app);

		object EditGuarded(object app, object modelDoc, object feature)
		{
			var f = (Feature)feature;
			var data = (MacroFeatureData)f.GetDefinition();
			data.GetStringByName(SettingsParam, out string xml);
			// Without the add-in instance the user only gets a message; either way the callback
			// returns null.
			if (AddIn.Instance == null)
				((SldWorks)app).SendMsgToUser2("Turn on the VelleRel Suite add-in (Tools > Add-Ins) to edit this feature.", (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
			else AddIn.Instance.EditAfs(((ModelDoc2)modelDoc).GetTitle(), f.Name, xml);
			return null;
		}
		/// <summary>
		/// Returns null for every feature.
		/// </summary>
		public object Security(object app, object modelDoc, object feature) => null;
	}
}
