/* Stand-in for the host's tessellation of faces and bodies, written from the add-in's callers, not
   from the host's code: each edge is cut into points once, so the faces that share it share them;
   each face becomes triangles on its surface (a grid over a face without loops or a natural plane,
   whose corners are its edges' points; its loops triangulated in uv and refined to the surface
   otherwise). */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace HostStandIn
{
    public sealed class Mesh
    {
        public List<V> P = new List<V>(); public List<int> T = new List<int>();
        public List<(double u, double v)> Uv = new List<(double, double)>();
        public FaceImpl Face;
        List<V> n;
        /// <summary>The face's normal at each point, worked out when first asked for.</summary>
        public List<V> N => n ?? (n = Uv.Select(q => Face.Normal(q.u, q.v)).ToList());
        public double Area { get { double a = 0; for (int i = 0; i < T.Count; i += 3) a += (P[T[i + 1]] - P[T[i]]).Cross(P[T[i + 2]] - P[T[i]]).Len / 2; return a; } }
        public float[] Triangles() => T.SelectMany(i => new[] { (float)P[i].X, (float)P[i].Y, (float)P[i].Z }).ToArray();
        public float[] Normals() { var nn = N; return T.SelectMany(i => new[] { (float)nn[i].X, (float)nn[i].Y, (float)nn[i].Z }).ToArray(); }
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
            foreach (var l in f.Loops)
            {
                var pts = new List<V>();
                foreach (var c in l.Co)
                {
                    var e = c.Edge.C;
                    var ts = Points(c.Edge);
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
            if (f.Natural && f.UvBox != null) r = r.Select(l => l.Count == 0 ? l : OnBox(l, f.UvBox)).ToList();
            return r;
        }

        /// <summary>The edge's points as parameters, the same in each face it bounds: its chords within the tolerance of each.</summary>
        public static List<double> Points(EdgeImpl e) => e.C.Samples(e.C.Lo, e.C.Hi, e.Faces.Select(Tol).DefaultIfEmpty(1e-5).Min());

        /// <summary>A natural face's loop runs anticlockwise round its uv box (bottom, right, top, left): each point goes
        /// onto the side it lies on, and the corners of a side left out for having no length (a cone's tip) come back.</summary>
        static List<(double u, double v)> OnBox(List<(double u, double v)> l, double[] b)
        {
            double w = b[1] - b[0], h = b[3] - b[2];
            // a spot on the outline by its way round from the first corner, one a side
            (double u, double v) At(double s)
            {
                double t = s - Math.Floor(s);
                switch ((int)Math.Floor(s) % 4) { case 0: return (b[0] + w * t, b[2]); case 1: return (b[1], b[2] + h * t); case 2: return (b[1] - w * t, b[3]); default: return (b[0], b[3] - h * t); }
            }
            var r = new List<(double u, double v)>(); double last = 0;
            foreach (var (u, v) in l.Concat(new[] { l[0] }))
            {
                double x = Math.Max(0, Math.Min(1, (u - b[0]) / w)), y = Math.Max(0, Math.Min(1, (v - b[2]) / h));
                // of the sides it lies on (the nearest when none), the first spot on from the last one
                var sides = new[] { (d: y, s: x), (d: 1 - x, s: 1 + y), (d: 1 - y, s: 3 - x), (d: x, s: 4 - y) };
                double near = sides.Min(q => q.d);
                double at = sides.Where(q => q.d <= near + 1e-6).Select(q => q.s < last - 1e-6 ? q.s + 4 : q.s).Min();
                if (Math.Abs(at - Math.Round(at)) < 1e-6) at = Math.Round(at);
                for (double k = Math.Floor(last) + 1; k < at; k++) r.Add(At(k));
                r.Add(At(at)); last = at;
            }
            r.RemoveAt(r.Count - 1);
            return r;
        }

        public static double[] UvBounds(FaceImpl f)
        {
            if (f.Loops.Count == 0) return new[] { f.S.U0, f.S.U1, f.S.V0, f.S.V1 };
            var all = f.UvLoops().SelectMany(l => l).ToList();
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
            if (f.Loops.Count == 0 || f.Natural && f.S is PlaneSurf)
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
                var loops = f.UvLoops().Where(l => l.Count >= 3).Select(l => l.ToList()).ToList();
                if (loops.Count == 0) return m;
                loops = loops.OrderByDescending(l => Math.Abs(Signed(l))).ToList();
                if (Signed(loops[0]) < 0) loops[0].Reverse();
                for (int i = 1; i < loops.Count; i++) if (Signed(loops[i]) > 0) loops[i].Reverse();
                // a hole across a periodic face's seam notches the outline on each side of it
                double lo = loops[0].Min(q => q.u), hi = loops[0].Max(q => q.u);
                if (f.S.PeriodicU && hi - lo > 2 * Math.PI - 1e-9)
                    foreach (var h in loops.Skip(1).Where(h => h.Min(q => q.u) < lo - 1e-9 || h.Max(q => q.u) > hi + 1e-9).ToList())
                    {
                        loops.Remove(h);
                        foreach (double k in new[] { 0, 2 * Math.PI, -2 * Math.PI })
                        {
                            var at = h.Select(q => (q.u + k, q.v)).ToList();
                            loops[0] = Notch(Notch(loops[0], at, lo, true), at, hi, false);
                        }
                    }
                var poly = Bridge(loops[0], loops.Skip(1).ToList());
                // the cuts to the holes run there and back: each of their points once
                var ids = new Dictionary<(double u, double v), int>();
                foreach (var q in poly) if (!ids.ContainsKey(q)) { ids[q] = uvs.Count; uvs.Add(q); }
                int nu = Pieces(f, true, b, tol), nv = Pieces(f, false, b, tol);
                tris.AddRange(f.Natural && loops.Count == 1 && nu > 2 && nv > 2 ? Zip(uvs, b, nu, nv) : EarClip(poly).Select(i => ids[poly[i]]));
                if (!(f.S is PlaneSurf)) tris = Refine(f.S, uvs, tris, tol, nu / (b[1] - b[0]), nv / (b[3] - b[2]));
            }
            m.Face = f; m.Uv = uvs;
            foreach (var (u, v) in uvs) m.P.Add(f.S.P(u, v));
            // the triangles run anticlockwise in uv, so along the surface's normal: turned over for a face against it
            for (int i = 0; i < tris.Count; i += 3)
            {
                int a = tris[i], c = tris[i + 1], d = tris[i + 2];
                if ((m.P[c] - m.P[a]).Cross(m.P[d] - m.P[a]).Len < 1e-30) continue;
                if (!f.Sense) { var t = c; c = d; d = t; }
                m.T.Add(a); m.T.Add(c); m.T.Add(d);
            }
            return m;
        }

        /// <summary>A natural face's triangles: a grid within it, whose outer ring is joined to the points of the
        /// outline round its uv box (those in uvs, each on a side of the box).</summary>
        static List<int> Zip(List<(double u, double v)> uvs, double[] b, int nu, int nv)
        {
            int m = uvs.Count;
            for (int j = 1; j < nv; j++) for (int i = 1; i < nu; i++) uvs.Add((b[0] + (b[1] - b[0]) * i / nu, b[2] + (b[3] - b[2]) * j / nv));
            int G(int i, int j) => m + (j - 1) * (nu - 1) + i - 1;
            var r = new List<int>();
            for (int j = 1; j < nv - 1; j++) for (int i = 1; i < nu - 1; i++) r.AddRange(new[] { G(i, j), G(i + 1, j), G(i + 1, j + 1), G(i, j), G(i + 1, j + 1), G(i, j + 1) });
            // the ring and the outline, each anticlockwise from its first corner, by their way round their boxes
            var ring = Enumerable.Range(1, nu - 1).Select(i => G(i, 1)).Concat(Enumerable.Range(2, nv - 2).Select(j => G(nu - 1, j)))
                .Concat(Enumerable.Range(2, nu - 2).Select(i => G(nu - i, nv - 1))).Concat(Enumerable.Range(2, nv - 3).Select(j => G(1, nv - j))).ToList();
            double[] inner = { uvs[G(1, 1)].u, uvs[G(nu - 1, 1)].u, uvs[G(1, 1)].v, uvs[G(1, nv - 1)].v };
            double Round(double[] x, (double u, double v) q) => q.v == x[2] && q.u < x[1] ? (q.u - x[0]) / (x[1] - x[0]) : q.u == x[1] ? 1 + (q.v - x[2]) / (x[3] - x[2])
                : q.v == x[3] ? 3 - (q.u - x[0]) / (x[1] - x[0]) : 4 - (q.v - x[2]) / (x[3] - x[2]);
            var outline = Enumerable.Range(0, m).OrderBy(k => Round(b, uvs[k])).ToList();
            double At(List<int> l, double[] x, int k) => k < l.Count ? Round(x, uvs[l[k]]) : 4;
            for (int i = 0, k = 0; i < m || k < ring.Count;)
                if (k == ring.Count || i < m && At(outline, b, i + 1) <= At(ring, inner, k + 1)) r.AddRange(new[] { outline[i], outline[++i % m], ring[k % ring.Count] });
                else r.AddRange(new[] { outline[i % m], ring[++k % ring.Count], ring[k - 1] });
            return r;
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
            => Turn(a, b, c) * Turn(a, b, d) < 0 && Turn(c, d, a) * Turn(c, d, b) < 0;

        static double Turn((double u, double v) p, (double u, double v) q, (double u, double v) r) => (q.u - p.u) * (r.v - p.v) - (q.v - p.v) * (r.u - p.u);

        /// <summary>Where a hole crosses the outline's side at u = x (its left side, or its right), the outline runs round
        /// the hole's part within it, from where the hole crosses that side to where it crosses back.</summary>
        static List<(double u, double v)> Notch(List<(double u, double v)> outer, List<(double u, double v)> hole, double x, bool left)
        {
            bool In((double u, double v) q) => left ? q.u > x : q.u < x;
            if (!hole.Any(In) || hole.All(In)) return outer;
            int n = hole.Count, s = Enumerable.Range(0, n).First(i => In(hole[i]) && !In(hole[(i + n - 1) % n]));
            (double u, double v) Cut((double u, double v) a, (double u, double v) b) => (x, a.v + (b.v - a.v) * (x - a.u) / (b.u - a.u));
            var run = new List<(double u, double v)> { Cut(hole[(s + n - 1) % n], hole[s]) };
            int k = s;
            for (; In(hole[k % n]); k++) run.Add(hole[k % n]);
            run.Add(Cut(hole[(k - 1) % n], hole[k % n]));
            // the outline's points on that side between the two crossings go, and the run goes in between
            double v0 = Math.Min(run[0].v, run[run.Count - 1].v), v1 = Math.Max(run[0].v, run[run.Count - 1].v);
            var r = outer.Where(q => Math.Abs(q.u - x) > 1e-9 || q.v <= v0 || q.v >= v1).ToList();
            for (int i = 0; i < r.Count; i++)
            {
                var a = r[i]; var b = r[(i + 1) % r.Count];
                if (Math.Abs(a.u - x) > 1e-9 || Math.Abs(b.u - x) > 1e-9 || Math.Min(a.v, b.v) > v0 || Math.Max(a.v, b.v) < v1) continue;
                if (a.v > b.v != run[0].v > run[run.Count - 1].v) run.Reverse();
                r.InsertRange(i + 1, run);
                return r;
            }
            return outer;
        }

        /// <summary>Joins the holes into the outer polygon by cuts, giving one simple polygon.</summary>
        static List<(double u, double v)> Bridge(List<(double u, double v)> outer, List<List<(double u, double v)>> holes)
        {
            var poly = new List<(double u, double v)>(outer);
            var order = holes.OrderByDescending(h => h.Max(q => q.u)).ToList();
            for (int n = 0; n < order.Count; n++)
            {
                var h = order[n];
                int hi = h.IndexOf(h.OrderByDescending(q => q.u).First());
                var mp = h[hi];
                int best = -1;
                // the nearest outline point the hole's rightmost point can see
                foreach (int i in Enumerable.Range(0, poly.Count).OrderBy(i => Math.Pow(poly[i].u - mp.u, 2) + Math.Pow(poly[i].v - mp.v, 2)))
                {
                    // it leaves the outline into its inside (of a point the outline passes more than once, the pass that does)
                    (double u, double v) a = poly[(i + poly.Count - 1) % poly.Count], c = poly[(i + 1) % poly.Count];
                    bool into = Turn(a, poly[i], c) > 0 ? Turn(a, poly[i], mp) > 0 && Turn(poly[i], c, mp) > 0 : Turn(a, poly[i], mp) > 0 || Turn(poly[i], c, mp) > 0;
                    bool blocked = !into;
                    for (int k = 0, j = poly.Count - 1; k < poly.Count && !blocked; j = k++)
                        if (k != i && j != i && Cross(mp, poly[i], poly[j], poly[k])) blocked = true;
                    for (int k = 0, j = h.Count - 1; k < h.Count && !blocked; j = k++)
                        if (k != hi && j != hi && Cross(mp, poly[i], h[j], h[k])) blocked = true;
                    // nor across a hole not joined yet
                    foreach (var o in order.Skip(n + 1))
                        for (int k = 0, j = o.Count - 1; k < o.Count && !blocked; j = k++)
                            if (Cross(mp, poly[i], o[j], o[k])) blocked = true;
                    if (!blocked) { best = i; break; }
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
            int n = p.Count;
            var r = new List<int>();
            if (n < 3) return r;
            var prev = Enumerable.Range(0, n).Select(i => (i + n - 1) % n).ToArray();
            var next = Enumerable.Range(0, n).Select(i => (i + 1) % n).ToArray();
            double O(int a, int b, int c) => Turn(p[a], p[b], p[c]);
            bool In(int q, int a, int b, int c) => O(a, b, q) >= 0 && O(b, c, q) >= 0 && O(c, a, q) >= 0;
            // only corners that turn the other way can lie inside an ear
            var reflex = new HashSet<int>(Enumerable.Range(0, n).Where(i => O(prev[i], i, next[i]) <= 0));
            bool Ear(int i)
            {
                int a = prev[i], c = next[i];
                if (O(a, i, c) <= 0) return false;
                foreach (int q in reflex)
                    if (q != a && q != i && q != c && p[q] != p[a] && p[q] != p[i] && p[q] != p[c] && In(q, a, i, c)) return false;
                return true;
            }
            int count = n, cur = 0, stall = 0;
            while (count > 3)
            {
                // a degenerate rest (collinear or touching points) has no ear: the corner is cut anyway
                if (Ear(cur) || stall > count)
                {
                    int a = prev[cur], c = next[cur];
                    r.Add(a); r.Add(cur); r.Add(c);
                    next[a] = c; prev[c] = a; reflex.Remove(cur); count--;
                    foreach (int k in new[] { a, c }) { if (O(prev[k], k, next[k]) <= 0) reflex.Add(k); else reflex.Remove(k); }
                    cur = a; stall = 0;
                }
                else { cur = next[cur]; stall++; }
            }
            r.Add(prev[cur]); r.Add(cur); r.Add(next[cur]);
            return r;
        }

        /// <summary>Refines the triangles until each lies within tol of the surface at the middles of its sides inside the
        /// face and at its centre (or there are 10,000): of a triangle off it, the side furthest off is halved (and the
        /// triangle beyond it), or it gets a point at its centre when those lie close; the face's edges keep their points.
        /// A side is turned wherever that widens the narrowest angle of its two triangles, so no slivers stay.</summary>
        static List<int> Refine(SurfaceBase s, List<(double u, double v)> uvs, List<int> tris, double tol, double ku, double kv)
        {
            var p = uvs.Select(q => s.P(q.u, q.v)).ToList();
            int Point(double u, double v) { uvs.Add((u, v)); p.Add(s.P(u, v)); return p.Count - 1; }
            var t = new List<int[]>(); var good = new List<bool>();
            var at = new Dictionary<(int, int), int>();                 // each side, run anticlockwise, to its triangle
            var mid = new Dictionary<(int, int), double>();             // how far each side's middle lies off the surface
            var turn = new Stack<(int, int)>();
            int live = 0;
            void Add(int a, int b, int c) { at[(a, b)] = at[(b, c)] = at[(c, a)] = t.Count; t.Add(new[] { a, b, c }); good.Add(false); live++; turn.Push((a, b)); turn.Push((b, c)); turn.Push((c, a)); }
            void Drop(int i) { var x = t[i]; at.Remove((x[0], x[1])); at.Remove((x[1], x[2])); at.Remove((x[2], x[0])); t[i] = null; live--; }
            int Third(int i, int a, int b) { var x = t[i]; return x[0] != a && x[0] != b ? x[0] : x[1] != a && x[1] != b ? x[1] : x[2]; }
            double O(int a, int b, int c) => Turn(uvs[a], uvs[b], uvs[c]);
            // the narrowest angle, in uv scaled by ku and kv, in which the surface needs as many points along u as along v
            double Angle(int a, int b, int c)
            {
                double x1 = (uvs[b].u - uvs[a].u) * ku, y1 = (uvs[b].v - uvs[a].v) * kv, x2 = (uvs[c].u - uvs[a].u) * ku, y2 = (uvs[c].v - uvs[a].v) * kv;
                return Math.Atan2(Math.Abs(x1 * y2 - y1 * x2), x1 * x2 + y1 * y2);
            }
            double Least(int a, int b, int c) => Math.Min(Angle(a, b, c), Math.Min(Angle(b, c, a), Angle(c, a, b)));
            double Side(int a, int b)
            {
                var k = a < b ? (a, b) : (b, a);
                if (!mid.TryGetValue(k, out double w)) mid[k] = w = (s.P((uvs[a].u + uvs[b].u) / 2, (uvs[a].v + uvs[b].v) / 2) - (p[a] + p[b]) / 2).Len;
                return w;
            }
            // how far the middle of a side inside the face lies off the surface (0 on the face's edges, which keep their points)
            double Inner(int a, int b) => at.ContainsKey((b, a)) ? Side(a, b) : 0;
            bool Off(int a, int b, int c)
                => Inner(a, b) > tol || Inner(b, c) > tol || Inner(c, a) > tol || (s.P((uvs[a].u + uvs[b].u + uvs[c].u) / 3, (uvs[a].v + uvs[b].v + uvs[c].v) / 3) - (p[a] + p[b] + p[c]) / 3).Len > tol;
            void Flip()
            {
                // (a, b, c) and (b, a, d) become (a, d, c) and (d, b, c)
                while (turn.Count > 0)
                {
                    var (a, b) = turn.Pop();
                    if (!at.TryGetValue((a, b), out int i) || !at.TryGetValue((b, a), out int j)) continue;
                    int c = Third(i, a, b), d = Third(j, a, b);
                    if (O(a, d, c) <= 0 || O(d, b, c) <= 0 || Math.Min(Least(a, d, c), Least(d, b, c)) <= Math.Min(Least(a, b, c), Least(b, a, d)) + 1e-9) continue;
                    Drop(i); Drop(j); Add(a, d, c); Add(d, b, c);
                }
            }
            for (int i = 0; i < tris.Count; i += 3) if (tris[i] != tris[i + 1] && tris[i + 1] != tris[i + 2] && tris[i + 2] != tris[i]) Add(tris[i], tris[i + 1], tris[i + 2]);
            Flip();
            while (live < 10000)
            {
                var off = new List<int>();
                for (int i = 0; i < t.Count; i++) if (t[i] != null && !good[i]) { if (Off(t[i][0], t[i][1], t[i][2])) off.Add(i); else good[i] = true; }
                if (off.Count == 0) break;
                foreach (int i in off)
                {
                    if (t[i] == null || live >= 10000) continue;
                    var x = t[i];
                    int k = Enumerable.Range(0, 3).OrderByDescending(q => Inner(x[q], x[(q + 1) % 3])).First();
                    if (Inner(x[k], x[(k + 1) % 3]) <= tol)
                    {
                        int n = Point((uvs[x[0]].u + uvs[x[1]].u + uvs[x[2]].u) / 3, (uvs[x[0]].v + uvs[x[1]].v + uvs[x[2]].v) / 3);
                        Drop(i); Add(x[0], x[1], n); Add(x[1], x[2], n); Add(x[2], x[0], n);
                        continue;
                    }
                    int a = x[k], b = x[(k + 1) % 3], j = at[(b, a)], c = Third(i, a, b), d = Third(j, a, b);
                    int h = Point((uvs[a].u + uvs[b].u) / 2, (uvs[a].v + uvs[b].v) / 2);
                    Drop(i); Drop(j); Add(a, h, c); Add(h, b, c); Add(b, h, d); Add(h, a, d);
                }
                Flip();
            }
            return t.Where(x => x != null).SelectMany(x => x).ToList();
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

    /// <summary>Imprinting curves on faces (see FaceImpl.ImprintCurve).</summary>
    public static class Imprint
    {
        public static (List<EdgeImpl> edges, List<FaceImpl> faces) On(FaceImpl f, CurveBase c)
        {
            var made = new List<EdgeImpl>(); var split = new List<FaceImpl>();
            var box = (double[])f.GetBox();
            double size = new V(box[3] - box[0], box[4] - box[1], box[5] - box[2]).Len, tol = Math.Max(1e-7, size * 1e-6) * 10;
            bool OnFace(double t) { var p = c.P(t); return (f.Closest(p).p - p).Len <= tol; }
            // the parameter spans where the curve lies on the face
            var ts = c.Samples(c.Lo, c.Hi, Math.Max(tol, size * 1e-3), 16);
            var spans = new List<(double a, double b)>();
            double? start = null;
            for (int i = 0; i < ts.Count; i++)
            {
                bool on = OnFace(ts[i]);
                if (on && start == null) start = i == 0 ? ts[0] : Edge(ts[i - 1], ts[i], OnFace);
                if (!on && start != null) { spans.Add((start.Value, Edge(ts[i], ts[i - 1], OnFace))); start = null; }
            }
            if (start != null) spans.Add((start.Value, ts[ts.Count - 1]));
            var b = f.Body;
            foreach (var (s0, s1) in spans.Where(sp => sp.b - sp.a > (c.Hi - c.Lo) * 1e-9))
            {
                var piece = s0 == c.Lo && s1 == c.Hi ? c : c.Trim(s0, s1);
                var e = new EdgeImpl { Body = b, C = piece, A = b.VertexAt(piece.P(piece.Lo), tol), B = b.VertexAt(piece.P(piece.Hi), tol), On = f };
                b.Edges.Add(e); e.A.Edges.Add(e); if (e.B != e.A) e.B.Edges.Add(e);
                f.Pending.Add(e); made.Add(e);
                var cycle = Cycle(f.Pending, e);
                if (cycle == null) continue;
                // the loop splits the face: a hole in it, and a new face within
                var inner = new FaceImpl { Body = b, S = f.S, Sense = f.Sense, UvBox = f.UvBox, Material = f.Material };
                var hole = new LoopImpl { Face = f }; var outer = new LoopImpl { Face = inner, Outer = true };
                foreach (var (x, fwd) in cycle)
                {
                    f.Pending.Remove(x); x.On = null;
                    var c1 = new CoEdgeImpl { Edge = x, Sense = fwd, Loop = outer }; outer.Co.Add(c1); x.Co.Add(c1);
                }
                foreach (var (x, fwd) in Enumerable.Reverse(cycle))
                {
                    var c2 = new CoEdgeImpl { Edge = x, Sense = !fwd, Loop = hole }; hole.Co.Add(c2); x.Co.Add(c2);
                }
                f.Loops.Add(hole); inner.Loops.Add(outer);
                b.Faces.Insert(b.Faces.IndexOf(f) + 1, inner);
                f.Natural = false; f.Moved();
                if (!split.Contains(f)) split.Add(f);
                split.Add(inner);
            }
            return (made, split);
        }

        /// <summary>The parameter where the curve leaves the face, between a point off it and one on it.</summary>
        static double Edge(double off, double on, Func<double, bool> onFace)
        {
            for (int i = 0; i < 30; i++) { double m = (off + on) / 2; if (onFace(m)) on = m; else off = m; }
            return on;
        }

        /// <summary>The loop the new edge closes with the face's other imprinted edges, each with its direction; null when none.</summary>
        static List<(EdgeImpl e, bool fwd)> Cycle(List<EdgeImpl> pending, EdgeImpl e)
        {
            if (e.A == e.B) return new List<(EdgeImpl, bool)> { (e, true) };
            // from the new edge's end back to its start over the other edges
            var from = new Dictionary<VertexImpl, (EdgeImpl e, bool fwd, VertexImpl prev)> { [e.B] = (null, true, null) };
            var queue = new Queue<VertexImpl>(); queue.Enqueue(e.B);
            while (queue.Count > 0)
            {
                var v = queue.Dequeue();
                if (v == e.A) break;
                foreach (var x in pending.Where(x => x != e && (x.A == v || x.B == v)))
                {
                    var w = x.A == v ? x.B : x.A;
                    if (from.ContainsKey(w)) continue;
                    from[w] = (x, x.A == v, v); queue.Enqueue(w);
                }
            }
            if (!from.ContainsKey(e.A)) return null;
            var path = new List<(EdgeImpl, bool)>();
            for (var v = e.A; v != e.B; v = from[v].prev) path.Add((from[v].e, from[v].fwd));
            path.Reverse();
            path.Insert(0, (e, true));
            return path;
        }
    }
}
