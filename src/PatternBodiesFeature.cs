/*
 * Implements a SOLIDWORKS macro feature that places bodies on picked faces or along picked edges
 * and sketch curves, or turns them into emboss, deboss or split reliefs. InsertOrUpdate and
 * InsertOrUpdatePath store the settings as XML in the feature's string parameters, then either
 * modify an existing feature or insert a new one. SOLIDWORKS then calls Regenerate, which reads
 * the settings and selections back and builds the result. The two sides share static fields: the
 * entry points set the progress, cancellation token and target name before the rebuild and reset
 * them afterwards. The rebuild records each feature's result and failure message by name, and the
 * entry points read these once SOLIDWORKS returns. A relief rebuild can reuse a cached whole
 * result or cached tool bodies when nothing in its cache key changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The Pattern Bodies feature (a macro feature).
    ///
    /// SOLIDWORKS calls Regenerate every time the model is rebuilt, and re-reads the faces from the
    /// feature, so editing the body or changing a dimension updates the pattern.
    /// </summary>
    [ComVisible(true)]
    [Guid("73B5F6FB-0B0F-429B-B487-C3939B561819")]
    [ProgId(ProgIdName)]
    public class PatternBodiesFeature : ISwComFeature
    {
        /// <summary>
        /// InsertMacroFeature3 is given this ProgId, which is how SOLIDWORKS routes the feature's
        /// Regenerate, Edit and Security callbacks back to this class.
        /// </summary>
        public const string ProgIdName = "AdvancedSurfaceTools.PatternBodies";

        // The feature's display name
        private const string BaseName = "Pattern Bodies";

        /// <summary>
        /// Settings holds the PatternSettings XML. RegenerateGuarded deserialises it on every
        /// rebuild and the Edit callback hands it to the page.
        /// </summary>
        private const string SettingsParam = "Settings";
        /// <summary>
        /// Holds the face names that the relief naming writes back after a build. A new feature
        /// gets it with an empty value.
        /// </summary>
        private const string NamesParam = "Names";

        /// <summary>
        /// Development switches. The first makes new features go in without the Names parameter.
        /// The second turns off both the whole-result cache and passing the relief result through
        /// the cache or a save and restore.
        /// </summary>
        internal static bool DevNoNamesParam;
        internal static bool DevNoLaunder;

        // The synchronous Generate sets these
        private static System.IProgress<GenerateProgress> _progress;
        /// <summary>
        /// Outside a Generate this is the default token, which never cancels. Both entry points
        /// reset it in their finally blocks.
        /// </summary>
        private static System.Threading.CancellationToken _ct;

        // The Generate being built now: only that feature gets the progress and the cancellation,
        // the other pattern features of the part are rebuilt without them
        private static string _target;

        /// <summary>
        /// Development: changes the settings just before the named feature is built. Null in a release install.
        /// </summary>
        internal static System.Action<string, PatternSettings> DevAdjust;

        /// <summary>Development: selects how the faces are named (0 = the normal way).</summary>
        internal static int DevNaming;

        /// <summary>
        /// Development: run once inside a feature's rebuild, between two SOLIDWORKS calls.
        /// Null in a release install.
        /// </summary>
        internal static System.Action<SldWorks> DevInRebuild;

        /// <summary>
        /// The message of the most recent Fail. When InsertMacroFeature3 returns null there is no
        /// feature name to look up in _errors, so this message explains the failure instead.
        /// </summary>
        private static string _lastError;
        // Marks applied when Select4/Select2 marks the edges/sketches of a path feature
        private const int PathEdgeMark = 1;
        /// <summary>
        /// The two marks let the feature's selections tell a path edge (mark 1) from a sketch
        /// holding path curves (mark 2). The custom body is selected with no mark.
        /// </summary>
        private const int PathSketchMark = 2;

        // GetFaceIdType's value for a face the feature was given as a selection
        private const int PickedFaceId = 2;

        /// <summary>
        /// These notes go in front of MapperInfo so the page can show where a relief came from. The
        /// whole-cache branch strips either note off before adding its own, so the notes do not
        /// pile up over repeated rebuilds.
        /// </summary>
        internal const string ToolsNote = "Tools from the cache (nothing they depend on changed), booleans done again";
        internal const string WholeNote = "The whole result from the cache (the body and the settings as they were: restored, not built)";

        // The result of the last Generate, per feature (read back by the page to show what it made)
        private static readonly Dictionary<string, GenerateResult> _results = new Dictionary<string, GenerateResult>();

        // What went wrong, by feature: the user needs to see the reason, not only the icon
        private static readonly Dictionary<string, string> _errors = new Dictionary<string, string>();

        /// <summary>
        /// One of the conditions for cacheOn in RegenerateGuarded. When false, relief rebuilds skip
        /// the whole-result lookup and store, but can still reuse cached tools.
        /// </summary>
        internal static bool WholeCache = true;

        /// <summary>What the last Generate built for a feature (null before the first build).</summary>
        internal static GenerateResult LastResult(string name)
        {
            GenerateResult r;
            // Entries are keyed by feature name, and both entry points clear the dictionary first,
            // so a hit means the feature was rebuilt during the latest Generate.
            return _results.TryGetValue(name, out r) ? r : null;
        }

        /// <summary>The last build failure of a feature, or null when its last build worked.</summary>
        private static string ErrorOf(string name)
        {
            string m;
            // A null name is checked first because Dictionary.TryGetValue throws on a null key.
            return name != null && _errors.TryGetValue(name, out m) ? m : null;
        }

        /// <summary>
        /// Inserts a new Pattern Bodies feature from the picked faces (and their body), or, when 'previous'
        /// names a feature of this document, edits it instead.
        /// 'previous' is only reused for the document it was made in.
        /// </summary>
        public static GenerateResult InsertOrUpdate(SldWorks app, ModelDoc2 model, IList<Face2> faces,
            PatternSettings s, BodyOutput previous, bool create,
            IProgress<GenerateProgress> progress, System.Threading.CancellationToken ct)
        {
            // An earlier feature is reused only if the stored title matches this document and a
            // feature with the stored name still exists. Otherwise feat stays null and a new
            // feature is inserted, provided create is true.
            Feature feat = previous != null && previous.DocTitle == model.GetTitle()
                ? ((PartDoc)model).FeatureByName(previous.FeatureName) as Feature : null;
            // Live update never creates a feature
            if (feat == null && !create)
                throw new NoOpenSketchException("Live update waits for a Pattern Bodies feature. Click Generate to create it.");
            // inserting: keep the faces' signature in the settings, so the regeneration resolves the same faces
            if (feat == null && faces != null && faces.Count > 0)
                s.FaceSignature = FeatureChecks.Signature(faces);
            string settings;
            bool namesParam;
            try {
                // An existing feature keeps the parameters it was inserted with, so the stored XML
                // has to follow whether that feature actually has Names. A new faces feature
                // records Names for reliefs unless the development switch is on.
                namesParam = feat != null ? HasNamesParameter(feat) : s.MakesRelief && !DevNoNamesParam;
                s.NamesInFeature = namesParam;   // recorded settings must say how a rebuild of THIS feature names them
                // The XML is taken while NamesInFeature is set. The finally then resets the flag
                // on the caller's object, so the value lives only in the stored string.
                settings = s.ToXml();
            } finally { s.NamesInFeature = false; }

            // While inserting, _target is null, so RegenerateGuarded treats every feature rebuilt
            // during the call as its own and passes it the progress and token. Clearing results
            // and errors first means the lookups after the call see only rebuilds made by this
            // call.
            _progress = progress; _ct = ct; _target = feat != null ? feat.Name : null; _results.Clear(); _errors.Clear(); _lastError = null;
            try
            {
                // On edit, the custom body check runs before anything is written. Modify then
                // triggers the rebuild with the new settings string. If Modify reports failure,
                // the rebuild's own message is preferred over the generic one.
                if (feat != null)
                {
                    var data = (MacroFeatureData)feat.GetDefinition();
                    if (s.Body == BodyType.Custom) CheckCustomBody(app, model, feat, data, s);
                    data.SetStringByName(SettingsParam, settings);
                    if (!FeatureChecks.Modify(feat, data, model, false))
                        throw new InvalidOperationException(ErrorOf(feat.Name) ?? $"Could not update '{feat.Name}'.");
                }
                else
                {
                    // TargetBody reads faces[0], so this branch needs at least one face. It throws
                    // unless all faces share one solid or sheet body.
                    Body2 targetBody = TargetBody(app, faces);
                    CheckCombine(targetBody, s);
                    Body2 custom = s.Body == BodyType.Custom ? CustomBody(app, model, s, targetBody) : null;

                    model.ClearSelection2(true);
                    var selData = (SelectData)null;
                    // MultiSelect2 returns how many objects it selected. A count below faces.Count
                    // means some face could not be selected, and the feature would be inserted
                    // without it.
                    if (((ModelDocExtension)model.Extension).MultiSelect2(faces.Select(f => new DispatchWrapper(f)).ToArray(), false, null) < faces.Count)
                        throw new InvalidOperationException("Could not select the faces for the feature.");
                    // selData is null, so the custom body is selected without a mark, after the
                    // faces, appending to the selection.
                    if (custom != null && !custom.Select2(true, selData))
                        throw new InvalidOperationException("Could not select the custom body for the feature.");
                    // "Pattern Bodies" for moving the bodies, the relief outputs get their own tree names
                    string treeName = !s.MakesRelief ? BaseName
                        : s.ShapesTo == ShapeOutput.Emboss ? "Pattern Emboss"
                        : s.ShapesTo == ShapeOutput.Deboss ? "Pattern Deboss"
                        : "Pattern Split";
                    // The same type value, 0, is passed for every string parameter.
                    int arg = 0;
                    // Path features keep no names parameter unless they make a relief
                    bool withNames = (s.MakesRelief || !s.IsPath) && !DevNoNamesParam;
                    // The feature is inserted with the current selection as its inputs, the
                    // settings XML (plus an empty Names value when withNames) and the target body
                    // as the body it edits. SOLIDWORKS runs Regenerate during this call.
                    Feature newFeat = feat == null
                        ? ((FeatureManager)model.FeatureManager).InsertMacroFeature3(treeName, ProgIdName, null,
                            withNames ? new[] { SettingsParam, NamesParam } : new[] { SettingsParam },
                            withNames ? new[] { arg, arg } : new[] { arg },
                            withNames ? new[] { settings, "" } : new[] { settings }, null, null,
                            new[] { targetBody }, AddIn.FeatureIcons(0), 0)
                        : null;
                    // A null return means SOLIDWORKS refused the feature. If the first Regenerate
                    // called Fail, _lastError carries its reason.
                    if (newFeat == null)
                        throw new InvalidOperationException(_lastError ?? "SOLIDWORKS did not create the Pattern Bodies feature.");
                    feat = newFeat;
                }
            }
            finally { _progress = null; _ct = new System.Threading.CancellationToken(); _target = null; model.ClearSelection2(true); }

            // SOLIDWORKS can keep a feature whose Regenerate returned an error string. The message
            // recorded by Fail is turned into an exception here, so the caller sees the reason.
            string error = ErrorOf(feat.Name);
            if (error != null)
                throw new InvalidOperationException($"'{feat.Name}': {error}");

            FeatureChecks.AbsorbSketches(model, feat.Name);

            GenerateResult res;
            // When no Regenerate recorded a result under this name, the caller still gets a result
            // with empty body statistics rather than null.
            if (!_results.TryGetValue(feat.Name, out res))
                res = new GenerateResult { Bodies = new BodyStats() };
            // The returned title and name are what the next call compares against the open
            // document to find and edit this feature again.
            res.Feature = new BodyOutput { DocTitle = model.GetTitle(), FeatureName = feat.Name };
            return res;
        }

        private static bool HasNamesParameter(Feature feat)
        {
            try {
                object names, vals, ids;
                ((MacroFeatureData)feat.GetDefinition()).GetParameters(out names, out vals, out ids);
                // The parameter names come back as an object holding a string array. A missing
                // array, or any exception while reading the definition, counts as having no Names
                // parameter.
                return ((names as string[]) ?? new string[0]).Contains(NamesParam);
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// The insert/update for a path feature: like the faces one, except the bodies are placed along
        /// the picked edges and sketch curves.
        /// </summary>
        internal static GenerateResult InsertOrUpdatePath(SldWorks app, ModelDoc2 model,
            List<PathBodies.Item> items, PatternSettings s, BodyOutput previous,
            IProgress<GenerateProgress> progress, System.Threading.CancellationToken ct)
        {
            // Same lookup as the faces version: the stored feature is reused only in the document
            // it was made in.
            Feature feat = previous != null && previous.DocTitle == model.GetTitle()
                ? ((PartDoc)model).FeatureByName(previous.FeatureName) as Feature : null;
            // The static state is shared with the faces path, so a path Generate also clears every
            // feature's recorded result and error before it starts.
            _progress = progress; _ct = ct; _target = feat != null ? feat.Name : null; _results.Clear(); _errors.Clear(); _lastError = null;
            try
            {
                if (feat != null)
                {
                    var data = (MacroFeatureData)feat.GetDefinition();
                    if (s.Body == BodyType.Custom) CheckCustomBody(app, model, feat, data, s);
                    // Path features write the settings XML as they are, with no handling of the
                    // Names flag.
                    data.SetStringByName(SettingsParam, s.ToXml());
                    if (!FeatureChecks.Modify(feat, data, model, false))
                        throw new InvalidOperationException(ErrorOf(feat.Name) ?? $"Could not update '{feat.Name}'.");
                }
                else
                {
                    // keptAt maps each remaining item to its original index. For example, items
                    // [A, null, B] give keptAt [0, 2], and items becomes [A, B].
                    List<int> keptAt = items.Select((i, n) => i != null ? n : -1).Where(n => n >= 0).ToList();
                    items = items.Where(i => i != null).ToList();
                    if (items.Count == 0) throw new InvalidOperationException("Pick the edges or sketch curves to place bodies along.");
                    // The analysis checks the curves before any selection or insertion happens, so
                    // a bad pick fails without touching the model.
                    PathBodies.Analysis a = PathBodies.Analyse(items, s);
                    if (a.Error != null) throw new InvalidOperationException(a.Error);
                    // The `??` throw makes a missing target body an error message rather than a
                    // null that would fail later.
                    Body2 target = PathBodies.TargetOf(model, s, items)
                        ?? throw new InvalidOperationException("Pick the target body (the bodies go into it): the curves are not on a body.");
                    if (target.GetType() != (int)swBodyType_e.swSolidBody && target.GetType() != (int)swBodyType_e.swSheetBody)
                        throw new InvalidOperationException("Bodies can only go into a solid or surface body.");
                    CheckCombine(target, s);
                    Body2 custom = s.Body == BodyType.Custom ? CustomBody(app, model, s, target) : null;
                    // The persistent references of the remaining items are stored in the same
                    // order as items, so the edge entries' new indexes point into this list.
                    s.PathItems = items.Select(i => i.Ref).ToList();
                    // Only edges whose item is among the remaining items and that differ from the
                    // default are kept; their indexes are moved to the positions in the new list.
                    s.PathEdges = s.PathEdges.Where(e => keptAt.Contains(e.Item) && !e.IsDefault).ToList();
                    // Worked through with keptAt [0, 2]: an entry with Item 2 becomes Item 1. An
                    // entry with Item 1 was already dropped, because that item was null.
                    foreach (var e in s.PathEdges) e.Item = keptAt.IndexOf(e.Item);
                    // Stored so later work can look the target body up again from the saved
                    // settings.
                    s.PathTargetRef = model.Extension.GetPersistReference3(target) as byte[];

                    // Rebuild the selection: edges straight, a sketch curve through its sketch
                    model.ClearSelection2(true);
                    // Edges are selected one by one with mark 1. The final true argument to
                    // Select4 appends to the selection instead of replacing it.
                    var selData = ((SelectionMgr)model.SelectionManager).CreateSelectData();
                    selData.Mark = PathEdgeMark;
                    foreach (var item in items.Where(i => i.Edge != null))
                        if (!((Entity)item.Edge).Select4(true, selData))
                            throw new InvalidOperationException("Could not select an edge for the feature.");
                    // Several picked segments can lie in one sketch. Grouping by feature name
                    // selects each sketch once, with mark 2.
                    foreach (Feature sk in items.Where(i => i.Segment != null)
                        .Select(i => i.Segment.GetSketch() as Feature).Where(f => f != null).GroupBy(f => f.Name).Select(g => g.First()))
                        if (!sk.Select2(true, PathSketchMark))
                            throw new InvalidOperationException($"Could not select '{sk.Name}' for the feature.");
                    if (custom != null && !custom.Select2(true, null))
                        throw new InvalidOperationException("Could not select the custom body for the feature.");

                    // A path feature is inserted with the Settings parameter alone, whatever the
                    // relief settings say.
                    Feature newFeat = ((FeatureManager)model.FeatureManager).InsertMacroFeature3("Pattern Path", ProgIdName, null,
                        new[] { SettingsParam }, new[] { 0 }, new[] { s.ToXml() }, null, null,
                        new[] { target }, AddIn.FeatureIcons(0), 0);
                    if (newFeat == null)
                        throw new InvalidOperationException(_lastError ?? "SOLIDWORKS did not create the Pattern Path feature.");
                    feat = newFeat;
                }
            }
            finally { _progress = null; _ct = new System.Threading.CancellationToken(); _target = null; model.ClearSelection2(true); }

            string error = ErrorOf(feat.Name);
            if (error != null)
                throw new InvalidOperationException($"'{feat.Name}': {error}");

            FeatureChecks.AbsorbSketches(model, feat.Name);
            GenerateResult res;
            if (!_results.TryGetValue(feat.Name, out res))
                res = new GenerateResult { Bodies = new BodyStats() };
            res.Feature = new BodyOutput { DocTitle = model.GetTitle(), FeatureName = feat.Name };
            return res;
        }

        /// <summary>
        /// Re-reads the curves of a path feature and analyses them for the page.
        /// </summary>
        internal static PathBodies.Analysis AnalysePath(SldWorks app, ModelDoc2 model,
            BodyOutput feature, PatternSettings s)
        {
            // A feature that was renamed or deleted since the page stored its name is reported by
            // name instead of returning null.
            var feat = ((PartDoc)model).FeatureByName(feature.FeatureName) as Feature
                ?? throw new InvalidOperationException($"'{feature.FeatureName}' no longer exists.");
            var data = (MacroFeatureData)feat.GetDefinition();
            // AccessSelections must succeed before GetSelections3 returns usable objects, and
            // every successful call is paired with ReleaseSelectionAccess in the finally.
            if (!data.AccessSelections(model, null))
                throw new InvalidOperationException($"Cannot read the curves of '{feat.Name}'.");
            try
            {
                data.GetSelections3(out object objs, out object types, out object facesAs, out object extra, out object ct);
                // The body the feature edits comes from EditBody, or else from the first Body2 in
                // EditBodies. It serves as the hint for resolving curves that no longer match
                // directly.
                var bodyObj = data.EditBody ?? (data.EditBodies as object[])?.OfType<Body2>().FirstOrDefault();
                string note;
                Body2 targetHint = bodyObj as Body2;
                List<PathBodies.Item> items = PathBodies.Resolve(app, model, objs as object[], s, targetHint, out note);
                var a = PathBodies.Analyse(items, s);
                // Resolution notices are appended to the label with a " · " separator.
                if (note != null) a.Label += $" · {note}";   // resolution notices show on the selection row
                return a;
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        /// <summary>
        /// Re-reads the faces of a pattern feature and analyses them for the page.
        /// </summary>
        public static FaceAnalysis Analyse(SldWorks app, ModelDoc2 model, BodyOutput feature, PatternSettings s)
        {
            var feat = ((PartDoc)model).FeatureByName(feature.FeatureName) as Feature
                ?? throw new InvalidOperationException($"'{feature.FeatureName}' no longer exists. Pick the faces again.");
            var data = (MacroFeatureData)feat.GetDefinition();
            if (!data.AccessSelections(model, null))
                throw new InvalidOperationException($"Cannot read the faces of '{feat.Name}'.");
            try
            {
                data.GetSelections3(out object objs, out object types, out object facesAs, out object coords, out object ct);
                // Only Face2 objects are kept, so a custom body stored among the same selections
                // is skipped here.
                var faces = (objs as object[])?.OfType<Face2>().ToList();
                if (faces == null || faces.Count == 0)
                    throw new InvalidOperationException($"'{feat.Name}' has lost its faces.");
                // The stored faces are mapped through the signature recorded at insertion, against
                // the feature's edit body, before they are analysed.
                faces = FeatureChecks.Resolve(faces, s.FaceSignature, (data.EditBody ?? (data.EditBodies as object[])?.OfType<Body2>().FirstOrDefault()), model);
                return Generator.Analyse(app, model, faces, s);
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        /// <summary>Resolves the 'custom body' option from its persist reference and checks it is not the body
        /// the pattern goes on.</summary>
        private static Body2 CustomBody(SldWorks app, ModelDoc2 model, PatternSettings s, Body2 target)
        {
            // With no stored reference, or with a reference that no longer resolves to a Body2,
            // custom is null and the user is told to pick the body again.
            Body2 custom = s.CustomBodyRef != null
                ? model.Extension.GetObjectByPersistReference3(s.CustomBodyRef, out int r) as Body2 : null;
            if (custom == null)
                throw new InvalidOperationException("The custom body was not found. It must exist before the Pattern Bodies feature in the tree; pick it again in the page's Custom body box (Edit Feature).");
            // IsSame decides identity. A null target, as when CheckCustomBody finds no stored
            // faces, skips the check against the pattern's own body.
            if (target != null && ((SldWorks)app).IsSame(custom, target) == (int)swObjectEquality.swObjectSame)
                throw new InvalidOperationException("The custom body is the body the pattern goes on. Pick a separate body.");
            return custom;
        }

        /// <summary>
        /// SOLIDWORKS does not let an add-in change a feature's body, so an edit must keep the custom body
        /// the feature was inserted with.
        /// </summary>
        private static void CheckCustomBody(SldWorks app, ModelDoc2 model, Feature feat, MacroFeatureData data, PatternSettings s)
        {
            // Selection access is needed to read the body the feature was inserted with. It is
            // released in the finally before the result of the comparison is acted on.
            if (!data.AccessSelections(model, null))
                throw new InvalidOperationException($"Cannot read the selections of '{feat.Name}'.");
            bool same;
            try
            {
                data.GetSelections3(out object objs, out object types, out object facesAs, out object coords, out object ct);
                var all = (objs as object[]) ?? new object[0];
                var faces = all.OfType<Face2>().ToList();
                // The first Body2 among the stored selections is the custom body the feature was
                // created with. If there is none, same stays false and the edit is refused.
                var selected = all.OfType<Body2>().FirstOrDefault();
                var current = faces.Count > 0 ? (Body2)faces[0].GetBody() : null;
                // CustomBody resolves the body named in the new settings, and also throws when
                // that body is the one carrying the feature's faces. The edit passes only when the
                // stored body and the newly resolved body are the same object.
                same = selected != null && ((SldWorks)app).IsSame(selected, CustomBody(app, model, s, current)) == (int)swObjectEquality.swObjectSame;
            }
            finally { data.ReleaseSelectionAccess(); }
            if (!same)
                throw new InvalidOperationException($"'{feat.Name}' cannot change to another body (SOLIDWORKS does not let an add-in replace a feature's body). Delete it and insert a new Pattern Bodies feature with this body (editing the body itself updates the pattern).");
        }

        private static Body2 TargetBody(SldWorks app, IList<Face2> faces)
        {
            Body2 body = (Body2)faces[0].GetBody();
            // A null body gives kind -1, so a face with no body gets the same message as a face on
            // an unsupported body type.
            int kind = body?.GetType() ?? -1;
            if (kind != (int)swBodyType_e.swSolidBody && kind != (int)swBodyType_e.swSheetBody)
                throw new InvalidOperationException("Bodies can only be placed on faces of a solid or surface body.");
            // Each face after the first is compared with the first face's body. One face on
            // another body rejects the whole pick.
            if (faces.Skip(1).Any(f => ((SldWorks)app).IsSame(f.GetBody(), body) != (int)swObjectEquality.swObjectSame))
                throw new InvalidOperationException("For bodies, all faces must belong to the same body.");
            return body;
        }

        private static void CheckCombine(Body2 target, PatternSettings s)
        {
            // An emboss onto a sheet body is rejected even for reliefs. Apart from that, reliefs
            // return early and are not checked against the Combine setting.
            if (s.MakesRelief && s.ShapesTo == ShapeOutput.Emboss && target.GetType() == (int)swBodyType_e.swSheetBody)
                throw new InvalidOperationException("An emboss needs a solid (a surface body cannot be added to). Use Deboss (holes) or a 3D sketch.");
            if (s.MakesRelief) return;   // relief tools combine as the settings say, solid or surface
            // Only plain body placement with Add is refused on a sheet body. Cut and separate
            // bodies pass.
            if (s.Combine == BodyCombine.Add && target.GetType() == (int)swBodyType_e.swSheetBody)
                throw new InvalidOperationException("Bodies cannot be added to a surface body. Use Cut (holes) or Separate bodies.");
        }

        /// <summary>Called by SOLIDWORKS each time the model is rebuilt and the feature is up for rebuild.</summary>
        public object Regenerate(object app, object modelDoc, object feature)
        {
            // SOLIDWORKS takes the returned object as the feature's result: a body, an array of
            // bodies, or a string that it shows as the rebuild error. Fail returns such a string.
            return FeatureChecks.Callback("Regenerate", true, new Func<object>(() => RegenerateGuarded(app, modelDoc, feature)), null);
        }

        private object RegenerateGuarded(object app, object modelDoc, object feature)
        {
            var feat = (Feature)feature;
            string featureName = feat.Name;
            // Only the feature being built by the current Generate, or every feature when _target
            // is null, gets the progress reporter and cancellation token. Other features rebuilt
            // in the same pass build with neither.
            bool mine = _target == null || _target == featureName;
            var data = (MacroFeatureData)feat.GetDefinition();
            FeatureChecks.MarkProviderInRebuild(data);
            var result = new GenerateResult();
            // Regenerate runs inside the model's rebuild: the development "during the rebuild" hook runs here,
            // between two SOLIDWORKS calls
            Body2 saveEdit = null;
            // The hook is cleared before it runs, so it fires in one rebuild only. Its exceptions
            // are logged and do not stop the build.
            if (DevInRebuild is System.Action<SldWorks> hook) { DevInRebuild = null; try { hook((SldWorks)app); } catch (Exception e) { Log.Info($"Relief", $"DevInRebuild: {e.Message}"); } }
            try
            {
                data.GetStringByName(SettingsParam, out string settings);
                // The settings are parsed fresh from the feature on every rebuild, so an edit
                // through Modify takes effect here.
                PatternSettings s = PatternSettings.FromXml(settings);
                // Development: a recorded settings value changed before this feature is built
                DevAdjust?.Invoke(featureName, s);
                // The projection plane, and the pull planes when pulls are on, are refreshed from
                // the settings before any geometry is built.
                ProjectionPlane.Refresh(modelDoc as ModelDoc2, s);
                if (s.PullOn) PullPlanes.Refresh(modelDoc as ModelDoc2, s.Pulls);
                data.GetSelections3(out object objs, out object types, out object facesAs, out object coords, out object ct);
                if (s.IsPath)
                    return RegeneratePath((SldWorks)app, modelDoc as ModelDoc2, data, s, objs as object[], featureName, mine, result, ref saveEdit);
                var faces = (objs as object[])?.OfType<Face2>().ToList();
                // Returning Fail's string, instead of throwing, leaves the feature in the tree
                // with this reason shown.
                if (faces == null || faces.Count == 0) return Fail(featureName, "its faces are missing. Delete the feature and generate it again on the new faces.");
                Body2 edit = data.EditBody ?? (data.EditBodies as object[])?.OfType<Body2>().FirstOrDefault();
                // The throw is caught below and becomes Fail(featureName, "its body is missing.").
                // The exception text is written to read after the feature's name.
                if (edit == null) throw new InvalidOperationException("its body is missing.");
                // Kept so that a cancellation can hand back the body the build started from.
                saveEdit = edit;
                faces = FeatureChecks.Resolve(faces, s.FaceSignature, edit, modelDoc as ModelDoc2);
                FeatureChecks.TraceRebuild(featureName, edit, faces);
                string goneMismatch = FeatureChecks.EditBodyMismatch((SldWorks)app, edit, faces);
                if (goneMismatch != null)
                {
                    // A body that does not carry the picked faces is another part: never consume it
                    saveEdit = null;
                    return Fail(featureName, goneMismatch);
                }
                // Multi-body consume is switched on only when FeatureChecks.Consume is set.
                if (edit != null && FeatureChecks.Consume) data.EnableMultiBodyConsume = true;
                CheckCombine(edit, s);
                // The custom body is the first Body2 among the stored selections; the faces are
                // filtered out of the same array above.
                Body2 custom = s.Body == BodyType.Custom
                    ? (objs as object[])?.OfType<Body2>().FirstOrDefault()
                      ?? throw new InvalidOperationException("its custom body is missing (it must come before this feature in the tree).")
                    : null;
                Body2 result2;
                if (s.MakesRelief)
                {
                    result2 = null;
                    string toolsKey = null;
                    // The names stay null when the feature has no Names parameter. They become ""
                    // when the parameter exists but its value array is shorter than the name list.
                    string names = null;   // the face names kept in the feature, null when it has no names parameter
                    try
                    {
                        data.GetParameters(out object paramNames, out object paramTypes, out object paramValues);
                        int iNames = Array.IndexOf(paramNames as string[] ?? new string[0], NamesParam);
                        if (iNames >= 0) names = (paramValues as string[] ?? new string[0]).ElementAtOrDefault(iNames) ?? "";
                    }
                    catch (Exception e) { Log.Info($"Relief", $"'{featureName}': its parameters could not be read ({e.Message})"); }
                    result.NamesKept = names != null;
                    // Paired with Generator.DropBaseFirst in the finally, which runs on every exit
                    // from this method.
                    if (!s.SplitsFaces && s.ParallelWalls)
                        Generator.TakeBaseFirst((SldWorks)app, edit);
                    // Face naming through the stored table needs all of these: a Names parameter,
                    // skin building or kept names, parallel walls, pulls that the skin can follow,
                    // and a solid edit body.
                    bool toolsTagInside = names != null && (SkinBuilder.Enabled || SkinBuilder.KeepNames) && s.ParallelWalls
                        && (!s.PullOn || PatternSettings.SkinAlongPulls)
                        && ((Body2)edit).GetType() == (int)swBodyType_e.swSolidBody;
                    // The result cache: when none of the inputs (the settings, the faces, the source body) changed since
                    // the last build, the result is read back instead of rebuilt
                    bool cacheOn = !s.SplitsFaces && toolsTagInside && WholeCache && !DevNoLaunder && DevNaming == 0;
                    string wholeKey = cacheOn
                        ? FeatureCache.Key(modelDoc as ModelDoc2, featureName + "#whole", s.ToXml(), faces, new[] { edit }, null) : null;
                    bool wholeHit = false;
                    if (wholeKey != null)
                    {
                        var back = FeatureCache.Get<GenerateResult>((Modeler)((SldWorks)app).GetModeler(), wholeKey, out GenerateResult info);
                        // A hit needs exactly one non-null body back. The cached info then
                        // replaces the fresh result object, including its statistics and
                        // placements.
                        if (back != null && back.Count == 1 && back[0] != null) { result2 = back[0]; result = info; wholeHit = true;
                            string note = result.MapperInfo ?? "";
                            foreach (var p in new[] { WholeNote, ToolsNote })
                                if (note.StartsWith(p, StringComparison.Ordinal)) note = note.Substring(p.Length).TrimStart(' ', '·');
                            // Example: a stored MapperInfo of ToolsNote + " · 12 mapped" is
                            // stripped to "12 mapped" and becomes WholeNote + " · 12 mapped".
                            result.MapperInfo = WholeNote + (note.Length > 0 ? " · " + note : "");
                        }
                    }
                    if (!s.SplitsFaces && !wholeHit)
                    {
                        toolsKey = FeatureCache.Key(modelDoc as ModelDoc2, featureName, s.ToXml(), faces, s.PullOn ? new[] { edit } : null, null);
                        List<Body2> tools = FeatureCache.Get<GenerateResult>((Modeler)((SldWorks)app).GetModeler(), toolsKey, out GenerateResult keptInfo);
                        if (tools != null)
                        {
                            bool combine = s.ShapesTo == ShapeOutput.Emboss;
                            // The cached list: parallel webs first, then the relief tools, then the skin sheets
                            int hits = Math.Max(0, Math.Min(tools.Count, keptInfo.SkinSheetCount));
                            List<Body2> hitSheets = tools.Skip(tools.Count - hits).ToList();
                            tools = tools.Take(tools.Count - hits).ToList();
                            int webCount = Math.Max(0, Math.Min(tools.Count, keptInfo.ParallelWebCount));
                            string webFault = null;
                            List<Body2> plain = tools.Skip(webCount).ToList();
                            double webTime = 0;
                            Body2 kept0 = webCount == 0 ? edit : Generator.ApplyParallelWebs((SldWorks)app, faces, edit,
                                tools.Take(webCount).ToList(), keptInfo.ParallelHeight, keptInfo.ParallelSide, combine, out webFault, plain.Count == 0, out webTime);
                            // A null kept0 means the webs failed. With no plain tools, the webs'
                            // body is used only if webs or sheets existed; otherwise result1 stays
                            // null and the relief is built from scratch.
                            Body2 result1 = kept0 == null ? null : plain.Count == 0 ? (webCount > 0 || hits > 0 ? kept0 : null)
                                : Generator.ApplyReliefTools(kept0, plain, combine, out webFault, webCount > 0 ? (double?)webTime : null, edit, webCount > 0);
                            // Skin sheets are sewn back with their recorded face indexes and
                            // positions. The comparison result1 == edit tells SewAgain whether the
                            // edit body itself came through unchanged.
                            if (result1 != null && hits > 0) result1 = SkinBuilder.SewAgain((Modeler)((SldWorks)app).GetModeler(), faces, result1, result1 == edit,
                                hitSheets, keptInfo.SkinSheetFace ?? new List<int>(), keptInfo.SkinSheetAt ?? new List<double>(), keptInfo.SkinTagged, out webFault);
                            result2 = result1;
                            if (result2 != null)
                            {
                                // Only a successful reuse adopts the cached info. A null body
                                // falls through to the full build below, with the fresh result
                                // object.
                                result = keptInfo;
                                result.MapperInfo = ToolsNote + (result.MapperInfo != null ? " · " + result.MapperInfo : "");
                            }
                            else FeatureCache.TraceLine($"cached tools damaged the body: built again ({webFault})");
                        }
                    }
                    if (result2 == null)
                    {
                        // The full build writes its statistics, tools, placements and cancellation
                        // state into result. Only the current target gets the progress reporter
                        // and token.
                        result2 = !s.SplitsFaces
                            ? Generator.BuildRelief((SldWorks)app, faces, edit, s, result, mine ? _progress : null, (mine ? (_ct) : default(System.Threading.CancellationToken)))
                            : Generator.BuildSplit((SldWorks)app, faces, edit, s, result, mine ? _progress : null, (mine ? (_ct) : default(System.Threading.CancellationToken)));
                        if (toolsKey != null && result.ReliefTools != null)
                        {
                            // The tools are stored in the order the cache reader above expects:
                            // webs, then relief tools, then skin sheets. The counts let that
                            // reader split them again.
                            var toolsToStore = (result.ParallelWebs ?? new List<Body2>())
                                .Concat(result.ReliefTools).Concat(result.SkinSheets ?? new List<Body2>()).ToList();
                            result.ParallelWebCount = result.ParallelWebs?.Count ?? 0;
                            result.SkinSheetCount = result.SkinSheets?.Count ?? 0;
                            // The body lists are cleared before result is stored as the cache
                            // info, so the info holds counts but no bodies.
                            result.ParallelWebs = null; result.ReliefTools = null; result.SkinSheets = null;
                            FeatureCache.Put(toolsKey, toolsToStore, result, result.Cancelled);
                        }
                    }
                    // Recorded before naming, so the entry points see the statistics even if the
                    // naming steps below log failures.
                    _results[featureName] = result;
                    if (!s.SplitsFaces)
                    {
                        // Development mode 4 takes the body apart and sews it back with a sheet
                        // made from the picked faces. It uses that sheet after a save and restore
                        // when that works. When exactly one solid comes back, the solid replaces
                        // the result, and the log counts how many of its faces still report the
                        // picked-face id.
                        if (DevNaming == 4) {
                            // Development: the body taken apart and sewn again with the picked faces, and how many of
                            // its faces keep their picked ids
                            var mod4 = (Modeler)((SldWorks)app).GetModeler();
                            var otherSheets = SolidSewing.OtherFacesAsPieces(mod4, edit, faces);
                            var withFaces = mod4.CreateSheetFromFaces(faces.Cast<Face2>().ToArray());
                            var hold4 = withFaces == null ? null : FeatureCache.SaveBodies(new[] { withFaces });
                            var back4 = hold4 == null ? null : FeatureCache.RestoreBodies(mod4, hold4);
                            if (hold4 != null) FeatureCache.Release(hold4);
                            int sewError4 = 0; object[] re4 = withFaces == null ? null : mod4.CreateBodiesFromSheets2(
                                otherSheets.Concat(new[] { back4 != null && back4.Count > 0 && back4[0] != null ? back4[0] : withFaces }).ToArray(),
                                0, 1e-6, ref sewError4) as object[];
                            int picked4 = 0; int attr4 = 0;
                            if (re4 != null && re4.Length == 1)
                            {
                                Body2 sewn4 = re4[0] as Body2;
                                if (sewn4 != null && sewn4.GetType() == (int)swBodyType_e.swSolidBody)
                                {
                                    result2 = sewn4;
                                    foreach (Face2 f in (object[])sewn4.GetFaces())
                                    {
                                        attr4++;
                                        if (data.GetFaceIdType(f) == PickedFaceId) picked4++;
                                    }
                                }
                            }
                            Log.Info("Relief", string.Format("'{0}' development, taken apart and sewn again: {1} piece(s) + the picked faces → {2} bod(ies), error {3}; {4} of {5} faces derived",
                                featureName, otherSheets.Length, re4 == null ? 0 : re4.Length, sewError4, picked4, attr4));
                            Generator.TagNote = null;
                        }
                        bool namedByTable = toolsTagInside;
                        // Sorting by rounded origin gives the placements a fixed order for table
                        // naming. Rounding to 1e-6 makes origins like 0.0100000004 and 0.01 both
                        // sort as 10000.
                        if (namedByTable && result.Placements != null)
                            result.Placements = result.Placements
                                .OrderBy(pl => Math.Round(pl.Origin.X * 1e6))
                                .ThenBy(pl => Math.Round(pl.Origin.Y * 1e6))
                                .ThenBy(pl => Math.Round(pl.Origin.Z * 1e6)).ToList();
                        result.NamedByTable = namedByTable;
                        if (!wholeHit)
                        {
                            // The result is laundered when a development mode asks for it, or when
                            // the faces are named by table, unless DevNoLaunder is set.
                            if (DevNaming == 1 || DevNaming == 2 || DevNaming == 5 || namedByTable && !DevNoLaunder)
                            {
                                // The result goes through the cache (or a save and restore) so a rebuild from the cache gives the same body
                                var modeler = (Modeler)((SldWorks)app).GetModeler();
                                // With a whole key and no cancellation, the body is stored and
                                // taken back from the cache. A different object coming back
                                // replaces result2; otherwise the body is saved and restored
                                // directly.
                                List<Body2> taken = wholeKey != null && !result.Cancelled
                                    ? FeatureCache.PutAndTake(modeler, wholeKey, new List<Body2> { result2 }, result, false) : null;
                                if (taken != null && taken.Count == 1 && taken[0] != null && (object)taken[0] != (object)result2)
                                    result2 = taken[0];
                                else
                                {
                                    var held = FeatureCache.SaveBodies(new[] { result2 });
                                    var restored = held == null ? null : FeatureCache.RestoreBodies(modeler, held);
                                    if (held != null) FeatureCache.Release(held);
                                    if (restored != null && restored.Count == 1 && restored[0] != null)
                                        result2 = restored[0];
                                    else
                                        Log.Info("Relief", $"'{featureName}': the result could not be saved and restored (development)");
                                }
                            }
                        }
                        var swNames = System.Diagnostics.Stopwatch.StartNew();
                        // The height has a floor of 0.001 and is divided by 1000: ReliefHeight 2
                        // gives 0.002 and 0 gives 0.000001. The mode is 5 for skin or table
                        // naming, 1 for DevNaming 3, 0 for DevNaming 4, and DevNaming itself
                        // otherwise. The last string keys the names by document path and feature.
                        Generator.TagRelief(data, result2, faces, result.Placements, edit,
                            Math.Max(0.001, s.ReliefHeight) / 1000.0,
                            result.SkinBuilt || namedByTable ? 5 : DevNaming == 3 ? 1 : DevNaming == 4 ? 0 : DevNaming,
                            modelDoc as ModelDoc2, (SldWorks)app,
                            (modelDoc as ModelDoc2)?.GetPathName() + "|" + featureName, names);
                        // The names go back in the feature; a failure here must not fail the rebuild
                        if (Generator.NamesToStore != null) { try { data.SetStringByName(NamesParam, Generator.NamesToStore); } catch (Exception ex) { Log.Warn("Relief", $"'{featureName}': the face names could not be kept in the feature ({ex.Message})"); } }
                        // The log carries the naming time and whatever note TagRelief left in
                        // Generator.TagNote.
                        Log.Info("Relief", string.Format("'{0}' faces named in {1:0.00} s: {2}", featureName, swNames.Elapsed.TotalSeconds, Generator.TagNote));
                    }
                    var swIds = System.Diagnostics.Stopwatch.StartNew();
                    // User ids are assigned on every relief result, whether it came from the cache
                    // or from a fresh build.
                    BodyWriter.AssignUserIds(data, result2, result.Bodies, result.Placements);
                    if (result.SkinBuilt || result.NamedByTable)
                    {
                        // bodySec holds the time of the id assignment. The stopwatch is then
                        // restarted so the log can report the rim edges separately.
                        double bodySec = swIds.Elapsed.TotalSeconds; swIds.Restart();
                        int tied = BodyWriter.NameTiedEdges(data, result2);
                        Log.Info("Relief", $"'{featureName}': {tied} edge(s) on the picked faces' rim named (the faces' names {bodySec:0.00} s, these edges {swIds.Elapsed.TotalSeconds:0.00} s)");
                    }
                    return result2;
                }
                // Plain body placement does not use the names. It only reports whether the feature
                // carries the parameter.
                try { data.GetParameters(out object paramNames, out object _, out object _); result.NamesKept = (paramNames as string[] ?? new string[0]).Contains(NamesParam); }
                catch (Exception ex) { Log.Info(BaseName, $"'{featureName}': its parameters could not be read ({ex.Message})"); }
                // BuildBodies returns either one Body2, the combined result, or a List<Body2> of
                // new bodies for separate output. The branches below handle the two cases.
                var nr = Generator.BuildBodies((SldWorks)app, faces, edit, custom, s, result, mine ? _progress : null, (mine ? (_ct) : default(System.Threading.CancellationToken)));
                _results[featureName] = result;
                result2 = nr as Body2;
                if (result2 != null)
                {
                    BodyWriter.AssignUserIds(data, result2, result.Bodies, result.Placements);
                    return result2;
                }
                // Separate bodies: the edit body goes back unchanged, followed by the new bodies
                data.EnableMultiBodyConsume = true;
                // The copy of the edit body comes first in the array handed back, followed by the
                // new bodies, and every body in it receives user ids.
                var all = new[] { (Body2)edit.Copy2(false) }.Concat((System.Collections.Generic.List<Body2>)nr).ToArray();
                foreach (Body2 b in all) BodyWriter.AssignUserIds(data, b, result.Bodies, result.Placements);
                return all;
            }
            catch (OperationCanceledException)
            {
                // A cancelled build still records a result with non-null statistics, so the page
                // can show that it was cancelled.
                result.Cancelled = true;
                result.Bodies = result.Bodies ?? new BodyStats();
                _results[featureName] = result;
                // A cancelled build gives back the body it started from
                return saveEdit != null
                    ? (Generator.BaseOf(saveEdit) ?? (object)Fail(featureName, "cancelled."))
                    : Fail(featureName, "cancelled.");
            }
            catch (Exception ex) { return Fail(featureName, ex.Message, ex); }
            finally { Generator.DropBaseFirst(); }
        }

        /// <summary>
        /// Names every face of the body that was not given to the feature as a selection.
        /// </summary>
        private static void NameNewFaces(MacroFeatureData data, Body2 body)
        {
            // Faces not given as selections are numbered from 1 in the order GetFaces returns
            // them. For example, 5 faces of which 2 were picked receive ids 1 to 3.
            int i = 0;
            foreach (Face2 f in (object[])body.GetFaces())
                if (data.GetFaceIdType(f) != PickedFaceId)
                    data.SetFaceUserId(f, 1, ++i);
        }

        /// <summary>
        /// The rebuild of a path feature: resolves its curves on the part and places the bodies along them.
        /// </summary>
        private static object RegeneratePath(SldWorks app, ModelDoc2 model, MacroFeatureData data,
            PatternSettings s, object[] objs, string name, bool mine, GenerateResult result, ref Body2 edit)
        {
            // The body goes back through ref so the caller's cancel handler can return it. The
            // `??` throw is caught by the caller and turned into a Fail message.
            edit = data.EditBody ?? (data.EditBodies as object[])?.OfType<Body2>().FirstOrDefault()
                ?? throw new InvalidOperationException("its body is missing.");
            // stale carries any notice from resolving the stored curves. It is shown in the
            // failure message and later put in front of MapperInfo.
            List<PathBodies.Item> items = PathBodies.Resolve(app, model, objs, s, edit, out string stale);
            // Items that no longer resolve come back as null entries. The feature fails only when
            // none of them resolved.
            if (items.All(i => i == null))
                return Fail(name, $"its curves are missing{(stale != null ? $" ({stale})" : "")}. Delete the feature and insert it again.");
            Body2 target = edit;
            // An edge that is not on the body the feature changes: an earlier feature changed the part
            foreach (var item in items.Where(i => i?.Edge != null))
                if (item.Faces.Length > 0 && !item.Faces.Any(f => ((SldWorks)app).IsSame(f.GetBody(), target)
                    == (int)swObjectEquality.swObjectSame))
                {
                    // edit is cleared so the cancel handler does not return a body the path no
                    // longer belongs to. The item number in the message counts from 1.
                    edit = null;
                    return Fail(name, $"edge {item.Piece.Item + 1} is not on the body the feature changes (an earlier feature changed the part). Insert it again.");
                }
            if (FeatureChecks.Consume) data.EnableMultiBodyConsume = true;
            CheckCombine(edit, s);
            Body2 custom = s.Body == BodyType.Custom
                ? ((object[])objs)?.OfType<Body2>().FirstOrDefault()
                  ?? throw new InvalidOperationException("its custom body is missing (it must come before this feature in the tree).")
                : null;
            // PathBodies.Build returns either one Body2 or a List<Body2>, handled below the same
            // way as BuildBodies in the faces rebuild.
            object r = PathBodies.Build((SldWorks)app, items, edit, custom, s, result, mine ? _progress : null, (mine ? (_ct) : default(System.Threading.CancellationToken)));
            // The resolution notice goes in front of any note the build left in MapperInfo.
            if (stale != null) result.MapperInfo = stale + (result.MapperInfo != null ? " · " + result.MapperInfo : "");
            _results[name] = result;
            if (r is Body2 body) { BodyWriter.AssignUserIds(data, body, result.Bodies, result.Placements); return body; }
            data.EnableMultiBodyConsume = true;
            // For separate bodies, a copy of the edit body comes first, then the new bodies.
            var all = new[] { (Body2)edit.Copy2(false) }.Concat((List<Body2>)r).ToArray();
            foreach (Body2 b in all) BodyWriter.AssignUserIds(data, b, result.Bodies, result.Placements);
            return all;
        }

        /// <summary>Records a feature's build failure and returns the message SOLIDWORKS shows for it.</summary>
        private static string Fail(string name, string message, Exception ex = null)
        {
            // The message is stored per feature for the entry points and as the latest error for
            // failed insertions. The returned, prefixed string is what SOLIDWORKS displays.
            Log.Warn(BaseName, $"'{name}': {message}", ex);
            _errors[name] = message;
            _lastError = message;
            return "Pattern Bodies: " + message;
        }

        public object Edit(object app, object modelDoc, object feature)
        {
            // Edit also goes through FeatureChecks.Callback, and unlike Regenerate it also passes
            // the application object.
            return FeatureChecks.Callback("Edit", false, new Func<object>(() => EditGuarded(app, modelDoc, feature)), app);
        }

        private object EditGuarded(object app, object modelDoc, object feature)
        {
            var feat = (Feature)feature;
            ((MacroFeatureData)feat.GetDefinition()).GetStringByName(SettingsParam, out string settings);
            // Without the add-in instance the page cannot open, so the user is told to turn the
            // add-in on. Otherwise the page opens with the document title, the feature name and
            // the stored settings.
            if (AddIn.Instance == null)
                ((SldWorks)app).SendMsgToUser2("Turn on the VelleRel Suite add-in (Tools > Add-Ins) to edit this feature.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
            else
                AddIn.Instance.EditFeature(((ModelDoc2)modelDoc).GetTitle(), feat.Name, settings);
            return null;
        }

        /// <summary>
        /// Security returns null for every feature; the method takes no other action.
        /// </summary>
        public object Security(object app, object modelDoc, object feature)
        {
            return null;
        }
    }
}
