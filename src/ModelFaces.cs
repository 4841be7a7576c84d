/*
 * Reads, for each selected face, its tessellated triangles, mesh normals and NURBS surface into
 * parallel lists in the same order as the faces. From these it builds a FaceProjector and an edge
 * snapper. Index k in every list, and in the closest-point callback, refers to faces[k]. A face
 * with no tessellation aborts the read; missing normals or surfaces are kept as null entries.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    // Triangle soups, surfaces and a project-to-faces function, for the faces the user selected.
    internal sealed class ModelFaces
    {
        public FaceProjector Projector;
        public GeoBuilder.EdgeSnap Edges;
        /// <summary>
        /// Each entry is a flat array of x, y, z triples for one face's triangles.
        /// </summary>
        public readonly List<double[]> Soups = new List<double[]>();
        /// <summary>
        /// An entry is null when the face gives no normals.
        /// </summary>
        public readonly List<double[]> Norms = new List<double[]>();
        /// <summary>
        /// An entry is null when the face's surface could not be read as NURBS.
        /// </summary>
        public readonly List<NurbsSurface> Surfaces = new List<NurbsSurface>();

        public static ModelFaces Read(IList<Face2> faces, bool acrossFaces = false)
        {
            var mf = new ModelFaces();
            foreach (var f in faces)
            {
                // Only a missing tessellation throws; the normals and surface below are optional.
                mf.Soups.Add(ToDoubles(((IFace2)f).GetTessTriangles(true))
                    ?? throw new InvalidOperationException(
                        "SOLIDWORKS returned no tessellation for a face. "
                        + "Make sure the part is shown in the graphics area."));
                mf.Norms.Add(ToDoubles(((IFace2)f).GetTessNorms()));
                NurbsSurface s = null;
                try
                {
                    var bounds = (double[])((IFace2)f).GetUVBounds();
                    var surface = (Surface)((IFace2)f).GetSurface();
                    if (surface.GetBSurfParams2(false, false, new[] { bounds[0], bounds[1], bounds[2], bounds[3] }, 1e-7, out _) is double[] p)
                        s = NurbsSurface.FromPacked(p, true);
                }
                catch (Exception) { /* the face is left without a NURBS surface */ }
                mf.Surfaces.Add(s);
            }
            mf.Projector = new FaceProjector(mf.Soups, mf.Norms, mf.Surfaces,
                (k, p) => Closest(faces[k], p)) { AcrossFaces = acrossFaces };
            mf.Edges = GeoBuilder.EdgeSnap.Build(faces, true);
            return mf;
        }

        private static (Vec3 Point, Vec3 Normal)? Closest(Face2 face, Vec3 p)
        {
            try
            {
                var cp = ((IFace2)face).GetClosestPointOn(p.X, p.Y, p.Z) as double[];
                if (cp == null || cp.Length < 3) return null;
                // The normal is taken from the first three values of EvaluateAtPoint at the
                // closest point. Any failure gives null.
                var ev = ((Surface)((IFace2)face).GetSurface()).EvaluateAtPoint(cp[0], cp[1], cp[2]) as double[];
                if (ev == null || ev.Length < 3) return null;
                var n = new Vec3(ev[0], ev[1], ev[2]);
                return n.Length > 0.5 ? (new Vec3(cp[0], cp[1], cp[2]), n) : ((Vec3 Point, Vec3 Normal)?)null;
            }
            catch (Exception) { return null; }
        }

        // The point snapped onto an edge of the faces, or the point itself.
        public Vec3 OntoEdge(Vec3 p) => Edges.Snap(p) ?? p;

        /// <summary>
        /// Both double and float arrays are accepted. Anything else, null included, gives null.
        /// </summary>
        private static double[] ToDoubles(object o) => o switch
        {
            double[] d => d,
            float[] f => Array.ConvertAll(f, x => (double)x),
            _ => null,
        };
    }
}
