/*
 * Turns a picked sketch, stored as curves of flat x, y number pairs, into polylines. Each curve is
 * rotated about the sketch origin and then moved by the offset. Points are produced along those
 * polylines, filling the closed ones, or both. The one drag handle is the offset, and RotateBy
 * adds to SketchRotation, so both change the geometry Curves returns. Points adds a note and
 * returns nothing while no sketch curves are stored. Otherwise it combines the base class's
 * outline points with InsideFill over the same transformed curves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The patterns inside a sketch: the shapes are the geometry of a sketch
    /// picked in the page's 'Generator sketch' box.
    /// </summary>
    public sealed class GenSketch : PointGenerator
    {
        const string S = "2 Sketch";

        [Category(S), DisplayName("Offset X (mm)")] public double OffsetX { get; set; }
        [Category(S), DisplayName("Offset Y (mm)")] public double OffsetY { get; set; }
        /// <summary>Named apart from the pattern's ShapeAngle (the mark orientation):
        /// this one turns the whole sketch about its origin.</summary>
        [Category(S), DisplayName("Rotation (°)"), Description("About the sketch origin.")]
        public double SketchRotation { get; set; }
        [Category(S), DisplayName("Points on"),
         Description("Outline: along the curves. Inside: filling closed curves. Both.")]
        public OutlinePoints On { get; set; }

        [Browsable(false)]
        public override int HandleCount { get { return 1; } }
        public override Vec2 GetHandle(int i) { return new Vec2(OffsetX, OffsetY); }
        public override void SetHandle(int i, Vec2 p)
        {
            // Handle drags are stored rounded to 0.01 mm.
            OffsetX = Math.Round(p.X, 2);
            OffsetY = Math.Round(p.Y, 2);
        }
        public override bool RotateBy(double degrees)
        {
            SketchRotation = Normalize(SketchRotation + degrees);
            // Returning true reports that the rotation was taken by this generator.
            return true;
        }

        internal override IEnumerable<(Vec2[] Pts, bool Closed)> Curves(CreaseFrame f)
        {
            // Rotation turns the sketch about its own origin, then it moves
            // by the offset.
            double a = SketchRotation * Math.PI / 180;
            var o = new Vec2(OffsetX, OffsetY);
            // A null curve list counts as empty. A curve with fewer than four numbers, that is
            // fewer than two points, is skipped.
            foreach (var c in SketchCurves ?? new List<ShapeCurve>())
                if (c.Points != null && c.Points.Length >= 4)
                {
                    // Numbers are read in x, y pairs, and an odd trailing number is dropped.
                    // Example with no rotation and offset (1, 1): {10,0, 10,5} becomes (11,1),
                    // (11,6).
                    Vec2[] pts = Enumerable.Range(0, c.Points.Length / 2)
                        .Select(i => o + new Vec2(c.Points[2 * i], c.Points[2 * i + 1]).Rotated(a))
                        .ToArray();
                    yield return (pts, c.Closed);
                }
        }

        internal override IEnumerable<GenPoint> Points(CreaseFrame f)
        {
            if (SketchCurves == null || SketchCurves.Count == 0)
            { f.Notes.Add(Name + ": no sketch — pick one in the page's 'Generator sketch' box"); return Enumerable.Empty<GenPoint>(); }
            // Inside skips the outline points and Outline skips the fill. Both keeps both.
            IEnumerable<GenPoint> outline = On == OutlinePoints.Inside
                ? (IEnumerable<GenPoint>)new List<GenPoint>() : base.Points(f);
            IEnumerable<GenPoint> fill = On == OutlinePoints.Outline
                ? (IEnumerable<GenPoint>)new List<GenPoint>()
                : InsideFill.Points(Curves(f).ToList(), FillSpacing, Seed, SizePercent / 100, ShapeAngle, f);
            // ToList runs both lazy sequences once, so the curves are built once for the fill.
            return outline.Concat(fill).ToList();
        }

        [Category(S), DisplayName("Sketch"), ReadOnly(true),
         Description("Pick it in the page's 'Generator sketch' box (Layout group; again after editing it).")]
        public string SketchName { get; set; } = "";

        [Browsable(false)]
        public List<ShapeCurve> SketchCurves { get; set; } = new List<ShapeCurve>();

        [Category(S), DisplayName("Fill spacing (mm)"),
         Description("Inside: the least distance between the filling points.")]
        public double FillSpacing { get; set; } = 4;
    }
}
