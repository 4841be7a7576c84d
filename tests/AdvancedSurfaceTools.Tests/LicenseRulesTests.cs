/*
 * Tests the licence rules on LicenseData with explicit times, each an offset from one fixed UTC
 * instant, so no result depends on the real clock. Touch starts the trial on new data and moves
 * the remembered latest time forward. Now keeps a supplied clock from going back more than a day
 * behind that time. Status, Allows and Access then judge the trial, each key's freshness and the
 * module asked for.
 */
using System;
using Xunit;

namespace AdvancedSurfaceTools.Tests
{
    // The licence rules every tool's gate rests on: trial, clock, key freshness, modules.
    public class LicenseRulesTests
    {
        /// <summary>
        /// A UTC base instant; every time in these tests is an offset from it.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void TrialRunsFourteenWholeDaysThenBlocksGroupedToolsOnly()
        {
            var d = new LicenseData();
            Assert.True(LicenseRules.Touch(d, T0));
            Assert.Equal(LicenseStatus.Trial, LicenseRules.Status(d, T0.AddDays(13.9)));
            // At 13.9 days, 0.1 day remains and counts as one whole day left.
            Assert.Equal(1, LicenseRules.TrialDaysLeft(d, T0.AddDays(13.9)));
            Assert.True(LicenseRules.Allows(d, LicenseModule.Surfacing, T0.AddDays(13.9)));

            Assert.Equal(LicenseStatus.TrialOver, LicenseRules.Status(d, T0.AddDays(14)));
            Assert.False(LicenseRules.Allows(d, LicenseModule.Surfacing, T0.AddDays(14)));
            // A null module stands for a tool outside any group, which the gate still allows after
            // the trial ends.
            Assert.True(LicenseRules.Allows(d, null, T0.AddDays(14)));
        }

        [Fact]
        public void ClockTurnedBackDoesNotReviveTheTrial()
        {
            var d = new LicenseData();
            LicenseRules.Touch(d, T0);
            LicenseRules.Touch(d, T0.AddDays(20));
            // After a touch at +20 days, a clock reading of +2 days is lifted to +20, so the trial
            // stays over.
            Assert.Equal(T0.AddDays(20), LicenseRules.Now(d, T0.AddDays(2)));
            Assert.Equal(LicenseStatus.TrialOver, LicenseRules.Status(d, T0.AddDays(2)));
            // less than a day back is taken as it is
            Assert.Equal(T0.AddDays(19.5), LicenseRules.Now(d, T0.AddDays(19.5)));
        }

        [Fact]
        public void KeyCoversItsOwnGroupAndGoesStaleAfterThirtyDays()
        {
            var d = new LicenseData();
            // The trial began 100 days earlier, so only the key can allow anything.
            LicenseRules.Touch(d, T0.AddDays(-100));
            var product = LicenseCatalog.ProductOf(LicenseModule.Patterns);
            d.Keys.Add(new LicenseKey { Key = "K", ProductId = product.Id, LastGoodCheck = T0 });

            // Thirty days after the last good check, the key still counts; Surfacing lies outside
            // its product.
            Assert.Equal(LicenseStatus.Licensed, LicenseRules.Status(d, T0.AddDays(30)));
            Assert.True(LicenseRules.Allows(d, LicenseModule.Patterns, T0.AddDays(30)));
            Assert.False(LicenseRules.Allows(d, LicenseModule.Surfacing, T0.AddDays(30)));

            // At 31 days, Access reports the check as overdue and still returns the key's product
            // through via.
            Assert.Equal(ModuleAccess.CheckOverdue, LicenseRules.Access(d, LicenseModule.Patterns, T0.AddDays(31), out var via));
            Assert.Same(product, via);
            Assert.False(LicenseRules.Allows(d, LicenseModule.Patterns, T0.AddDays(31)));
        }

        [Fact]
        public void StateSurvivesTheTextFile()
        {
            var d = new LicenseData();
            LicenseRules.Touch(d, T0);
            d.Keys.Add(new LicenseKey { Key = "A", ProductId = LicenseCatalog.SuiteId, LastGoodCheck = T0, Machine = true });
            // The newline in Refused must come back as a space after the text round trip.
            d.Keys.Add(new LicenseKey { Key = "B", ProductId = "x", Refused = "line\nbreak" });

            var back = LicenseData.Parse(d.Serialize());
            // Compared after ToUniversalTime, so the check holds whatever DateTimeKind Parse
            // returns.
            Assert.Equal(T0, back.TrialStart.ToUniversalTime());
            Assert.Equal(new[] { "A", "B" }, back.Keys.ConvertAll(k => k.Key).ToArray());
            Assert.True(back.Keys[0].Machine);
            Assert.Equal(T0, back.Keys[0].LastGoodCheck.ToUniversalTime());
            Assert.Equal("line break", back.Keys[1].Refused);
        }
    }
}
