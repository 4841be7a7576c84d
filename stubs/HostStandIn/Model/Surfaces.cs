/* Stand-in for the host's surfaces (plane, cylinder, sphere, B-spline, offset, revolution and
   ruled surfaces), written from the add-in's callers, not from the host's code. Each surface
   evaluates for real: points, derivatives, normals, closest points, its B-spline form. */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    public abstract class SurfaceBase : Surface, SurfaceParameterizationData
    {
        /// <summary>The natural parameter domain.</summary>
        public double U0, U1, V0, V1;
        public virtual bool PeriodicU => false;
        public abstract V P(double u, double v);
        public abstract int Kind { get; }
        public abstract SurfaceBase Transformed(Xf x);

        /// <summary>Partial derivative (i times in u, j times in v), by central differences unless known.</summary>
        public virtual V D(double u, double v, int i, int j)
        {
            if (i == 0 && j == 0) return P(u, v);
            if (i > 0)
            {
                double h = Step(U1 - U0);
                return (D(u + h, v, i - 1, j) - D(u - h, v, i - 1, j)) / (2 * h);
            }
            double k = Step(V1 - V0);
            return (D(u, v + k, i, j - 1) - D(u, v - k, i, j - 1)) / (2 * k);
        }
        static double Step(double range) => range > 1e3 ? 1e-5 : Math.Max(range, 1e-6) * 1e-5;
        public V Normal(double u, double v)
        {
            var n = D(u, v, 1, 0).Cross(D(u, v, 0, 1));
            if (n.Len > 1e-14) return n.Unit;
            // degenerate point (a pole): step inside the domain
            double uu = u + (u < (U0 + U1) / 2 ? 1 : -1) * 1e-4 * (U1 - U0), vv = v + (v < (V0 + V1) / 2 ? 1 : -1) * 1e-4 * Math.Min(V1 - V0, 1);
            return D(uu, vv, 1, 0).Cross(D(uu, vv, 0, 1)).Unit;
        }

        /// <summary>The (u, v) nearest p within the given box (default: the natural domain).</summary>
        public virtual (double u, double v) Closest(V p, double[] box = null)
        {
            double a0 = box?[0] ?? U0, a1 = box?[1] ?? U1, b0 = box?[2] ?? V0, b1 = box?[3] ?? V1;
            int n = 12; double bu = a0, bv = b0, bd = double.MaxValue;
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++)
            {
                double u = a0 + (a1 - a0) * i / n, v = b0 + (b1 - b0) * j / n, d = (P(u, v) - p).Len;
                if (d < bd) { bd = d; bu = u; bv = v; }
            }
            return Newton(p, bu, bv, a0, a1, b0, b1);
        }
        /// <summary>The closest (u, v) found from a nearby start; a full search when that lands off the point.</summary>
        public (double u, double v) Near(V p, double u, double v)
        {
            if (!(this is BSurf) && !(this is FuncSurf)) return Closest(p);
            if (PeriodicU) { while (u < U0) u += 2 * Math.PI; while (u > U1) u -= 2 * Math.PI; }
            var r = Newton(p, u, v, U0, U1, V0, V1, false);
            return (P(r.Item1, r.Item2) - p).Len < 1e-7 ? r : Closest(p);
        }
        /// <summary>Newton steps on the squared distance; for a point on the surface the curvature terms vanish and may be left out.</summary>
        protected (double, double) Newton(V p, double u, double v, double a0, double a1, double b0, double b1, bool curvature = true)
        {
            bool wrap = PeriodicU && a1 - a0 >= 2 * Math.PI - 1e-9;
            (double, double) Keep(double x, double y)
            {
                if (wrap) { while (x < a0) x += 2 * Math.PI; while (x > a1) x -= 2 * Math.PI; }
                return (Math.Max(a0, Math.Min(a1, x)), Math.Max(b0, Math.Min(b1, y)));
            }
            double dist = (P(u, v) - p).Len;
            for (int it = 0; it < 40; it++)
            {
                V r = P(u, v) - p, su = D(u, v, 1, 0), sv = D(u, v, 0, 1);
                // Newton on the squared distance, with the curvature terms
                double a = su.Dot(su), b = su.Dot(sv), c = sv.Dot(sv);
                if (curvature) { a += r.Dot(D(u, v, 2, 0)); b += r.Dot(D(u, v, 1, 1)); c += r.Dot(D(u, v, 0, 2)); }
                double gu = su.Dot(r), gv = sv.Dot(r), det = a * c - b * b, du, dv;
                if (det > 1e-30 && a > 0) { du = (c * gu - b * gv) / det; dv = (a * gv - b * gu) / det; }
                else { double gn = su.Dot(su) + sv.Dot(sv); if (gn < 1e-30) break; du = gu / gn; dv = gv / gn; }
                // halve the step until the distance does not grow
                double nu = u, nv = v, nd = dist;
                for (int h = 0; h < 30; h++, du /= 2, dv /= 2)
                {
                    (nu, nv) = Keep(u - du, v - dv);
                    nd = (P(nu, nv) - p).Len;
                    if (nd <= dist) break;
                }
                if (nd > dist) break;
                bool done = Math.Abs(nu - u) < 1e-13 * Math.Max(1, Math.Abs(u)) && Math.Abs(nv - v) < 1e-13 * Math.Max(1, Math.Abs(v));
                u = nu; v = nv; dist = nd;
                if (done) break;
            }
            return (u, v);
        }

        /// <summary>The B-spline form on the given box: orders, knots, control net (u fastest), weights.</summary>
        public virtual (int ou, int ov, double[] ku, double[] kv, int nu, int nv, V[] net, double[] w) Spline(double[] box)
        {
            // a cubic tensor interpolation through a 13 x 13 grid of the surface
            int n = 13;
            double a0 = box[0], a1 = box[1], b0 = box[2], b1 = box[3];
            var t = Enumerable.Range(0, n).Select(i => (double)i / (n - 1)).ToArray();
            var rows = new V[n][];
            for (int j = 0; j < n; j++)
                rows[j] = Nurbs.Interpolate(t.Select(s => P(a0 + (a1 - a0) * s, b0 + (b1 - b0) * t[j])).ToList(), t).ctrl;
            var net = new V[n * n];
            double[] k = null;
            for (int i = 0; i < n; i++)
            {
                var (kk, col) = Nurbs.Interpolate(rows.Select(r => r[i]).ToList(), t);
                k = kk;
                for (int j = 0; j < n; j++) net[i + n * j] = col[j];
            }
            return (4, 4, k.Select(x => a0 + (a1 - a0) * x).ToArray(), k.Select(x => b0 + (b1 - b0) * x).ToArray(), n, n, net, null);
        }

        // ---- the interface ----
        public double UMin => U0; public double UMax => U1; public double VMin => V0; public double VMax => V1;
        public SurfaceParameterizationData Parameterization2() => this;
        /// <summary>
        /// TorusParams is null unless a subclass overrides it, and none here does, whereas the host
        /// gives a torus surface's parameters.
        /// </summary>
        public virtual object TorusParams => null;
        public int Identity() => Kind;
        public bool IsPlane() => Kind == 4001;
        /// <summary>
        /// Copy here is a shallow MemberwiseClone, unlike the host's copy, which is a surface of
        /// its own: a copied BSurf shares its knot, net and weight arrays with the original, and a
        /// copied FuncSurf shares its function.
        /// </summary>
        public object Copy() => MemberwiseClone();
        public object Evaluate(double UParam, double VParam, int NumUDeriv, int NumVDeriv)
        {
            var r = new List<double>();
            for (int j = 0; j <= NumVDeriv; j++) for (int i = 0; i <= NumUDeriv; i++) r.AddRange(D(UParam, VParam, i, j).A);
            r.AddRange(Normal(UParam, VParam).A);
            return r.ToArray();
        }
        public object EvaluateAtPoint(double X, double Y, double Z)
        {
            var (u, v) = Closest(new V(X, Y, Z));
            return Normal(u, v).A.Concat(P(u, v).A).Concat(new[] { u, v }).ToArray();
        }
        public object ReverseEvaluate(double X, double Y, double Z) { var (u, v) = Closest(new V(X, Y, Z)); return new[] { u, v }; }
        public object GetClosestPointOn(double X, double Y, double Z)
        {
            var (u, v) = Closest(new V(X, Y, Z));
            return P(u, v).A.Concat(new[] { u, v }).ToArray();
        }
        /// <summary>
        /// WantCubicRational, WantNonRationalCubic and Tolerance are ignored, and Sense is always
        /// true, unlike the host, which builds the form asked for within the tolerance. The result
        /// is whatever Spline gives for the box. Where a subclass has no exact override, that is a
        /// 13 x 13 cubic interpolation that only approximates the surface.
        /// </summary>
        public object GetBSurfParams2(bool WantCubicRational, bool WantNonRationalCubic, object Range, double Tolerance, out bool Sense)
        {
            Sense = true;
            var box = Packed.Doubles(Range) ?? new[] { U0, U1, V0, V1 };
            var (ou, ov, ku, kv, nu, nv, net, w) = Spline(box);
            int dim = w == null ? 3 : 4;
            var r = new List<double> { Packed.Pair(ou, ov), Packed.Pair(nu, nv), Packed.Pair(0, 0), Packed.Pair(dim, 0) };
            r.AddRange(ku); r.AddRange(kv);
            for (int f = 0; f < net.Length; f++) { r.AddRange(net[f].A); if (w != null) r.Add(w[f]); }
            return r.ToArray();
        }
        public object CreateTrimmedSheet5(object Curves, bool PreserveAnalyticCurves, double CurveTolerance)
            => Topo.TrimmedSheet(this, ((object[])Curves).Cast<CurveBase>().ToList());
        public bool IntersectSurface(object OtherSurface, ref object Curves, ref object Bounds)
        {
            var found = Topo.Intersect(this, (SurfaceBase)OtherSurface);
            Curves = found.Cast<object>().ToArray();
            Bounds = found.SelectMany(c => new[] { c.Lo, c.Hi }).ToArray();
            return found.Count > 0;
        }
    }

    public sealed class PlaneSurf : SurfaceBase
    {
        public V O, N, X, Y;
        public PlaneSurf(V o, V n, V x)
        {
            O = o; N = n.Unit; X = (x - N * x.Dot(N)).Unit; if (X.Len < 0.5) X = N.Perp; Y = N.Cross(X);
            U0 = V0 = -1000; U1 = V1 = 1000;
        }
        public override V P(double u, double v) => O + X * u + Y * v;
        public override V D(double u, double v, int i, int j) => i + j == 0 ? P(u, v) : i + j > 1 ? new V() : i == 1 ? X : Y;
        public override int Kind => 4001;
        public override (double, double) Closest(V p, double[] box = null)
        {
            double u = (p - O).Dot(X), v = (p - O).Dot(Y);
            if (box != null) { u = Math.Max(box[0], Math.Min(box[1], u)); v = Math.Max(box[2], Math.Min(box[3], v)); }
            return (u, v);
        }
        public override SurfaceBase Transformed(Xf x) => new PlaneSurf(x.Point(O), x.Dir(N), x.Dir(X)) { U0 = U0, U1 = U1, V0 = V0, V1 = V1 };
        public override (int, int, double[], double[], int, int, V[], double[]) Spline(double[] b)
            => (2, 2, new[] { b[0], b[0], b[1], b[1] }, new[] { b[2], b[2], b[3], b[3] }, 2, 2,
                new[] { P(b[0], b[2]), P(b[1], b[2]), P(b[0], b[3]), P(b[1], b[3]) }, null);
    }

    public sealed class CylSurf : SurfaceBase
    {
        public V C, A, X, Y; public double R;
        public CylSurf(V c, V axis, V x, double r)
        {
            C = c; A = axis.Unit; X = (x - A * x.Dot(A)).Unit; if (X.Len < 0.5) X = A.Perp; Y = A.Cross(X); R = r;
            U0 = 0; U1 = 2 * Math.PI; V0 = -1000; V1 = 1000;
        }
        public override bool PeriodicU => true;
        public override V P(double u, double v) => C + (X * Math.Cos(u) + Y * Math.Sin(u)) * R + A * v;
        public override V D(double u, double v, int i, int j)
        {
            if (i == 0) return j == 0 ? P(u, v) : j == 1 ? A : new V();
            if (j > 0) return new V();
            double a = u + i * Math.PI / 2;
            return (X * Math.Cos(a) + Y * Math.Sin(a)) * R;
        }
        public override int Kind => 4002;
        public override (double, double) Closest(V p, double[] box = null)
        {
            var q = p - C; double v = q.Dot(A), u = Math.Atan2(q.Dot(Y), q.Dot(X));
            double a0 = box?[0] ?? 0;
            while (u < a0 - 1e-12) u += 2 * Math.PI;
            while (u > a0 + 2 * Math.PI) u -= 2 * Math.PI;
            if (box != null)
            {
                if (u > box[1] + 1e-12) u = Math.Abs(u - box[1]) < Math.Abs(u - 2 * Math.PI - box[0]) ? box[1] : box[0];
                v = Math.Max(box[2], Math.Min(box[3], v));
            }
            return (u, v);
        }
        public override SurfaceBase Transformed(Xf x) => new CylSurf(x.Point(C), x.Dir(A), x.Dir(X), R * x.S) { V0 = V0 * x.S, V1 = V1 * x.S };
        public override (int, int, double[], double[], int, int, V[], double[]) Spline(double[] b)
        {
            var (o, k, ctrl, w) = new ArcCurve(C, A, X, R, b[0], b[1]).Spline();
            int n = ctrl.Length;
            var net = new V[n * 2]; var ww = new double[n * 2];
            for (int i = 0; i < n; i++) { net[i] = ctrl[i] + A * b[2]; net[i + n] = ctrl[i] + A * b[3]; ww[i] = ww[i + n] = w[i]; }
            return (o, 2, k, new[] { b[2], b[2], b[3], b[3] }, n, 2, net, ww);
        }
    }

    public sealed class SphereSurf : SurfaceBase
    {
        public V C, A, X, Y; public double R;
        public SphereSurf(V c, V axis, V x, double r)
        {
            C = c; A = axis.Unit; X = (x - A * x.Dot(A)).Unit; if (X.Len < 0.5) X = A.Perp; Y = A.Cross(X); R = r;
            U0 = 0; U1 = 2 * Math.PI; V0 = -Math.PI / 2; V1 = Math.PI / 2;
        }
        public override bool PeriodicU => true;
        public override V P(double u, double v) => C + ((X * Math.Cos(u) + Y * Math.Sin(u)) * Math.Cos(v) + A * Math.Sin(v)) * R;
        public override int Kind => 4004;
        public override (double, double) Closest(V p, double[] box = null)
        {
            var q = p - C;
            double u = Math.Atan2(q.Dot(Y), q.Dot(X)); if (u < 0) u += 2 * Math.PI;
            double v = Math.Atan2(q.Dot(A), Math.Sqrt(Math.Pow(q.Dot(X), 2) + Math.Pow(q.Dot(Y), 2)));
            return box == null ? (u, v) : Newton(p, Math.Max(box[0], Math.Min(box[1], u)), Math.Max(box[2], Math.Min(box[3], v)), box[0], box[1], box[2], box[3]);
        }
        public override SurfaceBase Transformed(Xf x) => new SphereSurf(x.Point(C), x.Dir(A), x.Dir(X), R * x.S);
    }

    public sealed class BSurf : SurfaceBase
    {
        public int OU, OV, NU, NV; public double[] KU, KV; public V[] Net; public double[] W;
        public BSurf(int ou, int ov, double[] ku, double[] kv, int nu, int nv, V[] net, double[] w)
        {
            OU = ou; OV = ov; KU = ku; KV = kv; NU = nu; NV = nv; Net = net; W = w;
            U0 = ku[ou - 1]; U1 = ku[nu]; V0 = kv[ov - 1]; V1 = kv[nv];
        }
        public override V P(double u, double v)
        {
            int su = Nurbs.Span(KU, OU, NU, u), sv = Nurbs.Span(KV, OV, NV, v);
            var bu = Nurbs.Basis(KU, OU, su, u); var bv = Nurbs.Basis(KV, OV, sv, v);
            V s = new V(); double ws = 0;
            for (int j = 0; j < OV; j++) for (int i = 0; i < OU; i++)
            {
                int f = (su - OU + 1 + i) + NU * (sv - OV + 1 + j);
                double a = bu[i] * bv[j] * (W?[f] ?? 1);
                s += Net[f] * a; ws += a;
            }
            return s / ws;
        }
        /// <summary>The point and its first partial derivatives, from the basis functions and their derivatives.</summary>
        (V p, V du, V dv) First(double u, double v)
        {
            u = Math.Max(U0, Math.Min(U1, u)); v = Math.Max(V0, Math.Min(V1, v));
            int su = Nurbs.Span(KU, OU, NU, u), sv = Nurbs.Span(KV, OV, NV, v);
            double[] bu = Nurbs.Basis(KU, OU, su, u), bv = Nurbs.Basis(KV, OV, sv, v), du = Nurbs.BasisD(KU, OU, su, u), dv = Nurbs.BasisD(KV, OV, sv, v);
            V a = new V(), au = new V(), av = new V(); double w = 0, wu = 0, wv = 0;
            for (int j = 0; j < OV; j++) for (int i = 0; i < OU; i++)
            {
                int f = (su - OU + 1 + i) + NU * (sv - OV + 1 + j);
                double wf = W?[f] ?? 1, b = bu[i] * bv[j] * wf, bdu = du[i] * bv[j] * wf, bdv = bu[i] * dv[j] * wf;
                a += Net[f] * b; au += Net[f] * bdu; av += Net[f] * bdv; w += b; wu += bdu; wv += bdv;
            }
            V p = a / w;
            return (p, (au - p * wu) / w, (av - p * wv) / w);
        }
        public override V D(double u, double v, int i, int j)
        {
            if (i == 0 && j == 0) return P(u, v);
            if (i + j == 1) { var f = First(u, v); return i == 1 ? f.du : f.dv; }
            // higher derivatives: differences of the first ones, kept inside the domain
            if (i > 0)
            {
                double h = (U1 - U0) * 1e-5, a = Math.Max(U0, u - h), b = Math.Min(U1, u + h);
                return (D(b, v, i - 1, j) - D(a, v, i - 1, j)) / (b - a);
            }
            double k = (V1 - V0) * 1e-5, c = Math.Max(V0, v - k), d = Math.Min(V1, v + k);
            return (D(u, d, i, j - 1) - D(u, c, i, j - 1)) / (d - c);
        }
        public override int Kind => 4006;
        public override SurfaceBase Transformed(Xf x) => new BSurf(OU, OV, KU, KV, NU, NV, Net.Select(x.Point).ToArray(), W);
        public override (int, int, double[], double[], int, int, V[], double[]) Spline(double[] b) => (OU, OV, KU, KV, NU, NV, Net, W);
    }

    /// <summary>Surfaces given by a function: offsets, revolutions, ruled walls, extrusions.</summary>
    public sealed class FuncSurf : SurfaceBase
    {
        readonly Func<double, double, V> f; readonly int kind; readonly bool periodic;
        public FuncSurf(Func<double, double, V> f, double u0, double u1, double v0, double v1, int kind, bool periodicU = false)
        { this.f = f; U0 = u0; U1 = u1; V0 = v0; V1 = v1; this.kind = kind; periodic = periodicU; }
        public override bool PeriodicU => periodic;
        public override V P(double u, double v) => f(u, v);
        public override int Kind => kind;
        public override SurfaceBase Transformed(Xf x) => new FuncSurf((u, v) => x.Point(f(u, v)), U0, U1, V0, V1, kind, periodic);

        public static FuncSurf Offset(SurfaceBase s, double d)
            => new FuncSurf((u, v) => s.P(u, v) + s.Normal(u, v) * d, s.U0, s.U1, s.V0, s.V1, 4008, s.PeriodicU);
        /// <summary>Straight lines from a(t) to b(t), u running over a's range mapped onto b's.</summary>
        public static FuncSurf Ruled(CurveBase a, CurveBase b, bool bReversed = false)
            => new FuncSurf((u, v) =>
            {
                double s = (u - a.Lo) / (a.Hi - a.Lo), tb = bReversed ? b.Hi - s * (b.Hi - b.Lo) : b.Lo + s * (b.Hi - b.Lo);
                return a.P(u) * (1 - v) + b.P(tb) * v;
            }, a.Lo, a.Hi, 0, 1, 4009);
        public static FuncSurf Revolve(CurveBase profile, V at, V axis)
        {
            V n = axis.Unit;
            return new FuncSurf((u, v) =>
            {
                V p = profile.P(v) - at, along = n * p.Dot(n), r = p - along;
                return at + along + r * Math.Cos(u) + n.Cross(r) * Math.Sin(u);
            }, 0, 2 * Math.PI, profile.Lo, profile.Hi, 4010, true);
        }
    }
}
