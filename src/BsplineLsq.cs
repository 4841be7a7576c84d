/*
 * Fits clamped uniform-knot B-splines, in the least-squares sense, to grids with more samples than
 * control points. Span finds the knot interval of a parameter, Basis gives the p + 1 nonzero basis
 * values there, and Collocation assembles them into a samples × control-points matrix. Solver
 * turns that matrix into a closure holding a Cholesky factor of its normal matrix. FitGrid builds
 * one closure per direction and applies it first along u, then along v. BasisDerivs computes the
 * same basis values along with their derivatives.
 */
using System;

namespace AdvancedSurfaceTools
{
    // Least-squares B-spline fitting on uniform knots: more samples than control points,
    // solved through the normal equations with a Cholesky factorisation.
    public static class BsplineLsq
    {
        /// <summary>
        /// Clamped knots with p + 1 zeros, p + 1 ones and n − p − 1 equally spaced interior knots.
        /// For n = 6, p = 3: 0,0,0,0,1/3,2/3,1,1,1,1. With n = p + 1 there are no interior knots,
        /// and fewer control points than that are rejected.
        /// </summary>
        public static double[] UniformKnots(int n, int p)
        {
            if (n < p + 1)
            {
                throw new ArgumentException(string.Format("{0} control points are too few for degree {1}.", n, p));
            }
            double[] knots = new double[n + p + 1];
            int inner = n - p - 1;
            for (int i = 0; i < knots.Length; i++)
            {
                knots[i] = i <= p ? 0.0 : i >= n ? 1.0 : (double)(i - p) / (inner + 1);
            }
            return knots;
        }

        /// <summary>
        /// Returns s with knots[s] &lt;= t &lt; knots[s + 1], kept within p..n − 1. Values at or
        /// past knots[n] map to the last span, so t = 1 still finds nonzero basis functions, and
        /// values at or below knots[p] map to the first. The binary search keeps knots[low] &lt;= t
        /// &lt; knots[high]. With the knots above, t = 0.5 gives mid = 4 at once, since 1/3 &lt;=
        /// 0.5 &lt; 2/3.
        /// </summary>
        public static int Span(double[] knots, int n, int p, double t)
        {
            if (t >= knots[n])
            {
                return n - 1;
            }
            if (t <= knots[p])
            {
                return p;
            }
            int low = p;
            int high = n;
            int mid = (low + high) / 2;
            while (t < knots[mid] || t >= knots[mid + 1])
            {
                if (t < knots[mid])
                {
                    high = mid;
                }
                else
                {
                    low = mid;
                }
                mid = (low + high) / 2;
            }
            return mid;
        }

        /// <summary>
        /// Non-recursive evaluation of the p + 1 basis functions that are nonzero in span;
        /// values[j] belongs to control point span − p + j. left[j] and right[j] are the distances
        /// from t to the knots j steps back and j steps forward. Each degree raise splits every
        /// value between two neighbours, carrying one share forward in saved.
        /// </summary>
        public static double[] Basis(double[] knots, int span, int p, double t)
        {
            double[] values = new double[p + 1];
            double[] left = new double[p + 1];
            double[] right = new double[p + 1];
            values[0] = 1.0;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - knots[span + 1 - j];
                right[j] = knots[span + j] - t;
                double saved = 0.0;
                for (int r = 0; r < j; r++)
                {
                    double temp = values[r] / (right[r + 1] + left[j - r]);
                    values[r] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                values[j] = saved;
            }
            return values;
        }

        /// <summary>
        /// Returns ders[k, j], the k-th derivative (k from 0 to nd) of the basis function for
        /// control point span − p + j. ndu keeps the basis values of every degree in its upper
        /// triangle and, in its lower triangle, the knot differences used as denominators. The
        /// derivative loops reuse both without looking up knots again.
        /// </summary>
        public static double[,] BasisDerivs(double[] knots, int span, int p, double t, int nd)
        {
            double[,] ndu = new double[p + 1, p + 1];
            double[] left = new double[p + 1];
            double[] right = new double[p + 1];
            ndu[0, 0] = 1.0;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - knots[span + 1 - j];
                right[j] = knots[span + j] - t;
                double saved = 0.0;
                for (int r = 0; r < j; r++)
                {
                    ndu[j, r] = right[r + 1] + left[j - r];
                    double temp = ndu[r, j - 1] / ndu[j, r];
                    ndu[r, j] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                ndu[j, j] = saved;
            }

            double[,] ders = new double[nd + 1, p + 1];
            for (int j = 0; j <= p; j++)
            {
                ders[0, j] = ndu[j, p];
            }

            // Two alternating rows of work hold the difference coefficients of the previous and
            // the current derivative order, and s1 and s2 swap after each order. j1 and j2 limit j
            // to the lower-degree functions present in the triangle.
            double[,] work = new double[2, p + 1];
            for (int r = 0; r <= p; r++)
            {
                int s1 = 0;
                int s2 = 1;
                work[0, 0] = 1.0;
                for (int k = 1; k <= nd; k++)
                {
                    double d = 0.0;
                    int rk = r - k;
                    int pk = p - k;
                    if (r >= k)
                    {
                        work[s2, 0] = work[s1, 0] / ndu[pk + 1, rk];
                        d = work[s2, 0] * ndu[rk, pk];
                    }
                    int j1 = rk >= -1 ? 1 : -rk;
                    int j2 = r - 1 <= pk ? k - 1 : p - r;
                    for (int j = j1; j <= j2; j++)
                    {
                        work[s2, j] = (work[s1, j] - work[s1, j - 1]) / ndu[pk + 1, rk + j];
                        d += work[s2, j] * ndu[rk + j, pk];
                    }
                    if (r <= pk)
                    {
                        work[s2, k] = -work[s1, k - 1] / ndu[pk + 1, r];
                        d += work[s2, k] * ndu[r, pk];
                    }
                    ders[k, r] = d;
                    int swap = s1;
                    s1 = s2;
                    s2 = swap;
                }
            }

            // The loops above leave out a constant factor of p!/(p − k)! for order k; for p = 3
            // the first three derivative rows are scaled by 3, 6 and 6.
            int factor = p;
            for (int k = 1; k <= nd; k++)
            {
                for (int j = 0; j <= p; j++)
                {
                    ders[k, j] *= factor;
                }
                factor *= p - k;
            }
            return ders;
        }

        /// <summary>
        /// Row i holds the p + 1 nonzero basis values at t[i] in columns span − p through span, and
        /// every other entry stays 0. t may be longer than n, which makes the system
        /// overdetermined.
        /// </summary>
        public static double[,] Collocation(double[] t, int n, int p, double[] knots)
        {
            double[,] a = new double[t.Length, n];
            for (int i = 0; i < t.Length; i++)
            {
                int span = Span(knots, n, p, t[i]);
                double[] values = Basis(knots, span, p, t[i]);
                for (int j = 0; j <= p; j++)
                {
                    a[i, span - p + j] = values[j];
                }
            }
            return a;
        }

        /// <summary>
        /// q holds su × sv samples, and the result is nu × nv control points of degree p. Samples
        /// get uniform parameters from BsplineFit.Params, and control points get uniform knots. For
        /// full grid data the least-squares problem separates by direction, so fitting each sample
        /// column along u and then the resulting rows along v gives the least-squares fit of the
        /// whole grid. Each solver is factored once and reused for every line and coordinate.
        /// </summary>
        public static double[,,] FitGrid(double[,,] q, int nu, int nv, int p)
        {
            int su = q.GetLength(0);
            int sv = q.GetLength(1);
            // Each direction needs at least as many samples as control points. Solver can still
            // reject a layout that passes this test if some basis function gets no sample.
            if (su < nu || sv < nv)
            {
                throw new ArgumentException("Fewer samples than control points.");
            }
            double[] knotsU = UniformKnots(nu, p);
            double[] knotsV = UniformKnots(nv, p);
            Func<double[], double[]> solveU = Solver(Collocation(BsplineFit.Params(su), nu, p, knotsU));
            Func<double[], double[]> solveV = Solver(Collocation(BsplineFit.Params(sv), nv, p, knotsV));

            double[,] dummy = null;
            _ = dummy;

            double[,,] rows = new double[nu, sv, 3];
            double[] column = new double[su];
            for (int j = 0; j < sv; j++)
            {
                for (int k = 0; k < 3; k++)
                {
                    for (int i = 0; i < su; i++)
                    {
                        column[i] = q[i, j, k];
                    }
                    // solveU returns a fresh array of length nu, so column can be refilled for the
                    // next pass without disturbing the result.
                    double[] fitted = solveU(column);
                    for (int i = 0; i < nu; i++)
                    {
                        rows[i, j, k] = fitted[i];
                    }
                }
            }

            double[,,] cp = new double[nu, nv, 3];
            double[] row = new double[sv];
            for (int i = 0; i < nu; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    for (int j = 0; j < sv; j++)
                    {
                        row[j] = rows[i, j, k];
                    }
                    double[] fitted = solveV(row);
                    for (int j = 0; j < nv; j++)
                    {
                        cp[i, j, k] = fitted[j];
                    }
                }
            }
            return cp;
        }

        /// <summary>
        /// Builds the lower triangle of the n × n normal matrix AᵀA and Cholesky-factors it in l,
        /// so that AᵀA = l·lᵀ. A non-positive pivot means the normal matrix is not positive
        /// definite. For example, a basis function that no sample parameter reaches leaves a zero
        /// column in A, hence a zero pivot, and the method throws. The returned closure captures a
        /// and l, which all of its calls share.
        /// </summary>
        private static Func<double[], double[]> Solver(double[,] a)
        {
            int m = a.GetLength(0);
            int n = a.GetLength(1);

            // Lower triangle of the normal matrix, factored in place.
            double[,] l = new double[n, n];
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c <= r; c++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < m; k++)
                    {
                        sum += a[k, r] * a[k, c];
                    }
                    l[r, c] = sum;
                }
            }
            for (int c = 0; c < n; c++)
            {
                double diag = l[c, c];
                for (int k = 0; k < c; k++)
                {
                    diag -= l[c, k] * l[c, k];
                }
                if (diag <= 0.0)
                {
                    throw new InvalidOperationException("The fit is singular (too few samples per span).");
                }
                l[c, c] = Math.Sqrt(diag);
                for (int r = c + 1; r < n; r++)
                {
                    double sum = l[r, c];
                    for (int k = 0; k < c; k++)
                    {
                        sum -= l[r, k] * l[c, k];
                    }
                    l[r, c] = sum / l[c, c];
                }
            }

            // For a sample vector y of length m, forms Aᵀy, then solves forward with l and
            // backward with its transpose, read as l[k, r]. Each call returns a new array of
            // length n.
            return y =>
            {
                double[] x = new double[n];
                for (int c = 0; c < n; c++)
                {
                    double sum = 0.0;
                    for (int r = 0; r < m; r++)
                    {
                        sum += a[r, c] * y[r];
                    }
                    x[c] = sum;
                }
                for (int r = 0; r < n; r++)
                {
                    double sum = x[r];
                    for (int k = 0; k < r; k++)
                    {
                        sum -= l[r, k] * x[k];
                    }
                    x[r] = sum / l[r, r];
                }
                for (int r = n - 1; r >= 0; r--)
                {
                    double sum = x[r];
                    for (int k = r + 1; k < n; k++)
                    {
                        sum -= l[k, r] * x[k];
                    }
                    x[r] = sum / l[r, r];
                }
                return x;
            };
        }
    }
}
