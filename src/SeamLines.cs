using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools;

/// The seam lines of a surface mapping, traced from the mapper's outline
/// onto the model.
internal static class SeamLines
{
    /// The seam lines on the model; an empty list for projection modes or
    /// a mapper without an outline.
    public static List<Vec3[]> OnModel(SurfaceMapper? mapper)
    {
        var pieces = new List<System.Collections.Generic.IList<Vec3>>();
        if (mapper == null || mapper.Mode == MappingMode.Projection
            || mapper.Outline == null) return new List<Vec3[]>();
        bool saved = mapper.ApproximateEdge;
        // Approximate edges are switched on only for the trace and restored afterwards, even if an
        // exception is thrown.
        mapper.ApproximateEdge = true;
        try
        {
            foreach (var run in SeamRuns.Of(mapper.Outline, 1d, 400))
            {
                var piece = new List<Vec3>();
                foreach (var p in run)
                {
                    var q = mapper.Map(p);
                    // A point that does not map breaks the run; pieces of a single point are
                    // dropped.
                    if (q is Vec3 v) piece.Add(v);
                    else
                    {
                        if (piece.Count > 1) pieces.Add(piece);
                        piece = new List<Vec3>();
                    }
                }
                if (piece.Count > 1) pieces.Add(piece);
            }
        }
        finally
        {
            mapper.ApproximateEdge = saved;
        }
        // Overlapping pieces traced from shared seams are merged, using the two tolerances.
        return SeamRuns.Distinct(pieces, 2e-05, 0.0001);
    }
}
