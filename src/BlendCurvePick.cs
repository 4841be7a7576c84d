/*
 * Holds one end the user picked: the edge, a vertex or a computed middle point, and the face,
 * edge, sketch piece or raw object that steered the pick.
 */
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>One end the user picked: the edge, the face it is picked on, the
    /// vertex or point, and what steered the pick.</summary>
    sealed class BlendCurvePick
    {
        public Edge Edge;
        public Face2 Face;               // with Across: set
        public Vertex Vertex;
        // A 'Middle point' pick: the curve's end is the computed point, not a vertex.
        public bool Middle;
        public Vec3 Point;
        public Face2 AlongFace;
        public Edge AlongCross;
        // The sketch segment holding the end, or null.
        public SketchSegment Holder;
        public Vec3? Out;
        public object Picked;
        public SketchSegment Segment; // a picked sketch curve's own piece
        public SketchPoint SketchEnd; // ...and the end of that piece

        public bool Across
        {
            // Derived from Face alone, so setting or clearing Face switches the pick to or from
            // across a face.
            get { return Face != null; }
        }
    }
}
