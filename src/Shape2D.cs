using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    public class Piece2D
    {
        public Vec2[] Points;
        /// <summary>
        /// Closed, NonZero and Band are flags per piece.
        /// </summary>
        public bool Closed, NonZero, Band;
        /// <summary>A band's centre line and half its width (a stroke drawn as a band).</summary>
        public Vec2[] Spine;
        public double HalfWidth;
    }

    public class Shape2D
    {
        public List<Piece2D> Pieces = new List<Piece2D>();
        public Vec2 Center;
        /// <summary>
        /// Scale starts at 1 so an unset shape keeps its size.
        /// </summary>
        public double Scale = 1, Angle;
        public bool Placed;
        public int Group;
        public BodyType Body;
    }
}
