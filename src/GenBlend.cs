/*
 * Builds a family of open polylines that blend from one curve to another. Each end curve runs
 * between two points and is pushed along its left normal by a parabolic bend plus a sine wave, as
 * At computes. Curves samples both end curves at shared parameters and mixes them linearly by each
 * curve's place in the family. The four endpoints are the handles, which RotateBy and ScaleBy move
 * about their centroid, and FixedCount measures the first curve so every curve can take the same
 * number of points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Blend between two curves, each a line between two points with a bend and a wave: Count curves
    /// generated from the first to the last — the steps, or a fixed number of points lined up across them.</summary>
    public sealed class GenBlend : PointGenerator
    {
        private const string A = "2 First curve", B = "2 Last curve", M = "2 Blend";

        [Category(A), DisplayName("First X1 (mm)")]
        public double X1 { get; set; } = -40;
        [Category(A), DisplayName("First Y1 (mm)")]
        public double Y1 { get; set; } = -15;
        [Category(A), DisplayName("First X2 (mm)")]
        public double X2 { get; set; } = 40;
        [Category(A), DisplayName("First Y2 (mm)")]
        public double Y2 { get; set; } = -15;
        [Category(A), DisplayName("First bend (mm)")]
        [Description("Height of the arc in the middle (0 = straight; negative bends the other way).")]
        public double Bend1 { get; set; }
        [Category(A), DisplayName("First wave (mm)")]
        [Description("Wave amplitude across the curve (0 = none).")]
        public double Wave1 { get; set; }
        [Category(B), DisplayName("Last X1 (mm)")]
        public double X3 { get; set; } = -40;
        [Category(B), DisplayName("Last Y1 (mm)")]
        public double Y3 { get; set; } = 15;
        [Category(B), DisplayName("Last X2 (mm)")]
        public double X4 { get; set; } = 40;
        [Category(B), DisplayName("Last Y2 (mm)")]
        public double Y4 { get; set; } = 15;
        [Category(B), DisplayName("Last bend (mm)")]
        public double Bend2 { get; set; }
        [Category(B), DisplayName("Last wave (mm)")]
        public double Wave2 { get; set; } = 4;
        [Category(M), DisplayName("Wavelength (mm)")]
        [Description("Length of one wave along the curves.")]
        public double Wavelength { get; set; } = 25;
        [Category(M), DisplayName("Curves")]
        [Description("How many curves, the first and the last included.")]
        public int Count { get; set; } = 6;
        [Category(M), DisplayName("Same count")]
        [Description("Every curve gets as many points as the first (they line up in columns), else Spacing on each.")]
        public bool SameCount { get; set; } = true;

        public GenBlend() { Spacing = 5; }

        internal override bool CountByParameter => true;                      // the points line up one column per curve across these faces

        [Browsable(false)] public override int HandleCount => 4;
        public override Vec2 GetHandle(int i) => i switch { 0 => new Vec2(X1, Y1), 1 => new Vec2(X2, Y2), 2 => new Vec2(X3, Y3), _ => new Vec2(X4, Y4) };
        public override void SetHandle(int i, Vec2 p)
        {
            if (i == 0) { X1 = p.X; Y1 = p.Y; return; }
            if (i == 1) { X2 = p.X; Y2 = p.Y; return; }
            if (i == 2) { X3 = p.X; Y3 = p.Y; return; }
            X4 = p.X; Y4 = p.Y;
        }

        private Vec2 Middle => new Vec2((X1 + X2 + X3 + X4) / 4, (Y1 + Y2 + Y3 + Y4) / 4);

        private void About(Func<Vec2, Vec2> f)
        {
            // The centre and the original handles are captured before any SetHandle, since each
            // write changes X1…Y4 and would shift Middle for the handles still to come.
            Vec2 mid = Middle;
            List<Vec2> home = Enumerable.Range(0, 4).Select(GetHandle).ToList();
            for (int i = 0; i < 4; i++)
            {
                Vec2 p = mid + f(home[i] - mid);
                SetHandle(i, new Vec2(Math.Round(p.X, 3), Math.Round(p.Y, 3)));
            }
        }

        public override bool RotateBy(double degrees) { About(v => v.Rotated(degrees * Math.PI / 180)); return true; }

        public override bool ScaleBy(double k)
        {
            About(v => v * k);
            // Bend, wave and wavelength scale with the endpoints, unrounded, so the blend keeps
            // its proportions; e.g. k = 2 turns a 25 mm wavelength into 50 mm.
            Bend1 *= k; Bend2 *= k; Wave1 *= k; Wave2 *= k; Wavelength *= k;
            return true;
        }

        internal override int FixedCount(CreaseFrame f)           // the points of the first curve across the faces, lined up across the rest
        {
            if (!SameCount) return 0;
            Vec2[] first = Curves(f).FirstOrDefault().Pts;
            if (first == null) return 0;
            double length = 0;
            for (int i = 1; i < first.Length; i++) length += (first[i] - first[i - 1]).Length;
            // The polyline length less the inset at both ends is split into Spacing steps, plus
            // one for the end point. For example, the default 80 mm straight curve with Inset 0
            // and Spacing 5 gives 80 / 5 + 1 = 17 points, and the result is never below 1.
            return Math.Max(1, (int)Math.Round((length - 2 * Math.Max(0, Inset)) / Spacing) + 1);
        }

        private static Vec2 At(Vec2 a, Vec2 b, double bend, double wave, double wavelength, double u)
        {
            Vec2 d = b - a;
            double len = d.Length;
            // Left unit normal of a → b: for the default first curve, d = (80, 0) gives (0, 1), so
            // a positive bend pushes towards +Y. A zero-length curve gets no normal and so no
            // offset.
            Vec2 n = len > 1e-12 ? new Vec2(-d.Y / len, d.X / len) : new Vec2(0, 0);
            // The bend term 4u(1 − u) is 0 at both ends and 1 at u = 0.5, so the bend is the arc's
            // height in the middle. The wave fits len / wavelength periods along the curve, e.g.
            // 80 / 25 = 3.2, and is dropped for wavelengths under 1e-6.
            double off = bend * 4 * u * (1 - u) + (wavelength > 1e-6 ? wave * Math.Sin(2 * Math.PI * u * len / wavelength) : 0);
            return a + d * u + n * off;
        }

        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f)
        {
            int count = Math.Max(1, Math.Min(Count, 500));
            Vec2 p1 = new Vec2(X1, Y1), q1 = new Vec2(X2, Y2), p2 = new Vec2(X3, Y3), q2 = new Vec2(X4, Y4);
            // The sampling step is Wavelength / 24, kept within 0.05–0.5 mm, over the longer end
            // curve; the defaults give 80 / 0.5 = 160 segments, and the count is capped at 4000.
            double diag = Math.Max(Math.Max((q1 - p1).Length, (q2 - p2).Length), 1);
            int plot = Math.Max(2, Math.Min(4000, (int)Math.Ceiling(diag / Math.Min(0.5, Math.Max(0.05, Wavelength / 24)))));
            for (int k = 0; k < count; k++)
            {
                // t runs evenly from 0 (first curve) to 1 (last); Count 6 gives 0, 0.2, …, 1, and
                // a single curve is the first one.
                double t = count == 1 ? 0 : (double)k / (count - 1);
                var pts = new Vec2[plot + 1];
                for (int i = 0; i <= plot; i++)
                {
                    double u = i / (double)plot;
                    // Both end curves are sampled at the same u, so point i of every curve lies on
                    // the straight line between their points i.
                    Vec2 c1 = At(p1, q1, Bend1, Wave1, Wavelength, u), c2 = At(p2, q2, Bend2, Wave2, Wavelength, u);
                    pts[i] = c1 + (c2 - c1) * t;
                }
                yield return (pts, false);
            }
        }
    }
}
