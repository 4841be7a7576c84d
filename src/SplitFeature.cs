/*
 * Turns a selected solid or surface body, plus optional picked faces, into a macro feature whose
 * rebuild replaces or accompanies the body with surface bodies. InsertOrUpdate stores the settings
 * as XML, selects the picked faces and records a signature for them, then inserts the feature or
 * rewrites the settings of an existing one. On each rebuild Regenerate reads the settings, finds
 * the body and picked faces again, and calls Build, which gets face groups from Groups and makes
 * one sheet per group. Failures and summaries go into static dictionaries keyed by feature name,
 * which InsertOrUpdate reads back after its call to SOLIDWORKS returns. Edit hands the stored XML
 * to the loaded add-in's editor.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

// COM macro feature that splits a solid or surface body into surface bodies; each surface body is
// rebuilt from a group of the body's faces with Modeler.CreateSheetFromFaces.
namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The ProgId equals ProgIdName, which InsertOrUpdate passes to InsertMacroFeature3, so this
    /// class is the one whose callbacks run for the feature.
    /// </summary>
    [ComVisible(true)]
    [Guid("4F62B4EF-A980-44DF-AFBC-F55CD27A6A5F")]
    [ProgId("AdvancedSurfaceTools.SplitBody")]
    public class SplitFeature : ISwComFeature
    {
        public const string ProgIdName = "AdvancedSurfaceTools.SplitBody";
        private const string BaseName = "Split Body";
        internal const string SettingsParam = "Settings";
        internal const int Icon = 10;
        /// <summary>
        /// Faces and edges whose id type equals this value are skipped by Name and get no user id.
        /// </summary>
        private const int GeneratedId = 2;

        /// <summary>
        /// Feature name to failure message, written by Fail and cleared only when InsertOrUpdate
        /// starts.
        /// </summary>
        private static readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
        /// <summary>
        /// Feature name to the face-count summary from Groups, with ", the body kept" appended when
        /// KeepOriginal is on.
        /// </summary>
        private static readonly Dictionary<string, string> _info = new Dictionary<string, string>();
        private static string _lastError;              // why the last manager call returned nothing
        public static bool BareSingle;                 // a lone result is returned as a single body
        public static bool StoreConsume;               // store multi-body consume on a created feature

        /// <summary>
        /// A null name yields null, which sends InsertOrUpdate down the create path; the cast
        /// requires the document to be a part.
        /// </summary>
        private static Feature Find(ModelDoc2 model, string name) =>
            name == null ? null : ((PartDoc)model).FeatureByName(name) as Feature;

        // === creation (UI and macro) ===

        // Updates the feature at `featureName`, else inserts a new macro feature on `body` (or on the faces'
        // body) carrying `faces`.
        /// <summary>Returns the feature name and, for what was done, a result, or why it was not.</summary>
        public static (string name, string info) InsertOrUpdate(SldWorks app, ModelDoc2 model, Body2 body, IList<Face2> faces, SplitSettings s, string featureName)
        {
            // Reset the shared state so only messages recorded during this call are reported.
            _errors.Clear(); _lastError = null; _info.Clear();
            var f = Find(model, featureName);
            faces = faces ?? new List<Face2>();
            try
            {
                if (f != null)                          // update in place
                {
                    // Updating rewrites only the settings; the stored body and face selections
                    // stay as they were.
                    var d = (MacroFeatureData)f.GetDefinition();
                    d.SetStringByName(SettingsParam, s.ToXml());
                    if (!FeatureChecks.Modify(f, d, model))
                        throw new InvalidOperationException(ErrorOf(f.Name) ?? "Could not update '" + f.Name + "'.");
                }
                else                                    // create
                {
                    // An explicit body wins, then the body of the first picked face; with neither,
                    // creation stops.
                    body = body ?? (faces.Count > 0 ? (Body2)faces[0].GetBody() : null)
                        ?? throw new InvalidOperationException("Select the body to split.");
                    // In swBodyType_e, 0 and 1 are solid and sheet bodies, so any other body type
                    // is rejected here.
                    if (body.GetType() != 0 && body.GetType() != 1)
                        throw new InvalidOperationException("Select a solid or surface body.");
                    if (faces.Any(fc => app.IsSame(fc.GetBody(), body) != 1))
                        throw new InvalidOperationException("The picked faces must lie on the body.");

                    // The signature travels inside the settings XML so Regenerate can pass it to
                    // FeatureChecks.Resolve; an empty string with no stored selections means no
                    // picks.
                    s.FaceSignature = faces.Count > 0 ? FeatureChecks.Signature(faces) : "";
                    // Only the picked faces must be selected when the feature is inserted;
                    // DispatchWrapper lets the faces travel as COM objects, and fewer selected
                    // than given aborts.
                    model.ClearSelection2(true);
                    if (faces.Count > 0 && model.Extension.MultiSelect2(
                            faces.Select(fc => new DispatchWrapper(fc)).ToArray(), false, null) < faces.Count)
                        throw new InvalidOperationException("Could not select the faces for the feature.");

                    // The body goes in as the feature's edit body, which Regenerate reads back
                    // through EditBody or EditBodies.
                    var created = model.FeatureManager.InsertMacroFeature3(
                        BaseName,
                        ProgIdName,
                        null,
                        new[] { SettingsParam },
                        new[] { 0 },
                        new[] { s.ToXml() },
                        null,
                        null,
                        new[] { body },
                        AddIn.FeatureIcons(Icon),
                        0);
                    // A null result is explained by the last failure Fail recorded during the
                    // call, if there was one.
                    if (created == null)
                        throw new InvalidOperationException(_lastError
                            ?? "SOLIDWORKS did not create the Split Body feature (is the add-in registered? run Register-AddIn.cmd as administrator).");
                    f = created;
                    if (StoreConsume)
                    {
                        var d = (MacroFeatureData)f.GetDefinition();
                        d.EnableMultiBodyConsume = true;
                        FeatureChecks.Modify(f, d, model);
                    }
                }
            }
            finally { model.ClearSelection2(true); }

            // The feature can exist while a rebuild during this call still failed, so the error
            // recorded under its final name is checked as well.
            string err = ErrorOf(f.Name);
            if (err != null) throw new InvalidOperationException("'" + f.Name + "': " + err);
            return (f.Name, _info.TryGetValue(f.Name, out string info) ? info : null);
        }

        // === building the surface bodies ===

        /// <summary>
        /// Finds the faces belonging together: the faces of the body are grouped over their shared edges
        /// and the picked faces by FaceGroups.Split.
        /// </summary>
        public static List<List<int>> Groups(SldWorks app, Body2 body, IList<Face2> picked, out List<Face2> all, out string info)
        {
            // A null face array counts as no faces, which leaves every list below empty.
            all = ((object[])body.GetFaces() ?? Array.Empty<object>()).Cast<Face2>().ToList();
            // Faces are indexed by their box string so a face from an edge or a pick needs IsSame
            // only when boxes collide; two faces with the same box share one list of two indices.
            var byBox = new Dictionary<string, List<int>>();
            for (int i = 0; i < all.Count; i++)
            {
                string k = BoxKey(all[i]);
                if (!byBox.TryGetValue(k, out var l)) byBox[k] = l = new List<int>();
                l.Add(i);
            }
            var faces = all;
            // Returns -1 for a null face, an unknown box, or a box list where no face matches by
            // IsSame.
            int Idx(Face2 f)
            {
                if (f == null || !byBox.TryGetValue(BoxKey(f), out var c)) return -1;
                if (c.Count == 1) return c[0];
                foreach (int i in c) if (app.IsSame(f, faces[i]) == 1) return i;
                return -1;
            }

            // Only edges with exactly two Face2 neighbours become pairs; a neighbour Idx cannot
            // match enters the pair as -1.
            var edges = new List<(int, int)>();
            foreach (Edge e in (object[])body.GetEdges() ?? Array.Empty<object>())
                if (e.GetTwoAdjacentFaces2() is object[] adj && adj.Length == 2
                    && adj[0] is Face2 fa && adj[1] is Face2 fb)
                    edges.Add((Idx(fa), Idx(fb)));

            var pickedIdx = new List<int>();
            foreach (var f in picked ?? new List<Face2>())
            {
                int i = Idx(f);
                // This throw is caught in RegenerateGuarded and turned into a Fail message.
                if (i < 0) throw new InvalidOperationException("a picked face is not on the body.");
                pickedIdx.Add(i);
            }

            var groups = FaceGroups.Split(all.Count, edges, pickedIdx);
            // A group counts as coming from the picks when its first index is a picked face; with
            // 12 faces, 3 groups and 1 such group the text ends "(1 from the picked faces, 2 from
            // the rest)".
            int fromPicks = groups.Count(g => pickedIdx.Contains(g[0]));
            info = $"{groups.Count} surface bod{(groups.Count == 1 ? "y" : "ies")} from {all.Count} face(s)"
                 + (pickedIdx.Count == 0 ? " (one per face)"
                                         : $" ({fromPicks} from the picked faces, {groups.Count - fromPicks} from the rest)");
            return groups;
        }

        /// <summary>
        /// Makes one sheet per group in group order; the first group CreateSheetFromFaces rejects
        /// ends the build with an exception.
        /// </summary>
        public static List<Body2> Build(SldWorks app, Body2 body, IList<Face2> picked, out string info)
        {
            var groups = Groups(app, body, picked, out var all, out info);
            var modeler = (Modeler)app.GetModeler();
            var bodies = new List<Body2>();
            foreach (var g in groups)
            {
                var sheet = modeler.CreateSheetFromFaces(g.Select(i => all[i]).ToArray())
                    ?? throw new InvalidOperationException($"SOLIDWORKS could not make a surface body of {g.Count} face(s).");
                bodies.Add(sheet);
            }
            return bodies;
        }

        /// <summary>
        /// Both lookups return null for a null name or an unrecorded feature.
        /// </summary>
        internal static string ErrorOf(string name) => name != null && _errors.TryGetValue(name, out var m) ? m : null;
        internal static string InfoOf(string name) => name != null && _info.TryGetValue(name, out var m) ? m : null;
        // Records why the feature failed and returns the message for the rebuild.
        private static string Fail(string name, string message, System.Exception ex = null)
        {
            // Logs the failure and stores it twice, per feature and as the latest, so
            // InsertOrUpdate can report it; the returned string becomes the Regenerate result in
            // place of bodies.
            Log.Warn(BaseName, "'" + name + "': " + message, ex);
            _errors[name] = message;
            _lastError = message;
            return "Split Body: " + message;
        }

        // === rebuild ===

        public object Regenerate(object app, object modelDoc, object feature)
        {
            // All rebuild work runs inside RegenerateGuarded through FeatureChecks.Callback.
            return FeatureChecks.Callback("Regenerate", true, () => RegenerateGuarded(app, modelDoc, feature));
        }

        private object RegenerateGuarded(object app, object modelDoc, object feature)
        {
            // The name is read first so every later failure can be recorded under it.
            string name = ((Feature)feature).Name;
            var data = (MacroFeatureData)((Feature)feature).GetDefinition();
            FeatureChecks.MarkProviderInRebuild(data);
            var m = (ModelDoc2)modelDoc;
            try
            {
                data.GetStringByName(SettingsParam, out string xml);
                var s = SplitSettings.FromXml(xml);

                // The stored edit body is used, else the first Body2 among the edit bodies.
                Body2 body = data.EditBody ?? (data.EditBodies as object[])?.OfType<Body2>().FirstOrDefault();
                if (body == null) return Fail(name, "its body is missing.");
                // Only the first output, the selected objects, is used; anything that is not a
                // Face2 is dropped.
                data.GetSelections3(out object faces, out _, out _, out _, out _);
                var picked = (faces as object[])?.OfType<Face2>().ToList() ?? new List<Face2>();
                // The picked faces are found again on the body through their signature.
                if (picked.Count > 0 || s.FaceSignature.Length > 0)
                {
                    picked = FeatureChecks.Resolve(picked, s.FaceSignature, body, m);
                    if (picked == null || picked.Count == 0) return Fail(name, "its picked faces are missing.");
                    // A non-null result is itself the failure message.
                    string stale = FeatureChecks.EditBodyMismatch((SldWorks)app, body, picked);
                    if (stale != null) return Fail(name, stale);
                }

                var sheets = Build((SldWorks)app, body, picked, out string info);
                _info[name] = info + (s.KeepOriginal ? ", the body kept" : "");
                // Multi-body consume is set on every rebuild, whatever StoreConsume is.
                data.EnableMultiBodyConsume = true;
                Name(data, sheets);                          // faces and edges get user ids
                // With BareSingle on, KeepOriginal off and exactly one sheet, a lone Body2 is
                // returned instead of an array.
                if (BareSingle && !s.KeepOriginal && sheets.Count == 1) return sheets[0];
                // With KeepOriginal on, a copy of the body comes first: three sheets give an array
                // of four bodies.
                return (s.KeepOriginal
                    ? new[] { body.Copy2(false) }.Concat(sheets) : (IEnumerable<Body2>)sheets).ToArray();
            }
            catch (Exception ex) { return Fail(name, ex.Message, ex); }
        }

        // Every face and edge without a generated id gets a user id per sheet.
        private static void Name(MacroFeatureData data, IEnumerable<Body2> sheets)
        {
            // Sheets are numbered from 1; the second sheet's faces get ids (2, 1), (2, 2) and so
            // on and its edges (1002, 1), (1002, 2); the counters restart per sheet and advance
            // only for named entities.
            int n = 0;
            foreach (var sheet in sheets)
            {
                n++;
                int i = 0, e = 0;
                foreach (Face2 f in (object[])sheet.GetFaces())
                    if (data.GetFaceIdType(f) != GeneratedId)
                        data.SetFaceUserId(f, n, ++i);
                foreach (Edge ed in sheet.GetEdges() as object[] ?? Array.Empty<object>())
                    if (data.GetEdgeIdType(ed) != GeneratedId)
                        data.SetEdgeUserId(ed, 1000 + n, ++e);
            }
        }

        // === edit ===

        public object Edit(object app, object modelDoc, object feature)
        {
            // Edit runs through the same FeatureChecks.Callback wrapper as Regenerate, with app
            // also passed in.
            return FeatureChecks.Callback("Edit", false, () => EditGuarded(app, modelDoc, feature), app);
        }

        private object EditGuarded(object app, object modelDoc, object feature)
        {
            var f = (Feature)feature;
            ((MacroFeatureData)f.GetDefinition()).GetStringByName(SettingsParam, out string xml);
            // With the add-in not loaded the user is only told to turn it on; either way null is
            // returned.
            if (AddIn.Instance == null)
                ((SldWorks)app).SendMsgToUser2("Turn on the VelleRel Suite add-in (Tools > Add-Ins) to edit this feature.",
                    (int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
            else AddIn.Instance.EditSplit(((ModelDoc2)modelDoc).GetTitle(), f.Name, xml);
            return null;
        }

        // === unused callbacks ===

        public object Security(object app, object modelDoc, object feature) => null;

        /// <summary>
        /// Round-trip "R" formatting with invariant culture gives equal boxes equal strings on any
        /// locale; a box of 0, 0, 0, 1, 2, 3 becomes "0;0;0;1;2;3".
        /// </summary>
        internal static string BoxKey(Face2 f) => string.Join(";",
            ((double[])f.GetBox()).Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
    }
}
