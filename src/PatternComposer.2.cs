using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Turns shapes into a finished pattern: places them, applies the modifiers,
    /// trims them to the face and the keep-out zones and resolves overlaps.
    /// Nothing here touches SolidWorks.
    /// </summary>
    public static class PatternComposer
    {
        /// <summary>
        /// Prescreen mode: a shape whose whole reach lies clearly outside a flat,
        /// non-periodic face is recorded as outside without being built. Per thread;
        /// default off, which leaves the ordinary path untouched.
        /// </summary>
        [ThreadStatic]
        public static bool ScoreOnly;

        /// <summary>
        /// How many times a shape's own spread the prescreen treats as its reach.
        /// </summary>
        public static double ScoreOnlyReach = 4.0;

        // Per-run allowed-area clip cache: one outline and margin per pass.
        [ThreadStatic]
        private static FaceOutline _areaOutline;
        [ThreadStatic]
        private static double _areaMargin;
        [ThreadStatic]
        private static AllowedArea _area;

        /// <summary>Build the fit candidate and find out whether a whole number of them spans the page.</summary>
        public static List<ComposedShape> ComposeFitted(PatternSettings s, double w, double h,
            FaceOutline outline, out string note)
        {
            note = null;
            // The border must be set on the modifiers before any modifier is evaluated, including
            // those evaluated inside the calls below.
            ModifierStack.SetBorder(s.Modifiers, s.Margin);
            var fitted = s;
            var period = outline?.Period ?? 0.0;

            // On model: one shape (or one whole tile in cell mode) per site the
            // outline carries, at the site's centre and scaled to its spacing.
            if (outline?.Sites != null)
            {
                if (s.Kind == PatternKind.Sketch)
                {
                    note = "On model: curves have no place to lie — use Pattern or Body mode";
                    return new List<ComposedShape>();
                }

                var cellMode = s.Effective == ShapeType.Cell;
                var template = cellMode ? null : Pattern2D.ShapeTemplate(s);
                var spread = new List<Shape2D>(outline.Sites.Count);
                foreach (var site in outline.Sites)
                {
                    Shape2D sh;
                    if (cellMode)
                    {
                        // A whole tile on every site; a site without a cell is skipped.
                        if (site.Cell == null) continue;
                        var cs = new Shape2D { Center = site.Centre, Placed = true, Scale = 1 };
                        cs.Pieces.AddRange(Pattern2D.CellPieces(site.Cell, s, 1));
                        if (cs.Pieces.Count > 0) spread.Add(cs);
                        continue;
                    }
                    sh = new Shape2D { Center = site.Centre, Placed = true,
                        Scale = s.Pitch > 0 && site.Spacing > 0 ? site.Spacing / s.Pitch : 1 };
                    foreach (var p in template)
                        sh.Pieces.Add(new Piece2D { Closed = p.Closed, NonZero = p.NonZero,
                            Points = p.Points.Select(q => q + site.Centre).ToArray() });
                    spread.Add(sh);
                }
                var composed = Compose(s, spread, outline);
                // The count in the note includes only shapes that survived; hidden and trimmed
                // shapes are left out.
                note = $"On model: {composed.Count(c => c.Fate == ShapeFate.Kept):N0} " +
                    $"{(cellMode ? "cells" : "shapes")} spread over the faces " +
                    $"(the view shows them side by side, one chart each)";
                return composed;
            }

            if (s.Kind == PatternKind.Sketch)
            {
                var sketchShapes = new List<Shape2D>();
                // The field maps the picked sketch …
                if (s.MapsSketch)
                    sketchShapes.AddRange(Pattern2D.Generate(s, w, h, 0, null));
                // … and/or the generators draw their own curves over the page frame.
                if (s.SketchOfGenerators)
                {
                    var gFrame = Frame(outline, w, h);
                    var gShape = new Shape2D
                    {
                        Center = (gFrame.Min + gFrame.Max) * 0.5, Placed = true,
                    };
                    gShape.Pieces.AddRange(PointGenerators.SketchPieces(
                        s.Generators, gFrame, !s.MakesRelief));
                    if (gShape.Pieces.Count > 0) sketchShapes.Add(gShape);
                    if (gFrame.Notes.Count > 0)
                        note = string.Join("; ", gFrame.Notes.Select(n =>
                            n.StartsWith(": ") ? n.Substring(2) : n).Distinct());
                }
                // Without a picked sketch and without a generator that draws curves,
                // say how to get some.
                if (!s.MapsSketch && !s.Generators.Any(g => g.Enabled && g.HasCurves))
                    note = "Curves: pick a 2D sketch on the page, or add a generator "
                        + "(+ Generator in the Task Pane: text, lines, rings, grown patterns …)";

                return sketchShapes.Count > 0
                    ? Compose(s, sketchShapes, outline)
                    : new List<ComposedShape>();
            }

            if (s.IsGenerative)
            {
                // Own pipeline over the page frame; curve-distance modifiers get the
                // curves of the enabled generators they name (all when none is named).
                var gFrame = Frame(outline, w, h);
                foreach (var cd in s.Modifiers.OfType<CurveDistance>())
                    cd.Curves = s.Generators
                        .Where(g => g.Enabled && (string.IsNullOrWhiteSpace(cd.Generator)
                            || string.Equals(g.Name, cd.Generator.Trim(), StringComparison.OrdinalIgnoreCase)))
                        .SelectMany(g => PointGenerators.Curves(g, gFrame))
                        .Select(c => c.Closed && c.Points.Length > 2
                            ? c.Points.Concat(new[] { c.Points[0] }).ToArray() : c.Points)
                        .ToList();
                var generated = Compose(s, Pattern2D.Generative(s, gFrame), outline);
                // A seamless wrap keeps one copy of every shape.
                if (period > 0)
                    generated = generated.Where(c => outline.OncePerPeriod(c.Center.X)).ToList();
                ResolveOverlaps(generated, s, outline);
                if (gFrame.Notes.Count > 0)
                    note = string.Join("; ", gFrame.Notes.Select(n =>
                        n.StartsWith(": ") ? n.Substring(2) : n).Distinct());
                if (s.Generators.Count(g => g.Enabled) == 0)
                    note = "Generative: add a generator (+ Generator in the Task Pane)";
                return generated;
            }

            string followNote = null;
            // A spacing modifier owns the layout (not the rows/Follow/fit core).
            if (SpacedLayouts.Applies(s))
            {
                if (!SpacedLayouts.Supports(s.Layout))
                    followNote = "Spacing modifiers need the Voronoi, Random or Square grid layout "
                        + "(the " + EnumText.Of(s.Layout) + " layout keeps its pitch)";
                else
                {
                    var sFrame = Frame(outline, w, h);
                    var sp = Compose(s, SpacedLayouts.Shapes(s, sFrame, w, h,
                        SpacedLayouts.Factor(s, outline), out var sNote), outline);
                    if (period > 0) sp = sp.Where(c => outline.OncePerPeriod(c.Center.X)).ToList();
                    ResolveOverlaps(sp, s, outline);
                    note = $"Spacing modifier: {sp.Count(c => c.Fate == ShapeFate.Kept):N0} {sNote}";
                    if (s.Follows) note += " · Follow edges does not apply with a Spacing modifier";
                    return sp;
                }
            }

            // Voronoi on a face with a scale field ignores rows and the follow-edges bend;
            // the cells are graded by the field instead.
            if (s.Layout == PatternLayout.Voronoi && s.Kind != PatternKind.Sketch && outline?.Scale != null && !outline.IsEmpty)
            {
                var voronoiOut = Compose(s, Pattern2D.GradedVoronoi(s, Frame(outline, w, h), outline.Scale), outline);
                if (period > 0) voronoiOut = voronoiOut.Where(c => outline.OncePerPeriod(c.Center.X)).ToList();
                ResolveOverlaps(voronoiOut, s, outline);
                // The size-following value is clamped to 0..100 % for the note only.
                var sz = Math.Max(0, Math.Min(100, s.SizeFollowsRadius));
                note = sz <= 0 ? "Voronoi: cells of one size on the faces"
                    : $"Voronoi: cell size follows the radius {sz:0.#} %";
                if (s.Follows) note += " · Follow edges does not apply here";
                if (Math.Abs(s.Rotation) > 1e-9) note += " · Rotation does not apply here";
                return voronoiOut;
            }

            var rows = 0;
            var scalable = s.Layout == PatternLayout.PointGrid || s.Layout == PatternLayout.HexGrid
                || s.Layout == PatternLayout.Staggered || s.Layout == PatternLayout.Voronoi
                || s.Layout == PatternLayout.TriangleGrid;

            // Layouts without rows cannot be fitted around a seam, so they only get a note.
            if (period > 0 && s.Kind != PatternKind.Sketch && !scalable)
                note = "not seamless around: the " + EnumText.Of(s.Layout) + " layout has no rows to fit";
            else if (period > 0 && s.Kind != PatternKind.Sketch)
            {
                var feature = s.Pitch * s.Scale;
                // This brings any rotation into [0, 180). For example -30 becomes 150 and 540
                // becomes 0, so 0 and 180 both count as unrotated.
                var angle = (s.Rotation % 180 + 180) % 180;
                if (feature > 0 && (angle < 1e-6 || angle > 180 - 1e-6))
                {
                    // Worked example: period 100 and feature 7 give round(14.29) = 14 rows. The
                    // factor is 100 / 98 ≈ 1.0204, each row becomes about 7.143, and 14 of them
                    // close the wrap exactly. At least one row is kept even when the feature is
                    // larger than the period.
                    var count = Math.Max(1, (int)Math.Round(period / feature));
                    var factor = period / (count * feature);
                    // The settings are cloned only when the scale really changes, so an exact fit
                    // keeps using the caller's object.
                    if (Math.Abs(factor - 1) > 1e-9)
                    {
                        fitted = s.Clone();
                        fitted.Scale = s.Scale * factor;
                    }
                    rows = count;
                    note = $"fitted around: {count} × {feature * factor:0.###} mm";
                }
                else
                    note = "not seamless around: set Rotation to 0 (or 180)°";
            }

            // Follow edges: the grid rows bend along the picked edges of the face.
            // A layout without rows to bend only gets a note.
            EdgeFlow flow = null;
            if (fitted.Follows && outline != null && !outline.IsEmpty)
            {
                flow = EdgeFlow.Build(outline, fitted.FollowEdges,
                    fitted.LineFamilies(), fitted.FollowReach, fitted.FollowSnap);
                if (flow?.Note != null) note = (note != null ? note + " · " : "") + flow.Note;
            }
            else if (s.FollowEdges.Exists(e => e.Enabled) && !s.FollowsLayout)
                note = (note != null ? note + " · " : "")
                    + "Follow edges: the " + EnumText.Of(s.Layout) + " layout has no rows to bend "
                    + "(use Square, Hex, Staggered or Voronoi)";

            // Bending shifts shapes, so the grid is generated that much larger.
            var trim = flow != null ? 2 * flow.MaxShift / Math.Max(1e-9, fitted.Scale) : 0.0;
            var shapes = Compose(fitted, Pattern2D.Generate(fitted, w + trim, h + trim, rows, InPatternSpace(outline, fitted)), outline, flow);

            // A seamless cylinder keeps one copy of every shape.
            if (period > 0 && s.Kind != PatternKind.Sketch)
                shapes = shapes.Where(c => outline.OncePerPeriod(c.Center.X)).ToList();

            // Separate shapes that would touch across the face.
            if (s.Kind != PatternKind.Sketch)
                ResolveOverlaps(shapes, s, outline);

            if (followNote != null) note = (note != null ? note + " · " : "") + followNote;
            return shapes;
        }

        public static CreaseFrame Frame(FaceOutline outline, double w, double h)
        {
            // The face's own box when there is one, otherwise the page centred on the origin.
            var on = outline != null && !outline.IsEmpty;
            return new CreaseFrame
            {
                Min = on ? outline.Min : new Vec2(-w / 2, -h / 2),
                Max = on ? outline.Max : new Vec2(w / 2, h / 2),
                Outline = on ? outline : null,
                Period = on ? outline.Period : 0,
                PeriodStart = on ? outline.PeriodStart : 0,
            };
        }

        /// <summary>
        /// For a fitted ring grid: the face's outer loop taken into pattern space
        /// (offset removed, rotation undone, divided by the scale). null = no fit.
        /// </summary>
        internal static FaceOutline InPatternSpace(FaceOutline outline, PatternSettings s)
        {
            if (outline == null || outline.IsEmpty || s.Layout != PatternLayout.RingGrid || !s.RingFit || s.Scale <= 0)
                return null;
            // The loop with the largest absolute area is taken as the outer boundary; holes have
            // smaller areas.
            var outer = outline.Loops.OrderByDescending(l => Math.Abs(GeoClip.SignedArea(l))).First();
            var rot = -s.Rotation * Math.PI / 180;
            var offset = new Vec2(s.OffsetX, s.OffsetY);
            return new FaceOutline(new[]
            {
                outer.Select(p => (p - offset).Rotated(rot) * (1 / s.Scale)).ToArray(),
            });
        }

        private static AllowedArea CachedArea(FaceOutline outline, double margin)
        {
            // The thread's cached area is reused only for the same outline object and the exact
            // same margin. Any other pair rebuilds it.
            if (_area == null || !ReferenceEquals(_areaOutline, outline) || _areaMargin != margin)
            {
                _area = AllowedArea.Build(outline, margin, Enumerable.Empty<Vec2[]>());
                _areaOutline = outline;
                _areaMargin = margin;
            }
            return _area;
        }

        public static List<ComposedShape> Compose(PatternSettings s, IList<Shape2D> shapes, FaceOutline outline, EdgeFlow flow = null)
        {
            ModifierStack.SetBorder(s.Modifiers, s.Margin);
            var isPattern = s.Kind != PatternKind.Sketch;
            var onModel = outline?.Sites != null;
            // On model only the modifiers that act there apply.
            var mods = !isPattern ? new List<Modifier>()
                : onModel ? s.Modifiers.Where(PatternSettings.ActsOnModel).ToList()
                : s.Modifiers.ToList();
            // Keep-out zones are tools in the drawn pattern. A sketch's own
            // content is never hidden by them.
            var zones = isPattern && !onModel ? s.KeepOuts.Where(z => z.Enabled).ToList()
                : new List<KeepOutZone>();
            var margin = Math.Max(0, s.Margin);
            // An empty outline is treated as having no outline at all, so there is no border test
            // and no clipping.
            if (outline != null && outline.IsEmpty) outline = null;

            var result = new List<ComposedShape>(shapes.Count);
            var morph = isPattern ? ShapeMorph.For(s) : null;

            // Cached per run: the clip is built once, not per shape.
            AllowedArea allowed = null;
            // Keep-out zones belong to one set of settings, so an area that includes zones is
            // built for this call and is not put in the thread cache.
            AllowedArea AllowedCached() => allowed ?? (allowed = zones.Count > 0
                ? AllowedArea.Build(outline, margin, zones.Select(z => z.Polygon(720)))
                : CachedArea(outline, margin));

            foreach (var shape in shapes)
            {
                // Prescreen (ScoreOnly): a shape whose centre lies outside the face and
                // whose whole reach stays clear of the face's edge is recorded as outside
                // without being built.
                if (ScoreOnly && isPattern && flow == null && outline != null && outline.Period <= 0 && outline.Around <= 0 && !s.HasBody)
                {
                    var centreS = shape.Placed ? shape.Center : Pattern2D.Place(shape.Center, s);
                    var spread = 0.0;
                    foreach (var piece in shape.Pieces)
                        foreach (var p in piece.Points)
                            spread = Math.Max(spread, (p - shape.Center).Length);
                    // An unplaced shape's spread is in pattern units, so it is scaled first. The
                    // margin and half the stroke width are then added, so a thick stroke or a
                    // margin near the edge is never skipped.
                    spread = spread * (shape.Placed ? 1 : Math.Max(s.Scale, 1e-9)) * shape.Scale
                        * ScoreOnlyReach + margin + (s.Strokes ? s.StrokeWidth / 2 : 0);
                    // The shape is skipped only when its centre lies outside the face and no part
                    // of the face's edge comes within its whole reach.
                    if (!outline.Contains(centreS) && outline.DistanceToEdge(centreS, spread) >= spread)
                    {
                        result.Add(new ComposedShape { Center = centreS, Fate = ShapeFate.OutsideFace });
                        continue;
                    }
                }
                var c = shape.Placed ? shape.Center : Pattern2D.Place(shape.Center, s);
                Func<Vec2, Vec2> place = shape.Placed ? (Func<Vec2, Vec2>)(p => p) : p => Pattern2D.Place(p, s);
                // Follow edges moves the centre along the flow and turns the shape with it.
                var unbent = c; Func<Vec2, Vec2> bend = p => p;
                var turn = 0.0;
                if (flow != null && !shape.Placed)
                {
                    bend = flow.ToMapping;
                    c = flow.ToMapping(unbent);
                    // The turn is the angle a short step along the rotation direction gains
                    // through the bent mapping.
                    var step = Math.Max(0.01, s.Pitch * Math.Max(s.Scale, 1e-9) * 0.05);
                    var rad0 = s.Rotation * Math.PI / 180;
                    // The turn is the angle the rotation direction gains through the bend. It is
                    // wrapped into -180..180.
                    var bent = flow.ToMapping(unbent + new Vec2(Math.Cos(rad0), Math.Sin(rad0)) * step) - c;
                    turn = (Math.Atan2(bent.Y, bent.X) - rad0) * 180 / Math.PI;
                    while (turn > 180) turn -= 360;
                    while (turn < -180) turn += 360;
                }

                var size = 1.0;
                var rotation = 0.0;
                var keep = 1.0;
                var offset = 0.0;
                var depth = 1.0;
                if (mods.Count > 0)
                {
                    // Size and visibility start at 100 % and rotation and offset at 0. Size and
                    // depth are never negative.
                    size = Math.Max(0, ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Size, c, outline, 100, true)) / 100;
                    rotation = ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Rotation, c, outline, 0, false);
                    // Visibility is clamped to 0..1 so it can be compared directly with the dither
                    // value.
                    keep = Math.Max(0, Math.Min(1, ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Visibility, c, outline, 100, true) / 100));
                    offset = ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Offset, c, outline, 0, false);
                    if (s.UsesReliefHeight)
                        depth = Math.Max(0, ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Depth, c, outline, 100, true)) / 100;
                }

                // The shape's own scale and angle join the modifier result.
                size *= shape.Scale;
                rotation += shape.Angle;

                var footprint = 1.0;
                var cs = new ComposedShape
                {
                    Center = c,
                    Scale = (shape.Placed ? 1 : s.Scale) * size,
                    Angle = (shape.Placed ? 0 : s.Rotation) + (isPattern ? s.ShapeRotation : 0) + rotation + turn,
                    Offset = (s.HasBody ? s.BodyOffset : 0) + offset,
                    Group = shape.Group,
                    Body = shape.Body,
                    Depth = depth,
                };

                // A sphere offset along the normal meets the face in a smaller disc:
                // sqrt(1 - d^2/R^2) of its full size, none once the offset reaches the radius.
                if (s.HasBody && (shape.Body != BodyType.Auto ? shape.Body : s.Body) == BodyType.Sphere)
                {
                    var radius = s.Size * cs.Scale / 2;
                    var norm = cs.Offset / Math.Max(radius, 1e-9);
                    // Worked example: R = 2 and offset = 1.2 give norm = 0.6 and a footprint of
                    // sqrt(1 - 0.36) = 0.8. An offset of R or more gives 0, and the size test
                    // below then hides the shape.
                    footprint = Math.Abs(norm) < 1 ? Math.Sqrt(1 - norm * norm) : 0;
                }

                var rad = rotation * Math.PI / 180;
                // A body, or a shape that is not to bend, is turned as a whole; otherwise
                // every point goes through the bent mapping.
                Func<Vec2, Vec2> shaped = s.HasBody || !s.FollowBendShapes
                    ? (Func<Vec2, Vec2>)(p => c + (place(p) - unbent).Rotated(rad + turn * Math.PI / 180) * (size * footprint))
                    : p => bend(unbent + (place(p) - unbent).Rotated(rad) * (size * footprint));

                // A morphing shape replaces its pieces with the mix chosen by the Mix modifiers.
                var bands = shape.Pieces;
                if (morph != null)
                {
                    var frac = ModifierStack.Apply(mods, m => m.Target == ModifierTarget.Mix, c, outline,
                        s.MixAmount, false) / 100;
                    // The centre is shifted before the dither so the mix draws a different value
                    // from the one the visibility test uses for the same shape. Otherwise the
                    // shapes that thin out would also be the ones that take one end of the mix.
                    bands = morph.At(frac, Dither(new Vec2(shape.Center.X + 17.31, shape.Center.Y - 5.77)),
                                     s.MakesRelief).Select(p => new Piece2D
                    {
                        Closed = p.Closed, NonZero = p.NonZero,
                        Points = p.Points.Select(q => q + shape.Center).ToArray(),
                    }).ToList();
                }
                foreach (var p in bands)
                {
                    var pts = new Vec2[p.Points.Length];
                    for (var i = 0; i < pts.Length; i++)
                        pts[i] = shaped(p.Points[i]);
                    cs.Pieces.Add(new Piece2D { Closed = p.Closed, Points = pts, NonZero = p.NonZero });
                }

                // A sketch on a face that wraps around without a fitted period gets a copy
                // one wrap to each side, so a curve crossing the seam is whole on both.
                if (!isPattern && outline != null && outline.Around > 0 && outline.Period <= 0)
                {
                    var twin = new List<Piece2D>();
                    foreach (var k in new[] { -1, 1 })
                        foreach (var piece in cs.Pieces)
                            twin.Add(new Piece2D { Closed = piece.Closed, NonZero = piece.NonZero, Band = piece.Band,
                                Points = piece.Points.Select(q => new Vec2(q.X + k * outline.Around, q.Y)).ToArray() });
                    cs.Pieces.AddRange(twin);
                }

                if (s.Strokes)
                    ApplyStroke(cs, s, s.StrokeTapers && s.Border == BorderMode.Trim && (outline != null || zones.Count > 0) ? AllowedCached : (Func<AllowedArea>)null);
                else if (s.MakesRelief)
                    // Open chains that meet join into closed regions for the relief.
                    CloseChains(cs);

                result.Add(cs);

                // Too small, below the HideBelow size threshold, or thinned out by the
                // visibility modifiers: hidden. Otherwise the border decides.
                if (size * footprint < 0.001 || (isPattern && s.HideBelow > 0 && size < s.HideBelow / 100)
                    || Dither(shape.Center) >= keep)
                    cs.Fate = ShapeFate.Hidden;
                else
                    ApplyBorder(cs, s.Border, outline, margin, zones, AllowedCached, s.MakesRelief && margin > 0.01);
            }

            return result;
        }

        /// <summary>Join every open chain whose two ends meet into a closed loop, so the depth runs a profile.</summary>
        private static void CloseChains(ComposedShape cs)
        {
            // At least two open chains are needed, since a single chain has nothing to join to.
            var open = cs.Pieces.Where(p => p.Points != null && p.Points.Length >= 2 && !p.Closed).ToList();
            if (open.Count < 2) return;

            var loops = new List<Vec2[]>();
            int snapped;
            var chains = Relief2D.Loops(open, out snapped, loops);
            if (chains.Count == 0) return;

            // The joined pieces use non-zero filling only when every source chain did.
            var nonZero = open.All(o => o.NonZero);
            var rest = cs.Pieces.Where(p => !open.Contains(p)).ToList();
            rest.AddRange(chains.Select(l => new Piece2D { Closed = true, Points = l, NonZero = nonZero }));
            rest.AddRange(loops.Select(c => new Piece2D { Closed = false, Points = c, NonZero = nonZero }));
            cs.Pieces.Clear();
            cs.Pieces.AddRange(rest);
        }

        /// <summary>Replace the open shape lines with joined polygon bands, keeping the edges.</summary>
        private static void ApplyStroke(ComposedShape cs, PatternSettings s, Func<AllowedArea> area = null)
        {
            var kept = new List<Piece2D>();
            var open = new List<Piece2D>();
            var chains = new List<(Vec2[] pts, bool closed)>();
            bool asLines = s.StrokeClosed == ClosedCurves.AsLines;
            foreach (var p in cs.Pieces)
            {
                if (p.Points == null || p.Points.Length < 2)
                    kept.Add(p);                               // dots and labels keep their own shape
                else if (!p.Closed || p.Points.Length < 3)
                    open.Add(p);                               // open members and degenerate closed ones join in bands
                else if (asLines)
                    chains.Add((p.Points, true));              // this contour is drawn as the member itself
                else
                    kept.Add(p);                               // a closed contour stays as it is
            }

            // Open pieces that close up become loops; the rest stay open chains.
            var borders = new List<Vec2[]>();
            foreach (var loop in Relief2D.Loops(open, out _, borders))
            {
                if (asLines)
                    chains.Add((loop, true));
                else if (s.MakesRelief)
                    kept.Add(new Piece2D { Closed = true, Points = loop, NonZero = open.All(o => o.NonZero) });
                else
                    kept.AddRange(PointGenerators.SplitAtCorners(loop, true, 35));
            }

            // The tip width is a percentage of the stroke width, clamped to 0..100 %.
            double tip = s.StrokeWidth * Math.Max(0, Math.Min(1, s.StrokeTipWidth / 100));
            // With a tapered trim each open chain keeps only its stretches inside the
            // allowed area; a stretch shorter than two widths and half its chain is dropped.
            foreach (var chain in borders)
            {
                if (area == null) { chains.Add((chain, false)); continue; }
                var runs = area().ClipOpen(chain, false);
                foreach (var raw in runs)
                {
                    var run = raw.ToList();
                    // A clip may hand a run back reversed; turn it to the chain's own
                    // direction so the band stays on one side.
                    if (run.Count >= 2 && Along(chain, run[0]) > Along(chain, run[run.Count - 1]))
                        run.Reverse();
                    double runLength = 0, length = 0;
                    for (var i = 1; i < run.Count; i++) runLength += (run[i] - run[i - 1]).Length;
                    for (var i = 1; i < chain.Length; i++) length += (chain[i] - chain[i - 1]).Length;
                    // Worked example: width 1 on a chain of length 10. A run of 1.5 is dropped
                    // because it is shorter than both 2 and 5; a run of 3 is kept.
                    if (runLength < 2 * s.StrokeWidth && runLength < 0.5 * length) continue;

                    // Extend each cut end by the tip width; an end that is the chain's own stays.
                    if (tip > 1e-6 && run.Count >= 2)
                    {
                        // Only ends made by the cut are extended. An end that is the chain's own
                        // end stays, so the stroke keeps its true length.
                        if ((run[run.Count - 1] - chain[chain.Length - 1]).Length > 1e-6
                            && (run[run.Count - 1] - run[run.Count - 2]).Length > 1e-9)
                            run.Add(run[run.Count - 1]
                                + (run[run.Count - 1] - run[run.Count - 2]) * (tip / (run[run.Count - 1] - run[run.Count - 2]).Length));
                        if ((run[0] - chain[0]).Length > 1e-6
                            && (run[0] - run[1]).Length > 1e-9)
                            run.Insert(0, run[0] + (run[0] - run[1]) * (tip / (run[0] - run[1]).Length));
                    }
                    chains.Add((run.ToArray(), false));
                }
            }
            // Nothing to stroke: keep what was set aside.
            if (chains.Count == 0)
            {
                cs.Pieces = kept;
                return;
            }

            foreach (var band in Stroke.Bands(chains, s.StrokeStyle()))
            {
                // A relief keeps each band as one closed polygon; otherwise it is split at its corners.
                if (s.MakesRelief)
                    kept.Add(new Piece2D { Closed = true, Points = band, NonZero = true, Band = true });
                else
                    foreach (var seg in PointGenerators.SplitAtCorners(band, true, 35))
                    {
                        seg.Band = true;
                        kept.Add(seg);
                    }
            }
            cs.Pieces = kept;
        }

        /// <summary>Arc length of p along a chain — along the original, not the trimmed run.</summary>
        private static double Along(Vec2[] chain, Vec2 p)
        {
            var best = double.MaxValue; var at = 0.0; var walked = 0.0;
            for (var i = 1; i < chain.Length; i++)
            {
                var a = chain[i - 1]; var d = chain[i] - a; var len2 = d.X * d.X + d.Y * d.Y;
                var t = len2 > 0 ? Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / len2)) : 0;
                var dist = (a + d * t - p).Length; var seg = Math.Sqrt(len2);
                if (dist < best) { best = dist; at = walked + t * seg; }
                walked += seg;
            }
            return at;
        }

        /// <summary>Separate shapes whose outlines touch across the face and decide what happens to them.</summary>
        public static void ResolveOverlaps(List<ComposedShape> shapes, PatternSettings s, FaceOutline outline)
        {
            if (s.Overlap == OverlapRule.Allow) return;
            if (outline != null && outline.IsEmpty) outline = null;
            var period = outline?.Period ?? 0;

            // Kept shapes are handled by group, then in their original order. Earlier shapes are
            // placed first and stay; a later one that collides is shrunk or removed.
            var kept = shapes.Select((c, i) => new { c, i })
                             .Where(x => x.c.Fate == ShapeFate.Kept)
                             .OrderBy(x => x.c.Group).ThenBy(x => x.i)
                             .Select(x => x.c).ToList();
            if (kept.Count == 0) return;

            double Radius(ComposedShape c)
                => c.Pieces.Count == 0 ? 0
                : c.Pieces.SelectMany(d => d.Points).Max(di => (di - c.Center).Length);

            var radius = kept.ToDictionary(c => c, Radius);
            var clear = Math.Max(0, s.Clearance);
            // Largest reach on the page — bounds every outline's extent.
            var largest = radius.Values.Max();
            var shrink = Math.Max(0, Math.Min(100, s.MinShrink)) / 100;
            var grow = s.Overlap == OverlapRule.Grow;
            var maxScale = grow ? Math.Max(1, s.MaxGrow / 100) : 1.0;

            var zones = s.KeepOuts.Where(z => z.Enabled).ToList();
            var margin = Math.Max(0, s.Margin);

            // Whether a shape, scaled by k about its centre, stays wholly in the allowed area.
            bool FitsArea(ComposedShape c, double k)
                => (outline == null && zones.Count == 0)
                || c.Pieces.All(p => p.Points.All(x =>
                    Classify(c.Center + (x - c.Center) * k, outline, margin, zones) == ShapeFate.Kept));

            if (s.Overlap == OverlapRule.PushApart)
            {
                // The push moves centres only; the outline is checked again afterwards.
                PushApart(kept, radius, clear, period, outline?.PeriodStart ?? 0);
                // A moved shape that no longer fits the face counts as a border casualty.
                foreach (var c in kept)
                    if (!FitsArea(c, 1))
                        c.Fate = ShapeFate.Border;
                kept = kept.Where(c => c.Fate == ShapeFate.Kept).ToList();
            }

            // Grid keyed by centre, cell sized so that any two shapes that may touch
            // sit in neighbouring cells.
            var cell = Math.Max(2 * largest * maxScale + clear, 0.05);
            (long, long) Key(Vec2 p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell));

            void Scale(ComposedShape c, double k)
            {
                foreach (var p in c.Pieces)
                    p.Points = p.Points.Select(x => c.Center + (x - c.Center) * k).ToArray();
                c.Scale *= k;
                radius[c] *= k;
            }

            var placed = new Dictionary<(long, long), List<ComposedShape>>();
            foreach (var c in kept)
            {
                var own = radius[c];
                var near = new List<(ComposedShape, Vec2)>();
                // On a periodic face each shape is also tested one period to each side, so
                // neighbours across the seam are found. The stored shift moves the neighbour onto
                // this copy.
                foreach (var dx in period > 0 ? new[] { 0.0, period, -period } : new[] { 0.0 })
                {
                    var centre = c.Center + new Vec2(dx, 0);
                    var (x0, y0) = Key(centre);
                    for (long x = -1; x <= 1; x++)
                        for (long y = -1; y <= 1; y++)
                            if (placed.TryGetValue((x0 + x, y0 + y), out var list))
                                foreach (var other in list)
                                    if ((other.Center - centre).Length < own * maxScale + radius[other] + clear)
                                        near.Add((other, new Vec2(-dx, 0)));
                }

                // Whether this shape, scaled by k, keeps the clearance to every neighbour.
                bool Fits(double k) => near.All(n => Gap(c, k, n.Item1, n.Item2) >= clear - 1e-9);

                bool removes = false;
                // Remove and PushApart never shrink; after a push a shape that still collides is
                // dropped. Grow and shrink modes remove the shape only when even the smallest
                // allowed size collides.
                if (near.Count > 0 && !Fits(1))
                {
                    if (s.Overlap == OverlapRule.Remove || s.Overlap == OverlapRule.PushApart
                        || !Fits(shrink) || shrink <= 0)
                        removes = true;
                    else
                    {
                        // The search keeps lo as a size known to fit and hi as one known not to.
                        // Twelve halvings narrow the gap to (1 - shrink) / 4096, and the shape
                        // takes lo, so it always keeps the clearance.
                        var lo = shrink; var hi = 1.0;
                        for (var i = 0; i < 12; i++)
                        {
                            var mid = (lo + hi) / 2;
                            if (Fits(mid)) lo = mid; else hi = mid;
                        }
                        Scale(c, lo);
                        c.Shrunk = true;
                    }
                }

                // Only shapes that stay are entered in the grid, so a removed shape never blocks a
                // later one.
                if (removes) c.Fate = ShapeFate.Overlap;
                else
                {
                    var key = Key(c.Center);
                    if (!placed.TryGetValue(key, out var bucket)) placed[key] = bucket = new List<ComposedShape>();
                    bucket.Add(c);
                }
            }

            // Grow pass: kept shapes grow while they keep the clearance and stay in the area.
            if (!grow || maxScale <= 1.000000001) return;

            foreach (var c in kept.Where(x => x.Fate == ShapeFate.Kept))
            {
                var own = radius[c];
                var near = new List<(ComposedShape, Vec2)>();
                foreach (var dx in period > 0 ? new[] { 0.0, period, -period } : new[] { 0.0 })
                {
                    var centre = c.Center + new Vec2(dx, 0);
                    var (x0, y0) = Key(centre);
                    for (long x = -1; x <= 1; x++)
                        for (long y = -1; y <= 1; y++)
                            if (placed.TryGetValue((x0 + x, y0 + y), out var list))
                                foreach (var other in list)
                                    if (!ReferenceEquals(other, c)
                                        && (other.Center - centre).Length < own * maxScale + radius[other] + clear)
                                        near.Add((other, new Vec2(-dx, 0)));
                }
                bool Fits(double k) => near.All(n => Gap(c, k, n.Item1, n.Item2) >= clear - 1e-9) && FitsArea(c, k);

                var full = maxScale;
                // Growing to the full cap is tried first, which saves the bisection whenever there
                // is room.
                if (Fits(full)) { Scale(c, full); c.Grown = true; continue; }

                // The cap is not reachable; grow as far as there is room, if at least 2 %.
                if (!Fits(1.02)) continue;
                // The bisection starts from 1.02, which is known to fit, so the final scale is
                // between 2 % larger and the cap.
                var lo = 1.02; var hi = full;
                for (var i = 0; i < 12; i++)
                {
                    var mid = (lo + hi) / 2;
                    if (Fits(mid)) lo = mid; else hi = mid;
                }
                Scale(c, lo);
                c.Grown = true;
            }
        }

        /// <summary>Relax nearby outlines apart until their gaps hold, on an off-grid layout.</summary>
        private static void PushApart(List<ComposedShape> kept, Dictionary<ComposedShape, double> radius,
            double clear, double period, double x0)
        {
            if (kept.Count < 2) return;

            // Cell size from the largest circle, so that any two shapes that may touch
            // sit in neighbouring cells.
            var largest = radius.Values.Max();
            var cell = Math.Max(2 * largest + clear, 0.05);

            var start = kept.ToDictionary(c => c, c => c.Center);
            var current = kept.ToDictionary(c => c, c => c.Center);
            (long, long) Key(Vec2 c) => ((long)Math.Floor(c.X / cell), (long)Math.Floor(c.Y / cell));

            const int maxIters = 40;
            // The pushes stop early once no pair overlaps, and after 40 iterations at the most
            // even if some still do.
            for (var iter = 0; iter < maxIters; iter++)
            {
                var buckets = new Dictionary<(long, long), List<ComposedShape>>();
                foreach (var c in kept)
                {
                    var k = Key(current[c]);
                    if (!buckets.TryGetValue(k, out var list)) buckets[k] = list = new List<ComposedShape>();
                    list.Add(c);
                }

                var shift = kept.ToDictionary(c => c, c => new Vec2(0, 0));
                var any = false;

                foreach (var c in kept)
                {
                    foreach (var dx in period > 0 ? new[] { 0.0, period, -period } : new[] { 0.0 })
                    {
                        var at = current[c] + new Vec2(dx, 0);
                        var (kx, ky) = Key(at);
                        for (long x = -1; x <= 1; x++)
                            for (long y = -1; y <= 1; y++)
                                if (buckets.TryGetValue((kx + x, ky + y), out var list))
                                    foreach (var other in list)
                                    {
                                        // A shape skips itself only as the unshifted copy, so on a
                                        // periodic face it is still pushed away from its own
                                        // wrapped copy when it is wider than the period allows.
                                        if (ReferenceEquals(other, c) && dx == 0) continue;
                                        var d = at - current[other];
                                        var dist = d.Length;
                                        var want = radius[c] + radius[other] + clear;
                                        if (dist >= want) continue;
                                        // The shape of the later group yields; equal groups share the move.
                                        var share = c.Group > other.Group ? 1.0 : c.Group < other.Group ? 0.0 : 0.5;
                                        if (share == 0) continue;
                                        // Two shapes at the same centre have no direction between
                                        // them, so a fixed direction taken from the object's hash
                                        // code pulls them apart.
                                        var dir = dist > 1e-9 ? d * (1 / dist) : new Vec2(Math.Cos(c.GetHashCode()), Math.Sin(c.GetHashCode()));
                                        shift[c] = shift[c] + dir * ((want - dist) * share);
                                        any = true;
                                    }
                    }
                }

                if (!any) break;

                // How far a shape may travel per iteration, so several pushes accumulate;
                // otherwise one iteration would settle against a still-moving neighbour.
                foreach (var c in kept)
                {
                    var s = shift[c];
                    var len = s.Length;
                    // Worked example: radius 4 and clearance 1 let a shape move at most 2.5 per
                    // iteration, and at least 0.025. The cap applies to the sum of all pushes on
                    // the shape.
                    var cap = Math.Max(0.05, radius[c] + clear) * 0.5;
                    if (len > cap) s *= cap / len;
                    var moved = current[c] + s;
                    if (period > 0)
                        moved = new Vec2(moved.X - period * Math.Floor((moved.X - x0) / period), moved.Y);
                    current[c] = moved;
                }
            }

            foreach (var c in kept)
            {
                var d = current[c] - start[c];
                // Shapes that did not move keep their pieces and are not marked as moved.
                if (d.Length < 1e-12) continue;
                foreach (var p in c.Pieces)
                    p.Points = p.Points.Select(x => x + d).ToArray();
                c.Center = current[c];
                c.Moved = true;
            }
        }

        // --- Gap between two outlines ---------------------------------------

        /// <summary>
        /// Minimum distance from a, scaled by k about its centre, to b shifted by shift.
        /// Zero means they touch or cross, or one closed outline lies inside the other.
        /// </summary>
        internal static double Gap(ComposedShape a, double k, ComposedShape b, Vec2 shift)
        {
            var pa = Outline(a, k, default);
            var pb = Outline(b, 1, shift);

            // A closed outline wholly inside another is a crossing; the segment tests
            // below only see lines meeting and would call it a clean gap.
            foreach (var (la, ca) in pa)
                if (ca && pb.Count > 0 && Inside(pb[0].pts[0], la))
                    return 0;
            foreach (var (lb, cb) in pb)
                if (cb && pa.Count > 0 && Inside(pa[0].pts[0], lb))
                    return 0;

            var best = double.MaxValue;
            foreach (var (la, ca) in pa)
                foreach (var (lb, cb) in pb)
                {
                    // A closed polyline also tests its closing segment from the last vertex back
                    // to the first, through the modulo index.
                    var end0 = ca ? la.Length : la.Length - 1;
                    var end1 = cb ? lb.Length : lb.Length - 1;
                    var dotA = la.Length == 1 || lb.Length == 1;
                    if (dotA)
                    {
                        // A dot against a segment or another dot.
                        var p = la.Length == 1 ? la[0] : lb[0];
                        Vec2[] chainB = la.Length == 1 ? lb : la;
                        int until = la.Length == 1 ? end1 : end0;
                        // Two dots are compared by the distance between their centres.
                        if (chainB.Length == 1) { best = Math.Min(best, (p - chainB[0]).Length); continue; }
                        for (var i = 0; i < until; i++)
                            best = Math.Min(best, PointSegment(p, chainB[i], chainB[(i + 1) % chainB.Length]));
                        continue;
                    }

                    for (var i = 0; i < end0; i++)
                        for (var j = 0; j < end1; j++)
                        {
                            var d = SegmentSegment(la[i], la[(i + 1) % la.Length], lb[j], lb[(j + 1) % lb.Length]);
                            // Zero is the smallest possible gap, so the search stops at the first
                            // touch.
                            if (d < best) { best = d; if (best <= 0) return 0; }
                        }
                }
            return best;
        }

        /// <summary>A shape outline as polylines, with its flag saying whether they close.</summary>
        private static List<(Vec2[] pts, bool closed)> Outline(ComposedShape c, double k, Vec2 shift)
        {
            // No piece means just a dot: treat a shape as its centre rather than nothing.
            if (c.Pieces.Count == 0)
                return new List<(Vec2[] pts, bool closed)> { (new[] { c.Center + shift }, false) };
            return c.Pieces.Select(p => (
                p.Points.Select(x => c.Center + (x - c.Center) * k + shift).ToArray(),
                p.Closed && p.Points.Length > 2)).ToList();
        }

        /// <summary>Crossing-number test whether a point lies inside a polygon.</summary>
        private static bool Inside(Vec2 p, Vec2[] poly)
        {
            var inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if (((poly[i].Y > p.Y) != (poly[j].Y > p.Y)) &&
                    (p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X))
                    inside = !inside;
            }
            return inside;
        }

        private static double PointSegment(Vec2 p, Vec2 a, Vec2 b)
        {
            var d = b - a;
            var len2 = d.X * d.X + d.Y * d.Y;
            var t = len2 > 0 ? Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / len2)) : 0;
            return (a + d * t - p).Length;
        }

        // Zero where the segments properly cross, otherwise the nearest
        // endpoint-to-segment distance.
        private static double SegmentSegment(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
        {
            double Cross(Vec2 u, Vec2 v) => u.X * v.Y - u.Y * v.X;
            var d1 = Cross(b - a, c - a);
            var d2 = Cross(b - a, d - a);
            var d3 = Cross(d - c, a - c);
            var d4 = Cross(d - c, b - c);
            // The strict signs mean segments that only touch at an end or lie on one line are not
            // counted as crossing. The endpoint distances below then give 0 for such a touch.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return 0;
            return Math.Min(Math.Min(PointSegment(a, c, d), PointSegment(b, c, d)),
                            Math.Min(PointSegment(c, a, b), PointSegment(d, a, b)));
        }

        // --- Placing ---------------------------------------------------------

        /// <summary>Decide the fate of a shape: kept in full, trimmed to the paper, or removed.</summary>
        private static void ApplyBorder(ComposedShape cs, BorderMode mode, FaceOutline outline,
            double margin, List<KeepOutZone> zones, Func<AllowedArea> area, bool closeCut = false)
        {
            if (outline == null && zones.Count == 0) return;

            // The first vertex that falls outside decides the fate.
            var removed = ShapeFate.Kept;
            foreach (var piece in cs.Pieces)
            {
                foreach (var p in piece.Points)
                {
                    var f = Classify(p, outline, margin, zones);
                    if (f != ShapeFate.Kept) { removed = f; break; }
                }
                if (removed != ShapeFate.Kept) break;
            }
            // With every vertex inside, a piece may still cross the edge or a zone
            // between two vertices; only a piece with a vertex within half a segment
            // of them needs the clip below.
            if (removed == ShapeFate.Kept && !cs.Pieces.Any(p =>
            {
                var step = 0.0;
                for (var i = 1; i < p.Points.Length; i++)
                    step = Math.Max(step, (p.Points[i] - p.Points[i - 1]).Length);
                if (p.Closed && p.Points.Length > 2)
                    step = Math.Max(step, (p.Points[0] - p.Points[p.Points.Length - 1]).Length);
                var reach = margin + step / 2 + 1e-9;
                return p.Points.Any(q => (outline != null && outline.DistanceToEdge(q, reach) < reach)
                    || zones.Any(z => z.Contains(q, step / 2 + margin)));
            }))
                return;

            double Length(IEnumerable<Vec2> pts, bool closed)
            {
                var l = pts.ToList();
                var n = 0.0;
                for (var i = 1; i < l.Count; i++) n += (l[i] - l[i - 1]).Length;
                if (closed && l.Count > 2) n += (l[0] - l[l.Count - 1]).Length;
                return n;
            }

            var player = area();

            if (mode == BorderMode.Remove)
            {
                if (removed != ShapeFate.Kept) { cs.Fate = removed; return; }
                foreach (var p in cs.Pieces)
                {
                    var runs = player.ClipOpen(p.Points, p.Closed);
                    // In Remove mode a piece must come back from the clip as one run of the same
                    // length, to within 1e-4. Any cut removes the whole shape as a border loss.
                    if (runs.Count != 1 || Math.Abs(Length(runs[0], false) - Length(p.Points, p.Closed)) > 1e-4)
                    { cs.Fate = ShapeFate.Border; return; }
                }
                return;
            }

            var kept = new List<Piece2D>();
            foreach (var p in cs.Pieces)
            {
                if (p.Points.Length < 2)
                {
                    // A dot or label stays when its single point lies in the allowed area.
                    if (p.Points.Length == 1 && Classify(p.Points[0], outline, margin, zones) == ShapeFate.Kept)
                        kept.Add(p);
                    continue;
                }
                if (closeCut && p.Closed && p.Points.Length >= 3)
                {
                    // A closed piece is clipped as a region, so it stays closed.
                    var loops = player.ClipClosed(p.Points);
                    // The clip may return loops in either winding. When the largest loop's winding
                    // differs from the original piece, all loops are reversed so the non-zero fill
                    // keeps its sense.
                    if (p.NonZero && loops.Count > 0 && Math.Sign(Relief2D.SignedArea(
                        loops.OrderByDescending(l => Math.Abs(Relief2D.SignedArea(l))).First()))
                        != Math.Sign(Relief2D.SignedArea(p.Points)))
                        // Keep the piece's own winding: the largest clipped loop decides.
                        loops = loops.Select(l => l.Reverse().ToArray()).ToList();
                    // Thin slivers the clip leaves along the edge are dropped.
                    var total = Math.Abs(Relief2D.SignedArea(p.Points));
                    foreach (var run in loops)
                    {
                        if (run != p.Points)
                        {
                            var runArea = Math.Abs(Relief2D.SignedArea(run));
                            double perim = 0;
                            for (var i = 0; i < run.Length; i++) perim += (run[(i + 1) % run.Length] - run[i]).Length;
                            // Twice the area over the perimeter is roughly a loop's mean width.
                            // Worked example: area 1 and perimeter 10 give 0.2, which is under
                            // 0.6. Such a loop is dropped if it is also under 2 in area and under
                            // 2 % of the original piece's area.
                            if (runArea < 2 && runArea < 0.02 * total && perim > 0 && 2 * runArea / perim < 0.6)
                                continue;
                        }
                        kept.Add(new Piece2D { Closed = true, Points = run, NonZero = p.NonZero,
                            Band = p.Band });
                    }
                    continue;
                }
                var runs = player.ClipOpen(p.Points, p.Closed);
                if (runs.Count == 1 && Math.Abs(Length(runs[0], false) - Length(p.Points, p.Closed)) <= 1e-4)
                { kept.Add(p); continue; }

                // Clipping can leave an end a hair outside the face; pull it back onto
                // the outline so the part meets the edge cleanly.
                foreach (var r in runs) PullInside(r, outline);
                foreach (var r in runs)
                    kept.Add(new Piece2D { Points = r, NonZero = p.NonZero, Band = p.Band });
            }
            // A shape left with no pieces takes the fate of its first outside vertex. If every
            // vertex was inside, it counts as a border loss.
            if (kept.Count == 0) { cs.Fate = removed == ShapeFate.Kept ? ShapeFate.Border : removed; return; }
            cs.Pieces = kept;
        }

        // An end outside the outline whose neighbour is inside is moved, by bisection
        // between the two, to the last point found inside.
        private static void PullInside(Vec2[] run, FaceOutline outline)
        {
            void Fix(int end, int next)
            {
                var p = run[end];
                var q = run[next];
                if (outline.Contains(p) || !outline.Contains(q)) return;
                // Thirty halvings shrink the interval to about 1e-9 of the segment's length,
                // always keeping the point that is inside.
                for (var i = 0; i < 30; i++)
                {
                    var m = (q + p) * 0.5;
                    if (outline.Contains(m)) q = m; else p = m;
                }
                run[end] = q;
            }

            if (outline == null || run.Length < 2) return;
            Fix(0, 1);
            Fix(run.Length - 1, run.Length - 2);
        }

        private static ShapeFate Classify(Vec2 p, FaceOutline outline, double margin, List<KeepOutZone> zones)
        {
            if (outline != null)
            {
                if (!outline.Contains(p)) return ShapeFate.OutsideFace;
                // A point inside the face but within the margin of its edge is a border loss,
                // which is reported apart from points off the face.
                if (margin > 0 && outline.DistanceToEdge(p, margin) < margin) return ShapeFate.Border;
            }
            foreach (var z in zones)
                if (z.Contains(p, margin)) return ShapeFate.KeepOut;
            return ShapeFate.Kept;
        }

        /// <summary>
        /// The stretches of a piece whose vertices are kept, each extended to where
        /// the allowed test stops passing towards its removed neighbours.
        /// </summary>
        private static IEnumerable<Piece2D> Runs(Piece2D piece, ShapeFate[] fates, Func<Vec2, bool> allowed)
        {
            // Bisect between an allowed and a refused point for the last allowed one.
            Vec2 CrossEdge(Vec2 inside, Vec2 outside)
            {
                for (var i = 0; i < 30; i++)
                {
                    var m = (inside + outside) * 0.5;
                    if (allowed(m)) inside = m; else outside = m;
                }
                return inside;
            }

            if (fates.All(f => f == ShapeFate.Kept)) { yield return piece; yield break; }

            var n = piece.Points.Length;
            if (n == 1) yield break;
            var start = 0;

            // A closed outline starts after a removed vertex, so no kept run wraps around.
            if (piece.Closed)
                start = Array.FindIndex(fates, f => f != ShapeFate.Kept) + 1;

            var pts = new List<Vec2>();
            for (var k = 0; k < n; k++)
            {
                var i = (start + k) % n;
                if (fates[i] == ShapeFate.Kept)
                {
                    // A run that starts after a removed vertex begins at the crossing point, not
                    // at its first kept vertex.
                    if (pts.Count == 0 && (piece.Closed || i > 0) && fates[(i - 1 + n) % n] != ShapeFate.Kept)
                    {
                        var e0 = CrossEdge(piece.Points[i], piece.Points[(i - 1 + n) % n]);
                        if ((e0 - piece.Points[i]).Length > 1e-6) pts.Add(e0);
                    }
                    pts.Add(piece.Points[i]);
                    continue;
                }

                if (pts.Count >= 1)
                {
                    var last = pts[pts.Count - 1];
                    var edge = CrossEdge(last, piece.Points[i]);
                    if ((edge - last).Length > 1e-6) pts.Add(edge);
                }
                // A run with fewer than two points is not emitted.
                if (pts.Count >= 2) yield return new Piece2D { Closed = false, Points = pts.ToArray() };
                pts = new List<Vec2>();
            }
            if (pts.Count >= 2) yield return new Piece2D { Closed = false, Points = pts.ToArray() };
        }

        /// <summary>A stable 0..1 value per shape, from where the design asked for it rather than
        /// from the geometry, so the same holes thin out when the model changes.</summary>
        private static double Dither(Vec2 patternCenter)
        {
            unchecked
            {
                var x = (long)Math.Round(patternCenter.X * 1000);
                var y = (long)Math.Round(patternCenter.Y * 1000);
                // The centre is rounded to thousandths before hashing, so centres that agree to
                // three decimals get the same value, and a shape keeps its value when the geometry
                // around it changes but its pattern-space centre does not.
                var h = x * 73856093L ^ y * 19349663L;
                // finaliser: spreads the bits so neighbouring centres differ.
                h = (h ^ (long)((ulong)h >> 33)) * (long)0xff51afd7ed558ccdUL;
                h = (h ^ (long)((ulong)h >> 33)) * (long)0xc4ceb9fe1a85ec53UL;
                h ^= (long)((ulong)h >> 33);
                // Only the low 24 bits are used, divided by 2^24, so the result lies in [0, 1) and
                // never reaches 1.
                return (h & 0xffffff) / 16777216.0;
            }
        }

        public static string ToSvg(IEnumerable<ComposedShape> shapes, FaceOutline outline, Vec2 min, Vec2 max)
        {
            // The invariant culture writes a decimal point in every locale, as SVG requires.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var w = max.X - min.X;
            var h = max.Y - min.Y;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(string.Format(ci,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}mm\" height=\"{1}mm\" viewBox=\"{2} {3} {0} {1}\">",
                w, h, min.X, -max.Y));
            sb.AppendLine("<g transform=\"scale(1,-1)\" fill=\"none\" stroke-width=\"0.15\">");
            if (outline != null)
                foreach (var ring in outline.Loops)
                    sb.AppendLine("<polygon stroke=\"#4682b4\" points=\""
                        + string.Join(" ", ring.Select(p => string.Format(ci, "{0:0.###},{1:0.###}", p.X, p.Y))) + "\"/>");
            foreach (var c in shapes.Where(c => c.Fate == ShapeFate.Kept))
                foreach (var p in c.Pieces)
                    if (p.Points.Length == 1)
                        sb.AppendLine(string.Format(ci, "<circle cx=\"{0:0.###}\" cy=\"{1:0.###}\" r=\"0.3\" fill=\"black\"/>",
                            p.Points[0].X, p.Points[0].Y));
                    else
                        sb.AppendLine("<" + (p.Closed ? "polygon" : "polyline") + " stroke=\"black\" points=\""
                            + string.Join(" ", p.Points.Select(q => string.Format(ci, "{0:0.###},{1:0.###}", q.X, q.Y))) + "\"/>");
            sb.AppendLine("</g></svg>");
            return sb.ToString();
        }
    }
}
