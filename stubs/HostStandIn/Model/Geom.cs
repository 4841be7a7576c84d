/* Stand-in for the host's geometry kernel (vectors, transforms, B-spline evaluation), written from
   the add-in's callers, not from the host's code: the small numeric helpers the stand-in's
   surfaces, curves and bodies are built on. Lengths are metres, as the add-in expects. */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HostStandIn
{
    /// <summary>A 3D point or vector.</summary>
    public struct V
    {
        public double X, Y, Z;
        public V(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static V Of(object o, int at = 0)
        {
            var a = o as double[] ?? (o as IEnumerable<double>)?.ToArray() ?? (o as float[])?.Select(f => (double)f).ToArray();
            if (a == null || a.Length < at + 2) throw new ArgumentException("a point needs 3 values");
            return new V(a[at], a[at + 1], a.Length > at + 2 ? a[at + 2] : 0);
        }
        public static V operator +(V a, V b) => new V(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V operator -(V a, V b) => new V(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V operator -(V a) => new V(-a.X, -a.Y, -a.Z);
        public static V operator *(V a, double s) => new V(a.X * s, a.Y * s, a.Z * s);
        public static V operator *(double s, V a) => a * s;
        public static V operator /(V a, double s) => new V(a.X / s, a.Y / s, a.Z / s);
        public double Dot(V b) => X * b.X + Y * b.Y + Z * b.Z;
        public V Cross(V b) => new V(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double Len => Math.Sqrt(X * X + Y * Y + Z * Z);
        public V Unit { get { double l = Len; return l > 1e-300 ? this / l : new V(0, 0, 0); } }
        public double[] A => new[] { X, Y, Z };
        /// <summary>Any unit vector at right angles to this one.</summary>
        public V Perp { get { V n = Unit, a = Math.Abs(n.X) < 0.9 ? new V(1, 0, 0) : new V(0, 1, 0); return (a - n * a.Dot(n)).Unit; } }
        public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
    }

    /// <summary>A rigid transform with scale: p' = S·R·p + T (the math utility's 16-value layout).</summary>
    public sealed class Xf
    {
        public double[] R = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };   // rows
        public V T;
        public double S = 1;
        public V Point(V p) => Dir(p) * S + T;
        public V Dir(V d) => new V(R[0] * d.X + R[1] * d.Y + R[2] * d.Z, R[3] * d.X + R[4] * d.Y + R[5] * d.Z, R[6] * d.X + R[7] * d.Y + R[8] * d.Z);
        /// <summary>The 16 values: the 3x3 rotation by columns of the host's layout, translation, scale, 3 unused.</summary>
        public double[] Array16()
        {
            var a = new double[16];
            // a[0..8] hold the rotation so that p' = (p.x a0 + p.y a3 + p.z a6, ...) as the add-in multiplies
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) a[j * 3 + i] = R[i * 3 + j];
            a[9] = T.X; a[10] = T.Y; a[11] = T.Z; a[12] = S;
            return a;
        }
        public static Xf From16(double[] a)
        {
            var x = new Xf { T = new V(a[9], a[10], a[11]), S = a.Length > 12 && a[12] != 0 ? a[12] : 1 };
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) x.R[i * 3 + j] = a[j * 3 + i];
            return x;
        }
        public Xf Inverse()
        {
            var x = new Xf { S = 1 / S };
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) x.R[i * 3 + j] = R[j * 3 + i];
            x.T = -(x.Dir(T) * x.S);
            return x;
        }
        /// <summary>this after first: p -> this(first(p)).</summary>
        public Xf After(Xf first)
        {
            var x = new Xf { S = S * first.S };
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
                x.R[i * 3 + j] = R[i * 3] * first.R[j] + R[i * 3 + 1] * first.R[3 + j] + R[i * 3 + 2] * first.R[6 + j];
            x.T = Point(first.T);
            return x;
        }
        public static Xf Frame(V origin, V xAxis, V yAxis, V zAxis)
        {
            // maps local (x, y, z) to origin + x X + y Y + z Z
            var x = new Xf { T = origin };
            x.R = new[] { xAxis.X, yAxis.X, zAxis.X, xAxis.Y, yAxis.Y, zAxis.Y, xAxis.Z, yAxis.Z, zAxis.Z };
            return x;
        }
    }

    /// <summary>B-spline basis evaluation (Cox-de Boor) shared by curves and surfaces.</summary>
    public static class Nurbs
    {
        public static int Span(double[] k, int order, int n, double t)
        {
            int p = order - 1;
            if (t >= k[n]) return n - 1;
            if (t <= k[p]) return p;
            int lo = p, hi = n;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (t < k[mid]) hi = mid; else lo = mid; }
            return lo;
        }

        /// <summary>The order non-zero basis values at t, for the control points span-p .. span.</summary>
        public static double[] Basis(double[] k, int order, int span, double t)
        {
            int p = order - 1;
            var N = new double[order]; var left = new double[order]; var right = new double[order];
            N[0] = 1;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - k[span + 1 - j]; right[j] = k[span + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    double d = right[r + 1] + left[j - r];
                    double tmp = d == 0 ? 0 : N[r] / d;
                    N[r] = saved + right[r + 1] * tmp;
                    saved = left[j - r] * tmp;
                }
                N[j] = saved;
            }
            return N;
        }

        /// <summary>The first derivatives of the order non-zero basis functions at t (same indices as Basis).</summary>
        public static double[] BasisD(double[] k, int order, int span, double t)
        {
            int p = order - 1;
            var d = new double[order];
            if (p == 0) return d;
            var low = Basis(k, order - 1, span, t);       // degree p-1, for span-p+1 .. span
            for (int j = 0; j <= p; j++)
            {
                int i = span - p + j;
                double a = j >= 1 ? low[j - 1] : 0, b = j < p ? low[j] : 0;
                double da = k[i + p] - k[i], db = k[i + p + 1] - k[i + 1];
                d[j] = p * ((da == 0 ? 0 : a / da) - (db == 0 ? 0 : b / db));
            }
            return d;
        }

        /// <summary>Clamped uniform knots for n points of the given order on [0, 1].</summary>
        public static double[] Clamped(int n, int order)
        {
            var k = new double[n + order];
            int inner = n - order;
            for (int i = 0; i < k.Length; i++)
                k[i] = i < order ? 0 : i >= n ? 1 : (double)(i - order + 1) / (inner + 1);
            return k;
        }

        /// <summary>Interpolating cubic through the points (chord-length parameters): knots and control points.</summary>
        public static (double[] knots, V[] ctrl) Interpolate(IList<V> pts, double[] at = null, V? d0 = null, V? d1 = null)
        {
            int n = pts.Count;
            if ((d0 != null || d1 != null) && n + (d0 != null ? 1 : 0) + (d1 != null ? 1 : 0) >= 4) return WithEnds(pts, d0, d1);
            if (n < 4)
            {
                // a polyline of order n (n >= 2): degree n-1 through its ends
                var kk = Clamped(n, n);
                return (kk, pts.ToArray());
            }
            var t = at ?? new double[n];
            if (at == null)
            {
                for (int i = 1; i < n; i++) t[i] = t[i - 1] + Math.Max((pts[i] - pts[i - 1]).Len, 1e-12);
                for (int i = 0; i < n; i++) t[i] /= t[n - 1];
            }
            var k = new double[n + 4];
            for (int i = 0; i < 4; i++) { k[i] = 0; k[n + i] = 1; }
            for (int j = 1; j < n - 3; j++) k[j + 3] = (t[j] + t[j + 1] + t[j + 2]) / 3;
            // solve the collocation system (banded, solved densely: n stays small)
            var A = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                int s = Span(k, 4, n, t[i]);
                var b = Basis(k, 4, s, t[i]);
                for (int j = 0; j < 4; j++) A[i, s - 3 + j] = b[j];
            }
            var ctrl = Solve(A, pts.ToArray());
            return (k, ctrl);
        }

        /// <summary>A cubic through the points whose end derivatives (over parameters 0..1) are given.</summary>
        static (double[], V[]) WithEnds(IList<V> pts, V? d0, V? d1)
        {
            int n = pts.Count, m = n + (d0 != null ? 1 : 0) + (d1 != null ? 1 : 0);
            var t = new double[n];
            for (int i = 1; i < n; i++) t[i] = t[i - 1] + Math.Max((pts[i] - pts[i - 1]).Len, 1e-12);
            for (int i = 0; i < n; i++) t[i] /= t[n - 1];
            var k = new double[m + 4];
            for (int i = 0; i < 4; i++) { k[i] = 0; k[m + i] = 1; }
            for (int j = 1; j <= m - 4; j++)
            {
                double x = j * (n - 1.0) / (m - 3); int a = Math.Min((int)x, n - 2);
                k[3 + j] = t[a] + (t[a + 1] - t[a]) * (x - a);
            }
            var A = new double[m, m]; var b = new V[m]; int row = 0;
            A[row, 0] = 1; b[row++] = pts[0];
            if (d0 != null) { double f = 3 / k[4]; A[row, 0] = -f; A[row, 1] = f; b[row++] = d0.Value; }
            for (int i = 1; i < n - 1; i++)
            {
                int s = Span(k, 4, m, t[i]); var N = Basis(k, 4, s, t[i]);
                for (int j = 0; j < 4; j++) A[row, s - 3 + j] = N[j];
                b[row++] = pts[i];
            }
            if (d1 != null) { double f = 3 / (1 - k[m - 1]); A[row, m - 2] = -f; A[row, m - 1] = f; b[row++] = d1.Value; }
            A[row, m - 1] = 1; b[row] = pts[n - 1];
            return (k, Solve(A, b));
        }

        static V[] Solve(double[,] A, V[] b)
        {
            int n = b.Length;
            var x = (V[])b.Clone();
            for (int c = 0; c < n; c++)
            {
                int piv = c;
                for (int r = c + 1; r < n; r++) if (Math.Abs(A[r, c]) > Math.Abs(A[piv, c])) piv = r;
                if (piv != c)
                {
                    for (int j = 0; j < n; j++) { var tmp = A[c, j]; A[c, j] = A[piv, j]; A[piv, j] = tmp; }
                    var tv = x[c]; x[c] = x[piv]; x[piv] = tv;
                }
                double d = A[c, c];
                if (Math.Abs(d) < 1e-300) continue;
                for (int r = 0; r < n; r++)
                {
                    if (r == c || A[r, c] == 0) continue;
                    double f = A[r, c] / d;
                    for (int j = c; j < n; j++) A[r, j] -= f * A[c, j];
                    x[r] = x[r] - x[c] * f;
                }
            }
            for (int i = 0; i < n; i++) x[i] = x[i] / A[i, i];
            return x;
        }
    }

    /// <summary>Packing of two ints into one double, as the add-in packs B-spline properties.</summary>
    public static class Packed
    {
        public static int[] Ints(double[] d)
        {
            var r = new int[d.Length * 2];
            for (int i = 0; i < d.Length; i++)
            {
                var b = BitConverter.GetBytes(d[i]);
                r[2 * i] = BitConverter.ToInt32(b, 0); r[2 * i + 1] = BitConverter.ToInt32(b, 4);
            }
            return r;
        }
        public static double Pair(int a, int b)
            => BitConverter.ToDouble(BitConverter.GetBytes(a).Concat(BitConverter.GetBytes(b)).ToArray(), 0);
        public static double[] Doubles(object o) => o as double[] ?? (o as IEnumerable<double>)?.ToArray()
            ?? (o as object[])?.Select(Convert.ToDouble).ToArray();
    }
}
