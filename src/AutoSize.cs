/*
 * Estimates how many cells of a given spacing fit an area and, when that passes TooMany, moves to
 * a coarser spacing from a fixed list so the count lands near Target. Scaled rescales another
 * value by the same spacing ratio.
 */
using System;

namespace AdvancedSurfaceTools
{
    public static class AutoSize
    {
        public const int TooMany = 1500;
        public const int Target = 600;

        public const double SquareCell = 1.0;
        public const double HexCell = 0.8660254037844386;
        public const double TriangleCell = 0.4330127018922193;
        public const double DiamondCell = 0.5;
        public const double RandomCell = 1.27;

        /// <summary>
        /// Cells = area / (cellArea · spacing²). A non-positive or NaN spacing or cell area gives
        /// 0.
        /// </summary>
        public static double Count(double areaMm2, double spacing, double cellArea)
        {
            if (!(spacing > 0) || !(cellArea > 0))
                return 0;
            return areaMm2 / (cellArea * spacing * spacing);
        }

        public static double Spacing(double areaMm2, double spacing, double cellArea)
        {
            if (!(areaMm2 > 0) || !(cellArea > 0) || Count(areaMm2, spacing, cellArea) <= TooMany)
                return spacing;

            // Example: 10000 mm² of square cells at spacing 2 gives 2500 cells, so wanted ≈ 4.08.
            // The log-nearest nice value is 4, which gives 625 cells, so 4 is returned.
            double wanted = Math.Sqrt(areaMm2 / (Target * cellArea));
            double best = Nice[Nice.Length - 1];
            foreach (double s in Nice)
            {
                if (Math.Abs(Math.Log(s / wanted)) < Math.Abs(Math.Log(best / wanted)))
                    best = s;
            }
            if (best < wanted && Count(areaMm2, best, cellArea) > TooMany)
                best = wanted;
            return Math.Max(spacing, best);
        }

        public static double Scaled(double value, double oldSpacing, double newSpacing)
        {
            if (!(oldSpacing > 0) || newSpacing == oldSpacing)
                return value;
            double was = value * newSpacing / oldSpacing;
            // Rounds to 0.1 below 1, to 0.5 below 5 and to 1 otherwise, and never goes under one
            // step. For example, 0.01 scaled from spacing 2 to 1 becomes 0.1.
            double step = was < 1 ? 0.1 : was < 5 ? 0.5 : 1.0;
            return Math.Max(step, Math.Round(was / step) * step);
        }

        private static readonly double[] Nice =
        {
            1.0, 1.2, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, 6.0, 8.0, 10.0, 12.0,
            15.0, 20.0, 25.0, 30.0, 40.0, 50.0, 60.0, 80.0, 100.0, 120.0, 150.0, 200.0
        };
    }
}
