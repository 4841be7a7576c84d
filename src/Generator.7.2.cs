/*
 * Turns 2D relief regions into solid tool bodies on a model's faces, and gives test entry points
 * that run the measure, compose and region steps and return what they produce. ReliefTool first
 * asks PerFace whether a region's outline crosses a sharp edge between faces. If it does, the
 * region is split into one piece per face, each piece is built with the mapper limited to its
 * face, and the pieces are joined into one body. If it does not, ReliefToolOnFaces builds one slab
 * and subtracts each hole from it. The mapper's OnlyFaces limit is shared state, and it is cleared
 * after every piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        internal static List<ComposedShape> LimitShapes(List<ComposedShape> kept,
            PatternSettings s, GenerateResult result)
        {
            // A MaxShapes of zero or less means there is no limit, and the same list instance is
            // returned; otherwise only the first MaxShapes entries, in the order given, survive.
            if (s.MaxShapes <= 0 || kept.Count <= s.MaxShapes) return kept;
            result.HitLimit = true;
            return kept.Take(s.MaxShapes).ToList();
        }

        /// <summary>
        /// Test hook: builds one tool per region, up to max regions, and returns any failure reason
        /// next to each body.
        /// </summary>
        internal static List<(ReliefRegion region, Body2 body, string why)>
            ReliefToolsForTest(SldWorks app, IList<Face2> faces, PatternSettings s,
                int form = 2, int max = int.MaxValue)
        {
            var r = new GenerateResult();
            var mapper = Measure(app, null, faces, s, r);
            // The two counts that Regions reports through its out parameters are thrown away here.
            var regions = Relief2D.Regions(Compose(mapper, s, r), out int _, out int _,
                s.FillGapsBelow);
            var modeler = (Modeler)app.GetModeler();
            // The height is floored at 0.001 before being divided by 1000, so a zero or negative
            // setting still gives a positive thickness; each region then scales it by its Depth.
            double h = Math.Max(0.001, s.ReliefHeight) / 1000.0;
            return regions.Take(max).Select(region =>
            {
                Body2 body = ReliefTool(modeler, mapper, region, h * region.Depth,
                    s.ShapesTo == ShapeOutput.Emboss, out string why, form);
                return (region, body, why);
            }).ToList();
        }

        internal static (List<ReliefRegion> regions, SurfaceMapper mapper) RegionsForTest(
            SldWorks app, IList<Face2> faces, PatternSettings s)
        {
            var r = new GenerateResult();
            var mapper = Measure(app, null, faces, s, r);
            return (Relief2D.Regions(Compose(mapper, s, r), out int _, out int _,
                s.FillGapsBelow), mapper);
        }

        /// <summary>
        /// Test hook that gives direct access to the plane cutter used for holes.
        /// </summary>
        internal static Body2 PrismForTest(SldWorks app, SurfaceMapper mapper,
            Vec2[] loop, double h, out string why)
            => PlaneCutter((Modeler)app.GetModeler(), mapper, loop, h, out why);

        internal static Body2 PrismAlongForTest(SldWorks app, SurfaceMapper mapper,
            Vec2[] loop, double depth, SurfaceFrame frame, out string why)
        {
            var modeler = (Modeler)app.GetModeler();
            var math = (MathUtility)app.GetMathUtility();
            return Prism(modeler, math, mapper, loop, depth, frame,
                out var _, out var _, out why);
        }

        /// <summary>
        /// Test hook that builds the tool for a single region the caller supplies.
        /// </summary>
        internal static Body2 ReliefToolForTest(SldWorks app, IList<Face2> faces,
            PatternSettings s, ReliefRegion region)
        {
            var mapper = Measure(app, null, faces, s, new GenerateResult());
            double h = Math.Max(0.001, s.ReliefHeight) / 1000.0 * region.Depth;
            var modeler = (Modeler)app.GetModeler();
            return ReliefTool(modeler, mapper, region, h,
                s.ShapesTo == ShapeOutput.Emboss, out string why);
        }

        private static Body2 ReliefTool(Modeler modeler, SurfaceMapper mapper,
            ReliefRegion region, double h, bool emboss, out string why,
            int form = 2)
        {
            // Form bit 8 gives 0.5 and takes priority over bit 16, which gives 1.5; any other form
            // gives 1.0.
            double bleed = (form & 8) != 0 ? 0.5
                : (form & 16) != 0 ? 1.5 : 1.0;
            var parts = PerFace(mapper, region, h * 1000.0 * bleed, out why);
            // A reason with null parts means the region crosses a sharp edge but could not be
            // split, which is a failure. Null parts with no reason means no split is needed.
            if (why != null) return null;
            if (parts == null) return ReliefToolOnFaces(modeler, mapper, region, h,
                emboss, out why, form);
            why = null;
            Body2 part = null;
            try
            {
                foreach (var (piece, faceIndex) in parts)
                {
                    // Limits the mapper to this piece's face while its slab is built; the finally
                    // block resets the limit even if an exception escapes.
                    mapper.OnlyFaces = new HashSet<int> { faceIndex };
                    var slab = ReliefToolOnFaces(modeler, mapper, piece, h, emboss,
                        out var pw, form);
                    mapper.OnlyFaces = null;
                    if (slab == null) { why = "its part on one face: " + pw; return null; }
                    if (part == null) part = slab;
                    else
                    {
                        int status;
                        // Each new slab is folded into the running body, and the operation must
                        // return exactly one body; any other result aborts the whole tool.
                        if (!(((IBody2)part).Operations2(15903, slab, out status)
                                is object[] r) || r.Length != 1)
                        { why = "its parts on the faces could not be joined at the edge"; return null; }
                        part = (Body2)r[0];
                    }
                }
            }
            finally { mapper.OnlyFaces = null; }
            return part;
        }

        private static List<(ReliefRegion piece, int face)> PerFace(SurfaceMapper mapper,
            ReliefRegion region, double reach, out string why)
        {
            why = null;
            // With no sharp edges, or none crossing the outline, null tells the caller to build
            // the region in one piece.
            var edges = mapper.SharpEdges(20.0);
            if (edges.Count == 0) return null;
            var outer = region.Outer;
            double x0 = outer.Min(p => p.X), x1 = outer.Max(p => p.X);
            double y0 = outer.Min(p => p.Y), y1 = outer.Max(p => p.Y);
            if (!edges.Any(e => Crosses(outer, e.Item1, e.Item2))) return null;
            var faces = new HashSet<int>();
            // Samples a 25 by 25 grid over the outline's bounding box, because both bounds are
            // inclusive. Only probes inside the outline are kept, and the face under each is
            // collected. A face narrower than the grid spacing can be missed.
            for (int i = 0; i <= 24; i++)
                for (int j = 0; j <= 24; j++)
                {
                    var probe = new Vec2(x0 + (x1 - x0) * i / 24.0, y0 + (y1 - y0) * j / 24.0);
                    if (!PolyClip.Inside(probe, outer)) continue;
                    int face = mapper.FaceAt(probe);
                    if (face >= 0) faces.Add(face);
                }
            if (faces.Count < 2) return null;
            // Clamps a fraction of the larger bounding extent into the range 0.05 to 0.25. A
            // 30-wide outline gives 30/150 = 0.2, and a 60-wide one gives 0.4, which is clamped to
            // 0.25.
            double reserve = Math.Max(0.05, Math.Min(0.25,
                Math.Max(x1 - x0, y1 - y0) / 150.0));
            var parts = new List<(ReliefRegion piece, int face)>();
            foreach (int f in faces)
            {
                var border = new SegmentSet(mapper.FaceBoundary(f));
                // A point belongs to face f if the mapper places it there or it lies within 0.8 of
                // f's boundary, so neighbouring pieces overlap along the shared edge instead of
                // leaving a gap.
                bool Inside(Vec2 p) { int v = mapper.FaceAt(p); return v == f || border.Near(p, 0.8) >= 0; }
                void Add(ReliefRegion part)
                {
                    // Slivers with an absolute area below 0.001 are dropped. Every hole of the
                    // original region is clipped to this face, and each hole piece is kept only if
                    // it is large enough.
                    if (Math.Abs(Relief2D.SignedArea(part.Outer)) < 0.001) return;
                    foreach (Vec2[] hole in region.Holes)
                        foreach (var k in PolyClip.ClipToAllowed(hole, Inside, reserve))
                            if (Math.Abs(Relief2D.SignedArea(k)) >= 0.001) part.Holes.Add(k);
                    parts.Add((part, f));
                }
                foreach (Vec2[] p in PolyClip.ClipToAllowed(outer, Inside, reserve))
                    Add(new ReliefRegion { Outer = p, Depth = region.Depth });
            }
            // The region spans faces but clipping produced nothing, so the caller gets a reason
            // rather than a fallback to a single body.
            if (parts.Count == 0)
            { why = "it could not be cut at the sharp edge"; return null; }
            return parts;
        }

        private static bool AcrossSharpEdge(SurfaceMapper mapper, ReliefRegion region)
        {
            string why;
            // True both when the region splits and when it crosses an edge but cannot be split;
            // either way it spans a sharp edge.
            return PerFace(mapper, region, 0.1, out why) != null || why != null;
        }

        /// <summary>
        /// Tests segment a-b against every polygon edge, including the closing edge through the
        /// modulo. A cross product of zero counts as not positive, so an endpoint exactly on a line
        /// is treated as lying on one side.
        /// </summary>
        private static bool Crosses(Vec2[] poly, Vec2 a, Vec2 b)
        {
            for (int i = 0; i < poly.Length; i++)
            {
                var p = poly[i];
                var q = poly[(i + 1) % poly.Length];
                double d1 = Cross2(b - a, p - a);
                double d2 = Cross2(b - a, q - a);
                double d3 = Cross2(q - p, a - p);
                double d4 = Cross2(q - p, b - p);
                if ((d1 > 0) != (d2 > 0) && (d3 > 0) != (d4 > 0)) return true;
            }
            return false;
        }

        /// <summary>
        /// The z component of the 2D cross product; its sign says which side of u the vector v lies
        /// on.
        /// </summary>
        private static double Cross2(Vec2 u, Vec2 v) => u.X * v.Y - u.Y * v.X;

        private static Body2 ReliefToolOnFaces(Modeler modeler, SurfaceMapper mapper,
            ReliefRegion region, double h, bool emboss, out string why,
            int form = 2)
        {
            double e = ReliefBaseShift;
            why = null;
            // The base slab is offset by e, with the sign flipped for emboss, and thickened by e
            // to make up for the offset.
            var body = Slab(modeler, mapper, region.Outer,
                emboss ? -e : e, h + e, emboss, false, out why, true, form);
            if (body == null) return null;
            // The elapsed time is added to ReliefSeconds[3] on every exit, whether a normal
            // return, an early failure or an exception.
            var tAll = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                foreach (Vec2[] hole in region.Holes)
                {
                    // The plane cutter is tried first. If it fails, the fallbacks run in order: a
                    // larger offset with thickness h + 4e, then zero offset with 1.6 times (h +
                    // e), each first with the last flag set and then without it. The empty array
                    // skips this loop when the plane cutter succeeded.
                    Body2 d = PlaneCutter(modeler, mapper, hole, h, out string dwhy);
                    var fallbacks = new (double, double, bool, bool)[]
                    {
                        (emboss ? -2 * e : 2 * e, h + 4 * e, false, true),
                        (0.0, 1.6 * (h + e), true, true),
                        (emboss ? -2 * e : 2 * e, h + 4 * e, false, false),
                        (0.0, 1.6 * (h + e), true, false)
                    };
                    foreach (var f in d != null ? new (double, double, bool, bool)[] { } : fallbacks)
                    {
                        d = Slab(modeler, mapper, hole, f.Item1, f.Item2, emboss,
                            f.Item3, out dwhy, f.Item4, form);
                        if (d != null) break;
                    }
                    if (d == null)
                    { why = "a hole in it: " + dwhy; return null; }
                    int status;
                    // Subtraction can leave several bodies, so the one with the largest volume
                    // (mass-property entry 3) is kept. A missing array counts as 0.
                    if (!(((IBody2)body).Operations2(15902, d, out status) is object[] r))
                        body = null;
                    else body = r.Cast<Body2>()
                        .OrderByDescending(b => (((IBody2)b).GetMassProperties(1) as double[])?[3] ?? 0.0)
                        .FirstOrDefault();
                    if (body == null)
                    { why = "its hole could not be cut out"; return null; }
                }
                return body;
            }
            finally { ReliefSeconds[3] += tAll.Elapsed.TotalSeconds; }
        }

        /// <summary>
        /// Passes straight through to Relief2D.Smooth.
        /// </summary>
        internal static Vec2[] Smooth(Vec2[] raw, bool curves = true)
            => Relief2D.Smooth(raw, curves);
    }
}
