/*
 * Caches the bodies and results of surface-feature builds under a key made from the model, the
 * feature name, its settings and measured face geometry. Key hashes the exact inputs and compares
 * the measured numbers with earlier fingerprints within tolerances, reusing an earlier key on a
 * match. For a new key, Key also searches the disk folder and, on a match there, loads that build
 * into memory. Get restores bodies from in-memory streams, while Put and PutAndTake save built
 * bodies to streams, trim the memory list and queue a background disk write. The disk path depends
 * on Key running before Get and Put for the same key.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Remembers what a feature built for its inputs, so that a repeated build with the same
    /// settings on the same geometry restores the stored bodies instead of building them again.
    /// An in-memory layer holds the bodies as Parasolid streams; a disk layer keeps them between sessions.
    /// </summary>
    internal static class FeatureCache
    {
        /// <summary>
        /// Limits for the in-memory layer are at most 128 entries, at most 4 per feature prefix,
        /// and 512 MiB of stream bytes (512 &lt;&lt; 20). The newest entry is kept even when it
        /// alone exceeds them.
        /// </summary>
        private const int MaxEntries = 128;
        private const int PerFeature = 4;
        private const long MaxBytes = 512L << 20;

        /// <summary>
        /// Get raises these memory lookup counters; a null key counts as neither.
        /// </summary>
        public static int Hits, Misses;
        /// <summary>
        /// When set, every lookup, store and disk operation is written as a line to
        /// feature-cache.log in the add-in's local folder.
        /// </summary>
        public static bool Trace;

        /// <summary>
        /// Area tolerance is relative (1e-8 of the value), box coordinates are absolute, and
        /// moments are absolute but widened when many faces are summed together. MaxPrints caps the
        /// remembered fingerprints.
        /// </summary>
        private const double AreaTolerance = 1e-8;
        private const double LengthTolerance = 1e-9;
        private const double MomentTolerance = 1e-6;
        private const int MaxPrints = 512;

        /// <summary>
        /// Increments for each new key, so two builds with the same exact part but numbers outside
        /// tolerance get distinct keys ending ".7" and ".8".
        /// </summary>
        private static int _serial;
        /// <summary>
        /// Null means no session override, so DiskEnabled falls back to the registry-backed
        /// setting; _diskSetting stays null until it is first read.
        /// </summary>
        private static bool? _diskSession;
        private static bool? _diskSetting;
        private const string RegistryKey = "Software\\AdvancedSurfaceTools";
        private const string DiskValue = "diskcache";
        /// <summary>
        /// Disk limits are 1 GiB in total (1L &lt;&lt; 30) and two newest files per feature. Files
        /// whose write time is older than 60 days are deleted when the index is first built.
        /// </summary>
        private const long MaxDiskBytes = 1L << 30;
        private const int DiskPerFeature = 2;
        private const int MaxDiskDays = 60;
        public static int DiskHits;
        public static int DiskWrites;
        /// <summary>
        /// Stays null until DiskIndex first scans the folder; DiskClear leaves it empty rather than
        /// null, so no rescan follows. Guarded by _diskLock.
        /// </summary>
        private static List<DiskEntry> _disk;
        /// <summary>
        /// Read only by DiskOffForTests, where a set value keeps the disk layer on.
        /// </summary>
        public static bool DiskAsked;

        /// <summary>
        /// Creates a COM stream over newly allocated global memory that is freed when the stream is
        /// released; a non-zero HRESULT means failure.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "CreateStreamOnHGlobal")]
        private static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool deleteOnRelease, out IStream stream);

        /// <summary>
        /// Ordered from least to most recently used, because Get moves a hit to the end and
        /// trimming always drops index 0. Each entry owns its streams, which Drop releases.
        /// </summary>
        private static readonly List<(string Key, List<IStream> Bodies, object Result, long Bytes)> _entries =
            new List<(string Key, List<IStream> Bodies, object Result, long Bytes)>();

        /// <summary>Whether results are reused at all (off forces every feature to build).</summary>
        public static bool Enabled = true;

        /// <summary>
        /// Fingerprints of earlier keys, least recently matched first. A match moves its print to
        /// the end, and the oldest is dropped beyond MaxPrints.
        /// </summary>
        private static readonly List<Print> _prints = new List<Print>();

        /// <summary>Whether a stored build is handed back as restored bodies rather than the built ones.</summary>
        public static bool RoundTrip = true;

        /// <summary>Turns a disk file's result text back into a result object, by its kind.</summary>
        internal static readonly Dictionary<string, Func<string, object>> DiskReaders = new Dictionary<string, Func<string, object>>();

        /// <summary>
        /// Exact holds the hashed part "doc:feature|hash", Values holds the measured numbers in the
        /// order Key added them, and Key holds the full key handed out for them.
        /// </summary>
        private sealed class Print
        {
            public string Exact, Key;
            public double[] Values;
        }

        /// <summary>
        /// One .swpc file as read from its header. Written drives both the newest-first lookup and
        /// the oldest-first trimming.
        /// </summary>
        private sealed class DiskEntry
        {
            public string File;
            public string Exact;
            public double[] Values;
            public DateTime Written;
            public long Bytes;
        }

        /// <summary>A result that can be kept on disk as text.</summary>
        internal interface ICacheText
        {
            /// <summary>
            /// The name under which DiskReaders holds the reader for this kind; "string" is handled
            /// by the cache itself.
            /// </summary>
            string CacheKind { get; }
            string ToCacheText();
        }

        /// <summary>
        /// Build the key for this feature's inputs, or null when caching is off — a null key
        /// means "no cache", never "fail".
        /// </summary>
        /// <remarks>
        /// The exact part hashes the model, the settings and the counts; the measured quantities
        /// (areas, boxes, tessellation moments) are compared against earlier builds within
        /// tolerances, so two builds that differ only by rounding share one key.
        /// </remarks>
        public static string Key(ModelDoc2 model, string feature, string settingsXml, IEnumerable<Face2> faces,
            IEnumerable<Body2> wholeBodies = null, IEnumerable<double> data = null)
        {
            // Null propagates: Get, Put and PutAndTake all return at once on a null key.
            if (!Enabled) return null;
            // Starts a 64-bit xor-then-multiply hash; Mix folds in one value by xor followed by
            // multiplication with a fixed constant, wrapping on overflow.
            ulong hash = 1469598103934665603UL;
            var values = new List<double>();
            var tolerances = new List<double>();
            void Mix(ulong v)
            {
                hash ^= v;
                hash *= 1099511628211UL;
            }
            // The 255 after each text separates fields, so "ab" then "c" hashes differently from
            // "a" then "bc", and a null text still leaves a mark.
            void MixText(string text)
            {
                foreach (char ch in text ?? "") Mix(ch);
                Mix(255);
            }
            // values and tolerances stay parallel, so entry k of one is compared using entry k of
            // the other.
            void Add(double v, double tolerance)
            {
                values.Add(v);
                tolerances.Add(tolerance);
            }
            // Folds all faces into one area, one box and one moment set, giving 16 numbers however
            // many faces there are (10 when the list is empty). Only the face and triangle counts
            // go into the exact hash.
            void AddSummed(List<Face2> list)
            {
                double area = 0;
                long triangles = 0;
                var box = new[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
                var moments = new double[9];
                foreach (var face in list)
                {
                    var s = Summary(face);
                    area += s.Area;
                    triangles += s.Triangles;
                    for (int k = 0; k < 3; k++)
                    {
                        box[k] = Math.Min(box[k], s.Box[k]);
                        box[k + 3] = Math.Max(box[k + 3], s.Box[k + 3]);
                    }
                    for (int k = 0; k < 9; k++) moments[k] += s.Moments[k];
                }
                Mix((ulong)list.Count);
                Mix((ulong)triangles);
                Add(area, AreaTolerance * Math.Abs(area) + 1e-16);
                // An empty list would leave the MaxValue/MinValue start values, so its box is left
                // out.
                if (list.Count > 0)
                    foreach (double v in box) Add(v, LengthTolerance);
                // Summed moments collect more rounding as faces are added, so the tolerance grows
                // past 100 faces; 500 faces give 5e-6.
                foreach (double v in moments) Add(v, MomentTolerance * Math.Max(1d, list.Count / 100d));
            }

            string path = model?.GetPathName();
            MixText(path);
            MixText(model?.GetTitle());
            // docHash covers only the path and title. Rename relies on the first 17 characters of
            // a key (this hash as 16 hex digits plus the colon) naming the document.
            ulong docHash = hash;
            MixText(settingsXml);
            var faceList = (faces ?? Enumerable.Empty<Face2>()).ToList();
            Mix((ulong)faceList.Count);
            // Up to 64 faces each add 16 numbers (area, six box coordinates, nine moments) and put
            // their triangle count into the hash, so 3 faces give 48 numbers. Larger sets are
            // summed instead.
            if (faceList.Count <= 64)
            {
                foreach (var face in faceList)
                {
                    var s = Summary(face);
                    Mix((ulong)s.Triangles);
                    Add(s.Area, AreaTolerance * Math.Abs(s.Area) + 1e-16);
                    foreach (double v in s.Box) Add(v, LengthTolerance);
                    foreach (double v in s.Moments) Add(v, MomentTolerance);
                }
            }
            else AddSummed(faceList);

            foreach (var body in wholeBodies ?? Enumerable.Empty<Body2>())
            {
                if (body is null) continue;
                // A fixed marker before each body keeps a body's faces from hashing the same as an
                // equal set of selected faces.
                Mix(0xABCDEF);
                AddSummed(((body.GetFaces() as object[]) ?? new object[0]).Cast<Face2>().ToList());
            }
            if (data != null)
            {
                // The marker, plus the count at the end, keep a data list distinct from no data
                // and from a list of another length.
                Mix(0xDA7A);
                int count = 0;
                foreach (double v in data)
                {
                    Add(v, LengthTolerance);
                    count++;
                }
                Mix((ulong)count);
            }

            string exact = $"{docHash:X16}:{feature}|{hash:X16}";
            double nearest = 0;
            // Searches newest first, so the most recently matched print wins when several are
            // within tolerance.
            for (int i = _prints.Count - 1; i >= 0; i--)
            {
                var print = _prints[i];
                if (print.Exact != exact || print.Values.Length != values.Count) continue;
                double off = 0;
                // off is the largest ratio of difference to tolerance, and the loop stops once it
                // passes 1. For example, area 10 has a tolerance of about 1e-7, so an area of
                // 10.00000005 gives 0.5 and still matches. NaN on both sides counts as equal; NaN
                // on one side counts as 2, a mismatch.
                for (int k = 0; k < values.Count && off <= 1; k++)
                {
                    double a = values[k], b = print.Values[k];
                    off = Math.Max(off, double.IsNaN(a) || double.IsNaN(b)
                        ? (double.IsNaN(a) && double.IsNaN(b) ? 0 : 2)
                        : Math.Abs(a - b) / tolerances[k]);
                }
                if (off > 1)
                {
                    // Keeps the smallest failing ratio, used only in the trace line.
                    nearest = nearest == 0 ? off : Math.Min(nearest, off);
                    continue;
                }
                // Moving the matched print to the end keeps it from being the first dropped once
                // the list exceeds MaxPrints.
                _prints.RemoveAt(i);
                _prints.Add(print);
                Note($"{feature}: {exact.Substring(exact.LastIndexOf('|') + 1)}, {values.Count} numbers as build {print.Key.Substring(print.Key.LastIndexOf('.') + 1)} (within {off:0.###} of the tolerance)");
                return print.Key;
            }

            string key = $"{exact}.{++_serial}";
            _prints.Add(new Print { Exact = exact, Values = values.ToArray(), Key = key });
            if (_prints.Count > MaxPrints) _prints.RemoveAt(0);
            // Only new keys are searched on disk, and only for saved models (a non-empty path). A
            // disk find is placed in memory under this key before the caller's Get.
            DiskLookUp(key, exact, values.ToArray(), tolerances, !string.IsNullOrEmpty(path));
            Note($"{feature}: {exact.Substring(exact.LastIndexOf('|') + 1)}, {values.Count} numbers: new, build {_serial}"
                + (nearest > 0 ? $" (the nearest earlier one {nearest:0.#} x the tolerance off)" : ""));
            return key;
        }

        public static void TraceLine(string text) => Note(text);

        /// <summary>Move a feature's entries from one name to another; nulls skipped.</summary>
        public static void Rename(ModelDoc2 model, string from, string to)
        {
            if (from is null || to is null || from == to || _entries.Count == 0) return;
            // Key with an empty feature and no settings or faces returns "docHash:|…", whose first
            // 17 characters are the document part shared by every key of this model. The call also
            // records a print and a serial like any new key.
            string doc = Key(model, "", null, null, null, null)?.Substring(0, 17);
            if (doc is null) return;
            // A name matches only when followed by "|" or "#", so renaming "Cut1" leaves keys for
            // "Cut10" alone.
            bool Follows(string key, string name, out string rest)
            {
                rest = null;
                if (!key.StartsWith(doc + name, StringComparison.Ordinal)) return false;
                rest = key.Substring(doc.Length + name.Length);
                return rest.StartsWith("|", StringComparison.Ordinal) || rest.StartsWith("#", StringComparison.Ordinal);
            }
            // Entries already under the new name are dropped: after the rename they would answer for it.
            for (int i = _entries.Count - 1; i >= 0; i--)
                if (Follows(_entries[i].Item1, to, out _)) Drop(i);
            // Prints under the new name are removed for the same reason.
            _prints.RemoveAll(print => Follows(print.Key, to, out _));
            int renamed = 0;
            // Rewrites keys in place, so the entries' order, and with it their age, stays.
            for (int i = 0; i < _entries.Count; i++)
                if (Follows(_entries[i].Item1, from, out var rest))
                { var e = _entries[i]; _entries[i] = (doc + to + rest, e.Item2, e.Item3, e.Item4); renamed++; }
            foreach (var print in _prints)
            {
                // The hash part never includes the feature name, so rewriting Exact lets a later
                // Key call for the new name with the same inputs match this print.
                if (Follows(print.Key, from, out var rest)) print.Key = doc + to + rest;
                if (Follows(print.Exact, from, out var erest)) print.Exact = doc + to + erest;
            }
            if (renamed > 0) Note($"{from} -> {to}: {renamed} entr(ies) renamed");
        }

        /// <summary>
        /// Log writes are best-effort; any file error is swallowed so that tracing cannot fail a
        /// build.
        /// </summary>
        private static void Note(string text)
        {
            if (!Trace) return;
            try { File.AppendAllText(Path.Combine(AppPaths.Local, "feature-cache.log"),
                $"{DateTime.Now:HH:mm:ss.f}   {text}{Environment.NewLine}"); } catch (Exception) { }
        }

        /// <summary>The cached bodies for a key, restored as NEW bodies, or null.</summary>
        public static List<Body2> Get<TResult>(Modeler modeler, string key, out TResult result) where TResult : class
        {
            result = null;
            if (key is null) return null;
            // Needs an exact key match, since tolerance matching already happened in Key.
            int index = _entries.FindIndex(e => e.Key == key);
            if (index < 0)
            {
                Misses++;
                Note($"miss ({_entries.Count} entries)");
                return null;
            }
            var t = Stopwatch.StartNew();
            var entry = _entries[index];
            // The streams are kept, not consumed, so each Get restores a fresh set of bodies from
            // them.
            var bodies = RestoreBodies(modeler, entry.Bodies);
            // A failed restore, or a stored result of another type, drops the entry, so the caller
            // builds and stores again.
            var cached = bodies is null ? null : entry.Result as TResult;
            if (cached is null)
            {
                Drop(index);
                Misses++;
                Note("hit, but not restored");
                return null;
            }
            // Moving the hit to the end protects it from oldest-first trimming.
            _entries.RemoveAt(index);
            _entries.Add(entry);
            Hits++;
            Note($"hit: {bodies.Count} bod(ies) restored in {t.Elapsed.TotalSeconds:0.00} s");
            // The caller gets a shallow copy, so setting its fields leaves the stored result
            // unchanged.
            result = Clone(cached);
            return bodies;
        }

        /// <summary>
        /// Store the built bodies and hand back their restored copies (what the next cached use
        /// sees), or the built bodies when they could not be restored.
        /// </summary>
        public static List<Body2> PutAndTake(Modeler modeler, string key, List<Body2> bodies, object result, bool cancelled = false)
        {
            Put(key, bodies, result, cancelled);
            // With nothing stored to restore from (null key, cancelled, RoundTrip off, or Put
            // refused the bodies), the built bodies come back unchanged.
            if (key is null || cancelled || !RoundTrip) return bodies;
            int index = _entries.FindIndex(e => e.Key == key);
            if (index < 0) return bodies;
            var restored = RestoreBodies(modeler, _entries[index].Bodies);
            // If the restored count differs from the built count, the bodies would not line up
            // with the built ones, so the built bodies are returned.
            if (restored is null || restored.Count != bodies.Count)
            {
                Note("kept, but not restored: the built bodies are returned");
                return bodies;
            }
            return restored;
        }

        /// <summary>Store the built bodies and result under a key.</summary>
        public static void Put(string key, IList<Body2> bodies, object result, bool cancelled = false)
        {
            if (key is null) return;
            // Cancelled builds, empty lists and lists with a null body are never stored.
            if (cancelled || bodies is null || bodies.Count == 0 || bodies.Any(b => b is null))
            {
                Note("not stored (cancelled / nothing)");
                return;
            }
            var t = Stopwatch.StartNew();
            var streams = SaveBodies(bodies);
            if (streams is null) return;
            Note($"stored: {bodies.Count} bod(ies) saved in {t.Elapsed.TotalSeconds:0.00} s");

            // The prefix up to and including "|" is "doc:feature|", shared by all builds of one
            // feature in one document whatever their inputs.
            string feature = key.Substring(0, key.LastIndexOf('|') + 1);
            // An older entry with the same key is replaced, and its streams are released.
            for (int i = _entries.Count - 1; i >= 0; i--)
                if (_entries[i].Key == key) Drop(i);
            int kept = _entries.Count(e => e.Key.StartsWith(feature, StringComparison.Ordinal));
            // Drops this feature's oldest entries until fewer than PerFeature remain. With 4 kept,
            // one is dropped, and the new entry makes 4 again.
            for (int i = 0; i < _entries.Count && kept >= PerFeature; i++)
            {
                if (_entries[i].Key.StartsWith(feature, StringComparison.Ordinal))
                {
                    Drop(i);
                    i--;
                    kept--;
                }
            }

            long size = streams.Sum(Size);
            // The stored result is a shallow copy, separate from the object the caller keeps.
            _entries.Add((key, streams, Clone(result), size));
            // DiskKeep copies the stream bytes before it returns, so the trimming below may
            // release these streams without affecting the disk write.
            DiskKeep(key, streams, result);
            // Drops oldest first; Count > 1 keeps the entry just added even if it alone exceeds
            // MaxBytes.
            while (_entries.Count > 1 && (_entries.Count > MaxEntries
                || _entries.Sum(e => e.Bytes) > MaxBytes))
                Drop(0);

            Note($"{_entries.Count} entr(ies), {_entries.Sum(e => e.Bytes) / 1048576.0:0.0} MB");
        }

        internal static List<IStream> SaveBodies(IList<Body2> bodies)
        {
            // Makes one memory stream per body, in the order RestoreBodies follows. Any failure
            // releases the streams made so far and returns null.
            var streams = new List<IStream>();
            try
            {
                foreach (var b in bodies)
                {
                    if (CreateStreamOnHGlobal(IntPtr.Zero, true, out var st) != 0 || st == null) { Note("no stream"); Release(streams); return null; }
                    streams.Add(st);
                    b.Save(st); // a private Parasolid stream
                }
            }
            catch (Exception ex) { Note("save failed: " + ex.Message); Release(streams); return null; }
            return streams;
        }

        internal static List<Body2> RestoreBodies(Modeler modeler, List<IStream> streams)
        {
            // Returns null rather than a partial list if any body fails, and callers treat null as
            // not restored.
            var bodies = new List<Body2>();
            try
            {
                foreach (var st in streams)
                {
                    // Rewinds first, because saving, writing or an earlier restore leaves the
                    // position elsewhere.
                    st.Seek(0, 0, IntPtr.Zero);
                    var b = modeler.Restore(st) as Body2;
                    if (b is null) return null;
                    bodies.Add(b);
                }
            }
            catch (Exception ex) { Note("restore failed: " + ex.Message); return null; }
            return bodies;
        }

        internal static void Release(List<IStream> streams)
        {
            // Each release error is ignored, so one failing stream does not stop the rest from
            // being released.
            foreach (var st in streams ?? new List<IStream>()) try { Marshal.ReleaseComObject(st); } catch (Exception) { }
        }

        internal static long SavedSize(List<IStream> streams) => (streams ?? new List<IStream>()).Sum(Size);

        private static long Size(IStream st)
        {
            // Reads the stream's byte size from Stat, or 0 on failure, which DiskKeep treats as a
            // reason not to write.
            try { st.Stat(out var stat, 1); return stat.cbSize; } catch (Exception) { return 0; }
        }

        private static void Drop(int i)
        {
            // Removes the entry before releasing its streams, so the list never holds released
            // streams.
            var streams = _entries[i].Bodies;
            _entries.RemoveAt(i);
            Release(streams);
        }

        private static T Clone<T>(T o) where T : class
        {
            // Strings are immutable and returned as they are. Other results are copied one level
            // deep through object's protected MemberwiseClone, reached by reflection.
            if (o is null || o is string) return o;
            return (T)typeof(object)
                .GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(o, null);
        }

        // ---- the disk layer ----------------------------------------------------------

        private static readonly object _diskLock = new object();
        private static readonly HashSet<string> _diskKeys = new HashSet<string>();

        /// <summary>Reading and writing the disk layer for this run.</summary>
        public static bool DiskEnabled
        {
            // A session value set here overrides the stored setting without writing the registry.
            get => _diskSession ?? DiskSetting;
            set => _diskSession = value;
        }

        public static bool DiskSetting
        {
            get
            {
                // Read once and then cached. A missing key or value, any value other than a DWORD
                // 0, or a read error all count as on.
                if (_diskSetting is null)
                {
                    try
                    {
                        // Default on.
                        object v = null;
                        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKey))
                            v = key?.GetValue(DiskValue);
                        _diskSetting = !(v is int i && i == 0);
                    }
                    catch (Exception ex) { Log.Warn("Cache", "the setting for builds kept on disk could not be read", ex); _diskSetting = true; }
                }
                return _diskSetting.Value;
            }
            set
            {
                _diskSetting = value;
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey))
                        key.SetValue(DiskValue, value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                }
                catch (Exception ex) { Log.Warn("Cache", "the setting for builds kept on disk could not be stored", ex); }
                // Turning the setting off also deletes the files already kept.
                if (!value) DiskClear();
            }
        }

        /// <summary>Delete the disk layer's builds and its temporaries.</summary>
        public static int DiskClear()
        {
            int deleted = 0;
            lock (_diskLock)
            {
                try
                {
                    // Also removes the .tmp files that background writes create before their move.
                    if (Directory.Exists(DiskFolder))
                        foreach (var file in Directory.GetFiles(DiskFolder, "*.swpc")
                            .Concat(Directory.GetFiles(DiskFolder, "*.tmp")))
                        { try { File.Delete(file); deleted++; } catch (Exception) { } }
                }
                catch (Exception ex) { Log.Warn("Cache", "the builds kept on disk could not be deleted", ex); }
                // Sets an empty list rather than null, so DiskIndex will not rescan the folder.
                _disk = new List<DiskEntry>();
            }
            Note($"disk: cleared ({deleted} file(s))");
            return deleted;
        }

        /// <summary>How many builds are kept on disk, and the space they take.</summary>
        public static (int Builds, long Bytes) DiskUse()
        {
            try
            {
                // Counts only finished .swpc files, not temporaries.
                if (!Directory.Exists(DiskFolder)) return (0, 0);
                var files = new DirectoryInfo(DiskFolder).GetFiles("*.swpc");
                return (files.Length, files.Sum(f => f.Length));
            }
            catch (Exception) { return (0, 0); }
        }

        /// <summary>Where the disk layer keeps its builds.</summary>
        private static string DiskFolder => Path.Combine(AppPaths.Local, "cache");

        /// <summary>The add-in build a disk file must come from: the assembly version plus the module's MVID.</summary>
        private static string AddInVersion => typeof(FeatureCache).Assembly.GetName().Version?.ToString()
            + " " + typeof(FeatureCache).Module.ModuleVersionId.ToString("N");

        /// <summary>Turn the disk layer off for this session; no setting is changed.</summary>
        public static void DiskOffForTests()
        {
            // Does nothing once DiskAsked is set; otherwise only the session override changes, and
            // the registry value stays.
            if (DiskAsked) return;
            if (DiskEnabled) Note("disk: off for this session (a dev test runs)");
            _diskSession = false;
        }

        // ---- the disk layer: lookup and background write -----------------------------

        private static List<DiskEntry> DiskIndex()
        {
            // Built once under _diskLock and then reused. C# locks are reentrant, so DiskLookUp
            // can call this while already holding the lock.
            lock (_diskLock)
            {
                if (_disk != null) return _disk;
                _disk = new List<DiskEntry>();
                var t = Stopwatch.StartNew();
                try
                {
                    if (!Directory.Exists(DiskFolder)) return _disk;
                    // The MVID changes with every compilation, so files from any other compiled
                    // build are deleted below even if the version number matches.
                    string version = AddInVersion;
                    foreach (var file in new DirectoryInfo(DiskFolder).GetFiles("*.swpc"))
                    {
                        CacheFile h = null;
                        try
                        {
                            using (var r = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                                h = CacheFile.ReadHeader(r);
                        }
                        catch (Exception) { }
                        // Unreadable, from another add-in build, or too old: deleted.
                        if (h is null || h.Version != version || (DateTime.UtcNow - file.LastWriteTimeUtc).TotalDays > MaxDiskDays)
                        {
                            try { file.Delete(); } catch (Exception) { }
                            continue;
                        }
                        // Only the header is read here; the bodies are read later, and only for a
                        // match.
                        _disk.Add(new DiskEntry { File = file.FullName, Exact = h.Exact, Values = h.Values, Written = file.LastWriteTimeUtc, Bytes = file.Length });
                    }
                }
                catch (Exception ex) { Note("disk: the folder could not be read (" + ex.Message + ")"); }
                Note($"disk: {_disk.Count} build(s), {_disk.Sum(e => e.Bytes) / 1048576.0:0.0} MB, looked at in {t.Elapsed.TotalSeconds:0.00} s");
                return _disk;
            }
        }

        private static void DiskLookUp(string key, string exact, double[] values, IList<double> tolerances, bool hasPath)
        {
            if (!DiskEnabled || !hasPath) return;
            // DiskKeep writes only keys recorded here.
            lock (_diskLock) _diskKeys.Add(key);
            DiskEntry best = null;
            // Searches newest first, so the most recently written or used file that has the same
            // exact part and is within tolerance (through CacheFile.Off, accepting at most 1) is
            // chosen.
            lock (_diskLock)
                foreach (var e in DiskIndex().OrderByDescending(x => x.Written))
                    if (e.Exact == exact && CacheFile.Off(values, e.Values, tolerances) <= 1)
                    { best = e; break; }
            if (best is null) return;

            var t = Stopwatch.StartNew();
            CacheFile file = null;
            try { using (var stream = new FileStream(best.File, FileMode.Open, FileAccess.Read, FileShare.Read)) file = CacheFile.Read(stream); }
            catch (Exception ex) { Note("disk: not read (" + ex.Message + ")"); }
            object result = null;
            // Plain-text results are read directly; other kinds need a reader registered in
            // DiskReaders.
            if (file != null && (file.ResultKind == "string" || DiskReaders.ContainsKey(file.ResultKind ?? "")))
            {
                try { result = file.ResultKind == "string" ? file.ResultText : (object)DiskReaders[file.ResultKind](file.ResultText); }
                catch (Exception ex) { Note("disk: the result could not be read (" + ex.Message + ")"); }
            }
            if (file is null || file.Bodies.Count == 0 || result is null)
            {
                // A file this version cannot restore or decode: forget it rather than find it again.
                lock (_diskLock) _disk?.Remove(best);
                try { File.Delete(best.File); } catch (Exception) { }
                return;
            }

            // Each body's bytes go into a fresh memory stream, rewound to the start.
            var streams = new List<IStream>();
            foreach (var bytes in file.Bodies)
            {
                if (CreateStreamOnHGlobal(IntPtr.Zero, true, out var stream) != 0 || stream == null)
                { Release(streams); return; }
                streams.Add(stream);
                stream.Write(bytes, bytes.Length, IntPtr.Zero);
                stream.Seek(0, 0, IntPtr.Zero);
            }
            // The entry sits under the key just created, so the Get that follows Key finds it as
            // an ordinary memory hit.
            _entries.Add((key, streams, result, file.Bodies.Sum(b => (long)b.Length)));
            while (_entries.Count > 1 && (_entries.Count > MaxEntries
                || _entries.Sum(e => e.Bytes) > MaxBytes))
                Drop(0);

            DiskHits++;
            try
            {
                // Touching the write time marks the file as used, which resets its 60-day age and
                // moves it behind others in oldest-first trimming.
                File.SetLastWriteTimeUtc(best.File, DateTime.UtcNow);
                best.Written = DateTime.UtcNow;
            }
            catch (Exception) { }
            Note($"disk: found ({file.Bodies.Count} bod(ies), {file.Bodies.Sum(b => (long)b.Length) / 1048576.0:0.00} MB, read in {t.Elapsed.TotalSeconds:0.00} s)");
        }

        /// <summary>
        /// Write a stored build to the disk layer in the background, for keys the disk layer was
        /// asked about, when the result can be kept as text.
        /// </summary>
        private static void DiskKeep(string key, List<IStream> streams, object result)
        {
            if (!DiskEnabled || key is null) return;
            lock (_diskLock)
                if (!_diskKeys.Contains(key)) return;
            // Results that are neither a string nor ICacheText are kept in memory only.
            string kind = result is string ? "string" : (result as ICacheText)?.CacheKind;
            if (kind is null) return;
            // The print supplies the exact part and numbers a later session matches against. If it
            // has already left _prints, nothing is written.
            var print = _prints.LastOrDefault(p => p.Key == key);
            if (print is null) return;

            // Values are copied, so the file carries its own array of the numbers.
            var file = new CacheFile { Version = AddInVersion, Exact = print.Exact, Values = (double[])print.Values.Clone(), ResultKind = kind };
            try
            {
                file.ResultText = result is string text ? text : ((ICacheText)result).ToCacheText();
                if (file.ResultText is null) return;
                foreach (var st in streams)
                {
                    long size = Size(st);
                    // An empty stream has nothing to write, and a byte array cannot exceed
                    // int.MaxValue, so either case ends the attempt.
                    if (size <= 0 || size > int.MaxValue) return;
                    var bytes = new byte[size];
                    // The bytes are copied here on the calling thread, and each stream is rewound
                    // afterwards. The background task therefore never touches the COM streams, and
                    // later restores start at position 0.
                    st.Seek(0, 0, IntPtr.Zero);
                    st.Read(bytes, bytes.Length, IntPtr.Zero);
                    st.Seek(0, 0, IntPtr.Zero);
                    file.Bodies.Add(bytes);
                }
            }
            catch (Exception ex)
            {
                Note("disk: not kept (" + ex.Message + ")");
                return;
            }

            // Loads the index now, so _disk is not null when the background task uses it.
            DiskIndex();
            Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(DiskFolder);
                    string target = Path.Combine(DiskFolder, CacheFile.NameFor(file.Exact, DateTime.UtcNow));
                    // Writes under a .tmp name and then moves the file, so a .swpc file is
                    // complete when it appears, and DiskIndex scans only .swpc.
                    string temporary = target + ".tmp";
                    using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                        CacheFile.Write(stream, file);
                    File.Move(temporary, target);
                    var entry = new DiskEntry { File = target, Exact = file.Exact, Values = file.Values, Written = DateTime.UtcNow, Bytes = new FileInfo(target).Length };
                    var gone = new List<DiskEntry>();
                    lock (_diskLock)
                    {
                        string feature = CacheFile.FeatureOf(file.Exact);
                        // The new file supersedes files with the same exact part and identical
                        // numbers.
                        gone.AddRange(_disk.Where(e => e.Exact == file.Exact && e.Values.Length == file.Values.Length && e.Values.SequenceEqual(file.Values)));
                        _disk.RemoveAll(gone.Contains);
                        _disk.Add(entry);
                        // Keeps the DiskPerFeature newest files per feature, the new one included.
                        var older = _disk.Where(e => CacheFile.FeatureOf(e.Exact) == feature)
                            .OrderByDescending(e => e.Written).Skip(DiskPerFeature).ToList();
                        gone.AddRange(older);
                        _disk.RemoveAll(older.Contains);
                        // Then drops the oldest files until the total is within MaxDiskBytes,
                        // always keeping at least one.
                        while (_disk.Count > 1 && _disk.Sum(e => e.Bytes) > MaxDiskBytes)
                        {
                            var oldest = _disk.OrderBy(e => e.Written).First();
                            gone.Add(oldest);
                            _disk.Remove(oldest);
                        }
                    }
                    // Deletes outside the lock; these entries have already left the index.
                    foreach (var e in gone)
                    {
                        try { File.Delete(e.File); } catch (Exception) { }
                    }
                    System.Threading.Interlocked.Increment(ref DiskWrites);
                    Note($"disk: kept ({file.Bodies.Count} bod(ies), {entry.Bytes / 1048576.0:0.00} MB"
                        + (gone.Count > 0 ? ", " + gone.Count + " older file(s) gone" : "") + ")");
                }
                catch (Exception ex) { Note("disk: not written (" + ex.Message + ")"); }
            });
        }

        /// <summary>A face's area, bounding box, tessellation triangle count and vertex moments.</summary>
        internal static (double Area, double[] Box, int Triangles, double[] Moments) Summary(Face2 face)
        {
            // A missing box becomes six zeros. GetTessTriangles returns nine floats per triangle
            // (three vertices of x, y, z), so Length / 9 is the triangle count.
            var box = face.GetBox() as double[] ?? new double[6];
            var triangles = face.GetTessTriangles(true) as float[] ?? new float[0];
            var moments = new double[9];
            // Steps one vertex at a time and sums x, y and z, then their squares, then xy, yz and
            // zx. A vertex shared by several triangles is counted once per triangle.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                double x = triangles[i], y = triangles[i + 1], z = triangles[i + 2];
                moments[0] += x;
                moments[1] += y;
                moments[2] += z;
                moments[3] += x * x;
                moments[4] += y * y;
                moments[5] += z * z;
                moments[6] += x * y;
                moments[7] += y * z;
                moments[8] += z * x;
            }
            return (face.GetArea(), box, triangles.Length / 9, moments);
        }
    }
}
