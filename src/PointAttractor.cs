/*
 * A circular modifier centred on X, Y whose weight is 1 within Core of the centre and falls
 * linearly to 0 over Radius beyond that. The drag handles (centre, core edge and outer edge when
 * there is a Core, centre and outer edge without one) map back onto these properties through
 * SetHandle. A positive Core also gives the attractor a circular zone and relabels the Radius row
 * as a feather.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// An attractor: full effect at a point, fading to nothing at Radius away — with an
    /// optional flat part, the Core, around the point: full effect within Core of it, the
    /// fade starting there.
    /// </summary>
    public class PointAttractor : Modifier
    {
        protected override bool AroundTheSeam { get { return true; } }

        /// <summary>Where the drop gizmo sits: the centre of the attractor.</summary>
        public override Vec2? Centre { get { return new Vec2(X, Y); } }

        /// <summary>Radius of the flat part at the centre — full effect within it, with the
        /// fade starting at its edge; 0 is a point, a lone dimple.</summary>
        [Category("3 Source"), DisplayName("Circle radius (mm)"), EditorRow(19),
         Description("0: a point — the influence fades from its centre over the Radius. More: a circle — full influence inside it, fading over the Feather outside.")]
        public double Core { get; set; }

        /// <summary>
        /// Follows the .NET ShouldSerialize pattern, so a zero Core is not written out.
        /// </summary>
        public bool ShouldSerializeCore() { return Core != 0; }

        /// <summary>With a Core there is a real circle around the point, which serves as
        /// its zone; without one there is none.</summary>
        public override KeepOutZone Zone
        {
            get { return Core > 0 ? new KeepOutCircle { X = X, Y = Y, Radius = Core } : null; }
        }

        protected override bool IsFeather(string property)
        {
            return property == "Radius" && Core > 0;
        }

        protected override string SourceCaption(string property)
        {
            return property == "Radius" && Core > 0 ? "Feather (mm)" : null;
        }

        [Category("3 Source"), DisplayName("X (mm)"), EditorRow(60, More = true)]
        public double X { get; set; }
        [Category("3 Source"), DisplayName("Y (mm)"), EditorRow(61, More = true)]
        public double Y { get; set; }

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            // Distance past the core edge: with Core 5 and Radius 10, a point 9 away gives d 4 and
            // weight 1 − 4/10 = 0.6.
            double d = (p - new Vec2(X, Y)).Length - Math.Max(0, Core);
            if (d <= 0) return 1.0;
            // Beyond core plus Radius the result goes negative (20 away gives −0.5); with Radius 0
            // the weight steps straight from 1 to 0 at the core edge.
            return Radius > 0 ? 1.0 - d / Radius : 0.0;
        }

        public override int HandleCount { get { return Core > 0 ? 3 : 2; } }

        public override Vec2 GetHandle(int i)
        {
            if (i == 0) return new Vec2(X, Y);
            if (Core > 0 && i == 1) return new Vec2(X + Core, Y);
            // The outer handle sits core plus Radius to the right of the centre, and is index 1
            // when there is no Core.
            return new Vec2(X + Math.Max(0, Core) + Radius, Y);
        }

        public override void SetHandle(int i, Vec2 p)
        {
            // Handles are read back as distances from the centre, so a drag in any direction sets
            // the size. The core stays at least 0.1, and the fade stays at least 0.1 only when
            // there is no core, so a bare point keeps some reach.
            double d = (p - new Vec2(X, Y)).Length;
            if (i == 0) { X = Round(p.X); Y = Round(p.Y); }
            else if (Core > 0 && i == 1) Core = Round(Math.Max(0.1, d));
            else Radius = Round(Math.Max(Core > 0 ? 0.0 : 0.1, d - Math.Max(0, Core)));
        }

        /// <summary>
        /// Rounds to two decimals, hundredths of a millimetre; the other shapes round their handles
        /// with this too.
        /// </summary>
        internal static double Round(double v) { return Math.Round(v, 2); }

        /// <summary>Radius of the fade (mm) — with the Core, the extent of the influence.</summary>
        [Category("3 Source"), DisplayName("Radius (mm)"), EditorRow(20),
         Description("Distance at which the influence has faded out.")]
        public double Radius { get; set; } = 30;
    }
}
