/*
 * Places pattern shapes whose spacing varies over a flat face outline. Factor turns the Spacing
 * modifiers into a clamped multiplier per point. Shapes samples that multiplier's range over the
 * frame and then either subdivides a quadtree of squares (SquareGrid) or scatters poisson-disk
 * sites that become template shapes (Random) or Voronoi cells (Voronoi). RootLevels ties the
 * quadtree's root size to the largest factor, and both placement engines throw past fixed counts.
 * With a frame period, positions wrap so the pattern can close around the face.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static class SpacedLayouts
    {
        public const double MinFactor = 0.15;
        public const double MaxFactor = 6.0;

        /// <summary>Whether the Spacing profiles vary the pattern at all.</summary>
        public static bool Applies(PatternSettings s)
        {
            return s.Kind != PatternKind.Sketch
                && s.Modifiers.Any(m => m.Enabled && m.Target == ModifierTarget.Spacing
                    && m.Combine != ModifierCombine.MaskOnly);
        }

        public static bool Supports(PatternLayout layout)
        {
            // Shapes has branches only for SquareGrid and Voronoi; any other layout takes its
            // Random path.
            return layout == PatternLayout.Voronoi || layout == PatternLayout.Random
                || layout == PatternLayout.SquareGrid;
        }

        /// <summary>Master spacing factor at flat point p.</summary>
        public static Func<Vec2, double> Factor(PatternSettings s, FaceOutline outline)
        {
            // The list is snapshotted once, so adding or removing modifiers later doesn't change
            // the returned function.
            var mods = s.Modifiers.ToList();
            return p =>
            {
                // The stack starts from 100 and is divided by 100, so 250 gives factor 2.5; NaN
                // falls back to 1, and 10 is clamped up to 0.15.
                double f = ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Spacing,
                    p, outline, 100.0, true) / 100.0;
                return double.IsNaN(f) ? 1.0 : Math.Max(MinFactor, Math.Min(MaxFactor, f));
            };
        }

        /// <summary>Shapes placed around s.Pitch with the given local spacing factor, inside the
        /// frame. Random seed: s.Seed.</summary>
        public static List<Shape2D> Shapes(PatternSettings s, CreaseFrame frame, double w, double h,
            Func<Vec2, double> factor, out string note)
        {
            if (s.Pitch <= 0) throw new ArgumentException("Pitch must be > 0.");
            if (s.Size <= 0 && (s.Kind == PatternKind.Body ? s.BodyUsesSize : s.UsesSize))
                throw new ArgumentException("Size must be > 0.");
            double scale = Math.Max(s.Scale, 1e-9), pitch = s.Pitch * scale;
            // The factor's range over the frame:
            double rmin = double.MaxValue, rmax = 0;
            // A 41×41 sample of the factor over the frame gives rmin and rmax, which set the
            // scatter radii and the quadtree root size.
            for (int i = 0; i <= 40; i++) for (int j = 0; j <= 40; j++)
            {
                double f = factor(new Vec2(frame.Min.X + (frame.Max.X - frame.Min.X) * i / 40.0,
                    frame.Min.Y + (frame.Max.Y - frame.Min.Y) * j / 40.0));
                rmin = Math.Min(rmin, f); rmax = Math.Max(rmax, f);
            }
            // Cell shapes come from the layout's own squares or Voronoi polygons; other shape
            // types copy this template through Emit.
            List<Piece2D> template = s.Effective == ShapeType.Cell ? null : Pattern2D.ShapeTemplate(s);
            var result = new List<Shape2D>();

            // ---- SquareGrid: squares whose side equals the local spacing ----
            if (s.Layout == PatternLayout.SquareGrid)
            {
                // Fit a whole number of squares around the direction's period: Pitch is
                // only a hint there.
                double ang = (s.Rotation % 180 + 180) % 180;
                // Only at 0 or 180 degrees do square rows run along the period, so only then is
                // the scale refitted. Example: period 110, scaled pitch 10 and rmax 3 give
                // RootLevels 2, def 40 and nCopies round(2.75) = 3; scale × 110/120 then makes
                // each root square 36.67 mm.
                if (frame.Period > 0 && (ang < 1e-6 || ang > 180 - 1e-6))
                {
                    double def = pitch * (1 << RootLevels(rmax));
                    int nCopies = Math.Max(1, (int)Math.Round(frame.Period / def));
                    // The clone leaves the caller's settings unchanged; the fitted s, scale and
                    // pitch are used from here on, Emit included.
                    s = s.Clone();
                    s.Scale = scale * frame.Period / ((double)nCopies * def);
                    scale = s.Scale;
                    pitch = s.Pitch * scale;
                    note = $", fitted around: {nCopies} × {frame.Period / nCopies:0.###} mm";
                }
                else if (frame.Period > 0) note = ", not seamless around: set Rotation to 0 (or 180)°";
                else note = "";
                double lo = double.MaxValue, hi = 0;
                var placed = s;
                // The quadtree works in unscaled pattern coordinates, so both the factor and the
                // coverage test map points with Pattern2D.Place first.
                foreach (var sq in Quadtree(p => factor(Pattern2D.Place(p, placed)),
                    s.Pitch, w, h, rmax, (c, size) =>
                {
                    Vec2 at = Pattern2D.Place(c, placed);
                    // A square is kept while its placed centre lies within about half its scaled
                    // diagonal (0.71·size·scale) plus 1 mm of the frame; with a period the x test
                    // is dropped.
                    double reach = size * scale * 0.71 + 1.0;
                    return (frame.Period > 0 || (at.X >= frame.Min.X - reach && at.X <= frame.Max.X + reach))
                        && at.Y >= frame.Min.Y - reach && at.Y <= frame.Max.Y + reach;
                }))
                {
                    lo = Math.Min(lo, sq.size); hi = Math.Max(hi, sq.size);
                    Vec2 at = Pattern2D.Place(sq.center, s);
                    if (template != null)
                    {
                        // Size is relative to Pitch, so a leaf twice the Pitch draws the template
                        // at twice the scale.
                        Emit(at, sq.size / s.Pitch);
                        continue;
                    }
                    double half = sq.size / 2.0;
                    var corners = new[]
                    {
                        new Vec2(sq.center.X - half, sq.center.Y - half), new Vec2(sq.center.X + half, sq.center.Y - half),
                        new Vec2(sq.center.X + half, sq.center.Y + half), new Vec2(sq.center.X - half, sq.center.Y + half) };
                    if (sq.size <= s.WebWidth + 1e-6) continue;
                    var cell = new Shape2D { Center = at, Placed = true, Scale = 1 };
                    // Pieces are built in pattern coordinates at scale 1 and placed point by
                    // point, whereas Voronoi corners already lie in frame coordinates.
                    foreach (var piece in Pattern2D.CellPieces(corners, s, 1.0))
                        cell.Pieces.Add(new Piece2D { Closed = piece.Closed,
                            Points = piece.Points.Select(q => Pattern2D.Place(q, s)).ToArray() });
                    if (cell.Pieces.Count > 0) result.Add(cell);
                }
                note = result.Count == 0 ? "squares" : $"squares of {lo * scale:0.##} … {hi * scale:0.##} mm" + note;
                return result;
            }

            bool voronoi = s.Layout == PatternLayout.Voronoi;
            // Voronoi sites pack at 0.74 of the spacing and other layouts at the full spacing;
            // rMin and rMax bound the scatter radii.
            double k = voronoi ? 0.74 : 1.0;              // packing space between shapes
            Func<Vec2, double> spacing = p => k * pitch * factor(p);
            double rMin = k * pitch * rmin, rMax = k * pitch * rmax;
            // For cells, the sites also cover a margin around the frame.
            double pad = voronoi ? 3 * rMax : 0;
            // With a period, Scatter replaces the x range, so the padding then widens only y.
            List<Vec2> sites = Scatter(spacing, rMin, rMax, s.Seed,
                frame.Min.X - pad, frame.Max.X + pad, frame.Min.Y - pad, frame.Max.Y + pad,
                frame.Period, frame.PeriodStart);
            if (!voronoi)
            {
                foreach (var c in sites) Emit(c, factor(c));
                note = $"shapes, {pitch * rmin:0.##} … {pitch * rmax:0.##} mm apart";
                return result;
            }
            // Seeds of the periodic images carry their copy's index.
            var seeds = new List<(Vec2 p, int index, int ghost)>();
            // With a period, each site also gets copies one period to either side, tagged −1 and
            // +1 and sharing its index, so cells at the seam meet their neighbours across it.
            for (int ii = 0; ii < sites.Count; ii++)
            {
                seeds.Add((sites[ii], ii, 0));
                if (frame.Period > 0)
                {
                    seeds.Add((new Vec2(sites[ii].X + frame.Period, sites[ii].Y), ii, 1));
                    seeds.Add((new Vec2(sites[ii].X - frame.Period, sites[ii].Y), ii, -1));
                }
            }
            foreach (var cell in VoronoiCells.FromSeeds(seeds, rMin, frame.Min.X, frame.Max.X,
                frame.Min.Y, frame.Max.Y, p => 0.06 * spacing(p), p => 2.2 * spacing(p)))
            {
                // With a template only the seed is used, sized by the factor there; otherwise the
                // cell polygon becomes the pieces at the current scale.
                if (template != null) { Emit(cell.Seed, factor(cell.Seed)); continue; }
                var sf = new Shape2D { Center = cell.Seed, Placed = true, Scale = 1 };
                sf.Pieces.AddRange(Pattern2D.CellPieces(cell.Corners, s, scale));
                if (sf.Pieces.Count > 0) result.Add(sf);
            }
            note = $"cells, {pitch * rmin:0.##} … {pitch * rmax:0.##} mm across";
            return result;

            // Translates the template pieces to at and stores scale·size and the rotation on the
            // shape instead of in the points.
            void Emit(Vec2 at, double size)
            {
                var sh = new Shape2D { Center = at, Placed = true, Scale = scale * size, Angle = s.Rotation };
                foreach (var piece in template)
                    sh.Pieces.Add(new Piece2D { Closed = piece.Closed,
                        Points = piece.Points.Select(q => q + at).ToArray() });
                if (sh.Pieces.Count > 0) result.Add(sh);
            }
        }

        /// <summary>Bridson's poisson-disk sampling with a per-point minimum distance
        /// r(p) ∈ [rMin, rMax] (grid cell = rMin/√2). <paramref name="period"/>: the sites
        /// repeat every period millimetres along x, starting at periodStart — the area
        /// keeps its vertical extent. Throws when the pattern would be too dense.</summary>
        public static List<Vec2> Scatter(Func<Vec2, double> spacing, double rMin, double rMax,
            int seed, double x0, double x1, double y0, double y1, double period = 0,
            double periodStart = 0)
        {
            // These floors keep the grid cell positive and R's clamp range valid.
            rMin = Math.Max(0.001, rMin); rMax = Math.Max(rMin, rMax);
            // A period replaces the x range with exactly one period from periodStart; TryAdd wraps
            // points into it.
            if (period > 0) { x0 = periodStart; x1 = periodStart + period; }
            // A cell of rMin/√2 has a diagonal of rMin, so two points in one cell would always be
            // too close; each cell therefore holds at most one point index.
            double cell = rMin / Math.Sqrt(2.0);
            long gw = (long)Math.Ceiling((x1 - x0) / cell) + 1, gh = (long)Math.Ceiling((y1 - y0) / cell) + 1;
            // Example: 1000×1000 mm with rMin 0.2 gives 0.141 mm cells and 7073² ≈ 50 million of
            // them, which throws.
            if (gw * gh > 40000000L) throw new InvalidOperationException("Pattern too dense where the Spacing modifier is lowest: raise the Pitch or the modifier's values.");
            var grid = new int[gw * gh];
            for (int i = 0; i < grid.Length; i++) grid[i] = -1;
            var pts = new List<Vec2>();
            var active = new List<int>();
            double R(Vec2 p) => Math.Max(rMin, Math.Min(rMax, spacing(p)));
            bool Free(Vec2 p, double r)
            {
                // A candidate must lie its own radius away from every stored point, whatever
                // radius that point had, so all cells within that radius are searched.
                int cx0 = (int)((p.X - x0) / cell), cy0 = (int)((p.Y - y0) / cell);
                int reach = (int)Math.Ceiling(r / cell) + (period > 0 ? 1 : 0);
                for (int gy = Math.Max(0, cy0 - reach); gy <= Math.Min(gh - 1, cy0 + reach); gy++)
                    for (int gx = cx0 - reach; gx <= cx0 + reach; gx++)
                    {
                        int x = gx; double shift = 0;
                        if (period > 0)
                        {
                            // Columns below 0 or from gw−1 up wrap by gw−1 columns to the other
                            // side, and the stored point is shifted by a full period for the
                            // distance.
                            if (x < 0) { x += (int)gw - 1; shift = -period; }
                            else if (x >= gw - 1) { x -= (int)gw - 1; shift = period; }
                        }
                        if (x < 0 || x >= gw) continue;
                        int idx = grid[gy * gw + x];
                        if (idx < 0) continue;
                        double dx = pts[idx].X + shift - p.X, dy = pts[idx].Y - p.Y;
                        if (dx * dx + dy * dy < r * r) return false;
                    }
                return true;
            }
            bool TryAdd(Vec2 p)
            {
                // Reduces x into [x0, x0 + period): with period 100 starting at 0, x = 104 becomes
                // 4 and −3 becomes 97.
                if (period > 0) p = new Vec2(x0 + (p.X - x0) - period * Math.Floor((p.X - x0) / period), p.Y);
                if (p.X < x0 || p.X > x1 || p.Y < y0 || p.Y > y1) return false;
                double r = R(p);
                if (!Free(p, r)) return false;
                // Clamping keeps a point lying exactly on x1 or y1 in the last column or row.
                int gx = Math.Min((int)gw - 1, (int)((p.X - x0) / cell)), gy = Math.Min((int)gh - 1, (int)((p.Y - y0) / cell));
                if (grid[gy * gw + gx] >= 0) return false;
                pts.Add(p); active.Add(pts.Count - 1); grid[gy * gw + gx] = pts.Count - 1;
                // This cap catches areas where the grid fits but the point count still grows too
                // large.
                if (pts.Count > 400000) throw new InvalidOperationException(
                    $"Pattern too dense: more than {400000:N0} positions. Raise the Pitch " +
                    "or the Spacing modifier's values.");
                return true;
            }
            var rnd = new Random(seed);
            // A jittered candidate in each 2·rMax square spreads the starting points over the
            // whole area; the centre is tried only if none fits.
            double g0 = 2 * rMax;                // coarse grid for the first points
            for (double sx = x0 + g0 / 2; sx < x1; sx += g0)
                for (double sy = y0 + g0 / 2; sy < y1; sy += g0)
                    TryAdd(new Vec2(sx + (rnd.NextDouble() - 0.5) * g0, sy + (rnd.NextDouble() - 0.5) * g0));
            if (pts.Count == 0) TryAdd(new Vec2((x0 + x1) / 2, (y0 + y1) / 2));
            while (active.Count > 0)
            {
                // Bridson step: a random active point tries 30 candidates at random angles, r to
                // 2r away. If all fail, it is retired by moving the last active entry into its
                // slot, since their order doesn't matter.
                int ai = rnd.Next(active.Count);
                Vec2 a = pts[active[ai]];
                double r = R(a);
                bool ok = false;
                for (int attempt = 0; attempt < 30 && !ok; attempt++)
                {
                    double ang = rnd.NextDouble() * 2 * Math.PI, rr = r * (1 + rnd.NextDouble());
                    ok = TryAdd(a + new Vec2(Math.Cos(ang), Math.Sin(ang)) * rr);
                }
                if (!ok) { active[ai] = active[active.Count - 1]; active.RemoveAt(active.Count - 1); }
            }
            return pts;
        }

        private const int MaxPoints = 400000;

        /// <summary>Levels of halving above Pitch for the quadtree's root squares, 0-4,
        /// from the largest spacing factor.</summary>
        public static int RootLevels(double largest)
        {
            // Example: largest 3 gives log2(3/√2) ≈ 1.08, rounded up to 2, so root squares are
            // 4·pitch; largest 1 or below gives 0.
            return Math.Max(0, Math.Min(4, (int)Math.Ceiling(
                Math.Log(Math.Max(1.0, largest) / Math.Sqrt(2.0), 2.0))));
        }

        /// <summary>Quadtree squares around the origin that overlap a w×h rectangle: a
        /// square is split while its size exceeds pitch·factor somewhere inside it (√2
        /// covers the diagonals); splitting stops at seven levels of halving. Squares that
        /// `covers` rejects (when given) are skipped with everything inside.</summary>
        public static List<(Vec2 center, double size)> Quadtree(Func<Vec2, double> factor,
            double pitch, double w, double h, double largest, Func<Vec2, double, bool> covers = null)
        {
            double minSize = pitch * (1 << RootLevels(largest));
            var result = new List<(Vec2, double)>();
            void Split(Vec2 c, double size, int depth)
            {
                // A square that covers rejects is dropped with its whole subtree before the factor
                // is read.
                if (covers != null && !covers(c, size)) return;
                double q = size / 4;
                // need is the smallest spacing at the centre and the four child centres, q =
                // size/4 away. Pitch 10 with factor 0.5 gives need 5, so a 10 mm square splits (10
                // > 7.07) and its 5 mm halves stop.
                double need = pitch * new[] { c, new Vec2(c.X - q, c.Y - q), new Vec2(c.X + q, c.Y - q),
                    new Vec2(c.X + q, c.Y + q), new Vec2(c.X - q, c.Y + q) }.Min(factor);
                // Splitting also ends at depth 7, or when a half would drop below
                // 0.7·MinFactor·pitch.
                if (depth < 7 && size > need * Math.Sqrt(2) && size / 2 >= pitch * MinFactor * 0.7)
                {
                    Split(new Vec2(c.X - q, c.Y - q), size / 2, depth + 1);
                    Split(new Vec2(c.X + q, c.Y - q), size / 2, depth + 1);
                    Split(new Vec2(c.X + q, c.Y + q), size / 2, depth + 1);
                    Split(new Vec2(c.X - q, c.Y + q), size / 2, depth + 1);
                    return;
                }
                if (Math.Abs(c.X) - size / 2 > w / 2 || Math.Abs(c.Y) - size / 2 > h / 2) return;
                result.Add((c, size));
                if (result.Count > MaxPoints) throw new InvalidOperationException(
                    $"Pattern too dense: more than {MaxPoints:N0} positions. Raise the Pitch or the Spacing modifier's values.");
            }
            // Root corners sit at −pitch/2 plus multiples of minSize, so repeated halving lines
            // the leaves up with the plain grid of pitch squares centred on multiples of pitch;
            // each range adds a square of margin.
            int i0 = (int)Math.Floor((-w / 2 + pitch / 2) / minSize) - 1, i1 = (int)Math.Ceiling((w / 2 + pitch / 2) / minSize);
            int j0 = (int)Math.Floor((-h / 2 + pitch / 2) / minSize) - 1, j1 = (int)Math.Ceiling((h / 2 + pitch / 2) / minSize);
            if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > MaxPoints)
                throw new InvalidOperationException("Pattern too dense: increase the Pitch.");
            for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++)
            {
                var c = new Vec2(i * minSize - pitch / 2 + minSize / 2, j * minSize - pitch / 2 + minSize / 2);
                if (Math.Abs(c.X) - minSize / 2 > w / 2 || Math.Abs(c.Y) - minSize / 2 > h / 2) continue;
                Split(c, minSize, 0);
            }
            return result;
        }
    }
}
