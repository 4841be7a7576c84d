/*
 * Plans how a closed loop, measured by arc position, is divided into four-sided pieces in a
 * Layout, and fits quintic splines through sampled paths. Each planner turns corner and kink arc
 * positions into loop vertices through LoopVertex, then adds boundary edges, inner edges and
 * faces. It returns null on success, or a message at the first failure, and writes a description
 * to lay.Words. Edges already added stay in the layout when a planner fails. Nearest maps a point
 * to an arc position on the sampled loop. FitCurve solves least-squares normal equations and then
 * calls itself again with sample parameters moved onto the fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
  // Layout planning for the network fill, and the spline fit of the curves laid into it.
  public static partial class FillNet
  {
    private static string PlanLadder(LoopData loop, Layout lay, List<double> corners, List<double> kinks)
    {
      // An odd count of corners gets one extra boundary vertex at the half point of the
      // widest span, a kink taken if one is near.
      var at = corners.ToList();
      // split keeps the index of the inserted vertex so the rotation search can keep it off the
      // end rungs; -1 means nothing was inserted.
      int split = -1;
      if (at.Count % 2 == 1)
      {
        int w = 0;
        double widest = -1;
        for (int k = 0; k < at.Count; k++)
        {
          // The forward span is wrapped so the span from the last corner back to the first comes
          // out positive.
          double span = loop.Wrap(at[(k + 1) % at.Count] - at[k]);
          if (span > widest)
          {
            widest = span;
            w = k;
          }
        }
        // Example: corners 0, 2, 5 on a loop of length 10 give spans 2, 3 and 5. The widest span
        // starts at index 2, its half point is Wrap(7.5) = 7.5, and it is inserted at index 3
        // unless a kink lies within 1.25 of it.
        double mid = loop.Wrap(at[w] + widest / 2.0);
        double halfKink = KinkNear(loop, kinks, mid, widest / 4.0);
        at.Insert(w + 1, double.IsNaN(halfKink) ? mid : halfKink);
        split = w + 1;
      }
      int n = at.Count;
      // Vertex i faces vertex n-1-i. Pairs 0/n-1 and down-1/down are the end rungs, which lie on
      // the boundary, so the ladder has down-1 pieces and down-2 inner rungs.
      int down = n / 2;
      var P = at.Select(sc => loop.Point(sc)).ToList();
      // The rotation that keeps vertices facing each other across the ladder closest together.
      int rot = -1;
      double best = double.MaxValue;
      for (int k = 0; k < n; k++)
      {
        if (split >= 0)
        {
          // j is where the inserted vertex lands after rotating by k. Rotations that put it on an
          // end rung are refused. With three corners, n is 4 and every position is refused, so no
          // ladder results.
          int j = ((split - k) % n + n) % n;
          if (j == 0 || j == down - 1 || j == down || j == n - 1) continue;
        }
        double sum = 0;
        // The sum covers only the inner rungs, so for n = 4 it is zero for every rotation. Ties
        // keep the earliest rotation because the test is strict.
        for (int i = 1; i <= down - 2; i++) sum += (P[(k + i) % n] - P[(k + n - 1 - i) % n]).Length;
        if (sum < best)
        {
          best = sum;
          rot = k;
        }
      }
      if (rot < 0) return "no ladder for this loop";
      var V = Enumerable.Range(0, n).Select(i => LoopVertex(loop, lay, at[(rot + i) % n], kinks)).ToList();
      // Consecutive vertices in rotated order follow the loop, so these n edges close the
      // boundary.
      for (int s = 0; s < n; s++) lay.Boundary(loop, V[s], V[(s + 1) % n]);
      for (int i = 1; i <= down - 2; i++) lay.Inner(V[i], V[n - 1 - i]);
      for (int t = 0; t <= down - 2; t++)
      {
        // Piece t is bounded by rung t, the rail edges and rung t+1. For n = 6 this gives
        // V0,V1,V4,V5 and V1,V2,V3,V4.
        string no = lay.Face(V[t], V[t + 1], V[n - 2 - t], V[n - 1 - t]);
        if (no != null) return no;
      }
      lay.Words = string.Format("{0} pieces as a ladder", down - 1);
      return null;
    }

    private static string PlanAround(LoopData loop, Layout lay, List<double> corners, List<double> kinks)
    {
      // Every piece touches one common middle vertex.
      int n = corners.Count;
      var V = corners.Select(sc => LoopVertex(loop, lay, sc, kinks)).ToList();
      // M[k] is the half point of the wrapped span from corner k to corner k+1, so the last span
      // runs back over the loop's start to corners[0].
      var M = Enumerable.Range(0, n).Select(k => LoopVertex(loop, lay, loop.Wrap(corners[k] + loop.Wrap(corners[(k + 1) % n] - corners[k]) / 2.0), kinks)).ToList();
      // The centre is the plain mean of the loop samples, so it leans toward stretches that are
      // sampled more densely.
      var centre = new Vec3(loop.S.Average(x => x.Point.X), loop.S.Average(x => x.Point.Y), loop.S.Average(x => x.Point.Z));
      int c = lay.AddV(centre, false, double.NaN);
      for (int k = 0; k < n; k++)
      {
        lay.Boundary(loop, V[k], M[k]);
        lay.Boundary(loop, M[k], V[(k + 1) % n]);
        lay.Inner(M[k], c);
      }
      for (int k = 0; k < n; k++)
      {
        // Piece k is corner k, the half points on either side of it and the centre. Each half
        // point's inner edge is therefore shared by two pieces, for n pieces in all.
        string no = lay.Face(V[k], M[k], c, M[(k - 1 + n) % n]);
        if (no != null) return no;
      }
      lay.Words = string.Format("{0} pieces around a centre", n);
      return null;
    }

    private static string PlanRound(LoopData loop, Layout lay, List<double> corners, List<double> kinks)
    {
      // Four points of the loop with a middle piece inside them; a point near a kink
      // moves onto it.
      double L = loop.Length;
      // Min is the reach within which two stations count as one; the inner corners sit a share
      // (1 - Lambda)/2 of the way from the centre to their boundary vertex.
      const double Min = 1e-6, Lambda = 0.2;
      Vec3 Lerp(Vec3 a, Vec3 b, double f) => a + (b - a) * f;
      var at = new List<double>();
      if (corners.Count == 0)
      {
        // No corners: four points a quarter of the loop apart.
        at.AddRange(new[] { 0.0, L / 4.0, L / 2.0, 3.0 * L / 4.0 });
      }
      else if (corners.Count == 1)
      {
        at.AddRange(Enumerable.Range(0, 4).Select(k => corners[0] + L * k / 4.0));
      }
      else
      {
        // Two corners: those and the half points of the two spans between them.
        double arc = corners[1] - corners[0], other = L - arc;
        at.AddRange(new[] { corners[0], loop.Wrap(corners[0] + arc / 2.0), corners[1], loop.Wrap(corners[1] + other / 2.0) });
      }
      for (int k = 0; k < at.Count; k++)
      {
        // A point within Min of a corner stays put, so corners are never pulled onto kinks.
        if (corners.Any(c => loop.Gap(at[k], c) < Min)) continue;
        double kk = KinkNear(loop, kinks, at[k], L / 8.0);
        // A point moves to a kink within L/8, but not when another point already sits within Min/2
        // of that kink, so two points cannot merge.
        if (!double.IsNaN(kk) && !at.Any(a => a != at[k] && loop.Gap(a, kk) < Min / 2.0)) at[k] = kk;
      }
      // Wrapping and sorting puts the four vertices in loop order, which the boundary edges and
      // ring pieces below depend on.
      at = at.Select(loop.Wrap).OrderBy(x => x).ToList();
      var V = at.Select(sc => LoopVertex(loop, lay, sc, kinks)).ToList();
      var centre = new Vec3(loop.S.Average(x => x.Point.X), loop.S.Average(x => x.Point.Y), loop.S.Average(x => x.Point.Z));
      // Each inner corner lies on the line from the sample centre to its boundary vertex, a
      // fraction (1 - Lambda)/2 of the way out.
      var M = V.Select(v => lay.AddV(Lerp(centre, lay.V[v].P, (1 - Lambda) / 2.0), false, double.NaN)).ToList();
      for (int k = 0; k < 4; k++)
      {
        lay.Boundary(loop, V[k], V[(k + 1) % 4]);
        lay.Inner(V[k], M[k]);
        lay.Inner(M[k], M[(k + 1) % 4]);
      }
      for (int k = 0; k < 4; k++)
      {
        // The four ring pieces each join one boundary span to one side of the middle piece. The
        // middle piece is added after them.
        string no = lay.Face(V[k], V[(k + 1) % 4], M[(k + 1) % 4], M[k]);
        if (no != null) return no;
      }
      string ce = lay.Face(M[0], M[1], M[2], M[3]);
      if (ce != null) return ce;
      lay.Words = "a middle piece and four around it";
      return null;
    }

    // Turns curves from a side to the opposite one, dips and kinks into grid lines of the layout.
    private static string PlanFour(LoopData loop, FillLookResult look, IList<FillConstraint> curves, Layout lay, List<double> corners, List<double> kinks)
    {
      // Cuts across, by the pair of sides they start from.
      var cutsAt = new[] { new List<Cut>(), new List<Cut>() };
      // Dips are reduced to their arc positions, and usedDips marks those a curve already ends at.
      var dipsAt = look.Dips.Select(d => loop.JoinAt[d.After]).ToList();
      var usedDips = new HashSet<int>();
      // Side i runs from corners[i] to corners[i + 1] round the loop.
      double Span(int side) => loop.Wrap(corners[(side + 1) % 4] - corners[side]);
      // The side holding station s, with the fraction along it; -1 without four corners.
      int SideAt(List<double> cs, List<double> ks, LoopData lp, double s, out double frac)
      {
        frac = 0;
        if (cs.Count != 4) return -1;
        for (int i = 0; i < 4; i++)
        {
          double len = lp.Wrap(cs[(i + 1) % 4] - cs[i]), d = lp.Wrap(s - cs[i]);
          if (len <= 0 || d > len + 1e-9) continue;
          frac = Math.Min(1, d / len);
          return i;
        }
        return -1;
      }
      int Corner(int i) => LoopVertex(loop, lay, corners[i], kinks);
      // A cut's end on the loop; a kink end is marked as a kink of the network.
      int Join(double s, bool kink)
      {
        int v = LoopVertex(loop, lay, s, kinks);
        if (kink && !lay.SeamVerts.Contains(v) && lay.Kinks.Add(v)) ++lay.KinksUsed;
        return v;
      }
      // Piece j of n of a cut, from vertex a to vertex b: its share of the cut's curve, if it
      // has one, else a free inner edge; its dips at the cut's ends.
      void Cut(int a, int b, Cut c, int j, int n)
      {
        var e = lay.E[lay.Inner(a, b)];
        e.Across = c.Across;
        if (c.Curve != null) e.Path = SubPath(c.Curve, (double)j / n, (double)(j + 1) / n);
        if (j == 0 && c.DipA) { if (e.A == a) e.DipA = true; else e.DipB = true; }
        if (j == n - 1 && c.DipB) { if (e.B == b) e.DipB = true; else e.DipA = true; }
      }
      if (curves != null)
        for (int k = 0; k < curves.Count; k++)
        {
          var path = curves[k].Points;
          // A curve must have two or more points. Each test below rejects the whole plan at the
          // first failing curve.
          if (path == null || path.Count < 2) return "'" + curves[k].Name + "' is a point (the network core takes curves from side to side only, for now)";
          double t = Nearest(loop, path[0], out double pd);
          double s = Nearest(loop, path[path.Count - 1], out double ps);
          if (pd > FillCreases.EndTolM || ps > FillCreases.EndTolM) return "'" + curves[k].Name + "' does not run from the boundary to the boundary";
          // SideAt gives the side index and, through its out value, the fraction along that side.
          int fa = SideAt(corners, kinks, loop, t, out double pa);
          int fb = SideAt(corners, kinks, loop, s, out double pb);
          if (fa < 0 || fb < 0 || (fa + 2) % 4 != fb) return "'" + curves[k].Name + "' does not run from a side to the opposite one";
          var trace = path.ToList();
          // A curve starting on side 2 or 3 is flipped, with its sides, fractions, ends and points
          // swapped, so every cut is stored from side 0 or 1. The opposite side runs the other way
          // round the loop, so Fb rises as Fa falls.
          if (fa > 1) { int c2 = fa; fa = fb; fb = c2; double cp = pa; pa = pb; pb = cp; double cs = s; s = t; t = cs; trace.Reverse(); }
          var cut = new Cut { Fa = pa, Fb = pb, Sa = t, Sb = s, Curve = trace, Across = FillProfiles.Splits(curves[k].Profile) ? FillProfiles.Across(curves[k].Profile) : FillContinuity.G1 };
          for (int d = 0; d < dipsAt.Count; d++)
          {
            // Wrap(x + L/2) - L/2 is the signed distance along the loop. Example: L = 10, a dip at
            // 9.9 and t = 0.1 give Wrap(14.8) - 5 = -0.2, so the distance is 0.2.
            double a = Math.Abs(loop.Wrap(dipsAt[d] - t + loop.Length / 2.0) - loop.Length / 2.0);
            double b = Math.Abs(loop.Wrap(dipsAt[d] - s + loop.Length / 2.0) - loop.Length / 2.0);
            if (a < FillCreases.EndTolM) { cut.DipA = true; usedDips.Add(d); }
            if (b < FillCreases.EndTolM) { cut.DipB = true; usedDips.Add(d); }
          }
          cutsAt[fa].Add(cut);
        }
      // Dips that no curve ends at, and kinks, get a cut of their own, or share a nearby
      // cut that has no curve.
      foreach (var d in dipsAt.Where((s, d) => !usedDips.Contains(d)).Select(s => (S: s, Dip: true))
                              .Concat(kinks.Select(k => (S: k, Dip: false))).ToList())
      {
        double s = d.S;
        int face = SideAt(corners, kinks, loop, s, out double pp);
        if (face < 0)
        {
          if (d.Dip) return "a dip off the sides";
          continue;
        }
        else if (d.Dip || (pp >= 1e-6 && pp <= 0.999999))
        {
          int sa = face % 2;
          // On faces 2 and 3 the fraction pp runs backwards relative to the start side, so the
          // start fraction is 1 - pp.
          double fa = face < 2 ? pp : 1.0 - pp;
          int fb = (face + 2) % 4;
          // Only cuts without a curve can be shared, and only when their start fractions differ by
          // less than CutMerge.
          var merge = cutsAt[sa].FirstOrDefault(c => c.Curve == null && Math.Abs(c.Fa - fa) < CutMerge);
          if (merge != null)
          {
            if (face < 2 && !merge.DipA && !merge.KinkA) { merge.DipA = d.Dip; merge.KinkA = !d.Dip; merge.Sa = s; continue; }
            if (face >= 2 && !merge.DipB && !merge.KinkB) { merge.DipB = d.Dip; merge.KinkB = !d.Dip; merge.Sb = s; continue; }
            // When the shared cut's end on this side is already claimed, a kink is dropped and a
            // dip falls through to a new straight cut.
            if (!d.Dip) continue;
          }
          // p1 is the matching arc position on the opposite side, at fraction 1 - fa of it. For
          // faces 2 and 3, fb equals sa, so Sa below uses the same side.
          double p1 = corners[fb] + (1.0 - fa) * Span(fb);
          var pair = new Cut { Fa = fa, Fb = 1.0 - fa, Sa = face < 2 ? s : corners[sa] + fa * Span(sa), Sb = face < 2 ? p1 : s };
          if (face < 2) { pair.DipA = d.Dip; pair.KinkA = !d.Dip; } else { pair.DipB = d.Dip; pair.KinkB = !d.Dip; }
          cutsAt[sa].Add(pair);
        }
      }
      // Cuts in both directions are allowed only when none of them carries a curve.
      if (cutsAt[0].Count > 0 && cutsAt[1].Count > 0)
      {
        if (cutsAt.Any(cl => cl.Any(c => c.Curve != null)))
          return "curves across both ways (the network core does not cross curves yet)";
      }
      // Cuts from one side must keep their order on the opposite side.
      for (int sd = 0; sd < 2; sd++)
      {
        // Sorted by start fraction, the opposite fractions must never rise. Otherwise two cuts
        // would cross inside the piece.
        cutsAt[sd] = cutsAt[sd].OrderBy(c => c.Fa).ToList();
        for (int k = 1; k < cutsAt[sd].Count; k++)
          if (cutsAt[sd][k].Fb > cutsAt[sd][k - 1].Fb + 1e-9)
            return "curves across that cross each other";
      }
      // nx columns come from side-0 cuts and ny rows from side-1 cuts. C holds layout vertex
      // indices, and -1 means not yet set.
      int nx = cutsAt[0].Count + 1, ny = cutsAt[1].Count + 1;
      var C = new int[nx + 1, ny + 1];
      for (int i = 0; i <= nx; i++) for (int j = 0; j <= ny; j++) C[i, j] = -1;
      // Corner 0 sits at the grid origin. Side 0 is row 0, side 1 is column nx, side 2 is row ny
      // read right to left, and side 3 is column 0 read top to bottom.
      C[0, 0] = Corner(0);
      C[nx, 0] = Corner(1);
      C[nx, ny] = Corner(2);
      C[0, ny] = Corner(3);
      for (int i = 1; i < nx; i++)
      {
        var q = cutsAt[0][i - 1];
        C[i, 0] = Join(q.Sa, q.KinkA);
        C[i, ny] = Join(q.Sb, q.KinkB);
      }
      for (int j = 1; j < ny; j++)
      {
        var q = cutsAt[1][j - 1];
        C[nx, j] = Join(q.Sa, q.KinkA);
        C[0, j] = Join(q.Sb, q.KinkB);
      }
      // Interior crossings, the mean of the straight lines between the ends of the cuts.
      for (int i = 1; i < nx; i++)
        for (int j = 1; j < ny; j++)
        {
          // a lies on column i's chord at fraction j/ny, and b lies on row j's chord at fraction
          // i/nx. On a 2 × 2 grid the centre is the mean of the two chords' midpoints.
          var a = lay.V[C[i, 0]].P + (lay.V[C[i, ny]].P - lay.V[C[i, 0]].P) * ((double)j / ny);
          var b = lay.V[C[0, j]].P + (lay.V[C[nx, j]].P - lay.V[C[0, j]].P) * ((double)i / nx);
          C[i, j] = lay.AddV((a + b) * 0.5, false, double.NaN);
        }
      for (int i = 0; i < nx; i++)
      {
        // Each boundary edge is given in loop order: row 0 left to right, column nx upward, row ny
        // right to left, column 0 downward.
        lay.Boundary(loop, C[i, 0], C[i + 1, 0]);
        lay.Boundary(loop, C[i + 1, ny], C[i, ny]);
      }
      for (int j = 0; j < ny; j++)
      {
        lay.Boundary(loop, C[nx, j], C[nx, j + 1]);
        lay.Boundary(loop, C[0, j + 1], C[0, j]);
      }
      for (int i = 1; i < nx; i++)
        for (int j = 0; j < ny; j++)
          Cut(C[i, j], C[i, j + 1], cutsAt[0][i - 1], j, ny);
      for (int j = 1; j < ny; j++)
        for (int i = nx; i > 0; i--)
          Cut(C[i, j], C[i - 1, j], cutsAt[1][j - 1], nx - i, nx);
      for (int i = 0; i < nx; i++)
        for (int j = 0; j < ny; j++)
        {
          // Pieces are built here instead of through lay.Face. The vertices wind counterclockwise
          // in grid terms, from (i,j) to (i+1,j) to (i+1,j+1) to (i,j+1).
          var q = new Quad { V = { [0] = C[i, j], [1] = C[i + 1, j], [2] = C[i + 1, j + 1], [3] = C[i, j + 1] } };
          for (int e = 0; e < 4; e++)
          {
            int a = q.V[e], b = q.V[(e + 1) % 4];
            int at = lay.E.FindIndex(g => g.A == a && g.B == b || g.A == b && g.B == a);
            if (at < 0) return "internal: a piece's side has no edge";
            q.E[e] = at;
            // Rev marks an edge stored opposite to the piece's winding. Each edge also records
            // which piece and which side use it.
            q.Rev[e] = lay.E[at].A != a;
            lay.E[at].Faces.Add((lay.F.Count, e));
          }
          lay.F.Add(q);
        }
      // A cut with dips at both ends counts once.
      int dips = cutsAt.Sum(cl => cl.Count(c => c.DipA || c.DipB));
      lay.Words = lay.F.Count == 1 ? "one piece" : ny == 1 || nx == 1 ? string.Format("{0} pieces in a row", lay.F.Count) : string.Format("{0} pieces in a {1} × {2} grid", lay.F.Count, nx, ny);
      if (dips > 0) lay.Words += string.Format(", creasing from {0} dip(s)", dips);
      return null;
    }

    /// <summary>The part of a polyline between two fractions of its length.</summary>
    private static List<Vec3> SubPath(List<Vec3> path, double f0, double f1)
    {
      if (f0 <= 0 && f1 >= 1) return path.ToList();
      var at = new double[path.Count];
      for (int i = 1; i < path.Count; i++) at[i] = at[i - 1] + (path[i] - path[i - 1]).Length;
      double total = at[path.Count - 1];
      Vec3 Point(double s)
      {
        int i = 1;
        while (i < path.Count - 1 && at[i] < s) i++;
        double w = at[i] - at[i - 1];
        return w > 0 ? path[i - 1] + (path[i] - path[i - 1]) * ((s - at[i - 1]) / w) : path[i];
      }
      double s0 = f0 * total, s1 = f1 * total;
      var res = new List<Vec3> { Point(s0) };
      for (int i = 1; i < path.Count - 1; i++) if (at[i] > s0 && at[i] < s1) res.Add(path[i]);
      res.Add(Point(s1));
      return res;
    }

    private static double Nearest(LoopData loop, Vec3 p, out double dist)
    {
      double best = double.MaxValue, at = 0;
      // Every segment of the closed sample polyline is tried, including the one from the last
      // sample back to the first. Ties keep the earlier segment.
      for (int k = 0; k < loop.S.Count; k++)
      {
        var a = loop.S[k].Point;
        var b = loop.S[(k + 1) % loop.S.Count].Point;
        var d = b - a;
        double len = d.Dot(d);
        // f is the clamped projection onto the segment. A zero-length segment uses its start.
        double f = len > 0 ? Math.Max(0.0, Math.Min(1.0, (p - a).Dot(d) / len)) : 0.0;
        double dd = (a + d * f - p).Length;
        if (dd < best)
        {
          best = dd;
          // The arc position is interpolated along the segment. Example: Arc 2 to 3 with f = 0.4
          // gives 2.4. The closing segment ends at loop.Length.
          at = loop.Arc[k] + ((k + 1 < loop.S.Count ? loop.Arc[k + 1] : loop.Length) - loop.Arc[k]) * f;
        }
      }
      dist = best;
      return loop.Wrap(at);
    }

    private static (int first, double[,] basis) Basis(double[] knots, int n, double t, int nd)
    {
      // The returned first is the index of the first of the six degree-5 basis functions that are
      // nonzero at t. Row r of basis holds their r-th derivatives.
      int seg = BsplineLsq.Span(knots, n, 5, t);
      return (seg - 5, BsplineLsq.BasisDerivs(knots, seg, 5, t, nd));
    }

    // Least-squares fit of a quintic spline with fixed ends through the points of a path,
    // optionally held to end tangents and to the path's tangents along the way. Each round
    // moves every sample's parameter to its nearest spot on the fit and fits again.
    private static Vec3[] FitCurve(List<Vec3> path, int n, double[] knots, out double worst,
                                   Vec3? t0 = null, Vec3? t1 = null, List<Vec3> tangents = null, double[] placed = null, int rounds = -1)
    {
      if (rounds < 0) rounds = FitRounds;
      const int p = 5;
      var P = new Vec3[n];
      // The end controls are fixed to the path's end points and are never unknowns.
      P[0] = path[0];
      P[n - 1] = path[path.Count - 1];
      // Refine the path until it has at least three times as many segments as controls;
      // d doubles with each refinement.
      var pts = path;
      int d = 1;
      // Original point a is later looked up at refined index a*d.
      while (pts.Count - 1 < 3 * n) { pts = Refined(pts); d *= 2; }
      int m = pts.Count - 1;
      var t = new double[m + 1];
      var q = pts.ToArray();
      var su = new double[pts.Count];
      for (int k = 1; k < pts.Count; k++) su[k] = su[k - 1] + (pts[k] - pts[k - 1]).Length;
      double total = su[m];
      // Parameters follow chord length in [0,1]. A path of zero length falls back to even spacing.
      for (int a = 0; a <= m; a++) t[a] = total > 0 ? su[a] / total : (double)a / m;
      // A parameter set passed in from the previous round replaces the chord-length one only when
      // its size matches.
      if (placed != null && placed.Length == m + 1) t = placed;
      int inner = n - 2;
      var A = new double[inner, inner];
      var rx = new double[inner];
      var ry = new double[inner];
      var rz = new double[inner];
      for (int a = 0; a <= m; a++)
      {
        var (first, basis) = Basis(knots, n, t[a], 0);
        var r = q[a];
        for (int b = 0; b <= p; b++)
        {
          int i = first + b;
          // The fixed end controls' share of each sample is taken off its target, leaving only the
          // inner controls to solve.
          if (i == 0) r -= P[0] * basis[0, b];
          else if (i == n - 1) r -= P[n - 1] * basis[0, b];
        }
        for (int c = 0; c <= p; c++)
        {
          // Unknown i stands for control i+1. A accumulates the sum of basis products and rx, ry,
          // rz the right-hand sides of the normal equations.
          int i = first + c - 1;
          if (i < 0 || i >= inner) continue;
          rx[i] += basis[0, c] * r.X;
          ry[i] += basis[0, c] * r.Y;
          rz[i] += basis[0, c] * r.Z;
          for (int b = 0; b <= p; b++)
          {
            int j = first + b - 1;
            if (j >= 0 && j < inner) A[i, j] += basis[0, c] * basis[0, b];
          }
        }
      }
      // A tiny ridge keeps A solvable when an inner control has no sample under it.
      for (int i = 0; i < inner; i++) A[i, i] += 1e-14;
      bool aligned = tangents != null && tangents.Count == path.Count && TangentWeight > 0;
      // With no tangent holds the three coordinates separate into three solves. With fewer than
      // two inner controls, any holds are ignored.
      if ((t0 == null && t1 == null && !aligned) || inner < 2)
      {
        var sx = Dense(A, rx);
        var sy = Dense(A, ry);
        var sz = Dense(A, rz);
        for (int k = 0; k < inner; k++) P[k + 1] = new Vec3(sx[k], sy[k], sz[k]);
      }
      else
      {
        // Tangent terms mix x, y and z, so the coordinates are solved together as 3*inner
        // unknowns. K starts as A repeated on each coordinate.
        int V = 3 * inner;
        var K = new double[V, V];
        var g = new double[V];
        for (int k = 0; k < inner; k++)
        {
          g[3 * k] = rx[k];
          g[3 * k + 1] = ry[k];
          g[3 * k + 2] = rz[k];
          for (int j = 0; j < inner; j++)
          {
            if (A[k, j] == 0) continue;
            for (int c = 0; c < 3; c++) K[3 * k + c, 3 * j + c] = A[k, j];
          }
        }
        // The hold weight grows with the sample count so it outweighs the summed fitting error.
        double W = 1e6 * (m + 1);
        void Hold(int k, Vec3 tg, Vec3 hold)
        {
          var u = tg.Normalized();
          var uu = new[] { u.X, u.Y, u.Z };
          var h = new[] { hold.X, hold.Y, hold.Z };
          for (int r = 0; r < 3; r++)
            for (int cc = 0; cc < 3; cc++)
            {
              // I - u·uᵀ projects across the tangent. Adding W times it pulls control k's offset
              // from hold onto the tangent line through hold, in either direction along it.
              double proj = (r == cc ? 1.0 : 0.0) - uu[r] * uu[cc];
              K[3 * k + r, 3 * k + cc] += W * proj;
              g[3 * k + r] += W * proj * h[cc];
            }
        }
        // Along the path, the fit's derivative at each path point's sample is held to the
        // path's tangent there: the part across the tangent is penalised, the part along it
        // is free. The derivative is scaled to the refined path's length.
        if (aligned)
        {
          double weight = TangentWeight * d;
          for (int a = 0; a < path.Count; a++)
          {
            int at = a * d;
            if (at > m) break;
            var tg = tangents[a];
            if (tg.Length < 1e-12) continue;
            tg = tg.Normalized();
            var u = new[] { tg.X, tg.Y, tg.Z };
            var (k0, basis) = Basis(knots, n, t[at], 1);
            double scale = 1.0 / Math.Max(1e-12, total);
            for (int b = 0; b <= p; b++)
            {
              int i = k0 + b;
              double db = basis[1, b] * scale;
              if (db == 0) continue;
              for (int c = 0; c <= p; c++)
              {
                int j = k0 + c;
                double dc = basis[1, c] * scale;
                if (dc == 0) continue;
                // Terms whose row is a fixed end control have no unknown and are skipped. When the
                // column is fixed instead, the term moves to the right-hand side.
                if (j == 0 || j == n - 1) continue;
                for (int r = 0; r < 3; r++)
                  for (int cc = 0; cc < 3; cc++)
                  {
                    double w = (r == cc ? 1.0 : 0.0) - u[r] * u[cc];
                    if (w == 0) continue;
                    double val = w * weight * db * dc;
                    if (val == 0) continue;
                    if (i == 0 || i == n - 1)
                    {
                      var c5 = P[i];
                      double c1 = r == 0 ? c5.X : (r == 1 ? c5.Y : c5.Z);
                      g[3 * (j - 1) + cc] -= val * c1;
                    }
                    else K[3 * (j - 1) + cc, 3 * (i - 1) + r] += val;
                  }
              }
            }
          }
        }
        // Holding control 1 on the line through P[0] along t0 makes the start derivative, which
        // follows P1 - P0, parallel to t0. The end is held the same way through control n-2.
        if (t0 != null && ((Vec3)t0).Length > 1e-12) Hold(0, (Vec3)t0, P[0]);
        if (t1 != null && ((Vec3)t1).Length > 1e-12) Hold(inner - 1, (Vec3)t1, P[n - 1]);
        var x = Dense(K, g);
        for (int k = 0; k < inner; k++) P[k + 1] = new Vec3(x[3 * k], x[3 * k + 1], x[3 * k + 2]);
      }
      if (rounds > 0 && m >= 2)
      {
        var t2 = (double[])t.Clone();
        for (int a = 1; a < m; a++)
        {
          var (first, basis) = Basis(knots, n, t[a], 1);
          Vec3 at = new Vec3(0, 0, 0), der = new Vec3(0, 0, 0);
          for (int b = 0; b <= p; b++)
          {
            at += P[first + b] * basis[0, b];
            der += P[first + b] * basis[1, b];
          }
          double den = der.Dot(der);
          // This is a Newton step toward the nearest point of the fit: t moves by the projection
          // of the error onto the derivative, divided by the derivative's squared length.
          if (den > 1e-30) t2[a] = t[a] + (q[a] - at).Dot(der) / den;
        }
        // The ends stay at 0 and 1. Inner parameters are clamped to rise strictly and to leave
        // 1e-9 of room for each later sample.
        for (int a = 1; a < m; a++) t2[a] = Math.Max(t2[a - 1] + 1e-9, Math.Min(1.0 - 1e-9 * (m - a), t2[a]));
        // worst is computed only in the last round. Earlier rounds return the result of the call
        // that follows.
        return FitCurve(path, n, knots, out worst, t0, t1, tangents, t2, rounds - 1);
      }
      worst = 0;
      // With tangents held, the error is measured only at the original path points, step d in the
      // refined samples.
      for (int a = 0; a <= m; a += aligned ? d : 1)
      {
        var (first, basis) = Basis(knots, n, t[a], 0);
        Vec3 at = new Vec3(0, 0, 0);
        for (int b = 0; b <= p; b++) at += P[first + b] * basis[0, b];
        worst = Math.Max(worst, (at - q[a]).Length);
        if (FitTrace && FitProfile && a % Math.Max(1, m / 24) == 0)
          Console.WriteLine(string.Format("      fit profile t {0:0.###}: {1:0.##e0}", t[a], (at - q[a]).Length));
      }
      return P;
    }
  }
}
