/*
 * Composes a surface pattern for one face and decides each shape's fate. ComposeFittedCore takes
 * the first path that applies, in this order: on-model sites, sketch curves, generators, spacing
 * layouts, graded Voronoi, then the regular layout. Every path builds 2-D shapes and hands them to
 * Compose, which places, modifies, bends, strokes and classifies each shape against the face and
 * the keep-out zones. ResolveOverlaps then settles shapes that come closer than the clearance. On
 * a wrapping face, ConnectAround finally shifts shapes by whole periods so that pieces meeting
 * across the seam sit together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Turns shapes into composed shapes. A composed shape is one instance of the pattern: placed,
    /// modified and fitted to the face.
    /// <para>
    /// The composed shape keeps its subdivisions: it is returned as a list of pieces, and each keeps
    /// its own outline.
    /// </para>
    /// </summary>
    public static class PatternComposer
    {
        /// <summary>True: the quick outside test runs whenever no edge flow or position field bends the
        /// pattern, not only in draft mode.</summary>
        [ThreadStatic] public static bool ScoreOnly;

        /// <summary>True: every shape goes through the border test, with no shortcut for shapes that lie
        /// well inside the face.</summary>
        public static bool InsideCheckOff;

        //Several settings, one outline: the placement test asks the same allowed-area question for every pattern instance.
        [ThreadStatic] private static FaceOutline _areaOutline; [ThreadStatic] private static double _areaMargin; [ThreadStatic] private static AllowedArea _area;
        /// <summary>
        /// The outline reference, margin and period count together form the cache key: CachedArea
        /// rebuilds the area only when one of the three differs. ThreadStatic gives each thread its
        /// own cached area.
        /// </summary>
        [ThreadStatic] private static int _areaPeriods;

        /// <summary>True: shapes on a wrapping face are tied across the seam.</summary>
        public static bool ConnectsAround = true;

        //How far a shape may reach past its centre, in multiples of its own extent: the quick outside
        //test and the draft box both allow this much.
        public static double ScoreOnlyReach = 4;

        /// <summary>Composes the pattern for the face; on a wrapping face the shapes are tied across the
        /// seam, and the position field's note is added to the note.</summary>
        public static List<ComposedShape> ComposeFitted(PatternSettings s, double w, double h, FaceOutline outline, out string note)
        {
            // The seam tie runs after the core because it works on final pieces and skips every
            // shape whose fate is not Kept.
            var res = ComposeFittedCore(s, w, h, outline, out note);
            // Only reliefs on a face with a positive period are tied. ConnectsAround is not
            // ThreadStatic, so one setting applies on every thread.
            if (ConnectsAround && s.MakesRelief && outline != null && outline.Period > 0)
                ConnectAround(res, outline.Period);
            // PositionFor is called again here only to read the field's note. It yields null for
            // sketches, on-model sites, missing outlines or settings without a position modifier,
            // and the note is then left as the core set it.
            string flow = PositionFor(s, outline)?.Note;
            // Notes join with " · ". For example, a core note "fitted around: 17 × 5.882 mm" and a
            // field note N give "fitted around: 17 × 5.882 mm · N"; with no core note, N alone.
            if (flow != null) note = (note != null ? note + " · " : "") + flow;
            return res;
        }

        /// <summary>
        /// Ties kept shapes across the seam of a wrapping face: closed pieces whose areas overlap once
        /// shifted by whole periods are moved so they sit together.
        /// </summary>
        internal static void ConnectAround(List<ComposedShape> shapes, double period)
        {
            //Units, taken shape by shape: a shape's closed pieces stay together when it has only one or
            //any piece is non-zero, else every closed piece is a unit of its own.
            var units = new List<(int shape, List<int> plies)>();
            for (int i = 0; i < shapes.Count; i++)
            {
                // Hidden, trimmed or kept-out shapes form no unit and are never moved.
                if (shapes[i].Fate != ShapeFate.Kept) continue;
                // Only closed pieces with at least three points count. Open strokes and single
                // points move only when their whole shape moves.
                var closed = Enumerable.Range(0, shapes[i].Pieces.Count).Where(j =>
                    shapes[i].Pieces[j].Points != null && shapes[i].Pieces[j].Points.Length >= 3 && shapes[i].Pieces[j].Closed).ToList();
                if (closed.Count == 0) continue;
                // Example: three closed plies, none NonZero, become three units, and each may tie
                // to a different neighbour. If any ply is NonZero, all three form one unit and
                // move together.
                if (closed.Count == 1 || shapes[i].Pieces.Any(q => q.NonZero)) units.Add((i, closed));
                else foreach (int j in closed) units.Add((i, new List<int> { j }));
            }
            // With fewer than two units there is no pair to test, so nothing moves.
            if (units.Count < 2) return;

            int n = units.Count;
            var area = new PathsD[n];                                  //each unit's union, in its own place
            // lo and hi hold the unit's x-range; top and bottom hold the least and the greatest y.
            // top is the smaller y, which the sort and the early break below rely on.
            var box = new (double lo, double hi, double top, double bottom)[n];
            for (int i = 0; i < n; i++)
            {
                var plies = units[i].plies.Select(j => shapes[units[i].shape].Pieces[j]).ToList();
                // The plies' area comes from Relief2D.Filled; its count output is not used.
                area[i] = Relief2D.Filled(plies, out int _);
                if (Relief2D.JoinGap > 0) area[i] = Relief2D.Grown(area[i], Relief2D.JoinGap / 2d); //plies that nearly touch tie
                // The box is taken from the raw points, not from the grown area, which is why
                // every box test below pads it by JoinGap.
                var v = plies.SelectMany(q => q.Points).ToList();
                box[i] = (v.Min(q => q.X), v.Max(q => q.X), v.Min(q => q.Y), v.Max(q => q.Y));
            }
            // Sorting by least y lets the pair loop below stop at the first unit that starts below
            // unit i's bottom, as a sweep line does.
            int[] order = Enumerable.Range(0, n).OrderBy(i => box[i].top).ToArray();

            //Units sorted top to bottom: each close pair is tested for overlap with the second one shifted
            //by m·period, over the shifts their x-ranges allow.
            var edges = new List<(int to, int shift)>[n];
            for (int i = 0; i < n; i++) edges[i] = new List<(int, int)>();
            for (int a = 0; a < n; a++)
            {
                int i = order[a];
                for (int b = a + 1; b < n; b++)
                {
                    int j = order[b];
                    if (box[j].top > box[i].bottom + 1e-06 + Relief2D.JoinGap) break;     //sorted: the rest lie lower still
                    // Shift range: j moved by m·period can meet i in x only if box[j].lo+m·period
                    // ≤ box[i].hi and box[j].hi+m·period ≥ box[i].lo. Example: i spans 0..10, j
                    // spans 95..105, period 100, no gap: lo = floor(−1.05) = −2, hi = ceil(−0.85)
                    // = 0, so m runs −2..0. Only m = −1 places j at −5..5, across i.
                    int lo = (int)Math.Floor((box[i].lo - box[j].hi - Relief2D.JoinGap) / period);
                    int hi = (int)Math.Ceiling((box[i].hi - box[j].lo + Relief2D.JoinGap) / period);
                    // Each hit is stored on both units with opposite signs, so the walk can reach
                    // either unit from the other. m = 0 also counts, which ties units that already
                    // overlap where they are.
                    for (int m = lo; m <= hi; m++)
                        if (Overlaps(i, j, m)) { edges[i].Add((j, m)); edges[j].Add((i, -m)); }
                }
            }

            //Walk each group from its first member: G[child] = G[parent] + shift puts every measured pair
            //in the same place.
            var G = new int?[n];
            for (int start = 0; start < n; start++)
            {
                if (G[start] != null) continue;
                // The first unit of each group keeps its place and the others are set relative to
                // it. A group that never crosses the seam therefore gets all zeros and does not
                // move.
                G[start] = 0;
                var todo = new Queue<int>(); todo.Enqueue(start);
                while (todo.Count > 0)
                {
                    // Breadth-first walk. A unit that already has a shift is not visited again, so
                    // where several paths reach it, the first path found sets its shift.
                    int i = todo.Dequeue();
                    foreach (var (j, m) in edges[i])
                        if (G[j] == null) { G[j] = G[i].Value + m; todo.Enqueue(j); }
                }
            }

            //Write the shifts back, one shape at a time.
            foreach (var connected in Enumerable.Range(0, n).GroupBy(i => units[i].shape))
            {
                var cs = shapes[connected.Key];
                // Shifts are keyed by piece index within the shape. Open or too-short pieces
                // belong to no unit and get no entry.
                var shift = new Dictionary<int, int>();
                foreach (int i in connected)
                    foreach (int j in units[i].plies) shift[j] = G[i].GetValueOrDefault();
                // All shifts zero: the shape stays where it is.
                if (shift.Values.All(k => k == 0)) continue;
                // One distinct value moves the whole shape, its centre and its open pieces. For
                // example, k = −1 on a 100 mm period moves everything 100 mm in −x. Mixed values
                // move only the listed plies and leave the centre in place.
                if (!shift.Values.Distinct().Skip(1).Any())                       //whole: one member
                {
                    var d = new Vec2(shift.Values.First() * period, 0);
                    cs.Center += d;
                    cs.Pieces = cs.Pieces.Select(p => Shift(p, d)).ToList();
                }
                else
                    cs.Pieces = cs.Pieces.Select((p, j) => shift.TryGetValue(j, out int k) && k != 0
                        ? Shift(p, new Vec2(k * period, 0)) : p).ToList();
            }

            // The check works on the areas, boxes and period captured from ConnectAround, testing
            // unit a in place against unit b moved by m whole periods.
            bool Overlaps(int a, int b, int m)
            {
                //one rough test first: the union's box moved by m·period against the other's
                double dx = m * period, pad = 1e-06 + Relief2D.JoinGap;
                // A quick x-only rejection. The y-ranges were already close enough for the sweep
                // to reach this pair.
                if (box[b].lo + dx > box[a].hi + pad || box[b].hi + dx < box[a].lo - pad) return false;
                var shifted = new PathsD(area[b].Select(pth => new PathD(pth.Select(q => new PointD(q.x + dx, q.y)))));
                // Clipper2 intersects the two areas with the NonZero fill rule, rounding
                // coordinates at four decimals.
                var clip = Clipper.Intersect(area[a], shifted, FillRule.NonZero, precision: 4);
                // Units that only touch along an edge give zero area and are not tied. A shared
                // area above 1e-8 ties them.
                return clip.Count > 0 && clip.Sum(pth => Math.Abs(Clipper.Area(pth))) > 1e-8;
            }
        }

        /// <summary>A copy of the piece moved by d, its spine too.</summary>
        internal static Piece2D Shift(Piece2D p, Vec2 d)
        {
            // Band, HalfWidth and the flags copy unchanged because a translation keeps widths.
            // Null point or spine arrays stay null.
            return new Piece2D
            {
                Closed = p.Closed, NonZero = p.NonZero, Band = p.Band, HalfWidth = p.HalfWidth,
                Points = p.Points?.Select(q => q + d).ToArray(),
                Spine = p.Spine?.Select(q => q + d).ToArray()
            };
        }

        /// <summary>The field the position modifiers share, in one frame, or null when the definition has
        /// no position modifier. The key sums the curves of the curve-distance modifiers.</summary>
        public static PositionField PositionFor(PatternSettings s, FaceOutline outline)
        {
            // No field for sketches, for on-model sites, or for a missing or empty outline.
            if (s.Kind == PatternKind.Sketch || outline == null || outline.IsEmpty || outline.Sites != null) return null;
            if (!PositionField.Any(s.Modifiers, PositionField.ForPattern)) return null;
            // The key is built from each enabled curve-distance modifier that has curves: its
            // curve count, then the sum of 3·X+Y over every point, written in round-trip form.
            // Example: two curves whose points sum to 42 give "2:42". Moved or added curves
            // therefore give a different key.
            string key = string.Join(";", s.Modifiers.OfType<CurveDistance>().Where(c => c.Enabled && c.Curves != null)
                .Select(c => c.Curves.Count + ":" + c.Curves.Sum(k => k.Sum(q => q.X * 3 + q.Y)).ToString("R")));
            // The field covers the outline's box, from Min to Max.
            return PositionField.Build(s.Modifiers, PositionField.ForPattern, outline, outline.Min, outline.Max, key);
        }

        /// <summary>
        /// Each path returns at once, so when several could apply, the earlier one wins. Only the
        /// final regular path may clone the settings for a seamless fit and bend the layout by edge
        /// flow.
        /// </summary>
        private static List<ComposedShape> ComposeFittedCore(PatternSettings s, double w, double h, FaceOutline outline, out string note)
        {
            note = null;
            // The margin is pushed into the modifiers before any path runs. Compose does the same
            // again for callers that go to it directly.
            ModifierStack.SetBorder(s.Modifiers, s.Margin);
            // p starts as the caller's settings and is replaced by a clone only when the seamless
            // fit changes pitch or scale, so the caller's pitch and scale are never altered.
            PatternSettings p = s;

            //Where the face repeats around the body, only the shapes of one period are kept.
            double period = outline?.Period ?? 0;

        if (outline?.Sites != null) //On model: shapes sit at the sites named on the faces
        {
            if (s.Kind == PatternKind.Sketch)
            {
                //A 2-D mapping has no place to put a curve: the projection lies on the face
                note = "On model: curves have no place to lie — use Pattern or Body mode";
                return new List<ComposedShape>();
            }
            bool cells = s.Effective == ShapeType.Cell; //An On model cell is the cell's polygon, stroked
            // One template is built from the settings and copied to every site; cells need no
            // template, so it stays null.
            var médaillon = cells ? null : Pattern2D.ShapeTemplate(s);
            var gathered = new List<Shape2D>(outline.Sites.Count);
            foreach (var site in outline.Sites)
            {
                if (cells)
                {
                    if (site.Cell != null)
                    {
                        // Cell shapes keep scale 1 because their size comes from the cell polygon
                        // itself.
                        Shape2D shape = new Shape2D { Center = site.Centre, Placed = true, Scale = 1 };
                        shape.Pieces.AddRange(Pattern2D.CellPieces(site.Cell, s, 1));
                        // A cell that yields no pieces adds no shape.
                        if (shape.Pieces.Count > 0) gathered.Add(shape);
                    }
                    continue;
                }
                //Size follows the spacing the site actually has over the pitch: equal where they agree,
                //larger where the spacing is wider. One Shape2D per site.
                var shape2D = new Shape2D { Center = site.Centre, Placed = true,
                    Scale = s.Pitch > 0 && site.Spacing > 0 ? site.Spacing / s.Pitch : 1 };
                // Example for the scale above: pitch 5 and spacing 7.5 give 1.5; a zero pitch or
                // spacing keeps 1. The template points are only moved here, not scaled: the scale
                // travels on the Shape2D, and Compose applies it through size.
                foreach (var piece in médaillon) //One template, moved to each site
                    shape2D.Pieces.Add(new Piece2D { Closed = piece.Closed, NonZero = piece.NonZero,
                        Points = piece.Points.Select(q => q + site.Centre).ToArray() });
                gathered.Add(shape2D);
            }
            // Sites carry Placed, so Compose neither runs the layout transform on them nor passes
            // them an edge flow.
            var Médaillons = Compose(s, gathered, outline);
            note = string.Format("On model: {0:N0} {1} spread over the faces (the view shows them side by side, one chart each)",
                Médaillons.Count(c => c.Fate == ShapeFate.Kept), cells ? "cells" : "shapes");
            return Médaillons;
        }

            if (s.Kind == PatternKind.Sketch)
            {
                //The sketch's own curves
                var tiles = new List<Shape2D>();
                // Sketch curves are generated with no fitted cells and no pattern-space outline.
                if (s.MapsSketch) tiles.AddRange(Pattern2D.Generate(s, w, h, 0, null));

                //Point generators: their curves join the sketch as strokes (text, lines, rings …)
                if (s.SketchOfGenerators)
                {
                    // The frame is the outline's box with the outline as its mask, or a centred w
                    // × h box when there is no outline.
                    var gf = Frame(outline, w, h);
                    var drawn = new Shape2D { Center = (gf.Min + gf.Max) * 0.5, Placed = true };
                    drawn.Pieces.AddRange(PointGenerators.SketchPieces(s.Generators, gf, !s.MakesRelief));
                    if (drawn.Pieces.Count > 0) tiles.Add(drawn);
                    // Frame notes lose a leading ": " and repeats are dropped. For example, ": no
                    // text" reported twice becomes one "no text".
                    if (gf.Notes.Count > 0)
                        note = string.Join("; ", gf.Notes.Select(n => n.StartsWith(": ") ? n.Substring(2) : n).Distinct());
                }
                if (!s.MapsSketch)
                {
                    //Nothing in the sketch yet and no curve-giving generator: say so where the user looks
                    if (!s.Generators.Any(g => g.Enabled && g.HasCurves))
                        note = "Curves: pick a 2D sketch on the page, or add a generator (+ Generator in the Task Pane: text, lines, rings, grown patterns …)";
                }

                // Nothing to compose: an empty list is returned, and the note set above still
                // reaches the caller.
                if (tiles.Count == 0) return new List<ComposedShape>();
                return Compose(s, tiles, outline);
            }

            if (s.IsGenerative)
            {
                // The frame is built before the curves so that generators and curve-distance
                // modifiers see the same box and mask. The loop below writes curves into
                // s.Modifiers, and Compose and PositionFor read them later, so it must run before
                // Compose. Names match after trimming, ignoring case; a blank name takes every
                // enabled generator. A closed curve A,B,C becomes A,B,C,A.
                CreaseFrame frame = Frame(outline, w, h);

                //Each curve-distance modifier takes the curves of the generator it names, or of all
                //enabled generators; closed curves get their first point again at the end
                foreach (var cd in s.Modifiers.OfType<CurveDistance>())
                    cd.Curves = s.Generators.Where(g => g.Enabled &&
                            (string.IsNullOrWhiteSpace(cd.Generator) || string.Equals(g.Name, cd.Generator.Trim(), StringComparison.OrdinalIgnoreCase)))
                        .SelectMany(g => PointGenerators.Curves(g, frame))
                        .Select(c => c.Item2 && c.Item1.Length > 2 ? c.Item1.Concat(new[] { c.Item1[0] }).ToArray() : c.Item1)
                        .ToList();

                // Generated shapes go through Compose with no edge flow, so only the position
                // field can bend them.
                var shapes = Compose(s, Pattern2D.Generative(s, frame), outline);
                //whole periods only: a shape counts for the period its centre lies in
                if (period > 0) shapes = shapes.Where(c => outline.OncePerPeriod(c.Center.X)).ToList();
                // Overlaps are resolved after the period filter, so shapes already dropped for
                // lying in another period cannot block kept ones.
                ResolveOverlaps(shapes, s, outline);
                if (frame.Notes.Count > 0)
                    note = string.Join("; ", frame.Notes.Select(n => n.StartsWith(": ") ? n.Substring(2) : n).Distinct());
                //Generative with no generator picked: a grid of nothing. Say so, so the user knows why.
                if (s.Generators.Count(g => g.Enabled) == 0)
                    note = "Generative: add a generator (+ Generator in the Task Pane)";
                return shapes;
            }

            // Holds the notice when the layout cannot take a spacing modifier. The regular path
            // then runs, and the notice is appended at the very end.
            string spacingNote = null;
            if (SpacedLayouts.Applies(s))
            {
                if (SpacedLayouts.Supports(s.Layout))
                {
                    CreaseFrame frame = Frame(outline, w, h);
                    // SpacedLayouts.Factor reads the outline; the unit string it returns names
                    // what the note counts.
                    var shapes = Compose(s, SpacedLayouts.Shapes(s, frame, w, h,
                        SpacedLayouts.Factor(s, outline), out string unit), outline);
                    if (period > 0) shapes = shapes.Where(c => outline.OncePerPeriod(c.Center.X)).ToList();
                    ResolveOverlaps(shapes, s, outline);
                    // {0:N0} uses the current culture's thousands separator; for example, 1240
                    // kept shapes read "1,240" in English.
                    note = string.Format("Spacing modifier: {0:N0} {1}", shapes.Count(c => c.Fate == ShapeFate.Kept), unit);
                    // The vertical-spacing notice appears only when the row spacing differs from
                    // the pitch by more than 1e-9.
                    if (s.Layout == PatternLayout.SquareGrid && s.RowSpacing > 0 && Math.Abs(s.RowSpacing - s.Pitch) > 1e-9)
                        note += " · Vertical spacing does not apply with a Spacing modifier (the squares are split from the horizontal spacing)";
                    if (s.Follows) note += " · Follow edges does not apply with a Spacing modifier";
                    return shapes;
                }
                spacingNote = "Spacing modifiers need the Voronoi, Random or Square grid layout (the " + EnumText.Of(s.Layout) + " layout keeps its pitch)";
            }

            // Graded Voronoi needs a scale on the outline. Without one, a Voronoi layout falls
            // through to the regular path below.
            if (s.Layout == PatternLayout.Voronoi && s.Kind != PatternKind.Sketch && outline?.Scale != null
                && !outline.IsEmpty)
            {
                var shapes = Compose(s, Pattern2D.GradedVoronoi(s, Frame(outline, w, h), outline.Scale), outline);
                if (period > 0) shapes = shapes.Where(c => outline.OncePerPeriod(c.Center.X)).ToList();
                ResolveOverlaps(shapes, s, outline);
                // The radius share is clamped to 0..100 for the note only. For example, 150 reads
                // "100 %" and −5 reads "cells of one size".
                double r = Math.Max(0, Math.Min(100, s.SizeFollowsRadius));
                note = r <= 0 ? "Voronoi: cells of one size on the faces"
                    : string.Format("Voronoi: cell size follows the radius {0:0.#} %", r);
                if (s.Follows) note += " · Follow edges does not apply here";
                if (Math.Abs(s.Rotation) > 1e-9) note += " · Rotation does not apply here";
                return shapes;
            }

            //Seamless around the face: when the face wraps and the pattern tiles itself, fit one period
            //into a whole number of pattern cells (where the fit does not hold the note says so)
            int fittedCells = 0;
            bool periodicLayout = s.Layout == PatternLayout.SquareGrid || s.Layout == PatternLayout.HexGrid
                || s.Layout == PatternLayout.Staggered || s.Layout == PatternLayout.Voronoi
                || s.Layout == PatternLayout.TriangleGrid;
            // Sketches skip both the seamless fit and its notes.
            if (period > 0 && s.Kind != PatternKind.Sketch && !periodicLayout)
                note = "not seamless around: the " + EnumText.Of(s.Layout) + " layout has no rows to fit";
            else if (period > 0 && s.Kind != PatternKind.Sketch)
            {
                // One pattern cell in face units is the pitch times the scale.
                double step = s.Pitch * s.Scale;
                // rot folds the rotation into 0..180: −180 and 540 both give 0, and 90 stays 90.
                // Only rotations that leave rows horizontal are fitted.
                double rot = (s.Rotation % 180 + 180) % 180;
                if (step > 0 && (rot < 1e-6 || rot > 179.999999))
                {
                    // Example: period 100, step 6: 100/6 ≈ 16.67 rounds to 17 cells, and stretch =
                    // 100/102 ≈ 0.980. Each cell becomes 5.882 mm, so 17 cells fill the period
                    // exactly. At least one cell is used even when the step exceeds the period.
                    int cells = Math.Max(1, (int)Math.Round(period / step));
                    double stretch = period / (cells * step);
                    // With FitsPitchOnly only the pitch stretches and the shapes keep their size;
                    // otherwise the scale stretches, changing spacing and shapes together. Either
                    // way a clone takes the change.
                    if (Math.Abs(stretch - 1) > 1e-9 && s.FitsPitchOnly) { p = s.Clone(); p.Pitch = s.Pitch * stretch; }
                    else if (Math.Abs(stretch - 1) > 1e-9) { p = s.Clone(); p.Scale = s.Scale * stretch; }
                    // fittedCells reaches Generate so it can lay out exactly that many cells
                    // around the period.
                    fittedCells = cells;
                    note = $"fitted around: {cells} × {step * stretch:0.###} mm";
                }
                else note = "not seamless around: set Rotation to 0 (or 180)°";
            }

            //Follow edges: flow lines bend the layout; the guides of the position modifiers join them.
            EdgeFlow flow = null;
            // Guides from the position modifiers join the flow only when FollowsGuides is set;
            // otherwise the list is empty.
            var zoneLines = p.FollowsGuides ? PositionField.Guides(p.Modifiers, PositionField.ForPattern) : new List<FlowGuide>();
            if ((p.Follows || zoneLines.Count > 0) && outline != null && !outline.IsEmpty)
            {
                // Without Follows, the edge list is empty and only the guides bend the layout.
                flow = EdgeFlow.Build(outline, p.Follows ? p.FollowEdges : new List<FollowEdge>(),
                    p.LineFamilies(), p.FollowReach, p.FollowSnap, zoneLines);
                if (flow?.Note != null) note = (note != null ? note + " · " : "") + flow.Note;
            }
            else if (s.FollowEdges.Any(e => e.Enabled) && !s.FollowsLayout)
                note = (note != null ? note + " · " : "") + "Follow edges: the " + EnumText.Of(s.Layout) + " layout has no rows to bend (use Square, Hex, Staggered or Voronoi)";

            //Follow reach: the frame grows by the displacement the flow and the position field may add,
            //so shapes bent in from beyond its ends are still there
            double followNeed = (flow != null ? 2 * flow.MaxShift / Math.Max(1e-9, p.Scale) : 0)
                + 2 * (PositionFor(p, outline)?.MaxShift ?? 0) / Math.Max(1e-9, p.Scale);
            //Draft: generate only within the face's box, turned into pattern space and widened by the
            //shapes' reach.
            Pattern2D.DraftBox = null;
            // The draft box applies only to a flat face that does not wrap, with no sites, no
            // body, a pattern rather than a sketch, and a positive scale.
            if (EdgeFlow.Draft && outline != null && !outline.IsEmpty
                && period <= 0 && outline.Around <= 0 && outline.Sites == null && !p.HasBody
                && s.Kind != PatternKind.Sketch && p.Scale > 0)
            {
                // Each corner of the face box is brought into pattern space by subtracting the
                // offset, turning by minus the rotation and dividing by the scale. The box of the
                // four results bounds the face there.
                double j = -p.Rotation * Math.PI / 180.0;
                double xa = double.MaxValue, ya = double.MaxValue, xb = double.MinValue, yb = double.MinValue;
                foreach (var cr in new[] { outline.Min, new Vec2(outline.Max.X, outline.Min.Y), outline.Max, new Vec2(outline.Min.X, outline.Max.Y) })
                {
                    var v = (cr - new Vec2(p.OffsetX, p.OffsetY)).Rotated(j) * (1.0 / p.Scale);
                    xa = Math.Min(xa, v.X); ya = Math.Min(ya, v.Y); xb = Math.Max(xb, v.X); yb = Math.Max(yb, v.Y);
                }
                // Example: reach factor 4, size 3, pitch 5, margin 1, scale 2, no follow need: r =
                // 4·5 + 1/2 = 20.5 added on every side.
                double r = PatternComposer.ScoreOnlyReach * Math.Max(p.Size, p.Pitch) + Math.Max(0, p.Margin) / p.Scale + followNeed;
                Pattern2D.DraftBox = (new Vec2 (xa - r, ya - r), new Vec2(xb + r, yb + r));
            }
            List<Shape2D> shapes2;
            // The frame grows by followNeed. Example: flow MaxShift 3, field MaxShift 2, scale 2
            // give 2·3/2 + 2·2/2 = 5. DraftBox is static state read by Generate; the finally
            // clears it even when Generate throws, so no later call sees a stale box.
            try { shapes2 = Pattern2D.Generate(p, w + followNeed, h + followNeed, fittedCells, InPatternSpace(outline, p)); }
            finally { Pattern2D.DraftBox = null; }

            // Only this call passes a flow, so edge flow bends the regular layout alone; the
            // position field applies on every path through Compose.
            var composed = Compose(p, shapes2, outline, flow);

            if (period > 0 && s.Kind != PatternKind.Sketch) //whole periods only — the wrap cut would leave halves
                composed = composed.Where(c => outline.OncePerPeriod(c.Center.X)).ToList();
            // Sketch curves are never thinned by the overlap rule.
            if (s.Kind != PatternKind.Sketch) ResolveOverlaps(composed, s, outline);

            if (spacingNote != null) note = (note != null ? note + " · " : "") + spacingNote;
            return composed;
        }

        /// <summary>Crease frame for the generative graph: the outline's box with the outline as a mask;
        /// without outline, a centred box of w × h.</summary>
        public static CreaseFrame Frame(FaceOutline outline, double w, double h)
        {
            // An empty outline counts as no outline.
            bool g = outline != null && !outline.IsEmpty;
            return new CreaseFrame
            {
                Min = g ? outline.Min : new Vec2(-w / 2, -h / 2),
                Max = g ? outline.Max : new Vec2(w / 2, h / 2),
                Outline = g ? outline : null,
                Period = g ? outline.Period : 0,
                PeriodStart = g ? outline.PeriodStart : 0
            };
        }

        /// <summary>The face's largest loop in pattern space, for a ring grid that fits the face; null
        /// for every other layout.</summary>
        internal static FaceOutline InPatternSpace(FaceOutline outline, PatternSettings s)
        {
            // Built only for a ring grid with RingFit set and a positive scale.
            if (outline == null || outline.IsEmpty || s.Layout != PatternLayout.RingGrid || !s.RingFit || s.Scale <= 0) return null;
            // The loop with the largest absolute area counts as the outer one; every other loop is
            // dropped.
            Vec2[] outer = outline.Loops.OrderByDescending(l => Math.Abs(GeoClip.SignedArea(l))).First();
            double rot = -s.Rotation * Math.PI / 180.0;
            var offset = new Vec2(s.OffsetX, s.OffsetY);
            // The same transform as the draft box: offset removed, turned back by the rotation,
            // divided by the scale. The result holds one loop and null as its second argument.
            return new FaceOutline(new[] { outer.Select(q => (q - offset).Rotated(rot) * (1.0 / s.Scale)).ToArray() }, null);
        }

        /// <summary>
        /// The area is built without keep-out zones and kept until the outline object, margin or
        /// period count changes. Compose builds its own area whenever zones exist.
        /// </summary>
        private static AllowedArea CachedArea(FaceOutline outline, double margin, int periods = 2)
        {
            if (_area == null || !ReferenceEquals(_areaOutline, outline) || _areaMargin != margin || _areaPeriods != periods)
            {
                _area = AllowedArea.Build(outline, margin, Enumerable.Empty<Vec2[]>(), periods);
                _areaOutline = outline;
                _areaMargin = margin;
                _areaPeriods = periods;
            }
            return _area;
        }

        /// <summary>How many periods the allowed area must cover for the shapes' reach around the face.</summary>
        private static int PeriodsFor(IList<Shape2D> shapes, FaceOutline outline)
        {
            // Without a period the default of two periods is returned.
            if (outline == null || outline.Period <= 0) return 2;
            double mid = outline.PeriodStart + outline.Period / 2;
            double reach = 0;
            foreach (var shape in shapes)
                foreach (var piece in shape.Pieces)
                    foreach (var pt in piece.Points)
                        reach = Math.Max(reach, Math.Abs(pt.X - mid));
            // Example: period 100 starting at 0 gives mid 50; a point at x = 280 reaches 230, so
            // ceil(2.3)+1 = 4 periods. The result is clamped to 2..64.
            return Math.Max(2, Math.Min(64, (int)Math.Ceiling(reach / outline.Period) + 1));
        }

        /// <summary>Places every shape, applies the modifiers, bends it with the flow and the position
        /// field, strokes it and decides its fate against the face and the keep-out zones.</summary>
        public static List<ComposedShape> Compose(PatternSettings s, IList<Shape2D> shapes, FaceOutline outline, EdgeFlow flow = null)
        {
            // Set again here so Compose behaves the same when called without ComposeFittedCore.
            ModifierStack.SetBorder(s.Modifiers, s.Margin);
            bool pattern = s.Kind != PatternKind.Sketch;
            bool onModel = outline?.Sites != null;
            // Sketches take no modifiers; on-model sites take only the modifiers that
            // PatternSettings.ActsOnModel lets through.
            List<Modifier> mods = !pattern ? new List<Modifier>()
                : onModel ? s.Modifiers.Where(PatternSettings.ActsOnModel).ToList() : s.Modifiers.ToList();
            List<KeepOutZone> zones = pattern && !onModel ? s.KeepOutZones() : new List<KeepOutZone>();
            // Per-shape keep-out is asked of the modifiers only when a keep-out modifier without
            // an ExactZone is enabled.
            bool keepOutByModifier = pattern && !onModel
                && mods.Any(m => m.Enabled && m.Target == ModifierTarget.KeepOut && m.ExactZone == null);
            double margin = Math.Max(0, s.Margin);
            // An empty outline becomes null, so every later null check covers both cases.
            if (outline != null && outline.IsEmpty) outline = null;
            var result = new List<ComposedShape>(shapes.Count);
            // The deep-inside shortcut is allowed only with no keep-out zones, no sites, and an
            // outline bounded by edges.
            bool insideTest = outline != null && zones.Count == 0 && outline.Sites == null && outline.BoundedByEdges;
            PositionField field = PositionFor(s, outline);
            ShapeMorph morph = pattern ? ShapeMorph.For(s) : null;
            AllowedArea allowed = null;
            // Sketches get as many periods as their points reach; patterns always use two.
            int periods = !pattern ? PeriodsFor(shapes, outline) : 2;
            // The allowed area is built on first use and then reused for every shape in this call.
            // With zones it is built fresh; without them it comes from the per-thread cache.
            Func<AllowedArea> area = () => allowed ?? (allowed = zones.Count != 0
                ? AllowedArea.Build(outline, margin, zones.Select(z => z.Polygon(720)), periods)
                : CachedArea(outline, margin, periods));

            foreach (Shape2D shape in shapes)
            {
                //Quick outside test: a shape whose centre lies outside, farther from the edge than it can reach
                if ((ScoreOnly ? flow == null && field == null : EdgeFlow.Draft) && pattern && outline != null
                    && outline.Period <= 0 && outline.Around <= 0 && !s.HasBody)
                {
                    // The quick test runs in draft mode, or, with ScoreOnly set, whenever neither
                    // flow nor field bends the pattern; it never runs on wrapping faces or bodies.
                    // The centre is placed and bent exactly as in the full path below.
                    Vec2 at = shape.Placed ? shape.Center : Pattern2D.Place(shape.Center, s);
                    if (flow != null && !shape.Placed) at = flow.ToMapping(at);
                    if (field != null) at = field.ToMapping(at);
                    // Example: furthest point 2 from the centre, scale 1.5, shape scale 1,
                    // ScoreOnlyReach 4, margin 0.5, stroke width 0.4: reach = 2·1.5·4 + 0.5 + 0.2
                    // = 12.7.
                    double reach = 0;
                    foreach (var part in shape.Pieces)
                        foreach (var q in part.Points)
                            reach = Math.Max(reach, (q - shape.Center).Length);
                    reach = reach * (shape.Placed ? 1 : Math.Max(s.Scale, 1e-9)) * shape.Scale * ScoreOnlyReach
                        + margin + (s.Strokes ? s.StrokeWidth / 2 : 0);
                    // A shape that is outside and at least reach away from the edge is recorded as
                    // OutsideFace with no pieces, skipping all later work.
                    if (!outline.Contains(at) && outline.DistanceToEdge(at, reach) >= reach)
                    {
                        result.Add(new ComposedShape { Center = at, Fate = ShapeFate.OutsideFace });
                        continue;
                    }
                }

                // Placed shapes are already in face space; all other shapes go through
                // Pattern2D.Place.
                Vec2 c = shape.Placed ? shape.Center : Pattern2D.Place(shape.Center, s);
                Func<Vec2, Vec2> place = q => q;
                if (!shape.Placed) place = q => Pattern2D.Place(q, s);
                Vec2 unbent = c;
                Func<Vec2, Vec2> bend = q => q;
                double turn = 0;
                bool bent = false;
                // Flow bends only unplaced shapes. The field bends every shape, applied after the
                // flow when both exist.
                if (flow != null && !shape.Placed) { bend = flow.ToMapping; bent = true; }
                if (field != null)
                {
                    if (bent) bend = q => field.ToMapping(flow.ToMapping(q));
                    else bend = field.ToMapping;
                    bent = true;
                }
                if (bent)
                {
                    //The bend turns the shape as much as it turns the row through its centre
                    c = bend(unbent);
                    // The probe is 5 % of one cell, at least 0.01. For example, pitch 4 at scale 1
                    // gives 0.2.
                    double probe = Math.Max(0.01, s.Pitch * Math.Max(s.Scale, 1e-9) * 0.05);
                    double angle = s.Rotation * Math.PI / 180;
                    // The probe steps along the row direction. The bent step's angle minus the row
                    // angle is the turn, wrapped into −180..180; for example, 190 becomes −170.
                    Vec2 dir = bend(unbent + new Vec2(Math.Cos(angle), Math.Sin(angle)) * probe) - c;
                    turn = (Math.Atan2(dir.Y, dir.X) - angle) * 180 / Math.PI;
                    while (turn > 180) turn -= 360;
                    while (turn < -180) turn += 360;
                }

                double size = 1, rotation = 0, visibility = 1, offset = 0, depth = 1;
                if (mods.Count > 0)
                {
                    // Size, visibility and depth are percentages. Size and depth are floored at 0,
                    // and visibility is clamped to 0..1. Rotation and offset add to 0.
                    size = Math.Max(0, ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Size, c, outline, 100, true)) / 100;
                    rotation = ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Rotation, c, outline, 0, false);
                    visibility = Math.Max(0, Math.Min(1, ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Visibility, c, outline, 100, true) / 100));
                    offset = ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Offset, c, outline, 0, false);
                    if (s.UsesReliefHeight)
                        depth = Math.Max(0, ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Depth, c, outline, 100, true)) / 100;
                }
                // The shape's own scale and angle, such as a site's spacing scale, multiply and
                // add on top of the modifiers.
                size *= shape.Scale;
                rotation += shape.Angle;
                double footprint = 1;
                // Placed shapes take no pattern scale or rotation because their points are already
                // in place. ShapeRotation applies to patterns only.
                var cs = new ComposedShape
                {
                    Center = c,
                    Scale = (shape.Placed ? 1 : s.Scale) * size,
                    Angle = (shape.Placed ? 0 : s.Rotation) + (pattern ? s.ShapeRotation : 0) + rotation + turn,
                    Offset = (s.HasBody ? s.BodyOffset : 0) + offset,
                    Group = shape.Group,
                    Body = shape.Body,
                    Depth = depth
                };
                if (s.HasBody && (shape.Body != default(BodyType) ? shape.Body : s.Body) == BodyType.Sphere)
                {
                    //A sphere sunk by its offset shows the circle where it crosses the face
                    double radius = s.Size * cs.Scale / 2;
                    // Example: radius 2, offset 1.2: rel = 0.6 and footprint = √(1 − 0.36) = 0.8.
                    // An offset of 2 or more gives 0, and the shape is then hidden below.
                    double rel = cs.Offset / Math.Max(radius, 1e-9);
                    footprint = Math.Abs(rel) < 1 ? Math.Sqrt(1 - rel * rel) : 0;
                }
                // rad holds only the modifier and shape rotation; the map turns each point by it
                // about the unbent centre.
                double rad = rotation * Math.PI / 180;
                Func<Vec2, Vec2> map;
                // Bodies, and settings without FollowBendShapes, keep the outline rigid: the shape
                // is turned by the bend's turn and moved to the bent centre. Otherwise each point
                // goes through the bend, so the outline curves with the flow.
                if (s.HasBody || !s.FollowBendShapes)
                    map = q => c + (place(q) - unbent).Rotated(rad + turn * Math.PI / 180) * (size * footprint);
                else
                    map = q => bend(unbent + (place(q) - unbent).Rotated(rad) * (size * footprint));
                if (EdgeFlow.Draft && bent && !s.HasBody && s.FollowBendShapes)
                {
                    //Draft: the bend taken as linear around the centre
                    double d = Math.Max(0.01, s.Pitch * Math.Max(s.Scale, 1e-9) * 0.25);
                    // ax and ay are central differences of the bend over d = 25 % of a cell,
                    // giving a linear map around the centre. For example, a bend that doubles x
                    // gives ax = (2,0) and ay = (0,1).
                    Vec2 ax = (bend(unbent + new Vec2(d, 0)) - bend(unbent - new Vec2(d, 0))) * (0.5 / d);
                    Vec2 ay = (bend(unbent + new Vec2(0, d)) - bend(unbent - new Vec2(0, d))) * (0.5 / d);
                    Vec2 centre = c;
                    map = q =>
                    {
                        Vec2 v = (place(q) - unbent).Rotated(rad) * (size * footprint);
                        return centre + ax * v.X + ay * v.Y;
                    };
                }

                IList<Piece2D> source = shape.Pieces;
                if (morph != null)
                {
                    // The mix starts from MixAmount, passes through the Mix modifiers and is
                    // divided by 100.
                    double mix = ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Mix, c, outline, s.MixAmount, false) / 100;
                    // Morph pieces are moved by the shape's layout centre before map places them.
                    // The dither point is offset from the centre, so the mix draw uses a different
                    // hash input than the visibility test.
                    source = morph.At(mix, Dither(new Vec2(shape.Center.X + 17.31, shape.Center.Y - 5.77)), s.MakesRelief)
                        .Select(b => new Piece2D { Closed = b.Closed, NonZero = b.NonZero, Points = b.Points.Select(q => q + shape.Center).ToArray() })
                        .ToList();
                }
                // Every source point goes through map; the closed and NonZero flags carry over,
                // but band data does not.
                foreach (var src in source)
                {
                    var pts = new Vec2[src.Points.Length];
                    for (int i = 0; i < pts.Length; i++) pts[i] = map(src.Points[i]);
                    cs.Pieces.Add(new Piece2D { Closed = src.Closed, Points = pts, NonZero = src.NonZero });
                }

                //A sketch around a closed face also draws one turn before and one after
                if (!pattern && outline != null && outline.Around > 0 && outline.Period <= 0)
                {
                    // Example: with Around 100, every piece also appears 100 to the left and 100
                    // to the right.
                    var copies = new List<Piece2D>();
                    foreach (int k in new[] { -1, 1 })
                        foreach (var pc in cs.Pieces)
                            copies.Add(new Piece2D
                            {
                                Closed = pc.Closed, NonZero = pc.NonZero, Band = pc.Band,
                                Points = pc.Points.Select(q => new Vec2(q.X + k * outline.Around, q.Y)).ToArray()
                            });
                    cs.Pieces.AddRange(copies);
                }

                // Strokes are clipped to the allowed area only when tips taper, the border mode is
                // Trim, and there is an outline or a zone. The area goes in unbuilt, so it is
                // built only if a chain needs it.
                if (s.Strokes)
                    ApplyStroke(cs, s, s.StrokeTapers && s.Border == BorderMode.Trim && (outline != null || zones.Count > 0) ? area : null);
                else if (s.MakesRelief)
                    CloseChains(cs);
                // The shape joins the result before its fate is decided. The fates set below
                // change this same object, so hidden and kept-out shapes still appear in the list.
                result.Add(cs);

                if (keepOutByModifier && ModifierStack.KeptOut(mods, m => m.Target == ModifierTarget.KeepOut, c, outline))
                {
                    cs.Fate = ShapeFate.KeepOut;
                    continue;
                }
                // A shape is hidden when size times footprint is tiny, when size falls under
                // HideBelow percent, or when its dither reaches the visibility. With visibility
                // 0.3, only shapes whose dither is below 0.3 stay; the dither depends on the
                // layout centre alone, so the same shapes hide each time.
                if (size * footprint < 0.001 || (pattern && s.HideBelow > 0 && size < s.HideBelow / 100) || Dither(shape.Center) >= visibility)
                {
                    cs.Fate = ShapeFate.Hidden;
                    continue;
                }
                if (insideTest && !InsideCheckOff)
                {
                    //Deep inside the face: no border work needed
                    double far = 0;
                    foreach (var pc in cs.Pieces)
                        foreach (var q in pc.Points)
                        {
                            double dx = q.X - cs.Center.X, dy = q.Y - cs.Center.Y;
                            far = Math.Max(far, dx * dx + dy * dy);
                        }
                    // Example: furthest point 3 from the centre, margin 0.5: need = 6.5 plus 1e-6.
                    // A centre inside the face and at least that far from every edge skips
                    // ApplyBorder and keeps its fate Kept.
                    double need = 2 * Math.Sqrt(far) + margin + 1e-06;
                    if (outline.Contains(cs.Center) && outline.DistanceToEdge(cs.Center, need) >= need) continue;
                }
                // closeCut, used for reliefs with a margin over 0.01, cuts closed pieces as loops
                // instead of open runs.
                ApplyBorder(cs, s.Border, outline, margin, zones, area, s.MakesRelief && margin > 0.01);
            }
            return result;
        }

        /// <summary>Open chains that close into loops become closed pieces; the rest stay open.</summary>
        private static void CloseChains(ComposedShape cs)
        {
            // Joining needs at least two open chains with two or more points each.
            var open = cs.Pieces.Where(p => p.Points != null && p.Points.Length >= 2 && !p.Closed).ToList();
            if (open.Count < 2) return;
            var chains = new List<Vec2[]>();
            // Relief2D.Loops returns the chains that closed and fills chains with those left open.
            // With no loop, the pieces stay untouched.
            List<Vec2[]> loops = Relief2D.Loops(open, out int _, chains);
            if (loops.Count == 0) return;
            // The new pieces are NonZero only if every open input was.
            bool nonZero = open.All(o => o.NonZero);
            // Pieces that were not joined keep their order ahead of the new loops and open chains.
            var pieces = cs.Pieces.Where(p => !open.Contains(p)).ToList();
            pieces.AddRange(loops.Select(l => new Piece2D { Closed = true, Points = l, NonZero = nonZero }));
            pieces.AddRange(chains.Select(c => new Piece2D { Closed = false, Points = c, NonZero = nonZero }));
            cs.Pieces.Clear();
            cs.Pieces.AddRange(pieces);
        }

        /// <summary>Turns the shape's lines into stroke bands. With an area, open chains are clipped to it
        /// first and the ends the clip made get a tip's length back.</summary>
        private static void ApplyStroke(ComposedShape cs, PatternSettings s, Func<AllowedArea> area = null)
        {
            var kept = new List<Piece2D>();
            var open = new List<Piece2D>();
            var lines = new List<(Vec2[], bool)>();
            bool asLines = s.StrokeClosed == ClosedCurves.AsLines;
            foreach (var p in cs.Pieces)
            {
                // Pieces under two points stay as they are. Open pieces and two-point closed ones
                // go to chaining. Real closed loops become stroked lines under AsLines and are
                // otherwise kept as outlines.
                if (p.Points == null || p.Points.Length < 2) kept.Add(p);
                else if (!p.Closed || p.Points.Length < 3) open.Add(p);
                else if (asLines) lines.Add((p.Points, true));
                else kept.Add(p);
            }

            var chains = new List<Vec2[]>();
            // Chains that close up are stroked as lines under AsLines, kept as one closed piece
            // for reliefs, or split by SplitAtCorners otherwise.
            foreach (Vec2[] loop in Relief2D.Loops(open, out int _, chains))
            {
                if (asLines) lines.Add((loop, true));
                else if (s.MakesRelief) kept.Add(new Piece2D { Closed = true, Points = loop, NonZero = open.All(o => o.NonZero) });
                else kept.AddRange(PointGenerators.SplitAtCorners(loop, true, 35));
            }

            // Example: stroke width 2 and tip width 25 % give a tip of 0.5; the percentage is
            // clamped to 0..100.
            double tip = s.StrokeWidth * Math.Max(0, Math.Min(1, s.StrokeTipWidth / 100.0));
            foreach (Vec2[] chain in chains)
            {
                if (area == null) { lines.Add((chain, false)); continue; }
                // Each clipped run is turned to follow the chain's direction, found with Along, so
                // its first and last points can be compared with the chain's own ends.
                foreach (Vec2[] clipped in area().ClipOpen(chain, false))
                {
                    var run = clipped.ToList();
                    if (run.Count >= 2 && Along(chain, run[0]) > Along(chain, run[run.Count - 1])) run.Reverse();
                    double runLength = 0, chainLength = 0;
                    for (int i = 1; i < run.Count; i++) runLength += (run[i] - run[i - 1]).Length;
                    for (int i = 1; i < chain.Length; i++) chainLength += (chain[i] - chain[i - 1]).Length;
                    //short leftovers of a long chain are dropped
                    if (runLength < 2 * s.StrokeWidth && runLength < 0.5 * chainLength) continue;
                    // Only ends the clip made grow by the tip length; an end within 1e-6 of the
                    // chain's own end stays as it is.
                    if (tip > 1e-06 && run.Count >= 2)
                    {
                        if ((run[run.Count - 1] - chain[chain.Length - 1]).Length > 1e-06)
                        {
                            Vec2 last = run[run.Count - 1], dir = last - run[run.Count - 2];
                            // The extra point continues the last segment's direction by exactly
                            // the tip length.
                            if (dir.Length > 1e-09) run.Add(last + dir * (tip / dir.Length));
                        }
                        if ((run[0] - chain[0]).Length > 1e-06)
                        {
                            Vec2 dir = run[0] - run[1];
                            if (dir.Length > 1e-09) run.Insert(0, run[0] + dir * (tip / dir.Length));
                        }
                    }
                    lines.Add((run.ToArray(), false));
                }
            }

            // No lines to stroke: the kept pieces replace the shape's pieces as they are.
            if (lines.Count == 0) { cs.Pieces = kept; return; }

            StrokeStyle style = s.StrokeStyle();
            foreach (Vec2[] band in Stroke.Bands(lines, style))
            {
                if (s.MakesRelief)
                {
                    //A band made by one open line alone keeps that line as its spine
                    Vec2[] spine = null;
                    // Only untapered strokes can keep a spine.
                    if (s.StrokeTaper == 0)
                    {
                        // A candidate is an open line whose middle point lies inside the band.
                        var own = lines.Where(c => !c.Item2 && c.Item1.Length >= 2 && PolyClip.Inside(c.Item1[c.Item1.Length / 2], band)).ToList();
                        if (own.Count == 1)
                        {
                            List<Vec2[]> alone = Stroke.Bands(new List<(Vec2[], bool)> { own[0] }, style);
                            double single = alone.Sum(b => Math.Abs(Relief2D.SignedArea(b)));
                            double fused = Math.Abs(Relief2D.SignedArea(band));
                            // Example: the lone line's band has area 10. A fused band within
                            // 0.005·10 + 0.001 = 0.051 of it is that line alone, so it keeps the
                            // line as spine with half the stroke width.
                            if (single > 0 && Math.Abs(fused - single) <= 0.005 * single + 0.001) spine = own[0].Item1;
                        }
                    }
                    kept.Add(new Piece2D { Closed = true, Points = band, NonZero = true, Band = true, Spine = spine,
                        HalfWidth = spine != null ? s.StrokeWidth / 2.0 : 0.0 });
                }
                else
                {
                    // Non-relief bands are split by SplitAtCorners, and every part is marked as a
                    // band.
                    foreach (var piece in PointGenerators.SplitAtCorners(band, true, 35))
                    {
                        piece.Band = true;
                        kept.Add(piece);
                    }
                }
            }
            cs.Pieces = kept;
        }

        /// <summary>Distance along the chain to the chain point nearest p.</summary>
        private static double Along(Vec2[] chain, Vec2 p)
        {
            // Each segment takes the projection of p clamped to the segment; the nearest
            // projection's distance along the chain wins, and on ties the earlier segment stays.
            // Example: chain (0,0),(10,0),(10,10) and p = (12,5): the nearest point is (10,5), so
            // the result is 15.
            double best = double.MaxValue, at = 0, walked = 0;
            for (int i = 1; i < chain.Length; i++)
            {
                Vec2 a = chain[i - 1], d = chain[i] - a;
                double len2 = d.X * d.X + d.Y * d.Y;
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / len2)) : 0;
                double dist = (a + d * t - p).Length;
                double len = Math.Sqrt(len2);
                if (dist < best) { best = dist; at = walked + t * len; }
                walked += len;
            }
            return at;
        }

        /// <summary>Settles shapes that come closer than the clearance: removes, shrinks or pushes them
        /// apart, and with Grow lets the rest grow into the room they have.</summary>
        public static void ResolveOverlaps(List<ComposedShape> shapes, PatternSettings s, FaceOutline outline)
        {
            // The default rule leaves all shapes as they are.
            if (s.Overlap == default(OverlapRule)) return;
            if (outline != null && outline.IsEmpty) outline = null;
            double period = outline?.Period ?? 0;
            // Kept shapes are ordered by group, then by their place in the list. Lower groups
            // claim room first, and later shapes give way to them.
            var kept = shapes.Select((c, i) => (c, i)).Where(x => x.c.Fate == ShapeFate.Kept)
                .OrderBy(x => x.c.Group).ThenBy(x => x.i).Select(x => x.c).ToList();

            // Radius is the furthest point from the centre, or 0 for a shape without pieces.
            double Radius(ComposedShape c) =>
                c.Pieces.Count != 0 ? c.Pieces.SelectMany(q => q.Points).Max(q => (q - c.Center).Length) : 0;

            if (kept.Count == 0) return;
            var radius = kept.ToDictionary(c => c, c => Radius(c));
            double clear = Math.Max(0, s.Clearance);
            double maxRadius = radius.Values.Max();
            // MinShrink is clamped to 0..100 percent and becomes a factor in 0..1.
            double minShrink = Math.Max(0, Math.Min(100.0, s.MinShrink)) / 100.0;
            bool grow = s.Overlap == OverlapRule.Grow;
            // MaxGrow becomes a factor of at least 1; for example, 150 gives 1.5, and anything
            // under 100 gives 1.
            double maxGrow = grow ? Math.Max(1, s.MaxGrow / 100.0) : 1;
            var zones = s.KeepOutZones();
            double margin = Math.Max(0, s.Margin);

            //Scaled by k about its centre, the shape still lies on the face and out of the keep-out zones
            bool Fits(ComposedShape c, double k) =>
                outline == null && zones.Count == 0
                || c.Pieces.All(p => p.Points.All(x => Classify(c.Center + (x - c.Center) * k, outline, margin, zones) == ShapeFate.Kept));

            // Fits checks every scaled point with Classify, failing on a point outside the face,
            // inside the margin or inside a zone. PushApart moves shapes first; any that no longer
            // fit become Border. Survivors still pass the sweep below, where any overlap left
            // drops the shape instead of shrinking it.
            if (s.Overlap == OverlapRule.PushApart)
            {
                PushApart(kept, radius, clear, period, outline?.PeriodStart ?? 0);
                foreach (var shape in kept)
                    if (!Fits(shape, 1)) shape.Fate = ShapeFate.Border;
                kept = kept.Where(c => c.Fate == ShapeFate.Kept).ToList();
            }

            // A grid cell is at least one fully grown diameter plus the clearance, so any shape in
            // reach lies in the 3×3 cells around. Example: largest radius 2, grow 1.5, clearance
            // 0.5 give a cell of 6.5.
            double cell = Math.Max(2 * maxRadius * maxGrow + clear, 0.05);
            var grid = new Dictionary<(long, long), List<ComposedShape>>();

            (long, long) Key(Vec2 p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell));

            // Scales the points about the centre and keeps Scale and the stored radius in step
            // with them.
            void Rescale(ComposedShape c, double k)
            {
                foreach (var piece in c.Pieces)
                    piece.Points = piece.Points.Select(x => c.Center + (x - c.Center) * k).ToArray();
                c.Scale *= k;
                radius[c] *= k;
            }

            //Shapes already placed that may come within reach, with the shift of the copy that does
            List<(ComposedShape other, Vec2 shift)> Near(ComposedShape c)
            {
                // On a wrapping face the shape is also looked up one period to either side. The
                // found shape gets the opposite shift, so Gap measures both in the same place.
                // Candidates are chosen with the fully grown radius, so the grow pass can use the
                // same list.
                var near = new List<(ComposedShape other, Vec2 shift)>();
                foreach (double dx in period > 0 ? new[] { 0.0, period, -period } : new double[1])
                {
                    Vec2 at = c.Center + new Vec2(dx, 0);
                    var (kx, ky) = Key(at);
                    for (long i = -1; i <= 1; i++)
                        for (long j = -1; j <= 1; j++)
                            if (grid.TryGetValue((kx + i, ky + j), out var list))
                                foreach (var o in list)
                                    if (!ReferenceEquals(o, c) && (o.Center - at).Length < radius[c] * maxGrow + radius[o] + clear)
                                        near.Add((o, new Vec2(-dx, 0)));
                }
                return near;
            }

            bool Clear(ComposedShape c, double k, List<(ComposedShape other, Vec2 shift)> near) =>
                near.All(n => Gap(c, k, n.other, n.shift) >= clear - 1e-09);

            // Shapes enter the grid in sorted order and are checked only against shapes already in
            // it, so the earlier shape keeps its size.
            foreach (var shape in kept)
            {
                var near = Near(shape);
                bool drop = false;
                if (near.Count > 0 && !Clear(shape, 1, near))
                {
                    // The shape is dropped under Remove or PushApart, when it still overlaps at
                    // the least allowed shrink, or when no shrink is allowed.
                    if (s.Overlap == OverlapRule.Remove || s.Overlap == OverlapRule.PushApart || !Clear(shape, minShrink, near) || minShrink <= 0)
                        drop = true;
                    else
                    {
                        // Twelve halvings narrow the largest clear factor to within (1 −
                        // minShrink)/4096; for example, minShrink 0.5 gives about 0.00012.
                        double lo = minShrink, hi = 1;
                        for (int i = 0; i < 12; i++)
                        {
                            double mid = (lo + hi) / 2;
                            if (Clear(shape, mid, near)) lo = mid; else hi = mid;
                        }
                        Rescale(shape, lo);
                        shape.Shrunk = true;
                    }
                }
                // Dropped shapes never enter the grid, so they block no later shape.
                if (drop) shape.Fate = ShapeFate.Overlap;
                else
                {
                    var key = Key(shape.Center);
                    if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = new List<ComposedShape>();
                    bucket.Add(shape);
                }
            }

            if (!grow || maxGrow <= 1.000000001) return;

            // Each shape first tries the full growth, then searches between 1.02 and maxGrow when
            // 1.02 is clear and fits; otherwise it keeps its size. A grown shape updates its
            // radius, and later shapes see the larger size.
            foreach (var shape in kept.Where(x => x.Fate == ShapeFate.Kept))
            {
                var near = Near(shape);
                if (Clear(shape, maxGrow, near) && Fits(shape, maxGrow))
                {
                    Rescale(shape, maxGrow);
                    shape.Grown = true;
                }
                else if (Clear(shape, 1.02, near) && Fits(shape, 1.02))
                {
                    double lo = 1.02, hi = maxGrow;
                    for (int i = 0; i < 12; i++)
                    {
                        double mid = (lo + hi) / 2;
                        if (Clear(shape, mid, near) && Fits(shape, mid)) lo = mid; else hi = mid;
                    }
                    Rescale(shape, lo);
                    shape.Grown = true;
                }
            }
        }

        /// <summary>Moves overlapping shapes apart in small steps; the later group gives way, equal
        /// groups share the move.</summary>
        private static void PushApart(List<ComposedShape> kept, Dictionary<ComposedShape, double> radius, double clear, double period, double x0)
        {
            if (kept.Count < 2) return;
            // The cell holds the largest diameter plus the clearance, at least 0.05.
            double cell = Math.Max(2 * radius.Values.Max() + clear, 0.05);
            // start and at track the positions; pieces move only once, at the end, by the total
            // offset.
            var start = kept.ToDictionary(c => c, c => c.Center);
            var at = kept.ToDictionary(c => c, c => c.Center);

            (long, long) Key(Vec2 p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell));

            // At most 40 rounds. The grid is rebuilt each round from the current positions, and
            // the loop stops early once no pair overlaps.
            for (int round = 0; round < 40; round++)
            {
                var grid = new Dictionary<(long, long), List<ComposedShape>>();
                foreach (var shape in kept)
                {
                    var key = Key(at[shape]);
                    if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = new List<ComposedShape>();
                    bucket.Add(shape);
                }
                var push = kept.ToDictionary(c => c, c => new Vec2(0, 0));
                bool moved = false;
                foreach (var a in kept)
                    foreach (double dx in period > 0 ? new[] { 0.0, period, -period } : new double[1])
                    {
                        Vec2 pos = at[a] + new Vec2(dx, 0);
                        var (kx, ky) = Key(pos);
                        for (long i = -1; i <= 1; i++)
                            for (long j = -1; j <= 1; j++)
                            {
                                if (!grid.TryGetValue((kx + i, ky + j), out var list)) continue;
                                foreach (var b in list)
                                {
                                    // A shape meets itself only through a shift, that is, its own
                                    // copy one period away.
                                    if (ReferenceEquals(b, a) && dx == 0) continue;
                                    Vec2 d = pos - at[b];
                                    double dist = d.Length, need = radius[a] + radius[b] + clear;
                                    if (dist >= need) continue;
                                    // Share: a higher group moves fully, a lower group not at all,
                                    // and equal groups each take half. For example, two group-0
                                    // shapes overlapping by 1 are each pushed 0.5 apart.
                                    double share = a.Group > b.Group ? 1 : a.Group < b.Group ? 0 : 0.5;
                                    if (share == 0) continue;
                                    // Coincident centres take a direction from a's hash code.
                                    Vec2 dir = dist > 1e-09 ? d * (1 / dist) : new Vec2(Math.Cos(a.GetHashCode()), Math.Sin(a.GetHashCode()));
                                    push[a] = push[a] + dir * ((need - dist) * share);
                                    moved = true;
                                }
                            }
                    }
                if (!moved) break;
                foreach (var shape in kept)
                {
                    Vec2 step = push[shape];
                    // The step is capped at half of radius plus clearance, at least 0.025. For
                    // example, radius 2 and clearance 0.5 give a cap of 1.25.
                    double len = step.Length, cap = Math.Max(0.05, radius[shape] + clear) * 0.5;
                    if (len > cap) step *= cap / len;
                    Vec2 next = at[shape] + step;
                    // x is wrapped into [x0, x0 + period); for example, with x0 = 0 and period
                    // 100, 103 becomes 3.
                    if (period > 0) next = new Vec2(next.X - period * Math.Floor((next.X - x0) / period), next.Y);
                    at[shape] = next;
                }
            }

            foreach (var shape in kept)
            {
                // Shapes that ended where they began keep their pieces and are not marked as
                // moved.
                Vec2 d = at[shape] - start[shape];
                if (d.Length < 1e-12) continue;
                foreach (var piece in shape.Pieces) piece.Points = piece.Points.Select(x => x + d).ToArray();
                shape.Center = at[shape];
                shape.Moved = true;
            }
        }

        /// <summary>Gap between two closed outlines at scale factor k (1 = as parked): 0 when one
        /// lies inside the other, else the least distance between their borders.</summary>
        internal static double Gap(ComposedShape a, double k, ComposedShape b, Vec2 shift)
        {
            // Only a is scaled, and only b is shifted.
            var pa = Outline(a, k, default(Vec2)); var pb = Outline(b, 1, shift);
            // Containment is judged by the first point of the other shape's first piece. A ring
            // holding that point gives a gap of 0.
            foreach (var ra in pa) if (ra.closed && pb.Count > 0 && Inside(pb[0].pts[0], ra.pts)) return 0;
            foreach (var rb in pb) if (rb.closed && pa.Count > 0 && Inside(pa[0].pts[0], rb.pts)) return 0;
            double e = double.MaxValue;
            foreach (var ra in pa)
                foreach (var rb in pb)
                {
                    var pa2 = ra.pts; var pb2 = rb.pts; bool closedA = ra.closed; bool closedB = rb.closed;
                    // Closed rings add the closing segment; open runs have one segment fewer than
                    // points.
                    int n = closedA ? pa2.Length : pa2.Length - 1, m = closedB ? pb2.Length : pb2.Length - 1;
                    //single points compare as points
                    if (pa2.Length == 1 || pb2.Length == 1)
                    {
                        // A single point is measured against every segment of the other run, or
                        // against the other point.
                        var (pt, other, no) = pa2.Length == 1 ? (pa2[0], pb2, m) : (pb2[0], pa2, n);
                        if (other.Length == 1) { e = Math.Min(e, (pt - other[0]).Length); continue; }
                        for (int i = 0; i < no; i++) e = Math.Min(e, PointSegment(pt, other[i], other[(i + 1) % other.Length]));
                        continue;
                    }
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < m; j++)
                        {
                            double d = SegmentSegment(pa2[i], pa2[(i + 1) % pa2.Length],
                                pb2[j], pb2[(j + 1) % pb2.Length]);
                            if (d < e) { e = d; if (e <= 0) return 0; }    //no gap left to measure: stop
                        }
                }
            return e;
        }

        private static List<(Vec2[] pts, bool closed)> Outline(ComposedShape c, double k, Vec2 shift)
        {
            // A shape with no pieces is measured as its centre, a single point.
            if (c.Pieces.Count == 0)
                return new List<(Vec2[], bool)> { (new[] { c.Center + shift }, false) };
            // A piece counts as a closed ring only with more than two points.
            return c.Pieces.Select(p => (p.Points.Select(x => c.Center + (x - c.Center) * k + shift).ToArray(),
                p.Closed && p.Points.Length > 2)).ToList();
        }

        private static bool Inside(Vec2 p, Vec2[] poly)
        {
            // Even-odd ray crossing. A point exactly on an edge may fall on either side.
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        private static double PointSegment(Vec2 p, Vec2 a, Vec2 b)
        {
            Vec2 d = b - a; double len2 = d.X * d.X + d.Y * d.Y;
            // The projection is clamped to the segment; a zero-length segment measures to its
            // first point.
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / len2)) : 0;
            return (a + d * t - p).Length;
        }

        private static double SegmentSegment(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        {
            double Cross(Vec2 u, Vec2 v) => u.X * v.Y - u.Y * v.X;
            //proper crossing: the segments reach across each other
            double d1 = Cross(b - a, c - a), d2 = Cross(b - a, d - a), d3 = Cross(d - c, a - c), d4 = Cross(d - c, b - c);
            // Segments that properly cross give 0. Touching or collinear cases fall through to the
            // endpoint distances, which are 0 when an end lies on the other segment.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return 0;
            return Math.Min(Math.Min(PointSegment(a, c, d), PointSegment(b, c, d)),
                            Math.Min(PointSegment(c, a, b), PointSegment(d, a, b)));
        }

        private static void ApplyBorder(ComposedShape cs, BorderMode mode, FaceOutline outline, double margin, List<KeepOutZone> zones, Func<AllowedArea> area, bool closeCut = false)
        {
            // With no outline and no zones there is nothing to trim against.
            if (outline == null && zones.Count == 0) return;

            //How far the shape reaches — decides whether it is near the border at all (most shapes are
            //deep inside and skip the area work)
            double Step(Piece2D p)
            {
                double s = 0;
                for (int i = 1; i < p.Points.Length; i++) s = Math.Max(s, (p.Points[i] - p.Points[i - 1]).Length);
                if (p.Closed && p.Points.Length > 2) s = Math.Max(s, (p.Points[0] - p.Points[p.Points.Length - 1]).Length);
                return s;
            }

            // fate becomes the first non-kept class found, searching pieces and points in order.
            ShapeFate fate = ShapeFate.Kept;
            foreach (var p in cs.Pieces)
            {
                foreach (var pt in p.Points)
                {
                    ShapeFate f = Classify(pt, outline, margin, zones);
                    if (f != ShapeFate.Kept) { fate = f; break; }
                }
                if (fate != ShapeFate.Kept) break;
            }
            //Enough substance away from the border and keep-out: skip the area work entirely
            if (fate == ShapeFate.Kept && !cs.Pieces.Any(p =>
                {
                    // A point needs margin plus half the longest segment of clearance. For
                    // example, margin 1 and longest segment 4 give 3; a point closer than that to
                    // an edge or zone sends the shape to the area work.
                    double reach = margin + Step(p) / 2 + 1e-9;
                    return p.Points.Any(q => (outline != null && outline.DistanceToEdge(q, reach) < reach)
                        || zones.Any(z => z.Contains(q, Step(p) / 2 + margin)));
                })) return;

            double Length(IEnumerable<Vec2> pts, bool closed)
            {
                var list = pts.ToList(); double len = 0;
                for (int i = 1; i < list.Count; i++) len += (list[i] - list[i - 1]).Length;
                if (closed && list.Count > 2) len += (list[0] - list[list.Count - 1]).Length;
                return len;
            }

            //The face that stays: outline inset by the margin, minus the keep-out zones (AllowedArea)
            AllowedArea allowed = area();

            if (mode == BorderMode.Drop)
            {
                //Every piece must lie wholly inside, else the whole shape goes
                if (fate != ShapeFate.Kept) { cs.Fate = fate; return; }
                foreach (var p in cs.Pieces)
                {
                    var clipped = allowed.ClipOpen(p.Points, p.Closed);
                    // A piece passes only when the clip returns one run whose length is the
                    // piece's own, closing segment included, to within the clip's rounding: each
                    // point is rounded to 4 decimals, which moves a segment's length by up to
                    // 1.42e-4, so 1.5e-4 a point is allowed.
                    if (clipped.Count != 1 || Math.Abs(Length(clipped[0], false) - Length(p.Points, p.Closed)) > 1.5e-4 * p.Points.Length)
                    { cs.Fate = ShapeFate.Border; return; }
                }
                return;
            }

            var Pieces = new List<Piece2D>();
            foreach (var p in cs.Pieces)
            {
                if (p.Points.Length < 2)
                {
                    // A dot or label stays when its single point lies in the allowed area.
                    if (p.Points.Length == 1 && Classify(p.Points[0], outline, margin, zones) == ShapeFate.Kept)
                        Pieces.Add(p);
                    continue;
                }
                // Closed relief pieces are cut as loops, so the parts inside stay closed.
                if (closeCut && p.Closed && p.Points.Length >= 3)
                {
                    //A closed piece is cut shut: what lies inside stays closed
                    var loops = allowed.ClipClosed(p.Points);
                    if (p.NonZero && loops.Count > 0)
                    {                                                   //keep the piece's winding
                        // The largest loop decides the winding. If its sign differs from the
                        // piece's, every loop is reversed.
                        double lead = Relief2D.SignedArea(loops.OrderByDescending(l => Math.Abs(Relief2D.SignedArea(l))).First());
                        if (Math.Sign(lead) != Math.Sign(Relief2D.SignedArea(p.Points)))
                            loops = loops.Select(l => l.Reverse().ToArray()).ToList();
                    }
                    double original = Math.Abs(Relief2D.SignedArea(p.Points));
                    foreach (var loop in loops)
                    {
                        // A loop that is the piece's own array is kept without the sliver test.
                        if (!ReferenceEquals(loop, p.Points))
                        {
                            // Example: area 1 and perimeter 10 give 2·1/10 = 0.2, under 0.6. The
                            // loop is dropped when the original area exceeds 50, since 1 must also
                            // be under 2 % of it.
                            double loopArea = Math.Abs(Relief2D.SignedArea(loop));
                            double perim = 0;
                            for (int i = 0; i < loop.Length; i++) perim += (loop[(i + 1) % loop.Length] - loop[i]).Length;
                            //tiny, thin slivers the cut leaves behind are dropped
                            if (loopArea < 2 && loopArea < 0.02 * original && perim > 0 && 2 * loopArea / perim < 0.6)
                                continue;
                        }
                        // The spine and half width survive only when the cut leaves a single loop.
                        Pieces.Add(new Piece2D { Closed = true, Points = loop, NonZero = p.NonZero,
                            Band = p.Band, Spine = loops.Count == 1 ? p.Spine : null,
                            HalfWidth = loops.Count == 1 ? p.HalfWidth : 0 });
                    }
                    continue;
                }
                var clippedRuns = allowed.ClipOpen(p.Points, p.Closed);
                //The run came back whole (one run, same length): keep the piece as it was
                if (clippedRuns.Count == 1 && Math.Abs(Length(clippedRuns[0], false) - Length(p.Points, p.Closed)) <= 1e-4)
                { Pieces.Add(p); continue; }
                // Clipped runs become open pieces. Their ends are pulled inside the outline, and
                // any spine is lost.
                foreach (var run in clippedRuns) { PullInside(run, outline); Pieces.Add(new Piece2D { Points = run, NonZero = p.NonZero, Band = p.Band }); }
            }

            // With nothing left, the fate is Border when every point had been kept, otherwise the
            // first fate found.
            if (Pieces.Count == 0) { cs.Fate = fate == ShapeFate.Kept ? ShapeFate.Border : fate; return; }
            cs.Pieces = Pieces;
        }

        //An end of a clipped run that lies outside the outline while its neighbour lies inside is moved
        //back along their segment to the border.
        private static void PullInside(Vec2[] run, FaceOutline outline)
        {
            if (outline == null || run.Length < 2) return;
            void Fix(int end, int next)
            {
                Vec2 inside = run[end], outside = run[next];
                // Works only when run[end] lies outside the outline and run[next] inside; every
                // other case leaves the end as it is.
                if (outline.Contains(inside) || !outline.Contains(outside)) return;
                // Thirty halvings move the end to the last midpoint found inside the outline.
                for (int i = 0; i < 30; i++)
                {
                    Vec2 mid = (outside + inside) * 0.5;
                    if (outline.Contains(mid)) outside = mid; else inside = mid;
                }
                run[end] = outside;
            }
            Fix(0, 1); Fix(run.Length - 1, run.Length - 2);
        }

        private static ShapeFate Classify(Vec2 p, FaceOutline outline, double margin, List<KeepOutZone> zones)
        {
            if (outline != null)
            {
                // The order of tests decides the fate: outside the face first, then within the
                // margin of an edge, then inside a zone.
                if (!outline.Contains(p)) return ShapeFate.OutsideFace;
                if (margin > 0 && outline.DistanceToEdge(p, margin) < margin) return ShapeFate.Border;
            }
            foreach (var z in zones) if (z.Contains(p, margin)) return ShapeFate.KeepOut;
            return ShapeFate.Kept;
        }

        private static double Dither(Vec2 patternCenter)
        {
            // Coordinates are rounded to thousandths, so centres equal to 0.001 give the same
            // value every time.
            long ix = (long)Math.Round(patternCenter.X * 1000), iy = (long)Math.Round(patternCenter.Y * 1000);
            long h = ix * 73856093L ^ iy * 19349663L;
            h = (h ^ (long)((ulong)h >> 33)) * unchecked((long)0xff51afd7ed558ccdUL);
            h = (h ^ (long)((ulong)h >> 33)) * unchecked((long)0xc4ceb9fe1a85ec53UL);
            h = h ^ (long)((ulong)h >> 33);
            // The low 24 bits divided by 2^24 give a value in [0, 1).
            return ((ulong)h & 0xFFFFFF) / (double)0x1000000;
        }

        /// <summary>Diagnostics preview only: what lies on the face.</summary>
        public static string ToSvg(IEnumerable<ComposedShape> shapes, FaceOutline outline, Vec2 min, Vec2 max)
        {
            // The invariant culture keeps dots as decimal separators in every locale.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            double ww = max.X - min.X, hh = max.Y - min.Y;
            var sb = new StringBuilder();
            // The view box starts at −max.Y and the group flips y, so face y upward shows upward.
            sb.AppendLine(string.Format(ci, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}mm\" height=\"{1}mm\" viewBox=\"{2} {3} {0} {1}\">", ww, hh, min.X, -max.Y));
            sb.AppendLine("<g transform=\"scale(1,-1)\" fill=\"none\" stroke-width=\"0.15\">");
            if (outline != null)
                foreach (var loop in outline.Loops)
                    sb.AppendLine("<polygon stroke=\"#4682b4\" points=\"" + string.Join(" ", loop.Select(p => string.Format(ci, "{0:0.###},{1:0.###}", p.X, p.Y))) + "\"/>");
            foreach (var cs in shapes.Where(c => c.Fate == ShapeFate.Kept))
                foreach (var p in cs.Pieces)
                {
                    // Single points are drawn as small filled dots.
                    if (p.Points.Length == 1)
                    {
                        sb.AppendLine(string.Format(ci, "<circle cx=\"{0:0.###}\" cy=\"{1:0.###}\" r=\"0.3\" fill=\"black\"/>", p.Points[0].X, p.Points[0].Y));
                        continue;
                    }
                    string tag = p.Closed ? "polygon" : "polyline";
                    sb.AppendLine("<" + tag + " stroke=\"black\" points=\"" + string.Join(" ", p.Points.Select(q => string.Format(ci, "{0:0.###},{1:0.###}", q.X, q.Y))) + "\"/>");
                }
            sb.AppendLine("</g></svg>");
            return sb.ToString();
        }

        /// <summary>The runs of a piece that lie where allowed: every run of kept points, its ends moved
        /// out to the border of the allowed region.</summary>
        private static IEnumerable<Piece2D> Runs(Piece2D piece, ShapeFate[] fates, Func<Vec2, bool> allowed)
        {
            // Bisects between a point allowed and one not, returning the last allowed midpoint
            // after 30 steps.
            Vec2 Border(Vec2 inside, Vec2 outside)
            {
                for (int step = 0; step < 30; step++)
                {
                    Vec2 mid = (inside + outside) * 0.5;
                    if (allowed(mid)) inside = mid; else outside = mid;
                }
                return inside;
            }

            int n = piece.Points.Length;
            // A piece with every point kept is returned whole.
            if (fates.All(f => f == ShapeFate.Kept))
            {
                yield return piece;
                yield break;
            }
            if (n == 1) yield break;

            int first = 0;
            // For a closed piece the walk starts just after its first disallowed point, so no run
            // is split across the array's end.
            if (piece.Closed) first = Array.FindIndex(fates, f => f != ShapeFate.Kept) + 1;
            var run = new List<Vec2>();
            for (int k = 0; k < n; k++)
            {
                int i = (first + k) % n;
                if (fates[i] == ShapeFate.Kept)
                {
                    int prev = (i - 1 + n) % n;
                    // A run that begins after a disallowed point starts at the border between
                    // them.
                    if (run.Count == 0 && (piece.Closed || i > 0) && fates[prev] != ShapeFate.Kept)
                    {
                        Vec2 start = Border(piece.Points[i], piece.Points[prev]);
                        if ((start - piece.Points[i]).Length > 1e-06) run.Add(start);
                    }
                    run.Add(piece.Points[i]);
                    continue;
                }
                if (run.Count >= 1)
                {
                    Vec2 last = run[run.Count - 1];
                    // A run that meets a disallowed point ends at the border toward it.
                    Vec2 end = Border(last, piece.Points[i]);
                    if ((end - last).Length > 1e-06) run.Add(end);
                }
                if (run.Count >= 2) yield return new Piece2D { Closed = false, Points = run.ToArray() };
                run = new List<Vec2>();
            }
            // The last run of an open piece is returned once the walk ends.
            if (run.Count >= 2) yield return new Piece2D { Closed = false, Points = run.ToArray() };
        }
    }
}
