/*
 * Builds rows counted in from the surface's edge by handing its settings to a CreaseOffsets, and
 * numbers each row by its distance from the edge for the 'across curves' taper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AdvancedSurfaceTools
{
    // Edge rows: rows counted in from the surface's edge, a row spacing apart.
    public sealed class GenOffsets : PointGenerator
    {
        [Category("2 Edge rows"), DisplayName("Row spacing (mm)"), Description("Distance between neighbouring rows.")]
        public double RowSpacing { get; set; } = 5;
        [Category("2 Edge rows"), DisplayName("Rows"), Description("How many rows (0 = as many as fit).")]
        public int Count { get; set; } = 2;
        [Category("2 Edge rows"), DisplayName("First row (mm)"), Description("Distance of the first row from the edge (0 = one row spacing).")]
        public double First { get; set; }
        [Category("2 Edge rows"), DisplayName("Resolution (mm)"), Description("Grid the rows are traced on (0 = automatic).")]
        public double Resolution { get; set; }

        /// <summary>
        /// The distance from the row's middle point to the edge, in row spacings and rounded to
        /// quarters: 10.2 mm with a spacing of 5 gives 2, and rows at the same distance share a
        /// level.
        /// </summary>
        internal override double RowOf(Vec2[] pts, int index, CreaseFrame f) =>
            f.Outline == null ? index : Math.Round(f.Outline.DistanceToEdge(pts[pts.Length / 2], 1e6) / Math.Max(0.001, RowSpacing) * 4) / 4;
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) =>
            new CreaseOffsets { Name = Name, Spacing = RowSpacing, First = First, Count = Count, Resolution = Resolution }.Curves(f);
    }
}
