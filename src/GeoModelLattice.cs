/*
 * Stores a reference lattice mesh as text and tests whether it can be reused. Key condenses the
 * layout settings and the face count into a string to compare with the stored one. Holds checks
 * that the mesh's points still lie on the faces and their edges. Encode and Decode write and read
 * the mesh in one fixed field order, so a change to one must be made to the other.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>The persistence of a reference lattice's result: a small key to test whether the
    /// stored result still fits the request, and a compact binary form of the mesh.</summary>
    public static class GeoModelLattice
    {
        /// <summary>Every setting the layout reads: editing any of them makes
        /// the stored result stale.</summary>
        public static string Key(GeoSettings s, int faces)
        {
            // Only the setting the layout uses enters the key, tagged f or c so that a frequency
            // and a cell size of equal value give different keys; R keeps the double exact. The up
            // direction and the rotation count only for a geodesic layout.
            double frequency = s.UsesFrequency ? s.Frequency : s.CellSize;
            string sphere = s.IsGeodesic ? FormattableString.Invariant($"{s.ModelUp.X},{s.ModelUp.Y},{s.ModelUp.Z}|{s.Rotation:R}") : "";
            return FormattableString.Invariant($"{s.ModelLayout}|{(s.UsesFrequency ? "f" : "c")}{frequency:R}|{sphere}|{faces}");
        }

        /// <summary>Whether the stored mesh still lies on the reference faces: every point within
        /// the tolerance of its projection onto the faces, and, where cells reach the edges, every
        /// edge point within the tolerance of the faces' edges. <paramref name="why"/> tells which
        /// point failed.</summary>
        public static bool Holds(LatticeMesh m, SurfaceProjector project, Func<Vec3, Vec3> ontoEdge, out string why, double tolerance = 1e-6)
        {
            why = null;
            if (m == null || m.V == null || m.V.Length == 0) { why = "it is empty"; return false; }
            // Stops at the first failing point and sets why to say which one; on success why stays
            // null. Distances are reported multiplied by a million, as µm.
            for (int i = 0; i < m.V.Length; i++)
            {
                Vec3 p = m.V[i];
                if (!project(p, out Vec3 onFaces, out _)) { why = $"point {i} is not near the faces"; return false; }
                if ((onFaces - p).Length > tolerance) { why = $"point {i} lies {(onFaces - p).Length * 1000000:0.###} µm off the faces"; return false; }
                // Only points whose Kind is 1 or more are tested against the edges, and only when
                // the mesh has cells at the edges and an edge projection is given.
                if (m.Kind[i] >= 1 && m.CellsAtEdges && ontoEdge != null)
                {
                    Vec3 onEdge = ontoEdge(p);
                    if ((onEdge - p).Length > tolerance) { why = $"point {i} lies {(onEdge - p).Length * 1000000:0.###} µm off the faces' edges"; return false; }
                }
            }
            return true;
        }

        public static string Encode(LatticeMesh m)
        {
            using (var binary = new MemoryStream())
            {
                // leaveOpen keeps the memory stream alive when the deflate stream is disposed at
                // the end of its block, which writes the last compressed data; only after that is
                // ToArray read.
                using (var zip = new DeflateStream(binary, CompressionLevel.Optimal, leaveOpen: true))
                using (var w = new BinaryWriter(zip))
                {
                    w.Write((byte)m.Layout);
                    w.Write(m.Frequency);
                    w.Write(m.CellSizeMm);
                    w.Write(m.CellsAtEdges);
                    w.Write(m.V.Length);
                    for (int i = 0; i < m.V.Length; i++)
                    {
                        // Points and normals are stored as floats, so decoded values carry only
                        // single precision.
                        w.Write((float)m.V[i].X); w.Write((float)m.V[i].Y); w.Write((float)m.V[i].Z);
                        w.Write((float)m.N[i].X); w.Write((float)m.N[i].Y); w.Write((float)m.N[i].Z);
                        w.Write(m.Kind[i]);
                    }
                    w.Write(m.T.Length);
                    foreach (int t in m.T) w.Write(t);
                    w.Write(m.EdgeLines.Count);
                    // Edge lines are written sorted, so the same set always gives the same text.
                    foreach (long line in m.EdgeLines.OrderBy(x => x)) w.Write(line);
                }
                // The "1;" prefix marks this format, and Decode rejects any text without it.
                return "1;" + Convert.ToBase64String(binary.ToArray());
            }
        }

        public static LatticeMesh Decode(string text)
        {
            // Anything unreadable, such as a wrong prefix, bad Base64, or truncated or corrupt
            // data, gives null instead of an exception.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("1;")) return null;
            try
            {
                using (var binary = new MemoryStream(Convert.FromBase64String(text.Substring(2))))
                using (var zip = new DeflateStream(binary, CompressionMode.Decompress))
                using (var r = new BinaryReader(zip))
                {
                    var m = new LatticeMesh
                    {
                        Layout = (LatticeLayout)r.ReadByte(),
                        Frequency = r.ReadInt32(),
                        CellSizeMm = r.ReadDouble(),
                        CellsAtEdges = r.ReadBoolean()
                    };
                    // Fields are read in exactly the order Encode wrote them, with the vertex,
                    // index and edge counts sizing the arrays.
                    int count = r.ReadInt32();
                    m.V = new Vec3[count]; m.N = new Vec3[count]; m.Kind = new byte[count];
                    for (int i = 0; i < count; i++)
                    {
                        m.V[i] = new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        m.N[i] = new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        m.Kind[i] = r.ReadByte();
                    }
                    int triangles = r.ReadInt32();
                    m.T = new int[triangles];
                    for (int i = 0; i < triangles; i++) m.T[i] = r.ReadInt32();
                    int edges = r.ReadInt32();
                    for (int i = 0; i < edges; i++) m.EdgeLines.Add(r.ReadInt64());
                    return m;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
