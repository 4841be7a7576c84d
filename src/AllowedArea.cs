using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    /// <summary>Where the points of a curve may be, on a face. Built from the face's boundary
    /// (repeated over neighbouring periods on a periodic face), less a margin around the
    /// material runs and around any keep-out regions.
    ///
    /// Clips are narrowed to the grid cells their points touch. The clipped band of each
    /// row and the clipped area of each cell are cached, so later curves in the same cells
    /// reuse them. A curve spanning too many cells is clipped against a slightly grown
    /// rectangle of the area instead.</summary>
    public sealed class AllowedArea
    {
        /// <summary>
        /// Four decimal places is the precision every Clipper call here rounds to, so tolerances
        /// below 1e-4 are lost in clipping.
        /// </summary>
        private const int Decimals = 4;
        private readonly PathsD _area;
        /// <summary>
        /// Zero until the first clip, when the cell size is fixed from the area's bounds.
        /// </summary>
        private double _cell;
        private readonly Dictionary<int, PathsD> _rows = new Dictionary<int, PathsD>();
        /// <summary>
        /// Keyed by cell column and row; whole marks a cell lying fully inside the area.
        /// </summary>
        private readonly Dictionary<(int, int), (PathsD area, bool whole)> _crops
            = new Dictionary<(int, int), (PathsD, bool)>();

        private AllowedArea(PathsD area) { _area = area; }

        public static AllowedArea Build(FaceOutline outline, double margin,
            IEnumerable<Vec2[]> keepOuts, int periods = 2)
        {
            PathsD Paths(IEnumerable<Vec2[]> loops) =>
                new PathsD(loops.Where(u => u != null && u.Length >= 2)
                    .Select(v => new PathD(v.Select(p => new PointD(p.X, p.Y)))));
            // The same paths moved sideways by dx.
            PathsD Shifted(PathsD paths, double dx) => new PathsD(paths.Select(
                p => new PathD(p.Select(w => new PointD(w.x + dx, w.y)))));

            PathsD area;
            var material = new List<Vec2[]>();
            if (outline == null || outline.IsEmpty)
            {
                // With no outline the area is a square of side 2e7, large enough to allow any
                // point of interest.
                area = new PathsD { new PathD { new PointD(-1e7, -1e7), new PointD(1e7, -1e7),
                                                new PointD(1e7,  1e7), new PointD(-1e7,  1e7) } };
            }
            else
            {
                // The face itself, and the runs of its boundary that are real material.
                area = Union(Paths(outline.Loops), FillRule.EvenOdd);
                // Loops and Real are read by the same index, so Real must hold one entry per loop,
                // or null to count every edge as real.
                for (int i = 0; i < outline.Loops.Count; i++)
                    material.AddRange(RealRuns(outline.Loops[i], outline.Real[i]));
                if (outline.Period > 0)
                {
                    // The area is first cut to one period starting at p0, then copies are shifted
                    // by whole periods and merged, so a face outline overrunning its period is not
                    // doubled.
                    double L = outline.Period, p0 = outline.PeriodStart;
                    PathsD reach = new PathsD { new PathD { new PointD(p0, -1e7),
                        new PointD(p0 + L, -1e7), new PointD(p0 + L, 1e7), new PointD(p0, 1e7) } };
                    PathsD clipped = Clipper.Intersect(area, reach, FillRule.NonZero, Decimals);
                    var repeats = new PathsD();
                    var runs = new List<Vec2[]>();
                    // Copies from the given number of periods left to as many right (five for
                    // two); a curve reaching further sees no area there.
                    for (int k = -periods; k <= periods; k++)             // the neighbouring reaches, too
                    {
                        repeats.AddRange(Shifted(clipped, k * L));
                        // The material runs are repeated the same way so the margin also reaches
                        // into the neighbouring copies.
                        runs.AddRange(material.Select(r => r.Select(p => new Vec2(p.X + k * L, p.Y)).ToArray()));
                    }
                    area = Union(repeats, FillRule.NonZero);
                    material = runs;
                }
            }
            // The brim: the margin around the material runs and around the keep-out regions,
            // taken away from the area.
            PathsD brim = new PathsD();
            if (margin > 0 && material.Count > 0)
                brim.AddRange(Clipper.InflatePaths(Paths(material), margin, JoinType.Round, EndType.Round, 2, Decimals));
            PathsD cuts = Paths(keepOuts ?? Enumerable.Empty<Vec2[]>());
            if (cuts.Count > 0)
                brim.AddRange(margin > 0 ? Clipper.InflatePaths(cuts, margin, JoinType.Round, EndType.Polygon, 2, Decimals) : cuts);
            return new AllowedArea(brim.Count > 0 ? Clipper.Difference(area, brim, FillRule.NonZero, Decimals) : area);
        }

        private static PathsD Union(PathsD paths, FillRule rule)
        {
            var clip = new ClipperD(Decimals);
            clip.AddSubject(paths);
            var result = new PathsD();
            clip.Execute(ClipType.Union, rule, result);
            return result;
        }

        /// <summary>Splits a boundary loop into the runs of consecutive edges marked real;
        /// the whole loop, closed, when every edge is real or no marks are given.</summary>
        private static IEnumerable<Vec2[]> RealRuns(Vec2[] loop, bool[] real)
        {
            int n = loop.Length;
            if (n < 2) yield break;
            // An all-real loop is returned once with its first point repeated at the end, so the
            // margin runs all the way round.
            if (real == null || real.All(r => r))
            { yield return loop.Concat(new[] { loop[0] }).ToArray(); yield break; }
            // Starting just after a non-real edge makes every run begin at a run boundary, so no
            // run is split across the wrap. Example: real = {F,T,T,F} gives start 0 and one run
            // loop[1], loop[2], loop[3].
            int start = System.Array.FindIndex(real, r => !r);
            var run = new List<Vec2>();
            for (int j = 1; j <= n; j++)
            {
                // Edge e runs from loop[e] to loop[(e + 1) % n].
                int e = (start + j) % n;
                if (real[e])
                {
                    if (run.Count == 0) run.Add(loop[e]);
                    run.Add(loop[(e + 1) % n]);
                }
                else if (run.Count > 0) { yield return run.ToArray(); run = new List<Vec2>(); }
            }
            if (run.Count > 0) yield return run.ToArray();
        }

        /// <summary>The allowed area in the cells the points touch, with whole set when every
        /// one of those cells lies fully inside the area. When the points span more than nine
        /// cells, the area is clipped to their slightly grown bounding rectangle instead.</summary>
        private PathsD Near(IEnumerable<Vec2> pts, out bool whole)
        {
            whole = false;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in pts) { x0 = System.Math.Min(x0, p.X); y0 = System.Math.Min(y0, p.Y); x1 = System.Math.Max(x1, p.X); y1 = System.Math.Max(y1, p.Y); }
            if (_cell <= 0)
            {
                var bb = Clipper.GetBounds(_area);
                // A 32-by-32 grid over the area's longer side, never below 2 units. Example: an
                // area 320 wide gives cells of 10.
                _cell = System.Math.Max(2, System.Math.Max(bb.right - bb.left, bb.top - bb.bottom) / 32);
            }
            int ax = (int)System.Math.Floor(x0 / _cell), bx = (int)System.Math.Floor(x1 / _cell);
            int ay = (int)System.Math.Floor(y0 / _cell), by = (int)System.Math.Floor(y1 / _cell);
            // Beyond a 3-by-3 block of cells the cache is skipped. The rectangle grows by 1 plus
            // 1% of the span: a span of 50 gives 1.5 on each side.
            if ((bx - ax + 1) * (by - ay + 1) > 9)
            {
                whole = false;
                double m = 1 + 0.01 * System.Math.Max(x1 - x0, y1 - y0);
                return Clipper.RectClip(new RectD(x0 - m, y0 - m, x1 + m, y1 + m), _area, Decimals);
            }
            var near = new PathsD();
            bool wholeAll = true;
            for (int i = ax; i <= bx; i++)
                for (int j = ay; j <= by; j++)
                {
                    if (!_crops.TryGetValue((i, j), out var crop))
                    {
                        // The cell grows by 1e-3 on each side so pieces from neighbouring cells
                        // overlap slightly rather than leave a seam.
                        var cell = new RectD(i * _cell - 1e-3, j * _cell - 1e-3,
                                             (i + 1) * _cell + 1e-3, (j + 1) * _cell + 1e-3);
                        // The row's band is clipped once and cached; each cell is cut from it.
                        const double eps = 2e-3;
                        if (!_rows.TryGetValue(j, out var row))
                            _rows[j] = row = Clipper.RectClip(
                                new RectD(-1e7, j * _cell - eps, 1e7, (j + 1) * _cell + eps), _area, Decimals);
                        // An empty row means no cell in it holds any area.
                        var crop2 = row.Count == 0 ? row : Clipper.RectClip(cell, row, Decimals);
                        // A cell fully inside the area comes back as one path of the cell's own area.
                        bool full = crop2.Count == 1
                            && System.Math.Abs(System.Math.Abs(Clipper.Area(crop2))
                                               - (cell.right - cell.left) * (cell.bottom - cell.top)) < 1e-6;
                        _crops[(i, j)] = crop = (crop2, full);
                    }
                    near.AddRange(crop.area);
                    wholeAll &= crop.whole;
                }
            // No area near the points means there is no whole case to report.
            whole = wholeAll && near.Count > 0;
            return near;
        }

        /// <summary>The parts of a closed loop inside the allowed area (splitting at crossings).</summary>
        public List<Vec2[]> ClipClosed(Vec2[] loop)
        {
            var near = Near(loop, out bool whole);
            if (near.Count == 0) return new List<Vec2[]>();
            // When every touched cell is fully inside, the loop is kept as given, unclipped.
            if (whole) return new List<Vec2[]> { loop };
            var subject = new PathsD { new PathD(loop.Select(p => new PointD(p.X, p.Y))) };
            return Clipper.Intersect(subject, near, FillRule.NonZero, Decimals)
                .Where(p => p.Count >= 3)
                .Select(p => p.Select(q => new Vec2(q.x, q.y)).ToArray()).ToList();
        }

        /// <summary>Same, for a polyline, treated as a closed ring when closed is set.</summary>
        public List<Vec2[]> ClipOpen(Vec2[] points, bool closed)
        {
            // A closed ring repeats its first point at the end so the closing segment is clipped
            // too.
            var probe = closed ? points.Concat(new[] { points[0] }).ToArray() : points;
            var near = Near(probe, out bool whole);
            if (near.Count == 0) return new List<Vec2[]>();
            // The returned ring includes the repeated start point.
            if (whole) return new List<Vec2[]> { probe };
            var clipper = new ClipperD(Decimals);
            clipper.AddOpenSubject(new PathD(probe.Select(p => new PointD(p.X, p.Y))));
            clipper.AddClip(near);
            var runs = new PathsD();
            clipper.Execute(ClipType.Intersection, FillRule.NonZero,
                new PathsD(), runs);
            var result = new System.Collections.Generic.List<List<Vec2>>(
                runs.Where(p => p.Count >= 2)
                    .Select(p => p.Select(q => new Vec2(q.x, q.y)).ToList()));
            // A closed curve comes back cut at its own start point as well. When exactly two
            // runs meet there, they are joined back into one run through that point.
            if (closed && result.Count >= 2)
            {
                var s = new Vec2(System.Math.Round(points[0].X, Decimals, System.MidpointRounding.AwayFromZero),
                                 System.Math.Round(points[0].Y, Decimals, System.MidpointRounding.AwayFromZero));
                bool TouchesStart(List<Vec2> run) =>
                    (run[0] - s).Length < 1e-6 || (run[run.Count - 1] - s).Length < 1e-6;
                var at = result.Select((r, i) => i).Where(i => TouchesStart(result[i])).ToList();
                // With any other count the start point is not a simple cut, and the runs are left
                // as they are.
                if (at.Count == 2)
                {
                    var rev = result[at[0]]; var later = result[at[1]];
                    // Orient the first run to end at the start point and the second to begin
                    // there, then drop the shared point once.
                    if ((rev[rev.Count - 1] - s).Length >= 1e-6) rev.Reverse();
                    if ((later[0] - s).Length >= 1e-6) later.Reverse();
                    var ring = rev.Concat(later.Skip(1)).ToList();
                    result = result.Where((rr, ii) => ii != at[0] && ii != at[1]).ToList();
                    result.Add(ring);
                }
            }
            return result.Select(r => r.ToArray()).ToList();
        }

        /// <summary>True if the point is on the allowed area's boundary or inside it,
        /// counting the winding of every path that holds it.</summary>
        public bool Contains(Vec2 p)
        {
            int wind = 0;
            var pt = new PointD(p.X, p.Y);
            foreach (var path in _area)
            {
                var r = Clipper.PointInPolygon(pt, path, Decimals);
                if (r == PointInPolygonResult.IsOn) return true;
                // Orientation gives the sign: positive paths add, holes subtract, so a point
                // inside a hole comes out with zero winding.
                if (r == PointInPolygonResult.IsInside) wind += Clipper.Area(path) >= 0 ? 1 : -1;
            }
            return wind > 0;
        }

        /// <summary>
        /// Signed sum over all paths, so holes reduce it.
        /// </summary>
        public double Area => Clipper.Area(_area);
    }
}
