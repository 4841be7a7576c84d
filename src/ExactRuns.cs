/*
 * Cuts sampled 2D runs into pieces at given break points and sorts each piece into a straight
 * line, a circular arc or a general curve. SplitAt works over whole runs. Shape then tests a
 * piece, by default with a tolerance that grows with the piece's size. Every shape test works in
 * coordinates along and across the chord between the piece's ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Splits sampled runs at break points and tells whether a run is a straight line or an arc.
    /// </summary>
    public static class ExactRuns
    {
        public static double Tolerance(IList<Vec2> run)
        {
            double span = 0;
            for (int i = 1; i < run.Count; i++)
                span = Math.Max(span, (run[i] - run[0]).Length);
            // The span is the farthest any point lies from the first. A span of 0.1 gives 2e-5 +
            // 1e-9, and a single point gives 2e-5.
            return 2e-5 + 1e-8 * span;
        }

        public static List<Vec2[]> SplitAt(IEnumerable<Vec2[]> runs, IList<Vec2> breaks, double tol = 1e-6)
        {
            var result = new List<Vec2[]>();
            if (breaks == null || breaks.Count == 0)
            {
                result.AddRange(runs);
                return result;
            }
            // The break points in a grid of cells, so a point only has to be checked against the points in the
            // cells around its own.
            double cell = Math.Max(tol * 4, 1e-3);
            var exact = new Dictionary<(long X, long Y), List<Vec2>>();
            foreach (var b in breaks)
            {
                var key = ((long)Math.Floor(b.X / cell), (long)Math.Floor(b.Y / cell));
                if (!exact.TryGetValue(key, out var list)) exact[key] = list = new List<Vec2>();
                list.Add(b);
            }
            bool On(Vec2 p)
            {
                long x = (long)Math.Floor(p.X / cell), y = (long)Math.Floor(p.Y / cell);
                for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (exact.TryGetValue((x + dx, y + dy), out var list) && list.Any(b => (b - p).Length <= tol))
                        return true;
                return false;
            }
            foreach (var run in runs)
            {
                int start = 0;
                // Only inner points cut, so a run's own ends never split it and runs of under
                // three points pass unchanged. A break point ends one piece and starts the next:
                // five points with a break at index 2 give points 0 to 2 and points 2 to 4.
                for (int i = 1; i < run.Length - 1; i++)
                    if (On(run[i]))
                    {
                        result.Add(run.Skip(start).Take(i - start + 1).ToArray());
                        start = i;
                    }
                result.Add(start == 0 ? run : run.Skip(start).ToArray());
            }
            return result;
        }

        public static RunShape Shape(IList<Vec2> run) => Shape(run, Tolerance(run));

        /// <summary>
        /// Whether every point of the run lies, within the tolerance, on a straight line or on an arc of less
        /// than a full circle that turns one way only.
        /// </summary>
        public static RunShape Shape(IList<Vec2> run, double tol)
        {
            var none = new RunShape { Kind = RunKind.Curve };
            int n = run.Count;
            if (n < 2) return none;
            var a = run[0];
            var b = run[n - 1];
            var chord = b - a;
            double L = chord.Length;
            // A run whose ends meet within the tolerance, a closed loop included, has no chord to
            // measure from.
            if (L <= tol) return none;
            var u = chord * (1 / L);               // along the chord
            var w = new Vec2(-u.Y, u.X);           // across it
            var mid = (a + b) * 0.5;
            double half = L / 2;

            var t = new double[n];
            var h = new double[n];
            double peak = 0;
            for (int i = 0; i < n; i++)
            {
                // t is the position along the chord from its midpoint and h the signed offset
                // across it, so the ends sit at t = -half and t = half with h = 0.
                var d = run[i] - mid;
                t[i] = d.X * u.X + d.Y * u.Y;
                h[i] = d.X * w.X + d.Y * w.Y;
                peak = Math.Max(peak, Math.Abs(h[i]));
            }

            // Within the tolerance of the chord: a straight line, if its points advance along it in order.
            if (peak <= tol)
            {
                for (int i = 1; i < n; i++)
                    if (t[i] <= t[i - 1]) return none;
                return new RunShape { Kind = RunKind.Line };
            }

            // It bows out: an arc needs at least two inner points.
            if (n < 4) return none;

            // The least-squares circle through both ends, its centre on the chord's perpendicular bisector,
            // fitted to the inner points.
            double sTH = 0, sH2 = 0;
            for (int k = 1; k < n - 1; k++)
            {
                // A circle through both ends has its centre at h = d and a radius squared of half²
                // + d², so each of its points meets t² + h² - half² = 2hd. Minimising the squared
                // misfit of that over the inner points gives d0.
                sTH += h[k] * (t[k] * t[k] + h[k] * h[k] - half * half);
                sH2 += h[k] * h[k];
            }
            if (sH2 <= 0) return none;
            double d0 = sTH / (2 * sH2);
            double r = Math.Sqrt(half * half + d0 * d0);
            var c = mid + w * d0;

            // Every point on the circle, turning one way only, no step wider than three quarters of a half turn.
            double angle = 0, swept = 0;
            int sense = 0;
            for (int i = 0; i < n; i++)
            {
                var rel = run[i] - c;
                if (Math.Abs(rel.Length - r) > tol) return none;
                double ai = Math.Atan2(rel.Y, rel.X);
                if (i > 0)
                {
                    // IEEERemainder wraps the step into -π to π, so crossing the Atan2 seam counts
                    // as a small step, while a repeated point gives a zero step and fails.
                    double step = Math.IEEERemainder(ai - angle, 2 * Math.PI);
                    int s = Math.Sign(step);
                    if (s == 0 || (sense != 0 && s != sense)) return none;
                    sense = s;
                    swept += Math.Abs(step);
                    if (Math.Abs(step) > Math.PI * 3 / 4) return none;
                }
                angle = ai;
            }
            // Short of a full circle.
            if (swept > Math.PI * 1.96) return none;
            // Example: (-1, 0), (-√½, √½), (√½, √½), (1, 0) fit d0 = 0, r = 1 and centre (0, 0).
            // They step through angles π, 3π/4, π/4 and 0, so sense is -1 (clockwise) and Sweep is
            // π.
            return new RunShape { Kind = RunKind.Arc, Centre = c, Radius = r, CounterClockwise = sense > 0, Sweep = swept };
        }
    }
}
