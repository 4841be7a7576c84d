/*
 * Enumerations naming loft constraint kinds, continuity levels G0 to G2 or free, and curve roles.
 */
namespace AdvancedSurfaceTools
{
    public enum AfsConstraintKind
    {
        Curve,
        Sketch,
        Edge,
        Point,
        Vertex,
    }

    public enum AfsContinuity
    {
        G0,
        G1,
        G2,
        Free,
    }

    public enum AfsCurveRole
    {
        Through,
        Crease,
    }
}
