/*
 * Cuts a B-spline surface down to a parameter rectangle by knot insertion. Each direction is cut
 * as a curve whose control points are whole rows or columns: CutCurve uses Insert to raise both
 * ends to full multiplicity and keeps the points between them. Cut works on an xyz grid,
 * CutToPoints picks the rectangle from projected points, and CutPacked reads and writes a packed
 * double array after snapping the rectangle outward to existing knots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
// ReSharper disable InconsistentNaming

namespace AdvancedSurfaceTools
{
    public static class BsplineCut
    {
        /// <summary>
        /// Treats the surface as a curve in u whose control points are rows of dv xyz points, cuts
        /// it, then does the same in v on the transposed result. The same degree p is used both
        /// ways.
        /// </summary>
        public static void Cut(
            double[,,] cp, double[] ku, double[] kv, int p,
            double u0, double u1, double v0, double v1,
            out double[,,] cpOut, out double[] kuOut, out double[] kvOut)
        {
            int du = cp.GetLength(0), dv = cp.GetLength(1);

            var rows = new double[du][];
            for (int i = 0; i < du; i++)
            {
                rows[i] = new double[3 * dv];
                for (int j = 0; j < dv; j++)
                {
                    for (int k = 0; k < 3; k++)
                        rows[i][3 * j + k] = cp[i, j, k];
                }
            }

            var afterU = CutCurve(rows, ku, p, u0, u1, out kuOut);

            int nu = afterU.Count;
            var cols = new double[dv][];
            for (int j = 0; j < dv; j++)
            {
                cols[j] = new double[3 * nu];
                for (int i = 0; i < nu; i++)
                {
                    for (int k = 0; k < 3; k++)
                        cols[j][3 * i + k] = afterU[i][3 * j + k];
                }
            }

            var afterV = CutCurve(cols, kv, p, v0, v1, out kvOut);
            int nv = afterV.Count;

            cpOut = new double[nu, nv, 3];
            for (int j = 0; j < nv; j++)
            {
                for (int i = 0; i < nu; i++)
                {
                    for (int k = 0; k < 3; k++)
                        cpOut[i, j, k] = afterV[j][3 * i + k];
                }
            }
        }

        /// <summary>
        /// Returns false, leaving the input grid and freshly built knots in the outputs, when no
        /// point projects or the padded box reaches within 0.02 of all four edges. An empty
        /// projection leaves u0 at MaxValue, above u1.
        /// </summary>
        public static bool CutToPoints(
            double[,,] cp, IEnumerable<Vec3> trimPoints, double pad,
            out double[,,] cpOut, out double[] kuOut, out double[] kvOut)
        {
            int du = cp.GetLength(0), dv = cp.GetLength(1);
            cpOut = cp;
            kuOut = BsplineFit.Knots(du, 3);
            kvOut = BsplineFit.Knots(dv, 3);

            var surface = NurbsSurface.FromGrid(cp);
            const double open = double.MaxValue, none = double.MinValue;
            double u0 = open, u1 = none, v0 = open, v1 = none;
            foreach (var st in surface.ProjectRun(trimPoints))
            {
                u0 = Math.Min(u0, st.Item1);
                u1 = Math.Max(u1, st.Item1);
                v0 = Math.Min(v0, st.Item2);
                v1 = Math.Max(v1, st.Item2);
            }

            if (u0 > u1 || v0 > v1)
                return false;

            // Pads by a fraction of the box size, then clamps to [0,1]. For example, a u range of
            // 0.4 to 0.6 with pad 0.1 becomes 0.38 to 0.62.
            double pu = pad * (u1 - u0), pv = pad * (v1 - v0);
            u0 = Math.Max(0, u0 - pu);
            u1 = Math.Min(1, u1 + pu);
            v0 = Math.Max(0, v0 - pv);
            v1 = Math.Min(1, v1 + pv);

            if (u0 < 0.02 && u1 > 0.98 && v0 < 0.02 && v1 > 0.98)
                return false;

            Cut(cp, kuOut, kvOut, 3, u0, u1, v0, v1, out cpOut, out kuOut, out kvOut);
            return true;
        }

        /// <summary>
        /// Expects four header doubles that each hold two ints, then the u knots, the v knots and
        /// the control points with u varying fastest. Returns null on an unexpected layout, on a
        /// range that is empty after snapping, or when too little would be cut away.
        /// </summary>
        public static double[] CutPacked(
            double[] raw, double u0, double u1, double v0, double v1,
            out double[] box, double worthBelow = 0.7)
        {
            box = null;
            int[] h = NurbsSurface.Header(raw);
            int pu = h[0], pv = h[1], du = h[2], dv = h[3], dim = h[6];
            // Only dim 3 with h[4] and h[5] zero is handled. pu and pv act as orders (degree is pu
            // − 1), each knot count is points plus order, and the array length must match exactly.
            if (dim != 3 || h[4] != 0 || h[5] != 0 || pu < 2 || pv < 2 || du < pu || dv < pv)
                return null;

            int nku = du + pu, nkv = dv + pv;
            var ku = new double[nku];
            var kv = new double[nkv];
            int at = 4;
            if (raw.Length != at + ku.Length + kv.Length + dim * du * dv)
                return null;
            Array.Copy(raw, at, ku, 0, nku);
            Array.Copy(raw, at + nku, kv, 0, nkv);

            if (!ToKnots(ku, pu - 1, ref u0, ref u1) || !ToKnots(kv, pv - 1, ref v0, ref v1))
                return null;

            int source = at + nku + nkv;
            var rows = new double[du][];
            for (int i = 0; i < du; i++)
            {
                rows[i] = new double[dim * dv];
                for (int j = 0; j < dv; j++)
                    Array.Copy(raw, source + dim * (i + du * j), rows[i], dim * j, dim);
            }
            var afterU = CutCurve(rows, ku, pu - 1, u0, u1, out var kuOut);
            int nu = afterU.Count;

            var cols = new double[dv][];
            for (int j = 0; j < dv; j++)
            {
                cols[j] = new double[dim * nu];
                for (int i = 0; i < nu; i++)
                    Array.Copy(afterU[i], dim * j, cols[j], dim * i, dim);
            }
            var afterV = CutCurve(cols, kv, pv - 1, v0, v1, out var kvOut);
            int nv = afterV.Count;

            if (nu < pu || nv < pv || kuOut.Length != nu + pu || kvOut.Length != nv + pv)
                return null;
            // Example: a 10×10 grid cut to 9×8 keeps 72 points, which is more than 0.7·100, so
            // null is returned.
            if ((double)nu * nv > worthBelow * du * dv)
                return null;

            var post = new double[at + kuOut.Length + kvOut.Length + dim * nu * nv];
            var hdr = new[] { pu, pv, nu, nv, 0, 0, dim, h[7] };
            // Each header double carries two ints in its bytes, the first in bytes 0–3 and the
            // second in 4–7.
            for (int i = 0; i < 4; i++)
            {
                var word = new byte[8];
                BitConverter.GetBytes(hdr[2 * i]).CopyTo(word, 0);
                BitConverter.GetBytes(hdr[2 * i + 1]).CopyTo(word, 4);
                post[i] = BitConverter.ToDouble(word, 0);
            }
            Array.Copy(kuOut, 0, post, at, kuOut.Length);
            Array.Copy(kvOut, 0, post, at + kuOut.Length, kvOut.Length);

            int point = at + kuOut.Length + kvOut.Length;
            for (int j = 0; j < nv; j++)
            {
                for (int i = 0; i < nu; i++)
                    Array.Copy(afterV[j], dim * i, post, point + dim * (i + nu * j), dim);
            }

            box = new double[] { u0, u1, v0, v1 };
            return post;
        }

        /// <summary>
        /// Clamps [a, b] into the domain knots[p]..knots[Length−p−1], then moves a down and b up to
        /// the nearest knots within that domain. For example, knots 0,0,0,0.25,0.5,0.75,1,1,1 with
        /// p = 2 turn 0.3..0.6 into 0.25..0.75. Fails on NaN, a ≥ b, an empty domain or a width
        /// under 1e-9.
        /// </summary>
        private static bool ToKnots(double[] knots, int p, ref double a, ref double b)
        {
            double lo = knots[p];
            double hi = knots[knots.Length - p - 1];
            if (double.IsNaN(a) || double.IsNaN(b) || !(a < b) || !(lo < hi))
                return false;

            a = Math.Max(lo, Math.Min(hi, a));
            b = Math.Max(lo, Math.Min(hi, b));

            double down = lo, up = hi;
            for (int i = p; i < knots.Length - p; i++)
            {
                if (knots[i] <= a && knots[i] > down) down = knots[i];
                if (knots[i] >= b && knots[i] < up) up = knots[i];
            }
            a = down;
            b = up;

            return b - a > 1e-9 * (hi - lo) && b - a > 1e-9;
        }

        /// <summary>
        /// Cuts one curve with control points of any length to [a, b] and returns only the points
        /// of that piece. The returned knots are rescaled to [0, 1], with ends forced to exactly 0
        /// and 1.
        /// </summary>
        private static List<double[]> CutCurve(
            double[][] ctrl, double[] knots, int p,
            double a, double b, out double[] knotsOut)
        {
            var pts = new List<double[]>(ctrl);
            var ku = new List<double>(knots);

            double lo = ku[p];
            double hi = ku[ku.Count - p - 1];
            a = Math.Max(lo, Math.Min(hi, a));
            b = Math.Max(lo, Math.Min(hi, b));
            // A range that collapses under clamping falls back to the whole domain. NaN bounds
            // pass through clamping and make Insert throw.
            if (b - a < 1e-9)
            {
                a = lo;
                b = hi;
            }

            a = Insert(pts, ku, p, a);
            b = Insert(pts, ku, p, b);

            // The knots from the first a to the last b form the piece's knot vector, and its
            // points are indices from through to − p − 1, so there are p + 1 more knots than
            // points.
            int from = ku.IndexOf(a);
            int to = ku.LastIndexOf(b);
            int first = to - p;

            var outKnots = new List<double>();
            for (int i = from; i <= to; i++)
                outKnots.Add((ku[i] - a) / (b - a));
            outKnots[0] = 0;
            outKnots[outKnots.Count - 1] = 1;
            for (int i = 0; i < outKnots.Count; i++)
                outKnots[i] = Math.Max(0, Math.Min(1, outKnots[i]));

            knotsOut = outKnots.ToArray();
            return pts.GetRange(from, first - from);
        }

        /// <summary>
        /// Repeats single-knot insertion until t has multiplicity p + 1, changing q and u in place.
        /// Returns t, snapped to any existing knot within 1e-12 so the equality tests match it.
        /// </summary>
        private static double Insert(List<double[]> q, List<double> u, int p, double t)
        {
            if (double.IsNaN(t) || double.IsInfinity(t))
                throw new ArgumentException("A knot to insert is not a number.");

            for (int i = 0; i < u.Count; i++)
            {
                if (Math.Abs(u[i] - t) < 1e-12)
                {
                    t = u[i];
                    break;
                }
            }

            // Each pass adds one copy of t, and at most p + 1 are needed, so p + 2 passes are
            // enough before giving up.
            for (int tries = 0; tries <= p + 1; tries++)
            {
                int levels = 0;
                foreach (double x in u)
                {
                    if (x == t)
                        levels++;
                }
                if (levels >= p + 1)
                    return t;

                int k = p;
                for (int i = p; i <= u.Count - 2; i++)
                {
                    if (u[i] <= t)
                        k = i;
                }

                int dim = q[0].Length;
                var after = new List<double[]>(q.Count + 1);
                for (int i = 0; i <= k - p; i++)
                    after.Add(q[i]);
                // Points k−p+1 through k−levels become blends of neighbours weighted by where t
                // falls in u[i]..u[i+p]. The other points are kept, so q grows by one.
                for (int i = k - p + 1; i <= k - levels; i++)
                {
                    double mix = (t - u[i]) / (u[i + p] - u[i]);
                    var blend = new double[dim];
                    for (int d = 0; d < dim; d++)
                        blend[d] = mix * q[i][d] + (1 - mix) * q[i - 1][d];
                    after.Add(blend);
                }
                for (int i = k - levels; i < q.Count; i++)
                    after.Add(q[i]);

                q.Clear();
                q.AddRange(after);
                u.Insert(k + 1, t);
            }

            throw new InvalidOperationException("Knot insertion did not end.");
        }
    }
}
