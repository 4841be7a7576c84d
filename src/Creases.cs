/*
 * Produces families of crease lines for surface decoration, each as a lazily yielded array of mm
 * points with a flag saying whether to close it into a ring. Every CreaseSource subclass reads its
 * own settings plus one shared CreaseFrame, which gives the window to cover, the faces' outline,
 * and the period when the faces close around. Sources append to the frame's Notes whenever they
 * refit or reject an input, and because the Curves methods are iterators, those notes appear only
 * while the result is being enumerated. Lines, helices, rings, rays and spirals build their
 * geometry directly; edge offsets and formula contours define a value at each point and pass the
 * wanted levels to Contours.Trace. The XmlInclude list lets a list of sources be serialized
 * through the base type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>Where, and over how much, the crease sources draw — one frame for all of them.</summary>
    public sealed class CreaseFrame
    {
        /// <summary>The canvas' mapped x–y window (mm); y rises upwards, as on the canvas.</summary>
        public Vec2 Min, Max;
        /// <summary>What the faces cover: the seed layers' outlines, so nothing outside the faces is used.</summary>
        public FaceOutline Outline;
        /// <summary>What the lines close around, in mm — 0 when they do not.</summary>
        public double Period;
        /// <summary>Where that closed stretch starts (the face's parameter range).</summary>
        public double PeriodStart;
        /// <summary>Room kept around the mapped window, in mm, so a ring just outside still shows.</summary>
        public const double Pad = 6;

        /// <summary>The larger of the frame's width and height.</summary>
        public double Extent => Math.Max(Max.X - Min.X, Max.Y - Min.Y);

        /// <summary>The frame, widened by the pad on every side.</summary>
        public Vec2 PadMin => Min - new Vec2(6, 6);
        /// <summary>
        /// The pad is added on both axes, so the padded window is 12 mm wider and 12 mm taller than
        /// the mapped one.
        /// </summary>
        public Vec2 PadMax => Max + new Vec2(6, 6);

        /// <summary>How far a point can be from the frame — for covering the whole area with rings and the like.</summary>
        public double Reach(Vec2 p) => new[] { PadMin, new Vec2(PadMax.X, PadMin.Y), PadMax, new Vec2(PadMin.X, PadMax.Y) }.Max(c => (c - p).Length);

        /// <summary>Notes collected while drawing — anything not usable as typed.</summary>
        public readonly List<string> Notes = new List<string>();
    }

    /// <summary>A source of crease lines: lines by a rule, in the faces' mm coordinates (x across, y upwards). On a closed surface (a vase) think in the unrolled faceplate (x = the way round, mm).</summary>
    [XmlInclude(typeof(CreaseLines))][XmlInclude(typeof(CreaseOffsets))][XmlInclude(typeof(CreaseRings))]
    [XmlInclude(typeof(CreaseRays))][XmlInclude(typeof(CreaseSpiral))][XmlInclude(typeof(CreaseContours))][XmlInclude(typeof(CreaseHelix))]
    public abstract class CreaseSource
    {
        [System.ComponentModel.Category("1 Creases"), System.ComponentModel.DisplayName("Enabled")]
        public bool Enabled { get; set; } = true;
        [System.ComponentModel.Category("1 Creases"), System.ComponentModel.DisplayName("Name")]
        public string Name { get; set; } = "";

        /// <summary>Each crease line as its points and whether to close it into a ring.</summary>
        internal abstract IEnumerable<(Vec2[] Points, bool Closed)> Curves(CreaseFrame f);

        /// <summary>
        /// The leading glyph marks enabled and disabled sources differently wherever the source is
        /// listed as text.
        /// </summary>
        public override string ToString() => (Enabled ? "╱" : "◇") + " " + Name;

        /// <summary>A circle being straight segments: as many as the circle asks for (about every half mm).</summary>
        internal static Vec2[] Circle(Vec2 c, double r)
        {
            // Ring segments are about 0.5 mm long, with at least 24 and at most 2000 points,
            // rounded up to a multiple of four. For r = 10: 2π·10/0.5 = 125.7 gives 126, which
            // rounds up to 128. For r = 1: 12.6 gives 13, which is raised to 24.
            int n = Math.Max(24, Math.Min(2000, (int)Math.Ceiling(2 * Math.PI * r / 0.5))); n += (4 - n % 4) % 4;
            // Since n is a multiple of four, the points at k = 0, n/4, n/2 and 3n/4 fall exactly
            // on the four axis directions from the centre.
            return Enumerable.Range(0, n).Select(k => c + new Vec2(Math.Cos(2 * Math.PI * k / n), Math.Sin(2 * Math.PI * k / n)) * r).ToArray();
        }
    }

    /// <summary>Straight lines across the faces, optionally waved along their own direction. A "spacing" and "wavelength" along a line that closes around a surface are fitted so a whole number goes around, so the groove closes evenly; on a flat face they are used as typed.</summary>
    public sealed class CreaseLines : CreaseSource
    {
        [System.ComponentModel.Category("2 Lines"), System.ComponentModel.DisplayName("Line spacing (mm)"), System.ComponentModel.Description("Distance between neighbouring lines (fitted so a whole number goes around a closed surface).")]
        public double Spacing { get; set; } = 5;
        [System.ComponentModel.Category("2 Lines"), System.ComponentModel.DisplayName("Direction (°)"), System.ComponentModel.Description("Direction of the lines against the canvas X: 0 = left–right (rings around a vase), 90 = up–down.")]
        public double Angle { get; set; } = 0;
        [System.ComponentModel.Category("2 Lines"), System.ComponentModel.DisplayName("Shift (mm)"), System.ComponentModel.Description("Moves all lines across their direction.")]
        public double Shift { get; set; } = 0;
        [System.ComponentModel.Category("3 Wave"), System.ComponentModel.DisplayName("Wave amplitude (mm)"), System.ComponentModel.Description("0 = straight lines; otherwise each line waves across its direction by up to this much.")]
        public double Amplitude { get; set; } = 0;
        [System.ComponentModel.Category("3 Wave"), System.ComponentModel.DisplayName("Wavelength (mm)"), System.ComponentModel.Description("Length of one wave along the line (fitted around a closed surface for lines around it).")]
        public double Wavelength { get; set; } = 20;
        [System.ComponentModel.Category("3 Wave"), System.ComponentModel.DisplayName("Phase (°)"), System.ComponentModel.Description("Shifts the waves along the lines.")]
        public double Phase { get; set; } = 0;
        [System.ComponentModel.Category("3 Wave"), System.ComponentModel.DisplayName("Phase step (°)"), System.ComponentModel.Description("Phase added from one line to the next: 0 = parallel waves, 180 = alternating (cells), other values lean the pattern.")]
        public double PhaseStep { get; set; } = 0;

        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            if (Spacing <= 0.001) yield break;
            // d runs along each line and n is d turned a quarter turn anticlockwise. Line k is the
            // set of points d·t + n·(Shift + k·s), so offsets are measured along n.
            double a = Angle * Math.PI / 180; Vec2 d = new Vec2(Math.Cos(a), Math.Sin(a)), n = new Vec2(-d.Y, d.X);
            // amp decides whether waves are sampled at all. The signed Amplitude is still used
            // later, so a negative amplitude flips the wave to the other side.
            double amp = Math.Abs(Amplitude), wave = Wavelength > 0.001 ? Wavelength : 20, s = Spacing;
            Vec2[] pad = { f.PadMin, new Vec2(f.PadMax.X, f.PadMin.Y), f.PadMax, new Vec2(f.PadMin.X, f.PadMax.Y) };
            // Exactly horizontal lines on a closed surface run around it, so their length rather
            // than their spacing must close.
            bool axial = f.Period > 0 && Math.Abs(d.Y) < 1e-9; // lines running the way around a closed surface
            int last, first; double t0, t1;

            if (f.Period > 0 && !axial) // lines across the way around a closed surface: a whole number of them around, so the grooves close
            {
                // A line shifted one period along x moves Period·|d.Y| across its own direction,
                // so a whole number of lines must fit in that gap. For example, Period 100 at 90°
                // with Spacing 6 gives round(16.7) = 17 lines, 5.882 mm apart.
                double gap = f.Period * Math.Abs(d.Y);
                var ticks = Math.Max(1, (int)Math.Round(gap / s));
                if (Math.Abs(gap / ticks - s) > 1e-9) f.Notes.Add($"{Name}: spacing fitted around to {gap / ticks:0.###} mm ({ticks} lines)");
                s = gap / ticks;
                first = 0;
                // Only one period's worth of lines is made, indices 0 to ticks − 1, because the
                // next index would lie exactly one period along.
                last = ticks - 1;
                if (amp > 0 && Math.Abs(d.X) > 1e-9) f.Notes.Add(Name + ": slanted waves may not close around (the wave runs along the slant)");
                // Each line's t range is set where it meets the bottom and top of the padded
                // window, widened by the amplitude so waves that swing out still cross the window
                // edge.
                double lo = f.PadMin.Y - amp, hi = f.PadMax.Y + amp; t0 = double.MaxValue; t1 = double.MinValue;
                for (int t = 0; t <= last; t++) foreach (double v in new[] { lo, hi })
                {
                    // Solves d.Y·t + n.Y·offset = v for t. d.Y is nonzero here because the axial
                    // case is excluded.
                    double x = (v - n.Y * (Shift + t * s)) / d.Y; t0 = Math.Min(t0, x); t1 = Math.Max(t1, x);
                }
            }
            else
            {
                // Projecting the padded corners onto n and d gives the span of offsets the lines
                // must cover and the span of t each line must run over.
                var across = pad.Select(p => Dot(p, n)).ToArray();
                var along = pad.Select(p => Dot(p, d)).ToArray();
                double w = amp + Shift;
                // Indices are widened by the amplitude and the shift, plus one spare line on each
                // side, so every offset Shift + k·s whose wave can enter the window is included.
                first = (int)Math.Floor((across.Min() - w) / s) - 1;
                last = (int)Math.Ceiling((across.Max() + amp - Shift) / s) + 1;
                t0 = along.Min(); t1 = along.Max();
                if (axial) // the waves themselves close around the surface too: the length is a whole number of them
                {
                    // With d = (1,0), t equals x, so t runs over [PeriodStart, PeriodStart +
                    // Period]. With d = (−1,0), x = −t, so the same x range becomes t in
                    // [−(PeriodStart + Period), −PeriodStart].
                    t0 = d.X > 0 ? f.PeriodStart : -(f.PeriodStart + f.Period); t1 = t0 + f.Period;
                    // The wavelength is fitted the same way as the spacing. Period 100 with
                    // wavelength 30 gives round(3.33) = 3 waves, each 33.333 mm long.
                    if (amp > 0) { var waves = Math.Max(1, (int)Math.Round(f.Period / wave)); if (Math.Abs(f.Period / waves - wave) > 1e-9) f.Notes.Add($"{Name}: wavelength fitted around to {f.Period / waves:0.###} mm ({waves} waves)"); wave = f.Period / waves; }
                }
            }
            // Stops with a note rather than produce more than 2,000 lines.
            if (last - first > 2000) { f.Notes.Add(Name + ": more than 2,000 lines — raise the spacing"); yield break; }
            // Waves are sampled every 0.5 mm, or every 1/24 of a wavelength if that is shorter;
            // straight lines are a single segment from t0 to t1. A 20 mm wave gives 0.5 mm steps,
            // so 300 mm of line takes 600 segments.
            double step = amp > 0 ? Math.Min(wave / 24, 0.5) : t1 - t0;
            int segs = Math.Max(1, (int)Math.Ceiling((t1 - t0) / step));
            if (segs > 20000) { f.Notes.Add(Name + ": the lines are too long for the wave sampling"); yield break; }
            for (int k = first; k <= last; k++)
            {
                // Each line gets its own phase, Phase + k·PhaseStep degrees, so with 180
                // neighbouring lines swing in opposite directions.
                double offs = Shift + k * s, ph = (Phase + k * PhaseStep) * Math.PI / 180;
                var pts = new Vec2[segs + 1];
                for (int i = 0; i <= segs; i++)
                {
                    double t = t0 + (t1 - t0) * i / segs;
                    // The wave is measured from t0, so on an axial line it starts at the same
                    // phase at both ends of the period.
                    double wander = amp > 0 ? Amplitude * Math.Sin(2 * Math.PI * (t - t0) / wave + ph) : 0;
                    pts[i] = d * t + n * (offs + wander);
                }
                yield return (pts, false);
            }
        }
        /// <summary>
        /// The dot product of p and q: the length of p along q when q is a unit vector.
        /// </summary>
        internal static double Dot(Vec2 p, Vec2 q) => p.X * q.X + p.Y * q.Y;
    }

    /// <summary>A helix (twisted screw-line): the lines meet the way around at a constant angle — a crease twisted around a vase (a small angle reads as rings, a large one as cuts running along the axis).</summary>
    public sealed class CreaseHelix : CreaseSource
    {
        [System.ComponentModel.Category("2 Helix"), System.ComponentModel.DisplayName("Lines around"), System.ComponentModel.Description("How many helical lines start around the face: a whole number, so they close at the seam.")]
        public int Count { get; set; } = 6;
        [System.ComponentModel.Category("2 Helix"), System.ComponentModel.DisplayName("Angle (°)"), System.ComponentModel.Description("The lines' angle against the way around: small = steep turns close to rings, large = running along the axis (1 … 89).")]
        public double Angle { get; set; } = 25;
        [System.ComponentModel.Category("2 Helix"), System.ComponentModel.DisplayName("Left-handed"), System.ComponentModel.Description("Off: right-handed, as a common thread; on: the other way round.")]
        public bool LeftHanded { get; set; }
        [System.ComponentModel.Category("2 Helix"), System.ComponentModel.DisplayName("Shift"), System.ComponentModel.Description("Moves all lines across by this share of their spacing: 0.5 = half way to the next line.")]
        public double Shift { get; set; }

        /// <summary>
        /// The angle's magnitude is clamped to 1–89°, and the hand only sets the sign, so tan and
        /// sin stay finite and nonzero.
        /// </summary>
        internal double Radians => (LeftHanded ? -1 : 1) * Math.Max(1, Math.Min(89, Math.Abs(Angle))) * Math.PI / 180;
        /// <summary>
        /// Count lines share one period along x, and a shift of Period/Count along x puts them
        /// Period·|sin|/Count apart across. Period 200 at 30° with 6 lines gives 200·0.5/6 = 16.667
        /// mm.
        /// </summary>
        internal double SpacingOn(double period) => period * Math.Abs(Math.Sin(Radians)) / Math.Max(1, Count);
        /// <summary>
        /// along is the line direction at the helix angle and across is that direction turned a
        /// quarter turn, the axis in which Offset is measured.
        /// </summary>
        internal (Vec2 along, Vec2 across) Frame() => (new Vec2(Math.Cos(Radians), Math.Sin(Radians)), new Vec2(-Math.Sin(Radians), Math.Cos(Radians)));
        /// <summary>
        /// Shift is a share of the spacing: 0.5 places each line halfway to the next.
        /// </summary>
        internal double Offset(int k, double period) => (k + Shift) * SpacingOn(period);
        internal static string Needs(string name) { return name + ": a helix needs a face that closes around an axis (Mapping = Cylindrical)"; }

        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            // A helix is only defined with a period to wrap around, so without one the source adds
            // a note and yields nothing.
            if (f.Period <= 0) { f.Notes.Add(Needs(Name)); yield break; }
            var (d, n) = Frame();
            double spacing = SpacingOn(f.Period);
            // This note is added on every run, not only when an input is changed. Period·|tan| is
            // how far one line climbs along the axis per turn: 200 mm at 30° gives 115.47 mm.
            f.Notes.Add($"{Name}: {Math.Max(1, Count)} lines around, {spacing:0.###} mm apart across, a turn every {f.Period * Math.Abs(Math.Tan(Radians)):0.##} mm along the axis");
            double ylo = f.PadMin.Y, yhi = f.PadMax.Y;
            // A Count of zero or less is treated as one line here, matching SpacingOn.
            for (int k = 0; k < Math.Max(1, Count); k++)
            {
                Vec2 o = n * Offset(k, f.Period);
                // Each line is one straight segment cut where it meets the bottom and top of the
                // padded window. Min and Max order the ends, because a left-handed angle makes d.Y
                // negative.
                double t0 = (ylo - o.Y) / d.Y, t1 = (yhi - o.Y) / d.Y;
                yield return (new[] { o + d * Math.Min(t0, t1), o + d * Math.Max(t0, t1) }, false);
            }
        }
    }

    /// <summary>Rows following the faces' edges, a constant distance apart (mm): like offsets of the faces' outline.</summary>
    public sealed class CreaseOffsets : CreaseSource
    {
        [System.ComponentModel.Category("2 Edge rows"), System.ComponentModel.DisplayName("Row spacing (mm)"), System.ComponentModel.Description("Distance between neighbouring rows (offsets of the faces' edges).")]
        public double Spacing { get; set; } = 4;
        [System.ComponentModel.Category("2 Edge rows"), System.ComponentModel.DisplayName("First row (mm)"), System.ComponentModel.Description("Distance of the first row from the edge (0 = one row spacing).")]
        public double First { get; set; } = 0;
        [System.ComponentModel.Category("2 Edge rows"), System.ComponentModel.DisplayName("Rows"), System.ComponentModel.Description("How many rows (0 = as many as fit).")]
        public int Count { get; set; } = 0;
        [System.ComponentModel.Category("2 Edge rows"), System.ComponentModel.DisplayName("Resolution (mm)"), System.ComponentModel.Description("Grid the lines are traced on (0 = automatic); smaller follows tight corners more closely, slower.")]
        public double Resolution { get; set; } = 0;

        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            if (Spacing <= 0.001 || f.Outline == null) yield break;
            if (f.Outline.IsEmpty) yield break; // nothing to offset
            // A First of zero means the first row lies one spacing in.
            double first = First > 0 ? First : Spacing;
            // With a row count, reach ends one spacing past the last row, so all Count rows pass
            // the test below. For example, Spacing 4, First 0 and Count 3 give reach 16 and rows
            // at 4, 8 and 12. With no count, the rows run out to the frame's extent.
            double reach = Count > 0 ? first + (Count - 1) * Spacing + Spacing : f.Extent;
            var radii = new List<double>();
            // Never more than 500 rows.
            for (int k = 0; (Count <= 0 || k < Count) && first + k * Spacing < reach && radii.Count < 500; k++) radii.Add(first + k * Spacing);
            // The automatic grid is a sixth of the spacing, at most 1 mm and at most 1/300 of the
            // extent, but never finer than 0.1 mm. Spacing 4 with extent 50 gives 0.167 mm.
            double res = Resolution > 0 ? Resolution : Math.Max(0.1, Math.Min(Math.Min(Spacing / 6, 1), f.Extent / 300));
            FaceOutline o = f.Outline;
            // Inside the outline the value is the distance to the edge, with reach + Spacing
            // passed as the second argument. Outside it is −1, below every row distance (all of
            // them are positive), so rows are traced only inside the faces.
            Func<Vec2, double> valueAt = p => o.Contains(p) ? o.DistanceToEdge(p, reach + Spacing) : -1;
            foreach (var l in Contours.Trace(valueAt, radii, f, res)) yield return l;
        }
    }

    /// <summary>Concentric rings around a centre, a constant distance apart (mm).</summary>
    public sealed class CreaseRings : CreaseSource
    {
        [System.ComponentModel.Category("2 Rings"), System.ComponentModel.DisplayName("Centre X (mm)")] public double X { get; set; } = 0;
        [System.ComponentModel.Category("2 Rings"), System.ComponentModel.DisplayName("Centre Y (mm)")] public double Y { get; set; } = 0;
        [System.ComponentModel.Category("2 Rings"), System.ComponentModel.DisplayName("Ring spacing (mm)"), System.ComponentModel.Description("Distance between neighbouring rings.")] public double Spacing { get; set; } = 5;
        [System.ComponentModel.Category("2 Rings"), System.ComponentModel.DisplayName("First radius (mm)"), System.ComponentModel.Description("Radius of the innermost ring (0 = one spacing).")] public double First { get; set; } = 0;
        [System.ComponentModel.Category("2 Rings"), System.ComponentModel.DisplayName("Rings"), System.ComponentModel.Description("How many rings (0 = out to the faces' far corner).")] public int Count { get; set; } = 0;
        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            if (Spacing <= 0.001) yield break;
            Vec2 c = new Vec2(X, Y);
            // reach is the distance from the centre to the farthest padded corner. Centred in a
            // window whose corners lie 70.7 mm away, with spacing 5, rings run from 5 to 70 mm,
            // which is 14 rings.
            double first = First > 0 ? First : Spacing, reach = f.Reach(c);
            // At most 1000 rings, even when Count asks for more.
            for (int k = 0; (Count <= 0 || k < Count) && k < 1000; k++)
            {
                double r = first + k * Spacing;
                // Only the uncounted case stops at the far corner. A set Count is drawn in full
                // even where rings lie wholly outside the window.
                if (Count <= 0 && r > reach) break;
                yield return (Circle(c, r), true);
            }
        }
    }

    /// <summary>Straight lines from a centre out (mm point + angle in degrees).</summary>
    public sealed class CreaseRays : CreaseSource
    {
        [System.ComponentModel.Category("2 Rays"), System.ComponentModel.DisplayName("Centre X (mm)")] public double X { get; set; } = 0;
        [System.ComponentModel.Category("2 Rays"), System.ComponentModel.DisplayName("Centre Y (mm)")] public double Y { get; set; } = 0;
        [System.ComponentModel.Category("2 Rays"), System.ComponentModel.DisplayName("First ray (°)"), System.ComponentModel.Description("Direction of the first ray (0 = to the right).")] public double Angle { get; set; } = 0;
        [System.ComponentModel.Category("2 Rays"), System.ComponentModel.DisplayName("Rays"), System.ComponentModel.Description("Rays all the way round.")] public int Count { get; set; } = 12;
        [System.ComponentModel.Category("2 Rays"), System.ComponentModel.DisplayName("Inner radius (mm)"), System.ComponentModel.Description("The rays start this far from the centre (0 = at the centre; a ring there often looks cleaner).")] public double Inner { get; set; } = 2;
        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            if (Count <= 0) yield break;
            Vec2 c = new Vec2(X, Y);
            double reach = f.Reach(c);
            // At most 720 rays are drawn, but the angle step still divides by Count.
            for (int k = 0; k < Math.Min(Count, 720); k++)
            {
                // Rays are evenly spaced by 360/Count degrees from Angle. Count 12 with Angle 0
                // gives a ray every 30°.
                double a = (Angle + 360.0 * k / Count) * Math.PI / 180;
                Vec2 d = new Vec2(Math.Cos(a), Math.Sin(a));
                // Each ray runs from the inner radius out to the farthest padded corner, so it
                // always crosses the whole window.
                yield return (new[] { c + d * Inner, c + d * reach }, false);
            }
        }
    }

    /// <summary>An archimedean spiral about a centre (mm): one spacing added per turn (per arm).</summary>
    public sealed class CreaseSpiral : CreaseSource
    {
        [System.ComponentModel.Category("2 Spiral"), System.ComponentModel.DisplayName("Centre X (mm)")] public double X { get; set; } = 0;
        [System.ComponentModel.Category("2 Spiral"), System.ComponentModel.DisplayName("Centre Y (mm)")] public double Y { get; set; } = 0;
        [System.ComponentModel.Category("2 Spiral"), System.ComponentModel.DisplayName("Turn spacing (mm)"), System.ComponentModel.Description("Distance between neighbouring turns (between neighbouring arms with several).")] public double Spacing { get; set; } = 5;
        [System.ComponentModel.Category("2 Spiral"), System.ComponentModel.DisplayName("Start (°)"), System.ComponentModel.Description("Where the first arm starts.")] public double Angle { get; set; } = 0;
        [System.ComponentModel.Category("2 Spiral"), System.ComponentModel.DisplayName("Arms"), System.ComponentModel.Description("Spirals turned evenly about the centre.")] public int Arms { get; set; } = 1;
        [System.ComponentModel.Category("2 Spiral"), System.ComponentModel.DisplayName("Clockwise")] public bool Clockwise { get; set; } = false;
        [System.ComponentModel.Category("2 Spiral"), System.ComponentModel.DisplayName("Inner radius (mm)"), System.ComponentModel.Description("The arms start this far from the centre.")] public double Inner { get; set; } = 0;
        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            // The arm count is clamped to 1–64 before any other check.
            int arms = Math.Max(1, Math.Min(Arms, 64));
            if (Spacing <= 0.001) yield break;
            Vec2 c = new Vec2(X, Y);
            // Each arm's radius grows by Spacing·arms per full turn. Because the arms are turned
            // evenly, neighbouring arms end up Spacing apart: Spacing 5 with 3 arms grows 15 mm
            // per turn, and the arms start 120° apart. The extra spacing on reach makes the last
            // turn pass the far corner.
            double reach = f.Reach(c) + Spacing, grow = Spacing * arms / (2 * Math.PI);
            // Stops with a note rather than trace more than 500 turns per arm.
            if ((reach - Inner) / (Spacing * arms) > 500) { f.Notes.Add(Name + ": more than 500 turns — raise the spacing"); yield break; }
            double sign = Clockwise ? -1 : 1;
            for (int arm = 0; arm < arms; arm++)
            {
                var pts = new List<Vec2>();
                double a0 = (Angle + 360.0 * arm / arms) * Math.PI / 180, t = 0;
                while (true)
                {
                    double r = Inner + grow * t;
                    Vec2 d = new Vec2(Math.Cos(a0 + sign * t), Math.Sin(a0 + sign * t));
                    pts.Add(c + d * r);
                    // The point beyond reach is added before the loop breaks, so every arm ends
                    // outside the window.
                    if (r > reach) break;
                    // The angle step keeps segments about 0.5 mm long: 0.05 rad at r = 10. Near
                    // the centre it is capped at 10°, and below r = 0.5 the step is held at 1 rad
                    // before that cap applies.
                    t += Math.Min(Math.PI / 18, 0.5 / Math.Max(0.5, r));
                }
                yield return (pts.ToArray(), false);
            }
        }
    }

    /// <summary>Contour lines of a height-like formula in the faces' mm (x, y) and in length (L); a line runs where the value is a multiple of Step — rings (sqrt(x^2+y^2)), unevenly spaced rings ((x^2+y^2)/10), waves (y - 3*sin(2*pi*x/20)), hyperbolas (x*y/10), topographic lines (10*noise(x/15, y/15)). Level shifts them; Resolution sets the grid (0 = automatic).</summary>
    public sealed class CreaseContours : CreaseSource
    {
        [System.ComponentModel.Category("2 Contours"), System.ComponentModel.DisplayName("Formula"), System.ComponentModel.Description("A value at each point from x, y (mm on the faces) and L (the length around a closed surface, else 0); a crease runs wherever it is a multiple of Step (+ Level). E.g. sqrt(x^2+y^2) (rings), y - 3*sin(2*pi*x/20) (waves), x*y/10 (hyperbolas), 10*noise(x/15, y/15) (topographic lines). Functions as for the layers.")]
        public string Formula { get; set; } = "y - 3*sin(2*pi*x/20)";
        [System.ComponentModel.Category("2 Contours"), System.ComponentModel.DisplayName("Step"), System.ComponentModel.Description("Value between neighbouring lines.")]
        public double Step { get; set; } = 4;
        [System.ComponentModel.Category("2 Contours"), System.ComponentModel.DisplayName("Level"), System.ComponentModel.Description("Shifts the lines: they run where the formula is Level + k × Step.")]
        public double Level { get; set; } = 0;
        [System.ComponentModel.Category("2 Contours"), System.ComponentModel.DisplayName("Resolution (mm)"), System.ComponentModel.Description("Grid the lines are traced on (0 = automatic).")]
        public double Resolution { get; set; } = 0;

        internal override IEnumerable<(Vec2[], bool)> Curves(CreaseFrame f)
        {
            if (Step <= 1e-9) yield break;
            if (string.IsNullOrWhiteSpace(Formula)) yield break;
            GeoExpression ge;
            // Formula errors are reported as InvalidOperationException, with the source's name put
            // in front of the message.
            try { ge = GeoExpression.Compile(Formula, new[] { "x", "y", "L" }); }
            catch (FormatException ex) { throw new InvalidOperationException(Name + ": " + ex.Message); }
            // One argument array is reused for every evaluation. L is fixed to the period, which
            // is 0 when the faces do not close around.
            var args = new double[3]; args[2] = f.Period;
            Func<Vec2, double> valueAt = p => { args[0] = p.X; args[1] = p.Y; return ge.Eval(args); };
            // The automatic grid is 1/300 of the extent, kept between 0.1 and 0.5 mm.
            double res = Resolution > 0 ? Resolution : Math.Max(0.1, Math.Min(0.5, f.Extent / 300));
            // range over the frame to find the lines
            double vlo = double.MaxValue, vhi = double.MinValue;
            // The value range is estimated on a 41 × 41 grid over the unpadded window, and points
            // where the formula is not a finite number are skipped.
            const int samples = 40; double sx = f.Max.X - f.Min.X, sy = f.Max.Y - f.Min.Y;
            for (int i = 0; i <= samples; i++) for (int j = 0; j <= samples; j++)
            {
                double v = valueAt(new Vec2(f.Min.X + sx * i / samples, f.Min.Y + sy * j / samples));
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                vlo = Math.Min(vlo, v); vhi = Math.Max(vhi, v);
            }
            // If no sample gave a finite value, the range stays inverted and nothing is drawn.
            if (vlo > vhi) yield break;
            // One spare level on each side allows for extremes that fall between samples. Values 0
            // to 10 with Level 0 and Step 4 give k from −1 to 4, so the levels are −4, 0, 4, 8, 12
            // and 16.
            int kMin = (int)Math.Floor((vlo - Level) / Step) - 1, kMax = (int)Math.Ceiling((vhi - Level) / Step) + 1;
            // Stops with a note rather than trace more than 500 levels.
            if (kMax - kMin > 500) { f.Notes.Add(Name + ": more than 500 lines — raise the step"); yield break; }
            var lines = Enumerable.Range(kMin, kMax - kMin + 1).Select(k => Level + k * Step).ToList();
            foreach (var l in Contours.Trace(valueAt, lines, f, res)) yield return l;
        }
    }
}
