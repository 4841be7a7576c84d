/*
 * Turns drawn point runs into filled outlines for a stroke style. Open runs first get extra points
 * along their tapered stretches; then every run is scaled to integers and offset by Clipper2, with
 * a per-vertex distance when a taper applies. All offsets are unioned, simplified and scaled back.
 * WithTaperPoints and Widths share one early-out test, so a path gets per-vertex widths exactly
 * when it got taper points, and Widths samples WidthFactor at each of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    // Each path is dilated to the stroke width and the union is returned.

    public sealed class StrokeStyle
    {
        /// <summary>
        /// The offset uses half of this on each side.
        /// </summary>
        public double Width;
        public StrokeEnds Ends;            // round or square caps
        public StrokeCorners Corners;      // round or sharp corners
        public StrokeTaper Taper;          // whether the line narrows, and at which end
        public StrokeTaperShape TaperShape;// the profile the line follows as it narrows
        public double TipWidth = 0;        // thickness left at the narrow end, percent of Width
        public double TaperLength = 100;   // how far the narrowing reaches, percent of the line
    }

    public static class Stroke
    {
        /// <summary>
        /// Coordinates are multiplied by this and rounded for Clipper64, so outlines are exact only
        /// to 1/10000 of a drawing unit.
        /// </summary>
        const double Scale = 10_000.0; // 0.1 µm
        public const double MinWidth = 0.05;

        /// <summary>The strokes' outlines, in the drawing's coordinates. Each curve is a point
        /// run and whether it closes on itself.</summary>
        public static List<Vec2[]> Bands(IEnumerable<(Vec2[] pts, bool closed)> curves, StrokeStyle style)
        {
            var acc = new Paths64();
            var half = Math.Max(0, style.Width) / 2.0;
            // Half widths below 1e-4, one integer step after scaling, give no outline.
            if (half < 1e-4) return new List<Vec2[]>();
            foreach (var (pts, closed) in curves)
            {
                if (pts == null || pts.Length < 2) continue;
                // A curve marked closed with only two points is stroked as an open line with ends;
                // rings never taper.
                var ring = closed && pts.Length >= 3;
                var outline = ring ? pts : WithTaperPoints(pts, style);
                var p = new Path64(outline.Length);
                // keys holds the unrounded point for each kept vertex, index for index with p, so
                // the widths computed from keys line up with the offsetter's vertices.
                var keys = new List<Vec2>(outline.Length);
                foreach (var q in outline)
                {
                    var pt = new Point64(Math.Round(q.X * Scale), Math.Round(q.Y * Scale));
                    // Points that round onto the previous point are skipped, since a zero-length
                    // segment has no direction to offset along.
                    if (p.Count > 0 && p[p.Count - 1].X == pt.X && p[p.Count - 1].Y == pt.Y) continue;
                    p.Add(pt);
                    keys.Add(q);
                }
                // A ring carries no repeated end point.
                if (ring && p.Count > 1 && p[0].X == p[p.Count - 1].X && p[0].Y == p[p.Count - 1].Y)
                {
                    p.RemoveAt(p.Count - 1);
                    keys.RemoveAt(keys.Count - 1);
                }
                if (p.Count < 2 || ring && p.Count < 3) continue;
                // The miter limit, a multiple of the offset, only matters for miter joins.
                // arcTolerance is in scaled units: half 0.25 gives min(0.0025, 0.005)·10000 = 25,
                // any half of 0.5 or more is held at 50, and nothing goes below 0.02.
                var offsetter = new ClipperOffset(
                    miterLimit: style.Corners == StrokeCorners.Sharp ? 4.0 : 2.0,
                    arcTolerance: Math.Max(0.02, Math.Min(half * 0.01, 0.005) * Scale),
                    preserveCollinear: false, reverseSolution: false);
                var join = style.Corners == StrokeCorners.Sharp ? JoinType.Miter : JoinType.Round;
                var end = ring ? EndType.Joined
                    : style.Ends == StrokeEnds.Round ? EndType.Round
                    : style.Ends == StrokeEnds.Square ? EndType.Square : EndType.Butt;
                offsetter.AddPath(p, join, end);
                var sol = new Paths64();
                // A ring keeps a constant width.
                var widths = ring ? null : Widths(keys, style, half);
                if (widths == null) offsetter.Execute(half * Scale, sol);
                else offsetter.Execute(new ClipperOffset.DeltaCallback64(
                    (path, normals, current, previous) => widths[Math.Min(current, widths.Length - 1)] * Scale), sol);
                acc.AddRange(sol);
            }
            if (acc.Count == 0) return new List<Vec2[]>();
            // One union over every path.
            var one = new Clipper64();
            one.AddSubject(acc);
            var region = new Paths64();
            one.Execute(ClipType.Union, FillRule.NonZero, region);
            // Vertices within 2 scaled units (0.0002 drawing units) of the line through their
            // neighbours are removed.
            region = Clipper.SimplifyPaths(region, 2.0);
            return region.Where(p => p.Count >= 3)
                         .Select(p => p.Select(q => new Vec2(q.X / Scale, q.Y / Scale)).ToArray())
                         .ToList();
        }

        /// <summary>The thickness fraction at a point s along a line of the given length.</summary>
        public static double WidthFactor(StrokeStyle style, double s, double length)
        {
            if (style.Taper == StrokeTaper.None || length <= 0) return 1.0;
            var tip = Math.Max(0.0, Math.Min(1.0, style.TipWidth / 100.0));
            var span = Math.Max(0.0, Math.Min(1.0, style.TaperLength / 100.0));
            // Capping the span at half keeps the two tapers from overlapping past the middle.
            if (style.Taper == StrokeTaper.BothEnds) span = Math.Min(span, 0.5);
            // Example: TipWidth 20, TaperLength 50, Start, Wedge, length 10: run = 5, at s = 2.5
            // the factor is 0.2 + 0.8·0.5 = 0.6, and from s = 5 on it is 1.
            var run = span * length;
            if (run <= 1e-9) return 1.0;
            double factor = 1.0;
            // Wedge narrows linearly; the other shape follows a quarter sine, leaving the tip
            // steeply and levelling off toward full width.
            double Rise(double t) => style.TaperShape == StrokeTaperShape.Wedge ? t : Math.Sin(t * Math.PI / 2.0);
            if (style.Taper == StrokeTaper.Start || style.Taper == StrokeTaper.BothEnds)
                factor = Math.Min(factor, tip + (1.0 - tip) * Rise(Math.Max(0, Math.Min(1, s / run))));
            if (style.Taper == StrokeTaper.End || style.Taper == StrokeTaper.BothEnds)
                factor = Math.Min(factor, tip + (1.0 - tip) * Rise(Math.Max(0, Math.Min(1, (length - s) / run))));
            return factor;
        }

        /// <summary>The offset distance at each point; null when the line keeps its full width.</summary>
        static double[] Widths(List<Vec2> pts, StrokeStyle style, double half)
        {
            if (style.Taper == StrokeTaper.None || style.TipWidth >= 100.0 || style.TaperLength <= 0) return null;
            var s = new double[pts.Count];
            // s holds the distance along the run to each point.
            for (var i = 1; i < pts.Count; i++) s[i] = s[i - 1] + (pts[i] - pts[i - 1]).Length;
            var length = s[pts.Count - 1];
            // Offsets never drop below the smaller of 0.025 and half, so a zero tip keeps some
            // thickness: half 0.5 with TipWidth 0 gives 0.025 at the tip.
            return s.Select(a => Math.Max(Math.Min(half, 0.025), half * WidthFactor(style, a, length))).ToArray();
        }

        /// <summary>
        /// The run's points, with extra points added where the taper starts and ends and
        /// along the tapered stretches, so the width can change between them.
        /// </summary>
        static Vec2[] WithTaperPoints(Vec2[] pts, StrokeStyle style)
        {
            if (style.Taper == StrokeTaper.None || style.TipWidth >= 100.0 || style.TaperLength <= 0) return pts;
            double length = 0;
            for (var i = 1; i < pts.Length; i++) length += (pts[i] - pts[i - 1]).Length;
            var span = Math.Max(0.0, Math.Min(1.0, style.TaperLength / 100.0));
            if (style.Taper == StrokeTaper.BothEnds) span = Math.Min(span, 0.5);
            // runs holds where the tapers end along the line: span·length for a start taper,
            // length - span·length for an end taper.
            var runs = new List<double>();
            if (style.Taper != StrokeTaper.End) runs.Add(span * length);
            if (style.Taper != StrokeTaper.Start) runs.Add(length - span * length);
            var run = span * length;
            // Tapered stretches get a point every sixteenth of the taper run, so the width changes
            // in steps no longer than that.
            var step = run / 16.0;
            var output = new List<Vec2> { pts[0] };
            var s = 0.0;
            for (var i = 1; i < pts.Length; i++)
            {
                var step_ = (pts[i] - pts[i - 1]).Length;
                // Taper ends falling strictly inside this segment become cut points.
                var cuts = new List<double>(runs.Where(a => a > s + 1e-6 && a < s + step_ - 1e-6));
                // Longer segments are split at multiples of step counted from the segment's own
                // start, at most 4095 times, keeping each split whose preceding interval's middle
                // lies in a tapered stretch. A single segment of length 10 with a 50% start taper
                // gets step 0.3125 and cuts from 0.3125 to 5.0.
                if (step > 1e-6 && step_ > step)
                    for (var k = 1; k * step < step_ - 1e-6 && k < 4096; k++)
                    {
                        var at = s + (k - 0.5) * step;
                        if (style.Taper != StrokeTaper.End && at < run || style.Taper != StrokeTaper.Start && at > length - run)
                            cuts.Add(s + k * step);
                    }
                var last = s;
                foreach (var a in cuts.OrderBy(a => a))
                {
                    // A cut within 1e-6 of the previous one, such as a taper end matching a step,
                    // is dropped.
                    if (a - last < 1e-6) continue;
                    output.Add(pts[i - 1] + (pts[i] - pts[i - 1]) * ((a - s) / step_));
                    last = a;
                }
                output.Add(pts[i]);
                s += step_;
            }
            return output.ToArray();
        }
    }
}
