using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    public sealed class StrokeStyle
    {
        public double Width;                       // mm, full stroke width
        public StrokeEnds Ends;
        public StrokeCorners Corners;
        public StrokeTaper Taper;
        public StrokeTaperShape TaperShape;
        public double TaperLength = 100;           // percent of stroke length
        public double TipWidth;                    // percent of Width at the narrow end(s)
    }

    /// <summary>
    /// Strokes offset a piecewise-linear spine into a band.  Width taper adds
    /// waypoints inside the taper runs without moving the original points.
    /// </summary>
    public static class Stroke
    {
        const double Scale = 10000.0;              // clipper integer units per mm
        public const double MinWidth = 0.05;       // mm, lower bound of a tapered width

        /// <summary>
        /// One offset band per curve, all unioned.  Closed rings are offset at the
        /// constant width; open curves get taper points and a width per point
        /// following the arc-length width function.
        /// </summary>
        public static List<Vec2[]> Bands(IEnumerable<(Vec2[] pts, bool closed)> curves, StrokeStyle style)
        {
            var subject = new Paths64();
            // Negative widths count as zero, and bands narrower than 0.0002 mm yield nothing.
            double half = Math.Max(0, style.Width) / 2;
            if (half < 0.0001) return new List<Vec2[]>();
            foreach (var (pts, closed) in curves)
            {
                if (pts == null || pts.Length < 2) continue;
                // A closed flag with only two points is stroked as an open curve.
                bool ring = closed && pts.Length >= 3;
                Vec2[] work = ring ? pts : WithTaperPoints(pts, style);
                var p = new Path64(work.Length);
                var kept = new List<Vec2>(work.Length);
                foreach (var q in work)
                {
                    var c = new Point64(Math.Round(q.X * Scale), Math.Round(q.Y * Scale));
                    // Points that land on the same integer point are dropped, and kept drops them
                    // too so widths stay aligned with path vertices.
                    if (p.Count == 0 || p[p.Count - 1].X != c.X || p[p.Count - 1].Y != c.Y)
                    { p.Add(c); kept.Add(q); }
                }
                // Rings are offset without the duplicate closing vertex.
                if (ring && p.Count > 1 && p[0].X == p[p.Count - 1].X && p[0].Y == p[p.Count - 1].Y)
                { p.RemoveAt(p.Count - 1); kept.RemoveAt(kept.Count - 1); }
                if (p.Count < 2) continue;
                // A ring needs three distinct vertices after the closing one is removed.
                if (ring && p.Count < 3) continue;
                var offset = new ClipperOffset(
                    miterLimit: style.Corners == StrokeCorners.Sharp ? 4.0 : 2.0,
                    arcTolerance: Math.Max(0.02, Math.Min(half * 0.01, 0.005) * Scale),
                    preserveCollinear: false, reverseSolution: false);
                var joint = style.Corners == StrokeCorners.Sharp
                    ? JoinType.Miter : JoinType.Round;
                var et = ring ? EndType.Joined :
                         style.Ends == StrokeEnds.Round ? EndType.Round :
                         style.Ends == StrokeEnds.Square ? EndType.Square :
                                                          EndType.Butt;
                offset.AddPath(p, joint, et);
                var band = new Paths64();
                // Closed rings always use the constant half width; open curves get null here when
                // no taper applies.
                double[] widths = ring ? null : Widths(kept, style, half);
                if (widths == null)
                    offset.Execute(half * Scale, band);
                else
                    offset.Execute((path, normals, current, previous) =>
                        widths[Math.Min(current, widths.Length - 1)] * Scale, band);
                subject.AddRange(band);
            }
            if (subject.Count == 0) return new List<Vec2[]>();
            var clip = new Clipper64();
            clip.AddSubject(subject);
            var sol = new Paths64();
            // Union with NonZero merges overlapping bands and self-overlaps of one band into one
            // outline.
            clip.Execute(ClipType.Union, FillRule.NonZero, sol);
            // Removes vertices lying within 2 units (0.2 um) of a straight run.
            sol = Clipper.SimplifyPaths(sol, 2.0, true);
            // Paths of fewer than three vertices after simplification are dropped.
            return sol.Where(p => p.Count >= 3).Select(p =>
                p.Select(q => new Vec2(q.X / Scale, q.Y / Scale)).ToArray()).ToList();
        }

        /// <summary>Width fraction in [tip, 1] at arc length s along the stroke.</summary>
        public static double WidthFactor(StrokeStyle style, double s, double length)
        {
            double Rise(double t) => style.TaperShape == StrokeTaperShape.Wedge
                ? t : Math.Sin(t * Math.PI / 2);
            if (style.Taper == StrokeTaper.None || length <= 0) return 1;
            double tip = Math.Max(0, Math.Min(1, style.TipWidth / 100));
            double len = Math.Max(0, Math.Min(1, style.TaperLength / 100));
            // With both ends tapered each run is at most half the length, so the two runs never
            // overlap.
            if (style.Taper == StrokeTaper.BothEnds) len = Math.Min(len, 0.5);
            double run = len * length;
            if (run <= 1e-9) return 1;
            double width = 1;
            if (style.Taper == StrokeTaper.Start || style.Taper == StrokeTaper.BothEnds)
                width = Math.Min(width, tip + (1 - tip) * Rise(Math.Max(0, Math.Min(1, s / run))));
            if (style.Taper == StrokeTaper.End || style.Taper == StrokeTaper.BothEnds)
                width = Math.Min(width, tip + (1 - tip) * Rise(Math.Max(0, Math.Min(1, (length - s) / run))));
            return width;
        }

        // Half width per point by arc length, never below half of MinWidth
        // (or below half itself when the stroke is narrower than that).
        static double[] Widths(List<Vec2> pts, StrokeStyle style, double half)
        {
            // Must stay in step with the same test in WithTaperPoints, or tapered widths would be
            // spread over untapered points.
            if (style.Taper == StrokeTaper.None || style.TipWidth >= 100 || style.TaperLength <= 0)
                return null;
            var arc = new double[pts.Count];
            for (int i = 1; i < pts.Count; i++) arc[i] = arc[i - 1] + (pts[i] - pts[i - 1]).Length;
            double length = arc[pts.Count - 1];
            // A stroke thinner than MinWidth keeps its own half width rather than being widened.
            return arc.Select(s => Math.Max(Math.Min(half, 0.5 * MinWidth),
                half * WidthFactor(style, s, length))).ToArray();
        }

        /// <summary>Inserts points at the taper run boundaries and every sixteenth
        /// of a run inside the runs, never moving the original points.</summary>
        static Vec2[] WithTaperPoints(Vec2[] pts, StrokeStyle style)
        {
            if (style.Taper == StrokeTaper.None || style.TipWidth >= 100 || style.TaperLength <= 0)
                return pts;
            double length = 0;
            for (int i = 1; i < pts.Length; i++) length += (pts[i] - pts[i - 1]).Length;
            double fraction = Math.Max(0, Math.Min(1, style.TaperLength / 100));
            if (style.Taper == StrokeTaper.BothEnds) fraction = Math.Min(fraction, 0.5);
            var bounds = new List<double>();
            // These bounds match the run ends used by WidthFactor, so the width curve has a vertex
            // where its slope changes.
            if (style.Taper != StrokeTaper.End) bounds.Add(fraction * length);
            if (style.Taper != StrokeTaper.Start) bounds.Add(length - fraction * length);
            double run = fraction * length;
            double step = run / 16;
            var result = new List<Vec2> { pts[0] };
            double s = 0;
            for (int i = 1; i < pts.Length; i++)
            {
                double edge = (pts[i] - pts[i - 1]).Length;
                // Bounds within 1e-6 of an existing point are not inserted, as they would
                // duplicate it.
                var cuts = bounds.Where(a => a > s + 1e-6 && a < s + edge - 1e-6).ToList();
                if (step > 1e-6 && edge > step)
                    for (int k = 1; k * step < edge - 1e-6 && k < 4096; k++)
                        if ((style.Taper != StrokeTaper.End && s + (k - 0.5) * step < run)
                            || (style.Taper != StrokeTaper.Start
                                && s + (k - 0.5) * step > length - run))
                            cuts.Add(s + k * step);
                double previous = s;
                foreach (double a in cuts.OrderBy(a => a))
                {
                    // Cuts that fall within 1e-6 of the previous one are skipped so no zero-length
                    // edges appear.
                    if (a - previous < 1e-6) continue;
                    result.Add(pts[i - 1] + (pts[i] - pts[i - 1]) * ((a - s) / edge));
                    previous = a;
                }
                result.Add(pts[i]);
                s += edge;
            }
            return result.ToArray();
        }
    }
}
