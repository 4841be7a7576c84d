using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A closed area to cut a pattern into, plus the holes (pockets, cutouts) that must not be cut.
    /// </summary>
    public sealed class ReliefRegion
    {
        public Vec2[] Outer;
        public List<Vec2[]> Holes = new List<Vec2[]>();
        public double Depth = 1.0;
        /// <summary>Which way the region's shape goes from the faces.</summary>
        public BandSign Band;
        /// <summary>The centre line and half width of a stripe: a region made of one band alone.</summary>
        public Vec2[] Spine;
        public double HalfWidth;
        /// <summary>The levels the region spans (see Relief2D.Min).</summary>
        public double Min = Relief2D.Min, Max = Relief2D.Max;
        /// <summary>Average of the outer boundary's points</summary>
        public Vec2 Centre
        {
            // A plain average of the outer points, not an area centroid, so crowded points pull it
            // their way. Outer must be set and non-empty.
            get { return new Vec2(Outer.Average(p => p.X), Outer.Average(p => p.Y)); }
        }
    }

    public enum BandSign
    {
        Up,
    }
}
