/*
 * Builds a live-preview triangle mesh by placing pattern shapes on a surface and stamping a
 * template mesh at each placement. Build composes positions through Generator and places each one,
 * either along a pull run or directly, counting misses and left-outs. It then hands the placements
 * to FromPlacements, which picks a tessellation density from the triangle budget. FromPlacements
 * reuses one template per body kind and skirt step, plus one for the custom body, and maps each
 * template's vertices into the placement's frame. Templates come from Frustum, Round, Sphere or
 * the custom body's face tessellation, all collected in Tri's vertex and index lists.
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
    public class BodyStats
    {
        public int Placed, Failed, Disjoint, NamedFaces;
        public readonly List<Vec3> LeftOutAt = new List<Vec3>();    // where bodies were left out, to be marked in 3D

        public double TemplateSeconds, InstanceSeconds, BooleanSeconds;
        public int Slabs;
        public string SlabNote;
        public List<(double Ms, int N)> Ops;
        public double FinalCopyMs;
        /// <summary>
        /// The slab count is appended only when positive and the note only when non-null, e.g.
        /// "template 0.10 s, instances 1.20 s, booleans 3.00 s (4 slabs)".
        /// </summary>
        public string TimingText() =>
            $"template {TemplateSeconds:0.00} s, instances {InstanceSeconds:0.00} s, booleans {BooleanSeconds:0.00} s"
            + (Slabs > 0 ? $" ({Slabs} slabs)" : "")
            + (SlabNote != null ? " (" + SlabNote + ")" : "");
    }

    // A body instanced into a triangle MESH, for the live preview.
    internal static class BodyMesh
    {
        public sealed class Result
        {
            public PreviewMesh Mesh;
            public int Bodies;          // shapes that were actually placed
            public int LeftOut;         // left out along the pull
            public int Missed;          // positions left empty
            public bool Cut;
            public double Seconds;
            public double PlaceSeconds;
            public string Note;
            public bool HitLimit;
        }

        /// <summary>
        /// The triangle cap FromPlacements uses to lower the segment count.
        /// </summary>
        public const int DefaultBudget = 300_000;

        /// <summary>Places the composed shapes and builds the preview mesh from them.</summary>
        /// <param name="budget">the preview's triangle cap.</param>
        public static Result Build(SurfaceMapper mapper, PatternSettings s, Body2 target, Body2 custom, int budget = DefaultBudget, CancellationToken ct = default)
        {
            var sw = Stopwatch.StartNew();
            var generate = new GenerateResult();
            var composed = Generator.Compose(mapper, s, generate);
            var placements = new List<BodyPlacement>();
            // A pull run exists only when pulls are on, at least one pull is set and a target body
            // is given; otherwise shapes go through plain Place and the note below reports the
            // pulls as not applied.
            var run = s.PullOn && s.Pulls.Count > 0 && target != null ? Generator.PullRun.Start(target, s) : null;
            // Cut bodies are prepared only for a custom body on a pull run.
            var cuts = run != null && s.Body == BodyType.Custom && custom != null ? Generator.CustomShort(custom, s.DraftAngle) : null;
            int leftOut = 0, missed = 0;

            for (int i = 0; i < composed.Count; i++)
            {
                // Cancellation is checked once every 64 positions (i = 0, 64, 128…).
                if ((i & 63) == 0) ct.ThrowIfCancellationRequested();
                // Positions after the cap is hit are counted neither missed nor left out.
                if (placements.Count >= s.MaxShapes) break;
                // Stays true on the plain Place path, so a null placement there counts as missed.
                bool reached = true;
                var p = run != null ? Generator.PlaceAlongPull(mapper, composed[i], s, run, cuts, out reached)
                                    : Generator.Place(mapper, composed[i], s, null);
                if (p != null) placements.Add(p.Value);
                else if (reached) missed++; else leftOut++;
            }
            double placeSeconds = sw.Elapsed.TotalSeconds;
            // The draft angle shapes the templates only when pulls are on.
            var result = FromPlacements(s, placements, custom, s.PullOn ? s.DraftAngle : 0, budget);
            result.LeftOut = leftOut;
            result.Missed = missed;
            result.PlaceSeconds = placeSeconds;
            if (s.PullOn && run == null) result.Note = "pull directions not applied (pick a plane; Full preview applies them)";
            else if (leftOut > 0)
                result.Note = $"{leftOut} bod{(leftOut == 1 ? "y" : "ies")} left out along the pull (Full preview lists why)";
            // Overwrites the time FromPlacements set, so Seconds covers placement and meshing
            // together.
            result.Seconds = sw.Elapsed.TotalSeconds;
            return result;
        }

        /// <summary>Draws the given placements: one template per body kind and skirt step, stamped at every placement;
        /// a cut is drawn mirrored.</summary>
        public static Result FromPlacements(PatternSettings s, IList<BodyPlacement> placements, Body2 custom, double draftDeg, int budget = DefaultBudget)
        {
            var sw = Stopwatch.StartNew();
            var mesh = new Result { Mesh = new PreviewMesh(), Cut = s.Combine == BodyCombine.Cut };
            bool mirror = mesh.Cut;
            int seg = 32;
            while (seg > 8 && placements.Count * (double)seg * seg / 2 > budget) seg -= 4;
            var native = new Dictionary<(BodyType, double), Tri>();
            Tri cust = null;

            foreach (var placement in placements)
            {
                BodyType kind = placement.Body != BodyType.None ? placement.Body : s.Body;   // a region's own body wins
                Tri t;
                if (kind == BodyType.Custom)
                {
                    // Custom placements are skipped when no custom body is given.
                    if (custom == null) continue;
                    t = cust ?? (cust = CustomMesh(custom));
                }
                else
                {
                    var key = (kind, BodyWriter.SkirtStep(placement.Skirt));
                    if (!native.TryGetValue(key, out t)) native[key] = t = Template(s, kind, key.Item2, draftDeg, seg);
                }
                if (t == null) continue;

                // With both X and the axis negated, y = (−axis)×(−x) equals axis×x, so the
                // template is turned end over end about y and its winding is kept.
                var x = mirror ? -placement.X : placement.X;
                var axis = mirror ? -placement.Axis : placement.Axis;
                var y = axis.Cross(x);
                // Template indices are offset by this start, since every stamp appends its own
                // vertices.
                int start = mesh.Mesh.VertexCount;
                foreach (var p in t.P)
                    mesh.Mesh.Add(placement.Origin + (x * p.X + y * p.Y + axis * p.Z) * placement.Scale);
                for (int i = 0; i + 2 < t.T.Count; i += 3)
                    mesh.Mesh.Triangle(start + t.T[i], start + t.T[i + 1], start + t.T[i + 2]);
                mesh.Bodies++;
            }
            mesh.Mesh.Finish();
            mesh.Seconds = sw.Elapsed.TotalSeconds;
            return mesh;
        }

        // The native body's shape in its own frame, in metres, with the skirt below the base.
        private static Tri Template(PatternSettings s, BodyType kind, double skirtMm, double draftDeg, int seg)
        {
            // Size is a diameter in millimetres, so /2000 gives a radius in metres.
            double r = s.Size / 2000.0;
            double h = s.BodyHeightOrSize / 1000.0;
            double Lean(double halfWidth) => Math.Max(0, Demould.TopRatio(halfWidth, h, draftDeg));
            double top = Math.Max(0, Math.Min(1, s.BodyTopSize / s.Size));
            // The skirt is at least 1% of the height, so the base never has zero thickness.
            double skirt = Math.Max(skirtMm / 1000.0, h * 0.01);
            int sides = Math.Max(3, s.PolygonSides);
            switch (kind)
            {
                case BodyType.Sphere:   return Sphere(r, seg);
                // With a draft, the top scale comes from Demould, clamped at 0; without one, k = 1
                // gives straight walls.
                case BodyType.Box:      return Frustum(new[] { new Vec2(-r, -r), new Vec2(r, -r), new Vec2(r, r), new Vec2(-r, r) }, h, draftDeg > 0 ? Lean(r) : 1, skirt);
                case BodyType.Cylinder: return Round(r, draftDeg > 0 ? Lean(r) : 1, h, skirt, seg);
                // Cone and pyramid take the smaller of the set top ratio and the draft ratio, so
                // the draft can only narrow the top.
                case BodyType.Cone:     return Round(r, draftDeg > 0 ? Math.Min(top, Lean(r)) : top, h, skirt, seg);
                // The draft is measured at r·cos(π/sides), 0.707·r for four sides.
                case BodyType.Pyramid:  return Frustum(Pattern2D.PolygonCorners(sides, r), h, draftDeg > 0 ? Math.Min(top, Lean(r * Math.Cos(Math.PI / sides))) : top, skirt);
                case BodyType.Prism:    return Frustum(Pattern2D.PolygonCorners(sides, r), h, draftDeg > 0 ? Lean(r * Math.Cos(Math.PI / sides)) : 1, skirt);
                default:                return null;
            }
        }

        // A frustum (upright when k = 1): the base grown along the draft through the skirt, the top scaled by k;
        // sides, then the caps, the top cap left out when k = 0.
        private static Tri Frustum(Vec2[] corners, double h, double k, double skirt)
        {
            var t = new Tri();
            int n = corners.Length;
            // Example: k = 0.5 and skirt = 0.1·h give grow = 1.05, so the base widens as the wall
            // carries on below z = 0.
            double grow = 1 + (1 - k) * skirt / h;     // the outer slab runs down the draft line, not straight down
            Vec3[] bottom = corners.Select(c => new Vec3(c.X * grow, c.Y * grow, -skirt)).ToArray();
            Vec3[] top = corners.Select(c => new Vec3(c.X * k, c.Y * k, h)).ToArray();
            // Shoelace sign: positive means counter-clockwise corners, and it picks the quad order
            // that keeps every face wound outward.
            bool ccw = Area(corners) > 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                var q = ccw ? new[] { bottom[i], bottom[j], top[j], top[i] } : new[] { bottom[j], bottom[i], top[i], top[j] };
                // At k ≈ 0 the top corners meet at one point, so the quad's last corner would
                // repeat it.
                if (k < 1e-6) t.Poly(new[] { q[0], q[1], q[2] });       // a spike runs to one point: a single triangle
                else t.Poly(q);
            }
            if (k >= 1e-6) t.Poly(ccw ? top : top.Reverse().ToArray());
            // Reversed for counter-clockwise corners so the bottom cap faces down.
            t.Poly(ccw ? bottom.Reverse().ToArray() : bottom);
            return t;
        }
        private static double Area(Vec2[] l)
        {
            double a = 0;
            // j trails i, starting at the last corner, so the closing edge is included.
            for (int i = 0, j = l.Length - 1; i < l.Length; j = i++) a += l[j].X * l[i].Y - l[i].X * l[j].Y;
            return a;
        }
        private static Tri Round(double r, double k, double h, double skirt, int seg)
        {
            var t = new Tri();
            // Same widening as in Frustum: the base radius follows the wall's slope down through
            // the skirt.
            double rb = r + r * (1 - k) * skirt / h;    // the wall kept through the skirt
            double rt = r * k;                           // k = 0 is a cone: its apex, so no cap
            // lo and hi are the first indices of the bottom and top rings.
            int lo = t.P.Count;
            for (int i = 0; i < seg; i++) { double a = 2 * Math.PI * i / seg; t.V(new Vec3(rb * Math.Cos(a), rb * Math.Sin(a), -skirt)); }
            int hi = t.P.Count;
            for (int i = 0; i < seg; i++) { double a = 2 * Math.PI * i / seg; t.V(new Vec3(rt * Math.Cos(a), rt * Math.Sin(a), h)); }
            for (int i = 0; i < seg; i++)   // side
            {
                int j = (i + 1) % seg;
                t.F(lo + i, lo + j, hi + j);
                // With a zero top radius each side is a single triangle meeting the apex.
                if (rt > 1e-9) t.F(lo + i, hi + j, hi + i);
            }
            // Caps get their own vertices through Poly, separate from the side rings.
            if (rt > 1e-9) t.Poly(Enumerable.Range(0, seg).Select(i => { double a = 2 * Math.PI * i / seg; return new Vec3(rt * Math.Cos(a), rt * Math.Sin(a), h); }).ToArray());
            // The negative angle runs the ring clockwise so the bottom cap faces down.
            t.Poly(Enumerable.Range(0, seg).Select(i => { double a = -2 * Math.PI * i / seg; return new Vec3(rb * Math.Cos(a), rb * Math.Sin(a), -skirt); }).ToArray());
            return t;
        }
        private static Tri Sphere(double r, int seg)
        {
            var t = new Tri();
            // At least 4 latitude rings, half the segment count.
            int rings = Math.Max(4, seg / 2);
            for (int i = 0; i <= rings; i++)
            {
                double lat = Math.PI * i / rings - Math.PI / 2;
                // j runs to seg inclusive, so each row repeats its seam vertex and holds seg + 1
                // points.
                for (int j = 0; j <= seg; j++)
                {
                    double lon = 2 * Math.PI * j / seg;
                    t.V(new Vec3(r * Math.Cos(lat) * Math.Cos(lon), r * Math.Cos(lat) * Math.Sin(lon), r * Math.Sin(lat)));
                }
            }
            int row = seg + 1;
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < seg; j++)
                {
                    // a and b sit on one ring, d and c on the next; the quad is split along the
                    // diagonal a–c.
                    int a = i * row + j, b = a + 1, c = a + row + 1, d = a + row;
                    t.F(a, b, c); t.F(a, c, d);
                }
            return t;
        }
        private static Tri CustomMesh(Body2 body)
        {
            var t = new Tri();
            // A null face list is treated as empty.
            foreach (Face2 f in (Array)((IBody2)body).GetFaces() ?? Array.Empty<object>())
            {
                var raw = f.GetTessTriangles(true);
                // The tessellation may come as doubles or floats; anything else skips the face.
                var tri = raw as double[] ?? (raw as float[])?.Select(x => (double)x).ToArray();
                if (tri == null) continue;
                // Nine values per triangle, three xyz points; each triangle gets its own vertices
                // and none are shared.
                for (int i = 0; i + 8 < tri.Length; i += 9)
                {
                    int a = t.V(new Vec3(tri[i], tri[i + 1], tri[i + 2]));
                    int b = t.V(new Vec3(tri[i + 3], tri[i + 4], tri[i + 5]));
                    int c = t.V(new Vec3(tri[i + 6], tri[i + 7], tri[i + 8]));
                    t.F(a, b, c);
                }
            }
            // Null when nothing was tessellated, so FromPlacements skips custom placements.
            return t.T.Count > 0 ? t : null;
        }

        /// <summary>
        /// P holds vertices and T holds index triples into P.
        /// </summary>
        private sealed class Tri
        {
            public readonly List<Vec3> P = new List<Vec3>();
            public readonly List<int> T = new List<int>();
            public int V(Vec3 v) { P.Add(v); return P.Count - 1; }
            public void F(int a, int b, int c) { T.Add(a); T.Add(b); T.Add(c); }
            /// <summary>
            /// Appends the polygon's vertices and fans triangles from the first one, which suits
            /// the convex caps built here.
            /// </summary>
            public void Poly(IList<Vec3> l)
            {
                int s = P.Count; foreach (var v in l) P.Add(v);
                for (int i = 1; i + 1 < l.Count; i++) F(s, s + i, s + i + 1);
            }
        }
    }
}
