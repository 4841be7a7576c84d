/*
 * Plans raised or sunk pads for 2D shapes on a solid's picked faces, refusing each shape that
 * cannot be placed and counting how often each reason occurs. Plan works in stages: it plans an
 * outer stand and hole stands for each shape, then drops shapes that overlap a shape of another
 * height, lie too close to another shape, or would run into the body along their normal. It then
 * reads each needed face once and builds one pad per surviving shape. The thread-static counters
 * and the held-object list belong to a single Plan call on one thread. Hull and HitsWithin supply
 * the clearance test, and OutlineGap the spacing test.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        internal static bool AnyFeature;
        internal static bool KeepNames;
        internal static int SenseWay;
        internal static bool Dump;
        internal static int DevPadsFrom;
        internal static bool TagFaces;
        internal static bool SizeNote;
        /// <summary>
        /// Plan sets this to the same refusal summary it stores in RestWhy, so the reasons survive
        /// when Plan returns null after the pad stage.
        /// </summary>
        internal static string LastPlanNote;
        /// <summary>
        /// When set, overlapping boxes alone are enough to drop shapes of different heights;
        /// otherwise their outlines must also meet.
        /// </summary>
        internal static bool HeightsByBox;
        internal static bool LetGoAtEnd;
    }

    internal static partial class SkinBuilder
    {
        private const int MinSteps = 8;
        private const double FitTol = 2e-9;
        private const double EdgeFitTol = 2e-9;
        private const double TopMargin = 0.1;

        private static bool _tagsLostSaid;
        /// <summary>
        /// Each thread has its own copies; Plan zeroes these three at the start and copies them
        /// into its result.
        /// </summary>
        [ThreadStatic] private static int _runs, _refined, _edgePoints;
        [ThreadStatic] private static int _topsCut, _topsShared, _topsWhole;
        [ThreadStatic] private static int _edgesPlain, _edgesFromCut, _edgesKept;
        [ThreadStatic] private static int _letGo;
        /// <summary>
        /// Points at the current result's Held list only while Plan runs, and is null otherwise.
        /// </summary>
        [ThreadStatic] private static List<object> _held;

        private static long SavedBytes(IEnumerable<Body2> bodies)
        {
            // Null bodies are filtered out first; a null save result counts as zero bytes, and the
            // saved data is always released once its size is read.
            var bin = FeatureCache.SaveBodies(bodies.Where(b => b != null).ToList());
            if (bin == null) return 0;
            try { return FeatureCache.SavedSize(bin); }
            finally { FeatureCache.Release(bin); }
        }

        /// <summary>
        /// True only when exactly the expected number of faces carry a positive id; otherwise every
        /// non-zero id is cleared, so no partial tagging remains on the solid.
        /// </summary>
        private static bool TagsKept(Body2 solid, int tagged)
        {
            var faces = ((object[])((IBody2)solid).GetFaces() ?? new object[0]).Cast<Face2>().ToList();
            if (faces.Count(f => f.GetFaceId() > 0) == tagged) return true;
            foreach (var f in faces) if (f.GetFaceId() != 0) f.SetFaceId(0);
            return false;
        }

        /// <summary>Held to the end of the run.</summary>
        private static T Hold<T>(T o) where T : class
        {
            // Outside a Plan call _held is null, so the object is returned without being held.
            if (o != null) _held?.Add(o);
            return o;
        }

        /// <summary>
        /// Shortest distance between two outlines' edges; zero where they cross.
        /// </summary>
        private static double OutlineGap(Vec2[] a, Vec2[] b)
        {
            // Projects r onto segment p–q with t clamped to [0,1]; e.g. p=(0,0), q=(2,0), r=(3,1)
            // gives t=1.5, clamped to 1, so the distance is √2.
            static double Seg(Vec2 p, Vec2 q, Vec2 r)
            {
                var d = q - p; var l = d.X * d.X + d.Y * d.Y;
                // A segment shorter than 1e-12 is treated as the point p.
                double t = l < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((r.X - p.X) * d.X + (r.Y - p.Y) * d.Y) / l));
                double dx = p.X + t * d.X - r.X, dy = p.Y + t * d.Y - r.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
            static double Side(Vec2 p, Vec2 q, Vec2 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            double best = double.MaxValue;
            for (int i = 0; i < a.Length; i++) for (int j = 0; j < b.Length; j++)
            {
                var p1 = a[i]; var p2 = a[(i + 1) % a.Length];
                var q1 = b[j]; var q2 = b[(j + 1) % b.Length];
                // Only a strict crossing (endpoints on opposite sides of each segment) returns 0
                // at once; touching edges still give 0 through the distances.
                if (Side(p1, p2, q1) * Side(p1, p2, q2) < 0 && Side(q1, q2, p1) * Side(q1, q2, p2) < 0) return 0;
                best = Math.Min(best, Math.Min(Math.Min(Seg(p1, p2, q1), Seg(p1, p2, q2)), Math.Min(Seg(q1, q2, p1), Seg(q1, q2, p2))));
            }
            // Edges are measured, not areas, so one outline inside another still gives a positive
            // gap; empty outlines give double.MaxValue.
            return best;
        }

        /// <summary>
        /// Plans a pad for each shape of the requested kind and refuses, with a reason,
        /// every shape that cannot be placed.
        /// </summary>
        public static Planned Plan(Modeler modeler, SurfaceMapper mapper, IList<Face2> faces, Body2 target,
                                   IList<ReliefRegion> regions, bool emboss, double height, out string why,
                                   Func<ReliefRegion, Vec3?> pullOf = null, double draftDeg = 0)
        {
            why = null;
            var done = new Planned();
            // Objects passed to Hold during this call land in the result's Held list.
            _held = done.Held;
            _runs = _refined = _edgePoints = 0;
            try
            {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Any body whose type is not 0 is refused as not a solid.
            if (target == null || ((IBody2)target).GetType() != 0) { why = "not a solid"; return null; }
            // Embossing takes the shapes not marked Engrave, and engraving takes only those marked
            // Engrave.
            var src = regions.Where(r => emboss != r.Engrave).ToList();
            if (src.Count == 0) { why = "no shapes"; return null; }

            var reasons = new Dictionary<string, int>();
            // Counts each distinct reason for the summary and also records the shape's name with
            // its reason.
            void Refused(ReliefRegion r, string w)
            {
                reasons[w] = reasons.TryGetValue(w, out var n) ? n + 1 : 1;
                done.Refused.Add($"{r.Name} - {w}");
            }
            string Why() => string.Join("; ", reasons.Select(kv => $"{kv.Key} ({kv.Value})"));

            var plans = new List<(ReliefRegion region, Stand stand, double height, double[] box)>(src.Count);
            var holeStands = new Dictionary<ReliefRegion, List<Stand>>();
            foreach (var r in src)
            {
                double h = EffectiveHeight(r, height);
                var run = pullOf?.Invoke(r);
                if (pullOf != null && run == null) { Refused(r, "it does not leave the mould along a picked direction"); continue; }
                var stand = PlanOf(mapper, r.Outer, h, out var pw, null, !emboss, run);
                // The draft is clamped at zero before the tangent is taken, e.g. 5° gives about
                // 0.0875; Lean is +1 for emboss and -1 for engrave.
                if (stand != null && run != null) { stand.Tan = Math.Tan(Math.Max(0, draftDeg) * Math.PI / 180.0); stand.Lean = emboss ? 1 : -1; }
                if (stand == null) { Refused(r, pw); continue; }
                var holes = new List<Stand>(r.Holes.Count);
                foreach (var hole in r.Holes)
                {
                    // Holes are planned against the outer stand with the opposite sense flag to
                    // the outer outline and copy its draft, so they lean the same way.
                    var hs = PlanOf(mapper, hole, h, out pw, stand, emboss);
                    if (hs != null) { hs.Tan = stand.Tan; hs.Lean = stand.Lean; }
                    // The first failing hole stops the loop; the shorter hole list then marks the
                    // whole shape as refused.
                    if (hs == null) { pw = "a hole in it: " + pw; break; }
                    holes.Add(hs);
                }
                if (holes.Count < r.Holes.Count) { Refused(r, pw); continue; }
                holeStands[r] = holes;
                // The box is stored as minX, minY, maxX, maxY, and both overlap checks below use
                // this layout.
                plans.Add((r, stand, h, new[] { r.Outer.Min(q => q.X), r.Outer.Min(q => q.Y), r.Outer.Max(q => q.X), r.Outer.Max(q => q.Y) }));
            }

            // A shape that may lie over a shape of another height is dropped.
            if (src.Select(r => EffectiveHeight(r, height)).Distinct().Count() > 1)
            {
                // This pass runs only when the requested shapes, refused ones included, have more
                // than one effective height; heights are compared exactly.
                var rest = done.Rest.Select(r => (height: EffectiveHeight(r, height),
                    box: new[] { r.Outer.Min(q => q.X), r.Outer.Min(q => q.Y), r.Outer.Max(q => q.X), r.Outer.Max(q => q.Y) },
                    outer: r.Outer)).ToList();
                var out_ = new HashSet<int>();
                for (int i = 0; i < plans.Count; i++)
                {
                    var oi = plans[i].region.Outer;
                    // A clash with a Rest entry drops only this shape and skips its pairwise
                    // checks.
                    if (rest.Any(o => o.height != plans[i].height && BoxesOverlap(plans[i].box, o.box)
                            && (HeightsByBox || OutlinesMeet(oi, o.outer)))) { out_.Add(i); continue; }
                    // A clash between two planned shapes drops both of them.
                    for (int j = 0; j < i; j++)
                        if (plans[i].height != plans[j].height && BoxesOverlap(plans[i].box, plans[j].box)
                                && (HeightsByBox || OutlinesMeet(oi, plans[j].region.Outer))) { out_.Add(i); out_.Add(j); }
                }
                if (out_.Count > 0)
                {
                    foreach (int i in out_) Refused(plans[i].region, "it may lie over a shape of another height");
                    plans = plans.Where((_, i) => !out_.Contains(i)).ToList();
                }
            }

            // Shapes too close together are dropped.
            if (plans.Count > 1)
            {
                // Shapes are swept in order of their left edge, so once a box starts more than
                // NearGap to the right of box i, no later box can be near it.
                var order = Enumerable.Range(0, plans.Count).OrderBy(i => plans[i].box[0]).ToList();
                var near = new HashSet<int>();
                var closest = double.MaxValue;
                for (int a = 0; a < order.Count; a++)
                {
                    int i = order[a];
                    var bi = plans[i].box;
                    for (int b = a + 1; b < order.Count; b++)
                    {
                        int j = order[b];
                        var bj = plans[j].box;
                        if (bj[0] > bi[2] + NearGap) break;
                        // Boxes separated vertically by more than NearGap are skipped without
                        // measuring their outlines.
                        if (bj[1] > bi[3] + NearGap || bi[1] > bj[3] + NearGap) continue;
                        var d = OutlineGap(plans[i].region.Outer, plans[j].region.Outer);
                        closest = Math.Min(closest, d);
                        if (d < NearGap) { near.Add(i); near.Add(j); }
                    }
                }
                // Holds the smallest gap among the measured pairs only, and stays double.MaxValue
                // if no pair passes the box tests.
                done.ClosestGap = closest;
                if (near.Count > 0)
                {
                    foreach (int i in near) Refused(plans[i].region, $"it comes within {NearGap:0.###} mm of another shape");
                    plans = plans.Where((_, i) => !near.Contains(i)).ToList();
                }
            }

            // A shape whose height or depth would run into another part of the body is dropped.
            if (plans.Count > 0)
            {
                // Engraving is always checked; embossing is checked only when EmbossGuard is set.
                if (!emboss || EmbossGuard)
                {
                var hull = Hull(target, faces);
                var kept2 = new List<(ReliefRegion region, Stand stand, double height, double[] box)>(plans.Count);
                // Probes run outward along the normal for emboss and into the body for engrave.
                double way = emboss ? 1 : -1;
                foreach (var p in plans)
                {
                    var pts = new List<Vec3> { p.stand.O };
                    pts.AddRange(p.stand.Sides.Select(sd => sd.Pts[0]));
                    // A closed ring adds seven evenly spaced samples, e.g. a 33-point ring adds
                    // indices 4, 8, …, 28.
                    if (p.stand.Closed) { var ring = p.stand.Sides[0].Pts; for (int i = 1; i < 8; i++) pts.Add(ring[i * (ring.Length - 1) / 8]); }
                    // Each probe starts 2e-5 off the surface so it misses the face it stands on,
                    // and runs 10% past the height, e.g. height 2 reaches about 2.2.
                    if (pts.Any(w => HitsWithin(hull, w + p.stand.N * (way * 2e-5), w + p.stand.N * (way * (p.height * 1.1 + 5e-5)))))
                        Refused(p.region, emboss ? "another part of the body stands within its height there" : "the body is thinner than its depth there");
                    else kept2.Add(p);
                }
                plans = kept2;
                }
            }

            done.PlanSeconds = sw.Elapsed.TotalSeconds; sw.Restart();
            // Each picked face is read once.
            var picked = done.Picked;
            // A failed read is remembered per face, so every shape on that face is refused with
            // the same reason without reading it again.
            var faceWhy = new Dictionary<int, string>();
            foreach (var (_, stand, _, _) in plans)
            {
                if (picked.ContainsKey(stand.Face)) continue;
                if (faceWhy.ContainsKey(stand.Face)) continue;
                if (stand.Face < 0 || stand.Face >= faces.Count) { faceWhy[stand.Face] = "its face was not found"; continue; }
                var ps = ReadFace(modeler, faces[stand.Face], stand, out var fw);
                if (ps == null) { faceWhy[stand.Face] = "its face: " + fw; continue; }
                picked[stand.Face] = ps;
            }
            done.FaceSeconds = sw.Elapsed.TotalSeconds; sw.Restart();
            var pads = new List<(PadGeo pad, ReliefRegion outer, int face)>();
            foreach (var (region, stand, stepHeight, _) in plans)
            {
                // A face missing from picked always has an entry in faceWhy, because each planned
                // face was either read or given a reason above.
                if (!picked.TryGetValue(stand.Face, out var ps)) { Refused(region, faceWhy[stand.Face]); continue; }
                var pad = Pad(modeler, ps, stand, holeStands[region], stepHeight, emboss, out var pw);
                if (pad == null) { Refused(region, pw); continue; }
                int p = done.Made.Count;
                int wallsIndex = 0;
                // Each made pad owns a block of 64 tags: walls cycle through offset 10 to 63 and
                // other faces use offset 2, e.g. pad 0 gives walls 74–127 and 66 for the rest;
                // island tags 1–61 stay below every block.
                foreach (var faceInfo in pad.Faces) faceInfo.Tag = faceInfo.Role == "wall" ? (p + 1) * 64 + 10 + wallsIndex++ % 54 : faceInfo.Role == "island" ? 1 + Math.Min(stand.Face, 60) : (p + 1) * 64 + 2;
                ps.Pads.Add(pad);
                pads.Add((pad, region, stand.Face));
                done.Made.Add(new BodyPlacement { Origin = stand.O, Axis = stand.N, X = stand.X, Scale = 1 });
            }
            // A pad lying in a hole of another pad on the same face stands on the floor
            // of the smallest such hole.
            var origami = pads.Where(t => t.outer.Holes.Count > 0).ToList();
            if (origami.Count > 0)
                foreach (var p in pads)
                {
                    // The first point of a pad's outline decides which hole it lies in.
                    double best = double.MaxValue; var near = p.outer.Outer[0];
                    foreach (var o in origami)
                        if (!ReferenceEquals(o.pad, p.pad) && o.face == p.face)
                            for (int h = 0; h < o.outer.Holes.Count; h++)
                            {
                                var hole = o.outer.Holes[h];
                                if (!InOutline(hole, near)) continue;
                                double a = Math.Abs(Relief2D.SignedArea(hole));
                                // The smallest containing hole wins, e.g. holes of area 9 and 4
                                // both containing the point give the floor of the area-4 hole.
                                if (a < best) { best = a; p.pad.StandsIn = o.pad.Floors[h]; }
                            }
                }
            done.GeometrySeconds = sw.Elapsed.TotalSeconds;
            done.Runs = _runs; done.Refined = _refined; done.EdgePoints = _edgePoints;
            done.RestWhy = Why();
            LastPlanNote = done.RestWhy;
            // Counts the distinct heights among shapes that passed every check, including those
            // whose pad later failed.
            done.Heights = plans.Select(x => x.height).Distinct().Count();
            if (done.Made.Count == 0) { why = "no shape could be made that way (" + Why() + ")"; return null; }

            // Drops face records whose origin matches no placement origin.
            foreach (int f in picked.Keys.Where(k => !done.Made.Any(m => m.Origin == picked[k].O)).ToList()) picked.Remove(f);
            return done;
            }
            finally
            {
                // Cleared even when Plan fails, so later Hold calls on this thread hold nothing.
                _held = null;
            }
        }

        /// <summary>
        /// A hull of facet triangles, with each one's box beside it, for clearance checks.
        /// The picked faces are left out.
        /// </summary>
        private static List<(double[] t, double[] box)> Hull(Body2 body, IList<Face2> picked)
        {
            var list = new List<(double[], double[])>();
            // Picked faces are matched by their box and area rather than by identity.
            var skip = picked.Select(f => new { b = f.GetBox() as double[], a = f.GetArea() }).ToList();
            foreach (Face2 bf in (((IBody2)body).GetFaces() as object[]) ?? new object[0])
            {
                var fb = bf.GetBox() as double[];
                // A face is skipped when every box coordinate is within 1e-7 of a picked face and
                // its area matches to within 1e-9 plus a relative 1e-6.
                if (fb != null && skip.Any(p => p.b != null && p.b.Zip(fb, (x, y) => Math.Abs(x - y)).Max() < 1e-7
                                             && Math.Abs(p.a - bf.GetArea()) <= 1e-9 + 1e-6 * p.a)) continue;
                var tri = bf.GetTessTriangles(true) as float[];
                if (tri == null) continue;
                // Each triangle takes nine floats; the i + 8 bound ignores a trailing partial
                // triangle.
                for (int i = 0; i + 8 < tri.Length; i += 9)
                {
                    var t = new double[9]; for (int k = 0; k < 9; k++) t[k] = tri[i + k];
                    list.Add((t, new[] { Math.Min(t[0], Math.Min(t[3], t[6])), Math.Min(t[1], Math.Min(t[4], t[7])), Math.Min(t[2], Math.Min(t[5], t[8])),
                                          Math.Max(t[0], Math.Max(t[3], t[6])), Math.Max(t[1], Math.Max(t[4], t[7])), Math.Max(t[2], Math.Max(t[5], t[8])) }));
                }
            }
            return list;
        }

        private static bool HitsWithin(List<(double[] t, double[] box)> hull, Vec3 a, Vec3 b)
        {
            // The segment's box, padded by 1e-6, culls triangles before the exact test.
            double x0 = Math.Min(a.X, b.X) - 1e-6, x1 = Math.Max(a.X, b.X) + 1e-6;
            double y0 = Math.Min(a.Y, b.Y) - 1e-6, y1 = Math.Max(a.Y, b.Y) + 1e-6;
            double z0 = Math.Min(a.Z, b.Z) - 1e-6, z1 = Math.Max(a.Z, b.Z) + 1e-6;
            var dir = b - a;
            foreach (var (t, box) in hull)
            {
                if (box[0] > x1 || box[3] < x0 || box[1] > y1 || box[4] < y0 || box[2] > z1 || box[5] < z0) continue;
                var p0 = new Vec3(t[0], t[1], t[2]); var u = new Vec3(t[3], t[4], t[5]) - p0; var w = new Vec3(t[6], t[7], t[8]) - p0;
                // This is the Möller–Trumbore segment–triangle test; a near-zero determinant means
                // the segment is parallel to the triangle, which is skipped.
                var h = dir.Cross(w); double det = u.Dot(h);
                if (Math.Abs(det) < 1e-30) continue;
                var s = a - p0; double uu = s.Dot(h) / det;
                if (uu < -1e-9 || uu > 1 + 1e-9) continue;
                var q = s.Cross(u); double v = dir.Dot(q) / det;
                if (v < -1e-9 || uu + v > 1 + 1e-9) continue;
                // tt is the position along a→b, so only hits within the segment count; the first
                // hit ends the search, and an empty hull gives false.
                if (w.Dot(q) / det is double tt && (tt >= 0 && tt <= 1)) return true;
            }
            return false;
        }
    }
}
