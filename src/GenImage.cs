/*
 * Scatters points over a placed, rotated image so they crowd where it is dark, or light when
 * inverted, by Poisson-disk sampling with a radius that varies with darkness. The PNG bytes are
 * the serialized state. An ImageField built from them is cached and is updated with the current
 * centre, width and rotation on every use. The two handles and the move, rotate and scale
 * overrides edit only the centre, rotation and width; the height follows the image's aspect.
 * Points clips the image's rotated rectangle to the frame, seeds it with a jittered grid, grows it
 * outward, then drops points lighter than the threshold.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Generates points at dark spots of an image. The image is placed by two handles —
    /// centre and width — on the faces.
    /// </summary>
    public sealed class GenImage : PointGenerator
    {
        private const string I = "2 Image";

        /// <summary>The image's PNG pixels — serialized with the model.</summary>
        private byte[] _png;

        /// <summary>Built from the PNG on demand.</summary>
        [XmlIgnore]
        private ImageField _field;

        /// <summary>
        /// Setting new bytes drops the cached field, so the next Field() call rebuilds it from
        /// them.
        /// </summary>
        [Browsable(false)]
        public byte[] ImagePng { get => _png; set { _png = value; _field = null; } }

        [Category(I), DisplayName("Centre X (mm)")]
        public double X { get; set; }

        [Category(I), DisplayName("Centre Y (mm)")]
        public double Y { get; set; }

        [Category(I), DisplayName("Rotation (°)")]
        public double ImageRotation { get; set; }

        [Category(I), DisplayName("Invert"), Description("Bright = dense instead of dark = dense.")]
        public bool Invert { get; set; }

        [Category(I), DisplayName("Size from the image"),
         Description("Size at black, Size at the end at white (else Size everywhere).")]
        public bool SizeFromImage { get; set; }

        [Category(I), DisplayName("Image"), ReadOnly(true)]
        public string ImageName { get; set; } = "";

        [Category(I), DisplayName("Width (mm)")]
        [Description("The image's width on the faces; the height follows its aspect.")]
        public double Width { get; set; } = 50;

        [Category(I), DisplayName("Spacing in light areas (mm)")]
        [Description("Distance between points where the image is white (Spacing is where it is black).")]
        public double SpacingLight { get; set; } = 8;

        [Category(I), DisplayName("Leave out above (%)")]
        [Description("No points where the image is lighter than this (100 = everywhere).")]
        public double Threshold { get; set; } = 95;

        public GenImage()
        {
            Spacing = 2.5;
            Rotation = PointRotation.Fixed;
            SizeEndPercent = 40;
        }

        [Browsable(false)]
        public override bool HasCurves => false;

        private ImageField Field()
        {
            // The field is built once per PNG, but placement is copied in on each call, so changes
            // to X, Y, Width and rotation take effect without a rebuild; tiling is always off.
            if (_field == null) _field = new ImageField { ImagePng = _png };
            _field.X = X; _field.Y = Y; _field.Width = Width;
            _field.Rotation = ImageRotation; _field.Tile = false;
            return _field;
        }

        /// <summary>The dark value at a point on the faces — NaN outside the image, so points
        /// there are left out.</summary>
        private double Dark(Vec2 p, FaceOutline outline)
        {
            ImageField f = Field();
            double hw = Width / 2, hh = f.HeightMm / 2;
            // Rotating the offset by the negative rotation puts the point in the image's own axes,
            // where the image is the box ±Width/2 by ±HeightMm/2.
            Vec2 l = new Vec2(p.X - X, p.Y - Y).Rotated(-ImageRotation * Math.PI / 180);
            if (Math.Abs(l.X) > hw || Math.Abs(l.Y) > hh) return double.NaN;
            double w = f.Weight(p, outline);
            // Without Invert the darkness is 1 − weight; with Invert the weight is used as is.
            return Invert ? w : 1 - w;
        }

        // The two handles: the centre and the middle of the right edge.

        [Browsable(false)]
        public override int HandleCount => 2;

        public override Vec2 GetHandle(int i)
        {
            if (i == 0) return new Vec2(X, Y);
            double a = ImageRotation * Math.PI / 180;
            // Handle 1 sits Width/2 from the centre along the rotated X axis, at the middle of the
            // right edge.
            return new Vec2(X + Math.Cos(a) * Width / 2, Y + Math.Sin(a) * Width / 2);
        }

        public override void SetHandle(int i, Vec2 p)
        {
            if (i == 0) { X = Math.Round(p.X, 2); Y = Math.Round(p.Y, 2); return; }
            // Dragging handle 1 sets Width to twice its distance from the centre, at least 0.1 mm,
            // without changing rotation; e.g. dropped 30 mm away it gives 60 mm.
            Width = Math.Round(Math.Max(0.1, 2 * (p - new Vec2(X, Y)).Length), 2);
        }

        public override void MoveBy(Vec2 d) { X = Math.Round(X + d.X, 2); Y = Math.Round(Y + d.Y, 2); }

        public override bool RotateBy(double degrees) { ImageRotation = Normalize(ImageRotation + degrees); return true; }

        /// <summary>
        /// Only Width is scaled; the height follows from the aspect.
        /// </summary>
        public override bool ScaleBy(double k) { Width = Math.Round(Width * k, 2); return true; }

        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f)
        {
            if (_png == null) yield break;
            double hw = Width / 2, hh = Field().HeightMm / 2;
            double a = ImageRotation * Math.PI / 180;
            Vec2 c = new Vec2(X, Y);
            // The curve is the image's outline: its four corners, rotated about the centre, as one
            // closed ring.
            yield return (new[] { new Vec2(-hw, -hh), new Vec2(hw, -hh), new Vec2(hw, hh),
                                  new Vec2(-hw, hh) }.Select(v => c + v.Rotated(a)).ToArray(), true);
        }

        internal override IEnumerable<GenPoint> Points(CreaseFrame f)
        {
            if (_png == null || _png.Length == 0) { f.Notes.Add(Name + ": no image"); return Enumerable.Empty<GenPoint>(); }
            // r0 is the disk radius at full black and r1 at full white; r1 is never below r0.
            double r0 = Math.Max(0.05, Spacing);   // at black
            double r1 = Math.Max(r0, SpacingLight);
            ImageField field = Field();
            double hw = Width / 2, hh = field.HeightMm / 2, th = ImageRotation * Math.PI / 180;
            Func<Vec2, Vec2> toFrame = v => new Vec2(X, Y) + v.Rotated(th);
            List<Vec2> corners = new List<Vec2>
                { new Vec2(-hw, -hh), new Vec2(hw, -hh), new Vec2(hw, hh), new Vec2(-hw, hh) }.Select(toFrame).ToList();

            // On a closed surface X is not clipped to the padded frame; only Y is.
            double x0 = Math.Max(corners.Min(p => p.X), f.Period > 0 ? double.MinValue : f.PadMin.X);
            double x1 = Math.Min(corners.Max(p => p.X), f.Period > 0 ? double.MaxValue : f.PadMax.X);
            double y0 = Math.Max(corners.Min(p => p.Y), f.PadMin.Y);
            double y1 = Math.Min(corners.Max(p => p.Y), f.PadMax.Y);
            if (x1 <= x0 || y1 <= y0) return Enumerable.Empty<GenPoint>();
            // Guards the point count: e.g. a 100 by 100 mm area at r0 = 0.1 gives 10000 / 0.01 =
            // 1,000,000 > 800000, so nothing is generated and a note is added.
            if ((x1 - x0) * (y1 - y0) / (r0 * r0) > 800000)
            { f.Notes.Add(Name + ": too dense for the image's area — raise the spacing"); return Enumerable.Empty<GenPoint>(); }

            // Threshold 95 gives a limit of 0.05, so only points darker than 0.05 survive the
            // final filter; at 100 or above, every point is kept.
            double limit = Math.Max(0, Math.Min(1, 1 - Threshold / 100));   // not darker than this is left out

            // A cell of r0/√2 has a diagonal of r0, so a cell holds at most one point at the
            // smallest radius. Reach widens the search to cover the largest radius: r0 = 2.5 and
            // r1 = 8 give cell ≈ 1.77 and reach = ceil(4.53) + 1 = 6, a 13 by 13 block.
            double cell = r0 / Math.Sqrt(2);
            Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
            List<(Vec2 p, double r, double dark)> pts = new List<(Vec2, double, double)>();
            List<int> active = new List<int>();
            // Seeding from Seed makes the layout repeat for the same settings and image.
            Random rng = new Random(Seed);
            int reach = (int)Math.Ceiling(r1 / cell) + 1;

            // Linear in darkness: dark 0 gives r1, dark 1 gives r0, and dark 0.5 gives their mean.
            Func<double, double> radiusAt = dark => r1 + (r0 - r1) * dark;     // dark -> denser
            Func<Vec2, double, bool> free = (p, r) =>
            {
                int i0 = (int)((p.X - x0) / cell), j0 = (int)((p.Y - y0) / cell);
                for (int i = i0 - reach; i <= i0 + reach; i++)
                    for (int j = j0 - reach; j <= j0 + reach; j++)
                    {
                        if (!grid.TryGetValue(CellKey(i, j), out List<int> lst)) continue;
                        // Two points conflict when closer than the larger of their radii, so a
                        // dense point cannot intrude on a sparse neighbour's disk.
                        foreach (int k in lst) if ((pts[k].p - p).Length < Math.Max(r, pts[k].r)) return false;
                    }
                return true;
            };
            Func<Vec2, bool> add = p =>
            {
                // Points outside the clipped box are rejected first, which also keeps the cell
                // indices from going negative.
                if (p.X < x0 || p.X > x1 || p.Y < y0 || p.Y > y1) return false;
                double dark = Dark(p, f.Outline);
                if (double.IsNaN(dark)) return false;
                double r = radiusAt(dark);
                if (!free(p, r)) return false;
                pts.Add((p, r, dark)); active.Add(pts.Count - 1);
                long k = CellKey((int)((p.X - x0) / cell), (int)((p.Y - y0) / cell));
                List<int> l;
                if (!grid.TryGetValue(k, out l)) grid[k] = l = new List<int>();
                l.Add(pts.Count - 1);
                return true;
            };

            // A jittered grid of 2·r1 tiles gives one candidate per tile, so separate dark areas
            // get seeds before growth starts.
            double tile = r1 * 2;
            for (double x = x0 + tile / 2; x < x1; x += tile)
                for (double y = y0 + tile / 2; y < y1; y += tile)
                    add(new Vec2(x + (rng.NextDouble() - 0.5) * tile, y + (rng.NextDouble() - 0.5) * tile));

            while (active.Count > 0 && pts.Count < 200000)
            {
                int ai = rng.Next(active.Count);
                (Vec2 p, double r, _) = pts[active[ai]];
                bool grew = false;
                for (int tries = 0; tries < 30 && !grew; tries++)
                {
                    // Candidates fall in the ring between r and 2r around the chosen active point,
                    // using that point's own radius.
                    double ang = rng.NextDouble() * 2 * Math.PI, rd = r * (1 + rng.NextDouble());
                    grew = add(p + new Vec2(Math.Cos(ang), Math.Sin(ang)) * rd);
                }
                // An active point with no success in 30 tries is retired by moving the last entry
                // into its slot, which avoids shifting the list.
                if (!grew) { active[ai] = active[active.Count - 1]; active.RemoveAt(active.Count - 1); }
            }

            // With SizeFromImage, scale runs from SizeEndPercent at white to SizePercent at black,
            // converted from percent to a fraction.
            return pts.Where(q => Threshold >= 100 || q.dark > limit).Select(q => new GenPoint
            {
                P = q.p, Angle = ShapeAngle,
                Scale = (SizeFromImage ? SizeEndPercent + (SizePercent - SizeEndPercent) * q.dark : SizePercent) / 100.0,
            });
        }

        /// <summary>
        /// Packs a cell pair into one key; keys that coincide only merge neighbour lists, and free
        /// still checks every candidate by true distance.
        /// </summary>
        internal static long CellKey(int i, int j) => (long)i * 1000003 + j;
    }
}
