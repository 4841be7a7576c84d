using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.swconst;
using Body2 = SolidWorks.Interop.sldworks.Body2;
using Feature = SolidWorks.Interop.sldworks.Feature;
using IBody2 = SolidWorks.Interop.sldworks.IBody2;
using IFeature = SolidWorks.Interop.sldworks.IFeature;
using IModelDoc2 = SolidWorks.Interop.sldworks.IModelDoc2;
using IModelDocExtension = SolidWorks.Interop.sldworks.IModelDocExtension;
using IModelView = SolidWorks.Interop.sldworks.IModelView;
using IPartDoc = SolidWorks.Interop.sldworks.IPartDoc;
using ModelDoc2 = SolidWorks.Interop.sldworks.ModelDoc2;
using ModelView = SolidWorks.Interop.sldworks.ModelView;
using PartDoc = SolidWorks.Interop.sldworks.PartDoc;

namespace AdvancedSurfaceTools;

// The zebra-stripe display, and the preview bodies put into the part for it.
// Every preview feature added is remembered by the title of the part it was
// added to, so one that is left behind can be swept out later.
internal sealed class ZebraPreview
{
    /// <summary>
    /// The part this instance adds to and removes from; Sweep and Delete take the document instead.
    /// </summary>
    private readonly ModelDoc2 _doc;
    private string _shown;
    private readonly List<string> _features = new List<string>();

    public ZebraPreview(ModelDoc2 doc) => _doc = doc;

    // The display is the active view's.
    public static bool On(ModelDoc2 doc)
    {
        try { return (doc?.ActiveView as ModelView)?.DisplayZebraStripes ?? false; }
        catch (COMException) { return false; }
    }

    public static bool Switch(ModelDoc2 doc, bool on)
    {
        var view = doc?.ActiveView as ModelView;
        // False when there is no active view or the display is already as asked, so the caller can
        // tell whether it changed anything.
        if (view == null || view.DisplayZebraStripes == on) return false;
        view.DisplayZebraStripes = on;
        return true;
    }

    public bool Showing => _shown != null;
    public int Made => _features.Count;

    private Body2 BodyOf(string name)
    {
        // Looks the preview body up by name each time rather than keeping it; a null name gives
        // null, so HideShown is harmless with nothing shown.
        return name == null ? null
            : (((IPartDoc)(PartDoc)_doc).GetBodies2(
                    (int)swBodyType_e.swAllBodies, false)
                as object[] ?? new object[0])
                    .Cast<Body2>().FirstOrDefault(b => b.Name == name);
    }

    // Puts a copy of the body into the part as a feature of its own and
    // makes it the one shown; the one shown before is hidden.
    public bool Show(Body2 body)
    {
        Feature made;
        try
        {
            // A copy goes in, so the body passed in stays as it was.
            made = ((IPartDoc)(PartDoc)_doc).CreateFeatureFromBody3(
                (Body2)((IBody2)body).Copy(), false, 0) as Feature;
        }
        catch (COMException e)
        {
            Log.Warn("Zebra preview", "the preview could not be put into the part", e);
            return false;
        }
        if (made == null) return false;
        var name = ((IFeature)made).Name;
        // Recorded before anything else can fail, so Sweep can still find the feature if this
        // instance is lost.
        lock (Left) Left.Add((((IModelDoc2)_doc).GetTitle(), name));
        // Hides the earlier preview before the new name replaces it in _shown; done after, the old
        // body would stay visible.
        HideShown();
        _features.Add(name);
        _shown = name;
        var cut = BodyOf(name);
        // Hiding and showing again forces the new body to be drawn; a null lookup leaves it as
        // created.
        if (cut != null)
        {
            ((IBody2)cut).HideBody(true);
            ((IBody2)cut).HideBody(false);
        }
        return true;
    }

    public void HideShown()
    {
        try { ((IBody2)BodyOf(_shown))?.HideBody(true); }
        catch (COMException) { }
        _shown = null;
    }

    public void Remove()
    {
        // Deletes every preview this instance made, not only the one shown.
        Delete(_doc, _features);
        _features.Clear();
        _shown = null;
    }

    // Deletes the preview features still remembered for this part.
    public static void Sweep(ModelDoc2 doc)
    {
        // Features are matched by document title, so two open parts with the same title share
        // entries.
        var title = ((IModelDoc2)doc).GetTitle();
        List<string> names;
        // Copied under the lock so that Delete, which takes the lock again, can be called outside
        // it.
        lock (Left) names = Left.Where(x => x.Item1 == title)
                                .Select(x => x.Item2).ToList();
        if (names.Count > 0) Delete(doc, names);
    }

    /// <summary>
    /// Shared by all instances and possibly by several threads, hence every access is locked. Each
    /// entry is a part title and a feature name.
    /// </summary>
    private static readonly List<(string, string)> Left =
        new List<(string, string)>();

    // Selects the named features and deletes them; a name is forgotten
    // once its feature is no longer in the part.
    private static void Delete(ModelDoc2 doc, List<string> names)
    {
        // An empty list returns before the title is read or anything is selected.
        if (names.Count == 0) return;
        var title = ((IModelDoc2)doc).GetTitle();
        try
        {
            // Names whose feature is already gone are dropped here, so the select and delete only
            // see features still present.
            var features = names.Select(n => ((IPartDoc)(PartDoc)doc)
                    .FeatureByName(n) as Feature)
                .Where(f => f != null).ToList();
            if (features.Count > 0)
            {
                ((IModelDoc2)doc).ClearSelection2(true);
                // The mark 0 with append true builds up one selection, deleted in one call.
                foreach (var f in features) ((IFeature)f).Select2(true, 0);
                var gone = ((IModelDocExtension)((IModelDoc2)doc).Extension)
                    .DeleteSelection2(
                        (int)swDeleteSelectionOptions_e.swDelete_Children);
                if (!gone)
                    Log.Warn("Zebra preview", string.Format(
                        "{0} preview body feature(s) could not be deleted: {1}",
                        features.Count, string.Join(", ", names)), null);
                ((IModelDoc2)doc).ClearSelection2(true);
            }
        }
        catch (COMException e)
        {
            Log.Warn("Zebra preview", "the preview bodies could not be removed", e);
        }
        // A name is forgotten only when its feature is really gone, so a failed delete keeps it
        // for a later Sweep.
        lock (Left) Left.RemoveAll(x => x.Item1 == title && names.Contains(x.Item2)
            && ((IPartDoc)(PartDoc)doc).FeatureByName(x.Item2) == null);
    }
}
