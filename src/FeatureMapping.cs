/*
 * Stores a face's boundary in its parametric plane as closed loops, with a flag on each edge that
 * marks it as a real edge or an approximation. It answers inside tests, capped distance to the
 * nearest real edge, and nearest-boundary-point queries. The constructor and the rectangle, hull
 * and feature-loop factories store loops and flags. Build then turns every edge into one segment
 * list, indexed by horizontal bands for the crossing test and by a square grid of real segments
 * for distance searches. SetPeriod can make X periodic by adding shifted loop copies and
 * rebuilding, after which queries wrap X and also probe one period to either side. PageText
 * assembles, splits, truncates and reorders short caption and report text around a 31-character
 * limit.
 */
using AdvancedSurfaceTools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace AdvancedSurfaceTools
{
    /// <summary>Boundary of one face in its parametric plane, as closed loops.
    ///      Each loop carries a Real flag per edge.</summary>
    public class FaceOutline
    {
        private System.Collections.Generic.List<System.ValueTuple<Vec2, Vec2>> _sharp;
        /// <summary>
        /// _bands[i] lists the indices of segments whose Y range meets band i. _cells lists, per
        /// grid cell in row-major order (row * _nx + column), the real segments whose bounding box
        /// meets it. Both stay null for an outline built with no loops.
        /// </summary>
        private System.Collections.Generic.List<int>[] _bands, _cells;
        /// <summary>
        /// _bandH is the band height and _cell the side of a square grid cell, and the grid is _nx
        /// by _ny cells.
        /// </summary>
        private double _bandH, _cell;
        private int _nx, _ny;

        /// <summary>
        /// Min and Max are the bounding box of all loop points, set by Build, and left at their
        /// defaults when there are no loops.
        /// </summary>
        public Vec2 Min { get; private set; }
        public Vec2 Max { get; private set; }
        public string MappingKey { get; set; }

        /// <summary>Sharp edges of the face. Computed once, on demand.</summary>
        public System.Collections.Generic.List<System.ValueTuple<Vec2, Vec2>> SharpEdges
        {
            // The first read caches the source's list, or an empty list when no source is set, so
            // a source assigned after that read is never called. Assigning SharpEdges replaces the
            // cache.
            get => _sharp ?? (_sharp = SharpEdgesSource?.Invoke() ?? new System.Collections.Generic.List<System.ValueTuple<Vec2, Vec2>>());
            set => _sharp = value;
        }
        public System.Func<System.Collections.Generic.List<System.ValueTuple<Vec2, Vec2>>> SharpEdgesSource { get; set; }

        /// <summary>
        /// Cache for SoftEdges, filled like SharpEdges on first read. With no setter, a cached
        /// empty list cannot be replaced.
        /// </summary>
        private System.Collections.Generic.List<System.ValueTuple<Vec2, Vec2>> _soft;
        /// <summary>Outline segments on smooth edges of the faces. Computed once, on demand, like SharpEdges.</summary>
        public System.Collections.Generic.List<System.ValueTuple<Vec2, Vec2>> SoftEdges
            => _soft ?? (_soft = SoftEdgesSource?.Invoke() ?? new System.Collections.Generic.List<System.ValueTuple<Vec2, Vec2>>());
        public System.Func<System.Collections.Generic.List<System.ValueTuple<Vec2, Vec2>>> SoftEdgesSource { get; set; }

        /// <summary>Every edge of every loop is a real edge, so the distance to the edges bounds the inside.</summary>
        public bool BoundedByEdges => Real.All(r => r.All(x => x));

        /// <summary>
        /// Each stored loop has at least three points, and edge i runs from point i to point i+1,
        /// with the last edge closing back to point 0. Real[l][i] flags that edge, and Loops and
        /// Real always grow together so their indices match.
        /// </summary>
        public System.Collections.Generic.List<Vec2[]> Loops { get; } = new System.Collections.Generic.List<Vec2[]>();

        /// <summary>per loop, per edge: real / approximation</summary>
        public System.Collections.Generic.List<bool[]> Real { get; } = new System.Collections.Generic.List<bool[]>();

        /// <summary>
        /// These are the flattened edges of all loops in loop order. The band and grid lists store
        /// indices into this list, and Closest breaks ties by them.
        /// </summary>
        private readonly System.Collections.Generic.List<Seg> _segs = new System.Collections.Generic.List<Seg>();

        public FaceOutline(System.Collections.Generic.IEnumerable<Vec2[]> loops, System.Collections.Generic.IEnumerable<bool[]> real = null)
        {
            var realList = real != null ? real.ToList() : null;
            int i = 0;
            foreach (var L in loops)
            {
                // The flag index advances even for skipped loops, so flag array k always pairs
                // with input loop k.
                var r = realList != null && i < realList.Count ? realList[i] : null; i++;
                if (L == null || L.Length < 3) continue;
                Loops.Add(L);
                // Missing flags, or a flag array whose length differs from the loop's point count,
                // fall back to all edges real.
                Real.Add(r != null && r.Length == L.Length ? r : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(true, L.Length)));
            }
            // Every query relies on the segments, bounds and indexes that Build makes.
            Build();
        }

        /// <summary>Axis-aligned rectangle face, counter-clockwise.</summary>
        public static FaceOutline Rectangle(Vec2 min, Vec2 max,
            bool realBottom = true, bool realRight = true, bool realTop = true, bool realLeft = true)
        {
            // The corner order makes edge i the bottom, right, top and left edge in turn, matching
            // the flag order.
            var pts = new[] { new Vec2(min.X, min.Y), new Vec2(max.X, min.Y),
                              new Vec2(max.X, max.Y), new Vec2(min.X, max.Y) };
            var real = new[] { realBottom, realRight, realTop, realLeft };
            return new FaceOutline(new[] { pts }, new[] { real });
        }

        /// <summary>Convex hull (monotone chain). Used when only points ride on the face
        ///      and no loop data exists; all its edges are marked as approximations.</summary>
        public static FaceOutline Hull(System.Collections.Generic.IEnumerable<Vec2> points)
        {
            // Duplicates are removed so they cannot form zero-length edges, and sorting by X then
            // Y gives the order the monotone chain needs.
            var p = points.Distinct().OrderBy(v => v.X).ThenBy(v => v.Y).ToList();
            // Cross is positive when o, a, b turn counter-clockwise.
            double Cross(Vec2 o, Vec2 a, Vec2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            if (p.Count < 3) return new FaceOutline(new Vec2[0][]);
            var h = new System.Collections.Generic.List<Vec2>();
            // Pass 0 walks left to right to build the lower hull, and pass 1 walks right to left
            // to build the upper hull.
            for (int pass = 0; pass < 2; pass++)
            {
                // start keeps the upper pass from popping points of the lower hull.
                int start = h.Count;
                var seq = pass == 0 ? (System.Collections.Generic.IEnumerable<Vec2>)p : Enumerable.Reverse(p);
                // Before q is added, any point making a clockwise or straight turn with q is
                // popped. This drops collinear points and keeps the chain convex and
                // counter-clockwise.
                foreach (var q in seq)
                {
                    while (h.Count >= start + 2 && Cross(h[h.Count - 2], h[h.Count - 1], q) <= 0) h.RemoveAt(h.Count - 1);
                    h.Add(q);
                }
                // Each pass's last point is the first point of the next pass, or of the hull after
                // pass 1, so it is removed to avoid a duplicate vertex.
                h.RemoveAt(h.Count - 1);
            }
            // The all-false flags mark every hull edge as an approximation. If all points are
            // collinear, only two vertices remain and the constructor drops the loop, which leaves
            // an empty outline.
            return new FaceOutline(new[] { h.ToArray() }, new[] { new bool[h.Count] });
        }

        /// <summary>Feature loops, with the face's own boundary as the outer boundary
        ///      whenever no loop contains the face side (or the fallback is forced).
        ///      The other loops then contribute only the holes inside it.</summary>
        public static FaceOutline FromLoops(System.Collections.Generic.IList<Vec2[]> loops,
            System.Collections.Generic.IList<Vec2> faceSide, System.Func<FaceOutline> outerFallback, bool forceFallback = false)
        {
            var outer = new System.Collections.Generic.List<Vec2[]>();
            var holes = new System.Collections.Generic.List<Vec2[]>();
            // Each loop is tested alone on a temporary non-periodic outline against faceSide at
            // the same index. If that point is inside, the loop is an outer boundary; otherwise it
            // is a hole. faceSide must hold a point for every index of loops.
            for (int i = 0; i < loops.Count; i++)
            {
                if (loops[i].Length < 3) continue;
                (new FaceOutline(new[] { loops[i] }).Contains(faceSide[i]) ? outer : holes).Add(loops[i]);
            }
            // With at least one outer loop and no forced fallback, the constructor's default flags
            // make every edge real.
            if (outer.Count > 0 && !forceFallback)
                return new FaceOutline(outer.Concat(holes));
            // Otherwise the fallback's loops and flags come first and the holes follow with real
            // edges. Any outer loops found above are discarded.
            var fallback = outerFallback();
            return new FaceOutline(fallback.Loops.Concat(holes),
                fallback.Real.Concat(holes.Select(h => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(true, h.Length)))));
        }

        public bool IsEmpty => Loops.Count == 0;
        public SurfaceSample Surface { get; set; }
        /// <summary>
        /// A Period of zero means X is not periodic. Otherwise X repeats with this length, starting
        /// at PeriodStart.
        /// </summary>
        public double Period { get; private set; }
        public double PeriodStart { get; private set; }

        public double Around { get; set; }

        public PlanScale Scale { get; set; }

        public System.Collections.Generic.List<OutlineSite> Sites { get; set; }

        public void SetPeriod(double start, double length, bool copyHoles = true)
        {
            PeriodStart = start;
            // A length of 1e-9 or less, including a negative one, turns periodicity off.
            Period = length > 1e-9 ? length : 0;
            // Without copyHoles only the period is recorded, and the loops and indexes are
            // unchanged.
            if (Period <= 0 || !copyHoles) return;
            double end = start + Period;
            // n is fixed before the loop, so copies added here are never copied again.
            int n = Loops.Count;
            bool extra = false;
            for (int i = 0; i < n; i++)
            {
                var L = Loops[i];
                double lx = L.Min(p => p.X), ux = L.Max(p => p.X);
                if (ux - lx >= Period - 1e-6) continue;   // a FULL turn is one rendition
                // A loop reaching left of the start gets a copy one period to the right, and one
                // reaching past the end gets a copy one period to the left. A loop crossing both
                // bounds gets both. Example: with start 0 and period 10, a loop spanning X -2..1
                // gains a copy spanning 8..11.
                double[] shifts = new[] { lx < start - 1e-9 ? Period : 0,
                                          ux > end + 1e-9 ? -Period : 0 };
                foreach (double d in shifts)
                {
                    if (d == 0) continue;
                    Loops.Add(L.Select(p => new Vec2(p.X + d, p.Y)).ToArray());
                    Real.Add((bool[])Real[i].Clone());
                    extra = true;
                }
            }
            // Rebuilding makes the bands, grids, bounds and lazy all-segment grid include the
            // copies.
            if (extra) Build();
        }

        /// <summary>Whether an angle lies within one period from the period start.</summary>
        public bool OncePerPeriod(double x)
        {
            // Non-periodic faces accept every value.
            if (Period <= 0) return true;
            double t = (x - PeriodStart) / Period;
            // The range is half-open, with a small tolerance. Example: with start 0 and period 10,
            // both 0 and 9.9 pass, but 10 fails.
            return t >= -1e-9 && t < 1 - 1e-9;
        }

        /// <summary>The angle brought into one period of the face.</summary>
        public Vec2 Wrap(Vec2 p)
        {
            if (Period <= 0) return p;
            // The C# % operator keeps the dividend's sign, so a negative remainder is raised by
            // one period. Example: with start 0 and period 10, X=-3 gives -3 and then 7, and X=25
            // gives 5.
            double t = (p.X - PeriodStart) % Period;
            if (t < 0) t += Period;
            // A tiny negative remainder plus Period can round to exactly Period, so this case also
            // maps to the start.
            if (t >= Period) t = 0;   // an exact multiple of the period is the start line
            return new Vec2(PeriodStart + t, p.Y);
        }

        public bool Contains(Vec2 p)
        {
            // Wrapping first lets any X be tested against the loops and their shifted copies
            // within one period.
            p = Wrap(p);
            // The bounding-box test also keeps the band index below within range.
            if (IsEmpty || p.X < Min.X || p.X > Max.X || p.Y < Min.Y || p.Y > Max.Y) return false;
            // Only the band holding p.Y is scanned. Each segment is listed in every band its Y
            // range touches, so no crossing is missed.
            int bi = Math.Max(0, Math.Min(_bands.Length - 1, (int)((p.Y - Min.Y) / _bandH)));
            bool inside = false;
            // This is an even-odd ray cast toward +X: each segment straddling p.Y that crosses
            // right of p flips the state, so a point inside a hole ends up outside. Horizontal
            // segments never straddle, which avoids a zero divisor. Example: for a 0..4 by 0..2
            // rectangle and p=(1,1), only the right edge crosses, at X=4, so the point is inside.
            foreach (int k in _bands[bi])
            {
                var s = _segs[k];
                Vec2 a = s.A, b = s.B;
                if ((a.Y > p.Y) != (b.Y > p.Y) &&
                    p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Distance to the nearest REAL boundary edge (approximation edges are
        ///      ignored), capped at <paramref name="maxDist"/>.</summary>
        public double DistanceToEdge(Vec2 p, double maxDist)
        {
            // Edges just across the seam may lie within maxDist, so the wrapped point is also
            // measured one period over when it is within maxDist of a period bound. Example: with
            // start 0, period 10 and maxDist 1, a wrapped X of 0.3 is also measured at 10.3.
            if (Period > 0)
            {
                Vec2 w = Wrap(p);
                double best = DistanceToEdgeIn(w, maxDist);
                if (w.X - PeriodStart < maxDist)
                    best = Math.Min(best, DistanceToEdgeIn(new Vec2(w.X + Period, w.Y), maxDist));
                if (PeriodStart + Period - w.X < maxDist)
                    best = Math.Min(best, DistanceToEdgeIn(new Vec2(w.X - Period, w.Y), maxDist));
                return best;
            }
            return DistanceToEdgeIn(p, maxDist);
        }

        private double DistanceToEdgeIn(Vec2 p, double maxDist)
        {
            // With no grid or a non-positive cap, the cap itself is returned, and the result never
            // exceeds maxDist.
            if (_cells == null || maxDist <= 0) return maxDist;
            // Cell coordinates are not clamped. A query outside the grid starts from a virtual
            // cell, and maxRing grows enough rings to reach the far side of the grid.
            int cx = (int)Math.Floor((p.X - Min.X) / _cell);
            int cy = (int)Math.Floor((p.Y - Min.Y) / _cell);
            double best = maxDist;
            int maxRing = Math.Max(_nx, _ny) + Math.Max(Math.Abs(cx), Math.Abs(cy)) + 1;
            for (int ring = 0; ring <= maxRing; ring++)
            {
                // Segments in ring r lie at least (r-1) cell sides from p, so once that exceeds
                // the best distance, no later ring can improve it.
                if ((ring - 1) * _cell > best) break;
                for (int j = cy - ring; j <= cy + ring; j++)
                {
                    if (j < 0 || j >= _ny) continue;
                    bool border = j == cy - ring || j == cy + ring;
                    // Interior rows of a ring visit only its two side columns. Ring 0 is a border
                    // row, so the step is never zero.
                    int step = border ? 1 : 2 * ring;
                    for (int i = cx - ring; i <= cx + ring; i += step)
                    {
                        if (i < 0 || i >= _nx) continue;
                        var cell = _cells[j * _nx + i];
                        if (cell == null) continue;
                        // A segment spanning several cells is measured once per cell, which only
                        // repeats a distance and leaves the minimum unchanged.
                        foreach (int k in cell)
                        {
                            double d = SegmentDistance(p, _segs[k].A, _segs[k].B);
                            if (d < best) best = d;
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>Set true to force the exhaustive nearest-edge search.</summary>
        public static bool ClosestBruteForce;
        /// <summary>
        /// _allCells is like _cells but covers every segment, real or not, for Closest. It is built
        /// on first use and cleared by Build.
        /// </summary>
        private System.Collections.Generic.List<int>[] _allCells;

        /// <summary>Nearest boundary point. On a periodic face the wrapped query and its
        ///      representations one period to either side are all evaluated, and the one
        ///      at the smallest distance wins.</summary>
        public Vec2 ClosestBoundaryPoint(Vec2 p, out double distance)
        {
            // The periodic branch searches real edges only, while the non-periodic branch searches
            // every edge.
            if (Period > 0)
            {
                Vec2 W = Wrap(p);
                // offset is the whole number of periods between p and its wrapped form, and it
                // maps the found point back near p.
                double offset = p.X - W.X;
                Vec2 best = p; distance = double.MaxValue;
                foreach (double shift in new[] { 0.0, Period, -Period })
                {
                    var q = Closest(new Vec2(W.X + shift, W.Y), true, out double d);
                    if (d < distance)
                    {
                        distance = d;
                        // Example: with start 0 and period 10, p=(23,1) gives W=(3,1) and offset
                        // 20. If the shift -10 query at (-7,1) finds q=(-6.5,1), the result is
                        // (23.5,1). With no real edges nothing beats MaxValue, so p comes back
                        // with distance double.MaxValue.
                        best = new Vec2(q.X - shift + offset, q.Y);
                    }
                }
                return best;
            }
            return Closest(p, false, out distance);
        }

        private Vec2 Closest(Vec2 p, bool realOnly, out double distance)
        {
            // If no segment qualifies, p is returned with distance double.MaxValue.
            distance = double.MaxValue; Vec2 best = p; int bestIndex = int.MaxValue;
            // worstRing stays at int.MaxValue unless the grid path is allowed, and that value
            // forces the linear scan.
            int qx = 0, qy = 0, worstRing = int.MaxValue;
            // The grid path requires that brute force is not forced, that a grid exists, and that
            // there are more than 64 segments.
            if (!ClosestBruteForce && _cells != null && _segs.Count > 64)
            {
                qx = (int)Math.Floor((p.X - Min.X) / _cell);
                qy = (int)Math.Floor((p.Y - Min.Y) / _cell);
                // worstRing counts how many cells the query's cell lies beyond the grid on its
                // farthest side; it is zero or negative inside the grid. Beyond eight cells, the
                // rings leading up to the grid are all empty.
                worstRing = Math.Max(Math.Max(-qx, qx - (_nx - 1)),
                                     Math.Max(-qy, qy - (_ny - 1)));
            }
            if (worstRing > 8)
            {
                // Far outside the grid, few segments, or forced: an exact linear scan.
                for (int i = 0; i < _segs.Count; i++) buf(i, ref distance);
                return best;
            }
            // A spatial grid over every segment, real or not; ties go to the lowest
            // segment index, as in the linear scan.
            if (_allCells == null)
            {
                // Each segment is listed in every cell its bounding box meets, clamped to the grid
                // by Cell.
                var b = new System.Collections.Generic.List<int>[_nx * _ny];
                for (int i = 0; i < _segs.Count; i++)
                {
                    var A = _segs[i].A; var B = _segs[i].B;
                    int x0 = Cell(Math.Min(A.X, B.X) - Min.X, _nx), x1 = Cell(Math.Max(A.X, B.X) - Min.X, _nx);
                    int y0 = Cell(Math.Min(A.Y, B.Y) - Min.Y, _ny), y1 = Cell(Math.Max(A.Y, B.Y) - Min.Y, _ny);
                    for (int yy = y0; yy <= y1; yy++)
                        for (int xx = x0; xx <= x1; xx++)
                            (b[yy * _nx + xx] ?? (b[yy * _nx + xx] = new System.Collections.Generic.List<int>())).Add(i);
                }
                _allCells = b;
            }
            // The ring search reuses the unclamped cell coordinates computed above.
            int cx = qx, cy = qy;

            int maxRing = Math.Max(_nx, _ny) + Math.Max(Math.Abs(cx), Math.Abs(cy)) + 1;
            for (int ring = 0; ring <= maxRing; ring++)
            {
                // The same ring cut-off as in DistanceToEdgeIn applies, measured against the best
                // distance so far.
                if ((ring - 1) * _cell > distance) break;
                for (int j = cy - ring; j <= cy + ring; j++)
                {
                    if (j < 0 || j >= _ny) continue;
                    bool border = j == cy - ring || j == cy + ring;
                    int step = border ? 1 : 2 * ring;
                    for (int i = cx - ring; i <= cx + ring; i += step)
                    {
                        if (i < 0 || i >= _nx) continue;
                        var cell = _allCells[j * _nx + i];
                        if (cell == null) continue;
                        foreach (int k in cell) buf(k, ref distance);
                    }
                }
            }
            // buf is a local function that captures p, realOnly, best and bestIndex. It projects p
            // onto segment i and keeps the nearer point.
            void buf(int i, ref double dist)
            {
                var s = _segs[i];
                if (realOnly && !s.Real) return;
                Vec2 a = s.A, b = s.B;
                Vec2 ab = b - a;
                double d2 = ab.X * ab.X + ab.Y * ab.Y;
                // Example: for a=(0,0) and b=(4,0), p=(1,3) gives t=0.25, q=(1,0) and d=3, while
                // p=(6,1) gives t=1.5, clamped to 1, q=(4,0) and d=√5. A zero-length segment uses
                // its start point.
                double t = d2 > 0 ? Math.Max(0, Math.Min(1, ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / d2)) : 0;
                Vec2 q = a + ab * t;
                double d = (p - q).Length;
                if (d < dist || (d == dist && i < bestIndex)) { dist = d; best = q; bestIndex = i; }
            }
            return best;
        }

        /// <summary>
        /// This is the same clamped projection as buf, returning only the distance, for the
        /// real-edge search.
        /// </summary>
        private static double SegmentDistance(Vec2 p, Vec2 a, Vec2 b)
        {
            var ab = b - a;
            double d2 = ab.X * ab.X + ab.Y * ab.Y;
            double t = d2 > 0 ? ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / d2 : 0;
            t = Math.Max(0, Math.Min(1, t));
            var q = a + ab * t;
            return (p - q).Length;
        }

        private struct Seg { public Vec2 A, B; public bool Real; }

        private void Build()
        {
            // Clearing _allCells makes Closest rebuild its grid for the current segments.
            _segs.Clear(); _allCells = null;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            for (int l = 0; l < Loops.Count; l++)
            {
                var L = Loops[l];
                for (int i = 0; i < L.Length; i++)
                {
                    var p = L[i];
                    x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                    x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
                    // Each point pairs with the next and the last point with the first, so a loop
                    // of n points gives n segments.
                    _segs.Add(new Seg { A = p, B = L[(i + 1) % L.Length], Real = Real[l][i] });
                }
            }
            // For an outline with no loops, the bounds keep their defaults and the indexes stay
            // null. Contains then returns early through IsEmpty, and DistanceToEdgeIn through the
            // null grid.
            if (_segs.Count == 0) return;
            Min = new Vec2(x0, y0); Max = new Vec2(x1, y1);

            // Horizontal bands for the inside test, and a grid over the real segments
            // for the edge-distance queries.
            int bcount = Math.Max(4, Math.Min(256, (int)Math.Sqrt(_segs.Count) * 2));
            // bcount is twice the floor of the square root of the segment count, held within
            // 4..256; for example, 100 segments give 20 and a rectangle gives 4. Spans are floored
            // at 1e-9 so a flat outline never divides by zero.
            _bandH = Math.Max(y1 - y0, 1e-9) / bcount;
            _bands = new System.Collections.Generic.List<int>[bcount];
            for (int i = 0; i < bcount; i++) _bands[i] = new System.Collections.Generic.List<int>();
            double spanX = Math.Max(x1 - x0, 1e-9), spanY = Math.Max(y1 - y0, 1e-9);
            // Cells are square and split the longer span into bcount cells, and the extra column
            // and row hold points lying on the max bound. Example: a 4 by 2 rectangle with 4 bands
            // gives a cell of 1, _nx of 5 and _ny of 3.
            _cell = Math.Max(spanX, spanY) / bcount;
            _nx = (int)Math.Ceiling(spanX / _cell) + 1;
            _ny = (int)Math.Ceiling(spanY / _cell) + 1;
            _cells = new System.Collections.Generic.List<int>[_nx * _ny];
            for (int k = 0; k < _segs.Count; k++)
            {
                Vec2 a = _segs[k].A, b = _segs[k].B;
                int y0i = Band(Math.Min(a.Y, b.Y), bcount), y1i = Band(Math.Max(a.Y, b.Y), bcount);
                // Every segment goes into the bands, because the inside test needs all loop edges.
                for (int i = y0i; i <= y1i; i++) _bands[i].Add(k);
                // Only real segments enter _cells, which is how DistanceToEdge ignores
                // approximation edges.
                if (!_segs[k].Real) continue;
                int cx0 = Cell(Math.Min(a.X, b.X) - Min.X, _nx), cx1 = Cell(Math.Max(a.X, b.X) - Min.X, _nx);
                int cy0 = Cell(Math.Min(a.Y, b.Y) - Min.Y, _ny), cy1 = Cell(Math.Max(a.Y, b.Y) - Min.Y, _ny);
                for (int i = cy0; i <= cy1; i++)
                    for (int q = cx0; q <= cx1; q++)
                        (_cells[i * _nx + q] ?? (_cells[i * _nx + q] = new System.Collections.Generic.List<int>())).Add(k);
            }
        }

        /// <summary>
        /// The band index is clamped to 0..n-1, so a Y on the top bound lands in the last band.
        /// </summary>
        private int Band(double y, int n) => Math.Max(0, Math.Min(n - 1, (int)((y - Min.Y) / _bandH)));

        /// <summary>
        /// v is an offset from Min, and the floored index is clamped to 0..count-1.
        /// </summary>
        private int Cell(double v, int count) => Math.Max(0, Math.Min(count - 1, (int)Math.Floor(v / _cell)));
    }

    /// <summary>Short report and caption text.</summary>
    public static class PageText
    {
        /// <summary>
        /// CaptionMax is the caption length the routines below target, and Fit never returns more
        /// than its max characters.
        /// </summary>
        public const int CaptionMax = 31;

        /// <summary>One diagnostic line — the head, any wrong changes, its timing;
        ///      without the timing, and shortened, when it does not fit.</summary>
        public static string Headline(string what, bool ok, double seconds, string wrong = null)
        {
            // Example: what "Mesh", ok and 2.34 s give "Mesh ✓ · 2.3 s", which fits. A longer line
            // drops the timing and passes the rest through Fit.
            var caption = what + " " + (ok ? "✓" : "✗") + (string.IsNullOrEmpty(wrong) ? "" : " " + wrong);
            var full = caption + " · " + Time(seconds);
            return full.Length <= CaptionMax ? full : Fit(caption, CaptionMax);
        }

        /// <summary>
        /// The key is added only when the whole line fits. Otherwise the caption is returned
        /// without truncation, so it may exceed CaptionMax.
        /// </summary>
        public static string Headline(string what, double seconds, string key = null)
        {
            var caption = what + " · " + Time(seconds);
            var full = string.IsNullOrEmpty(key) ? caption : caption + " · " + key;
            return full.Length <= CaptionMax ? full : caption;
        }

        /// <summary>
        /// From 9.95 up, whole seconds are shown, since one decimal would round such values to
        /// "10.0"; for example, 2.34 gives "2.3 s" and 12.6 gives "13 s". The current culture may
        /// print a comma as the decimal mark, which StartsWithTiming accepts.
        /// </summary>
        private static string Time(double seconds) => seconds >= 9.95 ? $"{seconds:0} s" : $"{seconds:0.0} s";

        /// <summary>Split a longer info line at the first fitting separator: the head is
        ///      returned, the remainder goes to <paramref name="rest"/>.</summary>
        public static string Brief(string info, out string rest, int max = CaptionMax)
        {
            // Null becomes empty, and trailing periods are removed before any split.
            info = (info ?? "").Trim().TrimEnd('.');
            // Separators are tried in this fixed order, using the first occurrence of each, so " ·
            // " wins over an earlier " — ". A split is taken only when the head is non-empty and
            // at most max characters long.
            foreach (var sep in new[] { " · ", " — ", " (", ": " })
            {
                int i = info.IndexOf(sep, System.StringComparison.Ordinal);
                if (i <= 0 || i > max) continue;
                // A parenthesis split is allowed only when the first ')' after it is the line's
                // last character.
                if (sep == " (" && info.IndexOf(')', i) != info.Length - 1) continue;

                // Example: "Mesh rebuilt (3 faces)" gives the head "Mesh rebuilt". Because rest
                // then holds no '(', its closing ')' is dropped, leaving "3 faces".
                rest = info.Substring(i + sep.Length).Trim();
                if (sep == " (" && rest.EndsWith(")") && rest.IndexOf('(') < 0)
                    rest = rest.Substring(0, rest.Length - 1);
                return info.Substring(0, i);
            }
            // Without a usable separator, a short line is returned whole with rest null. A long
            // line is truncated, and its full text is kept in rest.
            if (info.Length <= max) { rest = null; return info; }
            rest = info;   // no fitting boundary: the whole line goes to rest
            return Fit(info, max);
        }

        /// <summary>Hard truncate for a caption, at a word boundary where possible.</summary>
        public static string Fit(string caption, int max = CaptionMax)
        {
            caption = (caption ?? "").Trim();
            if (caption.Length <= max) return caption;
            // The cut is the last space at index max-1 or earlier. If there is none, or it lies
            // before max/2 (15 for 31), the cut is made hard at max-1.
            int i = caption.LastIndexOf(' ', max - 1);
            if (i < max / 2) i = max - 1;
            // Trailing separators are trimmed and "…" is appended, so the result is at most max
            // characters. Example: a 40-character caption whose last space in range is at 20
            // becomes its first 20 characters plus "…".
            return caption.Substring(0, i).TrimEnd(' ', ',', ':', '·', '—', '(') + "…";
        }

        /// <summary>Non-empty trimmed lines, minus those starting with any of
        ///      <paramref name="leaveOut"/>: warnings first, then the rest, timing lines last.</summary>
        public static System.Collections.Generic.List<string> Tidy(
            System.Collections.Generic.IEnumerable<string> lines, params string[] leaveOut)
        {
            // Blank lines are dropped, the rest are trimmed, and lines starting with any leaveOut
            // prefix are removed, ignoring case.
            var all = (lines ?? new string[0])
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Trim())
                .Where(l => !leaveOut.Any(p => l.StartsWith(p, System.StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // The output has three groups, each in input order: lines starting with ⚠, then other
            // non-timing lines, then timing lines prefixed with "Times: ". The timing pattern
            // needs a leading digit, so a ⚠ line never matches it and each line lands in exactly
            // one group.
            return all.Where(l => l.StartsWith("⚠")).Concat(all.Where(l => !l.StartsWith("⚠") && !StartsWithTiming(l)))
                      .Concat(all.Where(StartsWithTiming).Select(l => "Times: " + l)).ToList();
        }

        /// <summary>
        /// The report is split on any of these separators. Pieces are not trimmed, empty pieces are
        /// dropped, and null yields nothing.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> Lines(string report)
            => (report ?? "").Split(new[] { " — ", "; ", " | ", " / ", " · " },
                                    System.StringSplitOptions.RemoveEmptyEntries);

        public static System.Collections.Generic.IEnumerable<string> Sentences(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                yield break;

            // Carriage returns are removed, and the text splits into blocks at newlines and " · ".
            // Sentences are then found within each block.
            foreach (var block in (text ?? "")
                .Replace("\r", "")
                .Split(new[] { "\n", " · " }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int start = 0;
                // The scan stops two characters before the end, so a final period is never a split
                // point; the tail covers it.
                for (int i = 0; i + 2 < block.Length; i++)
                {
                    if (block[i] != '.' || block[i + 1] != ' ')
                        continue;

                    char next = block[i + 2];
                    // A split needs ". " followed by an uppercase letter, ⚠ or an apostrophe, so
                    // "e.g. foo" stays whole.
                    if (!char.IsUpper(next) && next != '⚠' && next != '\'')
                        continue;

                    if (i > 0 && char.IsDigit(block[i - 1]) &&
                        i + 3 < block.Length && char.IsDigit(block[i + 2]))
                        continue;

                    // The head ends before the period, and start moves to the next sentence's
                    // first character.
                    var head = block.Substring(start, i - start).Trim();
                    if (head.Length > 0)
                        yield return head;
                    start = i + 2;
                }

                // Example: "Mesh done. Two faces left." yields "Mesh done" and "Two faces left".
                var tail = block.Substring(start).Trim().TrimEnd('.');
                if (tail.Length > 0)
                    yield return tail;
            }
        }

        // a line that starts with a timing, e.g. "1.2 s"
        internal static bool StartsWithTiming(string l) => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\d+([.,]\d+)? s($|[ :(,])");
    }
}
