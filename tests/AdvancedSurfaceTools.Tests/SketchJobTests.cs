using System;
using System.IO;
using System.Linq;
using HostStandIn;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>The sketch tools, each from its page behind the licence gate to what it wrote.</summary>
    public class SketchJobTests
    {
        /// <summary>Sketch1 of stubs/parts/sketch.part open for editing: an outline of lines and an arc, a circle, a spline.</summary>
        static SketchFeature EditSketch1(out App app, out PartDocument doc)
        {
            app = TestHost.Start("sketch", out doc);
            doc.Extension.SelectByID2("Sketch1", "SKETCH", 0, 0, 0, false, 0, null, 0);
            doc.SketchManager.InsertSketch(true);
            return doc.Sm.Active;
        }

        static V Start(SegBase s) => s.Ends.First().P;

        /// <summary>Degrees between two directions.</summary>
        static double Deg(V a, V b) => Math.Acos(Math.Max(-1, Math.Min(1, a.Unit.Dot(b.Unit)))) * 180 / Math.PI;

        /// <summary>A blend of three in-betweens from the outline's bottom line (y -20) to its top left line (y 20).</summary>
        static SegLine[] Blend(App app, SketchFeature sketch)
        {
            int before = sketch.Segs.Count;
            sketch.Segs[0].Select4(false, null);
            sketch.Segs[3].Select4(true, null);
            Assert.Equal(1, app.Call("CanBlend"));
            BlendPage.Open(app);
            var page = app.Page;
            page.SetNumber(13, 3);   // Steps
            page.Ok();
            return sketch.Segs.Skip(before).Cast<SegLine>().ToArray();
        }

        static void Pump(Func<bool> until)
        {
            for (var t = System.Diagnostics.Stopwatch.StartNew(); !until() && t.ElapsedMilliseconds < 3000; System.Threading.Thread.Sleep(20))
                System.Windows.Forms.Application.DoEvents();
        }

        [Fact]
        public void BlendCurvesJoinsTwoClickedEndsWithASplineHeldByRelationsThatUndoTakesBack()
        {
            var sketch = EditSketch1(out var app, out var doc);
            var spline = sketch.Segs.OfType<SegSpline>().Single();
            var bottom = sketch.Segs[0];
            // clicked near the spline's right end and near the bottom line's right end
            doc.Extension.SelectByID2("", "SKETCHSEGMENT", 0.058, -0.0405, 0, true, 0, null, 0);
            doc.Extension.SelectByID2("", "SKETCHSEGMENT", 0.037, -0.0201, 0, true, 0, null, 0);
            BlendCurvePage.Open(app);
            Pump(() => app.Page.Message?.Contains("OK writes") == true);
            app.Page.Ok();

            var blend = Assert.IsType<SegSpline>(sketch.Segs.Last());
            Assert.Equal(0, (blend.Fit.First().P - new V(0.06, -0.04, 0)).Len, 9);
            Assert.Equal(0, (blend.Fit.Last().P - new V(0.04, -0.02, 0)).Len, 9);
            // tangent (6) and in curvature (61) with each of the two curves
            var held = sketch.Relations.Where(r => r.Items.Contains(blend)).ToList();
            Assert.Equal(new[] { 6, 61, 6, 61 }, held.Select(r => r.Type));
            Assert.Equal(2, held.Count(r => r.Items.Contains(spline)));
            Assert.Equal(2, held.Count(r => r.Items.Contains(bottom)));
            // tangent to both: on from the spline's end, and into the bottom line as it runs back from its right end
            CurveBase c = blend.Curve, s = spline.Curve;
            Assert.InRange(Deg(c.D(c.Lo, 1), s.D(s.Hi, 1)), 0, 1);
            Assert.InRange(Deg(c.D(c.Hi, 1), new V(-1, 0, 0)), 0, 1);

            Assert.Equal("Blend Curves", doc.Undo());
            Assert.DoesNotContain(blend, sketch.Segs);
        }

        [Fact]
        public void BlendCurvesWritesNothingWhenThePicksAreTakenOutJustBeforeOk()
        {
            var sketch = EditSketch1(out var app, out var doc);
            int before = sketch.Segs.Count;
            doc.Extension.SelectByID2("", "SKETCHSEGMENT", 0.058, -0.0405, 0, true, 0, null, 0);
            doc.Extension.SelectByID2("", "SKETCHSEGMENT", 0.037, -0.0201, 0, true, 0, null, 0);
            BlendCurvePage.Open(app);
            Pump(() => app.Page.Message?.Contains("OK writes") == true);

            // both picks taken out, and OK pressed before the preview's timer comes round
            doc.ClearSelection2(true);
            app.Page.Ok();

            Assert.Equal(before, sketch.Segs.Count);
        }

        [Fact]
        public void BlendCurvesIntoANewThreeDSketchRunOnFromTheSideEdgesAndOneUndoTakesTheSketchBack()
        {
            var app = TestHost.Start("gap", out var doc);
            var edges = doc.Bodies.SelectMany(b => b.Edges).ToList();
            // the two patches' facing edges (x -20 and 20): their ends are joined across the gap
            foreach (var e in edges.Where(e => Math.Abs(Math.Abs(e.Mid.X) - 0.02) < 1e-9)) e.Select4(true, null);
            BlendCurvePage.Open(app);
            Pump(() => app.Page.Message?.Contains("OK writes") == true);
            app.Page.Ok();

            var sketch = Assert.Single(doc.Features.OfType<SketchFeature>());
            var curves = sketch.Segs.OfType<SegSpline>().Where(x => !x.ConstructionGeometry).Select(x => x.Curve).ToList();
            Assert.Equal(2, curves.Count);
            foreach (var c in curves)
                foreach (var (t, way) in new[] { (c.Lo, 1.0), (c.Hi, -1.0) })
                {
                    // each end runs on from its patch's side edge (14 degrees up), away from the end
                    var p = c.P(t);
                    var side = edges.Single(e => Math.Abs(e.Mid.Y - p.Y) < 1e-9 && Math.Sign(e.Mid.X) == Math.Sign(p.X));
                    var along = side.C.D(side.C.Param(p), 1);
                    Assert.InRange(Deg(c.D(t, 1) * way, along.Dot(side.Mid - p) > 0 ? -along : along), 0, 1);
                }

            doc.Undo();
            Assert.Empty(doc.Features.OfType<SketchFeature>());
        }

        [Fact]
        public void SketchBlendWritesInBetweensThatFollowTheirSources()
        {
            var sketch = EditSketch1(out var app, out var doc);
            var lines = Blend(app, sketch);

            // from the bottom line (-40..40 at y -20) to the top left one (-40..0 at y 20), evenly
            Assert.Equal(new[] { -0.01, 0, 0.01 }, lines.Select(l => Math.Round(l.A.Y, 9)));
            Assert.Equal(new[] { 0.03, 0.02, 0.01 }, lines.Select(l => Math.Round(l.B.X, 9)));

            // the bottom line's left end moves 10 mm left: after the sketch solves, the in-betweens follow
            var a = ((SegLine)sketch.Segs[0]).A;
            a.SetCoords(a.X - 0.01, a.Y, 0);
            Pump(() => sketch.Segs.OfType<SegLine>().Any(l => Math.Abs(l.A.X + 0.0475) < 1e-9));
            var moved = sketch.Segs.Skip(sketch.Segs.Count - 3).Cast<SegLine>();
            Assert.Equal(new[] { -0.0475, -0.045, -0.0425 }, moved.Select(l => Math.Round(l.A.X, 9)));
        }

        [Fact]
        public void DissolveKeepsTheInBetweensAsPlainGeometry()
        {
            var sketch = EditSketch1(out var app, out var doc);
            var lines = Blend(app, sketch);
            lines[1].Select4(false, null);
            Assert.Equal(1, app.Call("CanDissolveBlend"));

            app.Call("DissolveBlend");

            Assert.All(lines, l => Assert.Contains(l, sketch.Segs));
            lines[1].Select4(false, null);
            Assert.Equal(4, app.Call("CanDissolveBlend"));   // hidden: no blend owns it any more
        }

        [Fact]
        public void ArcPolygonWritesCurvedSidesWithRelationsAndDimensions()
        {
            var sketch = EditSketch1(out var app, out var doc);
            int before = sketch.Segs.Count, relations = sketch.Relations.Count;
            ArcPolygonPage.Open(app);
            var page = app.Page;
            page.Choose(2, 1);            // Curved outward
            page.SetNumber(3, 5);         // sides
            page.SetNumber(4, 0.02);      // side length
            page.SetNumber(5, 0.03);      // side radius
            page.Ok();

            var sides = sketch.Segs.Skip(before).OfType<SegArc>().Where(s => !s.ConstructionGeometry).ToList();
            Assert.Equal(5, sides.Count);
            double corner = 0.01 / Math.Sin(Math.PI / 5);   // the pentagon's circumradius
            foreach (var s in sides)
            {
                Assert.Equal(0.03, s.GetRadius(), 9);
                Assert.Equal(corner, s.A.P.Len, 6);
                Assert.Equal(0.02, (s.B.P - s.A.P).Len, 6);
                var c = s.Curve;
                Assert.True(c.P((c.Lo + c.Hi) / 2).Len > corner * Math.Cos(Math.PI / 5), "bulges outward");
            }
            Assert.Contains(sketch.Relations.Skip(relations), r => r.Type == 10 && r.Items.Count == 5);   // equal sides
            Assert.Equal(2, sketch.Dims.Count);   // side length and side radius
        }

        [Fact]
        public void CleanDxfImportWritesTheCleanedDrawingIntoANewSketch()
        {
            var app = TestHost.Start("box", out var doc);
            // a 40 x 20 mm outline with its bottom drawn twice, a corner 0.005 mm off, a piece of no length, and a hole
            DxfImportPage.Open(app, Path.Combine(TestHost.Root(), "tests", "AdvancedSurfaceTools.Tests", "data", "plate.dxf"), null);
            var page = app.Page;
            page.Check(page.Items.Single(c => c.Caption == "Add basic relations").Id, true);
            page.Ok();

            var sketch = doc.Features.OfType<SketchFeature>().Single();
            Assert.Equal("Front Plane", sketch.Plane.Name);
            var hole = Assert.Single(sketch.Segs.OfType<SegArc>());
            Assert.Equal(0.005, hole.GetRadius(), 9);
            Assert.Equal(0, hole.C.P.Len, 5);   // the drawing centred on the origin
            var lines = sketch.Segs.OfType<SegLine>().ToList();
            Assert.Equal(new[] { 0.02, 0.02, 0.04, 0.04 }, lines.Select(l => Math.Round(l.GetLength(), 5)).OrderBy(x => x));
            Assert.Equal(4, lines.SelectMany(l => l.Ends).Distinct().Count());   // four corners, each joined
            Assert.Equal(new[] { 1, 1, 2, 2 }, sketch.Relations.Select(r => r.Type).Where(t => t == 1 || t == 2).OrderBy(t => t));
        }

        [Fact]
        public void CleanSketchReplacesTheOpenSketchsGeometry()
        {
            var sketch = EditSketch1(out var app, out var doc);
            var sm = doc.SketchManager;
            sm.AddToDB = true;
            sm.CreateLine(0.04, -0.02, 0, -0.04, -0.02, 0);   // the bottom line again, drawn back
            sm.CreateLine(-0.04, 0.02, 0, -0.04, 0, 0);       // half the left line over it
            sm.AddToDB = false;
            Assert.Equal(9, sketch.Segs.Count);
            DxfImportPage.OpenSketch(app);
            app.Page.Ok();

            Assert.Equal(new[] { 0.04, 0.04, 0.04, 0.08 }, sketch.Segs.OfType<SegLine>().Select(l => Math.Round(l.GetLength(), 9)).OrderBy(x => x));
            Assert.Equal(2, sketch.Segs.OfType<SegArc>().Count());
            Assert.Single(sketch.Segs.OfType<SegSpline>());
        }
    }
}
