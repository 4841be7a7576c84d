/*
 * A modifier whose weight is a linear ramp along the axis from the start handle to the end handle,
 * constant across that axis. The two handles set both the direction and the length of the ramp.
 */
using System.ComponentModel;
using System.Drawing.Design;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Linear gradient modifier: weighting falls from 1.0 at the (X1,Y1) handle to 0.0 at the
    /// (X2,Y2) handle, along their axis. Move the handles to aim the gradient.
    /// </summary>
    public class LinearGradient : Modifier
    {
        [Category("3 Source"), DisplayName("Start X (mm)"), EditorRow(60, More = true),
         Description("Full influence here.")]
        public double X1 { get; set; }
        [Category("3 Source"), DisplayName("Start Y (mm)"), EditorRow(61, More = true)]
        public double Y1 { get; set; }
        [Category("3 Source"), DisplayName("End X (mm)"), EditorRow(62, More = true),
         Description("No influence from here on.")]
        public double X2 { get; set; }
        [Category("3 Source"), DisplayName("End Y (mm)"), EditorRow(63, More = true)]
        public double Y2 { get; set; }

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            Vec2 a = new Vec2(X1, Y1), d = new Vec2(X2, Y2) - a;
            double len2 = d.X * d.X + d.Y * d.Y;
            // Coinciding handles give no direction, so there is no influence anywhere.
            if (len2 <= 0) return 0.0;
            // This is p's projection onto the axis as a fraction of its length, not clamped. With
            // start (0,0) and end (10,0), x 4 gives 0.6, x 15 gives −0.5 and x −5 gives 1.5.
            return 1.0 - ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / len2;
        }

        public override int HandleCount { get { return 2; } }
        public override Vec2 GetHandle(int i)
        {
            return i == 0 ? new Vec2(X1, Y1) : new Vec2(X2, Y2);
        }

        public override void SetHandle(int i, Vec2 p)
        {
            // Handles round to hundredths, as in the other shapes.
            if (i == 0) { X1 = PointAttractor.Round(p.X); Y1 = PointAttractor.Round(p.Y); }
            else { X2 = PointAttractor.Round(p.X); Y2 = PointAttractor.Round(p.Y); }
        }
    }
}
