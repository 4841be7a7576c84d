using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>The uv map's mapping: where the image lies in model mm, its size in pixels, the
    /// mapping mode and how many faces it covered.</summary>
    public class UvFrame
    {
        /// <summary>
        /// MinX and MaxY are the image's left and top edges in mapping mm, so y in mm decreases as
        /// the pixel row grows.
        /// </summary>
        public double MinX, MaxY, MmPerPx;
        public int WidthPx, HeightPx;
        public string Mode;
        public int Faces;

        [XmlIgnore] public double WidthMm => WidthPx * MmPerPx;
        [XmlIgnore] public double HeightMm => HeightPx * MmPerPx;

        /// <summary>Fills the panel's Image fields, so Displace uses the same mapping.</summary>
        public void Apply(DisplaceSettings s)
        {
            s.ImageWidth = WidthMm;
            // Displace positions the image by its centre, so the top-left edges are turned into a
            // centre point.
            s.OffsetX = MinX + WidthMm / 2;
            s.OffsetY = MaxY - HeightMm / 2;
            s.Rotation = 0;
            s.Tile = false;
        }

        /// <summary>Pixel centre → uv mapping, in model mm.</summary>
        public Vec2 ToMapping(double px, double py) =>
            new Vec2(MinX + (px + 0.5) * MmPerPx, MaxY - (py + 0.5) * MmPerPx);

        /// <summary>Uv mapping → pixel in the loaded image (fractional).</summary>
        public PointF ToPixel(Vec2 m) => new PointF(
            (float)((m.X - MinX) / MmPerPx), (float)((MaxY - m.Y) / MmPerPx));

        /// <summary>
        /// The invariant culture keeps the decimal point as "." so Parse can read the text back on
        /// any locale.
        /// </summary>
        public string Serialize() => string.Join(";",
                     new object[] { MinX, MaxY, MmPerPx, WidthPx, HeightPx, Mode, Faces }
                         .Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)));

        public static UvFrame Parse(string text)
        {
            var a = text?.Trim().Split(';');
            // Fewer than seven fields gives null; malformed numbers still throw.
            if (a == null || a.Length < 7) return null;
            var c = CultureInfo.InvariantCulture;
            return new UvFrame
            {
                MinX = double.Parse(a[0], c), MaxY = double.Parse(a[1], c), MmPerPx = double.Parse(a[2], c),
                WidthPx = int.Parse(a[3], c), HeightPx = int.Parse(a[4], c), Mode = a[5], Faces = int.Parse(a[6], c),
            };
        }

        /// <summary>
        /// True when the aspect ratio w/h is within 1% of the frame's; the pixel size itself may
        /// differ.
        /// </summary>
        public bool Fits(int w, int h) =>
            Math.Abs((double)w / h - (double)WidthPx / HeightPx) < 0.01 * WidthPx / HeightPx;
    }
}
