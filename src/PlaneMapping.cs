/*
 * Projects every mesh triangle into plane coordinates, which are dot products with _x and _y from
 * _center, scaled by 1000. It buckets the triangles into a uniform 2D bin grid sized from their
 * projected extent. Inverse finds the bin for a plane point and, among the triangles containing
 * it, takes the one highest along _dir. It then runs Newton iterations on that surface until the
 * surface point projects onto the requested position. meshes[f] is treated as the tessellation of
 * the surface MeshSnap gives for index f.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Maps model points of a set of meshed surfaces into a plane (millimetres, in the plane's own
    /// x and y axes) and back.  Plane positions are looked up through a grid of bins over the
    /// projected triangles, then refined onto the surface itself.
    /// </summary>
    public sealed class PlaneMapping
    {
        /// <summary>
        /// Keeps both the model and the projected corners, so barycentric weights found in the
        /// plane can be applied to the model corners.
        /// </summary>
        private sealed class Tri
        {
            public int Face;
            public Vec3 A, B, C;      // model space
            public Vec2 PA, PB, PC;   // plane-local mm
        }

        private readonly MeshSnap _snap;
        private readonly Vec3 _center, _x, _y, _dir;
        private readonly List<Tri> _tris = new List<Tri>();
        private readonly List<int>[] _bins;
        private readonly double _x0, _y0, _cell;
        private readonly int _nx, _ny;

        public PlaneMapping(IList<NurbsSurface> surfaces, IList<double[]> meshes, Vec3 center, Vec3 x, Vec3 y, Vec3 dir)
        {
            _snap = new MeshSnap(surfaces);
            _center = center; _x = x; _y = y; _dir = dir;

            // Extents start inverted so the first projected corner sets them.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int f = 0; f < meshes.Count; f++)
            {
                double[] m = meshes[f];
                for (int i = 0; i + 8 < m.Length; i += 9)
                {
                    Tri t = new Tri { Face = f,
                        A = new Vec3(m[i], m[i + 1], m[i + 2]),
                        B = new Vec3(m[i + 3], m[i + 4], m[i + 5]),
                        C = new Vec3(m[i + 6], m[i + 7], m[i + 8]) };
                    t.PA = ToPlane(t.A); t.PB = ToPlane(t.B); t.PC = ToPlane(t.C);
                    Vec2[] pp = { t.PA, t.PB, t.PC };
                    for (int k = 0; k < pp.Length; k++)
                    {
                        minX = Math.Min(minX, pp[k].X); maxX = Math.Max(maxX, pp[k].X);
                        minY = Math.Min(minY, pp[k].Y); maxY = Math.Max(maxY, pp[k].Y);
                    }
                    _tris.Add(t);
                }
            }
            // Bins sized to hold about four triangles each.
            if (_tris.Count == 0) { _bins = new List<int>[0]; return; }
            double area = Math.Max(0, (maxX - minX) * (maxY - minY));
            // With a 100×50 mm extent and 800 triangles, the area is 5000 and the target is 200
            // bins, giving a 5 mm cell. The 1e-3 floor covers a zero-area extent.
            _cell = Math.Max(1e-3, Math.Sqrt(area / Math.Max(1, _tris.Count / 4.0)));
            _x0 = minX; _y0 = minY;
            // The +1 keeps a bin for the far edge: 100/5 gives 20, and index 20 must exist, so
            // there are 21 bins.
            _nx = Math.Max(1, (int)Math.Ceiling((maxX - minX) / _cell) + 1);
            _ny = Math.Max(1, (int)Math.Ceiling((maxY - minY) / _cell) + 1);
            _bins = new List<int>[_nx * _ny];
            for (int ti = 0; ti < _tris.Count; ti++)
            {
                Tri t = _tris[ti];
                int bx0 = Bin(Math.Min(t.PA.X, Math.Min(t.PB.X, t.PC.X)), _x0, _nx);
                int bx1 = Bin(Math.Max(t.PA.X, Math.Max(t.PB.X, t.PC.X)), _x0, _nx);
                int by0 = Bin(Math.Min(t.PA.Y, Math.Min(t.PB.Y, t.PC.Y)), _y0, _ny);
                int by1 = Bin(Math.Max(t.PA.Y, Math.Max(t.PB.Y, t.PC.Y)), _y0, _ny);
                for (int by = by0; by <= by1; by++)
                    for (int bx = bx0; bx <= bx1; bx++)
                    {
                        List<int> b = _bins[by * _nx + bx];
                        if (b == null) _bins[by * _nx + bx] = b = new List<int>();
                        b.Add(ti);
                    }
            }
        }

        /// <summary>
        /// Clamps to 0..n-1 so corners on or past the last edge still index a valid bin.
        /// </summary>
        private int Bin(double v, double v0, int n) { return Math.Max(0, Math.Min(n - 1, (int)((v - v0) / _cell))); }

        public Vec2 ToPlane(Vec3 p)
        {
            Vec3 d = p - _center;
            return new Vec2(d.Dot(_x) * 1000.0, d.Dot(_y) * 1000.0);
        }

        /// <summary>Model point whose projection onto the plane falls at <paramref name="mm"/>.</summary>
        public Vec3? Inverse(Vec2 mm, out int face)
        {
            face = -1;
            // _nx is zero only when the constructor returned early with no triangles.
            if (_nx == 0) return null;
            int bx = (int)((mm.X - _x0) / _cell), by = (int)((mm.Y - _y0) / _cell);
            if (bx < 0 || by < 0 || bx >= _nx || by >= _ny) return null;
            List<int> bin = _bins[by * _nx + bx];
            if (bin == null) return null;

            Tri hit = null;
            double best = double.MinValue;
            double bw1 = 0, bw2 = 0, bw0 = 0;
            foreach (int ti in bin)
            {
                Tri t = _tris[ti];
                double w0, w1, w2;
                if (!Barycentric(mm, t.PA, t.PB, t.PC, out w0, out w1, out w2)) continue;
                // Height is measured from the triangle's interpolated model point along _dir; the
                // greatest one wins, so the front-most of overlapping surfaces is used.
                double h = ((t.A * w0 + t.B * w1 + t.C * w2) - _center).Dot(_dir);
                if (h > best) { best = h; hit = t; bw1 = w1; bw2 = w2; bw0 = w0; }
            }
            if (hit == null) return null;
            face = hit.Face;

            NurbsSurface ns = _snap.Surface(face);
            if (ns == null) return null;
            // Seed Newton with the mesh point's own parameters; fall back to projecting the mesh point.
            double u, v;
            if (!_snap.Seed(face, hit.A, hit.B, hit.C, bw0, bw1, bw2, out u, out v)) ns.Project(hit.A * bw0 + hit.B * bw1 + hit.C * bw2, out u, out v);
            // The target is divided by 1000 to undo ToPlane's scaling, so the error is in model
            // units.
            double tx = mm.X / 1000.0, ty = mm.Y / 1000.0;
            for (int it = 0; it < 25; it++)
            {
                Vec3 P = ns.Point(u, v);
                Vec3 dD = P - _center;
                double ex = dD.Dot(_x) - tx, ey = dD.Dot(_y) - ty;
                // Squared tolerance of 1e-18 means a projected error below about 1e-9 model units.
                if (ex * ex + ey * ey < 1e-18) return P;
                Vec3 Pu, Pv; ns.Derivatives(u, v, out Pu, out Pv);
                // Jacobian of the projected position with respect to u and v: columns are Pu and
                // Pv dotted with each axis.
                double a = Pu.Dot(_x), b = Pv.Dot(_x), c = Pu.Dot(_y), d = Pv.Dot(_y);
                double det = a * d - b * c;
                if (Math.Abs(det) < 1e-20) break;
                // Newton step through the inverse of [[a,b],[c,d]]; each parameter is clamped to
                // the surface's domain after the step.
                u = Math.Max(ns.UMin, Math.Min(ns.UMax, u - (d * ex - b * ey) / det));
                v = Math.Max(ns.VMin, Math.Min(ns.VMax, v - (-c * ex + a * ey) / det));
            }
            // Reached after 25 unconverged steps or a singular Jacobian; face stays set to the hit
            // surface.
            return null;
        }

        private static bool Barycentric(Vec2 q, Vec2 a, Vec2 b, Vec2 c, out double w0, out double w1, out double w2)
        {
            double v0x = b.X - a.X, v0y = b.Y - a.Y, v1x = c.X - a.X, v1y = c.Y - a.Y;
            double v2x = q.X - a.X, v2y = q.Y - a.Y;
            // Twice the signed area of the triangle; near-zero values mean a degenerate triangle,
            // which is rejected.
            double den = v0x * v1y - v1x * v0y;
            w0 = w1 = w2 = 0;
            if (Math.Abs(den) < 1e-18) return false;
            // Cramer's rule: for a(0,0), b(1,0), c(0,1) and q(0.25,0.5), den is 1, w1 is 0.25, w2
            // is 0.5 and w0 is 0.25.
            w1 = (v2x * v1y - v1x * v2y) / den;
            w2 = (v0x * v2y - v2x * v0y) / den;
            w0 = 1 - w1 - w2;
            // The slack lets a point lying on an edge shared by two triangles count as inside
            // both.
            const double e = 1e-9;
            return w0 >= -e && w1 >= -e && w2 >= -e;
        }
    }
}
