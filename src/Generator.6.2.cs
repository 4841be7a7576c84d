using System;
using System.Collections.Generic;
using System.Linq;
using Sw = SolidWorks.Interop.sldworks;
using Swc = SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>
        /// Imprint a curve lying on the faces, so that it splits them.
        ///
        /// The curve is split where it turns sharply into runs, and each run is split again where
        /// the surface under it turns through more than about twenty degrees. Every piece gets a
        /// thin ribbon laid through it, which is intersected with the surfaces of the face groups
        /// it passes, and the resulting curves are imprinted there. A closed outline wraps from
        /// its last run back to its first.
        ///
        /// A long run that imprints nothing is tried again as two halves.
        ///
        /// Returns the number of new faces made, 0 if none (<paramref name="why"/> then names the
        /// cause).
        /// </summary>
        private static int SplitLoop(Sw.Modeler modeler, SurfaceMapper mapper, Sw.Body2 body,
            List<(Sw.Surface S, List<Sw.Face2> F)> groups, Vec2[] loop, int tag, out string why,
            bool closed = true, bool extendStart = true, bool extendEnd = true, int variant = 0)
        {
            why = null;
            // Half the width of the ribbon laid through each run.
            double reach = variant switch { 2 => 0.0005, 1 => 0.002, _ => 0.001 };
            int n = loop.Length;
            if (!closed)
            {
                // Strip the points off the faces from either end
                int skipAt = 0, skipTo = loop.Length - 1;
                while (skipAt <= skipTo && mapper.Frame(loop[skipAt]) == null) skipAt++;
                while (skipTo >= skipAt && mapper.Frame(loop[skipTo]) == null) skipTo--;
                // One point or none left on the faces gives an empty curve, which the size check
                // below rejects.
                loop = skipTo > skipAt ? loop.Skip(skipAt).Take(skipTo - skipAt + 1).ToArray() : new Vec2[0];
                n = loop.Length;
            }
            // A closed outline needs three points to enclose anything; an open curve needs two.
            if (n < (closed ? 3 : 2)) { why = closed ? "an outline too small" : "a curve off the faces"; return 0; }
            var frames = new SurfaceFrame[n];
            for (int i = 0; i < n; i++)
            {
                var f = mapper.Frame(loop[i]);
                // Every remaining point must lie on the faces. Only an open curve's ends are
                // trimmed.
                if (f == null) { why = closed ? "its outline leaves the faces" : "the curve leaves the faces between its ends"; return 0; }
                frames[i] = f.Value;
            }

            // Corners: where the outline turns sharply.
            var corners = new List<int>();
            for (int i = closed ? 0 : 1; i < (closed ? n : n - 1); i++)
            {
                var a = loop[i] - loop[(i - 1 + n) % n];
                var b = loop[(i + 1) % n] - loop[i];
                // The atan2 of the cross and dot products gives the turn angle in (-π, π]. A turn
                // of more than 25 degrees either way counts as a corner.
                if (Math.Abs(Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y)) > 25 * Math.PI / 180) corners.Add(i);
            }

            // The outline's arc length up to each of its points; corners closer together than
            // one unit along it are merged.
            var arc = new double[n + 1];
            for (int i = 0; i < n; i++) arc[i + 1] = arc[i] + (loop[(i + 1) % n] - loop[i]).Length;
            for (int k = 1; k < corners.Count; k++)
                if (arc[corners[k]] - arc[corners[k - 1]] < 1.0) corners.RemoveAt(k--);
            // On a closed outline, the gap from the last corner round to the first is checked as
            // well.
            if (closed && corners.Count > 1 && arc[n] - arc[corners[corners.Count - 1]] + arc[corners[0]] < 1.0)
                corners.RemoveAt(corners.Count - 1);
            if (!closed)
            {
                // An open curve's two ends are always corners and bound its first and last
                // stretch.
                corners.RemoveAll(k => k == 0 || k == n - 1);
                corners.Insert(0, 0);
                corners.Add(n - 1);
            }
            else if (corners.Count == 0) corners.AddRange(new[] { 0, n / 2 });
            else if (corners.Count == 1) corners.Add((corners[0] + n / 2) % n);
            // Each stretch between corners is cut into runs of at most 600 points.
            var runs = new List<List<int>>();
            for (int k = 0; k < (closed ? corners.Count : corners.Count - 1); k++)
            {
                int a = corners[k];
                // The distance to the next corner, with wrap-around past the end of a closed
                // outline. A span of 0 means both corners are the same point, so the stretch
                // covers the whole outline.
                int span = (corners[(k + 1) % corners.Count] - a + n) % n; if (span == 0) span = n;
                const int maxSpan = 600;
                // The number of pieces rounds up. For example, a span of 1300 gives 3 pieces
                // starting at a, a+433 and a+866.
                int pieces = (span + maxSpan - 1) / maxSpan;
                for (int m = 0; m < pieces; m++)
                {
                    int s = a + span * m / pieces, e = a + span * (m + 1) / pieces;
                    // Neighbouring runs share their end point. The modulo wraps a closed outline's
                    // indices back to its start.
                    runs.Add(Enumerable.Range(s, e - s + 1).Select(x => x % n).ToList());
                }
            }
            int imprinted = 0, faces = 0;
            var extra = new List<Sw.Curve>();
            var newEdges = new List<Sw.Edge>();
            // The note is cleared on every call. It is built only when diagnostics are being
            // collected.
            _splitNote = null;
            var notes = SplitDiagnostics != null ? new List<string>() : null;
            // How many times each run has been halved after imprinting nothing.
            var runsDone = new Dictionary<int, int>();
            for (int i = 0; i < runs.Count; i++)
            {
                int imprinted0 = imprinted, faces0 = faces;
                var ru = runs[i];
                bool extBeg = !closed & extendStart && i == 0;
                bool extEnd = !closed & extendEnd && i == runs.Count - 1;
                // Sampled finely, so the turn of the surface under the run is not missed between
                // its points.
                var stations = new List<SurfaceFrame>();
                for (int j = 0; j + 1 < ru.Count; j++)
                {
                    var p0 = loop[ru[j]]; var p1 = loop[ru[j + 1]];
                    // Stations are about 0.5 units apart, so a step of length 1.2 gives 3 steps
                    // and two inner samples. Samples that fall off the faces are dropped.
                    int steps = Math.Max(1, (int)Math.Ceiling((p1 - p0).Length / 0.5));
                    stations.Add(frames[ru[j]]);
                    for (int s = 1; s < steps; s++)
                    {
                        var f = mapper.Frame(p0 + (p1 - p0) * ((double)s / steps));
                        if (f != null) stations.Add(f.Value);
                    }
                }
                stations.Add(frames[ru[ru.Count - 1]]);
                var part = new List<int> { 0 };
                for (int j = 1; j < stations.Count; j++)
                    if (stations[j].Normal.Dot(stations[j - 1].Normal) < Math.Cos(20 * Math.PI / 180)) part.Add(j);
                part.Add(stations.Count);
                // The list always holds the first and last markers, so more than two means at
                // least one bend.
                bool bend = part.Count > 2;
                for (int q = 0; q + 1 < part.Count; q++)
                {
                    var seg = stations.GetRange(part[q], part[q + 1] - part[q]);
                    // Extend each end towards the neighbouring piece
                    if (q > 0)
                    {
                        // The piece is extended towards the last station of the previous piece, so
                        // that neighbouring ribbons meet across the bend.
                        var shift = FilletDirection(seg[0], stations[part[q] - 1].Origin);
                        seg.Insert(0, new SurfaceFrame { Origin = seg[0].Origin + shift, Normal = seg[0].Normal, X = seg[0].X });
                    }
                    if (q + 2 < part.Count)
                    {
                        var a = seg[seg.Count - 1];
                        var shift = FilletDirection(a, stations[part[q + 1]].Origin);
                        seg.Add(new SurfaceFrame { Origin = a.Origin + shift, Normal = a.Normal, X = a.X });
                    }
                    // An open curve's own ends are extended outwards past the curve
                    if (extBeg && q == 0 && seg.Count >= 2)
                    {
                        // The end is pushed away from the next station, continuing the curve
                        // outward past its end.
                        var shift = FilletDirection(seg[0], seg[0].Origin * 2 - seg[1].Origin);
                        seg.Insert(0, new SurfaceFrame { Origin = seg[0].Origin + shift, Normal = seg[0].Normal, X = seg[0].X });
                    }
                    if (extEnd && q + 2 == part.Count && seg.Count >= 2)
                    {
                        var a = seg[seg.Count - 1]; var b = seg[seg.Count - 2];
                        var shift = FilletDirection(a, a.Origin * 2 - b.Origin);
                        seg.Add(new SurfaceFrame { Origin = a.Origin + shift, Normal = a.Normal, X = a.X });
                    }
                    // A ruling needs three stations: a piece of two gets a middle one, taken from
                    // the surface under the run's midpoint where the piece is the whole run, or
                    // halfway between its ends otherwise
                    if (seg.Count == 2)
                    {
                        // The surface frame under the midpoint is used only when the piece is
                        // exactly the run's stations with nothing added. Otherwise the middle is
                        // averaged from the ends.
                        var bow = seg.Count == stations.Count && ru.Count >= 2
                            ? mapper.Frame((loop[ru[0]] + loop[ru[ru.Count - 1]]) * 0.5)
                            : null;
                        seg.Insert(1, bow ?? new SurfaceFrame
                        {
                            Origin = (seg[0].Origin + seg[1].Origin) * 0.5,
                            Normal = (seg[0].Normal + seg[1].Normal).Normalized(),
                            X = seg[0].X,
                        });
                    }
                    // Variant 2 thins the stations of a long piece
                    if (variant == 2 && seg.Count > 6) seg = seg.Where((_, k) => k % 2 == 0 || k == seg.Count - 1).ToList();
                    // The ruling fit needs at least three stations.
                    if (seg.Count < 3) continue;

                    if (variant < 0)
                    {
                        // The piece is first laid on the surface its middle lies on, and imprinted
                        // there; only if that adds no edge does the ribbon follow.
                        var mid = seg[seg.Count / 2].Origin;
                        var own = groups.FirstOrDefault(g => g.F.Any(f =>
                        {
                            var pt = ((Sw.IFace2)f).GetClosestPointOn(mid.X, mid.Y, mid.Z) as double[];
                            return pt != null && (new Vec3(pt[0], pt[1], pt[2]) - mid).Length < 1e-6;
                        }));
                        NurbsSurface net = null;
                        // This path is taken only when the piece's middle lies on a group that has
                        // a stored net.
                        if (own.S != null && _splitNets.TryGetValue(own.S, out net) && net != null)
                        {
                            var onFace = SkinBuilder.CurvesOnFace(modeler, net, seg.Select(f => f.Origin).ToList(),
                                seg.Select(f => f.Normal).ToList(), out var why1);
                            if (onFace != null)
                            {
                                var obox = new[]
                                {
                                    seg.Min(p => p.Origin.X) - reach, seg.Min(p => p.Origin.Y) - reach, seg.Min(p => p.Origin.Z) - reach,
                                    seg.Max(p => p.Origin.X) + reach, seg.Max(p => p.Origin.Y) + reach, seg.Max(p => p.Origin.Z) + reach,
                                };
                                var onf = own.F.Where(f => Overlaps((double[])((Sw.IFace2)f).GetBox(), obox)).ToList();
                                var imprintedOwn = imprinted;
                                foreach (var c in onFace) { extra.Add(c); Imprint(c, own, onf, tag, newEdges, ref imprinted, ref faces); }
                                notes?.Add($"r{i}.{q} {onFace.Count} curve(s) on the face: +{imprinted - imprintedOwn} edges");
                                // Once the piece has added an edge on its own surface, it skips
                                // the ribbon.
                                if (imprinted > imprintedOwn) { OwnSplitStats[0]++; continue; }
                            }
                            else
                            {
                                notes?.Add($"r{i}.{q} no curve on the face: {why1}");
                            }
                        }
                        OwnSplitStats[1]++;
                    }

                    var pts = new double[seg.Count, 4, 3];
                    for (int j = 0; j < seg.Count; j++)
                        for (int k = 0; k < 4; k++)
                        {
                            // Each station gives four points along its normal, at -reach,
                            // -reach/3, +reach/3 and +reach. With reach 0.001 these are -0.001,
                            // -0.00033, 0.00033 and 0.001.
                            var p = seg[j].Origin + seg[j].Normal * (reach * (-1 + 2 * k / 3.0));
                            pts[j, k, 0] = p.X; pts[j, k, 1] = p.Y; pts[j, k, 2] = p.Z;
                        }
                    var surf = DisplaceWriter.Create(modeler, BsplineFit.Interpolate(pts));
                    if (surf == null) { why = "SOLIDWORKS refused its ribbon"; continue; }

                    // The face groups with a face whose box meets the piece's box, each with
                    // those faces.
                    var box = new[]
                    {
                        seg.Min(p => p.Origin.X) - reach, seg.Min(p => p.Origin.Y) - reach, seg.Min(p => p.Origin.Z) - reach,
                        seg.Max(p => p.Origin.X) + reach, seg.Max(p => p.Origin.Y) + reach, seg.Max(p => p.Origin.Z) + reach,
                    };
                    // Each group is kept with only its faces that are near the piece. Groups
                    // without such faces are dropped.
                    var ends = groups.Where(g => g.F.Any(f =>
                        Overlaps((double[])((Sw.IFace2)f).GetBox(), box))).Select(gg => (gg, near: gg.F.Where(f => Overlaps((double[])((Sw.IFace2)f).GetBox(), box)).ToList())).Where(x => x.near.Count > 0).ToList();
                    // Where the run bends, only the group the piece's middle lies on is kept, if
                    // any
                    if (bend && ends.Count > 1)
                    {
                        var mid = seg[seg.Count / 2].Origin;
                        var own = ends.Where(x => x.near.Any(f =>
                        {
                            var p = ((Sw.IFace2)f).GetClosestPointOn(mid.X, mid.Y, mid.Z) as double[];
                            return p != null && (new Vec3(p[0], p[1], p[2]) - mid).Length < 1e-6;
                        })).ToList();
                        // If no group holds the middle, every nearby group is kept.
                        if (own.Count > 0) ends = own;
                    }

                    int made = 0;
                    foreach (var (g, near) in ends)
                    {
                        object bodies = null, edges = null;
                        if (!((Sw.ISurface)g.S).IntersectSurface(surf, ref bodies, ref edges)) continue;
                        foreach (Sw.Curve c in bodies as object[] ?? new object[0])
                        {
                            var drawn = c;
                            // A straight intersection is trimmed to the piece's ends
                            if (((Sw.ICurve)c).IsLine())
                                drawn = ((Sw.ICurve)c).CreateTrimmedCurve2(seg[0].Origin.X, seg[0].Origin.Y, seg[0].Origin.Z,
                                    seg[seg.Count - 1].Origin.X, seg[seg.Count - 1].Origin.Y, seg[seg.Count - 1].Origin.Z) ?? c;
                            // This counts intersection curves found, whether or not they imprint.
                            made++;
                            var before = imprinted;
                            Imprint(drawn, g, near, tag, newEdges, ref imprinted, ref faces);
                            var note = ((Sw.ICurve)c).IsLine() ? ReferenceEquals(drawn, c) ? "line untrimmed" : "line trimmed" : "curve";
                            if (((Sw.ICurve)c).IsLine() && imprinted == before)
                            {
                                // A line that imprinted nothing is tried again as a two-point curve
                                var poly = LinePreview.Polyline(modeler, new List<Vec3> { seg[0].Origin, seg[seg.Count - 1].Origin });
                                if (poly != null) Imprint(poly, g, near, tag, newEdges, ref imprinted, ref faces);
                                note += imprinted > before ? " → nothing; as a two-point curve: imprinted" : " → nothing; as a two-point curve: nothing";
                            }
                            notes?.Add($"r{i}.{q} {note}");
                        }
                    }
                    notes?.Add($"r{i}.{q}: {seg.Count} pts, {ends.Count} face group(s) near, {made} curve(s)");
                }
                notes?.Add($"r{i}: +{imprinted - imprinted0} edges, +{faces - faces0} faces");
                runsDone.TryGetValue(i, out var split);
                // A run of at least 60 points that added no edge is halved at most twice. The two
                // halves share the middle point: for 60 points they are points 0 to 30 and 30 to
                // 59. They go straight after the current run, so this same loop reaches them next.
                if (imprinted == imprinted0 && ru.Count >= 60 && split < 2)
                {
                    runs.Insert(i + 1, ru.Take(ru.Count / 2 + 1).ToList());
                    runs.Insert(i + 2, ru.Skip(ru.Count / 2).ToList());
                    // Two runs were inserted after i, so every halving count kept for a later run
                    // moves up by two. Keys are moved from the highest down so that none is
                    // overwritten before it is moved.
                    foreach (var key in runsDone.Keys.Where(k => k > i).OrderByDescending(k => k).ToList())
                    { runsDone[key + 2] = runsDone[key]; runsDone.Remove(key); }
                    runsDone[i + 1] = runsDone[i + 2] = split + 1;
                    notes?.Add($"r{i}: nothing imprinted — again as two halves");
                }
            }
            if (notes != null) _splitNote = string.Join("; ", notes);
            // This keeps the curves made on the faces reachable until the imprinting is over.
            GC.KeepAlive(extra);
            // An open curve that made no face still counts when every edge it added is joined at
            // both ends.
            if (faces == 0 && !closed && newEdges.Count > 0 && newEdges.All(e => Joined(e.GetStartVertex() as Sw.Vertex) && Joined(e.GetEndVertex() as Sw.Vertex))) return 1;
            if (faces == 0) why = imprinted > 0
                ? closed
                    ? $"its curves did not close into a face ({imprinted} edges of {runs.Count} runs; the loop {Math.Abs(Relief2D.SignedArea(loop)):0.###} mm², {loop.Max(q => q.X) - loop.Min(q => q.X):0.##} × {loop.Max(q => q.Y) - loop.Min(q => q.Y):0.##} mm, {loop.Length} points)"
                    : "the curve did not reach across the face (an edge, no new face)"
                : "SOLIDWORKS could not imprint it";
            return faces;
        }

        // A vertex where three or more edges meet.
        private static bool Joined(Sw.Vertex v)
        {
            if (v == null) return false;
            // A null edge list makes the comparison false.
            return (v.GetEdges() as object[])?.Length >= 3;
        }

        private static bool Overlaps(double[] a, double[] b)
        {
            // Each box is min X, Y, Z followed by max X, Y, Z. Boxes that only touch still
            // overlap.
            return a[0] <= b[3] && b[0] <= a[3] && a[1] <= b[4] && b[1] <= a[4] && a[2] <= b[5] && b[2] <= a[5];
        }
    }
}
