#nullable disable
namespace AdvancedSurfaceTools

{
public static class BlendFit
{
    internal static double TurnWeight;   // investigation knob
    /// <summary>Investigation: collects deduped dense input when non-null.</summary>
    internal static System.Collections.Generic.List<Vec2[]> Dump;
    /// <summary>Model curve samples per span.</summary>
    private const int PerSpan = 12;

    public static Vec2[] Fit (Vec2[] dense, bool closed, double tol, int maxPoints = 150)
    {
        Vec2[] pts = Dedupe (dense, closed);
        Dump?.Add (pts);
        int n = pts.Length;
        // Two points or fewer are already their own fit.
        if (n <= 2) return pts;
        int segs = closed ? n : n - 1;
        var seg = new double[segs];
        double total = 0;
        for (int i = 0; i < segs; i++)
        {
            seg[i] = (pts[(i + 1) % n] - pts[i]).Length;
            total += seg[i];
        }
        // All points coincide after dedupe, so the end points are returned as a degenerate line.
        if (total <= 0) return new[] { pts[0], pts[n - 1] };
        // turning adds to the station length, weighted by total length per full turn.
        double tw = TurnWeight * total / (2 * System.Math.PI);
        double totalTurn = 0;
        var cum = new double[segs + 1];
        for (int i = 0; i < segs; i++)
        {
            double turn = 0;
            // An open chain has no incoming leg at its first point, so no turn is counted there.
            if (closed || i > 0)
            {
                var u = pts[i] - pts[(i - 1 + n) % n];
                var v = pts[(i + 1) % n] - pts[i];
                turn = System.Math.Abs (System.Math.Atan2 (u.X * v.Y - u.Y * v.X, u.X * v.X + u.Y * v.Y));
            }
            totalTurn += turn;
            cum[i + 1] = cum[i] + seg[i] + tw * turn;
        }
        // Start with one span per 45 degrees of turn, at least 3 (4 closed).
        int start = System.Math.Max (closed ? 4 : 3,
            (int)System.Math.Ceiling (totalTurn / (System.Math.PI / 4)));
        var fractions = new System.Collections.Generic.List<double> (
            System.Linq.Enumerable.Select (
                System.Linq.Enumerable.Range (0, closed ? start : start + 1),
                k => (double)k / start));
        while (true)
        {
            int [] at;
            var coarse = Place (pts, cum, fractions, closed, out at);
            var model = Curve (coarse, closed);
            var dev = SpanDeviation (pts, at, model, closed);
            // at the point cap the last fit is returned even if it misses tol.
            if (coarse.Length >= maxPoints || System.Linq.Enumerable.All (dev, d => d <= tol)) return coarse;
            // Halve each span whose samples deviate beyond tol, then grade
            // neighbouring spans.
            var split = new System.Collections.Generic.List<double>();
            for (int i = 0; i < dev.Length; i++)
            {
                // The last closed span runs to 1.0, which wraps back to the first station.
                double lo = fractions[i], hi = i + 1 < fractions.Count ? fractions[i + 1] : 1.0;
                split.Add (lo);
                if (dev[i] > tol) split.Add ((lo + hi) / 2);
            }
            if (!closed) split.Add (1.0);
            fractions = Grade (split, closed);
        }
    }

    /// <summary>Halve every span more than twice as long as a neighbour,
    /// for up to eight rounds.</summary>
    private static System.Collections.Generic.List<double> Grade (System.Collections.Generic.List<double> f, bool closed)
    {
        for (int round = 0; round < 8; round++)
        {
            int spans = closed ? f.Count : f.Count - 1;
            // Closed indexes wrap, so span -1 is the last span.
            double Len (int k) { k = closed ? ((k % spans) + spans) % spans : k;
                return (k + 1 < f.Count ? f[k + 1] : 1.0) - f[k]; }
            var next = new System.Collections.Generic.List<double>();
            bool changed = false;
            for (int i = 0; i < spans; i++)
            {
                next.Add (f[i]);
                double l = Len (i);
                // The 1e-12 slack stops two spans of equal length from both splitting on rounding
                // noise.
                if (((closed || i > 0) && l > 2 * Len (i - 1) + 1e-12)
                    || ((closed || i + 1 < spans) && l > 2 * Len (i + 1) + 1e-12))
                {
                    next.Add (f[i] + l / 2);
                    changed = true;
                }
            }
            if (!closed) next.Add (1.0);
            f = next;
            if (!changed) break;
        }
        return f;
    }

    /// <summary>Dense samples placed at the station fractions of the
    /// cumulative length, with the dense index each one falls in.</summary>
    internal static Vec2[] Place (Vec2[] p, double[] cum, System.Collections.Generic.IList<double> f, bool closed, out int[] at)
    {
        int n = p.Length, segs = cum.Length - 1;
        var outPts = new Vec2[f.Count];
        at = new int[f.Count];
        int seg = 0;
        for (int k = 0; k < f.Count; k++)
        {
            double target = cum[segs] * f[k];
            while (seg < segs - 1 && cum[seg + 1] < target) seg++;
            double segLen = cum[seg + 1] - cum[seg];
            outPts[k] = segLen <= 0 ? p[seg] : Vec2.Lerp (p[seg], p[(seg + 1) % n], (target - cum[seg]) / segLen);
            at[k] = seg;
        }
        if (!closed)
        {
            // Rounding may leave the last target short of the end, so the open end is set exactly.
            outPts[f.Count - 1] = p[n - 1];   // open: final point is exact
            at[f.Count - 1] = n - 1;
        }
        return outPts;
    }

    /// <summary>Place over an even station set.</summary>
    internal static Vec2[] Spread (Vec2[] p, double[] cum, int spans, bool closed, out int[] at)
        => Place (p, cum, System.Linq.Enumerable.ToList (System.Linq.Enumerable.Select (
            System.Linq.Enumerable.Range (0, closed ? spans : spans + 1),
            k => (double)k / spans)), closed, out at);

    /// <summary>Per span: the largest distance from its dense samples to the
    /// model polyline around that span.</summary>
    private static double[] SpanDeviation (Vec2[] pts, int[] at, System.Collections.Generic.List<Vec2> m, bool closed)
    {
        int spans = closed ? at.Length : at.Length - 1;
        int mn = m.Count - 1;   // model polyline segments
        int n = pts.Length;
        var dev = new double[spans];
        for (int s = 0; s < spans; s++)
        {
            int from = at[s] + 1;
            // The last closed span ends at the first station one wrap on, so the index runs past n
            // and is taken modulo n.
            int to = s + 1 < at.Length ? at[s + 1] : at[0] + n;
            for (int i = from; i <= to; i++)
            {
                Vec2 v = pts[i % n];
                double best = double.MaxValue;
                // Only the model segments of this span and its two neighbours are searched,
                // PerSpan samples each.
                for (int j = (s - 1) * PerSpan; j < (s + 2) * PerSpan; j++)
                {
                    int k = closed ? ((j % mn) + mn) % mn : j;   // model segment k..k+1
                    if (k < 0 || k >= mn) continue;
                    var d = m[k + 1] - m[k];
                    double den = d.X * d.X + d.Y * d.Y;
                    double t = den < 1e-24 ? 0 : System.Math.Max (0, System.Math.Min (1,
                        ((v.X - m[k].X) * d.X + (v.Y - m[k].Y) * d.Y) / den));
                    var pr = m[k] + d * t;
                    best = System.Math.Min (best, (pr - v).Length);
                }
                dev[s] = System.Math.Max (dev[s], best);
            }
        }
        return dev;
    }

    /// <summary>Drop consecutive duplicates, and the closing twin of a
    /// closed polygon (the fit wants distinct points + its own closure).</summary>
    private static Vec2[] Dedupe (Vec2[] p, bool closed)
    {
        var list = new System.Collections.Generic.List<Vec2>();
        foreach (var v in p)
            if (list.Count == 0 || (v - list[list.Count - 1]).Length > 1e-9) list.Add (v);
        // A closed input that repeats its start point would otherwise give a zero-length closing
        // leg.
        if (closed && list.Count > 1 && (list[0] - list[list.Count - 1]).Length <= 1e-9)
            list.RemoveAt (list.Count - 1);
        return list.ToArray ();
    }

    /// <summary>The model curve through the fitted points: a chord-length
    /// cubic spline, sampled perSpan times per span.</summary>
    public static System.Collections.Generic.List<Vec2> Curve (Vec2[] fit, bool closed, int perSpan = PerSpan)
    {
        // Cubic spline THROUGH the fitted points, not-a-knot ends; closed loops
        // are periodic. This is the shared model the fit, the deviation check
        // and the output curve are all measured against.
        int n = fit.Length;
        if (n < 2 || (!closed && n == 2) || (closed && n < 3)) return new System.Collections.Generic.List<Vec2> (fit);
        int segs = closed ? n : n - 1;
        var h = new double[segs];
        // Leg lengths are clamped above zero so the spline terms never divide by zero.
        for (int i = 0; i < segs; i++) h[i] = System.Math.Max (1e-12, (fit[(i + 1) % n] - fit[i]).Length);
        var outp = new System.Collections.Generic.List<Vec2>();
        if (!closed && n == 3)
        {
            // Three points: one quadratic through all of them, since the
            // linear system below is degenerate here.
            double t1 = h[0], t2 = h[0] + h[1];
            Vec2 Q (double s) => fit[0] * ((s - t1) * (s - t2) / (t1 * t2))
                + fit[1] * (s * (s - t2) / (t1 * (t1 - t2)))
                + fit[2] * (s * (s - t1) / (t2 * (t2 - t1)));
            for (int s = 0; s < 2; s++)
            for (int j = 0; j < perSpan || (s == 1 && j == perSpan); j++)
                outp.Add (Q ((s == 0 ? 0 : t1) + h[s] * j / perSpan));
            return outp;
        }
        var A = new double[n, n];
        var bx = new double[n];
        var by = new double[n];
        for (int i = 0; i < n; i++)
        {
            if (!closed && (i == 0 || i == n - 1)) continue;
            int im = (i - 1 + n) % n, ip = (i + 1) % n;
            double h0 = h[(i - 1 + segs) % segs], h1 = h[i % segs];
            // Standard second-moment equations for a cubic spline, one row per interior (or,
            // closed, every) point.
            A[i, im] += h0; A[i, i] += 2 * (h0 + h1); A[i, ip] += h1;
            bx[i] = 6 * ((fit[ip].X - fit[i].X) / h1 - (fit[i].X - fit[im].X) / h0);
            by[i] = 6 * ((fit[ip].Y - fit[i].Y) / h1 - (fit[i].Y - fit[im].Y) / h0);
        }
        if (!closed)
        {
            // Not-a-knot rows make the third derivative continuous at the second and next-to-last
            // points, for example h0 M2 - (h0+h1) M1 + h1 M0 = 0 at the start.
            A[0, 0] = h[1]; A[0, 1] = -(h[0] + h[1]); A[0, 2] = h[0];
            A[n - 1, n - 3] = h[n - 2]; A[n - 1, n - 2] = -(h[n - 3] + h[n - 2]); A[n - 1, n - 1] = h[n - 3];
        }
        // Solve works in place, so the matrix is copied for the first solve and reused for the
        // second.
        var Mx = Solve ((double[,])A.Clone (), bx);
        var My = Solve (A, by);
        for (int i = 0; i < segs; i++)
        {
            int j = (i + 1) % n;
            double hi = h[i];
            // Each span gives perSpan samples without its end point; only the last span adds its
            // end, so shared points are not repeated.
            for (int s = 0; s < perSpan || (i == segs - 1 && s == perSpan); s++)
            {
                double hb = hi * s / perSpan, ha = hi - hb;
                double x = Mx[i] * ha * ha * ha / (6 * hi) + Mx[j] * hb * hb * hb / (6 * hi)
                         + (fit[i].X / hi - Mx[i] * hi / 6) * ha + (fit[j].X / hi - Mx[j] * hi / 6) * hb;
                double y = My[i] * ha * ha * ha / (6 * hi) + My[j] * hb * hb * hb / (6 * hi)
                         + (fit[i].Y / hi - My[i] * hi / 6) * ha + (fit[j].Y / hi - My[j] * hi / 6) * hb;
                outp.Add (new Vec2 (x, y));
            }
        }
        return outp;
    }

    /// <summary>Gaussian elimination with partial pivoting (tiny system).</summary>
    private static double[] Solve (double[,] A, double[] b)
    {
        int n = b.Length;
        for (int k = 0; k < n; k++)
        {
            int piv = k;
            for (int i = k + 1; i < n; i++)
                if (System.Math.Abs (A[i, k]) > System.Math.Abs (A[piv, k])) piv = i;
            if (piv != k)
            {
                for (int j = 0; j < n; j++) { double t = A[k, j]; A[k, j] = A[piv, j]; A[piv, j] = t; }
                double tb = b[k]; b[k] = b[piv]; b[piv] = tb;
            }
            double d = A[k, k];
            // A zero pivot column is skipped, and back substitution sets that unknown to zero
            // rather than dividing.
            if (System.Math.Abs (d) < 1e-300) continue;
            for (int i = k + 1; i < n; i++)
            {
                double f = A[i, k] / d;
                if (f == 0) continue;
                for (int j = k; j < n; j++) A[i, j] -= f * A[k, j];
                b[i] -= f * b[k];
            }
        }
        var x = new double[n];
        for (int i = n - 1; i >= 0; i--)
        {
            double s = b[i];
            for (int j = i + 1; j < n; j++) s -= A[i, j] * x[j];
            x[i] = System.Math.Abs (A[i, i]) < 1e-300 ? 0 : s / A[i, i];
        }
        return x;
    }
}
}
