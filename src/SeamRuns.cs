/*
 * Extracts the stretches of outline loops whose segments are not flagged real, and trims
 * overlapping 3D seam polylines. Of walks each loop, where flag i covers the segment from point i
 * to point i + 1. It gathers consecutive unflagged segments into chains and passes each to Dense
 * for even resampling. Distinct works separately on 3D runs, removing the parts that lie on runs
 * kept earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The runs of a face outline's loops that are not marked real, densified for sampling.
    /// </summary>
    public static class SeamRuns
    {
        public static List<Vec2[]> Of(FaceOutline outline, double step = 1.0, int maxPoints = 400)
        {
            var runs = new List<Vec2[]>();
            if (outline == null) return runs;
            for (int l = 0; l < outline.Loops.Count; l++)
            {
                var loop = outline.Loops[l];
                var real = outline.Real[l];
                int n = loop.Length;
                // A loop with fewer than two points, or with every segment real, yields nothing.
                if (n < 2 || real.All(r => r)) continue;
                // Break the loop where a real segment is followed by a skipped one, so no skipped
                // run is cut in half.
                int start = 0;
                // Finds a segment that is unflagged while the one before it is real: with flags
                // [F, T, F, F], start ends at 2. Such a pair exists whenever the flags are mixed,
                // so the loop stops.
                if (!real.All(r => !r))
                    while (!real[(start + n - 1) % n] || real[start]) start++;
                var chain = new List<Vec2>();
                void flush()
                {
                    if (chain.Count > 1) runs.Add(Dense(chain, step, maxPoints));
                    chain.Clear();
                }
                for (int k = 0; k < n; k++)
                {
                    int i = (start + k) % n;
                    if (real[i]) { flush(); continue; }
                    // A new chain starts at the first point of its first segment; each further
                    // segment adds only its end point.
                    if (chain.Count == 0) chain.Add(loop[i]);
                    chain.Add(loop[(i + 1) % n]);
                }
                flush();
            }
            return runs;
        }

        private static Vec2[] Dense(List<Vec2> chain, double step, int maxPoints)
        {
            double length = 0;
            for (int i = 1; i < chain.Count; i++) length += (chain[i] - chain[i - 1]).Length;
            // Spacing is the larger of step and length / maxPoints, so long runs stay near
            // maxPoints points: length 1000 with step 1 and 400 points gives 2.5, and a 10-long
            // segment then splits into 4 pieces.
            double spacing = Math.Max(step, length / Math.Max(2, maxPoints));
            var outPts = new List<Vec2> { chain[0] };
            for (int i = 1; i < chain.Count; i++)
            {
                int pieces = Math.Max(1, (int)Math.Ceiling((chain[i] - chain[i - 1]).Length / spacing));
                for (int k = 1; k <= pieces; k++)
                    outPts.Add(chain[i - 1] + (chain[i] - chain[i - 1]) * ((double)k / pieces));
            }
            return outPts.ToArray();
        }

        /// <summary>Drops the parts of each run that lie within <paramref name="tol"/> of a run kept
        /// before it; remaining pieces shorter than <paramref name="minLength"/> are dropped too.</summary>
        public static List<Vec3[]> Distinct(IEnumerable<IList<Vec3>> runs, double tol = 2e-5, double minLength = 1e-4)
        {
            var kept = new List<Vec3[]>();
            foreach (var run in runs)
            {
                if (run == null || run.Count < 2) continue;
                // Split at the points already known to lie on another seam.
                var cur = new List<Vec3>();
                var parts = new List<Vec3[]>();
                void keep()
                {
                    if (cur.Count > 1 && Length(cur) >= minLength) parts.Add(cur.ToArray());
                    cur = new List<Vec3>();
                }
                Vec3 prev = default(Vec3);
                bool hadPrev = false;
                foreach (var p in run)
                {
                    // Compares only with runs from earlier inputs, since kept grows after this run
                    // is done.
                    bool shared = kept.Any(k => Distance(p, k) <= tol);
                    // A shared point closes the current piece and is added to it, so the piece
                    // reaches the other seam.
                    if (shared) { if (cur.Count > 0) { cur.Add(p); keep(); } }
                    else
                    {
                        // A piece starting right after a shared point begins at that point, again
                        // so no gap is left.
                        if (cur.Count == 0 && hadPrev) cur.Add(prev);
                        cur.Add(p);
                    }
                    prev = p;
                    hadPrev = shared;
                }
                keep();
                kept.AddRange(parts);
            }
            return kept;
        }

        private static double Length(IList<Vec3> pts)
        {
            double l = 0;
            for (int i = 1; i < pts.Count; i++) l += (pts[i] - pts[i - 1]).Length;
            return l;
        }

        private static double Distance(Vec3 p, Vec3[] line)
        {
            double best = double.MaxValue;
            for (int i = 1; i < line.Length; i++)
            {
                var a = line[i - 1];
                var ab = line[i] - a;
                double len2 = ab.Dot(ab);
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(ab) / len2)) : 0;
                best = Math.Min(best, (p - (a + ab * t)).Length);
            }
            return best;
        }

    }
}
