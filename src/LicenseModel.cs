using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AdvancedSurfaceTools
{
    // One licence key, as it is kept on this computer: the key, its product, the last successful
    // check and the email address Gumroad returned for it.
    public sealed class LicenseKey
    {
        public string Key;
        public string ProductId;
        public DateTime LastGoodCheck = DateTime.MinValue;
        public bool Counted;
        public string Email;

        // Why Gumroad refused this key, once the refusal is believed; and the first refusal
        // after a good check, held until a later one confirms it.
        public string Refused;
        public DateTime RefusedFirst = DateTime.MinValue;
        public string RefusedFirstWhy;

        public LicenseKey Clone() { return (LicenseKey)MemberwiseClone(); }
    }

    // Everything the plugin remembers about licences and about the trial.
    //
    // There can be SEVERAL keys, one per product bought.
    public sealed class LicenseData
    {
        public DateTime TrialStart = DateTime.MinValue;

        // The latest instant we have ever trusted as "now", by whatever clock was to hand.
        // Kept so that setting the computer's clock back does not buy more trial, and so a
        // later check can tell that the clock has been set back and is not trusted.
        public DateTime LastSeen = DateTime.MinValue;

        // Oldest first, as bought.
        public List<LicenseKey> Keys = new List<LicenseKey>();

        public LicenseKey Find(string key)
        {
            return Keys.FirstOrDefault(k => k.Key == key);
        }

        public LicenseData Clone()
        {
            return new LicenseData
            {
                TrialStart = TrialStart,
                LastSeen = LastSeen,
                Keys = Keys.Select(k => k.Clone()).ToList(),
            };
        }

        // --- on disk ----------------------------------------------------------------------
        //
        // Plain `name=value` lines, so that lines this version does not understand are
        // simply skipped.
        public string Serialize()
        {
            var sb = new StringBuilder();
            Action<string, string> put = (k, v) =>
            {
                // A null value writes no line at all, so reading back leaves the field at its
                // default.
                if (v == null) return;
                // Line breaks inside a value are flattened to spaces so one value never spills
                // onto a second line and gets misread.
                sb.Append(k).Append('=').Append(v.Replace("\r", " ").Replace("\n", " ")).Append('\n');
            };
            Func<DateTime, string> t = v => (v == DateTime.MinValue) ? null
                : v.ToString("o", CultureInfo.InvariantCulture);

            // The suite key is also written under the bare headers an older copy reads; every
            // key is then written again, numbered, with the product it is for.
            Action<string, LicenseKey> putKey = (prefix, k) =>
            {
                put(prefix + "key", k.Key);
                put(prefix + "checked", t(k.LastGoodCheck));
                put(prefix + "counted", k.Counted ? "1" : null);
                put(prefix + "email", k.Email);
                put(prefix + "refused", k.Refused);
                put(prefix + "refused1", t(k.RefusedFirst));
                put(prefix + "refused1why", k.RefusedFirstWhy);
            };

            put("v", "2");
            put("trial", t(TrialStart));
            put("seen", t(LastSeen));
            // Only the first suite key goes under the bare names; with no suite key nothing is
            // written there and an older reader sees no key.
            var first = Keys.FirstOrDefault(k => k.ProductId == LicenseCatalog.SuiteId);
            if (first != null) putKey("", first);
            for (int i = 0; i < Keys.Count; i++)
            {
                string prefix = "k" + i.ToString(CultureInfo.InvariantCulture) + ".";
                putKey(prefix, Keys[i]);
                put(prefix + "product", Keys[i].ProductId);
            }
            return sb.ToString();
        }

        // Reads what Serialize wrote. Never throws: a file from a version we do not
        // understand simply does not contain the lines we do.
        public static LicenseData Parse(string text)
        {
            var d = new LicenseData();
            if (string.IsNullOrEmpty(text)) return d;

            var bare = new LicenseKey { ProductId = LicenseCatalog.SuiteId };
            var numbered = new SortedDictionary<int, LicenseKey>();

            // The second argument is not used: an unreadable date becomes MinValue, not the
            // earlier value.
            Func<string, DateTime, DateTime> tv = (v, start) =>
            {
                DateTime x;
                // RoundtripKind keeps the "o" format's offset or Z, and ToUniversalTime puts every
                // stored instant back in UTC; a value without a zone is taken as local.
                return DateTime.TryParse(v, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out x) ? x.ToUniversalTime() : DateTime.MinValue;
            };

            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq);
                string v = line.Substring(eq + 1);

                LicenseKey which = bare;
                int dot = key.IndexOf('.');
                // Only names shaped like "k<digits>.<field>" are numbered; anything else, such as
                // "key" or "checked", falls to the bare suite key.
                if (key.Length > 2 && key[0] == 'k' && dot > 1)
                {
                    int idx;
                    // `NumberStyles.None` takes digits only, so "k-1." or "k 1." is dropped rather
                    // than read as a key.
                    if (!int.TryParse(key.Substring(1, dot - 1),
                            NumberStyles.None, CultureInfo.InvariantCulture, out idx))
                        continue;
                    if (!numbered.TryGetValue(idx, out which))
                    {
                        which = new LicenseKey();
                        numbered[idx] = which;
                    }
                    key = key.Substring(dot + 1);
                }

                switch (key)
                {
                    case "trial": d.TrialStart = tv(v, d.TrialStart); break;
                    case "seen": d.LastSeen = tv(v, d.LastSeen); break;
                    case "key": which.Key = v; break;
                    case "product": which.ProductId = v; break;
                    case "checked": which.LastGoodCheck = tv(v, which.LastGoodCheck); break;
                    case "counted": which.Counted = (v == "1"); break;
                    case "email": which.Email = v; break;
                    case "refused": which.Refused = v; break;
                    case "refused1": which.RefusedFirst = tv(v, which.RefusedFirst); break;
                    case "refused1why": which.RefusedFirstWhy = v; break;
                }
            }

            // Numbered keys win; a file with only the bare headers holds one suite key.
            if (numbered.Count > 0)
                d.Keys.AddRange(numbered.Values.Where(k => !string.IsNullOrEmpty(k.Key)));
            else if (!string.IsNullOrEmpty(bare.Key))
                d.Keys.Add(bare);
            return d;
        }
    }

    // What Gumroad answered about one key. Three answers there are: it said the key is good, it SAID
    // it is not — a refund, a dispute, a key it does not accept, with the words to show the customer —
    // or it could not be reached, and said nothing either way.
    //
    // Parsed from the whole response body, not the HTTP status alone: only a body with a boolean
    // "success" decides anything.
    public sealed class LicenseVerdict
    {
        // A key Gumroad said IS good.
        public bool Valid;

        // A key Gumroad said is NOT good.
        public bool Refused;

        // The refusal is of the purchase itself: refunded or disputed.
        public bool OfThisProduct;

        // Gumroad's own words, or ours when it gave none.
        public string Message;

        // From `purchase`.
        public string Email;
        public int Uses;
        public bool Test;

        // Neither an accepting nor a refusing answer: no connection, a server that would
        // not answer, an answer that could not be read.
        public bool Unknown
        {
            get { return !Valid && !Refused; }
        }

        // Reads the answer. A body that is not JSON at all refuses nothing.
        public static LicenseVerdict From(int status, string body)
        {
            Dictionary<string, object> j = null;
            try { j = MiniJson.Parse(body ?? "") as Dictionary<string, object>; }
            catch (FormatException) { }

            object o;
            string message = (j != null && j.TryGetValue("message", out o)) ? o as string : null;

            // Only a 200 with a boolean success accepts; a 200 without it, or with a non-boolean,
            // falls through to an unknown answer.
            if (status == 200 && j != null && j.TryGetValue("success", out o) && o is bool)
            {
                // A key that is good says so; one Gumroad will not accept says it is not.
                if (!(bool)o)
                    return new LicenseVerdict { Refused = true, Message = message ?? "Gumroad did not accept the key." };

                var purchase = j.TryGetValue("purchase", out o) ? o as Dictionary<string, object> : null;
                var v = new LicenseVerdict
                {
                    Uses = (j.TryGetValue("uses", out o) && o is double) ? (int)(double)o : 0,
                };
                v.Email = (purchase != null && purchase.TryGetValue("email", out o)) ? o as string : null;
                v.Test = B(purchase, "test");

                if (B(purchase, "refunded"))
                {
                    v.Refused = true;
                    v.OfThisProduct = true;
                    v.Message = "The purchase of this key was refunded.";
                    return v;
                }
                if (B(purchase, "chargebacked") || B(purchase, "disputed"))
                {
                    v.Refused = true;
                    v.OfThisProduct = true;
                    v.Message = "The payment for this key was disputed.";
                    return v;
                }
                v.Valid = true;
                return v;
            }

            // A 404 refuses only when its body also says success is false; a bare 404 page stays
            // unknown.
            if (status == 404 && j != null && j.TryGetValue("success", out o) && o is bool && !(bool)o)
                return new LicenseVerdict { Refused = true, Message = message ?? "Gumroad does not know this key." };

            // An answer, and an unusable one is not a refusal.
            return new LicenseVerdict
            {
                Message = status == 0 ? "No connection to Gumroad."
                    : "Gumroad answered " + status + ((message != null) ? ": " + message : "."),
            };
        }

        static bool B(Dictionary<string, object> o, string name)
        {
            object x;
            return o != null && o.TryGetValue(name, out x) && x is bool && (bool)x;
        }
    }

    // The rules, without SOLIDWORKS: when a key counts, when the trial is over, what a tool
    // may do.
    public static class LicenseRules
    {
        public const int TrialDays = 14;
        public const int OfflineDays = 30;
        public const int RefusalHours = 20;

        // Never earlier than the last time we trusted a clock, so that turning the clock
        // back does not give the trial back. A computer clock that reads a day early is
        // left alone; one set further back is not.
        public static DateTime Now(LicenseData d, DateTime clockUtc)
        {
            // Example: last seen 10 June noon, a clock reading 9 June 18:00 is kept, one reading 8
            // June is replaced by 10 June noon.
            if (d.LastSeen != DateTime.MinValue && clockUtc < d.LastSeen - TimeSpan.FromDays(1))
                return d.LastSeen;
            return clockUtc;
        }

        /// <summary>
        /// Returns true when something changed, so the caller knows the data needs saving; the
        /// first call starts the trial.
        /// </summary>
        public static bool Touch(LicenseData d, DateTime clockUtc)
        {
            bool changed = false;
            if (d.TrialStart == DateTime.MinValue) { d.TrialStart = clockUtc; changed = true; }
            if (clockUtc > d.LastSeen) { d.LastSeen = clockUtc; changed = true; }
            return changed;
        }

        public static int TrialDaysLeft(LicenseData d, DateTime clockUtc)
        {
            if (d.TrialStart == DateTime.MinValue) return TrialDays;
            // Example: started 1 June 09:00, now 3 June 08:00 is 1.96 days used, floored to 1, so
            // 13 days are left; a start in the future counts as 0 used.
            double used = (Now(d, clockUtc) - d.TrialStart).TotalDays;
            if (used < 0) used = 0;
            return Math.Max(0, TrialDays - (int)Math.Floor(used));
        }

        // Which of the fourteen days this is — 1 on the first use — never more than the last.
        public static int TrialDay(LicenseData d, DateTime clockUtc)
        {
            // Example: 14 left is day 1, 1 left is day 14; 0 left stays at 14.
            return Math.Min(TrialDays, TrialDays - TrialDaysLeft(d, clockUtc) + 1);
        }

        // A key that has a value and that Gumroad has not refused.
        static bool Usable(LicenseKey k)
        {
            return !string.IsNullOrEmpty(k.Key) && k.Refused == null;
        }

        // Whether ONE key counts on the machine now: usable, checked once, and checked within
        // the offline window.
        public static bool Good(LicenseData d, LicenseKey k, DateTime clockUtc)
        {
            DateTime now = Now(d, clockUtc);
            // The last condition turns a key down when the trusted clock reads more than a day
            // before its last good check.
            return Usable(k) && (k.LastGoodCheck != DateTime.MinValue)
                && (now - k.LastGoodCheck).TotalDays <= OfflineDays
                && now >= k.LastGoodCheck - TimeSpan.FromDays(1);
        }

        // Whether a key's product covers a module.
        static bool Covers(LicenseKey k, LicenseModule m)
        {
            return LicenseCatalog.Product(k.ProductId)?.Covers(m) ?? false;
        }

        public static LicenseStatus Status(LicenseData d, DateTime clockUtc)
        {
            // Any one good key of any product makes the whole status Licensed, even if it covers
            // one module.
            if (d.Keys.Any(k => Good(d, k, clockUtc))) return LicenseStatus.Licensed;
            if (TrialDaysLeft(d, clockUtc) > 0) return LicenseStatus.Trial;
            // Past the trial, a key that is unrefused but out of its window reads as overdue
            // rather than trial over.
            return d.Keys.Any(Usable) ? LicenseStatus.CheckOverdue : LicenseStatus.TrialOver;
        }

        // Which key covers a module — and WHICH kind of refusal, so that a licensed key
        // that cannot be checked does not look like a trial that has run out. A suite key is
        // named before a module's own.
        public static ModuleAccess Access(LicenseData d, LicenseModule m, DateTime clockUtc,
            out LicenseProduct via)
        {
            Func<Func<LicenseKey, bool>, LicenseProduct> pick = which => d.Keys
                .Where(k => which(k) && Covers(k, m))
                .Select(k => LicenseCatalog.Product(k.ProductId))
                .OrderBy(p => p.Modules != null ? 1 : 0)
                .FirstOrDefault();

            via = pick(k => Good(d, k, clockUtc));
            if (via != null) return ModuleAccess.Licensed;

            if (TrialDaysLeft(d, clockUtc) > 0) return ModuleAccess.Trial;

            via = pick(Usable);
            return via != null ? ModuleAccess.CheckOverdue : ModuleAccess.NotLicensed;
        }

        // Whether a tool of this module may run. A `null` module needs no licence.
        public static bool Allows(LicenseData d, LicenseModule? module, DateTime clockUtc)
        {
            if (module == null) return true;

            ModuleAccess a = Access(d, module.Value, clockUtc, out _);
            return (a == ModuleAccess.Licensed) || (a == ModuleAccess.Trial);
        }

        // Does NOT touch the network: it records what Gumroad answered about one key.
        public static void Apply(LicenseData d, LicenseKey k, LicenseVerdict v, DateTime clockUtc)
        {
            // A good answer resets all of this — it is the most recent thing Gumroad said.
            if (v.Valid)
            {
                k.LastGoodCheck = Now(d, clockUtc);
                k.Refused = null;
                k.RefusedFirst = DateTime.MinValue;
                k.RefusedFirstWhy = null;
                k.Counted = true;
                if (v.Email != null) k.Email = v.Email;
                return;
            }

            // A refusal of a key that was once good is believed only when a refusal still
            // comes `RefusalHours` after the first one.
            if (v.Refused)
            {
                string why = v.Message ?? "Gumroad refused the key.";
                DateTime now = Now(d, clockUtc);
                // A refusal of a key never checked good, or one already refused, is believed at
                // once; the waiting applies only after a good check.
                if (k.Refused != null || k.LastGoodCheck == DateTime.MinValue)
                {
                    // Never good on this machine, or already taken to be bad.
                    k.Refused = why;
                }
                else if (k.RefusedFirst == DateTime.MinValue)
                {
                    k.RefusedFirst = now;
                    k.RefusedFirstWhy = why;
                }
                else if ((now - k.RefusedFirst).TotalHours >= RefusalHours)
                    k.Refused = why;
                else
                    k.RefusedFirstWhy = why;
            }
            // An unknown answer changes nothing.
        }

        public static string Mask(string key)
        {
            key = key ?? "";
            int dash = key.LastIndexOf('-');
            // Example: "AB12-CD34-EF56" shows "…-EF56"; a key ending in a dash or with none shows
            // its last four characters, or nothing if four or fewer.
            string tail = (dash >= 0 && dash < key.Length - 1) ? key.Substring(dash + 1)
                : ((key.Length > 4) ? key.Substring(key.Length - 4) : "");
            return "…-" + tail;
        }

        // The catalogue's name for the key's product.
        static string ProductName(LicenseKey k)
        {
            var p = LicenseCatalog.Product(k.ProductId);
            return p != null ? p.Name : "a product this version does not know";
        }

        public static string DescribeKey(LicenseData d, LicenseKey k, DateTime clockUtc)
        {
            string key = Mask(k.Key) + "  " + ProductName(k);
            if (k.Refused != null) return key + ": not accepted (" + k.Refused + ")";
            if (Good(d, k, clockUtc))
                return key + ((k.Email != null) ? ", " + k.Email : "")
                    + ((k.RefusedFirst != DateTime.MinValue)
                        ? ": not accepted at the last check (" + k.RefusedFirstWhy + "); it is checked again"
                        : "");
            // Also reached for a key that was never checked at all, as Good needs a past good
            // check.
            return key + string.Format(": not checked for more than {0} days", OfflineDays);
        }

        public static string Describe(LicenseData d, DateTime clockUtc)
        {
            LicenseStatus s = Status(d, clockUtc);
            int dl = TrialDaysLeft(d, clockUtc);
            string days = dl == 1 ? "1 day" : string.Format("{0} days", dl);

            // A key Gumroad has refused is worth saying, and saying which.
            LicenseKey refused = d.Keys.FirstOrDefault(k => k.Refused != null);
            string re = (refused != null)
                ? "The licence key " + Mask(refused.Key) + " was not accepted: " + refused.Refused + " "
                : "";

            switch (s)
            {
                case LicenseStatus.Licensed:
                {
                    // What the keys cover is the catalogue's.
                    var good = d.Keys.Where(k => Good(d, k, clockUtc)).ToList();
                    var products = good.Select(k => LicenseCatalog.Product(k.ProductId)).Where(p => p != null).Distinct().ToList();
                    bool suite = products.Any(p => p.Modules == null);
                    bool all = suite || LicenseCatalog.Modules.All(m => products.Any(p => p.Covers(m)));
                    string tool = suite ? LicenseCatalog.SuiteName
                        : (products.Count > 0 ? string.Join(", ", products.Select(p => p.Name)) : "a licence key");
                    string email = good.Select(k => k.Email).FirstOrDefault(e => e != null);

                    var stale = good.FirstOrDefault(k => k.RefusedFirst != DateTime.MinValue);
                    return "Licensed: " + tool + ((email != null) ? " (" + email + ")" : "") + "."
                        + ((!all && dl > 0) ? string.Format(" Trial of the other tools: {0} left of {1}.", days, TrialDays) : "")
                        + ((stale != null) ? " Gumroad did not accept the key " + Mask(stale.Key) + " at the last check (" + stale.RefusedFirstWhy + "); it is checked again — if this is wrong, write to support." : "");
                }
                case LicenseStatus.Trial:
                    return re + string.Format("Trial: {0} left of {1}.", days, TrialDays);
                case LicenseStatus.CheckOverdue:
                    return string.Format("The licence could not be checked for more than {0} days. Connect to the internet and restart SOLIDWORKS, or check it now.", OfflineDays);
                default:
                    return re + string.Format("The {0}-day trial has ended.", TrialDays);
            }
        }

        // For a tool that was stopped: which module it needs, and why it is not available.
        public static string Blocked(LicenseData d, string tool, LicenseModule module, DateTime clockUtc)
        {
            string wants = tool + " is part of " + LicenseCatalog.ModuleName(module);
            LicenseProduct have;
            switch (Access(d, module, clockUtc, out have))
            {
                case ModuleAccess.CheckOverdue:
                    return wants + string.Format(". Its licence could not be checked for more than {0} days.", OfflineDays);
                case ModuleAccess.NotLicensed:
                    // NotLicensed with some good key means a different module was bought; with no
                    // good key the trial is the reason.
                    return d.Keys.Any(k => Good(d, k, clockUtc))
                        ? wants + ", which is not licensed on this computer."
                        : wants + string.Format(". The {0}-day trial has ended.", TrialDays);
                default:
                    return wants + ".";
            }
        }
    }
}
