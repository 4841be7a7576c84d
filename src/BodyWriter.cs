using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Body2 = SolidWorks.Interop.sldworks.Body2;
using MathTransform = SolidWorks.Interop.sldworks.MathTransform;
using MathVector = SolidWorks.Interop.sldworks.MathVector;
using ModelDocExtension = SolidWorks.Interop.sldworks.ModelDocExtension;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Builds the pattern's bodies from a template body and applies them to a target: united with
    /// it, cut from it, or kept as separate bodies. Built faces and edges are tagged with user Ids.
    /// </summary>
    public static class BodyWriter
    {
        private const int CheckpointEvery = 250; // bodies between checkpoints in a long run

        /// <summary>
        /// When true, Combine first tries every body against the target in one matched boolean.
        /// </summary>
        internal static bool OneBoolean;
        /// <summary>
        /// From this many bodies on, the bodies are applied to the target in slabs.
        /// </summary>
        internal const int SlabsFrom = 300;
        /// <summary>After-stats: the time and faces of each boolean and the cost of a final copy.</summary>
        internal static bool Profile;
        /// <summary>Zero-indexed placements that pretend their boolean failed. None on a real run.</summary>
        internal static HashSet<int> SimulateFailures;

        /// <summary>What was done to each body's faces, when that is being read.</summary>
        internal static List<string> NameLog;

        /// <summary>
        /// The bodies are applied to the target in bands along its longest axis. Off only to
        /// measure the one-at-a-time path.
        /// </summary>
        internal static bool UseSlabs = true;

        /// <summary>
        /// A single body at the origin. The instances are transformed copies of it.
        /// </summary>
        public static Body2 Template(
            Modeler modeler, PatternSettings s, double skirtMm, Body2 custom = null,
            BodyType body0 = BodyType.None, double draftDeg = 0)
        {
            // The kind to build: passed per placement when the pattern mixes kinds, else the settings' kind.
            var body = body0 != BodyType.None ? body0 : s.Body;
            // Size is a full width in mm. Dividing by 2000 gives the half width in metres, which
            // the builders use as a radius.
            double size = s.Size / 2000;                  // mm -> m, half
            double height = s.BodyHeightOrSize / 1000;
            // The lean to give the base profile: the top-to-base ratio for the draft angle.
            double Lean(double halfWidth) => Math.Max(0, Demould.TopRatio(halfWidth, height, draftDeg));
            // The top ratio is clamped to 0–1, so a top larger than the base never makes a flared
            // body.
            double topRatio = Math.Max(0, Math.Min(1, s.BodyTopSize / s.Size));
            // A small extension below z=0 keeps the solid clear of the coplanar face.
            double skirt = Math.Max(skirtMm / 1000, height * 0.01);

            // A polygon needs at least three sides.
            int sides = Math.Max(3, s.PolygonSides);

            Body2 body2;
            switch (body)
            {
                case BodyType.Sphere:
                    body2 = Sphere(modeler, size);
                    break;
                case BodyType.Box:
                    body2 = draftDeg > 0
                        ? Pyramid(modeler, new[]
                            {
                                new Vec2(-size, -size), new Vec2(size, -size),
                                new Vec2(size, size), new Vec2(-size, size)
                            }, height, Lean(size), skirt)
                        : modeler.CreateBodyFromBox3(new double[]
                            { 0, 0, -skirt, 0, 0, 1, 2 * size, 2 * size, height + skirt });
                    break;
                case BodyType.Cylinder:
                    if (draftDeg > 0) goto case BodyType.Cone; // a leaning cylinder is a frustum
                    body2 = (Body2)modeler.CreateBodyFromCyl(new double[]
                        { 0, 0, -skirt, 0, 0, 1, size, height + skirt });
                    break;
                case BodyType.Cone:
                    // A drafted cylinder arrives here by the goto. Its top ratio comes from the
                    // draft alone, not from the settings' top size.
                    if (body == BodyType.Cylinder) topRatio = Lean(size);
                    else if (draftDeg > 0) topRatio = Math.Min(topRatio, Lean(size));
                    // The base radius is widened so that the cone's side, continued through the
                    // skirt below z=0, still meets the top radius at height. For example, with
                    // size 1, top ratio 0.5, skirt 0.1 and height 1, the radius at z=−0.1 is 1.05.
                    double baseR = size + size * (1 - topRatio) * skirt / height;
                    body2 = (Body2)modeler.CreateBodyFromCone(new double[]
                        { 0, 0, -skirt, 0, 0, 1, baseR, size * topRatio, height + skirt });
                    break;
                case BodyType.Pyramid:
                    if (draftDeg > 0)
                        topRatio = Math.Min(topRatio, Lean(size * Math.Cos(Math.PI / sides))); // across the flats
                    body2 = Pyramid(modeler, Pattern2D.PolygonCorners(sides, size), height, topRatio, skirt);
                    break;
                case BodyType.Prism:
                    body2 = Pyramid(modeler, Pattern2D.PolygonCorners(sides, size), height,
                        draftDeg > 0 ? Lean(size * Math.Cos(Math.PI / sides)) : 1, skirt);
                    break;
                case BodyType.Custom:
                    if (custom == null)
                        throw new InvalidOperationException(
                            "The custom body is missing. Pick it in the page's Custom body box.");
                    // The custom body is copied, so templates and instances never transform the
                    // picked body itself.
                    body2 = (Body2)custom.Copy2(false);
                    break;
                default:
                    throw new ArgumentException("No body selected.");
            }
            // A builder that returns null is turned into an error here that names the kind.
            return body2 ?? throw new InvalidOperationException(
                $"SOLIDWORKS could not build the {body} body.");
        }

        /// <summary>
        /// One template per distinct body kind and skirt step to be made from <paramref name="s"/>,
        /// built on first use.
        /// </summary>
        private static Func<BodyPlacement, Body2> Templates(
            Modeler modeler, PatternSettings s, IList<BodyPlacement> placements, Body2 custom)
        {
            var made = new Dictionary<(BodyType, double), Body2>();
            BodyType Kind(BodyPlacement p) => p.Body == BodyType.None ? s.Body : p.Body;
            Body2 Of(BodyPlacement p)
            {
                // Skirts are rounded up to a step before use as a key. Placements whose skirts
                // differ slightly then share one template and are not each built anew.
                var key = (Kind(p), SkirtStep(p.Skirt));
                if (!made.TryGetValue(key, out var body))
                {
                    made[key] = body = Template(modeler, s, key.Item2, custom, key.Item1,
                        s.PullOn ? s.DraftAngle : 0);
                }
                return body;
            }
            return Of;
        }

        /// <summary>
        /// The skirt rounded up to a step of 0.1 mm below 2 mm, 0.25 mm below 10 mm and 0.5 mm
        /// above, so that nearby values share one template. Nothing when the skirt is off.
        /// </summary>
        internal static double SkirtStep(double mm)
        {
            if (mm <= 0) return 0;
            double step = mm < 2 ? 0.1 : mm < 10 ? 0.25 : 0.5;
            // The small epsilon keeps a value already on a step from going up by floating error.
            // For example, 0.3 / 0.1 = 3.0000000000000004 gives 0.3, not 0.4. A skirt of 2.3 mm
            // gives 2.5 mm, and 11.2 mm gives 11.5 mm.
            return Math.Ceiling(mm / step - 1e-9) * step;
        }

        /// <summary>
        /// A sphere made as a sheet over its spherical surface's whole parameter box, then closed
        /// into a solid.
        /// </summary>
        private static Body2 Sphere(Modeler modeler, double r)
        {
            var surface = (Surface)modeler.CreateSphericalSurface2(
                new double[3], new[] { 0, 0, 1.0 }, new[] { 1.0, 0, 0 }, r);
            var p = surface?.Parameterization2();
            var sheet = p == null ? null : (Body2)modeler.CreateSheetFromSurface(
                surface, new[] { p.UMin, p.UMax, p.VMin, p.VMax });
            if (sheet == null) return null;
            int alert = 0;
            var bodies = modeler.CreateBodiesFromSheets2(new Body2[] { sheet }, 0, 1e-6, ref alert) as object[];
            return bodies == null || bodies.Length == 0 ? null : (Body2)bodies[0];
        }

        /// <summary>
        /// A pyramid or prism: a large box with each side cut away by a far box on that side's
        /// outward, leaning plane. <paramref name="k"/> is the size at the top over the size at
        /// the base.
        /// </summary>
        private static Body2 Pyramid(
            Modeler modeler, Vec2[] corners, double h, double k, double skirt)
        {
            int n = corners.Length;
            double maxR = corners.Max(c => c.Length);
            // This is the same widening as the cone's base, applied so that the leaning side
            // planes still cut the box at the skirt's depth.
            double big = 1 + (1 - k) * skirt / h;
            var body = modeler.CreateBodyFromBox3(new double[]
            {
                0, 0, -skirt, 0, 0, 1, 2.2 * maxR * big, 2.2 * maxR * big, h + skirt
            });
            // The cutting boxes are 20 times the body's reach, so each one covers the whole side
            // beyond its plane.
            double far = 20 * Math.Max(maxR * big, h + skirt);
            for (int i = 0; i < n && body != null; i++)
            {
                var across = Vec2.Lerp(corners[i], corners[(i + 1) % n], 0.5);
                double ra = across.Length;
                var v = across * (1 / ra);
                // The outward normal of a side that leans in from half-width ra at the base to
                // ra·k at height h. When k is 1 the normal is horizontal, which gives a prism.
                var normal = new Vec3(v.X * h, v.Y * h, ra - ra * k).Normalized();
                var tool = modeler.CreateBodyFromBox3(new double[]
                {
                    across.X, across.Y, 0, normal.X, normal.Y, normal.Z, far, far, far
                });
                body = (body.Operations2(
                            (int)swBodyOperationType_e.SWBODYCUT, tool, out _) is object[] r && r.Length > 0)
                    ? (Body2)r[0]
                    : null;
            }
            return body;
        }

        /// <summary>
        /// The body's outline in plan, in mm: the convex hull of its display mesh, with a note of
        /// its name, width, depth and height range.
        /// </summary>
        public static (double[] xy, string note) Describe(Body2 body)
        {
            var pts = new List<Vec2>();
            double zMin = double.MaxValue, zMax = double.MinValue;
            foreach (Face2 f in (object[])body.GetFaces())
            {
                var mesh = f.GetTessTriangles(true);
                // The tessellation can come back as doubles or floats, so both are read. A face
                // with neither is passed over.
                double[] d = mesh as double[] ?? (mesh as float[])?.Select(v => (double)v).ToArray();
                if (d == null) continue;
                for (int i = 0; i + 2 < d.Length; i += 3)
                {
                    pts.Add(new Vec2(d[i] * 1000, d[i + 1] * 1000));
                    zMin = Math.Min(zMin, d[i + 2] * 1000);
                    zMax = Math.Max(zMax, d[i + 2] * 1000);
                }
            }
            // With fewer than three points there can be no hull. Faces are only tessellated when
            // the body is shown.
            if (pts.Count < 3)
                throw new InvalidOperationException("The body has no display mesh. Show it in the graphics area and try again.");
            var outline = FaceOutline.Hull(pts).Loops[0];
            double w = outline.Max(p => p.X) - outline.Min(p => p.X);
            double h = outline.Max(p => p.Y) - outline.Min(p => p.Y);
            return (outline.SelectMany(p => new double[] { Math.Round(p.X, 4), Math.Round(p.Y, 4) }).ToArray(),
                    $"{body.Name} ({w:0.##} × {h:0.##} mm, Z {zMin:0.##} … {zMax:0.##} mm)");
        }

        /// <summary>Places a copy of the template at the pattern position.</summary>
        public static Body2 Instance(MathUtility math, Body2 template, BodyPlacement p, bool pointInward, int index)
        {
            // When cutting, the axis and X are both reversed so the tile points into the part.
            // Flipping two axes keeps the frame right-handed.
            var axis = pointInward ? p.X * -1 : p.X;
            var nrm = pointInward ? p.Axis * -1 : p.Axis;
            // Along is normal × X, which completes a right-handed frame with X and the normal.
            var along = nrm.Cross(axis);

            MathTransform transform = math.ComposeTransform(
                Vector(math, axis), Vector(math, along), Vector(math, nrm),
                Vector(math, p.Origin), p.Scale);

            var body = (Body2)template.Copy2(false);
            body.ApplyTransform(transform);
            int f = 0;
            foreach (Face2 face in (object[])body.GetFaces())
                face.SetFaceId(FaceTag(index, f++));
            return body;
        }

        /// <summary>The face Id of a body's face: 64 Ids per body, none of them zero.</summary>
        private static int FaceTag(int index, int face) => (index + 1) * 64 + face + 1;

        /// <summary>
        /// Gives the body's faces user Ids: the face's body tag, then a running number by the
        /// position of the face's box, faces at the same position taken by area.
        /// </summary>
        public static void AssignUserIds(
            MacroFeatureData data, Body2 body, BodyStats stats, IList<BodyPlacement> placements)
        {
            // Rounding to 1e-6 m (one micron) lets box centres equal to within rounding noise land
            // in the same group, so the numbering does not change between rebuilds.
            static double R(double v) => Math.Round(v * 1e6) / 1e6;

            const int UserId = 2;
            var untagged = new List<(Face2 Face, int Body, double X, double Y, double Z)>();
            foreach (Face2 f in (object[])body.GetFaces())
            {
                // Faces already given a user Id are left alone. Faces with an Id of zero or less
                // fall into a group with body tag 0.
                if (data.GetFaceIdType(f) == UserId && f.GetFaceId() > 0) continue;
                var box = f.GetBox() as double[];
                // The face Id from Instance stands in for the body tag, so faces of one body group
                // together. A negative Id is treated as 0.
                untagged.Add((f, Math.Max(0, f.GetFaceId()),
                              box == null ? 0 : R((box[0] + box[3]) / 2),
                              box == null ? 0 : R((box[1] + box[4]) / 2),
                              box == null ? 0 : R((box[2] + box[5]) / 2)));
            }
            foreach (var bodyGroup in untagged.GroupBy(x => x.Body))
            {
                int serial = 0;
                foreach (var samePlace in bodyGroup.GroupBy(x => (x.X, x.Y, x.Z))
                                                   .OrderBy(g => g.Key.Item1)
                                                   .ThenBy(g => g.Key.Item2).ThenBy(g => g.Key.Item3))
                {
                    // Faces whose boxes share one centre, such as the two halves of a split
                    // surface, are told apart by rounded area. Faces with equal areas too keep the
                    // order GetFaces gave.
                    var members = samePlace.Count() == 1 ? samePlace
                        .AsEnumerable()
                        : samePlace.OrderBy(x => Area(x.Face));
                    foreach (var m in members)
                    {
                        if (data.SetFaceUserId(m.Face, bodyGroup.Key, serial))
                        {
                            stats.NamedFaces++;
                        }
                        NameLog?.Add($"{Area(m.Face) / 1e6:0.###} mm² tag {bodyGroup.Key} → ({bodyGroup.Key},{serial})");
                        // The serial advances even when SetFaceUserId fails, so the faces after it
                        // keep the same numbers.
                        serial++;
                    }
                }
            }
            if (body.GetType() == (int)swBodyType_e.swSheetBody && placements != null)
                NameHoleEdges(data, body, placements);
        }

        /// <summary>
        /// Gives each edge between two faces a user Id made from a hash of the two faces' user Ids,
        /// and a running number by the edge's midpoint. Returns how many edges were named.
        /// </summary>
        public static int NameTiedEdges(MacroFeatureData data, Body2 body)
        {
            static double R(double v) => Math.Round(v * 1e6) / 1e6;
            int named = 0;
            var pairs = new Dictionary<int, List<(Edge Edge, double X, double Y, double Z)>>();
            int a0 = 0, a1 = 0, b0 = 0, b1 = 0;
            foreach (Edge e in body.GetEdges() as object[] ?? new object[0])
            {
                int kind = data.GetEdgeIdType(e);
                // Edges whose Id type is 0 or 3 are passed over without a user Id.
                if (kind == 0 || kind == 3) continue;
                var faces = (e.GetTwoAdjacentFaces2() as object[])?.OfType<Face2>().ToList();
                if (faces == null || faces.Count != 2) continue;
                data.GetFaceUserId(faces[0], ref a0, ref a1);
                data.GetFaceUserId(faces[1], ref b0, ref b1);
                // The sides are ordered by the first user Id, then the second. Swapping all four
                // as pairs keeps each face's two Ids together.
                if (a0 > b0 || a0 == b0 && a1 > b1)
                { // order the sides so an edge is the same whichever face it is read from
                    (a0, a1, b0, b1) = (b0, b1, a0, a1);
                }
                // These are the FNV-1a offset basis and prime, hashed over the four Ids' bytes,
                // low byte first. The result is the same in every session, so an edge keeps its Id
                // between rebuilds.
                uint h = 2166136261; // a fixed hash: GetHashCode is seeded afresh every process
                foreach (int v in new[] { a0, a1, b0, b1 })
                for (int i = 0; i < 4; i++) { h = (h ^ (uint)((v >> 8 * i) & 0xFF)) * 16777619; }
                // Twenty-eight hash bits are kept and 0x3 is put in the top nibble. The Id is then
                // always positive, and its top bits are never those of a face tag from FaceTag on
                // a run under about four million bodies.
                int id = (int)(h & 0x0FFFFFFF) | 0x30000000;
                var mid = Midpoint(e);
                if (!pairs.ContainsKey(id)) { pairs[id] = new List<(Edge, double, double, double)>(); }
                pairs[id].Add((e, R(mid.X), R(mid.Y), R(mid.Z)));
            }
            foreach (var pair in pairs)
            {
                int serial = 0;
                foreach (var e in pair.Value.OrderBy(x => x.X).ThenBy(x => x.Y).ThenBy(x => x.Z))
                {
                    if (data.SetEdgeUserId(e.Edge, pair.Key, serial++)) { named++; }
                }
            }
            return named;
        }

        /// <summary>
        /// Gives the edges that have no user Id yet one by the placement nearest to them, numbered
        /// by their angle around that placement's axis.
        /// </summary>
        private static void NameHoleEdges(
            MacroFeatureData data, Body2 body, IList<BodyPlacement> placements)
        {
            const int UserId = 2;
            var groups = new Dictionary<int, List<(double Around, Edge Edge)>>();
            foreach (Edge e in body.GetEdges() as object[] ?? new object[0])
            {
                if (data.GetEdgeIdType(e) == UserId) continue;
                var mid = Midpoint(e);
                var near = 0;
                double least = double.MaxValue, around = 0;
                for (int p = 0; p < placements.Count; p++)
                {
                    var o = placements[p];
                    var v = mid - o.Origin;
                    var offAxis = v - o.Axis * v.Dot(o.Axis);
                    // The nearest placement is measured by the distance off its axis, not the
                    // straight distance, so an edge down a deep hole still goes to its own body.
                    if (offAxis.Length >= least) continue;
                    least = offAxis.Length;
                    near = p;
                    // The angle is measured from the placement's X direction around its axis, in
                    // the range −π to π.
                    around = Math.Atan2(offAxis.Dot(o.Axis.Cross(o.X)), offAxis.Dot(o.X));
                }
                if (!groups.TryGetValue(near, out var g)) { groups[near] = g = new List<(double, Edge)>(); }
                g.Add((around, e));
            }
            foreach (var group in groups)
            {
                int serial = 0;
                foreach (var e in group.Value.OrderBy(x => x.Around))
                {
                    // A hole edge's Id is its nearest body's first face tag, with a serial that
                    // starts at 1 and goes by angle around the axis.
                    data.SetEdgeUserId(e.Edge, FaceTag(group.Key, 0), ++serial);
                }
            }
        }

        /// <summary>An edge's midpoint.</summary>
        private static Vec3 Midpoint(Edge e)
        {
            var p = e.GetCurveParams3();
            var x = ((Curve)e.GetCurve()).Evaluate2((p.UMinValue + p.UMaxValue) / 2, 0) as double[];
            return x == null ? new Vec3(0, 0, 0) : new Vec3(x[0], x[1], x[2]);
        }
        private static MathVector Vector(MathUtility math, Vec3 v) =>
            (MathVector)math.CreateVector(v.ToArray());

        // ---- combining --------------------------------------------------------------------

        /// <summary>
        /// Builds the bodies and applies them to <paramref name="target"/>: in one boolean when
        /// asked, in slabs for many bodies on a solid (when <see cref="UseSlabs"/>), and otherwise,
        /// or when those give up, one body at a time.
        /// </summary>
        public static Body2 Combine(
            SldWorks app, PatternSettings s, Body2 target, Body2 custom,
            IList<BodyPlacement> placements, BodyStats stats,
            Action<string, int, int> report = null, CancellationToken ct = default,
            bool inOne = false)
        {
            if (inOne || OneBoolean)
            {
                // The one-boolean try runs only on a solid with two or more bodies, and never
                // during a failure rehearsal. Otherwise it drops through to the slab or one-by-one
                // path.
                if (SimulateFailures == null
                    && target.GetType() == (int)swBodyType_e.swSolidBody
                    && placements.Count > 1)
                {
                    var oneStats = new BodyStats();
                    var merged = CombineInOne(app, s, target, custom, placements, oneStats, report, ct, out var why);
                    if (merged != null)
                    {
                        // The stats are copied only from a run that succeeded, so a given-up
                        // attempt leaves the caller's stats clean for the fallback.
                        stats.Placed = oneStats.Placed;
                        stats.Disjoint = oneStats.Disjoint;
                        stats.LeftOutAt.AddRange(oneStats.LeftOutAt);
                        stats.TemplateSeconds = oneStats.TemplateSeconds;
                        stats.InstanceSeconds = oneStats.InstanceSeconds;
                        stats.BooleanSeconds = oneStats.BooleanSeconds;
                        stats.SlabNote = "in one boolean";
                        return merged;
                    }
                    stats.SlabNote = "one boolean given up: " + why;
                    Log.Info("Pattern Bodies", stats.SlabNote);
                }
            }

            if (UseSlabs
                && placements.Count >= SlabsFrom
                && SimulateFailures == null // keep the rehearsal on the path it simulates
                && target.GetType() == (int)swBodyType_e.swSolidBody)
            {
                var slabStats = new BodyStats();
                var merged = CombineInSlabs(app, s, target, custom, placements, slabStats, report, ct, out var why);
                if (merged != null)
                {
                    stats.Placed = slabStats.Placed;
                    stats.Disjoint = slabStats.Disjoint;
                    stats.Slabs = slabStats.Slabs;
                    stats.LeftOutAt.AddRange(slabStats.LeftOutAt);
                    stats.TemplateSeconds = slabStats.TemplateSeconds;
                    stats.InstanceSeconds = slabStats.InstanceSeconds;
                    stats.BooleanSeconds = slabStats.BooleanSeconds;
                    return merged;
                }
                stats.SlabNote = "slabs given up: " + why;
                Log.Warn("Pattern Bodies", stats.SlabNote);
            }

            return CombineOneByOne(app, s, target, custom, placements, stats, report, ct);
        }

        private static Body2 CombineInOne(
            SldWorks app, PatternSettings s, Body2 target, Body2 custom,
            IList<BodyPlacement> placements, BodyStats stats,
            Action<string, int, int> report, CancellationToken ct, out string why)
        {
            why = null;
            Modeler m = (Modeler)app.GetModeler();
            MathUtility math = (MathUtility)app.GetMathUtility();
            bool cut = s.Combine == BodyCombine.Cut;
            int op = cut ? (int)swBodyOperationType_e.SWBODYCUT : (int)swBodyOperationType_e.SWBODYADD;

            var watch = Stopwatch.StartNew();
            var template = Templates(m, s, placements, custom);
            if (placements.Count > 0)
                template(placements[0]); // pay once, up front, where it can be timed
            stats.TemplateSeconds = watch.Elapsed.TotalSeconds;

            watch.Restart();
            var result = (Body2)target.Copy2(false);
            var tools = new Body2[placements.Count];
            for (int i = 0; i < placements.Count; i++)
            {
                if (i % 64 == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    report?.Invoke(cut ? "Cutting bodies" : "Adding bodies", i, placements.Count);
                }
                tools[i] = Instance(math, template(placements[i]), placements[i], cut, i);
            }
            stats.InstanceSeconds = watch.Elapsed.TotalSeconds;

            // Every body in one matched boolean.
            watch.Restart();
            object raw;
            int error = 0;
            try
            {
                // A throw from the matched boolean is caught and turned into a reason for giving
                // up, so the slower paths can take over.
                raw = result.MatchedBoolean4(op, tools, 0, null, null, 0, ref error);
            }
            catch (Exception ex)
            {
                why = ex.Message;
                return null;
            }
            stats.BooleanSeconds = watch.Elapsed.TotalSeconds;

            var pieces = (raw as object[])?.OfType<Body2>().ToList();
            if (pieces == null || pieces.Count == 0)
            {
                why = $"nothing came back (error {error})";
                return null;
            }
            // The largest piece is the result; the others are reported as left out.
            var main = pieces.OrderByDescending(Size).First();
            int faults = main.Check2();
            // The target is only checked when the result has faults. A fault the target already
            // had does not count against the result.
            int before = faults > 0 ? target.Check2() : 0;
            if (faults > before)
            {
                why = $"{faults} fault(s), the target had {before}";
                return null;
            }
            foreach (Body2 piece in pieces.Where(b => b != main))
            {
                var box = piece.GetBodyBox() as double[];
                if (box == null) continue;
                stats.Disjoint++;
                var c = new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2);
                // A stray piece is ascribed to the placement whose origin is nearest its box
                // centre. Two pieces near one origin can then both point at it.
                stats.LeftOutAt.Add(placements.OrderBy(p => (p.Origin - c).Length).First().Origin);
            }
            stats.Placed = placements.Count - stats.Disjoint;
            return main;
        }

        private static Body2 CombineInSlabs(
            SldWorks app, PatternSettings s, Body2 target, Body2 custom,
            IList<BodyPlacement> placements, BodyStats stats,
            Action<string, int, int> report, CancellationToken ct, out string why)
        {
            why = null;
            Modeler m = (Modeler)app.GetModeler();
            MathUtility math = (MathUtility)app.GetMathUtility();
            bool cut = s.Combine == BodyCombine.Cut;
            int op = cut ? (int)swBodyOperationType_e.SWBODYCUT : (int)swBodyOperationType_e.SWBODYADD;

            var watch = Stopwatch.StartNew();
            var template = Templates(m, s, placements, custom);
            if (placements.Count > 0)
                template(placements[0]);
            stats.TemplateSeconds = watch.Elapsed.TotalSeconds;

            // Every tool, instanced, with its box.
            var instanceWatch = new Stopwatch();
            var booleanWatch = new Stopwatch();
            var tools = new List<(Body2 Tool, double[] Box)>();

            instanceWatch.Start();
            for (int i = 0; i < placements.Count; i++)
            {
                var tool = Instance(math, template(placements[i]), placements[i], cut, i);
                tools.Add((tool, (double[])tool.GetBodyBox()));
            }
            instanceWatch.Stop();

            // The bands run along the axis the tools spread furthest on.
            var target0 = (double[])target.GetBodyBox();
            // The tools' own spread picks the axis, since they are what the bands divide.
            int axis = Enumerable.Range(0, 3)
                .OrderByDescending(a => tools.Max(t => t.Box[a + 3]) - tools.Min(t => t.Box[a]))
                .First();
            // The band count follows the square root of the body count, between 2 and 16.
            const double eps = 1e-3;
            // The band count is round(√n / 2), kept between 2 and 16. For example, 300 bodies give
            // round(8.66) = 9 bands, and 1600 or more give 16.
            int slabs = Math.Max(2, Math.Min(16, (int)Math.Round(Math.Sqrt(placements.Count) / 2)));
            double lo = Math.Min(target0[axis], tools.Min(t => t.Box[axis])) - eps;
            double hi = Math.Max(target0[axis + 3], tools.Max(t => t.Box[axis + 3])) + eps;
            // The blocks reach one target size plus 1 cm past the target on the other axes, so a
            // band's cross-section is never clipped.
            double margin = 0.01 + Math.Max(target0[3] - target0[0], Math.Max(target0[4] - target0[1], target0[5] - target0[2]));

            // Each band is the target intersected with a block; every band must come out in one piece.
            var slice = new List<Body2>();
            var bandAt = new List<(double From, double Till)>();
            booleanWatch.Start();
            for (int i = 0; i < slabs; i++)
            {
                var from = lo + (hi - lo) * i / slabs;
                var till = lo + (hi - lo) * (i + 1) / slabs;
                var middle = new double[3];
                var size = new double[3];
                for (int a = 0; a < 3; a++)
                {
                    middle[a] = (target0[a] + target0[a + 3]) / 2;
                    size[a] = target0[a + 3] - target0[a] + 2 * margin;
                }
                middle[axis] = (from + till) / 2;
                size[axis] = till - from;
                var block = m.CreateBodyFromBox3(new double[]
                {
                    middle[0], middle[1], middle[2] - size[2] / 2, 0, 0, 1, size[0], size[1], size[2]
                });
                var raw = ((Body2)target.Copy2(false)).Operations2(
                           (int)swBodyOperationType_e.SWBODYINTERSECT, block, out _) as object[];
                if (raw == null || raw.Length != 1)
                {
                    why = $"slab {i + 1} of {slabs} is {(raw == null ? "empty" : raw.Length + " pieces")}";
                    return null;
                }
                slice.Add((Body2)raw[0]);
                bandAt.Add((from, till));
            }

            // A tool is applied only in the bands its box reaches.
            var trimmed = new bool[tools.Count];
            for (int ti = 0; ti < tools.Count; ti++)
            {
                ct.ThrowIfCancellationRequested();
                report?.Invoke(cut ? "Cutting bodies" : "Adding bodies", ti, tools.Count);
                for (int k = 0; k < slabs; k++)
                {
                    // A tool is skipped for a band its box lies wholly before or after. A tool
                    // whose box straddles a band boundary is applied in every band it reaches, so
                    // one body can be cut or added in two bands.
                    if (tools[ti].Box[axis + 3] < bandAt[k].From || tools[ti].Box[axis] > bandAt[k].Till)
                        continue;
                    bool disjoint;
                    var piece = Apply(slice[k], (Body2)tools[ti].Tool.Copy2(false), op, out disjoint);
                    if (piece == null)
                    {
                        why = $"body {ti + 1} failed in slab {k + 1}";
                        return null;
                    }
                    slice[k] = piece;
                    // A tool counts as placed if it touched the part in any band. Only a tool that
                    // was disjoint in every band it reached is reported as left out.
                    if (!disjoint) trimmed[ti] = true;
                }
            }

            // The bands are united into one body again.
            var merged = slice[0];
            for (int k = 1; k < slabs; k++)
            {
                var raw = merged.Operations2(
                              (int)swBodyOperationType_e.SWBODYADD, slice[k], out _) as object[];
                if (raw == null || raw.Length != 1)
                {
                    why = $"the slabs did not unite ({(raw == null ? 0 : raw.Length)} bodies at slab {k + 1})";
                    return null;
                }
                merged = (Body2)raw[0];
            }

            booleanWatch.Stop();
            int faults = merged.Check2();
            // Faults are only counted against the slab result when there are more than the target
            // had.
            if (faults > 0 && faults > target.Check2())
            {
                why = $"the united result has {faults} fault(s)";
                return null;
            }

            stats.Placed = trimmed.Count(x => x);
            stats.Disjoint = trimmed.Length - stats.Placed;
            for (int i = 0; i < trimmed.Length; i++)
                if (!trimmed[i]) stats.LeftOutAt.Add(placements[i].Origin);
            stats.Slabs = slabs;
            stats.InstanceSeconds = instanceWatch.Elapsed.TotalSeconds;
            stats.BooleanSeconds = booleanWatch.Elapsed.TotalSeconds;
            return merged;
        }

        private static Body2 CombineOneByOne(
            SldWorks app, PatternSettings s, Body2 target, Body2 custom,
            IList<BodyPlacement> placements, BodyStats stats,
            Action<string, int, int> report, CancellationToken ct)
        {
            Modeler m = (Modeler)app.GetModeler();
            MathUtility math = (MathUtility)app.GetMathUtility();

            bool cut = s.Combine == BodyCombine.Cut;
            int op = cut ? (int)swBodyOperationType_e.SWBODYCUT : (int)swBodyOperationType_e.SWBODYADD;

            var watch = Stopwatch.StartNew();
            var template = Templates(m, s, placements, custom);
            if (placements.Count > 0)
                template(placements[0]); // pay the constructions once, up front
            stats.TemplateSeconds = watch.Elapsed.TotalSeconds;

            if (Profile) stats.Ops = new List<(double, int)>();
            var instanceWatch = new Stopwatch();
            var booleanWatch = new Stopwatch();
            var result = (Body2)target.Copy2(false);
            Body2 checkpoint = null;
            int checkpointAt = 0;
            var skipped = new HashSet<int>();

            for (int i = 0; i < placements.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                report?.Invoke(cut ? "Cutting bodies" : "Adding bodies", i, placements.Count);

                instanceWatch.Start();
                Body2 tool = Instance(math, template(placements[i]), placements[i], cut, i);
                instanceWatch.Stop();

                double beforeMs = booleanWatch.Elapsed.TotalMilliseconds;
                booleanWatch.Start();
                bool disjoint = false;
                // A simulated failure leaves disjoint false and takes the same path as a real
                // failed boolean.
                var merged = SimulateFailures?.Contains(i) ?? false
                    ? null : Apply(result, tool, op, out disjoint);
                booleanWatch.Stop();
                if (Profile) stats.Ops.Add((booleanWatch.Elapsed.TotalMilliseconds - beforeMs,
                    merged == null ? -1 : merged.GetFaceCount()));

                if (merged == null)
                {
                    skipped.Add(i);
                    stats.Failed++;
                    stats.LeftOutAt.Add(placements[i].Origin);

                    // The result is rebuilt from the last checkpoint, or from the target if there
                    // is none, by reapplying every body since then except the skipped ones. A
                    // failed boolean may have spoiled the body it was given, so nothing from that
                    // attempt is kept.
                    result = (Body2)(checkpoint ?? target).Copy2(false);
                    for (int j = checkpointAt; j < i; j++)
                        if (!skipped.Contains(j))
                            result = Apply(result, Instance(math, template(placements[j]), placements[j], cut, j), op, out _) ?? result;
                    // The first failure also sets a checkpoint just past itself, so a later
                    // failure does not replay from the target again.
                    if (checkpoint == null) { checkpoint = (Body2)result.Copy2(false); checkpointAt = i + 1; }
                }
                else
                {
                    result = merged;
                    if (disjoint)
                    {
                        stats.Disjoint++;
                        stats.LeftOutAt.Add(placements[i].Origin);
                    }
                    else stats.Placed++;

                    // Checkpoints are only taken once something has failed. A clean run never pays
                    // for the extra copies. After a failure, each later failure replays at most
                    // 250 bodies.
                    if (stats.Failed > 0 && (i + 1) % CheckpointEvery == 0)
                    { checkpoint = (Body2)result.Copy2(false); checkpointAt = i + 1; }
                }
            }

            stats.InstanceSeconds = instanceWatch.Elapsed.TotalSeconds;
            stats.BooleanSeconds = booleanWatch.Elapsed.TotalSeconds;
            if (Profile)
            {
                var sw = Stopwatch.StartNew(); result.Copy2(false);
                stats.FinalCopyMs = sw.Elapsed.TotalMilliseconds;
            }
            return result;
        }

        /// <summary>One body per placement, with no boolean.</summary>
        public static List<Body2> Separate(
            SldWorks app, PatternSettings s, Body2 custom, IList<BodyPlacement> placements, BodyStats stats)
        {
            var template = Templates((Modeler)app.GetModeler(), s, placements, custom);
            var math = (MathUtility)app.GetMathUtility();
            var bodies = placements.Select((p, i) => Instance(math, template(p), p, false, i)).ToList();
            stats.Placed = bodies.Count;
            return bodies;
        }

        /// <summary>
        /// One boolean. When it returns several pieces the largest is the result and the tool is
        /// reported as disjoint.
        /// </summary>
        internal static Body2 Apply(Body2 result, Body2 tool, int op, out bool disjoint)
        {
            disjoint = false;
            object raw = result.Operations2(op, tool, out _);
            // No body, or an empty array, means the boolean failed. The caller decides whether to
            // retry or skip.
            if (raw is not object[] bodies || bodies.Length == 0)
                return null;
            if (bodies.Length == 1)
                return (Body2)bodies[0];
            disjoint = true;
            // The extra pieces are dropped. For an add, that means the tool did not touch the
            // part.
            return bodies.Cast<Body2>().OrderByDescending(Size).First();
        }

        /// <summary>
        /// Why a boolean's result is unusable: no body, a solid with no volume, or more check
        /// faults than the body had before. Null when it is usable.
        /// </summary>
        internal static string Damage(Body2 before, Body2 after, int? beforeFaults = null)
            => Damage(before, after, beforeFaults, null, out _);

        internal static string Damage(
            Body2 before, Body2 after, int? beforeFaults, double? knownVolume, out int faults)
        {
            faults = -1;
            if (after == null) return "no body came out";
            if (after.GetType() == (int)swBodyType_e.swSolidBody)
            {
                double volume = knownVolume ?? Volume(after);
                // Written as !(v > 1e-12), this also rejects NaN.
                if (!(volume > 1e-12))
                    return $"the solid's volume came out {volume * 1e9:0.###} mm³ (it is no longer closed)";
            }
            faults = after.Check2();
            if (faults == 0) return null;
            // Only faults beyond those the body had before count as damage.
            int created = before == null ? 0 : (beforeFaults ?? before.Check2());
            return faults > created
                ? $"the body check finds {faults} fault(s)" + (created > 0 ? $" (the body had {created})" : "")
                : null;
        }

        /// <summary>The body's volume from its mass properties; 0 when there are none.</summary>
        internal static double Volume(Body2 b) => (b.GetMassProperties(1.0) as double[])?[3] ?? 0;

        /// <summary>A solid's volume, and the whole of a sheet's area: what the pieces of a boolean
        /// are sorted by.</summary>
        internal static double Size(Body2 b) => b.GetType() == (int)swBodyType_e.swSheetBody
            ? ((object[])b.GetFaces() ?? Array.Empty<object>()).Cast<Face2>().Sum(f => f.GetArea())
            : (b.GetMassProperties(1.0) as double[])?[3] ?? 0;

        /// <summary>The largest of the pieces a boolean gave, by <see cref="Size"/>.</summary>
        internal static Body2 Largest(IEnumerable<Body2> bodies) => bodies.OrderByDescending(Size).First();

        // A face's area rounded to whole square microns.
        internal static double Area(Face2 f) => Math.Round(f.GetArea() * 1e12);


        /// <summary>
        /// This rounds to 1e-6, the same grid as the face and edge sort keys.
        /// </summary>
        internal static double StablyOrdered(double v) => Math.Round(v * 1e6) / 1e6;

    }
}
