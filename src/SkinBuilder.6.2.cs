/*
 * Carries a chain of points onto a face's surface as cubic B-spline curves, and fits cubics to cut
 * curves that must lie on an edge. CurvesOnFace splits the chain into runs and flattens each run
 * onto a plane across its mean normal. It fits the flat curve, then fits heights along the normal
 * to reach the surface and adds them back in. Cubic hands the resulting vertices and knots to the
 * modeler. FitEdge samples a curve between two parameters, adding points until its fit keeps
 * within 2 nm of an edge; Line and Key build trimmed lines and rounded point keys.
 */
using System; using System.IO; using System.Text; using System.Text.RegularExpressions; using System.Xml; using System.Collections.Generic; using System.Collections.Concurrent; using System.Threading; using System.Linq; using System.Drawing; using System.Windows.Forms; using System.Runtime.InteropServices; using System.Reflection; using SolidWorks.Interop.sldworks; using SolidWorks.Interop.swconst; using SolidWorks.Interop.swpublished; using AdvancedSurfaceTools.Properties;

namespace AdvancedSurfaceTools {
  internal static partial class SkinBuilder {

    // The chain's points carried onto the face's surface, as cubic curves. The points
    // break where the normals turn more than 30 degrees or after 200 points. Returns the
    // curves, or null and why they could not be had.
    internal static List<Curve> CurvesOnFace(Modeler modeler, NurbsSurface ns, IList<Vec3> pts,
                                             IList<Vec3> normals, out string why) {
      why = null;
      var made = new List<Curve>();
      int a = 0;
      // Runs share their end points: each new run starts at the previous run's last point, so the
      // curves join end to end.
      while (a < pts.Count - 1) {
        int b = a + 1;
        while (b + 1 < pts.Count && b - a < 200 && normals[b + 1].Dot(normals[a]) > Math.Cos(Math.PI / 6)) b++;
        var rows = pts.Skip(a).Take(b - a + 1).ToList();
        // the mean of the points' normals: the curve is flattened across it and the
        // heights along it are fitted separately
        var sum = new Vec3();
        for (int i = a; i <= b; i++) sum = sum + normals[i];
        // Because the first step is unchecked, a two-point run with normals (0,0,1) and (0,0,-1)
        // sums to zero and stops the whole chain here.
        if (sum.Length < 1e-12) { why = "its normals cancel"; return null; }
        var normal = sum.Normalized();
        // X is crossed with the normal unless the normal lies within about 26 degrees of it, where
        // the cross product would be too short to trust.
        var t = Math.Abs(normal.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
        t = t.Cross(normal);
        var tan = t.Normalized();
        var bin = normal.Cross(tan);
        var root = rows[0];
        // Each point moves along the normal onto the plane through the run's first point, so hs is
        // the flattened curve.
        var hs = rows.Select(q => q - normal * (q - root).Dot(normal)).ToList();
        // Walks backwards so removals don't shift indices still to visit; rows is trimmed
        // alongside to keep it paired with hs.
        for (int i = hs.Count - 2; i >= 0; i--)
          if ((hs[i] - hs[i + 1]).Length < 1e-9) { hs.RemoveAt(i); rows.RemoveAt(i); }
        // A run that flattens to one point gives no curve, but a still moves on to b.
        if (hs.Count < 2) { a = b; continue; }
        Vec3[] through; double[] vs;
        if (hs.Count < 4) SkinMath.AsCubic(hs.ToArray(), 4, out through, out vs);
        else {
          vs = BsplineFit.Knots(hs.Count, 3);
          var cs = SkinMath.SplinesThrough(vs,
                     new[] {hs.Select(q => q.X).ToArray(), hs.Select(q => q.Y).ToArray(),
                            hs.Select(q => q.Z).ToArray()});
          if (cs == null) { why = "its points could not be fitted"; return null; }
          through = new Vec3[hs.Count];
          for (int i = 0; i < through.Length; i++)
            through[i] = new Vec3(cs[0][i], cs[1][i], cs[2][i]);
        }
        double u, v;
        // The first point's surface parameters seed the search; u2 and v2 then carry each hit's
        // parameters on to the next point.
        ns.Project(rows[0], out u, out v);
        Vec3[] poles = null;
        for (int loops = 0; ; loops++) {
          // check at the points AND at the middle of each stretch: a cubic can pass
          // through every one of them and still swing outside the face between two
          var sv = SkinMath.Sites(vs);
          int k = sv.Length;
          var dv = new double[2 * k - 1];
          // Example: sites 0, 0.5, 1 give dv = 0, 0.25, 0.5, 0.75, 1, with sites in the even slots
          // and midpoints in the odd ones.
          for (int i = 0; i < k; i++) { dv[2 * i] = sv[i]; if (i + 1 < k) dv[2 * i + 1] = (sv[i] + sv[i + 1]) / 2; }
          var ht = new double[dv.Length];
          double u2 = u, v2 = v;
          for (int i = 0; i < dv.Length; i++) {
            var point = i == 0 ? through[0] : i == dv.Length - 1 ? through[through.Length - 1]
                                                                 : SkinMath.CubicPoint(through, vs, dv[i]);
            Vec3 hit;
            if (!SkinMath.OnLine(ns, 0, point, tan, bin, ref u2, ref v2, out hit))
              { why = "the curve leaves the face's surface"; return null; }
            ht[i] = (hit - point).Dot(normal);
          }
          var he = new double[k]; for (int i = 0; i < k; i++) he[i] = ht[2 * i];
          // Heights are fitted through the sites only; the midpoint heights are held back to test
          // that fit.
          var hc = SkinMath.SplinesThrough(vs, new[] { he });
          if (hc == null) { why = "its heights could not be fitted"; return null; }
          double wrong = 0;
          for (int i = 1; i < dv.Length; i += 2) wrong = Math.Max(wrong,
                           Math.Abs(SkinMath.SplineValue(hc[0], vs, dv[i]) - ht[i]));
          if (wrong <= 2e-9) {
            poles = new Vec3[through.Length];
            // The height spline shares the knots vs with the flat curve, so shifting each vertex
            // along the normal by its height coefficient gives one cubic that is the flat curve
            // plus its height.
            for (int i = 0; i < through.Length; i++) poles[i] = through[i] + normal * hc[0][i];
            break;
          }
          // Gives up on the seventh failed check or once the vertex count passes 3000; otherwise
          // Refine replaces through and vs and the check repeats.
          if (loops >= 6 || through.Length > 3000)
            { why = $"the curve stays {wrong * 1e9:0.#} nm off the face"; return null; }
          SkinMath.Refine(through, vs, out through, out vs);
        }
        var c = Cubic(modeler, poles, vs);
        if (c == null) { why = "SOLIDWORKS made no curve"; return null; }
        made.Add(c); a = b;
      }
      if (made.Count == 0) why = "its points give no curve";
      return made.Count > 0 ? made : null;
    }

    // A cubic B-spline curve: vertices and knots
    private static Curve Cubic(Modeler modeler, Vec3[] cp, double[] knots) {
      int n = cp.Length;
      // The four ints are packed two per double, bit for bit, with the first int's bytes followed
      // by the second's; n is the vertex count.
      int[] pp = { 3, 4, n, 0 };
      var d = new double[2];
      for (int i = 0; i < 2; i++)
        d[i] = BitConverter.ToDouble(BitConverter.GetBytes(pp[2*i])
                 .Concat(BitConverter.GetBytes(pp[2*i+1])).ToArray(), 0);
      var xyz = new double[3 * n];
      for (int i = 0; i < n; i++) { xyz[3*i] = cp[i].X; xyz[3*i+1] = cp[i].Y; xyz[3*i+2] = cp[i].Z; }
      return modeler.CreateBsplineCurve(d, knots, xyz) as Curve;
    }
    
    // A straight curve between two points
    private static Curve Line(Modeler modeler, Vec3 a, Vec3 b) {
      var dir = (b - a).Normalized();
      // Made as an unbounded line through a along the direction, then trimmed to the stretch from
      // a to b; a null line passes through as null.
      var l = Hold(modeler.CreateLine(new[] { a.X, a.Y, a.Z }, new[] { dir.X, dir.Y, dir.Z }) as Curve);
      return Hold(l?.CreateTrimmedCurve2(a.X, a.Y, a.Z, b.X, b.Y, b.Z));
    }

    // A point rounded to 0.1 nm, for matching equal points
    private static (long, long, long) Key(double[] p) {
      // Example: 0.00123456789 times 1e10 is 12345678.9, which rounds to 12345679. Points either
      // side of a rounding step get different keys even when nearer than 0.1 nm.
      return ((long)Math.Round(p[0] * 1e10), (long)Math.Round(p[1] * 1e10), (long)Math.Round(p[2] * 1e10));
    }

    // The cut curve between t0 and t1 as a cubic through evenly spaced points, with ever
    // more points until it lies within 2 nm of the edge; null if it never does
    private static (Vec3[] poles, double[] knots)? FitEdge(Curve cut, double t0, double t1, Edge edge) {
      if (cut == null || edge == null) return null;
      try {
        // The negated test rejects a NaN span along with a zero one; t1 below t0 is allowed and
        // samples backwards.
        if (!(Math.Abs(t1 - t0) > 0)) return null;
        // Tries 8, 16, 32, 64 and 128 spans, so five attempts at most.
        for (int n = 8; n <= 128; n *= 2) {
          var xyz = new double[3 * (n + 1)];
          for (int i = 0; i <= n; i++) {
            var p = cut.Evaluate2(t0 + (t1 - t0) * i / n, 0) as double[];
            if (p == null || p.Length < 3) return null;
            xyz[3*i] = p[0]; xyz[3*i+1] = p[1]; xyz[3*i+2] = p[2];
          }
          double[] knots;
          var fit = BsplineFit.InterpolateCurveChord(xyz, out knots);
          if (fit == null || fit.Length != xyz.Length || fit.Any(x => double.IsNaN(x) || double.IsInfinity(x)))
            return null;
          var poles = new Vec3[n + 1];
          for (int i = 0; i <= n; i++) poles[i] = new Vec3(fit[3*i], fit[3*i+1], fit[3*i+2]);
          double off = 0;
          // Checks 2n points at the centres of equal parameter steps, for n = 8 that is 1/32
          // through 31/32, and stops as soon as one lies more than 2 nm from the edge.
          for (int i = 0; i < 2 * n && off <= 2e-9; i++) {
            var m = SkinMath.CubicPoint(poles, knots, (i + 0.5) / (2 * n));
            var q = edge.GetClosestPointOn(m.X, m.Y, m.Z) as double[];
            if (q == null || q.Length < 3) return null;
            off = Math.Max(off, (new Vec3(q[0], q[1], q[2]) - m).Length);
          }
          if (off <= 2e-9) return (poles, knots);
        }
      } catch (Exception) { }
      return null;
    }
  }
}
