using System;
using System.Globalization;

namespace AdvancedSurfaceTools
{
    // A voucher a customer is offered while they are being asked to buy.
    public sealed class LicenseOffer
    {
        public string Code;
        public int Percent;
        public DateTime EndsUtc;   // when the offer ends
        public string Text;        // the whole line, as it is shown
    }

    public static class LicenseOffers
    {
        public const string LaunchCode = "LAUNCH";
        public const int LaunchPercent = 25;
        public static readonly DateTime LaunchEndsUtc = new DateTime(2026, 11, 30, 23, 0, 0, DateTimeKind.Utc);

        // What is offered in the week after the trial, once the launch promotion is over.
        public const string TrialEndCode = "TRIAL15";
        public const int TrialEndPercent = 15;
        public const int TrialEndDays = 7;

        // The last days of the trial in which a warning is shown.
        public const int WarnDays = 2;

        // When the trial's fourteen days end, and `DateTime.MinValue` if the trial has not been
        // started, which is why every caller checks that first.
        public static DateTime TrialEndUtc(LicenseData d)
        {
            return d.TrialStart == DateTime.MinValue ? DateTime.MinValue : d.TrialStart.AddDays(LicenseRules.TrialDays);
        }

        // Whether every module is already licensed — then there is nothing left to offer.
        static bool AllLicensed(LicenseData d, DateTime clockUtc)
        {
            return LicenseCatalog.Modules.All(m =>
            {
                LicenseProduct dropped;
                return LicenseRules.Access(d, m, clockUtc, out dropped) == ModuleAccess.Licensed;
            });
        }

        // The date in local time, as the customer sees it on their own calendar.
        static string Day(DateTime utc)
        {
            // Invariant culture keeps day and month names in English whatever the machine's
            // language.
            return utc.ToLocalTime().ToString("ddd d MMMM", CultureInfo.InvariantCulture);
        }

        // The offer to show: the launch code while it is in date, otherwise the after-trial code
        // in the week after the trial ended, otherwise none.
        public static LicenseOffer For(LicenseData d, DateTime clockUtc)
        {
            DateTime now = LicenseRules.Now(d, clockUtc);
            if (AllLicensed(d, clockUtc)) return null;

            // The launch code wins over the after-trial code for everyone, trial or not, until it
            // ends.
            if (now < LaunchEndsUtc)
                return new LicenseOffer
                {
                    Code = LaunchCode,
                    Percent = LaunchPercent,
                    EndsUtc = LaunchEndsUtc,
                    Text = string.Format("Launch price: {0} % off every product with the code {1}, until 30 November.", LaunchPercent, LaunchCode),
                };

            DateTime trialEnd = TrialEndUtc(d);
            // No after-trial offer until the trial has run out, measured on the trusted clock.
            if (trialEnd == DateTime.MinValue || LicenseRules.TrialDaysLeft(d, clockUtc) > 0) return null;

            // Example: trial started 1 June 10:00 ends 15 June 10:00; the code is offered until 22
            // June 10:00.
            DateTime rewardEnd = trialEnd.AddDays(TrialEndDays);
            if (now >= rewardEnd) return null;

            return new LicenseOffer
            {
                Code = TrialEndCode,
                Percent = TrialEndPercent,
                EndsUtc = rewardEnd,
                Text = string.Format("For the {0} days after your trial: {1} % off every product with the code {2}, until {3}.",
                    TrialEndDays, TrialEndPercent, TrialEndCode, Day(rewardEnd)),
            };
        }

        // In the last days of the trial: when it ends. `null` outside those days, or when
        // everything is licensed.
        public static string Warning(LicenseData d, DateTime clockUtc)
        {
            int left = LicenseRules.TrialDaysLeft(d, clockUtc);
            // Only the last two days warn: 1 or 2 left; never started, or everything licensed,
            // gives no warning.
            if (left <= 0 || left > WarnDays || d.TrialStart == DateTime.MinValue || AllLicensed(d, clockUtc)) return null;
            DateTime end = TrialEndUtc(d).ToLocalTime();
            return "Your free trial ends on " + end.ToString("ddd d MMMM, HH:mm", CultureInfo.InvariantCulture) +
                ". Parts you made keep rebuilding after it.";
        }

        public static bool AskForTime(LicenseData d, DateTime clockUtc)
        {
            // Unlike `Warning`, this is true also after the trial has ended and before it has
            // started checks nothing on TrialStart.
            return LicenseRules.TrialDaysLeft(d, clockUtc) <= WarnDays && !AllLicensed(d, clockUtc);
        }
    }
}
