using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// "How far apart" as a third question, beside what a shape looks like and how it turns: the room each shape roughly owns follows the enabled spacing formulas, and the layout's drawing is stamped into that room.
    /// </summary>
    public static class SpacedLayouts
    {
        /// <summary>
        /// Room is clamped to (0.15 x pitch, 6 x pitch) at every point - the floor keeps the shapes from merging together and the sizes sane; the cap keeps an extreme modifier value from leaving a gap a body would fall through.
        /// </summary>
        public const double MinFactor = 0.15, MaxFactor = 6;

        /// <summary>
        /// Does any of the settings change the room shapes occupy - i.e. is this a spaced layout at all?
        /// </summary>
        public static bool Applies(PatternSettings s) => s.Kind != PatternKind.Sketch ? s.Modifiers.Any(m => m.Enabled && m.Target == ModifierTarget.Spacing && m.Combine != ModifierCombine.MaskOnly) : false;

        /// <summary>
        /// Can this layout be spaced this way? Voronoi and Random scatter points; SquareGrid places its shapes on a quadtree of lattice positions.
        /// </summary>
        public static bool Supports(PatternLayout layout) => layout == PatternLayout.Voronoi || layout == PatternLayout.Random || layout == PatternLayout.SquareGrid;

        /// <summary>
        /// The spacing factor over the face's normalized local position: the combination of every spacing-targeting formula, as in ModifierStack. Undefined results keep the room as drawn.
        /// </summary>
        public static Func<Vec2, double> Factor(PatternSettings s, FaceOutline outline)
        {
            // The list is copied once here so every call of the returned function reads the same
            // modifiers.
            var mods = s.Modifiers.ToList();
            return p =>
            {
                // The stack works in percent: a neutral 100 comes back as 100, so dividing gives a
                // factor of 1.
                double f = ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Spacing, p, outline, 100, true) / 100;
                // NaN keeps the room as drawn; any other value is clamped, so 0.05 becomes 0.15
                // and 9 becomes 6.
                return double.IsNaN(f) ? 1 : Math.Max(MinFactor, Math.Min(MaxFactor, f));
            };
        }

        /// <summary>
        /// A spaced 2D layout. SquareGrid stamps the layout's drawing template (or a square cell) at the centers of a quadtree whose cell size follows the factor. Voronoi and Random scatter seeds whose spacing follows the factor: Random stamps the template at each seed scaled by the local factor, Voronoi builds cells from the seeds (or stamps the template at them). Returns the figures and a note about what was made.
        /// </summary>
        public static List<Shape2D> Shapes(PatternSettings s, CreaseFrame frame, double w, double h, Func<Vec2, double> factor, out string note)
        {
            if (s.Pitch <= 0) throw new ArgumentException("Pitch must be > 0.");
            if (s.Size <= 0 && (s.Kind == PatternKind.Body ? s.BodyUsesSize : s.UsesSize)) throw new ArgumentException("Size must be > 0.");
            // Scale is floored at 1e-9 so a zero or negative scale never yields a zero pitch.
            double scale = Math.Max(s.Scale, 1e-9), pitch = s.Pitch * scale;
            double minF = double.MaxValue, maxF = 0;
            // The factor is sampled on a 41 x 41 grid over the frame; its lowest and highest
            // values size the scatter radii and the quadtree root.
            for (int ix = 0; ix <= 40; ix++) for (int iy = 0; iy <= 40; iy++)
            {
                double f = factor(new Vec2(frame.Min.X + (frame.Max.X - frame.Min.X) * ix / 40.0, frame.Min.Y + (frame.Max.Y - frame.Min.Y) * iy / 40.0));
                minF = Math.Min(minF, f);
                maxF = Math.Max(maxF, f);
            }
            // The drawing the layout is made of, scaled per place; cells have none and are built from their corners
            var template = s.Effective == ShapeType.Cell ? null : Pattern2D.ShapeTemplate(s);
            var result = new List<Shape2D>();
            void Stamp(Vec2 at, double size)
            {
                // Template points are offset by the center here; the shape's Scale and Angle carry
                // the size and turn.
                var sh = new Shape2D { Center = at, Placed = true, Scale = scale * size, Angle = s.Rotation };
                foreach (var p in template) sh.Pieces.Add(new Piece2D { Closed = p.Closed, Points = p.Points.Select(q => q + at).ToArray() });
                if (sh.Pieces.Count > 0) result.Add(sh);
            }
            if (s.Layout == PatternLayout.SquareGrid)
            {
                // Shapes at the quadtree's centers; Pitch is the spacing.
                string wrap = "";
                // Folds any rotation into [0, 180), so -30 becomes 150 and 190 becomes 10.
                double rot = ((s.Rotation % 180) + 180) % 180;
                // Only an unrotated grid repeats along X, so only then can it be made seamless
                // around a period.
                if (frame.Period > 0 && (rot < 1e-6 || rot > 179.999999))
                {
                    // Fit: a whole number of root cells around, so one period away is the same position
                    double fromRoot = pitch * (1 << RootLevels(maxF));
                    // Example: a period of 100 with root cells of 30 gives n = 3, and the scale is
                    // then stretched so that 3 root cells span exactly 100.
                    int n = Math.Max(1, (int)Math.Round(frame.Period / fromRoot));
                    s = s.Clone();
                    s.Scale = scale * frame.Period / (n * fromRoot);
                    scale = s.Scale;
                    pitch = s.Pitch * scale;
                    wrap = $", fitted around: {n} × {frame.Period / n:0.###} mm";
                }
                else if (frame.Period > 0) wrap = ", not seamless around: set Rotation to 0 (or 180)°";
                double lowF = double.MaxValue, highF = 0;
                // The factor is read at the placed position of each lattice point.
                double lineF(Vec2 p) => factor(Pattern2D.Place(p, s));
                // The local lambda needs a variable that is not reassigned, so the settings after
                // fitting are captured as a copy.
                var placed = s;
                // Cells whose placed center lies more than about half a diagonal plus 1 outside
                // the frame are skipped; with a period, X is never limited.
                foreach (var cell in Quadtree(lineF, s.Pitch, w, h, maxF, (c, size) => { var pp = Pattern2D.Place(c, placed); double rr = size * scale * 0.71 + 1; return (frame.Period > 0 || (pp.X >= frame.Min.X - rr && pp.X <= frame.Max.X + rr)) && pp.Y >= frame.Min.Y - rr && pp.Y <= frame.Max.Y + rr; }))
                {
                    var c = cell.Center;
                    double f = cell.Factor;
                    lowF = Math.Min(lowF, f);
                    highF = Math.Max(highF, f);
                    Vec2 p = Pattern2D.Place(c, s);
                    // With a template the room is given relative to the pitch, so a cell as large
                    // as the pitch stamps at size 1.
                    if (template != null) { Stamp(p, f / s.Pitch); continue; }
                    double half = f / 2;
                    Vec2[] cornersQ = { new Vec2(c.X - half, c.Y - half), new Vec2(c.X + half, c.Y - half), new Vec2(c.X + half, c.Y + half), new Vec2(c.X - half, c.Y + half) };
                    // A cell no wider than the web would leave no opening.
                    if (cell.Factor <= s.WebWidth + 1e-6) continue; // too small: as in Voronoi, the outline alone is the mark
                    var sq = new Shape2D { Center = p, Placed = true, Scale = 1 };
                    // Corners are built in lattice space and only then placed, so the square turns
                    // with the grid.
                    foreach (var pc in Pattern2D.CellPieces(cornersQ, s, 1)) sq.Pieces.Add(new Piece2D { Closed = pc.Closed, Points = pc.Points.Select(q => Pattern2D.Place(q, s)).ToArray() });
                    if (sq.Pieces.Count > 0) result.Add(sq);
                }
                note = result.Count == 0 ? "squares" : $"squares of {lowF * scale:0.##} … {highF * scale:0.##} mm" + wrap;
                return result;
            }
            bool voronoi = s.Layout == PatternLayout.Voronoi;
            // A Voronoi cell grows wider than its seed spacing, so its seeds are drawn closer at
            // 0.74 of the room.
            double k = voronoi ? 0.74 : 1; // cell side per unit of room
            Func<Vec2, double> spacing = p => k * pitch * factor(p);
            double rMin = k * pitch * minF;
            double rMax = k * pitch * maxF;
            // Voronoi seeds are scattered three rooms wider than the frame, so the border cells are closed by outside seeds.
            double margin = voronoi ? 3 * rMax : 0;
            var seeds = Scatter(spacing, rMin, rMax, s.Seed, frame.Min.X - margin, frame.Max.X + margin, frame.Min.Y - margin, frame.Max.Y + margin, frame.Period, frame.PeriodStart);
            if (!voronoi)
            {
                foreach (var c in seeds) Stamp(c, factor(c));
                note = $"shapes, {pitch * minF:0.##} … {pitch * maxF:0.##} mm apart";
                return result;
            }
            var centers = new List<(Vec2 P, int Origin, int Shift)>();
            for (int i = 0; i < seeds.Count; i++)
            {
                centers.Add((seeds[i], i, 0));
                // Point images one frame period away: Voronoi over centers plus their images makes the cells periodic
                if (frame.Period > 0) { centers.Add((new Vec2(seeds[i].X + frame.Period, seeds[i].Y), i, 1)); centers.Add((new Vec2(seeds[i].X - frame.Period, seeds[i].Y), i, -1)); }
            }
            // Outline inset and detail distance follow the local room.
            foreach (var cell in VoronoiCells.FromSeeds(centers, rMin, frame.Min.X, frame.Max.X, frame.Min.Y, frame.Max.Y, p => 0.06 * spacing(p), p => 2.2 * spacing(p)))
            {
                if (template != null) { Stamp(cell.Seed, factor(cell.Seed)); continue; }
                var sh = new Shape2D { Center = cell.Seed, Placed = true, Scale = 1 };
                sh.Pieces.AddRange(Pattern2D.CellPieces(cell.Corners, s, scale));
                if (sh.Pieces.Count > 0) result.Add(sh);
            }
            note = $"cells, {pitch * minF:0.##} … {pitch * maxF:0.##} mm across";
            return result;
        }

        /// <summary>
        /// Poisson-disk sampling with a variable radius: points are seeded on a coarse jittered grid, then each active point tries up to 30 candidates between one and two of its radii away; a candidate is kept when no existing point lies within its own radius. A background grid of rMin/√2 cells speeds the neighbour search; with a period the points wrap around in X.
        /// </summary>
        public static List<Vec2> Scatter(Func<Vec2, double> spacing, double rMin, double rMax, int seed,
            double x0, double x1, double y0, double y1, double period = 0, double periodStart = 0)
        {
            // A floor of 0.001 keeps the background grid finite when the room is zero.
            rMin = Math.Max(0.001, rMin);
            rMax = Math.Max(rMin, rMax);
            if (period > 0) { x0 = periodStart; x1 = periodStart + period; }
            double cell = rMin / Math.Sqrt(2);
            // Example: a width of 10 with cells of 0.5 gives 21 columns; the extra column holds
            // points on the far edge.
            long gx = (long)Math.Ceiling((x1 - x0) / cell) + 1, gy = (long)Math.Ceiling((y1 - y0) / cell) + 1;
            if (gx * gy > 40000000L) throw new InvalidOperationException("Pattern too dense where the Spacing modifier is lowest: raise the Pitch or the modifier's values."); // the grid allocation must stay small
            var grid = new int[gx * gy];
            for (int q = 0; q < grid.Length; q++) grid[q] = -1;
            var pts = new List<Vec2>();
            var active = new List<int>();
            double R(Vec2 p) => Math.Max(rMin, Math.Min(rMax, spacing(p)));
            bool Free(Vec2 p, double r)
            {
                int cx = (int)((p.X - x0) / cell), cy = (int)((p.Y - y0) / cell);
                // With a period one more ring of cells is searched, because the wrapped column is
                // one cell narrower.
                int k = (int)Math.Ceiling(r / cell) + (period > 0 ? 1 : 0);
                for (int yy = Math.Max(0, cy - k); yy <= (int)Math.Min(gy - 1, cy + k); yy++)
                    for (int xx0 = cx - k; xx0 <= cx + k; xx0++)
                    {
                        int xx = xx0;
                        double shift = 0;
                        if (period > 0)
                        {
                            // The last column lies at the seam, so wrapping moves by gx - 1
                            // columns and shifts the point by a whole period.
                            if (xx < 0) { xx += (int)gx - 1; shift = -period; }
                            else if (xx >= gx - 1) { xx -= (int)gx - 1; shift = period; }
                        }
                        if (xx < 0 || xx >= gx) continue;
                        int i = grid[yy * gx + xx];
                        if (i < 0) continue;
                        var d = pts[i];
                        double dx = d.X + shift - p.X, dy = d.Y - p.Y;
                        if (dx * dx + dy * dy < r * r) return false;
                    }
                return true;
            }
            bool TryAdd(Vec2 p)
            {
                // Wraps X into [x0, x0 + period): for example x0 = 0, period 10 maps 12.5 to 2.5.
                if (period > 0) p = new Vec2(x0 + (p.X - x0) - period * Math.Floor((p.X - x0) / period), p.Y);
                if (p.X < x0 || p.X > x1 || p.Y < y0 || p.Y > y1) return false;
                if (!Free(p, R(p))) return false;
                int ix = (int)Math.Min(gx - 1, (p.X - x0) / cell), iy = (int)Math.Min(gy - 1, (p.Y - y0) / cell);
                // Each grid cell holds at most one point; since cells are rMin/√2 wide, two points
                // in one cell would lie closer than rMin.
                if (grid[(long)iy * gx + ix] >= 0) return false;
                pts.Add(p);
                active.Add(pts.Count - 1);
                grid[iy * gx + ix] = pts.Count - 1;
                if (pts.Count > 400000) throw new InvalidOperationException($"Pattern too dense: more than {400000:N0} positions. Raise the Pitch or the Spacing modifier's values.");
                return true;
            }
            var rnd = new Random(seed);
            // The coarse seeding uses steps of 2 x rMax so that its jittered points are mostly
            // spread apart before the growth phase.
            double step = 2 * rMax;
            for (double x = x0 + step / 2; x < x1; x += step)
                for (double y = y0 + step / 2; y < y1; y += step)
                    TryAdd(new Vec2(x + (rnd.NextDouble() - 0.5) * step, y + (rnd.NextDouble() - 0.5) * step));
            // If no seed fit, the center is tried so the growth loop has a starting point.
            if (pts.Count == 0) TryAdd(new Vec2((x0 + x1) / 2, (y0 + y1) / 2));
            while (active.Count > 0)
            {
                int slot = rnd.Next(active.Count);
                var c = pts[active[slot]];
                double r0 = R(c);
                bool done = false;
                for (int t = 0; t < 30 && !done; t++)
                {
                    double a = rnd.NextDouble() * 2 * Math.PI;
                    // Candidates fall in the ring from r0 to 2 x r0 around the active point.
                    double d = r0 * (1 + rnd.NextDouble());
                    done = TryAdd(c + new Vec2(Math.Cos(a), Math.Sin(a)) * d);
                }
                if (!done)
                {
                    // Swap-remove keeps removal constant-time; the order of active points does not
                    // matter because picks are random.
                    active[slot] = active[active.Count - 1];
                    active.RemoveAt(active.Count - 1);
                }
            }
            return pts;
        }

        /// <summary>
        /// The number of doublings, at most 4, that lets a root cell hold the largest room: largest
        /// 6 gives ceil(log2(6/√2)) = 3, so roots of 8 pitches.
        /// </summary>
        public static int RootLevels(double largest) => Math.Max(0, Math.Min(4, (int)Math.Ceiling(Math.Log(Math.Max(1, largest) / Math.Sqrt(2), 2))));

        /// <summary>
        /// Centers and sizes of a factor field: root cells of pitch times 2^levels (enough to cover the largest factor), each split into four while its size exceeds √2 times the smallest room sampled over it, down to a floor of 0.7 x the minimum room. Cells outside the w x h box are dropped.
        /// </summary>
        public static List<(Vec2 Center, double Factor)> Quadtree(Func<Vec2, double> factor, double pitch, double w, double h, double largest, Func<Vec2, double, bool> covers = null)
        {
            int depths = RootLevels(largest);
            double root = pitch * (1 << depths);
            var result = new List<(Vec2, double)>();
            void Split(Vec2 c, double size, int depth)
            {
                if (covers != null && !covers(c, size)) return; // outside the frame
                double quarter = size / 4;
                // The smallest factor at the center and the four quarter points stands for the
                // whole cell.
                double minF = pitch * new[] { c, new Vec2(c.X - quarter, c.Y - quarter), new Vec2(c.X + quarter, c.Y - quarter), new Vec2(c.X + quarter, c.Y + quarter), new Vec2(c.X - quarter, c.Y + quarter) }.Min(factor);
                // Depth stops at 7 even where the factor would ask for smaller cells.
                if (depth < 7 && size > minF * Math.Sqrt(2) && size / 2 >= pitch * MinFactor * 0.7) // floor: children below the minimum room are not made
                {
                    Split(new Vec2(c.X - quarter, c.Y - quarter), size / 2, depth + 1);
                    Split(new Vec2(c.X + quarter, c.Y - quarter), size / 2, depth + 1);
                    Split(new Vec2(c.X + quarter, c.Y + quarter), size / 2, depth + 1);
                    Split(new Vec2(c.X - quarter, c.Y + quarter), size / 2, depth + 1);
                    return;
                }
                // Keeps only cells that overlap the w x h box centered at the origin.
                if (Math.Abs(c.X) - size / 2 > w / 2 || Math.Abs(c.Y) - size / 2 > h / 2) return;
                result.Add((c, size));
                if (result.Count > 400000) throw new InvalidOperationException($"Pattern too dense: more than {400000:N0} positions. Raise the Pitch or the Spacing modifier's values.");
            }
            // Root indices reach one cell past the box on each side; the half-pitch offset lines
            // the root centers up with the pitch lattice.
            int i0 = (int)Math.Floor((-w / 2 + pitch / 2) / root) - 1;
            int i1 = (int)Math.Ceiling((w / 2 + pitch / 2) / root);
            int j0 = (int)Math.Floor((-h / 2 + pitch / 2) / root) - 1;
            int j1 = (int)Math.Ceiling((h / 2 + pitch / 2) / root);
            if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > 400000L) throw new InvalidOperationException("Pattern too dense: increase the Pitch.");
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++)
                {
                    Vec2 c = new Vec2(i * root - pitch / 2 + root / 2, j * root - pitch / 2 + root / 2);
                    if (Math.Abs(c.X) - root / 2 > w / 2 || Math.Abs(c.Y) - root / 2 > h / 2) continue;
                    Split(c, root, 0);
                }
            return result;
        }
    }
}
