/*
 * One curve of a shape read from a sketch, as the settings store it: the points as flat x, y pairs
 * in millimetres, and whether the curve closes back on its first point.
 */
namespace AdvancedSurfaceTools
{
    public class ShapeCurve
    {
        public bool Closed { get; set; }
        public double[] Points { get; set; } = new double[0];
    }
}
