/*
 * The filling network's own records: the loop sampled by arc length (LoopData), the layout of
 * vertices, edges and four-sided pieces (Layout, Vert, Edge, Quad, Cut), the sparse system of
 * the net's points (Sys, Term), the solved net (Model) and the other half of Factor. They are the
 * Fill twins of AfsNet's records (AfsNet.Layout.cs, AfsNet.Envelope.cs), over FillSample and FillContinuity;
 * the rows are AfsNet's RowMap. Frame is SolveAs's local frame (centre and size) and BuildScope
 * the layout and loop that Build reads its side lengths from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    public static partial class FillNet
    {
        /// <summary>
        /// A closed outline sampled by arc length. S, Span and Arc run in parallel, with Arc
        /// ascending; the last sample's segment runs to Length and wraps to sample 0. Before holds
        /// an incoming-tangent override per sample, and EndOf the sample a span's interpolation
        /// ends on when that span stops there.
        /// </summary>
        class LoopData
        {
            public List<FillSample> S = new List<FillSample>();
            public List<int> Span = new List<int>();
            public List<double> Arc = new List<double>();
            public double Length;
            public Dictionary<int, Vec3> Before = new Dictionary<int, Vec3>();
            public Dictionary<int, (FillSample after, int span)> EndOf = new Dictionary<int, (FillSample, int)>();
            public double[] JoinAt;

            /// <summary>One-sided tangent at a sample (the Before override on the before side), else At's.</summary>
            public Vec3 TangentAt(double s, bool after)
            {
                s = Wrap(s);
                int i = Index(s);
                int j = (i + 1) % S.Count;
                double a = Arc[i], b = i + 1 < S.Count ? Arc[i + 1] : Length;
                double tol = 1e-9 * Math.Max(1e-9, Length);
                int at = Math.Abs(s - a) < tol ? i : Math.Abs(b - s) < tol ? j : -1;
                if (at >= 0)
                {
                    if (after) return S[at].Tangent;
                    if (Before.TryGetValue(at, out var v)) return v;
                    int prev = (at - 1 + S.Count) % S.Count;
                    return Span[prev] != Span[at] ? S[prev].Tangent : S[at].Tangent;
                }
                return At(s, out _).Tangent;
            }

            /// <summary>The last sample whose Arc is at most s.</summary>
            public int Index(double s)
            {
                s = Wrap(s);
                if (s >= Arc[S.Count - 1]) return S.Count - 1;
                int lo = 0, hi = S.Count - 1;
                while (hi - lo > 1) { int m = (lo + hi) / 2; if (Arc[m] <= s) lo = m; else hi = m; }
                return lo;
            }

            public double Wrap(double s) { s %= Length; return s < 0 ? s + Length : s; }

            /// <summary>The distance between two arc positions the short way round the loop.</summary>
            public double Gap(double a, double b) { double d = Wrap(a - b); return Math.Min(d, Length - d); }

            /// <summary>Hermite between the bracketing samples where they turn little, else the chord.</summary>
            public Vec3 Point(double s)
            {
                s = Wrap(s);
                int i = Index(s);
                int j = (i + 1) % S.Count;
                double a = Arc[i], b = i + 1 < S.Count ? Arc[i + 1] : Length;
                double t = b > a ? (s - a) / (b - a) : 0;
                var p0 = S[i].Point;
                var p1 = S[j].Point;
                if (t <= 0) return p0;
                if (t >= 1) return p1;
                var t0 = S[i].Tangent;
                var t1 = S[j].Tangent;
                if (t0.Dot(t1) < 0.94) return p0 + (p1 - p0) * t;
                var chord = (p1 - p0).Length;
                double t2 = t * t, t3 = t2 * t;
                return p0 * (2 * t3 - 3 * t2 + 1) + t0 * (chord * (t3 - 2 * t2 + t)) +
                       p1 * (-2 * t3 + 3 * t2) + t1 * (chord * (t3 - t2));
            }

            /// <summary>Central difference of the neighbouring samples, the sample tangent next to a span change.</summary>
            public Vec3 Direction(double s)
            {
                s = Wrap(s);
                int i = Index(s);
                double end = i + 1 < S.Count ? Arc[i + 1] : Length;
                if (s - Arc[i] > end - s) i = (i + 1) % S.Count;
                int prev = (i - 1 + S.Count) % S.Count;
                int next = (i + 1) % S.Count;
                if (Span[prev] != Span[i] || Span[next] != Span[i]) return S[i].Tangent;
                var t = S[next].Point - S[prev].Point;
                return t.Length > 1e-15 ? t.Normalized() : S[i].Tangent;
            }

            /// <summary>The surface data at arc s: interpolated between samples, the nearest sample where that is not possible.</summary>
            public FillSample At(double s, out int span)
            {
                if (!Interpolate) return Near(s, out span);
                s = Wrap(s);
                int i = Index(s);
                int j = (i + 1) % S.Count;
                double a = Arc[i], b = i + 1 < S.Count ? Arc[i + 1] : Length;
                var A = S[i];
                var B = S[j];
                span = Span[i];
                FillSample B2;
                if (Span[i] != Span[j])
                {
                    if (JoinInterp && EndOf.TryGetValue(j, out var corr) && corr.span == Span[i]) B2 = corr.after;
                    else return Near(s, out span);
                }
                else B2 = B;
                if (b - a < 1e-15) return Near(s, out span);
                double t = Math.Max(0, Math.Min(1, (s - a) / (b - a)));
                Vec3 Mix(Vec3 x, Vec3 y) { var m = x * (1 - t) + y * t; return m.Length > 1e-12 ? m.Normalized() : x; }
                var r = new FillSample
                {
                    Point = Point(s),
                    Tangent = Mix(A.Tangent, B2.Tangent),
                    Inward = A.Inward.Length < 1e-12 || B2.Inward.Length < 1e-12 ? (t < 0.5 ? A.Inward : B2.Inward) : Mix(A.Inward, B2.Inward),
                    HasCurvature = A.HasCurvature && B2.HasCurvature,
                    L = A.L * (1 - t) + B2.L * t,
                    M = A.M * (1 - t) + B2.M * t,
                    N = A.N * (1 - t) + B2.N * t
                };
                if (r.Inward.Length > 1e-12)
                {
                    var inPlane = r.Inward - r.Tangent * r.Inward.Dot(r.Tangent);
                    if (inPlane.Length > 1e-12) r.Inward = inPlane.Normalized();
                }
                return r;
            }

            /// <summary>The closer bracketing sample (a tie goes to the earlier one) and its span.</summary>
            public FillSample Near(double s, out int span)
            {
                s = Wrap(s);
                int i = Index(s);
                int j = (i + 1) % S.Count;
                double a = Arc[i], b = i + 1 < S.Count ? Arc[i + 1] : Length;
                int pick = (s - a) <= (b - s) ? i : j;
                span = Span[pick];
                return S[pick];
            }

            /// <summary>Distance within which a sample counts as lying on a path end and is skipped.</summary>
            private const double OnEnd = 1e-12;

            /// <summary>The tangents of Path's points, one for each.</summary>
            public List<Vec3> PathTangents(double s0, double s1)
            {
                double len = s1 - s0;
                s0 = Wrap(s0);
                var res = new List<Vec3> { TangentAt(s0, after: true) };
                int i = Index(s0);
                for (int k = 1; k <= S.Count; k++)
                {
                    int j = (i + k) % S.Count;
                    double r = Wrap(Arc[j] - s0);
                    if (r <= OnEnd) continue;
                    if (r >= len - OnEnd || r > Length - OnEnd) break;
                    res.Add(S[j].Tangent);
                }
                res.Add(TangentAt(s0 + len, after: false));
                return res;
            }

            /// <summary>The loop from s0 to s1 (which may run past Length): its ends and the samples between.</summary>
            public List<Vec3> Path(double s0, double s1)
            {
                double len = s1 - s0;
                s0 = Wrap(s0);
                var res = new List<Vec3> { Point(s0) };
                int i = Index(s0);
                for (int k = 1; k <= S.Count; k++)
                {
                    int j = (i + k) % S.Count;
                    double r = Wrap(Arc[j] - s0);
                    if (r <= OnEnd) continue;
                    if (r >= len - OnEnd || r > Length - OnEnd) break;
                    res.Add(S[j].Point);
                }
                res.Add(Point(s0 + len));
                return res;
            }
        }

        /// <summary>S stays NaN for points not placed on the outline.</summary>
        class Vert
        {
            public Vec3 P;
            public bool Fixed;
            public double S = double.NaN;
        }

        /// <summary>Path runs from vertex A to vertex B; Faces lists each (quad, side) using the edge.</summary>
        class Edge
        {
            public int A, B;
            public List<Vec3> Path;
            public bool OnLoop;
            public double S0, S1;
            public List<Vec3> PathT;
            public FillContinuity Across = FillContinuity.G2;
            public readonly List<(int face, int side)> Faces = new List<(int, int)>();
            public bool DipA, DipB;
        }

        class Quad
        {
            public Quad() { for (int i = 0; i < 4; i++) { CornerSpeed[i, 0] = double.NaN; CornerSpeed[i, 1] = double.NaN; } }

            /// <summary>
            /// The cross-side speed for side s: B (even sides) or A (odd), blended near a fixed
            /// end towards the corner speed or the neighbouring side's length.
            /// </summary>
            public double Across(int s, double t, bool fixedStart, bool fixedEnd)
            {
                double free = s % 2 == 0 ? B : A;
                double toA = fixedStart ? Smooth(1 - t / 0.3) : 0;
                double toB = fixedEnd ? Smooth(1 - (1 - t) / 0.3) : 0;
                int end = s % 2 == 0 ? 1 : 0;
                double a = UseCornerSpeed && !double.IsNaN(CornerSpeed[s, end]) ? CornerSpeed[s, end] : Len[(s + 3) % 4];
                double b = UseCornerSpeed && !double.IsNaN(CornerSpeed[(s + 1) % 4, end]) ? CornerSpeed[(s + 1) % 4, end] : Len[(s + 1) % 4];
                return Math.Max(1e-9, toA * a + toB * b + (1 - toA - toB) * free);
            }
            public int[] V = new int[4], E = new int[4];
            public bool[] Rev = new bool[4];
            public double A = 1, B = 1;
            public double[] Len = new double[4];
            public double[,] CornerSpeed = new double[4, 2];
        }

        class Layout
        {
            public double SpeedBoost = 1;
            public List<double> Rough = new List<double>();
            public List<double> DipsAt = new List<double>();
            public List<double> InPlane = new List<double>();
            public List<Vert> V = new List<Vert>();
            public int AddV(Vec3 p, bool fixd, double s = double.NaN) { V.Add(new Vert { P = p, Fixed = fixd, S = s }); return V.Count - 1; }
            public List<Edge> E = new List<Edge>();
            public List<(double, double)> G2Ease = new List<(double, double)>();
            public HashSet<int> SeamVerts = new HashSet<int>();
            public List<Quad> F = new List<Quad>();
            public int KinksUsed;
            public bool Graded, Arms;
            public string Words = "";

            /// <summary>Looks an edge up ignoring direction; make runs only when none exists yet.</summary>
            public int EdgeOf(int a, int b, Func<Edge> make)
            {
                for (int i = 0; i < E.Count; i++)
                    if (E[i].A == a && E[i].B == b || E[i].A == b && E[i].B == a) return i;
                var e = make(); e.A = a; e.B = b;
                E.Add(e); return E.Count - 1;
            }
            /// <summary>The loop from V[a].S to V[b].S, adding Length when the arc wraps.</summary>
            public int Boundary(LoopData loop, int a, int b) => EdgeOf(a, b, () =>
            {
                double s0 = V[a].S, s1 = V[b].S;
                if (s1 <= s0) s1 += loop.Length;
                return new Edge { OnLoop = true, S0 = s0, S1 = s1, Path = loop.Path(s0, s1), PathT = loop.PathTangents(s0, s1) };
            });
            public int Inner(int a, int b) => EdgeOf(a, b, () => new Edge());

            /// <summary>Adds the quad with corners in order round it; null on success, else why not.</summary>
            public string Face(int v0, int v1, int v2, int v3)
            {
                var q = new Quad { V = { [0] = v0, [1] = v1, [2] = v2, [3] = v3 } };
                for (int s = 0; s < 4; s++)
                {
                    int a = q.V[s], b = q.V[(s + 1) % 4];
                    int ei = E.FindIndex(x => x.A == a && x.B == b || x.A == b && x.B == a);
                    if (ei < 0) return "internal: a piece's side has no edge";
                    q.E[s] = ei;
                    q.Rev[s] = E[ei].A != a;
                    E[ei].Faces.Add((F.Count, s));
                }
                F.Add(q);
                return null;
            }

            public HashSet<int> Ev = new HashSet<int>();
            public HashSet<int> Kinks = new HashSet<int>();
            /// <summary>The free vertices touched by a number of quads other than four; call it once the layout is complete.</summary>
            public void FindEv()
            {
                Ev.Clear();
                for (int v = 0; v < V.Count; v++)
                    if (!V[v].Fixed && F.Count(f => f.V.Contains(v)) != 4) Ev.Add(v);
            }
        }

        class Cut
        {
            public double Fa, Fb;          // face arc interval
            public double Sa, Sb;          // guide arc interval
            public List<Vec3> Curve;
            public bool DipA, DipB;
            public bool KinkA, KinkB;
            public FillContinuity Across = FillContinuity.G2;
        }

        /// <summary>Three rows per point, each holding only its lower triangle.</summary>
        class Sys
        {
            public readonly AfsNet.RowMap[] Rows;
            public readonly double[] B;

            public Sys(int points)
            {
                B = new double[3 * points];
                Rows = new AfsNet.RowMap[3 * points];
                for (int i = 0; i < Rows.Length; i++) Rows[i] = new AfsNet.RowMap();
            }

            public void Add(int r, int c, double v)
            {
                if (c > r) { int t = c; c = r; r = t; }
                Rows[r].Add(c, v);
            }
        }

        struct Term
        {
            public int G;
            public Vec3 C;
            public Term(int g, Vec3 c) { G = g; C = c; }
        }

        sealed class Model
        {
            public Layout Lay;
            public int N;
            public double[] Knots;
            public double G2Resid;
            public int[][,] Map;
            public int[] VertexPoint, EdgeFirst;
            public int Unknowns;
            public Vec3[] ShapeP, ShapeN;
            public List<Vec3> Pos = new List<Vec3>();
            public List<int> Free = new List<int>();
            public readonly Dictionary<(int, long, int), (int, int, double)[]> AcrossCache
                = new Dictionary<(int, long, int), (int, int, double)[]>();
        }

        sealed partial class Factor
        {
            private readonly int _n;
            private readonly int[] _inv;
            private readonly int[] _first;
            private readonly double[][] _L;

            /// <summary>
            /// Orders the points by Rcm, measures the envelope in that order and folds it into
            /// L Lᵀ a block of rows at a time, the rows of a block in parallel against the rows
            /// before it.
            /// </summary>
            public Factor(Sys sys, int points)
            {
                _n = 3 * points;
                var adj = new HashSet<int>[points];
                for (int p = 0; p < points; p++) adj[p] = new HashSet<int>();
                double trace = 0;
                for (int r = 0; r < sys.Rows.Length; r++)
                    foreach (var kv in sys.Rows[r])
                    {
                        int pr = r / 3, pc = kv.Key / 3;
                        if (pr != pc) { adj[pr].Add(pc); adj[pc].Add(pr); }
                        if (r == kv.Key) trace += kv.Value;
                    }
                int[] order = Rcm(adj);
                var rank = new int[points];
                for (int k = 0; k < points; k++) rank[order[k]] = k;
                _inv = new int[_n];
                for (int k = 0; k < _n; k++) _inv[k] = 3 * rank[k / 3] + k % 3;
                _first = new int[_n];
                for (int k = 0; k < _n; k++) _first[k] = k;
                for (int r = 0; r < sys.Rows.Length; r++)
                    foreach (var kv in sys.Rows[r])
                    {
                        int ri = _inv[r], ci = _inv[kv.Key];
                        int hi = Math.Max(ri, ci), lo = Math.Min(ri, ci);
                        if (lo < _first[hi]) _first[hi] = lo;
                    }
                _L = new double[_n][];
                for (int k = 0; k < _n; k++) _L[k] = new double[k - _first[k] + 1];
                for (int r = 0; r < sys.Rows.Length; r++)
                    foreach (var kv in sys.Rows[r])
                    {
                        int ri = _inv[r], ci = _inv[kv.Key];
                        int hi = Math.Max(ri, ci), lo = Math.Min(ri, ci);
                        _L[hi][lo - _first[hi]] += kv.Value;
                    }
                double eps = 1e-13 * trace / Math.Max(1, _n), scale = 0;
                for (int k = 0; k < _n; k++)
                {
                    _L[k][k - _first[k]] += eps;
                    scale = Math.Max(scale, Math.Abs(_L[k][k - _first[k]]));
                }
                var folder = new RowFolder { L = _L, first = _first, scale = scale };
                const int block = 32;
                for (int start = 0; start < _n; start += block)
                {
                    int end = Math.Min(_n, start + block);
                    var bf = new BlockFolder { Folder = folder, b0 = start };
                    if (start > 0) Parallel.For(start, end, bf.FoldBlock);
                    for (int k = start; k < end; k++) folder.FoldRow(k, start, k);
                }
            }
        }

        /// <summary>SolveAs's frame: points are solved about centre, in units of size.</summary>
        sealed class Frame
        {
            public Vec3 centre;
            public double size;
            public LoopData loop;

            public Vec3 ToLocal(Vec3 p) => (p - centre) / size;
            public Vec3 ToWorld(Vec3 p) => centre + p * size;

            /// <summary>The span in the frame: points moved and scaled, curvatures scaled the other way.</summary>
            public FillSpan LocalSpan(FillSpan sp) => new FillSpan
            {
                Name = sp.Name, Reference = sp.Reference, Continuity = sp.Continuity, Influence = sp.Influence,
                Loop = sp.Loop, Torsion = sp.Torsion, LeaveAtEnd = sp.LeaveAtEnd, ArriveAtStart = sp.ArriveAtStart,
                Samples = sp.Samples.Select(x => { var y = x; y.Point = ToLocal(x.Point); y.L *= size; y.M *= size; y.N *= size; return y; }).ToList()
            };

            public FillConstraint LocalCurve(FillConstraint k) => new FillConstraint
            {
                Name = k.Name, Points = k.Points.Select(ToLocal).ToList(), Strength = k.Strength, HeightM = k.HeightM / size,
                Taper = k.Taper, Reach = k.Reach, Profile = k.Profile, WasShaped = k.WasShaped
            };

            /// <summary>The arc station of a join: where span After ends.</summary>
            private double S(FillJoin j) => loop.JoinAt[j.After];
            public double RoughS(FillJoin j) => S(j);
            public double DipS(FillJoin j) => S(j);
            public double InPlaneS(FillJoin j) => S(j);
            public double BentS(FillJoin j) => S(j);
            public (double S, double Deg) ZoneAt(FillJoin j) => (S(j), j.FacesApartDeg);
        }

        /// <summary>Build's layout and loop.</summary>
        sealed class BuildScope
        {
            public Layout lay;
            public LoopData loop;

            public Vec3 PointOf(int v) => lay.V[v].P;

            /// <summary>Whether the loop turns at s: the tangents before and after differ by more than the smooth limit.</summary>
            public bool AtCorner(double s) =>
                loop.TangentAt(s, false).Dot(loop.TangentAt(s, true)) < Math.Cos(FillLook.SmoothDeg * Math.PI / 180);

            /// <summary>The length of side s of q: its edge's path, or the straight line between its ends.</summary>
            public double SideLength(Quad q, int s)
            {
                var e = lay.E[q.E[s]];
                return e.Path != null ? PathLength(e.Path) : (lay.V[e.B].P - lay.V[e.A].P).Length;
            }
        }
        /// <summary>Sample i of count along an edge: the middle of its share, with that share as weight.</summary>
        static (double, double) LoopSample(int i, int count) => ((i + 0.5) / count, 1.0 / count);
        static (double, double) SeamSample(int i, int count) => ((i + 0.5) / count, 1.0 / count);

        /// <summary>Whether side s of q starts (or, with atEnd, ends) on a fixed vertex.</summary>
        static bool EndAcross(Model m, Layout lay, LoopData loop, Quad q, int s, bool atEnd) =>
            lay.V[q.V[atEnd ? (s + 1) % 4 : s]].Fixed;

        /// <summary>Whether two arc stations are one, within the reach LoopVertex matches joints by.</summary>
        static bool SameStation(LoopData loop, double a, double b) =>
            loop.Gap(a, b) < Math.Max(JoinTwin * loop.Length, 1e-9);

        /// <summary>Face fi's border at (u, v), read from its control points.</summary>
        static Vec3 FlowSide(Model m, Layout lay, int fi, double u, double v) => PointOf(m, fi, u, v);

        /// <summary>
        /// How the glue across an inner edge is held at one end: kind 0 leaves it alone (a free
        /// vertex); at a fixed vertex where the loop runs on smoothly, kind 1 holds both faces'
        /// cross scales at their corner speeds; where the loop turns there, kind 3 leaves the end
        /// free. Then the two scales, the shear along the edge and a spare value.
        /// </summary>
        static (int, double, double, double, double) GlueEnd(Model m, Layout lay, LoopData loop,
            Dictionary<(Edge, bool), (int, double, double, double, double)> cache, Edge edge, bool atA)
        {
            if (cache.TryGetValue((edge, atA), out var known)) return known;
            var res = (0, 1.0, 1.0, 0.0, 0.0);
            var vx = lay.V[atA ? edge.A : edge.B];
            if (vx.Fixed && !double.IsNaN(vx.S) && edge.Faces.Count == 2)
            {
                if (loop.TangentAt(vx.S, false).Dot(loop.TangentAt(vx.S, true)) < Math.Cos(FillLook.SmoothDeg * Math.PI / 180))
                    res = (3, 1.0, 1.0, 0.0, 0.0);
                else
                {
                    double SpeedOf((int face, int side) fs)
                    {
                        var q = lay.F[fs.face];
                        int corner = q.V[fs.side] == (atA ? edge.A : edge.B) ? fs.side : (fs.side + 1) % 4;
                        return q.CornerSpeed[corner, fs.side % 2 == 0 ? 1 : 0];
                    }
                    double l = SpeedOf(edge.Faces[0]), r = SpeedOf(edge.Faces[1]);
                    if (l > 1e-12 && r > 1e-12) res = (1, 1 / l, 1 / r, 0.0, 0.0);
                }
            }
            cache[(edge, atA)] = res;
            return res;
        }

        /// <summary>The parameters a side's curvature is read at: on the side, kept 1e-3 inside the patch.</summary>
        static (double, double) CurvatureUv(int side, double t)
        {
            var (u, v) = UvOf(side, t);
            return (Math.Max(1e-3, Math.Min(1 - 1e-3, u)), Math.Max(1e-3, Math.Min(1 - 1e-3, v)));
        }

        /// <summary>The parameter on a side nearest p: a scan of 41 values 0.0025 apart around t0, then a golden-section search.</summary>
        static double Closest(NurbsSurface s, int side, Vec3 p, double t0, out double dist)
        {
            double Dist(double t) { var (u, v) = UvOf(side, Math.Max(0, Math.Min(1, t))); return (s.Point(u, v) - p).Length; }
            var best = Dist(t0);
            var bt = t0;
            for (int i = -20; i <= 20; i++)
            {
                var t = t0 + i * 0.0025;
                if (t < 0 || t > 1) continue;
                var d = Dist(t);
                if (d < best) { best = d; bt = t; }
            }
            double a = Math.Max(0, bt - 0.0025), b = Math.Min(1, bt + 0.0025);
            for (int i = 0; i < 50; i++)
            {
                var m1 = a + (b - a) * 0.382;
                var m2 = a + (b - a) * 0.618;
                if (Dist(m1) < Dist(m2)) b = m2; else a = m1;
            }
            bt = (a + b) / 2;
            dist = Math.Min(best, Dist(bt));
            return bt;
        }
    }
}
