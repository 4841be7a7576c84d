using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Why the stored model lattice may be reused, and the stored lattice itself — as text the document keeps.</summary>
    public static class GeoModelLattice
    {
        /// <summary>What a lattice is a function of: which model of the board, how densely, and on which face count.</summary>
        public static string Key(GeoSettings s, int faces) =>
            FormattableString.Invariant($"{s.ModelLayout}|{(s.UsesFrequency ? "f" : "c")}{(s.UsesFrequency ? (double)s.Frequency : s.CellSize):R}|{(s.IsGeodesic ? $"{s.ModelUp.X},{s.ModelUp.Y},{s.ModelUp.Z}|{s.Rotation:R}" : "")}|{faces}");

        /// <summary>True when every point of the lattice is where it is asked to be: on the faces within the tolerance,
        /// and — when cells meet the faces' edges — on those edges too.</summary>
        public static bool Holds(LatticeMesh m, SurfaceProjector project, Func<Vec3, Vec3> ontoEdge, out string why, double tolerance = 1e-6)
        {
            why = null;
            if (m == null || m.V == null || m.V.Length == 0) { why = "it is empty"; return false; }
            for (int i = 0; i < m.V.Length; i++)
            {
                var won = m.V[i];
                if (!project(won, out var spot, out _)) { why = $"point {i} is not near the faces"; return false; }
                if ((spot - won).Length > tolerance) { why = $"point {i} lies {(spot - won).Length * 1e6:0.###} µm off the faces"; return false; }
                // Only points with Kind ≥ 1 are checked against the edges, and only when cells
                // meet the edges.
                if (m.Kind[i] >= 1 && m.CellsAtEdges && ontoEdge != null
                    && (ontoEdge(won) - won).Length > tolerance) { why = $"point {i} lies {(ontoEdge(won) - won).Length * 1e6:0.###} µm off the faces' edges"; return false; }
            }
            return true;
        }

        #region Serialization : layout, frequency, and every point and cell

        /// <summary>
        /// Format "1;" + Base64 of a Deflate stream. Decode reads the fields back in exactly this
        /// order, so the two must change together.
        /// </summary>
        public static string Encode(LatticeMesh m)
        {
            using (var buf = new MemoryStream())
            {
                // leaveOpen keeps buf usable once the deflate stream is disposed. Disposing it
                // flushes the final block, so ToArray must come after the inner using ends.
                using (var z = new DeflateStream(buf, CompressionLevel.Optimal, true))
                using (var w = new BinaryWriter(z))
                {
                    w.Write((byte)m.Layout); w.Write(m.Frequency); w.Write(m.CellSizeMm); w.Write(m.CellsAtEdges);
                    w.Write(m.V.Length);
                    for (int i = 0; i < m.V.Length; i++)
                    {
                        // Points and normals are narrowed to float, so reloaded coordinates differ
                        // from the originals by rounding. Holds' tolerance judges whether a
                        // reloaded lattice still fits the faces.
                        w.Write((float)m.V[i].X); w.Write((float)m.V[i].Y); w.Write((float)m.V[i].Z);
                        w.Write((float)m.N[i].X); w.Write((float)m.N[i].Y); w.Write((float)m.N[i].Z);
                        w.Write(m.Kind[i]);
                    }
                    w.Write(m.T.Length); foreach (var x in m.T) w.Write(x);
                    // sorted, so the same lattice always serializes the same: the key text must not flip between saves
                    w.Write(m.EdgeLines.Count); foreach (var ln in m.EdgeLines.OrderBy(x => x)) w.Write(ln);
                }
                return "1;" + Convert.ToBase64String(buf.ToArray());
            }
        }

        public static LatticeMesh Decode(string text)
        {
            // Text without the version prefix is rejected as null rather than misread.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("1;")) return null;
            try
            {
                using (var data = new MemoryStream(Convert.FromBase64String(text.Substring(2))))
                using (var z = new DeflateStream(data, CompressionMode.Decompress))
                using (var r = new BinaryReader(z))
                {
                    // A reused LatticeMesh must already hold an EdgeLines collection, because the
                    // reads below add to it.
                    var m = new LatticeMesh { Layout = (LatticeLayout)r.ReadByte(), Frequency = r.ReadInt32(), CellSizeMm = r.ReadDouble(), CellsAtEdges = r.ReadBoolean() };
                    int n = r.ReadInt32();
                    m.V = new Vec3[n]; m.N = new Vec3[n]; m.Kind = new byte[n];
                    for (int i = 0; i < n; i++)
                    {
                        m.V[i] = new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        m.N[i] = new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        m.Kind[i] = r.ReadByte();
                    }
                    int g = r.ReadInt32(); m.T = new int[g];
                    for (int i = 0; i < g; i++) m.T[i] = r.ReadInt32();
                    int el = r.ReadInt32();
                    for (int i = 0; i < el; i++) m.EdgeLines.Add(r.ReadInt64());
                    return m;
                }
            }
            catch (Exception) { return null; }
        }
        #endregion
    }
}
