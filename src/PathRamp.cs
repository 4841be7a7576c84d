/*
 * Describes one ramp and works out its value at a point along the chain. Value takes one of two
 * routes. It can evaluate a user formula, which is compiled and cached against its text in
 * Compiled and CompiledFrom, with any compile error kept in Status. Or it can blend From to To
 * over a position u taken from the whole chain or the current curve. Invalid formulas and
 * non-finite results fall back to Neutral, which leaves the target unchanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    public class PathRamp
    {
        [Category("1 Ramp"), DisplayName("Name")]
        public string Name { get; set; } = "Ramp";
        [Category("1 Ramp"), DisplayName("Enabled")]
        public bool Enabled { get; set; } = true;
        [Category("1 Ramp"), DisplayName("Changes"), Description("Size % and Spacing % multiply the value (100 = unchanged); offsets (mm) and rotation (°) are added.")]
        public PathRampTarget Target { get; set; }

        [Category("1 Ramp"), DisplayName("Shape"), Description("Start to end: From at the start, To at the end. Middle: From at both ends, To in the middle. Formula: the value of the formula.")]
        public PathRampShape Shape { get; set; }
        [Category("1 Ramp"), DisplayName("Over"), Description("Whole chain: t runs 0 → 1 along the whole chain. Each edge: t starts again on every curve of the chain.")]
        public PathRampOver Over { get; set; }

        [Category("2 Values"), DisplayName("From")]
        public double From { get; set; } = 100;
        [Category("2 Values"), DisplayName("To")]
        public double To { get; set; } = 50;
        [Category("2 Values"), DisplayName("Easing"), Description("How the value changes between From and To.")]
        public BlendEasing Easing { get; set; } = BlendEasing.EaseInOut;
        [Category("2 Values"), DisplayName("Easing strength"), Description("1 = linear … 2 = quadratic … 4 = strong.")]
        public double Strength { get; set; } = 2.0;
        [Category("2 Values"), DisplayName("Starts at"), Description("Share of the way (0…1) where the change starts; before it: From.")]
        public double Start { get; set; } = 0.0;
        [Category("2 Values"), DisplayName("Ends at"), Description("Share of the way (0…1) where the change ends; after it: To.")]
        public double End { get; set; } = 1.0;

        [Category("3 Formula"), DisplayName("Formula"), Description("Shape = Formula: the value from t (0…1 along the chain or the edge), s (mm along the chain), L (chain length), te (0…1 along the edge), le (edge length), e (edge number in the chain, from 0). E.g. 100 + 50 * sin(t * 6.28).")]
        public string Formula { get; set; } = "100";

        [Browsable(false), System.Xml.Serialization.XmlIgnore]
        internal GeoExpression Compiled;
        [Browsable(false), System.Xml.Serialization.XmlIgnore]
        internal string CompiledFrom;
        [Browsable(false), System.Xml.Serialization.XmlIgnore]
        public string Status { get; internal set; }

        /// <summary>The ramp's contribution at t (0…1 along the chain or the edge), s (mm along the chain), te (0…1 along the edge), le (mm along the edge), e (the edge number in the chain).</summary>
        public double Value(double t, double s, double L, double te, double le, int e)
        {
            if (Shape == PathRampShape.Formula)
            {
                // Recompiles only when no compiled form exists or the formula text has changed
                // since the last compile.
                if (Compiled == null || CompiledFrom != Formula)
                {
                    CompiledFrom = Formula;
                    // A null formula compiles as "0"; success clears Status, and failure stores
                    // the exception message there.
                    try { Compiled = GeoExpression.Compile(Formula ?? "0", PathLayout.FormulaVariables); Status = null; }
                    catch (Exception ex) { Compiled = null; Status = ex.Message; }
                }
                if (Compiled == null) return Neutral(Target);
                // Variables are passed by position in the order t, s, L, te, le, e, so this array
                // must stay in step with PathLayout.FormulaVariables.
                double v = Compiled.Eval(new double[] { t, s, L, te, le, e });
                return double.IsNaN(v) || double.IsInfinity(v) ? Neutral(Target) : v;
            }
            double u = Over == PathRampOver.EachEdge ? te : t;
            // Middle folds u into a peak: u of 0 or 1 gives 0, 0.25 gives 0.5 and 0.5 gives 1, so
            // To is reached at the middle.
            if (Shape == PathRampShape.Middle) u = 1.0 - Math.Abs(2.0 * u - 1.0);
            var span = End - Start;
            // x is u's share of the Start…End window, clamped to 0…1: Start 0.2, End 0.6 and u 0.4
            // give 0.5. A zero-width window becomes a step at Start.
            var x = Math.Abs(span) < 1e-9 ? (u >= Start ? 1.0 : 0.0) : Math.Max(0.0, Math.Min(1.0, (u - Start) / span));
            // Strength is floored at 0.1 before easing. With From 100, To 50 and an eased x of
            // 0.5, the result is 75.
            return From + (To - From) * SketchBlend.Ease(x, Easing, Math.Max(0.1, Strength));
        }

        public override string ToString() => $"{(Enabled ? "●" : "○")} {Name}  → {Target}" + (Over == PathRampOver.EachEdge ? " (each edge)" : "");

        /// <summary>
        /// Gives 100 for Size and Spacing, whose percentages multiply, and 0 for every other
        /// target, whose value is added.
        /// </summary>
        public static double Neutral(PathRampTarget t) => t == PathRampTarget.Size || t == PathRampTarget.Spacing ? 100 : 0;
    }
}
