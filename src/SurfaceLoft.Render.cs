/*
 * Refines a render mesh in two stages. Connect runs once per body: it welds the corner points onto
 * a 1e-4 grid and moves the normals from points onto corners, which every later step relies on.
 * Run then calls Pass repeatedly. Each pass indexes every edge and places a cut point on each edge
 * that bends enough, at the midpoint of a cubic Bézier built from the end normals. It then
 * rebuilds the triangles, corner normals, UVs, faces and materials around those cuts. Passes end
 * when nothing is cut, after eight passes, or before the triangle budget would be passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Render refinement. Welds corners that came from separate patches into shared points, then cuts
    /// edges whose two faces turn sharply, pushing each cut point off the chord towards a curve that
    /// follows the faces' normals.
    /// </summary>
    public static class RenderRefine
    {
        const double CreaseCos = 0.9659258; // cos(15°)
        /// <summary>
        /// Edges that turn by more than this are left whole, even when they exceed the requested
        /// angle.
        /// </summary>
        const double MaxTurn = System.Math.PI / 2;
        const int MaxPasses = 8;

        /// <summary>Set by the caller; receives one progress line per pass.</summary>
        public static Action<string> Trace;
        public static bool Capped;

        /// <summary>
        /// Connect corners that share a position — they came from different patches but are one
        /// surface. Each corner keeps the normal its point had, so a patch seam keeps its shading
        /// while its edge becomes shared.
        /// </summary>
        public static void Connect(RenderBody b)
        {
            // A body that already has corner normals was connected before, so a second Run neither
            // re-welds it nor discards its normals.
            if (b.CornerNormals != null) return;
            var weld = new Dictionary<(long, long, long), int>();
            var pts = new List<Vec3>();
            var tris = new List<int>(b.Tris.Count);
            var cn = new List<Vec3>(b.Tris.Count);
            foreach (int k in b.Tris)
            {
                Vec3 p = b.Points[k];
                // Positions are quantised to 1e-4, so points that round to the same cell merge.
                // Close points on either side of a rounding boundary stay apart: X = 1.00004 and
                // 1.00006 give keys 10000 and 10001.
                var key = ((long)System.Math.Round(p.X * 1e4), (long)System.Math.Round(p.Y * 1e4), (long)System.Math.Round(p.Z * 1e4));
                if (!weld.TryGetValue(key, out int i)) { weld[key] = i = pts.Count; pts.Add(p); }
                tris.Add(i);
                // Each corner copies its point's normal, with (0, 0, 1) used where the point index
                // lies beyond the normal list.
                cn.Add(k < b.Normals.Count ? b.Normals[k] : new Vec3(0, 0, 1));
            }
            b.Points = pts;
            b.Tris   = tris;
            b.CornerNormals = cn;
            // The per-point list is emptied because normals now live per corner in CornerNormals.
            b.Normals = new List<Vec3>();
        }

        /// <summary>
        /// Cut every edge whose two faces turn by more than <paramref name="angleDeg"/> (and by no
        /// more than a right angle) and whose cut point would lie at least <paramref name="tolMm"/>
        /// off the chord. Iterated: a cut face that still turns is cut again, up to eight passes,
        /// each roughly doubling the triangle count. Stops early and sets <see cref="Capped"/> when
        /// another pass could exceed <paramref name="maxTriangles"/>. Returns the triangles added.
        /// </summary>
        public static int Run(RenderBody b, double angleDeg, double tolMm, int maxTriangles = 4_000_000, Action cancel = null)
        {
            Connect(b);
            Capped = false;
            // Connect has already run, so welding happens even when the angle is out of range and
            // nothing is cut.
            if (angleDeg <= 0 || angleDeg >= 90) return 0;
            int start = b.TriangleCount;
            for (int pass = 0; pass < MaxPasses; pass++)
            {
                // Called before each pass, so a delegate that throws stops refinement between
                // passes and leaves the body as the last finished pass left it.
                cancel?.Invoke();
                // Checked before each pass. A pass can at most quadruple the count, so with the
                // default budget of 4,000,000, a body of 1,500,000 triangles stops here, since
                // 6,000,000 could exceed it. The long product keeps the growth from overflowing int.
                if (b.TriangleCount * 4L > maxTriangles) { Capped = true; break; }
                Stopwatch sw = Trace != null ? Stopwatch.StartNew() : null;
                int before = b.TriangleCount;
                // Degrees become radians here, and a negative tolerance acts as zero.
                bool cut = Pass(b, angleDeg * Math.PI / 180, Math.Max(0, tolMm));
                Trace?.Invoke($"{b.Name} pass {pass + 1}: {before} -> {b.TriangleCount} triangles, {b.Points.Count} points, {sw.Elapsed.TotalSeconds:0.0} s");
                if (!cut) break;
            }
            return b.TriangleCount - start;
        }

        /// <summary>
        /// Packs an unordered pair of point indices into one key, smaller index in the high 32
        /// bits, so both faces of an edge find the same entry: Key(5, 2) and Key(2, 5) both give (2
        /// &lt;&lt; 32) | 5.
        /// </summary>
        static long Key(int a, int c) => a < c ? ((long)a << 32) | (uint)c : ((long)c << 32) | (uint)a;

        static double Angle(Vec3 a, Vec3 b)
        {
            double la = a.Length, lb = b.Length;
            if (la < 1e-30 || lb < 1e-30) return 0;
            // Clamping keeps rounding just past ±1 from making Acos return NaN. Zero-length
            // vectors count as no turn.
            return Math.Acos(Math.Max(-1, Math.Min(1, a.Dot(b) / (la * lb))));
        }

        static bool Pass(RenderBody b, double angle, double tol)
        {
            int T = b.TriangleCount;
            List<int> tris = b.Tris;
            List<Vec3> cn = b.CornerNormals;

            // The normal a face has at one end of an edge: its own corner there, or the corner after it.
            Vec3 NormalAt(int startCorner, int vertex) => tris[startCorner] != vertex ? cn[NextCorner(startCorner)] : cn[startCorner];

            // Every edge once: the corner of the first face that has it and, if a second face shares
            // it, that face's corner.
            var edges = new Dictionary<long, Edge>(T * 2, SurfaceLattice.Keys);
            for (int t = 0; t < T; t++)
                for (int k = 0; k < 3; k++)
                {
                    int c = 3 * t + k, a = tris[c], d = tris[3 * t + (k + 1) % 3];
                    if (a == d) continue;
                    var key = Key(a, d);
                    // A stays the first face's corner and B becomes the second face's corner. A
                    // third face only raises Count, and such edges are never cut.
                    if (edges.TryGetValue(key, out Edge e)) { if (e.Count == 1) e.B = c; e.Count++; edges[key] = e; }
                    else edges[key] = new Edge { A = c, B = -1, Count = 1 };
                }

            // One cut point per edge that turns enough, appended to the body's points; the chord
            // direction it implies is kept to correct the normals at the cut.
            var midpoint = new Dictionary<long, int>(SurfaceLattice.Keys);
            var targets = new List<Vec3>();
            int cptBase = b.Points.Count;
            foreach (var kv in edges)
            {
                Edge e = kv.Value;
                if (e.Count > 2) continue;
                // The endpoints are read from the first face and ordered by index, so p0, p1 and
                // the chord d don't depend on which face was seen first.
                int c0 = tris[e.A], c1 = tris[NextCorner(e.A)];
                if (c0 > c1) { int s = c0; c0 = c1; c1 = s; }
                Vec3 p0 = b.Points[c0], p1 = b.Points[c1], d = p1 - p0;
                double len = d.Length;
                if (len < 1e-9) continue;

                Vec3 n0 = NormalAt(e.A, c0), n1 = NormalAt(e.A, c1);
                // On an edge with one face, the missing side takes the face's own normals, so the
                // edge reads as smooth.
                Vec3 o0 = e.Count == 2 ? NormalAt(e.B, c0) : n0, o1 = e.Count == 2 ? NormalAt(e.B, c1) : n1;
                double alpha;
                Vec3 Tan0, Tan1;
                // With unit corner normals, a dot below CreaseCos means the faces' normals at that
                // end differ by more than 15°. Both ends must differ for the edge to count as a
                // crease.
                if (e.Count == 2 && n0.Dot(o0) < CreaseCos && n1.Dot(o1) < CreaseCos)
                {
                    // A crease: the tangents run along the line where the two faces meet at each end.
                    Vec3 u0 = n0.Cross(o0), u1 = n1.Cross(o1);
                    if (u0.Length < 1e-9 || u1.Length < 1e-9) continue;
                    u0 = u0.Normalized(); u1 = u1.Normalized();
                    double k0 = d.Dot(u0), k1 = d.Dot(u1);
                    // The crease line must lie within about 78° of the chord at both ends (a fifth
                    // of its length along it). Otherwise the edge is left whole.
                    if (Math.Abs(k0) < 0.2 * len || Math.Abs(k1) < 0.2 * len) continue;
                    Tan0 = u0 * k0; Tan1 = u1 * k1; alpha = Angle(Tan0, Tan1);
                }
                else
                {
                    // Smooth: the chord projected onto the plane of the averaged normal at each end.
                    Vec3 m0 = n0 + o0, m1 = n1 + o1;
                    if (m0.Length < 1e-9 || m1.Length < 1e-9) continue;
                    m0 = m0.Normalized(); m1 = m1.Normalized();
                    Tan0 = d - m0 * d.Dot(m0);
                    Tan1 = d - m1 * d.Dot(m1);
                    alpha = Angle(m0, m1);
                }

                // The cut decision uses the largest turn seen, including each face's own normals
                // across the edge. The curve's shape uses only alpha.
                double alphaCalc = Math.Max(alpha, Math.Max(Angle(n0, n1), Angle(o0, o1)));
                if (alphaCalc <= angle || alphaCalc > MaxTurn) continue;

                // h scales the tangents into cubic Bézier handles that follow a circular arc
                // turning by alpha. It tends to 1/3 as alpha goes to zero, and at 90° it is 2/3 ·
                // tan 22.5° / (sin 45° · cos 45°) ≈ 0.552.
                double h = alpha < 1e-6 ? 1.0 / 3.0 : 2.0 / 3.0 * Math.Tan(alpha / 4) / (Math.Sin(alpha / 2) * Math.Cos(alpha / 2));
                // The Bézier p0, p0 + h·Tan0, p1 − h·Tan1, p1 has its midpoint at (p0 + p1)/2 +
                // 3/8·h·(Tan0 − Tan1), so q is the offset from the chord's midpoint.
                Vec3 q = (Tan0 - Tan1) * (0.375 * h);
                double off = q.Length;
                if (off < tol || off > 0.3 * len) continue;

                // Cut points and targets are appended in step, so a cut point's index minus
                // cptBase finds its target.
                midpoint[kv.Key] = b.Points.Count;
                b.Points.Add((p0 + p1) * 0.5 + q);
                // This is the Bézier's derivative at its midpoint without the factor 3/4. Only its
                // direction is used below.
                targets.Add(d * 2.0 - (Tan0 + Tan1) * h);
            }
            if (midpoint.Count == 0) return false;

            // The UV sets that cover every corner are split along with the triangles.
            var snap0 = new List<double[]>();
            if (b.CornerUV != null && b.CornerUV.Length >= tris.Count * 2) snap0.Add(b.CornerUV);
            if (b.CornerUV2 != null && b.CornerUV2.Length >= tris.Count * 2) snap0.Add(b.CornerUV2);
            // Each UV set takes two columns of U: column cc reads set cc / 2, component cc % 2.
            int nc = snap0.Count * 2;
            var nTris = new List<int>(tris.Count * 2);
            var nCn = new List<Vec3>(tris.Count * 2);
            var nUv = snap0.ConvertAll<List<double>>(_ => new List<double>(tris.Count * 4));
            // Slots 0–2 hold a triangle's corners. Slots 3–5 hold the cut points of its edges 0→1,
            // 1→2 and 2→0, or -1 where an edge is uncut.
            double[,] U = new double[6, 4];
            var nFace = new List<int>(T * 2);
            var nMat  = new List<int>(T * 2);

            var V = new int[6]; var N = new Vec3[6];
            for (int t = 0; t < T; t++)
            {
                int nCut = 0, lone = -1, cutAt = -1;
                for (int k = 0; k < 3; k++)
                {
                    int ci = 3 * t + k, cj = 3 * t + (k + 1) % 3;
                    V[k] = tris[ci]; N[k] = cn[ci];
                    for (int cc = 0; cc < nc; cc++) U[k, cc] = snap0[cc / 2][2 * ci + (cc % 2)];
                    V[3 + k] = -1;
                    // Both faces of a cut edge find the same cut point, so neighbouring triangles
                    // split at one shared point and no crack opens.
                    if (tris[ci] != tris[cj] && midpoint.TryGetValue(Key(tris[ci], tris[cj]), out int m))
                    {
                        V[3 + k] = m;
                        // The cut point's normal: the two corner normals summed, with the part along
                        // the edge's target chord removed.
                        Vec3 m0 = cn[ci] + cn[cj], target = targets[m - cptBase];
                        // The normal comes from this face's own corners, so a shared cut point can
                        // keep different normals on either side of a seam.
                        double kk = target.Dot(target);
                        // Removing the part along the curve's midpoint tangent leaves a normal
                        // perpendicular to the curve.
                        if (kk > 1e-30) m0 = m0 - target * (m0.Dot(target) / kk);
                        N[3 + k] = m0.Length > 1e-12 ? m0.Normalized() : cn[ci];
                        for (int cc = 0; cc < nc; cc++)
                            U[3 + k, cc] = (snap0[cc / 2][2 * ci + (cc % 2)] + snap0[cc / 2][2 * cj + (cc % 2)]) / 2;
                        nCut++; cutAt = k;
                    }
                    else lone = k;
                }
                // Three cuts give four triangles, all wound like the original. The one- and
                // two-cut patterns are written for a cut on edge 0→1 and turned by Rotate: a
                // single cut on edge 2→0 turns (0, 3, 2) and (3, 1, 2) into (2, 5, 1) and (5, 0,
                // 1).
                if (nCut == 0) Tri(0, 1, 2, 0);
                else if (nCut == 3) { Tri(0, 3, 5, 0); Tri(3, 1, 4, 0); Tri(5, 4, 2, 0); Tri(3, 4, 5, 0); }
                else if (nCut == 1)
                {
                    // One cut edge: split from its cut point to the opposite corner.
                    Tri(0, 3, 2, cutAt); Tri(3, 1, 2, cutAt);
                }
                else
                {
                    // Two cut edges: the corner between them gets its own triangle, and the remaining
                    // quad is split along its shorter diagonal.
                    int w = (lone + 1) % 3;
                    // w is the first cut edge after the uncut one, so corner w + 1 lies between
                    // the cuts and (3, 1, 4) turned by w is its triangle.
                    Tri(3, 1, 4, w);
                    Vec3 o = b.Points[V[w]], c2 = b.Points[V[(2 + w) % 3]], d = b.Points[V[3 + w]], e = b.Points[V[3 + (1 + w) % 3]];
                    // The quad is corner w, both cut points and corner w + 2, split along its
                    // shorter diagonal. On a tie the diagonal from corner w is used.
                    if ((e - o).Length <= (d - c2).Length) { Tri(0, 3, 4, w); Tri(0, 4, 2, w); }
                    else { Tri(0, 3, 2, w); Tri(3, 4, 2, w); }
                }

                // Each new triangle keeps the face and material of triangle t.
                void Tri(int i, int j, int k, int r)
                {
                    foreach (int x in new[] { Rotate(i, r), Rotate(j, r), Rotate(k, r) })
                    {
                        nTris.Add(V[x]); nCn.Add(N[x]);
                        for (int cc = 0; cc < nc; cc++) nUv[cc / 2].Add(U[x, cc]);
                    }
                    nFace.Add(b.TriFace[t]);
                    nMat.Add(b.TriMaterial[t]);
                }
            }

            b.Tris = nTris;
            b.CornerNormals = nCn;
            b.TriFace = nFace;
            b.TriMaterial = nMat;
            for (int i = 0; i < snap0.Count; i++)
            {
                // The arrays are told apart by reference, so each rebuilt set returns to the
                // property it came from.
                if (snap0[i] == b.CornerUV) b.CornerUV = nUv[i].ToArray();
                else b.CornerUV2 = nUv[i].ToArray();
            }
            return true;
        }

        /// <summary>The next corner of the same triangle.</summary>
        internal static int NextCorner(int c) { int o = c - c % 3 + (c % 3 + 1) % 3; return o; }

        /// <summary>
        /// Slot <paramref name="x"/> of a split pattern turned by <paramref name="r"/>: corners 0-2
        /// and cut points 3-5 each rotate among themselves.
        /// </summary>
        static int Rotate(int x, int r) => x < 3 ? (x + r) % 3 : 3 + (x - 3 + r) % 3;

        /// <summary>
        /// A is the corner that starts the edge in its first face, B the second face's corner or
        /// -1, and Count the number of faces sharing the edge.
        /// </summary>
        struct Edge
        {
            public int A;
            public int B;
            public int Count;
        }
    }
}
