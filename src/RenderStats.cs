/*
 * Gathers what a renderer receives from a set of bodies. Of walks each body once. It counts
 * triangles, flags zero-area ones and sums 3D and UV area per material. It then groups triangles
 * into UV islands with a union-find over shared edges and collects the seam segments inside each
 * material. After all bodies, it derives each material's scale and its area-weighted median
 * stretch, chains the seams with Chain and adds warnings. Lines turns the result into text lines,
 * warnings first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Texel density and stretch of one material.</summary>
    public sealed class RenderMaterialStats
    {
        public int Index;
        public int Triangles;
        public int Islands;   // UV islands of this material
        public double AreaMm2;   // 3D area
        public double UvArea;   // in the 0-1 map
        public double MmPerUv;   // sqrt (AreaMm2 / UvArea) — divide by the image pixels for mm per pixel
        public double Stretched;   // share of 3D area more than 25 % off the median scale
        public double SeamMm;   // UV seams in this material
        public bool Tiled;
        public double TexWidthMm, TexHeightMm;   // size of one repeat of the texture
        public string Name = "";
    }

    /// <summary>What reaches a renderer: triangles, UV islands, texel density, stretch.</summary>
    public sealed class RenderStats
    {
        public int Bodies, Triangles, Vertices, Degenerate, Islands;
        public List<RenderMaterialStats> Materials = new List<RenderMaterialStats>();
        public double SeamMm;   // total length of the UV seams
        /// <summary>Island of every triangle, per body; -1 where a triangle has none.</summary>
        public Dictionary<RenderBody, int[]> Island = new Dictionary<RenderBody, int[]>();
        public List<List<Vec3>> Seams = new List<List<Vec3>>();   // UV seams, point chains
        public List<string> Warnings = new List<string>();

        const double Eps = 1e-9;

        public static RenderStats Of(IList<RenderBody> bodies, IList<RenderMaterialDef> materials)
        {
            var s = new RenderStats { Bodies = bodies.Count };
            for (int i = 0; i < materials.Count; i++)
                s.Materials.Add(new RenderMaterialStats { Name = materials[i].Name, Index = i, Tiled = materials[i].Tiled, TexWidthMm = materials[i].TexWidthMm, TexHeightMm = materials[i].TexHeightMm });
            // Per material, this holds one (UV area / 3D area, 3D area) pair for each triangle.
            // The pairs feed the median and the stretch share.
            var cover = s.Materials.Select(_ => new List<(double r, double a)>()).ToList();
            var segments = new List<(Vec3 A, Vec3 B)>();
            int firstIslandOfBody = 0;
            foreach (RenderBody b in bodies)
            {
                int n = b.TriangleCount;
                s.Triangles += n; s.Vertices += b.Points.Count;
                // UVs count only when CornerUV holds two values per corner. Without them no island
                // or seam is found, but open edges are still counted.
                bool uv = b.CornerUV != null && b.CornerUV.Length >= b.Tris.Count * 2;
                bool[] bad = new bool[n];
                for (int t = 0; t < n; t++)
                {
                    Vec3 p0 = b.Points[b.Tris[3 * t]], p1 = b.Points[b.Tris[3 * t + 1]], p2 = b.Points[b.Tris[3 * t + 2]];
                    Vec3 e1 = p1 - p0, e2 = p2 - p0;
                    double area = e1.Cross(e2).Length / 2;
                    // Triangles under 1e-9 of area count as degenerate and are left out of
                    // material totals, islands and edges.
                    bad[t] = area < Eps;
                    if (bad[t]) { s.Degenerate++; continue; }
                    int mi = b.TriMaterial[t];
                    if (mi < 0 || mi >= s.Materials.Count) continue;
                    var m = s.Materials[mi];
                    m.Triangles++; m.AreaMm2 += area;
                    if (uv)
                    {
                        double du1 = b.CornerUV[6 * t + 2] - b.CornerUV[6 * t], dv1 = b.CornerUV[6 * t + 3] - b.CornerUV[6 * t + 1];
                        double du2 = b.CornerUV[6 * t + 4] - b.CornerUV[6 * t], dv2 = b.CornerUV[6 * t + 5] - b.CornerUV[6 * t + 1];
                        // The UV area comes from the cross product of two UV edges: corners (0,0),
                        // (0.1,0) and (0,0.1) give 0.005.
                        double uvArea = Math.Abs(du1 * dv2 - du2 * dv1) / 2;
                        m.UvArea += uvArea;
                        cover[mi].Add((uvArea / area, area));
                    }
                }

                // Islands and seams. Two triangles are one island when they share an edge, a material
                // and the same UVs at both ends of that edge; otherwise the edge is a seam.
                var edges = new Dictionary<long, (int T, int A, int B, int Count)>(n * 2, SurfaceLattice.Keys);
                int[] parent = Enumerable.Range(0, n).ToArray();
                // Path halving: each step points x at its grandparent, which shortens later
                // lookups.
                int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
                int open = 0;
                for (int t = 0; t < n; t++)
                {
                    if (bad[t]) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        int c = 3 * t + k, cn = 3 * t + (k + 1) % 3;
                        int a = b.Tris[c], d = b.Tris[cn];
                        if (a == d) continue;
                        long key = a < d ? ((long)a << 32) | (uint)d : ((long)d << 32) | (uint)a;
                        // A is the first face's corner at the lower point index and B the one at
                        // the higher. This lets the second face match corners by point, since it
                        // runs the edge the other way.
                        if (!edges.TryGetValue(key, out var e)) { edges[key] = (t, a < d ? c : cn, a < d ? cn : c, 1); continue; }
                        edges[key] = (e.T, e.A, e.B, e.Count + 1);
                        // Only the second face joins or splits. Further faces on the same edge
                        // only raise Count.
                        if (e.Count != 1) continue;
                        if (!uv) continue;
                        int ca = a < d ? c : cn, cb = a < d ? cn : c;
                        bool same = b.TriMaterial[t] == b.TriMaterial[e.T]
                                 && Math.Abs(b.CornerUV[2 * ca] - b.CornerUV[2 * e.A]) < Eps && Math.Abs(b.CornerUV[2 * ca + 1] - b.CornerUV[2 * e.A + 1]) < Eps
                                 && Math.Abs(b.CornerUV[2 * cb] - b.CornerUV[2 * e.B]) < Eps && Math.Abs(b.CornerUV[2 * cb + 1] - b.CornerUV[2 * e.B + 1]) < Eps;
                        // Faces join when the material and both ends' UVs agree within 1e-9. A
                        // material change neither joins nor counts as a seam, so islands never
                        // span materials.
                        if (same) parent[Find(t)] = Find(e.T);
                        else if (b.TriMaterial[t] == b.TriMaterial[e.T])
                        {
                            // A seam inside one material: its UVs jump across this edge.
                            Vec3 q0 = b.Points[b.Tris[ca]], q1 = b.Points[b.Tris[cb]];
                            segments.Add((q0, q1));
                            double len = (q1 - q0).Length; s.SeamMm += len;
                            if (b.TriMaterial[t] >= 0 && b.TriMaterial[t] < s.Materials.Count)
                                s.Materials[b.TriMaterial[t]].SeamMm += len;
                        }
                    }
                }
                // An edge seen once is open. Edges beside a degenerate triangle also count, since
                // its edges are never recorded.
                foreach (var e in edges.Values) if (e.Count == 1) open++;
                // Bodies marked Sheet get no open-edge warning.
                if (open > 0 && !b.Sheet) s.Warnings.Add($"⚠ {b.Name}: its mesh is not closed ({open} open edge(s)) — a renderer may show gaps or shade it wrongly");

                int[] island = new int[n];
                var ids = new Dictionary<int, int>();
                for (int t = 0; t < n; t++)
                {
                    // -1 marks degenerate triangles and bodies without UVs.
                    if (bad[t] || !uv) { island[t] = -1; continue; }
                    int r = Find(t);
                    // Ids run on across bodies: if the first body has islands 0–2, the next starts
                    // at 3. An island's material comes from its first triangle, which the whole
                    // island shares.
                    if (!ids.TryGetValue(r, out int id)) { ids[r] = id = firstIslandOfBody + ids.Count; if (b.TriMaterial[t] is int mm && mm >= 0 && mm < s.Materials.Count) s.Materials[mm].Islands++; }
                    island[t] = id;
                }
                firstIslandOfBody += ids.Count;
                s.Island[b] = island;
            }
            s.Islands = firstIslandOfBody;

            for (int mi = 0; mi < s.Materials.Count; mi++)
            {
                var m = s.Materials[mi];
                if (m.UvArea <= 0 || m.AreaMm2 <= 0) continue;
                // The mm covered by one map side: 10,000 mm² on 0.25 of the map gives sqrt(40,000)
                // = 200 mm.
                double mapped = cover[mi].Sum(x => x.a);
                m.MmPerUv = Math.Sqrt(mapped / m.UvArea);
                var c = cover[mi].OrderBy(x => x.r).ToList();
                // This is an area-weighted median: the ratio at which the sorted triangles reach
                // half the area. c is never empty here because UvArea is above zero.
                double half = mapped / 2, acc = 0, median = c[c.Count / 2].r;
                foreach (var (r, a) in c) { acc += a; if (acc >= half) { median = r; break; } }
                double bad2 = 0;
                // q compares linear scale, the square root of the area ratio, with the median.
                // Twice the median ratio gives q ≈ 1.41, so that area counts as stretched, as does
                // any q below 0.8.
                if (median > 0) foreach (var (r, a) in c) { double q = Math.Sqrt(r / median); if (q > 1.25 || q < 0.8) bad2 += a; }
                m.Stretched = bad2 / mapped;
                if (m.Stretched > 0.10) s.Warnings.Add($"⚠ {m.Name}: {m.Stretched:P0} of its area is stretched or squeezed by more than 25 % in the map");
                // Tiled materials are not checked for map use.
                if (!m.Tiled && m.UvArea < 0.3 && m.Triangles > 0) s.Warnings.Add($"{m.Name}: only {m.UvArea:P0} of its map is used (long or many small islands)");
            }
            s.Seams = Chain(segments);
            if (s.Triangles > 2_000_000) s.Warnings.Add($"⚠ {s.Triangles:N0} triangles: a large file — a coarser quality or a larger curve step keeps it lighter");
            return s;
        }

        /// <summary>Weld the segments' endpoints and join them into chains, longest first.</summary>
        internal static List<List<Vec3>> Chain(List<(Vec3 A, Vec3 B)> segments)
        {
            var id = new Dictionary<(long, long, long), int>();
            var pts = new List<Vec3>();
            int P(Vec3 p)
            {
                // Uses the same 1e-4 grid as Connect, so the ends from both faces of an edge meet
                // at one point. Segments whose ends weld together are dropped.
                var key = ((long)Math.Round(p.X * 1e4), (long)Math.Round(p.Y * 1e4), (long)Math.Round(p.Z * 1e4));
                if (!id.TryGetValue(key, out int i)) { id[key] = i = pts.Count; pts.Add(p); }
                return i;
            }
            var ends = segments.Select(s => (P(s.A), P(s.B))).Where(s => s.Item1 != s.Item2).ToList();
            double Len(List<Vec3> r) { double L = 0; for (int i = 1; i < r.Count; i++) L += (r[i] - r[i - 1]).Length; return L; }

            var at = new Dictionary<int, List<int>>();
            // at lists the segments touching each welded point. Two segments make a plain link,
            // and any other count is an end or a branch.
            for (int i = 0; i < ends.Count; i++) { for (int k = 0; k < 2; k++) { int v = k == 0 ? ends[i].Item1 : ends[i].Item2; if (!at.TryGetValue(v, out var l)) at[v] = l = new List<int>(); l.Add(i); } }
            int Other(int seg, int v) => ends[seg].Item1 == v ? ends[seg].Item2 : ends[seg].Item1;
            var done = new bool[ends.Count];
            var chains = new List<List<Vec3>>();
            // Open ends first, so a chain that is not closed is followed from one of its ends;
            // what is left after that are closed loops.
            for (int pass = 0; pass < 2; pass++) for (int i = 0; i < ends.Count; i++)
            {
                if (done[i]) continue;
                // The walk starts at an end of i that is not a plain link. If both ends are links,
                // i lies on a loop and waits for the second pass.
                int start = at[ends[i].Item1].Count != 2 ? ends[i].Item1 : at[ends[i].Item2].Count != 2 ? ends[i].Item2 : -1;
                if (start < 0 && pass == 0) continue;
                if (start < 0) start = ends[i].Item1;
                var chain = new List<Vec3> { pts[start] };
                int v = start, s = i;
                while (true)
                {
                    done[s] = true;
                    v = Other(s, v);
                    chain.Add(pts[v]);
                    // The walk stops at an end or branch, or on reaching a used segment. On a loop
                    // this repeats the start point, closing the chain.
                    if (at[v].Count != 2) break;
                    int nxt = at[v][0] == s ? at[v][1] : at[v][0];
                    if (done[nxt]) break;
                    s = nxt;
                }
                chains.Add(chain);
            }
            return chains.OrderByDescending(Len).ToList();
        }

        /// <summary>What the user sees on the Render page.</summary>
        public List<string> Lines(int mapPixels = 4096)
        {
            // Warnings come first, then a summary and at most six materials by 3D area, then a
            // count of the rest.
            var l = new List<string>(Warnings);
            l.Add($"{Bodies} bod{(Bodies == 1 ? "y" : "ies")}, {Triangles:N0} triangles, {Materials.Count(m => m.Triangles > 0)} material(s)");
            if (Islands > 0) l.Add($"UVs: {Islands:N0} island(s), {SeamMm / 1000:0.##} m of seams");
            // Tiled materials show their repeat size. Others show map use and MmPerUv / mapPixels,
            // e.g. 200 mm over 4096 px ≈ 0.049 mm per pixel. Materials without UV area show only
            // triangles.
            foreach (var m in Materials.Where(m => m.Triangles > 0).OrderByDescending(m => m.AreaMm2).Take(6))
                l.Add(m.Tiled
                    ? $"{m.Name}: {m.Islands:N0} island(s), its image repeating every {m.TexWidthMm:0.#} x {m.TexHeightMm:0.#} mm"
                    : m.UvArea > 0
                    ? $"{m.Name}: {m.Islands:N0} island(s), {m.UvArea:P0} of the map used, {m.MmPerUv / mapPixels:0.###} mm per pixel at {mapPixels} px"
                    : $"{m.Name}: {m.Triangles:N0} triangles");
            // Counts only materials with triangles, matching the list above.
            int more = Materials.Count(m => m.Triangles > 0) - 6;
            if (more > 0) l.Add($"… and {more} more material(s)");
            return l;
        }
    }
}
