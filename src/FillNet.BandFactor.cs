/*
 * Solves a symmetric system with a banded lower-triangular factor stored by rows, where row i
 * holds columns _first[i] through i. RowFolder builds rows in order, since each entry reads
 * earlier rows. Solve permutes the input, sweeps forward and back, then unpermutes.
 */
using System;
using System.Linq;
using System.Numerics;

namespace AdvancedSurfaceTools
{
    public static partial class FillNet
    {
        sealed partial class Factor
        {
            // The Cholesky factor and the matching forward/back sweep, run serially
            // with the build's own tolerance.
            public double[] Solve(double[] b)
            {
                var u = new double[_n];
                // Scatter b into factor order: entry i lands at position _inv[i].
                for (int i = 0; i < _n; i++) u[_inv[i]] = b[i];

                for (int i = 0; i < _n; i++)
                {
                    var Li = _L[i]; int fi = _first[i];
                    double sum = u[i];
                    for (int r = fi; r < i; r++) sum -= Li[r - fi] * u[r];
                    u[i] = sum / Li[i - fi];
                }

                for (int i = _n - 1; i >= 0; i--)
                {
                    var Li = _L[i]; int fi = _first[i];
                    // Back sweep with the transpose: once x at i is known, it is subtracted from
                    // each earlier unknown in row i's band.
                    double xi = u[i] / Li[i - fi];
                    u[i] = xi;
                    for (int r = fi; r < i; r++) u[r] -= Li[r - fi] * xi;
                }

                var x = new double[_n];
                // Gather through the same map, undoing the scatter.
                for (int i = 0; i < _n; i++) x[i] = u[_inv[i]];
                return x;
            }

            sealed class RowFolder
            {
                public double[][] L;
                public int[] first;
                public double scale;

                internal void FoldRow(int i, int from, int to)
                {
                    var Li = L[i]; int fi = first[i];
                    for (int j = Math.Max(fi, from); j <= to; j++)
                    {
                        var Lj = L[j]; int fj = first[j];
                        double sum = Li[j - fi];
                        for (int r = Math.Max(fi, fj); r < j; r++) sum -= Li[r - fi] * Lj[r - fj];
                        // Off-diagonal entries divide by row j's diagonal; sums at or below 1e-14
                        // times scale are raised to that floor before the square root.
                        if (j < i) Li[j - fi] = sum / Lj[j - fj];
                        else Li[i - fi] = Math.Sqrt(sum <= 1e-14 * scale ? 1e-14 * scale : sum);
                    }
                }
            }

            sealed class BlockFolder
            {
                public RowFolder Folder;
                public int b0;

                /// <summary>
                /// Computes only columns 0 through b0 minus 1, starting no earlier than the row's
                /// first stored column.
                /// </summary>
                internal void FoldBlock(int i) => Folder.FoldRow(i, 0, b0 - 1);
            }
        }
    }
}
