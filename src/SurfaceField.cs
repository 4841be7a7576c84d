/*
 * A Modifier whose weight at a point of the face comes from the face's own geometry. ValueOf reads
 * one quantity from the outline's Surface, using the direction from Direction or the point built
 * from the three coordinates. Weight then maps that value linearly between From and To. Needed
 * lets callers skip sampling the surface when no enabled SurfaceField is present.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Curvature, draft against the pull, height along an axis, or distance from a point —
    /// read off the selected face itself.</summary>
    public class SurfaceField : Modifier
    {
        [Category("3 Source")]
        [DisplayName("Quantity")]
        [Description("Curvature: the largest curvature in 1/m (= 1000 / radius in mm: 20 = R 50 mm; " +
                     "0 on flat faces). Draft: degrees against the pull axis (90 = facing it, " +
                     "0 = a vertical wall, negative = undercut). Height: mm along the axis. Distance: mm from the point.")]
        public SurfaceQuantity Quantity { get; set; } = SurfaceQuantity.Curvature;

        [Category("3 Source")]
        [DisplayName("Axis")]
        [Description("Draft: the pull direction. Height: the direction measured along.")]
        [ShowWhen(nameof(Quantity), SurfaceQuantity.Draft, SurfaceQuantity.Height)]
        public ModelAxis Axis { get; set; } = ModelAxis.Y;

        [Category("3 Source")]
        [DisplayName("Point X (mm)")]
        [Description("Distance: the point in model coordinates.")]
        [ShowWhen(nameof(Quantity), SurfaceQuantity.Distance)]
        public double PointX { get; set; }

        [Category("3 Source")]
        [DisplayName("Point Y (mm)")]
        [ShowWhen(nameof(Quantity), SurfaceQuantity.Distance)]
        public double PointY { get; set; }

        [Category("3 Source")]
        [DisplayName("Point Z (mm)")]
        [ShowWhen(nameof(Quantity), SurfaceQuantity.Distance)]
        public double PointZ { get; set; }

        /// <summary>
        /// To and From set the two ends of the linear ramp in Weight; swapping them turns it
        /// around.
        /// </summary>
        [Category("3 Source")]
        [DisplayName("To")]
        [Description("Value of the quantity with full influence.")]
        public double To { get; set; } = 50;

        [Category("3 Source")]
        [DisplayName("From")]
        [Description("Value of the quantity with no influence.")]
        public double From { get; set; }

        /// <summary>
        /// Unit vector for an axis choice; the default branch returns -Z, so MinusZ and any value
        /// not listed end up there.
        /// </summary>
        public static Vec3 Direction(ModelAxis a)
        {
            switch (a)
            {
                case ModelAxis.X: return new Vec3(1, 0, 0);
                case ModelAxis.Y: return new Vec3(0, 1, 0);
                case ModelAxis.Z: return new Vec3(0, 0, 1);
                case ModelAxis.MinusX: return new Vec3(-1, 0, 0);
                case ModelAxis.MinusY: return new Vec3(0, -1, 0);
                default: return new Vec3(0, 0, -1);
            }
        }

        /// <summary>The chosen quantity at a point of the face.</summary>
        public double ValueOf(Vec2 p, FaceOutline outline)
        {
            // With no outline or no surface the result is NaN, which Weight turns into zero
            // influence.
            var s = outline?.Surface;
            if (s == null) return double.NaN;
            // The face's period and period start are passed unchanged with every query.
            double P = outline.Period, S = outline.PeriodStart;
            switch (Quantity)
            {
                case SurfaceQuantity.Curvature: return s.Curvature(p, P, S);
                case SurfaceQuantity.Draft: return s.Draft(p, Direction(Axis), P, S);
                case SurfaceQuantity.Height: return s.Height(p, Direction(Axis), P, S);
                // Distance is the default branch, so any quantity not matched above is read as the
                // distance from the point.
                default: return s.Distance(p, new Vec3(PointX, PointY, PointZ), P, S);
            }
        }

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            var v = ValueOf(p, outline);
            // Linear from From (0) to To (1), with no clamping. With From 0 and To 50, a curvature
            // of 20 gives 0.4 and 75 gives 1.5; with From 50 and To 0, 20 gives 0.6. A NaN value,
            // or From and To less than 1e-12 apart, gives 0, which also avoids dividing by zero.
            return double.IsNaN(v) || Math.Abs(To - From) < 1e-12 ? 0 : (v - From) / (To - From);
        }

        /// <summary>True if any enabled field needs the surface's geometry sampled.</summary>
        public static bool Needed(IEnumerable<Modifier> mods) =>
            mods != null && mods.Any(m => m.Enabled && m is SurfaceField);
    }
}
