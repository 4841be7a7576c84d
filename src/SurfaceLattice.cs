/*
 * Plain data holders for a lattice: one class describes a single tessellation cell with its
 * corners, centre, normal and per-side edge flags, the other carries a built mesh together with
 * its settings, timing and notes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    /// <summary>One tessellation cell.</summary>
    public sealed class LatticeCell
    {
        public Vec3[] Corners;
        public int Sides;
        public int Index;
        public Vec3 Centre;
        public Vec3 Normal;
        public bool[] SideOnEdge;
        public bool Flat;
        public bool AtEdge => SideOnEdge != null && Array.IndexOf(SideOnEdge, true) >= 0;
    }

    /// <summary>The lattice's geometry: points, normals and triangles.</summary>
    public sealed class LatticeMesh
    {
        public Vec3[] V;
        public Vec3[] N;
        public int[] T;
        public byte[] Kind;
        public LatticeLayout Layout;
        public int Frequency;
        public double CellSizeMm;
        public double Seconds;
        public string Phases;
        public string Note;
        internal SurfaceLattice.EdgeCurves Curves;
        public Func<Vec3, Vec3> OntoEdge;
        public int TriangleCount => T.Length / 3;
        /// <summary>
        /// The set is a copy of SurfaceLattice.Keys, so changing one mesh's set leaves the shared
        /// keys and other meshes alone.
        /// </summary>
        public HashSet<long> EdgeLines = new HashSet<long>(SurfaceLattice.Keys);
        public bool CellsAtEdges = true;
    }
}

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Lattices on the faces. Even remeshes the faces' display mesh into near-equilateral
    /// triangles of the cell size: long edges are split, short ones collapsed, edges flipped
    /// towards six neighbours a point (four on the border), and the points relaxed along the
    /// surface and put back onto the faces (border points onto the faces' edges), a few rounds
    /// over. Hexagons and Triangles make cells from such a mesh, Runs the lines between them.
    /// The edge helpers (EKey, Keys) key an undirected edge by its two vertex indices.
    /// </summary>
    public static class SurfaceLattice
    {
        public sealed class Options
        {
            public double CellSizeMm;
            /// <summary>A point put onto the faces' edges, or null to keep border points on the
            /// display mesh's border.</summary>
            public Func<Vec3, Vec3> OntoEdge;
        }

        /// <summary>The faces' edge curves a lattice was fitted to; kept with the mesh.</summary>
        internal sealed class EdgeCurves { }

        /// <summary>Undirected edge key: the smaller index in the high 32 bits.</summary>
        public static long EKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        /// <summary>An equality for edge keys that mixes both halves into the hash (the default
        /// long hash folds the halves together and collides along the diagonal).</summary>
        public static readonly IEqualityComparer<long> Keys = new KeyComparer();

        sealed class KeyComparer : IEqualityComparer<long>
        {
            public bool Equals(long a, long b) => a == b;
            public int GetHashCode(long k)
            {
                unchecked
                {
                    ulong h = (ulong)k * 0x9E3779B97F4A7C15UL;
                    return (int)(h ^ (h >> 32));
                }
            }
        }

        public static Vec3 ClosestOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c) => FlatMesh.ClosestOnTriangle(p, a, b, c, out _, out _, out _);

        /// <summary>Face triangles (nine numbers each) welded into points and triangles.</summary>
        public sealed class InputMesh
        {
            public List<Vec3> P = new List<Vec3>();
            public List<int[]> T = new List<int[]>();

            /// <summary>Points closer than the tolerance (metres) are one; triangles that lose a
            /// corner that way are left out.</summary>
            public static InputMesh Build(IList<double[]> faces, double tolerance)
            {
                var m = new InputMesh();
                var lookup = new Dictionary<(long, long, long), int>();
                (long, long, long) Q(Vec3 v) => ((long)Math.Round(v.X / tolerance), (long)Math.Round(v.Y / tolerance), (long)Math.Round(v.Z / tolerance));
                int Weld(Vec3 v)
                {
                    var q = Q(v);
                    for (long dx = -1; dx <= 1; dx++)
                        for (long dy = -1; dy <= 1; dy++)
                            for (long dz = -1; dz <= 1; dz++)
                                if (lookup.TryGetValue((q.Item1 + dx, q.Item2 + dy, q.Item3 + dz), out int id) && (m.P[id] - v).Length <= tolerance)
                                    return id;
                    if (!lookup.ContainsKey(q)) lookup[q] = m.P.Count;
                    m.P.Add(v);
                    return m.P.Count - 1;
                }
                foreach (double[] f in faces)
                {
                    if (f == null) continue;
                    for (int k = 0; k + 8 < f.Length; k += 9)
                    {
                        int a = Weld(Vec3.FromArray(f, k)), b = Weld(Vec3.FromArray(f, k + 3)), c = Weld(Vec3.FromArray(f, k + 6));
                        if (a != b && b != c && c != a) m.T.Add(new[] { a, b, c });
                    }
                }
                return m;
            }
        }

        /// <summary>An even triangle mesh of the cell size on the faces.</summary>
        public static LatticeMesh Even(IList<double[]> soups, SurfaceProjector project, Options o)
        {
            var sw = Stopwatch.StartNew();
            var input = InputMesh.Build(soups, 1e-7);
            if (input.T.Count == 0) throw new InvalidOperationException("The faces have no usable display mesh.");
            var r = new Remesher(input, Math.Max(0.05, o.CellSizeMm) / 1000, project, o.OntoEdge);
            string phases = r.Run(sw);
            var m = r.Result();
            m.Layout = LatticeLayout.Even;
            m.CellSizeMm = Math.Max(0.05, o.CellSizeMm);
            m.OntoEdge = o.OntoEdge;
            m.CellsAtEdges = true;
            m.Phases = phases;
            m.Note = r.Unprojected > 0 ? $"Even: {r.Unprojected} point(s) could not be put onto the faces and stay on the display mesh" : null;
            m.Seconds = sw.Elapsed.TotalSeconds;
            return m;
        }

        /// <summary>
        /// One cell a lattice point: the polygon through the middles of the triangles around it
        /// (put onto the faces), counter-clockwise about the point's normal, or through the given
        /// corner of each triangle. A point on the border gets a cell cut by the border (no sides,
        /// AtEdge), closed through the point itself and the middles of its two border edges,
        /// which lie on the edge; without CellsAtEdges it gets none.
        /// </summary>
        public static List<LatticeCell> Hexagons(LatticeMesh m, SurfaceProjector project, Vec3[] corners = null)
        {
            int nt = m.TriangleCount;
            var fans = new Dictionary<int, int>[m.V.Length];     // per point: p → triangle (v, p, q)
            for (int t = 0; t < nt; t++)
                for (int k = 0; k < 3; k++)
                {
                    int v = m.T[3 * t + k], p = m.T[3 * t + (k + 1) % 3];
                    (fans[v] ?? (fans[v] = new Dictionary<int, int>()))[p] = t;
                }
            Vec3 Next(int t, int v)
            {
                for (int k = 0; k < 3; k++) if (m.T[3 * t + k] == v) return m.V[m.T[3 * t + (k + 2) % 3]];
                return m.V[v];
            }
            int NextIndex(int t, int v)
            {
                for (int k = 0; k < 3; k++) if (m.T[3 * t + k] == v) return m.T[3 * t + (k + 2) % 3];
                return v;
            }
            Vec3 Middle(int t)
            {
                if (corners != null) return corners[t];
                Vec3 c = (m.V[m.T[3 * t]] + m.V[m.T[3 * t + 1]] + m.V[m.T[3 * t + 2]]) * (1.0 / 3);
                return project != null && project(c, out Vec3 on, out _) ? on : c;
            }
            Vec3 OnEdge(Vec3 p)
            {
                if (m.OntoEdge != null) return m.OntoEdge(p);
                return project != null && project(p, out Vec3 on, out _) ? on : p;
            }
            var cells = new List<LatticeCell>();
            for (int v = 0; v < m.V.Length; v++)
            {
                var fan = fans[v];
                if (fan == null) continue;
                var qs = new HashSet<int>(fan.Values.Select(t => NextIndex(t, v)));
                // An open fan starts at the triangle whose first side no other triangle ends on.
                int start = fan.Keys.FirstOrDefault(p => !qs.Contains(p));
                bool open = fan.ContainsKey(start) && !qs.Contains(start);
                if (!open) start = fan.Keys.First();
                var order = new List<int>();
                for (int p = start; fan.TryGetValue(p, out int t) && order.Count < fan.Count; p = NextIndex(t, v))
                {
                    order.Add(t);
                    if (!open && order.Count > 1 && NextIndex(t, v) == start) break;
                }
                var pts = order.Select(Middle).ToList();
                var cell = new LatticeCell { Index = v, Centre = m.V[v], Normal = m.N != null && v < m.N.Length ? m.N[v] : new Vec3(0, 0, 1) };
                if (!open && order.Count == fan.Count)
                {
                    cell.Corners = pts.ToArray();
                    cell.Sides = pts.Count;
                    cell.SideOnEdge = new bool[pts.Count];
                }
                else
                {
                    if (!m.CellsAtEdges) continue;
                    var ring = new List<Vec3> { m.V[v], OnEdge((m.V[v] + m.V[start]) * 0.5) };
                    ring.AddRange(pts);
                    ring.Add(OnEdge((m.V[v] + Next(order[order.Count - 1], v)) * 0.5));
                    cell.Corners = ring.ToArray();
                    cell.Sides = 0;
                    cell.SideOnEdge = new bool[ring.Count];
                    cell.SideOnEdge[0] = cell.SideOnEdge[ring.Count - 1] = true;
                }
                cells.Add(cell);
            }
            return cells;
        }

        /// <summary>One cell a lattice triangle, its sides on the border marked.</summary>
        public static List<LatticeCell> Triangles(LatticeMesh m, SurfaceProjector project)
        {
            var cells = new List<LatticeCell>();
            for (int t = 0; t < m.TriangleCount; t++)
            {
                int a = m.T[3 * t], b = m.T[3 * t + 1], c = m.T[3 * t + 2];
                Vec3 centre = (m.V[a] + m.V[b] + m.V[c]) * (1.0 / 3);
                Vec3 normal = (m.V[b] - m.V[a]).Cross(m.V[c] - m.V[a]).Normalized();
                if (project != null && project(centre, out Vec3 on, out Vec3 n)) { centre = on; if (n.Dot(normal) > 0) normal = n; }
                cells.Add(new LatticeCell
                {
                    Index = t, Sides = 3, Corners = new[] { m.V[a], m.V[b], m.V[c] }, Centre = centre, Normal = normal,
                    SideOnEdge = new[] { m.EdgeLines.Contains(EKey(a, b)), m.EdgeLines.Contains(EKey(b, c)), m.EdgeLines.Contains(EKey(c, a)) },
                });
            }
            return cells;
        }

        /// <summary>The cells' sides, each once, as two-point runs.</summary>
        public static List<Vec3[]> Runs(IList<LatticeCell> cells)
        {
            var seen = new HashSet<(PointKey, PointKey)>();
            var runs = new List<Vec3[]>();
            foreach (var cell in cells)
            {
                int n = cell.Corners.Length;
                for (int i = 0; i < n; i++)
                {
                    Vec3 p = cell.Corners[i], q = cell.Corners[(i + 1) % n];
                    PointKey a = new PointKey(p), b = new PointKey(q);
                    if (seen.Add(a < b ? (a, b) : (b, a))) runs.Add(new[] { p, q });
                }
            }
            return runs;
        }

        sealed class Remesher
        {
            readonly List<Vec3> V;
            readonly List<byte> Kind;       // 0 inside, 1 on the border, 2 a border corner (fixed)
            List<int> T;
            readonly double _h, _long, _short;
            readonly SurfaceProjector _project;
            readonly Func<Vec3, Vec3> _ontoEdge;
            public int Unprojected;

            public Remesher(InputMesh m, double h, SurfaceProjector project, Func<Vec3, Vec3> ontoEdge)
            {
                V = new List<Vec3>(m.P);
                T = m.T.SelectMany(t => t).ToList();
                _h = h; _long = 4.0 / 3 * h; _short = 0.8 * h;
                _project = project; _ontoEdge = ontoEdge;
                Orient();
                Kind = new List<byte>(new byte[V.Count]);
                var edges = EdgeMap();
                var border = BorderNeighbours(edges);
                for (int v = 0; v < V.Count; v++)
                {
                    if (border[v] == null) continue;
                    Kind[v] = 1;
                    // A border point where the border turns by more than 30°, or meets itself,
                    // stays where it is.
                    if (border[v].Count != 2) { Kind[v] = 2; continue; }
                    Vec3 a = V[v] - V[border[v][0]], b = V[border[v][1]] - V[v];
                    if (a.Length > 0 && b.Length > 0 && a.Dot(b) / (a.Length * b.Length) < Math.Cos(Math.PI / 6)) Kind[v] = 2;
                }
            }

            int Nt => T.Count / 3;

            // Turns the triangles so neighbours run their shared edge in opposite directions.
            void Orient()
            {
                var edges = EdgeMap();
                var done = new bool[Nt];
                var queue = new Queue<int>();
                for (int s = 0; s < Nt; s++)
                {
                    if (done[s]) continue;
                    done[s] = true; queue.Enqueue(s);
                    while (queue.Count > 0)
                    {
                        int t = queue.Dequeue();
                        for (int k = 0; k < 3; k++)
                        {
                            int a = T[3 * t + k], b = T[3 * t + (k + 1) % 3];
                            foreach (int u in edges[EKey(a, b)])
                            {
                                if (u == t || done[u]) continue;
                                done[u] = true;
                                if (Runs(u, a, b)) { int x = T[3 * u + 1]; T[3 * u + 1] = T[3 * u + 2]; T[3 * u + 2] = x; }
                                queue.Enqueue(u);
                            }
                        }
                    }
                }
            }

            // Whether triangle t runs a→b.
            bool Runs(int t, int a, int b)
            {
                for (int k = 0; k < 3; k++)
                    if (T[3 * t + k] == a && T[3 * t + (k + 1) % 3] == b) return true;
                return false;
            }

            // The corner of t that follows a→b or b→a, as (x, y, third) with t running x→y.
            void Order(int t, int a, int b, out int x, out int y, out int c)
            {
                for (int k = 0; k < 3; k++)
                {
                    int p = T[3 * t + k], q = T[3 * t + (k + 1) % 3];
                    if ((p == a && q == b) || (p == b && q == a)) { x = p; y = q; c = T[3 * t + (k + 2) % 3]; return; }
                }
                x = y = c = -1;
            }

            Dictionary<long, List<int>> EdgeMap()
            {
                var edges = new Dictionary<long, List<int>>(Keys);
                for (int t = 0; t < Nt; t++)
                    for (int k = 0; k < 3; k++)
                    {
                        long key = EKey(T[3 * t + k], T[3 * t + (k + 1) % 3]);
                        if (!edges.TryGetValue(key, out var l)) edges[key] = l = new List<int>(2);
                        l.Add(t);
                    }
                return edges;
            }

            List<int>[] BorderNeighbours(Dictionary<long, List<int>> edges)
            {
                var border = new List<int>[V.Count];
                foreach (var kv in edges)
                    if (kv.Value.Count == 1)
                    {
                        int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                        (border[a] ?? (border[a] = new List<int>(2))).Add(b);
                        (border[b] ?? (border[b] = new List<int>(2))).Add(a);
                    }
                return border;
            }

            double Len(long key) => (V[(int)(key >> 32)] - V[(int)(key & 0xFFFFFFFF)]).Length;

            // The point on the faces, or the point itself where the faces cannot be reached.
            Vec3 Project(Vec3 p, Vec3 fallback)
            {
                if (_project == null) return p;
                if (_project(p, out Vec3 on, out _)) return on;
                Unprojected++;
                return fallback;
            }

            Vec3 Normal(int t)
            {
                Vec3 a = V[T[3 * t]];
                return (V[T[3 * t + 1]] - a).Cross(V[T[3 * t + 2]] - a);
            }

            public string Run(Stopwatch sw)
            {
                var times = new List<string>();
                for (int round = 0; round < 6; round++)
                {
                    Split();
                    Collapse();
                    Flip();
                    Relax();
                }
                times.Add($"remesh {sw.Elapsed.TotalSeconds:0.00} s");
                for (int i = 0; i < 3; i++) Relax();
                Unprojected = 0;
                Relax();
                times.Add($"relax {sw.Elapsed.TotalSeconds:0.00} s");
                return string.Join(", ", times);
            }

            void Split()
            {
                for (int pass = 0; pass < 64; pass++)
                {
                    var edges = EdgeMap();
                    var todo = edges.Where(kv => kv.Value.Count <= 2 && Len(kv.Key) > _long)
                        .OrderByDescending(kv => Len(kv.Key)).ToList();
                    if (todo.Count == 0) return;
                    var touched = new HashSet<int>();
                    foreach (var kv in todo)
                    {
                        if (kv.Value.Any(touched.Contains)) continue;
                        int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                        bool border = kv.Value.Count == 1;
                        Vec3 mid = (V[a] + V[b]) * 0.5;
                        if (border && _ontoEdge != null) mid = _ontoEdge(mid);
                        int m = V.Count;
                        V.Add(Project(mid, mid));
                        Kind.Add((byte)(border ? 1 : 0));
                        foreach (int t in kv.Value)
                        {
                            Order(t, a, b, out int x, out int y, out int c);
                            T[3 * t] = x; T[3 * t + 1] = m; T[3 * t + 2] = c;
                            touched.Add(t);
                            touched.Add(Nt);
                            T.Add(m); T.Add(y); T.Add(c);
                        }
                    }
                }
            }

            void Collapse()
            {
                for (int pass = 0; pass < 8; pass++)
                {
                    var edges = EdgeMap();
                    var around = new List<int>[V.Count];
                    for (int t = 0; t < Nt; t++)
                        for (int k = 0; k < 3; k++)
                            (around[T[3 * t + k]] ?? (around[T[3 * t + k]] = new List<int>())).Add(t);
                    var locked = new bool[V.Count];
                    var dead = new bool[Nt];
                    int done = 0;
                    foreach (var kv in edges.Where(e => e.Value.Count <= 2 && Len(e.Key) < _short).OrderBy(e => Len(e.Key)).ToList())
                    {
                        int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                        if (locked[a] || locked[b]) continue;
                        bool borderEdge = kv.Value.Count == 1;
                        if (Kind[a] == 2 && Kind[b] == 2) continue;
                        if (Kind[a] > 0 && Kind[b] > 0 && !borderEdge) continue;
                        // b goes into a: a is the one that holds its place, or either on a like pair.
                        if (Kind[b] > Kind[a]) { int s = a; a = b; b = s; }
                        Vec3 pos;
                        if (Kind[a] > Kind[b] || Kind[a] == 2) pos = V[a];
                        else
                        {
                            Vec3 mid = (V[a] + V[b]) * 0.5;
                            if (Kind[a] == 1 && _ontoEdge != null) mid = _ontoEdge(mid);
                            pos = Project(mid, mid);
                        }
                        // The two ends may share only the corners of the edge's own triangles.
                        var na = Ring(a, around); var nb = Ring(b, around);
                        if (na.Intersect(nb).Count() != kv.Value.Count) continue;
                        if (nb.Any(n => n != a && (V[n] - pos).Length > _long)) continue;
                        if (!Keeps(a, b, pos, around)) continue;
                        V[a] = pos;
                        foreach (int t in around[b])
                        {
                            bool hasA = false;
                            for (int k = 0; k < 3; k++) if (T[3 * t + k] == a) hasA = true;
                            if (hasA) { dead[t] = true; continue; }
                            for (int k = 0; k < 3; k++) if (T[3 * t + k] == b) T[3 * t + k] = a;
                        }
                        locked[a] = locked[b] = true;
                        foreach (int n in na) locked[n] = true;
                        foreach (int n in nb) locked[n] = true;
                        done++;
                    }
                    if (done == 0) return;
                    var kept = new List<int>(T.Count);
                    for (int t = 0; t < dead.Length; t++)
                        if (!dead[t]) { kept.Add(T[3 * t]); kept.Add(T[3 * t + 1]); kept.Add(T[3 * t + 2]); }
                    T = kept;
                }
            }

            HashSet<int> Ring(int v, List<int>[] around)
            {
                var ring = new HashSet<int>();
                if (around[v] != null)
                    foreach (int t in around[v])
                        for (int k = 0; k < 3; k++) if (T[3 * t + k] != v) ring.Add(T[3 * t + k]);
                return ring;
            }

            // Whether moving a and b to pos turns no remaining triangle over or flat.
            bool Keeps(int a, int b, Vec3 pos, List<int>[] around)
            {
                foreach (int v in new[] { a, b })
                    foreach (int t in around[v])
                    {
                        int[] c = { T[3 * t], T[3 * t + 1], T[3 * t + 2] };
                        if (c.Contains(a) && c.Contains(b)) continue;
                        Vec3 before = Normal(t);
                        Vec3 p0 = c[0] == v ? pos : V[c[0]], p1 = c[1] == v ? pos : V[c[1]], p2 = c[2] == v ? pos : V[c[2]];
                        Vec3 after = (p1 - p0).Cross(p2 - p0);
                        if (after.Length < 1e-12 * _h * _h || after.Dot(before) < 0.2 * after.Length * before.Length) return false;
                    }
                return true;
            }

            void Flip()
            {
                var edges = EdgeMap();
                var valence = new int[V.Count];
                foreach (long key in edges.Keys) { valence[(int)(key >> 32)]++; valence[(int)(key & 0xFFFFFFFF)]++; }
                var touched = new HashSet<int>();
                var made = new HashSet<long>(Keys);
                int Off(int v, int val) => Math.Abs(val - (Kind[v] > 0 ? 4 : 6));
                foreach (var kv in edges.ToList())
                {
                    if (kv.Value.Count != 2) continue;
                    int t1 = kv.Value[0], t2 = kv.Value[1];
                    if (touched.Contains(t1) || touched.Contains(t2)) continue;
                    int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                    Order(t1, a, b, out int x, out int y, out int c);
                    Order(t2, a, b, out int y2, out int x2, out int d);
                    if (x != x2 || y != y2 || c == d) continue;
                    long cd = EKey(c, d);
                    if (edges.ContainsKey(cd) || made.Contains(cd)) continue;
                    int before = Off(x, valence[x]) + Off(y, valence[y]) + Off(c, valence[c]) + Off(d, valence[d]);
                    int after = Off(x, valence[x] - 1) + Off(y, valence[y] - 1) + Off(c, valence[c] + 1) + Off(d, valence[d] + 1);
                    if (after >= before || valence[x] <= 3 || valence[y] <= 3) continue;
                    Vec3 n = Normal(t1) + Normal(t2);
                    Vec3 n1 = (V[d] - V[x]).Cross(V[c] - V[x]), n2 = (V[y] - V[d]).Cross(V[c] - V[d]);
                    if (n1.Dot(n) <= 0.2 * n1.Length * n.Length || n2.Dot(n) <= 0.2 * n2.Length * n.Length) continue;
                    T[3 * t1] = x; T[3 * t1 + 1] = d; T[3 * t1 + 2] = c;
                    T[3 * t2] = d; T[3 * t2 + 1] = y; T[3 * t2 + 2] = c;
                    valence[x]--; valence[y]--; valence[c]++; valence[d]++;
                    touched.Add(t1); touched.Add(t2);
                    made.Add(cd);
                }
            }

            void Relax()
            {
                var edges = EdgeMap();
                var border = BorderNeighbours(edges);
                var sum = new Vec3[V.Count];
                var count = new int[V.Count];
                var normal = new Vec3[V.Count];
                foreach (long key in edges.Keys)
                {
                    int a = (int)(key >> 32), b = (int)(key & 0xFFFFFFFF);
                    sum[a] += V[b]; count[a]++;
                    sum[b] += V[a]; count[b]++;
                }
                for (int t = 0; t < Nt; t++)
                {
                    Vec3 n = Normal(t);
                    for (int k = 0; k < 3; k++) normal[T[3 * t + k]] += n;
                }
                var next = V.ToArray();
                for (int v = 0; v < V.Count; v++)
                {
                    if (count[v] == 0 || Kind[v] == 2) continue;
                    Vec3 target;
                    if (Kind[v] == 1)
                    {
                        if (border[v] == null || border[v].Count != 2) continue;
                        target = V[v] + ((V[border[v][0]] + V[border[v][1]]) * 0.5 - V[v]) * 0.5;
                        if (_ontoEdge != null) target = _ontoEdge(target);
                    }
                    else
                    {
                        Vec3 move = (sum[v] * (1.0 / count[v]) - V[v]) * 0.5;
                        double nl = normal[v].Length;
                        if (nl > 0) { Vec3 n = normal[v] * (1 / nl); move = move - n * move.Dot(n); }
                        target = V[v] + move;
                    }
                    next[v] = Project(target, V[v]);
                }
                for (int v = 0; v < V.Count; v++) V[v] = next[v];
            }

            /// <summary>The used points, renumbered, with normals from the faces (else from the
            /// triangles) and the triangles turned to face the way those normals do.</summary>
            public LatticeMesh Result()
            {
                var map = Enumerable.Repeat(-1, V.Count).ToArray();
                var pts = new List<Vec3>();
                var kinds = new List<byte>();
                var tris = new int[T.Count];
                for (int i = 0; i < T.Count; i++)
                {
                    int v = T[i];
                    if (map[v] < 0) { map[v] = pts.Count; pts.Add(V[v]); kinds.Add(Kind[v]); }
                    tris[i] = map[v];
                }
                var own = new Vec3[pts.Count];
                for (int t = 0; t < tris.Length / 3; t++)
                {
                    Vec3 a = pts[tris[3 * t]];
                    Vec3 n = (pts[tris[3 * t + 1]] - a).Cross(pts[tris[3 * t + 2]] - a);
                    for (int k = 0; k < 3; k++) own[tris[3 * t + k]] += n;
                }
                var normals = new Vec3[pts.Count];
                double agree = 0;
                for (int v = 0; v < pts.Count; v++)
                {
                    Vec3 n = own[v].Length > 0 ? own[v].Normalized() : new Vec3(0, 0, 1);
                    if (_project != null && _project(pts[v], out _, out Vec3 fn) && fn.Length > 0)
                    {
                        agree += fn.Dot(n);
                        n = fn.Normalized();
                    }
                    normals[v] = n;
                }
                // The faces' normals outvote the triangles' winding.
                if (agree < 0)
                    for (int t = 0; t < tris.Length / 3; t++) { int x = tris[3 * t + 1]; tris[3 * t + 1] = tris[3 * t + 2]; tris[3 * t + 2] = x; }
                var m = new LatticeMesh { V = pts.ToArray(), N = normals, T = tris, Kind = kinds.ToArray() };
                var count = new Dictionary<long, int>(Keys);
                for (int t = 0; t < tris.Length / 3; t++)
                    for (int k = 0; k < 3; k++)
                    {
                        long key = EKey(tris[3 * t + k], tris[3 * t + (k + 1) % 3]);
                        count[key] = count.TryGetValue(key, out int c) ? c + 1 : 1;
                    }
                foreach (var kv in count) if (kv.Value == 1) m.EdgeLines.Add(kv.Key);
                return m;
            }
        }
    }
}
