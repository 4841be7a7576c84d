/*
 * Inserts, edits and rebuilds the fill as a SOLIDWORKS macro feature. Insert expands the picks,
 * turns them into boundary references, checks the hole with FillBoundary.Read, then selects the
 * boundary with marks and inserts the feature. SOLIDWORKS then calls Regenerate, which reads the
 * saved settings, resolves the marked selections back to edges and sketch segments, and builds the
 * surface unless the feature cache or a matching preview already holds it. Reports and errors sit
 * in static dictionaries keyed by feature name, which Insert and Update read right after the
 * rebuild they trigger. A second string parameter remembers the several-faces split that last
 * worked, so later rebuilds can reuse it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SWBody2 = SolidWorks.Interop.sldworks.Body2;
using SWModelDoc = SolidWorks.Interop.sldworks.ModelDoc2;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The fill made as a feature of the model: it keeps its boundary — the edges and sketch curves it was
    /// picked on — as the feature's selections, keeps its settings as a macro-feature string, and rebuilds
    /// from the current model on every regeneration.
    /// </summary>
    [ComVisible(true), Guid("6A2F0E3B-8C41-4D57-9E2A-3B5C7D18F4A6"), ProgId(ProgIdName)]
    public class FillFeature : ISwComFeature
    {
        public const string ProgIdName = "AdvancedSurfaceTools.FilledSurface";
        private const string BaseName = "Advanced Surface";

        /// <summary>
        /// Name of the macro-feature string parameter that holds the settings XML; Insert writes
        /// it, while Regenerate, SettingsOf and Edit read it back.
        /// </summary>
        private const string SettingsParam = "Settings";
        /// <summary>
        /// Name of the second string parameter, which holds the remembered split line. The same
        /// text is also the prefix of that line, as in "net:12:1.5", which Recall checks for.
        /// </summary>
        internal const string NetParam = "net";
        /// <summary>
        /// Latest build report per feature name. A successful rebuild overwrites the entry, and it
        /// is kept under the new key when Renamed runs.
        /// </summary>
        private static readonly Dictionary<string, string> _info = new Dictionary<string, string>();
        /// <summary>
        /// Error of the latest rebuild per feature name. RegenerateCore removes the entry at its
        /// start, so a rebuild that succeeds leaves none.
        /// </summary>
        private static readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
        /// <summary>
        /// Error that outlives later rebuilds. Only Update removes it, so Update can tell why a
        /// modify left the feature unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> _failed = new Dictionary<string, string>();

        /// <summary>Where the time of the last insert went: refs, the check read, select + insert, and each Regenerate.</summary>
        internal static string LastInsertTimes;
        /// <summary>
        /// Matches the several-faces part that Report writes; group 1 is the control-point count
        /// and group 2 the edge factor. It must stay in step with the format string in Report, or
        /// Remember stops finding the split.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NetLine = new System.Text.RegularExpressions.Regex(
            @"\| several faces: (\d+) control points a side, edges held ([0-9.eE+\-]+)");
        /// <summary>
        /// Selection marks. Resolve and ConstraintEntities tell boundary picks from constraint
        /// picks only by mark 4; edges get 1, and every other boundary pick gets 2.
        /// </summary>
        private const int EdgeMark = 1, CurveMark = 2, ConstraintMark = 4;
        /// <summary>
        /// Error of the most recent Fail call. Insert clears it before inserting, so it can explain
        /// a null feature produced by that insert's own rebuild.
        /// </summary>
        private static string _lastError;

        /// <summary>The report of the feature's last build, or null.</summary>
        public static string InfoOf(string feature) => feature != null && _info.TryGetValue(feature, out string s) ? s : null;
        /// <summary>The error the last insert or update hit — to show at once instead of a bare "failed to insert".</summary>
        public static string ErrorOf(string feature) => feature != null && _errors.TryGetValue(feature, out string s) ? s : null;

        /// <summary>
        /// Moves the report and error entries to the feature's new name, so InfoOf and ErrorOf keep
        /// answering after a rename.
        /// </summary>
        internal static void Renamed(string from, string to)
        {
            if (from == null || to == null || from == to) return;
            // Any stale entries under the new name go first, so an unmatched old name leaves
            // nothing from an earlier feature that had the target name.
            _info.Remove(to); _errors.Remove(to);
            if (_info.TryGetValue(from, out string i)) { _info[to] = i; _info.Remove(from); }
            if (_errors.TryGetValue(from, out string e)) { _errors[to] = e; _errors.Remove(from); }
        }

        /// <summary>
        /// The boundary for the fill: picked sketches are broken into their segments (construction geometry
        /// skipped), reference curves into theirs; everything else is kept as picked.
        /// </summary>
        public static List<object> Expand(IEnumerable<object> selection)
        {
            var boundary = new List<object>();
            foreach (object o in selection)
            {
                // GetSpecificFeature2 exposes what kind of feature a pick is. Picks that are not
                // features, such as edges and single sketch segments, give null and are added
                // unchanged at the end.
                object specific = (o as Feature)?.GetSpecificFeature2();
                if (specific is Sketch sketch)
                {
                    // Construction geometry is left out of the boundary. A sketch with no segments
                    // contributes nothing.
                    foreach (SketchSegment seg in (sketch.GetSketchSegments() as object[]) ?? new object[0])
                        if (!seg.ConstructionGeometry) boundary.Add(seg);
                    continue;
                }
                if (specific is ReferenceCurve rc)
                {
                    // A reference curve adds all of its segments in the order the curve reports
                    // them.
                    boundary.AddRange((rc.GetSegments() as object[]) ?? new object[0]);
                    continue;
                }
                boundary.Add(o);
            }
            return boundary;
        }

        /// <summary>
        /// Inserts the fill as a macro feature: the settings go into its parameters, the boundary's edges and
        /// sketches are selected with their marks (edges 1, sketches 2, constraint entities 4). Returns the
        /// inserted feature's name.
        /// </summary>
        public static string Insert(SldWorks app, SWModelDoc model, IList<object> selection, FillSettings s,
            FillContinuity continuity, bool aligned = false, IList<object> constraintEntities = null)
        {
            var t = System.Diagnostics.Stopwatch.StartNew();
            // The timings list is emptied so LastInsertTimes counts only the Regenerate calls this
            // insert triggers.
            lock (RegenerateSeconds) RegenerateSeconds.Clear();
            var boundary = Expand(selection);
            if (boundary.Count == 0) throw new InvalidOperationException("Select the edges or sketch curves around the hole.");
            // Resolve every boundary curve to its reference, then check the hole on those references.
            List<PathItemRef> refs = Refs(boundary);
            double tRefs = t.Elapsed.TotalSeconds;
            // Per-segment settings are reused only when the caller says the boundary is the same
            // and the segment count still matches. Otherwise MatchSegments pairs the settings with
            // the new references.
            if (aligned && s.Segments.Count == refs.Count)
                // The same boundary: keep the per-segment settings, just update the refs.
                for (int i = 0; i < refs.Count; i++) s.Segments[i].Item = refs[i];
            else
            {
                // A brand-new fill with no segment settings yet starts every segment at the chosen
                // continuity.
                if (s.Segments.Count == 0) s.NewSegments = continuity;
                s.MatchSegments(refs);
            }
            // The hole is checked before any selection is touched. A bad boundary therefore throws
            // here with the model's selection unchanged.
            FillBoundary.Loop loop = FillBoundary.Read(boundary, i => s.Segments[i], freeEdgeTension: s.Tension, legs: s.Legs);
            if (loop.Error != null) throw new InvalidOperationException(loop.Error);
            double tCheck = t.Elapsed.TotalSeconds;
            // The XML is taken after the references have been updated, so the saved settings carry
            // the new refs.
            string xmlToSave = s.ToXml();
            model.ClearSelection2(true);
            SelectionMgr selMgr = (SelectionMgr)model.SelectionManager;
            // Builds the SelectData that stamps a mark on each entity selected for the feature.
            SelectData Mark(int m) { SelectData d = selMgr.CreateSelectData(); d.Mark = m; return d; }
            try
            {
                // Feature names already selected. Several segments of one sketch, or a constraint
                // sketch that is also a boundary sketch, are selected only once.
                var selected = new HashSet<string>();
                foreach (object o in selection)
                {
                    // A sketch segment is selected through its sketch.
                    object target = o is SketchSegment seg ? (object)seg.GetSketch() : o;
                    // The mark follows the original pick: edges get 1, and sketch segments,
                    // sketches and reference curves get 2.
                    int type = o is Edge ? EdgeMark : CurveMark;
                    if (target is Sketch sketchItem)
                        target = sketchItem as Feature;
                    string fname = (target as Feature)?.Name;
                    // Only named features are de-duplicated; edges have no feature name and are
                    // always selected.
                    if (fname != null && !selected.Add(fname)) continue;
                    bool ok = target is Entity ent ? ent.Select4(true, Mark(type))
                        : target is Feature feat && feat.Select2(true, type);
                    if (!ok) throw new InvalidOperationException("Could not select the boundary for the feature.");
                }
                // The constraints' whole sketches are selected too; the add-in absorbs them into the feature afterwards.
                foreach (string q in s.Constraints.Where(c => !c.IsEntity).Select(c => c.Sketch).Distinct())
                {
                    if (!selected.Add(q)) continue;
                    if (!(((PartDoc)model).FeatureByName(q) is Feature qf && qf.Select2(true, CurveMark)))
                        throw new InvalidOperationException("Could not select the constraint sketch '" + q + "' for the feature.");
                }
                // Only the passed entities that FillConstraints.IsEntity accepts are kept. Their
                // count must equal the settings' entity constraints, or the rebuild would silently
                // drop one.
                var constraintItems = (constraintEntities ?? new object[0]).Where(FillConstraints.IsEntity).ToList();
                // Every constraint edge / vertex must be pickable again, or the feature would build without it.
                if (constraintItems.Count != s.Constraints.Count(c => c.IsEntity))
                    throw new InvalidOperationException("The constraint edges / vertices could not be found for the feature — pick them again.");
                foreach (Entity q in constraintItems.Cast<Entity>())
                    if (!q.Select4(true, Mark(ConstraintMark)))
                        throw new InvalidOperationException("Could not select a constraint edge / vertex for the feature.");
                _lastError = null;
                // Both parameters are strings. The split parameter starts empty, so the first
                // rebuild does a full solve.
                var feature = (Feature)model.FeatureManager.InsertMacroFeature3(BaseName, ProgIdName, null,
                    new[] { SettingsParam, NetParam },
                    new[] { 0, 0 }, new[] { xmlToSave, "" }, null, null, null, AddIn.FeatureIcons(9), 0);
                if (feature == null) throw new InvalidOperationException(_lastError ?? "SOLIDWORKS did not create the feature (is the add-in registered?).");
                // The insert has already run Regenerate, so an error recorded for the new name
                // means the feature exists but failed to build.
                string err = ErrorOf(feature.Name);
                // Written before the error check, so the timings are available even when the
                // insert throws.
                LastInsertTimes = string.Format("refs {0:0.00} s, check read {1:0.00} s, select + insert {2:0.00} s (Regenerate {3} ×: {4} s)",
                    tRefs, tCheck - tRefs, t.Elapsed.TotalSeconds - tCheck, RegenerateSeconds.Count,
                    string.Join(" + ", RegenerateSeconds.Select(x => x.ToString("0.00"))));
                if (err != null) throw new InvalidOperationException("'" + feature.Name + "': " + err);
                // Runs only after a successful build, which is why a failed insert leaves the
                // constraint sketches where they were.
                FeatureChecks.AbsorbSketches(model, feature.Name);
                return feature.Name;
            }
            finally
            {
                // Don't leave the boundary picks behind.
                model.ClearSelection2(true);
            }
        }

        /// <summary>One boundary reference per pick: an edge is fingerprinted, a sketch segment is read for its reference.</summary>
        public static List<PathItemRef> Refs(IEnumerable<object> objects)
            => objects.Select(o => o is Edge e ? PathBodies.Fingerprint(e) : (o as SketchSegment) is SketchSegment sg ? PathBodies.ReadSegment(sg, 0)?.Ref : null)
                .Select(r => r ?? throw new InvalidOperationException("A selected curve could not be read.")).ToList();

        /// <summary>The feature's boundary again, as persist references — the picks a reopened cursor shows.
        /// `missing` names references that no longer resolve, instead of failing.</summary>
        public static List<byte[]> ReadBoundary(SWModelDoc model, string featureName, FillSettings s,
            out string missing, out List<byte[]> constraintEntities)
        {
            // The definition is cast to MacroFeatureData directly, so a name that belongs to
            // another kind of feature throws here.
            var data = (MacroFeatureData)(((PartDoc)model).FeatureByName(featureName) as Feature
                ?? throw new InvalidOperationException("'" + featureName + "' no longer exists.")).GetDefinition();
            constraintEntities = new List<byte[]>();
            // The saved selections can only be read between AccessSelections and
            // ReleaseSelectionAccess; the finally block always releases them.
            if (!data.AccessSelections(model, null)) throw new InvalidOperationException("Cannot read the boundary of '" + featureName + "'.");
            try
            {
                // Constraint entities are converted first, so they are returned even when the
                // boundary itself cannot be resolved.
                constraintEntities = ConstraintEntities(data).Select(o => model.Extension.GetPersistReference3(o) as byte[]).ToList();
                List<object> items = Resolve(data, s, out missing);
                // When Resolve reports a missing segment it returns null, and the result is null
                // with `missing` set.
                return items?.Select(o => model.Extension.GetPersistReference3(o) as byte[]).ToList();
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        /// <summary>Rewrites the feature's saved settings and rebuilds it.</summary>
        public static void Update(SWModelDoc model, string featureName, FillSettings s)
        {
            var feature = ((PartDoc)model).FeatureByName(featureName) as Feature
                ?? throw new InvalidOperationException("'" + featureName + "' no longer exists.");
            var data = (MacroFeatureData)feature.GetDefinition();
            // The edited settings are written before Modify, and Modify's rebuild reads them.
            data.SetStringByName(SettingsParam, s.ToXml());
            // The remembered split is cleared, so the rebuild does not reuse a split found for the
            // old settings.
            try { data.SetStringByName(NetParam, ""); } catch (Exception) { }
            _failed.Remove(feature.Name);   // an edit is to try again, not to keep an error line pinned
            // Modify runs the rebuild. On failure the reason comes from _failed, then the current
            // error, then a generic message.
            if (!FeatureChecks.Modify(feature, data, model))
                throw new InvalidOperationException(_failed.TryGetValue(feature.Name, out string why)
                    ? "'" + feature.Name + "' stays as it was: " + why : ErrorOf(feature.Name) ?? "Could not update '" + feature.Name + "'.");
            // Modify may succeed while the rebuild still reports an error, so that error is
            // checked separately.
            string err = ErrorOf(feature.Name);
            if (err != null) throw new InvalidOperationException("'" + feature.Name + "': " + err);
        }

        /// <summary>The settings the feature was made with, for reopening its cursor — null when there's no such feature.</summary>
        public static FillSettings SettingsOf(SWModelDoc model, string featureName)
        {
            var feature = ((PartDoc)model).FeatureByName(featureName) as Feature;
            // Null when the name is unknown or does not belong to a macro feature.
            if (!(feature?.GetDefinition() is MacroFeatureData data)) return null;
            data.GetStringByName(SettingsParam, out string xml);
            return FillSettings.FromXml(xml);
        }

        /// <summary>
        /// Records the message in all three stores and returns the text that goes back to
        /// SOLIDWORKS as the rebuild's result in place of a body.
        /// </summary>
        private static string Fail(string name, string message, Exception ex = null)
        {
            Log.Warn(BaseName, "'" + name + "': " + message, ex);
            _errors[name] = message;
            _failed[name] = message;
            _lastError = message;
            return BaseName + ": " + message;
        }

        public object Regenerate(object app, object modelDoc, object feature)
            => FeatureChecks.Callback("Regenerate", true, () => RegenerateGuarded(app, modelDoc, feature));

        private object RegenerateGuarded(object app, object modelDoc, object feature)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The finally block times failed rebuilds too. Past 50 entries the list is emptied
            // first, so it never holds more than 51.
            try { return RegenerateCore(app, modelDoc, feature); }
            finally { lock (RegenerateSeconds) { if (RegenerateSeconds.Count > 50) RegenerateSeconds.Clear(); RegenerateSeconds.Add(sw.Elapsed.TotalSeconds); } }
        }
        internal static readonly List<double> RegenerateSeconds = new List<double>();
        /// <summary>
        /// Names of recently rebuilt features, in call order, capped at about 200 by dropping the
        /// oldest.
        /// </summary>
        internal static readonly List<string> Regenerated = new List<string>();

        private object RegenerateCore(object app, object modelDoc, object feature)
        {
            var fd = (Feature)feature;
            string name = fd.Name;
            lock (Regenerated) { if (Regenerated.Count > 200) Regenerated.RemoveAt(0); Regenerated.Add(name); }
            // Clears the previous error up front; any failure below sets it again through Fail.
            _errors.Remove(name);
            var data = (MacroFeatureData)fd.GetDefinition();
            FeatureChecks.MarkProviderInRebuild(data);
            try
            {
                data.GetStringByName(SettingsParam, out string xml);
                var s = FillSettings.FromXml(xml);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Boundary objects come back in the settings' segment order, which the index
                // lambda given to FillBoundary.Read relies on.
                List<object> objects = Resolve(data, s, out string missing);
                if (missing != null) return Fail(name, missing);
                FillBoundary.Loop loop = FillBoundary.Read(objects, i => s.Segments[i], freeEdgeTension: s.Tension, legs: s.Legs);
                if (loop.Error != null) return Fail(name, loop.Error);
                string cErr;
                List<FillConstraint> constraints = FillConstraints.Read(s.Constraints, q => ((PartDoc)modelDoc).FeatureByName(q) as Feature, ConstraintEntities(data), out cErr);
                if (cErr != null) return Fail(name, cErr);
                double tRead = sw.Elapsed.TotalSeconds;
                Modeler modeler = (Modeler)((SldWorks)app).GetModeler();
                FillOptions o = s.Options();
                // The seed point comes from the boundary loop and the ShapeFrom setting, and is
                // set before the remembered split is applied.
                o.SeedAt = FillBoundary.Surrounding(loop, s.ShapeFrom);
                // A remembered several-faces split that still checks out skips the whole-plane solve at once.
                string remembered = Remembered(data);
                string sig = Signature(s, loop, constraints);
                // Only a "missed" line needs the signature. A "net" line sets NetN and NetBoost,
                // and a rebuild whose settings are unchanged then starts from the split that
                // worked last time.
                Recall(remembered, o, () => sig);
                // Identical inputs (same boundary, settings, constraints) rebuild the same body: take it from the feature cache.
                string cacheKey = CacheKey((SWModelDoc)modelDoc, name, xml, loop, constraints);
                List<SWBody2> hit = FeatureCache.Get(modeler, cacheKey, out string hitReport);
                // A hit counts only with exactly one body and a stored report, because the report
                // becomes this feature's info line.
                if (hit != null && hit.Count == 1 && hitReport != null)
                {
                    _info[name] = hitReport + string.Format(" | from the last build (read {0:0.00} s)", tRead);
                    // A hit still refreshes the remembered split from the cached report, so the
                    // parameter stays in step with the body returned.
                    Remember(data, remembered, hitReport, () => sig);
                    Name(data, hit[0]);
                    return hit[0];
                }
                // The preview's body is accepted only when its HandoffXml text matches this
                // feature's.
                List<SWBody2> handoff = PreviewHandoff.Take<string>(modeler, BaseName, (SWModelDoc)modelDoc, name,
                    () => HandoffXml(s, loop, constraints), null, null, out string handoffReport);
                if (handoff != null && handoff.Count == 1 && handoff[0] != null && handoffReport != null)
                {
                    // The preview of this exact fill built the surface already: one build instead of two for the insert.
                    _info[name] = handoffReport + " | the preview's build";
                    Remember(data, remembered, handoffReport, () => sig);
                    // The preview body is stored under the feature's cache key, and the body that
                    // PutAndTake returns is what goes to SOLIDWORKS.
                    SWBody2 taken = FeatureCache.PutAndTake(modeler, cacheKey, handoff, _info[name], false)[0];
                    Name(data, taken);
                    return taken;
                }
                FillBuilder.Output output = FillBuilder.Build(modeler, loop, o, constraints);
                // A build that reports no error but gives no body is still a failure.
                if (output.Error != null || output.Body == null) return Fail(name, output.Error ?? "no surface was made.");
                _info[name] = Report(output, o, loop, tRead);
                Remember(data, remembered, _info[name], () => sig);
                SWBody2 body = FeatureCache.PutAndTake(modeler, cacheKey, new List<SWBody2> { output.Body }, _info[name], false)[0];
                Name(data, body);
                return body;
            }
            catch (Exception ex) { return Fail(name, ex.Message, ex); }
        }

        /// <summary>
        /// Gaps are in metres and shown in µm; for example, GapMaxM 2.5e-6 prints as "2.5 µm". "✗"
        /// marks a build that missed its targets. The several-faces part uses invariant culture and
        /// round-trip format so Remember and Recall can parse the number back exactly.
        /// </summary>
        internal static string Report(FillBuilder.Output output, FillOptions o, FillBoundary.Loop loop, double readSeconds)
            => output.Summary(o) + " | on the body: " + string.Join("; ", output.Measures.Select(m =>
                   $"{m.Name} gap {m.GapMaxM * 1e6:0.###} µm, angle {m.AngleMaxDeg:0.####}°, curvature {m.CurvatureMaxPct:0.##} %"))
               + string.Concat(output.ConstraintMeasures.Select(m => $"; {m.Name} gap {m.GapMaxM * 1e6:0.###} µm"))
               + string.Concat(output.SeamMeasures.Select(m => $"; {m.Name} gap {m.GapMaxM * 1e6:0.###} µm, angle {m.AngleMaxDeg:0.####}°"))
               + (output.Passed ? "" : " ✗")
               + (loop.Notes.Count > 0 ? " | " + string.Join(" ", loop.Notes) : "")
               + (output.Core.Warnings.Count > 0 ? " | " + string.Join(" ", output.Core.Warnings) : "")
               + (output.Trim != "" ? " | trim: " + output.Trim : "")
               + (output.NetN > 0 ? string.Format(CultureInfo.InvariantCulture,
                  " | several faces: {0} control points a side, edges held {1:R}", output.NetN, output.NetBoost) : "")
               + string.Format(" | times: read {0:0.00} s, solve {1:0.00} s, sheet {2:0.00} s, measure {3:0.00} s",
                  readSeconds, output.SolveSeconds, output.SheetSeconds, output.MeasureSeconds);

        /// <summary>The text a preview and the feature compare to hand a built surface over: the settings without their
        /// references, plus per span its condition, reference, sample count, length and first and last sample in mm,
        /// and per constraint its point count, length and first point.</summary>
        internal static string HandoffXml(FillSettings s, FillBoundary.Loop loop, IList<FillConstraint> constraints)
        {
            // A round trip through XML makes a copy, so blanking the references below leaves the
            // caller's settings untouched.
            FillSettings bare = FillSettings.FromXml(s.ToXml());
            foreach (FillSegmentSetting g in bare.Segments)
            {
                // References differ between a preview's picks and the feature's selections. They
                // are blanked here and the geometry below is compared instead.
                g.Item = new PathItemRef();
                g.ReferenceFace = "";
            }
            bare.Constraints = bare.Constraints.Select(r => new FillConstraintRef
                { Strength = r.Strength, HeightMm = r.HeightMm, Taper = r.Taper, Reach = r.Reach, Profile = r.Profile }).ToList();
            // Points are in metres and the length is returned in mm; two points 0.01 m apart give
            // 10.
            double Len(IList<Vec3> pts)
            {
                double len = 0;
                for (int k = 1; k < pts.Count; k++) len += (pts[k] - pts[k - 1]).Length;
                return len * 1000;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Writes a point in mm with two decimals, so differences under 0.005 mm do not change
            // the text.
            string P(Vec3 p) => string.Format(inv, "{0:0.00},{1:0.00},{2:0.00}", p.X * 1000, p.Y * 1000, p.Z * 1000);
            var text = new StringBuilder(bare.ToXml());
            foreach (FillSpan sp in loop.Spans)
            {
                List<Vec3> pts = sp.Samples.Select(x => x.Point).ToList();
                text.Append(string.Format(inv, "|{0} {1} {2} {3:0.00} {4} {5}", sp.Applied, sp.Reference, pts.Count, Len(pts),
                    pts.Count > 0 ? P(pts[0]) : "", pts.Count > 0 ? P(pts[pts.Count - 1]) : ""));
            }
            foreach (FillConstraint c in constraints ?? new FillConstraint[0])
                text.Append(string.Format(inv, "|c {0} {1:0.00} {2}", c.Points.Count, Len(c.Points), c.Points.Count > 0 ? P(c.Points[0]) : ""));
            return text.ToString();
        }

        /// <summary>The key the feature's final body is cached under: the feature, the settings, the boundary's
        /// reference faces, and the boundary and constraint samples.</summary>
        internal static string CacheKey(SWModelDoc doc, string name, string xml, FillBoundary.Loop loop,
            IList<FillConstraint> constraints)
        {
            var ss = loop.Segments.Where(g => g.Reference != null).Select(g => g.Reference).ToList();
            // Per span: every sample's coordinates, then its condition, influence, loop and sample
            // count. A NaN ends each constraint's points, so the points [a,b][c] and [a][b,c] give
            // different sequences.
            IEnumerable<double> ints = loop.Spans.SelectMany(sp => sp.Samples
                        .SelectMany(x => new[] { AsIs(x.Point.X), AsIs(x.Point.Y), AsIs(x.Point.Z) }).Concat(new[] { (double)sp.Applied, sp.Influence, sp.Loop, sp.Samples.Count }))
                    .Concat(constraints.SelectMany(c => c.Points.SelectMany(p => new[] { AsIs(p.X), AsIs(p.Y), AsIs(p.Z) }).Concat(new[] { double.NaN })));
            return FeatureCache.Key(doc, name, xml, ss, null, ints);
        }
        internal static double AsIs(double v) => v;

        /// <summary>The boundary for the regenerate, in the saved settings' segment order: edges from the feature's
        /// selections, sketch segments found by their ids on the selected sketches. `missing` when a reference is gone.</summary>
        internal static List<object> Resolve(MacroFeatureData data, FillSettings s, out string missing)
        {
            missing = null;
            // Marks run parallel to the selection objects. When marks are absent or shorter, the
            // extra objects count as boundary.
            data.GetSelections3(out object objs, out object types, out object markObj, out object _, out object _);
            int[] marks = markObj as int[];
            object[] boundary = ((objs as object[]) ?? new object[0])
                .Where((o, i) => marks == null || i >= marks.Length || marks[i] != ConstraintMark).ToArray();
            List<Edge> edges = boundary.OfType<Edge>().ToList();
            List<Feature> features = boundary.OfType<Feature>().ToList();
            List<Sketch> sketches = features.Select(f => f.GetSpecificFeature2()).OfType<Sketch>().ToList();
            List<Edge> curveEdges = features.Select(f => f.GetSpecificFeature2()).OfType<ReferenceCurve>()
                .SelectMany(rc => (rc.GetSegments() as object[] ?? new object[0]).OfType<Edge>()).ToList();
            // Edge-type settings are counted apart from sketch-segment settings to decide how
            // edges are matched.
            List<FillSegmentSetting> segments = s.Segments.Where(x => !x.Item.Segment).ToList();
            var loopItems = new List<object>();
            int ei = 0, ri = 0;
            // With as many edges as edge settings, edges are taken by position, plain edges before
            // reference-curve edges. Otherwise each setting takes the first edge whose fingerprint
            // matches.
            bool everySegment = edges.Count + curveEdges.Count == segments.Count;
            List<Edge> all = edges.Concat(curveEdges).ToList();
            for (int i = 0; i < s.Segments.Count; i++)
            {
                PathItemRef sp = s.Segments[i].Item;
                if (!sp.Segment)
                {
                    Edge e = null;
                    if (everySegment)
                        // As many edges as edge segments: take them in turn, the edges first.
                        e = ei < edges.Count ? edges[ei++] : curveEdges[ri++];
                    else e = all.FirstOrDefault(c => PathBodies.Matches(PathBodies.Fingerprint(c), sp));
                    // For example, a missing third edge 12.5 mm long reads "segment 3 (an edge
                    // 12.5 mm long) is missing".
                    if (e == null) { missing = string.Format("segment {0} (an edge {1:0.##} mm long) is missing — pick the boundary again.",
                                         i + 1, sp.Length); return null; }
                    loopItems.Add(e);
                    continue;
                }
                // The sketch is found by its saved name. If the name does not match and only one
                // sketch is selected, that sketch is used.
                Sketch sketch = sketches.FirstOrDefault(x => (x as Feature)?.Name == sp.Sketch) ?? (sketches.Count == 1 ? sketches[0] : null);
                // A segment must match the saved runtime type and the first two numbers of its ID.
                SketchSegment seg = (sketch?.GetSketchSegments() as object[] ?? new object[0]).OfType<SketchSegment>()
                                         .FirstOrDefault(g => g.GetType() == sp.SegType && g.GetID() is int[] a && a.Length > 1 && a[0] == sp.Id0 && a[1] == sp.Id1);
                if (seg == null) { missing = string.Format("segment {0} (a curve of '{1}') is missing — it was deleted or split; pick the boundary again.",
                                       i + 1, sp.Sketch); return null; }
                loopItems.Add(seg);
            }
            return loopItems;
        }

        /// <summary>
        /// The constraint's edges / vertices out of the saved selections, in the order they were picked —
        /// those carrying the constraint mark Insert gave them.
        /// </summary>
        internal static List<object> ConstraintEntities(MacroFeatureData data)
        {
            data.GetSelections3(out object selections, out object _, out object marks, out object _, out object _);
            var sel = selections as object[] ?? new object[0];
            // Without a mark array no entity can be told apart as a constraint, so none is
            // returned.
            if (!(marks is int[] m)) return new List<object>();
            return sel.Where((o, i) => i < m.Length && m[i] == ConstraintMark && FillConstraints.IsEntity(o)).ToList();
        }

        /// <summary>The several-faces line the feature was built with (next to the settings) — a reopened cursor
        /// finds its last working split under this.</summary>
        internal static string RememberedOf(SWModelDoc model, string featureName)
            => (((PartDoc)model).FeatureByName(featureName) as Feature)?.GetDefinition() is MacroFeatureData data ? Remembered(data) : "";

        private static string Remembered(MacroFeatureData data)
        {
            // Any failure reading the parameter gives an empty line, which Recall ignores.
            try { data.GetStringByName(NetParam, out string v); return v ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>A remembered split (Remembered) overrides the boundary-wide defaults, so a rebuild doesn't redo the
        /// whole-plane build. A "missed" note is only honored while the boundary reads as it did then.</summary>
        internal static void Recall(string remembered, FillOptions o, Func<string> signature)
        {
            if (string.IsNullOrEmpty(remembered)) return;
            CultureInfo inv = CultureInfo.InvariantCulture;
            string[] f = remembered.Split(':');
            // A "net" line needs a positive whole count and a positive factor; for example,
            // "net:12:1.5" sets NetN 12 and NetBoost 1.5.
            if (f.Length == 3 && f[0] == NetParam && int.TryParse(f[1], out int n) && n > 0
                && double.TryParse(f[2], NumberStyles.Float, inv, out double b) && b > 0) { o.NetN = n; o.NetBoost = b; return; }
            // A "missed" line sets NetSkip only while the inputs hash to the same signature as
            // when it was written.
            if (f.Length == 2 && f[0] == "missed" && f[1] == signature()) o.NetSkip = true;
        }

        private static void Remember(MacroFeatureData data, string remembered, string info, Func<string> signature)
        {
            string line = "";
            System.Text.RegularExpressions.Match m = NetLine.Match(info ?? "");
            // "| several faces: 12 control points a side, edges held 1.5" becomes "net:12:1.5". A
            // report that mentions neither outcome writes an empty line.
            if (m.Success) line = NetParam + ":" + m.Groups[1].Value + ":" + m.Groups[2].Value;
            else if ((info ?? "").Contains("A second try as several faces did not meet the targets either.")) line = "missed:" + signature();
            // The parameter is written only when the line changes.
            if (line == (remembered ?? "")) return;
            try { data.SetStringByName(NetParam, line); } catch (Exception) { }
        }

        /// <summary>What a remembered result depended on: FNV-1a over the handoff text of the settings, the boundary
        /// read and the constraints.</summary>
        internal static string Signature(FillSettings s, FillBoundary.Loop loop, IList<FillConstraint> constraints)
        {
            // 64-bit FNV-1a: XOR each UTF-16 character into the hash, then multiply by the prime
            // with wraparound; the result prints as 16 hex digits.
            ulong h = 14695981039346656037UL;
            string t = HandoffXml(s, loop, constraints);
            for (int i = 0; i < t.Length; i++) { h ^= t[i]; h *= 1099511628211UL; }
            return h.ToString("x16");
        }

        /// <summary>
        /// Faces and edges are numbered in the order the body lists them, faces from 1 and edges
        /// from 1, so references to them can be found again after a rebuild.
        /// </summary>
        private static void Name(MacroFeatureData data, SWBody2 body)
        {
            int n = 0, e = 0;
            foreach (Face2 f in (object[])body.GetFaces()) data.SetFaceUserId(f, 1, ++n);
            foreach (Edge edge in body.GetEdges() as object[] ?? new object[0]) data.SetEdgeUserId(edge, 1001, ++e);
        }

        public object Edit(object app, object modelDoc, object feature)
            => FeatureChecks.Callback("Edit", false, () => EditGuarded(app, modelDoc, feature), app);

        /// <summary>
        /// Only opens the add-in's editor and returns null; nothing is changed here.
        /// </summary>
        private object EditGuarded(object app, object modelDoc, object feature)
        {
            var fd = (Feature)feature;
            string xml;
            var data = (MacroFeatureData)((Feature)fd).GetDefinition();
            data.GetStringByName(SettingsParam, out xml);
            // Without a running add-in instance, the user only gets a message.
            if (AddIn.Instance == null)
                ((SldWorks)app).SendMsgToUser2("Turn on the VelleRel Suite add-in (Tools > Add-Ins) to edit this feature.", (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
            else AddIn.Instance.EditFill(((ModelDoc2)modelDoc).GetTitle(), fd.Name, xml);
            return null;
        }

        public object Security(object app, object modelDoc, object feature) => null;
        /// <summary>
        /// The same name the rebuild passes to PreviewHandoff.Take.
        /// </summary>
        internal const string HandoffTool = BaseName;
    }
}
