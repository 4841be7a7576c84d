/*
 * Turns runs of side faces into cutting solids and tests single faces. EdgeCutters collects the
 * distinct side faces of one edge kind from edges and joins faces that share a model edge into
 * runs. Each run is copied into a sheet, extended along its straight edges that LiesOnPickedFaces
 * accepts, thickened both ways, and kept in the direction whose volume share inside original suits
 * the kind. Failed runs are counted and the first reason is appended to cutterNote, which may
 * already hold text. FaceCheck tells whether a face is among the picked ones and whether it copies
 * into a sheet that passes Check2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class GeoBuilder
    {
        private sealed partial class EdgeCutter
        {
            /// <summary>
            /// The side faces of one edge kind, grouped into runs of faces that share an edge; each run
            /// is copied into a sheet, continued along its edges that lie on the picked faces and
            /// thickened into a solid. Runs that cannot be continued are noted in the cutter note.
            /// </summary>
            internal List<Body2> EdgeCutters(EdgeKind kind, out int sideCount)
            {
                var result = new List<Body2>();
                // Side faces that share an edge fall into one run (union-find with path halving).
                var sides = new List<Face2>();
                // A side face reached through several edges is added once, so each index in sides
                // stands for one face in the grouping below.
                foreach (var e in edges)
                    if (e.Kind == kind && !sides.Any(x => x.IsSame(e.Other))) sides.Add(e.Other);
                // Counts every distinct side face, including those in runs that later fail.
                sideCount = sides.Count;
                var group = Enumerable.Range(0, sides.Count).ToArray();
                // Path halving points each visited entry at its grandparent; with group {1,2,2},
                // Find(0) sets group[0] to 2 and returns 2.
                int Find(int i) { while (group[i] != i) i = group[i] = group[group[i]]; return i; }
                for (int i = 0; i < sides.Count; i++)
                    foreach (Edge edge in (sides[i].GetEdges() as object[] ?? new object[0]).OfType<Edge>())
                        foreach (Face2 other in (edge.GetTwoAdjacentFaces2() as object[] ?? new object[0]).OfType<Face2>())
                        {
                            // Adjacent faces include sides[i] itself and faces outside sides; j !=
                            // i and j >= 0 skip both.
                            int j = sides.FindIndex(x => x.IsSame(other));
                            // Linking the two roots merges the runs, whichever face is reached
                            // first.
                            if (j >= 0 && j != i) group[Find(i)] = Find(j);
                        }
                int cannotContinue = 0;
                string whyNot = null;
                // Faces with the same root form one run.
                foreach (var run in Enumerable.Range(0, sides.Count).GroupBy(Find)
                    .Select(g => g.Select(i => sides[i]).ToArray()).ToList())
                {
                    // Reset for every run, so a reason never carries over from the run before.
                    string why = null; Body2 cutter = null;
                    try
                    {
                        Body2 sheet = modeler.CreateSheetFromFaces(run);
                        // A null sheet gives no edges, so extended stays null. The edge test is
                        // cached in edgeTest on first use.
                        var mid = sheet == null ? new List<Edge>()
                            : ((object[])((Body2)sheet).GetEdges()).Cast<Edge>()
                                .Where(e => e.GetCurve() is Curve c && c.IsLine())
                                .Where(edgeTest ?? (edgeTest = LiesOnPickedFaces)).ToList();
                        // Continued a millimetre past the requested height.
                        Body2 extended = mid.Count == 0 ? null
                            : (Body2)((Body2)sheet).ExtendSurface(mid.ToArray(), false, 0,
                                height + 0.001, null, null);
                        // The reason names the first step that failed: the copy, the edge match,
                        // or the extension.
                        if (extended == null)
                            why = sheet == null ? "the faces could not be copied" :
                                  mid.Count == 0 ? "none of their edges lies on the picked faces" :
                                  "the faces could not be extended";
                        else
                        {
                            // Which way the sheet's normal points fixes which side of it the matter lies on,
                            // so both thicken directions are tried and the one whose share inside the
                            // solid suits the edge kind best is kept.
                            double best = kind == EdgeKind.Convex ? double.MaxValue : -1.0;
                            // Spline runs seek the smallest fit and other kinds the largest; -1
                            // lets any real fit, which is at least 0, replace it.
                            foreach (var d in new[] { swThickenDirection_e.swThickenDirection_Side1, swThickenDirection_e.swThickenDirection_Side2 })
                            {
                                // Each trial thickens a fresh copy, so extended is unchanged for
                                // the second direction; the thickness is reach plus 0.0004.
                                var th = modeler.ThickenSheet((Body2)extended.Copy2(false), reach + 0.0004, (int)d);
                                if (th != null)
                                {
                                    var piece = ((Body2)th.Copy2(false)).Operations2(
                                        (int)swBodyOperationType_e.SWBODYINTERSECT, (Body2)original.Copy2(false), out _) as object[];
                                    // The share of the thickened volume inside the solid: an
                                    // intersection of 0.3 against a volume of 1.0 gives 0.3. A
                                    // null result counts as 0, and Max keeps a zero volume from
                                    // dividing by zero.
                                    double fit = (piece == null ? 0 : piece.Cast<Body2>().Sum(p => Vol(p))) / Math.Max(1e-18, Vol(th));
                                    // The strict comparison keeps Side1 on a tie.
                                    if (kind == EdgeKind.Convex ? fit < best : fit > best) { best = fit; cutter = th; }
                                }
                            }
                            // Spline cutters may lie at most 20 % inside the solid, other kinds at
                            // least 80 %; a spline best of 0.25 is rejected and reported as 25 %.
                            if (cutter == null) why = "the continued faces could not be thickened";
                            else if (kind == EdgeKind.Convex ? best > 0.2 : best < 0.8)
                            {
                                why = string.Format("the continued faces lie {0:0} % in the solid on their better side", best * 100);
                                cutter = null;
                            }
                        }
                    }
                    catch (Exception e) { why = "the faces could not be continued (" + e.Message + ")"; }
                    // Only the first reason is kept in whyNot, while every failed run is counted.
                    if (cutter != null) result.Add(cutter);
                    else { cannotContinue++; whyNot = whyNot ?? why; }
                }
                // Adds to any earlier note with a "; " separator.
                if (cannotContinue > 0) cutterNote =
                    (cutterNote != null ? cutterNote + "; " : "") +
                    (kind == EdgeKind.Convex
                        ? string.Format("{0} run(s) of side faces not continued ({1}): the cells stand over them", cannotContinue, whyNot)
                        : string.Format("{0} run(s) of faces at an inner corner not continued ({1}): the pockets reach under them", cannotContinue, whyNot));
                return result;
            }

            /// <summary>Whether the midpoint of an edge's line lies on one of the picked faces.</summary>
            internal bool LiesOnPickedFaces(Edge e)
            {
                double[] mid = EdgeMiddle(e);
                // An edge without a middle point never counts as lying on a picked face.
                return mid != null && faces.Any(f =>
                {
                    var p = (double[])f.GetClosestPointOn(mid[0], mid[1], mid[2]);
                    // Within 2e-6 in the model's length units counts as lying on the face.
                    return Math.Sqrt(Math.Pow(p[0] - mid[0], 2) + Math.Pow(p[1] - mid[1], 2) + Math.Pow(p[2] - mid[2], 2)) < 2e-6;
                });
            }
        }

        private sealed partial class FaceCheck
        {
            /// <summary>
            /// The picked faces that IsNotPicked compares against.
            /// </summary>
            public IList<Face2> faces;
            /// <summary>
            /// Builds the trial sheets in CannotCopy.
            /// </summary>
            public Modeler modeler;
            public List<object> keep;
            public string why;

            /// <summary>Whether a face is none of the picked faces.</summary>
            internal bool IsNotPicked(Face2 f)
            {
                // With no picked faces, every face counts as not picked.
                return !faces.Any(x => x.IsSame(f));
            }

            /// <summary>Whether a face cannot be copied into a sound sheet on its own.</summary>
            internal bool CannotCopy(Face2 f)
            {
                Body2 sheet = modeler.CreateSheetFromFaces(new Face2[] { f });
                // A sheet that cannot be made, or whose Check2 result is above zero, counts as not
                // copyable.
                return sheet == null || sheet.Check2() > 0;
            }
        }
    }
}
