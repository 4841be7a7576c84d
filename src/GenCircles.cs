/*
 * Produces Count closed circles whose centre and radius move linearly from a first to a last
 * circle. The two centres are the handles. ScaleBy scales only the radii, rounded to 3 decimals,
 * and leaves the centres where they are.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AdvancedSurfaceTools
{
    /// <summary>Concentric circles between two centres/radii — the steps, or a fixed number copied onto each.</summary>
    public sealed class GenCircles : PointGenerator
    {
        private const string C = "2 Circles";

        [Category(C), DisplayName("First centre X (mm)")] public double X1 { get; set; }
        [Category(C), DisplayName("First centre Y (mm)")] public double Y1 { get; set; }
        [Category(C), DisplayName("First radius (mm)")] public double R1 { get; set; } = 5;
        [Category(C), DisplayName("Last centre X (mm)")] public double X2 { get; set; } = 8;
        [Category(C), DisplayName("Last centre Y (mm)")] public double Y2 { get; set; }
        [Category(C), DisplayName("Last radius (mm)")] public double R2 { get; set; } = 30;
        [Category(C), DisplayName("Circles")]
        [Description("How many circles, the first and the last included.")]
        public int Count { get; set; } = 6;
        [Category(C), DisplayName("Same count")]
        [Description("Every circle gets as many points as the first (spokes), else Spacing on each.")]
        public bool SameCount { get; set; }
        public GenCircles() { Spacing = 5; }

        [Browsable(false)] public override int HandleCount => 2;
        public override Vec2 GetHandle(int i) => i == 0 ? new Vec2(X1, Y1) : new Vec2(X2, Y2);
        public override void SetHandle(int i, Vec2 p) { if (i == 0) { X1 = p.X; Y1 = p.Y; } else { X2 = p.X; Y2 = p.Y; } }
        public override bool ScaleBy(double k) { R1 = Math.Round(R1 * k, 3); R2 = Math.Round(R2 * k, 3); return true; }

        /// <summary>
        /// The point count is the first circle's circumference over Spacing, e.g. radius 5 with
        /// Spacing 5 gives round(31.4 / 5) = 6; it is 0 when SameCount is off.
        /// </summary>
        internal override int FixedCount(CreaseFrame f) =>
            SameCount ? Math.Max(1, (int)Math.Round(2 * Math.PI * Math.Max(0.001, Math.Abs(R1)) / Spacing)) : 0;

        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f)
        {
            // Count is clamped to 1–500; with a single circle t is 0, so only the first circle is
            // produced.
            int count = Math.Max(1, Math.Min(Count, 500));
            for (int k = 0; k < count; k++)
            {
                double t = count == 1 ? 0 : (double)k / (count - 1);
                // The radius is taken as an absolute value, so radii passing through zero mirror.
                // Circles under 1e-6 are skipped, e.g. R1 = 5, R2 = −5 and Count 3 yield only two
                // circles.
                double r = Math.Abs(R1 + (R2 - R1) * t);
                if (r < 1e-6) continue;
                yield return (CreaseSource.Circle(new Vec2(X1 + (X2 - X1) * t, Y1 + (Y2 - Y1) * t), r), true);
            }
        }
    }
}
