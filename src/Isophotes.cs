using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// An isophote map: the lines a surface carries at a set of angles from a light direction. The surface
    /// is sampled on a grid over its parameter ranges, and the iso-angle lines are read off the grid's cells.
    /// Pure geometry; SolidWorks access stays in the add-in.
    /// </summary>
    public static class Isophotes
    {
        /// <summary>
        /// The isophote lines of a surface patch: for each angle between light and normal that is a
        /// multiple of stepDeg. point maps the parameter plane to 3D, normal gives the surface normal
        /// there, and inside (may be null) clips a trimmed patch to its trim region. The parameter ranges
        /// are given. Each line is returned as a separate polyline.
        /// </summary>
        public static List<Vec3[]> Lines(Func<double, double, Vec3> point, Func<double, double, Vec3> normal, Func<double, double, bool> inside,
                                        double u0, double u1, double v0, double v1, Vec3 light, double stepDeg = 10, int grid = 120)
        {
            light = light.Normalized();
            // Fewer than 8 cells a side is raised to 8; the grid then has G+1 sample points per
            // side.
            int G = Math.Max(8, grid);
            var ang = new double[G + 1, G + 1];
            var inb = new bool[G + 1, G + 1];
            var pts = new Vec3[G + 1, G + 1];
            for (int i = 0; i <= G; i++)
                for (int j = 0; j <= G; j++)
                {
                    double a = u0 + (u1 - u0) * i / G, b = v0 + (v1 - v0) * j / G;
                    // A null inside means the whole parameter rectangle counts as the patch.
                    inb[i, j] = inside == null || inside(a, b);
                    if (inb[i, j])
                    {
                        var n = normal(a, b);
                        // The dot product is clamped to [-1,1] so rounding just past 1 cannot make
                        // Acos return NaN; the angle is in degrees, 0 where the normal points at
                        // the light.
                        ang[i, j] = Math.Acos(Math.Max(-1, Math.Min(1, n.Dot(light)))) * 180 / Math.PI;
                        pts[i, j] = point(a, b);
                    }
                }

            var result = new List<Vec3[]>();
            // Angles run stepDeg, 2*stepDeg, ... up to but not including 180; with stepDeg 10 that
            // is 10 to 170, seventeen levels. The small margin keeps 180 itself out when the sum
            // rounds just below it.
            for (double a = stepDeg; a < 180 - 1e-9; a += stepDeg)
            {
                var segs = new List<(Vec3 A, Vec3 B, long K1, long K2)>();
                for (int i = 0; i < G; i++)
                    for (int j = 0; j < G; j++)
                    {
                        // A cell is traced only when all four corners lie inside the trim, so
                        // lines stop one cell short of a trim edge.
                        if (!(inb[i, j] && inb[i + 1, j] && inb[i + 1, j + 1] && inb[i, j + 1])) continue;
                        var q = new[] { (i, j), (i + 1, j), (i + 1, j + 1), (i, j + 1) };
                        var cross = new List<(Vec3 V, long K)>();
                        for (int e = 0; e < 4; e++)
                        {
                            var (qi, qj) = q[e];
                            var (ri, rj) = q[(e + 1) % 4];
                            double d1 = ang[qi, qj] - a, d2 = ang[ri, rj] - a;
                            // An edge is crossed only when its two ends lie on opposite sides of
                            // the level; a corner exactly at the level counts as above it.
                            if ((d1 < 0) == (d2 < 0)) continue;
                            // Linear interpolation along the edge: d1 = 2 and d2 = -6 give f =
                            // 0.25, a quarter of the way from the first corner.
                            double f = d1 / (d1 - d2);
                            cross.Add((pts[qi, qj] + (pts[ri, rj] - pts[qi, qj]) * f, EdgeKey(qi, qj, ri, rj, G)));
                        }
                        if (cross.Count == 2) segs.Add((cross[0].V, cross[1].V, cross[0].K, cross[1].K));
                        else if (cross.Count == 4)
                        {
                            // With four crossings (a saddle cell) the crossings are paired in edge
                            // order, 0-1 and 2-3.
                            segs.Add((cross[0].V, cross[1].V, cross[0].K, cross[1].K));
                            segs.Add((cross[2].V, cross[3].V, cross[2].K, cross[3].K));
                        }
                    }
                result.AddRange(Join(segs));
            }
            return result;
        }

        /// <summary>
        /// The key names an undirected grid edge by its two sample indices, smaller first, so the
        /// two cells sharing an edge produce the same key.
        /// </summary>
        private static long EdgeKey(int ai, int aj, int bi, int bj, int g)
        {
            long a = (long)ai * (g + 1) + aj, b = (long)bi * (g + 1) + bj;
            return a < b ? a * (g + 1) * (g + 1) + b : b * (g + 1) * (g + 1) + a;
        }

        /// <summary>Chain segments into polylines at shared grid edges.</summary>
        private static IEnumerable<Vec3[]> Join(List<(Vec3 A, Vec3 B, long K1, long K2)> segs)
        {
            var at = new Dictionary<long, List<int>>();
            for (int i = 0; i < segs.Count; i++)
                foreach (long k in new[] { segs[i].K1, segs[i].K2 })
                {
                    if (!at.TryGetValue(k, out var l)) at[k] = l = new List<int>();
                    l.Add(i);
                }
            var used = new bool[segs.Count];
            bool walk(ref long end, bool atTail, ref LinkedList<Vec3> line)
            {
                // Each key is shared by at most two segments, one per neighbouring cell; the first
                // unused one continues the line.
                foreach (int s in at[end])
                {
                    if (used[s]) continue;
                    used[s] = true;
                    bool first = segs[s].K1 == end;
                    var other = first ? segs[s].B : segs[s].A;
                    // The walk moves to the segment's other edge key, which is where the following
                    // segment attaches.
                    end = first ? segs[s].K2 : segs[s].K1;
                    if (atTail) line.AddLast(other); else line.AddFirst(other);
                    return true;
                }
                return false;
            }
            for (int s = 0; s < segs.Count; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var line = new LinkedList<Vec3>(new[] { segs[s].A, segs[s].B });
                long h = segs[s].K1, t = segs[s].K2;
                // The line grows from the tail first and then from the head, so an open line is
                // collected whole whichever segment it starts from.
                while (walk(ref t, true, ref line)) { }
                while (walk(ref h, false, ref line)) { }
                if (line.Count >= 2) yield return line.ToArray();
            }
        }
    }
}
