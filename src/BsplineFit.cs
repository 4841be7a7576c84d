/*
 * Builds cubic B-spline control points that pass exactly through given samples, for polylines
 * stored as flat x, y, z arrays and for grids stored as [u, v, xyz] arrays, and evaluates the
 * resulting surfaces. Each fit forms a square collocation matrix from N at the sample parameters
 * and factors it once through Factor. Factor prefers an unpivoted band LU and falls back to a
 * pivoted dense one. The fit then calls Solve once per coordinate, and for grids once per grid
 * line in each direction. Evaluate rebuilds its knots with Knots, so its control points must come
 * from a fit built on those same knots. EvenSpacing can respace grid samples in place before
 * fitting.
 */
using System;

namespace AdvancedSurfaceTools
{
    // Cubic B-spline interpolation through curve and surface samples.
    // Knots are averaged from the sample parameters. The Hermite variant adds a first-derivative
    // row at each end of the collocation system, so end tangents and twists are matched as well.
    public static class BsplineFit
    {
        public const int Degree = 3;

        /// <summary>
        /// Returns the clamped knot vector of length n + p + 1 for n control points: entries from
        /// index n on are 1, the first ones stay 0, and each interior knot averages p consecutive
        /// uniform parameters. For n = 5, p = 3: t = 0, 0.25, 0.5, 0.75, 1, the single interior
        /// knot is (0.25 + 0.5 + 0.75) / 3 = 0.5, giving 0,0,0,0,0.5,1,1,1,1. With n = p + 1 there
        /// are no interior knots and the curve is one Bézier segment.
        /// </summary>
        public static double[] Knots(int n, int p = 3)
        {
            double[] t = Params(n);
            double[] knots = new double[n + p + 1];
            for (int i = n; i < knots.Length; i++)
            {
                knots[i] = 1.0;
            }
            for (int j = 1; j <= n - p - 1; j++)
            {
                double sum = 0.0;
                for (int i = j; i < j + p; i++)
                {
                    sum += t[i];
                }
                knots[j + p] = sum / p;
            }
            return knots;
        }

        /// <summary>
        /// Uniform parameters i / (n − 1) over [0, 1]; a single sample gets 0 so that n == 1 does
        /// not divide by zero.
        /// </summary>
        public static double[] Params(int n)
        {
            double[] t = new double[n];
            for (int i = 0; i < n; i++)
            {
                t[i] = n == 1 ? 0.0 : (double)i / (n - 1);
            }
            return t;
        }

        /// <summary>
        /// Expects consecutive x, y, z triples, and count is the number of whole points. Fewer than
        /// four points are returned as a copy and act as their own control points. Otherwise one
        /// factorisation serves all three coordinates: each coordinate is gathered into column,
        /// solved in place, and scattered back to the same slots of result.
        /// </summary>
        public static double[] InterpolateCurve(double[] pts)
        {
            int count = pts.Length / 3;
            if (count < 4)
            {
                return (double[])pts.Clone();
            }
            Lu lu = Factor(Basis(count));
            double[] result = new double[pts.Length];
            double[] column = new double[count];
            for (int k = 0; k < 3; k++)
            {
                for (int i = 0; i < count; i++)
                {
                    column[i] = pts[3 * i + k];
                }
                // Solve overwrites column with control point coordinates, which is why column is
                // refilled from pts before every coordinate.
                Solve(lu, column);
                for (int i = 0; i < count; i++)
                {
                    result[3 * i + k] = column[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Same fit as InterpolateCurve, but the parameters grow with accumulated chord length, so
        /// unevenly spaced samples get matching parameter gaps. The knots averaged from those
        /// parameters are handed back through knots because Knots cannot rebuild them. For fewer
        /// than four points the samples come back unchanged with clamped knots of degree count − 1
        /// (at least 1); count 3 gives 0,0,0,1,1,1.
        /// </summary>
        public static double[] InterpolateCurveChord(double[] pts, out double[] knots)
        {
            int count = pts.Length / 3;
            if (count < 4)
            {
                knots = Knots(count, Math.Max(1, count - 1));
                return (double[])pts.Clone();
            }

            double[] t = new double[count];
            for (int i = 1; i < count; i++)
            {
                double dx = pts[3 * i] - pts[3 * i - 3];
                double dy = pts[3 * i + 1] - pts[3 * i - 2];
                double dz = pts[3 * i + 2] - pts[3 * i - 1];
                t[i] = t[i - 1] + Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            // A total length of zero means every sample coincides and all chord parameters would
            // be 0, so the uniform fit and its knots are used instead.
            if (t[count - 1] <= 0.0)
            {
                knots = Knots(count, 3);
                return InterpolateCurve(pts);
            }

            // Coincident samples would give repeated parameters; give each step a small minimum.
            double minStep = 1e-06 * t[count - 1] / (count - 1);
            // minStep is a millionth of the mean chord: a total length of 10 over 11 samples has
            // mean step 1 and minStep 1e-6. The scan stops at the first step shorter than that.
            bool degenerate = false;
            for (int i = 1; i < count && !degenerate; i++)
            {
                degenerate = t[i] - t[i - 1] < minStep;
            }
            // Any short step triggers a rebuild in which every step is raised to at least minStep
            // and the parameters are re-accumulated. The parameters then strictly increase, so no
            // two collocation rows evaluate the same t and come out identical.
            if (degenerate)
            {
                double[] steps = new double[count];
                for (int i = 1; i < count; i++)
                {
                    steps[i] = Math.Max(minStep, t[i] - t[i - 1]);
                }
                for (int i = 1; i < count; i++)
                {
                    t[i] = t[i - 1] + steps[i];
                }
            }
            // Normalise to [0, 1] and pin the last parameter to exactly 1.0, the value at which N
            // gives the last basis function its closing-end value.
            for (int i = 1; i < count; i++)
            {
                t[i] /= t[count - 1];
            }
            t[count - 1] = 1.0;

            // Same averaging rule as Knots, but over the chord parameters: knots[j + 3] is the
            // mean of t[j], t[j + 1] and t[j + 2].
            knots = new double[count + 3 + 1];
            for (int i = count; i < knots.Length; i++)
            {
                knots[i] = 1.0;
            }
            for (int j = 1; j <= count - 3 - 1; j++)
            {
                double sum = 0.0;
                for (int i = j; i < j + 3; i++)
                {
                    sum += t[i];
                }
                knots[j + 3] = sum / 3.0;
            }

            // Row r holds every basis function at t[r], so multiplying it by the control points
            // reproduces sample r; at most four entries per row are nonzero.
            double[,] basis = new double[count, count];
            for (int r = 0; r < count; r++)
            {
                for (int c = 0; c < count; c++)
                {
                    basis[r, c] = N(c, 3, t[r], knots, count);
                }
            }
            Lu lu = Factor(basis);
            double[] result = new double[pts.Length];
            double[] column = new double[count];
            for (int k = 0; k < 3; k++)
            {
                for (int i = 0; i < count; i++)
                {
                    column[i] = pts[3 * i + k];
                }
                Solve(lu, column);
                for (int i = 0; i < count; i++)
                {
                    result[3 * i + k] = column[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Tensor-product interpolation of an nu × nv grid. Solving along u for every v index and
        /// coordinate gives intermediate rows, and solving those along v gives control points of
        /// the same nu × nv shape. Together the two passes equal solving the full square system of
        /// all grid points at once. Uniform parameters are used in both directions, however the
        /// samples are spaced.
        /// </summary>
        public static double[,,] Interpolate(double[,,] q)
        {
            int nu = q.GetLength(0);
            int nv = q.GetLength(1);
            Lu luU = Factor(Basis(nu));
            Lu luV = Factor(Basis(nv));

            double[,,] rows = new double[nu, nv, 3];
            double[] column = new double[nu];
            for (int j = 0; j < nv; j++)
            {
                for (int k = 0; k < 3; k++)
                {
                    for (int i = 0; i < nu; i++)
                    {
                        column[i] = q[i, j, k];
                    }
                    Solve(luU, column);
                    for (int i = 0; i < nu; i++)
                    {
                        rows[i, j, k] = column[i];
                    }
                }
            }

            double[,,] cp = new double[nu, nv, 3];
            double[] row = new double[nv];
            for (int i = 0; i < nu; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    for (int j = 0; j < nv; j++)
                    {
                        row[j] = rows[i, j, k];
                    }
                    Solve(luV, row);
                    for (int j = 0; j < nv; j++)
                    {
                        cp[i, j, k] = row[j];
                    }
                }
            }
            return cp;
        }

        /// <summary>
        /// Interpolates the grid points together with end first derivatives, giving (nu + 2) × (nv
        /// + 2) control points. du[0, j] and du[1, j] are the u-derivatives at u = 0 and u = 1 for
        /// v index j. dv[i, 0] and dv[i, 1] are the v-derivatives at the v ends for u index i, and
        /// twist[a, e] is the mixed derivative at u end a and v end e. All derivatives are taken
        /// with respect to the [0, 1] parameters. Each u system stacks the start derivative, the nu
        /// points and the end derivative to match the rows of HermiteBasis.
        /// </summary>
        public static double[,,] InterpolateHermite(double[,,] q, double[,,] du, double[,,] dv, double[,,] twist)
        {
            int nu = q.GetLength(0);
            int nv = q.GetLength(1);
            int cu = nu + 2;
            int cv = nv + 2;
            Lu luU = Factor(HermiteBasis(nu));
            Lu luV = Factor(HermiteBasis(nv));

            double[,,] rows = new double[cu, nv, 3];
            double[,,] edges = new double[cu, 2, 3];
            double[] column = new double[cu];
            for (int k = 0; k < 3; k++)
            {
                for (int j = 0; j < nv; j++)
                {
                    column[0] = du[0, j, k];
                    for (int i = 0; i < nu; i++)
                    {
                        column[i + 1] = q[i, j, k];
                    }
                    column[cu - 1] = du[1, j, k];
                    Solve(luU, column);
                    for (int i = 0; i < cu; i++)
                    {
                        rows[i, j, k] = column[i];
                    }
                }
                // The v-derivative data along both v edges is interpolated along u in the same
                // way, with the twists as its end rows. This produces the first and last entries
                // that every v system below needs, and carries the twists into the corner control
                // points.
                for (int e = 0; e < 2; e++)
                {
                    column[0] = twist[0, e, k];
                    for (int i = 0; i < nu; i++)
                    {
                        column[i + 1] = dv[i, e, k];
                    }
                    column[cu - 1] = twist[1, e, k];
                    Solve(luU, column);
                    for (int i = 0; i < cu; i++)
                    {
                        edges[i, e, k] = column[i];
                    }
                }
            }

            // Second pass: for each of the cu coefficient rows, the v system is the start
            // v-derivative, then the nv intermediate values, then the end v-derivative, solved
            // with the v factorisation.
            double[,,] cp = new double[cu, cv, 3];
            double[] row = new double[cv];
            for (int i = 0; i < cu; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    row[0] = edges[i, 0, k];
                    for (int j = 0; j < nv; j++)
                    {
                        row[j + 1] = rows[i, j, k];
                    }
                    row[cv - 1] = edges[i, 1, k];
                    Solve(luV, row);
                    for (int j = 0; j < cv; j++)
                    {
                        cp[i, j, k] = row[j];
                    }
                }
            }
            return cp;
        }

        /// <summary>
        /// Parameters for the n point rows of the Hermite system: 0 and 1 at the ends and (i + 1) /
        /// (n + 1) inside. These are the uniform parameters of n + 2 points with the second and
        /// second-to-last left out. For n = 4: 0, 0.4, 0.6, 1.
        /// </summary>
        public static double[] HermiteParams(int n)
        {
            double[] t = new double[n];
            for (int i = 1; i < n - 1; i++)
            {
                t[i] = (i + 1.0) / (n + 1);
            }
            t[n - 1] = 1.0;
            return t;
        }

        /// <summary>
        /// Square system of size n + 2 over the knots of n + 2 control points. Row 0 is the first
        /// derivative of a clamped cubic at t = 0, 3 / knots[4] · (P1 − P0). The middle rows
        /// evaluate the basis at HermiteParams. The last row is the derivative at t = 1, 3 / (1 −
        /// knots[m − 1]) · (P[m − 1] − P[m − 2]). For n = 4 the knots are 0,0,0,0,0.4,0.6,1,1,1,1,
        /// so both end rows hold −7.5 and 7.5.
        /// </summary>
        private static double[,] HermiteBasis(int n)
        {
            int m = n + 2;
            double[] knots = Knots(m, 3);
            double[] t = HermiteParams(n);
            double[,] a = new double[m, m];
            a[0, 0] = -3.0 / knots[4];
            a[0, 1] = 3.0 / knots[4];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < m; j++)
                {
                    a[i + 1, j] = N(j, 3, t[i], knots, m);
                }
            }
            a[m - 1, m - 2] = -3.0 / (1.0 - knots[m - 1]);
            a[m - 1, m - 1] = 3.0 / (1.0 - knots[m - 1]);
            return a;
        }

        /// <summary>
        /// Moves samples in place so that each processed grid line has equal arc-length steps along
        /// its own polyline. The two edges along u (j = 0 and j = nv − 1) go first, then the two
        /// edges along v (i = 0 and i = nu − 1), then every interior line of constant j along u.
        /// Interior lines of constant i are not respaced along v. Corners never move, because Even
        /// keeps the first and last sample of each line.
        /// </summary>
        public static void EvenSpacing(double[,,] q)
        {
            int nu = q.GetLength(0);
            int nv = q.GetLength(1);
            Even(q, nu, i => (i, 0));
            Even(q, nu, i => (i, nv - 1));
            Even(q, nv, j => (0, j));
            Even(q, nv, j => (nu - 1, j));
            for (int j = 1; j < nv - 1; j++)
            {
                int jj = j;
                Even(q, nu, i => (i, jj));
            }
        }

        /// <summary>
        /// Respaces the n samples that at maps to grid indices. All positions and cumulative chord
        /// lengths are read into pts and arc before any write, so moving earlier samples does not
        /// change the polyline that later targets are measured on. Lines with fewer than three
        /// samples have no inner sample to move, and a line shorter in total than 1e-12 is left
        /// alone.
        /// </summary>
        private static void Even(double[,,] q, int n, Func<int, (int, int)> at)
        {
            if (n < 3)
            {
                return;
            }
            double[][] pts = new double[n][];
            double[] arc = new double[n];
            for (int i = 0; i < n; i++)
            {
                var (r, c) = at(i);
                pts[i] = new double[] { q[r, c, 0], q[r, c, 1], q[r, c, 2] };
                if (i > 0)
                {
                    arc[i] = arc[i - 1] + Math.Sqrt(Sq(pts[i][0] - pts[i - 1][0]) + Sq(pts[i][1] - pts[i - 1][1]) + Sq(pts[i][2] - pts[i - 1][2]));
                }
            }
            double total = arc[n - 1];
            if (total < 1e-12)
            {
                return;
            }
            // Targets s grow with i, so seg only moves forward. Each new sample is placed by
            // linear interpolation inside the original segment that contains s, and the 1e-15
            // floor keeps a zero-length segment from dividing by zero. Example: arc lengths 0, 1,
            // 3 give total 3; for i = 1, s = 1.5 falls in segment 1 with f = (1.5 − 1) / 2 = 0.25.
            int seg = 0;
            for (int i = 1; i < n - 1; i++)
            {
                double s = total * i / (n - 1);
                while (seg < n - 2 && arc[seg + 1] < s)
                {
                    seg++;
                }
                double f = (s - arc[seg]) / Math.Max(1e-15, arc[seg + 1] - arc[seg]);
                var (r, c) = at(i);
                for (int k = 0; k < 3; k++)
                {
                    q[r, c, k] = pts[seg][k] + (pts[seg + 1][k] - pts[seg][k]) * f;
                }
            }
        }

        private static double Sq(double x)
        {
            return x * x;
        }

        /// <summary>
        /// Tensor-product point at (u, v), with u and v inside the [0, 1] range that the knots
        /// cover. Knots come from Knots(count, 3) on every call, which matches the control points
        /// of Interpolate and of InterpolateHermite. Every basis value is recomputed recursively
        /// through N. Products that are exactly zero are skipped, and at most four basis values per
        /// direction are nonzero.
        /// </summary>
        public static double[] Evaluate(double[,,] cp, double u, double v)
        {
            int nu = cp.GetLength(0);
            int nv = cp.GetLength(1);
            double[] knotsU = Knots(nu, 3);
            double[] knotsV = Knots(nv, 3);
            double[] point = new double[3];
            for (int i = 0; i < nu; i++)
            {
                double bu = N(i, 3, u, knotsU, nu);
                if (bu == 0.0)
                {
                    continue;
                }
                for (int j = 0; j < nv; j++)
                {
                    double w = bu * N(j, 3, v, knotsV, nv);
                    if (w == 0.0)
                    {
                        continue;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        point[k] += w * cp[i, j, k];
                    }
                }
            }
            return point;
        }

        /// <summary>
        /// Uniform-parameter collocation matrix: a[r, c] is basis function c at parameter r. A
        /// cubic has at most four nonzero basis functions at any t, so the nonzeros gather near the
        /// diagonal, which lets Factor try the band solver.
        /// </summary>
        private static double[,] Basis(int n)
        {
            double[] knots = Knots(n, 3);
            double[] t = Params(n);
            double[,] a = new double[n, n];
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c < n; c++)
                {
                    a[r, c] = N(c, 3, t[r], knots, n);
                }
            }
            return a;
        }

        /// <summary>
        /// Recursive B-spline basis: function i of degree p at t over knot vector k, where n is the
        /// number of full-degree basis functions and is used only in the end rule. A zero-width
        /// knot interval contributes 0 instead of 0/0. Degree 0 uses half-open intervals [k[i], k[i
        /// + 1]), so without the end rule every function would be 0 at t = 1. For n = 4 with knots
        /// 0,0,0,0,1,1,1,1, the rule gives N(3, 0, 1) = 1, and the left terms then give N(3, 3, 1)
        /// = 1.
        /// </summary>
        public static double N(int i, int p, double t, double[] k, int n)
        {
            if (p == 0)
            {
                if (t >= k[i] && t < k[i + 1])
                {
                    return 1.0;
                }
                // The last basis function also covers the closing end of the range.
                return (t >= 1.0 && i == n - 1 && k[i] < k[i + 1]) ? 1.0 : 0.0;
            }
            double d1 = k[i + p] - k[i];
            double d2 = k[i + p + 1] - k[i + 1];
            double left = d1 > 0.0 ? (t - k[i]) / d1 * N(i, p - 1, t, k, n) : 0.0;
            double right = d2 > 0.0 ? (k[i + p + 1] - t) / d2 * N(i + 1, p - 1, t, k, n) : 0.0;
            return left + right;
        }

        /// <summary>
        /// Works on a copy, so that a failed band attempt, which leaves band half-eliminated, does
        /// not alter a. The band result is kept only if solving a·x for a fixed test vector x
        /// returns x to within 1e-9. The product a·x uses the original a, so the check covers both
        /// rounding and the lack of pivoting. Otherwise a itself goes to FactorDense, which
        /// overwrites it.
        /// </summary>
        private static Lu Factor(double[,] a)
        {
            int n = a.GetLength(0);
            double[,] band = (double[,])a.Clone();
            if (FactorBand(band, out int lower, out int upper))
            {
                Lu lu = new Lu { A = band, Lower = lower, Upper = upper };

                // Check the unpivoted band factorisation against a known solution.
                double[] x = new double[n];
                // Test values 1 + 0.37·sin i stay between 0.63 and 1.37, so the 1e-9 bound acts as
                // a relative bound of about that size.
                for (int i = 0; i < n; i++)
                {
                    x[i] = 1.0 + 0.37 * Math.Sin(i);
                }
                double[] rhs = new double[n];
                for (int r = 0; r < n; r++)
                {
                    for (int c = 0; c < n; c++)
                    {
                        rhs[r] += a[r, c] * x[c];
                    }
                }
                Solve(lu, rhs);
                double error = 0.0;
                for (int i = 0; i < n; i++)
                {
                    error = Math.Max(error, Math.Abs(rhs[i] - x[i]));
                }
                if (error < 1e-09)
                {
                    return lu;
                }
            }
            return FactorDense(a);
        }

        /// <summary>
        /// Unpivoted LU kept inside the band. lo and up are the largest distances below and above
        /// the diagonal of any nonzero, and without row swaps elimination creates no fill outside
        /// them, so the loops stop at k + lo and k + up. Multipliers overwrite the lower part and U
        /// the rest, with a unit diagonal implied for L. A pivot at or below 1e-12 times the
        /// largest original diagonal entry returns false, and an all-zero diagonal fails too, since
        /// the floor of 1e-300 only shrinks the threshold.
        /// </summary>
        private static bool FactorBand(double[,] a, out int lo, out int up)
        {
            int n = a.GetLength(0);
            lo = 0;
            up = 0;
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c < n; c++)
                {
                    if (a[r, c] != 0.0)
                    {
                        lo = Math.Max(lo, r - c);
                        up = Math.Max(up, c - r);
                    }
                }
            }
            double maxDiag = 0.0;
            for (int i = 0; i < n; i++)
            {
                maxDiag = Math.Max(maxDiag, Math.Abs(a[i, i]));
            }
            for (int k = 0; k < n; k++)
            {
                if (Math.Abs(a[k, k]) <= 1e-12 * Math.Max(maxDiag, 1e-300))
                {
                    return false;
                }
                for (int r = k + 1; r <= Math.Min(n - 1, k + lo); r++)
                {
                    if (a[r, k] == 0.0)
                    {
                        continue;
                    }
                    a[r, k] /= a[k, k];
                    for (int c = k + 1; c <= Math.Min(n - 1, k + up); c++)
                    {
                        a[r, c] -= a[r, k] * a[k, c];
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// In-place LU with partial pivoting. At step k the row with the largest magnitude in
        /// column k is swapped up as a whole row, earlier multipliers included, so L stays
        /// consistent with the reordering. perm[k] records which original row now sits at position
        /// k, and Solve uses it to reorder the right-hand side.
        /// </summary>
        private static Lu FactorDense(double[,] a)
        {
            int n = a.GetLength(0);
            int[] perm = new int[n];
            for (int i = 0; i < n; i++)
            {
                perm[i] = i;
            }
            for (int k = 0; k < n; k++)
            {
                int pivot = k;
                for (int r = k + 1; r < n; r++)
                {
                    if (Math.Abs(a[r, k]) > Math.Abs(a[pivot, k]))
                    {
                        pivot = r;
                    }
                }
                if (pivot != k)
                {
                    for (int c = 0; c < n; c++)
                    {
                        double tmp = a[k, c];
                        a[k, c] = a[pivot, c];
                        a[pivot, c] = tmp;
                    }
                    int p = perm[k];
                    perm[k] = perm[pivot];
                    perm[pivot] = p;
                }
                for (int r = k + 1; r < n; r++)
                {
                    if (a[r, k] == 0.0)
                    {
                        continue;
                    }
                    a[r, k] /= a[k, k];
                    for (int c = k + 1; c < n; c++)
                    {
                        a[r, c] -= a[r, k] * a[k, c];
                    }
                }
            }
            return new Lu { A = a, P = perm };
        }

        /// <summary>
        /// Solves in place with factors from Factor, and b must have the matrix size. Lower &gt;= 0
        /// marks a band factorisation: forward substitution with the unit lower factor reads only
        /// Lower entries left of the diagonal, and back substitution reads only Upper entries right
        /// of it. Otherwise the dense path first permutes b by P into x, substitutes over full rows
        /// the same two ways, and copies x back into b.
        /// </summary>
        private static void Solve(Lu lu, double[] b)
        {
            int n = b.Length;
            if (lu.Lower >= 0)
            {
                for (int r = 0; r < n; r++)
                {
                    for (int c = Math.Max(0, r - lu.Lower); c < r; c++)
                    {
                        b[r] -= lu.A[r, c] * b[c];
                    }
                }
                for (int r = n - 1; r >= 0; r--)
                {
                    for (int c = r + 1; c <= Math.Min(n - 1, r + lu.Upper); c++)
                    {
                        b[r] -= lu.A[r, c] * b[c];
                    }
                    b[r] /= lu.A[r, r];
                }
                return;
            }

            double[] x = new double[n];
            for (int i = 0; i < n; i++)
            {
                x[i] = b[lu.P[i]];
            }
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c < r; c++)
                {
                    x[r] -= lu.A[r, c] * x[c];
                }
            }
            for (int r = n - 1; r >= 0; r--)
            {
                for (int c = r + 1; c < n; c++)
                {
                    x[r] -= lu.A[r, c] * x[c];
                }
                x[r] /= lu.A[r, r];
            }
            Array.Copy(x, b, n);
        }

        /// <summary>
        /// A holds both factors in one matrix. Lower and Upper start at −1, which Solve reads as
        /// dense and then uses P. Factor sets them, possibly to 0, only for band results.
        /// </summary>
        private sealed class Lu
        {
            public double[,] A;
            public int[] P;
            public int Lower = -1;
            public int Upper = -1;
        }
    }
}
