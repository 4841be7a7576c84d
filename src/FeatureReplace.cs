using System;
using System.Linq;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    internal static class FeatureReplace
    {
        internal static string SwRevision;  // the SolidWorks revision number

        public static bool OldReorder;

        private static void Reorder(ModelDoc2 doc, string feature, string before)
        {
            // ReorderFeature2 from revision 33.2 on; older revisions (or OldReorder) use ReorderFeature
            if (!OldReorder && RevisionAtLeast(SwRevision, major: 33, minor: 2))
                doc.Extension.ReorderFeature2(feature, before, (int)swMoveLocation_e.swMoveBefore);
            else
                doc.Extension.ReorderFeature(feature, before, (int)swMoveLocation_e.swMoveBefore);
        }

        /// <summary>
        /// Only the first two dot-separated parts count: "33.2.0" against 33.2 gives true, "32.9"
        /// gives false, and null or "33" gives false.
        /// </summary>
        internal static bool RevisionAtLeast(string revision, int major, int minor)
        {
            var p = (revision ?? "").Split('.');
            if (p.Length < 2 || !int.TryParse(p[0], out var maj) || !int.TryParse(p[1], out var min)) return false;
            return maj > major || (maj == major && min >= minor);
        }
        // the faces a feature takes as input, as persistent references
        public static List<object> FeatureFaces(ModelDoc2 model, string featureName, string signature)
        {
            var refs = new List<object>();
            // The cast to PartDoc means this only works in part documents.
            var feature = ((PartDoc)model).FeatureByName(featureName) as Feature;
            var data = feature?.GetDefinition() as MacroFeatureData;
            if (data == null) return refs;
            // Selections can be read only between AccessSelections and ReleaseSelectionAccess, so
            // the release sits in finally.
            if (!data.AccessSelections(model, null)) return refs;
            try
            {
                data.GetSelections3(out var selected, out _, out _, out _, out _);

                // the selected faces, resolved per signature against the feature's body
                var faces = ((selected as object[])?.OfType<Face2>().ToList()) ?? new List<Face2>();
                if (faces.Count > 0)
                    faces = FeatureChecks.Resolve(faces, signature, data.EditBody ?? (data.EditBodies as object[])?.OfType<Body2>().FirstOrDefault(), model);
                foreach (var face in faces)
                {
                    // Faces with no persistent reference are skipped, so the list can be shorter
                    // than the faces.
                    if (((IModelDocExtension)model.Extension).GetPersistReference3(face) is byte[] reference)
                        refs.Add(reference);
                }
            }
            finally
            {
                data.ReleaseSelectionAccess();
            }
            return refs;
        }

        /// <summary>
        /// Anything that is not a byte array maps to the empty string, so all such references share
        /// a single key.
        /// </summary>
        public static string KeyOf(object persistRef) => persistRef is byte[] b ? Convert.ToBase64String(b) : "";

        public static bool Changed(IEnumerable<object> refsAtOk, IEnumerable<string> editKeys)
        {
            // A null key set counts as changed. Duplicate references collapse in the set, so order
            // and repeats are ignored.
            if (editKeys == null) return true;  // no basis to compare against
            var set = new HashSet<string>(refsAtOk?.Select(KeyOf) ?? new string[0]);
            return !set.SetEquals(editKeys);
        }

        // per document: the user's rollback bar, the feature rolled back to, and whether it was released again
        private static readonly Dictionary<string, (string original, string rolledTo, bool released)> _bar =
            new Dictionary<string, (string original, string rolledTo, bool released)>();

        /// <summary>
        /// Keys on path plus title so unsaved documents, whose path is empty, still tell apart by
        /// title.
        /// </summary>
        private static string DocKey(ModelDoc2 doc) => doc.GetPathName() + "|" + doc.GetTitle();

        // the first rolled-back feature (the user's rollback bar), or null when there is none
        private static string FirstRolledBack(ModelDoc2 doc)
        {
            for (var f = (Feature)doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
                if (f.IsRolledBack()) return f.Name;
            return null;
        }

        // roll back to just before the feature. The user's rollback bar, if any, is recorded to restore after the edit.
        public static bool RollBefore(ModelDoc2 doc, string feature)
        {
            var key = DocKey(doc);
            var bar = FirstRolledBack(doc);
            // remember the user's bar only if it is not ours already - a second capture would find our own rollback
            if (!_bar.TryGetValue(key, out var seen) || seen.released || bar != feature) _bar[key] = (bar, feature, released: false);
            return doc.FeatureManager.EditRollback((int)swMoveRollbackDirection_e.swMoveRollbackDirectionBefore, feature);
        }

        // roll the document forward again, to the user's rollback bar when it is still valid, otherwise to the end
        public static void RollToEnd(ModelDoc2 doc)
        {
            var key = DocKey(doc);
            var bar = _bar.TryGetValue(key, out var seen) ? UserBar(doc, seen) : null;
            // released on both branches: the next roll must remember the user's bar again
            if (_bar.TryGetValue(key, out seen)) _bar[key] = (seen.original, seen.rolledTo, released: true);
            if (bar != null)
                doc.FeatureManager.EditRollback((int)swMoveRollbackDirection_e.swMoveRollbackDirectionBefore, bar);
            else
                doc.FeatureManager.EditRollback((int)swMoveRollbackDirection_e.swMoveRollbackDirectionToEnd, "");
        }

        // the user's bar, validated: it must still exist, differ from the feature rolled back to, and not lie before it
        private static string UserBar(ModelDoc2 doc, (string original, string rolledTo, bool released) bar)
        {
            if (bar.original == null || bar.original == bar.rolledTo) return null;
            if (!(((PartDoc)doc).FeatureByName(bar.original) is Feature)) return null;
            // If the feature rolled to still exists and comes after the user's bar, restoring the
            // bar would hide it, so the roll goes to the end.
            if (bar.rolledTo != null && ((PartDoc)doc).FeatureByName(bar.rolledTo) != null && !Before(doc, bar.rolledTo, bar.original)) return null;
            return bar.original;
        }

        // suppress the feature to replace. Returns the name of the feature after it, or null when there is none.
        // Throws when the feature is not there or cannot be suppressed.
        public static string Prepare(ModelDoc2 doc, string oldName)
        {
            // Rolls forward first so the feature and everything after it are live before it is
            // suppressed.
            RollToEnd(doc);

            var feature = ((PartDoc)doc).FeatureByName(oldName) as Feature
                ?? throw new InvalidOperationException("'" + oldName + "' was not found to replace it.");
            // The next feature is read before suppressing, so Commit can later put the new feature
            // back in the same place.
            var next = feature.GetNextFeature() as Feature;
            doc.ClearSelection2(true);
            // The feature must be the only selection for EditSuppress2 to act on it alone.
            if (!feature.Select2(false, 0) || !doc.EditSuppress2())
                throw new InvalidOperationException("'" + oldName + "' could not be suppressed to replace it.");
            doc.ClearSelection2(true);
            return next?.Name;
        }

        // swap the old feature for the new one: reorder, delete the old one, and name the new one after it.
        // Returns null on success; otherwise a note to put in the dialog.
        public static string Commit(ModelDoc2 doc, string oldName, string newName, string next, out string note)
        {
            note = null;
            var part = (PartDoc)doc;

            // put it where the old one stood
            if (next != null && next != newName && part.FeatureByName(next) != null)
            {
                Reorder(doc, newName, next);
                // checked rather than assumed: the reorder may be refused
                if (!Before(doc, newName, next))
                    note = "'" + oldName + "' could not go back before '" + next + "' (it uses faces '" + oldName +
                        "' now changes): it is at the end of the tree now.";
            }

            // delete the old one
            var old = part.FeatureByName(oldName) as Feature;
            doc.ClearSelection2(true);
            // A missing old feature is not an error; only a failed select or delete is reported.
            if (old != null && (!old.Select2(false, 0) || !doc.Extension.DeleteSelection2(0)))
                return "'" + oldName + "' could not be deleted";
            doc.ClearSelection2(true);

            // name it after the old one (the next run then finds its settings by the name)
            var created = part.FeatureByName(newName) as Feature;
            if (created != null && newName != oldName)
            {
                // The cache is renamed too, so stored settings follow the feature name.
                created.Name = oldName;
                FeatureCache.Rename(doc, newName, oldName);
            }
            FeatureChecks.AbsorbSketches(doc, oldName);
            return null;
        }

        /// <summary>
        /// True only when a is found before b in the tree; false when b comes first or neither is
        /// present.
        /// </summary>
        private static bool Before(ModelDoc2 doc, string a, string b)
        {
            for (var f = (Feature)doc.FirstFeature(); f != null; f = (Feature)f.GetNextFeature())
            {
                if (f.Name == a) return true;
                if (f.Name == b) return false;
            }
            return false;
        }

        // a feature's page failed to open: roll the active document forward again if this add-in rolled it back
        public static void OpenFailed(SldWorks app, string tool)
        {
            try
            {
                var doc = app?.ActiveDoc as ModelDoc2;
                // Only a rollback this add-in made and has not yet released is undone.
                if (doc == null || !_bar.TryGetValue(DocKey(doc), out var bar) || bar.released) return;
                RollToEnd(doc);
                // Failures here are logged, never thrown, because the caller is already handling a
                // failed open.
                Log.Warn(tool, "the page on '" + bar.rolledTo + "' did not open: rolled forward again", null);
            }
            catch (Exception ex) { Log.Warn(tool, "rolling forward after a failed open failed", ex); }
        }

        /// <summary>
        /// Undoes Prepare by unsuppressing the old feature; does nothing if it no longer exists.
        /// </summary>
        public static void Abort(ModelDoc2 doc, string oldName)
        {
            var feature = ((PartDoc)doc).FeatureByName(oldName) as Feature;
            if (feature == null) return;
            doc.ClearSelection2(true);
            if (feature.Select2(false, 0)) doc.EditUnsuppress2();
            doc.ClearSelection2(true);
        }
    }
}
