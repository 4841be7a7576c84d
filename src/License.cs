/*
 * Licence state is kept as name=value text: LicenseData holds the trial start, the newest time
 * seen and a list of LicenseKey entries, and Serialize and Parse convert it to and from that text.
 * LicenseVerdict.From reads one HTTP status and JSON body from Gumroad as valid, refused or
 * unknown. LicenseRules.Apply folds that verdict into one key, and MergeMachine folds in the
 * computer-wide key. Status, Access and Allows decide what may run from the data and a UTC clock
 * the caller passes in; Describe, DescribeKey and Blocked turn the same decisions into text. Every
 * time comparison goes through Now, so a clock set back more than a day cannot revive a trial or a
 * licence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AdvancedSurfaceTools
{
    // The state behind the licence, as the small text file keeps it.
    // This class knows nothing about SolidWorks, Windows or the web.
    public sealed class LicenseKey
    {
        public string Key;
        // Which product it unlocks
        public string ProductId;
        // Gumroad has counted a use of the key
        public bool Counted;
        public string Email;
        // This computer's own key, shared by all its logins
        public bool Machine;
        // The last time the licensing service said yes
        public DateTime LastGoodCheck = DateTime.MinValue;
        // Why Gumroad refused the key, or null
        public string Refused;
        // The first refusal that is not final yet
        public DateTime RefusedFirst = DateTime.MinValue;
        /// <summary>
        /// The message of the pending refusal. Apply keeps it up to date while that refusal is
        /// younger than RefusalHours.
        /// </summary>
        public string RefusedFirstWhy;

        /// <summary>
        /// Only a shallow copy is needed: every field is a string, bool or DateTime, so changing
        /// the copy never changes this entry.
        /// </summary>
        public LicenseKey Clone()
        {
            return (LicenseKey)MemberwiseClone();
        }
    }

    public sealed class LicenseData
    {
        // The Gumroad product of files from before the numbered keys
        const string LegacyProductId = "YOUR_GUMROAD_PRODUCT_ID";

        public DateTime TrialStart = DateTime.MinValue;   // when the first tool checks
        public DateTime LastSeen = DateTime.MinValue;     // the newest time known, to spot a clock turned back
        /// <summary>
        /// Serialize numbers the keys by their position in this list, and Parse returns them in the
        /// order of those numbers.
        /// </summary>
        public List<LicenseKey> Keys = new List<LicenseKey>();

        public LicenseData Clone()
        {
            // Each key is cloned too, so a caller may change the copy's keys without touching this
            // instance.
            return new LicenseData {
                TrialStart = TrialStart, LastSeen = LastSeen,
                Keys = Keys.Select(k => k.Clone()).ToList(),
            };
        }

        public LicenseKey Find(string key)
        {
            // Ordinal comparison, first match only. With duplicate keys in the list, the later
            // ones are never returned.
            return Keys.FirstOrDefault(k => k.Key == key);
        }

        // The text behind it: one name=value per line, starting with "v=2".
        public string Serialize()
        {
            // DateTime.MinValue means unset and becomes null, which Put skips, so unset times
            // never reach the file. The "o" format keeps the instant exact for Parse's
            // RoundtripKind.
            string T(DateTime t) => t == DateTime.MinValue ? null : t.ToString("o", CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            // A null value writes no line at all. CR and LF become spaces so that a value such as
            // a Gumroad message cannot start a new name=value line.
            void Put(string k, string v) { if (v != null) sb.Append(k).Append('=').Append(v.Replace("\r", " ").Replace("\n", " ")).Append('\n'); }
            // Flags are written only when true, so a missing line reads back as false.
            void PutKey(string prefix, LicenseKey k)
            {
                Put(prefix + "key", k.Key);
                Put(prefix + "checked", T(k.LastGoodCheck));
                Put(prefix + "counted", k.Counted ? "1" : null);
                Put(prefix + "email", k.Email);
                Put(prefix + "refused", k.Refused);
                Put(prefix + "refused1", T(k.RefusedFirst));
                Put(prefix + "refused1why", k.RefusedFirstWhy);
                Put(prefix + "machine", k.Machine ? "1" : null);
            }

            // Parse has no case for "v", so this line only marks the format and is skipped on
            // reading.
            Put("v", "2");
            Put("trial", T(TrialStart));
            Put("seen", T(LastSeen));
            // The key of the original product also goes without a number, as files from
            // before the numbered keys have it; then every key goes with its number.
            var third = Keys.FirstOrDefault(k => k.ProductId == LegacyProductId);
            // The legacy key is written twice: once without a prefix, for readers of the older
            // layout, and once numbered. Parse ignores the unprefixed block whenever a numbered
            // key exists, so the duplicate never comes back as two keys. Example: keys [A legacy,
            // B] give "key=A…", then "k0.key=A…" and "k1.key=B…".
            if (third != null) PutKey("", third);
            for (int n = 0; n < Keys.Count; n++)
            {
                string prefix = "k" + n.ToString(CultureInfo.InvariantCulture) + ".";
                PutKey(prefix, Keys[n]);
                // Only numbered entries carry a product line. An unprefixed block is always taken
                // as the legacy product.
                Put(prefix + "product", Keys[n].ProductId);
            }
            return sb.ToString();
        }

        // Text back into the state. Lines that do not read are skipped.
        public static LicenseData Parse(string text)
        {
            // An empty or unreadable time reads as MinValue (unset), and every readable time is
            // converted to UTC.
            DateTime T(string v) =>
                DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime t)
                    ? t.ToUniversalTime() : DateTime.MinValue;

            var d = new LicenseData();
            // Null or empty text gives fresh data: no trial started and no keys.
            if (string.IsNullOrEmpty(text)) return d;

            // The block without numbers: a file from before the products is this
            var klegacy = new LicenseKey { ProductId = LegacyProductId };
            // The SortedDictionary returns keys ordered by number whatever the line order. Gaps
            // such as k0 and k5 keep their order but are renumbered on the next Serialize.
            var keys = new SortedDictionary<int, LicenseKey>();
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                // Skips lines with no '=' or with an empty name.
                if (eq <= 0) continue;
                // The value is everything after the first '=', so an '=' inside a value survives.
                string name = line.Substring(0, eq), val = line.Substring(eq + 1);
                var k = klegacy;
                // "k2.key" belongs to key 2
                int dot = name.IndexOf('.');
                // Needs 'k', at least one digit, then '.'. For example, "k12.email" gives n = 12
                // and the name "email". NumberStyles.None rejects signs and spaces, so "k-1.key"
                // keeps its full name, matches no case and is ignored.
                if (name.Length > 2 && name[0] == 'k' && dot > 1
                    && int.TryParse(name.Substring(1, dot - 1), NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                {
                    // The first line seen for a number creates that key.
                    if (!keys.TryGetValue(n, out k)) keys[n] = k = new LicenseKey();
                    name = name.Substring(dot + 1);
                }
                // Unknown names, including "v", fall through and are ignored.
                switch (name)
                {
                    case "trial":    d.TrialStart = T(val); break;
                    case "seen":     d.LastSeen = T(val); break;
                    case "key":      k.Key = val; break;
                    case "product":  k.ProductId = val; break;
                    case "checked":  k.LastGoodCheck = T(val); break;
                    case "counted":  k.Counted = val == "1"; break;
                    case "email":    k.Email = val; break;
                    case "refused":  k.Refused = val; break;
                    case "refused1": k.RefusedFirst = T(val); break;
                    case "refused1why": k.RefusedFirstWhy = val; break;
                    case "machine":  k.Machine = val == "1"; break;
                }
            }

            // Numbered keys win over the unprefixed block, and entries without a key are dropped.
            // A numbered key with no product line keeps a null ProductId. Only when no numbered
            // key exists is the unprefixed block used, and only if it has a key.
            if (keys.Count > 0)
                d.Keys.AddRange(keys.Values.Where(k => !string.IsNullOrEmpty(k.Key)));
            else if (!string.IsNullOrEmpty(klegacy.Key))
                d.Keys.Add(klegacy);

            return d;
        }
    }

    // What Gumroad said, read apart from the web.
    public sealed class LicenseVerdict
    {
        public bool Valid;
        // Gumroad said no by its own word (data it answered). That is not the same as a
        // miss with no connection, which holds the state for days.
        public bool Refused;
        // Refused because of the purchase itself: refunded or disputed
        public bool OfThisProduct;
        /// <summary>
        /// The text to show for a refusal or failure. It is null only on a valid answer.
        /// </summary>
        public string Message;
        // The email Gumroad returns with it, to show who the license is for
        public string Email;
        // How many uses Gumroad has counted for the key
        public int Uses;
        // A test purchase on Gumroad
        public bool Test;

        // Neither yes nor no: the last good answer stands
        public bool Unknown => !Valid && !Refused;

        // One exchange with Gumroad, already read; or a failure: connection, 429, 5xx.
        public static LicenseVerdict From(int status, string body)
        {
            var v = new LicenseVerdict();
            Dictionary<string, object> root = null;
            try
            {
                // If MiniJson.Parse throws FormatException, or the body is not a JSON object, root
                // stays null and the body counts as carrying no data.
                root = MiniJson.Parse(body ?? "") as Dictionary<string, object>;
            }
            catch (FormatException)
            {
            }
            // Returns a top-level member only if it is a string, otherwise null.
            string text(string name)
            {
                return root != null && root.TryGetValue(name, out object o) ? o as string : null;
            }

            // A refusal requires a 200 or 404 whose JSON has a boolean "success". Everything else
            // falls through to the unknown case at the end.
            if (status == 200 && root != null && root.TryGetValue("success", out object s) && s is bool ok)
            {
                if (!ok) { v.Refused = true; v.Message = text("message") ?? "Gumroad did not accept the key."; return v; }
                var purchase = root.TryGetValue("purchase", out object p) ? p as Dictionary<string, object> : null;
                // The value is read only when it arrives as a double, and the cast truncates it.
                // Anything else gives 0.
                v.Uses = root.TryGetValue("uses", out object u) && u is double d ? (int)d : 0;
                v.Email = purchase != null && purchase.TryGetValue("email", out object e) ? e as string : null;
                // A purchase flag counts only if it is present and is the JSON boolean true.
                bool flag(string name) => purchase != null && purchase.TryGetValue(name, out object o) && o is bool b && b;
                v.Test = flag("test");
                // A refund is checked before a dispute. Both count as refusals of the purchase
                // itself. A test purchase is still valid.
                if (flag("refunded"))        { v.Refused = true; v.OfThisProduct = true; v.Message = "The purchase of this key was refunded."; return v; }
                if (flag("chargebacked") || flag("disputed")) { v.Refused = true; v.OfThisProduct = true; v.Message = "The payment for this key was disputed."; return v; }
                v.Valid = true;
                return v;
            }
            // A 404 with success false means the key is unknown, which is a refusal by Gumroad's
            // own word.
            if (status == 404 && root != null && root.TryGetValue("success", out object s2) && s2 is bool ok2 && !ok2)
            { v.Refused = true; v.Message = text("message") ?? "Gumroad does not know this key."; return v; }

            // Here Valid and Refused both stay false, so Unknown is true. For example, status 503
            // with the body {"message":"busy"} gives "Gumroad answered 503: busy". Status 0 means
            // no connection.
            v.Message = status == 0 ? "No connection to Gumroad."
                                     : $"Gumroad answered {status}" + (text("message") != null ? ": " + text("message") : ".");
            return v;
        }
    }

    // The decisions, without files, without the clock and without the web, so a test can
    // tell a silence of two weeks from one of two days.
    public static class LicenseRules
    {
        // One fortnight of full use, so the add-ons can be tried together before the
        // first purchase
        public const int TrialDays = 14;
        // Offline or Gumroad down: the last good answer stands for this many days
        public const int OfflineDays = 30;
        // Nothing is withdrawn at once: a refusal of a key that was good once becomes
        // final only when another comes at least this many hours after the first.
        public const int RefusalHours = 20;

        // The clock, unless it is more than a day behind the newest time known from this
        // computer's own files: turning the clock back does not turn a licence back on.
        public static DateTime Now(LicenseData d, DateTime clockUtc)
        {
            // Example: if LastSeen is noon and the clock reads 25 hours earlier, LastSeen is
            // returned. At 23 hours earlier, the clock itself is returned.
            return d.LastSeen != DateTime.MinValue && clockUtc < d.LastSeen - TimeSpan.FromDays(1)
                ? d.LastSeen
                : clockUtc;
        }

        /// <summary>
        /// Starts the trial on the first call. It only ever moves LastSeen forward, using the raw
        /// clock, so a slow clock never lowers it. The result tells whether the data changed.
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
            // Before the first Touch, the trial is whole.
            if (d.TrialStart == DateTime.MinValue) return TrialDays;
            double used = (Now(d, clockUtc) - d.TrialStart).TotalDays;
            if (used < 0) used = 0;
            // Only whole days count. Example: 3.5 days after the start, floor gives 3, so 11 days
            // are left. From 14 days on, 0 are left. A start that lies in the future counts as 0
            // days used.
            return Math.Max(0, TrialDays - (int)Math.Floor(used));
        }

        /// <summary>
        /// The trial day counted from 1. With 14 days left it is day 1, and with 0 left the result
        /// is capped at 14.
        /// </summary>
        public static int TrialDay(LicenseData d, DateTime clockUtc) =>
            Math.Min(TrialDays, TrialDays - TrialDaysLeft(d, clockUtc) + 1);

        // A key still checked at all
        static bool Usable(LicenseKey k) => !string.IsNullOrEmpty(k.Key) && k.Refused == null;

        // Whether the key checked recently enough. Taking away useful work has to wait
        // until thirty days of silence — not hours after a connection failure.
        // A key never checked is not good yet.
        public static bool Good(LicenseData d, LicenseKey k, DateTime clockUtc)
        {
            DateTime now = Now(d, clockUtc);
            // A refusal still pending (RefusedFirst set, Refused null) does not stop a key from
            // being Good.
            if (!Usable(k) || k.LastGoodCheck == DateTime.MinValue) return false;
            // The clock must also be credible for a mark that has been sitting for weeks:
            // one turned back years does not have to revive the last month's verdict here.
            return (now - k.LastGoodCheck).TotalDays <= OfflineDays
                && now >= k.LastGoodCheck - TimeSpan.FromDays(1);
        }

        // Whether the key's product covers the group of tools
        static bool Covers(LicenseKey k, LicenseModule m)
        {
            // A key whose ProductId is not in the catalog, where Product returns null, covers
            // nothing.
            return LicenseCatalog.Product(k.ProductId)?.Covers(m) == true;
        }

        // The whole: the licence is there, or the free trial.
        public static LicenseStatus Status(LicenseData d, DateTime clockUtc)
        {
            // A good key gives Licensed even if it covers only some tool groups. After the trial,
            // a usable but stale key gives CheckOverdue rather than TrialOver.
            if (d.Keys.Any(k => Good(d, k, clockUtc))) return LicenseStatus.Licensed;
            if (TrialDaysLeft(d, clockUtc) > 0) return LicenseStatus.Trial;
            return d.Keys.Any(Usable) ? LicenseStatus.CheckOverdue : LicenseStatus.TrialOver;
        }

        // For one group of tools: a product whose key checked recently enough, else the
        // trial, else a usable key whose check is overdue.
        public static ModuleAccess Access(LicenseData d, LicenseModule m, DateTime clockUtc, out LicenseProduct via)
        {
            LicenseProduct pick(Func<LicenseKey, bool> which)
            {
                // Ascending order puts products with null Modules (the whole suite) first. OrderBy
                // is stable, so list order breaks ties.
                return d.Keys.Where(k => which(k) && Covers(k, m))
                    .Select(k => LicenseCatalog.Product(k.ProductId))
                    .OrderBy(p => p.Modules != null ? 1 : 0)   // the whole suite first, if both
                    .FirstOrDefault();
            }
            // via is set inside the condition. It stays null when the trial is what allows the
            // group.
            if ((via = pick(k => Good(d, k, clockUtc))) != null) return ModuleAccess.Licensed;
            if (TrialDaysLeft(d, clockUtc) > 0) return ModuleAccess.Trial;
            // The trial is over and no good key covers the group; a usable, stale key that covers
            // it gives CheckOverdue and names its product.
            via = pick(Usable);
            return via == null ? ModuleAccess.NotLicensed : ModuleAccess.CheckOverdue;
        }

        public static bool Allows(LicenseData d, LicenseModule? module, DateTime clockUtc)
        {
            // A tool in no group always runs. CheckOverdue does not allow a tool to run.
            if (module == null) return true;
            ModuleAccess access = Access(d, module.Value, clockUtc, out _);
            return access == ModuleAccess.Licensed || access == ModuleAccess.Trial;
        }

        // One licence for the whole computer: its own key is kept once, and the entry
        // shared by the other logins is taken over when it is newer.
        public static bool MergeMachine(LicenseData d, string machineKey, LicenseKey shared)
        {
            // A null key is treated as empty, and then every machine entry is removed.
            machineKey = (machineKey ?? "").Trim();
            // The key of a computer it is not installed on stops working.
            bool changed = d.Keys.RemoveAll(k => k.Machine && k.Key != machineKey) > 0;
            if (machineKey.Length == 0) return changed;

            var mine = d.Find(machineKey);
            // The new entry has never been checked, so it is not Good until Apply records a valid
            // answer.
            if (mine == null) { d.Keys.Add(mine = new LicenseKey { Key = machineKey, Machine = true }); changed = true; }
            if (shared == null || shared.Key != machineKey) return changed;
            // The shared entry counts if it was checked later, or if it carries a refusal
            // this one does not and is at least as recent.
            if (shared.LastGoodCheck <= mine.LastGoodCheck
                && !(shared.Refused != null && mine.Refused == null && shared.LastGoodCheck >= mine.LastGoodCheck))
                return changed;
            // Find can return a key the user typed that is not flagged Machine, so the flag is
            // kept as it was. The entry is replaced in place, keeping its position in the list.
            bool keepMachine = mine.Machine;                // it is the machine's own key
            var put = d.Keys.IndexOf(mine);
            d.Keys[put] = shared.Clone();
            d.Keys[put].Machine = keepMachine;
            return true;
        }

        // The copy of the whole computer's key, for whoever sets the process to share it
        public static LicenseKey MachineEntry(LicenseData d)
        {
            // A copy, so the caller cannot change this data's entry. It is null when there is no
            // machine key.
            return d.Keys.FirstOrDefault(k => k.Machine)?.Clone();
        }

        // The answer Gumroad gave to one key
        public static void Apply(LicenseData d, LicenseKey k, LicenseVerdict v, DateTime clockUtc)
        {
            if (v.Valid)
            {
                // Uses Now rather than the raw clock, so a clock set far back cannot stamp an
                // early check time. Both pending and final refusals are cleared.
                k.LastGoodCheck = Now(d, clockUtc);
                k.Refused = null;
                k.RefusedFirst = DateTime.MinValue;
                k.RefusedFirstWhy = null;
                k.Counted = true;
                if (v.Email != null) k.Email = v.Email;
                return;
            }
            // An unknown verdict leaves the key untouched, so Good keeps relying on LastGoodCheck
            // for up to OfflineDays.
            if (!v.Refused) return;     // no answer is not an answer

            string why = v.Message ?? "Gumroad refused the key.";
            DateTime now = Now(d, clockUtc);
            if (k.Refused != null || k.LastGoodCheck == DateTime.MinValue)
            {
                k.Refused = why;        // already refused, or never confirmed: definitive
                return;
            }
            // The first refusal of a key that was once good only records the time and reason. The
            // key stays Good meanwhile.
            if (k.RefusedFirst == DateTime.MinValue)
            { k.RefusedFirst = now; k.RefusedFirstWhy = why; return; }
            // Measured from the first refusal and never reset by later ones. Example: a refusal at
            // hour 0 and another at hour 5 only update the reason; a third at hour 21 makes the
            // refusal final. A valid answer in between clears it all.
            if ((now - k.RefusedFirst).TotalHours >= RefusalHours)
                k.Refused = why;
            else
                k.RefusedFirstWhy = why;
        }

        // Only the last part of a key, for showing it
        public static string Mask(string key)
        {
            key = key ?? "";
            int dash = key.LastIndexOf('-');
            // Example: "ABCD-1234-WXYZ" gives "…-WXYZ". A key with no dash, or ending in one,
            // shows its last four characters if it is longer than four ("abcdefgh" gives
            // "…-efgh"), and otherwise nothing after the dash.
            string tail = dash >= 0 && dash < key.Length - 1 ? key.Substring(dash + 1)
                        : key.Length > 4 ? key.Substring(key.Length - 4) : "";
            return "…-" + tail;
        }

        static string ProductName(LicenseKey k)
        {
            return LicenseCatalog.Product(k.ProductId)?.Name ?? "a product this version does not know";
        }

        // One line about one key
        public static string DescribeKey(LicenseData d, LicenseKey k, DateTime clockUtc)
        {
            // A machine key with no product is named only as this computer's key.
            string head = k.Machine && string.IsNullOrEmpty(k.ProductId)
                ? Mask(k.Key) + "  this computer's key"
                : Mask(k.Key) + "  " + ProductName(k) + (k.Machine ? " (this computer's key)" : "");
            // Checked in order: final refusal, then good (noting any pending refusal), then never
            // checked, then stale.
            if (k.Refused != null)
                return head + ": not accepted (" + k.Refused + ")";
            if (Good(d, k, clockUtc))
                return head + (k.Email != null ? ", " + k.Email : "")
                    + (k.RefusedFirst != DateTime.MinValue ? ": not accepted at the last check (" + k.RefusedFirstWhy + "); it is checked again" : "");
            if (k.LastGoodCheck == DateTime.MinValue)
                return head + ": not checked yet (needs a connection to api.gumroad.com)";
            return $"{head}: not checked for more than {OfflineDays} days";
        }

        // The state in one sentence or a few
        public static string Describe(LicenseData d, DateTime clockUtc)
        {
            LicenseStatus status = Status(d, clockUtc);
            int left = TrialDaysLeft(d, clockUtc);
            string days = left == 1 ? "1 day" : $"{left} days";
            var refused = d.Keys.FirstOrDefault(k => k.Refused != null);
            string refusal = refused != null ? "The licence key " + Mask(refused.Key) + " was not accepted: " + refused.Refused + " " : "";
            switch (status)
            {
                case LicenseStatus.Licensed:
                    var good = d.Keys.Where(k => Good(d, k, clockUtc)).ToList();
                    var products = good.Select(k => LicenseCatalog.Product(k.ProductId)).Where(p => p != null).Distinct().ToList();
                    // A product with null Modules is the whole suite, so it counts as covering
                    // every group.
                    bool suite = products.Any(p => p.Modules == null);
                    bool all = suite || LicenseCatalog.Modules.All(m => products.Any(p => p.Covers(m)));
                    string names = suite ? "VelleRel Suite"
                                 : products.Count > 0 ? string.Join(", ", products.Select(p => p.Name))
                                 : "a licence key";
                    // The first email found among the good keys, if any.
                    string email = good.Select(k => k.Email).FirstOrDefault(e => e != null);
                    var doubted = good.FirstOrDefault(k => k.RefusedFirst != DateTime.MinValue);
                    // The trial remark shows only while some group is uncovered and trial days
                    // remain.
                    return "Licensed: " + names + (email != null ? " (" + email + ")" : "") + "."
                        + (!all && left > 0 ? $" Trial of the other tools: {days} left of {TrialDays}." : "")
                        + (doubted != null
                            ? " Gumroad did not accept the key " + Mask(doubted.Key) + " at the last check (" + doubted.RefusedFirstWhy + "); it is checked again — if this is wrong, write to support."
                            : "");
                case LicenseStatus.Trial:
                    // The refusal prefix, naming only the first finally refused key, appears only
                    // in the trial and trial-over texts.
                    return refusal + $"Trial: {days} left of {TrialDays}.";
                case LicenseStatus.CheckOverdue:
                    return $"The licence could not be checked for more than {OfflineDays} days. Connect to the internet and restart SOLIDWORKS, or check it now.";
                default:
                    return refusal + $"The {TrialDays}-day trial has ended.";
            }
        }

        // Why a tool may not run
        public static string Blocked(LicenseData d, string tool, LicenseModule module, DateTime clockUtc)
        {
            string what = tool + " is part of " + LicenseCatalog.ModuleName(module);
            switch (Access(d, module, clockUtc, out _))
            {
                case ModuleAccess.CheckOverdue:
                    return $"{what}. Its licence could not be checked for more than {OfflineDays} days.";
                case ModuleAccess.NotLicensed:
                    // No good key at all means the trial simply ended. With a good key for other
                    // groups, only this group is missing.
                    if (!d.Keys.Any(k => Good(d, k, clockUtc)))
                        return $"{what}. The {TrialDays}-day trial has ended.";
                    return what + ", which is not licensed on this computer.";
                // Licensed or Trial: nothing blocks, so only the group is named.
                default:
                    return what + ".";
            }
        }
    }
}
