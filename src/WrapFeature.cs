using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    // The Surface Wrap macro feature. SOLIDWORKS instantiates this class by its
    // ProgId when it rebuilds the tree, calling Regenerate on every rebuild: the
    // recipe re-reads the parameters and the live faces, so editing the feature
    // updates the body.
    [ComVisible(true)]
    [Guid("C489D108-92D4-4549-BD14-9777E46F0058")]
    [ProgId(ProgIdName)]
    public class WrapFeature : ISwComFeature
    {
        /// <summary>Shared by the InternalName, the Feature Icon and the pointer.</summary>
        public const string ProgIdName = "AdvancedSurfaceTools.SurfaceWrap";
        internal const string BaseName = "Surface Wrap";

        /// <summary>When true, a wrap built into the part's solid also goes through the feature cache.</summary>
        internal static bool CacheIntoPart = false;

        const string SettingsParam = "Settings";
        /// <summary>The parameter the face and edge name table travels in.</summary>
        const string NamesParam = "Names";
        /// <summary>The marks below, as in the add-in's own picks (AddIn.Mark*).</summary>
        const int TargetMark = 1;
        const int SourceMark = 2;
        /// <summary>GetFaceIdType's value for a face named by a text id.</summary>
        const int TextIdType = 2;

        /// <summary>When true, a new Surface Wrap carries no name table parameter.</summary>
        internal static bool DevNoNamesParam;

        // ---------------------------------------------------------------
        // The page's progress report and cancel token, handed to the rebuild
        // InsertOrUpdate triggers.
        static Action<string, int, int> _report;
        static System.Threading.CancellationToken _ct;
        // The feature InsertOrUpdate is rebuilding (null otherwise): only that
        // one gets the report and the cancel token.
        static string _target;
        static string _lastError;

        /// <summary>What a preview hand-off stores: the settings without the
        /// face signature.</summary>
        internal static string HandoffXml(WrapSettings s)
        {
            var payload = s.Clone();
            // The face signature is kept out of the hand-off
            payload.FaceSignature = "";
            return payload.ToXml();
        }


        static Feature Find(ModelDoc2 model, string name)
            => string.IsNullOrEmpty(name)
                ? null
                : ((IPartDoc)model).FeatureByName(name) as Feature;

        /// <summary>Live analysis: outline + extent of a face collection.</summary>
        public static WrapResult Analyse(SldWorks app, ModelDoc2 model,
                                         IList<Face2> faces, WrapSettings s)
        {
            var a = Generator.Analyse(app, model, faces, s.MapperSettings());
            return new WrapResult
            {
                Outline = a.Outline, Min = a.ExtentMin, Max = a.ExtentMax,
                Mode = a.Mode, Label = a.Label, Info = a.MapperInfo,
                Faces = faces.Count,
                Mapper = a.Mapper,
            };
        }

        /// <summary>
        /// Reads a tree Surface Wrap's target faces and analyses them with the
        /// given settings.
        /// </summary>
        public static WrapResult AnalyseFeature(SldWorks app, ModelDoc2 model,
                                                string featureName, WrapSettings s)
        {
            var feat = Find(model, featureName)
                ?? throw new InvalidOperationException(
                    "'" + featureName + "' no longer exists.");
            var data = (MacroFeatureData)feat.GetDefinition();
            if (!data.AccessSelections(model, null))
                throw new InvalidOperationException(
                    "Cannot read the faces of '" + feat.Name + "'.");
            try
            {
                // The selections are only readable between AccessSelections and
                // ReleaseSelectionAccess; the finally releases them even when one of the checks
                // below throws.
                var faces = Selections(data).targets;
                if (faces.Count == 0)
                    throw new InvalidOperationException(
                        "'" + feat.Name + "' has lost its target faces.");
                faces = FeatureChecks.Resolve(faces, s.FaceSignature, data.EditBody, model);
                var r = Analyse(app, model, faces, s);
                r.Feature = feat.Name;
                return r;
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        /// <summary>GetSelections returns targets and source mixed (only the Mark
        /// says which is which): this splits them out.</summary>
        static (List<Face2> targets, Body2 source) Selections(MacroFeatureData data)
        {
            data.GetSelections3(out object s, out _, out object marks, out _, out _);
            var sel = s as object[] ?? Array.Empty<object>();
            var m = marks as int[] ?? new int[sel.Length];
            var targets = new List<Face2>();
            Body2 source = null;
            for (int i = 0; i < sel.Length; i++)
            {
                // When marks holds fewer entries than the selections, the missing ones count as 0,
                // so such a face is taken as a target.
                int mark = i < m.Length ? m[i] : 0;
                // Only a face marked as source is kept out of the targets; a body is taken as the
                // source whatever its mark, and when there are several the last one wins.
                if (sel[i] is Face2 f && mark != SourceMark)
                    targets.Add(f);
                else if (sel[i] is Body2 b)
                    source = b;
            }
            return (targets, source);
        }

        /// <summary>The page's Generate/Update: one Surface Wrap feature, its
        /// references and its settings. <paramref name="featureName"/> names an
        /// existing feature (update) or, when null and <paramref name="create"/>
        /// is set, a new one: the targets and the source go in as its references.</summary>
        public static WrapResult InsertOrUpdate(SldWorks app, ModelDoc2 model,
                                                IList<Face2> targets, Body2 source,
                                                WrapSettings s, string featureName,
                                                bool create, Action<string, int, int> report,
                                                System.Threading.CancellationToken ct)
        {
            var feat = Find(model, featureName);
            if (feat == null && !create)
                throw new NoOpenSketchException(
                    "Live update waits for a Surface Wrap feature. Click Generate to create it.");
            // A creation: remember the faces' signature with the settings.
            if (feat == null && targets != null && targets.Count > 0)
                s.FaceSignature = FeatureChecks.Signature(targets);

            // The parameter the names travel in: written on a new feature,
            // kept on an update when the feature already has it.
            bool names = feat != null ? KeepsNames(feat) : !DevNoNamesParam;
            s.NamesInFeature = names;
            string settingsXml;
            // NamesInFeature is set only for the serialised copy and reset in the finally, so the
            // caller's settings object never keeps it even when ToXml throws.
            try { settingsXml = s.ToXml(); }
            finally { s.NamesInFeature = false; }

            _report = report;
            _ct = ct;
            // Null on a creation: the feature's name is not known until InsertMacroFeature3
            // returns, so every rebuild in between may use the report and the token.
            _target = feat != null ? feat.Name : null;
            _info.Clear();
            _errors.Clear();
            _lastError = null;

            try
            {
                if (feat != null)
                {
                    var data = (MacroFeatureData)feat.GetDefinition();
                    if (s.Output == WrapOutput.Solid && !HasEditBody(model, data))
                        throw new InvalidOperationException(
                            "'" + feat.Name + "' was inserted with Output = Surface body: it cannot change the part. "
                            + "Delete it and insert it again with Output = Solid.");
                    // The targets stay as they are; the source may not change:
                    // the picked body must be the one the feature holds
                    if (source != null)
                    {
                        // The picked body goes through a persist reference so that it can be
                        // compared with the feature's stored source within the same selection
                        // access.
                        byte[] pr = model.Extension.GetPersistReference3(source) as byte[];
                        if (!data.AccessSelections(model, null))
                            throw new InvalidOperationException(
                                "Cannot read the selections of '" + feat.Name + "'.");
                        bool same;
                        try
                        {
                            var stored = pr == null ? null
                                : model.Extension.GetObjectByPersistReference3(
                                      pr, out int status) as Body2;
                            var picked = Selections(data).source;
                            // Both must resolve: a null on either side counts as a different
                            // source and the update is refused.
                            same = stored != null && picked != null
                                   && app.IsSame(stored, picked) == (int)swObjectEquality.swObjectSame;
                        }
                        finally { data.ReleaseSelectionAccess(); }
                        if (!same)
                            throw new InvalidOperationException(
                                "'" + feat.Name + "' cannot change its source body. Delete it and insert a new "
                                + "Surface Wrap with the other source (editing the source body itself updates the wrap).");
                    }
                    // The settings are written only after every check passes, so a refused update
                    // leaves the feature's stored settings as they were.
                    data.SetStringByName(SettingsParam, settingsXml);
                    if (!FeatureChecks.Modify(feat, data, model, false))
                        throw new InvalidOperationException(
                            ErrorOf(feat.Name) ?? "Could not update '" + feat.Name + "'.");
                }
                else
                {
                    if (targets == null || targets.Count == 0)
                        throw new InvalidOperationException("Pick the target faces first.");
                    if (source == null)
                        throw new InvalidOperationException(
                            "Pick the source body first (the page's Source body box).");
                    // InsertMacroFeature3 takes its references from the current selection, so
                    // anything already selected would become a reference too.
                    model.ClearSelection2(true);
                    var selMgr = (SelectionMgr)model.SelectionManager;
                    SelectData Mark(int m) { var d = selMgr.CreateSelectData(); d.Mark = m; return d; }
                    foreach (var f in targets)
                        if (!((Entity)f).Select4(true, Mark(TargetMark)))
                            throw new InvalidOperationException("Could not select the target faces.");
                    // the source goes in with its own mark
                    if (!source.Select2(true, Mark(SourceMark)))
                        throw new InvalidOperationException("Could not select the source body.");
                    // With Output = Solid, a solid target's body is handed to the
                    // feature to edit
                    var tb = (Body2)targets[0].GetBody();
                    // An edit body is handed over only for Output = Solid on a solid body;
                    // otherwise the feature gets no edit body, and HasEditBody later refuses
                    // Output = Solid on it.
                    bool colored = s.Output == WrapOutput.Solid && tb != null
                                   && tb.GetType() == (int)swBodyType_e.swSolidBody;
                    // The names parameter starts empty (""), not absent: RegenerateGuarded treats
                    // "" as a table to fill and a missing parameter as none (stored == null,
                    // bodies simply numbered).
                    feat = (Feature)model.FeatureManager.InsertMacroFeature3(
                        BaseName, ProgIdName, null,
                        names ? new[] { SettingsParam, NamesParam } : new[] { SettingsParam },
                        names ? new[] { 0, 0 } : new[] { 0 },
                        names ? new[] { settingsXml, "" } : new[] { settingsXml },
                        null, null,
                        colored ? new Body2[] { tb } : null,
                        AddIn.FeatureIcons(4), 0);
                    if (feat == null)
                        throw new InvalidOperationException(_lastError
                            ?? "SOLIDWORKS did not create the Surface Wrap feature (is the add-in registered? run Register-AddIn.cmd as administrator).");
                }
            }
            finally
            {
                // These statics are shared by every Surface Wrap rebuild; clearing them here keeps
                // a later rebuild the user starts from reporting to a closed page or being
                // cancelled by a stale token.
                _report = null;
                _ct = default;
                _target = null;
                // The targets and the source were selected with marks only for
                // InsertMacroFeature3; the selection is cleared even when the insert fails.
                model.ClearSelection2(true);
            }

            // Read after the finally has reset the hand-off state: Fail records into _errors
            // during the rebuild, so an error here means Regenerate ran and returned a message
            // instead of bodies.
            var err = ErrorOf(feat.Name);
            if (err != null)
                throw new InvalidOperationException("'" + feat.Name + "': " + err);
            // _info is written only on a successful path of RegenerateGuarded, and InsertOrUpdate
            // cleared it beforehand, so a missing entry means SOLIDWORKS never called Regenerate
            // for this feature during this call.
            if (!_info.ContainsKey(feat.Name))
                throw new InvalidOperationException(
                    "'" + feat.Name + "' was not rebuilt (SOLIDWORKS did not run it): nothing was wrapped.");
            return new WrapResult { Feature = feat.Name,
                Info = _info.TryGetValue(feat.Name, out string i) ? i : null };
        }

        static string ErrorOf(string name)
            => name != null && _errors.TryGetValue(name, out string e) ? e : null;

        /// <summary>Whether a feature carries the name table parameter.</summary>
        internal static bool KeepsNames(Feature feat)
        {
            try
            {
                ((MacroFeatureData)feat.GetDefinition())
                    .GetParameters(out object n, out _, out _);
                return (n as string[] ?? Array.Empty<string>()).Contains(NamesParam);
            }
            catch { return false; }
        }

        /// <summary>
        /// Names the rebuilt wrap's faces and edges. With no stored name table the
        /// bodies are numbered. Otherwise, for a single body sewn into the part,
        /// the table carries the names over and is stored again; then
        /// NameByLabel names the bodies and NameTiedEdges the sewn body's edges.
        /// </summary>
        static void Name(MacroFeatureData data, IList<Body2> bodies, string stored,
                         Body2 sewnInto, IList<Face2> targets, ModelDoc2 model,
                         SldWorks app, string name)
        {
            // No table parameter at all: bodies are only numbered, and neither NameByLabel nor the
            // tied-edge naming runs.
            if (stored == null)
            { Name(data, bodies); return; }
            if (sewnInto != null && bodies.Count == 1)
            {
                // The part's body: its table's names are carried over
                Generator.TagFromTable(bodies[0], sewnInto, targets, model, app,
                    (model?.GetPathName() ?? "") + "|" + name, stored);
                // A table is written back only when the tagging produced one; a failed write is
                // logged and the rebuild carries on with its geometry.
                if (Generator.NamesToStore != null)
                    try
                    {
                        data.SetStringByName(NamesParam, Generator.NamesToStore);
                    }
                    catch (Exception ex)
                    { Log.Info(BaseName, "'" + name + "': its name table could not be kept (" + ex.Message + ")"); }
                FeatureCache.TraceLine("names: " + Generator.TagNote);
            }
            GeoFeature.NameByLabel(data, bodies);
            if (sewnInto != null && bodies.Count == 1)
                BodyWriter.NameTiedEdges(data, bodies[0]);
        }

        /// <summary>Records why a rebuild produced no wrap and returns the
        /// text the rebuild reports.</summary>
        static string Fail(string name, string message, Exception ex = null)
        {
            Log.Warn(BaseName, "'" + name + "': " + message, ex);
            // The last message per feature wins; InsertOrUpdate clears _errors before each run, so
            // an entry seen there came from that run's rebuild.
            _errors[name] = message;
            _lastError = message;
            return "Surface Wrap: " + message;
        }

        // ---------------------------------------------------------------

        public object Regenerate(object app, object modelDoc, object feature)
            => FeatureChecks.Callback("Regenerate", true,
                () => RegenerateGuarded(app, modelDoc, feature), null);

        object RegenerateGuarded(object app, object modelDoc, object feature)
        {
            var feat = (Feature)feature;
            var sw = (SldWorks)app;
            var model = (ModelDoc2)modelDoc;
            // The progress report and the cancel token belong to the rebuild
            // InsertOrUpdate prepared (_target): any other feature rebuilt
            // meanwhile runs without them
            bool target = _target == null || _target == feat.Name;
            var data = (MacroFeatureData)feat.GetDefinition();
            FeatureChecks.MarkProviderInRebuild(data);
            try
            {
                data.GetStringByName(SettingsParam, out string xml);
                var s = WrapSettings.FromXml(xml);

                // The stored name table, when the feature carries one
                string stored = null;
                try
                {
                    data.GetParameters(out object paramNames, out _, out object paramValues);
                    // The name table is found by parameter name; a value missing at that index
                    // still gives "", so the feature keeps counting as one carrying a table.
                    int at = Array.IndexOf(paramNames as string[] ?? Array.Empty<string>(), NamesParam);
                    if (at >= 0)
                        stored = (paramValues as string[] ?? Array.Empty<string>()).ElementAtOrDefault(at) ?? "";
                }
                catch (Exception ex)
                {
                    Log.Info(BaseName, "'" + feat.Name + "': its parameters could not be read (" + ex.Message + ")");
                }

                // A projection mode's plane is refreshed from the model before geometry
                ProjectionPlane.Refresh(model, s);

                // A Source Unwrap named in the settings overrides them with its own
                if (!string.IsNullOrEmpty(s.SourceUnwrap))
                {
                    var u = UnwrapFeature.SettingsOf(model, s.SourceUnwrap);
                    if (u != null) UnwrapFeature.ApplyTo(u, s);
                }

                var (targets, src) = Selections(data);
                // Nothing to build while the targets or the source are missing
                if (targets.Count == 0)
                    return Fail(feat.Name, "its target faces are missing.");
                // Resolve runs after the empty check: a feature with no targets at all reports
                // them missing instead of resolving an empty list.
                targets = FeatureChecks.Resolve(targets, s.FaceSignature, data.EditBody, model);

                if (src == null)
                    return Fail(feat.Name, "its source body is missing (pick it again in the editor).");
                var body = EditBodyOf(sw, data, targets, out string providerIssue);
                if (providerIssue != null)
                    return Fail(feat.Name, providerIssue);
                // TakeBaseFirst runs before the geometry is built; the finally's DropBaseFirst
                // undoes it on every exit, including failures and cancellation.
                if (stored != null && body != null && s.Output == WrapOutput.Solid)
                    // With a stored name table, the base body's names are taken first
                    Generator.TakeBaseFirst(sw, body);

                var modeler = (Modeler)sw.GetModeler();
                // A wrap built into the part's solid skips the cache unless CacheIntoPart is set;
                // key stays null then, and the Get/PutAndTake calls receive the null key.
                bool cachePart = body == null || CacheIntoPart;
                var key = cachePart
                    ? FeatureCache.Key(model, feat.Name, s.ToXml(),
                        targets, new[] { src }, null)
                    : null;
                var bodies = FeatureCache.Get(modeler, key, out string info);
                // A cached result without its info text counts as a miss, so the info shown on the
                // page and stored in _info is never null after a hit.
                if (bodies == null || info == null)
                {
                    if (cachePart)
                        // a preview's result handed over for this feature
                        bodies = PreviewHandoff.Take(modeler, BaseName, model,
                            feat.Name, () => HandoffXml(s), targets, new[] { src }, out info);
                    if (bodies == null || info == null)
                        bodies = WrapBuilder.Build(sw, targets, src, s,
                            out info, target ? _report : null,
                            target ? _ct : default);
                    // Passing through PutAndTake means the bodies returned are the ones the cache
                    // hands back, whether the build, the preview hand-off or neither supplied
                    // them.
                    bodies = FeatureCache.PutAndTake(modeler, key, bodies, info, false);
                }
                // Consuming is enabled only when an edit body exists; the fallback branches below
                // switch it on anyway because they return the part's body copy along with the
                // wrap.
                if (body != null && FeatureChecks.Consume)
                    data.EnableMultiBodyConsume = true;

                if (body != null && s.Output == WrapOutput.Solid)
                {
                    var joined = WrapBuilder.IntoSolid(
                        (Modeler)sw.GetModeler(), body, targets, bodies,
                        s.FlipHeight, out string why, out bool nothingJoined,
                        Generator.HasBaseFirst(body) ? Generator.BaseOf(body) : null);
                    if (joined != null)
                    {
                        _info[feat.Name] = info + " · into the part";
                        Name(data, new[] { joined }, stored,
                             bodies.Any(b => b.GetType() == (int)swBodyType_e.swSheetBody)
                                 ? body : null, targets, model, sw, feat.Name);
                        return joined;
                    }
                    if (nothingJoined)
                    {
                        _info[feat.Name] = info + " · ⚠ nothing joined (" + why + "): the part unchanged";
                        // Nothing was joined, so the part's body is returned as a copy on its own,
                        // leaving the part's geometry as it was.
                        return body.Copy2(false);
                    }
                    _info[feat.Name] = info + " · ⚠ not into the part (" + why + "): the wrapped body is added, the part unchanged";
                    data.EnableMultiBodyConsume = true;
                    Name(data, bodies, stored, null,
                         targets, model, sw, feat.Name);
                    // The copy of the part's body comes first, followed by the wrapped bodies as
                    // separate bodies beside it.
                    return new[] { (Body2)body.Copy2(false) }.Concat(bodies).ToArray();
                }
                if (body != null)
                {
                    _info[feat.Name] = info;
                    data.EnableMultiBodyConsume = true;
                    Name(data, bodies, stored, null,
                         targets, model, sw, feat.Name);
                    return new[] { (Body2)body.Copy2(false) }.Concat(bodies).ToArray();
                }
                _info[feat.Name] = info;
                Name(data, bodies, stored, null,
                     targets, model, sw, feat.Name);
                return bodies.ToArray();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is a Fail like any other: the rebuild returns a message, and
                // InsertOrUpdate then throws it with the feature's name.
                return Fail(feat.Name, "cancelled.");
            }
            catch (Exception ex)
            {
                return Fail(feat.Name, ex.Message, ex);
            }
            finally
            {
                Generator.DropBaseFirst();
            }
        }

        /// <summary>
        /// The part's solid the wrap is built into: among the feature's edit
        /// bodies, the one the target faces lie on. Null when there is none to
        /// edit; when there are some but none under the target faces,
        /// <paramref name="note"/> says why.
        /// </summary>
        static Body2 EditBodyOf(SldWorks app, MacroFeatureData data,
                                IList<Face2> targets, out string note)
        {
            note = null;
            var pool = new List<Body2>();
            if (data.EditBodies is object[] all)
                pool = all.OfType<Body2>().ToList();
            // the edit body first
            if (data.EditBody is Body2 own && !pool.Contains(own))
                pool.Insert(0, own);
            if (pool.Count == 0)
                return null;
            var targetBody = (Body2)targets[0].GetBody();
            // Only the body the first target face lies on is accepted; targets spread over several
            // bodies are matched by that first face alone.
            var chosen = pool.FirstOrDefault(b =>
                targetBody != null && app.IsSame(b, targetBody) == (int)swObjectEquality.swObjectSame);
            // Refuse rather than guess another body
            if (chosen == null)
                note = "it no longer knows the part's solid "
                    + "(" + pool.Count + " edit bod" + (pool.Count == 1 ? "y" : "ies") + ", none under the target faces). "
                    + "Delete the feature and insert it again.";
            return chosen;
        }

        /// <summary>
        /// Whether the feature edits a body of the part (true when its
        /// selections cannot be read).
        /// </summary>
        static bool HasEditBody(ModelDoc2 model, MacroFeatureData data)
        {
            // When the selections cannot be read, this reports an edit body, so Output = Solid is
            // not refused because of it.
            if (!data.AccessSelections(model, null)) return true;
            try
            {
                return data.EditBody != null
                    || (data.EditBodies as object[] ?? Array.Empty<object>()).Length > 0;
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        static void Name(MacroFeatureData data, IEnumerable<Body2> bodies)
        {
            int n = 0;
            foreach (var b in bodies)
            {
                n++;
                int f = 0, e = 0;
                foreach (Face2 face in (object[])b.GetFaces())
                {
                    // a face named by a text id keeps its name; the others are
                    // numbered per body
                    if (data.GetFaceIdType(face) != TextIdType)
                        data.SetFaceUserId(face, n, ++f);
                }
                // Edges with a single adjacent face (the open rim) get the body's
                // number plus 1000.
                foreach (Edge edge in b.GetEdges() as object[] ?? Array.Empty<object>())
                    if ((edge.GetTwoAdjacentFaces2() as object[])
                            ?.Count(a => a != null) == 1)
                        data.SetEdgeUserId(edge, 1000 + n, ++e);
            }
        }

        /// <summary>
        /// Feature double-click: hands the feature and its stored settings to the
        /// add-in's page (AddIn.EditWrap).
        /// </summary>
        public object Edit(object app, object modelDoc, object feature)
            => FeatureChecks.Callback("Edit", false,
                () => EditGuarded(app, modelDoc, feature), app);

        object EditGuarded(object app, object modelDoc, object feature)
        {
            var feat = (Feature)feature;

            var data = (MacroFeatureData)feat.GetDefinition();
            // The settings are read before the add-in check; the stored XML goes to the page
            // unparsed.
            data.GetStringByName(SettingsParam, out string xml);
            if (AddIn.Instance == null)
            {
                // the add-in is not loaded: no page to edit in
                ((SldWorks)app).SendMsgToUser2(
                    "Turn on the VelleRel Suite add-in (Tools > Add-Ins) to edit this feature.",
                    (int)swMessageBoxIcon_e.swMbInformation,
                    (int)swMessageBoxBtn_e.swMbOk);
                return null;
            }
            AddIn.Instance.EditWrap(docTitle: ((ModelDoc2)modelDoc).GetTitle(),
                                    featureName: feat.Name, settingsXml: xml);
            return null;
        }

        /// <summary>
        /// Returning null adds no security restriction on the feature.
        /// </summary>
        public object Security(object app, object modelDoc, object feature) => null;

        static readonly Dictionary<string, string> _info = new Dictionary<string, string>();
        // Why a feature produced no geometry, by feature name (Fail).
        static readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
    }
}
