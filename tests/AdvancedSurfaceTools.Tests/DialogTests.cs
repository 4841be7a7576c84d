using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HostStandIn;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>The licence and help dialogs, opened by their commands.</summary>
    public class DialogTests
    {
        /// <summary>
        /// Each test gets its own App with no part open; the assertion stops the test at once if
        /// ConnectToSW returns false.
        /// </summary>
        static App Connected()
        {
            var app = new App();
            Assert.True(new AddIn().ConnectToSW(app, 5));
            return app;
        }

        [Fact]
        public void HelpShowsVersionLicenceLinksAndLogFolder()
        {
            var app = Connected();
            TestHost.InDialog(() => app.Call("OpenHelp"), form =>
            {
                // The text of every control in the form, nested ones included, so Contains needs
                // an exact match of a whole label.
                var texts = TestHost.All(form).Select(c => c.Text).ToList();
                Assert.Contains("VelleRel Suite " + SupportLinks.Version, texts);
                Assert.Contains("by vellerel · " + LicenseService.Describe(), texts);
                // Superset lets the dialog carry more buttons, as long as these five are among
                // them.
                Assert.Superset(new HashSet<string> { "Documentation", "Video tutorials", "Email support…", "Open log folder", "Close" },
                    new HashSet<string>(TestHost.All(form).OfType<Button>().Select(b => b.Text)));
                // The log path only has to appear somewhere inside a label.
                Assert.Contains(texts, t => t.Contains(Path.Combine(AppPaths.Local, "log.txt")));
            });
            Assert.Empty(app.Messages);
        }

        [Fact]
        public void LicenceDialogShowsEveryModuleAndRefusesAKeyItCannotCheck()
        {
            var app = Connected();
            // Saved before the dialog opens, because ticking the checkbox writes straight into
            // this static.
            bool counts = UpdateCheck.SendCounts;
            try
            {
                TestHost.InDialog(() => app.Call("OpenLicence"), form =>
                {
                    var texts = TestHost.All(form).Select(c => c.Text).ToList();
                    Assert.Contains(LicenseService.Describe(), texts);
                    foreach (var module in LicenseCatalog.Modules)
                        Assert.Contains(texts, t => t.StartsWith(LicenseCatalog.ModuleName(module) + "\n"));
                    Assert.Contains("Render Export", texts);

                    TestHost.All(form).OfType<TextBox>().Single().Text = "TEST-KEY-0000";
                    TestHost.All(form).OfType<Button>().Single(b => b.Text == "Activate").PerformClick();
                    // The key cannot be checked here, so activation ends in the no-connection
                    // message rather than a refusal.
                    Assert.Contains(TestHost.All(form), c => c.Text.StartsWith("The key could not be checked (No connection to Gumroad.)"));

                    var box = TestHost.All(form).OfType<CheckBox>().Single();
                    box.Checked = !counts;
                    Assert.Equal(!counts, UpdateCheck.SendCounts);
                });
                // After the failed activation, no key is stored and the licence stays enforced.
                Assert.Empty(LicenseService.Data.Keys);
                Assert.True(LicenseService.Enforced);
                Assert.Empty(app.Messages);
            }
            finally { UpdateCheck.SendCounts = counts; }
        }
    }
}

namespace AdvancedSurfaceTools.Tests
{
    /// <summary>What a key check's answer decides: accepted, refused by its purchase or its key, or unknown.</summary>
    public class LicenseVerdictTests
    {
        [Fact]
        public void TheAnswerDecidesValidRefusedOrUnknown()
        {
            var ok = LicenseVerdict.From(200, "{\"success\":true,\"uses\":3,\"purchase\":{\"email\":\"a@b.example\",\"test\":true,\"refunded\":false}}");
            Assert.True(ok.Valid);
            Assert.Equal((3, "a@b.example", true), (ok.Uses, ok.Email, ok.Test));

            // A success answer for a refunded purchase is refused and still counted as this
            // product's.
            var refunded = LicenseVerdict.From(200, "{\"success\":true,\"purchase\":{\"refunded\":true}}");
            Assert.True(refunded.Refused && refunded.OfThisProduct && !refunded.Valid);

            // A 404 refuses the key itself, and the message is taken from the body.
            var unknownKey = LicenseVerdict.From(404, "{\"success\":false,\"message\":\"That license does not exist.\"}");
            Assert.True(unknownKey.Refused && !unknownKey.OfThisProduct);
            Assert.Equal("That license does not exist.", unknownKey.Message);

            Assert.Equal("No connection to Gumroad.", LicenseVerdict.From(0, null).Message);
            // Status 0 with no body reads as no connection; any other status becomes "answered
            // <code>: <message>".
            Assert.Equal("Gumroad answered 503: busy", LicenseVerdict.From(503, "{\"message\":\"busy\"}").Message);
            // A failed connection, a body that is not JSON, and JSON without a success field all
            // count as unknown, not refused.
            Assert.All(new[] { LicenseVerdict.From(0, null), LicenseVerdict.From(200, "<html>"), LicenseVerdict.From(503, "{}") },
                v => Assert.True(v.Unknown));
        }
    }
}
