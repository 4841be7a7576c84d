using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AdvancedSurfaceTools
{
    /// <summary>Geometry checks and repairs for custom tiles.</summary>
    public static class GeoCustomTile
    {
        /// <summary>Distance within which a point counts as lying on the cell outline.</summary>
        public const double OutlineTolerance = 0.01;

        /// <summary>Corners of one cell centred at the origin: square, diamond, triangle, or (otherwise) hexagon.</summary>
        public static Vec2[] ReferenceCell(GeoLatticeType type, double c)
        {
            switch (type)
            {
                case GeoLatticeType.Square:
                    return new[] { new Vec2(-c / 2, -c / 2), new Vec2(c / 2, -c / 2), new Vec2(c / 2, c / 2), new Vec2(-c / 2, c / 2) };
                case GeoLatticeType.Diamond:
                    return new[] { new Vec2(0, -c / 2), new Vec2(c / 2, 0), new Vec2(0, c / 2), new Vec2(-c / 2, 0) };
                case GeoLatticeType.Triangle:
                    {
                        // up-pointing triangle with side c, centred on its centroid
                        double h = c * Math.Sqrt(3) / 2;
                        // The centroid lies a third of the height above the base.
                        return new[] { new Vec2(-c / 2, -h / 3), new Vec2(c / 2, -h / 3), new Vec2(0, 2 * h / 3) };
                    }
                default:
                    {
                        double r = c / Math.Sqrt(3); // circumradius of a hexagon c across its flats
                        // Corners sit at 30 + k·60 degrees, so one corner points along +Y
                        // (pointy-top).
                        return Enumerable.Range(0, 6).Select(k =>
                        {
                            double a = Math.PI / 6 + (double)k * Math.PI / 3;
                            return new Vec2(r * Math.Cos(a), r * Math.Sin(a));
                        }).ToArray();
                    }
            }
        }

        /// <summary>Lattice, cell size and placement point read from a tile's outline.</summary>
        public sealed class CellMatch
        {
            /// <summary>Lattice the tile tessellates the plane with (best match).</summary>
            public GeoLatticeType Lattice;
            /// <summary>Cell size in mm.</summary>
            public double Size;
            /// <summary>Model offset to shift the tile by so it sits on its first cell at the origin.</summary>
            public Vec3 Offset;
            /// <summary>Spread (mm) of the outline's heights around the placement height
            /// (0 for a flat outline).</summary>
            public double OutlineSpread;
        }

        /// <summary>Read the cell a tile was modelled on from its points seen along Z: a square, diamond,
        /// triangle or hexagon, turned the way 'Draw cell outline' draws it. Returns the lattice, cell size
        /// and placement point (the outline's centre at the median height of the points on it), or null
        /// with why it could not be matched.</summary>
        public static CellMatch DetectCell(IList<Vec3> points, out string why)
        {
            why = null;
            List<Vec2> pts = points.Select(Flat).ToList();
            List<Vec2> hull = Hull(pts);
            if (hull.Count < 3)
            {
                why = "the tile has no area seen from the front (Z)";
                return null;
            }
            double perimeter = Enumerable.Range(0, hull.Count).Sum(i => (hull[(i + 1) % hull.Count] - hull[i]).Length);
            // corners where the outline actually turns (ignore the slope of rounded ends)
            List<Vec2> turning = new List<Vec2>();
            for (int i = 0; i < hull.Count; i++)
            {
                Vec2 a = hull[(i - 1 + hull.Count) % hull.Count], b = hull[i], c = hull[(i + 1) % hull.Count];
                // A turn of over 12 degrees marks a corner; smaller turns are taken as the facets
                // of a curve.
                if (Turn(a, b, c) > 12 * Math.PI / 180) turning.Add(b);
            }
            // merge corners that are too close (slope kinks of rounded corners)
            List<Vec2> merged = new List<Vec2>();
            foreach (Vec2 p in turning)
                if (merged.Count == 0 || (p - merged[merged.Count - 1]).Length > 0.05 * perimeter) merged.Add(p);
            // The list wraps around, so the last corner is also checked against the first.
            if (merged.Count > 1 && (merged[0] - merged[merged.Count - 1]).Length <= 0.05 * perimeter)
                merged.RemoveAt(merged.Count - 1);
            int n = merged.Count;
            if (n != 3 && n != 4 && n != 6)
            {
                why = string.Format("its outline has {0} corners (a cell has 3, 4 or 6)", n);
                return null;
            }
            if (n >= 3)
                merged = ExactCorners(merged, pts);
            Vec2 centre = new Vec2(merged.Average(p => p.X), merged.Average(p => p.Y));
            // largest angle (degrees) by which a corner misses the directions first + k * step
            double AngleResidual(double first, double step) => merged.Max(p =>
            {
                double a = Math.Atan2(p.Y - centre.Y, p.X - centre.X) * 180 / Math.PI - first;
                // C#'s % keeps the sign of the dividend, so adding step once more maps the angle
                // into 0..step. For example, a = -30 with step 120 gives -30, then 90, then 90 %
                // 120 = 90, and the result is min(90, 30) = 30 degrees.
                a = (a % step + step) % step;
                return Math.Min(a, step - a);
            });
            double[] edges = Enumerable.Range(0, n).Select(i => (merged[(i + 1) % n] - merged[i]).Length).ToArray();
            double mean = edges.Average();
            // Every side must be within 2% of the mean side length.
            if (edges.Any(l => Math.Abs(l - mean) > 0.02 * mean))
            {
                why = "its outline is not a regular " + (n == 3 ? "triangle" : n == 4 ? "square" : "hexagon")
                      + " (sides " + string.Join(" / ", edges.Select(l => l.ToString("0.##"))) + " mm)";
                return null;
            }
            double across = merged.Average(p => (p - centre).Length); // centre to corner, every vertex equidistant
            double size; GeoLatticeType lattice;
            if (n == 3)
            {
                if (AngleResidual(90, 120) > 1.5) { why = "the triangle is turned: model it with a corner pointing up (+Y), as 'Draw cell outline' draws it"; return null; }
                lattice = GeoLatticeType.Triangle; size = mean;
            }
            else if (n == 6)
            {
                // 'Hexagon' means pointy-top (60° spacing), as with 'Draw cell outline'
                if (AngleResidual(90, 60) > 1.5) { why = "the hexagon is turned: model it with a corner pointing up (+Y), as 'Draw cell outline' draws it"; return null; }
                // For a pointy-top hexagon the mean centre-to-corner distance is the circumradius
                // r, and the flats measure r·√3. For example, r = 10 gives a size of 17.32.
                lattice = GeoLatticeType.Hex; size = across * Math.Sqrt(3); // = hexagon flats = how far apart neighbouring cells sit
            }
            else
            {
                // corners between X/Y = 'Square'; corners on X/Y = 'Diamond' (circumradius = size/2).
                double d1 = (merged[0] - merged[2]).Length, d2 = (merged[1] - merged[3]).Length;
                // A rhombus has sides of equal length but unequal diagonals. Diagonals differing
                // by more than 2% are rejected.
                if (Math.Abs(d1 - d2) > 0.02 * Math.Max(d1, d2)) { why = "its outline is a rhombus, not a square (model the cell at Stretch 1; corners " + string.Join(" ", merged.Select(p => string.Format("({0:0.###}, {1:0.###})", p.X, p.Y))) + ")"; return null; }
                // Square corners sit at 45 + k·90 degrees around the centre, diamond corners at
                // k·90.
                bool hasSide = AngleResidual(45, 90) <= 1.5;
                bool hasCorner = AngleResidual(0, 90) <= 1.5;
                if (hasSide) { lattice = GeoLatticeType.Square; size = mean; }
                else if (hasCorner) { lattice = GeoLatticeType.Diamond; size = 2 * across; }
                else { why = "the square is turned: model it with its sides along X / Y (Square) or its corners on X / Y (Diamond)"; return null; }
            }
            Vec2[] poly = ReferenceCell(lattice, size).Select(x => x + centre).ToArray();
            // Heights of the points on the cell outline; their median is the placement height.
            List<double> zs = points.Where(p => DistanceToPolygon(poly, Flat(p)) < 0.005 * size).Select(p => p.Z).OrderBy(z => z).ToList();
            // zs is sorted, so this is the median; with an even count it takes the upper middle
            // value (4 heights give index 2).
            double zMid = zs.Count > 0 ? zs[zs.Count / 2] : 0;
            // Largest distance from the median to either end of the sorted heights. It is 0 for a
            // flat outline and also when no point was found on the outline.
            double spread = zs.Count > 0 ? Math.Max(zs.Last() - zMid, zMid - zs[0]) : 0;
            return new CellMatch { Lattice = lattice, Size = size,
                Offset = new Vec3(centre.X, centre.Y, zMid), OutlineSpread = spread };
        }

        /// <summary>Refine the corners as the crossings of lines fitted through the middle part of each
        /// side; the corners are returned unchanged when a side cannot be fitted.</summary>
        private static List<Vec2> ExactCorners(List<Vec2> corners, List<Vec2> pts)
        {
            int n = corners.Count;
            (Vec2 p, Vec2 u)[] line = new (Vec2, Vec2)[n];
            for (int i = 0; i < n; i++)
            {
                Vec2 a = corners[i], b = corners[(i + 1) % n], d = b - a;
                double len = d.Length;
                if (len < 1e-9) return corners;
                Vec2 u = d * (1 / len);
                List<Vec2> far = pts.Where(p =>
                {
                    double along = (p.X - a.X) * u.X + (p.Y - a.Y) * u.Y;
                    double across = Math.Abs((p.X - a.X) * u.Y - (p.Y - a.Y) * u.X);
                    // Only points in the middle 70% of the side, and within 8% of its length of
                    // the chord, are used, so rounded corners do not bend the fitted line.
                    return along > 0.15 * len && along < 0.85 * len && across < 0.08 * len;
                }).ToList();
                if (far.Count < 2) return corners;
                Vec2 lo = far.OrderBy(p => (p.X - a.X) * u.X + (p.Y - a.Y) * u.Y).First();
                Vec2 hi = far.OrderBy(p => (p.X - a.X) * u.X + (p.Y - a.Y) * u.Y).Last();
                // Points spanning less than 30% of the side give too unstable a direction, so the
                // corners are kept as they are.
                if ((hi - lo).Length < 0.3 * len) return corners;
                line[i] = (lo, (hi - lo) * (1 / (hi - lo).Length));
            }
            List<Vec2> ret = new List<Vec2>();
            for (int i = 0; i < n; i++)
            {
                Vec2 p = line[(i - 1 + n) % n].p, u = line[(i - 1 + n) % n].u;
                Vec2 q = line[i].p, v = line[i].u;
                double den = u.X * v.Y - u.Y * v.X;
                if (Math.Abs(den) < 1e-9) return corners;
                // Crossing of the previous side's line with this side's line, solved by 2D cross
                // products. Parallel lines (den near 0) keep the original corners.
                double t = ((q.X - p.X) * v.Y - (q.Y - p.Y) * v.X) / den;
                ret.Add(p + u * t);
            }
            return ret;
        }

        /// <summary>Move a custom tile so its model point is X = Y = Z = 0, without touching its
        /// shape: each grid and outline point is shape coordinates minus the offset.</summary>
        public static void Move(CustomTile tile, Vec3 offset)
        {
            // Steps in triples; a trailing incomplete triple is left unchanged.
            void Shift(double[] a) { for (int i = 0; i + 2 < a.Length; i += 3) { a[i] -= offset.X; a[i + 1] -= offset.Y; a[i + 2] -= offset.Z; } }
            // Faces and edges may share arrays; reference identity keeps each shared array from
            // being shifted twice.
            HashSet<double[]> done = new HashSet<double[]>(ReferenceEqualityComparer.Instance);
            foreach (TileFace f in tile.Faces)
            {
                if (done.Add(f.Grid)) Shift(f.Grid);
                foreach (TileEdge e in f.Loops.SelectMany(l => l.Edges))
                    if (done.Add(e.Points)) Shift(e.Points);
            }
        }

        /// <summary>Reference equality on array references, for the set above: two distinct faces' grids might
        /// coincidentally hold the same numbers, so value equality would wrongly consider one already shifted.</summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<double[]>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            public bool Equals(double[] a, double[] b) => ReferenceEquals(a, b);

            public int GetHashCode(double[] a) => RuntimeHelpers.GetHashCode(a);
        }

        /// <summary>Share of the grid points inside the tile's faces whose normal, taken on the side
        /// most of the face points to, has a Z component below 0.1 (steep or facing the other way).</summary>
        public static double SteepShare(CustomTile tile)
        {
            int steep = 0, total = 0;
            foreach (TileFace face in tile.Faces)
            {
                List<Vec2[]> polys = face.Loops.Select(l => l.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => Flat(e[k]))).ToArray()).ToList();
                int up = 0, down = 0;
                List<double> z = new List<double>();
                for (int i = 0; i < face.Nv; i++)
                {
                    for (int j = 0; j < face.Nu; j++)
                    {
                        Vec3 p = face.At(j, i);
                        // An odd number of loops around the point means inside the outer loop and
                        // outside every hole.
                        if (polys.Count(pl => Inside(pl, Flat(p))) % 2 == 0) continue; // outside the face or inside a hole
                        Vec3 du = face.At(Math.Min(j + 1, face.Nu - 1), i) - face.At(Math.Max(j - 1, 0), i);
                        Vec3 dv = face.At(j, Math.Min(i + 1, face.Nv - 1)) - face.At(j, Math.Max(i - 1, 0));
                        Vec3 n = du.Cross(dv);
                        double len = n.Length;
                        if (len < 1e-12) continue;
                        double nz = n.Z / len;
                        z.Add(nz);
                        if (nz > 0) up++; else down++;
                    }
                }
                // Measure against the side most of the face's normals point to.
                int sign = up >= down ? 1 : -1;
                steep += z.Count(v => v * sign < 0.1);
                total += z.Count;
            }
            return total > 0 ? (double)steep / total : 0;
        }

        /// <summary>Turning angle at b between segments (a,b) and (b,c).</summary>
        private static double Turn(Vec2 a, Vec2 b, Vec2 c)
        {
            Vec2 d1 = b - a, d2 = c - b;
            double l1 = d1.Length, l2 = d2.Length;
            // A zero-length segment reports no turn, so it never becomes a corner.
            if (l1 < 1e-12 || l2 < 1e-12) return 0;
            double cos = (d1.X * d2.X + d1.Y * d2.Y) / (l1 * l2);
            return Math.Acos(Math.Max(-1, Math.Min(1, cos)));
        }

        /// <summary>Andrew's monotone chain convex hull (counter-clockwise, no repeated end point).</summary>
        private static List<Vec2> Hull(List<Vec2> pts)
        {
            List<Vec2> p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            if (p.Count < 3) return p;
            Vec2[] h = new Vec2[2 * p.Count];
            int k = 0, i;
            for (i = 0; i < p.Count; h[k++] = p[i++])
                while (k >= 2 && Cross(h[k - 2], h[k - 1], p[i]) <= 1e-9) k--;
            int t = k + 1;
            for (i = p.Count - 2; i >= 0; h[k++] = p[i--])
                while (k >= t && Cross(h[k - 2], h[k - 1], p[i]) <= 1e-9) k--;
            // The chain ends on its start point, which is dropped.
            return h.Take(k - 1).ToList();
        }

        private static double Cross(Vec2 o, Vec2 a, Vec2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        private static double DistanceToPolygon(Vec2[] poly, Vec2 p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < poly.Length; i++)
            {
                Vec2 a = poly[i], d = poly[(i + 1) % poly.Length] - a;
                // The denominator is clamped away from zero, so a zero-length polygon side gives
                // the distance to its point.
                double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / Math.Max(1e-18, d.X * d.X + d.Y * d.Y)));
                best = Math.Min(best, (p - (a + d * t)).Length);
            }
            return best;
        }

        /// <summary>The side the tile meets on its other side (triangle: same; square: opposite; hexagon: 3 away).</summary>
        public static int Partner(GeoLatticeType type, int side, int sides)
            => type == GeoLatticeType.Triangle ? side : (side + sides / 2) % sides;

        /// <summary>Position (0..1, from a cell's corner i to the next) of the point P projected on cell
        /// edge i of the reference cell, and its distance to that edge's line.</summary>
        private static double Along(Vec2[] cell, int i, Vec2 p, out double dist)
        {
            Vec2 a = cell[i], d = cell[(i + 1) % cell.Length] - a;
            // t is unclamped and may fall outside 0..1; callers test the range themselves.
            double t = ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / (d.X * d.X + d.Y * d.Y);
            dist = (p - (a + d * t)).Length;
            return t;
        }

        /// <summary>Prepare a tile for cutting: mark the cell side each border edge lies on, check that
        /// the border covers every side exactly once, and rebuild the side edges as straight pieces split
        /// at the breakpoints of the side and its partner, so matching sides share their vertices.</summary>
        public static void Prepare(CustomTile tile)
        {
            Vec2[] cell = ReferenceCell(tile.Lattice, tile.CellSize);
            int sides = cell.Length;
            List<TileEdge> edges = tile.Faces.SelectMany(f => f.Loops).SelectMany(l => l.Edges).ToList();
            foreach (TileEdge e in edges)
            {
                e.Side = -1;
                for (int s = 0; s < sides && e.Side < 0; s++)
                {
                    bool on = true;
                    for (int i = 0; i < e.Count && on; i++)
                    {
                        double u = Along(cell, s, Flat(e[i]), out double d);
                        // A point counts as on a side only within OutlineTolerance of it, inside
                        // its span, with height below 0.1. An edge is on a side only if all its
                        // points are.
                        on = d < OutlineTolerance && u > -1e-6 && u < 1 + 1e-6 && Math.Abs(e[i].Z) < 0.1;
                    }
                    if (on) e.Side = s;
                }
            }
            // A grid point more than three times the cell's reach from the origin means the tile
            // was not modelled on the cell.
            double reach = cell.Max(c => c.Length);
            foreach (TileFace face in tile.Faces)
                for (int i = 0; i < face.Nu * face.Nv; i++)
                {
                    Vec2 p = new Vec2(face.Grid[3 * i], face.Grid[3 * i + 1]);
                    // The limit is three times the circumradius, measured in X/Y.
                    if (p.Length > 3 * reach)
                        throw new InvalidOperationException(
                            "The tile is far larger than the cell: model it on the cell outline at the origin (Front plane, X / Y), height along Z.");
                }
            // End positions of the edges on each side.
            List<double>[] frag = new List<double>[sides];
            for (int s = 0; s < sides; s++) frag[s] = new List<double>();
            foreach (TileEdge e in edges.Where(e => e.Side >= 0))
                foreach (int k in new[] { 0, e.Count - 1 })
                    frag[e.Side].Add(Along(cell, e.Side, Flat(e[k]), out _));
            // Breakpoints of each side: its own edge ends plus its partner's, mirrored, without duplicates.
            List<double>[] br = new List<double>[sides];
            for (int s = 0; s < sides; s++)
            {
                // The neighbouring cell runs the partner side in the opposite direction, so its
                // positions are mirrored with 1 - u. Positions within 1e-4 of either corner are
                // dropped because the corners already bound every side.
                List<double> raw = frag[s].Concat(frag[Partner(tile.Lattice, s, sides)].Select(u => 1 - u))
                                          .Where(u => u > 1e-4 && u < 1 - 1e-4).OrderBy(u => u).ToList();
                br[s] = new List<double>();
                foreach (double u in raw)
                    if (br[s].Count == 0 || u - br[s][br[s].Count - 1] > 1e-4) br[s].Add(u);
            }
            // Every side must be covered exactly once.
            for (int s = 0; s < sides; s++)
            {
                // Sums the lengths of the edges on side s as fractions of the side. A gap or an
                // overlap moves the total away from 1.
                double covered = edges.Where(e => e.Side == s)
                    .Sum(e => Math.Abs(Along(cell, s, Flat(e[e.Count - 1]), out _) - Along(cell, s, Flat(e[0]), out _)));
                if (Math.Abs(covered - 1) > 1e-3)
                    throw new InvalidOperationException(string.Format(
                        "The tile's border does not follow the whole cell outline (side {0}: {1:P0} covered). ", s + 1, covered) +
                        "Its faces must reach the outline everywhere, at height 0.");
            }
            // Rebuild each side edge as straight pieces between the breakpoints, at height 0.
            foreach (TileLoop l in tile.Faces.SelectMany(f => f.Loops))
            {
                List<TileEdge> kept = new List<TileEdge>();
                foreach (TileEdge e in l.Edges)
                {
                    if (e.Side < 0) { kept.Add(e); continue; }
                    int s = e.Side;
                    double u0 = Along(cell, s, Flat(e[0]), out _), u1 = Along(cell, s, Flat(e[e.Count - 1]), out _);
                    List<double> cuts = new List<double> { u0 };
                    cuts.AddRange(br[s].Where(u => u > Math.Min(u0, u1) + 1e-4 && u < Math.Max(u0, u1) - 1e-4)
                                       .OrderBy(u => u1 > u0 ? u : -u));
                    cuts.Add(u1);
                    Vec2 a = cell[s], d = cell[(s + 1) % sides] - a;
                    for (int i = 0; i + 1 < cuts.Count; i++)
                    {
                        // About 8 points per full side plus one, never fewer than 2. For example,
                        // a span of 0.5 gives ceil(4) + 1 = 5 points.
                        int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(cuts[i + 1] - cuts[i]) * 8) + 1);
                        double[] pts = new double[3 * n];
                        for (int k = 0; k < n; k++)
                        {
                            Vec2 p = a + d * (cuts[i] + (cuts[i + 1] - cuts[i]) * k / (n - 1));
                            pts[3 * k] = p.X; pts[3 * k + 1] = p.Y; pts[3 * k + 2] = 0;
                        }
                        kept.Add(new TileEdge { Points = pts, Side = s });
                    }
                }
                l.Edges = kept;
            }
            // Peak is recomputed after the side edges have been rebuilt at height 0.
            tile.Peak = PeakOf(tile);
        }

        /// <summary>How far the tile's own material sits from height 0 (at least 1e-9).</summary>
        public static double PeakOf(CustomTile tile)
        {
            double peak = 0;
            foreach (TileFace face in tile.Faces)
            {
                List<List<Vec3>> loops = face.Loops.Select(l => l.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k])).ToList()).ToList();
                foreach (List<Vec3> l in loops)
                    foreach (Vec3 x in l) peak = Math.Max(peak, Math.Abs(x.Z));
                // Grid points inside the face count too.
                List<Vec2[]> polys = loops.Select(l => l.Select(Flat).ToArray()).ToList();
                for (int i = 0; i < face.Nu * face.Nv; i++)
                {
                    Vec2 p = new Vec2(face.Grid[3 * i], face.Grid[3 * i + 1]);
                    // Same parity rule: inside the outer loop and outside every hole.
                    if (polys.Count(pl => Inside(pl, p)) % 2 == 1)
                        peak = Math.Max(peak, Math.Abs(face.Grid[3 * i + 2]));
                }
            }
            // Never 0, so Peak is always positive.
            return Math.Max(1e-9, peak);
        }

        /// <summary>Whether every point of the tile's border lies inside the reference cell or within
        /// OutlineTolerance of its outline.</summary>
        public static bool InsideCell(CustomTile tile)
        {
            Vec2[] cell = ReferenceCell(tile.Lattice, tile.CellSize);
            foreach (TileEdge e in tile.Faces.SelectMany(f => f.Loops).SelectMany(l => l.Edges))
                for (int i = 0; i < e.Count; i++)
                {
                    Vec2 p = Flat(e[i]);
                    if (!Inside(cell, p) && DistanceToPolygon(cell, p) > OutlineTolerance) return false;
                }
            return true;
        }

        /// <summary>Whether a face stands against a cell side (Faces), the tile only touches the
        /// outline (Edges), or neither (Apart).</summary>
        public static SolidContact Contact(CustomTile tile)
        {
            bool touches;
            bool faces = WallSides(tile, out touches).Any(s => s >= 0);
            return faces ? SolidContact.Faces : touches ? SolidContact.Edges : SolidContact.Apart;
        }

        public enum SolidContact { Apart, Edges, Faces }

        /// <summary>Which cell side each face stands against (-1 for none): a face whose border points, and
        /// its grid's middle point, all lie on that side and which has height. Also whether any point of
        /// the tile touches the outline.</summary>
        public static int[] WallSides(CustomTile tile, out bool touches)
        {
            Vec2[] cell = ReferenceCell(tile.Lattice, tile.CellSize);
            touches = false;
            int[] sides = new int[tile.Faces.Count];
            for (int f = 0; f < tile.Faces.Count; f++)
            {
                sides[f] = -1;
                TileFace face = tile.Faces[f];
                List<Vec3> pts = face.Loops.SelectMany(l => l.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(i => e[i]))).ToList();
                if (pts.Count == 0) continue;
                // The grid's middle point keeps a face that only borders the side from counting as standing on it.
                if (face.Nu > 0 && face.Nv > 0 && face.Grid?.Length >= 3 * face.Nu * face.Nv)
                    pts.Add(face.At(face.Nu / 2, face.Nv / 2));
                for (int s = 0; s < cell.Length; s++)
                {
                    int onLine = pts.Count(p => DistanceToSegment(Flat(p), cell[s], cell[(s + 1) % cell.Length]) <= OutlineTolerance);
                    if (onLine > 0) touches = true;
                    // A face stands on a side only when all its points lie on that side and it
                    // rises more than OutlineTolerance in Z. A flat face along the outline only
                    // touches it.
                    if (onLine == pts.Count && pts.Max(p => p.Z) - pts.Min(p => p.Z) > OutlineTolerance) { sides[f] = s; break; }
                }
            }
            return sides;
        }

        /// <summary>For an open tile: add flat faces at height 0 that fill the cell where the tile's border
        /// leaves the outline, bounded by the stretches of outline no border edge covers and by the open
        /// border edges. Returns false when the border has no open edges.</summary>
        public static bool AddFloor(CustomTile tile)
        {
            Vec2[] cell = ReferenceCell(tile.Lattice, tile.CellSize);
            int n = cell.Length;
            // Loops are oriented first, so the reversed open edges below run clockwise against the
            // cell's anticlockwise sides.
            foreach (TileFace f in tile.Faces) Orient(f);
            List<(int face, TileEdge edge)> edges = tile.Faces.SelectMany((f, fi) => f.Loops.SelectMany(l => l.Edges).Select(e => (face: fi, edge: e))).ToList();
            // Edges shared with another face are inner seams, not border.
            List<TileEdge> dedup = edges.Where(x => !edges.Any(y => y.face != x.face && SameEdge(x.edge, y.edge))).Select(x => x.edge).ToList();
            int Side(TileEdge e)
            {
                for (int s = 0; s < n; s++)
                {
                    bool on = true;
                    for (int i = 0; i < e.Count && on; i++)
                    {
                        double u = Along(cell, s, Flat(e[i]), out double d);
                        on = d < OutlineTolerance && u > -1e-6 && u < 1 + 1e-6
                          && Math.Abs(e[i].Z) < 0.1;
                    }
                    if (on) return s;
                }
                return -1;
            }
            List<TileEdge> floorEdges = dedup.Where(e => Side(e) < 0).ToList();
            if (floorEdges.Count == 0) return false;
            // The open edges must lie at height 0.
            foreach (TileEdge e in floorEdges)
                for (int i = 0; i < e.Count; i++)
                    if (Math.Abs(e[i].Z) > 0.05)
                        throw new InvalidOperationException(string.Format(
                            "An open tile's border must lie at height 0 where it meets the floor (at X {0:0.##}, Y {1:0.##} mm it is at {2:0.###} mm).",
                            e[i].X, e[i].Y, e[i].Z));
            foreach (TileEdge e in floorEdges)
                for (int i = 0; i < e.Count; i++) e.Points[3 * i + 2] = 0;   // exact zero, off the tolerance band
            List<TileEdge> border = new List<TileEdge>();
            // along each side, the stretches no border edge covers
            for (int i = 0; i < n; i++)
            {
                List<(double lo, double hi)> outs = dedup.Where(e => Side(e) == i)
                    .Select(e => (Math.Min(Along(cell, i, Flat(e[0]), out _), Along(cell, i, Flat(e[e.Count - 1]), out _)),
                                  Math.Max(Along(cell, i, Flat(e[0]), out _), Along(cell, i, Flat(e[e.Count - 1]), out _))))
                    .OrderBy(c => c.lo).ToList();
                double prev = 0;
                Vec2 a = cell[i], d = cell[(i + 1) % n] - a;
                void Emit(double u0, double u1)
                {
                    // Gaps shorter than 1e-6 of a side produce no edge.
                    if (u1 - u0 < 1e-6) return;
                    int m = Math.Max(2, (int)Math.Ceiling((u1 - u0) * 8) + 1);   // same density as in Prepare
                    double[] pts = new double[3 * m];
                    for (int k = 0; k < m; k++)
                    {
                        Vec2 p = a + d * (u0 + (u1 - u0) * k / (m - 1));
                        pts[3 * k] = p.X; pts[3 * k + 1] = p.Y; pts[3 * k + 2] = 0;
                    }
                    border.Add(new TileEdge { Points = pts });
                }
                // prev takes the maximum, so overlapping covered stretches do not emit backward
                // gaps.
                foreach (var o in outs) { Emit(prev, o.lo); prev = Math.Max(prev, o.hi); }
                Emit(prev, 1);
            }
            // The open edges, reversed, close the floor's loops.
            foreach (TileEdge e in floorEdges)
                border.Add(new TileEdge { Points = Reversed(e.Points) });
            List<TileLoop> loops = new List<TileLoop>();
            List<TileEdge> remaining = new List<TileEdge>(border);
            while (remaining.Count > 0)
            {
                TileLoop l = new TileLoop();
                l.Edges.Add(remaining[0]);
                remaining.RemoveAt(0);
                // Chains edges end to start within 1e-6 until the loop returns to its first point;
                // the guard caps it at 10000 steps.
                for (int guard = 0; guard < 10000; guard++)
                {
                    TileEdge last = l.Edges[l.Edges.Count - 1];
                    var tail = last[last.Count - 1];
                    if ((tail - l.Edges[0][0]).Length < 1e-6) break;
                    int next = remaining.FindIndex(x => (x[0] - tail).Length < 1e-6);
                    if (next < 0) throw new InvalidOperationException(string.Format(
                        "The open tile's border does not close (it stops near X {0:0.##}, Y {1:0.##} mm): its faces must form one closed shape, at height 0 where they meet the floor.", tail.X, tail.Y));
                    l.Edges.Add(remaining[next]);
                    remaining.RemoveAt(next);
                }
                loops.Add(l);
            }
            // Anticlockwise loops are outer borders, clockwise ones holes.
            List<TileLoop> outer = loops.Where(l => SignedArea(l) > 0).ToList();
            List<TileLoop> holes = loops.Where(l => SignedArea(l) <= 0).ToList();
            // Without an anticlockwise loop there is no floor area to fill.
            if (outer.Count == 0) throw new InvalidOperationException("The open tile covers its whole cell: it is not open (model it to the cell outline).");
            // One flat 13 x 13 grid over the cell's bounding box, slightly enlarged, for each outer loop.
            double minX = cell.Min(c => c.X), maxX = cell.Max(c => c.X), minY = cell.Min(c => c.Y), maxY = cell.Max(c => c.Y);
            // The grid is enlarged by OutlineTolerance·CellSize on each side, so the floor's loops
            // stay inside the grid.
            double expand = OutlineTolerance * tile.CellSize;
            foreach (TileLoop loop in outer)
            {
                TileFace floor = new TileFace { Nu = 13, Nv = 13, Grid = new double[13 * 13 * 3], Floor = true };
                for (int i = 0; i < 13; i++)
                    for (int j = 0; j < 13; j++)
                    {
                        int q = 3 * (i * 13 + j);
                        floor.Grid[q] = minX - expand + (maxX - minX + 2 * expand) * j / 12.0;
                        floor.Grid[q + 1] = minY - expand + (maxY - minY + 2 * expand) * i / 12.0;
                    }
                floor.Loops.Add(loop);
                Vec2[] plan = loop.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => Flat(e[k]))).ToArray();
                // Tests two points of the hole, its first and its middle, since one of them may
                // lie on the outer loop.
                foreach (TileLoop h in holes.Where(h => Inside(plan, Flat(h.Edges[0][0])) || Inside(plan, Flat(h.Edges[0][h.Edges[0].Count / 2]))))
                    floor.Loops.Add(h);
                tile.Faces.Add(floor);
            }
            return true;
        }

        /// <summary>Distance from a 3D point to a finite 3D segment.</summary>
        private static double DistanceToSegment(Vec3 p, Vec3 a, Vec3 b)
        {
            Vec3 d = b - a;
            double l2 = d.Dot(d), t = l2 < 1e-30 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(d) / l2));
            return (p - (a + d * t)).Length;
        }

        /// <summary>Distance from a 2D point to a finite 2D segment.</summary>
        private static double DistanceToSegment(Vec2 p, Vec2 a, Vec2 b)
        {
            Vec2 d = b - a;
            double t = Math.Max(0, Math.Min(1, ((p - a).X * d.X + (p - a).Y * d.Y) / (d.X * d.X + d.Y * d.Y)));
            return (p - (a + d * t)).Length;
        }

        /// <summary>Even–odd test, in the order the polygon's points are given.</summary>
        private static bool Inside(Vec2[] poly, Vec2 p)
        {
            bool r = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) r = !r;
            return r;
        }

        private static Vec2 Flat(Vec3 p) => new Vec2(p.X, p.Y);

        /// <summary>Split every face with holes along horizontal lines until each face has a single loop.
        /// zAt gives a face's height at (x, y) where it is known; sample is the spacing of the points on
        /// the new cut edges.</summary>
        public static void SplitHoles(CustomTile tile, Func<TileFace, double, double, double?> zAt, double sample)
        {
            foreach (TileFace f in tile.Faces) Orient(f);
            // Each pass splits one face; more than 200 passes throws.
            for (int guard = 0; guard < 200; guard++)
            {
                int k = tile.Faces.FindIndex(f => f.Loops.Count > 1);
                if (k < 0) return;
                TileFace face = tile.Faces[k];
                double y0 = CutLine(face); // the cut runs along X at y = y0
                // Split every edge segment that crosses the cut line, so the loops meet it only at vertices.
                for (int guard2 = 0; guard2 < 1000; guard2++)
                {
                    var bad = face.Loops.SelectMany(l => l.Edges).SelectMany(e => Enumerable.Range(0, e.Count - 1).Select(i => (e, i)))
                        .Where(c => { Vec3 r = c.e[c.i], s = c.e[c.i + 1];
                            // Segments touching the line within 1e-9 are skipped; only strict
                            // crossings are split, so afterwards loops meet the line only at
                            // vertices.
                            return Math.Abs(r.Y - y0) > 1e-9 && Math.Abs(s.Y - y0) > 1e-9 && (r.Y > y0) != (s.Y > y0); })
                        .FirstOrDefault();
                    if (bad.e == null) break;
                    Vec3 a = bad.e[bad.i], b = bad.e[bad.i + 1];
                    Vec3 x = a + (b - a) * ((y0 - a.Y) / (b.Y - a.Y));
                    SplitEverywhere(tile, bad.e, bad.i, new Vec3(x.X, y0, x.Z));
                }
                List<TileFace> parts = SplitFace(face, y0, zAt, sample);
                tile.Faces.RemoveAt(k);
                tile.Faces.InsertRange(k, parts);
            }
            // Reached only after 200 passes without every face having a single loop.
            throw new InvalidOperationException("A tile face has too many holes to split.");
        }

        /// <summary>Split the single-loop faces chosen by which along the line x = x0 (moved slightly off
        /// every vertex X), by swapping X and Y around a horizontal split.</summary>
        public static void SplitAcross(CustomTile tile, Func<TileFace, bool> which, double x0, Func<TileFace, double, double, double?> zAt, double sample)
        {
            HashSet<TileFace> targets = new HashSet<TileFace>(tile.Faces.Where(f => f.Loops.Count == 1 && which(f)));
            if (targets.Count == 0) return;
            double[] xs = tile.Faces.SelectMany(f => f.Loops).SelectMany(l => l.Edges)
                .SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k].X)).OrderBy(v => v).ToArray();
            double Clearance(double x)
            {
                int i = Array.BinarySearch(xs, x);
                if (i < 0) i = ~i;
                return Math.Min(i < xs.Length ? xs[i] - x : double.MaxValue, i > 0 ? x - xs[i - 1] : double.MaxValue);
            }
            // Tries x0 + 0.0037, then x0 - 0.0037, then x0 + 0.0074, and so on: the steps
            // alternate in sign and grow, so the line moves ever further from its start on both
            // sides until it clears every vertex X by 0.001.
            for (int d = 0; d < 400 && Clearance(x0) < 0.001; d++)
                x0 += (d % 2 == 0 ? 1 : -1) * (d + 1) * 0.0037;
            void SwapXY()
            {
                HashSet<double[]> arrays = new HashSet<double[]>(ReferenceEqualityComparer.Instance);
                foreach (TileFace f in tile.Faces)
                {
                    arrays.Add(f.Grid);
                    foreach (TileEdge e in f.Loops.SelectMany(l => l.Edges)) arrays.Add(e.Points);
                }
                foreach (double[] a in arrays)
                    for (int i = 0; i + 2 < a.Length; i += 3) { double t = a[i]; a[i] = a[i + 1]; a[i + 1] = t; }
            }
            // Swapping X and Y lets the horizontal-cut machinery (y = x0) cut along x = x0. It
            // also mirrors every loop, so orientation is recomputed after each swap.
            SwapXY();
            try
            {
                foreach (TileFace f in tile.Faces) Orient(f);
                foreach (TileFace face in targets)
                {
                    for (int guard = 0; guard < 1000; guard++)
                    {
                        var bad = face.Loops.SelectMany(l => l.Edges).SelectMany(e => Enumerable.Range(0, e.Count - 1).Select(i => (e, i)))
                            .Where(c => { Vec3 r = c.e[c.i], s = c.e[c.i + 1];
                                return Math.Abs(r.Y - x0) > 1e-9 && Math.Abs(s.Y - x0) > 1e-9 && (r.Y > x0) != (s.Y > x0); })
                            .FirstOrDefault();
                        if (bad.e == null) break;
                        Vec3 a = bad.e[bad.i], b = bad.e[bad.i + 1];
                        Vec3 x = a + (b - a) * ((x0 - a.Y) / (b.Y - a.Y));
                        SplitEverywhere(tile, bad.e, bad.i, new Vec3(x.X, x0, x.Z));
                    }
                    // SplitFace works in swapped coordinates, so its (x, y) are handed back to zAt
                    // as (y, x).
                    List<TileFace> parts = SplitFace(face, x0, (f, u, v) => zAt(f, v, u), sample);
                    int k = tile.Faces.IndexOf(face);
                    tile.Faces.RemoveAt(k);
                    tile.Faces.InsertRange(k, parts);
                }
            }
            finally
            {
                SwapXY();
                foreach (TileFace f in tile.Faces) Orient(f);
            }
        }

        /// <summary>Make each face's outer loop anticlockwise (positive area) and its holes clockwise.</summary>
        private static void Orient(TileFace f)
        {
            for (int i = 0; i < f.Loops.Count; i++)
            {
                double a = SignedArea(f.Loops[i]);
                // Loop 0 is the outer loop and must have positive area; every later loop is a hole
                // and must have non-positive area.
                if ((i == 0) != (a > 0))
                    Reverse(f.Loops[i]);
            }
        }

        private static double SignedArea(TileLoop loop)
        {
            // Each edge's last point is skipped because the next edge starts there; the polygon
            // closes through the modulo below.
            List<Vec2> p = loop.Edges.SelectMany(e => Enumerable.Range(0, e.Count - 1).Select(k => Flat(e[k]))).ToList(); // edges chain end-to-end, last == first
            double a = 0;
            for (int i = 0; i < p.Count; i++) a += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
            return a / 2;
        }

        private static void Reverse(TileLoop loop)
        {
            loop.Edges.Reverse();
            foreach (TileEdge e in loop.Edges) e.Points = Reversed(e.Points);
        }

        private static double[] Reversed(double[] pts)
        {
            int count = pts.Length / 3;
            double[] r = new double[pts.Length];
            for (int j = 0; j < count; j++) Array.Copy(pts, 3 * j, r, 3 * (count - 1 - j), 3);
            return r;
        }

        /// <summary>Height of the horizontal cut line for a face with holes: within the first hole's Y range,
        /// as far as possible (up to 0.001) from every vertex height, preferring a line that clears the
        /// other holes, and near the middle of the range.</summary>
        private static double CutLine(TileFace face)
        {
            List<Vec3> hole = face.Loops[1].Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k])).ToList();
            double minY = hole.Min(p => p.Y), maxY = hole.Max(p => p.Y);
            List<double> oy = face.Loops.SelectMany(l => l.Edges).SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k].Y)).ToList();
            var holes = face.Loops.Skip(2).Select(l => (minY: l.Edges.Min(e => Enumerable.Range(0, e.Count).Min(k => e[k].Y)),
                                                        maxY: l.Edges.Max(e => Enumerable.Range(0, e.Count).Max(k => e[k].Y)))).ToList();
            double mid = (minY + maxY) / 2;
            double best = double.MinValue;
            double[] ys = oy.OrderBy(v => v).ToArray();
            for (int g = 1; g < 40; g++)
            {
                // The fraction f runs 0.5, 0.5123, 0.4877, 0.5246, ..., moving outward from the
                // middle of the hole's Y range.
                double f = 0.5 + (g % 2 == 0 ? 1 : -1) * (g / 2) * 0.0123;
                if (f <= 0.05 || f >= 0.95) continue; // keep out of both edges
                double y = minY + (maxY - minY) * f;
                int i = Array.BinarySearch(ys, y);
                if (i < 0) i = ~i;
                // distance to the nearest vertex height
                double safety = Math.Min(i < ys.Length ? ys[i] - y : double.MaxValue,
                                         i > 0 ? y - ys[i - 1] : double.MaxValue);
                bool clear = holes.All(h => y < h.minY || y > h.maxY);
                // Clearing the other holes adds 1 and always outweighs vertex distance, which is
                // capped at 1e-3. The small distance-from-middle term only breaks ties.
                double score = Math.Min(safety, 1e-3) + (clear ? 1 : 0) - Math.Abs(f - 0.5) * 1e-3;
                if (score > best) { best = score; mid = y; }
            }
            return mid;
        }

        /// <summary>Turn the loop's edges so each one starts where the previous one ends.</summary>
        public static void Chain(TileLoop loop)
        {
            double D(Vec3 p, Vec3 q) => (p - q).Length;
            List<TileEdge> edges = loop.Edges;
            if (edges.Count < 2) return;
            Vec3 s0 = edges[0][0], e0 = edges[0][edges[0].Count - 1];
            Vec3 s1 = edges[1][0], e1 = edges[1][edges[1].Count - 1];
            // The first edge is turned so that its end meets the second edge.
            if (Math.Min(D(s0, s1), D(s0, e1)) < Math.Min(D(e0, s1), D(e0, e1)))
                edges[0] = new TileEdge { Points = Reversed(edges[0].Points), Side = edges[0].Side };
            for (int i = 1; i < edges.Count; i++)
            {
                Vec3 end = edges[i - 1][edges[i - 1].Count - 1];
                if (D(edges[i][edges[i].Count - 1], end) < D(edges[i][0], end))
                    edges[i] = new TileEdge { Points = Reversed(edges[i].Points), Side = edges[i].Side };
            }
        }

        /// <summary>Split each two-loop face lying on a surface that is closed in one parameter direction
        /// into two faces, along two cuts half a turn apart, so neither piece wraps around. toModel and
        /// toTile convert between tile and model coordinates; sample is the spacing of the cut points.</summary>
        public static void SplitClosed(CustomTile tile, Func<TileFace, NurbsSurface> surface, Func<Vec3, Vec3> toModel, Func<Vec3, Vec3> toTile, double sample)
        {
            bool Coincide(Vec3 p, Vec3 q) => (p - q).Length < 1e-7;
            for (int fi = 0; fi < tile.Faces.Count; fi++)
            {
                TileFace face = tile.Faces[fi];
                if (face.Loops.Count != 2) continue;
                NurbsSurface ns = surface(face);
                if (ns == null) continue;
                double uMid = (ns.UMin + ns.UMax) / 2, vMid = (ns.VMin + ns.VMax) / 2;
                // Checks closure at two rows, so that a single coincident pair of points (for
                // example a pole) does not count as a seam.
                bool closesU = Coincide(ns.Point(ns.UMin, vMid), ns.Point(ns.UMax, vMid)) && Coincide(ns.Point(ns.UMin, ns.VMin), ns.Point(ns.UMax, ns.VMin));
                // When a surface seems closed in both directions, only U is used.
                bool closesV = !closesU && Coincide(ns.Point(uMid, ns.VMin), ns.Point(uMid, ns.VMax)) && Coincide(ns.Point(ns.UMin, ns.VMin), ns.Point(ns.UMin, ns.VMax));
                if (!closesU && !closesV) continue;
                // a: the parameter around the closed direction, b: the other one
                double a0 = closesU ? ns.UMin : ns.VMin, a1 = closesU ? ns.UMax : ns.VMax, range = a1 - a0;
                double b0 = closesU ? ns.VMin : ns.UMin, b1 = closesU ? ns.VMax : ns.UMax;
                // Cache keyed on exact tile coordinates, so a shared vertex always gets the same
                // parameters and projection runs once per point.
                var known = new Dictionary<(double, double, double), (double, double)>();
                double lastU = double.NaN, lastV = double.NaN;
                Vec3 lastP = default(Vec3);
                double eps = range * 1e-6;
                Vec3 At(double a, double b)
                {
                    while (a > a1) a -= range;
                    while (a < a0) a += range;
                    return closesU ? ns.Point(a, b) : ns.Point(b, a);
                }
                (double a, double b) Param(Vec3 tilePoint)
                {
                    var key = (tilePoint.X, tilePoint.Y, tilePoint.Z);
                    if (known.TryGetValue(key, out (double, double) found)) return found;
                    Vec3 p = toModel(tilePoint);
                    double u = lastU, v = lastV;
                    // Uses the previous parameters as a start for a local projection, unless the
                    // point jumped more than a tenth of the surface size, in which case it
                    // projects globally.
                    if (double.IsNaN(u) || (p - lastP).Length > 0.1 * ns.Size())
                        ns.Project(p, out u, out v);
                    else
                        ns.ProjectNear(p, ref u, ref v, 1e-6);
                    lastU = u; lastV = v; lastP = p;
                    return known[key] = closesU ? (u, v) : (v, u);
                }
                bool Near(Vec3 q, double c) => Math.Abs(Param(q).a - c) < 0.001 * range;
                // every loop must go (almost) all the way around
                if (!face.Loops.All(l => { List<double> span = LoopPoints(l).Select(q => Param(q).a).ToList(); return span.Max() - span.Min() > 0.9 * range; })) continue;
                double ca = a0 + range * 0.25, cb = a0 + range * 0.75;
                List<double> around = face.Loops.SelectMany(LoopPoints).Select(q => Param(q).a).ToList();
                // Moves both cuts together by 1.3% of a turn, at most 20 times, until no loop
                // point sits within 0.01% of a turn of either cut.
                for (int m = 0; m < 20 && around.Any(x => Math.Abs(x - ca) < 0.0001 * range || Math.Abs(x - cb) < 0.0001 * range); m++)
                {
                    ca += range * 0.013;
                    cb += range * 0.013;
                }
                // split the edges where they cross either cut
                foreach (double cut in new[] { ca, cb })
                    for (int r = 0; r < 100; r++)
                    {
                        (TileEdge edge, int seg, Vec3 at)? hit = null;
                        foreach (TileEdge e in face.Loops.SelectMany(l => l.Edges))
                        {
                            for (int v = 0; v + 1 < e.Count && hit == null; v++)
                            {
                                (double pa, double pb) = Param(e[v]);
                                (double qa, double qb) = Param(e[v + 1]);
                                // A jump of more than half a turn between neighbouring points
                                // crosses the seam rather than the cut. Ends already on the cut
                                // need no split.
                                if (Math.Abs(qa - pa) > range / 2 || Math.Abs(pa - cut) < eps * 10 || Math.Abs(qa - cut) < eps * 10 || (pa > cut) == (qa > cut)) continue;
                                // The crossing is interpolated in parameter space and evaluated on
                                // the surface, so the new vertex lies on the face.
                                hit = (e, v, toTile(At(cut, pb + (qb - pb) * ((cut - pa) / (qa - pa)))));
                            }
                            if (hit != null) break;
                        }
                        if (hit == null) break;
                        SplitEverywhere(tile, hit.Value.edge, hit.Value.seg, hit.Value.at);
                    }
                // the loops' runs between the cuts, and the points where they meet each cut
                var fragments = new List<(List<TileEdge> run, Vec3 start, Vec3 end, bool between)>();
                var ends = new Dictionary<double, List<Vec3>> { [ca] = new List<Vec3>(), [cb] = new List<Vec3>() };
                bool chained = true;
                foreach (TileLoop loop in face.Loops)
                {
                    int first = loop.Edges.FindIndex(e => Near(e[0], ca) || Near(e[0], cb));
                    if (first < 0) { chained = false; break; }
                    List<TileEdge> run = new List<TileEdge>();
                    foreach (TileEdge e in loop.Edges.Skip(first).Concat(loop.Edges.Take(first)).ToList())
                    {
                        run.Add(e);
                        Vec3 last = e[e.Count - 1];
                        if (Near(last, ca) || Near(last, cb))
                        {
                            TileEdge middle = run[run.Count / 2];
                            // A run is assigned to the piece between ca and cb by the parameter at
                            // the middle of the run.
                            double mid = Param(middle.Count > 2 ? middle[middle.Count / 2] : (middle[0] + middle[1]) * 0.5).a;
                            fragments.Add((run, run[0][0], last, mid > ca && mid < cb));
                            run = new List<TileEdge>();
                        }
                    }
                    foreach (TileEdge e in loop.Edges)
                        foreach (double cut in new[] { ca, cb })
                            if (Near(e[0], cut)) ends[cut].Add(e[0]);
                }
                // The split needs exactly two crossings per cut, one per loop, and four runs; any
                // other layout leaves the face whole.
                if (!chained || ends[ca].Count != 2 || ends[cb].Count != 2 || fragments.Count != 4) continue;
                TileEdge CutEdge(double c)
                {
                    Vec3 p = ends[c][0], q = ends[c][1];
                    double pb = Param(p).b, qb = Param(q).b;
                    // Points are spaced about sample apart, between 4 and 80 in total; a spacing
                    // below 0.001 is treated as 0.001.
                    int count = Math.Max(4, Math.Min(80, (int)Math.Ceiling((q - p).Length / Math.Max(0.001, sample)) + 1));
                    List<Vec3> pts = new List<Vec3> { p };
                    for (int j = 1; j < count - 1; j++)
                        pts.Add(toTile(At(c, pb + (qb - pb) * j / (count - 1.0))));
                    pts.Add(q);
                    return new TileEdge { Points = Pack(pts) };
                }
                TileEdge cutA = CutEdge(ca), cutB = CutEdge(cb);
                TileFace Piece(bool between, double from, double to)
                {
                    var pieces = fragments.Where(f => f.between == between).Select(f => (run: f.run, start: f.start, end: f.end)).ToList();
                    pieces.Add((new List<TileEdge> { cutA }, cutA[0], cutA[cutA.Count - 1]));
                    pieces.Add((new List<TileEdge> { cutB }, cutB[0], cutB[cutB.Count - 1]));
                    List<TileEdge> edges = new List<TileEdge>(pieces[0].run);
                    Vec3 end = pieces[0].end;
                    pieces.RemoveAt(0);
                    while (pieces.Count > 0)
                    {
                        int h = pieces.FindIndex(x => (x.start - end).Length < 1e-9);
                        if (h >= 0)
                        {
                            edges.AddRange(pieces[h].run);
                            end = pieces[h].end;
                        }
                        else
                        {
                            h = pieces.FindIndex(x => (x.end - end).Length < 1e-9);
                            // Returns null when the runs and cut edges cannot be joined into one
                            // closed loop; the caller then leaves the face unsplit.
                            if (h < 0) return null;
                            edges.AddRange(Enumerable.Reverse(pieces[h].run).Select(e => new TileEdge { Points = Reversed(e.Points), Side = e.Side }));
                            end = pieces[h].start;
                        }
                        pieces.RemoveAt(h);
                    }
                    int nu = face.Nu, nv = face.Nv;
                    double[] grid = new double[3 * nu * nv];
                    for (int i = 0; i < nv; i++)
                        for (int j = 0; j < nu; j++)
                        {
                            double s = closesU ? j / (nu - 1.0) : i / (nv - 1.0);
                            double t = closesU ? i / (nv - 1.0) : j / (nu - 1.0);
                            // The grid spans the piece's own share of the closed direction. At()
                            // wraps parameters past a1 back into range.
                            Vec3 p = toTile(At(from + (to - from) * s, b0 + (b1 - b0) * t));
                            int q = 3 * (i * nu + j);
                            grid[q] = p.X; grid[q + 1] = p.Y; grid[q + 2] = p.Z;
                        }
                    return new TileFace { Nu = nu, Nv = nv, Grid = grid, Loops = { new TileLoop { Edges = edges } } };
                }
                // The outer piece runs from cb past the seam to ca + range; At() wraps this back
                // into range.
                TileFace inner = Piece(true, ca, cb), outer = Piece(false, cb, ca + range);
                if (inner == null || outer == null) continue;
                tile.Faces[fi] = inner;
                tile.Faces.Insert(fi + 1, outer);
                // Skips the piece just inserted.
                fi++;
            }
        }

        private static void SplitEverywhere(CustomTile tile, TileEdge edge, int seg, Vec3 x)
        {
            double[] a = edge.Points, b = Reversed(a);
            foreach (TileLoop l in tile.Faces.SelectMany(f => f.Loops))
                for (int k = 0; k < l.Edges.Count; k++)
                {
                    TileEdge e = l.Edges[k];
                    // A neighbouring face may hold the same border as a reversed copy. Splitting
                    // both keeps their shared vertices in step.
                    bool fwd = Same(e.Points, a), bwd = !fwd && Same(e.Points, b);
                    if (!fwd && !bwd) continue;
                    // Index of the same segment counted from the other end of a reversed copy. For
                    // example, with n = 5 points and seg = 1, the segment is 2 in the reversed
                    // edge.
                    int n = e.Count, s2 = fwd ? seg : n - 2 - seg;
                    List<Vec3> first = Enumerable.Range(0, s2 + 1).Select(i => e[i]).Concat(new[] { x }).ToList();
                    List<Vec3> rest = new[] { x }.Concat(Enumerable.Range(s2 + 1, n - s2 - 1).Select(i => e[i])).ToList();
                    l.Edges[k] = new TileEdge { Points = Pack(first), Side = e.Side };
                    l.Edges.Insert(k + 1, new TileEdge { Points = Pack(rest), Side = e.Side });
                    // Skips the piece just inserted so it is not matched and split again.
                    k++;
                }
        }

        private static bool Same(double[] a, double[] b) => a.Length == b.Length && a.SequenceEqual(b);

        private static double[] Pack(IEnumerable<Vec3> pts) => pts.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();

        /// <summary>Split a face with holes on the horizontal line y = y0, where its loops meet the line
        /// only at vertices: the loops' runs above and below the line are joined by new cut edges along
        /// it into faces without holes; loops the line misses go to the piece that contains them.</summary>
        private static List<TileFace> SplitFace(TileFace face, double y0, Func<TileFace, double, double, double?> zAt, double sample)
        {
            bool OnCut(Vec3 p) => Math.Abs(p.Y - y0) < 1e-9;
            List<(List<TileEdge> run, Vec3 start, Vec3 end, bool above)> runs = new List<(List<TileEdge>, Vec3, Vec3, bool)>();
            List<TileLoop> holes = new List<TileLoop>();
            foreach (TileLoop l in face.Loops)
            {
                int first = l.Edges.FindIndex(e => OnCut(e[0]));
                if (first < 0) { holes.Add(l); continue; } // untouched loop: goes to the piece it lies in
                // Walk the loop from an edge that starts on the line.
                List<TileEdge> order = l.Edges.Skip(first).Concat(l.Edges.Take(first)).ToList();
                List<TileEdge> cur = new List<TileEdge>();
                foreach (TileEdge e in order)
                {
                    cur.Add(e);
                    if (OnCut(e[e.Count - 1]))
                    {
                        Vec3 mid = cur[0].Count > 2 ? cur[0][cur[0].Count / 2] : (cur[0][0] + cur[0][1]) * 0.5;
                        runs.Add((cur, cur[0][0], e[e.Count - 1], mid.Y > y0));
                        cur = new List<TileEdge>();
                    }
                }
            }
            // Crossing points are deduplicated by X rounded to 9 decimals and sorted. Along the
            // line, consecutive pairs then bound the stretches that lie inside the face.
            List<Vec3> xs = runs.SelectMany(f => new[] { f.start, f.end }).GroupBy(p => Math.Round(p.X, 9)).Select(g => g.First()).OrderBy(p => p.X).ToList();
            if (xs.Count % 2 != 0) throw new InvalidOperationException("Could not split a tile face at its hole (an odd number of crossings).");
            // A cut edge between each pair of crossings, on the surface where zAt knows its height,
            // straight between the crossings otherwise.
            var cuts = new Dictionary<double, (Vec3 other, TileEdge sketch)>();
            for (int p = 0; p + 1 < xs.Count; p += 2)
            {
                Vec3 a = xs[p], b = xs[p + 1];
                int segs = Math.Max(2, (int)Math.Ceiling((b.X - a.X) / sample) + 1);
                List<Vec3> pts = Enumerable.Range(0, segs).Select(k =>
                {
                    if (k == 0) return a;
                    if (k == segs - 1) return b;
                    double x = a.X + (b.X - a.X) * k / (segs - 1);
                    if (zAt(face, x, y0) is double z) return new Vec3(x, y0, z);
                    return new Vec3(x, y0, a.Z + (b.Z - a.Z) * k / (segs - 1));
                }).ToList();
                var sketch = new TileEdge { Points = Pack(pts) };
                // Both directions are stored, so the walk can cross a cut from either end.
                cuts[Math.Round(a.X, 9)] = (b, sketch);
                cuts[Math.Round(b.X, 9)] = (a, new TileEdge { Points = Reversed(sketch.Points) });
            }
            List<TileFace> ret = new List<TileFace>();
            foreach (bool above in new[] { true, false })
            {
                List<(List<TileEdge> run, Vec3 s, Vec3 e, bool)> rem = runs.Where(f => f.above == above).ToList();
                while (rem.Count > 0)
                {
                    var start = rem[0]; rem.RemoveAt(0);
                    TileLoop l = new TileLoop { Edges = new List<TileEdge>(start.run) };
                    Vec3 end = start.e;
                    for (int guard = 0; guard < 1000; guard++)
                    {
                        // Every run end lies on a crossing, so this key always exists once the
                        // crossing count is even.
                        var (other, sketch) = cuts[Math.Round(end.X, 9)];
                        l.Edges.Add(sketch);
                        // The loop is closed when the cut leads back to the X where its first run
                        // started.
                        if (Math.Abs(other.X - start.s.X) < 1e-9) break;
                        int n = rem.FindIndex(f => Math.Abs(f.s.X - other.X) < 1e-9);
                        if (n < 0) throw new InvalidOperationException("Could not split a tile face at its hole (the pieces do not close).");
                        l.Edges.AddRange(rem[n].run);
                        end = rem[n].e; rem.RemoveAt(n);
                    }
                    // All pieces share the original face's grid array.
                    ret.Add(new TileFace { Nu = face.Nu, Nv = face.Nv, Grid = face.Grid, Floor = face.Floor, Loops = new List<TileLoop> { l } });
                }
            }
            // Holes the line did not touch go to the piece that contains them (the first piece otherwise).
            foreach (TileLoop h in holes.Where(h => !ReferenceEquals(h, face.Loops[0])))
            {
                Vec2 c = Flat(h.Edges[0][0]);
                (ret.FirstOrDefault(p => Inside(p.Loops[0].Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => Flat(e[k]))).ToArray(), c)) ?? ret[0]).Loops.Add(h);
            }
            return ret;
        }

        /// <summary>Whether two border edges are the same piece of border (either direction): the same
        /// points, or the same ends with the first edge's middle point on the second.</summary>
        internal static bool SameEdge(TileEdge a, TileEdge b)
        {
            // Exact point equality in either direction is checked first.
            if (Same(a.Points, b.Points) || Same(a.Points, Reversed(b.Points))) return true;
            Vec3 aStart = a[0], aEnd = a[a.Count - 1], mid = a[a.Count / 2];
            Vec3 bStart = b[0], bEnd = b[b.Count - 1];
            bool sameEnds = ((aStart - bStart).Length < 1e-6 && (aEnd - bEnd).Length < 1e-6)
                         || ((aStart - bEnd).Length < 1e-6 && (aEnd - bStart).Length < 1e-6);
            // Besides equal ends, the middle point of a must lie on b (on a vertex or a segment),
            // so two different paths between the same ends do not match.
            return sameEnds && Enumerable.Range(0, b.Count).Any(k =>
                (b[k] - mid).Length < 1e-6 || k + 1 < b.Count && DistanceToSegment(mid, b[k], b[k + 1]) < 1e-6);
        }

        /// <summary>All points of a loop, edge by edge.</summary>
        internal static IEnumerable<Vec3> LoopPoints(TileLoop l)
            => l.Edges.SelectMany(e => Enumerable.Range(0, e.Count).Select(k => e[k]));
    }
}
