/*
 * Each planner reads corners and kinks as arc positions along the loop, adds vertices to the
 * Layout, then boundary edges along the loop and inner edges across it, and only then four-vertex
 * faces. It returns null on success or, otherwise, a message for the user, and writes a summary
 * into lay.Words. The first failing Face stops planning and its message is passed back. The
 * Nearest overloads map a 3D point to an arc position by projecting it onto every segment of the
 * sampled loop, or first onto a short window around a hint from an earlier call.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    public static partial class AfsNet
    {
        // A ladder across the loop, at the rotation whose rungs are shortest in total.
        private static string PlanLadder(LoopData loop, Layout lay, List<double> corners, List<double> kinks)
        {
            // Works on a copy, so inserting a point leaves the caller's corner list unchanged.
            var at = corners.ToList();
            int pinchAt = -1;
            if (at.Count % 2 == 1)
            {
                // An odd count takes one more point in the widest span, at a kink if one is near.
                int w = 0;
                // Starting at -1 means even a zero-length span is picked when it is the only one.
                double best = -1;
                for (int i = 0; i < at.Count; i++)
                {
                    // The last gap runs from the last point back to the first, so it passes
                    // through Wrap to count the arc across the loop's start.
                    double arc = loop.Wrap(at[(i + 1) % at.Count] - at[i]);
                    if (arc > best) { best = arc; w = i; }
                }
                double mid = loop.Wrap(at[w] + best / 2);
                // The kink search reaches a quarter of the span each way; NaN means no kink was
                // found and the exact midpoint is used.
                double kk = KinkNear(loop, kinks, mid, best / 4);
                at.Insert(w + 1, double.IsNaN(kk) ? mid : kk);
                // Remembers where the added point sits, so no rotation can turn it into a ladder
                // corner.
                pinchAt = w + 1;
            }
            int more = at.Count;
            // The count is now even, so the rungs pair v[i] with v[more-1-i] and the ladder has
            // half-1 pieces.
            int half = more / 2;
            var loops = at.Select(sc => loop.Point(sc)).ToList();
            int rot = -1;
            double bestCut = double.MaxValue;
            for (int rotation = 0; rotation < more; rotation++)
            {
                // Index of the added point after rotating; the second modulo keeps it
                // non-negative, because C#'s % keeps the sign of a negative left side.
                int iPinch = pinchAt < 0 ? -1 : ((pinchAt - rotation) % more + more) % more;
                if (iPinch >= 0)
                {
                    // These four indices are the corners of the two end pieces, so the added point
                    // must fall on a long side. With three corners, more is 4 and all four indices
                    // are barred, so no rotation is left and the planner fails.
                    if (iPinch == 0 || iPinch == half - 1 || iPinch == half || iPinch == more - 1) continue;
                }
                // Sums the straight distances of the inner rungs only, since the two ends are
                // boundary, not rungs. With more = 6 and half = 3 there is a single rung,
                // loops[rot+1] to loops[rot+4].
                double thisCut = 0;
                for (int i = 1; i <= half - 2; i++)
                    thisCut += (loops[(rotation + i) % more] -
                                loops[(rotation + more - 1 - i) % more]).Length;
                // Strict less-than keeps the earliest rotation when totals tie.
                if (thisCut < bestCut)
                {
                    bestCut = thisCut;
                    rot = rotation;
                }
            }
            if (rot < 0) return "no ladder for this loop";
            var v = Enumerable.Range(0, more)
                .Select(i => LoopVertex(loop, lay, at[(rot + i) % more], kinks)).ToList();
            // Boundary edges join each vertex to the next, and the last one back to the first.
            for (int i = 0; i < more; i++) lay.Boundary(loop, v[i], v[(i + 1) % more]);
            for (int i = 1; i <= half - 2; i++) lay.Inner(v[i], v[more - 1 - i]);
            for (int i = 0; i <= half - 2; i++)
            {
                // Each piece runs up one side from v[i] to v[i+1], then back down the other side
                // from v[more-2-i] to v[more-1-i].
                string re = lay.Face(v[i], v[i + 1], v[more - 2 - i], v[more - 1 - i]);
                if (re != null) return re;
            }
            lay.Words = (half - 1) + " pieces as a ladder";
            return null;
        }

        static string PlanAround(LoopData loop, Layout lay, List<double> corners, List<double> kinks)
        {
            int n = corners.Count;
            // A loop vertex at each corner, and one halfway along the loop to the next corner.
            int NearestWithoutLine(double s) => LoopVertex(loop, lay, s, kinks);
            int MidVertex(int k) => LoopVertex(loop, lay, loop.Wrap(corners[k] + loop.Wrap(corners[(k + 1) % n] - corners[k]) / 2), kinks);
            var eased = corners.Select(NearestWithoutLine).ToList();
            var mids = Enumerable.Range(0, n).Select(MidVertex).ToList();
            // The centre is the plain average of the loop's sample points, so densely sampled
            // stretches pull it toward themselves.
            Vec3 z = new Vec3(loop.S.Average(w => w.Point.X), loop.S.Average(w => w.Point.Y),
                              loop.S.Average(w => w.Point.Z));
            // The centre is one vertex shared by every piece.
            int m = lay.AddV(z, false, double.NaN);
            for (int i = 0; i < n; i++)
            {
                // Each corner reaches the next through its mid vertex, and every mid vertex gets a
                // spoke to the centre.
                lay.Boundary(loop, eased[i], mids[i]);
                lay.Boundary(loop, mids[i], eased[(i + 1) % n]);
                lay.Inner(mids[i], m);
            }
            for (int i = 0; i < n; i++)
            {
                // Piece i is corner i, the mid after it, the centre and the mid before it. With n
                // = 3, piece 0 is eased[0], mids[0], m, mids[2].
                string re = lay.Face(eased[i], mids[i], m, mids[(i - 1 + n) % n]);
                if (re != null) return re;
            }
            lay.Words = n + " pieces around a centre";
            return null;
        }

        static string PlanRound(LoopData loop, Layout lay, List<double> corners, List<double> kinks)
        {
            double L = loop.Length;
            // Min is the reach within which two stations count as one; the inner corners sit a
            // share (1 - Lambda)/2 of the way from the centre to their boundary vertex.
            const double Min = 1e-6, Lambda = 0.2;
            double QuarterSpot(int k) => corners[0] + L * k / 4;
            int RoundVertex(double s) => LoopVertex(loop, lay, s, kinks);
            var at = new List<double>();
            // With no corners the spots are at quarter lengths; for L = 40 they are 0, 10, 20 and
            // 30.
            if (corners.Count == 0)
                at.AddRange(new[] { 0.0, L / 4, L / 2, 3 * L / 4 });
            else if (corners.Count == 1)
            {
                at.AddRange(Enumerable.Range(0, 4).Select(QuarterSpot));
            }
            else
            {
                // Only the first two corners are used. Spots go at each of them and halfway along
                // both arcs between them: lo = 5 and hi = 15 on L = 40 give 5, 10, 15 and 30.
                double lo = corners[0], hi = corners[1];
                double gap = hi - lo, rest = L - gap;
                at.AddRange(new[] { lo, loop.Wrap(lo + gap / 2), hi, loop.Wrap(hi + rest / 2) });
            }
            // A spot that is not a corner moves to a kink nearby, if no other spot is there.
            foreach (int i in Enumerable.Range(0, at.Count))
            {
                if (corners.Any(NearCorner)) continue;
                // The kink search radius is an eighth of the loop length.
                double kk = KinkNear(loop, kinks, at[i], L / 8);
                if (!double.IsNaN(kk) && !at.Any(NearKink))
                    at[i] = kk;
                bool NearCorner(double c) => Math.Abs(loop.Wrap(at[i] - c + L / 2) - L / 2) < Min;
                bool NearKink(double a) => a != at[i] && Math.Abs(loop.Wrap(a - kk + L / 2) - L / 2) < Min / 2;
            }
            // Wrapping and sorting put the four spots in loop order, so v[i] to v[i+1] follows the
            // loop.
            at = at.Select(loop.Wrap).OrderBy(a => a).ToList();
            var v = at.Select(RoundVertex).ToList();
            var centre = new Vec3(loop.S.Average(w => w.Point.X), loop.S.Average(w => w.Point.Y),
                                  loop.S.Average(w => w.Point.Z));
            // Every branch above yields exactly four spots, so v and corner each hold four entries
            // and the indices mod 4 below hold.
            int InnerCorner(int vi) => lay.AddV(centre + (lay.V[vi].P - centre) * ((1 - Lambda) / 2), false, double.NaN);
            var corner = v.Select(InnerCorner).ToList();
            for (int i = 0; i < 4; i++)
            {
                lay.Boundary(loop, v[i], v[(i + 1) % 4]);
                lay.Inner(v[i], corner[i]);
                lay.Inner(corner[i], corner[(i + 1) % 4]);
            }
            for (int i = 0; i < 4; i++)
            {
                // Ring piece i lies between outer v[i], v[i+1] and their inner corners; the middle
                // piece comes last, after its edges were added above.
                string re = lay.Face(v[i], v[(i + 1) % 4], corner[(i + 1) % 4], corner[i]);
                if (re != null) return re;
            }
            string fin = lay.Face(corner[0], corner[1], corner[2], corner[3]);
            if (fin != null) return fin;
            lay.Words = "a middle piece and four around it";
            return null;
        }

        // A grid over the four sides: cuts across from the curves, and from the dips and
        // kinks on the sides, one way or the other but with curves never both ways.
        private static string PlanFour(LoopData loop, AfsLookResult look, IList<AfsConstraint> curves,
                                Layout lay, List<double> corners, List<double> kinks)
        {
            // 1. Cuts across.
            var grid = new List<Cut>[] { new List<Cut>(), new List<Cut>() };
            // Dip positions on the loop; usedDips records which ones a curve has already claimed.
            double DipAt(AfsJoin j) => loop.JoinAt[j.After];
            var dipsAt = look.Dips.Select(DipAt).ToList();
            var usedDips = new HashSet<int>();
            bool DipUnused(int d) => !usedDips.Contains(d);
            (double, bool) AsDip(int d) => (dipsAt[d], true);
            // Side i runs from corners[i] to corners[i + 1] round the loop.
            double SideLength(int side) => loop.Wrap(corners[(side + 1) % 4] - corners[side]);
            // The side holding station s, with the fraction along it; -1 without four corners.
            int SideOf(double s, out double frac)
            {
                frac = 0;
                if (corners.Count != 4) return -1;
                for (int i = 0; i < 4; i++)
                {
                    double len = SideLength(i), d = loop.Wrap(s - corners[i]);
                    if (len <= 0 || d > len + 1e-9) continue;
                    frac = Math.Min(1, d / len);
                    return i;
                }
                return -1;
            }
            int CornerVertex(int i) => LoopVertex(loop, lay, corners[i], kinks);
            // A cut's end on the loop; a kink end is marked as a kink of the network.
            int CutVertex(double s, bool kink)
            {
                int v = LoopVertex(loop, lay, s, kinks);
                if (kink && !lay.SeamVerts.Contains(v) && lay.Kinks.Add(v)) lay.KinksUsed++;
                return v;
            }
            void grid_bound(int a, int b) => lay.Boundary(loop, a, b);
            // Piece j of n of a cut, from vertex a to vertex b: its share of the cut's curve, if
            // it has one, else a free inner edge; its dips at the cut's ends.
            void grid_seam(int a, int b, Cut c, int j, int n)
            {
                var e = lay.E[lay.Inner(a, b)];
                e.Across = c.Across;
                if (c.Curve != null) e.Path = SubPath(c.Curve, (double)j / n, (double)(j + 1) / n);
                if (j == 0 && c.DipA) { if (e.A == a) e.DipA = true; else e.DipB = true; }
                if (j == n - 1 && c.DipB) { if (e.B == b) e.DipB = true; else e.DipA = true; }
            }
            if (curves != null)
                for (int c = 0; c < curves.Count; c++)
                {
                    var pts = curves[c].Points;
                    if (pts == null || pts.Count < 2)
                        return "'" + curves[c].Name +
                               "' is a point (the network core takes curves from side to side only, for now)";
                    // Both ends must lie within 1e-4 of the loop.
                    double a = Nearest(loop, pts[0], out double da), b = Nearest(loop, pts[pts.Count - 1], out double db);
                    if (da > 1e-4 || db > 1e-4)
                        return "'" + curves[c].Name + "' does not run from the boundary to the boundary";
                    // Curves must join a side to the opposite one, that is side sa to (sa + 2) %
                    // 4; a negative side means the end is not on any side.
                    int sa = SideOf(a, out double fa), sb = SideOf(b, out double fb);
                    if (sa < 0 || sb < 0 || (sa + 2) % 4 != sb)
                        return "'" + curves[c].Name + "' does not run from a side to the opposite one";
                    var curve = pts.ToList();
                    // Orients every curve to start on side 0 or 1, so grid[0] and grid[1] hold the
                    // two directions; a curve from side 3 to side 1 is reversed and stored in
                    // grid[1].
                    if (sa > 1) { (sa, sb) = (sb, sa); (fa, fb) = (fb, fa); (a, b) = (b, a); curve.Reverse(); }
                    var cut = new Cut { Fa = fa, Fb = fb, Sa = a, Sb = b, Curve = curve,
                                        Across = AfsProfiles.Splits(curves[c].Profile)
                                            ? AfsProfiles.Across(curves[c].Profile) : AfsContinuity.G1 };
                    // A curve that ends on a dip takes that dip.
                    for (int d = 0; d < dipsAt.Count; d++)
                    {
                        // Adding half the loop, wrapping, then subtracting half gives a circular
                        // difference, so a dip and a curve end on either side of the loop's start
                        // still match.
                        if (Math.Abs(loop.Wrap(dipsAt[d] - a + loop.Length / 2) - loop.Length / 2) < 1e-4)
                        { cut.DipA = true; usedDips.Add(d); }
                        if (Math.Abs(loop.Wrap(dipsAt[d] - b + loop.Length / 2) - loop.Length / 2) < 1e-4)
                        { cut.DipB = true; usedDips.Add(d); }
                    }
                    grid[sa].Add(cut);
                }
            // The dips no curve took, then the kinks.
            foreach (var (at, dip) in
                Enumerable.Range(0, dipsAt.Count).Where(DipUnused).Select(AsDip)
                .Concat(kinks.Select(k => (k, false))).ToList())
            {
                int si = SideOf(at, out double f0);
                if (si < 0)
                {
                    // A kink off the sides is skipped, but a dip there fails the plan.
                    if (!dip) continue;
                    return "a dip off the sides";
                }
                // Kinks within 1e-6 of a side's end sit on a corner and make no cut; dips always
                // cut.
                if (dip || (f0 >= 1e-6 && f0 <= 0.999999))
                {
                    int si2 = si % 2;
                    // Sides 2 and 3 run the other way round, so their fraction is flipped. A dip
                    // at 0.3 along side 2 becomes a cut at 0.7 in grid[0], ending on side 0.
                    double fa2 = si < 2 ? f0 : 1.0 - f0;
                    int si3 = (si + 2) % 4;
                    // A cut already at this spot takes the end if that end is still free.
                    var here = grid[si2].FirstOrDefault(c => c.Curve == null && Math.Abs(c.Fa - fa2) < CutMerge);
                    if (here != null)
                    {
                        if (si < 2 && !here.DipA && !here.KinkA) { here.DipA = dip; here.KinkA = !dip; here.Sa = at; continue; }
                        if (si >= 2 && !here.DipB && !here.KinkB) { here.DipB = dip; here.KinkB = !dip; here.Sb = at; continue; }
                        // When that end is already taken, a kink is dropped, but a dip falls
                        // through and adds a cut of its own beside it.
                        if (!dip) continue;
                    }
                    // The far end is placed at the matching fraction along the opposite side,
                    // measured from that side's corner.
                    double sb0 = corners[si3] + (1 - fa2) * SideLength(si3);
                    var cd = new Cut
                    {
                        Fa = fa2, Fb = 1.0 - fa2, Sa = si < 2 ? at : corners[si2] + fa2 * SideLength(si2),
                        Sb = si < 2 ? sb0 : at,
                    };
                    if (si < 2) { cd.DipA = dip; cd.KinkA = !dip; } else { cd.DipB = dip; cd.KinkB = !dip; }
                    grid[si2].Add(cd);
                }
            }
            // Cuts in both directions are allowed only while none of them follows a curve.
            if (grid[0].Count > 0 && grid[1].Count > 0)
            {
                if (grid.Any(cl => cl.Any(c => c.Curve != null)))
                    return "curves across both ways (the network core does not cross curves yet)";
            }

            for (int k = 0; k < 2; k++)
            {
                // Fb runs round the opposite side the other way, so cuts that do not cross have Fb
                // falling as Fa rises. (0.3, 0.7) and (0.6, 0.4) pass; (0.3, 0.4) and (0.6, 0.7)
                // cross.
                grid[k] = grid[k].OrderBy(c => c.Fa).ToList();
                for (int j = 1; j < grid[k].Count; j++)
                    if (grid[k][j].Fb > grid[k][j - 1].Fb + 1e-9)
                        return "curves across that cross each other";
            }

            // 2. Vertices.
            int an = grid[0].Count + 1, bn = grid[1].Count + 1;
            // vg holds grid node vertices, with a counting cells along sides 0/2 and b along sides
            // 1/3; -1 marks a node not yet set.
            var vg = new int[an + 1, bn + 1];
            for (int ai = 0; ai <= an; ai++)
                for (int bi = 0; bi <= bn; bi++)
                    vg[ai, bi] = -1;
            // Corners go round as (0,0), (an,0), (an,bn), (0,bn), so grid[0] cuts run from row b =
            // 0 to row b = bn, and grid[1] cuts from column an to column 0.
            vg[0, 0] = CornerVertex(0);
            vg[an, 0] = CornerVertex(1);
            vg[an, bn] = CornerVertex(2);
            vg[0, bn] = CornerVertex(3);
            for (int a = 1; a < an; a++)
            {
                var ct = grid[0][a - 1];
                vg[a, 0] = CutVertex(ct.Sa, ct.KinkA);
                vg[a, bn] = CutVertex(ct.Sb, ct.KinkB);
            }
            for (int b = 1; b < bn; b++)
            {
                var ct = grid[1][b - 1];
                vg[an, b] = CutVertex(ct.Sa, ct.KinkA);
                vg[0, b] = CutVertex(ct.Sb, ct.KinkB);
            }
            for (int a = 1; a < an; a++)
                for (int b = 1; b < bn; b++)
                {
                    // An inner node is the midpoint of two straight interpolations, along its
                    // a-cut and along its b-cut. With an = bn = 2, node (1,1) is the average of
                    // the midpoints of both middle cuts, whatever path the cut curves take.
                    var p = lay.V[vg[a, 0]].P + (lay.V[vg[a, bn]].P - lay.V[vg[a, 0]].P) * ((double)b / bn);
                    var q = lay.V[vg[0, b]].P + (lay.V[vg[an, b]].P - lay.V[vg[0, b]].P) * ((double)a / an);
                    vg[a, b] = lay.AddV((p + q) * 0.5, false, double.NaN);
                }
            // 3. Edges.
            for (int a = 0; a < an; a++) { grid_bound(vg[a, 0], vg[a + 1, 0]); grid_bound(vg[a + 1, bn], vg[a, bn]); }
            for (int b = 0; b < bn; b++) { grid_bound(vg[an, b], vg[an, b + 1]); grid_bound(vg[0, b + 1], vg[0, b]); }
            for (int a = 1; a < an; a++)
                for (int b = 0; b < bn; b++)
                    grid_seam(vg[a, b], vg[a, b + 1], grid[0][a - 1], b, bn);
            // b-cuts are walked from column an downward with the step counted from there, since
            // their Sa end lies on side 1.
            for (int b = 1; b < bn; b++)
                for (int a = an; a > 0; a--)
                    grid_seam(vg[a, b], vg[a - 1, b], grid[1][b - 1], an - a, an);
            // 4. Faces.
            for (int a = 0; a < an; a++)
                for (int b = 0; b < bn; b++)
                {
                    // Quad corners turn in the same order as the boundary walk. Each side's edge
                    // is found in either direction, Rev marks an edge stored the other way, and
                    // the edge records this face's index and slot.
                    var q = new Quad();
                    q.V[0] = vg[a, b]; q.V[1] = vg[a + 1, b]; q.V[2] = vg[a + 1, b + 1]; q.V[3] = vg[a, b + 1];
                    for (int i = 0; i < 4; i++)
                    {
                        int u = q.V[i], w = q.V[(i + 1) % 4];
                        int ei = lay.E.FindIndex(x => (x.A == u && x.B == w) || (x.A == w && x.B == u));
                        if (ei < 0) return "internal: a piece's side has no edge";
                        q.E[i] = ei;
                        q.Rev[i] = lay.E[ei].A != u;
                        lay.E[ei].Faces.Add((lay.F.Count, i));
                    }
                    lay.F.Add(q);
                }
            // 5. Words.
            int dips = grid.Sum(cl => cl.Count(c => c.DipA || c.DipB));
            // With an = 3 and bn = 1 this gives "3 pieces in a row".
            lay.Words = lay.F.Count == 1 ? "one piece"
                      : (bn == 1 || an == 1) ? lay.F.Count + " pieces in a row"
                      : lay.F.Count + " pieces in a " + an + " × " + bn + " grid";
            if (dips > 0) lay.Words += ", creasing from " + dips + " dip(s)";
            return null;
        }

        static string PlanTwo(LoopData loop, IList<AfsConstraint> curves, Layout lay,
                      List<double> corners, List<double> kinks)
        {
            double c0 = corners[0], c1 = corners[1];
            // half is the arc from c0 forward to c1; curve ends are classed by FromStart against
            // it, and each curve must have one end in each class.
            double half = loop.Wrap(c1 - c0);
            double FromStart(double s) => loop.Wrap(s - c0);
            double ByStart((double A, double B, List<Vec3> P, AfsContinuity W) x) => FromStart(x.A);
            // A loop vertex halfway along the loop from a to b.
            int Between(double a, double b) => LoopVertex(loop, lay, loop.Wrap(a + loop.Wrap(b - a) / 2), kinks);
            Vec3 Middle(int[] vs) => vs.Aggregate(new Vec3(0, 0, 0), (s, v) => s + lay.V[v].P) * (1.0 / vs.Length);
            // Each curve's two ends, as positions round the loop with its path
            // between them pointing that way round.
            var all = new List<(double A, double B, List<Vec3> P, AfsContinuity W)>();
            foreach (var c in curves)
            {
                var pts = c.Points;
                if (pts == null || pts.Count < 2)
                    return "'" + c.Name + "' is a point (the network core takes curves from side to side only, for now)";
                double a = Nearest(loop, pts[0], out double da), b = Nearest(loop, pts[pts.Count - 1], out double db);
                if (da > 1e-4 || db > 1e-4) return "'" + c.Name + "' does not run from the boundary to the boundary";
                bool inA = FromStart(a) < half, inB = FromStart(b) < half;
                if (inA == inB) return "'" + c.Name + "' does not run from one side of the two corners to the other";
                var path = pts.ToList();
                if (!inA) { (a, b) = (b, a); path.Reverse(); }
                // Ends closer than 1e-4 of the loop length to either corner are refused.
                double gap = 1e-4 * loop.Length;
                if (FromStart(a) < gap || FromStart(a) > half - gap || FromStart(b) < half + gap || FromStart(b) > loop.Length - gap)
                    return "'" + c.Name + "' ends at a corner";
                all.Add((a, b, path, AfsProfiles.Splits(c.Profile)
                            ? AfsProfiles.Across(c.Profile) : AfsContinuity.G1));
            }
            // Sorted by start, the B ends must strictly fall, or two curves cross.
            all = all.OrderBy(ByStart).ToList();
            for (int i = 1; i < all.Count; i++)
                if (FromStart(all[i].B) >= FromStart(all[i - 1].B))
                    return "curves across that cross each other";
            int n = all.Count;
            var vA = new int[n]; var vB = new int[n]; var vC = new int[n];
            int p0 = lay.AddV(loop.Point(c0), true, c0);
            int p1 = lay.AddV(loop.Point(c1), true, c1);
            for (int i = 0; i < n; i++)
            {
                vA[i] = LoopVertex(loop, lay, all[i].A, kinks);
                vB[i] = LoopVertex(loop, lay, all[i].B, kinks);
                // Each curve is split at its middle into two edges that keep its path and
                // continuity, meeting at vertex vC.
                var (half1, half2, mid) = SplitAtMiddle(all[i].P);
                vC[i] = lay.AddV(mid, true, double.NaN);
                AfsContinuity t = all[i].W;
                lay.EdgeOf(vA[i], vC[i], () => new Edge { Path = half1, Across = t });
                lay.EdgeOf(vC[i], vB[i], () => new Edge { Path = half2, Across = t });
            }
            // Three pieces at each corner and a strip in each gap.
            int y1 = Between(c0, all[0].A), y2 = Between(all[0].B, c0);
            int r1 = lay.AddV(Middle(new[] { p0, y1, vA[0], vC[0], vB[0], y2 }), false, double.NaN);
            lay.Boundary(loop, p0, y1); lay.Boundary(loop, y1, vA[0]);
            lay.Boundary(loop, vB[0], y2); lay.Boundary(loop, y2, p0);
            lay.Inner(y1, r1); lay.Inner(vC[0], r1); lay.Inner(y2, r1);
            string e;
            if ((e = lay.Face(p0, y1, r1, y2)) != null) return e;
            if ((e = lay.Face(vA[0], vC[0], r1, y1)) != null) return e;
            if ((e = lay.Face(vB[0], y2, r1, vC[0])) != null) return e;
            // Each gap between neighbouring curves gets two pieces, split along the line through
            // the curve midpoints.
            for (int i = 1; i < n; i++)
            {
                lay.Boundary(loop, vA[i - 1], vA[i]);
                lay.Boundary(loop, vB[i], vB[i - 1]);
                lay.Inner(vC[i - 1], vC[i]);
                if ((e = lay.Face(vA[i - 1], vA[i], vC[i], vC[i - 1])) != null) return e;
                if ((e = lay.Face(vC[i - 1], vC[i], vB[i], vB[i - 1])) != null) return e;
                // Takes the last two entries of lay.F as this strip's pair, relying on each
                // successful Face adding one piece.
                lay.Strips.Add((lay.F.Count - 2, lay.F.Count - 1));
            }
            int w1 = Between(all[n - 1].A, c1), w2 = Between(c1, all[n - 1].B);
            int r2 = lay.AddV(Middle(new[] { p1, w1, vA[n - 1], vC[n - 1], vB[n - 1], w2 }), false, double.NaN);
            lay.Boundary(loop, vA[n - 1], w1); lay.Boundary(loop, w1, p1);
            lay.Boundary(loop, p1, w2); lay.Boundary(loop, w2, vB[n - 1]);
            lay.Inner(w1, r2); lay.Inner(vC[n - 1], r2); lay.Inner(w2, r2);
            if ((e = lay.Face(p1, w2, r2, w1)) != null) return e;
            if ((e = lay.Face(vA[n - 1], w1, r2, vC[n - 1])) != null) return e;
            if ((e = lay.Face(vB[n - 1], vC[n - 1], r2, w2)) != null) return e;
            lay.TwoSided = true;
            // With three curves this reads "10 pieces: … and 2 strip(s) between 3 curves": six end
            // pieces plus two per gap.
            lay.Words = lay.F.Count + " pieces: a three-cornered end at each corner and " +
                        (n - 1) + " strip(s) between " + n + " curves";
            return null;
        }

        /// <summary>The part of a polyline between two fractions of its length.</summary>
        static List<Vec3> SubPath(List<Vec3> path, double f0, double f1)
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

        static double Nearest(LoopData loop, Vec3 p, out double dist, ref int hint)
        {
            int cnt = loop.S.Count;
            // The fast path needs a hint from an earlier call and more than 16 samples. Its
            // window, from hint-3 to hint+8, is clamped to the sample range, not wrapped.
            if (NearestHint && hint >= 0 && cnt > 16)
            {
                int lo = Math.Max(0, hint - 3), hi2 = Math.Min(cnt - 1, hint + 8);
                double best = double.MaxValue, bestArc = 0;
                int bestI = -1;
                for (int i = lo; i <= hi2; i++)
                {
                    Vec3 a = loop.S[i].Point, d = loop.S[(i + 1) % cnt].Point - a;
                    double dd = d.Dot(d);
                    // Projects p onto the segment with t clamped to [0,1]; a zero-length segment
                    // uses its start point.
                    double t = dd > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(d) / dd)) : 0;
                    double df = (a + d * t - p).Length;
                    if (df < best)
                    {
                        best = df;
                        bestI = i;
                        // The last segment ends at loop.Length, so its arc reaches the loop's
                        // close.
                        double nx = i + 1 < cnt ? loop.Arc[i + 1] : loop.Length;
                        bestArc = loop.Arc[i] + (nx - loop.Arc[i]) * t;
                    }
                }
                // The window result is kept only for an exact hit strictly inside the window; a
                // best at the window's edge might have a nearer segment just outside, so the full
                // search runs instead.
                if (best <= 1e-12 && bestI > lo && bestI < hi2)
                {
                    hint = bestI;
                    dist = best;
                    return loop.Wrap(bestArc);
                }
            }
            // The full search also refreshes hint for the next call.
            return NearestIn(loop, p, out dist, out hint);
        }
        static double Nearest(LoopData loop, Vec3 p, out double dist)
        { int t; return NearestIn(loop, p, out dist, out t); }

        static (int Span, double[,] Values) Basis(double[] knots, int n, double t, int nd = 0)
        {
            // Returns the span less P together with BasisDerivs' table up to nd derivatives at t.
            int first = BsplineLsq.Span(knots, n, P, t);
            return (first - P, BsplineLsq.BasisDerivs(knots, first, P, t, nd));
        }

        static double NearestIn(LoopData loop, Vec3 p, out double dist, out int at)
        {
            double best = double.MaxValue; double bestArc = 0; int bestI = -1;
            // Checks every segment, including the closing one from the last sample back to the
            // first; strict less-than keeps the first of equal distances. On an empty loop dist
            // stays MaxValue and at stays -1.
            for (int i = 0; i < loop.S.Count; i++)
            {
                Vec3 a = loop.S[i].Point, b = loop.S[(i + 1) % loop.S.Count].Point;
                Vec3 d = b - a;
                double dd = d.Dot(d);
                double t = dd > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(d) / dd)) : 0;
                double dist2 = (a + d * t - p).Length;
                if (dist2 < best)
                {
                    best = dist2;
                    bestI = i;
                    double nx = i + 1 < loop.S.Count ? loop.Arc[i + 1] : loop.Length;
                    bestArc = loop.Arc[i] + (nx - loop.Arc[i]) * t;
                }
            }
            dist = best;
            at = bestI;
            return loop.Wrap(bestArc);
        }
    }
}
