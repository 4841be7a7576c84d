/*
 * Runs DxfReader.Parse on short DXF texts built inline as alternating group-code and value lines,
 * and runs SketchClean.Clean on splines built in code. One test checks that an unclamped spline is
 * sampled only over its valid knot span. Another bounds the reader's time when ENDSEC is missing.
 * A third checks the refit of curves as arcs, with the closed loops and open ends counted.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>The reading and cleaning that Clean DXF Import and Clean Sketch rest on.</summary>
    public class DxfCleanTests
    {
        [Fact]
        public void AnUnclampedSplineIsReadAlongItsCurve()
        {
            // a uniform cubic (knots 0 … 8) through five control points: its curve runs over knots 3 … 5
            var knots = string.Concat(Enumerable.Range(0, 9).Select(k => "40\n" + k + "\n"));
            // Code 10/20 pairs give the control points (0,0), (10,10), (20,0), (30,10), (40,0).
            var points = "10\n0\n20\n0\n10\n10\n20\n10\n10\n20\n20\n0\n10\n30\n20\n10\n10\n40\n20\n0\n";
            // Code 71 sets the degree to 3, and the codes 40 give nine knots for five points of
            // degree 3.
            var dxf = "0\nSECTION\n2\nENTITIES\n0\nSPLINE\n8\n0\n71\n3\n" + knots + points + "0\nENDSEC\n0\nEOF\n";

            var d = DxfReader.Parse(new StringReader(dxf));

            Assert.Empty(d.Skipped);
            var run = d.Entities.SelectMany(e => e.Points).ToList();
            Assert.All(d.Entities, e => Assert.Equal(CleanKind.Spline, e.Kind));
            // the curve at knots 3, 4 and 5: (10, 6.667), (20, 3.333), (30, 6.667); at 3.5: (15, 5)
            Assert.Equal(0, (run.First() - new Vec2(10, 20 / 3.0)).Length, 9);
            Assert.Contains(run, p => (p - new Vec2(20, 10 / 3.0)).Length < 1e-9);
            Assert.Contains(run, p => (p - new Vec2(15, 5)).Length < 1e-9);
            Assert.Equal(0, (run.Last() - new Vec2(30, 20 / 3.0)).Length, 9);
        }

        [Fact]
        public void AnEntitiesSectionThatEndsAtEofIsRead()
        {
            // no ENDSEC before EOF
            var dxf = "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n0\n20\n0\n11\n40\n21\n0\n0\nEOF\n";

            // Parsing runs on a task, so a reader stuck looking for ENDSEC fails the ten-second
            // Wait instead of hanging the run.
            var read = System.Threading.Tasks.Task.Run(() => DxfReader.Parse(new StringReader(dxf)));

            Assert.True(read.Wait(10000), "the reader returns");
            Assert.Equal(CleanKind.Line, Assert.Single(read.Result.Entities).Kind);
        }

        [Fact]
        public void CurvesAsArcsRefitsClosedAndOpenSplines()
        {
            // Angles i·π/20 for i 0 to 40 span a full 2π, so the first and last points coincide
            // and the ellipse closes.
            var ellipse = CleanEntity.Spline(Enumerable.Range(0, 41).Select(i => new Vec2(10 * Math.Cos(i * Math.PI / 20), 5 * Math.Sin(i * Math.PI / 20))).ToArray());
            // The wave runs from x 20 to 60 through one sine period, leaving two open ends.
            var wave = CleanEntity.Spline(Enumerable.Range(0, 41).Select(i => new Vec2(20 + i, 5 * Math.Sin(i * Math.PI / 20))).ToArray());

            var r = SketchClean.Clean(new[] { ellipse, wave }, new CleanSettings { CurvesToArcs = true });

            Assert.All(r.Entities, e => Assert.Equal(CleanKind.Arc, e.Kind));
            Assert.Equal(1, r.ClosedLoops);
            // Rounding to nine places absorbs floating error in the arc end points.
            Assert.Equal(new[] { 20.0, 60.0 }, r.OpenEnds.Select(p => Math.Round(p.X, 9)).OrderBy(x => x));
            // the loop's arcs stay on the ellipse
            foreach (var e in r.Entities.Where(e => Math.Abs(e.A.X) <= 10 && Math.Abs(e.B.X) <= 10))
                Assert.True(Math.Abs(Math.Sqrt(Math.Pow(e.PointAt(0.5).X / 10, 2) + Math.Pow(e.PointAt(0.5).Y / 5, 2)) - 1) < 0.005, "on the ellipse");
        }
    }
}
