using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using HostStandIn;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>Continuity Check measures the joins of the whole part, lists them and saves them as CSV.</summary>
    public class ContinuityTests
    {
        [Fact]
        public void JoinsAreGradedListedAndSavedAsCsv()
        {
            var app = TestHost.Start("joins", out _);

            ContinuityPage.Open(app);   // nothing picked: the whole part
            var page = ContinuityPage.Current;
            for (int i = 0; i < 500 && page.LastRun == null; i++) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.NotNull(page.LastRun);

            // worst first: the sheet 0.01 mm above, the 2° tilt, the curvature jump, the smooth patch
            var rows = Enumerable.Range(0, page.Panel.Rows).Select(r => page.Panel.TextAt(r, 1) + " " + page.Panel.TextAt(r, 4)).ToList();
            Assert.Equal(new[] { "gap (2 bodies) 0", "G0 (2 bodies) 2", "G1 (2 bodies) 0", "G2 (2 bodies) 0" }, rows);
            Assert.Equal(12, page.LastRun.OpenAlone);

            var csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            TestHost.InDialog(() => app.Page.Press(app.Page.Find("Save report...").Id), form =>
            {
                TestHost.All(form).OfType<ComboBox>().Single(c => c.Text.EndsWith(" continuity.csv")).Text = csv;
                TestHost.All(form).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            });
            var lines = File.ReadAllLines(csv);
            File.Delete(csv);
            Assert.StartsWith("join,verdict,", lines[2]);
            Assert.Equal(new[] { "gap", "G2", "G0", "G1" }, lines.Skip(3).Select(l => l.Split(',')[1]));
            Assert.Equal("8.33333", lines[6].Split(',')[8]);   // 1/R across the bend, R 120 mm

            app.Page.Ok();
            Assert.Null(ContinuityPage.Current);
            Assert.Empty(app.Messages);
        }
    }
}
