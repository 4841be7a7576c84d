/*
 * Computes a polygon's signed area by the shoelace sum; an empty polygon returns zero.
 */
namespace AdvancedSurfaceTools {
    public static class GeoClip {
        public static double SignedArea(Vec2[] poly) {
            double a = 0;
            for (int i = 0; i < poly.Length; i++) {
                var p = poly[i]; var q = poly[(i + 1) % poly.Length];
                a += (p.X * q.Y - q.X * p.Y);
            }
            // Halving the cross-product sum gives the area, positive for counterclockwise order.
            return a / 2;
        }
    }
}
