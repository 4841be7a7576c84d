/*
 * SolidCorners: names an entity that a body check finds faulty by where it lies, for the fault
 * report: a face by its box, an edge by its end points, a vertex by its point, all in mm.
 */
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    internal static class SolidCorners
    {
        internal static string Describe(object entity)
        {
            string At(double[] p) => p == null ? "?" : $"({p[0] * 1000:0.##}, {p[1] * 1000:0.##}, {p[2] * 1000:0.##})";
            switch (entity)
            {
                case Face2 face when face.GetBox() is double[] b:
                    return $"a face at {At(new[] { (b[0] + b[3]) / 2, (b[1] + b[4]) / 2, (b[2] + b[5]) / 2 })}, {(b[3] - b[0]) * 1000:0.###} × {(b[4] - b[1]) * 1000:0.###} × {(b[5] - b[2]) * 1000:0.###} mm";
                case Edge edge:
                    return $"an edge {At((edge.GetStartVertex() as Vertex)?.GetPoint() as double[])} → {At((edge.GetEndVertex() as Vertex)?.GetPoint() as double[])}";
                case Vertex vertex:
                    return $"a vertex at {At(vertex.GetPoint() as double[])}";
                default:
                    return entity == null ? "nothing" : "a " + entity.GetType().Name;
            }
        }
    }
}
