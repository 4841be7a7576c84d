using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Clipper2Lib;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One mesh's worth of rendering geometry: points, normals and indexed triangles, with the source
    /// region and material index of every triangle and optional per-vertex (U,V) corners.
    /// </summary>
    public sealed class RenderBody
    {
        public string Name = "Body";
        public List<Vec3> Points = new List<Vec3>();
        public List<Vec3> Normals = new List<Vec3>();
        public List<int> Tris = new List<int>();                 // flat indexed triangle F·3+c
        public List<int> TriFace = new List<int>();              // which source faceted region each triangle came from
        public List<int> TriMaterial = new List<int>();          // per-triangle material index
        public double[] CornerUV;                                // per-vertex U,V corners (2 per vertex), null if none

        /// <summary>
        /// Assumes Tris holds whole triangles; a trailing partial triangle is ignored.
        /// </summary>
        public int TriangleCount { get { return Tris.Count / 3; } }

        public static RenderBody Merge(IList<RenderBody> bodies, string name)
        {
            // Combine several per-part meshes into one (indices offset per source). Face ids are kept
            // distinct by offsetting each part's.
            RenderBody merged = new RenderBody { Name = string.IsNullOrEmpty(name) ? "Part" : name };
            foreach (RenderBody b in bodies)
            {
                int off = merged.Points.Count;
                // Region ids continue one past the highest id merged so far, so bodies never share
                // a region. Example: if earlier bodies used regions 0..4, this body's 0 becomes 5.
                // A body with no triangles leaves the offset unchanged for the next.
                int faceOff = merged.TriFace.Count == 0 ? 0 : merged.TriFace.Max() + 1;
                merged.Points.AddRange(b.Points);
                merged.Normals.AddRange(b.Normals);
                // Indices shift by the points already merged, e.g. with 10 points merged, index 2
                // becomes 12.
                merged.Tris.AddRange(b.Tris.Select(v => v + off));
                merged.TriFace.AddRange(b.TriFace.Select(f => f + faceOff));
                // CornerUV is not carried over, so the merged body always has null corners.
                merged.TriMaterial.AddRange(b.TriMaterial);
            }
            return merged;
        }
    }
}
