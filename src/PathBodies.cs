/*
 * Turns chosen edges, sketch curves and sketch features into polylines in model mm, fingerprints
 * each one so Resolve can find a saved selection again, and gives them to Analyse, which joins
 * them into chains through PathLayout.Join. Place lays out positions along those chains with
 * PathLayout.Layout. For each position it picks an up direction from a face, the sketch plane or a
 * model axis, walks any inward offset across the base face, and builds a BodyPlacement with roll,
 * scale and skirt. Build hands the placements to BodyWriter. WritePoints writes their origins as
 * sketch points instead. Positions are in mm in the join graph and in metres while placing;
 * FaceGeo caches face data for the many closest-point queries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // Pattern bodies along chosen edges and sketch curves.
    //
    // Each chosen thing is read as a polyline in model space (mm). Endpoints that meet (within 0.001 mm)
    // join the pieces into chains, positions are laid out along them, and a body is placed at each one:
    // yawed by the path tangent, standing on an up direction taken from a face, the sketch plane or a
    // model axis.
    internal static class PathBodies
    {
        /// <summary>
        /// When set, Build logs every laid-out point with its chain, piece, item, arc position and
        /// a J marker for points at a joint.
        /// </summary>
        internal static bool Trace;
        /// <summary>
        /// Passed to WrapBuilder as the edge sampling step; sketch segments sampled by Points3D use
        /// their own 0.2 mm chord instead.
        /// </summary>
        private const double SampleMm = 0.5;        // edge sampling (mm)
        /// <summary>
        /// Also the fixed part of the length tolerance in Matches, and the smallest scale Place
        /// allows.
        /// </summary>
        private const double JoinTolMm = 0.001;     // endpoints this close are one vertex

        // ---------- selection ----------

        /// <summary>The chosen edges and sketch curves; a chosen sketch feature brings its non-construction segments.</summary>
        public static List<Item> FromSelection(IEnumerable<object> selected, bool careful = false)
        {
            var items = new List<Item>();
            // One key per curve: a sketch segment is keyed by sketch name, type and ID pair, an
            // edge by its length to 0.1 µm and its midpoint to 1 µm, so the same curve reached
            // twice is kept once.
            var seen = new HashSet<string>();
            void Add(Item it)
            {
                if (it == null) return;
                string key = it.Ref.Segment
                    ? $"s|{it.Ref.Sketch}|{it.Ref.SegType}|{it.Ref.Id0}|{it.Ref.Id1}"
                    : $"e|{it.Ref.Length:0.0000}|{it.Ref.MidX:0.000}|{it.Ref.MidY:0.000}|{it.Ref.MidZ:0.000}";
                if (!seen.Add(key)) return;          // a curve selected under two aliases
                // Piece.Item is the item's index in the returned list; Place and OrderFaces look
                // items up by this number.
                it.Piece.Item = items.Count;
                items.Add(it);
            }
            // Only edges, sketch segments and sketch features are taken; any other selected object
            // is ignored. A sketch feature adds each of its segments that is not construction
            // geometry, and each goes through the same duplicate check.
            foreach (var sel in selected)
            {
                if (sel is Edge e) Add(ReadEdge(e, items.Count, careful));
                else if (sel is SketchSegment sg) Add(ReadSegment(sg, items.Count));
                else if (sel is Feature f && f.GetSpecificFeature2() is Sketch sk)
                    foreach (SketchSegment s in sk.GetSketchSegments() as object[] ?? Array.Empty<object>())
                        if (!s.ConstructionGeometry) Add(ReadSegment(s, items.Count));
            }
            return items;
        }

        public static Item ReadEdge(Edge e, int index, bool careful = false)
        {
            // careful chooses EdgePointsCareful over EdgePoints. Both get the 0.5 mm step and join
            // tolerance. Fewer than two points gives null, which FromSelection drops.
            var pts = careful ? WrapBuilder.EdgePointsCareful(e, SampleMm, JoinTolMm)
                              : WrapBuilder.EdgePoints(e, SampleMm, JoinTolMm);
            if (pts == null || pts.Count < 2) return null;
            // The adjacent faces later drive the up direction in Place; an edge with none gets an
            // empty array.
            var faces = (e.GetTwoAdjacentFaces2() as object[] ?? Array.Empty<object>()).OfType<Face2>().ToArray();
            // Counted as closed only with at least four points whose first and last lie within
            // 1e-6 mm.
            bool closed = pts.Count > 3 && (pts[0] - pts[pts.Count - 1]).Length < 1e-6;
            return new Item
            {
                Edge = e, Faces = faces,
                Piece = new PathPiece { Points = pts.ToArray(), Item = index, Closed = closed },
                Ref = Fingerprint(e) ?? new PathItemRef(),
            };
        }

        // An edge is recognised again by its length and the midpoint of its curve (mm).
        internal static PathItemRef Fingerprint(Edge e)
        {
            try
            {
                // Length is measured over the edge's own parameter range, and the midpoint is
                // taken at the middle parameter, not at half the arc length; both go from metres
                // to mm. Missing curve data or any exception gives null.
                var c = e.GetCurve() as Curve; var p = e.GetCurveParams3() as CurveParamData;
                if (c == null || p == null) return null;
                double u0 = p.UMinValue, u1 = p.UMaxValue;
                double length = c.GetLength3(u0, u1) * 1000.0;
                double[] m = c.Evaluate2((u0 + u1) / 2, 0) as double[];
                if (m == null) return null;
                return new PathItemRef { Segment = false, Length = length, MidX = m[0] * 1000, MidY = m[1] * 1000, MidZ = m[2] * 1000 };
            }
            catch (Exception) { return null; }
        }

        internal static bool Matches(PathItemRef a, PathItemRef b)
        {
            if (a == null || b == null) return false;
            // Lengths may differ by 0.001 mm plus 0.2% of b's length, and midpoints by 0.05 mm
            // plus 0.2%; for a 100 mm edge that is 0.201 mm and 0.25 mm. The tolerance scales on b
            // alone.
            if (Math.Abs(a.Length - b.Length) > JoinTolMm + 0.002 * b.Length) return false;
            return new Vec3(a.MidX - b.MidX, a.MidY - b.MidY, a.MidZ - b.MidZ).Length
                <= 0.05 + 0.002 * b.Length;
        }

        /// <summary>A sketch segment as a polyline in model space; model units in, mm out.</summary>
        public static Item ReadSegment(SketchSegment seg, int index = 0)
        {
            if (seg.ConstructionGeometry) return null;      // construction curves are a drawing aid
            Sketch sk = seg.GetSketch() as Sketch;
            if (sk == null) return null;
            // The ID pair is what Resolve matches later. A missing ID stores zeros, and a sketch
            // that isn't a feature stores an empty name.
            int[] id = seg.GetID() as int[];
            var item = new Item
            {
                Segment = seg,
                Ref = new PathItemRef
                {
                    Segment = true, Sketch = (sk as IFeature)?.Name ?? "",
                    SegType = (int)seg.GetType(), Id0 = id != null ? id[0] : 0, Id1 = id != null && id.Length > 1 ? id[1] : 0,
                },
            };
            List<Vec3> pts;
            bool closed;
            // A 3D sketch already lies in model space. A 2D sketch is sampled in sketch mm and
            // mapped through the inverse of ModelToSketchTransform.
            if (sk.Is3D())
            {
                pts = Points3D(seg, out closed);
            }
            else
            {
                List<Vec2> shape = SketchShape.Points(seg, out closed);     // sketch-space mm
                if (shape == null) return null;
                // The inverse maps sketch to model. Entries 0–8 are the rotation rows and 9–11 the
                // translation in metres.
                var t = ((IMathTransform)sk.ModelToSketchTransform).Inverse() as MathTransform;
                double[] d = (double[])t.ArrayData;
                // The transform's scale factor is its 13th entry.
                double sc = d[12] == 0 ? 1 : d[12];
                // Each point goes to metres, its sketch X and Y are sent through the first two
                // rotation rows, then it is scaled, translated and brought back to mm. Sketch Z is
                // zero, so the third row only supplies the plane normal.
                pts = shape.Select(p =>
                {
                    double x = p.X / 1000.0, y = p.Y / 1000.0;
                    return new Vec3(sc * (x * d[0] + y * d[3]) + d[9],
                                    sc * (x * d[1] + y * d[4]) + d[10],
                                    sc * (x * d[2] + y * d[5]) + d[11]) * 1000.0;   // model points, mm
                }).ToList();
                item.PlaneNormal = new Vec3(d[6], d[7], d[8]).Normalized();         // sketch +Z in model space
            }
            if (pts == null || pts.Count < 2) return null;
            // A closed shape whose last point isn't its first gets the first point appended, so
            // the polyline closes on itself.
            if (closed && (pts[0] - pts[pts.Count - 1]).Length > 1e-9) pts.Add(pts[0]);
            item.Piece = new PathPiece { Points = pts.ToArray(), Item = index, Closed = closed };
            return item;
        }

        // Points3D: lines and arcs directly from their points, so that an arc is sampled exactly on its circle.
        // Splines, ellipses and conics fall back to sampling the segment's curve.
        private static List<Vec3> Points3D(SketchSegment seg, out bool closed)
        {
            const double path_chord_mm = 0.2;     // do not inherit the selection's 0.5 mm
            // Turns a sketch point (metres) into mm; anything that isn't a sketch point becomes a
            // NaN point.
            Vec3 P(object o) => o is SketchPoint sp ? new Vec3(sp.X, sp.Y, sp.Z) * 1000 : new Vec3(double.NaN, 0, 0);
            closed = false;
            // The segment's own length picks the arc sweep direction and sets the sample count for
            // the other curve types.
            double lengthMm = seg.GetLength() * 1000.0;
            switch ((swSketchSegments_e)seg.GetType())
            {
            case swSketchSegments_e.swSketchLINE:
            {
                var line = (SketchLine)seg;
                return new List<Vec3> { P(line.GetStartPoint2()), P(line.GetEndPoint2()) };
            }
            case swSketchSegments_e.swSketchARC:
            {
                var arc = (SketchArc)seg;
                Vec3 C = P(arc.GetCenterPoint2()), S = P(arc.GetStartPoint2()), E = P(arc.GetEndPoint2());
                if (arc.GetNormalVector() is double[] normalData)
                {
                    Vec3 axis = new Vec3(normalData[0], normalData[1], normalData[2]).Normalized();
                    double radius = (S - C).Length;
                    if (!(radius < 1e-9))
                    {
                        Vec3 start = (S - C) * (1.0 / radius);
                        // start and orthogonal span the arc's plane, with orthogonal at +90° about
                        // the normal, so Atan2 gives the end's angle in (−π, π].
                        Vec3 orthogonal = axis.Cross(start);
                        double endAngle = (E - C).Dot(orthogonal);
                        endAngle = Math.Atan2(endAngle, (E - C).Dot(start));
                        // A circle, or an arc whose start and end meet, is a full closed ring. Otherwise the
                        // sweep direction is the one whose length agrees with the segment's own length.
                        double arcMm, wholeMm;
                        double sweep;
                        if (arc.IsCircle() != 0 ||
                            (S - E).Length < 1e-6)
                        {
                            sweep = 2.0 * Math.PI;
                            closed = true;
                        }
                        else
                        {
                            // drawn is the angle from start to end in the positive sense, in (0,
                            // 2π]. For a quarter arc of radius 10 mm, drawn = π/2, arcMm ≈ 15.71
                            // and wholeMm ≈ 47.12. A segment length of 15.71 keeps +π/2; a length
                            // of 47.12 gives −3π/2.
                            double drawn = endAngle > 0 ? endAngle : endAngle + 2.0 * Math.PI;
                            arcMm = drawn * radius;
                            wholeMm = (2.0 * Math.PI - drawn) * radius;
                            sweep = Math.Abs(arcMm - lengthMm) <= Math.Abs(wholeMm - lengthMm)
                                ? drawn : drawn - 2.0 * Math.PI;
                        }
                        // About one point per 0.2 mm of arc, with 8 to 2000 segments; a full
                        // circle of radius 10 mm gives ceil(62.83 / 0.2) = 315.
                        int n_arm = Math.Max(8, Math.Min(2000, (int)Math.Ceiling(Math.Abs(sweep) * radius / path_chord_mm)));
                        var arm = new List<Vec3>();
                        for (int i = 0; i <= n_arm; i++)
                        {
                            double a = sweep * i / n_arm;
                            arm.Add(C + (start * Math.Cos(a) + orthogonal * Math.Sin(a)) * radius);
                        }
                        // For a ring the last point is set exactly to the first, so later endpoint
                        // and closed tests see identical points.
                        if (closed) arm[arm.Count - 1] = arm[0];
                        return arm;
                    }
                }
                // Arcs with no normal or a zero radius fall through to curve sampling, as do all
                // other segment types.
                break;
            }
            }
            var curve = seg.GetCurve() as Curve;
            if (curve == null) return null;
            if (!curve.GetEndParams(out double u0, out double u1, out bool c0, out bool c1)) return null;
            // Sampling is uniform in parameter, with 16 to 4000 steps at about 0.2 mm of length
            // each; a point that fails to evaluate is skipped.
            int n = Math.Max(16, Math.Min(4000, (int)Math.Ceiling(lengthMm / path_chord_mm)));
            var pts = new List<Vec3>();
            for (int i = 0; i <= n; i++)
            {
                double[] q = curve.Evaluate2(u0 + (u1 - u0) * i / n, 0) as double[];
                if (q != null) pts.Add(new Vec3(q[0], q[1], q[2]) * 1000.0);
            }
            // closed comes from the first flag GetEndParams returns.
            closed = c0;
            return pts;
        }

        /// <summary>A persisted selection comes back by fingerprint. What can't be found is reported; an edge
        /// that isn't the one we stored re-links by fingerprint.</summary>
        public static List<Item> Resolve(SldWorks app, ModelDoc2 model, object[] selections, PatternSettings s,
                                         Body2 target, out string note)
        {
            // Stored PathItems are replayed in order. Edges in selections are used one per stored
            // edge ref, in the same order, while sketch segments are found by sketch name and ID.
            var notes = new List<string>();
            List<Edge> edges = selections?.OfType<Edge>().ToList() ?? new List<Edge>();
            // Sketch features among the selections; edges are matched in selection order.
            var feats = (selections ?? Array.Empty<object>()).OfType<Feature>()
                .Where(f => f.GetSpecificFeature2() is Sketch).ToList();
            var done = new List<Item>();
            int next = 0;
            List<(Edge, PathItemRef)> refs = null;      // the model's edges, fingerprinted once
            foreach (PathItemRef r in s.PathItems)
            {
                int old = done.Count;
                Item it = null;
                if (r.Segment)
                {
                    Feature f = feats.FirstOrDefault(g => (g as IFeature).Name == r.Sketch)
                             ?? (feats.Count == 1 ? feats[0] : ((IPartDoc)model).FeatureByName(r.Sketch) as Feature);
                    var seg = (f?.GetSpecificFeature2() as Sketch)?.GetSketchSegments() as object[];
                    // A segment matches on type and first ID; the second ID is compared only when
                    // GetID returns two.
                    SketchSegment match = seg?.OfType<SketchSegment>().FirstOrDefault(g =>
                        (int)g.GetType() == r.SegType && g.GetID() is int[] j && j[0] == r.Id0 &&
                        (j.Length < 2 || j[1] == r.Id1));
                    if (match != null) it = ReadSegment(match, old);
                    if (it == null) notes.Add($"curve {old + 1} (in '{r.Sketch}') is gone");
                }
                else
                {
                    Edge mine = next < edges.Count ? edges[next] : null;
                    // next advances for every stored edge, found or not, so the selected edges
                    // stay aligned with the stored order.
                    next++;
                    Edge face = null;
                    // The selected edge is used only while it still matches the stored fingerprint and lies
                    // on the target.
                    if (mine != null && Matches(Fingerprint(mine), r) && (target == null || OnBody(app, mine, target)))
                        face = mine;
                    else
                    {
                        // Otherwise the nearest matching edge on the target or another body of the part.
                        refs = refs ?? Pool(model, target);
                        // Pool is built at most once per call and only when needed. OrderBy is
                        // stable and Pool lists the target's edges first, so on equal distance a
                        // target edge wins.
                        face = refs.Where(c => Matches(c.Item2, r))
                                   .OrderBy(c => (new Vec3(c.Item2.MidX - r.MidX, c.Item2.MidY - r.MidY,
                                                           c.Item2.MidZ - r.MidZ)).Length)
                                   .Select(c => c.Item1).FirstOrDefault();
                        if (face == null && mine != null)
                        {
                            face = mine;
                            notes.Add($"edge {old + 1} changed: the selected one is used");
                        }
                    }
                    if (face != null) it = ReadEdge(face, old);
                    if (it == null) notes.Add($"edge {old + 1} is gone");
                }
                // The stored ref replaces the one ReadEdge or ReadSegment made, so the item keeps
                // its original fingerprint even when it was re-linked to another edge.
                if (it != null) { it.Ref = r; done.Add(it); }
                else done.Add(null);                    // keep indices, so s/along keep their meaning
            }
            // Notes are joined with "; "; with no notes the result is null.
            note = notes.Count == 0 ? null : string.Join("; ", notes);
            return done;
        }

        private static bool OnBody(SldWorks app, Edge e, Body2 body)
        {
            // An edge counts as on the body when its first adjacent face belongs to it; an edge
            // with no faces is on no body.
            Face2 f = (e.GetTwoAdjacentFaces2() as object[])?.OfType<Face2>().FirstOrDefault();
            return f != null && app.IsSame(f.GetBody(), body) == (int)swObjectEquality.swObjectSame;
        }

        private static List<(Edge, PathItemRef)> Pool(ModelDoc2 model, Body2 target)
        {
            var bodies = new List<Body2>();
            // The target comes first, then every other body the part returns for swAllBodies.
            if (target != null) bodies.Add(target);
            foreach (Body2 b in (model as IPartDoc).GetBodies2((int)swBodyType_e.swAllBodies, false) as object[] ?? Array.Empty<object>())
                if (target == null || b != target) bodies.Add(b);
            var pool = new List<(Edge, PathItemRef)>();
            foreach (Body2 b in bodies)
                foreach (Edge e in b.GetEdges() as object[] ?? Array.Empty<object>())
                {
                    var r = Fingerprint(e);
                    if (r != null) pool.Add((e, r));
                }
            return pool;
        }

        // ---------- the join graph ----------

        public sealed class Item
        {
            /// <summary>
            /// The polyline in model mm; its Item is this item's index.
            /// </summary>
            public PathPiece Piece;
            public Edge Edge;
            public SketchSegment Segment;
            /// <summary>
            /// The edge's adjacent faces, reordered by OrderFaces; empty for sketch curves.
            /// </summary>
            public Face2[] Faces = new Face2[0];
            /// <summary>
            /// Set only for curves in a 2D sketch.
            /// </summary>
            public Vec3? PlaneNormal;
            public PathItemRef Ref;
        }

        public sealed class Analysis
        {
            /// <summary>
            /// When Error is set, Chains and Label hold nothing usable.
            /// </summary>
            public List<PathChain> Chains = new List<PathChain>();
            public List<Item> Items = new List<Item>();
            public string Error;
            public string Label;
        }

        /// <summary>Builds the join graph and names the chains, so Generate can say what it found.</summary>
        public static Analysis Analyse(List<Item> items, PatternSettings s)
        {
            var a = new Analysis { Items = items };
            // Null items, which Resolve leaves for things not found, are skipped here but stay in
            // Items.
            var pieces = items.Where(i => i != null).Select(i => i.Piece).ToList();
            if (pieces.Count == 0) { a.Error = "Pick the edges or sketch curves to place bodies along."; return a; }
            // Join links pieces whose endpoints lie within 0.001 mm and takes the reverse flag and
            // corner angle from the settings.
            a.Chains = PathLayout.Join(pieces, JoinTolMm, s.PathReverse, s.PathCornerAngle, out string joinError);
            if (joinError != null) { a.Error = joinError; return a; }

            int nEdges = items.Count(i => i?.Edge != null), nCurves = items.Count(i => i?.Segment != null);
            string picked = string.Join(", ", new[] {
                nEdges > 0 ? $"{nEdges} edge{(nEdges == 1 ? "" : "s")}" : null,
                nCurves > 0 ? $"{nCurves} sketch curve{(nCurves == 1 ? "" : "s")}" : null,
            }.Where(x => x != null));
            int nClosed = a.Chains.Count(c => c.Closed);
            // For example: "2 edges, 1 sketch curve → 1 chain (1 closed) · 54.3 mm, 4 corner(s)".
            a.Label = $"{picked} → {a.Chains.Count} chain{(a.Chains.Count == 1 ? "" : "s")}" +
                      (nClosed > 0 ? $" ({nClosed} closed)" : "") +
                      $" · {a.Chains.Sum(c => c.Length):0.#} mm, {a.Chains.Sum(c => c.Corners.Count)} corner(s)";
            return a;
        }

        // ---------- placement ----------

        private struct PlaceResult
        {
            /// <summary>
            /// The working position in metres; NormalAt reads it by ref.
            /// </summary>
            public Vec3 P;
        }

        public static List<BodyPlacement> Place(SldWorks app, List<Item> items, PatternSettings s, Body2 target,
                                                GenerateResult result, out Analysis analysis, out List<PathPoint> points)
        {
            analysis = Analyse(items, s);
            points = new List<PathPoint>();
            var placements = new List<BodyPlacement>();
            // An analysis error stops placement with an exception carrying its message.
            if (analysis.Error != null) throw new InvalidOperationException(analysis.Error);

            points = PathLayout.Layout(analysis.Chains, s.PathParameters(), out string mapNote);
            if (mapNote != null) result.MapperInfo = mapNote;
            if (points.Count >= s.MaxShapes) result.HitLimit = true;

            // One FaceGeo per face, shared by all points in this call.
            var geo = new Dictionary<Face2, FaceGeo>();
            var targetFaces = target != null ? (target.GetFaces() as object[] ?? Array.Empty<object>()).OfType<Face2>().ToList()
                                             : new List<Face2>();
            FaceGeo Geo(Face2 f)
            {
                if (!geo.TryGetValue(f, out FaceGeo g)) geo[f] = g = new FaceGeo(f);
                return g;
            }
            (Face2 F, Vec3 P, Vec3 N)? ClosestOnTarget(Vec3 p)
            {
                (Face2 F, Vec3 P, Vec3 N)? best = null;
                // bestD starts at MaxValue, so the first face that yields a closest point is
                // taken, and nearer ones replace it.
                double bestD = double.MaxValue;
                foreach (Face2 f in targetFaces.OrderBy(f => Geo(f).BoxDistance(p)))
                {
                    if (Geo(f).BoxDistance(p) > bestD) break;       // the box bounds every later face too
                    var cp = Geo(f).Closest(p);
                    if (cp == null) continue;
                    double d = (cp.Value.Item1 - p).Length;
                    if (d < bestD) { bestD = d; best = (f, cp.Value.Item1, cp.Value.Item2); }
                }
                return best;
            }
            Vec3? NormalAt(Face2 f, ref PlaceResult pr)
            {
                // Gives the outward normal at the point of f closest to the working position, or
                // null for no face.
                if (f == null) return null;
                var cp = Geo(f).Closest(pr.P);
                return cp?.Item2;
            }

            // Points refer to their item by Piece.Item, which is the key here.
            var byItem = items.Where(i => i != null).ToDictionary(i => i.Piece.Item);
            // Faces are reordered before the loop, so FaceNormal and OtherFace pick the same side
            // all along a chain.
            OrderFaces(app, analysis.Chains, byItem);
            BodyType kind = s.Body;

            foreach (PathPoint q in points)
            {
                Item it = byItem[q.Item];
                var pr = new PlaceResult { P = q.Position / 1000.0 };   // metres, model coords
                Vec3 T = q.Tangent;
                Face2 baseFace = null;                      // the face whose normal we're standing on
                Vec3? normal = null;

                // Each mode sets a base face, a fixed normal, or both. ModelX, ModelY and ModelZ
                // keep the first face only for offsets and skirts. NearestFace sets nothing here
                // and is handled just below.
                switch (s.PathUp)
                {
                case PathUp.FaceNormal:
                    baseFace = it.Faces.FirstOrDefault();
                    break;
                case PathUp.OtherFace:
                    baseFace = it.Faces.Length > 1 ? it.Faces[1] : it.Faces.FirstOrDefault();
                    break;
                case PathUp.Bisector:
                    baseFace = it.Faces.FirstOrDefault();
                    // The two face normals are added. If they nearly cancel (sum under 1e-9),
                    // normal stays unset and falls back to the first face's normal.
                    if (it.Faces.Length > 1)
                    {
                        var a = NormalAt(it.Faces[0], ref pr);
                        var b = NormalAt(it.Faces[1], ref pr);
                        if (a != null && b != null && (a.Value + b.Value).Length > 1e-9)
                            normal = (a.Value + b.Value).Normalized();
                    }
                    break;
                case PathUp.SketchPlane:
                    if (it.PlaneNormal != null) normal = it.PlaneNormal;
                    break;
                case PathUp.ModelX: normal = Vec3.UnitX; baseFace = it.Faces.FirstOrDefault(); break;
                case PathUp.ModelY: normal = Vec3.UnitY; baseFace = it.Faces.FirstOrDefault(); break;
                case PathUp.ModelZ: normal = Vec3.UnitZ; baseFace = it.Faces.FirstOrDefault(); break;
                }
                // With no base face, and for every point in NearestFace mode, the nearest target
                // face is used; SketchPlane never looks one up.
                if ((baseFace == null && s.PathUp != PathUp.SketchPlane) || s.PathUp == PathUp.NearestFace)
                {
                    var cp = ClosestOnTarget(pr.P);             // the fallback: nearest face on the target
                    if (cp != null) baseFace = cp.Value.F;
                }
                if (normal == null) normal = NormalAt(baseFace, ref pr);
                // Last fallback: the sketch plane normal, else model +Z.
                if (normal == null) normal = it.PlaneNormal ?? Vec3.UnitZ;

                Vec3 N = normal.Value;
                // An inward offset moves the position across the base face, perpendicular to the path, in
                // steps of at most 0.5 mm that follow the surface; the normal is re-measured at every step.
                double offset = (s.PathInward + q.InwardOffset) * (q.Miter > 0 ? q.Miter : 1);
                if (Math.Abs(offset) > 1e-9 && baseFace != null)
                {
                    var cp = Geo(baseFace).Closest(pr.P);
                    Vec3 n0 = cp != null ? cp.Value.Item2 : N;
                    // Step toward the side where the face continues.
                    Vec3 across = n0.Cross(T);
                    if (across.Length > 1e-9)
                    {
                        across = across.Normalized();
                        double hop = Math.Min(0.5, Math.Abs(offset)) / 1000;
                        // One probe each way, at most 0.5 mm out. A probe that lands far from its
                        // projection has left the face, so the side with the smaller gap is kept;
                        // a negative offset then turns it round.
                        var a = Geo(baseFace).Closest(pr.P + across * hop);
                        var b = Geo(baseFace).Closest(pr.P - across * hop);
                        if (a != null && b != null &&
                            (b.Value.Item1 - (pr.P - across * hop)).Length < (a.Value.Item1 - (pr.P + across * hop)).Length)
                            across = -across;
                        if (offset < 0) across = -across;
                        // Steps of at most 0.5 mm, from 1 to 200 of them: a 3 mm offset takes 6
                        // steps of 0.5 mm, a 150 mm one 200 steps of 0.75 mm.
                        int steps = Math.Max(1, Math.Min(200, (int)Math.Ceiling(Math.Abs(offset) / 0.5)));
                        double dr = Math.Abs(offset) / steps / 1000;
                        Vec3 p = pr.P;
                        for (int step = 0; step < steps; step++)
                        {
                            var c = Geo(baseFace).Closest(p + across * dr);
                            // A failed projection ends the walk where it stands.
                            if (c == null) break;
                            p = c.Value.Item1;
                            // across is rebuilt from each new normal and kept on the same side as
                            // the previous step.
                            var a2 = c.Value.Item2.Cross(T);
                            if (a2.Length > 1e-9)
                                across = a2.Dot(across) >= 0 ? a2.Normalized() : -a2.Normalized();
                            // A face-based up follows the face to where the body ends up.
                            if (s.PathUp == PathUp.FaceNormal || s.PathUp == PathUp.OtherFace ||
                                s.PathUp == PathUp.NearestFace)
                                N = c.Value.Item2;
                        }
                        // The walked point replaces the path position. If across was degenerate,
                        // the point is not moved.
                        pr.P = p;
                    }
                }
                // The flip comes after the walk, so it changes only the orientation, the lift
                // direction and the skirt.
                if (s.PathFlipUp) N = -N;
                // the tangent, made perpendicular to the up direction
                Vec3 up = T - N * T.Dot(N);
                // A tangent parallel to N has no part across it, so any direction perpendicular to
                // N is used.
                if (up.Length < 1e-6) up = N.Cross(Math.Abs(N.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY);
                up = up.Normalized();

                // roll about the up direction
                double roll = (s.BodyRotation + q.Rotation) * Math.PI / 180.0;
                // up rotated by roll about N; at 90° U equals N × up.
                Vec3 U = (up * Math.Cos(roll) + N.Cross(up) * Math.Sin(roll)).Normalized();

                // Scale never drops below 0.001, so the skirt, divided by f below, stays finite.
                double f = Math.Max(JoinTolMm, q.Scale);
                double offsetLift = s.BodyOffset + q.NormalOffset;
                // A skirt reaches from the body down to the base face under its footprint.
                double skirt = 0.0;
                // Spheres and custom bodies get no skirt, and neither does point output.
                switch (kind)
                {
                case BodyType.Sphere:
                case BodyType.Custom: break;
                default:
                    if (baseFace != null && !s.PathMakesPoints)
                    {
                        double low = 0, high = 0;
                        // Half the body size in metres at this scale: size 10 mm and scale 1 give
                        // 0.005 m.
                        double R = s.Size * f / 2.0 / 1000.0;
                        Vec3 across = N.Cross(U);
                        var fg = Geo(baseFace);
                        // Eight probes around the footprint circle record the lowest and highest
                        // face heights along N in mm. Both start at 0, so low ≤ 0 ≤ high.
                        for (int k = 0; k < 8; k++)
                        {
                            double a = 2 * Math.PI * k / 8;
                            var cp = fg.Closest(pr.P + (U * Math.Cos(a) + across * Math.Sin(a)) * R);
                            if (cp == null) continue;
                            double d = (cp.Value.Item1 - pr.P).Dot(N) * 1000.0;
                            low = Math.Min(low, d); high = Math.Max(high, d);
                        }
                        // A cut must reach the highest face point above the lifted origin;
                        // otherwise the skirt reaches the lowest point below it. It is padded by
                        // 10% and divided by f: lift 1 mm, low −0.5 and f 2 give 1.5 × 1.1 / 2 =
                        // 0.825.
                        double want = s.Combine == BodyCombine.Cut ? high - offsetLift : offsetLift - low;
                        skirt = Math.Max(0, want) * 1.1 / f;
                    }
                    break;
                }

                // Origin is the walked point lifted along N by the body offset, converted from mm
                // to metres.
                placements.Add(new BodyPlacement
                {
                    Origin = pr.P + N * (offsetLift / 1000.0),
                    Axis = N, X = U, Scale = f, Skirt = skirt, Body = kind,
                });
            }
            result.ShapesDrawn = placements.Count;
            result.Placements = placements;
            return placements;
        }

        /// <summary>
        /// In each chain, puts first in every edge's face pair the face that most of the chain's edges share;
        /// without such a face, the larger of the two.
        /// </summary>
        private static void OrderFaces(SldWorks app, List<PathChain> chains, Dictionary<int, Item> byItem)
        {
            // Compares by reference first and asks the application only when the references
            // differ.
            bool Same(Face2 a, Face2 b) => a == b || app.IsSame(a, b) == (int)swObjectEquality.swObjectSame;
            foreach (PathChain c in chains)
            {
                // Only items with two or more faces take part; sketch curves and single-face edges
                // keep their order.
                var cap = c.Pieces.Select(p => byItem.TryGetValue(p.Item1.Item, out Item i) ? i : null)
                    .Where(i => i != null && i.Faces.Length > 1).ToList();
                Face2 shared = null;
                // best starts at 1, so a face must be shared by at least two edges to count. On a
                // tie the first face to reach the count keeps it.
                int best = 1;
                foreach (Face2 f in cap.SelectMany(i => i.Faces))
                {
                    int n = cap.Count(i => i.Faces.Any(g => Same(g, f)));
                    if (n > best) { best = n; shared = f; }
                }
                foreach (Item i in cap)
                {
                    int j = shared != null ? Array.FindIndex(i.Faces, g => Same(g, shared)) : -1;
                    if (j < 0)
                        j = i.Faces[1].GetArea() > i.Faces[0].GetArea() * (1 + 1e-9) ? 1 : 0;
                    if (j > 0) (i.Faces[0], i.Faces[j]) = (i.Faces[j], i.Faces[0]);
                }
            }
        }

        // ---------- build paths ----------

        /// <summary>
        /// Places the bodies along the path and combines them with the target, or writes them as separate bodies.
        /// </summary>
        public static object Build(SldWorks app, List<Item> items, Body2 target, Body2 custom, PatternSettings s,
            GenerateResult result, IProgress<GenerateProgress> progress = null, CancellationToken ct = default)
        {
            var watch = Stopwatch.StartNew();
            var send = new Generator.ProgressThrottle(progress);

            send.Send("Laying out the path");
            var placements = Place(app, items, s, target, result, out Analysis analysis, out List<PathPoint> points);
            result.Label = analysis.Label;
            if (Trace) Log.Info("Pattern Path", string.Join(" ", points.Select(q =>
                $"[{q.Chain}:{q.Piece}/{q.Item} s {q.S:0.###}{(q.AtJoint ? " J" : "")}]")));
            // MapSeconds covers layout and placement; WriteSeconds is the rest, spent in
            // BodyWriter.
            result.MapSeconds = watch.Elapsed.TotalSeconds;
            if (placements.Count == 0) throw new InvalidOperationException("No body to place along the path.");
            // Cancellation is checked once between placement and writing; Combine also receives
            // the token.
            ct.ThrowIfCancellationRequested();

            result.Bodies = new BodyStats();
            object body;
            if (s.Combine != BodyCombine.SeparateBodies)
                body = BodyWriter.Combine(app, s, target, custom, placements, result.Bodies, send.Send, ct);
            else
                body = BodyWriter.Separate(app, s, custom, placements, result.Bodies);
            result.Seconds = watch.Elapsed.TotalSeconds;
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return body;
        }

        /// <summary>Sketch points at every body position along the path.</summary>
        public static GenerateResult WritePoints(SldWorks app, ModelDoc2 model, List<Item> items,
                                                 PatternSettings s, SketchOutput previous,
                                                 IProgress<GenerateProgress> progress = null,
                                                 CancellationToken ct = default)
        {
            var watch = Stopwatch.StartNew();
            var send = new Generator.ProgressThrottle(progress);
            var result = new GenerateResult();

            send.Send("Laying out the path");
            // The target feeds nearest-face fallbacks, offset walks and skirts in Place.
            Body2 target = TargetOf(model, s, items);
            var placements = Place(app, items, s, target, result, out Analysis analysis, out List<PathPoint> _);
            result.Label = analysis.Label;
            result.MapSeconds = watch.Elapsed.TotalSeconds;
            if (placements.Count == 0) throw new InvalidOperationException("No position along the path.");
            ct.ThrowIfCancellationRequested();

            Sketch sketch;
            sketch = SketchWriter.OpenTarget(model, true);
            result.SketchName = SketchWriter.NameOf(sketch);
            // Each placement origin becomes a one-point piece. previous goes through unchanged to
            // SketchWriter.Write.
            var pieces = placements.Select(p => new Piece3D { Points = new[] { p.Origin } }).ToList();
            result.Output = SketchWriter.Write(model, sketch, previous, pieces, s, send.Send, ct);
            result.SketchEntities = result.Output.PointIds.Count + result.Output.SegmentIds.Count;
            // Records whether the token was set by the time writing returned.
            result.Cancelled = ct.IsCancellationRequested;
            result.Seconds = watch.Elapsed.TotalSeconds;
            result.WriteSeconds = result.Seconds - result.MapSeconds;
            return result;
        }

        /// <summary>
        /// The body along the path: the persisted one, else the body of the first edge that has faces, else
        /// the part's only solid body.
        /// </summary>
        public static Body2 TargetOf(ModelDoc2 doc, PatternSettings s, List<Item> items)
        {
            // A stored reference that no longer resolves gives null and falls through to the next
            // rule.
            Body2 t = s.PathTargetRef != null
                ? doc.Extension.GetObjectByPersistReference3(s.PathTargetRef, out int _) as Body2 : null;
            if (t == null && items != null)
                t = items.Where(i => i != null && i.Faces.Length > 0)
                    .Select(i => (Body2)i.Faces[0].GetBody()).FirstOrDefault();
            if (t == null)
            {
                // Only visible solid bodies are counted; with none or several, the result stays
                // null.
                var solids = (doc as IPartDoc).GetBodies2((int)swBodyType_e.swSolidBody, true)
                             as object[] ?? Array.Empty<object>();
                var all = solids.OfType<Body2>().ToList();
                if (all.Count == 1) t = all[0];
            }
            return t;
        }

        /// <summary>A face's surface, UV bounds, tessellation and bounding box, kept for repeated
        /// closest-point queries.</summary>
        private sealed class FaceGeo
        {
            private readonly Face2 _f;
            private readonly Surface _surface;
            private readonly double _u0, _u1, _v0, _v1;
            private readonly float[] _verts, _norms;
            public readonly double[] Box;

            /// <summary>
            /// The surface, UV bounds, tessellation and box are read once; any of them may be
            /// missing, and Closest and BoxDistance fall back to other sources.
            /// </summary>
            public FaceGeo(Face2 f)
            {
                _f = f;
                _surface = f.GetSurface() as Surface;
                // Without UV bounds all four stay 0, and Closest skips the surface normal.
                if (f.GetUVBounds() is double[] b) { _u0 = b[0]; _u1 = b[1]; _v0 = b[2]; _v1 = b[3]; }
                _verts = f.GetTessTriangles(true) as float[];
                _norms = f.GetTessNorms() as float[];
                Box = f.GetBox() as double[];
            }

            /// <summary>Closest point on the face and its outward normal, in model units.</summary>
            public (Vec3, Vec3)? Closest(Vec3 p)
            {
                // The result is read as the point followed by its u and v; fewer than five values
                // gives null.
                if (!(_f.GetClosestPointOn(p.X, p.Y, p.Z) is double[] cp) || cp.Length < 5) return null;
                var q = new Vec3(cp[0], cp[1], cp[2]);
                Vec3 At(double su, double sv)
                {
                    // A failed evaluation returns q itself, which can zero the difference and push
                    // the normal to the mesh fallback.
                    if (!(_surface.Evaluate(su, sv, 0, 0) is double[] e)) return q;
                    return new Vec3(e[0], e[1], e[2]);
                }
                // u and v are clamped into the face's bounds. Central differences then use 1e-4 of
                // each range, and at a bound they become one-sided.
                double u = Math.Max(_u0, Math.Min(_u1, cp[3])), v = Math.Max(_v0, Math.Min(_v1, cp[4]));
                Vec3 n = new Vec3();
                if (_surface != null && _u1 > _u0 && _v1 > _v0)
                {
                    double du = (_u1 - _u0) * 1e-4, dv = (_v1 - _v0) * 1e-4;
                    var ru = At(Math.Min(u + du, _u1), v) - At(Math.Max(u - du, _u0), v);
                    var rv = At(u, Math.Min(v + dv, _v1)) - At(u, Math.Max(v - dv, _v0));
                    n = ru.Cross(rv);
                }
                // A degenerate normal, such as at a cone apex, falls back to the mesh normal, then
                // to +Z.
                if (n.Length < 1e-20)
                {
                    var m = Mesh(q);
                    n = m ?? Vec3.UnitZ;
                }
                n = n.Normalized();
                // Orient by the tessellation's normal; the face's surface sense only when there is no mesh.
                var t = Mesh(q);
                if (t != null) { if (n.Dot(t.Value) < 0) n = -n; }
                else if (!_f.FaceInSurfaceSense()) n = -n;
                return (q, n);
            }

            /// <summary>Mesh normal at the tessellation vertex nearest q.</summary>
            private Vec3? Mesh(Vec3 q)
            {
                // Vertex and normal arrays must be the same length; both are read as xyz triples.
                if (_verts == null || _norms == null || _norms.Length != _verts.Length || _verts.Length < 3)
                    return null;
                int best = -1;
                double bd = double.MaxValue;
                // A linear scan over every tessellation vertex, comparing squared distances.
                for (int j = 0; j + 2 < _verts.Length; j += 3)
                {
                    double dx = _verts[j] - q.X, dy = _verts[j + 1] - q.Y, dz = _verts[j + 2] - q.Z;
                    double d = dx * dx + dy * dy + dz * dz;
                    if (d < bd) { bd = d; best = j; }
                }
                return best >= 0
                    ? new Vec3(_norms[best], _norms[best + 1], _norms[best + 2]).Normalized() : (Vec3?)null;
            }

            /// <summary>Distance to the face's bounding box: the true distance to the face is at least this.</summary>
            public double BoxDistance(Vec3 p)
            {
                // A face with no box gives 0, so it sorts first and never ends the search early.
                if (Box == null || Box.Length < 6) return 0;
                // Box holds min xyz then max xyz. Each axis adds only its distance outside the
                // box, so a point inside gives 0.
                double dx = Math.Max(0, Math.Max(Box[0] - p.X, p.X - Box[3]));
                double dy = Math.Max(0, Math.Max(Box[1] - p.Y, p.Y - Box[4]));
                double dz = Math.Max(0, Math.Max(Box[2] - p.Z, p.Z - Box[5]));
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
        }
    }
}
