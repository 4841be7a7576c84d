/*
 * Solves a sparse symmetric system by preconditioned conjugate gradient and turns solved positions
 * into one tensor surface per face. Pcg first copies the row entries of Sys into compressed sparse
 * row arrays. It then iterates from x0, calling Factor.Solve on each residual as the
 * preconditioner. It returns the solution, or null when no convergence is reached.
 */
using System;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Fill with n x n quad tensor pieces.</summary>
    public static partial class FillNet
    {
        /// <summary>
        /// Preconditioned conjugate gradient for a symmetric positive definite system.
        /// </summary>
        private static double[] Pcg(Sys sys, Factor fac, double[] x0, out int steps)
        {
            // Rows are copied once into start/col/val so that each iteration's product walks flat
            // arrays instead of enumerating Sys.Rows.
            int n = x0.Length;
            double[] x = (double[])x0.Clone(), r = new double[n];
            int nz = 0;
            foreach (var row in sys.Rows) nz += row.Count;
            var start = new int[n + 1];
            var col = new int[nz];
            var val = new double[nz];
            // Compressed sparse row representation.
            void Multiply(Sys unused, double[] xx, double[] yy)
            {
                Array.Clear(yy, 0, yy.Length);
                for (int i = 0; i < n; i++)
                {
                    double xi = xx[i], sum = 0;
                    for (int t = start[i]; t < start[i + 1]; t++)
                    {
                        int j = col[t];
                        double v = val[t];
                        sum += v * xx[j];
                        // A stored off-diagonal entry also feeds its mirrored position, so each
                        // symmetric pair must appear in only one row; storing both would double
                        // it.
                        if (j != i) yy[j] += v * xi;
                    }

                    yy[i] += sum;
                }
            }

            {
                int t = 0;
                for (int i = 0; i < n; i++)
                {
                    // start[i + 1] is rewritten on every pass, and its last value, nz, closes the
                    // final row.
                    start[i] = t;
                    foreach (var e in sys.Rows[i]) { col[t] = e.Key; val[t] = e.Value; t++; }
                    start[i + 1] = t;
                }

                Multiply(sys, x, r);
                double bn = 0;
                // This forms the residual r = b − A·x0, and bn becomes the norm of b for the
                // relative stopping test.
                for (int i = 0; i < n; i++) { r[i] = sys.B[i] - r[i]; bn += sys.B[i] * sys.B[i]; }
                bn = Math.Sqrt(bn);
                double[] z = fac.Solve(r), p = (double[])z.Clone(), ap = new double[n];
                double rz = Dot(r, z);
                steps = 1;
                if (Math.Sqrt(Dot(r, r)) <= 1e-11 * bn) return x;
                while (steps <= PcgSteps)
                {
                    Multiply(sys, p, ap);
                    double pap = Dot(p, ap);
                    // A non-positive p·Ap, including a zero direction, leaves the loop and the
                    // method returns null.
                    if (pap <= 0) break;
                    double alpha = rz / pap;
                    double maxUpd = 0;
                    for (int i = 0; i < n; i++) { x[i] += alpha * p[i]; r[i] -= alpha * ap[i]; maxUpd = Math.Max(maxUpd, Math.Abs(alpha * p[i])); }
                    // It stops on a relative residual or a negligible step. For |b| = 2 it stops
                    // once |r| ≤ 2e-11, or when no component moved by 1e-13 or more.
                    if (Math.Sqrt(Dot(r, r)) <= 1e-11 * bn || maxUpd < 1e-13) return x;
                    z = fac.Solve(r);
                    // beta is the new r·z over the old one, which keeps successive directions
                    // A-conjugate.
                    double rzNew = Dot(r, z), beta = rzNew / rz;
                    rz = rzNew;
                    for (int i = 0; i < n; i++) p[i] = z[i] + beta * p[i];
                    steps++;
                }

                // null means PcgSteps passed without convergence or the loop stopped on p·Ap ≤ 0.
                return null;
            }
        }

        private static double Dot(double[] a, double[] b)
        {
            double s = 0;
            for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
            return s;
        }

        /// <summary>
        /// This is the same symmetric product read straight from Sys.Rows; inside Pcg the local
        /// Multiply hides it.
        /// </summary>
        private static void Multiply(Sys sys, double[] x, double[] y)
        {
            Array.Clear(y, 0, y.Length);
            for (int i = 0; i < sys.Rows.Length; i++)
                foreach (var kv in sys.Rows[i])
                {
                    int j = kv.Key;
                    y[i] += kv.Value * x[j];
                    if (j != i) y[j] += kv.Value * x[i];
                }
        }

        private static NurbsSurface[] Pieces(Model m)
        {
            int n = m.N;
            var pieces = new NurbsSurface[m.Lay.F.Count];
            for (int f = 0; f < pieces.Length; f++)
            {
                var cp = new double[n, n, 3];
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                    {
                        // Map[f][i, j] indexes Pos, so face f's control grid is gathered from the
                        // shared solved positions.
                        var p = m.Pos[m.Map[f][i, j]];
                        cp[i, j, 0] = p.X; cp[i, j, 1] = p.Y; cp[i, j, 2] = p.Z;
                    }

                pieces[f] = NurbsSurface.FromControlPoints(cp, 5, m.Knots, m.Knots);
            }

            return pieces;
        }
    }
}
