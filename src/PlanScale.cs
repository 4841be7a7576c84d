using System;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A scale factor that varies with height, interpolated linearly between the given heights
    /// and held constant beyond the first and last.
    /// </summary>
    public sealed class PlanScale
    {
        /// <summary>
        /// The heights must be ascending for the binary search in At; this is not checked, and both
        /// arrays are kept by reference.
        /// </summary>
        private readonly double[] _y, _s;
        public PlanScale(double[] y, double[] s)
        {
            if (y == null || s == null || y.Length != s.Length || y.Length == 0) throw new ArgumentException("PlanScale: one factor per height.");
            _y = y; _s = s;
            Min = double.MaxValue; Max = double.MinValue;
            foreach (double v in s) { Min = Math.Min(Min, v); Max = Math.Max(Max, v); }
        }
        public double Min { get; }
        public double Max { get; }
        public double At(double y)
        {
            int n = _y.Length;
            // Outside the given heights the end factors are held; one height gives a constant.
            if (y <= _y[0]) return _s[0];
            if (y >= _y[n - 1]) return _s[n - 1];
            int lo = 0, hi = n - 1;
            // Leaves _y[lo] <= y < _y[hi] with hi = lo + 1.
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (_y[m] <= y) lo = m; else hi = m; }
            // The 1e-300 floor keeps duplicate heights from dividing by zero.
            double t = (y - _y[lo]) / Math.Max(1e-300, _y[hi] - _y[lo]);
            return _s[lo] + (_s[hi] - _s[lo]) * t;
        }
    }

    /// <summary>
    /// Chart of a surface that closes on itself in one direction and collapses to a pole at one
    /// end.  It is laid out as a disc around the pole: the distance from the centre is the arc
    /// length out from the pole along the surface, and the angle follows the arc length around
    /// the rim.  The disc is then refitted as a carrier surface.
    /// </summary>
    public sealed class PoleChart
    {
        /// <summary>
        /// The carrier's square reaches 2 % past the rim on every side, so the corners fall in the
        /// extrapolated region.
        /// </summary>
        private const double MarginK = 0.02;
        /// <summary>
        /// The least ratio of the rim's length to the circumference of a flat disc of the same
        /// radius for which a chart is built.
        /// </summary>
        public const double MinSqueeze = 0.2;
        private readonly NurbsSurface _ns;
        private readonly bool _aroundU;
        private readonly bool _poleAtMin;
        /// <summary>
        /// Averaged over the rays, so it is a single radius for all directions; _rho[0] stays 0.
        /// </summary>
        private double[] _rho;          // accumulated arc length out from the pole, K+1 entries
        private double _rhoMax;
        private const int K = 2048;
        private const int KA = 8192;
        private double[] _turn;         // normalised arc length along the rim, KA+1 entries

        /// <summary>
        /// Used for both the closure and the pole tests.
        /// </summary>
        const double Same = 1e-07; // model units, between two points that have to be one place

        private PoleChart(NurbsSurface ns, bool aroundU, bool poleAtMin)
        {
            _ns = ns; _aroundU = aroundU; _poleAtMin = poleAtMin;
        }

        /// <summary>
        /// The chart of a surface that closes around a pole, or null; <paramref name="whyNot"/>
        /// says why when such a surface is refused.
        /// </summary>
        public static PoleChart Build(NurbsSurface ns, out string whyNot)
        {
            whyNot = null;
            bool around = Closes(ns, true);
            // Closure around U is tried first; a surface closed both ways is treated as closing
            // around U.
            bool across = !around && Closes(ns, false);
            if (!around && !across) return null;
            bool atMin = Collapsed(ns, around, true);
            bool atMax = Collapsed(ns, around, false);
            if (atMin && atMax) { whyNot = "it closes around two poles (a whole sphere)"; return null; }
            // A surface that is closed but has no pole gets no chart and no reason.
            if (!(atMin || atMax)) return null;

            var pc = new PoleChart(ns, around, atMin);
            pc.Measure();
            // A pole with no measurable reach out from it gives no chart.
            if (pc._rhoMax < 1e-6) return null;
            pc.RimMm = pc._rhoMax * 1000.0;
            // A squeeze of 1 is a flat disc; a hemisphere gives 2 pi r / (2 pi * pi r / 2), about
            // 0.64, and closing further toward the far side pushes it below 0.2.
            if (pc.Squeeze < MinSqueeze)
            {
                whyNot = String.Format("it reaches too far around a closed shape from its pole (its rim is {0:0} % of a flat disc's)", 100.0 * pc.Squeeze);
                return null;
            }

            pc.Fit();
            return pc;
        }

        /// <summary>Both ends of a direction of the domain coincide, checked at three places.</summary>
        private static bool Closes(NurbsSurface ns, bool alongU)
        {
            // Checks three lines across the other direction, at its start, middle and end.
            for (int i = 0; i <= 2; i++)
            {
                double t = i / 2.0;
                Vec3 a, b;
                if (alongU)
                {
                    double v = ns.VMin + (ns.VMax - ns.VMin) * t;
                    a = ns.Point(ns.UMin, v);
                    b = ns.Point(ns.UMax, v);
                }
                else
                {
                    double u = ns.UMin + (ns.UMax - ns.UMin) * t;
                    a = ns.Point(u, ns.VMin);
                    b = ns.Point(u, ns.VMax);
                }
                if ((a - b).Length > Same) return false;
            }
            return true;
        }

        /// <summary>Every point along the edge is one point.</summary>
        private static bool Collapsed(NurbsSurface ns, bool aroundU, bool atMin)
        {
            // Eight samples stop one short of the far end, which coincides with the start on a
            // closed direction.
            const int n = 8;
            Vec3 first = default(Vec3);
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)n;
                Vec3 p = aroundU
                    ? ns.Point(ns.UMin + (ns.UMax - ns.UMin) * t, atMin ? ns.VMin : ns.VMax)
                    : ns.Point(atMin ? ns.UMin : ns.UMax, ns.VMin + (ns.VMax - ns.VMin) * t);
                if (i == 0) first = p;
                else if ((p - first).Length > Same) return false;
            }
            return true;
        }

        /// <summary>The surface at a fraction of the way around and a fraction of the way out
        /// from the pole.</summary>
        private Vec3 Raw(double around, double out01)
        {
            double u, v;
            RawParams(around, out01, out u, out v);
            return _ns.Point(u, v);
        }

        private void RawParams(double around, double out01, out double u, out double v)
        {
            // Wraps the angle into [0, 1), so negative angles from Atan2 come out right.
            around -= Math.Floor(around);
            double a0 = _aroundU ? _ns.UMin : _ns.VMin, a1 = _aroundU ? _ns.UMax : _ns.VMax;
            double o0 = _aroundU ? _ns.VMin : _ns.UMin, o1 = _aroundU ? _ns.VMax : _ns.UMax;
            double pa = a0 + (a1 - a0) * around;
            double po = _poleAtMin ? o0 + (o1 - o0) * out01 : o1 - (o1 - o0) * out01;
            if (_aroundU) { u = pa; v = po; }
            else { u = po; v = pa; }
        }

        /// <summary>Arc lengths out from the pole, averaged over a number of directions, and the
        /// arc length along the rim.</summary>
        private void Measure()
        {
            const int rays = 16;
            _rho = new double[K + 1];
            for (int r = 0; r < rays; r++)
            {
                // The rays are offset by half a step so that none falls on the seam.
                double around = (r + 0.5) / rays;
                double len = 0;
                Vec3 prev = Raw(around, 0);
                for (int k = 1; k <= K; k++)
                {
                    Vec3 p = Raw(around, k / (double)K);
                    len += (p - prev).Length;
                    prev = p;
                    _rho[k] += len / rays;
                }
            }
            _rhoMax = _rho[K];

            _turn = new double[KA + 1];
            Vec3 last = Raw(0, 1);
            for (int k = 1; k <= KA; k++)
            {
                // Stop just short of a full turn, which would wrap back to the start.
                Vec3 p = k == KA ? Raw(0.999999999999999, 1) : Raw(k / (double)KA, 1);
                // Measured on the rim, so the disc angle is even in arc length along the rim, not
                // in the parameter.
                _turn[k] = _turn[k - 1] + (p - last).Length;
                last = p;
            }
            double rim = _turn[KA];
            // Normalised to run from 0 to 1; a rim of zero length is left as it is.
            for (int k = 1; k <= KA && rim > 0; k++) _turn[k] /= rim;
            // The rim's length over the circumference of a flat disc whose radius is the mean arc
            // length from the pole.
            Squeeze = _rhoMax > 0 ? rim / (2 * Math.PI * _rhoMax) : 0;
        }

        /// <summary>Fraction of the way around for a fraction of the rim's length.</summary>
        private double Around(double turn)
        {
            turn -= Math.Floor(turn);
            int lo = 0, hi = KA;
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (_turn[m] <= turn) lo = m; else hi = m; }
            double span = _turn[hi] - _turn[lo];
            // Inverts _turn by linear interpolation between its samples, both lying between 0 and
            // 1.
            return (lo + (span > 0 ? (turn - _turn[lo]) / span : 0)) / KA;
        }

        /// <summary>Fraction of the way out from the pole for an arc length from it.</summary>
        private double Out01(double rho)
        {
            if (rho <= 0) return 0;
            if (rho >= _rhoMax) return 1;
            int lo = 0, hi = K;
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (_rho[m] <= rho) lo = m; else hi = m; }
            double span = _rho[hi] - _rho[lo];
            return (lo + (span > 0 ? (rho - _rho[lo]) / span : 0)) / K;
        }

        /// <summary>The surface at a point of the disc, pole at (0,0).  Past the rim the surface
        /// is carried on along a quadratic taken from its last stretch before the rim.</summary>
        public Vec3 At(double x, double y)
        {
            double rho = Math.Sqrt(x * x + y * y);
            // Atan2 has no useful angle at the pole itself.
            if (rho < 1e-15) return Raw(0, 0);
            double around = Around(Math.Atan2(y, x) / (2 * Math.PI));
            if (rho <= _rhoMax) return Raw(around, Out01(rho));

            // One-sided second-order differences over the last 0.2 % of the radius give the slope
            // and curvature at the rim.
            double step = 0.001 * _rhoMax;
            double beyond = rho - _rhoMax;
            Vec3 p0 = Raw(around, 1);
            Vec3 p1 = Raw(around, Out01(_rhoMax - step));
            Vec3 p2 = Raw(around, Out01(_rhoMax - 2 * step));
            // The backward-difference first derivative, (3 p0 - 4 p1 + p2) / (2h), is exact for a
            // quadratic.
            Vec3 d1 = (p0 * 3.0 - p1 * 4.0 + p2) * (1.0 / (2.0 * step));
            Vec3 d2 = (p0 - p1 * 2.0 + p2) * (1.0 / (step * step));
            return p0 + d1 * beyond + d2 * (0.5 * beyond * beyond);
        }

        /// <summary>The stand-in carrier, and how far it is from the original at its worst.</summary>
        public NurbsSurface Carrier;
        public double RimMm;
        public double Squeeze;
        public double FitErrorMm;
        public int Samples;
        public bool FlipsNormal;

        /// <summary>The chart at a point of the carrier's unit parameter square.</summary>
        public Vec3 AtCarrier(double s, double t)
        {
            // The unit square maps onto [-half, half] in both axes, with its centre (0.5, 0.5) at
            // the pole.
            double half = _rhoMax * (1 + MarginK);

            return At((2 * s - 1) * half, (2 * t - 1) * half);
        }

        /// <summary>The original surface's parameters at a point of the carrier's unit parameter
        /// square; true where that point lies within the rim.</summary>
        public bool Original(double s, double t, out double u, out double v)
        {
            double half = _rhoMax * (1 + MarginK);
            double x = (2 * s - 1) * half, y = (2 * t - 1) * half;
            double rho = Math.Sqrt(x * x + y * y);
            double around = rho < 1e-15 ? 0 : Around(Math.Atan2(y, x) / (2 * Math.PI));
            RawParams(around, Out01(rho), out u, out v);
            // The parameters are clamped at the rim even where false is returned.
            return rho <= _rhoMax;
        }

        private void Fit()
        {
            double rim = _rhoMax * (1 + MarginK);
            // Refine the sample grid until the fit is close enough or the grid reaches its limit.
            int Q = 97;
            for (;;)
            {
                var pts = new double[Q, Q, 3];
                for (int i = 0; i < Q; i++)
                    for (int j = 0; j < Q; j++)
                    {
                        Vec3 p = At((2.0 * i / (Q - 1) - 1) * rim, (2.0 * j / (Q - 1) - 1) * rim);
                        pts[i, j, 0] = p.X; pts[i, j, 1] = p.Y; pts[i, j, 2] = p.Z;
                    }
                NurbsSurface f = NurbsSurface.FromGrid(BsplineFit.Interpolate(pts));
                double err = 0;
                // Keeps the check at about 96 cells per side whatever Q is.
                int m = Math.Max(1, (Q - 1) / 96);
                for (int i = 0; i + 1 < Q; i += m)
                    for (int j = 0; j + 1 < Q; j += m)
                    {
                        // Checked at cell centres, midway between the interpolated samples, where
                        // the fit strays most.
                        double isc = (i + 0.5) / (Q - 1), jsc = (j + 0.5) / (Q - 1);
                        double fx = (2 * isc - 1) * rim, fy = (2 * jsc - 1) * rim;
                        if (fx * fx + fy * fy > _rhoMax * _rhoMax) continue; // only checked within the rim
                        err = Math.Max(err, (f.Point(isc, jsc) - At(fx, fy)).Length);
                    }
                Carrier = f; Samples = Q;
                FitErrorMm = err * 1000.0;
                // Stops once the worst error is below 5e-8 model units, or when the next grid
                // would pass 385 samples per side.
                if (err < 5e-8 || 2 * Q - 1 > 385) break;
                Q = 2 * Q - 1;
            }


            double u, v;
            // Compares normals at one point off the centre, away from the pole, where the
            // original's normal is well defined.
            Original(0.68, 0.61, out u, out v);
            FlipsNormal = Carrier.Normal(0.68, 0.61).Dot(_ns.Normal(u, v)) < 0;
        }
    }
}
