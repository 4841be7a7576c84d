/*
 * Traces isolines of a quantity measured on the part's faces and assigns each traced curve to a
 * row. Field copies the current settings into a SurfaceField, which both Curves and RowOf
 * evaluate. Curves samples that field over the frame to find its range, builds the levels Level +
 * k × Step that cover the range, and passes them to Contours.Trace. The value function it traces
 * returns NaN off the outline. RowOf numbers a curve by the level nearest the field value at its
 * middle point. If the outline's surface has not been sampled yet, Curves adds a note and yields
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Isolines of a quantity on the part's own faces — equal curvature,
    /// equal draft, equal height (measured along an axis), equal distance
    /// from a point — traced over the frame.
    /// </summary>
    public sealed class GenPartContours : PointGenerator
    {
        const string P = "2 Part geometry";

        [Category(P), DisplayName("Quantity"), Description("Curvature (1/m = 1000 / radius in mm), Draft (degrees against the axis), Height (mm along the axis), Distance (mm from the point).")]
        public SurfaceQuantity Quantity { get; set; } = SurfaceQuantity.Height;
        [Category(P), DisplayName("Axis"), ShowWhen("Quantity", SurfaceQuantity.Draft, SurfaceQuantity.Height),
         Description("Draft: the pull direction. Height: the direction measured along.")]
        public ModelAxis Axis { get; set; } = ModelAxis.Y;
        [Category(P), DisplayName("Point X (mm)"), ShowWhen("Quantity", SurfaceQuantity.Distance), Description("Distance: the point in model coordinates.")]
        public double PointX { get; set; }
        [Category(P), DisplayName("Point Y (mm)"), ShowWhen("Quantity", SurfaceQuantity.Distance)]
        public double PointY { get; set; }
        [Category(P), DisplayName("Point Z (mm)"), ShowWhen("Quantity", SurfaceQuantity.Distance)]
        public double PointZ { get; set; }
        [Category(P), DisplayName("Step"), Description("Value between neighbouring rows (in the quantity's unit).")]
        public double Step { get; set; } = 6;
        [Category(P), DisplayName("Level"), Description("Shifts the rows: they run where the quantity is Level + k × Step.")]
        public double Level { get; set; }
        [Category(P), DisplayName("Resolution (mm)"), Description("Grid the rows are traced on (0 = automatic).")]
        public double Resolution { get; set; }

        public GenPartContours() { Spacing = 5; }

        SurfaceField Field()
        {
            return new SurfaceField { Quantity = Quantity, Axis = Axis, PointX = PointX, PointY = PointY, PointZ = PointZ };
        }

        internal override double RowOf(Vec2[] pts, int index, CreaseFrame f)
        {
            double v = Field().ValueOf(pts[pts.Length / 2], f.Outline);
            // Example: Level 0, Step 6, a middle value of 13 gives round(2.17) = row 2. A NaN
            // value falls back to the curve's index. The 1e-9 floor keeps a zero step from
            // dividing by zero.
            return double.IsNaN(v) ? index : Math.Round((v - Level) / Math.Max(1e-9, Step));
        }

        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f)
        {
            // A zero or negative step yields no curves and adds no note.
            if (Step <= 1e-9) yield break;
            if (f.Outline?.Surface == null) { f.Notes.Add(Name + ": the part's geometry is not sampled yet (pick faces)"); yield break; }
            SurfaceField field = Field();
            // NaN outside the outline keeps the tracer off the empty parts of the frame.
            Func<Vec2, double> value = p => f.Outline.Contains(p) ? field.ValueOf(p, f.Outline) : double.NaN;
            // Automatic grid: Extent / 250, clamped to 0.2–1 mm. An extent of 100 gives 0.4 mm,
            // and 500 or more gives 1 mm.
            double res = Resolution > 0 ? Resolution : Math.Max(0.2, Math.Min(1, f.Extent / 250));
            double lo = double.MaxValue, hi = double.MinValue;
            // The range comes only from this 61 × 61 sample of the frame box. NaN and infinite
            // values are ignored.
            for (int i = 0; i <= 60; i++)
                for (int j = 0; j <= 60; j++)
                {
                    double v = value(new Vec2(f.Min.X + (f.Max.X - f.Min.X) * i / 60, f.Min.Y + (f.Max.Y - f.Min.Y) * j / 60));
                    if (!double.IsNaN(v) && !double.IsInfinity(v)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
                }
            // lo > hi only when no sample gave a finite value inside the outline.
            if (lo > hi) yield break;
            // Example: lo 2, hi 20, Level 0, Step 6 gives kLo 0 and kHi 4, so the levels are 0, 6,
            // 12, 18 and 24.
            int kLo = (int)Math.Floor((lo - Level) / Step), kHi = (int)Math.Ceiling((hi - Level) / Step);
            if (kHi - kLo > 500) { f.Notes.Add(Name + ": more than 500 rows — raise the step"); yield break; }
            var levels = Enumerable.Range(kLo, kHi - kLo + 1).Select(k => Level + k * Step).ToList();
            foreach (var c in Contours.Trace(value, levels, f, res)) yield return c;
        }
    }
}
