/*
 * Fits the fill surface by solving a symmetric banded system and then measures the result. Band
 * matrices store the lower triangle row by row: row i has B+1 slots, where slot 0 is the diagonal
 * and slot d holds entry (i, i−d). FactorByColumns or FactorBlocked turns a clone of that storage
 * into a Cholesky factor with the same layout, so H itself stays intact for residuals. SolveBand
 * then substitutes with that factor and optionally refines the solution. Derivs and
 * NormalCurvature evaluate the degree-5 surface, and Measure uses them to fill the result's span,
 * corner and join statistics and its FailUv/FailMiss lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    public static partial class AfsSolver
    {
        
        /// <summary>
        /// Diagnostic only: it writes one summary line per call to StructureLog and never changes
        /// H. Unknowns are read as x/y/z triples, one triple per control point.
        /// </summary>
        static void Structure(Band H, int nu, int nv)
        {
            // Runs only when logging is switched on and the system has at least StructureFrom
            // unknowns.
            if (StructureLog == null || H.N < StructureFrom) return;

            // nn is the number of points. Entry (i, j) with i−B ≤ j ≤ i sits at A[i·w + i − j].
            int n = H.N, B = H.B, w = B + 1, nn = n / 3;
            var tied = new bool[nn];
            long entriesInBand = 0, off = 0;
            for (int i = 0; i < n; i++)
                for (int j = System.Math.Max(0, i - B); j <= i; j++)
                    if (H.A[(long)i * w + i - j] != 0)
                    {
                        entriesInBand++;
                        // An entry is mixed when it couples two different coordinates, for example
                        // x of one point with y of another. Both points are then marked as tied.
                        if (i % 3 != j % 3) { off++; tied[i / 3] = true; tied[j / 3] = true; }
                    }
            int nt = tied.Count(v => v);

            var dump = Environment.GetEnvironmentVariable("SWPM_AFS_STRUCT_DUMP");
            // A dump is written only for a system larger than any dumped so far, so each later
            // file overwrites the last with a bigger case.
            lock (StructureLog)
            if (dump != null && dump.Length > 0 && n > _dumped)
            {
                _dumped = n;
                using (var fs = new BinaryWriter(File.Create(dump)))
                {
                    // File layout, all as Int32: nu, nv and n, then for each row its count of
                    // non-zero lower-band entries followed by their column indices.
                    fs.Write(nu); fs.Write(nv); fs.Write(n);
                    for (int i = 0; i < n; i++)
                    {
                        long r = i * (long)w;
                        int lo = System.Math.Max(0, i - B), cnt = 0;
                        for (int j = lo; j <= i; j++) if (H.A[r + i - j] != 0) cnt++;
                        fs.Write(cnt);
                        for (int j = lo; j <= i; j++) if (H.A[r + i - j] != 0) fs.Write(j);
                    }
                }
            }

            
            // For pairs of untied points within B/3 points of each other, compares the x-x, y-y
            // and z-z couplings, which share the offset i − j.
            double worst2 = 0; long pairs2 = 0;
            for (int a = 0; a < nn; a++) if (!tied[a])
                for (int b = System.Math.Max(0, a - B / 3); b <= a; b++) if (!tied[b])
                {
                    
                    var i = 3 * a; var j = 3 * b;
                    // Pairs at offset i − j greater than B − 2 are skipped.
                    if (i - j > B - 2) continue;
                    double xx = H.A[(long)i * w + i - j], yy = H.A[(long)(i + 1) * w + i + 1 - j - 1], zz = H.A[(long)(i + 2) * w + i + 2 - j - 2];
                    double m = System.Math.Max(System.Math.Abs(xx), System.Math.Max(System.Math.Abs(yy), System.Math.Abs(zz)));
                    if (m == 0) continue;
                    pairs2++;
                    // Relative spread of the three components: xx=2, yy=2.1, zz=1.9 give max(0.1,
                    // 0.1)/2.1 ≈ 0.048.
                    worst2 = System.Math.Max(worst2, System.Math.Max(System.Math.Abs(xx - yy), System.Math.Abs(xx - zz)) / m);
                }
            System.Array.IndexOf(tied, true);
            System.Array.LastIndexOf(tied, true);

            
            // These are rough operation counts. The current factor scales as n·B²; a solve
            // restricted to untied points would scale as (nn−nt)·(B/3)²; the tied points are
            // priced as a dense block plus their coupling to the rest.
            double today = (double)n * B * B, inner = (nn - nt) * (B / 3.0) * (B / 3.0);
            double tiedN = 3.0 * nt; double dense = tiedN * tiedN * tiedN / 3.0 + tiedN * (nn - nt) * (B / 3.0) * 3.0;

            // The log is locked because several solves may report at once.
            lock (StructureLog)
                StructureLog.Add(FormattableString.Invariant($"{nu} x {nv}: {n} unknowns, band {B}; non-zero in the band {100.0 * entriesInBand / ((double)n * w):0.#} %; ") +
                    FormattableString.Invariant($"tied points {nt} of {nn} ({100.0 * nt / nn:0.#} %), mixed entries {off}; the other points' x / y / z blocks differ by at most {worst2:0.##e0} of their size ({pairs2} entries); ") +
                    FormattableString.Invariant($"work: today {today:0.##e0}, inner system {inner:0.##e0}, tied points on top (dense) {dense:0.##e0}"));
        }

        
        
        /// <summary>
        /// Band Cholesky that completes one column k of the factor per outer step. The diagonal
        /// uses row k's earlier entries, then every row below within the band gets its entry in
        /// column k. It throws as soon as a pivot is not positive.
        /// </summary>
        static double[] FactorByColumns(Band H)
        {
            int n = H.N, B = H.B, w = B + 1;
            // The input is cloned so that H keeps the original matrix for the residuals in
            // SolveBand.
            var A = (double[])H.A.Clone();
            for (int k = 0; k < n; k++)
            {
                long rk = (long)k * w;
                int loK = k - System.Math.Max(0, k - B);
                // L[k,k]² = A[k,k] − Σ L[k,j]² over the loK columns to the left that are still
                // inside the band.
                double s = A[rk] - Dot(A, rk + 1, A, rk + 1, loK);
                if (s <= 0) throw new InvalidOperationException("The fill system is not positive definite.");
                double ljj = System.Math.Sqrt(s);
                A[rk] = ljj;
                int hi = System.Math.Min(n - 1, k + B);
                int kk = k;
                // Each row i writes only its own (i, k) slot. It reads row k, which is finished,
                // and its own earlier columns, which were done in earlier steps, so the rows run
                // in parallel.
                Parallel.For(k + 1, hi + 1, i =>
                {
                    long ri = (long)i * w;
                    // d counts the shared earlier columns; row i has nothing left of column i − B.
                    // Example: B=4, i=7, k=5 gives max(0,3)=3, so d=2 (columns 3 and 4).
                    int d = kk - System.Math.Max(0, i - B);
                    A[ri + i - kk] = (A[ri + i - kk] - Dot(A, ri + i - kk + 1, A, rk + 1, d)) / ljj;
                });
            }
            return A;
        }

        
        /// <summary>
        /// Blocked right-looking Cholesky. Each block of bk columns is factored using only its own
        /// columns, then its panel rows below are solved. After that, the block's contribution is
        /// subtracted from every later entry it touches. This keeps the invariant that, at the
        /// start of a block, all entries in columns ≥ k0 already have every earlier column removed.
        /// </summary>
        static double[] FactorBlocked(Band H)
        {
            bool vec = _lanes && AfsKernel.Vectors;

            int n = H.N, B = H.B, w = B + 1;
            // In lanes mode the block width is capped at B and at FactorBlockLanes; otherwise
            // FactorBlock is used. The width is always at least 1.
            int bk = System.Math.Max(1, _lanes ? System.Math.Min(FactorBlockLanes, System.Math.Max(1, B)) : FactorBlock);
            var A = (double[])H.A.Clone();
            // The packed buffer holds at most min(B, n) panel rows of bk values. That is enough,
            // because hi − k1 + 1 ≤ B.
            var pack = (PackedUpdate | _lanes) ? new double[(long)System.Math.Min(B, n) * bk] : null;

            for (int k0 = 0; k0 < n; k0 += bk)
            {
                int k1 = System.Math.Min(n, k0 + bk);
                
                // Within the diagonal block only columns k0..kk−1 are subtracted; earlier columns
                // were removed by the updates of previous blocks.
                for (int kk = k0; kk < k1; kk++)
                {
                    int dC = kk - k0;
                    double s = A[(long)kk * w] - Dot(A, (long)kk * w + 1, A, (long)kk * w + 1, dC);
                    if (s <= 0) throw new InvalidOperationException("The fill system is not positive definite.");
                    double ljj = System.Math.Sqrt(s);
                    A[(long)kk * w] = ljj;
                    for (int i = kk + 1; i < k1; i++)
                        A[(long)i * w + i - kk] = (A[(long)i * w + i - kk] - Dot(A, (long)i * w + i - kk + 1, A, (long)kk * w + 1, dC)) / ljj;
                }
                
                // Rows up to k1−1+B can still reach a column of this block; rows beyond that are
                // untouched.
                int hi = System.Math.Min(n - 1, k1 - 1 + B);
                if (hi >= k1)
                {
                    Parallel.For(k1, hi + 1, i =>
                    {
                        long ri = (long)i * w;
                        int lo = System.Math.Max(k0, i - B);
                        // Each panel entry L[i,kk] subtracts only the block columns from lo,
                        // because entries left of i − B lie outside the band.
                        for (int kk = lo; kk < k1; kk++)
                        {
                            long rk = (long)kk * w;
                            A[ri + i - kk] = (A[ri + i - kk] - Dot(A, ri + i - kk + 1, A, rk + 1, kk - lo)) / A[rk];
                        }
                    });
                    if (pack == null)
                    {
                        // Trailing update: A[i,j] −= Σ L[i,c]·L[j,c] over block columns c. Row j ≥
                        // i − B keeps every read offset within B, and each task writes only row i.
                        Parallel.For(k1, hi + 1, i =>
                        {
                            long ri = (long)i * w;
                            int lo = System.Math.Max(k0, i - B);
                            if (lo >= k1) return;
                            for (int j = System.Math.Max(k1, i - B); j <= i; j++)
                                A[ri + i - j] -= Dot(A, ri + i - k1 + 1, A, (long)j * w + j - k1 + 1, k1 - lo);
                        });
                    }
                    else
                    {
                        // Copies each panel row into pack row t, block columns in ascending order.
                        // Slots outside the band become 0, so the update dot products read
                        // contiguous memory without band checks.
                        int wd = k1 - k0; int kk0 = k0, kk1 = k1;
                        Parallel.For(0, hi - k1 + 1, t =>
                        {
                            int i = kk1 + t; long ri = (long)i * w;
                            long pt = (long)t * bk;
                            for (int c = 0; c < wd; c++)
                                pack[pt + c] = i - (kk0 + c) <= B ? A[ri + i - kk0 - c] : 0;
                        });
                        Parallel.For(0, hi - k1 + 1, t =>
                        {
                            int i = kk1 + t; long ri = (long)i * w;
                            int lo = System.Math.Max(kk0, i - B);
                            if (lo >= kk1) return;
                            // Same update as the unpacked branch; row j is panel row j − k1, so
                            // both operands come from pack.
                            for (int j = System.Math.Max(kk1, i - B); j <= i; j++)
                                A[ri + i - j] -= AfsKernel.Dot(pack, t * bk + lo - kk0, pack, (j - kk1) * bk + lo - kk0, kk1 - lo, vec);
                        });
                    }
                }
            }
            return A;
        }

        
        
        /// <summary>
        /// Smallest share of columns handed to one parallel task when BackLanes spreads a solved
        /// block backwards.
        /// </summary>
        const int Chunk = 64;

        
        
        
        /// <summary>
        /// Returns two dot products that share the first operand, both read from the one array a:
        /// d0 = a[ia..]·a[ib..] and d1 = a[ia..]·a[ic..]. It uses two accumulators each and handles
        /// an odd last element separately. The starts are cast to int, so they must fit.
        /// </summary>
        static void Dot2(double[] a, long ia, long ib, long ic, int count, out double d0, out double d1)
        {
            int x = (int)ia, y = (int)ib, z = (int)ic;
            double s0 = 0, s1 = 0, s2 = 0, s3 = 0;
            int q = 0;
            for (; q + 1 < count; q += 2)
            {
                double av = a[x + q], bv = a[x + q + 1];
                s0 += av * a[y + q]; s1 += bv * a[y + q + 1];
                s2 += av * a[z + q]; s3 += bv * a[z + q + 1];
            }
            if (q < count) { s0 += a[x + q] * a[y + q]; s2 += a[x + q] * a[z + q]; }
            d0 = s0 + s1; d1 = s2 + s3;
        }
        
        
        
        /// <summary>
        /// Dot product with four separate accumulators, returning 0 for a count of zero or less.
        /// The changed summation order can differ from a plain loop in the last bits. Offsets are
        /// cast to int.
        /// </summary>
        static double Dot(double[] a, long ia, double[] b, long ib, int count)
        {
            if (count <= 0) return 0;
            int x = (int)ia, y = (int)ib, i = 0;
            double s0 = 0, s1 = 0, s2 = 0, s3 = 0;
            for (; i + 3 < count; i += 4)
            {
                s0 += a[x + i] * b[y + i];
                s1 += a[x + i + 1] * b[y + i + 1];
                s2 += a[x + i + 2] * b[y + i + 2];
                s3 += a[x + i + 3] * b[y + i + 3];
            }
            for (; i < count; i++) s0 += a[x + i] * b[y + i];
            return s0 + s1 + (s2 + s3);
        }

        
        
        
        /// <summary>
        /// Solves L·Lᵀ·x = rhs with the band factor. The working vector z is kept reversed, with
        /// y_p at z[n−1−p]. Row kk's band slots 1..d run through columns kk−1, kk−2 and so on, so
        /// that same stretch of unknowns is ascending and contiguous in z. The kernels can
        /// therefore stream both operands.
        /// </summary>
        static double[] BackLanes(double[] rhs, double[] A, int n, int B)
        {
            int w = B + 1, bk = System.Math.Max(16, BackBlock);
            
            bool vec = AfsKernel.Vectors;
            
            // Parallel sections are used only when there are at least four blocks and the band
            // spans at least two blocks.
            bool par = n >= 4 * bk && B >= 2 * bk;
            var z = new double[n];
            var part = new double[bk];

            // Applies the solved unknowns of rows kb0..kb1−1 to the pending right-hand sides of
            // columns from..to−1. Each row p reaches no further left than p − B.
            void Spread(int kb0, int kb1, int from, int to)
            {
                for (int p = kb0; p < kb1; p++)
                {
                    // Example: B=10, p=25, from=12, to=20 give cnt = 20 − max(12, 15) = 5,
                    // covering columns 15..19.
                    int cnt = to - System.Math.Max(from, p - B);
                    if (cnt > 0) AfsKernel.Subtract(z[n - 1 - p], A, p * w + p - to + 1, z, n - to, cnt, vec);
                }
            }

            for (int k0 = 0; k0 < n; k0 += bk)
            {
                int k1 = System.Math.Min(n, k0 + bk);
                int kk0 = k0;
                // part holds each row's sum over columns solved in earlier blocks. Those values
                // are final, so the rows of the block can compute it independently.
                Action<int> before = kk =>
                {
                    int lo = System.Math.Max(0, kk - B);
                    part[kk - kk0] = kk0 > lo ? AfsKernel.Dot(A, kk * w + kk - kk0 + 1, z, n - kk0, kk0 - lo, vec) : 0;
                };
                // The first block has no earlier columns, so its partial sums are cleared instead
                // of computed.
                if (k0 == 0) System.Array.Clear(part, 0, bk);
                else if (par) Parallel.For(k0, k1, before);
                else for (int kk = k0; kk < k1; kk++) before(kk);
                for (int kk = k0; kk < k1; kk++)
                {
                    int rk = kk * w;
                    int d = kk - System.Math.Max(k0, kk - B);
                    // Forward step: y_kk = (rhs_kk − earlier-block part − in-block part) /
                    // L[kk,kk].
                    z[n - 1 - kk] = (rhs[kk] - part[kk - k0] - AfsKernel.Dot(A, rk + 1, z, n - kk, d, vec)) / A[rk];
                }
            }
            
            int workers = System.Math.Max(1, System.Environment.ProcessorCount);
            // Backward pass for Lᵀ, block by block from the end. Each solved x_kk is removed at
            // once from the pending values of its in-block columns. The whole block is then spread
            // to the up to B columns before it.
            for (int k1 = n; k1 > 0;)
            {
                int k0 = System.Math.Max(0, k1 - bk);
                for (int kk = k1 - 1; kk >= k0; kk--)
                {
                    int rk = kk * w; int n1 = n - 1 - kk, d = kk - System.Math.Max(k0, kk - B);
                    // By this point z[n1] has had every later unknown's contribution removed, so
                    // dividing by the diagonal gives x_kk.
                    double zz = z[n1] / A[rk]; z[n1] = zz;
                    AfsKernel.Subtract(zz, A, rk + 1, z, n - kk, d, vec);
                }
                // Columns below tlo are farther than B from every row of the block, so they need
                // no update.
                int tlo = System.Math.Max(0, k0 - B);
                if (k0 > tlo)
                {
                    int span = k0 - tlo;
                    // Tasks receive disjoint column ranges of about Chunk or more columns each, so
                    // their writes to z never overlap.
                    int chunks = par ? System.Math.Min(workers, System.Math.Max(1, span / Chunk)) : 1;
                    int kb1 = k1;
                    if (chunks <= 1) Spread(k0, k1, tlo, k0);
                    else Parallel.For(0, chunks, c =>
                    {
                        int a0 = tlo + span * c / chunks, a1 = tlo + span * (c + 1) / chunks;
                        if (a1 > a0) Spread(k0, kb1, a0, a1);
                    });
                }
                k1 = k0;
            }
            // Undoes the reversed layout, so the result is in natural order.
            System.Array.Reverse(z);
            return z;
        }

        /// <summary>
        /// A is the factor from FactorByColumns or FactorBlocked, and H is the original matrix.
        /// With cond, the solution is refined against cond's residual. Without cond, classic
        /// refinement against H is done Refinements times at most.
        /// </summary>
        static double[] SolveBand(Band H, double[] A, double[] g, Conditions cond = null)
        {
            int n = H.N, B = H.B, w = B + 1;

            
            double[] Back(double[] rhs)
            {
                
                // BackLanes uses int offsets, so it is chosen only when the factor is shorter than
                // int.MaxValue.
                if (_lanes && A.Length < int.MaxValue) return BackLanes(rhs, A, n, B);

                var y = (double[])rhs.Clone();
                // Forward substitution with L, on a copy so that g is left intact.
                for (int i = 0; i < n; i++)
                {
                    long r = i * (long)w;
                    int d = i - System.Math.Max(0, i - B);
                    double s = y[i];
                    for (int j = 1; j <= d; j++) s -= A[r + j] * y[i - j];
                    y[i] = s / A[r];
                }
                // Back substitution with Lᵀ column by column: each solved x_i is subtracted at
                // once from the up to B earlier entries.
                for (int i = n - 1; i >= 0; i--)
                {
                    long r = i * (long)w;
                    double v = y[i] / A[r];
                    y[i] = v;
                    int d = i - System.Math.Max(0, i - B);
                    for (int j = 1; j <= d; j++) y[i - j] -= A[r + j] * v;
                }
                return y;
            }

            using (Time("solve"))
            {
                var x = Back(g);

                if (cond != null)
                {
                    
                    // prev starts at MaxValue so that the first step is never rejected as not
                    // shrinking.
                    double first = 0, prev = double.MaxValue;
                    int at = 0;
                    for (; at < AccurateSteps; at++)
                    {
                        long tt0 = AccurateLog != null ? Stopwatch.GetTimestamp() : 0;
                        var r = cond.Residual(x);        
                        long tt1 = AccurateLog != null ? Stopwatch.GetTimestamp() : 0;
                        var d = Back(r);                 
                        if (AccurateLog != null)
                        {
                            System.Threading.Interlocked.Add(ref AccurateTicksResidual, tt1 - tt0);
                            System.Threading.Interlocked.Add(ref AccurateTicksBack, Stopwatch.GetTimestamp() - tt1);
                        }
                        double xm = 0, dm = 0;
                        for (int k = 0; k < n; k++) { xm = System.Math.Max(xm, System.Math.Abs(x[k])); dm = System.Math.Max(dm, System.Math.Abs(d[k])); }
                        double rel = xm > 0 ? dm / xm : 0;
                        if (at == 0) first = rel;
                        
                        // After AccurateMin steps, a correction that did not at least halve the
                        // previous one ends the loop before being applied. A NaN correction does
                        // the same.
                        if (double.IsNaN(rel) || (at >= AccurateMin && rel > 0.5 * prev)) break;
                        for (int k = 0; k < n; k++) x[k] += d[k];

                        
                        // Besides the plain bound, rel²/prev estimates the next correction under
                        // steady contraction. Example: prev 1e-4 and rel 1e-6 predict 1e-8.
                        bool converged = rel <= AccurateTo
                            
                            || (at > 0 && prev < double.MaxValue && rel * (rel / prev) <= AccurateTo);
                        prev = rel;
                        // at is incremented here because break skips the loop's own increment, so
                        // at counts the applied corrections.
                        if (converged) { at++; break; }
                    }
                    // Records size, steps used, the first relative correction and the last
                    // accepted one.
                    if (AccurateLog != null) lock (AccurateLog) AccurateLog.Add((n, at, first, prev));
                    return x;
                }

                
                for (int it = 0; it < Refinements; it++)
                {
                    // The residual uses H, not the factor, which is why the factor routines work
                    // on a clone.
                    var Ax = H.Mul(x);
                    var rr = new double[n];
                    for (int k = 0; k < n; k++) rr[k] = g[k] - Ax[k];
                    var dx = Back(rr);
                    double xm = 0, dm = 0;
                    for (int k = 0; k < n; k++) { x[k] += dx[k]; xm = System.Math.Max(xm, System.Math.Abs(x[k])); dm = System.Math.Max(dm, System.Math.Abs(dx[k])); }
                    if (Profile != null) using (Time("refinement steps")) { }
                    // Stops once the largest correction is within RefineTolerance of the largest
                    // solution entry.
                    if (dm <= RefineTolerance * xm) break;
                }
                return x;
            }
        }

        /// <summary>
        /// Scans 39 constant-v lines and 39 constant-u lines of the parameter square. Along each,
        /// it samples the signed second difference of the surface along its normal and sums the
        /// counts SignChanges returns.
        /// </summary>
        public static int Ripples(AfsResult r)
        {
            var counts = new int[78];  
            Parallel.For(0, counts.Length, line =>
            {
                int dir = line / 39, a = line % 39 + 1;
                Vec2 At(double t) => dir == 0 ? new Vec2(t, (39.0 - a) / 39) : new Vec2((double)a / 39, t);
                int c = 0;
                var acc = new List<double>();
                for (int i = 1; i < 199; i++)
                {
                    // 198 interior samples with a step h of 0.005 along the line.
                    double t = i / 200.0, h = 0.005;
                    var p = At(t);
                    // If either neighbour lies outside the boundary loop, the samples gathered so
                    // far are passed to SignChanges and this point is skipped.
                    if (!Inside(r.LoopUv, At(t - h)) || !Inside(r.LoopUv, At(t + h))) { c += SignChanges(acc); continue; }
                    var pm = r.Surface.Point(At(t - h).X, At(t - h).Y);
                    var p0 = r.Surface.Point(p.X, p.Y);
                    var pp = r.Surface.Point(At(t + h).X, At(t + h).Y);
                    // pm + pp − 2·p0 projected on the normal is the sign-carrying bending across
                    // the sample.
                    acc.Add((pm + pp - p0 * 2).Dot(r.Surface.Normal(p.X, p.Y)));
                }
                counts[line] = c + SignChanges(acc);
            });
            // Each task writes only its own slot, so summing after the loop is race-free.
            return counts.Sum();
        }

        

        /// <summary>
        /// Normal curvature of the surface in the 3-D direction x, signed so that a positive value
        /// bends towards nRef. Scaling x changes numerator and denominator alike, so only its
        /// direction matters. Su and Sv must not be parallel, or det is zero.
        /// </summary>
        public static double NormalCurvature(AfsResult r, double u, double v, Vec3 x, Vec3 nRef)
        {
            Derivs(r, u, v, out _, out var Su, out var Sv, out var Suu, out var Suv, out var Svv);

            
            // Solves the 2×2 first-fundamental-form system for (au, av), the parameter direction
            // whose image Su·au + Sv·av is the tangent-plane projection of x.
            double E = Su.Dot(Su), F = Su.Dot(Sv), G = Sv.Dot(Sv);
            double e = Su.Dot(x), f = Sv.Dot(x), det = E * G - F * F;
            double au = (e * G - f * F) / det, av = (E * f - F * e) / det;

            var dPdx = Su * au + Sv * av;                                      
            var d2Pdx2 = Suu * (au * au) + Suv * (2 * au * av) + Svv * (av * av);  

            
            var n = Su.Cross(Sv).Normalized();
            // Orients the normal to nRef's side, so the sign is independent of the u/v
            // orientation.
            if (n.Dot(nRef) < 0) n = -n;                  

            // Second fundamental form over first: n·(d²P) / |dP|².
            return n.Dot(d2Pdx2) / dPdx.Dot(dPdx);
        }

        
        
        
        
        /// <summary>
        /// Evaluates the point, first and second partial derivatives of the degree-5 surface at (u,
        /// v). It uses the 6×6 control points that are non-zero on that knot span.
        /// </summary>
        public static void Derivs(AfsResult r, double u, double v, out Vec3 S,
            out Vec3 Su, out Vec3 Sv, out Vec3 Suu, out Vec3 Suv, out Vec3 Svv)
        {
            // The parameters are clamped to [0, 1] so the span lookup stays in range.
            u = System.Math.Max(0, System.Math.Min(1, u));
            v = System.Math.Max(0, System.Math.Min(1, v));
            // Span gives the knot span; the control indices below run from span − 5 to span.
            // BasisDerivs row d holds the d-th derivatives of the six active basis functions.
            int nsu = BsplineLsq.Span(r.KnotsU, r.NU, 5, u);
            int nsv = BsplineLsq.Span(r.KnotsV, r.NV, 5, v);
            var bu = BsplineLsq.BasisDerivs(r.KnotsU, nsu, 5, u, 2);
            var bv = BsplineLsq.BasisDerivs(r.KnotsV, nsv, 5, v, 2);
            var d = new Vec3[6];
            for (int j = 0; j <= 5; j++)
            {
                int cj = nsv - 5 + j;
                for (int i = 0; i <= 5; i++)
                {
                    int ci = nsu - 5 + i;
                    var p = new Vec3(r.ControlPoints[ci, cj, 0], r.ControlPoints[ci, cj, 1], r.ControlPoints[ci, cj, 2]);
                    d[0] += p * (bu[0, i] * bv[0, j]);
                    d[1] += p * (bu[1, i] * bv[0, j]);
                    d[2] += p * (bu[0, i] * bv[1, j]);
                    d[3] += p * (bu[2, i] * bv[0, j]);
                    d[4] += p * (bu[1, i] * bv[1, j]);
                    d[5] += p * (bu[0, i] * bv[2, j]);
                }
            }
            S = d[0]; Su = d[1]; Sv = d[2]; Suu = d[3]; Suv = d[4]; Svv = d[5];
        }

        

        /// <summary>
        /// Checks every constrained span sample for gap, tangent angle, curvature and folding, and
        /// adds one quality record per span to r. Samples in a join zone feed only the join maxima,
        /// and corner-zone samples feed their corner. Each sample that misses a target is added to
        /// FailUv with a weight in FailMiss; a value above 1 means the target was exceeded.
        /// </summary>
        static void Measure(IList<AfsSpan> spans, Dom dom, AfsResult r, AfsOptions o, bool[][] zoneG1, bool[][] zoneG2)
        {
            var S = r.Surface;

            
            r.ZoneFreeEnd = spans.Select(x => new bool[x.Samples.Count]).ToArray();
            r.ZoneJoin = spans.Select(x => new bool[x.Samples.Count]).ToArray();
            // Joins are used only when JoinZones is on and the domain is square and not a ring.
            var joins = JoinZones && dom.Square && !dom.Ring ? SeamJoins(spans, o, dom.Scale) : new List<int>();
            // The zone is a share of the loop length but never shorter than JoinZoneMinM.
            double zone = System.Math.Max(JoinZoneMinM, JoinZoneShare * dom.LoopLength);
            // A listed span index marks a join at that span's start. A sample is near a join if it
            // lies within zone of its span's start, or within zone of its span's end when the next
            // span is listed.
            bool NearJoin(int si, int k) => joins.Contains(si) && dom.Arc[si][k] < zone
                                         || joins.Contains(Next(spans, si)) && dom.Length[si] - dom.Arc[si][k] < zone;
            r.JoinCount = joins.Count;
            r.JoinZoneM = joins.Count > 0 ? zone : 0;
            // A floor for curvature errors, so that targets near zero curvature do not produce
            // huge percentages.
            double floor = 1 / (o.FlatFloor * dom.Scale);

            for (int si = 0; si < spans.Count; si++)
            {
                var sp = spans[si];
                var cont = sp.Applied;
                var q = new AfsSpanQuality
                {
                    Name = sp.Name,
                    Continuity = cont,
                    Mirror = sp.HasReference && sp.Reference == AfsReference.Mirror,
                    Guide = sp.Reference == AfsReference.Guide,
                    Points = sp.Samples.Count,
                };

                // Free spans get a record with counts only and no measurements.
                if (cont == AfsContinuity.Free) { r.Quality.Add(q); continue; }

                double gapSum = 0;
                for (int k = 0; k < sp.Samples.Count; k++)
                {
                    var target = sp.Samples[k];
                    double u = dom.Uv[si][k].X, v = dom.Uv[si][k].Y;
                    // Starts from the sample's domain parameters and projects the target point
                    // onto the surface to get the gap.
                    S.ProjectFrom(target.Point, ref u, ref v);
                    double g = (S.Point(u, v) - target.Point).Length;
                    gapSum += g;

                    // Join samples update only the join-wide maxima and are never added to FailUv.
                    // Their gap still counts in the span mean.
                    if (NearJoin(si, k))
                    {
                        r.ZoneJoin[si][k] = true;
                        r.JoinGapM = System.Math.Max(r.JoinGapM, g);
                        // Angle between the surface normal and the boundary normal Tangent ×
                        // Inward. Taking the absolute value ignores orientation, and Min(1) keeps
                        // rounding out of the Acos domain.
                        if (cont != AfsContinuity.G0) r.JoinAngleDeg =
                            System.Math.Max(r.JoinAngleDeg, System.Math.Acos(System.Math.Min(1.0, System.Math.Abs(S.Normal(u, v).Dot(
                                target.Tangent.Cross(target.Inward).Normalized())))) * 180 / System.Math.PI);
                    }
                    else
                    {
                        // At a corner whose curvature jumps, G1-zone samples are scored only on
                        // that corner and skip the span statistics.
                        if (cont != AfsContinuity.G0 && zoneG1[si][k])
                        {
                            var c = CornerOf(r.Corners, spans, si, k, sp.Samples.Count, zoneG1[si][k], zoneG2[si][k]);
                            if (c != null && c.CurvatureJump)
                            {
                                double ang = System.Math.Acos(System.Math.Min(1.0,
                                    System.Math.Abs(S.Normal(u, v).Dot(target.Tangent.Cross(target.Inward).Normalized())))) * 180 / System.Math.PI;
                                c.ZoneGapM = System.Math.Max(c.ZoneGapM, g); c.ZoneAngleDeg = System.Math.Max(c.ZoneAngleDeg, ang);
                                // Relative curvature error in percent, divided by the largest of
                                // |N|, CurvatureAlongShare·|L| and the floor. Example: N 0.02,
                                // measured 0.025 and smaller other terms give 25 %.
                                if (cont == AfsContinuity.G2) c.ZoneCurvaturePct = System.Math.Max(c.ZoneCurvaturePct,
                                    100 * System.Math.Abs(NormalCurvature(r, u, v, target.Inward, target.Tangent.Cross(target.Inward).Normalized()) - target.N)
                                    / System.Math.Max(System.Math.Max(System.Math.Abs(target.N), CurvatureAlongShare * System.Math.Abs(target.L)), floor));
                                
                                
                                
                                // Points over the join limits are added with a fixed weight of 1.
                                if (ang > JoinRefineDeg || g > JoinRefineGapM) { r.FailUv.Add(dom.Uv[si][k]); r.FailMiss.Add(1.0); }
                                continue;
                            }
                        }
                        if (g > q.GapMaxM) { q.GapMaxM = g; q.WorstAt = target.Point; }
                        // Guide spans use their own gap target.
                        bool miss = g > (q.Guide ? o.GuideGapTargetM : o.GapTargetM);

                        if (cont == AfsContinuity.G0)
                        {
                            // The 1e-12 guard keeps a zero target from dividing by zero.
                            if (miss) { r.FailUv.Add(dom.Uv[si][k]); r.FailMiss.Add(g / System.Math.Max(1e-12, q.Guide ? o.GuideGapTargetM : o.GapTargetM)); }
                            continue;
                        }

                        var nt = target.Tangent.Cross(target.Inward).Normalized();
                        double angle = System.Math.Acos(System.Math.Min(1.0, System.Math.Abs(S.Normal(u, v).Dot(nt)))) * 180 / System.Math.PI;

                        
                        // Steps 1e-4 into the surface along the span's inward parameter direction.
                        // If the surface point moves against the target inward direction, the
                        // surface has folded back over the boundary.
                        var duv = DirUv(spans, dom, si, k);
                        var through = S.Point(u + 1e-4 * duv.X, v + 1e-4 * duv.Y) - S.Point(u, v);
                        if (through.Dot(target.Inward) <= 0) q.FoldedBack++;

                        double curvature = 0;
                        if (cont == AfsContinuity.G2)
                        {
                            double kn = NormalCurvature(r, u, v, target.Inward, nt);
                            double want = target.N;
                            curvature = 100 * System.Math.Abs(kn - want) / System.Math.Max(System.Math.Max(System.Math.Abs(want),
                                CurvatureAlongShare * System.Math.Abs(target.L)), floor);
                        }

                        
                        
                        var corner = CornerOf(r.Corners, spans, si, k, sp.Samples.Count, zoneG1[si][k], zoneG2[si][k]);

                        // Mirror targets take precedence over guide targets, which take precedence
                        // over the general angle target.
                        double angTarget = q.Mirror ? o.MirrorTargetDeg : q.Guide ? o.GuideTargetDeg : o.AngleTargetDeg;
                        if (corner != null)
                        {
                            if (corner.FreeEnd) r.ZoneFreeEnd[si][k] = true;
                            // In a G1 corner zone or at a free end, the angle is charged to the
                            // corner and does not count as a miss.
                            if (zoneG1[si][k] || corner.FreeEnd)
                                corner.ZoneAngleDeg = System.Math.Max(corner.ZoneAngleDeg, angle);
                            else
                            {
                                q.AngleMaxDeg = System.Math.Max(q.AngleMaxDeg, angle);
                                miss |= angle > angTarget;
                            }
                            // A positive CurvatureScale replaces the floor-based denominator;
                            // otherwise the span-style error computed above is used.
                            if (cont == AfsContinuity.G2)
                                corner.ZoneCurvaturePct = System.Math.Max(corner.ZoneCurvaturePct,
                                    corner.CurvatureScale > 0 ? 100 * System.Math.Abs(NormalCurvature(r, u, v, target.Inward, nt) - target.N)
                                        / System.Math.Max(System.Math.Abs(target.N), corner.CurvatureScale) : curvature);
                            if (miss)
                            {
                                r.FailUv.Add(dom.Uv[si][k]);
                                // The weight is the larger of the gap ratio and, outside corner
                                // zones, the angle ratio. Curvature and folding do not cause a
                                // failure on this path.
                                r.FailMiss.Add(System.Math.Max(g / System.Math.Max(1e-12, q.Guide ? o.GuideGapTargetM : o.GapTargetM),
                                    zoneG1[si][k] || corner.FreeEnd ? 0 : angle / angTarget));
                            }
                        }
                        else
                        {
                        q.AngleMaxDeg = System.Math.Max(q.AngleMaxDeg, angle);
                        q.CurvatureMaxPct = System.Math.Max(q.CurvatureMaxPct, curvature);

                        // Any exceeded target or a fold fails the sample. A fold weighs at least
                        // 10, so it outranks ordinary misses.
                        if (miss || angle > angTarget || curvature > o.CurvatureTargetPct || through.Dot(target.Inward) <= 0)
                        {
                            r.FailUv.Add(dom.Uv[si][k]);
                            r.FailMiss.Add(System.Math.Max(System.Math.Max(g / System.Math.Max(1e-12, q.Guide ? o.GuideGapTargetM : o.GapTargetM),
                                angle / angTarget), System.Math.Max(curvature / o.CurvatureTargetPct, through.Dot(target.Inward) <= 0 ? 10.0 : 0)));
                        }
                        }
                    }
                }

                // The mean covers every sample, including those routed to joins and corners.
                q.GapMeanM = sp.Samples.Count > 0 ? gapSum / sp.Samples.Count : 0;
                r.Quality.Add(q);
            }
        }

        
        
        
        
        /// <summary>
        /// Returns the corner a zone sample belongs to, or null outside both zones or when no
        /// corner matches. A corner's Span is the span that ends at it. Samples in a span's second
        /// half go to the corner at its end, and those in the first half go to the previous span's
        /// corner.
        /// </summary>
        static AfsCorner CornerOf(List<AfsCorner> corners, IList<AfsSpan> spans, int si, int k, int count, bool inG1, bool inG2)
        {
            if (!inG1 && !inG2) return null;
            // Example: with 10 samples, k = 5 counts as the end of span si, and k = 4 as the
            // start, which belongs to Prev(si).
            bool after = k >= count / 2;
            int span = after ? si : Prev(spans, si);
            return corners.FirstOrDefault(c => c.Span == span);
        }
    }
}
