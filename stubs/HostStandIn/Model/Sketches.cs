/* Stand-in for the host's sketches (2D sketches on a plane, 3D sketches), their segments, points,
   relations and dimensions, and the sketch manager, written from the add-in's callers, not from the
   host's code. Geometry is kept in sketch coordinates; relations and dimensions are recorded and
   counted against the sketch's freedoms (the stand-in has no sketch solver: nothing is moved, but
   a spline's end a tangent relation holds turns along the curve it is tangent to). A new sketch,
   from its opening to its closing, is one undo step. */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    public sealed class SketchFeature : FeatureImpl, Sketch
    {
        public readonly bool Is3d; public readonly Xf Frame;            // sketch to model
        public readonly List<SegBase> Segs = new List<SegBase>();
        public readonly List<PointImpl> Points = new List<PointImpl>();
        public readonly List<RelationImpl> Relations = new List<RelationImpl>();
        public readonly List<DimensionImpl> Dims = new List<DimensionImpl>();
        public readonly PlaneFeature Plane; int ids;
        public SketchFeature(PartDocument doc, string name, bool is3d, Xf frame, PlaneFeature plane)
            : base(doc, name, is3d ? "3DProfileFeature" : "ProfileFeature") { Is3d = is3d; Frame = frame ?? new Xf(); Plane = plane; }
        public int NextId() => ++ids;
        public override IEnumerable<FeatureImpl> Parents() => base.Parents().Concat(Plane == null ? new FeatureImpl[0] : new[] { Plane });

        public PointImpl Point(V p, bool merge)
        {
            var q = merge ? Points.FirstOrDefault(x => (x.P - p).Len < 1e-10) : null;
            if (q == null) { q = new PointImpl(this, p); Points.Add(q); Doc.Changed(() => Remove(q)); }
            return q;
        }
        public T Add<T>(T s) where T : SegBase { Segs.Add(s); Doc.Changed(() => Remove(s)); return s; }
        public void Remove(object o)
        {
            if (o is SegBase s) { Segs.Remove(s); foreach (var p in s.Ends.Where(p => !Segs.Any(x => x.Ends.Contains(p)))) Points.Remove(p); }
            if (o is PointImpl q && !Segs.Any(x => x.Ends.Contains(q))) Points.Remove(q);
            Relations.RemoveAll(r => r.Items.Contains(o)); Dims.RemoveAll(d => d.Items.Contains(o));
        }
        /// <summary>Joins point b into point a (segments that ended at b end at a).</summary>
        public void Merge(PointImpl a, PointImpl b)
        {
            if (a == b) return;
            foreach (var s in Segs) s.Replace(b, a);
            Points.Remove(b);
        }

        /// <summary>Freedoms left: 2 (3 in 3D) per point, less one per arc's equal radii, less what relations and dimensions take.</summary>
        public int Freedom()
        {
            int d = Is3d ? 3 : 2;
            int f = Points.Count * d - Segs.OfType<SegArc>().Count(a => !a.Circle);
            foreach (var r in Relations) f -= r.Takes(d);
            return f - Dims.Count;
        }

        public MathTransform ModelToSketchTransform => new MathXf(Frame.Inverse());
        public SketchRelationManager RelationManager => new RelationMgr(this);
        public bool Is3D() => Is3d;
        public object GetSketchSegments() => Segs.Count == 0 ? null : Segs.Cast<object>().ToArray();
        public object GetSketchPoints2() => Points.Count == 0 ? null : Points.Cast<object>().ToArray();
        /// <summary>
        /// Always null here, as stub sketches hold no text; in SolidWorks this returns the sketch's
        /// text segments when it has any.
        /// </summary>
        public object GetSketchTextSegments() => null;
        /// <summary>
        /// Only 2 (under), 3 (fully) or 4 (over constrained) can come back, worked out by counting
        /// freedoms; SolidWorks solves the sketch and can also report an unknown or a failed
        /// solution.
        /// </summary>
        public int GetConstrainedStatus() { int f = Freedom(); return f > 0 ? 2 : f == 0 ? 3 : 4; }
    }

    public sealed class PointImpl : SketchPoint
    {
        public readonly SketchFeature Owner; public V P; public readonly int Id;
        public PointImpl(SketchFeature s, V p) { Owner = s; P = p; Id = s.NextId(); }
        public double X => P.X; public double Y => P.Y; public double Z => P.Z;
        public object GetID() => new[] { Owner.Uid, Id };
        public Sketch GetSketch() => Owner;
        public bool SetCoords(double X, double Y, double Z)
        {
            var was = P; P = new V(X, Y, Z);
            Owner.Doc.Changed(() => P = was); Owner.Doc.Solved(Owner);
            return true;
        }
        public bool Select4(bool Append, SelectData Data) => Owner.Doc.Select(this, Append, Data);
    }

    public abstract class SegBase : SketchSegment
    {
        public readonly SketchFeature Owner; public readonly int Id;
        protected SegBase(SketchFeature s) { Owner = s; Id = s.NextId(); }
        public abstract IEnumerable<PointImpl> Ends { get; }
        public abstract void Replace(PointImpl from, PointImpl to);
        /// <summary>The curve in sketch coordinates.</summary>
        public abstract CurveBase Curve { get; }
        public bool ConstructionGeometry { get; set; }
        public abstract new int GetType();
        public object GetID() => new[] { Owner.Uid, Id };
        public Sketch GetSketch() => Owner;
        public object GetCurve() => Curve;
        public double GetLength() { var c = Curve; return c.Length(c.Lo, c.Hi); }
        public bool Select4(bool Append, SelectData Data) => Owner.Doc.Select(this, Append, Data);
    }

    public sealed class SegLine : SegBase, SketchLine
    {
        public PointImpl A, B;
        public SegLine(SketchFeature s, PointImpl a, PointImpl b) : base(s) { A = a; B = b; }
        public override IEnumerable<PointImpl> Ends => new[] { A, B };
        public override void Replace(PointImpl from, PointImpl to) { if (A == from) A = to; if (B == from) B = to; }
        public override CurveBase Curve => new LineCurve(A.P, B.P - A.P, 0, (B.P - A.P).Len);
        public override int GetType() => 0;
        public object GetStartPoint2() => A;
        public object GetEndPoint2() => B;
    }

    public sealed class SegArc : SegBase, SketchArc
    {
        public PointImpl C, A, B; public V N; public int Dir;
        public SegArc(SketchFeature s, PointImpl c, PointImpl a, PointImpl b, V normal, int dir) : base(s) { C = c; A = a; B = b; N = normal.Unit; Dir = dir >= 0 ? 1 : -1; }
        public bool Circle => A == B || (A.P - B.P).Len < 1e-12;
        public override IEnumerable<PointImpl> Ends => new[] { A, B, C };
        public override void Replace(PointImpl from, PointImpl to) { if (A == from) A = to; if (B == from) B = to; if (C == from) C = to; }
        public override CurveBase Curve
        {
            get
            {
                var arc = new ArcCurve(C.P, N * Dir, A.P - C.P, (A.P - C.P).Len);
                double end = Circle ? 2 * Math.PI : arc.Param(B.P);
                return arc.Trim(0, end <= 1e-12 ? 2 * Math.PI : end);
            }
        }
        public override int GetType() => 1;
        public object GetStartPoint2() => A;
        public object GetEndPoint2() => B;
        public object GetCenterPoint2() => C;
        public double GetRadius() => (A.P - C.P).Len;
        public int IsCircle() => Circle ? 1 : 0;
        public int GetRotationDir() => Dir;
        public object GetNormalVector() => (N * Dir).A;
    }

    public sealed class SegSpline : SegBase, SketchSpline
    {
        public List<PointImpl> Fit;            // the points the spline runs through (null when given by its control points)
        public BCurve Given; public readonly List<PointImpl> Marks;   // a given spline's points at its knots
        public readonly List<Handle> Handles = new List<Handle>();
        public SegSpline(SketchFeature s, List<PointImpl> fit, BCurve given) : base(s)
        {
            Fit = fit; Given = given;
            if (fit != null) foreach (var p in fit) Handles.Add(new Handle(this));
            else Marks = given.Knots.Where(t => t >= given.Lo && t <= given.Hi).Distinct().Select(t => s.Point(given.P(t), false)).ToList();
        }
        public override IEnumerable<PointImpl> Ends => Fit ?? Marks;
        public override void Replace(PointImpl from, PointImpl to) { var l = Fit ?? Marks; for (int i = 0; i < l.Count; i++) if (l[i] == from) l[i] = to; }
        public override CurveBase Curve
        {
            get
            {
                if (Fit == null) return Given;
                // a cubic through the points; a driving handle at an end holds that end's tangent
                var pts = Fit.Select(p => p.P).ToList();
                var h0 = Handles.First(); var h1 = Handles.Last();
                var (k, c) = Nurbs.Interpolate(pts, null, h0.Driving ? h0.Tangent : (V?)null, h1.Driving ? h1.Tangent : (V?)null);
                return new BCurve(Math.Min(4, c.Length), k, c, null);
            }
        }
        public override int GetType() => 3;
        public object GetPoints2() => Ends.Cast<object>().ToArray();
        public object GetSplineHandles() => Handles.Count == 0 ? null : Handles.Cast<object>().ToArray();
        /// <summary>Relaxing lets the tangents go where the points put them, but at an end a tangent relation holds.</summary>
        public bool RelaxSpline() { foreach (var h in Handles) if (HeldBy(h, 6, 63) == null) h.Driving = false; return true; }
        /// <summary>A tangent relation to a curve turns each end it holds along that curve (the one thing the stand-in solves).</summary>
        public void Tangent() { foreach (var h in Handles) if (HeldBy(h, 6) is CurveBase c) h.Along(c.D(c.Param(Fit[Handles.IndexOf(h)].P), 1)); }
        /// <summary>The curve (in sketch coordinates) a relation of these types (6 tangent, 63 tangent to a face across an edge) holds this end to; null for none.</summary>
        CurveBase HeldBy(Handle h, params int[] types)
        {
            int at = Handles.IndexOf(h);
            if (at != 0 && at != Handles.Count - 1) return null;
            var p = Fit[at].P;
            return Owner.Relations.Where(r => types.Contains(r.Type) && r.Items.Contains(this)).SelectMany(r => r.Items)
                .Select(o => o is SegBase s && s != this ? s.Curve : o is EdgeImpl e ? e.C.Transformed(Owner.Frame.Inverse()) : null)
                .FirstOrDefault(c => c != null && (c.P(c.Param(p)) - p).Len < 1e-5);
        }

        public sealed class Handle : SplineHandle
        {
            readonly SegSpline s; bool driving; V tangent;
            public Handle(SegSpline owner) { s = owner; }
            int At => s.Handles.IndexOf(this);
            /// <summary>The tangent the spline has here now (for a curve run over 0..1).</summary>
            V Current { get { var c = s.Curve; double t = At == 0 ? c.Lo : At == s.Handles.Count - 1 ? c.Hi : c.Param(s.Fit[At].P); return c.D(t, 1) * (c.Hi - c.Lo); } }
            public bool Driving { get => driving; set { if (value && !driving) tangent = Current; driving = value; } }
            public V Tangent => tangent;
            public bool TangentDriving { get => Driving; set => Driving = value; }
            public double TangentRadialDirection
            {
                get => Math.Atan2(Current.Y, Current.X);
                set { var t = driving ? tangent : Current; double pol = Math.Asin(Math.Max(-1, Math.Min(1, t.Unit.Z))); tangent = Aim(value, pol, t.Len); driving = true; }
            }
            public double TangentPolarDirection
            {
                get => Math.Asin(Math.Max(-1, Math.Min(1, Current.Unit.Z)));
                set { var t = driving ? tangent : Current; tangent = Aim(Math.Atan2(t.Y, t.X), value, t.Len); driving = true; }
            }
            public void set_TangentMagnitude(int Side, double Value) { var t = driving ? tangent : Current; tangent = t.Unit * Value; driving = true; }
            /// <summary>The tangent turned along d, either way (the nearer), its length kept.</summary>
            public void Along(V d) { var t = driving ? tangent : Current; tangent = d.Unit * (d.Dot(t) < 0 ? -t.Len : t.Len); driving = true; }
            static V Aim(double radial, double polar, double len) => new V(Math.Cos(polar) * Math.Cos(radial), Math.Cos(polar) * Math.Sin(radial), Math.Sin(polar)) * len;
        }
    }

    public sealed class RelationImpl : SketchRelation
    {
        public readonly int Type; public readonly List<object> Items;
        public RelationImpl(int type, IEnumerable<object> items) { Type = type; Items = items.ToList(); }
        /// <summary>The freedoms this relation takes, with d coordinates a point.</summary>
        public int Takes(int d)
        {
            int points = Items.OfType<PointImpl>().Count(), segs = Items.OfType<SegBase>().Count();
            switch (Type)
            {
                case 4: return Items.Sum(o => o is PointImpl ? d : o is SegBase s ? s.Ends.Count() * d : 0);   // fixed
                case 9: case 20: return points >= 2 ? d * (points - 1) : 1;                                      // coincident, merged
                case 12: return d;                                                                               // at the middle
                default: return Math.Max(1, points + segs - 1);
            }
        }
    }

    public sealed class RelationMgr : SketchRelationManager
    {
        readonly SketchFeature s;
        public RelationMgr(SketchFeature sk) { s = sk; }
        public SketchRelation AddRelation(object Entities, int RelationType)
        {
            var items = (Entities as object[] ?? new[] { Entities }).Select(PartDocument.Unwrap).ToList();
            if (items.Count == 0 || items.Any(o => o == null)) return null;
            var r = new RelationImpl(RelationType, items);
            s.Relations.Add(r); s.Doc.Changed(() => s.Relations.Remove(r));
            if (RelationType == 6) foreach (var sp in items.OfType<SegSpline>()) sp.Tangent();
            s.Doc.Solved(s);
            return r;
        }
    }

    public sealed class DimensionImpl : DisplayDimension
    {
        public readonly List<object> Items; public readonly V At;
        public DimensionImpl(IEnumerable<object> items, V at) { Items = items.ToList(); At = at; }
    }

    public sealed class BlockDef : SketchBlockDefinition
    {
        public readonly List<object> Items;
        public BlockDef(IEnumerable<object> items) { Items = items.ToList(); }
    }

    public sealed class SketchManagerImpl : SketchManager
    {
        readonly PartDocument doc;
        public SketchManagerImpl(PartDocument d) { doc = d; }
        public SketchFeature Active;
        int? opened;   // the undo step a new sketch began at: its opening to its closing is one step
        public Sketch ActiveSketch => Active;
        public bool AddToDB { get; set; }
        public bool AutoSolve { get; set; } = true;
        public bool DisplayWhenAdded { get; set; } = true;

        /// <summary>Opens a sketch on the selected plane or planar face (the Front plane when nothing is selected), or closes the open one.</summary>
        public void InsertSketch(bool UpdateEditRebuild)
        {
            // UpdateEditRebuild is not read; in SolidWorks it asks for a rebuild when the sketch
            // is closed.
            if (Active != null) { Close(); return; }
            var picked = doc.Selection.Items.Select(i => i.Obj).FirstOrDefault();
            if (picked is SketchFeature old && !old.Is3d) { Active = old; opened = null; return; }
            Xf frame; PlaneFeature plane = picked as PlaneFeature;
            if (picked is FaceImpl f && f.S is PlaneSurf ps) frame = Xf.Frame(ps.O, ps.X, f.Sense ? ps.Y : -ps.Y, f.Sense ? ps.N : -ps.N);
            else { plane = plane ?? doc.Features.OfType<PlaneFeature>().First(); frame = plane.Frame; }
            Open(new SketchFeature(doc, doc.NewName("Sketch"), false, frame, plane));
        }
        public void Insert3DSketch(bool UpdateEditRebuild)
        {
            if (Active != null) { Close(); return; }
            Open(new SketchFeature(doc, doc.NewName("3DSketch"), true, null, null));
        }
        void Open(SketchFeature s)
        {
            opened = doc.UndoSteps; Active = s;
            doc.Insert(s); doc.Changed(() => { doc.Features.Remove(s); if (Active == s) Active = null; });
        }
        void Close()
        {
            var s = Active; Active = null; doc.Solved(s); doc.ClearSelection2(true);
            if (opened is int n) doc.JoinSteps(n, s.Name);
            opened = null;
        }

        SketchFeature Sk => Active ?? throw new InvalidOperationException("no sketch is open");
        bool Merge => !AddToDB;
        public SketchSegment CreateLine(double X1, double Y1, double Z1, double X2, double Y2, double Z2)
        {
            if (Active == null) return null;
            V a = new V(X1, Y1, Z1), b = new V(X2, Y2, Z2);
            if ((a - b).Len < 1e-12) return null;
            return Sk.Add(new SegLine(Sk, Sk.Point(a, Merge), Sk.Point(b, Merge)));
        }
        public SketchSegment CreateArc(double XC, double YC, double ZC, double XP1, double YP1, double ZP1, double XP2, double YP2, double ZP2, short Direction)
        {
            if (Active == null) return null;
            V c = new V(XC, YC, ZC), a = new V(XP1, YP1, ZP1), b = new V(XP2, YP2, ZP2);
            if ((a - c).Len < 1e-12) return null;
            V n = Sk.Is3d ? (a - c).Cross(b - c) : new V(0, 0, 1);
            if (n.Len < 1e-15) n = (a - c).Perp;
            if (Sk.Is3d && n.Len > 0 && Direction < 0) n = -n;
            return Sk.Add(new SegArc(Sk, Sk.Point(c, Merge), Sk.Point(a, Merge), (a - b).Len < 1e-12 ? null : Sk.Point(b, Merge), Sk.Is3d ? n : new V(0, 0, 1), Sk.Is3d ? 1 : Direction).Fix());
        }
        public SketchSegment CreateCircleByRadius(double XC, double YC, double Zc, double Radius)
        {
            if (Active == null || Radius <= 0) return null;
            V c = new V(XC, YC, Zc);
            var a = Sk.Point(c + new V(Radius, 0, 0), false);
            return Sk.Add(new SegArc(Sk, Sk.Point(c, Merge), a, a, new V(0, 0, 1), 1));
        }
        public SketchSegment CreateSpline2(object PointData, bool SimulateNaturalEnds)
        {
            // SimulateNaturalEnds is not read: the fit spline is built the same way whether or not
            // natural ends are asked for.
            var d = Packed.Doubles(PointData);
            if (Active == null || d == null || d.Length < 6) return null;
            var pts = Enumerable.Range(0, d.Length / 3).Select(i => new V(d[3 * i], d[3 * i + 1], d[3 * i + 2])).ToList();
            var fit = pts.Select((p, i) => Sk.Point(p, Merge && (i == 0 || i == pts.Count - 1))).ToList();
            return Sk.Add(new SegSpline(Sk, fit, null));
        }
        public SketchPoint CreatePoint(double X, double Y, double Z) => Active == null ? null : Sk.Point(new V(X, Y, Z), false);
        public SplineParamData CreateSplineParamData() => new SplineData();
        public object CreateSplinesByEqnParams2(object ParamsData)
        {
            var list = ParamsData as object[] ?? new[] { ParamsData };
            if (Active == null) return null;
            var made = new List<object>();
            foreach (SplineData d in list.Select(PartDocument.Unwrap))
            {
                var c = d.ToCurve();
                made.Add(Sk.Add(new SegSpline(Sk, null, c)));
            }
            return made.Count == 0 ? null : made.ToArray();
        }
        /// <summary>The selected edges into the open sketch: lines and arcs as such, other curves as splines through their points.</summary>
        public bool SketchUseEdge3(bool Chain, bool InnerLoops)
        {
            // Chain and InnerLoops are not read: only the edges actually selected are converted,
            // whereas in SolidWorks they extend the conversion to chained edges and inner loops.
            if (Active == null) return false;
            var edges = doc.Selection.Items.Select(i => i.Obj).OfType<EdgeImpl>().ToList();
            var toSketch = Sk.Frame.Inverse();
            foreach (var e in edges)
            {
                var c = e.C.Transformed(toSketch);
                if (c is LineCurve) CreateLine(c.P(c.Lo).X, c.P(c.Lo).Y, c.P(c.Lo).Z, c.P(c.Hi).X, c.P(c.Hi).Y, c.P(c.Hi).Z);
                else if (c is ArcCurve a)
                {
                    V s = a.P(a.Lo), t = a.P(a.Hi);
                    CreateArc(a.C.X, a.C.Y, a.C.Z, s.X, s.Y, s.Z, t.X, t.Y, t.Z, (short)(Sk.Is3d || a.N.Z >= 0 ? 1 : -1));
                }
                else CreateSpline2(c.Samples(c.Lo, c.Hi, 1e-5, 4).SelectMany(t => c.P(t).A).ToArray(), false);
            }
            return edges.Count > 0;
        }
        public SketchBlockDefinition MakeSketchBlockFromSelected(object InsertionPoint)
        {
            // InsertionPoint is not read, and the block only records the selected items; in
            // SolidWorks the block is made and placed at that point.
            var items = doc.Selection.Items.Select(i => i.Obj).Where(o => o is SegBase || o is PointImpl).ToList();
            return items.Count == 0 ? null : new BlockDef(items);
        }
    }

    static class ArcFix
    {
        /// <summary>An arc whose end was left out is a full circle.</summary>
        public static SegArc Fix(this SegArc a) { if (a.B == null) a.B = a.A; return a; }
    }
}
