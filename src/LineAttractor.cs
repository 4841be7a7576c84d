/*
 * A modifier whose weight falls linearly with distance from a line segment, reaching 0 at Radius.
 * The nearest point is found by projecting onto the segment and clamping, which rounds the fade
 * off at both ends. The same two endpoints serve as drag handles and as the drawn guide line.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A line attractor: full influence along the segment from (X1,Y1) to (X2,Y2), fading
    /// to nothing at Radius away from it (round ends, so the fade reads as dragging the line
    /// through the plane).
    /// </summary>
    public class LineAttractor : Modifier
    {
        protected override bool AroundTheSeam { get { return true; } }

        [Category("3 Source"), DisplayName("Start X (mm)"), EditorRow(60, More = true)]
        public double X1 { get; set; }
        [Category("3 Source"), DisplayName("Start Y (mm)"), EditorRow(61, More = true)]
        public double Y1 { get; set; }
        [Category("3 Source"), DisplayName("End X (mm)"), EditorRow(62, More = true)]
        public double X2 { get; set; }
        [Category("3 Source"), DisplayName("End Y (mm)"), EditorRow(63, More = true)]
        public double Y2 { get; set; }

        /// <summary>Fade from the axis, measured to the segment itself, so the fade wraps
        /// round both endpoints.</summary>
        public override double Weight(Vec2 p, FaceOutline outline)
        {
            // A zero or negative Radius gives no influence at all and avoids dividing by zero
            // below.
            if (Radius <= 0) return 0.0;
            Vec2 a = new Vec2(X1, Y1), b = new Vec2(X2, Y2) - a;
            double len2 = b.X * b.X + b.Y * b.Y;
            // t is p's projection onto the segment as a fraction of its length, clamped to [0,1].
            // For a segment from (0,0) to (10,0), the point (15,3) gives t 1, so distance is
            // measured to the end (10,0). A zero-length segment gives t 0 and acts as a point.
            double t = len2 > 0
                ? Math.Max(0.0, Math.Min(1.0, ((p.X - a.X) * b.X + (p.Y - a.Y) * b.Y) / len2))
                : 0.0;
            Vec2 closest = a + b * t;
            // With Radius 15, the point (15,3), about 5.83 from (10,0), weighs roughly 0.61;
            // points farther than Radius come out negative.
            return 1.0 - (p - closest).Length / Radius;
        }

        /// <summary>The guide IS the line — drawn with the drag handles too, endpoint to
        /// endpoint: not just an edge of an effect that reads as round in view.</summary>
        public override Vec2[] GuideLine { get { return new[] { new Vec2(X1, Y1), new Vec2(X2, Y2) }; } }

        public override double GuideReach { get { return Radius; } }

        public override int HandleCount { get { return 2; } }

        public override Vec2 GetHandle(int i)
        {
            return i == 0 ? new Vec2(X1, Y1) : new Vec2(X2, Y2);
        }

        public override void SetHandle(int i, Vec2 p)
        {
            // Endpoints round to hundredths, like every other handle.
            if (i == 0) { X1 = PointAttractor.Round(p.X); Y1 = PointAttractor.Round(p.Y); }
            else { X2 = PointAttractor.Round(p.X); Y2 = PointAttractor.Round(p.Y); }
        }

        /// <summary>Fade radius (mm) — distance from the line at which the influence has gone.</summary>
        [Category("3 Source"), DisplayName("Radius (mm)"), EditorRow(20),
         Description("Distance from the line at which the influence has faded out.")]
        public double Radius { get; set; } = 15;
    }
}
