using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // First look: one single face under the cage. It applies only when there are no constraints and
    // every span lies on the outer loop and is held (not free).
    public static class FillFirstLook
    {
        /// <summary>
        /// Null or empty spans never apply, while a null constraint list counts as no constraints.
        /// </summary>
        public static bool Applies(IList<FillSpan> spans, IList<FillConstraint> constraints)
        { return spans != null && spans.Count > 0 && (constraints == null || constraints.Count == 0)
                 && spans.All(delegate(FillSpan s) { return s.Loop == 0 && s.Applied != FillContinuity.Free; }); }

        // Quick and coarse.
        public const int Resolution = 12;
        /// <summary>
        /// The preview settings go onto o.Copy(), so the options passed in keep their own
        /// resolution and quick flag.
        /// </summary>
        public static FillOptions Options(FillOptions o)
        { FillOptions a = o.Copy(); a.Resolution = Resolution; a.Quick = true; return a; }

        // Rectangular parameter mesh over the loop's bounds in the parameter plane, omitting the
        // triangles outside the loop.
        public static PreviewMesh Mesh(FillResult r, int n = 48)
        {
            PreviewMesh M = new PreviewMesh();
            if (r == null || r.Surface == null) return M.Finish();

            List<Vec2> lu = r.LoopUv;
            // A loop needs at least three points to bound an area; otherwise the whole unit square
            // 0..1 in u and v is meshed.
            bool trimmed = !r.Untrimmed && lu != null && lu.Count > 2;
            double u0 = 0, u1 = 1, v0 = 0, v1 = 1;
            if (trimmed) { u0 = lu.Min(delegate(Vec2 p) { return p.X; }); u1 = lu.Max(delegate(Vec2 p) { return p.X; });
                           v0 = lu.Min(delegate(Vec2 p) { return p.Y; }); v1 = lu.Max(delegate(Vec2 p) { return p.Y; }); }

            // This is an (n+1) by (n+1) vertex grid, so the default n = 48 gives 2401 surface
            // points.
            int[,] id = new int[n + 1, n + 1];
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++)
                id[i, j] = M.Add(r.Surface.Point(u0 + (u1 - u0) * i / (double)n, v0 + (v1 - v0) * j / (double)n));

            // Each triangle is kept when its centroid in the parameter plane lies inside the loop.
            bool In(double fi, double fj)
            { return !trimmed || Inside(lu, new Vec2(u0 + (u1 - u0) * fi / n, v0 + (v1 - v0) * fj / n)); }
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
            {
                // The centroid of the triangle (i,j), (i+1,j), (i+1,j+1) lies at (i + 2/3, j +
                // 1/3) in grid units.
                if (In(i + 2.0 / 3.0, j + 1.0 / 3.0))
                    M.Triangle(id[i, j], id[i + 1, j], id[i + 1, j + 1]);
                // The centroid of the other triangle in the cell, (i,j), (i+1,j+1), (i,j+1), lies
                // at (i + 1/3, j + 2/3).
                if (In(i + 1.0 / 3.0, j + 2.0 / 3.0))
                    M.Triangle(id[i, j], id[i + 1, j + 1], id[i, j + 1]);
            }
            return M.Finish();
        }

        /// <summary>
        /// Even-odd ray test; the loop is treated as closed, last point back to the first.
        /// </summary>
        static bool Inside(List<Vec2> loop, Vec2 q)
        {
            bool inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                Vec2 a = loop[i], b = loop[j];
                // The strict straddle test skips horizontal edges, so b.Y - a.Y is never zero in
                // the division.
                if ((a.Y > q.Y) != (b.Y > q.Y) && q.X < (b.X - a.X) * (q.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }
    }
}
