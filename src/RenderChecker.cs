/*
 * The checkerboard the Render Export page lays over the part to show how the UV map stretches: each
 * triangle's UV corners are cut along the squares of a grid in UV space (the packed map, or the
 * true-size set), and every piece goes to the light or the dark mesh by its square. The pieces are
 * lifted a little along the corners' normals so they sit just above the surface, and given in
 * metres as the overlay draws them. Building stops at the triangle budget.
 */
using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    public static class RenderChecker
    {
        public static (PreviewMesh Light, PreviewMesh Dark) Build(IList<RenderBody> bodies, bool trueSize,
            int squares, int maxTriangles, double liftMm)
        {
            var light = new PreviewMesh();
            var dark = new PreviewMesh();
            foreach (var b in bodies)
            {
                var uv = trueSize ? b.CornerUV2 : b.CornerUV;
                if (uv == null || uv.Length < b.Tris.Count * 2) continue;
                for (int t = 0; t < b.TriangleCount; t++)
                {
                    if (light.TriangleCount + dark.TriangleCount >= maxTriangles) return (light.Finish(), dark.Finish());
                    // The triangle in grid units, with its corners' lifted positions.
                    var q = new Vec2[3];
                    var p = new Vec3[3];
                    for (int k = 0; k < 3; k++)
                    {
                        int c = 3 * t + k;
                        q[k] = new Vec2(uv[2 * c] * squares, uv[2 * c + 1] * squares);
                        p[k] = b.Points[b.Tris[c]] + b.NormalAt(c).Normalized() * liftMm;
                    }
                    double area = (q[1] - q[0]).X * (q[2] - q[0]).Y - (q[1] - q[0]).Y * (q[2] - q[0]).X;
                    if (Math.Abs(area) < 1e-12) continue;
                    int x0 = (int)Math.Floor(Math.Min(q[0].X, Math.Min(q[1].X, q[2].X))), x1 = (int)Math.Floor(Math.Max(q[0].X, Math.Max(q[1].X, q[2].X)));
                    int y0 = (int)Math.Floor(Math.Min(q[0].Y, Math.Min(q[1].Y, q[2].Y))), y1 = (int)Math.Floor(Math.Max(q[0].Y, Math.Max(q[1].Y, q[2].Y)));
                    for (int x = x0; x <= x1; x++)
                        for (int y = y0; y <= y1; y++)
                        {
                            var piece = Clip(new List<Vec2>(q), x, y);
                            double cut = 0;
                            for (int i = 0; i < piece.Count; i++)
                                cut += piece[i].X * piece[(i + 1) % piece.Count].Y - piece[i].Y * piece[(i + 1) % piece.Count].X;
                            // A square the triangle only touches leaves no piece.
                            if (piece.Count < 3 || Math.Abs(cut) < 1e-9) continue;
                            var mesh = ((x + y) & 1) == 0 ? light : dark;
                            // Each piece's corner back on the triangle by its barycentric weights.
                            var ids = new List<int>();
                            foreach (var r in piece)
                            {
                                double w1 = ((r - q[0]).X * (q[2] - q[0]).Y - (r - q[0]).Y * (q[2] - q[0]).X) / area;
                                double w2 = ((q[1] - q[0]).X * (r - q[0]).Y - (q[1] - q[0]).Y * (r - q[0]).X) / area;
                                ids.Add(mesh.Add((p[0] * (1 - w1 - w2) + p[1] * w1 + p[2] * w2) * 0.001));
                            }
                            for (int i = 1; i + 1 < ids.Count; i++) mesh.Triangle(ids[0], ids[i], ids[i + 1]);
                        }
                }
            }
            return (light.Finish(), dark.Finish());
        }

        // The polygon cut to the square [x, x+1] x [y, y+1], one side after the other.
        static List<Vec2> Clip(List<Vec2> poly, int x, int y)
        {
            poly = Side(poly, v => v.X - x);
            poly = Side(poly, v => x + 1 - v.X);
            poly = Side(poly, v => v.Y - y);
            return Side(poly, v => y + 1 - v.Y);
        }

        // Keeps the part where inside(v) >= 0.
        static List<Vec2> Side(List<Vec2> poly, Func<Vec2, double> inside)
        {
            var kept = new List<Vec2>();
            for (int i = 0; i < poly.Count; i++)
            {
                Vec2 a = poly[i], b = poly[(i + 1) % poly.Count];
                double da = inside(a), db = inside(b);
                if (da >= 0) kept.Add(a);
                if ((da > 0 && db < 0) || (da < 0 && db > 0)) kept.Add(a + (b - a) * (da / (da - db)));
            }
            return kept;
        }
    }
}
