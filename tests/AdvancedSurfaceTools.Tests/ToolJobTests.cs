/*
 * Each test opens a part through Part, either a stub file or text written to a temporary file, and
 * connects the add-in. Most then drive a tool's page through Ok: open, pick into numbered boxes,
 * press OK and expect no messages. Made then finds the resulting feature by name prefix, and the
 * bodies it made are checked by kind, face count, area and bounding box. Some tests call a
 * feature's Build directly, and the last round-trips each settings type through its XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HostStandIn;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>Split Body, Retract Surface, Unwrap and Surface Wrap, their rebuilds, and the rules under them.</summary>
    public class ToolJobTests
    {
        /// <summary>The stand-in app with a part open (a file of stubs/parts, or the part text given) and the add-in connected.</summary>
        static (App app, PartDocument doc) Part(string file, string text = null)
        {
            // With no text, the stub part is named by the file name without its extension, so
            // "box.part" opens "box".
            if (text == null) return (TestHost.Start(Path.GetFileNameWithoutExtension(file), out var part), part);
            // The "units mm" header makes the given text's numbers millimetres; the file is
            // deleted once opened, and the tests go on with the opened doc.
            file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".part");
            File.WriteAllText(file, "units mm\n" + text);
            var app = new App();
            var doc = app.Open(file);
            File.Delete(file);
            // The connect must report success, or no tool is usable.
            Assert.True(new AddIn().ConnectToSW(app, 1));
            return (app, doc);
        }

        /// <summary>
        /// On the cylinder this is the side, 2π·25·80 ≈ 12566 mm², against about 1963 mm² for each
        /// cap.
        /// </summary>
        static FaceImpl Largest(BodyImpl body) => body.Faces.OrderBy(f => f.GetArea()).Last();
        static double Area(BodyImpl body) => body.Faces.Sum(f => f.GetArea());
        /// <summary>
        /// Single throws unless exactly one feature's name starts with the prefix, so a repeated
        /// tool run would fail here.
        /// </summary>
        static FeatureImpl Made(PartDocument doc, string name) => doc.Features.Single(f => f.Name.StartsWith(name));

        /// <summary>Opens a tool's page as its command does behind the gate, picks into its boxes (id, entity) and presses OK.</summary>
        static void Ok(App app, Action open, params (int box, object entity)[] picks)
        {
            open();
            // Each pick must be accepted by its box; a refused pick fails the test before OK.
            foreach (var (box, entity) in picks) Assert.True(app.Page.Pick(box, entity));
            app.Page.Ok();
            // Any message means the tool reported a problem instead of building.
            Assert.Empty(app.Messages);
        }

        [Fact]
        public void SplitBodyMakesASheetOfThePickedFaceAndOneOfTheRest()
        {
            var (app, doc) = Part("box.part");
            var block = doc.Bodies.Single();
            var up = new V(0, 0, 1);
            // The face whose closest point to (0, 0, 1) lies nearest to it, i.e. the top face.
            var top = block.Faces.OrderBy(f => (f.Closest(up).p - up).Len).First();
            // Box 2 takes the body and box 3 the face to split off.
            Ok(app, () => SplitPage.Open(app, null, null), (2, block), (3, top));

            var feature = Made(doc, "Split Body");
            // The block's six faces split as the picked one alone and the other five.
            Assert.Equal(new[] { 1, 5 }, feature.Made.Select(b => b.Faces.Count).OrderBy(n => n));
            Assert.All(feature.Made, b => Assert.Equal(1, b.Kind));
        }

        [Fact]
        public void RetractSurfacePullsThePickedOpenEdgeInByItsDistance()
        {
            var (app, doc) = Part("sheet.part");
            // The leftmost open edge, by its midpoint's X.
            var left = doc.Bodies.Single().Edges.OrderBy(e => e.Mid.X).First();
            Ok(app, () => RetractPage.Open(app, null, null), (2, left));

            var face = Assert.Single(Assert.Single(Made(doc, "Retract Surface").Made).Faces);
            Assert.Equal(0.115 * 0.08, face.GetArea(), 6);
            Assert.Equal(-0.055, face.Body.Edges.Min(e => e.Mid.X), 4);
        }

        [Fact]
        public void UnwrapLaysTheCylinderSideFlatAtItsTrueSizeBesideThePart()
        {
            var (app, doc) = Part("cylinder.part");
            Ok(app, () => UnwrapPage.Open(app, null, null), (2, Largest(doc.Bodies.Single())));

            var flat = Assert.Single(Made(doc, "Unwrap").Made);
            Assert.Equal(1, flat.Kind);
            // 2π · 0.025 · 0.08 ≈ 0.012566 m², compared to five decimals.
            Assert.Equal(2 * Math.PI * 0.025 * 0.08, Area(flat), 5);
            // Metres to millimetres, rounded to 0.1 mm so the widths compare exactly.
            var box = ((double[])flat.GetBodyBox()).Select(d => Math.Round(d * 1000, 1)).ToArray();
            // 2 pi 25 mm around by 80 mm high, 20 mm beside the cylinder's box, flat on the Top plane
            Assert.Equal(new[] { 157.1, 80, 0 }, new[] { box[3] - box[0], box[4] - box[1], box[5] - box[2] }.Select(d => Math.Round(d, 1)));
            // 45 mm: the cylinder's 25 mm radius plus the 20 mm gap.
            Assert.Equal(25 + 20, box[0]);
        }

        [Fact]
        public void UnwrapFlattensTheCylinderSideWithItsCapInOnePiece()
        {
            var (app, doc) = Part("cylinder.part");
            var post = doc.Bodies.Single();
            // The top cap: its closest point lies above 70 mm, which rules out the bottom cap at z
            // = 0.
            var cap = post.Faces.Single(f => f.S is PlaneSurf && f.Closest(new V(0, 0, 1)).p.Z > 0.07);
            UnwrapPage.Open(app, null, null);
            Assert.True(app.Page.Pick(2, Largest(post)));
            Assert.True(app.Page.Pick(2, cap));
            UnwrapPage.Current.Change(s => s.Mode = MappingMode.Flatten);   // as the panel's Mapping does
            app.Page.Ok();
            Assert.Empty(app.Messages);

            // the side and the cap meet along the top circle's points: one patch of both faces' triangles, laid flat
            int both = (Largest(post).Mesh().T.Count + cap.Mesh().T.Count) / 3;
            // N0 formats with group separators, as the result text must.
            Assert.Contains($"Unfolded {both:N0} triangles", UnwrapPage.LastResult);
            var flat = Assert.Single(Made(doc, "Unwrap").Made);
            Assert.Equal(1, flat.Kind);
            // A zero height to 1e-9 means the patch lies in one plane.
            Assert.Equal(0, ((double[])flat.GetBodyBox())[5] - ((double[])flat.GetBodyBox())[2], 9);
        }

        [Fact]
        public void SurfaceWrapLaysTheFlatSheetOntoTheCylinderSide()
        {
            // The cylinder at the origin, axis +Z, radius 25, height 80, and a 20 × 10 mm sheet
            // spanned by its two edge vectors.
            var (app, doc) = Part(null, "cylinder Post 0 0 0  0 0 1  25 80\nsheet Badge 0 0 0  20 0 0  0 10 0\n");
            WrapPage.Open(app, null, null);
            Assert.True(app.Page.Pick(2, Largest(doc.Bodies[0])));
            // Box 4 takes the flat source sheet.
            Assert.True(app.Page.Pick(4, doc.Bodies[1]));
            WrapPage.Current.Change(s => s.Scale = 2);   // as the panel's scale does
            app.Page.Ok();
            Assert.Empty(app.Messages);

            // the badge at twice its size, 40 x 20 mm, keeps its area on the side
            var wrapped = Assert.Single(Made(doc, "Surface Wrap").Made);
            Assert.Equal(1, wrapped.Kind);
            // 40 × 20 mm = 8e-4 m², allowed ±0.5%.
            Assert.InRange(Area(wrapped), 7.96e-4, 8.04e-4);
            // Every mesh point must sit on the 25 mm radius within 0.1 mm.
            Assert.All(wrapped.Faces.SelectMany(f => f.Mesh().P), p => Assert.Equal(0.025, Math.Sqrt(p.X * p.X + p.Y * p.Y), 4));
        }

        [Fact]
        public void ARebuildRemakesEachToolFeatureFromItsStoredSettingsAndPicks()
        {
            // Bodies by index: 0 Post, 1 Badge, 2 Block, 3 Panel.
            var (app, doc) = Part(null, "cylinder Post 0 0 0  0 0 1  25 80\nsheet Badge 0 0 0  20 0 0  0 10 0\n"
                + "box Block 100 0 0  30 20 10\nsheet Panel 0 -200 0  120 0 0  0 80 0\n");
            var side = Largest(doc.Bodies[0]);
            Ok(app, () => SplitPage.Open(app, null, null), (2, doc.Bodies[2]));
            Ok(app, () => RetractPage.Open(app, null, null), (2, doc.Bodies.Single(b => b.Name == "Panel").Edges.OrderBy(e => e.Mid.X).First()));
            Ok(app, () => UnwrapPage.Open(app, null, null), (2, side));
            Ok(app, () => WrapPage.Open(app, null, null), (2, side), (4, doc.Bodies[1]));
            var features = new[] { "Split Body", "Retract Surface", "Unwrap", "Surface Wrap" }.Select(n => Made(doc, n)).ToList();
            // Copies the made lists so the pre-rebuild bodies can still be compared once the
            // rebuild has run.
            var before = features.Select(f => f.Made.ToList()).ToList();
            // The split with only the block picked yields six bodies, one per face.
            Assert.Equal(new[] { 6, 1, 1, 1 }, before.Select(b => b.Count));

            doc.Rebuild();
            for (int i = 0; i < features.Count; i++)
            {
                Assert.Null(features[i].Error);
                // Areas must match pairwise in order within 1e-9.
                Assert.Equal(before[i].Select(Area), features[i].Made.Select(Area), new Near());
                // None of the old bodies may remain among the new ones: the rebuild really remade
                // them.
                Assert.DoesNotContain(features[i].Made, before[i].Contains);
            }
        }

        /// <summary>
        /// Equals tolerates 1e-9, so GetHashCode returns a constant; otherwise two near values
        /// could hash apart and be judged unequal.
        /// </summary>
        class Near : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
            public int GetHashCode(double a) => 0;
        }

        [Fact]
        public void EditingASplitTakesItsStoredPicksAndUpdatesItInPlace()
        {
            var (app, doc) = Part("box.part");
            Ok(app, () => SplitPage.Open(app, null, null), (2, doc.Bodies.Single()));
            var feature = Made(doc, "Split Body");
            ((MacroFeatureData)feature.GetDefinition()).GetStringByName("Settings", out string xml);

            // Opening with a name and stored XML takes the edit path, which restores the stored
            // picks into box 2.
            SplitPage.Open(app, feature.Name, xml);
            Assert.Equal(1, app.Page.Boxes.Single(b => b.Id == 2).ItemCount);
            app.Page.Check(app.Page.Find("Keep the original body").Id, true);
            app.Page.Ok();

            Assert.Empty(app.Messages);
            Assert.Same(feature, Made(doc, "Split Body"));
            // The six split bodies plus the kept original, the only solid (kind 0).
            Assert.Equal(7, feature.Made.Count);
            Assert.Single(feature.Made, b => b.Kind == 0);
        }

        [Fact]
        public void FlatteningTheCurvedPatchKeepsItsAreaAndLiesFlat()
        {
            var (app, doc) = Part("patch.part");
            var patch = doc.Bodies.Single();
            var settings = new UnwrapSettings { Mode = MappingMode.Flatten, OriginX = 0, OriginY = 0, OriginZ = 0 };
            // Build bypasses the page; its out result is not needed here.
            var flat = (BodyImpl)Assert.Single(UnwrapFeature.Build(app, patch.Faces.ToArray(), settings, out _));

            // Area ratio 1 to two decimals: flattening keeps the area.
            Assert.Equal(1, Area(flat) / Area(patch), 2);
            var box = (double[])flat.GetBodyBox();
            Assert.Equal(0, box[5] - box[2], 9);
        }

        [Fact]
        public void RetractingAFaceTakesAllItsOpenEdgesAndASolidIsRefused()
        {
            var (app, doc) = Part("sheet.part");
            var panel = doc.Bodies.Single();
            // A face passed as the pick stands for all of its open edges.
            var made = RetractFeature.Build(app, panel, new object[] { panel.Faces[0] }, new RetractSettings(), out _);
            Assert.Equal(0.11 * 0.07, Area((BodyImpl)Assert.Single(made)), 6);

            var (app2, doc2) = Part("box.part");
            RetractPage.Open(app2, null, null);
            // A solid's edge: the tool must refuse with one message and add no feature.
            app2.Page.Pick(2, doc2.Bodies.Single().Edges[0]);
            app2.Page.Ok();
            Assert.Contains("works on surface bodies", Assert.Single(app2.Messages));
            Assert.DoesNotContain(doc2.Features, f => f.Name.StartsWith("Retract Surface"));
        }

        [Fact]
        public void ToolSettingsSurviveTheirXmlAndANewerFormatIsRefused()
        {
            var wrap = new WrapSettings { Mode = MappingMode.Cylindrical, CutAtDeg = 90, OffsetX = 3, SourceName = "Badge" };
            wrap.Footprint.Add(new ShapeCurve { Closed = true, Points = new[] { 0, 0, 20, 0, 20, 10.0 } });
            var xml = wrap.ToXml();
            // a turned cut is the newest thing in it: the lowest format that holds it
            Assert.Equal(3, SettingsVersion.Of(xml));
            var back = WrapSettings.FromXml(xml);
            Assert.Equal((MappingMode.Cylindrical, 90.0, 3.0, "Badge"), (back.Mode, back.CutAtDeg, back.OffsetX, back.SourceName));
            Assert.Equal(wrap.Footprint[0].Points, Assert.Single(back.Footprint).Points);

            // One item picks an edge by its length and midpoint X; the other picks a face by its
            // signature.
            var retract = new RetractSettings { Items = { new RetractItem { DistanceMm = 3, Edge = new PathItemRef { Length = 0.08, MidX = -0.06 } },
                new RetractItem { Face = true, FaceSig = "1;2;3;4" } } };
            var items = RetractSettings.FromXml(retract.ToXml()).Items;
            Assert.Equal((3.0, 0.08, -0.06), (items[0].DistanceMm, items[0].Edge.Length, items[0].Edge.MidX));
            Assert.True(items[1].Face && items[1].FaceSig == "1;2;3;4" && items[1].Edge == null);

            // Default settings read back carry no origin.
            Assert.False(UnwrapSettings.FromXml(new UnwrapSettings().ToXml()).HasOrigin);
            // Raising the written version from 1 to 2 makes FromXml throw; the test relies on the
            // default settings writing version="1".
            Assert.Throws<NewerSettingsException>(() => SplitSettings.FromXml(new SplitSettings().ToXml().Replace("version=\"1\"", "version=\"2\"")));
        }
    }
}
