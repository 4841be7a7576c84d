using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AdvancedSurfaceTools
{
    /// <summary>Contour lines of one formula: the rows of a grid wherever the formula reads Level + k × Step — the same
    /// pattern with every level (topographic lines, rings of a dome, ...).</summary>
    public sealed class GenContours : PointGenerator
    {
        [Category("2 Contours"), DisplayName("Formula")]
        [Description("A value from x, y (mm) and L (the length around a closed surface); a row wherever it is Level + k × Step. " +
                     "E.g. sqrt(x^2+y^2) (rings), y - 3*sin(2*pi*x/20) (waves), 10*noise(x/15, y/15) (topographic lines).")]
        public string Formula { get; set; } = "y - 3*sin(2*pi*x/20)";

        [Category("2 Contours"), DisplayName("Step")]
        public double Step { get; set; } = 6;

        [Category("2 Contours"), DisplayName("Level")]
        public double Level { get; set; }

        [Category("2 Contours"), DisplayName("Resolution (mm)")]
        public double Resolution { get; set; }

        /// <summary>
        /// The row is the number of whole steps between Level and the formula's value at the
        /// curve's middle point, e.g. value 19, Level 1, Step 6 gives row 3.
        /// </summary>
        internal override double RowOf(Vec2[] pts, int index, CreaseFrame f)
        {
            try
            {
                GeoExpression e = GeoExpression.Compile(Formula, new[] { "x", "y", "L" });
                Vec2 a = pts[pts.Length / 2];
                // A zero or negative Step is held at 1e-9 so the division never fails; it then
                // gives very large row numbers.
                return Math.Round((e.Eval(new[] { a.X, a.Y, f.Period }) - Level) / Math.Max(1e-9, Step));
            }
            catch (FormatException) { return index; }
        }

        /// <summary>
        /// The tracing is delegated with the same settings, so rows found here follow the same
        /// levels as the traced curves.
        /// </summary>
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f)
        {
            // the crease tool's own tracing, fed the formula, the step and the level
            CreaseContours g = new CreaseContours { Name = Name, Formula = Formula, Step = Step, Level = Level,
                                                    Resolution = Resolution };
            return g.Curves(f);
        }
    }
}
