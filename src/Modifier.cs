/*
 * Defines the abstract modifier that turns a point on the face map into a value for one property.
 * A subclass supplies the raw Weight. Influence clamps it, takes the strongest of the seam images
 * where asked, inverts it and applies the Falloff curve, and ValueAt blends FarValue toward
 * NearValue by that influence. The same object answers the editor through IEditorTexts and
 * IEditorRanges: which rows show, their captions and their ranges. These depend on the scope
 * (Pattern, Geo or Displace) and on the Target, GeoEffect or Effect chosen there. When one of
 * those targets is edited, Edited resets the values to suit the new unit.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// XmlSerializer needs each concrete subclass listed here to write and read it through a
    /// Modifier-typed member.
    /// </summary>
    [XmlInclude(typeof(PointAttractor)), XmlInclude(typeof(LineAttractor)), XmlInclude(typeof(LinearGradient)),
     XmlInclude(typeof(EdgeDistance)), XmlInclude(typeof(NoiseField)), XmlInclude(typeof(ImageField)),
     XmlInclude(typeof(FormulaField)), XmlInclude(typeof(SurfaceField)),
     XmlInclude(typeof(CurveDistance)), XmlInclude(typeof(LayerFormula)),
     XmlInclude(typeof(DrawnCurve)), XmlInclude(typeof(RectRegion)), XmlInclude(typeof(PolygonRegion))]
    public abstract class Modifier : IEditorTexts, IEditorRanges
    {
        /// <summary>The raw weight at a point, before clamping, inversion and falloff.</summary>
        public abstract double Weight(Vec2 p, FaceOutline outline);
        // a % value may go up to 200, a Follow strength up to 100; the rest keeps the editor's own limit
        bool IEditorRanges.Range(string property, int scope, out double min, out double max)
        {
            min = 0;
            max = 0;
            // Only the two value rows get their own range; returning false leaves every other row
            // to the editor.
            if (property != "NearValue" && property != "FarValue") return false;
            var s = (EditorScope)scope;
            // A Follow strength is capped at 100 whatever the unit.
            if (PositionIn(s) == PositionKind.Follow) { max = 100; return true; }
            // Any other position effect, and any mm or degree unit, keeps the editor's limit; only
            // a plain % value reaches 200.
            if (PositionIn(s) != PositionKind.None || UnitFor(s) != "%") return false;
            max = 200;
            return true;
        }
        /// <summary>Does the influence blend between the source and far values?</summary>
        [Browsable(false), XmlIgnore]
        public virtual bool BlendsValues { get { return true; } }
        /// <summary>The raw value at a point, or null if there is none.</summary>
        public virtual double? RawValue(Vec2 p, FaceOutline outline) { return null; }
        [Category("1 Modifier"), DisplayName("Name"), EditorRow(0, More = true)] public string Name { get; set; }
        [Category("2 Effect"), DisplayName("Affects"), Scope(EditorScope.Pattern), ShowWhen("BlendsValues"), EditorRow(10)]
        [Description("Only what acts in the current mode, layout and output is listed. " +
            "Size: % of the base size. Rotation: degrees added to each shape. " +
            "Visibility: % of shapes kept (thinned out evenly). Normal offset: mm added to the bodies' normal offset (Body mode). " +
            "Height / depth: % of the emboss height / deboss depth per shape (Output = Emboss / Deboss; 0 % = no relief there). " +
            "Spacing: % of the Pitch between neighbouring shapes there — 50 = half the distance, four times as many; " +
            "the Voronoi layout grows smaller and larger cells (the web between cells stays as wide), " +
            "Random scatters denser and sparser, the Square grid splits its squares in four where the spacing asks for it; " +
            "shapes follow the spacing in size. " +
            "Mix: % added to the Mix amount of a pattern with a Second shape (0 = the first shape, 100 = the second: a morph or a mix across the faces).")]
        public ModifierTarget Target { get; set; }
        /// <summary>Does the value act at a model point (off the map)?</summary>
        [Browsable(false), XmlIgnore]
        public virtual bool ActsOnModel { get { return false; } }
        public virtual double WeightOnModel(ModelPoint q) { return 0; }
        /// <summary>
        /// This is the model-point counterpart of Influence, with no seam handling.
        /// </summary>
        public double InfluenceOnModel(ModelPoint q)
        {
            double w = WeightOnModel(q);
            // A NaN weight counts as no influence, and any other weight is clamped to 0..1 before
            // inversion and falloff.
            w = (double.IsNaN(w)) ? 0 : Math.Max(0, Math.Min(1, w));
            if (Invert) w = 1 - w;
            return AdvancedSurfaceTools.Falloff.Apply(Falloff, w);
        }
        [Category("2 Effect"), DisplayName("Affects"), Scope(EditorScope.Geo), ShowWhen("BlendsValues"), EditorRow(10)]
        [Description("Only what acts in the current mode and lattice is listed. " +
            "Per cell, at its centre — Height (%): % of the tile height. Added height (mm): mm added to it. " +
            "Top size: % points added to the top size. Apex shift X / Y: % of the cell size the apex (or top) moves. " +
            "Visibility: % of the cells that keep their relief (the others stay flat). " +
            "At every point, whatever the cells — Layer (mm): height added everywhere, " +
            "a smooth layer under the tiles (a gradient as a ramp, noise as bumps, an image as a relief; the creases stay sharp).")]
        public GeoTarget GeoEffect { get; set; }
        [Category("2 Effect"), DisplayName("Affects"), Scope(EditorScope.Displace), ShowWhen("BlendsValues"), EditorRow(10)]
        [Description("Amplitude (%): % of the image's displacement (0 = none, 100 = as is; e.g. 0 → 100 % along a gradient fades the image in). " +
            "Added height (mm): mm added to the displacement (a smooth bulge or dip, independent of the image). Both fade out at the edges.")]
        public DisplaceTarget Effect { get; set; }
        [Category("2 Effect"), DisplayName("Invert"), Description("Swap source and far side."), ShowWhen("BlendsValues"), EditorRow(51, More = true)]
        public bool Invert { get; set; }
        [Category("2 Effect"), DisplayName("Combine"), EditorRow(52, More = true)]
        [Description("How this modifier joins the ones above it for the same target: Auto (as before: % multiply, mm and degrees add), " +
            "Multiply, Add, Min, Max, Override (where it acts, 'Value at source' replaces what is there), " +
            "Mask only (no effect of its own, only a mask for others).")]
        public ModifierCombine Combine { get; set; }
        /// <summary>Unit for the Value rows' headings and a % influence clamp in the dialogs (where it matters).</summary>
        public string UnitFor(EditorScope scope)
        {
            // A keep-out target has no unit, so its value headings carry none.
            if (KeepsOut(scope)) return "";
            switch (scope)
            {
                // In Displace scope, Twist reads in degrees, Height and Push in mm, and the rest
                // in %.
                case EditorScope.Displace: return Effect == DisplaceTarget.Twist ? "°" :
                    (Effect == DisplaceTarget.Height || Effect == DisplaceTarget.Push) ? "mm" : "%";
                case EditorScope.Geo: return GeoEffect == GeoTarget.Twist ? "°"
                    : (GeoEffect == GeoTarget.HeightMm || GeoEffect == GeoTarget.Layer || GeoEffect == GeoTarget.Push ? "mm" : "%");
                // The Pattern scope, and any scope not listed, follows Target: Rotation and Twist
                // read in degrees, Offset and Push in mm.
                default: return Target == ModifierTarget.Rotation || Target == ModifierTarget.Twist ? "°"
                    : (Target == ModifierTarget.Offset || Target == ModifierTarget.Push ? "mm" : "%");
            }
        }
        public bool KeepsOut(EditorScope scope)
        {
            switch (scope)
            {
                case EditorScope.Geo: return GeoEffect == GeoTarget.KeepOut;
                case EditorScope.Displace: return Effect == DisplaceTarget.KeepOut;
                default: return Target == ModifierTarget.KeepOut;
            }
        }
        /// <summary>The keep-out zone living in this source, or null if the source is something else.</summary>
        [Browsable(false), XmlIgnore]
        public virtual KeepOutZone Zone { get { return null; } }
        /// <summary>The zone as geometry, or null while an inversion or a mask by another source
        /// means the source still needs its own evaluation.</summary>
        [Browsable(false), XmlIgnore]
        public KeepOutZone ExactZone
        {
            // An inverted or masked zone no longer matches the zone's plain geometry, so it must
            // be evaluated point by point.
            get { return !Invert && string.IsNullOrWhiteSpace(MaskName) ? Zone : null; }
        }
        /// <summary>How the value acts in this scope, after Target / Effect / GeoEffect.</summary>
        public PositionKind PositionIn(EditorScope scope)
        {
            switch (scope)
            {
                case EditorScope.Geo: return PositionField.ForGeo(this);
                case EditorScope.Displace: return PositionField.ForDisplace(this);
                default: return PositionField.ForPattern(this);
            }
        }
        // only lines that act where the modifier lives show there
        bool IEditorTexts.RowShown(string property, int scope)
        {
            // In a keep-out scope, the value rows and Combine are hidden. Falloff and the feather
            // rows stay only in Geo scope, or while the zone still needs its own evaluation.
            if (KeepsOut((EditorScope)scope))
                return property != "NearValue" && property != "FarValue" && property != "Combine"
                    && (scope == (int)EditorScope.Geo || ExactZone == null
                        || (property != "Falloff" && !IsFeather(property)));
            // A Follow effect shows only its strength; the far value, combining, falloff,
            // inversion and mask are hidden.
            if (PositionIn((EditorScope)scope) == PositionKind.Follow)
                return property != "FarValue" && property != "Combine" && property != "Falloff"
                    && property != "Invert" && property != "MaskName";
            // the far value and the combining only where the value is no position effect
            return (property != "FarValue" && property != "Combine") || PositionIn((EditorScope)scope) == PositionKind.None;
        }
        // a zone's feather rows, hidden where the zone is taken as exact geometry
        protected virtual bool IsFeather(string property) { return false; }
        // rows whose reading depends on the kind stand under its name (e.g. a magnitude)
        protected virtual string SourceCaption(string property) { return null; }
        // the Value rows name their unit, or the kind of position effect
        string IEditorTexts.Caption(string property, int scope)
        {
            // the source's own caption comes first (see SourceCaption)
            string label = SourceCaption(property);
            // A subclass's caption overrides every caption below.
            if (label != null) return label;
            PositionKind k = PositionIn((EditorScope)scope);
            if (property == "NearValue" && k == PositionKind.Push) return "Largest shift (mm, − = toward)";
            if (property == "NearValue" && k == PositionKind.Twist) return "Angle at source (°)";
            if (property == "NearValue" && k == PositionKind.Follow) return "Strength (%)";
            // With Target Offset in Pattern scope, this reads "Value at source (mm)".
            if (property == "NearValue") return "Value at source (" + UnitFor((EditorScope)scope) + ")";
            if (property == "FarValue") return "Value away (" + UnitFor((EditorScope)scope) + ")";
            return null;
        }
        // the Margin measure reads as an edge fade outside the pattern scope
        string IEditorTexts.ValueText(string property, object value, int scope)
        {
            // Both checks test for Margin; only the scope picks the wording. Null leaves the
            // default text for every other value.
            if (value is EdgeMeasure m && m == EdgeMeasure.Margin && scope != (int)EditorScope.Pattern) return "Edge fade";
            if (value is EdgeMeasure m2 && m2 == EdgeMeasure.Margin) return "Margin";
            return null;
        }
        void IEditorTexts.Edited(string property, object before, int scope)
        {
            // Only a change of what the modifier affects resets the values, and a keep-out target
            // keeps them as they are.
            if (property != "Target" && property != "Effect" && property != "GeoEffect") return;
            var s = (EditorScope)scope;
            if (KeepsOut(s)) return;
            // unit is already the new unit. Each case below briefly puts the previous value back
            // to compute the old unit, then restores the new one, so before must box the enum type
            // of that property.
            string unit = UnitFor(s), oldUnit;
            switch (property)
            {
                case "Target": { var t = Target; Target = (ModifierTarget)before; oldUnit = UnitFor(s); Target = t; } break;
                case "Effect": { var e = Effect; Effect = (DisplaceTarget)before; oldUnit = UnitFor(s); Effect = e; } break;
                default: { var g = GeoEffect; GeoEffect = (GeoTarget)before; oldUnit = UnitFor(s); GeoEffect = g; } break;
            }
            // Any position effect resets the values, even when the unit did not change.
            PositionKind kind = PositionIn(s);
            if (kind != PositionKind.None)
            {
                // a position effect starts from a fixed strength
                NearValue = kind == PositionKind.Push ? 3
                    : kind == PositionKind.Follow ? 100 : 30;
                FarValue = 0;
                // MaskOnly survives the reset; any other combine mode falls back to Auto.
                Combine = Combine == ModifierCombine.MaskOnly ? ModifierCombine.MaskOnly : ModifierCombine.Auto;
                return;
            }
            // Moving between two targets with the same unit, for example from one % target to
            // another, keeps the user's values.
            if (unit == oldUnit) return;
            if (unit == "°") { NearValue = 45; FarValue = 0; return; }
            // A switch into mm gives 1 → 0 in Pattern scope and 0.5 → 0 elsewhere; a switch into %
            // gives 30 → 100.
            NearValue = unit == "mm" ? (s == EditorScope.Pattern ? 1 : 0.5) : 30;
            FarValue = unit == "mm" ? 0 : 100;
        }
        /// <summary>Whether the weight is also taken one period to either side on a wrapping outline.</summary>
        protected virtual bool AroundTheSeam { get { return false; } }
        /// <summary>0..1, 1 at the strong end, fading at the far end</summary>
        public double Influence(Vec2 p, FaceOutline outline)
        {
            // Influence runs the raw weight through the same steps as InfluenceOnModel.
            double raw = Weight(p, outline);
            // With a wrapping outline, the point is wrapped and the strongest of its three images
            // (one period apart) replaces the direct weight. This lets a source near one edge
            // reach across the seam.
            if (AroundTheSeam && outline != null && outline.Period > 0)
            {
                // across the seam: the strongest of the wrapped point and its images one period away
                var w = outline.Wrap(p);
                raw = Math.Max(Weight(w, outline),
                    Math.Max(Weight(new Vec2(w.X + outline.Period, w.Y), outline),
                             Weight(new Vec2(w.X - outline.Period, w.Y), outline)));
            }
            // Clamping comes before inversion, so an inverted weight also stays within 0..1.
            double w0 = Math.Max(0, Math.Min(1, raw));
            if (Invert) w0 = 1 - w0;
            return AdvancedSurfaceTools.Falloff.Apply(Falloff, w0);   // the influence's own fall-off
        }
        /// <summary>The value between FarValue and NearValue, by the influence at the point.</summary>
        public double ValueAt(Vec2 p, FaceOutline outline)
        {
            // ValueAt interpolates linearly from FarValue at influence 0 to NearValue at influence
            // 1. With the defaults 30 and 100 and an influence of 0.25, it gives 100 + (30 − 100)
            // × 0.25 = 82.5.
            double w = Influence(p, outline);
            return FarValue + (NearValue - FarValue) * w;
        }
        /// <summary>
        /// A modifier has no handles unless a subclass adds them, and the base SetHandle ignores
        /// any writes.
        /// </summary>
        [Browsable(false)] public virtual int HandleCount { get { return 0; } }
        public virtual Vec2 GetHandle(int i) { return default(Vec2); }
        public virtual void SetHandle(int i, Vec2 p) { }
        [Browsable(false), XmlIgnore] public virtual Vec2? Centre { get { return null; } }
        [Browsable(false), XmlIgnore] public virtual Vec2[] GuideLine { get { return null; } }
        [Browsable(false), XmlIgnore] public virtual double GuideReach { get { return 0; } }
        public override string ToString()
        {
            // The list label shows ● when enabled and ○ when disabled, then the name and the
            // Pattern target.
            return string.Format("{0} {1}  → {2}", Enabled ? "●" : "○", Name, EnumText.Of(Target));
        }
        [Browsable(false), XmlIgnore] public string DisplaceLabel { get { return (Enabled ? "●" : "○") + " " + Name + "  → " + EnumText.Of(Effect); } }
        /// <summary>
        /// A LayerFormula is marked with ◆ or ◇ and always reads "→ layer", whatever its GeoEffect.
        /// </summary>
        [Browsable(false), XmlIgnore] public string GeoLabel { get { return this is LayerFormula ? (Enabled ? "◆" : "◇") + " " + Name + "  → layer" : (Enabled ? "●" : "○") + " " + Name + "  → " + EnumText.Of(GeoEffect); } }
        [Category("1 Modifier"), DisplayName("Enabled"), EditorRow(0, Hidden = true)] public bool Enabled { get; set; } = true;
        [Category("2 Effect"), DisplayName("Value at source"), ShowWhen("BlendsValues"), EditorRow(40)]
        [Description("Value where the influence is strongest, in the unit of what the modifier affects (shown beside the name: %, mm or degrees).")]
        public double NearValue { get; set; } = 30;
        [Category("2 Effect"), DisplayName("Value away"), ShowWhen("BlendsValues"), EditorRow(41)]
        [Description("Value where the influence has faded out, in the unit of what the modifier affects (shown beside the name: %, mm or degrees).")]
        public double FarValue { get; set; } = 100;
        [Category("2 Effect"), DisplayName("Falloff"), ShowWhen("BlendsValues"), EditorRow(50, More = true)]
        [Description("How the influence fades from the source: Linear, Smooth (S-curve), Ease in (stays strong longer near the far end), Ease out, Area (halftone: with a size going to 0 the shape's area, not its size, follows the influence).")]
        public FalloffCurve Falloff { get; set; } = FalloffCurve.Smooth;
        [Category("2 Effect"), DisplayName("Masked by"), EditorRow(53, More = true)]
        [Description("Another modifier (pick it from the list): this one acts only as far as that one's influence reaches (e.g. noise only inside a circle). Empty = everywhere.")]
        public string MaskName { get; set; } = "";
    }
}
