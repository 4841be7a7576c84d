/*
 * Holds the Blend Curves panel's settings as properties whose attributes give each row its group,
 * label, help text, lower bound and show condition. OneBetween and UsesProfile are computed from
 * the other settings and hidden from browsing by Browsable(false); the ShowWhen attributes on
 * Position and Profile name them. Order and LegsFor turn the settings into what one curve needs:
 * the continuity order an end can reach, then the legs for the two ends' orders. Clone gives a
 * memberwise copy, so a caller can change the copy's fields without touching the panel's object.
 */
using System.ComponentModel;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Blend Curves' settings, in their panel's own order.
    /// </summary>
    public class BlendCurveSettings
    {
        /// <summary>The group of the panel's controls for the making of the curves.</summary>
        public const string CurvesCat = "3 Curves";

        /// <summary>The shape-group's name.</summary>
        public const string ShapeCat = "4 Shape";

        /// <summary>
        /// Blend Curves' mode: how the curve's two ends are found.
        ///   - 'Connect the ends': the picked edges' ends are joined by curves.
        ///   - 'Curves along two edges': one curve at a place along the two edges, or
        ///     several evenly along them.
        /// </summary>
        [DisplayName("Mode"), Description("Connect the ends: the picked edges' ends are joined by curves that run on from the faces as Advanced Surface's open edges do - two edges give both side curves, three or more a closed ring ready for Filled Surface or Advanced Surface. Curves along two edges: one curve at a place along the two edges, or several evenly along them.")]
        public BlendCurveMode Mode { get; set; }

        /// <summary>'Curves along two edges': the end the places are counted from on the
        /// second edge.</summary>
        [Category(CurvesCat), DisplayName("Reverse"), AsReverseButton,
         ShowWhen(nameof(Mode), BlendCurveMode.Between),
         Description("Count the places along the second edge from its other end (curves that cross each other).")]
        public bool Reverse { get; set; }

        /// <summary>
        /// Whether every curve goes into its own 3D sketch.
        /// </summary>
        [Category(CurvesCat), DisplayName("A sketch per curve"),
         Description("Each curve in a 3D sketch of its own: a Loft or Boundary Surface then takes a curve as a guide by a click on its sketch (curves that share a sketch are picked with the SelectionManager). Not when writing into an open sketch.")]
        public bool SketchPerCurve { get; set; }

        /// <summary>The shape: 'Relations' = SOLIDWORKS' own relations hold each curve,
        /// 'Exact curve' = the tool's own curve is written.</summary>
        [Category(ShapeCat), DisplayName("Curve"),
         Description("Follows the model: a spline held by SOLIDWORKS' own relations - it stays tangent / in curvature when the model changes, also without the add-in; its shape between the ends is SOLIDWORKS'. Exact curve: our own curve with even curvature, up to G3, fixed where it is made.")]
        public BlendCurveKind Kind { get; set; }

        /// <summary>The leg rule's profile; shown only when <see cref="UsesProfile"/>.</summary>
        [Category(ShapeCat), DisplayName("Profile"), ShowWhen("UsesProfile"),
         Description("The leg rule's profile: Equal legs, or Arc (a circle's arc where the ends allow one).")]
        public LegProfile Profile { get; set; }

        /// <summary>True when 'Between' has a single curve, so the panel shows its
        /// position.</summary>
        [Browsable(false)]
        public bool OneBetween
        {
            // True only in Between mode with at most one curve, and Count 0 counts here too.
            // Example: Mode Between with Count 1 gives true, so Position is the place of that
            // single curve. With Count 3 it gives false, because the curves then lie evenly from
            // end to end and no position applies.
            get { return Mode == BlendCurveMode.Between && Count <= 1; }
        }

        /// <summary>True when the Profile row applies: an exact curve laid by the leg
        /// rule, or tangent-only curves.</summary>
        [Browsable(false)]
        public bool UsesProfile
        {
            // Always false for a Relations curve, whatever Legs or TangentOnlyCurves say, because
            // that curve's shape comes from SOLIDWORKS. Example: Exact with Legs Even gives false
            // unless TangentOnlyCurves is set. Exact with Legs Rule gives true.
            get { return Kind == BlendCurveKind.Exact && (Legs == BlendLegs.Rule || TangentOnlyCurves); }
        }

        /// <summary>Whether the curves are held by tangency only.</summary>
        [Browsable(false)]
        public bool TangentOnlyCurves { get; set; }

        /// <summary>The geometric order a curve takes for the asked continuity: a
        /// relations curve reaches curvature at most, except in a 2D sketch.</summary>
        internal int Order(BlendCurveContinuity c, bool sketch2D = false)
        {
            // The continuity's enum value is used directly as the order, so the Min below and the
            // comparisons in LegsFor depend on the enum's values rising with the condition.
            int order = (int)c;
            // A Relations curve outside a 2D sketch is capped at Curvature. Example: Torsion asked
            // of a Relations curve in a 3D sketch gives Curvature's order. The same request on an
            // Exact curve, or in a 2D sketch, keeps Torsion's order.
            if (Kind == BlendCurveKind.Held && !sketch2D)
                order = System.Math.Min(order, (int)BlendCurveContinuity.Curvature);
            return order;
        }

        /// <summary>The legs for the two ends' orders: above tangency, an exact curve's
        /// own Legs (otherwise Even); else the leg rule.</summary>
        internal BlendLegs LegsFor(int orderStart, int orderEnd)
        {
            // If either end is above tangency, an Exact curve takes its own Legs setting and a
            // Relations curve takes Even. Example: the start is Curvature and the end is Tangency;
            // an Exact curve with Legs Rule returns Rule, and a Relations curve returns Even.
            if (orderStart > (int)BlendCurveContinuity.Tangent || orderEnd > (int)BlendCurveContinuity.Tangent)
                return Kind == BlendCurveKind.Exact ? Legs : BlendLegs.Even;
            // Both ends are at tangency or below, so the leg rule applies whatever Kind or Legs
            // say.
            return BlendLegs.Rule;
        }

        /// <summary>A copy of these settings.</summary>
        internal BlendCurveSettings Clone() { return (BlendCurveSettings)MemberwiseClone(); }

        /// <summary>The highlighted edges' continuity (none highlighted: every edge).</summary>
        [DisplayName("Continuity"), Description("The highlighted edges' condition (none highlighted: every edge). Contact = the point only (G0), Tangent = G1, Curvature = G2 with the faces; Torsion = G3 (the curvature's change too) only as an exact curve. Each line of the Edges box says its edge's.")]
        public BlendCurveContinuity Continuity { get; set; } = BlendCurveContinuity.Curvature;

        /// <summary>'Curves along two edges': how many curves there are, evenly.</summary>
        [Category(CurvesCat), DisplayName("Curves")]
        [MinValue(1)]
        [Description("Several curves across two faces: evenly along both edges, from end to end.")]
        [ShowWhen("Mode", BlendCurveMode.Between)]
        public int Count { get; set; } = 1;

        /// <summary>
        /// 'Curves along two edges' with one curve: the curve's place along the two
        /// edges - a percentage of each edge's own length (0 = the two ends, 50 = the
        /// middles, 100 = the other ends).
        /// </summary>
        [Category(CurvesCat), DisplayName("Position (%)")]
        [MinValue(0)]
        [Description("One curve: where along the two edges it runs (0 and 100 = the edges' ends, 50 = their middles).")]
        [ShowWhen(nameof(OneBetween))]
        public double Position { get; set; } = 50.0;

        /// <summary>'Exact curve': the legs - Even curvature, or the leg rule as Advanced
        /// Surface draws its free edges.</summary>
        [Category(ShapeCat), DisplayName("Legs"), ShowWhen(nameof(Kind), BlendCurveKind.Exact),
         Description("Even curvature: the legs that make the curvature along the curve most even (between two ends of one circle: the circle). Leg rule: the legs as Advanced Surface draws its free edges.")]
        public BlendLegs Legs { get; set; } = BlendLegs.Even;

        /// <summary>'Exact curve': the legs' length - 100 = as found, more longer.</summary>
        [Category(ShapeCat), DisplayName("Leg length (%)")]
        [MinValue(10.0), ShowWhen(nameof(Kind), BlendCurveKind.Exact), Description("Longer legs: the curve runs further along each end before it turns. 100 = as found.")]
        public double LegPercent { get; set; } = 100.0;
    }
}
