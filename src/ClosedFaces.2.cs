using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using Edge = SolidWorks.Interop.sldworks.Edge;
using Feature = SolidWorks.Interop.sldworks.Feature;
using Face2 = SolidWorks.Interop.sldworks.Face2;
using IEdge = SolidWorks.Interop.sldworks.IEdge;
using IFace2 = SolidWorks.Interop.sldworks.IFace2;
using IFeature = SolidWorks.Interop.sldworks.IFeature;
using IModelDoc2 = SolidWorks.Interop.sldworks.IModelDoc2;
using ISldWorks = SolidWorks.Interop.sldworks.ISldWorks;
using ISurface = SolidWorks.Interop.sldworks.ISurface;
using SldWorks = SolidWorks.Interop.sldworks.SldWorks;
using Surface = SolidWorks.Interop.sldworks.Surface;

namespace AdvancedSurfaceTools;

// Tells whether picked faces are an open patch, a band that closes round
// an axis, or a whole shape that closes all round, and which mapping that
// suggests.
internal static class ClosedFaces
{
    public enum Kind { Open, Band, Whole }

    /// Tells which shape the faces describe. An edge whose two adjacent
    /// faces are not both in the set makes the set open; an open set with
    /// a face whose surface closes on itself is a band.
    public static Kind Of(SldWorks app, IList<Face2> faces)
    {
        // No faces counts as open, so Suggest gives no mapping for an empty pick.
        if (faces == null || faces.Count == 0) return Kind.Open;
        // IsSame catches the same face reached through a different COM object, where reference
        // equality alone would miss it.
        bool BelongsToAFace(Face2 f) => f != null
            && faces.Any(g => ReferenceEquals(g, f)
                || app.IsSame(g, f) == (int)swObjectEquality.swObjectSame);
        bool open = false;
        foreach (var face in faces)
        {
            foreach (var edge in (((IFace2)face).GetEdges() as object[]
                ?? new object[0]).Cast<Edge>())
            {
                // A boundary edge has fewer than two adjacent faces; the missing one is null and
                // counts as outside the set.
                var adj = (((IEdge)edge).GetTwoAdjacentFaces2()
                    as object[]) ?? new object[0];
                var first = adj.Length > 0 ? adj[0] as Face2 : null;
                var second = adj.Length > 1 ? adj[1] as Face2 : null;
                if (!BelongsToAFace(first) || !BelongsToAFace(second))
                {
                    open = true;
                    break;
                }
            }
            if (open) break;
        }
        // Every edge has both faces in the set, so the faces close all round.
        if (!open) return Kind.Whole;
        foreach (var face in faces)
        {
            try
            {
                var uv = (double[])((IFace2)face).GetUVBounds();
                var packed = ((ISurface)(Surface)((IFace2)face).GetSurface())
                    .GetBSurfParams2(false, false, uv, 1e-7,
                        out bool d) as double[];
                // Only one face needs to close for a band; a face whose surface cannot be read is
                // logged and skipped.
                if (packed != null && DisplaceDomain.Closes(
                    NurbsSurface.FromPacked(packed, true))) return Kind.Band;
            }
            catch (Exception e)
            {
                Log.Warn("Faces", "a face's closure could not be read", e);
            }
        }
        return Kind.Open;
    }

    /// The mapping a shape suggests: Cylindrical for a band, OnModel for
    /// a whole shape when mapping on the model; otherwise none.
    public static MappingMode? Suggest(Kind kind, bool onModel)
    {
        if (kind == Kind.Band) return MappingMode.Cylindrical;
        if (kind == Kind.Whole && onModel) return MappingMode.OnModel;
        return null;
    }

    // The note shown for a mapping that was switched for the shape's sake.
    public static string Note(Kind kind, MappingMode mode) => kind == Kind.Whole
        ? "Mapping = " + EnumText.Of(mode)
            + ": the faces close all round (no flat mapping can lay them out)"
        : "Mapping = " + EnumText.Of(mode)
            + ": a face closes on itself around an axis";

    /// Follows the suggestion as the faces change, while the mapping is
    /// still the one it last set; once the mapping is changed by hand it
    /// stops following.
    public sealed class Follower
    {
        private readonly bool _onModel;
        private readonly MappingMode _own;
        private MappingMode _set;
        private bool _on;
        public string Note { get; private set; }

        public Follower(bool newFeature, MappingMode own, bool onModel)
            { _on = newFeature; _own = _set = own; _onModel = onModel; }

        public bool Apply(SldWorks app, IList<Face2> faces,
            ref MappingMode mode)
        {
            if (!_on) return false;
            // The mapping differs from what this last set, so the user changed it; following stops
            // for good.
            if (mode != _set) { _on = false; Note = null; return false; }
            var kind = Of(app, faces);
            var further = Suggest(kind, _onModel);
            var to = further ?? _own;
            // A note appears only when the suggestion overrode the mapping the feature started
            // with.
            Note = to != _own ? ClosedFaces.Note(kind, to) : null;
            _set = to;
            // True only when mode was changed, so the caller knows to refresh.
            if (mode == to) return false;
            mode = to;
            return true;
        }
    }
}
