/*
 * Turns tessellated faces, given as flat arrays of xyz triples with nine numbers per triangle,
 * into a flat triangle mesh whose corners carry 2D positions in millimetres, together with
 * stretch, overlap and fold figures. Build welds and orients the triangles and chooses which
 * boundary loops to join by cut paths. It then calls Make once with every chosen cut, and again
 * for each variant that leaves one loop open, keeping the best result. Make splits vertices along
 * the cuts and hands the mesh to Unfold, which runs an LSCM solve, ARAP iterations and, when
 * needed, an untangling pass; all of these share one Operator and, when it fits, one
 * SkylineCholesky factor. Timings and LoopNote are static and describe the most recent build that
 * set them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Fully automatic unfolding of a surface patch.
    ///
    /// 1. The faces' triangles are welded into one mesh and oriented consistently.
    /// 2. Every other boundary loop is joined to the first one by a cheapest-path cut.
    /// 3. LSCM gives an angle-preserving flat map in a single linear solve.
    /// 4. ARAP iterations then equalize the stretch; a map that still overlaps or folds is
    ///    re-seeded from a Tutte embedding of its outline and relaxed without letting a triangle flip.
    /// </summary>
    public static class MeshFlattener
    {
        /// <summary>
        /// Weld distance in metres. It also sets the quantisation cell in Quant, the floor on seam
        /// cost in CutPaths and the default LSCM solver tolerance.
        /// </summary>
        const double WeldTol = 1e-6;   // metres
        /// <summary>
        /// Largest share of doubly covered sample cells (0.2 %) that still counts as free of
        /// overlap. It is used both when choosing between hole variants and when Unfold decides
        /// whether to untangle.
        /// </summary>
        const double OverlapTol = 0.002;

        /// <summary>ARAP iteration cap.</summary>
        public static int MaxArapIterations = 60;

        /// <summary>Relative drop in the ARAP energy below which the iteration counts as converged.</summary>
        public static double ArapConverged = 1e-5;

        /// <summary>Timing line for the last build, including the factorization.</summary>
        public static string Timings { get; private set; }

        /// <summary>Loop lengths (mm) and number of cut loops of the last build that was asked which loops may be cut.</summary>
        public static string LoopNote;

        /// <summary>
        /// Guards the single-entry cache: only one mesh is kept, so asking for different faces
        /// replaces it.
        /// </summary>
        static readonly object CacheLock = new object();
        static long _cacheKey;
        static FlatMesh _cache;
        /// <summary>
        /// Wall-clock cap, in seconds, on the ARAP loop in Unfold. It is measured from the start of
        /// Unfold, so it includes the factorization and the LSCM solve.
        /// </summary>
        const double MaxSeconds = 20;

        /// <summary>
        /// Builds the flat map once per input and caches it, so repeated requests for the same
        /// faces share one build.
        /// </summary>
        /// <param name="align">
        /// Applied to the mesh only when it is built, before it is cached.
        /// </param>
        public static FlatMesh BuildCached(IList<double[]> faceTriangles, System.Action<FlatMesh> align)
        {
            return BuildCached(faceTriangles, align, null);
        }

        /// <param name="edgeLength">
        /// See <see cref="Build(IList{double[]}, System.Func{Vec3,double}, System.Func{double, bool}, System.Func{Vec3,Vec3,int,double})"/>.
        /// </param>
        public static FlatMesh BuildCached(IList<double[]> faceTriangles, System.Action<FlatMesh> align,
            System.Func<Vec3, Vec3, int, double> edgeLength)
        {
            return BuildCached(faceTriangles, align, edgeLength, false);
        }

        /// <summary>See <see cref="Build(IList{double[]}, System.Func{Vec3, double}, System.Func{double, bool}, System.Func{Vec3, Vec3, int, double}, bool)"/>.</summary>
        public static FlatMesh BuildCached(IList<double[]> faceTriangles, System.Action<FlatMesh> align,
            System.Func<Vec3, Vec3, int, double> edgeLength, bool exact)
        {
            // The key mixes a hash of every coordinate with two bit patterns that stand for the
            // options, so the same faces with and without edgeLength or exact are cached
            // separately. The edgeLength delegate itself and align are not part of the key: two
            // different delegates share one entry.
            long key = Hash(faceTriangles) ^ (edgeLength != null ? 25214903917L : 0) ^ (exact ? 2685821657736338717L : 0);
            lock (CacheLock)
            {
                // A hit returns the very instance built earlier, already aligned, so callers share
                // it and see each other's changes to it.
                if (_cache != null && _cacheKey == key) return _cache;
                // Built with no seam cost and no cut filter, so every boundary loop but the first
                // is joined by a cut, and LoopNote is left as it was.
                var mesh = Build(faceTriangles, null, null, edgeLength, exact);
                // align runs inside the lock, before the mesh becomes reachable through the cache.
                if (align != null) align(mesh);
                _cache = mesh;
                _cacheKey = key;
                return mesh;
            }
        }

        /// <summary>Unfolds the faces, cutting every boundary loop but the first open.</summary>
        public static FlatMesh Build(IList<double[]> faceTriangles)
        {
            return Build(faceTriangles, null, null);
        }

        /// <summary>
        /// <paramref name="seamCost"/> weights every edge the cut search may traverse (default 1 per
        /// metre of edge length, never below 1e-6): point it at something small along the model's
        /// own seams and the cuts follow them instead of running wherever is shortest.
        /// </summary>
        public static FlatMesh Build(IList<double[]> faceTriangles, System.Func<Vec3, double> seamCost)
        {
            return Build(faceTriangles, seamCost, null);
        }

        /// <summary>
        /// <paramref name="mayCut"/> is asked, when there is more than one boundary loop, with each
        /// other loop's length as a share of the longest loop, and decides which of them may be cut.
        /// Returning false keeps that loop open as a hole.
        /// </summary>
        public static FlatMesh Build(IList<double[]> faceTriangles, System.Func<Vec3, double> seamCost,
            System.Func<double, bool> mayCut)
        {
            return Build(faceTriangles, seamCost, mayCut, null);
        }

        /// <summary>
        /// See also <see cref="Build(IList{double[]}, System.Func{Vec3, double}, System.Func{double, bool}, System.Func{Vec3, Vec3, int, double}, bool)"/>.
        /// </summary>
        public static FlatMesh Build(IList<double[]> faceTriangles, System.Func<Vec3, double> seamCost,
            System.Func<double, bool> mayCut, System.Func<Vec3, Vec3, int, double> edgeLength)
        {
            return Build(faceTriangles, seamCost, mayCut, edgeLength, false);
        }

        /// <param name="edgeLength">
        /// True 3D length of the weld edge between the two points (world metres) on the given face,
        /// asked once per distinct edge. When given, every edge's target length is that answer
        /// instead of its chord, unless the answer is NaN, shorter than the chord or more than twice
        /// the chord, in which case the chord stands.
        /// </param>
        /// <param name="exact">Solve the LSCM seed to a much tighter tolerance.</param>
        public static FlatMesh Build(IList<double[]> faceTriangles, System.Func<Vec3, double> seamCost,
            System.Func<double, bool> mayCut, System.Func<Vec3, Vec3, int, double> edgeLength, bool exact)
        {
            int[] weldedT, originalFace;
            Dictionary<long, List<int>> edges;
            int components;
            // pos holds the welded points. weldedT holds three vertex indices per triangle,
            // originalFace the source face of each triangle, and edges maps each undirected edge
            // key to the triangles that own it.
            var pos = WeldAndOrient(faceTriangles, out weldedT, out originalFace, out edges, out components);

            // Topology: every edge must bound at most two triangles.
            if (edges.Values.Any(l => l.Count > 2))
                throw new System.InvalidOperationException(
                    "The selected faces do not form a simple surface (an edge is shared by more than two faces).");
            // Selected faces that are not edge-connected cannot be unfolded together.
            if (components > 1)
                throw new System.InvalidOperationException(
                    $"The selected faces form {components} separate patches. They must share edges to be unfolded together.");

            // Each group is a connected set of boundary vertices, ordered by vertex count rather
            // than length. Without mayCut, group 0 is the loop that is never cut and from which
            // the cut paths grow.
            var loops = BoundaryVertexGroups(weldedT, edges, pos.Count);
            // No edge with a single owner means every edge is shared by two triangles.
            if (loops.Count == 0)
                throw new System.InvalidOperationException(
                    "The selected faces form a closed surface, which cannot be unfolded: use Mode = Cylindrical (vases, bottles, tubes) or UV (one face), or leave at least one face out.");

            // By default every loop is joined; index 0 is always among them.
            var joined = Enumerable.Range(0, loops.Count).ToList();
            double[] lengths;
            FlatMesh result;
            string tried;

            if (mayCut != null && loops.Count > 1)
            {
                // Longest loop first: it is never cut, and every other loop is offered to mayCut
                // with its length as a share of the longest.
                var length = loops.Select(g => LoopLength(g, edges, pos)).ToList();
                double longest = length.Max();
                // On equal lengths IndexOf picks the first such loop.
                int best = length.IndexOf(longest);
                if (best > 0)
                {
                    var g = loops[0];
                    loops[0] = loops[best];
                    loops[best] = g;
                    double t = length[0];
                    length[0] = length[best];
                    length[best] = t;
                }
                // Example: loop lengths of 0.40 m and 0.10 m offer mayCut a share of 0.25. If the
                // longest length is zero, 1 is passed instead of dividing by zero. Loop 0 is kept
                // without asking.
                joined = Enumerable.Range(0, loops.Count).Where(i => i == 0 || mayCut(longest > 0 ? length[i] / longest : 1)).ToList();
                // Lengths are printed in millimetres, so 0.1234 m reads 123.4. The count leaves
                // out the uncut longest loop. LoopNote is set only on this path.
                LoopNote = $"loops {string.Join(" ", length.Select(x => (x * 1000).ToString("0.#")))} mm, cut {joined.Count - 1}";
            }
            // Computed once and shared by every variant, since the lengths depend only on the
            // welded mesh.
            lengths = edgeLength == null ? null : TrueLengths(pos, weldedT, originalFace, edgeLength);
            result = Make(pos, weldedT, originalFace, edges, loops, joined, seamCost, lengths, exact);
            // tried accumulates a readable record of every variant, which ends up in result.Tried.
            tried = $"[all cut: stretch {result.Distortion:P1}, overlap {result.Overlap:P1}] ";

            // Try leaving each cut loop open as a hole instead, last loop first (at most 12 loops,
            // 30 s). A map without overlap or folds wins; between equals, one whose stretch is at
            // most 25 % (plus half a point) above the current best wins.
            var sw = Stopwatch.StartNew();
            // Counting down drops loops with the highest indices first. Each candidate is built
            // from the current joined set, so an accepted removal stays removed and choices
            // accumulate one loop at a time. With more than 12 loops the search is skipped
            // entirely.
            for (int i = loops.Count - 1; i >= 1 && loops.Count <= 12 && sw.Elapsed.TotalSeconds < 30; i--)
            {
                // Loops that mayCut refused are already holes.
                if (!joined.Contains(i)) continue;
                var without = joined.Where(j => j != i).ToList();
                var cand = Make(pos, weldedT, originalFace, edges, loops, without, seamCost, lengths, exact);
                tried += $"[{loops.Count - without.Count} holes: stretch {cand.Distortion:P1}, overlap {cand.Overlap:P1}, folded {cand.Folded}] ";
                // A map counts as overlapping when its overlap share exceeds OverlapTol or any
                // triangle is folded.
                bool candOver = cand.Overlap > OverlapTol || cand.Folded > 0;
                bool bestOver = result.Overlap > OverlapTol || result.Folded > 0;
                // Example: best stretch 4.0 % and candidate 5.4 % give a limit of 0.04 × 1.25 +
                // 0.005 = 0.055, so the candidate with one more hole wins. A clean candidate
                // always beats an overlapping best. An overlapping candidate never replaces a
                // clean best.
                if ((bestOver && !candOver) || (candOver == bestOver && cand.Distortion <= result.Distortion * 1.25 + 0.005))
                {
                    result = cand;
                    joined = without;
                }
            }
            // Holes counts loops left open, whether mayCut refused them or the search dropped
            // them.
            result.Holes = loops.Count - joined.Count;
            result.Tried = tried;
            return result;
        }

        /// <summary>Sum of the boundary edges whose two ends both lie in the loop.</summary>
        static double LoopLength(List<int> loop, Dictionary<long, List<int>> edges, List<Vec3> pos)
        {
            // A group is a connected component along boundary edges, so every boundary edge
            // between two of its vertices belongs to it.
            var inLoop = new HashSet<int>(loop);
            double len = 0;
            foreach (var kv in edges)
                if (kv.Value.Count == 1)
                {
                    // Edge keys hold the smaller vertex index in the upper 32 bits and the larger
                    // in the lower 32 (see EKey).
                    int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                    if (inLoop.Contains(a) && inLoop.Contains(b))
                        len += (pos[b] - pos[a]).Length;
                }
            return len;
        }

        /// <summary>
        /// True 3D length per welded-mesh triangle corner, asked through the triangle's original
        /// face and cached once per weld edge. An answer that is NaN, shorter than the chord or more
        /// than twice the chord is discarded for the chord.
        /// </summary>
        static double[] TrueLengths(List<Vec3> pos, int[] T, int[] triFace, System.Func<Vec3, Vec3, int, double> edgeLength)
        {
            // One entry per undirected edge. The two triangles on a shared edge therefore get the
            // same target, taken from whichever triangle is visited first and asked with that
            // triangle's face.
            var cache = new Dictionary<long, double>(SurfaceLattice.Keys);
            double[] rest = new double[T.Length];
            for (int t = 0; t < T.Length / 3; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    // Entry 3t+k is the edge from corner k to corner k+1; Prepare reads the three
                    // lengths in that order.
                    int a = T[3 * t + k], b = T[3 * t + (k + 1) % 3];
                    long key = EKey(a, b);
                    if (!cache.TryGetValue(key, out double len))
                    {
                        double w = (pos[b] - pos[a]).Length;
                        // Example: for a 10 mm chord, an answer of 10.5 mm is kept, while 9.9 mm
                        // or 25 mm fall back to 10 mm. An answer is accepted only if it is no
                        // shorter than the chord and at most twice its length.
                        double true_ = edgeLength(pos[a], pos[b], triFace[t]);
                        // Discard if NaN, shorter than the chord, or impossibly long.
                        len = (double.IsNaN(true_) || true_ < w || true_ > 2 * w) ? w : true_;
                        // The decision is cached, so the other triangle on this edge reuses it
                        // without calling edgeLength again.
                        cache[key] = len;
                    }
                    rest[3 * t + k] = len;
                }
            }
            return rest;
        }

        /// <param name="lengths">True 3D length per triangle corner (see <see cref="TrueLengths"/>), or
        /// null to keep the mesh's own weld lengths.</param>
        static FlatMesh Make(List<Vec3> pos0, int[] T0, int[] triFace, Dictionary<long, List<int>> edges,
            List<List<int>> loops, List<int> joined, System.Func<Vec3, double> seamCost = null, double[] lengths = null, bool exact = false)
        {
            // Work on a copy of the welded vertices: cutting appends to the position list, and
            // every alternate candidate tried after this one starts from the welded vertices again.
            var pos = new List<Vec3>(pos0);
            // Cut edges are undirected keys in welded indices. With only one joined loop the cut
            // set is empty, yet SplitAlongCuts still splits vertices where more than two boundary
            // edges meet.
            var joinedLoops = joined.Select(i => loops[i]).ToList();

            // Seam selection: with more than one joined loop, cut paths connect them all to the
            // first; a single loop needs no cut.
            var cut = joinedLoops.Count > 1 ? CutPaths(pos, edges, joinedLoops, seamCost) : new HashSet<long>();
            // origin[i] is the welded vertex that position i came from; copies appended by the
            // split record their source here.
            var origin = Enumerable.Range(0, pos.Count).ToList();
            // T0 is cloned so that the welded triangle list stays intact for the next candidate.
            var T = SplitAlongCuts((int[])T0.Clone(), edges, cut, pos, origin);
            // Renumbers vertices in order of first use in the triangle list, so copies follow
            // their triangles. Example: a triangle list starting 4, 2, 7 maps 4→0, 2→1 and 7→2.
            var remap = new int[pos.Count];
            for (int i = 0; i < remap.Length; i++) remap[i] = -1;
            var posFlat = new List<Vec3>();
            var originOf = new List<int>();
            for (int t = 0; t < T.Length; t++)
            {
                if (remap[T[t]] < 0) { remap[T[t]] = posFlat.Count; posFlat.Add(pos[T[t]]); originOf.Add(origin[T[t]]); }
                T[t] = remap[T[t]];
            }

            // TriFace keeps the per-triangle face indices, since splitting renumbers vertices but
            // never reorders triangles. Cuts is the number of joined loops minus one, which equals
            // the number of cut paths when every search reaches a loop.
            var mesh = new FlatMesh { P = posFlat.ToArray(), Tri = T, TriFace = triFace, Cuts = joinedLoops.Count - 1, Rest = lengths, Exact = exact };
            // Unfold fills Q, the quality figures and Timings.
            Unfold(mesh);
            // Which outline edges are real (open edges of the welded surface rather than cut seams), per loop.
            mesh.OutlineLoops = OutlineLoops(mesh.Tri);
            // For each outline loop, one flag per edge from loop[i] to loop[i + 1].
            mesh.OutlineReal = mesh.OutlineLoops.Select(loop => loop.Select((v, i) =>
            {
                // originOf maps flat indices back to welded ones. A seam edge maps to an interior
                // welded edge with two owners and reads false.
                var key = EKey(originOf[v], originOf[loop[(i + 1) % loop.Length]]);
                return edges.TryGetValue(key, out var owners) && owners.Count == 1;   // boundary wrt welded edges
            }).ToArray()).ToList();
            // Called last, once OutlineLoops, OutlineReal and Q are set.
            mesh.BuildGrid();
            return mesh;
        }

        /// <summary>
        /// The open edges of the welded surface as vertex loops. When <paramref name="faceSide"/> is
        /// given, it receives per loop the centroid of the triangle on its first edge.
        /// </summary>
        public static List<Vec3[]> BoundaryLoops(IList<double[]> faceTriangles, List<Vec3> faceSide = null)
        {
            int[] T;
            Dictionary<long, List<int>> edges;
            int[] originalFace;
            int components;
            var pos = WeldAndOrient(faceTriangles, out T, out originalFace, out edges, out components);
            // Loops come from the welded mesh without any cuts, each directed along the winding of
            // its triangles.
            var loops = OutlineLoops(T);
            if (faceSide != null)
                foreach (var g in loops)
                {
                    // The first listed owner of the loop's first edge supplies the centroid; for a
                    // boundary edge it is the only owner, so the centroid shows on which side of
                    // the loop the surface lies.
                    var tri = edges[EKey(g[0], g[1])][0];
                    faceSide.Add((pos[T[3 * tri]] + pos[T[3 * tri + 1]] + pos[T[3 * tri + 2]]) * (1.0 / 3));
                }
            // Returned positions are welded points in model metres, not flattened coordinates.
            return loops.Select(l => l.Select(i => pos[i]).ToArray()).ToList();
        }

        // ---------- preprocessing ------------------------------------------

        static List<Vec3> WeldAndOrient(IList<double[]> faceTriangles, out int[] T, out int[] triFace, out Dictionary<long, List<int>> edges, out int components)
        {
            var pos = new List<Vec3>();
            var lookup = new Dictionary<(long, long, long), int>();
            // Returns the index of an existing vertex close enough to v, or appends v as a new
            // one. Example: x = 0.0123456789 m quantises to round(12345.6789) = 12346.
            int Weld(Vec3 v)
            {
                var q = (Quant(v.X), Quant(v.Y), Quant(v.Z));
                // A point in the same cell is returned without a distance check, so points in one
                // cell may lie up to about 1.7 WeldTol apart.
                if (lookup.TryGetValue(q, out int id)) return id;
                // Points just across a cell border land in a neighbouring cell: look in the 26
                // neighbouring cells too.
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                            if (lookup.TryGetValue((q.Item1 + dx, q.Item2 + dy, q.Item3 + dz), out id) && (pos[id] - v).Length <= WeldTol)
                                return id;
                // Only the first point of each cell is registered. A later point in a neighbouring
                // cell is matched only when it lies within WeldTol of it.
                lookup[q] = pos.Count; pos.Add(v);
                return pos.Count - 1;
            }

            var triList = new List<int>();
            var triFaceList = new List<int>();
            for (int fi = 0; fi < faceTriangles.Count; fi++)
            {
                var f = faceTriangles[fi];
                // Nine numbers per triangle, three xyz corners; a trailing partial triangle is
                // ignored.
                for (int i = 0; i + 8 < f.Length; i += 9)
                {
                    int a = Weld(new Vec3(f[i], f[i + 1], f[i + 2]));
                    int b = Weld(new Vec3(f[i + 3], f[i + 4], f[i + 5]));
                    int c = Weld(new Vec3(f[i + 6], f[i + 7], f[i + 8]));
                    // Corners that welded together would make a zero-area triangle.
                    if (a == b || b == c || a == c) continue;
                    var nrm = (pos[b] - pos[a]).Cross(pos[c] - pos[a]);
                    // The cross product's length is twice the area, so triangles below 5e-17 m²
                    // are dropped.
                    if (nrm.Length < 1e-16) continue;   // degenerate
                    triList.Add(a); triList.Add(b); triList.Add(c);
                    // Records the source face index fi. A face that yields no usable triangle
                    // leaves no entry.
                    triFaceList.Add(fi);
                }
            }
            if (triList.Count == 0) throw new System.InvalidOperationException("The faces have no usable tessellation.");

            T = triList.ToArray();
            triFace = triFaceList.ToArray();
            int nt = T.Length / 3;
            edges = EdgeMap(T);

            // Orient every connected patch consistently (flood fill across shared edges), and count
            // the patches on the way.
            var visited = new bool[nt];
            components = 0;
            // Each unvisited seed starts a new edge-connected patch, so components ends as the
            // patch count. The seed keeps its winding, and the rest of its patch is made to follow
            // it.
            for (int seed = 0; seed < nt; seed++)
            {
                if (visited[seed]) continue;
                components++;
                // Despite the name this is a queue, so the flood fill is breadth-first.
                var stack = new Queue<int>();
                stack.Enqueue(seed); visited[seed] = true;
                while (stack.Count > 0)
                {
                    int t = stack.Dequeue();
                    for (int k = 0; k < 3; k++)
                    {
                        int a = T[3 * t + k], b = T[3 * t + (k + 1) % 3];
                        foreach (int u in edges[EKey(a, b)])
                        {
                            if (u == t || visited[u]) continue;
                            // Neighbours agree in orientation when they run their shared edge in
                            // opposite directions. A u that runs a→b like t is flipped by swapping
                            // its last two corners, which reverses its winding.
                            if (HasDirectedEdge(T, u, a, b))
                            {
                                // same direction as t: flip so the pair winds oppositely
                                int tmp = T[3 * u + 1]; T[3 * u + 1] = T[3 * u + 2]; T[3 * u + 2] = tmp;
                            }
                            // Each triangle's winding is settled when it is first reached and is
                            // not revisited.
                            visited[u] = true; stack.Enqueue(u);
                        }
                    }
                }
            }
            return pos;
        }

        static List<List<int>> BuildEmpty() => new List<List<int>>();

        // ---------- cutting ---------------------------------------------------

        /// <summary>
        /// Edges of the cheapest paths that join every loop to the first one: a multi-source
        /// shortest-path search grows from everything joined so far and stops at the first vertex
        /// of a loop not yet reached; that path and loop are then joined too.
        /// </summary>
        static HashSet<long> CutPaths(List<Vec3> pos, Dictionary<long, List<int>> edges, List<List<int>> loops, System.Func<Vec3, double> seamCost = null)
        {
            // Adjacency covers every welded edge, interior and boundary alike, so paths may run
            // along other loops.
            int n = pos.Count;
            var adj = new List<int>[n];
            foreach (long key in edges.Keys)
            {
                int a = (int)(key >> 32), b = (int)(key & 0xFFFFFFFF);
                (adj[a] ?? (adj[a] = new List<int>())).Add(b);
                (adj[b] ?? (adj[b] = new List<int>())).Add(a);
            }
            // loopOf gives a vertex's loop index, or -1 for vertices on no joined loop. The groups
            // are disjoint, so no vertex has two loops.
            var loopOf = new int[n];
            for (int v = 0; v < n; v++) loopOf[v] = -1;
            for (int l = 0; l < loops.Count; l++)
                foreach (int v in loops[l]) loopOf[v] = l;

            var reached = new bool[loops.Count];
            var inTree = new bool[n];
            // Loop 0 seeds the tree; every tree vertex starts each search at distance 0.
            reached[0] = true;
            foreach (int v in loops[0]) inTree[v] = true;

            var cut = new HashSet<long>(SurfaceLattice.Keys);
            var dist = new double[n];
            var prev = new int[n];
            // One search per remaining loop. Each search joins whichever unreached loop is
            // cheapest to reach, not necessarily loop r.
            for (int r = 1; r < loops.Count; r++)
            {
                // A SortedSet of (distance, vertex) serves as the priority queue, with
                // decrease-key done by removal and re-insertion. Tuples compare by distance and
                // then by index, so equal distances do not collide.
                var queue = new SortedSet<(double, int)>();
                for (int v = 0; v < n; v++)
                {
                    prev[v] = -1;
                    dist[v] = inTree[v] ? 0 : double.MaxValue;
                    if (inTree[v]) queue.Add((0, v));
                }
                int hit = -1;
                while (queue.Count > 0)
                {
                    var top = queue.Min;
                    double d = top.Item1;
                    int v = top.Item2;
                    queue.Remove(top);
                    // Skips an entry whose vertex has since been reached more cheaply.
                    if (d > dist[v]) continue;
                    // The first popped vertex that lies on an unreached loop is the cheapest such
                    // vertex, so the search ends there.
                    if (loopOf[v] >= 0 && !reached[loopOf[v]]) { hit = v; break; }
                    if (adj[v] == null) continue;
                    foreach (int w in adj[v])
                    {
                        // Edge cost is length times seamCost at the edge midpoint, floored at
                        // WeldTol so that no edge is free. Example: with seamCost 0.01 along a
                        // seam, a 5 mm seam edge costs as much as 0.05 mm of plain edge.
                        double nd = d + (pos[v] - pos[w]).Length * (seamCost == null ? 1 : System.Math.Max(WeldTol, seamCost((pos[v] + pos[w]) * 0.5)));
                        if (nd < dist[w])
                        {
                            if (dist[w] < double.MaxValue) queue.Remove((dist[w], w));
                            dist[w] = nd;
                            prev[w] = v;
                            queue.Add((nd, w));
                        }
                    }
                }
                // No unreached loop can be reached, so the remaining loops get no cut.
                if (hit < 0) break;
                int joinedLoop = loopOf[hit];
                reached[joinedLoop] = true;
                // Walks back from hit to the tree. prev is -1 exactly for vertices that started
                // the search in the tree, so the walk ends where the path leaves the tree.
                for (int v = hit; prev[v] >= 0; v = prev[v])
                {
                    cut.Add(EKey(v, prev[v]));
                    // Path vertices join the tree, so later searches may branch from them and the
                    // cut edges stay connected to loop 0.
                    inTree[v] = true;
                }
                foreach (int v in loops[joinedLoop]) inTree[v] = true;
            }
            return cut;
        }

        /// <summary>
        /// Duplicates every vertex on a cut (or where more than two boundary edges meet) once per
        /// fan of its triangles that stays connected across uncut edges. New vertices are appended to
        /// <paramref name="pos"/>, their source vertex to <paramref name="origin"/>.
        /// </summary>
        static int[] SplitAlongCuts(int[] T, Dictionary<long, List<int>> edges, HashSet<long> cut, List<Vec3> pos, List<int> origin)
        {
            int n = pos.Count, nt = T.Length / 3;
            var split = new bool[n];
            var boundaryDegree = new int[n];
            foreach (var kv in edges)
            {
                int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                // Boundary degree counts incident boundary edges. Above 2, the vertex touches two
                // boundary arcs, as where two loops meet at one point.
                if (kv.Value.Count == 1) { boundaryDegree[a]++; boundaryDegree[b]++; }
                // Both ends of every cut edge become candidates; whether they actually split
                // depends on their fans below.
                if (cut.Contains(kv.Key)) split[a] = split[b] = true;
            }
            for (int v = 0; v < n; v++)
                if (boundaryDegree[v] > 2) split[v] = true;

            var around = new List<int>[n];
            for (int t = 0; t < nt; t++)
                for (int k = 0; k < 3; k++)
                {
                    int v = T[3 * t + k];
                    // around[v] lists the triangles that use a candidate vertex; other vertices
                    // keep null.
                    if (split[v]) (around[v] ?? (around[v] = new List<int>())).Add(t);
                }

            // Lookups keep reading T, with its unsplit indices, while copies are written only into
            // result.
            var result = (int[])T.Clone();
            for (int v = 0; v < n; v++)
            {
                var tris = around[v];
                // A vertex with one triangle has nothing to separate.
                if (tris == null || tris.Count < 2) continue;
                var parent = new Dictionary<int, int>();
                // Union-find over triangle indices with path halving, local to this vertex.
                int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
                foreach (int t in tris) parent[t] = t;
                foreach (int t in tris)
                    for (int k = 0; k < 3; k++)
                    {
                        if (T[3 * t + k] != v) continue;
                        // The two edges of t that meet at v.
                        foreach (int w in new[] { T[3 * t + (k + 1) % 3], T[3 * t + (k + 2) % 3] })
                        {
                            long key = EKey(v, w);
                            // A cut edge keeps its two sides apart. A boundary edge has only t as
                            // owner, so it joins nothing.
                            if (cut.Contains(key)) continue;
                            foreach (int u in edges[key])
                                if (u != t && parent.ContainsKey(u))
                                    parent[Find(u)] = Find(t);
                        }
                    }
                // Each group is a fan of triangles around v that stays connected across uncut
                // edges. The first group keeps v and each further group gets a copy. Example: a
                // vertex inside a cut path sees two fans and gets one copy, and so does the vertex
                // where a path meets an open loop.
                var groups = tris.GroupBy(Find).ToList();
                for (int g = 1; g < groups.Count; g++)
                {
                    int copy = pos.Count;
                    // The copy sits at the same 3D point; only connectivity differs.
                    pos.Add(pos[v]);
                    origin.Add(v);
                    foreach (int t in groups[g])
                        for (int k = 0; k < 3; k++)
                            if (T[3 * t + k] == v) result[3 * t + k] = copy;
                }
            }
            return result;
        }

        /// <summary>Directed boundary loops of a triangle list (loops with fewer than 3 vertices are dropped).</summary>
        static List<int[]> OutlineLoops(int[] T)
        {
            var edges = EdgeMap(T);
            var next = new Dictionary<int, int>();
            foreach (var kv in edges)
                if (kv.Value.Count == 1)
                {
                    int t = kv.Value[0];
                    int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                    // Each boundary edge is stored in the direction its single triangle runs it,
                    // so next follows the outline consistently with the winding.
                    if (HasDirectedEdge(T, t, a, b)) next[a] = b;
                    else next[b] = a;
                }
            var loops = new List<int[]>();
            var seen = new HashSet<int>();
            foreach (int start in next.Keys)
            {
                if (seen.Contains(start)) continue;
                var loop = new List<int>();
                // Walks next until it comes back to a seen vertex or reaches a vertex with no
                // successor.
                for (int v = start; !seen.Contains(v) && next.ContainsKey(v); v = next[v])
                {
                    seen.Add(v);
                    loop.Add(v);
                }
                if (loop.Count >= 3) loops.Add(loop.ToArray());
            }
            return loops;
        }

        /// <summary>FNV-1a style hash over the lengths and bit patterns of the face triangle arrays.</summary>
        public static long Hash(IList<double[]> data)
        {
            long h = -3750763034362895579L;
            foreach (var row in data)
            {
                // Mixing in each row's length tells one face of 18 numbers apart from two faces of
                // 9 with the same values.
                h = (h ^ row.Length) * 1099511628211L;
                // Hashes exact bit patterns, so 0.0 and -0.0, or coordinates that differ in the
                // last bit, give different keys.
                foreach (double v in row)
                    h = (h ^ System.BitConverter.DoubleToInt64Bits(v)) * 1099511628211L;
            }
            return h;
        }

        // ---------- ARAP ----------------------------------------------------

        static void Unfold(FlatMesh mesh)
        {
            // The stopwatch spans the factorization, LSCM, ARAP and untangling; MaxSeconds and
            // Untangle's 40 s cap both read it.
            var sw = Stopwatch.StartNew();
            // Built from the 3D triangles, or from the rest lengths when given. The Operator does
            // not change afterwards in this method.
            var op = Prepare(mesh);
            int n = op.N;
            // uv interleaves u and v per vertex. It starts at zero, so every unpinned vertex
            // starts at the origin.
            var uv = new double[2 * n];
            var fixedV = new bool[n];

            // Pin two far-apart vertices: the one farthest from vertex 0, and the one farthest from that.
            var pos = mesh.P;
            // Two sweeps from vertex 0 give a far-apart pair. pin0 becomes the origin of the flat
            // map.
            int pin0 = Farthest(pos, pos[0]);
            int pin1 = Farthest(pos, pos[pin0]);

            // Factor (when affordable): both phases then solve with two triangular sweeps instead
            // of Jacobi-preconditioned CG passes.
            var chol = SkylineCholesky.TryFactor(op, pin0);
            // The factor holds the per-axis ARAP matrix with pin0 fixed, or is null when it is too
            // large or not positive definite, in which case both phases fall back to
            // Jacobi-preconditioned CG. LSCM couples u and v, so there the factor only
            // preconditions CG; in the ARAP phase it solves the system outright.
            System.Action<double[], double[]> precond;
            if (chol != null)
                precond = (r, z) =>
                {
                    chol.Solve(r, z, 0);
                    chol.Solve(r, z, 1);
                };
            else
                precond = (r, z) =>
                {
                    // Jacobi fallback: each coordinate is divided by its vertex's diagonal entry.
                    for (int i = 0; i < r.Length; i++) z[i] = r[i] / op.Diag[i / 2];
                };

            Timings = (chol != null ? $"Cholesky {chol.Size:N0} entries" : "Jacobi") + $" {sw.ElapsedMilliseconds} ms";
            fixedV[pin0] = fixedV[pin1] = true;
            // pin0 sits at (0, 0) and pin1 at (d, 0), with d their 3D distance, which fixes the
            // translation, rotation and scale that LSCM leaves free. Example: pins 0.3 m apart put
            // pin1 at (0.3, 0).
            uv[2 * pin1] = (pos[pin1] - pos[pin0]).Length;   // sets the scale along the pinned pair
            // With a zero right-hand side, LSCM minimises the conformal energy alone, held by the
            // two pins. The caps are 1000 iterations with the factor and 5000 without; the
            // tolerance is 1e-14 for exact and 1e-6 otherwise.
            int iters = Pcg(op, uv, fixedV, ApplyLscm, new double[2 * n], precond, chol != null ? 1000 : 5000,
                mesh.Exact ? 1e-14 : WeldTol);
            Timings += $" | LSCM {iters} its {sw.ElapsedMilliseconds} ms";
            // ARAP fixes the scale itself, so pin1 is released; pin0 stays to remove translation.
            fixedV[pin1] = false;

            // ARAP from the LSCM seed, with only pin0 held.
            var rot = new double[2 * op.NT];
            var arapRhs = new double[2 * n];
            // The factor has the pinned vertex's row and column replaced by the identity; this is the
            // coupling of the pinned position into the other rows, removed from every right-hand side.
            var pinned = new double[2 * n];
            var correction = new double[2 * n];
            // Applying the matrix to a vector that holds only pin0's position gives what the
            // pinned values contribute to the other rows.
            pinned[2 * pin0] = uv[2 * pin0];
            pinned[2 * pin0 + 1] = uv[2 * pin0 + 1];
            // correction stays valid only while pin0 keeps this position; Untangle relies on that.
            ApplyArap(op, pinned, correction);

            // Total surface area, so the absolute energy threshold below scales with the part's
            // size.
            double scale = op.A.Sum();
            double arapFromOverlap = double.MaxValue;
            int local = 0;
            while (local < MaxArapIterations && sw.Elapsed.TotalSeconds < MaxSeconds)
            {
                double energy = LocalStep(op, uv, rot);
                // Stops when the energy is essentially zero or falls by less than ArapConverged
                // relative to the previous step. Example: 2.0 followed by 1.99999 is a relative
                // drop of 5e-6, below 1e-5, so the loop ends. The first pass compares against
                // MaxValue and so never stops here unless the energy is already near zero.
                if (energy < 1e-10 * scale || arapFromOverlap - energy < ArapConverged * arapFromOverlap) break;
                arapFromOverlap = energy;

                ArapRhs(op, rot, arapRhs);
                // Without the factor, each step runs at most 200 warm-started CG iterations to a
                // 1e-4 tolerance, with pin0 held through fixedV.
                if (chol != null)
                {
                    for (int i = 0; i < arapRhs.Length; i++) arapRhs[i] -= correction[i];
                    // The pinned row is identity in the factor, so setting its right-hand side to
                    // the pin's own position keeps pin0 in place.
                    arapRhs[2 * pin0] = uv[2 * pin0]; arapRhs[2 * pin0 + 1] = uv[2 * pin0 + 1];
                    // u and v are solved separately with the same factor, overwriting uv.
                    chol.Solve(arapRhs, uv, 0);
                    chol.Solve(arapRhs, uv, 1);
                }
                else
                {
                    // Per-step solves stay cheap: warm start and a capped number of iterations.
                    Pcg(op, uv, fixedV, ApplyArap, arapRhs, precond, 200, 1e-4);
                }
                local++;
            }
            Timings += $" | ARAP {local} its | total {sw.ElapsedMilliseconds} ms";

            // A map that still overlaps or folds is untangled; the result is kept unless it
            // stretches much more than before.
            var outlines = OutlineLoops(op.T);
            // With a single outline the overlap is measured here. With several outlines olap stays
            // 0 until the else-if measures it.
            double olap = outlines.Count == 1 ? OverlapShare(op, uv) : 0;
            // The outline count selects the repair: a single outline is re-seeded from a disc,
            // while several outlines first get their holes filled.
            if (outlines.Count == 1 && (olap > OverlapTol || CountFolded(op, uv) > 0))
            {
                mesh.OverlapBefore = olap;
                double stretch0 = Stretch(op, uv);
                var priorUv = (double[])uv.Clone();
                // Untangle writes into uv only when its seed is usable.
                if (Untangle(op, uv, outlines[0], chol, correction, pin0, fixedV, precond, sw))
                {
                    double stretch1 = Stretch(op, uv);
                    // Example: stretch0 of 5 % allows up to max(15 %, 20 %) = 20 %, and stretch0
                    // of 2 % allows 17 %. Above that limit the earlier map is restored, even if it
                    // overlaps.
                    if (stretch1 > System.Math.Max(3 * stretch0, stretch0 + 0.15))
                    {
                        System.Array.Copy(priorUv, uv, uv.Length);
                        mesh.UntangleGaveUp = true;
                    }
                    else mesh.Untangled = true;
                    Timings += $" | stretch {stretch0:P1} → {stretch1:P1}";
                }
                Timings += $" | untangled {mesh.Untangled} (overlap before {mesh.OverlapBefore:P0}) total {sw.ElapsedMilliseconds} ms";
            }
            else if (outlines.Count > 1 && ((olap = OverlapShare(op, uv)) > OverlapTol || CountFolded(op, uv) > 0))
            {
                mesh.OverlapBefore = olap;
                double stretch0 = Stretch(op, uv);
                var priorUv = (double[])uv.Clone();
                // Same acceptance rule as the single-outline case, applied to the map with filled
                // holes.
                if (UntangleWithHoles(mesh, op, uv, outlines, pin0, sw))
                {
                    double stretch1 = Stretch(op, uv);
                    if (stretch1 > System.Math.Max(3 * stretch0, stretch0 + 0.15))
                    {
                        System.Array.Copy(priorUv, uv, uv.Length);
                        mesh.UntangleGaveUp = true;
                    }
                    else mesh.Untangled = true;
                    Timings += $" | holes filled: stretch {stretch0:P1} → {stretch1:P1}";
                }
                Timings += $" | untangled {mesh.Untangled} (overlap before {mesh.OverlapBefore:P0}) total {sw.ElapsedMilliseconds} ms";
            }

            // Distortion and fold count of the final mapping.
            double den = 0, num = 0;
            int folded = 0;
            for (int t = 0; t < op.NT; t++)
            {
                // a, b, c, d are ∂u/∂x, ∂u/∂y, ∂v/∂x and ∂v/∂y in the triangle's frame.
                Jacobian(op, uv, t, out double a, out double b, out double c, out double d);
                // singular values from the conformal and anti-conformal parts of the Jacobian
                double su = (a + d) / 2, sv = (a - d) / 2, sx = (c + b) / 2, sy = (c - b) / 2;
                // σ1 is the size of the conformal part and σ2 of the anti-conformal part; the
                // singular values are their sum and difference. Example: a uniform scale of 1.1
                // gives σ1 = 1.1 and σ2 = 0, so both singular values are 1.1 and the triangle adds
                // 0.01 per unit area, a 10 % stretch.
                double σ1 = System.Math.Sqrt(su * su + sy * sy), σ2 = System.Math.Sqrt(sv * sv + sx * sx);
                double l0 = σ1 + σ2, l1 = System.Math.Abs(σ1 - σ2);
                // A non-positive determinant means the triangle is reversed or collapsed relative
                // to counter-clockwise, whatever the majority orientation.
                if (a * d - b * c <= 0) folded++;
                den += op.A[t];
                num += op.A[t] * ((l0 - 1) * (l0 - 1) + (l1 - 1) * (l1 - 1)) / 2;
            }
            // Area-weighted RMS of the singular values' deviation from 1; 0 for a mesh without
            // area.
            mesh.Distortion = den > 0 ? System.Math.Sqrt(num / den) : 0;
            mesh.Folded = folded;
            mesh.Overlap = OverlapShare(op, uv);

            mesh.Q = new Vec2[n];
            // The solver works in metres; Q is in millimetres.
            for (int i = 0; i < n; i++) mesh.Q[i] = new Vec2(uv[2 * i] * 1000, uv[2 * i + 1] * 1000);   // metres → mm
        }

        /// <summary>
        /// Re-seeds the map from a Tutte embedding of the outline and relaxes it with ARAP under a
        /// line search that never lets a triangle flip or the outline cross itself. False when the
        /// seed itself is not usable.
        /// </summary>
        static bool Untangle(Operator op, double[] x, int[] loop, SkylineCholesky chol, double[] correction, int pa, bool[] fixedV, System.Action<double[], double[]> precond, Stopwatch clock)
        {
            int n = op.N;
            // The current flat outline is used only to space the loop vertices along the circle.
            var u = Tutte(op, loop, x);
            if (u == null)
                return false;
            // The sign of the total signed area decides which orientation counts as unflipped; a
            // zero total is rejected.
            double sign = System.Math.Sign(Enumerable.Range(0, op.NT).Sum(t => SignedArea(op, u, t)));
            // The seed itself must be fold-free with a simple outline; the line search keeps both
            // true from then on.
            if (sign == 0 || !NoFlip(op, u, sign) || BoundaryCrosses(u, loop))
                return false;
            var next = new double[2 * op.NT];
            var arapRhs = new double[2 * n];
            var trial = new double[2 * n];
            var g = new double[2 * n];
            double energy = double.MaxValue;
            int still = 0, it = 0;
            while (it < 400 && clock.Elapsed.TotalSeconds < 40)
            {
                double e = LocalStep(op, u, next);
                // Counts steps whose energy drops by less than 1e-6 relative; five in a row end
                // the loop, as do 400 steps or 40 s on the shared clock.
                if (energy - e < 1e-6 * energy)
                {
                    if (++still >= 5) break;
                }
                else still = 0;
                energy = e;
                ArapRhs(op, next, arapRhs);
                // trial starts from u, which serves as the warm start when CG is used.
                System.Array.Copy(u, trial, u.Length);
                if (chol != null)
                {
                    // Translate to x's frame for the factor's pin, then correct the pinned row as
                    // in the main solve.
                    double ddx = x[2 * pa] - u[2 * pa], ddy = x[2 * pa + 1] - u[2 * pa + 1];
                    // Shifts u and trial so that the pin matches x's pin, where the factor and
                    // correction expect it. A translation changes no triangle shape, area sign or
                    // crossing.
                    for (int i = 0; i < n; i++) { u[2 * i] += ddx; u[2 * i + 1] += ddy; trial[2 * i] += ddx; trial[2 * i + 1] += ddy; }
                    for (int i = 0; i < arapRhs.Length; i++) arapRhs[i] -= correction[i];
                    arapRhs[2 * pa] = u[2 * pa]; arapRhs[2 * pa + 1] = u[2 * pa + 1];
                    chol.Solve(arapRhs, trial, 0);
                    chol.Solve(arapRhs, trial, 1);
                }
                else
                    Pcg(op, trial, fixedV, ApplyArap, arapRhs, precond, 200, 1e-4);
                bool ok = false;
                // Backtracking from the full step down to 1/512 toward the global solve's answer;
                // the first fraction that keeps every checked triangle unflipped and the outline
                // simple is taken. If none passes, the loop ends with the last accepted map.
                for (double t = 1.0; t > 1e-3; t *= 0.5)
                {
                    for (int i = 0; i < g.Length; i++) g[i] = u[i] + t * (trial[i] - u[i]);
                    if (NoFlip(op, g, sign) && !BoundaryCrosses(g, loop))
                    {
                        System.Array.Copy(g, u, u.Length);
                        ok = true; break;
                    }
                }
                if (!ok)
                    break;
                it++;
            }

            // x receives the relaxed map even when the loop stopped early, since every accepted
            // step passed the flip and crossing checks.
            System.Array.Copy(u, x, x.Length);
            return true;
        }

        /// <summary>
        /// Fills every outline but the longest with a fan around its centroid, untangles the filled
        /// mesh with the longest outline as its only boundary, then keeps just the original
        /// vertices' positions.
        /// </summary>
        static bool UntangleWithHoles(FlatMesh mesh, Operator op, double[] x, List<int[]> loops, int pa, Stopwatch clock)
        {
            int n = op.N;
            // The outline with the largest 3D perimeter becomes the outer boundary.
            var big = loops.OrderByDescending(l => Enumerable.Range(0, l.Length).Sum(k => (mesh.P[l[k]] - mesh.P[l[(k + 1) % l.Length]]).Length)).First();

            // Directed edges of the existing triangles, packed as (from << 32) | to, unlike EKey,
            // which is undirected.
            var edgeSet = new HashSet<long>(SurfaceLattice.Keys);
            for (int t = 0; t < op.NT; t++)
                for (int k = 0; k < 3; k++) edgeSet.Add(((long)op.T[3 * t + k] << 32) | (uint)op.T[3 * t + (k + 1) % 3]);
            var vertices = mesh.P.ToList();
            var triangles = op.T.ToList();
            var update = x.ToList();
            foreach (var l in loops)
            {
                if (l == big) continue;
                int c = vertices.Count;
                var cuv = new Vec3(0, 0, 0); double cu = 0, cv = 0;
                // Centroid in 3D and in the current flat map; the new vertex starts at the flat
                // centroid.
                foreach (int i in l) { cuv += vertices[i]; cu += x[2 * i]; cv += x[2 * i + 1]; }
                vertices.Add(cuv * (1.0 / l.Length)); update.Add(cu / l.Length); update.Add(cv / l.Length);
                for (int k = 0; k < l.Length; k++)
                {
                    int a = l[k], b = l[(k + 1) % l.Length];
                    // If the mesh already runs a→b, the fan triangle runs b→a, so the two wind
                    // oppositely across the shared edge.
                    if (edgeSet.Contains(((long)a << 32) | (uint)b)) { triangles.Add(b); triangles.Add(a); triangles.Add(c); } else { triangles.Add(a); triangles.Add(b); triangles.Add(c); }
                }
            }
            // Bridge each hole by a fan from its centroid; the fan triangles are weak but must not flip.
            var filled = new FlatMesh { P = vertices.ToArray(), Tri = triangles.ToArray() };
            // The original triangles keep their target lengths; the fan triangles use their chords.
            if (mesh.Rest != null)
            {
                var rest = new double[triangles.Count];
                System.Array.Copy(mesh.Rest, rest, mesh.Rest.Length);
                for (int i = mesh.Rest.Length; i < rest.Length; i++)
                    rest[i] = (vertices[triangles[i - i % 3 + (i % 3 + 1) % 3]] - vertices[triangles[i]]).Length;
                filled.Rest = rest;
            }
            // A new Operator over the filled mesh; the fan triangles come last, from index op.NT
            // on.
            var op2 = Prepare(filled);
            op2.MustHold = new bool[op2.NT];
            // Scaling fan areas by 1e-3 makes them nearly free in the energy, so the fills hardly
            // pull on the real surface. MustHold makes NoFlip check them whatever their area.
            for (int t = op.NT; t < op2.NT; t++) { op2.A[t] *= 1e-3; op2.MustHold[t] = true; }
            // The sliver threshold is taken from the unfilled mesh, so the shrunken fan triangles
            // do not shift the median.
            op2.SliverArea = SliverArea(op);
            var u = update.ToArray();
            // Factored anew for the filled matrix, pinned at the same vertex pa.
            var chol = SkylineCholesky.TryFactor(op2, pa);
            System.Action<double[], double[]> precond;
            if (chol != null)
                precond = (r, z) => { chol.Solve(r, z, 0); chol.Solve(r, z, 1); };
            else
                precond = (r, z) => { for (int i = 0; i < r.Length; i++) z[i] = r[i] / op2.Diag[i / 2]; };
            var fixedV = new bool[op2.N]; fixedV[pa] = true;
            var rot = new double[2 * op2.N]; var arapRhs = new double[2 * op2.N];
            // rot serves here as a vector that holds only pa's position; applying the filled
            // operator to it gives the correction term Untangle subtracts, as in Unfold.
            rot[2 * pa] = u[2 * pa]; rot[2 * pa + 1] = u[2 * pa + 1]; ApplyArap(op2, rot, arapRhs);
            // The longest outline is the filled mesh's only boundary, so Untangle maps it to the
            // circle.
            if (!Untangle(op2, u, big, chol, arapRhs, pa, fixedV, precond, clock)) return false;
            // Only the first 2n values are copied back, which drops the centroids.
            System.Array.Copy(u, x, 2 * n);
            return true;
        }

        // ---------- Tutte (fold-free outline seed) -----------------------------
        //
        // Places the loop's vertices on a circle at their arc-length angles, then solves for each
        // interior vertex as the average of its neighbours (the barycentric/Tutte embedding), which
        // cannot fold for a convex outline.

        static double[] Tutte(Operator op, int[] loop, double[] x)
        {
            int n = op.N;
            // Per-vertex neighbour sets; their sizes are also the Jacobi preconditioner.
            var nb = new HashSet<int>[n];
            for (int v = 0; v < n; v++) nb[v] = new HashSet<int>();
            for (int t = 0; t < op.NT; t++)
                for (int k = 0; k < 3; k++)
                {
                    int a = op.T[3 * t + k], b = op.T[3 * t + (k + 1) % 3];
                    nb[a].Add(b); nb[b].Add(a);
                }
            var cum = new double[loop.Length + 1];
            for (int k = 0; k < loop.Length; k++)
            {
                int a = loop[k], b = loop[(k + 1) % loop.Length];
                double dx = x[2 * b] - x[2 * a], dy = x[2 * b + 1] - x[2 * a + 1];
                // Each edge counts at least 1e-12, so coincident outline points still get distinct
                // angles.
                cum[k + 1] = cum[k] + System.Math.Max(1e-12, System.Math.Sqrt(dx * dx + dy * dy));
            }
            // The circle's circumference 2πR equals the flat outline's length, so the seed starts
            // at about the right size.
            double total = cum[loop.Length];
            // circle with the outline's own perimeter
            double R = total / (2 * System.Math.PI);
            var u = new double[2 * n];
            var onBoundary = new bool[n];
            for (int k = 0; k < loop.Length; k++)
            {
                // Example: a vertex a quarter of the way round the perimeter gets angle π/2 and
                // lands at (0, R).
                double ang = 2 * System.Math.PI * cum[k] / total;
                u[2 * loop[k]] = R * System.Math.Cos(ang);
                u[2 * loop[k] + 1] = R * System.Math.Sin(ang);
                onBoundary[loop[k]] = true;
            }
            var inner = Enumerable.Range(0, n).Where(i => !onBoundary[i]).ToArray();
            // Every vertex on the outline: the circle is the whole seed.
            if (inner.Length == 0) return u;
            var index = new int[n];
            for (int i = 0; i < n; i++) index[i] = -1;
            for (int k = 0; k < inner.Length; k++) index[inner[k]] = k;

            for (int axis = 0; axis < 2; axis++)
            {
                int m = inner.Length;
                // Boundary neighbours have known positions, so they move to the right-hand side;
                // interior neighbours stay in the matrix.
                var rhs = new double[m];
                for (int k = 0; k < m; k++)
                    foreach (int w in nb[inner[k]])
                        if (onBoundary[w]) rhs[k] += u[2 * w + axis];
                // Jacobi-preconditioned CG on the graph Laplacian of the interior vertices.
                var x2 = new double[m];
                for (int i = 0; i < m; i++)
                    x2[i] = 0;
                var r = new double[m];
                var z = new double[m];
                var p = new double[m];
                var ap = new double[m];
                // Applies the interior graph Laplacian: degree times the own value minus each
                // interior neighbour's value.
                void Apply(double[] v, double[] outV)
                {
                    for (int k = 0; k < m; k++)
                    {
                        double acc = nb[inner[k]].Count * v[k];
                        foreach (int w in nb[inner[k]]) if (index[w] >= 0) acc -= v[index[w]];
                        outV[k] = acc;
                    }
                }
                Apply(x2, ap);
                for (int k = 0; k < m; k++) r[k] = rhs[k] - ap[k];
                // Here p is the preconditioned residual, the residual divided by vertex degree.
                for (int k = 0; k < m; k++) p[k] = r[k] / nb[inner[k]].Count;
                System.Array.Copy(p, z, m);
                double rz = 0;
                for (int k = 0; k < m; k++) rz += r[k] * p[k];
                double rz0 = rz;
                // Stops after 20000 steps, or once r·z falls below 1e-28 times its starting value
                // (and never needs to go below 1e-28).
                for (int s = 0; s < 20000 && rz > 1e-28 * System.Math.Max(1, rz0); s++)
                {
                    Apply(z, ap);
                    double pAp = 0;
                    for (int k = 0; k < m; k++) pAp += z[k] * ap[k];
                    if (pAp <= 0) break;
                    double alpha = rz / pAp;
                    for (int k = 0; k < m; k++) { x2[k] += alpha * z[k]; r[k] -= alpha * ap[k]; }
                    for (int k = 0; k < m; k++) p[k] = r[k] / nb[inner[k]].Count;
                    double rzNew = 0;
                    for (int k = 0; k < m; k++) rzNew += r[k] * p[k];
                    double beta = rzNew / rz;
                    rz = rzNew;
                    for (int k = 0; k < m; k++) z[k] = p[k] + beta * z[k];
                }
                for (int k = 0; k < m; k++) u[2 * inner[k] + axis] = x2[k];
            }
            return u;
        }

        static double SignedArea(Operator op, double[] x, int t)
        {
            int a = op.T[3 * t], b = op.T[3 * t + 1], c = op.T[3 * t + 2];
            // Half the 2D cross product of b−a and c−a; positive for counter-clockwise corners.
            return ((x[2 * b] - x[2 * a]) * (x[2 * c + 1] - x[2 * a + 1]) - (x[2 * b + 1] - x[2 * a + 1]) * (x[2 * c] - x[2 * a])) / 2;
        }

        static bool NoFlip(Operator op, double[] x, double sign)
        {
            double thin = SliverArea(op);
            // Triangles at or below 1 % of the median area are skipped unless MustHold marks them,
            // so near-degenerate slivers cannot block a step.
            for (int t = 0; t < op.NT; t++)
                if (op.A[t] > thin || (op.MustHold != null && op.MustHold[t]))
                    if (SignedArea(op, x, t) * sign <= 0)
                        return false;
            return true;
        }

        static double SliverArea(Operator op)
        {
            if (op.SliverArea >= 0) return op.SliverArea;
            var areas = op.A.Where(v => v > 0).OrderBy(v => v).ToArray();
            // Cached in the Operator, where a negative value means not yet computed. Example: a
            // median area of 4 mm² gives a threshold of 0.04 mm².
            return op.SliverArea = areas.Length == 0 ? 0 : 0.01 * areas[areas.Length / 2];   // 1 % of the median area
        }

        static double Stretch(Operator op, double[] x)
        {
            // The same area-weighted RMS deviation that Unfold reports as Distortion, without the
            // fold count.
            double den = 0, num = 0;
            for (int t = 0; t < op.NT; t++)
            {
                Jacobian(op, x, t, out double a, out double b, out double c, out double d);
                double su = (a + d) / 2, sv = (a - d) / 2, sx = (c + b) / 2, sy = (c - b) / 2;
                double σ1 = System.Math.Sqrt(su * su + sy * sy), σ2 = System.Math.Sqrt(sv * sv + sx * sx);
                double l0 = σ1 + σ2, l1 = System.Math.Abs(σ1 - σ2);
                den += op.A[t];
                num += op.A[t] * ((l0 - 1) * (l0 - 1) + (l1 - 1) * (l1 - 1)) / 2;
            }
            return den > 0 ? System.Math.Sqrt(num / den) : 0;
        }

        static int CountFolded(Operator op, double[] x)
        {
            // The majority orientation comes from the total signed area. A triangle counts as
            // folded when it disagrees or is flat; source triangles of zero area are ignored.
            double sign = System.Math.Sign(Enumerable.Range(0, op.NT).Sum(t => SignedArea(op, x, t)));
            int folded = 0;
            for (int t = 0; t < op.NT; t++)
            {
                if (op.A[t] <= 0) continue;
                if (SignedArea(op, x, t) * sign <= 0) folded++;
            }
            return folded;
        }

        /// <summary>
        /// True when two edges of the outline that share no vertex properly cross each other,
        /// beyond a tolerance scaled to the grid cell size.
        /// </summary>
        internal static bool BoundaryCrosses(double[] x, int[] loop)
        {
            int K = loop.Length;
            // In a loop of three, all edges share vertices, so no proper crossing is possible.
            if (K < 4) return false;

            // Bucket every loop edge by the grid cells its bbox overlaps; the cell size is twice
            // the mean edge length.
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue, total = 0;
            for (int i = 0; i < K; i++)
            {
                double ax = x[2 * loop[i]], ay = x[2 * loop[i] + 1];
                minx = System.Math.Min(minx, ax); maxx = System.Math.Max(maxx, ax);
                miny = System.Math.Min(miny, ay); maxy = System.Math.Max(maxy, ay);
                int b = loop[(i + 1) % K];
                total += System.Math.Sqrt((x[2 * b] - ax) * (x[2 * b] - ax) + (x[2 * b + 1] - ay) * (x[2 * b + 1] - ay));
            }
            // Example: 100 edges totalling 0.5 m give a mean of 5 mm and cells of 10 mm. The 1e-9
            // floor avoids dividing by zero for a collapsed outline.
            double cell = System.Math.Max(1e-9, 2 * total / K);
            var bins = new Dictionary<long, List<int>>();
            for (int i = 0; i < K; i++)
            {
                int a = loop[i], b = loop[(i + 1) % K];
                int cx0 = (int)((System.Math.Min(x[2 * a], x[2 * b]) - minx) / cell);
                int cx1 = (int)((System.Math.Max(x[2 * a], x[2 * b]) - minx) / cell);
                int cy0 = (int)((System.Math.Min(x[2 * a + 1], x[2 * b + 1]) - miny) / cell);
                int cy1 = (int)((System.Math.Max(x[2 * a + 1], x[2 * b + 1]) - miny) / cell);
                for (int cx = cx0; cx <= cx1; cx++)
                    for (int cy = cy0; cy <= cy1; cy++)
                    {
                        // Packs (cx, cy) into one key, which stays distinct for cy below 8192.
                        long key = cx * 8192L + cy;
                        if (!bins.TryGetValue(key, out var list)) bins[key] = list = new List<int>();
                        list.Add(i);
                    }
            }
            // Only edges sharing a cell are compared. A pair sharing several cells is compared
            // more than once, which does not change the result.
            foreach (var bin in bins.Values)
                for (int p = 0; p < bin.Count; p++)
                    for (int q = p + 1; q < bin.Count; q++)
                    {
                        int e1 = bin[p], e2 = bin[q];
                        // edges sharing a vertex (adjacent or wrap-around) are not self-crossings
                        int span = System.Math.Abs(e1 - e2);
                        // Edge indices one apart, or the first and last, share a vertex along the
                        // loop.
                        if (span <= 1 || span == K - 1) continue;
                        int u0 = loop[e1], u1 = loop[(e1 + 1) % K], u2 = loop[e2], u3 = loop[(e2 + 1) % K];
                        // Also skips pairs that share a vertex appearing twice in the loop.
                        if (u0 == u2 || u0 == u3 || u1 == u2 || u1 == u3) continue;

                        double ax = x[2 * u0], ay = x[2 * u0 + 1], bx = x[2 * u1], by = x[2 * u1 + 1];
                        double cx = x[2 * u2], cy = x[2 * u2 + 1], dx = x[2 * u3], dy = x[2 * u3 + 1];
                        // The tolerance on doubled areas scales with cell², so touching or nearly
                        // collinear edges do not count as crossings.
                        double eps = 1e-12 * cell * cell;
                        double d1 = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);   // area2 of (a,b,c)
                        double d2 = (bx - ax) * (dy - ay) - (by - ay) * (dx - ax);   // area2 of (a,b,d)
                        double d3 = (dx - cx) * (ay - cy) - (dy - cy) * (ax - cx);  // area2 of (c,d,a)
                        double d4 = (dx - cx) * (by - cy) - (dy - cy) * (bx - cx);  // area2 of (c,d,b)
                        // A proper crossing needs c and d strictly on opposite sides of ab, and a
                        // and b strictly on opposite sides of cd.
                        if ((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps))
                            if ((d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps))
                                return true;
                    }
            return false;
        }

        /// <summary>
        /// Share of the covered sample cells that more than one flattened triangle covers, sampled
        /// on a 400 x 400 grid over the bounding box. 0 for a map without overlap.
        /// </summary>
        static double OverlapShare(Operator op, double[] x)
        {
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            for (int i = 0; i < op.N; i++)
            {
                minx = System.Math.Min(minx, x[2 * i]); maxx = System.Math.Max(maxx, x[2 * i]);
                miny = System.Math.Min(miny, x[2 * i + 1]); maxy = System.Math.Max(maxy, x[2 * i + 1]);
            }
            const int N = 400;
            // The cell is 1/400 of the larger bounding-box side. Example: a map 0.5 m wide gives
            // 1.25 mm cells. A map collapsed to a point returns 0.
            double cell = System.Math.Max(maxx - minx, maxy - miny) / N;
            if (cell <= 0) return 0;
            // The extra rows and columns hold index N, where the largest coordinate lands.
            var cover = new byte[(N + 2) * (N + 2)];
            for (int t = 0; t < op.NT; t++)
            {
                int ia = op.T[3 * t], ib = op.T[3 * t + 1], ic = op.T[3 * t + 2];
                double ax = x[2 * ia], ay = x[2 * ia + 1], bx = x[2 * ib], by = x[2 * ib + 1], cx = x[2 * ic], cy = x[2 * ic + 1];
                int gx0 = (int)((System.Math.Min(ax, System.Math.Min(bx, cx)) - minx) / cell), gx1 = (int)((System.Math.Max(ax, System.Math.Max(bx, cx)) - minx) / cell);
                int gy0 = (int)((System.Math.Min(ay, System.Math.Min(by, cy)) - miny) / cell), gy1 = (int)((System.Math.Max(ay, System.Math.Max(by, cy)) - miny) / cell);
                // Only sample centres inside the triangle's bounding box are tested.
                for (int gx = gx0; gx <= gx1; gx++)
                    for (int gy = gy0; gy <= gy1; gy++)
                    {
                        double px = minx + (gx + 0.5) * cell, py = miny + (gy + 0.5) * cell;
                        // the sample counts when it lies strictly inside the triangle: all three
                        // edge sides nonzero and of equal sign
                        double e0 = (bx - ax) * (py - ay) - (by - ay) * (px - ax);
                        double e1 = (cx - bx) * (py - by) - (cy - by) * (px - bx);
                        double e2 = (ax - cx) * (py - cy) - (ay - cy) * (px - cx);
                        if ((e0 > 0 && e1 > 0 && e2 > 0) || (e0 < 0 && e1 < 0 && e2 < 0))
                        {
                            int i = gy * (N + 2) + gx;
                            // Counts saturate at 255; only 0, 1 and more than 1 matter below.
                            if (cover[i] < 255) cover[i]++;
                        }
                    }
            }
            int touched = 0, doubled = 0;
            foreach (int c in cover) { if (c > 0) touched++; if (c > 1) doubled++; }
            // Example: 10,000 covered samples with 50 covered more than once give 0.5 %, above
            // OverlapTol.
            return touched > 0 ? (double)doubled / touched : 0;
        }

        // ---------- LSCM ------------------------------------------------------

        static Operator Prepare(FlatMesh mesh)
        {
            int[] T = mesh.Tri;
            int nt = T.Length / 3, n = mesh.P.Length;
            // A is the area per triangle. Gx and Gy are the gradients of each corner's hat
            // function in the triangle's 2D frame, indexed by corner 3t+k. Diag is the per-vertex
            // diagonal of the ARAP matrix, used by the Jacobi fallback.
            var op = new Operator { N = n, NT = nt, T = T, A = new double[nt], Gx = new double[3 * nt], Gy = new double[3 * nt], Diag = new double[n] };
            for (int t = 0; t < nt; t++)
            {
                var p0 = mesh.P[T[3 * t]];
                var e1 = mesh.P[T[3 * t + 1]] - p0;
                var e2 = mesh.P[T[3 * t + 2]] - p0;
                var nrm = e1.Cross(e2);
                double area = nrm.Length / 2;

                // triangle-local 2D frame
                var xa = e1.Normalized();
                var ny = nrm.Normalized().Cross(xa);
                // In this frame corner 0 sits at (0, 0), corner 1 at (ax, 0) and corner 2 at (bx,
                // by), with by ≥ 0.
                double ax = e1.Length, bx = e2.Dot(xa), by = e2.Dot(ny);

                // With true edge lengths, rebuild the target triangle from its three lengths (base
                // on edge 0, apex above it), unless that would be degenerate or under half as high.
                if (mesh.Rest != null)
                {
                    double la = mesh.Rest[3 * t], lb = mesh.Rest[3 * t + 1], lc = mesh.Rest[3 * t + 2];
                    // Places corner 2 at (c, h) so that its distances to corners 0 and 1 are lc
                    // and lb. Example: la = 4, lb = 3 and lc = 5 give c = (16 + 25 − 9)/8 = 4 and
                    // h = 3, so corner 2 sits at (4, 3).
                    double c = (la * la + lc * lc - lb * lb) / (2 * la);
                    double h2 = lc * lc - c * c;
                    // The rebuilt height must exceed half the chord triangle's height, so a rest
                    // triangle much flatter than the 3D one is ignored.
                    if (la > 0 && h2 > 0 && !double.IsNaN(h2) && System.Math.Sqrt(h2) > 0.5 * by)
                    {
                        ax = la;
                        bx = c;
                        by = System.Math.Sqrt(h2);
                        // The area follows the rebuilt triangle, so the weights match the target
                        // shape.
                        area = ax * by / 2;
                    }
                }
                // Zero area gives zero gradients, so a degenerate triangle adds nothing to any
                // matrix.
                double inv = area > 0 ? 1.0 / (2 * area) : 0;
                // each corner gets the opposite edge vector
                SetGrad(op, 3 * t, bx - ax, by, inv);
                // Corners 1 and 2 likewise use the edges opposite them. Example: corners (0, 0),
                // (1, 0) and (0, 1) give area 0.5 and inv = 1, and the gradients come out as (−1,
                // −1), (1, 0) and (0, 1), those of 1 − x − y, x and y.
                SetGrad(op, 3 * t + 1, -bx, -by, inv);
                SetGrad(op, 3 * t + 2, ax, 0, inv);

                op.A[t] = area;
                for (int j = 0; j < 3; j++)
                {
                    int v = T[3 * t + j];
                    // The diagonal entry of Σ A g·g, the same quantity the factor assembles.
                    op.Diag[v] += area * (op.Gx[3 * t + j] * op.Gx[3 * t + j] + op.Gy[3 * t + j] * op.Gy[3 * t + j]);
                }
            }
            // A vertex that lies only in zero-area triangles would get 0 here; 1 keeps the Jacobi
            // division finite.
            for (int v = 0; v < n; v++) if (op.Diag[v] <= 0) op.Diag[v] = 1;   // safety
            return op;
        }

        static void SetGrad(Operator op, int corner, double dx, double dy, double inv)
        {
            // gradient of the corner's linear hat function in the triangle's frame,
            // from the opposite edge (dx, dy) rotated by 90 degrees
            op.Gx[corner] = -dy * inv;
            op.Gy[corner] = dx * inv;
        }

        static void Jacobian(Operator op, double[] x, int t, out double j00, out double j01, out double j10, out double j11)
        {
            // j00 = ∂u/∂x, j01 = ∂u/∂y, j10 = ∂v/∂x and j11 = ∂v/∂y. The flat coordinates are
            // linear in each triangle, so each entry is the sum of vertex values times hat
            // gradients.
            j00 = j01 = j10 = j11 = 0;
            for (int c = 0; c < 3; c++)
            {
                int v = op.T[3 * t + c];
                double gx = op.Gx[3 * t + c], gy = op.Gy[3 * t + c];
                j00 += x[2 * v] * gx; j01 += x[2 * v] * gy;
                j10 += x[2 * v + 1] * gx; j11 += x[2 * v + 1] * gy;
            }
        }

        static void ApplyLscm(Operator op, double[] x, double[] y)
        {
            System.Array.Clear(y, 0, y.Length);
            for (int t = 0; t < op.NT; t++)
            {
                Jacobian(op, x, t, out double j00, out double j01, out double j10, out double j11);
                // cu and cv are the two Cauchy-Riemann residuals, ∂u/∂x − ∂v/∂y and ∂v/∂x + ∂u/∂y,
                // weighted by area; both vanish when the triangle maps conformally.
                double cu = op.A[t] * (j00 - j11), cv = op.A[t] * (j10 + j01);
                for (int c = 0; c < 3; c++)
                {
                    int v = op.T[3 * t + c];
                    double gx = op.Gx[3 * t + c], gy = op.Gy[3 * t + c];
                    // Scatters half the gradient of Σ A[(∂u/∂x − ∂v/∂y)² + (∂v/∂x + ∂u/∂y)²]. The
                    // energy is quadratic with no constant, so this is the LSCM matrix applied to
                    // x.
                    y[2 * v] += cu * gx + cv * gy;
                    y[2 * v + 1] += -cu * gy + cv * gx;
                }
            }
        }

        /// <summary>Hessian/2 of Σ A‖J - R‖² (no constant term).</summary>
        static void ApplyArap(Operator op, double[] x, double[] y)
        {
            System.Array.Clear(y, 0, y.Length);
            for (int t = 0; t < op.NT; t++)
            {
                Jacobian(op, x, t, out double j00, out double j01, out double j10, out double j11);
                double s = op.A[t];
                for (int c = 0; c < 3; c++)
                {
                    int v = op.T[3 * t + c];
                    double gcx = op.Gx[3 * t + c], gcy = op.Gy[3 * t + c];
                    // Each corner receives area times J·g, the stencil the factor stores, applied
                    // to u and v independently.
                    y[2 * v] += s * (j00 * gcx + j01 * gcy);
                    y[2 * v + 1] += s * (j10 * gcx + j11 * gcy);
                }
            }
        }

        /// <summary>Right-hand side of the ARAP global step for the given per-triangle rotations (cos, sin).</summary>
        static void ArapRhs(Operator op, double[] rot, double[] b)
        {
            System.Array.Clear(b, 0, b.Length);
            for (int t = 0; t < op.NT; t++)
            {
                double R00 = rot[2 * t], R10 = rot[2 * t + 1];
                double s = op.A[t];
                for (int c = 0; c < 3; c++)
                {
                    int v = op.T[3 * t + c];
                    double gcx = op.Gx[3 * t + c], gcy = op.Gy[3 * t + c];
                    // R·g with R = [[cos, −sin], [sin, cos]]. Solving ApplyArap(x) = b gives the
                    // positions whose Jacobians match the rotations best in the least-squares
                    // sense.
                    b[2 * v] += s * (R00 * gcx - R10 * gcy);
                    b[2 * v + 1] += s * (R10 * gcx + R00 * gcy);
                }
            }
        }

        /// <summary>Local step: the rotation closest to each triangle's Jacobian, in closed form,
        /// stored as (cos, sin); returns the area-weighted ARAP energy.</summary>
        static double LocalStep(Operator op, double[] x, double[] rot)
        {
            double energy = 0;
            for (int t = 0; t < op.NT; t++)
            {
                Jacobian(op, x, t, out double a, out double b, out double c, out double d);
                // The angle of J's conformal part; the rotation with this angle minimises ‖J − R‖
                // among rotations. Example: J = [[0, −2], [2, 0]] gives θ = π/2, a quarter turn,
                // leaving an energy of 2 per unit area.
                double th = System.Math.Atan2(c - b, a + d);   // best orthonormal fit, closed form
                double cs = System.Math.Cos(th), sn = System.Math.Sin(th);
                rot[2 * t] = cs; rot[2 * t + 1] = sn;
                // Entrywise residual of J − R; since R01 = −sin, the second term is b + sn.
                double r0 = a - cs, r1 = b + sn, r2 = c - sn, r3 = d - cs;
                energy += op.A[t] * (r0 * r0 + r1 * r1 + r2 * r2 + r3 * r3);
            }
            return energy;
        }

        /// <summary>Preconditioned conjugate gradient for the symmetric systems, fixed vertices held.</summary>
        static int Pcg(Operator op, double[] x, bool[] fixedV, System.Action<Operator, double[], double[]> applyH, double[] b,
            System.Action<double[], double[]> precond, int maxIt, double relTol)
        {
            // x is updated in place and is the warm start. Fixed vertices' rows are zeroed in the
            // residual, in the image of the search direction and in the preconditioned residual,
            // so fixed coordinates never move.
            int m = x.Length;
            var r = new double[m]; var z = new double[m]; var p = new double[m]; var Ap = new double[m];
            void Precondition(double[] res, double[] outZ)
            {
                precond(res, outZ);
                for (int v = 0; v < m; v++) if (fixedV[v / 2]) outZ[v] = 0;
            }
            applyH(op, x, Ap);
            for (int i = 0; i < m; i++) r[i] = fixedV[i / 2] ? 0 : b[i] - Ap[i];
            double bb = Dot(r, r);
            // A zero starting residual, including when every vertex is fixed, needs no iterations.
            if (bb == 0) return 0;
            Precondition(r, z);
            System.Array.Copy(z, p, m);
            double rz = Dot(r, z);
            int it = 0;
            while (it < maxIt)
            {
                it++;
                applyH(op, p, Ap);
                for (int i = 0; i < m; i++) if (fixedV[i / 2]) Ap[i] = 0;
                double pAp = Dot(p, Ap);
                // Non-positive curvature ends the loop instead of being divided by.
                if (pAp <= 0) break;
                double alpha = rz / pAp;
                for (int i = 0; i < m; i++) { x[i] += alpha * p[i]; r[i] -= alpha * Ap[i]; }
                // The tolerance is relative to the starting residual: relTol 1e-6 stops once ‖r‖
                // falls to a millionth of ‖r0‖.
                if (Dot(r, r) < relTol * relTol * bb) break;
                Precondition(r, z);
                double rzNew = Dot(r, z);
                double beta = rzNew / rz;
                rz = rzNew;
                for (int i = 0; i < m; i++) p[i] = z[i] + beta * p[i];
            }
            // Returns the iterations used; Unfold reports them in Timings.
            return it;
        }

        static double Dot(double[] a, double[] b)
        {
            double s = 0;
            for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
            return s;
        }

        static int Farthest(Vec3[] pts, Vec3 from)
        {
            // On equal distances the lowest index wins.
            int best = 0; double bestD = -1;
            for (int i = 0; i < pts.Length; i++)
            {
                double d = (pts[i] - from).Length;
                if (d > bestD) { bestD = d; best = i; }
            }
            return best;
        }

        // ---------- mesh helpers ----------------------------------------------

        static long Quant(double v) => (long)System.Math.Round(v / WeldTol);

        /// <summary>
        /// Undirected key with the smaller index high and the larger low, recovered by (int)(key
        /// &gt;&gt; 32) and (int)(key &amp; 0xFFFFFFFF). Example: EKey(7, 3) = EKey(3, 7) = 3·2³² +
        /// 7.
        /// </summary>
        static long EKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        static Dictionary<long, List<int>> EdgeMap(int[] T)
        {
            int nt = T.Length / 3;
            var edges = new Dictionary<long, List<int>>(SurfaceLattice.Keys);
            for (int t = 0; t < nt; t++)
                for (int k = 0; k < 3; k++)
                {
                    long key = EKey(T[3 * t + k], T[3 * t + (k + 1) % 3]);
                    // Each list starts with room for two owners; a third owner marks an edge that
                    // Build rejects.
                    if (!edges.TryGetValue(key, out var l)) edges[key] = l = new List<int>(2);
                    l.Add(t);
                }
            return edges;
        }

        static bool HasDirectedEdge(int[] T, int t, int a, int b)
        {
            // True when some corner k is a and the next corner, cyclically, is b, that is, when
            // triangle t runs a→b.
            for (int k = 0; k < 3; k++)
                if (T[3 * t + k] == a && T[3 * t + (k + 1) % 3] == b) return true;
            return false;
        }

        // ---------- boundary groups -------------------------------------------

        /// <summary>
        /// Boundary vertices grouped into connected components along the boundary edges, the group
        /// with the most vertices first.
        /// </summary>
        static List<List<int>> BoundaryVertexGroups(int[] T, Dictionary<long, List<int>> edges, int n)
        {
            var parent = Enumerable.Range(0, n).ToArray();
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            var onBoundary = new bool[n];
            foreach (var kv in edges)
                if (kv.Value.Count == 1)
                {
                    int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                    onBoundary[a] = onBoundary[b] = true;
                    // Union-find over vertex indices with path halving; each boundary edge merges
                    // its two ends.
                    parent[Find(a)] = Find(b);
                }
            var groups = new Dictionary<int, List<int>>();
            for (int v = 0; v < n; v++)
                if (onBoundary[v]) (groups.TryGetValue(Find(v), out var g) ? g : groups[Find(v)] = new List<int>()).Add(v);
            // Ordered by vertex count, not length; Build reorders by length only when mayCut is
            // given.
            return groups.Values.OrderByDescending(g => g.Count).ToList();
        }

        // ---------- operator and factorization ---------------------------------

        sealed class Operator
        {
            public int N;
            public int NT;
            /// <summary>
            /// Prepare assigns the mesh's Tri array here, so both refer to the same array.
            /// </summary>
            public int[] T;
            /// <summary>
            /// Area per triangle; in the filled operator the fan triangles' areas are scaled down
            /// by 1e-3.
            /// </summary>
            public double[] A;
            /// <summary>
            /// Hat-function gradients indexed by corner 3t+k, as are Gy.
            /// </summary>
            public double[] Gx;
            public double[] Gy;
            public double[] Diag;
            /// <summary>
            /// Null unless set; marks triangles NoFlip must check whatever their area.
            /// </summary>
            public bool[] MustHold;
            /// <summary>
            /// A negative value means SliverArea has not computed the threshold yet.
            /// </summary>
            public double SliverArea = -1;
        }

        /// <summary>
        /// Envelope (skyline) Cholesky factor of the per-axis Laplacian-like stencil, in reverse
        /// Cuthill-McKee order, with one vertex pinned (identity row and column).
        /// </summary>
        sealed class SkylineCholesky
        {
            /// <summary>
            /// Above 40 million stored doubles, about 320 MB, TryFactor gives up and callers fall
            /// back to Jacobi CG.
            /// </summary>
            const long MaxEntries = 40000000;
            int _n;
            /// <summary>
            /// _perm[i] is the vertex at row i in reverse Cuthill-McKee order.
            /// </summary>
            int[] _perm;
            /// <summary>
            /// _first[row] is the leftmost stored column of that row.
            /// </summary>
            int[] _first;
            /// <summary>
            /// _start[row] is where the row begins in _env; _start[n] is the total entry count.
            /// </summary>
            long[] _start;
            double[] _env;
            /// <summary>
            /// Scratch vector shared by every Solve call on this factor.
            /// </summary>
            double[] _y;

            public long Size => _env.Length;

            /// <summary>Null when the envelope would be too large or the matrix is not positive definite.</summary>
            public static SkylineCholesky TryFactor(Operator op, int pinned)
            {
                int n = op.N;
                var adj = new HashSet<int>[n];
                for (int v = 0; v < n; v++) adj[v] = new HashSet<int>();
                // Every pair of corners in a triangle are neighbours, which is exactly the nonzero
                // pattern of the stencil.
                for (int t = 0; t < op.NT; t++)
                    for (int i = 0; i < 3; i++)
                        for (int j = 0; j < 3; j++)
                            if (i != j) adj[op.T[3 * t + i]].Add(op.T[3 * t + j]);

                var f = new SkylineCholesky { _n = n, _perm = ReverseCuthillMcKee(adj) };
                var inv = new int[n];
                for (int i = 0; i < n; i++) inv[f._perm[i]] = i;
                f._first = new int[n];
                f._start = new long[n + 1];
                for (int row = 0; row < n; row++)
                {
                    int first = row;
                    // The envelope runs from the lowest-ordered neighbour to the diagonal, and
                    // Cholesky fills only inside it. Example: row 10 with neighbours at rows 7 and
                    // 12 stores columns 7 to 10, four entries.
                    foreach (int w in adj[f._perm[row]]) first = System.Math.Min(first, inv[w]);
                    f._first[row] = first;
                    f._start[row + 1] = f._start[row] + (row - first + 1);
                }
                if (f._start[n] > MaxEntries) return null;
                f._env = new double[f._start[n]];
                f._y = new double[n];

                for (int t = 0; t < op.NT; t++)
                    for (int i = 0; i < 3; i++)
                        for (int j = 0; j < 3; j++)
                        {
                            int r = inv[op.T[3 * t + i]], c = inv[op.T[3 * t + j]];
                            // Assembles the lower triangle only, summed over triangles: entry (r,
                            // c) is Σ A g_i·g_j, the matrix ApplyArap applies.
                            if (c <= r)
                                f._env[f.Index(r, c)] += op.A[t] * (op.Gx[3 * t + i] * op.Gx[3 * t + j] + op.Gy[3 * t + i] * op.Gy[3 * t + j]);
                        }

                int p = inv[pinned];
                // Replaces the pinned row and column by the identity. The stencil alone maps
                // constant vectors to zero; pinning removes that and makes the pinned unknown
                // equal to its right-hand side.
                for (int c = f._first[p]; c < p; c++) f._env[f.Index(p, c)] = 0;
                for (int r = p + 1; r < n; r++)
                    if (f._first[r] <= p) f._env[f.Index(r, p)] = 0;
                f._env[f.Index(p, p)] = 1;

                return f.Factor() ? f : null;
            }

            long Index(int i, int j) => _start[i] + (j - _first[i]);

            bool Factor()
            {
                var a = _env;
                for (int i = 0; i < _n; i++)
                {
                    int fi = _first[i];
                    // The ri offset lets a[ri + j] address entry (i, j) directly.
                    long ri = _start[i] - fi;
                    for (int j = fi; j <= i; j++)
                    {
                        // Only columns inside both rows' envelopes contribute to the dot product.
                        int k0 = System.Math.Max(fi, _first[j]);
                        long rj = _start[j] - _first[j];
                        double s = a[ri + j];
                        for (int k = k0; k < j; k++) s -= a[ri + k] * a[rj + k];
                        // Off-diagonal: L(i, j) = (A(i, j) − Σ L(i, k)L(j, k)) / L(j, j).
                        if (j < i) a[ri + j] = s / a[rj + j];
                        else
                        {
                            // A non-positive pivot means the matrix is not positive definite; the
                            // caller then gets null.
                            if (s <= 1e-300) return false;
                            a[ri + i] = System.Math.Sqrt(s);
                        }
                    }
                }
                return true;
            }

            /// <summary>Solves for one axis (<paramref name="comp"/> 0 = u, 1 = v) of the interleaved vectors.</summary>
            public void Solve(double[] b, double[] x, int comp)
            {
                var a = _env;
                var y = _y;
                for (int i = 0; i < _n; i++)
                {
                    int fi = _first[i];
                    long ri = _start[i] - fi;
                    // b is read through the permutation: row i takes vertex _perm[i]'s value for
                    // comp.
                    double s = b[2 * _perm[i] + comp];
                    // Forward substitution, L y = b.
                    for (int k = fi; k < i; k++) s -= a[ri + k] * y[k];
                    y[i] = s / a[ri + i];
                }
                // Back substitution with Lᵀ, column by column: each solved y[i] is subtracted from
                // earlier rows through row i's stored entries.
                for (int i = _n - 1; i >= 0; i--)
                {
                    int fi = _first[i];
                    long ri = _start[i] - fi;
                    double yi = y[i] / a[ri + i];
                    y[i] = yi;
                    for (int k = fi; k < i; k++) y[k] -= a[ri + k] * yi;
                }
                // Results are scattered back through the permutation; x's other component is left
                // untouched.
                for (int i = 0; i < _n; i++) x[2 * _perm[i] + comp] = y[i];
            }

            static int[] ReverseCuthillMcKee(HashSet<int>[] adj)
            {
                int n = adj.Length;
                var order = new List<int>(n);
                var seen = new bool[n];
                // Breadth-first from start, neighbours by ascending degree; returns the last vertex
                // reached, and appends the visit order when recording.
                int Bfs(int start, bool record)
                {
                    var queue = new Queue<int>();
                    // Trial sweeps use a fresh mark array, so they leave seen untouched.
                    var mark = record ? seen : new bool[n];
                    queue.Enqueue(start);
                    mark[start] = true;
                    int last = start;
                    while (queue.Count > 0)
                    {
                        int v = queue.Dequeue();
                        if (record) order.Add(v);
                        last = v;
                        // Neighbours are visited in ascending degree, per the Cuthill-McKee rule.
                        foreach (int w in adj[v].Where(u => !mark[u]).OrderBy(u => adj[u].Count))
                        {
                            mark[w] = true;
                            queue.Enqueue(w);
                        }
                    }
                    return last;
                }
                for (int v = 0; v < n; v++)
                {
                    if (seen[v]) continue;
                    // Two trial sweeps, from the start to the farthest vertex reached and on to
                    // the farthest from that, choose the far vertex the recorded sweep starts
                    // from. This runs once per connected component.
                    int far = Bfs(Bfs(v, false), false);
                    Bfs(far, true);
                }
                // Reversing the Cuthill-McKee order gives the reverse Cuthill-McKee order.
                order.Reverse();
                return order.ToArray();
            }
        }
    }
}
