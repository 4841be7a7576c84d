/* Stand-in for the host's tessellation of faces and bodies, written from the add-in's callers, not
   from the host's code: each face becomes triangles on its surface (a grid over an untrimmed face,
   its trimming loops triangulated in uv and refined to the surface otherwise). */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    public sealed class Mesh
    {
        public List<V> P = new List<V>(), N = new List<V>(); public List<int> T = new List<int>();
        public double Area { get { double a = 0; for (int i = 0; i < T.Count; i += 3) a += (P[T[i + 1]] - P[T[i]]).Cross(P[T[i + 2]] - P[T[i]]).Len / 2; return a; } }
        public float[] Triangles() => T.SelectMany(i => new[] { (float)P[i].X, (float)P[i].Y, (float)P[i].Z }).ToArray();
        public float[] Normals() => T.SelectMany(i => new[] { (float)N[i].X, (float)N[i].Y, (float)N[i].Z }).ToArray();
    }

    public static class Tess
    {
        static double Tol(FaceImpl f)
        {
            var pts = new List<V>();
            if (f.UvBox != null || f.Loops.Count == 0)
            {
                var b = f.Uv();
                for (int i = 0; i <= 2; i++) for (int j = 0; j <= 2; j++) pts.Add(f.S.P(b[0] + (b[1] - b[0]) * i / 2, b[2] + (b[3] - b[2]) * j / 2));
            }
            else pts.AddRange(f.Loops.SelectMany(l => l.Co).SelectMany(c => Enumerable.Range(0, 5).Select(i => c.Edge.C.P(c.Edge.C.Lo + (c.Edge.C.Hi - c.Edge.C.Lo) * i / 4))));
            double size = new V(pts.Max(p => p.X) - pts.Min(p => p.X), pts.Max(p => p.Y) - pts.Min(p => p.Y), pts.Max(p => p.Z) - pts.Min(p => p.Z)).Len;
            return Math.Max(1e-6, size * 4e-4);
        }

        /// <summary>The loops in uv, in coedge order, continuous across a periodic seam.</summary>
        public static List<List<(double u, double v)>> UvLoops(FaceImpl f)
        {
            var r = new List<List<(double u, double v)>>();
            double tol = Tol(f);
            foreach (var l in f.Loops)
            {
                var pts = new List<V>();
                foreach (var c in l.Co)
                {
                    var e = c.Edge.C;
                    var ts = e.Samples(e.Lo, e.Hi, tol);
                    if (!c.Sense) ts.Reverse();
                    pts.AddRange(ts.Take(ts.Count - 1).Select(e.P));
                }
                var uv = new List<(double u, double v)>();
                double pu = double.NaN, pv = 0;
                foreach (var p in pts)
                {
                    var (u, v) = double.IsNaN(pu) ? f.S.Closest(p) : f.S.Near(p, pu, pv);
                    if (f.S.PeriodicU && !double.IsNaN(pu))
                    {
                        while (u - pu > Math.PI) u -= 2 * Math.PI;
                        while (pu - u > Math.PI) u += 2 * Math.PI;
                    }
                    uv.Add((u, v)); pu = u; pv = v;
                }
                r.Add(uv);
            }
            // periodic: bring every loop into the span of the first one
            if (f.S.PeriodicU && r.Count > 0 && r[0].Count > 0)
            {
                double lo = r[0].Min(q => q.u);
                if (lo < -1e-9 || lo >= 2 * Math.PI) { double k = Math.Floor(lo / (2 * Math.PI)) * 2 * Math.PI; r = r.Select(L => L.Select(q => (q.u - k, q.v)).ToList()).ToList(); }
            }
            return r;
        }

        public static double[] UvBounds(FaceImpl f)
        {
            if (f.Loops.Count == 0) return new[] { f.S.U0, f.S.U1, f.S.V0, f.S.V1 };
            var all = UvLoops(f).SelectMany(l => l).ToList();
            if (all.Count == 0) return new[] { f.S.U0, f.S.U1, f.S.V0, f.S.V1 };
            return new[] { all.Min(q => q.u), all.Max(q => q.u), all.Min(q => q.v), all.Max(q => q.v) };
        }

        public static bool Inside(List<List<(double u, double v)>> loops, double u, double v)
        {
            bool c = false;
            foreach (var l in loops)
                for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                    if ((l[i].v > v) != (l[j].v > v) && u < (l[j].u - l[i].u) * (v - l[i].v) / (l[j].v - l[i].v) + l[i].u) c = !c;
            return c;
        }

        public static Mesh Of(FaceImpl f)
        {
            var m = new Mesh();
            var b = f.Uv();
            double tol = Tol(f);
            var uvs = new List<(double u, double v)>();
            var tris = new List<int>();
            if (f.Natural || f.Loops.Count == 0)
            {
                int nu = Pieces(f, true, b, tol), nv = Pieces(f, false, b, tol);
                for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) uvs.Add((b[0] + (b[1] - b[0]) * i / nu, b[2] + (b[3] - b[2]) * j / nv));
                for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++)
                {
                    int a = j * (nu + 1) + i, c = a + 1, d = a + nu + 1, e = d + 1;
                    tris.AddRange(new[] { a, c, e, a, e, d });
                }
            }
            else
            {
                var loops = UvLoops(f).Where(l => l.Count >= 3).ToList();
                if (loops.Count == 0) return m;
                loops = loops.OrderByDescending(l => Math.Abs(Signed(l))).ToList();
                if (Signed(loops[0]) < 0) loops[0].Reverse();
                for (int i = 1; i < loops.Count; i++) if (Signed(loops[i]) > 0) loops[i].Reverse();
                var poly = Bridge(loops[0], loops.Skip(1).ToList());
                uvs.AddRange(poly);
                tris.AddRange(EarClip(poly));
                // refine on curved surfaces until the triangles follow the surface
                if (!(f.S is PlaneSurf))
                    for (int level = 0; level < 4 && tris.Count < 20000; level++)
                    {
                        double worst = 0;
                        for (int i = 0; i < tris.Count; i += 3)
                            for (int k = 0; k < 3; k++)
                            {
                                var p = uvs[tris[i + k]]; var q = uvs[tris[i + (k + 1) % 3]];
                                V mid = f.S.P((p.u + q.u) / 2, (p.v + q.v) / 2), chord = (f.S.P(p.u, p.v) + f.S.P(q.u, q.v)) / 2;
                                worst = Math.Max(worst, (mid - chord).Len);
                            }
                        if (worst <= tol) break;
                        tris = Split(uvs, tris);
                    }
            }
            foreach (var (u, v) in uvs) { m.P.Add(f.S.P(u, v)); m.N.Add(f.Normal(u, v)); }
            // wind each triangle along the face's normal
            for (int i = 0; i < tris.Count; i += 3)
            {
                int a = tris[i], c = tris[i + 1], d = tris[i + 2];
                V n = (m.P[c] - m.P[a]).Cross(m.P[d] - m.P[a]);
                if (n.Len < 1e-30) continue;
                if (n.Dot(m.N[a] + m.N[c] + m.N[d]) < 0) { var t = c; c = d; d = t; }
                m.T.Add(a); m.T.Add(c); m.T.Add(d);
            }
            return m;
        }

        static int Pieces(FaceImpl f, bool alongU, double[] b, double tol)
        {
            if (f.S is PlaneSurf) return 1;
            if (f.S is CylSurf && !alongU) return 1;
            int n = 1;
            foreach (double at in new[] { 0, 0.5, 1.0 })
            {
                double w = alongU ? b[2] + (b[3] - b[2]) * at : b[0] + (b[1] - b[0]) * at;
                var c = new FuncCurve(t => alongU ? f.S.P(t, w) : f.S.P(w, t), alongU ? b[0] : b[2], alongU ? b[1] : b[3]);
                n = Math.Max(n, c.Samples(c.Lo, c.Hi, tol).Count - 1);
            }
            return Math.Min(n, 96);
        }

        public static double Signed(List<(double u, double v)> l)
        {
            double a = 0;
            for (int i = 0, j = l.Count - 1; i < l.Count; j = i++) a += (l[j].u - l[i].u) * (l[j].v + l[i].v);
            return a / 2;
        }

        static bool Cross(( double u, double v) a, (double u, double v) b, (double u, double v) c, (double u, double v) d)
        {
            double O((double u, double v) p, (double u, double v) q, (double u, double v) r) => (q.u - p.u) * (r.v - p.v) - (q.v - p.v) * (r.u - p.u);
            return O(a, b, c) * O(a, b, d) < 0 && O(c, d, a) * O(c, d, b) < 0;
        }

        /// <summary>Joins the holes into the outer polygon by cuts, giving one simple polygon.</summary>
        static List<(double u, double v)> Bridge(List<(double u, double v)> outer, List<List<(double u, double v)>> holes)
        {
            var poly = new List<(double u, double v)>(outer);
            foreach (var h in holes.OrderByDescending(h => h.Max(q => q.u)))
            {
                int hi = h.IndexOf(h.OrderByDescending(q => q.u).First());
                var mp = h[hi];
                var others = holes.Where(o => o != h).ToList();
                int best = -1; double bd = double.MaxValue;
                for (int i = 0; i < poly.Count; i++)
                {
                    double d = Math.Pow(poly[i].u - mp.u, 2) + Math.Pow(poly[i].v - mp.v, 2);
                    if (d >= bd) continue;
                    bool blocked = false;
                    for (int k = 0, j = poly.Count - 1; k < poly.Count && !blocked; j = k++)
                        if (k != i && j != i && Cross(mp, poly[i], poly[j], poly[k])) blocked = true;
                    for (int k = 0, j = h.Count - 1; k < h.Count && !blocked; j = k++)
                        if (k != hi && j != hi && Cross(mp, poly[i], h[j], h[k])) blocked = true;
                    if (!blocked) { bd = d; best = i; }
                }
                if (best < 0) best = 0;
                var ins = new List<(double, double)>();
                for (int k = 0; k <= h.Count; k++) ins.Add(h[(hi + k) % h.Count]);
                ins.Add(poly[best]);
                poly.InsertRange(best + 1, ins);
            }
            return poly;
        }

        static List<int> EarClip(List<(double u, double v)> p)
        {
            var idx = Enumerable.Range(0, p.Count).ToList();
            var r = new List<int>();
            double O(int a, int b, int c) => (p[b].u - p[a].u) * (p[c].v - p[a].v) - (p[b].v - p[a].v) * (p[c].u - p[a].u);
            bool In(int q, int a, int b, int c) => O(a, b, q) >= 0 && O(b, c, q) >= 0 && O(c, a, q) >= 0;
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100000)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                    if (O(a, b, c) <= 0) continue;
                    bool ear = true;
                    foreach (int q in idx)
                        if (q != a && q != b && q != c && p[q] != p[a] && p[q] != p[b] && p[q] != p[c] && In(q, a, b, c)) { ear = false; break; }
                    if (!ear) continue;
                    r.AddRange(new[] { a, b, c }); idx.RemoveAt(i); cut = true; break;
                }
                if (!cut)
                {
                    // a degenerate rest (collinear or touching points): cut the flattest corner
                    int i = Enumerable.Range(0, idx.Count).OrderByDescending(k => O(idx[(k + idx.Count - 1) % idx.Count], idx[k], idx[(k + 1) % idx.Count])).First();
                    r.AddRange(new[] { idx[(i + idx.Count - 1) % idx.Count], idx[i], idx[(i + 1) % idx.Count] }); idx.RemoveAt(i);
                }
            }
            if (idx.Count == 3) r.AddRange(idx);
            return r;
        }

        /// <summary>Each triangle into four, sharing the new midpoints.</summary>
        static List<int> Split(List<(double u, double v)> uvs, List<int> tris)
        {
            var mids = new Dictionary<(int, int), int>();
            int Mid(int a, int b)
            {
                var k = a < b ? (a, b) : (b, a);
                if (!mids.TryGetValue(k, out int m)) { m = uvs.Count; uvs.Add(((uvs[a].u + uvs[b].u) / 2, (uvs[a].v + uvs[b].v) / 2)); mids[k] = m; }
                return m;
            }
            var r = new List<int>();
            for (int i = 0; i < tris.Count; i += 3)
            {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2], ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                r.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
            }
            return r;
        }
    }

    /// <summary>A body's tessellation with shared vertices, facets and fins, as the render export reads it.</summary>
    public sealed class BodyTess : Tessellation
    {
        readonly BodyImpl body; readonly List<FaceImpl> faces;
        readonly List<V> pts = new List<V>(), nrm = new List<V>();
        readonly Dictionary<FaceImpl, List<int>> facets = new Dictionary<FaceImpl, List<int>>();
        readonly List<int[]> facetFins = new List<int[]>(); readonly List<int[]> fins = new List<int[]>();
        public BodyTess(BodyImpl b, IEnumerable<FaceImpl> only) { body = b; faces = (only ?? b.Faces).ToList(); }
        public bool NeedFaceFacetMap { get; set; }
        public bool NeedVertexNormal { get; set; }
        public bool ImprovedQuality { get; set; }
        public double CurveChordTolerance { get; set; }
        public double CurveChordAngleTolerance { get; set; }
        public double SurfacePlaneTolerance { get; set; }
        public double SurfacePlaneAngleTolerance { get; set; }
        public int MatchType { get; set; }
        public bool Tessellate()
        {
            foreach (var f in faces)
            {
                var m = f.Mesh(); int at = pts.Count;
                pts.AddRange(m.P); nrm.AddRange(m.N);
                var list = facets[f] = new List<int>();
                for (int i = 0; i < m.T.Count; i += 3)
                {
                    var fin = new int[3];
                    for (int k = 0; k < 3; k++) { fin[k] = fins.Count; fins.Add(new[] { at + m.T[i + k], at + m.T[i + (k + 1) % 3] }); }
                    list.Add(facetFins.Count); facetFins.Add(fin);
                }
            }
            return true;
        }
        public int GetVertexCount() => pts.Count;
        public object GetVertexPoint(int Index) => pts[Index].A;
        public object GetVertexNormal(int Index) => nrm[Index].A;
        public object GetFaceFacets(object Face) => facets.TryGetValue((FaceImpl)Face, out var l) ? l.ToArray() : new int[0];
        public object GetFacetFins(int Index) => facetFins[Index];
        public object GetFinVertices(int Index) => fins[Index];
    }
}
