/*
 * Defines the base of every point generator: a subclass supplies curves as 2D polylines through
 * Curves, and Points turns them into sized, turned points. Along spaces points along one curve by
 * arc length, reads the position and heading of the segment each point lands on, adds repeatable
 * jitter from Hash and drops points outside the pad. Points gathers those results per curve with a
 * row number, so that the 'across curves' taper can rank the rows, and then sets each point's
 * Scale. The handle, move, rotate and scale members are defaults for subclasses to override.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Serialization;
using Clipper2Lib;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Microsoft.Win32;

namespace AdvancedSurfaceTools
{
    // Generators: things that cover a surface with points. Each kind has its own settings.
    [XmlInclude(typeof(GenLines))]
    [XmlInclude(typeof(GenOffsets))]
    [XmlInclude(typeof(GenRings))]
    [XmlInclude(typeof(GenRays))]
    [XmlInclude(typeof(GenSpiral))]
    [XmlInclude(typeof(GenContours))]
    [XmlInclude(typeof(GenFill))]
    [XmlInclude(typeof(GenBlend))]
    [XmlInclude(typeof(GenCircles))]
    [XmlInclude(typeof(GenImage))]
    [XmlInclude(typeof(GenFlow))]
    [XmlInclude(typeof(GenText))]
    [XmlInclude(typeof(GenPartContours))]
    [XmlInclude(typeof(GenSketch))]
    [XmlInclude(typeof(GenGrowth))]
    [XmlInclude(typeof(GenHelix))]
    public abstract class PointGenerator
    {
        /// <summary>
        /// The leading digits make the property grid sort its categories in this order; subclasses
        /// fill the '2' slot and Body fills '5'.
        /// </summary>
        public const string GenCat = "1 Generator";
        public const string PointsCat = "3 Points";
        public const string ShapeCat = "4 Size and rotation";

        [Category(GenCat), DisplayName("Enabled")]
        public bool Enabled { get; set; } = true;
        [Category(GenCat), DisplayName("Name")]
        public string Name { get; set; } = "";

        [Category(PointsCat), DisplayName("Spacing (mm)"),
         Description("Distance between neighbouring points along each curve (a closed curve gets a whole number, evenly). " +
            "Random fill: the least distance.")]
        public double Spacing { get; set; } = 6;
        [Category(PointsCat), DisplayName("Start inset (mm)"),
         Description("Open curves: the first point this far from the curve's start (and the last from its end).")]
        public double Inset { get; set; }
        [Category(PointsCat), DisplayName("Stagger"),
         Description("Every other curve's points shifted by half a spacing (a brick pattern between neighbouring rows).")]
        public bool Stagger { get; set; }
        [Category(PointsCat), DisplayName("Jitter (mm)"),
         Description("Moves each point randomly by up to this much (the same for the same Seed).")]
        public double Jitter { get; set; }
        [Category(PointsCat), DisplayName("Seed"),
         Description("Another number gives another jitter / random fill.")]
        public int Seed { get; set; } = 1;

        [Category(ShapeCat), DisplayName("Size (%)"), Description("Size of this generator's shapes / bodies against the Size of the shape / body (100 = as set there).")]
        public double SizePercent { get; set; } = 100;
        [Category(ShapeCat), DisplayName("Size at the end (%)"),
         Description("Size at the end of the taper: along each curve at its end, or across the curves on the " +
            "last one. The same as Size = constant.")]
        public double SizeEndPercent { get; set; } = 100;
        [Category(ShapeCat), DisplayName("Rotation"),
         Description("Fixed: Angle only. Along curve: the shape's X follows the curve (slots, boxes lie along the line). Across curve: at right angles to it.")]
        public PointRotation Rotation { get; set; } = PointRotation.AlongCurve;
        [Category(ShapeCat), DisplayName("Taper"),
         Description("Constant: Size everywhere. Along curve: from Size at each curve's start to Size at the end at its end. Across curves: from Size on the first curve to Size at the end on the last (the innermost ring → the outermost, the row at the edge → the innermost row, the first line → the last), constant along each. Only curves that reach the faces count.")]
        public SizeTaper Taper { get; set; }
        [Category(ShapeCat), DisplayName("Angle (°)"),
         Description("Added to the rotation.")]
        public double ShapeAngle { get; set; }

        /// <summary>
        /// Maps Body onto BodyType by member name, so every GenBody value other than AsSet needs a
        /// BodyType member with the same name, or Enum.Parse throws.
        /// </summary>
        internal BodyType BodyType => Body == GenBody.AsSet ? BodyType.None
            : (BodyType)Enum.Parse(typeof(BodyType), Body.ToString());

        public override string ToString() => (Enabled ? "•" : "◦") + " " + Name;

        [Browsable(false)] public virtual bool HasCurves => true;
        /// <summary>
        /// HandleCount, GetHandle and SetHandle work together: MoveBy reads indices 0 to
        /// HandleCount-1 through GetHandle and writes them back through SetHandle.
        /// </summary>
        [Browsable(false)] public virtual int HandleCount => 0;
        public virtual Vec2 GetHandle(int i) => new Vec2(0, 0);
        public virtual void SetHandle(int i, Vec2 p) { }
        public virtual void MoveBy(Vec2 d)
        {
            // All handles are read before any is set, so a SetHandle that shifts other handles
            // can't feed shifted positions into later reads.
            var hs = Enumerable.Range(0, HandleCount).Select(GetHandle).ToList();
            for (int i = 0; i < hs.Count; i++) SetHandle(i, hs[i] + d);
        }

        /// <summary>
        /// The base changes nothing and returns false for both rotating and scaling.
        /// </summary>
        public virtual bool RotateBy(double degrees) => false;
        public virtual bool ScaleBy(double k) => false;
        /// <summary>
        /// Folds an angle into -180…180 and rounds it to three decimals: 370 gives 10, and 190
        /// gives -170.
        /// </summary>
        internal static double Normalize(double a) => Math.Round(Math.IEEERemainder(a, 360), 3);

        /// <summary>
        /// Each curve is a polyline in the frame's 2D coordinates; closed means a segment also runs
        /// from its last point back to its first.
        /// </summary>
        internal abstract IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f);

        [Category("5 Body"), DisplayName("Body"),
         Description("Mode = Body: AsSet = the body of the Body group; else this generator's own " +
                     "(size, height, top size and sides from the Body group).")]
        public GenBody Body { get; set; }

        /// <summary>
        /// Walks every curve through Along, keeps each curve's points as a group with its row, then
        /// sets Scale from the taper; the list is complete before it is returned.
        /// </summary>
        internal virtual IEnumerable<GenPoint> Points(CreaseFrame f)
        {
            // A spacing under 0.05 mm yields no points and leaves only a note in f.Notes.
            if (Spacing < 0.05) { f.Notes.Add(Name + ": spacing below 0.05 mm"); return Enumerable.Empty<GenPoint>(); }
            // Inside the surface outline, or inside the frame where there is none.
            bool lin(Vec2 p) => f.Outline == null
                ? p.X >= f.Min.X && p.X <= f.Max.X && p.Y >= f.Min.Y && p.Y <= f.Max.Y
                : f.Outline.Contains(p);
            // Group first: each curve's points stay together.
            var groups = new List<(double row, List<(GenPoint p, double t)> pts)>();
            // ci counts every curve, including those that yield no points, so the stagger parity
            // and the jitter key follow the curve's place in Curves.
            int ci = 0;
            int fixedCount = FixedCount(f);
            foreach (var (pts, closed0) in Curves(f))
            {
                var cpts = pts; bool closed = closed0;
                if (!closed && f.Period > 0 && cpts.Length > 2)
                {
                    // Periodic surfaces: a curve whose ends lie one period apart across the seam
                    // is treated as closed.
                    var gap = cpts[cpts.Length - 1] - cpts[0];
                    // Example: with Period 360, ends at X 10 and X 370 at the same Y make one
                    // loop, and the repeated end point is dropped.
                    if (Math.Abs(Math.Abs(gap.X) - f.Period) < 1e-6 && Math.Abs(gap.Y) < 1e-6)
                    {
                        closed = true;
                        cpts = cpts.Take(cpts.Length - 1).ToArray();
                    }
                }
                var ts = Along(cpts, closed, ci, f, fixedCount).ToList();
                // A curve with no point inside the pad adds no group and takes no place in the
                // taper.
                if (ts.Count > 0) groups.Add((RowOf(cpts, ci, f), ts));
                ci++;
            }
            // Taper: the level each group sits on, then each point's scale percent from its
            // position along its group ('along curve') or from where on the sequence it is ('across
            // curves'), between Size and Size at the end.
            Func<double, double> level = r => 0.0;
            if (Taper == SizeTaper.AcrossCurves)
            {
                // The rows of the groups that reach the faces, in order; a row's place among them
                // gives its share of the taper.
                var levels = groups.Where(r => r.pts.Any(q => lin(q.p.P)))
                    .Select(r => r.row).Distinct().OrderBy(v => v).ToList();
                // With fewer than two levels every point gets k = 0. Otherwise a row's index among
                // the sorted levels, divided by the last index, gives k. A row missing from them
                // takes its insertion place, clamped to the last: with levels 0, 1, 2, 3, row 2
                // gets 2/3 and row 1.5 also gets 2/3.
                level = levels.Count < 2 ? (_ => 0.0)
                    : (Func<double, double>)(r => { int k = levels.BinarySearch(r); if (k < 0) k = ~k;
                        return Math.Max(0, Math.Min(1, (double)Math.Min(k, levels.Count - 1) / (levels.Count - 1))); });
            }
            var shown = new List<GenPoint>();
            foreach (var g in groups)
            {
                foreach (var (p, u) in g.pts)
                {
                    // Along curve uses the point's share of its curve's length; Constant gives 0,
                    // which is Size everywhere.
                    double k = Taper == SizeTaper.AcrossCurves ? level(g.row)
                        : Taper == SizeTaper.AlongCurve ? u : 0;
                    // Example: Size 100, Size at the end 40 and k 0.5 give Scale 0.7.
                    shown.Add(p with { Scale = (SizePercent + (SizeEndPercent - SizePercent) * k) / 100.0 });
                }
            }
            return shown;
        }

        // How many points each curve gets instead of spacing them; 0 = by spacing.
        internal virtual int FixedCount(CreaseFrame f) => 0;

        // Whether a fixed count is spread by the curve's parameter instead of its length.
        internal virtual bool CountByParameter => false;

        // The number a row gets in 'across curve' size taper: its number across the surface (its
        // distance to the edge for a pad, its index around the seam for a cylinder).
        internal virtual double RowOf(Vec2[] pts, int index, CreaseFrame f) => index;

        // Points along a curve at whole spacings from the start inset; a closed curve gets a whole
        // number of even steps around it. 'fixedCount' > 0 puts that many points along each curve
        // instead (by length, or by parameter). Each point comes with its share of the curve's length.
        IEnumerable<(GenPoint p, double t)> Along(Vec2[] pts, bool closed, int ci, CreaseFrame f, int fixedCount)
        {
            if (pts.Length < 2) yield break;
            int n = closed ? pts.Length : pts.Length - 1;
            double[] len = new double[n + 1];
            // len[i] is the length from the start to point i; on a closed curve the modulo index
            // adds the segment from the last point back to the first.
            for (int i = 0; i < n; i++) len[i + 1] = len[i] + (pts[(i + 1) % pts.Length] - pts[i]).Length;
            double total = len[n];
            if (total < 1e-9) yield break;

            // Along a line parameter: the distance at that parameter.
            double dnl(double u)
            {
                // The parameter gives each segment an equal share of 0…1 by count, not by length:
                // with 4 segments, u 0.5 lands at len[2] however long the segments are.
                double q = Math.Max(0.0, Math.Min((double)n, u * n));
                int s0 = Math.Min(n - 1, (int)Math.Floor(q));
                return len[s0] + (len[s0 + 1] - len[s0]) * (q - s0);
            }

            // Odd-numbered curves shift by half a step when Stagger is on.
            double offset = ci % 2 == 1 && Stagger ? 0.5 : 0;
            var targets = new List<double>();   // arc-length targets along this curve
            if (closed)
            {
                // Example: a closed curve of 31 mm with Spacing 6 gets round(5.17) = 5 points 6.2
                // mm apart; a staggered one starts them at 3.1 mm.
                int lines = fixedCount > 0 ? fixedCount : Math.Max(1, (int)Math.Round(total / Spacing));
                for (int l = 0; l < lines; l++) targets.Add((l + offset) * total / lines);
            }
            else if (fixedCount > 0)
            {
                // The inset is clamped to half the length, so the two insets never cross.
                double inset = Math.Max(0, Math.Min(Inset, total / 2));
                double end = total - 2 * inset;
                // qa is the inset as a share of the length, where the run by parameter starts and
                // ends.
                double qa = CountByParameter ? inset / total : 0.0;
                if (fixedCount == 1) targets.Add(CountByParameter ? dnl(0.5) : total / 2);
                else for (int lk = 0; lk < fixedCount; lk++)
                {
                    // With stagger the last q goes past 1; by length the check below then drops
                    // that target, while by parameter dnl clamps it to the end.
                    double q = (lk + offset) / (fixedCount - 1);
                    double s = CountByParameter ? dnl(qa + (1 - 2 * qa) * q) : inset + end * q;
                    if (CountByParameter || s <= total - inset + 1e-9) targets.Add(s);
                }
            }
            else
            {
                // The 1e-9 lets a point land exactly at the end inset; cap bounds the count when
                // the spacing is tiny against the length.
                double first = Math.Max(0, Inset) + offset * Spacing;
                int cap = 200000;
                for (double s = first; s <= total - Math.Max(0, Inset) + 1e-9 && targets.Count < cap; s += Spacing) targets.Add(s);
            }

            // The targets rise, so the segment search only moves forward and walks the curve once.
            int seg = 0;
            foreach (double s in targets)
            {
                while (seg < n - 1 && len[seg + 1] < s) seg++;
                Vec2 a = pts[seg], b = pts[(seg + 1) % pts.Length];
                double den = len[seg + 1] - len[seg];
                double t = den > 1e-12 ? (s - len[seg]) / den : 0;
                Vec2 pos = a + (b - a) * Math.Max(0.0, Math.Min(1.0, t));
                // Along the curve this step is heading: the generator's X follows it
                double rot = ShapeAngle + (Rotation == PointRotation.Fixed ? 0.0
                    : Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI + (Rotation == PointRotation.AcrossCurve ? 90 : 0));
                if (Jitter > 0)
                {
                    // The key is the seed, the curve and the target in thousandths of a
                    // millimetre, so a point always jitters the same way; the square root spreads
                    // offsets evenly over the disc.
                    double ang = 2 * Math.PI * Hash(Seed, ci, (int)Math.Round(s * 1000), 1);
                    double rad = Jitter * Math.Sqrt(Hash(Seed, ci, (int)Math.Round(s * 1000), 2));
                    pos = pos + new Vec2(Math.Cos(ang), Math.Sin(ang)) * rad;
                }
                // Jitter comes before the pad test, so a point pushed out of the pad is dropped.
                if (!InFrame(pos, f)) continue;
                // Scale stays at 1 here; Points sets it from the taper.
                yield return (new GenPoint { P = pos, Angle = rot, Scale = 1.0 }, s / total);
            }
        }

        // Inside the pad; on a periodic surface any X counts.
        internal static bool InFrame(Vec2 p, CreaseFrame f) => p.Y >= f.PadMin.Y && p.Y <= f.PadMax.Y &&
            (f.Period > 0 || (p.X >= f.PadMin.X && p.X <= f.PadMax.X));

        /// <summary>
        /// Mixes four integers into 64 bits with multiply and xor-shift steps, then scales the high
        /// bits into [0, 1); the same inputs always give the same value.
        /// </summary>
        internal static double Hash(int seed, int a, int b, int c)
        {
            unchecked
            {
                ulong x = (ulong)seed * 0x9E3779B97F4A7C15UL ^ (ulong)a * 0xBF58476D1CE4E5B9UL
                        ^ (ulong)b * 0x94D049BB133111EBUL ^ (ulong)c * 0xD6E8FEB86659FD93UL;
                x ^= x >> 31; x *= 0xBF58476D1CE4E5B9UL; x ^= x >> 27; x *= 0x94D049BB133111EBUL; x ^= x >> 31;
                return ((x >> 11) & 0x1FFFFFFFFFFFFF) * (1.0 / 9007199254740992.0);
            }
        }
    }
}
