/*
 * Carries what writing one curve into a sketch produced: its spline segment, how many relations
 * were added, and the texts for the Note and the leg rule.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>What Write() got on the sketch: the spline (for tangency), how many relations
    /// it set, what to say about it in the Note, and the leg rule's note.</summary>
    sealed class BlendCurveWritten
    {
        public SketchSegment Spline;
        public int Relations;
        public string Note;
        public string Legs;                       // the leg rule a curve was laid by, or null
    }
}
