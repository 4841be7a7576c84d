/*
 * Computes a closed polygon's signed area with the shoelace cross-product sum.
 */
namespace AdvancedSurfaceTools
{
    public static class GeoClip
    {
        public static double SignedArea(Vec2[] poly)
        {
            double a = 0;
            for (int i = 0; i < poly.Length; i++)
            {
                // Modulo wraps the last vertex back to the first.
                Vec2 p = poly[i], q = poly[(i + 1) % poly.Length];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }
    }
}
