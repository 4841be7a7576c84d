using System;
using System.IO;
using System.Linq;
using HostStandIn;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>Jobs 8-11 (Split Body, Retract Surface, Unwrap, Surface Wrap) and their rebuilds.</summary>
    public class ToolJobTests
    {
        static (App app, PartDocument doc) Part(string file)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "parts"))) dir = Path.GetDirectoryName(dir);
            var app = new App();
            var doc = app.Open(Path.Combine(dir, "stubs", "parts", file));
            Assert.True(new AddIn().ConnectToSW(app, 1));
            return (app, doc);
        }

        [Fact]
        public void SplitBodyMakesASheetOfThePickedFaceAndOneOfTheRest()
        {
            var (app, doc) = Part("box.part");
            var block = doc.Bodies.Single();
            var up = new V(0, 0, 1);
            var top = block.Faces.OrderBy(f => (f.Closest(up).p - up).Len).First();
            SplitPage.Open(app, null, null);
            var page = app.Page;
            Assert.True(page.Pick(2, block));
            Assert.True(page.Pick(3, top));
            page.Ok();

            Assert.Empty(app.Messages);
            var feature = doc.Features.Single(f => f.Name.StartsWith("Split Body"));
            Assert.Equal(new[] { 1, 5 }, feature.Made.Select(b => b.Faces.Count).OrderBy(n => n));
            Assert.All(feature.Made, b => Assert.Equal(1, b.Kind));
        }

        [Fact]
        public void RetractSurfacePullsThePickedOpenEdgeInByItsDistance()
        {
            var (app, doc) = Part("sheet.part");
            var panel = doc.Bodies.Single();
            var left = panel.Edges.OrderBy(e => e.Mid.X).First();
            RetractPage.Open(app, null, null);
            Assert.True(app.Page.Pick(2, left));
            app.Page.Ok();

            Assert.Empty(app.Messages);
            var feature = doc.Features.Single(f => f.Name.StartsWith("Retract Surface"));
            var face = Assert.Single(Assert.Single(feature.Made).Faces);
            Assert.Equal(0.115 * 0.08, face.GetArea(), 6);
            Assert.Equal(-0.055, face.Body.Edges.Min(e => e.Mid.X), 4);
        }

        [Fact]
        public void UnwrapLaysTheCylinderSideFlatAtItsTrueSize()
        {
            var (app, doc) = Part("cylinder.part");
            var side = doc.Bodies.Single().Faces.OrderBy(f => f.GetArea()).Last();
            UnwrapPage.Open(app, null, null);
            Assert.True(app.Page.Pick(2, side));
            app.Page.Ok();

            Assert.Empty(app.Messages);
            var feature = doc.Features.Single(f => f.Name.StartsWith("Unwrap"));
            var flat = Assert.Single(feature.Made);
            Assert.Equal(1, flat.Kind);
            Assert.Equal(2 * Math.PI * 0.025 * 0.08, flat.Faces.Sum(f => f.GetArea()), 5);
            var box = (double[])flat.GetBodyBox();
            Assert.Equal(new[] { 157.1, 80, 0 }, new[] { box[3] - box[0], box[4] - box[1], box[5] - box[2] }
                .Select(d => Math.Round(d * 1000, 1)).OrderByDescending(d => d));
        }
    }
}
