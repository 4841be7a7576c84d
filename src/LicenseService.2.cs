/*
 * Keeps this user's licence state (the trial start, the last-seen time and the purchased keys) and
 * answers licence questions by passing that state and the clock to LicenseRules and LicenseOffers.
 * Every read and change goes through the Gate lock, and Load caches the state in _data after
 * reading it once from a DPAPI-protected file and merging in the trial values held in the
 * registry. Allow runs before each tool dialog. Key checks against Gumroad's verify endpoint run
 * on a pool task in CheckInBackground, and synchronously in Activate and CheckNow. Every change is
 * written back through Save, to both the file and the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    /// <summary>The licences this computer holds, checked against Gumroad, and the offer shown.</summary>
    internal static class LicenseService
    {
        /// <summary>
        /// Passed to both ProtectedData.Protect and Unprotect; if it changes, the stored file and
        /// registry value can no longer be decrypted, and Load logs a warning and starts from empty
        /// data.
        /// </summary>
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("AdvancedSurfaceTools.License.1");

        private const string VerifyUrl = "https://api.gumroad.com/v2/licenses/verify";
        private const string RegistryKey = @"Software\AdvancedSurfaceTools";

        /// <summary>
        /// Guards _data, _checking and _lastCheckStarted, and every Load and Save.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Null until the first Load. After that every caller shares this instance, so anything
        /// handed outside the lock is a Clone.
        /// </summary>
        private static LicenseData _data;             // in memory, protected, kept in two places
        private static bool _checking;
        private static bool _warned;
        /// <summary>
        /// MinValue lets the first non-forced background check pass the one-hour gap.
        /// </summary>
        private static DateTime _lastCheckStarted = DateTime.MinValue;

        /// <summary>The clock. Tests say what the time is.</summary>
        internal static DateTime? ClockForTest;
        /// <summary>
        /// UTC unless a test sets ClockForTest.
        /// </summary>
        private static DateTime Clock => ClockForTest ?? DateTime.UtcNow;

        /// <summary>When off, every tool is allowed without a check.</summary>
        internal static bool Enforced = true;

        // ---- where ------------------------------------------------------------
        private static string FilePath => Path.Combine(AppPaths.Local, "license.dat");

        // ---- what is shown ------------------------------------------------------

        internal static LicenseData Data
        {
            // A copy, so callers cannot change the cached state outside the lock.
            get { lock (Gate) return Load().Clone(); }
        }

        internal static LicenseStatus Status
        {
            get { lock (Gate) return LicenseRules.Status(Load(), Clock); }
        }

        internal static int TrialDay
        {
            get { lock (Gate) return LicenseRules.TrialDay(Load(), Clock); }
        }

        internal static int TrialDaysLeft
        {
            get { lock (Gate) return LicenseRules.TrialDaysLeft(Load(), Clock); }
        }

        internal static string Describe()
        {
            lock (Gate) return LicenseRules.Describe(Load(), Clock);
        }

        /// <summary>What a key unlocks — in the licence form, next to it.</summary>
        internal static string DescribeKey(LicenseKey k)
        {
            lock (Gate) return LicenseRules.DescribeKey(Load(), k, Clock);
        }

        /// <summary>A module's access, and which key provides it — the screens say who paid.</summary>
        internal static ModuleAccess Access(LicenseModule m, out LicenseProduct via)
        {
            lock (Gate) return LicenseRules.Access(Load(), m, Clock, out via);
        }

        internal static LicenseOffer Offer
        {
            get { lock (Gate) return LicenseOffers.For(Load(), Clock); }
        }

        internal static bool AskForTime
        {
            get { lock (Gate) return LicenseOffers.AskForTime(Load(), Clock); }
        }

        // ---- before the window opens -------------------------------------------

        /// <summary>First time: records the start of the trial and checks every key in the background.</summary>
        internal static void Start()
        {
            try
            {
                lock (Gate)
                {
                    var d = Load();
                    // Save runs only when Touch reports that it changed something.
                    if (LicenseRules.Touch(d, Clock)) Save(d);
                }
                // Forced: every key that has a key and a product id is checked, ignoring the hour
                // and day limits, unless a pass is already running.
                CheckInBackground(true);
            }
            catch (Exception ex)
            {
                Log.Warn("Licence", "starting the licence failed", ex);
            }
        }

        /// <summary>
        /// Before each tool dialog: is there a module it says it needs, and for when there
        /// are several, is the right one licensed? Checking keeps going after the answer
        /// for what a dialog has to say.
        /// </summary>
        internal static bool Allow(SldWorks app, string tool)
        {
            // With enforcement off, Touch and the background check are skipped as well.
            if (!Enforced) return true;

            try
            {
                // No module for the dialog: it works. Still worth a note in the log.
                if (!LicenseCatalog.TryModule(tool, out LicenseModule? m))
                {
                    Log.Warn("Licence", "no module for the tool \"" + tool + "\"");
                    return true;
                }

                // Filled only when the module is refused, from the same snapshot and lock as the
                // refusal.
                string note = null;
                bool ok;
                lock (Gate)
                {
                    var d = Load();
                    if (LicenseRules.Touch(d, Clock)) Save(d);    // the first run of a current build
                    ok = LicenseRules.Allows(d, m, Clock);
                    if (!ok) note = LicenseRules.Blocked(d, tool, m.Value, Clock);
                }

                // Not forced: at most one pass an hour, and only for keys whose last good check is
                // 24 hours old or more.
                CheckInBackground(false);                         // fresh for the next time

                if (ok)
                {
                    string warning;
                    // _warned is static, so once a warning has been shown, no later tool shows one
                    // in this process.
                    lock (Gate) warning = _warned ? null : LicenseOffers.Warning(Load(), Clock);
                    // The form opens outside the lock, so the background task is not held up while
                    // the dialog is open.
                    if (warning != null) { _warned = true; LicenseForm.Show(app, warning, m); }
                    return true;
                }

                // Out: the form says why, and the answer is asked again afterwards.
                LicenseForm.Show(app, note, m);
                // Asked again because the user may have activated a key in the form.
                lock (Gate) return LicenseRules.Allows(Load(), m, Clock);
            }
            catch (Exception ex)
            {
                Log.Error("Licence", "the licence check failed", ex);
                return true;   // failing open beats failing shut over a licence bug
            }
        }

        // ---- checking against Gumroad ---------------------------------------------

        internal static void CheckInBackground(bool force)
        {
            // count is true for keys not yet counted, telling Gumroad to increment the uses count.
            List<(string key, string productId, bool count)> todo;
            lock (Gate)
            {
                var d = Load();
                // A pass in progress wins even over force.
                if (_checking) return;     // one pass at a time
                // Example: last start 10:00, now 10:40; 0.67 hours is under 1, so it returns. At
                // 11:00 it goes on.
                if (!force && (Clock - _lastCheckStarted).TotalHours < 1) return;

                // Copies plain values so the task never touches LicenseKey objects outside the
                // lock.
                todo = d.Keys
                    .Where(k => !string.IsNullOrEmpty(k.Key)
                        && !string.IsNullOrEmpty(k.ProductId)
                        && (force || (Clock - k.LastGoodCheck).TotalHours >= 24))
                    .Select(k => (k.Key, k.ProductId, count: !k.Counted))
                    .ToList();
                // With nothing to do, neither flag is set, so the next call tries again.
                if (todo.Count == 0) return;

                // Set before the lock is released, so a second caller returns at the _checking
                // test.
                _checking = true;
                _lastCheckStarted = Clock;
            }

            // Each request runs without the lock; each result is applied under it to freshly
            // loaded data.
            Task.Run(() =>
            {
                try
                {
                    foreach (var (key, productId, count) in todo)
                    {
                        var v = Verify(productId, key, count);
                        lock (Gate)
                        {
                            var d = Load();
                            var k = d.Find(key);
                            // The key was removed or re-assigned to another product while the
                            // request was out, so its result is dropped.
                            if (k == null || k.ProductId != productId) continue;   // changed meanwhile
                            LicenseRules.Apply(d, k, v, Clock);
                            Save(d);
                        }

                        if (v.Refused)
                            Log.Warn("Licence", "Gumroad refused the key " + LicenseRules.Mask(key) + ": " + v.Message);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Licence", "the background check failed", ex);
                }
                finally
                {
                    // In finally, so a failed pass still lets the next one start.
                    lock (Gate) _checking = false;
                }
            });
        }

        /// <summary>Type-in-the-dialog activation. Checks the key and keeps it.</summary>
        internal static (bool ok, string message) Activate(string key)
        {
            // Null is treated like an empty entry.
            key = (key ?? "").Trim();
            if (key.Length == 0)
                return (false, "Enter the licence key from your purchase email.");

            LicenseKey existing;
            // A copy, taken so the loop below needs no lock.
            lock (Gate) existing = Load().Find(key)?.Clone();

            // Whose key it is is not known until it is checked. Every product this build
            // knows is asked.
            var candidates = LicenseCatalog.Products.Where(p => !string.IsNullOrEmpty(p.Id)).ToList();
            if (existing != null)
            {
                // The key was bought from a product we know: ask that one.
                var known = LicenseCatalog.Product(existing.ProductId);
                // If the stored product id is not in the catalog, every product is still asked.
                if (known != null) candidates = new List<LicenseProduct> { known };
            }
            if (candidates.Count == 0)
                return (false, "Licence keys cannot be checked yet in this version.");

            LicenseProduct owner = null;
            LicenseVerdict verdict = null;
            string refusal = null;     // the product's own answer, if it never said yes
            bool couldNotCheck = false;
            string offline = null;

            foreach (var p in candidates)
            {
                // A new key is counted; a stored key is counted only if it has not been yet.
                var v = Verify(p.Id, key, count: existing == null ? true : !existing.Counted);
                if (v.Valid) { owner = p; verdict = v; break; }

                // No answer from Gumroad: remembered, and the next product is tried.
                if (v.Unknown) { couldNotCheck = true; offline = v.Message; continue; }

                // The product knows the key but does not take it: its answer stands.
                if (v.OfThisProduct) { owner = p; verdict = v; break; }
                // Keeps the first real refusal; a not-found message gives way to any later one.
                // Example: A says "does not exist", B says "disabled", so refusal becomes B's
                // message.
                if (refusal == null || IsNotFound(refusal)) refusal = v.Message;
            }

            // The connection message is used only when no product gave a verdict.
            if (verdict == null && couldNotCheck)
                return (false, "The key could not be checked (" + offline + ") Check the internet connection and try again.");

            // A verdict that is not valid supplies its own message; otherwise the kept refusal is
            // shown, or the generic text when there is none or it is a not-found.
            if (verdict == null || !verdict.Valid)
                return (false, "Gumroad did not accept the key: " + (verdict?.Message
                    ?? (refusal == null || IsNotFound(refusal) ? "it is not a key of this add-in's products." : refusal)));

            lock (Gate)
            {
                var d = Load();
                var k = d.Find(key);
                // A key seen for the first time is added; a known one is updated in place.
                if (k == null) d.Keys.Add(k = new LicenseKey { Key = key });
                k.ProductId = owner.Id;
                // Clears any earlier refusal before Apply records the new verdict.
                k.Refused = null; k.RefusedFirst = DateTime.MinValue; k.RefusedFirstWhy = null;
                LicenseRules.Apply(d, k, verdict, Clock);
                Save(d);
            }

            Log.Info("Licence", "key activated: " + owner.Name + (verdict.Test ? " (a test purchase)" : ""));
            return (true, "Thank you — " + owner.Name + " is licensed" + (verdict.Email != null ? " for " + verdict.Email : "") + ".");
        }

        /// <summary>
        /// Case-insensitive substring test on Gumroad's message.
        /// </summary>
        private static bool IsNotFound(string message)
            => message != null && message.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0;

        internal static void RemoveKey(string key)
        {
            lock (Gate)
            {
                var d = Load();
                // Removes every entry with that key, and saves only if any was removed.
                if (d.Keys.RemoveAll(k => k.Key == key) > 0) Save(d);
            }
        }

        /// <summary>The Licences form's Check now.</summary>
        internal static string CheckNow()
        {
            List<LicenseKey> keys;
            // Copies the keys so the network calls below run without the lock.
            lock (Gate) keys = Load().Keys.Select(k => k.Clone()).ToList();
            if (keys.Count == 0) return "No licence key on this computer.";

            int ok = 0;
            var failed = new List<string>();
            foreach (var k in keys)
            {
                if (string.IsNullOrEmpty(k.ProductId)) { failed.Add(LicenseRules.Mask(k.Key) + ": no product"); continue; }
                var v = Verify(k.ProductId, k.Key, count: !k.Counted);
                // A key removed while it was being checked is skipped and its result discarded.
                lock (Gate) { var d = Load(); var mine = d.Find(k.Key); if (mine != null) { LicenseRules.Apply(d, mine, v, Clock); Save(d); } }
                if (v.Valid) ok++;
                else failed.Add(LicenseRules.Mask(k.Key) + ": " + (v.Refused ? "Gumroad did not accept the key: " + v.Message : "could not be checked (" + v.Message + ")"));
            }
            // Example: three keys, two valid, one refused, gives "2 of 3 keys were checked."
            // followed by the failure. With no valid key, only the failures are returned.
            return ((ok == 0 ? "" : keys.Count == 1 ? "The licence was checked." : string.Format("{0} of {1} keys were checked.", ok, keys.Count)) + " " + string.Join(" ", failed)).Trim();
        }

        // ---- Gumroad --------------------------------------------------------------

        private static LicenseVerdict Verify(string productId, string key, bool count)
        {
            // Form-encoded body; each value is escaped.
            var body = "product_id=" + Uri.EscapeDataString(productId)
                     + "&license_key=" + Uri.EscapeDataString(key)
                     + "&increment_uses_count=" + (count ? "true" : "false");
            try
            {
                // Adds TLS 1.2 and 1.3 to the process-wide setting without removing what was
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                var req = (HttpWebRequest)WebRequest.Create(VerifyUrl);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                // Ten seconds each for connecting and for reading or writing.
                req.Timeout = 10000; req.ReadWriteTimeout = 10000;
                req.UserAgent = "AdvancedSurfaceTools/" + typeof(LicenseService).Assembly.GetName().Version;
                var bytes = Encoding.UTF8.GetBytes(body);
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);

                using (var resp = (HttpWebResponse)req.GetResponse())
                    return LicenseVerdict.From((int)resp.StatusCode, Read(resp));
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse hr)
            {
                // An HTTP error status still has a body, and it is parsed like a success.
                using (hr) return LicenseVerdict.From((int)hr.StatusCode, Read(hr));
            }
            catch (Exception ex)
            {
                Log.Warn("Licence", "no connection to Gumroad", ex);
                // Status 0 and no body stand for a failure with no HTTP response at all.
                return LicenseVerdict.From(0, null);
            }
        }

        private static string Read(HttpWebResponse r)
        {
            using (var s = r.GetResponseStream())
            using (var sr = new StreamReader(s, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // ---- storage ----------------------------------------------------------------

        private static LicenseData Load()
        {
            // Once _data is set, the file and registry are not read again; Save keeps it current.
            if (_data != null) return _data;

            var d = new LicenseData();
            try
            {
                // CurrentUser scope: only the same Windows user can decrypt it. A failure leaves
                // the empty data.
                if (File.Exists(FilePath))
                    d = LicenseData.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser)));
            }
            catch (Exception ex) { Log.Warn("Licence", "the licence file could not be read", ex); }

            // Deleting the file does not restart the trial.
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegistryKey))
                {
                    // The registry value holds base64 of the same kind of protected, serialized
                    // data.
                    var raw = k?.GetValue("t") as string;
                    if (raw != null)
                    {
                        var r = LicenseData.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(
                                Convert.FromBase64String(raw), Entropy, DataProtectionScope.CurrentUser)));
                        // The earlier trial start wins. Example: file day 10, registry day 3, so
                        // day 3 is kept.
                        if (r.TrialStart != DateTime.MinValue &&
                            (d.TrialStart == DateTime.MinValue || r.TrialStart < d.TrialStart))
                            d.TrialStart = r.TrialStart;
                        // The later last-seen time wins.
                        if (r.LastSeen > d.LastSeen) d.LastSeen = r.LastSeen;
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Licence", "the trial start could not be read", ex); }

            return _data = d;
        }

        private static void Save(LicenseData d)
        {
            // The cache is updated first, so the in-memory state stays current even if both writes
            // fail.
            _data = d;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllBytes(FilePath, ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(d.Serialize()), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) { Log.Warn("Licence", "the licence file could not be written", ex); }

            // The two that must not go back.
            try
            {
                // Only TrialStart and LastSeen go to the registry; keys live only in the file.
                var small = new LicenseData { TrialStart = d.TrialStart, LastSeen = d.LastSeen };
                // CreateSubKey opens the key, or creates it if missing.
                using (var k = Registry.CurrentUser.CreateSubKey(RegistryKey))
                    k.SetValue("t", Convert.ToBase64String(ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(small.Serialize()), Entropy, DataProtectionScope.CurrentUser)));
            }
            catch (Exception ex) { Log.Warn("Licence", "the trial start could not be written", ex); }
        }
    }
}
