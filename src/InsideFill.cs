/*
 * Fills closed curves with Poisson-disk points, keeping those that pass an even-odd test against
 * all rings together and lie in the frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    internal static class InsideFill
    {
        /// <summary>
        /// Fills the rings' inside — multi-outline: a point is inside when it lies inside an odd
        /// number of rings (the xor of the insides — holes stay holes).
        /// </summary>
        public static IEnumerable<GenPoint> Points(List<(Vec2[] pts, bool closed)> curves,
            double spacing, int seed, double scale, double angle, CreaseFrame f)
        {
            // Open curves and rings of fewer than three points are ignored, and spacings below
            // 0.05 produce nothing.
            List<Vec2[]> loops = curves.Where(c => c.closed && c.pts.Length >= 3).Select(c => c.pts).ToList();
            if (loops.Count == 0) yield break;
            if (spacing < 0.05) yield break;
            double minX = loops.Min(l => l.Min(p => p.X)), maxX = loops.Max(l => l.Max(p => p.X));
            double minY = loops.Min(l => l.Min(p => p.Y)), maxY = loops.Max(l => l.Max(p => p.Y));
            Vec2 c0 = new Vec2((minX + maxX) / 2, (minY + maxY) / 2);
            List<Vec2> cand;
            // Candidates span the rings' bounding box and are offset by its centre c0; if the
            // sampler refuses as too dense, a note is left and nothing is produced.
            try { cand = Pattern2D.PoissonDisk(spacing, seed, maxX - minX, maxY - minY); }
            catch (InvalidOperationException)
            { f.Notes.Add("fill: too dense — raise the fill spacing"); yield break; }
            foreach (Vec2 q0 in cand)
            {
                Vec2 p = c0 + q0;
                bool inside = false;
                foreach (Vec2[] l in loops)
                {
                    // Each edge crossing a horizontal ray to the right of p toggles inside across
                    // every ring, so a ring within another reads as a hole.
                    for (int i = 0, j = l.Length - 1; i < l.Length; j = i++)   // xor of the insides
                        if ((l[i].Y > p.Y) != (l[j].Y > p.Y) &&
                            p.X < (l[j].X - l[i].X) * (p.Y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X)
                            inside = !inside;
                }
                if (inside && PointGenerator.InFrame(p, f))
                    yield return new GenPoint { P = p, Scale = scale, Angle = angle };
            }
        }
    }
}
