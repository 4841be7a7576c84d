/*
 * Builds the 2D shapes a pattern places over a width-by-height box centred on the origin; each
 * shape is a centre plus polyline pieces. Generate picks a path from the pattern kind and layout.
 * Sketch contours come back as one shape. Voronoi, sunflower and lattice cells get their own inset
 * outlines or a shared template. The Generative layout hands placement to point generators, and
 * the remaining layouts copy one template to every centre from Centers. ShapeTemplate builds each
 * template once, around the origin and already turned by ShapeRotation, and every placement
 * translates it point by point. Dense layouts pass through CheckCount, which throws above
 * MaxCandidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static class Pattern2D
    {
        /// <summary>
        /// Cap on candidate positions. The estimates checked against it include positions that the
        /// box test drops later, so a layout can be rejected even if fewer shapes would survive.
        /// </summary>
        public const int MaxCandidates = 400000;

        /// <summary>
        /// The Sketch kind returns before the pitch and size checks, so it needs neither. The
        /// around argument reaches only the Voronoi generator. The outline is used by the lattice
        /// path and by FarOutside culling.
        /// </summary>
        public static List<Shape2D> Generate(PatternSettings s, double width, double height, int around = 0,
            FaceOutline outline = null)
        {
            var results = new List<Shape2D>();
            if (s.Kind == PatternKind.Sketch)
            {
                var one = new Shape2D { Center = new Vec2(0, 0) };
                // All drawn contours go into one shape at the origin. If nothing usable is drawn,
                // the result is an empty list.
                one.Pieces.AddRange(SketchPieces(s));
                if (one.Pieces.Count > 0) results.Add(one);
                return results;
            }
            if (s.Pitch <= 0) throw new ArgumentException("Pitch must be > 0.");
            // Size is checked only when the shape uses it (or, for the Body kind, when the body
            // does), so a zero Size passes for shapes that ignore it.
            if (s.Size <= 0 && (s.Kind == PatternKind.Body ? s.BodyUsesSize : s.UsesSize))
                throw new ArgumentException("Size must be > 0.");

            if (s.Layout == PatternLayout.Voronoi)
            {
                // With Shape = Cell, each Voronoi cell gives its own corners. Any other shape
                // builds one template here and only translates it to each seed.
                var corn = s.Effective == ShapeType.Cell ? null : ShapeTemplate(s);
                foreach (var cell in VoronoiCells.Generate(s.Pitch, s.Randomness, s.Seed,
                    -width / 2, width / 2, -height / 2, height / 2, around))
                {
                    // A seed outside the half-width or half-height box drops its whole cell, even
                    // if the cell's corners reach into the box.
                    if (Math.Abs(cell.Seed.X) > width / 2 || Math.Abs(cell.Seed.Y) > height / 2) continue;
                    {
                        var shape = new Shape2D { Center = cell.Seed };
                        if (corn == null) shape.Pieces.AddRange(CellPieces(cell.Corners, s));
                        else
                            foreach (var p in corn)
                                shape.Pieces.Add(new Piece2D
                                {
                                    Closed = p.Closed,
                                    Points = p.Points.Select(v => v + cell.Seed).ToArray()
                                });
                        // CellPieces can return nothing (a rounded inset with fewer than three
                        // points), and empty shapes are not kept.
                        if (shape.Pieces.Count > 0) results.Add(shape);
                    }
                }

                return results;
            }
            // Only Spiral with Cell uses sunflower cells. Spiral with any other shape falls
            // through to Centers and the Spiral point list.
            if (s.Layout == PatternLayout.Spiral && s.Effective == ShapeType.Cell)
            {
                // Half the box diagonal, the radius of the circle that covers the box. For
                // example, 60 by 80 gives 50.
                var limit = Math.Sqrt(width * width + height * height) / 2;
                foreach (var cell in VoronoiCells.Sunflower(s.Pitch, limit))
                {
                    // The kept seeds form a disc of that radius, so they cover the box corners and
                    // also extend past its sides.
                    if (cell.Seed.Length > limit) continue;
                    var shape = new Shape2D { Center = cell.Seed };
                    shape.Pieces.AddRange(CellPieces(cell.Corners, s));
                    if (shape.Pieces.Count > 0) results.Add(shape);
                }

                return results;
            }
            if (s.IsLatticeLayout) return LatticeShapes(s, width, height, outline);
            if (s.Layout == PatternLayout.Generative)
            {
                // The generative frame is exactly the box, so point generators see the same bounds
                // as the other layouts.
                var gframe = new CreaseFrame
                { Min = new Vec2(-width / 2, -height / 2), Max = new Vec2(width / 2, height / 2) };
                return Generative(s, gframe);
            }
            // Default path: one template, translated to each centre yielded by Centers for the
            // layout.
            var template = ShapeTemplate(s);
            foreach (var center in Centers(s, width, height))
            {
                // Skips centres only in score-only mode; otherwise FarOutside always returns
                // false.
                if (FarOutside(center, template, outline, s)) continue;
                var shape = new Shape2D { Center = center };
                foreach (var p in template)
                    shape.Pieces.Add(new Piece2D
                    {
                        Closed = p.Closed,
                        Points = p.Points.Select(v => v + center).ToArray()
                    });
                results.Add(shape);
            }

            return results;
        }

        /// <summary>Voronoi with cell size following <see cref="PlanScale"/>: the seed spacing is graded,
        /// and the shapes are uniform with their scale graded — except Cell, which follows the graded
        /// cell borders themselves.</summary>
        public static List<Shape2D> GradedVoronoi(PatternSettings s, CreaseFrame frame, PlanScale scale)
        {
            // Same pitch and size checks as Generate, repeated because this method is reached
            // without it.
            if (s.Pitch <= 0) throw new ArgumentException("Pitch must be > 0.");
            if (s.Size <= 0 && (s.Kind == PatternKind.Body ? s.BodyUsesSize : s.UsesSize))
                throw new ArgumentException("Size must be > 0.");
            // Seed spacing is in frame units: Pitch times the pattern scale. The scale is floored
            // at 1e-9 so a zero scale cannot give a zero pitch.
            double pitch = s.Pitch * Math.Max(s.Scale, 1e-9);
            // What fraction of the size-driven graduation REMAINS (100% follows SizeFollowsRadius%).
            double follow = Math.Max(0, Math.Min(1, s.SizeFollowsRadius / 100.0));
            // Local seed spacing at height y is pitch times f to the power (follow - 1). With
            // follow 0.5 and scale.At(y) = 4, the spacing is pitch times 4^-0.5, which is pitch /
            // 2. With follow 1, the spacing stays at pitch everywhere.
            double SizePitch(double y) => pitch * Math.Pow(Math.Max(0.001, scale.At(y)), follow - 1);
            var cells = VoronoiCells.Graded(SizePitch, s.Randomness, s.Seed,
                frame.Min.X, frame.Max.X, frame.Min.Y, frame.Max.Y, frame.Period,
                new Vec2(s.OffsetX, s.OffsetY));
            var corn = s.Effective == ShapeType.Cell ? null : ShapeTemplate(s);
            var results = new List<Shape2D>();
            foreach (var cell in cells)
            {
                // f is floored at 0.001 so Pow stays finite when the scale function gives zero or
                // negative values.
                double f = Math.Max(0.001, scale.At(cell.Seed.Y));
                // Body shapes scale by f^follow and other shapes by f^(follow - 1). For f = 4 and
                // follow = 0.5, that is 2 times Scale for a body and 0.5 times Scale otherwise.
                var shape = new Shape2D { Center = cell.Seed, Placed = true,
                    Scale = s.Scale * Math.Pow(f, s.HasBody ? follow : follow - 1) };
                // Cell corners come straight from the graded cells in frame coordinates, so they
                // take no template and no extra shape scale.
                if (corn == null)
                {
                    // Cell grows with the cells: the mm parameters are scaled to the local cell size.
                    shape.Scale = 1;
                    // The unit f^(follow - 1) equals SizePitch at the seed divided by pitch. Web
                    // width and corner radius therefore shrink or grow with the local cell
                    // spacing.
                    shape.Pieces.AddRange(CellPieces(cell.Corners, s, Math.Pow(f, follow - 1)));
                }
                else foreach (var p in corn)
                    shape.Pieces.Add(new Piece2D
                    {
                        Closed = p.Closed,
                        Points = p.Points.Select(v => v + cell.Seed).ToArray()
                    });
                if (shape.Pieces.Count > 0) results.Add(shape);
            }
            return results;
        }

        private static List<Shape2D> LatticeShapes(PatternSettings s, double width, double height,
            FaceOutline outline)
        {
            // The lattice is built for the same centred box and outline. Its cell count is checked
            // only after building, because the count is known only then.
            var lat = GeoLattice.Build(s.LatticeSettings(),
                new Vec2(-width / 2, -height / 2), new Vec2(width / 2, height / 2), 0, outline);
            CheckCount(lat.Cells.Count);
            var cornerTemplate = s.Effective == ShapeType.Cell ? null : ShapeTemplate(s);
            var results = new List<Shape2D>();
            foreach (var cell in lat.Cells)
            {
                var c = cell.Center;
                // Cells whose centre lies outside the box are dropped whole, as in the Voronoi
                // path.
                if (Math.Abs(c.X) > width / 2 || Math.Abs(c.Y) > height / 2) continue;
                if (FarOutside(c, cornerTemplate, outline, s)) continue;
                // With TurnWithCell off, every shape keeps angle 0 and the corners need no
                // back-rotation.
                double angle = s.TurnWithCell ? CellAngle(s, cell) : 0;
                var shape = new Shape2D { Center = c, Angle = angle };
                if (cornerTemplate == null)
                {
                    double back = -angle * Math.PI / 180; // the shape's angle turns the corners back into place
                    // Corners are indices into lat.Vertices. Each vertex is rotated about the cell
                    // centre by minus the shape angle, so the outline sits on the lattice once the
                    // shape's Angle is applied.
                    shape.Pieces.AddRange(CellPieces(cell.Corners.Select(i => c + (lat.Vertices[i] - c).Rotated(back)).ToArray(), s));
                }
                else
                    foreach (var p in cornerTemplate)
                        shape.Pieces.Add(new Piece2D
                        {
                            Closed = p.Closed,
                            Points = p.Points.Select(v => v + c).ToArray()
                        });
                if (shape.Pieces.Count > 0) results.Add(shape);
            }
            return results;
        }

        /// <summary>Best-score culling (<see cref="PatternComposer.ScoreOnly"/>): a cell whose whole
        /// footprint lies outside the face is never scored. A distance threshold scaled by the
        /// shape's extent decides; any doubt keeps the cell.</summary>
        private static bool FarOutside(Vec2 c, List<Piece2D> template, FaceOutline outline, PatternSettings s)
        {
            // Any of these conditions turns culling off and keeps the cell: not scoring, no usable
            // outline, a periodic or wrapped outline, bodies, or Follows.
            if (!PatternComposer.ScoreOnly || outline == null || outline.IsEmpty || outline.Period > 0
                || outline.Around > 0 || s.HasBody || s.Follows)
                return false;
            // Reach is the template's farthest point from its centre. Cell shapes have no
            // template, so Pitch stands in for their extent.
            double reach = 0;
            if (template != null)
                foreach (var p in template) foreach (var v in p.Points) reach = Math.Max(reach, v.Length);
            else reach = s.Pitch; // cells come out of Pitch
            // Margin is divided by Scale because Place multiplies pattern coordinates by Scale.
            // Margin 2 at Scale 0.5 adds 4 pattern units.
            reach = reach * PatternComposer.ScoreOnlyReach + Math.Max(0, s.Margin) / Math.Max(s.Scale, 1e-9);
            // A cell is culled only when its centre is outside the outline and the edge is at
            // least reach away. A centre inside, or near the edge, keeps the cell.
            return !outline.Contains(c) && outline.DistanceToEdge(c, reach) >= reach;
        }

        /// <summary>
        /// Worked RingGrid angles: a centre at (10, 0) gives -90, at (0, 10) gives 0, and at (-10,
        /// 0) gives 90. The shape's up direction therefore points away from the origin.
        /// </summary>
        public static double CellAngle(PatternSettings s, GeoCell cell)
        {
            // RingGrid cells face radially (the centre cell keeps 0); other lattices turn
            // flipped cells by 180°.
            if (s.Layout == PatternLayout.RingGrid)
                return cell.Center.Length < 1e-9 ? 0 : Math.Atan2(cell.Center.Y, cell.Center.X) * 180 / Math.PI - 90;
            return cell.Flipped ? 180 : 0;
        }

        /// <summary>Layout Generative: one shape per point placed by <see cref="PointGenerators"/>.</summary>
        public static List<Shape2D> Generative(PatternSettings s, CreaseFrame frame)
        {
            if (s.Size <= 0 && (s.Kind == PatternKind.Body ? s.BodyUsesSize : s.UsesSize))
                throw new ArgumentException("Size must be > 0.");
            // Generative points have no cells, so Shape = Cell is rejected here before any
            // template is built.
            if (s.Effective == ShapeType.Cell)
                throw new ArgumentException("Shape = Cell needs a SquareGrid, HexGrid, TriangleGrid, RingGrid, Voronoi or Spiral layout.");
            var template = ShapeTemplate(s);
            // A generator's body override changes the footprint that generator's points print.
            // Templates are cached per generator.
            var templates = new Dictionary<int, List<Piece2D>>();
            // A generator without a body override, or with the same body as the settings, shares
            // the base template. An index past the generator list also uses the base template.
            List<Piece2D> TemplateOf(int group)
            {
                var body = s.HasBody && group < s.Generators.Count
                    ? s.Generators[group].BodyType : BodyType.None;
                if (body == BodyType.None || body == s.Body) return template;
                if (!templates.TryGetValue(group, out var t))
                {
                    // The settings are cloned so that changing the body for one generator's
                    // template leaves s itself unchanged.
                    var d = s.Clone();
                    d.Body = body;
                    templates[group] = t = ShapeTemplate(d);
                }
                return t;
            }
            var results = new List<Shape2D>();
            // Each point comes paired with the index of the generator that placed it; that index
            // selects the template and the body.
            foreach (var (p, g) in PointGenerators.Points(s.Generators, frame))
            {
                // The pose rides on the shape and the point stays the centre.
                var shape = new Shape2D { Center = p.P, Placed = true, Scale = p.Scale, Angle = p.Angle,
                    Group = g };  // every shape knows which generator placed it
                // The body is recorded per shape only when bodies are on; otherwise the shape
                // keeps its default.
                if (s.HasBody && g < s.Generators.Count) shape.Body = s.Generators[g].BodyType;
                foreach (var lp in TemplateOf(g))
                    shape.Pieces.Add(new Piece2D
                    {
                        Closed = lp.Closed,
                        Points = lp.Points.Select(v => v + p.P).ToArray()
                    });
                results.Add(shape);
            }
            return results;
        }

        /// <summary>
        /// Size in pattern units. For example, face 100 with offsets 5 and -10 at Scale 2 gives
        /// (100 + 20) / 2 = 60. The division undoes the scale that Place applies.
        /// </summary>
        public static double AutoSize(PatternSettings s, double faceSizeMm)
        {
            // The pattern must reach the face's far side even when offset.
            double offset = Math.Max(Math.Abs(s.OffsetX), Math.Abs(s.OffsetY));
            return (faceSizeMm + 2 * offset) / s.Scale;
        }

        /// <summary>Diameter of a circle centred on the origin that covers the box from
        /// <paramref name="min"/> to <paramref name="max"/>.</summary>
        public static double CoverSize(Vec2 min, Vec2 max)
            => 2 * Math.Sqrt(2) * Math.Max(Math.Max(Math.Abs(min.X), Math.Abs(max.X)),
                   Math.Max(Math.Abs(min.Y), Math.Abs(max.Y)));

        // One pose convention: scale, then rotate, then offset.
        public static Vec2 Place(Vec2 p, PatternSettings s)
            => (p * s.Scale).Rotated(s.Rotation * Math.PI / 180)
               + new Vec2(s.OffsetX, s.OffsetY);

        /// <summary>Throws when a layout would produce more than <see cref="MaxCandidates"/> positions.</summary>
        private static void CheckCount(double count)
        {
            // Count is a double, so products above the int range from the callers still compare
            // correctly.
            if (count > MaxCandidates)
                throw new InvalidOperationException(
                    $"Pattern too dense: {count:N0} positions. Increase pitch or set a smaller width/height.");
        }

        /// <summary>
        /// SquareGrid, HexGrid and any layout not listed go to Grid. Random uses Pitch as the
        /// minimum distance between points, seeded by Seed.
        /// </summary>
        public static IEnumerable<Vec2> Centers(PatternSettings s, double width, double height) =>
            s.Layout switch
            {
                PatternLayout.Staggered => Staggered(s, width, height),
                PatternLayout.Radial => Radial(s, width, height),
                PatternLayout.Spiral => Spiral(s, width, height),
                PatternLayout.Random => PoissonDisk(s.Pitch, s.Seed, width, height),
                _ => Grid(s, width, height)
            };

        private static IEnumerable<Vec2> Staggered(PatternSettings s, double width, double height)
        {
            // A RowSpacing of zero or less falls back to Pitch, giving square spacing.
            double dx = s.Pitch, dy = s.RowSpacing > 0 ? s.RowSpacing : s.Pitch;
            // Half counts with one spare step each way. For example, width 100 at pitch 10 gives
            // nx = 6.
            int nx = (int)Math.Ceiling(width / 2 / dx) + 1, ny = (int)Math.Ceiling(height / 2 / dy) + 1;
            CheckCount((2L * nx + 1) * (2L * ny + 1));
            double hw = width / 2, hh = height / 2;
            for (int j = -ny; j <= ny; j++)
            {
                double shift = j * s.RowShift * dx;
                // Reduces the row shift into [0, dx). With RowShift 0.5, dx 10 and j = -1, the
                // shift is -5 minus floor(-0.5) times 10, which is 5.
                shift -= Math.Floor(shift / dx) * dx;
                // Starts one column further left because the shift moves each row right by up to
                // dx; without it, the left edge could lose a column.
                for (int i = -nx - 1; i <= nx; i++)
                {
                    double x = i * dx + shift, y = j * dy;
                    if (Math.Abs(x) > hw || Math.Abs(y) > hh) continue;
                    yield return new Vec2(x, y);
                }
            }
        }

        private static IEnumerable<Vec2> Radial(PatternSettings s, double width, double height)
        {
            double hw = width / 2, hh = height / 2;
            double cover = Math.Sqrt(hw * hw + hh * hh);
            // Enough rings for the outermost one to reach the box corners.
            int rings = (int)Math.Ceiling(cover / s.Pitch);
            CheckCount(Math.PI * rings * rings + 1); // rings * circumference, bounded by the disc
            yield return new Vec2(0, 0);
            for (int k = 1; k <= rings; k++)
            {
                double r = k * s.Pitch;
                // Ring points are about one pitch apart along the circumference. Ring 1 gets
                // round(2π) = 6 points and ring 2 gets round(4π) = 13.
                int n = Math.Max(1, (int)Math.Round(2 * Math.PI * r / s.Pitch));
                for (int i = 0; i < n; i++)
                {
                    double ang = 2 * Math.PI * i / n;
                    var p = new Vec2(r * Math.Cos(ang), r * Math.Sin(ang));
                    if (Math.Abs(p.X) > hw || Math.Abs(p.Y) > hh) continue;
                    yield return p;
                }
            }
        }

        private static IEnumerable<Vec2> Spiral(PatternSettings s, double width, double height)
        {
            double hw = width / 2, hh = height / 2;
            double cover = Math.Sqrt(hw * hw + hh * hh);
            double spacing = s.Pitch / 1.68; // ~pitch between neighbours
            // With radius spacing times the square root of i, points reach the covering radius at
            // i = (cover / spacing)².
            double count = (cover / spacing) * (cover / spacing);
            CheckCount(count);
            // The golden angle, about 2.39996 radians, which keeps successive points from lining
            // up in spokes.
            double golden = Math.PI * (3.0 - Math.Sqrt(5.0));
            for (int i = 0; i <= count; i++)
            {
                // The square-root radius gives every point about the same area, so density stays
                // even from the centre outwards.
                double r = spacing * Math.Sqrt(i);
                double a = i * golden;
                var p = new Vec2(r * Math.Cos(a), r * Math.Sin(a));
                if (Math.Abs(p.X) > hw || Math.Abs(p.Y) > hh) continue;
                yield return p;
            }
        }

        public static List<Vec2> PoissonDisk(double r, int seed, double width, double height)
        {
            // Rough count from area over packed disk area, checked before any sampling.
            CheckCount(width * height / (r * r * 0.6)); // disk packing, loosely
            // Grid cells of r/√2 have a diagonal of exactly r, so two accepted points can never
            // share a cell.
            double cell = r / Math.Sqrt(2), hw = width / 2, hh = height / 2;
            int gx = (int)Math.Ceiling(width / cell) + 1, gy = (int)Math.Ceiling(height / cell) + 1;
            var grid = new int[gx * gy];
            // -1 marks an empty grid cell.
            for (int j = 0; j < grid.Length; j++) grid[j] = -1;
            var pts = new List<Vec2>();
            var active = new List<int>();
            var rnd = new Random(seed);

            // Clamping keeps points exactly on the box edge inside the grid.
            int Cell(double x) => Math.Min(gx - 1, Math.Max(0, (int)((x + hw) / cell)));
            int CellY(double y) => Math.Min(gy - 1, Math.Max(0, (int)((y + hh) / cell)));
            void Add(Vec2 p)
            {
                pts.Add(p);
                active.Add(pts.Count - 1);
                grid[CellY(p.Y) * gx + Cell(p.X)] = pts.Count - 1;
            }
            bool Far(Vec2 p)
            {
                int cx = Cell(p.X), cy = CellY(p.Y);
                // A point closer than r lies at most √2 (about 1.41) cells away, so a 5 by 5 block
                // around the candidate covers every possible conflict.
                for (int j = Math.Max(0, cy - 2); j <= Math.Min(gy - 1, cy + 2); j++)
                for (int i = Math.Max(0, cx - 2); i <= Math.Min(gx - 1, cx + 2); i++)
                {
                    int idx = grid[j * gx + i];
                    if (idx >= 0 && (pts[idx] - p).Length < r) return false;
                }
                return true;
            }

            // Sampling always starts from the origin, and the same seed gives the same point set.
            Add(new Vec2(0, 0));
            while (active.Count > 0)
            {
                int ai = rnd.Next(active.Count);
                Vec2 src = pts[active[ai]];
                bool found = false;
                // A source gets 30 tries at a new neighbour before it is retired.
                for (int k = 0; k < 30; k++)
                {
                    double ang = rnd.NextDouble() * 2 * Math.PI;
                    // Candidates fall in the ring from r to 2r around the source, so an accepted
                    // one keeps at least r from the source.
                    double dist = r * (1 + rnd.NextDouble());
                    var cand = new Vec2(src.X + dist * Math.Cos(ang), src.Y + dist * Math.Sin(ang));
                    if (Math.Abs(cand.X) > hw || Math.Abs(cand.Y) > hh) continue;
                    if (!Far(cand)) continue;
                    Add(cand);
                    found = true;
                    break;
                }
                // Swap-remove: the last active index fills the gap, so retiring a source costs
                // constant time.
                if (!found) { active[ai] = active[active.Count - 1]; active.RemoveAt(active.Count - 1); }
            }
            return pts;
        }

        private static IEnumerable<Vec2> Grid(PatternSettings s, double width, double height)
        {
            double dx = s.Pitch;
            // HexGrid rows are pitch times √3/2 apart, so diagonal neighbours are one pitch away.
            // Pitch 10 gives rows 8.66 apart.
            double dy = s.Layout == PatternLayout.HexGrid ? s.Pitch * Math.Sqrt(3) / 2 : s.Pitch;
            int nx = (int)Math.Ceiling(width / 2 / dx) + 1, ny = (int)Math.Ceiling(height / 2 / dy) + 1;
            long count = (2L * nx + 1) * (2L * ny + 1);
            if (count > MaxCandidates)
                throw new InvalidOperationException(
                    $"Pattern too dense: {count:N0} positions. Increase pitch or set a smaller width/height.");

            double hw = width / 2, hh = height / 2;
            for (int j = -ny; j <= ny; j++)
            {
                // Odd rows, negative ones included through Math.Abs, shift half a pitch to form
                // the hexagonal stagger.
                double rowShift = s.Layout == PatternLayout.HexGrid && Math.Abs(j) % 2 == 1 ? dx / 2 : 0;
                for (int i = -nx; i <= nx; i++)
                {
                    double x = i * dx + rowShift, y = j * dy;
                    if (Math.Abs(x) > hw || Math.Abs(y) > hh) continue;
                    yield return new Vec2(x, y);
                }
            }
        }

        /// <summary>Closed curves or isolated pieces for one cell. WebWidth is the web's width:
        /// corner radius 0 insets the cell by half of it and returns each edge as a separate piece;
        /// a corner radius > 0 returns one closed rounded contour instead. <paramref name="unit"/> scales
        /// the mm parameters to the cell.</summary>
        public static List<Piece2D> CellPieces(Vec2[] corners, PatternSettings s, double unit = 1)
        {
            // The subdivision step follows Pitch, not unit. Pitch 2 gives 0.25, and very small
            // pitches floor at 0.05.
            double step = Math.Max(0.05, s.Pitch / 8);
            var result = new List<Piece2D>();
            if (s.CornerRadius <= 0)
            {
                var inset = VoronoiCells.Inset(corners, Math.Max(0, s.WebWidth) / 2 * unit, 0, 6);
                // Edge k joins inset corner k to the next one, wrapping to the first corner, so
                // every side becomes its own open piece.
                for (int k = 0; k < inset.Length; k++)
                    result.Add(new Piece2D
                        { Closed = false, Points = Subdivide(new[] { inset[k], inset[(k + 1) % inset.Length] }, step, false) });
                return result;
            }
            var pts = VoronoiCells.Inset(corners, Math.Max(0, s.WebWidth) / 2 * unit, s.CornerRadius * unit,
                Math.Max(3, s.Segments / 6));
            // A rounded inset with fewer than three points yields no piece, so the result is
            // empty.
            if (pts.Length >= 3)
                result.Add(new Piece2D { Closed = true, Points = Subdivide(pts, step, true) });
            return result;
        }
        /// <summary>
        /// Splits each segment into ceil(length / step) parts and leaves out each segment's end
        /// point. A closed input wraps to its first point, and an open one appends its last. For
        /// example, a length-1 open segment at step 0.25 gives 5 points.
        /// </summary>
        private static Vec2[] Subdivide(Vec2[] pts, double step, bool closed)
        {
            var outp = new List<Vec2>();
            int count = closed ? pts.Length : pts.Length - 1;
            for (int k = 0; k < count; k++)
            {
                Vec2 a = pts[k], b = pts[(k + 1) % pts.Length];
                int steps = Math.Max(1, (int)Math.Ceiling((b - a).Length / step));
                for (int i = 0; i < steps; i++) outp.Add(Vec2.Lerp(a, b, i / (double)steps));
            }
            if (!closed) outp.Add(pts[pts.Length - 1]);
            return outp.ToArray();
        }

        public static List<Piece2D> ShapeTemplate(PatternSettings s)
        {
            // At least 4 segments around any curved shape.
            int n = Math.Max(4, s.Segments);
            double rot = s.ShapeRotation * Math.PI / 180;
            var pieces = new List<Piece2D>();
            switch (s.Effective)
            {
                case ShapeType.Cell:
                    // Square and hex cells are built here. The Voronoi, Spiral and lattice Cell
                    // paths in this class pass their own corners to CellPieces instead.
                    if (s.Layout != PatternLayout.SquareGrid && s.Layout != PatternLayout.HexGrid)
                        throw new ArgumentException("Shape = Cell works with the SquareGrid, HexGrid, TriangleGrid, RingGrid, Voronoi and Spiral (sunflower cells) layouts (their cells fill the face).");
                    // HexGrid cells are hexagons, SquareGrid cells squares, both one pitch wide.
                    Vec2[] cellCorners = s.Layout == PatternLayout.HexGrid
                        ? Enumerable.Range(0, 6).Select(k =>
                        {
                            // Corners sit at 30° plus k times 60°, with circumradius pitch / √3.
                            // The apothem is then pitch / 2, so the hexagon is one pitch across
                            // its flats.
                            double an = Math.PI / 6 + k * Math.PI / 3;
                            return new Vec2(Math.Cos(an), Math.Sin(an)) * (s.Pitch / Math.Sqrt(3));
                        }).ToArray()
                        : new[]
                        {
                            new Vec2(-s.Pitch / 2, -s.Pitch / 2), new Vec2(s.Pitch / 2, -s.Pitch / 2),
                            new Vec2(s.Pitch / 2, s.Pitch / 2), new Vec2(-s.Pitch / 2, s.Pitch / 2)
                        };
                    pieces.AddRange(CellPieces(cellCorners, s));
                    break;
                case ShapeType.Circle:
                    // A circle with diameter Size.
                    pieces.Add(new Piece2D { Closed = true, Points = Circle(s.Size / 2, n) });
                    break;
                case ShapeType.Polygon:
                {
                    int sides = Math.Max(3, s.PolygonSides);
                    // Each side gets n / sides segments, at least 2. For example, n 48 with 6
                    // sides gives 8 segments (9 points) per open side piece.
                    int seg = Math.Max(2, n / sides);
                    var corners = PolygonCorners(sides, s.Size / 2);
                    for (int i = 0; i < sides; i++)
                    {
                        var a = corners[i];
                        var b = corners[(i + 1) % sides];
                        var piece = new Vec2[seg + 1];
                        for (int j = 0; j <= seg; j++) piece[j] = Vec2.Lerp(a, b, j / (double)seg);
                        pieces.Add(new Piece2D { Closed = false, Points = piece });
                    }
                    break;
                }
                case ShapeType.Slot:
                {
                    // SlotWidth across (at most Size), Size end to end, with round ends.
                    double width = Math.Min(s.SlotWidth, s.Size);
                    // For example, Size 10 and SlotWidth 4 give end radius 2 and
                    // centre-to-end-centre half length 3. A SlotWidth above Size is clamped to a
                    // round shape.
                    double r = width / 2, halfLen = Math.Max(0, (s.Size - width) / 2);
                    int arc = Math.Max(4, n / 2);
                    double seg = Math.PI * r / arc;
                    // Straight sides are split into parts about as long as the arc segments. With
                    // n 32 in the example, arc is 16, seg is about 0.393, and each straight gets
                    // 15 parts.
                    int straight = Math.Max(1, (int)Math.Round(2 * halfLen / Math.Max(seg, 1e-9)));
                    var pts = new List<Vec2>();
                    // Order runs right arc from -90° to 90°, top straight right to left, left arc
                    // from 90° to 270°, then bottom straight. This walks the outline
                    // counter-clockwise.
                    for (int i = 0; i <= arc; i++)
                    {
                        double t = -Math.PI / 2 + Math.PI * i / arc;
                        pts.Add(new Vec2(halfLen + r * Math.Cos(t), r * Math.Sin(t)));
                    }
                    for (int i = 1; i < straight; i++) pts.Add(new Vec2(halfLen - 2 * halfLen * i / straight, r));
                    for (int i = 0; i <= arc; i++)
                    {
                        double t = Math.PI / 2 + Math.PI * i / arc;
                        pts.Add(new Vec2(-halfLen + r * Math.Cos(t), r * Math.Sin(t)));
                    }
                    for (int i = 1; i < straight; i++) pts.Add(new Vec2(-halfLen + 2 * halfLen * i / straight, -r));
                    // Each arc's end point equals the next arc's start when halfLen is 0. A zero
                    // width collapses the arcs to their centres.
                    pieces.Add(new Piece2D { Closed = true, Points = RemoveDuplicates(pts).ToArray() });
                    break;
                }
                case ShapeType.Custom:
                    pieces.AddRange(CustomPieces(s, n));
                    break;
                case ShapeType.Point:
                    // Without a body, Point is a single open one-point piece at the origin.
                    if (s.HasBody)
                        pieces.Add(new Piece2D { Closed = true, Points = BodyFootprint(s, n) });
                    else
                        pieces.Add(new Piece2D { Closed = false, Points = new[] { new Vec2(0, 0) } });
                    break;
            }
            // Rotation is applied after the shape is built, to every piece, and skipped for angles
            // indistinguishable from zero.
            if (Math.Abs(rot) > 1e-12)
                foreach (var p in pieces)
                    p.Points = p.Points.Select(v => v.Rotated(rot)).ToArray();
            return pieces;
        }

        /// <summary>The custom shape's drawn curves, refined to about n segments around the drawn
        /// extent; a circle of Size when nothing is drawn.</summary>
        private static IEnumerable<Piece2D> CustomPieces(PatternSettings s, int n)
        {
            // Curves are flat x, y pairs, and a trailing odd value is ignored. A curve needs at
            // least one full point to be kept.
            var parsed = (s.CustomShape ?? new List<ShapeCurve>())
                .Where(c => c?.Points != null && c.Points.Length >= 2)
                .Select(c => (Closed: c.Closed, Pts: Enumerable.Range(0, c.Points.Length / 2)
                    .Select(i => new Vec2(c.Points[2 * i], c.Points[2 * i + 1])).ToArray()))
                .ToList();
            if (parsed.Count == 0)
            {
                yield return new Piece2D { Closed = true, Points = Circle(s.Size / 2, n) };
                yield break;
            }
            // ~n segments around the drawn extent.
            double extent = parsed.SelectMany(c => c.Pts).Max(p => p.Length);
            // Extent is the farthest drawn point from the origin, and the step is that circle's
            // circumference over n. Extent 5 with n 32 gives about 0.98.
            double maxStep = Math.Max(0.001, 2 * Math.PI * extent / n);
            foreach (var (closed, pts) in parsed)
                yield return new Piece2D
                {
                    Closed = closed && pts.Length >= 3,
                    Points = Subdivide(pts, closed, maxStep)
                };
        }

        /// <summary>The extrusion kind: the drawn contours themselves, refined so no straight run is
        /// longer than ~0.3% of the sketch's extent (between 0.05 and 1).</summary>
        public static IEnumerable<Piece2D> SketchPieces(PatternSettings s)
        {
            var parsed = (s.SketchCurves ?? new List<ShapeCurve>())
                .Where(c => c?.Points != null && c.Points.Length >= 4)
                .Select(c => (Closed: c.Closed, Pts: Enumerable.Range(0, c.Points.Length / 2)
                    .Select(i => new Vec2(c.Points[2 * i], c.Points[2 * i + 1])).ToArray()))
                .ToList();
            if (parsed.Count == 0) yield break;
            var all = parsed.SelectMany(c => c.Pts).ToList();
            // Extent is the larger side of the bounding box over all curves.
            double extent = Math.Max(all.Max(p => p.X) - all.Min(p => p.X), all.Max(p => p.Y) - all.Min(p => p.Y));
            // Extent 150 gives step 0.5. Extent 600 is clamped to 1, and extent 6 to 0.05.
            double maxStep = Math.Max(0.05, Math.Min(1.0, extent / 300));
            foreach (var (closed, pts) in parsed)
                yield return new Piece2D { Closed = closed && pts.Length >= 3, Points = Subdivide(pts, closed, maxStep) };
        }

        internal static Vec2[] Subdivide(Vec2[] pts, bool closed, double maxStep)
        {
            var outp = new List<Vec2>();
            int count = closed ? pts.Length : pts.Length - 1;
            for (int k = 0; k < count; k++)
            {
                Vec2 a = pts[k], b = pts[(k + 1) % pts.Length];
                int steps = Math.Max(1, (int)Math.Ceiling((b - a).Length / maxStep));
                for (int i = 0; i < steps; i++) outp.Add(Vec2.Lerp(a, b, i / (double)steps));
            }
            if (!closed) outp.Add(pts[pts.Length - 1]);
            // A lone point is doubled so every returned piece has at least two points.
            if (outp.Count == 1) outp.Add(outp[0]);
            return outp.ToArray();
        }

        // The body's foot on the plane: Box is a square, Pyramid and Prism share a polygonal
        // footprint (its Sides parameter), Custom uses its stored footprint; everything else
        // is a circle.
        private static Vec2[] BodyFootprint(PatternSettings s, int n)
        {
            // R is half of Size, so Box is a square with sides of length Size.
            double R = s.Size / 2;
            switch (s.Body)
            {
                case BodyType.Box:
                    return new[] { new Vec2(-R, -R), new Vec2(R, -R), new Vec2(R, R), new Vec2(-R, R) };
                case BodyType.Pyramid:
                case BodyType.Prism:
                    return PolygonCorners(Math.Max(3, s.PolygonSides), R);
                case BodyType.Custom:
                {
                    var f = s.CustomFootprint;
                    // Custom footprints are flat x, y pairs. With fewer than six values, the
                    // footprint falls back to a circle.
                    if (f == null || f.Length < 6) return Circle(R, n); // fewer than three points
                    return Enumerable.Range(0, f.Length / 2).Select(i => new Vec2(f[2 * i], f[2 * i + 1])).ToArray();
                }
                default:
                    return Circle(R, n);
            }
        }

        public static Vec2[] PolygonCorners(int sides, double r)
        {
            var corners = new Vec2[sides];
            for (int i = 0; i < sides; i++)
            {
                // The first corner is at the top (90°) and the rest go counter-clockwise. Four
                // sides at r = 1 give (0, 1), (-1, 0), (0, -1) and (1, 0).
                double a = 2 * Math.PI * i / sides + Math.PI / 2;
                corners[i] = new Vec2(r * Math.Cos(a), r * Math.Sin(a));
            }
            return corners;
        }

        private static Vec2[] Circle(double r, int n)
        {
            var pts = new Vec2[n];
            for (int i = 0; i < n; i++)
            {
                // Starts at (r, 0) and runs counter-clockwise with no repeated closing point.
                // Closing comes from the piece's Closed flag.
                double a = 2 * Math.PI * i / n;
                pts[i] = new Vec2(r * Math.Cos(a), r * Math.Sin(a));
            }
            return pts;
        }

        // Drops every point that coincides with its successor, so the joins between the
        // slot's arcs and straights leave no zero-length edges.
        private static IEnumerable<Vec2> RemoveDuplicates(List<Vec2> pts)
        {
            // The check wraps, so the last point is compared with the first. In a run of
            // coincident points, only the last one is kept.
            for (int i = 0; i < pts.Count; i++)
            {
                var next = pts[(i + 1) % pts.Count];
                if ((pts[i] - next).Length > 1e-9) yield return pts[i];
            }
        }
    }
}
