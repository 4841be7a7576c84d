using System; using System.Collections.Generic; using System.Linq;
using System.ComponentModel; using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>A generator that lays shapes / bodies / points along curves on the faces, with a draggable
    /// handle (where the generator has one), its own properties, a size taper and a rotation.</summary>
    [XmlInclude(typeof(GenLines)), XmlInclude(typeof(GenOffsets)), XmlInclude(typeof(GenRings)), XmlInclude(typeof(GenRays)),
     XmlInclude(typeof(GenSpiral)), XmlInclude(typeof(GenContours)), XmlInclude(typeof(GenFill)), XmlInclude(typeof(GenBlend)),
     XmlInclude(typeof(GenCircles)), XmlInclude(typeof(GenImage)), XmlInclude(typeof(GenFlow)), XmlInclude(typeof(GenText)),
     XmlInclude(typeof(GenPartContours)), XmlInclude(typeof(GenSketch)), XmlInclude(typeof(GenGrowth))]
    public abstract class PointGenerator
    {
        [Category("1 Generator"), DisplayName("Enabled")] public bool Enabled { get; set; } = true;
        [Category("1 Generator"), DisplayName("Name")] public string Name { get; set; } = "";
        [Category("3 Points"), DisplayName("Spacing (mm)"),
         Description("Distance between neighbouring points along each curve (a closed curve gets a whole number, evenly). Random fill: the least distance.")]
        public double Spacing { get; set; } = 6;
        [Category("3 Points"), DisplayName("Start inset (mm)"), Description("Open curves: the first point this far from the curve's start (and the last from its end).")] public double Inset { get; set; }
        [Category("3 Points"), DisplayName("Stagger"), Description("Every other curve's points shifted by half a spacing (a brick pattern between neighbouring rows).")] public bool Stagger { get; set; }
        [Category("3 Points"), DisplayName("Jitter (mm)"), Description("Moves each point randomly by up to this much (the same for the same Seed).")] public double Jitter { get; set; }
        [Category("3 Points"), DisplayName("Seed"), Description("Another number gives another jitter / random fill.")] public int Seed { get; set; } = 1;
        [Category("4 Size and rotation"), DisplayName("Size (%)"), Description("Size of this generator's shapes / bodies against the Size of the shape / body (100 = as set there).")] public double SizePercent { get; set; } = 100;
        [Category("4 Size and rotation"), DisplayName("Size at the end (%)"), Description("Size at the end of the taper: along each curve at its end, or across the curves on the last one. The same as Size = constant.")] public double SizeEndPercent { get; set; } = 100;
        [Category("4 Size and rotation"), DisplayName("Taper"), Description("Constant: Size everywhere. Along curve: from Size at each curve's start to Size at the end at its end. Across curves: from Size on the first curve to Size at the end on the last (the innermost ring → the outermost, the row at the edge → the innermost row, the first line → the last), constant along each. Only curves that reach the faces count.")] public SizeTaper Taper { get; set; }
        [Category("4 Size and rotation"), DisplayName("Rotation"), Description("Fixed: Angle only. Along curve: the shape's X follows the curve (slots, boxes lie along the line). Across curve: at right angles to it.")] public PointRotation Rotation { get; set; } = PointRotation.AlongCurve;
        [Category("4 Size and rotation"), DisplayName("Angle (°)"), Description("Added to the rotation.")] public double ShapeAngle { get; set; }
        [Category("5 Body"), DisplayName("Body"), Description("Mode = Body: AsSet = the body of the Body group; else this generator's own (size, height, top size and sides from the Body group).")]
        public GenBody Body { get; set; }

        /// <summary>
        /// Parsing by name needs every GenBody member other than None to match a BodyType member by
        /// name; otherwise Enum.Parse throws.
        /// </summary>
        internal BodyType BodyType => Body == GenBody.None ? BodyType.None : (BodyType)Enum.Parse(typeof(BodyType), Body.ToString());
        /// <summary>
        /// The bullet marks enabled generators and the hollow one disabled, in lists.
        /// </summary>
        public override string ToString() => (Enabled ? "•" : "◦") + " " + Name;

        public const string GenCat = "1 Generator", PointsCat = "3 Points", ShapeCat = "4 Size and rotation";

        internal abstract IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f);

        // ---- handle (override when the generator has one) ----
        [Browsable(false)] public virtual bool HasCurves => true;
        [Browsable(false)] public virtual int HandleCount => 0;
        public virtual Vec2 GetHandle(int i) => default(Vec2);
        public virtual void SetHandle(int i, Vec2 p) { }
        /// <summary>
        /// All handles are read before any is set, so a SetHandle that changes another handle can't
        /// shift its base.
        /// </summary>
        public virtual void MoveBy(Vec2 d) { var hs = Enumerable.Range(0, HandleCount).Select(GetHandle).ToList(); for (int i = 0; i < hs.Count; i++) SetHandle(i, hs[i] + d); }
        /// <summary>Rotates the generator; false when it can't be rotated.</summary>
        public virtual bool RotateBy(double degrees) => false;
        /// <summary>Resizes the generator by a factor; false when it can't be resized.</summary>
        public virtual bool ScaleBy(double k) => false;
        /// <summary>
        /// Folds an angle into −180..180 and rounds to 0.001°; e.g. 370 → 10, 190 → −170.
        /// </summary>
        internal static double Normalize(double a) => Math.Round(Math.IEEERemainder(a, 360), 3);

        /// <summary>Points ON the curves — every Spacing apart along each (closed curves get a whole
        /// number of divisions; open ones start and end Inset from their ends).</summary>
        internal virtual IEnumerable<GenPoint> Points(CreaseFrame f)
        {
            // Under 0.05 mm the spacing loop could produce an unbounded number of points, so the
            // generator yields nothing and leaves a note instead.
            if (Spacing < 0.05) { f.Notes.Add(Name + ": spacing below 0.05 mm"); return Enumerable.Empty<GenPoint>(); }
            int fixedCount = FixedCount(f);
            // which curve is which row (for the across-the-curves taper), and the points per row
            var rows = new List<(double Row, List<(GenPoint P, double T)> Pts)>();
            int ci = 0;
            foreach (var c in Curves(f))
            {
                var pts = c.Pts; bool closed = c.Closed;
                // on a repeating surface a curve that ends one period from where it starts is closed —
                // the repeated last point is dropped, so the seam doesn't get an extra point
                if (!closed && f.Period > 0 && pts.Length > 2)
                {
                    var d = pts[pts.Length - 1] - pts[0];
                    // Closed only when the end is one period across in X and back on the same Y
                    // (both within 1e-6); e.g. Period 100 and end − start = (−100, 0) counts.
                    if (Math.Abs(Math.Abs(d.X) - f.Period) < 1e-6 && Math.Abs(d.Y) < 1e-6)
                    { closed = true; pts = pts.Take(pts.Length - 1).ToArray(); }
                }
                var row = Along(pts, closed, ci, f, fixedCount).ToList();
                // Rows with no points are dropped and never become taper levels, but ci still
                // advances so stagger and jitter stay tied to the curve's own index.
                if (row.Count > 0) rows.Add((RowOf(pts, ci, f), row));
                ci++;
            }
            // Without an outline the rectangle Min..Max stands in for the faces.
            bool Inside(Vec2 p) => f.Outline == null
                ? p.X >= f.Min.X && p.X <= f.Max.X && p.Y >= f.Min.Y && p.Y <= f.Max.Y
                : f.Outline.Contains(p);
            // the taper: per curve (along the curve = at every point) or across the curves
            Func<double, double> rowT = r => 0;
            if (Taper == SizeTaper.AcrossCurves)
            {
                // Only rows with at least one point inside the outline or bounds become levels, so
                // rows lying wholly off the faces don't stretch the taper.
                var levels = rows.Where(r => r.Pts.Any(q => Inside(q.P.P))).Select(r => r.Row).Distinct().OrderBy(v => v).ToList();
                rowT = r => {
                    if (levels.Count < 2) return 0;
                    // A row value not in the list (a row with no point inside) takes the index of
                    // the next level up, clamped to the last one below.
                    int i = levels.BinarySearch(r); if (i < 0) i = ~i;
                    // With 5 levels the rows get t = 0, 0.25, 0.5, 0.75, 1; fewer than 2 levels
                    // keep the taper at 0 (Size everywhere).
                    return Math.Max(0, Math.Min(1, (double)Math.Min(i, levels.Count - 1) / (levels.Count - 1)));
                };
            }
            var outPts = new List<GenPoint>();
            foreach (var row in rows)
                foreach (var (q, tq) in row.Pts)
                {
                    // Constant taper gives t = 0, so every point takes Size.
                    double t = Taper == SizeTaper.AcrossCurves ? rowT(row.Row) : Taper == SizeTaper.AlongCurve ? tq : 0;
                    // Scale is a fraction: Size 100 and Size at the end 50 at t = 0.5 give 0.75.
                    var p = q; p.Scale = (SizePercent + (SizeEndPercent - SizePercent) * t) / 100;
                    outPts.Add(p);
                }
            return outPts;
        }

        /// <summary>Points per curve when the generator places a FIXED count along each curve (0 = per spacing).</summary>
        internal virtual int FixedCount(CreaseFrame f) => 0;
        /// <summary>True when Inset and a FIXED count are measured along the curve (0..1) rather than in mm.</summary>
        internal virtual bool CountByParameter => false;
        /// <summary>The taper row of a curve (its index unless a generator measures it otherwise).</summary>
        internal virtual double RowOf(Vec2[] pts, int index, CreaseFrame f) => index;

        IEnumerable<(GenPoint P, double T)> Along(Vec2[] pts, bool closed, int ci, CreaseFrame f, int fixedCount)
        {
            int n = pts.Length; if (n < 2) yield break;
            // cumulative lengths along the curve (the last segment closes a closed curve)
            int segs = closed ? n : n - 1; var len = new double[segs + 1];
            // For a closed curve the index wraps (i + 1) % n, so the last segment runs back to
            // pts[0]; len has segs + 1 entries, len[0] = 0.
            for (int i = 0; i < segs; i++) len[i + 1] = len[i] + (pts[(i + 1) % n] - pts[i]).Length;
            double total = len[segs];
            // A curve of zero length gives no points and avoids dividing by zero below.
            if (total < 1e-9) yield break;

            // a fraction of the curve by its points (0..1) → the length along it
            double T(double u)
            {
                // u is a fraction of the point count, not of length: on a 4-segment curve u = 0.5
                // lands at the end of segment 2, whatever the segment lengths.
                double t = Math.Max(0, Math.Min(segs, u * segs));
                int i = Math.Min(segs - 1, (int)Math.Floor(t));
                return len[i] + (len[i + 1] - len[i]) * (t - i);
            }

            double stag = Stagger && ci % 2 == 1 ? 0.5 : 0;
            var ts = new List<double>();
            if (closed)
            {
                // A closed curve of length 100 with Spacing 6 gets round(16.67) = 17 points, 5.88
                // apart, so the seam shows no gap; at least one point even when Spacing exceeds
                // the length.
                int count = fixedCount > 0 ? fixedCount : Math.Max(1, (int)Math.Round(total / Spacing));
                // With stagger every point shifts by half a gap; the last stays below total
                // because (count − 0.5)/count < 1.
                for (int i = 0; i < count; i++) ts.Add(((i + stag) * total) / count);
            }
            else if (fixedCount > 0)
            {
                // Inset is held to half the curve so the span never goes negative.
                double inset = Math.Max(0, Math.Min(Inset, total / 2));
                double span = total - 2 * inset;
                double f0 = CountByParameter ? inset / total : 0;      // inset by this fraction of the curve
                // A single fixed point sits at the curve's middle, by points or by length.
                if (fixedCount == 1) ts.Add(CountByParameter ? T(0.5) : total / 2);
                else for (int i = 0; i < fixedCount; i++)
                    {
                        // With stagger odd curves put their last point at u > 1, beyond the end;
                        // the check below drops it only when it passes the whole curve.
                        double u = (i + stag) / (fixedCount - 1);
                        double t = CountByParameter ? T(f0 + (1 - 2 * f0) * u) : inset + span * u;
                        if (t <= total + 1e-9) ts.Add(t);
                    }
            }
            else
            {
                double t = Math.Max(0, Inset) + stag * Spacing;
                // The 200000 cap bounds the work for a very small spacing on a long curve; 1e-9
                // lets a point fall exactly at the end despite rounding.
                for (; t <= total - Math.Max(0, Inset) + 1e-9 && ts.Count < 200000; t += Spacing) ts.Add(t);
            }

            int seg = 0;
            foreach (double ttt in ts)
            {
                while (seg < segs - 1 && len[seg + 1] < ttt) seg++;
                var a = pts[seg]; var b = pts[(seg + 1) % n];
                // A zero-length segment takes its start point instead of dividing by zero.
                double segLen = len[seg + 1] - len[seg]; double u = segLen > 1e-12 ? (ttt - len[seg]) / segLen : 0;
                var p = a + (b - a) * Math.Max(0, Math.Min(1, u));
                double ang = ShapeAngle;
                // The angle comes from the segment the point lies on, so it changes in steps at
                // the curve's corners, not smoothly.
                if (Rotation != PointRotation.Fixed) ang += Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI + (Rotation == PointRotation.AcrossCurve ? 90 : 0);
                if (Jitter > 0)
                {
                    // The position is keyed to the micrometre (ttt × 1000), so a point keeps its
                    // jitter when other points are added or removed; channels 1 and 2 give two
                    // independent values from one key.
                    double r0 = Hash(Seed, ci, (int)Math.Round(ttt * 1000), 1), r1 = Hash(Seed, ci, (int)Math.Round(ttt * 1000), 2);
                    // Radius Jitter·√r1 spreads points evenly over the disc; a plain r1 would
                    // crowd them near the centre.
                    p = p + new Vec2(Math.Cos(2 * Math.PI * r0), Math.Sin(2 * Math.PI * r0)) * (Jitter * Math.Sqrt(r1));
                }
                // A point jittered outside the padded frame is skipped; on a periodic surface X is
                // not checked, as it wraps.
                if (!InFrame(p, f)) continue;
                yield return (new GenPoint { P = p, Scale = 1, Angle = ang }, ttt / total);    // T: 0 at the curve's start, 1 at its end
            }
        }

        /// <summary>
        /// Only Y is bounded when the surface repeats (Period &gt; 0); X is free there.
        /// </summary>
        internal static bool InFrame(Vec2 p, CreaseFrame f) => p.Y >= f.PadMin.Y && p.Y <= f.PadMax.Y && (f.Period > 0 || (p.X >= f.PadMin.X && p.X <= f.PadMax.X));
        internal static double Hash(int seed, int a, int b, int c)
        {
            unchecked
            {
                // SplitMix64-style mix of the four inputs; the same (seed, curve, position,
                // channel) always gives the same value, so jitter repeats for the same Seed.
                ulong h = (ulong)seed * 0x9E3779B97F4A7C15UL ^ (ulong)a * 0xBF58476D1CE4E5B9UL ^ (ulong)b * 0x94D049BB133111EBUL ^ (ulong)c * 0xD6E8FEB86659FD93UL;
                h = (h ^ (h >> 31)) * 0xBF58476D1CE4E5B9UL; h = (h ^ (h >> 27)) * 0x94D049BB133111EBUL; h ^= h >> 31;
                // The top 53 bits over 2^53 give a double in [0, 1), never reaching 1.
                return (h >> 11) * (1.0 / (1UL << 53));
            }
        }
    }

    /// <summary>Parallel straight lines across the surface period/frame (a wave offsets each line across its direction).</summary>
    public sealed class GenLines : PointGenerator
    {
        [Category("2 Lines"), DisplayName("Line spacing (mm)"), Description("Distance between neighbouring lines (fitted so a whole number goes around a closed surface).")] public double LineSpacing { get; set; } = 6;
        [Category("2 Lines"), DisplayName("Direction (°)"), Description("0 = left–right (rings around a vase), 90 = up–down.")] public double Direction { get; set; }
        [Category("2 Lines"), DisplayName("Shift (mm)"), Description("Moves all lines across their direction.")] public double Shift { get; set; }
        [Category("2 Lines"), DisplayName("Wave amplitude (mm)"), Description("0 = straight lines; otherwise each line waves across by up to this much.")] public double Amplitude { get; set; }
        [Category("2 Lines"), DisplayName("Wavelength (mm)")] public double Wavelength { get; set; } = 20;
        [Category("2 Lines"), DisplayName("Phase (°)")] public double Phase { get; set; }
        [Category("2 Lines"), DisplayName("Phase step (°)"), Description("Phase added from one line to the next (180 = alternating).")] public double PhaseStep { get; set; }
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) =>
            new CreaseLines { Name = Name, Spacing = LineSpacing, Angle = Direction, Shift = Shift, Amplitude = Amplitude, Wavelength = Wavelength, Phase = Phase, PhaseStep = PhaseStep }.Curves(f);
    }

    /// <summary>Rows parallel to the surface's edge, as many as fit — or just N of them.</summary>
    public sealed class GenOffsets : PointGenerator
    {
        [Category("2 Edge rows"), DisplayName("Row spacing (mm)"), Description("Distance between neighbouring rows.")] public double RowSpacing { get; set; } = 5;
        [Category("2 Edge rows"), DisplayName("Rows"), Description("How many rows (0 = as many as fit).")] public int Count { get; set; } = 2;
        [Category("2 Edge rows"), DisplayName("First row (mm)"), Description("Distance of the first row from the edge (0 = one row spacing).")] public double First { get; set; }
        [Category("2 Edge rows"), DisplayName("Resolution (mm)"), Description("Grid the rows are traced on (0 = automatic).")] public double Resolution { get; set; }
        /// <summary>
        /// Without an outline the curve's index stands for its row.
        /// </summary>
        internal override double RowOf(Vec2[] pts, int index, CreaseFrame f)
        {
            // a row's taper is by its DISTANCE from the edge (so never along the row, only across)
            if (f.Outline == null) return index;
            // Rows are numbered by distance from the edge in quarter row spacings, so rows at the
            // same depth share a taper level; the spacing is floored at 0.001 to avoid dividing by
            // zero.
            return Math.Round(f.Outline.DistanceToEdge(pts[pts.Length / 2], 1e6) / Math.Max(0.001, RowSpacing) * 4) / 4;
        }
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) =>
            new CreaseOffsets { Name = Name, Spacing = RowSpacing, First = First, Count = Count, Resolution = Resolution }.Curves(f);
    }

    /// <summary>Concentric rings around a centre (a vase's rims).</summary>
    public sealed class GenRings : PointGenerator
    {
        [Category("2 Rings"), DisplayName("Centre X (mm)")] public double X { get; set; }
        [Category("2 Rings"), DisplayName("Centre Y (mm)")] public double Y { get; set; }
        [Category("2 Rings"), DisplayName("Ring spacing (mm)")] public double RingSpacing { get; set; } = 6;
        [Category("2 Rings"), DisplayName("Rings"), Description("How many rings (0 = out to the faces' far corner).")] public int Count { get; set; } = 3;
        [Category("2 Rings"), DisplayName("First radius (mm)"), Description("Radius of the innermost ring (0 = one ring spacing).")] public double First { get; set; }
        [Browsable(false)] public override int HandleCount => 1;
        public override Vec2 GetHandle(int i) => new Vec2(X, Y);
        public override void SetHandle(int i, Vec2 p) { X = p.X; Y = p.Y; }
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) =>
            new CreaseRings { Name = Name, X = X, Y = Y, Spacing = RingSpacing, First = First, Count = Count }.Curves(f);
    }

    /// <summary>Straight rays from a centre to the surface's edge.</summary>
    public sealed class GenRays : PointGenerator
    {
        [Category("2 Rays"), DisplayName("Centre X (mm)")] public double X { get; set; }
        [Category("2 Rays"), DisplayName("Centre Y (mm)")] public double Y { get; set; }
        [Category("2 Rays"), DisplayName("Rays")] public int Count { get; set; } = 12;
        [Category("2 Rays"), DisplayName("Inner radius (mm)")] public double Inner { get; set; } = 6;
        [Category("2 Rays"), DisplayName("First ray (°)")] public double Direction { get; set; }
        [Browsable(false)] public override int HandleCount => 1;
        public override Vec2 GetHandle(int i) => new Vec2(X, Y);
        public override void SetHandle(int i, Vec2 p) { X = p.X; Y = p.Y; }
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) =>
            new CreaseRays { Name = Name, X = X, Y = Y, Count = Count, Angle = Direction, Inner = Inner }.Curves(f);
    }

    /// <summary>One or more spiral arms from a centre.</summary>
    public sealed class GenSpiral : PointGenerator
    {
        [Category("2 Spiral"), DisplayName("Centre X (mm)")] public double X { get; set; }
        [Category("2 Spiral"), DisplayName("Centre Y (mm)")] public double Y { get; set; }
        [Category("2 Spiral"), DisplayName("Turn spacing (mm)")] public double TurnSpacing { get; set; } = 6;
        [Category("2 Spiral"), DisplayName("Arms")] public int Arms { get; set; } = 1;
        [Category("2 Spiral"), DisplayName("Start (°)")] public double Direction { get; set; }
        [Category("2 Spiral"), DisplayName("Clockwise")] public bool Clockwise { get; set; }
        [Category("2 Spiral"), DisplayName("Inner radius (mm)")] public double Inner { get; set; }
        [Browsable(false)] public override int HandleCount => 1;
        public override Vec2 GetHandle(int i) => new Vec2(X, Y);
        public override void SetHandle(int i, Vec2 p) { X = p.X; Y = p.Y; }
        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f) =>
            new CreaseSpiral { Name = Name, X = X, Y = Y, Spacing = TurnSpacing, Arms = Arms, Angle = Direction, Clockwise = Clockwise, Inner = Inner }.Curves(f);
    }
}
