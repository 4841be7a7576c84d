using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Blue-noise scatter over the frame — points with a guaranteed minimum
    /// spacing from each other.
    /// </summary>
    public sealed class GenFill : PointGenerator
    {
        public GenFill() { Rotation = PointRotation.Fixed; }
        [Browsable(false)]
        public override bool HasCurves => false;
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f)
        { yield break; }

        internal override IEnumerable<GenPoint> Points(CreaseFrame f)
        {
            if (Spacing < 0.05) { f.Notes.Add(Name + ": spacing below 0.05 mm"); yield break; }
            // On a periodic frame the scatter covers exactly one period across, so it repeats
            // without gaps; otherwise it covers the padded box.
            double x0 = f.Period > 0 ? f.PeriodStart : f.PadMin.X, x1 = f.Period > 0 ? f.PeriodStart + f.Period : f.PadMax.X;
            double w = x1 - x0, h = f.PadMax.Y - f.PadMin.Y;
            // The pattern is generated about the origin and is moved onto the centre of the area.
            var origin = new Vec2((x0 + x1) / 2, (f.PadMin.Y + f.PadMax.Y) / 2);
            List<Vec2> mine;
            try { mine = Pattern2D.PoissonDisk(Spacing, Seed, w, h);
            } catch (InvalidOperationException e) { f.Notes.Add(Name + ": " + e.Message); yield break; }
            // Points near the period's start, so the spacing also holds across
            // the seam to the next period.
            List<Vec2> left = f.Period > 0 ? mine.Select(o => origin + o).Where(q => q.X < x0 + Spacing).ToList() : new List<Vec2>();
            foreach (var o in mine)
            {
                var q = origin + o;
                // A point in the last Spacing of the period is dropped when it comes within
                // Spacing of a left-edge point shifted one period to the right, so the minimum
                // distance also holds across the seam.
                if (q.X > x1 - Spacing && left.Any(l => (l + new Vec2(f.Period, 0) - q).Length < Spacing)) continue;
                yield return new GenPoint { P = q, Scale = SizePercent / 100, Angle = ShapeAngle };
            }
        }
    }
}
