using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// NURBS surface, either recovered from a SOLIDWORKS face's B-spline data or built from control points,
    /// with evaluation and closest-point projection into the surface's parameter space.
    /// </summary>
    public sealed class NurbsSurface
    {
        public int UOrder, VOrder, NU, NV, Dim;
        public bool UPeriodic, VPeriodic;
        public double[] UKnots, VKnots;
        double[] _x, _y, _z, _w;                 // control points and weights

        /// <summary>
        /// The valid parameter range runs from knot order-1 to knot N, e.g. order 4 with 7 control
        /// points spans UKnots[3]..UKnots[7].
        /// </summary>
        public double UMin => UKnots[UOrder - 1];
        public double UMax => UKnots[NU];
        public double VMin => VKnots[VOrder - 1];
        public double VMax => VKnots[NV];
        double _size;

        // ---- the eight header numbers, packed as int32 pairs into the first four doubles -------------

        /// <summary>Recover the int32 header packed into the first four doubles, two int32 bit patterns per double.</summary>
        public static int[] Header(double[] raw)
        {
            var h = new int[8];
            for (int i = 0; i < 4; i++)
            {
                // Each double carries two int32 values, low four bytes first, in the machine's
                // byte order as BitConverter reads it.
                var b = BitConverter.GetBytes(raw[i]);
                h[2 * i] = BitConverter.ToInt32(b, 0);
                h[2 * i + 1] = BitConverter.ToInt32(b, 4);
            }
            return h;
        }

        // ---- construction ----------------------------------------------------------------------------

        /// <summary>
        /// Rebuild a surface from SOLIDWORKS packed B-spline data: header, u knots, v knots, then control points.
        /// <paramref name="uFastest"/> is true when the control point index varies fastest in u, false when it varies fastest in v.
        /// </summary>
        public static NurbsSurface FromPacked(double[] raw, bool uFastest = true)
        {
            var h = Header(raw);
            var s = new NurbsSurface
            {
                UOrder = h[0],
                VOrder = h[1],
                NU = h[2],
                NV = h[3],
                UPeriodic = h[4] != 0,
                VPeriodic = h[5] != 0,
                Dim = h[6]
            };
            int uK = s.NU + s.UOrder, vK = s.NV + s.VOrder;
            int q = 4;
            // Expected length is the 4 header doubles, both knot vectors of N + order values each,
            // and Dim values per control point, e.g. 4 + 8 + 8 + 3·4·4 = 68 for a 4×4 cubic net
            // without weights.
            if (s.Dim < 3 || s.Dim > 4 || raw.Length != 4 + uK + vK + s.Dim * s.NU * s.NV)
                throw new ArgumentException($"Unexpected B-spline data ({raw.Length} values for {s.NU}×{s.NV} points of dimension {s.Dim}).");

            s.UKnots = new double[uK];
            Array.Copy(raw, q, s.UKnots, 0, uK);
            q += uK;
            s.VKnots = new double[vK];
            Array.Copy(raw, q, s.VKnots, 0, vK);
            q += vK;
            s.Alloc();
            for (int n = 0; n < s.NU * s.NV; n++)
            {
                // With u varying fastest, index n maps to i = n % NU, j = n / NU; otherwise i = n
                // / NV, j = n % NV.
                int i = uFastest ? n % s.NU : n / s.NV;
                int j = uFastest ? n / s.NU : n % s.NV;
                // Dimension 3 data carries no weight, so each point gets weight 1 and the surface
                // is polynomial.
                s.Set(i, j, raw[q], raw[q + 1], raw[q + 2], s.Dim == 4 ? raw[q + 3] : 1);
                q += s.Dim;
            }
            return s;
        }

        /// <summary>Cubic polynomial surface over a grid of control points, knots from BsplineFit.</summary>
        public static NurbsSurface FromGrid(double[,,] cp)
        {
            int nu = cp.GetLength(0), nv = cp.GetLength(1);
            var s = new NurbsSurface
            {
                UOrder = 4,                       // cubic
                VOrder = 4,
                NU = nu,
                NV = nv,
                Dim = 3,
                UKnots = BsplineFit.Knots(nu, 3),
                VKnots = BsplineFit.Knots(nv, 3)
            };
            s.Alloc();
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                    s.Set(i, j, cp[i, j, 0], cp[i, j, 1], cp[i, j, 2], 1);
            return s;
        }

        /// <summary>Polynomial control points + custom knot vectors.</summary>
        public static NurbsSurface FromControlPoints(double[,,] cp, int degree, double[] uKnots, double[] vKnots)
        {
            int nu = cp.GetLength(0), nv = cp.GetLength(1);
            var s = new NurbsSurface
            {
                UOrder = degree + 1,
                VOrder = degree + 1,
                NU = nu,
                NV = nv,
                Dim = 3,
                UKnots = uKnots,
                VKnots = vKnots
            };
            s.Alloc();
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                    s.Set(i, j, cp[i, j, 0], cp[i, j, 1], cp[i, j, 2], 1);
            return s;
        }

        void Alloc()
        {
            int n = NU * NV;
            _x = new double[n];
            _y = new double[n];
            _z = new double[n];
            _w = new double[n];
        }

        /// <summary>
        /// Control points are stored with i varying fastest, at index i + NU·j, whatever order the
        /// source data used.
        /// </summary>
        void Set(int i, int j, double x, double y, double z, double w)
        {
            int n = i + NU * j;
            _x[n] = x;
            _y[n] = y;
            _z[n] = z;
            _w[n] = w;
        }

        // Per-thread scratch buffers for basis evaluation, grown on demand.
        [ThreadStatic] static double[] t_bu, t_bv, t_left, t_right;

        /// <summary>World point at surface parameters (u, v).</summary>
        public Vec3 Point(double u, double v)
        {
            int su = Span(UKnots, UOrder, NU, u);
            int sv = Span(VKnots, VOrder, NV, v);
            var bu = Buffer(ref t_bu, UOrder);
            var bv = Buffer(ref t_bv, VOrder);
            // The left and right scratch arrays are shared by both directions, so they must hold
            // the larger order.
            var lb = Buffer(ref t_left, Math.Max(UOrder, VOrder));
            var rb = Buffer(ref t_right, Math.Max(UOrder, VOrder));
            Basis(UKnots, UOrder, su, u, bu, lb, rb);
            Basis(VKnots, VOrder, sv, v, bv, lb, rb);

            double x = 0, y = 0, z = 0, wsum = 0;
            for (int a = 0; a < UOrder; a++)
                for (int b = 0; b < VOrder; b++)
                {
                    // Only the order×order block of control points starting at span − order + 1 in
                    // each direction contributes to the point.
                    int n = su - UOrder + 1 + a + NU * (sv - VOrder + 1 + b);
                    double f = bu[a] * bv[b] * _w[n];
                    x += f * _x[n];
                    y += f * _y[n];
                    z += f * _z[n];
                    wsum += f;
                }
            // Dividing by the weighted basis sum gives the rational point; for all weights 1 the
            // sum is 1.
            return new Vec3(x / wsum, y / wsum, z / wsum);
        }

        public Vec3 PointAt01(double s, double t) => Point(UMin + (UMax - UMin) * s, VMin + (VMax - VMin) * t);

        /// <summary>Partial derivatives ∂/∂u, ∂/∂v by central differences, clamped to the parameter range.</summary>
        public void Derivatives(double u, double v, out Vec3 du, out Vec3 dv)
        {
            // The step is 1e-6 of the range, and clamping at an edge turns the central difference
            // into a one-sided one over the shorter interval.
            double h = (UMax - UMin) * 1e-6, hv = (VMax - VMin) * 1e-6;
            double a = Math.Max(UMin, u - h), b = Math.Min(UMax, u + h);
            double c = Math.Max(VMin, v - hv), d = Math.Min(VMax, v + hv);
            du = (Point(b, v) - Point(a, v)) * (1 / (b - a));
            dv = (Point(u, d) - Point(u, c)) * (1 / (d - c));
        }

        public Vec3 Normal(double u, double v)
        {
            Derivatives(u, v, out var du, out var dv);
            return du.Cross(dv).Normalized();
        }

        /// <summary>Parameters of the closest surface point to p, by Gauss–Newton from the best of a 16×16 scan.</summary>
        public void Project(Vec3 p, out double u, out double v)
        {
            const int n = 16;
            u = UMin;
            v = VMin;
            double best = double.MaxValue;
            // The loops run to n inclusive, so the scan takes 17×17 samples including both range
            // ends.
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    double uu = UMin + (UMax - UMin) * i / n;
                    double vv = VMin + (VMax - VMin) * j / n;
                    double d = (Point(uu, vv) - p).Length;
                    if (d < best)
                    {
                        best = d;
                        u = uu;
                        v = vv;
                    }
                }
            ProjectFrom(p, ref u, ref v);
        }

        /// <summary>
        /// Refine from the current (u, v). The result is kept when the point lies within <paramref name="tol"/>
        /// of the surface or the residual is (nearly) normal to it; otherwise a full scan-based projection is
        /// tried and taken if it lands closer.
        /// </summary>
        public void ProjectNear(Vec3 p, ref double u, ref double v, double tol = 1e-6)
        {
            ProjectFrom(p, ref u, ref v);
            var d = p - Point(u, v);
            double len = d.Length;
            if (len <= tol) return;

            Derivatives(u, v, out var du, out var dv);
            double resid = Math.Max(Math.Abs(d.Dot(du)) / Math.Max(du.Length, 1e-300),
                                    Math.Abs(d.Dot(dv)) / Math.Max(dv.Length, 1e-300));
            // A residual that is nearly normal to the surface (tangential part at most 1e-3 of its
            // length) is taken as a true closest point even if the distance is large.
            if (resid <= 1e-3 * len) return;

            Project(p, out double pu, out double pv);
            // The scan result only replaces the local one when it is strictly closer.
            if ((Point(pu, pv) - p).Length < len) { u = pu; v = pv; }
        }

        /// <summary>
        /// Project a run of ordered points: a point within 10 % of the surface size of the previous one is
        /// refined from the previous foot (ProjectNear); otherwise the scan-based Project is used.
        /// </summary>
        public List<(double, double)> ProjectRun(IEnumerable<Vec3> pts)
        {
            var foot = new List<(double u, double v)>();
            double u = 0, v = 0;
            double near = 0.1 * Size();
            Vec3? last = null;
            foreach (var p in pts)
            {
                // A large jump between consecutive points makes the previous foot a poor start, so
                // a full scan is used; the first point always uses the scan.
                if (!last.HasValue || (p - last.Value).Length > near)
                    Project(p, out u, out v);
                else
                    ProjectNear(p, ref u, ref v);
                foot.Add((u, v));
                last = p;
            }
            return foot;
        }

        /// <summary>Diagonal of the control net's bounding box (at least 1e-9), cached.</summary>
        public double Size()
        {
            // The cached value is only trusted when positive; Size never returns less than 1e-9,
            // so once set it is never recomputed.
            if (_size > 0) return _size;
            double a = double.MaxValue, b = double.MaxValue, c = double.MaxValue;
            double d = double.MinValue, e = double.MinValue, f = double.MinValue;
            for (int n = 0; n < _x.Length; n++)
            {
                a = Math.Min(a, _x[n]); d = Math.Max(d, _x[n]);
                b = Math.Min(b, _y[n]); e = Math.Max(e, _y[n]);
                c = Math.Min(c, _z[n]); f = Math.Max(f, _z[n]);
            }
            return _size = Math.Max(1e-9, Math.Sqrt((d - a) * (d - a) + (e - b) * (e - b) + (f - c) * (f - c)));
        }

        /// <summary>
        /// Gauss–Newton descent from the current (u, v) towards the closest surface point, clamped to the
        /// parameter range; at most 30 steps, stopping when the step becomes negligible.
        /// </summary>
        public void ProjectFrom(Vec3 p, ref double u, ref double v)
        {
            for (int it = 0; it < 30; it++)
            {
                Derivatives(u, v, out var Su, out var Sv);
                var d = Point(u, v) - p;
                double E = Su.Dot(Su), F = Su.Dot(Sv), G = Sv.Dot(Sv);
                double det = E * G - F * F;
                // A near-zero determinant means the tangents are parallel or vanishing, so no step
                // can be solved and the current (u, v) is kept.
                if (Math.Abs(det) < 1e-30) break;
                double b1 = Su.Dot(d), b2 = Sv.Dot(d);
                // Solve the 2×2 normal equations for the parameter step.
                double ku = (G * b1 - F * b2) / det;
                double kv = (E * b2 - F * b1) / det;
                // The step is clamped to the parameter range, so the descent can stop on an edge
                // instead of leaving the surface.
                double un = Math.Max(UMin, Math.Min(UMax, u - ku)), vn = Math.Max(VMin, Math.Min(VMax, v - kv));
                // Stop once the step is below 1e-10 of the parameter range in both directions.
                bool stalled = Math.Abs(un - u) < (UMax - UMin) * 1e-10
                               && Math.Abs(vn - v) < (VMax - VMin) * 1e-10;
                u = un; v = vn;
                if (stalled) break;
            }
        }

        /// <summary>
        /// Tabulate cumulative chord length along one parameter direction, sampled at the middle of the other.
        /// </summary>
        public void ArcTable(bool alongU, int samples, out double[] param, out double[] length)
        {
            param = new double[samples + 1];
            length = new double[samples + 1];
            double lo = alongU ? UMin : VMin, hi = alongU ? UMax : VMax;
            double mid = alongU ? (VMin + VMax) / 2 : (UMin + UMax) / 2;
            Vec3 prev = default(Vec3);
            for (int k = 0; k <= samples; k++)
            {
                double t = lo + (hi - lo) * k / samples;
                var p = alongU ? Point(t, mid) : Point(mid, t);
                param[k] = t;
                // Length is the sum of chords between samples, so it slightly underestimates the
                // arc length on curved spans.
                length[k] = k == 0 ? 0 : length[k - 1] + (p - prev).Length;
                prev = p;
            }
        }

        // ---- evaluation internals ---------------------------------------------------------------------

        static int Span(double[] knots, int k, int n, double t)
        {
            // A parameter at or beyond the last knot falls into the last span, so the upper end of
            // the range evaluates instead of running past the knots.
            if (t >= knots[n]) return n - 1;
            if (t <= knots[k - 1]) return k - 1;
            int low = k - 1, high = n;
            while (high - low > 1)
            {
                int mid = (low + high) / 2;
                if (t < knots[mid])
                    high = mid;
                else
                    low = mid;
            }
            // The binary search returns the span with knots[low] <= t < knots[low + 1].
            return low;
        }

        static double[] Buffer(ref double[] buffer, int k)
        {
            // Buffers are sized at least 8 and only grow, so repeated calls on one thread reuse
            // the same arrays.
            if (buffer == null || buffer.Length < k) buffer = new double[Math.Max(8, k)];
            return buffer;
        }

        static void Basis(double[] knots, int k, int s, double t, double[] n, double[] left, double[] right)
        {
            // Piegl & Tiller, Algorithm A2.2.
            int degree = k - 1;
            n[0] = 1;
            for (int j = 1; j <= degree; j++)
            {
                left[j] = t - knots[s + 1 - j];
                right[j] = knots[s + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    double den = right[r + 1] + left[j - r];
                    // A zero denominator comes from repeated knots, and its term is taken as 0
                    // rather than dividing by zero.
                    double tmp = den == 0 ? 0 : n[r] / den;
                    n[r] = saved + right[r + 1] * tmp;
                    saved = left[j - r] * tmp;
                }
                n[j] = saved;
            }
        }
    }
}
