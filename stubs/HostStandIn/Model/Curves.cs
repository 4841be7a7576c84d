/* Stand-in for the host's curves (line, circle/arc, B-spline, curves derived from other geometry),
   written from the add-in's callers, not from the host's code. Each curve evaluates for real:
   points, derivatives, closest points, lengths, tessellation and its B-spline form. */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    public abstract class CurveBase : Curve
    {
        /// <summary>The parameter range this curve is bounded to.</summary>
        public double Lo, Hi;
        public abstract V P(double t);
        /// <summary>The k-th derivative; by central differences unless a curve knows better.</summary>
        public virtual V D(double t, int k)
        {
            if (k == 0) return P(t);
            // Derivatives of order two and up come from central differences with a step of one
            // ten-thousandth of the range, so in this stub they are approximations, whereas the
            // host evaluates curve derivatives exactly. LineCurve and ArcCurve override this with
            // exact formulas, and BCurve does so for the first derivative only.
            double h = Math.Max(Hi - Lo, 1e-9) * 1e-4;
            return (D(t + h, k - 1) - D(t - h, k - 1)) / (2 * h);
        }
        public virtual bool Periodic => false;
        public abstract int Kind { get; }
        public abstract CurveBase Transformed(Xf x);
        public CurveBase Trim(double lo, double hi) { var c = (CurveBase)MemberwiseClone(); c.Lo = lo; c.Hi = hi; return c; }
        public bool IsClosedCurve => (P(Lo) - P(Hi)).Len < 1e-9;

        /// <summary>The parameter of the point nearest p, within [Lo, Hi].</summary>
        public virtual double Param(V p)
        {
            int n = 64;
            double best = Lo, bd = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                double t = Lo + (Hi - Lo) * i / n, d = (P(t) - p).Len;
                if (d < bd) { bd = d; best = t; }
            }
            // Newton on f(t) = C'(t).(C(t) - p), kept in range; a step that moves away is halved
            for (int it = 0; it < 30; it++)
            {
                V c = P(best), d1 = D(best, 1), d2 = D(best, 2);
                double f = d1.Dot(c - p), df = d1.Dot(d1) + d2.Dot(c - p);
                if (df <= 1e-300) df = d1.Dot(d1);
                if (df <= 1e-300) break;
                double step = f / df, nt = best;
                for (int h = 0; h < 30; h++, step /= 2)
                {
                    nt = Math.Max(Lo, Math.Min(Hi, best - step));
                    if ((P(nt) - p).Len <= bd) break;
                }
                double nd = (P(nt) - p).Len;
                if (nd > bd) break;
                bool done = Math.Abs(nt - best) < 1e-14 * Math.Max(1, Math.Abs(best));
                best = nt; bd = nd;
                if (done) break;
            }
            return best;
        }

        public double Length(double a, double b)
        {
            // Gauss-Legendre (5 points) on 32 pieces
            double[] x = { -0.9061798459, -0.5384693101, 0, 0.5384693101, 0.9061798459 };
            double[] w = { 0.2369268851, 0.4786286705, 0.5688888889, 0.4786286705, 0.2369268851 };
            int n = 32; double s = 0, h = (b - a) / n;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < 5; j++) s += w[j] * D(a + h * (i + 0.5 + x[j] / 2), 1).Len * h / 2;
            return Math.Abs(s);
        }

        /// <summary>Sample parameters from a to b with chords within tol (and at least min pieces).</summary>
        public List<double> Samples(double a, double b, double tol = 1e-5, int min = 1)
        {
            var ts = new List<double> { a };
            void Split(double t0, double t1, int depth)
            {
                double tm = (t0 + t1) / 2;
                V m = P(tm), c = (P(t0) + P(t1)) / 2;
                if (depth < 14 && ((m - c).Len > tol || depth < 2)) { Split(t0, tm, depth + 1); Split(tm, t1, depth + 1); }
                else ts.Add(t1);
            }
            for (int i = 0; i < min; i++) Split(a + (b - a) * i / min, a + (b - a) * (i + 1) / min, Kind == 3001 ? 20 : 0);
            return ts;
        }

        /// <summary>The B-spline form: order, knots, control points, weights (null when polynomial).</summary>
        public virtual (int order, double[] knots, V[] ctrl, double[] w) Spline()
        {
            var pts = Enumerable.Range(0, 25).Select(i => P(Lo + (Hi - Lo) * i / 24)).ToList();
            var (k, c) = Nurbs.Interpolate(pts);
            return (Math.Min(4, pts.Count), k.Select(x => Lo + (Hi - Lo) * x).ToArray(), c, null);
        }

        // ---- the interface ----
        public virtual object CircleParams => null;
        public int Identity() => Kind;
        public bool IsLine() => Kind == 3001;
        public bool IsCircle() => Kind == 3002;
        public bool GetEndParams(out double Start, out double End, out bool IsClosed, out bool IsPeriodic)
        {
            Start = Lo; End = Hi; IsClosed = IsClosedCurve; IsPeriodic = Periodic && IsClosed; return true;
        }
        public object Evaluate2(double Parameter, int NumDerivs)
        {
            var r = new List<double>();
            for (int k = 0; k <= NumDerivs; k++) r.AddRange(D(Parameter, k).A);
            return r.ToArray();
        }
        public double ReverseEvaluate(double X, double Y, double Z) => Param(new V(X, Y, Z));
        public object GetClosestPointOn(double X, double Y, double Z)
        {
            double t = Param(new V(X, Y, Z));
            return P(t).A.Concat(new[] { t }).ToArray();
        }
        public double GetLength3(double StartParam, double EndParam) => Length(StartParam, EndParam);
        public object GetTessPts(double ChordTolerance, double LengthTolerance, object StartPoint, object EndPoint)
        {
            // LengthTolerance is ignored in this stub, while the host's tessellation also takes it
            // into account. A ChordTolerance below 1e-8 is raised to 1e-8, and a null StartPoint
            // or EndPoint stands for the curve's own end.
            double a = StartPoint == null ? Lo : Param(V.Of(StartPoint)), b = EndPoint == null ? Hi : Param(V.Of(EndPoint));
            if (Periodic && b <= a + 1e-12) b += Hi - Lo;
            return Samples(a, b, Math.Max(ChordTolerance, 1e-8)).SelectMany(t => P(t).A).ToArray();
        }
        public Curve CreateTrimmedCurve2(double X1, double Y1, double Z1, double X2, double Y2, double Z2)
        {
            double a = Param(new V(X1, Y1, Z1)), b = Param(new V(X2, Y2, Z2));
            if (Periodic && b <= a + 1e-12) b += 2 * Math.PI;
            if (b < a) { var t = a; a = b; b = t; }
            return Trim(a, b);
        }
        public SplineParamData GetBCurveParams5(bool WantCubic, bool WantNRational, bool ForceNonPeriodic, bool IsClosed)
        {
            // All four flags are ignored in this stub: the curve's own spline form comes back at
            // whatever order and rationality it has, and Periodic stays 0. The host instead
            // converts to cubic or non-rational form and honours the periodic and closed flags
            // when they are asked for.
            var (order, knots, ctrl, w) = Spline();
            int dim = w == null ? 3 : 4;
            // rational control points come weighted (x w, y w, z w, w), as the add-in divides them back
            var pts = ctrl.SelectMany((c, i) => w == null ? c.A : (c * w[i]).A.Concat(new[] { w[i] })).ToArray();
            return new SplineData { Dimension = dim, Order = order, ControlPointsCount = ctrl.Length, Knots = knots, Points = pts };
        }
    }

    public sealed class LineCurve : CurveBase
    {
        public V Root, Dir;
        /// <summary>
        /// A line made without bounds spans parameters -1000 to 1000 in this stub, and Param clamps
        /// to that span, whereas a line from the host's modeler is unbounded.
        /// </summary>
        public LineCurve(V root, V dir, double lo = -1000, double hi = 1000) { Root = root; Dir = dir.Unit; Lo = lo; Hi = hi; }
        public override V P(double t) => Root + Dir * t;
        public override V D(double t, int k) => k == 0 ? P(t) : k == 1 ? Dir : new V();
        public override int Kind => 3001;
        public override double Param(V p) => Math.Max(Lo, Math.Min(Hi, (p - Root).Dot(Dir)));
        public override CurveBase Transformed(Xf x) => new LineCurve(x.Point(Root), x.Dir(Dir), Lo * x.S, Hi * x.S);
        public override (int, double[], V[], double[]) Spline() => (2, new[] { Lo, Lo, Hi, Hi }, new[] { P(Lo), P(Hi) }, null);
    }

    public sealed class ArcCurve : CurveBase
    {
        public V C, N, X, Y; public double R;
        public ArcCurve(V c, V axis, V xDir, double r, double lo = 0, double hi = 2 * Math.PI)
        {
            C = c; N = axis.Unit; X = (xDir - N * xDir.Dot(N)).Unit; if (X.Len < 0.5) X = N.Perp; Y = N.Cross(X); R = r; Lo = lo; Hi = hi;
        }
        public override V P(double t) => C + (X * Math.Cos(t) + Y * Math.Sin(t)) * R;
        public override V D(double t, int k)
        {
            if (k == 0) return P(t);
            double a = t + k * Math.PI / 2;
            return (X * Math.Cos(a) + Y * Math.Sin(a)) * R;
        }
        public override bool Periodic => true;
        public override int Kind => 3002;
        public override object CircleParams => C.A.Concat(N.A).Concat(new[] { R }).ToArray();
        public override double Param(V p)
        {
            var q = p - C;
            double a = Math.Atan2(q.Dot(Y), q.Dot(X));
            while (a < Lo - 1e-12) a += 2 * Math.PI;
            while (a > Lo + 2 * Math.PI - 1e-12) a -= 2 * Math.PI;
            if (a <= Hi + 1e-12) return Math.Min(a, Hi);
            // outside the arc: the nearer end
            return (P(Lo) - p).Len <= (P(Hi) - p).Len ? Lo : Hi;
        }
        public override CurveBase Transformed(Xf x) => new ArcCurve(x.Point(C), x.Dir(N), x.Dir(X), R * x.S, Lo, Hi);
        public override (int, double[], V[], double[]) Spline()
        {
            // exact rational quadratic: pieces of at most a quarter turn
            int n = Math.Max(1, (int)Math.Ceiling((Hi - Lo) / (Math.PI / 2) - 1e-9));
            double step = (Hi - Lo) / n, wm = Math.Cos(step / 2);
            var ctrl = new List<V>(); var w = new List<double>(); var k = new List<double> { Lo, Lo, Lo };
            for (int i = 0; i < n; i++)
            {
                double a = Lo + i * step;
                if (i == 0) { ctrl.Add(P(a)); w.Add(1); }
                V mid = C + (X * Math.Cos(a + step / 2) + Y * Math.Sin(a + step / 2)) * (R / wm);
                ctrl.Add(mid); w.Add(wm); ctrl.Add(P(a + step)); w.Add(1);
                k.Add(a + step); k.Add(a + step);
            }
            k.Add(Hi);
            k[k.Count - 2] = Hi; k[k.Count - 3] = Hi;
            return (3, k.ToArray(), ctrl.ToArray(), w.ToArray());
        }
    }

    public sealed class BCurve : CurveBase
    {
        public int Order; public double[] Knots; public V[] Ctrl; public double[] W;
        public BCurve(int order, double[] knots, V[] ctrl, double[] w)
        {
            Order = order; Knots = knots; Ctrl = ctrl; W = w;
            Lo = knots[order - 1]; Hi = knots[ctrl.Length];
        }
        public override V P(double t)
        {
            int s = Nurbs.Span(Knots, Order, Ctrl.Length, t);
            var b = Nurbs.Basis(Knots, Order, s, t);
            V sum = new V(); double ws = 0;
            for (int j = 0; j < Order; j++)
            {
                int i = s - Order + 1 + j; double a = b[j] * (W?[i] ?? 1);
                sum += Ctrl[i] * a; ws += a;
            }
            return sum / ws;
        }
        public override V D(double t, int k)
        {
            if (k == 0) return P(t);
            if (k == 1)
            {
                // from the basis functions' derivatives (rational: the quotient rule)
                t = Math.Max(Lo, Math.Min(Hi, t));
                int s = Nurbs.Span(Knots, Order, Ctrl.Length, t);
                double[] b = Nurbs.Basis(Knots, Order, s, t), db = Nurbs.BasisD(Knots, Order, s, t);
                V a = new V(), da = new V(); double w = 0, dw = 0;
                for (int j = 0; j < Order; j++)
                {
                    int i = s - Order + 1 + j; double wi = W?[i] ?? 1;
                    a += Ctrl[i] * (b[j] * wi); da += Ctrl[i] * (db[j] * wi); w += b[j] * wi; dw += db[j] * wi;
                }
                return (da - a / w * dw) / w;
            }
            // one-sided near the ends so the stencil stays in the domain
            double h = (Hi - Lo) * 1e-4, t0 = Math.Max(Lo, t - h), t1 = Math.Min(Hi, t + h);
            return (D(t1, k - 1) - D(t0, k - 1)) / (t1 - t0);
        }
        public override int Kind => 3005;
        public override CurveBase Transformed(Xf x) => new BCurve(Order, Knots, Ctrl.Select(x.Point).ToArray(), W) { Lo = Lo, Hi = Hi };
        public override (int, double[], V[], double[]) Spline() => (Order, Knots, Ctrl, W);
    }

    /// <summary>A curve given by a function (iso-curves of surfaces, offsets of edges, intersections).</summary>
    public sealed class FuncCurve : CurveBase
    {
        readonly Func<double, V> f; readonly int kind; readonly Func<Xf, Func<double, V>> xform;
        public FuncCurve(Func<double, V> f, double lo, double hi, int kind = 3006, Func<Xf, Func<double, V>> xform = null)
        { this.f = f; Lo = lo; Hi = hi; this.kind = kind; this.xform = xform; }
        public override V P(double t) => f(t);
        public override int Kind => kind;
        public override CurveBase Transformed(Xf x) => new FuncCurve(xform != null ? xform(x) : (t => x.Point(f(t))), Lo, Hi, kind);
    }

    /// <summary>A B-spline's data as the host hands it out and takes it in (sketch splines, GetBCurveParams5).</summary>
    public sealed class SplineData : SplineParamData
    {
        public int Dimension { get; set; } = 3;
        public int Order { get; set; }
        public int Periodic { get; set; }
        public int ControlPointsCount { get; set; }
        public double[] Knots, Points;
        public bool GetControlPoints(out object ControlPoints) { ControlPoints = Points; return Points != null; }
        public bool SetControlPoints(object ControlPoints) { Points = Packed.Doubles(ControlPoints); return Points != null; }
        public bool GetKnotPoints(out object KnotPoints) { KnotPoints = Knots; return Knots != null; }
        public bool SetKnotPoints(object KnotPoints) { Knots = Packed.Doubles(KnotPoints); return Knots != null; }

        /// <summary>The curve this data describes (points may be weighted when Dimension is 4).</summary>
        public BCurve ToCurve()
        {
            int n = ControlPointsCount, d = Dimension;
            var ctrl = new V[n]; double[] w = d >= 4 ? new double[n] : null;
            for (int i = 0; i < n; i++)
            {
                double wi = d >= 4 ? Points[i * d + 3] : 1;
                ctrl[i] = new V(Points[i * d], Points[i * d + 1], d >= 3 ? Points[i * d + 2] : 0) / wi;
                if (w != null) w[i] = wi;
            }
            return new BCurve(Order, Knots, ctrl, w);
        }
    }

    public sealed class EdgeParams : CurveParamData
    {
        public double UMinValue { get; set; }
        public double UMaxValue { get; set; }
        public object StartPoint { get; set; }
        public object EndPoint { get; set; }
        public bool Sense { get; set; }
        public int CurveType { get; set; }
    }
}
