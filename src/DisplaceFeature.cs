/*
 * Implements a SOLIDWORKS macro feature that displaces selected faces of a solid or surface body
 * according to image-based settings kept as XML in the feature's Settings parameter.
 * InsertOrUpdate either writes new settings into an existing feature or selects the faces and
 * inserts a new macro feature. Either way, SOLIDWORKS calls Regenerate, which reads the settings
 * back, resolves the faces and body, takes bodies from the result caches or the editor's preview
 * where it can, builds them otherwise, and names their faces and edges. The static fields carry
 * state between the two: InsertOrUpdate clears the results and errors, sets the progress callback,
 * cancellation token and target feature, lets the regenerations fill them in by feature name, then
 * reads them back after resetting the callback, token and target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
    // The feature that keeps the displacement. Its definition stores the image settings,
    // the selected faces and the body it consumed.
    [ComVisible(true)]
    [ProgId(ProgIdName)]
    [Guid("B24FD47B-A149-4DC2-80D6-95E60903173D")]
    public class DisplaceFeature : ISwComFeature
    {
        /// <summary>
        /// The same string is the class's ProgId and is passed to InsertMacroFeature3, so features
        /// inserted here are bound to this class.
        /// </summary>
        public const string ProgIdName = "AdvancedSurfaceTools.SurfaceDisplace";
        internal const string BaseName = "Surface Displace";
        /// <summary>
        /// Appended to the feature name to form a second cache key, under which the built pieces of
        /// a solid result are kept apart from the finished bodies.
        /// </summary>
        private const string PiecesEntry = "#pieces";

        // Settings re-read on every rebuild. Names is the name table; it is only written
        // to the feature when the settings turn it on.
        private const string SettingsParam = "Settings";
        private const string NamesParam = "Names";

        // The face and edge ID type that naming leaves alone.
        private const int SkippedIdType = 2;

        // The results and errors of the last regenerations, by feature name.
        private static readonly Dictionary<string, DisplaceResult> _results = new Dictionary<string, DisplaceResult>();
        /// <summary>
        /// Fail writes an entry and ErrorOf reads it; InsertOrUpdate clears both dictionaries
        /// before the regenerations it triggers, so old entries never leak into its result.
        /// </summary>
        private static readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
        /// <summary>
        /// The report callback and token are set only while InsertOrUpdate runs; RegenerateCore
        /// passes them on only for the live feature.
        /// </summary>
        private static Action<string, int, int> _report;
        private static CancellationToken _ct;
        /// <summary>
        /// When null, every regenerating feature counts as live; otherwise only the feature with
        /// this name does.
        /// </summary>
        private static string _target;                          // the feature being edited, if any
        /// <summary>
        /// Kept apart from _errors because a feature that failed to insert has no name to look its
        /// error up by.
        /// </summary>
        private static string _lastError;

        // Leaves the Names parameter off features created from now on.
        internal static bool DevNoNamesParam;

        // Regenerations and the seconds spent rebuilding the feature and naming its
        // entities, accumulated over one insert or update.
        private static int _regens;
        /// <summary>
        /// Reset at the start of InsertOrUpdate and added to by RegenerateGuarded, Name and
        /// NameFaces.
        /// </summary>
        private static double _regenSeconds, _nameSeconds;

        // What the editor hands over: the settings minus the face signature.
        internal static string HandoffXml(DisplaceSettings s)
        {
            // Works on a clone, so clearing the signature leaves the caller's settings unchanged.
            var c = s.Clone();
            c.FaceSignature = "";
            return c.ToXml();
        }

        // The result of the feature's last regeneration, if any.
        internal static DisplaceResult LastResult(string name) =>
            name != null && _results.TryGetValue(name, out DisplaceResult r) ? r : null;

        // The layout of a set of faces for the editor's UV view.
        public static DisplaceResult Analyse(IList<Face2> faces, DisplaceSettings s)
        {
            var data = DisplaceWriter.Read(faces);
            var dom = DisplaceDomain.Build(data, s);
            var ext = dom.Max - dom.Min;
            // Sample spacing is the larger UV extent divided by 150, but never below 0.5. An
            // extent of 300 by 90 gives 2. An extent of 30 gives 0.2, raised to 0.5.
            double sp = Math.Max(0.5, Math.Max(ext.X, ext.Y) / 150d);
            var layout = new UvLayout
            {
                Outline = dom.Outline,
                InternalEdges = dom.InternalEdges(),
                Distortion = dom.DistortionSamples(sp),
                DistortionSpacing = sp,
                Mode = dom.Mode,
                Faces = faces.Count,
            };
            return new DisplaceResult
            {
                Outline = dom.Outline, Min = dom.Min, Max = dom.Max, Mode = dom.Mode,
                Info = dom.Info, Faces = faces.Count, Layout = layout, Data = data, Domain = dom
            };
        }

        // The same layout for an existing feature's saved selection, resolved against the
        // body it edits.
        public static DisplaceResult AnalyseFeature(ModelDoc2 model, string featureName, DisplaceSettings s)
        {
            // A null or unknown name ends here with an exception.
            var feat = Find(model, featureName)
                ?? throw new InvalidOperationException($"'{featureName}' no longer exists.");
            var data = (MacroFeatureData)feat.GetDefinition();
            // Selections must be opened before GetSelections3 and are released in the finally
            // below, even when a check throws.
            if (!data.AccessSelections(model, null))
                throw new InvalidOperationException($"Cannot read the faces of '{feat.Name}'.");
            try
            {
                data.GetSelections3(out var sels, out _, out _, out _, out _);
                var current = (sels as object[])?.OfType<Face2>().ToList();
                if ((current?.Count ?? 0) == 0)
                    throw new InvalidOperationException($"'{feat.Name}' has lost its faces.");
                // The stored faces are matched against the saved signature and the edit body,
                // which is EditBody or else the first of EditBodies.
                current = FeatureChecks.Resolve(current, s.FaceSignature, data.EditBody ?? (data.EditBodies as object[])?.OfType<Body2>().FirstOrDefault(), model);
                var result = Analyse(current, s);
                result.Feature = feat.Name;
                return result;
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        // The error the last regeneration of the feature reported, if any.
        private static string ErrorOf(string name) =>
            name != null && _errors.TryGetValue(name, out string m) ? m : null;

        private static Feature Find(ModelDoc2 model, string name) =>
            name == null ? null : ((PartDoc)model).FeatureByName(name) as Feature;

        public static DisplaceResult InsertOrUpdate(SldWorks app, ModelDoc2 model, IList<Face2> faces,
            DisplaceSettings s, string featureName, bool create, Action<string, int, int> report, CancellationToken ct)
        {
            // Find returns null for a null name, so a live update with no feature name refuses,
            // and only an explicit create may insert.
            var feat = Find(model, featureName);
            if (feat == null && !create)
                throw new NoOpenSketchException("Live update waits for a Surface Displace feature. Click Generate to create it.");

            TextureGen.Ensure(s);
            if (s.ImagePng == null) throw new InvalidOperationException("Load an image first.");
            // Only a new feature with faces gets a fresh signature; an update keeps the one
            // already in s.
            if (feat == null && faces != null && faces.Count > 0)
                s.FaceSignature = FeatureChecks.Signature(faces);

            // An existing feature keeps the Names parameter only if it already has it.
            bool names = feat != null ? KeepsNames(feat) : !DevNoNamesParam;
            // NamesInFeature is set only while serializing and is reset in the finally, so s is
            // left unchanged even if ToXml throws.
            s.NamesInFeature = names;
            string xml;
            try { xml = s.ToXml(); }
            finally { s.NamesInFeature = false; }

            var timer = Stopwatch.StartNew();
            // Shared state is reset before any regeneration this call triggers, so the results
            // read afterwards belong only to this call.
            _regens = 0; _regenSeconds = 0; _nameSeconds = 0;
            _report = report; _ct = ct;
            _target = feat?.Name;
            _results.Clear(); _errors.Clear(); _lastError = null;

            try
            {
                if (feat != null)
                {
                    var data = (MacroFeatureData)feat.GetDefinition();
                    // A feature that has no body stored cannot change a solid, so refuse
                    // before the save.
                    bool solid = NeedsEditBody(model, data, s);
                    // HasEditBody answers true when the selections cannot be opened, so only a
                    // readable definition with no stored body is refused.
                    bool hadEdit = HasEditBody(model, data);
                    if (solid && !hadEdit)
                        throw new InvalidOperationException($"'{feat.Name}' was made with Output = Surface body on a solid: it cannot change the solid. Delete it and insert it again with Replace faces or Solid.");
                    // The new XML goes into the definition before Modify; if Modify fails, the
                    // error the regeneration recorded under this name is preferred to the generic
                    // message.
                    data.SetStringByName(SettingsParam, xml);
                    if (!FeatureChecks.Modify(feat, data, model, false))
                        throw new InvalidOperationException(ErrorOf(feat.Name) ?? $"Could not update '{feat.Name}'.");
                }
                else
                {
                    var body = (Body2)faces[0].GetBody();
                    // Only solid and sheet bodies are accepted; any other body type, or no body,
                    // stops the insert.
                    if (body == null || (body.GetType() != (int)swBodyType_e.swSolidBody && body.GetType() != (int)swBodyType_e.swSheetBody))
                        throw new InvalidOperationException("Select faces of a solid or surface body.");
                    // Every further face is compared with the first face's body through IsSame.
                    if (faces.Skip(1).Any(f => app.IsSame(f.GetBody(), body) != (int)swObjectEquality.swObjectSame))
                        throw new InvalidOperationException("All faces must belong to the same body.");

                    // Clearing first makes the feature's selections exactly these faces; the
                    // finally clears again afterwards.
                    model.ClearSelection2(true);
                    // The faces go to the extension call wrapped as dispatch objects.
                    int picked = model.Extension.MultiSelect2(faces.Select(f => new DispatchWrapper(f)).ToArray(), false, null);
                    // A count below the face count means some faces did not join the selection, so
                    // inserting would capture a partial set.
                    if (picked < faces.Count)
                        throw new InvalidOperationException("Could not select the faces for the feature.");

                    // Record the body whenever the feature has to edit it: the output
                    // replaces faces or is a solid, or the input is a surface body.
                    bool solidOut = s.Output == DisplaceOutput.Solid || s.Output == DisplaceOutput.ReplaceFaces || body.GetType() == (int)swBodyType_e.swSheetBody;
                    // With names on, the Settings and Names parameters are both created, Names
                    // with an empty value; the body is passed as the edit body only when solidOut
                    // holds.
                    var feature = model.FeatureManager.InsertMacroFeature3(BaseName, ProgIdName, null,
                        names ? new[] { SettingsParam, NamesParam } : new[] { SettingsParam },
                        names ? new[] { 0, 0 } : new[] { 0 },
                        names ? new[] { xml, "" } : new[] { xml }, null, null,
                        solidOut ? new[] { body } : null, AddIn.FeatureIcons(1), 0) as Feature;
                    // The failed feature has no name, so the message comes from _lastError set by
                    // Fail.
                    if (feature == null)
                        throw new InvalidOperationException(_lastError ?? "SOLIDWORKS did not create the Surface Displace feature.");
                    feat = feature;
                }
            }
            finally { _report = null; _ct = default; _target = null; model.ClearSelection2(true); }

            // The finally has already cleared the report, token and target. A regeneration error
            // is raised even when the feature was created or modified.
            string bad = ErrorOf(feat.Name);
            if (bad != null) throw new InvalidOperationException($"'{feat.Name}': {bad}");
            // If no regeneration stored a result for this name, an empty result still carries the
            // timings.
            var r = _results.TryGetValue(feat.Name, out DisplaceResult rr) ? rr : new DisplaceResult();
            r.FeatureSeconds = timer.Elapsed.TotalSeconds;
            r.Regenerations = _regens;
            r.RegenerateSeconds = _regenSeconds;
            r.NameSeconds = _nameSeconds;
            r.Feature = feat.Name;

            return r;
        }

        // Whether the feature carries the Names parameter.
        internal static bool KeepsNames(Feature feat)
        {
            // Any failure while reading the parameters counts as having no Names parameter.
            try
            {
                ((MacroFeatureData)feat.GetDefinition()).GetParameters(out var names, out _, out _);
                return (names as string[] ?? new string[0]).Contains(NamesParam);
            }
            catch { return false; }
        }

        // Name the entities of the output bodies: without a stored table the faces and
        // edges are simply numbered; otherwise the tags come from the table.
        private static void Name(MacroFeatureData data, List<Body2> bodies, string stored,
            Body2 edit, IList<Face2> faces, ModelDoc2 model, SldWorks app, string name)
        {
            // Null means the feature has no Names parameter, so faces and edges are simply
            // numbered. An empty string means the parameter exists and takes the table path.
            if (stored == null) { NameFaces(data, bodies); return; }
            var t = Stopwatch.StartNew();
            // Tags come from the table only when there is an edit body; otherwise only the label
            // naming below runs.
            if (edit != null)
            {
                foreach (var b in bodies)
                    Generator.TagFromTable(b, edit, faces, model, app, $"{model?.GetPathName()}|{name}", stored);
                // A new table produced by tagging is written back to the Names parameter; a
                // failure only logs, so naming goes on.
                if (Generator.NamesToStore != null)
                {
                    try { data.SetStringByName(NamesParam, Generator.NamesToStore); }
                    catch (Exception e) { Log.Info(BaseName, $"'{name}': its name table could not be kept ({e.Message})"); }
                }
                FeatureCache.TraceLine($"names: {Generator.TagNote}");
            }
            GeoFeature.NameByLabel(data, bodies);
            // Tied edges are named only for a single solid body with an edit body, and not when
            // the feature cache is on with round trip.
            if (edit != null && bodies.Count == 1 && bodies[0].GetType() == (int)swBodyType_e.swSolidBody
                && (!FeatureCache.Enabled || !FeatureCache.RoundTrip))
                BodyWriter.NameTiedEdges(data, bodies[0]);
            _nameSeconds += t.Elapsed.TotalSeconds;
        }

        // Failures are reported rather than thrown back to SOLIDWORKS.
        public object Regenerate(object app, object modelDoc, object feature) =>
            FeatureChecks.Callback("Regenerate", true, () => RegenerateGuarded(app, modelDoc, feature), null);

        private object RegenerateGuarded(object app, object modelDoc, object feature)
        {
            // The count and time are added in the finally, so failed and cancelled regenerations
            // are counted too.
            var t = Stopwatch.StartNew();
            try { return RegenerateCore(app, feature, modelDoc as ModelDoc2); }
            finally { _regens++; _regenSeconds += t.Elapsed.TotalSeconds; }
        }

        private object RegenerateCore(object app, object feature, ModelDoc2 model)
        {
            var feat = (Feature)feature;
            string name = feat.Name;
            // During an update of "Surface Displace1", only that feature gets the progress
            // callback and cancellation; other features rebuild without them.
            bool live = _target == null || _target == name;
            var data = (MacroFeatureData)feat.GetDefinition();
            // Marks the definition as being rebuilt before any of its data is read.
            FeatureChecks.MarkProviderInRebuild(data);
            var r = new DisplaceResult();
            Body2 edit = null;
            try
            {
                data.GetStringByName(SettingsParam, out string xml);
                var s = DisplaceSettings.FromXml(xml);
                // The name table kept in the Names parameter, if the feature has one.
                string stored = null;
                // stored becomes "" when the Names parameter exists without a value. A read error
                // only logs and leaves it null, which falls back to numbering.
                try
                {
                    data.GetParameters(out var names, out _, out var values);
                    int i = Array.IndexOf(names as string[] ?? new string[0], NamesParam);
                    if (i >= 0)
                        stored = (values as string[] ?? new string[0]).ElementAtOrDefault(i) ?? "";
                }
                catch (Exception e) { Log.Info(BaseName, $"'{name}': its parameters could not be read ({e.Message})"); }
                // Projection and pull planes are refreshed from the model before the build uses
                // them.
                ProjectionPlane.Refresh(model, s);
                if (s.UsePull) PullPlanes.Refresh(model, s.Pulls);
                TextureGen.Ensure(s);
                data.GetSelections3(out var sels, out _, out _, out _, out _);
                var current = (sels as object[])?.OfType<Face2>().ToList();
                // Fail returns a string, which becomes this regeneration's result.
                if ((current?.Count ?? 0) == 0)
                    return Fail(name, "its faces are missing.");

                edit = data.EditBody ?? (data.EditBodies as object[])?.OfType<Body2>().FirstOrDefault();
                current = FeatureChecks.Resolve(current, s.FaceSignature, edit, model);
                FeatureChecks.TraceRebuild(name, edit, current);

                // A stored body that does not match the faces is not used.
                string editMismatch = FeatureChecks.EditBodyMismatch((SldWorks)app, edit, current);
                // A body that does not match the resolved faces stops the rebuild with the
                // mismatch message.
                if (editMismatch != null)
                {
                    edit = null;
                    return Fail(name, editMismatch);
                }
                if (edit != null && FeatureChecks.Consume)
                    data.EnableMultiBodyConsume = true;
                var baseBody = edit ?? (Body2)current[0].GetBody();
                // Finished bodies are cached only without an edit body, or for Solid output on a
                // solid edit body; for other cases the key stays null.
                bool solidBody = edit == null || (s.Output == DisplaceOutput.Solid && edit.GetType() == (int)swBodyType_e.swSolidBody);
                // The base body joins the cache key only when there is an edit body or pulls are
                // used.
                var pieceBodies = edit != null || s.UsePull ? new[] { baseBody } : null;
                var body = solidBody ? FeatureCache.Key(model, name, s.ToXml(), current, pieceBodies, null) : null;
                var modeler = (Modeler)((SldWorks)app).GetModeler();
                var printset = FeatureCache.Get<DisplaceResult>(modeler, body, out var stats);
                // A cache hit reuses the stored statistics and marks the result as cached.
                if (printset != null)
                {
                    r = stats; r.FromCache = true;
                }
                else
                {
                    // The editor may have handed over the bodies it just generated for
                    // exactly these settings: take them instead of building again.
                    if (solidBody && (printset = PreviewHandoff.Take<DisplaceResult>(modeler, BaseName, model, name,
                        () => HandoffXml(s), current, pieceBodies, out var handed)) != null)
                    {
                        r = handed; r.FromPreview = true;
                        // The handed-over bodies are stored under the finished key and taken back
                        // for use.
                        printset = FeatureCache.PutAndTake(modeler, body, printset, r, false);
                    }
                    else
                    {
                    // The pieces of a solid result are kept under their own key, so only
                    // the part that is missing is built.
                    var built = solidBody && edit != null
                        ? FeatureCache.Key(model, name + PiecesEntry, s.ToXml(), current, s.UsePull ? pieceBodies : null, null)
                        : null;
                    var pieces = FeatureCache.Get<DisplaceResult>(modeler, built, out var pieceStats);
                    if (pieces != null)
                    {
                        r = pieceStats; r.PiecesFromCache = true;
                        // Only the finishing step runs on cached pieces, still reporting progress
                        // if live.
                        printset = DisplaceWriter.FromPieces((SldWorks)app, baseBody, current, pieces, r,
                            live ? _report : null);
                    }
                    else
                    {
                        // Captured so the callback stores the same result object that r refers to
                        // when the pieces are made.
                        var building = r;
                        // Features that are not live get no callback and an empty token, so they
                        // cannot report or be cancelled.
                        printset = DisplaceWriter.Build((SldWorks)app, baseBody, current, s, r,
                            live ? _report : null, live ? _ct : default,
                            built == null ? null : new Action<List<Body2>>(made => FeatureCache.Put(built, made, building, false)));
                    }
                    // The cancelled flag goes along with the bodies, so the cache can tell a
                    // cancelled build apart.
                    printset = FeatureCache.PutAndTake(modeler, body, printset, r, r.Cancelled);
                    }
                }
                // The result is recorded before the output checks, so InsertOrUpdate sees its
                // timings even when a check below fails.
                _results[name] = r;

                if (edit == null)
                {
                    // Without an edit body, Solid, ReplaceFaces and any sheet base body fail,
                    // because each of these must change a stored body.
                    if (s.Output == DisplaceOutput.Solid || s.Output == DisplaceOutput.ReplaceFaces || baseBody.GetType() == (int)swBodyType_e.swSheetBody)
                        return Fail(name, "it has no body to change (update it from the editor once).");
                    Name(data, printset, stored, null, current, model, (SldWorks)app, name);
                    return printset.ToArray();
                }

                if (edit.GetType() == (int)swBodyType_e.swSheetBody)
                {
                    Name(data, printset, stored, edit, current, model, (SldWorks)app, name);
                    // A single sheet result is returned alone; several are returned with multibody
                    // consume on.
                    if (printset.Count == 1) return printset[0];
                    data.EnableMultiBodyConsume = true;
                    return printset.ToArray();
                }

                // Replaced faces are returned without naming.
                if (s.Output == DisplaceOutput.ReplaceFaces) return printset[0];
                // Solid output is accepted only when the result reports a closed solid; otherwise
                // the note explains why.
                if (s.Output == DisplaceOutput.Solid && r.SolidClosed) { Name(data, printset, stored, edit, current, model, (SldWorks)app, name); return printset[0]; }
                if (s.Output == DisplaceOutput.Solid)
                    return Fail(name, GeoFeature.NotClosed(r.SolidNote));
                data.EnableMultiBodyConsume = true;
                // Surface output on a solid returns a copy of the solid first, then the new
                // surfaces; only the surfaces are named, numbered as if there were no edit body.
                var all = new[] { (Body2)edit.Copy2(false) }.Concat(printset).ToArray();
                Name(data, all.Skip(1).ToList(), stored, null, current, model, (SldWorks)app, name);
                return all;
            }
            catch (OperationCanceledException)
            {
                // The cancelled result is still recorded, and the solid stays as it was through a
                // copy of the edit body; without one, the rebuild fails.
                r.Cancelled = true;
                _results[name] = r;
                // A cancelled rebuild hands back a copy of the existing body.
                return (edit != null ? edit.Copy2(false) : null) ?? Fail(name, "cancelled.");
            }
            catch (Exception e) { return Fail(name, e.Message, e); }
        }

        // Whether the requested output needs the feature to edit a stored body.
        private static bool NeedsEditBody(ModelDoc2 model, MacroFeatureData data, DisplaceSettings s)
        {
            // These two outputs always need a stored body. Otherwise it depends on the first
            // selected face.
            if (s.Output == DisplaceOutput.ReplaceFaces || s.Output == DisplaceOutput.Solid) return true;
            // Unreadable selections count as needing a body.
            if (!data.AccessSelections(model, null)) return true;
            try
            {
                data.GetSelections3(out var sels, out _, out _, out _, out _);
                var first = (sels as object[])?.OfType<Face2>().FirstOrDefault();
                // A missing face or a face on a surface body needs a body, because the surface
                // itself must be edited.
                return first == null || ((Body2)first.GetBody()).GetType() == (int)swBodyType_e.swSheetBody;
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        // Whether the feature remembers a consumed body.
        private static bool HasEditBody(ModelDoc2 model, MacroFeatureData data)
        {
            // Unreadable selections count as having a body, so an update is not refused on that
            // ground.
            if (!data.AccessSelections(model, null)) return true;
            try { return data.EditBody != null || (data.EditBodies as object[])?.Length > 0; }
            finally { data.ReleaseSelectionAccess(); }
        }

        private static void NameFaces(MacroFeatureData data, IEnumerable<Body2> bodies)
        {
            var t = Stopwatch.StartNew();
            // Each output body gets its own numbering.
            int body = 0;
            foreach (var b in bodies)
            {
                body++;
                int f = 0;
                foreach (Face2 face in (object[])b.GetFaces())
                    if (data.GetFaceIdType(face) != SkippedIdType)
                        data.SetFaceUserId(face, body, ++f);
                int e = 0;
                foreach (Edge edge in (b.GetEdges() as object[]) ?? new object[0])
                    if (data.GetEdgeIdType(edge) != SkippedIdType)
                        data.SetEdgeUserId(edge, 1000 + body, ++e);
            }
            _nameSeconds += t.Elapsed.TotalSeconds;
        }

        // Log the failure and hand SOLIDWORKS the message.
        private static string Fail(string name, string message, Exception ex = null)
        {
            // The message is stored under the feature name and as the last error. The returned
            // string is what SOLIDWORKS receives as the regeneration result.
            Log.Warn(BaseName, $"'{name}': {message}", ex);
            _errors[name] = message;
            _lastError = message;
            return "Surface Displace: " + message;
        }

        /// <summary>
        /// Passes app to Callback, unlike Regenerate, which passes null.
        /// </summary>
        public object Edit(object app, object modelDoc, object feature) =>
            FeatureChecks.Callback("Edit", false, () => EditGuarded(app, modelDoc, feature), app);

        private object EditGuarded(object app, object modelDoc, object feature)
        {
            var feat = (Feature)feature;
            var data = (MacroFeatureData)feat.GetDefinition();
            data.GetStringByName(SettingsParam, out string xml);
            // Without a running add-in the user is only told to turn it on; otherwise the editor
            // opens with the document title, feature name and stored XML.
            if (AddIn.Instance == null)
                ((SldWorks)app).SendMsgToUser2("Turn on the VelleRel Suite add-in (Tools > Add-Ins) to edit this feature.", (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
            else AddIn.Instance.EditDisplace(((ModelDoc2)modelDoc).GetTitle(), feat.Name, xml);
            return null;
        }

        /// <summary>
        /// Security always returns null.
        /// </summary>
        public object Security(object app, object modelDoc, object feature) => null;
    }
}
