/*
 * Classifies a set of faces as Whole, Band or Open and turns the result into a suggested mapping
 * and a note for the user. Of first checks whether every edge lies between two of the faces. Only
 * if not does it look for a face whose NURBS surface closes. Follower calls Of, Suggest and Note
 * each time it is applied, and keeps the mapping in step with the faces until the user picks
 * another one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    internal static class ClosedFaces
    {
        public sealed class Follower
        {
            public string Note { get; private set; }

            private readonly bool _onModel;
            private readonly MappingMode _own;

            // The mapping last given; a switch away from it is read as the user's.
            private MappingMode _set;
            /// <summary>
            /// Starts true only for a new feature. Once it is false, it never becomes true again,
            /// so the suggestion stops for good.
            /// </summary>
            private bool _on;

            public Follower(bool newFeature, MappingMode own, bool onModel)
            {
                _on = newFeature; _own = _set = own; _onModel = onModel;
            }

            /// <summary>
            /// Returns true only when it changed mode. For example: Band faces give Cylindrical, so
            /// _set and mode become Cylindrical and Note is filled in. If the user then picks
            /// another mode, the next call sees mode != _set and stops following.
            /// </summary>
            public bool Apply(SolidWorks.Interop.sldworks.SldWorks app, IList<Face2> faces, ref MappingMode mode)
            {
                if (!_on) return false;
                if (mode != _set) { _on = false; Note = null; return false; }
                var kind = Of(app, faces);
                // Faces that ask for nothing bring back the instance's own mapping, so a change
                // from a band to open faces restores it.
                var follow = Suggest(kind, _onModel) ?? _own;
                Note = follow != _own ? ClosedFaces.Note(kind, follow) : null;
                _set = follow;
                if (mode == follow) return false;
                mode = follow;
                return true;
            }
        }

        public enum Kind
        {
            // An edge of the faces is shared with a face outside them, and none of them closes on itself.
            Open,
            // A face closes on itself around an axis.
            Band,
            // Every edge of the faces lies between two of them.
            Whole,
        }

        // What the faces are, for a mapping: Whole when every edge lies between two of them, Band when one of
        // them closes on itself, Open otherwise.
        public static Kind Of(SolidWorks.Interop.sldworks.SldWorks app, IList<Face2> faces)
        {
            // A face counts as one of the set when it is the same wrapper, or when app.IsSame
            // reports the two as the same face.
            bool Among(Face2 face) => face != null && faces.Any(g => ReferenceEquals(g, face) || app.IsSame(g, face) == 1);

            if (faces == null || faces.Count == 0) return Kind.Open;
            bool shared = false;
            foreach (var f in faces)
            {
                foreach (var e in (((IFace2)f).GetEdges() as object[] ?? new object[0]).Cast<Edge>())
                {
                    var adj = ((IEdge)e).GetTwoAdjacentFaces2() as object[];
                    // An edge with fewer than two adjacent faces gives null here. Among rejects
                    // null, so an open edge stops the set from being Whole.
                    var a = adj != null && adj.Length > 0 ? adj[0] as Face2 : null;
                    var b = adj != null && adj.Length > 1 ? adj[1] as Face2 : null;
                    if (!Among(a) || !Among(b)) { shared = true; break; }
                }
                if (shared) break;
            }
            // Whole is decided before closure is read, so a closed set stays Whole even if one of
            // its faces also closes.
            if (!shared) return Kind.Whole;
            // A face whose surface closes on itself makes a band.
            foreach (var f in faces) try
            {
                var uv = (double[])((IFace2)f).GetUVBounds();
                var srf = ((IFace2)f).GetSurface() as ISurface;
                // A face whose surface gives no NURBS data is skipped. An exception is logged and
                // the loop goes on to the next face.
                if (!(srf.GetBSurfParams2(false, false, uv, 1e-7, out _) is double[] nurbs)) continue;
                if (DisplaceDomain.Closes(NurbsSurface.FromPacked(nurbs, true))) return Kind.Band;
            }
            catch (Exception e) { Log.Warn("Faces", "a face's closure could not be read", e); }
            return Kind.Open;
        }

        // The mapping the faces ask for, if they ask for one -- and onto the model, to keep the best of both.
        public static MappingMode? Suggest(Kind kind, bool onModel)
        {
            if (kind == Kind.Band) return MappingMode.Cylindrical;
            // Whole faces suggest OnModel only when onModel is set; otherwise, and for Open faces,
            // there is no suggestion.
            return kind == Kind.Whole && onModel ? MappingMode.OnModel : (MappingMode?)null;
        }

        /// <summary>
        /// Every kind other than Whole gets the band text. Follower asks for a note only when the
        /// suggestion differs from its own mapping, which never happens for Open faces.
        /// </summary>
        public static string Note(Kind kind, MappingMode mode) => kind == Kind.Whole
            ? $"Mapping = {EnumText.Of(mode)}: the faces close all round (no flat mapping can lay them out)"
            : $"Mapping = {EnumText.Of(mode)}: a face closes on itself around an axis";
    }
}
