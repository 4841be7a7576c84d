/*
 * Turns selected faces into a decorative pattern by one shared path: Measure builds a
 * SurfaceMapper over the faces, Compose lays the pattern out on a flat canvas big enough to cover
 * them, and the kept shapes are then either mapped point by point into 3D pieces for a sketch or
 * preview, or placed as solid bodies. Run writes the sketch, SketchPreview stops before writing,
 * and BuildBodies places bodies and can judge each one against the pull directions and draft angle
 * as it goes. Analyse uses only the measuring step to label the selection. The static fields are
 * switches and notes shared by every caller, while the [ThreadStatic] ones hold a separate value
 * on each thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>
        /// Gates DumpShapes: while false, it returns at once and writes nothing.
        /// </summary>
        internal static bool ShapesDump;

        internal static bool DevSkinOnly;

        internal static bool DevSkipRest;

        /// <summary>
        /// [ThreadStatic] gives each thread its own copy, starting at zero, so work on one thread
        /// never sees another thread's value.
        /// </summary>
        [ThreadStatic]
        static int SkinLevelReached;

        [ThreadStatic]
        static bool SkinSewnAndRefused;

        internal const double ParallelMaxTurnDeg = 20;
        /// <summary>
        /// Per thread, and null on any thread that has not assigned it.
        /// </summary>
        [ThreadStatic]
        static List<Body2> LastPlugs;
        internal static string FaceTableNote;

        internal static string NamesToStore;

        internal static double ParallelWebExtra;

        internal static bool ParallelProbe;

        internal static int ParallelOneBoolean;
        internal static bool DevNoAsKept;
        internal static int DevHitWeb;
        internal static bool DevBaseKeepsIds;
        static Body2 _firstBase;
        static Body2 _firstBaseOf;
        internal static int DevDummyCopies;
        internal static bool DevTrace;

        internal static bool ParallelByShape;
        internal static List<string> SplitDiagnostics;
        [ThreadStatic]
        static string _splitNote;
        [ThreadStatic]
        static Dictionary<Vec2[], SplitKept> _splitKept;
        [ThreadStatic]
        static Dictionary<Face2, double[]> _splitBoxes;
        [ThreadStatic]
        static bool _splitSteadyNormals;
        static int _splitLoose;
        internal static int SplitLooseSeen;
        static int _looseNotAsked;
        [ThreadStatic]
        internal static int StripsBuilt;

        internal const double SharpEdgeDeg = 20.0;
        internal static int ReliefFirstWindow;

        /// <summary>
        /// Analyse the faces and label their size and area.
        /// Called on the UI thread - SolidWorks objects don't survive crossing threads.
        /// </summary>
        public static FaceAnalysis Analyse(SldWorks app, ModelDoc2 model, IList<Face2> faces, PatternSettings s)
        {
            // Measure fills the mode, extents, outline and info on this result and returns the
            // mapper, which is kept so later steps can reuse it.
            var result = new FaceAnalysis();
            var mapper = Measure(app, model, faces, s, result);
            result.Mapper = mapper;
            // GetArea is in square metres, so the factor 1e6 gives mm²; a face of 0.002 m² reads
            // as 2000 mm².
            double area = faces.Sum(f => f.GetArea()) * 1e6; // m² → mm²
            result.AreaMm2 = area;
            var span = mapper.ExtentMax - mapper.ExtentMin;
            // A single face is labelled by its own U and V lengths; several faces are labelled by
            // the width and height of their shared flat view.
            result.Label = faces.Count == 1
                ? $"1 face, ~{mapper.LengthUmm:0} × {mapper.LengthVmm:0} mm · {mapper.Mode} (U × V), {area:0} mm², in {model.GetTitle()}"
                : $"{faces.Count} faces, ~{span.X:0} × {span.Y:0} mm · {mapper.Mode}, {area:0} mm², in {model.GetTitle()}";
            return result;
        }

        /// <summary>
        /// Build the pattern and write it into the named or new 3D sketch. Called on the UI thread - SolidWorks objects don't survive crossing threads.
        /// </summary>
        public static GenerateResult Run(SldWorks app, ModelDoc2 model, IList<Face2> faces,
            PatternSettings s, SketchOutput previous, BodyOutput previousFeature, bool createSketch,
            IProgress<GenerateProgress> progress = null, CancellationToken ct = default)
        {
            // Both checks run before any sketch is opened, so bad settings leave the model
            // untouched.
            if (s.Scale <= 0)
                throw new ArgumentException("Scale must be > 0.");
            if (s.UsesReliefHeight && s.ReliefHeight <= 0)
                throw new ArgumentException("The emboss / deboss height must be > 0.");

            // Feature work builds placements exactly like the sketch or bodies, then inserts them as one feature rather than many loose objects.
            if (s.MakesFeature)
                return PatternBodiesFeature.InsertOrUpdate(app, model, faces, s, previousFeature, createSketch, progress, ct);

            var sw = Stopwatch.StartNew();
            var result = new GenerateResult();
            var report = new ProgressThrottle(progress);

            // Taken before OpenTarget, so the catch below can tell whether the sketch editor was
            // opened by this run and should be closed again.
            bool editorWasOpen = model.SketchManager.ActiveSketch != null;
            var sketch = SketchWriter.OpenTarget(model, createSketch);
            result.SketchName = SketchWriter.NameOf(sketch);

            List<Piece3D> pieces;
            try
            {
                report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces");
                var mapper = Measure(app, model, faces, s, result);

                // Checked again after mapping, so a cancel that lands during mapping still leaves
                // through the catch and closes the editor.
                ct.ThrowIfCancellationRequested();
                report.Send("Composing pattern");
                var kept = Compose(mapper, s, result);
                pieces = MapPieces(mapper, kept, s, result, report, ct);
                result.MapSeconds = sw.Elapsed.TotalSeconds;
                result.SurfaceQueries = mapper.Queries;
                ct.ThrowIfCancellationRequested();
            }
            catch
            {
                // Don't strand the user in an empty open sketch.
                if (!editorWasOpen)
                {
                    // Any error while closing is swallowed so that the exception that caused the
                    // failure is the one rethrown.
                    try
                    {
                        if (model.SketchManager.ActiveSketch != null)
                            model.SketchManager.Insert3DSketch(true);
                    }
                    catch (Exception) { }
                }
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }

            // Only once everything that could fail has.
            result.Output = SketchWriter.Write(model, sketch, previous, pieces, s, report.Send, ct);
            // Counts both the written segments and the written points.
            result.SketchEntities = result.Output.SegmentIds.Count + result.Output.PointIds.Count;
            // Write is handed the token and may stop early; this records whether a cancel had been
            // asked for by the time it returned.
            result.Cancelled = ct.IsCancellationRequested;
            result.Seconds = sw.Elapsed.TotalSeconds;
            // Writing time is whatever remains of the total after mapping.
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return result;
        }

        /// <summary>
        /// Every kept shape, mapped onto the faces, up to the shape limit.
        /// </summary>
        static List<Piece3D> MapPieces(SurfaceMapper mapper, List<ComposedShape> kept, PatternSettings s,
            GenerateResult result, ProgressThrottle report, CancellationToken ct)
        {
            // Works through the kept shapes in order, counting each one either as drawn or as
            // missed on the result.
            var pieces = new List<Piece3D>();
            for (int i = 0; i < kept.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send("Mapping shapes", i, kept.Count);
                // The limit is tested before mapping, so at most MaxShapes shapes are drawn.
                // HitLimit is set only when shapes were still left over; with a limit of 100 and
                // 150 kept shapes, the loop stops as soon as the hundredth shape has been drawn.
                if (result.ShapesDrawn >= s.MaxShapes) { result.HitLimit = true; break; }
                var mapped = MapShape(kept[i], mapper, s, out bool @partial);
                // Under BorderMode.Drop a shape that runs off the faces is dropped entirely
                // rather than drawn in part, because MapShape stops at the first piece that falls
                // off.
                if (mapped.Count == 0 || (@partial && s.Border == BorderMode.Drop))
                {
                    result.ShapesMissed++;
                    continue;
                }
                pieces.AddRange(mapped);
                result.ShapesDrawn++;
            }

            return pieces;
        }

        /// <summary>
        /// Map the pattern onto the faces without writing a sketch, for the preview.
        /// </summary>
        public static List<Piece3D> SketchPreview(SldWorks app, IList<Face2> faces, PatternSettings s, GenerateResult result,
            IProgress<GenerateProgress> progress = null, CancellationToken ct = default)
        {
            // Unlike Run, nothing here opens a sketch, so no cleanup is needed when this fails.
            var sw = Stopwatch.StartNew();
            var report = new ProgressThrottle(progress);
            report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces");
            // With no model, the mapping log line reads as a build rather than an analysis.
            var mapper = Measure(app, null, faces, s, result);
            report.Send("Composing pattern");
            var kept = Compose(mapper, s, result);
            var pieces = MapPieces(mapper, kept, s, result, report, ct);
            result.SurfaceQueries = mapper.Queries;
            // With nothing written, the total time and the mapping time are the same.
            result.MapSeconds = result.Seconds = sw.Elapsed.TotalSeconds;
            return pieces;
        }

        /// <summary>A compact tag for the current settings, so the dump's settings can be told apart without reading the file.</summary>
        internal static string Print(PatternSettings s)
        {
            // Produces eight hex digits; any failure, even in ToXml, yields "?" rather than an
            // exception.
            try
            {
                // Mixes each character of the settings XML into the hash with an xor followed by a
                // multiply, wrapping within 32 bits in the default unchecked context. The same
                // settings therefore always give the same tag.
                uint h = 2166136261;
                var x = s.ToXml();
                for (int i = 0; i < x.Length; i++) { h = (h ^ x[i]) * 16777619; }
                return h.ToString("X8");
            }
            catch (Exception) { return "?"; }
        }

        /// <summary>
        /// Diagnostic: each region's centre, area and hole count, one region per line, with the modifiers in the header.
        /// </summary>
        internal static void DumpShapes(string which, IList<ReliefRegion> regions, PatternSettings s)
        {
            // Does nothing unless ShapesDump is set.
            if (!ShapesDump) return;
            try
            {
                // Lines are sorted ordinally so two dumps can be compared line by line, whatever
                // order the regions arrived in.
                var lines = regions.Select(r => $"{r.Outer.Average(q => q.X):0.00} {r.Outer.Average(q => q.Y):0.00} {Math.Abs(Relief2D.SignedArea(r.Outer)):0.00} {r.Holes.Count}").OrderBy(x => x, StringComparer.Ordinal).ToList();
                // The header is inserted after sorting so it always stays first.
                lines.Insert(0, $"# {which} {DateTime.Now:HH:mm:ss}: {regions.Count} region(s); modifiers: " + string.Join(" | ", s.Modifiers.Select(m => $"{m.GetType().Name} {(m.Enabled ? "on" : "off")} → {m.Target} {m.NearValue}…{m.FarValue}")));
                // Each call overwrites the file for the same tag in the local folder.
                System.IO.File.WriteAllLines(System.IO.Path.Combine(AppPaths.Local, "shapes-" + which + ".txt"), lines);
            }
            catch (Exception ex) { Log.Info("Relief", "shapes not dumped: " + ex.Message); }
        }

        /// <summary>
        /// Compose the pattern on a canvas sized to cover the faces, or to the set width and height, and keep the shapes that survive.
        /// </summary>
        internal static List<ComposedShape> Compose(SurfaceMapper mapper, PatternSettings s, GenerateResult result)
        {
            // The canvas must reach every face's corner.
            double cover = Math.Max(Math.Max(mapper.DiagonalMm, Pattern2D.CoverSize(mapper.ExtentMin, mapper.ExtentMax)),
                                    Math.Max(mapper.LengthUmm, mapper.LengthVmm));
            // A width or height of zero or less means automatic; both automatic sides are sized
            // from the same cover, so the canvas comes out square.
            double width = s.PatternWidth > 0 ? s.PatternWidth : Pattern2D.AutoSize(s, cover);
            double height = s.PatternHeight > 0 ? s.PatternHeight : Pattern2D.AutoSize(s, cover);
            // The composer sees the mapper's outline so it can fit the pattern to it, and it may
            // return a note about that fit.
            var composed = PatternComposer.ComposeFitted(s, width, height, mapper.Outline, out var fitNote);
            // The statistics count every composed shape, including those dropped, before the
            // filter below.
            result.Stats = ComposeStats.Of(composed);
            if (fitNote != null)
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") + fitNote;
            // Only kept shapes go on to mapping or placement.
            return composed.Where(c => c.Fate == ShapeFate.Kept).ToList();
        }

        /// <summary>
        /// Build the composed pattern as solid bodies on the faces, combined (or placed apart) according to the settings.
        /// </summary>
        public static object BuildBodies(SldWorks app, IList<Face2> faces, Body2 target, Body2 custom,
            PatternSettings s, GenerateResult result,
            IProgress<GenerateProgress> progress = null, CancellationToken ct = default)
        {
            if (s.Scale <= 0)
                throw new ArgumentException("Scale must be > 0.");

            // The relief height is not checked here as it is in Run; only the scale is.
            var sw = Stopwatch.StartNew();
            var report = new ProgressThrottle(progress);
            report.Send(faces.Count == 1 ? "Analysing face" : $"Analysing {faces.Count} faces");
            var mapper = Measure(app, null, faces, s, result);

            report.Send("Composing pattern");
            var shapes = Compose(mapper, s, result);

            var placements = new List<BodyPlacement>();
            // With the pull check on, each shape is judged as it is placed.
            var pull = s.PullOn ? PullRun.Start(target, s) : null;
            // The custom body's short edges are read once for the whole run, since every placement
            // uses the same body.
            var customShort = pull != null && s.Body == BodyType.Custom && custom != null
                ? CustomShort(custom, s.DraftAngle) : null;
            for (int i = 0; i < shapes.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                report.Send("Placing bodies", i, shapes.Count);
                // The limit counts placements, so shapes that are rejected or missed do not use it
                // up.
                if (placements.Count >= s.MaxShapes) { result.HitLimit = true; break; }
                // Starts as true so that a null from Place counts as missed. PlaceAlongPull resets
                // it, leaving it true only for a shape that is off the faces, so shapes turned
                // down by the pull check are not counted as missed.
                bool missed = true;
                var placed = pull != null
                    ? PlaceAlongPull(mapper, shapes[i], s, pull, customShort, out missed)
                    : Place(mapper, shapes[i], s);
                if (placed.HasValue) { placements.Add(placed.Value); continue; }
                if (missed) result.ShapesMissed++;
            }
            result.ShapesDrawn = placements.Count;
            result.Placements = placements;
            result.MapSeconds = sw.Elapsed.TotalSeconds;
            result.SurfaceQueries = mapper.Queries;

            result.Bodies = new BodyStats();
            // Every mode except SeparateBodies merges the bodies into the target through one call,
            // which also receives the progress, the token and the names to keep.
            object created = s.Combine != BodyCombine.SeparateBodies
                ? BodyWriter.Combine(app, s, target, custom, placements, result.Bodies, report.Send, ct, result.NamesKept)
                : BodyWriter.Separate(app, s, custom, placements, result.Bodies);
            if (pull != null)
            {
                // The summary reads every judged shape and verdict, including shapes that were not
                // built.
                result.Pull = Demould.Summarise(pull.Shapes, pull.Verdicts, s.Pulls, s.DraftAngle, pull.Shadow, "body");
                // Positions flagged by the pull check are added to the bodies' left-out marks.
                result.Bodies.LeftOutAt.AddRange(result.Pull.MarksAt);
                result.MapperInfo = (result.MapperInfo != null ? result.MapperInfo + " · " : "") + result.Pull.Note;
            }
            result.Seconds = sw.Elapsed.TotalSeconds;
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return created;
        }

        /// <summary>Where one shape goes onto the faces.</summary>
        internal static BodyPlacement? Place(SurfaceMapper mapper, ComposedShape c, PatternSettings s, Vec3? along = null)
        {
            // Everything hangs on the frame at the shape's centre; with no frame there, the shape
            // is not placed.
            var frame = mapper.Frame(c.Center);
            if (frame == null) return null;
            // The axis defaults to the face normal unless a direction is passed in.
            var n = frame.Value.Normal; var axis = along ?? n;
            if (along == null && s.Axis != BodyAxis.SurfaceNormal)
            {
                // A model axis is used only when no direction was passed in.
                axis = s.Axis == BodyAxis.ModelX ? Vec3.UnitX : s.Axis == BodyAxis.ModelY ? Vec3.UnitY : Vec3.UnitZ;
                // For example, with a normal of (0,0,-1) and ModelZ chosen, the axis becomes
                // (0,0,-1).
                if (axis.Dot(n) < 0) axis = -axis; // keep it the short way round
            }
            // Projects the frame's X direction onto the plane at right angles to the axis, so the
            // body's X stays perpendicular to its axis.
            var x = frame.Value.X - axis * frame.Value.X.Dot(axis);
            // When the frame's X runs along the axis, the projection vanishes and a perpendicular
            // is built from world X instead, or from world Y when the axis lies mostly along X.
            if (x.Length < 1e-6) x = axis.Cross(Math.Abs(axis.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY);
            x = x.Normalized();
            double rot = c.Angle * Math.PI / 180;
            // Turns x about the axis by the shape's angle. Because x is perpendicular to the axis,
            // x·cos + (axis × x)·sin is enough; at 90° x becomes axis × x.
            x = (x * Math.Cos(rot) + axis.Cross(x) * Math.Sin(rot)).Normalized();
            double skirt = 0;
            var type = c.Body != BodyType.None ? c.Body : s.Body;
            // Spheres and custom bodies get no skirt; every other type is extended down to meet
            // the surface beneath it.
            if (type != BodyType.Sphere)
            {
                if (type == BodyType.Custom)
                {
                    skirt = 0;
                }
                else
                {
                    double lo = 0, hi = 0;
                    var all = c.Pieces.SelectMany(pc => pc.Points).ToArray();
                    // With 100 points the stride is 12, giving samples at 0, 12, … 96, nine in
                    // all.
                    int step = Math.Max(1, all.Length / 8); // a stride over many points is enough to bound it
                    for (int q = 0; q < all.Length; q += step)
                    {
                        var m = mapper.Map(all[q]);
                        if (m == null) continue;
                        var off = m.Value - frame.Value.Origin;
                        // Map returns metres, as the ×1000 shows.
                        double h = off.Dot(axis) * 1000; // height along the body's axis, in mm
                        // lo and hi both start at zero, so the range always includes the frame
                        // origin.
                        lo = Math.Min(lo, h); hi = Math.Max(hi, h);
                    }
                    // How far the surface under the shape reaches past the body's base, with a margin.
                    double grow = s.Combine == BodyCombine.Cut ? hi - c.Offset : c.Offset - lo;
                    // For example, with lo −1.5, hi 0.5, offset 0, scale 1 and no cut: grow is
                    // 1.5, so the skirt is 1.5 + 0.2 + 0.02 = 1.72. The result is divided by the
                    // shape's scale.
                    skirt = grow <= 0 ? 0 : (grow + 0.1 * (hi - lo) + 0.02) / c.Scale;
                }
            }

            // The offset is in mm, so it is divided by 1000 before the origin is moved along the
            // axis.
            return new BodyPlacement
            {
                Origin = frame.Value.Origin + axis * (c.Offset / 1000.0),
                Axis = axis, X = x,
                Scale = c.Scale, Skirt = skirt, Body = type
            };
        }

        /// <summary>
        /// Place a shape along the pull direction it is judged against, recording the verdict in the run. missed is true only where the shape is not on the faces at all.
        /// </summary>
        internal static BodyPlacement? PlaceAlongPull(SurfaceMapper mapper, ComposedShape c, PatternSettings s, PullRun pull,
            List<(Vec3 A, Vec3 B)> customShort, out bool missed)
        {
            // Every exit except the one for a missing frame leaves missed false.
            missed = false;
            var frame = mapper.Frame(c.Center);
            if (frame == null) { missed = true; return null; }
            var type = c.Body != BodyType.None ? c.Body : s.Body;
            bool cut = s.Combine == BodyCombine.Cut;
            var outline = new List<Vec3>(); var normals = new List<Vec3>();
            var points = c.Pieces.SelectMany(pc => pc.Points).ToArray();
            // Samples roughly sixteen points of the outline, taking both position and normal from
            // the frame at each.
            for (int q = 0; q < points.Length; q += Math.Max(1, points.Length / 16))
            {
                var m = mapper.Frame(points[q]);
                if (m == null) continue;
                outline.Add(m.Value.Origin); normals.Add(m.Value.Normal);
            }
            // Size is a full width in mm, so dividing by 2000 gives half of it in metres; a size
            // of 10 at scale 1.5 gives 0.0075 m.
            double size = s.Size / 2000.0 * c.Scale;            // the half extent actually placed
            double height = s.BodyHeightOrSize / 1000.0 * c.Scale;
            var shape = new PullShape
            {
                Outline = outline.Count >= 3 ? outline.ToArray() : new[] { frame.Value.Origin },
                Normals = normals.ToArray(), Middle = frame.Value.Origin, MiddleNormal = frame.Value.Normal,
                MiddleX = frame.Value.X, Depth = height, Emboss = !cut, IsBody = true
            };
            var verdict = Demould.Judge(shape, s.Pulls, s.DraftAngle, pull.Shadow);
            if (verdict.Ok)
            {
                // Shape checks run only on shapes that already passed the pull check.
                if (type == BodyType.Sphere)
                {
                    // The sphere's centre is moved by the offset along the pull, not along the
                    // face normal, because the body will be aimed along the pull.
                    var stuckAt = outline.Count == 0 ? null : Demould.SphereStuck(
                        frame.Value.Origin + verdict.Pull * (c.Offset / 1000.0), size, outline, verdict.Pull, s.DraftAngle, cut);
                    if (stuckAt != null) { verdict.Fail = PullFail.BodyShape; verdict.Detail = stuckAt; }
                }
                else if (type != BodyType.Custom && s.DraftAngle > 0)
                {
                    // A tapered body whose top shrinks to almost nothing at this draft is too small.
                    if (type == BodyType.Cylinder || type == BodyType.Box || type == BodyType.Prism)
                    {
                        // For a prism the half width is the inradius, size·cos(π/n) with at least
                        // three sides; a hexagon gives 0.866 of size.
                        double half = type == BodyType.Prism ? size * Math.Cos(Math.PI / Math.Max(3, s.PolygonSides)) : size;
                        if (Demould.TopRatio(half, height, s.DraftAngle) <= 0.02)
                        { verdict.Fail = PullFail.TooSmall; verdict.FitsDraftDeg = Math.Atan(0.98 * half / height) * 180 / Math.PI; }
                    }
                }
            }
            // Recorded before any rejection, so the summary sees every judged shape, built or not.
            pull.Shapes.Add(shape); pull.Verdicts.Add(verdict);
            // Rejected shapes are dropped unless the settings ask for them to be built anyway.
            if (!verdict.Ok && s.Unfit != UnfitShapes.BuildAnyway) return null;
            if (!verdict.Ok) verdict.BuiltAnyway = true;
            // A shape that passed, or that leans well towards a pull, is aimed along the pull; others along their face normal.
            bool steals = verdict.Ok || (verdict.Direction >= 0 && verdict.FaceAngleDeg >= 15);
            // The chosen direction is passed in, so Place ignores the axis setting for these
            // shapes.
            var placed = Place(mapper, c, s, steals ? verdict.Pull : frame.Value.Normal);
            if (placed == null)
            {
                // A shape that could not be placed is reported as not built, whichever way the
                // check went.
                if (verdict.Ok) { verdict.Fail = PullFail.NotBuilt; verdict.Detail = "it could not be placed on the faces"; }
                else verdict.BuiltAnyway = false;
            }
            else if (verdict.Ok && type == BodyType.Custom)
            {
                // A custom body is checked by its own edges where it is placed.
                var stuckAt = CustomStuckAt(mapper, placed.Value, cut, frame.Value, customShort, s.DraftAngle);
                if (stuckAt != null)
                {
                    verdict.Fail = PullFail.BodyShape; verdict.Detail = stuckAt;
                    if (s.Unfit != UnfitShapes.BuildAnyway) return null;
                    verdict.BuiltAnyway = true;
                }
            }
            return placed;
        }

        /// <summary>
        /// The custom body's tessellated triangles, reduced by the pull check to the edges it reads.
        /// </summary>
        internal static List<(Vec3 A, Vec3 B)> CustomShort(Body2 body, double draftDeg)
        {
            // Gathers every triangle as nine floats, three xyz triples, ready for
            // Demould.CustomShort.
            var raw = new List<double>();
            foreach (Face2 fk in (object[])((IBody2)body).GetFaces())
            {
                // Faces with no tessellation are skipped.
                if (!(((IFace2)fk).GetTessTriangles(true) is float[] v)) continue;
                var nrm = ((IFace2)fk).GetTessNorms() as float[];
                // k + 8 < Length stops short of any incomplete triangle at the end of the array.
                for (int k = 0; k + 8 < v.Length; k += 9)
                {
                    var p = new Vec3(v[k], v[k + 1], v[k + 2]);
                    var q = new Vec3(v[k + 3], v[k + 4], v[k + 5]);
                    var r = new Vec3(v[k + 6], v[k + 7], v[k + 8]);
                    // Compares the triangle's winding normal with the normal at the same offset;
                    // no flip is made when normals are missing or too short.
                    bool flip = nrm != null && nrm.Length > k + 2 && (q - p).Cross(r - p).Dot(new Vec3(nrm[k], nrm[k + 1], nrm[k + 2])) < 0;
                    // Turn the triangle round where its winding disagrees with the tessellation normal.
                    foreach (var t in flip ? new[] { p, r, q } : new[] { p, q, r })
                    { raw.Add(t.X); raw.Add(t.Y); raw.Add(t.Z); }
                }
            }
            return Demould.CustomShort(raw.ToArray(), draftDeg);
        }

        /// <summary>
        /// Where a placed custom body would be stuck against the faces, or null.
        /// </summary>
        static string CustomStuckAt(SurfaceMapper mapper, BodyPlacement p, bool cut, SurfaceFrame middle,
            List<(Vec3 A, Vec3 B)> shortOnes, double draftDeg)
        {
            // With no short edges there is nothing that could stick, so the answer is null.
            if (shortOnes == null || shortOnes.Count == 0) return null;
            // A cut negates both x and z, which leaves y unchanged; the body is turned half round
            // about its y axis and hangs below the surface.
            var ex = cut ? -p.X : p.X; var ez = cut ? -p.Axis : p.Axis; var ey = ez.Cross(ex);
            return Demould.CustomStuckAt(shortOnes,
                b => p.Origin + (ex * b.X + ey * b.Y + ez * b.Z) * p.Scale,
                q =>
                {
                    // Takes a point back to the flat view and reads the frame there, using the
                    // middle frame wherever the point lands off the faces.
                    var f = mapper.Forward(q);
                    var fr = f == null ? null : mapper.Frame(f.Value);
                    var o = fr != null ? fr.Value.Origin : middle.Origin; var nd = fr != null ? fr.Value.Normal : middle.Normal;
                    // Signed height of the point over the surface, measured along the normal, or
                    // against it for a cut, so the sign follows the side the body occupies.
                    var d = q - o; return d.Dot(cut ? -nd : nd);
                }, draftDeg);
        }
        /// <summary>
        /// Shared by analysis and generation: build the mapper over one or more faces.
        /// </summary>
        static SurfaceMapper Measure(SldWorks app, ModelDoc2 model, IList<Face2> faces, PatternSettings s, FaceAnalysis into)
        {
            // Follow-edge curves and then modifiers update the mapper's anchors before any baking,
            // so the baked field reflects both.
            var mapper = new SurfaceMapper(app, faces, s);
            // Follow-edge curves first, so the field bakes around their taper too
            FollowAnchors.Update(mapper, s.FollowEdges);
            FollowAnchors.Update(mapper, s.Modifiers);
            // The surface is baked only when the settings need it.
            if (s.NeedsSurface) mapper.BakeSurface();

            into.Mode = mapper.Mode;
            into.ExtentMin = mapper.ExtentMin;
            into.ExtentMax = mapper.ExtentMax;
            into.Outline = mapper.Outline;
            into.MapperInfo = mapper.Info;

            // Log where the flat view lands on the part.
            try
            {

                // Reports the middle of the flat view, points 10 mm along each flat axis from it,
                // and the first two points of up to two drawn curves.
                var mid = (mapper.ExtentMin + mapper.ExtentMax) * 0.5;
                var marks = new List<Vec2> { mid, mid + new Vec2(10, 0), mid + new Vec2(0, 10) };
                foreach (var fc in s.Modifiers.OfType<DrawnCurve>().Take(2))
                    marks.AddRange(fc.Points.Take(2).Select(q => new Vec2(q.X, q.Y)));
                // A failure here is only logged, so describing the mapping can never stop a run.
                Log.Info("Mapping", $"{(model != null ? "analysed" : "in a build")}: {mapper.Mode}, {faces.Count} face(s), the flat view from ({mapper.ExtentMin.X:0.##}, {mapper.ExtentMin.Y:0.##}) to ({mapper.ExtentMax.X:0.##}, {mapper.ExtentMax.Y:0.##}) mm; " +
                    "on the part: " + string.Join(", ", marks.Select(q =>
                    {
                        var m = mapper.Map(q);
                        return m == null
                            ? $"({q.X:0.##}, {q.Y:0.##}) off"
                            : $"({q.X:0.##}, {q.Y:0.##}) → ({m.Value.X * 1000:0.##}, {m.Value.Y * 1000:0.##}, {m.Value.Z * 1000:0.##})";
                    })) + "; " + mapper.Info);
            }
            catch (Exception ex2) { Log.Info("Mapping", "not described: " + ex2.Message); }
            return mapper;
        }

        /// <summary>
        /// One composed shape's pieces, mapped onto the faces. Where a piece runs off the surface, `Border.Ignore` stops there and the rest splits the piece into the runs that stay on.
        /// </summary>
        static List<Piece3D> MapShape(ComposedShape shape, SurfaceMapper mapper, PatternSettings s, out bool partial)
        {
            partial = false;
            var plates = new List<Piece3D>();
            // A point pattern maps only the shape's centre; if the centre is off the faces, the
            // empty list makes the caller count the shape as missed.
            if (s.Effective == ShapeType.Point)
            {
                var p = mapper.Map(shape.Center);
                if (p != null) plates.Add(new Piece3D { Points = new[] { p.Value } });
                return plates;
            }

            foreach (var piece in shape.Pieces)
            {
                var mapped = piece.Points.Select(mapper.Map).ToArray();
                // A piece that maps wholly onto the faces keeps its points and its closed flag.
                if (mapped.All(p => p != null))
                {
                    plates.Add(new Piece3D { Closed = piece.Closed, Points = mapped.Select(p => p.Value).ToArray() });
                    continue;
                }
                partial = true;
                // Returns the pieces mapped so far; MapPieces then drops the whole shape because
                // partial is set.
                if (s.Border == BorderMode.Drop) return plates;
                // Clip: keep each mapped run whole, splitting at any point that fell off the surface
                plates.AddRange(SplitRuns(mapped, piece.Closed));
            }

            return plates;
        }

        /// <summary>
        /// Splits a mapped piece at every point that missed the surface, keeping runs of two or
        /// more points as open pieces and dropping lone points.
        /// </summary>
        static IEnumerable<Piece3D> SplitRuns(Vec3?[] pts, bool closed)
        {
            int n = pts.Length, start = 0;
            // For a closed piece the walk starts just after the first gap, so a run crossing the
            // seam is kept whole. For example, with six points and a gap at index 2 the order is
            // 3, 4, 5, 0, 1, giving one open run of five points.
            if (closed)
            {
                // Rotate so the run doesn't wrap awkwardly across a gap
                int gap = Array.FindIndex(pts, p => p == null);
                // With no gap, FindIndex returns −1 and the walk starts at zero.
                start = gap + 1;
            }

            var run = new List<Vec3>();
            for (int k = 0; k < n; k++)
            {
                var p = pts[(start + k) % n];
                if (p != null) run.Add(p.Value);
                else
                {
                    if (run.Count >= 2) yield return new Piece3D { Closed = false, Points = run.ToArray() };
                    run = new List<Vec3>();
                }
            }
            // Flushes the last run; for a closed piece the final point visited is the gap, so this
            // holds only an open piece's tail.
            if (run.Count >= 2) yield return new Piece3D { Closed = false, Points = run.ToArray() };
        }



        /// <summary>The outline's period where it has one, else its length around.</summary>
        internal static double WayAround(FaceOutline outline) => outline == null ? 0 : outline.Period > 0 ? outline.Period : outline.Around;
    }
}
