using System;
using System.Linq;
using HostStandIn;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>Pattern Mapper and its feature: a pattern mapped on the block's top face, and split lines on a cylinder's side.</summary>
    public class PatternTests
    {
        // The page as the command opens it behind the licence gate, on the block's top face: circles 8 mm across, 20 mm apart.
        static PropertyManagerPage OpenOnTop(App app, PartDocument doc, int output)
        {
            var top = doc.Bodies[0].Faces.Single(f => f.Normal(f.Uv()[0], f.Uv()[2]).Z > 0.9);
            doc.Extension.MultiSelect2(new object[] { top }, false, null);
            PatternPage.Open(app, null, null);
            var page = app.Page;
            page.Choose(page.Find("Output").Id, output);
            page.SetNumber(page.Find("Pitch").Id, 0.02);
            page.SetNumber(page.Find("Size").Id, 0.008);
            return page;
        }

        [Fact]
        public void TopFacePatternBecomesA3DSketchThatReopensOnItsRun()
        {
            var app = TestHost.Start("box", out var doc);
            OpenOnTop(app, doc, 0).Ok();   // Output: 3D sketch

            // a hex grid on the 100 x 60 mm face, 2 mm margin: rows of 4, 5 and 4 circles 17.32 mm apart, on the face
            var sketch = Assert.Single(doc.Features.OfType<SketchFeature>());
            Assert.True(sketch.Is3d);
            Assert.Equal(13, sketch.Segs.Count);
            Assert.All(sketch.Segs, g => Assert.Equal(Math.PI * 8, g.GetLength() * 1000, 1));
            var centres = sketch.Segs.Select(g => g.Curve).Select(c => Enumerable.Range(0, 16).Select(k => c.P(c.Lo + (c.Hi - c.Lo) * k / 16))
                .Aggregate((a, b) => a + b) / 16 * 1000).ToList();
            Assert.All(centres, c => Assert.Equal(20, c.Z, 6));
            Assert.Equal(new[] { -17.32, 0, 17.32 }, centres.Select(c => Math.Round(c.Y, 2)).Distinct().OrderBy(y => y));
            Assert.Equal(new[] { -40.0, -20, 0, 20, 40 }, centres.Where(c => Math.Abs(c.Y) < 1).Select(c => Math.Round(c.X, 3)).OrderBy(x => x));

            // the sketch keeps its run: picked again it reopens the page on it, and OK rewrites it in place
            doc.Extension.MultiSelect2(new object[] { sketch }, false, null);
            PatternPage.Open(app, null, null);
            Assert.Equal("Pattern Mapper (" + sketch.Name + ")", app.Page.Title);
            app.Page.SetNumber(app.Page.Find("Pitch").Id, 0.03);
            app.Page.Ok();
            Assert.Same(sketch, Assert.Single(doc.Features.OfType<SketchFeature>()));
            Assert.Equal(3, sketch.Segs.Count);
        }

        [Fact]
        public void DropKeepsAShapeWhollyInsideTheMarginAndDropsOneAcrossIt()
        {
            // circles 15.8 mm across: the middle row's outer two reach x = ±47.9, just inside the margin (edge at ±48)
            var app = TestHost.Start("box", out var doc);
            var page = OpenOnTop(app, doc, 0);
            page.SetNumber(page.Find("Size").Id, 0.0158);
            page.Ok();
            var sketch = Assert.Single(doc.Features.OfType<SketchFeature>());
            Assert.Equal(13, sketch.Segs.Count);

            // 16.2 mm across they reach ±48.1, across the margin: those two are dropped
            doc.Extension.MultiSelect2(new object[] { sketch }, false, null);
            PatternPage.Open(app, null, null);
            app.Page.SetNumber(app.Page.Find("Size").Id, 0.0162);
            app.Page.Ok();
            Assert.Equal(11, sketch.Segs.Count);
        }

        [Fact]
        public void EmbossFeatureIsRebuiltFromItsStoredSettingsAndFaces()
        {
            var app = TestHost.Start("box", out var doc);
            OpenOnTop(app, doc, 1).Ok();   // Output: Emboss

            var feature = Assert.Single(doc.Features.OfType<MacroFeature>());
            Assert.Equal("Pattern Emboss1", feature.Name);
            var block = Assert.Single(doc.Bodies);
            Assert.Equal(6 + 13 * 3, block.Faces.Count);          // three faces more for each circle
            Assert.Equal(20.5, block.Box()[5] * 1000, 6);         // raised 0.5 mm

            // the feature's edit opens the page on its stored settings (as AddIn.EditFeature does behind the gate)
            feature.Data.GetStringByName("Settings", out string stored);
            PatternPage.Open(app, feature.Name, stored);
            app.Page.SetNumber(app.Page.Find("Pitch").Id, 0.03);
            app.Page.Ok();
            Assert.Same(feature, Assert.Single(doc.Features.OfType<MacroFeature>()));
            Assert.Equal(6 + 3 * 3, Assert.Single(doc.Bodies).Faces.Count);

            // the host's rebuild builds it again from what the feature keeps
            doc.Rebuild();
            Assert.Null(feature.Error);
            Assert.Equal(6 + 3 * 3, Assert.Single(doc.Bodies).Faces.Count);
        }

        [Fact]
        public void SplitLinesSplitACylindersSide()
        {
            // the page's default output, Split line: circles 5 mm across, 15 mm apart, on the cylinder's side (10 around, 5 rows)
            var app = TestHost.Start("cylinder", out var doc);
            var side = doc.Bodies[0].Faces.Single(f => Math.Abs(f.Normal(f.Uv()[0], f.Uv()[2]).Z) < 0.1);
            doc.Extension.MultiSelect2(new object[] { side }, false, null);
            PatternPage.Open(app, null, null);
            app.Page.SetNumber(app.Page.Find("Pitch").Id, 0.015);
            app.Page.SetNumber(app.Page.Find("Size").Id, 0.005);
            app.Page.Ok();

            // each circle splits a face of its own off the side
            Assert.StartsWith("'Pattern Split1': 50 shapes split", PatternPage.LastResult);
            var post = Assert.Single(doc.Bodies);
            Assert.Equal(3 + 50, post.Faces.Count);
            // and the faces still cover the cylinder once, the circles across the side's seam too: 2π·25·80 + 2·π·25² mm²
            Assert.Equal(0.01649, post.Faces.Sum(f => f.GetArea()), 4);
        }

        [Fact]
        public void OldSettingsComeUpToDateAndNewerOnesAreRefused()
        {
            // before format 2 a body feature was a Point shape with a body
            var body = PatternSettings.FromXml("<PatternSettings><Shape>Point</Shape><Body>Box</Body></PatternSettings>");
            Assert.Equal((PatternKind.Body, ShapeType.Circle, BodyType.Box), (body.Kind, body.Shape, body.Body));
            var points = PatternSettings.FromXml("<PatternSettings><Shape>Point</Shape></PatternSettings>");
            Assert.Equal((PatternKind.Pattern, ShapeType.Point, BodyType.Sphere), (points.Kind, points.Shape, points.Body));

            // a plain keep-out of an old file becomes a keep-out modifier, which leaves out the shapes it covers
            var old = new PatternSettings { Layout = PatternLayout.SquareGrid, Pitch = 20, Size = 8, Margin = 2 };
            old.KeepOuts.Add(new KeepOutRectangle { X1 = 0, Y1 = -40, X2 = 60, Y2 = 40 });
            var read = PatternSettings.FromXml(old.ToXml());
            Assert.Empty(read.KeepOuts);
            Assert.Equal(ModifierTarget.KeepOut, Assert.IsType<RectRegion>(Assert.Single(read.Modifiers)).Target);
            var shapes = PatternComposer.ComposeFitted(read, 100, 60, FaceOutline.Rectangle(new Vec2(-50, -30), new Vec2(50, 30)), out _);
            Assert.Equal(15, shapes.Count);
            Assert.All(shapes, s => Assert.Equal(s.Center.X < 0 ? ShapeFate.Kept : ShapeFate.KeepOut, s.Fate));

            Assert.Throws<NewerSettingsException>(() => PatternSettings.FromXml("<PatternSettings version=\"99\"/>"));
        }
    }
}
