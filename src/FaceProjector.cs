/*
 * Grids a body's per-face display-mesh triangles and uses the grid to move points onto the body's
 * surface. For each point the nearest triangle is found first, then its face's exact surface is
 * tried. With AcrossFaces set, another nearby face's exact point may win if it matches its own
 * mesh better. Failing both, the slow callback is tried and finally the mesh point is kept. The
 * nearest search also records each face's closest triangle for the cross-face step, and public
 * counters tally the route each point took.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Moves points onto a body's surface: onto the exact surface of the face whose display mesh is nearest,
    /// or of a neighbouring face that fits better, through SOLIDWORKS next, and onto the display mesh last.
    /// </summary>
    public sealed class FaceProjector
    {
        private readonly MeshSnap _snap;
        private readonly Func<int, Vec3, (Vec3 Point, Vec3 Normal)?> _slow;
        /// <summary>
        /// The grid cell size, also the step by which the nearest search widens.
        /// </summary>
        private readonly double _h;

        /// <summary>
        /// These counts only grow across calls, and a point that finds no triangle adds to none of
        /// them.
        /// </summary>
        public int Exact, Slow, MeshOnly;
        /// <summary>
        /// Whether a point may be placed on another face near it than the one of the nearest triangle.
        /// </summary>
        public bool AcrossFaces;

        /// <summary>
        /// How far, across its normal, an exact surface point may lie from its own face's mesh and still count
        /// as lying on that face.
        /// </summary>
        public const double OverMesh = 5e-5;

        /// <summary>
        /// How many points were placed on another face than the nearest triangle's.
        /// </summary>
        public int OtherFace;

        private struct Tri { public Vec3 A, B, C, N; public int Face; }
        private readonly List<Tri> _tris = new List<Tri>();
        private readonly Dictionary<(long, long, long), List<int>> _grid = new Dictionary<(long, long, long), List<int>>();

        // The nearest triangle of each face found by the last nearest-point search; a stamp tells which entries
        // belong to that search.
        private int[] _faceStamp, _faceTri;
        private double[] _faceDist;
        private Vec3[] _facePoint;
        private int _stamp, _faces;

        public StringBuilder Trace;
        private string _way;

        public FaceProjector(IList<double[]> soups, IList<double[]> norms, IList<NurbsSurface> surfaces,
            Func<int, Vec3, (Vec3, Vec3)?> slow = null)
        {
            _snap = surfaces != null ? new MeshSnap(surfaces) : null;
            _slow = slow;
            double len = 0;
            int count = 0;
            // Each soup holds one face's triangles as nine coordinates apiece. A face's number is
            // its index in this list, the same index handed to _snap and _slow.
            for (int s = 0; s < soups.Count; s++)
            {
                var soup = soups[s];
                var tn = (norms != null && s < norms.Count) ? norms[s] : null;
                // Vertex normals are used only when their array matches the soup's length.
                if (tn != null && tn.Length != (soup == null ? (int?)null : soup.Length)) tn = null;
                for (int i = 0; soup != null && i + 8 < soup.Length; i += 9)
                {
                    var a = Vec3.FromArray(soup, i);
                    var b = Vec3.FromArray(soup, i + 3);
                    var c = Vec3.FromArray(soup, i + 6);
                    var n = (b - a).Cross(c - a);
                    if (n.Length < 1e-18) continue;        // collapsed in the mesh
                    // Where vertex normals are given, their sum decides which way the triangle faces.
                    if (tn != null)
                    {
                        var outward = Vec3.FromArray(tn, i) + Vec3.FromArray(tn, i + 3) + Vec3.FromArray(tn, i + 6);
                        if (outward.Length > 1e-9) n = outward.Dot(n) >= 0 ? n : -n;
                    }
                    _tris.Add(new Tri { A = a, B = b, C = c, N = n.Normalized(), Face = s });
                    len += (b - a).Length;
                    count++;
                }
            }

            _faces = soups.Count;
            _faceStamp = new int[_faces]; _faceTri = new int[_faces]; _faceDist = new double[_faces]; _facePoint = new Vec3[_faces];

            // The cell is twice the mean length of each kept triangle's first edge, at least 1e-6;
            // a mean edge of 0.0005 gives 0.001.
            _h = Math.Max(1e-6, 2 * len / Math.Max(1, count));
            for (int i = 0; i < _tris.Count; i++)
            {
                var t = _tris[i];
                // Each triangle is listed in every cell its bounding box touches, so a search only
                // has to visit the cells around a point.
                var lo = Key(new Vec3(Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)), Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)), Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z))));
                var hi = Key(new Vec3(Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)), Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)), Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z))));
                for (long x = lo.X; x <= hi.X; x++)
                for (long y = lo.Y; y <= hi.Y; y++)
                for (long z = lo.Z; z <= hi.Z; z++)
                {
                    if (!_grid.TryGetValue((x, y, z), out var list)) _grid[(x, y, z)] = list = new List<int>(4);
                    list.Add(i);
                }
            }
        }

        private (long X, long Y, long Z) Key(Vec3 p) => ((long)Math.Floor(p.X / _h), (long)Math.Floor(p.Y / _h), (long)Math.Floor(p.Z / _h));

        /// <param name="onlyFace">Only triangles of this face answer, where it is not negative.</param>
        private int Nearest(Vec3 p, out Vec3 onMesh, int onlyFace = -1)
        {
            var c = Key(p);
            _stamp++;
            var best = double.MaxValue;
            int bestTri = -1;
            onMesh = p;
            // Cells are visited in shells r cells out from the point's own. Every cell beyond
            // shell r lies at least r cells away, so once the best distance is within r·_h no
            // farther triangle can beat it. Sixty-four empty shells give -1.
            for (int r = 0; r < 64; r++)
            {
                for (long dx = -r; dx <= r; dx++)
                for (long dy = -r; dy <= r; dy++)
                for (long dz = -r; dz <= r; dz++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz))) != r) continue;
                    if (!_grid.TryGetValue((c.X + dx, c.Y + dy, c.Z + dz), out var list)) continue;
                    foreach (int i in list)
                    {
                        var t = _tris[i];
                        if (onlyFace >= 0 && t.Face != onlyFace) continue;
                        var q = SurfaceLattice.ClosestOnTriangle(p, t.A, t.B, t.C);
                        double d = (q - p).Length;
                        if (d < best) { best = d; bestTri = i; onMesh = q; }
                        // Each face met records its nearest triangle and point under the current
                        // stamp. With onlyFace set, only that face's entry is refreshed, yet the
                        // new stamp still leaves every other face's entry stale.
                        if (_faceStamp[t.Face] != _stamp || d < _faceDist[t.Face])
                        { _faceStamp[t.Face] = _stamp; _faceDist[t.Face] = d; _faceTri[t.Face] = i; _facePoint[t.Face] = q; }
                    }
                }
                if (bestTri >= 0 && best <= r * _h) break;
            }
            return bestTri;
        }

        /// <summary>
        /// Projects the point onto the exact surface of the triangle's face, starting from where the mesh point
        /// lies on it; true where that surface exists, agrees with the mesh and the point lies along its normal.
        /// </summary>
        private bool OnExact(Vec3 p, int t, Vec3 m, out Vec3 onSurface, out Vec3 normal)
        {
            onSurface = p;
            normal = Vec3.UnitZ;
            var tri = _tris[t];
            var nurbs = _snap?.Surface(tri.Face);
            if (nurbs == null) return false;
            // The mesh point's barycentric weights in its triangle give _snap the starting place
            // for the face's parameters.
            Barycentric(m, tri.A, tri.B, tri.C, out double w0, out double w1, out double w2);
            var guess = _snap.Snap(tri.Face, tri.A, tri.B, tri.C, w0, w1, w2,
                out double snapped, out double u, out double v);
            // Too far from the mesh to be this face's surface.
            if (guess == null || snapped > 5e-4) return false;
            nurbs.ProjectFrom(p, ref u, ref v);
            var pt = nurbs.Point(u, v);
            nurbs.Derivatives(u, v, out var du, out var dv);
            var n = du.Cross(dv);
            double lenU = du.Length, lenV = dv.Length;
            var to = pt - p;
            // Rejects a vanishing surface normal, one derivative tiny next to the other, or a
            // projection that drifted more than 5e-4 from the snapped start.
            if (n.Length <= 1e-12 * lenU * lenV || lenU <= 1e-6 * lenV || lenV <= 1e-6 * lenU
                || (pt - guess.Value).Length > 5e-4) return false;
            var nn = n.Normalized();
            // The offset from p to the surface point must run along the normal within 1e-6, so p
            // drops onto the surface square to it.
            if ((to - nn * to.Dot(nn)).Length > 1e-6) return false;
            onSurface = pt;
            // Flipped to agree with the mesh triangle's normal, which the constructor turned to
            // match any given vertex normals.
            normal = nn.Dot(tri.N) >= 0 ? nn : -nn;
            return true;
        }

        /// <summary>
        /// How far, across the normal, a surface point lies from the nearest triangle of the given face.
        /// </summary>
        private double Beside(Vec3 s, Vec3 n, int face)
        {
            // This runs a fresh nearest search, which bumps the stamp and leaves the per-face
            // entries of the earlier search stale.
            if (Nearest(s, out var m, face) < 0) return double.MaxValue;
            var d = s - m;
            return (d - n * d.Dot(n)).Length;
        }

        /// <summary>
        /// Moves the point onto the body's surface and gives the surface normal there; false only where there
        /// is no mesh to go by.
        /// </summary>
        public bool Project(Vec3 p, out Vec3 onSurface, out Vec3 normal)
        {
            if (Trace == null) return ProjectCore(p, out onSurface, out normal);
            _way = ""; bool r = ProjectCore(p, out onSurface, out normal);
            // Coordinates are written in thousandths and distances in millionths of the model
            // unit, so a model in metres reads in mm and um.
            Trace.AppendLine(FormattableString.Invariant($"    p ({p.X*1e3:0.####}, {p.Y*1e3:0.####}, {p.Z*1e3:0.####}) -> ({onSurface.X*1e3:0.####}, {onSurface.Y*1e3:0.####}, {onSurface.Z*1e3:0.####}) moved {(onSurface-p).Length*1e6:0.#} um n ({normal.X:0.###}, {normal.Y:0.###}, {normal.Z:0.###}) {_way}"));
            return r;
        }

        private bool ProjectCore(Vec3 p, out Vec3 onSurface, out Vec3 normal)
        {
            int t = Nearest(p, out var m);
            if (t < 0) { onSurface = p; normal = Vec3.UnitZ; return false; }
            var tri = _tris[t];
            bool exact = OnExact(p, t, m, out onSurface, out normal);
            if (Trace != null) _way = FormattableString.Invariant($"face {tri.Face} mesh {(m - p).Length * 1e6:0.#} um exact {exact}");
            if (AcrossFaces && _faces > 1)
            {
                // Other faces whose nearest triangle lies within this distance plus a quarter cell.
                double reach = (m - p).Length + 0.25 * _h;
                List<(int Tri, Vec3 M)> close = null;
                // The close faces are gathered here, before any Beside call, because Beside's new
                // search makes these entries stale. Only faces whose cells the main search reached
                // can count.
                for (int f = 0; f < _faces; f++)
                {
                    if (f == tri.Face || _faceStamp[f] != _stamp || _faceDist[f] > reach) continue;
                    (close ?? (close = new List<(int, Vec3)>())).Add((_faceTri[f], _facePoint[f]));
                }
                if (close != null)
                {
                    // Where this face's exact point does not lie on its own mesh, the nearest exact point of
                    // another close face that does lie on its own mesh is taken instead.
                    double beside = exact ? Beside(onSurface, normal, tri.Face) : double.MaxValue;
                    // A failed own projection counts as infinitely far and shows as -1.
                    if (Trace != null) _way += FormattableString.Invariant($" beside {(beside > 1 ? -1 : beside * 1e6):0.#} um, {close.Count} other");
                    // An own point within 1e-6 of its own mesh is kept without looking at other
                    // faces.
                    if (beside > 1e-6)
                    {
                        // The own point still competes by its distance to p if it lies within
                        // OverMesh of its mesh. Example: own point 20 µm beside its mesh and 100
                        // µm from p loses to another face's point 1 µm beside and 80 µm away. With
                        // the own point 100 µm beside, best starts at MaxValue and any qualifying
                        // other face wins.
                        bool asmesh = exact && beside <= OverMesh;
                        bool won = false;
                        double best = asmesh ? (onSurface - p).Length : double.MaxValue;
                        var bestP = onSurface; var bestN = normal;
                        foreach (var c in close)
                        {
                            if (!OnExact(p, c.Tri, c.M, out var sp, out var sn))
                            {
                                if (Trace != null) _way += " | face " + _tris[c.Tri].Face + " not exact";
                                continue;
                            }
                            double bo = Beside(sp, sn, _tris[c.Tri].Face);
                            double d = (sp - p).Length;
                            if (Trace != null) _way += FormattableString.Invariant($" | face {_tris[c.Tri].Face} beside {bo * 1e6:0.#} um at {d * 1e6:0.#} um");
                            // A candidate must lie within OverMesh of its own face's mesh, and
                            // must beat the best by more than 1e-9 to replace it.
                            if (bo > OverMesh) continue;
                            if (d < best - 1e-9) { best = d; bestP = sp; bestN = sn; won = true; }
                        }
                        if (won) { onSurface = bestP; normal = bestN; OtherFace++; Exact++; if (Trace != null) _way += " => other";  return true; }
                    }
                }
                // No other face won, so the own exact point stands even where it lies far off its
                // own mesh.
                if (exact)
                {
                    Exact++;
                    return true;
                }
            }
            else
            {
                if (exact) { Exact++; return true; }
            }
            if (Trace != null) _way += " => slow / mesh";
            // The callback gets the nearest triangle's face and the original point; any earlier
            // exact attempt's outputs are replaced here or below.
            if (_slow != null)
            {
                var exact2 = _slow(tri.Face, p);
                if (exact2.HasValue)
                {
                    (var pt, var pn) = exact2.GetValueOrDefault();
                    // Only a point close to the mesh, with a usable normal, is taken.
                    if ((pt - m).Length <= 5e-4 && pn.Length > 0.5)
                    {
                        onSurface = pt; normal = pn.Dot(tri.N) >= 0 ? pn.Normalized() : (-pn).Normalized();
                        Slow++;
                        return true;
                    }
                }
            }
            // The display mesh's own triangle is the last fallback.
            onSurface = m;
            normal = tri.N;
            MeshOnly++;
            return true;
        }

        /// <summary>
        /// The barycentric coordinates of a point in the plane of a triangle.
        /// </summary>
        private static void Barycentric(Vec3 p, Vec3 a, Vec3 b, Vec3 c, out double w0, out double w1, out double w2)
        {
            var e1 = b - a; var e2 = c - a; var v = p - a;
            double d11 = e1.Dot(e1), d12 = e1.Dot(e2), d22 = e2.Dot(e2), dv1 = v.Dot(e1), dv2 = v.Dot(e2);
            double det = d11 * d22 - d12 * d12;
            if (Math.Abs(det) < 1e-300) { w0 = 1; w1 = w2 = 0; return; }
            // Solving the two-by-two normal equations for p - a in terms of the edges also
            // projects p into the plane. p = a gives (1, 0, 0) and the midpoint of b and c gives
            // (0, 0.5, 0.5).
            w1 = (d22 * dv1 - d12 * dv2) / det;
            w2 = (d11 * dv2 - d12 * dv1) / det;
            w0 = 1 - w1 - w2;
        }

        /// <summary>
        /// The counts use the current culture's N0 grouping, and the parts for other faces, the
        /// slow callback and the mesh appear only when non-zero.
        /// </summary>
        public string StatsText() => $"{Exact:N0} points on the exact surface" +
            (OtherFace > 0 ? $" ({OtherFace:N0} on another face than the nearest triangle's)" : "") +
            (Slow > 0 ? $", {Slow:N0} through SOLIDWORKS" : "") +
            (MeshOnly > 0 ? $", ⚠ {MeshOnly:N0} only on the display mesh" : "");
    }
}
