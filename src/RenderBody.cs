/*
 * Holds each body's preview mesh and merges a part's bodies into one. Merge first scans all bodies
 * to decide whether the result needs per-corner normals and whether it is a sheet. It then appends
 * each body's points, normals, triangles and slots, with indices shifted past what is already
 * there.
 */
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Triangle mesh of one body for the render preview: points, per-point or per-corner
    /// normals, triangle indices, and per-triangle face and material slots.
    /// </summary>
    public sealed class RenderBody
    {
        public string Name = "Body";
        public List<Vec3> Points = new List<Vec3>();
        /// <summary>Per-point normals, used when CornerNormals is not set.</summary>
        public List<Vec3> Normals = new List<Vec3>();
        public List<int> Tris = new List<int>();          // flat indices, 3 per triangle
        public List<int> TriFace = new List<int>();       // triangle -> face index
        /// <summary>Triangle -> material slot.</summary>
        public List<int> TriMaterial = new List<int>();
        /// <summary>Per-corner normals parallel to Tris; null = use Normals.</summary>
        public List<Vec3> CornerNormals;
        /// <summary>Sheet flag; a merged body is a sheet when any of its sources is.</summary>
        public bool Sheet;
        /// <summary>Per-corner UVs, two values per corner of Tris; CornerUV2 holds the base
        /// coordinates that image mapping turns into CornerUV.</summary>
        public double[] CornerUV, CornerUV2;
        public Vec3 NormalAt(int corner)
        {
            // The corner indexes Tris, so with per-point normals it is first turned into its point
            // index.
            return CornerNormals == null ? Normals[Tris[corner]] : CornerNormals[corner];
        }
        public int TriangleCount { get { return Tris.Count / 3; } }
        /// <summary>Concatenated copy named for the whole part. Point and face indices are
        /// re-based per body; when any body carries per-corner normals, every corner gets one.</summary>
        public static RenderBody Merge(IList<RenderBody> bodies, string name)
        {
            RenderBody m = new RenderBody { Name = string.IsNullOrEmpty(name) ? "Part" : name };
            // The flag must be known before copying starts: once any body has corner normals,
            // every body's corners are filled, including those of bodies that only have per-point
            // normals.
            bool corners = false;
            foreach (RenderBody b in bodies)
            {
                corners = corners || b.CornerNormals != null;
                m.Sheet = m.Sheet || b.Sheet;
            }
            if (corners) m.CornerNormals = new List<Vec3>();
            foreach (RenderBody b in bodies)
            {
                int off = m.Points.Count;
                // Face indices continue after the largest one so far, so if earlier bodies used
                // faces 0 to 3, this body's face 0 becomes 4; point indices shift the same way by
                // the point count.
                int faceOff = m.TriFace.Count == 0 ? 0 : m.TriFace.Max() + 1;
                m.Points.AddRange(b.Points);
                if (corners)
                {
                    for (int c = 0; c < b.Tris.Count; c++)
                        m.CornerNormals.Add(b.NormalAt(c));
                }
                else
                    m.Normals.AddRange(b.Normals);
                m.Tris.AddRange(b.Tris.Select(v => v + off));
                m.TriFace.AddRange(b.TriFace.Select(f => f + faceOff));
                // Material slots are copied unchanged, so all bodies index one shared material
                // list.
                m.TriMaterial.AddRange(b.TriMaterial);
            }
            return m;
        }
    }
}
