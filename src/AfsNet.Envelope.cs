/*
 * Solves a symmetric system whose unknowns sit three per point at index 3p + c, using a Cholesky
 * factor stored in variable-band (envelope) form. Factor is the entry point. It either hands the
 * whole job to SplitFactor, or orders the points with Rcm and factorises one envelope itself.
 * After construction, Solve reuses that factor for any right-hand side. SplitFactor puts points
 * with no cross-coordinate entries into three independent Env blocks, forward-solves their
 * coupling columns once, and factorises the dense Schur complement of the coupled unknowns as one
 * more Env. Both paths add the same diagonal shift and pivot floor, factor rows in blocks whose
 * first phase may run in parallel, and add elapsed time to Times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    #region Surface modelling engine

    public static partial class AfsNet
    {
        internal sealed partial class RowMap
        {
            public partial struct Enumerator
            {
                public KeyValuePair<int, double> Current
                {
                    // Builds the pair from position _i of the parallel _keys and _vals arrays of
                    // _m.
                    get { return new KeyValuePair<int, double>(_m._keys[_i], _m._vals[_i]); }
                }
            }
        }

        // =====================================================================
        #region The section solve

        private struct Term
        {
            public int G;
            public Vec3 C;

            public Term(int g, Vec3 c)
            {
                G = g;
                C = c;
            }
        }

        private sealed class Model
        {
            public Layout Lay;
            public int N;
            public double[] Knots;
            public double G2Resid;
            public int[][,] Map;
            public int[] VertexPoint, EdgeFirst;
            public int Unknowns;
            public Sys Static;
            public Vec3[] ShapeP, ShapeN;
            public List<Vec3> Pos = new List<Vec3>();
            public List<int> Free = new List<int>();
            public int MaxPasses = 2;
            public readonly Dictionary<(int, long, int), (int, int, double)[]> AcrossCache
                = new Dictionary<(int, long, int), (int, int, double)[]>();
        }

        // Points whose x, y and z never meet in the system are solved as three independent
        // blocks; the coupled points are eliminated through a dense Schur complement.
        private sealed class SplitFactor
        {
            private readonly int _points;
            /// <summary>
            /// Per point, its position among the uncoupled points in the Rcm order shared by all
            /// three blocks, or -1 for a coupled point.
            /// </summary>
            private readonly int[] _ipos;
            /// <summary>
            /// Per point, the first of three consecutive x, y, z indices in the coupled system, or
            /// -1 for an uncoupled point; coupled points take slots in ascending point order.
            /// </summary>
            private readonly int[] _cpos;
            private readonly int _ni;
            private readonly int _nc;
            private readonly Env _s;
            private readonly int[] _cCoord;
            /// <summary>
            /// For coupled unknown k, the inverse factor of block _cCoord[k] applied to its
            /// coupling column, kept only from row _zFrom[k] on because earlier rows stay zero.
            /// </summary>
            private readonly double[][] _z;
            private readonly int[] _zFrom;
            /// <summary>
            /// One envelope factor per coordinate, each of size _ni, all in the same point order.
            /// </summary>
            private readonly Env[] _blocks = new Env[3];

            /// <summary>
            /// When false, Factor skips this class and factorises one envelope over all unknowns.
            /// </summary>
            public static bool Use = true;

            public SplitFactor(Sys sys, int points)
            {
                _points = points;
                int n = 3 * points;
                var coupled = new bool[points];
                double trace = 0d;
                // Unknown r belongs to point r / 3 and coordinate r % 3. Any entry joining two
                // different coordinates marks both of its points as coupled. The diagonal sum sets
                // the shift below.
                for (int r = 0; r < n; r++)
                    foreach (KeyValuePair<int, double> kv in sys.Rows[r])
                    {
                        if (r % 3 != kv.Key % 3)
                        {
                            coupled[r / 3] = true;
                            coupled[kv.Key / 3] = true;
                        }
                        if (r == kv.Key) trace += kv.Value;
                    }
                // The shift is 1e-13 times the mean diagonal; with n = 6 and trace 12 it is 2e-13.
                // It is added to every pivot of all four factors.
                double eps = 1e-13 * trace / n;

                int[] inner = Enumerable.Range(0, points).Where(p => !coupled[p]).ToArray();
                _ni = inner.Length;
                var local = new int[points];
                for (int p = 0; p < points; p++) local[p] = -1;
                for (int k = 0; k < _ni; k++) local[inner[k]] = k;

                var adj = new HashSet<int>[_ni];
                for (int k = 0; k < _ni; k++) adj[k] = new HashSet<int>();
                // Builds the point graph of uncoupled points from x rows only. An uncoupled point
                // has no cross-coordinate entries, so its x row holds only x-x links. The
                // resulting order is also used for the y and z blocks.
                for (int r = 0; r < n; r += 3)
                {
                    int u = local[r / 3];
                    if (u < 0) continue;
                    foreach (KeyValuePair<int, double> kv in sys.Rows[r])
                    {
                        int w = local[kv.Key / 3];
                        if (w >= 0 && w != u)
                        {
                            adj[u].Add(w);
                            adj[w].Add(u);
                        }
                    }
                }
                // order[k] is the local index of the inner point placed at block position k; _ipos
                // below inverts this through inner.
                int[] order = _ni > 0 ? Rcm(adj) : new int[0];

                _ipos = new int[points];
                for (int p = 0; p < points; p++) _ipos[p] = -1;
                for (int k = 0; k < _ni; k++) _ipos[inner[order[k]]] = k;

                // Example: if only points 1 and 4 are coupled, _cpos[1] = 0, _cpos[4] = 3 and _nc
                // = 6.
                _cpos = new int[points];
                int next = 0;
                for (int p = 0; p < points; p++)
                {
                    _cpos[p] = -1;
                    if (coupled[p])
                    {
                        _cpos[p] = next;
                        next += 3;
                    }
                }
                _nc = next;
                _cCoord = new int[_nc];
                // Each coupled point's three slots start at a multiple of 3, so coupled unknown k
                // has coordinate k % 3.
                for (int k = 0; k < _nc; k++) _cCoord[k] = k % 3;

                var blockEntries = new List<(int, int, double)>[3];
                for (int c = 0; c < 3; c++) blockEntries[c] = new List<(int, int, double)>();
                var bcol = new List<(int, double)>[_nc];
                for (int k = 0; k < _nc; k++) bcol[k] = new List<(int, double)>();
                var coupledEntries = new List<(int, int, double)>();
                // Sorts each entry by whether its row and column points are inner. Inner-inner
                // entries go to the block of the row coordinate, which equals the column
                // coordinate since inner points have no cross links. Inner-coupled entries go to
                // the coupled unknown's coupling column, whichever side the coupled unknown is on.
                // Coupled-coupled entries seed the Schur matrix.
                for (int r = 0; r < n; r++)
                {
                    int pr = r / 3, cr = r % 3;
                    foreach (KeyValuePair<int, double> kv in sys.Rows[r])
                    {
                        int pc = kv.Key / 3, cc = kv.Key % 3;
                        double v = kv.Value;
                        bool rowInner = _ipos[pr] >= 0, colInner = _ipos[pc] >= 0;
                        if (rowInner && colInner) blockEntries[cr].Add((_ipos[pr], _ipos[pc], v));
                        else if (rowInner) bcol[_cpos[pc] + cc].Add((_ipos[pr], v));
                        else if (colInner) bcol[_cpos[pr] + cr].Add((_ipos[pc], v));
                        else coupledEntries.Add((_cpos[pr] + cr, _cpos[pc] + cc, v));
                    }
                }

                // The blocks are built first so their largest diagonals are known. One common
                // scale then gives all three blocks the same pivot floor.
                for (int c = 0; c < 3; c++) _blocks[c] = new Env(_ni, blockEntries[c], eps, null);
                double scale = 0d;
                for (int c = 0; c < 3; c++) scale = Math.Max(scale, _blocks[c].Scale);
                for (int c = 0; c < 3; c++) _blocks[c].Factorise(scale);

                // Each z is the forward solve of one coupling column. Rows above the column's
                // first nonzero stay zero in a forward solve, so work and storage start at top.
                // With entries at block rows 5 and 9 and _ni = 12, top = 5 and z has 7 slots.
                _z = new double[_nc][];
                _zFrom = new int[_nc];
                Parallel.For(0, _nc, k =>
                {
                    List<(int, double)> col = bcol[k];
                    if (col.Count == 0)
                    {
                        // An empty column gets _zFrom = _ni and an empty z, so every later overlap
                        // length is zero.
                        _zFrom[k] = _ni;
                        _z[k] = new double[0];
                        return;
                    }
                    int top = col.Min(e => e.Item1);
                    var z = new double[_ni - top];
                    foreach (var (row, val) in col) z[row - top] += val;
                    _blocks[_cCoord[k]].ForwardFrom(z, top);
                    _zFrom[k] = top;
                    _z[k] = z;
                });

                // S starts as the dense lower triangle of the coupled-coupled entries. Each entry
                // lands at (max, min), so either orientation of a symmetric pair reaches the same
                // slot.
                var S = new double[_nc][];
                for (int k = 0; k < _nc; k++) S[k] = new double[k + 1];
                foreach (var (r, c, v) in coupledEntries)
                    S[Math.Max(r, c)][Math.Min(r, c)] += v;

                // Subtracts z_i·z_j, which equals the coupling columns' product through the
                // inverse block, to form the Schur complement. j steps by 3 from _cCoord[i], so
                // only same-coordinate unknowns are paired; different coordinates sit in different
                // blocks and share no term. Each iteration writes only row S[i], so rows run in
                // parallel. The dot starts at the later of the two stored starts.
                Parallel.For(0, _nc, i =>
                {
                    double[] zi = _z[i];
                    int fi = _zFrom[i];
                    for (int j = _cCoord[i]; j <= i; j += 3)
                    {
                        int fj = _zFrom[j];
                        int from = Math.Max(fi, fj);
                        int len = _ni - from;
                        if (len > 0) S[i][j] -= Factor.DotOf(zi, from - fi, _z[j], from - fj, len);
                    }
                });

                // Zero off-diagonals are dropped but every diagonal is kept, so Env has a pivot
                // for each coupled unknown even if it is zero before the shift.
                var schur = new List<(int, int, double)>();
                for (int i = 0; i < _nc; i++)
                    for (int j = 0; j <= i; j++)
                        if (S[i][j] != 0d || i == j) schur.Add((i, j, S[i][j]));
                _s = new Env(_nc, schur, eps, null);
                // The Schur factor's pivot floor uses the larger of the block scale and its own
                // largest diagonal.
                _s.Factorise(Math.Max(scale, _s.Scale));
            }

            public double[] Solve(double[] b)
            {
                int n = 3 * _points;
                var y = new double[3][];
                for (int c = 0; c < 3; c++) y[c] = new double[_ni];
                var d = new double[_nc];
                // Splits b by point: inner values go into the three coordinate vectors at their
                // block positions, and coupled values go into d at their Schur slots.
                for (int p = 0; p < _points; p++)
                {
                    if (_ipos[p] >= 0)
                        for (int c = 0; c < 3; c++) y[c][_ipos[p]] = b[3 * p + c];
                    else
                        for (int c = 0; c < 3; c++) d[_cpos[p] + c] = b[3 * p + c];
                }

                // Forward-solves each block's right-hand side. The three blocks share no data, so
                // they run in parallel.
                Parallel.For(0, 3, a => _blocks[a].ForwardFrom(y[a], 0));
                // Subtracts z_k·y from each coupled value, which reduces the coupled right-hand
                // side by the inner part's contribution. The two Schur solves then leave the
                // coupled unknowns in d.
                for (int k = 0; k < _nc; k++)
                {
                    int from = _zFrom[k];
                    int len = _ni - from;
                    if (len > 0) d[k] -= Factor.DotOf(_z[k], 0, y[_cCoord[k]], from, len);
                }
                _s.ForwardFrom(d, 0);
                _s.Backward(d);
                // Removes the coupled unknowns' effect from the forward-solved inner values using
                // the stored z columns; back substitution then yields the inner unknowns.
                for (int k = 0; k < _nc; k++)
                {
                    double[] z = _z[k];
                    double[] yc = y[_cCoord[k]];
                    int from = _zFrom[k];
                    double dk = d[k];
                    for (int r = 0; r < z.Length; r++) yc[from + r] -= z[r] * dk;
                }
                Parallel.For(0, 3, a => _blocks[a].Backward(y[a]));

                // Reassembles the result in the original 3p + c order.
                var x = new double[n];
                for (int p = 0; p < _points; p++)
                {
                    if (_ipos[p] >= 0)
                        for (int c = 0; c < 3; c++) x[3 * p + c] = y[c][_ipos[p]];
                    else
                        for (int c = 0; c < 3; c++) x[3 * p + c] = d[_cpos[p] + c];
                }
                return x;
            }
        }

        // Envelope (variable-band) Cholesky factor of a symmetric matrix given as entries.
        private sealed class Env
        {
            private readonly int _n;
            /// <summary>
            /// Row i stores columns _first[i]..i of the lower factor in _L[i], diagonal last.
            /// Entries (5,2) and (5,4) give _first[5] = 2 and a row of four values.
            /// </summary>
            private readonly int[] _first;
            private readonly double[][] _L;
            /// <summary>
            /// Largest absolute diagonal after the shift, read by callers to pick a common pivot
            /// floor.
            /// </summary>
            public double Scale;

            public Env(int n, List<(int, int, double)> entries, double eps, object unused)
            {
                _n = n;
                _first = new int[n];
                for (int i = 0; i < n; i++) _first[i] = i;
                // Each row's envelope is set by its leftmost entry, so zeros inside it are stored
                // and can fill during factorisation.
                foreach (var (r, c, _) in entries)
                {
                    int hi = Math.Max(r, c), lo = Math.Min(r, c);
                    if (lo < _first[hi]) _first[hi] = lo;
                }
                _L = new double[n][];
                for (int i = 0; i < n; i++) _L[i] = new double[i - _first[i] + 1];
                // Each entry is added at (max, min), so duplicates of a position are summed.
                foreach (var (r, c, v) in entries)
                {
                    int hi = Math.Max(r, c), lo = Math.Min(r, c);
                    _L[hi][lo - _first[hi]] += v;
                }
                for (int i = 0; i < n; i++)
                {
                    _L[i][i - _first[i]] += eps;
                    Scale = Math.Max(Scale, Math.Abs(_L[i][i - _first[i]]));
                }
            }

            /// <summary>
            /// Overwrites the stored matrix with its Cholesky factor in place; scale sets the pivot
            /// floor.
            /// </summary>
            public void Factorise(double scale)
            {
                double[][] L = _L;
                int[] first = _first;

                // Computes row i's factor entries for columns from..to. Each entry is the stored
                // value minus the dot of rows i and c over the columns both rows store, divided by
                // row c's pivot. At c = i the result becomes the pivot. A square-root argument at
                // or below 1e-14 * scale is raised to that value, so zero or negative values never
                // give NaN.
                void Row(int i, int from, int to)
                {
                    double[] li = L[i];
                    int fi = first[i];
                    for (int c = Math.Max(fi, from); c <= to; c++)
                    {
                        double[] lc = L[c];
                        int fc = first[c];
                        int f = Math.Max(fi, fc);
                        double g = li[c - fi] - Factor.DotOf(li, f - fi, lc, f - fc, c - f);
                        if (c < i) li[c - fi] = g / lc[c - fc];
                        else li[i - fi] = Math.Sqrt(g <= 1e-14 * scale ? 1e-14 * scale : g);
                    }
                }

                // Rows go in blocks of Factor.FactorBlock. Columns before the block need only
                // finished rows, so that phase may run in parallel. Columns inside the block need
                // earlier rows of the same block, so that phase runs in row order. With a block of
                // 32, rows 32..63 first take columns 0..31 in parallel, then columns 32..k. For
                // the first block, phase one is an empty range.
                int block = Factor.FactorBlock;
                int start = 0;
                while (start < _n)
                {
                    int end = Math.Min(_n, start + block);
                    int b0 = start;
                    if (Factor.FactorParallel && start > 0)
                        Parallel.For(start, end, k => Row(k, 0, b0 - 1));
                    else
                        for (int k = start; k < end; k++) Row(k, 0, b0 - 1);
                    for (int k = start; k < end; k++) Row(k, b0, k);
                    start += block;
                }
            }

            /// <summary>
            /// Solves L y = b for rows from..n-1 in place, with y[0] standing for row from and
            /// earlier rows taken as zero; with from = 5, y[0] is row 5. Called with 0, it is a
            /// plain forward solve.
            /// </summary>
            public void ForwardFrom(double[] y, int from)
            {
                for (int i = from; i < _n; i++)
                {
                    double[] li = _L[i];
                    int c = Math.Max(_first[i], from);
                    int len = i - c;
                    double s = len > 0 ? Factor.DotOf(li, c - _first[i], y, c - from, len) : 0d;
                    y[i - from] = (y[i - from] - s) / li[i - _first[i]];
                }
            }

            /// <summary>
            /// Solves the transposed system in place by columns: once x_i is known, its share is
            /// subtracted from the earlier entries covered by row i's envelope.
            /// </summary>
            public void Backward(double[] y)
            {
                for (int i = _n - 1; i >= 0; i--)
                {
                    double[] li = _L[i];
                    int f = _first[i];
                    double v = y[i] / li[i - f];
                    y[i] = v;
                    for (int k = 0; k < i - f; k++) y[f + k] -= li[k] * v;
                }
            }
        }

        /// <summary>
        /// Cholesky factor of the whole system, either delegated to SplitFactor or held as one
        /// envelope over unknowns reordered by point.
        /// </summary>
        private sealed class Factor
        {
            private readonly int _n;
            private readonly int[] _inv;
            private readonly int[] _first;
            private readonly double[][] _L;
            private readonly SplitFactor _split;

            /// <summary>
            /// Shared with Env: FactorParallel enables the parallel phase, and FactorBlock sets the
            /// rows per block.
            /// </summary>
            public static bool FactorParallel = true;
            public static int FactorBlock = 32;

            public Factor(Sys sys, int points)
            {
                double t0 = Clock.Elapsed.TotalSeconds;
                // On the split path nothing else is built, the other fields stay unset, and Solve
                // delegates. Its time goes into the same numeric total as the envelope path.
                if (SplitFactor.Use)
                {
                    _split = new SplitFactor(sys, points);
                    Times["factor numeric"] = (Times.TryGetValue("factor numeric", out double splitPrior) ? splitPrior : 0d)
                                              + Clock.Elapsed.TotalSeconds - t0;
                    return;
                }
                _n = 3 * points;

                // Diagnostic count only, printing how many points have cross-coordinate entries
                // and how many entries link coordinates. It does not change the factor.
                if (StructureTrace)
                {
                    var coupled = new bool[points];
                    long entries = 0L, across = 0L;
                    for (int r = 0; r < sys.Rows.Length; r++)
                        foreach (KeyValuePair<int, double> kv in sys.Rows[r])
                        {
                            entries++;
                            if (r % 3 != kv.Key % 3)
                            {
                                coupled[r / 3] = true;
                                coupled[kv.Key / 3] = true;
                                across++;
                            }
                        }
                    Console.WriteLine(string.Format(
                        "      structure: {0} points, {1} with x / y / z coupled ({2:0}%), {3} of {4} entries across coordinates",
                        points, coupled.Count(x => x), 100d * coupled.Count(x => x) / points, across, entries));
                }

                // The point graph uses all rows and coordinates, so each point is ordered as a
                // unit.
                var adj = new HashSet<int>[points];
                for (int p = 0; p < points; p++) adj[p] = new HashSet<int>();
                double trace = 0d;
                for (int r = 0; r < sys.Rows.Length; r++)
                    foreach (KeyValuePair<int, double> kv in sys.Rows[r])
                    {
                        int pr = r / 3, pc = kv.Key / 3;
                        if (pr != pc)
                        {
                            adj[pr].Add(pc);
                            adj[pc].Add(pr);
                        }
                        if (r == kv.Key) trace += kv.Value;
                    }
                int[] order = Rcm(adj);
                var rank = new int[points];
                for (int k = 0; k < points; k++) rank[order[k]] = k;
                _inv = new int[_n];
                // _inv maps an original unknown to its permuted index and keeps a point's three
                // coordinates together: if point 2 has rank 0, unknowns 6, 7 and 8 map to 0, 1 and
                // 2.
                for (int k = 0; k < _n; k++) _inv[k] = 3 * rank[k / 3] + k % 3;

                _first = new int[_n];
                for (int k = 0; k < _n; k++) _first[k] = k;
                // The envelope is measured in permuted indices, so the Rcm order narrows it.
                for (int r = 0; r < sys.Rows.Length; r++)
                    foreach (int c in sys.Rows[r].Keys)
                    {
                        int ri = _inv[r], ci = _inv[c];
                        int hi = Math.Max(ri, ci), lo = Math.Min(ri, ci);
                        if (lo < _first[hi]) _first[hi] = lo;
                    }
                _L = new double[_n][];
                for (int k = 0; k < _n; k++) _L[k] = new double[k - _first[k] + 1];
                for (int r = 0; r < sys.Rows.Length; r++)
                    foreach (KeyValuePair<int, double> kv in sys.Rows[r])
                    {
                        int ri = _inv[r], ci = _inv[kv.Key];
                        int hi = Math.Max(ri, ci), lo = Math.Min(ri, ci);
                        _L[hi][lo - _first[hi]] += kv.Value;
                    }
                // Timings add to earlier totals instead of replacing them.
                Times["factor setup"] = (Times.TryGetValue("factor setup", out double setupPrior) ? setupPrior : 0d)
                                        + Clock.Elapsed.TotalSeconds - t0;

                t0 = Clock.Elapsed.TotalSeconds;
                long envelope = 0L;
                // Counts stored factor entries; the total is added in millions.
                for (int k = 0; k < _n; k++) envelope += k - _first[k] + 1;
                Times["envelope M"] = (Times.TryGetValue("envelope M", out double envPrior) ? envPrior : 0d) + envelope / 1e6;

                // Uses the same shift and scale rule as the split path.
                double eps = 1e-13 * trace / _n;
                double scale = 0d;
                for (int k = 0; k < _n; k++)
                {
                    _L[k][k - _first[k]] += eps;
                    scale = Math.Max(scale, Math.Abs(_L[k][k - _first[k]]));
                }

                double[][] L = _L;
                int[] first = _first;

                // Same row step as in Env, calling Dot directly.
                void Row(int i, int from, int to)
                {
                    double[] li = L[i];
                    int fi = first[i];
                    for (int c = Math.Max(fi, from); c <= to; c++)
                    {
                        double[] lc = L[c];
                        int fc = first[c];
                        int f = Math.Max(fi, fc);
                        double g = li[c - fi] - Dot(li, f - fi, lc, f - fc, c - f);
                        if (c < i) li[c - fi] = g / lc[c - fc];
                        else li[i - fi] = Math.Sqrt(g <= 1e-14 * scale ? 1e-14 * scale : g);
                    }
                }

                int block = FactorBlock;
                int start = 0;
                while (start < _n)
                {
                    int end = Math.Min(_n, start + block);
                    int b0 = start;
                    if (FactorParallel && start > 0)
                        Parallel.For(start, end, k => Row(k, 0, b0 - 1));
                    else
                        for (int k = start; k < end; k++) Row(k, 0, b0 - 1);
                    for (int k = start; k < end; k++) Row(k, b0, k);
                    start += block;
                }
                Times["factor numeric"] = (Times.TryGetValue("factor numeric", out double numericPrior) ? numericPrior : 0d)
                                          + Clock.Elapsed.TotalSeconds - t0;
            }

            /// <summary>
            /// Gives SplitFactor and Env access to the private Dot.
            /// </summary>
            internal static double DotOf(double[] x, int xo, double[] y, int yo, int len)
            {
                return Dot(x, xo, y, yo, len);
            }

            /// <summary>
            /// Keeps four separate partial sums, plus a tail loop for the remaining one to three
            /// products. A len of zero or less returns 0. Because the addition order differs from a
            /// plain loop, the last bits of the result can differ.
            /// </summary>
            private static double Dot(double[] x, int xo, double[] y, int yo, int len)
            {
                double s0 = 0d, s1 = 0d, s2 = 0d, s3 = 0d;
                int i = 0;
                for (; i + 3 < len; i += 4)
                {
                    s0 += x[xo + i] * y[yo + i];
                    s1 += x[xo + i + 1] * y[yo + i + 1];
                    s2 += x[xo + i + 2] * y[yo + i + 2];
                    s3 += x[xo + i + 3] * y[yo + i + 3];
                }
                for (; i < len; i++) s0 += x[xo + i] * y[yo + i];
                return s0 + s1 + (s2 + s3);
            }

            public double[] Solve(double[] b)
            {
                if (_split != null) return _split.Solve(b);

                // Permutes b into factor order, forward-solves, back-solves with the transpose
                // (its update unrolled by four), then permutes back.
                var a = new double[_n];
                for (int k = 0; k < _n; k++) a[_inv[k]] = b[k];
                for (int i = 0; i < _n; i++)
                {
                    double[] li = _L[i];
                    int f = _first[i];
                    // li[0] holds column f, so the dot pairs it with a[f].
                    a[i] = (a[i] - Dot(li, 0, a, f, i - f)) / li[i - f];
                }
                for (int i = _n - 1; i >= 0; i--)
                {
                    double[] li = _L[i];
                    int f = _first[i];
                    double v = a[i] / li[i - f];
                    a[i] = v;
                    int len = i - f;
                    int k = 0;
                    for (; k + 3 < len; k += 4)
                    {
                        a[f + k] -= li[k] * v;
                        a[f + k + 1] -= li[k + 1] * v;
                        a[f + k + 2] -= li[k + 2] * v;
                        a[f + k + 3] -= li[k + 3] * v;
                    }
                    for (; k < len; k++) a[f + k] -= li[k] * v;
                }
                var x = new double[_n];
                for (int k = 0; k < _n; k++) x[k] = a[_inv[k]];
                return x;
            }
        }

        #endregion
    }

    #endregion
}
