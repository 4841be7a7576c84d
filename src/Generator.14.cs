/*
 * Turns a set of faces and pattern settings into sketch geometry, body placements or a relief
 * body, all by one sequence: Measure builds a SurfaceMapper and copies its mode, extents and
 * outline into the result, then Compose lays the pattern out in the mapper's 2D space and keeps
 * only shapes whose fate is Kept. Measure must come before Compose, which reads the mapper's
 * extents, lengths and outline. From there MapPieces maps outlines onto the faces for a sketch or
 * preview, Place and PlaceAlongPull turn shapes into BodyPlacements, and BuildRelief turns them
 * into regions and tries a skinned build before the general one. Skinned builds that were refused
 * are remembered in the shared SkinRefused set, which is read and written only under a lock on
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Turns the selected faces and a pattern into a 3D sketch, or into solid bodies.
    /// </summary>
    public static partial class Generator
    {
        /// <summary>
        /// Read by BuildRelief after a skinned attempt returns null; being thread-static, each
        /// thread sees only the value set on that thread.
        /// </summary>
        [System.ThreadStatic]
        private static bool SkinSewnAndRefused;

        internal const double ParallelMaxTurnDeg = 20;

        private static Body2 _firstBase;

        internal static string FaceTableNote;

        private static Body2 _firstBaseOf;

        internal static string NamesToStore;

        internal static double ParallelWebExtra;

        internal static bool ParallelProbe;

        internal static int ParallelOneBoolean;

        internal static bool DevNoAsKept;

        internal static int DevHitWeb;

        internal static bool DevBaseKeepsIds;

        internal static int DevDummyCopies;

        internal static bool DevTrace;

        /// <summary>
        /// When true, BuildRelief never tries the skinned route.
        /// </summary>
        internal static bool ParallelByShape;

        internal static List<string> SplitDiagnostics;
        [System.ThreadStatic]
        private static string _splitNote;

        internal const double SharpEdgeDeg = 20;

        internal static int ReliefFirstWindow = 8;

        /// <summary>
        /// Measure fills the analysis, and the same mapper is kept on it. Face areas come in square
        /// metres and are scaled by 1e6, so 0.002 m² gives 2000 mm². One face is labelled with the
        /// mapper's U and V lengths; several faces use the X and Y size of the extent box instead.
        /// </summary>
        public static FaceAnalysis Analyse(SldWorks app, ModelDoc2 model, IList<Face2> faces, PatternSettings s)
        {
            var analysis = new FaceAnalysis();
            var mapper = Measure(app, model, faces, s, analysis);
            analysis.Mapper = mapper;
            double areaMm2 = faces.Sum(f => f.GetArea()) * 1e6;
            analysis.AreaMm2 = areaMm2;
            var size = mapper.ExtentMax - mapper.ExtentMin;
            analysis.Label = faces.Count == 1
                ? string.Format("1 face, ~{0:0} × {1:0} mm · {2} (U × V), {3:0} mm², in {4}", mapper.LengthUmm, mapper.LengthVmm, mapper.Mode, areaMm2, model.GetTitle())
                : string.Format("{0} faces, ~{1:0} × {2:0} mm · {3}, {4:0} mm², in {5}", faces.Count, size.X, size.Y, mapper.Mode, areaMm2, model.GetTitle());
            return analysis;
        }

        /// <summary>
        /// Validation comes first, and a feature request is handed wholly to PatternBodiesFeature,
        /// so the sketch path below never runs for it.
        /// </summary>
        public static GenerateResult Run(SldWorks app, ModelDoc2 model, IList<Face2> faces, PatternSettings s, SketchOutput previous, BodyOutput previousFeature, bool createSketch, IProgress<GenerateProgress> progress = null, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            if (s.Scale <= 0) throw new ArgumentException("Scale must be > 0.");
            if (s.UsesReliefHeight && s.ReliefHeight <= 0) throw new ArgumentException("The emboss / deboss height must be > 0.");
            if (s.MakesFeature)
                return PatternBodiesFeature.InsertOrUpdate(app, model, faces, s, previousFeature, createSketch, progress, ct);

            var sw = Stopwatch.StartNew();
            var result = new GenerateResult();
            var report = new ProgressThrottle(progress);
            // Taken before OpenTarget so the catch can tell whether this run opened the sketch and
            // should close it again.
            bool wasEditing = model.SketchManager.ActiveSketch != null;
            var sketch = SketchWriter.OpenTarget(model, createSketch);
            result.SketchName = SketchWriter.NameOf(sketch);
            List<Piece3D> pieces;
            // Only analysis, composing and mapping sit inside the try; an exception or
            // cancellation here ends the run before anything is written.
            try
            {
                report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces", 0, 0);
                var mapper = Measure(app, model, faces, s, result);
                ct.ThrowIfCancellationRequested();
                report.Send("Composing pattern", 0, 0);
                var kept = Compose(mapper, s, result);
                pieces = MapPieces(mapper, kept, s, result, report, ct);
                result.MapSeconds = sw.Elapsed.TotalSeconds;
                result.SurfaceQueries = mapper.Queries;
                ct.ThrowIfCancellationRequested();
            }
            catch
            {
                // Close a sketch this run opened itself.
                if (!wasEditing)
                {
                    try
                    {
                        // An active sketch that was not open before the run is closed here; a
                        // failure while closing is ignored, so the original exception still
                        // reaches the rethrow.
                        if (model.SketchManager.ActiveSketch != null) model.SketchManager.Insert3DSketch(true);
                    }
                    catch (Exception) { }
                }
                // A bare throw keeps the original exception and its stack.
                throw;
            }
            // Writing lies outside the try, so the handler above does not close the sketch for
            // errors here; Cancelled only records whether cancellation was requested by the end.
            result.Output = SketchWriter.Write(model, sketch, previous, pieces, s, report.Send, ct);
            result.SketchEntities = result.Output.SegmentIds.Count + result.Output.PointIds.Count;
            result.Cancelled = ct.IsCancellationRequested;
            result.Seconds = sw.Elapsed.TotalSeconds;
            // Write time is what is left of the total after mapping, so the two parts add up to
            // Seconds.
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return result;
        }

        /// <summary>
        /// The limit is tested before each shape is mapped, so with MaxShapes 100 the loop breaks
        /// on the 101st kept shape after 100 were drawn and sets HitLimit. Missed shapes do not
        /// count toward the limit.
        /// </summary>
        private static List<Piece3D> MapPieces(SurfaceMapper mapper, List<ComposedShape> kept, PatternSettings s, GenerateResult result, ProgressThrottle report, System.Threading.CancellationToken ct)
        {
            var pieces = new List<Piece3D>();
            for (int i = 0; i < kept.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send("Mapping shapes", i, kept.Count);
                if (result.ShapesDrawn >= s.MaxShapes) { result.HitLimit = true; break; }
                bool partial;
                var mapped = MapShape(kept[i], mapper, s, out partial);
                // && binds before ||: a shape is missed when nothing mapped, or when it was cut by
                // the border and Border is Skip, in which case the pieces MapShape returned so far
                // are dropped.
                if (mapped.Count == 0 || partial && s.Border == BorderHandling.Skip)
                    result.ShapesMissed++;
                else
                {
                    pieces.AddRange(mapped);
                    result.ShapesDrawn++;
                }
            }
            return pieces;
        }

        /// <summary>
        /// Runs the same measure, compose and map steps as Run with no model and no sketch, so
        /// nothing is written and MapSeconds equals Seconds.
        /// </summary>
        public static List<Piece3D> SketchPreview(SldWorks app, IList<Face2> faces, PatternSettings s, GenerateResult result, IProgress<GenerateProgress> progress = null, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            var sw = Stopwatch.StartNew();
            var report = new ProgressThrottle(progress);
            report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces", 0, 0);
            var mapper = Measure(app, null, faces, s, result);
            report.Send("Composing pattern", 0, 0);
            var pieces = MapPieces(mapper, Compose(mapper, s, result), s, result, report, ct);
            result.SurfaceQueries = mapper.Queries;
            result.Seconds = result.MapSeconds = sw.Elapsed.TotalSeconds;
            return pieces;
        }

        internal static List<ComposedShape> Compose(SurfaceMapper mapper, PatternSettings s, GenerateResult result)
        {
            // The cover size is the largest of the mapper's diagonal, the cover of its extent box
            // and its U and V lengths, so the auto size is based on the widest measure.
            double cover = Math.Max(Math.Max(mapper.DiagonalMm, Pattern2D.CoverSize(mapper.ExtentMin, mapper.ExtentMax)), Math.Max(mapper.LengthUmm, mapper.LengthVmm));
            // A width or height of zero or less means the size is chosen by Pattern2D.AutoSize
            // from the cover.
            double width = s.PatternWidth > 0 ? s.PatternWidth : Pattern2D.AutoSize(s, cover);
            double height = s.PatternHeight > 0 ? s.PatternHeight : Pattern2D.AutoSize(s, cover);
            string note;
            var all = PatternComposer.ComposeFitted(s, width, height, mapper.Outline, out note);
            // Stats are taken over every composed shape, before the list is filtered to the kept
            // ones.
            result.Stats = ComposeStats.Of(all);
            if (note != null)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") + note;
            return all.Where(c => c.Fate == ShapeFate.Kept).ToList();
        }

        /// <summary>
        /// Shapes are placed one by one, then built as one combined result or as separate bodies.
        /// With pulling on, each shape is also judged for demoulding and the verdicts are
        /// summarised at the end.
        /// </summary>
        public static object BuildBodies(SldWorks app, IList<Face2> faces, Body2 target, Body2 custom, PatternSettings s, GenerateResult result, IProgress<GenerateProgress> progress = null, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            if (s.Scale <= 0) throw new ArgumentException("Scale must be > 0.");
            var sw = Stopwatch.StartNew();
            var report = new ProgressThrottle(progress);
            report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces", 0, 0);
            var mapper = Measure(app, null, faces, s, result);
            report.Send("Composing pattern", 0, 0);
            var kept = Compose(mapper, s, result);
            var placements = new List<BodyPlacement>();
            var pull = s.PullOn ? PullRun.Start(target, s) : null;
            // The custom body's triangles are only analysed when pulling is on and a custom body
            // is used; otherwise customShort stays null.
            var customShort = pull != null && s.Body == BodyType.Custom && custom != null ? CustomShort(custom, s.DraftAngle) : null;
            for (int i = 0; i < kept.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send("Placing bodies", i, kept.Count);
                // The limit counts placements, not composed shapes, so rejected shapes do not use
                // it up.
                if (placements.Count >= s.MaxShapes) { result.HitLimit = true; break; }
                // Starts true so a null from Place counts as missed; PlaceAlongPull sets it false
                // for shapes it rejected on demoulding grounds, which then appear in the pull
                // summary instead of ShapesMissed.
                bool missed = true;
                var placement = pull != null ? PlaceAlongPull(mapper, kept[i], s, pull, customShort, out missed) : Place(mapper, kept[i], s);
                if (placement.HasValue) placements.Add(placement.Value);
                else if (missed) result.ShapesMissed++;
            }
            result.ShapesDrawn = placements.Count;
            result.Placements = placements;
            result.MapSeconds = sw.Elapsed.TotalSeconds;
            result.SurfaceQueries = mapper.Queries;
            result.Bodies = new BodyStats();
            object bodies;
            if (s.Combine != BodyCombine.SeparateBodies)
                bodies = BodyWriter.Combine(app, s, target, custom, placements, result.Bodies, report.Send, ct, result.NamesKept);
            else
                bodies = BodyWriter.Separate(app, s, custom, placements, result.Bodies);
            if (pull != null)
            {
                result.Pull = Demould.Summarise(pull.Shapes, pull.Verdicts, s.Pulls, s.DraftAngle, pull.Shadow, "body");
                // Positions of shapes left out by the pull check are added to the body stats.
                result.Bodies.LeftOutAt.AddRange(result.Pull.MarksAt);
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") + result.Pull.Note;
            }
            result.Seconds = sw.Elapsed.TotalSeconds;
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return bodies;
        }

        /// <summary>
        /// Builds the placement frame for one shape at its centre, or returns null when the centre
        /// does not map onto the faces. An explicit along direction wins; otherwise a model axis is
        /// used when chosen, flipped to lie on the same side as the face normal.
        /// </summary>
        internal static BodyPlacement? Place(SurfaceMapper mapper, ComposedShape c, PatternSettings s, Vec3? along = null)
        {
            var frame = mapper.Frame(c.Center);
            if (!frame.HasValue) return null;
            var normal = frame.Value.Normal;
            var axis = normal;
            if (along.HasValue) axis = along.Value;
            else if (s.Axis != BodyAxis.Normal)
            {
                axis = s.Axis == BodyAxis.ModelX ? Vec3.UnitX : s.Axis == BodyAxis.ModelY ? Vec3.UnitY : Vec3.UnitZ;
                if (axis.Dot(normal) < 0) axis = -axis;
            }
            // Removes the part of the frame X that lies along the axis, leaving a direction square
            // to it.
            var x = frame.Value.X - axis * frame.Value.X.Dot(axis);
            // When frame X is parallel to the axis the projection vanishes, so a cross product
            // with UnitX, or with UnitY when the axis is close to X, gives a perpendicular
            // instead.
            if (x.Length < 1e-6) x = axis.Cross(Math.Abs(axis.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY);
            x = x.Normalized();
            double turn = c.Angle * Math.PI / 180;
            // Turns x about the axis by the shape angle; because x is square to the axis this is
            // cos·x + sin·(axis × x), so 90° gives axis × x.
            var turnedX = (x * Math.Cos(turn) + axis.Cross(x) * Math.Sin(turn)).Normalized();
            double skirt = 0;
            var body = c.Body != BodyType.Default ? c.Body : s.Body;
            // Spheres and custom bodies get no skirt.
            if (body != BodyType.Sphere && body != BodyType.Custom)
            {
                double low = 0, high = 0;
                var points = c.Pieces.SelectMany(pc => pc.Points).ToArray();
                // About eight outline points are sampled: 40 points give a step of 5 and samples
                // 0, 5, …, 35.
                int step = Math.Max(1, points.Length / 8);
                for (int i = 0; i < points.Length; i += step)
                {
                    var p = mapper.Map(points[i]);
                    if (!p.HasValue) continue;
                    // Height above the frame origin along the axis, in millimetres; low and high
                    // start at 0, so the origin level is always inside the range.
                    double h = (p.Value - frame.Value.Origin).Dot(axis) * 1000;
                    low = Math.Min(low, h);
                    high = Math.Max(high, h);
                }
                // For a cut the skirt must reach up to the highest point above the offset,
                // otherwise down to the lowest point below it.
                double reach = s.Combine == BodyCombine.Cut ? high - c.Offset : c.Offset - low;
                // Example: low −0.5, high 0.3, offset 0, no cut gives reach 0.5, plus 10% of the
                // 0.8 spread, plus 0.02, which is 0.6; with scale 2 the skirt is 0.3, since it is
                // divided by the shape's scale.
                skirt = reach <= 0 ? 0 : (reach + 0.1 * (high - low) + 0.02) / c.Scale;
            }
            return new BodyPlacement
            {
                Origin = frame.Value.Origin + axis * (c.Offset / 1000.0),
                Axis = axis,
                X = turnedX,
                Scale = c.Scale,
                Skirt = skirt,
                Body = body
            };
        }

        /// <summary>
        /// Judges one shape against the pull directions, records the shape and its verdict in the
        /// run, and places it along the pull or the normal. missed is set only when the centre does
        /// not map; every other rejection is reported through the verdict.
        /// </summary>
        internal static BodyPlacement? PlaceAlongPull(SurfaceMapper mapper, ComposedShape c, PatternSettings s, PullRun pull, List<(Vec3, Vec3)> customShort, out bool missed)
        {
            missed = false;
            var frame = mapper.Frame(c.Center);
            if (!frame.HasValue) { missed = true; return null; }
            var body = c.Body != BodyType.Default ? c.Body : s.Body;
            bool cut = s.Combine == BodyCombine.Cut;
            var outline = new List<Vec3>();
            var normals = new List<Vec3>();
            var points = c.Pieces.SelectMany(pc => pc.Points).ToArray();
            // Samples about sixteen outline points; points that do not map are skipped.
            for (int i = 0; i < points.Length; i += Math.Max(1, points.Length / 16))
            {
                var f = mapper.Frame(points[i]);
                if (f.HasValue) { outline.Add(f.Value.Origin); normals.Add(f.Value.Normal); }
            }
            // Radius is half of Size and depth is the full body height, both changed from
            // millimetres to metres and scaled by the shape.
            double radius = s.Size / 2000.0 * c.Scale;
            double depth = s.BodyHeightOrSize / 1000.0 * c.Scale;
            var shape = new PullShape
            {
                Outline = outline.Count >= 3 ? outline.ToArray() : new[] { frame.Value.Origin },
                Normals = normals.ToArray(),
                Middle = frame.Value.Origin,
                MiddleNormal = frame.Value.Normal,
                MiddleX = frame.Value.X,
                Depth = depth,
                Emboss = !cut,
                IsBody = true
            };
            var verdict = Demould.Judge(shape, s.Pulls, s.DraftAngle, pull.Shadow);
            if (verdict.Ok)
            {
                if (body == BodyType.Sphere)
                {
                    // The sphere is tested at the centre moved along the pull by the shape offset;
                    // with no mapped outline there is nothing to test.
                    string sphereStuck = outline.Count == 0 ? null : Demould.SphereStuck(frame.Value.Origin + verdict.Pull * (c.Offset / 1000.0), radius, outline, verdict.Pull, s.DraftAngle, cut);
                    if (sphereStuck != null) { verdict.Fail = PullFail.BodyShape; verdict.Detail = sphereStuck; }
                }
                else if (body != BodyType.Custom && s.DraftAngle > 0)
                {
                    if (body == BodyType.Cylinder || body == BodyType.Box || body == BodyType.Prism)
                    {
                        // For a prism the circumradius is reduced to the apothem, radius·cos(π/n)
                        // with at least three sides; a hexagon gives 0.866·radius.
                        double inner = body == BodyType.Prism ? radius * Math.Cos(Math.PI / Math.Max(3, s.PolygonSides)) : radius;
                        // A top ratio of 0.02 or less marks the shape too small for the draft.
                        // FitsDraftDeg is atan(0.98·inner/depth) in degrees, so inner 1 mm and
                        // depth 2 mm give about 26°.
                        if (Demould.TopRatio(inner, depth, s.DraftAngle) <= 0.02)
                        {
                            verdict.Fail = PullFail.TooSmall;
                            verdict.FitsDraftDeg = Math.Atan(0.98 * inner / depth) * 180 / Math.PI;
                        }
                    }
                }
            }
            // Every shape that reached this point is recorded with its verdict, whether or not it
            // is built, so the summary covers rejected shapes too.
            pull.Shapes.Add(shape);
            pull.Verdicts.Add(verdict);
            if (!verdict.Ok && s.Unfit != UnfitShapes.BuildAnyway) return null;
            if (!verdict.Ok) verdict.BuiltAnyway = true;
            // Passing shapes, and failing ones with Direction 0 or more on faces angled 15° or
            // more, are placed along the pull; the others follow the face normal.
            bool alongPull = verdict.Ok || verdict.Direction >= 0 && verdict.FaceAngleDeg >= 15;
            var placement = Place(mapper, c, s, alongPull ? verdict.Pull : frame.Value.Normal);
            if (!placement.HasValue)
            {
                // A passing shape that cannot be placed is turned into a NotBuilt failure, while a
                // failing shape only loses its built-anyway flag.
                if (verdict.Ok)
                {
                    verdict.Fail = PullFail.NotBuilt;
                    verdict.Detail = "it could not be placed on the faces";
                }
                else verdict.BuiltAnyway = false;
            }
            else if (verdict.Ok && body == BodyType.Custom)
            {
                // The custom body is only checked for shapes that passed every other test.
                string customStuck = CustomStuckAt(mapper, placement.Value, cut, frame.Value, customShort, s.DraftAngle);
                if (customStuck != null)
                {
                    verdict.Fail = PullFail.BodyShape;
                    verdict.Detail = customStuck;
                    if (s.Unfit != UnfitShapes.BuildAnyway) return null;
                    verdict.BuiltAnyway = true;
                }
            }
            return placement;
        }

        /// <summary>
        /// Collects every tessellated triangle of the body as a flat x, y, z list, nine values per
        /// triangle. When the triangle's own normal points against the tessellation normal at its
        /// first vertex, two corners are swapped so the winding matches that normal.
        /// </summary>
        internal static List<(Vec3, Vec3)> CustomShort(Body2 body, double draftDeg)
        {
            var coords = new List<double>();
            foreach (Face2 face in (object[])body.GetFaces())
            {
                var tris = face.GetTessTriangles(true) as float[];
                if (tris == null) continue;
                var norms = face.GetTessNorms() as float[];
                for (int i = 0; i + 8 < tris.Length; i += 9)
                {
                    var p0 = new Vec3(tris[i], tris[i + 1], tris[i + 2]);
                    var p1 = new Vec3(tris[i + 3], tris[i + 4], tris[i + 5]);
                    var p2 = new Vec3(tris[i + 6], tris[i + 7], tris[i + 8]);
                    bool flip = false;
                    if (norms != null && norms.Length > i + 2)
                        flip = (p1 - p0).Cross(p2 - p0).Dot(new Vec3(norms[i], norms[i + 1], norms[i + 2])) < 0;
                    foreach (var v in flip ? new[] { p0, p2, p1 } : new[] { p0, p1, p2 })
                    {
                        coords.Add(v.X);
                        coords.Add(v.Y);
                        coords.Add(v.Z);
                    }
                }
            }
            return Demould.CustomShort(coords.ToArray(), draftDeg);
        }

        private static string CustomStuckAt(SurfaceMapper mapper, BodyPlacement p, bool cut, SurfaceFrame middle, List<(Vec3, Vec3)> shortOnes, double draftDeg)
        {
            // Without short edges there is nothing that can catch, so no problem is reported.
            if (shortOnes == null || shortOnes.Count == 0) return null;
            var ex = cut ? -p.X : p.X;
            var ez = cut ? -p.Axis : p.Axis;
            // For a cut, X and the axis are both reversed; ey = ez × ex then comes out the same as
            // without the cut, keeping a right-handed frame.
            var ey = ez.Cross(ex);
            return Demould.CustomStuckAt(shortOnes,
                b => p.Origin + (ex * b.X + ey * b.Y + ez * b.Z) * p.Scale,
                q =>
                {
                    // Signed height of a model point above the faces, measured from the frame at
                    // its forward-mapped position, or from the middle frame when it does not map;
                    // for a cut the sign is reversed.
                    var uv = mapper.Forward(q);
                    var f = uv.HasValue ? mapper.Frame(uv.Value) : null;
                    var origin = f.HasValue ? f.Value.Origin : middle.Origin;
                    var normal = f.HasValue ? f.Value.Normal : middle.Normal;
                    return (q - origin).Dot(cut ? -normal : normal);
                },
                draftDeg);
        }

        /// <summary>
        /// A GenerateResult is passed here as a FaceAnalysis, so Run, SketchPreview, BuildBodies
        /// and BuildRelief all get the mapper's mode, extents, outline and info. The casts choose
        /// which FollowAnchors.Update overload handles follow edges and which handles modifiers.
        /// </summary>
        private static SurfaceMapper Measure(SldWorks app, ModelDoc2 model, IList<Face2> faces, PatternSettings s, FaceAnalysis into)
        {
            var mapper = new SurfaceMapper(app, faces, s);
            FollowAnchors.Update(mapper, (IEnumerable<FollowEdge>)s.FollowEdges);
            FollowAnchors.Update(mapper, (IEnumerable<Modifier>)s.Modifiers);
            if (s.NeedsSurface) mapper.BakeSurface();
            into.Mode = mapper.Mode;
            into.ExtentMin = mapper.ExtentMin;
            into.ExtentMax = mapper.ExtentMax;
            into.Outline = mapper.Outline;
            into.MapperInfo = mapper.Info;
            return mapper;
        }

        private static List<Piece3D> MapShape(ComposedShape shape, SurfaceMapper mapper, PatternSettings s, out bool partial)
        {
            partial = false;
            var pieces = new List<Piece3D>();
            // In point mode only the shape centre is mapped; a centre that does not map gives an
            // empty list.
            if (s.Effective == ShapeType.Point)
            {
                var p = mapper.Map(shape.Center);
                if (p.HasValue) pieces.Add(new Piece3D { Points = new[] { p.Value } });
                return pieces;
            }
            foreach (var piece in shape.Pieces)
            {
                var mapped = piece.Points.Select(pt => mapper.Map(pt)).ToArray();
                if (mapped.All(p => p.HasValue))
                    pieces.Add(new Piece3D { Closed = piece.Closed, Points = mapped.Select(p => p.Value).ToArray() });
                else
                {
                    partial = true;
                    // With Skip, mapping stops at the first piece cut by the border, and the
                    // caller drops the shape.
                    if (s.Border == BorderHandling.Skip) return pieces;
                    pieces.AddRange(SplitRuns(mapped, piece.Closed));
                }
            }
            return pieces;
        }

        /// <summary>
        /// Splits a mapped point list into open runs of two or more points. For a closed piece the
        /// walk starts just after the first unmapped point: six points with index 2 unmapped are
        /// visited as 3, 4, 5, 0, 1, 2, giving one run 3–5–0–1 instead of two.
        /// </summary>
        private static IEnumerable<Piece3D> SplitRuns(Vec3?[] pts, bool closed)
        {
            int n = pts.Length;
            int start = 0;
            if (closed) start = Array.FindIndex(pts, p => !p.HasValue) + 1;
            var run = new List<Vec3>();
            for (int k = 0; k < n; k++)
            {
                var p = pts[(start + k) % n];
                if (p.HasValue) run.Add(p.Value);
                else
                {
                    if (run.Count >= 2) yield return new Piece3D { Closed = false, Points = run.ToArray() };
                    run = new List<Vec3>();
                }
            }
            if (run.Count >= 2) yield return new Piece3D { Closed = false, Points = run.ToArray() };
        }

        internal static double WayAround(FaceOutline outline)
        {
            if (outline == null) return 0;
            // A positive period wins over the distance around; a missing outline gives 0.
            return outline.Period > 0 ? outline.Period : outline.Around;
        }

        public static Body2 BuildRelief(SldWorks app, IList<Face2> faces, Body2 target, PatternSettings s, GenerateResult result, IProgress<GenerateProgress> progress = null, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            var sw = Stopwatch.StartNew();
            // The relief timing slots are cleared so each build starts from zero.
            Array.Clear(ReliefSeconds, 0, ReliefSeconds.Length);
            var report = new ProgressThrottle(progress);
            report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces", 0, 0);
            var mapper = Measure(app, null, faces, s, result);

            report.Send("Composing pattern", 0, 0);
            var composed = LimitShapes(Compose(mapper, s, result), s, result);
            int freeTools, highTools;
            var regions = Relief2D.Regions(composed, out freeTools, out highTools, s.FillGapsBelow);
            // Without pulling, regions are also arranged around the way-around length of the
            // outline.
            if (!s.PullOn) regions = Relief2D.AroundPieces(regions, WayAround(mapper.Outline));
            if (s.ParallelWalls && SkinBuilder.Enabled && (result.NamesKept || SkinBuilder.AnyFeature) && (!s.PullOn || PatternSettings.SkinAlongPulls) && ParallelFaultTest < 0 && !ParallelByShape)
            {
                var infoBefore = result.MapperInfo;
                // The key joins the settings XML, the face count and the first face's bounding box
                // rounded to six decimals, so the same request on the same faces gives the same
                // key.
                var key = s.ToXml() + "|" + faces.Count + "|" + string.Join(",", (faces[0].GetBox() as double[] ?? new double[0]).Select(v => Math.Round(v, 6)));
                bool was;
                lock (SkinRefused) was = SkinRefused.Contains(key);
                bool skinDone;
                // A key already refused skips the skinned attempt and goes straight to the general
                // build.
                var skin = was ? null : BuildReliefSkinned(app, faces, target, s, result, ct, mapper, regions, freeTools, highTools, sw, report, out skinDone);
                if (skin != null) return skin;
                // A refusal is only recorded when this attempt was made and the thread flag is
                // set; once the set holds more than 64 keys it is emptied before the new one is
                // added.
                if (!was && SkinSewnAndRefused) lock (SkinRefused) { if (SkinRefused.Count > 64) SkinRefused.Clear(); SkinRefused.Add(key); }
                // Undoes what the failed skinned attempt may have written to the result, so the
                // general build starts from the state left by composing.
                result.MapperInfo = infoBefore;
                result.SkinBuilt = false;
                result.ReliefTools = null;
                result.ParallelWebs = null;
                result.SkinSheets = null;
            }

            return BuildReliefFrom(app, faces, target, s, result, ct, mapper, regions, freeTools, highTools, sw, report, null);
        }

        /// <summary>Clears the remembered skinning failures.</summary>
        internal static void ForgetSkinRefusals()
        {
            // Takes the same lock as BuildRelief, so clearing cannot overlap a lookup or an
            // insert.
            lock (SkinRefused) SkinRefused.Clear();
        }

    }
}
