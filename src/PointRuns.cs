/*
 * Judges runs of points that a curve is to pass through: where a run jumps (a step much longer
 * than its usual one) it is cut, and FollowsPoints says whether a smooth curve through the points
 * stays with them rather than bulging away between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static class PointRuns
    {
        /// <summary>The run cut wherever a step is more than <paramref name="jump"/> times the
        /// median step; pieces of a single point are left out.</summary>
        public static List<List<Vec3>> SplitAtJumps(List<Vec3> run, double jump)
        {
            var pieces = new List<List<Vec3>>();
            if (run.Count < 2) { if (run.Count == 1) pieces.Add(new List<Vec3>(run)); return pieces; }
            var steps = Enumerable.Range(0, run.Count - 1).Select(i => (run[i + 1] - run[i]).Length).ToList();
            double median = steps.OrderBy(s => s).ElementAt(steps.Count / 2);
            var piece = new List<Vec3> { run[0] };
            for (int i = 0; i < steps.Count; i++)
            {
                if (median > 0 && steps[i] > jump * median)
                {
                    if (piece.Count > 1) pieces.Add(piece);
                    piece = new List<Vec3>();
                }
                piece.Add(run[i + 1]);
            }
            if (piece.Count > 1) pieces.Add(piece);
            return pieces;
        }

        /// <summary>
        /// Whether a curve through the points, with each point's tangent along its neighbours'
        /// chord (chord-length parameters), keeps within a fifth of each span's length of the
        /// straight line between the span's two points.
        /// </summary>
        public static bool FollowsPoints(List<Vec3> run)
        {
            int n = run.Count;
            if (n < 3) return true;
            var t = new double[n];
            for (int i = 1; i < n; i++) t[i] = t[i - 1] + (run[i] - run[i - 1]).Length;
            Vec3 Tangent(int i)
            {
                int a = Math.Max(0, i - 1), b = Math.Min(n - 1, i + 1);
                double dt = t[b] - t[a];
                return dt > 0 ? (run[b] - run[a]) * (1 / dt) : new Vec3(0, 0, 0);
            }
            for (int i = 0; i + 1 < n; i++)
            {
                double h = t[i + 1] - t[i];
                if (h <= 0) continue;
                // The Hermite span's middle lies (m0 − m1)·h/8 off the chord's middle.
                double off = ((Tangent(i) - Tangent(i + 1)) * (h / 8)).Length;
                if (off > 0.2 * h) return false;
            }
            return true;
        }
    }
}
