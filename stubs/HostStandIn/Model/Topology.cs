/* Stand-in for the host's bodies and their topology (body, face, loop, coedge, edge, vertex), written
   from the add-in's callers, not from the host's code. Bodies are built from faces bounded by loops
   of curves; coincident vertices and edges are shared, so sheets sew into shells and solids. */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    /// <summary>One piece of a loop: a bounded curve run forwards or backwards, with the edge name it carries.</summary>
    public sealed class Piece
    {
        public CurveBase C; public bool Fwd = true; public string Tag; public object Key;
        public V Start => Fwd ? C.P(C.Lo) : C.P(C.Hi);
        public V End => Fwd ? C.P(C.Hi) : C.P(C.Lo);
    }

    /// <summary>A face to build: surface, sense, loops (first the outer), its uv box and names.</summary>
    public sealed class FaceSpec
    {
        public SurfaceBase S; public bool Sense = true; public List<List<Piece>> Loops = new List<List<Piece>>();
        public double[] Box; public bool Natural; public int Id; public string Tag; public int U1, U2; public double[] Material;
    }

    public sealed class BodyImpl : Body2
    {
        public int Kind;                                  // 0 solid, 1 sheet, 2 wire
        public List<FaceImpl> Faces = new List<FaceImpl>();
        public List<EdgeImpl> Edges = new List<EdgeImpl>();
        public List<VertexImpl> Verts = new List<VertexImpl>();
        public string Key;                                // the body's stable name in its part (null for a temporary body)
        public PartDocument Doc;                          // the part it belongs to, or displays in
        public bool Hidden, Shown;
        public string Name { get; set; } = "";
        public object MaterialPropertyValues2 { get; set; }
        public PartDocument Part => Doc ?? PartDocument.Current;

        // ---- building ----
        public static BodyImpl Build(int kind, IEnumerable<FaceSpec> specs, double tol = 1e-7)
        {
            var b = new BodyImpl { Kind = kind };
            foreach (var s in specs)
            {
                var f = new FaceImpl { Body = b, S = s.S, Sense = s.Sense, Id = s.Id, Tag = s.Tag, User1 = s.U1, User2 = s.U2, UvBox = s.Box, Natural = s.Natural, Material = s.Material };
                b.Faces.Add(f);
                foreach (var pieces in s.Loops)
                {
                    var l = new LoopImpl { Face = f };
                    f.Loops.Add(l);
                    foreach (var p in pieces) b.Attach(l, p, tol);
                }
                if (f.Loops.Count > 1) f.Loops[0].Outer = true; else if (f.Loops.Count == 1) f.Loops[0].Outer = true;
            }
            return b;
        }

        Dictionary<(long, long, long), List<VertexImpl>> grid; double cell; Dictionary<object, EdgeImpl> byKey;
        /// <summary>The vertex at p (within tol), made when there is none; found through a grid of cells.</summary>
        public VertexImpl VertexAt(V p, double tol)
        {
            (long, long, long) Key(V q, int dx = 0, int dy = 0, int dz = 0) => ((long)Math.Floor(q.X / cell) + dx, (long)Math.Floor(q.Y / cell) + dy, (long)Math.Floor(q.Z / cell) + dz);
            if (grid == null || cell != Math.Max(tol, 1e-12) * 2)
            {
                cell = Math.Max(tol, 1e-12) * 2; grid = new Dictionary<(long, long, long), List<VertexImpl>>();
                foreach (var x in Verts) { var k = Key(x.P); if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<VertexImpl>(); l.Add(x); }
            }
            for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                if (grid.TryGetValue(Key(p, dx, dy, dz), out var near))
                    foreach (var x in near) if ((x.P - p).Len <= tol) return x;
            var v = new VertexImpl { P = p, Body = this };
            Verts.Add(v);
            var key = Key(p); if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<VertexImpl>(); list.Add(v);
            return v;
        }

        /// <summary>Adds a coedge for the piece to the loop, sharing an edge already there when it runs the same way.</summary>
        public void Attach(LoopImpl loop, Piece p, double tol)
        {
            var a = VertexAt(p.C.P(p.C.Lo), tol); var z = VertexAt(p.C.P(p.C.Hi), tol);
            V mid = p.C.P((p.C.Lo + p.C.Hi) / 2);
            double mtol = Math.Max(tol * 100, 1e-6);
            var e = p.Key != null ? (byKey != null && byKey.TryGetValue(p.Key, out var k) ? k : null)
                : a.Edges.FirstOrDefault(x => x.Key == null && ((x.A == a && x.B == z) || (x.A == z && x.B == a)) && (x.Mid - mid).Len <= mtol && x.Co.Count < 2);
            bool sense = p.Fwd;
            if (e == null)
            {
                e = new EdgeImpl { Body = this, C = p.C, A = a, B = z, Tag = p.Tag, Key = p.Key };
                if (p.Key != null) (byKey = byKey ?? new Dictionary<object, EdgeImpl>())[p.Key] = e;
                Edges.Add(e); a.Edges.Add(e); if (z != a) z.Edges.Add(e);
            }
            else
            {
                // the shared edge keeps its own direction; this use runs along it or against it
                bool same = e.A == a && (a != z || (e.C.D(e.C.Lo, 1).Dot(p.C.D(p.C.Lo, 1)) > 0));
                sense = same ? p.Fwd : !p.Fwd;
                if (e.Tag == null) e.Tag = p.Tag;
            }
            var co = new CoEdgeImpl { Edge = e, Sense = sense, Loop = loop };
            e.Co.Add(co); loop.Co.Add(co);
        }

        /// <summary>The faces as specs (for sewing and copying faces into new bodies).</summary>
        public static FaceSpec SpecOf(FaceImpl f, Xf x = null) => new FaceSpec
        {
            S = x == null ? f.S : f.S.Transformed(x), Sense = f.Sense, Box = f.UvBox, Natural = f.Natural, Id = f.Id, Tag = f.Tag, U1 = f.User1, U2 = f.User2, Material = f.Material,
            Loops = f.Loops.Select(l => l.Co.Select(c => new Piece { C = x == null ? c.Edge.C : c.Edge.C.Transformed(x), Fwd = c.Sense, Tag = c.Edge.Tag }).ToList()).ToList()
        };

        public BodyImpl Clone(Xf x = null)
        {
            var b = new BodyImpl { Kind = Kind, Name = Name, MaterialPropertyValues2 = MaterialPropertyValues2 };
            var vm = Verts.ToDictionary(v => v, v => new VertexImpl { P = x == null ? v.P : x.Point(v.P), Body = b });
            b.Verts.AddRange(vm.Values);
            var em = Edges.ToDictionary(e => e, e => new EdgeImpl { Body = b, C = x == null ? e.C : e.C.Transformed(x), A = vm[e.A], B = vm[e.B], Tag = e.Tag, User1 = e.User1, User2 = e.User2 });
            var fm = new Dictionary<FaceImpl, FaceImpl>();
            foreach (var kv in em) { kv.Value.A.Edges.Add(kv.Value); if (kv.Value.B != kv.Value.A) kv.Value.B.Edges.Add(kv.Value); }
            b.Edges.AddRange(em.Values);
            foreach (var f in Faces)
            {
                var g = new FaceImpl { Body = b, S = x == null ? f.S : f.S.Transformed(x), Sense = f.Sense, Id = f.Id, Tag = f.Tag, User1 = f.User1, User2 = f.User2, UvBox = f.UvBox, Natural = f.Natural, Material = f.Material, mesh = x == null ? f.mesh : null };
                if (x != null && x.S != 1 && g.UvBox != null && f.S is PlaneSurf) g.UvBox = g.UvBox.Select(d => d * x.S).ToArray();
                g.Pending = f.Pending.Select(e => em[e]).ToList(); foreach (var e in g.Pending) e.On = g;
                foreach (var l in f.Loops)
                {
                    var m = new LoopImpl { Face = g, Outer = l.Outer };
                    foreach (var c in l.Co) { var n = new CoEdgeImpl { Edge = em[c.Edge], Sense = c.Sense, Loop = m }; m.Co.Add(n); n.Edge.Co.Add(n); }
                    g.Loops.Add(m);
                }
                b.Faces.Add(g);
            }
            return b;
        }

        /// <summary>Faces lying on the boundary (edges used once): the open edges of a sheet.</summary>
        public IEnumerable<EdgeImpl> OpenEdges => Edges.Where(e => e.Co.Count == 1);

        // ---- measuring ----
        public IEnumerable<V> Points() => Faces.SelectMany(f => f.Mesh().P).Concat(Edges.SelectMany(e => e.C.Samples(e.C.Lo, e.C.Hi, 1e-5).Select(e.C.P))).Concat(Verts.Select(v => v.P));
        public double[] Box()
        {
            var pts = Points().ToList();
            if (pts.Count == 0) return new double[6];
            return new[] { pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z), pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z) };
        }

        /// <summary>Faults of the topology: edges not used twice in a solid, loops that do not close, faces without loops.</summary>
        public List<(object entity, int code)> Faults()
        {
            var r = new List<(object, int)>();
            foreach (var e in Edges.Where(x => x.On == null))
                if (e.Co.Count == 0 && Kind != 2 || e.Co.Count > 2 || (Kind == 0 && e.Co.Count != 2)) r.Add((e, 5));
            foreach (var f in Faces)
            {
                if (f.Loops.Count == 0 && !f.Closed) r.Add((f, 3));
                foreach (var l in f.Loops)
                    for (int i = 0; i < l.Co.Count; i++)
                        if (l.Co[i].End != l.Co[(i + 1) % l.Co.Count].Start) { r.Add((f, 4)); break; }
            }
            return r;
        }

        // ---- the interface ----
        public FaultEntity Check3 => new Faults(Faults());
        public new int GetType() => Kind;
        public object Copy() => Clone();
        /// <summary>
        /// CopyAttributes is ignored in this stub. The clone never carries attributes, where
        /// SolidWorks copies them when the flag is true. The clone also drops the stable Key, the
        /// Doc and the Hidden and Shown flags.
        /// </summary>
        public object Copy2(bool CopyAttributes) => Clone();
        public object GetFaces() => Faces.Count == 0 ? null : Faces.Cast<object>().ToArray();
        public int GetFaceCount() => Faces.Count;
        public object GetEdges() => Edges.Count == 0 ? null : Edges.Cast<object>().ToArray();
        public int GetEdgeCount() => Edges.Count;
        public int GetVertexCount() => Verts.Count;
        public object GetBodyBox() => Box();
        public int Check2() => Faults().Count;
        public object Operations2(int OperationType, Body2 ToolBody, out int ErrorCode)
            => Modeler.Boolean(this, new[] { (BodyImpl)ToolBody }, OperationType, out ErrorCode);
        /// <summary>
        /// This stub ignores NumMaps, FaceMapsOut, FaceIdsOut and Tolerance, so no face maps are
        /// filled in. SolidWorks uses them to match faces between the input and result bodies. The
        /// call runs the same Boolean as Operations2.
        /// </summary>
        public object MatchedBoolean4(int OperationType, object ToolBodies, int NumMaps, object FaceMapsOut, object FaceIdsOut, double Tolerance, ref int Error)
            => Modeler.Boolean(this, ((object[])ToolBodies).Cast<BodyImpl>().ToArray(), OperationType, out Error);
        public object GetMassProperties(double Density)
        {
            // by the divergence theorem over the faces' triangles: volume, centroid, area
            double vol = 0, area = 0; V c = new V();
            foreach (var f in Faces)
            {
                var m = f.Mesh();
                for (int i = 0; i < m.T.Count; i += 3)
                {
                    V a = m.P[m.T[i]], b = m.P[m.T[i + 1]], d = m.P[m.T[i + 2]];
                    area += (b - a).Cross(d - a).Len / 2;
                    double v6 = a.Dot(b.Cross(d)) / 6;
                    vol += v6; c += (a + b + d) * (v6 / 4);
                }
            }
            if (Kind != 0) { vol = 0; c = new V(); }
            else if (Math.Abs(vol) > 1e-30) c = c / vol;
            double[] box = Box();
            if (Kind != 0) c = new V((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2);
            // The six moment-of-inertia slots are fixed at zero in this stub, where SolidWorks
            // fills them with computed values. For sheet and wire bodies this stub also reports
            // zero volume and takes the centre of the bounding box as the centre of mass.
            return new[] { c.X, c.Y, c.Z, Math.Abs(vol), area, Math.Abs(vol) * Density, 0, 0, 0, 0, 0, 0 };
        }
        public void ApplyTransform(MathTransform Xform)
        {
            var x = ((MathXf)Xform).X;
            var moved = Clone(x);
            Faces = moved.Faces; Edges = moved.Edges; Verts = moved.Verts; grid = null;
            foreach (var f in Faces) f.Body = this;
            foreach (var e in Edges) e.Body = this;
            foreach (var v in Verts) v.Body = this;
        }
        /// <summary>
        /// This stub ignores the Edges, ExtendRadially, Type, Faces and Reserved arguments and
        /// extends the whole body by Distance. SolidWorks extends only the listed edges or faces,
        /// in the way Type asks for.
        /// </summary>
        public object ExtendSurface(object Edges, bool ExtendRadially, int Type, double Distance, object Faces, object Reserved)
            => Modeler.Extend(this, Distance);
        /// <summary>
        /// Color and Option are ignored in this stub, where SolidWorks uses them to colour and
        /// style the temporary body. Only the part link, the Shown flag and the part's temporary
        /// display list change.
        /// </summary>
        public bool Display3(object Part, int Color, int Option)
        {
            Doc = Doc ?? Part as PartDocument; Shown = true;
            (Part as PartDocument)?.ShowTemp(this, true);
            return true;
        }
        public void Hide(object Part) { Shown = false; (Part as PartDocument)?.ShowTemp(this, false); }
        public void HideBody(bool HideBody) => Hidden = HideBody;
        public bool Select2(bool Append, SelectData Data) => Part?.Select(this, Append, Data) ?? false;
        public object GetTessellation(object FaceList) => new BodyTess(this, (FaceList as object[])?.Cast<FaceImpl>());
        public void Save(object Stream) => BodyStreams.Save(this, Stream);
        public override string ToString() => $"body {Name} ({Faces.Count} faces)";
    }

    public sealed class FaceImpl : Face2, Entity
    {
        public BodyImpl Body; public SurfaceBase S; public bool Sense = true;
        public List<LoopImpl> Loops = new List<LoopImpl>();
        public int Id, User1, User2; public string Tag; public double[] UvBox, Material; public bool Natural;
        internal Mesh mesh;
        /// <summary>A face with no boundary (a whole closed surface).</summary>
        public bool Closed => Loops.Count == 0;
        public V Normal(double u, double v) => Sense ? S.Normal(u, v) : -S.Normal(u, v);

        public double[] Uv() => UvBox ?? (UvBox = Tess.UvBounds(this));
        public Mesh Mesh() => mesh ?? (mesh = Tess.Of(this));

        public (V p, double u, double v) Closest(V p)
        {
            var (u, v) = S.Closest(p, Uv());
            if (Natural || Loops.Count == 0) return (S.P(u, v), u, v);
            if (Tess.Inside(UvLoops(), u, v)) return (S.P(u, v), u, v);
            // outside the trim: the nearest boundary point
            V best = S.P(u, v); double bd = double.MaxValue;
            foreach (var e in Loops.SelectMany(l => l.Co).Select(c => c.Edge).Distinct())
            {
                V q = e.C.P(e.C.Param(p));
                if ((q - p).Len < bd) { bd = (q - p).Len; best = q; }
            }
            (u, v) = S.Closest(best, Uv());
            return (best, u, v);
        }

        // ---- the interface ----
        object IFace2.Normal { get { if (!(S is PlaneSurf pl)) return new double[3]; return (Sense ? pl.N : -pl.N).A; } }
        public Body2 GetBody() => Body;
        public object GetSurface() => S;
        public object CreatePlanarOffsetSurface2(double Distance) => FuncSurf.Offset(S, Sense ? Distance : -Distance);   // along the face's normal
        public object GetBox()
        {
            // the boundary's points and a grid over the face's inside (the middle of a curved face may stand out)
            var b = Uv();
            var pts = Loops.SelectMany(l => l.Co).SelectMany(c => c.Edge.C.Samples(c.Edge.C.Lo, c.Edge.C.Hi).Select(c.Edge.C.P)).ToList();
            var loops = Natural || Loops.Count == 0 ? null : UvLoops();
            if (!(S is PlaneSurf) || pts.Count == 0)
                for (int i = 0; i <= 8; i++) for (int j = 0; j <= 8; j++)
                {
                    double u = b[0] + (b[1] - b[0]) * i / 8, v = b[2] + (b[3] - b[2]) * j / 8;
                    if (loops == null || Tess.Inside(loops, u, v)) pts.Add(S.P(u, v));
                }
            return new[] { pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z), pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z) };
        }
        public double GetArea() => Mesh().Area;
        public object GetUVBounds() => Uv().ToArray();
        public object GetEdges() { var e = Loops.SelectMany(l => l.Co).Select(c => c.Edge).Distinct().Cast<object>().ToArray(); return e.Length == 0 ? null : e; }
        public int GetEdgeCount() => Loops.SelectMany(l => l.Co).Select(c => c.Edge).Distinct().Count();
        public object GetLoops() => Loops.Cast<object>().ToArray();
        public int GetLoopCount() => Loops.Count;
        public bool FaceInSurfaceSense() => Sense;
        public object GetClosestPointOn(double X, double Y, double Z) { var (p, u, v) = Closest(new V(X, Y, Z)); return new[] { p.X, p.Y, p.Z, u, v }; }
        public MathPoint GetProjectedPointOn(MathPoint PointIn, MathVector DirectionIn)
        {
            V p = ((MathPt)PointIn).P, d = ((MathVec)DirectionIn).P.Unit;
            // march along the line to the surface by Newton on the distance along d
            double t = 0;
            for (int i = 0; i < 50; i++)
            {
                var (q, _, _) = Closest(p + d * t);
                double step = (q - (p + d * t)).Dot(d);
                t += step;
                if (Math.Abs(step) < 1e-12) break;
            }
            var hit = Closest(p + d * t).p;
            return (hit - (p + d * t)).Len < 1e-6 ? new MathPt(hit) : null;
        }
        public object GetTessTriangles(bool NoConversion) => Mesh().Triangles();
        public object GetTessNorms() => Mesh().Normals();
        public int GetFaceId() => Id;
        public void SetFaceId(int Id) => this.Id = Id;
        public bool IsSame(object FaceIn) => ReferenceEquals(this, FaceIn);
        public bool IsEqual(object FaceIn) => ReferenceEquals(this, FaceIn) || FaceIn is FaceImpl f && f.Tag != null && f.Tag == Tag;
        public int Check2() => Body.Faults().Count(x => x.entity == this);
        public bool Select4(bool Append, SelectData Data) => Body.Part?.Select(this, Append, Data) ?? false;
        /// <summary>Imprints the part of a curve that lies on this face: its edges stay on the face until
        /// they close a loop inside it, which then splits the face in two (the face with a hole, and the
        /// face within the loop). A curve that reaches the face's boundary leaves its edges but no split.</summary>
        public object ImprintCurve(object Curve, ref object NewEdges, ref object NewFaces)
        {
            var (edges, faces) = Imprint.On(this, (CurveBase)PartDocument.Unwrap(Curve));
            NewEdges = edges.Cast<object>().ToArray(); NewFaces = faces.Cast<object>().ToArray();
            return edges.Count > 0;
        }
        public List<EdgeImpl> Pending = new List<EdgeImpl>();   // imprinted edges not yet closed into a loop
        List<List<(double u, double v)>> uvLoops;
        /// <summary>The loops in uv (kept until the face changes).</summary>
        public List<List<(double u, double v)>> UvLoops() => uvLoops ?? (uvLoops = Tess.UvLoops(this));
        internal void Moved() { mesh = null; uvLoops = null; }
        public override string ToString() => $"face {Tag ?? Id.ToString()} ({S.GetType().Name})";
    }

    public sealed class LoopImpl : Loop2
    {
        public FaceImpl Face; public List<CoEdgeImpl> Co = new List<CoEdgeImpl>(); public bool Outer;
        public bool IsOuter() => Outer;
        public object GetFace() => Face;
        public object GetCoEdges() => Co.Cast<object>().ToArray();
    }

    public sealed class CoEdgeImpl : CoEdge
    {
        public EdgeImpl Edge; public bool Sense; public LoopImpl Loop;
        public VertexImpl Start => Sense ? Edge.A : Edge.B;
        public VertexImpl End => Sense ? Edge.B : Edge.A;
        public object GetEdge() => Edge;
        public object GetLoop() => Loop;
        public bool GetSense() => Sense;
    }

    public sealed class EdgeImpl : Edge, Entity
    {
        public BodyImpl Body; public CurveBase C; public VertexImpl A, B; public List<CoEdgeImpl> Co = new List<CoEdgeImpl>();
        public string Tag; public int User1, User2; public object Key;
        public FaceImpl On;                                     // the face an imprinted edge lies on, until it bounds one
        public V Mid => C.P((C.Lo + C.Hi) / 2);
        public IEnumerable<FaceImpl> Faces => On != null ? new[] { On } : Co.Select(c => c.Loop.Face).Distinct();

        public Body2 GetBody() => Body;
        public object GetCurve() => C;
        /// <summary>
        /// Sense is always true in this stub, and StartPoint and EndPoint are simply A and B. In
        /// SolidWorks, Sense tells whether the edge runs along its curve or against it.
        /// </summary>
        public CurveParamData GetCurveParams3() => new EdgeParams
        {
            UMinValue = C.Lo, UMaxValue = C.Hi, StartPoint = A.P.A, EndPoint = B.P.A, Sense = true, CurveType = C.Kind
        };
        public object GetStartVertex() => A;
        public object GetEndVertex() => B;
        public object GetTwoAdjacentFaces2()
        {
            // a seam has its one face on both sides
            var f = On != null ? new List<FaceImpl> { On } : Co.Select(c => c.Loop.Face).ToList();
            return new object[] { f.ElementAtOrDefault(0), f.ElementAtOrDefault(1) };
        }
        public object GetCoEdges() => Co.Cast<object>().ToArray();
        public object GetClosestPointOn(double X, double Y, double Z) => C.GetClosestPointOn(X, Y, Z);
        public object GetParameter(double X, double Y, double Z) { double t = C.Param(new V(X, Y, Z)); return new[] { t, 0.0 }; }
        public object Evaluate2(double Parameter, int NumDerivs) => C.Evaluate2(Parameter, NumDerivs);
        public bool IsTolerant(ref double Tolerance)
        {
            // the largest gap between the edge and its faces' surfaces
            double gap = 0;
            foreach (var f in Faces)
                for (int i = 0; i <= 8; i++)
                {
                    V p = C.P(C.Lo + (C.Hi - C.Lo) * i / 8);
                    var (u, v) = f.S.Closest(p, f.Uv());
                    gap = Math.Max(gap, (f.S.P(u, v) - p).Len);
                }
            Tolerance = gap;
            return gap > 1e-6;
        }
        public int GetID() => Body.Edges.IndexOf(this) + 1;
        public bool Select4(bool Append, SelectData Data) => Body.Part?.Select(this, Append, Data) ?? false;
        public override string ToString() => $"edge {Tag} ({C.GetType().Name})";
    }

    public sealed class VertexImpl : Vertex, Entity
    {
        public BodyImpl Body; public V P; public List<EdgeImpl> Edges = new List<EdgeImpl>();
        public object GetPoint() => P.A;
        public object GetEdges() => Edges.Cast<object>().ToArray();
        public bool Select4(bool Append, SelectData Data) => Body.Part?.Select(this, Append, Data) ?? false;
    }

    public sealed class Faults : FaultEntity
    {
        readonly List<(object entity, int code)> list;
        public Faults(List<(object, int)> l) { list = l; }
        public int Count => list.Count;
        public object get_Entity(int Index) => list[Index].entity;
        public object get_Entity2(int Index) => list[Index].entity;
        public int get_ErrorCode(int Index) => list[Index].code;
    }
}
