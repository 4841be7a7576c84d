/*
 * Geom: a small vector helper of the edge walls, where a point lies along a chord.
 */
namespace AdvancedSurfaceTools
{
    internal static class Geom
    {
        /// <summary>
        /// The parameter of p's projection on the line from b to a: 0 at b, 1 at a. Coincident
        /// ends give 0.
        /// </summary>
        internal static double Along(Vec3 p, Vec3 a, Vec3 b)
        {
            Vec3 d = a - b;
            double l2 = d.Dot(d);
            return l2 < 1e-30 ? 0 : (p - b).Dot(d) / l2;
        }
    }
}
