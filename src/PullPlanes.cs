using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.swconst;
using SW = SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools;

/// The optional pull-direction box: reference planes whose normals give
/// the pull directions of a mould. Documents other than a part have none.
public static class PullPlanes
{
    // The selection mark of the pull-direction box.
    public const int Mark = 256;

    public static readonly int[] Filters =
    {
        (int)swSelectType_e.swSelPLANES,
    };

    public const string BoxLabel = "Pull directions (reference planes)";
    public const string BoxTip =
        "One or more reference planes (Front / Top / Right or your own)"
        + ": a plane's normal is a pull direction of the mould, both"
        + " ways. With several planes a shape takes the first plane its"
        + " faces look along within 45°, else the one they look along"
        + " most. A plane is read again at every rebuild.";

    /// The box's selection as directions, one per plane, in the order
    /// they were selected.
    public static List<PullDirection> Picked(SW.ModelDoc2 doc)
    {
        var list = new List<PullDirection>();
        var sel = (SW.SelectionMgr)doc.SelectionManager;
        int count = sel.GetSelectedObjectCount2(Mark);
        // Selection indices under a mark start at 1.
        for (int i = 1; i <= count; i++)
        {
            var obj = sel.GetSelectedObject6(i, Mark);
            if (obj is SW.Feature f
                && f.GetSpecificFeature2() is SW.RefPlane rp
                && ProjectionPlane.Normal(rp, out var n)
                && !list.Any(p => p.Name == f.Name))
            {
                list.Add(new PullDirection(f.Name, n));
            }
        }
        return list;
    }

    /// Each direction's normal, read again from its plane. A plane that
    /// is no longer found keeps the normal it had.
    public static void Refresh(SW.ModelDoc2 doc,
        IList<PullDirection>? pulls)
    {
        // Only a part has reference planes to read, so any other document is left unchanged.
        if (pulls == null || doc is not SW.PartDoc part) return;
        foreach (var p in pulls)
        {
            try
            {
                // A direction without a name cannot be looked up and keeps its stored normal.
                if (string.IsNullOrEmpty(p.Name)) continue;
                if (part.FeatureByName(p.Name) is SW.Feature f
                    && f.GetSpecificFeature2() is SW.RefPlane rp
                    && ProjectionPlane.Normal(rp, out var n))
                {
                    p.X = n.X;
                    p.Y = n.Y;
                    p.Z = n.Z;
                }
            }
            catch (COMException) { }
        }
    }

    /// Selects the directions' planes into the box by name. The names
    /// that are no longer reference planes are returned.
    public static List<string> Select(SW.ModelDoc2 doc,
        IList<PullDirection>? pulls)
    {
        var missing = new List<string>();
        if (pulls == null || doc is not SW.PartDoc part) return missing;
        foreach (var p in pulls)
        {
            SW.Feature? f = null;
            try { f = part.FeatureByName(p.Name) as SW.Feature; }
            catch (COMException) { }
            // A name that now refers to a feature other than a plane counts as missing, as does
            // one that is not found.
            if (f is SW.Feature && f.GetSpecificFeature2() is SW.RefPlane)
            {
                ((SW.IFeature)f).Select2(true, Mark);
            }
            else
            {
                missing.Add(p.Name);
            }
        }
        return missing;
    }

    /// Brings the box's selection in line with the directions it is
    /// meant to hold; nothing is done when the two already agree.
    public static void Sync(SW.ModelDoc2 doc, IList<PullDirection>? pulls)
    {
        var held = Picked(doc).Select(q => q.Name);
        var wanted = (pulls ?? new List<PullDirection>()).Select(q => q.Name);
        // Order counts: the same planes picked in another order are reselected.
        if (held.SequenceEqual(wanted)) return;
        var sel = (SW.SelectionMgr)doc.SelectionManager;
        // Deselected from the last index down, so earlier indices stay valid while items go.
        for (int n = sel.GetSelectedObjectCount2(Mark); n >= 1; n--)
        {
            sel.DeSelect2(n, Mark);
        }
        Select(doc, pulls);
    }

    /// The label and box pair, on the group, shown when the test says so.
    internal static void AddBox(PmpBuilder builder, SW.PropertyManagerPageGroup group,
        int labelId, int boxId, Func<bool> shown, List<object> held)
    {
        const int fwd = (int)swPropertyManagerPageControlType_e
            .swControlType_Label;
        const int plane = (int)swPropertyManagerPageControlType_e
            .swControlType_Selectionbox;
        const int opts = 3; // visible and enabled
        object? label = group.AddControl2(labelId, (short)fwd,
            BoxLabel, 1, opts, "");
        builder.Place(group, label, PmpBuilder.RowLabel);
        var box = (SW.PropertyManagerPageSelectionbox)group.AddControl2(boxId, (short)plane,
            "Pull directions", 1, opts, BoxTip);
        // Several planes may be held, unlike the projection box.
        box.SingleEntityOnly = false;
        box.Mark = Mark;
        box.Height = 40;
        box.SetSelectionFilters(Filters);
        builder.Place(group, box, 44);
        builder.ShowWhile(label, shown);
        builder.ShowWhile(box, shown);
        held.Add(label);
        held.Add(box);
    }

    /// The body's surface as a shadow of triangles, each turned the way
    /// its face's normals point.
    public static PullShadow? Shadow(SW.Body2? body)
    {
        if (body == null) return null;
        var soup = new List<double>();
        foreach (SW.Face2 face in (object[]?)((SW.IBody2)body).GetFaces()
            ?? new object[0])
        {
            float[]? tri = ((SW.Face2)face).GetTessTriangles(true) as float[];
            if (tri == null) continue;
            // The normals say which way the facet turns.
            float[]? nrm = ((SW.Face2)face).GetTessNorms() as float[];
            // Nine floats per triangle; a trailing partial triangle is skipped.
            for (int i = 0; i + 8 < tri.Length; i += 9)
            {
                var a = new Vec3(tri[i], tri[i + 1], tri[i + 2]);
                var b = new Vec3(tri[i + 3], tri[i + 4], tri[i + 5]);
                var c = new Vec3(tri[i + 6], tri[i + 7], tri[i + 8]);
                // With normals missing or too short for this triangle, the winding is kept as
                // tessellated.
                bool flip = nrm != null && nrm.Length > i + 2
                    && (b - a).Cross(c - a).Dot(
                        new Vec3(nrm[i], nrm[i + 1], nrm[i + 2])) < 0;
                // Swapping b and c reverses the winding so that its normal agrees with the face
                // normal.
                var (p, q, r) = flip ? (a, c, b) : (a, b, c);
                soup.Add(p.X); soup.Add(p.Y); soup.Add(p.Z);
                soup.Add(q.X); soup.Add(q.Y); soup.Add(q.Z);
                soup.Add(r.X); soup.Add(r.Y); soup.Add(r.Z);
            }
        }
        // Null when no face gave triangles, not an empty shadow.
        return soup.Count == 0 ? null : new PullShadow(soup.ToArray());
    }

    /// A one-line reading of the directions, for the notes.
    public static string Names(IList<PullDirection>? pulls) =>
        pulls is { Count: > 0 }
            ? string.Join(", ", pulls.Select(p => p.Name))
            : "none picked";
}
