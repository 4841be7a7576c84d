/*
 * Tests Advanced Surface and Fill on the skirt part. Each test opens the part through Skirt,
 * creates fills over the four hole edges, and judges the resulting MacroFeature with OnTheHole and
 * Height. The first three tests cover tangent creation and an edit to Contact, a fullness edit,
 * and a rebuild after the sheets move. The last test checks the thresholds of
 * FillSpanQuality.Passes directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HostStandIn;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>Advanced Surface and the Fill feature edit, their features' rebuilds, and the rules under them.</summary>
    public class AdvancedSurfaceTests
    {
        /// <summary>The stand-in app with stubs/parts/skirt.part open (a 30 mm square hole between four sloping sheets) and the add-in connected.</summary>
        static (App app, PartDocument doc, List<EdgeImpl> hole) Skirt()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "parts"))) dir = Path.GetDirectoryName(dir);
            var app = new App();
            var doc = app.Open(Path.Combine(dir, "stubs", "parts", "skirt.part"));
            Assert.True(new AddIn().ConnectToSW(app, 1));
            return (app, doc, HoleEdges(doc));
        }

        /// <summary>
        /// An edge belongs to the hole when both of its ends lie within 15.1 mm of the Z axis in X
        /// and in Y. That is just past the 15 mm half-width of the 30 mm hole.
        /// </summary>
        static List<EdgeImpl> HoleEdges(PartDocument doc) => doc.Bodies.SelectMany(b => b.Edges)
            .Where(e => new[] { e.A.P, e.B.P }.All(p => Math.Abs(p.X) < 0.0151 && Math.Abs(p.Y) < 0.0151)).ToList();

        static MacroFeature Fill(PartDocument doc) => Assert.Single(doc.Features.OfType<MacroFeature>());

        /// <summary>The fill's one face: its open edges lie on the hole's edges.</summary>
        static FaceImpl OnTheHole(MacroFeature fill, List<EdgeImpl> hole)
        {
            Assert.Null(fill.Error);
            var body = Assert.Single(fill.Made);
            Assert.Equal(1, body.Kind);
            Assert.Equal(4, body.OpenEdges.Count());
            foreach (var e in body.OpenEdges)
                Assert.Contains(hole, h => new[] { 0.0, 0.5, 1 }.All(t => (h.C.P(h.C.Param(e.C.P(e.C.Lo + t * (e.C.Hi - e.C.Lo)))) - e.C.P(e.C.Lo + t * (e.C.Hi - e.C.Lo))).Len < 1e-6));
            return Assert.Single(body.Faces);
        }

        /// <summary>
        /// Takes element 5 of the body box as the fill's top Z. A flat fill at the hole's level
        /// reads 0.
        /// </summary>
        static double Height(MacroFeature fill) => ((double[])fill.Made[0].GetBodyBox())[5];

        [Fact]
        public void AdvancedSurfaceFillsTheHoleTangentToTheSheetsAroundItAndAnEditSetsItsEdgesToContact()
        {
            var (app, doc, hole) = Skirt();
            AfsPage.Open(app, null, null);
            foreach (var e in hole) Assert.True(app.Page.Pick(2, e));
            app.Page.Ok();
            Assert.Empty(app.Messages);

            var face = OnTheHole(Fill(doc), hole);
            // new edges are Tangent: at the middle of each edge the fill turns as the sheet beside it does
            foreach (var e in hole)
            {
                var sheet = e.Faces.Single();
                var mid = e.Mid;
                var (_, u, v) = face.Closest(mid);
                var (_, su, sv) = sheet.Closest(mid);
                // The absolute dot product of the unit normals must be at least cos 0.1°, about
                // 0.9999985, so the normals differ by no more than 0.1°. Either facing direction
                // is accepted.
                Assert.InRange(Math.Abs(face.Normal(u, v).Unit.Dot(sheet.Normal(su, sv).Unit)), Math.Cos(0.1 * Math.PI / 180), 1);
            }
            // Meeting the sloping sheets tangentially makes the fill bulge, with its top between 1
            // and 4 mm.
            Assert.InRange(Height(Fill(doc)), 0.001, 0.004);

            // reopened for edit as AfsFeature.Edit does behind the gate: every edge set to Contact, the same feature lies flat
            string name = Fill(doc).Name;
            AfsPage.Open(app, name, AfsFeature.SettingsOf(doc, name).ToXml());
            app.Page.Choose(4, 0);
            app.Page.Press(7);
            app.Page.Ok();
            Assert.Empty(app.Messages);
            OnTheHole(Fill(doc), hole);
            // At Contact the fill stays flat at the hole's level, so its height is 0 to 9 decimal
            // places.
            Assert.Equal(0, Height(Fill(doc)), 9);
        }

        [Fact]
        public void FillEditRebuildsTheFeatureWithTheChangedFullness()
        {
            var (app, doc, hole) = Skirt();
            // With default settings at G0, Insert returns the new feature's name and builds a flat
            // fill.
            string name = FillFeature.Insert(app, doc, hole.Cast<object>().ToList(), new FillSettings(), FillContinuity.G0);
            Assert.Equal(0, Height(Fill(doc)), 9);

            // as FillFeature.Edit opens it behind the gate: the feature's name and its stored settings
            FillPage.Open(app, name, FillFeature.SettingsOf(doc, name).ToXml());
            // The control is found by its caption. Entering 50 percent is stored as Fullness 0.5,
            // as the check below confirms.
            app.Page.SetNumber(app.Page.Find("Fullness (%)").Id, 50);
            app.Page.Ok();
            Assert.Empty(app.Messages);

            var fill = Fill(doc);
            Assert.Equal(name, fill.Name);
            Assert.Equal(0.5, FillFeature.SettingsOf(doc, name).Fullness);
            OnTheHole(fill, hole);
            Assert.InRange(Height(fill), 0.002, 0.005);
        }

        [Fact]
        public void ARebuildRemakesBothFillsFromTheirStoredSettingsAndTheMovedEdges()
        {
            var (app, doc, hole) = Skirt();
            AfsPage.Open(app, null, null);
            foreach (var e in hole) Assert.True(app.Page.Pick(2, e));
            app.Page.Ok();
            FillFeature.Insert(app, doc, hole.Cast<object>().ToList(), new FillSettings { Fullness = 0.5 }, FillContinuity.G0);
            var fills = doc.Features.OfType<MacroFeature>().ToList();
            // Heights are recorded in the same order as fills, so each one can be compared after
            // the rebuild.
            var before = fills.Select(Height).ToList();

            // Moves every sheet up 10 mm. The hole edges are then found again because they have
            // moved, and each fill must follow them with its height exactly 0.01 higher.
            foreach (var sheet in doc.Features.OfType<BodyFeature>().SelectMany(f => f.Given))
                sheet.ApplyTransform(new MathXf(new Xf { T = new V(0, 0, 0.01) }));
            doc.Rebuild();

            for (int i = 0; i < fills.Count; i++)
            {
                OnTheHole(fills[i], HoleEdges(doc));
                Assert.Equal(before[i] + 0.01, Height(fills[i]), 6);
            }
        }

        [Fact]
        public void AFillSideAtContactPassesOnItsGapAloneATangentSideOnItsAngleToo()
        {
            // The default options are the thresholds. A Contact side passes on a small gap even
            // with a 26° angle, but as a Tangent side it fails until the angle drops to 0.01°.
            // After that, a 1e-5 gap still fails it.
            var o = new FillSettings().Options();
            var side = new FillSpanQuality { Continuity = FillContinuity.G0, GapMaxM = 1e-7, AngleMaxDeg = 26 };
            Assert.True(side.Passes(o));
            side.Continuity = FillContinuity.G1;
            Assert.False(side.Passes(o));
            side.AngleMaxDeg = 0.01;
            Assert.True(side.Passes(o));
            side.GapMaxM = 1e-5;
            Assert.False(side.Passes(o));
        }
    }
}
