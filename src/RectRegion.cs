/*
 * A modifier over a rectangle in the face map: full weight inside it, fading linearly to nothing
 * over Feather outside. Its zone is the rectangle itself, so as a keep-out it leaves out exactly
 * that box. The two corner handles set the corners.
 */
using System;
using System.ComponentModel;

namespace AdvancedSurfaceTools
{
    public class RectRegion : Modifier
    {
        protected override bool AroundTheSeam { get { return true; } }

        [Category("3 Source"), DisplayName("Corner 1 X (mm)"), EditorRow(60, More = true)]
        public double X1 { get; set; }
        [Category("3 Source"), DisplayName("Corner 1 Y (mm)"), EditorRow(61, More = true)]
        public double Y1 { get; set; }
        [Category("3 Source"), DisplayName("Corner 2 X (mm)"), EditorRow(62, More = true)]
        public double X2 { get; set; }
        [Category("3 Source"), DisplayName("Corner 2 Y (mm)"), EditorRow(63, More = true)]
        public double Y2 { get; set; }

        [Category("3 Source"), DisplayName("Feather (mm)"), EditorRow(20),
         Description("Distance outside the rectangle over which the influence fades out.")]
        public double Feather { get; set; }

        KeepOutRectangle Box => new KeepOutRectangle { X1 = X1, Y1 = Y1, X2 = X2, Y2 = Y2 };

        public override KeepOutZone Zone { get { return Box; } }

        protected override bool IsFeather(string property) { return property == "Feather"; }

        public override Vec2? Centre { get { return new Vec2((X1 + X2) / 2, (Y1 + Y2) / 2); } }

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            double d = Box.SignedDistance(p);
            if (d <= 0) return 1.0;
            return Feather > 0 ? 1.0 - d / Feather : 0.0;
        }

        public override int HandleCount { get { return 2; } }

        public override Vec2 GetHandle(int i) { return Box.GetHandle(i); }

        public override void SetHandle(int i, Vec2 p)
        {
            if (i == 0) { X1 = PointAttractor.Round(p.X); Y1 = PointAttractor.Round(p.Y); }
            else { X2 = PointAttractor.Round(p.X); Y2 = PointAttractor.Round(p.Y); }
        }
    }
}
