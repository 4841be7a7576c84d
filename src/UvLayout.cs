using System.Collections.Generic;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>What the panel draws while you pick faces for the uv map: the target area's outline,
    /// the seams inside it, and where the mapping stretches the image. Everything is xy in model mm,
    /// ready to paint over the picked faces.</summary>
    public class UvLayout
    {
        public FaceOutline Outline;
        public MappingMode Mode;
        public int Faces;
        public List<(Vec2 A, Vec2 B)> InternalEdges = new List<(Vec2, Vec2)>();
        public List<(Vec2 Pos, double Scale)> Distortion = new List<(Vec2, double)>();
        /// <summary>
        /// Dot spacing for the distortion display; the default 2 gives about one dot per 2 × 2 mm.
        /// </summary>
        public double DistortionSpacing = 2;                                          // one dot ≈ this × this, in mm
    }
}
