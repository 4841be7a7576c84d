/*
 * A triangle mesh laid flat by MeshFlattener: every vertex has its 3D point (P, metres) and its
 * flat position (Q, millimetres), with the figures of how well the unfolding went. BuildGrid
 * indexes the flat triangles in a grid, so Locate finds the triangle under a flat point, and the
 * 3D triangles in a hash grid, so Unfold and Nearest find the triangle nearest a 3D point. Align
 * moves, turns and mirrors the flat positions; the edge queries (FaceBoundary, SharpEdges,
 * InternalEdges) and ToOutline give segments and loops in the flat plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public sealed class FlatMesh
    {
        /// <summary>3D points (metres), flat positions (mm), three vertex indices a triangle and
        /// each triangle's face.</summary>
        public Vec3[] P;
        public Vec2[] Q;
        public int[] Tri;
        public int[] TriFace;
        /// <summary>Target length per triangle corner's edge, or null for the 3D chords.</summary>
        public double[] Rest;
        public bool Exact;
        /// <summary>Cut paths made, and boundary loops left open as holes.</summary>
        public int Cuts, Holes;
        /// <summary>Area-weighted RMS stretch, share of the flat covered twice, folded triangles.</summary>
        public double Distortion, Overlap, OverlapBefore;
        public int Folded;
        public bool Untangled, UntangleGaveUp;
        public string Tried;
        /// <summary>The flat outline as vertex loops, and per loop edge whether it is an open edge
        /// of the surface (true) or a cut seam.</summary>
        public List<int[]> OutlineLoops;
        public List<bool[]> OutlineReal;

        public Vec2 Min { get; private set; }
        public Vec2 Max { get; private set; }
        public int TriangleCount => Tri.Length / 3;

        // The flat grid: cells of _cell mm from Min, _nx × _ny of them, each listing the triangles
        // whose box meets it.
        List<int>[] _cells;
        double _cell;
        int _nx, _ny;
        // The 3D hash grid, cells of _h metres.
        Dictionary<(long, long, long), List<int>> _grid3;
        double _h;
        readonly object _lock = new object();

        /// <summary>Indexes the flat triangles; called once Q is set, and again when it moves.</summary>
        public void BuildGrid()
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (Vec2 q in Q)
            {
                x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y);
                x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y);
            }
            if (Q.Length == 0) x0 = y0 = x1 = y1 = 0;
            Min = new Vec2(x0, y0);
            Max = new Vec2(x1, y1);
            // About one triangle a cell.
            int nt = TriangleCount;
            double w = Math.Max(1e-9, x1 - x0), hgt = Math.Max(1e-9, y1 - y0);
            _cell = Math.Max(Math.Sqrt(w * hgt / Math.Max(1, nt)), Math.Max(w, hgt) / 2048);
            _nx = (int)(w / _cell) + 1;
            _ny = (int)(hgt / _cell) + 1;
            var cells = new List<int>[_nx * _ny];
            for (int t = 0; t < nt; t++)
            {
                Vec2 a = Q[Tri[3 * t]], b = Q[Tri[3 * t + 1]], c = Q[Tri[3 * t + 2]];
                int i0 = CellX(Math.Min(a.X, Math.Min(b.X, c.X))), i1 = CellX(Math.Max(a.X, Math.Max(b.X, c.X)));
                int j0 = CellY(Math.Min(a.Y, Math.Min(b.Y, c.Y))), j1 = CellY(Math.Max(a.Y, Math.Max(b.Y, c.Y)));
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                        (cells[j * _nx + i] ?? (cells[j * _nx + i] = new List<int>())).Add(t);
            }
            _cells = cells;
        }

        int CellX(double x) => Math.Max(0, Math.Min(_nx - 1, (int)((x - Min.X) / _cell)));
        int CellY(double y) => Math.Max(0, Math.Min(_ny - 1, (int)((y - Min.Y) / _cell)));

        /// <summary>
        /// Places the flat map so the point at lies at the origin and the direction x runs along
        /// +x, mirrored across x when asked.
        /// </summary>
        public void Align(Vec2 at, Vec2 x, bool mirror)
        {
            double len = x.Length;
            double c = len > 1e-300 ? x.X / len : 1, s = len > 1e-300 ? x.Y / len : 0;
            for (int i = 0; i < Q.Length; i++)
            {
                double dx = Q[i].X - at.X, dy = Q[i].Y - at.Y;
                double rx = dx * c + dy * s, ry = -dx * s + dy * c;
                Q[i] = new Vec2(rx, mirror ? -ry : ry);
            }
            BuildGrid();
        }

        /// <summary>The flat triangle under the point (mm), with its barycentric weights.</summary>
        public bool Locate(Vec2 p, out int tri, out double b0, out double b1, out double b2)
        {
            tri = -1; b0 = b1 = b2 = 0;
            if (_cells == null || p.X < Min.X - 1e-9 || p.Y < Min.Y - 1e-9 || p.X > Max.X + 1e-9 || p.Y > Max.Y + 1e-9)
                return false;
            var list = _cells[CellY(p.Y) * _nx + CellX(p.X)];
            if (list == null) return false;
            foreach (int t in list)
            {
                Vec2 a = Q[Tri[3 * t]], b = Q[Tri[3 * t + 1]], c = Q[Tri[3 * t + 2]];
                double x1 = b.X - a.X, y1 = b.Y - a.Y, x2 = c.X - a.X, y2 = c.Y - a.Y;
                double det = x1 * y2 - x2 * y1;
                if (Math.Abs(det) < 1e-300) continue;
                double x = p.X - a.X, y = p.Y - a.Y;
                double w1 = (x * y2 - x2 * y) / det, w2 = (x1 * y - x * y1) / det, w0 = 1 - w1 - w2;
                // The small tolerance lets a point on a shared edge match either triangle.
                if (w0 < -1e-9 || w1 < -1e-9 || w2 < -1e-9) continue;
                tri = t; b0 = w0; b1 = w1; b2 = w2;
                return true;
            }
            return false;
        }

        /// <summary>The 3D point at barycentric weights in a triangle.</summary>
        public Vec3 PointAt(int tri, double b0, double b1, double b2)
        {
            return P[Tri[3 * tri]] * b0 + P[Tri[3 * tri + 1]] * b1 + P[Tri[3 * tri + 2]] * b2;
        }

        /// <summary>The flat position (mm) of the mesh point nearest a 3D point, with the face of
        /// its triangle and the 3D distance.</summary>
        public Vec2 Unfold(Vec3 p, out int piece, out double distance)
        {
            int tri = Closest(p, out double u, out double v, out double w, out distance);
            piece = tri < 0 ? -1 : TriFace != null ? TriFace[tri] : 0;
            return tri < 0 ? new Vec2(0, 0) : FlatAt(tri, u, v, w);
        }

        /// <summary>The triangle nearest a 3D point and the flat position of the nearest point on it.</summary>
        public void Nearest(Vec3 p, out int tri, out Vec2 at)
        {
            tri = Closest(p, out double u, out double v, out double w, out _);
            at = tri < 0 ? new Vec2(0, 0) : FlatAt(tri, u, v, w);
        }

        Vec2 FlatAt(int t, double u, double v, double w)
        {
            Vec2 a = Q[Tri[3 * t]], b = Q[Tri[3 * t + 1]], c = Q[Tri[3 * t + 2]];
            return new Vec2(a.X * u + b.X * v + c.X * w, a.Y * u + b.Y * v + c.Y * w);
        }

        /// <summary>A 3D direction taken into triangle tri's plane and through its map to the flat.</summary>
        public Vec2 MapDirection(int tri, Vec3 d)
        {
            if (tri < 0) return new Vec2(0, 0);
            Vec3 p0 = P[Tri[3 * tri]], e1 = P[Tri[3 * tri + 1]] - p0, e2 = P[Tri[3 * tri + 2]] - p0;
            double a11 = e1.Dot(e1), a12 = e1.Dot(e2), a22 = e2.Dot(e2);
            double det = a11 * a22 - a12 * a12;
            if (Math.Abs(det) < 1e-300) return new Vec2(0, 0);
            double r1 = d.Dot(e1), r2 = d.Dot(e2);
            double s = (r1 * a22 - r2 * a12) / det, t = (r2 * a11 - r1 * a12) / det;
            Vec2 q0 = Q[Tri[3 * tri]], f1 = Q[Tri[3 * tri + 1]] - q0, f2 = Q[Tri[3 * tri + 2]] - q0;
            return new Vec2(f1.X * s + f2.X * t, f1.Y * s + f2.Y * t);
        }

        /// <summary>The flat direction of a 3D axis over the whole mesh: each triangle's image of
        /// the axis, as a unit direction weighted by the triangle's area. Zero where the axis
        /// stands along every normal.</summary>
        public Vec2 UpDirection(Vec3 up)
        {
            double x = 0, y = 0;
            for (int t = 0; t < TriangleCount; t++)
            {
                Vec3 p0 = P[Tri[3 * t]];
                Vec3 n = (P[Tri[3 * t + 1]] - p0).Cross(P[Tri[3 * t + 2]] - p0);
                double area2 = n.Length;
                if (area2 < 1e-300) continue;
                n = n * (1 / area2);
                Vec3 inPlane = up - n * up.Dot(n);
                if (inPlane.Length < 1e-9) continue;
                Vec2 d = MapDirection(t, inPlane);
                double l = d.Length;
                if (l < 1e-300) continue;
                x += d.X / l * area2;
                y += d.Y / l * area2;
            }
            return new Vec2(x, y);
        }

        /// <summary>The boundary of the triangles of one face, as flat segments.</summary>
        public List<(Vec2, Vec2)> FaceBoundary(int face)
        {
            return EdgeSegments((t, u, cos) => TriFace[t] == face && (u < 0 || TriFace[u] != face));
        }

        /// <summary>Edges between faces whose normals differ by more than the angle.</summary>
        public List<(Vec2, Vec2)> SharpEdges(double angleDeg)
        {
            double limit = Math.Cos(angleDeg * Math.PI / 180);
            return EdgeSegments((t, u, cos) => u > t && TriFace[t] != TriFace[u] && cos < limit);
        }

        /// <summary>Every edge between two faces.</summary>
        public List<(Vec2, Vec2)> InternalEdges()
        {
            return EdgeSegments((t, u, cos) => u > t && TriFace[t] != TriFace[u]);
        }

        // The triangle edges the filter keeps, as flat segments. The filter gets the triangle, its
        // neighbour across the edge (-1 if none) and the cosine between their normals.
        List<(Vec2, Vec2)> EdgeSegments(Func<int, int, double, bool> keep)
        {
            var owners = new Dictionary<long, List<int>>(SurfaceLattice.Keys);
            for (int t = 0; t < TriangleCount; t++)
                for (int k = 0; k < 3; k++)
                {
                    long key = SurfaceLattice.EKey(Tri[3 * t + k], Tri[3 * t + (k + 1) % 3]);
                    if (!owners.TryGetValue(key, out var l)) owners[key] = l = new List<int>(2);
                    l.Add(t);
                }
            Vec3 Normal(int t)
            {
                Vec3 p0 = P[Tri[3 * t]];
                return (P[Tri[3 * t + 1]] - p0).Cross(P[Tri[3 * t + 2]] - p0).Normalized();
            }
            var segments = new List<(Vec2, Vec2)>();
            for (int t = 0; t < TriangleCount; t++)
                for (int k = 0; k < 3; k++)
                {
                    int a = Tri[3 * t + k], b = Tri[3 * t + (k + 1) % 3];
                    var list = owners[SurfaceLattice.EKey(a, b)];
                    int other = list.Count == 2 ? (list[0] == t ? list[1] : list[0]) : -1;
                    double cos = other < 0 ? 1 : Normal(t).Dot(Normal(other));
                    if (keep(t, other, cos)) segments.Add((Q[a], Q[b]));
                }
            return segments;
        }

        /// <summary>The flat outline, with cut seams marked as not real.</summary>
        public FaceOutline ToOutline()
        {
            return new FaceOutline(OutlineLoops.Select(l => l.Select(i => Q[i]).ToArray()).ToList(), OutlineReal);
        }

        // The triangle nearest a 3D point, with the barycentric weights of the nearest point on
        // it and its distance; -1 for an empty mesh.
        int Closest(Vec3 p, out double u, out double v, out double w, out double distance)
        {
            double bu = 0, bv = 0, bw = 0, bestDistance = double.MaxValue;
            int best = -1;
            if (TriangleCount > 0)
            {
                lock (_lock) if (_grid3 == null) BuildGrid3();
                var c = Key(p);
                bool found = false;
                // Shells of cells around the point's own; once the best distance is within r
                // cells, no farther shell can beat it.
                for (int r = 0; r < 64 && !found; r++)
                {
                    for (long dx = -r; dx <= r; dx++)
                        for (long dy = -r; dy <= r; dy++)
                            for (long dz = -r; dz <= r; dz++)
                            {
                                if (Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz))) != r) continue;
                                if (!_grid3.TryGetValue((c.Item1 + dx, c.Item2 + dy, c.Item3 + dz), out var list)) continue;
                                foreach (int t in list) Try(t);
                            }
                    found = best >= 0 && bestDistance <= r * _h;
                }
                // Farther than 64 cells: every triangle is tried.
                if (!found) for (int t = 0; t < TriangleCount; t++) Try(t);
            }
            u = bu; v = bv; w = bw; distance = bestDistance;
            return best;

            void Try(int t)
            {
                Vec3 q = ClosestOnTriangle(p, P[Tri[3 * t]], P[Tri[3 * t + 1]], P[Tri[3 * t + 2]], out double a, out double b, out double g);
                double d = (q - p).Length;
                if (d < bestDistance) { bestDistance = d; best = t; bu = a; bv = b; bw = g; }
            }
        }

        (long, long, long) Key(Vec3 p) => ((long)Math.Floor(p.X / _h), (long)Math.Floor(p.Y / _h), (long)Math.Floor(p.Z / _h));

        void BuildGrid3()
        {
            // Cells the size of the mean triangle's box.
            double sum = 0;
            for (int t = 0; t < TriangleCount; t++)
            {
                Vec3 a = P[Tri[3 * t]], b = P[Tri[3 * t + 1]], c = P[Tri[3 * t + 2]];
                sum += Math.Max((b - a).Length, Math.Max((c - b).Length, (a - c).Length));
            }
            _h = Math.Max(1e-9, sum / TriangleCount);
            var grid = new Dictionary<(long, long, long), List<int>>();
            for (int t = 0; t < TriangleCount; t++)
            {
                Vec3 a = P[Tri[3 * t]], b = P[Tri[3 * t + 1]], c = P[Tri[3 * t + 2]];
                var lo = Key(new Vec3(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)), Math.Min(a.Z, Math.Min(b.Z, c.Z))));
                var hi = Key(new Vec3(Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)), Math.Max(a.Z, Math.Max(b.Z, c.Z))));
                for (long x = lo.Item1; x <= hi.Item1; x++)
                    for (long y = lo.Item2; y <= hi.Item2; y++)
                        for (long z = lo.Item3; z <= hi.Item3; z++)
                        {
                            if (!grid.TryGetValue((x, y, z), out var list)) grid[(x, y, z)] = list = new List<int>();
                            list.Add(t);
                        }
            }
            _grid3 = grid;
        }

        /// <summary>The point of triangle abc nearest p, with its barycentric weights u, v, w
        /// (for a, b, c), found by the region p falls in.</summary>
        public static Vec3 ClosestOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c, out double u, out double v, out double w)
        {
            Vec3 ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0) { u = 1; v = w = 0; return a; }
            Vec3 bp = p - b;
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) { v = 1; u = w = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                double s = d1 / (d1 - d3);
                u = 1 - s; v = s; w = 0;
                return a + ab * s;
            }
            Vec3 cp = p - c;
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) { w = 1; u = v = 0; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                double s = d2 / (d2 - d6);
                u = 1 - s; w = s; v = 0;
                return a + ac * s;
            }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            {
                double s = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                v = 1 - s; w = s; u = 0;
                return b + (c - b) * s;
            }
            double denom = 1.0 / (va + vb + vc);
            v = vb * denom; w = vc * denom; u = 1 - v - w;
            return a + ab * v + ac * w;
        }
    }
}
