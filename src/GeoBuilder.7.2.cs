using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        /// <summary>
        /// Cached evaluation of the mapped surface over the regions being
        /// built. The first unplaceable point is recorded for diagnostics, and
        /// points beyond the boundary are extended along the tangent plane of
        /// a placeable point near the boundary.
        /// </summary>
        internal sealed partial class FrameCache
        {
            /// <summary>
            /// The mapper and outline are held, not copied, so frames and keys follow whatever
            /// state they have when each point is requested.
            /// </summary>
            public FrameCache(SurfaceMapper mapper, FaceOutline outline)
            {
                _mapper = mapper;
                _outline = outline;
            }

            public string StatsText() => $"{Points:N0} points ({ExtendedPoints:N0} off the faces), {FrameCalls:N0} frames, {Requests:N0} requests";

            /// <summary>
            /// Keys are parameter coordinates rounded to 1e-6, so points closer than about 5e-7
            /// share one entry. A null frame is cached too, so a point that could not be placed is
            /// not evaluated again.
            /// </summary>
            private readonly Dictionary<(long, long), SurfaceFrame?> _cache = new Dictionary<(long, long), SurfaceFrame?>();
            /// <summary>
            /// Holds the keys of points that needed extension. IsExtended relies on this only when
            /// no grid is set.
            /// </summary>
            private readonly HashSet<(long, long)> _extended = new HashSet<(long, long)>();

            private SurfaceFrame? Frame(Vec2 q)
            {
                FrameCalls++;
                return _mapper.Frame(q);
            }

            /// <summary>True for points placed outside their face's polygon.</summary>
            public bool IsExtended(Vec2 m) => GridStep > 0
                ? !_outline.Contains(m)
                : _extended.Contains(Key(ref m));

            /// <summary>Grid step from the area of the extent, clamped to
            /// 0.05-2.</summary>
            public static double GridStepFor(Vec2 min, Vec2 max)
            {
                // The floor of 1e-6 keeps a zero-width extent from producing a zero area. Example:
                // a 100 by 200 extent gives an area of 20000, so the step is sqrt(1) = 1.
                double ea = Math.Max(1e-6, (max.X - min.X) * (max.Y - min.Y));
                return Math.Max(0.05, Math.Min(2.0, Math.Sqrt(ea / 2.0e4)));
            }

            /// <summary>Sets the grid step from the model's actual sheet
            /// curvature, measured between the normals of exact samples on a
            /// 21x21 grid over the extent.</summary>
            public FrameCache WithGrid()
            {
                var min = _mapper.ExtentMin;
                var max = _mapper.ExtentMax;
                double step = GridStepFor(min, max);
                double hu = (max.X - min.X) / 20;
                double hv = (max.Y - min.Y) / 20;
                var normals = new Vec3?[21, 21];
                for (int i = 0; i < 21; i++)
                    for (int j = 0; j < 21; j++)
                    {
                        var m = new Vec2(min.X + i * hu, min.Y + j * hv);
                        // Samples outside the face polygon, and below on line 70 the ones that
                        // needed extension, are left out. Only real surface normals then feed the
                        // curvature estimate.
                        if (!_outline.Contains(m)) continue;
                        var f = Exact(m);
                        if (f.HasValue && !_extended.Contains(Key(ref m))) normals[i, j] = f.Value.Normal;
                    }
                double curvature = 0;
                for (int i = 0; i < 21; i++)
                    for (int j = 0; j < 21; j++)
                    {
                        if (!normals[i, j].HasValue) continue;
                        // Curvature is measured as the angle between neighbouring normals divided
                        // by their spacing. The dot product is clamped to [-1, 1] so rounding
                        // cannot push Acos out of its domain.
                        if (i + 1 < 21 && normals[i + 1, j].HasValue && hu > 1e-9)
                            curvature = Math.Max(curvature, Math.Acos(Math.Max(-1, Math.Min(1, normals[i, j].Value.Dot(normals[i + 1, j].Value)))) / hu);
                        if (j + 1 < 21 && normals[i, j + 1].HasValue && hv > 1e-9)
                            curvature = Math.Max(curvature, Math.Acos(Math.Max(-1, Math.Min(1, normals[i, j].Value.Dot(normals[i, j + 1].Value)))) / hv);
                    }
                // A curvature of 0.01 gives sqrt(0.04 / 0.01) = 2. A flat sheet gets the 4.0 cap.
                double sheetStep = curvature < 1e-9 ? 4.0 : Math.Sqrt(0.04 / curvature);
                // The coarser of the curvature step and the area step is used, then clamped to
                // 0.05-4. This upper bound is wider than the 2.0 that GridStepFor allows.
                GridStep = Math.Max(0.05, Math.Min(4.0, Math.Max(sheetStep, step)));
                return this;
            }

            private SurfaceFrame? Interpolated(Vec2 m)
            {
                // Corners lie on a global lattice of GridStep multiples rather than one relative
                // to the extent. Neighbouring requests therefore reuse the same cached corners.
                double gu = m.X / GridStep, gv = m.Y / GridStep;
                int i = (int)Math.Floor(gu), j = (int)Math.Floor(gv);
                double u = gu - i, v = gv - j;
                var c00 = Exact(new Vec2(i * GridStep, j * GridStep));
                var c10 = Exact(new Vec2((i + 1) * GridStep, j * GridStep));
                var c01 = Exact(new Vec2(i * GridStep, (j + 1) * GridStep));
                var c11 = Exact(new Vec2((i + 1) * GridStep, (j + 1) * GridStep));
                // If any corner cannot be placed, the point is evaluated exactly, so bilinear
                // blending never mixes in a missing frame.
                if (!c00.HasValue || !c10.HasValue || !c01.HasValue || !c11.HasValue) return Exact(m);
                double w00 = (1 - u) * (1 - v), w10 = u * (1 - v), w01 = (1 - u) * v, w11 = u * v;
                var o = c00.Value.Origin * w00 + c10.Value.Origin * w10 + c01.Value.Origin * w01 + c11.Value.Origin * w11;
                // The blended normal and X axis are renormalized, but X is not made orthogonal to
                // the normal again.
                var n = (c00.Value.Normal * w00 + c10.Value.Normal * w10 + c01.Value.Normal * w01 + c11.Value.Normal * w11).Normalized();
                var x = (c00.Value.X * w00 + c10.Value.X * w10 + c01.Value.X * w01 + c11.Value.X * w11).Normalized();
                return new SurfaceFrame { Origin = o, Normal = n, X = x };
            }

            public (long, long) KeyOf(Vec2 m)
            {
                var wrapped = m;
                return Key(ref wrapped);
            }

            /// <summary>
            /// The Vec2 is passed by ref, so callers see the wrapped value. KeyOf passes a copy to
            /// keep its argument unchanged.
            /// </summary>
            private (long, long) Key(ref Vec2 m)
            {
                if (_outline.Period > 0)
                {
                    m = _outline.Wrap(m);
                    // A point within 1e-6 of the period end is folded onto the period start. Both
                    // sides of the seam then share one key.
                    if (m.X > _outline.PeriodStart + _outline.Period - 1e-6) m = new Vec2(_outline.PeriodStart, m.Y);
                }
                return ((long)Math.Round(m.X * 1e6), (long)Math.Round(m.Y * 1e6));
            }

            /// <summary>
            /// The tuple only increments Requests before interpolating. Exact counts every corner
            /// lookup as a request as well.
            /// </summary>
            public SurfaceFrame? Get(Vec2 m) => GridStep > 0 ? (Requests++, Interpolated(m)).Item2 : Exact(m);

            private SurfaceFrame? Exact(Vec2 m)
            {
                Requests++;
                if (_outline.Period > 0)
                {
                    m = _outline.Wrap(m);
                    // This matches the wrap in Key. Keys produced here and in KeyOf must agree for
                    // IsExtended and WithGrid to find cached points.
                    if (m.X > _outline.PeriodStart + _outline.Period - 1e-6) m = new Vec2(_outline.PeriodStart, m.Y);
                }
                var key = ((long)Math.Round(m.X * 1e6), (long)Math.Round(m.Y * 1e6));
                if (_cache.TryGetValue(key, out var hit)) return hit;
                Points++;
                var f = Frame(m);
                if (!f.HasValue)
                {
                    ExtendedPoints++;
                    f = Extended(m);
                    _extended.Add(key);
                }
                // LastUnplaced holds the most recently failed point among new keys. Failures that
                // hit the cache do not update it.
                if (!f.HasValue) LastUnplaced = m;
                _cache[key] = f;
                return f;
            }

            /// <summary>Extends the surface beyond its trimmed boundary along
            /// the tangent plane of the first placeable point found stepping
            /// from the closest boundary point away from the target; failing
            /// that, of a placeable point on widening rings around the
            /// boundary point.</summary>
            private SurfaceFrame? Extended(Vec2 m)
            {
                var boundary = _outline.ClosestBoundaryPoint(m, out double dist);
                // The unit vector points from the target toward the boundary, so probes walk
                // further into the face. When the target lies on the boundary, the vector is zero
                // and every probe repeats the boundary point.
                var unit = dist > 1e-9 ? (boundary - m) * (1.0 / dist) : new Vec2(0, 0);
                // With 61 probes spaced 0.02 apart, the walk reaches at most 1.2 past the boundary
                // point.
                var steps = 60;
                for (int k = 0; k <= steps; k++)
                {
                    var probe = boundary + unit * (0.02 * k);
                    var f = Frame(probe);
                    if (f.HasValue) return Extend(f.Value, m, probe);
                }
                // Widening rings around the boundary point: the placeable
                // point nearest the target is taken.
                for (double reach = 0.05; reach <= 6.5; reach *= 2)
                {
                    SurfaceFrame? best = null;
                    Vec2 bp = default;
                    double bd = double.MaxValue;
                    for (int k = 0; k < 16; k++)
                    {
                        double ang = k * Math.PI / 8;
                        var q = boundary + new Vec2(reach * Math.Cos(ang), reach * Math.Sin(ang));
                        double d = (q - m).Length;
                        // Points no closer than the current best are skipped before calling Frame,
                        // which saves surface evaluations.
                        if (d >= bd) continue;
                        var f = Frame(q);
                        if (f.HasValue) { best = f; bp = q; bd = d; }
                    }
                    if (best.HasValue) return Extend(best.Value, m, bp);
                }
                return null;
            }

            private static SurfaceFrame Extend(SurfaceFrame f, Vec2 m, Vec2 q)
            {
                // The second tangent axis is taken as Normal × X, and the parameter offset is laid
                // along X and this axis.
                var y = f.Normal.Cross(f.X);
                var d = m - q;
                return new SurfaceFrame
                {
                    Origin = f.Origin + (f.X * d.X + y * d.Y) * 0.001,
                    Normal = f.Normal,
                    X = f.X
                };
            }
        }

        /// <summary>Snaps points onto nearby border edges of a set of faces,
        /// using each edge's tessellation and, where it agrees, the edge's
        /// exact closest point.</summary>
        internal sealed class EdgeSnap
        {
            /// <summary>
            /// Snap reach: a point that misses an edge by up to 1 mm is pulled
            /// onto it.
            /// </summary>
            public const double Reach = 0.001;
            /// <summary>Tessellated points per edge, in metres, with their
            /// bounding box.</summary>
            private readonly List<(Edge edge, Vec3[] pts, Vec3 lo, Vec3 hi)> _edges = new List<(Edge, Vec3[], Vec3, Vec3)>();
            public int Snapped;
            public int Missed;
            public double MaxMove;

            public static EdgeSnap Build(IList<Face2> faces, bool between = false)
            {
                var s = new EdgeSnap();
                foreach (var f in faces)
                    foreach (var e in (f.GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                    {
                        // The faces of the set that the edge bounds. Edges shared
                        // by two of them are left to the sew; with between, only an
                        // edge that meets the same face on both sides is left out.
                        var faces2 = (e.GetTwoAdjacentFaces2() as object[] ?? new object[0])
                            .OfType<Face2>().ToList()
                            .Where(x => faces.Any(p => ReferenceEquals(p, x) || p.IsSame(x))).ToList();
                        // An edge is skipped when two of its faces are in the set. With between,
                        // it is kept when both sides are the same face.
                        if (faces2.Count >= 2 && !(between && faces2[0] != faces2[1] && !faces2[0].IsSame(faces2[1]))) continue;
                        var tess = WrapBuilder.EdgePoints(e, 0.5, Reach);
                        // Edges with fewer than two tessellation points are not added, since they
                        // have no segment to snap onto.
                        if (tess == null || tess.Count < 2) continue;
                        var pts = tess.Select(p => p * Reach).ToArray();
                        s._edges.Add((e, pts, new Vec3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                            new Vec3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z))));
                    }
                return s;
            }

            public int EdgeCount => _edges.Count;

            /// <summary>The closest point on the tessellation of an edge within
            /// Reach, replaced by the edge's exact closest point when the two
            /// lie within 5 µm; null if no edge is within Reach.</summary>
            public Vec3? Snap(Vec3 p)
            {
                // Distances are compared squared, so a point must lie strictly within Reach of a
                // segment to snap.
                double best = Reach * Reach;
                int bi = -1;
                Vec3 bestP = default;
                for (int i = 0; i < _edges.Count; i++)
                {
                    var (_, pts, lo, hi) = _edges[i];
                    // The bounding box, widened by Reach, rejects distant edges before the
                    // per-segment search.
                    if (p.X < lo.X - Reach || p.X > hi.X + Reach ||
                        p.Y < lo.Y - Reach || p.Y > hi.Y + Reach ||
                        p.Z < lo.Z - Reach || p.Z > hi.Z + Reach) continue;
                    for (int j = 0; j + 1 < pts.Length; j++)
                    {
                        var d = pts[j + 1] - pts[j];
                        double len2 = d.Dot(d);
                        // The projection is clamped to the segment. A segment with near-zero
                        // length snaps to its first point.
                        double t = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (p - pts[j]).Dot(d) / len2));
                        var c = pts[j] + d * t;
                        double dist2 = (p - c).Dot(p - c);
                        if (dist2 < best) { best = dist2; bi = i; bestP = c; }
                    }
                }
                if (bi < 0) { Missed++; return null; }
                var e = _edges[bi].edge;
                var cp = e.GetClosestPointOn(p.X, p.Y, p.Z) as double[];
                if (cp != null && cp.Length >= 3)
                {
                    var onModel = new Vec3(cp[0], cp[1], cp[2]);
                    // The exact point replaces the tessellated one only within 5 µm, so a far-off
                    // exact result cannot move the point onto another part of the edge.
                    if ((onModel - bestP).Length < 5e-6) bestP = onModel;
                }
                Snapped++;
                MaxMove = Math.Max(MaxMove, (bestP - p).Length);
                return bestP;
            }

            public string StatsText() =>
                $"exact edges: {Snapped:N0} point(s) put onto {_edges.Count} edge(s), moved up to {MaxMove * 1e6:0.#} µm" +
                (Missed > 0 ? $", {Missed} left (no edge within {Reach * 1e3:0.#} mm)" : "");
        }
    }
}
