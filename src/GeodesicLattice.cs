using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A geodesic lattice: the vertices of a subdivided icosahedron, carried out from a chosen
    /// centre along rays until they meet the faces.
    /// </summary>
    public static class GeodesicLattice
    {
        /// <summary>The angle between two neighbouring icosahedron vertices, seen from the centre, in radians.</summary>
        public const double EdgeAngle = 1.1071487177940904;

        /// <summary>
        /// Arc length over cell size gives the subdivisions per icosahedron edge, held to 1 through
        /// 200; a radius of 60 mm and 6 mm cells give round(1.107·10) = 11.
        /// </summary>
        public static int FrequencyFor(double radiusMm, double cellMm)
            => System.Math.Max(1, System.Math.Min(200,
                (int)System.Math.Round(EdgeAngle * radiusMm / System.Math.Max(1e-6, cellMm))));

        /// <summary>The unit geodesic sphere: an icosahedron with every face cut into n² triangles.</summary>
        public static (Vec3[] v, int[] tri) Unit(int n, Vec3 up, double turnDeg)
        {
            double phi = (1 + System.Math.Sqrt(5)) / 2;
            var v = new[] { new Vec3(-1, phi, 0), new Vec3(1, phi, 0), new Vec3(-1, -phi, 0), new Vec3(1, -phi, 0),
                new Vec3(0, -1, phi), new Vec3(0, 1, phi), new Vec3(0, -1, -phi), new Vec3(0, 1, -phi),
                new Vec3(phi, 0, -1), new Vec3(phi, 0, 1), new Vec3(-phi, 0, -1), new Vec3(-phi, 0, 1) }
                .Select(q => q.Normalized()).ToArray();
            // Twenty faces as index triples into v, each wound the same way so every sub-triangle
            // keeps one orientation.
            int[] f = { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
            // Turn the figure so that vertex 5 points along up; turnDeg adds a further turn about that axis.
            var rot = RotationTo(v[5], up.Normalized());   // v5 = (0, 1, phi)
            double tr = turnDeg * System.Math.PI / 180;
            Vec3 u = up.Normalized();
            // After the rotation to up, each point turns by turnDeg about up by the Rodrigues
            // formula.
            v = v.Select(p => { var q = rot(p); return q * System.Math.Cos(tr) + u.Cross(q) * System.Math.Sin(tr) + u * (u.Dot(q) * (1 - System.Math.Cos(tr))); }).ToArray();
            n = System.Math.Max(1, n);
            var verts = new List<Vec3>();
            var key = new Dictionary<(long, long, long), int>();
            int IndexOf(Vec3 p)
            {
                var d = p.Normalized();
                // Points shared by neighbouring faces are merged by their unit direction rounded
                // to 1e-9, so the sphere is closed.
                var kk = ((long)System.Math.Round(d.X * 1e9), (long)System.Math.Round(d.Y * 1e9), (long)System.Math.Round(d.Z * 1e9));
                if (key.TryGetValue(kk, out var i)) return i;
                key[kk] = verts.Count; verts.Add(d); return verts.Count - 1;
            }
            var tris = new List<int>();
            for (int fi = 0; fi < 20; fi++)
            {
                var A = v[f[3 * fi]]; var B = v[f[3 * fi + 1]]; var C = v[f[3 * fi + 2]];
                var I = new int[n + 1, n + 1];
                for (int i = 0; i <= n; i++) for (int j = 0; j <= n - i; j++)
                    I[i, j] = IndexOf(A + (B - A) * ((double)i / n) + (C - A) * ((double)j / n));
                // Row i of the face holds n - i upward triangles and n - i - 1 downward ones, n²
                // in all.
                for (int i = 0; i < n; i++) for (int j = 0; j < n - i; j++)
                {
                    tris.Add(I[i, j]); tris.Add(I[i + 1, j]); tris.Add(I[i, j + 1]);
                    if (i + j < n - 1) { tris.Add(I[i + 1, j]); tris.Add(I[i + 1, j + 1]); tris.Add(I[i, j + 1]); }
                }
            }
            return (verts.ToArray(), tris.ToArray());
        }

        /// <summary>The rotation taking one unit vector onto another.</summary>
        private static Func<Vec3, Vec3> RotationTo(Vec3 from, Vec3 to)
        {
            var a = from.Normalized(); var b = to.Normalized();
            var cross = a.Cross(b); var s = cross.Length; var c = a.Dot(b);
            // For parallel vectors the cross product gives no axis: same direction needs no turn,
            // opposite ones a half turn about a perpendicular.
            if (s < 1e-12) return c > 0 ? (Func<Vec3, Vec3>)(p => p)
                         : (p => { var w = System.Math.Abs(a.X) < 0.9 ? a.Cross(Vec3.UnitX).Normalized() : a.Cross(Vec3.UnitY).Normalized();
                                   // Reflecting through w and negating is a half turn about w.
                                   return w * (2 * w.Dot(p)) - p; });   // exactly opposite: turn about any axis
            var k = cross * (1 / s); double ang = System.Math.Atan2(s, c);
            return p => p * System.Math.Cos(ang) + k.Cross(p) * System.Math.Sin(ang) + k * (k.Dot(p) * (1 - System.Math.Cos(ang)));
        }


        public sealed class Options
        {
            public double CellSizeMm = 6;
            public Vec3 Up = Vec3.UnitY;
            public int Frequency;            // 0 = derive from the cell size
            public double TurnDeg;           // a further turn of the sphere about the up axis
            public Vec3? Centre;             // where every ray starts; null = fit one to the faces
        }

        /// <summary>
        /// Casts a ray from the centre through every vertex of the geodesic sphere and puts the
        /// vertex where the ray last meets the faces, then onto the exact surface when a projector
        /// is given. Triangles that face back toward the centre are left out.
        /// </summary>
        public static LatticeMesh Build(IList<double[]> faces, SurfaceProjector project, Options o)
        {
            var sw = Stopwatch.StartNew();
            var mesh = SurfaceLattice.InputMesh.Build(faces, 1e-7);
            if (mesh.T.Count == 0) throw new InvalidOperationException("The faces have no usable display mesh.");

            var centre = o.Centre ?? FitCentre(mesh.P);
            // Size the cells at the median distance from the centre to the mesh vertices.
            var rr = mesh.P.Select(q => (q - centre).Length).OrderBy(x => x).ToArray();
            // The median, not the mean, so a few far vertices do not change the cell size; the
            // factor 1000 turns metres into millimetres.
            double near = rr[rr.Length / 2];
            int f = o.Frequency > 0 ? o.Frequency : FrequencyFor(near * 1000, o.CellSizeMm);

            // Each vertex goes out along its ray to the outermost hit on the faces (see CentralRays.Cast).
            var (cells, goldTris) = Unit(f, o.Up, o.TurnDeg);
            var rays = new CentralRays(mesh.P, mesh.T, centre, o.Up);
            var pos = new Vec3?[cells.Length];
            var surf = new Vec3[cells.Length]; int dup = 0, open = 0;
            int nCross = 0;
            for (int i = 0; i < cells.Length; i++)
            {
                var hit = rays.Cast(cells[i], out int count);
                // More than one distinct hit along a ray means the faces fold over as seen from
                // the centre; the outermost hit is kept.
                if (count > 1) dup++;
                if (hit == null) { open++; continue; }
                var p = hit.Value;
                // Without a projection the ray direction stands in as the normal, which points
                // outward from the centre.
                if (project != null && project(p, out var pp, out var n)) p = pp; else n = cells[i];
                pos[i] = p; surf[i] = n;
            }
            // keep the triangles whose vertices all landed and that face the way the surface normals do
            var keep = new List<int>();
            for (int t = 0; t < goldTris.Length / 3; t++)
            {
                int ia = goldTris[3 * t], ib = goldTris[3 * t + 1], ic = goldTris[3 * t + 2];
                if (pos[ia] == null || pos[ib] == null || pos[ic] == null) continue;
                var rim = (pos[ib].Value - pos[ia].Value);
                var tn = rim.Cross(pos[ic].Value - pos[ia].Value);
                // A triangle whose winding opposes the summed vertex normals has flipped, so it is
                // left out and counted.
                if (tn.Dot(surf[ia] + surf[ib] + surf[ic]) <= 0) { nCross++; continue; }
                keep.Add(t);
            }
            var remap = new int[cells.Length];
            for (int i = 0; i < remap.Length; i++) remap[i] = -1;
            var verts = new List<Vec3>(); var nrm = new List<Vec3>(); var tRes = new List<int>();
            foreach (var t in keep)
                for (int c = 0; c < 3; c++)
                {
                    int v = goldTris[3 * t + c];
                    // Only vertices used by a kept triangle are carried over, renumbered in order
                    // of first use.
                    if (remap[v] < 0) { remap[v] = verts.Count; verts.Add(pos[v].Value); nrm.Add(surf[v]); }
                    tRes.Add(remap[v]);
                }
            var result = new LatticeMesh
            {
                V = verts.ToArray(), N = nrm.ToArray(), T = tRes.ToArray(),
                Kind = new byte[verts.Count], Layout = LatticeLayout.Geodesic, Frequency = f,
                CellsAtEdges = false,
            };
            var ec = new Dictionary<long, int>(SurfaceLattice.Keys);
            for (int t = 0; t < tRes.Count / 3; t++) for (int c = 0; c < 3; c++)
            {
                long kk = SurfaceLattice.EKey(tRes[3 * t + c], tRes[3 * t + (c + 1) % 3]);
                ec[kk] = ec.TryGetValue(kk, out int u) ? u + 1 : 1;
            }

            foreach (var kv in ec)
                if (kv.Value == 1)                           // an edge of one triangle only: the boundary
                {
                    result.EdgeLines.Add(kv.Key);
                    // The key holds one vertex in its high 32 bits and the other in its low 32
                    // bits.
                    result.Kind[(int)(kv.Key >> 32)] = 1;
                    result.Kind[(int)(kv.Key & 0xFFFFFFFF)] = 1;
                }

            if (tRes.Count > 0)
            {
                double rim = 0;
                int nRim = 0;
                foreach (var kv in ec)
                { rim += (verts[(int)(kv.Key >> 32)] - verts[(int)(kv.Key & 0xFFFFFFFF)]).Length; nRim++; }
                // Every distinct edge counts once, inner and boundary alike.
                result.CellSizeMm = rim / nRim * 1000;      // the mean edge length, in mm
                // The spread of the triangle sizes (square root of twice the area), 95th to 5th percentile.
                var heights = new List<double>();
                for (int t = 0; t < tRes.Count / 3; t++)
                    heights.Add(System.Math.Sqrt((verts[tRes[3 * t + 1]] - verts[tRes[3 * t]])
                        .Cross(verts[tRes[3 * t + 2]] - verts[tRes[3 * t]]).Length));
                heights.Sort();
                // Indices are taken from the sorted list without interpolation; the floor of
                // 1e-300 stops a division by zero on a collapsed triangle.
                double ratio = heights[(int)(0.95 * (heights.Count - 1))] / System.Math.Max(1e-300, heights[(int)(0.05 * (heights.Count - 1))]);
                var whats = new List<string>();
                if (dup > 0) whats.Add($"{dup} ray(s) from the centre meet the faces more than once (the outermost was taken)");
                if (nCross > 0) whats.Add($"{nCross} triangle(s) left out where the faces turn away from the centre");
                if (ratio > 1.6) whats.Add($"the cells differ in size {ratio:0.0} : 1 (the faces are not ball-like seen from the centre; Even keeps one size)");
                result.Note = whats.Count > 0 ? "Geodesic: " + string.Join("; ", whats) : null;
            }
            else result.Note = "Geodesic: no ray from the centre meets the faces";
            result.Seconds = sw.Elapsed.TotalSeconds;
            return result;
        }

        /// <summary>
        /// A centre from which every face is in sight — a least-squares sphere through the
        /// vertices. It is only a starting point: the user can drag it.
        /// </summary>
        public static Vec3 FitCentre(IList<Vec3> pts)
        {
            var c = new Vec3(0, 0, 0);
            foreach (var p in pts) c += p;
            // The mean point is the origin for the fit, which keeps the sums well scaled; no
            // points leave it at the origin.
            c *= 1.0 / System.Math.Max(1, pts.Count);
            // Kasa sphere fit about the mean point: |d|² = 2·d·x + k in the least-squares sense.
            var A = new double[4, 4]; var b = new double[4];
            foreach (var q in pts)
            {
                var d = q - c;
                var r = new[] { 2 * d.X, 2 * d.Y, 2 * d.Z, 1.0 };
                var s = d.Dot(d);
                for (int i = 0; i < 4; i++) { b[i] += r[i] * s; for (int j = 0; j < 4; j++) A[i, j] += r[i] * r[j]; }
            }
            var sol = Solve4(A, b);
            // A singular system, as for points on one plane, falls back to the mean point.
            if (sol == null) return c;
            var offset = new Vec3(sol[0], sol[1], sol[2]);
            double maxr = 0; foreach (var q in pts) maxr = System.Math.Max(maxr, (q - c).Length);
            // A nearly flat set fits a huge sphere; a centre over 100 times the cloud's size away
            // is replaced by the mean.
            if (offset.Length > 100 * System.Math.Max(maxr, 1e-9)) return c;   // fit diverged on a flat cup
            return c + offset;
        }

        private static double[] Solve4(double[,] A0, double[] b0)
        {
            int n = 4; var m = new double[n, n + 1];
            for (int i = 0; i < n; i++) { for (int j = 0; j < n; j++) m[i, j] = A0[i, j]; m[i, n] = b0[i]; }
            for (int col = 0; col < n; col++)
            {
                int piv = col;
                for (int r = col + 1; r < n; r++) if (System.Math.Abs(m[r, col]) > System.Math.Abs(m[piv, col])) piv = r;
                if (System.Math.Abs(m[piv, col]) < 1e-30) return null;
                if (piv != col) for (int j = 0; j <= n; j++) { var t = m[col, j]; m[col, j] = m[piv, j]; m[piv, j] = t; }
                // Gauss-Jordan with partial pivoting clears each column above and below, so the
                // diagonal alone gives the answer.
                for (int r = 0; r < n; r++) if (r != col) { var k = m[r, col] / m[col, col]; for (int j = col; j <= n; j++) m[r, j] -= k * m[col, j]; }
            }
            var x = new double[n]; for (int i = 0; i < n; i++) x[i] = m[i, n] / m[i, i]; return x;
        }

        /// <summary>
        /// Rays from one centre against the display mesh, with the triangles binned by latitude
        /// and longitude about an axis so that each ray only tests the triangles in its bin.
        /// </summary>
        private sealed class CentralRays
        {
            private const int NLon = 128;
            private const int NLat = 64;
            private readonly List<Vec3> _p;
            private readonly List<int[]> _t;
            private readonly Vec3 _c, _ax, _e1, _e2;
            private readonly List<int>[] _bins = new List<int>[NLon * NLat];

            public CentralRays(List<Vec3> p, List<int[]> t, Vec3 centre, Vec3 axis)
            {
                _p = p; _t = t; _c = centre;
                _ax = axis.Normalized();
                // Any axis not near the up axis gives a frame; 0.9 keeps the cross product well
                // away from zero.
                var side = System.Math.Abs(_ax.X) < 0.9 ? Vec3.UnitX : Vec3.UnitZ;
                _e1 = side.Cross(_ax).Normalized();
                _e2 = _ax.Cross(_e1);
                for (int ti = 0; ti < t.Count; ti++)
                {
                    double latMin = double.MaxValue, latMax = double.MinValue;
                    var lons = new double[3];
                    for (int k = 0; k < 3; k++)
                    {
                        var (lat, lon) = LatLon(p[t[ti][k]] - centre);
                        latMin = System.Math.Min(latMin, lat);
                        latMax = System.Math.Max(latMax, lat);
                        lons[k] = lon;
                    }
                    // The edges and interior can reach latitudes beyond those of the corners.
                    var tp = t[ti];
                    for (int k = 0; k < 3; k++) ArcLat(p[tp[k]] - centre, p[tp[(k + 1) % 3]] - centre, ref latMin, ref latMax);
                    if (Hit(centre, _ax, p[tp[0]], p[tp[1]], p[tp[2]], out _)) latMax = System.Math.PI / 2;
                    if (Hit(centre, _ax * -1, p[tp[0]], p[tp[1]], p[tp[2]], out _)) latMin = -System.Math.PI / 2;
                    // One extra bin on each side covers rays grazing an edge of the triangle's
                    // span.
                    int y0 = System.Math.Max(0, LatBin(latMin) - 1);
                    int y1 = System.Math.Min(NLat - 1, LatBin(latMax) + 1);
                    // Longitude breaks down near the poles, so a triangle reaching beyond 70° goes
                    // into every longitude bin of its rows.
                    bool polar = latMax > 1.2217304763960306 || latMin < -1.2217304763960306;   // beyond 70°
                    Array.Sort(lons);
                    for (int y = y0; y <= y1; y++)
                    {
                        if (polar)
                        {
                            for (int x = 0; x < NLon; x++) Add(x, y, ti);
                        }
                        else if (lons[2] - lons[0] > System.Math.PI)     // straddles the ±180° seam
                        {
                            double negMax = lons.Where(l => l < 0).DefaultIfEmpty(-System.Math.PI).Max();
                            for (int x = LonBin(lons.Where(l => l >= 0).DefaultIfEmpty(System.Math.PI).Min()) - 1; x < NLon; x++) Add(x, y, ti);
                            for (int x = 0; x <= LonBin(negMax) + 1; x++) Add(x, y, ti);
                        }
                        else
                        {
                            for (int x = LonBin(lons[0]) - 1; x <= LonBin(lons[2]) + 1; x++) Add(x, y, ti);
                        }
                    }
                }
            }

            private void ArcLat(Vec3 a, Vec3 b, ref double latMin, ref double latMax)
            {
                // The great-circle arc from a to b reaches its extreme latitudes where the axis,
                // projected onto the arc's plane, lies between a and b.
                var n = a.Cross(b);
                if (n.Length <= 0) return;
                n = n.Normalized();
                var q = _ax - n * n.Dot(_ax);
                if (q.Length <= 0) return;
                foreach (var e in new[] { q, q * -1 })
                    if (a.Cross(e).Dot(n) >= 0 && e.Cross(b).Dot(n) >= 0)
                    {
                        var (lat, _) = LatLon(e);
                        latMin = System.Math.Min(latMin, lat);
                        latMax = System.Math.Max(latMax, lat);
                    }
            }

            private void Add(int x, int y, int tri)
            {
                // Wraps bin indices, including the −1 and NLon padding, onto 0 through NLon − 1.
                x = (x % NLon + NLon) % NLon;
                int index = y * NLon + x;
                var bin = _bins[index];
                if (bin == null) _bins[index] = bin = new List<int>();
                // Triangles are added in index order, so checking the last entry suffices to keep
                // each bin free of duplicates.
                if (bin.Count == 0 || bin[bin.Count - 1] != tri) bin.Add(tri);
            }

            private (double lat, double lon) LatLon(Vec3 d)
            {
                double len = d.Length;
                if (len <= 0) return (0, 0);
                return (System.Math.Asin(System.Math.Max(-1, System.Math.Min(1, d.Dot(_ax) / len))),
                        System.Math.Atan2(d.Dot(_e2), d.Dot(_e1)));
            }

            private static int LatBin(double la)
                => System.Math.Max(0, System.Math.Min(NLat - 1, (int)System.Math.Floor((la + System.Math.PI / 2) / System.Math.PI * NLat)));

            private static int LonBin(double lo)
                => (int)System.Math.Floor((lo + System.Math.PI) / (2 * System.Math.PI) * NLon);

            /// <summary>The outermost point where the ray from the centre along d meets the mesh;
            /// count is the number of distinct hits along it.</summary>
            public Vec3? Cast(Vec3 d, out int count)
            {
                count = 0;
                var (lat, lon) = LatLon(d);
                // Longitude π gives bin NLon, which wraps to 0.
                int x = (LonBin(lon) % NLon + NLon) % NLon;
                int y = LatBin(lat);
                var bin = _bins[y * NLon + x];
                if (bin == null) return null;
                double far = -1;
                var hits = new List<double>();
                foreach (int k in bin)
                {
                    var tri = _t[k];
                    if (Hit(_c, d, _p[tri[0]], _p[tri[1]], _p[tri[2]], out double t))
                    {
                        hits.Add(t);
                        if (t > far) far = t;
                    }
                }
                if (far < 0) return null;
                hits.Sort();
                // Hits within 1e-7 along the ray are one crossing, as where a ray passes through
                // an edge shared by two triangles.
                double tol = 1e-7;
                for (int i = 0; i < hits.Count; i++)
                    if (i == 0 || hits[i] - hits[i - 1] > tol) count++;
                return _c + d * far;
            }

            private static bool Hit(Vec3 o, Vec3 d, Vec3 a, Vec3 b, Vec3 c, out double t)
            {
                t = 0;
                var e1 = b - a; var e2 = c - a;
                var pv = d.Cross(e2);
                double det = e1.Dot(pv);
                if (System.Math.Abs(det) < 1e-24) return false;
                double inv = 1 / det;
                var tv = o - a;
                double u = tv.Dot(pv) * inv;
                // The small margins on u and v let rays along a shared edge hit at least one
                // triangle.
                if (u < -1e-9 || u > 1.000000001) return false;
                var qv = tv.Cross(e1);
                double v = d.Dot(qv) * inv;
                if (v < -1e-9 || u + v > 1.000000001) return false;
                t = e2.Dot(qv) * inv;
                // Only hits ahead of the centre count; t is in units of d, which is a unit vector
                // here.
                return t > 1e-12;
            }
        }
    }
}
