/*
 * Turns pattern settings into positioned 2-D shapes, in sketch-plane millimetres about the origin.
 * Generate picks one path by kind and layout: the whole sketch as one shape, Voronoi or sunflower
 * cells, lattice cells, generator points, or plain centres from Centers. Each path either
 * translates a ShapeTemplate outline to every position or builds a cell outline with CellPieces.
 * Centre filtering uses the shared thread-static DraftBox, and FarOutside acts only during
 * score-only or draft passes, so previews skip positions that cannot show. The lattice path and
 * the candidate-centre layouts compare their counts with MaxCandidates and throw instead of
 * running away.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Geometry of the 2-D pattern, in millimetres in the sketch-plane frame.</summary>
    public static class Pattern2D
    {
        /// <summary>Most candidate positions a layout may produce before it is refused as too dense.</summary>
        public const int MaxCandidates = 400000;

        /// <summary>While a draft pass runs: the region of the sketch that is drawn; shapes centred
        /// outside it are not generated. Null when the whole pattern is wanted.</summary>
        [ThreadStatic]
        public static (Vec2 min, Vec2 max)? DraftBox;

        /// <summary>
        /// Like <see cref="Generate"/>, but each cell keeps the local plan scale at its own
        /// position: sized to its neighbours rather than to the face's middle.
        /// Scale = 1 means measured size; Scale &lt; 1 means more count (denser).
        /// </summary>
        public static List<Shape2D> GradedVoronoi(PatternSettings s, CreaseFrame frame, PlanScale scale)
        {
            // Size is checked only when the kind's shape actually uses it, with the same rules
            // Generate applies.
            if (s.Pitch <= 0) throw new ArgumentException("Pitch must be > 0.");
            if (s.Size <= 0 && (s.Kind == PatternKind.Body ? s.BodyUsesSize : s.UsesSize))
                throw new ArgumentException("Size must be > 0.");
            // Scale is floored at 1e-9 so a zero zoom cannot make the pitch zero.
            // SizeFollowsRadius is a percentage clamped to [0, 1]: 150 gives follow = 1 and -20
            // gives follow = 0.
            double pitch = s.Pitch * Math.Max(s.Scale, 1e-9), follow = Math.Max(0, Math.Min(1, s.SizeFollowsRadius / 100.0));
            // The 0.001 floor keeps Math.Pow with a negative exponent finite when the plan scale
            // reaches zero or goes below it.
            Func<double, double> localScale = y => Math.Max(0.001, scale.At(y));
            // The spacing at height y is pitch × ls^(follow − 1). With pitch 4 and ls 2, follow 0
            // gives 4 × 0.5 = 2 mm, while follow 1 keeps 4 mm whatever the scale.
            var cells = VoronoiCells.Graded(y => pitch * Math.Pow(localScale(y), follow - 1), s.Randomness, s.Seed,
                frame.Min.X, frame.Max.X, frame.Min.Y, frame.Max.Y, frame.Period, new Vec2(s.OffsetX, s.OffsetY));
            // A null template marks cell mode. Otherwise the outline is built once and only
            // translated to each seed.
            var template = s.Effective == ShapeType.Cell ? null : ShapeTemplate(s);
            var result = new List<Shape2D>();
            foreach (var cell in cells)
            {
                // The scale is sampled at the seed's own Y, the same coordinate the spacing
                // function above varies with. The exponent is follow for bodies and follow − 1
                // otherwise: with follow 1 and ls 0.5, a body gets Scale × 0.5 and a flat shape
                // keeps Scale × 1.
                double ls = localScale(cell.Seed.Y);
                // a cell shape keeps its own corners; its web width is scaled back by 1/ls
                var shape = new Shape2D { Center = cell.Seed, Placed = true,
                    Scale = s.Scale * Math.Pow(ls, s.HasBody ? follow : follow - 1) };
                if (template == null)
                {
                    // The cell corners are already at final size, so Scale is reset to 1 to keep
                    // them from being scaled a second time.
                    shape.Scale = 1;
                    shape.Pieces.AddRange(CellPieces(cell.Corners, s, 1 / ls));
                }
                else foreach (var p in template)
                        shape.Pieces.Add(new Piece2D { Closed = p.Closed,
                            Points = p.Points.Select(q => q + cell.Seed).ToArray() });
                // A cell whose inset collapses produces no pieces and is dropped, so the result
                // may hold fewer shapes than cells.
                if (shape.Pieces.Count > 0) result.Add(shape);
            }
            return result;
        }

        /// <summary>
        /// All positioned shapes for the settings, given the extent to cover in the sketch plane
        /// (centred on the origin).
        /// </summary>
        public static List<Shape2D> Generate(PatternSettings s, double width, double height, int around = 0,
            FaceOutline outline = null)
        {
            var result = new List<Shape2D>();
            // A Sketch pattern is the drawn sketch itself, one shape at the origin. It is returned
            // before the pitch check, and the list is empty when the sketch has no usable curve.
            if (s.Kind == PatternKind.Sketch)
            {
                var one = new Shape2D { Center = new Vec2(0, 0) };
                one.Pieces.AddRange(SketchPieces(s));
                if (one.Pieces.Count > 0) result.Add(one);
                return result;
            }
            // Validation comes after the sketch branch because every remaining layout depends on
            // the pitch.
            if (s.Pitch <= 0) throw new ArgumentException("Pitch must be > 0.");
            if (s.Size <= 0 && (s.Kind == PatternKind.Body ? s.BodyUsesSize : s.UsesSize))
                throw new ArgumentException("Size must be > 0.");

            if (s.Layout == PatternLayout.Voronoi)
            {
                var voronoiTemplate = s.Effective == ShapeType.Cell ? null : ShapeTemplate(s);
                // The Voronoi cells are built over the centred extent, and `around` is passed
                // straight through.
                foreach (var cell in VoronoiCells.Generate(s.Pitch, s.Randomness, s.Seed, -width / 2, width / 2, -height / 2, height / 2, around))
                {
                    // Seeds outside the half extents are dropped even if the generator returned
                    // them. The bounds are inclusive, so a seed exactly on the edge is kept.
                    if (Math.Abs(cell.Seed.X) > width / 2 || Math.Abs(cell.Seed.Y) > height / 2) continue;
                    var shape = new Shape2D { Center = cell.Seed };
                    if (voronoiTemplate == null)
                        shape.Pieces.AddRange(CellPieces(cell.Corners, s));
                    else foreach (var p in voronoiTemplate)
                        shape.Pieces.Add(new Piece2D { Closed = p.Closed,
                            Points = p.Points.Select(q => q + cell.Seed).ToArray() });
                    if (shape.Pieces.Count > 0) result.Add(shape);
                }
                return result;
            }

            // Spiral in cell mode needs its own branch: ShapeTemplate throws for cell shapes on
            // layouts other than the square and hex grids. The cells come from the sunflower point
            // set instead.
            if (s.Layout == PatternLayout.Spiral && s.Effective == ShapeType.Cell)
            {
                // This is a radius, half the extent's diagonal: a 60 × 80 extent gives 50.
                double spacing = Math.Sqrt(width * width + height * height) / 2;   // the footprint's own bound
                foreach (var cell in VoronoiCells.Sunflower(s.Pitch, spacing))
                {
                    // Cells seeded beyond that circle are skipped. This path and the Voronoi path
                    // apply neither DraftBox nor FarOutside.
                    if (cell.Seed.Length > spacing) continue;
                    var shape = new Shape2D { Center = cell.Seed };
                    shape.Pieces.AddRange(CellPieces(cell.Corners, s));
                    if (shape.Pieces.Count > 0) result.Add(shape);
                }
                return result;
            }

            // Lattice layouts build their own cells and do their own count check.
            if (s.IsLatticeLayout) return LatticeShapes(s, width, height, outline);

            if (s.Layout == PatternLayout.Generative)
            {
                // The frame spans the same centred box as the other layouts; its remaining fields
                // keep their defaults.
                var frame = new CreaseFrame { Min = new Vec2(-width / 2, -height / 2), Max = new Vec2(width / 2, height / 2) };
                var generated = Generative(s, frame);
                return generated;
            }

            // The outline is built once and reused for every centre. In cell mode ShapeTemplate
            // throws unless the layout is the square or hex grid.
            var template = ShapeTemplate(s);
            foreach (var center in Centers(s, width, height))
            {
                // a shape far outside the face is skipped before it is laid out
                if (FarOutside(center, template, outline, s)) continue;
                // outside the drawn region of a draft pass: not generated
                if (DraftBox is var box && box != null &&
                    (center.X < box.Value.min.X || center.Y < box.Value.min.Y ||
                     center.X > box.Value.max.X || center.Y > box.Value.max.Y)) continue;
                // Each piece gets new translated point arrays, so the shared template is never
                // altered.
                var shape = new Shape2D { Center = center };
                foreach (var p in template)
                    shape.Pieces.Add(new Piece2D
                    {
                        Closed = p.Closed,
                        Points = p.Points.Select(q => q + center).ToArray()
                    });
                result.Add(shape);
            }
            return result;
        }

        /// <summary>
        /// The lattice layouts: a point lattice, the cells it bounds, the shape on each cell.
        /// Shape = Cell draws the cell itself; Turn-with-cell turns the shape by its cell's angle.
        /// </summary>
        private static List<Shape2D> LatticeShapes(PatternSettings s, double width, double height, FaceOutline outline)
        {
            // The lattice covers the centred box and receives the face outline.
            var lat = GeoLattice.Build(s.LatticeSettings(), new Vec2(-width / 2, -height / 2),
                new Vec2(width / 2, height / 2), 0, outline);
            // The count is checked after the lattice is built, on the number of cells it produced.
            CheckCount(lat.Cells.Count);
            var template = s.Effective == ShapeType.Cell ? null : ShapeTemplate(s);
            var result = new List<Shape2D>();
            foreach (var cell in lat.Cells)
            {
                var center = cell.Center;
                // A cell centred outside the box is skipped, like the Voronoi seeds in Generate.
                if (Math.Abs(center.X) > width / 2 || Math.Abs(center.Y) > height / 2) continue;
                if (FarOutside(center, template, outline, s)) continue;
                if (DraftBox is var box && box != null &&
                    (center.X < box.Value.min.X || center.Y < box.Value.min.Y ||
                     center.X > box.Value.max.X || center.Y > box.Value.max.Y)) continue;
                // The angle is in degrees and is stored on the shape. The template points
                // themselves are not turned here.
                double angle = s.TurnWithCell ? CellAngle(s, cell) : 0;
                var shape = new Shape2D { Center = center, Angle = angle };
                if (template == null)
                {
                    // The corners are counter-rotated about the centre by the shape's angle, so
                    // the outline lands on the cell's real corners once that angle is applied. At
                    // 180° each corner is mirrored through the centre.
                    double back = -angle * Math.PI / 180;   // the shape reaches its own cell's corners
                    shape.Pieces.AddRange(CellPieces(cell.Corners.Select(i =>
                        center + (lat.Vertices[i] - center).Rotated(back)).ToArray(), s));
                }
                else foreach (var p in template)
                    shape.Pieces.Add(new Piece2D { Closed = p.Closed,
                        Points = p.Points.Select(q => q + center).ToArray() });
                // Cells whose inset collapses to nothing are left out.
                if (shape.Pieces.Count > 0) result.Add(shape);
            }
            return result;
        }

        /// <summary>During a score-only or draft pass: true when a shape at <paramref name="c"/> lies
        /// outside the face outline and farther from its edge than the shape's reach (its template
        /// radius times the score reach, plus the margin). Never true for wrapped or periodic
        /// outlines, bodies, following shapes or modifiers that move positions.</summary>
        private static bool FarOutside(Vec2 c, List<Piece2D> template, FaceOutline outline, PatternSettings s)
        {
            // A full build keeps every candidate; only score-only and draft passes are allowed to
            // cull.
            if (!PatternComposer.ScoreOnly && !EdgeFlow.Draft) return false;
            if (outline == null || outline.IsEmpty || outline.Period > 0 || outline.Around > 0 ||
                s.HasBody || s.Follows || PositionField.Moves(s.Modifiers, PositionField.ForPattern)) return false;
            // The reach is the template's farthest vertex from its origin.
            double size = 0;
            if (template != null)
                foreach (var p in template)
                    foreach (var v in p.Points) size = Math.Max(size, v.Length);
            else size = s.Pitch;   // a cell shape: reach taken as one pitch
            // The margin is divided by Scale because the template is in unzoomed pattern units,
            // which Place multiplies by Scale. For example, radius 3, ScoreOnlyReach 2, margin 1
            // and Scale 0.5 give 3 × 2 + 1 / 0.5 = 8.
            size = size * PatternComposer.ScoreOnlyReach
                + Math.Max(0, s.Margin) / Math.Max(s.Scale, 1e-9);
            // A shape is culled only when its centre is outside the outline and at least the reach
            // away from its edge. Centres inside, or close outside, are kept.
            return !outline.Contains(c) && outline.DistanceToEdge(c, size) >= size;
        }

        /// <summary>The angle that turns a shape with its cell: the radial direction (-90°) for the
        /// ring grid's cells, 180° for a flipped lattice cell, else 0.</summary>
        public static double CellAngle(PatternSettings s, GeoCell cell)
            => s.Layout == PatternLayout.RingGrid
                ? (cell.Center.Length >= 1e-9 ? Math.Atan2(cell.Center.Y, cell.Center.X) * 180 / Math.PI - 90 : 0)
                : (cell.Flipped ? 180 : 0);

        /// <summary>
        /// Generative mode: points are sown by the generator stack, and the shape is instanced
        /// at each, at the stack point's own position, scale and angle.
        /// </summary>
        public static List<Shape2D> Generative(PatternSettings s, CreaseFrame frame)
        {
            // Pitch is not checked here, because the generator stack sets the spacing.
            if (s.Size <= 0 && (s.Kind == PatternKind.Body ? s.BodyUsesSize : s.UsesSize))
                throw new ArgumentException("Size must be > 0.");
            // Shape = Cell turns the stack's own points into Voronoi cells
            if (s.Effective == ShapeType.Cell) return GenerativeCells(s, frame);
            // The default outline, used by every group without its own body rule.
            var template = ShapeTemplate(s);
            // a generator's shape rule (Body) overrides the settings' body for its instances
            var templates = new Dictionary<int, List<Piece2D>>();
            // Gives each group's outline, building an overriding body's outline at most once per
            // group through the dictionary.
            List<Piece2D> TemplateOf(int group)
            {
                // A generator's body rule counts only when the settings have a body, the group
                // index is within the generator list, and that generator names a body type.
                var rule = s.HasBody && group < s.Generators.Count && s.Generators[group].BodyType != BodyType.None
                    ? s.Generators[group].BodyType : BodyType.None;
                // A rule equal to the settings' body reuses the shared template and saves a
                // rebuild.
                if (rule == BodyType.None || rule == s.Body) return template;
                if (!templates.TryGetValue(group, out var t))
                {
                    // The settings are cloned so that changing Body here does not affect the
                    // caller or the other groups.
                    var def = s.Clone();
                    def.Body = rule;
                    templates[group] = t = ShapeTemplate(def);
                }
                return t;
            }
            var result = new List<Shape2D>();
            // Each generated point brings its position, scale and angle, plus the index of the
            // generator that made it.
            foreach (var (p, group) in PointGenerators.Points(s.Generators, frame))
            {
                // Placed marks positions taken from the stack. Scale and Angle come from the point
                // rather than from the settings.
                var shape = new Shape2D { Center = p.P, Placed = true, Scale = p.Scale, Angle = p.Angle, Group = group };
                // Each shape records its generator's body type, so a later stage can tell one
                // group's body from another's.
                if (s.HasBody && group < s.Generators.Count) shape.Body = s.Generators[group].BodyType;
                foreach (var piece in TemplateOf(group))
                    shape.Pieces.Add(new Piece2D
                    {
                        Closed = piece.Closed,
                        Points = piece.Points.Select(q => q + p.P).ToArray()
                    });
                result.Add(shape);
            }
            return result;
        }

        /// <summary>
        /// Cell-mode with the generative layout: the generators' points become Voronoi
        /// generators within the frame's padded extent.
        /// </summary>
        private static List<Shape2D> GenerativeCells(PatternSettings s, CreaseFrame frame)
        {
            var seeds = new List<Vec2>();
            var groups = new List<int>();
            foreach (var (p, group) in PointGenerators.Points(s.Generators, frame))
            { seeds.Add(p.P); groups.Add(group); }
            var result = new List<Shape2D>();
            // With no points at all, the result is empty and no note is added.
            if (seeds.Count == 0) return result;
            int open;
            // Cells are built over the frame's padded extent and repeat period. `open` counts
            // points whose cell does not close.
            var cells = VoronoiCells.OfPoints(seeds, frame.PadMin.X, frame.PadMax.X,
                frame.PadMin.Y, frame.PadMax.Y, frame.Period, frame.PeriodStart, out open);
            foreach (var cell in cells)
            {
                // Cell corners are final geometry, so Scale stays 1 as in the graded cells.
                var shape = new Shape2D { Center = cell.Seed, Placed = true, Scale = 1, Group = groups[cell.I] };
                shape.Pieces.AddRange(CellPieces(cell.Corners, s));
                if (shape.Pieces.Count > 0) result.Add(shape);
            }
            // a point without a closed cell is drawn nowhere: the notes say so
            if (cells.Count == 0)
                frame.Notes.Add("Shape = Cell: the generators' points close no cell — a cell needs points on every side (add a fill, rows or rings around them)");
            else if (open > 0) frame.Notes.Add(
                $"Shape = Cell: {open:N0} point(s) at the open end of the pattern have no closed cell (nothing beyond them on one side)");
            // Points with open cells produce no shape, so the result can be shorter than the point
            // list.
            return result;
        }

        /// <summary>Size that guarantees the shape covers a face: the face's size, grown by the
        /// offset and shrunk by the scale.</summary>
        public static double AutoSize(PatternSettings s, double faceSizeMm)
        {
            // The offset pushes the pattern off centre, so the larger offset is added on both
            // sides. For example, face 100, offsets 5 and -8, and Scale 2 give (100 + 16) / 2 =
            // 58.
            double reach = Math.Max(Math.Abs(s.OffsetX), Math.Abs(s.OffsetY));
            return (faceSizeMm + 2 * reach) / s.Scale;
        }

        /// <summary>
        /// Size that covers the box from <paramref name="min"/> to <paramref name="max"/> at any
        /// rotation: the diagonal of the square about the origin that reaches the box's farthest side.
        /// </summary>
        public static double CoverSize(Vec2 min, Vec2 max)
        {
            // The farthest side from the origin sets a centred square's half-side, and that
            // square's diagonal covers it at any angle. Box (-30, -10) to (20, 40) gives reach 40
            // and a size of about 113.1.
            double reach = Math.Max(Math.Max(Math.Abs(min.X), Math.Abs(max.X)),
                                    Math.Max(Math.Abs(min.Y), Math.Abs(max.Y)));
            return 2 * Math.Sqrt(2) * reach;
        }

        /// <summary>Where a pattern-plane point ends up after the zoom/angle/move transform.</summary>
        public static Vec2 Place(Vec2 p, PatternSettings s)
            => (p * s.Scale).Rotated(s.Rotation * Math.PI / 180) + new Vec2(s.OffsetX, s.OffsetY);

        /// <summary>
        /// The yield-based layouts run their count check only when first enumerated, but
        /// PoissonDisk runs and checks as soon as it is called.
        /// </summary>
        public static IEnumerable<Vec2> Centers(PatternSettings s, double width, double height)
        {
            switch (s.Layout)
            {
                // Running-bond rows shifted by RowShift.
                case PatternLayout.Staggered: return Staggered(s, width, height);
                // Concentric rings.
                case PatternLayout.Radial: return Radial(s, width, height);
                // Golden-angle sunflower points.
                case PatternLayout.Spiral: return Spiral(s, width, height);
                // Pitch is the kept spacing here, not a hole size
                case PatternLayout.Random: return PoissonDisk(s.Pitch, s.Seed, width, height);
                // The square and hex grids, and any layout not named above, fall through to the
                // plain grid.
                default: return Grid(s, width, height);
            }
        }

        /// <summary>
        /// The count is a double so that estimates from large extents cannot overflow before the
        /// comparison.
        /// </summary>
        private static void CheckCount(double count)
        {
            if (count > MaxCandidates)
                throw new InvalidOperationException(
                    $"Pattern too dense: {count:N0} positions. Increase pitch or set a smaller width/height.");
        }

        /// <summary>Running-bond rows whose joints shift sideways by RowShift × pitch.</summary>
        private static IEnumerable<Vec2> Staggered(PatternSettings s, double width, double height)
        {
            // The row spacing comes from RowStep, independent of the pitch.
            double dx = s.Pitch, dy = s.RowStep;
            // Half the columns plus one spare: width 100 and pitch 10 give 6, so x runs from −70
            // to 60 before clipping.
            int nx = (int)Math.Ceiling(width / 2 / dx) + 1;
            int ny = (int)Math.Ceiling(height / 2 / dy) + 1;
            // Long arithmetic keeps the product from overflowing int for very small pitches.
            CheckCount((2L * nx + 1) * (2L * ny + 1));
            double hw = width / 2, hh = height / 2;
            for (int j = -ny; j <= ny; j++)
            {
                // For example, RowShift 0.5 and pitch 10: row 3 shifts 15, wrapped to 5; row −1
                // shifts −5, also wrapped to 5.
                double shift = j * s.RowShift * dx;
                shift -= Math.Floor(shift / dx) * dx;   // wrap into [0, pitch): same brick, fewer candidates
                // After wrapping, every row moves right by 0 to one pitch, so the loop starts one
                // column further left to keep the left edge covered.
                for (int i = -nx - 1; i <= nx; i++)
                {
                    double x = i * dx + shift, y = j * dy;
                    // Candidates are clipped to the box inclusively.
                    if (Math.Abs(x) <= hw && Math.Abs(y) <= hh) yield return new Vec2(x, y);
                }
            }
        }

        /// <summary>Concentric rings stepped by s.Pitch, with point counts sized to keep the spacing.</summary>
        private static IEnumerable<Vec2> Radial(PatternSettings s, double width, double height)
        {
            // The rings reach the extent's corner, not just its sides.
            double hw = width / 2, hh = height / 2;
            double reach = Math.Sqrt(hw * hw + hh * hh);
            int rings = (int)Math.Ceiling(reach / s.Pitch);
            // The estimate uses the disc area in pitch units, about π·rings², plus the centre
            // point.
            CheckCount(Math.PI * rings * rings + 1);
            // The centre is always the first position, whatever the extent.
            yield return new Vec2(0, 0);
            for (int k = 1; k <= rings; k++)
            {
                // Ring k lies at k pitches from the centre.
                double r = k * s.Pitch;
                // Ring k gets about 2πk points, so the arc spacing stays near one pitch: ring 1
                // has 6 points and ring 2 has 13.
                int n = Math.Max(1, (int)Math.Round(2 * Math.PI * r / s.Pitch));
                for (int i = 0; i < n; i++)
                {
                    // Every ring starts at angle 0, so the rings' first points line up along +X.
                    double ang = 2 * Math.PI * i / n;
                    double x = r * Math.Cos(ang), y = r * Math.Sin(ang);
                    // Ring points outside the box are dropped, so the outer rings are partial.
                    if (Math.Abs(x) <= hw && Math.Abs(y) <= hh) yield return new Vec2(x, y);
                }
            }
        }

        /// <summary>Sunflower spiral (golden angle) filling the same square as the other layouts.</summary>
        private static IEnumerable<Vec2> Spiral(PatternSettings s, double width, double height)
        {
            double hw = width / 2, hh = height / 2;
            // The spiral must reach the box corner.
            double reach = Math.Sqrt(hw * hw + hh * hh);
            double c = s.Pitch / 1.68;   // √(area per point) before the square is cut: nearest neighbours ≈ pitch inside
            // Point i sits at radius c√i, so (reach / c)² points end at the reach. For example,
            // reach 50 and pitch 8.4 give c = 5, 100 points, and a last radius of 50.
            double count = reach / c * (reach / c);
            CheckCount(count);
            // The golden angle, about 2.4 rad, spreads the points evenly around the centre.
            double golden = Math.PI * (3 - Math.Sqrt(5));
            // The loop includes i equal to the fractional count, so the last point can reach the
            // corner.
            for (int i = 0; i <= count; i++)
            {
                double r = c * Math.Sqrt(i), ang = i * golden;
                var p = new Vec2(r * Math.Cos(ang), r * Math.Sin(ang));
                if (Math.Abs(p.X) <= hw && Math.Abs(p.Y) <= hh) yield return p;
            }
        }

        /// <summary>Bridson's Poisson-disk sampling: random points with at least r spacing, kept only inside the square.</summary>
        public static List<Vec2> PoissonDisk(double r, int seed, double width, double height)
        {
            double hw = width / 2, hh = height / 2;
            // The density estimate allows about 0.6·r² of area per point.
            CheckCount(width * height / (r * r * 0.6));
            // With a cell side of r/√2 the cell diagonal equals r, so each cell holds at most one
            // accepted point.
            double cell = r / Math.Sqrt(2);
            // The extra column and row absorb points that sit exactly on the far edge.
            int gx = (int)Math.Ceiling(width / cell) + 1, gy = (int)Math.Ceiling(height / cell) + 1;
            // −1 marks an empty cell.
            var grid = new int[gx * gy];
            for (int i = 0; i < grid.Length; i++) grid[i] = -1;
            var pts = new List<Vec2>();
            var active = new List<int>();
            var rng = new Random(seed);
            // Coordinates are clamped into the grid so that edge points index safely.
            int GX(double x) => Math.Min(gx - 1, Math.Max(0, (int)((x + hw) / cell)));
            int GY(double y) => Math.Min(gy - 1, Math.Max(0, (int)((y + hh) / cell)));
            // Each new point is recorded in the point list, in the active list and in its grid
            // cell.
            void Add(Vec2 p) { pts.Add(p); active.Add(pts.Count - 1); grid[GY(p.Y) * gx + GX(p.X)] = pts.Count - 1; }
            bool Clear(Vec2 p)
            {
                int cx = GX(p.X), cy = GY(p.Y);
                // Two cells each way span about 1.41 r, which covers every point that could lie
                // within r.
                for (int j = Math.Max(0, cy - 2); j <= Math.Min(gy - 1, cy + 2); j++)
                    for (int i = Math.Max(0, cx - 2); i <= Math.Min(gx - 1, cx + 2); i++)
                    {
                        int n = grid[j * gx + i];
                        if (n >= 0 && (pts[n] - p).Length < r) return false;
                    }
                return true;
            }

            // Sampling always starts at the origin, so the origin is always in the result and a
            // given seed repeats the same set.
            Add(new Vec2(0, 0));
            while (active.Count > 0)
            {
                // A random active point is tried, not the newest one.
                int slot = rng.Next(active.Count);
                var from = pts[active[slot]];
                bool placed = false;
                // After 30 failed candidates the point is retired.
                for (int k = 0; k < 30 && !placed; k++)
                {
                    double a = rng.NextDouble() * 2 * Math.PI;
                    // Candidates are drawn between r and 2r from the chosen point, so none is too
                    // close to it.
                    double d = r * (1 + rng.NextDouble());
                    var q = new Vec2(from.X + d * Math.Cos(a), from.Y + d * Math.Sin(a));
                    if (Math.Abs(q.X) <= hw && Math.Abs(q.Y) <= hh && Clear(q)) { Add(q); placed = true; }
                }
                // Swap-remove keeps retiring a point constant-time; the order of the active list
                // does not matter.
                if (!placed) { active[slot] = active[active.Count - 1]; active.RemoveAt(active.Count - 1); }
            }
            return pts;
        }

        private static IEnumerable<Vec2> Grid(PatternSettings s, double width, double height)
        {
            double dx = s.Pitch;
            // The hex row step of pitch·√3/2 puts neighbours in adjacent rows one pitch apart:
            // pitch 10 gives 8.66.
            double dy = s.Layout == PatternLayout.HexGrid ? s.Pitch * Math.Sqrt(3) / 2 : s.RowStep;
            int nx = (int)Math.Ceiling(width / 2 / dx) + 1;
            int ny = (int)Math.Ceiling(height / 2 / dy) + 1;
            // The grid does the same long-count check as CheckCount.
            long count = (2L * nx + 1) * (2L * ny + 1);
            if (count > MaxCandidates)
                throw new InvalidOperationException(
                    $"Pattern too dense: {count:N0} positions. Increase pitch or set a smaller width/height.");
            double hw = width / 2, hh = height / 2;
            for (int j = -ny; j <= ny; j++)
            {
                // Math.Abs is needed because C#'s % returns −1 for odd negative j, and those rows
                // must shift too.
                double rowShift = s.Layout == PatternLayout.HexGrid && (Math.Abs(j) % 2 == 1) ? dx / 2 : 0;
                for (int i = -nx; i <= nx; i++)
                {
                    double x = i * dx + rowShift, y = j * dy;
                    if (Math.Abs(x) <= hw && Math.Abs(y) <= hh) yield return new Vec2(x, y);
                }
            }
        }

        /// <summary>A Shape = Cell shape's geometry: the cell's outline inset by half of
        /// <see cref="PatternSettings.WebWidth"/>. Sharp corners give one open piece per side; a
        /// <see cref="PatternSettings.CornerRadius"/> gives a single closed, rounded loop.</summary>
        public static List<Piece2D> CellPieces(Vec2[] corners, PatternSettings s, double unit = 1)
        {
            // `unit` scales the web inset and the corner radius together: web width 2 with unit
            // 0.5 gives an inset of 0.5.
            double inset = Math.Max(0, s.WebWidth) / 2 * unit, r = s.CornerRadius * unit;
            // The edges are split into steps of at most an eighth of the pitch, but never finer
            // than 0.05 mm.
            double maxStep = Math.Max(0.05, s.Pitch / 8);
            var pieces = new List<Piece2D>();
            if (s.CornerRadius <= 0)
            {
                // The cell outline is inset with no corner rounding.
                var sq = VoronoiCells.Inset(corners, inset, 0, 6);
                for (int k = 0; k < sq.Length; k++)            // each side an open piece
                    pieces.Add(new Piece2D { Closed = false, Points = Subdivide(new[] { sq[k], sq[(k + 1) % sq.Length] }, maxStep, false) });
            }
            else
            {
                // The rounding uses Segments/6, with a minimum of 3.
                var arc = VoronoiCells.Inset(corners, inset, r, Math.Max(3, s.Segments / 6));
                // An inset that collapses below three points adds no piece.
                if (arc.Length >= 3) pieces.Add(new Piece2D { Closed = true, Points = Subdivide(arc, maxStep, true) });
            }
            return pieces;
        }

        /// <summary>
        /// An open list of n points has n − 1 segments; a closed one adds the segment back to the
        /// start.
        /// </summary>
        private static Vec2[] Subdivide(Vec2[] pts, double step, bool closed)
        {
            var o = new List<Vec2>();
            int n = closed ? pts.Length : pts.Length - 1;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Length];
                // For example, a segment of length 1 with step 0.3 splits into ceil(3.33) = 4
                // parts.
                int m = Math.Max(1, (int)Math.Ceiling((b - a).Length / step));
                for (int j = 0; j < m; j++) o.Add(Vec2.Lerp(a, b, (double)j / m));
            }
            // Each segment adds only its start point, so an open curve needs its last point added
            // here.
            if (!closed) o.Add(pts[pts.Length - 1]);
            return o.ToArray();
        }

        /// <summary>Moves a custom shape's curves so their bounding box is centred on the origin,
        /// unless the origin already lies within the box grown by a tenth of its size on each side.</summary>
        /// <returns>A line for the warnings, or null when the curves stay put.</returns>
        public static string CentreCustomShape(List<ShapeCurve> curves)
        {
            // Points are flat x,y pairs: even indices hold x and odd indices hold y.
            var xs = curves.SelectMany(c => c.Points.Where((_, i) => i % 2 == 0)).ToList();
            var ys = curves.SelectMany(c => c.Points.Where((_, i) => i % 2 == 1)).ToList();
            // With no points there is nothing to centre.
            if (xs.Count == 0) return null;
            double minX = xs.Min(), maxX = xs.Max(), minY = ys.Min(), maxY = ys.Max();
            // The box is grown by a tenth of its width and height before the origin test.
            double mx = 0.1 * (maxX - minX), my = 0.1 * (maxY - minY);
            // For example, x from 5 to 15 grows to 4 to 16. That excludes 0, so the shape moves by
            // cx = 10 if y fails the same way.
            if (0 >= minX - mx && 0 <= maxX + mx && 0 >= minY - my && 0 <= maxY + my) return null;
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            foreach (var c in curves)
                for (int i = 0; i + 1 < c.Points.Length; i += 2)
                { c.Points[i] -= cx; c.Points[i + 1] -= cy; }
            // The message gives the distance from the origin to the box's middle, to one decimal,
            // in mm.
            return $"centred on its middle (the sketch's origin lies {Math.Sqrt(cx * cx + cy * cy):0.#} mm away, outside the shape)";
        }

        /// <summary>Each shape, centred on its own origin, with its optional body.</summary>
        public static List<Piece2D> ShapeTemplate(PatternSettings s)
        {
            // Circles and other sampled outlines get at least 4 points.
            int n = Math.Max(4, s.Segments);
            double rot = s.ShapeRotation * Math.PI / 180;
            var pieces = new List<Piece2D>();
            switch (s.Effective)
            {
                // The cell's repeat area is a hexagon with circumradius pitch/√3 for the hex grid,
                // or a pitch × RowStep rectangle otherwise.
                case ShapeType.Cell:      // the cell's own stroked wall
                {
                    // the lattice's repeat area, about its own origin: hexagonal for the hex
                    // lattice, the rectangle otherwise
                    Vec2[] rect = s.Layout == PatternLayout.HexGrid
                        ? Enumerable.Range(0, 6).Select(k =>
                        { double a = Math.PI / 6 + k * Math.PI / 3; return new Vec2(Math.Cos(a), Math.Sin(a)) * (s.Pitch / Math.Sqrt(3)); }).ToArray()
                        : new[] { new Vec2(-s.Pitch / 2, -s.RowStep / 2), new Vec2(s.Pitch / 2, -s.RowStep / 2),
                                  new Vec2(s.Pitch / 2, s.RowStep / 2), new Vec2(-s.Pitch / 2, s.RowStep / 2) };
                    // This builder only gives cells for the square and hex grids; any other layout
                    // throws here.
                    if (s.Layout != PatternLayout.SquareGrid && s.Layout != PatternLayout.HexGrid)
                        throw new ArgumentException("Shape = Cell works with the "
                            + string.Join(", ", new[] { PatternLayout.SquareGrid, PatternLayout.HexGrid, PatternLayout.TriangleGrid, PatternLayout.RingGrid, PatternLayout.Voronoi, PatternLayout.Spiral }.Select(l => EnumText.Of(l)))
                            + " and Generative layouts (their cells fill the face).");
                    // The repeat area is walled like any other cell.
                    pieces.AddRange(CellPieces(rect, s));
                    break;
                }
                case ShapeType.Circle:
                    // A closed loop of n points on radius Size/2.
                    pieces.Add(new Piece2D { Closed = true, Points = Circle(s.Size / 2, n) });
                    break;
                case ShapeType.Polygon:
                {
                    // Every side gets the same number of steps, so the total point count stays
                    // near n.
                    int sides = Math.Max(3, s.PolygonSides);
                    // For example, n 32 and 6 sides give 5 steps, or 6 points per side.
                    int steps = Math.Max(2, n / sides);
                    var corners = PolygonCorners(sides, s.Size / 2);
                    for (int k = 0; k < sides; k++)
                    {
                        var a = corners[k]; var b = corners[(k + 1) % sides];
                        var pts = new Vec2[steps + 1];
                        for (int i = 0; i <= steps; i++) pts[i] = Vec2.Lerp(a, b, (double)i / steps);
                        // Each polygon side is a separate open piece.
                        pieces.Add(new Piece2D { Closed = false, Points = pts });
                    }
                    break;
                }
                case ShapeType.Slot:
                {
                    double w = Math.Min(s.SlotWidth, s.Size);   // a slot cannot be wider than it is long
                    double r = w / 2;                           // the caps' radius
                    // `half` is the distance from the centre to each cap's centre: Size 20 and
                    // width 6 give r 3 and half 7.
                    double half = Math.Max(0, (s.Size - w) / 2);
                    // Each cap uses half the circle's segment count.
                    int capSeg = Math.Max(4, n / 2);
                    double step = Math.PI * r / capSeg;         // cap segment length (a half circle's round)
                    // The straight sides are split to match the cap step: r 3 and 16 cap segments
                    // give a step near 0.589 and round(14 / 0.589) = 24 parts.
                    int sides = Math.Max(1, (int)Math.Round(2 * half / Math.Max(step, 1e-9)));
                    var pts = new List<Vec2>();
                    // The right cap runs from −90° to +90° about (half, 0).
                    for (int i = 0; i <= capSeg; i++)
                    {
                        double a = -Math.PI / 2 + Math.PI * i / capSeg;
                        pts.Add(new Vec2(half + r * Math.Cos(a), r * Math.Sin(a)));
                    }
                    // The top edge's inner points run right to left, from the right cap's end to
                    // the left cap.
                    for (int i = 1; i < sides; i++) pts.Add(new Vec2(half - 2 * half * i / sides, r));
                    // The left cap runs from 90° to 270° about (−half, 0).
                    for (int i = 0; i <= capSeg; i++)
                    {
                        double a = Math.PI / 2 + Math.PI * i / capSeg;
                        pts.Add(new Vec2(-half + r * Math.Cos(a), r * Math.Sin(a)));
                    }
                    // The bottom edge runs left to right, back to the first point.
                    for (int i = 1; i < sides; i++) pts.Add(new Vec2(-half + 2 * half * i / sides, -r));
                    // When Size equals the width, half is 0 and the caps' ends coincide; removing
                    // the duplicates keeps the loop free of zero-length edges.
                    pieces.Add(new Piece2D { Closed = true, Points = RemoveDuplicates(pts).ToArray() });
                    break;
                }
                case ShapeType.Custom:
                    // A custom shape uses the stored curves, or a circle when there are none.
                    pieces.AddRange(CustomPieces(s, n));
                    break;
                case ShapeType.Point:
                    // A Point shape with a body uses the body's footprint; without one it is a
                    // single open vertex at the origin.
                    if (s.HasBody)
                        pieces.Add(new Piece2D { Closed = true, Points = BodyFootprint(s, n) });
                    else
                        pieces.Add(new Piece2D { Closed = false, Points = new[] { new Vec2(0, 0) } });
                    break;
            }

            // The rotation is applied after every case, including the cell wall, and is skipped
            // when it is effectively zero.
            if (Math.Abs(rot) > 1e-12)
                foreach (var p in pieces)
                    p.Points = p.Points.Select(v => v.Rotated(rot)).ToArray();
            return pieces;
        }

        /// <summary>A sketch's drawn geometry as a pattern shape: its curves, densified enough
        /// that a shell slot follows them. A sketch with no usable curve is a circle of Size.</summary>
        private static IEnumerable<Piece2D> CustomPieces(PatternSettings s, int n)
        {
            // Null curves, and curves with fewer than two numbers, are dropped. An odd trailing
            // number is ignored by the pair count.
            var curves = (s.CustomShape ?? new List<ShapeCurve>())
                .Where(c => c?.Points != null && c.Points.Length >= 2)
                .Select(c => (c.Closed, pts: Enumerable.Range(0, c.Points.Length / 2).Select(i => new Vec2(c.Points[2 * i], c.Points[2 * i + 1])).ToArray()))
                .ToList();
            // With no usable curve the shape falls back to a circle of Size.
            if (curves.Count == 0)
            {
                yield return new Piece2D { Closed = true, Points = Circle(s.Size / 2, n) };
                yield break;
            }
            // the step of an n-gon on the shape's outermost radius, never below 0.001 mm
            double maxStep = Math.Max(0.001, 2 * Math.PI * curves.SelectMany(c => c.pts).Max(p => p.Length) / n);
            // Each curve is densified with the internal Subdivide overload, which never returns
            // fewer than two vertices.
            foreach (var (closed, pts) in curves)
                yield return new Piece2D
                {
                    // a closed curve with fewer than 3 points is no loop
                    Closed = closed && pts.Length >= 3,
                    Points = Subdivide(pts, closed, maxStep)
                };
        }

        /// <summary>Splits each segment of <paramref name="pts"/> into equal parts no longer than
        /// maxStep; an open curve keeps its end point. The custom shape and a drawn sketch both
        /// need it.</summary>
        internal static Vec2[] Subdivide(Vec2[] pts, bool closed, double maxStep)
        {
            // This overload differs from the private one in its argument order and in doubling a
            // lone point.
            var o = new List<Vec2>();
            int segs = closed ? pts.Length : pts.Length - 1;
            // One segment per point pair, plus the closing segment for a closed curve.
            for (int s = 0; s < segs; s++)
            {
                var a = pts[s]; var b = pts[(s + 1) % pts.Length];
                // A zero-length segment still adds one point, so its start vertex is kept.
                int m = Math.Max(1, (int)Math.Ceiling((b - a).Length / maxStep));
                for (int i = 0; i < m; i++) o.Add(Vec2.Lerp(a, b, (double)i / m));
            }
            // An open curve gets its end point back.
            if (!closed) o.Add(pts[pts.Length - 1]);
            // a lone point is doubled so the piece always has two vertices
            if (o.Count == 1) o.Add(o[0]);
            // The result is always two or more points when the input has any.
            return o.ToArray();
        }

        /// <summary>A sketch's 2-D curves as pattern pieces, densified by a step taken from the
        /// sketch's span. Empty for a sketch without geometry.</summary>
        public static IEnumerable<Piece2D> SketchPieces(PatternSettings s)
        {
            // A sketch curve needs at least two points, four numbers, to count.
            var curves = (s.SketchCurves ?? new List<ShapeCurve>())
                .Where(c => c?.Points != null && c.Points.Length >= 4)
                .Select(c => (c.Closed, pts: Enumerable.Range(0, c.Points.Length / 2)
                    .Select(i => new Vec2(c.Points[2 * i], c.Points[2 * i + 1])).ToArray()))
                .ToList();
            // A sketch without geometry produces nothing, and Generate then returns no shape.
            if (curves.Count == 0) yield break;
            var all = curves.SelectMany(c => c.pts).ToList();
            // The span is the larger side of the bounding box of all the curves.
            double span = Math.Max(all.Max(p => p.X) - all.Min(p => p.X), all.Max(p => p.Y) - all.Min(p => p.Y));
            // The step is clamped to between 0.05 and 1 mm: a span of 600 gives 2, which becomes
            // 1, and a span of 6 gives 0.02, which becomes 0.05.
            double maxStep = Math.Max(0.05, Math.Min(1, span / 300));
            // A closed curve with fewer than three points is emitted open.
            foreach (var (closed, pts) in curves)
                yield return new Piece2D { Closed = closed && pts.Length >= 3, Points = Subdivide(pts, closed, maxStep) };
        }

        /// <summary>
        /// Gives the body's outline on the sketch plane, on radius Size/2.
        /// </summary>
        private static Vec2[] BodyFootprint(PatternSettings s, int n)
        {
            double r = s.Size / 2;
            switch (s.Body)
            {
                case BodyType.Box:
                    // The box's half-width is r, so its side equals Size.
                    return new[] { new Vec2(-r, -r), new Vec2(r, -r), new Vec2(r, r), new Vec2(-r, r) };
                case BodyType.Pyramid:
                case BodyType.Prism:
                    // Pyramid and prism share a regular polygon, with at least three sides.
                    return PolygonCorners(Math.Max(3, s.PolygonSides), r);
                case BodyType.Custom:
                {
                    // CustomFootprint is flat x,y pairs. Fewer than 6 numbers, or three points,
                    // fall back to a circle.
                    var fp = s.CustomFootprint;
                    return fp == null || fp.Length < 6 ? Circle(r, n)
                        : Enumerable.Range(0, fp.Length / 2).Select(i => new Vec2(fp[2 * i], fp[2 * i + 1])).ToArray();
                }
                default:
                    // Any other body type, including none, gets a circle.
                    return Circle(r, n);
            }
        }

        /// <summary>
        /// Builds a regular polygon on radius r, with its corners in counter-clockwise order.
        /// </summary>
        public static Vec2[] PolygonCorners(int sides, double r)
        {
            // `sides` must be positive; callers pass at least 3.
            var pts = new Vec2[sides];
            for (int i = 0; i < sides; i++)
            {
                double ang = 2 * Math.PI * i / sides + Math.PI / 2;   // first corner up
                pts[i] = new Vec2(r * Math.Cos(ang), r * Math.Sin(ang));
            }
            return pts;
        }

        /// <summary>
        /// n points, counter-clockwise from (r, 0), without repeating the first point at the end.
        /// </summary>
        private static Vec2[] Circle(double r, int n)
        {
            var pts = new Vec2[n];
            for (int i = 0; i < n; i++)
            {
                double ang = 2 * Math.PI * i / n;
                pts[i] = new Vec2(r * Math.Cos(ang), r * Math.Sin(ang));
            }
            return pts;
        }

        /// <summary>Drops each point that coincides with the next one (the last compared with the
        /// first), so the loop has no zero-length segment.</summary>
        private static IEnumerable<Vec2> RemoveDuplicates(List<Vec2> pts)
        {
            // Each point is compared with the one after it, wrapping at the end, so the later
            // point of a coincident pair is kept.
            for (int i = 0; i < pts.Count; i++)
            {
                var next = pts[(i + 1) % pts.Count];
                // The 1e-9 tolerance treats points that differ only by rounding as the same point.
                if ((pts[i] - next).Length > 1e-9) yield return pts[i];
            }
        }
    }
}
