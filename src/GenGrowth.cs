/*
 * Turns a grown noise texture into closed outline rings. The texture is sampled on a grid over the
 * faces, thresholded and traced, and the traced rings are united, smoothed by offsetting and
 * simplified. On a closed surface the texture repeats a whole number of times around the period,
 * so the pattern meets itself at the seam. Results sit in a static cache shared by all instances,
 * guarded by Gate, keyed on the pattern settings, seed and bounds, and holding the six latest
 * sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Clipper2Lib;

namespace AdvancedSurfaceTools
{
    /// <summary>Grown labyrinth / spot / coral / worm / net patterns — the noise texture's colouring thresholded, traced and rows shifted with the stretch (Growth.cs).</summary>
    public sealed class GenGrowth : PointGenerator
    {
        private const string G = "2 Grown pattern";

        // the outlines traced once per parameter set and kept for the next call
        private static readonly object Gate = new object();
        /// <summary>
        /// Entries are held oldest first; a hit returns the stored list itself, so callers with the
        /// same key share one list.
        /// </summary>
        private static readonly List<(string Key, List<(Vec2[] Pts, bool Closed)> Curves)> Kept = new List<(string, List<(Vec2[], bool)>)>();

        public GenGrowth()
        {
            Spacing = 3;
        }

        [Category(G), DisplayName("Pattern")]
        [Description("Labyrinth (winding ridges of one width), Spots (round, evenly packed), Coral (branching ridges), " +
                     "Net (ridges around round hollows), Worms (short ridges with round ends; with Stretch: stripes).")]
        public GrowthKind Kind { get; set; }

        [Category(G), DisplayName("Feature size (mm)")]
        [Description("From ridge to ridge / spot to spot.")]
        public double FeatureSize { get; set; } = 6;

        [Category(G), DisplayName("Stretch")]
        [Description("Features longer along X: 1 = as grown, 3 = three times as long (stripes).")]
        public double Stretch { get; set; } = 1;

        [Category(G), DisplayName("Fill (%)")]
        [Description("Where between the hollows (0) and the ridges' tops (100) the outline is drawn: lower = wider ridges / larger spots, higher = thinner.")]
        public double Threshold { get; set; } = 50;

        [Category(G), DisplayName("Invert")]
        [Description("The hollows as the shapes instead of the ridges.")]
        public bool Invert { get; set; }

        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f)
        {
            static PathsD Offset(PathsD p, double ci) =>
                Clipper.InflatePaths(p, ci, JoinType.Round, EndType.Polygon, 2, 4);
            double size = Math.Max(0.2, FeatureSize), stretch = Math.Max(0.25, Math.Min(4, Stretch));
            double across = Growth.CellsAcross(Kind, stretch) / size;          // iterations' reach across
            double period = 256.0 / across;                                     // texture distance of one cell along X (≥ a cell's diameter)

            // The cell pitch is the period split into whole cells, e.g. a period of 100 with 30 mm
            // cells gives ceil(3.33) = 4 cells of 25. The height keeps the unadjusted cell size.
            double pitch = f.Period > 0 ? f.Period / Math.Ceiling(f.Period / period) : period, height = period;
            // Around a seam, sampling reaches 1 mm past both ends of the period; otherwise it
            // covers the padded bounds.
            double x0 = f.Period > 0 ? f.PeriodStart - 1 : f.PadMin.X, x1 = f.Period > 0 ? f.PeriodStart + f.Period + 1 : f.PadMax.X;
            double y0 = f.PadMin.Y, y1 = f.PadMax.Y;
            double cellX0 = f.Period > 0 ? f.PeriodStart : 0;
            double cut = Math.Max(0.05, Math.Min(0.95, Threshold / 100));

            // Round-trip, culture-invariant formatting, so different doubles give different keys.
            string key = FormattableString.Invariant($"{Kind}|{size:R}|{stretch:R}|{Seed}|{cut:R}|{Invert}|{x0:R}|{x1:R}|{y0:R}|{y1:R}|{pitch:R}|{cellX0:R}");
            lock (Gate) { int i = Kept.FindIndex(k => k.Key == key); if (i >= 0) return Kept[i].Curves; }
            var field = Growth.Field(Kind, pitch, height, size, stretch, Seed, out int nx, out int ny);
            double trace = Math.Max(0.05, size / 24);
            // The grid cell is about size / 24 (6 mm features give 0.25 mm), with at most 1500
            // cells per side. A 600 mm span would need 2400, so cells grow to 0.4 mm, past 1.5 ×
            // 0.25, and the note below is added.
            int gw = Math.Max(4, Math.Min(1500, (int)Math.Ceiling((x1 - x0) / trace))),
                gh = Math.Max(4, Math.Min(1500, (int)Math.Ceiling((y1 - y0) / trace)));
            if ((x1 - x0) / gw > 1.5 * trace || (y1 - y0) / gh > 1.5 * trace)
                f.Notes.Add($"{Name}: the features are small for these faces — outlines traced coarser");
            double sx = (x1 - x0) / gw, sy = (y1 - y0) / gh;
            double[,] v = new double[gw + 1, gh + 1];
            // The loops skip the border, which stays 0. Both thresholds used lie within 0.05–0.95,
            // so the border always sits below them and every region above the level is ringed by
            // lower cells.
            for (int i = 1; i < gw; i++) for (int j = 1; j < gh; j++)
            {
                double t = field.Sample((x0 + i * sx - cellX0) / pitch * nx, (y0 + j * sy) / height * ny);
                v[i, j] = Invert ? 1 - t : t;                         // hollow colour follows the texture, wrapping seamlessly
            }
            var list = new List<(Vec2[], bool)>();
            // The simplification tolerance is size / 400, capped at 0.01 mm; the default 6 mm
            // features give 0.01.
            double tol = Math.Min(0.01, size / 400);
            PathsD traced = new PathsD();
            // Inverted values 1 − t cross 1 − cut exactly where t crosses cut, so the same level
            // is traced with the other side as the shape.
            foreach (var (P, closed) in Contours.TraceGrid(v, gw, gh, Invert ? 1 - cut : cut, (i, j) => new Vec2(x0 + i * sx, y0 + j * sy)))
                if (closed && P.Length >= 4)
                {
                    PathD d = Clipper.RamerDouglasPeucker(new PathD(P.Select(p => new PointD(p.X, p.Y))), tol);
                    if (d.Count >= 4) traced.Add(d);
                }
            // smooth the crossings the polyline offset would leave: a union of the rings grown a little, well shrunk away from the
            // line and grown back — the shape kept (except thin ridges next to very small hollows), the crossings rounded off
            double smooth = Math.Max(0.04, size * 0.02);
            PathsD band = new PathsD();
            ClipperD unite = new ClipperD(4);
            unite.AddSubject(traced);
            // The even-odd union turns nested rings into holes of the ring around them.
            unite.Execute(ClipType.Union, FillRule.EvenOdd, band);
            // With 6 mm features, smooth is 0.12 mm: shrink by 0.12, grow by 0.24, shrink by 0.12,
            // a net offset of zero.
            band = Offset(Offset(Offset(band, -smooth), 2 * smooth), -smooth);
            foreach (PathD ring in band)
            {
                PathD d = Clipper.RamerDouglasPeucker(ring, tol);
                if (d.Count < 3) continue;
                Vec2[] pts = d.Select(p => new Vec2(p.x, p.y)).ToArray();           // the rings are the boundary of the ridges: the surface never lost
                // A repeated closing point is dropped, so each ring lists its vertices once.
                if ((pts[0] - pts[pts.Length - 1]).Length < 1e-9) pts = pts.Take(pts.Length - 1).ToArray();
                if (pts.Length >= 3 && !Relief2D.IsSliver(pts)) list.Add((pts, true));
            }
            // The cache is capped at six sets, and the oldest is removed first.
            lock (Gate) { Kept.Add((key, list)); if (Kept.Count > 6) Kept.RemoveAt(0); }
            return list;
        }
    }
}
