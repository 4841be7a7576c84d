using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// "Fit to outline" for a straight lattice. A rectangle or a periodic strip is solved exactly: whole
    /// clean steps along the face, stretch closing the cross direction, the frame on the face's corner.
    /// Any other outline goes through <see cref="Search"/>, which scores candidates by how cleanly the
    /// outline cuts the cells along it.
    /// </summary>
    public static class GeoFit
    {
        /// <summary>
        /// The ±15 % band for cell size. Pass 1 covers it in thirds; pass 2 covers it in twelfths,
        /// clamped to the band.
        /// </summary>
        const double MaxChange = 0.15;                  // per-axis step for the searched knobs
        public static int FitThreads;                   // from SWPM_FIT_THREADS; 0 = no limit
        /// <summary>
        /// A fraction within 0.07 of a clean value costs nothing. For example, 0.30 is 0.05 from ¼
        /// and scores 0.
        /// </summary>
        const double Tolerance = 0.07;                  // distance from a clean inside fraction still counted as clean
        static readonly double[] Clean = { 0, 1.0 / 4, 2.0 / 4, 3.0 / 4, 1.0 };  // inside fractions that count as a clean cut
        // Sample radii, as fractions of the way from a cell's centre to its corners and edge midpoints.
        static readonly double[] Radii = { 0.22, 0.48, 0.73, 0.95 };
        static readonly double Skew = 0.13;

        static GeoFit()
        {
            // A missing, non-numeric, zero or negative value all read as 0.
            FitThreads = int.TryParse(Environment.GetEnvironmentVariable("SWPM_FIT_THREADS"), out int n) && n > 0 ? n : 0;
        }

        /// <summary>
        /// The lattice's clean step along each axis, in units of the cell size.
        /// </summary>
        public static (double, double) CleanSteps(GeoLatticeType t)
        {
            switch (t)
            {
                case GeoLatticeType.Square: return (1, 1);
                case GeoLatticeType.Diamond: return (0.5, 0.5);
                // Hexagonal: half a cell along and √3/2 ≈ 0.866 across, which is the row spacing
                // of a triangular lattice.
                default: return (0.5, Math.Sqrt(3) / 2);
            }
        }
        public static GeoSettings Fit(GeoSettings current, FaceOutline outline, bool rotate, out string note)
        {
            var result = current.Clone();
            if (outline == null || outline.IsEmpty) { note = "no faces to fit to"; return result; }
            if (current.Lattice == GeoLatticeType.Voronoi)
            {
                note = "Fit is for regular lattices; Voronoi cells have no clean lines (move or reseed them instead)";
                return result;
            }
            if (current.IsRadial)
            {
                note = "Fit is for straight lattices; a radial lattice fits itself (Fit to outline: drag its centre onto the faces' centre)";
                return result;
            }
            if (current.Lattice == GeoLatticeType.Strips || current.Lattice == GeoLatticeType.Sketch
                || current.Warped || current.Follows)
            {
                note = "Fit is for straight lattices; strips and bent (warped) lattices have no clean border lines";
                return result;
            }
            double period = outline.Period;
            // Only rectangles and periodic strips have an exact answer. Everything else goes to
            // the search.
            bool direct = OutlineMask.IsRectangle(outline) || period > 0;
            double mod = ((current.Rotation % 360) + 360) % 360;
            // IEEERemainder gives values in [-45, 45], so 89.9999999 counts as clean as well as
            // 0.0000001.
            bool clean = Math.Abs(Math.IEEERemainder(mod, 90)) < 1e-6;
            if (direct && (clean || rotate))
            {
                double baseAngle = clean ? mod : 0;
                var angles = new List<double> { baseAngle };
                if (rotate && period <= 0) angles.Add((baseAngle + 90) % 360);    // the other clean turn
                // A periodic strip keeps its seam direction, so only 0 or 180 is allowed, and the
                // 90° alternative added above is dropped.
                if (period > 0) angles = new List<double> { Math.Abs(Math.IEEERemainder(mod, 180)) < 1e-6 ? mod : 0 };
                GeoSettings best = null; double bestCost = double.MaxValue;
                foreach (double a in angles)
                {
                    var candidate = FitRectangle(current, outline, a);
                    // The cost is the relative change in cell size plus the relative change in
                    // stretch. Ties keep the earlier angle, the current one.
                    double cost = Math.Abs(candidate.CellSize / current.CellSize - 1) + Math.Abs(candidate.Stretch / Math.Max(1e-9, current.Stretch) - 1);
                    if (cost < bestCost - 1e-9) { bestCost = cost; best = candidate; }
                }
                note = Describe(current, best, outline, "rectangle, exact");
                return best;
            }
            var result2 = Search(current, outline, rotate);
            note = Describe(current, result2, outline, "best clean border found");
            return result2;
        }
        /// <summary>
        /// The exact answer for a rectangle at angle <paramref name="angle"/> (degrees): the cell size spans
        /// the extent along the lattice in whole clean steps (on a periodic strip, whole cells per period),
        /// the stretch makes the cross extent a whole number of rows, and the frame sits on the face's corner.
        /// </summary>
        static GeoSettings FitRectangle(GeoSettings current, FaceOutline o, double angle)
        {
            var result = current.Clone();
            result.Rotation = angle;
            bool vertical = Math.Abs(Math.IEEERemainder(angle, 180)) > 45;
            // For a lattice turned near 90°, the box's height runs along the lattice and its width
            // across it.
            double u = o.Max.X - o.Min.X, v = o.Max.Y - o.Min.Y, diagLen = vertical ? v : u, diagCross = vertical ? u : v;
            var (ux, uy) = CleanSteps(result.Lattice);
            double drawnStretch = current.Stretch > 0 ? current.Stretch : 1;
            // On a periodic strip the cell length divides the period into whole cells.
            double c0 = o.Period > 0 ? o.Period / Math.Max(1, Math.Round(o.Period / current.CellSize))
                                     : Whole(diagLen, ux, current.CellSize);
            result.CellSize = c0;
            // The row count uses the drawn stretch, and the stretch is then re-solved so the rows
            // close the cross extent exactly. Example: cross 50, square cell 10, stretch 1 gives 5
            // rows and a stretch of 1.0.
            int kNear = Math.Max(1, (int)Math.Round(diagCross / (uy * c0 * drawnStretch)));
            result.Stretch = diagCross / (kNear * uy * c0);
            result.OffsetX = o.Period > 0 ? current.OffsetX : o.Min.X;    // periodic strips tile by shifting, not framing
            result.OffsetY = o.Min.Y;
            return result;
        }

        /// <summary>
        /// A measured extent as an exact whole count of clean steps beside a drawn value of
        /// <paramref name="c0"/>: the nearest whole-step count and its two neighbours, re-solved to span
        /// it, the one closest to the drawn value wins.
        /// </summary>
        static double Whole(double length, double u, double c0)
        {
            // Example: length 100, step 1, c0 = 30 gives k = 3 and 33.33. Checking k = 2 gives 50
            // and k = 4 gives 25. The value 25 is 0.167 away, worse than 33.33 at 0.111, so 33.33
            // stays.
            int k = Math.Max(1, (int)Math.Round(length / (u * c0)));
            double best = length / (k * u);
            foreach (int kk in new[] { k - 1, k + 1 })
                if (kk >= 1)
                {
                    double span = length / (kk * u);
                    if (Math.Abs(span / c0 - 1) < Math.Abs(best / c0 - 1)) best = span;
                }
            return best;
        }

        /// <summary>
        /// Three passes, lower score wins: angle and cell size (±15 %) with a coarse frame shift, then
        /// cell size (bounded to ±15 % of the drawn one) and a finer frame shift around the best, then
        /// the frame shift alone at the finest step.
        /// </summary>
        static GeoSettings Search(GeoSettings current, FaceOutline o, bool rotate)
        {
            var mask = new OutlineMask(o);
            var angles = new List<double> { current.Rotation };
            if (rotate && o.Period <= 0)
            {
                double lattice = OutlineMask.DominantAngle(o) ?? 0;
                foreach (double d in new double[] { 0, 90, 30, 60 }) angles.Add(lattice + d);
            }
            // Angles are rounded to 6 decimals before Distinct, so 0 and 360, or the current
            // rotation and an equal dominant angle, are tried only once.
            angles = angles.Select(a => Math.Round(((a % 360) + 360) % 360, 6)).Distinct().ToList();
            // The current settings are the baseline. A candidate must beat them by more than 1e-9,
            // so an even tie leaves the settings unchanged.
            var best = current.Clone(); double bestScore = Score(current, mask);
            var (ux, uy) = CleanSteps(current.Lattice);
            double s0 = current.Stretch > 0 ? current.Stretch : 1;
            var cands = new List<GeoSettings>();
            foreach (double a in angles)
                for (int i = -3; i <= 3; i++)
                    for (int fi = 0; fi < 4; fi++)
                        for (int fj = 0; fj < 4; fj++)
                            cands.Add(Build(current, a, current.CellSize * (1 + MaxChange * i / 3.0), fi / 4.0, fj / 4.0));
            Eval(cands);
            // pass 2: cell size and frame together around the best so far
            cands.Clear();
            for (int i = -2; i <= 2; i++)
                for (int fi = -2; fi <= 2; fi++)
                    for (int fj = -2; fj <= 2; fj++)
                        cands.Add(Build(best, best.Rotation, Math.Max(current.CellSize * 0.85, Math.Min(current.CellSize * 1.15, best.CellSize * (1 + MaxChange * i / 12.0))), fi / 16.0, fj / 16.0));
            Eval(cands);
            // pass 3: the frame alone, finest step
            cands.Clear();
            for (int fi = -3; fi <= 3; fi++)
                for (int fj = -3; fj <= 3; fj++)
                    cands.Add(Build(best, best.Rotation, best.CellSize, fi / 64.0, fj / 64.0));
            Eval(cands);
            return best;

            void Eval(List<GeoSettings> candidates)
            {
                double[] scores = new double[candidates.Count];
                // Scores run in parallel but are written to separate slots. The pick is made
                // serially in index order, so the result does not depend on thread timing.
                Parallel.For(0, candidates.Count, new ParallelOptions { MaxDegreeOfParallelism = FitThreads > 0 ? FitThreads : -1 }, i => scores[i] = Score(candidates[i], mask));
                for (int i = 0; i < candidates.Count; i++)
                    if (scores[i] < bestScore - 1e-9) { bestScore = scores[i]; best = candidates[i]; }
            }

            GeoSettings Build(GeoSettings from, double angle, double size, double fi, double fj)
            {
                var cand = from.Clone(); cand.Rotation = angle; cand.CellSize = size;
                // The shift is measured in lattice axes and then turned into world axes by the
                // candidate's angle.
                var basis = new Vec2(size * ux * 2 * (fi), size * uy * s0 * 2 * (fj)).Rotated(angle * Math.PI / 180);
                cand.OffsetX = from.OffsetX + basis.X; cand.OffsetY = from.OffsetY + basis.Y;
                return cand;
            }
        }
        /// <summary>
        /// Smaller is better: for every cell the outline cuts, how far the fraction of its sample points
        /// inside the mask lies from a clean value (0, ¼, ½, ¾, 1), beyond the tolerance. Cells wholly
        /// inside give a small bonus as a tie-break.
        /// </summary>
        public static double Score(GeoSettings s, OutlineMask mask)
        {
            var outline = mask.Outline;
            var lat = GeoLattice.Build(s, outline.Min, outline.Max);
            double wrongness = 0; int emptyCells = 0;
            foreach (var c in lat.Cells)
            {
                Vec2[] corners = c.Corners.Select(i => lat.Vertices[i]).ToArray();
                // The corners plus the centre give a quick test. It only skips the detailed
                // sampling when all of these points agree.
                int hit = corners.Count(mask.Inside) + (mask.Inside(c.Center) ? 1 : 0);
                if (hit == corners.Length + 1) { emptyCells++; continue; }    // wholly inside
                if (hit == 0) continue;                                       // wholly outside, nothing to measure
                int good = 0, n = 0;
                foreach (var p in Samples(c.Center, corners)) { n++; if (mask.Inside(p)) good++; }
                double frac = (double)good / n;
                // All samples inside while a corner is out counts as inside. The lattice cut is
                // too fine to see at this sampling.
                if (frac >= 1) { emptyCells++; continue; }
                wrongness += Math.Max(0, Clean.Min(v => Math.Abs(frac - v)) - Tolerance);
            }
            // The bonus is 1e-4 per cell wholly inside. It is too small to outweigh any real
            // clean-cut difference.
            return wrongness - emptyCells * 1e-4;
        }

        /// <summary>Sample points of a cell: towards each corner and each edge midpoint at the
        /// <see cref="Radii"/> fractions, every ray turned by <see cref="Skew"/>.</summary>
        static IEnumerable<Vec2> Samples(Vec2 c, Vec2[] corners)
        {
            for (int k = 0; k < corners.Length; k++)
            {
                Vec2 mid = (corners[k] + corners[(k + 1) % corners.Length]) * 0.5;
                foreach (double r in Radii)
                {
                    // The rays are turned off the corner and midpoint directions so that samples
                    // do not line up on the axis-aligned grid of the mask.
                    yield return c + (corners[k] - c).Rotated(Skew) * r;
                    yield return c + (mid - c).Rotated(Skew) * r;
                }
            }
        }

        static string Describe(GeoSettings before, GeoSettings after, FaceOutline o, string how)
        {
            var (ux, uy) = CleanSteps(after.Lattice);
            bool vertical = Math.Abs(Math.IEEERemainder(after.Rotation, 180)) > 45;
            double u = o.Max.X - o.Min.X, v = o.Max.Y - o.Min.Y;
            string spans = OutlineMask.IsRectangle(o) || o.Period > 0
                ? $"{(vertical ? v : u) / (ux * after.CellSize):0.#} × {(vertical ? u : v) / (uy * after.CellSize * after.Stretch):0.#} clean steps, "
                : "";
            return $"Fit ({how}): {spans}cell {after.CellSize:0.###} mm (was {before.CellSize:0.###}), stretch {after.Stretch:0.###}"
                + (Math.Abs(after.Rotation - before.Rotation) > 1e-6 ? $", rotation {after.Rotation:0.#}°" : "");
        }
    }
}
