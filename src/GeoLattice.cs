/*
 * Builds a watertight mesh of polygonal cells that covers a rectangular selection, choosing a
 * square, diamond, strip, triangle, hexagon, Voronoi or radial layout from the settings.
 * Generators work in an unrotated local frame and hand each polygon to AddCell, which turns its
 * corners into shared vertex indices through a dictionary keyed on rounded local coordinates and
 * maps positions into final space with _toMapping. Radial layouts first build a list of Ring point
 * sets, then stitch each pair of neighbouring rings into cells; the Bricks pattern passes its
 * per-ring angle lists through the _bands field. After generation, cells whose bounding box misses
 * the selection are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The lattice underneath: cells as lists of vertex indices into a shared vertex
    /// pool, so neighbours stitch exactly and the mesh is watertight by construction.
    /// </summary>
    public sealed class GeoLattice
    {
        /// <summary>
        /// Works in three stages: set up the local frame and its mapping, size a padded local box
        /// from the selection, then run one generator and drop the cells that fall outside the
        /// selection.
        /// </summary>
        public static GeoLattice Build(GeoSettings s, Vec2 min, Vec2 max,
                                       double period = 0, FaceOutline outline = null)
        {
            // The 0.05 floor keeps the cell-count estimate finite. A stretch of zero or less falls
            // back to 1 so that ToLocal never divides by zero.
            double c = Math.Max(0.05, s.CellSize);   // cell size
            double stretch = s.Stretch > 0 ? s.Stretch : 1;
            double rot = s.Rotation * Math.PI / 180;
            Vec2 offset = new Vec2(s.OffsetX, s.OffsetY);

            var lat = new GeoLattice();
            // Scale Y by stretch, rotate, then add the offset; ToLocal below undoes these steps in
            // reverse order.
            lat._toMapping = p => new Vec2(p.X, p.Y * stretch).Rotated(rot) + offset;
            lat.StepX = new Vec2(c, 0).Rotated(rot);
            lat.StepY = new Vec2(0, c * stretch).Rotated(rot);

            // cover the selection: rotate its corners back and add a two-cell margin
            Vec2 ToLocal(Vec2 p) { Vec2 r = (p - offset).Rotated(-rot); return new Vec2(r.X, r.Y / stretch); }
            // Under rotation the selection becomes a tilted rectangle in local space, so its four
            // corners set the local bounding box. A 10×10 box at 45° spans about 14.14 in each
            // local direction.
            Vec2[] corners = new[] { min, new Vec2(max.X, min.Y), max, new Vec2(min.X, max.Y) }
                                 .Select(ToLocal).ToArray();
            double x0 = corners.Min(p => p.X) - 2 * c, x1 = corners.Max(p => p.X) + 2 * c;
            double y0 = corners.Min(p => p.Y) - 2 * c, y1 = corners.Max(p => p.Y) + 2 * c;

            // Estimates square cells over the padded box before any work is done. For a 96-wide
            // square selection with c = 0.05: (96.2/0.05 + 2)² ≈ 3.7 million, which throws.
            long count = (long)((x1 - x0) / c + 2) * (long)((y1 - y0) / c + 2);
            if (count > 2_000_000)
                throw new InvalidOperationException($"Too many cells ({count:N0}): increase the cell size.");

            if (s.IsRadial)
            {
                // Radial layouts are centred on the local origin, which is the offset point, so
                // the farthest selection corner sets how far the rings must reach.
                double reach = corners.Max(p => p.Length) + 2 * c;
                // fit to the outline, not the scan box: median radius of the outer loop
                Vec2[] outer = outline == null || outline.IsEmpty ? null
                    : outline.Loops.OrderByDescending(l => Math.Abs(GeoClip.SignedArea(l))).First();
                // The outer loop is taken as the one with the largest absolute signed area, so its
                // winding direction does not matter.
                if (outer != null)
                {
                    var radii = outer.Select(ToLocal).Select(p => p.Length)
                                     .OrderBy(x => x).ToArray();
                    // Takes the middle sorted radius, which is the upper median when the count is
                    // even, so a few far or near outline points do not move the result.
                    lat.OutlineRadius = radii[radii.Length / 2];
                }
                lat.Radial(s, c, reach);
                lat.Cells.RemoveAll(c0 => !InRange(c0.Corners, lat.Vertices, min, max));
                return lat;
            }

            switch (s.Lattice)
            {
                case GeoLatticeType.Square: lat.Squares(c, 0, x0, x1, y0, y1); break;
                // Squares of side c/√2 turned 45° have a diagonal of c.
                case GeoLatticeType.Diamond: lat.Squares(c / Math.Sqrt(2), Math.PI / 4, x0, x1, y0, y1); break;
                case GeoLatticeType.Triangle: lat.Triangles(c, x0, x1, y0, y1); break;
                case GeoLatticeType.Strips: lat.Strips(c, s.ChunkLength > 0 ? s.ChunkLength : 4 * c, x0, x1, y0, y1); break;
                case GeoLatticeType.Voronoi:
                    // a cell map stretches with the taper — or a chunk band locks the
                    // periodic run to INTEGER cells so it tiles around the circumference
                    if (outline?.Scale != null && !outline.IsEmpty)
                    {
                        // SizeFollowsRadius is a percentage clamped to 0..1. The local size is
                        // c·scale^(follow−1): with follow 1 every cell has size c, and with follow
                        // 0 and scale 0.5 the size is 2c. Scale is floored at 0.001 so the power
                        // stays finite.
                        double follow = Math.Max(0, Math.Min(1, s.SizeFollowsRadius / 100.0));
                        // The identity mapping leaves stretch and rotation unused here, so the
                        // bounds are given in final coordinates and the offset goes to Graded
                        // instead.
                        lat._toMapping = p => p;   // graded cells are flat: no stretch
                        lat.StepX = new Vec2(c, 0);
                        lat.StepY = new Vec2(0, c);
                        foreach (var seed in VoronoiCells.Graded(
                            y => c * Math.Pow(Math.Max(0.001, outline.Scale.At(y)), follow - 1),
                            s.Randomness, s.Seed, min.X - 2 * c, max.X + 2 * c, min.Y - 2 * c, max.Y + 2 * c,
                            period, offset))
                            lat.AddCell(seed.Corners, seed.I, seed.J);
                    }
                    else
                    {
                        // Rounds the period to a whole number of cells, at least 1, or 0 when
                        // there is no period. For example, period 31.4 with c = 2 gives 16.
                        int cellsPerPeriod = period > 0
                            ? Math.Max(1, (int)Math.Round(period / c)) : 0;
                        foreach (var seed in VoronoiCells.Generate(c, s.Randomness, s.Seed,
                                                                   x0, x1, y0, y1, cellsPerPeriod))
                            lat.AddCell(seed.Corners, seed.I, seed.J);
                    }
                    break;
                default: lat.Hexagons(c, x0, x1, y0, y1); break;
            }

            // Keeps every cell whose bounding box touches the selection, so cells that straddle
            // its edge stay whole.
            lat.Cells.RemoveAll(cell => !InRange(cell.Corners, lat.Vertices, min, max));
            return lat;
        }

        // All geometry is generated in UNROTATED local space; the vertices are mapped
        // (scale then rotate) as they enter the lattice, so a cell's flags and seed —
        // which depend only on its integer address — never change with the angle.
        Func<Vec2, Vec2> _toMapping = p => p;
        public Vec2 StepX, StepY;   // the two lattice directions in final-space units
        internal double OutlineRadius;   // where the outer loop actually sits, for rings

        /// <summary>
        /// Positions are already mapped to final space, and a vertex's index never changes once it
        /// is added.
        /// </summary>
        public readonly List<Vec2> Vertices = new List<Vec2>();
        public readonly List<GeoCell> Cells = new List<GeoCell>();
        /// <summary>
        /// Set only by the radial fitting branches, to describe the fit; otherwise it stays null.
        /// </summary>
        public string Note;
        /// <summary>
        /// Maps quantized local coordinates to vertex indices and is filled only by Vertex.
        /// </summary>
        private readonly Dictionary<(long, long), int> _keys = new Dictionary<(long, long), int>();

        /// <summary>Add a vertex (in unrotated local space), or return the existing index.</summary>
        private int Vertex(Vec2 local)
        {
            // Rounds to 1e-5 in local space, so 1.000004 and 0.999996 both give the key 100000.
            // Corners that neighbouring cells compute separately therefore merge into a single
            // vertex, whatever the rotation.
            var key = ((long)Math.Round(local.X * 100000), (long)Math.Round(local.Y * 100000));
            if (_keys.TryGetValue(key, out int i)) return i;
            Vertices.Add(_toMapping(local));
            _keys[key] = Vertices.Count - 1;
            return Vertices.Count - 1;
        }

        /// <summary>
        /// Each cell's Rank depends only on (i, j), so two cells at the same address get the same
        /// Rank.
        /// </summary>
        internal void AddCell(Vec2[] local, int i, int j, bool flipped = false)
        {
            int[] indices = local.Select(Vertex).ToArray();
            // The centre is the plain average of the corners, taken in local space and then
            // mapped.
            Vec2 centre = local.Aggregate(new Vec2(0, 0), (a, b) => a + b) * (1.0 / local.Length);
            // Rank is the fractional part, in [0, 1). At (0,0) it is 0.5; at (1,0) it is
            // 0.2548776662466927.
            double rank = 0.5 + i * 0.7548776662466927 + j * 0.5698402909980532;
            Cells.Add(new GeoCell { Corners = indices, Center = _toMapping(centre),
                Rank = rank - Math.Floor(rank), Flipped = flipped });
        }

        private void Squares(double a, double phi, double x0, double x1, double y0, double y1)
        {
            // The padded box is rotated by −phi into the grid's own frame, so the index ranges
            // below cover it fully.
            Vec2[] R = new[] { new Vec2(x0, y0), new Vec2(x1, y0), new Vec2(x1, y1), new Vec2(x0, y1) }
                       .Select(p => p.Rotated(-phi)).ToArray();
            int i0 = (int)Math.Floor(R.Min(p => p.X) / a), i1 = (int)Math.Ceiling(R.Max(p => p.X) / a);
            int j0 = (int)Math.Floor(R.Min(p => p.Y) / a), j1 = (int)Math.Ceiling(R.Max(p => p.Y) / a);
            for (int j = j0; j < j1; j++)
                for (int i = i0; i < i1; i++)
                    AddCell(new[] { U(i, j), U(i + 1, j), U(i + 1, j + 1), U(i, j + 1) },
                            i, j);
            Vec2 U(int i, int j) => new Vec2(i * a, j * a).Rotated(phi);   // back to final space

        }

        /// <summary>
        /// Rows are c high and cut into chunks along X; each chunk is at least c/4 so a tiny
        /// ChunkLength cannot explode the cell count.
        /// </summary>
        private void Strips(double c, double chunk, double x0, double x1, double y0, double y1)
        {
            chunk = Math.Max(c * 0.25, chunk);
            int i0 = (int)Math.Floor(x0 / chunk), i1 = (int)Math.Ceiling(x1 / chunk);
            int j0 = (int)Math.Floor(y0 / c), j1 = (int)Math.Ceiling(y1 / c);
            for (int j = j0; j < j1; j++)
                for (int i = i0; i < i1; i++)
                    AddCell(new[] { new Vec2(i * chunk, j * c), new Vec2((i + 1) * chunk, j * c),
                        new Vec2((i + 1) * chunk, (j + 1) * c), new Vec2(i * chunk, (j + 1) * c) },
                        i, j);
        }

        private void Triangles(double c, double x0, double x1, double y0, double y1)
        {
            double rh = c * Math.Sqrt(3) / 2;
            // Odd rows shift by c/2. The (j % 2 + 2) % 2 form makes a negative j such as −1 count
            // as odd, because C# % keeps the sign of j.
            Vec2 V(int i, int j) => new Vec2(i * c + ((j % 2 + 2) % 2 == 1 ? c / 2 : 0), j * rh);
            int j0 = (int)Math.Floor(y0 / rh); int j1 = (int)Math.Ceiling(y1 / rh);
            // One extra column on each side covers the half-cell shift of odd rows.
            int i0 = (int)Math.Floor(x0 / c) - 1; int i1 = (int)Math.Ceiling(x1 / c) + 1;
            for (int j = j0; j < j1; j++)
                for (int i = i0; i < i1; i++)
                {
                    // Each row pass adds one upward and one downward triangle, at addresses 2i and
                    // 2i+1 so that each has its own rank. Flipped marks the downward ones: in an
                    // even row the second triangle has its base on row j+1 and its apex at (i+1)c
                    // on row j.
                    if ((j % 2 + 2) % 2 == 0)
                    {
                        AddCell(new[] { V(i, j), V(i + 1, j), V(i, j + 1) }, 2 * i, j);
                        AddCell(new[] { V(i + 1, j), V(i + 1, j + 1), V(i, j + 1) }, 2 * i + 1, j, flipped: true);
                    }
                    else
                    {
                        // In odd rows V(i,j) sits at ic + c/2, so this triangle's base runs from
                        // ic to (i+1)c on the row above, with its apex below.
                        AddCell(new[] { V(i, j), V(i + 1, j + 1), V(i, j + 1) }, 2 * i, j, flipped: true);
                        AddCell(new[] { V(i, j), V(i + 1, j), V(i + 1, j + 1) }, 2 * i + 1, j, flipped: false);
                    }
                }
        }

        private void Hexagons(double c, double x0, double x1, double y0, double y1)
        {
            double rh = c * Math.Sqrt(3) / 2;   // row spacing
            // With this corner distance the width across flats is 2·(c/√3)·(√3/2) = c, which
            // equals the centre spacing within a row.
            double circum = c / Math.Sqrt(3);   // centre to corner
            int j0 = (int)Math.Floor(y0 / rh) - 1, j1 = (int)Math.Ceiling(y1 / rh) + 1;
            for (int j = j0; j <= j1; j++)
            {
                // Shears each row by half a cell, so the column range is worked out again for each
                // row to keep it over [x0, x1].
                double xOff = j * c / 2;
                int i0 = (int)Math.Floor((x0 - xOff) / c) - 1, i1 = (int)Math.Ceiling((x1 - xOff) / c) + 1;
                for (int i = i0; i <= i1; i++)
                {
                    var centre = new Vec2(i * c + xOff, j * rh);
                    var corners = Enumerable.Range(0, 6).Select(k =>
                        { double t = Math.PI / 2 + k * Math.PI / 3 - Math.PI / 3;   // pointy top
                          return centre + new Vec2(circum * Math.Cos(t), circum * Math.Sin(t)); })
                        .ToArray();
                    AddCell(corners, i, j);
                }
            }
        }

        // ------------------------------------------------------------ rings

        private sealed class Ring
        {
            public double R;
            public double[] A;   // angles, sorted ascending, over [0, 2π)
            /// <summary>
            /// Points can lie off radius R when the second constructor is given per-point radii.
            /// </summary>
            public Vec2[] P;
            public Ring(double r, IEnumerable<double> angles) : this(r, angles.Select(a => (a, r))) { }
            public Ring(double r, IEnumerable<(double a, double r)> points)
            {
                R = r;
                var sorted = points.OrderBy(p => p.a).ToArray();
                A = sorted.Select(p => p.a).ToArray();
                P = sorted.Select(p => new Vec2(p.r * Math.Cos(p.a), p.r * Math.Sin(p.a))).ToArray();
            }
            /// <summary>Points whose angle lies in [lo, hi], in angle order.</summary>
            public IEnumerable<Vec2> Between(double lo, double hi)
            {
                // Wraps each angle into [lo, lo + 2π) and keeps it when it is at most hi. The 1e-9
                // tolerance includes both ends, so a point on a cut belongs to both neighbouring
                // sectors. With lo = 6.0 and hi = 6.5, an angle of 0.1 becomes 6.383 and is kept.
                var found = new List<(double a, Vec2 p)>();
                for (int i = 0; i < A.Length; i++)
                {
                    double a = A[i];
                    while (a < lo - 1e-9) a += 2 * Math.PI;
                    while (a >= lo - 1e-9 + 2 * Math.PI) a -= 2 * Math.PI;
                    if (a <= hi + 1e-9) found.Add((a, P[i]));
                }
                return found.OrderBy(t => t.a).Select(t => t.p);
            }
        }

        private sealed class AngleEq : IEqualityComparer<double>
        {
            /// <summary>
            /// Treats two angles as equal when they differ by a multiple of 2π, within 1e-9.
            /// </summary>
            public bool Equals(double x, double y) =>
                Math.Abs(Math.IEEERemainder(x - y, 2 * Math.PI)) < 1e-9;
            /// <summary>
            /// A constant hash puts every value in one bucket, so 0 and 2π hash alike and Equals
            /// alone decides.
            /// </summary>
            public int GetHashCode(double x) => 0;
        }

        private void Radial(GeoSettings s, double c, double reach)
        {
            if (s.Lattice == GeoLatticeType.Sunflower)
            {
                foreach (var seed in VoronoiCells.Sunflower(c, reach))
                    AddCell(seed.Corners, seed.I, seed.J);
                return;
            }

            // Triangles offsets each ring by half a spacing —
            // without it, ring spacing must equal the cell height 0.866·c (ringSpacing=0 applies this).
            GeoRingPattern pattern = s.RingPattern;
            int sym = Math.Max(1, s.RingSymmetry);     // count period: 1 = any
            // Rounds to the nearest multiple of sym, with at least sym and at least 3 cells. With
            // am = 13.4 and sym = 4 it gives 12; with am = 1 and sym = 1 it gives 3.
            int Count(double am) => Math.Max(3, (int)Math.Max(sym, Math.Round(am / sym) * sym));
            double twist = s.RingTwist * Math.PI / 180;
            double angularStep = pattern == GeoRingPattern.Triangles
                ? c * Math.Sqrt(3) / 2 : c;
            var rings = new List<Ring>();

            if (s.Lattice == GeoLatticeType.Rings)
            {
                // Spacing defaults to the angular step, so cells come out roughly square, or of
                // triangle height for Triangles.
                double spacing = s.RingSpacing > 0 ? s.RingSpacing : angularStep;
                // fit: let the rings end AT the outline instead of running past it
                // and being cut (and deleted) at the boundary
                if (s.RingFit && OutlineRadius > spacing)
                {
                    // Rounds the ring count so that whole rings end at the fitted radius. With
                    // need 20.5 and spacing 2, n = 10 and the spacing becomes 2.05.
                    double need = FitRadius(c);
                    int n = Math.Max(1, (int)Math.Round(need / spacing));
                    spacing = need / n;
                    Note = $"rings fitted to the outline: {n} × {spacing:0.###} mm";
                }
                if (reach / spacing > 4000)
                    throw new InvalidOperationException("Too many rings: increase the ring spacing.");
                int listN = Count(2 * Math.PI * spacing / c);
                double bandStart = 0;
                // Rings continue until one lies past reach, so the selection's corners are
                // covered.
                for (int k = 1; spacing * (k - 1) < reach + spacing; k++)
                {
                    double r = k * spacing;
                    double am = 2 * Math.PI * r / c;
                    if (k == 1) listN = Count(am);      // the hub: count its natural value
                    else if (pattern != GeoRingPattern.Triangles)
                    {
                        // For Quads and Bricks the count changes only by doubling, once a cell's
                        // arc passes 1.5c. With c = 1, spacing 1 and sym 1 the counts go 6, 12,
                        // 24. Quads relies on this doubling to add one midpoint per inner gap.
                        if (2 * Math.PI * r / listN > 1.5 * c) listN *= 2;
                    }
                    else listN = Count(am);
                    rings.Add(RingAt(r, listN, bandStart, rings, pattern, twist, k));
                    bandStart = rings[rings.Count - 1].A[0];
                }
            }
            else
            {
                // The reference radius is the fitted outline radius, else the raw outline radius,
                // else reach/1.5 when there is no outline.
                double r = OutlineRadius > 0 ? s.RingFit ? FitRadius(c) : OutlineRadius : reach / 1.5;
                int n = Count(2 * Math.PI * r / c);
                // Each ring is f times the last, so the radial gap r(f−1) roughly equals the arc
                // per cell 2πr/n scaled by angularStep/c. With n = 60 and Quads, f ≈ 1.110.
                double f = Math.Exp(2 * Math.PI / n * (angularStep / c));
                // first is the smallest k whose ring has cells with an arc of at least max(0.4,
                // 0.15c). It can be negative, which puts rings inside r; k = 0 is the ring at
                // exactly r.
                int first = (int)Math.Ceiling(Math.Log(Math.Max(0.4, 0.15 * c) * n / (2 * Math.PI) / r) / Math.Log(f));
                int last = (int)Math.Ceiling(Math.Log((reach + c) / r) / Math.Log(f));
                if (last - first > 4000)
                    throw new InvalidOperationException("Too many rings: increase the cell size.");
                if (s.RingFit && OutlineRadius > 0)
                    Note = $"spiral fitted to the outline: {n} cells around at R {r:0.##} mm";
                // Starting at last − 4000 limits the list to 4001 rings; j counts from 1 at the
                // first ring.
                for (int k = Math.Max(first, last - 4000); k <= last; k++)
                    rings.Add(RingAt(r * Math.Pow(f, k), n, 0, rings, pattern, twist, k - first + 1));
            }

            if (rings.Count == 0) return;
            var hub = rings[0];
            // ONE cell in the centre (point-centre: a fan to the origin)
            if (s.RingCentre == GeoRingCentre.Point)
                for (int i = 0; i < hub.P.Length; i++)
                    AddPoly(new[] { new Vec2(0, 0), hub.P[i], hub.P[(i + 1) % hub.P.Length] }, i, 0);
            else
            {
                // A single hub polygon; AddPoly turns it counter-clockwise if needed.
                AddPoly(hub.P, 0, 0);
                if (s.RingCentre == GeoRingCentre.Flat) Cells[Cells.Count - 1].Flat = true;
            }
            for (int k = 0; k + 1 < rings.Count; k++)
            {
                var inner = rings[k]; var outer = rings[k + 1];
                // For Bricks, _bands[k] belongs to rings[k] because RingAt adds one band per ring
                // in that pattern.
                if (pattern == GeoRingPattern.Triangles) Zipper(inner, outer, k + 1);
                else if (pattern == GeoRingPattern.Quads) Sectors(inner, outer, inner.A, twist, k + 1);
                else Sectors(inner, outer, _bands[k], 0, k + 1);   // Bricks: from the band cuts
            }
            _bands = null;   // per-run state only
        }

        /// <summary>
        /// For each ring of the Bricks pattern, its nominal angles, including snapped ones; entry 0
        /// is the hub.
        /// </summary>
        private List<double[]> _bands;

        private double FitRadius(double c)
        {
            double margin = Math.Max(0.3, 0.1 * c);   // clear of the outline/split line
            // c²/(8R) is the sagitta of a chord of length c, so polygon edges of length c clear
            // the outline rather than cutting inside it. With R = 20 and c = 2: 20 + 0.025 + 0.3 =
            // 20.325.
            return OutlineRadius + c * c / (8 * OutlineRadius) + margin;
        }

        private Ring RingAt(double r, int n, double phase, List<Ring> rings,
                            GeoRingPattern pattern, double twist, int j)
        {
            const double twoPi = 2 * Math.PI;
            var inner = rings.Count > 0 ? rings[rings.Count - 1] : null;
            double step = twoPi / n;

            if (pattern == GeoRingPattern.Triangles)
            {
                // Each ring after the hub starts half a step past the previous ring's first angle,
                // so its points sit between the inner ones and zip into triangles.
                double start = (inner != null ? inner.A[0] : 0) + twist
                               + (inner != null ? step / 2 : 0);
                return new Ring(r, Enumerable.Range(0, n).Select(i => start + i * step));
            }

            if (pattern == GeoRingPattern.Quads)
            {
                // Cuts at each inner corner and, when the ring doubles, its MIDPOINT
                // to the next: the outer ring is staggered between the inner.
                if (inner == null) return new Ring(r, Enumerable.Range(0, n).Select(i => i * step));
                // The outer ring repeats the inner angles turned by twist. When the count has
                // doubled, the midpoints fill exactly one new point per inner gap.
                var cuts = inner.A.Select(a => a + twist).ToList();
                if (n > inner.A.Length)
                    for (int i = 0; i < inner.A.Length; i++)
                    {
                        // The last gap wraps to the first angle plus 2π, so its midpoint lies past
                        // the final inner angle.
                        double from = inner.A[i] + twist;
                        double to = (i + 1 < inner.A.Length ? inner.A[i + 1]
                                                            : inner.A[0] + twoPi) + twist;
                        cuts.Add((from + to) / 2);
                    }
                return new Ring(r, cuts);
            }

            // Triangle: each band turns half a step against the one inside; its
            // angles that fall close to the previous band's are snapped onto them,
            // the rest are added outward of the previous band's points.
            _bands = _bands ?? new List<double[]>();
            // Each band starts half a step past the previous band's first angle, plus twist.
            double bandStart = (_bands.Count > 0 ? _bands[_bands.Count - 1][0] : 0)
                       + twist + (_bands.Count > 0 ? step / 2 : 0);
            var angles = Enumerable.Range(0, n).Select(i => bandStart + i * step).ToArray();
            if (_bands.Count == 0) { _bands.Add(angles); return new Ring(r, angles); }

            var keep = _bands[_bands.Count - 1];
            var snapped = new bool[angles.Length];
            for (int i = 0; i < angles.Length; i++)
                foreach (double k in keep)
                {
                    // Compares angles modulo 2π. A new angle within a fifth of a step of an old
                    // one moves onto it, so the two bands share that vertex.
                    double d = Math.IEEERemainder(angles[i] - k, twoPi);
                    if (Math.Abs(d) < step / 5) { angles[i] -= d; snapped[i] = true; break; }
                }
            // the outer edge sits half its own step OUTWARD of the rank it rides, or
            // the outermost band-edges are degenerate zero-area strips (and hole the
            // skin where the bore joins), and deeper edges tear short fans
            double rOut = r / Math.Cos(Math.PI / n);
            // The ring holds every previous-band angle at r plus only the unsnapped new angles at
            // rOut, so snapped angles are not added twice.
            var points = keep.Select(a => (a, r)).Concat(
                angles.Where((a, i) => !snapped[i]).Select(a => (a, rOut))).ToList();
            _bands.Add(angles);
            return new Ring(r, points);
        }

        /// <summary>
        /// Wraps a into [from, from + 2π) with a 1e-12 tolerance.
        /// </summary>
        private static double Norm(double a, double from)
        {
            while (a < from - 1e-12) a += 2 * Math.PI;
            while (a >= from - 1e-12 + 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }

        /// <summary>Merge a pair of adjacent full rings by zipping their angle lists.</summary>
        private void Zipper(Ring a, Ring b, int j)
        {
            const double twoPi = 2 * Math.PI;
            int n = a.A.Length, m = b.A.Length;
            // Start k such that b.A[k] is nearest a.A[0] — keeps the zip tight.
            int k0 = 0;
            double best = double.MaxValue;
            // Chooses the outer point nearest the inner ring's first angle, modulo 2π, as the
            // zip's start.
            for (int k = 0; k < m; k++)
            {
                double d = Math.Abs(Math.IEEERemainder(b.A[k] - a.A[0], twoPi));
                if (d < best) { best = d; k0 = k; }
            }
            // Unwrap a's angles to [base, base+2π) to match b's unwrapped angles.
            double baseA = a.A[0];
            double bk0 = Norm(b.A[k0], baseA - Math.PI);
            // Each index past the end adds a full turn, so AngA(n) = AngA(0) + 2π and the
            // comparisons stay monotonic across the wrap.
            double AngA(int i) => a.A[0] + (Norm(a.A[i % n], baseA) - baseA) + twoPi * (i / n);
            double AngB(int i) => bk0 + (Norm(b.A[(k0 + i) % m], b.A[k0]) - b.A[k0]) + twoPi * (i / m);
            int ia = 0, ib = 0, count = 0;
            // Works like a merge of two sorted lists. Each step emits one triangle with an edge on
            // the ring it advances, giving n + m triangles per band. AddPoly fixes their winding.
            while (ia < n || ib < m)
            {
                // Advances the inner ring while its next angle is not past the outer ring's next
                // angle, or once the outer ring is used up.
                bool advA = ib >= m || (ia < n && AngA(ia + 1) <= AngB(ib + 1));
                var p0 = a.P[ia % n];
                var p1 = b.P[(k0 + ib) % m];
                if (advA)
                {
                    AddPoly(new[] { p0, a.P[(ia + 1) % n], p1 }, count++, j);
                    ia++;
                }
                else
                {
                    AddPoly(new[] { p0, b.P[(k0 + ib + 1) % m], p1 }, count++, j);
                    ib++;
                }
            }
        }

        private void Sectors(Ring a, Ring b, double[] cuts, double turn, int j)
        {
            var sorted = cuts.OrderBy(x => x).ToArray();
            for (int i = 0; i < sorted.Length; i++)
            {
                // The last sector wraps from the final cut to the first cut plus 2π.
                double a0 = sorted[i], a1 = i + 1 < sorted.Length ? sorted[i + 1] : sorted[0] + 2 * Math.PI;
                var inner = a.Between(a0, a1).ToList();
                // The outer range shifts by turn so it follows rings whose points were rotated by
                // twist. Reversing it closes the polygon as inner forward then outer back.
                var outer = b.Between(a0 + turn, a1 + turn).Reverse().ToList();   // outer side runs back
                var pts = inner.Concat(outer).ToArray();
                // Fewer than three points cannot form a cell, so that sector is skipped.
                if (pts.Length >= 3) AddPoly(pts, i, j);
            }
        }
        /// <summary>Emit a simple polygon cell, oriented ccw to match the grid cells.
        /// Degenerate (zero-area) polygons are dropped.</summary>
        private void AddPoly(Vec2[] pts, int i, int j)
        {
            // Uses the shoelace sum, which is twice the signed area. For (0,0), (1,0), (0,1) it
            // gives 1, which is counter-clockwise, so the points are kept as given.
            double area = 0;
            for (int k = 0; k < pts.Length; k++)
            { var p = pts[k]; var q = pts[(k + 1) % pts.Length]; area += p.X * q.Y - q.X * p.Y; }
            if (Math.Abs(area) < 1e-12) return;
            AddCell(area > 0 ? pts : Enumerable.Reverse(pts).ToArray(), i, j);
        }

        /// <summary>
        /// Tests bounding-box overlap in final space; a cell that only touches the selection edge
        /// still counts as in range.
        /// </summary>
        private static bool InRange(int[] corners, List<Vec2> v, Vec2 min, Vec2 max)
        {
            Vec2[] p = corners.Select(i => v[i]).ToArray();
            return !(p.Max(q => q.X) < min.X || p.Min(q => q.X) > max.X
                     || p.Max(q => q.Y) < min.Y || p.Min(q => q.Y) > max.Y);
        }
    }
}
