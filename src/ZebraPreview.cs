/*
 * Copies bodies into the open part as features so the active view's zebra stripes can be seen on
 * them, then deletes those features again. Show turns a copy of a body into a feature, records the
 * part title and feature name in the static Left list, hides the body shown before and shows the
 * new one. Remove deletes every feature one instance made. Sweep deletes the recorded features of
 * a document seen again. Delete forgets an entry only once its feature is really gone, so a failed
 * delete is tried again by a later Sweep. The static On and Switch members act on the active view
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // A preview body put into the part as a feature, so its zebra stripes can be seen; the features are deleted again.
    internal sealed class ZebraPreview
    {
        public static bool Enabled;

        public static bool On(ModelDoc2 doc)
        {
            // No active view, or any COM failure while reading it, reads as stripes off.
            try { return (doc?.ActiveView as ModelView)?.DisplayZebraStripes ?? false; }
            catch (COMException) { return false; }
        }

        // Only the zebra stripes of the active view are switched; false when nothing changed.
        public static bool Switch(ModelDoc2 doc, bool on)
        {
            var view = doc?.ActiveView as ModelView;
            if (view == null || view.DisplayZebraStripes == on) return false;
            view.DisplayZebraStripes = on;
            return true;
        }

        public bool Showing => _shown != null;
        public int Made => _features.Count;

        // Each feature is remembered with the title of the part it was put into, so it can be removed later.
        private static readonly List<(string Doc, string Name)> Left = new List<(string, string)>();

        private readonly ModelDoc2 _doc;
        private readonly List<string> _features = new List<string>();
        private string _shown;

        public ZebraPreview(ModelDoc2 doc) { _doc = doc; }

        /// <summary>
        /// Bodies are searched by name among all bodies, hidden ones too, so HideShown can still
        /// find a hidden preview. A null name gives null.
        /// </summary>
        private Body2 BodyOf(string name) => name == null ? null
            : (((PartDoc)_doc).GetBodies2((int)swBodyType_e.swAllBodies, false) as object[] ?? new object[0])
                .Cast<Body2>().FirstOrDefault(b => b.Name == name);

        // One preview body is shown at a time: the previous one is hidden before the next one is shown.
        public bool Show(Body2 body)
        {
            Feature f;
            // A copy of the body becomes the feature, so the body that was passed in stays with
            // the caller.
            try { f = ((PartDoc)_doc).CreateFeatureFromBody3(body.Copy(), false, 0) as Feature; }
            catch (COMException e) { Log.Warn("Zebra preview", "the preview could not be put into the part", e); return false; }
            if (f == null) return false;
            var name = f.Name;
            // The feature is recorded before anything else can fail, so Sweep can still remove it
            // later.
            lock (Left) Left.Add((_doc.GetTitle(), name));
            // The previous body has to be hidden before _shown is overwritten, or its name is lost
            // and it stays visible.
            HideShown();
            _features.Add(name);
            _shown = name;
            // The body is hidden and shown again, not merely unhidden: an unhide that changes nothing can leave it hidden.
            var b = BodyOf(name);
            if (b != null) { b.HideBody(true); b.HideBody(false); }
            return true;
        }

        public void HideShown()
        {
            try { BodyOf(_shown)?.HideBody(true); }
            catch (COMException) { /* the last feature may already be gone */ }
            _shown = null;
        }

        public void Remove()
        {
            Delete(_doc, _features);
            _features.Clear();
            _shown = null;
        }

        // A preview left in the tree when the part was closed unsaved. The next time that document is seen,
        // it is taken out again.
        public static void Sweep(ModelDoc2 doc)
        {
            var title = doc.GetTitle();
            List<string> mine;
            // The names are copied to a list, because Delete changes Left while it runs.
            lock (Left) mine = Left.Where(x => x.Doc == title).Select(x => x.Name).ToList();
            if (mine.Count > 0) Delete(doc, mine);
        }

        private static void Delete(ModelDoc2 doc, List<string> names)
        {
            if (names.Count == 0) return;
            var title = doc.GetTitle();
            try
            {
                // Names whose feature no longer exists are dropped here, so nothing is selected
                // for them.
                var feats = names.Select(n => ((PartDoc)doc).FeatureByName(n) as Feature).Where(f => f != null).ToList();
                if (feats.Count > 0)
                {
                    // The selection is put on each feature itself, not by name.
                    doc.ClearSelection2(true);
                    // Each Select2 call adds to the selection, so a single delete removes every
                    // feature, together with its children.
                    foreach (var f in feats) f.Select2(true, 0);
                    if (!doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children))
                        Log.Warn("Zebra preview", $"{feats.Count} preview body feature(s) could not be deleted: {string.Join(", ", names)}");
                    doc.ClearSelection2(true);
                }
            }
            catch (COMException e) { Log.Warn("Zebra preview", "the preview bodies could not be removed", e); }
            // Entries whose feature is still present stay in Left; names that were already gone at
            // the lookup are forgotten as well.
            lock (Left) Left.RemoveAll(x => x.Doc == title && names.Contains(x.Name) && ((PartDoc)doc).FeatureByName(x.Name) == null);
        }
    }
}
