using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    // A draft tool's volume as one SOLIDWORKS solid: a wall between the bottom and top outlines
    // (one surface round the whole loop, one under each half, or one per run along the loop),
    // a flat end at each outline, sewn into one watertight solid.
    internal static class DraftBody
    {
        // The turn, in degrees, above which a loop point counts as a corner.
        internal const double CornerDeg = 25;

        // The loop's runs: first point, steps round the loop, and whether the run is a straight
        // stretch (flat) or a curving one. Null where the loop does not split into two or more runs.
        static List<(int from, int steps, bool flat)> Pieces(Vec3[] bottom, Vec3[] top)
        {
            List<(int from, int steps, bool flat)> pieces;
            int count;
            int m = bottom.Length;
            double cosCorner = Math.Cos(CornerDeg * Math.PI / 180);
            // Whether the bottom loop turns by more than CornerDeg at point o.
            bool Corner(int o)
            {
                // Indices are wrapped twice so that o - 1 below zero comes back to the loop's end;
                // with m = 6, o = 0 gives point 5 as the one before.
                Vec3 inn = bottom[((o % m) + m) % m] - bottom[(((o - 1) % m) + m) % m], outn = bottom[(o + 1) % m] - bottom[((o % m) + m) % m];
                double a = inn.Length, b = outn.Length;
                // A zero-length step on either side has no direction, so it never counts as a
                // corner.
                return a > 1e-12 && b > 1e-12 && inn.Dot(outn) / (a * b) < cosCorner;
            }
            // Whether a..a+steps round a loop (both loops) is one straight stretch.
            bool Straight(int a, int steps)
            {
                foreach (var loop in new[] { bottom, top })
                {
                    Vec3 q0 = loop[a % m];
                    double len = (loop[(a + steps) % m] - q0).Length;
                    // A run whose ends meet has no direction to measure against, so it is never
                    // straight.
                    if (len < 1e-9) return false;
                    Vec3 d = (loop[(a + steps) % m] - q0) * (1 / len);
                    for (int i = 1; i < steps; i++)
                    {
                        Vec3 e = loop[(a + i) % m] - q0;
                        // The offset of each inner point from the chord through the run's ends
                        // must stay under 1e-7 on both loops.
                        if ((e - d * e.Dot(d)).Length > 1e-7) return false;
                    }
                }
                return true;
            }
            // Whether a flat piece continues the flat piece before it without a corner between them.
            bool RunsOn(int @as)
            {
                // Piece indices wrap, so piece 0 is compared with the last piece.
                return pieces[(@as - 1 + count) % count].flat && pieces[@as].flat && !Corner(pieces[@as].from);
            }

            // Start at a corner; failing that, at the first point where the loop is not straight.
            int start = -1;
            for (int k = 0; k < m && start < 0; k++)
                if (Corner(k)) start = k;
            for (int k = 0; k < m && start < 0; k++)
                if (!Straight((k - 1 + m) % m, 2)) start = k;
            // A loop with no corner and no bend is treated as one piece.
            if (start < 0) return null;

            // From there round, a straight run as far as it goes; single curving steps join the
            // curving piece before them unless a corner separates them.
            pieces = new List<(int from, int steps, bool flat)>();
            for (int i = 0; i < m;)
            {
                int k = (start + i) % m;
                int steps = 1;
                while (i + steps < m && Straight(k, steps + 1)) steps++;
                // A single step is still flat when it is at least 0.0005 long and both its ends
                // are corners, so a short edge between two corners keeps its own face.
                bool flat = steps >= 2 || ((bottom[(k + 1) % m] - bottom[k]).Length >= 0.0005 && Corner(k) && Corner(k + 1));
                if (!flat && pieces.Count > 0 && !pieces[pieces.Count - 1].flat && !Corner(k))
                    pieces[pieces.Count - 1] = (pieces[pieces.Count - 1].from, pieces[pieces.Count - 1].steps + steps, false);
                else pieces.Add((k, steps, flat));
                i += steps;
            }
            // A curving piece split by the start point is joined back into one.
            if (pieces.Count > 2 && !pieces[0].flat && !pieces[pieces.Count - 1].flat && !Corner(start))
            {
                // The last piece comes first in the loop, so the joined piece starts at its point
                // and takes both step counts.
                pieces[0] = (pieces[pieces.Count - 1].from, pieces[pieces.Count - 1].steps + pieces[0].steps, false);
                pieces.RemoveAt(pieces.Count - 1);
            }

            // Flat pieces that run on from one another without a corner are joined, starting at
            // one that does not run on.
            count = pieces.Count;
            if (count >= 2)
            {
                int begin = -1;
                for (int o = 0; o < count && begin < 0; o++) if (!RunsOn(o)) begin = o;
                // Every flat piece runs on from the one before, so no place exists to start the
                // joining.
                if (begin < 0) return null;
                var joined = new List<(int from, int steps, bool flat)>();
                for (int o = 0; o < count; o++)
                {
                    int k = (begin + o) % count;
                    if (o > 0 && RunsOn(k))
                    {
                        // A joined entry is marked curving, so it is never joined again by RunsOn
                        // and gets a wall through all its points.
                        joined[joined.Count - 1] = (joined[joined.Count - 1].from, joined[joined.Count - 1].steps + pieces[k].steps, false);
                        continue;
                    }
                    joined.Add(pieces[k]);
                }
                pieces = joined;
            }
            // A single piece gives nothing the whole-loop form cannot, so it is refused here too.
            if (pieces.Count < 2) return null;
            return pieces;
        }

        /// <summary>
        /// Indexed 0 one wall, 1 two halves, 2 failed, 3 pieces; only the form 0 call counts
        /// failures.
        /// </summary>
        internal static readonly int[] Made = new int[4]; // tools made by form (one wall, two halves, failed, pieces)
        internal static bool InPieces = true; // whether Make may try the pieces form

        public static SolidWorks.Interop.sldworks.Body2 Make(SolidWorks.Interop.sldworks.Modeler modeler,
            DraftTool.Loops loops, Vec3 pull, out string why,
            int form = 0 /* 0 whatever the outline allows · 1 one wall under one loop · 2 one wall under each half · 3 one wall per run */)
        {
            why = null;
            if (form == 0)
            {
                // The pieces form is tried first; each later try overwrites why, so only the last
                // failure's reason is returned.
                var ring = InPieces ? Make(modeler, loops, pull, out why, 3) : null;
                if (ring == null) ring = Make(modeler, loops, pull, out why, 1) ?? Make(modeler, loops, pull, out why, 2);
                if (ring == null) Made[2]++;
                return ring;
            }
            try
            {
                int m = loops.Bottom.Length;
                var pull_ = pull.Normalized();
                // A normal shorter than 0.5 is taken as unset and the pull direction is used for
                // the end planes.
                var planeNormal = loops.Normal.Length > 0.5 ? loops.Normal : pull_;
                var bottom = loops.Bottom;
                var top = loops.Top;
                // The loops must wind the same way round the pull; reverse them if they do not.
                Vec3 area = default;
                // Twice the signed area of the bottom loop, as a vector; its sign along the pull
                // gives the winding.
                for (int i = 0; i < m; i++) area = area + (bottom[i] - bottom[0]).Cross(bottom[(i + 1) % m] - bottom[0]);
                if (area.Dot(pull_) < 0)
                {
                    // Both loops are reversed together so point i of the bottom still pairs with
                    // point i of the top.
                    bottom = bottom.Reverse().ToArray();
                    top = top.Reverse().ToArray();
                }
                // Points 0 and 1 must differ or the end planes get no x axis.
                var xAxis = (bottom[1] - bottom[0]).Normalized();

                // Surfaces are kept referenced until the body is sewn, so the COM objects stay
                // alive while in use.
                var keep = new List<object>();

                // The wall's faces, each as a bottom run and a top run; each run ends on the next
                // one's first point, as the outline is a loop.
                var faces = new List<(Vec3[] at, Vec3[] to)>();
                if (form == 3) // the runs along the loop (Pieces)
                {
                    var pieces = Pieces(bottom, top);
                    if (pieces == null) { why = "its outline is one piece (no straight stretch, no corner)"; return null; }
                    Vec3[] Wall(Vec3[] loop, int from, int steps, bool flat)
                    {
                        // A straight run becomes four evenly spaced points, the fewest the wall
                        // grid takes, whatever its step count.
                        if (flat) return Enumerable.Range(0, 4).Select(k => loop[from % m] + (loop[(from + steps) % m] - loop[from % m]) * (k / 3.0)).ToArray();
                        var pts = Enumerable.Range(0, steps + 1).Select(k => loop[(from + k) % m]).ToList();
                        while (pts.Count < 4) pts = pts.SelectMany((p, k) => k + 1 < pts.Count ? new[] { p, (p + pts[k + 1]) * 0.5 } : new[] { p }).ToList();
                        return pts.ToArray();
                    }
                    foreach (var (from, steps, flat) in pieces) faces.Add((Wall(bottom, from, steps, flat), Wall(top, from, steps, flat)));
                }
                else foreach (var (from, to) in form == 1 ? new[] { (from: 0, to: m) } : new[] { (from: 0, to: m / 2), (from: m / 2, to: m) })
                        faces.Add((Enumerable.Range(from, to - from + 1).Select(i => bottom[i % m]).ToArray(), Enumerable.Range(from, to - from + 1).Select(i => top[i % m]).ToArray()));
                var sheets = new List<SolidWorks.Interop.sldworks.Body2>();
                var section1 = new List<SolidWorks.Interop.sldworks.Curve>();
                var section2 = new List<SolidWorks.Interop.sldworks.Curve>();
                foreach (var (run1, run2) in faces)
                {
                    int n = run1.Length;
                    if (n < 4) { why = "its outline has too few points for a wall"; return null; }
                    // A ruled grid: four rows from the bottom run to the top run, a third apart.
                    var points = new double[n, 4, 3];
                    double[] bounds1 = new double[n * 3], bounds2 = new double[n * 3];
                    // Rows at 0, 1/3, 2/3 and 1 of the way from bottom to top make the wall ruled
                    // between the two runs.
                    for (int i = 0; i < n; i++) for (int c = 0; c < 4; c++) { var p = run1[i] + (run2[i] - run1[i]) * (c / 3.0); points[i, c, 0] = p.X; points[i, c, 1] = p.Y; points[i, c, 2] = p.Z; }
                    for (int i = 0; i < n; i++) { bounds1[3 * i] = run1[i].X; bounds1[3 * i + 1] = run1[i].Y; bounds1[3 * i + 2] = run1[i].Z; bounds2[3 * i] = run2[i].X; bounds2[3 * i + 1] = run2[i].Y; bounds2[3 * i + 2] = run2[i].Z; }
                    var wall = DisplaceWriter.Create(modeler, points);
                    if (wall == null) { why = "SOLIDWORKS made no wall surface"; return null; }
                    keep.Add(wall);
                    var sheet = modeler.CreateSheetFromSurface(wall, new double[] { 0, 1, 0, 1 }) as SolidWorks.Interop.sldworks.Body2;
                    if (sheet == null) { why = "SOLIDWORKS made no sheet of the wall"; return null; }
                    sheets.Add(sheet);
                    // The end faces' edges: curves through the runs' points.
                    section1.Add(GeoBuilder.Curve3(modeler, bounds1));
                    section2.Add(GeoBuilder.Curve3(modeler, bounds2));
                }
                if (section1.Concat(section2).Any(c => c == null)) { why = "SOLIDWORKS made no curve of the outline"; return null; }

                var end1 = EndSheet(bottom[0], section1);
                var end2 = EndSheet(top[0], section2);
                if (end1 == null || end2 == null) { why = "SOLIDWORKS made no flat end of the tool"; return null; }
                sheets.Add(end1); sheets.Add(end2);

                // Sew the wall and the ends into one solid.
                int nError = 0;
                var tool = modeler.CreateBodiesFromSheets2(sheets.ToArray(), 0, 1e-6, ref nError) as object[];
                var tools = tool?.Cast<SolidWorks.Interop.sldworks.Body2>().ToList();
                if (tools == null || tools.Count != 1 || tools[0].GetType() != (int)swBodyType_e.swSolidBody)
                { why = $"its wall and ends did not sew into a solid ({(tools != null ? tools.Count + " bod(ies)" : "nothing")}, error {nError})"; return null; }
                var body = tools[0];
                // A non-zero Check2 result means the solid has faults and is refused.
                if (body.Check2() != 0) { why = "the sewn tool has faults"; return null; }
                // The solid's volume must be near the mean of the end areas times the height.
                double v = BodyWriter.Volume(body), v0 = (loops.BottomArea + loops.TopArea) / 2 * loops.Height;
                // Anything outside half to twice v0 is refused; the model works in metres, so 1e9
                // gives mm³.
                if (!(v > 0.5 * v0 && v < 2 * v0)) { why = $"the sewn tool's volume is {v * 1e9:0.###} mm³, not about {v0 * 1e9:0.###}"; return null; }
                // Form 3 counts in slot 3; forms 1 and 2 in slots 0 and 1.
                Made[form == 3 ? 3 : form - 1]++;
                return body;

                // A flat sheet through an outline's first point, trimmed by the outline's curves.
                SolidWorks.Interop.sldworks.Body2 EndSheet(Vec3 at, List<SolidWorks.Interop.sldworks.Curve> curves)
                {
                    var surface = modeler.CreatePlanarSurface2(new double[] { at.X, at.Y, at.Z }, new double[] { planeNormal.X, planeNormal.Y, planeNormal.Z }, new double[] { xAxis.X, xAxis.Y, xAxis.Z }) as SolidWorks.Interop.sldworks.Surface;
                    if (surface == null) return null;
                    keep.Add(surface);
                    // The end is trimmed by the same run curves the wall edges follow, so their
                    // edges can sew.
                    return surface.CreateTrimmedSheet5(curves.ToArray(), false, 1e-5) as SolidWorks.Interop.sldworks.Body2;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex) { why = "SOLIDWORKS refused it (" + ex.Message + ")"; return null; }
        }
    }
}
