/*
 * Traces evenly spaced streamlines of an angle field given as a formula. Curves compiles the
 * formula, then grows lines from a queue of seeds. Each seed is traced downstream and, unless that
 * closes a loop, upstream, and every accepted line adds new seeds one spacing to each side. A
 * shared spatial grid of all accepted points keeps new lines at least half a spacing from the
 * others, while a per-line grid stops a line bending back onto itself. On a closed surface every
 * distance and grid lookup is taken modulo the period, so lines continue across the seam.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Generates points along flow lines — an overlay on a face, following a direction field
    /// (equations of x and y, in degrees). The lines are traced within the frame, past the seam
    /// on a closed surface.
    /// </summary>
    public sealed class GenFlow : PointGenerator
    {
        private const string F = "2 Flow";

        [Category(F), DisplayName("Direction (°)")]
        [Description("The direction of the flow at x, y (mm) as an angle in degrees, a formula of x, y and L (the length around a closed surface). E.g. 30*sin(x/20) (waves), atan2(y, x)*180/pi + 90 (circles around the origin), atan2(y, x)*180/pi + 60 (a spiral vortex), 40*noise(x/30, y/30) (organic).")]
        public string Direction { get; set; } = "30*sin(x/20)";

        [Category(F), DisplayName("Line spacing (mm)")]
        [Description("Distance between neighbouring flow lines.")]
        public double LineSpacing { get; set; } = 6;

        public GenFlow() => Spacing = 5;

        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f)
        {
            GeoExpression e;
            // The names are listed in the order the shared v array is filled below: x, y, then L.
            try { e = GeoExpression.Compile(Direction, new[] { "x", "y", "L" }); }
            catch (FormatException ex) { throw new InvalidOperationException(Name + ": " + ex.Message); }

            // Spacing is floored at 0.2 mm; with the default 6, dtest is 3 and the step h is
            // min(0.5, 1.5) = 0.5.
            double dsep = Math.Max(0.2, LineSpacing);
            double dtest = 0.5 * dsep;          // minimum distance between two lines
            double h = Math.Min(0.5, dsep / 4); // step size
            // One buffer is reused for every evaluation; L never changes, so only slots 0 and 1
            // are rewritten per call.
            double[] v = new double[3];
            v[2] = f.Period;

            Vec2 lo = f.PadMin, hi = f.PadMax;
            double L = f.Period, x0 = f.PeriodStart;

            // Direction at a point (degrees -> unit vector), NaN -> zero.
            Func<Vec2, Vec2> dir = p =>
            {
                v[0] = p.X; v[1] = p.Y;
                double r = e.Eval(v) * Math.PI / 180;
                // A NaN or infinite angle gives a zero vector, which ends a trace at that point.
                return double.IsNaN(r) || double.IsInfinity(r) ? new Vec2(0, 0) : new Vec2(Math.Cos(r), Math.Sin(r));
            };
            // Maps X into [x0, x0 + L) on a closed surface; e.g. with x0 = 0 and L = 100, X = 230
            // becomes 230 − 100·2 = 30. With no period the point is unchanged.
            Func<Vec2, Vec2> wrap = p => L > 0 ? new Vec2(x0 + (p.X - x0) - L * Math.Floor((p.X - x0) / L), p.Y) : p;
            Func<Vec2, Vec2, double> dist = (a, b) =>
            {
                double m = double.MaxValue;
                // Trying offsets 0, +L and −L after wrapping finds the shortest separation even
                // when the two points sit on opposite sides of the seam.
                foreach (double s in L > 0 ? new[] { 0.0, L, -L } : new[] { 0.0 })
                    m = Math.Min(m, (wrap(a) + new Vec2(s, 0) - wrap(b)).Length);
                return m;
            };
            // In the frame — the banded frame along the wrap, the box in Y.
            Func<Vec2, bool> keep = p => p.Y >= lo.Y && p.Y <= hi.Y &&
                (L > 0 ? p.X >= x0 - 2 * L && p.X <= x0 + 3 * L : p.X >= lo.X && p.X <= hi.X);

            // Cells are one spacing wide, so any point closer than dsep to a query lies in the 3×3
            // block around the query's cell.
            double cell = dsep;
            Dictionary<(int, int), List<(Vec2 p, int line)>> grid =
                new Dictionary<(int, int), List<(Vec2, int)>>();
            Func<Vec2, (int, int)> cellOf = p => ((int)Math.Floor(p.X / cell), (int)Math.Floor(p.Y / cell));
            // Returns the shortest distance from p to any stored point of another line, checking
            // the wrapped position and its two seam copies; double.MaxValue when none is near.
            // Passing line −1 counts every line.
            Func<Vec2, int, int, double> minDist = (p, line, skipFrom) =>
            {
                double m = double.MaxValue;
                Vec2 w = wrap(p);
                foreach (double s in L > 0 ? new[] { 0.0, L, -L } : new[] { 0.0 })
                {
                    Vec2 q = w + new Vec2(s, 0);
                    var c = cellOf(q);
                    for (int i = -1; i <= 1; i++)
                        for (int j = -1; j <= 1; j++)
                            if (grid.TryGetValue((c.Item1 + i, c.Item2 + j), out List<(Vec2, int)> l))
                                foreach (var (o, ln) in l)
                                {
                                    if (ln == line) continue;
                                    m = Math.Min(m, (o - q).Length);
                                }
                }
                return m;
            };
            // Points are stored wrapped, so lookups from minDist, which also wraps, land in the
            // same cells.
            Action<IEnumerable<Vec2>, int> mark = (pts, line) =>
            {
                foreach (Vec2 p0 in pts)
                {
                    Vec2 p = wrap(p0);
                    var c = cellOf(p);
                    if (!grid.TryGetValue(c, out List<(Vec2, int)> l)) grid[c] = l = new List<(Vec2, int)>();
                    l.Add((p, line));
                }
            };

            // Traces one way from the seed; in the downstream direction it may close a loop on
            // a seamless surface — then looped=true and loopEnd = the exact endpoint back to the start.
            Func<Vec2, double, int, List<Vec2>> trace = null;
            // Each call to trace sets this, so grow must read it right after the downstream call,
            // before the upstream call overwrites it.
            bool looped = false;
            Vec2 loopEnd = default;
            trace = (seed, sign, line) =>
            {
                looped = false;
                List<Vec2> line_pts = new List<Vec2>();
                Dictionary<(int, int), List<int>> mine = new Dictionary<(int, int), List<int>>();
                // Own points within this many steps of the line's start or current end are skipped
                // by the self-check; with dsep = 6 and h = 0.5 that is 24 steps.
                int clear = (int)Math.Ceiling(2 * dsep / h);   // skip points next to the ends
                Vec2 pos = seed, d = dir(seed) * sign;
                // Caps the walk at four times the frame's width (or period) plus height, in steps;
                // e.g. a 100 by 50 frame with h = 0.5 allows 1210 steps, never more than 20000.
                int maxSteps = (int)Math.Min(20000, 4 * ((L > 0 ? L : hi.X - lo.X) + (hi.Y - lo.Y)) / h + 10);
                for (int i = 0; i < maxSteps; i++)
                {
                    Vec2 d0 = dir(pos);
                    // The field gives only an angle, so the vector is flipped whenever it points
                    // against the previous heading; this keeps the line moving forward where the
                    // angle turns by more than 90°.
                    if (d0.X * d.X + d0.Y * d.Y < 0) d0 = d0 * -1;   // always straight ahead
                    // A midpoint step: the direction is sampled half a step ahead, and that
                    // direction is used for the full step of length h.
                    Vec2 mid = pos + d0 * (h / 2);
                    Vec2 d1 = dir(mid);
                    if (d1.X * d0.X + d1.Y * d0.Y < 0) d1 = d1 * -1;
                    if (d1.Length < 1e-9) break;
                    Vec2 next = pos + d1 * h;
                    // The line ends when it leaves the frame or comes within half a spacing of
                    // another line's points.
                    if (!keep(next) || minDist(next, line, 0) < dtest) break;
                    // Requiring more than 20 points keeps the first steps near the seed from
                    // counting as a return.
                    if (line_pts.Count > 20 && dist(next, seed) < h * 1.5)
                    {   // back at the start (around one period along the wrap) — close the loop
                        looped = true;
                        // full counts how many periods the loop travelled; e.g. next.X − seed.X =
                        // 99.8 with L = 100 gives 1, so loopEnd is the seed shifted one period. 0
                        // means the ring closes in place.
                        double full = L > 0 ? Math.Round((next.X - seed.X) / L) : 0;
                        loopEnd = seed + new Vec2(full * L, 0);
                        break;
                    }
                    // Not too close to the line's own earlier points (it bends back on itself).
                    bool tooClose = false;
                    Vec2 nw = wrap(next);
                    foreach (double s in L > 0 ? new[] { 0.0, L, -L } : new[] { 0.0 })
                    {
                        if (tooClose) break;
                        var c0 = cellOf(nw + new Vec2(s, 0));
                        for (int ii = -1; ii <= 1 && !tooClose; ii++)
                            for (int jj = -1; jj <= 1 && !tooClose; jj++)
                                if (mine.TryGetValue((c0.Item1 + ii, c0.Item2 + jj), out List<int> own))
                                    foreach (int k in own)
                                        if (k > clear && k < line_pts.Count - clear &&
                                            (wrap(line_pts[k]) - (nw + new Vec2(s, 0))).Length < dtest)
                                        { tooClose = true; break; }
                    }
                    if (tooClose) break;

                    line_pts.Add(next);
                    var cc = cellOf(nw);
                    if (!mine.TryGetValue(cc, out List<int> l)) mine[cc] = l = new List<int>();
                    l.Add(line_pts.Count - 1);
                    d = d1; pos = next;
                }
                return line_pts;
            };

            Queue<Vec2> seeds = new Queue<Vec2>();
            seeds.Enqueue((f.Min + f.Max) * 0.5);
            List<Vec2[]> lines = new List<Vec2[]>();
            List<bool> closed = new List<bool>();
            Action<Vec2> grow = seed0 =>
            {
                seed0 = wrap(seed0);
                // The 0.99 factor lets a seed placed exactly one spacing from its parent line pass
                // despite rounding; line −1 matches no line, so every existing line counts.
                if (!keep(seed0) || minDist(seed0, -1, 0) < dsep * 0.99) return;
                int line = lines.Count;
                var down = trace(seed0, 1, line);
                bool wasClosed = looped;
                // A closed loop already covers the whole line, so there is no upstream half to
                // trace.
                var up = wasClosed ? new List<Vec2>() : trace(seed0, -1, line);
                up.Reverse();
                // Reversing the upstream half gives one polyline running from its upstream end
                // through the seed to the downstream end.
                var l = up.Concat(new[] { seed0 }).Concat(down).ToList();
                // A loop that went around the seam ends a whole number of periods away from its
                // start. It is therefore kept as an open line ending at the shifted seed, not as a
                // closed ring.
                if (wasClosed && Math.Abs(loopEnd.X - seed0.X) > 1e-9) { l.Add(loopEnd); wasClosed = false; }
                if (l.Count < 3) return;
                // Lines whose bounding box is smaller than one spacing in both axes are dropped.
                if (Math.Max(l.Max(q => q.X) - l.Min(q => q.X), l.Max(q => q.Y) - l.Min(q => q.Y)) < dsep) return;
                lines.Add(l.ToArray()); closed.Add(wasClosed); mark(l, line);
                // New seeds are placed every dsep of arc length, one spacing to the left and right
                // of the line along its unit normal.
                double since = 0;
                for (int i = 1; i < l.Count; i++)
                {
                    since += (l[i] - l[i - 1]).Length;
                    if (since < dsep) continue;
                    since = 0;
                    Vec2 t = l[i] - l[i - 1];
                    double tl = t.Length;
                    if (tl < 1e-12) continue;
                    Vec2 nrm = new Vec2(-t.Y / tl, t.X / tl);
                    seeds.Enqueue(l[i] + nrm * dsep);
                    seeds.Enqueue(l[i] - nrm * dsep);
                }
            };

            while (seeds.Count > 0 && lines.Count < 5000) grow(seeds.Dequeue());
            // Once the queue empties, a grid of seeds over one period (or the frame width) and the
            // frame height catches regions the growth never reached; each is drained at once,
            // under the same 5000-line cap.
            double sx0 = L > 0 ? x0 : lo.X, sx1 = L > 0 ? x0 + L : hi.X;
            for (double x = sx0 + dsep / 2; x < sx1 && lines.Count < 5000; x += dsep)
                for (double y = lo.Y + dsep / 2; y < hi.Y && lines.Count < 5000; y += dsep)
                {
                    seeds.Enqueue(new Vec2(x, y));
                    while (seeds.Count > 0 && lines.Count < 5000) grow(seeds.Dequeue());
                }
            // Lines and their closed flags were appended together, so index i pairs them.
            return lines.Select((l, i) => (l, closed[i]));
        }
    }
}
