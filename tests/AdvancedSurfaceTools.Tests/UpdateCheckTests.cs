using System;
using System.Linq;
using System.Threading;
using HostStandIn;
using Microsoft.Win32;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>The update check asks the server the setting names and the gate offers a newer version.</summary>
    public class UpdateCheckTests
    {
        /// <summary>Sets or (null) takes away the update server setting; each time through its own key handle, as
        /// Mono loses changes made through a handle that was open while another to the same key closed.</summary>
        static void ServerSetting(string url)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\AdvancedSurfaceTools"))
                if (url != null) key.SetValue("UpdateServer", url); else key.DeleteValue("UpdateServer", false);
        }

        [Fact]
        public void TheGateOffersTheNewerVersionTheServerNames()
        {
            bool counts = UpdateCheck.SendCounts;
            using (var server = new UpdateServer("9.1.0"))
            {
                try
                {
                    ServerSetting(server.Url);
                    UpdateCheck.SendCounts = true;
                    var app = new App { Answer = (text, icon, buttons) => 7 };   // No: nothing is downloaded
                    Assert.True(new AddIn().ConnectToSW(app, 3));
                    ServerSetting(null);   // read at connect; other add-ins on this machine need not ask it
                    Assert.True(server.Answered.WaitOne(10000));
                    for (int i = 0; i < 200 && UpdateCheck.Available == null; i++) Thread.Sleep(10);

                    UpdateCheck.Offer(app);
                    Assert.Equal("Version 9.1.0 of VelleRel Suite is available. Download it now?", app.Messages.Single());
                    UpdateCheck.Offer(app);   // once a session
                    Assert.Single(app.Messages);
                    // the help dialog's update row
                    TestHost.InDialog(() => app.Call("OpenHelp"),
                        form => Assert.Contains(TestHost.All(form), c => c.Text == "Version 9.1.0 is available."));
                    lock (server.Asked) Assert.Contains("0.0.0", server.Asked);
                    Assert.True(server.Counted >= 1);
                }
                finally
                {
                    ServerSetting(null);
                    UpdateCheck.SendCounts = counts;
                }
            }
        }

        [Fact]
        public void OnlyAVersionAboveTheInstalledOneCounts()
        {
            var installed = new Version(1, 4);
            Assert.Null(UpdateRules.Newer("{\"version\":\"1.4.0.0\"}", installed));
            Assert.Null(UpdateRules.Newer("{\"version\":\"1.3.9\"}", installed));
            Assert.Null(UpdateRules.Newer("{\"download\":\"x\"}", installed));
            var r = UpdateRules.Newer("{\"version\":\"1.4.0.1\",\"download\":\"https://d/x\"}", installed);
            Assert.Equal("1.4.0", UpdateRules.Three(r.Version));
            Assert.Equal("https://d/x", r.Download);
        }
    }
}
