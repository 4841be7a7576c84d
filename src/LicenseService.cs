using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AdvancedSurfaceTools
{
    internal static class LicenseService
    {
        // The licence service. The rules for keys, the trial and offers live in LicenseRules and
        // LicenseOffers. This class holds the state they work on, saved encrypted per user and per
        // machine, and makes the web call that verifies a key with Gumroad.
        private const string VerifyUrl = "https://api.gumroad.com/v2/licenses/verify";

        // The user's registry key. The value "t" holds an encrypted copy of the trial's start and
        // last use.
        private const string RegistryKeyPath = @"Software\AdvancedSurfaceTools";

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AdvancedSurfaceTools.License.1");

        private static readonly object Gate = new object();
        private static LicenseData _data;
        private static bool _checking;
        private static DateTime _lastCheckStarted = DateTime.MinValue;

        // The time the licence rules are judged against. A test can set its own.
        internal static DateTime? ClockForTest;

        private static DateTime Clock
        {
            get { return ClockForTest ?? DateTime.UtcNow; }
        }

        private static string FilePath
        {
            get { return Path.Combine(AppPaths.Local, "license.dat"); }
        }

        private static string SharedPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "AdvancedSurfaceTools", "Licence", "machine.dat");
            }
        }

        // The name of the value under HKEY_LOCAL_MACHINE that holds a key set for the whole computer.
        private const string MachineValue = "LicenseKey";
        internal static LicenseData Data
        {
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

        internal static string DescribeKey(LicenseKey k)
        {
            lock (Gate) return LicenseRules.DescribeKey(Load(), k, Clock);
        }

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

        internal static bool Enforced = true;
        private static bool _warned;

        // Reads the licence, records the use and starts a check in the background. A failure here
        // must not stop the add-in from starting.
        internal static void Start()
        {
            try
            {
                lock (Gate)
                {
                    LicenseData d = Load();
                    if (LicenseRules.Touch(d, Clock)) Save(d);
                }
                CheckInBackground(true);
            }
            catch (Exception ex) { Log.Warn("Licence", "starting the licence failed", ex); }
        }

        // Returns whether a tool may run. When it may not, the licence form is shown with the reason,
        // so the person can buy or activate a key. A tool that the catalogue has no module for is
        // allowed. The first time an allowed tool runs in a session, the form can show a warning about
        // the licence.
        internal static bool Allow(SolidWorks.Interop.sldworks.SldWorks app, string tool)
        {
            if (!Enforced) return true;
            try
            {
                LicenseModule? module;
                if (!LicenseCatalog.TryModule(tool, out module))
                {
                    Log.Warn("Licence", "no module for the tool \"" + tool + "\"");
                    return true;
                }
                bool allowed;
                string blocked;
                object gate = Gate;
                lock (gate)
                {
                    LicenseData d = Load();
                    if (LicenseRules.Touch(d, Clock)) Save(d);
                    allowed = LicenseRules.Allows(d, module, Clock);
                    // The message is worked out under the same lock as the decision, from the same state.
                    blocked = allowed ? null : LicenseRules.Blocked(d, tool, module.Value, Clock);
                }
                // Outside the lock: the check calls Gumroad and must not hold up other callers.
                CheckInBackground(false);
                // An allowed tool may still bring up a warning, at most once per session.
                if (allowed)
                {
                    string warn;
                    lock (gate) warn = _warned ? null : LicenseOffers.Warning(Load(), Clock);
                    if (warn != null)
                    {
                        _warned = true;
                        LicenseForm.Show(app, warn, module);
                    }
                    return true;
                }
                LicenseForm.Show(app, blocked, module);
                // The person may have activated a key on the form.
                lock (gate) return LicenseRules.Allows(Load(), module, Clock);
            }
            catch (Exception ex)
            {
                // A failure in the licence check must not stop anyone modelling.
                Log.Error("Licence", "the licence check failed", ex);
                return true;
            }
        }

        // Checks the keys against Gumroad on a background thread. Without 'force', it runs at most
        // once an hour and only for keys that have not had a good check in the last 24 hours. With
        // 'force', every key is checked.
        internal static void CheckInBackground(bool force)
        {
            List<System.ValueTuple<string, string, bool>> todo;
            lock (Gate)
            {
                LicenseData d = Load();
                if (_checking) return;
                if (!force && (Clock - _lastCheckStarted).TotalHours < 1) return;
                todo = d.Keys.Where(k => !string.IsNullOrEmpty(k.Key)
                        && (!string.IsNullOrEmpty(k.ProductId) || k.Machine)
                        && (force || (Clock - k.LastGoodCheck).TotalHours >= 24))
                    .Select(k => (k.Key, k.ProductId ?? "", !k.Counted)).ToList();
                if (todo.Count == 0) return;
                _checking = true;
                _lastCheckStarted = Clock;
            }
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    foreach (System.ValueTuple<string, string, bool> item in todo)
                    {
                        string key = item.Item1, product = item.Item2, productForFind = product;
                        // A key with no product, such as the machine key, is tried against every
                        // product of the add-in.
                        LicenseVerdict verdict = product.Length > 0
                            ? Verify(product, key, item.Item3)
                            : FindProduct(key, item.Item3, out productForFind);
                        lock (Gate)
                        {
                            LicenseData d = Load();
                            LicenseKey k = d.Find(key);
                            // The key may have been removed, or its product changed, while the web
                            // call ran.
                            if (k == null || (k.ProductId ?? "") != product) continue;
                            if (verdict.Valid) k.ProductId = productForFind;
                            LicenseRules.Apply(d, k, verdict, Clock);
                            Save(d);
                        }
                        if (verdict.Refused)
                            Log.Warn("Licence", "Gumroad refused the key " + LicenseRules.Mask(key) + ": " + verdict.Message);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Licence", "the background check failed", ex);
                }
                finally
                {
                    lock (Gate) _checking = false;
                }
            });
        }

        // Verifies a key and, when Gumroad accepts it, saves it with its product. A key already held
        // is tried only against its own product; otherwise every product of the add-in is tried. A
        // use is counted only for a key that has not been counted yet. The second value is the
        // message to show.
        internal static (bool ok, string message) Activate(string key)
        {
            key = (key ?? "").Trim();
            if (key.Length == 0) return (false, "Enter the licence key from your purchase email.");
            LicenseKey existing;
            lock (Gate) existing = Load().Find(key)?.Clone();
            var products = LicenseCatalog.Products.Where(p => !string.IsNullOrEmpty(p.Id)).ToList();
            var held = existing != null ? LicenseCatalog.Product(existing.ProductId) : null;
            if (held != null) products = new List<LicenseProduct> { held };
            if (products.Count == 0) return (false, "Licence keys cannot be checked yet in this version.");

            LicenseProduct product = null;
            LicenseVerdict verdict = null;
            string notFound = null;
            bool unreachable = false;
            string unreachableWhy = null;
            foreach (LicenseProduct p in products)
            {
                LicenseVerdict v = Verify(p.Id, key, existing == null || !existing.Counted);
                if (v.Valid) { product = p; verdict = v; break; }
                if (v.Unknown) { unreachable = true; unreachableWhy = v.Message; continue; }
                if (v.OfThisProduct) { product = p; verdict = v; break; }
                if (notFound == null || IsNotFound(notFound)) notFound = v.Message;
            }
            if (verdict == null && unreachable)
                return (false, "The key could not be checked (" + unreachableWhy
                    + ") Check the internet connection and try again.");
            if (verdict == null || !verdict.Valid)
                return (false, "Gumroad did not accept the key: " + (verdict?.Message
                    ?? (notFound == null || IsNotFound(notFound)
                        ? "it is not a key of this add-in's products." : notFound)));
            lock (Gate)
            {
                LicenseData d = Load();
                LicenseKey k = d.Find(key);
                if (k == null) d.Keys.Add(k = new LicenseKey { Key = key });
                k.ProductId = product.Id;
                // Tried afresh: an earlier failed check must not hold a good key back.
                k.Refused = null;
                k.RefusedFirst = DateTime.MinValue;
                k.RefusedFirstWhy = null;
                LicenseRules.Apply(d, k, verdict, Clock);
                Save(d);
            }
            Log.Info("Licence", "key activated: " + product.Name + (verdict.Test ? " (a test purchase)" : ""));
            return (true, "Thank you — " + product.Name + " is licensed"
                          + (verdict.Email != null ? " for " + verdict.Email : "") + ".");
        }

        // Finds the product a key belongs to by trying every product of the add-in. The first product
        // that accepts the key, or knows it, wins. Otherwise the result is the answer from a product
        // that could not be reached or, failing that, a refusal.
        private static LicenseVerdict FindProduct(string key, bool count, out string productId)
        {
            productId = "";
            LicenseVerdict unknown = null, notFound = null;
            foreach (LicenseProduct p in LicenseCatalog.Products.Where(p => !string.IsNullOrEmpty(p.Id)))
            {
                LicenseVerdict v = Verify(p.Id, key, count);
                if (v.Valid || v.OfThisProduct) { productId = p.Id; return v; }
                if (v.Unknown) unknown = v;
                else if (notFound == null || IsNotFound(notFound.Message)) notFound = v;
            }
            return unknown ?? notFound ?? LicenseVerdict.From(0, null);
        }

        private static bool IsNotFound(string message)
        {
            return message != null && message.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Takes a key off this machine. A key set for the computer as a whole is not removed.
        internal static void RemoveKey(string key)
        {
            lock (Gate)
            {
                LicenseData d = Load();
                if (d.Keys.RemoveAll(k => k.Key == key && !k.Machine) > 0) Save(d);
            }
        }

        // Checks every key now and waits for the answers. The result is a summary to show.
        internal static string CheckNow()
        {
            List<LicenseKey> keys;
            lock (Gate) keys = Load().Keys.Select(k => k.Clone()).ToList();
            if (keys.Count == 0) return "No licence key on this computer.";
            int good = 0;
            var notes = new List<string>();
            foreach (LicenseKey k in keys)
            {
                // A key with no product can only be looked up when it is the machine key.
                if (string.IsNullOrEmpty(k.ProductId) && !k.Machine)
                {
                    notes.Add(LicenseRules.Mask(k.Key) + ": no product");
                    continue;
                }
                string product = k.ProductId;
                LicenseVerdict v = string.IsNullOrEmpty(k.ProductId)
                    ? FindProduct(k.Key, !k.Counted, out product)
                    : Verify(k.ProductId, k.Key, !k.Counted);
                lock (Gate)
                {
                    LicenseData d = Load();
                    LicenseKey cur = d.Find(k.Key);
                    if (cur != null)
                    {
                        // The product is stored only when the key was accepted.
                        if (v.Valid) cur.ProductId = product;
                        LicenseRules.Apply(d, cur, v, Clock);
                        Save(d);
                    }
                }
                if (v.Valid) good++; else notes.Add(LicenseRules.Mask(k.Key) + ": " + (v.Refused
                    ? "Gumroad did not accept the key: " + v.Message : "could not be checked (" + v.Message + ")"));
            }
            return ((good == 0 ? "" : keys.Count == 1 ? "The licence was checked."
                : string.Format("{0} of {1} keys were checked.", good, keys.Count)) + " " + string.Join(" ", notes)).Trim();
        }

        // The web call: checks one key against one product. A use is counted only when 'count' is set.
        private static LicenseVerdict Verify(string productId, string key, bool count)
        {
            string body = "product_id=" + Uri.EscapeDataString(productId)
                          + "&license_key=" + Uri.EscapeDataString(key)
                          + "&increment_uses_count=" + (count ? "true" : "false");
            try
            {
                // Gumroad's API needs TLS 1.2 or later, so both are switched on here.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | (SecurityProtocolType)12288;   // Tls13
                var req = (HttpWebRequest)WebRequest.Create(VerifyUrl);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.UserAgent = "AdvancedSurfaceTools/" + typeof(LicenseService).Assembly.GetName().Version;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                req.ContentLength = bytes.Length;
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return LicenseVerdict.From((int)resp.StatusCode, Read(resp));
            }
            catch (WebException webEx) when (webEx.Response is HttpWebResponse errResp)
            {
                // A key Gumroad did not accept comes back as an error code with a json body.
                using (errResp) return LicenseVerdict.From((int)errResp.StatusCode, Read(errResp));
            }
            catch (Exception ex)
            {
                Log.Warn("Licence", "no connection to Gumroad", ex);
                return LicenseVerdict.From(0, null);
            }
        }

        private static string Read(HttpWebResponse r)
        {
            using (Stream s = r.GetResponseStream())
            using (var rd = new StreamReader(s, Encoding.UTF8)) return rd.ReadToEnd();
        }

        // Loads the state once and caches it. It is built from the user's licence file, the trial
        // copy in the user's registry (whose earlier start and later last use win) and the machine's
        // own key and shared record.
        private static LicenseData Load()
        {
            if (_data != null) return _data;
            LicenseData d = new LicenseData();
            try
            {
                if (File.Exists(FilePath))
                    d = LicenseData.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser)));
            }
            catch (Exception ex) { Log.Warn("Licence", "the licence file could not be read", ex); }
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    string t = rk?.GetValue("t") as string;
                    if (t != null)
                    {
                        LicenseData copy = LicenseData.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(
                            Convert.FromBase64String(t), Entropy, DataProtectionScope.CurrentUser)));
                        // The earlier of the two starts, and the later of the two last uses.
                        if (copy.TrialStart != DateTime.MinValue && (d.TrialStart == DateTime.MinValue || copy.TrialStart < d.TrialStart)) d.TrialStart = copy.TrialStart;
                        if (copy.LastSeen > d.LastSeen) d.LastSeen = copy.LastSeen;
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Licence", "the trial start could not be read", ex); }
            try { LicenseRules.MergeMachine(d, ReadMachineKey(), ReadShared()); }
            catch (Exception ex) { Log.Warn("Licence", "the computer's licence key could not be read", ex); }
            return _data = d;
        }

        // The key set for the computer as a whole, under HKEY_LOCAL_MACHINE in the 64-bit view.
        private static string ReadMachineKey()
        {
            using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey h = r.OpenSubKey(RegistryKeyPath))
                return (h?.GetValue(MachineValue) as string)?.Trim();
        }

        // The machine's own licence record, kept in the common application data and encrypted for
        // the machine.
        private static string _sharedText;   // the text last read or written, so an unchanged record is not rewritten

        private static LicenseKey ReadShared()
        {
            try
            {
                if (!File.Exists(SharedPath)) return null;
                _sharedText = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SharedPath),
                    Entropy, DataProtectionScope.LocalMachine));
                return LicenseData.Parse(_sharedText).Keys.FirstOrDefault();
            }
            catch (Exception ex) { Log.Warn("Licence", "the computer's licence state could not be read", ex); }
            return null;
        }

        private static void WriteShared(LicenseData d)
        {
            LicenseKey me = LicenseRules.MachineEntry(d);
            if (me == null) return;
            // Only written when the record has changed.
            string now = new LicenseData { Keys = { me } }.Serialize();
            if (now == _sharedText) return;
            try
            {
                // The shared folder may not exist; then nothing is written.
                if (!Directory.Exists(Path.GetDirectoryName(SharedPath))) return;
                File.WriteAllBytes(SharedPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(now),
                    Entropy, DataProtectionScope.LocalMachine));
                _sharedText = now;
            }
            catch (Exception ex) { Log.Warn("Licence", "the computer's licence state could not be written", ex); }
        }

        // Saved in every place each time, so a wiped file cannot roll a trial back.
        private static void Save(LicenseData d)
        {
            _data = d;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(d.Serialize()),
                    Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) { Log.Warn("Licence", "the licence file could not be written", ex); }
            // The trial's start and last use are also written to the registry.
            try
            {
                var copy = new LicenseData { TrialStart = d.TrialStart, LastSeen = d.LastSeen };
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                    rk.SetValue("t", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(copy.Serialize()),
                        Entropy, DataProtectionScope.CurrentUser)));
            }
            catch (Exception ex) { Log.Warn("Licence", "the trial start could not be written", ex); }
            WriteShared(d);
        }
    }
}
