/*
 * Picks the one discount the licence window shows and the end-of-trial notice, using LicenseRules
 * for the clock, trial days and per-group access. The launch offer runs until a fixed UTC instant.
 * After that comes a trial-end offer for the week after the trial, then nothing, and nothing at
 * all once every group is licensed. Warning and AskForTime cover the last WarnDays days of the
 * trial.
 */
using System;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // A discount the licence window shows.
    public sealed class LicenseOffer
    {
        public string Code;
        public int Percent;
        // When the offer ends, in UTC
        public DateTime EndsUtc;
        public string Text;
    }

    // The offers, kept apart from the window so they can be proved by a test.
    public static class LicenseOffers
    {
        // Thirty November, end of the last evening
        public static readonly DateTime LaunchEndsUtc = new DateTime(2026, 11, 30, 23, 0, 0, DateTimeKind.Utc);
        public const string LaunchCode = "LAUNCH";
        public const int LaunchPercent = 25;
        public const string TrialEndCode = "TRIAL15";
        public const int TrialEndPercent = 15;
        public const int TrialEndDays = 7;
        // The trial warning shows in this many last days of the trial
        public const int WarnDays = 2;

        /// <summary>
        /// MinValue before the trial starts. Otherwise this is the exact instant TrialDaysLeft
        /// reaches 0, because 14 whole days have passed.
        /// </summary>
        public static DateTime TrialEndUtc(LicenseData d)
        {
            return d.TrialStart == DateTime.MinValue ? DateTime.MinValue
                : d.TrialStart.AddDays(LicenseRules.TrialDays);
        }

        static bool AllLicensed(LicenseData d, DateTime clockUtc)
        {
            // The trial does not count. Every group needs a key that is Good.
            return LicenseCatalog.Modules.All(m =>
                LicenseRules.Access(d, m, clockUtc, out _) == ModuleAccess.Licensed);
        }

        // A date as the offer text shows it, in local time
        static string Day(DateTime utc) =>
            utc.ToLocalTime().ToString("ddd d MMMM", System.Globalization.CultureInfo.InvariantCulture);

        // The offer the window is saying at the moment, or null — the launch while it is on,
        // then the week after a trial that ended, then nothing.
        public static LicenseOffer For(LicenseData d, DateTime clockUtc)
        {
            // Now rather than the raw clock, so setting the clock back cannot reopen an offer that
            // has ended.
            DateTime now = LicenseRules.Now(d, clockUtc);
            if (AllLicensed(d, clockUtc)) return null;      // the whole is there: their code
                                                            // would be wasted
            if (now < LaunchEndsUtc)
                return new LicenseOffer
                {
                    Code = LaunchCode, Percent = LaunchPercent, EndsUtc = LaunchEndsUtc,
                    Text = $"Launch price: {LaunchPercent} % off every product with the code {LaunchCode}" +
                           ", until 30 November.",
                };
            DateTime end = TrialEndUtc(d);
            // Only once the trial is over. Example: a trial that ended on day 14 offers the code
            // until day 21.
            if (end == DateTime.MinValue || LicenseRules.TrialDaysLeft(d, clockUtc) > 0) return null;
            DateTime until = end.AddDays(TrialEndDays);
            if (now >= until) return null;
            return new LicenseOffer
            {
                Code = TrialEndCode, Percent = TrialEndPercent, EndsUtc = until,
                Text = $"For the {TrialEndDays} days after your trial: {TrialEndPercent} % off every product with the code {TrialEndCode}" +
                       $", until {Day(until)}.",
            };
        }

        // The notice for the last days of the trial, or null while they are not there or
        // everything is licensed already.
        public static string Warning(LicenseData d, DateTime clockUtc)
        {
            int left = LicenseRules.TrialDaysLeft(d, clockUtc);
            // Example: with 2 or 1 days left, the notice shows; with 0 or 3, it does not.
            if (left <= 0 || left > WarnDays || d.TrialStart == DateTime.MinValue) return null;
            if (AllLicensed(d, clockUtc)) return null;      // every group of tools is licensed
            // The exact time, in local time
            DateTime end = TrialEndUtc(d).ToLocalTime();
            return $"Your free trial ends on {end.ToString("ddd d MMMM, HH:mm", System.Globalization.CultureInfo.InvariantCulture)}." +
                   " Parts you made keep rebuilding after it.";
        }

        // True near or after the end of the trial, while not everything is licensed
        public static bool AskForTime(LicenseData d, DateTime clockUtc)
        {
            // Also true after the trial ends, when 0 days are left. It is never true before the
            // first Touch, which leaves all 14 days.
            return LicenseRules.TrialDaysLeft(d, clockUtc) <= WarnDays
                && !AllLicensed(d, clockUtc);
        }

    }
}
