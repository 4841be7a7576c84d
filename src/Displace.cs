using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools {
  // One surface to displace, with its prepared mesh.
  public sealed class DisplaceFace {
    public NurbsSurface Nurbs;        // the unmodified target surface
    public double[] Mesh;             // transformed points of the input surface
    public PoleChart Chart;           // its seam charts
    public double Sign = 1;           // offset sign
  }

  // A set of 2D segments with a grid index: the distance from a point to the
  // nearest one costs its neighbourhood, not all of them.
  public sealed class SegmentSet {
    private readonly List<(Vec2 A, Vec2 B)> _segs;
    private readonly Dictionary<(int, int), List<int>> _grid = new Dictionary<(int, int), List<int>>();
    private readonly double _cell;
    public int Count { get { return _segs.Count; } }

    public SegmentSet(IEnumerable<(Vec2 A, Vec2 B)> segs) {
      _segs = new List<(Vec2, Vec2)>();
      foreach (var s in segs)
        if ((s.A - s.B).Length > 1e-9) _segs.Add(s);
      // With no segments the cell size only has to be nonzero; Distance returns maxDist straight
      // away.
      if (_segs.Count == 0) { _cell = 1.0; return; }
      double avg = 0;
      foreach (var s in _segs) avg += (s.A - s.B).Length;
      // A cell spans four average segment lengths, at least 0.5: segments of average length 1 give
      // cells of 4.
      _cell = Math.Max(avg / _segs.Count * 4, 0.5);
      for (int i = 0; i < _segs.Count; i++) {
        var (a, b) = _segs[i];
        int ix0 = Cell(Math.Min(a.X, b.X)), ix1 = Cell(Math.Max(a.X, b.X));
        int iy0 = Cell(Math.Min(a.Y, b.Y)), iy1 = Cell(Math.Max(a.Y, b.Y));
        // A segment is listed in every cell of its bounding box, so a long diagonal one appears in
        // many cells.
        for (int x = ix0; x <= ix1; x++) for (int y = iy0; y <= iy1; y++) {
          List<int> list;
          if (!_grid.TryGetValue((x, y), out list)) _grid[(x, y)] = list = new List<int>();
          list.Add(i);
        }
      }
    }

    private int Cell(double v) { return (int)Math.Floor(v / _cell); }

    // The distance from p to the nearest segment, capped at `maxDist`.
    public double Distance(Vec2 p, double maxDist) {
      if (_segs.Count == 0) return maxDist;
      int cx = Cell(p.X), cy = Cell(p.Y);
      // Search reaches one ring past maxDist in cells; maxDist 10 with cells of 4 gives 4 rings.
      int rings = (int)Math.Ceiling(maxDist / _cell) + 1;
      double best = maxDist;
      for (int r = 0; r <= rings; r++) {
        // Any cell in ring r lies at least (r - 1) cells from p, so once that exceeds the best
        // found, no farther ring can be closer.
        if ((r - 1) * _cell > best) break;
        for (int x = cx - r; x <= cx + r; x++) for (int y = cy - r; y <= cy + r; y++) {
          // Only the border of the square belongs to ring r; inner cells were searched earlier.
          if (Math.Max(Math.Abs(x - cx), Math.Abs(y - cy)) != r) continue;
          List<int> list;
          if (!_grid.TryGetValue((x, y), out list)) continue;
          // A segment in several cells may be measured more than once; Min makes that harmless.
          foreach (int i in list) best = Math.Min(best, SegDist(p, _segs[i].A, _segs[i].B));
        }
      }
      return best;
    }

    private static double SegDist(Vec2 p, Vec2 a, Vec2 b) {
      Vec2 ab = b - a;
      // Projection of p onto the line as a fraction of ab, clamped to 0..1 so the nearest point
      // stays on the segment.
      double t = ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / (ab.X * ab.X + ab.Y * ab.Y);
      t = Math.Max(0, Math.Min(1, t));
      return (p - (a + ab * t)).Length;
    }
  }
}
