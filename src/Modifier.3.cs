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
    /// A modifier decides, for each point on a face, how strongly it counts: 1 = full
    /// influence, 0 = none; intermediate values are possible. What is done with the value
    /// depends on the target (e.g. the shape gets that much bigger) and whether the modifier
    /// blends values at all (see BlendsValues).
    /// All lengths in mm.
    /// </summary>
    [XmlInclude(typeof(PointAttractor)),
     XmlInclude(typeof(LineAttractor)),
     XmlInclude(typeof(LinearGradient)),
     XmlInclude(typeof(EdgeDistance)),
     XmlInclude(typeof(NoiseField)),
     XmlInclude(typeof(ImageField)),
     XmlInclude(typeof(FormulaField)),
     XmlInclude(typeof(SurfaceField)),
     XmlInclude(typeof(CurveDistance)),
     XmlInclude(typeof(LayerFormula))]
    public abstract class Modifier : IEditorTexts
    {
        [Category("1 Modifier"), DisplayName("Name")]
        public string Name { get; set; }
        [Category("1 Modifier"), DisplayName("Enabled")]
        public bool Enabled { get; set; } = true;
        [Category("2 Effect"), DisplayName("Affects"), Scope(EditorScope.Pattern), ShowWhen(nameof(BlendsValues)),
         Description("Only what acts in the current mode, layout and output is listed. Size: % of the base size. " +
         "Rotation: degrees added to each shape. Visibility: % of shapes kept (thinned out evenly). " +
         "Normal offset: mm added to the bodies' normal offset (Body mode). Height / depth: % of the emboss height / " +
         "deboss depth per shape (Output = Emboss / Deboss; 0 % = no relief there). Spacing: % of the Pitch between " +
         "neighbouring shapes there — 50 = half the distance, four times as many; the Voronoi layout grows smaller and " +
         "larger cells (the web between cells stays as wide), Random scatters denser and sparser, the Square grid splits " +
         "its squares in four where the spacing asks for it; shapes follow the spacing in size. Mix: % added to the Mix " +
         "amount of a pattern with a Second shape (0 = the first shape, 100 = the second: a morph or a mix across the faces).")]
        public ModifierTarget Target { get; set; }
        [Category("2 Effect"), DisplayName("Affects"), Scope(EditorScope.Displace), ShowWhen(nameof(BlendsValues)),
         Description("Amplitude (%): % of the image's displacement (0 = none, 100 = as is; e.g. 0 → 100 % along a " +
         "gradient fades the image in). Added height (mm): mm added to the displacement (a smooth bulge or dip, " +
         "independent of the image). Both fade out at the edges.")]
        public DisplaceTarget Effect { get; set; }
        [Category("2 Effect"), DisplayName("Affects"), Scope(EditorScope.Geo), ShowWhen(nameof(BlendsValues)),
         Description("Only what acts in the current mode and lattice is listed. Per cell, at its centre — Height (%): " +
         "% of the tile height. Added height (mm): mm added to it. Top size: % points added to the top size. " +
         "Apex shift X / Y: % of the cell size the apex (or top) moves. Visibility: % of the cells that keep their " +
         "relief (the others stay flat). At every point, whatever the cells — Layer (mm): height added everywhere, " +
         "a smooth layer under the tiles (a gradient as a ramp, noise as bumps, an image as a relief; the creases stay sharp).")]
        public GeoTarget GeoEffect { get; set; }
        /// <summary>Swap source and far side.</summary>
        [DisplayName("Invert"), Category("2 Effect"),
         Description("Swap source and far side.")]
        [ShowWhen(nameof(BlendsValues))]
        public bool Invert { get; set; }

        /// <summary>
        /// How this modifier joins the ones above it for the same target: Auto (as before:
        /// % multiply, mm and degrees add), Multiply, Add, Min, Max, Override (where it acts,
        /// 'Value at source' replaces what is there), Mask only (no effect of its own, only a
        /// mask for others).
        /// </summary>
        [DisplayName("Combine"), Category("2 Effect"),
         Description("How this modifier joins the ones above it for the same target: " +
         "Auto (as before: % multiply, mm and degrees add), Multiply, Add, Min, Max, " +
         "Override (where it acts, 'Value at source' replaces what is there), Mask only " +
         "(no effect of its own, only a mask for others).")]
        public ModifierCombine Combine { get; set; }

        /// <summary>
        /// Unit of what NearValue / FarValue act on in a scope: "%" (size, visibility, height),
        /// "mm" (height, offset) or "°" (rotation). Height: % there, mm where geometry moves
        /// (Height mm / Layer - Geometric Surface).
        /// </summary>
        public string UnitFor(EditorScope scope)
        {
            switch (scope)
            {
                case EditorScope.Displace: return Effect == DisplaceTarget.Height ? "mm" : "%";
                case EditorScope.Geo: return GeoEffect == GeoTarget.HeightMm || GeoEffect == GeoTarget.Layer ? "mm" : "%";
                default: return Target == ModifierTarget.Rotation ? "°" : Target == ModifierTarget.Offset ? "mm" : "%";
            }
        }
        string IEditorTexts.Caption(string property, int scope)
        {
            return property == "NearValue" ? "Value at source (" + UnitFor((EditorScope)scope) + ")"
                : property == "FarValue" ? "Value away (" + UnitFor((EditorScope)scope) + ")" : null;
        }
        string IEditorTexts.ValueText(string property, object value, int scope)
        {
            if (value is EdgeMeasure m) return m == EdgeMeasure.Margin ? (scope == 1 ? "Margin" : "Edge fade") : null;
            return null;
        }
        /// <summary>
        /// Changing what a value acts on to another unit resets the values to that unit's
        /// defaults: 30/100 for percentages, 1/0 mm for a pattern, 0.5/0 mm elsewhere and
        /// 45/0 for degrees.
        /// </summary>
        void IEditorTexts.Edited(string property, object before, int scope)
        {
            if (property != "Target" && property != "Effect" && property != "GeoEffect") return;
            var s = (EditorScope)scope;
            string now = UnitFor(s), old;
            if (property == "Target") { var v = Target; Target = (ModifierTarget)before; old = UnitFor(s); Target = v; }
            else if (property == "Effect") { var v = Effect; Effect = (DisplaceTarget)before; old = UnitFor(s); Effect = v; }
            else { var v = GeoEffect; GeoEffect = (GeoTarget)before; old = UnitFor(s); GeoEffect = v; }
            if (old == now) return;
            NearValue = now == "°" ? 45 : now == "mm" && s == EditorScope.Pattern ? 1 : now == "mm" ? 0.5 : 30;
            FarValue = now == "°" || now == "mm" ? 0 : 100;
        }

        /// <summary>True where the influence should reach across the seam of a surface that
        /// wraps around (the period of the outline).</summary>
        protected virtual bool AroundTheSeam => false;

        /// <summary>
        /// Influence at the point, 0..1: the source's reach (Weight) with the Falloff
        /// curve, flipped by Invert. Where the source aims at a seam, it works across the
        /// seam too (see AroundTheSeam).
        /// </summary>
        public double Influence(Vec2 p, FaceOutline outline)
        {
            double w = Weight(p, outline);
            if (AroundTheSeam && outline != null && outline.Period > 0)
            {
                Vec2 q = outline.Wrap(p);
                w = Math.Max(Weight(q, outline),
                    Math.Max(Weight(new Vec2(q.X + outline.Period, q.Y), outline),
                             Weight(new Vec2(q.X - outline.Period, q.Y), outline)));
            }
            double v = Math.Max(0, Math.Min(1, w));
            if (Invert) v = 1 - v;
            return AdvancedSurfaceTools.Falloff.Apply(this.Falloff, v);
        }
        /// <summary>Effective value at the point: Far at the far end, Near where the influence is strongest.</summary>
        public double ValueAt(Vec2 p, FaceOutline outline) => FarValue + (NearValue - FarValue) * Influence(p, outline);

        /// <summary>How strongly the point counts (0..1, falls off to the far end). 1 = full source influence.</summary>
        public abstract double Weight(Vec2 p, FaceOutline outline);

        /// <summary>False where the value settings do not apply (they are hidden in the editor).</summary>
        [Browsable(false), XmlIgnore]
        public virtual bool BlendsValues => true;

        /// <summary>The value the modifier's stored shape says at the point, if any - then instead of Near*Weight + Far*(1-Weight).</summary>
        public virtual double? RawValue(Vec2 p, FaceOutline outline) => null;

        /// <summary>Number of points the modifier can be dragged by.</summary>
        [Browsable(false)]
        public virtual int HandleCount => 0;
        public virtual Vec2 GetHandle(int i) => default(Vec2);
        public virtual void SetHandle(int i, Vec2 p) { }

        public override string ToString()
            => $"{(Enabled ? "●" : "○")} {Name}  → {EnumText.Of(Target)}";

        /// <summary>What the Surface Displace modifier list shows for a modifier: its state, name and what its value acts on.</summary>
        [Browsable(false), XmlIgnore]
        public string DisplaceLabel => $"{(Enabled ? "●" : "○")} {Name}  → {EnumText.Of(Effect)}";

        /// <summary>What the Geometric Surface modifier list shows for a modifier: its state, name and what its value acts on; a Layer modifier is marked as a layer.</summary>
        [Browsable(false), XmlIgnore]
        public string GeoLabel => this is LayerFormula
            ? $"{(Enabled ? "◆" : "◇")} {Name}  → layer"
            : $"{(Enabled ? "●" : "○")} {Name}  → {EnumText.Of(GeoEffect)}";

        /// <summary>Value where the influence is strongest (in %, mm or degrees, see UnitFor).</summary>
        [Category("2 Effect"), DisplayName("Value at source"),
         Description("Value where the influence is strongest, in the unit of what the modifier affects (shown beside the name: %, mm or degrees)."), ShowWhen(nameof(BlendsValues))]
        public double NearValue { get; set; } = 30;
        /// <summary>Value where the influence has faded out (in %, mm or degrees, see UnitFor).</summary>
        [Category("2 Effect"), DisplayName("Value away"),
         Description("Value where the influence has faded out, in the unit of what the modifier affects (shown beside the name: %, mm or degrees)."), ShowWhen(nameof(BlendsValues))]
        public double FarValue { get; set; } = 100;

        /// <summary>How the influence fades from the source: Linear, Smooth (S-curve), Ease in (stays strong longer near the far end), Ease out, Area (halftone: with a size going to 0 the shape's area, not its size, follows the influence).</summary>
        [Category("2 Effect"), DisplayName("Falloff"),
         Description("How the influence fades from the source: Linear, Smooth (S-curve), " +
         "Ease in (stays strong longer near the far end), Ease out, Area (halftone: with a size going to 0 the " +
         "shape's area, not its size, follows the influence)."), ShowWhen(nameof(BlendsValues))]
        public FalloffCurve Falloff { get; set; } = FalloffCurve.Smooth;

        /// <summary>Another modifier (pick it from the list): this one acts only as far as that one's influence reaches (e.g. noise only inside a circle). Empty = everywhere.</summary>
        [Category("2 Effect"), DisplayName("Masked by"),
         Description("Another modifier (pick it from the list): this one acts only as far as that one's " +
         "influence reaches (e.g. noise only inside a circle). Empty = everywhere.")]
        public string MaskName { get; set; } = "";
    }

    /// <summary>Applies a list of modifiers and resolves their masks.</summary>
    public static class ModifierStack
    {
        /// <summary>
        /// The selected modifiers' effect at a point, applied in list order over a starting
        /// value (Start): each joins by its Combine (Auto: percent multiplies, the others add).
        /// Disabled and Mask only modifiers are skipped.
        /// </summary>
        public static double Apply(IList<Modifier> all, Func<Modifier, bool> select, Vec2 p, FaceOutline outline, double start, bool percent)
        {
            double v = start;
            if (all == null) return v;
            foreach (var m in all)
            {
                if (!m.Enabled || m.Combine == ModifierCombine.MaskOnly || !select(m)) continue;
                double infl = Masked(all, m, p, outline);   // only where its masker (if any) acts
                double val = m.FarValue + (m.NearValue - m.FarValue) * infl;
                var raw = m.RawValue(p, outline);           // a stored shape gives its own value instead
                if (raw != null) { infl = MaskOf(all, m, p, outline); val = raw.Value * infl; }
                switch (m.Combine)
                {
                    case ModifierCombine.Multiply: v *= val / 100.0; break;
                    case ModifierCombine.Add: v += val; break;
                    case ModifierCombine.Min: v = Math.Min(v, val); break;
                    case ModifierCombine.Max: v = Math.Max(v, val); break;
                    case ModifierCombine.Override: v = v + ((raw ?? m.NearValue) - v) * infl; break;  // where it acts, its value takes over
                    default: v = percent ? v * val / 100.0 : v + val; break;   // Auto: as before
                }
            }
            return v;
        }

        /// <summary>Passes the tool's Border to every Distance modifier (see EdgeDistance.Border).</summary>
        public static void SetBorder(IEnumerable<Modifier> all, double borderMm)
        {
            if (all == null) return;
            foreach (var d in all.OfType<EdgeDistance>()) d.Border = borderMm;
        }

        /// <summary>Influence of the modifier at the point, reduced by the mask modifier it is tied to (if any).</summary>
        public static double Masked(IList<Modifier> all, Modifier m, Vec2 p, FaceOutline outline)
        {
            return m.Influence(p, outline) * MaskOf(all, m, p, outline);
        }

        /// <summary>The influence of the modifier a modifier is tied to (its MaskName), at the point; 1 = no mask, or no enabled modifier of that name.</summary>
        private static double MaskOf(IList<Modifier> all, Modifier m, Vec2 p, FaceOutline outline)
        {
            if (string.IsNullOrWhiteSpace(m.MaskName)) return 1;
            var masker = all.FirstOrDefault(x => x != m && x.Enabled && x.Name == m.MaskName);
            return masker == null ? 1 : masker.Influence(p, outline);
        }

        /// <summary>The names a modifier can pick as its mask: "" plus the names of the other modifiers.</summary>
        public static IEnumerable<string> MaskNames(IEnumerable<Modifier> all, object self)
        {
            return new[] { "" }.Concat((all ?? Enumerable.Empty<Modifier>())
                .Where(x => x != self && !string.IsNullOrWhiteSpace(x.Name))
                .Select(x => x.Name).Distinct());
        }

        /// <summary>A note naming each enabled modifier whose mask is not in the list (it then acts unmasked); null when every mask is found.</summary>
        public static string MissingMasks(IList<Modifier> all)
        {
            if (all == null) return null;
            var names = all.Where(m => m.Enabled && !string.IsNullOrWhiteSpace(m.MaskName)
                && !all.Any(x => x != m && x.Name == m.MaskName))
                .Select(m => "'" + m.Name + "' is masked by '" + m.MaskName + "', which is not in the list (no mask used)").ToList();
            return names.Count == 0 ? null : string.Join("; ", names);
        }
    }

    /// <summary>Influence is strongest at a single point and drops off linearly to zero at its radius.</summary>
    public class PointAttractor : Modifier
    {
        protected override bool AroundTheSeam => true;
        /// <summary>Centre of the attractor.</summary>
        [Category("3 Source"), DisplayName("X (mm)")]
        public double X { get; set; }
        [Category("3 Source"), DisplayName("Y (mm)")]
        public double Y { get; set; }
        [Category("3 Source"), DisplayName("Radius (mm)"), Description("Distance at which the influence has faded out.")]
        public double Radius { get; set; } = 30;

        public override double Weight(Vec2 p, FaceOutline outline)
            => !(Radius > 0) ? 0 : 1 - (p - new Vec2(X, Y)).Length / Radius;

        public override int HandleCount => 2;
        public override Vec2 GetHandle(int i) => i == 0 ? new Vec2(X, Y) : new Vec2(X + Radius, Y);
        public override void SetHandle(int i, Vec2 p)
        {
            if (i == 0) { X = Round(p.X); Y = Round(p.Y); }
            else Radius = Round(Math.Max(0.1, (p - new Vec2(X, Y)).Length));
        }
        internal static double Round(double v) => Math.Round(v, 2);
    }

    /// <summary>Influence is strongest along a line segment and falls off towards a given width on either side.</summary>
    public class LineAttractor : Modifier
    {
        protected override bool AroundTheSeam => true;
        /// <summary>The two ends of the segment.</summary>
        [Category("3 Source"), DisplayName("Start X (mm)")]
        public double X1 { get; set; }
        [Category("3 Source"), DisplayName("Start Y (mm)")]
        public double Y1 { get; set; }
        [Category("3 Source"), DisplayName("End X (mm)")]
        public double X2 { get; set; }
        [Category("3 Source"), DisplayName("End Y (mm)")]
        public double Y2 { get; set; }
        [Category("3 Source"), DisplayName("Radius (mm)"), Description("Distance from the line at which the influence has faded out.")]
        public double Radius { get; set; } = 15;

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            if (Radius <= 0) return 0;
            var a = new Vec2(X1, Y1);
            var ab = new Vec2(X2, Y2) - a;
            double len2 = ab.X * ab.X + ab.Y * ab.Y;
            double t = len2 > 0
                ? Math.Max(0, Math.Min(1, ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2))
                : 0;
            return 1 - (p - (a + ab * t)).Length / Radius;
        }

        public override int HandleCount => 2;
        public override Vec2 GetHandle(int i) => i == 0 ? new Vec2(X1, Y1) : new Vec2(X2, Y2);
        public override void SetHandle(int i, Vec2 p)
        {
            if (i == 0) { X1 = PointAttractor.Round(p.X); Y1 = PointAttractor.Round(p.Y); }
            else { X2 = PointAttractor.Round(p.X); Y2 = PointAttractor.Round(p.Y); }
        }
    }

    /// <summary>Influence is full at the start point and fades linearly to zero at the end point.</summary>
    public class LinearGradient : Modifier
    {
        /// <summary>The two ends of the fade, in mm on the face.</summary>
        [Category("3 Source"), DisplayName("Start X (mm)"), Description("Full influence here.")]
        public double X1 { get; set; }
        [Category("3 Source"), DisplayName("Start Y (mm)")]
        public double Y1 { get; set; }
        [Category("3 Source"), DisplayName("End X (mm)"), Description("No influence from here on.")]
        public double X2 { get; set; }
        [Category("3 Source"), DisplayName("End Y (mm)")]
        public double Y2 { get; set; }

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            var a = new Vec2(X1, Y1);
            var ab = new Vec2(X2, Y2) - a;
            double len2 = ab.X * ab.X + ab.Y * ab.Y;
            if (len2 <= 0) return 0;
            return 1 - ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2;
        }

        public override int HandleCount => 2;
        public override Vec2 GetHandle(int i) => i == 0 ? new Vec2(X1, Y1) : new Vec2(X2, Y2);
        public override void SetHandle(int i, Vec2 p)
        {
            if (i == 0) { X1 = PointAttractor.Round(p.X); Y1 = PointAttractor.Round(p.Y); }
            else { X2 = PointAttractor.Round(p.X); Y2 = PointAttractor.Round(p.Y); }
        }
    }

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
            if (_grid == null)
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
