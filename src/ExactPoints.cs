/*
 * Moves a face's display mesh onto its exact edges. Mesh points within a small tolerance of an edge
 * vertex take that vertex's exact coordinates; the others within it of a line or circle edge are
 * put onto it. The vertices met are gathered as corners, so a later step can find them again by
 * exact coordinate equality.
 */
using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    public static class ExactPoints
    {
        /// <summary>
        /// Snaps the points of the soup (nine numbers a triangle) in place. Returns the number of
        /// mesh points put onto vertices and onto edges; the vertices met are added to corners
        /// once each.
        /// </summary>
        public static (int, int) Snap(double[] soup, List<Vec3> vertices, List<EdgeShape> shapes, List<Vec3> corners)
        {
            if (soup == null || soup.Length < 9) return (0, 0);
            // The tolerance is a hundred-thousandth of the soup's box diagonal.
            Vec3 lo = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue), hi = lo * -1;
            for (int i = 0; i + 2 < soup.Length; i += 3)
            {
                lo = new Vec3(Math.Min(lo.X, soup[i]), Math.Min(lo.Y, soup[i + 1]), Math.Min(lo.Z, soup[i + 2]));
                hi = new Vec3(Math.Max(hi.X, soup[i]), Math.Max(hi.Y, soup[i + 1]), Math.Max(hi.Z, soup[i + 2]));
            }
            double tol = Math.Max(1e-9, (hi - lo).Length * 1e-5);
            var known = new HashSet<(double, double, double)>();
            foreach (Vec3 c in corners) known.Add((c.X, c.Y, c.Z));
            int onVertices = 0, onEdges = 0;
            for (int i = 0; i + 2 < soup.Length; i += 3)
            {
                var p = new Vec3(soup[i], soup[i + 1], soup[i + 2]);
                Vec3? to = null;
                foreach (Vec3 v in vertices)
                    if ((v - p).Length <= tol) { to = v; break; }
                if (to.HasValue)
                {
                    onVertices++;
                    if (known.Add((to.Value.X, to.Value.Y, to.Value.Z))) corners.Add(to.Value);
                }
                else
                {
                    double best = tol;
                    foreach (EdgeShape s in shapes)
                    {
                        Vec3 q = s.Closest(p);
                        double d = (q - p).Length;
                        if (d <= best) { best = d; to = q; }
                    }
                    if (!to.HasValue) continue;
                    onEdges++;
                }
                soup[i] = to.Value.X; soup[i + 1] = to.Value.Y; soup[i + 2] = to.Value.Z;
            }
            return (onVertices, onEdges);
        }
    }
}
