/*
 * Sets up a quick, fixed-resolution fill for boundaries that need no dividing, and turns a fitted
 * result into a preview mesh. Applies decides whether this path fits, and Options derives its
 * settings from the caller's. Mesh samples the surface over the trimming loop's bounds and keeps
 * only the triangles that Inside places within the loop.
 */
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Long edges first: when every edge is a single span, the network's own patches can be laid out and tiled
    /// without dividing the boundary.  One speed, since the point is to watch.  Continuity, curves and where a
    /// crease may lie are still read from the edges, but not yet used to fit the surface.
    /// </summary>
    public static class FillFirstLook
    {
        public const int Resolution = 12;

        /// <summary>
        /// True only when there is at least one span, no constraint curve, every span is on loop 0
        /// and no side is free.
        /// </summary>
        public static bool Applies(IList<FillSpan> spans, IList<FillConstraint> constraints)
        {
            return spans != null && spans.Count > 0 && (constraints == null || constraints.Count == 0)
                && spans.All(s => s.Loop == 0 && s.Applied != FillContinuity.Free);
        }

        /// <summary>
        /// Works on a copy, so the caller's options keep their own resolution and Quick flag.
        /// </summary>
        public static FillOptions Options(FillOptions o) { var c = o.Copy(); c.Resolution = Resolution; c.Quick = true; return c; }

        public static PreviewMesh Mesh(FillResult r, int n = 48)
        {
            var mesh = new PreviewMesh();
            if (r?.Surface == null) return mesh.Finish();
            var lu = r.LoopUv;
            // Fewer than three loop points bound no area, so the whole unit square is meshed with
            // every triangle kept.
            bool trimmed = !r.Untrimmed && lu != null && lu.Count > 2;
            double u0 = 0, u1 = 1, v0 = 0, v1 = 1;
            if (trimmed)
            {
                u0 = lu.Min(p => p.X); u1 = lu.Max(p => p.X);
                v0 = lu.Min(p => p.Y); v1 = lu.Max(p => p.Y);
            }
            bool In(double fi, double fj) => !trimmed || Inside(lu, new Vec2(u0 + (u1 - u0) * fi / n, v0 + (v1 - v0) * fj / n));
            var g = new int[n + 1, n + 1];
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                    g[i, j] = mesh.Add(r.Surface.Point(u0 + (u1 - u0) * i / n, v0 + (v1 - v0) * j / n));
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // Each cell is split along its diagonal, and a triangle is kept when its
                    // centroid lies in the loop. For example, cell (2, 5) tests (2.67, 5.33) and
                    // (2.33, 5.67) in grid units.
                    if (In(i + 2.0 / 3, j + 1.0 / 3)) mesh.Triangle(g[i, j], g[i + 1, j], g[i + 1, j + 1]);
                    if (In(i + 1.0 / 3, j + 2.0 / 3)) mesh.Triangle(g[i, j], g[i + 1, j + 1], g[i, j + 1]);
                }
            return mesh.Finish();
        }

        static bool Inside(List<Vec2> loop, Vec2 q)
        {
            bool inside = false;
            // Even-odd test: each loop edge that straddles q's height and crosses to q's right
            // flips the result.
            for (int a = 0, b = loop.Count - 1; a < loop.Count; b = a++)
                if ((loop[a].Y > q.Y) != (loop[b].Y > q.Y) && q.X < (loop[b].X - loop[a].X) * (q.Y - loop[a].Y) / (loop[b].Y - loop[a].Y) + loop[a].X)
                    inside = !inside;
            return inside;
        }
    }
}
