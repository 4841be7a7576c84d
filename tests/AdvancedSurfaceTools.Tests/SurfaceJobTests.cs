using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using HostStandIn;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>Surface Displace and Geometric Surface on the block's top face, their features' rebuilds, and the rules under them.</summary>
    public class SurfaceJobTests
    {
        /// <summary>box.part (or another part with the block first) open, the add-in connected and the block's top face (z = 20 mm) picked, as before the command.</summary>
        static (App app, PartDocument doc) Block(string part = "box")
        {
            var app = TestHost.Start(part, out var doc);
            doc.Bodies[0].Faces.Single(f => ((double[])f.GetBox())[2] > 0.0199).Select4(false, null);
            return (app, doc);
        }

        static double Top(BodyImpl body) => body.Box()[5] * 1000;
        static MacroFeature Made(PartDocument doc, string name) => Assert.Single(doc.Features.OfType<MacroFeature>(), f => f.Name.StartsWith(name));
        // the page's controls by their captions
        static void Set(App app, string box, double value) => app.Page.SetNumber(app.Page.Find(box).Id, value);
        static void Choose(App app, string box, int item) => app.Page.Choose(app.Page.Find(box).Id, item);

        /// <summary>Pumps the message loop until the test holds (timers such as a page's reopen run there).</summary>
        static void Until(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done());
        }

        /// <summary>Does what opens modal dialogs, answering each in turn as it shows.</summary>
        static void Answering(Action open, params Action<Form>[] answers)
        {
            var left = new Queue<Action<Form>>(answers);
            Form last = null;
            EventHandler idle = (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (form == null || form == last || left.Count == 0) return;
                last = form;
                left.Dequeue()(form);
            };
            Application.Idle += idle;
            try { open(); } finally { Application.Idle -= idle; }
            Assert.Empty(left);
        }

        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        static Action<Form> Click(string button) => form => All(form).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        static Action<Form> FileName(string path, string button) => form =>
        {
            All(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Click(button)(form);
        };

        // ----- Surface Displace -----

        [Fact]
        public void AGeneratedTextureDisplacesTheTopFaceInTheSolid()
        {
            var (app, doc) = Block();
            DisplacePage.Open(app, null, null);
            Assert.Equal("DisplacePanel", Assert.Single(app.TaskPanes).Hosted.GetType().Name);   // the canvas beside the page
            Choose(app, "Source", 1);                        // Generated (noise, 0.5 mm)
            app.Page.Ok();

            Assert.Empty(app.Messages);
            Assert.Empty(app.TaskPanes);
            var body = Assert.Single(Made(doc, "Surface Displace").Made);
            Assert.Same(body, Assert.Single(doc.Bodies));
            Assert.Equal(0, body.Kind);
            // the flat top is gone: spline faces over it, raised by the texture up to its amplitude
            var top = body.Faces.Where(f => f.S is BSurf).ToList();
            Assert.NotEmpty(top);
            Assert.Equal(5, body.Faces.Count(f => f.S is PlaneSurf));
            Assert.InRange(top.Max(f => ((double[])f.GetBox())[5]) * 1000, 20.05, 20.5);
        }

        [Fact]
        public void EditingTheDisplaceFeatureRebuildsItFromItsStoredSettings()
        {
            var (app, doc) = Block();
            DisplacePage.Open(app, null, null);
            Choose(app, "Source", 1);
            app.Page.Ok();
            var feature = Made(doc, "Surface Displace");
            double before = Top(doc.Bodies[0]);

            feature.Edit();                                   // the host's Edit: the page opens on the stored settings
            Until(() => app.Page != null);
            Assert.Equal(0.0005, ((PageNumber)app.Page.Find("Amplitude")).Value, 9);
            Set(app, "Amplitude", 0.0015);
            app.Page.Ok();

            Assert.Empty(app.Messages);
            Assert.Same(feature, Made(doc, "Surface Displace"));
            double after = Top(doc.Bodies[0]);
            Assert.Equal(20 + (before - 20) * 3, after, 1);
            doc.Rebuild();
            Assert.Null(feature.Error);
            Assert.Equal(after, Top(doc.Bodies[0]), 6);

            // an edit that fails at OK (the pull asked for with no plane) still rolls the part forward
            feature.Edit();
            Until(() => app.Page != null);
            app.Page.Check(app.Page.Find("Along a pull direction").Id, true);
            app.Page.Ok();
            Assert.Contains(app.Messages, m => m.Contains("pick at least one reference plane"));
            Assert.False(doc.RolledBack(feature));
        }

        [Fact]
        public void ThePaintMapExportedAndLoadedBackLiesOnTheFacesAtZeroHeight()
        {
            var (app, doc) = Block();
            DisplacePage.Open(app, null, null);
            var paint = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_uv.png");
            Answering(() => app.Page.Press(app.Page.Find("Export paint map…").Id), FileName(paint, "Save"));

            // the paint layer, a guide and a distortion map: the face laid flat, 2 mm border, 0.1 mm a pixel
            var written = new[] { "", "_guide", "_distortion" }.Select(s => paint.Replace("_uv.png", "_uv" + s + ".png")).ToList();
            foreach (var file in written)
                using (var image = new System.Drawing.Bitmap(file))
                {
                    Assert.InRange(image.Width, 1040, 1041);
                    Assert.InRange(image.Height, 640, 641);
                }

            // loaded back, it is known as the export and placed over the faces as it was exported
            Answering(() => app.Page.Press(app.Page.Find("Load image…").Id), FileName(paint, "Open"), Click("Yes"));
            Assert.Contains("Placed as exported", app.Page.Message);
            app.Page.Ok();
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(paint), Path.GetFileNameWithoutExtension(paint) + "*")) File.Delete(file);

            // nothing painted: the zero level all over, so the faces stay where they were
            Assert.Empty(app.Messages);
            Assert.Equal(20, Top(Assert.Single(Made(doc, "Surface Displace").Made)), 3);
        }

        // ----- Geometric Surface -----

        [Fact]
        public void TilesCoverTheTopFaceAsASurfaceBodyAndAnEditRaisesThem()
        {
            var (app, doc) = Block();
            GeoPage.Open(app, null, null);
            Assert.Equal("GeoPanel", Assert.Single(app.TaskPanes).Hosted.GetType().Name);
            Set(app, "Cell size", 0.02);                    // hexagons
            Choose(app, "Output", 0);                        // Surface body
            app.Page.Ok();

            Assert.Empty(app.Messages);
            Assert.Empty(app.TaskPanes);
            var feature = Made(doc, "Geometric Surface");
            var tiles = Assert.Single(feature.Made);
            Assert.Equal(1, tiles.Kind);
            Assert.Equal(2, doc.Bodies.Count);
            // whole hexagons on the 100 x 60 mm face, six facets each, rising 1 mm from it
            Assert.Equal(66, tiles.Faces.Count);
            Assert.Equal(20, tiles.Box()[2] * 1000, 6);
            Assert.Equal(21, Top(tiles), 6);

            feature.Edit();
            Until(() => app.Page != null);
            Set(app, "Height", 0.0025);
            app.Page.Ok();
            Assert.Empty(app.Messages);
            Assert.Equal(22.5, Top(Assert.Single(Made(doc, "Geometric Surface").Made)), 6);
        }

        [Fact]
        public void CreasesDrawnInTheFacesOutlineMakeTheSurfaceAndItFollowsTheirEdits()
        {
            var (app, doc) = Block();
            GeoPage.Open(app, null, null);
            var tiles = app.Page;
            Choose(app, "Mode", 2);                          // Creases: the page opens again for them
            Until(() => app.Page != null && app.Page != tiles);
            app.Page.Press(app.Page.Find("Draw faces outline").Id);
            Until(() => doc.Features.OfType<SketchFeature>().Any());

            // the face laid flat, on the Front plane, as fixed construction lines
            var sketch = Assert.Single(doc.Features.OfType<SketchFeature>());
            Assert.Equal("Faces outline", sketch.Name);
            Assert.All(sketch.Segs, s => Assert.True(s.ConstructionGeometry));
            Assert.Equal(new[] { 60.0, 60, 100, 100 }, sketch.Segs.Select(s => Math.Round(s.Curve.Length(s.Curve.Lo, s.Curve.Hi) * 1000, 3)).OrderBy(l => l));

            // the user draws a cross in it, opens the tool again (settings and faces kept) and picks it
            doc.Sm.Active = sketch;
            doc.Sm.CreateLine(-0.05, 0, 0, 0.05, 0, 0);
            doc.Sm.CreateLine(0, -0.03, 0, 0, 0.03, 0);
            doc.Sm.InsertSketch(true);
            app.Messages.Clear();
            GeoPage.Open(app, null, null);
            Assert.True(app.Page.Pick(app.Page.Find("Crease sketch").Id, sketch));
            Choose(app, "Output", 0);
            app.Page.Ok();

            Assert.Empty(app.Messages);
            var feature = Made(doc, "Geometric Surface");
            Assert.Equal(4, Assert.Single(feature.Made).Faces.Count);   // a raised panel for each quarter

            // the sketch is linked: a third crease, and the rebuild splits two quarters again
            doc.Sm.Active = sketch;
            doc.Sm.CreateLine(-0.05, 0.015, 0, 0.05, 0.015, 0);
            doc.Sm.InsertSketch(true);
            doc.Rebuild();
            Assert.Null(feature.Error);
            Assert.Equal(6, Assert.Single(feature.Made).Faces.Count);
        }

        [Fact]
        public void ACustomTileModelledBesideTheBlockIsLaidOverItsTopFace()
        {
            var (app, doc) = Block("tile");
            GeoPage.Open(app, null, null);
            var tiles = app.Page;
            Choose(app, "Mode", 1);                          // Custom tile: the page opens again for it
            Until(() => app.Page != null && app.Page != tiles);
            Assert.True(app.Page.Pick(app.Page.Find("Custom tile").Id, doc.Bodies[1]));
            Assert.StartsWith("recognised: Square, cell size 10 mm", app.Page.Message);
            Choose(app, "Output", 0);
            app.Page.Ok();

            Assert.Empty(app.Messages);
            var made = Assert.Single(Made(doc, "Geometric Surface").Made);
            Assert.Equal(32, made.Faces.Count);
            Assert.Equal(21.69, Top(made), 2);              // the tile's 1.668 mm dome on the 20 mm face

            // a round outline has no corners: the tile is refused with the reason
            var round = Enumerable.Range(0, 72).Select(k => new Vec3(5 * Math.Cos(k * Math.PI / 36), 5 * Math.Sin(k * Math.PI / 36), 0)).ToList();
            Assert.Null(GeoCustomTile.DetectCell(round, out var why));
            Assert.Equal("its outline has 0 corners (a cell has 3, 4 or 6)", why);
        }

        [Fact]
        public void GeoSettingsTakeTheLowestFormatThatHoldsThemAndReadBack()
        {
            // a feature keeps the oldest format that can hold its settings, so older add-ins still open it
            var s = new GeoSettings();
            var formats = new List<int> { SettingsVersion.Of(s.ToXml()) };
            s.AtBorder = GeoBorder.Cut;
            formats.Add(SettingsVersion.Of(s.ToXml()));
            s.CreaseSources.Add(new CreaseHelix { Angle = 30 });
            formats.Add(SettingsVersion.Of(s.ToXml()));
            s.Modifiers.Add(new RectRegion { X2 = 5, Y2 = 5, GeoEffect = GeoTarget.KeepOut });
            formats.Add(SettingsVersion.Of(s.ToXml()));
            Assert.Equal(new[] { 9, 10, 13, 14 }, formats);

            var back = GeoSettings.FromXml(s.ToXml());
            Assert.Equal(GeoBorder.Cut, back.AtBorder);
            Assert.Equal(30, Assert.IsType<CreaseHelix>(Assert.Single(back.CreaseSources)).Angle);
            var keepOut = Assert.IsType<RectRegion>(Assert.Single(back.Modifiers));
            Assert.Equal((GeoTarget.KeepOut, 5.0, 5.0), (keepOut.GeoEffect, keepOut.X2, keepOut.Y2));
        }
    }
}
