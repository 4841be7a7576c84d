/*
 * Turns per-face triangle arrays in metres into one flat 2D map in millimetres, along with figures
 * for stretch, folding and overlap. Build welds and orients the triangles, rejects patches that
 * are not one manifold sheet with a boundary, and then calls Make for several choices of which
 * boundary loops to join by shortest-path cuts. Make splits the mesh along those cuts, renumbers
 * it and calls Unfold. Unfold solves LSCM and then iterates ARAP, using a skyline Cholesky factor
 * or preconditioned conjugate gradient, and falls back to Tutte-based untangling when the map
 * folds or overlaps. BuildCached keeps the last result in static fields, guarded by a lock and
 * keyed by a hash of the input.
 */
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Flattens a triangulated surface patch: welds the per-face tessellations,
    /// joins several boundaries by cuts, unfolds with LSCM followed by ARAP, and
    /// untangles results that fold or overlap.
    /// </summary>
    public static class MeshFlattener
    {
        /// <summary>Weld tolerance in metres: SolidWorks stores per-face meshes that
        /// share boundary vertices, which must be welded into a connected mesh.</summary>
        private const double WeldTol = 1e-6;
        /// <summary>
        /// Upper bound on ARAP local/global rounds in Unfold; the loop can end earlier on its
        /// energy tests or on the MaxSeconds clock.
        /// </summary>
        private const int MaxArapIterations = 60;
        /// <summary>
        /// Time budget in seconds for the ARAP loop in Unfold, measured by a clock started at the
        /// top of Unfold, so factoring and the LSCM solve count against it.
        /// </summary>
        private const double MaxSeconds = 20;

        /// <summary>Timing breakdown of the last unfold, for the status line.</summary>
        public static string Timings { get; private set; }

        /// <summary>
        /// Key and mesh of the last build; both are read and written only inside the lock on
        /// CacheLock, so a key is never paired with another call's mesh.
        /// </summary>
        private static long _cacheKey;
        private static FlatMesh _cache;
        private static readonly object CacheLock = new object();

        #region Public entry points

        /// <summary>
        /// Flatten the given faces, reusing the last result when the geometry is
        /// unchanged.
        /// <paramref name="align"/> is applied to freshly built meshes so the result
        /// can be cached in its final form.
        /// </summary>
        public static FlatMesh BuildCached(IList<double[]> faceTriangles, Action<FlatMesh> align)
        {
            // The hash only reads the input, so it is computed before taking the lock; equal
            // 64-bit hashes are treated as unchanged geometry.
            long key = Hash(faceTriangles);
            lock (CacheLock)
            {
                // A hit returns the very same FlatMesh instance to every caller, and align is not
                // applied again.
                if (_cache != null && _cacheKey == key)
                    return _cache;
                // Build runs while the lock is held, so concurrent callers wait for it; if Build
                // or align throws, the previous cache entry stays because the fields are only
                // replaced after both succeed.
                var mesh = Build(faceTriangles);
                align?.Invoke(mesh);
                _cache = mesh;
                _cacheKey = key;
                return mesh;
            }
        }

        /// <summary>
        /// Flatten a patch of triangles, one array of [x,y,z,...] triples per face,
        /// all in metres. Faces already share edges where the patch is connected.
        /// </summary>
        public static FlatMesh Build(IList<double[]> faceTriangles)
        {
            // T0 holds three welded vertex indices per triangle, coherently oriented; triFace
            // gives the input face index of each triangle; edges maps each undirected edge key to
            // the triangles that use it.
            var pos = WeldAndOrient(faceTriangles, out int[] T0, out int[] triFace, out var edges,
                out int components);
            // Three or more triangles on one edge form a junction that a single flat sheet cannot
            // represent.
            if (edges.Values.Any(l => l.Count > 2))
                throw new InvalidOperationException(
                    "The selected faces do not form a simple surface (an edge is shared by more than two faces).");
            // components counts groups of triangles linked through shared edges during the
            // orientation flood fill.
            if (components > 1)
                throw new InvalidOperationException(
                    "The selected faces form " + components + " separate patches. They must share edges to be unfolded together.");

            // Several boundaries (sleeves, tubes, holes): first cut them all together
            // into one disk, then try leaving boundaries closed as holes and keep that
            // whenever it does not measurably worsen the result.
            var loops = BoundaryVertexGroups(T0, edges, pos.Count);
            // No edge with a single triangle means the surface has no boundary at all.
            if (loops.Count == 0)
                throw new InvalidOperationException(
                    "The selected faces form a closed surface, which cannot be unfolded: " +
                    "use Mode = Cylindrical (vases, bottles, tubes) or UV (one face), or leave at least one face out.");
            // Start with every loop joined; groups are ordered largest first, so loop 0 is the one
            // CutPaths grows all paths from.
            var full = Enumerable.Range(0, loops.Count).ToList();
            var best = Make(pos, T0, triFace, edges, loops, full);
            string trail = string.Format("[all cut: stretch {0:P1}, overlap {1:P1}] ", best.Distortion, best.Overlap);
            var clock = Stopwatch.StartNew();
            // Each pass tries leaving one more loop closed: candidate is the current accepted set
            // minus loop i, so holes accumulate only when accepted. Loop 0 is never dropped, so at
            // least one loop always opens the surface. The passes are skipped entirely when there
            // are more than 12 loops and stop after 30 seconds. Example: with loops 0..3, i runs
            // 3, 2, 1.
            for (int i = loops.Count - 1; i >= 1 && loops.Count <= 12 && clock.Elapsed.TotalSeconds < 30; i--)
            {
                var candidate = full.Where(x => x != i).ToList();
                var m = Make(pos, T0, triFace, edges, loops, candidate);
                trail += string.Format("[{0} holes: stretch {1:P1}, overlap {2:P1}, folded {3}] ",
                    loops.Count - candidate.Count, m.Distortion, m.Overlap, m.Folded);
                // 0.002 is 0.2 % of the covered raster cells as measured by OverlapShare; any
                // flipped triangle also marks a result as bad.
                bool holeBad = m.Overlap > 0.002 || m.Folded > 0;
                bool bestBad = best.Overlap > 0.002 || best.Folded > 0;
                // A clean candidate always beats a bad best; when both are equally clean or bad,
                // the candidate wins if its stretch stays within 25 % plus half a point of the
                // best, so near-equal results favour keeping holes. Example: best stretch 0.04
                // accepts up to 0.04·1.25 + 0.005 = 0.055.
                if ((bestBad && !holeBad) || (holeBad == bestBad && m.Distortion <= best.Distortion * 1.25 + 0.005))
                {
                    best = m;
                    full = candidate;
                }
            }
            // Holes is the number of loops left closed in the accepted result.
            best.Holes = loops.Count - full.Count;
            best.Tried = trail;
            return best;
        }

        /// <summary>Flatten the patch with the chosen loops joined by cuts along
        /// shortest paths; the loops not chosen stay closed as holes.</summary>
        private static FlatMesh Make(List<Vec3> pos0, int[] T0, int[] triFace,
            Dictionary<long, List<int>> edges, List<List<int>> loops, List<int> joined)
        {
            // A copy, because SplitAlongCuts appends duplicated vertices to pos, while pos0 is
            // shared by every call from Build.
            var pos = new List<Vec3>(pos0);
            var chosen = joined.Select(i => loops[i]).ToList();
            // With a single chosen loop there is nothing to connect, so no edge is cut and every
            // other loop stays a hole.
            var cut = chosen.Count > 1 ? CutPaths(pos, edges, chosen) : new HashSet<long>();
            // origin[i] is the welded index that vertex i copies; it starts as the identity and
            // grows with each duplicate.
            var origin = Enumerable.Range(0, pos.Count).ToList();
            // T0 is cloned so the split never alters the triangle array that Build passes to each
            // trial.
            var T = SplitAlongCuts((int[])T0.Clone(), edges, cut, pos, origin);
            // Renumber to the vertices the split triangles actually use, remembering
            // each one's original index.
            var remap = Enumerable.Repeat(-1, pos.Count).ToArray();
            var P = new List<Vec3>();
            var originOf = new List<int>();
            for (int k = 0; k < T.Length; k++)
            {
                // The first use of a vertex gets the next compact index, so the new order follows
                // first appearance in the triangle list, and vertices no triangle uses any more
                // are dropped.
                if (remap[T[k]] < 0)
                {
                    remap[T[k]] = P.Count;
                    P.Add(pos[T[k]]);
                    originOf.Add(origin[T[k]]);
                }
                T[k] = remap[T[k]];
            }
            // Cuts records one cut path per chosen loop after the first; TriFace keeps the welded
            // triangle order, which the split does not change.
            var mesh = new FlatMesh { P = P.ToArray(), Tri = T, TriFace = triFace, Cuts = chosen.Count - 1 };
            // Unfold fills Q, Distortion, Folded, Overlap and the untangle flags of the mesh.
            Unfold(mesh);
            // Outlines come from the split triangles, so each cut shows up as two boundary runs,
            // one per side.
            mesh.OutlineLoops = OutlineLoops(mesh.Tri);
            // An outline edge is real when its original edge bordered one triangle
            // only; edges opened by a cut bordered two.
            mesh.OutlineReal = mesh.OutlineLoops.Select(loop => loop.Select((v, i) =>
            {
                // Both ends are mapped back to welded indices, where the two copies of a cut edge
                // meet again as one edge with two triangles, and a true border edge has one.
                long k = EKey(originOf[v], originOf[loop[(i + 1) % loop.Length]]);
                return edges.TryGetValue(k, out var ts) && ts.Count == 1;
            }).ToArray()).ToList();
            mesh.BuildGrid();
            return mesh;
        }
        #endregion

        #region Boundary rings

        /// <summary>
        /// Boundary polylines of a faceted face, in metres. faceSide, when given,
        /// receives for each loop the centroid of a triangle touching it, which tells
        /// on which side of the loop the face lies.
        /// </summary>
        public static List<Vec3[]> BoundaryLoops(IList<double[]> faceTriangles, List<Vec3> faceSide = null)
        {
            // Uses the same welding and orientation as Build, but the manifold and component
            // checks are not applied here.
            var pos = WeldAndOrient(faceTriangles, out int[] T, out int[] _,
                out var edges, out int _);
            // The loops follow the oriented triangles, so every loop runs the same way relative to
            // the face.
            var outlines = OutlineLoops(T);
            if (faceSide != null)
                foreach (var l in outlines)
                {
                    // The edge from a loop's first to its second vertex is a boundary edge with
                    // exactly one triangle, and that triangle's centroid lies on the face side of
                    // the loop.
                    int t = edges[EKey(l[0], l[1])][0];
                    faceSide.Add((pos[T[3 * t]] + pos[T[3 * t + 1]] + pos[T[3 * t + 2]]) * (1.0 / 3.0));
                }
            // Loop indices are turned into welded 3D positions in metres.
            return outlines.Select(l => l.Select(i => pos[i]).ToArray()).ToList();
        }

        #endregion

        #region Mesh preparation

        /// <summary>
        /// Weld coincident vertices and orient all triangles coherently by flood
        /// fill, since each SolidWorks face carries its own triangle order. Also
        /// returns the edge map and the number of connected components.
        /// </summary>
        private static List<Vec3> WeldAndOrient(IList<double[]> faceTriangles, out int[] T,
            out int[] triFace, out Dictionary<long, List<int>> edges, out int components)
        {
            // pos collects the unique vertices; lookup maps a quantised grid cell to the first
            // vertex placed in it.
            var pos = new List<Vec3>();
            var lookup = new Dictionary<(long, long, long), int>();
            // Weld returns an existing index when one is found: a hit in the point's own cell is
            // taken without a distance check, otherwise the 26 neighbouring cells are searched
            // within WeldTol, because a near point can round into the next cell. Example: x =
            // 1.4e-6 quantises to 1 and 1.6e-6 to 2, yet the points are 0.2e-6 apart and still
            // weld.
            int Weld(Vec3 v)
            {
                var g = (Quant(v.X), Quant(v.Y), Quant(v.Z));
                if (lookup.TryGetValue(g, out int idx)) return idx;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                            if (lookup.TryGetValue((g.Item1 + dx, g.Item2 + dy, g.Item3 + dz), out idx)
                                && (pos[idx] - v).Length <= WeldTol)
                                return idx;
                lookup[g] = pos.Count;
                pos.Add(v);
                return pos.Count - 1;
            }
            var tris = new List<int>();
            var owner = new List<int>();
            for (int f = 0; f < faceTriangles.Count; f++)
            {
                var a = faceTriangles[f];
                // k + 8 < a.Length ignores any trailing values that do not make up a full triangle
                // of nine.
                for (int k = 0; k + 8 < a.Length; k += 9)
                {
                    int i = Weld(new Vec3(a[k], a[k + 1], a[k + 2]));
                    int j = Weld(new Vec3(a[k + 3], a[k + 4], a[k + 5]));
                    int l = Weld(new Vec3(a[k + 6], a[k + 7], a[k + 8]));
                    // Triangles collapsed by welding are dropped, and their face index is not
                    // recorded.
                    if (i == j || j == l || i == l) continue;
                    // The cross product length is twice the area; below 1e-16 the triangle counts
                    // as degenerate and is skipped.
                    if ((pos[j] - pos[i]).Cross(pos[l] - pos[i]).Length < 1e-16) continue;
                    tris.Add(i); tris.Add(j); tris.Add(l);
                    owner.Add(f);
                }
            }
            if (tris.Count == 0)
                throw new InvalidOperationException("The faces have no usable tessellation.");
            T = tris.ToArray();
            triFace = owner.ToArray();
            int nt = T.Length / 3;
            // The edge map is built before orientation; its keys are undirected, so flipping
            // triangles later leaves it valid.
            edges = EdgeMap(T);
            var visited = new bool[nt];
            components = 0;
            // Breadth-first flood over edge-adjacent triangles. Each unvisited seed starts a new
            // component and keeps its own winding, and every neighbour reached is made to run the
            // shared edge opposite to the triangle it was reached from.
            for (int t0 = 0; t0 < nt; t0++)
            {
                if (visited[t0]) continue;
                components++;
                var queue = new Queue<int>();
                queue.Enqueue(t0);
                visited[t0] = true;
                while (queue.Count > 0)
                {
                    int t = queue.Dequeue();
                    for (int e = 0; e < 3; e++)
                    {
                        int a = T[3 * t + e], b = T[3 * t + (e + 1) % 3];
                        foreach (int u in edges[EKey(a, b)])
                        {
                            if (u == t || visited[u]) continue;
                            // t runs a→b, so a consistent neighbour must run b→a; if u also runs
                            // a→b, swapping its last two corners reverses it. A triangle is
                            // oriented only on its first visit and never flipped again.
                            if (HasDirectedEdge(T, u, a, b))
                            {
                                // Wrong way round relative to its neighbour: flip it
                                int tmp = T[3 * u + 1]; T[3 * u + 1] = T[3 * u + 2]; T[3 * u + 2] = tmp;
                            }
                            visited[u] = true;
                            queue.Enqueue(u);
                        }
                    }
                }
            }
            return pos;
        }
        #endregion

        #region LSCM + ARAP
        /// <summary>
        /// Per-mesh data shared by the LSCM and ARAP operators, built by Prepare. Maps hold two
        /// unknowns per vertex, interleaved as u at 2i and v at 2i+1.
        /// </summary>
        private sealed class Operator
        {
            public int N, NT;
            public int[] T;
            public double[] A;            // triangle area
            public double[] Gx, Gy;       // LSCM gradients, corner k of triangle t at 3t+k
            /// <summary>
            /// Per-vertex diagonal of the ARAP matrix, used for Jacobi preconditioning; Prepare
            /// replaces any non-positive entry by 1.
            /// </summary>
            public double[] Diag;
            // Triangles no larger than this may fold; larger ones, and those marked
            // in MustHold, must keep their orientation. Negative until computed.
            public double SliverArea = -1;
            /// <summary>
            /// Set only for the fill triangles in UntangleWithHoles; null everywhere else, in which
            /// case only SliverArea decides.
            /// </summary>
            public bool[] MustHold;
        }

        /// <summary>
        /// Order-independent edge key: the smaller index goes in the high 32 bits and the larger in
        /// the low bits, so (3,7) and (7,3) both give (3&lt;&lt;32)|7. Decoders split it again with
        /// &gt;&gt;32 and &amp; 0xFFFFFFFF.
        /// </summary>
        private static long EKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        private static void Unfold(FlatMesh mesh)
        {
            var clock = Stopwatch.StartNew();
            // The operator holds the local frames and gradients; every later step reads it but
            // does not change it.
            var op = Prepare(mesh);
            int n = op.N;
            var y = new double[2 * n];
            var pinned = new bool[n];
            // Pin two far-apart vertices, the second at its 3D distance along x.
            int v0 = Farthest(mesh.P, mesh.P[0]);
            int v1 = Farthest(mesh.P, mesh.P[v0]);
            // Built once with only v0 pinned, the factor serves both as the LSCM preconditioner
            // and as the exact ARAP solver.
            var chol = SkylineCholesky.TryFactor(op, v0);
            // With a factor, the preconditioner applies the inverse ARAP matrix to each
            // coordinate; otherwise it divides each unknown by its vertex diagonal.
            Action<double[], double[]> precond = chol != null
                ? (Action<double[], double[]>)((r, z) => { chol.Solve(r, z, 0); chol.Solve(r, z, 1); })
                : (r, z) => { for (int i = 0; i < r.Length; i++) z[i] = r[i] / op.Diag[i / 2]; };
            Timings = (chol != null ? $"Cholesky {chol.Size:N0} entries" : "Jacobi") + $" {clock.ElapsedMilliseconds} ms";
            pinned[v0] = pinned[v1] = true;
            // v0 stays at the origin and v1 goes to (d, 0), where d is their 3D distance, so the
            // map keeps true scale along that line.
            y[2 * v1] = (mesh.P[v1] - mesh.P[v0]).Length;
            // The right-hand side is zero, so the pinned values alone drive the solution. Fewer
            // iterations are allowed when the factor preconditions.
            int itLscm = Pcg(op, y, pinned, ApplyLscm, new double[2 * n], precond, chol != null ? 1000 : 5000, 1e-6);
            Timings += $" | LSCM {itLscm} its {clock.ElapsedMilliseconds} ms";
            // ARAP keeps only v0 pinned, against translation. rhs holds the coupling
            // of the pinned vertex, which the factor with v0 pinned leaves out.
            pinned[v1] = false;
            var hinge = new double[2 * op.NT];
            var grad = new double[2 * n];
            var resid = new double[2 * n];
            var rhs = new double[2 * n];
            // resid holds only v0's coordinates; applying ARAP to it gives the coupling terms of
            // v0 on its neighbours, which are subtracted from each right-hand side before a factor
            // solve.
            resid[2 * v0] = y[2 * v0];
            resid[2 * v0 + 1] = y[2 * v0 + 1];
            ApplyArap(op, resid, rhs); // correction of the pinned (copied) frame
            // The ARAP energy sums area times squared deviation, so 1e-10 of the total area marks
            // a map that is isometric to numerical precision.
            double prev = op.A.Sum();
            double best = double.MaxValue;
            int arapIts = 0;
            while (arapIts < MaxArapIterations && clock.Elapsed.TotalSeconds < MaxSeconds)
            {
                // LocalStep returns the energy of the current y and also fills hinge with each
                // triangle's nearest rotation for the global step.
                double energy = LocalStep(op, y, hinge);
                // Stop once the energy is negligible or no longer drops noticeably.
                if (energy < 1e-10 * prev || best - energy < 1e-5 * best) break;
                best = energy;
                ArapRhs(op, hinge, grad);
                if (chol != null)
                {
                    // Fixed-frame solution, corrected for the pinned vertex
                    for (int i = 0; i < grad.Length; i++) grad[i] -= rhs[i];
                    // The pinned row of the factor is the identity, so writing v0's current
                    // coordinates there keeps v0 fixed through the solve.
                    grad[2 * v0] = y[2 * v0];
                    grad[2 * v0 + 1] = y[2 * v0 + 1];
                    // One factor serves both coordinates: component 0 is u and component 1 is v.
                    chol.Solve(grad, y, 0);
                    chol.Solve(grad, y, 1);
                }
                else
                {
                    // Warm-started from the current y
                    Pcg(op, y, pinned, ApplyArap, grad, precond, 200, 1e-4);
                }
                arapIts++;
            }
            Timings += $" | ARAP {arapIts} its | total {clock.ElapsedMilliseconds} ms";
            // The outline is taken from the split mesh, so a single loop means a disk.
            var outlines = OutlineLoops(op.T);
            // A folded or self-overlapping map is restarted from a Tutte embedding,
            // which cannot fold, and relaxed from there without letting triangles flip.
            if (outlines.Count == 1)
            {
                // The same limits as in Build: more than 0.2 % doubly covered cells or any folded
                // triangle.
                double share = OverlapShare(op, y);
                if (share > 0.002 || CountFolded(op, y) > 0)
                {
                    mesh.OverlapBefore = share;
                    double stretch0 = Stretch(op, y);
                    // The LSCM+ARAP map is kept so it can be restored if untangling costs too much
                    // stretch.
                    var saved = (double[])y.Clone();
                    // The factor and its pinned-vertex correction are reused because Untangle
                    // works on the same operator. On false, y is untouched and neither flag is
                    // set.
                    if (Untangle(op, y, outlines[0], chol, rhs, v0, pinned, precond, clock))
                    {
                        double after = Stretch(op, y);
                        // Untangling that costs far more stretch than the map
                        // started with is rejected.
                        if (after > Math.Max(3 * stretch0, stretch0 + 0.15))
                        {
                            Array.Copy(saved, y, y.Length);
                            mesh.UntangleGaveUp = true;
                        }
                        else
                            mesh.Untangled = true;
                        Timings += $" | stretch {stretch0:P1} → {after:P1}";
                    }
                    Timings += $" | untangled {mesh.Untangled} (overlap before {mesh.OverlapBefore:P0}) " +
                               $"total {clock.ElapsedMilliseconds} ms";
                }
            }
            else if (outlines.Count > 1)
            {
                // Several outlines: holes remain, and these are closed temporarily before
                // untangling.
                double share = OverlapShare(op, y);
                if (share > 0.002 || CountFolded(op, y) > 0)
                {
                    mesh.OverlapBefore = share;
                    double stretch0 = Stretch(op, y);
                    var saved = (double[])y.Clone();
                    // The holes are filled with extra vertices and triangles in a separate
                    // operator; only the original 2n coordinates come back into y.
                    if (UntangleWithHoles(mesh, op, y, outlines, v0, clock))
                    {
                        double after = Stretch(op, y);
                        // See the single-loop case above.
                        if (after > Math.Max(3 * stretch0, stretch0 + 0.15))
                        {
                            Array.Copy(saved, y, y.Length);
                            mesh.UntangleGaveUp = true;
                        }
                        else
                            mesh.Untangled = true;
                        Timings += $" | holes filled: stretch {stretch0:P1} → {after:P1}";
                    }
                    Timings += $" | untangled {mesh.Untangled} (overlap before {mesh.OverlapBefore:P0}) " +
                               $"total {clock.ElapsedMilliseconds} ms";
                }
            }
            // Final figures over every triangle: area-weighted RMS stretch, mirrored-triangle
            // count and overlap share.
            double s2 = 0, d2 = 0;
            int flipped = 0;
            for (int t = 0; t < op.NT; t++)
            {
                Jacobian(op, y, t, out double j00, out double j01, out double j10, out double j11);
                // Singular values of the 2x2 Jacobian from its conformal and
                // anticonformal parts.
                double a = (j00 + j11) / 2, b = (j00 - j11) / 2, c = (j01 + j10) / 2, e = (j01 - j10) / 2;
                // Example: a rotation by angle θ gives a = cos θ, e = −sin θ and b = c = 0, so mA
                // = 1, mB = 0, and both singular values are 1.
                double mA = Math.Sqrt(a * a + e * e), mB = Math.Sqrt(b * b + c * c);
                double smax = mA + mB, smin = Math.Abs(mA - mB);
                // A non-positive Jacobian determinant means the triangle is mirrored relative to
                // its own input frame.
                if (j00 * j11 - j01 * j10 <= 0) flipped++;
                s2 += op.A[t];
                // Each triangle adds the mean of its two squared singular-value errors, weighted
                // by its 3D area.
                d2 += op.A[t] * ((smax - 1) * (smax - 1) + (smin - 1) * (smin - 1)) / 2;
            }
            mesh.Distortion = s2 > 0 ? Math.Sqrt(d2 / s2) : 0;
            mesh.Folded = flipped;
            mesh.Overlap = OverlapShare(op, y);
            // Q is in vertex order of mesh.P, so index i in Q belongs to P[i].
            mesh.Q = new Vec2[n];
            for (int i = 0; i < n; i++)
                // Flat coordinates in millimetres.
                mesh.Q[i] = new Vec2(y[2 * i] * 1000.0, y[2 * i + 1] * 1000.0);
        }

        /// <summary>
        /// Replace the map x of a one-boundary patch by its Tutte embedding and relax
        /// that towards ARAP, halving each step until no triangle flips and the
        /// boundary does not cross itself. Returns false when the embedding itself
        /// is unusable; x is then left unchanged.
        /// </summary>
        private static bool Untangle(Operator op, double[] x, int[] loop, SkylineCholesky chol, double[] correction,
            int pinned, bool[] fixedV, Action<double[], double[]> precond, Stopwatch clock)
        {
            int n = op.N;
            // The Tutte embedding of the disk bounded by loop, with the boundary spaced by its
            // lengths in x.
            var y = Tutte(op, loop, x);
            if (y == null) return false;
            // The wanted orientation is the sign of the total signed area of the embedding; zero
            // leaves none to keep.
            double sign = Math.Sign(Enumerable.Range(0, op.NT).Sum(t => SignedArea(op, y, t)));
            // The start must pass the same tests as every later step, so the line search always
            // has an accepted point to stay at.
            if (sign == 0 || !NoFlip(op, y, sign) || BoundaryCrosses(y, loop)) return false;
            var rot = new double[2 * op.NT];
            var rhs = new double[2 * n];
            var target = new double[2 * n];
            var trial = new double[2 * n];
            // Five consecutive rounds with a relative energy drop under 1e-6 end the loop.
            double prev = double.MaxValue;
            int stalls = 0;
            // Its own budget: 400 rounds, or until the clock passed in from Unfold reaches 40
            // seconds.
            for (int it = 0; it < 400 && clock.Elapsed.TotalSeconds < 40; it++)
            {
                double energy = LocalStep(op, y, rot);
                if (prev - energy < 1e-6 * prev)
                {
                    if (++stalls >= 5) break;
                }
                else
                    stalls = 0;
                prev = energy;
                ArapRhs(op, rot, rhs);
                // target starts as the current y, which warm-starts the conjugate gradient branch.
                Array.Copy(y, target, y.Length);
                if (chol != null)
                {
                    // Move the map so the pinned vertex sits where it was before
                    double dx = x[2 * pinned] - y[2 * pinned], dy = x[2 * pinned + 1] - y[2 * pinned + 1];
                    for (int i = 0; i < n; i++)
                    {
                        y[2 * i] += dx;
                        y[2 * i + 1] += dy;
                        target[2 * i] += dx;
                        target[2 * i + 1] += dy;
                    }
                    for (int i = 0; i < rhs.Length; i++) rhs[i] -= correction[i];
                    rhs[2 * pinned] = y[2 * pinned];
                    rhs[2 * pinned + 1] = y[2 * pinned + 1];
                    chol.Solve(rhs, target, 0);
                    chol.Solve(rhs, target, 1);
                }
                else
                {
                    Pcg(op, target, fixedV, ApplyArap, rhs, precond, 200, 1e-4);
                }
                bool moved = false;
                // Backtracking: try the full step to the ARAP target, then halve it, ten tries
                // from 1 down to 1/512, and accept the first trial that flips no held triangle and
                // keeps the boundary free of crossings.
                for (double step = 1; step > 0.001; step *= 0.5)
                {
                    for (int i = 0; i < trial.Length; i++) trial[i] = y[i] + step * (target[i] - y[i]);
                    if (NoFlip(op, trial, sign) && !BoundaryCrosses(trial, loop))
                    {
                        Array.Copy(trial, y, y.Length);
                        moved = true;
                        break;
                    }
                }
                // No step size passed the tests, so the map stays at the last accepted y.
                if (!moved) break;
            }
            // x receives the relaxed map only after the Tutte start was accepted.
            Array.Copy(y, x, x.Length);
            return true;
        }

        /// <summary>
        /// Untangle a patch with several boundaries: every boundary but the longest
        /// one is closed with a fan of weak triangles around a new centre vertex,
        /// which must not flip either, and the resulting disk is untangled whole.
        /// </summary>
        private static bool UntangleWithHoles(FlatMesh mesh, Operator op, double[] x, List<int[]> loops,
            int pinned, Stopwatch clock)
        {
            int n = op.N;
            // The outer loop is the one with the longest 3D perimeter; it stays open and becomes
            // the circle of the Tutte embedding.
            var outer = loops.OrderByDescending(l =>
            {
                double len = 0;
                for (int i = 0; i < l.Length; i++)
                    len += (mesh.P[l[i]] - mesh.P[l[(i + 1) % l.Length]]).Length;
                return len;
            }).First();
            // Every directed edge of the patch triangles, packed like EKey but without ordering,
            // so a→b and b→a differ.
            var directed = new HashSet<long>();
            for (int t = 0; t < op.NT; t++)
                for (int k = 0; k < 3; k++)
                    directed.Add(((long)op.T[3 * t + k] << 32) | (uint)op.T[3 * t + (k + 1) % 3]);
            // Lists are copied so the fill can be appended without touching the mesh or the
            // operator.
            var P = mesh.P.ToList();
            var T = op.T.ToList();
            var flat = x.ToList();
            foreach (var loop in loops)
            {
                if (loop == outer) continue;
                // The centre vertex gets the next free index, after all original vertices.
                int centre = P.Count;
                var sum = new Vec3(0, 0, 0);
                double cx = 0, cy = 0;
                foreach (int v in loop)
                {
                    sum += P[v];
                    cx += x[2 * v];
                    cy += x[2 * v + 1];
                }
                // The centre sits at the mean of its loop vertices, both in 3D and in the current
                // map.
                P.Add(sum * (1.0 / loop.Length));
                flat.Add(cx / loop.Length);
                flat.Add(cy / loop.Length);
                for (int i = 0; i < loop.Length; i++)
                {
                    int a = loop[i], b = loop[(i + 1) % loop.Length];
                    // Run the shared edge opposite to the patch triangle on it
                    if (directed.Contains(((long)a << 32) | (uint)b))
                        T.AddRange(new[] { b, a, centre });
                    else
                        T.AddRange(new[] { a, b, centre });
                }
            }
            // The filled mesh exists only for this step and needs no face indices.
            var filled = new FlatMesh { P = P.ToArray(), Tri = T.ToArray() };
            var op2 = Prepare(filled);
            op2.MustHold = new bool[op2.NT];
            // Fill triangles keep a thousandth of their area weight, so they barely pull on the
            // map, yet MustHold still forbids them to flip, which keeps each hole from turning
            // inside out.
            for (int t = op.NT; t < op2.NT; t++)
            {
                op2.A[t] *= 0.001;
                op2.MustHold[t] = true;
            }
            // The sliver threshold is taken from the original triangles, so the tiny weighted fill
            // areas cannot shift the median.
            op2.SliverArea = SliverArea(op);
            var y = flat.ToArray();
            // A new factor for the larger operator; pinned keeps its meaning because the centre
            // vertices are appended after the original ones.
            var chol = SkylineCholesky.TryFactor(op2, pinned);
            Action<double[], double[]> precond = chol != null
                ? (Action<double[], double[]>)((r, z) => { chol.Solve(r, z, 0); chol.Solve(r, z, 1); })
                : (r, z) => { for (int i = 0; i < r.Length; i++) z[i] = r[i] / op2.Diag[i / 2]; };
            var fixedV = new bool[op2.N];
            fixedV[pinned] = true;
            // Same pinned-vertex correction as in Unfold, computed for the filled operator.
            var frame = new double[2 * op2.N];
            var correction = new double[2 * op2.N];
            frame[2 * pinned] = y[2 * pinned];
            frame[2 * pinned + 1] = y[2 * pinned + 1];
            ApplyArap(op2, frame, correction);
            if (!Untangle(op2, y, outer, chol, correction, pinned, fixedV, precond, clock))
                return false;
            // Only the first 2n entries are copied back; the centre vertices are dropped.
            Array.Copy(y, x, 2 * n);
            return true;
        }

        /// <summary>
        /// Tutte embedding: the boundary loop on a circle, spaced by its edge lengths
        /// in the current map x, and every interior vertex at the average of its
        /// neighbours.
        /// </summary>
        private static double[] Tutte(Operator op, int[] loop, double[] x)
        {
            int n = op.N;
            // Neighbour sets from the triangle edges; a set counts each neighbour once however
            // many triangles share the edge.
            var nb = new HashSet<int>[n];
            for (int i = 0; i < n; i++) nb[i] = new HashSet<int>();
            for (int t = 0; t < op.NT; t++)
                for (int k = 0; k < 3; k++)
                {
                    int a = op.T[3 * t + k], b = op.T[3 * t + (k + 1) % 3];
                    nb[a].Add(b);
                    nb[b].Add(a);
                }
            // loopLen[i] is the map length from loop[0] to loop[i]; each edge counts at least
            // 1e-12, so coincident vertices still get distinct angles.
            var loopLen = new double[loop.Length + 1];
            for (int i = 0; i < loop.Length; i++)
            {
                int a = loop[i], b = loop[(i + 1) % loop.Length];
                double dx = x[2 * b] - x[2 * a], dy = x[2 * b + 1] - x[2 * a + 1];
                loopLen[i + 1] = loopLen[i] + Math.Max(1e-12, Math.Sqrt(dx * dx + dy * dy));
            }
            double total = loopLen[loop.Length];
            // The circle's circumference equals the loop length in the current map, which keeps
            // the embedding near the map's scale. Example: a loop length of 0.6283 m gives a
            // radius of 0.1 m.
            double radius = total / (2 * Math.PI);
            var y = new double[2 * n];
            var onBoundary = new bool[n];
            for (int i = 0; i < loop.Length; i++)
            {
                double th = 2 * Math.PI * loopLen[i] / total;
                y[2 * loop[i]] = radius * Math.Cos(th);
                y[2 * loop[i] + 1] = radius * Math.Sin(th);
                onBoundary[loop[i]] = true;
            }
            var inner = Enumerable.Range(0, n).Where(i => !onBoundary[i]).ToArray();
            // With every vertex on the boundary, the circle alone is the embedding.
            if (inner.Length == 0) return y;
            // Jacobi-preconditioned conjugate gradient on the graph Laplacian of the
            // interior vertices, one coordinate at a time.
            var index = new int[n];
            for (int i = 0; i < n; i++) index[i] = -1;
            for (int k = 0; k < inner.Length; k++) index[inner[k]] = k;
            // Op applies the graph Laplacian restricted to the interior: degree times value, minus
            // interior neighbours; boundary neighbours are moved to the right-hand side.
            void Op(double[] v, double[] outV)
            {
                for (int k = 0; k < inner.Length; k++)
                {
                    double s = nb[inner[k]].Count * v[k];
                    foreach (int j in nb[inner[k]])
                        if (index[j] >= 0) s -= v[index[j]];
                    outV[k] = s;
                }
            }
            for (int coord = 0; coord < 2; coord++)
            {
                int m = inner.Length;
                var rhs = new double[m];
                for (int k = 0; k < m; k++)
                    foreach (int j in nb[inner[k]])
                        if (onBoundary[j]) rhs[k] += y[2 * j + coord];
                var xv = new double[m];
                var r = new double[m];
                var z = new double[m];
                var p = new double[m];
                var Ap = new double[m];
                // xv starts at zero, so the first residual equals rhs.
                Op(xv, Ap);
                for (int k = 0; k < m; k++) r[k] = rhs[k] - Ap[k];
                // Jacobi step: dividing by the degree, which is the Laplacian diagonal.
                for (int k = 0; k < m; k++) z[k] = r[k] / nb[inner[k]].Count;
                Array.Copy(z, p, m);
                double rz = 0;
                for (int k = 0; k < m; k++) rz += r[k] * z[k];
                double rz0 = rz;
                // Stops after 20000 rounds, or once r·z falls below 1e-28 times its start value
                // (an absolute 1e-28 when the start is below 1).
                for (int it = 0; it < 20000 && rz > 1e-28 * Math.Max(1, rz0); it++)
                {
                    Op(p, Ap);
                    double pAp = 0;
                    for (int k = 0; k < m; k++) pAp += p[k] * Ap[k];
                    // A non-positive curvature means the solve cannot progress, and the
                    // coordinates reached so far are kept.
                    if (pAp <= 0) break;
                    double a = rz / pAp;
                    for (int k = 0; k < m; k++) { xv[k] += a * p[k]; r[k] -= a * Ap[k]; }
                    for (int k = 0; k < m; k++) z[k] = r[k] / nb[inner[k]].Count;
                    double rzNew = 0;
                    for (int k = 0; k < m; k++) rzNew += r[k] * z[k];
                    double b = rzNew / rz;
                    rz = rzNew;
                    for (int k = 0; k < m; k++) p[k] = z[k] + b * p[k];
                }
                for (int k = 0; k < m; k++) y[2 * inner[k] + coord] = xv[k];
            }
            return y;
        }
        private static double SignedArea(Operator op, double[] x, int t)
        {
            // Half the 2D cross product of edges ab and ac in map x; positive when a, b, c run
            // counter-clockwise.
            int a = op.T[3 * t], b = op.T[3 * t + 1], c = op.T[3 * t + 2];
            return ((x[2 * b] - x[2 * a]) * (x[2 * c + 1] - x[2 * a + 1])
                  - (x[2 * b + 1] - x[2 * a + 1]) * (x[2 * c] - x[2 * a])) / 2;
        }
        private static bool NoFlip(Operator op, double[] x, double sign)
        {
            // Only triangles above the sliver threshold or marked in MustHold must keep the sign;
            // tiny ones may fold so that near-degenerate slivers cannot block every step.
            double threshold = SliverArea(op);
            for (int t = 0; t < op.NT; t++)
                if (op.A[t] > threshold || (op.MustHold != null && op.MustHold[t]))
                    if (SignedArea(op, x, t) * sign <= 0) return false;
            return true;
        }

        private static double SliverArea(Operator op)
        {
            // The cached value is returned once set, including the value preset by
            // UntangleWithHoles.
            if (op.SliverArea >= 0) return op.SliverArea;
            var areas = op.A.Where(v => v > 0).OrderBy(v => v).ToArray();
            // 1 % of the median positive area. Example: sorted areas 1, 2, 3, 4 give areas[2] = 3
            // and a threshold of 0.03; with no positive area the threshold is 0.
            return op.SliverArea = areas.Length == 0 ? 0 : 0.01 * areas[areas.Length / 2];
        }

        /// <summary>Area-weighted RMS deviation of the singular values from 1.</summary>
        private static double Stretch(Operator op, double[] x)
        {
            // The same measure as mesh.Distortion in Unfold, computed for any map x without
            // counting flips.
            double s = 0, d = 0;
            for (int t = 0; t < op.NT; t++)
            {
                Jacobian(op, x, t, out double j00, out double j01, out double j10, out double j11);
                double a = (j00 + j11) / 2, b = (j00 - j11) / 2, c = (j01 + j10) / 2, e = (j01 - j10) / 2;
                double mA = Math.Sqrt(a * a + e * e), mB = Math.Sqrt(b * b + c * c);
                double smax = mA + mB, smin = Math.Abs(mA - mB);
                s += op.A[t];
                d += op.A[t] * ((smax - 1) * (smax - 1) + (smin - 1) * (smin - 1)) / 2;
            }
            return s > 0 ? Math.Sqrt(d / s) : 0;
        }
        private static int CountFolded(Operator op, double[] x)
        {
            // The orientation of the total signed area counts as right; triangles
            // against it are folded.
            double keep = Math.Sign(Enumerable.Range(0, op.NT).Sum(t => SignedArea(op, x, t)));
            int n = 0;
            for (int t = 0; t < op.NT; t++)
                if (op.A[t] > 0 && SignedArea(op, x, t) * keep <= 0) n++;
            return n;
        }

        internal static bool BoundaryCrosses(double[] x, int[] loop)
        {
            // Tests whether two non-adjacent segments of the closed polyline through the loop
            // vertices properly cross. A loop with fewer than four vertices cannot cross itself
            // this way.
            int n = loop.Length;
            if (n < 4) return false;
            double mnx = double.MaxValue, mny = double.MaxValue, length = 0;
            for (int i = 0; i < n; i++)
            {
                double px = x[2 * loop[i]], py = x[2 * loop[i] + 1];
                mnx = Math.Min(mnx, px);
                mny = Math.Min(mny, py);
                int j = loop[(i + 1) % n];
                length += Math.Sqrt((x[2 * j] - px) * (x[2 * j] - px) + (x[2 * j + 1] - py) * (x[2 * j + 1] - py));
            }
            // Bin the segments in cells twice the mean segment length and test only
            // segments that share a cell.
            double cell = Math.Max(1e-9, 2 * length / n);
            var bins = new Dictionary<long, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int a = loop[i], b = loop[(i + 1) % n];
                int x0 = (int)((Math.Min(x[2 * a], x[2 * b]) - mnx) / cell);
                int x1 = (int)((Math.Max(x[2 * a], x[2 * b]) - mnx) / cell);
                int y0 = (int)((Math.Min(x[2 * a + 1], x[2 * b + 1]) - mny) / cell);
                int y1 = (int)((Math.Max(x[2 * a + 1], x[2 * b + 1]) - mny) / cell);
                for (int cx = x0; cx <= x1; cx++)
                    for (int cy = y0; cy <= y1; cy++)
                    {
                        // The cell pair is packed into one key; a segment covering several cells
                        // is entered in each, so a pair may be tested more than once.
                        long key = cx * 8192L + cy;
                        if (!bins.TryGetValue(key, out var seg)) bins[key] = seg = new List<int>();
                        seg.Add(i);
                    }
            }
            foreach (var seg in bins.Values)
                for (int u = 0; u < seg.Count; u++)
                    for (int v = u + 1; v < seg.Count; v++)
                    {
                        int si = seg[u], sj = seg[v];
                        // Segments adjacent along the boundary share a vertex
                        if (Math.Abs(si - sj) <= 1 || Math.Abs(si - sj) == n - 1) continue;
                        int ai = loop[si], bi = loop[(si + 1) % n];
                        int aj = loop[sj], bj = loop[(sj + 1) % n];
                        // Segments that share a vertex through repeated loop indices are also
                        // skipped.
                        if (ai == aj || ai == bj || bi == aj || bi == bj) continue;
                        double ax = x[2 * ai], ay = x[2 * ai + 1], bx = x[2 * bi], by = x[2 * bi + 1];
                        double cx2 = x[2 * aj], cy2 = x[2 * aj + 1], dx = x[2 * bj], dy = x[2 * bj + 1];
                        // A cell-sized tolerance on the determinants: segments that
                        // merely touch do not count as crossing
                        double tol = 1e-12 * cell * cell;
                        // d1 and d2 place the endpoints of segment j on either side of segment i's
                        // line; d3 and d4 do the same the other way round.
                        double d1 = (bx - ax) * (cy2 - ay) - (by - ay) * (cx2 - ax);
                        double d2 = (bx - ax) * (dy - ay) - (by - ay) * (dx - ax);
                        double d3 = (dx - cx2) * (ay - cy2) - (dy - cy2) * (ax - cx2);
                        double d4 = (dx - cx2) * (by - cy2) - (dy - cy2) * (bx - cx2);
                        // A proper crossing needs both pairs strictly on opposite sides of the
                        // other segment's line.
                        if (((d1 > tol && d2 < -tol) || (d1 < -tol && d2 > tol))
                            && ((d3 > tol && d4 < -tol) || (d3 < -tol && d4 > tol)))
                            return true;
                    }
            return false;
        }

        /// <summary>
        /// Share of the covered cells of a 400-cell raster over the map whose centre
        /// lies inside more than one triangle.
        /// </summary>
        private static double OverlapShare(Operator op, double[] x)
        {
            double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
            for (int i = 0; i < op.N; i++)
            {
                mnx = Math.Min(mnx, x[2 * i]); mxx = Math.Max(mxx, x[2 * i]);
                mny = Math.Min(mny, x[2 * i + 1]); mxy = Math.Max(mxy, x[2 * i + 1]);
            }
            // The longer side of the bounding box is split into 400 cells; the grid is two cells
            // wider because a maximum coordinate maps to index res.
            int res = 400;
            double cell = Math.Max(mxx - mnx, mxy - mny) / res;
            // All vertices coincide, so there is no area to measure.
            if (cell <= 0) return 0;
            var cover = new byte[(res + 2) * (res + 2)];
            for (int t = 0; t < op.NT; t++)
            {
                int a = op.T[3 * t], b = op.T[3 * t + 1], c = op.T[3 * t + 2];
                double ax = x[2 * a], ay = x[2 * a + 1], bx = x[2 * b], by = x[2 * b + 1], cx = x[2 * c], cy = x[2 * c + 1];
                int x0 = (int)((Math.Min(ax, Math.Min(bx, cx)) - mnx) / cell), x1 = (int)((Math.Max(ax, Math.Max(bx, cx)) - mnx) / cell);
                int y0 = (int)((Math.Min(ay, Math.Min(by, cy)) - mny) / cell), y1 = (int)((Math.Max(ay, Math.Max(by, cy)) - mny) / cell);
                for (int i = x0; i <= x1; i++)
                    for (int j = y0; j <= y1; j++)
                    {
                        double px = mnx + (i + .5) * cell, py = mny + (j + .5) * cell;
                        double d1 = (bx - ax) * (py - ay) - (by - ay) * (px - ax);
                        double d2 = (cx - bx) * (py - by) - (cy - by) * (px - bx);
                        double d3 = (ax - cx) * (py - cy) - (ay - cy) * (px - cx);
                        // Inside only, boundary cells excluded: those round off
                        // differently per triangle and read as overlap
                        if ((d1 > 0 && d2 > 0 && d3 > 0) || (d1 < 0 && d2 < 0 && d3 < 0))
                        {
                            int k = j * (res + 2) + i;
                            // The count saturates at 255, so heavy overlap cannot wrap the byte.
                            if (cover[k] < 255) cover[k]++;
                        }
                    }
            }
            int covered = 0, doubled = 0;
            foreach (var v in cover) { if (v > 0) covered++; if (v > 1) doubled++; }
            // Example: 10000 covered cells of which 30 are doubly covered gives 0.003, above the
            // 0.002 limit.
            return covered > 0 ? doubled / (double)covered : 0;
        }

        private static Operator Prepare(FlatMesh mesh)
        {
            int n = mesh.P.Length;
            var T = mesh.Tri;
            // Triangles are read three indices at a time from mesh.Tri; the operator keeps that
            // same array as op.T.
            int nt = T.Length / 3;
            // Degenerate triangles keep op.A = 0 and enter the energy with zero weight.
            var op = new Operator { N = n, NT = nt, T = T, A = new double[nt], Gx = new double[3 * nt], Gy = new double[3 * nt], Diag = new double[n] };
            for (int t = 0; t < nt; t++)
            {
                var p0 = mesh.P[T[3 * t]];
                var e1 = mesh.P[T[3 * t + 1]] - p0;
                var e2 = mesh.P[T[3 * t + 2]] - p0;
                // Local input frame in the triangle's plane
                var normal = e1.Cross(e2); // twice the 3D area vector
                double area3 = normal.Length / 2;
                // x runs along the first edge and y lies in the triangle's plane, perpendicular to
                // it, so the triangle gets 2D coordinates with no distortion.
                var x = e1.Normalized();
                var yAxis = normal.Normalized().Cross(x);
                double l0 = e1.Length;
                double l1 = e2.Dot(x);
                double l2 = e2.Dot(yAxis);

                // A zero area gives inv = 0, so every gradient of that triangle is zero.
                double inv = area3 > 0 ? 1.0 / (2 * area3) : 0;
                // Corner gradients from the opposite edges in the local frame,
                // with corners at (0, 0), (l0, 0) and (l1, l2).
                SetGrad(op, 3 * t, l1 - l0, l2, inv);
                SetGrad(op, 3 * t + 1, -l1, -l2, inv);
                SetGrad(op, 3 * t + 2, l0, 0, inv);
                op.A[t] = area3;
                // The diagonal of the ARAP matrix sums area times the squared gradient length over
                // every corner at the vertex.
                for (int k = 0; k < 3; k++)
                    op.Diag[T[3 * t + k]] += area3 * (op.Gx[3 * t + k] * op.Gx[3 * t + k] + op.Gy[3 * t + k] * op.Gy[3 * t + k]);
            }
            // A vertex with no positive contribution gets 1, so the Jacobi division never divides
            // by zero.
            for (int i = 0; i < n; i++) if (op.Diag[i] <= 0) op.Diag[i] = 1;
            return op;
        }

        /// <summary>Gradient of one corner's basis function: the opposite edge
        /// (dx, dy) turned a quarter turn, over twice the area.</summary>
        private static void SetGrad(Operator op, int corner, double dx, double dy, double inv)
        {
            // Example: corner 2 at (l1, l2) has the opposite edge (l0, 0), giving the gradient (0,
            // l0/(2A)) = (0, 1/l2), because 2A = l0·l2.
            op.Gx[corner] = -dy * inv;
            op.Gy[corner] = dx * inv;
        }

        private static void Jacobian(Operator op, double[] x, int t, out double j00, out double j01, out double j10, out double j11)
        {
            // Rows are the map's u and v, columns the local x and y; each entry sums a corner
            // coordinate times that corner's gradient.
            j00 = j01 = j10 = j11 = 0;
            for (int k = 0; k < 3; k++)
            {
                int i = op.T[3 * t + k];
                double gx = op.Gx[3 * t + k], gy = op.Gy[3 * t + k];
                j00 += x[2 * i] * gx; j01 += x[2 * i] * gy;
                j10 += x[2 * i + 1] * gx; j11 += x[2 * i + 1] * gy;
            }
        }

        private static void ApplyLscm(Operator op, double[] x, double[] y)
        {
            // Multiplies by the LSCM matrix: u and v are area times the conformal defects j00 −
            // j11 and j01 + j10, which vanish for similarity maps, scattered back through the
            // corner gradients.
            Array.Clear(y, 0, y.Length);
            for (int t = 0; t < op.NT; t++)
            {
                Jacobian(op, x, t, out double j00, out double j01, out double j10, out double j11);
                double u = op.A[t] * (j00 - j11), v = op.A[t] * (j01 + j10);
                for (int k = 0; k < 3; k++)
                {
                    int i = op.T[3 * t + k];
                    double gx = op.Gx[3 * t + k], gy = op.Gy[3 * t + k];
                    y[2 * i] += u * gx + v * gy;
                    y[2 * i + 1] += -u * gy + v * gx;
                }
            }
        }

        private static void ApplyArap(Operator op, double[] x, double[] y)
        {
            // Multiplies by the ARAP matrix, the same for both coordinates: area times the
            // Jacobian row, dotted with each corner gradient.
            Array.Clear(y, 0, y.Length);
            for (int t = 0; t < op.NT; t++)
            {
                Jacobian(op, x, t, out double j00, out double j01, out double j10, out double j11);
                for (int k = 0; k < 3; k++)
                {
                    int i = op.T[3 * t + k];
                    double gx = op.Gx[3 * t + k], gy = op.Gy[3 * t + k];
                    y[2 * i] += op.A[t] * (j00 * gx + j01 * gy);
                    y[2 * i + 1] += op.A[t] * (j10 * gx + j11 * gy);
                }
            }
        }

        /// <summary>Right-hand side of the ARAP global step for the given
        /// per-triangle rotations (cos, sin).</summary>
        private static void ArapRhs(Operator op, double[] rot, double[] b)
        {
            // (r0, r1) stand for the rotation [[r0, −r1], [r1, r0]]; integrating it against each
            // gradient gives the right-hand side whose solution has Jacobians closest to those
            // rotations.
            Array.Clear(b, 0, b.Length);
            for (int t = 0; t < op.NT; t++)
            {
                double r0 = rot[2 * t], r1 = rot[2 * t + 1];
                for (int k = 0; k < 3; k++)
                {
                    int i = op.T[3 * t + k];
                    double gx = op.Gx[3 * t + k], gy = op.Gy[3 * t + k];
                    b[2 * i] += op.A[t] * (r0 * gx - r1 * gy);
                    b[2 * i + 1] += op.A[t] * (r1 * gx + r0 * gy);
                }
            }
        }

        /// <summary>Project each Jacobian onto the nearest rotation and return the
        /// ARAP energy of the current map.</summary>
        private static double LocalStep(Operator op, double[] x, double[] rot)
        {
            double energy = 0;
            for (int t = 0; t < op.NT; t++)
            {
                Jacobian(op, x, t, out double j00, out double j01, out double j10, out double j11);
                // The angle of the nearest rotation comes from the conformal part of the Jacobian.
                double theta = Math.Atan2(j10 - j01, j00 + j11);
                double c = Math.Cos(theta), s = Math.Sin(theta);
                rot[2 * t] = c; rot[2 * t + 1] = s;
                // e0..e3 are the entries of J minus the rotation [[c, −s], [s, c]].
                double e0 = j00 - c, e1 = j01 + s, e2 = j10 - s, e3 = j11 - c;
                energy += op.A[t] * (e0 * e0 + e1 * e1 + e2 * e2 + e3 * e3);
            }
            return energy;
        }
        #endregion

        #region Conjugate gradient
        /// <summary>Preconditioned conjugate gradient on 2V unknowns, in place,
        /// with fixed values handled by zeroing their rows (symmetric, so legal).
        /// Returns the iteration count; stops at maxIt or once the residual drops
        /// by relTol, whichever comes first.</summary>
        private static int Pcg(Operator op, double[] x, bool[] fixedV,
            Action<Operator, double[], double[]> applyH, double[] b,
            Action<double[], double[]> precond, int maxIt, double relTol)
        {
            // b is read on free rows only; fixed entries of x keep their values because their
            // residual, direction and update are all zero.
            int size = x.Length;
            void Precondition(double[] res, double[] outZ)
            {
                precond(res, outZ);
                // Zeroing the fixed components keeps the search directions off the pinned
                // vertices.
                for (int i = 0; i < size; i++) if (fixedV[i / 2]) outZ[i] = 0;
            }
            var r = new double[size];
            var z = new double[size];
            var p = new double[size];
            var ap = new double[size];
            applyH(op, x, ap);
            for (int i = 0; i < size; i++)
                r[i] = fixedV[i / 2] ? 0 : b[i] - ap[i];
            double bnorm = Dot(r, r);
            // A zero residual means x already solves the system, and zero iterations are reported.
            if (bnorm == 0) return 0;
            Precondition(r, z);
            Array.Copy(z, p, size);
            double rz = Dot(r, z);
            int it = 0;
            while (it < maxIt)
            {
                it++;
                applyH(op, p, ap);
                for (int i = 0; i < size; i++) if (fixedV[i / 2]) ap[i] = 0;
                double pap = Dot(p, ap);
                // A non-positive curvature means the operator is not positive definite on this
                // direction, so iteration stops.
                if (pap <= 0) break;
                double alpha = rz / pap;
                for (int i = 0; i < size; i++)
                {
                    x[i] += alpha * p[i];
                    r[i] -= alpha * ap[i];
                }
                // Relative test on squared norms: with relTol 1e-6, the loop stops once the
                // squared residual is under 1e-12 of its start.
                if (Dot(r, r) < relTol * relTol * bnorm) break;
                Precondition(r, z);
                double rzNew = Dot(r, z);
                double beta = rzNew / rz;
                rz = rzNew;
                for (int i = 0; i < size; i++) p[i] = z[i] + beta * p[i];
            }
            return it;
        }

        private static double Dot(double[] a, double[] b)
        {
            double s = 0;
            // Plain sum of products over the length of a; b must be at least as long.
            for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
            return s;
        }
        #endregion

        #region Sparse Cholesky

        /// <summary>
        /// Skyline Cholesky factor (L L^T) of the V x V ARAP matrix with one vertex
        /// pinned; both coordinates are solved with the same factor. Reverse
        /// Cuthill-McKee on the vertex graph keeps neighbours close in the order,
        /// so the skyline stays near the mesh bandwidth. Returns null when the
        /// factor would exceed MaxEntries or is not positive definite, leaving
        /// Jacobi preconditioning to the caller.
        /// </summary>
        private sealed class SkylineCholesky
        {
            /// <summary>
            /// A cap of 40 million doubles, about 320 MB for the envelope.
            /// </summary>
            private const long MaxEntries = 40_000_000;
            private int _n;
            private int[] _perm;     // new -> old vertex
            private int[] _first;    // first nonzero column of each row
            private long[] _start;   // row offsets into _env
            private double[] _env;   // row i holds columns _first[i]..i of L
            /// <summary>
            /// Scratch vector shared by every Solve call on this factor.
            /// </summary>
            private double[] _y;

            public long Size => _env.Length;

            public static SkylineCholesky TryFactor(Operator op, int pinned)
            {
                int nv = op.N;
                // Vertex adjacency from triangle corners; the matrix has a nonzero wherever two
                // vertices share a triangle.
                var adj = new HashSet<int>[nv];
                for (int i = 0; i < nv; i++) adj[i] = new HashSet<int>();
                for (int t = 0; t < op.NT; t++)
                    for (int k = 0; k < 3; k++)
                        for (int j = 0; j < 3; j++)
                            if (k != j) adj[op.T[3 * t + k]].Add(op.T[3 * t + j]);
                // _perm[k] is the original vertex placed at row k of the factor.
                var chol = new SkylineCholesky { _n = nv, _perm = ReverseCuthillMcKee(adj) };
                var invPerm = new int[nv];
                for (int k = 0; k < nv; k++) invPerm[chol._perm[k]] = k;
                chol._first = new int[nv];
                chol._start = new long[nv + 1];
                for (int k = 0; k < nv; k++)
                {
                    // A row's envelope starts at its lowest-numbered neighbour.
                    int first = k;
                    foreach (int v in adj[chol._perm[k]]) first = Math.Min(first, invPerm[v]);
                    chol._first[k] = first;
                    // The row stores columns first..k. Example: row 5 with first = 2 holds four
                    // entries.
                    chol._start[k + 1] = chol._start[k] + (k - first + 1);
                }
                // Too large to store, so no factor; callers fall back to Jacobi.
                if (chol._start[nv] > MaxEntries) return null;

                chol._env = new double[chol._start[nv]];
                chol._y = new double[nv];
                // Assembles the lower triangle of the ARAP matrix, with the same terms that
                // ApplyArap multiplies by.
                for (int t = 0; t < op.NT; t++)
                    for (int k = 0; k < 3; k++)
                        for (int j = 0; j < 3; j++)
                        {
                            int r = invPerm[op.T[3 * t + k]], c = invPerm[op.T[3 * t + j]];
                            if (c > r) continue; // same entry as (c, r), stored once
                            chol._env[chol.Index(r, c)] +=
                                op.A[t] * (op.Gx[3 * t + k] * op.Gx[3 * t + j] + op.Gy[3 * t + k] * op.Gy[3 * t + j]);
                        }
                // Identity rows for the pinned vertex: it no longer couples to the rest.
                int pr = invPerm[pinned];
                // The pinned row and column are cleared and the diagonal set to 1, so the solve
                // copies that vertex's right-hand side value.
                for (int c = chol._first[pr]; c < pr; c++) chol._env[chol.Index(pr, c)] = 0;
                for (int r = pr + 1; r < nv; r++)
                    if (chol._first[r] <= pr) chol._env[chol.Index(r, pr)] = 0;
                chol._env[chol.Index(pr, pr)] = 1;
                // Null when the matrix is not positive definite.
                return chol.Factor() ? chol : null;
            }

            /// <summary>Position of entry (i, j), j &lt;= i, in the envelope.</summary>
            private long Index(int i, int j) => _start[i] + (j - _first[i]);

            private bool Factor()
            {
                // In-place Cholesky by rows: each L[i][j] subtracts the products over the overlap
                // of the two rows' envelopes and divides by L[j][j], and the diagonal takes a
                // square root. Fill stays inside the envelope because it cannot begin left of a
                // row's first nonzero.
                var env = _env;
                for (int i = 0; i < _n; i++)
                {
                    int fi = _first[i];
                    // bi is offset so that env[bi + j] is column j of row i.
                    long bi = _start[i] - fi;
                    for (int j = fi; j <= i; j++)
                    {
                        int lo = Math.Max(fi, _first[j]);
                        long bj = _start[j] - _first[j];
                        double s = env[bi + j];
                        for (int k = lo; k < j; k++) s -= env[bi + k] * env[bj + k];
                        if (j < i) env[bi + j] = s / env[bj + j];
                        else
                        {
                            // A pivot of 1e-300 or less means the matrix is not positive definite,
                            // and factoring stops.
                            if (s <= 1e-300) return false;
                            env[bi + i] = Math.Sqrt(s);
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// comp selects the coordinate: 0 reads and writes u at even positions, 1 reads and
            /// writes v at odd positions.
            /// </summary>
            public void Solve(double[] b, double[] x, int comp)
            {
                var env = _env;
                var y = _y;
                // Forward substitution with L, reading b in permuted order.
                for (int i = 0; i < _n; i++)
                {
                    int fi = _first[i];
                    long bi = _start[i] - fi;
                    double s = b[2 * _perm[i] + comp];
                    for (int j = fi; j < i; j++) s -= env[bi + j] * y[j];
                    y[i] = s / env[bi + i];
                }
                // Back substitution with L transposed, by columns: once y[i] is final, it is
                // removed from the earlier rows of its envelope.
                for (int i = _n - 1; i >= 0; i--)
                {
                    int fi = _first[i];
                    long bi = _start[i] - fi;
                    double v = y[i] / env[bi + i];
                    y[i] = v;
                    for (int j = fi; j < i; j++) y[j] -= env[bi + j] * v;
                }
                // The result is written back in original vertex order.
                for (int i = 0; i < _n; i++) x[2 * _perm[i] + comp] = y[i];
            }

            private static int[] ReverseCuthillMcKee(HashSet<int>[] adj)
            {
                int n = adj.Length;
                var order = new List<int>(n);
                var seen = new bool[n];
                var level = new int[n];
                // Breadth-first search that returns the last vertex dequeued, which lies in the
                // deepest level; in record mode it appends the visit order and marks the shared
                // seen array.
                int BfsFarthest(int start, bool record)
                {
                    var queue = new Queue<int>();
                    var mark = record ? seen : new bool[n];
                    queue.Enqueue(start);
                    mark[start] = true;
                    level[start] = 0;
                    int last = start;
                    while (queue.Count > 0)
                    {
                        int v = queue.Dequeue();
                        if (record) order.Add(v);
                        last = v;
                        // Neighbours are queued by ascending degree, the Cuthill-McKee rule.
                        foreach (int w in adj[v].Where(w => !mark[w]).OrderBy(w => adj[w].Count))
                        {
                            mark[w] = true;
                            level[w] = level[v] + 1;
                            queue.Enqueue(w);
                        }
                    }
                    return last;
                }
                // Each unseen start opens another connected component, which is ordered on its
                // own.
                for (int s = 0; s < n; s++)
                {
                    if (seen[s]) continue;
                    // Pseudo-peripheral start: narrow BFS levels keep the skyline small.
                    int far = BfsFarthest(BfsFarthest(s, false), false);
                    BfsFarthest(far, true);
                }
                // Reversing the Cuthill-McKee order usually shrinks the envelope further.
                order.Reverse();
                return order.ToArray();
            }
        }
        #endregion

        #region Outline

        private static Dictionary<long, List<int>> EdgeMap(int[] T)
        {
            // Maps each undirected edge key to its triangles in ascending triangle order, so the
            // count of a key tells border edges (1) from inner edges (2).
            var map = new Dictionary<long, List<int>>();
            for (int t = 0; t < T.Length / 3; t++)
                for (int e = 0; e < 3; e++)
                {
                    long k = EKey(T[3 * t + e], T[3 * t + (e + 1) % 3]);
                    if (!map.TryGetValue(k, out var list)) map[k] = list = new List<int>(2);
                    list.Add(t);
                }
            return map;
        }

        private static bool HasDirectedEdge(int[] T, int t, int a, int b)
        {
            // True when triangle t runs the edge from a to b in its corner order.
            for (int e = 0; e < 3; e++)
                if (T[3 * t + e] == a && T[3 * t + (e + 1) % 3] == b) return true;
            return false;
        }

        private static int Farthest(Vec3[] pts, Vec3 from)
        {
            // Ties keep the lowest index; an empty array returns 0.
            int best = 0;
            double bd = -1;
            for (int i = 0; i < pts.Length; i++)
            {
                double d = (pts[i] - from).Length;
                if (d > bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Rounds to the nearest multiple of WeldTol; this is the cell index used for welding.
        /// </summary>
        private static long Quant(double v) => (long)Math.Round(v / WeldTol);

        /// <summary>
        /// Boundary vertices grouped by connected boundary (union-find over the
        /// edges with a single triangle), largest group first.
        /// </summary>
        private static List<List<int>> BoundaryVertexGroups(int[] T, Dictionary<long, List<int>> edges, int n)
        {
            // Union-find with path halving over the vertices of edges that have one triangle; two
            // boundaries sharing a vertex merge into one group.
            var parent = Enumerable.Range(0, n).ToArray();
            int Find(int v)
            {
                while (parent[v] != v) { parent[v] = parent[parent[v]]; v = parent[v]; }
                return v;
            }
            var onB = new bool[n];
            foreach (var kv in edges)
                if (kv.Value.Count == 1)
                {
                    // The key is decoded back into its two vertex indices.
                    int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                    onB[a] = onB[b] = true;
                    parent[Find(a)] = Find(b);
                }
            var groups = new Dictionary<int, List<int>>();
            for (int v = 0; v < n; v++)
                if (onB[v])
                {
                    int r = Find(v);
                    if (!groups.TryGetValue(r, out var g)) groups[r] = g = new List<int>();
                    g.Add(v);
                }
            // Groups are unordered vertex sets, not walks along the loop; ties in size keep
            // dictionary order.
            return groups.Values.OrderByDescending(g => g.Count).ToList();
        }

        /// <summary>
        /// Join the loops with shortest edge paths, starting from the first loop:
        /// each round runs Dijkstra from everything reached so far to the nearest
        /// loop not yet joined. Returns the edges to cut.
        /// </summary>
        private static HashSet<long> CutPaths(List<Vec3> pos, Dictionary<long, List<int>> edges, List<List<int>> loops)
        {
            int n = pos.Count;
            // Adjacency from every edge, inner and border, so paths may run along boundaries too.
            var adj = new List<int>[n];
            foreach (long key in edges.Keys)
            {
                int a = (int)(key >> 32), b = (int)(key & 0xFFFFFFFF);
                (adj[a] ?? (adj[a] = new List<int>())).Add(b);
                (adj[b] ?? (adj[b] = new List<int>())).Add(a);
            }
            var loopOf = new int[n];
            for (int v = 0; v < n; v++) loopOf[v] = -1;
            // Each boundary vertex belongs to exactly one group, so loopOf is unique.
            for (int i = 0; i < loops.Count; i++) foreach (int v in loops[i]) loopOf[v] = i;
            var joined = new bool[loops.Count];
            var reached = new bool[n];
            // Loop 0 and every later path vertex act as Dijkstra sources.
            joined[0] = true;
            foreach (int v in loops[0]) reached[v] = true;
            var cut = new HashSet<long>();
            var dist = new double[n];
            var prev = new int[n];
            for (int li = 1; li < loops.Count; li++)
            {
                // Multi-source Dijkstra using a SortedSet as the priority queue; the old (dist,
                // vertex) entry is removed before a better one is added, so each vertex appears at
                // most once.
                var frontier = new SortedSet<(double, int)>();
                for (int v = 0; v < n; v++)
                {
                    prev[v] = -1;
                    dist[v] = reached[v] ? 0 : double.MaxValue;
                    if (reached[v]) frontier.Add((0, v));
                }
                int target = -1;
                while (frontier.Count > 0)
                {
                    var (d, v) = frontier.Min;
                    frontier.Remove(frontier.Min);
                    // Skips an entry whose distance has since been improved.
                    if (d > dist[v]) continue;
                    // The first vertex settled on an unjoined loop is the nearest such loop, and
                    // the search ends there.
                    if (loopOf[v] >= 0 && !joined[loopOf[v]]) { target = v; break; }
                    if (adj[v] == null) continue;
                    foreach (int w in adj[v])
                    {
                        double nd = d + (pos[v] - pos[w]).Length;
                        if (nd < dist[w])
                        {
                            if (dist[w] < double.MaxValue) frontier.Remove((dist[w], w));
                            dist[w] = nd;
                            prev[w] = v;
                            frontier.Add((nd, w));
                        }
                    }
                }
                if (target < 0) break; // no further loop reachable: keep the cuts so far
                int t = loopOf[target];
                joined[t] = true;
                // The path's edges are cut, and its vertices become sources for later rounds, so
                // later paths may branch off it.
                for (int v = target; prev[v] >= 0; v = prev[v])
                {
                    cut.Add(EKey(v, prev[v]));
                    reached[v] = true;
                }
                // The newly joined loop becomes a source too.
                foreach (int v in loops[t]) reached[v] = true;
            }
            return cut;
        }

        /// <summary>
        /// Give each group of triangles around a vertex that cut edges separate from
        /// the others its own copy of the vertex, so the surface opens along the
        /// cuts. Only vertices on a cut or with more than two boundary edges are
        /// considered; new copies are appended to pos and origin.
        /// </summary>
        private static int[] SplitAlongCuts(int[] T, Dictionary<long, List<int>> edges,
            HashSet<long> cut, List<Vec3> pos, List<int> origin)
        {
            // n counts the welded vertices before any copy is made; copies are numbered from n
            // upward.
            int n = pos.Count, nt = T.Length / 3;
            var pinched = new bool[n];
            var valence = new int[n];
            foreach (var kv in edges)
            {
                int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                // valence counts the border edges at each vertex; cut edges mark both ends.
                if (kv.Value.Count == 1) { valence[a]++; valence[b]++; }
                if (cut.Contains(kv.Key)) pinched[a] = pinched[b] = true;
            }
            // A vertex with more than two boundary edges is a pinch point: its
            // triangle fans are separated as well.
            for (int v = 0; v < n; v++) if (valence[v] > 2) pinched[v] = true;
            // fanOf[v] lists the triangles around each marked vertex.
            var fanOf = new List<int>[n];
            for (int t = 0; t < nt; t++)
                for (int k = 0; k < 3; k++)
                {
                    int v = T[3 * t + k];
                    if (pinched[v]) (fanOf[v] ?? (fanOf[v] = new List<int>())).Add(t);
                }
            var T2 = (int[])T.Clone();
            for (int v = 0; v < n; v++)
            {
                var fan = fanOf[v];
                // A single triangle cannot be split.
                if (fan == null || fan.Count < 2) continue;
                var parent = new Dictionary<int, int>();
                foreach (int t in fan) parent[t] = t;
                // Dec finds a triangle's group root, with path halving.
                int Dec(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
                // Triangles around v are joined across every non-cut edge at v, so the groups left
                // over are the fan sectors that cuts or border gaps separate.
                foreach (int t in fan)
                    for (int k = 0; k < 3; k++)
                        if (T[3 * t + k] == v)
                            foreach (int p in new[] { T[3 * t + (k + 1) % 3], T[3 * t + (k + 2) % 3] })
                            {
                                long key = EKey(v, p);
                                if (cut.Contains(key)) continue;
                                foreach (int u in edges[key])
                                    if (u != t && parent.ContainsKey(u)) parent[Dec(u)] = Dec(t);
                            }
                // The first group keeps v, and each further group gets a new copy. Example: a
                // vertex inside a cut path has two cut edges, two sectors and one copy.
                var domains = fan.GroupBy(Dec).ToList();
                for (int d = 1; d < domains.Count; d++)
                {
                    int dup = pos.Count;
                    pos.Add(pos[v]);
                    origin.Add(v);
                    // T is read and T2 written, so later vertices still see the original indices
                    // when their fans are grouped.
                    foreach (int t in domains[d])
                        for (int k = 0; k < 3; k++)
                            if (T[3 * t + k] == v) T2[3 * t + k] = dup;
                }
            }
            return T2;
        }

        private static List<int[]> OutlineLoops(int[] T)
        {
            // Border edges are those with a single triangle in this triangle array, which includes
            // both sides of each cut.
            var edges = EdgeMap(T);
            var next = new Dictionary<int, int>();
            foreach (var kv in edges)
                if (kv.Value.Count == 1)
                {
                    int t = kv.Value[0];
                    int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFF);
                    // next follows the direction the border triangle runs the edge, so every loop
                    // keeps the mesh orientation.
                    if (HasDirectedEdge(T, t, a, b)) next[a] = b; else next[b] = a;
                }
            var loops = new List<int[]>();
            var done = new HashSet<int>();
            foreach (int start in next.Keys)
            {
                if (done.Contains(start)) continue;
                var loop = new List<int>();
                int v = start;
                // The walk stops at a visited vertex or at a vertex with no successor.
                while (!done.Contains(v) && next.ContainsKey(v))
                {
                    done.Add(v);
                    loop.Add(v);
                    v = next[v];
                }
                // Walks shorter than three vertices cannot bound an area and are dropped.
                if (loop.Count >= 3) loops.Add(loop.ToArray());
            }
            return loops;
        }
        #endregion

        public static long Hash(IList<double[]> data)
        {
            unchecked
            {
                // An FNV-1a-style 64-bit hash with the standard offset basis and prime, applied to
                // whole 64-bit words instead of bytes.
                long h = (long)0xcbf29ce484222325;
                foreach (var a in data)
                {
                    // Mixing in each array's length makes the same values split differently across
                    // faces hash differently.
                    h = (h ^ a.Length) * 0x100000001b3;
                    foreach (double d in a) h = (h ^ BitConverter.DoubleToInt64Bits(d)) * 0x100000001b3;
                }
                return h;
            }
        }
    }
}
