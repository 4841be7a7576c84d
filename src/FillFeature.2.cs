using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using Feature = SolidWorks.Interop.sldworks.Feature;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The filled surface COM feature. A true SOLIDWORKS macro feature: the selected boundary
    /// persisted as edge references, the settings as one XML string, and the surface recalculated
    /// with the part on every rebuild — move the neighbouring edges and it follows. Edit reopens
    /// this add-in's fill panel.
    /// </summary>
    [ComVisible(true)]
    [Guid("6A2F0E3B-8C41-4D57-9E2A-3B5C7D18F4A6")]
    [ProgId(ProgIdName)]
    public class FillFeature : ISwComFeature
    {
        public const string ProgIdName = "AdvancedSurfaceTools.FilledSurface";

        private const string BaseName = "Advanced Surface";
        private const string SettingsParam = "Settings";
        private const int EdgeMark = 1;
        private const int CurveMark = 2;
        private const int ConstraintMark = 4; // match entities: edges and vertices

        internal const string HandoffTool = "Advanced Surface";

        private static readonly Dictionary<string, string> _info = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> _errors = new Dictionary<string, string>();

        /// <summary>What the last regenerate produced — for the status line and the tests.</summary>
        public static string InfoOf(string feature) => feature != null && _info.TryGetValue(feature, out var s) ? s : null;

        /// <summary>Why the last regenerate failed, if it did. Not an exception — rolling back the feature tree crawled.</summary>
        public static string ErrorOf(string feature) => feature != null && _errors.TryGetValue(feature, out var s) ? s : null;

        /// <summary>The feature was renamed — carry its reports.</summary>
        internal static void Renamed(string from, string to)
        {
            if (from == null || to == null || from == to) return;
            // Any reports already stored under the new name are stale, so they are dropped before
            // the carried ones replace them.
            _info.Remove(to);
            _errors.Remove(to);
            if (_info.TryGetValue(from, out var i)) { _info[to] = i; _info.Remove(from); }
            if (_errors.TryGetValue(from, out var e)) { _errors[to] = e; _errors.Remove(from); }
        }

        /// <summary>
        /// A selection holding a whole sketch stands for its free (non-construction) curves; a
        /// reference curve stands for its segments.
        /// </summary>
        public static List<object> Expand(IEnumerable<object> selection)
        {
            var list = new List<object>();
            foreach (var o in selection)
            {
                var owner = (o as Feature)?.GetSpecificFeature2();
                if (owner is Sketch sketch)
                {
                    // Construction geometry is skipped because it is not part of the boundary a
                    // sketch stands for.
                    foreach (SketchSegment g in sketch.GetSketchSegments() as object[] ?? new object[0])
                    {
                        if (!g.ConstructionGeometry) list.Add(g);
                    }
                }
                else if (owner is ReferenceCurve reference)
                {
                    list.AddRange(reference.GetSegments() as object[] ?? new object[0]);
                }
                else
                {
                    list.Add(o);
                }
            }
            return list;
        }

        /// <summary>
        /// Insert the feature over an already-validated boundary. The entities are stamped with marks
        /// so the feature reads the same references on every regenerate.
        /// </summary>
        /// <param name="aligned">
        /// The read-out shapes are already in the boundary's order and nothing has moved (the
        /// PropertyManager path) — match by position and skip the translation search and the write-
        /// back. The macro path keeps searching, in case the boundary was re-picked out of order.
        /// </param>
        public static string Insert(
            SldWorks app,
            ModelDoc2 model,
            IList<object> selection,
            FillSettings s,
            FillContinuity continuity,
            bool aligned = false,
            IList<object> constraintEntities = null)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The regenerate timings are cleared so that the timing line below counts only the
            // regenerates this insert triggers.
            lock (RegenerateSeconds) RegenerateSeconds.Clear();
            var stamped = Expand(selection);
            if (stamped.Count == 0) throw new System.InvalidOperationException("Select the edges or sketch curves around the hole.");

            var refs = Refs(stamped);
            var tRefs = watch.Elapsed.TotalSeconds;

            // The position match is used only when the counts agree. Otherwise it drops to the
            // search in MatchSegments, even when the caller asked for the aligned path.
            if (aligned && s.Segments.Count == refs.Count)
            {
                for (var i = 0; i < refs.Count; i++) s.Segments[i].Item = refs[i];
            }
            else
            {
                // A fresh settings object has no segments, so the chosen continuity becomes the
                // default for every segment MatchSegments creates.
                if (s.Segments.Count == 0) s.NewSegments = continuity;
                s.MatchSegments(refs);
            }

            // The boundary is read once before anything is selected. A bad loop then throws with
            // the selection untouched, instead of leaving behind a feature that fails on its first
            // regenerate.
            var probe = FillBoundary.Read(stamped, i => s.Segments[i], null, s.Tension, s.Legs);
            if (probe.Error != null) throw new System.InvalidOperationException(probe.Error);
            var tCheck = watch.Elapsed.TotalSeconds;

            var xml = s.ToXml();

            model.ClearSelection2(true);
            var selMgr = (SelectionMgr)model.SelectionManager;
            try
            {
                SelectData Mark(int m)
                {
                    var d = selMgr.CreateSelectData();
                    d.Mark = m;
                    return d;
                }

                var done = new HashSet<string>();
                // The original selection is stamped, not the expanded list. A whole sketch or
                // reference curve is selected as its feature, and the curves inside it are not
                // stamped one by one.
                foreach (var o in selection)
                {
                    // A sketch curve stands for the sketch that holds it.
                    var made = o is SketchSegment seg ? seg.GetSketch() : o;
                    var mark = o is Edge ? EdgeMark : CurveMark;
                    if (made is Sketch sk) made = sk as Feature;
                    var owner = (made as Feature)?.Name;
                    // Several curves of one sketch must select the sketch only once. A second
                    // Select2 with append would add a duplicate selection.
                    if (owner != null && !done.Add(owner)) continue;
                    var selected = made switch
                    {
                        Entity entity => entity.Select4(true, Mark(mark)),
                        Feature f => f.Select2(true, mark),
                        _ => false
                    };
                    if (!selected) throw new System.InvalidOperationException("Could not select the boundary for the feature.");
                }

                // The constraint sketches stand on the model too — select them so an edit in that
                // sketch makes the feature remake, and so the feature's own selections cover them.
                foreach (var f in s.Constraints.Where(c => !c.IsEntity).Select(c => c.Sketch).Distinct())
                {
                    // The shared set means a constraint sketch that is also a boundary sketch is
                    // not selected twice. Its existing CurveMark selection covers it.
                    if (done.Add(f) && !(((PartDoc)model).FeatureByName(f) is Feature cf && cf.Select2(true, CurveMark)))
                        throw new System.InvalidOperationException($"Could not select the constraint sketch '{f}' for the feature.");
                }

                // The constraint entities picked from the model: stamped with a match mark, so the
                // feature reads them from what the user picked, not by guessing the sketch.
                var constraintMarks = (constraintEntities ?? new object[0]).Where(FillConstraints.IsEntity).ToList();
                // Every entity constraint in the settings needs exactly one picked entity. A count
                // mismatch would shift which constraint reads which entity.
                if (constraintMarks.Count != s.Constraints.Count(c => c.IsEntity))
                    throw new System.InvalidOperationException("The constraint edges / vertices could not be found for the feature — pick them again.");
                foreach (var c in constraintMarks.Cast<Entity>())
                {
                    if (!c.Select4(true, Mark(ConstraintMark)))
                        throw new System.InvalidOperationException("Could not select a constraint edge / vertex for the feature.");
                }

                // This is cleared so that a null result reports the failure from this insert's own
                // regenerate, not one left over from earlier.
                _lastError = null;
                var feature = model.FeatureManager.InsertMacroFeature3(
                    BaseName, ProgIdName, null, new[] { SettingsParam }, new[] { 0 },
                    new[] { xml }, null, null, null, AddIn.FeatureIcons(IconSet.Fill), 0);
                if (feature == null) throw new System.InvalidOperationException(_lastError ?? "SOLIDWORKS did not create the feature (is the add-in registered?).");
                var created = (Feature)feature;
                // InsertMacroFeature3 runs a regenerate inside the call. A failure there leaves a
                // created feature with an error recorded, not a null feature.
                var error = ErrorOf(created.Name);
                LastInsertTimes = $"refs {tRefs:0.00} s, check read {tCheck - tRefs:0.00} s, select + insert {watch.Elapsed.TotalSeconds - tCheck:0.00} s"
                    + $" (Regenerate {RegenerateSeconds.Count} ×: {string.Join(" + ", RegenerateSeconds.Select(x => x.ToString("0.00")))} s)";
                if (error != null) throw new System.InvalidOperationException($"'{created.Name}': {error}");
                FeatureChecks.AbsorbSketches(model, created.Name);
                return created.Name;
            }
            finally
            {
                // The selection is cleared even on failure, so stamped marks never leak into the
                // user's next command.
                model.ClearSelection2(true);
            }
        }

        /// <summary>How long the last Insert took, in its stages — for the timing log and the tests.</summary>
        internal static string LastInsertTimes;

        /// <summary>Timings of the last regenerates — for the tests.</summary>
        internal static readonly List<double> RegenerateSeconds = new List<double>();
        /// <summary>The regenerated features in order — for the tests and the trace.</summary>
        internal static readonly List<string> Regenerated = new List<string>();

        /// <summary>The boundary references of the picked edges and sketch curves, in order.</summary>
        public static List<PathItemRef> Refs(IEnumerable<object> objects) =>
            objects.Select(o =>
                    (o is Edge edge ? PathBodies.Fingerprint(edge) : (o as SketchSegment) is { } seg ? PathBodies.ReadSegment(seg)?.Ref : null)
                    ?? throw new System.InvalidOperationException("A selected curve could not be read."))
                .ToList();

        /// <summary>The boundary recorded in a macro feature: its entities plus the settings.</summary>
        public static List<byte[]> ReadBoundary(ModelDoc2 model, string featureName, FillSettings s, out string missing, out List<byte[]> constraintEntities)
        {
            var feature = ((PartDoc)model).FeatureByName(featureName) as Feature
                          ?? throw new System.InvalidOperationException($"'{featureName}' no longer exists.");
            var data = (MacroFeatureData)feature.GetDefinition();
            constraintEntities = new List<byte[]>();
            // A failed access has nothing to release, so it throws before the try block. Once the
            // try is entered, access is always released.
            if (!data.AccessSelections(model, null)) throw new System.InvalidOperationException($"Cannot read the boundary of '{featureName}'.");
            try
            {
                constraintEntities = ConstraintEntities(data).Select(o => model.Extension.GetPersistReference3(o) as byte[]).ToList();
                // A missing boundary makes Resolve return null, so the result is null and the
                // reason is left in the missing parameter.
                return Resolve(data, s, out missing)?.Select(o => model.Extension.GetPersistReference3(o) as byte[]).ToList();
            }
            finally
            {
                data.ReleaseSelectionAccess();
            }
        }

        /// <summary>Keep the feature and rebind it to the settings.</summary>
        public static void Update(ModelDoc2 model, string featureName, FillSettings s)
        {
            var feature = ((PartDoc)model).FeatureByName(featureName) as Feature
                          ?? throw new System.InvalidOperationException($"'{featureName}' no longer exists.");
            var data = (MacroFeatureData)feature.GetDefinition();
            // The new XML is written into the definition first. Modify then commits it and
            // rebuilds, and any rebuild error is read back from ErrorOf.
            data.SetStringByName(SettingsParam, s.ToXml());
            if (!FeatureChecks.Modify(feature, data, model, false))
                throw new System.InvalidOperationException(ErrorOf(feature.Name) ?? $"Could not update '{feature.Name}'.");
            var error = ErrorOf(feature.Name);
            if (error != null) throw new System.InvalidOperationException($"'{feature.Name}': {error}");
        }

        /// <summary>The values a stored feature was built from — what Edit reopens. Null when the name is gone.</summary>
        public static FillSettings SettingsOf(ModelDoc2 model, string featureName)
        {
            var data = (((PartDoc)model).FeatureByName(featureName) as Feature)?.GetDefinition() as MacroFeatureData;
            if (data == null) return null;
            data.GetStringByName(SettingsParam, out var xml);
            return FillSettings.FromXml(xml);
        }

        private static void Name(MacroFeatureData data, Body2 body)
        {
            var f = 0;
            // Faces get user IDs 1, 2, 3… in the body's face order, and edges get 1, 2, 3… under a
            // second user-ID slot. Downstream references keep their target across rebuilds only
            // while that order stays stable.
            foreach (Face2 face in (object[])body.GetFaces()) data.SetFaceUserId(face, 1, ++f);
            var e = 0;
            foreach (Edge edge in body.GetEdges() as object[] ?? new object[0]) data.SetEdgeUserId(edge, 1000 + 1, ++e);
        }

        private static string Fail(string name, string message, System.Exception ex = null)
        {
            Log.Warn(BaseName, $"'{name}': {message}", ex);
            _errors[name] = message;
            _lastError = message;
            return BaseName + ": " + message;
        }

        /// <summary>Why the last add-in callback failed — INTERNAL_ERROR_ON_CALLBACK reports carry nothing else.</summary>
        private static string _lastError;

        // --- ISwComFeature -------------------------------------------------------------------

        public object Regenerate(object app, object modelDoc, object feature) =>
            FeatureChecks.Callback(nameof(Regenerate), true, () => RegenerateGuarded(app, modelDoc, feature));

        private object RegenerateGuarded(object app, object modelDoc, object feature)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                return RegenerateCore(app, modelDoc, feature);
            }
            finally
            {
                lock (RegenerateSeconds)
                {
                    // The list is cleared once it holds more than 50 entries, so a long session
                    // never grows it without bound. An Insert that crosses that limit may then
                    // show fewer timings.
                    if (RegenerateSeconds.Count > 50) RegenerateSeconds.Clear();
                    RegenerateSeconds.Add(watch.Elapsed.TotalSeconds);
                }
            }
        }

        private object RegenerateCore(object app, object modelDoc, object feature)
        {
            var f = (Feature)feature;
            var name = f.Name;
            lock (Regenerated)
            {
                // This keeps roughly the last 200 feature names, dropping the oldest first.
                if (Regenerated.Count > 200) Regenerated.RemoveAt(0);
                Regenerated.Add(name);
            }
            // The old error is removed before the rebuild, so a success leaves ErrorOf returning
            // null.
            _errors.Remove(name);
            var data = (MacroFeatureData)f.GetDefinition();
            FeatureChecks.MarkProviderInRebuild(data);
            try
            {
            data.GetStringByName(SettingsParam, out var xml);
            var s = FillSettings.FromXml(xml);
            var bodyWatch = System.Diagnostics.Stopwatch.StartNew();
            var entities = Resolve(data, s, out var missing);
            if (missing != null) return Fail(name, missing);

            var loop = FillBoundary.Read(entities, i => s.Segments[i], null, s.Tension, s.Legs);
            if (loop.Error != null) return Fail(name, loop.Error);
            var constraints = FillConstraints.Read(
                s.Constraints, n => ((PartDoc)modelDoc).FeatureByName(n) as Feature, ConstraintEntities(data), out var constraintError);
            if (constraintError != null) return Fail(name, constraintError);
            var tCheck = bodyWatch.Elapsed.TotalSeconds;

            var modeler = (Modeler)((SldWorks)app).GetModeler();
            var options = s.Options();
            options.SeedAt = FillBoundary.Surrounding(loop, s.ShapeFrom);

            var key = CacheKey((ModelDoc2)modelDoc, name, xml, loop, constraints);
            var built = FeatureCache.Get<string>(modeler, key, out var cachedInfo);
            // A cache hit is taken only when it holds exactly one body with its report. Anything
            // else falls through to the preview handoff or a full build.
            if (built != null && built.Count == 1 && cachedInfo != null)
            {
                _info[name] = cachedInfo + $" | from the last build (read {tCheck:0.00} s)";
                Name(data, built[0]);
                return built[0];
            }

            // A preview build is accepted only if its handoff key matches the current settings and
            // boundary read. It then goes into the cache under the feature's key, so the next
            // rebuild hits the cache.
            var offered = PreviewHandoff.Take<string>(modeler, HandoffTool, (ModelDoc2)modelDoc, name, () => HandoffXml(s, loop, constraints), null, null, out var offeredInfo);
            FillBuilder.Output output;
            Body2 body;
            if (offered != null && offered.Count == 1 && offered[0] != null && offeredInfo != null)
            {
                _info[name] = offeredInfo + " | the preview's build";
                var kept = FeatureCache.PutAndTake(modeler, key, offered, _info[name])[0];
                Name(data, kept);
                return kept;
            }

            output = FillBuilder.Build(modeler, loop, options, constraints);
            if (output.Error != null || output.Body == null) return Fail(name, output.Error ?? "no surface was made.");
            _info[name] = Report(output, options, loop, tCheck);
            body = FeatureCache.PutAndTake(modeler, key, new List<Body2> { output.Body }, _info[name])[0];
            Name(data, body);
            return body;
            }
            catch (System.Exception ex)
            {
                // Any exception becomes a returned failure string, which is what a macro feature
                // reports as an error. The rebuild is not aborted.
                return Fail(name, ex.Message, ex);
            }
        }

        /// <summary>The success message of a regenerate, with what was measured. Shared with the preview.</summary>
        internal static string Report(FillBuilder.Output output, FillOptions o, FillBoundary.Loop loop, double readSeconds) =>
            $"{output.Summary(o)}" +
            $" | on the body: {string.Join("; ", output.Measures.Select(m => $"{m.Name} gap {m.GapMaxM * 1e+06:0.###} µm, angle {m.AngleMaxDeg:0.####}°, curvature {m.CurvatureMaxPct:0.##} %"))}" +
            string.Concat(output.ConstraintMeasures.Select(m => $"; {m.Name} gap {m.GapMaxM * 1e+06:0.###} µm")) +
            string.Concat(output.SeamMeasures.Select(m => $"; {m.Name} gap {m.GapMaxM * 1e+06:0.###} µm, angle {m.AngleMaxDeg:0.####}°")) +
            (output.Passed ? "" : " ✗") +
            (loop.Notes.Count > 0 ? " | " + string.Join(" ", loop.Notes) : "") +
            (output.Core.Warnings.Count > 0 ? " | " + string.Join(" ", output.Core.Warnings) : "") +
            (output.Trim == "" ? "" : " | trim: " + output.Trim) +
            $" | times: read {readSeconds:0.00} s, solve {output.SolveSeconds:0.00} s, sheet {output.SheetSeconds:0.00} s, measure {output.MeasureSeconds:0.00} s";

        /// <summary>
        /// The settings without the boundary picks and the constraint references, followed by a
        /// summary of the boundary read and the constraint points — what a preview's build is
        /// matched by before it is handed to the feature.
        /// </summary>
        internal static string HandoffXml(FillSettings s, FillBoundary.Loop loop, IList<FillConstraint> constraints)
        {
            var scrub = FillSettings.FromXml(s.ToXml());
            // Picks and reference faces are blanked so that a preview made before the feature
            // existed can match the feature's build. The boundary is compared through the sampled
            // spans appended below.
            foreach (var seg in scrub.Segments) { seg.Item = new PathItemRef(); seg.ReferenceFace = ""; }
            scrub.Constraints = scrub.Constraints.Select(r => new FillConstraintRef
            {
                Strength = r.Strength, HeightMm = r.HeightMm, Taper = r.Taper, Reach = r.Reach, Profile = r.Profile
            }).ToList();
            // Lengths and the coordinates below are scaled by 1000 to millimetres and rounded to
            // two decimals. For example, a span 0.012345 m long enters the key as 12.35.
            double Len(IList<Vec3> pts) { var a = 0.0; for (var k = 1; k < pts.Count; k++) a += (pts[k] - pts[k - 1]).Length; return a * 1000; }
            // The invariant culture keeps the decimal point fixed, so the string compares equal
            // under any locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            string P(Vec3 p) => string.Format(inv, "{0:0.00},{1:0.00},{2:0.00}", p.X * 1000, p.Y * 1000, p.Z * 1000);
            var b = new System.Text.StringBuilder(scrub.ToXml());
            foreach (var span in loop.Spans)
            {
                var pts = span.Samples.Select(x => x.Point).ToList();
                b.Append(string.Format(inv, "|{0} {1} {2} {3:0.00} {4} {5}", span.Applied, span.Reference, pts.Count, Len(pts), pts.Count > 0 ? P(pts[0]) : "", pts.Count > 0 ? P(pts[pts.Count - 1]) : ""));
            }
            foreach (var c in constraints ?? new FillConstraint[0])
                b.Append(string.Format(inv, "|c {0} {1:0.00} {2}", c.Points.Count, Len(c.Points), c.Points.Count > 0 ? P(c.Points[0]) : ""));
            return b.ToString();
        }

        /// <summary>What the boundary read produces — the same for the same entities and settings.</summary>
        internal static string CacheKey(ModelDoc2 doc, string name, string xml, FillBoundary.Loop loop, IList<FillConstraint> constraints) =>
            FeatureCache.Key(doc, name, xml,
                loop.Segments.Where(g => g.Reference != null).Select(g => g.Reference).ToList(),
                null,
                loop.Spans.SelectMany(sp => sp.Samples.SelectMany(x => new[] { KeyCoordinate(x.Point.X), KeyCoordinate(x.Point.Y), KeyCoordinate(x.Point.Z) })
                    .Concat(new[] { (double)(int)sp.Applied, sp.Influence, sp.Loop, sp.Samples.Count }))
                 .Concat(constraints.SelectMany(c => c.Points.SelectMany(p => new[] { KeyCoordinate(p.X), KeyCoordinate(p.Y), KeyCoordinate(p.Z) }).Concat(new[] { double.NaN }))));

        /// <summary>A coordinate as it enters the cache key.</summary>
        internal static double KeyCoordinate(double v) => v;

        /// <summary>The boundary entities of a macro feature, in the order their marks give.</summary>
        internal static List<object> Resolve(MacroFeatureData data, FillSettings s, out string missing)
        {
            missing = null;
            // Selections come back in the order they were stamped, and the marks array runs
            // parallel to them. A missing marks array, or one shorter than the selections, counts
            // every pick as boundary.
            data.GetSelections3(out var all, out _, out var marks, out _, out _);
            var selections = all as object[] ?? new object[0];
            var m = marks as int[];
            // Constraint entities are read separately (by ConstraintEntities) — a picked rim must
            // not be mistaken for a boundary curve.
            var picks = selections.Where((_, i) => m == null || i >= m.Length || m[i] != ConstraintMark).ToArray();
            var edges = picks.OfType<Edge>().ToList();
            var sketches = picks.OfType<Feature>().Select(f => f.GetSpecificFeature2()).OfType<Sketch>().ToList();
            // the edges of the picked reference curves
            var sketchSegments = picks.OfType<Feature>().Select(f => f.GetSpecificFeature2())
                .OfType<ReferenceCurve>().SelectMany(rc => rc.GetSegments() as object[] ?? new object[0]).OfType<Edge>().ToList();

            var current = s.Segments.Where(x => !x.Item.Segment).ToList(); // edges, in segment order
            var resolved = new List<object>();
            int ei = 0, si = 0;
            // When the edge counts agree the edges are taken in order; otherwise each is found by
            // its fingerprint.
            var positional = edges.Count + sketchSegments.Count == current.Count;

            // The pool of boundary edges, in pick order, with each reference curve's edges in its place.
            var pool = picks.SelectMany(p => p is Edge e ? new object[] { e }
                    : (p as Feature)?.GetSpecificFeature2() is ReferenceCurve rc ? (rc.GetSegments() as object[] ?? new object[0]) : new object[0])
                .OfType<Edge>().ToList();
            for (var i = 0; i < s.Segments.Count; i++)
            {
                var item = s.Segments[i].Item;
                if (!item.Segment)
                {
                    // In positional mode the edges are consumed in the order they were picked,
                    // reference-curve edges in the place of their curve.
                    var matched = positional
                        ? pool[ei++]
                        : pool.FirstOrDefault(c => PathBodies.Matches(PathBodies.Fingerprint(c), item));
                    if (matched == null) { missing = $"segment {i + 1} (an edge {item.Length:0.##} mm long) is missing — pick the boundary again."; return null; }
                    resolved.Add(matched);
                }
                else
                {
                    // The feature's own sketch first, then the only sketch picked.
                    var sketch = sketches.FirstOrDefault(x => (x as Feature)?.Name == item.Sketch) ?? (sketches.Count == 1 ? sketches[0] : null);
                    // A sketch curve matches only when its runtime type and the first two parts of
                    // its ID both match. A curve that was split or retyped reports as missing
                    // rather than binding to a neighbour.
                    var matched = (sketch?.GetSketchSegments() as object[] ?? new object[0]).OfType<SketchSegment>()
                        .FirstOrDefault(g => g.GetType() == item.SegType &&
                                             g.GetID() is int[] id && id.Length > 1 && id[0] == item.Id0 && id[1] == item.Id1);
                    if (matched == null) { missing = $"segment {i + 1} (a curve of '{item.Sketch}') is missing — it was deleted or split; pick the boundary again."; return null; }
                    resolved.Add(matched);
                }
            }
            return resolved;
        }

        /// <summary>The constraint entities of a macro feature, in the order their marks give.</summary>
        internal static List<object> ConstraintEntities(MacroFeatureData data)
        {
            data.GetSelections3(out var all, out _, out var marks, out _, out _);
            var selections = all as object[] ?? new object[0];
            // With no marks array, no pick can be identified as a constraint, so the feature has
            // none.
            if (!(marks is int[] m)) return new List<object>();
            return selections.Where((o, i) => i < m.Length && m[i] == ConstraintMark && FillConstraints.IsEntity(o)).ToList();
        }

        public object Edit(object app, object modelDoc, object feature) =>
            FeatureChecks.Callback(nameof(Edit), false, () => EditGuarded(app, modelDoc, feature), app);

        private object EditGuarded(object app, object modelDoc, object feature)
        {
            var f = (Feature)feature;
            ((MacroFeatureData)f.GetDefinition()).GetStringByName(SettingsParam, out var xml);
            // Without the add-in loaded, the user is told how to turn it on and nothing is edited.
            if (AddIn.Instance == null)
                ((SldWorks)app).SendMsgToUser2("Turn on the SWPlugins Suite add-in (Tools > Add-Ins) to edit this feature.", 2, 2);
            else
                AddIn.Instance.EditFill(((ModelDoc2)modelDoc).GetTitle(), f.Name, xml);
            return null;
        }

        public object Security(object app, object modelDoc, object feature) => null;
    }
}
