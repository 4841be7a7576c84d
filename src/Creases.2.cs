/*
 * Turns the crease settings of a pattern-maker run into polylines in the frame's coordinates. A
 * caller fills a CreaseFrame with the edges' bounding box, an optional face outline and an
 * optional period around a closed surface, then enumerates Curves on each CreaseSource subclass.
 * The subclasses draw straight or waved lines, rows inset from the edges, rings, rays, spirals, or
 * contour lines of a formula. Edge rows and formula contours build a scalar field and pass it with
 * their levels to Contours.Trace. Curves are lazy iterators, so the frame's Notes are filled only
 * as their results are enumerated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>Working frame of one pattern-maker run: bounding box of the edges (padded a little), plus the outline of
    /// the faces' edges for later features that follow them (rows, markings).</summary>
    public sealed class CreaseFrame
    {
        /// <summary>
        /// Unpadded bounds; the padded box derived from them adds Pad on every side.
        /// </summary>
        public Vec2 Min, Max;
        public FaceOutline Outline;
        /// <summary>This iteration's length around a closed surface (0 = open): lengths and positions are then measured
        /// around, and lines around use a whole number of them.</summary>
        public double Period, PeriodStart;
        /// <summary>
        /// Longer side of the unpadded box, e.g. 100 × 40 gives 100; it sets the automatic tracing
        /// resolution and the default reach of edge rows.
        /// </summary>
        public double Extent { get { return Math.Max(Max.X - Min.X, Max.Y - Min.Y); } }
        public const double Pad = 6;
        public Vec2 PadMin { get { return Min - new Vec2(Pad, Pad); } }
        public Vec2 PadMax { get { return Max + new Vec2(Pad, Pad); } }
        /// <summary>How far p is from the far corner of the padded box (how far a line through p must be able to reach).</summary>
        public double Reach(Vec2 p)
        {
            // Distance from a point to the farthest point of a rectangle is reached at a corner,
            // so the largest of the four corner distances lets a ring or ray from p cover the
            // whole padded box. For the box (0,0)–(10,10) and p = (0,0), the far corner is
            // (16,16), about 22.6 away.
            return new[] { PadMin, new Vec2(PadMax.X, PadMin.Y), PadMax, new Vec2(PadMin.X, PadMax.Y) }.Max(c => (c - p).Length);
        }
        /// <summary>
        /// Curves implementations append a message here when they fit a spacing or wavelength or
        /// give up on too much output.
        /// </summary>
        public readonly List<string> Notes = new List<string>();
    }

    /// <summary>One crease feature of the pattern maker. Several can be added per order onto the workpiece drawing;
    /// disabled ones are skipped (like other orders), and drawn over the earlier ones.</summary>
    [XmlInclude(typeof(CreaseLines)), XmlInclude(typeof(CreaseOffsets)), XmlInclude(typeof(CreaseRings)),
     XmlInclude(typeof(CreaseRays)), XmlInclude(typeof(CreaseSpiral)), XmlInclude(typeof(CreaseContours))]
    public abstract class CreaseSource
    {
        [Category("1 Creases"), DisplayName("Enabled")]
        public bool Enabled { get; set; } = true;
        [Category("1 Creases"), DisplayName("Name")]
        public string Name { get; set; } = "";

        /// <summary>Polylines in the frame's coordinates; the flag marks them closed (around).</summary>
        internal abstract IEnumerable<(Vec2[] Points, bool Closed)> Curves(CreaseFrame f);

        public override string ToString()
        {
            // Shows a different glyph before the name for enabled and disabled creases.
            return (Enabled ? "╱" : "◇") + " " + Name;
        }

        /// <summary>A circle of radius r about c, fine enough (and whole number of corners for the creases).</summary>
        internal static Vec2[] Circle(Vec2 c, double r)
        {
            // About one corner per 0.5 mm of circumference, clamped to 24..2000. For r = 10:
            // 2π·10/0.5 = 125.7 rounds up to 126, and the next line lifts it to 128.
            int n = Math.Max(24, Math.Min(2000, (int)Math.Ceiling(2 * Math.PI * r / 0.5)));
            // 126 % 4 = 2, so (4 − 2) % 4 = 2 is added; a multiple of 4 puts corners k = 0, n/4,
            // n/2 and 3n/4 at 0°, 90°, 180° and 270°.
            n += (4 - n % 4) % 4; // so the creases' corners land on the compass points
            // The first point is not repeated at the end; callers receive it with the closed flag
            // instead.
            return Enumerable.Range(0, n).Select(k => c + new Vec2(Math.Cos(2 * Math.PI * k / n), Math.Sin(2 * Math.PI * k / n)) * r).ToArray();
        }
    }

    /// <summary>Evenly spaced straight (or waved) lines running one way; on a closed surface they are cut around.</summary>
    public sealed class CreaseLines : CreaseSource
    {
        [Category("2 Lines"), DisplayName("Direction (°)"), Description("Direction of the lines against the canvas X: 0 = left–right (rings around a vase), 90 = up–down.")]
        public double Angle { get; set; }
        [Category("2 Lines"), DisplayName("Line spacing (mm)"), Description("Distance between neighbouring lines (fitted so a whole number goes around a closed surface).")]
        public double Spacing { get; set; } = 5;
        [Category("2 Lines"), DisplayName("Shift (mm)"), Description("Moves all lines across their direction.")]
        public double Shift { get; set; }
        [Category("3 Wave"), DisplayName("Wave amplitude (mm)"), Description("0 = straight lines; otherwise each line waves across its direction by up to this much.")]
        public double Amplitude { get; set; }
        [Category("3 Wave"), DisplayName("Wavelength (mm)"), Description("Length of one wave along the line (fitted around a closed surface for lines around it).")]
        public double Wavelength { get; set; } = 20;
        [Category("3 Wave"), DisplayName("Phase (°)"), Description("Shifts the waves along the lines.")]
        public double Phase { get; set; }
        [Category("3 Wave"), DisplayName("Phase step (°)"), Description("Phase added from one line to the next: 0 = parallel waves, 180 = alternating (cells), other values lean the pattern.")]
        public double PhaseStep { get; set; }

        /// <summary>
        /// Picks a range of line indices i0..i1 (offsets across the lines) and a common range
        /// t0..t1 along them, in one of three ways: open surface, horizontal lines around a closed
        /// surface, or other lines on a closed surface. Then it samples every line over that range.
        /// </summary>
        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            // Also keeps the divisions by s below away from zero.
            if (Spacing <= 0.001) yield break;
            double a0 = Angle * Math.PI / 180;
            Vec2 d = new Vec2(Math.Cos(a0), Math.Sin(a0)); // along the lines
            Vec2 n = new Vec2(-d.Y, d.X);                  // across them
            // amp is only used for sizes and sampling decisions; the signed Amplitude is used in
            // the wave itself, so a negative value flips the waves.
            double amp = Math.Abs(Amplitude), wave = Wavelength > 0.001 ? Wavelength : 20, s = Spacing;
            Vec2[] corners = { f.PadMin, new Vec2(f.PadMax.X, f.PadMin.Y), f.PadMax, new Vec2(f.PadMin.X, f.PadMax.Y) };
            // Only angles whose direction has no Y part, such as 0° or 180°, run around the
            // surface.
            bool periodic = f.Period > 0 && Math.Abs(d.Y) < 1e-9; // horizontal lines around a closed surface, e.g. around a vase
            int i0, i1;
            double t0, t1;
            if (f.Period > 0 && !periodic)
            {
                // Example: Period 100 at 90° gives around = 100; spacing 7 gives cells =
                // round(14.29) = 14, so s becomes 7.143 and a note is added.
                double around = f.Period * Math.Abs(d.Y);   // the surface's length along the lines
                int cells = Math.Max(1, (int)Math.Round(around / s));
                if (Math.Abs(around / cells - s) > 1e-9) f.Notes.Add(string.Format("{0}: spacing fitted around to {1:0.###} mm ({2} lines)", Name, around / cells, cells));
                s = around / cells;
                // No extra lines on either side: exactly cells lines, spaced s, make up one length
                // around.
                i0 = 0; i1 = cells - 1;
                if (amp > 0 && Math.Abs(d.X) > 1e-9) f.Notes.Add(Name + ": slanted waves may not close around (the wave runs along the slant)");
                double lo = f.PadMin.Y - amp, hi = f.PadMax.Y + amp;
                t0 = double.MaxValue; t1 = double.MinValue;
                for (int k = i0; k <= i1; k++)
                    foreach (double v in new[] { lo, hi })
                    {
                        // A line at offset t reaches height v where d.Y·along + n.Y·t = v. Taking
                        // the extremes over all lines and both heights gives one along range that
                        // carries every line past the padded box plus the amplitude. At 90°, n.Y =
                        // 0, so along is simply lo or hi.
                        double t = Shift + k * s, along = (v - n.Y * t) / d.Y;
                        t0 = Math.Min(t0, along); t1 = Math.Max(t1, along);
                    }
            }
            else
            {
                // Projecting the padded corners onto the across and along directions bounds every
                // line that can cross the box.
                double[] proj = corners.Select(p => Dot(p, n)).ToArray();
                double[] alongAll = corners.Select(p => Dot(p, d)).ToArray();
                // One extra line on each side beyond the amplitude margin. Example: angle 0,
                // padded Y −6..46, Shift 0, s 5, amp 0 gives i0 = floor(−1.2) − 1 = −3 and i1 =
                // ceil(9.2) + 1 = 11.
                i0 = (int)Math.Floor((proj.Min() - amp - Shift) / s) - 1;
                i1 = (int)Math.Ceiling((proj.Max() + amp - Shift) / s) + 1;
                t0 = alongAll.Min(); t1 = alongAll.Max();
                if (periodic)
                {
                    // At 180°, d = (−1, 0), so t running from −(PeriodStart + Period) to
                    // −PeriodStart maps to X from PeriodStart + Period down to PeriodStart: the
                    // same strip as at 0°.
                    t0 = d.X > 0 ? f.PeriodStart : -(f.PeriodStart + f.Period);
                    t1 = t0 + f.Period;              // exactly one length around keeps its crease
                    if (amp > 0)
                    {
                        // Whole waves around, so a waved line meets itself. Example: Period 100
                        // with wavelength 30 gives per = 3 and wave 33.333, and a note.
                        int per = Math.Max(1, (int)Math.Round(f.Period / wave));
                        if (Math.Abs(f.Period / per - wave) > 1e-9) f.Notes.Add(string.Format("{0}: wavelength fitted around to {1:0.###} mm ({2} waves)", Name, f.Period / per, per));
                        wave = f.Period / per;
                    }
                }
            }
            // Over the cap the note is added and no lines are produced at all, not a partial set.
            if (i1 - i0 > 2000) { f.Notes.Add(Name + ": more than 2,000 lines — raise the spacing"); yield break; }
            // A straight line needs only its two ends (N = 1). A waved one is sampled at most
            // every wave/24 and at most every 0.5 mm. Wavelength 20 gives min(0.833, 0.5) = 0.5,
            // so a 100 mm range gives N = 200.
            double step = amp > 0 ? Math.Min(wave / 24, 0.5) : t1 - t0;   // polyline steps along a (waved) line
            int N = Math.Max(1, (int)Math.Ceiling((t1 - t0) / step));
            if (N > 20000) { f.Notes.Add(Name + ": the lines are too long for the wave sampling"); yield break; }
            for (int k = i0; k <= i1; k++)
            {
                double off = Shift + k * s;
                // PhaseStep 180 flips every other line, so neighbouring waves mirror each other.
                double ph = (Phase + k * PhaseStep) * Math.PI / 180;
                var pts = new Vec2[N + 1];
                for (int i = 0; i <= N; i++)
                {
                    double t = t0 + (t1 - t0) * i / N;
                    // The wave is measured from t0, so on the periodic path it starts and ends at
                    // the same phase after a whole number of waves.
                    double w = amp > 0 ? Amplitude * Math.Sin(2 * Math.PI * (t - t0) / wave + ph) : 0;
                    pts[i] = d * t + n * (off + w);
                }
                // Lines are reported open even on the periodic path.
                yield return (pts, false);
            }
        }

        /// <summary>
        /// Plain dot product, used above to project the padded corners.
        /// </summary>
        internal static double Dot(Vec2 p, Vec2 q) { return p.X * q.X + p.Y * q.Y; }
    }

    /// <summary>Rows inset from the faces' edges, traced as contours of the distance to the edge. Needs the face outline.</summary>
    public sealed class CreaseOffsets : CreaseSource
    {
        [Category("2 Edge rows"), DisplayName("Row spacing (mm)"), Description("Distance between neighbouring rows (offsets of the faces' edges).")]
        public double Spacing { get; set; } = 4;
        [Category("2 Edge rows"), DisplayName("First row (mm)"), Description("Distance of the first row from the edge (0 = one row spacing).")]
        public double First { get; set; }
        [Category("2 Edge rows"), DisplayName("Rows"), Description("How many rows (0 = as many as fit).")]
        public int Count { get; set; }
        [Category("2 Edge rows"), DisplayName("Resolution (mm)"), Description("Grid the lines are traced on (0 = automatic); smaller follows tight corners more closely, slower.")]
        public double Resolution { get; set; }

        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            // An outline is required; without one, or with an empty one, no rows are made.
            if (Spacing <= 0.001 || f.Outline == null) yield break;
            if (f.Outline.IsEmpty) yield break;
            double first = First > 0 ? First : Spacing;
            // With Count, the reach is one spacing past the last row. For example, Spacing 4 and
            // Count 3 give first 4 and reach 16, with levels 4, 8 and 12. Without Count, rows run
            // up to Extent.
            double reach = Count > 0 ? first + (Count - 1) * Spacing + Spacing : f.Extent;
            var levels = new List<double>();
            // The level list is capped at 500 entries. Without Count, Extent 100 and spacing 4
            // give levels 4..96, 24 rows.
            for (int k = 0; (Count <= 0 || k < Count) && first + k * Spacing < reach && levels.Count < 500; k++) levels.Add(first + k * Spacing);
            // Automatic grid: the smallest of spacing/6, 1 mm and Extent/300, but never below 0.1.
            // Spacing 4 and Extent 100 give min(0.667, 1, 0.333) = 0.333 mm.
            double res = Resolution > 0 ? Resolution : Math.Max(0.1, Math.Min(Math.Min(Spacing / 6, 1), f.Extent / 300));
            var outline = f.Outline;
            // Points outside the outline get −1, which no level (all positive) equals, so traced
            // rows stay inside the faces. The distance search is given a limit one spacing past
            // the reach.
            Func<Vec2, double> dist = p => outline.Contains(p) ? outline.DistanceToEdge(p, reach + Spacing) : -1;
            foreach (var l in Contours.Trace(dist, levels, f, res)) yield return l;
        }
    }

    /// <summary>Concentric circles about a point.</summary>
    public sealed class CreaseRings : CreaseSource
    {
        [Category("2 Rings"), DisplayName("Centre X (mm)")]
        public double X { get; set; }
        [Category("2 Rings"), DisplayName("Centre Y (mm)")]
        public double Y { get; set; }
        [Category("2 Rings"), DisplayName("Ring spacing (mm)"), Description("Distance between neighbouring rings.")]
        public double Spacing { get; set; } = 5;
        [Category("2 Rings"), DisplayName("First radius (mm)"), Description("Radius of the innermost ring (0 = one spacing).")]
        public double First { get; set; }
        [Category("2 Rings"), DisplayName("Rings"), Description("How many rings (0 = out to the faces' far corner).")]
        public int Count { get; set; }

        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            if (Spacing <= 0.001) yield break;
            Vec2 c = new Vec2(X, Y);
            double first = First > 0 ? First : Spacing;
            double reach = f.Reach(c); // the far corner of the faces
            // At most 1000 rings. With Count set, every ring is drawn even past the reach.
            for (int k = 0; (Count <= 0 || k < Count) && k < 1000; k++)
            {
                double r = first + k * Spacing;
                // Without Count, rings stop at the first radius beyond the far corner. Reach 50,
                // first 5 and spacing 5 give radii 5..50: ten rings.
                if (Count <= 0 && r > reach) break;
                // Closed flag: the circle's last corner joins its first.
                yield return (Circle(c, r), true);
            }
        }
    }

    /// <summary>Straight lines all the way out from a centre (a blossom/compass set).</summary>
    public sealed class CreaseRays : CreaseSource
    {
        [Category("2 Rays"), DisplayName("Centre X (mm)")]
        public double X { get; set; }
        [Category("2 Rays"), DisplayName("Centre Y (mm)")]
        public double Y { get; set; }
        [Category("2 Rays"), DisplayName("Rays"), Description("Rays all the way round.")]
        public int Count { get; set; } = 12;
        [Category("2 Rays"), DisplayName("First ray (°)"), Description("Direction of the first ray (0 = to the right).")]
        public double Angle { get; set; }
        [Category("2 Rays"), DisplayName("Inner radius (mm)"), Description("The rays start this far from the centre (0 = at the centre; a ring there often looks cleaner).")]
        public double Inner { get; set; } = 2;

        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            if (Count <= 0) yield break;
            Vec2 c = new Vec2(X, Y);
            double reach = f.Reach(c);
            // Directions are spread by 360/Count, but no more than 720 rays are emitted.
            for (int k = 0; k < Math.Min(Count, 720); k++)
            {
                double a = (Angle + 360.0 * k / Count) * Math.PI / 180;
                Vec2 d = new Vec2(Math.Cos(a), Math.Sin(a));
                // Each ray is a single segment from the inner radius out to the reach, which lies
                // beyond the padded box in every direction.
                yield return (new[] { c + d * Inner, c + d * reach }, false);
            }
        }
    }

    /// <summary>Archimedean spirals about a centre: at angle θ from it they lie at radius Inner + Spacing·θ/2π, the given
    /// number turned evenly around. One spiral is one continuous line; several are rotated copies of it.</summary>
    public sealed class CreaseSpiral : CreaseSource
    {
        [Category("2 Spiral"), DisplayName("Centre X (mm)")]
        public double X { get; set; }
        [Category("2 Spiral"), DisplayName("Centre Y (mm)")]
        public double Y { get; set; }
        [Category("2 Spiral"), DisplayName("Turn spacing (mm)"), Description("Distance between neighbouring turns (between neighbouring arms with several).")]
        public double Spacing { get; set; } = 5;
        [Category("2 Spiral"), DisplayName("Arms"), Description("Spirals turned evenly about the centre.")]
        public int Arms { get; set; } = 1;
        [Category("2 Spiral"), DisplayName("Inner radius (mm)"), Description("The arms start this far from the centre.")]
        public double Inner { get; set; }
        [Category("2 Spiral"), DisplayName("Start (°)"), Description("Where the first arm starts.")]
        public double Angle { get; set; }
        [Category("2 Spiral"), DisplayName("Clockwise")]
        public bool Clockwise { get; set; }

        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            // Arms are clamped to 1..64 before anything else.
            int arms = Math.Max(1, Math.Min(Arms, 64));
            if (Spacing <= 0.001) yield break;
            Vec2 c = new Vec2(X, Y);
            // One more spacing past the far corner lets the last turn clear the whole box.
            double reach = f.Reach(c) + Spacing;
            // One full turn adds Spacing × arms of radius. With the arms interleaved evenly,
            // neighbours end up Spacing apart: spacing 5 with two arms gives 10 mm per turn per
            // arm, with arms 180° apart.
            double grow = Spacing * arms / (2 * Math.PI); // radius per radian of the turn
            // (reach − Inner)/(Spacing·arms) is the number of turns per arm. Above 500 the note is
            // added and nothing is drawn.
            if ((reach - Inner) / (Spacing * arms) > 500) { f.Notes.Add(Name + ": more than 500 turns — raise the spacing"); yield break; }
            double sign = Clockwise ? -1 : 1;
            for (int arm = 0; arm < arms; arm++)
            {
                var pts = new List<Vec2>();
                double a0 = (Angle + 360.0 * arm / arms) * Math.PI / 180, th = 0;
                while (true)
                {
                    double r = Inner + grow * th, a = a0 + sign * th;
                    pts.Add(c + new Vec2(Math.Cos(a), Math.Sin(a)) * r);
                    // The first point past the reach is kept as the end of the arm.
                    if (r > reach) break;
                    // At r = 1 the step is 10° (0.1745 rad); at r = 50 it is 0.01 rad, a chord of
                    // about 0.5 mm.
                    th += Math.Min(10 * Math.PI / 180, 0.5 / Math.Max(0.5, r)); // ≤ 10° near the centre, ½ mm chord far out
                }
                yield return (pts.ToArray(), false);
            }
        }
    }

    /// <summary>Contour lines of a formula over x, y and L (length around a closed surface, else 0): a crease
    /// wherever it is a multiple of Step (plus Level).</summary>
    public sealed class CreaseContours : CreaseSource
    {
        [Category("2 Contours"), DisplayName("Formula"), Description("A value at each point from x, y (mm on the faces) and L (the length around a closed surface, else 0); a crease runs wherever it is a multiple of Step (+ Level). E.g. sqrt(x^2+y^2) (rings), y - 3*sin(2*pi*x/20) (waves), x*y/10 (hyperbolas), 10*noise(x/15, y/15) (topographic lines). Functions as for the layers.")]
        public string Formula { get; set; } = "y - 3*sin(2*pi*x/20)";
        [Category("2 Contours"), DisplayName("Step"), Description("Value between neighbouring lines.")]
        public double Step { get; set; } = 4;
        [Category("2 Contours"), DisplayName("Level"), Description("Shifts the lines: they run where the formula is Level + k × Step.")]
        public double Level { get; set; }
        [Category("2 Contours"), DisplayName("Resolution (mm)"), Description("Grid the lines are traced on (0 = automatic).")]
        public double Resolution { get; set; }

        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            if (Step <= 1e-9 || string.IsNullOrWhiteSpace(Formula)) yield break;
            GeoExpression g;
            // A bad formula surfaces as an InvalidOperationException named after this crease.
            // Because Curves is an iterator, it is thrown when enumeration reaches this point.
            try { g = GeoExpression.Compile(Formula, new[] { "x", "y", "L" }); }
            catch (FormatException ex) { throw new InvalidOperationException(Name + ": " + ex.Message); }
            // One buffer is reused for every evaluation; L stays at the period, while x and y are
            // overwritten on each call of field.
            var vars = new double[3] { 0, 0, f.Period };
            Func<Vec2, double> field = p => { vars[0] = p.X; vars[1] = p.Y; return g.Eval(vars); };
            double res = Resolution > 0 ? Resolution : Math.Max(0.1, Math.Min(0.5, f.Extent / 300));
            double lo = double.MaxValue, hi = double.MinValue;
            // The value range is estimated from a 41 × 41 grid over the unpadded box, skipping NaN
            // and infinite values.
            for (int i = 0; i <= 40; i++)
                for (int j = 0; j <= 40; j++)
                {
                    double v = field(new Vec2(f.Min.X + (f.Max.X - f.Min.X) * i / 40.0, f.Min.Y + (f.Max.Y - f.Min.Y) * j / 40.0));
                    if (!double.IsNaN(v) && !double.IsInfinity(v)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
                }
            // No finite sample means no range, so no lines.
            if (lo > hi) yield break;
            // Example: lo −3.2, hi 47, Level 0, Step 4 give first = floor(−0.8) − 1 = −2 and last
            // = ceil(11.75) + 1 = 13, so 16 levels from −8 to 52. The extra level on each side
            // covers values the coarse grid missed.
            double first = Math.Floor((lo - Level) / Step) - 1, last = Math.Ceiling((hi - Level) / Step) + 1;
            if (last - first > 500) { f.Notes.Add(Name + ": more than 500 lines — raise the step"); yield break; }
            var levels = Enumerable.Range(0, (int)(last - first) + 1).Select(k => Level + (first + k) * Step).ToList();
            // Tracing runs on the finer grid res over the field itself, not the 41 × 41 samples.
            foreach (var l in Contours.Trace(field, levels, f, res)) yield return l;
        }
    }
}
