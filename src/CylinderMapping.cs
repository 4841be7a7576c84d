/*
 * Unrolls a set of faces onto a flat plan around a fitted cylinder. Build takes each face's NURBS
 * surface and display mesh (nine numbers per triangle), picks an axis, fits a centre and radius,
 * turns the seam into an angle no triangle covers, and indexes the triangles by angle and height.
 * Forward maps a model point to plan x (mapped angle × Radius × 1000) and y (mapped height);
 * Inverse finds the triangle under a plan point and refines it on the face's surface. Optional
 * sampled rows reshape the angle (even arc lengths) and the height (kept shapes) through Phi and
 * PlanY, which the outline and edge segments also use. Each build step reads the frame, centre and
 * tables set by the steps before it, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AdvancedSurfaceTools
{
  public sealed class CylinderMapping
  {
    /// <summary>
    /// A display-mesh triangle held twice: its model corners A, B, C, and the same corners in map
    /// coordinates (T angle, H height from Center); Face indexes both the meshes and _surfaces.
    /// </summary>
    private sealed class Tri
    {
      public int Face;
      public Vec3 A, B, C;
      public double T0, T1, T2; // Angles in the map; T1 and T2 unwrapped next to T0.
      public double H0, H1, H2;
    }

    /// <summary>
    /// A unit vector; Build flips its sign so its largest component is positive, so a direction and
    /// its negation give the same map.
    /// </summary>
    public Vec3 Axis { get; private set; }
    public Vec3 Center { get; private set; }     // A point on the axis.
    public double Radius { get; private set; }   // Radius of the imaginary cylinder, in metres.
    /// <summary>
    /// Plan width of one full turn: with Radius 0.05 it is 2π × 0.05 × 1000 ≈ 314.16, the x span
    /// between the seam's two sides.
    /// </summary>
    public double Period => 2 * Math.PI * Radius * 1000;
    /// <summary>
    /// Set by BuildOutline: true when some boundary loop winds once around the axis, so the plan is
    /// a strip bounded by walls.
    /// </summary>
    public bool Closed { get; private set; }
    public FaceOutline Outline { get; private set; }

    /// <summary>
    /// meshes holds one flat array per face, in step with surfaces, whose entries may be null;
    /// cutTurnDeg takes effect only when the triangles cover every angle.
    /// </summary>
    public static CylinderMapping Build(IList<NurbsSurface> surfaces, IList<double[]> meshes, Vec3? axisHint,
      bool evenAround = false, bool keepShapes = false, double cutTurnDeg = 0)
    {
      var m = new CylinderMapping { _surfaces = surfaces };
      // Per-face flags telling Probe and Step whether a parameter direction closes on itself, so
      // Newton steps wrap instead of clamping there.
      m._wrapU = surfaces.Select(ns => ns != null && Closes(ns, true)).ToArray();
      m._wrapV = surfaces.Select(ns => ns != null && Closes(ns, false)).ToArray();
      // Every vertex of every triangle, so a corner shared by several triangles counts once per
      // triangle in the fits below.
      var pts = meshes.SelectMany(d => Enumerable.Range(0, d.Length / 3)
        .Select(i => new Vec3(d[3 * i], d[3 * i + 1], d[3 * i + 2]))).ToList();
      if (pts.Count < 3) throw new InvalidOperationException("The faces have no display mesh.");

      // 1. Axis: the given hint, else the direction the faces' normal lines agree on,
      //    else the direction the normals spread least along.
      string axisNote;
      Vec3 axis = axisHint ?? AxisFromNormalLines(meshes, out axisNote) ?? SmallestNormalDirection(meshes);
      // Without a hint, an axis within 20° of a coordinate axis (|cos| above about 0.94) snaps to
      // it, keeping the sign it pointed with.
      if (axisHint == null) foreach (var u in new[] { Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ })
        if (Math.Abs(axis.Dot(u)) > Math.Cos(20 * Math.PI / 180)) axis = u * Math.Sign(axis.Dot(u));
      double best = Math.Max(Math.Abs(axis.X), Math.Max(Math.Abs(axis.Y), Math.Abs(axis.Z)));
      // Makes the largest-magnitude component positive: (0.1, -0.9, 0.2) becomes (-0.1, 0.9,
      // -0.2). On a tie, any negative tied component triggers the flip.
      if ((Math.Abs(axis.Y) == best && axis.Y < 0) || (Math.Abs(axis.Z) == best && axis.Z < 0) || (Math.Abs(axis.X) == best && axis.X < 0))
        axis = -axis;
      m.Axis = axis.Normalized();
      // e1 is world Z with its axial part removed, or world X when the axis lies within about
      // 17.5° of Z (projection shorter than 0.3). Map angle 0 points along e1 until a seam turn
      // moves it.
      Vec3 e1 = Vec3.UnitZ - m.Axis * Vec3.UnitZ.Dot(m.Axis);
      if (e1.Length < 0.3) e1 = Vec3.UnitX - m.Axis * Vec3.UnitX.Dot(m.Axis);
      m._e1 = e1.Normalized();
      m._e2 = m.Axis.Cross(m._e1).Normalized();

      // 2. Least squares circle in the plane at right angles to the axis.
      double A = 0, B = 0, C = 0, D = 0, E = 0, S = 0, U = 0, V = 0;
      int n = 0;
      foreach (var p in pts)
      {
        double a = p.Dot(m._e1), bb = p.Dot(m._e2), r = a * a + bb * bb;
        A += a * a; B += a * bb; C += bb * bb; D += a; E += bb;
        S += r; U += a * r; V += bb * r; n++;
      }
      var sol = Solve3(new[,] { { 2 * A, 2 * B, D }, { 2 * B, 2 * C, E }, { 2 * D, 2 * E, n } }, new[] { U, V, S });
      // A singular system falls back to the centroid of the in-plane coordinates; either way v has
      // no component along the axis.
      Vec3 v = sol == null ? m._e1 * (D / n) + m._e2 * (E / n) : m._e1 * sol[0] + m._e2 * sol[1];
      // When the normal lines have a defined crossing, it takes precedence over the circle fit.
      var cross = m.NormalLinesCrossing(meshes);
      if (cross != null) v = cross.Value;   // Where the normals of the rounded surfaces cross.

      // 3. Axial extent, centred on the middle height; the radius is the median
      //    distance from the axis of the points in the middle band.
      var hs = pts.Select(p => p.Dot(m.Axis)).ToList();
      // Heights 0…100 give zm 50, so _hMin = -50 and _hMax = 50: height 0 is the middle of the
      // faces, and the range is always symmetric.
      double zm = (hs.Min() + hs.Max()) / 2;
      // v lies in the e1–e2 plane, so Center sits exactly at height zm.
      m.Center = v + m.Axis * zm;
      m._hMin = hs.Min() - zm;
      m._hMax = hs.Max() - zm;
      var cells = pts.Select(p => (h: (p - m.Center).Dot(m.Axis), d: m.RadialDistance(p))).ToList();
      // The middle band is |h| ≤ 10% of the full height, a fifth of the range: heights -50…50 keep
      // the points with |h| ≤ 10.
      double band = 0.1 * (m._hMax - m._hMin);
      var ring = cells.Where(q => Math.Abs(q.h) <= band).Select(q => q.d).OrderBy(r => r).ToList();
      if (ring.Count == 0) ring = cells.Select(q => q.d).OrderBy(r => r).ToList(); // The faces cover no middle level.
      // Upper median: with four distances it takes the third smallest.
      m.Radius = ring[ring.Count / 2];
      if (m.Radius < 1e-6) throw new InvalidOperationException("The faces lie on the axis: choose another cylinder axis.");

      // Seam turns must come before BuildIndex, which caches each triangle's angles; BuildEven
      // must come before BuildKeepShapes, which reads its rows; BuildOutline goes last because
      // Forward depends on everything before it.
      m.TurnSeamIntoGap(meshes);
      if (m.AllAround && Math.Abs(cutTurnDeg) > 1e-9) m.TurnCut(cutTurnDeg);
      m.BuildIndex(meshes);
      // The sampled rows feed both options, so they are taken once whenever either is on.
      if (evenAround || keepShapes) m.SampleRows();
      if (evenAround) m.BuildEven();
      if (keepShapes) m.BuildKeepShapes();
      m.BuildOutline(meshes);
      // Scale is assigned only by BuildKeepShapes.
      m.Outline.Scale = m.Scale;
      return m;
    }

    // Whether the surface meets itself across its whole parameter range along u (or v).
    private static bool Closes(NurbsSurface ns, bool alongU)
    {
      // Compares five points on the two opposite edges, at parameters 0, ¼, ½, ¾ and 1 along the
      // other direction.
      for (int i = 0; i <= 4; i++)
      {
        double v = i / 4.0;
        var a = alongU ? ns.PointAt01(0, v) : ns.PointAt01(v, 0);
        var b = alongU ? ns.PointAt01(1, v) : ns.PointAt01(v, 1);
        // The tolerance is absolute, in model units.
        if ((a - b).Length > 1e-7) return false;
      }
      return true;
    }

    public double SeamTurnDeg { get; private set; }
    public bool AllAround { get; private set; }

    // Turns the map seam by the given angle.
    private void TurnCut(double deg)
    {
      // The seam lies at angle ±π, the direction -e1; turning e1 by the angle within the e1–e2
      // plane moves the seam by the same angle, and e2 is rebuilt to keep the frame right-handed.
      double turn = deg * Math.PI / 180;
      _e1 = (_e1 * Math.Cos(turn) + _e2 * Math.Sin(turn)).Normalized();
      _e2 = Axis.Cross(_e1).Normalized();
      SeamTurnDeg = deg;
    }

    /// <summary>
    /// Marks which half-degree angle bins the triangles cover, then turns the frame so the seam
    /// lands in the middle of the widest uncovered run; if every bin is covered it only sets
    /// AllAround.
    /// </summary>
    private void TurnSeamIntoGap(IList<double[]> meshes)
    {
      bool[] hit = new bool[720];
      foreach (var d in meshes)
        for (int i = 0; i + 8 < d.Length; i += 9)
        {
          double theta, h, th2, th3;
          Cylindrical(new Vec3(d[i], d[i + 1], d[i + 2]), out theta, out h);
          Cylindrical(new Vec3(d[i + 3], d[i + 4], d[i + 5]), out th2, out h);
          Cylindrical(new Vec3(d[i + 6], d[i + 7], d[i + 8]), out th3, out h);
          // Unwraps the other corners next to the first, so a triangle crossing ±π spans a short
          // range instead of almost a full turn.
          th2 = theta + Math.IEEERemainder(th2 - theta, 2 * Math.PI);
          th3 = theta + Math.IEEERemainder(th3 - theta, 2 * Math.PI);
          double a3 = Math.Min(theta, Math.Min(th2, th3)), b3 = Math.Max(theta, Math.Max(th2, th3));
          // After unwrapping, k0 and k1 can fall below 0 or above 719; the modulo below folds them
          // back, and the loop covers at most one full turn.
          int k0 = (int)Math.Floor((a3 + Math.PI) / (2 * Math.PI) * 720), k1 = (int)Math.Floor((b3 + Math.PI) / (2 * Math.PI) * 720);
          for (int k = k0; k <= k1 && k - k0 < 720; k++) hit[((k % 720) + 720) % 720] = true;
        }
      if (hit.All(c => c)) { AllAround = true; return; }
      // The widest run of angles that no triangle covers.
      int start = -1, run = 0;
      // A run starts at an uncovered bin whose predecessor is covered, and is measured forward
      // with wrap-around; if no bin is covered, no run starts and the frame stays.
      for (int i = 0; i < 720; i++)
        if (!hit[i] && hit[(i - 1 + 720) % 720])
        {
          int r = 0;
          while (r < 720 && !hit[(i + r) % 720]) r++;
          if (r > run) { run = r; start = i; }
        }
      if (start < 0) return;
      // A gap that already holds the seam needs no turn.
      bool spans = false;
      // The seam falls between bins 719 and 0, so a run containing either of them already holds
      // it.
      for (int i = 0; i < run; i++) { int k = (start + i) % 720; if (k == 0 || k == 719) spans = true; }
      if (spans) return;
      // The run's centre angle is g = -π + (start + run/2)·2π/720, and mid = g - π. Bins 360…399
      // give g = 10° and mid = -170°: e1 turns to -170°, which puts the seam, opposite e1, at 10°.
      double mid = -Math.PI + (start + run / 2.0) * 2 * Math.PI / 720 - Math.PI;
      _e1 = (_e1 * Math.Cos(mid) + _e2 * Math.Sin(mid)).Normalized();
      _e2 = Axis.Cross(_e1).Normalized();
      SeamTurnDeg = mid * 180 / Math.PI;
    }

    // Tries the coordinate axes and the principal directions of the normals: seen along the axis of an
    // axisymmetric surface, its normal lines meet in one point. The direction with the smallest miss wins.
    private static Vec3? AxisFromNormalLines(IList<double[]> meshes, out string note)
    {
      note = null;
      // true marks the three coordinate axes, which the rule below favours over the principal
      // directions.
      var tried = new List<(Vec3 u, bool free)> { (Vec3.UnitX, true), (Vec3.UnitY, true), (Vec3.UnitZ, true) };
      foreach (var u in PrincipalNormalDirections(meshes)) tried.Add((u, false));
      // Misses compared as a share of the model, whatever its units.
      double scale = 0;
      var lo = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
      // hi starts at -MaxValue on every component, so the first vertex sets both bounds.
      var hi = lo * -1;
      foreach (var d in meshes)
        for (int i = 0; i + 2 < d.Length; i += 3)
        {
          lo = new Vec3(Math.Min(lo.X, d[i]), Math.Min(lo.Y, d[i + 1]), Math.Min(lo.Z, d[i + 2]));
          hi = new Vec3(Math.Max(hi.X, d[i]), Math.Max(hi.Y, d[i + 1]), Math.Max(hi.Z, d[i + 2]));
        }
      // The bounding-box diagonal; dividing misses by it makes them comparable across model units.
      scale = Math.Max(1e-9, (hi - lo).Length);
      Vec3? found = null;
      double bestMiss = double.MaxValue; bool bestFree = false;
      var log = new List<string>();
      foreach (var (z, free) in tried)
      {
        // Builds a frame at right angles to the candidate, the same way Build does for the axis.
        Vec3 w = Vec3.UnitZ - z * Vec3.UnitZ.Dot(z);
        if (w.Length < 0.3) w = Vec3.UnitX - z * Vec3.UnitX.Dot(z);
        w = w.Normalized();
        var u = z.Cross(w).Normalized();
        double miss, share;
        var crossing = Crossing(meshes, w, u, out miss, out share);
        if (crossing == null || share < 0.3) continue;   // Too few faces lean away from this direction to judge it.
        miss /= scale;
        log.Add($"({z.X:0.##}, {z.Y:0.##}, {z.Z:0.##}) {miss:0.####}");
        // A coordinate axis wins unless a principal direction misses clearly less.
        bool better = free && !bestFree ? miss <= bestMiss * 1.5 + 1e-4 : !free && bestFree ? miss * 1.5 + 1e-4 < bestMiss : miss < bestMiss;
        if (found == null || better) { found = z; bestMiss = miss; bestFree = free; }
      }
      // The note lists the candidates that passed the share test, with their normalised miss.
      note = "axis tried: " + string.Join(", ", log);
      return found;
    }

    // The eigenvectors of the area-weighted moments of the normals.
    private static List<Vec3> PrincipalNormalDirections(IList<double[]> meshes)
    {
      // Jacobi leaves the eigenvectors as the columns of V.
      var M = NormalMoments(meshes);
      var V = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
      Jacobi(M, V);
      return Enumerable.Range(0, 3).Select(i => new Vec3(V[0, i], V[1, i], V[2, i]).Normalized()).ToList();
    }

    // The point the area-weighted normal lines, seen along the direction at right angles to e1 and e2, lie closest to.
    // Miss: their root-mean-square distance from it; share: the area whose normals lean far enough from the direction to count.
    private static Vec3? Crossing(IList<double[]> meshes, Vec3 e1, Vec3 e2, out double miss, out double share)
    {
      // These values come back when no point can be found.
      miss = double.MaxValue; share = 0;
      double axx = 0, axy = 0, ayy = 0, bx = 0, by = 0, sa = 0, already = 0;
      var lines = new List<(double area, double cx, double cy, double nx, double ny)>();
      foreach (var d in meshes)
        for (int i = 0; i + 8 < d.Length; i += 9)
        {
          var p = new Vec3(d[i], d[i + 1], d[i + 2]);
          var q = new Vec3(d[i + 3], d[i + 4], d[i + 5]);
          var r = new Vec3(d[i + 6], d[i + 7], d[i + 8]);
          var cross = (q - p).Cross(r - p);
          double area = cross.Length / 2;
          // Degenerate triangles are skipped and add nothing to the total area.
          if (area < 1e-18) continue;
          sa += area;
          var c = (p + q + r) * (1.0 / 3);
          double nx = cross.Dot(e1), ny = cross.Dot(e2), h = Math.Sqrt(nx * nx + ny * ny);
          // A projected normal shorter than 0.2 of the full normal means it lies within about
          // 11.5° of the direction.
          if (h < 0.2 * cross.Length) continue;           // A normal nearly along the direction says nothing about where the lines meet.
          already += area;
          nx /= h; ny /= h;
          double x = c.Dot(e1), y = c.Dot(e2);
          // I - nnᵀ projects onto the line's perpendicular; summing it with area weights gives the
          // 2×2 normal equations for the point with the least squared distance to all the lines.
          double m11 = 1 - nx * nx, m12 = -nx * ny, m22 = 1 - ny * ny;
          axx += area * m11; axy += area * m12; ayy += area * m22;
          bx += area * (m11 * x + m12 * y); by += area * (m12 * x + m22 * y);
          lines.Add((area, x, y, nx, ny));
        }
      share = sa > 0 ? already / sa : 0;
      double det = axx * ayy - axy * axy;
      // Singular when the lines are all parallel; the tolerance scales with the matrix, so model
      // units don't matter.
      if (Math.Abs(det) < 1e-12 * (axx + ayy) * (axx + ayy)) return null;
      double px = (ayy * bx - axy * by) / det, py = (axx * by - axy * bx) / det;
      double before = 0, weight = 0;
      foreach (var (area, x, y, nx, ny) in lines)
      {
        double res = (x - px) * ny - (y - py) * nx;      // Signed distance from the line to the point.
        before += area * res * res; weight += area;
      }
      miss = weight > 0 ? Math.Sqrt(before / weight) : double.MaxValue;
      // The point lies in the plane through the origin spanned by e1 and e2, with no component
      // along the direction.
      return e1 * px + e2 * py;
    }

    // The point all the areas' normal lines lie closest to: they meet only along the axis
    // of the surface they round, so that meeting spot is where the circles are centred.
    private Vec3? NormalLinesCrossing(IList<double[]> meshes)
    {
      double axx = 0, axy = 0, ayy = 0, bx = 0, by = 0;
      foreach (var d in meshes)
        for (int i = 0; i + 8 < d.Length; i += 9)
        {
          var p = new Vec3(d[i], d[i + 1], d[i + 2]);
          var q = new Vec3(d[i + 3], d[i + 4], d[i + 5]);
          var r = new Vec3(d[i + 6], d[i + 7], d[i + 8]);
          var cross = (q - p).Cross(r - p);
          double area = cross.Length / 2;
          if (area < 1e-18) continue;
          var c = (p + q + r) * (1.0 / 3);
          double nx = cross.Dot(_e1), ny = cross.Dot(_e2), h = Math.Sqrt(nx * nx + ny * ny);
          // Only normals almost exactly along the axis are dropped here, and no minimum share of
          // the area is required.
          if (h < 1e-9 * cross.Length) continue;
          nx /= h; ny /= h;
          double x = c.Dot(_e1), y = c.Dot(_e2);
          double m11 = 1 - nx * nx, m12 = -nx * ny, m22 = 1 - ny * ny;
          axx += area * m11; axy += area * m12; ayy += area * m22;
          bx += area * (m11 * x + m12 * y); by += area * (m12 * x + m22 * y);
        }
      double det = axx * ayy - axy * axy;
      if (Math.Abs(det) < 1e-12 * (axx + ayy) * (axx + ayy)) return null;
      double px = (ayy * bx - axy * by) / det, py = (axx * by - axy * bx) / det;
      return _e1 * px + _e2 * py;
    }

    private double RadialDistance(Vec3 p)
    {
      Vec3 rel = p - Center;
      // Distance from the line through Center along Axis.
      return (rel - Axis * rel.Dot(Axis)).Length;
    }

    public void Cylindrical(Vec3 p, out double theta, out double h)
    {
      Vec3 rel = p - Center;
      h = rel.Dot(Axis);
      // theta lies in (-π, π], is 0 along e1 and grows towards e2; h is measured from Center, so
      // the middle of the faces is at 0.
      theta = Math.Atan2(rel.Dot(_e2), rel.Dot(_e1));
    }

    public Vec2 Forward(Vec3 p)
    {
      double theta, h;
      Cylindrical(p, out theta, out h);
      // Without the options, x is theta·Radius·1000 and y is h·1000.
      return new Vec2(Phi(theta, h) * Radius * 1000, PlanY(h));
    }

    // One row of EvenSamples points around each of 129 heights: the data behind
    // even arc lengths around the mantle and shapes kept along the axis.
    private void SampleRows()
    {
      // 129 rows make 128 intervals, the same count Phi and the keep-shapes spline work with.
      int n = 129, m = EvenSamples;
      double c = Math.Max(1e-12, _hMax - _hMin);
      _rowHits = new Vec3?[n][];
      _rowH = new double[n];
      _rowComplete = new bool[n];
      for (int i = 0; i < n; i++)
      {
        // Rows sit evenly from _hMin to _hMax, kept 1e-7 inside so the end rows still fall on
        // triangles.
        double hh = Math.Max(_hMin + 1e-7, Math.Min(_hMax - 1e-7, _hMin + c * i / 128));
        var row = new Vec3?[m]; int hits = 0;
        for (int j = 0; j < m; j++)
        {
          int f;
          (Tri t, double a, double b, double cc) at;
          // Sample j is at angle -π + 2πj/720, half a degree apart, the same angles SampleIndex
          // maps back to.
          row[j] = Lookup(-Math.PI + 2 * Math.PI * j / m, hh, out f, out at);
          if (row[j] != null) hits++;
        }
        // A row counts as complete with at least 98% hits, that is at least 706 of 720.
        _rowHits[i] = row; _rowH[i] = hh; _rowComplete[i] = hits >= 0.98 * m;
      }
    }

    // The angle is mapped so that arc lengths around each row come out even.
    public bool EvenAround { get; private set; }

    /// <summary>
    /// Turns each sampled row into a cumulative arc-length table, so Phi can map an angle to its
    /// share of the row's perimeter.
    /// </summary>
    private void BuildEven()
    {
      int n = _rowH.Length, m = EvenSamples;
      var outer = new double[n][];
      for (int i = 0; i < n; i++)
      {
        // A missed sample becomes NaN, which FillGaps interpolates over.
        var d = _rowHits[i].Select(hit => hit == null ? double.NaN : RadialDistance(hit.Value)).ToArray();
        outer[i] = _rowComplete[i] && FillGaps(d) ? d : null;
      }
      _evenRow = outer.Select(r => r != null).ToArray();
      var filled = (double[][])outer.Clone();
      // A row without its own data borrows the nearest row that has it, looking below first at
      // equal distance.
      for (int i = 0; i < n; i++)
        if (outer[i] == null)
          for (int k = 1; k < n; k++)
          {
            if (i - k >= 0 && outer[i - k] != null) { filled[i] = outer[i - k]; break; }
            if (i + k < n && outer[i + k] != null) { filled[i] = outer[i + k]; break; }
          }
      _even = new double[n][]; _evenZero = new double[n];
      for (int i = 0; i < n; i++)
      {
        // With no usable row at all, a circle of the fitted radius is used.
        var d = filled[i] ?? Enumerable.Repeat(Radius, m).ToArray();
        var c = new double[m + 1];
        for (int j = 0; j < m; j++)
        {
          double a0 = -Math.PI + 2 * Math.PI * j / m, a1 = a0 + 2 * Math.PI / m;
          double ax = d[j] * Math.Cos(a0), ay = d[j] * Math.Sin(a0);
          double bx = d[(j + 1) % m] * Math.Cos(a1), by = d[(j + 1) % m] * Math.Sin(a1);
          // Each step adds the chord between neighbouring samples; the last step closes from
          // sample 719 back to 0, so c[m] is the whole perimeter. The 1e-12 floor keeps c strictly
          // increasing, so Phi strictly increases and Theta's bisection has a single answer.
          c[j + 1] = c[j] + Math.Max(1e-12, Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)));
        }
        _even[i] = c;
        // The arc length at angle 0; Phi subtracts it so angle 0 stays at plan x 0. For a perfect
        // circle, c[j] = j·chord and Phi returns theta unchanged.
        _evenZero[i] = RowLength(c, 0);
      }
      EvenAround = true;
    }

    // Fills the gaps of a row by interpolating around it; false if the row holds no point at all.
    private static bool FillGaps(double[] row)
    {
      int n = row.Length;
      // A row with no value at all returns false and is left as it is.
      int start = Array.FindIndex(row, v => !double.IsNaN(v));
      if (start < 0) return false;
      int prev = start;
      for (int i = 1; i <= n; i++)
      {
        int j = (start + i) % n;
        if (double.IsNaN(row[j])) continue;
        // Counts steps around the ring; coming back to prev with only one value gives n steps, so
        // every other entry takes that value.
        int steps = (j - prev + n) % n; if (steps == 0) steps = n;
        // Linear fill: [5, NaN, NaN, 8] becomes [5, 6, 7, 8], and the run from 8 back to 5 wraps
        // with nothing left to fill.
        for (int s = 1; s < steps; s++) row[(prev + s) % n] = row[prev] + (row[j] - row[prev]) * s / steps;
        prev = j;
      }
      return true;
    }

    private static double RowLength(double[] c, double theta)
    {
      int m = c.Length - 1;
      // f is the fractional sample index; theta = π gives f = m, and clamping j to m - 1 then
      // returns c[m], the whole perimeter.
      double f = (theta + Math.PI) / (2 * Math.PI) * m;
      int j = Math.Max(0, Math.Min(m - 1, (int)Math.Floor(f)));
      return c[j] + (c[j + 1] - c[j]) * (f - j);
    }

    private double Phi(double theta, double h)
    {
      if (!EvenAround) return theta;
      // Reduces theta into [-π, π) and counts whole turns: 3.5 gives one turn and th ≈ -2.78.
      double turns = Math.Floor((theta + Math.PI) / (2 * Math.PI));
      double th = theta - 2 * Math.PI * turns;
      // t runs from 0 at _hMin to 128 at _hMax; i stops at 127 so row i + 1 exists, and t = 128
      // uses u = 1.
      double t = Math.Max(0, Math.Min(128, (h - _hMin) / Math.Max(1e-12, _hMax - _hMin) * 128));
      int i = Math.Min(127, (int)Math.Floor(t)); double u = t - i;
      // The share of the perimeter between angle 0 and th, interpolated between the two rows, then
      // scaled so one perimeter is 2π.
      double roll = (RowLength(_even[i], th) - _evenZero[i]) / _even[i][EvenSamples];
      double roll1 = (RowLength(_even[i + 1], th) - _evenZero[i + 1]) / _even[i + 1][EvenSamples];
      return 2 * Math.PI * (roll + (roll1 - roll) * u + turns);
    }

    private double Theta(double phi, double h)
    {
      if (!EvenAround) return phi;
      // Phi maps one turn onto [base_, base_ + 2π), so phi is first reduced into that range and
      // its turns added back afterwards.
      double base_ = Phi(-Math.PI, h);
      double turns = Math.Floor((phi - base_) / (2 * Math.PI));
      double roll = phi - 2 * Math.PI * turns;
      double lo = -Math.PI, hi = Math.PI;
      // Fifty halvings narrow [-π, π] to about 2π/2⁵⁰, relying on Phi increasing with theta.
      for (int k = 0; k < 50; k++) { double mid = (lo + hi) / 2; if (Phi(mid, h) < roll) lo = mid; else hi = mid; }
      return (lo + hi) / 2 + 2 * Math.PI * turns;
    }

    // The height is mapped so that distances along the axis keep their length on the surface,
    // joined between the sampled rows by Hermite segments.
    public bool KeepShapes { get; private set; }
    public PlanScale Scale { get; private set; }

    private double PlanY(double h)
    {
      if (!KeepShapes) return h * 1000;
      int r = _rowH.Length - 1;
      // Beyond the first and last rows, PlanY carries on linearly with the end slopes.
      if (h <= _rowH[0]) return _keepY[0] + _keepD[0] * (h - _rowH[0]);
      if (h >= _rowH[r]) return _keepY[r] + _keepD[r] * (h - _rowH[r]);
      // Segment only sees heights strictly inside the rows, since the ends return above.
      int k = Segment(_rowH, h);
      return Hermite(k, (h - _rowH[k]) / (_rowH[k + 1] - _rowH[k]));
    }

    // The height that falls on a plan distance: Newton steps kept inside a bisection bracket.
    private double HeightOf(double y)
    {
      // HeightOf undoes PlanY; both are identities up to the factor 1000 when KeepShapes is off.
      if (!KeepShapes) return y / 1000;
      int r = _rowH.Length - 1;
      if (y <= _keepY[0]) return _rowH[0] + (y - _keepY[0]) / _keepD[0];
      if (y >= _keepY[r]) return _rowH[r] + (y - _keepY[r]) / _keepD[r];
      int k = Segment(_keepY, y);
      // Starts from the linear guess within the segment; the 1e-300 floor avoids dividing by zero
      // on an empty segment.
      double lo = 0, hi = 1, t = (y - _keepY[k]) / Math.Max(1e-300, _keepY[k + 1] - _keepY[k]);
      for (int i = 0; i < 60; i++)
      {
        double err = Hermite(k, t) - y;
        if (Math.Abs(err) < 1e-12) break;
        // PlanY increases with height, so the sign of the error tells which end of the bracket to
        // move.
        if (err > 0) hi = t; else lo = t;
        // HermiteSlope is per unit height; multiplying by the segment height gives the slope per
        // unit t.
        double slope = HermiteSlope(k, t) * (_rowH[k + 1] - _rowH[k]);
        double next = slope > 0 ? t - err / slope : (lo + hi) / 2;
        // A Newton step that leaves the bracket, or a slope that isn't positive, is replaced by
        // bisection.
        t = next > lo && next < hi ? next : (lo + hi) / 2;
        if (hi - lo < 1e-15) break;
      }
      return _rowH[k] + t * (_rowH[k + 1] - _rowH[k]);
    }

    private static int Segment(double[] a, double x)
    {
      // Binary search for k with a[k] ≤ x < a[k + 1], assuming a increases and x lies within it.
      int k = 0, j = a.Length - 1;
      while (j - k > 1) { int mid = (k + j) / 2; if (a[mid] <= x) k = mid; else j = mid; }
      return k;
    }

    private double Hermite(int k, double t)
    {
      // Cubic Hermite through (_keepY[k], _keepY[k + 1]) with end slopes _keepD per unit height,
      // scaled by dh to per unit t.
      double dh = _rowH[k + 1] - _rowH[k], t2 = t * t, t3 = t2 * t;
      return (2 * t3 - 3 * t2 + 1) * _keepY[k] + (t3 - 2 * t2 + t) * dh * _keepD[k]
        + (-2 * t3 + 3 * t2) * _keepY[k + 1] + (t3 - t2) * dh * _keepD[k + 1];
    }

    private double HermiteSlope(int k, double t)
    {
      double dh = _rowH[k + 1] - _rowH[k], t2 = t * t;
      // The derivative with respect to height, so it is divided by dh.
      return ((6 * t2 - 6 * t) * _keepY[k] + (3 * t2 - 4 * t + 1) * dh * _keepD[k]
        + (-6 * t2 + 6 * t) * _keepY[k + 1] + (3 * t2 - 2 * t) * dh * _keepD[k + 1]) / dh;
    }

    /// <summary>
    /// Builds plan y per row so that a length along the surface between rows shrinks by the same
    /// factor as that row's perimeter does, keeping shapes in proportion, then joins the rows with
    /// a Hermite spline.
    /// </summary>
    private void BuildKeepShapes()
    {
      int n = _rowH.Length, m = EvenSamples;
      var depth = new double[n];
      for (int i = 0; i < n; i++)
      {
        // depth is the row's size relative to the fitted cylinder: a perimeter equal to 2π·Radius
        // gives 1.
        if (EvenAround && _evenRow[i]) { depth[i] = _even[i][m] / Radius / (2 * Math.PI); continue; }
        double sum = 0; int count = 0;
        foreach (var hit in _rowHits[i]) if (hit != null) { sum += RadialDistance(hit.Value); count++; }
        // Without an arc-length row, the mean distance from the axis stands for the row's size; a
        // row with no hits gets NaN.
        depth[i] = count > 0 ? sum / count / Radius : double.NaN;
      }
      // A row with no hits takes its nearest neighbour's depth, or 1 if no row has any.
      FillNearest(depth, 1);
      // Surface distance between neighbouring rows per unit of height, at least 1.
      var ratio = new double[n - 1];
      for (int i = 0; i + 1 < n; i++)
      {
        double sum = 0; int count = 0;
        for (int j = 0; j < m; j++)
        {
          var a = _rowHits[i][j]; var b = _rowHits[i + 1][j];
          if (a != null && b != null) { sum += (b.Value - a.Value).Length; count++; }
        }
        double dh = _rowH[i + 1] - _rowH[i];
        // A floor of 1, since the distance along the surface between rows is at least their height
        // difference.
        ratio[i] = count > 0 && dh > 1e-12 ? Math.Max(1, sum / count / dh) : double.NaN;
      }
      FillNearest(ratio, 1);
      // Plan distances: the surface distance, scaled by the mean depth of the two rows.
      var y = new double[n];
      for (int i = 0; i + 1 < n; i++)
        y[i + 1] = y[i] + 1000 * (_rowH[i + 1] - _rowH[i]) * ratio[i] * 0.5 * (1 / depth[i] + 1 / depth[i + 1]);
      var d = new double[n];
      for (int i = 0; i < n; i++)
      {
        // Slope at each row from the neighbouring ratios, one-sided at the ends.
        double g = i == 0 ? ratio[0] : i == n - 1 ? ratio[n - 2] : 0.5 * (ratio[i - 1] + ratio[i]);
        d[i] = 1000 * g / depth[i];
      }
      // Keeps the end slopes of each segment within three times its mean slope,
      // so the Hermite curve never folds back.
      for (int i = 0; i + 1 < n; i++)
      {
        double s = (y[i + 1] - y[i]) / Math.Max(1e-12, _rowH[i + 1] - _rowH[i]), a = d[i] / s, b = d[i + 1] / s, s2 = a * a + b * b;
        // With mean slope s = 10 and end slopes 40 and 10: a = 4, b = 1, a² + b² = 17 > 9, so both
        // scale by 3/√17 ≈ 0.728 to about 29.1 and 7.28. The updated d[i + 1] carries into the
        // next segment.
        if (s2 > 9) { double c = 3 / Math.Sqrt(s2); d[i] = c * a * s; d[i + 1] = c * b * s; }
      }
      // KeepShapes must be true before PlanY(0), or PlanY would ignore the new tables.
      _keepY = y; _keepD = d; KeepShapes = true;
      double y0 = PlanY(0);   // Height 0 lands on plan 0.
      for (int i = 0; i < n; i++) _keepY[i] -= y0;
      Scale = new PlanScale(_keepY.ToArray(), depth);
    }

    private static void FillNearest(double[] a, double fallback)
    {
      // Reads from a copy so filled values don't spread; the nearest original value wins, below
      // first at equal distance.
      var b = (double[])a.Clone();
      for (int i = 0; i < a.Length; i++)
        if (double.IsNaN(b[i]))
        {
          a[i] = fallback;
          for (int k = 1; k < a.Length; k++)
          {
            if (i - k >= 0 && !double.IsNaN(b[i - k])) { a[i] = b[i - k]; break; }
            if (i + k < a.Length && !double.IsNaN(b[i + k])) { a[i] = b[i + k]; break; }
          }
        }
    }

    /// <summary>
    /// Refines on the surface by default.
    /// </summary>
    public Vec3? Inverse(Vec2 mm, out int face) { return Inverse(mm, out face, true); }

    // A plan point back on the model: the display mesh gives a first point and its face,
    // which Newton steps on the face's surface then refine.
    public Vec3? Inverse(Vec2 mm, out int face, bool refine)
    {
      face = -1;
      // x over Radius·1000 gives the mapped angle, which Theta turns back into the model angle at
      // that height.
      double theta = (mm.X / (Radius * 1000));
      double h = HeightOf(mm.Y);
      theta = Math.IEEERemainder(Theta(theta, h), 2 * Math.PI);
      // A point above or below the faces' heights maps to nothing.
      if (h < _hMin - 1e-9 || h > _hMax + 1e-9) return null;
      (Tri t, double a, double b, double c) at;
      var r = Lookup(theta, h, out face, out at);
      if (r != null) return refine ? (Vec3?)Refine(r.Value, face, theta, h, at, out _) : r;
      // A miss within 1e-6 of the height range's ends is retried 1e-7 inside it; a miss anywhere
      // else returns null.
      double hh = Math.Max(_hMin + 1e-7, Math.Min(_hMax - 1e-7, h));
      if (Math.Abs(hh - h) > 1e-6) return null;
      r = Lookup(theta, hh, out face, out at);
      if (r == null) return null;
      if (!refine) return r;
      // The retried point is refined to the original height and kept only if the surface reaches
      // it almost exactly.
      var snapped = Refine(r.Value, face, theta, h, at, out double err);
      return err < 1e-9 ? (Vec3?)snapped : null;
    }

    // Newton steps in the surface's parameters towards the wanted angle and height;
    // the mesh point comes back when they do not get close enough.
    private Vec3 Refine(Vec3 start, int face, double theta, double h, (Tri t, double a, double b, double c) at, out double error)
    {
      // A null surface leaves the mesh point as the answer, with error 0.
      var ns = _surfaces[face];
      if (ns == null) { error = 0; return start; }
      // Created on first use and shared by all later refinements of this mapping.
      if (_snap == null) _snap = new MeshSnap(_surfaces);
      double u, v;
      // Starts from the parameters MeshSnap gives for the triangle's barycentric point, or else
      // from projecting the mesh point onto the surface.
      if (NoSeeds || at.t == null || !_snap.Seed(face, at.t.A, at.t.B, at.t.C, at.a, at.b, at.c, out u, out v))
        ns.Project(start, out u, out v);
      // Difference steps of one millionth of each parameter range.
      double eu = (ns.UMax - ns.UMin) * 1e-6, ev = (ns.VMax - ns.VMin) * 1e-6;
      var bestP = start; double best = double.MaxValue;
      for (int iter = 0; iter < 25; iter++)
      {
        var p = ns.Point(u, v);
        double t, hh; Cylindrical(p, out t, out hh);
        // Both errors are lengths: the wrapped angle error times Radius, and the height error.
        double e1 = Math.IEEERemainder(t - theta, 2 * Math.PI) * Radius, e2 = hh - h;
        double miss = Math.Abs(e1) + Math.Abs(e2);
        if (miss < best) { best = miss; bestP = p; }
        if (miss < 1e-10) break;
        double du2, du1, dv2, dv1;
        du1 = Probe(u, eu, ns.UMin, ns.UMax, _wrapU[face], out du2);
        dv1 = Probe(v, ev, ns.VMin, ns.VMax, _wrapV[face], out dv2);
        double tu, hu, tv, hv;
        Cylindrical(ns.Point(du1, v), out tu, out hu);
        Cylindrical(ns.Point(u, dv1), out tv, out hv);
        // Forward-difference Jacobian of (arc, height) with respect to u and v; the angle
        // differences are wrapped so a probe across ±π does not jump by 2π.
        double atu = Math.IEEERemainder(tu - t, 2 * Math.PI) * Radius / du2;
        double atv = Math.IEEERemainder(tv - t, 2 * Math.PI) * Radius / dv2;
        double ahu = (hu - hh) / du2;
        double ahv = (hv - hh) / dv2;
        double det = atu * ahv - atv * ahu;
        if (Math.Abs(det) < 1e-20) break;
        // Newton step: the inverse of the 2×2 Jacobian applied to the error, with each parameter
        // then wrapped or clamped to its range.
        u = Step((u - (ahv * e1 - atv * e2) / det), ns.UMin, ns.UMax, _wrapU[face]);
        v = Step((v - (atu * e2 - ahu * e1) / det), ns.VMin, ns.VMax, _wrapV[face]);
      }
      // error is the best miss found, reported even on fallback, so Inverse's 1e-9 test can reject
      // the point.
      error = best;
      if (best < 1e-5) return bestP;
      // The mesh point stands in where the surface could not be reached: counted and logged, never quietly.
      Interlocked.Increment(ref MeshFallbacks);
      FallbackLog?.Add((theta, h, best, face, u, v, (start - bestP).Length,
        $"u {ns.UMin:0.###}…{ns.UMax:0.###} v {ns.VMin:0.###}…{ns.VMax:0.###} wrap {_wrapU[face]}/{_wrapV[face]}"));
      return start;
    }

    // A derivative probe's step, turned back over the surface's boundary rather than off it.
    private static double Probe(double x, double h, double lo, double hi, bool wrap, out double step)
    {
      step = h;
      // Steps forward when it fits; on a closed direction it wraps past the end, otherwise it
      // steps backwards and returns a negative step, so the difference quotient keeps its sign.
      if (x + h <= hi) return x + h;
      if (wrap) return x + h - (hi - lo);
      step = -h;
      return x - h;
    }

    private static double Step(double x, double lo, double hi, bool wrap)
    {
      // A closed direction is wrapped back into [lo, hi] by whole periods; an open one is clamped.
      if (wrap)
      {
        double m = hi - lo;
        if (x < lo) x += m * Math.Ceiling((lo - x) / m);
        else if (x > hi) x -= m * Math.Ceiling((x - hi) / m);
        return x;
      }
      return Math.Max(lo, Math.Min(hi, x));
    }

    // For tests: seeding switched off, and a count and log of the points that fell back to the mesh.
    internal static bool NoSeeds;
    /// <summary>
    /// Incremented with Interlocked.
    /// </summary>
    public int MeshFallbacks;
    /// <summary>
    /// Static and filled only when someone has set it to a list.
    /// </summary>
    public static List<(double theta, double h, double err, int face, double u, double v, double dist, string bounds)> FallbackLog;

    private bool[] _wrapU, _wrapV;
    private MeshSnap _snap;

    private Vec3? Lookup(double theta, double h, out int face, out (Tri t, double a, double b, double c) at)
    {
      face = -1;
      at = default;
      // Clamping keeps angles just outside [-π, π] and heights at the ends in the edge bins.
      int k = (int)((theta + Math.PI) / (2 * Math.PI) * ThetaBins);
      int j = (int)((h - _hMin) / Math.Max(1e-12, _hMax - _hMin) * HBins);
      k = Math.Max(0, Math.Min(ThetaBins - 1, k));
      j = Math.Max(0, Math.Min(HBins - 1, j));
      Vec3? best = null;
      double bestHit = -1;
      foreach (var ti in _bins[j * ThetaBins + k] ?? new List<int>())
      {
        var tr = _tris[ti];
        // A triangle's unwrapped angles can reach past ±π, so the angle is also tried one turn
        // either way; the first shift that hits is used.
        foreach (double shift in new[] { 0, 2 * Math.PI, -2 * Math.PI })
        {
          double a, b, c;
          if (!Barycentric(theta + shift, h, tr, out a, out b, out c)) continue;
          var p = tr.A * a + tr.B * b + tr.C * c;
          double hit = RadialDistance(p);
          // A point no farther from the axis than the best so far is passed over; a farther one
          // replaces it.
          if (hit <= bestHit) break;   // Where triangles overlap in the map, the one farthest from the axis wins.
          bestHit = hit;
          best = p;
          face = tr.Face;
          at = (tr, a, b, c);
          break;
        }
      }
      return best;
    }

    private static bool Barycentric(double t, double h, Tri tri, out double w0, out double w1, out double w2)
    {
      double x1 = tri.T1 - tri.T0, y1 = tri.H1 - tri.H0;
      double x2 = tri.T2 - tri.T0, y2 = tri.H2 - tri.H0;
      double x = t - tri.T0, y = h - tri.H0;
      double det = x1 * y2 - x2 * y1;
      w0 = w1 = w2 = 0;
      if (Math.Abs(det) < 1e-18) return false;
      w1 = (x * y2 - x2 * y) / det;
      w2 = (x1 * y - x * y1) / det;
      w0 = 1 - w1 - w2;
      // Corners and edges count as inside, within 1e-9, so points on shared edges are not lost
      // between triangles.
      return w0 >= -1e-9 && w1 >= -1e-9 && w2 >= -1e-9;
    }

    /// <summary>
    /// 256 angle bins of about 1.4° and 128 height bins.
    /// </summary>
    private const int ThetaBins = 256, HBins = 128;
    private readonly List<Tri> _tris = new List<Tri>();
    /// <summary>
    /// Flattened as height bin × ThetaBins + angle bin; an empty bin stays null.
    /// </summary>
    private List<int>[] _bins;
    /// <summary>
    /// Measured from Center, so _hMin = -_hMax.
    /// </summary>
    private double _hMin, _hMax;
    private IList<NurbsSurface> _surfaces;
    private Vec3 _e1, _e2;
    private const int EvenSamples = 720;
    private Vec3?[][] _rowHits;
    private double[] _rowH;
    private bool[] _rowComplete;
    private double[][] _even;
    private double[] _evenZero;
    private bool[] _evenRow;
    /// <summary>
    /// Plan y of each row and its slope per unit height, the spline data PlanY and HeightOf share.
    /// </summary>
    private double[] _keepY, _keepD;

    private void BuildIndex(IList<double[]> meshes)
    {
      _bins = new List<int>[ThetaBins * HBins];
      double hc = Math.Max(1e-12, _hMax - _hMin);
      for (int f = 0; f < meshes.Count; f++)
      {
        var d = meshes[f];
        for (int i = 0; i + 8 < d.Length; i += 9)
        {
          var tr = new Tri { Face = f, A = new Vec3(d[i], d[i + 1], d[i + 2]), B = new Vec3(d[i + 3], d[i + 4], d[i + 5]), C = new Vec3(d[i + 6], d[i + 7], d[i + 8]) };
          Cylindrical(tr.A, out tr.T0, out tr.H0);
          Cylindrical(tr.B, out tr.T1, out tr.H1);
          Cylindrical(tr.C, out tr.T2, out tr.H2);
          // Unwraps like TurnSeamIntoGap, so a triangle crossing the seam stays one short piece in
          // the map.
          tr.T1 = tr.T0 + Math.IEEERemainder(tr.T1 - tr.T0, 2 * Math.PI);
          tr.T2 = tr.T0 + Math.IEEERemainder(tr.T2 - tr.T0, 2 * Math.PI);
          int ti = _tris.Count; _tris.Add(tr);
          double tmin = Math.Min(tr.T0, Math.Min(tr.T1, tr.T2)), tmax = Math.Max(tr.T0, Math.Max(tr.T1, tr.T2));
          double hmin = Math.Min(tr.H0, Math.Min(tr.H1, tr.H2)), hmax = Math.Max(tr.H0, Math.Max(tr.H1, tr.H2));
          // The angle range may extend past either end; the modulo below puts those bins on the
          // other side of the seam.
          int k0 = (int)Math.Floor((tmin + Math.PI) / (2 * Math.PI) * ThetaBins);
          int k1 = (int)Math.Floor((tmax + Math.PI) / (2 * Math.PI) * ThetaBins);
          // Height bins are clamped, since corner heights can exceed the range by rounding.
          int j0 = Math.Max(0, (int)((hmin - _hMin) / hc * HBins));
          int j1 = Math.Min(HBins - 1, (int)((hmax - _hMin) / hc * HBins));
          for (int j = j0; j <= j1; j++)
            for (int k = k0; k <= k1; k++)
            {
              int kk = ((k % ThetaBins) + ThetaBins) % ThetaBins;
              var list = _bins[j * ThetaBins + kk] ?? (_bins[j * ThetaBins + kk] = new List<int>());
              // The same triangle is added to a bin only if it isn't already the last entry.
              if (list.Count == 0 || list[list.Count - 1] != ti) list.Add(ti);
            }
        }
      }
    }

    private void BuildOutline(IList<double[]> meshes)
    {
      var placed = new List<Vec3>();
      // placed is read by loop index when it has an entry for that loop, giving each loop's anchor
      // point.
      var loops = MeshFlattener.BoundaryLoops(meshes, placed);
      double L = Period;
      var walls = new List<List<Vec2>>();
      var others = new List<(Vec2[] polyline, Vec2 placed)>();
      foreach (var l in loops)
      {
        var p = l.Select(Forward).ToList();
        double wind = 0;
        // Sums each step's x change wrapped to within half a period, so a loop that goes around
        // the axis adds up to about ±L.
        for (int i = 0; i < p.Count; i++) wind += Math.IEEERemainder(p[(i + 1) % p.Count].X - p[i].X, L);
        // With L = 1000, a sum of 990 is within 250 of L, so the loop counts as a wall.
        if (Math.Abs(Math.Abs(wind) - L) < 0.25 * L) { walls.Add(p); continue; } // A loop that winds once around the mantle.
        // Other loops are unwrapped into one piece.
        var q = new Vec2[p.Count];
        q[0] = p[0];
        // Unwraps x step by step, so the piece stays continuous across the seam.
        for (int i = 1; i < p.Count; i++) q[i] = new Vec2(q[i - 1].X + Math.IEEERemainder(p[i].X - p[i - 1].X, L), p[i].Y);
        var at = placed.Count > loops.IndexOf(l) ? Forward(placed[loops.IndexOf(l)]) : q[0];
        // Moves the anchor by whole periods to the copy nearest the piece's first point.
        at = new Vec2(at.X - L * Math.Round((at.X - q[0].X) / L), at.Y);
        others.Add((q, at));
      }
      Closed = walls.Count > 0;
      if (!Closed)
      {
        // Loops are moved by whole periods next to the widest one.
        if (others.Count > 1)
        {
          // The loop with the largest x extent anchors the others.
          var widest = others.OrderByDescending(o => o.polyline.Max(p => p.X) - o.polyline.Min(p => p.X)).First().polyline;
          double wlo = widest.Min(p => p.X), whi = widest.Max(p => p.X);
          for (int i = 0; i < others.Count; i++)
          {
            var o = others[i];
            if (o.polyline == widest) continue;
            // Each other loop moves by whole periods so its mean x lies within half a period of
            // the widest loop's centre: with L = 300, a mean 320 from that centre shifts by -300.
            double end = o.polyline.Average(p => p.X), shift = -L * Math.Round((end - (wlo + whi) / 2) / L);
            if (Math.Abs(shift) < 1e-9) continue;
            others[i] = (o.polyline.Select(p => new Vec2(p.X + shift, p.Y)).ToArray(), new Vec2(o.placed.X + shift, o.placed.Y));
          }
        }
        // The factory builds an outline from the plain polylines, for FaceOutline.FromLoops to use
        // as its alternative.
        Outline = FaceOutline.FromLoops(others.Select(o => o.polyline).ToList(), others.Select(o => o.placed).ToList(),
          () => new FaceOutline(others.Select(o => o.polyline), null), false);
        return;
      }
      // Closed around: the lowest and highest walls bound the strip, other loops are holes.
      var outer = walls.Select(r => RimAsFunction(r, L)).OrderBy(r => r.Average(p => p.Y)).ToList();
      bool bottom = true, top = true;
      List<Vec2> b, t;
      if (outer.Count >= 2) { b = outer[0]; t = outer[outer.Count - 1]; }
      else
      {
        // A single wall: the other side is a straight line at the far end of the height range.
        bool higher = outer[0].Average(p => p.Y) > PlanY((_hMin + _hMax) / 2);
        double end = PlanY(higher ? _hMin : _hMax);
        var alley = new List<Vec2> { new Vec2(-L / 2, end), new Vec2(L / 2, end) };
        b = higher ? alley : outer[0]; t = higher ? outer[0] : alley;
        if (higher) bottom = false; else top = false;
      }
      var all = new List<Vec2>(b);
      // One tag per edge: bottom edges carry bottom, then false for the side at x = L/2, then the
      // top edges reversed with top, then false for the side back at x = -L/2. The straight line
      // from a single wall gets false too.
      var tags = new List<bool>(Enumerable.Repeat(bottom, b.Count - 1)) { false };
      for (int i = t.Count - 1; i >= 0; i--) all.Add(t[i]);
      tags.AddRange(Enumerable.Repeat(top, t.Count - 1));
      tags.Add(false);
      var polys = new List<Vec2[]> { all.ToArray() };
      var tagss = new List<bool[]> { tags.ToArray() };
      foreach (var o in others)
      {
        // Each hole moves by whole periods so its mean x is nearest 0, and all its edges are
        // tagged true.
        double shift = -L * Math.Round(o.polyline.Average(p => p.X) / L);
        polys.Add(o.polyline.Select(p => new Vec2(p.X + shift, p.Y)).ToArray());
        tagss.Add(Enumerable.Repeat(true, o.polyline.Length).ToArray());
      }
      Outline = new FaceOutline(polys, tagss);
      Outline.SetPeriod(-L / 2, L, true);
    }

    public List<(Vec2, Vec2)> FaceBoundary(int face)
    {
      // Edges of the face's triangles whose neighbour is absent or on another face, each reported
      // once from the triangle inside the face.
      return EdgeSegments((t, u, cos) => _tris[t].Face == face && (u < 0 || _tris[u].Face != face));
    }

    public List<(Vec2, Vec2)> SharpEdges(double angleDeg)
    {
      // A 30° angle gives limit cos 30° ≈ 0.866; u > t reports each shared edge once.
      double limit = Math.Cos(angleDeg * Math.PI / 180);
      return EdgeSegments((t, u, cos) => u > t && _tris[t].Face != _tris[u].Face && cos < limit);
    }

    public List<(Vec2, Vec2)> InternalEdges()
    {
      return EdgeSegments((t, u, cos) => u > t && _tris[t].Face != _tris[u].Face);
    }

    // The mesh edges the filter keeps, in the map. The filter gets the triangle, its neighbour
    // across the edge (-1 if none) and the cosine of the angle between their normals.
    private List<(Vec2, Vec2)> EdgeSegments(Func<int, int, double, bool> keep)
    {
      PointKey Key(Vec3 p) => new PointKey(p);
      Vec3 Corner(Tri tri, int i) => i == 0 ? tri.A : i == 1 ? tri.B : tri.C;
      Vec3 Normal(Tri tri) => (tri.B - tri.A).Cross(tri.C - tri.A).Normalized();

      // Corners are keyed by PointKey, and each edge by its two keys in order, so both triangles
      // on a shared edge find the same list.
      var edges = new Dictionary<(PointKey, PointKey), List<int>>();
      for (int i = 0; i < _tris.Count; i++)
        for (int k = 0; k < 3; k++)
        {
          var a = Key(Corner(_tris[i], k));
          var b = Key(Corner(_tris[i], (k + 1) % 3));
          var key = a < b ? (a, b) : (b, a);
          if (!edges.TryGetValue(key, out var list)) edges[key] = list = new List<int>();
          list.Add(i);
        }
      double L = Period;
      var segments = new List<(Vec2, Vec2)>();
      for (int i = 0; i < _tris.Count; i++)
        for (int k = 0; k < 3; k++)
        {
          Vec3 p = Corner(_tris[i], k), q = Corner(_tris[i], (k + 1) % 3);
          PointKey a = Key(p), b = Key(q);
          var list = edges[a < b ? (a, b) : (b, a)];
          // A neighbour counts only when exactly two triangles share the edge; otherwise it is -1
          // with cosine 1.
          int other = list.Count == 2 ? (list[0] == i ? list[1] : list[0]) : -1;
          double cos = other < 0 ? 1 : Normal(_tris[i]).Dot(Normal(_tris[other]));
          if (!keep(i, other, cos)) continue;
          var s = Forward(p);
          var t = Forward(q);
          // The end is unwrapped next to the start, so an edge crossing the seam stays short
          // instead of spanning the plan.
          segments.Add((s, new Vec2(s.X + Math.IEEERemainder(t.X - s.X, L), t.Y)));
        }
      return segments;
    }

    // A wall loop as a function of the map's x over one period, with end points at ±L/2 joined across the seam.
    private static List<Vec2> RimAsFunction(List<Vec2> rim, double L)
    {
      var h = rim.Select(p => new Vec2(Math.IEEERemainder(p.X, L), p.Y)).OrderBy(p => p.X).ToList();
      Vec2 first = h[0], last = h[h.Count - 1];
      // Closes across the seam: with L = 100, first (-48, 2) and last (47, 6) give gap 5, and y at
      // ±50 is 6 + (2 - 6)·3/5 = 3.6.
      double gap = first.X + L - last.X;
      double y = gap > 1e-12 ? last.Y + (first.Y - last.Y) * (L / 2 - last.X) / gap : first.Y;
      h.Insert(0, new Vec2(-L / 2, y));
      h.Add(new Vec2(L / 2, y));
      return h;
    }

    // The direction the normals spread least along: the axis of a cylinder or a cone.
    private static Vec3 SmallestNormalDirection(IList<double[]> meshes)
    {
      var M = NormalMoments(meshes);
      var V = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
      Jacobi(M, V);
      int k = 0;
      // After Jacobi the diagonal holds the eigenvalues, in the same order as V's columns.
      for (int i = 1; i < 3; i++) if (M[i, i] < M[k, k]) k = i;
      return new Vec3(V[0, k], V[1, k], V[2, k]).Normalized();
    }

    private static double[,] NormalMoments(IList<double[]> meshes)
    {
      var M = new double[3, 3];
      foreach (var d in meshes)
        for (int i = 0; i + 8 < d.Length; i += 9)
        {
          var p = new Vec3(d[i], d[i + 1], d[i + 2]);
          var cross = (new Vec3(d[i + 3], d[i + 4], d[i + 5]) - p).Cross(new Vec3(d[i + 6], d[i + 7], d[i + 8]) - p);
          double len = cross.Length;
          if (len < 1e-18) continue;
          var nrm = cross * (1 / len);
          double area = len / 2;
          var c = new[] { nrm.X, nrm.Y, nrm.Z };
          for (int r = 0; r < 3; r++)
            for (int s = 0; s < 3; s++) M[r, s] += area * c[r] * c[s];
        }
      return M;
    }

    // Eigenvalues of a symmetric 3×3 matrix by Jacobi rotations: M ends up diagonal, V holds the eigenvectors as columns.
    private static void Jacobi(double[,] M, double[,] V)
    {
      for (int sweep = 0; sweep < 50; sweep++)
      {
        // Stops once the off-diagonal entries are negligible, or after 50 sweeps.
        if (Math.Abs(M[0, 1]) + Math.Abs(M[0, 2]) + Math.Abs(M[1, 2]) < 1e-18) break;
        for (int p = 0; p < 2; p++)
          for (int q = p + 1; q < 3; q++)
          {
            if (Math.Abs(M[p, q]) < 1e-30) continue;
            double theta = (M[q, q] - M[p, p]) / (2 * M[p, q]);
            double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
            // theta = 0 gives Math.Sign zero, so t is set to 1, a 45° rotation.
            if (theta == 0) t = 1;
            double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
            for (int k = 0; k < 3; k++) { double a = M[k, p], b = M[k, q]; M[k, p] = c * a - s * b; M[k, q] = s * a + c * b; }
            for (int k = 0; k < 3; k++) { double a = M[p, k], b = M[q, k]; M[p, k] = c * a - s * b; M[q, k] = s * a + c * b; }
            for (int k = 0; k < 3; k++) { double a = V[k, p], b = V[k, q]; V[k, p] = c * a - s * b; V[k, q] = s * a + c * b; }
          }
      }
    }

    // A 3×3 linear system by Cramer's rule; null if it is singular.
    private static double[] Solve3(double[,] a, double[] b)
    {
      double Det(double[,] m) => m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
        - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
        + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
      double D(int col)
      {
        // Cramer's rule: column col is replaced by b, and that determinant over det(a) gives the
        // unknown.
        var f = (double[,])a.Clone();
        for (int r = 0; r < 3; r++) f[r, col] = b[r];
        return Det(f);
      }
      double d = Det(a);
      if (Math.Abs(d) < 1e-30) return null;
      return new[] { D(0) / d, D(1) / d, D(2) / d };
    }

    // The index of the angle among the EvenSamples samples around the mantle.
    internal static int SampleIndex(double t)
    {
      // Angle 0 gives index 360, and π clamps to 719.
      return Math.Min(EvenSamples - 1, Math.Max(0, (int)((t + Math.PI) / (2 * Math.PI) * EvenSamples)));
    }
  }
}
