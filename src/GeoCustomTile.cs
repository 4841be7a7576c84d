/*
 * Reads a tile the user modelled, fits it to a triangle, square, diamond or hexagon lattice cell,
 * and reshapes its faces so they can be drawn. DetectCell turns the model's points into a hull,
 * snaps its corners with ExactCorners, and returns the cell with a centre offset; Prepare then
 * expects the tile centred on the origin, which Move by that offset gives. Prepare tags every
 * border edge with its cell side and splits it where the partner side's edges end. AddFloor,
 * SplitHoles, SplitAcross and SplitClosed rewrite the face list in place, and SplitEverywhere
 * keeps every copy of a split edge alike. CutFace and HeightOf work on one face: clipping it at a
 * margin line, and reading its height at a plan point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace AdvancedSurfaceTools
{
    // Custom tiles for the geometric texture generator: a tile read from a model, matched to its
    // lattice cell, checked against the cell's outline and split into faces that can be drawn.
    public static class GeoCustomTile
    {
        // How close (mm) a point has to be to a cell side to count as lying on it.
        public const double OutlineTolerance = 0.01;

        // A cut part smaller than this in area (mm²) or in average width (mm) is refused as a sliver.
        public const double SliverArea = 0.01;
        public const double SliverWidth = 0.02;

        // Writes to the console why a margin cut could not be followed.
        public static bool TraceDebug;

        /// The cell's outline at height 0, in the cell's 2D, counter clockwise.
        public static Vec2[] ReferenceCell(GeoLatticeType type, double c)
        {
            // Every outline is centred on the origin, with c read per lattice. The square's
            // corners sit at ±c/2, so c is its side. The diamond's corners sit on the axes at c/2,
            // so c is its diagonal.
            switch (type)
            {
                case GeoLatticeType.Square:
                    return new[] { new Vec2(-c / 2, -c / 2), new Vec2(c / 2, -c / 2), new Vec2(c / 2, c / 2), new Vec2(-c / 2, c / 2) };
                case GeoLatticeType.Diamond:
                    return new[] { new Vec2(0, -c / 2), new Vec2(c / 2, 0), new Vec2(0, c / 2), new Vec2(-c / 2, 0) };
                case GeoLatticeType.Triangle:
                    // Side c, height a: the flat side at y = -a/3 and the point at 2a/3.
                    double lt = c * Math.Sqrt(3) / 2;
                    // The corners' Y values sum to zero (-a/3 - a/3 + 2a/3), so the centroid is
                    // the origin. For c = 10, a ≈ 8.66, the base lies at y ≈ -2.89 and the apex at
                    // ≈ 5.77.
                    return new[] { new Vec2(-c / 2, -lt / 3), new Vec2(c / 2, -lt / 3), new Vec2(0, 2 * lt / 3) };
                default:
                    // Hexagon: r = c/sqrt(3), corners every 60 degrees from 30, one of them straight up.
                    double rc = c / Math.Sqrt(3);
                    // With k = 1 the angle is 90 degrees, the corner pointing up. The distance
                    // from centre to a flat side is rc·cos 30° = c/2, so c is the width across
                    // flats: c = 10 gives rc ≈ 5.77.
                    return Enumerable.Range(0, 6).Select(k =>
                    {
                        double a = Math.PI / 6 + k * Math.PI / 3;
                        return new Vec2(rc * Math.Cos(a), rc * Math.Sin(a));
                    }).ToArray();
            }
        }

        // ------------------------------ matching a model to its cell ------------------------------

        public sealed class CellMatch
        {
            public GeoLatticeType Lattice;
            /// <summary>
            /// The c that ReferenceCell takes: the side for Square and Triangle, the diagonal for
            /// Diamond, the width across flats for Hex.
            /// </summary>
            public double Size;
            public Vec3 Offset;          // lattice origin, in model coordinates
            public double OutlineSpread; // how far, in mm, the heights on the cell outline stray from its median
        }

        /// <summary>The lattice (type and cell size) a model's outline matches, or why it does
        /// not. The outline is the convex hull of the points seen along Z: its corners must form
        /// a regular triangle or hexagon with a corner pointing up (+Y), or a square with its
        /// sides (Square) or its corners (Diamond) on X / Y. The offset is the cell's centre and
        /// the median height of the points on the cell outline.</summary>
        public static CellMatch DetectCell(IList<Vec3> points, out string why)
        {
            why = null;
            // Only X and Y are used: the tile is judged as seen along Z, whatever its heights.
            var hull = Hull(points.Select(Flat).ToList());
            if (hull.Count < 3) { why = "the tile has no area seen from the front (Z)"; return null; }
            // The sum of the hull's side lengths, that is its perimeter; it scales the distance
            // below within which corners are merged.
            double diameter = Enumerable.Range(0, hull.Count)
                .Sum(i => (hull[(i + 1) % hull.Count] - hull[i]).Length);

            // What counts as a corner of the outline: a real turn, not a chip.
            var corners = new List<Vec2>();
            for (int i = 0; i < hull.Count; i++)
            {
                // Each hull vertex with the ones before and after it. Indices wrap, so the first
                // and last vertices are judged too.
                Vec2 a = hull[(i - 1 + hull.Count) % hull.Count], b = hull[i], c = hull[(i + 1) % hull.Count];
                // The turn is the change of direction at b: a square's corner turns 90 degrees, a
                // hexagon's 60 and a triangle's 120. Tessellated arcs turn only a few degrees per
                // vertex and drop out.
                if (Turn(a, b, c) > Math.PI / 15) corners.Add(b); // more than 12 degrees: a corner, not a chip
            }
            // Corners closer together than a twentieth of the perimeter are one corner.
            var merged = new List<Vec2>();
            foreach (var p in corners)
            {
                // The first corner of a close run is kept. For a perimeter of 40 mm, corners
                // within 2 mm of the last kept one are dropped.
                if (merged.Count == 0 || (p - merged[merged.Count - 1]).Length > 0.05 * diameter) merged.Add(p);
            }
            // The hull is a ring, so a run of close corners can straddle the start; the last kept
            // corner is dropped when it sits near the first.
            if (merged.Count > 1 && (merged[0] - merged[merged.Count - 1]).Length <= 0.05 * diameter) merged.RemoveAt(merged.Count - 1);

            // n is taken before the snapping; ExactCorners returns the same number of corners
            // either way.
            int n = merged.Count;
            if (n != 3 && n != 4 && n != 6)
                { why = "its outline has " + n + " corners (a cell has 3, 4 or 6)"; return null; }
            if (n >= 3) merged = ExactCorners(merged, points.Select(Flat).ToList());
            // The average of the corners is the centre of a regular polygon, which is all that
            // passes the checks below.
            var centre = new Vec2(merged.Average(p => p.X), merged.Average(p => p.Y));
            var sides = Enumerable.Range(0, n).Select(i => (merged[(i + 1) % n] - merged[i]).Length).ToArray();
            double mean = sides.Average();
            // Every side must be within 2% of the mean: for a mean of 10 mm, sides from 9.8 to
            // 10.2 mm pass.
            if (sides.Any(l => Math.Abs(l - mean) > 0.02 * mean))
                { why = "its outline is not a regular " + (n == 3 ? "triangle" : n == 4 ? "square" : "hexagon") + " (sides " + string.Join(" / ", sides.Select(l => l.ToString("0.##"))) + " mm)"; return null; }
            double radius = merged.Average(p => (p - centre).Length); // corner to centre

            GeoLatticeType lattice; double size;
            // MaxDeviation measures in degrees, and every corner must lie within 1.5 degrees of
            // its expected direction.
            if (n == 3)
            {
                // Corners at 90, 210 and 330 degrees, one pointing up.
                if (MaxDeviation(merged, centre, 90, 120) > 1.5) { why = "the triangle is turned: model it with a corner pointing up (+Y), as 'Draw cell outline' draws it"; return null; }
                lattice = GeoLatticeType.Triangle;
                size = mean; // the side
            }
            else if (n == 6)
            {
                // Pointy-top hexagon: corners every 60 degrees, one of them up.
                if (MaxDeviation(merged, centre, 90, 60) > 1.5) { why = "the hexagon is turned: model it with a corner pointing up (+Y), as 'Draw cell outline' draws it"; return null; }
                lattice = GeoLatticeType.Hex;
                // The hexagon's corner radius is c/√3, so c = radius·√3: a radius of 5.77 mm gives
                // a cell size of 10 mm.
                size = radius * Math.Sqrt(3);
            }
            else
            {
                // Equal diagonals: a square, not a rhombus.
                double sideA = (merged[0] - merged[2]).Length, sideB = (merged[1] - merged[3]).Length;
                // A rhombus has equal sides but unequal diagonals; they must agree within 2% of
                // the longer one.
                if (Math.Abs(sideA - sideB) > 0.02 * Math.Max(sideA, sideB))
                    { why = "its outline is a rhombus, not a square (model the cell at Stretch 1; corners " + string.Join(" ", merged.Select(p => "(" + p.X.ToString("0.###") + ", " + p.Y.ToString("0.###") + ")")) + ")"; return null; }
                // The corners' angles read the turn: sides along X / Y (Square) or corners on X / Y (Diamond).
                if (MaxDeviation(merged, centre, 45, 90) <= 1.5) { lattice = GeoLatticeType.Square; size = mean; }
                else if (MaxDeviation(merged, centre, 0, 90) <= 1.5) { lattice = GeoLatticeType.Diamond; size = 2 * radius; }
                else { why = "the square is turned: model it with its sides along X / Y (Square) or its corners on X / Y (Diamond)"; return null; }
            }

            // The height of the cell: the median height of the points on its outline, with their
            // spread reported alongside.
            var cell = ReferenceCell(lattice, size).Select(v => v + centre).ToArray();
            // Points within 0.5% of the size from the fitted outline: 0.05 mm for a 10 mm cell.
            var heights = points.Where(p => GeoCustomTile.DistanceToPolygon(cell, Flat(p)) < 0.005 * size).Select(p => p.Z).OrderBy(z => z).ToList();
            // The upper median for an even count: heights 0, 0.1, 0.2 and 0.3 give 0.2. Without
            // any point on the outline the height is 0.
            double height = heights.Count > 0 ? heights[heights.Count / 2] : 0;
            // The spread is the larger gap from the median to either extreme, so one stray point
            // shows in it.
            double spread = heights.Count > 0 ? Math.Max(heights.Last() - height, height - heights[0]) : 0;
            return new CellMatch { Lattice = lattice, Size = size, Offset = new Vec3(centre.X, centre.Y, height), OutlineSpread = spread };
        }

        /// <summary>The corners, each moved to where the two straight sides beside it cross,
        /// each side fitted through the points lying along its middle part. Where a side has
        /// too few such points, or two sides are parallel, the corners are returned as they
        /// are.</summary>
        private static List<Vec2> ExactCorners(List<Vec2> corners, List<Vec2> pts)
        {
            int n = corners.Count;
            var sides = new (Vec2 P, Vec2 U)[n];
            for (int i = 0; i < n; i++)
            {
                // Side i runs from corner i to corner i + 1.
                Vec2 a = corners[i], u = corners[(i + 1) % n] - corners[i];
                double len = u.Length;
                if (len < 1e-9) return corners; // two corners in one place
                u = u * (1.0 / len);
                // Only points along the middle of the side are used, so a rounded or chamfered
                // corner does not bend the fitted line.
                var along = pts.Where(p =>
                {
                    double t = (p.X - a.X) * u.X + (p.Y - a.Y) * u.Y, dev = Math.Abs((p.X - a.X) * u.Y - (p.Y - a.Y) * u.X);
                    // For a 10 mm side: t between 1.5 and 8.5 mm, and less than 0.8 mm off the
                    // side.
                    return t > 0.15 * len && t < 0.85 * len && dev < 0.08 * len;
                }).ToList();
                if (along.Count < 2) return corners;
                // The side runs through the first and the last of those points.
                var first = along.OrderBy(p => (p.X - a.X) * u.X + (p.Y - a.Y) * u.Y).First();
                var last = along.OrderBy(p => (p.X - a.X) * u.X + (p.Y - a.Y) * u.Y).Last();
                // The fitted points must span at least 30% of the side, or the direction they give
                // would be too rough.
                if ((last - first).Length < 0.3 * len) return corners;
                // The line through the extreme points, stored as a point and a unit direction.
                sides[i] = (first, (last - first) * (1.0 / (last - first).Length));
            }
            var merged = new List<Vec2>();
            for (int i = 0; i < n; i++)
            {
                // Corner i is where side i - 1, which ends at it, crosses side i, which starts at
                // it.
                var (P, U) = sides[(i - 1 + n) % n];
                var (Q, V) = sides[i];
                double den = U.X * V.Y - U.Y * V.X;
                if (Math.Abs(den) < 1e-9) return corners; // parallel sides: no corner between them
                // Solving P + U·t = Q + V·s with 2D cross products gives t = cross(Q − P, V) /
                // cross(U, V).
                double t = ((Q.X - P.X) * V.Y - (Q.Y - P.Y) * V.X) / den;
                merged.Add(P + U * t);
            }
            // Any failure above returns the original list unchanged, so all the corners always
            // come from the same method.
            return merged;
        }

        /// <summary>Moves every point of a tile back by <paramref name="offset"/>, each grid and
        /// edge array once even where faces share it: positions only.</summary>
        public static void Move(CustomTile tile, Vec3 offset)
        {
            // The loop stops when fewer than three values remain, so a trailing partial triple is
            // left alone.
            void Shift(double[] a) // a grid (xyz triples) or an edge's packed points
            {
                for (int i = 0; i + 2 < a.Length; i += 3) { a[i] -= offset.X; a[i + 1] -= offset.Y; a[i + 2] -= offset.Z; }
            }
            // Arrays are tracked by identity, since one array may be held by several faces or
            // edges. Split pieces share their parent's grid, and shifting such an array twice
            // would move it by twice the offset.
            var done = new HashSet<double[]>(ReferenceEqualityComparer.Instance);
            foreach (var f in tile.Faces)
            {
                if (done.Add(f.Grid)) Shift(f.Grid);
                foreach (var e in f.Loops.SelectMany(l => l.Edges)) if (done.Add(e.Points)) Shift(e.Points);
            }
        }

        /// <summary>The share of a tile's grid points inside its faces whose surface normal is
        /// nearly square to Z: Normal.Z, signed by the face's prevailing orientation, below 0.1.</summary>
        public static double SteepShare(CustomTile tile)
        {
            // Counts are summed over all faces, so faces weigh by how many of their grid points
            // fall inside them.
            int steep = 0, total = 0;
            foreach (var f in tile.Faces)
            {
                // The loops' outlines, so that only grid points inside the face are measured.
                var polys = f.Loops.Select(l => l.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => Flat(e[k]))).ToArray()).ToList();
                // The grid may run either way round, so the sign is taken from the majority.
                var sizes = new List<double>();
                int pos = 0, neg = 0;
                for (int i = 0; i < f.Nv; i++) for (int j = 0; j < f.Nu; j++)
                {
                    // A point inside the outline and outside every hole lies inside an odd number
                    // of loops.
                    var p = f.At(j, i);
                    if (polys.Count(pl => Inside(pl, Flat(p))) % 2 == 0) continue; // outside the face
                    // These are central differences along the grid rows and columns, clamped at
                    // the grid's border, where they become one-sided.
                    var du = f.At(Math.Min(j + 1, f.Nu - 1), i) - f.At(Math.Max(j - 1, 0), i);
                    var dv = f.At(j, Math.Min(i + 1, f.Nv - 1)) - f.At(j, Math.Max(i - 1, 0));
                    var n = du.Cross(dv);
                    double len = n.Length;
                    if (len < 1e-12) continue;
                    // The cosine of the normal's angle to Z: 1 for a flat face, 0 for a vertical
                    // wall.
                    double z = n.Z / len;
                    sizes.Add(z);
                    if (z > 0) pos++; else neg++;
                }
                // A tie counts as upward.
                double sign = pos >= neg ? 1 : -1;
                // The limit of 0.1 is about 84 degrees from Z. Samples facing against the face's
                // majority (overhangs) count as steep too, because their signed value is negative.
                steep += sizes.Count(z => z * sign < 0.1);
                total += sizes.Count;
            }
            // A tile with no sample inside any face gives 0.
            return total == 0 ? 0 : (double)steep / total;
        }

        /// <summary>The angle a b c turns through at b, in radians (0 straight on, pi back on
        /// itself). Degenerate sides count as no turn.</summary>
        private static double Turn(Vec2 a, Vec2 b, Vec2 c)
        {
            // The angle between the incoming and outgoing directions: a right-angle corner gives
            // π/2.
            var u = b - a; var v = c - b;
            double lu = u.Length, lv = v.Length;
            if (lu < 1e-12 || lv < 1e-12) return 0;
            double cos = (u.X * v.X + u.Y * v.Y) / (lu * lv);
            // The cosine is clamped because rounding can push it just past ±1, where Acos returns
            // NaN.
            return Math.Acos(Math.Max(-1, Math.Min(1, cos)));
        }

        /// <summary>Convex hull of 2D points (Andrew monotone chain).</summary>
        private static List<Vec2> Hull(List<Vec2> pts)
        {
            // The points are sorted by X, then by Y; the lower chain is built left to right and
            // the upper one back right to left.
            var p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            double Cross(Vec2 o, Vec2 a, Vec2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            if (p.Count < 3) return p;
            var h = new Vec2[2 * p.Count];
            int k = 0;
            for (int i = 0; i < p.Count; i++) // the lower part
            {
                while (k >= 2 && Cross(h[k - 2], h[k - 1], p[i]) <= 1e-9) k--;
                h[k++] = p[i];
            }
            // top keeps the finished lower chain from being popped while the upper chain is built.
            for (int i = p.Count - 2, top = k + 1; i >= 0; i--) // the upper part
            {
                while (k >= top && Cross(h[k - 2], h[k - 1], p[i]) <= 1e-9) k--;
                h[k++] = p[i];
            }
            // The last point repeats the first, so it is dropped. The hull comes back
            // counter-clockwise.
            return h.Take(k - 1).ToList();
        }

        /// <summary>The distance from a point to a polygon's outline (its edges), in mm.</summary>
        private static double DistanceToPolygon(Vec2[] poly, Vec2 p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < poly.Length; i++)
            {
                Vec2 a = poly[i], d = poly[(i + 1) % poly.Length] - a;
                // The projection is clamped to 0..1, giving the nearest point on the segment. The
                // 1e-18 floor keeps a repeated corner from dividing by zero.
                double u = Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / Math.Max(1e-18, d.X * d.X + d.Y * d.Y)));
                best = Math.Min(best, (p - (a + d * u)).Length);
            }
            return best;
        }

        // ------------------------------------- margins ------------------------------------------

        /// <summary>The side of the neighbouring cell that meets <paramref name="side"/>: the
        /// opposite side (half the sides further round) for squares, diamonds and hexagons, the
        /// same side for triangles. Zero-based.</summary>
        public static int Partner(GeoLatticeType type, int side, int sides)
            => type == GeoLatticeType.Triangle ? side : (side + sides / 2) % sides;

        /// <summary>
        /// The largest angle, in degrees, of any point from the nearest of the directions first +
        /// k·step around c. For a hexagon (90, 60), a corner at 149 degrees is 59 past 90, which is
        /// 1 degree from 150.
        /// </summary>
        private static double MaxDeviation(List<Vec2> pts, Vec2 c, double first, double step)
        {
            return pts.Max(p =>
            {
                double a = Math.Atan2(p.Y - c.Y, p.X - c.X) * 180 / Math.PI - first;
                // Wraps negative angles into 0..step as well; C#'s % keeps the sign of the
                // dividend.
                a = ((a % step) + step) % step;
                return Math.Min(a, step - a); // angle from the nearest corner direction
            });
        }

        /// <summary>Along the cell side a point sits at: 0..1 from that side's start corner, and
        /// how far off the straight side it is (mm).</summary>
        private static double Along(Vec2[] cell, int i, Vec2 p, out double dist)
        {
            Vec2 a = cell[i], d = cell[(i + 1) % cell.Length] - a;
            // u is not clamped: it falls below 0 or above 1 beyond the side's ends. dist is
            // measured to the infinite line, so callers check u themselves.
            double u = ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / (d.X * d.X + d.Y * d.Y);
            dist = (p - (a + d * u)).Length;
            return u;
        }

        /// <summary>Finds the cell side each outline edge lies on (at height 0), refuses a tile
        /// far larger than its cell or whose border does not cover every cell side, and redraws
        /// each edge on a cell side as straight pieces, split wherever an edge on this side or on
        /// its partner side ends, so the borders of neighbouring cells meet point for point.
        /// Sets the tile's peak.</summary>
        public static void Prepare(CustomTile tile)
        {
            var cell = ReferenceCell(tile.Lattice, tile.CellSize);
            int n = cell.Length;
            List<TileEdge> all = tile.Faces.SelectMany(f => f.Loops).SelectMany(l => l.Edges).ToList();
            // The cell side each edge lies on, if any.
            foreach (var e in all)
            {
                // Every edge is reset, so a Side left by an earlier call cannot survive.
                e.Side = -1;
                // The first side that holds every point of the edge wins. A corner point lies on
                // two sides, and the edge's other points decide between them.
                for (int i = 0; i < n && e.Side < 0; i++)
                {
                    bool onCell = true;
                    for (int k = 0; k < e.Count && onCell; k++)
                    {
                        var p = e[k];
                        double u = Along(cell, i, new Vec2(p.X, p.Y), out double dist);
                        // On the side means within 0.01 mm of it, between its ends (with 1e-6
                        // slack) and within 0.1 mm of height 0.
                        onCell = dist < OutlineTolerance && u > -1e-6 && u < 1 + 1e-6 && Math.Abs(p.Z) < 0.1;
                    }
                    if (onCell) e.Side = i;
                }
            }
            // The largest corner distance from the origin: about 7.07 mm for a 10 mm square, so
            // grid points beyond about 21.2 mm are refused.
            double diameter = cell.Max(c => c.Length);
            // The tile must be modelled on its cell at the origin.
            foreach (var face in tile.Faces)
                for (int j = 0; j < face.Nu * face.Nv; j++)
                {
                    var q = new Vec2(face.Grid[3 * j], face.Grid[3 * j + 1]);
                    if (q.Length > 3 * diameter)
                        throw new InvalidOperationException("The tile is far larger than the cell: model it on the cell outline at the origin (Front plane, X / Y), height along Z.");
                }
            var perSide = new List<double>[n];
            for (int i = 0; i < n; i++) perSide[i] = new List<double>();
            foreach (var edge in all.Where(e => e.Side >= 0))
                foreach (var p in new[] { edge[0], edge[edge.Count - 1] }) perSide[edge.Side].Add(Along(cell, edge.Side, new Vec2(p.X, p.Y), out _)); // positions along the side
            // Every break on a side: where its own edges end and, mirrored, where its partner's do.
            var breaks = new List<double>[n];
            for (int i = 0; i < n; i++)
            {
                // The partner's positions are mirrored as 1 − u, because the neighbour's side is
                // taken to run the other way along the shared line. Ends at the corners (within
                // 1e-4) are dropped. Own ends at 0.5 and a partner end at 0.3 give breaks at 0.5
                // and 0.7.
                var all_ = perSide[i].Concat(perSide[Partner(tile.Lattice, i, n)].Select(u => 1 - u)).Where(u => u > 1e-4 && u < 1 - 1e-4).OrderBy(u => u).ToList();
                breaks[i] = new List<double>();
                foreach (var u in all_) // positions may sit a rounding error apart
                    if (breaks[i].Count == 0 || u - breaks[i][breaks[i].Count - 1] > 1e-4) breaks[i].Add(u);
            }
            for (int i = 0; i < n; i++)
            {
                // The outlines must cover each cell side over its whole span, at height 0.
                double covered = all.Where(e => e.Side == i).Sum(e =>
                    Math.Abs(Along(cell, i, Flat(e[e.Count - 1]), out _) - Along(cell, i, Flat(e[0]), out _)));
                // The check allows 0.1% of the side either way.
                if (Math.Abs(covered - 1) > 0.001)
                    throw new InvalidOperationException($"The tile's border does not follow the whole cell outline (side {i + 1}: {covered:P0} covered). " +
                        "Its faces must reach the outline everywhere, at height 0.");
            }
            // Split every edge on a cell side at that side's breaks.
            foreach (var loop in tile.Faces.SelectMany(f => f.Loops))
            {
                var splitEdges = new List<TileEdge>();
                foreach (var e in loop.Edges)
                {
                    // Edges off the cell sides are kept as they are, modelled samples and all.
                    if (e.Side < 0) { splitEdges.Add(e); continue; }
                    int i = e.Side;
                    var pa = Flat(e[0]);
                    var pb = Flat(e[e.Count - 1]);
                    double u0 = Along(cell, i, pa, out _), u1 = Along(cell, i, pb, out _);
                    var us = new List<double> { u0 };
                    // The breaks strictly inside the edge, ordered the way it runs. An edge from
                    // 0.9 to 0.1 with breaks at 0.3 and 0.7 gives 0.9, 0.7, 0.3, 0.1.
                    us.AddRange(breaks[i].Where(u => u > Math.Min(u0, u1) + 1e-4 && u < Math.Max(u0, u1) - 1e-4).OrderBy(u => u1 > u0 ? u : -u));
                    us.Add(u1);
                    // Each piece is re-sampled along the straight cell side, at height 0.
                    var a0 = cell[i];
                    var dir = cell[(i + 1) % n] - a0;
                    for (int k = 0; k + 1 < us.Count; k++)
                    {
                        // About eight samples per side length, never fewer than two: a span of 0.4
                        // gives ceil(3.2) + 1 = 5 points, and a whole side gives 9.
                        int segs = Math.Max(2, (int)Math.Ceiling(Math.Abs(us[k + 1] - us[k]) * 8) + 1);
                        var pts = new double[3 * segs];
                        for (int m = 0; m < segs; m++)
                        {
                            // The modelled samples are replaced by points on the exact straight
                            // side at height 0, so matching sides of neighbouring cells hold the
                            // same coordinates.
                            var p = a0 + dir * (us[k] + (us[k + 1] - us[k]) * m / (segs - 1));
                            pts[3 * m] = p.X; pts[3 * m + 1] = p.Y; pts[3 * m + 2] = 0;
                        }
                        splitEdges.Add(new TileEdge { Points = pts, Side = i });
                    }
                }
                // The loop's edge list is replaced, so edges kept from before stay the same
                // objects and split ones become new arrays.
                loop.Edges = splitEdges;
            }
            // The peak is measured after the border has been flattened onto the cell sides.
            tile.Peak = PeakOf(tile);
        }

        /// <summary>The tallest a tile's surface is (its outlines, and its grid points inside
        /// its faces), never below 1e-9.</summary>
        public static double PeakOf(CustomTile tile)
        {
            double peak = 0;
            foreach (var face in tile.Faces)
            {
                // All the points of each loop, kept loop by loop so they can serve as plan
                // polygons below.
                var loopsPts = face.Loops.Select(l => l.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k])).ToList()).ToList();
                foreach (var l in loopsPts) foreach (var p in l) peak = Math.Max(peak, Math.Abs(p.Z));
                var polys = loopsPts.Select(l => l.Select(Flat).ToArray()).ToList();
                for (int j = 0; j < face.Nu * face.Nv; j++)
                {
                    var q = new Vec2(face.Grid[3 * j], face.Grid[3 * j + 1]);
                    // Only grid points inside an odd number of loops count, so grid points beyond
                    // the outline or over a hole do not raise the peak.
                    if (polys.Count(pl => Inside(pl, q)) % 2 == 1) peak = Math.Max(peak, Math.Abs(face.Grid[3 * j + 2]));
                }
            }
            // A tile that is flat throughout still gets a positive peak.
            return Math.Max(1e-9, peak);
        }

        /// <summary>True when every point of a tile's outlines lies inside its cell, or within
        /// the outline tolerance of it.</summary>
        public static bool InsideCell(CustomTile tile)
        {
            var cell = ReferenceCell(tile.Lattice, tile.CellSize);
            foreach (var e in tile.Faces.SelectMany(f => f.Loops).SelectMany(l => l.Edges))
                for (int i = 0; i < e.Count; i++)
                {
                    var p = Flat(e[i]);
                    // A point passes when the even-odd test puts it inside, or when it is within
                    // 0.01 mm of the outline. Points exactly on a side, which the ray test may
                    // count either way, pass too.
                    if (!Inside(cell, p) && DistanceToPolygon(cell, p) > OutlineTolerance) return false;
                }
            return true;
        }

        /// <summary>How a tile meets its cell's outline: not at all, with some points on a
        /// cell side, or with whole faces standing on one (walls).</summary>
        public enum SolidContact { Apart, Edges, Faces }

        /// <summary>How a tile meets its cell's outline: with wall faces (Faces), with some of
        /// its points on a cell side (Edges), or not at all (Apart).</summary>
        public static SolidContact Contact(CustomTile tile)
        {
            var wall = WallSides(tile, out bool touches);
            // Wall faces decide before plain contact: one wall makes the result Faces.
            return wall.Any(s => s >= 0) ? SolidContact.Faces : (touches ? SolidContact.Edges : SolidContact.Apart);
        }

        /// <summary>Which of a tile's faces are walls on its cell's outline: element i is the
        /// cell side face i stands on in plan (all its outline points, and its grid's middle
        /// point, on that side, with some height to it), or -1. <paramref name="touches"/> tells
        /// whether any face has a point on a cell side.</summary>
        public static int[] WallSides(CustomTile tile, out bool touches)
        {
            var cell = ReferenceCell(tile.Lattice, tile.CellSize);
            // Unlike Along, the position is clamped to the side's segment, so points past its ends
            // measure to its corner.
            double ToSide(int s, Vec2 p)
            {
                Vec2 a = cell[s], d = cell[(s + 1) % cell.Length] - a;
                double t = Math.Max(0, Math.Min(1, ((p - a).X * d.X + (p - a).Y * d.Y) / (d.X * d.X + d.Y * d.Y)));
                return (p - (a + d * t)).Length;
            }
            touches = false;
            var side = new int[tile.Faces.Count];
            for (int c = 0; c < tile.Faces.Count; c++)
            {
                side[c] = -1;
                var f = tile.Faces[c];
                var pts = f.Loops.SelectMany(l => l.Edges).SelectMany(e => Enumerable.Range(0, e.Count).Select(i => e[i])).ToList();
                if (pts.Count == 0) continue;
                // The grid's middle point must also lie on the side, so a face is a wall only if
                // its inside stands over the side as well as its border.
                if (f.Nu > 0 && f.Nv > 0 && f.Grid?.Length >= 3 * f.Nu * f.Nv) pts.Add(f.At(f.Nu / 2, f.Nv / 2)); // a point inside it
                for (int s = 0; s < cell.Length; s++)
                {
                    // Every point, the middle one included, must be within 0.01 mm of side s in
                    // plan, and its heights must differ by more than that. A face flat on the
                    // side, or one only touching it, is no wall.
                    int onSide = pts.Count(p => ToSide(s, Flat(p)) <= OutlineTolerance);
                    if (onSide > 0) touches = true;
                    // The first matching side is taken and the search for this face stops; touches
                    // has already been set for the sides looked at.
                    if (onSide == pts.Count && pts.Max(p => p.Z) - pts.Min(p => p.Z) > OutlineTolerance) { side[c] = s; break; }
                }
            }
            return side;
        }

        /// <summary>Adds the floor to an OPEN tile - one whose faces do not cover its whole cell.
        /// Its free border (edges no other face shares) that does not lie on a cell side must be
        /// at height 0; together with the parts of the cell sides the faces do not reach it forms
        /// the floor's loops, and each outer loop becomes a flat floor face with the holes inside
        /// it. Returns false when no free border lies off the cell sides.</summary>
        public static bool AddFloor(CustomTile tile)
        {
            var cell = ReferenceCell(tile.Lattice, tile.CellSize);
            int n = cell.Length;
            // Two edges are one when they hold the same points, or share their ends and middle.
            bool SameEdge(TileEdge a, TileEdge b)
            {
                // Two edges match when they hold identical samples, in either direction.
                if (Same(a.Points, b.Points) || Same(a.Points, Reversed(b.Points))) return true;
                Vec3 a0 = a[0], a1 = a[a.Count - 1], am = a[a.Count / 2], b0 = b[0], b1 = b[b.Count - 1];
                // Otherwise both ends must coincide within 1e-6, either way round, and a's middle
                // sample must lie on b. That matches the same border sampled differently in two
                // faces.
                bool ends = ((a0 - b0).Length < 1e-6 && (a1 - b1).Length < 1e-6) || ((a0 - b1).Length < 1e-6 && (a1 - b0).Length < 1e-6);
                return ends && Enumerable.Range(0, b.Count).Any(k => (b[k] - am).Length < 1e-6 || (k + 1 < b.Count && DistanceToSegment(am, b[k], b[k + 1]) < 1e-6));
            }
            // Every face is oriented first, outline counter-clockwise and holes clockwise, so the
            // borders read below run a known way.
            foreach (var f in tile.Faces) Orient(f);
            // Each edge is tagged with the index of its face. An edge repeated only within its own
            // face still counts as free below.
            var edges = tile.Faces.SelectMany((f, fi) => f.Loops.SelectMany(l => l.Edges).Select(e => (face: fi, edge: e))).ToList();
            // The free border: edges no other face shares.
            var endEdges = edges.Where(x => !edges.Any(y => y.face != x.face && SameEdge(x.edge, y.edge))).Select(x => x.edge).ToList();
            // The cell side an edge lies on, or -1.
            int SideOf(TileEdge e) { for (int i = 0; i < n; i++) { bool onSide = true; for (int k = 0; k < e.Count && onSide; k++) { double u = Along(cell, i, Flat(e[k]), out double d); onSide = d < OutlineTolerance && u > -1e-6 && u < 1 + 1e-6 && Math.Abs(e[k].Z) < 0.1; } if (onSide) return i; } return -1; }
            // The free border that lies off the cell sides is where the faces stop on the floor
            // inside the cell. Without any, the tile has no floor to add.
            var floorEnds = endEdges.Where(e => SideOf(e) < 0).ToList();
            if (floorEnds.Count == 0) return false;
            // Where the tile meets the floor its border must lie at height 0.
            foreach (var e in floorEnds) for (int k = 0; k < e.Count; k++)
                    if (Math.Abs(e[k].Z) > 0.05) throw new InvalidOperationException($"An open tile's border must lie at height 0 where it meets the floor (at X {e[k].X:0.##}, Y {e[k].Y:0.##} mm it is at {e[k].Z:0.###} mm).");
            // The Z of each sample is written into the edge's own array, which snaps heights of up
            // to 0.05 mm to exactly 0.
            foreach (var e in floorEnds) for (int k = 0; k < e.Count; k++) e.Points[3 * k + 2] = 0; // flattens shared border samples too
            // Per cell side: the intervals the faces' ends cover; the rest is floor.
            var floorEdges = new List<TileEdge>();
            foreach (int i in Enumerable.Range(0, n))
            {
                // The spans of each side that free edges lying on it cover, as ordered intervals
                // from 0 to 1.
                var covered = endEdges.Where(e => SideOf(e) == i).Select(e =>
                {
                    double u0 = Along(cell, i, Flat(e[0]), out _), u1 = Along(cell, i, Flat(e[e.Count - 1]), out _);
                    return (a: Math.Min(u0, u1), b: Math.Max(u0, u1));
                }).OrderBy(c => c.a).ToList();
                double from = 0;
                Vec2 a0 = cell[i], d = cell[(i + 1) % n] - a0;
                // Cut adds a floor edge along the side from u0 to u1, sampled as in Prepare: about
                // eight points per side length and at least two.
                void Cut(double u0, double u1)
                {
                    if (u1 - u0 < 1e-6) return;
                    int segs = Math.Max(2, (int)Math.Ceiling((u1 - u0) * 8) + 1);
                    var pts = new double[3 * segs];
                    for (int j = 0; j < segs; j++) { var p = a0 + d * (u0 + (u1 - u0) * j / (segs - 1)); pts[3 * j] = p.X; pts[3 * j + 1] = p.Y; pts[3 * j + 2] = 0; }
                    floorEdges.Add(new TileEdge { Points = pts });
                }
                // A sweep along the side: every gap between covered intervals becomes floor.
                // Covered [0.2, 0.5] and [0.5, 0.8] give floor on 0..0.2 and 0.8..1. Max keeps
                // overlapping intervals from moving the sweep back.
                foreach (var c in covered) { Cut(from, c.a); from = Math.Max(from, c.b); }
                Cut(from, 1);
            }
            foreach (var e in floorEnds) floorEdges.Add(new TileEdge { Points = Reversed(e.Points) }); // runs the other way, like every shared border
            // The floor's edges, chained end to end into loops.
            var floorLoops = new List<TileLoop>();
            var remaining = new List<TileEdge>(floorEdges);
            // The edges are chained by matching a tail's end to another edge's start within 1e-6;
            // each loop closes when it returns to its first point.
            while (remaining.Count > 0)
            {
                var loop = new TileLoop { Edges = { remaining[0] } };
                remaining.RemoveAt(0);
                for (int guard = 0; guard < 10000; guard++)
                {
                    var tail = loop.Edges[loop.Edges.Count - 1]; var t = tail[tail.Count - 1];
                    if ((t - loop.Edges[0][0]).Length < 1e-6) break;
                    int next = remaining.FindIndex(x => (x[0] - t).Length < 1e-6);
                    // The guard caps one loop at 10000 edges.
                    if (next < 0) throw new InvalidOperationException($"The open tile's border does not close (it stops near X {t.X:0.##}, Y {t.Y:0.##} mm): its faces must form one closed shape, at height 0 where they meet the floor.");
                    loop.Edges.Add(remaining[next]); remaining.RemoveAt(next);
                }
                floorLoops.Add(loop);
            }
            // Counter-clockwise loops are outer floor borders, the rest holes. A cell that is open
            // except for a central island gives the sides as an outer loop and the island's
            // reversed border as a clockwise hole.
            var outers = floorLoops.Where(l => SignedArea(l) > 0).ToList();
            var holes = floorLoops.Where(l => SignedArea(l) <= 0).ToList();
            // Without a positive loop every floor loop runs clockwise, so no region of floor is
            // enclosed.
            if (outers.Count == 0) throw new InvalidOperationException("The open tile covers its whole cell: it is not open (model it to the cell outline).");
            // Its grid: a coarse flat one over the cell and a little beyond.
            double minX = cell.Min(c => c.X), maxX = cell.Max(c => c.X), minY = cell.Min(c => c.Y), maxY = cell.Max(c => c.Y);
            // The grid runs 1% of the cell size past the cell's bounding box on every side.
            double m = 0.01 * tile.CellSize;
            foreach (var o in outers)
            {
                // A new array is all zeros, so every grid point stays at height 0.
                var face = new TileFace { Nu = 13, Nv = 13, Grid = new double[3 * 169], Floor = true }; // the floor is flat at height 0
                // Row i steps along Y and column j along X, so point (j, i) sits at 3·(i·13 + j).
                for (int i = 0; i < 13; i++) for (int j = 0; j < 13; j++) { int k = 3 * (i * 13 + j); face.Grid[k] = minX - m + (maxX - minX + 2 * m) * j / 12; face.Grid[k + 1] = minY - m + (maxY - minY + 2 * m) * i / 12; }
                face.Loops.Add(o);
                var plan = o.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => Flat(e[k]))).ToArray();
                // A hole goes to the outer loop that holds its first point or the middle point of
                // its first edge in plan.
                foreach (var hole in holes.Where(h => Inside(plan, Flat(h.Edges[0][0])) || Inside(plan, Flat(h.Edges[0][h.Edges[0].Count / 2]))))
                    face.Loops.Add(hole);
                tile.Faces.Add(face);
            }
            return true;
        }

        private static double DistanceToSegment(Vec3 p, Vec3 a, Vec3 b)
        {
            Vec3 d = b - a;
            double len2 = d.Dot(d);
            // A zero-length segment gives t = 0, the distance to a.
            double t = len2 < 1e-30 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(d) / len2));
            return (p - (a + d * t)).Length;
        }

        private static bool Inside(Vec2[] poly, Vec2 p)
        {
            bool inside = false;
            // An even-odd ray test toward +X: each edge that straddles p's Y and crosses to its
            // right flips the result. Repeated points give edges with equal Y, which never
            // straddle, so they do no harm.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if (((poly[i].Y > p.Y) != (poly[j].Y > p.Y)) && (p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)) inside = !inside;
            return inside;
        }

        private static Vec2 Flat(Vec3 p) => new Vec2(p.X, p.Y);

        /// <summary>Splits every face that has a hole into pieces without one, along constant Y
        /// lines: first every edge crossing the line is split where it crosses (in every face
        /// that holds it), then the face is split. Refuses a tile that still has holes after
        /// 200 splits.</summary>
        public static void SplitHoles(CustomTile tile, Func<TileFace, double, double, double?> zAt, double sample)
        {
            // Orientation comes first so that each loop's fragments follow its direction round the
            // face when the cut pieces are chained.
            foreach (var f in tile.Faces) Orient(f);
            for (int guard = 0; guard < 200; guard++)
            {
                // Pieces are inserted where the face was, so any piece that still has holes is
                // found again on a later pass.
                int w = tile.Faces.FindIndex(f => f.Loops.Count > 1);
                if (w < 0) return;
                var face = tile.Faces[w];
                // The line passes through the first hole, so each split joins that hole to the
                // outline.
                double y0 = CutLine(face);
                // Break any edge crossing the line, so no edge straddles the cut.
                for (int guard2 = 0; guard2 < 1000; guard2++)
                {
                    // A segment strictly straddles the line when neither end lies within 1e-9 of
                    // it; segments ending on the line are already split.
                    var cross = face.Loops.SelectMany(l => l.Edges).SelectMany(e => Enumerable.Range(0, e.Count - 1).Select(k => (edge: e, k)))
                        .FirstOrDefault(c =>
                        {
                            var p0 = c.edge[c.k]; var p1 = c.edge[c.k + 1];
                            return Math.Abs(p0.Y - y0) > 1e-9 && Math.Abs(p1.Y - y0) > 1e-9 && (p0.Y > y0) != (p1.Y > y0);
                        });
                    if (cross.edge == null) break;
                    var a = cross.edge[cross.k]; var b = cross.edge[cross.k + 1];
                    // The crossing is found by interpolating in Y, and Z is interpolated along the
                    // segment too.
                    var hit = a + (b - a) * ((y0 - a.Y) / (b.Y - a.Y));
                    // Every copy of the edge in every face is split at the same point, so faces
                    // sharing the border still match point for point.
                    SplitEverywhere(tile, cross.edge, cross.k, new Vec3(hit.X, y0, hit.Z));
                }
                var pieces = SplitFace(face, y0, zAt, sample);
                // The face is replaced by its pieces in place.
                tile.Faces.RemoveAt(w);
                tile.Faces.InsertRange(w, pieces);
            }
            throw new InvalidOperationException("A tile face has too many holes to split.");
        }

        /// <summary>Splits the single-loop faces <paramref name="which"/> picks along
        /// X = <paramref name="x0"/> (moved off any outline point's X), the same way SplitHoles
        /// splits along Y: X and Y of the whole tile are swapped for the split and swapped back
        /// afterwards.</summary>
        public static void SplitAcross(CustomTile tile, Func<TileFace, bool> which, double x0,
            Func<TileFace, double, double, double?> zAt, double sample)
        {
            // The faces to split are chosen before anything changes, and only faces without holes
            // qualify.
            var targets = new HashSet<TileFace>(tile.Faces.Where(f => f.Loops.Count == 1 && which(f)));
            if (targets.Count == 0) return;
            // The X of every outline point in the tile, sorted for the binary search in Gap.
            var xs = tile.Faces.SelectMany(f => f.Loops).SelectMany(l => l.Edges)
                .SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k].X)).OrderBy(v => v).ToArray();
            // The line is moved until it is at least 1e-3 mm from every outline X, trying offsets
            // alternately on either side: x0 + 0.0037, x0 − 0.0037, x0 + 0.0074, x0 − 0.0074, and
            // so on.
            for (int guard = 0; guard < 400 && Gap(x0) < 1e-3; guard++) x0 += (guard % 2 == 0 ? 1 : -1) * (guard + 1) * 0.0037;
            // The search lands between the neighbouring values, and Gap is the nearer of the two
            // distances.
            double Gap(double x) { int k = Array.BinarySearch(xs, x); if (k < 0) k = ~k;
                return Math.Min(k < xs.Length ? xs[k] - x : double.MaxValue, k > 0 ? x - xs[k - 1] : double.MaxValue); }
            // X and Y are swapped so the line X = x0 becomes Y = x0, and the Y-only crossing and
            // SplitFace code can do the cut.
            Swap();
            try
            {
                // Swapping X and Y mirrors the plan, which turns every loop the other way, so the
                // faces are oriented again after each swap.
                foreach (var f in tile.Faces) Orient(f);
                foreach (var face in targets)
                {
                    double y0 = x0; // after the swap the line X = x0 is Y = x0
                    for (int guard = 0; guard < 1000; guard++)
                    {
                        var cross = face.Loops.SelectMany(l => l.Edges).SelectMany(e => Enumerable.Range(0, e.Count - 1).Select(k => (edge: e, k)))
                            .FirstOrDefault(c =>
                            {
                                var p0 = c.edge[c.k]; var p1 = c.edge[c.k + 1];
                                return Math.Abs(p0.Y - y0) > 1e-9 && Math.Abs(p1.Y - y0) > 1e-9 && (p0.Y > y0) != (p1.Y > y0);
                            });
                        if (cross.edge == null) break;
                        var a = cross.edge[cross.k]; var b = cross.edge[cross.k + 1];
                        var hit = a + (b - a) * ((y0 - a.Y) / (b.Y - a.Y));
                        SplitEverywhere(tile, cross.edge, cross.k, new Vec3(hit.X, y0, hit.Z));
                    }
                    // The height function receives the coordinates swapped back, so the caller's
                    // function always sees real X and Y.
                    Func<TileFace, double, double, double?> swappedZ = (f, px, py) => zAt(f, py, px);
                    var pieces = SplitFace(face, y0, swappedZ, sample);
                    // Faces are found by reference, since earlier splits shift positions in the
                    // list.
                    int at = tile.Faces.IndexOf(face);
                    tile.Faces.RemoveAt(at);
                    tile.Faces.InsertRange(at, pieces);
                }
            }
            finally
            {
                // The finally block swaps back even when a split throws, so the tile never stays
                // mirrored.
                Swap();
                foreach (var f in tile.Faces) Orient(f);
            }

            // Swaps X and Y of every grid and edge point, each shared array once.
            void Swap()
            {
                // Shared arrays are swapped once, as in Move; swapping one twice would undo it.
                var done = new HashSet<double[]>(ReferenceEqualityComparer.Instance);
                void SwapIn(double[] a) // a grid (xyz triples) or an edge's packed points
                {
                    // Only X and Y change places; Z stays where it is.
                    for (int i = 0; i + 2 < a.Length; i += 3) { double t = a[i]; a[i] = a[i + 1]; a[i + 1] = t; }
                }
                foreach (var f in tile.Faces)
                {
                    if (done.Add(f.Grid)) SwapIn(f.Grid);
                    foreach (var e in f.Loops.SelectMany(l => l.Edges)) if (done.Add(e.Points)) SwapIn(e.Points);
                }
            }
        }

        /// <summary>Orients a face's loops: its outline counter-clockwise, each hole the other
        /// way.</summary>
        private static void Orient(TileFace f)
        {
            // Loop 0, the outline, must have positive area (counter-clockwise); every other loop
            // must have negative area.
            for (int i = 0; i < f.Loops.Count; i++)
                if ((i == 0) != (SignedArea(f.Loops[i]) > 0)) Reverse(f.Loops[i]);
        }

        private static double SignedArea(TileLoop loop)
        {
            // Each edge's last point repeats the next edge's first, so it is left out. The
            // shoelace sum then gives positive area for a counter-clockwise loop: +1 for a unit
            // square.
            var pts = loop.Edges.SelectMany(e => Enumerable.Range(0, e.Count - 1).Select(k => Flat(e[k]))).ToList();
            double area = 0;
            for (int i = 0; i < pts.Count; i++) area += pts[i].X * pts[(i + 1) % pts.Count].Y - pts[(i + 1) % pts.Count].X * pts[i].Y;
            return area / 2;
        }

        /// <summary>Turns a loop the other way round: its edges in reverse, each edge's points in
        /// reverse too.</summary>
        private static void Reverse(TileLoop loop)
        {
            // Both the order of the edges and each edge's points are reversed, so the loop still
            // runs end to end.
            loop.Edges.Reverse();
            foreach (var e in loop.Edges) e.Points = Reversed(e.Points);
        }

        private static double[] Reversed(double[] pts)
        {
            int n = pts.Length / 3;
            var r = new double[pts.Length];
            // Whole triples are copied, so each point keeps its X, Y and Z together.
            for (int k = 0; k < n; k++) Array.Copy(pts, 3 * k, r, 3 * (n - 1 - k), 3);
            return r;
        }

        /// <summary>The Y a face with holes is split along: within the span of its first hole,
        /// as near its middle as allows, preferring lines that keep clear of the face's outline
        /// points and miss the other holes' spans.</summary>
        private static double CutLine(TileFace face)
        {
            // The first hole sets the span, so the line always runs through it.
            var source = face.Loops[1];
            var verts = source.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k])).ToList();
            double lo = verts.Min(p => p.Y), hi = verts.Max(p => p.Y);
            // The Y of every outline point of every loop, which the line should stay clear of.
            var rowYs = face.Loops.SelectMany(l => l.Edges).SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k].Y)).ToList();
            var holes = face.Loops.Skip(2).Select(l => (min: l.Edges.Min(e => Enumerable.Range(0, e.Count).Min(k => e[k].Y)), max: l.Edges.Max(e => Enumerable.Range(0, e.Count).Max(k => e[k].Y)))).ToList();
            double best = (lo + hi) / 2, bestScore = double.MinValue;
            // Candidates alternate outwards from the middle of the hole's span.
            foreach (int g in Enumerable.Range(1, 39))
            {
                // Fractions 0.5, 0.5123, 0.4877, 0.5246 and so on, working outward from the middle
                // of the hole's span by 0.0123 at a time.
                double step = 0.5 + (g % 2 == 0 ? 1 : -1) * (g / 2) * 0.0123;
                if (step <= 0.05 || step >= 0.95) continue;
                double y = lo + (hi - lo) * step;
                var rows = rowYs.OrderBy(v => v).ToArray();
                int i = Array.BinarySearch(rows, y); if (i < 0) i = ~i;
                double gap = Math.Min(i < rows.Length ? rows[i] - y : double.MaxValue, i > 0 ? y - rows[i - 1] : double.MaxValue);
                bool missesHoles = holes.All(h => y < h.min || y > h.max);
                // Clearance counts only up to 0.001 mm, so any line that far from all points
                // scores the same. Missing the other holes adds 1 and outweighs clearance, and a
                // small penalty favours the middle. Strict > keeps the more central line on a tie.
                double score = Math.Min(gap, 0.001) + (missesHoles ? 1 : 0) - Math.Abs(step - 0.5) * 1e-3;
                if (score > bestScore) { bestScore = score; best = y; }
            }
            return best;
        }

        /// <summary>Makes the loop's edge list run end to end, turning edges (each flips its
        /// points order) where they run the wrong way.</summary>
        public static void Chain(TileLoop loop)
        {
            var e = loop.Edges;
            // A loop of one edge has nothing to chain.
            if (e.Count < 2) return;
            double D(Vec3 a, Vec3 b) => (a - b).Length;
            var a0 = e[0][0]; var a0e = e[0][e[0].Count - 1];
            var d1 = e[1][0]; var d1e = e[1][e[1].Count - 1];
            // The first edge is flipped when its start lies nearer the second edge than its end
            // does.
            if (Math.Min(D(a0, d1), D(a0, d1e)) < Math.Min(D(a0e, d1), D(a0e, d1e)))
                e[0] = new TileEdge { Points = Reversed(e[0].Points), Side = e[0].Side };
            for (int k = 1; k < e.Count; k++)
            {
                var end = e[k - 1][e[k - 1].Count - 1];
                // Each following edge is flipped when its end lies nearer the previous edge's end
                // than its start does.
                if (D(e[k][e[k].Count - 1], end) < D(e[k][0], end))
                    e[k] = new TileEdge { Points = Reversed(e[k].Points), Side = e[k].Side };
            }
        }

        /// <summary>Splits each two-loop face whose surface closes on itself (a band around a
        /// hole) into two faces, at two cuts across the closing direction a quarter and three
        /// quarters round. <paramref name="surface"/> returns a face's NURBS surface in model
        /// coordinates, or null.</summary>
        public static void SplitClosed(CustomTile tile, Func<TileFace, NurbsSurface> surface, Func<Vec3, Vec3> toModel, Func<Vec3, Vec3> toTile, double sample)
        {
            // Points within 1e-7 count as one, both for the seam test and in the checks below.
            bool Same(Vec3 a, Vec3 b) => (a - b).Length < 1e-7;
            IEnumerable<Vec3> Points(TileLoop l) => l.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k]));
            for (int fi = 0; fi < tile.Faces.Count; fi++)
            {
                var face = tile.Faces[fi];
                if (face.Loops.Count != 2) continue;
                var ns = surface(face);
                if (ns == null) continue;
                double midU = (ns.UMin + ns.UMax) / 2, midV = (ns.VMin + ns.VMax) / 2;
                // The surface closes in U when its first and last U lines meet, tested at the
                // middle V and at VMin; V is tested only when U does not close.
                bool closesU = Same(ns.Point(ns.UMin, midV), ns.Point(ns.UMax, midV)) && Same(ns.Point(ns.UMin, ns.VMin), ns.Point(ns.UMax, ns.VMin));
                bool closesV = !closesU && Same(ns.Point(midU, ns.VMin), ns.Point(midU, ns.VMax)) && Same(ns.Point(ns.UMin, ns.VMin), ns.Point(ns.UMin, ns.VMax));
                if (!closesU && !closesV) continue;
                // a0..a1 is the parameter range around the closing direction, b0..b1 the range
                // across it.
                double a0 = closesU ? ns.UMin : ns.VMin, a1 = closesU ? ns.UMax : ns.VMax, range = a1 - a0, b0 = closesU ? ns.VMin : ns.UMin, b1 = closesU ? ns.VMax : ns.UMax;
                // Projections are cached by the exact tile coordinates, since loop points are
                // looked up many times.
                var known = new Dictionary<(double, double, double), (double, double)>();
                // The last projection, seeding the next one near it.
                double lastU = double.NaN, lastV = double.NaN;
                Vec3 lastP = default;
                double eps = range * 1e-6;

                // A tile point's surface parameters: along the closing direction, then across it.
                (double, double) Road(Vec3 q)
                {
                    var key = (q.X, q.Y, q.Z);
                    if (known.TryGetValue(key, out var cached)) return cached;
                    var m = toModel(q);
                    double u = lastU, v = lastV;
                    // A full projection is made at the start, or after a jump of more than a tenth
                    // of ns.Size(). Otherwise projecting near the last result keeps the parameters
                    // continuous along a loop.
                    if (double.IsNaN(u) || (m - lastP).Length > 0.1 * ns.Size()) ns.Project(m, out u, out v);
                    else ns.ProjectNear(m, ref u, ref v, 1e-6);
                    lastU = u; lastV = v; lastP = m;
                    // The pair is ordered so that Item1 is always the parameter around the closing
                    // direction.
                    return known[key] = closesU ? (u, v) : (v, u);
                }
                // The surface point at a parameter along (wrapped into range) and across.
                Vec3 SurfaceAt(double along, double across)
                {
                    while (along > a1) along -= range;
                    while (along < a0) along += range;
                    // The along parameter is wrapped into a0..a1, so a piece may span the seam.
                    return closesU ? ns.Point(along, across) : ns.Point(across, along);
                }
                // On a cut means within 0.1% of the closing range.
                bool OnCut(Vec3 q, double c) => Math.Abs(Road(q).Item1 - c) < 0.001 * range;

                // Each loop must cover more than 90% of the closing range, so that it goes all the
                // way round, as a loop round a band does.
                if (!face.Loops.All(l =>
                {
                    var reaches = Points(l).Select(q => Road(q).Item1).ToList();
                    return reaches.Max() - reaches.Min() > 0.9 * range;
                })) continue; // a loop doesn't go round the way the surface closes

                // The two cuts, moved off any outline point.
                double ca = a0 + range * 0.25, cb = a0 + range * 0.75;
                var roads = face.Loops.SelectMany(Points).Select(q => Road(q).Item1).ToList();
                int guard = 0;
                // Both cuts move together by 1.3% of the range until none lies within 0.01% of an
                // outline point, at most 20 times.
                while (guard < 20 && roads.Any(r => Math.Abs(r - ca) < 1e-4 * range || Math.Abs(r - cb) < 1e-4 * range)) { ca += range * 0.013; cb += range * 0.013; guard++; }
                // Split every outline edge where it crosses a cut.
                foreach (double cut in new[] { ca, cb })
                    for (int s = 0; s < 100; s++)
                    {
                        (TileEdge Edge, int Seg, Vec3 At)? hit = null;
                        foreach (var e in face.Loops.SelectMany(l => l.Edges))
                        {
                            for (int k = 0; k + 1 < e.Count && hit == null; k++)
                            {
                                // Segments that jump more than half the range cross the seam and
                                // are skipped, and so are segments that already end on the cut.
                                var (w0, x0) = Road(e[k]);
                                var (w1, x1) = Road(e[k + 1]);
                                if (Math.Abs(w1 - w0) > range / 2 || Math.Abs(w0 - cut) < 10 * eps || Math.Abs(w1 - cut) < 10 * eps || (w0 > cut) == (w1 > cut)) continue;
                                double t = (cut - w0) / (w1 - w0);
                                // The split point lies on the surface at the cut, its across
                                // parameter interpolated along the segment, and is mapped back
                                // into tile coordinates.
                                hit = (e, k, toTile(SurfaceAt(cut, x0 + (x1 - x0) * t)));
                            }
                            if (hit != null) break;
                        }
                        if (hit == null) break;
                        // The split reaches every copy of the edge, and the search repeats until
                        // no segment crosses this cut, at most 100 times.
                        SplitEverywhere(tile, hit.Value.Edge, hit.Value.Seg, hit.Value.At);
                    }
                // Each loop, broken at the cuts into fragments, each on one side of them; and
                // the points where loops meet each cut.
                var fragments = new List<(List<TileEdge> Edges, Vec3 Start, Vec3 End, bool Between)>();
                var ends = new Dictionary<double, List<Vec3>> { [ca] = new List<Vec3>(), [cb] = new List<Vec3>() };
                bool ok = true;
                foreach (var loop in face.Loops)
                {
                    // Each loop is rotated to start on a cut, so every fragment runs from one cut
                    // to the next.
                    int start = loop.Edges.FindIndex(e => OnCut(e[0], ca) || OnCut(e[0], cb));
                    if (start < 0) { ok = false; break; }
                    var cur = new List<TileEdge>();
                    foreach (var e in loop.Edges.Skip(start).Concat(loop.Edges.Take(start)).ToList())
                    {
                        cur.Add(e);
                        var end = e[e.Count - 1];
                        if (!OnCut(end, ca) && !OnCut(end, cb)) continue;
                        var mid = cur[cur.Count / 2];
                        // A fragment lies between the cuts when a sample from its middle edge
                        // does: with a range of 0..1 and cuts at 0.25 and 0.75, a middle at 0.5
                        // marks it Between.
                        double along = Road(mid.Count > 2 ? mid[mid.Count / 2] : (mid[0] + mid[1]) * 0.5).Item1;
                        fragments.Add((cur, cur[0][0], end, along > ca && along < cb));
                        cur = new List<TileEdge>();
                    }
                    // Each cut should collect one start point from each of the two loops.
                    foreach (var e in loop.Edges)
                        foreach (double c in new[] { ca, cb })
                            if (OnCut(e[0], c)) ends[c].Add(e[0]);
                }
                // The split needs exactly two points on each cut and four fragments; any other
                // count leaves the face as it is.
                if (!ok || ends[ca].Count != 2 || ends[cb].Count != 2 || fragments.Count != 4) continue;
                var cutA = CutAt(ca);
                var cutB = CutAt(cb);
                var pieceA = Piece(true, ca, cb);
                // The second piece runs from cb round the seam to ca, which SurfaceAt wraps back
                // into range.
                var pieceB = Piece(false, cb, ca + range);
                if (pieceA == null || pieceB == null) continue;
                tile.Faces[fi] = pieceA;
                tile.Faces.Insert(fi + 1, pieceB);
                // The new piece is skipped, since it has a single loop and would not be split
                // again.
                fi++;

                // The cut edge at c, across the surface from one loop to the other.
                TileEdge CutAt(double c)
                {
                    Vec3 a = ends[c][0], b = ends[c][1];
                    double from = Road(a).Item2, to = Road(b).Item2;
                    // Between 4 and 80 points, about one per sample length of the chord: a 5 mm
                    // chord with a sample of 0.5 gives 11.
                    int count = Math.Max(4, Math.Min(80, (int)Math.Ceiling((b - a).Length / Math.Max(0.001, sample)) + 1));
                    // The ends are the loops' own points, so the cut meets the fragments exactly.
                    var pts = new List<Vec3> { a };
                    for (int j = 1; j < count - 1; j++) pts.Add(toTile(SurfaceAt(c, from + (to - from) * j / (count - 1.0))));
                    pts.Add(b);
                    return new TileEdge { Points = Pack(pts) };
                }

                // One piece: its fragments and both cuts chained into one loop, and a grid
                // sampled over its span of the surface. Null when they do not chain up.
                TileFace Piece(bool first, double from, double to)
                {
                    // The piece's own fragments plus both cut edges, each stored with its start
                    // and end.
                    var parts = fragments.Where(f => f.Between == first).Select(f => (f.Edges, f.Start, f.End)).ToList();
                    parts.Add((new List<TileEdge> { cutA }, cutA[0], cutA[cutA.Count - 1]));
                    parts.Add((new List<TileEdge> { cutB }, cutB[0], cutB[cutB.Count - 1]));
                    var edges = new List<TileEdge>(parts[0].Edges);
                    Vec3 end = parts[0].End;
                    parts.RemoveAt(0);
                    while (parts.Count > 0)
                    {
                        // Points are copied rather than recomputed, so exact matching within 1e-9
                        // suffices.
                        int h = parts.FindIndex(x => (x.Start - end).Length < 1e-9);
                        if (h >= 0)
                        {
                            edges.AddRange(parts[h].Edges);
                            end = parts[h].End;
                            parts.RemoveAt(h);
                        }
                        else
                        {
                            h = parts.FindIndex(x => (x.End - end).Length < 1e-9);
                            if (h < 0) return null;
                            // A part that ends where the chain stands is added backward, each edge
                            // reversed.
                            edges.AddRange(Enumerable.Reverse(parts[h].Edges).Select(e => new TileEdge { Points = Reversed(e.Points), Side = e.Side }));
                            end = parts[h].Start;
                            parts.RemoveAt(h);
                        }
                    }
                    int nu = face.Nu, nv = face.Nv;
                    var grid = new double[3 * nu * nv];
                    for (int i = 0; i < nv; i++)
                        for (int j = 0; j < nu; j++)
                        {
                            // The along parameter follows the grid's U direction when the surface
                            // closes in U, otherwise V.
                            double along = closesU ? j / (nu - 1.0) : i / (nv - 1.0);
                            double across = closesU ? i / (nv - 1.0) : j / (nu - 1.0);
                            var p = toTile(SurfaceAt(from + (to - from) * along, b0 + (b1 - b0) * across));
                            int k = 3 * (i * nu + j);
                            grid[k] = p.X; grid[k + 1] = p.Y; grid[k + 2] = p.Z;
                        }
                    // The piece keeps the face's grid size. Floor is not copied; every loop edge
                    // came from the face's fragments or the two cuts.
                    return new TileFace { Nu = nu, Nv = nv, Grid = grid, Loops = { new TileLoop { Edges = edges } } };
                }
            }
        }

        /// <summary>Inserts point x into segment <paramref name="seg"/> of every edge that holds
        /// the same points as <paramref name="edge"/> (either direction), splitting it in two.</summary>
        private static void SplitEverywhere(CustomTile tile, TileEdge edge, int seg, Vec3 x)
        {
            var fwd = edge.Points;
            // Copies are matched by their values, forward or backward, not by reference.
            var rev = Reversed(fwd);
            foreach (var loop in tile.Faces.SelectMany(f => f.Loops))
                for (int j = 0; j < loop.Edges.Count; j++)
                {
                    var e = loop.Edges[j];
                    bool f = Same(e.Points, fwd);
                    bool r = !f && Same(e.Points, rev);
                    if (!f && !r) continue;
                    int n = e.Count;
                    // In the reversed array, segment seg of fwd has index n − 2 − seg: with n = 5,
                    // segment 1 (points 1–2) is reversed segment 2.
                    int at = f ? seg : n - 2 - seg; // seg belongs to fwd's orientation: flip it for rev
                    // The first part keeps points 0..at and ends at x; the second starts at x and
                    // keeps the rest, so the two join exactly.
                    var before = Enumerable.Range(0, at + 1).Select(k => e[k]).Concat(new[] { x }).ToList();
                    var after = new[] { x }.Concat(Enumerable.Range(at + 1, n - at - 1).Select(k => e[k])).ToList();
                    loop.Edges[j] = new TileEdge { Points = Pack(before), Side = e.Side };
                    loop.Edges.Insert(j + 1, new TileEdge { Points = Pack(after), Side = e.Side });
                    // The inserted half is skipped, so the loop moves on to the next original
                    // edge.
                    j++;
                }
        }

        /// <summary>
        /// The lengths are compared first; the values must then be exactly equal, double for
        /// double.
        /// </summary>
        private static bool Same(double[] a, double[] b) => a.Length == b.Length && a.SequenceEqual(b);

        private static double[] Pack(IEnumerable<Vec3> pts) => pts.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();

        /// <summary>Splits a face at constant Y = <paramref name="y0"/>: every loop the line
        /// crosses is broken into fragments above and below it, and the fragments of each side
        /// are joined into loops by cut edges along the line (heights from
        /// <paramref name="zAt"/>, or interpolated). Loops the line does not cross go to the
        /// part they lie in. The parts share the cut edges, run in opposite directions.</summary>
        private static List<TileFace> SplitFace(TileFace face, double y0, Func<TileFace, double, double, double?> zAt, double sample)
        {
            // The callers put crossings exactly on the line, so 1e-9 is tolerance enough.
            bool Cut(Vec3 p) => Math.Abs(p.Y - y0) < 1e-9;
            var frags = new List<(List<TileEdge> Edges, Vec3 Start, Vec3 End, bool Above)>(); // fragment and above-flag
            var otherLoops = new List<TileLoop>();
            foreach (var loop in face.Loops)
            {
                int start = loop.Edges.FindIndex(e => Cut(e[0]));
                // Loops without a point on the line stay whole and are given to a piece at the
                // end.
                if (start < 0) { otherLoops.Add(loop); continue; }
                var ordered = loop.Edges.Skip(start).Concat(loop.Edges.Take(start)).ToList();
                var cur = new List<TileEdge>();
                foreach (var e in ordered)
                {
                    cur.Add(e);
                    if (Cut(e[e.Count - 1]))
                    {
                        Vec3 a = cur[0][0], b = e[e.Count - 1];
                        // The side is read from the first edge's middle sample, or from the
                        // midpoint of its first segment when it has only two points.
                        var ymid = cur[0].Count > 2 ? cur[0][cur[0].Count / 2] : (cur[0][0] + cur[0][1]) * 0.5;
                        frags.Add((cur, a, b, ymid.Y > y0));
                        cur = new List<TileEdge>();
                    }
                }
            }
            // Crossing points, without repeats (X rounded to 9 places), sorted along the line.
            // Going along the line, pairs 0–1, 2–3 and so on lie inside the face: X at 1, 3, 5 and
            // 8 give cuts 1–3 and 5–8.
            var xs = frags.SelectMany(f => new[] { f.Start, f.End }).GroupBy(p => Math.Round(p.X, 9)).Select(g => g.First()).OrderBy(p => p.X).ToList();
            if (xs.Count % 2 != 0) throw new InvalidOperationException("Could not split a tile face at its hole (an odd number of crossings).");
            // The cut edges, one per pair of crossings, keyed by the X they start at, in both directions.
            var directed = new Dictionary<double, (Vec3 other, TileEdge edge)>();
            for (int k = 0; k + 1 < xs.Count; k += 2)
            {
                var a = xs[k]; var b = xs[k + 1];
                // About one point per sample length, at least two: a width of 2.5 with a sample of
                // 1 gives ceil(2.5) + 1 = 4 points.
                int n = Math.Max(2, (int)Math.Ceiling((b.X - a.X) / sample) + 1);
                var pts = Enumerable.Range(0, n).Select(j => j == 0 ? a : j == n - 1 ? b : new Vec3(
                    a.X + (b.X - a.X) * j / (n - 1), y0,
                    zAt(face, a.X + (b.X - a.X) * j / (n - 1), y0) ?? a.Z + (b.Z - a.Z) * j / (n - 1))).ToList();
                var cut = new TileEdge { Points = Pack(pts) };
                // Each cut is stored in both directions, keyed by the X it starts from, so a
                // fragment ending at either end finds its way across.
                directed[Math.Round(a.X, 9)] = (b, cut);
                directed[Math.Round(b.X, 9)] = (a, new TileEdge { Points = Reversed(cut.Points) });
            }
            var result = new List<TileFace>();
            foreach (bool above in new[] { true, false })
            {
                var frgs = frags.Where(f => f.Above == above).ToList();
                while (frgs.Count > 0)
                {
                    var cur = frgs[0]; frgs.RemoveAt(0);
                    var loop = new TileLoop { Edges = new List<TileEdge>(cur.Edges) };
                    var end = cur.End;
                    for (int guard = 0; guard < 1000; guard++)
                    {
                        // From a fragment's end the cut leads across the face to another crossing;
                        // the loop closes when that crossing is its first fragment's start.
                        var step = directed[Math.Round(end.X, 9)];
                        loop.Edges.Add(step.edge);
                        if (Math.Abs(step.other.X - cur.Start.X) < 1e-9) break;
                        int next = frgs.FindIndex(f => Math.Abs(f.Start.X - step.other.X) < 1e-9);
                        if (next < 0) throw new InvalidOperationException("Could not split a tile face at its hole (the pieces do not close).");
                        loop.Edges.AddRange(frgs[next].Edges);
                        end = frgs[next].End;
                        frgs.RemoveAt(next);
                    }
                    // The pieces share the original grid array by reference; Move and Swap handle
                    // such sharing by touching each array once.
                    result.Add(new TileFace { Nu = face.Nu, Nv = face.Nv, Grid = face.Grid, Floor = face.Floor, Loops = new List<TileLoop> { loop } });
                }
            }
            // Loops the line does not cross go to the part they lie in (or the first part).
            foreach (var loop in otherLoops.Where(l => !ReferenceEquals(l, face.Loops[0])))
            {
                // A loop's first point in plan decides which piece holds it.
                var p = Flat(loop.Edges[0][0]);
                (result.FirstOrDefault(f => Inside(f.Loops[0].Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => Flat(e[k]))).ToArray(), p)) ?? result[0]).Loops.Add(loop);
            }
            return result;
        }

        /// <summary>The parts of a face on the depth &gt;= 0 side of a margin line (depth is read
        /// in <paramref name="map"/>'s coordinates): each part walks the outline from an entry
        /// into that side to the next exit, then follows the margin line back to an entry, its
        /// points lifted onto the face by <paramref name="zAt"/>. Returns an empty list when the
        /// face lies wholly outside that side, and null when it lies wholly inside (why stays
        /// null) or cannot be cut (why says why).</summary>
        public static List<TileCutPart> CutFace(TileFace tf, Func<Vec2, Vec2> map, Func<Vec2, Vec2> unmap, Func<Vec2, double> depth, Func<Vec2, double?> zAt, double step, out string why)
        {
            // Only loop 0 is walked; holes are used only to judge grid points and to refuse a
            // crossing.
            why = null;
            // The outline's points, and which edge each segment belongs to.
            var outline = new List<Vec3>();
            var edgeAt = new List<int>();
            var loop = tf.Loops[0];
            for (int ei = 0; ei < loop.Edges.Count; ei++)
            {
                var e = loop.Edges[ei];
                for (int k = 1; k < e.Count; k++)
                {
                    var a = e[k - 1];
                    var dir = e[k] - a;
                    // Zero-length segments are dropped so that no division below meets a zero
                    // length.
                    if (dir.Length < 1e-9) continue; // a repeated point
                    outline.Add(a);
                    // edgeAt remembers each segment's source edge, so that walked points can be
                    // grouped back into one edge per source edge.
                    edgeAt.Add(ei);
                }
            }
            int n = outline.Count;
            if (n < 3) { why = "a tile face without an outline"; return null; }
            // All the side tests and the line following run in the mapped plane.
            var m = outline.Select(v => map(XY(v))).ToArray();
            var above = m.Select(q => depth(q) >= 0).ToArray();
            var outlineXY = outline.Select(XY).ToArray();
            var holesXY = tf.Loops.Skip(1).Select(l => l.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => XY(e[k]))).ToArray()).ToList();
            // Where the margin line crosses the outline: each segment is sampled in eight steps,
            // always in the same direction so a shared segment gives the same crossings, and
            // each change of side is found by bisection.
            var xs = new List<(int seg, double u, Vec3 at, Vec2 into, bool exit)>();
            for (int s = 0; s < n; s++)
            {
                Vec3 p0 = outline[s], p1 = outline[(s + 1) % n];
                // Each segment is sampled from its lexicographically smaller end, so two faces
                // that share it in opposite directions find identical crossings.
                bool rev = Less(XY(p1), XY(p0));
                if (rev) { var t = p0; p0 = p1; p1 = t; }
                Vec3 PointAt(double l) => p0 + (p1 - p0) * l;
                var flags = new bool[9];
                for (int k = 0; k <= 8; k++) flags[k] = depth(map(XY(PointAt(k / 8.0)))) >= 0;
                for (int k = 0; k < 8; k++)
                {
                    if (flags[k] == flags[k + 1]) continue;
                    double lo = k / 8.0, hi = (k + 1) / 8.0;
                    // 48 halvings shrink an eighth of the segment below 2^-50 of its length.
                    for (int guard = 0; guard < 48; guard++)
                    {
                        double mid = 0.5 * (lo + hi);
                        if ((depth(map(XY(PointAt(mid)))) >= 0) == flags[k]) lo = mid; else hi = mid;
                    }
                    double l = 0.5 * (lo + hi);
                    var at = PointAt(l);
                    // Read in the outline's direction, a change from inside to outside is an exit;
                    // on a reversed segment the sample order is flipped, so the flag is too.
                    bool exits = rev ? !flags[k] : flags[k];
                    // u is stored in the outline's own direction, as the bisection ran on the
                    // sorted ends.
                    xs.Add((s, rev ? 1 - l : l, at, map(XY(at)), exits));
                }
            }
            if (xs.Count == 0)
            {
                // With no crossing, the side of the first outline point decides for the whole
                // outline.
                if (above[0])
                {
                    // The outline lies wholly inside: the line must not run inside the face or reach a hole.
                    if (AnyGridPoint(false)) { why = "the margin line runs inside a tile face without crossing its outline"; return null; }
                    foreach (var hole in tf.Loops.Skip(1))
                        foreach (var e in hole.Edges)
                            for (int k = 0; k < e.Count; k++)
                                if (depth(map(XY(e[k]))) < 0) { why = "the margin line reaches a hole in a tile face"; return null; }
                    // null with why still null means the face is kept whole.
                    return null;
                }
                // The outline lies wholly outside, but a grid point inside the face on the kept
                // side means the line makes an island within it.
                if (AnyGridPoint(true)) { why = "the margin line runs inside a tile face without crossing its outline"; return null; }
                return new List<TileCutPart>();
            }
            if (tf.Loops.Count > 1) { why = "the margin line crosses a tile face with a hole"; return null; }
            // The crossings on each outline segment, in order along it.
            var bySeg = xs.Select((c, k) => (c, k)).GroupBy(z => z.c.seg).ToDictionary(g => g.Key, g => g.Select(z => z.k).OrderBy(c => xs[c].u).ToList());
            double a2 = 0;
            // The mapped outline's signed area decides its orientation, since map may mirror the
            // plan.
            for (int i = 0; i < n; i++) { var p0 = m[i]; var p1 = m[(i + 1) % n]; a2 += p0.X * p1.Y - p1.X * p0.Y; }
            bool ccw = a2 > 0;
            double perimeter = 0;
            for (int i = 0; i < n; i++) perimeter += (m[(i + 1) % n] - m[i]).Length;
            // The walk from each entry along the outline to the next exit.
            var links = new Dictionary<int, (List<Vec3> poly, List<int> peg, int next)>();
            for (int x0 = 0; x0 < xs.Count; x0++)
            {
                // Runs start only at entries; each one follows the outline to the next crossing.
                if (xs[x0].exit) continue;
                var poly = new List<Vec3> { xs[x0].at };
                var peg = new List<int>();
                int seg = xs[x0].seg;
                double lam = xs[x0].u;
                int next = -1;
                for (int guard = 0; guard <= n + 1; guard++)
                {
                    // After a segment has been passed, lam is −1, so every crossing on the next
                    // segment counts.
                    int c = bySeg.TryGetValue(seg, out var cs) ? cs.FirstOrDefault(z => xs[z].u > lam + 1e-12) : 0;
                    // The first crossing beyond the current position on this segment ends the run,
                    // and it must be an exit.
                    if (cs != null && cs.Any(z => xs[z].u > lam + 1e-12))
                    {
                        c = cs.First(z => xs[z].u > lam + 1e-12);
                        if (!xs[c].exit) break; // another entry: the walk is lost
                        poly.Add(xs[c].at);
                        peg.Add(edgeAt[seg]);
                        next = c;
                        break;
                    }
                    // With no crossing ahead, the segment's end point is added and the walk moves
                    // on to the next segment.
                    poly.Add(outline[(seg + 1) % n]);
                    peg.Add(edgeAt[seg]);
                    seg = (seg + 1) % n;
                    lam = -1;
                }
                // An entry followed by an entry, or a full lap with no exit, refuses the face.
                if (next < 0) { why = "a tile face's outline could not be followed inside the margin line"; return null; }
                links[x0] = (poly, peg, next);
            }
            var result = new List<TileCutPart>();
            var done = new HashSet<int>();
            // Each chain of runs and line paths makes one part; a run already used in a part is
            // skipped.
            foreach (var start in links.Keys.ToList())
            {
                if (done.Contains(start)) continue;
                var part = new TileCutPart();
                int i = start;
                // A part can hold at most as many runs as there are, which bounds the loop.
                for (int expected = 0; expected <= links.Count; expected++)
                {
                    done.Add(i);
                    var (poly, peg, next) = links[i];
                    // The walk's outline points, one edge per outline edge they came from.
                    int first = 0;
                    // Consecutive points from the same source edge form one TileEdge, and the
                    // boundary point is repeated. With peg 2, 2, 3, points 0..2 form one edge and
                    // points 2..3 the next.
                    for (int k = 1; k <= peg.Count; k++)
                        if (k == peg.Count || peg[k] != peg[first])
                        {
                            var samples = Enumerable.Range(first, k - first + 1).Select(i2 => poly[i2]).ToList();
                            part.Outer.Edges.Add(new TileEdge { Points = samples.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray() });
                            first = k;
                        }
                    var km = FollowLine(next, out int into);
                    if (km == null || !links.ContainsKey(into))
                    {
                        if (TraceDebug) Console.WriteLine($"      cut lost: exit {next} at ({xs[next].into.X:0.###}, {xs[next].into.Y:0.###}), path {(km == null ? "null" : km.Count + " points, entry " + into)}, " +
                            $"crossings {string.Join(" ", xs.Select(c => $"{c.seg}{(c.exit ? "x" : "e")}({c.into.X:0.###},{c.into.Y:0.###})"))}, " +
                            $"runs {string.Join(",", links.Keys)}, ccw {ccw}; " +
                            "outline " + string.Join(" ", m.Select(v => $"({v.X:0.##},{v.Y:0.##})")));
                        why = "the margin line could not be followed through a tile face";
                        return null;
                    }
                    // Points of the line closer together than a third of a step are dropped.
                    var trimmed = new List<Vec2> { km[0] };
                    // Interior points less than a third of a step from the last kept one are
                    // dropped.
                    for (int j = 1; j < km.Count - 1; j++)
                        if ((km[j] - trimmed[trimmed.Count - 1]).Length >= step / 3) trimmed.Add(km[j]);
                    while (trimmed.Count > 1 && (km[km.Count - 1] - trimmed[trimmed.Count - 1]).Length < step / 3) trimmed.RemoveAt(trimmed.Count - 1);
                    trimmed.Add(km[km.Count - 1]);
                    km = trimmed;
                    // The cut edge starts at the exit's exact outline point and ends at the
                    // entry's, which match the runs beside it.
                    var cut = new List<Vec3> { xs[next].at };
                    for (int j = 1; j < km.Count - 1; j++)
                    {
                        // Interior points are taken back to plan coordinates and lifted onto the
                        // face by zAt.
                        var sv = unmap(km[j]);
                        double? zv = zAt(sv);
                        if (zv == null) { why = "the height of a tile face on the margin line could not be found (a steep face?)"; return null; }
                        cut.Add(new Vec3(sv.X, sv.Y, zv.Value));
                    }
                    cut.Add(xs[into].at);
                    // CutEdges records where in Outer the margin-line edges sit.
                    part.CutEdges.Add(part.Outer.Edges.Count);
                    part.Outer.Edges.Add(new TileEdge { Points = cut.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray() });
                    // The entry reached picks the next run, and the part closes on returning to
                    // its first entry.
                    i = into;
                    if (i == start) break;
                }
                if (i != start) { why = "the margin line could not be followed through a tile face"; return null; }
                // The part's area and its outline's length, to find slivers.
                var cutPoly = part.Outer.Edges.SelectMany(e => Enumerable.Range(0, e.Count - 1).Select(k => map(XY(e[k])))).ToList();
                double sliverArea = 0, sliverWalk = 0;
                for (int ki = 0; ki < cutPoly.Count; ki++) { var p0 = cutPoly[ki]; var p1 = cutPoly[(ki + 1) % cutPoly.Count]; sliverArea += p0.X * p1.Y - p1.X * p0.Y; sliverWalk += (p1 - p0).Length; }
                sliverArea = Math.Abs(sliverArea) / 2;
                // A part below 1e-4 is dropped silently rather than refused.
                if (sliverArea < 1e-4) continue; // the rounding of a meeting exactly at the cut line
                // 2A/P is the average width: a 10 × 0.01 strip gives A = 0.1 and P ≈ 20.02, so
                // about 0.01 mm, which is refused.
                if (sliverArea < 0.01 || 2 * sliverArea / Math.Max(1e-12, sliverWalk) < SliverWidth)
                {
                    why = $"a sliver of a tile face at the margin line ({sliverArea:0.####} mm², {2 * sliverArea / Math.Max(1e-12, sliverWalk):0.####} mm wide on average)";
                    return null;
                }
                result.Add(part);
            }
            return result;

            Vec2 XY(Vec3 v) => new Vec2(v.X, v.Y);

            // Lexicographic order, first by X, then by Y.
            bool Less(Vec2 p, Vec2 q) => p.X < q.X || (p.X == q.X && p.Y < q.Y);

            // Inside the face's outline and outside its holes, in plan.
            bool InFace(Vec2 p) => InPolygon(outlineXY, p) && !holesXY.Any(h => h.Length >= 3 && InPolygon(h, p));

            // Whether a grid point inside the face lies on the wanted side of the margin line.
            bool AnyGridPoint(bool wantInside)
            {
                for (int a = 0; a < tf.Nu; a++)
                    for (int b = 0; b < tf.Nv; b++)
                    {
                        var c = XY(tf.At(a, b));
                        // Only grid points inside the face count, and they are tested on the
                        // wanted side of the line.
                        if (InFace(c) && (depth(map(c)) >= 0) == wantInside) return true;
                    }
                return false;
            }

            // Central differences 1e-4 apart, in mapped coordinates, since depth is read there.
            Vec2 Gradient(Vec2 p) => new Vec2((depth(p + new Vec2(1e-4, 0)) - depth(p - new Vec2(1e-4, 0))) / 2e-4,
                                              (depth(p + new Vec2(0, 1e-4)) - depth(p - new Vec2(0, 1e-4))) / 2e-4);

            // The margin line's direction at p, the way that points along ahead.
            Vec2 Tangent(Vec2 p, Vec2 ahead)
            {
                var g = Gradient(p);
                if (g.Length < 1e-9) return ahead;
                // The line runs perpendicular to the depth gradient; of the two directions, the
                // one agreeing with ahead is taken.
                var t = new Vec2(g.Y, -g.X).Normalized();
                return t.X * ahead.X + t.Y * ahead.Y >= 0 ? t : t * -1;
            }

            // The next point on the margin line, one step from p: of the line's crossings of the
            // circle around p, the one furthest ahead (and not far behind).
            Vec2? NextOnLine(Vec2 p, Vec2 ahead)
            {
                Vec2 OnCircle(double ang) => p + new Vec2(Math.Cos(ang), Math.Sin(ang)) * step;
                double heading = Math.Atan2(ahead.Y, ahead.X);
                var angles = new double[48];
                var depths = new double[48];
                for (int g = 0; g < 48; g++)
                {
                    // 48 directions spread round the full circle, starting behind the heading and
                    // offset by half a step.
                    angles[g] = heading - Math.PI + 2 * Math.PI * (g + 0.5) / 48;
                    depths[g] = depth(OnCircle(angles[g]));
                }
                Vec2? best = null;
                double bestAhead = -0.3;
                for (int h = 0; h < 48; h++)
                {
                    int j = (h + 1) % 48;
                    // A change of side between two neighbouring directions is where the line
                    // crosses the circle.
                    if ((depths[h] >= 0) == (depths[j] >= 0)) continue;
                    // The last pair wraps past the start, so 2π is added to keep the bisection
                    // interval increasing.
                    double lo = angles[h], hi = angles[j] + (j == 0 ? 2 * Math.PI : 0);
                    bool inside = depths[h] >= 0;
                    for (int r = 0; r < 40; r++)
                    {
                        double mid = 0.5 * (lo + hi);
                        if ((depth(OnCircle(mid)) >= 0) == inside) lo = mid; else hi = mid;
                    }
                    var o = OnCircle(0.5 * (lo + hi));
                    double q = ((o - p).X * ahead.X + (o - p).Y * ahead.Y) / step;
                    // The crossing furthest ahead wins; one more than about 107 degrees behind
                    // (below −0.3) is never taken, so the walk cannot turn back.
                    if (q > bestAhead) { bestAhead = q; best = o; }
                }
                return best;
            }

            // Follows the margin line through the face from an exit until it meets the outline
            // again, and returns its points (mapped) and the entry it reaches; null when lost.
            // Where the line turns sharply, the corner where its two directions cross is kept.
            List<Vec2> FollowLine(int exitIndex, out int entry)
            {
                entry = -1;
                int fromSeg = xs[exitIndex].seg;
                Vec2 p = xs[exitIndex].into;
                var path = new List<Vec2> { p };
                var g = Gradient(p);
                if (g.Length < 1e-9) return null;
                // Of the two tangent directions at the exit, the one taken depends on whether the
                // mapped outline runs counter-clockwise.
                var dir = (ccw ? new Vec2(g.Y, -g.X) : new Vec2(-g.Y, g.X)).Normalized();
                // The step count is capped at four times the perimeter in steps, plus 50.
                int maxSteps = (int)(4 * perimeter / step) + 50;
                double straight = Math.Cos(Math.PI / 9); // turns of more than 20 degrees
                for (int s = 0; s < maxSteps; s++)
                {
                    var found = NextOnLine(p, dir);
                    if (found == null) return null;
                    var next = found.Value;
                    var tangent = Tangent(next, next - p);
                    var from = p;
                    // A turn of more than 20 degrees between steps marks a corner of the line.
                    if (dir.X * tangent.X + dir.Y * tangent.Y < straight)
                    {
                        double den = dir.X * tangent.Y - dir.Y * tangent.X;
                        if (Math.Abs(den) > 1e-9)
                        {
                            var d = next - p;
                            // The corner is where the line from p along dir meets the line through
                            // next along the new tangent.
                            double t = (d.X * tangent.Y - d.Y * tangent.X) / den;
                            var corner = p + dir * t;
                            // The corner is kept only when it lies ahead within two steps and near
                            // the line (|depth| under a fifth of a step).
                            if (t > 0 && t < 2 * step && Math.Abs(depth(corner)) < 0.2 * step)
                            {
                                bool crosses = false;
                                for (int w = 0; w < n && !crosses; w++)
                                    crosses = (s >= 2 || w != fromSeg) && SegmentsCross(p, corner, m[w], m[(w + 1) % n], out _);
                                if (!crosses) { path.Add(corner); from = corner; }
                            }
                        }
                    }
                    double nearest = double.MaxValue;
                    int hitSeg = -1;
                    for (int y = 0; y < n; y++)
                    {
                        // During the first two steps the exit's own segment is ignored, so the
                        // start is not taken as a hit.
                        if (s < 2 && y == fromSeg) continue;
                        // u is the fraction along from→next, so the smallest one is the first
                        // outline crossing.
                        if (SegmentsCross(from, next, m[y], m[(y + 1) % n], out double u) && u < nearest) { nearest = u; hitSeg = y; }
                    }
                    if (hitSeg >= 0)
                    {
                        var hit = Vec2.Lerp(from, next, nearest);
                        int best = -1;
                        double bestDist = double.MaxValue;
                        // An entry on the hit segment is preferred; otherwise the nearest entry
                        // anywhere, if within five steps.
                        if (bySeg.TryGetValue(hitSeg, out var onSeg))
                            foreach (int c in onSeg)
                                if (!xs[c].exit && (xs[c].into - hit).Length < bestDist) { bestDist = (xs[c].into - hit).Length; best = c; }
                        if (best < 0)
                        {
                            for (int c = 0; c < xs.Count; c++)
                                if (!xs[c].exit && (xs[c].into - hit).Length < bestDist) { bestDist = (xs[c].into - hit).Length; best = c; }
                            if (best < 0 || bestDist > 5 * step) return null;
                        }
                        entry = best;
                        // The path ends on the entry's exact mapped point.
                        path.Add(xs[best].into);
                        return path;
                    }
                    path.Add(next);
                    p = next;
                    dir = tangent;
                }
                return null;
            }
        }

        private static bool InPolygon(Vec2[] poly, Vec2 p)
        {
            bool inside = false;
            // The same even-odd ray test as Inside.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if (((poly[i].Y > p.Y) != (poly[j].Y > p.Y)) && (p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)) inside = !inside;
            return inside;
        }

        private static bool SegmentsCross(Vec2 p, Vec2 q, Vec2 a, Vec2 b, out double u)
        {
            u = 0;
            var r = q - p; var s = b - a;
            // Parallel or degenerate segments never cross.
            double d = r.X * s.Y - r.Y * s.X;
            if (Math.Abs(d) < 1e-18) return false;
            var w = a - p;
            double t = (w.X * s.Y - w.Y * s.X) / d;
            double v = (w.X * r.Y - w.Y * r.X) / d;
            // The ends are inclusive: a touch at an end point counts as a crossing.
            if (t < 0 || t > 1 || v < 0 || v > 1) return false;
            u = t; return true;
        }

        /// <summary>A face's height at a point in plan: the grid triangle holding it gives a
        /// first height and a start for Newton's method on the surface interpolated through the
        /// grid; the surface's height where that converges, else the triangle's.</summary>
        public static Func<Vec2, double?> HeightOf(TileFace tf)
        {
            // The grid is copied into [Nu, Nv, xyz] for the fit.
            var all = new double[tf.Nu, tf.Nv, 3];
            for (int i = 0; i < tf.Nu; i++) for (int j = 0; j < tf.Nv; j++) { var p = tf.At(i, j); all[i, j, 0] = p.X; all[i, j, 1] = p.Y; all[i, j, 2] = p.Z; }
            // The surface is built by BsplineFit.Interpolate and NurbsSurface.FromGrid, and read
            // below with parameters from 0 to 1.
            var ns = NurbsSurface.FromGrid(BsplineFit.Interpolate(all));
            // Grid indices become parameters spread evenly from 0 to 1, used only as a start for
            // the Newton steps.
            double U(int i) => tf.Nu <= 1 ? 0 : i / (double)(tf.Nu - 1);
            double V(int j) => tf.Nv <= 1 ? 0 : j / (double)(tf.Nv - 1);
            return xy =>
            {
                double u = 0, v = 0;
                double? zOnly = null;
                // Each grid cell is split into two plan triangles, and the first one that holds
                // the point ends the search.
                for (int i = 0; i + 1 < tf.Nu && zOnly == null; i++) for (int j = 0; j + 1 < tf.Nv && zOnly == null; j++)
                        // each grid cell as two triangles
                        foreach (var tri in new[] { new[] { (i, j), (i + 1, j), (i + 1, j + 1) }, new[] { (i, j), (i + 1, j + 1), (i, j + 1) } })
                        {
                            var a = tf.At(tri[0].Item1, tri[0].Item2);
                            var b = tf.At(tri[1].Item1, tri[1].Item2);
                            var c = tf.At(tri[2].Item1, tri[2].Item2);
                            double area = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
                            if (Math.Abs(area) < 1e-14) continue;
                            double wb = ((xy.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (xy.Y - a.Y)) / area;
                            double wc = ((b.X - a.X) * (xy.Y - a.Y) - (xy.X - a.X) * (b.Y - a.Y)) / area;
                            double wa = 1 - wb - wc;
                            // Barycentric weights of at least −1e-9 mean the point lies inside the
                            // triangle or on it; a point at the centroid gets 1/3 each.
                            if (wa < -1e-9 || wb < -1e-9 || wc < -1e-9) continue;
                            u = wa * U(tri[0].Item1) + wb * U(tri[1].Item1) + wc * U(tri[2].Item1);
                            v = wa * V(tri[0].Item2) + wb * V(tri[1].Item2) + wc * V(tri[2].Item2);
                            // The same weights give a first height and the starting parameters.
                            zOnly = wa * a.Z + wb * b.Z + wc * c.Z;
                            break;
                        }
                // Outside every triangle, zOnly stays null, so a failed Newton search returns
                // null.
                if (zOnly == null) // outside the grid's triangles: start from the nearest grid point
                {
                    int bi = 0, bj = 0; double best = double.MaxValue;
                    for (int i = 0; i < tf.Nu; i++) for (int j = 0; j < tf.Nv; j++)
                        { var at = tf.At(i, j); double dd = (at.X - xy.X) * (at.X - xy.X) + (at.Y - xy.Y) * (at.Y - xy.Y); if (dd < best) { best = dd; bi = i; bj = j; } }
                    u = tf.Nu > 1 ? bi / (double)(tf.Nu - 1) : 0;
                    v = tf.Nv > 1 ? bj / (double)(tf.Nv - 1) : 0;
                }
                for (int guard = 0; guard < 40; guard++) // Newton onto the point in plan
                {
                    var at = ns.PointAt01(u, v);
                    double rx = at.X - xy.X, ry = at.Y - xy.Y;
                    if (rx * rx + ry * ry < 1e-16) return at.Z;
                    // Forward differences, turned backward at the upper end so that they stay
                    // within 0..1.
                    double du = u + 1e-6 <= 1 ? 1e-6 : -1e-6, dv = v + 1e-6 <= 1 ? 1e-6 : -1e-6;
                    var su = (ns.PointAt01(u + du, v) - at) * (1 / du);
                    var sv = (ns.PointAt01(u, v + dv) - at) * (1 / dv);
                    double det = su.X * sv.Y - su.Y * sv.X;
                    if (Math.Abs(det) < 1e-14) return zOnly; // degenerate in plan: keep the triangle's height
                    // A Newton step on the plan residual with the 2×2 Jacobian; Z plays no part in
                    // it.
                    double du2 = -(rx * sv.Y - ry * sv.X) / det, dv2 = -(su.X * ry - su.Y * rx) / det;
                    // Parameters are clamped to 0..1, so points past the grid's edge are not
                    // reached.
                    u = Math.Max(0, Math.Min(1, u + du2)); v = Math.Max(0, Math.Min(1, v + dv2));
                }
                var final = ns.PointAt01(u, v);
                // The last point is accepted within 1e-5 mm in plan, looser than the 1e-8 mm that
                // ends the loop early.
                return (final.X - xy.X) * (final.X - xy.X) + (final.Y - xy.Y) * (final.Y - xy.Y) < 1e-10 ? final.Z : zOnly;
            };
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<double[]>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public bool Equals(double[] a, double[] b) => ReferenceEquals(a, b);

            /// <summary>
            /// The identity hash, so two arrays with equal contents still count as different.
            /// </summary>
            public int GetHashCode(double[] a) => RuntimeHelpers.GetHashCode(a);
        }
    }
}
