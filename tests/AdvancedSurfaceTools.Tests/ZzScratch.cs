using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HostStandIn;
using Xunit;
using Xunit.Abstractions;

namespace AdvancedSurfaceTools.Tests
{
    public class ZzScratch
    {
        readonly ITestOutputHelper _out;
        public ZzScratch(ITestOutputHelper o) { _out = o; }
        static string Part(string name)
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "parts"))) d = d.Parent;
            return Path.Combine(d.FullName, "stubs", "parts", name);
        }
        [Fact]
        public void Cont()
        {
            var app = new App();
            app.Open(Part("joins.part"));
            Assert.True(new AddIn().ConnectToSW(app, 5));
            ContinuityPage.Open(app);
            var page = ContinuityPage.Current;
            for (int i = 0; i < 300 && page.LastRun == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            for (int r = 0; r < page.Panel.Rows; r++) _out.WriteLine(string.Join(" | ", Enumerable.Range(0, 7).Select(c => page.Panel.TextAt(r, c))));
            DialogTests.InDialog(() => app.Page.Press(app.Page.Find("Save report...").Id), form =>
            {
                _out.WriteLine(form.GetType().FullName + " " + form.Text);
                foreach (var c in DialogTests.All(form)) _out.WriteLine(c.GetType().Name + " '" + c.Name + "' '" + c.Text + "'");
            });
            _out.WriteLine(page.Message);
        }
    }
}
