/* Stand-in for the host's modeler, written from the add-in's callers, not from the host's code. It
   makes curves, surfaces, sheets, primitive solids, sewn bodies and swept solids from the add-in's
   data for real. Kernel operations a plain stand-in can't do for real answer plainly from their
   inputs, as each says: booleans of overlapping bodies keep both operands' faces (an intersection
   of two solids gives the smaller), imprinting leaves faces whole, extending a surface gives a copy. */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    /// <summary>
    /// Turns the add-in's packed arrays and its curve, surface and body objects into this stub's
    /// own CurveBase, SurfaceBase and BodyImpl types. Bodies are built from face specs through Topo
    /// and BodyImpl.Build, and the casts accept only those stub types. Tests such as Within work on
    /// tessellated faces and sampled points, so their answers hold only to a tolerance. BodyStreams
    /// keeps saved bodies in one static list that every caller shares.
    /// </summary>
    public sealed class Modeler : SolidWorks.Interop.sldworks.Modeler
    {
        static V Pt(object o) => V.Of(o);

        public object CreateBsplineCurve(object Props, object Knots, object CtrlPtCoords)
        {
            int[] h = Packed.Ints(Packed.Doubles(Props));
            int dim = h[0], order = h[1], n = h[2];
            var c = Packed.Doubles(CtrlPtCoords);
            return new SplineData { Dimension = dim, Order = order, ControlPointsCount = n, Knots = Packed.Doubles(Knots), Points = c }.ToCurve();
        }
        public object CreateLine(object RootPoint, object Direction) => new LineCurve(Pt(RootPoint), Pt(Direction));
        public object CreateArc(object Center, object Axis, double Radius, object StartPoint, object EndPoint)
        {
            V c = Pt(Center), s = Pt(StartPoint), e = Pt(EndPoint);
            var arc = new ArcCurve(c, Pt(Axis), s - c, Radius);
            double end = arc.Param(e);
            if (end <= 1e-9) end = 2 * Math.PI;
            return arc.Trim(0, end);
        }
        public object CreatePlanarSurface2(object RootPoint, object Normal, object RefDirection)
            => new PlaneSurf(Pt(RootPoint), Pt(Normal), RefDirection == null ? Pt(Normal).Perp : Pt(RefDirection));
        public object CreateSphericalSurface2(object Center, object Axis, object RefDirection, double Radius)
            => new SphereSurf(Pt(Center), Pt(Axis), Pt(RefDirection), Radius);
        public object CreateBsplineSurface(object Props, object UKnots, object VKnots, object CtrlPtCoords)
        {
            int[] h = Packed.Ints(Packed.Doubles(Props));
            double[] ku = Packed.Doubles(UKnots), kv = Packed.Doubles(VKnots), c = Packed.Doubles(CtrlPtCoords);
            int ou = h[0], ov = h[1], nu = ku.Length - ou, nv = kv.Length - ov, dim = h[6] >= 3 ? h[6] : 3;
            if (nu * nv * dim != c.Length) throw new ArgumentException("the control points do not match the knots");
            var net = new V[nu * nv]; double[] w = dim == 4 ? new double[nu * nv] : null;
            for (int f = 0; f < net.Length; f++) { net[f] = new V(c[f * dim], c[f * dim + 1], c[f * dim + 2]); if (w != null) w[f] = c[f * dim + 3]; }
            return new BSurf(ou, ov, ku, kv, nu, nv, net, w);
        }
        public object CreateRevolutionSurface(object ProfileCurve, object AxisPoint, object AxisDirection, object ProfileEndPtParams)
            => FuncSurf.Revolve((CurveBase)ProfileCurve, Pt(AxisPoint), Pt(AxisDirection));
        public object CreateOffsetSurface(object Surface, double Distance) => FuncSurf.Offset((SurfaceBase)Surface, Distance);
        public object CreateSheetFromSurface(object Surface, object UvRange)
        {
            var s = (SurfaceBase)Surface;
            var b = Packed.Doubles(UvRange) ?? new[] { s.U0, s.U1, s.V0, s.V1 };
            return BodyImpl.Build(1, new[] { Topo.Rect(s, b, true) });
        }
        public Body2 CreateSheetFromFaces(object Faces)
        {
            var faces = ((object[])Faces).Cast<FaceImpl>().ToList();
            return faces.Count == 0 ? null : BodyImpl.Build(1, faces.Select(f => BodyImpl.SpecOf(f)));
        }
        public Body2 CreateWireBody(object Curves, int Options)
        {
            var b = new BodyImpl { Kind = 2 };
            foreach (CurveBase c in (object[])Curves)
            {
                var e = new EdgeImpl { Body = b, C = c, A = b.VertexAt(c.P(c.Lo), 1e-9), B = b.VertexAt(c.P(c.Hi), 1e-9) };
                b.Edges.Add(e); e.A.Edges.Add(e); if (e.B != e.A) e.B.Edges.Add(e);
            }
            return b;
        }
        public Body2 CreateBodyFromBox3(object BoxDimArray)
        {
            // base centre, axis, width, length, height
            var d = Packed.Doubles(BoxDimArray);
            V c = new V(d[0], d[1], d[2]), z = new V(d[3], d[4], d[5]).Unit, x = z.Perp, y = z.Cross(x);
            return Topo.Box(c - x * (d[6] / 2) - y * (d[7] / 2), x * d[6], y * d[7], z * d[8]);
        }
        public object CreateBodyFromCyl(object CylDimArray)
        {
            var d = Packed.Doubles(CylDimArray);
            return Topo.Cone(new V(d[0], d[1], d[2]), new V(d[3], d[4], d[5]), d[6], d[6], d[7]);
        }
        public object CreateBodyFromCone(object ConeDimArray)
        {
            var d = Packed.Doubles(ConeDimArray);
            return Topo.Cone(new V(d[0], d[1], d[2]), new V(d[3], d[4], d[5]), d[6], d[7], d[8]);
        }
        public Body2 CreateExtrudedBody(Body2 Profile, MathVector Direction, double Depth)
        {
            V dir = ((MathVec)Direction).P.Unit;
            return Topo.Sweep((BodyImpl)Profile, f => p => dir, (f, u, v) => dir, 0, Depth);
        }
        public Body2 ThickenSheet(object Sheet, double Thickness, int Direction)
        {
            // side 1 along the faces' normals, side 2 against them, both: the thickness each way
            double a = Direction == 0 ? 0 : -Thickness, b = Direction == 1 ? 0 : Thickness;
            return Topo.Sweep((BodyImpl)Sheet, f =>
            {
                // the normal where a point of an edge lies on the face, found from the last one
                double hu = double.NaN, hv = 0;
                return p =>
                {
                    var (u, v) = double.IsNaN(hu) ? f.S.Closest(p, f.Uv()) : f.S.Near(p, hu, hv);
                    hu = u; hv = v;
                    return f.Normal(u, v);
                };
            }, (f, u, v) => f.Normal(u, v), a, b);
        }
        public object CreateBodiesFromSheets2(object SheetBodies, int Options, double Tolerance, ref int Error)
        {
            // Error is always set to 0 here and Options is not read, whereas SolidWorks reports a
            // failed sew through Error.
            Error = 0;
            var faces = ((object[])SheetBodies).Select(PartDocument.Unwrap).Cast<BodyImpl>().SelectMany(s => s.Faces).Select(f => BodyImpl.SpecOf(f)).ToList();
            var sewn = Topo.Sew(faces, Math.Max(Tolerance, 1e-7));
            return Topo.Components(sewn).Cast<object>().ToArray();
        }
        public bool ImprintingFaces(object TargetFaces, object ToolFaces, int Options, ref object TargetEdges, ref object ToolEdges, ref object TargetVertices, ref object ToolVertices)
        {
            // the stand-in does not imprint: the faces stay whole and no new edges are made
            TargetEdges = new object[0]; ToolEdges = new object[0]; TargetVertices = new object[0]; ToolVertices = new object[0];
            return true;
        }
        public bool DeleteFacesFromSheetBody(object Faces)
        {
            var gone = ((object[])Faces).Cast<FaceImpl>().ToList();
            foreach (var b in gone.Select(f => f.Body).Distinct().ToList())
            {
                var kept = b.Faces.Where(f => !gone.Contains(f)).Select(f => BodyImpl.SpecOf(f)).ToList();
                var rebuilt = BodyImpl.Build(1, kept);
                b.Faces = rebuilt.Faces; b.Edges = rebuilt.Edges; b.Verts = rebuilt.Verts; b.Kind = 1;
                foreach (var f in b.Faces) f.Body = b;
                foreach (var e in b.Edges) e.Body = b;
                foreach (var v in b.Verts) v.Body = b;
            }
            // This always returns true, whereas SolidWorks returns false when the faces cannot be
            // deleted.
            return true;
        }
        public bool ReplaceSurfaces(int NumFaces, object Faces, object Surfaces, object Senses, double Tolerance)
        {
            var faces = ((object[])Faces).Cast<FaceImpl>().ToArray();
            var surfaces = ((object[])Surfaces).Cast<SurfaceBase>().ToArray();
            var senses = Senses as int[];
            for (int i = 0; i < NumFaces; i++)
            {
                var f = faces[i];
                if (senses != null && senses[i] < 0) f.Sense = !f.Sense;
                f.S = surfaces[i];
                if (f.Natural && f.S is BSurf) f.UvBox = new[] { f.S.U0, f.S.U1, f.S.V0, f.S.V1 };
                else if (!f.Natural) f.UvBox = null;
                f.Moved();
            }
            // Tolerance is not read and the call always returns true, whereas SolidWorks returns
            // false when a replacement fails.
            return true;
        }
        public object Restore(object Stream) => BodyStreams.Restore(Stream);

        public object CreateBrepBody3(int Type, int NumTopology, object Topology, object EdgeTolerances, object VertexTolerances, object Points,
            object Curves, object PCurves, object PCurveSurfaces, object PCurveRanges, object Surfaces, int NumRelations,
            object Parents, object Children, object Senses, int Options)
        {
            // Type, Options, the edge and vertex tolerances, PCurves, PCurveSurfaces and
            // PCurveRanges are not read, though SolidWorks takes them as input. Edges come only
            // from the 3D curves, trimmed at their two vertex points. Face senses are worked out
            // again from the loops below, and whether the body is a solid is decided from the
            // edges rather than from Type.
            var topo = (int[])Topology; var pts = Packed.Doubles(Points);
            var curves = ((object[])Curves).Cast<CurveBase>().ToArray(); var surfs = ((object[])Surfaces).Cast<SurfaceBase>().ToArray();
            int[] par = (int[])Parents, chi = (int[])Children, sen = (int[])Senses;
            // the n-th vertex, edge and face entity take the n-th point, curve and surface
            var nth = new int[topo.Length]; var count = new Dictionary<int, int>();
            for (int i = 0; i < topo.Length; i++) { count.TryGetValue(topo[i], out int n); nth[i] = n; count[topo[i]] = n + 1; }
            var kids = new Dictionary<int, List<(int child, int sense)>>();
            for (int i = 0; i < NumRelations; i++)
            {
                if (!kids.TryGetValue(par[i], out var l)) kids[par[i]] = l = new List<(int, int)>();
                l.Add((chi[i], sen[i]));
            }
            List<(int child, int sense)> Kids(int i) => kids.TryGetValue(i, out var l) ? l : new List<(int, int)>();
            V VertexP(int i) => new V(pts[3 * nth[i]], pts[3 * nth[i] + 1], pts[3 * nth[i] + 2]);
            var specs = new List<FaceSpec>();
            for (int i = 0; i < topo.Length; i++)
            {
                if (topo[i] != 4) continue;   // swTopoFace
                var spec = new FaceSpec { S = surfs[nth[i]], Id = i };
                foreach (var (loop, _) in Kids(i))
                {
                    var pieces = new List<Piece>();
                    foreach (var (edge, sense) in Kids(loop))
                    {
                        var c = curves[nth[edge]];
                        var ends = Kids(edge).Where(k => topo[k.child] == 1).Select(k => VertexP(k.child)).ToList();
                        bool fwd = sense >= 0;
                        if (ends.Count == 2)
                        {
                            double t0 = c.Param(ends[0]), t1 = c.Param(ends[1]);
                            if (c.Periodic && t1 <= t0 + 1e-12) t1 += 2 * Math.PI;
                            if (t1 < t0) { var t = t0; t0 = t1; t1 = t; fwd = !fwd; }
                            c = c.Trim(t0, t1);
                        }
                        pieces.Add(new Piece { C = c, Fwd = fwd, Key = edge });
                    }
                    spec.Loops.Add(pieces);
                }
                specs.Add(spec);
            }
            var body = BodyImpl.Build(1, specs, 1e-8);
            // a face's normal follows its outer loop, run anticlockwise seen from the outside
            foreach (var f in body.Faces)
            {
                var uv = f.UvLoops();
                if (uv.Count > 0) f.Sense = Tess.Signed(uv.OrderByDescending(l => Math.Abs(Tess.Signed(l))).First()) > 0;
            }
            body.Kind = body.Edges.All(e => e.Co.Count == 2) ? 0 : 1;
            return body;
        }

        /// <summary>Booleans. Where one body lies wholly inside or wholly outside the other the result is exact
        /// (kept, dropped, kept apart, or a void); for bodies that cross each other the stand-in has no boolean
        /// kernel and keeps both operands' faces in one body (the tool's turned inward for a cut); an intersection
        /// of two solids is the smaller of them, which holds it (both operands' faces would reach as far as either does).</summary>
        public static object Boolean(BodyImpl target, BodyImpl[] tools, int op, out int error)
        {
            error = 0;
            const int Intersect = 15901, Cut = 15902, Add = 15903;
            var result = new List<BodyImpl> { target.Clone() };
            foreach (var tool in tools)
            {
                var next = new List<BodyImpl>();
                bool toolUsed = false;
                foreach (var t in result)
                {
                    // where each lies against the other: +1 inside (or on), -1 outside, 0 both
                    int tIn = tool.Kind == 0 ? Topo.Within(t, tool) : 0, toolIn = t.Kind == 0 ? Topo.Within(tool, t) : 0;
                    if (!Topo.BoxesMeet(t, tool)) tIn = toolIn = -1;
                    if (op == Intersect)
                    {
                        if (tIn == 1) next.Add(t);
                        else if (toolIn == 1) { next.Add(tool.Clone()); }
                        else if (tIn == -1 && toolIn == -1) { }
                        else if (t.Kind == 0 && tool.Kind == 0) next.Add(Size(tool) < Size(t) ? tool.Clone() : t);
                        else next.Add(Plain(t, tool, false));
                    }
                    else if (op == Cut)
                    {
                        if (tIn == 1) { }
                        else if (tIn == -1 && toolIn == -1) next.Add(t);
                        else next.Add(Plain(t, tool, true));
                    }
                    else if (op == Add)
                    {
                        if (toolIn == 1) next.Add(t);
                        else if (tIn == 1) { if (!toolUsed) next.Add(tool.Clone()); toolUsed = true; }
                        else if (tIn == -1 && toolIn == -1) { next.Add(t); if (!toolUsed) next.Add(tool.Clone()); toolUsed = true; }
                        else { next.Add(Plain(t, tool, false)); toolUsed = true; }
                    }
                    else next.Add(t);
                }
                result = next;
            }
            return result.Cast<object>().ToArray();
        }

        static double Size(BodyImpl b) { var x = b.Box(); return (x[3] - x[0]) * (x[4] - x[1]) * (x[5] - x[2]); }

        static BodyImpl Plain(BodyImpl target, BodyImpl tool, bool reverseTool)
        {
            var specs = target.Faces.Select(f => BodyImpl.SpecOf(f)).ToList();
            foreach (var f in tool.Faces) { var s = BodyImpl.SpecOf(f); if (reverseTool) s.Sense = !s.Sense; specs.Add(s); }
            var b = BodyImpl.Build(target.Kind, specs);
            // the faces are the same, so they keep their triangles (a tool's turned over are made again)
            var from = target.Faces.Concat(tool.Faces).ToList();
            for (int i = 0; i < b.Faces.Count; i++) if (i < target.Faces.Count || !reverseTool) b.Faces[i].mesh = from[i].mesh;
            return b;
        }

        /// <summary>Extending a surface needs a kernel; the stand-in gives the body back as a copy, not extended.</summary>
        public static object Extend(BodyImpl b, double distance) => b.Clone();
    }

    /// <summary>Building blocks of bodies: rectangles of surfaces, boxes, cones, sweeps, trimmed sheets, intersections.</summary>
    public static class Topo
    {
        /// <summary>The curve along a surface at a fixed parameter.</summary>
        public static CurveBase Iso(SurfaceBase s, bool alongU, double at, double lo, double hi)
        {
            if (s is PlaneSurf p)
                return alongU ? new LineCurve(p.P(0, at), p.X, lo, hi) : new LineCurve(p.P(at, 0), p.Y, lo, hi);
            if (s is CylSurf c)
                return alongU ? new ArcCurve(c.C + c.A * at, c.A, c.X, c.R, lo, hi) : new LineCurve(c.P(at, 0), c.A, lo, hi);
            return alongU ? new FuncCurve(t => s.P(t, at), lo, hi, 3006, x => t => s.Transformed(x).P(t, at))
                          : new FuncCurve(t => s.P(at, t), lo, hi, 3006, x => t => s.Transformed(x).P(at, t));
        }

        /// <summary>A face over the uv rectangle b of s, bounded by its four iso-curves (those of no length left out).</summary>
        public static FaceSpec Rect(SurfaceBase s, double[] b, bool sense)
        {
            var pieces = new List<Piece>
            {
                new Piece { C = Iso(s, true, b[2], b[0], b[1]) }, new Piece { C = Iso(s, false, b[1], b[2], b[3]) },
                new Piece { C = Iso(s, true, b[3], b[0], b[1]), Fwd = false }, new Piece { C = Iso(s, false, b[0], b[2], b[3]), Fwd = false }
            };
            pieces = pieces.Where(p => p.C.Length(p.C.Lo, p.C.Hi) > 1e-9).ToList();
            var f = new FaceSpec { S = s, Sense = sense, Box = b.ToArray(), Natural = true };
            if (pieces.Count > 0) f.Loops.Add(pieces);
            return f;
        }

        public static FaceSpec Quad(V corner, V du, V dv)
            => Rect(new PlaneSurf(corner, du.Cross(dv), du), new[] { 0, du.Len, 0, dv.Len }, true);

        public static BodyImpl Box(V o, V x, V y, V z)
            => BodyImpl.Build(0, new[]
            {
                Quad(o, y, x), Quad(o + z, x, y), Quad(o, x, z), Quad(o + y, z, x), Quad(o, z, y), Quad(o + x, y, z)
            });

        /// <summary>A cylinder (r0 == r1) or cone frustum standing on its base circle.</summary>
        public static BodyImpl Cone(V c, V axis, double r0, double r1, double h)
        {
            V a = axis.Unit, x = a.Perp, y = a.Cross(x);
            SurfaceBase side = r0 == r1 ? new CylSurf(c, a, x, r0)
                : (SurfaceBase)new FuncSurf((u, v) => c + a * v + (x * Math.Cos(u) + y * Math.Sin(u)) * (r0 + (r1 - r0) * v / h), 0, 2 * Math.PI, 0, h, 4003, true);
            var faces = new List<FaceSpec> { Rect(side, new[] { 0, 2 * Math.PI, 0, h }, true) };
            foreach (var (at, r, up) in new[] { (c, r0, false), (c + a * h, r1, true) })
            {
                if (r < 1e-12) continue;
                var f = new FaceSpec { S = new PlaneSurf(at, up ? a : -a, x), Sense = true };
                f.Loops.Add(new List<Piece> { new Piece { C = new ArcCurve(at, a, x, r) } });
                faces.Add(f);
            }
            return BodyImpl.Build(0, faces);
        }

        /// <summary>A solid swept from a sheet: the faces moved to offset a and to offset b along a direction
        /// (given at a point of an edge, or at a face's parameters), joined by ruled walls along the open edges.</summary>
        public static BodyImpl Sweep(BodyImpl sheet, Func<FaceImpl, Func<V, V>> dirAt, Func<FaceImpl, double, double, V> dirUv, double a, double b)
        {
            var dirs = sheet.Faces.ToDictionary(f => f, dirAt);
            var moved = new Dictionary<(EdgeImpl, FaceImpl, double), CurveBase>();
            CurveBase Moved(FaceImpl f, EdgeImpl e, double t)
            {
                if (t == 0) return e.C;
                if (moved.TryGetValue((e, f, t), out var m)) return m;
                var dir = dirs[f]; var c = e.C; var seen = new System.Collections.Concurrent.ConcurrentDictionary<double, V>();
                return moved[(e, f, t)] = new FuncCurve(s => seen.GetOrAdd(s, x => { lock (seen) return c.P(x) + dir(c.P(x)) * t; }), c.Lo, c.Hi, 3006);
            }
            var specs = new List<FaceSpec>();
            foreach (var f in sheet.Faces)
                foreach (var (t, sense) in new[] { (a, !f.Sense), (b, f.Sense) })
                {
                    SurfaceBase s = t == 0 ? f.S : new FuncSurf((u, v) => f.S.P(u, v) + dirUv(f, u, v) * t, f.S.U0, f.S.U1, f.S.V0, f.S.V1, 4008, f.S.PeriodicU);
                    specs.Add(new FaceSpec
                    {
                        S = s, Sense = sense, Box = f.UvBox, Natural = f.Natural, Tag = t == b ? f.Tag : null,
                        Loops = f.Loops.Select(l => l.Co.Select(c => new Piece { C = Moved(f, c.Edge, t), Fwd = c.Sense }).ToList()).ToList()
                    });
                }
            foreach (var e in sheet.OpenEdges)
            {
                var f = e.Co[0].Loop.Face;
                CurveBase lo = Moved(f, e, a), hi = Moved(f, e, b);
                var wall = FuncSurf.Ruled(lo, hi);
                var loop = new List<Piece> { new Piece { C = lo } };
                V l1 = lo.P(lo.Hi), h1 = hi.P(hi.Hi), l0 = lo.P(lo.Lo), h0 = hi.P(hi.Lo);
                if ((h1 - l1).Len > 1e-12) loop.Add(new Piece { C = new LineCurve(l1, h1 - l1, 0, (h1 - l1).Len) });
                loop.Add(new Piece { C = hi, Fwd = false });
                if ((h0 - l0).Len > 1e-12) loop.Add(new Piece { C = new LineCurve(l0, h0 - l0, 0, (h0 - l0).Len), Fwd = false });
                specs.Add(new FaceSpec { S = wall, Sense = e.Co[0].Sense, Box = new[] { lo.Lo, lo.Hi, 0, 1.0 }, Natural = true, Loops = { loop } });
            }
            return BodyImpl.Build(0, specs, 1e-7);
        }

        /// <summary>A sheet on s bounded by the given curves, chained end to end into loops.</summary>
        public static BodyImpl TrimmedSheet(SurfaceBase s, List<CurveBase> curves)
        {
            var left = curves.ToList(); var loops = new List<List<Piece>>();
            while (left.Count > 0)
            {
                var loop = new List<Piece> { new Piece { C = left[0] } }; left.RemoveAt(0);
                while (left.Count > 0 && (loop[0].Start - loop[loop.Count - 1].End).Len > 1e-6)
                {
                    V end = loop[loop.Count - 1].End;
                    int i = Enumerable.Range(0, left.Count).OrderBy(k => Math.Min((left[k].P(left[k].Lo) - end).Len, (left[k].P(left[k].Hi) - end).Len)).First();
                    var c = left[i]; left.RemoveAt(i);
                    loop.Add(new Piece { C = c, Fwd = (c.P(c.Lo) - end).Len <= (c.P(c.Hi) - end).Len });
                }
                loops.Add(loop);
            }
            var spec = new FaceSpec { S = s, Sense = true, Loops = loops };
            var body = BodyImpl.Build(1, new[] { spec }, 1e-6);
            foreach (var f in body.Faces) f.Uv();
            return body;
        }

        public static bool BoxesMeet(BodyImpl a, BodyImpl b)
        {
            double[] p = a.Box(), q = b.Box();
            for (int i = 0; i < 3; i++) if (q[i] > p[i + 3] + 1e-9 || q[i + 3] < p[i] - 1e-9) return false;
            return true;
        }

        /// <summary>Where body a lies against the solid s: +1 wholly inside (or on its boundary), -1 wholly outside, 0 both.</summary>
        public static int Within(BodyImpl a, BodyImpl s)
        {
            var tris = new List<(V, V, V)>(); double size = 0;
            foreach (var f in s.Faces) { var m = f.Mesh(); for (int i = 0; i < m.T.Count; i += 3) tris.Add((m.P[m.T[i]], m.P[m.T[i + 1]], m.P[m.T[i + 2]])); }
            var box = s.Box(); size = new V(box[3] - box[0], box[4] - box[1], box[5] - box[2]).Len;
            double tol = Math.Max(1e-6, size * 1e-3);
            var pts = a.Faces.SelectMany(f => f.Mesh().P).Concat(a.Edges.Select(e => e.Mid)).Concat(a.Verts.Select(v => v.P)).ToList();
            bool sawIn = false, sawOut = false;
            // a nearly upright ray, and the triangles in cells over x-y: a point meets only those near its ray
            V dir = new V(0.0013, 0.0021, 1).Unit;
            double pad = tol + 0.0025 * (box[5] - box[2]);
            // the cells cover only the part of s's box over which a's points lie: other triangles meet none of their rays
            double x0 = box[0], x1 = box[3], y0 = box[1], y1 = box[4];
            if (pts.Count > 0) { x0 = Math.Max(x0, pts.Min(p => p.X)); x1 = Math.Min(x1, pts.Max(p => p.X)); y0 = Math.Max(y0, pts.Min(p => p.Y)); y1 = Math.Min(y1, pts.Max(p => p.Y)); }
            tris = tris.Where(t => Math.Max(t.Item1.X, Math.Max(t.Item2.X, t.Item3.X)) >= x0 - pad && Math.Min(t.Item1.X, Math.Min(t.Item2.X, t.Item3.X)) <= x1 + pad
                && Math.Max(t.Item1.Y, Math.Max(t.Item2.Y, t.Item3.Y)) >= y0 - pad && Math.Min(t.Item1.Y, Math.Min(t.Item2.Y, t.Item3.Y)) <= y1 + pad).ToList();
            int n = Math.Max(1, Math.Min(64, (int)Math.Sqrt(tris.Count / 8.0)));
            double cx = (x1 - x0 + 2 * pad) / n, cy = (y1 - y0 + 2 * pad) / n;
            int Cell(double v, double lo, double c) => Math.Max(0, Math.Min(n - 1, (int)((v - lo + pad) / Math.Max(c, 1e-12))));
            var cells = new List<(V, V, V)>[n * n];
            foreach (var t in tris)
                for (int i = Cell(Math.Min(t.Item1.X, Math.Min(t.Item2.X, t.Item3.X)) - pad, x0, cx); i <= Cell(Math.Max(t.Item1.X, Math.Max(t.Item2.X, t.Item3.X)) + pad, x0, cx); i++)
                    for (int j = Cell(Math.Min(t.Item1.Y, Math.Min(t.Item2.Y, t.Item3.Y)) - pad, y0, cy); j <= Cell(Math.Max(t.Item1.Y, Math.Max(t.Item2.Y, t.Item3.Y)) + pad, y0, cy); j++)
                        (cells[i * n + j] ??= new List<(V, V, V)>()).Add(t);
            foreach (var p in pts)
            {
                if (p.X < box[0] - tol || p.X > box[3] + tol || p.Y < box[1] - tol || p.Y > box[4] + tol || p.Z < box[2] - tol || p.Z > box[5] + tol) { sawOut = true; continue; }
                var near = cells[Cell(p.X, x0, cx) * n + Cell(p.Y, y0, cy)] ?? new List<(V, V, V)>();
                if (near.Any(t => Dist(p, t) <= tol)) continue;      // on the boundary
                int hits = near.Count(t => Ray(p, dir, t));
                if (hits % 2 == 1) sawIn = true; else sawOut = true;
                if (sawIn && sawOut) return 0;
            }
            return sawOut ? -1 : 1;
        }
        static bool Ray(V o, V d, (V a, V b, V c) t)
        {
            V e1 = t.b - t.a, e2 = t.c - t.a, h = d.Cross(e2); double det = e1.Dot(h);
            if (Math.Abs(det) < 1e-30) return false;
            V s = o - t.a; double u = s.Dot(h) / det; if (u < 0 || u > 1) return false;
            V q = s.Cross(e1); double v = d.Dot(q) / det; if (v < 0 || u + v > 1) return false;
            return e2.Dot(q) / det > 0;
        }
        static double Dist(V p, (V a, V b, V c) t)
        {
            // the distance from p to the triangle: to its plane when p projects inside, else to its sides
            V n = (t.b - t.a).Cross(t.c - t.a); double nl = n.Len;
            if (nl < 1e-30) return double.MaxValue;
            n = n / nl; double h = (p - t.a).Dot(n); V q = p - n * h;
            bool inside = (t.b - t.a).Cross(q - t.a).Dot(n) >= 0 && (t.c - t.b).Cross(q - t.b).Dot(n) >= 0 && (t.a - t.c).Cross(q - t.c).Dot(n) >= 0;
            if (inside) return Math.Abs(h);
            double Seg(V a, V b) { V ab = b - a; double k = Math.Max(0, Math.Min(1, (p - a).Dot(ab) / Math.Max(ab.Dot(ab), 1e-300))); return (a + ab * k - p).Len; }
            return Math.Min(Seg(t.a, t.b), Math.Min(Seg(t.b, t.c), Seg(t.c, t.a)));
        }

        /// <summary>A point near both surfaces moved onto where they meet (projected on each in turn).</summary>
        static V Onto(SurfaceBase a, SurfaceBase b, V p)
        {
            for (int i = 0; i < 30; i++)
            {
                var (u, v) = a.Closest(p); V q = a.P(u, v);
                var (s, t) = b.Closest(q); V r = b.P(s, t);
                V np = (q + r) / 2;
                bool done = (np - p).Len < 1e-13; p = np;
                if (done) break;
            }
            return p;
        }

        /// <summary>Sews faces along their open edges: an open edge that other open edges' vertices lie on is
        /// split there, so edges meet end to end and are shared.</summary>
        public static BodyImpl Sew(List<FaceSpec> specs, double tol)
        {
            var b = BodyImpl.Build(1, specs, tol);
            for (int round = 0; round < 3; round++)
            {
                var open = b.OpenEdges.ToList();
                var verts = open.SelectMany(e => new[] { e.A, e.B }).Distinct().ToList();
                var cuts = new Dictionary<EdgeImpl, List<double>>();
                foreach (var e in open)
                {
                    var pts = e.C.Samples(e.C.Lo, e.C.Hi, tol, 4).Select(e.C.P).ToList();
                    double x0 = pts.Min(p => p.X) - tol, x1 = pts.Max(p => p.X) + tol, y0 = pts.Min(p => p.Y) - tol, y1 = pts.Max(p => p.Y) + tol, z0 = pts.Min(p => p.Z) - tol, z1 = pts.Max(p => p.Z) + tol;
                    foreach (var v in verts)
                    {
                        if (v == e.A || v == e.B || v.P.X < x0 || v.P.X > x1 || v.P.Y < y0 || v.P.Y > y1 || v.P.Z < z0 || v.P.Z > z1) continue;
                        double t = e.C.Param(v.P), eps = (e.C.Hi - e.C.Lo) * 1e-6;
                        if (t <= e.C.Lo + eps || t >= e.C.Hi - eps || (e.C.P(t) - v.P).Len > tol) continue;
                        if (!cuts.TryGetValue(e, out var l)) cuts[e] = l = new List<double>();
                        l.Add(t);
                    }
                }
                if (cuts.Count == 0) break;
                var next = b.Faces.Select(f => BodyImpl.SpecOf(f)).ToList();
                for (int i = 0; i < b.Faces.Count; i++)
                    for (int k = 0; k < b.Faces[i].Loops.Count; k++)
                    {
                        var loop = new List<Piece>();
                        foreach (var c in b.Faces[i].Loops[k].Co)
                        {
                            if (!cuts.TryGetValue(c.Edge, out var ts)) { loop.Add(new Piece { C = c.Edge.C, Fwd = c.Sense, Tag = c.Edge.Tag }); continue; }
                            var at = new[] { c.Edge.C.Lo }.Concat(ts.OrderBy(t => t)).Concat(new[] { c.Edge.C.Hi }).ToList();
                            var parts = Enumerable.Range(0, at.Count - 1).Where(j => at[j + 1] > at[j]).Select(j => new Piece { C = c.Edge.C.Trim(at[j], at[j + 1]), Fwd = c.Sense, Tag = c.Edge.Tag }).ToList();
                            if (!c.Sense) parts.Reverse();
                            loop.AddRange(parts);
                        }
                        next[i].Loops[k] = loop;
                    }
                b = BodyImpl.Build(1, next, tol);
            }
            return b;
        }

        /// <summary>The connected pieces of a body, each a body of its own (solid when closed).</summary>
        public static List<BodyImpl> Components(BodyImpl b)
        {
            var group = b.Faces.ToDictionary(f => f, f => f);
            FaceImpl Root(FaceImpl f) { while (group[f] != f) f = group[f] = group[group[f]]; return f; }
            foreach (var e in b.Edges) { var fs = e.Faces.ToList(); for (int i = 1; i < fs.Count; i++) group[Root(fs[i])] = Root(fs[0]); }
            var parts = b.Faces.GroupBy(Root).ToList();
            if (parts.Count == 1) { b.Kind = b.Edges.All(e => e.Co.Count == 2) ? 0 : 1; return new List<BodyImpl> { b }; }
            return parts.Select(g =>
            {
                var p = BodyImpl.Build(1, g.Select(f => BodyImpl.SpecOf(f)));
                p.Kind = p.Edges.All(e => e.Co.Count == 2) ? 0 : 1;
                return p;
            }).ToList();
        }

        /// <summary>Where two surfaces meet: the zero set of b's signed distance to a over b's domain, traced on a grid and refined onto both.</summary>
        public static List<CurveBase> Intersect(SurfaceBase a, SurfaceBase b)
        {
            if (a is PlaneSurf pa && b is PlaneSurf pb)
            {
                V d = pa.N.Cross(pb.N);
                if (d.Len < 1e-12) return new List<CurveBase>();
                // the point on both planes nearest a's origin
                V n1 = pa.N, n2 = pb.N; double d1 = n1.Dot(pa.O), d2 = n2.Dot(pb.O);
                V p = (n2 * d1 - n1 * d2).Cross(d) / d.Dot(d);
                return new List<CurveBase> { new LineCurve(p, d) };
            }
            if (b is PlaneSurf && !(a is PlaneSurf)) { var t = a; a = b; b = t; }
            int n = 48;
            double Dist(double u, double v) { V p = b.P(u, v); var (su, sv) = a.Closest(p); return (p - a.P(su, sv)).Dot(a.Normal(su, sv)); }
            var grid = new double[n + 1, n + 1];
            double U(int i) => b.U0 + (b.U1 - b.U0) * i / n;
            double W(int j) => b.V0 + (b.V1 - b.V0) * j / n;
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++) grid[i, j] = Dist(U(i), W(j));
            // crossing points on grid lines, joined cell by cell
            var segs = new List<(V, V)>();
            for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
            {
                var hits = new List<V>();
                void Edge(int i0, int j0, int i1, int j1)
                {
                    double g0 = grid[i0, j0], g1 = grid[i1, j1];
                    if ((g0 < 0) == (g1 < 0)) return;
                    double s = g0 / (g0 - g1);
                    hits.Add(Onto(a, b, b.P(U(i0) + (U(i1) - U(i0)) * s, W(j0) + (W(j1) - W(j0)) * s)));
                }
                Edge(i, j, i + 1, j); Edge(i + 1, j, i + 1, j + 1); Edge(i + 1, j + 1, i, j + 1); Edge(i, j + 1, i, j);
                if (hits.Count >= 2) segs.Add((hits[0], hits[1]));
                if (hits.Count == 4) segs.Add((hits[2], hits[3]));
            }
            var result = new List<CurveBase>();
            while (segs.Count > 0)
            {
                var chain = new List<V> { segs[0].Item1, segs[0].Item2 }; segs.RemoveAt(0);
                for (bool grown = true; grown;)
                {
                    grown = false;
                    for (int k = 0; k < segs.Count; k++)
                    {
                        var (p, q) = segs[k];
                        if ((p - chain[chain.Count - 1]).Len < 1e-12) chain.Add(q);
                        else if ((q - chain[chain.Count - 1]).Len < 1e-12) chain.Add(p);
                        else if ((p - chain[0]).Len < 1e-12) chain.Insert(0, q);
                        else if ((q - chain[0]).Len < 1e-12) chain.Insert(0, p);
                        else continue;
                        segs.RemoveAt(k); grown = true; break;
                    }
                }
                var pts = chain.Where((p, i) => i == 0 || (p - chain[i - 1]).Len > 1e-9).ToList();
                if (pts.Count < 2) continue;
                var (knots, ctrl) = Nurbs.Interpolate(pts);
                result.Add(new BCurve(Math.Min(4, pts.Count), knots, ctrl, null));
            }
            return result;
        }
    }

    /// <summary>Bodies saved to and restored from a stream: the stream holds a handle to the saved copy, valid in this process.</summary>
    public static class BodyStreams
    {
        /// <summary>
        /// The stream gets only a 4-byte index into this list, and nothing is ever removed from it.
        /// A restore therefore works only in the same process, unlike SolidWorks, which writes the
        /// body's own data into the stream.
        /// </summary>
        static readonly List<BodyImpl> saved = new List<BodyImpl>();
        public static void Save(BodyImpl b, object stream)
        {
            int id; lock (saved) { saved.Add(b.Clone()); id = saved.Count - 1; }
            var bytes = BitConverter.GetBytes(id);
            if (stream is System.Runtime.InteropServices.ComTypes.IStream s) s.Write(bytes, bytes.Length, IntPtr.Zero);
            else if (stream is System.IO.Stream st) st.Write(bytes, 0, bytes.Length);
            else throw new ArgumentException("not a stream");
        }
        public static object Restore(object stream)
        {
            var bytes = new byte[4];
            if (stream is System.Runtime.InteropServices.ComTypes.IStream s) s.Read(bytes, 4, IntPtr.Zero);
            else if (stream is System.IO.Stream st) st.Read(bytes, 0, 4);
            else return null;
            int id = BitConverter.ToInt32(bytes, 0);
            lock (saved) { return id >= 0 && id < saved.Count ? saved[id].Clone() : null; }
        }
    }
}
