using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Measures the distance to the surface's edge: the outer boundary and every opening.
    /// With "Measured from" = Face edge it is the distance to those edges themselves; with
    /// Margin it starts at the tool's Border and fades Distance further in. Sides picked in
    /// Excluded are skipped.
    /// </summary>
    public class EdgeDistance : Modifier
    {
        /// <summary>What Distance is measured from: the faces' edges (face edge), or the Border'd margin (Margin)</summary>
        [Category("3 Source"), DisplayName("Measured from"), Description(
            "Margin (Geometric Surface, Surface Displace: Edge fade): the influence starts at the tool's border " +
            "and fades out Distance further in (with a 5 mm margin it acts from 5 mm to 5 mm + Distance). " +
            "Face edge: measured from the faces' edges themselves.")]
        public EdgeMeasure MeasuredFrom { get; set; }
        /// <summary>The tool's Border: with Margin the influence starts this far in (see ModifierStack.SetBorder).</summary>
        [Browsable(false), XmlIgnore]
        public double Border { get; set; }
        /// <summary>Excluded is only saved when it holds picks.</summary>
        public bool ShouldSerializeExcluded() => Excluded != null && Excluded.Count > 0;

        [Browsable(false)]
        public List<SidePick> Excluded { get; set; } = new List<SidePick>();         // edge sides the distance skips
        private readonly object _gate = new object();                  // guards the cached set
        private SegmentSet _counting;                                  // the edges that count, cached
        private SegmentSet Counting(FaceOutline outline)               // with Excluded skipped; the cached set while the outline, the picks and the mapping do not change
        {
            string picks = string.Join(";", Excluded.Select(p => FormattableString.Invariant($"{p.X},{p.Y},{p.Mapping},{p.Ignored}"))) + "|" + outline.MappingKey;
            lock (_gate)
            {
                if (ReferenceEquals(_for, outline) && _forPicks == picks) return _counting;
                var sides = EdgeFlow.Sides(outline);
                var off = ExcludedSides(outline, sides);
                _counting = off.Count == 0 ? null
                    : new SegmentSet(sides.Where(sd => !off.Contains(sd.Number))
                        .SelectMany(sd => Enumerable.Range(0, sd.Points.Length - 1)
                            .Select(i => (sd.Points[i], sd.Points[i + 1]))));
                _for = outline;
                _forPicks = picks;
                return _counting;
            }
        }

        private FaceOutline _for;                                      // the outline the cached set was made for
        private string _forPicks;
        public void Toggle(OutlineSide side, IList<OutlineSide> all, string mapping = null)
        {
            int i = Excluded.FindIndex(p => Applies(p, mapping) && EdgeFlow.Nearest(all, new Vec2(p.X, p.Y), out _)?.Number == side.Number);
            if (i >= 0) Excluded.RemoveAt(i);
            else Excluded.Add(new SidePick { X = Math.Round(side.Mid.X, 3), Y = Math.Round(side.Mid.Y, 3), Mapping = mapping });  // side midpoint
            lock (_gate) _for = null;                                 // drop the cached set on the next Weight
        }

        private static bool Applies(SidePick p, string mapping) => !p.Ignored && (string.IsNullOrEmpty(p.Mapping) || mapping == null || p.Mapping == mapping);   // an ignored entry matches no side

        /// <summary>Numbers of the sides (OutlineSide.Number) the Excluded picks name on the outline, within pick reach.</summary>
        public HashSet<int> ExcludedSides(FaceOutline outline, IList<OutlineSide> sides = null)
        {
            var off = new HashSet<int>();
            if (outline == null || Excluded.Count == 0) return off;
            sides = sides ?? EdgeFlow.Sides(outline);
            double reach = EdgeFlow.PickReach(outline);
            foreach (var p in Excluded)
                if (Applies(p, outline.MappingKey))
                {
                    var s = EdgeFlow.Nearest(sides, new Vec2(p.X, p.Y), out double gap);
                    if (s != null && gap <= reach) off.Add(s.Number);
                }
            return off;
        }

        /// <summary>The distance at which the influence has faded out.</summary>
        [Category("3 Source"), DisplayName("Distance (mm)"), Description("Distance from the face edges (outer boundary and holes) at which the influence has faded out.")]
        public double Distance { get; set; } = 15;
        public override double Weight(Vec2 p, FaceOutline outline)
        {
            if (outline == null || outline.IsEmpty || Distance <= 0) return 0;

            double start = MeasuredFrom == EdgeMeasure.Margin ? Math.Max(0, Border) : 0;   // Margin: from Border, fading Distance further in (Border + Distance)
            double reach = Distance + start;
            var counting = Excluded.Count == 0 ? null : Counting(outline);
            double d;
            if (counting == null) d = outline.DistanceToEdge(p, reach);
            else if (outline.Period > 0)                              // a wrapping surface: read across the seam too, like the modifiers do
            {
                var q = outline.Wrap(p);
                d = counting.Distance(q, reach);
                if (q.X - outline.PeriodStart < reach) d = Math.Min(d, counting.Distance(new Vec2(q.X + outline.Period, q.Y), reach));
                if (outline.PeriodStart + outline.Period - q.X < reach) d = Math.Min(d, counting.Distance(new Vec2(q.X - outline.Period, q.Y), reach));
            }
            else d = counting.Distance(p, reach);
            return 1 - Math.Max(0, Math.Min(1, (d - start) / Distance));   // full at the border, fading out Distance further in
        }
    }

    /// <summary>
    /// Influence close to a set of curves (Curves): full on a curve, fading out over Distance.
    /// </summary>
    public class CurveDistance : Modifier
    {
        private List<Vec2[]> _curves;                   // the curves as polylines; the grid of their segments is rebuilt when they change
        private Dictionary<(long, long), List<(Vec2, Vec2)>> _grid;
        private double _cell;
        [Browsable(false), XmlIgnore]
        public List<Vec2[]> Curves { get => _curves; set { _curves = value; _grid = null; } }
        public override double Weight(Vec2 p, FaceOutline outline)
        {
            if (_curves == null || _curves.Count == 0 || Distance <= 0) return 0;
            if (_grid == null || _cell != Distance)
            {
                // The segments bucketed in a grid of Distance-sized cells.
                _cell = Distance;
                var grid = new Dictionary<(long, long), List<(Vec2, Vec2)>>();
                foreach (var c in _curves)
                    for (int i = 0; i + 1 < c.Length; i++)
                    {
                        var a = c[i]; var b = c[i + 1];
                        long xa = (long)Math.Floor(Math.Min(a.X, b.X) / _cell), xb = (long)Math.Floor(Math.Max(a.X, b.X) / _cell);
                        long ya = (long)Math.Floor(Math.Min(a.Y, b.Y) / _cell), yb = (long)Math.Floor(Math.Max(a.Y, b.Y) / _cell);
                        for (long x = xa; x <= xb && x - xa < 1000; x++)
                            for (long y = ya; y <= yb && y - ya < 1000; y++)
                            {
                                if (!grid.TryGetValue((x, y), out var l)) grid[(x, y)] = l = new List<(Vec2, Vec2)>();
                                l.Add((a, b));
                            }
                    }
                _grid = grid;
            }
            double d = Distance;
            foreach (double shift in outline != null && outline.Period > 0 ? new[] { 0.0, outline.Period, -outline.Period } : new[] { 0.0 })
            {
                var q = p + new Vec2(shift, 0);           // a wrapping face reads across the seam too, like the modifiers do
                var cx = (long)Math.Floor(q.X / _cell); var cy = (long)Math.Floor(q.Y / _cell);
                for (long x = cx - 1; x <= cx + 1; x++)
                    for (long y = cy - 1; y <= cy + 1; y++)
                        if (_grid.TryGetValue((x, y), out var l))
                            foreach (var (a, b) in l)
                            {
                                var ab = b - a;
                                double len2 = ab.X * ab.X + ab.Y * ab.Y;
                                double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((q.X - a.X) * ab.X + (q.Y - a.Y) * ab.Y) / len2)) : 0;
                                d = Math.Min(d, (a + ab * t - q).Length);
                            }
            }
            return 1 - d / Distance;
        }

        /// <summary>The generator whose curves count (empty = every generator).</summary>
        [Category("3 Source"), DisplayName("Generator"), Description("The generator whose curves count (pick it from the list; empty = every generator).")]
        public string Generator { get; set; } = "";

        /// <summary>Distance from a curve at which the influence has faded out.</summary>
        [Category("3 Source"), DisplayName("Distance (mm)"), Description("Distance from the curves at which the influence has faded out.")]
        public double Distance { get; set; } = 10;
    }
}
