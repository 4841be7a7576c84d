using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools {
public static class PolyClip {
    private sealed class Node {
        public Vec2 P;
        public Node Next, Prev, Neighbour;
        public bool Intersection, Entry, Visited;
        public double Alpha;
    }

    // Greiner-Hormann clipping for two simple polygons. Edge-contact cases are
    // flagged degenerate and retried with the clip polygon slightly shifted.
    // Returns the intersection loops (possibly several), or none if every
    // attempt stays degenerate.
    public static List<Vec2[]> Intersect(Vec2[] subject, Vec2[] clip) {
        for (int attempt = 0; attempt < 4; attempt++) {
            List<Vec2[]> res = TryIntersect(subject, clip, out bool degenerate);
            if (!degenerate) return res;
            // shift the clip polygon diagonally by a vanishing amount
            double u = 1e-6 * (attempt + 1);
            // Shifts build up because clip is reassigned each time. Each coordinate moves by
            // u·0.7071, so the total offset after three retries is (1+2+3)e-6 = 6e-6 along the
            // diagonal.
            clip = clip.Select(p => new Vec2(p.X + u * 0.7071, p.Y + u * 0.7071)).ToArray();
        }
        return new List<Vec2[]>();
    }

    static List<Vec2[]> TryIntersect(Vec2[] subject, Vec2[] clip, out bool degenerate) {
        degenerate = false;
        var subjList = Ring(subject);
        var clipList = Ring(clip);
        int n = 0;
        foreach (var a in Originals(subjList)) {
            var an = NextOriginal(a);
            foreach (var b in Originals(clipList)) {
                var bn = NextOriginal(b);
                if (!Cross(a.P, an.P, b.P, bn.P, out double ta, out double tb)) continue;
                // A hit within 1e-9 of either segment's end means the edges touch at a vertex,
                // where entry/exit alternation is ambiguous, so the whole attempt is abandoned and
                // Intersect retries with a shifted clip polygon.
                if (ta < 1e-9 || ta > 1 - 1e-9 || tb < 1e-9 || tb > 1 - 1e-9) { degenerate = true; return null; }
                var ip = a.P + (an.P - a.P) * ta;
                var i1 = new Node { P = ip, Intersection = true, Alpha = ta };
                var i2 = new Node { P = ip, Intersection = true, Alpha = tb, Neighbour = i1 };
                i1.Neighbour = i2;
                Insert(i1, a, an);
                Insert(i2, b, bn);
                n++;
            }
        }
        var results = new List<Vec2[]>();
        // With no crossings, the outlines are either nested or disjoint. Testing one vertex is
        // therefore enough to decide containment.
        if (n == 0) {
            if (Inside(subject[0], clip)) results.Add(subject);
            else if (Inside(clip[0], subject)) results.Add(clip);
            return results;
        }
        Mark(subjList, clip);
        Mark(clipList, subject);
        Node start;
        while ((start = FirstUnvisited(subjList)) != null) {
            var poly = new List<Vec2>();
            var cur = start;
            // This caps a single loop at 100000 hops.
            for (int guard = 0; guard < 100000; guard++) {
                // Both copies of the crossing are marked, so FirstUnvisited never starts a second
                // loop from a point already used.
                cur.Visited = true; cur.Neighbour.Visited = true;
                // Entry nodes walk forward and exit nodes walk backward. Each step adds points up
                // to and including the next intersection node.
                if (cur.Entry) do { cur = cur.Next; poly.Add(cur.P); } while (!cur.Intersection);
                else do { cur = cur.Prev; poly.Add(cur.P); } while (!cur.Intersection);
                cur = cur.Neighbour;
                // The loop closes when the walk returns to an intersection node it has already
                // visited.
                if (cur.Visited) break;
            }
            // Walks that gather fewer than three points are not kept as loops.
            if (poly.Count >= 3) results.Add(poly.ToArray());
        }
        return results;
    }

    static Node Ring(Vec2[] pts) {
        Node first = null, prev = null;
        foreach (var p in pts) {
            var nd = new Node { P = p };
            if (first == null) first = nd; else { prev.Next = nd; nd.Prev = prev; }
            prev = nd;
        }
        // pts must hold at least one point, or prev is null here.
        prev.Next = first; first.Prev = prev;
        return first;
    }

    // snapshot of the original (non-intersection) vertices; the list grows
    // while we iterate, so it must be captured first
    static IEnumerable<Node> Originals(Node first) {
        var list = new List<Node>();
        var n = first;
        do { if (!n.Intersection) list.Add(n); n = n.Next; } while (n != first);
        return list;
    }

    static Node NextOriginal(Node n) {
        var r = n.Next;
        while (r.Intersection) r = r.Next;
        return r;
    }

    // keep intersection nodes on an edge ordered by alpha so the walk stays monotonic
    static void Insert(Node node, Node from, Node to) {
        var cur = from.Next;
        while (cur != to && cur.Intersection && cur.Alpha < node.Alpha) cur = cur.Next;
        node.Next = cur; node.Prev = cur.Prev;
        cur.Prev.Next = node; cur.Prev = node;
    }

    // alternate entry/exit along this polygon's intersection nodes
    static void Mark(Node first, Vec2[] other) {
        // The first node is always an original vertex. If it lies outside, the first intersection
        // reached is an entry, and later intersections alternate from there.
        bool status = Inside(first.P, other);
        var n = first;
        do { if (n.Intersection) { n.Entry = !status; status = !status; } n = n.Next; }
        while (n != first);
    }

    static Node FirstUnvisited(Node first) {
        var n = first;
        do { if (n.Intersection && !n.Visited) return n; n = n.Next; } while (n != first);
        return null;
    }

    // segment crossing with endpoints included; returns the parameters on both segments
    static bool Cross(Vec2 a, Vec2 b, Vec2 c, Vec2 d, out double ta, out double tb) {
        ta = tb = 0;
        var r = b - a; var s = d - c;
        double den = r.X * s.Y - r.Y * s.X;
        // Parallel and collinear segments count as not crossing.
        if (Math.Abs(den) < 1e-15) return false;
        var e = c - a;
        ta = (e.X * s.Y - e.Y * s.X) / den;
        tb = (e.X * r.Y - e.Y * r.X) / den;
        return ta >= 0 && ta <= 1 && tb >= 0 && tb <= 1;
    }

    // even-odd point containment
    public static bool Inside(Vec2 p, Vec2[] poly) {
        bool inside = false;
        // j trails i, so the closing edge from the last vertex to the first is tested first.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        return inside;
    }

    // A region given by a predicate, sampled on a square grid over the box and
    // extracted as loops; the second list receives the loops that the border
    // tracer reports separately.
    public static (List<Vec2[]> allowed, List<Vec2[]> complement) Allowed(Func<Vec2, bool> allowed, Vec2 min, Vec2 max, double cell) {
        // The grid is square with side w, the longer box side, so it extends past the box on the
        // shorter side.
        double w = Math.Max(max.X - min.X, max.Y - min.Y);
        // For example, w=10 with cell=0.1 gives 100 cells. w=100 would give 1000, which is clamped
        // to 400, so each cell becomes 0.25 wide.
        int res = Math.Max(8, Math.Min(400, (int)Math.Ceiling(w / cell))); // bound the grid resolution
        Vec2 Map(double s, double t) => new Vec2(min.X + s * w, min.Y + t * w);
        bool inRegion(double s, double t) => allowed(Map(s, t));
        var neg = new List<List<BorderClip.Point>>();
        var loops = BorderClip.Loops(inRegion, res, out _, neg);
        Vec2[] toPlane(List<BorderClip.Point> l) => l.Select(p => Map(p.S, p.T)).ToArray();
        return (loops.Select(toPlane).ToList(), neg.Select(toPlane).ToList());
    }

    // Intersects `loop` with every region loop extracted around it and returns
    // the resulting pieces, dropping any that lie inside a complement loop.
    public static List<Vec2[]> ClipToAllowed(Vec2[] loop, Func<Vec2, bool> allowed, double cell = 0.1) {
        var bb = new Vec2(loop.Min(p => p.X), loop.Min(p => p.Y));
        var BB = new Vec2(loop.Max(p => p.X), loop.Max(p => p.Y));
        // The padding is at least 1 unit or four cells, whichever is larger.
        double pad = Math.Max(1.0, cell * 4);
        var (regions, complement) = Allowed(allowed, new Vec2(bb.X - pad, bb.Y - pad), new Vec2(BB.X + pad, BB.Y + pad), cell);
        var result = new List<Vec2[]>();
        foreach (var r in regions) result.AddRange(Intersect(loop, r));
        foreach (var q in complement) result.RemoveAll(piece => piece.All(v => Inside(v, q)));
        return result;
    }

}
}
