using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Lets any lattice builder put its points onto the selected faces. For each point it finds the
    /// nearest place on the faces' display meshes, and from the triangle there the face it lies on.
    /// It then steps to the nearest point on that face's exact surface. Where that fails it asks
    /// SOLIDWORKS (when a callback is given), and only the last resort is the mesh's flat triangle.
    /// </summary>
    public sealed class FaceProjector
    {
        /// <summary>
        /// Counters of how each call to Project ended, summed over the projector's life; StatsText
        /// reports them and nothing here resets them.
        /// </summary>
        public int Exact, Slow, MeshOnly;
        private struct Tri { public Vec3 A, B, C, N; public int Face; }

        private readonly MeshSnap _snap;
        private readonly System.Func<int, Vec3, (Vec3 p, Vec3 n)?> _slow;
        private readonly List<Tri> _tris = new List<Tri>();
        private readonly System.Collections.Generic.Dictionary<(long, long, long), List<int>> _grid
            = new System.Collections.Generic.Dictionary<(long, long, long), List<int>>();
        private readonly double _h;

        public FaceProjector(IList<double[]> soups, IList<double[]> norms,
                             IList<NurbsSurface> surfaces,
                             System.Func<int, Vec3, (Vec3 p, Vec3 n)?> slow = null)
        {                                                // surface[i] ↔ soups[i]
            _snap = surfaces != null ? new MeshSnap(surfaces) : null;
            _slow = slow;
            double acom = 0; int ntri = 0;
            for (int f = 0; f < soups.Count; f++)
            {
                var s = soups[f]; var n = norms != null && f < norms.Count ? norms[f] : null;
                // A normal array whose length differs from its soup is dropped, so those facets
                // keep the winding of the soup itself.
                if (n != null && n.Length != (s == null ? -1 : s.Length)) n = null;
                for (int j = 0; s != null && j + 8 < s.Length; j += 9)
                {
                    var a = Vec3.FromArray(s, j); var b = Vec3.FromArray(s, j + 3); var c = Vec3.FromArray(s, j + 6);
                    var cr = (b - a).Cross(c - a);
                    // Degenerate facets are skipped because they have no normal and would only
                    // slow the grid.
                    if (cr.Length < 1e-18) continue;
                    if (n != null)                           // the facet must face the way the faces do,
                    {                                        // or the centre ends up inside the shell
                        var about = Vec3.FromArray(n, j) + Vec3.FromArray(n, j + 3) + Vec3.FromArray(n, j + 6);
                        if (about.Length > 1e-9) cr = about.Dot(cr) < 0 ? -cr : cr;
                    }
                    _tris.Add(new Tri { A = a, B = b, C = c, N = cr.Normalized(), Face = f });
                    // The grid cell is twice the mean length of one edge per facet, so a facet
                    // spans few cells; with edges of 2 mm on average the cell is 4 mm.
                    acom += (b - a).Length; ntri++;
                }
            }
            // The floor of 1e-6 keeps Key from dividing by zero when no facet survives.
            _h = System.Math.Max(1e-6, 2.0 * acom / System.Math.Max(1, ntri));
            for (int i = 0; i < _tris.Count; i++)
            {
                var t = _tris[i];
                var lo = Key(new Vec3(System.Math.Min(t.A.X, System.Math.Min(t.B.X, t.C.X)), System.Math.Min(t.A.Y, System.Math.Min(t.B.Y, t.C.Y)), System.Math.Min(t.A.Z, System.Math.Min(t.B.Z, t.C.Z))));
                var hi = Key(new Vec3(System.Math.Max(t.A.X, System.Math.Max(t.B.X, t.C.X)), System.Math.Max(t.A.Y, System.Math.Max(t.B.Y, t.C.Y)), System.Math.Max(t.A.Z, System.Math.Max(t.B.Z, t.C.Z))));
                // Every cell touched by the facet's bounding box gets its index, so a facet may
                // sit in many cells but is never missed.
                for (long X = lo.Item1; X <= hi.Item1; X++) for (long Y = lo.Item2; Y <= hi.Item2; Y++) for (long Z = lo.Item3; Z <= hi.Item3; Z++)
                {
                    if (!_grid.TryGetValue((X, Y, Z), out var L)) _grid[(X, Y, Z)] = L = new List<int>(4);
                    L.Add(i);
                }
            }
        }
        private (long, long, long) Key(Vec3 p) => ((long)System.Math.Floor(p.X / _h), (long)System.Math.Floor(p.Y / _h), (long)System.Math.Floor(p.Z / _h));
        private int Nearest(Vec3 p, out Vec3 onMesh)
        {
            var c = Key(p);
            double best = double.MaxValue; int bi = -1; onMesh = p;
            // Searching grows outward in cube shells around the point's cell, up to 63 cells away;
            // past that the point counts as out of reach.
            for (int r = 0; r < 64; r++)
            {
                for (long a = -r; a <= r; a++) for (long b = -r; b <= r; b++) for (long d = -r; d <= r; d++)
                {
                    // Only the cells on the surface of the shell of radius r are visited, since
                    // inner shells were done before.
                    if (System.Math.Max(System.Math.Abs(a), System.Math.Max(System.Math.Abs(b), System.Math.Abs(d))) != r) continue;
                    if (!_grid.TryGetValue((c.Item1 + a, c.Item2 + b, c.Item3 + d), out var L)) continue;
                    foreach (var ti in L)
                    {
                        var t = _tris[ti];
                        var cl = SurfaceLattice.ClosestOnTriangle(p, t.A, t.B, t.C);
                        var d2 = (cl - p).Length;
                        if (d2 < best) { best = d2; bi = ti; onMesh = cl; }
                    }
                }
                // A shell r cells out is at least (r - 1)·h away, so stopping once best ≤ r·h is a
                // coarse bound, not a strict one.
                if (bi >= 0 && best <= (r) * _h) break;      // nothing on a farther ring can beat what we have
            }
            return bi;
        }

        /// <summary>A point on the faces (to where your point lands), and the normal on the side the mesh faces.
        /// False only when no display mesh lies within reach.</summary>
        public bool Project(Vec3 p, out Vec3 onSurface, out Vec3 normal)
        {
            int i = Nearest(p, out var onMesh);
            if (i < 0) { onSurface = p; normal = Vec3.UnitZ; return false; }
            var t = _tris[i];
            Barycentric(onMesh, t.A, t.B, t.C, out double w0, out double w1, out double w2);
            // The snap is tried only when a surface exists for this face; otherwise the SOLIDWORKS
            // callback and then the mesh follow.
            var S = _snap?.Surface(t.Face);
            if (S != null)
            {
                // The snap must land within 0.0005 of the mesh, in model units, before its
                // parameters are trusted as a start.
                if (_snap != null && _snap.Snap(t.Face, t.A, t.B, t.C, w0, w1, w2,
                    out var ps, out double us, out double vs) is Vec3 ps2 && ps <= 0.0005)
                {
                    // Step the parameter to the point on the surface nearest p, starting at the snap point.
                    S.ProjectFrom(p, ref us, ref vs);
                    var q = S.Point(us, vs);
                    S.Derivatives(us, vs, out var Su, out var Sv);
                    var nn = Su.Cross(Sv);                   // ∝ the surface normal (unit after this)
                    // The derivatives must be non-degenerate and of comparable size, so a pole or
                    // collapsed edge never gives a normal.
                    bool pts = nn.Length > 1e-12 * Su.Length * Sv.Length
                        && Su.Length > 1e-6 * Sv.Length && Sv.Length > 1e-6 * Su.Length;
                    var dir = q - p;
                    // The stepped point must stay near the snap point, so the parameter walk did
                    // not run to another part of the surface.
                    if (pts && (q - ps2).Length <= 0.0005)
                    {
                        var un = nn.Normalized();
                        if ((dir - un * dir.Dot(un)).Length <= 1e-6) // (q closest to p: the offset lies along the normal)
                        {
                            onSurface = q;
                            // The surface normal is flipped to agree with the facet normal, which
                            // was oriented to the faces above.
                            normal = un.Dot(t.N) >= 0 ? un : -un;
                            Exact++;
                            return true;
                        }
                    }
                }
            }
            // The callback's point must also lie near the mesh and give a usable normal, or the
            // flat triangle is used.
            if (_slow != null && _slow(t.Face, p) is var sp && sp.HasValue
                && (sp.Value.p - onMesh).Length <= 0.0005 && sp.Value.n.Length > 0.5)
            {
                onSurface = sp.Value.p;
                normal = sp.Value.n.Dot(t.N) >= 0 ? sp.Value.n.Normalized() : -sp.Value.n.Normalized();
                Slow++; return true;
            }
            onSurface = onMesh; normal = t.N;
            MeshOnly++; return true;
        }

        private static void Barycentric(Vec3 p, Vec3 a, Vec3 b, Vec3 c, out double w0, out double w1, out double w2)
        {
            var v0 = b - a; var v1 = c - a; var v2 = p - a;
            double d00 = v0.Dot(v0), d01 = v0.Dot(v1), d11 = v1.Dot(v1), d20 = v2.Dot(v0), d21 = v2.Dot(v1);
            double den = d00 * d11 - d01 * d01;
            // A sliver triangle returns all weight on its first corner rather than dividing by
            // zero.
            if (System.Math.Abs(den) < 1e-300) { w0 = 1; w1 = w2 = 0; return; }
            w1 = (d11 * d20 - d01 * d21) / den; w2 = (d00 * d21 - d01 * d20) / den; w0 = 1 - w1 - w2;
        }

        public string StatsText() => $"{Exact:N0} points on the exact surface"
            + (Slow > 0 ? $", {Slow:N0} through SOLIDWORKS" : "")
            + (MeshOnly > 0 ? $", ⚠ {MeshOnly:N0} only on the display mesh" : "");
    }
}
