using System;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One piece of a closed polygon whose edges may be straight lines or circular arcs.
    /// </summary>
    public sealed class ArcPolygonPiece
    {
        /// <summary>
        /// Flag set on pieces that are corners; its use is not shown here.
        /// </summary>
        public bool Corner;
        public int Index;
        public bool Line;
        public Vec2 Start;
        public Vec2 End;
        public Vec2 Center;
        public double Radius;
        /// <summary>
        /// Direction of an arc from Start to End; ignored for a line.
        /// </summary>
        public bool Ccw;

        /// <summary>The swept angle in radians of an arc piece, zero for a line.</summary>
        public double Sweep
        {
            get
            {
                if (Line) return 0;
                double a0 = Math.Atan2(Start.Y - Center.Y, Start.X - Center.X);
                double a1 = Math.Atan2(End.Y - Center.Y, End.X - Center.X);
                // The angle is taken in the travel direction and wrapped into (0, 2π]. Start equal
                // to End gives a full turn, 2π, not zero.
                double s = Ccw ? (a1 - a0) : (a0 - a1);
                while (s <= 1e-12) s += 2 * Math.PI;
                return s;
            }
        }

        /// <summary>The drawn length of the piece, the arc following its own radius rather than its chord.</summary>
        public double Length => Line ? (End - Start).Length : Radius * Sweep;

        /// <summary>The point at the given fraction of the way along the piece.</summary>
        public Vec2 At(double t)
        {
            if (Line) return Vec2.Lerp(Start, End, t);
            // Steps from Start's angle in the travel direction; t of 0 and 1 give Start and End on
            // the circle.
            double a = Math.Atan2(Start.Y - Center.Y, Start.X - Center.X) + (Ccw ? 1 : -1) * Sweep * t;
            return new Vec2(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
        }
    }
}
