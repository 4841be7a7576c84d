using System.Collections.Generic;

namespace AdvancedSurfaceTools {
    // Shaded triangle mesh for the 3D preview: vertex positions, vertex
    // normals and triangle indices. A pure data carrier with no UI
    // dependency.

    public sealed class PreviewMesh {
        private readonly List<float> _p = new List<float>();
        private readonly List<int> _t = new List<int>();

        public float[] Positions { get; private set; }
        public float[] Normals { get; private set; }
        public int[] Indices { get; private set; }

        /// <summary>
        /// Counts come from the builder before Finish and from the arrays after it, since Finish
        /// empties the builder.
        /// </summary>
        public int VertexCount => Positions == null ? _p.Count / 3
            : Positions.Length / 3;

        public int TriangleCount => Indices == null ? _t.Count / 3
            : Indices.Length / 3;

        // Builder: appends a vertex and returns its index so triangles can
        // share it. No deduplication; creation order is preserved.
        public int Add(Vec3 v) {
            _p.Add((float)v.X); _p.Add((float)v.Y); _p.Add((float)v.Z);
            return _p.Count / 3 - 1;
        }

        public void Triangle(int a, int b, int c) {
            _t.Add(a); _t.Add(b); _t.Add(c);
        }

        // Vertex normals: the sum of the unnormalized face normals of the
        // triangles using each vertex. Buffers are copied once, the builder
        // is emptied.
        public PreviewMesh Finish() {
            // Positions are stored as floats, so coordinates lose precision beyond float range.
            float[] p = _p.ToArray();
            int[] t = _t.ToArray();
            float[] n = new float[p.Length];
            for (int i = 0; i + 2 < t.Length; i += 3) {
                int a = 3 * t[i], b = 3 * t[i + 1], c = 3 * t[i + 2];
                float e1x = p[b] - p[a], e1y = p[b + 1] - p[a + 1];
                float e1z = p[b + 2] - p[a + 2];
                float e2x = p[c] - p[a], e2y = p[c + 1] - p[a + 1];
                float e2z = p[c + 2] - p[a + 2];
                // Cross product of the two edges; its length is twice the triangle area, so larger
                // faces weigh more in the vertex normal. Normals are not normalized.
                float nx = e1y * e2z - e1z * e2y;
                float ny = e1z * e2x - e1x * e2z;
                float nz = e1x * e2y - e1y * e2x;
                n[a] += nx; n[a + 1] += ny; n[a + 2] += nz;
                n[b] += nx; n[b + 1] += ny; n[b + 2] += nz;
                n[c] += nx; n[c + 1] += ny; n[c + 2] += nz;
            }
            Positions = p; Normals = n; Indices = t;
            _p.Clear(); _t.Clear();
            return this;
        }

        public static PreviewMesh FromTriangles(
                    IEnumerable<double[]> triangleLists) {
            PreviewMesh m = new PreviewMesh();
            foreach (double[] tris in triangleLists)
                if (tris != null)
                    for (int i = 0; i + 8 < tris.Length; i += 9) {
                        // Every triangle gets three vertices of its own, so the normals are flat
                        // per face.
                        int a = m.Add(new Vec3(tris[i], tris[i + 1],
                                               tris[i + 2]));
                        int b = m.Add(new Vec3(tris[i + 3], tris[i + 4],
                                               tris[i + 5]));
                        int c = m.Add(new Vec3(tris[i + 6], tris[i + 7],
                                               tris[i + 8]));
                        m.Triangle(a, b, c);
                    }
            return m.Finish();
        }

        /// <summary>
        /// As FromTriangles, with the vertex normals given beside each triangle list (three values
        /// a vertex); a list without normals of its length keeps the computed ones.
        /// </summary>
        public static PreviewMesh FromTriangles(IEnumerable<double[]> triangleLists, IEnumerable<double[]> normalLists) {
            var tris = new List<double[]>(triangleLists);
            var norms = normalLists == null ? new List<double[]>() : new List<double[]>(normalLists);
            PreviewMesh m = FromTriangles(tris);
            int at = 0;
            for (int k = 0; k < tris.Count; k++) {
                if (tris[k] == null) continue;
                int used = tris[k].Length / 9 * 9;
                double[] n = k < norms.Count ? norms[k] : null;
                if (n != null && n.Length >= used)
                    for (int i = 0; i < used; i++) m.Normals[at + i] = (float)n[i];
                at += used;
            }
            return m;
        }
    }
}
